// Stand-in for the FlexibleMessageBox dialog (outside code that no package registry serves):
// it keeps the caller's Show(text, caption, buttons) and hands on to the standard MessageBox.
using System.Windows.Forms;

namespace SystemTrayApp
{
    public static class FlexibleMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
        {
            return MessageBox.Show(text, caption, buttons);
        }
    }
}
