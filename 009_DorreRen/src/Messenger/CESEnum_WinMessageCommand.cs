/*
 * Numbers the messenger's window message commands.
 */
namespace DorreRen.Messenger
{
    public enum CESEnum_WinMessageCommand
    {
        OK,
        Cancle,
        ShowMessage,
        ShowWaitingFrm,
        CloseWaitingFrm,
        OpenForm,
        /// <summary>
        /// No member is 6; after SaveFile the rest run 8 to 11.
        /// </summary>
        SaveFile = 7,
        OpenFile,
        OpenFolder,
        ConfirmMessage,
        UpdteWaitingMsg         // 刷新等待消息窗口
    }
}
