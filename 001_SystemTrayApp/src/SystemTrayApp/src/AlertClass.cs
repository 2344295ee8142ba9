namespace SystemTrayApp.src
{
    public class AlertClass
    {
        public void setTips(string tips) { }
        public void Show() { }
        public void ShowDirect() { }
        public void ShowNextPageDirect() { }
    }
}
