/*
 * Keeps each strategy's local positions in step with the deal list served by the signals server,
 * and shows that list in a grid. GetDeals runs one refresh cycle: it checks the broker's trading
 * window, downloads and stores the server list, lets CheckEnters open, add to, partly close or
 * close local positions, then redraws the table and runs the stop check in RiskControl. Local
 * positions live in VELBELIODeals, which is loaded from and saved to a per-strategy JSON file. The
 * static dictionaries are keyed by strategy and shared across cycles. Orders go to Main.quik for
 * the "moex" and "futures" brokers and to Main.Binance for "crypto".
 */
using SyleDex.Forms;
using SyleDex.Json;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace SyleDex.VELBELIOApi;

class DealsController
{
    /// <summary>
    /// Positions this program holds per strategy, persisted by LoadDeals and SaveDeals; each entry
    /// is matched to a server deal by id.
    /// </summary>
    public static Dictionary<string, List<Deals>> VELBELIODeals = new();
    /// <summary>
    /// Latest server deal list per strategy, replaced on every successful download.
    /// </summary>
    public static Dictionary<string, List<Deals>> AdminDeals = new();
    /// <summary>
    /// Server list from the previous cycle. CheckEnters trades only once this has a key, so the
    /// first successful fetch of a strategy places no orders.
    /// </summary>
    public static Dictionary<string, List<Deals>> OldDeals = new();
    public static Dictionary<string, bool> InitDeals = new();
    /// <summary>
    /// Disabled bots, keyed by bot name concatenated with deal code; their deals are drawn but
    /// never opened or stop-checked.
    /// </summary>
    public static List<string> OffBots = new();
    /// <summary>
    /// Per-strategy busy flag, true while a downloaded list is being processed so an overlapping
    /// call for the same strategy returns null.
    /// </summary>
    public static Dictionary<string, bool> ProcessingDeals = new();
    static readonly Font RegularFont = new("Segoe UI", 9, FontStyle.Regular), BoldFont = new("Segoe UI", 9, FontStyle.Bold);

    public static async Task<List<Deals>> GetDeals(string str)
    {
        // A busy strategy yields null, not an empty list, so callers can tell a skipped cycle from
        // a server with no deals.
        if (ProcessingDeals.ContainsKey(str) && ProcessingDeals[str]) return null;
        if (!ProcessingDeals.ContainsKey(str)) ProcessingDeals.Add(str, false);
        if (!CheckTradeTime(str))
        {
            Main.Logs = "Strategy " + str + ": skip by trade time interval";
            return null;
        }
        using WebClient wc = new();
        List<Deals> deals = new();
        try
        {
            // A download or parse failure jumps to the catch before the busy flag is set, so the
            // strategy is not left marked busy.
            string json = wc.DownloadString(Main.SignalsUrl + "/robots/robotdealsall?str=" + str + "&token=" + Main.Token);
            deals = JsonConvert.DeserializeObject<List<Deals>>(json);
            ProcessingDeals[str] = true;
            AdminDeals[str] = deals;
            // CheckEnters reads AdminDeals and OldDeals, so AdminDeals must be set before it and
            // OldDeals only after it.
            await CheckEnters(str);
            OldDeals[str] = deals;
            DrawTable(StrategyTabs.GetTable(str), deals, str);
            ProcessingDeals[str] = false;
            if (!InitDeals.ContainsKey(str)) InitDeals.Add(str, true);
            RiskControl(str);
        }
        catch (Exception exc)
        {
            // Clears the busy flag whatever step failed, so the next call can retry.
            ProcessingDeals[str] = false;
            Main.Logs = "Strategy " + str + ": " + exc.Message;
        }
        return deals;
    }

