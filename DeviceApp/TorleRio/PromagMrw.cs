/*
 * Drives a card device over a local serial port or a TLS link, reading and writing one track. A
 * track travels in a frame of STX, a marker byte, data, a terminator, ETX and an XOR check byte.
 * OpenMsu chooses the link by name: "LOCAL" opens the serial port, and any other name is parsed as
 * an IP address and connected with a client certificate. Every send passes through RealSend and
 * every byte read through RealRead. Over TLS, each send yields one reply that a shared static fifo
 * holds until RealRead pops it byte by byte. MS_Read drains stale input and waits for a frame;
 * MS_Write drains, sends a frame and checks the reply.
 */
namespace TorleRio
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using System.IO;
    using System.IO.Ports;
    using System.Net;
    using System.Net.Sockets;
    using System.Windows.Forms;
    using System.Net.Security;
    using System.Security.Authentication;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using log4net;

    using TorleRio;

    public class PromagMrw : MsuBase
    {
        private readonly bool bMock = false;
        /// <summary>
        /// Static, so every instance shares this reply queue and the sockets below. Across all
        /// instances there is one remote connection at a time.
        /// </summary>
        static FastFifo fifo = new FastFifo();
        private static readonly ILog logger = LogManager.GetLogger(typeof(PromagMrw));
        private bool bRemoteDevice = false;
        /// <summary>
        /// Set only on the serial path of OpenMsu; it stays null while the link is remote.
        /// </summary>
        internal SerialPort _serialPort = null;
        static Socket printerSocket = null;
        static SslStream securePrinterSocket = null;
        internal byte[] bStr = new byte[200];
        internal byte[] hBuf = new byte[200];
        internal byte[] init = new byte[7];
        internal string prName = "";

        internal int nLPI, nCPI, nDOUB;
        internal static readonly byte ESC = 0x1B;
        internal static readonly byte ENQ = 0x05;
        internal static readonly byte ACK = 0x06;
        internal static readonly byte STX = 0x02;
        internal static readonly byte ETX = 0x03;
        internal static readonly byte NAK = 0x15;
        /// <summary>
        /// Holds bytes queued by Send_hDataBuf, filled up to m_iBufLen, which is kept at or below
        /// 250 of its 256 bytes.
        /// </summary>
        internal byte[] m_Buffer = new byte[256];

        internal int m_iBufLen = 0;
        private int Send_hDataBuf(byte[] sendBytes)
        {
            return (Send_hDataBuf(sendBytes, sendBytes.Length));
        }
        /// <summary>
        /// Queues bytes instead of sending them. Returns -3 for null, 0 for empty input and -2 for
        /// a chunk over 250. When a chunk would push the total past 250, the queued bytes are sent
        /// first. For example, 200 queued plus 60 new makes 260, so the 200 go out and the 60 start
        /// at index 0.
        /// </summary>
        private int Send_hDataBuf(byte[] sendBytes, int length)
        {
            if (sendBytes == null)
                return (-3);

            if (length == 0)
                return (0);
            if (length > 250)
                return (-2);
            if (length + m_iBufLen > 250)
                PurgeBuffer();

            Buffer.BlockCopy(sendBytes, 0, m_Buffer, m_iBufLen, length);
            m_iBufLen += length;
            return (0);
        }
        /// <summary>
        /// Sends the queued bytes through the two-argument Send_hData, which does not purge, so
        /// this never recurses. It then waits 100 ms before resetting the count.
        /// </summary>
        private int PurgeBuffer()
        {
            if (m_iBufLen <= 0)
            {
                m_iBufLen = 0;
                return (0);
            }
            Send_hData(m_Buffer, m_iBufLen);
            Thread.Sleep(100);
            m_iBufLen = 0;
            return (0);
        }
        /// <summary>
        /// Sends over the link OpenMsu chose. Remote is tested first, so the mock path can only run
        /// on a non-remote link. Returns -1 only when the remote send fails, otherwise 0.
        /// </summary>
        private int RealSend(byte[] sendBytes, int len)
        {
            if (bRemoteDevice)
            {
                // The remote send writes a length byte and then reads one reply into the fifo, so
                // each send waits for the device.
                if (!secureSocketClient(sendBytes, len)) return (-1);
            }
            else
            if (bMock)
            {
                RemoteServer.mockSocketClient(sendBytes, len);
            }
            else
            {
                _serialPort.Write(sendBytes, 0, len);
            }
            // Logging happens only after a send that did not fail; 'R' marks remote traffic.
            byte[] buffer = new byte[len];
            Buffer.BlockCopy(sendBytes, 0, buffer, 0, len);
            string hex = BitConverter.ToString(buffer);
            logger.Debug("send: " + ((bRemoteDevice) ? 'R' : ' ') + len + ":" + hex);
            return (0);
        }
        /// <summary>
        /// Returns one byte as 0 to 255. On the fifo paths, 0 means nothing is waiting, so a real
        /// 0x00 byte cannot be told apart from no data. On serial, ReadByte waits up to ReadTimeout
        /// and throws TimeoutException when nothing arrives.
        /// </summary>
        private int RealRead()
        {
            if (bRemoteDevice)
            {
                byte[] b = fifo.Pop(1);
                if (b == null)
                {
                    return (0);
                }

                return (b[0]);
            }
            if (bMock)
            {
                byte[] b = RemoteServer.fifo.Pop(1);
                if (b == null) { return (0); }

                return (b[0]);
            }

            return (_serialPort.ReadByte());
        }
        /// <summary>
        /// Returns 0 on success and -1 when the serial port will not open or the TLS connect fails.
        /// bRemoteDevice keeps the chosen mode for every later send, read and close.
        /// </summary>
        public override int OpenMsu(string printerName, string comport)
        {
            logger.Debug("OpenPrinter: " + ((bRemoteDevice) ? 'R' : ' ') + printerName);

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
                Thread thread = new Thread(new ThreadStart(RemoteServer.StartListening));
                thread.Start();
                return (0);
            }

            if (bRemoteDevice == true && !printerName.Equals("LOCAL"))
            {
                securePrinterSocket = secureSocketClientConect(printerName);
                if (securePrinterSocket == null)
                {
                    logger.Info("OpenPrinter fail, Remote connect fail");
                    return (-1);
                }
                return (0);
            }

            // Uses 9600 baud, 7 data bits, no parity, one stop bit and no flow control. The 100 ms
            // read timeout is the unit that the retry loops in Rcv_Data and RcvClearData count in.
            _serialPort = new SerialPort();
            _serialPort.PortName = comport;
            _serialPort.BaudRate = 9600;
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = 7;
            _serialPort.StopBits = StopBits.One;
            _serialPort.Handshake = Handshake.None;
            _serialPort.ReadTimeout = 100;
            _serialPort.WriteTimeout = 2000;
            try
            {
                _serialPort.Open();
            }
            catch (Exception exception)
            {
                logger.Info("OpenMsu fail " + exception.Message);
                return -1;
            }
            // Runs only after a successful open, because LockPrinter drives the port's control
            // lines.
            LockPrinter();
            return (0);
        }
        /// <summary>
        /// Clears the break state and pulses RTS low then high, with 100 ms pauses. It then
        /// discards one burst of pending input through RcvClearData and always returns 0.
        /// </summary>
        private int LockPrinter()
        {
            _serialPort.BreakState = false;
            Thread.Sleep(100);
            _serialPort.RtsEnable = false;
            Thread.Sleep(100);
            _serialPort.RtsEnable = true;
            RcvClearData();
            return 0;
        }
        /// <summary>
        /// Closes whichever link OpenMsu chose. Over TLS it closes the shared static stream, which
        /// ends it for every instance.
        /// </summary>
        public override int CloseMsu()
        {
            logger.Debug("CloseMsu: " + ((bRemoteDevice) ? 'R' : ' '));
            if (bMock)
            {
                return 0;
            }
            if (bRemoteDevice)
            {
                secureSocketClientClose();
                return (0);
            }

            _serialPort.Close();
            return (0);
        }

        /// <summary>
        /// Flushes anything queued by Send_hDataBuf first, so queued bytes go out ahead of these.
        /// RealSend's result is not passed on, and any non-null array returns 0.
        /// </summary>
        public int Send_hData(byte[] sendBytes)
        {
            PurgeBuffer();

            if (sendBytes == null)
                return (-3);
            RealSend(sendBytes, sendBytes.Length);
            return (0);
        }
        /// <summary>
        /// Sends directly without touching the queue; PurgeBuffer relies on this overload.
        /// </summary>
        public int Send_hData(byte[] sendBytes, int sendLength)
        {
            if (sendBytes == null)
                return (-3);
            RealSend(sendBytes, sendLength);
            return (0);
        }
        /// <summary>
        /// Reads up to 256 bytes. It stops after about 50 empty or timed-out tries in a row, so a
        /// slow card can be cut short. Bytes received before that point are returned.
        /// </summary>
        private byte[] Rcv_Data()
        {
            byte[] buf = new byte[256];
            int RcvCount, BufIdx, MaxBufLen;
            int retry_Count = 0;
            buf.Initialize();
            Thread.Sleep(10);
            BufIdx = 0;
            MaxBufLen = 256;
            do
            {
                // retry_Count counts empty tries in a row and is reset after each received byte.
                // With the serial timeout, each try costs up to about 110 ms, so a silent port
                // gives up after about 5.6 s (51 tries). An empty fifo gives up after about 0.5 s.
                retry_Count++;
                try
                {
                    int data = RealRead();
                    if (data == 0)
                    {
                        Thread.Sleep(10);
                        if (retry_Count > 50) break;
                        continue;
                    }
                    buf[BufIdx] = (byte)data;
                    retry_Count = 0;
                }
                catch (TimeoutException ex)
                {
                    Thread.Sleep(10);
                    if (retry_Count > 50)
                    {
                        logger.Debug(ex.Message);
                        break;
                    }
                    continue;
                }
                BufIdx++;
            } while (BufIdx < MaxBufLen);

            RcvCount = BufIdx;
            byte[] buffer = new byte[RcvCount];
            Buffer.BlockCopy(buf, 0, buffer, 0, RcvCount);
            string hex = BitConverter.ToString(buffer);
            logger.Debug("recv: " + ((bRemoteDevice) ? 'R' : ' ') + RcvCount + ":" + hex);
            return (buffer);
        }
        /// <summary>
        /// The first empty read or timeout returns null and drops what was read so far. Only a run
        /// of 80 bytes with no gap returns a buffer. ClearMsr loops on this, so draining stops at
        /// the first quiet moment.
        /// </summary>
        private byte[] RcvClearData()
        {
            byte[] buf = new byte[256];
            int RcvCount, BufIdx, MaxBufLen;
            int retry_Count = 0;

            buf.Initialize();
            BufIdx = 0;
            MaxBufLen = 80;
            do
            {
                retry_Count++;
                try
                {

                    int data = RealRead();
                    if (data == 0)
                    {
                        Thread.Sleep(10);
                        return null;
                    }
                    buf[BufIdx] = (byte)data;
                }
                catch (TimeoutException ex)
                {
                    logger.Debug(ex.Message);
                    return null;
                }
                BufIdx++;
            } while (BufIdx < MaxBufLen);

            RcvCount = BufIdx;
            byte[] buffer = new byte[RcvCount];
            Buffer.BlockCopy(buf, 0, buffer, 0, RcvCount);
            string hex = BitConverter.ToString(buffer);
            logger.Debug("recv clear: " + ((bRemoteDevice) ? 'R' : ' ') + RcvCount + ":" + hex);
            return (buffer);
        }
        private byte[] CheckStatus()
        {
            return (null);
        }
        /// <summary>
        /// Prints the port names and reads one from the console. Input that does not start with
        /// "com" in any case, empty input included, falls back to the default: "COM3" or "com3" is
        /// kept, while "3" gives the default.
        /// </summary>
        private String SetPortName(string defaultPortName)
        {
            Console.WriteLine("Available Ports:");
            foreach (string s in SerialPort.GetPortNames())
            {
                Console.WriteLine("   {0}", s);
            }

            Console.Write("Enter COM port value (Default: {0}): ", defaultPortName);
            String portName = Console.ReadLine();

            if (portName == "" || !(portName.ToLower()).StartsWith("com"))
            {
                portName = defaultPortName;
            }
            return portName;
        }

        private byte[] INQ()
        {
            return null;
        }
        private void checkReady()
        {

        }
        /// <summary>
        /// Every byte read here is discarded. It returns once a read comes back empty or times out.
        /// </summary>
        private void ClearMsr()
        {
            byte[] bTmp;
            do
            {
                bTmp = RcvClearData();
            } while (bTmp != null);
        }
        /// <summary>
        /// Drains stale bytes, waits 500 ms, then collects one reply with Rcv_Data. An empty read
        /// and any STX frame other than ';' give null. A reply that does not start with STX is
        /// returned whole as text.
        /// </summary>
        public override string MS_Read()
        {
            ClearMsr();
            Thread.Sleep(500);


            byte[] buf = Rcv_Data();
            if (buf == null || buf.Length == 0) return (null);

            if (buf[0] == STX)
            {
                // A single STX byte reads as no data.
                if (buf.Length < 2) return (null);
                switch (buf[1])
                {
                    //Bad indle
                    case (byte)'%':
                    case (byte)'+':
                        return null;
                    //NAK
                    case 0x15:
                        return null;
                    // Track data runs from index 2 to the first '?' (0x3F) or '<' (0x3C). For 02
                    // 3B 31 32 3F 03 04, the scan stops at index 4, len is 2 and the result is
                    // "12". Without either byte, len becomes Length-2, and the ETX and check byte
                    // are included.
                    case (byte)';':
                        int len = 0;
                        for (len = 2; len < buf.Length; len++)
                        {
                            if (buf[len] == 0x3F || buf[len] == 0x3C) break;
                        }
                        len -= 2;
                        byte[] track = new byte[len];
                        Buffer.BlockCopy(buf, 2, track, 0, len);
                        return Encoding.Default.GetString(track);
                    case (byte)'<':
                    case (byte)'>':
                    default:
                        return null;
                }
            }
            else
            {

                return (System.Text.Encoding.Default.GetString(buf));
            }
        }
        /// <summary>
        /// Returns true only when every char is allowed, the frame is sent, the reply's last byte
        /// matches its Chsum and the reply starts with STX.
        /// </summary>
        public override bool MS_Write(string msrString)
        {
            ClearMsr();
            int i = 0;

            byte[] strBuf = System.Text.Encoding.Default.GetBytes(msrString);
            if (strBuf == null)
            {
                return false;
            }
            byte[] hBuf = new byte[128];
            hBuf.Initialize();

            for (i = 0; i < strBuf.Length; i++)
            {
                switch ((char)strBuf[i])
                {
                    // A space is written as '0' (0x30). Any char not listed here returns false
                    // before anything is sent: "12 3" goes out as "1203", and "12A" is refused.
                    case ' ':
                        strBuf[i] = 0x30;
                        break;
                    case '*':
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                    case '+':
                    case '-':
                    case '.':
                    case '/':
                    case ':':
                    case '=':
                    case '>':
                        break;


                    default:
                        return false;

                }
            }

            // For "12" the frame is 02 3B 31 32 3F 03 followed by the check byte over indexes 1 to
            // 5. That is strBuf.Length + 5 = 7 bytes.
            hBuf[0] = STX;
            hBuf[1] = (byte)';';
            Buffer.BlockCopy(strBuf, 0, hBuf, 2, strBuf.Length);
            hBuf[strBuf.Length + 2] = 0x3f;
            hBuf[strBuf.Length + 3] = ETX;
            hBuf[strBuf.Length + 4] = ChsumWrite(hBuf, strBuf.Length + 4);

            Send_hData(hBuf, strBuf.Length + 5);
            byte[] buf = Rcv_Data();
            if (buf == null || buf.Length == 0) return (false);
            // Chsum folds STX into the XOR of all but the last byte. When byte 0 is STX it matches
            // ChsumWrite's value, so a reply framed like ours passes. A one-byte reply holding
            // just STX also passes both checks.
            if (Chsum(buf, buf.Length - 1) != buf[buf.Length - 1])
            {
                return (false);
            }
            if (buf[0] == STX)
            {
                return (true);
            }
            else
            {
                return (false);
            }
        }
        private byte ChsumWrite(byte[] i_cBuf, int i_iLen)
        {
            byte acc = 0;
            // XOR of bytes 1 to i_iLen-1, skipping the leading STX. For 02 3B 31 32 3F 03 the
            // result is 3B^31^32^3F^03 = 0x04.
            for (int index = 1; index < i_iLen; index++)
            {

                acc ^= i_cBuf[index];
                logger.Debug("Chsum " + index + " " + i_cBuf[index].ToString("X2") + " bcc=" + acc.ToString("X2"));
            }
            return (acc);
        }
        /// <summary>
        /// XORs bytes msgLength-1 down to 0, then XORs STX; when byte 0 is STX the two cancel. For
        /// 02 3B 31 with msgLength 3: 31^3B = 0A, ^02 = 08, and ^STX gives 0x0A, the same as 3B^31.
        /// </summary>
        private byte Chsum(byte[] chstr, int msgLength)
        {
            int count;
            byte crc = 0;
            for (count = msgLength; count-- > 0;)
                crc ^= chstr[count];
            crc ^= STX;
            return (crc);

        }

        /// <summary>
        /// Empty input keeps the default. Other text goes to int.Parse, which throws on anything
        /// that is not a number.
        /// </summary>
        private int SetPortBaudRate(int defaultPortBaudRate)
        {
            Console.Write("Baud Rate(default:{0}): ", defaultPortBaudRate);
            String baudRate = Console.ReadLine();

            if (baudRate == "")
            {
                baudRate = defaultPortBaudRate.ToString();
            }

            return int.Parse(baudRate);
        }

        /// <summary>
        /// Enum.Parse ignores case here, so "even" is accepted; an unknown name throws
        /// ArgumentException.
        /// </summary>
        private Parity SetPortParity(Parity defaultPortParity)
        {
            Console.WriteLine("Available Parity options:");
            foreach (string s in Enum.GetNames(typeof(Parity)))
            {
                Console.WriteLine("   {0}", s);
            }

            Console.Write("Enter Parity value (Default: {0}):", defaultPortParity.ToString(), true);
            string parity = Console.ReadLine();

            if (parity == "")
            {
                parity = defaultPortParity.ToString();
            }

            return (Parity)Enum.Parse(typeof(Parity), parity, true);
        }

        /// <summary>
        /// Upper-casing does not change digits; text that is not a number makes int.Parse throw.
        /// </summary>
        private int SetPortDataBits(int defaultPortDataBits)
        {
            Console.Write("Enter DataBits value (Default: {0}): ", defaultPortDataBits);
            string dataBits = Console.ReadLine();

            if (dataBits == "")
            {
                dataBits = defaultPortDataBits.ToString();
            }

            return int.Parse(dataBits.ToUpperInvariant());
        }

        /// <summary>
        /// Empty input keeps the default. Names are matched ignoring case, and an unknown name
        /// throws ArgumentException.
        /// </summary>
        private StopBits SetPortStopBits(StopBits defaultPortStopBits)
        {
            Console.WriteLine("Available StopBits options:");
            foreach (string s in Enum.GetNames(typeof(StopBits)))
            {
                Console.WriteLine("   {0}", s);
            }

            Console.Write("Enter StopBits value (None is not supported and \n" +
             "raises an ArgumentOutOfRangeException. \n (Default: {0}):", defaultPortStopBits.ToString());
            string stopBits = Console.ReadLine();

            if (stopBits == "")
            {
                stopBits = defaultPortStopBits.ToString();
            }

            return (StopBits)Enum.Parse(typeof(StopBits), stopBits, true);
        }

        /// <summary>
        /// Empty input keeps the default. Names are matched ignoring case, and an unknown name
        /// throws ArgumentException.
        /// </summary>
        private Handshake SetPortHandshake(Handshake defaultPortHandshake)
        {
            Console.WriteLine("Available Handshake options:");
            foreach (string s in Enum.GetNames(typeof(Handshake)))
            {
                Console.WriteLine("   {0}", s);
            }

            Console.Write("Enter Handshake value (Default: {0}):", defaultPortHandshake.ToString());
            string handshake = Console.ReadLine();

            if (handshake == "")
            {
                handshake = defaultPortHandshake.ToString();
            }

            return (Handshake)Enum.Parse(typeof(Handshake), handshake, true);
        }
        /// <summary>
        /// Plain TCP exchange: sends the first length bytes, then waits for one reply into a 1 KB
        /// buffer that is then dropped. Every error is printed to the console and swallowed.
        /// </summary>
        static private void socketClient(byte[] buff, int length)
        {
            byte[] bytes = new byte[1024];
            try
            {
                try
                {
                    byte[] msg = new byte[length];
                    Buffer.BlockCopy(buff, 0, msg, 0, length);
                    printerSocket.Send(msg);
                    printerSocket.Receive(bytes);
                }
                catch (ArgumentNullException ane)
                {
                    Console.WriteLine("ArgumentNullException : {0}", ane.ToString());
                }
                catch (SocketException se)
                {
                    Console.WriteLine("SocketException : {0}", se.ToString());
                }
                catch (Exception e)
                {
                    Console.WriteLine("Unexpected exception : {0}", e.ToString());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
        static private void socketClientClose()
        {
            printerSocket.Close();
        }

        /// <summary>
        /// Connects to the address on the configured printerTcpPort, sends the ASCII text "INIT",
        /// reads up to 8 reply bytes and returns the socket. Any failure, including a bad address
        /// or port, is logged and gives null.
        /// </summary>
        static private Socket socketClientConect(string remoteIPAddress)
        {
            try
            {
                IPAddress remoteIP = IPAddress.Parse(remoteIPAddress);
                string printerTcpPort = Config.getConfig()["printerTcpPort"];
                IPEndPoint remoteEP = new IPEndPoint(remoteIP,
                    Int32.Parse(printerTcpPort));

                IPEndPoint localEndPoint = new IPEndPoint(remoteIP, Int32.Parse(printerTcpPort));

                // Create TCP/IP  socket.  
                Socket sender = new Socket(remoteIP.AddressFamily,
                    SocketType.Stream, ProtocolType.Tcp);

                // Connect the socket to the remote endpoint
                try
                {
                    sender.Connect(remoteEP);
                    Console.WriteLine("Socket connected to {0}",
                        sender.RemoteEndPoint.ToString());
                    // Encode the data string into a byte array.  
                    byte[] msg = Encoding.ASCII.GetBytes("INIT");
                    // Send the data through the socket.  
                    sender.Send(msg);
                    // Receive the response from the remote device.  
                    byte[] bytes = new byte[8];
                    sender.Receive(bytes);
                    return (sender);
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
            }
            catch (Exception e)
            {
                logger.Info("socketClientConect " + e.ToString());
            }
            return null;
        }
        /// <summary>
        /// Sends one payload and puts the reply in the fifo that RealRead reads; false when the link
        /// failed.
        /// </summary>
        static private bool secureSocketClient(byte[] buff, int length)
        {
            byte[] bytes = new byte[1024];
            try
            {
                try
                {
                    // The payload is prefixed with its length as one byte, so 02 3B 03 goes out as
                    // 03 02 3B 03. The cast keeps only the low 8 bits, so lengths above 255 wrap.
                    byte[] msg = new byte[length + 1];
                    Buffer.BlockCopy(buff, 0, msg, 1, length);
                    msg[0] = (byte)length;
                    securePrinterSocket.Write(msg);
                    // A single Read takes whatever part of the reply has arrived, up to 1024
                    // bytes, and only that part is queued.
                    int bytesRec = securePrinterSocket.Read(bytes, 0, bytes.Length);
                    byte[] reply = new byte[bytesRec];
                    Buffer.BlockCopy(bytes, 0, reply, 0, bytesRec);
                    fifo.Push(reply);
                    return true;
                }
                catch (ArgumentNullException ane)
                {
                    Console.WriteLine("ArgumentNullException : {0}", ane.ToString());
                }
                catch (SocketException se)
                {
                    Console.WriteLine("SocketException : {0}", se.ToString());
                }
                catch (Exception e)
                {
                    Console.WriteLine("Unexpected exception : {0}", e.ToString());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            return false;
        }
        static private void secureSocketClientClose()
        {
            securePrinterSocket?.Close();
        }

        /// <summary>
        /// Opens TCP to the configured printerTcpPort and authenticates with TLS 1.2, the client
        /// certificate and no revocation check; RemoteServer.ValidateServerCertificate judges the
        /// server certificate. It then sends INIT with the same one-byte length prefix (0x04 then
        /// four letters) that secureSocketClient uses, and reads up to 8 reply bytes. A failure
        /// after the TCP connection is made closes the client and returns null.
        /// </summary>
        static private SslStream secureSocketClientConect(string remoteIPAddress)
        {
            byte[] startInitPrinterCmd = new byte[] { 0x04, (byte)'I', (byte)'N', (byte)'I', (byte)'T' };
            // The certificate is loaded outside the try, so an unreadable file throws to the
            // caller instead of giving null.
            X509Certificate2 certificate = new X509Certificate2(Application.StartupPath+"/torlerio.pfx", "<certificate-password>");
            X509CertificateCollection clientCertificates = new X509CertificateCollection(
                new X509Certificate[] { certificate });
            TcpClient client = null;
            try
            {
                IPAddress remoteIP = IPAddress.Parse(remoteIPAddress);
                string printerTcpPort = Config.getConfig()["printerTcpPort"];
                IPEndPoint remoteEP = new IPEndPoint(remoteIP,
                    Int32.Parse(printerTcpPort));

                IPEndPoint localEndPoint = new IPEndPoint(remoteIP, Int32.Parse(printerTcpPort));

                client = new TcpClient(remoteIPAddress, Int32.Parse(printerTcpPort));
                SslStream sslStream = new SslStream(
                client.GetStream(),
                false,
                new RemoteCertificateValidationCallback(RemoteServer.ValidateServerCertificate),
                null
                );
                try
                {
                    sslStream.AuthenticateAsClient("MelsalioSslSocketCertificate", clientCertificates, SslProtocols.Tls12, false);
                }
                catch (AuthenticationException e)
                {
                    Console.WriteLine("Exception: {0}", e.Message);
                    if (e.InnerException != null)
                    {
                        Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
                    }
                    Console.WriteLine("Authentication failed - closing the connection.");
                    client.Close();
                    return null;
                }

                try
                {
                    sslStream.Write(startInitPrinterCmd);
                    byte[] rspBytes = new byte[8];
                    sslStream.Read(rspBytes, 0, rspBytes.Length);
                    return (sslStream);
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
            }
            catch (Exception e)
            {
                logger.Info("socketClientConect " + e.ToString());
            }
            client?.Close();
            return null;
        }
    }
}
