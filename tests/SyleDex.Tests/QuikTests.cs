using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using ScottPlot;
using ScottPlot.Plottable;
using SyleDex.Forms;
using SyleDex.Json;
using SyleDex.VELBELIOApi;
using Xunit;

namespace SyleDex.Tests;

public class QuikTests
{
    /// <summary>
    /// The deals a strategy currently follows, as DealsController keeps them under the strategy's
    /// name.
    /// </summary>
    static List<Deals> Followed(string str) => DealsController.VELBELIODeals[str];

    /// <summary>
    /// Unlike the Started of the Binance tests, this one does not pump for the connection before
    /// returning.
    /// </summary>
    static Main Started(object trading, params string[] ticked)
    {
        var main = Stand.Fresh(trading, Stand.QuikAuto, ticked: ticked);
        main.Start();
        return main;
    }

    [Fact]
    public void Connect_turns_the_status_green_and_shows_money_plus_futures_limit()
    {
        Stand.Fresh();
        Main.ConnectQuik();
        Assert.True(Main.quik.isServerConnected);
        // The balance is the money limit plus the futures limit of the sample terminal data,
        // 500000 + 300000 = 800000.
        Assert.Equal(500000 + 300000, Main.quik.balance);
        Assert.Equal(Color.LightGreen, Stand.StatusItem(0).BackColor);
        Assert.Equal("Balance: QUIK 800000", Stand.StatusItem(2).Text);
        Environment.SetEnvironmentVariable("SYLEDEX_QUIK_FILE", null);
        Main.ConnectQuik();
        Assert.False(Main.quik.isServerConnected);
        Assert.Contains("Quik not connected!", Stand.Log);
    }

    [Fact]
    public void Moex_deal_opens_from_the_second_fetch_and_is_kept_in_its_deals_file()
    {
        Started(Stand.Trading(), "SBER", "GAZP");
        Stand.Run(DealsController.GetDeals("moex1"));
        // After one fetch nothing is bought; the deal opens on the next fetch.
        Assert.Equal(0, Stand.Shares("SBER"));
        Stand.Run(DealsController.GetDeals("moex1"));
        // 100000 rub / (10 shares x 280.5) = 36 lots; GAZP is not entered yet.
        Assert.Equal(360, Stand.Shares("SBER"));
        Assert.Equal(100, Stand.Shares("GAZP"));
        Assert.Equal(36, Followed("moex1").Single(d => d.id == 101).current_size);
        // The followed deal is also written to the strategy's file under the deals folder.
        Assert.Contains("\"id\":101", File.ReadAllText(Stand.Dir + "/deals/moex1.velbelio"));
        var grid = StrategyTabs.GetTable("moex1");
        // Row 0, SBER, is marked open and row 1, GAZP, OK; row 0 also gets a star in the
        // _myenterch column.
        Assert.Equal(new[] { Uchars.OPEN, Uchars.OK }, new[] { grid.Rows[0].Cells["_open"].Value, grid.Rows[1].Cells["_open"].Value });
        Assert.Equal(Uchars.STAR, grid.Rows[0].Cells["_myenterch"].Value);
        Main.quik.GetBalance();
        // Refreshing the balance takes the bought lots off: 800000 - 36 × 10 × 280.5 = 800000 -
        // 100980 = 699020.
        Assert.Equal(800000 - 36 * 10 * 280.5, Main.quik.balance);
    }

