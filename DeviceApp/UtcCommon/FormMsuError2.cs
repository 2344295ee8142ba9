using SystemTrayApp.src;

namespace UtcCommon
{
    /// <summary>
    /// The retry/cancel prompt of a stripe write that came from the websocket handler
    /// (FormMsreControl.GetConfirmDialogInfo with from "handler"), which shows no message of the
    /// caller: FormMsuError with a fixed message. ReturnValue "0" retries, "-1" cancels.
    /// </summary>
    public class FormMsuError2 : FormMsuError
    {
        public FormMsuError2() : base("磁刷機開啟失敗! 請調整線路，再次寫入!")
        {
        }
    }
}
