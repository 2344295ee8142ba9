/*
 * Reads and writes track-2 data on a magnetic card unit in one of three modes, chosen by OpenMsu:
 * mock mode (config "mock" is "true") returns canned results, printer name "LOCAL" drives the unit
 * through MRW.dll on a serial COM port, and any other name is parsed as an IP address for a TLS
 * connection to a remote unit. In remote mode each command is sent as a frame with a one-byte
 * length in front; the reply is read as one type byte plus a payload, and a framed ACK follows.
 * OpenMsu must run before MS_Read, MS_Write or CancelRequest, and CloseMsu releases the port or
 * the stream.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Windows.Forms;
using log4net;

namespace TorleRio
{
    /// <summary>
    /// Reached through Instance; the TLS stream is a static field, so it is shared by every object
    /// of this class.
    /// </summary>
    public class PromagMrwDll:MsuBase
    {
        internal string prName = "";

        private static readonly ILog logger = LogManager.GetLogger(typeof(PromagMrwDll));
        /// <summary>
        /// Lazily created by Instance.
        /// </summary>
        private static PromagMrwDll instance;

        /// <summary>
        /// Null while no remote link is open; the remote paths test it or read through ?. so that a
        /// missing link reads as zero bytes.
        /// </summary>
        private static SslStream securePrinterSocket = null;
        /// <summary>
        /// Set once by OpenMsu when config "mock" is "true" and never cleared here, so mock mode
        /// then lasts for the life of the object.
        /// </summary>
        private bool bMock;
        /// <summary>
        /// True whenever OpenMsu was given a name other than "LOCAL", even if the TLS connection
        /// then failed.
        /// </summary>
        private bool bRemoteDevice;

        internal static readonly byte ESC = 0x1B,
            ENQ = 0x05,
            ACK = 0x06,
            STX = 0x02,
            ETX = 0x03,
            NAK = 0x15;

        /// <summary>
        /// Sent through secureSocketClient, so on the wire it becomes two bytes: length 1, then
        /// ACK.
        /// </summary>
        private byte[] CLIENT_ACK = {ACK};

        [DllImport("MRW.dll", EntryPoint = "Open", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MrwOpen(Int32 i_iCommPort, String msg);

        [DllImport("MRW.dll", EntryPoint = "Close", CharSet = CharSet.Auto)]
        public static extern Int32 MrwClose();

        /// <summary>
        /// The DLL fills the caller's track buffers; every caller here passes 256-byte arrays and
        /// uses only track 2.
        /// </summary>
        [DllImport("MRW.dll", EntryPoint = "Read", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 MrwRead(UInt32 i_dwTimeout, [Out] Byte[] track1, [Out] Byte[] track2,
            [Out] Byte[] track3);

        [DllImport("MRW.dll", EntryPoint = "Write", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 MrwWrite(UInt32 i_dwTimeout, [In] Byte[] track1, [In] Byte[] track2,
            [In] Byte[] track3);

        [DllImport("MRW.dll", EntryPoint = "SetDeviceType", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 MrwSetDeviceType(Int32 i_iType);

        [DllImport("MRW.dll", EntryPoint = "SetErrorCheck", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 MrwSetErrorCheck(Int32 i_iType);

        [DllImport("MRW.dll", EntryPoint = "CancelRequest", CharSet = CharSet.Auto)]
        public static extern Int32 MrwCancelRequest();

        /// <summary>
        /// Not synchronized, so two threads making the first call at the same moment could each
        /// build an object.
        /// </summary>
        public static PromagMrwDll Instance()
        {
            if (instance == null)
            {
                instance = new PromagMrwDll();
            }

            return instance;
        }

        /// <summary>
        /// Returns 0 on success and -1 on failure; comport is used only on the local path.
        /// </summary>
        public override Int32 OpenMsu(String printerName, String comport)
        {
            logger.Debug("OpenPrinter: " + (bRemoteDevice ? 'R' : ' ') + printerName);
            // read configuration    
            string mock = Config.getConfig()["mock"];
            // The config is read on every call, and only the exact string "true" turns on mock
            // mode.
            if ("true".Equals(mock))
            {

                bMock = true;
                return 0;
            }

            if (printerName.Equals("LOCAL"))
            {
                bRemoteDevice = false;
            }
            else
            {
                bRemoteDevice = true;
            }

            if (bMock)
            {
                return 0;
            }

            // Success in remote mode means the TLS handshake and the INIT exchange in
            // secureSocketClientConect both finished.
            if (bRemoteDevice == true && printerName.Equals("LOCAL") == false)
            {
                securePrinterSocket = secureSocketClientConect(printerName);
                if (securePrinterSocket == null)
                {
                    logger.Info("OpenPrinter fail, Remote connect fail");
                    return -1;
                }
                else
                    return 0;
            }

            // The text after removing "COM" must be an integer, e.g. "com3" becomes "COM3", then
            // "3", then 3; anything else throws FormatException to the caller.
            int comPort = Int32.Parse(comport.ToUpper().Replace("COM", ""));

            MrwSetDeviceType(1);

            string port_para = "9600,o,7,1";

            // autoDetectComPort opens with the same settings string, so a port it finds matches
            // what this path opens.
            Int64 lRet = MrwOpen(comPort, port_para);
            if (lRet != 0)
            {
                logger.Info("OpenPrinter fail, Open MRW.DLL Fail  " + lRet);
                return -1;
            }
            /*for Firmware update*/
            MrwSetErrorCheck(1);
            return 0;
        }

        /// <summary>
        /// Holds lockObj from MsuBase for the whole close.
        /// </summary>
        public override Int32 CloseMsu()
        {
            lock (lockObj)
            {
                logger.Debug("CloseMsu: " + (bRemoteDevice ? 'R' : ' '));
                if (bMock)
                {
                    return 0;
                }

                if (bRemoteDevice == true)
                {
                    // Also sets the shared stream to null, so later remote reads find no link and
                    // take their failure paths.
                    secureSocketClientClose();
                    return 0;
                }

                MrwClose();
                return 0;
            }
        }

        /// <summary>
        /// Returns "code,text": "0," plus the track-2 text on success, the DLL's nonzero code plus
        /// ",msuRead Fail" on a DLL error, or "-1," plus the exception message.
        /// </summary>
        public override String MS_Read()
        {
            if (bMock)
            {
                // Mock data comes from msre-test.txt next to the running executable; a missing
                // file throws to the caller.
                StreamReader reader =
                    new StreamReader(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) +
                                     "/msre-test.txt");
                string line = reader.ReadToEnd();
                reader.Close();
                return "0," + line;
            }


            if (bRemoteDevice == true)
            {
                byte[] buffer = new byte[256];
                byte[] READ = {0x52, 0x45, 0x41, 0x44}; //("READ")
                // Sends "READ" framed as five bytes: length 4, then the four letters.
                secureSocketClient(READ, READ.Length);

                // The first reply byte is a type byte that is stored but not otherwise used; the
                // payload comes from the next Read.
                int iLen = securePrinterSocket?.Read(buffer, 0, 1) ?? 0;

                if (iLen == 1)
                {
                    int responseType = buffer[0];

                    // The payload is whatever one Read returns, up to 256 bytes.
                    iLen = securePrinterSocket.Read(buffer, 0, buffer.Length);

                    DumpDebug("MRWClient Recv", buffer, iLen);

                    secureSocketClient(CLIENT_ACK, 1);

                    byte[] data = new byte[iLen];
                    Buffer.BlockCopy(buffer, 0, data, 0, iLen);

                    // The payload goes back as decoded text, without the "0," prefix that the
                    // local path adds.
                    return System.Text.Encoding.Default.GetString(data);
                }
                // No link, or the remote unit closed it: the port here was never opened.
                return "-1,msuRead Fail";
            }

            // Read msr data
            byte[] CTrack1 = new byte[256];
            byte[] CTrack2 = new byte[256];
            byte[] CTrack3 = new byte[256];
            CTrack1.Initialize();
            CTrack2.Initialize();
            CTrack3.Initialize();
            UInt32 dwTimeout = 60000;

            try
            {
                Int64 lRet = MrwRead(dwTimeout, CTrack1, CTrack2, CTrack3);
                if (lRet != 0)
                {
                    logger.Info("msuRead fail, MRW.DLL Fail  " + lRet);
                    return lRet + ",msuRead Fail";
                }
            }
            catch (Exception ex)
            {
                logger.Info("MRW Read fail " + ex.Message);
                return "-1," + ex.Message;
            }

            // Track 2 is treated as zero-terminated: for bytes '1','2','3','4',0 the loop stops at
            // length 4, and a buffer with no zero gives the full 256.
            int length = 0;

            /*S2 determine actual length of returned track data*/
            for (length = 0; length < CTrack2.Length; length++)
                if (CTrack2[length] == 0)
                {
                    break;
                }

            byte[] data_ = new byte[length];
            Buffer.BlockCopy(CTrack2, 0, data_, 0, length);

            return "0," + System.Text.Encoding.Default.GetString(data_);
        }

        /// <summary>
        /// Returns true only when the DLL returns 0 or the remote payload is exactly the text "0".
        /// </summary>
        public override Boolean MS_Write(String msrString)
        {
            if (bMock)
            {
                return true;
            }


            if (bRemoteDevice == true)
            {
                // The command word and the data go in one frame, e.g. "WRITE" plus "1234" is nine
                // bytes, framed as ten.
                string str_msrString = "WRITE" + msrString;
                byte[] remote_msrString = System.Text.Encoding.Default.GetBytes(str_msrString);
                secureSocketClient(remote_msrString, remote_msrString.Length);

                byte[] buffer = new byte[256];

                int iLen = securePrinterSocket?.Read(buffer, 0, 1) ?? 0;

                if (iLen == 1)
                {
                    int responseType = buffer[0];

                    iLen = securePrinterSocket.Read(buffer, 0, buffer.Length);

                    DumpDebug("MRWClient Recv", buffer, iLen);

                    secureSocketClient(CLIENT_ACK, 1);

                    byte[] data = new byte[iLen];
                    Buffer.BlockCopy(buffer, 0, data, 0, iLen);
                    // Any payload other than exactly "0" counts as failure.
                    if (System.Text.Encoding.Default.GetString(data).Equals("0"))
                        return true;
                    else
                        return false;
                }
                return false;
            }


            // Write msr data
            byte[] CTrack1 = new byte[256];
            byte[] CTrack2 = new byte[256];
            byte[] CTrack3 = new byte[256];
            CTrack1.Initialize();
            CTrack2.Initialize();
            CTrack3.Initialize();
            // Only track 2 carries the data; tracks 1 and 3 go out as 256 zero bytes.
            byte[] temp = System.Text.Encoding.Default.GetBytes(msrString);
            // The copy is outside the try, so a string that encodes to more than 256 bytes throws
            // from BlockCopy to the caller.
            Buffer.BlockCopy(temp, 0, CTrack2, 0, temp.Length);
            UInt32 dwTimeout = 60000;

            try
            {
                Int64 lRet = MrwWrite(dwTimeout, CTrack1, CTrack2, CTrack3);
                if (lRet != 0)
                {
                    logger.Info("msuWrite fail, MRW.DLL Fail  " + lRet);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.Info("MRW msuWrite fail " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Mock mode returns true; a remote call with no open stream returns false at once.
        /// </summary>
        public Boolean CancelRequest()
        {
            logger.Debug("CancelRequest: " + (bRemoteDevice ? 'R' : ' '));
            if (bMock)
            {
                return true;
            }


            if (bRemoteDevice == true)
            {
                /*S2 for client side request server to cancel any request is ongoing */
                if (securePrinterSocket == null)
                {
                    return false;
                }

                // "CANCEL" is framed as seven bytes, with 6 as the length byte.
                byte[] cancelCommand = System.Text.Encoding.Default.GetBytes("CANCEL");
                secureSocketClient(cancelCommand, cancelCommand.Length);

                byte[] buffer = new byte[256];

                // Unlike MS_Read and MS_Write, this Read is not guarded by ?., which the null test
                // just above makes unnecessary.
                int iLen = securePrinterSocket.Read(buffer, 0, 1);

                if (iLen == 1)
                {
                    int responseType = buffer[0];

                    iLen = securePrinterSocket.Read(buffer, 0, buffer.Length);

                    DumpDebug("MRWClient Recv", buffer, iLen);

                    secureSocketClient(CLIENT_ACK, 1);

                    byte[] data = new byte[iLen];
                    Buffer.BlockCopy(buffer, 0, data, 0, iLen);
                    if (System.Text.Encoding.Default.GetString(data).Equals("0"))
                        return true;
                    else
                        return false;
                }
            }


            try
            {
                Int64 lRet = MrwCancelRequest();
                if (lRet != 0)
                {
                    logger.Info("msuCancel fail, MRW.DLL Fail  " + lRet);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.Info("MRW msuWrite fail " + ex.Message);
            }

            return false;
        }


        /// <summary>
        /// The port configured as "printerComPort" is reported as absent, so the scan skips it even
        /// when the system lists it.
        /// </summary>
        public bool checkComportExist(int i)
        {
            var comport = "COM" + i;

            // for S1 new msr, do not auto detect serialportname from bluetooth device.
            if (comport.Equals(Config.getConfig()["printerComPort"]))
            {
                return false;
            }

            // A port counts only if its name matches a system-listed name exactly, e.g. "COM3".
            var serialPortNames = SerialPort.GetPortNames();
            foreach (string com in serialPortNames)
            {
                if (com.Equals(comport))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tries COM1 through COM10 in order and returns the first number where MrwOpen returns 0,
        /// or -1 if none does.
        /// </summary>
        public override int autoDetectComPort()
        {
            var minPortNo = 1;
            ushort maxPortNo = 10;
            var targetPortNo = -1;
            for (ushort i = (ushort)minPortNo; i <= maxPortNo; i++)
            {
                if (checkComportExist(i) == false)
                {
                    continue;
                }
                var sb = new StringBuilder("Auto detecting com port");
                sb.Append(" COM").Append(i).Append("...");
                // The StringBuilder text is built here but never logged.
                long lRet = MrwOpen(i, "9600,o,7,1");
                if (lRet != 0)
                {
                    sb.Append(" ==> error code: ").Append(lRet);
                }
                else
                {
                    targetPortNo = i;
                    sb.Append(" ==> ok");
                    break;
                }
            }
            if (targetPortNo >= 0)
            {
                // The found port is closed again, so a later OpenMsu can open it.
                MrwClose();
                logger.Debug("Auto detection has found an Promag MRW device is connected on COM" +
                             targetPortNo
                );
                return targetPortNo;
            }
            logger.Debug("Auto detection cannot find any Promag MRW device on this computer!");
            return targetPortNo;
        }

        /// <summary>
        /// Writes one frame, [length][payload]; a null stream is only logged, and write errors are
        /// logged and swallowed, so callers see failure only through the later Read.
        /// </summary>
        private static void secureSocketClient(Byte[] buff, Int32 length)
        {
            if (securePrinterSocket == null)
            {
                logger.Info("secureSocketClient :  null");
                return;
            }

            try
            {
                // The length header is a single byte, so the frame format carries at most 255
                // payload bytes; the cast keeps only the low 8 bits of a larger length.
                byte[] reqPacket = new byte[length + 1];
                Buffer.BlockCopy(buff, 0, reqPacket, 1, length);
                reqPacket[0] = (byte)length;

                securePrinterSocket.Write(reqPacket);
                DumpDebug("MRWClient Send", reqPacket, reqPacket.Length);
            }
            catch (ArgumentNullException ane)
            {
                logger.Info("ArgumentNullException :  " + ane.ToString());
            }
            catch (SocketException se)
            {
                logger.Info("SocketException : " + se.ToString());
            }
            catch (Exception e)
            {
                logger.Info("Unexpected exception : " + e.ToString());
            }
        }

        /// <summary>
        /// Calling it again after a close, or before any open, does nothing.
        /// </summary>
        private static void secureSocketClientClose()
        {
            if (securePrinterSocket == null)
            {
                return;
            }

            securePrinterSocket.Close();
            securePrinterSocket = null;
        }

        /// <summary>
        /// Returns an authenticated stream after the INIT exchange, or null after logging; only
        /// SocketException is caught at the outer level, so a bad address or port string or a
        /// certificate load failure throws to OpenMsu's caller.
        /// </summary>
        private static SslStream secureSocketClientConect(string remoteIPAddress)
        {
            try
            {
                // Written directly, not through secureSocketClient, so the array carries its own
                // leading length byte in the same frame format.
                byte[] INIT = {0x04, 0x49, 0x4e, 0x49, 0x54}; //("INIT")

                // The client certificate is loaded from torlerio.pfx in the application's startup
                // folder.
                var certificate =
                    new X509Certificate2(
                        Application.StartupPath + "/torlerio.pfx",
                        "<certificate-password>");

                X509CertificateCollection certificates = new X509CertificateCollection(new X509Certificate[] { certificate });

                IPAddress ipAddress = IPAddress.Parse(remoteIPAddress);

                string msuTcpPort = Config.getConfig()["msuTcpPort"];
                IPEndPoint remoteEP = new IPEndPoint(ipAddress, int.Parse(msuTcpPort));
                IPEndPoint localEndPoint = new IPEndPoint(ipAddress, int.Parse(msuTcpPort));

                // Create a TCP/IP socket.
                TcpClient securePrinterClient = new TcpClient(remoteIPAddress, int.Parse(msuTcpPort));

                SslStream secureStream =
                new SslStream(securePrinterClient.GetStream(), false,
                    new RemoteCertificateValidationCallback(RemoteServer.ValidateServerCertificate),
                    null
                );
                try
                {
                    // The server name must match the one the validation callback accepts; only TLS
                    // 1.2 is offered and the revocation check is off.
                    secureStream.AuthenticateAsClient("MelsalioSslSocketCertificate", certificates,
                        System.Security.Authentication.SslProtocols.Tls12, false);
                }
                catch (System.Security.Authentication.AuthenticationException e)
                {
                    logger.Info("Exception: " + e.Message);
                    if (e.InnerException != null)
                    {
                        logger.Info("Inner exception: " + e.InnerException.Message);
                    }

                    logger.Info("Authentication failed - closing the connection.");
                    securePrinterClient.Close();
                    return null;
                }

                try
                {
                    // Send the data through the socket.    
                    secureStream.Write(INIT);
                    // The reply to INIT, up to 8 bytes, is read but not inspected; any reply
                    // counts as success.
                    byte[] msg = new byte[8];
                    secureStream.Read(msg, 0, msg.Length);

                    return secureStream;
                }
                catch (ArgumentNullException ane)
                {
                    logger.Info("socketClientConect ArgumentNullException :  " + ane.ToString());
                }
                catch (SocketException se)
                {
                    logger.Info("socketClientConect SocketException :  " + se.ToString());
                }
                catch (Exception e)
                {
                    logger.Info("socketClientConect Unexpected exception :  " + e.ToString());

                }
                // Reached only when the INIT exchange threw, so the TCP client is closed before
                // returning null.
                securePrinterClient.Close();
            }

            catch (SocketException se)
            {
                logger.Info("socketClientConect SocketException :  " + se.ToString());
                return null;
            }

            return null;
        }

        /// <summary>
        /// Opens the local serial unit on the port named by config "msuComPort" and closes it
        /// again; in mock mode OpenMsu returns 0, so this returns true.
        /// </summary>
        public override bool detectConnected()
        {
            // read configuration    
            var Port = Config.getConfig()["msuComPort"];
            logger.Debug("detectComPort: OpenMsu()" + Port);
            if (OpenMsu("LOCAL", Port) != 0)
            {
                return false;
            }

            // The open is only a probe, so the port is released at once.
            CloseMsu();

            return true;
        }
    }
}
