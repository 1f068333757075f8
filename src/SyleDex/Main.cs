/*
 * The main window: the menus, the QUIK and Binance status, balances, tokens, the log box and one
 * tab per strategy. Its static fields hold the settings and the connected brokers that the rest
 * of the program reads, and a background loop refreshes deals, positions and balances.
 */
using System.Drawing;
using System.Windows.Forms;
using SyleDex.Forms;
using SyleDex.VELBELIOApi;

namespace SyleDex
{
    public class Main : Form
    {
        /// <summary>
        /// Read once, when the class is first used; if the variable is unset, the built-in default
        /// is used.
        /// </summary>
        public static string SignalsUrl = Environment.GetEnvironmentVariable("SYLEDEX_SIGNALS_URL") ?? "https://signals.example";

        public static double MoexVolumeDeal, FuturesVolumeDeal, CryptoVolumeDeal, NyseVolumeDeal;
        public static bool MoexEnable, FuturesEnable, CryptoEnable, RiskControl;
        /// <summary>
        /// Each trading window defaults to today from 00:00:00 to 23:59:59. The dates are fixed
        /// when the class loads and stay on that day until other code assigns them.
        /// </summary>
        public static DateTime MoexTimeStart = DateTime.Today, MoexTimeEnd = DateTime.Today.AddDays(1).AddSeconds(-1);
        public static DateTime FuturesTimeStart = DateTime.Today, FuturesTimeEnd = DateTime.Today.AddDays(1).AddSeconds(-1);
        public static DateTime CryptoTimeStart = DateTime.Today, CryptoTimeEnd = DateTime.Today.AddDays(1).AddSeconds(-1);
        public static string Token, TelegramId;
        public static string QuikMoexKey, QuikMoexClientKey, QuikFuturesKey;
        public static bool QuikAutoConnect, QuikLots;
        public static string BinancePublicKey, BinancePrivateKey;
        public static bool BinanceAutoConnect;

        /// <summary>
        /// Each is null until the matching Connect method runs. Every connect swaps in a fresh
        /// object, and RefreshAll skips a broker that is null or not connected.
        /// </summary>
        public static QuikControls quik;
        public static BinanceControls Binance;

        /// <summary>
        /// The one window the static members write to, set in the constructor; a second Main would
        /// take its place.
        /// </summary>
        static Main form;
        readonly TextBox logBox = new() { Name = "Log", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 150 };
        readonly ToolStripStatusLabel quikStatus = new("QUIK"), binanceStatus = new("Binance");
        readonly ToolStripStatusLabel balanceLabel = new("Balance: -"), tokensLabel = new("Tokens: -");

        public Main()
        {
            form = this;
            Text = "SyleDex";
            SetBounds(0, 0, 1200, 800);
            MenuStrip menu = new() { Dock = DockStyle.Top };
            ToolStripMenuItem settings = new("Settings"), lists = new("Lists"), connect = new("Connect");
            settings.DropDownItems.Add("Trading", null, (s, e) => VELBELIOSettings.TradingSettings());
            settings.DropDownItems.Add("QUIK", null, (s, e) => VELBELIOSettings.QuikSettings());
            settings.DropDownItems.Add("Binance", null, (s, e) => VELBELIOSettings.BinanceSettings());
            lists.DropDownItems.Add("MOEX", null, (s, e) => VELBELIOSettings.MoexList());
            lists.DropDownItems.Add("CRYPTO", null, (s, e) => VELBELIOSettings.CryptoList());
            connect.DropDownItems.Add("QUIK", null, (s, e) => ConnectQuik());
            connect.DropDownItems.Add("Binance", null, (s, e) => ConnectBinance());
            menu.Items.AddRange(new ToolStripItem[] { settings, lists, connect });
            StatusStrip status = new();
            status.Items.AddRange(new ToolStripItem[] { quikStatus, binanceStatus, balanceLabel, tokensLabel });
            // WinForms lays out docked controls from the last added to the first. So the menu
            // takes the top edge, and the status strip claims the bottom before the log box
            // settles above it.
            Controls.Add(logBox);
            Controls.Add(status);
            Controls.Add(menu);
            MainMenuStrip = menu;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Start runs before the loop so that strategies, tabs and broker objects exist for the
            // first refresh.
            Start();
            // The loop runs on a pool thread and waits ten seconds after each pass ends, so passes
            // never overlap. It stops at the first check after the window is disposed.
            Task.Run(async () =>
            {
                while (!IsDisposed)
                {
                    await RefreshAll();
                    await Task.Delay(TimeSpan.FromSeconds(10));
                }
            });
        }

