/*
 * UI and settings tests that drive the real forms and controllers through the Stand helper, then
 * check both the in-memory Main values and the JSON files under Stand.Dir/settings. Each test
 * starts with Stand.Fresh, so none relies on state left by another. The settings tests share one
 * pattern: open a dialog with Stand.WithDialog, edit its controls by name, press its button
 * through Save, and then either read the saved file or clear memory and call
 * VELBELIOSettings.LoadSettings to prove a value survives a restart.
 */
using System.Net;
using System.Windows.Forms;
using Newtonsoft.Json;
using SyleDex.Forms;
using SyleDex.VELBELIOApi;
using Xunit;

namespace SyleDex.Tests;

public class WindowTests
{
    /// <summary>
    /// Presses the one top-level button on a settings form. Single throws if the form has no button
    /// or more than one, so each dialog tested here must keep exactly one button directly in
    /// Controls.
    /// </summary>
    static void Save(Form form) => form.Controls.OfType<Button>().Single().PerformClick();

    [Fact]
    public void Main_window_shows_a_tab_per_strategy_the_tokens_and_refreshes_every_grid()
    {
        var main = Stand.Fresh(Stand.Trading());
        main.Show();
        // Tabs appear in the same order as the strategies, with no sorting.
        Assert.Equal(new[] { "MOEX Trend", "FORTS Swing", "Crypto Momentum" }, StrategyTabs.tabControl.TabPages.Cast<TabPage>().Select(p => p.Text));
        // The fourth status item (index 3) holds the token balance and price text.
        Assert.Equal("Tokens: 25, price 10", Stand.StatusItem(3).Text);
        // The refresh draws the grids of tabs never selected too.
        Stand.Pump(() => StrategyTabs.GetTable("cry1").Rows.Count == 3, 8000);
        // Pump polls until the crypto grid has three rows or 8000 passes. If it never fills, these
        // cell checks fail.
        Assert.Equal("BTCUSDT", StrategyTabs.GetTable("cry1").Rows[0].Cells["_stock"].Value);
        Assert.Equal("GAZP", StrategyTabs.GetTable("moex1").Rows[1].Cells["_stock"].Value);
        main.Dispose();
    }

    [Fact]
    public void Trading_settings_show_Main_values_save_them_and_load_at_the_next_start()
    {
        Stand.Fresh();
        Main.MoexVolumeDeal = 5000;
        string shown = null;
        DateTime shownEnd = default;
        // WithDialog gets the method that opens the dialog, a way to reach the open form and the
        // code to run against it.
        Stand.WithDialog(VELBELIOSettings.TradingSettings, () => VELBELIOSettings.settingsForm, form =>
        {
            shown = form.Controls["MoexVolume"].Text;
            shownEnd = ((DateTimePicker)form.Controls["MoexTimeEnd"]).Value;
            form.Controls["FuturesVolume"].Text = "250000";
            // An empty volume box is saved as 0, which the last assertion checks after a reload.
            form.Controls["CryptoVolume"].Text = "";
            ((CheckBox)form.Controls["FuturesEnable"]).Checked = true;
            form.Controls["Token"].Text = "demo-token";
            Save(form);
        });
        Assert.Equal("5000", shown);
        Assert.Equal(Main.MoexTimeEnd, shownEnd);
        Assert.Equal(250000, Main.FuturesVolumeDeal);
        // These values are zeroed so the assertions below can only pass if LoadSettings reads them
        // back from disk.
        Main.FuturesVolumeDeal = Main.MoexVolumeDeal = 0;
        Main.FuturesEnable = false;
        VELBELIOSettings.LoadSettings();
        Assert.Equal(250000, Main.FuturesVolumeDeal);
        Assert.Equal(5000, Main.MoexVolumeDeal);
        Assert.True(Main.FuturesEnable);
        Assert.Equal("demo-token", Main.Token);
        Assert.Equal(0, Main.CryptoVolumeDeal);
    }

    [Fact]
    public void Quik_settings_save_accounts_client_code_and_auto_connect()
    {
        Stand.Fresh();
        Stand.WithDialog(VELBELIOSettings.QuikSettings, () => VELBELIOSettings.settingsForm, form =>
        {
            form.Controls["FuturesKey"].Text = "SPBFUT00abc";
            form.Controls["MoexClientKey"].Text = "10234";
            ((CheckBox)form.Controls["AutoConnect"]).Checked = true;
            Save(form);
        });
        // Reads the file on disk, not the dialog, so this checks what is saved.
        var saved = JsonConvert.DeserializeObject<QuikSettings>(File.ReadAllText(Stand.Dir + "/settings/quik.velbelio"));
        Assert.Equal("SPBFUT00abc", saved.FuturesKey);
        Assert.Equal("10234", saved.MoexClientKey);
        Assert.True(saved.AutoConnect);
        // Saving also updates Main at once, with no reload needed.
        Assert.Equal("SPBFUT00abc", Main.QuikFuturesKey);
    }

