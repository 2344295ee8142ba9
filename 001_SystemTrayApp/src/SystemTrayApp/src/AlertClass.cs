using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using log4net;
using TorleRio;

namespace SystemTrayApp.src
{
    /// <summary>
    /// The prompt to insert the passbook during UtcPrinter.print. print runs on
    /// FormPrintControl's worker, which has no message loop, so the prompt runs its own on a thread
    /// of its own; the calling thread waits on IBM9068Dll.DetectPaper, and the prompt's cancel
    /// button ends that wait with setForceStop.
    /// </summary>
    public class AlertClass
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(AlertClass));
        private string tips = "";
        private Thread alertThread = null;
        private volatile bool bDone = false;
        private volatile bool bCancel = false;

        public void setTips(string tips)
        {
            this.tips = tips;
        }

        /// <summary>
        /// Shows the prompt and returns at once; it stays up until ShowDirect ends or the user
        /// cancels.
        /// </summary>
        public void Show()
        {
            alertThread = new Thread(new ThreadStart(runPrompt));
            alertThread.SetApartmentState(ApartmentState.STA);
            alertThread.IsBackground = true;
            alertThread.Start();
        }

        /// <summary>
        /// Shows the prompt unless Show did, waits until the passbook is in, then closes it.
        /// </summary>
        public void ShowDirect()
        {
            if (alertThread == null)
            {
                Show();
            }
            var iBM9068Dll = IBM9068Dll.Instance();
            // Only an opened local printer has a driver handle. A remote printer (opened with an
            // IP) takes the passbook at its own workstation, so there is nothing to wait for here.
            if (!bCancel && iBM9068Dll.intPtrHandle != 0)
            {
                bool paperIn = iBM9068Dll.DetectPaper();
                logger.Debug("DetectPaper " + paperIn);
            }
            bDone = true;
            alertThread.Join();
        }

        /// <summary>
        /// The same wait for the book turned to its next page.
        /// </summary>
        public void ShowNextPageDirect()
        {
            ShowDirect();
        }

        private void runPrompt()
        {
            Form prompt = new Form()
            {
                Width = 640,
                Height = 200,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                ControlBox = false,
                ShowInTaskbar = false,
                TopMost = true,
                Text = "存摺印錄",
                Icon = SystemTrayApp.Properties.Resources.SystemTrayApp,
                StartPosition = FormStartPosition.CenterScreen
            };
            Label textLabel = new Label() { Left = 20, Top = 20, Width = 590, Height = 60, Text = tips, Font = new Font("微軟正黑體", 13.8F) };
            Button buttonCancel = new Button() { Text = "取消", Left = 240, Top = 95, Width = 150, Height = 45, Font = new Font("微軟正黑體", 12F) };
            buttonCancel.Click += (sender, e) =>
            {
                logger.Info("User Cancel Detect Paper");
                bCancel = true;
                IBM9068Dll.Instance().setForceStop();
                prompt.Close();
            };
            // The waiting thread cannot close a form of this thread itself; it raises bDone.
            System.Windows.Forms.Timer timerDone = new System.Windows.Forms.Timer() { Interval = 200, Enabled = true };
            timerDone.Tick += (sender, e) =>
            {
                if (bDone) prompt.Close();
            };
            prompt.Controls.Add(textLabel);
            prompt.Controls.Add(buttonCancel);
            Application.Run(prompt);
            timerDone.Dispose();
        }
    }
}
