using System.Windows.Forms;
namespace SystemTrayApp.src
{
    public class FormCustomSetting : Form { }
}
