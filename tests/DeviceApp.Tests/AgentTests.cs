using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DeviceApp.Tests
{
    public class AgentTests
    {
        // Kept open to the end of the run: a closed link makes the agent reactivate in a loop.
        static TcpClient serverLink;

        [Fact]
        public void AgentActivatesThenSaysHelloOnItsLink()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int mgmPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var mgm = new HttpListener();
            mgm.Prefixes.Add($"http://127.0.0.1:{mgmPort}/");
            mgm.Start();
            var ws = new TcpListener(IPAddress.Loopback, 0);
            ws.Start();
            TestSettings.Use(new Dictionary<string, string> {
                { "mgmUrl", $"http://127.0.0.1:{mgmPort}/activate" },
                { "wsUrl", $"ws://127.0.0.1:{((IPEndPoint)ws.LocalEndpoint).Port}/AppToServer/" } });
            var settings = ng2app.SingletonSession.GetInstance.settingsDictionary;
            new Thread(ng2app.Ng2Agent.reconnect) { IsBackground = true }.Start();

            var pending = mgm.BeginGetContext(null, null);
            Assert.True(pending.AsyncWaitHandle.WaitOne(10000));
            var post = mgm.EndGetContext(pending);
            var activation = JObject.Parse(new StreamReader(post.Request.InputStream).ReadToEnd());
            var reply = Encoding.UTF8.GetBytes("{\"status\":\"OK\"}");
            post.Response.ContentLength64 = reply.Length;
            post.Response.OutputStream.Write(reply, 0, reply.Length);
            post.Response.Close();
            mgm.Stop();
            Assert.Equal("Activate-Agent", (string)activation["action"]);
            Assert.Equal(settings["brno"], (string)activation["brno"]);
            Assert.Equal(settings["wsno"], (string)activation["wsno"]);
            Assert.Equal(settings["MachineGUID"], (string)activation["machineGuid"]);
            Assert.True((bool)activation["reuseMatcherId"]);

            Assert.True(ws.Server.Poll(10000000, SelectMode.SelectRead));
            serverLink = ws.AcceptTcpClient();
            ws.Stop();
            serverLink.ReceiveTimeout = 10000;
            var reader = new BinaryReader(serverLink.GetStream());
            var request = "";
            while (!request.EndsWith("\r\n\r\n"))
                request += (char)reader.ReadByte();
            Assert.StartsWith("GET /AppToServer/" + settings["MachineGUID"] + " ", request);
            var key = Regex.Match(request, @"Sec-WebSocket-Key: *(\S+)").Groups[1].Value;
            var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            serverLink.GetStream().Write(head, 0, head.Length);
            reader.ReadByte();
            int size = reader.ReadByte() & 127;
            if (size == 126)
                size = reader.ReadByte() << 8 | reader.ReadByte();
            var mask = reader.ReadBytes(4);
            var data = reader.ReadBytes(size);
            for (int i = 0; i < size; i++)
                data[i] ^= mask[i % 4];
            var hello = JObject.Parse(Encoding.UTF8.GetString(data));
            Assert.Equal("Hello", (string)hello["message"]);
            Assert.Equal(settings["brno"] + settings["wsno"], (string)hello["to"]);
        }
    }
}
