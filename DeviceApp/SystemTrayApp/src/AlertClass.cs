using System;
using System.Drawing;
using System.Windows.Forms;
using log4net;
using TorleRio;

namespace SystemTrayApp.src
{
    /// <summary>
    /// The prompt to insert the passbook during UtcPrinter.print. print runs on
    /// FormPrintControl's worker, which has no message loop, so the prompt is shown on the thread of
    /// that dialog, whose loop runs while the worker waits on IBM9068Dll.DetectPaper; the prompt's
    /// cancel button ends that wait with setForceStop.
    /// </summary>
    public class AlertClass
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(AlertClass));
        /// <summary>
        /// The print dialog of the print that runs on this thread; its thread shows the print's
        /// prompts (this one and UtcPrinter's FormPrintError). FormPrintControl sets it on its worker.
        /// </summary>
        [ThreadStatic] internal static Control owner;
        private string tips = "";
        private Form prompt = null;
        private volatile bool bCancel = false;
        /// <summary>
        /// The prompt that Show put up and ShowDirect has not ended yet. print shows one at a time,
        /// under its lock.
        /// </summary>
        private static AlertClass shownAlert = null;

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
            owner.Invoke((MethodInvoker)(() => { prompt = createPrompt(); prompt.Show(); }));
            shownAlert = this;
        }

        /// <summary>
        /// Shows the prompt unless Show did, waits until the passbook is in, then closes it.
        /// </summary>
        public void ShowDirect()
        {
            if (prompt == null)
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
            close();
        }

        /// <summary>
        /// print returns without ShowDirect when the user cancels its open-failure prompt (or the
        /// open throws), and FormPrintControl's cancel ends the print: each closes the prompt still
        /// up here.
        /// </summary>
        public static void closeShown()
        {
            shownAlert?.close();
        }

        /// <summary>
        /// The same wait for the book turned to its next page.
        /// </summary>
        public void ShowNextPageDirect()
        {
            ShowDirect();
        }

        /// <summary>
        /// The prompt is closed on its own thread, without waiting for it; a prompt already closed
        /// (its cancel button) is left.
        /// </summary>
        private void close()
        {
            shownAlert = null;
            if (prompt.IsDisposed)
            {
                return;
            }
            if (prompt.InvokeRequired)
            {
                prompt.BeginInvoke((MethodInvoker)prompt.Dispose);
            }
            else
            {
                prompt.Dispose();
            }
        }

        private Form createPrompt()
        {
            Form form = new Form()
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
                form.Dispose();
            };
            form.Controls.Add(textLabel);
            form.Controls.Add(buttonCancel);
            return form;
        }
    }
}
