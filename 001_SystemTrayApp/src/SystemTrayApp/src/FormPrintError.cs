using System.Collections.Generic;
using System.Windows.Forms;
using ng2app;
namespace SystemTrayApp.src
{
    public class FormPrintError : Form
    {
        public string ReturnValue { get; set; }
        public string ReturnIP { get; set; }
        public FormPrintError(string message, List<WorkstationInfo> wsinfolist, string buf) { }
        public void refreshWorkstation() { }
    }
}
