/*
 * Base class for view models that asks the window layer to act by publishing WinMessage objects on
 * WeakReferenceMessenger.Default rather than touching views. Each send is posted to the Avalonia
 * UI thread through Dispatcher.UIThread.InvokeAsync. Each message holds only a WeakReference to
 * the sending view model, so the message does not keep it alive. The protected helpers wrap
 * private senders: the Show*Message methods fill a MessageInfo, and ExecuteWaitingMethod brackets
 * background work with show and close messages for the waiting window. UpdteWaitingMsg changes
 * that window's text in between.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.DependencyInjection;
using DorreRen.ViewModels;
using DorreRen.Messenger;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia.Enums;
using Avalonia.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Reflection;
using Avalonia;

namespace DorreRen.ViewModels;

public class ViewModelBase : ObservableObject
{
    public Uri GifSource
    {
        get
        {
            var oAsmName = Assembly.GetExecutingAssembly().GetName();
            var sName    = oAsmName.Name;
            return new Uri($"avares://{sName}/Assets/waiting.gif");
        }
    }

    protected void SendWinMessageOk(string msg = "")
    {
        // Data stays null for an empty msg, so the OK command is then sent without a message box
        // payload.
        MessageInfo msgData = null;
        if (!string.IsNullOrEmpty(msg))
        {
            msgData = new MessageInfo()
            {
                Title = ResourceControl.LoadResString("14", "提示"),
                Text = msg,
                ButtonType = ButtonEnum.Ok,
                IconType = MsBox.Avalonia.Enums.Icon.Success
            };
        }
        // Posting to the dispatcher lets worker threads call this method; the call does not wait
        // for the message to be delivered.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.OK,
                Data = msgData
            });
        });
    }

    protected void SendWinMessageCancel()
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.Cancle
            });
        });
    }
    
    /// <summary>
    /// Data is an anonymous object, so a receiver can only read frmTyp and frmData by reflection
    /// or dynamic access.
    /// </summary>
    protected DispatcherOperation SendWinMessageOpenFrom(Type frmTyp, object frmData = null)
    {
        // The DispatcherOperation is returned so a caller can await the point at which the message
        // has been sent on the UI thread.
        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.OpenForm,
                Data = new
                {
                    frmTyp = frmTyp,
                    frmData = frmData
                }
            });
        });
    }

    /// <summary>
    /// 提示等待窗口消息
    /// </summary>
    /// <param name="msg"></param>
    /// <param name="showTime"></param>
    private void SendWinMessageShowWaitingFrm(string msg = "", bool showTime = true)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.ShowWaitingFrm,
                Data = new WaitingModel()
                {
                    Msg = msg,
                    ShowTime = showTime
                }
            });
        });
    }
    /// <summary>
    /// 关闭等待窗口消息
    /// </summary>
    private void SendWinMessageCloseWaitingFrm()
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.CloseWaitingFrm
            });
        });
    }
    /// <summary>
    /// 更新等待窗口消息
    /// </summary>
    /// <param name="msg"></param>
    private void SendWinMessageUpdteWaitingMsg(string msg)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.UpdteWaitingMsg,
                Data = new WaitingModel()
                {
                    Msg = msg
                }
            });
        });
    }

    /// <summary>
    /// General form for commands without a dedicated helper; data is passed through as given,
    /// including null.
    /// </summary>
    protected void SendWinMessageCommond(CESEnum_WinMessageCommand command, object data = null)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = command,
                Data = data
            });
        });
    }

    private void SendWinMessageInfo(string text, string title, ButtonEnum buttonType, MsBox.Avalonia.Enums.Icon iconType)
    {
        var msgData = new MessageInfo()
        {
            Title = title == "" ? ResourceControl.LoadResString("14", "提示") : title,
            Text = text,
            ButtonType = buttonType,
            IconType = iconType == MsBox.Avalonia.Enums.Icon.None ? MsBox.Avalonia.Enums.Icon.Info : iconType
        };

        Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.ShowMessage,
                Data = msgData
            });
        });
    }

    /// <summary>
    /// Same payload rules as SendWinMessageInfo, but sent with the ConfirmMessage command.
    /// </summary>
    protected void SendWinConfirmMessage(string text, string title, ButtonEnum buttonType, MsBox.Avalonia.Enums.Icon iconType)
    {
        var msgData = new MessageInfo()
        {
            Title = title == "" ? ResourceControl.LoadResString("14", "提示") : title,
            Text = text,
            ButtonType = buttonType,
            IconType = iconType == MsBox.Avalonia.Enums.Icon.None ? MsBox.Avalonia.Enums.Icon.Info : iconType
        };

        Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.ConfirmMessage,
                Data = msgData
            });
        });
    }

    /// <summary>
    /// The Show* helpers differ only in their default buttons and icon; all four go through
    /// SendWinMessageInfo and so send the ShowMessage command.
    /// </summary>
    protected void ShowConfirmMessage(string text, string title = "", ButtonEnum buttonType = ButtonEnum.OkCancel, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Question)
    {
        SendWinMessageInfo(text, title, buttonType, iconType);
    }
    protected void ShowErrorMessage(string text, string title = "", ButtonEnum buttonType = ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Error)
    {
        SendWinMessageInfo(text, title, buttonType, iconType);
    }
    protected void ShowSuccessMessage(string text, string title = "", ButtonEnum buttonType = ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Success)
    {
        SendWinMessageInfo(text, title, buttonType, iconType);
    }
    protected void ShowInfoMessage(string text, string title = "", ButtonEnum buttonType = ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Info)
    {
        SendWinMessageInfo(text, title, buttonType, iconType);
    }

    /// <summary>
    /// 等待窗口中执行指定方法,可带返回值
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="method">调用的方法</param>
    /// <param name="msg">提示信息</param>
    /// <returns>返回结果</returns>
    protected async Task<T> ExecuteWaitingMethod<T>(Func<Task<T>> method, string msg = "", bool showTime = true)
    {
        // The show request is posted before the work starts, and Task.Run moves method onto the
        // thread pool so the UI thread stays free to draw the waiting window.
        SendWinMessageShowWaitingFrm(msg, showTime); //显示等待窗口
        try
        {
            return await Task.Run(method); //执行调用的方法
        }
        finally //关闭等待窗口
        {
            // The close request is sent even when method throws, and the exception still reaches
            // the caller after the finally block.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                SendWinMessageCloseWaitingFrm();
            });
        }
    }
    /// <summary>
    /// 等待窗口中执行指定方法
    /// </summary>
    /// <param name="method">调用的方法</param>
    /// <param name="msg">提示信息</param>
    protected async Task ExecuteWaitingMethod(Func<Task> method, string msg = "", bool showTime = true)
    {
        SendWinMessageShowWaitingFrm(msg, showTime); //显示等待窗口
        try
        {
            await Task.Run(method); //执行调用的方法
        }
        finally //关闭等待窗口
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                SendWinMessageCloseWaitingFrm();
            });
        }
    }

    /// <summary>
    /// Can be called from the background work running inside ExecuteWaitingMethod, since it only
    /// posts to the UI thread.
    /// </summary>
    protected void UpdteWaitingMsg(string msg)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            SendWinMessageUpdteWaitingMsg(msg);
        });
    }
}
