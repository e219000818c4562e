/*
 * Backs the waiting dialog. It holds the WaitingModel it displays, and when ShowTime is set it
 * runs a UI-thread timer that rewrites the elapsed-time text every second. StopTimer halts that
 * timer.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using DorreRen.Messenger;
using DorreRen.Models;
using System;
using System.Diagnostics;

namespace DorreRen.ViewModels
{
    public partial class WaitingViewModel : ViewModelBase
    {

        #region   属性
        /// <summary>
        /// The CommunityToolkit source generator turns this field into a public WaitingModel
        /// property that raises change notifications.
        /// </summary>
        [ObservableProperty]
        private WaitingModel _WaitingModel = new ();
        #endregion


        #region 事件

        #endregion

        #region 方法
        private DispatcherTimer? m_oTimer;
        private Stopwatch? m_oStopWatch;
        /// <summary>
        /// 如果需要显示耗时，就计时
        /// </summary>
        public void StartTimer()
        {
            if (WaitingModel == null || !WaitingModel.ShowTime)
                return;
            // The template is loaded once here and reused on every tick.
            string res = ResourceControl.LoadResString("R52858", "已耗时： @ 分 @ 秒...");
            //开始计时
            m_oStopWatch = new Stopwatch();
            m_oStopWatch.Start();
            //1秒钟显示一次
            m_oTimer=new DispatcherTimer();
            m_oTimer.Interval = TimeSpan.FromSeconds(1);
            // DispatcherTimer raises Tick on the UI thread, so WaitingModel can be changed here.
            // Whole minutes come from the floor of TotalMinutes and seconds from the Seconds part:
            // at 125 s elapsed the values are "2" and "5".
            m_oTimer.Tick += (s, e) =>
            {
                     WaitingModel.TimeStr = ResourceControl.GetErrMsg(res, Math.Floor(m_oStopWatch.Elapsed.TotalMinutes).ToString(), m_oStopWatch.Elapsed.Seconds.ToString());
                    // Raises a change notification under the name "StartTimer", not under TimeStr
                    // or WaitingModel.
                    OnPropertyChanged("StartTimer");
            };
            m_oTimer.Start();
        }

        /// <summary>
        /// Stops only the timer; the stopwatch keeps running, and any exception from Stop is
        /// swallowed.
        /// </summary>
        public void StopTimer()
        {
            try
            {
                if (m_oTimer != null)
                    m_oTimer.Stop();
            }
            catch { }
        }
        #endregion
    }
}
