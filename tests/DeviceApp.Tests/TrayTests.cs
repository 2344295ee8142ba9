using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DeviceApp.Tests
{
    public class TrayTests
    {
        [Fact]
        public void SecondStartFindsTheFirstInstanceOwner()
        {
            new SystemTrayApp.SingleInstancePipeServer().Start();
            string owner = null;
            for (int i = 0; i < 20 && owner == null; i++)
            {
                owner = SystemTrayApp.SingleInstancePipeClient.TryGetOwnerUser();
                if (owner == null) Thread.Sleep(100);
            }
            Assert.EndsWith("\\" + System.Environment.UserName, owner);
        }

        [Fact]
        public void RestartEndsTheRunningProgram()
        {
            string run = TestSettings.NewRun("<printerTcpPort>7777</printerTcpPort>", "<printerTcpPort>" + TestSettings.FreePort() + "</printerTcpPort>");
            try
            {
                // 關閉記錄簽章log answered 是, with the print service running as from the start; the
                // process that the restart starts (the same script) only says that it ran.
                bool ended = TestSettings.RunScript(run, @"using System.Windows.Forms;
if (System.IO.File.Exists(""started"")) { System.IO.File.WriteAllText(""restarted"", """"); System.Environment.Exit(0); }
System.IO.File.WriteAllText(""started"", """");
TorleRio.RemoteServer.startPrinterService();
var menus = System.Activator.CreateInstance(typeof(TorleRio.SettingsForm).Assembly.GetType(""SystemTrayApp.ContextMenus""), true);
var timer = new Timer { Interval = 200 };
timer.Tick += (s, e) => {
    foreach (Form f in Application.OpenForms)
        foreach (Control c in f.Controls)
            if (c is Button && c.Text == ""Yes"") { timer.Stop(); ((Button)c).PerformClick(); return; }
};
timer.Start();
menus.GetType().GetMethod(""SwitchOffTWCA_DLL_Click"", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(menus, new object[] { null, null });
", 20000);
                for (int i = 0; i < 100 && !File.Exists(run + "/restarted"); i++)
                    Thread.Sleep(200);
                Assert.True(ended, "the program is still running");
                Assert.True(File.Exists(run + "/restarted"), "no new program");
            }
            finally { Directory.Delete(run, true); }
        }

        [Fact]
        public void LogWindowShowsWhatArrivesOnUdpAndExitEndsTheProgram()
        {
            using Process tray = TestSettings.StartTray();
            string run = TestSettings.NewRun("<port>38005</port>", "<port>38094</port>");
            using Process app = TestSettings.StartProgram(run);
            // The tray icon's right click opens the menu; the item at y (in trayer's panel).
            void Menu(string y)
            {
                TestSettings.Click("panel", "X + WIDTH - 13", "Y + 13", 3);
                Thread.Sleep(1000);
                TestSettings.Click("panel", "X + WIDTH - 174", y);
            }
            try
            {
                // The menu's listener on UDP 10000 gets two lines, then 顯示執行紀錄 (the menu's first
                // item) shows them, and the window's Copy hands them on.
                Assert.True(TestSettings.Bash("for i in $(seq 150); do ss -Hlun sport = :10000 | grep -q . && exit 0; sleep 0.2; done; exit 1"), "no listener");
                using (var udp = new UdpClient())
                    foreach (string line in new[] { "遠端 第一行 remote one\r\n", "remote two\r\n" })
                        udp.Send(Encoding.UTF8.GetBytes(line), Encoding.UTF8.GetByteCount(line), "127.0.0.1", 10000);
                Menu("Y + 27");
                TestSettings.Click("執行日誌檢視", "X + 429", "Y + HEIGHT - 16");
                // Mono's X11 clipboard now and then hands the text over as Latin-1 ("??"): it is read again.
                const string copied = "遠端 第一行 remote one\r\nremote two\r\n";
                string text = null;
                for (int i = 0; i < 5 && text != copied; i++)
                {
                    Thread.Sleep(500);
                    text = Clipboard.GetText();
                }
                Assert.Equal(copied, text);

                // Exit, the menu's last item.
                Menu("Y + 391");
                Assert.True(app.WaitForExit(15000), "the program is still running");
                Assert.Equal(0, app.ExitCode);
            }
            finally
            {
                if (!app.HasExited) app.Kill();
                tray.Kill();
                Directory.Delete(run, true);
            }
        }
    }
}
