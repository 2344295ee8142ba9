using System.Windows.Forms;
namespace SystemTrayApp.src
{
    public class FormWindowsPrinterControl : Form
    {
        public string printBuf;
        public string result = "";
        public FormWindowsPrinterControl(string tips) { }
    }
}
