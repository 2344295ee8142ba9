using System;
using System.ComponentModel;
using System.Windows.Forms;
using log4net;
using TorleRio;

namespace SystemTrayApp.src
{
    /// <summary>
    /// Progress dialog of a passbook print: UtcPrinter.print runs on the background worker while
    /// the form shows tips and a bar that rises each second. The prompts of the print (AlertClass,
    /// FormPrintError) are shown on this form's thread.
    /// </summary>
    public class FormPrintControl : Form
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(FormPrintControl));
        public string tips = "";
        public string buf;
        public bool bCancelable;
        /// <summary>
        /// The result is "code,text". It stays at the cancel text until the worker assigns it, so
        /// a cancel, or a print that throws, reads as a user cancel.
        /// </summary>
        public string returnMessage = "-1,使用者取消";
        int iProgress = 0;
        bool bCancel = false;

        private System.ComponentModel.IContainer components = null;
        private Label labelMessage;
        private ProgressBar progressBar1;
        private Button buttonCancel;
        private BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.Timer timer1;

        public FormPrintControl()
        {
            InitializeComponent();
        }

        public String getReturnMessage()
        {
            return this.returnMessage;
        }

        private void FormPrintControl_Load(object sender, EventArgs e)
        {
            // The caller sets tips, buf and bCancelable before showing the form.
            labelMessage.Text = tips;
            buttonCancel.Visible = bCancelable;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The print starts once the form is up, when its thread is known to the prompts that
            // the print shows on it (AlertClass).
            backgroundWorker1.RunWorkerAsync();
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                AlertClass.owner = this;
                returnMessage = UtcPrinter.Instance().print(tips, buf);
            }
            catch (Exception ex)
            {
                logger.Error("print", ex);
            }
            AlertClass.closeShown();
            // The form is closed on its own thread, whichever thread showed it.
            this.BeginInvoke((MethodInvoker)printDone);
        }

        private void printDone()
        {
            // After a cancel the form is already closed when the print ends.
            if (!bCancel)
            {
                progressBar1.Value = 100;
                this.Close();
            }
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // The last step to 100 is left to the end of the print.
            if (iProgress < 95) iProgress++;
            progressBar1.Value = iProgress;
        }

        /// <summary>
        /// Stops a wait for the passbook in IBM9068Dll.DetectPaper and closes at once with the
        /// cancel text; the print itself ends on the worker.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            logger.Info("User Cancel Print");
            IBM9068Dll.Instance().setForceStop();
            AlertClass.closeShown();
            bCancel = true;
            returnMessage = "-1,使用者取消";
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

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.labelMessage = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.buttonCancel = new System.Windows.Forms.Button();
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
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(14, 130);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(739, 26);
            this.progressBar1.TabIndex = 1;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Font = new System.Drawing.Font("微軟正黑體", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.buttonCancel.Location = new System.Drawing.Point(278, 180);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(228, 50);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "取消";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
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
            // FormPrintControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 250);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.labelMessage);
            this.ControlBox = false;
            this.Icon = SystemTrayApp.Properties.Resources.SystemTrayApp;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormPrintControl";
            this.ShowInTaskbar = false;
            this.Text = "TDCC存摺印錄機";
            this.Load += new System.EventHandler(this.FormPrintControl_Load);
            this.ResumeLayout(false);
        }
    }
}
