/*
 * Holds the waiting window's model and, when its ShowTime flag is set, refreshes an elapsed-time
 * text once per second from a Stopwatch until StopTimer halts the ticks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorreRen.Models;
using DorreRen.Public;
using Avalonia.Threading;
using System;
using System.Diagnostics;

namespace DorreRen.ViewModels;

public partial class WaitingViewModel : ViewModelBase
{
    private DispatcherTimer m_oTimer;
    private Stopwatch m_oStopWatch;

    [ObservableProperty]
    private WaitingModel? _WaitingModel = new WaitingModel();

    public void StartTimer()
    {
        // A null model or a ShowTime of false leaves no timer running, so StopTimer then does
        // nothing.
        if (this.WaitingModel == null || this.WaitingModel.ShowTime == false)
        {
            return;
        }

        var sResTxt = ResourceControl.LoadResString("R52858", "已耗时： @ 分 @ 秒...");
        m_oStopWatch = new Stopwatch();
        m_oStopWatch.Start();

        m_oTimer = new DispatcherTimer();
        m_oTimer.Interval = TimeSpan.FromSeconds(1);
        m_oTimer.Tick += (s, e) =>
        {
            // Whole minutes and the seconds part fill the template; for example, 125 s elapsed
            // gives "2" and "5".
            WaitingModel.TimeStr = ResourceControl.GetErrMsg(sResTxt, new string[] { Math.Floor(m_oStopWatch.Elapsed.TotalMinutes).ToString() ,
                                                                                       m_oStopWatch.Elapsed.Seconds.ToString() });
            this.OnPropertyChanged("StartTimer");
        };
        m_oTimer.Start();
    }
    public void StopTimer()
    {
        try
        {
            if (m_oTimer != null)
                m_oTimer.Stop();
        }
        catch { }
    }
}
