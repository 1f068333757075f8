/*
 * Trades USD-margined futures on Binance through Binance.Net: it connects with API keys, reads the
 * USDT balance, fetches prices and candles, places market orders, shows open positions in a grid
 * and corrects position sizes. Connect must run first and succeed, because most methods use
 * binanceClient without a null check, and a failed Connect sets it back to null. Results reach the
 * rest of the program through public fields and static members of Main, DealsController,
 * StrategiesController and VELBELIOSettings. GetOrders refreshes the position grid and then passes
 * every position to RebalancePortfol, which sends a corrective order through Deal with an explicit
 * size.
 */
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using Binance.Net.Objects;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Spot;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.CommonObjects;
using SyleDex.VELBELIOApi;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Color = System.Drawing.Color;
using OptionType = CryptoExchange.Net.CommonObjects.OptionType;
using SyleDex.Forms;

namespace SyleDex
{
    public class BinanceControls
    {
        /// <summary>
        /// Stays null until Connect succeeds.
        /// </summary>
        public BinanceClient? binanceClient;
        public bool isServerConnected = false;
        public BinanceSocketClient? binanceSocketClient;
        public List<BinancePositions>? binancePositions;
        /// <summary>
        /// Holds the text "available/wallet" for the USDT asset, or "0" when no USDT entry exists.
        /// </summary>
        public string balance = "0";
        /// <summary>
        /// Relative price tolerance used by CheckPrice; 0.001 means 0.1 percent.
        /// </summary>
        public double EnterKoeff = 0.001;

        /// <summary>
        /// Because this is async void, callers cannot await it, so the outcome shows only through
        /// isServerConnected, balance, Main.Logs and Main.BinanceStatus.
        /// </summary>
        public async void Connect(string publicKey, string secretKey)
        {
            binanceClient = new BinanceClient(new BinanceClientOptions() { ApiCredentials = new ApiCredentials(publicKey, secretKey) });
      
            var balances = await binanceClient.UsdFuturesApi.Account.GetBalancesAsync();
            isServerConnected = balances.Success;
            if (balances.Success)
            {
                // For example, an available balance of 120.5 and a wallet balance of 150 give
                // "120.5/150".
                var asset = balances.Data.Where(x => x.Asset == "USDT").ToArray();
                balance = asset.Length > 0 ? ((double)asset[0].AvailableBalance).ToString() + "/" +
                    ((double)asset[0].WalletBalance).ToString() : "0";
                Main.Logs = "Success: Connected to Binance";
                Main.BinanceStatus = Color.LightGreen;
                Main.ShowBalance();
            }
            else
            {
                binanceClient.Dispose();
                binanceClient = null;
                Main.BinanceStatus = Color.Salmon;
                Main.Logs = "Error: Connection to Binance failed";
            }
        }

