/*
 * Shows a small progress window that runs one read or write of a device on a BackgroundWorker and
 * reports the outcome as a "code,text" string in returnMessage. The Load handler starts the
 * worker; DoWork takes the write path when action is "write" and the read path otherwise, and
 * RunWorkerCompleted closes the form so FormClosed can cancel the device whenever the result lacks
 * the "0," prefix. On the write path a failed open or write pauses the worker on a modal
 * FormMsuError or FormMsuError2 prompt, and the retry or cancel answer drives the loop, while a
 * one-second System.Timers countdown calls ms_cancel once a write runs too long. A WinForms timer
 * advances the progress bar and keeps the window in front, and iProgress, iWriteTimeout and
 * showProgressFlag are shared between the worker thread and both timers. FormMsuError is the
 * retry/cancel prompt with its own auto-cancel countdown.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using ng2app;
using System.Diagnostics;
using System.Runtime.InteropServices;
using log4net;
using UtcCommon;
using System.Reflection;
using System.Timers;
using System.Net.WebSockets;
using TorleRio;

namespace SystemTrayApp.src
{
    /// <summary>
    /// The caller must set action, buf, tips and from before the form loads, because Load copies
    /// tips into the label and starts the worker that reads the others; the result is read back
    /// through getReturnMessage after the dialog has closed.
    /// </summary>
    public class FormMsreControl : Form
    {
        private static readonly ILog logger =
            LogManager.GetLogger(typeof(FormMsreControl));
        /// <summary>
        /// Static, so write sequences started from different instances of this form run one at a
        /// time.
        /// </summary>
        private static readonly object lockPrinter = new object();
        /// <summary>
        /// Data handed to MS_Write when action is "write"; the read path ignores it.
        /// </summary>
        public string buf;
        /// <summary>
        /// The worker that is actually started in Load; its DoWork, ProgressChanged and
        /// RunWorkerCompleted handlers are wired in initBackgroundWorker.
        /// </summary>
        private BackgroundWorker bw = null;
        /// <summary>
        /// A System.Timers.Timer, so its Elapsed handler runs on a thread-pool thread rather than
        /// the UI thread.
        /// </summary>
        private System.Timers.Timer timerMsuWrite;
        /// <summary>
        /// Static and overwritten by each constructor, so invokeFromWorker always targets the most
        /// recently created instance.
        /// </summary>
        public static Form formControl = null;
        /// <summary>
        /// "write" selects msWriteWithProgress; any other value, including the default "read",
        /// selects msReadWithProgress.
        /// </summary>
        public string action = "read";
        /// <summary>
        /// Shown in the label at Load and used as the text of the first prompt when opening the
        /// device fails.
        /// </summary>
        public string tips = "";
        /// <summary>
        /// Passed to GetConfirmDialogInfo, where "handler" selects FormMsuError2 instead of
        /// FormMsuError.
        /// </summary>
        public string from = "";
        /// <summary>
        /// Starts as the cancel result, so closing the form before the worker finishes is treated
        /// as a user cancel by FormClosed.
        /// </summary>
        public string returnMessage = "-9,使用者取消";
        /// <summary>
        /// Set by FormClosed when the form closes with the cancel result; the write path then
        /// returns instead of prompting again.
        /// </summary>
        bool closeFormMsreControl = false;

        /// <summary>
        /// Length in seconds of the countdown kept in iWriteTimeout, ticked by timer1 when reading
        /// and by timerMsuWrite when writing.
        /// </summary>
        private static int TIMEOUT = 60;

        /// <summary>
        /// Progress value raised once per timer1 tick and reset to 40 at the start of each
        /// operation or retry.
        /// </summary>
        int iProgress = 0;
        /// <summary>
        /// Shared countdown: the worker resets it before each write, and the timers decrement it
        /// and cancel the device when it runs out.
        /// </summary>
        int iWriteTimeout = TIMEOUT;
        /// <summary>
        /// While false, timer1 neither reports progress nor pulls this window to the front, so a
        /// prompt shown by the worker stays on top.
        /// </summary>
        private bool showProgressFlag = false;

        private System.ComponentModel.IContainer components = null;
        private Label labelMessage;
        private ProgressBar progressBar1;
        private BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.Timer timer1;

        /// <summary>
        /// Win32 window calls used to raise this form's window above other applications.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string lpszClass, string lpszWindow);

        [DllImport("user32.dll")]
        static extern bool BringWindowToTop(IntPtr hWnd);

        /// <summary>
        /// Registers this instance in formControl so worker-thread calls can be marshalled to it.
        /// </summary>
        public FormMsreControl()
        {
            InitializeComponent();
            formControl = this;
        }

        /// <summary>
        /// Meaningful only after the form has closed, when DoWork has stored the device result or
        /// the initial cancel value remains.
        /// </summary>
        public String getReturnMessage()
        {
            return this.returnMessage;
        }

        /// <summary>
        /// Step only matters for PerformStep; elsewhere in this form the bar's Value is set
        /// directly from ReportProgress.
        /// </summary>
        private void initProgressBar()
        {
            // Use this value instead of the default of 10
            progressBar1.Step = 1;
        }

        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // This method will be invoked after ReportProgress is called.
            // Access to progressBar1 is allowed here.

            progressBar1.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Closing here raises FormClosed, which checks returnMessage to decide whether to cancel
        /// the device. The form is not disposed here: under Mono this handler runs on the thread of
        /// the first WinForms synchronization context, not the dialog's, and disposing the modal
        /// form from there leaves ShowDialog waiting. UtcPrinter disposes it once ShowDialog returns.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Runs a public parameterless method of formControl, looked up by name, on the UI thread;
        /// Invoke blocks until it finishes, so the window state has changed before the worker shows
        /// a prompt.
        /// </summary>
        private void invokeFromWorker(string action)
        {
            try
            {
                logger.Info("invokeFromWorker action="+action);
                formControl.Invoke((MethodInvoker)(() =>
                {
                    // TopMost is cleared first so the minimized or restored window does not sit
                    // above the modal prompt.
                    this.TopMost = false;
                    // GetMethod(string) finds only public methods, which is why minimizeFromWindow
                    // and setNormalFromWindow are public; a name with no match yields null and the
                    // resulting exception is logged below.
                    MethodInfo theMethod = formControl.GetType().GetMethod(action);
                    theMethod.Invoke(formControl, new object[] { });
                }
                ));
            }
            catch (Exception e)
            {
                // Failures, such as a missing method or a form whose handle is gone, are logged
                // and swallowed so the worker continues.
                logger.Debug(e.Message);
            }
        }

        /// <summary>
        /// bw is created here instead of in InitializeComponent, so Load must call this before
        /// RunWorkerAsync; progress and cancellation flags are enabled for ReportProgress and
        /// CancelAsync.
        /// </summary>
        private void initBackgroundWorker()
        {
            bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += new DoWorkEventHandler(backgroundWorker1_DoWork);
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            bw.RunWorkerCompleted+= new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
        }

        /// <summary>
        /// Write sequence: open the device, prompting for retry until it opens or the user cancels,
        /// then write with a timeout, retrying through further prompts if the write fails. Returns
        /// "0,OK" on success, the "-9" cancel string on cancel, or "OK" when no known device is
        /// configured.
        /// </summary>
        private string msWriteWithProgress(string msrdata)
        {
            string msgReturn = "-9,使用者取消";
            iProgress = 40;
            lock (lockPrinter)
            {
                logger.Debug("ms_write:" + tips + "->" + buf);
                System.Windows.Forms.DialogResult Result;
                string rtnValue;
                string rtnIP;
                // Both settings come from the shared configuration and are read fresh on each
                // write.
                string msuName = ng2app.Config.getConfig()["msuName"];
                string msuComPort = ng2app.Config.getConfig()["msuComPort"];
                logger.Debug("MSWRITE: OpenMsu()" + msuComPort);
                // Turned on before opening so timer1 shows progress while the device is being
                // opened.
                showProgressFlag = true;
                if (msuName.Equals("MRW"))
                {
                    PromagMrwDll dllmsu = PromagMrwDll.Instance();
                    // The code treats 0 as a successful open and any other value as failure.
                    int openResult = dllmsu.OpenMsu("LOCAL", msuComPort);
                    int times = 0;
                    if (openResult != 0)
                    {
                        string promptMessage = tips;
                        bool keepAsking = true;
                        while (keepAsking == true)
                        {
                            // The progress form is minimized so the prompt is not hidden behind
                            // it.
                            invokeFromWorker("minimizeFromWindow");
                            showProgressFlag = false;
                            // Blocks this worker thread until the prompt closes; the first prompt
                            // shows tips and later ones show the open-failure message.
                            GetConfirmDialogInfo(from, promptMessage, out Result, out rtnValue, out rtnIP);
                            showProgressFlag = true;

                            // Any result other than OK, such as closing the prompt from its title
                            // bar, leaves keepAsking true and the prompt is shown again.
                            if (Result == System.Windows.Forms.DialogResult.OK)
                            {
                                if (rtnValue.Equals("-1"))
                                {
                                    logger.Info("User Cancel Msu");
                                    msgReturn = "-9,使用者取消";
                                    logger.Debug("MSWRITE: " + msgReturn);
                                    return msgReturn;
                                }
                                else if (rtnValue.Equals("0"))
                                {
                                    // Counts retry answers; a nonzero count later allows one extra
                                    // reopen-and-write if the first write fails.
                                    times++;
                                    invokeFromWorker("setNormalFromWindow");
                                    openResult = dllmsu.OpenMsu("LOCAL", msuComPort);
                                    if (openResult == 0)
                                    {
                                        iProgress = 40;
                                        keepAsking = false;
                                        break;
                                    }
                                    else
                                    {
                                        // Second attempt for the same answer: close and reopen
                                        // before giving up and prompting again.
                                        dllmsu.CloseMsu();
                                        openResult = dllmsu.OpenMsu("LOCAL", msuComPort);
                                        if (openResult == 0)
                                        {
                                            keepAsking = false;
                                            break;
                                        }
                                        else
                                        {
                                            promptMessage = "磁刷機開啟失敗! 請調整線路，再次寫入!";
                                            logger.Debug("MSWRITE: " + promptMessage);
                                        }
                                    }
                                }
                                else
                                {
                                }
                            }
                            else
                            {
                            }
                        }
                    }
                    msgReturn = "0,磁刷機寫入成功!";
                    // Starts the write countdown: timerMsuWrite_Tick decrements iWriteTimeout each
                    // second and calls ms_cancel once it reaches 0.
                    iWriteTimeout = TIMEOUT;
                    timerMsuWrite.Enabled = true;
                    bool ret = dllmsu.MS_Write(msrdata);
                    // One silent retry only when the countdown has not reached 0 and opening
                    // needed a retry; for example, times = 1 and a write failing after 20 seconds
                    // (iWriteTimeout = 40) reopens and writes again with a fresh 60 seconds.
                    if (!ret && iWriteTimeout != 0 && times != 0)
                    {
                        dllmsu.CloseMsu();
                        openResult = dllmsu.OpenMsu("LOCAL", msuComPort);
                        if (openResult == 0)
                        {
                            invokeFromWorker("setNormalFromWindow");
                            iWriteTimeout = TIMEOUT;
                            timerMsuWrite.Enabled = true;
                            iProgress = 40;
                            ret = dllmsu.MS_Write(msrdata);
                        }
                    }
                    if (!ret)
                    {
                        msgReturn = "-1,磁刷機寫入失敗!";
                        string promptMessage = "磁刷機開啟失敗! 請調整線路，再次寫入!";
                        bool keepAsking = true;
                        // When the form was already closed with the cancel result, the method
                        // returns at once instead of prompting.
                        if (!closeFormMsreControl)
                        {
                            while (keepAsking == true)
                            {
                                // Reset before each prompt so that closing the form during the
                                // following retry sends FormClosed down the cancel path, and so
                                // the check after a failed retry write sees the cancel value.
                                returnMessage = "-9,使用者取消";
                                invokeFromWorker("minimizeFromWindow");
                                showProgressFlag = false;
                                GetConfirmDialogInfo(from, promptMessage, out Result, out rtnValue, out rtnIP);
                                showProgressFlag = true;

                                if (Result == System.Windows.Forms.DialogResult.OK)
                                {
                                    // The device is closed as soon as the prompt is answered,
                                    // whether the user cancels or retries.
                                    dllmsu.CloseMsu();
                                    if (rtnValue.Equals("-1"))
                                    {
                                        logger.Info("User Cancel Msu");
                                        msgReturn = "-9,使用者取消";
                                        logger.Debug("MSWRITE: " + msgReturn);
                                        return msgReturn;
                                    }
                                    else if (rtnValue.Equals("0"))
                                    {
                                        promptMessage = "磁刷機再次寫入!";
                                        invokeFromWorker("setNormalFromWindow");
                                        dllmsu.CloseMsu();
                                        openResult = dllmsu.OpenMsu("LOCAL", msuComPort);
                                        // After a successful reopen keepAsking is cleared; a
                                        // failed write either returns the cancel result or sets it
                                        // back so the user is asked again.
                                        if (openResult == 0)
                                        {
                                            keepAsking = false;
                                            iWriteTimeout = TIMEOUT;
                                            timerMsuWrite.Enabled = true;
                                            bool retMs_Write = dllmsu.MS_Write(msrdata);
                                            if (!retMs_Write)
                                            {
                                                // Returns the cancel result unless returnMessage has
                                                // changed since it was reset at the top of this
                                                // loop; otherwise the prompt is shown again.
                                                if (returnMessage.Equals("-9,使用者取消"))
                                                {
                                                    return "-9,使用者取消";
                                                }
                                                else
                                                {
                                                    keepAsking = true;
                                                }
                                            }
                                            else { }
                                        }
                                        else
                                        {
                                            // keepAsking stays true, so the next pass shows the
                                            // open-failure prompt again.
                                            promptMessage = "磁刷機開啟失敗! 請調整線路，再次寫入!";
                                            logger.Debug("MSWRITE: " + promptMessage);
                                        }
                                    }
                                    else
                                    {
                                    }
                                }
                                else
                                {
                                }
                            }
                        }
                        else
                        {
                            logger.Debug("MSWRITE:使用者取消");
                            return "-9,使用者取消";
                        }
                    }
                    // Reached once a write has succeeded; 100 is reported here because timer1
                    // never raises progress above 95.
                    dllmsu.CloseMsu();
                    bw.ReportProgress(100);
                    msgReturn = "0,OK";
                    logger.Debug("MSWRITE: " + msgReturn);
                    return msgReturn;
                }
                else if (msuName.Equals("IBM4777"))
                {
                    // Same flow as the PromagMrwDll branch above, except that the window is
                    // restored before the first write and returnMessage is also reset inside the
                    // open-retry loop.
                    IBM4777Dll dllmsu = IBM4777Dll.Instance();
                    int openResult = dllmsu.OpenMsu("LOCAL", msuComPort);
                    int times = 0;
                    if (openResult != 0)
                    {
                        string promptMessage = tips;
                        bool keepAsking = true;
                        while (keepAsking == true)
                        {
                            returnMessage = "-9,使用者取消";
                            invokeFromWorker("minimizeFromWindow");
                            showProgressFlag = false;
                            GetConfirmDialogInfo(from, promptMessage, out Result, out rtnValue, out rtnIP);
                            showProgressFlag = true;
 
                            if (Result == System.Windows.Forms.DialogResult.OK)
                            {
                                if (rtnValue.Equals("-1"))
                                {
                                    logger.Info("User Cancel Msu");
                                    msgReturn = "-9,使用者取消";
                                    logger.Debug("MSWRITE: " + msgReturn);
                                    return msgReturn;
                                }
                                else if (rtnValue.Equals("0"))
                                {
                                    times++;
                                    invokeFromWorker("setNormalFromWindow");
                                    openResult = dllmsu.OpenMsu("LOCAL", msuComPort);
                                    if (openResult == 0)
                                    {
                                        iProgress = 40;
                                        keepAsking = false;
                                        break;
                                    }
                                    else
                                    {
                                        dllmsu.CloseMsu();
                                        openResult = dllmsu.OpenMsu("LOCAL", msuComPort);
                                        if (openResult == 0)
                                        {
                                            keepAsking = false;
                                            break;
                                        }
                                        else
                                        {
                                            promptMessage = "磁刷機開啟失敗! 請調整線路，再次寫入!";
                                            logger.Debug("MSWRITE: " + promptMessage);
                                        }
                                    }
                                }
                                else
                                {
                                }
                            }
                            else
                            {
                            }
                        }
                    }
                    invokeFromWorker("setNormalFromWindow");
                    msgReturn = "0,磁刷機寫入成功!";
                    iWriteTimeout = TIMEOUT;
                    timerMsuWrite.Enabled = true;
                    bool ret = dllmsu.MS_Write(msrdata);
                    if (!ret && iWriteTimeout != 0 && times != 0)
                    {
                        dllmsu.CloseMsu();
                        openResult = dllmsu.OpenMsu("LOCAL", msuComPort);
                        if (openResult == 0)
                        {
                            invokeFromWorker("setNormalFromWindow");
                            iWriteTimeout = TIMEOUT;
                            timerMsuWrite.Enabled = true;
                            iProgress = 40;
                            ret = dllmsu.MS_Write(msrdata);
                        }
                    }
                    if (!ret)
                    {
                        string promptMessage = "磁刷機開啟失敗! 請調整線路，再次寫入!";
                        bool keepAsking = true;
                        if (!closeFormMsreControl)
                        {
                            while (keepAsking == true)
                            {
                                returnMessage = "-9,使用者取消";
                                invokeFromWorker("minimizeFromWindow");
                                showProgressFlag = false;
                                GetConfirmDialogInfo(from, promptMessage, out Result, out rtnValue, out rtnIP);
                                showProgressFlag = true;

                                if (Result == System.Windows.Forms.DialogResult.OK)
                                {
                                    dllmsu.CloseMsu();
                                    if (rtnValue.Equals("-1"))
                                    {
                                        logger.Info("User Cancel Msu");
                                        msgReturn = "-9,使用者取消";
                                        logger.Debug("MSWRITE: " + msgReturn);
                                        return msgReturn;
                                    }
                                    else if (rtnValue.Equals("0"))
                                    {
                                        promptMessage = "磁刷機再次寫入!";
                                        invokeFromWorker("setNormalFromWindow");
                                        dllmsu.CloseMsu();
                                        openResult = dllmsu.OpenMsu("LOCAL", msuComPort);
                                        if (openResult == 0)
                                        {
                                            keepAsking = false;
                                            iWriteTimeout = TIMEOUT;
                                            timerMsuWrite.Enabled = true;
                                            iProgress = 40;
                                            bool retMs_Write = dllmsu.MS_Write(msrdata);
                                            if (!retMs_Write)
                                            {
                                                if (returnMessage.Equals("-9,使用者取消"))
                                                {
                                                    return "-9,使用者取消";
                                                }
                                                else
                                                {
                                                    keepAsking = true;
                                                }
                                            }
                                            else { }
                                        }
                                        else
                                        {
                                            promptMessage = "磁刷機開啟失敗! 請調整線路，再次寫入!";
                                            logger.Debug("MSWRITE: " + promptMessage);
                                        }
                                    }
                                    else
                                    {
                                    }
                                }
                                else
                                {
                                }
                            }
                        }
                        else
                        {
                            logger.Info("MSWRITE:使用者取消");
                            return "-9,使用者取消";
                        }
                    }
                    dllmsu.CloseMsu();
                    bw.ReportProgress(100);
                    msgReturn = "0,OK";
                    logger.Debug("MSWRITE: " + msgReturn);
                    return msgReturn;
                }
                else
                {
                    // Any other configured device name skips the device entirely; "OK" lacks the
                    // "0," prefix, so FormClosed takes its non-success path for it.
                    return "OK";
                }
            }
        }
        
        /// <summary>
        /// Reports 1, then sets iProgress to 40 so timer1 continues counting from 41; the result is
        /// the value UtcPrinter leaves in asyncMsdata once ms_readImpl returns.
        /// </summary>
        private string msReadWithProgress()
        {
            bw.ReportProgress(1);
            iProgress = 40;
            showProgressFlag = true;
            UtcPrinter.ms_readImpl();
            return UtcPrinter.asyncMsdata;
        }

        /// <summary>
        /// Runs on the worker thread; the value stored in returnMessage is what FormClosed examines
        /// once RunWorkerCompleted has closed the form.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            if (action.Equals("write"))
            {
                returnMessage = msWriteWithProgress(buf);
            }
            else
            {
                returnMessage = msReadWithProgress();
            }
        }

        /// <summary>
        /// Called every second from timer1 while showProgressFlag is set, and again after loading;
        /// exceptions are logged and ignored.
        /// </summary>
        public void BringProcessToFront()
        {
            try
            {
                SetForegroundWindow(this.Handle);
                BringDialogToFront();
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// timerMsuWrite must exist before the worker starts, because the write path enables it;
        /// the IsBusy check keeps a repeated Load from starting the worker twice.
        /// </summary>
        private void FormMsreControl_Load(object sender, EventArgs e)
        {

            timerMsuWrite = new System.Timers.Timer(1000);
            timerMsuWrite.Elapsed += new ElapsedEventHandler(timerMsuWrite_Tick);
            this.initProgressBar();
            this.initBackgroundWorker();
            labelMessage.Text = tips;

            if (!bw.IsBusy)
            {
                this.progressBar1.Value = 0;
                bw.RunWorkerAsync();
            }

            // The window is restored and raised after the worker has started; for writes,
            // showProgressFlag is turned on by msWriteWithProgress itself.
            this.TopMost = true;
            setNormalFromWindow();
            BringProcessToFront();
            // A one-shot handler that raises the window again on its first activation.
            this.Activated += AfterLoading;
            if (action.Equals("read"))
            {
                this.showProgressFlag = true;
            }
        }

        /// <summary>
        /// Runs on the UI thread every 1000 ms. From 40, progress reaches 95 after 55 ticks and
        /// stays there until the worker reports 100.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
			try {
                iProgress++;
                if (iProgress > 95) iProgress = 95; //超過95由backgroundWorker控制
                if (showProgressFlag)
                {
                    bw.ReportProgress(iProgress);
                    BringProcessToFront();
                }

                // Read timeout: iWriteTimeout starts at 60 and is not reset by the read path, so
                // the 60th tick reaches 0, cancels the read and enables timerMsuWrite, whose next
                // tick goes below 0, cancels again and disables itself; later ticks here pass 0
                // without effect.
                if (action.Equals("read"))
                {
                    iWriteTimeout--;
                    if (iWriteTimeout == 0)
                    {
                        UtcPrinter upr = UtcPrinter.Instance();
                        upr.ms_cancel();
                        timerMsuWrite.Enabled = true;
                    }
                }
            }
			catch (Exception ex) {
				logger.Debug(ex.Message);
			}
        }

        private void labelMessage_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Results starting with "0," leave the device alone; anything else cancels it, and the
        /// cancel result also sets closeFormMsreControl so a pending write path returns instead of
        /// prompting. CancelAsync only sets CancellationPending, which DoWork does not read, so
        /// ending the device call relies on ms_cancel.
        /// </summary>
        private void FormMsreControl_FormClosed(object sender, FormClosedEventArgs e)
        {
            UtcPrinter upr = UtcPrinter.Instance();
            if (returnMessage.StartsWith("0,"))
            {
            }
            else
            {
                if (returnMessage.Equals("-9,使用者取消"))
                {
                    closeFormMsreControl = true;
                }
                upr.ms_cancel();
                if (bw.IsBusy)
                {
                    bw.CancelAsync();
                }
            }
            // The write countdown ends with the form, whatever the result.
            if (timerMsuWrite != null) timerMsuWrite.Dispose();
        }

        /// <summary>
        /// Public so invokeFromWorker can find it by reflection.
        /// </summary>
        public void minimizeFromWindow()
        {
            this.WindowState = FormWindowState.Minimized;
        }

        public void setNormalFromWindow()
        {
            this.WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// Decrements before checking, so a countdown of 60 cancels on the 60th second; the timer
        /// disables itself after cancelling and is re-enabled by the write path when it resets the
        /// countdown.
        /// </summary>
        void timerMsuWrite_Tick(object sender, ElapsedEventArgs e)
        {
            iWriteTimeout--;

            try
            {
                if (iWriteTimeout <= 0)
                {
                    UtcPrinter upr = UtcPrinter.Instance();
                    upr.ms_cancel();
                    timerMsuWrite.Enabled = false;
                    logger.Info("iWriteTimeout...");
                }
            }
            catch (Exception ex)
            {
                logger.Error("errormsg", ex);
            }
        }
        /// <summary>
        /// Unsubscribes first so the window is raised only on the first activation.
        /// </summary>
        private void AfterLoading(object sender, EventArgs e)
        {
            this.Activated -= this.AfterLoading;
            BringProcessToFront();
        }

        /// <summary>
        /// Looks up a top-level window by the same caption InitializeComponent gives this form;
        /// FindWindow returns zero when none exists, and nothing is done then.
        /// </summary>
        private void BringDialogToFront()
        {
            
            var mainWindow = FindWindow(null, "TDCC磁刷機");
            if (!mainWindow.Equals(IntPtr.Zero))
            {
                SetForegroundWindow(mainWindow);
                BringWindowToTop(mainWindow);
            }
        }
        /// <summary>
        /// Called from the worker thread and blocks it until the prompt closes. For "handler", the
        /// first open FormMsuError2 is closed and a new one is shown without errorMessage;
        /// otherwise FormMsuError shows errorMessage. The using declarations dispose each dialog
        /// only after its results have been copied.
        /// </summary>
        public void GetConfirmDialogInfo(string from,string errorMessage, out System.Windows.Forms.DialogResult dialogResult, out string rtnValue, out string rtnIP)
        {
            if (from.Equals("handler"))
            {
                foreach (Form openForm in Application.OpenForms)
                {
                    if (openForm is FormMsuError2)
                    {
                        openForm.Close();
                        break;
                    }
                }
                using FormMsuError2 f = new FormMsuError2();
                f.StartPosition = FormStartPosition.CenterScreen;
                f.ShowDialog();

                dialogResult = f.DialogResult;
                rtnValue = f.ReturnValue;
                rtnIP = f.ReturnIP;
            }
            else
            {
                using FormMsuError f = new FormMsuError(errorMessage);
                f.StartPosition = FormStartPosition.CenterScreen;
                f.BringToFront();
                f.ShowDialog();

                dialogResult = f.DialogResult;
                rtnValue = f.ReturnValue;
                rtnIP = f.ReturnIP;
            }
        }

        /// <summary>
        /// Turning TopMost on and off around Activate raises the window once without leaving it
        /// above other windows.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            this.TopMost = true;
            this.Activate();
            this.TopMost = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// timer1 is enabled here with a 1000 ms interval, so progress ticks run without any call
        /// from Load; the form's Text is the caption BringDialogToFront searches for.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMsreControl));
            this.labelMessage = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // labelMessage
            // 
            this.labelMessage.Font = new System.Drawing.Font("微軟正黑體", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.labelMessage.Location = new System.Drawing.Point(8, 55);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new System.Drawing.Size(744, 43);
            this.labelMessage.TabIndex = 0;
            this.labelMessage.Text = "labelMessage";
            this.labelMessage.Click += new System.EventHandler(this.labelMessage_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(14, 194);
            this.progressBar1.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(739, 26);
            this.progressBar1.TabIndex = 1;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // FormMsreControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(784, 250);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.labelMessage);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormMsreControl";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "TDCC磁刷機";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormMsreControl_FormClosed);
            this.Load += new System.EventHandler(this.FormMsreControl_Load);
            this.ResumeLayout(false);
        }
    }
    /// <summary>
    /// This is a modal retry/cancel prompt. Both buttons and the timeout close it with
    /// DialogResult.OK, so callers tell retry from cancel only by ReturnValue; closing it from the
    /// title bar gives Cancel.
    /// </summary>
    public class FormMsuError : Form
    {
        /// <summary>
        /// "0" means retry and "-1" means cancel or timeout; it stays null when the dialog is
        /// closed from the title bar.
        /// </summary>
        public string ReturnValue { get; set; }
        /// <summary>
        /// Set to an empty string on every path here.
        /// </summary>
        public string ReturnIP { get; set; }

        #region Wrapping native messages "SetForegroundWindow", "FindWindow", and "BringWindowToTop"

        /// <summary>
        /// The same Win32 calls as FormMsreControl, used to raise this prompt above other windows.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        //An optional method - just wraps the FindWindow Win32 API call
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpszClass, string lpszWindow);
        //Another optional method - just wraps BringWindowToTop to bring a window to the foreground
        [DllImport("user32.dll", EntryPoint = "BringWindowToTop")]
        static extern bool BringWindowToTop(IntPtr hWnd);

        #endregion

        /// <summary>
        /// Stays empty when the parameterless constructor is used, so the message box is then
        /// blank.
        /// </summary>
        private string errorMessage = "";
        /// <summary>
        /// Public and static, so a change affects every prompt shown afterwards; each Load copies
        /// it into timeoutSec.
        /// </summary>
        public static int TIMEOUT = 180;
        public int timeoutSec = TIMEOUT;

        private System.ComponentModel.IContainer components = null;
        private RichTextBox messageBox;
        private Button buttonCancel;
        public Button buttonPrint;
        private System.Windows.Forms.Timer timer1;
        private Label labelTimer;

        public FormMsuError()
        {
            InitializeComponent();
        }

        public FormMsuError(string errorMsg)
        {
            InitializeComponent();
            this.errorMessage = errorMsg;

        }

        /// <summary>
        /// SelectAll comes before SelectionAlignment so the centering applies to the whole message;
        /// the countdown is reset and started here so each showing counts from TIMEOUT.
        /// </summary>
        private void FormMsuError_Load(object sender, EventArgs e)
        {
            messageBox.Text = errorMessage;
            messageBox.SelectAll();
            messageBox.SelectionAlignment = HorizontalAlignment.Center;
            timer1.Enabled = true;
            timeoutSec = TIMEOUT;
            labelTimer.Text = "";
            this.TopMost = true;
            BringDialogToFront();

        }

        /// <summary>
        /// Example: from 180, the 180th tick reaches 0 and closes the prompt as a cancel ("-1" with
        /// DialogResult.OK); the label is still updated once after Close.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            timeoutSec--;
            if (timeoutSec<=0)
            {
                ReturnValue = "-1";
                ReturnIP = "";
                this.DialogResult = System.Windows.Forms.DialogResult.OK;  
                this.Close();
            }
            labelTimer.Text = timeoutSec.ToString() + " 秒後自動取消!";
            // With TIMEOUT at 180 only the first tick (179) passes this test, so the prompt is
            // raised and the cancel button focused just once.
            if (timeoutSec > 178)
            {
                BringDialogToFront();
                buttonCancel.Focus();
            }
        }

        /// <summary>
        /// Retry answer; the caller reopens the device and writes again.
        /// </summary>
        private void buttonPrint_Click(object sender, EventArgs e)
        {
            ReturnValue = "0";
            ReturnIP = "";
            this.DialogResult = System.Windows.Forms.DialogResult.OK;  
            this.Close();
        }

        /// <summary>
        /// Cancel answer; the write path returns the "-9" cancel result.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            ReturnValue = "-1";
            ReturnIP = "";
            this.DialogResult = System.Windows.Forms.DialogResult.OK;  
            this.Close();
        }

        public void BringProcessToFront()
        {
            try { 
                SetForegroundWindow(this.Handle);
                BringDialogToFront();
            }
            catch (Exception)
            {
            }
         }
        /// <summary>
        /// Finds this prompt by the caption set in InitializeComponent and raises it when found.
        /// </summary>
        private void BringDialogToFront()
        {
            
            var mainWindow = FindWindow(null, "TDCC設備開啟失敗");

            if (!mainWindow.Equals(IntPtr.Zero))
            {
                SetForegroundWindow(mainWindow);
                BringWindowToTop(mainWindow);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// timer1 is configured but not enabled here; FormMsuError_Load starts it, and the form's
        /// Text is the caption BringDialogToFront searches for.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMsuError));
            this.messageBox = new System.Windows.Forms.RichTextBox();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonPrint = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.labelTimer = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // messageBox
            // 
            this.messageBox.BackColor = System.Drawing.Color.Azure;
            this.messageBox.Font = new System.Drawing.Font("微軟正黑體", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.messageBox.Location = new System.Drawing.Point(24, 12);
            this.messageBox.Name = "messageBox";
            this.messageBox.ReadOnly = true;
            this.messageBox.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.messageBox.Size = new System.Drawing.Size(764, 100);
            this.messageBox.TabIndex = 7;
            this.messageBox.Text = "";
            // 
            // buttonCancel
            // 
            this.buttonCancel.Font = new System.Drawing.Font("微軟正黑體", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.buttonCancel.Location = new System.Drawing.Point(393, 163);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(228, 50);
            this.buttonCancel.TabIndex = 9;
            this.buttonCancel.Text = "取消";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonPrint
            // 
            this.buttonPrint.Font = new System.Drawing.Font("微軟正黑體", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.buttonPrint.Location = new System.Drawing.Point(110, 163);
            this.buttonPrint.Name = "buttonPrint";
            this.buttonPrint.Size = new System.Drawing.Size(228, 50);
            this.buttonPrint.TabIndex = 8;
            this.buttonPrint.Text = "寫入磁條";
            this.buttonPrint.UseVisualStyleBackColor = true;
            this.buttonPrint.Click += new System.EventHandler(this.buttonPrint_Click);
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // labelTimer
            // 
            this.labelTimer.AutoSize = true;
            this.labelTimer.Font = new System.Drawing.Font("新細明體", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.labelTimer.ForeColor = System.Drawing.Color.IndianRed;
            this.labelTimer.Location = new System.Drawing.Point(389, 126);
            this.labelTimer.Name = "labelTimer";
            this.labelTimer.Size = new System.Drawing.Size(43, 23);
            this.labelTimer.TabIndex = 10;
            this.labelTimer.Text = "000";
            // 
            // FormMsuError
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 274);
            this.Controls.Add(this.labelTimer);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonPrint);
            this.Controls.Add(this.messageBox);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormMsuError";
            this.Text = "TDCC設備開啟失敗";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.FormMsuError_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
