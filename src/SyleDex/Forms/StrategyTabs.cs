/*
 * Builds one tab per loaded strategy, each holding a grid of that strategy's deals. Each row has
 * buttons to chart, open, clear or close its deal, and a checkbox that switches its bot on or off.
 * Static width and height must be set, and StrategiesController.strategies loaded, before
 * CreateTabs runs, because both are read there. Tabs are keyed by strategy code and grids by code
 * plus "_table" plus prefix, which is how GetTable finds them. Clicks go to DealsController,
 * ChartsController and the broker terminals, and Close drops a deal only after the broker call
 * returns true.
 */
using System;
using System.Windows.Forms;

namespace SyleDex.Forms;

internal class StrategyTabs
{
    /// <summary>
    /// GetTable reads this shared control, so CreateTabs must run first; the control is not placed
    /// on any form here.
    /// </summary>
    public static TabControl tabControl;
    public static int width;
    public static int height;

    public static void CreateTabs()
    {
        tabControl = new TabControl();
        
        tabControl.Top = 25;
        tabControl.Left = 5;
        tabControl.Width = width;
        tabControl.Height = height;

        foreach (var str in SyleDex.VELBELIOApi.StrategiesController.strategies)
        {
            tabControl.TabPages.Add(CreateTab(str.name, str.code));
        }
    }
    
    public static TabPage CreateTab(string name, string str)
    {
        // Name holds the strategy code, which GetTable uses as the TabPages key; Text is what the
        // user sees.
        TabPage tp = new TabPage()
        {
            Name = str,
            Text = name
        };
        
        Label label = new Label();
        label.Text = "Portfolio";
        label.Width = width;
        label.Top = 5;
        label.Left = 0;
        tp.Controls.Add(label);

        DataGridView table = CreateDataGrid(str);
        tp.Controls.Add(table);
        
        return tp;
    }
    
