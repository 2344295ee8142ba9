using System;
using System.Drawing;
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
            if (comboPrinter.SelectedItem != null)
            {
                ng2app.Config.setBoProperties("preferedPrinter", (string)comboPrinter.SelectedItem);
            }
            if (comboPaper.SelectedItem != null)
            {
                ng2app.Config.setBoProperties("preferedPaper", (string)comboPaper.SelectedItem);
            }
            logger.Info("各項設定: " + comboPrinter.SelectedItem + " " + comboPaper.SelectedItem);
            ng2app.Config.SaveFile();
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.labelPrinter = new Label() { Left = 20, Top = 23, Width = 130, Text = "連續印表機" };
            this.comboPrinter = new ComboBox() { Name = "comboPrinter", Left = 150, Top = 20, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            this.labelPaper = new Label() { Left = 20, Top = 68, Width = 130, Text = "紙張" };
            this.comboPaper = new ComboBox() { Name = "comboPaper", Left = 150, Top = 65, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            this.buttonOK = new Button() { Name = "buttonOK", Text = "確定", Left = 100, Top = 120, Width = 120, Height = 36 };
            this.buttonCancel = new Button() { Name = "buttonCancel", Text = "取消", Left = 250, Top = 120, Width = 120, Height = 36 };
            this.SuspendLayout();
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            this.Controls.Add(this.labelPrinter);
            this.Controls.Add(this.comboPrinter);
            this.Controls.Add(this.labelPaper);
            this.Controls.Add(this.comboPaper);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.Font = new Font("微軟正黑體", 10F);
            this.ClientSize = new Size(480, 175);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.Icon = SystemTrayApp.Properties.Resources.SystemTrayApp;
            this.Name = "FormCustomSetting";
            this.Text = "各項設定";
            this.Load += new EventHandler(this.FormCustomSetting_Load);
            this.ResumeLayout(false);
        }
    }
}
