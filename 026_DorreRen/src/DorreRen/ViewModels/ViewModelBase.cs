/*
 * Gives view models a shared way to ask a window-level receiver to close, open forms, show message
 * boxes and show or hide a waiting dialog, all by sending WinMessage objects through
 * WeakReferenceMessenger.Default. Each send is posted to the Avalonia UI thread with
 * Dispatcher.UIThread.InvokeAsync and is not awaited, so the helpers return before the message is
 * delivered. ExecuteWaitingMethod ties these together: it posts the show-waiting message, runs the
 * work on the thread pool, then posts the close-waiting message whether or not the work threw. The
 * public Show*Message helpers all pass through SendWinMessageInfo, which fills in a default title
 * and icon.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using DorreRen.Messenger;
using DorreRen.Models;
using DorreRen.Public;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace DorreRen.ViewModels
{
    /// <summary>
    /// Base view model; every helper stamps the message with this instance as Sender so the
    /// receiver can tell which view model sent it.
    /// </summary>
    public class ViewModelBase : ObservableObject
    {
        #region 属性
        /// <summary>
        /// gif图片url
        /// </summary>
        public Uri GifSource
        {
            get
            {
                // Built on each read from the executing assembly's name, so the avares URI
                // resolves against whichever assembly holds this code.
                string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                return new Uri($"avares://{assemblyName}/Assets/waiting.gif");
            }
        }
        #endregion

        #region 事件

        #endregion

        #region 方法
        /// <summary>
        /// 发送消息给WinMainViewModel，通知关闭窗口，操作成功
        /// </summary>
        protected void SendWinMessageOk(string msg="")
        {
            // Stays null for an empty or null msg, so an OK message may carry no Data and the
            // receiver gets no success box to show.
            MessageInfo msgData = null;
            if (!string.IsNullOrEmpty(msg))
            {
                 msgData = new MessageInfo()
                {
                    Title = ResourceControl.LoadResString("14", "提示"),
                    Text = msg,
                    ButtonType = MsBox.Avalonia.Enums.ButtonEnum.Ok,
                    IconType = MsBox.Avalonia.Enums.Icon.Success,
                };
            }
            // Posted rather than sent directly so the receiver runs on the UI thread even when
            // this is called from a worker thread; the call returns before the send happens.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                WeakReferenceMessenger.Default.Send(new WinMessage
                {
                    Sender = new (this),
                    Command = CESEnum_WinMessageCommand.OK,
                    Data = msgData
                });
            });
        }

        /// <summary>
        /// 发送消息给WinMainViewModel，通知关闭窗口，取消操作
        /// </summary>
        protected void SendWinMessageCancel()
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                WeakReferenceMessenger.Default.Send(new WinMessage
                {
                    Sender = new (this),
                    Command = CESEnum_WinMessageCommand.Cancle
                });
            });
        }

        /// <summary>
        /// 发送消息给WinMainViewModel，通知打开窗口
        /// </summary>
        protected void SendWinMessageOpenFrom(Type frmTyp,object? frmData = null)
        {
            // Wraps the form type and optional data in a FormRequest; frmData may be null.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                WeakReferenceMessenger.Default.Send(new WinMessage
                {
                    Sender = new(this),
                    Command = CESEnum_WinMessageCommand.OpenForm,
                    Data = new FormRequest<Type, object>(frmTyp, frmData)
                });
            });
        }

        /// <summary>
        ///发送消息给WinMainViewModel，通知显示等待窗口 
        /// </summary>
        /// <param name="msg">需要显示的消息内容</param>
        /// <param name="showTime">是否显示耗时</param>
        private void SendWinMessageShowWaitingFrm(string msg="", bool showTime = true)
        {
            // Private: only ExecuteWaitingMethod posts this, so the show and close messages stay
            // paired.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                WeakReferenceMessenger.Default.Send(new WinMessage
                {
                    Sender = new (this),
                    Command = CESEnum_WinMessageCommand.ShowWaitingFrm,
                    Data = new WaitingModel
                    {
                        Msg = msg,
                        ShowTime = showTime
                    }
                });
            });
        }
        /// <summary>
        /// 发消息给WinMainViewModel，通知关闭等待窗口
        /// </summary>
        private void SendWinMessageCloseWaitingFrm()
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                WeakReferenceMessenger.Default.Send(new WinMessage
                {
                    Sender = new (this),
                    Command = CESEnum_WinMessageCommand.CloseWaitingFrm
                });
            });
        }
        /// <summary>
        /// 发消息给WinMainViewModel，通知更新等待窗口提示信息
        /// </summary>
        /// <param name="msg">新的消息内容</param>
        private void SendWinMessageUpdteWaitingMsg(string msg)
        {
            // UpdteWaitingMsg calls this from inside its own InvokeAsync, so the send is posted a
            // second time before it runs.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                WeakReferenceMessenger.Default.Send(new WinMessage
                {
                    Sender = new (this),
                    Command = CESEnum_WinMessageCommand.UpdteWaitingMsg,
                    Data = new WaitingModel
                    {
                        Msg = msg
                    }
                });
            });
        }
        /// <summary>
        /// 发消息通用方法
        /// </summary>
        /// <param name="command">指令</param>
        /// <param name="data">数据</param>
        protected void SendWinMessageCommond(CESEnum_WinMessageCommand command,object? data=null)
        {
            // General form of the helpers above for commands that have no dedicated method; data
            // is passed through unchanged and may be null.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                WeakReferenceMessenger.Default.Send(new WinMessage
                {
                    Sender = new(this),
                    Command = command,
                    Data = data
                });
            });
        }
        /// <summary>
        /// 发消息给WinMainViewModel，通知显示提示界面
        /// </summary>
        /// <parma name="text">提示内容
        /// <parma name="title">标题
        /// <param name="buttonType">按钮类型
        /// <param name="iconType">图标类型
        private void SendWinMessageInfo(string text, string title, MsBox.Avalonia.Enums.ButtonEnum buttonType,MsBox.Avalonia.Enums.Icon iconType)
        {
           // Only an exact empty title gets the resource default (fallback "提示"); a null title
           // stays null. Icon.None becomes Icon.Info, so a box always shows some icon.
           var msgData = new MessageInfo()
            {
                Title = title == ""? ResourceControl.LoadResString("14", "提示") : title,
                Text = text,
                ButtonType = buttonType,
                IconType =iconType == MsBox.Avalonia.Enums.Icon.None? MsBox.Avalonia.Enums.Icon.Info: iconType,
            };
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                WeakReferenceMessenger.Default.Send(new WinMessage
                {
                    Sender = new(this),
                    Command = CESEnum_WinMessageCommand.ShowMessage,
                    Data = msgData
                });
            });
        }
        /// <summary>
        /// 发消息给WinMainViewModel，通知显示Confirm界面
        /// </summary>
        protected void SendWinConfirmMessage(string text, string title, MsBox.Avalonia.Enums.ButtonEnum buttonType, MsBox.Avalonia.Enums.Icon iconType)
        {
            // Builds the same MessageInfo as SendWinMessageInfo, including its title and icon
            // defaults, but sends it under the ConfirmMessage command.
            var msgData = new MessageInfo()
            {
                Title = title == "" ? ResourceControl.LoadResString("14", "提示") : title,
                Text = text,
                ButtonType = buttonType,
                IconType = iconType == MsBox.Avalonia.Enums.Icon.None ? MsBox.Avalonia.Enums.Icon.Info : iconType,
            };
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                WeakReferenceMessenger.Default.Send(new WinMessage
                {
                    Sender = new(this),
                    Command = CESEnum_WinMessageCommand.ConfirmMessage,
                    Data = msgData
                });
            });
        }
        /// <summary>
        /// 显示询问信息
        /// </summary>
        /// <param name="text"></param>
        protected void ShowConfirmMessage(string text, string title = "", MsBox.Avalonia.Enums.ButtonEnum buttonType = MsBox.Avalonia.Enums.ButtonEnum.OkCancel, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Question)
        {
            // Goes through SendWinMessageInfo, so the message is sent with the ShowMessage
            // command, using OkCancel buttons and the question icon unless the caller overrides
            // them.
            SendWinMessageInfo(text, title, buttonType, iconType);
        }

        /// <summary>
        /// 显示错误信息
        /// </summary>
        /// <param name="text"></param>
        protected void ShowErrorMessage(string text,string title="",MsBox.Avalonia.Enums.ButtonEnum buttonType=MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Error)
        {
            SendWinMessageInfo(text,title,buttonType,iconType);
        }
        /// <summary>
        /// 显示成功信息
        /// </summary>
        /// <param name="text"></param>
        protected void ShowSuccessMessage(string text, string title = "", MsBox.Avalonia.Enums.ButtonEnum buttonType = MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Success)
        {
            SendWinMessageInfo(text, title, buttonType, iconType);
        }
        /// <summary>
        /// 显示提示信息
        /// </summary>
        /// <param name="text"></param>
        protected void ShowInfoMessage(string text, string title = "", MsBox.Avalonia.Enums.ButtonEnum buttonType = MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Info)
        {
            SendWinMessageInfo(text, title, buttonType, iconType);
        }
        /// <summary>
        /// 执行耗时方法
        /// </summary>
        /// <typeparam name="T">返回值类型</typeparam>
        /// <param name="method">执行方法</param>
        /// <param name="msg">提示信息</param>
        /// <param name="showTime">是否显示时间</param>
        /// <returns></returns>
        protected async Task<T> ExecuteWaitingMethod<T>(Func<Task<T>> method, string msg = "", bool showTime = true)
        {
            // Posted and not awaited, so the waiting dialog may appear after the work has already
            // started.
            SendWinMessageShowWaitingFrm(msg, showTime);
            try
            {
                // Task.Run with a Func<Task<T>> unwraps the inner task, so the await yields T
                // itself. An exception from method is rethrown to the caller after the finally
                // block has run.
                return await Task.Run(method);
            }
            finally
            {
                //放在Finally中保证即使生成错误也能关闭窗体
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The outer await only waits until this inner call has posted the close
                    // message, not until the receiver has handled it.
                    SendWinMessageCloseWaitingFrm();
                });
            }
        }
        /// <summary>
        /// Non-generic overload for work that returns no value; it keeps the same show, run and
        /// close order.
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
                //放在Finally中保证即使生成错误也能关闭窗体
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SendWinMessageCloseWaitingFrm();
                });
            }
        }

        /// <summary>
        /// 通过发消息通知WinMainViewModel更改显示信息
        /// </summary>
        /// <param name="msg"></param>
        protected void UpdteWaitingMsg(string msg)
        {
            // The update is posted twice, once here and once inside SendWinMessageUpdteWaitingMsg,
            // before the message is finally sent.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                SendWinMessageUpdteWaitingMsg(msg);
            });
        }
        #endregion
    }
}
