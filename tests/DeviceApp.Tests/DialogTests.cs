/*
 * Drives the program's WinForms dialogs from tests. OnForm arms a timer that polls for a visible
 * form of a given type and acts on it, and Click presses a button by its caption on the form's own
 * thread. Each test arms OnForm first, then makes the blocking call that shows the dialog, and
 * finally checks the call's result. The tests cover printing in mock mode, the insert prompt with
 * retry or cancel, remote printing from a workstation that answers while the error dialog is open,
 * the write prompt, and two settings dialogs saving into one config.xml in a script process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ng2app;
using SystemTrayApp.src;
using TorleRio;
using Xunit;

namespace DeviceApp.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// Runs action on the first shown form of type T (bounded wait); a form the action leaves
        /// open is closed, so a failing test does not hang.
        /// </summary>
        static void OnForm<T>(Action<T> action) where T : Form
        {
            // A Forms timer ticks only while a message loop runs on this thread, such as the one
            // inside a modal dialog or a blocking print call.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            int ticks = 0;
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                // Polls for at most 100 ticks of 100 ms, about 10 s; if no form appears by then,
                // the action never runs.
                if (form == null && ++ticks < 100) return;
                timer.Stop();
                if (form == null) return;
                // The form is closed through Invoke because it may belong to another thread, and
                // the close runs even when the action throws.
                try { action(form); }
                finally { if (form.Visible) form.Invoke((MethodInvoker)form.Close); }
            };
            timer.Start();
        }

        /// <summary>Clicks a button of form on the form's own thread.</summary>
        static void Click(Form form, string text)
        {
            // First throws if no button has exactly this caption, which fails the test rather than
            // leaving it hanging.
            form.Invoke((MethodInvoker)(() => form.Controls.OfType<Button>().First(b => b.Text == text).PerformClick()));
        }

        [Fact]
        public void PassbookPrintInMockLeavesThePrinterAlone()
        {
            // With mock set to "true", the print returns "0,OK" and never creates the printer
            // file.
            TestSettings.Use(new Dictionary<string, string> { { "mock", "true" } });
            Environment.SetEnvironmentVariable("PRINTER_FILE", DeviceTests.PrinterFile);
            File.Delete(DeviceTests.PrinterFile);
            Assert.Equal("0,OK", UtcPrinter.Instance().printWithProgressBar("測試單據", "line1\nline2", true));
            Assert.False(File.Exists(DeviceTests.PrinterFile));
        }

        static Form InsertPrompt()
        {
            // Searches a ToList snapshot of OpenForms, matching only a visible form with this
            // title.
            return Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(f => f.Text == "存摺印錄" && f.Visible);
        }

        [Fact]
        public void PrintWithNoPrinterPromptsOnItsDialogAndRetriesHereOrCancels()
        {
            DeviceTests.Use("IBM4777");
            // An empty PRINTER_FILE leaves the printer undetected, so the print shows
            // FormPrintError.
            Environment.SetEnvironmentVariable("PRINTER_FILE", "");
            Form prompt = null;
            bool promptOnDialogThread = false;
            OnForm<FormPrintError>(f =>
            {
                // The insert prompt is up on the thread of the print dialog.
                prompt = InsertPrompt();
                Form dialog = Application.OpenForms.OfType<FormPrintControl>().First();
                // The lambda runs on the print dialog's thread, so InvokeRequired being false
                // there means the prompt shares that thread.
                dialog.Invoke((MethodInvoker)(() => promptOnDialogThread = !prompt.InvokeRequired));
                // The printer file is restored before the retry click, so the retried print finds
                // the printer and returns "0,OK".
                Environment.SetEnvironmentVariable("PRINTER_FILE", DeviceTests.PrinterFile);
                Click(f, "重新列印");
            });
            Assert.Equal("0,OK", UtcPrinter.Instance().printWithProgressBar("測試單據", "RETRY", false));
            Assert.True(promptOnDialogThread, "the insert prompt is on another thread");
            Assert.True(prompt.IsDisposed, "the insert prompt is still open");

            Environment.SetEnvironmentVariable("PRINTER_FILE", "");
            OnForm<FormPrintError>(f =>
            {
                prompt = InsertPrompt();
                Click(f, "取消");
            });
            // Cancel makes the print return this text, and the insert prompt must be disposed as
            // well.
            Assert.Equal("-1,User Cancel Document Print", UtcPrinter.Instance().printWithProgressBar("測試單據", "CANCEL", false));
            Assert.True(prompt.IsDisposed);
        }

        [Fact]
        public void PrintErrorPrintsAtAWorkstationThatAnsweredWhileOpen()
        {
            TestSettings.Use();
            // The test adds to and removes from this list, the same one it hands to the dialog, so
            // a new entry is visible to the dialog.
            var wsinfos = TorleRio.Config.GetWsinfos();
            var ws = new WorkstationInfo { wsno = "WS02", ip = "127.0.0.2" };
            var form = new FormPrintError("存摺印錄機開啟失敗!", wsinfos, "");
            try
            {
                OnForm<FormPrintError>(f =>
                {
                    // What RemoteServer.udpBroadcastService does when a workstation answers.
                    wsinfos.Add(ws);
                    Form target = RemoteServer.workstationListForm;
                    // refreshWorkstation is called through reflection on the list form's own
                    // thread.
                    target.Invoke((MethodInvoker)(() => target.GetType().GetMethod("refreshWorkstation").Invoke(target, new object[] { })));
                    Click(f, "遠端列印");
                });
                form.ShowDialog();
            }
            finally { wsinfos.Remove(ws); }
            // Remote print gives ReturnValue "0" and the IP of the workstation that answered, and
            // the list form is cleared afterwards.
            Assert.Equal(("0", "127.0.0.2"), (form.ReturnValue, form.ReturnIP));
            Assert.Null(RemoteServer.workstationListForm);
        }

        [Fact]
        public void HandlerWritePromptRetriesOrCancels()
        {
            var control = new FormMsreControl();
            OnForm<UtcCommon.FormMsuError2>(f => Click(f, "寫入磁條"));
            // This call blocks while FormMsuError2 is shown; "寫入磁條" yields OK with "0", and "取消"
            // yields "-1".
            control.GetConfirmDialogInfo("handler", "", out DialogResult result, out string retry, out string ip);
            Assert.Equal((DialogResult.OK, "0"), (result, retry));

            OnForm<UtcCommon.FormMsuError2>(f => Click(f, "取消"));
            control.GetConfirmDialogInfo("handler", "", out result, out string cancel, out ip);
            Assert.Equal("-1", cancel);
        }

        [Fact]
        public void EachSettingsDialogKeepsWhatTheOtherSaved()
        {
            string run = TestSettings.NewRun();
            string bin = TestSettings.InstallBin(run);
            string papers = File.ReadAllText(Path.Combine(TestSettings.BinDir, "paper.xml"));
            int a4 = papers.IndexOf("  <Paper>");
            // Takes every Paper entry from the first one to the closing tag and renames A4 to B5,
            // so that B5 becomes a choice in comboPaper.
            string b5 = papers.Substring(a4, papers.IndexOf("</ArrayOfPaper>") - a4).Replace("A4", "B5");
            File.WriteAllText(Path.Combine(bin, "paper.xml"), papers.Replace("</ArrayOfPaper>", b5 + "</ArrayOfPaper>"));
            try
            {
                // TorleRio's settings are read at start (RemoteServer); then the tray's 各項設定 picks
                // B5 and 設定存摺印錄/磁刷機 names the device.
                TestSettings.RunScript(run, @"using System.Windows.Forms;
TorleRio.Config.getConfig();
var menus = System.Activator.CreateInstance(typeof(TorleRio.SettingsForm).Assembly.GetType(""SystemTrayApp.ContextMenus""), true);
var timer = new Timer { Interval = 200 };
timer.Tick += (s, e) => {
    foreach (Form f in Application.OpenForms) {
        if (f is SystemTrayApp.src.FormCustomSetting) ((ComboBox)f.Controls.Find(""comboPaper"", true)[0]).SelectedItem = ""B5"";
        else if (f is TorleRio.SettingsForm) f.Controls.Find(""textDeviceName"", true)[0].Text = ""WS07"";
        else continue;
        ((Button)f.AcceptButton).PerformClick();
        return;
    }
};
timer.Start();
foreach (string item in new[] { ""Update_Custom_Settings"", ""ShowDeviceSettings_Click"" })
    menus.GetType().GetMethod(item, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(menus, new object[] { null, null });
");
                // Both values must be present, which shows that the second dialog's save kept what
                // the first one saved.
                string saved = File.ReadAllText(Path.Combine(bin, "config.xml"));
                Assert.Contains("<preferedPaper>B5</preferedPaper>", saved);
                Assert.Contains("<deviceName>WS07</deviceName>", saved);
            }
            finally { Directory.Delete(run, true); }
        }
    }
}
