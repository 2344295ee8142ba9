/*
 * Builds the tray icon's context menu and, as a side effect of building it, starts the app's
 * background services. Create wires each menu item to a handler on this instance. It then launches
 * three background tasks: a UDP log listener, a websocket server and the agent reconnect loop.
 * Only if the config names a printer does it also start the remote printer, MSU and broadcast
 * services. The handlers run device tests through the UtcPrinter singleton, toggle debug-mode
 * registry values and then offer a restart, or open modal settings dialogs. The UDP listener
 * writes into the same WindowLogger that the log menu item displays.
 */
namespace SystemTrayApp
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using P11dll;
    using SystemTrayApp.src;
    using System;
    using System.Dynamic;
    using System.Windows.Forms;
    using System.Threading.Tasks;
    using System.Text;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using ng2app;
    using Microsoft.Win32;
    using Utilities;
    using Config = ng2app.Config;
    using log4net;

    /// <summary>
    /// Each menu item's Click delegate references this instance, so the instance stays alive as
    /// long as the menu returned by Create.
    /// </summary>
    class ContextMenus
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(ContextMenus));

        /// <summary>
        /// Re-entry guards for the dialog handlers. Each is set while its dialog is open and
        /// cleared after the modal call returns, so a click during that time does nothing.
        /// isAboutLoaded is shared by both About items, so only one of the two boxes can be open at
        /// a time.
        /// </summary>
        internal Boolean isAboutLoaded = false;
        internal Boolean isShowLogLoaded = false;
        internal Boolean isShowDeviceSettingsLoaded = false;

        /// <summary>
        /// Shared with the UDP listener thread, which appends received text to it;
        /// ShowExecuteLog_Click displays it.
        /// </summary>
        internal WindowLogger log = new WindowLogger();
        public StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Used only to read the library version shown by the DLL About item.
        /// </summary>
        private P11dll.PKCS11Wrapper lib = new P11dll.PKCS11Wrapper();

        /// <summary>
        /// Items are added in display order, so reordering the Add calls reorders the menu.
        /// Everything after the Exit item starts services rather than building UI.
        /// </summary>
        public ContextMenuStrip Create()
        {
            // Add the default menu options.
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem item;
            ToolStripSeparator sep;

            // windows log
            item = new ToolStripMenuItem();
            item.Text = "顯示執行紀錄";
            item.Click += new EventHandler(ShowExecuteLog_Click);
            item.Image = Properties.Resources.Explorer;
            menu.Items.Add(item);
            log.BuildLayout();

            sep = new ToolStripSeparator();
            menu.Items.Add(sep);

            item = new ToolStripMenuItem();
            item.Text = "About TWCA DLL";
            item.Click += new EventHandler(AboutTWCA_DLL_Click);
            item.Image = Properties.Resources.About;
            menu.Items.Add(item);

            item = new ToolStripMenuItem();
            item.Text = "設定記錄簽章log";
            item.Click += new EventHandler(SwitchOnTWCA_DLL_Click);
            item.Image = Properties.Resources.About;
            menu.Items.Add(item);

            item = new ToolStripMenuItem();
            item.Text = "關閉記錄簽章log";
            item.Click += new EventHandler(SwitchOffTWCA_DLL_Click);
            item.Image = Properties.Resources.About;
            menu.Items.Add(item);

            ////// Settings
            sep = new ToolStripSeparator();
            menu.Items.Add(sep);
            item = new ToolStripMenuItem();
            item.Text = "設定存摺印錄/磁刷機";
            item.Click += new EventHandler(ShowDeviceSettings_Click);
            item.Image = Properties.Resources.Cog;
            menu.Items.Add(item);


            // get
            sep = new ToolStripSeparator();
            menu.Items.Add(sep);
            item = new ToolStripMenuItem();
            item.Text = "存摺印錄機/磁刷機連通測試";
            item.Click += new EventHandler(Device_PrinterMsu_IsConnect_Verification);
            item.Image = Properties.Resources.connect;
            menu.Items.Add(item);

            // MSRE
            sep = new ToolStripSeparator();
            menu.Items.Add(sep);

            item = new ToolStripMenuItem();
            item.Text = "測試-磁刷機-寫入磁條";
            item.Click += new EventHandler(MSRE_Write_Verification);
            item.Image = Properties.Resources.Testcase;
            menu.Items.Add(item);

            item = new ToolStripMenuItem();
            item.Text = "測試-磁刷機-讀取磁條";
            item.Click += new EventHandler(MSRE_Read_Verification);
            item.Image = Properties.Resources.Testcase;
            menu.Items.Add(item);


            // printer
            item = new ToolStripMenuItem();
            item.Text = "測試-存摺印錄機";
            item.Click += new EventHandler(Device_Printer_Verification);
            item.Image = Properties.Resources.Testcase;
            menu.Items.Add(item);

            item = new ToolStripMenuItem();
            item.Text = "測試-存摺封面";
            item.Click += new EventHandler(Device_Printer_Pbkcover_Verification);
            item.Image = Properties.Resources.Testcase;
            menu.Items.Add(item);

            item = new ToolStripMenuItem();
            item.Text = "測試-連續印表機";
            item.Click += new EventHandler(Device_Printer_Verification_WindowsPrinter);
            item.Image = Properties.Resources.Testcase;
            menu.Items.Add(item);

            sep = new ToolStripSeparator();
            menu.Items.Add(sep);
            item = new ToolStripMenuItem();
            item.Text = "各項設定";
            item.Click += new EventHandler(Update_Custom_Settings);
            item.Image = Properties.Resources.Cog;
            menu.Items.Add(item);



            sep = new ToolStripSeparator();
            menu.Items.Add(sep);

            // about
            item = new ToolStripMenuItem();
            item.Text = "About";
            item.Click += new EventHandler(About_Click);
            item.Image = Properties.Resources.About;
            menu.Items.Add(item);


           

            sep = new ToolStripSeparator();
            menu.Items.Add(sep);

            // exit
            item = new ToolStripMenuItem();
            item.Text = "Exit";
            item.Click += new EventHandler(Exit_Click);
            item.Image = Properties.Resources.Exit;
            menu.Items.Add(item);

            //收udp 訊息

            Task.Factory.StartNew(() =>
            {
                // The listener task has no other observer, so an exception ends it and would go
                // unseen without this log entry. For example, the UdpClient constructor throws a
                // SocketException if port 10000 cannot be bound.
                try
                {
                    UDPListen();
                }
                catch (Exception e)
                {
                    logger.Error("UDPListen", e);
                }
            });

            //當開啟 Websocket，client 端會依照設定檔進行對應 Device 的連線動作。
            Task.Factory.StartNew(() =>
            {
                 var server = new StaWebsocketServer();
                 server.startServer();
            });

            //啟用 Agent 並連線管理伺服器 (無回應時每 2 秒重試)
            Task.Factory.StartNew(() =>
            {
                Ng2Agent.reconnect();
            });


            // The remote services at the end start only when a non-empty printerName is read. An
            // empty value or any read failure writes default device settings and returns the menu
            // without starting them in this run.
            String printerName = "";
            try
            {
                printerName = Config.getConfig()["printerName"];
                if ("".Equals(printerName))
                {
                    FlexibleMessageBox.Show("存摺印錄機及磁刷機尚未設定,已套用預設值", "Error", MessageBoxButtons.OK);
                    Config.initDeviceConfigContent();
                    return menu;
                }
            }
            catch (Exception e)
            {
                FlexibleMessageBox.Show("讀取設定檔發生異常，已套用預設值，請查看LOG訊息", "Error", MessageBoxButtons.OK);
                logger.Error(e);
                Config.initDeviceConfigContent();
                return menu;
            }


            // UTCService
            TorleRio.RemoteServer.startPrinterService();
            TorleRio.RemoteServer.startMsuService();
            TorleRio.RemoteServer.startBroadcastService();
            return menu;
        }

        /// <summary>
        /// Shows a small modal prompt and returns the typed text. If the box is closed any other
        /// way than OK, such as the title-bar close button, it returns an empty string instead.
        /// </summary>
        public static String ShowDialog(string text, string caption)
        {
            Form prompt = new Form()
            {
                Width = 500,
                Height = 150,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                Text = caption,
                StartPosition = FormStartPosition.CenterScreen
            };
            Label textLabel = new Label() { Left = 50, Top = 20, Text = text };
            TextBox textBox = new TextBox() { Left = 50, Top = 50, Width = 400 };
            // DialogResult.OK on the button is what makes ShowDialog return OK. AcceptButton lets
            // Enter act the same way.
            Button confirmation = new Button() { Text = "Ok", Left = 350, Width = 100, Top = 70, DialogResult = DialogResult.OK };
            confirmation.Click += (sender, e) => { prompt.Close(); };
            prompt.Controls.Add(textBox);
            prompt.Controls.Add(confirmation);
            prompt.Controls.Add(textLabel);
            prompt.AcceptButton = confirmation;

            return prompt.ShowDialog() == DialogResult.OK ? textBox.Text : "";
        }

        private void AboutTWCA_DLL_Click(object sender, EventArgs e)
        {
            // The version is read before the re-entry check, so the library is queried even on a
            // click that opens no box.
            String versionString = lib.GetVersion();
            if (!isAboutLoaded)
            {
                isAboutLoaded = true;
                DialogResult result = FlexibleMessageBox.Show("\n範例企業\neSMART 平台 \nTWCA DLL 版號: " + versionString,
                    "About", MessageBoxButtons.OK);

                isAboutLoaded = false;
            }
        }

        private void SwitchOnTWCA_DLL_Click(object sender, EventArgs e)
        {
            // The key is opened writable and created if absent, so the first use on a new profile
            // still works. The finally block closes it even if a SetValue throws.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\TWCA", true);
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey(@"Software\TWCA");
            }
            try
            {
                key.SetValue("Pkcs11ATLDebugMode", 1, RegistryValueKind.DWord);
                key.SetValue("CapiATLDebugMode", 1, RegistryValueKind.DWord);
            }
            finally
            {
                key.Close();
            }
            // The prompt states that a restart is needed for the change to take effect.
            confirmRestart();
        }

        private void SwitchOffTWCA_DLL_Click(object sender, EventArgs e)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\TWCA", true);
            if (key != null)
            {
                try
                {
                    // DeleteValue throws ArgumentException for a missing value. If the first value
                    // is absent, the second is not attempted, and the error is only logged.
                    key.DeleteValue("Pkcs11ATLDebugMode");
                    key.DeleteValue("CapiATLDebugMode");
                }
                catch(ArgumentException ex)
                {
                    logger.Error("刪除機碼發生錯誤",ex);
                } finally
                {
                    key.Close();
                }
            }
            // Runs even when the key did not exist and nothing was changed.
            confirmRestart();
        }

        /// <summary>
        /// Used by both log-switch handlers. Answering No leaves the registry values as written and
        /// keeps this process running.
        /// </summary>
        private static void confirmRestart()
        {
            DialogResult result = FlexibleMessageBox.Show("需要重新啟動才能生效，是否要重新啟動?",
                "About", MessageBoxButtons.YesNo);
            if (result == DialogResult.Yes)
            {
                Application.Restart();
                // The process ends here, as Exit ends it.
                Environment.Exit(0);
            }
        }

        private void UDPListen()
        {
            // Receive overwrites remote_point with each sender's address; Any and port 0 only mean
            // that any sender is accepted.
            IPEndPoint remote_point = new IPEndPoint(IPAddress.Any, 0);
            UdpClient newsock = new UdpClient(10000);
            // Loops for the life of the process on its background task. Each datagram is decoded
            // with the system default code page and appended, so the text accumulates across all
            // senders.
            while (true)
            {
                Byte[] data = newsock.Receive(ref remote_point);
                // 加到remote 的累積log內容只要show log會呼叫remote log.BuildLayout();
                log.logevent += Encoding.Default.GetString(data);
                log.log = log.logevent;
            }
        }

        internal void ShowExecuteLog_Click(object sender, EventArgs e)
        {            
                // 顯示歷史紀錄
                log.LogError(log.logext);

                if (!isShowLogLoaded)
                {
                    isShowLogLoaded = true;
                    // The flag is cleared as soon as LogErrorStart returns.
                    log.LogErrorStart();
                    isShowLogLoaded = false;
                }
        }

        internal void Explorer_Click(object sender, EventArgs e)
        {
        }
        internal void About_Click(object sender, EventArgs e)
        {
            // Uses the same flag as the DLL About item.
            if (!isAboutLoaded)
            {
                isAboutLoaded = true;

                DialogResult result = FlexibleMessageBox.Show("\n範例企業\neSMART 平台 \nDeviceApp 版號: " + Application.ProductVersion + "\n程式路徑: " + Application.StartupPath,
                    "About", MessageBoxButtons.OK);

                isAboutLoaded = false;
            }
        }

        internal void MSRE_Write_Verification(object sender, EventArgs e)
        {
            UtcPrinter utcPrinter = UtcPrinter.Instance();
            // The result is read as "code,message". A code of "0" means success; otherwise the
            // message is shown, or the whole string if there is no comma. For example, "5,ERR"
            // reports a failure with ERR, and a bare "0" reports success.
            String results = utcPrinter.writeMsrWithProgressBar("請刷測試存摺, 帳號[99990010000], 測試寫入磁條!", ":909090900010000=03","");
            string[] res = results.Split(',');
            String resultsShow = res.Length > 1 ? res[1] : res[0];
            if (res[0].Equals("0"))
            {
                results ="寫入磁條成功。";
            }
            else
            {
                results = "寫入磁條失敗。錯誤訊息:" + resultsShow;
            }
            DialogResult result = FlexibleMessageBox.Show("\n磁刷機寫入測試 \n" + results,
                "DeviceApp", MessageBoxButtons.OK);
        }

        internal void MSRE_Read_Verification(object sender, EventArgs e)
        {
            UtcPrinter utcPrinter = UtcPrinter.Instance();
            String resultRead = utcPrinter.readMsrWithProgressBar("請刷測試存摺, 測試磁條讀取!");
            // A null result is reported as a read failure rather than being split.
            if (resultRead == null)
            {
                resultRead = "讀取失敗。錯誤訊息 : NULL";
            }
            else
            {
                string[] res = resultRead.Split(',');
                // Only the field between the first and second comma is shown. For example, "0,A,B"
                // reports success with content [A].
                String resultsShow = res.Length > 1 ? res[1] : res[0];
                if (res[0].Equals("0"))
                {
                    resultRead = "讀取成功。內磁條內容 : [" + resultsShow + "]";
                }
                else
                {
                    resultRead = "讀取失敗。錯誤訊息 : " + resultsShow;
                }
            }


            DialogResult result = FlexibleMessageBox.Show("\n磁刷機讀取測試 \n" + resultRead,
             "DeviceApp", MessageBoxButtons.OK);
        }
        internal void Device_PrinterMsu_IsConnect_Verification(object sender, EventArgs e)
        {
            UtcPrinter printUTC = UtcPrinter.Instance();
            // Any result display is left to UtcPrinter.
            printUTC.testDeviceConnected(true);
        }

        /// <summary>
        /// Reads passbook-test.txt from the running executable's folder and prints it, passing
        /// false where the cover test passes true. Only the exact reply "0,OK" counts as success,
        /// so "0,ok" or "0" report failure. A missing file or any exception is logged and shown as
        /// a failed print.
        /// </summary>
        internal void Device_Printer_Verification(object sender, EventArgs e)
        {
            UtcPrinter utcPrinter = UtcPrinter.Instance();
            try
            {
                // Open the stream and read it back.  
                String exeFullPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;  //全路徑
                String exeFolder = System.IO.Path.GetDirectoryName(exeFullPath);  //路徑名稱
                

                StreamReader fileStream = new StreamReader(exeFolder + "/passbook-test.txt");
                
                String content = fileStream.ReadToEnd();
                fileStream.Close();
                String resultPrint = utcPrinter.printWithProgressBar("測試單據", content, false);

                // The comparison is exact and case-sensitive.
                if (resultPrint.Equals("0,OK"))
                {
                    resultPrint = "測試列印成功。";
                }
                else
                {
                    resultPrint = "測試列印失敗。";
                }

                DialogResult result = FlexibleMessageBox.Show(resultPrint,
                    "DeviceApp", MessageBoxButtons.OK);
            }
            catch (Exception ex)
            {
                logger.Error("passbook-test失敗", ex);
                FlexibleMessageBox.Show("測試列印失敗。", "DeviceApp", MessageBoxButtons.OK);
            }


        }

        /// <summary>
        /// Same flow as Device_Printer_Verification, but it reads passbook-cover-test.txt and
        /// passes true as the last print argument.
        /// </summary>
        internal void Device_Printer_Pbkcover_Verification(object sender, EventArgs e)
        {
            UtcPrinter utcPrinter = UtcPrinter.Instance();
            try
            {
                String exeFullPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;  //全路徑
                String exeFolder = System.IO.Path.GetDirectoryName(exeFullPath);  //路徑名稱

                // Open the stream and read it back.  
                StreamReader fileStream = new StreamReader(exeFolder + "/passbook-cover-test.txt");
                
                String content = fileStream.ReadToEnd();
                fileStream.Close();
                String resultPrint = utcPrinter.printWithProgressBar("測試存摺封面", content, true);

                if (resultPrint.Equals("0,OK"))
                {
                    resultPrint = "測試列印成功。";
                }
                else
                {
                    resultPrint = "測試列印失敗。";
                }

                DialogResult result = FlexibleMessageBox.Show(resultPrint,
                    "DeviceApp", MessageBoxButtons.OK);
            }
            catch (Exception ex)
            {
                logger.Error("passbook-cover-test失敗", ex);
                FlexibleMessageBox.Show("測試列印失敗。", "DeviceApp", MessageBoxButtons.OK);
            }


        }

        /// <summary>
        /// Unlike the passbook tests, the return value of printWindowsWithProgressBar is ignored.
        /// Only an exception produces a message here.
        /// </summary>
        internal void Device_Printer_Verification_WindowsPrinter(object sender, EventArgs e)
        {
            try
            {                
                UtcPrinter utcPrinter = UtcPrinter.Instance();                
                String exeFullPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;  //全路徑
                String exeFolder = System.IO.Path.GetDirectoryName(exeFullPath);  //路徑名稱

                StreamReader fileStream = new StreamReader(exeFolder + "/windows-test.txt");
               
                String content = fileStream.ReadToEnd();
                fileStream.Close();
               
                utcPrinter.printWindowsWithProgressBar("測試文件列印", content);

            }
            catch (Exception ex)
            {
                logger.Error("windows-test失敗", ex);
                FlexibleMessageBox.Show("測試列印失敗。", "DeviceApp", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Modal, with no re-entry flag; the menu is blocked until the form closes.
        /// </summary>
        internal void Update_Custom_Settings(object sender, EventArgs e)
        {
            FormCustomSetting subForm = new FormCustomSetting();
            subForm.StartPosition = FormStartPosition.CenterScreen;

            subForm.ShowDialog();

        }
        
        /// <summary>
        /// Environment.Exit raises ProcessExit, where ProcessIcon removes the tray icon on the UI
        /// thread.
        /// </summary>
        internal void Exit_Click(object sender, EventArgs e)
        {
            Environment.Exit(0);
        }

        /// <summary>
        /// Static equivalent of Exit_Click, usable without a ContextMenus instance.
        /// </summary>
        public static void endProcess()
        {
            Environment.Exit(0);
                    
        }


        /// <summary>
        /// After the modal settings form closes, any printer IP still equal to "..." is stored as
        /// an empty string before SaveFile writes the settings.
        /// </summary>
        internal void ShowDeviceSettings_Click(object sender, EventArgs e)
        {
            if (!isShowDeviceSettingsLoaded)
            {
                isShowDeviceSettingsLoaded = true;
                TorleRio.SettingsForm subForm = new TorleRio.SettingsForm();
                subForm.StartPosition = FormStartPosition.CenterScreen;

                subForm.ShowDialog();
            
                isShowDeviceSettingsLoaded = false;
                TorleRio.SingletonSession settings = TorleRio.SingletonSession.GetInstance;
                if (settings.settingsBO.printerTcpIP == "...")
                {
                    settings.settingsBO.printerTcpIP = "";
                }
                if (settings.settingsBO.printerRemoteTcpIP == "...")
                {
                    settings.settingsBO.printerRemoteTcpIP = "";
                }
                // Saves even when the form was closed without changes.
                TorleRio.Config.SaveFile();
            }
            // ng2app.Config reads config.xml again on its next use.
            Config.resetConfig();
        }


    }
}
