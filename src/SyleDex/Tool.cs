/*
 * One instrument as the terminal reports it: lot size, last price, futures margin per contract
 * (0 for stocks), and the trade account and firm of its class.
 */
using System.Globalization;
using QuikSharp;

namespace SyleDex
{
    public class Tool
    {
        public int Lot { get; }
        public decimal LastPrice { get; }
        public double GuaranteeProviding { get; }
        public string AccountID { get; }
        public string FirmID { get; }

        public Tool(Quik quik, string secCode, string classCode)
        {
            Lot = quik.Class.GetSecurityInfo(classCode, secCode).Result.LotSize;
            LastPrice = decimal.Parse(quik.Trading.GetParamEx(classCode, secCode, "LAST").Result.ParamValue, CultureInfo.InvariantCulture);
            GuaranteeProviding = double.Parse(quik.Trading.GetParamEx(classCode, secCode, "BUYDEPO").Result.ParamValue, CultureInfo.InvariantCulture);
            AccountID = quik.Class.GetTradeAccount(classCode).Result;
            FirmID = quik.Class.GetTradeAccounts().Result.Find(a => a.TrdaccId == AccountID)?.Firmid;
        }
    }
}
