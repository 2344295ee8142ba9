using System.Windows.Forms;
namespace SystemTrayApp.src
{
    public class FormPrintControl : Form
    {
        public string tips = "";
        public string buf;
        public bool bCancelable;
        public string getReurnMessage() { return ""; }
    }
}
