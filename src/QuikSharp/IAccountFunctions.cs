/*
 * Declares the callback signatures for QUIK account, trade, depo-limit, firm and futures data;
 * each takes one data structure and returns nothing, and IQuikEvents uses them as its event types.
 */
using QuikSharp.DataStructures;

namespace QuikSharp
{
    public delegate void AccountBalanceHandler(AccountBalance accBal);

    public delegate void AccountPositionHandler(AccountPosition accPos);

    public delegate void AllTradeHandler(AllTrade allTrade);

    public delegate void DepoLimitDeleteHandler(DepoLimitDelete dLimitDel);

    public delegate void DepoLimitHandler(DepoLimitEx dLimit);

    public delegate void FirmHandler(Firm frm);

    public delegate void FuturesClientHoldingHandler(FuturesClientHolding futPos);

    public delegate void FuturesLimitDeleteHandler(FuturesLimitDelete limDel);

    public delegate void FuturesLimitHandler(FuturesLimits futLimit);
}
