/*
 * Gives the user three ways out when the passbook printer fails to open: retry locally, send the
 * print to a workstation on the network, or cancel. The constructor fills the workstation list
 * from the list it is given. Load shows the error and starts the broadcast, and replies refresh
 * the list through refreshWorkstation while the form is up. Each button ends in closeWith, which
 * sets ReturnValue and ReturnIP before closing, so the caller reads both properties once the
 * dialog returns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using log4net;
using ng2app;
using TorleRio;

namespace SystemTrayApp.src
{
    /// <summary>
    /// The prompt of UtcPrinter.print when the passbook printer does not open. Every way it closes
    /// sets DialogResult.OK: ReturnValue "0" with ReturnIP "LOCAL" retries here, "0" with a
    /// workstation's ip prints there, "-1" cancels.
    /// </summary>
    public class FormPrintError : Form
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(FormPrintError));
        /// <summary>
        /// "0" to print, locally or remotely, or "-1" to cancel; within this class only closeWith
        /// sets it.
        /// </summary>
        public string ReturnValue { get; set; }
        /// <summary>
        /// "LOCAL" for a retry on this machine, the chosen workstation's ip for a remote print, and
        /// empty on cancel.
        /// </summary>
        public string ReturnIP { get; set; }
        private string errorMessage = "";

        private RichTextBox messageBox;
        private Label labelWorkstation;
        private ComboBox comboWorkstation;
        private Button buttonRetry;
        private Button buttonRemote;
        private Button buttonCancel;

        /// <summary>
        /// buf, the text to print, is not shown.
        /// </summary>
        public FormPrintError(string message, List<WorkstationInfo> wsinfolist, string buf)
        {
            InitializeComponent();
            this.errorMessage = message;
            fillWorkstations(wsinfolist);
        }

        private void FormPrintError_Load(object sender, EventArgs e)
        {
            messageBox.Text = errorMessage;
            // Workstations that answer the broadcast are added to Config's list, and RemoteServer
            // then calls refreshWorkstation on this form.
            RemoteServer.udpBroadcastServiceClient(this);
        }

        private void FormPrintError_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Once closed, the thread of this form no longer runs its messages, so an Invoke from
            // RemoteServer would wait for ever.
            if (RemoteServer.workstationListForm == this)
            {
                RemoteServer.workstationListForm = null;
            }
        }

        /// <summary>
        /// RemoteServer calls this by reflection on this form's thread when a workstation answers,
        /// so it must stay public with this name.
        /// </summary>
        public void refreshWorkstation()
        {
            fillWorkstations(TorleRio.Config.GetWsinfos());
        }

        private void fillWorkstations(List<WorkstationInfo> wsinfolist)
        {
            // The choice is read before Clear, which empties it.
            object selected = comboWorkstation.SelectedItem;
            comboWorkstation.Items.Clear();
            foreach (WorkstationInfo ws in wsinfolist)
            {
                comboWorkstation.Items.Add(ws);
            }
            // Workstations are equal by wsno, so the choice survives a refresh.
            comboWorkstation.SelectedIndex = selected != null ? comboWorkstation.Items.IndexOf(selected) : -1;
            // With no earlier choice, or one no longer in the list (IndexOf gives -1), the first
            // workstation is chosen. An empty list leaves nothing chosen.
            if (comboWorkstation.SelectedIndex < 0 && comboWorkstation.Items.Count > 0)
            {
                comboWorkstation.SelectedIndex = 0;
            }
        }

        private void buttonRetry_Click(object sender, EventArgs e)
        {
            closeWith("0", "LOCAL");
        }

        private void buttonRemote_Click(object sender, EventArgs e)
        {
            WorkstationInfo ws = comboWorkstation.SelectedItem as WorkstationInfo;
            // With no workstation chosen (an empty list), the remote button does nothing and the
            // form stays open.
            if (ws == null)
            {
                return;
            }
            logger.Info("Remote print to " + ws.ToString());
            closeWith("0", ws.ip);
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            closeWith("-1", "");
        }

        private void closeWith(string value, string ip)
        {
            // Both values are set before Close, so they are in place when ShowDialog returns to
            // the caller.
            ReturnValue = value;
            ReturnIP = ip;
            this.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// ControlBox is off, so the title bar has no close button, and the three buttons are what
        /// set the return values. TopMost keeps the form above other windows.
        /// </summary>
        private void InitializeComponent()
        {
            this.messageBox = new System.Windows.Forms.RichTextBox();
            this.labelWorkstation = new System.Windows.Forms.Label();
            this.comboWorkstation = new System.Windows.Forms.ComboBox();
            this.buttonRetry = new System.Windows.Forms.Button();
            this.buttonRemote = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // messageBox
            // 
            this.messageBox.BackColor = System.Drawing.Color.Azure;
            this.messageBox.Font = new System.Drawing.Font("微軟正黑體", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.messageBox.Location = new System.Drawing.Point(24, 12);
            this.messageBox.Name = "messageBox";
            this.messageBox.ReadOnly = true;
            this.messageBox.Size = new System.Drawing.Size(764, 80);
            this.messageBox.TabIndex = 0;
            this.messageBox.Text = "";
            // 
            // labelWorkstation
            // 
            this.labelWorkstation.Font = new System.Drawing.Font("微軟正黑體", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.labelWorkstation.Location = new System.Drawing.Point(24, 110);
            this.labelWorkstation.Name = "labelWorkstation";
            this.labelWorkstation.Size = new System.Drawing.Size(150, 28);
            this.labelWorkstation.Text = "遠端工作站:";
            // 
            // comboWorkstation
            // 
            this.comboWorkstation.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboWorkstation.Font = new System.Drawing.Font("微軟正黑體", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.comboWorkstation.Location = new System.Drawing.Point(180, 107);
            this.comboWorkstation.Name = "comboWorkstation";
            this.comboWorkstation.Size = new System.Drawing.Size(608, 28);
            this.comboWorkstation.TabIndex = 1;
            // 
            // buttonRetry
            // 
            this.buttonRetry.Font = new System.Drawing.Font("微軟正黑體", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.buttonRetry.Location = new System.Drawing.Point(24, 163);
            this.buttonRetry.Name = "buttonRetry";
            this.buttonRetry.Size = new System.Drawing.Size(228, 50);
            this.buttonRetry.TabIndex = 2;
            this.buttonRetry.Text = "重新列印";
            this.buttonRetry.UseVisualStyleBackColor = true;
            this.buttonRetry.Click += new System.EventHandler(this.buttonRetry_Click);
            // 
            // buttonRemote
            // 
            this.buttonRemote.Font = new System.Drawing.Font("微軟正黑體", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.buttonRemote.Location = new System.Drawing.Point(292, 163);
            this.buttonRemote.Name = "buttonRemote";
            this.buttonRemote.Size = new System.Drawing.Size(228, 50);
            this.buttonRemote.TabIndex = 3;
            this.buttonRemote.Text = "遠端列印";
            this.buttonRemote.UseVisualStyleBackColor = true;
            this.buttonRemote.Click += new System.EventHandler(this.buttonRemote_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Font = new System.Drawing.Font("微軟正黑體", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.buttonCancel.Location = new System.Drawing.Point(560, 163);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(228, 50);
            this.buttonCancel.TabIndex = 4;
            this.buttonCancel.Text = "取消";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // FormPrintError
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(812, 236);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonRemote);
            this.Controls.Add(this.buttonRetry);
            this.Controls.Add(this.comboWorkstation);
            this.Controls.Add(this.labelWorkstation);
            this.Controls.Add(this.messageBox);
            this.ControlBox = false;
            this.Icon = SystemTrayApp.Properties.Resources.SystemTrayApp;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormPrintError";
            this.Text = "TDCC設備開啟失敗";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormPrintError_FormClosed);
            this.Load += new System.EventHandler(this.FormPrintError_Load);
            this.ResumeLayout(false);
        }
    }
}