    public static bool CheckTradeTime(string str)
    {
        string broker = StrategiesController.GetBroker(str);
        DateTime dt = DateTime.Now;
        if (broker == "moex")
        {
            // Returns false when the time of day is before the start or after the end; both bounds
            // are inclusive. With a window of 10:00 to 18:45, a time of 19:00 compares as 1
            // against the end and is skipped. Any broker other than the three listed is never
            // restricted.
            if (TimeSpan.Compare(dt.TimeOfDay, Main.MoexTimeStart.TimeOfDay) == -1 ||
                TimeSpan.Compare(dt.TimeOfDay, Main.MoexTimeEnd.TimeOfDay) == 1)
                return false;
        }
        else if (broker == "futures")
        {
            if (TimeSpan.Compare(dt.TimeOfDay, Main.FuturesTimeStart.TimeOfDay) == -1 ||
                TimeSpan.Compare(dt.TimeOfDay, Main.FuturesTimeEnd.TimeOfDay) == 1)
                return false;
        }
        else if (broker == "crypto")
        {
            if (TimeSpan.Compare(dt.TimeOfDay, Main.CryptoTimeStart.TimeOfDay) == -1 ||
                TimeSpan.Compare(dt.TimeOfDay, Main.CryptoTimeEnd.TimeOfDay) == 1)
                return false;
        }
        return true;
    }

    public static void DrawTable(DataGridView table, List<Deals> deals, string prefix)
    {
        int i = 0;
        // Grid changes run through Invoke on the table's UI thread, because refresh cycles may run
        // elsewhere.
        table.Invoke(new MethodInvoker(delegate ()
        {
            // Rebuilds every row from scratch, and i follows the index of the row just added so
            // its cells can be styled.
            table.Rows.Clear();
            foreach (Deals deal in deals)
            {
                string type = deal.type == "short" ? "▼" : "▲";
                Color color_type = deal.type == "short" ? Color.Salmon : Color.LightGreen;
                Stocks stock = CheckStockAccess(deal.codeTS, prefix, false);
                // Stock cells are highlighted and bold only when the stock is in the broker's
                // check list with check set.
                Color cell_color = stock == null || !stock.check ? Color.MistyRose : Color.PowderBlue;
                Font cell_font = stock == null || !stock.check ? RegularFont : BoldFont;
                //indicators
                Deals existdeal = VELBELIODeals.ContainsKey(prefix) ? VELBELIODeals[prefix].Find(x => x.id == deal.id) : null;
                string star = existdeal != null ? Uchars.STAR : "";
                string exist_enter = existdeal != null ? existdeal.my_enter.ToString() : "";
                string exist_size = existdeal != null ? existdeal.current_size.ToString() : "";
                string cut = existdeal != null ? Uchars.CUT : "";
                string close = existdeal != null ? Uchars.CLOSE : "";
                string state = existdeal != null ? Uchars.OPEN : Uchars.OK;
                bool enabled = !OffBots.Contains(deal.bot + deal.code);
                // Cell order must match the grid's column order, and styling below uses column
                // names such as _type and _stock.
                table.Rows.Add(new object[] { Uchars.CHART, deal.id, prefix, deal.code, deal.bot, type, deal.type,
                    deal.enter1, deal.stop, deal.size, deal.risk, deal.pl, enabled, state, star, exist_enter, exist_size, cut, close});
                table.Rows[i].Cells["_type"].Style.BackColor = color_type;
                table.Rows[i].Cells["_stock"].Style.BackColor = cell_color;
                table.Rows[i].Cells["_stock"].Style.Font = cell_font;
                if (!enabled) table.Rows[i].Cells["_bot"].Style.BackColor = Color.LightGoldenrodYellow;
                // enter1_ch set to 1 marks a signal that has been entered; other values leave the
                // row shaded as not entered.
                if (deal.enter1_ch == 1) table.Rows[i].Cells["_stop"].Style.BackColor = Color.LightPink;
                if (deal.enter1_ch == 1)
                {
                    table.Rows[i].Cells["_enter"].Style.BackColor = Color.LightBlue;
                    table.Rows[i].Cells["_enter"].Style.Font = BoldFont;
                    // P/L bands: below 0 is Salmon, 0 up to 1 is yellow, 1 up to 3 is PaleGreen,
                    // and 3 or more is LawnGreen. For example, a pl of 2.5 is PaleGreen.
                    if (deal.pl < 0) table.Rows[i].Cells["_pl"].Style.BackColor = Color.Salmon;
                    else if (deal.pl < 1) table.Rows[i].Cells["_pl"].Style.BackColor = Color.LightGoldenrodYellow;
                    else if (deal.pl < 3) table.Rows[i].Cells["_pl"].Style.BackColor = Color.PaleGreen;
                    else table.Rows[i].Cells["_pl"].Style.BackColor = Color.LawnGreen;
                }
                else
                {
                    foreach (DataGridViewCell cell in table.Rows[i].Cells)
                        if (cell.ColumnIndex > 3) cell.Style.BackColor = Color.Lavender;
                }
                i++;
            }
            // Clearing and re-adding rows can leave the grid out of its chosen order, so the
            // previous sort column and direction are applied again.
            if (table.SortedColumn != null)
            {
                ListSortDirection sd = table.SortOrder == SortOrder.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
                DataGridViewColumn column = table.Columns[table.SortedColumn.Name];
                if (column != null) table.Sort(column, sd);
            }
        }));
    }

