/*
 * Keeps the trading application's settings as JSON files in a "settings" folder beside the entry
 * assembly, and exposes them through static fields on Main. LoadSettings makes sure each file
 * exists, deserializes it, and copies the values into Main; for instrument lists it merges the
 * saved check and lvg values into a fresh list from DealsController.GetStocks. Each settings
 * window builds its WinForms controls at runtime, stores the form in the shared settingsForm field
 * and shows it modally. The matching Save handler reads those controls back by Name from that same
 * field, overwrites the JSON file and updates Main, so each handler depends on the control names
 * its window assigned. LoadOffBots and SaveOffBots move DealsController.OffBots to and from its
 * own file through CheckPath.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace SyleDex.VELBELIOApi
{
    /// <summary>
    /// Holds only static state: file locations, the dialog currently being shown, and the
    /// instrument lists that both the loader and the list dialogs read and change.
    /// </summary>
    class VELBELIOSettings
    {
        /// <summary>
        /// Both paths are built once, when the type is initialized, from the entry assembly's
        /// directory, using a Windows backslash separator; every file name below is appended to
        /// SettingsPath the same way.
        /// </summary>
        public static string SettingsPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\settings";
        public static string DealsPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\deals";

        /// <summary>
        /// Each window method replaces this with a new form before calling ShowDialog, and every
        /// Save handler looks up its controls here by Name, so a handler reads whatever form the
        /// field holds at that moment.
        /// </summary>
        public static Form settingsForm;
        /// <summary>
        /// Each element carries codeTS, check and lvg; LoadSettings fills these from the file, and
        /// MoexList and CryptoList fall back to DealsController.GetStocks when they are still null.
        /// </summary>
        public static List<Stocks> MoexListCheck;
        public static List<Stocks> FuturesListCheck;
        public static List<Stocks> CryptoListCheck;
        public static List<Stocks> NyseListCheck;

        /// <summary>
        /// The settings directory is created and each file is guaranteed to exist before it is
        /// read, so opening a StreamReader never fails for a missing file. Every read is wrapped in
        /// an empty catch, so malformed JSON leaves the matching Main fields or lists as they were
        /// and loading continues with the next file.
        /// </summary>
        public static void LoadSettings() // загрузка настроек
        {
            //создаем папку если ее нет
            if (!Directory.Exists(SettingsPath))
            {
                Directory.CreateDirectory(SettingsPath);
            }
            // чекаем его существование
            if (!File.Exists(SettingsPath + "\\settings.velbelio"))
            {
                // An empty file gives an empty string, and JsonConvert.DeserializeObject returns
                // null for it, so on a first run the null checks below skip the copying and Main
                // keeps its defaults.
                using (StreamWriter sw = File.CreateText(SettingsPath + "\\settings.velbelio"))
                {
                }
            }

            using (StreamReader reader = new StreamReader(SettingsPath + "\\settings.velbelio"))
            {
                try
                {
                    var tradingSettings = JsonConvert.DeserializeObject<TradingSettings>(reader.ReadToEnd());
                    reader.Close();
                    if (tradingSettings != null)
                    {
                        // double.TryParse sets its out argument to 0 on failure, so an unparsable
                        // stored volume such as "abc" sets Main.MoexVolumeDeal to 0 rather than
                        // keeping its earlier value. Parsing uses the current culture, the same
                        // culture ToString used when the dialog filled the text box.
                        double.TryParse(tradingSettings.MoexVolume, out Main.MoexVolumeDeal);
                        double.TryParse(tradingSettings.FuturesVolume, out Main.FuturesVolumeDeal);
                        double.TryParse(tradingSettings.CryptoVolume, out Main.CryptoVolumeDeal);
                        double.TryParse(tradingSettings.NyseVolume, out Main.NyseVolumeDeal);
                        Main.MoexEnable = tradingSettings.MoexEnable;
                        Main.FuturesEnable = tradingSettings.FuturesEnable;
                        Main.CryptoEnable = tradingSettings.CryptoEnable;
                        // Only the time of day matters in the dialog, but the whole DateTime as
                        // stored in JSON is copied into Main.
                        Main.MoexTimeStart = tradingSettings.MoexTimeStart;
                        Main.MoexTimeEnd = tradingSettings.MoexTimeEnd;
                        Main.FuturesTimeStart = tradingSettings.FuturesTimeStart;
                        Main.FuturesTimeEnd = tradingSettings.FuturesTimeEnd;
                        Main.CryptoTimeStart = tradingSettings.CryptoTimeStart;
                        Main.CryptoTimeEnd = tradingSettings.CryptoTimeEnd;
                        Main.Token = tradingSettings.Token;
                        Main.TelegramId = tradingSettings.TelegramId;
                        Main.RiskControl = tradingSettings.RiskControl;
                    }
                }
                catch (Exception e)
                {
                    // ignored
                }
            }

            #region STOCKS

            if (!File.Exists(SettingsPath + "\\moexlist.velbelio"))
            {
                using (StreamWriter sw = File.CreateText(SettingsPath + "\\moexlist.velbelio"))
                {
                }
            }

            // The fresh list from GetStocks decides which instruments exist; the file supplies
            // only check and lvg for codeTS values found in it. Saved entries absent from the
            // fresh list are dropped, and new instruments start unchecked with leverage 100.
            MoexListCheck = DealsController.GetStocks("stock");
            using (StreamReader reader = new StreamReader(SettingsPath + "\\moexlist.velbelio"))
            {
                try
                {
                    var MoexListFile = JsonConvert.DeserializeObject<List<Stocks>>(reader.ReadToEnd());
                    reader.Close();
                    if (MoexListFile != null)
                    {
                        for (int i = 0; i < MoexListCheck.Count; i++)
                        {
                            // Find returns the first saved entry with the same codeTS, so if the
                            // file repeats a code, only its first occurrence is used.
                            Stocks saved = MoexListFile.Find(x => x.codeTS == MoexListCheck[i].codeTS);
                            MoexListCheck[i].check = saved == null ? false : saved.check;
                            // Leverage rule: no saved entry gives 100, a saved value of zero or
                            // less gives 100, above 300 is capped at 300, and anything else is
                            // kept. For example saved 500 gives 300, saved 0 gives 100, saved 50
                            // stays 50. The list dialogs' Save does not cap, so a typed 500 is
                            // written as 500 and becomes 300 only at the next load.
                            MoexListCheck[i].lvg = saved == null ? 100 : saved.lvg > 0 ? (saved.lvg > 300 ? 300 : saved.lvg) : 100;
                        }
                    }
                }
                catch (Exception e)
                {
                    // ignored
                }
            }

            if (!File.Exists(SettingsPath + "\\futureslist.velbelio"))
            {
                using (StreamWriter sw = File.CreateText(SettingsPath + "\\futureslist.velbelio"))
                {
                }
            }

            // Same merge as the stock list, against the futures instruments and
            // futureslist.velbelio.
            FuturesListCheck = DealsController.GetStocks("futures");
            using (StreamReader reader = new StreamReader(SettingsPath + "\\futureslist.velbelio"))
            {
                try
                {
                    var FuturesListFile = JsonConvert.DeserializeObject<List<Stocks>>(reader.ReadToEnd());
                    reader.Close();
                    if (FuturesListFile != null)
                    {
                        for (int i = 0; i < FuturesListCheck.Count; i++)
                        {
                            Stocks saved = FuturesListFile.Find(x => x.codeTS == FuturesListCheck[i].codeTS);
                            FuturesListCheck[i].check = saved == null ? false : saved.check;
                            FuturesListCheck[i].lvg = saved == null ? 100 : saved.lvg > 0 ? (saved.lvg > 300 ? 300 : saved.lvg) : 100;
                        }
                    }
                }
                catch (Exception e)
                {
                    // ignored
                }
            }

            if (!File.Exists(SettingsPath + "\\cryptolist.velbelio"))
            {
                using (StreamWriter sw = File.CreateText(SettingsPath + "\\cryptolist.velbelio"))
                {
                }
            }

            // Same merge again, for crypto instruments and cryptolist.velbelio.
            CryptoListCheck = DealsController.GetStocks("crypto");
            using (StreamReader reader = new StreamReader(SettingsPath + "\\cryptolist.velbelio"))
            {
                try
                {
                    var CryptoListFile = JsonConvert.DeserializeObject<List<Stocks>>(reader.ReadToEnd());
                    reader.Close();
                    if (CryptoListFile != null)
                    {
                        for (int i = 0; i < CryptoListCheck.Count; i++)
                        {
                            Stocks saved = CryptoListFile.Find(x => x.codeTS == CryptoListCheck[i].codeTS);
                            CryptoListCheck[i].check = saved == null ? false : saved.check;
                            CryptoListCheck[i].lvg = saved == null ? 100 : saved.lvg > 0 ? (saved.lvg > 300 ? 300 : saved.lvg) : 100;
                        }
                    }
                }
                catch (Exception e)
                {
                    // ignored
                }
            }

            #endregion

            #region QUIK
            if (!File.Exists(SettingsPath + "\\quik.velbelio"))
            {
                using (StreamWriter sw = File.CreateText(SettingsPath + "\\quik.velbelio"))
                {
                }
            }

            using (StreamReader reader = new StreamReader(SettingsPath + "\\quik.velbelio"))
            {
                try
                {
                    // On success the account keys, client code, auto-connect flag and lots mode
                    // are copied into the Quik fields of Main; an empty or broken file leaves them
                    // unchanged.
                    var quikSettings = JsonConvert.DeserializeObject<QuikSettings>(reader.ReadToEnd());
                    reader.Close();
                    if (quikSettings != null)
                    {
                        Main.QuikMoexKey = quikSettings.MoexKey;
                        Main.QuikMoexClientKey = quikSettings.MoexClientKey;
                        Main.QuikFuturesKey = quikSettings.FuturesKey;
                        Main.QuikAutoConnect = quikSettings.AutoConnect;
                        Main.QuikLots = quikSettings.Lots;
                    }
                }
                catch (Exception e)
                {
                    // ignored
                }
            }
            #endregion

            #region BINANCE
            if (!File.Exists(SettingsPath + "\\binance.velbelio"))
            {
                using (StreamWriter sw = File.CreateText(SettingsPath + "\\binance.velbelio"))
                {
                }
            }

            using (StreamReader reader = new StreamReader(SettingsPath + "\\binance.velbelio"))
            {
                try
                {
                    // Fills Main's Binance key pair and auto-connect flag from binance.velbelio
                    // under the same null and exception rules as the other files.
                    var binanceSettings = JsonConvert.DeserializeObject<BinanceSettings>(reader.ReadToEnd());
                    reader.Close();
                    if (binanceSettings != null)
                    {
                        Main.BinancePublicKey = binanceSettings.PublicKey;
                        Main.BinancePrivateKey = binanceSettings.PrivateKey;
                        Main.BinanceAutoConnect = binanceSettings.AutoConnect;
                    }
                }
                catch (Exception e)
                {
                    // ignored
                }
            }

            #endregion
        }
        //окно настроек Trading
        public static void TradingSettings()
        {
            // The Name given to each input must match the key TradingSettingsSave_Click looks up,
            // so a rename has to be made in both methods.
            settingsForm = new Form();
            settingsForm.Text = "Trading settings";
            // SetBounds places the window at screen position 10,10 with size 800 by 500; every
            // control below uses fixed pixel positions, each row 40 pixels below the previous one.
            settingsForm.SetBounds(10, 10, 800, 500);
            settingsForm.Icon = new Icon(SystemIcons.Hand, 40, 40);

            Label portMoexLabel = new Label();
            portMoexLabel.Text = "Volume MOEX, rub";
            portMoexLabel.Top = 10;
            portMoexLabel.Left = 10;
            portMoexLabel.Width = 200;

            TextBox portMoexValue = new TextBox();
            portMoexValue.Top = 10;
            portMoexValue.Left = 250;
            portMoexValue.Width = 100;
            portMoexValue.Name = "MoexVolume";
            // Each field shows Main's current value, so the dialog reopens with what LoadSettings
            // or the last save put there.
            portMoexValue.Text = Main.MoexVolumeDeal.ToString();
            // Main.OnlyDigits_Click handles key presses, so typing in this box goes through that
            // filter.
            portMoexValue.KeyPress += Main.OnlyDigits_Click;

            CheckBox enableMoex = new CheckBox();
            enableMoex.Top = 10;
            enableMoex.Left = 450;
            enableMoex.Name = "MoexEnable";
            enableMoex.Checked = Main.MoexEnable;

            DateTimePicker moexTimeStart = new DateTimePicker();
            moexTimeStart.Top = 10;
            moexTimeStart.Left = 500;
            moexTimeStart.Width = 100;
            moexTimeStart.Name = "MoexTimeStart";
            // Format.Time with ShowUpDown shows only hours, minutes and seconds with a spinner,
            // but Value still holds a full DateTime, and that full value is saved.
            moexTimeStart.Format = DateTimePickerFormat.Time;
            moexTimeStart.Value = Main.MoexTimeStart;
            moexTimeStart.ShowUpDown = true;

            DateTimePicker moexTimeEnd = new DateTimePicker();
            moexTimeEnd.Top = 10;
            moexTimeEnd.Left = 650;
            moexTimeEnd.Width = 100;
            moexTimeEnd.Name = "MoexTimeEnd";
            moexTimeEnd.Format = DateTimePickerFormat.Time;
            moexTimeEnd.Value = Main.MoexTimeEnd;
            moexTimeEnd.ShowUpDown = true;

            Label portFuturesLabel = new Label();
            portFuturesLabel.Text = "Volume FUTURES, rub";
            portFuturesLabel.Top = 50;
            portFuturesLabel.Left = 10;
            portFuturesLabel.Width = 200;

            TextBox portFuturesValue = new TextBox();
            portFuturesValue.Top = 50;
            portFuturesValue.Left = 250;
            portFuturesValue.Width = 100;
            portFuturesValue.Name = "FuturesVolume";
            portFuturesValue.Text = Main.FuturesVolumeDeal.ToString();
            portFuturesValue.KeyPress += Main.OnlyDigits_Click;

            CheckBox enableFutures = new CheckBox();
            enableFutures.Top = 50;
            enableFutures.Left = 450;
            enableFutures.Name = "FuturesEnable";
            enableFutures.Checked = Main.FuturesEnable;

            DateTimePicker futuresTimeStart = new DateTimePicker();
            futuresTimeStart.Top = 50;
            futuresTimeStart.Left = 500;
            futuresTimeStart.Width = 100;
            futuresTimeStart.Name = "FuturesTimeStart";
            futuresTimeStart.Format = DateTimePickerFormat.Time;
            futuresTimeStart.Value = Main.FuturesTimeStart;
            futuresTimeStart.ShowUpDown = true;

            DateTimePicker futuresTimeEnd = new DateTimePicker();
            futuresTimeEnd.Top = 50;
            futuresTimeEnd.Left = 650;
            futuresTimeEnd.Width = 100;
            futuresTimeEnd.Name = "FuturesTimeEnd";
            futuresTimeEnd.Format = DateTimePickerFormat.Time;
            futuresTimeEnd.Value = Main.FuturesTimeEnd;
            futuresTimeEnd.ShowUpDown = true;

            Label portCryptoLabel = new Label();
            portCryptoLabel.Text = "Volume CRYPTO, USDT";
            portCryptoLabel.Top = 90;
            portCryptoLabel.Left = 10;
            portCryptoLabel.Width = 200;

            TextBox portCryptoValue = new TextBox();
            portCryptoValue.Top = 90;
            portCryptoValue.Left = 250;
            portCryptoValue.Width = 100;
            portCryptoValue.Name = "CryptoVolume";
            portCryptoValue.Text = Main.CryptoVolumeDeal.ToString();
            portCryptoValue.KeyPress += Main.OnlyDigits_Click;

            CheckBox enableCrypto = new CheckBox();
            enableCrypto.Top = 90;
            enableCrypto.Left = 450;
            enableCrypto.Name = "CryptoEnable";
            enableCrypto.Checked = Main.CryptoEnable;

            DateTimePicker cryptoTimeStart = new DateTimePicker();
            cryptoTimeStart.Top = 90;
            cryptoTimeStart.Left = 500;
            cryptoTimeStart.Width = 100;
            cryptoTimeStart.Name = "CryptoTimeStart";
            cryptoTimeStart.Format = DateTimePickerFormat.Time;
            cryptoTimeStart.Value = Main.CryptoTimeStart;
            cryptoTimeStart.ShowUpDown = true;

            DateTimePicker cryptoTimeEnd = new DateTimePicker();
            cryptoTimeEnd.Top = 90;
            cryptoTimeEnd.Left = 650;
            cryptoTimeEnd.Width = 100;
            cryptoTimeEnd.Name = "CryptoTimeEnd";
            cryptoTimeEnd.Format = DateTimePickerFormat.Time;
            cryptoTimeEnd.Value = Main.CryptoTimeEnd;
            cryptoTimeEnd.ShowUpDown = true;

            Label portNyseLabel = new Label();
            portNyseLabel.Text = "Volume NYSE, USD";
            portNyseLabel.Top = 130;
            portNyseLabel.Left = 10;
            portNyseLabel.Width = 200;

            TextBox portNyseValue = new TextBox();
            portNyseValue.Top = 130;
            portNyseValue.Left = 250;
            portNyseValue.Width = 100;
            portNyseValue.Name = "NyseVolume";
            portNyseValue.Text = Main.NyseVolumeDeal.ToString();
            portNyseValue.KeyPress += Main.OnlyDigits_Click;
            // The NYSE volume is read-only here, yet its text is still read and saved, so it
            // round-trips the value loaded from the file.
            portNyseValue.ReadOnly= true;

            Label tkLabel = new Label();
            tkLabel.Text = "Access Token";
            tkLabel.Top = 170;
            tkLabel.Left = 10;
            tkLabel.Width = 200;

            TextBox tkValue = new TextBox();
            tkValue.Top = 170;
            tkValue.Left = 250;
            tkValue.Width = 300;
            tkValue.Name = "Token";
            tkValue.Text = Main.Token;

            Label tLabel = new Label();
            tLabel.Text = "Telegram Id";
            tLabel.Top = 210;
            tLabel.Left = 10;
            tLabel.Width = 200;

            TextBox tValue = new TextBox();
            tValue.Top = 210;
            tValue.Left = 250;
            tValue.Width = 300;
            tValue.Name = "TelegramId";
            tValue.Text = Main.TelegramId;

            Label rsLabel = new Label();
            rsLabel.Text = "Risk Control";
            rsLabel.Top = 250;
            rsLabel.Left = 10;
            rsLabel.Width = 200;

            // Risk Control is a checkbox named RiskControl, so its Checked state goes straight
            // into Main.RiskControl on save.
            CheckBox rsValue = new CheckBox();
            rsValue.Top = 250;
            rsValue.Left = 250;
            rsValue.Name = "RiskControl";
            rsValue.Checked = Main.RiskControl;

            Button sendBtn = new Button();
            sendBtn.Text = "Save";
            sendBtn.Width = 200;
            sendBtn.Height = 30;
            sendBtn.Top = 350;
            sendBtn.Left = 10;
            // Clicking Save runs the handler, which reads this form's controls, saves them and
            // closes the form.
            sendBtn.Click += new EventHandler(TradingSettingsSave_Click);
            // Every control is added directly to the form's Controls, because the Controls[name]
            // indexer used by the handler searches only direct children, not nested containers.
            settingsForm.Controls.Add(portMoexLabel);//окно Trading настройки
            settingsForm.Controls.Add(portMoexValue);
            settingsForm.Controls.Add(moexTimeStart);
            settingsForm.Controls.Add(moexTimeEnd);
            settingsForm.Controls.Add(portFuturesLabel);
            settingsForm.Controls.Add(portFuturesValue);
            settingsForm.Controls.Add(futuresTimeStart);
            settingsForm.Controls.Add(futuresTimeEnd);
            settingsForm.Controls.Add(portCryptoLabel);
            settingsForm.Controls.Add(portCryptoValue);
            settingsForm.Controls.Add(cryptoTimeStart);
            settingsForm.Controls.Add(cryptoTimeEnd);
            settingsForm.Controls.Add(portNyseLabel);
            settingsForm.Controls.Add(portNyseValue);
            settingsForm.Controls.Add(enableMoex);
            settingsForm.Controls.Add(enableFutures);
            settingsForm.Controls.Add(enableCrypto);
            settingsForm.Controls.Add(tkLabel);
            settingsForm.Controls.Add(tkValue);
            settingsForm.Controls.Add(tLabel);
            settingsForm.Controls.Add(tValue);
            settingsForm.Controls.Add(rsLabel);
            settingsForm.Controls.Add(rsValue);
            settingsForm.Controls.Add(sendBtn);
            // ShowDialog blocks until the form closes; Save calls Close, and closing the window
            // any other way returns without saving. The form is disposed here, after the dialog
            // ends.
            settingsForm.ShowDialog();
            settingsForm.Dispose();
        }

        /// <summary>
        /// All values are read from the controls first; then one using block writes the file and
        /// updates Main, so Main changes only if File.CreateText succeeded.
        /// </summary>
        public static void TradingSettingsSave_Click(object sender, EventArgs e) //Сохраняем параметры Trading.
        {
            // The `as` casts depend on controls with these exact names and types existing on the
            // form built by TradingSettings.
            string moexVolume =
                (settingsForm.Controls["MoexVolume"] as TextBox).Text;
            string futuresVolume =
                (settingsForm.Controls["FuturesVolume"] as TextBox).Text;
            string cryptoVolume =
                (settingsForm.Controls["CryptoVolume"] as TextBox).Text;
            string nyseVolume =
                (settingsForm.Controls["NyseVolume"] as TextBox).Text;

            string token =
                (settingsForm.Controls["Token"] as TextBox).Text;
            string telegramid =
                (settingsForm.Controls["TelegramId"] as TextBox).Text;

            bool rsValue =
                (settingsForm.Controls["RiskControl"] as CheckBox).Checked;

            bool enableMoex =
                (settingsForm.Controls["MoexEnable"] as CheckBox).Checked;
            bool enableFutures =
                (settingsForm.Controls["FuturesEnable"] as CheckBox).Checked;
            bool enableCrypto =
                (settingsForm.Controls["CryptoEnable"] as CheckBox).Checked;

            DateTime moexTimeStart =
                (settingsForm.Controls["MoexTimeStart"] as DateTimePicker).Value;
            DateTime moexTimeEnd =
                (settingsForm.Controls["MoexTimeEnd"] as DateTimePicker).Value;
            DateTime futuresTimeStart =
                (settingsForm.Controls["FuturesTimeStart"] as DateTimePicker).Value;
            DateTime futuresTimeEnd =
                (settingsForm.Controls["FuturesTimeEnd"] as DateTimePicker).Value;
            DateTime cryptoTimeStart =
                (settingsForm.Controls["CryptoTimeStart"] as DateTimePicker).Value;
            DateTime cryptoTimeEnd =
                (settingsForm.Controls["CryptoTimeEnd"] as DateTimePicker).Value;

            // File.CreateText truncates any existing file, so the whole object is rewritten on
            // every save, including the read-only NYSE value.
            using (StreamWriter sw = File.CreateText(SettingsPath + "\\settings.velbelio"))
            {
                TradingSettings tradingSettings = new TradingSettings();
                tradingSettings.MoexVolume = moexVolume;
                tradingSettings.FuturesVolume = futuresVolume;
                tradingSettings.CryptoVolume = cryptoVolume;
                tradingSettings.NyseVolume = nyseVolume;
                tradingSettings.CryptoEnable = enableCrypto;
                tradingSettings.MoexEnable = enableMoex;
                tradingSettings.FuturesEnable = enableFutures;
                tradingSettings.MoexTimeStart = moexTimeStart;
                tradingSettings.MoexTimeEnd = moexTimeEnd;
                tradingSettings.FuturesTimeStart = futuresTimeStart;
                tradingSettings.FuturesTimeEnd = futuresTimeEnd;
                tradingSettings.CryptoTimeStart = cryptoTimeStart;
                tradingSettings.CryptoTimeEnd = cryptoTimeEnd;
                tradingSettings.Token = token;
                tradingSettings.TelegramId = telegramid;
                tradingSettings.RiskControl = rsValue;
                // The volumes are stored as the raw text from the boxes, not as numbers;
                // LoadSettings parses them again.
                sw.WriteLine(JsonConvert.SerializeObject(tradingSettings));

                // As in LoadSettings, an unparsable volume becomes 0 in Main, while the file keeps
                // the raw text, which will again parse to 0 at the next load.
                double.TryParse(moexVolume, out Main.MoexVolumeDeal);
                double.TryParse(futuresVolume, out Main.FuturesVolumeDeal);
                double.TryParse(cryptoVolume, out Main.CryptoVolumeDeal);
                double.TryParse(nyseVolume, out Main.NyseVolumeDeal);
                Main.CryptoEnable = enableCrypto;
                Main.MoexEnable = enableMoex;
                Main.FuturesEnable = enableFutures;
                Main.MoexTimeStart = moexTimeStart;
                Main.MoexTimeEnd = moexTimeEnd;
                Main.FuturesTimeStart = futuresTimeStart;
                Main.FuturesTimeEnd = futuresTimeEnd;
                Main.CryptoTimeStart = cryptoTimeStart;
                Main.CryptoTimeEnd = cryptoTimeEnd;
                Main.Token = token;
                Main.TelegramId = telegramid;
                Main.RiskControl = rsValue;
            }

            // Closing ends the ShowDialog call in TradingSettings, which then disposes the form.
            settingsForm.Close();
        }

        //окно настроек QUIK
        public static void QuikSettings()
        {
            // Builds the Quik dialog the same way as TradingSettings; the input names MoexKey,
            // MoexClientKey, FuturesKey, AutoConnect and Lots are the keys QuikSettingsSave_Click
            // reads.
            settingsForm = new Form();
            settingsForm.Text = "Settings Quik";
            settingsForm.SetBounds(10, 10, 700, 600);
            settingsForm.Icon = new Icon(SystemIcons.Hand, 40, 40);


            Label titleLabel = new Label();
            titleLabel.Text = "Account STOCKS";
            titleLabel.Top = 10;
            titleLabel.Left = 10;
            titleLabel.Width = 250;

            TextBox moexValue = new TextBox();
            moexValue.Top = 10;
            moexValue.Left = 300;
            moexValue.Width = 350;
            moexValue.Name = "MoexKey";
            moexValue.Text = Main.QuikMoexKey;

            Label moexClientLabel = new Label();
            moexClientLabel.Text = "Client code STOCKS";
            moexClientLabel.Top = 50;
            moexClientLabel.Left = 10;
            moexClientLabel.Width = 250;

            TextBox moexClientValue = new TextBox();
            moexClientValue.Top = 50;
            moexClientValue.Left = 300;
            moexClientValue.Width = 350;
            moexClientValue.Name = "MoexClientKey";
            moexClientValue.Text = Main.QuikMoexClientKey;

            Label futuresLabel = new Label();
            futuresLabel.Text = "Client code FUTURES";
            futuresLabel.Top = 90;
            futuresLabel.Left = 10;
            futuresLabel.Width = 250;

            TextBox futuresValue = new TextBox();
            futuresValue.Top = 90;
            futuresValue.Left = 300;
            futuresValue.Width = 350;
            futuresValue.Name = "FuturesKey";
            futuresValue.Text = Main.QuikFuturesKey;

            Label autoconnectLabel = new Label();
            autoconnectLabel.Text = "Autoconnect";
            autoconnectLabel.Top = 130;
            autoconnectLabel.Left = 10;
            autoconnectLabel.Width = 150;

            CheckBox autoconnectValue = new CheckBox();
            autoconnectValue.Top = 130;
            autoconnectValue.Left = 300;
            autoconnectValue.Name = "AutoConnect";
            autoconnectValue.Checked = Main.QuikAutoConnect;

            Label lotsLabel = new Label();
            lotsLabel.Text = "Positions in LOTS";
            lotsLabel.Top = 170;
            lotsLabel.Left = 10;
            lotsLabel.Width = 250;

            // Lots is a checkbox, so Main.QuikLots is a boolean mode switch, not a lot count.
            CheckBox lotsValue = new CheckBox();
            lotsValue.Top = 170;
            lotsValue.Left = 300;
            lotsValue.Name = "Lots";
            lotsValue.Checked = Main.QuikLots;

            Button sendBtn = new Button();
            sendBtn.Text = "Save";
            sendBtn.Width = 300;
            sendBtn.Height = 30;
            sendBtn.Top = 210;
            sendBtn.Left = 10;
            // The button's handler saves quik.velbelio and closes this form.
            sendBtn.Click += new EventHandler(QuikSettingsSave_Click);
            settingsForm.Controls.Add(titleLabel);
            settingsForm.Controls.Add(moexValue);
            settingsForm.Controls.Add(moexClientLabel);
            settingsForm.Controls.Add(moexClientValue);
            settingsForm.Controls.Add(futuresLabel);
            settingsForm.Controls.Add(futuresValue);
            settingsForm.Controls.Add(autoconnectLabel);
            settingsForm.Controls.Add(autoconnectValue);
            settingsForm.Controls.Add(lotsLabel);
            settingsForm.Controls.Add(lotsValue);
            settingsForm.Controls.Add(sendBtn);
            settingsForm.ShowDialog();
            settingsForm.Dispose();
        }

        // сохраняем quik

        public static void QuikSettingsSave_Click(object sender, EventArgs e)
        {
            // Reads all five inputs before the file is opened, so a missing control throws before
            // anything is overwritten.
            string moexKeyValue =
                (settingsForm.Controls["MoexKey"] as TextBox).Text;
            string moexClientKeyValue =
                (settingsForm.Controls["MoexClientKey"] as TextBox).Text;
            string futuresKeyValue =
                (settingsForm.Controls["FuturesKey"] as TextBox).Text;
            bool autoconnect =
                (settingsForm.Controls["AutoConnect"] as CheckBox).Checked;
            bool lots =
                (settingsForm.Controls["Lots"] as CheckBox).Checked;

            // Overwrites quik.velbelio entirely, and Main is updated inside the same using block,
            // right after the write.
            using (StreamWriter sw = File.CreateText(SettingsPath + "\\quik.velbelio"))
            {
                QuikSettings quikSettings = new QuikSettings();
                quikSettings.MoexKey = moexKeyValue;
                quikSettings.MoexClientKey = moexClientKeyValue;
                quikSettings.FuturesKey = futuresKeyValue;
                quikSettings.AutoConnect = autoconnect;
                quikSettings.Lots = lots;
                sw.WriteLine(JsonConvert.SerializeObject(quikSettings));

                Main.QuikMoexKey = moexKeyValue;
                Main.QuikMoexClientKey = moexClientKeyValue;
                Main.QuikFuturesKey = futuresKeyValue;
                Main.QuikAutoConnect = autoconnect;
                Main.QuikLots = lots;
            }

            settingsForm.Close();
        }

        //окно настроек Binance
        public static void BinanceSettings()
        {
            // Builds the Binance dialog; its control names PublicKey, PrivateKey and AutoConnect
            // must match what BinanceSettingsSave_Click looks up.
            settingsForm = new Form();
            settingsForm.Text = "Settings Binance";
            settingsForm.SetBounds(10, 10, 500, 400);
            settingsForm.Icon = new Icon(SystemIcons.Hand, 40, 40);


            Label pbLabel = new Label();
            pbLabel.Text = "Public";
            pbLabel.Top = 10;
            pbLabel.Left = 10;
            pbLabel.Width = 50;

            TextBox pbValue = new TextBox();
            pbValue.Top = 10;
            pbValue.Left = 100;
            pbValue.Width = 350;
            pbValue.Name = "PublicKey";
            pbValue.Text = Main.BinancePublicKey;

            Label prLabel = new Label();
            prLabel.Text = "Private";
            prLabel.Top = 50;
            prLabel.Left = 10;
            prLabel.Width = 70;

            TextBox prValue = new TextBox();
            prValue.Top = 50;
            prValue.Left = 100;
            prValue.Width = 350;
            // PasswordChar only masks what is displayed; Text holds the real key and is what gets
            // saved.
            prValue.PasswordChar = '*';
            prValue.Name = "PrivateKey";
            prValue.Text = Main.BinancePrivateKey;

            Label autoconnectLabel = new Label();
            autoconnectLabel.Text = "Autoconnect";
            autoconnectLabel.Top = 90;
            autoconnectLabel.Left = 10;
            autoconnectLabel.Width = 150;

            // The name AutoConnect is also used in the Quik dialog, which is fine because each
            // dialog has its own form and each handler searches only the form that settingsForm
            // currently holds.
            CheckBox autoconnectValue = new CheckBox();
            autoconnectValue.Top = 90;
            autoconnectValue.Left = 200;
            autoconnectValue.Name = "AutoConnect";
            autoconnectValue.Checked = Main.BinanceAutoConnect;

            Button sendBtn = new Button();
            sendBtn.Text = "Save";
            sendBtn.Width = 200;
            sendBtn.Height = 30;
            sendBtn.Top = 130;
            sendBtn.Left = 10;
            sendBtn.Click += new EventHandler(BinanceSettingsSave_Click);
            settingsForm.Controls.Add(pbLabel);
            settingsForm.Controls.Add(pbValue);
            settingsForm.Controls.Add(prLabel);
            settingsForm.Controls.Add(prValue);
            settingsForm.Controls.Add(autoconnectLabel);
            settingsForm.Controls.Add(autoconnectValue);
            settingsForm.Controls.Add(sendBtn);
            settingsForm.ShowDialog();
            settingsForm.Dispose();
        }

        // сохраняем binance

        public static void BinanceSettingsSave_Click(object sender, EventArgs e)
        {
            // Reads both keys and the flag from the form, then rewrites binance.velbelio and
            // updates Main, the same pattern as the other two save handlers.
            string pbKey =
                (settingsForm.Controls["PublicKey"] as TextBox).Text;
            string prKey =
                (settingsForm.Controls["PrivateKey"] as TextBox).Text;
            bool autoconnect =
                (settingsForm.Controls["AutoConnect"] as CheckBox).Checked;

            using (StreamWriter sw = File.CreateText(SettingsPath + "\\binance.velbelio"))
            {
                BinanceSettings binanceSettings = new BinanceSettings();
                binanceSettings.PublicKey = pbKey;
                binanceSettings.PrivateKey = prKey;
                binanceSettings.AutoConnect = autoconnect;
                sw.WriteLine(JsonConvert.SerializeObject(binanceSettings));

                Main.BinancePublicKey = pbKey;
                Main.BinancePrivateKey = prKey;
                Main.BinanceAutoConnect = autoconnect;
            }

            settingsForm.Close();
        }

        /// <summary>
        /// Shows futures first and then stocks in one four-column grid on a single form, with a
        /// label row before each section and the Save button after the last full row.
        /// </summary>
        public static void MoexList()
        {
            settingsForm = new Form();
            settingsForm.Text = "List MOEX";
            settingsForm.SetBounds(10, 10, 1000, 800);
            settingsForm.Icon = new Icon(SystemIcons.Question, 40, 40);

            Label FuturesLabel = new Label();
            FuturesLabel.Text = "Futures:";
            FuturesLabel.Top = 10;
            FuturesLabel.Left = 10;
            settingsForm.Controls.Add(FuturesLabel);

            // If LoadSettings never ran, the list comes straight from GetStocks without saved
            // check and lvg merged in.
            FuturesListCheck = FuturesListCheck == null ? DealsController.GetStocks("futures") : FuturesListCheck;

            var stockIndex = 0;
            int columns = 4;
            foreach (var stock in FuturesListCheck)
            {
                AddStockSettings(stock, stockIndex, columns);
                stockIndex++;
            }

            // Moves the index up to the start of the next row. With 6 futures: 6 + (4 - 2) = 8,
            // row 2. When the count is already a multiple of 4, for example 8, it adds a whole
            // row: 8 + 4 = 12. With no futures it gives 4.
            stockIndex += columns - (stockIndex % columns);

            Label StocksLabel = new Label();
            StocksLabel.Text = "Stocks:";
            // Same row formula as AddStockSettings: index 8 gives row 2, so Top is 50 + 2 * 40 =
            // 130.
            StocksLabel.Top = 50 + (int)(Math.Floor((decimal)stockIndex / columns)) * 40;
            StocksLabel.Left = 10;
            settingsForm.Controls.Add(StocksLabel);
            // Adding one full row keeps the "Stocks:" label alone on its row; with index 8 the
            // label is at Top 130 and stocks start at index 12, Top 170.
            stockIndex += columns;

            // Same lazy fallback as for the futures list.
            MoexListCheck = MoexListCheck == null ? DealsController.GetStocks("stock") : MoexListCheck;

            foreach (var stock in MoexListCheck)
            {
                AddStockSettings(stock, stockIndex, columns);
                stockIndex++;
            }

            stockIndex += columns - (stockIndex % columns);

            var sendBtn = new Button();
            sendBtn.Text = "Save";
            // The button takes the next free row after the stocks, computed like the labels.
            sendBtn.Top = 50 + (int)(Math.Floor((decimal)stockIndex / columns)) * 40;
            sendBtn.Left = 10;
            sendBtn.Width = 200;
            sendBtn.Height = 30;
            sendBtn.Click += new EventHandler(MoexListSave_Click);
            settingsForm.Controls.Add(sendBtn);

            settingsForm.ShowDialog();
            settingsForm.Dispose();
        }

        /// <summary>
        /// Each instrument's checkbox is found by its codeTS and its leverage box by codeTS +
        /// "_lvg". Controls[name] returns the first match, so codeTS values must be unique across
        /// both lists on this form for each row to read its own inputs.
        /// </summary>
        public static void MoexListSave_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < FuturesListCheck.Count; i++)
            {
                CheckBox item = (settingsForm.Controls[FuturesListCheck[i].codeTS] as CheckBox);
                TextBox lvg = (settingsForm.Controls[FuturesListCheck[i].codeTS + "_lvg"] as TextBox);
                FuturesListCheck[i].check = item.Checked;
                // Text that does not parse becomes 100; there is no 300 cap here, since capping
                // happens only when LoadSettings reads the file.
                FuturesListCheck[i].lvg = double.TryParse(lvg.Text, out double value) ? value : 100;
            }

            // The futures file is written before the stock list is read from the form, so an
            // exception in the second loop leaves futures saved and stocks not.
            using (StreamWriter sw = File.CreateText(SettingsPath + "\\futureslist.velbelio"))
            {
                sw.WriteLine(JsonConvert.SerializeObject(FuturesListCheck));
            }

            for (int i = 0; i < MoexListCheck.Count; i++)
            {
                CheckBox item = (settingsForm.Controls[MoexListCheck[i].codeTS] as CheckBox);
                TextBox lvg = (settingsForm.Controls[MoexListCheck[i].codeTS + "_lvg"] as TextBox);
                MoexListCheck[i].check = item.Checked;
                MoexListCheck[i].lvg = double.TryParse(lvg.Text, out double value) ? value : 100;
            }

            // The full merged list, including instruments left unchecked, is written so every
            // codeTS keeps its leverage.
            using (StreamWriter sw = File.CreateText(SettingsPath + "\\moexlist.velbelio"))
            {
                sw.WriteLine(JsonConvert.SerializeObject(MoexListCheck));
            }

            settingsForm.Close();
        }

        /// <summary>
        /// The crypto-only version of MoexList: one section with the same grid, row rounding and
        /// Save button placement.
        /// </summary>
        public static void CryptoList()
        {
            settingsForm = new Form();
            settingsForm.Text = "List CRYPTO";
            settingsForm.SetBounds(10, 10, 1000, 800);
            settingsForm.Icon = new Icon(SystemIcons.Question, 40, 40);

            Label StocksLabel = new Label();
            StocksLabel.Text = "Cryptos:";
            StocksLabel.Top = 10;
            StocksLabel.Left = 10;
            settingsForm.Controls.Add(StocksLabel);

            // If LoadSettings has not filled it, the list comes from GetStocks with default check
            // and lvg values.
            CryptoListCheck = CryptoListCheck == null ? DealsController.GetStocks("crypto") : CryptoListCheck;

            var stockIndex = 0;
            int columns = 4;
            foreach (var stock in CryptoListCheck)
            {
                AddStockSettings(stock, stockIndex, columns);
                stockIndex++;
            }

            // Rounds up to the next row as in MoexList; for example 10 cryptos give 10 + 2 = 12,
            // so the button sits at row 3, Top 170.
            stockIndex += columns - (stockIndex % columns);

            var sendBtn = new Button();
            sendBtn.Text = "Save";
            sendBtn.Top = 50 + (int)(Math.Floor((decimal)stockIndex / columns)) * 40;
            sendBtn.Left = 10;
            sendBtn.Width = 200;
            sendBtn.Height = 30;
            sendBtn.Click += new EventHandler(CryptoListSave_Click);
            settingsForm.Controls.Add(sendBtn);

            settingsForm.ShowDialog();
            settingsForm.Dispose();
        }

        /// <summary>
        /// Same lookup and parsing as MoexListSave_Click, for cryptolist.velbelio only; unparsable
        /// leverage becomes 100.
        /// </summary>
        public static void CryptoListSave_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < CryptoListCheck.Count; i++)
            {
                CheckBox item = (settingsForm.Controls[CryptoListCheck[i].codeTS] as CheckBox);
                TextBox lvg = (settingsForm.Controls[CryptoListCheck[i].codeTS + "_lvg"] as TextBox);
                CryptoListCheck[i].check = item.Checked;
                CryptoListCheck[i].lvg = double.TryParse(lvg.Text, out double value) ? value : 100;
            }

            using (StreamWriter sw = File.CreateText(SettingsPath + "\\cryptolist.velbelio"))
            {
                sw.WriteLine(JsonConvert.SerializeObject(CryptoListCheck));
            }

            settingsForm.Close();
        }

        /// <summary>
        /// Lays out item i in a grid with the given column count: row i / columns is 40 pixels tall
        /// from Top 50, and column i % columns is 250 pixels wide. For i = 5 and 4 columns: row 1,
        /// column 1, so Top 90, label Left 260, checkbox Left 350, leverage box Left 400. Controls
        /// are added to the current settingsForm.
        /// </summary>
        public static void AddStockSettings(Stocks stock, int i, int columns)
        {
            Label StockLabel = new Label();
            StockLabel.Text = stock.codeTS;
            StockLabel.Top = 50 + (int)(Math.Floor((decimal)i / columns)) * 40;
            StockLabel.Left = 10 + 250 * (i % columns);
            StockLabel.Width = 80;

            CheckBox StockValue = new CheckBox();
            StockValue.Top = 50 + (int)(Math.Floor((decimal)i / columns)) * 40;
            StockValue.Left = 100 + 250 * (i % columns);
            // The checkbox's Name is the raw codeTS, the key the save handlers use to find it.
            StockValue.Name = stock.codeTS;
            StockValue.Width = 50;
            StockValue.Checked = stock.check;

            TextBox lvgValue = new TextBox();
            lvgValue.Top = 50 + (int)(Math.Floor((decimal)i / columns)) * 40;
            lvgValue.Left = 150 + 250 * (i % columns);
            // The "_lvg" suffix separates the leverage box from the checkbox of the same
            // instrument on the same form.
            lvgValue.Name = stock.codeTS + "_lvg";
            lvgValue.Width = 70;
            // Shows leverage with current-culture formatting, which the save handler's
            // double.TryParse reads back in the same culture.
            lvgValue.Text = stock.lvg.ToString();
            lvgValue.KeyPress += Main.OnlyDigits_Click;

            settingsForm.Controls.Add(StockLabel);
            settingsForm.Controls.Add(StockValue);
            settingsForm.Controls.Add(lvgValue);

        }

        /// <summary>
        /// CheckPath creates the folder and an empty file if needed. An empty file deserializes to
        /// null, which becomes an empty list, so OffBots is not left null on a first run; malformed
        /// JSON is swallowed and OffBots keeps its previous value.
        /// </summary>
        public static void LoadOffBots()
        {
            using (StreamReader reader = new StreamReader(CheckPath(SettingsPath, "offbots.velbelio")))
            {
                try
                {
                    var botlist = JsonConvert.DeserializeObject<List<string>>(reader.ReadToEnd());
                    DealsController.OffBots = botlist == null ? new List<string>() : botlist;
                    reader.Close();
                }
                catch (Exception e)
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Rewrites the whole file from DealsController.OffBots, after CheckPath has made sure the
        /// folder exists.
        /// </summary>
        public static void SaveOffBots()
        {
            using (StreamWriter sw = File.CreateText(CheckPath(SettingsPath, "offbots.velbelio")))
            {
                sw.WriteLine(JsonConvert.SerializeObject(DealsController.OffBots));
            }
        }

        /// <summary>
        /// Makes sure the directory and file exist, then returns the file path joined with a
        /// backslash. It creates nothing if both are already there, so calling it before every read
        /// or write is harmless.
        /// </summary>
        public static string CheckPath(string dir, string fileName)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            string path = dir + "\\" + fileName;
            if (!File.Exists(path))
            {
                // The writer is disposed at once so the file handle is released before the caller
                // opens the same path.
                using (File.CreateText(path))
                {
                }
            }
            return path;
        }
    }
}