    public static DataGridView CreateDataGrid(string str, string prefix = "")
    {
        DataGridView table = new DataGridView();
        // A code "X" with no prefix gives "X_table", so GetTable must be called with the same
        // prefix.
        table.Name = str + "_table"+prefix;
        table.Top = 30;
        table.Left = 0;
        table.Width = Convert.ToInt32(width * .95);
        table.Height = Convert.ToInt32(height * .95);
        table.RowHeadersVisible = false;

        DataGridViewButtonColumn chart = new DataGridViewButtonColumn();
        chart.Name = "_chart";
        chart.HeaderText = ("");
        chart.Width = 30;
        table.Columns.Add(chart);

        // _id and _str are hidden, but the button handlers read them, so whoever fills the rows
        // must set both; _id must hold a boxed int because the handlers unbox it with (int).
        DataGridViewTextBoxColumn id = new DataGridViewTextBoxColumn();
        id.Visible = false;
        id.Name = "_id";
        table.Columns.Add(id);
        
        DataGridViewTextBoxColumn strategy = new DataGridViewTextBoxColumn();
        strategy.Visible = false;
        strategy.Name = "_str";
        table.Columns.Add(strategy);

        DataGridViewTextBoxColumn stock = new DataGridViewTextBoxColumn();
        stock.Name = "_stock";
        stock.HeaderText = ("Stock");
        stock.Width = 60;
        table.Columns.Add(stock);

        DataGridViewTextBoxColumn bot = new DataGridViewTextBoxColumn();
        bot.Name = "_bot";
        bot.HeaderText = ("Bot");
        bot.Width = 60;
        table.Columns.Add(bot);

        DataGridViewTextBoxColumn type = new DataGridViewTextBoxColumn();
        type.Name = "_type";
        type.HeaderText = ("");
        type.Width = 25;
        table.Columns.Add(type);
        
        // _typestr holds the deal side as text, and the STOP button reads it to pick the closing
        // direction.
        DataGridViewTextBoxColumn typeStr = new DataGridViewTextBoxColumn();
        typeStr.Visible = false;
        typeStr.Name = "_typestr";
        table.Columns.Add(typeStr);
        
        DataGridViewTextBoxColumn enter = new DataGridViewTextBoxColumn();
        enter.Name = "_enter";
        enter.HeaderText = ("Enter");
        enter.Width = 50;
        table.Columns.Add(enter);
        
        DataGridViewTextBoxColumn stop = new DataGridViewTextBoxColumn();
        stop.Name = "_stop";
        stop.HeaderText = ("Stop");
        stop.Width = 50;
        table.Columns.Add(stop);

        DataGridViewTextBoxColumn size = new DataGridViewTextBoxColumn();
        size.Name = "_size";
        size.HeaderText = ("Size");
        size.Width = 40;
        table.Columns.Add(size);
        
        DataGridViewTextBoxColumn risk = new DataGridViewTextBoxColumn();
        risk.Name = "_risk";
        risk.HeaderText = ("Risk");
        risk.Width = 40;
        table.Columns.Add(risk);
        
        DataGridViewTextBoxColumn pl = new DataGridViewTextBoxColumn();
        pl.Name = "_pl";
        pl.HeaderText = ("P/L,%");
        pl.Width = 40;
        table.Columns.Add(pl);
        
        DataGridViewCheckBoxColumn check = new DataGridViewCheckBoxColumn();
        check.Name = "_check";
        check.HeaderText = ("");
        check.Width = 30;
        table.Columns.Add(check);
        
        DataGridViewButtonColumn open = new DataGridViewButtonColumn();
        open.Name = "_open";
        open.HeaderText = ("OPEN");
        open.Width = 60;
        table.Columns.Add(open);
        
        DataGridViewTextBoxColumn myEnterCh = new DataGridViewTextBoxColumn();
        myEnterCh.Name = "_myenterch";
        myEnterCh.HeaderText = ("");
        myEnterCh.Width = 40;
        table.Columns.Add(myEnterCh);
        
        DataGridViewTextBoxColumn myEnter = new DataGridViewTextBoxColumn();
        myEnter.Name = "_myenter";
        myEnter.HeaderText = ("MyEnter");
        myEnter.Width = 40;
        table.Columns.Add(myEnter);

        
        DataGridViewTextBoxColumn mysize = new DataGridViewTextBoxColumn();
        mysize.Name = "_mysize";
        mysize.HeaderText = ("MySize");
        mysize.Width = 40;
        table.Columns.Add(mysize);

        // Names and headers cross here: "_clean" is headed CLEAR and only drops the deal, while
        // "_clear" is headed STOP and closes the position; the handlers go by Name.
        DataGridViewButtonColumn clean = new DataGridViewButtonColumn();
        clean.Name = "_clean";
        clean.HeaderText = ("CLEAR");
        clean.Width = 30;
        table.Columns.Add(clean);
        
        DataGridViewButtonColumn clear = new DataGridViewButtonColumn();
        clear.Name = "_clear";
        clear.HeaderText = ("STOP");
        clear.Width = 30;
        table.Columns.Add(clear);


        foreach (DataGridViewColumn column in table.Columns)
        {
            for (int i = 0; i < column.DataGridView.ColumnCount; i++)
            {
                column.DataGridView.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
                column.DataGridView.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                column.DataGridView.Columns[i].FillWeight = 1f; //actual fill weight depends on your column count
            }
        }
        // One static handler serves every strategy grid and tells the grids apart by the hidden
        // _str cell.
        table.CellContentClick += CellClick;
        
        return table;
    }

    public static DataGridView GetTable(string str, string prefix = "")
    {
        // An unknown code throws when reading Controls of a null tab page, and a missing grid name
        // returns null.
        return (DataGridView)tabControl.TabPages[str]!.Controls[str+"_table"+prefix]!;
    }

    public static void CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        var dgv = ((DataGridView)sender!);

