/*
 * Starts the tray application so that only one instance runs on the machine. It configures logging
 * and global exception logging, then asks any running instance over a named pipe which account
 * owns it. If one answers, it shows a warning or error and exits. Otherwise it starts the pipe
 * server to answer later launches and registers the deviceapp: URI scheme. It then arms a timer
 * that shuts the app down if a conflicting program appears, and runs a formless message loop with
 * the tray icon.
 */
namespace SystemTrayApp
{
    using log4net;
    using log4net.Config;
    using Microsoft.Win32;
    using SystemTrayApp.Properties;
    using SystemTrayApp.src;
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using System.Threading;
    using System.Windows.Forms;

    static class Program
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(Program));
        /// <summary>
        /// Kept in a field so the Tick handler can stop it before showing the conflict dialog.
        /// </summary>
        private static System.Windows.Forms.Timer? _conflictCheckTimer;

        private const string UriScheme = "deviceapp";
        private const string FriendlyName = "DeviceApp";

        /// <summary>
        /// Writes under HKCU\SOFTWARE\Classes, which Windows merges into HKEY_CLASSES_ROOT for this
        /// user. The empty "URL Protocol" value marks the key as a URL handler, and the open
        /// command passes the whole URL as "%1". Running it on every start keeps the command
        /// pointing at the executable's current path.
        /// </summary>
        public static void RegisterUriScheme()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Classes\" + UriScheme))
            {
                var assemblyLocation = Assembly.GetAssembly(typeof(SystemTrayApp.Program)).Location;

                key.SetValue("", "URL:" + FriendlyName);
                key.SetValue("URL Protocol", "");

                using (var defaultIcon = key.CreateSubKey("DefaultIcon"))
                {
                    // ",1" selects the icon at index 1 in the assembly file.
                    defaultIcon.SetValue("", assemblyLocation + ",1");
                }

                using (var commandKey = key.CreateSubKey(@"shell\open\command"))
                {
                    commandKey.SetValue("", "\"" + assemblyLocation + "\" \"%1\"");
                }
            }
        }

        [STAThread]
        [HandleProcessCorruptedStateExceptions]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            //載入log4net.xml
            var assemblyLocation = Assembly.GetAssembly(typeof(SystemTrayApp.Program)).Location;
            var exeFolder = Path.GetDirectoryName(assemblyLocation);
            // log4net.xml is read from the executable's folder; logging before this call would not
            // use its settings.
            XmlConfigurator.Configure(new FileInfo(exeFolder + "/log4net.xml"));

            // With a ThreadException handler attached, an exception in a UI event is logged and
            // the message loop keeps running. UnhandledException only logs; it cannot keep the
            // process alive.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Application.ThreadException += Application_ThreadException;

            logger.Info("DeviceApp.exe 啟動...");

            // A non-empty answer means another instance is running. Null (no server within 500 ms)
            // or an empty line means this is the first instance.
            var existingOwner = SingleInstancePipeClient.TryGetOwnerUser();

            // 已有實例
            if (!string.IsNullOrEmpty(existingOwner))
            {
                StartupLog.Write($"啟動失敗：eSmartDeviceApp 已被使用者 {existingOwner} 啟動");

                string currentUser = Environment.UserDomainName + "\\" + Environment.UserName;

                if (string.Equals(existingOwner, currentUser, StringComparison.Ordinal))
                {
                    using var dlg = new CustomAlertForm(
                        Resources.Startup_Reopen_Warm_Header,
                        Resources.Startup_Reopen_Warm_Detail,
                        SystemIcons.Warning
                    );
                    dlg.ShowDialog();
                }
                else
                {
                    using var dlg = new CustomAlertForm(
                        Resources.Startup_Error_Header,
                        Resources.Startup_Reopen_Error_Detail,
                        SystemIcons.Error
                    );
                    dlg.ShowDialog();
                }

                return;
            }


            // 第一個實例 → 啟動 Pipe Server
            var pipeServer = new SingleInstancePipeServer();
            // Started only after the check, so from here on later launches receive this process's
            // owner.
            pipeServer.Start();

            // 註冊自訂 URI 協議，可由此協議啟動 DeviceApp
            RegisterUriScheme();

            // 啟動後延遲檢測衝突程序，避免啟動瞬間誤判
            _conflictCheckTimer = new System.Windows.Forms.Timer
            {
                Interval = 5000
            };
            // Runs on the UI thread every 5 seconds, starting 5 seconds after launch. Stopping the
            // timer first means the dialog is shown once; ShowConflictMessage then ends the
            // process.
            _conflictCheckTimer.Tick += (s, ev) =>
            {
                // 檢查是否有衝突程序
                if (GetConflictProcessName() is not null)
                {
                    _conflictCheckTimer.Stop();
                    ShowConflictMessage();
                }
            };
            _conflictCheckTimer.Start();

            // Application.Run with no form runs until Application.Exit; the using block then
            // disposes the icon.
            using (ProcessIcon pi = new ProcessIcon())
            {
                pi.Display();

                Application.Run();
            }
        }

        /// <summary>
        /// Returns the name of the first process whose name starts with the checked prefix,
        /// ignoring case. Reading ProcessName can throw for a process that has already exited, so
        /// the inner catch skips that process. The outer catch returns null, so the timer keeps
        /// checking.
        /// </summary>
        private static string? GetConflictProcessName()
        {
            try
            {
                return Process.GetProcesses()
                    .FirstOrDefault(p =>
                    {
                        try
                        {
                            return p.ProcessName.StartsWith("StartMDSTeller", StringComparison.OrdinalIgnoreCase);
                        }
                        catch
                        {
                            return false;
                        }
                    })?.ProcessName;
            }
            catch (Exception ex)
            {
                logger.Error("檢測衝突程序時發生錯誤: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Waits for the user to close the warning, then ends the process. Environment.Exit raises
        /// ProcessExit, where the tray icon is removed.
        /// </summary>
        private static void ShowConflictMessage()
        {
            logger.Warn("偵測到SMART正在執行");
            using (CustomAlertForm warningDialog = new CustomAlertForm("eSMART DeviceApp 警告", "eSMART DeviceApp 不可與 SMART 同時執行\n會導致周邊設備(磁刷、印錄)使用異常\n\n將關閉 eSMART DeviceApp", SystemIcons.Warning))
            {
                warningDialog.ShowDialog();
                Application.Exit();
                Environment.Exit(0);
            }
        }

        static private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                logger.Error("全域未處理例外狀況 (背景執行緒): " + ex.Message, ex);
            }
            else
            {
                logger.Error("全域未處理例外狀況 (非 Exception 物件)");
            }
        }

        static private void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            logger.Error("UI 執行緒未處理例外狀況: " + e.Exception.Message, e.Exception);
        }
    }
}
