/*
 * End-to-end tests that drive the program's websocket controller over TLS the way the front end
 * does. WsServerFixture starts one server for the test class, inside a throwaway working
 * directory. Ask opens a new connection for each command, wraps the command in a NG2-TO-APP
 * envelope and gathers the replies, and Reply unwraps the inner command of a single reply. Device
 * tests pick a device through DeviceTests.Use and check the files it writes, the Windows print
 * test runs a separately started program and reads the PDF it produces, and the picker tests drive
 * the open dialogs on their UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DeviceId;
using ng2app;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SystemTrayApp;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace DeviceApp.Tests
{
    /// <summary>
    /// The program's websocket service, StaWebsocketController, on wss at the config's ip and port,
    /// run in a temporary working directory (the DeviceId files go under it) and stopped after the
    /// class. StaWebsocketServer itself loads its certificate from Application.StartupPath, which
    /// under dotnet test is the SDK's testhost folder, so the server is set up here with the
    /// certificate from the test bin folder. The port is not the shipped one, so a running
    /// DeviceApp does not get in the way.
    /// </summary>
    public class WsServerFixture : IDisposable
    {
        /// <summary>
        /// Shared by the fixture and the test constructor, so both read the config with the same
        /// port override applied.
        /// </summary>
        public static readonly Dictionary<string, string> Settings = new Dictionary<string, string> { { "port", "38094" } };
        /// <summary>
        /// Set in the fixture constructor, which xUnit runs before any test of the class, and used
        /// as Ask's default target.
        /// </summary>
        public static string Url;
        /// <summary>
        /// oldDir is captured at field initialisation, before the constructor changes the current
        /// directory; the Guid makes workDir unique for each fixture.
        /// </summary>
        readonly string oldDir = Environment.CurrentDirectory, workDir = Path.Combine(Path.GetTempPath(), "ws-" + Guid.NewGuid());
        readonly WebSocketServer server;

        public WsServerFixture()
        {
            // Must come before getConfig so the returned config already carries the overridden
            // port.
            TestSettings.Use(Settings);
            // Files the controller writes with relative paths now land in workDir and are removed
            // with it in Dispose.
            Environment.CurrentDirectory = Directory.CreateDirectory(workDir).FullName;
            var config = Config.getConfig();
            // The third argument makes the server secure, so it needs the certificate set on the
            // next line before Start.
            server = new WebSocketServer(IPAddress.Parse(config["ip"]), int.Parse(config["port"]), true);
            server.SslConfiguration.ServerCertificate = new X509Certificate2(Path.Combine(TestSettings.BinDir, "localhost.pfx"), "PFX_PASSWORD_PLACEHOLDER");
            // Only TLS 1.2 is enabled, matching what Connect enables on the client side.
            server.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            // Mounted at the root path, which is why Url ends with a bare slash.
            server.AddWebSocketService<StaWebsocketController>("/");
            server.Start();
            // Built from the same ip and port the server was bound to.
            Url = "wss://" + config["ip"] + ":" + config["port"] + "/";
        }

        public void Dispose()
        {
            // The server is stopped before the directory it runs in is restored and recursively
            // deleted.
            server.Stop();
            Environment.CurrentDirectory = oldDir;
            Directory.Delete(workDir, true);
        }
    }

    public class WebsocketTests : IClassFixture<WsServerFixture>
    {
        readonly IDictionary<string, string> config;

        public WebsocketTests(WsServerFixture fixture)
        {
            // Runs before every test, re-applying the settings so getConfig yields the values
            // replies are compared against.
            TestSettings.Use(WsServerFixture.Settings);
            config = Config.getConfig();
        }

        static WebSocket Connect(string url)
        {
            var ws = new WebSocket(url);
            ws.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            // The callback returns true for every certificate, so the test certificate passes
            // without chain or name checks.
            ws.SslConfiguration.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            // A failed connect leaves ReadyState other than Open, which the start-up poll in the
            // Windows print test relies on.
            ws.Connect();
            return ws;
        }

        /// <summary>
        /// Sends one command as the front end does and returns the replies that came within wait
        /// milliseconds of the first.
        /// </summary>
        List<WsMessage> Ask(WsCommandMessage command, int wait = 0, string url = null)
        {
            // Each call uses a fresh connection, closed when disposed at the end of the method.
            using var ws = Connect(url ?? WsServerFixture.Url);
            // OnMessage fires on the library's thread; the blocking collection hands each message
            // to the waiting test thread.
            var received = new BlockingCollection<string>();
            ws.OnMessage += (s, e) => received.Add(e.Data);
            // matcherId M1 and guid G1 are expected to come back unchanged in the reply envelope.
            var request = new WsMessage { type = "NG2-TO-APP", from = "NG2", to = "Agent", matcherId = "M1", guid = "G1", format = "JSON", message = JsonConvert.SerializeObject(command) };
            ws.Send(JsonConvert.SerializeObject(request));
            var replies = new List<WsMessage>();
            string text;
            // The first reply gets up to thirty seconds; the failure message names the action.
            Assert.True(received.TryTake(out text, 30000), command.action + ": no reply");
            // The first reply is always kept, and each later TryTake waits up to wait
            // milliseconds, so the window restarts after every reply; with wait 0, only replies
            // already queued are taken.
            do replies.Add(JsonConvert.DeserializeObject<WsMessage>(text));
            while (received.TryTake(out text, wait));
            return replies;
        }

        /// <summary>
        /// The tip defaults to T1, matching the tip the first test expects echoed back.
        /// </summary>
        WsCommandMessage Reply(string action, string tip = "T1", string data = null, int wait = 0)
        {
            return Reply(new WsCommandMessage { action = action, tip = tip, data = data }, wait);
        }

        WsCommandMessage Reply(WsCommandMessage command, int wait = 0)
        {
            var replies = Ask(command, wait);
            // A command that answers twice fails here, so a larger wait also checks that no extra
            // answer follows.
            Assert.Single(replies);
            return JsonConvert.DeserializeObject<WsCommandMessage>(replies[0].message);
        }

        /// <summary>
        /// UTF-8 bytes encoded as Base64, the payload form sent with format BASE64.
        /// </summary>
        static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void MatcherIdAndMachineInfoAnswerWithTheStationFacts()
        {
            var envelope = Ask(new WsCommandMessage { action = "GetMatcherId", tip = "T1" })[0];
            Assert.Equal(new[] { "APP-TO-NG2", "Agent", "NG2", "M1", "G1", "JSON" },
                new[] { envelope.type, envelope.from, envelope.to, envelope.matcherId, envelope.guid, envelope.format });
            var command = JsonConvert.DeserializeObject<WsCommandMessage>(envelope.message);
            Assert.Equal(new[] { "RESPONSE", "JSON", "T1" }, new[] { command.action, command.format, command.tip });
            var ids = JObject.Parse(command.data);
            var info = JObject.Parse(Reply("GetMachineInfo").data);
            // Both replies must hold these five values in this order, even though the two commands
            // spell the keys differently.
            var expected = new[] { config["MachineGUID"], Dns.GetHostName(), DeviceIdAesMK.GetIP(), config["wsno"], config["brno"] };
            Assert.Equal(expected, new[] { "matcherId", "hostname", "hostip", "wsno", "brno" }.Select(k => (string)ids[k]));
            Assert.Equal(expected, new[] { "matcherId", "hostName", "ip", "wsno", "brno" }.Select(k => (string)info[k]));
        }

        [Fact]
        public void RegistrationChecksStoresAndGivesBackTheMachineKey()
        {
            Assert.Equal("{\"returnCode\":\"0\",\"description\":\"PRE-CHECK-SET-MK完成\"}", Reply("PreCheckSetMk", "HOST1").data);
            // The data is the station number and code joined by a colon, and the returned mk keeps
            // the station prefix.
            var set = JObject.Parse(Reply("SetMk", "HOST1", "WS01:s3cret").data);
            Assert.Equal(new[] { "0", "SET-MK完成" }, new[] { (string)set["returnCode"], (string)set["description"] });
            Assert.StartsWith("WS01:", (string)set["mk"]);
            // Asking with the same tip returns the stored key; HOST2 never registered, so its mk
            // field carries a message instead.
            Assert.Equal((string)set["mk"], (string)JObject.Parse(Reply("GetMachineKey", "HOST1").data)["mk"]);
            Assert.Equal("工作站尚未註冊，請先執行註冊作業", (string)JObject.Parse(Reply("GetMachineKey", "HOST2").data)["mk"]);
        }

        [Theory]
        [InlineData("NoSuchAction", null, "{\"returnCode\":\"-1\"}")]
        [InlineData("SetMk", "", "{\"returnCode\":\"-1\",\"description\":\"工作站驗證碼不能為空\"}")]
        [InlineData("SetMk", "WS01s3cret", "{\"returnCode\":\"-1\",\"description\":\"工作站驗證碼格式錯誤\"}")]
        public void FixedAnswerCommandsAnswerTheirCode(string action, string data, string expected)
        {
            // HOST3 is used by no other test, so these answers never depend on a key another test
            // stored.
            Assert.Equal(expected, Reply(action, "HOST3", data).data);
        }

        [Fact]
        public void PassbookCommandsDetectPrintEachFormAndEject()
        {
            DeviceTests.Use("IBM4777");
            // Starting from an empty printer file keeps the order check below limited to this
            // test's output.
            File.Delete(DeviceTests.PrinterFile);
            Assert.Equal("true", Reply("DetectPrinter").data);
            Assert.Equal("0,OK", Reply(new WsCommandMessage { action = "Print", tip = "存摺", format = "BASE64", data = Base64("SINGLE PART") }).data);
            var forms = new List<string> { JsonConvert.SerializeObject(new WsMultiForm { tip = "A", data = "FORM ONE" }), JsonConvert.SerializeObject(new WsMultiForm { tip = "B", data = "FORM TWO" }) };
            Assert.Equal("0,OK", Reply(new WsCommandMessage { action = "Print", tip = "存摺", format = "TEXT", forms = forms }).data);
            // Code page 28591 maps each byte to one character, so IndexOf positions follow byte
            // order in the file.
            string sent = File.ReadAllText(DeviceTests.PrinterFile, Encoding.GetEncoding(28591));
            Assert.True(sent.IndexOf("SINGLE PART") < sent.IndexOf("FORM ONE") && sent.IndexOf("FORM ONE") < sent.IndexOf("FORM TWO"), sent);

            // Everything past this length is the eject's output, and its last byte must be 0x0C,
            // the form feed.
            long before = new FileInfo(DeviceTests.PrinterFile).Length;
            Assert.Equal("", Reply("Eject").data);
            Assert.Equal(0x0C, File.ReadAllBytes(DeviceTests.PrinterFile).Skip((int)before).Last());
            Assert.Equal("true", Reply("DetectPrinter").data);

            // A stripe read while the devices are busy is answered at once.
            lock (typeof(SystemTrayApp.src.UtcPrinter).GetField("lockPrinter", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
                Assert.Equal("-1,磁刷機開啟失敗!", Reply("MsRead", "讀取", "").data);
        }

        [Fact]
        public void WindowsPrintInTheStartedProgramGivesAPdfHoldingTheText()
        {
            // The paper sizes are read beside MainModule, so this command runs in the program as
            // start.sh starts it, with its own port.
            Assert.Contains("PDF", PrinterSettings.InstalledPrinters.Cast<string>()); // stubs/cups-pdf.sh sets it up
            // The second argument replaces the first in the run's settings, giving the started
            // program the port polled below.
            string run = TestSettings.NewRun("<port>38005</port>", "<port>38095</port>");
            // One second earlier, so a PDF written within the same second still passes the
            // LastWriteTime filter.
            DateTime start = DateTime.Now.AddSeconds(-1);
            using var app = TestSettings.StartProgram(run);
            try
            {
                // Up to 100 attempts 200 ms apart, stopping at the first connection the program
                // accepts.
                for (int i = 0; i < 100; i++, Thread.Sleep(200))
                    using (var ws = Connect("wss://127.0.0.1:38095/"))
                        if (ws.ReadyState == WebSocketState.Open) break;
                // The \f form feed in the text splits the output, so the last line is checked on a
                // second page.
                var print = new WsCommandMessage { action = "WindowsPrint", tip = "報表", format = "BASE64", data = Base64("Windows 列印 PRINT\n第二行 second line\n\f第二頁 page two") };
                Assert.Equal("0,OK", JsonConvert.DeserializeObject<WsCommandMessage>(Ask(print, 0, "wss://127.0.0.1:38095/")[0].message).data);
            }
            finally
            {
                // Kill runs in finally so the program stops even when an assertion fails, and
                // WaitForExit comes before deleting its run directory.
                app.Kill();
                app.WaitForExit();
                Directory.Delete(run, true);
            }

            string pdfText = "", pdfDir = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            // Polls up to 60 times, 500 ms apart, until one recent PDF's text holds the first
            // printed line.
            for (int i = 0; i < 60 && !pdfText.Contains("Windows 列印 PRINT"); i++)
            {
                Thread.Sleep(500);
                foreach (var pdf in Directory.Exists(pdfDir) ? new DirectoryInfo(pdfDir).GetFiles("*.pdf").Where(f => f.LastWriteTime >= start) : new FileInfo[0])
                {
                    // The trailing dash makes pdftotext write the text to standard output, which
                    // is read here.
                    var psiText = new ProcessStartInfo("pdftotext", "\"" + pdf.FullName + "\" -") { UseShellExecute = false, RedirectStandardOutput = true };
                    using (Process t = Process.Start(psiText))
                        if (t.StandardOutput.ReadToEnd() is string text && text.Contains("Windows 列印 PRINT")) pdfText = text;
                }
            }
            Assert.Contains("第二行 second line", pdfText);
            Assert.Contains("第二頁 page two", pdfText);
        }

        [Theory]
        [InlineData("IBM4777", "-8,Empty Stripe")]
        [InlineData("MRW", "-3,msuRead Fail")]
        public void StripeCommandsWriteReadOnceDetectAndCancel(string msuName, string blankCard)
        {
            // blankCard is the answer this device gives once its card file is gone.
            DeviceTests.Use(msuName);
            File.Delete(DeviceTests.CardFile);
            Assert.Equal("0,OK", Reply("MsWrite", "寫入", ":909090900010000=03").data);
            // The progress form is gone with its timers, the write's countdown among them.
            var form = SystemTrayApp.src.FormMsreControl.formControl;
            // The countdown timer is read from a private field so its state can be checked after
            // the form closes.
            var countdown = (System.Timers.Timer)form.GetType().GetField("timerMsuWrite", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Assert.True(form.IsDisposed);
            Assert.False(countdown.Enabled);
            // The 1500 ms window lets a late second answer arrive and fail Reply's single-reply
            // check.
            Assert.Equal("0,:909090900010000=03", Reply("MsRead", "讀取", "", 1500).data);
            // The tray's read after a websocket one gets its own card.
            Assert.Equal("0,OK", Reply("MsWrite", "寫入", ":1111222233334444=01").data);
            // The tray's own read path is called directly, bypassing the websocket.
            Assert.Equal("0,:1111222233334444=01", SystemTrayApp.src.UtcPrinter.Instance().readMsrWithProgressBar("讀取"));
            File.Delete(DeviceTests.CardFile);
            Assert.Equal(blankCard, Reply("MsRead", "讀取", "").data);
            Assert.Equal("true", Reply("DetectMsu").data);
            Assert.Equal("0,OK", Reply("MsCancel").data);
        }

        /// <summary>
        /// Makes the choice in the open common dialog titled title and accepts it (bounded wait).
        /// </summary>
        static void Choose(string title, Action<Form> choice)
        {
            Form dialog = null;
            // Polls up to 100 times, 100 ms apart, for a visible form with this title; ToList
            // takes a snapshot because OpenForms can change while it is searched.
            for (int i = 0; i < 100 && dialog == null; i++, Thread.Sleep(100))
                dialog = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(f => f.Text == title && f.Visible);
            // The choice and the accept click run on the dialog's own UI thread through Invoke.
            dialog.Invoke((MethodInvoker)(() => { choice(dialog); ((Button)dialog.AcceptButton).PerformClick(); }));
        }

        [Fact]
        public async Task PickersReplyTheChoiceAndKeepItsFolderForNextTime()
        {
            // Under dotnet test IniUtil keeps the file beside MainModule, the Mono launcher.
            string ini = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "MelsalioFileLocation.ini");
            // Remembered so finally removes the ini file only when this test created it.
            bool hadIni = File.Exists(ini);
            // Fresh Guid tips keep these ini keys apart from those of earlier runs.
            string dirTip = "DIR-" + Guid.NewGuid(), fileTip = "FILE-" + Guid.NewGuid(), file = Path.Combine(Environment.CurrentDirectory, "報表.pdf");
            try
            {
                // Reply blocks until the dialog closes, so it runs on another task while Choose
                // works the dialog.
                var folder = Task.Run(() => Reply("SelectDirectory", dirTip));
                Choose("Browse For Folder", f => { var tree = f.Controls.OfType<TreeView>().Single(); tree.SelectedNode = tree.Nodes[0].Nodes[0]; });
                string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // The first child of the tree's root is expected to be the user's Personal folder.
                Assert.Equal(home, (await folder).data);
                Assert.Equal(home, IniUtil.IniReadValue("esmart", dirTip, "MelsalioFileLocation.ini"));

                var chosen = Task.Run(() => Reply("SelectFile", fileTip, "pdf"));
                // The file name box is the plain ComboBox whose text starts empty.
                Choose("請選擇檔案", f => f.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = file);
                Assert.Equal(file, (await chosen).data);
                // The stored location is the folder of the chosen file, not the file itself.
                Assert.Equal(Environment.CurrentDirectory, IniUtil.IniReadValue("esmart", fileTip, "MelsalioFileLocation.ini"));
            }
            finally
            {
                if (!hadIni) File.Delete(ini);
            }
        }
    }
}
