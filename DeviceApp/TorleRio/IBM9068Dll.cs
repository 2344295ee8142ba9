/*
 * Drives a serial-attached printer through a native driver library, or forwards print jobs over a
 * TLS socket to a remote host, behind the PrinterBase interface. Callers open the device with
 * OpenPrinter, hand marked-up text to ParseContext, and release it with ClosePrinter or
 * ClosePrinterReal. ParseContext splits the text at '&' into print runs for PrintText and commands
 * for DeParam. PrintText turns each character into bytes from FontService, or into a generated
 * glyph image with its own code point, and queues the result in m_Buffer until PurgeBuffer writes
 * it. Most device writes pass through RealSend and innerPrtWriteDevice, which log each call and
 * query status on error codes. The native handle, the busy and stop flags, the CPI/LPI settings
 * and the glyph tables are per-instance state shared by these paths, while the remote stream is
 * static.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Authentication;
using System.IO.Ports;
using System.Windows.Forms;

namespace TorleRio
{


    /// <summary>
    /// No constructor is declared, so the implicit public one exists beside Instance(); any
    /// instances share the static TLS stream and the static fifo field.
    /// </summary>
    public class IBM9068Dll : PrinterBase
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(IBM9068Dll));
        private static FastFifo fifo = new FastFifo();

        /// <summary>
        /// Next code point assigned to a user-defined character image.
        /// </summary>
        private uint gCodePoint = 0xA1B1;
        private static Socket printerSocket = null;
        /// <summary>
        /// Set by OpenPrinter for any printer name other than "LOCAL", used by every remote send,
        /// and closed by ClosePrinter, whichever instance makes those calls.
        /// </summary>
        private static SslStream securePrinterSocket = null;

        #region Command

        /// <summary>
        /// Control bytes for the framed arrays below, which take the form STX, a count byte, an MI_
        /// byte, payload, ETX and a check byte; the count is the payload length plus one for the
        /// MI_ byte.
        /// </summary>
        internal static readonly byte ESC = 0x1B;
        internal static readonly byte ENQ = 0x05;
        internal static readonly byte ACK = 0x06;
        internal static readonly byte STX = 0x02;
        internal static readonly byte ETX = 0x03;
        internal static readonly byte NAK = 0x15;
        internal static readonly byte CR = 0x0d;
        internal static readonly byte LF = 0x0a;

        internal static readonly byte MI_DATA = 0x30;
        internal static readonly byte MI_STAT = 0x31;
        internal static readonly byte MI_INIT = 0x32;

        /// <summary>
        /// CC holds the same value as ESC and is the byte the framed constants and the two-byte
        /// sequences below begin with.
        /// </summary>
        internal static readonly byte CC = 0X1b;
        internal static readonly byte CC_MS_READ = 0x7b;
        internal static readonly byte EF_MS_WRITE = 0x57;
        internal static readonly byte PR_MS_WRITE = 0x87;
        internal static readonly byte MS_WRITE_START = 0x2b;
        internal static readonly byte MS_WRITE_END = 0x2c;

        internal static readonly byte CC_OPEN_INSERTER = 0x75;
        internal static readonly byte CC_CLOSE_INSERTER = 0x73;

        internal static readonly byte CPI10 = 0x50;
        internal static readonly byte CPI12 = 0x4d;
        internal static readonly byte LPI = 0x2f;
        internal static readonly byte CPI18 = 0x69;

        internal static readonly byte STD = (byte)('v');
        internal static readonly byte HEL = (byte)('w');
        internal static readonly byte HVEL = (byte)('~');
        internal static readonly byte VEL = (byte)('\x008a');

        internal static readonly byte MLF = (byte)('-');
        internal static readonly byte[] MULTI_LINE_FEED = new byte[] { CC, MLF };
        internal static readonly byte[] FINE_PITCH_LINE_FEED = new byte[] { CC, 0x49 };

        internal static readonly string TRAIN_MSG = "　　　　　　　　　訓 練 用 本 單 作 廢\n";
        internal static readonly byte[] PEJT = new byte[] { 0x0C };//410-03 換信
        internal static readonly byte[] PENQ = new byte[] { ENQ };
        internal static readonly byte[] PACK = new byte[] { ACK };
        internal static readonly byte[] CONFIRM = new byte[] { STX, ACK };
        internal static readonly byte[] PENLARGE_OD = new byte[] { STX, 0x03, MI_DATA, 0x0d, 0x0a, ETX, (byte)(2 + MI_DATA + 0x0d + 0x0a + ETX) };

        internal static readonly byte[] PINIT = new byte[] { 0x14 };//410-03
        internal static readonly byte[] PCONDENSE = new byte[] { 0x0f };
        internal static readonly byte[] PNORMAL = new byte[] { 0x12 };
        /// <summary>
        /// Count 3 covers MI_DATA plus the two payload bytes; the check byte is 3 + 0x30 + 0x1b +
        /// 0x7b + 0x03 = 204, and one more 0x00 follows the frame.
        /// </summary>
        internal static readonly byte[] PMS_READ = new byte[] { STX, 0x03, MI_DATA, CC, CC_MS_READ, ETX, (byte)(3 + MI_DATA + CC + CC_MS_READ + ETX), 0x00 };
        /// <summary>
        /// No payload, so the count is 1 and the check byte is 1 + 0x31 + 0x03 = 53.
        /// </summary>
        internal static readonly byte[] PSTAT = new byte[] { STX, 0x01, MI_STAT, ETX, (byte)(1 + MI_STAT + ETX) };

        internal static readonly byte[] PSTD = new byte[] { STX, 0x03, MI_DATA, CC, STD, ETX, (byte)(3 + MI_DATA + CC + STD + ETX) };

        /// <summary>
        /// The four size sequences share their first five bytes and the last byte and differ only
        /// in bytes 5 and 6, each 0x10 or 0x20; SetEnlarge picks one of them.
        /// </summary>
        internal static readonly byte[] PDOUBLEHW = new byte[] { 0x1b, 0x7e, 0x20, 0x00, 0x03, 0x20, 0x20, 0x02 };
        internal static readonly byte[] PDOUBLEH = new byte[] { 0x1b, 0x7e, 0x20, 0x00, 0x03, 0x10, 0x20, 0x02 };
        internal static readonly byte[] PDOUBLEW = new byte[] { 0x1b, 0x7e, 0x20, 0x00, 0x03, 0x20, 0x10, 0x02 };
        internal static readonly byte[] PNORMALHW = new byte[] { 0x1b, 0x7e, 0x20, 0x00, 0x03, 0x10, 0x10, 0x02 };
        #endregion

        #region Dll Import

        /// <summary>
        /// Bindings into the native driver library; each returns a ushort result code, and the
        /// callers here treat 0 as success and any other value as an error code.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("WNTDFPRT.dll", EntryPoint = "PrtOpenDevice", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern ushort PrtOpenDevice([System.Runtime.InteropServices.In]ref int handle, [System.Runtime.InteropServices.In]ushort logicDeviceNumber, [System.Runtime.InteropServices.In]long waitTime);

        /// <summary>
        /// The open call used by OpenPrinter, which passes device 1, a wait of 1001, the COM
        /// number, 9600 baud and 2 stop bits and receives the handle through the ref parameter.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("WNTDFPRT.dll", EntryPoint = "PrtOpenDeviceParms", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern ushort PrtOpenDeviceParms([System.Runtime.InteropServices.In]ref int handle, [System.Runtime.InteropServices.In]ushort logicDeviceNumber,
                                         [System.Runtime.InteropServices.In]uint waitTime, [System.Runtime.InteropServices.In]ushort comPortNo,
                                         [System.Runtime.InteropServices.In]ushort baudRate, [System.Runtime.InteropServices.In]ushort stopBits);

        [System.Runtime.InteropServices.DllImport("WNTDFPRT.dll", EntryPoint = "PrtCloseDevice", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern ushort PrtCloseDevice([System.Runtime.InteropServices.In]int handle);

        [System.Runtime.InteropServices.DllImport("WNTDFPRT.dll", EntryPoint = "PrtBeginTrans", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern ushort PrtBeginTrans([System.Runtime.InteropServices.In]int handle, [System.Runtime.InteropServices.In]ushort logicDeviceNumber);

        [System.Runtime.InteropServices.DllImport("WNTDFPRT.dll", EntryPoint = "PrtEndTrans", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern ushort PrtEndTrans([System.Runtime.InteropServices.In]int handle);

        /// <summary>
        /// Fills status and takes count by ref, so callers set count back to 6 before every
        /// repeated query.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("WNTDFPRT.dll", EntryPoint = "PrtDeviceStatus", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern ushort PrtDeviceStatus([System.Runtime.InteropServices.In]int handle, [System.Runtime.InteropServices.In]ushort logicDeviceNumber,
                                          [System.Runtime.InteropServices.In]uint waitTime, [System.Runtime.InteropServices.Out]ushort[] status,
                                          [System.Runtime.InteropServices.In]ref ushort count);

        [System.Runtime.InteropServices.DllImport("WNTDFPRT.dll", EntryPoint = "PrtSetEnvVars", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern ushort PrtSetEnvVars([System.Runtime.InteropServices.In]int handle, [System.Runtime.InteropServices.In]ushort component,
                                        [System.Runtime.InteropServices.In]ushort value, [System.Runtime.InteropServices.In]ref ushort varId);

        /// <summary>
        /// length is passed by ref, so innerPrtWriteDevice hands over a local copy rather than the
        /// caller's variable.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("WNTDFPRT.dll", EntryPoint = "PrtWriteDevice", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern ushort PrtWriteDevice([System.Runtime.InteropServices.In]int handle, [System.Runtime.InteropServices.In]ushort logicDeviceNumber,
                                        [System.Runtime.InteropServices.In]byte[] value, [System.Runtime.InteropServices.In]ref ushort length);

        [System.Runtime.InteropServices.DllImport("WNTDFPRT.dll", EntryPoint = "PrtGetEnvVars", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern ushort PrtGetEnvVars([System.Runtime.InteropServices.In]int handle, [System.Runtime.InteropServices.In]ushort component,
                                        [System.Runtime.InteropServices.In]ref ushort value, [System.Runtime.InteropServices.In]ushort varID);

        #endregion

        private static IBM9068Dll instance;

        /// <summary>
        /// Creates the shared instance on the first call and returns that same object on every
        /// later call.
        /// </summary>
        public static IBM9068Dll Instance()
        {
            if (instance == null)
            {
                instance = new IBM9068Dll();
            }
            return instance;
        }

        /// <summary>
        /// Maps each character string that needed a glyph to its full image command (header plus
        /// bitmap); created on first use by utdRenderImage or utcTransmitUdcImageToDevice.
        /// </summary>
        public ConcurrentDictionary<string, byte[]> gUdcs { get; set; }
        /// <summary>
        /// Maps the same character strings to the code point assigned to them, so a repeated
        /// character reuses its code point without adding a new image.
        /// </summary>
        public ConcurrentDictionary<string, uint> gUdcCodePoints { get; set; }

        #region Buffer
        private string lastDeviceStatus = "";
        private int pulseIndicatorDirection = 1;
        /// <summary>
        /// Values written into byte 7 of the sequence built by setupIndicators.
        /// </summary>
        public static byte INDICATOR_1_ON = 0x01;
        public static byte INDICATOR_2_ON = 0x02;
        public static byte INDICATOR_3_ON = 0x0c;
        public static byte INDICATOR_ALL_OFF = 0x00;

        /// <summary>
        /// sendBytes must not be null here, because its Length is read before the null test in the
        /// other overload is reached.
        /// </summary>
        int Send_hDataBuf(byte[] sendBytes)
        {
            return Send_hDataBuf(sendBytes, sendBytes.Length);
        }

        /// <summary>
        /// Queues bytes in m_Buffer instead of writing them; returns -3 for null, 0 for an empty
        /// request, and -2 without queuing anything when a single request exceeds 250 bytes.
        /// </summary>
        int Send_hDataBuf(byte[] sendBytes, int length)
        {
            if (sendBytes == null)
            {
                return -3;
            }
            if (length == 0)
            {
                //there is nothing to purge
                return 0;
            }
            if (length > 250)
            {
                return -2;
            }

            // With 200 bytes already waiting, a 60-byte request would make 260, over 250, so the
            // waiting bytes are written first and the new 60 land at offset 0.
            if (length + this.m_iBufLen > 250)
            {
                PurgeBuffer();
            }

            Buffer.BlockCopy(sendBytes, 0, m_Buffer, m_iBufLen, length);
            m_iBufLen += length;

            return 0;
        }

        internal byte[] bStr = new byte[200];
        internal byte[] hBuf = new byte[200];
        internal int nLPI = 0;
        internal int nCPI = 0;
        internal int nDOUB = 0;
        /// <summary>
        /// Number of bytes waiting in m_Buffer; Send_hDataBuf keeps it at 250 or less, and
        /// PurgeBuffer sets it back to 0.
        /// </summary>
        internal int m_iBufLen;
        internal byte[] init = new byte[7];
        internal string prName = "";

        /// <summary>
        /// Holds 256 bytes, but the 250-byte limit in Send_hDataBuf is what bounds its use.
        /// </summary>
        internal byte[] m_Buffer = new byte[256];
        /// <summary>
        /// Writes through the two-argument Send_hData, which does not call PurgeBuffer, so there is
        /// no recursion; a zero or negative length only resets the count.
        /// </summary>
        private int PurgeBuffer()
        {
            if (this.m_iBufLen <= 0)
            {
                m_iBufLen = 0;
                return 0;
            }
            this.Send_hData(m_Buffer, m_iBufLen);

            // The 100 ms pause follows every non-empty flush, so each overflow in Send_hDataBuf
            // and each one-argument Send_hData with waiting bytes costs at least that long.
            System.Threading.Thread.Sleep(100);
            m_iBufLen = 0;
            return 0;
        }
        #endregion

        #region PrinterBase Class implements
        /// <summary>
        /// Handle from PrtOpenDeviceParms; 0 means no open device, and only a ClosePrinterReal
        /// whose close call succeeds sets it back to 0.
        /// </summary>
        public int intPtrHandle = 0;
        /// <summary>
        /// Set by utdRenderImage when a new glyph is stored and cleared once
        /// utcTransmitUdcImageToDevice has sent the images.
        /// </summary>
        private bool bNeedTransmitImageToDevice = false;
        private bool bPaperIn = false;
        private bool bOnline = false;
        /// <summary>
        /// Set by a successful local open and cleared by ClosePrinter, ClosePrinterReal and
        /// setForceStop; while set, a local OpenPrinter fails.
        /// </summary>
        private bool bInUse = false;
        /// <summary>
        /// Checked on every pass of DetectPaper and at the start of DetectPaperOnce; set by
        /// setForceStop and cleared by each successful local open.
        /// </summary>
        private bool bForceStop = false;
        /// <summary>
        /// Set from the "mock" configuration entry; when set, sends, opens, closes and prints
        /// return at once without touching any device.
        /// </summary>
        private bool bMock = false;
        private bool bRemoteDevice = false;

        /// <summary>
        /// Routes bytes to the remote stream or to the local driver and always returns 0; whether
        /// the write worked shows only in the log and in the status queries done on error.
        /// </summary>
        private int RealSend(byte[] sendBytes, int len)
        {
            if (this.bMock)
                return 0;

            if (this.bRemoteDevice)
            {
                secureSocketClient(sendBytes, len);
            }
            else
            {
                // len is narrowed to ushort, so it must stay below 65536, and innerPrtWriteDevice
                // further limits it to its 8192-byte buffer.
                ushort sendLen = (ushort)len;
                ushort rc1 = this.innerPrtWriteDevice(intPtrHandle, 1, sendBytes, ref sendLen);

                if (rc1 != 0)
                {
                    // Codes 1290 and 1295 run prtDeviceStatus, which repeats the query while 1290
                    // comes back; any other code goes to checkRC, which may query status as well.
                    if (rc1 == 1290)
                    {  // Device operation timeout expired  410-01
                        this.prtDeviceStatus(0);
                    }
                    else if (rc1 == 1295)
                    {  // Device has unexpected hardware errors 410-01
                        this.prtDeviceStatus(0);
                    }
                    else
                    {
                        this.checkRC(rc1);
                    }
                }
            }
            // Only the first len bytes are logged, so a larger array sent with a shorter length
            // shows just the part that went out.
            byte[] buf = new byte[len];
            Buffer.BlockCopy(sendBytes, 0, buf, 0, len);
            string buf_str = BitConverter.ToString(buf);
            logger.Debug("send: " + (this.bRemoteDevice ? 'R' : ' ') + len + ":" + buf_str);

            return 0;
        }

        /// <summary>
        /// Returns 0 on success and -1 on failure; local opens reuse an existing handle, while
        /// remote opens only set up the TLS stream.
        /// </summary>
        public override int OpenPrinter(String printerName, String comport)
        {
            logger.Debug("OpenPrinter: " + (this.bRemoteDevice ? 'R' : ' ') + printerName);

            // Mock mode is decided before the printer name is looked at, so in that mode every
            // name and port succeeds.
            string mock = Config.getConfig()["mock"];
            if ("true".Equals(mock))
            {
                bMock = true;
                return 0;
            }

            // Any name other than "LOCAL" is handled as a remote address, and
            // secureSocketClientConect parses it with IPAddress.Parse, so a host name fails there
            // and the open returns -1.
            if (printerName.Equals("LOCAL"))
            {
                this.bRemoteDevice = false;
            }
            else
            {
                this.bRemoteDevice = true;
            }

            if (this.bRemoteDevice)
            {
                if (!printerName.Equals("LOCAL"))
                {
                    securePrinterSocket = secureSocketClientConect(printerName);
                    if (securePrinterSocket == null)
                    {
                        logger.Info("OpenPrinter fail, Remote connect fail");
                        return -1;
                    }
                }

                // The remote path returns before any local state (handle, bInUse, the reset
                // sequences) is touched.
                return 0;
            }

            //local printer
            if (bInUse == true)
            {
                // A second local open fails while an earlier one is still marked in use;
                // ClosePrinter or setForceStop clears the mark.
                logger.Info("OpenPrinter fail, 9068 Printer in User");
                return (-1);
            }

            ushort logicDeviceNumber = 1;
            // The name is upper-cased before "COM" is removed, so "com3" gives 3; a name with any
            // other text makes int.Parse throw out of OpenPrinter.
            ushort comNo = (ushort)int.Parse(comport.ToUpper().Replace("COM", ""));
            uint waitTime = 1001;
            ushort baudRate = 9600;
            ushort stopBits = 2;
            ushort rc;

            ushort rc1;
            ushort status_length;
            ushort[] status = new ushort[6];

            // A handle left open by ClosePrinter is reused: one test write decides between marking
            // the device in use again and closing it for real.
            if (this.intPtrHandle > 0)
            {
                //device is opened
                if (!this.DetectPaperCheckWithWrite())
                {
                    this.ClosePrinterReal();
                    return -1;
                }
                bInUse = true;
                bForceStop = false;
                return 0;
            }
            // On failure the code goes through checkRC for its status query and logging, and the
            // handle is left as the driver set it.
            rc = PrtOpenDeviceParms(ref this.intPtrHandle, logicDeviceNumber, waitTime,
                                                     comNo, baudRate, stopBits);
            if (rc != 0)
            {
                rc = this.checkRC(rc);
                return -1;
            }

            rc = PrtBeginTrans(this.intPtrHandle, 0);

            // These two codes still lead to a successful open after a status query; any other
            // nonzero code closes the device and fails.
            if (rc == 1299 || rc == 1290)
            {  // Device is in another transaction  O.K. Device is in another transaction 410-02 410-01
                status_length = 6;
                rc1 = innerPrtDeviceStatus(this.intPtrHandle, 1, 10001, status, ref status_length);
            }
            else if (rc != 0)
            {
                this.ClosePrinterReal();
                rc = this.checkRC(rc);
                logger.Info("OpenPrinter fail, PrtBeginTrans " + rc);
                return -1;
            }
            // After a fresh open, paper is treated as absent until isOnline or DetectPaperOnce
            // finds it.
            this.bPaperIn = false;
            this.bInUse = true;
            // Sends the reset sequences through ResetPrinter on every fresh open, but not when an
            // open reuses an existing handle.
            this.LockPrinter();
            bForceStop = false;
            return 0;
        }

        /// <summary>
        /// A timeout (1290) retries with no limit, in a loop, until another code comes back. The
        /// method returns 0 after a retry whatever that retry found.
        /// </summary>
        private int checkStatus(long timeOut)
        {
            ushort[] stat = new ushort[6];
            ushort size = 6;
            ushort rc = innerPrtDeviceStatus(this.intPtrHandle, 1, (uint)timeOut, stat, ref size);
            // A first error other than 1290 returns -1; SetCPI, the caller shown here, ignores the
            // result.
            if (rc != 0)
            {
                if (rc == 1290)
                {  // Device operation timeout expired  O.K. Device is in another transaction 410-01 410-02
                    do
                    {
                        // count is passed by ref and may be changed by the driver, so it is set
                        // back to 6 before each repeat.
                        size = 6;
                        rc = innerPrtDeviceStatus(this.intPtrHandle, 1, (uint)timeOut, stat, ref size);
                    } while (rc == 1290);
                    if (rc != 0)
                    {
                        logger.Info("checkStatus fail, Open IBM9068 Fail  " + rc);
                    }
                }
                else
                {
                    logger.Info("checkStatus fail, Open IBM9068 Fail  " + rc);
                    return -1;
                }
            }
            logger.Debug("9068 rc:status = " + rc + ":" + stat[0] + " " + stat[1]);
            return 0;
        }

        /// <summary>
        /// Runs ResetPrinter, ignores its result and always returns 0.
        /// </summary>
        private int LockPrinter()
        {
            this.ResetPrinter();
            return 0;
        }

        /// <summary>
        /// For a local device only the in-use mark is cleared; the handle and its transaction stay
        /// open, so the next OpenPrinter takes the reuse path after a test write.
        /// </summary>
        public override int ClosePrinter()
        {
            logger.Debug("ClosePrinter: " + (this.bRemoteDevice ? 'R' : ' '));

            if (this.bMock)
            {
                return 0;
            }

            if (this.bRemoteDevice)
            {
                secureSocketClientClose();
                return 0;
            }

            this.bInUse = false;
            return 0;
        }

        /// <summary>
        /// Ends the transaction and closes the handle regardless of mode; autoDetectComPort,
        /// isConnected, isOnline and failed opens use it to really release the device.
        /// </summary>
        public int ClosePrinterReal()
        {
            logger.Debug("ClosePrinter: " + (this.bRemoteDevice ? 'R' : ' '));

            this.bInUse = false;

            ushort rc;
            // The end-transaction code is replaced by the close code, so only the close result
            // decides the return value.
            rc = IBM9068Dll.PrtEndTrans(this.intPtrHandle);
            rc = IBM9068Dll.PrtCloseDevice(this.intPtrHandle);

            if (rc != 0)
            {
                logger.Info("OpenPrinter fail, PrtCloseDevice IBM9068 Fail  " + rc);
                return -1;
            }
            // When the close call fails, the handle keeps its value, so intPtrHandle > 0 still
            // routes the next OpenPrinter to the reuse path.
            this.intPtrHandle = 0;

            return 0;
        }

        /// <summary>
        /// Writes anything waiting in m_Buffer first, so bytes queued earlier by Send_hDataBuf
        /// reach the device before these; the flush happens even when sendBytes is null and -3
        /// comes back.
        /// </summary>
        public int Send_hData(byte[] sendBytes)
        {
            PurgeBuffer();
            if (sendBytes == null)
            {
                return -3;
            }

            int sendLength = sendBytes.Length;
            this.RealSend(sendBytes, sendLength);
            return 0;
        }
        /// <summary>
        /// Unlike the one-argument overload, this does not flush m_Buffer first, so bytes queued
        /// earlier through Send_hDataBuf are written after these.
        /// </summary>
        public int Send_hData(byte[] sendBytes, int sendLength)
        {
            if (sendBytes == null)
            {
                return -3;
            }
            this.RealSend(sendBytes, sendLength);
            return 0;
        }

        /// <summary>
        /// Reads environment variables 5 and 3 of component 1 into a value that is then discarded,
        /// and sends six fixed sequences, each preceded by a buffer flush; always returns true.
        /// </summary>
        public bool ResetPrinter()
        {
            ushort value = 0;
            innerPrtGetEnvVars(this.intPtrHandle, 1, ref value, 5);
            innerPrtGetEnvVars(this.intPtrHandle, 1, ref value, 3);

            byte[] sendBuf1 = { 0x1b, 0x7e, 0x46, 0x00, 0x04, 0x12, 0x03, 0x90, 0x00 };
            this.Send_hData(sendBuf1);

            byte[] condensePitch = { 0x1b, 0x28 };
            this.Send_hData(condensePitch);

            byte[] normalPitch = { 0x1b, 0x4f };
            this.Send_hData(normalPitch);

            byte[] resetCondensePitch = { 0x1b, 0x7e, 0x0e, 0x00, 0x01, 0x18 };
            this.Send_hData(resetCondensePitch);           //410-00 all

            byte[] resetImage = { 0x1b, 0x7e, 0x0e, 0x00, 0x01, 0x1a };
            this.Send_hData(resetImage);

            byte[] resetFineLineFeed = { 0x1b, 0x25, 0x39, 0x00, 0x08 };
            this.Send_hData(resetFineLineFeed);

            return true;
        }
        /// <summary>
        /// Reports true without contacting the device.
        /// </summary>
        public override bool GetPaper()
        {
            return true;
        }

        /// <summary>
        /// Uses the two-argument Send_hData, so bytes still queued in m_Buffer are not written
        /// ahead of this sequence.
        /// </summary>
        protected void udcResetImage()
        {
            byte[] resetImage = { 0x1b, 0x7e, 0x0e, 0x00, 0x01, 0x1b };
            this.Send_hData(resetImage, resetImage.Length);
        }

        /// <summary>
        /// Clears both glyph dictionaries, so they must already exist, which the first call to
        /// utdRenderImage or utcTransmitUdcImageToDevice ensures; code points then start again at
        /// 0xA1B1.
        /// </summary>
        protected void udcPrepareImage()
        {
            this.gCodePoint = 0xA1B1;
            this.gUdcs.Clear();
            this.gUdcCodePoints.Clear();
            this.udcResetImage();
        }

        /// <summary>
        /// When the dictionaries do not exist yet, the call only creates them and sends nothing.
        /// Later calls send the images only when there are new ones. Images go straight to the
        /// driver rather than through m_Buffer, so this path works only with a local printer.
        /// </summary>
        protected void utcTransmitUdcImageToDevice()
        {
            if(gUdcs == null)
            {
                gUdcs = new ConcurrentDictionary<string, byte[]>();
                gUdcCodePoints = new ConcurrentDictionary<string, uint>();
                return;

            }
            if (this.gUdcs.Count > 0 && this.bNeedTransmitImageToDevice == true)
            {
                this.udcResetImage();
                foreach(KeyValuePair<string, byte[]> kv in gUdcs)
                {
                    // kv.Value is a byte array, so the console line shows the key followed by the
                    // array's type name rather than its bytes.
                    Console.WriteLine(kv.Key + "-" + kv.Value);
                    byte[] aUdcData = kv.Value;
                    ushort value_length = (ushort)(aUdcData.Length);
                    // After udcResetImage every stored image is written again, not only the new
                    // one, so each new glyph makes the write grow with the number of distinct
                    // glyphs since the last udcPrepareImage; the result codes are ignored.
                    this.innerPrtWriteDevice(this.intPtrHandle, 1, aUdcData, ref value_length);
                }
                this.bNeedTransmitImageToDevice = false;

            }
        }

        /// <summary>
        /// Returns the two code-point bytes to print for udcChar, and stores an image command for
        /// it the first time that character is seen.
        /// </summary>
        protected byte[] utdRenderImage(string udcChar, byte[] bitmapFont)
        {
            if (gUdcs == null)
            {
                gUdcs = new ConcurrentDictionary<string, byte[]>();
                gUdcCodePoints = new ConcurrentDictionary<string, uint>();

            }
            // A 9-byte header whose bytes 5 and 6 are replaced by the assigned code point;
            // bitmapFont follows it in the stored command.
            byte[] renderImage = { 0x1b, 0x7e, 0x81, 0x00, 0x4c, 0xA1, 0xB1, 0x02, 0x18 };

            byte[] codePoint = new byte[2];
            try
            {
                // Worked case: the first new character gets 0xA1B1, so bytes 5 and 6 become 0xA1
                // and 0xB1 and gCodePoint moves to 0xA1B2; the next new character gets 0xA1B2.
                uint baseCodePoint = this.gCodePoint;

                if (! this.gUdcCodePoints.ContainsKey(udcChar) )
                {
                    //not encounter the udcChar, render the image.
                    this.bNeedTransmitImageToDevice = true;

                    codePoint[0] = (byte)((baseCodePoint >> 8) & 0xFF);
                    codePoint[1] = (byte)(baseCodePoint & 0xFF);

                    //making the render image byte array.
                    byte[] imageToRender = new byte[renderImage.Length + bitmapFont.Length];
                    Buffer.BlockCopy(renderImage, 0, imageToRender, 0, renderImage.Length);
                    Buffer.BlockCopy(bitmapFont, 0, imageToRender, renderImage.Length, bitmapFont.Length);
                    imageToRender[5] = codePoint[0];
                    imageToRender[6] = codePoint[1];

                    //save the image and places for rendering images.
                    gUdcs.TryAdd(udcChar, imageToRender);

                    codePoint[0] = (byte)((baseCodePoint >> 8) & 0xFF);
                    codePoint[1] = (byte)(baseCodePoint & 0xFF);
                    this.gUdcCodePoints.TryAdd(udcChar, baseCodePoint);
                    //control the resource of code point 
                    this.gCodePoint++;
                }
                else
                {
                    //found character encoded
                    uint udcCodePoint = this.gUdcCodePoints[udcChar];

                    codePoint[0] = (byte)((udcCodePoint >> 8) & 0xFF);
                    codePoint[1] = (byte)(udcCodePoint & 0xFF);
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
            }

            return codePoint;
        }

        /// <summary>
        /// Builds the bitmap for a character through FontService and registers it with
        /// utdRenderImage, returning the two code-point bytes PrintText writes in place of the
        /// character.
        /// </summary>
        private byte[] AddFont(string charFromWindows)
        {
            byte[] ibm9068CharPattern = FontService.Windows4bytesUnicodePatternIBM9068(charFromWindows);
            return this.utdRenderImage(charFromWindows, ibm9068CharPattern);
        }

        /// <summary>
        /// Writes a single CR up to three times with no delay between attempts apart from the 50 ms
        /// pause inside innerPrtWriteDevice; result 0 or 1288 counts as connected.
        /// </summary>
        public bool DetectPaperCheckWithWrite()
        {
            for (int i = 1; i <= 3; i++)
            {
                logger.Debug("DetectPaperCheckWithWrite 開始執行第 " + i + "/3 次嘗試...");
                byte[] sendData = new byte[] { CR };
                ushort length = 1;
                ushort rc = this.innerPrtWriteDevice(this.intPtrHandle, 1, sendData, ref length);

                if (rc == 0 || rc == 1288)
                {
                    return true;
                }
            }
            return false;
        }

        #region isOnline

        /// <summary>
        /// The 0x08 bit of the first status word is taken to mean paper is present. Code 1292 closes the
        /// device and still reports true.
        /// </summary>
        public bool isOnline()
        {
            ushort rc1;
            ushort status_length;
            ushort[] status = new ushort[6];

            status_length = 6;
            // A wait of 0 is passed, so the query does not hold for the device.
            rc1 = innerPrtDeviceStatus(this.intPtrHandle, 1, 0, status, ref status_length);

            if (rc1 != 0)
            {
                // Every nonzero code other than 1292 makes the method return false, after the
                // status query or checkRC call that code leads to.
                if (rc1 == 1290)
                {  // Device operation timeout expired  410-01
                    this.prtDeviceStatus(0);
                }
                else if (rc1 == 1292)
                {
                    this.ClosePrinterReal();
                    return true;
                }
                else
                {
                    this.checkRC(rc1);
                }
                return false;
            }

            // Example: status[0] = 0x0C has the 0x08 bit set and gives true; 0x04 does not and
            // gives false, without clearing bPaperIn or bOnline.
            if ((status[0] & 8) > 0)
            {
                this.bPaperIn = true;
                this.bOnline = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A failed test write closes the device for real, so a later open has to go through
        /// PrtOpenDeviceParms again.
        /// </summary>
        public bool isConnected()
        {
            if (!this.DetectPaperCheckWithWrite())
            {
                this.ClosePrinterReal();
                return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Polls DetectPaperOnce with no delay of its own until paper is found, the handle is
        /// closed, or setForceStop sets bForceStop from elsewhere.
        /// </summary>
        public override bool DetectPaper()
        {
            do
            {
                if (this.bForceStop)
                {
                    return false;
                }

                // A handle closed during detection (cover open) ends the wait too.
                if (this.DetectPaperOnce() || this.intPtrHandle == 0)
                {
                    break;
                }
            } while (true);

            // A closed handle counts as failure even when DetectPaperOnce reported true on the
            // same pass.
            if (this.intPtrHandle == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the status query first and falls back to a test write of CR; true means paper was
        /// found and the handle is still open.
        /// </summary>
        public bool DetectPaperOnce()
        {

            if (this.bForceStop)
            {
                return false;
            }

            if (this.isOnline())
            {
                // isOnline returns true after closing the device on code 1292, so the handle is
                // checked to tell that case from a real find.
                if (this.intPtrHandle == 0)
                {
                    return false;
                }
                return true;
            }

            try
            {
                // setupIndicators only queues its bytes in m_Buffer, and the CR below is written
                // straight to the driver, so the indicator bytes reach the device at the next
                // flush.
                this.setupIndicators(INDICATOR_1_ON);
                System.Threading.Thread.Sleep(50);
                ushort rc1;
                byte[] sendData = { CR };
                ushort length = 1;
                rc1 = this.innerPrtWriteDevice(this.intPtrHandle, 1, sendData, ref length);

                if (rc1 != 0)
                {
                    if (rc1 == 1290)
                    {
                        this.prtDeviceStatus(0);
                    }
                    else if (rc1 == 1295)
                    {
                        this.prtDeviceStatus(0);
                    }
                    else
                    {
                        rc1 = this.checkRC(rc1);
                    }
                }
                // checkRC returns the code it was given, so any nonzero write result stays nonzero
                // here and the method reports no paper.
                if (rc1 == 0)
                {
                    this.bPaperIn = true;
                    return true;
                }

                this.bPaperIn = false;
            }
            catch (Exception)
            {
                this.bPaperIn = false;
            }
            return false;
        }

        /// <summary>
        /// Copies the given value into byte 7 of the sequence and queues it without flushing.
        /// </summary>
        public void setupIndicators(byte indicators)
        {
            byte[] indicatorOn = { 0x1b, 0x7e, 0x63, 0x00, 0x03, 0x13, 0x17, 0x01 }; // 0x02 yellow
            indicatorOn[7] = indicators;
            this.Send_hDataBuf(indicatorOn);
        }

        /// <summary>
        /// Don't change unless you have a good reason.
        /// Big5 left and right encoding bytes
        /// </summary>
        /// <param name="stringBuff"></param>
        /// <returns></returns>
        public bool PrintText(string stringBuff)
        {
            if (bMock)
            {
                logger.Info(stringBuff);
                return true;
            }

            // When the text ends in a bare "\n", every "\n" in it becomes "\r\n": "a\nb\n" turns
            // into "a\r\nb\r\n"; text already ending in "\r\n" is left alone.
            if (stringBuff.EndsWith("\n") && !stringBuff.EndsWith("\r\n"))
            {
                stringBuff = stringBuff.Replace("\n", "\r\n");
            }

            int chineseIndex = 0;
            int bStrLen = 0;
            int textLen = stringBuff.Length;
            byte rd = 0x00;
            // Applies a CPI or LPI value that SetCPI or SetLPI stored instead of sending; CPI wins
            // when both are set, and the flag is cleared either way.
            if (this.notSetCLPI)
            {
                if (this.nCPI != 0)
                {
                    this.SetCPI(this.nCPI);
                }
                else if (this.nLPI != 0)
                {
                    this.SetLPI(this.nLPI);
                }
                this.notSetCLPI = false;
            }
            // Bytes for the device start at index 3; indexes 0 to 2 and the bytes after the
            // payload are filled with frame values but are not part of what gets queued.
            byte[] str = new byte[256];
            str.Initialize();
            while (chineseIndex < textLen)
            {
                // With bStrLen at most 248 before a step and each step adding at most 2 bytes, a
                // queued part is never longer than 250, the limit Send_hDataBuf accepts.
                if (bStrLen > str.Length - 8)
                {
                    byte[] bStrPart = new byte[bStrLen];
                    Buffer.BlockCopy(str, 3, bStrPart, 0, bStrLen);
                    this.Send_hDataBuf(bStrPart, bStrLen);
                    bStrLen = 0;
                    rd = 0x00;
                }
                // Every character is first stored as its low byte; the non-ASCII branches below
                // overwrite it, so only characters under 128 keep this value.
                str[bStrLen + 3] = (byte)(stringBuff[chineseIndex]);
                if (stringBuff[chineseIndex] >= 128)
                {
                    // A character that FontService.gsIs4Unicode accepts is taken together with the
                    // next UTF-16 unit, so the pair always goes out as one glyph image.
                    if (FontService.gsIs4Unicode(stringBuff[chineseIndex]))
                    {
                        string hex = BitConverter.ToString(Encoding.Default.GetBytes(stringBuff.Substring(chineseIndex, 2)));
                        logger.Debug(stringBuff.Substring(chineseIndex, 2) + "->" + hex);
                        // The pending bytes are queued before the code point is placed, so the two
                        // code-point bytes start a new part at index 3.
                        str[0] = STX;
                        str[1] = (byte)(bStrLen + 1); rd += str[1];
                        str[2] = MI_DATA; rd += str[2];
                        str[bStrLen + 3] = ETX; rd += str[bStrLen + 3];
                        str[bStrLen + 4] = rd;
                        str[bStrLen + 5] = 0x00;
                        byte[] bStr1 = new byte[bStrLen];
                        Buffer.BlockCopy(str, 3, bStr1, 0, bStrLen);
                        this.Send_hDataBuf(bStr1, bStrLen);
                        bStrLen = 0;
                        rd = 0x00;

                        // The code point is fetched and images are written straight to the driver
                        // before the code-point bytes are even queued.
                        byte[] codePoint = this.AddFont(stringBuff.Substring(chineseIndex, 2));
                        this.utcTransmitUdcImageToDevice();
                        chineseIndex++;
                        chineseIndex++;
                        str[bStrLen + 3] = codePoint[0];
                        str[bStrLen + 4] = codePoint[1];
                        bStrLen++;
                        bStrLen++;
                    }
                    else
                    {
                        // A null result means FontService has no byte form for the character, so a
                        // glyph image is made for it just as for the pairs above.
                        byte[] big5Values = FontService.GetBig5Bytes(stringBuff.Substring(chineseIndex, 1));
                        if (big5Values == null)
                        {
                            str[0] = STX;
                            str[1] = (byte)(bStrLen + 1); rd += str[1];
                            str[2] = MI_DATA; rd += str[2];
                            str[bStrLen + 3] = ETX; rd += str[bStrLen + 3];
                            str[bStrLen + 4] = rd;
                            str[bStrLen + 5] = 0x00;
                            byte[] bStr1 = new byte[bStrLen];
                            Buffer.BlockCopy(str, 3, bStr1, 0, bStrLen);
                            this.Send_hDataBuf(bStr1, bStrLen);
                            bStrLen = 0;
                            rd = 0x00;

                            byte[] codePoint = this.AddFont(stringBuff.Substring(chineseIndex, 1));
                            this.utcTransmitUdcImageToDevice();
                            chineseIndex++;
                            str[bStrLen + 3] = codePoint[0];
                            str[bStrLen + 4] = codePoint[1];
                            bStrLen++;
                            bStrLen++;
                        }
                        else
                        {
                            // One or two bytes from FontService are copied as they are and consume
                            // one input character.
                            if (big5Values.Length == 1)
                            {
                                str[bStrLen + 3] = big5Values[0];
                                chineseIndex++;
                                bStrLen++;
                            }
                            else
                            {
                                str[bStrLen + 3] = big5Values[0];
                                str[bStrLen + 4] = big5Values[1];
                                chineseIndex++;
                                bStrLen++;
                                bStrLen++;
                            }

                        }
                    }
                }
                else
                {
                    // The byte was already stored above, so a character under 128 only advances
                    // both counters.
                    chineseIndex++;
                    bStrLen++;
                }
            }

            // Each new image is transmitted as soon as its code point is assigned, before any flush
            // can send that code point, so glyph definitions reach the device ahead of the text
            // that uses them; this call only sets up the image store on the first print.
            this.utcTransmitUdcImageToDevice();

            // The final part is queued and the buffer flushed, so everything built by this call
            // has been written before it returns true.
            str[0] = STX;
            str[1] = (byte)(bStrLen + 1); rd += str[1];
            str[2] = MI_DATA; rd += str[2];
            str[bStrLen + 3] = ETX; rd += str[bStrLen + 3];
            str[bStrLen + 4] = rd;
            str[bStrLen + 5] = 0x00;
            byte[] bStr2 = new byte[bStrLen];
            Buffer.BlockCopy(str, 3, bStr2, 0, bStrLen);
            this.Send_hDataBuf(bStr2, bStrLen);
            this.PurgeBuffer();
            return true;
        }
        /// <summary>
        /// True means a CPI or LPI value may be waiting to be sent by the next PrintText; starts
        /// true, so the first SetCPI or SetLPI sends at once.
        /// </summary>
        bool notSetCLPI = true;

        /// <summary>
        /// The one-argument Send_hData flushes queued bytes before PEJT is written, and paper is
        /// then marked absent.
        /// </summary>
        public override bool Eject()
        {
            this.Send_hData(PEJT);
            System.Threading.Thread.Sleep(50);
            this.bPaperIn = false;
            return true;
        }

        /// <summary>
        /// Worked case: after SetLPI has run, a SetCPI(8) with nLPI still 0 only stores 8 and sets
        /// notSetCLPI; the next PrintText sees nCPI 8 and calls SetCPI(8) again, which now sends
        /// the sequences.
        /// </summary>
        public bool SetCPI(int cpi)
        {
            if (this.nLPI == 0 && !this.notSetCLPI)
            {
                this.nCPI = cpi;
                this.notSetCLPI = true;
                return true;
            }
            // Written without flushing m_Buffer, like every sequence in this method.
            byte[] setLPISet = { 0x1b, 0x7e, 0x0e, 0x00, 0x01, 0x08 };
            this.Send_hData(setLPISet, setLPISet.Length);

            this.nCPI = cpi;
            // Values 6 and any unlisted value send the same sequence, 8 and 9 send the same
            // sequence, and 9 adds one more sequence after it.
            switch (cpi)
            {
                case 5:
                    byte[] cpIndex5 = { 0x1b, 0x7e, 0x02, 0x00, 0x01, 0x32 };
                    this.Send_hData(cpIndex5, cpIndex5.Length);
                    break;
                case 6:
                    byte[] cpIndex6 = { 0x1b, 0x7e, 0x02, 0x00, 0x01, 0x3c };
                    this.Send_hData(cpIndex6, cpIndex6.Length);
                    break;
                case 7: //CPI12
                    byte[] cpIndex12 = { 0x1b, 0x7e, 0x02, 0x00, 0x01, 0x4c };
                    this.Send_hData(cpIndex12, cpIndex12.Length);
                    break;
                case 8:
                    byte[] cpIndex18 = { 0x1b, 0x7e, 0x02, 0x00, 0x01, 0x4b };
                    this.Send_hData(cpIndex18, cpIndex18.Length);
                    break;
                case 9://Set to h/w cpi 18 and setup  condensed 1 here
                    byte[] cpIndex18Size9 = { 0x1b, 0x7e, 0x02, 0x00, 0x01, 0x4b };
                    this.Send_hData(cpIndex18Size9, cpIndex18Size9.Length);
                    byte[] condensePitch = { 0x1b, 0x7e, 0x0e, 0x00, 0x01, 0x07 };
                    this.Send_hData(condensePitch, condensePitch.Length);
                    break;
                default:
                    byte[] cpIndex10 = { 0x1b, 0x7e, 0x02, 0x00, 0x01, 0x3c };
                    this.Send_hData(cpIndex10, cpIndex10.Length);
                    break;
            }

            // Queries status with a wait of 10001 after the sequences; the result is ignored and
            // the method always returns true.
            this.checkStatus(10001);
            return true;
        }

        /// <summary>
        /// Stores the value instead of sending when nCPI is 0 and notSetCLPI is false; otherwise
        /// sends, then clears nCPI and notSetCLPI, so a later SetCPI will again send at once only
        /// when nLPI is nonzero.
        /// </summary>
        public bool SetLPI(int lpi)
        {
            if (this.nCPI == 0 && !this.notSetCLPI)
            {
                this.nLPI = lpi;
                this.notSetCLPI = true;
                return true;
            }

            switch (lpi)
            {
                case 5:
                    byte[] lpi5 = { 0x1b, 0x7e, 0x03, 0x00, 0x01, 0x32 };
                    this.Send_hData(lpi5, lpi5.Length);
                    break;
                case 6:
                    byte[] lpi6 = { 0x1b, 0x7e, 0x03, 0x00, 0x01, 0x3c };
                    this.Send_hData(lpi6, lpi6.Length);
                    break;
                case 8:
                    // Only this case goes through Send_hDataBuf and is queued; the other cases are
                    // written at once without flushing the buffer.
                    byte[] lpi8 = { 0x1b, 0x7e, 0x03, 0x00, 0x01, 0x50 };
                    this.Send_hDataBuf(lpi8);
                    break;
                default:
                    byte[] lpiDefault = { 0x1B, 0x7E, 0x03, 0x00, 0x01, 0x32 };
                    this.Send_hData(lpiDefault, lpiDefault.Length);
                    break;
            }

            this.notSetCLPI = false;
            this.nCPI = 0;
            this.nLPI = lpi;
            return true;
        }

        /// <summary>
        /// Records type in nDOUB and sends one of the four size sequences after flushing queued
        /// bytes; any value other than 1, 2 or 3 selects the normal size.
        /// </summary>
        internal bool SetEnlarge(int type)
        {
            this.nDOUB = type;
            if (type == 1)
            {     // 23 line X 20characters H and W enlarge
                this.Send_hData(PDOUBLEHW);
            }
            else if (type == 2)
            {   // 46 line X 20 Characters more
                this.Send_hData(PDOUBLEW);
            }
            else if (type == 3)
            {   // 23 line X 40 Characters
                this.Send_hData(PDOUBLEH);
            }
            else
            {
                this.Send_hData(PNORMALHW);
            }
            return true;
        }

        /// <summary>
        /// Negative counts send one fine move upward scaled by the LPI; positive counts queue one
        /// CR LF per line; zero sends nothing.
        /// </summary>
        public bool SkipnLine(int nLine)
        {
            int z = (byte)(nLine);
            if (nLine < 0)
            {
                z = (byte)(System.Math.Abs(nLine));
                byte[] comd = { 0x1b, 0x25, 0x38, 0x00, 0x00 };
                int skipValue = 24;
                switch (this.nLPI)
                {
                    case 6:
                        skipValue = 20;
                        break;
                    case 8:
                        skipValue = 15;
                        break;
                }
                // Worked case: nLine -2 with nLPI 6 gives 2 × 20 = 40 in byte 4; with nLPI 0 or
                // another value the factor is 24, giving 48, and a product over 255 keeps only its
                // low byte.
                z = z * skipValue;
                comd[4] = (byte)(z);
                this.Send_hDataBuf(comd);
            }
            else
            {
                // The count is cut to one byte, so 300 would feed 44 lines; DeParam passes at most
                // 31 at a time.
                z = (byte)(nLine);
                for (int i = 0; i < z; i++)
                {
                    byte[] cp = { CR, LF };
                    this.Send_hDataBuf(cp);
                }
            }
            return true;
        }

        /// <summary>
        /// Parses the text, takes its absolute value and keeps the low byte: "-5" sends 5 and "300"
        /// sends 44; text that is not a number makes int.Parse throw.
        /// </summary>
        internal bool MoveFine(string value)
        {
            int z = 0;

            z = (byte)(System.Math.Abs(int.Parse(value)));
            if (z < 0)
            {
                return true;
            }
            byte[] cmd1 = { 0x1b, 0x25, 0x35, 0x00, 0x00 };
            cmd1[4] = (byte)(z);
            this.Send_hDataBuf(cmd1);
            return true;
        }
        /// <summary>
        /// Accepts any colour and sends nothing.
        /// </summary>
        internal bool SetInkColor(int color)
        {
            return true;
        }

        /// <summary>
        /// Magnetic-stripe reading is not supported by this printer class and always returns null.
        /// </summary>
        public override String MS_Read()
        {
            return null;
        }

        /// <summary>
        /// Always reports failure, so an MSWR command in DeParam returns -9.
        /// </summary>
        public override bool MS_Write(string msrString)
        {
            return false;
        }

        /// <summary>
        /// Prints the title, or TRAIN_MSG when the title is empty, in the size set by
        /// SetEnlarge(3), returns to normal size and then moves up two lines through SkipnLine(-2).
        /// </summary>
        internal bool SetTrain(string title)
        {
            bool bResult = this.SetEnlarge(3);
            if (!bResult)
            {
                return bResult;
            }
            if (title == "")
            {
                bResult = this.PrintText(TRAIN_MSG);
            }
            else
            {
                bResult = this.PrintText(title);
            }

            if (!bResult)
            {
                return bResult;
            }

            bResult = this.SetEnlarge(0);
            if (!bResult)
            {
                return bResult;
            }

            bResult = this.SkipnLine(-2);
            if (!bResult)
            {
                return bResult;
            }
            return true;

        }
        /// <summary>
        /// Sends four fixed bytes after flushing queued bytes, and always returns true.
        /// </summary>
        public bool SetTop()
        {
            byte[] bytes = new byte[4];
            bytes[0] = 0x1b;
            bytes[1] = 0x25;
            bytes[2] = 0x00;
            bytes[3] = 0xD8;
            this.Send_hData(bytes);
            return true;
        }

        /// <summary>
        /// Remote jobs go to the remote host unparsed; local jobs are split at '&amp;' so that
        /// "&amp;CMD=value&amp;" runs reach DeParam and other text reaches PrintText.
        /// </summary>
        public override bool ParseContext(String inputBuf)
        {
            logger.Debug("9068 Print:" + inputBuf);
            if (bMock)
            {
                logger.Info("Mock 9068:\n" + inputBuf);
                return true;
            }

            // Prefixes the UTF-8 text with four ASCII letters; secureSocketClient then adds the
            // two-byte length, and the result is true only when the host replies with ACK.
            if (bRemoteDevice)
            {
                byte[] buf = Encoding.UTF8.GetBytes(inputBuf);
                byte[] sendbuf = new byte[buf.Length + 4];
                Buffer.BlockCopy(buf, 0, sendbuf, 4, buf.Length);
                sendbuf[0] = (byte)'P';
                sendbuf[1] = (byte)'R';
                sendbuf[2] = (byte)'N';
                sendbuf[3] = (byte)'T';
                return secureSocketClient(sendbuf, sendbuf.Length);
            }

            if (inputBuf == null)
            {
                return false;
            }

            int commandNumber = 0;

            // Tabs are turned into spaces before any splitting, so they are never sent to the
            // printer.
            inputBuf = inputBuf.Replace('\t', ' ');

            string wBuffer = inputBuf;
            int nextAmp, tmpStrLen;
            string commandString;

            int i, j = 0;
            j = inputBuf.Length;

            i = 0;
            // Worked case for "&CPI=7&abc": i = 0, nextAmp = 6, the command "CPI=7" goes to
            // DeParam and i becomes 7; at 'a' no '&' follows, so "abc" is printed and the method
            // returns.
            while (i < j)
            {
                if (wBuffer[i] == '&')
                {
                    nextAmp = wBuffer.IndexOf("&", i + 1);
                    // A '&' with no later '&' is printed as text together with everything after
                    // it.
                    if (nextAmp == -1)
                    {
                        this.PrintText(wBuffer.Substring(i));
                        return true;
                    }
                    tmpStrLen = nextAmp - i;
                    commandString = wBuffer.Substring(i + 1, tmpStrLen - 1);
                    if (tmpStrLen >= 3)
                    {
                        string cc = commandString.Substring(0, 3);
                        // Only commands whose first three letters appear in this list reach
                        // DeParam; any negative DeParam result stops parsing and returns false.
                        if ("DOU&DET&CPI&LPI&FIN&SKI&EJT".IndexOf(cc) > -1)
                        {
                            commandNumber = DeParam(commandString);
                            if (commandNumber < 0)
                            {
                                return false;
                            }
                            else if (commandNumber > 0)
                            {
                                //&DET
                                this.PrintText(wBuffer.Substring(i + 1));
                            }
                            i = nextAmp + 1;
                        }
                        else
                        {
                            // An unlisted prefix prints from the '&' up to two characters before
                            // the next '&' and resumes one character before it, so the following
                            // pass picks up the rest as plain text.
                            string pb = wBuffer.Substring(i, tmpStrLen - 1);
                            this.PrintText(pb);
                            i = nextAmp - 1;
                        }
                    }
                    else
                    {
                        // Fewer than three characters between two '&' are printed as text, from
                        // the first '&' up to the next one.
                        string pb = wBuffer.Substring(i, tmpStrLen);
                        this.PrintText(pb);
                        i = nextAmp;
                    }
                }
                else
                {
                    // Plain text is printed up to the next '&', which then starts the next pass.
                    nextAmp = wBuffer.IndexOf("&", i + 1);
                    if (nextAmp == -1)
                    {
                        // i is moved back one and then forward one, so the text printed starts at
                        // the current character.
                        i = i - 1;
                        this.PrintText(wBuffer.Substring(i + 1));
                        return true;
                    }
                    tmpStrLen = nextAmp - i;
                    string pb = wBuffer.Substring(i, tmpStrLen);
                    this.PrintText(pb);
                    i = nextAmp;
                }
            }

            return true;
        }

        /// <summary>
        /// Splits at '=', upper-cases the name and runs the matching setter; returns 0 on success
        /// or for an unknown name, and a distinct negative code when a setter reports false.
        /// </summary>
        internal int DeParam(string commandBuf)
        {
            string[] parts = commandBuf.Split('=');
            string command = parts[0].ToUpper();
            string parameterString = "";
            if (parts.Length > 1)
            {
                parameterString = parts[1];
            }
            int number = 0;
            switch (command)
            {
                case "CPI":
                    if (parameterString == "")
                    {
                        number = 0;
                    }
                    else
                    {
                        // Text that is not a number makes int.Parse throw here and out of
                        // ParseContext; the same holds for LPI, SKIP, DOUB and INK.
                        number = int.Parse(parameterString);
                    }
                    if (!this.SetCPI(number))
                    {
                        return -1;
                    }
                    break;
                case "LPI":
                    if (parameterString == "")
                    {
                        number = 0;
                    }
                    else
                    {
                        number = int.Parse(parameterString);
                    }

                    if (!this.SetLPI(number))
                    {
                        return -1;
                    }
                    break;

                case "SKIP":
                    if (parameterString == "")
                    {
                        number = 0;
                    }
                    else
                    {
                        number = int.Parse(parameterString);
                    }
                    if (number < 0)
                    {
                        if (!this.SkipnLine(number))
                        {
                            return -3;
                        }
                    }
                    else
                    {
                        // Large forward skips are split into runs of 31: SKIP=70 gives two
                        // SkipnLine(31) calls and then SkipnLine(8).
                        int i = number / 31;
                        number = number % 31;
                        for (int j = 0; j < i; j++)
                        {
                            this.SkipnLine(31);
                        }
                        this.SkipnLine(number);
                    }
                    break;

                case "FINE":
                    if (parameterString == "")
                    {
                        parameterString = "0";
                    }
                    if (!this.MoveFine(parameterString))
                    {
                        return -4;
                    }
                    break;

                case "DET":
                    if (!this.DetectPaper())
                    {
                        return -5;
                    }
                    break;

                case "EJT":
                    if (!this.Eject())
                    {
                        return -6;
                    }
                    break;

                case "DOUB":
                    if (parameterString == "")
                    {
                        number = 0;
                    }
                    else
                    {
                        number = int.Parse(parameterString);
                    }

                    if (!this.SetEnlarge(number))
                    {
                        return -7;
                    }
                    break;

                case "NORM":
                    if (!this.SetEnlarge(0))
                    {
                        return -8;
                    }
                    break;

                case "MSWR":
                    if (!this.MS_Write(parameterString))
                    {
                        return -9;
                    }
                    break;

                case "INK":
                    if (parameterString == "")
                    {
                        number = 0;
                    }
                    else
                    {
                        number = int.Parse(parameterString);
                    }
                    if (!this.SetInkColor(number))
                    {
                        return -13;
                    }
                    break;
                case "TRAIN":
                    if (!this.SetTrain(parameterString))
                    {
                        return -15;
                    }
                    break;
                case "TOP":
                    if (!this.SetTop())
                    {
                        return -16;
                    }
                    break;
            }
            return 0;
        }

        #endregion

        #region // SecureSocket
        /// <summary>
        /// Sends one message framed with a two-byte big-endian length and waits for one reply; true
        /// only when exactly 3 bytes come back and the third is ACK, false otherwise or on any
        /// exception.
        /// </summary>
        private static bool secureSocketClient(byte[] buff, int length)
        {
            byte[] recvbuff = new byte[8192];

            try
            {
                try
                {
                    byte[] sendbuff = new byte[length + 2];

                    Buffer.BlockCopy(buff, 0, sendbuff, 2, length);

                    // Worked case: length 300 gives a high byte of 1 and a low byte of 44.
                    int hb = length / 256;
                    int lb = length % 256;

                    sendbuff[0] = (byte)hb;
                    sendbuff[1] = (byte)lb;

                    securePrinterSocket.Write(sendbuff);

                    // A single Read call is used, so a reply split across reads, or longer than 3
                    // bytes, makes the send report false.
                    if (securePrinterSocket.Read(recvbuff, 0, recvbuff.Length) == 3)
                    {
                        if (recvbuff[2] == ACK)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                catch (ArgumentNullException e)
                {
                    Console.WriteLine("ArgumentNullException : {0}", e.ToString());
                }
                catch (SocketException e)
                {
                    Console.WriteLine("SocketException : {0}", e.ToString());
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

        private static void secureSocketClientClose()
        {
            securePrinterSocket?.Close();
        }

        /// <summary>
        /// Returns an authenticated stream after a framed greeting, or null on any failure; the
        /// TcpClient is closed on every failure path that created it.
        /// </summary>
        private static SslStream secureSocketClientConect(string remoteIPAddress)
        {
            // INIT
            byte[] sendbytes = {
                                 0x00,
                                 0x04,
                                 0x49,
                                 0x4E,
                                 0x49,
                                 0x54
                             };

            TcpClient tcpClient = null;
            try
            {
                // The client certificate is loaded from a .pfx file in the application's startup
                // folder and offered during the TLS handshake.
                X509Certificate2 clientCertificate = new X509Certificate2(
                    Application.StartupPath + "/torlerio.pfx", "<certificate-password>");

                X509CertificateCollection clientCertificatesCollection = new X509CertificateCollection(new X509Certificate[] { clientCertificate });

                // The name must be a literal IP address; anything else makes IPAddress.Parse
                // throw, which the outer catch turns into null.
                IPAddress ipAddress = System.Net.IPAddress.Parse(remoteIPAddress);
                String port = Config.getConfig()["printerTcpPort"];
                IPEndPoint remoteEP = new IPEndPoint(ipAddress, int.Parse(port));
                IPEndPoint localEp = new IPEndPoint(ipAddress, int.Parse(port));

                // The port comes from the "printerTcpPort" configuration entry, read as a string
                // and parsed on each connect.
                tcpClient = new TcpClient(remoteIPAddress, int.Parse(port));

                // The server certificate is judged by RemoteServer.ValidateServerCertificate; the
                // inner stream is not left open when the SslStream is closed.
                SslStream sslStream =
                    new SslStream(
                        tcpClient.GetStream(),
                        false,
                        new RemoteCertificateValidationCallback(RemoteServer.ValidateServerCertificate),
                        null
                        );

                try
                {
                    // TLS 1.2 only, with the given target host name and without a certificate
                    // revocation check; a failed handshake closes the connection and returns null.
                    sslStream.AuthenticateAsClient(
                        "MelsalioSslSocketCertificate",
                        clientCertificatesCollection,
                        SslProtocols.Tls12,
                        false);
                }
                catch (AuthenticationException e)
                {
                    Console.WriteLine("Exception: {0}", e.Message);
                    if (e.InnerException != null)
                    {
                        Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
                    }
                    Console.WriteLine("Authentication failed - closing the connection.");
                    tcpClient.Close();
                    return null;
                }



                try
                {
                    // The greeting uses the same framing as secureSocketClient: a two-byte length
                    // of 4 and four bytes; up to 3 reply bytes are read and their content is not
                    // checked.
                    sslStream.Write(sendbytes);
                    byte[] buff = new byte[3];
                    sslStream.Read(buff, 0, buff.Length);

                    return sslStream;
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
            }
            catch (Exception e)
            {
                logger.Info("socketClientConect " + e.ToString());
            }
            tcpClient?.Close();
            return null;
        }
        #endregion
        #region prtDeviceStatus, checkRC
        /// <summary>
        /// Like checkStatus, a timeout repeats the query with no limit, in a loop. The status array
        /// comes back in every case.
        /// </summary>
        public ushort[] prtDeviceStatus(long wait)
        {
            ushort[] status = new ushort[6];
            ushort length = 6;
            ushort rc;

            rc = IBM9068Dll.PrtDeviceStatus(
                this.intPtrHandle,
                1,
                (uint)wait,
                status,
                ref length);

            if (rc != 0)
            {
                while (rc == 1290)
                {  // Device operation timeout expired   O.K. Device is in another transaction 410-01 410-02
                    // length is passed by ref and may be changed by the driver, so it is set back
                    // to 6 before each repeat.
                    length = 6;
                    rc = IBM9068Dll.PrtDeviceStatus(this.intPtrHandle, 1, (uint)wait, status, ref length);
                }
                if (rc != 0)
                {
                    this.checkRC(rc);
                }
                // The caller gets the status array whether or not the final code was 0.
                return status;

            }
            return status;
        }

        /// <summary>
        /// Returns the code unchanged; codes 1291, 1294, 1286 and 1292 return at once, and any
        /// other code first runs a status query whose exceptions are swallowed.
        /// </summary>
        public ushort checkRC(ushort rc)
        {
            if (rc == 1291)
            {//TRAY_EMPTY 紙張不足
                return rc;
            }
            else if (rc == 1294 || rc == 1286 || rc == 1292)
            { //501-01: No such device name exists on this system. 690-01: The device is busy now. 690-02: Cover open.
                return rc;
            }
            else
            {
                try
                {
                    this.prtDeviceStatus(0);
                }
                catch (Exception)
                {
                }
            }
            return rc;
        }

        /// <summary>
        /// Wraps PrtWriteDevice with a 50 ms pause before each write, a debug log of the call and a
        /// checkRC call on any nonzero result.
        /// </summary>
        public ushort innerPrtWriteDevice(
           [System.Runtime.InteropServices.In]int handle,
           [System.Runtime.InteropServices.In]ushort logicDeviceNumber,
           [System.Runtime.InteropServices.In]byte[] value,
           [System.Runtime.InteropServices.In]ref ushort length
           )
        {
            byte[] buf1 = new byte[8192];

            ushort l = length;
            // length must not exceed value.Length or the 8192-byte copy buffer, otherwise
            // Buffer.BlockCopy throws.
            System.Buffer.BlockCopy(value, 0, buf1, 0, l);

            // The device number passed in is ignored; every write goes to device 1.
            logicDeviceNumber = 1;

            System.Threading.Thread.Sleep(50);

            ushort rc1 = IBM9068Dll.PrtWriteDevice(handle, logicDeviceNumber, buf1, ref l);
            // The log shows the whole value array, even when length is shorter.
            string buf_str = BitConverter.ToString(value);
            String strShow = String.Format("prtWriteDevice rc={0} length={1} {2}", (int)rc1, length, buf_str);
            logger.Debug(strShow);
            if (rc1 != 0)
            {
                this.checkRC(rc1);
            }

            return rc1;
        }

        /// <summary>
        /// The device number passed in is replaced by 1; the debug line reads status[0] to
        /// status[2], so the array must hold at least three words.
        /// </summary>
        public static ushort innerPrtDeviceStatus(
           [System.Runtime.InteropServices.In]int handle,
           [System.Runtime.InteropServices.In]ushort logicDeviceNumber,
           [System.Runtime.InteropServices.In]uint waitTime,
           [System.Runtime.InteropServices.Out]ushort[] status,
           [System.Runtime.InteropServices.In]ref ushort count
           )
        {
            logicDeviceNumber = 1;
            ushort rc1 = IBM9068Dll.PrtDeviceStatus(handle, logicDeviceNumber, waitTime, status, ref count);

            string strShow = String.Format("prtDeviceStatus length = {0} component={1} status={2} {3} {4}  rc={5}",
                                           (int)count, (int)logicDeviceNumber, (int)status[0], (int)status[1], (int)status[2], (int)rc1);
            logger.Debug(strShow);
            return rc1;
        }

        /// <summary>
        /// Logs the variable read and returns the driver code; the value comes back through the ref
        /// parameter.
        /// </summary>
        public static ushort innerPrtGetEnvVars(
           [System.Runtime.InteropServices.In]int handle,
           [System.Runtime.InteropServices.In]ushort component,
           [System.Runtime.InteropServices.In]ref ushort value,
           [System.Runtime.InteropServices.In]ushort varID
           )
        {
            ushort rc = IBM9068Dll.PrtGetEnvVars(handle, component, ref value, varID);
            string strShow = String.Format("PrtGetEnvVars component = {0}   value={1} varId={2}  rc={3}", (int)component, (int)value, (int)varID, (int)rc);
            logger.Debug(strShow);
            return rc;
        }
        #endregion
        /// <summary>
        /// Compares "COM" plus the number with each name from SerialPort.GetPortNames, exactly and
        /// case-sensitively.
        /// </summary>
        public bool checkComportExist(int i)
        {
            string comName = "COM" + i.ToString();

            string[] list = SerialPort.GetPortNames();
            foreach (string n in list)
            {
                if (n.Equals(comName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries COM1 to COM10 in order and returns the first port where a local open succeeds, or
        /// -1 when none does; in mock mode OpenPrinter returns 0 at once, so COM1 is reported.
        /// </summary>
        public override int autoDetectComPort()
        {
            int portToStart = 1;
            ushort portToEnd = 10;
            short comPort = -1;

            for (ushort comPortNo = (ushort)portToStart; comPortNo <= portToEnd; comPortNo++)
            {
                StringBuilder sb = new StringBuilder("Auto detecting com port COM").Append(comPortNo).Append("...");
                string comport = "COM" + comPortNo;
                // A successful open is followed by ClosePrinterReal, so detection leaves no handle
                // open and bInUse cleared.
                if(this.OpenPrinter("LOCAL",comport) == 0)
                {
                    this.ClosePrinterReal();
                    comPort = (short)comPortNo;
                    sb.Append(" ==> ok");
                    break;
                }
            }

            #region comport logging
            if (comPort >= 0)
            {
                logger.Debug("Auto detection has found an IBM9068 device is connected on COM" + comPort);
                return comPort;
            }
            else
            {
                logger.Debug("Auto detection cannot find any IBM9068 device on this computer!");
                return comPort;
            }
            #endregion
        }
        /// <summary>
        /// Opens the port named by the "printerComPort" configuration entry and reports the result
        /// of one test-write check.
        /// </summary>
        public override bool detectConnected()
        {
            String comport = Config.getConfig()["printerComPort"];

            logger.Debug("detectComPort: OpenPrinter()" + comport);
            
            if( this.OpenPrinter("LOCAL", comport) != 0 )
            {
                return false;
            }
            
            bool isConnectedResult = isConnected();
            // ClosePrinter only clears the in-use mark, so after a successful check the handle
            // stays open for the next OpenPrinter to reuse.
            this.ClosePrinter();
            
            return isConnectedResult;
        }

        /// <summary>
        /// Makes DetectPaper and DetectPaperOnce return false at their next check and releases the
        /// in-use mark without closing the device.
        /// </summary>
        public void setForceStop()
        {
            this.bForceStop = true;
            bInUse = false;
        }
    }
}
