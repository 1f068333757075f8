/*
 * Stand-in for the QuikSharp library and the QUIK terminal: a simulated terminal whose starting
 * state is read from the JSON file named by SYLEDEX_QUIK_FILE. Prices and candles are read from
 * the file on every call; holdings, orders and money live in memory. With no file the terminal
 * does not answer and every call faults.
 */
using System.Globalization;
using Newtonsoft.Json;
using QuikSharp.DataStructures;
using QuikSharp.DataStructures.Transaction;

namespace QuikSharp
{
    public class Quik
    {
        public const int DefaultPort = 34130;

        private readonly string path = Environment.GetEnvironmentVariable("SYLEDEX_QUIK_FILE");
        private readonly QuikFile data;
        internal long LastOrderNum, LastTransId;

        /// <summary>
        /// Port and storage are ignored here; the library's Quik connects over sockets to the
        /// script running in the terminal on that port.
        /// </summary>
        public Quik(int port, IPersistentStorage storage)
        {
            if (File.Exists(path))
            {
                data = Read();
                LastOrderNum = data.Orders.Select(o => o.OrderNum).Concat(data.StopOrders.Select(o => o.OrderNum)).DefaultIfEmpty().Max();
            }
            Service = new ServiceFunctions(this);
            Class = new ClassFunctions(this);
            Trading = new TradingFunctions(this);
            Orders = new OrderFunctions(this);
            StopOrders = new StopOrderFunctions(this);
            Candles = new CandleFunctions(this);
        }

        public ServiceFunctions Service { get; }
        public ClassFunctions Class { get; }
        public TradingFunctions Trading { get; }
        public OrderFunctions Orders { get; }
        public StopOrderFunctions StopOrders { get; }
        public CandleFunctions Candles { get; }

        private QuikFile Read() => JsonConvert.DeserializeObject<QuikFile>(File.ReadAllText(path));

        internal List<QuikFile.Sec> Market() => Read().Securities;

        internal QuikFile.Sec Sec(string classCode, string secCode) =>
            Market().Find(s => s.Class == classCode && s.Code == secCode)
            ?? throw new LuaException("Unknown security " + classCode + ":" + secCode);

        internal Task<T> Call<T>(Func<QuikFile, T> f)
        {
            try
            {
                if (data == null) throw new TimeoutException("QUIK terminal does not answer");
                lock (data) return Task.FromResult(f(data));
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }
    }

    public class ServiceFunctions(Quik q)
    {
        public Task<bool> IsConnected() => q.Call(d => d.Connected);
    }

    public class ClassFunctions(Quik q)
    {
        public Task<string> GetSecurityClass(string classesList, string secCode) => q.Call(d =>
        {
            var market = q.Market();
            return classesList.Split(',').FirstOrDefault(c => market.Any(s => s.Class == c && s.Code == secCode)) ?? "";
        });

        public Task<string> GetClientCode() => q.Call(d => d.ClientCode);

        public Task<SecurityInfo> GetSecurityInfo(string classCode, string secCode) =>
            q.Call(d => new SecurityInfo { LotSize = q.Sec(classCode, secCode).Lot });

        public Task<string> GetTradeAccount(string classCode) => q.Call(d => d.Accounts.Find(a => a.Class == classCode)?.Account ?? "");

        public Task<List<TradesAccounts>> GetTradeAccounts() =>
            q.Call(d => d.Accounts.Select(a => new TradesAccounts { TrdaccId = a.Account, Firmid = a.Firm }).ToList());
    }

    public class TradingFunctions(Quik q)
    {
        public Task<MoneyLimit> GetMoney(string clientCode, string firmId, string tag, string currCode) => q.Call(d =>
        {
            var m = d.Money;
            bool ours = clientCode == d.ClientCode && firmId == m.Firm && tag == m.Tag && currCode == m.Currency;
            return new MoneyLimit { MoneyLimitAvailable = ours ? (double)m.Value : 0 };
        });

        public Task<List<FuturesLimits>> GetFuturesClientLimits() =>
            q.Call(d => new List<FuturesLimits> { new FuturesLimits { CbpLimit = (double)d.FuturesLimit } });

        public Task<List<FuturesClientHolding>> GetFuturesClientHoldings() => q.Call(d =>
        {
            var market = q.Market();
            return d.Futures.Select(h =>
            {
                var s = market.First(x => x.Code == h.Code);
                return new FuturesClientHolding
                {
                    secCode = h.Code,
                    totalNet = (double)h.Net,
                    avrPosnPrice = (double)h.Price,
                    positionValue = (double)((s.Price - h.Price) * h.Net * s.Lot)
                };
            }).ToList();
        });

        public Task<List<DepoLimitEx>> GetDepoLimits() => q.Call(d => d.Depo.Select(h => new DepoLimitEx
        {
            SecCode = h.Code,
            CurrentBalance = (long)h.Net,
            LimitKind = LimitKind.T2,
            AweragePositionPrice = (double)h.Price
        }).ToList());

        public Task<ParamTable> GetParamEx(string classCode, string secCode, string paramName) => q.Call(d =>
        {
            var s = q.Sec(classCode, secCode);
            decimal v = paramName == "LAST" ? s.Price : paramName == "BUYDEPO" ? s.Margin
                : throw new LuaException("Unknown parameter " + paramName);
            return new ParamTable { ParamValue = v.ToString(CultureInfo.InvariantCulture) };
        });
    }

