namespace UtcCommon
{
    public class FormMsuError2 : System.Windows.Forms.Form
    {
        public string ReturnValue { get; set; }
        public string ReturnIP { get; set; }
    }
}
