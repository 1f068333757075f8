// Stand-in for Binance.Net/CryptoExchange.Net and the Binance USD-M futures exchange: Binance.Net options, enums, data types.
using CryptoExchange.Net.Authentication;

namespace Binance.Net.Enums
{
    public enum OrderSide
    {
        Buy,
        Sell
    }

    /// <summary>
    /// Only Market exists in this stub; the library also has limit and stop order types.
    /// </summary>
    public enum FuturesOrderType
    {
        Market
    }

    // Values are the interval lengths in seconds.
    public enum KlineInterval
    {
        FiveMinutes = 300,
        OneHour = 3600,
        FourHour = 14400
    }
}

namespace Binance.Net.Objects
{
    public class BinanceClientOptions
    {
        public ApiCredentials ApiCredentials { get; set; }
    }

    public class BinanceSocketClientOptions
    {
        public ApiCredentials ApiCredentials { get; set; }
    }
}

namespace Binance.Net.Objects.Models.Futures
{
    public class BinanceFuturesAccountBalance
    {
        public string Asset { get; set; }
        public decimal WalletBalance { get; set; }
        public decimal AvailableBalance { get; set; }
    }
}

namespace Binance.Net.Objects.Models.Spot
{
    public class BinancePrice
    {
        public decimal Price { get; set; }
    }

    public class BinanceStreamKline
    {
        public DateTime OpenTime { get; set; }
        public decimal OpenPrice { get; set; }
        public decimal HighPrice { get; set; }
        public decimal LowPrice { get; set; }
        public decimal ClosePrice { get; set; }
    }

    public class BinanceStreamKlineData : Binance.Net.Interfaces.IBinanceStreamKlineData
    {
        public BinanceStreamKline Data { get; set; }
    }
}

namespace Binance.Net.Interfaces
{
    public interface IBinanceStreamKlineData
    {
        Binance.Net.Objects.Models.Spot.BinanceStreamKline Data { get; }
    }
}
