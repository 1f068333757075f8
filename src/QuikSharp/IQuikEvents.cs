/*
 * Lists the events a QUIK connection raises, from connection changes to account, limit, order,
 * quote and trade updates; System is imported for the plain EventHandler that two of them use.
 */
using System;

namespace QuikSharp
{
    /// <summary>
    ///     Дополнительный интерфейс Quik# c событиями
    /// </summary>
    public interface IQuikEvents : IQuikService
    {

        /// <summary>
        /// Called when connection established
        /// </summary>
        event InitHandler OnConnectedToQuik;
        /// <summary>
        /// Called when connection lost
        /// </summary>
        event VoidHandler OnDisconnectedFromQuik;
        /// <summary>
        /// These handler types are the delegates declared for account and futures data.
        /// </summary>
        event AccountBalanceHandler OnAccountBalance;
        event AccountPositionHandler OnAccountPosition;
        event AllTradeHandler OnAllTrade;
        event VoidHandler OnCleanUp;
        event VoidHandler OnClose;
        event VoidHandler OnConnected;
        event DepoLimitHandler OnDepoLimit;
        event DepoLimitDeleteHandler OnDepoLimitDelete;
        event VoidHandler OnDisconnected;
        event FirmHandler OnFirm;
        event FuturesClientHoldingHandler OnFuturesClientHolding;
        event FuturesLimitHandler OnFuturesLimitChange;
        event FuturesLimitDeleteHandler OnFuturesLimitDelete;
        /// <summary>
        /// OnInit shares InitHandler with OnConnectedToQuik.
        /// </summary>
        event InitHandler OnInit;
        event MoneyLimitHandler OnMoneyLimit;
        event MoneyLimitDeleteHandler OnMoneyLimitDelete;
        /// <summary>
        /// OnNegDeal and OnNegTrade use plain System.EventHandler rather than a typed handler.
        /// </summary>
        event EventHandler OnNegDeal;
        event EventHandler OnNegTrade;
        event OrderHandler OnOrder;
        event ParamHandler OnParam;
        event QuoteHandler OnQuote;
        event StopHandler OnStop;
        event StopOrderHandler OnStopOrder;
        event TradeHandler OnTrade;
        event TransReplyHandler OnTransReply;
    }
}
