// Stand-in for Binance.Net/CryptoExchange.Net and the Binance USD-M futures exchange: CryptoExchange.Net types.
namespace CryptoExchange.Net.Authentication
{
    public class ApiCredentials
    {
        public string Key { get; }
        public string Secret { get; }

        public ApiCredentials(string key, string secret)
        {
            Key = key;
            Secret = secret;
        }
    }
}

namespace CryptoExchange.Net.CommonObjects
{
    public enum OptionType
    {
        Call
    }

    public class Position
    {
        public string Id { get; set; }
        public string Symbol { get; set; }
        public decimal Quantity { get; set; }
        public decimal? EntryPrice { get; set; }
        public decimal? MarkPrice { get; set; }
        public decimal? UnrealizedPnl { get; set; }
    }

    public class Kline
    {
        public DateTime OpenTime { get; set; }
        public decimal? OpenPrice { get; set; }
        public decimal? HighPrice { get; set; }
        public decimal? LowPrice { get; set; }
        public decimal? ClosePrice { get; set; }
    }
}

namespace CryptoExchange.Net.Objects
{
    public class Error
    {
        public string Message { get; set; }
    }

    public class CallResult<T>
    {
        public bool Success => Error == null;
        public T Data { get; set; }
        public Error? Error { get; set; }
    }
}

namespace CryptoExchange.Net.Sockets
{
    public class DataEvent<T>
    {
        public T Data { get; set; }
    }

    public class UpdateSubscription
    {
        /// <summary>
        /// Never raised in this stub; the library raises it when the socket connection is lost.
        /// </summary>
        public event Action ConnectionClosed;
    }
}