    [Fact]
    public void Futures_deal_takes_profit_and_adds_on_the_futures_account()
    {
        // The stock account is set too, so an order that took it for the futures would be refused.
        Started(Stand.Trading(), "Si");
        Stand.Run(DealsController.GetDeals("fut1"));
        Stand.Run(DealsController.GetDeals("fut1"));
        Assert.Equal(14, Stand.Contracts("SiH7"));
        // The signal holds 50% of the deal: half of it is taken.
        Stand.Run(DealsController.GetDeals("fut1"));
        Assert.Equal(7, Stand.Contracts("SiH7"));
        Assert.Equal(new[] { 50d, 7 }, new[] { Followed("fut1")[0].size, Followed("fut1")[0].current_size });
        // Raising the signal's size to 100 in the served file makes the next fetch add back the
        // other half, from 7 to 14 contracts.
        Stand.Edit(Stand.SignalsFile, d => Stand.Deal(d, "fut1", 201)["size"] = 100);
        Stand.Run(DealsController.GetDeals("fut1"));
        Assert.Equal(14, Stand.Contracts("SiH7"));
        Assert.Equal(new[] { 100d, 14 }, new[] { Followed("fut1")[0].size, Followed("fut1")[0].current_size });
    }

    [Fact]
    public void A_bots_newer_deal_replaces_its_older_one_and_a_vanished_deal_is_closed()
    {
        Started(Stand.Trading(), "SBER");
        Stand.Run(DealsController.GetDeals("moex1"));
        Stand.Run(DealsController.GetDeals("moex1"));
        // Renaming deal 101 to 105 stands for the bot posting a newer deal; the holding stays at
        // 360 and only 105 remains followed.
        Stand.Edit(Stand.SignalsFile, d => Stand.Deal(d, "moex1", 101)["id"] = 105);
        Stand.Run(DealsController.GetDeals("moex1"));
        Assert.Equal(360, Stand.Shares("SBER"));
        Assert.Equal(105, Followed("moex1").Single().id);
        // Removing 105 from the signals makes it a vanished deal for the next fetch.
        Stand.Edit(Stand.SignalsFile, d => Stand.Deal(d, "moex1", 105).Remove());
        // A close that the terminal refuses leaves the deal followed, and the next refresh closes it.
        Main.QuikMoexKey = "L01-WRONG";
        Stand.Run(DealsController.GetDeals("moex1"));
        Assert.Equal(360, Stand.Shares("SBER"));
        Assert.True(Followed("moex1").Single().entered);
        Main.QuikMoexKey = "L01-00000F00";
        Stand.Run(DealsController.GetDeals("moex1"));
        Assert.Equal(0, Stand.Shares("SBER"));
        Assert.False(Followed("moex1").Single().entered);
    }

    [Fact]
    public void An_unreadable_deals_file_is_kept_and_its_strategy_follows_nothing()
    {
        Started(Stand.Trading(), "SBER");
        Directory.CreateDirectory(Stand.Dir + "/deals");
        // The file is cut off in the middle of its JSON, so it cannot be parsed; three fetches
        // neither trade nor overwrite it.
        File.WriteAllText(Stand.Dir + "/deals/moex1.velbelio", "[{\"id\":101,");
        for (int i = 0; i < 3; i++) Stand.Run(DealsController.GetDeals("moex1"));
        Assert.Equal(0, Stand.Shares("SBER"));
        Assert.Equal("[{\"id\":101,", File.ReadAllText(Stand.Dir + "/deals/moex1.velbelio"));
        Assert.Contains("Strategy moex1: ", Stand.Log);
    }

    [Fact]
    public void Risk_control_closes_a_deal_whose_price_passed_its_stop()
    {
        Started(Stand.Trading(risk: true), "SBER");
        Stand.Run(DealsController.GetDeals("moex1"));
        Stand.Run(DealsController.GetDeals("moex1"));
        // At 271 the next fetch leaves the 360 shares; at 265 it closes them, and the close is
        // awaited by pumping up to 3000 ms.
        Stand.SetPrice("SBER", 271);
        Stand.Run(DealsController.GetDeals("moex1"));
        Assert.Equal(360, Stand.Shares("SBER"));
        Stand.SetPrice("SBER", 265);
        Stand.Run(DealsController.GetDeals("moex1"));
        Stand.Pump(() => Stand.Shares("SBER") == 0);
        Assert.Equal(0, Stand.Shares("SBER"));
        Assert.Contains("Bot: B1. SBER closed by risk control", Stand.Log);
        // A further fetch does not reopen the deal that risk control closed.
        Stand.Run(DealsController.GetDeals("moex1"));
        Assert.Equal(0, Stand.Shares("SBER"));
    }