        // Header clicks are skipped, and every button needs _str set on its row.
        if (dgv.Columns[e.ColumnIndex] is DataGridViewButtonColumn && e.RowIndex >= 0)
        {
            var str = dgv.Rows[e.RowIndex].Cells["_str"].Value.ToString();
            
            if (dgv.Columns[e.ColumnIndex].Name == "_open")
            {
                // GetById finds the deal from the row's id and strategy, Open sends it, and the
                // message box appears after the Open call.
                SyleDex.VELBELIOApi.DealsController.Open(SyleDex.VELBELIOApi.DealsController.GetById((int)dgv.Rows[e.RowIndex].Cells["_id"].Value, str), str);
                MessageBox.Show("Open order", "OPEN",MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            
            if (dgv.Columns[e.ColumnIndex].Name == "_chart")
            {
                string code = dgv.Rows[e.RowIndex].Cells["_stock"].Value.ToString();
                int id = (int)dgv.Rows[e.RowIndex].Cells["_id"].Value;
                SyleDex.VELBELIOApi.ChartsController.ShowChart(str, code, id);
            }
                       
            if (dgv.Columns[e.ColumnIndex].Name == "_clean")
            {
                int id = (int)dgv.Rows[e.RowIndex].Cells["_id"].Value;
                Clean(str, id);    
            }

            if (dgv.Columns[e.ColumnIndex].Name == "_clear")
            {
                int id = (int)dgv.Rows[e.RowIndex].Cells["_id"].Value;
                string code = dgv.Rows[e.RowIndex].Cells["_stock"].Value.ToString();
                string type = dgv.Rows[e.RowIndex].Cells["_typestr"].Value.ToString();
                // An empty MySize cell, a deal not followed, gives size 0, which Close refuses.
                decimal.TryParse(dgv.Rows[e.RowIndex].Cells["_mysize"].Value.ToString(), out decimal size);
                // The closing side is the opposite of the deal's: a "short" deal closes with
                // "long", and any other value closes with "short".
                type = type == "short" ? "long" : "short";

                Close(str, code, size, type, id);
            }
        }

        if (dgv.Columns[e.ColumnIndex] is DataGridViewCheckBoxColumn && e.RowIndex >= 0)
        {
            if (dgv.Columns[e.ColumnIndex].Name == "_check")
            {
                // EditedFormattedValue is read because during CellContentClick the cell's Value
                // still holds the state from before the click.
                bool check = (bool)dgv.Rows[e.RowIndex].Cells["_check"].EditedFormattedValue;
                string bot = dgv.Rows[e.RowIndex].Cells["_bot"].Value.ToString();
                string code = dgv.Rows[e.RowIndex].Cells["_stock"].Value.ToString();

                // OffBots keys join bot and code with no separator, so bot "B1" and code "SBER"
                // give "B1SBER". A checked box removes the key and an unchecked box adds it, and
                // the Contains checks keep the set free of duplicates.
                if (check && SyleDex.VELBELIOApi.DealsController.OffBots.Contains(bot + code)) SyleDex.VELBELIOApi.DealsController.OffBots.Remove(bot + code);
                else if(!check && !SyleDex.VELBELIOApi.DealsController.OffBots.Contains(bot + code)) SyleDex.VELBELIOApi.DealsController.OffBots.Add(bot+code);
               
                // The set is saved on every toggle.
                SyleDex.VELBELIOApi.VELBELIOSettings.SaveOffBots();
            }
        }
    }

    /// <summary>
    /// The size is made positive and the direction comes only from type; moex and futures orders
    /// take an int, so any fraction is dropped.
    /// </summary>
    public static async void Close(string str, string secCode, decimal size, string type, int dealId)
    {
        MessageBox.Show("Close position", "CLOSE", MessageBoxButtons.OK, MessageBoxIcon.Information);
        var broker = SyleDex.VELBELIOApi.StrategiesController.GetBroker(str);
        bool stopOrder = false;
        // A broker other than moex, futures or crypto sends nothing and leaves stopOrder false.
        switch (broker)
        {
            case "moex":
            case "futures":
                stopOrder = await Main.quik!.Close(secCode,  (int)Math.Abs(size), type, broker);
                break;
            case "crypto":
                stopOrder = await Main.Binance!.Close(secCode,  Math.Abs(size), type, false);
                break;
        }

        // The deal is removed only when the broker call returns true; otherwise it stays in the
        // list.
        if (stopOrder)
        {
            Clean(str, dealId);
        }
    }

    /// <summary>
    /// Removes the deal from the in-memory list and saves the strategy's whole list; no order is
    /// sent and the grid row is not touched here. If no deal has that id, Remove finds nothing and
    /// the unchanged list is saved; before the strategy's deals are loaded there is nothing to drop.
    /// </summary>
    public static async void Clean(string str, int dealId)
    {
        if (!SyleDex.VELBELIOApi.DealsController.VELBELIODeals.ContainsKey(str)) return;
        var deal = SyleDex.VELBELIOApi.DealsController.VELBELIODeals[str].Find(x => x.id == dealId)!; // clean bot table
        SyleDex.VELBELIOApi.DealsController.VELBELIODeals[str].Remove(deal);
        SyleDex.VELBELIOApi.DealsController.SaveDeals(str, SyleDex.VELBELIOApi.DealsController.VELBELIODeals[str]);
    }
}
