/*
 * Backs the waiting window with an observable WaitingModel. When ShowTime is set, StartTimer
 * starts a stopwatch and a one-second dispatcher timer. Each tick writes the elapsed minutes and
 * seconds into WaitingModel.TimeStr using a localized template. StopTimer halts the ticking.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorreRen.Models;
using System;
using System.Diagnostics;

namespace DorreRen.ViewModels;

public partial class WaitingViewModel : ViewModelBase
{
    [ObservableProperty]
    WaitingModel waitingModel = new WaitingModel();

    private Avalonia.Threading.DispatcherTimer m_oTimer;
    private Stopwatch m_oStopWatch;

    public void StartTimer()
    {
        // Without a model, or with ShowTime false, no stopwatch or timer is created.
        if (WaitingModel == null || WaitingModel.ShowTime == false)
            return;

        string timeTemp = ResourceControl.LoadResString("R52858", "已耗时： @ 分 @ 秒...");

        m_oStopWatch = new Stopwatch();
        m_oStopWatch.Start();

        m_oTimer = new Avalonia.Threading.DispatcherTimer();
        m_oTimer.Interval = TimeSpan.FromSeconds(1);
        m_oTimer.Tick += (s, e) =>
        {
            // The two values fill the template in order: whole minutes, then the seconds part. For
            // example, 125 s elapsed gives 2 and 5.
            WaitingModel.TimeStr = ResourceControl.GetErrMsg(timeTemp, new string[] { Math.Floor(m_oStopWatch.Elapsed.TotalMinutes).ToString(), m_oStopWatch.Elapsed.Seconds.ToString() });
            OnPropertyChanged("StartTimer");
        };
        m_oTimer.Start();
    }

    public void StopTimer()
    {
        // Any exception from stopping the timer is swallowed, and the call is skipped if
        // StartTimer never created a timer.
        try
        {
            if (m_oTimer != null)
                m_oTimer.Stop();
        }
        catch { }
    }
}