    [Fact]
    public void Harmless_mistakes_are_logged_and_send_nothing()
    {
        // With a MOEX volume of 1000, one SBER lot of 10 × 280.5 = 2805 is already too much: 1000
        // / 2805 gives 0 lots, so nothing is bought.
        Started(Stand.Trading(moex: "1000"), "SBER");
        Stand.Run(DealsController.GetDeals("moex1"));
        Stand.Run(DealsController.GetDeals("moex1"));
        Assert.Equal(0, Stand.Shares("SBER"));
        Assert.Contains("Not enough money: SBER", Stand.Log);
        // GAZP is not ticked in the MOEX list.
        Stand.Run(DealsController.Open(DealsController.GetById(102, "moex1"), "moex1"));
        Assert.Equal(100, Stand.Shares("GAZP"));
        // A close of size 0 returns false and is only logged.
        Assert.False(Stand.Run(Main.quik.Close("SBER", 0, "short", "moex")));
        Assert.Contains("Close SBER error! Size: 0", Stand.Log);
        // Moving the futures trading window an hour ahead makes the fetch skip the strategy and
        // return null.
        Main.FuturesTimeStart = DateTime.Now.AddHours(1);
        Main.FuturesTimeEnd = DateTime.Now.AddHours(2);
        Assert.Null(Stand.Run(DealsController.GetDeals("fut1")));
        Assert.Contains("Strategy fut1: skip by trade time interval", Stand.Log);
    }

    [Fact]
    public void Grid_buttons_switch_the_bot_stop_open_and_clear_deals()
    {
        Started(Stand.Trading(), "SBER", "GAZP");
        Stand.Run(DealsController.GetDeals("moex1"));
        Stand.Run(DealsController.GetDeals("moex1"));
        var grid = StrategyTabs.GetTable("moex1");
        void Click(int row, string column) => StrategyTabs.CellClick(grid, new DataGridViewCellEventArgs(grid.Columns[column].Index, row));

        // The cell is set to unticked before the click, and the click then records the bot and
        // code, B1SBER, in offbots.velbelio.
        grid.Rows[0].Cells["_check"].Value = false;
        Click(0, "_check");
        Assert.Contains("B1SBER", File.ReadAllText(Stand.Dir + "/settings/offbots.velbelio"));
        // STOP on the followed SBER deal closes its 360 shares and stops following it;
        // WithMessageBoxes presses OK on the confirmation.
        Stand.WithMessageBoxes(() => Click(0, "_clear"));
        Assert.Equal(0, Stand.Shares("SBER"));
        Assert.Empty(Followed("moex1"));
        // STOP on a deal that is not followed has no size to close.
        Stand.WithMessageBoxes(() => Click(1, "_clear"));
        Assert.Contains("Close GAZP error! Size: 0", Stand.Log);
        Assert.Equal(100, Stand.Shares("GAZP"));
        // OPEN sends GAZP's short deal: 100000 rub / (10 x 130.2) = 77 lots.
        Stand.WithMessageBoxes(() => Click(1, "_open"));
        Assert.Equal(100 - 770, Stand.Shares("GAZP"));
        Assert.Equal(102, Followed("moex1").Single().id);
        // _clean forgets the followed deal without trading: GAZP stays at -670 and the deals file
        // is left as an empty array.
        Click(1, "_clean");
        Assert.Empty(Followed("moex1"));
        Assert.Equal(100 - 770, Stand.Shares("GAZP"));
        Assert.Equal("[]", File.ReadAllText(Stand.Dir + "/deals/moex1.velbelio").Trim());
    }