        public void Start()
        {
            VELBELIOSettings.LoadSettings();
            VELBELIOSettings.LoadOffBots();
            StrategiesController.GetStrategies(Token);
            // The tabs take the client width less 10 pixels and end 30 pixels above the log box;
            // for example, a client width of 1184 gives 1174.
            StrategyTabs.width = ClientSize.Width - 10;
            StrategyTabs.height = logBox.Top - 30;
            StrategyTabs.CreateTabs();
            StrategyTabs.tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            Controls.Add(StrategyTabs.tabControl);
            // The refresh draws every grid from another thread, so each needs its handle now.
            foreach (TabPage page in StrategyTabs.tabControl.TabPages)
                foreach (Control control in page.Controls)
                    _ = control.Handle;
            // Brokers connect only after the tabs exist. Errors from the token fetch go to the log
            // instead of stopping start-up.
            if (QuikAutoConnect) ConnectQuik();
            if (BinanceAutoConnect) ConnectBinance();
            try
            {
                TokensController.GetTokens();
            }
            catch (Exception ex)
            {
                Logs = ex.Message;
            }
        }

        public static void ConnectQuik()
        {
            quik = new QuikControls();
            quik.Connect();
        }

        public static void ConnectBinance()
        {
            Binance = new BinanceControls();
            Binance.Connect(BinancePublicKey, BinancePrivateKey);
        }

        public static async Task RefreshAll()
        {
            try
            {
                // ToList copies the strategies first, so the list can change during the awaits
                // without breaking the loop. Any exception ends the whole pass, so a failed deal
                // fetch also skips both brokers until the next pass.
                foreach (var strategy in StrategiesController.strategies.ToList())
                    await DealsController.GetDeals(strategy.code);
                if (quik != null && quik.isServerConnected)
                {
                    if (quik.posForm == null) ShowPositions(quik.GetOrders);
                    else quik.GetOrders();
                    quik.GetBalance();
                    // The balance label is refreshed only in this QUIK branch, although it also
                    // shows the Binance balance.
                    ShowBalance();
                }
                if (Binance != null && Binance.isServerConnected)
                {
                    if (Binance.posForm == null) ShowPositions(Binance.GetOrders);
                    else Binance.GetOrders();
                    Binance.CheckBalance();
                }
            }
            catch (Exception ex)
            {
                Logs = ex.Message;
            }
        }

        // The first GetOrders opens the positions window, so it runs on the main window's thread.
        static void ShowPositions(Action getOrders)
        {
            OnForm(f => getOrders());
        }

        /// <summary>
        /// Does nothing once the window is gone. Until the handle exists, the action runs at once
        /// on the calling thread; after that, calls from other threads are queued with BeginInvoke
        /// and return before the action has run.
        /// </summary>
        static void OnForm(Action<Main> action)
        {
            if (form == null || form.IsDisposed) return;
            if (form.IsHandleCreated && form.InvokeRequired) form.BeginInvoke(action, form);
            else action(form);
        }

        public static string Logs
        {
            // Write-only: each value becomes one stamped line, so "Timeout" set at 14:05:09
            // appends "14:05:09 Timeout" and a line break.
            set => OnForm(f => f.logBox.AppendText(DateTime.Now.ToString("HH:mm:ss ") + value + Environment.NewLine));
        }

        public static Color QuikStatus
        {
            set => OnForm(f => f.quikStatus.BackColor = value);
        }

        public static Color BinanceStatus
        {
            set => OnForm(f => f.binanceStatus.BackColor = value);
        }

        public static void ShowBalance()
        {
            string text = "Balance:";
            if (quik != null) text += " QUIK " + quik.balance;
            if (Binance != null) text += " Binance " + Binance.balance;
            OnForm(f => f.balanceLabel.Text = text);
        }

        public static void ShowTokenBalance()
        {
            OnForm(f => f.tokensLabel.Text = "Tokens: " + TokensController.Tokens + ", price " + TokensController.Price);
        }

        /// <summary>
        /// Meant as a KeyPress handler: marking the key handled drops it, so only digits and
        /// control keys such as Backspace reach the box.
        /// </summary>
        public static void OnlyDigits_Click(object sender, KeyPressEventArgs e)
        {
            e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
        }
    }
}
