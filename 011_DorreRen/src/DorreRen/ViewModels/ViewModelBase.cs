/*
 * Base class for the application's view models. Instead of touching windows, it posts WinMessage
 * objects to the default WeakReferenceMessenger. Each message is marshalled onto the Avalonia UI
 * thread, and each one's Sender is a weak reference to the posting view model. It carries a
 * command such as OK, Cancle, OpenForm, ShowMessage, ConfirmMessage or one of the waiting-window
 * commands. The posts are fire-and-forget, so none of these methods waits for handling or returns
 * the user's choice. ExecuteWaitingMethod sends the show-waiting message, runs work on the thread
 * pool and always follows with the close message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DorreRen.Messenger;
using DorreRen.Models;
using DorreRen.Public;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace DorreRen.ViewModels;

public class ViewModelBase : ObservableObject
{
    public ViewModelBase() { }

    public Uri GifSource
    {
        get
        {
            string projectName = Assembly.GetExecutingAssembly().GetName().Name;
            Uri gifSrc = new Uri($"avares://{projectName}/Assets/waiting.gif");
            return gifSrc;
        }
    }

    protected void SendWinMessageOk(string msg = "")
    {
        MessageInfo? msgData = null;
        // With an empty msg, Data stays null and the OK command goes out with no message.
        // Otherwise it carries a success box with the localized title.
        if (!String.IsNullOrEmpty(msg))
        {
            msgData = new MessageInfo()
            {
                Title = ResourceControl.LoadResString("14", "提示"),
                Text = msg,
                ButtonType = MsBox.Avalonia.Enums.ButtonEnum.Ok,
                IconType = MsBox.Avalonia.Enums.Icon.Success
            };
        }

        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send<WinMessage>(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.OK,
                Data = msgData
            });
        });
    }

    protected void SendWinMessageCancel()
    {
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send<WinMessage>(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.Cancle,
            });
        });
    }

    protected void SendWinMessageOpenFrom(Type frmTyp, object? frmData = null)
    {
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Data is an anonymous object with members frmTyp and frmData. A receiver has to read
            // those member names, because the type has no name it can cast to.
            WeakReferenceMessenger.Default.Send<WinMessage>(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.OpenForm,
                Data = new { frmTyp, frmData },
            });
        });
    }

    private void SendWinMessageShowWaitingFrm(string msg = "", bool showTime = true)
    {
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send<WinMessage>(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.ShowWaitingFrm,
                Data = new WaitingModel() { Msg = msg, ShowTime = showTime }
            });
        });
    }

    private void SendWinMessageCloseWaitingFrm()
    {
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send<WinMessage>(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.CloseWaitingFrm,
            });
        });
    }

    private void SendWinMessageUpdteWaitingMsg(string msg)
    {
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send<WinMessage>(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.UpdteWaitingMsg,
                Data = new WaitingModel() { Msg = msg }
            });
        });
    }

    protected void SendWinMessageCommond(CESEnum_WinMessageCommand command, object? data = null)
    {
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send<WinMessage>(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = command,
                Data = data
            });
        });
    }

    /// <summary>
    /// Builds the same MessageInfo defaults as ErrorControl (empty title becomes the localized
    /// default, Icon.None becomes Info) and posts it with the ShowMessage command.
    /// </summary>
    private void SendWinMessageInfo(string text, string title, MsBox.Avalonia.Enums.ButtonEnum buttonType, MsBox.Avalonia.Enums.Icon iconType)
    {
        var msgData = new MessageInfo
        {
            Title = title == "" ? ResourceControl.LoadResString("14", "提示") : title,
            Text = text,
            ButtonType = buttonType,
            IconType = iconType == MsBox.Avalonia.Enums.Icon.None ? MsBox.Avalonia.Enums.Icon.Info : iconType
        };

        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send<WinMessage>(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.ShowMessage,
                Data = msgData
            });
        });
    }

    /// <summary>
    /// This is the only method that posts the ConfirmMessage command. ShowConfirmMessage posts
    /// ShowMessage through SendWinMessageInfo.
    /// </summary>
    protected void SendWinConfirmMessage(string text, string title, MsBox.Avalonia.Enums.ButtonEnum buttonType, MsBox.Avalonia.Enums.Icon iconType)
    {
        var msgData = new MessageInfo
        {
            Title = title == "" ? ResourceControl.LoadResString("14", "提示") : title,
            Text = text,
            ButtonType = buttonType,
            IconType = iconType == MsBox.Avalonia.Enums.Icon.None ? MsBox.Avalonia.Enums.Icon.Info : iconType
        };

        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            WeakReferenceMessenger.Default.Send<WinMessage>(new WinMessage()
            {
                Sender = new WeakReference(this),
                Command = CESEnum_WinMessageCommand.ConfirmMessage,
                Data = msgData
            });
        });
    }

    /// <summary>
    /// All four Show* helpers send the ShowMessage command. They differ only in their default
    /// buttons and icon.
    /// </summary>
    protected void ShowConfirmMessage(string text, string title = "", MsBox.Avalonia.Enums.ButtonEnum buttonType = MsBox.Avalonia.Enums.ButtonEnum.OkCancel, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Question)
    {
        SendWinMessageInfo(text, title, buttonType, iconType);
    }

    protected void ShowErrorMessage(string text, string title = "", MsBox.Avalonia.Enums.ButtonEnum buttonType = MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Error)
    {
        SendWinMessageInfo(text, title, buttonType, iconType);
    }

    protected void ShowSuccessMessage(string text, string title = "", MsBox.Avalonia.Enums.ButtonEnum buttonType = MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Success)
    {
        SendWinMessageInfo(text, title, buttonType, iconType);
    }

    protected void ShowInfoMessage(string text, string title = "", MsBox.Avalonia.Enums.ButtonEnum buttonType = MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Info)
    {
        SendWinMessageInfo(text, title, buttonType, iconType);
    }

    /// <summary>
    /// The waiting window is requested first. The method then runs on a thread pool thread, so it
    /// must not touch UI objects directly. The finally block posts the close message on the UI
    /// thread even when the method throws, and the exception still reaches the caller after that.
    /// Show is queued before close, so the close follows it.
    /// </summary>
    protected async Task<T> ExecuteWaitingMethod<T>(Func<Task<T>> method, string msg = "", bool showTime = true)
    {
        SendWinMessageShowWaitingFrm(msg, showTime);
        try
        {
            return await Task.Run(method);
        }
        finally
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                SendWinMessageCloseWaitingFrm();
            });
        }
    }

    /// <summary>
    /// The same flow as the generic overload, for work that returns no value.
    /// </summary>
    protected async Task ExecuteWaitingMethod(Func<Task> method, string msg = "", bool showTime = true)
    {
        SendWinMessageShowWaitingFrm(msg, showTime);
        try
        {
            await Task.Run(method);
        }
        finally
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                SendWinMessageCloseWaitingFrm();
            });
        }
    }

    /// <summary>
    /// Safe to call from the thread pool work inside ExecuteWaitingMethod, since the update is
    /// marshalled onto the UI thread.
    /// </summary>
    protected void UpdteWaitingMsg(string msg)
    {
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            SendWinMessageUpdteWaitingMsg(msg);
        });
    }
}