    [Fact]
    public void Chart_draws_the_deal_levels_and_the_last_price()
    {
        Started(Stand.Trading(), "SBER");
        Stand.Run(DealsController.GetDeals("moex1"));
        ChartsController.ShowChart("moex1", "SBER", 101);
        // The chart opens its own window; the pump waits up to 3000 ms for a form titled Chart
        // SBER.
        Stand.Pump(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "Chart SBER"));
        var chart = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Chart SBER");
        var plot = ((FormsPlot)chart.Controls["Chart"]).Plot;
        // The stub Plot keeps its lines in a private list, read here by reflection.
        var lines = (List<HLine>)typeof(Plot).GetField("lines", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plot);
        // The four levels of deal 101 come first and the last price, 280.5, last in black; its
        // formatter gives two decimals.
        Assert.Equal(new[] { 278, 270, 290, 300, 280.5 }, lines.Select(l => l.Y));
        Assert.Equal(new[] { Color.Blue, Color.Red, Color.Green, Color.Green, Color.Black }, lines.Select(l => l.PositionLabelBackground));
        Assert.Equal("280.50", lines[4].PositionFormatter(280.5));
        chart.Close();
    }

    [Fact]
    public void Positions_window_shows_ticked_holdings_rebalances_and_closes_a_row()
    {
        Started(Stand.Trading(), "SBER", "GAZP");
        Stand.Run(DealsController.GetDeals("moex1"));
        Stand.Run(DealsController.GetDeals("moex1"));
        // The refresh opens the window and fills it at once.
        var refresh = Main.RefreshAll();
        // The pump waits both for the refresh task and for the GAZP holding to reach zero.
        Stand.Pump(() => refresh.IsCompleted && Stand.Shares("GAZP") == 0);
        var positions = Main.quik.posForm;
        // RIH7 is held but not ticked; GAZP is held but followed by no deal, so it is closed.
        Assert.Equal(new[] { "GAZP", "SBER" }, Stand.Codes(positions));
        // The grid must lie inside the window's client area.
        Assert.True(positions.PosGrid.Right <= positions.PosForm.ClientSize.Width && positions.PosGrid.Bottom <= positions.PosForm.ClientSize.Height);
        Assert.Equal(0, Stand.Shares("GAZP"));
        // RIH7's short of one contract is left as it is.
        Assert.Equal(-1, Stand.Contracts("RIH7"));
        Assert.Equal(360, Stand.Shares("SBER"));
        Stand.ClickClose(positions, "SBER");
        Assert.Equal(0, Stand.Shares("SBER"));
        positions.PosForm.Close();
    }

    [Fact]
    public void Close_all_and_close_stop_orders_work_when_called()
    {
        Stand.Fresh();
        // GAZP's lot is 1 here and SBER's 10: each holding is closed in lots of its own.
        Stand.Edit(Stand.QuikFile, d =>
        {
            d["securities"][1]["lot"] = 1;
            ((JArray)d["depo"]).Add(JObject.FromObject(new { code = "SBER", net = 50, price = 280 }));
        });
        Main.ConnectQuik();
        Main.quik.CloseStopOrders("SiH7");
        // Stop orders are read from the SPBFUT class; the pump waits until none is left for SiH7.
        Stand.Pump(() => !Main.quik.Terminal.StopOrders.GetStopOrders("SPBFUT", "SiH7").Result.Any());
        Assert.Empty(Main.quik.Terminal.StopOrders.GetStopOrders("SPBFUT", "SiH7").Result);
        Main.quik.CloseAll("RIH7", "futures");
        Main.quik.CloseAll("GAZP", "moex");
        Stand.Pump(() => Stand.Contracts("RIH7") == 0 && Stand.Shares("GAZP") == 0);
        Assert.Equal(0, Stand.Contracts("RIH7"));
        Assert.Equal(0, Stand.Shares("GAZP"));
        Assert.Equal(0, Stand.Shares("SBER"));
    }
}