    /// <summary>
    /// Downloads the stock list of one type. It returns null after logging any download or parse
    /// error.
    /// </summary>
    public static List<Stocks> GetStocks(string type)
    {
        try
        {
            using WebClient wc = new();
            string json = wc.DownloadString(Main.SignalsUrl + "/robots/stocks?type=" + type);
            return JsonConvert.DeserializeObject<List<Stocks>>(json);
        }
        catch (Exception exc)
        {
            Main.Logs = exc.Message;
        }
        return null;
    }

    /// <summary>
    /// Reconciles local positions with the current server list; callers must have set AdminDeals
    /// for the strategy. It returns false without trading on a first fetch, or while the broker's
    /// check list is missing. In that case it reloads settings so a later cycle can proceed. A
    /// LoadDeals failure propagates to the caller.
    /// </summary>
    public static async Task<bool> CheckEnters(string str)
    {
        string broker = StrategiesController.GetBroker(str);
        if (!OldDeals.ContainsKey(str)) return false;
        if (!VELBELIODeals.ContainsKey(str)) LoadDeals(str);
        if (broker == "moex" && VELBELIOSettings.MoexListCheck == null || broker == "futures" && VELBELIOSettings.FuturesListCheck == null ||
            broker == "crypto" && VELBELIOSettings.CryptoListCheck == null)
        {
            VELBELIOSettings.LoadSettings();
            return false;
        }
        // Positions whose bot and code pair has vanished from the server list are closed before
        // any per-deal action.
        await CloseNotFinded(str);
        foreach (Deals deal in AdminDeals[str])
        {
            // Signals not yet entered on the server are skipped entirely.
            if (deal.enter1_ch == 0) continue;
            await CloseOld(deal, str);
            // After other-id positions on the same bot and code are sent to close, they are
            // dropped from the local list, whatever the close returned.
            VELBELIODeals[str].RemoveAll(x => x.id != deal.id && x.code == deal.code && x.bot == deal.bot);
            Deals exist = VELBELIODeals[str].Find(x => x.id == deal.id);
            //Первый вход
            if (deal.enter1_ch == 1 && exist == null && !OffBots.Contains(deal.bot + deal.code))
            {
                try
                {
                    await Open(deal, str);
                }
                catch (Exception exc)
                {
                    Main.Logs = exc.Message;
                }
            }
            //Фиксация прибыли
            else if (exist != null && exist.size > deal.size)
            {
                try
                {
                    await Profit(deal, exist, str);
                }
                catch (Exception exc)
                {
                    Main.Logs = exc.Message;
                }
            }
            //Добор
            else if (exist != null && exist.size < deal.size)
            {
                try
                {
                    await Add(deal, exist, str);
                }
                catch (Exception exc)
                {
                    Main.Logs = exc.Message;
                }
            }
        }
        // Saves after every deal is handled, including positions changed by failed or partial
        // steps.
        SaveDeals(str, VELBELIODeals[str]);
        return true;
    }

