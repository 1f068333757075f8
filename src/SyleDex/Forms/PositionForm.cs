/*
 * Builds a separate window with one grid of open positions for a single broker and a CLOSE button
 * on each row. Rows are filled elsewhere through the public PosGrid, and hidden columns carry each
 * row's broker and id. A button click reads the row's broker, code and signed size. It then sends
 * a closing order through Main.quik for moex and futures rows, or through Main.Binance for binance
 * rows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QuikSharp.DataStructures.Transaction;

namespace SyleDex.Forms;

public class PositionForm
{
    public Form PosForm;
    public DataGridView PosGrid;
    /// <summary>
    /// The grid is sized from these values, which take the form's client size: 95% of it each way.
    /// </summary>
    private double width = 700;
    private double height = 700;
    public PositionForm(string broker)
    {
        PosForm = new Form();
        PosForm.Text = "Positions:"+broker;

        PosForm.SetBounds(10,10,500,400);
        width = PosForm.ClientSize.Width;
        height = PosForm.ClientSize.Height;
        PosForm.Icon = new System.Drawing.Icon(SystemIcons.Hand, 40, 40);
        PosForm.ControlBox = false;

        PosGrid = new DataGridView();
        // A broker "moex" gives the grid name "my_moex".
        PosGrid.Name = "my_" + broker;
        PosGrid.Top = 5;
        PosGrid.Left = 5;
        PosGrid.Width = Convert.ToInt32(width * .95);
        PosGrid.Height = Convert.ToInt32(height * .95);
        PosGrid.RowHeadersVisible = false;

        DataGridViewButtonColumn btn = new DataGridViewButtonColumn();
        btn.Name = "my_close";
        btn.Width = 30;
        btn.HeaderText = ("CLOSE");
        PosGrid.Columns.Add(btn);
        
        DataGridViewTextBoxColumn broker1 = new DataGridViewTextBoxColumn();
        broker1.Visible = false;
        broker1.Name = "my_broker";
        PosGrid.Columns.Add(broker1);
        
        DataGridViewTextBoxColumn id1 = new DataGridViewTextBoxColumn();
        id1.Visible = false;
        id1.Name = "my_id";
        PosGrid.Columns.Add(id1);

        DataGridViewTextBoxColumn stock = new DataGridViewTextBoxColumn();
        stock.Name = "my_stock";
        stock.HeaderText = ("Code");
        PosGrid.Columns.Add(stock);

        DataGridViewTextBoxColumn type = new DataGridViewTextBoxColumn();
        type.Name = "my_type";
        type.HeaderText = ("");
        PosGrid.Columns.Add(type);

        DataGridViewTextBoxColumn size = new DataGridViewTextBoxColumn();
        size.Name = "my_size";
        size.HeaderText = ("Size,LOT");
        PosGrid.Columns.Add(size);

        DataGridViewTextBoxColumn usdtsize = new DataGridViewTextBoxColumn();
        usdtsize.Name = "my_usdtsize";
        usdtsize.HeaderText = ("Size,CUR");
        PosGrid.Columns.Add(usdtsize);

        DataGridViewTextBoxColumn enter = new DataGridViewTextBoxColumn();
        enter.Name = "my_enter";
        enter.HeaderText = ("Enter");
        PosGrid.Columns.Add(enter);

        DataGridViewTextBoxColumn pl = new DataGridViewTextBoxColumn();
        pl.Name = "my_pl";
        pl.HeaderText = ("P/L");
        PosGrid.Columns.Add(pl);


        PosForm.Controls.Add(PosGrid);

        // Every column ends in Fill mode with FillWeight 1, so the visible columns split the width
        // equally; the DisplayedCells setting is replaced at once.
        foreach (DataGridViewColumn column in PosGrid.Columns)
        {
            for (int i = 0; i < column.DataGridView.ColumnCount; i++)
            {
                column.DataGridView.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
                column.DataGridView.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                column.DataGridView.Columns[i].FillWeight = 1f;
            }
        }
        
        // CellContentClick fires only for clicks on a cell's content, such as the button itself.
        PosGrid.CellContentClick += CellClick;
    }

    private void CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        var dgv = ((DataGridView)sender!);

        // Only the CLOSE button column reacts, and RowIndex -1, the header, is skipped.
        if (dgv.Columns[e.ColumnIndex] is DataGridViewButtonColumn && e.RowIndex >= 0)
        {
            // Rows with no code, such as the grid's blank new row, are ignored.
            if (dgv.Rows[e.RowIndex].Cells["my_stock"].Value != null)
            {
                if (dgv.Rows[e.RowIndex].Cells["my_broker"].Value.ToString() == "moex" ||
                    dgv.Rows[e.RowIndex].Cells["my_broker"].Value.ToString() == "futures")
                {
                    if (Main.quik != null)
                    {
                        string broker = dgv.Rows[e.RowIndex].Cells["my_broker"].Value.ToString();
                        string stock = dgv.Rows[e.RowIndex].Cells["my_stock"].Value.ToString(); 
                        // The size text is parsed with the current culture, so it must match that
                        // culture's decimal format.
                        decimal size = decimal.Parse(dgv.Rows[e.RowIndex].Cells["my_size"].Value.ToString());
                        // The type gives the direction of the closing order: size -3 gives "long"
                        // with quantity 3, and size 5 gives "short" with quantity 5.
                        string type = size < 0 ? "long" : "short";

                        // A zero size sends nothing and shows no message.
                        if (size != 0)
                        {
                            // The message box is modal and has only OK, so the order goes out
                            // after the user dismisses it and cannot be cancelled there.
                            MessageBox.Show($"Close order {stock}", "CLOSE",MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // decimal.ToInt32 drops any fraction, so 2.7 lots becomes 2.
                            Main.quik.Close(stock, decimal.ToInt32(Math.Abs(size)), type, broker);
                        }
                    }
                }

                // Rows with the broker label "binance" keep fractional sizes, because the size
                // goes to Main.Binance as a decimal.
                if (dgv.Rows[e.RowIndex].Cells["my_broker"].Value.ToString() == "binance") 
                {
                    if (Main.Binance != null)
                    {
                        string stock = dgv.Rows[e.RowIndex].Cells["my_stock"].Value.ToString(); 
                        decimal size = decimal.Parse(dgv.Rows[e.RowIndex].Cells["my_size"].Value.ToString());
                        string type = size < 0 ? "long" : "short";
                        if (size!=0)
                        {
                            MessageBox.Show($"Close order {stock}", "CLOSE",MessageBoxButtons.OK, MessageBoxIcon.Information);
                            Main.Binance.Close(stock, Math.Abs(size), type, true);
                        }
                    }
                }
            }
        }
    }
}
