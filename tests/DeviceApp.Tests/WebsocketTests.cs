using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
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
        public static readonly Dictionary<string, string> Settings = new Dictionary<string, string> { { "port", "38094" } };
        readonly string oldDir = Environment.CurrentDirectory;
        readonly WebSocketServer server;

        public WsServerFixture()
        {
            TestSettings.Use(Settings);
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ws-" + Guid.NewGuid())).FullName;
            var config = Config.getConfig();
            server = new WebSocketServer(IPAddress.Parse(config["ip"]), int.Parse(config["port"]), true);
            server.SslConfiguration.ServerCertificate = new X509Certificate2(Path.Combine(TestSettings.BinDir, "localhost.pfx"), "PFX_PASSWORD_PLACEHOLDER");
            server.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            server.AddWebSocketService<StaWebsocketController>("/");
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
            Environment.CurrentDirectory = oldDir;
        }
    }

    public class WebsocketTests : IClassFixture<WsServerFixture>
    {
        readonly IDictionary<string, string> config;

        public WebsocketTests(WsServerFixture fixture)
        {
            TestSettings.Use(WsServerFixture.Settings);
            config = Config.getConfig();
        }

        /// <summary>
        /// Sends one command as the front end does and returns the replies that came within wait
        /// milliseconds of the first.
        /// </summary>
        List<WsMessage> Ask(WsCommandMessage command, int wait = 0)
        {
            using var ws = new WebSocket("wss://" + config["ip"] + ":" + config["port"] + "/");
            ws.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            ws.SslConfiguration.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            var received = new BlockingCollection<string>();
            ws.OnMessage += (s, e) => received.Add(e.Data);
            ws.Connect();
            var request = new WsMessage { type = "NG2-TO-APP", from = "NG2", to = "Agent", matcherId = "M1", guid = "G1", format = "JSON", message = JsonConvert.SerializeObject(command) };
            ws.Send(JsonConvert.SerializeObject(request));
            var replies = new List<WsMessage>();
            string text;
            Assert.True(received.TryTake(out text, 30000), command.action + ": no reply");
            do replies.Add(JsonConvert.DeserializeObject<WsMessage>(text));
            while (received.TryTake(out text, wait));
            return replies;
        }

        WsCommandMessage Reply(string action, string tip = "T1", string data = null)
        {
            var reply = Ask(new WsCommandMessage { action = action, tip = tip, data = data })[0];
            return JsonConvert.DeserializeObject<WsCommandMessage>(reply.message);
        }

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
            var expected = new[] { config["MachineGUID"], Dns.GetHostName(), DeviceIdAesMK.GetIP(), config["wsno"], config["brno"] };
            Assert.Equal(expected, new[] { "matcherId", "hostname", "hostip", "wsno", "brno" }.Select(k => (string)ids[k]));
            Assert.Equal(expected, new[] { "matcherId", "hostName", "ip", "wsno", "brno" }.Select(k => (string)info[k]));
        }

        [Fact]
        public void RegistrationChecksStoresAndGivesBackTheMachineKey()
        {
            Assert.Equal("{\"returnCode\":\"0\",\"description\":\"PRE-CHECK-SET-MK完成\"}", Reply("PreCheckSetMk", "HOST1").data);
            var set = JObject.Parse(Reply("SetMk", "HOST1", "WS01:s3cret").data);
            Assert.Equal(new[] { "0", "SET-MK完成" }, new[] { (string)set["returnCode"], (string)set["description"] });
            Assert.StartsWith("WS01:", (string)set["mk"]);
            Assert.Equal((string)set["mk"], (string)JObject.Parse(Reply("GetMachineKey", "HOST1").data)["mk"]);
            Assert.Equal("工作站尚未註冊，請先執行註冊作業", (string)JObject.Parse(Reply("GetMachineKey", "HOST2").data)["mk"]);
        }

        [Theory]
        [InlineData("GetMELSALIOAgent", null, "{\"returnCode\":\"0\"}")]
        [InlineData("NoSuchAction", null, "{\"returnCode\":\"-1\"}")]
        [InlineData("SetMk", "", "{\"returnCode\":\"-1\",\"description\":\"工作站驗證碼不能為空\"}")]
        public void ReturnCodeCommandsAnswerTheirCode(string action, string data, string expected)
        {
            Assert.Equal(expected, Reply(action, "HOST3", data).data);
        }
    }
}
