/*
 * Every test starts with Fresh, which makes a new temporary folder, copies the sample terminal and
 * exchange data into it, recopies the signals file, points the program's settings paths and
 * environment variables at the copies, writes the settings files and resets the program's static
 * state before building a new main window. The static constructor runs once per process, ahead of
 * any member use, and starts the server that serves the shared signals file, whose URL goes into
 * Main.SignalsUrl. Since all of this is static and shared, tests in this assembly run one at a
 * time. The other members drive the window's message loop, wait for tasks, edit the data files
 * mid-test and read holdings and UI back.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyleDex;
using SyleDex.Forms;
using SyleDex.VELBELIOApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyleDex.Tests;

// The stand-ins of stubs/ with fresh copies of their sample data, and a main window for the log.
static class Stand
{
    /// <summary>
    /// The repository root is found by walking up from the test assembly's folder until one holds a
    /// stubs folder.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// The process id in the name gives each test process its own signals file.
    /// </summary>
    public static readonly string SignalsFile = Path.Combine(Path.GetTempPath(), "syledex-signals-" + Process.GetCurrentProcess().Id + ".json");
    public static string Dir, QuikFile, BinanceFile;
    public static Main Window;

    static Stand()
    {
        File.Copy(Path.Combine(Root, "stubs", "signals-sample.json"), SignalsFile, true);
        // The server is given the signals file's path and a 0; the port is the second
        // space-separated word of the first line it prints, and ReadLine waits until that line
        // comes.
        var server = Process.Start(new ProcessStartInfo("python3", $"\"{Root}/stubs/signals_server.py\" \"{SignalsFile}\" 0")
        { UseShellExecute = false, RedirectStandardOutput = true });
        // The server is killed when the test process exits.
        AppDomain.CurrentDomain.ProcessExit += (s, e) => server.Kill();
        Main.SignalsUrl = "http://127.0.0.1:" + server.StandardOutput.ReadLine().Split(' ')[1];
    }

    static string FindRoot()
    {
        var dir = Path.GetDirectoryName(typeof(Stand).Assembly.Location);
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }

    // Settings files as the settings windows write them; trading = null leaves settings.velbelio out.
    public static Main Fresh(object trading = null, object quik = null, object binance = null, string[] ticked = null)
    {
        // A new GUID folder per call keeps one test's settings, deals and data copies apart from
        // the next.
        Dir = Path.Combine(Path.GetTempPath(), "syledex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir + "/settings");
        VELBELIOSettings.SettingsPath = Dir + "/settings";
        VELBELIOSettings.DealsPath = Dir + "/deals";
        // The signals file is recopied over itself on each call, undoing the previous test's Edit
        // calls while the server keeps serving the same path.
        File.Copy(Path.Combine(Root, "stubs", "signals-sample.json"), SignalsFile, true);
        QuikFile = Dir + "/quik.json";
        BinanceFile = Dir + "/binance.json";
        File.Copy(Path.Combine(Root, "stubs", "quik-sample.json"), QuikFile);
        File.Copy(Path.Combine(Root, "stubs", "binance-sample.json"), BinanceFile);
        Environment.SetEnvironmentVariable("SYLEDEX_QUIK_FILE", QuikFile);
        Environment.SetEnvironmentVariable("SYLEDEX_BINANCE_FILE", BinanceFile);
        Write("settings.velbelio", trading);
        Write("quik.velbelio", quik);
        Write("binance.velbelio", binance);
        // Each of the three lists takes the stocks of its type from the signals file, ticked when
        // their codeTS is in ticked; for example ticked SBER ticks SBER in moexlist and writes the
        // futures and crypto lists with nothing ticked.
        if (ticked != null)
            foreach (var (type, file) in new[] { ("stock", "moexlist"), ("futures", "futureslist"), ("crypto", "cryptolist") })
                Write(file + ".velbelio", Stocks(type, ticked));

        // The program keeps deals, lists and settings in static fields that outlive a test, so
        // each is cleared or reset to its default here.
        StrategiesController.strategies.Clear();
        DealsController.VELBELIODeals.Clear();
        DealsController.AdminDeals.Clear();
        DealsController.OldDeals.Clear();
        DealsController.InitDeals.Clear();
        DealsController.ProcessingDeals.Clear();
        DealsController.OffBots = new();
        VELBELIOSettings.MoexListCheck = VELBELIOSettings.FuturesListCheck = VELBELIOSettings.CryptoListCheck = null;
        Main.quik = null;
        Main.Binance = null;
        Main.Token = Main.TelegramId = Main.QuikMoexKey = Main.QuikMoexClientKey = Main.QuikFuturesKey = null;
        Main.MoexVolumeDeal = Main.FuturesVolumeDeal = Main.CryptoVolumeDeal = 0;
        Main.MoexEnable = Main.FuturesEnable = Main.CryptoEnable = Main.RiskControl = false;
        Main.QuikAutoConnect = Main.BinanceAutoConnect = Main.QuikLots = false;
        // The trading windows reset to the whole of today, from midnight to 23:59:59.
        Main.MoexTimeStart = Main.FuturesTimeStart = Main.CryptoTimeStart = DateTime.Today;
        Main.MoexTimeEnd = Main.FuturesTimeEnd = Main.CryptoTimeEnd = DateTime.Today.AddDays(1).AddSeconds(-1);
        Window?.Dispose();
        Window = new Main();
        // Reading Handle creates the window's handle without showing it, so BeginInvoke calls from
        // other threads have a target.
        _ = Window.Handle;
        return Window;
    }

    /// <summary>
    /// Read at call time, so Fresh gets the signals file it has just recopied.
    /// </summary>
    static List<Stocks> Stocks(string type, string[] ticked) =>
        JObject.Parse(File.ReadAllText(SignalsFile))["stocks"].ToObject<List<Stocks>>()
            .Where(s => s.type == type).Select(s => { s.check = ticked.Contains(s.codeTS); return s; }).ToList();

    static void Write(string name, object value)
    {
        // A null value writes no file.
        if (value != null) File.WriteAllText($"{Dir}/settings/{name}", JsonConvert.SerializeObject(value));
    }

    // The settings the trading tests start from: every broker on, volumes set, the sample token.
    public static object Trading(string moex = "100000", string futures = "200000", string crypto = "1000", bool risk = false) => new
    {
        MoexVolume = moex, FuturesVolume = futures, CryptoVolume = crypto, NyseVolume = "0",
        MoexEnable = true, FuturesEnable = true, CryptoEnable = true,
        MoexTimeStart = DateTime.Today, MoexTimeEnd = DateTime.Today.AddDays(1).AddSeconds(-1),
        FuturesTimeStart = DateTime.Today, FuturesTimeEnd = DateTime.Today.AddDays(1).AddSeconds(-1),
        CryptoTimeStart = DateTime.Today, CryptoTimeEnd = DateTime.Today.AddDays(1).AddSeconds(-1),
        Token = "demo-token", TelegramId = "12345", RiskControl = risk
    };

    /// <summary>
    /// The MOEX key here is the one QuikTests restores after a refused close.
    /// </summary>
    public static readonly object QuikAuto = new { MoexKey = "L01-00000F00", MoexClientKey = "10234", FuturesKey = "", AutoConnect = true, Lots = false };
    public static readonly object BinanceAuto = new { PublicKey = "demo-public", PrivateKey = "demo-secret", AutoConnect = true };

    public static string Log => Window.Controls["Log"].Text;

    /// <summary>
    /// Item 0 is the QUIK status, 1 the Binance status and 2 the balance text, as the tests read
    /// them.
    /// </summary>
    public static ToolStripItem StatusItem(int item) => Window.Controls.OfType<StatusStrip>().First().Items[item];

    // Runs the window's UI work (BeginInvoke from other threads) until the condition holds.
    public static void Pump(Func<bool> until = null, int ms = 3000)
    {
        // The loop runs at least once, sleeping 20 ms a turn, and returns on timeout without
        // failing, so the caller's asserts report a condition that never held.
        var end = DateTime.Now.AddMilliseconds(ms);
        do
        {
            Application.DoEvents();
            Thread.Sleep(20);
        } while ((until == null || !until()) && DateTime.Now < end);
    }

    // Waits for a task of the program while its window's work goes on.
    public static T Run<T>(Task<T> task)
    {
        // Up to 10000 ms of pumping; GetResult then rethrows the task's own exception rather than
        // an AggregateException.
        Pump(() => task.IsCompleted, 10000);
        return task.GetAwaiter().GetResult();
    }

    // Edits one of the stand-ins' data files, as a user edits it while the program runs.
    public static void Edit(string file, Action<JObject> edit)
    {
        var data = JObject.Parse(File.ReadAllText(file));
        edit(data);
        // JObject.ToString writes the edited data back indented.
        File.WriteAllText(file, data.ToString());
    }

    /// <summary>
    /// First throws when the strategy has no deal with that id.
    /// </summary>
    public static JObject Deal(JObject signals, string str, int id) =>
        (JObject)signals["deals"][str].First(d => (int)d["id"] == id);

    public static void SetPrice(string code, double price) => Edit(QuikFile, d => d["securities"].First(s => (string)s["code"] == code)["price"] = price);

    /// <summary>
    /// Sums the depo balances of the code, 0 when it holds none; Contracts and Coins do the same
    /// for futures holdings and Binance positions.
    /// </summary>
    public static long Shares(string code) => Main.quik.Terminal.Trading.GetDepoLimits().Result.Where(l => l.SecCode == code).Sum(l => l.CurrentBalance);

    public static double Contracts(string code) => Main.quik.Terminal.Trading.GetFuturesClientHoldings().Result.Where(h => h.secCode == code).Sum(h => h.totalNet);

    public static decimal Coins(string symbol) => Main.Binance.binanceClient.UsdFuturesApi.CommonFuturesClient.GetPositionsAsync().Result.Data.Where(p => p.Symbol == symbol).Sum(p => p.Quantity);

    // Runs show, which opens a modal window, and acts on the window once it is up.
    public static void WithDialog(Action show, Func<Form> window, Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        // The timer ticks on the UI thread inside the modal loop that show runs, and acts once the
        // window is visible; the window is closed afterwards even if act throws.
        timer.Tick += (s, e) =>
        {
            var form = window();
            if (form == null || !form.Visible) return;
            timer.Stop();
            try { act(form); }
            finally { if (form.Visible) form.Close(); }
        };
        timer.Start();
        show();
        timer.Stop();
    }

    // The codes of a positions window's rows, in their order.
    public static string[] Codes(PositionForm positions) =>
        positions.PosGrid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["my_stock"].Value).Where(c => c != null).ToArray();

    // Presses CLOSE on the row of that code in a positions window, and OK on its message box.
    public static void ClickClose(PositionForm positions, string code)
    {
        // The row is found by code, and column 0 of it is passed as the clicked cell to the form's
        // private CellClick handler.
        int row = Array.IndexOf(Codes(positions), code);
        var cellClick = typeof(PositionForm).GetMethod("CellClick", BindingFlags.NonPublic | BindingFlags.Instance);
        WithMessageBoxes(() => cellClick.Invoke(positions, new object[] { positions.PosGrid, new DataGridViewCellEventArgs(0, row) }));
    }

    // Presses OK on the message boxes that the grid buttons show before they act.
    public static void WithMessageBoxes(Action act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            // The forms are copied to a list first, since closing one changes OpenForms during the
            // loop.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Text == "OPEN" || f.Text == "CLOSE").ToList())
                form.Close();
        };
        timer.Start();
        act();
        timer.Stop();
    }
}
