// Stand-in for Binance.Net/CryptoExchange.Net and the Binance USD-M futures exchange: clients over a simulated account
// started from the JSON file named by SYLEDEX_BINANCE_FILE. Prices and klines are read from the
// file on every call; balance and positions live in memory, one account per file.
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using Binance.Net.Objects;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Spot;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.CommonObjects;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace Binance.Net.Clients
{
    public class BinanceClient : IDisposable
    {
        public BinanceClientUsdFuturesApi UsdFuturesApi { get; }

        public BinanceClient(BinanceClientOptions options)
        {
            UsdFuturesApi = new BinanceClientUsdFuturesApi(options.ApiCredentials);
        }

        /// <summary>
        /// Dispose does nothing in this stub; the library's client disposes its API clients and
        /// their HTTP connections.
        /// </summary>
        public void Dispose()
        {
        }
    }

    // One object serves as the Account, ExchangeData, Trading and CommonFuturesClient parts.
    public class BinanceClientUsdFuturesApi
    {
        private readonly ApiCredentials credentials;

        public BinanceClientUsdFuturesApi(ApiCredentials credentials)
        {
            this.credentials = credentials;
        }

        public BinanceClientUsdFuturesApi Account => this;
        public BinanceClientUsdFuturesApi ExchangeData => this;
        public BinanceClientUsdFuturesApi Trading => this;
        public BinanceClientUsdFuturesApi CommonFuturesClient => this;

        /// <summary>
        /// Always one USDT entry here, unlike the exchange's list of assets. The available balance
        /// is the wallet less entry notional divided by the file's leverage, with no unrealized
        /// profit; for example, 0.5 held at 40000 with leverage 20 holds back 1000.
        /// </summary>
        public Task<CallResult<List<BinanceFuturesAccountBalance>>> GetBalancesAsync()
        {
            return SimExchange.Run(credentials, (file, account) =>
            {
                decimal margin = account.Positions.Values.Sum(p => Math.Abs(p.Qty) * p.Entry) / (decimal)file["leverage"];
                return new List<BinanceFuturesAccountBalance>
                {
                    new BinanceFuturesAccountBalance { Asset = "USDT", WalletBalance = account.Wallet, AvailableBalance = account.Wallet - margin }
                };
            });
        }

        public Task<CallResult<BinancePrice>> GetPriceAsync(string symbol)
        {
            return SimExchange.Run(credentials, (file, account) => new BinancePrice { Price = SimExchange.Price(file, symbol) });
        }

        // Fills at once at the symbol's price; Data is the fill price.
        public Task<CallResult<decimal>> PlaceOrderAsync(string symbol, OrderSide side, FuturesOrderType type,
            decimal? quantity = null, bool? reduceOnly = null)
        {
            return SimExchange.Run(credentials, (file, account) =>
            {
                decimal price = SimExchange.Price(file, symbol);
                if (quantity.GetValueOrDefault() <= 0) throw new Exception("Quantity must be greater than zero");
                decimal delta = side == OrderSide.Buy ? quantity.Value : -quantity.Value;
                account.Positions.TryGetValue(symbol, out var pos);
                decimal qty = pos.Qty + delta;
                bool reducing = pos.Qty != 0 && Math.Sign(pos.Qty) != Math.Sign(delta);
                if (reduceOnly == true && (!reducing || Math.Abs(delta) > Math.Abs(pos.Qty)))
                    throw new Exception("ReduceOnly order is rejected");
                decimal entry;
                // Unlike the exchange, the order fills whole at the file's price with no fee.
                // Closing books profit into the wallet: long 2 at 100, then selling 3 at 110, adds
                // 20 and leaves short 1 at 110. Adding averages the entry, so buying 2 at 110 onto
                // long 2 at 100 gives 105.
                if (reducing)
                {
                    account.Wallet += (price - pos.Entry) * Math.Sign(pos.Qty) * Math.Min(Math.Abs(delta), Math.Abs(pos.Qty));
                    entry = qty == 0 ? 0 : Math.Sign(qty) == Math.Sign(pos.Qty) ? pos.Entry : price;
                }
                else entry = (pos.Qty * pos.Entry + delta * price) / qty;
                account.Positions[symbol] = (qty, entry);
                return price;
            });
        }

        public Task<CallResult<List<Position>>> GetPositionsAsync()
        {
            return SimExchange.Run(credentials, (file, account) => ((JObject)file["symbols"]).Properties().Select(s =>
            {
                account.Positions.TryGetValue(s.Name, out var pos);
                decimal mark = (decimal)s.Value["price"];
                return new Position
                {
                    Id = s.Name, Symbol = s.Name, Quantity = pos.Qty, EntryPrice = pos.Entry,
                    MarkPrice = mark, UnrealizedPnl = (mark - pos.Entry) * pos.Qty
                };
            }).ToList());
        }

        public Task<CallResult<List<Kline>>> GetKlinesAsync(string symbol, TimeSpan timespan, int? limit = null)
        {
            return SimExchange.Run(credentials, (file, account) =>
            {
                var klines = SimExchange.Klines(file, symbol, timespan);
                return klines.Skip(Math.Max(0, klines.Count - limit.GetValueOrDefault(klines.Count))).Select(k => new Kline
                {
                    OpenTime = k.OpenTime, OpenPrice = k.OpenPrice, HighPrice = k.HighPrice, LowPrice = k.LowPrice, ClosePrice = k.ClosePrice
                }).ToList();
            });
        }
    }

    public class BinanceSocketClient
    {
        public BinanceSocketClientUsdFuturesStreams UsdFuturesStreams { get; }

        public BinanceSocketClient(BinanceSocketClientOptions options)
        {
            UsdFuturesStreams = new BinanceSocketClientUsdFuturesStreams(options.ApiCredentials);
        }
    }

    public class BinanceSocketClientUsdFuturesStreams
    {
        private readonly ApiCredentials credentials;

        public BinanceSocketClientUsdFuturesStreams(ApiCredentials credentials)
        {
            this.credentials = credentials;
        }

        // Sends the current kline every 5 seconds from a background task.
        public Task<CallResult<UpdateSubscription>> SubscribeToKlineUpdatesAsync(string symbol, KlineInterval interval,
            Action<DataEvent<IBinanceStreamKlineData>> onMessage)
        {
            var step = TimeSpan.FromSeconds((int)interval);
            var result = SimExchange.Call(credentials, (file, account) =>
            {
                SimExchange.Price(file, symbol);
                return new UpdateSubscription();
            });
            // Unlike a socket stream pushed by the exchange, this loop polls the file and has no
            // exit here. A failed read just skips that tick.
            if (result.Success) Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(5000);
                    var kline = SimExchange.Call(credentials, (file, account) => SimExchange.Klines(file, symbol, step).Last());
                    try
                    {
                        if (kline.Success) onMessage(new DataEvent<IBinanceStreamKlineData> { Data = new BinanceStreamKlineData { Data = kline.Data } });
                    }
                    catch
                    {
                        // a failing handler does not end the stream
                    }
                }
            });
            return Task.FromResult(result);
        }
    }

    internal class SimAccount
    {
        public decimal Wallet;
        public Dictionary<string, (decimal Qty, decimal Entry)> Positions = new();
    }

    internal static class SimExchange
    {
        private static readonly Dictionary<string, SimAccount> accounts = new();

        // Reads the file, checks the key pair and runs the work on the file's account; any exception becomes a failed result.
        public static CallResult<T> Call<T>(ApiCredentials credentials, Func<JObject, SimAccount, T> work)
        {
            try
            {
                string? path = Environment.GetEnvironmentVariable("SYLEDEX_BINANCE_FILE");
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new Exception("Exchange is not reachable");
                path = Path.GetFullPath(path);
                var file = JObject.Parse(File.ReadAllText(path));
                if (credentials == null || (string?)file["keys"]?[credentials.Key ?? ""] != credentials.Secret)
                    throw new Exception("Invalid API-key or secret");
                SimAccount account;
                lock (accounts)
                {
                    if (!accounts.TryGetValue(path, out account))
                    {
                        account = new SimAccount { Wallet = (decimal)file["wallet"] };
                        foreach (var p in (JObject?)file["positions"] ?? new JObject())
                            account.Positions[p.Key] = ((decimal)p.Value["quantity"], (decimal)p.Value["entry"]);
                        accounts[path] = account;
                    }
                }
                lock (account)
                {
                    return new CallResult<T> { Data = work(file, account) };
                }
            }
            catch (Exception e)
            {
                return new CallResult<T> { Error = new Error { Message = e.Message } };
            }
        }

        public static Task<CallResult<T>> Run<T>(ApiCredentials credentials, Func<JObject, SimAccount, T> work)
        {
            return Task.FromResult(Call(credentials, work));
        }

        public static decimal Price(JObject file, string symbol)
        {
            return (decimal)(file["symbols"]?[symbol] ?? throw new Exception("Invalid symbol " + symbol))["price"];
        }

        // The file's klines, oldest first, one per step, the last starting at the current UTC interval and closing at the price.
        public static List<BinanceStreamKline> Klines(JObject file, string symbol, TimeSpan step)
        {
            decimal price = Price(file, symbol);
            var rows = file["symbols"][symbol]["klines"]?.ToObject<decimal[][]>();
            if (rows == null || rows.Length == 0) rows = new[] { new[] { price, price, price, price } };
            long now = DateTime.UtcNow.Ticks;
            // For example, a one-hour step at 14:37 UTC with three rows gives open times of 12:00,
            // 13:00 and 14:00.
            var start = new DateTime(now - now % step.Ticks, DateTimeKind.Utc);
            var klines = rows.Select((r, i) => new BinanceStreamKline
            {
                OpenTime = start - TimeSpan.FromTicks(step.Ticks * (rows.Length - 1 - i)),
                OpenPrice = r[0], HighPrice = r[1], LowPrice = r[2], ClosePrice = r[3]
            }).ToList();
            var last = klines[klines.Count - 1];
            last.ClosePrice = price;
            last.HighPrice = Math.Max(last.HighPrice, price);
            last.LowPrice = Math.Min(last.LowPrice, price);
            return klines;
        }
    }
}
