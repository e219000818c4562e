/*
 * Abstract base window that loads its resource strings and subscribes to WinMessage once it is
 * loaded, and stops listening when it closes. A message is handled when its sender's type matches
 * this window's DataContext type. It can close the window with OK or Cancel, show a message box,
 * or open, close and update a waiting window. Any exception in the handler is shown as an error
 * box. The protected helpers forward to ErrorControl with this window as the first argument.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Messaging;
using DorreRen.Messenger;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia.Enums;

namespace DorreRen.Views;

public abstract partial class frm_Base : Window
{
    /// <summary>
    /// Set to OK or Cancel by the matching message command just before Close; it starts as None.
    /// </summary>
    public DialogResult DialogResult = DialogResult.None;

    #region "私有变量"

    /// <summary>
    /// Last waiting window opened by ShowWaitingFrm; later close and update commands act on this
    /// reference.
    /// </summary>
    private frm_Waiting? m_oFrmWaiting;

    #endregion
    public frm_Base()
    {
        InitializeComponent();

        // The handler reads DataContext with the null-forgiving operator, so a null DataContext
        // throws inside it and is reported by its catch.
        Loaded += (s, e) =>
        {
            BindMessage(this);
            ResourceControl.LoadResStrings(this);
        };
    }
    protected abstract void DoOperate(WinMessage winMessage);

    /// <summary>
    /// 绑定消息
    /// </summary>
    /// <param name="frm"></param>
    private void BindMessage(frm_Base frm)
    {
        // The window is registered as the recipient; the weak-reference messenger does not keep it
        // alive, and OnClosed removes the registration.
        WeakReferenceMessenger.Default.Register<WinMessage>(frm, async (_, m) =>
        {
            try
            {
                // Filters by type, not by instance: every open window whose DataContext has the
                // same type as the sender's target handles the message. A collected sender target
                // throws here and is reported by the catch.
                if (frm.DataContext!.GetType() == m.Sender!.Target!.GetType())
                {
                    switch (m.Command)
                    {
                        case CESEnum_WinMessageCommand.OK:
                            // The optional message box is awaited, so Close runs only after the
                            // user dismisses it.
                            if (m.Data != null)
                            {
                                await frm.ShowMsg((MessageInfo)m.Data);
                            }

                            frm.DialogResult = DialogResult.OK;
                            frm.Close();
                            break;
                        case CESEnum_WinMessageCommand.Cancle:
                            frm.DialogResult = DialogResult.Cancel;
                            frm.Close();
                            break;

                        case CESEnum_WinMessageCommand.ShowMessage:
                            // Data must be a MessageInfo; a payload of another type throws, and
                            // the catch shows the error.
                            await frm.ShowMsg((MessageInfo)m.Data!);
                            break;
                    }
                }

                // Waiting-window commands are handled only by the window whose DataContext sent
                // them.
                if (frm.DataContext!.GetType() == m.Sender!.Target!.GetType())
                switch (m.Command)
                {
                    //Waiting画面
                    case CESEnum_WinMessageCommand.ShowWaitingFrm:
                        // Replaces the reference without closing any earlier waiting window;
                        // ShowAndReturn receives this window and the WaitingModel payload.
                        m_oFrmWaiting = new frm_Waiting();
                        await m_oFrmWaiting.ShowAndReturn(frm, (WaitingModel)m.Data!);
                        break;
                    case CESEnum_WinMessageCommand.CloseWaitingFrm:
                        // Does nothing if no waiting window was opened; the reference is kept
                        // after closing.
                        m_oFrmWaiting?.Close();
                        break;
                    case CESEnum_WinMessageCommand.UpdteWaitingMsg:
                        if (m_oFrmWaiting != null)
                        {
                            // Only Msg is copied into the open window's WaitingViewModel; ShowTime
                            // and TimeStr in the payload are not used here.
                            var oVM = (ViewModels.WaitingViewModel)m_oFrmWaiting.DataContext!;
                            oVM.WaitingModel.Msg = ((WaitingModel)m.Data!).Msg;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure in the handler, including the casts and null dereferences above, is
                // shown to the user instead of propagating.
                await ShowErrorMessage(ex.Message);
            }
        });
    }

    /// <summary>
    ///     窗体关闭时注销消息接收
    /// </summary>
    /// <param name="e"></param>
    protected override void OnClosed(EventArgs e)
    {
        // Removes every registration for this window so that closed windows stop receiving
        // messages.
        WeakReferenceMessenger.Default.UnregisterAll(this);
        base.OnClosed(e);
    }

    #region "显示消息框"
    /// <summary>
    ///     显示消息框
    /// </summary>
    /// <param name="msgData"></param>
    /// <returns></returns>
    private async Task<ButtonResult> ShowMsg(MessageInfo msgData)
    {
        return await ErrorControl.ShowMsg(this, msgData!);
    }

    /// <summary>
    ///     显示Confirm消息框
    /// </summary>
    /// <param name="text"></param>
    /// <param name="title"></param>
    /// <param name="buttonType"></param>
    /// <param name="iconType"></param>
    /// <returns></returns>
    protected async Task<ButtonResult> ShowConfirmMessage(string text,
        string title = "", ButtonEnum buttonType = ButtonEnum.OkCancel, Icon iconType = Icon.Question)
    {
        // Defaults to OK/Cancel buttons with a question icon; the returned ButtonResult tells the
        // caller which button was chosen.
        return await ErrorControl.ShowConfirmMessage(this, text, title, buttonType, iconType);
    }

    /// <summary>
    ///     显示Error消息框
    /// </summary>
    /// <param name="text"></param>
    /// <param name="title"></param>
    /// <param name="buttonType"></param>
    /// <param name="iconType"></param>
    /// <returns></returns>
    protected async Task<ButtonResult> ShowErrorMessage(string text,
        string title = "", ButtonEnum buttonType = ButtonEnum.Ok, Icon iconType = Icon.Error)
    {
        return await ErrorControl.ShowErrorMessage(this, text, title, buttonType, iconType);
    }

    /// <summary>
    ///     显示Success消息框
    /// </summary>
    /// <param name="text"></param>
    /// <param name="title"></param>
    /// <param name="buttonType"></param>
    /// <param name="iconType"></param>
    /// <returns></returns>
    protected async Task<ButtonResult> ShowSuccessMessage(string text, string title = "",
        ButtonEnum buttonType = ButtonEnum.Ok, Icon iconType = Icon.Success)
    {
        return await ErrorControl.ShowSuccessMessage(this, text, title, buttonType, iconType);
    }

    /// <summary>
    ///     显示Info消息框
    /// </summary>
    /// <param name="text"></param>
    /// <param name="title"></param>
    /// <param name="buttonType"></param>
    /// <param name="iconType"></param>
    /// <returns></returns>
    protected async Task<ButtonResult> ShowInfoMessage(string text, string title = "",
        ButtonEnum buttonType = ButtonEnum.Ok, Icon iconType = Icon.Info)
    {
        return await ErrorControl.ShowInfoMessage(this, text, title, buttonType, iconType);
    }
    #endregion
}
