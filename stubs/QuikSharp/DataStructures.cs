/*
 * Stand-in for the QuikSharp library: the data types, enums and handler declarations of the QUIK
 * connector that the project and src/QuikSharp use (bare ones where they are only named).
 */
namespace QuikSharp
{
    public class QuikService
    {
    }

    /// <summary>
    /// None of these handlers take arguments in this stub, while most in QuikSharp pass the event's
    /// data, such as the order or trade.
    /// </summary>
    public delegate void InitHandler();
    public delegate void VoidHandler();
    public delegate void MoneyLimitHandler();
    public delegate void MoneyLimitDeleteHandler();
    public delegate void OrderHandler();
    public delegate void ParamHandler();
    public delegate void QuoteHandler();
    public delegate void StopHandler();
    public delegate void StopOrderHandler();
    public delegate void TradeHandler();
    public delegate void TransReplyHandler();
}

namespace QuikSharp.DataStructures
{
    /// <summary>
    /// Empty here; the QuikSharp classes of these names carry the terminal's table fields.
    /// </summary>
    public class AccountBalance { }
    public class AccountPosition { }
    public class AllTrade { }
    public class DepoLimitDelete { }
    public class Firm { }
    public class FuturesLimitDelete { }
    public class OrderBook { }

    public enum CandleInterval
    {
        M5 = 5,
        H1 = 60,
        H4 = 240,
        D1 = 1440
    }

    public enum LimitKind
    {
        T2 = 2
    }

    public class Candle
    {
        public DateTime Datetime { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
    }

    public class MoneyLimit
    {
        public double MoneyLimitAvailable { get; set; }
    }

    public class FuturesLimits
    {
        public double CbpLimit { get; set; }
    }

    public class FuturesClientHolding
    {
        public string secCode { get; set; }
        public double totalNet { get; set; }
        public double avrPosnPrice { get; set; }
        public double positionValue { get; set; }
    }

    public class DepoLimitEx
    {
        public string SecCode { get; set; }
        public long CurrentBalance { get; set; }
        public LimitKind LimitKind { get; set; }
        public double AweragePositionPrice { get; set; }
    }

    public class StopOrder
    {
        public long OrderNum { get; set; }
        public string ClassCode { get; set; }
        public string SecCode { get; set; }
    }

    public class SecurityInfo
    {
        public int LotSize { get; set; }
    }

    public class ParamTable
    {
        public string ParamValue { get; set; }
    }

    public class TradesAccounts
    {
        public string TrdaccId { get; set; }
        public string Firmid { get; set; }
    }
}

namespace QuikSharp.DataStructures.Transaction
{
    public enum Operation
    {
        Buy,
        Sell
    }

    public enum ExecutionCondition
    {
        PUT_IN_QUEUE
    }

    public enum State
    {
        Active,
        Completed,
        Canceled
    }

    public class Order
    {
        public long OrderNum { get; set; }
        public long TransID { get; set; }
        public string SecCode { get; set; }
        public State State { get; set; }
    }
}
