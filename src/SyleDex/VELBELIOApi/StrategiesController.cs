/*
 * Downloads the strategy list from the signal service and keeps, in a shared static list, only
 * strategies whose broker kind is switched on in Main. The rest of the program reads that list,
 * and GetBroker maps a strategy code back to its broker.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace SyleDex.VELBELIOApi;

class StrategiesController
{
    public static List<Strategies> strategies = new List<Strategies>();

    public static void GetStrategies(string token)
    {
        try
        {
            using (var client = new WebClient())
            {
                string res = client.DownloadString(Main.SignalsUrl + $"/robots/strategies?token={token}");
                List<Strategies> _strategies = JsonConvert.DeserializeObject<List<Strategies>>(res)!;
                // Matching strategies are appended, and the shared list is not emptied first.
                foreach (var strat in _strategies)
                {
                    if (strat.broker == "moex" && !Main.MoexEnable)
                    {
                        continue;
                    }

                    if (strat.broker == "futures" && !Main.FuturesEnable)
                    {
                        continue;
                    }

                    if (strat.broker == "crypto" && !Main.CryptoEnable)
                    {
                        continue;
                    }

                    strategies.Add(strat);
                }
            }
        }
        catch (Exception e)
        {    
            // On a download or parse error the message goes to Main.Logs, and the list keeps
            // whatever was added before the failure.
            Main.Logs = e.Message;
        }
    }

    public static string GetBroker(string str)
    {
        // The code must be in the list, because an unknown code makes Find yield null and reading
        // broker then throws.
        Strategies myStr = strategies.Find(x => x.code == str)!;
        return myStr.broker;
    }
}
