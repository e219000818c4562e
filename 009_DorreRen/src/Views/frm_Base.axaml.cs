/*
 * Base Avalonia window that turns messenger messages from view models into window actions. When
 * the window has loaded, it registers a WinMessage handler and loads its resource strings. A
 * message whose sender has the same runtime type as the window's DataContext can close the window
 * with a result, show a message box, drive a waiting window or open a web view. Any other command
 * goes to the subclass's DoOperate. Closing the window removes its registrations, and the message
 * helpers forward to ErrorControl with this window as owner.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Messaging;
using DorreRen;
using DorreRen.Messenger;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;

namespace DorreRen.Views;

public abstract partial class frm_Base : Window
{
    /// <summary>
    /// Set by ShowWaitingFrm so that later CloseWaitingFrm and UpdteWaitingMsg messages reach the
    /// same instance; until the first ShowWaitingFrm it is null and those two commands do nothing.
    /// </summary>
    frm_Waiting m_oFrmWaiting;

    /// <summary>
    /// Set just before Close by the OK and Cancel commands, so the code that opened the window can
    /// read how it ended.
    /// </summary>
    public DialogResult DialogResult;

    public frm_Base()
    {
        InitializeComponent();
        // Registration waits for Loaded and is paired with UnregisterAll in OnClosed.
        this.Loaded += (s, e) =>
        {
            #region 注册消息
            BindMessage(this);
            #endregion

            #region 加载资源
            ResourceControl.LoadResStrings(this);
            #endregion

        };
    }
    private void BindMessage(frm_Base frm)
    {
        WeakReferenceMessenger.Default.Register<WinMessage>(frm, async (_, m) =>
        {
            try
            {
                // The match is by type, not by instance, so every open window whose DataContext
                // has the sender's type reacts to the same message.
                if (this.DataContext.GetType() == m.Sender.Target.GetType())
                {
                    switch (m.Command)
                    {
                        case CESEnum_WinMessageCommand.OK:
                            // The optional message is awaited first, so the window closes only
                            // after that box returns.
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
                            await frm.ShowMsg((MessageInfo)m.Data);
                            break;
                        case CESEnum_WinMessageCommand.ShowWaitingFrm:
                            {
                                // Stored before it is shown so that later close and update
                                // messages can find it.
                                m_oFrmWaiting = new frm_Waiting();
                                await m_oFrmWaiting.ShowAndReturn(frm, (WaitingModel)m.Data);
                                break;
                            }
                        case CESEnum_WinMessageCommand.CloseWaitingFrm:
                            {
                                if (m_oFrmWaiting != null)
                                {
                                    m_oFrmWaiting.Close();
                                }
                                break;
                            }
                        case CESEnum_WinMessageCommand.UpdteWaitingMsg:
                            {
                                if (m_oFrmWaiting != null)
                                {
                                    ((WaitingViewModel)m_oFrmWaiting.DataContext).WaitingModel.Msg = ((WaitingModel)m.Data).Msg;
                                }
                                break;
                            }
                        default:
                            // Only an OpenForm whose frmTyp is frm_WebView is handled here, with
                            // frmData's string used as the URL; every other OpenForm and every
                            // unlisted command falls through to DoOperate.
                            if (m.Command == CESEnum_WinMessageCommand.OpenForm)
                            {
                                if ((Type)PubHelper.GetPropertyValue(m.Data, "frmTyp") == typeof(frm_WebView))
                                {
                                    string url = PubHelper.GetPropertyValue(m.Data, "frmData").ToString();
                                    frm_WebView frm_WebView = new frm_WebView();
                                    await frm_WebView.ShowAndReturn(frm, url);
                                    break;
                                }
                            }
                            frm.DoOperate(m);
                            break;
                    }
                }
                else if (typeof(LoginLogViewModel) == m.Sender.Target.GetType())
                {
                    if (m.Command == CESEnum_WinMessageCommand.ShowMessage)
                    {
                        ButtonResult buttonResult = await frm.ShowMsg((MessageInfo)m.Data);
                        ((LoginLogViewModel)m.Sender.Target).ClearLoginLog(buttonResult);
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors in the async handler, including bad casts of m.Data, are shown as an
                // error box instead of escaping the lambda.
                await ShowErrorMessage(ex.Message);
            }
        });
    }
    protected override void OnClosed(EventArgs e)
    {
        // Drops every messenger registration held for this window, so a closed window no longer
        // handles messages.
        WeakReferenceMessenger.Default.UnregisterAll(this);
        base.OnClosed(e);
    }


    /// <summary>
    /// Subclasses handle whatever commands the shared handler does not.
    /// </summary>
    protected abstract void DoOperate(WinMessage winMessage);



    #region 弹出消息

    private async Task<ButtonResult> ShowMsg(MessageInfo msgData)
    {
        return await DorreRen.Public.ErrorControl.ShowMsg(this, msgData);
    }


    /// <summary>
    /// Each helper differs only in its default buttons and icon, and each returns the button the
    /// user pressed.
    /// </summary>
    protected async Task<MsBox.Avalonia.Enums.ButtonResult> ShowConfirmMessage(string text, string title = "", ButtonEnum buttonType = ButtonEnum.OkCancel, Icon iconType = MsBox.Avalonia.Enums.Icon.Question)
    {
        return await DorreRen.Public.ErrorControl.ShowConfirmMessage(this, text, title, buttonType, iconType);
    }
    protected async Task<MsBox.Avalonia.Enums.ButtonResult> ShowErrorMessage(string text, string title = "", ButtonEnum buttonType = ButtonEnum.Ok, Icon iconType = MsBox.Avalonia.Enums.Icon.Error)
    {
        return await DorreRen.Public.ErrorControl.ShowErrorMessage(this, text, title, buttonType, iconType);
    }
    protected async Task<MsBox.Avalonia.Enums.ButtonResult> ShowSuccessMessage(string text, string title = "", ButtonEnum buttonType = ButtonEnum.Ok, Icon iconType = MsBox.Avalonia.Enums.Icon.Success)
    {
        return await DorreRen.Public.ErrorControl.ShowSuccessMessage(this, text, title, buttonType, iconType);
    }
    protected async Task<MsBox.Avalonia.Enums.ButtonResult> ShowInfoMessage(string text, string title = "", ButtonEnum buttonType = ButtonEnum.Ok, Icon iconType = MsBox.Avalonia.Enums.Icon.Info)
    {
        return await DorreRen.Public.ErrorControl.ShowInfoMessage(this, text, title, buttonType, iconType);
    }
    #endregion
}
