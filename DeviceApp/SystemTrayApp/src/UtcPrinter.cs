/*
 * Drives a passbook printer through the IBM9068 wrapper and a magnetic stripe unit through either
 * the IBM4777 or the Promag MRW wrapper. It also opens folder and file pickers. Calls come from
 * websocket requests or from the tray forms. Most results are "code,message" strings: 0 for
 * success, -1 for a failure or a cancelled print, -2 for a print or access fault, and -9 for a
 * cancelled stripe write. Stripe reads and pickers run on worker threads that pick up the request
 * from the static async fields. They reply through ResponseToClient, which clears asyncWs so each
 * request is answered once. The printer and stripe entry points read their settings from the
 * config dictionaries on every call, so changes to the ini take effect without a restart.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using TorleRio;
using ng2app;
using log4net;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Runtime.ExceptionServices;
using System.Security;
using SystemTrayApp;

namespace SystemTrayApp.src
{
    /// <summary>
    /// Singleton front for the passbook printer and magnetic stripe unit; print, eject, ms_write and
    /// the stripe reads are serialised on the static lockPrinter (ms_cancel, the detect probes and
    /// FormMsreControl's write, which has a lock of its own, do not take it), and async replies go
    /// through the static async* fields, so only one pending request can be answered at a time.
    /// </summary>
    class UtcPrinter
    {
        static readonly ILog logger = LogManager.GetLogger(typeof(UtcPrinter));
        /// <summary>
        /// Holds the most recently started worker (stripe read or picker). Each new request
        /// overwrites it, and no code in this class joins or aborts it.
        /// </summary>
        private Thread msReadThread = null;
        private string pdfPrintResult = "";
        private static UtcPrinter instance;
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Request context for the current worker. asyncTips becomes the reply's tip field and, for
        /// the pickers, the ini key. asyncWsinfo receives the read request's buf.
        /// </summary>
        private static string asyncTips;
        private static string asyncWsinfo;
        /// <summary>
        /// A null value means no websocket reply is pending. The read and picker code then only
        /// leaves its result in asyncMsdata.
        /// </summary>
        private static StaWebsocketController asyncWs;
        private static WsMessage asyncWsmsg;
        /// <summary>
        /// Public so other classes can read the last stripe result when no websocket is attached.
        /// It is cleared to an empty string at the start of every async request.
        /// </summary>
        public static string asyncMsdata;

        /// <summary>
        /// Time of the last eject call. It starts at DateTime.MinValue, so the first eject is never
        /// throttled.
        /// </summary>
        private static DateTime dtLastDt = new DateTime();

        private UtcPrinter() { }


        /// <summary>
        /// Lazily creates the single instance on first use; there is no locking around the null
        /// check.
        /// </summary>
        public static UtcPrinter Instance()
        {
            if (instance == null)
            {
                instance = new UtcPrinter();
            }
            return instance;
        }

        /// <summary>
        /// Takes the first process named DeviceApp and activates its main window. Indexing [0]
        /// throws IndexOutOfRangeException when no such process exists.
        /// </summary>
        public static void BringProcessToFront()
        {
            Process currentProcess = Process.GetProcessesByName("DeviceApp")[0];
            IntPtr processHandle = currentProcess.MainWindowHandle;
            SetForegroundWindow(processHandle);
        }

        /// <summary>
        /// Monitor shared by every device operation. Monitor is reentrant, so a thread that already
        /// holds it, such as the ms_read worker entering ms_readImpl, can lock it again.
        /// </summary>
        private static readonly object lockPrinter = new object();

        /// <summary>
        /// Shared serializer used to build every websocket reply text.
        /// </summary>
        public static JsonSerializerCompat serializer = new JsonSerializerCompat();

        /// <summary>
        /// Returns "OK" on both paths; the only work it does under the lock is reading the
        /// directPrinter setting.
        /// </summary>
        public string cancel_msr()
        {
            lock (lockPrinter)
            {
                logger.Debug("cancel msr");

                IDictionary<string, string> config = ng2app.Config.getConfig();
                string t_dir_printer = config["directPrinter"];
                if (t_dir_printer != "direct")
                {
                    return "OK";
                }
            }
            return "OK";
        }

        /// <summary>
        /// Returns "OK" without using buf.
        /// </summary>
        public string webstamp(string buf)
        {
            return "OK"; ;
        }

        /// <summary>
        /// Writes buf to the stripe unit named by msuName. Only "MRW" and "IBM4777" reach a device;
        /// any other name returns "OK". Success returns "0,...". A failed write or a failed retry
        /// returns "-1,...", and a user cancel returns "-9,User Cancel".
        /// </summary>
        public string ms_write(string tips, string buf)
        {
            lock (lockPrinter)
            {
                logger.Debug("ms_write:" + tips + "->" + buf);

                IDictionary<string, string> config = ng2app.Config.getConfig();
                string s_msu_name = config["msuName"];
                string msuCom = config["msuComPort"];

                logger.Debug("MSWRITE: OpenMsu()" + msuCom);

                if (s_msu_name.Equals("MRW"))
                {
                    var promagMrwDll = TorleRio.PromagMrwDll.Instance();

                    // 紀錄結果
                    int iResult = promagMrwDll.OpenMsu("LOCAL", msuCom); // 本地端連接

                    // The outer loop body runs only once, because each path through it returns.
                    while (true)
                    {
                        if (iResult != 0)
                        {
                            string sMessageShow = "磁刷機開啟失敗!";
                            bool isSubmit = true;
                            // Cancel returns -9 and a retry either opens the device or returns -1;
                            // closing the dialog with anything other than OK shows it again.
                            while (isSubmit)
                            {
                                using FormMsuError f_msu_error = new FormMsuError(sMessageShow);
                                f_msu_error.StartPosition = FormStartPosition.CenterScreen;
                                // ShowDialog blocks the thread that called ms_write while
                                // lockPrinter is still held, so other printer and stripe calls
                                // wait on the user.
                                DialogResult result = f_msu_error.ShowDialog();
                                if (result == DialogResult.OK)
                                {
                                    string sResult = f_msu_error.ReturnValue;
                                    if (sResult.Equals("-1"))
                                    {
                                        logger.Info("User Cancel Msu");                                        
                                        string sWriteMessageResult = "-9," + "User Cancel";
                                        logger.Debug("MSWRITE: " + sWriteMessageResult);

                                        return sWriteMessageResult;
                                    }
                                    else if (sResult.Equals("0"))
                                    {
                                        // Retries the same local port. On success the dialog loop
                                        // ends and execution falls through to the write below.
                                        iResult = promagMrwDll.OpenMsu("LOCAL", msuCom);
                                        if (iResult == 0)
                                        {
                                            isSubmit = false;
                                        }
                                        else
                                        {
                                            sMessageShow = "-1," + "磁刷機開啟失敗!";
                                            logger.Debug("MSWRITE: " + sMessageShow);
                                            return sMessageShow;
                                        }
                                    }
                                }
                            }
                        }

                        string sWriteResult = "0,磁刷機寫入成功!";
                        // The unit is closed after every write attempt, whether it succeeded or
                        // failed, so the next call starts from a closed device.
                        bool bWriteResult = promagMrwDll.MS_Write(buf);
                        if (!bWriteResult)
                        {
                            sWriteResult = "-1,磁刷機寫入失敗!";
                        }

                        promagMrwDll.CloseMsu();
                        logger.Debug("MSWRITE: " + sWriteResult);
                        return sWriteResult;
                    }
                }
                else if (s_msu_name.Equals("IBM4777"))
                {
                    // Same open, retry and write sequence as the MRW branch, driving the IBM4777
                    // wrapper instead.
                    var iBM4777Dll = TorleRio.IBM4777Dll.Instance();

                    // 紀錄結果
                    int iResult = iBM4777Dll.OpenMsu("LOCAL", msuCom); // 本地端連接

                    while (true)
                    {
                        if (iResult != 0)
                        {
                            string sMessageShow = "磁刷機開啟失敗!";
                            bool isSubmit = true;
                            while (isSubmit)
                            {
                                using FormMsuError f_msu_error = new FormMsuError(sMessageShow);
                                f_msu_error.StartPosition = FormStartPosition.CenterScreen;
                                DialogResult result = f_msu_error.ShowDialog();
                                if (result == DialogResult.OK)
                                {
                                    string sResult = f_msu_error.ReturnValue;
                                    if (sResult.Equals("-1"))
                                    {
                                        logger.Info("User Cancel Msu");
                                        string sWriteMessageResult = "-9," + "User Cancel";
                                        logger.Debug("MSWRITE: " + sWriteMessageResult);

                                        return sWriteMessageResult;
                                    }
                                    else if (sResult.Equals("0"))
                                    {
                                        iResult = iBM4777Dll.OpenMsu("LOCAL", msuCom);
                                        if (iResult == 0)
                                        {
                                            isSubmit = false;
                                        }
                                        else
                                        {
                                            sMessageShow = "-1," + "磁刷機開啟失敗!";
                                            logger.Debug("MSWRITE: " + sMessageShow);
                                            return sMessageShow;
                                        }
                                    }
                                }
                            }
                        }

                        string sWriteResult = "0,磁刷機寫入成功!";
                        bool bWriteResult = iBM4777Dll.MS_Write(buf);
                        if (!bWriteResult)
                        {
                            sWriteResult = "-1,磁刷機寫入失敗!";
                        }

                        iBM4777Dll.CloseMsu();
                        logger.Debug("MSWRITE: " + sWriteResult);
                        return sWriteResult;
                    }
                }            
                // Reached only when msuName matches neither MRW nor IBM4777.
                return "OK";
            }
        }

        /// <summary>
        /// Modal wrappers: each blocks the calling thread until its form closes, then returns the
        /// form's result string and disposes the form, which stops its timers.
        /// </summary>
        public string readMsrWithProgressBar(string tips)
        {
            using FormMsreControl msrcontrol = new FormMsreControl();
            msrcontrol.tips = tips;
            msrcontrol.action = "read";
            msrcontrol.StartPosition = FormStartPosition.CenterScreen;
            msrcontrol.ShowDialog();
            return msrcontrol.getReturnMessage();
        }

        /// <summary>
        /// from is handed to the form unchanged; how the form uses it is decided inside
        /// FormMsreControl.
        /// </summary>
        public string writeMsrWithProgressBar(string tips, string buf, string from)
        {
            using FormMsreControl msrcontrol = new FormMsreControl();
            msrcontrol.action = "write";
            msrcontrol.tips = tips;
            msrcontrol.buf = buf;
            msrcontrol.from = from;
            msrcontrol.StartPosition = FormStartPosition.CenterScreen;
            msrcontrol.ShowDialog();
            return msrcontrol.getReturnMessage();
        }

        public string printWindowsWithProgressBar(string tips, string buf)
        {
            using FormWindowsPrinterControl control = new FormWindowsPrinterControl(tips);
            control.printBuf = buf;
            control.StartPosition = FormStartPosition.CenterScreen;
            control.ShowDialog();
            return control.result;
        }

        /// <summary>
        /// cancelable sets the form's bCancelable before the dialog opens.
        /// </summary>
        public string printWithProgressBar(string tips, string buf, bool cancelable)
        {
            using FormPrintControl printControl = new FormPrintControl();
            printControl.tips = tips;
            printControl.buf = buf;
            printControl.StartPosition = FormStartPosition.CenterScreen;
            printControl.bCancelable = cancelable;
            printControl.ShowDialog();
            return printControl.getReturnMessage();
        }

        /// <summary>
        /// Prints buf on the passbook printer and returns "0,OK", "-1,User Cancel Document Print"
        /// or "-2,印表錯誤". When the "mock" setting is "true", it only logs the input and returns
        /// "0,OK".
        /// </summary>
        public string print (string tips, string buf)
        { 
            lock (lockPrinter)
            {
                string mock = TorleRio.Config.getConfig()["mock"];
                if ("true".Equals(mock))
                {
                    logger.Info(tips);
                    logger.Info(buf);
                    return "0,OK";
                }

                logger.Info("Device start , Version: " + typeof(Program).Assembly.GetName().Version);

                // Removes the formatting tags and turns <br> into a newline, so the line split
                // below sees one entry per printed row. For example, "A<br><br>B" becomes
                // "A\n\nB".
                buf = buf.Replace("<hd0>", "");
                buf = buf.Replace("<hd1>", "");
                buf = buf.Replace("<hd2>", "");
                buf = buf.Replace("<dt1>", "");
                buf = buf.Replace("<dt2>", "");
                buf = buf.Replace("<t>", "");
                buf = buf.Replace("<br>", "\n");
                buf = buf.Replace("<left>", "");
                buf = buf.Replace("<right>", "");
                buf = buf.Replace("<dblw>", "");

                int iResult = 0;

                IDictionary<string, string> config = ng2app.Config.getConfig();
                string t_dir_printer = config["directPrinter"];
                logger.Debug("print: directPrinter " + t_dir_printer);

                // The insert prompt is shown before the device is opened, so the user is asked for
                // the passbook even if opening then fails.
                AlertClass alertclass = new AlertClass();
                alertclass.setTips("請挿入 [ " + tips + " ] 印錄!");
                alertclass.Show();

                string printerName = ng2app.Config.getConfig()["printerName"];
                string printerCom = ng2app.Config.getConfig()["printerComPort"];
                logger.Debug("print: OpenPrinter()" + printerCom);

                var iBM9068Dll = TorleRio.IBM9068Dll.Instance();

                string ip = "LOCAL";

                iResult = iBM9068Dll.OpenPrinter("LOCAL", printerCom);    // 本地端連接



                // On a local open failure, FormPrintError offers the configured workstations so a
                // remote printer can be tried at the chosen IP. Closing the form with anything
                // other than OK shows it again.
                if (iResult != 0)
                {
                    string messageShow = "存摺印錄機開啟失敗!";

                    List<WorkstationInfo> wsinfolist = TorleRio.Config.GetWsinfos();

                    bool isSubmit = true;

                    while (isSubmit)
                    {

                        FormPrintError f_print_error = new FormPrintError(messageShow, wsinfolist, buf);
                        f_print_error.StartPosition = FormStartPosition.CenterScreen;
                        // Shown on the thread of the print dialog, as the insert prompt (AlertClass).
                        DialogResult result = (DialogResult)AlertClass.owner.Invoke(new Func<DialogResult>(f_print_error.ShowDialog));
                        if (result == DialogResult.OK)
                        {
                            string sResult = f_print_error.ReturnValue;
                            string sIP = f_print_error.ReturnIP;

                            ip = sIP;
                            // "-1" from the form means the user gave up. This branch returns while
                            // the printer is still unopened.
                            if (sResult.Equals("-1"))
                            {

                                logger.Info("User Cancel Document Print");

                                return "-1" + "," + "User Cancel Document Print";
                            }
                            else if (sResult.Equals("0"))
                            {
                                // A success ends the loop. messageShow is rewritten either way, so
                                // a failed remote attempt reopens the form with the remote failure
                                // text.
                                iResult = iBM9068Dll.OpenPrinter(sIP, printerCom);
                                if (iResult == 0)
                                {
                                    isSubmit = false;
                                }
                                messageShow = "遠端存摺印錄機! IP:" + sIP + "開啟失敗!";
                            }
                        }
                    }

                }

                alertclass.ShowDirect();

                // Pages are separated by the &EJT& marker. Empty pages, such as the piece after a
                // trailing marker, are skipped.
                buf = buf.Trim();
                string[] pages = ng2app.StringExtension.Split(buf, "&EJT&");
                for (int j = 0; j < pages.Length; j++)
                {
                    var parsestr = pages[j];

                    if (parsestr.Length == 0)
                    {
                        continue;
                    }

                    // The page index decides this, not whether an earlier page was printed. If the
                    // buffer starts with the marker, page 1 is still preceded by an eject and a
                    // next-page prompt.
                    if (j > 0)
                    {
                        iBM9068Dll.ParseContext("&EJT&");

                        AlertClass alertNextPageClass = new AlertClass();
                        alertNextPageClass.setTips("翻頁印錄，請挿入 [ " + tips + " ] 印錄!");
                        alertNextPageClass.ShowNextPageDirect();
                    }
                    // Blank lines are not sent one by one. A run of them becomes one &SKIP=n&
                    // command before the next non-empty line. Trace for "A\n\nB": "A\n" is sent,
                    // then "&SKIP=1&", then "B\n". Blank lines at the end of a page are never
                    // sent.
                    string[] line = parsestr.Split('\n');
                    int emptyline = 0;
                    for (int i = 0; i < line.Length; i++)
                    {
                        if (line[i].Length == 0)
                        {
                            emptyline++;
                            continue;
                        }

                        if (emptyline > 0)
                        {
                            iBM9068Dll.ParseContext("&SKIP=" + (emptyline).ToString() + "&");
                            emptyline = 0;
                        }

                        bool bParseResult;
                        try
                        {
                            // The newline removed by Split is put back so the wrapper sees the end
                            // of each printed row.
                            bParseResult = iBM9068Dll.ParseContext(line[i] + "\n");
                        }
                        catch (FormatException)
                        {
                            // A command whose parameter is not a number (IBM9068Dll.DeParam).
                            bParseResult = false;
                        }
                        if (!bParseResult)
                        {
                            logger.Info("print: error " + line[i]);
                            // This returns without ejecting; the printer is released for the next print.
                            iBM9068Dll.ClosePrinter();
                            return "-2,印表錯誤";
                        }
                    }
                }

                // Ejects the last page and then closes the connection. This path is reached only
                // when every line parsed.
                iBM9068Dll.ParseContext("&EJT&");

                iBM9068Dll.ClosePrinter();     // 關閉連線
                logger.Debug("print: EJECT");

                return "0,OK";
            }
        }

        /// <summary>
        /// Starts a stripe read on a background thread and returns at once; the result goes back
        /// over the websocket. If the lock is not free within 500 ms, the request is answered at
        /// once with the open failure.
        /// </summary>
        public void ms_read(string tips, string buf, StaWebsocketController ws, WsMessage wsmsg)
        {

            // The worker is started while this thread still holds the lock, so it waits at its own
            // lock until the finally block releases it. A caller that waits longer than 500 ms
            // gets the open-failure reply directly, and asyncWs is not touched.
            if (Monitor.TryEnter(lockPrinter, 500))
            {
                try
                {
                    // These statics hand the request to the worker thread, which sets them once it
                    // holds the lock, so a later request waits for the read before it.
                    msReadThread = new Thread(() =>
                    {
                        lock (lockPrinter)
                        {
                            asyncWs = ws;
                            asyncWsmsg = wsmsg;
                            asyncWsinfo = buf;
                            asyncTips = tips;
                            asyncMsdata = "";
                            ms_readImpl();
                        }
                    });
                    msReadThread.Start();
                }
                finally
                {
                    Monitor.Exit(lockPrinter);
                }
            }
            else
            {
                // Replies through ResponseText directly, so any pending async request keeps its
                // asyncWs and asyncTips.
                ws.asyncSend(ResponseText(wsmsg, tips, "-1," + "磁刷機開啟失敗!"));
            }
            logger.Debug("MS_Read Exit");
        }

        /// <summary>
        /// The attributes let the AccessViolationException catch below receive faults from the
        /// native wrapper on .NET Framework. The unit is chosen by msuName: "IBM4777" selects the
        /// IBM wrapper and every other name selects Promag. The result goes to the websocket when
        /// asyncWs is set, and otherwise stays in asyncMsdata.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public static void ms_readImpl()
        {
            logger.Debug("MSREAD: Try Start");

            lock (lockPrinter)
            {
                try
                {
                    int iResult = 0;

                    IDictionary<string, string> config = ng2app.Config.getConfig();
                    string s_msu_name = config["msuName"];
                    string s_com = config["msuComPort"];

                    logger.Debug("MSREAD: OpenMsu()" + s_com);

                    // ===================== IBM =====================
                    if (s_msu_name.Equals("IBM4777"))
                    {
                        var iBM4777Dll = TorleRio.IBM4777Dll.Instance();

                        iResult = iBM4777Dll.OpenMsu("LOCAL", s_com);

                        if (iResult != 0)
                        {
                            string returnError = "-1," + "磁刷機開啟失敗!";

                            if (asyncWs == null)
                            {
                                asyncMsdata = returnError;
                                return;
                            }

                            ResponseToClient(asyncWs, asyncWsmsg, returnError);
                            return;
                        }

                        // asyncMsdata is set before CloseMsu, so the read data is kept even if
                        // closing faults.
                        string buf = iBM4777Dll.MS_Read();
                        asyncMsdata = buf;
                        iBM4777Dll.CloseMsu();

                        logger.Debug("MSREAD [" + buf + "]");

                        if (asyncWs == null)
                            return;

                        ResponseToClient(asyncWs, asyncWsmsg, buf);
                        return;
                    }

                    // ===================== PROMAG =====================
                    else
                    {
                        var iPromagMrw = TorleRio.PromagMrwDll.Instance();

                        iResult = iPromagMrw.OpenMsu("LOCAL", s_com);
                        if (iResult != 0)
                        {
                            string sResultMessage = "-1," + "磁刷機開啟失敗!";

                            if (asyncWs == null)
                            { 
                                asyncMsdata = sResultMessage;
                                return;
                            }

                            ResponseToClient(asyncWs, asyncWsmsg, sResultMessage);
                            return;
                        }

                        string buf = iPromagMrw.MS_Read();
                        asyncMsdata = buf;
                        iPromagMrw.CloseMsu();

                        logger.Debug("MSREAD [" + buf + "]");

                        if (asyncWs == null)
                        {
                            asyncMsdata = buf;
                            return;
                        }

                        ResponseToClient(asyncWs, asyncWsmsg, buf);
                    }
                }
                catch (AccessViolationException e)
                {
                    // After an access violation it closes whichever wrapper msuName selects, so
                    // the next open starts from a closed device. The reply carries code -2 to tell
                    // this case apart from a plain open failure.
                    logger.Error("MSREAD: -2,磁刷機開啟失敗!", e);
                    string sResultMessage = "-2," + "磁刷機開啟失敗!";
                    if ("IBM4777".Equals(ng2app.Config.getConfig()["msuName"])) TorleRio.IBM4777Dll.Instance().CloseMsu();
                    else TorleRio.PromagMrwDll.Instance().CloseMsu();

                    if (asyncWs == null)
                    {
                        asyncMsdata = sResultMessage;
                        return;
                    }

                    ResponseToClient(asyncWs, asyncWsmsg, sResultMessage);
                }
            }
        }

        /// <summary>
        /// Same read as ms_readImpl without the access-violation handler. An IBM open failure here
        /// replies with no numeric prefix and leaves asyncMsdata unchanged. The Promag failure
        /// replies "-1,..." and stores it.
        /// </summary>
        public static void ms_readImplWithRemote()
        {
            lock (lockPrinter)
            {
                int iResult = 0;

                IDictionary<string, string> config = ng2app.Config.getConfig();
                string s_msu_name = config["msuName"];
                string s_com = config["msuComPort"];

                logger.Debug("MSREAD: OpenMsu()" + s_com);

                if (s_msu_name.Equals("IBM4777"))
                {
                    var iBM4777Dll = TorleRio.IBM4777Dll.Instance();

                    iResult = iBM4777Dll.OpenMsu("LOCAL", s_com);   // 本地端連接

                    if (iResult != 0)
                    {
                        string sResultMessage = "磁刷機開啟失敗!";
                        if (asyncWs == null)
                        {
                            return;
                        }
                        ResponseToClient(asyncWs, asyncWsmsg, sResultMessage);
                        return;
                    }

                    string buf = iBM4777Dll.MS_Read();
                    asyncMsdata = buf;
                    iBM4777Dll.CloseMsu();

                    logger.Debug("MSREAD [" + buf + "]");
                    if (asyncWs == null)
                    {
                        return;
                    }
                    ResponseToClient(asyncWs, asyncWsmsg, buf);
                }
                else
                {
                    var iPromagMrw = TorleRio.PromagMrwDll.Instance();

                    iResult = iPromagMrw.OpenMsu("LOCAL", s_com);   // 本地端連接

                    if (iResult != 0)
                    {
                        string sResultMessage = "-1" + "," + "磁刷機開啟失敗";
                       asyncMsdata = sResultMessage;

                        if (asyncWs == null)
                        {
                            return;
                        }
                        ResponseToClient(asyncWs, asyncWsmsg, sResultMessage);
                        return;
                    }

                    string buf = iPromagMrw.MS_Read();
                    asyncMsdata = buf;
                    iPromagMrw.CloseMsu();

                    logger.Debug("MSREAD [" + buf + "]");
                    if (asyncWs == null)
                    {
                        return;
                    }
                    ResponseToClient(asyncWs, asyncWsmsg, buf);
                }
            }
        }

        /// <summary>
        /// Replies for the async requests; the tip field comes from the shared asyncTips. A request
        /// is answered once: a later read from the tray leaves its result in asyncMsdata.
        /// </summary>
        private static void ResponseToClient(StaWebsocketController ws, WsMessage wsmsg, string data)
        {
            asyncWs = null;
            ws.asyncSend(ResponseText(wsmsg, asyncTips, data));
        }

        /// <summary>
        /// Wraps data as a RESPONSE command inside an APP-TO-NG2 envelope, addressed back to the
        /// sender with the request's matcherId and guid so the front end can pair reply and
        /// request.
        /// </summary>
        public static string ResponseText(WsMessage wsmsg, string tip, string data)
        {
            // 準備接口
            WsCommandMessage commandMessage = new WsCommandMessage();
            commandMessage.action = "RESPONSE";
            commandMessage.format = "JSON";
            commandMessage.data = data;   // 資料
            commandMessage.tip = tip;

            // 準備封包
            WsMessage message = new WsMessage();
            message.type = "APP-TO-NG2";
            message.matcherId = wsmsg.matcherId;
            message.guid = wsmsg.guid;
            message.from = "Agent";
            message.to = wsmsg.from;
            message.format = "JSON";                     // 序列化格式

            // The command is serialized first and embedded as a JSON string in the envelope. The
            // outer serialization therefore escapes it, and the receiver must deserialize twice.
            message.message = serializer.Serialize(commandMessage);

            // 轉成序列化格式傳送             
            return serializer.Serialize(message);
        }

        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public string ms_cancel()
        {

            try
            {
                IDictionary<string, string> config = ng2app.Config.getConfig();
                string s_msu_name = config["msuName"];
                string s_com = config["msuComPort"];
                logger.Debug("print: OpenMsu()" + s_com);
                if (s_msu_name.Equals("IBM4777"))
                {
                    var iBM4777 = TorleRio.IBM4777Dll.Instance();
                    iBM4777.CancelRequest();
                    iBM4777.CloseMsu();         // 關閉連線
                    logger.Debug("MS cancel");
                    return "0,OK";
                }
                else 
                {
                    var iPromagMrw = TorleRio.PromagMrwDll.Instance();
                    iPromagMrw.CancelRequest();
                    iPromagMrw.CloseMsu();         // 關閉連線
                    logger.Debug("MS cancel");
                    return "0,OK";
                }
            }
            catch (AccessViolationException e)
            {
                logger.Error("MS cancel AV", e);
                return "0,OK";
            }
        }

        /// <summary>
        /// Returns "" on every path. It does nothing unless directPrinter contains "direct".
        /// </summary>
        public string eject ()
        {   
            lock (lockPrinter)
            {
                IDictionary<string, string> config = ng2app.Config.getConfig();
                string t_dir_printer = config["directPrinter"];
                if (!t_dir_printer.Contains("direct"))
                {
                    return ""; 
                }

                // Calls less than 2 s apart are dropped, and the stamp is refreshed even for a
                // dropped call. For calls at 0 s, 1.5 s and 3.0 s, the second is dropped, and the
                // third is also dropped because it is measured from 1.5 s.
                TimeSpan aDateTime = new TimeSpan(dtLastDt.Ticks);
                TimeSpan bDateTime = new TimeSpan(DateTime.Now.Ticks);
                TimeSpan result = aDateTime.Subtract(bDateTime).Duration();
                dtLastDt = DateTime.Now;
                if (result.TotalSeconds < 2)
                {
                    logger.Debug("Eject twice");
                    return "";
                }

                var iBM9068Dll = TorleRio.IBM9068Dll.Instance();

                int iResultFromPrint = 0;
                string com = config["printerComPort"];
                logger.Debug("print: OpenPrinter()" + com);

                iResultFromPrint = iBM9068Dll.OpenPrinter("LOCAL", com);    // 本地端連接

                // The eject is sent only if the local open succeeded; ClosePrinter is called
                // either way.
                if (iResultFromPrint == 0)
                {
                    iBM9068Dll.ParseContext("&EJT&");
                }
                iBM9068Dll.ClosePrinter();     // 關閉連線
            }
            return "";
        }

        /// <summary>
        /// Builds a modal number prompt and returns the NumericUpDown value converted to int. The
        /// control keeps its default 0–100 range. Closing the window without pressing Ok still
        /// returns the current value.
        /// </summary>
        public static int ShowDialog(string text, string caption)
        {
            Form prompt = new Form();
            prompt.Width = 500;
            prompt.Height = 200;
            prompt.Text = caption;
            Label textLabel = new Label() { Left = 50, Top = 20, Text = text };
            NumericUpDown inputBox = new NumericUpDown() { Left = 50, Top = 50, Width = 400 };
            Button confirmation = new Button() { Text = "Ok", Left = 350, Width = 100, Top = 70 };
            confirmation.Click += (sender, e) => { prompt.Close(); };
            prompt.Controls.Add(confirmation);
            prompt.Controls.Add(textLabel);
            prompt.Controls.Add(inputBox);
            prompt.ShowDialog();
            return (int)inputBox.Value;
        }

        /// <summary>
        /// True for any UTF-16 high surrogate (D800–DBFF), the first unit of a character above
        /// U+FFFF.
        /// </summary>
        public bool is4Unicode(char c)
        {
            if (c >= 0xD800 && c <= 0xDBFF)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// High surrogates D800–DAFF, which start the code points U+10000 to U+CFFFF. For example,
        /// U+20000 is stored as D840 DC00 and matches.
        /// </summary>
        public bool is4UnicodePlane2(char c)
        {
            if (c >= 0xD800 && c < 0xDB00)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// High surrogates DB00–DBFF, which start the code points U+D0000 to U+10FFFF.
        /// </summary>
        public bool is4UnicodePlaneF(char c)
        {
            if (c >= 0xDB00 && c <= 0xDBFF)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// False only for ASCII (below 0x80). Every other UTF-16 unit, including surrogates and
        /// Latin accents, returns true.
        /// </summary>
        public bool isCJK(char c)
        {
            if (c >= 0x00 && c < 0x80)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike ms_read, the caller fills the async fields while holding the lock, and the worker
        /// then waits until the finally block releases it. The thread must be STA because Windows
        /// Forms file and folder dialogs require it. If the lock is not free within 500 ms, the
        /// request gets no reply.
        /// </summary>
        public void selectDirectoryDialog (string key, StaWebsocketController ws, WsMessage wsmsg)
        {
            if (Monitor.TryEnter(lockPrinter, 500))
            {
                try
                {
                    asyncWs = ws;
                    asyncWsmsg = wsmsg;
                    asyncTips = key;
                    asyncMsdata = "";
                    msReadThread = new Thread(new ThreadStart(selectDirectoryDialogImpl));
                    msReadThread.SetApartmentState(ApartmentState.STA);
                    msReadThread.Start();
                }
                finally
                {
                    Monitor.Exit(lockPrinter);
                }
            }
        }
        /// <summary>
        /// Starts in the folder stored in MelsalioFileLocation.ini under section esmart, keyed by
        /// the request key, or in C:\ if that folder is gone. A confirmed choice is saved back
        /// under the same key. Cancel or an exception replies with "".
        /// </summary>
        public static void selectDirectoryDialogImpl()
        {
            lock (lockPrinter)
            {
                string folderPath = "";
                string lastLocation = ng2app.IniUtil.IniReadValue("esmart", asyncTips, "MelsalioFileLocation.ini");
                try
                {
                    using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                    {
                        fbd.SelectedPath = Directory.Exists(lastLocation) ? lastLocation : "C:\\";
                        fbd.ShowNewFolderButton = true;
                        // The hidden topmost owner keeps the dialog above other windows even
                        // though the tray app has no visible main form.
                        using (Form owner = GetNewForm())
                        {
                            // 顯示「資料夾選擇對話視窗」
                            if (fbd.ShowDialog(owner) == DialogResult.OK)
                            {
                                // 取得使用者選擇的資料夾路徑
                                folderPath = fbd.SelectedPath;
                                ng2app.IniUtil.IniWriteValue("esmart", asyncTips, folderPath, "MelsalioFileLocation.ini");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error("目錄選擇視窗發生錯誤", e);
                    folderPath = "";
                }

                if (asyncWs == null)
                {
                    logger.Error("selectFolderDialogImpl - WebSocket 為空，停止回傳");
                    return;
                }
                ResponseToClient(asyncWs, asyncWsmsg, folderPath);
            }
        }

        /// <summary>
        /// Follows the same pattern as selectDirectoryDialog. fileType is captured by the lambda
        /// and is not stored in a static.
        /// </summary>
        public void selectFileDialog(string key, string fileType, StaWebsocketController ws, WsMessage wsmsg)
        {

            if (Monitor.TryEnter(lockPrinter, 500))
            {
                try
                {
                    asyncWs = ws;
                    asyncWsmsg = wsmsg;
                    asyncTips = key;
                    asyncMsdata = "";
                    msReadThread = new Thread(new ThreadStart(() => selectFileDialogImpl(fileType)));
                    msReadThread.SetApartmentState(ApartmentState.STA);
                    msReadThread.Start();
                }
                finally
                {
                    Monitor.Exit(lockPrinter);
                }
            }
        }

        public static void selectFileDialogImpl(string fileType)
        {
            lock (lockPrinter)
            {
                string fileName = "";
                string lastLocation = ng2app.IniUtil.IniReadValue("esmart", asyncTips, "MelsalioFileLocation.ini");
                try
                {
                    using (OpenFileDialog ofd = new OpenFileDialog())
                    {
                        ofd.InitialDirectory = Directory.Exists(lastLocation) ? lastLocation : "C:\\";
                        // fileType is an extension without a dot. "pdf" gives "pdf files|*.pdf",
                        // and null or empty allows all files.
                        ofd.Filter = string.IsNullOrEmpty(fileType) ? "All files (*.*)|*.*" : fileType + " files|*." + fileType;
                        ofd.Title = "請選擇檔案";
                        // With CheckFileExists off, a typed name for a file that does not exist
                        // yet is accepted and returned.
                        ofd.CheckFileExists = false;
                        using (Form owner = GetNewForm())
                        {
                            if (ofd.ShowDialog(owner) == DialogResult.OK)
                            {
                                // 取得使用者選擇的檔案路徑
                                fileName = ofd.FileName;
                                // Only the folder of the chosen file is remembered, so the next
                                // dialog for this key opens there.
                                ng2app.IniUtil.IniWriteValue("esmart", asyncTips, Path.GetDirectoryName(fileName), "MelsalioFileLocation.ini");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error("檔案選擇視窗發生錯誤", e);
                    fileName = "";
                }

                if (asyncWs == null)
                {
                    logger.Error("selectDialogImpl - WebSocket 為空，停止回傳");
                    return;
                }
                ResponseToClient(asyncWs, asyncWsmsg, fileName);
            }
        }

        /// <summary>
        /// Creates a zero-size, borderless, topmost form that is hidden from the taskbar. It is
        /// shown minimized, restored and then hidden, so it has a window handle while staying
        /// invisible. The caller owns it and must dispose it.
        /// </summary>
        public static Form GetNewForm()
        {
            Form owner = new Form();
            owner.Size = new Size(0, 0);
            owner.FormBorderStyle = FormBorderStyle.None;
            owner.ShowInTaskbar = false;
            owner.TopMost = true;
            owner.Icon = SystemTrayApp.Properties.Resources.SystemTrayApp;
            owner.StartPosition = FormStartPosition.CenterParent;
            owner.WindowState = FormWindowState.Minimized;
            owner.Show();
            owner.WindowState = FormWindowState.Normal;
            owner.Hide();
            return owner;
        }

        public bool detectPrinterOnline()
        { 
            var iprinter = TorleRio.IBM9068Dll.Instance();
            return iprinter.detectConnected();
        }

        /// <summary>
        /// Here "MRW" selects Promag and any other name selects IBM4777. The read paths instead
        /// test for "IBM4777", so a name matching neither is probed on the IBM unit but read
        /// through Promag.
        /// </summary>
        public bool detectMsuOnline()
        {
            IDictionary<string, string> config = ng2app.Config.getConfig();
            string msuName = config["msuName"];
            string msuCom = config["msuComPort"];
            logger.Debug("MSWRITE: OpenMsu()" + msuCom);

            if (msuName.Equals("MRW"))
            {
                var promagMrw = TorleRio.PromagMrwDll.Instance();
                return promagMrw.detectConnected();
            }
            else
            {
                var msdevice = TorleRio.IBM4777Dll.Instance();
                return msdevice.detectConnected();
            }
        }

        /// <summary>
        /// Both probes run even when bShow is false; the flag only controls whether the combined
        /// message box is shown.
        /// </summary>
        public void testDeviceConnected (bool bShow)
        {
            bool printerResult = detectPrinterOnline();
            bool msuResult = detectMsuOnline();

            if (!bShow) { return;  }
            string result = "";
            if (printerResult)
            {
                result = "印錄機連通測試成功。O";
            }
            else 
            {
                result = "印錄機連通測試失敗。X";
            }

            if (msuResult)
            {
                result += "\n磁刷機連通測試成功。O";
            }
            else
            {
                result += "\n磁刷機連通測試失敗。X";
            }

            FlexibleMessageBox.Show("\n 連通測試 \n" + result, "DEVICE", MessageBoxButtons.OK);
        }

        public bool detectMsu()
        {
            return detectMsuOnline();
        }

        public bool detectPrinter()
        {
            return detectPrinterOnline();
        }
    }
}
