/*
 * Fetches the token count and price for Main.TelegramId, stores both in static fields and then
 * refreshes the balance display; network and parse errors are not caught here.
 */
using System.Net;
using Newtonsoft.Json;

namespace SyleDex.VELBELIOApi;

class TokensController
{
    public static int Tokens;
    public static int Price;

    public static void GetTokens()
    {
        using (var client = new WebClient())
        {
            var res = client.DownloadString(Main.SignalsUrl + $"/tokens/user/{Main.TelegramId}");
            Tokens tks = JsonConvert.DeserializeObject<Tokens>(res)!;
            Tokens = tks.count;
            Price = tks.price;

            Main.ShowTokenBalance();
        }
    }
}
