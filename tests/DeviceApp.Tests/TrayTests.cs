using System.IO;
using System.Threading;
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
    }
}
