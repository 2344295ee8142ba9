using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ng2app;
using SystemTrayApp.src;
using TorleRio;
using ConfigPaper = ng2app.ConfigPaper;
using EsmartPaper = ng2app.EsmartPaper;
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
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            int ticks = 0;
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null && ++ticks < 100) return;
                timer.Stop();
                if (form == null) return;
                try { action(form); }
                finally { if (form.Visible) form.Close(); }
            };
            timer.Start();
        }

        static void Click(Form form, string text)
        {
            form.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        [Fact]
        public void PassbookPrintInMockEndsWithOk()
        {
            TestSettings.Use(new Dictionary<string, string> { { "mock", "true" } });
            Assert.Equal("0,OK", UtcPrinter.Instance().printWithProgressBar("測試單據", "line1\nline2", true));
        }

        [Fact]
        public void PrintErrorRetriesHereOrCancels()
        {
            TestSettings.Use();
            var retry = new FormPrintError("存摺印錄機開啟失敗!", TorleRio.Config.GetWsinfos(), "");
            OnForm<FormPrintError>(f => Click(f, "重新列印"));
            retry.ShowDialog();
            Assert.Equal(("0", "LOCAL"), (retry.ReturnValue, retry.ReturnIP));

            var cancel = new FormPrintError("存摺印錄機開啟失敗!", TorleRio.Config.GetWsinfos(), "");
            OnForm<FormPrintError>(f => Click(f, "取消"));
            cancel.ShowDialog();
            Assert.Equal("-1", cancel.ReturnValue);
        }

        [Fact]
        public void PrintErrorPrintsAtAWorkstationThatAnsweredWhileOpen()
        {
            TestSettings.Use();
            var wsinfos = TorleRio.Config.GetWsinfos();
            var ws = new WorkstationInfo { wsno = "WS02", ip = "127.0.0.2" };
            var form = new FormPrintError("存摺印錄機開啟失敗!", wsinfos, "");
            try
            {
                OnForm<FormPrintError>(f =>
                {
                    // What RemoteServer.udpBroadcastService does when a workstation answers.
                    wsinfos.Add(ws);
                    Form target = RemoteServer.dropDownEvent;
                    target.Invoke((MethodInvoker)(() => target.GetType().GetMethod("refreshWorkstation").Invoke(target, new object[] { })));
                    Click(f, "遠端列印");
                });
                form.ShowDialog();
            }
            finally { wsinfos.Remove(ws); }
            Assert.Equal(("0", "127.0.0.2"), (form.ReturnValue, form.ReturnIP));
            Assert.Null(RemoteServer.dropDownEvent);
        }

        [Fact]
        public void InsertPromptForARemotePrinterClosesWithoutWaiting()
        {
            // A remote printer leaves no local driver handle.
            Assert.Equal(0, IBM9068Dll.Instance().intPtrHandle);
            var alert = new AlertClass();
            alert.setTips("請挿入 [ 測試單據 ] 印錄!");
            alert.Show();
            alert.ShowDirect();
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Text == "存摺印錄");
        }

        [Fact]
        public void HandlerWritePromptRetriesOrCancels()
        {
            var control = new FormMsreControl();
            OnForm<UtcCommon.FormMsuError2>(f => Click(f, "寫入磁條"));
            control.GetConfirmDialogInfo("handler", "", out DialogResult result, out string retry, out string ip);
            Assert.Equal((DialogResult.OK, "0"), (result, retry));

            OnForm<UtcCommon.FormMsuError2>(f => Click(f, "取消"));
            control.GetConfirmDialogInfo("handler", "", out result, out string cancel, out ip);
            Assert.Equal("-1", cancel);
        }

        [Fact]
        public void DeviceSettingsEditTheSessionSettings()
        {
            TestSettings.Use();
            var form = new SettingsForm();
            OnForm<SettingsForm>(f =>
            {
                ((ComboBox)f.Controls.Find("comboMsuName", true)[0]).SelectedItem = "MRW";
                f.Controls.Find("comboMsuComPort", true)[0].Text = "COM5";
                f.Controls.Find("textDeviceName", true)[0].Text = "WS07";
                Click(f, "確定");
            });
            form.ShowDialog();
            var bo = TorleRio.SingletonSession.GetInstance.settingsBO;
            Assert.Equal(("MRW", "COM5", "WS07"), (bo.msuName, bo.msuComPort, bo.deviceName));
            // The address boxes give back the configured address.
            Assert.Equal("127.0.0.1", bo.printerTcpIP);
        }

        [Fact]
        public void CustomSettingsSaveThePreferredPrinterAndPaper()
        {
            TestSettings.Use(new Dictionary<string, string> { { "preferedPrinter", "" }, { "preferedPaper", "" } });
            // paper.xml is read beside MainModule, which is mono under dotnet test.
            typeof(ConfigPaper).GetField("eSmartPapers", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, ConfigPaper.DeserializeFromXml<EsmartPaper>(Path.Combine(TestSettings.BinDir, "paper.xml")));
            string run = Path.Combine(Path.GetTempPath(), "dialogs-" + Guid.NewGuid());
            string bin = Path.Combine(run, ng2app.Config.PROGRAM_MAIN_PATH + "MELSALIODeviceAPP/bin");
            Directory.CreateDirectory(bin);
            string cwd = Environment.CurrentDirectory;
            string printer = null;
            try
            {
                Environment.CurrentDirectory = run;
                OnForm<FormCustomSetting>(f =>
                {
                    var printers = (ComboBox)f.Controls.Find("comboPrinter", true)[0];
                    printers.SelectedIndex = 0;
                    printer = (string)printers.SelectedItem;
                    ((ComboBox)f.Controls.Find("comboPaper", true)[0]).SelectedItem = "A4";
                    Click(f, "確定");
                });
                new FormCustomSetting().ShowDialog();
            }
            finally { Environment.CurrentDirectory = cwd; }
            string saved = File.ReadAllText(Path.Combine(bin, "config.xml"));
            Directory.Delete(run, true);
            Assert.Contains("<preferedPrinter>" + printer + "</preferedPrinter>", saved);
            Assert.Contains("<preferedPaper>A4</preferedPaper>", saved);
        }
    }
}
