/*
 * Lets the user choose which installed Windows printer and which configured paper the Windows
 * print uses, and stores the choice in the config. Load fills both drop-down lists and preselects
 * the saved names. OK writes only the lists that have a choice, then saves the file and closes.
 * Cancel closes without writing anything.
 */
using System;
using System.Drawing.Printing;
using System.Windows.Forms;
using log4net;
using ng2app;

namespace SystemTrayApp.src
{
    /// <summary>
    /// Picks the preferred Windows printer (from the installed printers) and paper (a friendlyName
    /// of paper.xml) of the Windows print, and saves them to config.xml on OK.
    /// </summary>
    public class FormCustomSetting : Form
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(FormCustomSetting));

        private Label labelPrinter;
        private ComboBox comboPrinter;
        private Label labelPaper;
        private ComboBox comboPaper;
        private Button buttonOK;
        private Button buttonCancel;

        public FormCustomSetting()
        {
            InitializeComponent();
        }

        private void FormCustomSetting_Load(object sender, EventArgs e)
        {
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                comboPrinter.Items.Add(printer);
            }
            // Papers are listed by friendlyName, so the value saved as preferedPaper is that name.
            foreach (Paper paper in ConfigPaper.getPapers())
            {
                comboPaper.Items.Add(paper.friendlyName);
            }
            // A saved name that is no longer installed leaves the list without a choice.
            comboPrinter.SelectedItem = ng2app.Config.getConfig()["preferedPrinter"];
            comboPaper.SelectedItem = ng2app.Config.getConfig()["preferedPaper"];
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // A list left without a choice keeps the value already in the config rather than
            // clearing it.
            if (comboPrinter.SelectedItem != null)
            {
                ng2app.Config.setBoProperties("preferedPrinter", (string)comboPrinter.SelectedItem);
            }
            if (comboPaper.SelectedItem != null)
            {
                ng2app.Config.setBoProperties("preferedPaper", (string)comboPaper.SelectedItem);
            }
            logger.Info("各項設定: " + comboPrinter.SelectedItem + " " + comboPaper.SelectedItem);
            // The file is written on every OK, even when neither list had a choice.
            ng2app.Config.SaveFile();
            // Setting DialogResult before Close lets a caller of ShowDialog tell OK from Cancel.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Both lists are DropDownList, so only listed names can be chosen. AcceptButton and
        /// CancelButton map Enter and Esc to OK and Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelPrinter = new System.Windows.Forms.Label();
            this.comboPrinter = new System.Windows.Forms.ComboBox();
            this.labelPaper = new System.Windows.Forms.Label();
            this.comboPaper = new System.Windows.Forms.ComboBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelPrinter
            // 
            this.labelPrinter.Location = new System.Drawing.Point(20, 23);
            this.labelPrinter.Name = "labelPrinter";
            this.labelPrinter.Size = new System.Drawing.Size(130, 23);
            this.labelPrinter.TabIndex = 0;
            this.labelPrinter.Text = "連續印表機";
            // 
            // comboPrinter
            // 
            this.comboPrinter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboPrinter.Location = new System.Drawing.Point(150, 20);
            this.comboPrinter.Name = "comboPrinter";
            this.comboPrinter.Size = new System.Drawing.Size(300, 24);
            this.comboPrinter.TabIndex = 1;
            // 
            // labelPaper
            // 
            this.labelPaper.Location = new System.Drawing.Point(20, 68);
            this.labelPaper.Name = "labelPaper";
            this.labelPaper.Size = new System.Drawing.Size(130, 23);
            this.labelPaper.TabIndex = 2;
            this.labelPaper.Text = "紙張";
            // 
            // comboPaper
            // 
            this.comboPaper.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboPaper.Location = new System.Drawing.Point(150, 65);
            this.comboPaper.Name = "comboPaper";
            this.comboPaper.Size = new System.Drawing.Size(300, 24);
            this.comboPaper.TabIndex = 3;
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(100, 120);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(120, 36);
            this.buttonOK.TabIndex = 4;
            this.buttonOK.Text = "確定";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(250, 120);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(120, 36);
            this.buttonCancel.TabIndex = 5;
            this.buttonCancel.Text = "取消";
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // FormCustomSetting
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(480, 175);
            this.Controls.Add(this.labelPrinter);
            this.Controls.Add(this.comboPrinter);
            this.Controls.Add(this.labelPaper);
            this.Controls.Add(this.comboPaper);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.Font = new System.Drawing.Font("微軟正黑體", 10F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = SystemTrayApp.Properties.Resources.SystemTrayApp;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormCustomSetting";
            this.ShowInTaskbar = false;
            this.Text = "各項設定";
            this.Load += new System.EventHandler(this.FormCustomSetting_Load);
            this.ResumeLayout(false);
        }
    }
}