    public class OrderFunctions(Quik q)
    {
        /// <summary>
        /// Unlike QUIK, the order fills at once at the file's last price and is not added to the
        /// order list, so GetOrders never shows it. Futures change net by contracts; other classes
        /// change by lots times lot size and pay from money, so buying 2 lots of 10 at 150 adds 20
        /// shares and takes 3000.
        /// </summary>
        public Task<Order> SendMarketOrder(string classCode, string securityCode, string accountID, Operation operation,
            int qty, ExecutionCondition executionCondition, string clientCode) => q.Call(d =>
        {
            var s = q.Market().Find(x => x.Class == classCode && x.Code == securityCode);
            string error = s == null ? "unknown security"
                : qty <= 0 ? "quantity " + qty
                : d.Accounts.Find(a => a.Class == classCode)?.Account != accountID ? "wrong account " + accountID
                : !d.Connected ? "no connection to the broker" : null;
            if (error != null) throw new TransactionException("Order " + classCode + ":" + securityCode + " refused: " + error);

            decimal n = operation == Operation.Buy ? qty : -qty;
            if (classCode == "SPBFUT")
            {
                Fill(d.Futures, securityCode, n, s.Price);
            }
            else
            {
                Fill(d.Depo, securityCode, n * s.Lot, s.Price);
                d.Money.Value -= n * s.Lot * s.Price;
            }
            return new Order { OrderNum = ++q.LastOrderNum, TransID = ++q.LastTransId, SecCode = securityCode, State = State.Completed };
        });

        public Task<List<Order>> GetOrders() => q.Call(d => d.Orders.Where(o => o.State == State.Active).ToList());

        public Task<long> KillOrder(Order order) => q.Call(d =>
        {
            var o = d.Orders.Find(x => x.OrderNum == order.OrderNum && x.State == State.Active)
                ?? throw new TransactionException("No active order " + order.OrderNum);
            o.State = State.Canceled;
            return ++q.LastTransId;
        });

        private static void Fill(List<QuikFile.Holding> holdings, string code, decimal n, decimal price)
        {
            var h = holdings.Find(x => x.Code == code);
            if (h == null) holdings.Add(h = new QuikFile.Holding { Code = code });
            decimal net = h.Net + n;
            if (net == 0) h.Price = 0;
            else if (Math.Sign(net) != Math.Sign(h.Net)) h.Price = price;
            else if (Math.Sign(n) == Math.Sign(h.Net)) h.Price = (h.Price * h.Net + price * n) / net;
            h.Net = net;
        }
    }

    public class StopOrderFunctions(Quik q)
    {
        public Task<List<StopOrder>> GetStopOrders(string classCode, string securityCode) =>
            q.Call(d => d.StopOrders.Where(o => o.ClassCode == classCode && o.SecCode == securityCode).ToList());

        /// <summary>
        /// Removes the stop order outright; in QUIK, a killed stop order stays in its table marked
        /// as withdrawn.
        /// </summary>
        public Task<long> KillStopOrder(StopOrder stopOrder) => q.Call(d =>
            d.StopOrders.RemoveAll(o => o.OrderNum == stopOrder.OrderNum) > 0 ? ++q.LastTransId
                : throw new TransactionException("No active stop order " + stopOrder.OrderNum));
    }

    public class CandleFunctions(Quik q)
    {
        // Hourly candles from the file, the last one at the current hour and closing at the last
        // price; H4 and D1 join them, M5 gets them as they are.
        public Task<List<Candle>> GetLastCandles(string classCode, string securityCode, CandleInterval interval, int count) => q.Call(d =>
        {
            var s = q.Sec(classCode, securityCode);
            // Stamps use local time. For example, H4 at 15:20 with three rows stamps them 13:00,
            // 14:00 and 15:00, all of which floor to 12:00 and join into one candle. M5 gives 0
            // hours, so it falls back to hourly stamps.
            int hours = Math.Max(1, (int)interval / 60), n = s.Candles.Length;
            var now = DateTime.Now;
            var list = new List<Candle>();
            for (int i = 0; i < n; i++)
            {
                var c = s.Candles[i];
                decimal high = c[1], low = c[2], close = c[3];
                if (i == n - 1)
                {
                    close = s.Price;
                    high = Math.Max(high, close);
                    low = Math.Min(low, close);
                }
                var t = now.Date.AddHours(now.Hour + i - n + 1);
                t = t.Date.AddHours(t.Hour / hours * hours);
                var last = list.LastOrDefault();
                if (last != null && last.Datetime == t)
                {
                    last.High = Math.Max(last.High, high);
                    last.Low = Math.Min(last.Low, low);
                    last.Close = close;
                }
                else
                {
                    list.Add(new Candle { Datetime = t, Open = c[0], High = high, Low = low, Close = close });
                }
            }
            return list.Skip(Math.Max(0, list.Count - count)).ToList();
        });
    }

    internal class QuikFile
    {
        public bool Connected { get; set; }
        public string ClientCode { get; set; }
        public List<Acc> Accounts { get; set; } = new();
        public Limit Money { get; set; } = new();
        public decimal FuturesLimit { get; set; }
        public List<Sec> Securities { get; set; } = new();
        public List<Holding> Depo { get; set; } = new();
        public List<Holding> Futures { get; set; } = new();
        public List<Order> Orders { get; set; } = new();
        public List<StopOrder> StopOrders { get; set; } = new();

        public class Acc
        {
            public string Class { get; set; }
            public string Account { get; set; }
            public string Firm { get; set; }
        }

        public class Limit
        {
            public string Firm { get; set; }
            public string Tag { get; set; }
            public string Currency { get; set; }
            public decimal Value { get; set; }
        }

        public class Sec
        {
            public string Class { get; set; }
            public string Code { get; set; }
            public int Lot { get; set; } = 1;
            public decimal Price { get; set; }
            public decimal Margin { get; set; }
            public decimal[][] Candles { get; set; } = new decimal[0][];
        }

        public class Holding
        {
            public string Code { get; set; }
            public decimal Net { get; set; }
            public decimal Price { get; set; }
        }
    }
}
