using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using ng2app;
using TorleRio;
using Xunit;

namespace DeviceApp.Tests
{
    /// <summary>
    /// Printing on another workstation's passbook printer: the test plays the other workstation
    /// against the program's RemoteServer (TLS print service, UDP discovery).
    /// </summary>
    public class RemotePrintTests
    {
        /// <summary>A client of the print service, as IBM9068Dll's remote side connects (the service starts 3 s late).</summary>
        static SslStream Connect(int port, X509CertificateCollection certificates)
        {
            TcpClient tcp = null;
            for (int i = 0; i < 100 && tcp == null; i++)
            {
                try { tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 }; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            var ssl = new SslStream(tcp.GetStream(), false, RemoteServer.ValidateServerCertificate);
            ssl.AuthenticateAsClient("MelsalioSslSocketCertificate", certificates, SslProtocols.Tls12, false);
            return ssl;
        }

        /// <summary>Sends a frame (two-byte length, then the text) and gives back the three-byte reply.</summary>
        static string Send(SslStream ssl, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            ssl.Write(new[] { (byte)(body.Length / 256), (byte)(body.Length % 256) }.Concat(body).ToArray());
            var reply = new byte[3];
            ssl.Read(reply, 0, 3);
            return BitConverter.ToString(reply);
        }

        [Fact]
        public void PrintServicePrintsTheFramesOfACertifiedWorkstationAndRefusesOthers()
        {
            int port = TestSettings.FreePort();
            string bin = TestSettings.BinDir, printerFile = Path.Combine(bin, "remote-printer.bin");
            File.Delete(printerFile);
            var certificate = new X509Certificate2(Path.Combine(bin, "torlerio.pfx"), "<certificate-password>");
            // The service loads torlerio.pfx from Application.StartupPath, the folder of the assembly
            // the process started, so it runs in a process started from the bin folder (csharp.exe
            // copied there runs the calls; the launcher copy makes config.xml beside MainModule).
            File.Copy("/usr/bin/mono-sgen", Path.Combine(bin, "DeviceApp"), true);
            File.Copy("/usr/lib/mono/4.5/csharp.exe", Path.Combine(bin, "csharp.exe"), true);
            File.WriteAllText(Path.Combine(bin, "remote-print-service.csx"), "TorleRio.Config.getConfig()[\"printerTcpPort\"] = \"" + port + "\"; TorleRio.Config.getConfig()[\"printerPageWaitMilliSecs\"] = \"0\";\n"
                + "TorleRio.RemoteServer.startPrinterService(); System.Console.ReadLine(); TorleRio.RemoteServer.stopPrinterService();");
            var psi = new ProcessStartInfo(Path.Combine(bin, "DeviceApp"), Path.Combine(bin, "csharp.exe") + " -r:DeviceApp.exe remote-print-service.csx")
            { WorkingDirectory = bin, UseShellExecute = false, RedirectStandardInput = true };
            psi.EnvironmentVariables["PRINTER_FILE"] = printerFile;
            using (Process service = Process.Start(psi))
            {
                try
                {
                    Assert.ThrowsAny<Exception>(() => Send(Connect(port, null), "INIT"));
                    using (SslStream ssl = Connect(port, new X509CertificateCollection { certificate }))
                    {
                        Assert.Equal("00-01-06", Send(ssl, "INIT"));
                        Assert.Equal("00-01-06", Send(ssl, "PRNT遠端列印 REMOTE\n"));
                        Assert.Equal("00-01-06", Send(ssl, "PRNT&EJT&"));
                    }
                }
                finally
                {
                    service.StandardInput.Close();
                    if (!service.WaitForExit(20000)) service.Kill();
                }
            }
            string printed = BitConverter.ToString(File.ReadAllBytes(printerFile));
            Assert.Contains(BitConverter.ToString(Encoding.GetEncoding(950).GetBytes("遠端列印 REMOTE\r\n")), printed);
            Assert.EndsWith("-0C", printed);
        }

        [Fact]
        public void AWorkstationThatAnswersIsRecordedInTheWorkstationList()
        {
            // Only the answer: asking (FormPrintError) broadcasts on the subnet of the host name's
            // addresses, which under Mono are the network interfaces' (not loopback) here.
            int port = TestSettings.FreePort();
            TestSettings.Use(new Dictionary<string, string> { { "printerTcpPort", port.ToString() } });
            RemoteServer.startBroadcastService();
            var answered = new WorkstationInfo { wsno = "WS42", ip = "127.0.0.2" };
            try
            {
                // Another workstation's answer; the service ignores datagrams from this host's own addresses.
                using (var other = new UdpClient(new IPEndPoint(IPAddress.Parse(answered.ip), 0)))
                    for (int i = 0; i < 50 && !TorleRio.Config.GetWsinfos().Contains(answered); i++)
                    {
                        other.Send(Encoding.UTF8.GetBytes(answered.wsno), 4, "127.0.0.1", port);
                        Thread.Sleep(100);
                    }
                Assert.Equal(answered.ip, TorleRio.Config.GetWsinfos().Single(w => w.Equals(answered)).ip);
            }
            finally { TorleRio.Config.GetWsinfos().Remove(answered); }
        }
    }
}
