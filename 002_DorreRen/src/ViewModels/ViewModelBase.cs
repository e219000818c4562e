/*
 * Gives every view model a way to ask the window layer for UI actions without holding a reference
 * to it. Each Send* helper builds a WinMessage with a command, optional data and a weak reference
 * to the sender, and posts it to WeakReferenceMessenger.Default on the Avalonia UI thread. The
 * Show*Message helpers all go through SendWinMessageInfo, which fills in a default title and icon.
 * ExecuteWaitingMethod wraps background work between a show-waiting message and a close-waiting
 * message. WaitingViewModel drives the elapsed-time text shown while that work runs.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using DorreRen.Messenger;
using MsBox.Avalonia.Enums;
using System;
using System.Reflection;
using System.Timers;
using DorreRen.Models;
using System.Threading.Tasks;
using Avalonia.Threading;
using DorreRen.Public;
using MsBox.Avalonia;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.InteropServices.ComTypes;

namespace DorreRen.ViewModels
{
    public partial class ViewModelBase : ObservableObject
    {
        /// <summary>
        /// Builds an avares URI to the waiting animation inside the running assembly's resources,
        /// so the path follows whatever name the assembly is built under.
        /// </summary>
        public Uri GifSource
        {
            get
            {
                var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                return new Uri($"avares://{assemblyName}/Assets/waiting.gif");
            }
        }

       
        /// <summary>
        /// With an empty or omitted message, Data stays null and the OK command carries no dialog
        /// payload; otherwise an OK box with a success icon and the resource-loaded title is
        /// attached.
        /// </summary>
        protected void SendWinMessageOk(string msg="")
        {
            MessageInfo? msgData = null;
            if (!string.IsNullOrEmpty(msg))
            {
                msgData = new MessageInfo
                {
                    Title = ResourceControl.LoadResString("14","提示"),
                    Text = msg,
                    ButtonType = ButtonEnum.Ok,
                    IconType = Icon.Success
                };
            }
            // Posting through the UI dispatcher lets callers on worker threads use these helpers;
            // the send is queued and not awaited, so the method returns before any recipient runs.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The sender is wrapped in a WeakReference so the message itself does not keep
                // this view model alive.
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
        /// The form type and its argument travel together as an anonymous object whose members are
        /// named frmTyp and frmData.
        /// </summary>
        protected void SendWinMessageOpenFrom(Type frmTyp, object? frmData=null)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                WeakReferenceMessenger.Default.Send(new WinMessage()
                {
                    Sender = new WeakReference(this),
                    Command = CESEnum_WinMessageCommand.OpenForm,
                    Data = new {frmTyp, frmData}
                });
            });
        }

        /// <summary>
        /// Private, and called only from ExecuteWaitingMethod; showTime travels in the WaitingModel
        /// payload, and WaitingViewModel.StartTimer does nothing when its model's ShowTime is
        /// false.
        /// </summary>
        private void SendWinMessageShowWaitingFrm(string msg="", bool showTime = true)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                WeakReferenceMessenger.Default.Send(new WinMessage()
                {
                    Sender = new WeakReference(this),
                    Command = CESEnum_WinMessageCommand.ShowWaitingFrm,
                    Data = new WaitingModel(){ Msg = msg, ShowTime = showTime}
                });
            });
        }

        private void SendWinMessageCloseWaitingFrm()
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                WeakReferenceMessenger.Default.Send(new WinMessage()
                {
                    Sender = new WeakReference(this),
                    Command = CESEnum_WinMessageCommand.CloseWaitingFrm,
                });
            });
        }

        /// <summary>
        /// Sends only the message text; ShowTime is left at WaitingModel's default.
        /// </summary>
        private void SendWinMessageUpdteWaitingMsg(string msg)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                WeakReferenceMessenger.Default.Send(new WinMessage()
                {
                    Sender = new WeakReference(this),
                    Command = CESEnum_WinMessageCommand.UpdteWaitingMsg,
                    Data = new WaitingModel(){ Msg = msg}
                });
            });
        }


        /// <summary>
        /// General form of the helpers above, for commands without their own wrapper; data is
        /// passed through unchanged, including null.
        /// </summary>
        protected void SendWinMessageCommond(CESEnum_WinMessageCommand command, object? data = null)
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

        /// <summary>
        /// An empty title is replaced by the resource-loaded default, while a null title stays
        /// null; Icon.None is replaced by Icon.Info, so no box is sent without an icon.
        /// </summary>
        private void SendWinMessageInfo(string text, string title, ButtonEnum buttonType, Icon iconType)
        {
            var msgData = new MessageInfo
            {
                Title = title==""? ResourceControl.LoadResString("14","提示") : title,
                Text = text,
                ButtonType = buttonType,
                IconType = iconType==Icon.None ? Icon.Info : iconType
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
        /// Uses the same title and icon defaults as SendWinMessageInfo but tags the message with
        /// the ConfirmMessage command.
        /// </summary>
        protected void SendWinConfirmMessage(string text, string title, ButtonEnum buttonType, Icon iconType)
        {
            var msgData = new MessageInfo
            {
                Title = title == "" ? ResourceControl.LoadResString("14", "提示") : title,
                Text = text,
                ButtonType = buttonType,
                IconType = iconType == Icon.None ? Icon.Info : iconType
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
        /// Defaults to OK/Cancel with a question icon and is sent through SendWinMessageInfo, like
        /// the other Show* helpers.
        /// </summary>
        protected void ShowConfirmMessage(string text, string title="", ButtonEnum buttonType = ButtonEnum.OkCancel, Icon iconType = Icon.Question)
        {
            SendWinMessageInfo(text, title, buttonType, iconType);
        }


        /// <summary>
        /// The error, success and info variants differ only in their default icon, and the caller
        /// can override every default.
        /// </summary>
        protected void ShowErrorMessage(string text, string title = "", ButtonEnum buttonType = ButtonEnum.Ok, Icon iconType = Icon.Error)
        {
            SendWinMessageInfo(text, title, buttonType, iconType);
        }

        protected void ShowSuccessMessage(string text, string title = "", ButtonEnum buttonType = ButtonEnum.Ok, Icon iconType = Icon.Success)
        {
            SendWinMessageInfo(text, title, buttonType, iconType);
        }

        protected void ShowInfoMessage(string text, string title = "", ButtonEnum buttonType = ButtonEnum.Ok, Icon iconType = Icon.Info)
        {
            SendWinMessageInfo(text, title, buttonType, iconType);
        }

        /// <summary>
        /// The waiting form is requested before the work starts, and the work runs on the thread
        /// pool via Task.Run, so the UI thread stays free to show the form.
        /// </summary>
        protected async Task<T> ExecuteWaitingMethod<T>(Func<Task<T>> method, string msg="", bool showTime = true)
        {
            SendWinMessageShowWaitingFrm(msg, showTime);

            try
            {
                return await Task.Run(method);
            }
            finally
            {
                // Runs in finally so the close request goes out even when method throws; the
                // exception then reaches the caller after the close request has been queued.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SendWinMessageCloseWaitingFrm();
                });
            }
        }

        /// <summary>
        /// Twin of the generic overload above, for work that returns no value.
        /// </summary>
        protected async Task ExecuteWaitingMethod(Func<Task> method, string msg="", bool showTime = true)
        {
            SendWinMessageShowWaitingFrm(msg, showTime);

            try
            {
                await Task.Run(method);
            }
            finally
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SendWinMessageCloseWaitingFrm();
                });
            }
        }


      
        /// <summary>
        /// Moves to the UI thread and then calls a helper that dispatches again on its own before
        /// sending.
        /// </summary>
        protected void UpdteWaitingMsg(string msg)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                    SendWinMessageUpdteWaitingMsg(msg);
            });
        }

    }

    public partial class WaitingViewModel : ViewModelBase
    {
        #region 公共属性

        /// <summary>
        /// The timer reads ShowTime and writes TimeStr on this object; each tick reads the property
        /// anew, so a replaced model receives the later updates.
        /// </summary>
        [ObservableProperty]
        private WaitingModel _WaitingModel=new WaitingModel();
        #endregion


        #region 私有方法

        private Avalonia.Threading.DispatcherTimer? m_oTimer;
        private Stopwatch? m_oStopWatch;
        #endregion

        #region 公共方法
        /// <summary>
        /// Returns without creating a timer when there is no model or ShowTime is false. Otherwise
        /// it starts a stopwatch and a one-second DispatcherTimer; the format string is loaded once
        /// and each tick fills its two placeholders.
        /// </summary>
        public void StartTimer()
        {
            if (WaitingModel == null || !WaitingModel.ShowTime) return;
            string strW = ResourceControl.LoadResString("R52858", "已耗时： @ 分 @ 秒...");
            m_oStopWatch = new Stopwatch();
            m_oStopWatch.Start();
            m_oTimer = new Avalonia.Threading.DispatcherTimer();
            m_oTimer.Interval = TimeSpan.FromSeconds(1);
            m_oTimer.Tick += (s, e) =>
            {
                // Minutes are the floored total minutes and seconds are the seconds component; for
                // example, 125 s elapsed gives 2 and 5.
                WaitingModel.TimeStr = ResourceControl.GetErrMsg(strW, new string[] { Math.Floor(m_oStopWatch.Elapsed.TotalMinutes).ToString(), m_oStopWatch.Elapsed.Seconds.ToString() });
                // Raises a change notification named StartTimer after each tick update.
                OnPropertyChanged("StartTimer");
            };
            m_oTimer.Start();
        }

        /// <summary>
        /// Stops tick updates if a timer was started; any exception from Stop is swallowed.
        /// </summary>
        public void StopTimer()
        {
            try
            {
                if(m_oTimer!=null)
                    m_oTimer.Stop();
            }
            catch
            {
                
            }
           
        }

        #endregion
    }
}