        /// <summary>
        /// Any exception, including one from a null client, is caught and turned into 0, so callers
        /// must read 0 as "no price".
        /// </summary>
        public async Task<decimal> Price(string secCode)
        {
            try
            {
                var usdFuturesTickerData = await binanceClient.UsdFuturesApi.ExchangeData.GetPriceAsync(secCode);
                return usdFuturesTickerData.Data.Price;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Mutates and returns the same deal, marking it entered only when the order succeeds. A
        /// positive _size is taken as the exact quantity and skips the minimum-lot check, but a
        /// CryptoVolumeDeal of 0 still stops every call.
        /// </summary>
        public async Task<Deals> Deal (Deals deal, double _size = 0)
        {
            if (Main.CryptoVolumeDeal == 0)
            {
                Main.Logs = "Set CRYPTO deal size";
                return deal;
            }

            var usdFuturesTickerData = await binanceClient.UsdFuturesApi.ExchangeData.GetPriceAsync(deal.code);
            if (usdFuturesTickerData.Success)
            {                
                var money = Main.CryptoVolumeDeal;
                // The configured money amount goes through GetLeverageVolume with the deal's
                // codeTS before it is turned into a quantity.
                money = DealsController.GetLeverageVolume(money, deal.codeTS, "crypto");

                // Example: money 100 at price 25000 with lot_prec 3 gives 100 / 25000 = 0.004.
                var size = _size > 0 ? 
                    Math.Round((decimal)_size, deal.lot_prec) : 
                    Math.Round((decimal)money / usdFuturesTickerData.Data.Price, deal.lot_prec);

                // The size must be at least four times min_lot. With min_lot 0.001, a size of
                // 0.004 passes (0.001 is not below 0.001), but 0.003 is rejected.
                if (size / 4 < (decimal)deal.min_lot && _size == 0)
                {
                    Main.Logs = "Insufficient funds: " + deal.code;
                    return deal;
                }

                // "long" maps to Buy, and any other type maps to Sell.
                var result = await binanceClient.UsdFuturesApi.Trading.PlaceOrderAsync(deal.code,
                    deal.type == "long" ? OrderSide.Buy : OrderSide.Sell, FuturesOrderType.Market, quantity: size);

                if (result.Success)
                {
                    deal.start_size = Decimal.ToDouble(size);
                    deal.current_size = Decimal.ToDouble(size);
                    deal.entered = true;
                    // Records the price fetched before the order, not the fill price.
                    deal.my_enter = Decimal.ToDouble(usdFuturesTickerData.Data.Price);
                }
                else
                {
                    if (result.Error != null) Main.Logs = deal.code + ": " + result.Error.Message;
                    else Main.Logs = deal.code + ": Error open deal";
                }

            }
            return deal;
        }

        /// <summary>
        /// type names the order side, not the position, so "long" sends Buy. To close a long, the
        /// caller passes "short". reduceOnly defaults to true, so the order cannot flip the
        /// position.
        /// </summary>
        public async Task<bool> Close(string secCode, decimal size, string type, bool reduceOnly = true)
        {
            var result = await binanceClient.UsdFuturesApi.Trading.PlaceOrderAsync(secCode,
                type == "long" ? OrderSide.Buy : OrderSide.Sell, FuturesOrderType.Market, quantity: size, reduceOnly: reduceOnly);
            
            return result.Success; 
        }

        public async void CloseAll(string secCode)
        {
            // Fetches every position and filters by symbol below, so one failed request aborts the
            // whole close.
            var positions = await binanceClient.UsdFuturesApi.CommonFuturesClient.GetPositionsAsync();
            if (!positions.Success)
            {
                Main.Logs = secCode + ": " + positions.Error?.Message;
                return;
            }
            foreach (var position in positions.Data)
            {
                if (position.Symbol == secCode)
                {
                    // A positive quantity (long) is sent as "short", which is a Sell of its
                    // absolute size. A negative quantity gets a Buy.
                    await Close(position.Symbol, Math.Abs((decimal)position.Quantity), 
                        position.Quantity > 0 ? "short" : "long");
                }
            }
        }

        /// <summary>
        /// Same order as Close, but with reduceOnly false, so it can open or enlarge a position.
        /// </summary>
        public async Task<bool> Profit(string secCode, decimal size, string type)
        {
            var result = await binanceClient.UsdFuturesApi.Trading.PlaceOrderAsync(secCode,
                type == "long" ? OrderSide.Buy : OrderSide.Sell, FuturesOrderType.Market, quantity: size, reduceOnly: false);

            return result.Success;
        }

        public async Task<bool> CheckPrice(Deals deal)
        {
            var usdFuturesTickerData = await binanceClient.UsdFuturesApi.ExchangeData.GetPriceAsync(deal.code);
            
            // Example: price 100 and enter1 100.05 give |-0.05 / 100| = 0.0005 ≤ 0.001, which is
            // true. An enter1 of 100.2 gives 0.002, which is false. A failed price request also
            // returns false.
            if (usdFuturesTickerData.Success && Math.Abs((usdFuturesTickerData.Data.Price - (decimal)deal.enter1) / usdFuturesTickerData.Data.Price) <= (decimal)EnterKoeff)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same formatting as Connect and leaves balance unchanged when the request fails.
        /// </summary>
        public async void CheckBalance()
        {
            var data = await binanceClient.UsdFuturesApi.Account.GetBalancesAsync();
            if (data.Success)
            {
                var asset = data.Data.Where(x => x.Asset == "USDT").ToArray();
                balance = asset.Length > 0 ? ((double)asset[0].AvailableBalance).ToString() + "/" +
                    ((double)asset[0].WalletBalance).ToString() : "0";
                Main.ShowBalance();
            }
        }

        /// <summary>
        /// Created on the first GetOrders call and then reused.
        /// </summary>
        public Forms.PositionForm? posForm;
        public async void GetOrders()
        {
            if (binanceClient != null)
            {
                if (posForm == null)
                {
                    posForm = new PositionForm("Binance");
                    posForm.PosForm.Show();
                }
                var orders = await binanceClient.UsdFuturesApi.CommonFuturesClient.GetPositionsAsync();
                // A failed request leaves Data null, so the grid is not touched.
                if (orders.Data != null && posForm.PosGrid != null)
                {
                    try
                    {
                        // The grid is rebuilt on its UI thread. RebalancePortfol is started from
                        // inside this delegate, so its synchronous first part also runs there.
                        posForm.PosGrid.Invoke(new MethodInvoker(() => {
                            posForm.PosGrid.Rows.Clear();
                            List<Position> positions = new List<Position>();
                            foreach (var order in orders.Data)
                            {
                                positions.Add(order);
                                var stock = VELBELIOSettings.CryptoListCheck.Find(x => x.code == order.Symbol);
                                // Only checked symbols with a positive entry price are displayed,
                                // but every position is still handed to RebalancePortfol.
                                if (stock != null && stock.check && order.EntryPrice.GetValueOrDefault() > 0)
                                {
                                    var action = order.Quantity < 0 ? "▼" : "▲";
                                    var actionColor = (order.Quantity < 0 ? Color.Salmon : Color.LightGreen);
                                    decimal size = order.Quantity;
                                    // value is signed, so it is negative for short positions.
                                    decimal value = size * order.MarkPrice.Value;

                                    posForm.PosGrid.Rows.Add("X", "binance", order.Id, order.Symbol, action,
                                        order.Quantity, value, order.EntryPrice, order.UnrealizedPnl);
                                    // Count - 2 points at the row just added when the grid keeps
                                    // its trailing blank new row.
                                    posForm.PosGrid.Rows[posForm.PosGrid.Rows.Count - 2].Cells["my_type"].Style.BackColor = actionColor;
                                    posForm.PosGrid.Rows[posForm.PosGrid.Rows.Count - 2].Cells["my_pl"].Style.BackColor =
                                        order.UnrealizedPnl.GetValueOrDefault() > 0 ? Color.LightGreen : Color.Salmon;
                                    posForm.PosGrid.Rows[posForm.PosGrid.Rows.Count - 2].Cells["my_close"].Style.BackColor = Color.Salmon;
                                }
                            }

                            RebalancePortfol(positions);
                        }));
                    } catch (Exception ex)
                    {
                        Main.Logs = ex.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a signed target size per symbol from the crypto strategies' deals, compares it
        /// with the exchange positions, and sends market orders for the difference through Deal.
        /// </summary>
        public async void RebalancePortfol(List<Position> orders)
        {
            if (orders == null) return;
            var strategies = StrategiesController.strategies.FindAll(x => x.broker == "crypto");
            Dictionary<string, double> positions = new();

            foreach (var strategy in strategies)
            {
                // A strategy contributes only when it has entries in both InitDeals and
                // VELBELIODeals. A deal counts only when AdminDeals holds a deal with the same id.
                if (DealsController.InitDeals.ContainsKey(strategy.code) && 
                    DealsController.VELBELIODeals.ContainsKey(strategy.code))
                {
                    foreach (var deal in DealsController.VELBELIODeals[strategy.code])
                    {
                        var adminDeal = DealsController.AdminDeals[strategy.code].Find(x => x.id == deal.id);
                        if (adminDeal != null)
                        {
                            if (!positions.ContainsKey(deal.code)) positions[deal.code] = 0;
                            var scale = deal.type == "short" ? -1 : 1;
                            // Example: longs of 0.5 and 0.2 plus a short of 0.3 on one code give a
                            // target of 0.4.
                            positions[deal.code] += scale * deal.current_size;
                        }
                    }
                }
            }

            // Only symbols that appear in the position list are corrected here.
            foreach (var order in orders)
            {
                var stock = VELBELIOSettings.CryptoListCheck.Find(x => x.code == order.Symbol);
                if (stock != null)
                {
                    var securityCode = stock.codeTS;
                    var stockCheck = DealsController.CheckStockAccess(securityCode, "crypto", true);
                    if (stockCheck != null && stockCheck.check)
                    {
                        //'Get Real Size'
                        var size = -1 * (double)order.Quantity;
                        // With no target, the difference is -Quantity, which flattens the
                        // position. Example: a target of 0.4 against a position of 0.1 gives +0.3,
                        // which becomes a long (Buy) of 0.3. A position of -0.2 with no target
                        // gives +0.2.
                        if (positions.ContainsKey(order.Symbol))
                            size = positions[order.Symbol] - (double)order.Quantity;

                        // An exact match between target and position sends no order.
                        if (size != 0)
                        {
                            Deals deal = new Deals();
                            deal.code = order.Symbol;
                            deal.codeTS = securityCode;
                            deal.type = size < 0 ? "short" : "long";
                            deal.lot_prec = VELBELIOSettings.CryptoListCheck.Find(x => x.code == deal.code).lot_prec;
                            // The absolute difference is passed as an explicit size, so Deal skips
                            // its minimum-lot check and places a plain market order without
                            // reduceOnly.
                            size = Math.Abs(size);
                            await Deal(deal, size);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts each kline into a Candles entry. Missing prices become 0.
        /// </summary>
        public async Task<List<Candles>> GetHistory(string code, TimeSpan interval, int limit)
        {
            var tsHistory = await binanceClient.UsdFuturesApi.CommonFuturesClient.GetKlinesAsync(
                code, interval, limit: limit);
            List<Candles> candles = new List<Candles>();
            foreach (var candle in tsHistory.Data)
            {
                Candles _candle = new Candles();
                // Shifts the exchange open time forward by three hours.
                _candle.time = candle.OpenTime.AddHours(3);
                _candle.open = Decimal.ToDouble(candle.OpenPrice.GetValueOrDefault());
                _candle.close = Decimal.ToDouble(candle.ClosePrice.GetValueOrDefault());
                _candle.high = Decimal.ToDouble(candle.HighPrice.GetValueOrDefault());
                _candle.low = Decimal.ToDouble(candle.LowPrice.GetValueOrDefault());
                candles.Add(_candle);
            }
            return candles;
        }

        /// <summary>
        /// Creates the socket client once, using Main's keys, and forwards every kline update to
        /// cb.
        /// </summary>
        public async void Update(string code, TimeSpan interval, Action<CryptoExchange.Net.Sockets.DataEvent<IBinanceStreamKlineData>> cb)
        {
            if (binanceSocketClient == null)
            {
                binanceSocketClient = new BinanceSocketClient(new BinanceSocketClientOptions
                { ApiCredentials = new ApiCredentials(Main.BinancePublicKey, Main.BinancePrivateKey) });
            }
            var subscribeResult = await binanceSocketClient.UsdFuturesStreams.SubscribeToKlineUpdatesAsync(code, 
                GetKlineInterval(interval), (data) =>
            {
                cb(data);
            });

            if (subscribeResult.Success)
            {
                // When the connection closes, Update is called again with the same arguments. This
                // resubscribes on the existing socket client and attaches a fresh handler.
                subscribeResult.Data.ConnectionClosed += () =>
                {
                    Update(code, interval, cb);
                };
            }
        }
        /// <summary>
        /// Only 60 and 240 minutes map to their own intervals. Every other length, such as 15
        /// minutes, falls back to FiveMinutes.
        /// </summary>
        public KlineInterval GetKlineInterval(TimeSpan interval)
        {
            KlineInterval kInterval = KlineInterval.FiveMinutes;
            switch (interval.TotalMinutes)
            {
                case 60: kInterval = KlineInterval.OneHour; break;
                case 240: kInterval = KlineInterval.FourHour; break;
            }
            return kInterval;
        }
    }
}
