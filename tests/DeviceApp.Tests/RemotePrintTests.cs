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
        static readonly X509Certificate2 WorkstationCertificate = new X509Certificate2(Path.Combine(TestSettings.BinDir, "torlerio.pfx"), "<certificate-password>");

        /// <summary>
        /// A client of the print service, as IBM9068Dll's remote side connects (the service starts
        /// 3 s late); it trusts the workstations' certificate, torlerio.pfx.
        /// </summary>
        static SslStream Connect(int port, X509CertificateCollection certificates)
        {
            TcpClient tcp = null;
            for (int i = 0; i < 100 && tcp == null; i++)
            {
                try { tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 }; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            var ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => c.GetCertHashString() == WorkstationCertificate.GetCertHashString());
            ssl.AuthenticateAsClient("MelsalioSslSocketCertificate", certificates, SslProtocols.Tls12, false);
            return ssl;
        }

        /// <summary>
        /// Sends a frame (two-byte length, then the text), in pieces as TCP may deliver it when
        /// asked, and gives back the three-byte reply.
        /// </summary>
        static string Send(SslStream ssl, string text, bool inPieces = false)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            byte[] frame = new[] { (byte)(body.Length / 256), (byte)(body.Length % 256) }.Concat(body).ToArray();
            foreach (var piece in inPieces ? new[] { frame.Take(2), frame.Skip(2).Take(7), frame.Skip(9) } : new[] { frame })
            {
                ssl.Write(piece.ToArray());
                ssl.Flush();
                if (inPieces) Thread.Sleep(300);
            }
            var reply = new byte[3];
            ssl.Read(reply, 0, 3);
            return BitConverter.ToString(reply);
        }

        /// <summary>A certificate with the workstations' subject that the test issues itself (openssl).</summary>
        static X509Certificate2 SelfIssued()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "self-" + Guid.NewGuid())).FullName;
            Assert.True(TestSettings.Bash("cd $1 && openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=MelsalioSslSocketCertificate -days 1 -keyout k.pem -out c.pem"
                + " && openssl pkcs12 -export -in c.pem -inkey k.pem -passout pass:x -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out self.pfx", dir));
            var certificate = new X509Certificate2(Path.Combine(dir, "self.pfx"), "x");
            Directory.Delete(dir, true);
            return certificate;
        }

        [Fact]
        public void PrintServicePrintsTheFramesOfACertifiedWorkstationAndRefusesOthers()
        {
            int port = TestSettings.FreePort();
            string bin = TestSettings.BinDir, printerFile = Path.Combine(bin, "remote-printer.bin");
            File.Delete(printerFile);
            var certificates = new X509CertificateCollection { WorkstationCertificate };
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
                    Assert.ThrowsAny<Exception>(() => Send(Connect(port, new X509CertificateCollection { SelfIssued() }), "INIT"));
                    // A client gone during the handshake ends only its own connection.
                    new TcpClient("127.0.0.1", port).Close();
                    using (SslStream ssl = Connect(port, certificates))
                    {
                        // A frame longer than the service's buffer is still one frame.
                        Assert.Equal("00-01-06", Send(ssl, "INIT" + new string('x', 9000)));
                        Assert.Equal("00-01-06", Send(ssl, "PRNT遠端列印 REMOTE\n", true));
                        Assert.Equal("00-01-06", Send(ssl, "PRNT&EJT&"));
                    }
                    // A frame that fails ends its session only, and frees the printer for the next.
                    using (SslStream ssl = Connect(port, certificates))
                        Record.Exception(() => Send(ssl, "PRNT&SKIP=x&"));
                    using (SslStream ssl = Connect(port, certificates))
                        Assert.Equal("00-01-06", Send(ssl, "INIT"));
                }
                finally
                {
                    service.StandardInput.Close();
                    if (!service.WaitForExit(20000)) service.Kill();
                }
            }
            string printed = BitConverter.ToString(File.ReadAllBytes(printerFile));
            // The text, then the eject; each later session's open probes the printer with a CR.
            Assert.Contains(BitConverter.ToString(Encoding.GetEncoding(950).GetBytes("遠端列印 REMOTE\r\n\f")), printed);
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