    /// <summary>
    /// Closes followed positions whose price has crossed the server stop, when risk control is on.
    /// Prices are fetched once per code per call and reused for other deals on the same code.
    /// </summary>
    public static async void RiskControl(string str)
    {
        if (!Main.RiskControl) return;
        Dictionary<string, double> prices = new();
        foreach (Deals deal in AdminDeals[str])
        {
            if (OffBots.Contains(deal.bot + deal.code)) continue;
            Stocks stock = CheckStockAccess(deal.codeTS, str);
            if (stock != null && stock.check)
            {
                double price = 0;
                if (prices.ContainsKey(deal.code)) price = prices[deal.code];
                else
                {
                    price = await GetPrice(deal.code, str);
                    prices.Add(deal.code, price);
                }
                // The sign turns both directions into one test. A long with stop 100 and price 99
                // gives 99 < 100, and a short with stop 100 and price 101 gives -101 < -100; both
                // close.
                int type = deal.type == "short" ? -1 : 1;
                Deals exist = VELBELIODeals.ContainsKey(str) ? VELBELIODeals[str].Find(x => x.id == deal.id && x.entered) : null;
                // A price of 0 means none was available, and a stop of 0 means none was set;
                // either skips the check.
                if (exist != null && deal.stop > 0 && price > 0 && type * price < type * deal.stop)
                {
                    try
                    {
                        if (await Close(exist, str))
                        {
                            // The position is marked not entered in memory only. It reaches the
                            // file when CheckEnters next saves.
                            exist.entered = false;
                            Main.Logs = "Bot: " + deal.bot + ". " + deal.code + " closed by risk control";
                        }
                    }
                    catch (Exception exc)
                    {
                        Main.Logs = exc.Message;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Both "moex" and "futures" are priced through Main.quik and "crypto" through Main.Binance. An
    /// unknown broker or a missing client yields 0.
    /// </summary>
    public static async Task<double> GetPrice(string secCode, string str)
    {
        string broker = StrategiesController.GetBroker(str);
        decimal price = 0;
        if (broker == "moex")
        {
            if (Main.quik != null) price = Main.quik.Price(secCode);
        }
        else if (broker == "futures")
        {
            if (Main.quik != null) price = Main.quik.Price(secCode);
        }
        else if (broker == "crypto")
        {
            if (Main.Binance != null) price = await Main.Binance.Price(secCode);
        }
        return decimal.ToDouble(price);
    }

    public static void LoadDeals(string str)
    {
        if (!Directory.Exists(VELBELIOSettings.DealsPath)) Directory.CreateDirectory(VELBELIOSettings.DealsPath);
        string path = VELBELIOSettings.DealsPath + "\\" + str + ".velbelio";
        // A missing file is created empty; its contents deserialize to null, so the strategy
        // starts with an empty list.
        if (!File.Exists(path))
        {
            using (File.CreateText(path)) { }
        }
        if (!VELBELIODeals.ContainsKey(str)) VELBELIODeals.Add(str, new List<Deals>());
        using StreamReader reader = new(path);
        try
        {
            List<Deals> deals = JsonConvert.DeserializeObject<List<Deals>>(reader.ReadToEnd());
            if (deals != null) VELBELIODeals[str] = deals;
            reader.Close();
        }
        catch (Exception)
        {
            // Unread, the file is kept: nothing is followed or saved for the strategy until it reads.
            VELBELIODeals.Remove(str);
            throw;
        }
    }

    /// <summary>
    /// Writes the whole list as JSON to the strategy's .velbelio file, replacing earlier contents.
    /// </summary>
    public static void SaveDeals(string str, List<Deals> deals)
    {
        if (!Directory.Exists(VELBELIOSettings.DealsPath)) Directory.CreateDirectory(VELBELIOSettings.DealsPath);
        string path = VELBELIOSettings.DealsPath + "\\" + str + ".velbelio";
        if (!File.Exists(path))
        {
            using (File.CreateText(path)) { }
        }
        using StreamWriter writer = File.CreateText(path);
        writer.WriteLine(JsonConvert.SerializeObject(deals));
    }

    public static Deals GetById(int id, string str)
    {
        // Throws if the strategy has no server list yet, and returns null when no deal has the id.
        return AdminDeals[str].Find(x => x.id == id);
    }

    /// <summary>
    /// When strBroker is true, str is already a broker name; otherwise it is a strategy resolved to
    /// its broker. The broker's check list must be loaded, and an unknown broker gives null.
    /// </summary>
    public static Stocks CheckStockAccess(string code, string str, bool strBroker = false)
    {
        string broker = strBroker ? str : StrategiesController.GetBroker(str);
        Stocks stock = null;
        if (broker == "moex") stock = VELBELIOSettings.MoexListCheck.Find(x => x.codeTS == code);
        else if (broker == "futures") stock = VELBELIOSettings.FuturesListCheck.Find(x => x.codeTS == code);
        else if (broker == "crypto") stock = VELBELIOSettings.CryptoListCheck.Find(x => x.codeTS == code);
        return stock;
    }

    /// <summary>
    /// Here str is a broker name and the code must exist in that broker's list. Leverage defaults
    /// to 100 when not positive and is capped at 300. A volume of 10 with lvg 500 gives 30, and
    /// with lvg 0 gives 10.
    /// </summary>
    public static double GetLeverageVolume(double volume, string code, string str)
    {
        Stocks stock = null;
        if (str == "moex") stock = VELBELIOSettings.MoexListCheck.Find(x => x.codeTS == code);
        else if (str == "futures") stock = VELBELIOSettings.FuturesListCheck.Find(x => x.codeTS == code);
        else if (str == "crypto") stock = VELBELIOSettings.CryptoListCheck.Find(x => x.codeTS == code);
        double leverage = stock.lvg > 0 ? (stock.lvg > 300 ? 300 : stock.lvg) : 100;
        return volume * leverage / 100;
    }

    /// <summary>
    /// Places the entry order and always returns the server deal passed in. A position is recorded
    /// only when the order reports entered, and skipped when there is no client or no checked
    /// stock.
    /// </summary>
    public static async Task<Deals> Open(Deals deal, string str)
    {
        string broker = StrategiesController.GetBroker(str);
        if (broker == "moex")
        {
            if (Main.quik == null) return deal;
            Stocks stock = CheckStockAccess(deal.codeTS, str, false);
            if (stock == null || !stock.check) return deal;
            // On "moex" only, open orders on the code are cancelled before the new entry.
            await Main.quik.CloseStockOrders(deal.code);
            Deals newdeal = await Main.quik.Deal(deal, broker, 0);
            // A fresh position starts at size 100, the base that Add and Profit measure server
            // size changes against.
            newdeal.size = 100;
            if (newdeal.entered) VELBELIODeals[str].Add(newdeal);
        }
        else if (broker == "futures")
        {
            if (Main.quik == null) return deal;
            Stocks stock = CheckStockAccess(deal.codeTS, str, false);
            if (stock == null || !stock.check) return deal;
            Deals newdeal = await Main.quik.Deal(deal, broker, 0);
            newdeal.size = 100;
            if (newdeal.entered) VELBELIODeals[str].Add(newdeal);
        }
        else if (broker == "crypto")
        {
            if (Main.Binance == null) return deal;
            Stocks stock = CheckStockAccess(deal.codeTS, str, false);
            if (stock == null || !stock.check) return deal;
            Deals newdeal = await Main.Binance.Deal(deal, 0);
            newdeal.size = 100;
            if (newdeal.entered) VELBELIODeals[str].Add(newdeal);
        }
        return deal;
    }

    public static async Task<Deals> Add(Deals deal, Deals lastdeal, string str)
    {
        string broker = StrategiesController.GetBroker(str);
        // The size change is a percentage of start_size. Local size 100, server size 150 and
        // start_size 20 give 50 * 20 / 100 = 10 more units.
        double profit_size = (deal.size - lastdeal.size) * lastdeal.start_size / 100d;
        if (broker == "moex")
        {
            if (Main.quik == null) return deal;
            // Rounded to whole units here and on futures; crypto rounds to the deal's lot_prec
            // instead.
            decimal volume = Math.Abs(decimal.Round((decimal)profit_size, 0));
            // The stock is looked up by code here, where Open looks it up by codeTS.
            Stocks stock = VELBELIOSettings.MoexListCheck.Find(x => x.code == deal.code);
            if (stock == null || !stock.check) return deal;
            if (await Main.quik.Deal(deal, broker, (int)volume) != null)
            {
                Main.Logs = "Addition: " + deal.code;
                // Local state changes only when the order call returns a deal, so a failed order
                // leaves sizes as they were.
                VELBELIODeals[str].Where(x => x.id == deal.id).ToList().ForEach(s =>
                {
                    s.size = deal.size;
                    s.current_size = (double)Math.Abs(decimal.Round((decimal)(lastdeal.current_size + profit_size), 0));
                });
            }
        }
        else if (broker == "futures")
        {
            if (Main.quik == null) return deal;
            decimal volume = Math.Abs(decimal.Round((decimal)profit_size, 0));
            Stocks stock = VELBELIOSettings.FuturesListCheck.Find(x => x.code == deal.code);
            if (stock == null || !stock.check) return deal;
            if (await Main.quik.Deal(deal, broker, (int)volume) != null)
            {
                Main.Logs = "Addition: " + deal.code;
                VELBELIODeals[str].Where(x => x.id == deal.id).ToList().ForEach(s =>
                {
                    s.size = deal.size;
                    s.current_size = (double)Math.Abs(decimal.Round((decimal)(lastdeal.current_size + profit_size), 0));
                });
            }
        }
        else if (broker == "crypto")
        {
            if (Main.Binance == null) return deal;
            decimal volume = Math.Abs(decimal.Round((decimal)profit_size, deal.lot_prec));
            Stocks stock = VELBELIOSettings.CryptoListCheck.Find(x => x.code == deal.code);
            if (stock == null || !stock.check) return deal;
            if (await Main.Binance.Deal(deal, (double)volume) != null)
            {
                Main.Logs = "Addition: " + deal.code;
                VELBELIODeals[str].Where(x => x.id == deal.id).ToList().ForEach(s =>
                {
                    s.size = deal.size;
                    s.current_size = (double)Math.Abs(decimal.Round((decimal)(lastdeal.current_size + profit_size), deal.lot_prec));
                });
            }
        }
        return deal;
    }

    public static async Task<Deals> Profit(Deals deal, Deals lastdeal, string str)
    {
        string broker = StrategiesController.GetBroker(str);
        // Taking profit trades against the position, so a long sells and a short buys.
        string type = deal.type == "short" ? "long" : "short";
        // Local size 100, server size 50 and start_size 20 give 50 * 20 / 100 = 10 units to close,
        // and current_size drops by that amount.
        double profit_size = (lastdeal.size - deal.size) * lastdeal.start_size / 100d;
        if (broker == "moex")
        {
            if (Main.quik == null) return deal;
            decimal volume = Math.Abs(decimal.Round((decimal)profit_size, 0));
            Stocks stock = VELBELIOSettings.MoexListCheck.Find(x => x.code == deal.code);
            if (stock == null || !stock.check) return deal;
            if (await Main.quik.Profit(deal.code, (int)volume, type, broker))
            {
                Main.Logs = "Take profit: " + deal.code;
                VELBELIODeals[str].Where(x => x.id == deal.id).ToList().ForEach(s =>
                {
                    s.size = deal.size;
                    s.current_size = (double)Math.Abs(decimal.Round((decimal)(lastdeal.current_size - profit_size), 0));
                });
            }
        }
        else if (broker == "futures")
        {
            if (Main.quik == null) return deal;
            decimal volume = Math.Abs(decimal.Round((decimal)profit_size, 0));
            Stocks stock = VELBELIOSettings.FuturesListCheck.Find(x => x.code == deal.code);
            if (stock == null || !stock.check) return deal;
            if (await Main.quik.Profit(deal.code, (int)volume, type, broker))
            {
                Main.Logs = "Take profit: " + deal.code;
                VELBELIODeals[str].Where(x => x.id == deal.id).ToList().ForEach(s =>
                {
                    s.size = deal.size;
                    s.current_size = (double)Math.Abs(decimal.Round((decimal)(lastdeal.current_size - profit_size), 0));
                });
            }
        }
        else if (broker == "crypto")
        {
            if (Main.Binance == null) return deal;
            decimal volume = Math.Abs(decimal.Round((decimal)profit_size, deal.lot_prec));
            Stocks stock = VELBELIOSettings.CryptoListCheck.Find(x => x.code == deal.code);
            if (stock == null || !stock.check) return deal;
            if (await Main.Binance.Profit(deal.code, volume, type))
            {
                Main.Logs = "Take profit: " + deal.code;
                VELBELIODeals[str].Where(x => x.id == deal.id).ToList().ForEach(s =>
                {
                    s.size = deal.size;
                    s.current_size = (double)Math.Abs(decimal.Round((decimal)(lastdeal.current_size - profit_size), deal.lot_prec));
                });
            }
        }
        return deal;
    }

    /// <summary>
    /// Sends an opposite-side order for the whole current_size and reports whether the client
    /// confirmed the close. With no client or an unknown broker it returns false.
    /// </summary>
    public static async Task<bool> Close(Deals deal, string str)
    {
        string broker = StrategiesController.GetBroker(str);
        string type = deal.type == "long" ? "short" : "long";
        bool closed = false;
        switch (broker)
        {
            case "moex":
            case "futures":
                if (Main.quik == null) break;
                closed = await Main.quik.Close(deal.code, (int)Math.Abs(deal.current_size), type, broker);
                break;
            case "crypto":
                if (Main.Binance != null)
                    closed = await Main.Binance.Close(deal.code, Math.Abs((decimal)deal.current_size), type, false);
                break;
        }
        return closed;
    }

    /// <summary>
    /// Closes every entered position on the same bot and code with another id. The result is that
    /// of the last close only, and false when none matched.
    /// </summary>
    public static async Task<bool> CloseOld(Deals deal, string str)
    {
        bool closed = false;
        List<Deals> olddeals = VELBELIODeals[str].FindAll(x => x.entered && x.id != deal.id && x.code == deal.code && x.bot == deal.bot);
        foreach (Deals olddeal in olddeals)
            closed = await Close(olddeal, str);
        return closed;
    }

    public static async Task CloseNotFinded(string str)
    {
        for (int i = 0; i < VELBELIODeals[str].Count; i++)
        {
            Deals deal = VELBELIODeals[str][i];
            if (deal.entered && AdminDeals[str].Find(x => x.code == deal.code && x.bot == deal.bot) == null)
            {
                // A position with current_size 0 has nothing to close, so it is marked not entered
                // even when the close fails. Entries are marked, not removed from the list.
                if (await Close(deal, str) || deal.current_size == 0)
                    VELBELIODeals[str][i].entered = false;
            }
        }
    }
}
