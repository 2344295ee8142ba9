/*
 * Runs a print job through the Windows spooler off the UI thread and reports its outcome. Load
 * puts up the tips and starts the worker. The worker reads the printer and paper names from the
 * config, prints, fills result, and hands control back to the form's thread. There showResult
 * stops the marquee, shows success or the error, enables OK and starts a three-second timer.
 * Either OK or the timer closes the form, so the caller reads result after it closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using log4net;
using ng2app;

namespace SystemTrayApp.src
{
    /// <summary>
    /// Prints printBuf on the config's preferedPrinter with the paper preferedPaper on the
    /// background worker, then shows the outcome and closes itself after a few seconds. result is
    /// "0,OK", or "-1," and the print error.
    /// </summary>
    public class FormWindowsPrinterControl : Form
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(FormWindowsPrinterControl));
        public string printBuf;
        public string result = "";
        private string tips = "";

        private System.ComponentModel.IContainer components = null;
        private Label labelMessage;
        private ProgressBar progressBar1;
        private Button buttonOK;
        private BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.Timer timerClose;

        public FormWindowsPrinterControl(string tips)
        {
            InitializeComponent();
            this.tips = tips;
        }

        private void FormWindowsPrinterControl_Load(object sender, EventArgs e)
        {
            // The worker starts in Load, so printBuf must be set before the form is shown.
            labelMessage.Text = tips + " 列印中...";
            backgroundWorker1.RunWorkerAsync();
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            IDictionary<string, string> config = ng2app.Config.getConfig();
            logger.Info("WindowsPrint: " + config["preferedPrinter"] + " " + config["preferedPaper"]);
            try
            {
                // An empty answer means the job went to the printer.
                string error = PrinterBase.WindowsPrintWithFormType(config["preferedPrinter"], config["preferedPaper"], "", printBuf);
                // For example, an error text E gives "-1,E".
                result = "".Equals(error) ? "0,OK" : "-1," + error;
            }
            catch (Exception ex)
            {
                // Under Mono a printer that is not installed throws instead of reporting an error.
                logger.Error("WindowsPrint", ex);
                result = "-1," + ex.Message;
            }
            // The outcome is shown on the form's own thread, whichever thread showed it.
            this.BeginInvoke((MethodInvoker)showResult);
        }

        private void showResult()
        {
            progressBar1.Style = ProgressBarStyle.Blocks;
            progressBar1.Value = 100;
            // Substring(3) drops the "-1," prefix, so "-1,offline" shows "offline". The worker
            // only ever sets "0,OK" or a "-1," result, so the cut is in range.
            labelMessage.Text = result.StartsWith("0,") ? tips + " 列印完成" : tips + " 列印失敗: " + result.Substring(3);
            buttonOK.Enabled = true;
            timerClose.Enabled = true;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void timerClose_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first, so a second tick cannot call Close again.
            timerClose.Enabled = false;
            this.Close();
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
        /// The bar runs as a marquee while printing, and OK starts disabled until showResult
        /// enables it. An interval of 3000 ms gives the three seconds before the form closes
        /// itself.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.labelMessage = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.buttonOK = new System.Windows.Forms.Button();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.timerClose = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // labelMessage
            // 
            this.labelMessage.Font = new System.Drawing.Font("微軟正黑體", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.labelMessage.Location = new System.Drawing.Point(8, 40);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new System.Drawing.Size(744, 60);
            this.labelMessage.TabIndex = 0;
            this.labelMessage.Text = "labelMessage";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(14, 120);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(739, 26);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 1;
            // 
            // buttonOK
            // 
            this.buttonOK.Enabled = false;
            this.buttonOK.Font = new System.Drawing.Font("微軟正黑體", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.buttonOK.Location = new System.Drawing.Point(278, 170);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(228, 50);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "確定";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            // 
            // timerClose
            // 
            this.timerClose.Interval = 3000;
            this.timerClose.Tick += new System.EventHandler(this.timerClose_Tick);
            // 
            // FormWindowsPrinterControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 240);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.labelMessage);
            this.ControlBox = false;
            this.Icon = SystemTrayApp.Properties.Resources.SystemTrayApp;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormWindowsPrinterControl";
            this.ShowInTaskbar = false;
            this.Text = "連續印表機";
            this.Load += new System.EventHandler(this.FormWindowsPrinterControl_Load);
            this.ResumeLayout(false);
        }
    }
}
