using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DeviceApp.Tests
{
    /// <summary>
    /// The agent against the management server stand-in (stubs/MgmServer/mgm_server.py) on a port of
    /// its own: the stand-in logs what it gets, a line each.
    /// </summary>
    public class AgentTests
    {
        static Process StartMgm(int port, BlockingCollection<string> lines)
        {
            // The script path is quoted in case the repository path has spaces; the port is its
            // only argument.
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(TestSettings.Repo, "stubs/MgmServer/mgm_server.py") + "\" " + port)
            { UseShellExecute = false, RedirectStandardOutput = true };
            Process mgm = Process.Start(psi);
            // A null line marks the end of output and is not queued.
            mgm.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            mgm.BeginOutputReadLine();
            return mgm;
        }

        static string Next(BlockingCollection<string> lines, string start)
        {
            // Lines that don't start with the prefix are taken and dropped. The wait is up to 15 s
            // per line, so steady unrelated output can stretch it.
            while (lines.TryTake(out string line, 15000))
                if (line.StartsWith(start)) return line.Substring(start.Length);
            throw new TimeoutException("no " + start);
        }

        [Fact]
        public void AgentActivatesThenSaysHelloOnItsLink()
        {
            int port = TestSettings.FreePort();
            var lines = new BlockingCollection<string>();
            using Process mgm = StartMgm(port, lines);
            try
            {
                TestSettings.Use(new Dictionary<string, string> {
                    { "mgmUrl", $"http://127.0.0.1:{port}/activate" },
                    { "wsUrl", $"ws://127.0.0.1:{port}/AppToServer/" } });
                var settings = ng2app.SingletonSession.GetInstance.settingsDictionary;
                // Background, so the reconnect loop does not keep the test host alive after the
                // test.
                new Thread(ng2app.Ng2Agent.reconnect) { IsBackground = true }.Start();

                var activation = JObject.Parse(Next(lines, "ACTIVATE "));
                Assert.Equal("Activate-Agent", (string)activation["action"]);
                Assert.Equal(settings["brno"], (string)activation["brno"]);
                Assert.Equal(settings["wsno"], (string)activation["wsno"]);
                Assert.Equal(settings["MachineGUID"], (string)activation["machineGuid"]);
                Assert.True((bool)activation["reuseMatcherId"]);
                var hello = JObject.Parse(Next(lines, "WS-RECV " + settings["MachineGUID"] + " "));
                Assert.Equal("Hello", (string)hello["message"]);
                // The hello is addressed to brno followed by wsno.
                Assert.Equal(settings["brno"] + settings["wsno"], (string)hello["to"]);
            }
            finally { mgm.Kill(); }
        }

        [Fact]
        public void ARefusedActivationEndsTheProgramOnceItsBoxIsClosed()
        {
            int port = TestSettings.FreePort();
            using Process mgm = StartMgm(port, new BlockingCollection<string>());
            using Process tray = TestSettings.StartTray();
            string run = TestSettings.NewRun("<wsno>99</wsno>", "<wsno></wsno>", ":38080/", ":" + port + "/", "<port>38005</port>", "<port>38097</port>");
            using Process app = TestSettings.StartProgram(run);
            try
            {
                // The stand-in refuses an empty wsno: the agent's box 連線失敗, then its OK button.
                TestSettings.Click("啟用", "X + WIDTH / 2", "Y + HEIGHT - 22");
                Assert.True(app.WaitForExit(15000), "the program is still running");
                Assert.Equal(255, app.ExitCode);
            }
            finally
            {
                // A failed wait leaves the program running. It and the other processes go before
                // their run folder is deleted.
                if (!app.HasExited) app.Kill();
                tray.Kill();
                mgm.Kill();
                Directory.Delete(run, true);
            }
        }
    }
}
