using System.Drawing;
using SyleDex.VELBELIOApi;
using Xunit;

namespace SyleDex.Tests;

public class BinanceTests
{
    static Main Started(object trading, params string[] ticked)
    {
        var main = Stand.Fresh(trading, binance: Stand.BinanceAuto, ticked: ticked);
        main.Start();
        // Pump keeps the window's messages running until the client reports connected or 3000 ms
        // pass; it does not fail on timeout, so a missing connection shows up only in the test's
        // later asserts.
        Stand.Pump(() => Main.Binance.isServerConnected);
        return main;
    }

    [Fact]
    public void Connect_shows_available_and_wallet_and_wrong_keys_turn_the_status_red()
    {
        // Fresh without settings writes no binance.velbelio, so the keys are set directly before
        // connecting.
        Stand.Fresh();
        Main.BinancePublicKey = "demo-public";
        Main.BinancePrivateKey = "demo-secret";
        Main.ConnectBinance();
        Stand.Pump(() => Main.Binance.isServerConnected);
        // The sample's ETHUSDT 0.5 at 2900 holds 145 of margin at leverage 10.
        Assert.Equal("9855/10000", Main.Binance.balance);
        Assert.Equal(Color.LightGreen, Stand.StatusItem(1).BackColor);
        Assert.Equal("Balance: Binance 9855/10000", Stand.StatusItem(2).Text);
        // Only the private key changes for the second attempt, and the failure is awaited through
        // the log text rather than the connection flag.
        Main.BinancePrivateKey = "wrong";
        Main.ConnectBinance();
        Stand.Pump(() => Stand.Log.Contains("Error: Connection to Binance failed"));
        Assert.False(Main.Binance.isServerConnected);
        Assert.Contains("Error: Connection to Binance failed", Stand.Log);
        Assert.Equal(Color.Salmon, Stand.StatusItem(1).BackColor);
    }

    [Fact]
    public void Crypto_deal_opens_from_the_second_fetch_and_needs_a_deal_size()
    {
        // A crypto volume of "0" leaves the deal size unset: the first fetch enters nothing and
        // the second only logs that the size is missing.
        Started(Stand.Trading(crypto: "0"), "BTC");
        Stand.Run(DealsController.GetDeals("cry1"));
        Stand.Run(DealsController.GetDeals("cry1"));
        Assert.Equal(0, Stand.Coins("BTCUSDT"));
        Assert.Contains("Set CRYPTO deal size", Stand.Log);
        Main.CryptoVolumeDeal = 1000;
        Stand.Run(DealsController.GetDeals("cry1"));
        // 1000 USDT / 60000 at lot precision 3.
        Assert.Equal(0.017m, Stand.Coins("BTCUSDT"));
        Assert.Equal(0.017, DealsController.VELBELIODeals["cry1"].Single().current_size);
    }

    [Fact]
    public void Positions_window_shows_ticked_positions_rebalances_and_closes_a_row()
    {
        Started(Stand.Trading(), "BTC", "ETH");
        Stand.Run(DealsController.GetDeals("cry1"));
        Stand.Run(DealsController.GetDeals("cry1"));
        var refresh = Main.RefreshAll();
        // Waits, up to 3000 ms, for both the refresh task and the ETHUSDT holding that the sample
        // starts with to reach zero.
        Stand.Pump(() => refresh.IsCompleted && Stand.Coins("ETHUSDT") == 0);
        var positions = Main.Binance.posForm;
        Assert.Equal(new[] { "BTCUSDT", "ETHUSDT" }, Stand.Codes(positions));
        Assert.Equal(0, Stand.Coins("ETHUSDT"));
        Assert.Equal(0.017m, Stand.Coins("BTCUSDT"));
        Stand.ClickClose(positions, "BTCUSDT");
        Stand.Pump(() => Stand.Coins("BTCUSDT") == 0);
        Assert.Equal(0, Stand.Coins("BTCUSDT"));
        // A second CLOSE on the row, not yet redrawn, only reduces: there is nothing left to close.
        Stand.ClickClose(positions, "BTCUSDT");
        Assert.Equal(0, Stand.Coins("BTCUSDT"));
        positions.PosForm.Close();
    }

    [Fact]
    public void Close_all_and_check_price_work_when_called()
    {
        Started(Stand.Trading());
        Main.Binance.CloseAll("ETHUSDT");
        Stand.Pump(() => Stand.Coins("ETHUSDT") == 0);
        Assert.Equal(0, Stand.Coins("ETHUSDT"));
        // The two calls differ only in the entry price, one just above and one below the 60000
        // used for sizing, and get opposite answers.
        Assert.True(Stand.Run(Main.Binance.CheckPrice(new Deals { code = "BTCUSDT", enter1 = 60030 })));
        Assert.False(Stand.Run(Main.Binance.CheckPrice(new Deals { code = "BTCUSDT", enter1 = 59000 })));
        // With the data file's path removed from the environment, the next CloseAll finds no
        // exchange and only logs it.
        Environment.SetEnvironmentVariable("SYLEDEX_BINANCE_FILE", null);
        Main.Binance.CloseAll("ETHUSDT");
        Assert.Contains("ETHUSDT: Exchange is not reachable", Stand.Log);
    }
}
