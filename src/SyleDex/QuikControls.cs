/*
 * Wraps a QUIK terminal connection from QuikSharp to read account state, place and cancel market
 * orders, and mirror broker positions into a grid and against strategy deals. Connect must run
 * first, since every other member reads the Terminal field it sets. Most calls resolve a class
 * code through GetClassCode, build a Tool for the security, pick the account and client code by
 * the "futures" or moex mode string, and then send a market order. GetOrders gathers futures and
 * stock holdings, shows them through SetOrdersTable and passes them to RebalancePortfol, which
 * sends orders through Deal. Errors are written to Main.Logs rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Drawing;
using Newtonsoft.Json;
using QuikSharp;
using QuikSharp.DataStructures;
using QuikSharp.DataStructures.Transaction;

namespace SyleDex
{
    /// <summary>
    /// Holds one terminal connection and the last balance and position window it produced; members
    /// share these fields and the static settings on Main.
    /// </summary>
    public class QuikControls
    {
        /// <summary>
        /// Set by Connect; methods that call it before Connect throw inside their try blocks and
        /// log the message instead.
        /// </summary>
        public Quik Terminal;
        /// <summary>
        /// Set only from the connection check in Connect; not refreshed afterwards.
        /// </summary>
        public bool isServerConnected;
        /// <summary>
        /// Filled by GetBalance and used there to query money limits.
        /// </summary>
        public string clientCode;
        /// <summary>
        /// Stock money available plus the first futures CbpLimit, or 0 when the money query fails.
        /// </summary>
        public double balance;
        /// <summary>
        /// Created lazily by GetOrders and reused on later refreshes.
        /// </summary>
        public Forms.PositionForm posForm;

        /// <summary>
        /// Creates the terminal client, checks the server link and, on success, loads and shows the
        /// balance; UI status colours go to Main.
        /// </summary>
        public void Connect()
        {
            // Makes the legacy code-page encodings available, which .NET Core does not register by
            // default, before the client decodes terminal text.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Uses the default QuikSharp port with in-memory storage.
            Terminal = new Quik(Quik.DefaultPort, new InMemoryStorage());
            if (Terminal != null)
            {
                Main.Logs = "Экземпляр Quik создан";
                try
                {
                    // Blocks on the async check; a failure to reach the terminal throws here and
                    // falls to the catch below.
                    isServerConnected = Terminal.Service.IsConnected().Result;
                    if (isServerConnected)
                    {
                        Main.Logs = "Соединение с сервером Quik установлено";
                        Main.QuikStatus = Color.LightGreen;
                        // Balance must be loaded before ShowBalance reads it.
                        GetBalance();
                        Main.ShowBalance();
                    }
                    else
                    {
                        Main.Logs = "Quik not connected!";
                        Main.QuikStatus = Color.Salmon;
                    }
                }
                catch
                {
                    // The status colour is left unchanged on this path, unlike the not-connected
                    // branch above.
                    Main.Logs = "Quik not connected!";
                }
            }
        }

        /// <summary>
        /// Returns null when class lookup or Tool construction throws, so callers that dereference
        /// the result need a try block.
        /// </summary>
        public Tool SetTool(string secCode)
        {
            try
            {
                string classCode = GetClassCode(secCode);
                Tool tool = new Tool(Terminal, secCode, classCode);
                return tool;
            }
            catch (Exception ex)
            {
                Main.Logs = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Falls back to "TQBR" when there is no terminal, the code is empty or the lookup throws;
        /// otherwise the terminal searches the listed futures and stock classes for the security.
        /// </summary>
        public string GetClassCode(string secCode)
        {
            try
            {
                return (Terminal == null || secCode == "") ? "TQBR"
                    : Terminal.Class.GetSecurityClass("SPBFUT,TQBR,TQBS,TQNL,TQLV,TQNE,TQOB,SPBXM", secCode).Result;
            }
            catch (Exception ex)
            {
                Main.Logs = ex.Message;
                return "TQBR";
            }
        }

        /// <summary>
        /// Sums the stock money limit and the futures limit into balance; the two queries fail
        /// independently, so a futures failure keeps the stock figure.
        /// </summary>
        public void GetBalance()
        {
            try
            {
                clientCode = Terminal.Class.GetClientCode().Result;
                // A Tool for a fixed stock is built only to obtain the firm ID for the money
                // query.
                Tool tool = SetTool("SBER");
                // Asks for the "EQTV" limit kind in "SUR" currency for this client.
                MoneyLimit ml = Terminal.Trading.GetMoney(clientCode, tool.FirmID, "EQTV", "SUR").Result;

                balance = ml != null ? ml.MoneyLimitAvailable : 0;
            }
            catch
            {
                balance = 0;
            }
            try
            {
                // An empty list throws on fl[0], which the empty catch absorbs, leaving balance at
                // the stock value alone.
                List<FuturesLimits> fl = Terminal.Trading.GetFuturesClientLimits().Result;
                balance += (fl != null && fl[0] != null) ? fl[0].CbpLimit : 0d;
            } 
            catch
            {
            }
        }


        /// <summary>
        /// Returns the Tool's last price, or 0 if anything throws.
        /// </summary>
        public decimal Price(string secCode)
        {
            try
            {
                string classCode = GetClassCode(secCode);
                Tool tool = new Tool(Terminal, secCode, classCode);
                return tool.LastPrice;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Opens a position for deal and returns the same object, marked entered with sizes and
        /// entry price only when the order gets a positive order number. A positive _size overrides
        /// the computed size.
        /// </summary>
        public async Task<Deals> Deal(Deals deal, string str, double _size = 0)
        {
            try
            {
                string classCode = GetClassCode(deal.code);
                Tool tool = new Tool(Terminal, deal.code, classCode);
                
                // Starting deposit comes from the per-market volume setting and is then adjusted
                // by the strategy leverage for deal.codeTS.
                double deposit = str == "futures" ? Main.FuturesVolumeDeal : Main.MoexVolumeDeal;
                deposit = VELBELIOApi.DealsController.GetLeverageVolume(deposit, deal.codeTS, str);

                // Cost of one unit: guarantee margin for futures, lot size times last price for
                // stocks.
                double volume = str == "futures" ? tool.GuaranteeProviding : (double)(tool.Lot * tool.LastPrice);
                string account = str == "futures" ? Main.QuikFuturesKey : Main.QuikMoexKey;
                // An empty or null configured account falls back to the Tool's own account ID.
                account=(account != null && account != "") ? account: tool.AccountID;
                // Stock orders carry the client key with a trailing slash; futures send no client
                // code.
                string client=str == "futures" ? null : Main.QuikMoexClientKey+"/";
                
                if (volume > 0 || _size > 0)
                {
                    // Example: deposit 100000 and volume 10 × 250 = 2500 give 40 lots.
                    // Decimal.Round rounds halves to even, so 2.5 becomes 2; an explicit _size of
                    // 3.7 is truncated to 3.
                    int size = _size > 0 ? (int)_size : (int)Decimal.Round((decimal)deposit / (decimal)volume);

                    // The minimum of 4 applies only to computed sizes; an explicit size of 1 is
                    // still sent.
                    if (size < 4 && _size==0)
                    {
                        Main.Logs = "Not enough money: " + deal.code;
                        return deal;
                    }
                    //send command
                    try
                    {
                         // "short" sells and every other type buys.
                         if ((await Terminal.Orders.SendMarketOrder(classCode, deal.code, account,
                             deal.type == "short" ? Operation.Sell : Operation.Buy, size,
                             ExecutionCondition.PUT_IN_QUEUE, client).ConfigureAwait(false)).OrderNum > 0)
                         {
                             deal.start_size = size;
                             deal.current_size = size;

                             deal.entered = true;
                             // Entry price is the Tool's last price read before the order, not a
                             // fill price.
                             deal.my_enter = (double)tool.LastPrice;
                         }
                    }
                    catch (Exception ex) { Main.Logs = ex.Message; return deal;}
                }
                return deal;
            }
            catch (Exception ex) { Main.Logs = ex.Message; return deal; }
        }

        /// <summary>
        /// Sends a market order of size in the given direction and reports whether the terminal
        /// returned a positive order number. To close a long, type must be "short", as CloseAll
        /// passes it.
        /// </summary>
        public async Task<bool> Close(string secCode, int size, string type, string str)
        {
            // Zero or negative sizes are logged and rejected before any terminal call.
            if(size<=0)
            {
                Main.Logs = "Close " + secCode + " error! Size: " + size ;
                return false;
            }
            try
            {
                var classCode = GetClassCode(secCode);
                Tool tool = new Tool(Terminal, secCode, classCode);
                string account = str == "futures" ? Main.QuikFuturesKey : Main.QuikMoexKey;
                account = (account != null && account != "") ? account : tool.AccountID;
                string client = str == "futures" ? null : Main.QuikMoexClientKey + "/";

                try
                {
                    // Exceptions from the send are logged and reported as false, like a zero order
                    // number.
                    if ((await Terminal.Orders.SendMarketOrder(classCode, secCode, account,
                        type == "short" ? Operation.Sell : Operation.Buy,
                        size, ExecutionCondition.PUT_IN_QUEUE, client).ConfigureAwait(false)).OrderNum > 0) return true;
                    else return false;
                }
                catch (Exception ex)
                {
                    Main.Logs = ex.Message;
                    return false;
                }
            }
            catch (Exception ex) { Main.Logs = ex.Message; return false; }
        }

        /// <summary>
        /// async void, so callers cannot await it; each stop order for the security in its resolved
        /// class is removed one after another.
        /// </summary>
        public async void CloseStopOrders(string secCode)
        {
            try
            {
                string classCode = GetClassCode(secCode);
                List<QuikSharp.DataStructures.StopOrder> ords = await Terminal.StopOrders.GetStopOrders(classCode, secCode);
                // One failing kill ends the loop and leaves later stop orders in place.
                foreach (var o in ords)
                {
                    await Terminal.StopOrders.KillStopOrder(o);
                }
            }
            catch (Exception ex)
            {
                Main.Logs = ex.Message;
            }
        }

        /// <summary>
        /// Cancels every active order whose security code matches, in any class, and returns false
        /// if any query or kill throws.
        /// </summary>
        public async Task<bool> CloseStockOrders(string secCode)
        {
            try
            {
                var classCode = GetClassCode(secCode);
                List<Order> ords = await Terminal.Orders.GetOrders();
                foreach (var o in ords)
                {
                    if (o.SecCode == secCode && o.State == State.Active)
                    {
                        await Terminal.Orders.KillOrder(o);
                    }
                }
                // True means the loop finished without exceptions, not that any order was found.
                return true;
            }
            catch (Exception ex)
            {
                Main.Logs = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Flattens positions in the chosen market by sending opposite market orders; the secCode
        /// argument only selects which stop orders are removed and which Tool is built.
        /// </summary>
        public async void CloseAll(string secCode, string str)
        {
            string classCode = GetClassCode(secCode);
            // Not awaited, so stop-order removal runs alongside the position closes below.
            CloseStopOrders(secCode);
            if (str=="futures")
            {
                try
                {
                    List<FuturesClientHolding> ords = await Terminal.Trading.GetFuturesClientHoldings();
                    foreach (var o in ords)
                    {
                        // Closes every non-zero futures holding, not just secCode; a net of +3
                        // sends a 3-lot "short" (sell).
                        if (o.totalNet != 0)
                        {
                            await Close(o.secCode,
                                (int)Math.Abs(o.totalNet), o.totalNet > 0 ? "short" : "long", str);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Main.Logs = ex.Message;
                }
            }
            else
            {
                try
                {
                    List<DepoLimitEx> ord = await Terminal.Trading.GetDepoLimits();
                    Tool tool = new Tool(Terminal, secCode, classCode);
                    foreach (var o in ord)
                    {
                        if (o.CurrentBalance != 0 && o.LimitKind == LimitKind.T2)
                        {
                            // Stock balances are in shares, so they are divided by the lot size;
                            // 250 shares with a lot of 10 give 25 lots, and integer truncation
                            // drops any remainder.
                            await Close(o.SecCode,
                                (int)Math.Abs(o.CurrentBalance / SetTool(o.SecCode).Lot), 
                                o.CurrentBalance > 0 ? "short" : "long", str);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Main.Logs = ex.Message;
                }
            }
        }

        /// <summary>
        /// Sends the same market order as Close with the same checks; only the log text differs.
        /// </summary>
        public async Task<bool> Profit(string secCode, int size, string type, string str)
        {
            if (size <= 0)
            {
                Main.Logs = "Profit " + secCode + " error! Size: " + size;
                return false;
            }
            try
            {
                var classCode = GetClassCode(secCode);
                Tool tool = new Tool(Terminal, secCode, classCode);
                string account = str == "futures" ? Main.QuikFuturesKey : Main.QuikMoexKey;
                account = (account != null && account != "") ? account : tool.AccountID;
                string client = str == "futures" ? null : Main.QuikMoexClientKey + "/";

                try
                {
                    if ((await Terminal.Orders.SendMarketOrder(classCode, secCode, account,
                        type == "short" ? Operation.Sell : Operation.Buy,
                        size, ExecutionCondition.PUT_IN_QUEUE, client).ConfigureAwait(false)).OrderNum > 0) return true;
                    else return false;
                }
                catch (Exception ex)
                {
                    Main.Logs = ex.Message;
                    return false;
                }
            }
            catch (Exception ex) { Main.Logs = ex.Message; return false; }
        }

        /// <summary>
        /// Rebuilds the position grid from terminal holdings, then rebalances each market; the
        /// futures and stock halves fail independently.
        /// </summary>
        public async void GetOrders()
        {
            if (Terminal == null) return;
            
            // The window is created once and kept in posForm for later calls.
            if (posForm == null)
            {
                posForm = new Forms.PositionForm("Quik");
                posForm.PosForm.Show();
            }
            try
            {
                // Grid changes go through Invoke because this method continues on non-UI threads
                // after awaits.
                posForm.PosGrid.Invoke(new MethodInvoker(() => posForm.PosGrid.Rows.Clear()));
            }
            catch { }

            List<QuikPositions> futures = new List<QuikPositions>();
            try
            {
                List<FuturesClientHolding> res =  await Terminal.Trading.GetFuturesClientHoldings();
                foreach (var order in res)
                {
                    if (order.totalNet != 0)
                    {
                        // The check flag from settings decides later whether the row is shown.
                        var check = VELBELIOApi.VELBELIOSettings.FuturesListCheck.Find(x => x.code == order.secCode);
                        var _order = new QuikPositions
                        {
                            code = order.secCode,
                            type = order.totalNet > 0 ? "long" : "short",
                            size = order.totalNet,
                            price = order.avrPosnPrice,
                            pl = order.positionValue,
                            check = check == null ? false : check.check
                        };
                        futures.Add(_order);
                    }
                }
                SetOrdersTable(futures, "futures");
                RebalancePortfol(futures, "futures");
            }
            catch (Exception ex)
            {
                Main.Logs = ex.Message;
            }
            
            List<QuikPositions> moex = new List<QuikPositions>();
            try
            {
                List<DepoLimitEx> res = await Terminal.Trading.GetDepoLimits();
                foreach (var order in res)
                {
                    if (order.CurrentBalance != 0 && order.LimitKind == LimitKind.T2)
                    {
                        var check = VELBELIOApi.VELBELIOSettings.MoexListCheck.Find(x => x.code == order.SecCode);
                        string classCode = GetClassCode(order.SecCode);
                        Tool tool = new Tool(Terminal, order.SecCode, classCode);
                        // A missing Tool or non-positive lot falls back to 1, so the division
                        // below never divides by zero.
                        int lot = tool != null && tool.Lot > 0 ? tool.Lot : 1;
                        // With QuikLots set, size stays in shares; otherwise shares are divided by
                        // lot, e.g. 250 / 10 = 25. P/L is fixed at 0 for stocks.
                        var _order = new QuikPositions
                        {
                            code = order.SecCode,
                            type = order.CurrentBalance > 0 ? "long" : "short",
                            size = Main.QuikLots? order.CurrentBalance :order.CurrentBalance / lot,
                            price = order.AweragePositionPrice,
                            pl = 0,
                            check = check == null ? false : check.check
                        };
                        moex.Add(_order);
                    }
                }
                SetOrdersTable(moex, "moex");
                RebalancePortfol(moex, "moex");
            }
            catch (Exception ex)
            {
                Main.Logs = ex.Message;
            }
        }

        /// <summary>
        /// Adds a row per checked position on the UI thread, with direction, P/L and close-button
        /// colours; unchecked positions are skipped.
        /// </summary>
        public void SetOrdersTable(List<QuikPositions> orders, string str)
        {
            if (posForm.PosGrid != null)
            {
                try
                {
                    // Any exception in the grid update is swallowed and the table stays partly
                    // filled.
                    posForm.PosGrid.Invoke(new MethodInvoker (() =>
                    {  
                        foreach (var order in orders)
                        {
                            if (order.check)
                            {
                                var arrow = order.type == "short" ? "▼" : "▲";
                                var _col = order.type == "short" ? Color.Salmon : Color.LightGreen;

                                posForm.PosGrid.Rows.Add("X", str, "", order.code, arrow,
                                    order.size, 0, order.price, order.pl);

                                // Count - 2 assumes the grid keeps a trailing empty row after the
                                // one just added.
                                posForm.PosGrid.Rows[posForm.PosGrid.Rows.Count - 2]
                                    .Cells["my_type"].Style.BackColor = _col;
                                posForm.PosGrid.Rows[posForm.PosGrid.Rows.Count - 2]
                                        .Cells["my_pl"].Style.BackColor = order.pl > 0 ?
                                            Color.LightGreen : Color.Salmon;
                                posForm.PosGrid.Rows[posForm.PosGrid.Rows.Count - 2]
                                        .Cells["my_close"].Style.BackColor = Color.Salmon;
                            }
                        }
                        }));
                }
                catch { }
            }
        }

        /// <summary>
        /// Compares broker positions with the net size that strategy deals expect and sends orders
        /// for the difference; async void, so GetOrders does not wait for it.
        /// </summary>
        public async void RebalancePortfol(List<QuikPositions> orders, string str)
        {
            if (orders==null) return;
            var strategies = VELBELIOApi.StrategiesController.strategies.FindAll
                (delegate (Strategies x) { return x.broker == str; });
            // Net expected size per security code, positive for long and negative for short,
            // summed over all strategies of this market.
            Dictionary<string, double> positions = new Dictionary<string, double>();
            foreach (Strategies strategy in strategies)
            {
                // A strategy counts only when it has both initial deals and current deals.
                if (VELBELIOApi.DealsController.InitDeals.ContainsKey(strategy.code) &&
                    VELBELIOApi.DealsController.VELBELIODeals.ContainsKey(strategy.code))
                {  
                    foreach (Deals deal in VELBELIOApi.DealsController.VELBELIODeals[strategy.code])
                    {
                        // Only deals also present in the admin list for the strategy contribute.
                        var d = VELBELIOApi.DealsController.AdminDeals[strategy.code].Find(x => x.id == deal.id);
                        if (d != null)
                        {
                            if (!positions.ContainsKey(deal.code)) positions[deal.code] = 0;
                            var scale = deal.type == "short" ? -1 : 1;
                            positions[deal.code] += scale * deal.current_size;
                        }
                    }                 
                }
            }
            try
            {
                foreach (QuikPositions order in orders)
                {
                    var check = str == "futures" ? VELBELIOApi.VELBELIOSettings.FuturesListCheck.Find(x => x.code == order.code) :
                        VELBELIOApi.VELBELIOSettings.MoexListCheck.Find(x => x.code == order.code);
                    if (check != null) 
                    { 
                        var codeTS = check.codeTS;
                        var stock = VELBELIOApi.DealsController.CheckStockAccess(codeTS, str, true);
                        if (stock != null && stock.check)
                        {
                            // With no expected position the whole holding is reversed: a long of 3
                            // gives vol -3, a short order of 3.
                            var vol = -1 * order.size;
                            // Example: expected +5 and held +3 give vol 2, a long order of 2;
                            // expected 0 and held -2 give +2.
                            if (positions.ContainsKey(order.code)) vol = positions[order.code] - order.size;
                            if (vol != 0)
                            {
                                Deals deal = new Deals { code = order.code, codeTS = codeTS, type = vol < 0 ? "short" : "long" };
                                // Only codes present in orders are checked, so an expected
                                // position with no current holding is not opened here.
                                await Deal(deal, str, Math.Abs(vol));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Main.Logs = ex.Message;
            }
        }
        
        /// <summary>
        /// Converts the last limit candles into Candles with double prices; returns an empty list
        /// on any failure.
        /// </summary>
        public async Task<List<Candles>> GetHistory(string code, CandleInterval interval, int limit)
        {
            try
            {
                string classCode = GetClassCode(code);
                List<Candle> res = await Terminal.Candles.GetLastCandles(classCode, code, interval, limit);
                List<Candles> candles = new List<Candles>();
                foreach (var candle in res)
                {
                    var _candle = new Candles();
                    _candle.time = candle.Datetime;
                    _candle.open = (double)candle.Open;
                    _candle.close = (double)candle.Close;
                    _candle.high = (double)candle.High;
                    _candle.low = (double)candle.Low;
                    candles.Add(_candle);
                }
               return candles;
            }
            catch (Exception ex)
            {
                Main.Logs = ex.Message;
                return new List<Candles>();
            }
        }
   
        /// <summary>
        /// Polls the newest candle every 10 seconds forever and hands it to cb on a thread-pool
        /// thread; the loop has no exit condition.
        /// </summary>
        public async void Update(string code, CandleInterval interval, Action<Candles> cb)
        {
            var classCode = GetClassCode(code);
            while (true)
            {
                try
                {
                   // An empty result makes Last() throw; that and callback errors are logged and
                   // polling continues.
                   await Task.Run(async () => {
                        var res = await Terminal.Candles.GetLastCandles(classCode, code, interval, 1);
                        var candle = new Candles()
                        {
                            low = (double)res.Last().Low,
                            high = (double)res.Last().High,
                            close = (double)res.Last().Close,
                            open =(double)res.Last().Open,
                            time = res.Last().Datetime,
                        };
                        cb(candle);
                    });
                }
                catch (Exception ex)
                {
                    Main.Logs = ex.Message;
                }
                // The delay follows both success and failure, so errors do not speed up the loop.
                await Task.Delay(TimeSpan.FromSeconds(10));
            }
        }
    }
}