    [Fact]
    public void Binance_settings_save_the_key_pair_and_auto_connect()
    {
        Stand.Fresh();
        Stand.WithDialog(VELBELIOSettings.BinanceSettings, () => VELBELIOSettings.settingsForm, form =>
        {
            form.Controls["PublicKey"].Text = "demo-public";
            form.Controls["PrivateKey"].Text = "demo-secret";
            ((CheckBox)form.Controls["AutoConnect"]).Checked = true;
            Save(form);
        });
        var saved = JsonConvert.DeserializeObject<BinanceSettings>(File.ReadAllText(Stand.Dir + "/settings/binance.velbelio"));
        Assert.Equal(new[] { "demo-public", "demo-secret" }, new[] { saved.PublicKey, saved.PrivateKey });
        Assert.True(saved.AutoConnect);
        Assert.True(Main.BinanceAutoConnect);
    }

    [Fact]
    public void Moex_list_saves_ticks_and_leverage_that_the_next_start_merges()
    {
        Stand.Fresh();
        Stand.WithDialog(VELBELIOSettings.MoexList, () => VELBELIOSettings.settingsForm, form =>
        {
            ((CheckBox)form.Controls["SBER"]).Checked = true;
            form.Controls["Si_lvg"].Text = "200";
            form.Controls["GAZP_lvg"].Text = "";
            Save(form);
        });
        // Clearing both lists makes the checks below see only what LoadSettings rebuilt from the
        // file.
        VELBELIOSettings.MoexListCheck = VELBELIOSettings.FuturesListCheck = null;
        VELBELIOSettings.LoadSettings();
        Assert.True(VELBELIOSettings.MoexListCheck.Single(s => s.codeTS == "SBER").check);
        Assert.False(VELBELIOSettings.MoexListCheck.Single(s => s.codeTS == "GAZP").check);
        Assert.Equal(200, VELBELIOSettings.FuturesListCheck.Single(s => s.codeTS == "Si").lvg);
        // An empty leverage box loads back as the default of 100.
        Assert.Equal(100, VELBELIOSettings.MoexListCheck.Single(s => s.codeTS == "GAZP").lvg);
    }

    [Fact]
    public void Crypto_list_saves_its_file_and_the_next_start_caps_leverage_at_300()
    {
        Stand.Fresh();
        Stand.WithDialog(VELBELIOSettings.CryptoList, () => VELBELIOSettings.settingsForm, form =>
        {
            ((CheckBox)form.Controls["ETH"]).Checked = true;
            form.Controls["BTC_lvg"].Text = "500";
            form.Controls["ETH_lvg"].Text = "";
            Save(form);
        });
        // The file keeps the raw 500. The cap is applied only when the list is loaded.
        Assert.Contains("\"lvg\":500", File.ReadAllText(Stand.Dir + "/settings/cryptolist.velbelio"));
        VELBELIOSettings.CryptoListCheck = null;
        VELBELIOSettings.LoadSettings();
        Assert.True(VELBELIOSettings.CryptoListCheck.Single(s => s.codeTS == "ETH").check);
        // 500 is clamped to 300 on load.
        Assert.Equal(300, VELBELIOSettings.CryptoListCheck.Single(s => s.codeTS == "BTC").lvg);
        Assert.Equal(100, VELBELIOSettings.CryptoListCheck.Single(s => s.codeTS == "ETH").lvg);
        // With BTC capped at 300, a volume of 10 gives 30, which matches 10 × 300 / 100.
        Assert.Equal(30, DealsController.GetLeverageVolume(10, "BTC", "crypto"));
    }

    [Fact]
    public void Strategies_of_enabled_brokers_load_and_a_wrong_token_loads_none()
    {
        Stand.Fresh();
        Main.MoexEnable = Main.FuturesEnable = true;
        // A rejected token leaves the list empty and writes the 401 status to the log, rather than
        // throwing.
        StrategiesController.GetStrategies("wrong-token");
        Assert.Empty(StrategiesController.strategies);
        Assert.Contains("401", Stand.Log);
        StrategiesController.GetStrategies("demo-token");
        // Crypto is not enabled in this test, so only the MOEX and futures strategies come back,
        // in that order.
        Assert.Equal(new[] { "moex1", "fut1" }, StrategiesController.strategies.Select(s => s.code));
        StrategyTabs.CreateTabs();
        // Each grid is named after its strategy code plus "_table".
        Assert.Equal("fut1_table", StrategyTabs.GetTable("fut1").Name);
    }

    [Fact]
    public void Tokens_show_their_balance_and_an_unknown_user_is_an_error()
    {
        Stand.Fresh();
        Main.TelegramId = "12345";
        TokensController.GetTokens();
        Assert.Equal("Tokens: 25, price 10", Stand.StatusItem(3).Text);
        Main.TelegramId = "999";
        // An unknown TelegramId makes the WebException reach the caller.
        Assert.Throws<WebException>(() => TokensController.GetTokens());
    }
}
