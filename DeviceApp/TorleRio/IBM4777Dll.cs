/*
 * Drives a magnetic stripe reader and writer, either through a native driver on a local serial
 * port or by relaying commands over a TLS connection to a remote host. OpenMsu picks the path. A
 * "mock" setting bypasses the device, the name LOCAL opens the serial port under lock4777Obj, and
 * any other name is parsed as an IP address and connected into one shared static stream. MS_Read,
 * MS_Write and CancelRequest branch the same way: remote requests go out as length-prefixed
 * frames, and a reply is read in two steps and answered with an ACK frame. Local reads and writes
 * convert between the driver's record buffer and text through unpackMagneticStripData and
 * packMagneticStripData.
 */
using log4net;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorleRio
{
    //IBM4777Dll.WNT77MAG_API.
    public class IBM4777Dll : MsuBase
    {
        /// <summary>
        /// Bit flags for the three tracks. They are ORed into the read mask and tested against the
        /// track byte of each read record and the track number passed to packMagneticStripData.
        /// </summary>
        public static int TRACK_1 = 0x04;
        public static int TRACK_2 = 0x02;
        public static int TRACK_3 = 0x01;
        /// <summary>
        /// ORed into the read mask beside the track bits, so the mask MS_Read passes to the driver
        /// is 0x8000 | 0x02 | 0x01 = 0x8003.
        /// </summary>
        public static int RETURN_WHEN_READ_FAILED = 0x8000;

        /// <summary>
        /// One-byte payload returned after each remote reply; secureSocketClient frames it, so it
        /// goes out as the two bytes 1, ACK.
        /// </summary>
        private byte[] CLIENT_ACK = { ACK };
        internal string prName = "";
        protected static readonly object lock4777Obj = new object();
        private static readonly ILog logger = LogManager.GetLogger(typeof(IBM4777Dll));

        /// <summary>
        /// One TLS stream shared by every instance. OpenMsu sets it, CloseMsu closes it and sets it
        /// to null, and all remote requests write to and read from it.
        /// </summary>
        private static SslStream securePrinterSocket = null;

        private DateTime dtCancel;

        private static IBM4777Dll instance = null;

        /// <summary>
        /// Set only by OpenMsu when the "mock" setting is "true". It makes reads return a test file
        /// and makes writes and cancels succeed without a device.
        /// </summary>
        private bool bMock = false;
        /// <summary>
        /// Chosen again on each OpenMsu: false for the name LOCAL, true for any other name.
        /// </summary>
        private bool bRemoteDevice = false;
        /// <summary>
        /// Driver handle of the open local port. 0 means no port is open, which OpenMsu, CloseMsu
        /// and CancelRequest test before calling the driver.
        /// </summary>
        public int intPtrHandle = 0;
        /// <summary>
        /// 0 until a first open has read the device parameters. CancelRequest sets it back to 0 so
        /// that parameters are read again.
        /// </summary>
        public int initFlag = 0;
        private bool bCancel = false;

        [System.Runtime.InteropServices.DllImport("WNT77MAG.dll")]
        public static extern ushort MagOpen(ref int handle);

        [System.Runtime.InteropServices.DllImport("WNT77MAG.dll")]
        public static extern ushort MagOpenParms(ref int handle, [System.Runtime.InteropServices.Out] ushort comPort, [System.Runtime.InteropServices.Out] ushort mode, [System.Runtime.InteropServices.Out] bool optionS);

        [System.Runtime.InteropServices.DllImport("WNT77MAG.dll")]
        public static extern ushort MagClose([System.Runtime.InteropServices.In] int handle);

        [System.Runtime.InteropServices.DllImport("WNT77MAG.dll")]
        public static extern ushort MagAbort([System.Runtime.InteropServices.In] int handle);

        [System.Runtime.InteropServices.DllImport("WNT77MAG.dll")]
        public static extern ushort MagResetDevice([System.Runtime.InteropServices.In] int handle);

        [System.Runtime.InteropServices.DllImport("WNT77MAG.dll")]
        //並沒有用到
        public static extern ushort MagLoadDevParms([System.Runtime.InteropServices.In] int handle, [System.Runtime.InteropServices.Out] byte[] param);

        [System.Runtime.InteropServices.DllImport("WNT77MAG.dll")]
        public static extern ushort MagReadDevParms([System.Runtime.InteropServices.In] int handle, [System.Runtime.InteropServices.In] byte[] param, [System.Runtime.InteropServices.In] ref ushort transferCount);

        [System.Runtime.InteropServices.DllImport("WNT77MAG.dll")]
        public static extern ushort MagReadData([System.Runtime.InteropServices.In] int handle, [System.Runtime.InteropServices.In] ushort track, [System.Runtime.InteropServices.In] byte[] param, [System.Runtime.InteropServices.In] ref ushort transferCount);

        [System.Runtime.InteropServices.DllImport("WNT77MAG.dll")]
        public static extern ushort MagEncodeData([System.Runtime.InteropServices.In] int handle, [System.Runtime.InteropServices.In] ushort length, [System.Runtime.InteropServices.In] byte[] msrData);
        internal static readonly byte ESC = 0x1B;
        internal static readonly byte ENQ = 0x05;
        internal static readonly byte ACK = 0x06;
        internal static readonly byte STX = 0x02;
        internal static readonly byte ETX = 0x03;
        internal static readonly byte NAK = 0x15;

        /// <summary>
        /// Creates the instance on the first call, and later calls return that same object.
        /// </summary>
        public static IBM4777Dll Instance()
        {
            if (instance == null)
            {
                instance = new IBM4777Dll();
            }
            return instance;
        }

        public override int OpenMsu(String printerName, String comport)
        {
            // When the "mock" setting is "true", no device or connection is opened and 0 is
            // returned.
            String mock = Config.getConfig()["mock"];
            if ("true".Equals(mock))
            {//hack for Mock
                bMock = true;
                return 0;
            }

            logger.Debug("OpenMsu: " + (bRemoteDevice ? 'R' : ' ') + printerName);
            // The name LOCAL selects the serial driver; any other name is taken as the remote
            // host's IP address.
            if (printerName.Equals("LOCAL")) bRemoteDevice = false;
            else bRemoteDevice = true;
            if (bRemoteDevice && printerName.Equals("LOCAL") == false)
            {
                // A link left from an earlier open is closed before the new one replaces it.
                securePrinterSocket?.Close();
                securePrinterSocket = secureSocketClientConect(printerName);
                if (securePrinterSocket == null)
                {
                    logger.Debug("OpenMsu fail, Remote connect fail");
                    return -1;
                }
                return 0;
            }

            //依Config裡的com porc編號************************++
            lock (lock4777Obj) //All request to device must sync
            {
                // Example: "com3" becomes "COM3", then "3", then port 3. Text that is not a number
                // once COM is removed makes int.Parse throw, and that exception is not caught
                // here.
                ushort comPort = (ushort)int.Parse(comport.ToUpper().Replace("COM", ""));

                ushort mode = 0x0001;
                bool optionS = false;

                bCancel = false;

                //執行序2進來
                if (intPtrHandle != 0)
                {
                    // A port that is already open is reused and reported as success without
                    // another driver call.
                    return 0;
                }

                // The first open, or the first after CancelRequest, also reads 24 bytes of device
                // parameters into a buffer that is then discarded. initFlag is set only when both
                // calls succeed.
                if (initFlag == 0) //First Time Call will do MagOpenParms
                {
                    ushort ret = MagOpenParms(ref intPtrHandle, comPort, mode, optionS);
                    if (ret != 0)
                    {
                        logger.Info("OpenMsu fail, Open WNT77MAG.dll init Fail  " + ret);
                        return -1;
                    }

                    byte[] param = new byte[24];
                    ushort length = 24;
                    ret = MagReadDevParms(intPtrHandle, param, ref length);
                    if (ret != 0)
                    {
                        logger.Info("OpenMsu fail, Open WNT77MAG.dll init Fail  " + ret);
                        // The port is closed again, so the next open starts over.
                        MagClose(intPtrHandle);
                        intPtrHandle = 0;
                        return -1;
                    }
                    initFlag = 1;
                }
                else
                {
                    if (intPtrHandle == 0)
                    {
                        // Later opens skip the parameter read and only open the port.
                        ushort ret = MagOpenParms(ref intPtrHandle, comPort, mode, optionS);
                        if (ret != 0)
                        {
                            logger.Info("OpenMsu fail, Open WNT77MAG.dll init Fail  " + ret);
                            return -1;
                        }
                    }
                }
           }
            return 0;
        }

        public override int CloseMsu()
        {
            //QA感測器離開的時後會二次click Close 導致當掉不夠嚴謹
            logger.Debug("CloseMsu Try Enter");
            dtCancel = DateTime.Now;
            // For a remote device the stream is closed and dropped. No lock is taken and the local
            // handle is left as it is.
            if (bRemoteDevice)
            {
                secureSocketClientClose();
                return 0;
            }
            // OpenMsu may hold lock4777Obj while it is blocked inside the driver. The wait is capped
            // at 100 ms, and if it runs out, close gives up and still returns 0.
            if (System.Threading.Monitor.TryEnter(lock4777Obj, 100)) //In case OpenMsu Stuck in this object locker, We can't lock it, otherwise will deadlock
            {
                try
                {
                    logger.Debug("CloseMsu: entered  " + intPtrHandle);
                    // Only a positive handle is closed, so a second close finds 0 and does
                    // nothing.
                    if (intPtrHandle > 0)
                    {
                        logger.Debug("CloseMsu: MagClose " + intPtrHandle);
                        MagClose(intPtrHandle);
                        intPtrHandle = 0;
                    }
                    logger.Debug("CloseMsu: leave");
                    return 0;
                }
                finally
                {
                    System.Threading.Monitor.Exit(lock4777Obj);
                }
            }
            else
            {
                logger.Debug("CloseMsu Exit");
                return 0;
            }
        }

        public override string MS_Read()
        {
            if (bMock == true)
            {
                // Mock mode returns the whole content of msre-test.txt next to the executable,
                // prefixed with the success code 0.
                System.IO.StreamReader reader = new System.IO.StreamReader(System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "/msre-test.txt");
                string line = reader.ReadToEnd();
                reader.Close();
                return "0," + line;
            }

            if (bRemoteDevice)
            {
                // Request payload for a remote read; secureSocketClient adds the length byte in
                // front.
                byte[] buff = new byte[] { 0x52, 0x45, 0x41, 0x44 };
                if (!secureSocketClient(buff, buff.Length)) return "-1,msuRead Fail";
                byte[] reply = new byte[256];
                // The first reply byte is read alone. The rest is then read into the same buffer
                // from index 0, so that first byte is not part of the returned text.
                int receive = securePrinterSocket.Read(reply, 0, 1);
                // If the first read does not return exactly one byte, execution continues to the
                // local driver read below.
                if (receive == 1)
                {
                    receive = securePrinterSocket.Read(reply, 0, reply.Length);
                    DumpDebug("MRWClient Recv", reply, receive);
                    //Send ACK back;
                    secureSocketClient(CLIENT_ACK, 1);
                    byte[] newBuff = new byte[receive];
                    System.Buffer.BlockCopy(reply, 0, newBuff, 0, receive);
                    // The remote text is returned as received, without the "0," prefix that local
                    // results get.
                    return System.Text.Encoding.Default.GetString(newBuff);
                }
            }
            // Tracks 2 and 3 are read into a 512-byte buffer that unpackMagneticStripData parses
            // afterwards.
            ushort track = (ushort)(RETURN_WHEN_READ_FAILED | TRACK_2 | TRACK_3);
            byte[] credentialDataBuffer = new byte[512];
            ushort dataMaxLength = 512;
            try
            {
                ushort ret = MagReadData(intPtrHandle, track, credentialDataBuffer, ref dataMaxLength);
                if (ret != 0)
                {
                    // Driver code 1550 is returned as -9 and 1552 as -8. Any other nonzero code is
                    // returned with its own number, and an exception from the call as -1.
                    if (ret == 1550)
                    {
                        logger.Info("msuRead User Cancel");
                        return "-9,User Cancel";
                    }
                    else if (ret == 1552)
                    {
                        logger.Info("msuRead Empty " + ret);
                        return "-8,Empty Stripe";
                    }
                    else
                    {
                        logger.Info("msuRead fail, WNT77MAG.dll Fail  " + ret);
                        return ret + ",msuRead Fail";
                    }
                }
            }
            catch (Exception e)
            {
                logger.Info("IBM4777 Read fail " + e.Message);
                return "-1," + e.Message;
            }
            string data = unpackMagneticStripData(credentialDataBuffer);
            logger.Info("IBM4777 Read " + data);
            return "0," + data;
        }

        public override bool MS_Write(string msrString)
        {

            try
            {
                if (bMock == true)
                {
                    return true;
                }

                if (bRemoteDevice)
                {
                    // The text to encode follows the command word in the same frame. A reply of
                    // exactly "0" means success, and any other reply gives false.
                    string data = "WRITE" + msrString;
                    byte[] buff = System.Text.Encoding.Default.GetBytes(data);
                    if (!secureSocketClient(buff, buff.Length)) return false;
                    byte[] reply = new byte[256];
                    int receive = securePrinterSocket.Read(reply, 0, 1);
                    if (receive == 1)
                    {
                        receive = securePrinterSocket.Read(reply, 0, reply.Length);

                        DumpDebug("MRWClient Recv", reply, receive);
                        //Send ACK back;
                        secureSocketClient(CLIENT_ACK, 1);
                        byte[] newBuff = new byte[receive];
                        System.Buffer.BlockCopy(reply, 0, newBuff, 0, receive);

                        if (Encoding.Default.GetString(newBuff).Equals("0")) return true;
                        else return false;
                    }
                }
                // Locally the text is written to track 2 only. For example, "123" is packed as the
                // bytes 4, 2, 1, 2, 3.
                byte[] buffer = packMagneticStripData(msrString, TRACK_2);
                ushort ret = MagEncodeData(intPtrHandle, (ushort)buffer.Length, buffer);
                if (ret != 0)
                {
                    logger.Info("msuWrite fail, WNT77MAG.dll Fail  " + ret);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Debug("MRW msuWrite fail " + e.Message);
                return false;
            }
        }

        public bool CancelRequest()
        {
            // With initFlag cleared, the next OpenMsu that finds no open handle reads the device
            // parameters again.
            initFlag = 0; //hack Force remove init flag
            bCancel = true;
            logger.Debug("CancelRequest: " + (bRemoteDevice ? 'R' : ' '));
            if (bMock == true)
            {
                return true;
            }

            if (bRemoteDevice)
            {
                // Without an open remote stream the cancel fails here and does not fall through to
                // the local path.
                if (securePrinterSocket == null)
                {
                    return false;
                }
                string data = "CANCEL";
                byte[] buff = System.Text.Encoding.Default.GetBytes(data);
                if (!secureSocketClient(buff, buff.Length)) return false;
                byte[] reply = new byte[256];
                int receive = securePrinterSocket.Read(reply, 0, 1);

                if (receive == 1)
                {
                    receive = securePrinterSocket.Read(reply, 0, reply.Length);
                    DumpDebug("MRWClient Recv", reply, receive);
                    //Send ACK back;
                    secureSocketClient(CLIENT_ACK, 1);
                    byte[] newBuff = new byte[receive];
                    System.Buffer.BlockCopy(reply, 0, newBuff, 0, receive);

                    if (Encoding.Default.GetString(newBuff).Equals("0")) return true;
                    else return false;
                }
            }

            try
            {
                // With no open local port there is nothing to abort, and that counts as success.
                if (intPtrHandle == 0)
                {
                    return true;
                }
                ushort ret = MagAbort(intPtrHandle);
                if (ret != 0)
                {
                    logger.Info("CancelRequest fail, WNT77MAG.dll Fail  " + ret);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Debug("MRW CancelRequest fail " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// False when the request could not be sent, so the caller reads no reply.
        /// </summary>
        private static bool secureSocketClient(byte[] buff, int length)
        {
            if (securePrinterSocket == null)
            {
                logger.Info("secureSocketClient :  null");
                return false;
            }
            try
            {
                // Frames the payload as one length byte followed by the bytes; a one-byte ACK goes
                // out as 1, ACK. The length is cast to a byte, so only its low 8 bits are sent.
                byte[] sendBuffer = new byte[length + 1];
                System.Buffer.BlockCopy(buff, 0, sendBuffer, 1, length);
                sendBuffer[0] = (byte)length;

                securePrinterSocket.Write(sendBuffer);

                DumpDebug("MRWClient Send", sendBuffer, sendBuffer.Length);
                return true;
            }
            catch (ArgumentNullException e)
            {
                logger.Debug("ArgumentNullException :  " + e.ToString());
            }
            catch (SocketException e)
            {
                logger.Debug("SocketException : " + e.ToString());
            }
            catch (Exception e)
            {
                logger.Debug("Unexpected exception : " + e.ToString());
            }
            // Any exception while writing is logged and reported as false.
            return false;
        }

        private static void secureSocketClientClose()
        {
            securePrinterSocket?.Close();
            securePrinterSocket = null;
        }

        private static SslStream secureSocketClientConect(string remoteIPAddress)
        {
            try
            {
                // Handshake frame sent after TLS setup. Its first byte is the count of bytes after
                // it, the same framing that secureSocketClient builds.
                byte[] buff = { 0x04, 0x49, 0x4E, 0x49, 0x54 };
                // The client certificate is loaded from a .pfx file in the application start-up
                // folder and is offered during the TLS handshake.
                X509Certificate2 clientCertificate = new X509Certificate2(Application.StartupPath + "/torlerio.pfx", "<certificate-password>");
                X509CertificateCollection clientCertificateCollection = new X509CertificateCollection(new X509Certificate[] { clientCertificate });
                // The remote name must be an IP address, or IPAddress.Parse throws. The outer
                // handler catches only SocketException, so other exceptions here, such as a bad
                // port setting, reach the caller.
                IPAddress ipAddr = IPAddress.Parse(remoteIPAddress);
                String port = Config.getConfig()["msuTcpPort"];
                IPEndPoint remoteEndPoint = new IPEndPoint(ipAddr, int.Parse(port));
                IPEndPoint localEndPoint = new IPEndPoint(ipAddr, int.Parse(port));
                // The TCP port comes from the msuTcpPort setting.
                TcpClient sender = new TcpClient(remoteIPAddress, int.Parse(port));
                SslStream securePrinterSocket = new SslStream(sender.GetStream(),
                                   false,
                                    new RemoteCertificateValidationCallback(RemoteServer.ValidateServerCertificate),
                                    null
                                    );
                try
                {
                    // Only TLS 1.2 is offered, and the last argument turns the certificate
                    // revocation check off. Server certificates are judged by
                    // RemoteServer.ValidateServerCertificate.
                    securePrinterSocket.AuthenticateAsClient("MelsalioSslSocketCertificate", clientCertificateCollection, SslProtocols.Tls12, false);
                }
                catch (AuthenticationException e)
                {
                    logger.Info("Exception: " + e.Message);
                    if (e.InnerException != null)
                    {
                        logger.Info("Inner exception: " + e.InnerException.Message);
                    }
                    logger.Info("Authentication failed - closing the connection.");
                    sender.Close();
                    return null;
                }
                try
                {
                    securePrinterSocket.Write(buff);
                    byte[] reply = new byte[8];
                    // Up to 8 reply bytes are read and not inspected, so any reply lets the stream
                    // be returned as connected.
                    securePrinterSocket.Read(reply, 0, reply.Length);
                    return securePrinterSocket;
                }
                catch (ArgumentNullException e)
                {
                    logger.Info("socketClientConect ArgumentNullException :  " + e.ToString());
                }
                catch (SocketException e)
                {
                    logger.Info("socketClientConect SocketException :  " + e.ToString());
                }
                catch (Exception e)
                {
                    logger.Info("socketClientConect Unexpected exception :  " + e.ToString());
                }
                // Reached only after the handshake write or read fails: the connection is closed
                // and null is returned.
                sender.Close();
            }
            catch (SocketException e)
            {
                logger.Info("socketClientConect SocketException :  " + e.ToString());
                return null;
            }
            return null;
        }

        private string unpackMagneticStripData(byte[] readBuffer)
        {
            try
            {
                // The debug line formats the first 32 bytes. A shorter buffer throws, and the
                // catch below turns that into an empty result.
                logger.Debug("unpackMagneticStripData  " + readBuffer.Length + " " + BitConverter.ToString(readBuffer, 0, 32));

                string[] tracks = new string[3];

                // Each record starts with its length byte len, and the next record starts len + 1
                // bytes later. Example: len 5 at index 0 puts the track bits at index 1, 2 data
                // bytes at 3 and 4, and the next record at index 6.
                for (int b = 0; b < readBuffer.Length; b += readBuffer[b], b++)
                {
                    int len = readBuffer[b];
                    // A zero length ends the list, and a length of 1 is skipped.
                    if (len == '\0') break;
                    if (len > 1)
                    {
                        byte[] trackData = new byte[len - 3];
                        int trackIndex = readBuffer[b + 1];
                        for (int i = 0; i < trackData.Length; i++)
                        {
                            // Each data byte holds a digit value and is shifted by '0' into a
                            // character, so 5 becomes '5'.
                            trackData[i] = (byte)(readBuffer[b + 3 + i] + '0');
                        }
                        if ((trackIndex & TRACK_1) > 0)
                        {
                            tracks[0] = System.Text.Encoding.Default.GetString(trackData);
                        }
                        else if ((trackIndex & TRACK_2) > 0)
                        {
                            if (tracks[1] != null) continue;
                            tracks[1] = System.Text.Encoding.Default.GetString(trackData);
                            // The first track 2 record ends the scan, and records after it are not
                            // read.
                            break;
                        }
                        else if ((trackIndex & TRACK_3) > 0)
                        {
                            tracks[2] = System.Text.Encoding.Default.GetString(trackData);
                        }
                    }
                }
                StringBuilder msrStringBuilder = new StringBuilder();
                // Track 2 is returned when present, otherwise track 3. Track 1 is collected but
                // never returned.
                msrStringBuilder.Append(tracks[1] == null ? "" : tracks[1]);
                if (msrStringBuilder.Length == 0)
                {
                    msrStringBuilder.Append(tracks[2] == null ? "" : tracks[2]);
                }
                return msrStringBuilder.ToString();
            }
            catch (Exception e)
            {
                logger.Debug("unpackMagneticStripData  " + e.Message);
                // Any exception while parsing gives an empty string, which MS_Read still returns
                // as "0,".
                return "";
            }
        }

        private byte[] packMagneticStripData(String data, int trackNo)
        {
            StringBuilder tmp = new StringBuilder();
            if (data != null && data.Length > 0)
            {
                // Text without '&' is placed in the slots that trackNo selects, giving three
                // '&'-separated parts. For example, "123" with TRACK_2 becomes "&123&".
                if (data.IndexOf('&') < 0)
                {
                    StringBuilder sb = new StringBuilder();
                    if ((trackNo & TRACK_1) > 0)
                    {
                        sb.Append(data);
                    }
                    sb.Append('&');
                    if ((trackNo & TRACK_2) > 0)
                    {
                        sb.Append(data);
                    }
                    sb.Append('&');
                    if ((trackNo & TRACK_3) > 0)
                    {
                        sb.Append(data);
                    }
                    data = sb.ToString();
                }

                String[] tracks = StringExtension.Split(data, "&");

                for (int i = 0; i < tracks.Length; i++)
                {
                    // Empty or null parts are skipped. Each other part becomes a length character
                    // ('0' + part length + 1), a track character, and then the part itself.
                    if (tracks[i] != null && tracks[i].Length != 0)
                    {
                        tmp.Append((char)('0' + (tracks[i].Length + 1)));
                        if (i == 0)
                        {
                            tmp.Append((char)('0' + TRACK_1));
                        }
                        else if (i == 1)
                        {
                            tmp.Append((char)('0' + TRACK_2));
                        }
                        else if (i == 2)
                        {
                            tmp.Append((char)('0' + TRACK_3));
                        }
                        tmp.Append(tracks[i]);
                    }
                }
            }

            //4777 writer needed input byte[] did not match exact chars
            byte[] mask2Bytes;
            if (tmp.Length == 0)
            {
                mask2Bytes = new byte[2]; //Write blank to MSRE AT,     175 => 176
                mask2Bytes[0] = 0x01;     //Track 2 card, mask hardcode as track 2
                mask2Bytes[1] = (byte)TRACK_2;
            }
            else
            {
                mask2Bytes = System.Text.Encoding.Default.GetBytes(tmp.ToString());
                for (int i = 0; i < mask2Bytes.Length; i++)
                {
                    // Subtracting '0' turns the length and track characters into their values and
                    // the digits into digit values. For example, "42123" becomes 4, 2, 1, 2, 3.
                    mask2Bytes[i] -= (byte)'0';
                }
            }
            return mask2Bytes;
        }

        public bool checkComportExist(int i)
        {
            String comport = "COM" + i;
            // Port i exists only when "COM" + i appears exactly in the system port list; i = 3
            // matches "COM3".
            string[] comports = System.IO.Ports.SerialPort.GetPortNames();
            foreach (string x in comports)
            {
                if (x.Equals(comport))
                {
                    return true;
                }
            }
            return false;
        }

        public override int autoDetectComPort()
        {
            int FIRST_COM = 1;
            ushort LAST_COM = 10;
            short comPos = -1;
            ushort mode = 0x0001;
            bool optionS = false;

            // Tries COM1 to COM10 in order, skips ports the system does not list, and stops at the
            // first one the driver opens.
            for (ushort i = (ushort)FIRST_COM; i <= LAST_COM; i++)
            {
                if (checkComportExist(i))
                {
                    StringBuilder msg = new StringBuilder("Auto detecting com port COM").Append(i).Append("...");
                    // Each attempt overwrites intPtrHandle. On success, the handle is closed
                    // again and intPtrHandle reset to 0.
                    ushort ret = MagOpenParms(ref intPtrHandle, i, mode, optionS);
                    if (ret != 0)
                    {
                        msg.Append(" ==> error code: ").Append(ret);
                    }
                    else
                    {
                        comPos = (short)i;
                        msg.Append(" ==> ok");
                        break;
                    }
                }
            }
            if (comPos >= 0)
            {
                MagClose(intPtrHandle);
                intPtrHandle = 0;
                logger.Debug("Auto detection has found an IBM4777 device is connected on COM" + comPos);
                return comPos;
            }
            logger.Debug("Auto detection cannot find any IBM4777 device on this computer!");
            // Returns the port number found, or -1 when no port opened.
            return comPos;
        }

        public override bool detectConnected()
        {
            String comport = Config.getConfig()["msuComPort"];
            logger.Debug("detectComPort: OpenMsu()" + comport);
            // Presence is tested by opening and then closing the configured local port. Any
            // failure to open is reported as not connected. A port that a session holds open is
            // left open.
            bool wasClosed = intPtrHandle == 0;
            if (OpenMsu("LOCAL", comport) != 0) return false;
            if (wasClosed) CloseMsu();
            return true;
        }
    }
}
