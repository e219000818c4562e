/*
 * Backs a window where the user picks one of a fixed set of server services, sees whether it runs,
 * starts, stops or restarts it, or opens its log. Init fills a dictionary keyed by display string
 * with ESService entries, lists only those whose units exist, selects the first and starts a
 * four-second timer. Each command looks up the selected entry by its key, runs the blocking call
 * on a worker thread with the timer paused and the panel disabled, then refreshes through
 * ChgState. Timer_Tick compares the live state with the cached m_bRunning flag and refreshes only
 * when they differ.
 */
namespace ESSvcMgr.ViewModels;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen;
using DorreRen.Models;
using DorreRen.Public;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

/// <summary>
/// Empty base that gives view models ObservableObject change notification.
/// </summary>
public class ViewModelBase : ObservableObject
{
}

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The toolkit generator turns each marked field into a public property (WindowIcon, Icon,
    /// StatusMsg and so on) that raises change notification, so code sets those properties rather
    /// than the fields.
    /// </summary>
    [ObservableProperty]
    private WindowIcon _WindowIcon;

    [ObservableProperty]
    private Bitmap _Icon;

    [ObservableProperty]
    private string _StatusMsg = "......";

    [ObservableProperty]
    private string _BtnStartStopText = "启动";

    [ObservableProperty]
    private bool _StartStopEnabled;

    [ObservableProperty]
    private bool _RestartEnabled;

    /// <summary>
    /// Set to false while a command runs and back to true in its finally block.
    /// </summary>
    [ObservableProperty]
    private bool _PnlEnable = true;

    [ObservableProperty]
    private ObservableCollection<ComboBoxKeyValue> _ServiceList = new ObservableCollection<ComboBoxKeyValue>();

    [ObservableProperty]
    private ComboBoxKeyValue _ServiceListSelected;

    /// <summary>
    /// Keyed by the same display string passed as the ComboBoxKeyValue key, so the selected item's
    /// key.ToString() finds its entry.
    /// </summary>
    private Dictionary<string, ESService> m_hService = new Dictionary<string, ESService>();

    private DispatcherTimer m_oTimer;

    /// <summary>
    /// Last state set by a command or seen by Timer_Tick; ChgState reads the live state but never
    /// writes this flag.
    /// </summary>
    private bool m_bRunning;

    public void Init()
    {
        // Dictionary.Add throws on a duplicate key, so Init must run only once and the six
        // returned strings must differ.
        m_hService.Add(ResourceControl.LoadResString(109, "Excel服务器"), new ESService { Name = "ES_Server", DisplayName = ResourceControl.LoadResString(109, "Excel服务器"), LogName = "ES_Server.log" });
        m_hService.Add(ResourceControl.LoadResString(110, "短信中心"), new ESService { Name = "ES_SMCServer", DisplayName = ResourceControl.LoadResString(110, "短信中心"), LogName = "ES_SMCServer.log" });
        m_hService.Add(ResourceControl.LoadResString(117, "网络文件服务器"), new ESService { Name = "ES_NFS_Server", DisplayName = ResourceControl.LoadResString(117, "网络文件服务器"), LogName = "NFS_Service.log" });
        m_hService.Add(ResourceControl.LoadResString(123, "消息服务器"), new ESService { Name = "ES_Im_Server", DisplayName = ResourceControl.LoadResString(123, "消息服务器"), LogName = "ES_Im_Server.log" });
        m_hService.Add(ResourceControl.LoadResString(124, "共享文档服务器"), new ESService { Name = "ES_ShareDoc_Server", DisplayName = ResourceControl.LoadResString(124, "共享文档服务器"), LogName = "ES_ShareDoc.log" });
        // This entry has no LogName, so ShowLog returns early for it.
        m_hService.Add(ResourceControl.LoadResString(125, "AI助手"), new ESService { Name = "ES_AIServer", DisplayName = ResourceControl.LoadResString(125, "AI助手") });

        foreach (var kvp in m_hService)
        {
            // Services whose units are absent stay in the dictionary but never appear in the list.
            if (kvp.Value.IsExisting())
            {
                ServiceList.Add(new ComboBoxKeyValue(kvp.Value.DisplayName, kvp.Value.DisplayName));
            }
        }

        if (ServiceList.Count > 0)
        {
            ServiceListSelected = ServiceList[0];
        }

        Icon = new Bitmap(AssetLoader.Open(new Uri("avares://ESSvcMgr20/Assets/light.ico")));
        WindowIcon = new WindowIcon(Icon);

        if (m_oTimer == null)
        {
            // The initializer creates the timer disabled; Start enables it, and ticks then arrive
            // every 4 seconds on the UI thread.
            m_oTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4), IsEnabled = false };
            m_oTimer.Tick += (s, e) => Timer_Tick();
            m_oTimer.Start();
        }
    }

    public void ServiceChanged()
    {
        ChgState();
    }

    /// <summary>
    /// Always enables start/stop and enables restart only while the service runs, e.g. a stopped
    /// service shows the start text, the stop icon and restart disabled.
    /// </summary>
    private void ChgState()
    {
        if (ServiceListSelected == null)
        {
            return;
        }

        if (m_hService[ServiceListSelected.key.ToString()].IsRunning())
        {
            BtnStartStopText = ResourceControl.LoadResString(107, "停止");
            StatusMsg = ResourceControl.LoadResString(104, "正在运行");
            Icon = new Bitmap(AssetLoader.Open(new Uri("avares://ESSvcMgr20/Assets/run.ico")));
            WindowIcon = new WindowIcon(Icon);
            StartStopEnabled = true;
            RestartEnabled = true;
        }
        else
        {
            BtnStartStopText = ResourceControl.LoadResString(106, "启动");
            StatusMsg = ResourceControl.LoadResString(105, "已停止");
            Icon = new Bitmap(AssetLoader.Open(new Uri("avares://ESSvcMgr20/Assets/stop.ico")));
            WindowIcon = new WindowIcon(Icon);
            StartStopEnabled = true;
            RestartEnabled = false;
        }
    }

    [RelayCommand]
    private async void StartStop()
    {
        try
        {
            // Polling is paused so Timer_Tick cannot refresh the view while the call is in flight.
            m_oTimer.IsEnabled = false;
            PnlEnable = false;

            if (m_hService[ServiceListSelected.key.ToString()].IsRunning())
            {
                StatusMsg = ResourceControl.LoadResString(119, "正在停止服务...");

                // Task.Run keeps the UI responsive during the blocking call; ConfigureAwait(true)
                // resumes on the UI thread so the later property sets happen there.
                await Task.Run(async () =>
                {
                    m_hService[ServiceListSelected.key.ToString()].Stop();
                }).ConfigureAwait(true);

                m_bRunning = false;
            }
            else
            {
                StatusMsg = ResourceControl.LoadResString(118, "正在启动服务...");

                if (await Task.Run(async () =>
                {
                    return m_hService[ServiceListSelected.key.ToString()].Start();
                }).ConfigureAwait(true))
                {
                    // Only a true result from Start sets the flag; on false it keeps its previous
                    // value.
                    m_bRunning = true;
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs after exceptions too, so the panel and timer come back even when a call throws
            // and the empty catch ignores it.
            ChgState();
            m_oTimer.IsEnabled = true;
            PnlEnable = true;
        }
    }

    [RelayCommand]
    private async void Restart()
    {
        try
        {
            m_oTimer.IsEnabled = false;
            PnlEnable = false;
            // Cleared first, so if ReStart returns false or throws, the cached state reads as
            // stopped and the next tick compares against that.
            m_bRunning = false;

            if (await Task.Run(async () =>
            {
                // The lambda runs on a worker thread, so the status text is set through the UI
                // dispatcher.
                await Dispatcher.UIThread.InvokeAsync(new Action(() =>
                {
                    StatusMsg = ResourceControl.LoadResString(118, "正在启动服务");
                }));

                return m_hService[ServiceListSelected.key.ToString()].ReStart();
            }).ConfigureAwait(true))
            {
                m_bRunning = true;
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            ChgState();
            m_oTimer.IsEnabled = true;
            PnlEnable = true;
        }
    }

    [RelayCommand]
    private void ShowLog()
    {
        if (string.IsNullOrEmpty(m_hService[ServiceListSelected.key.ToString()].LogName))
        {
            return;
        }

        // The log is looked up in the application's base directory.
        var sLogPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, m_hService[ServiceListSelected.key.ToString()].LogName);

        // xdg-open hands the file to the desktop's default handler; the process is started and not
        // awaited.
        _ = new System.Diagnostics.Process() { StartInfo = { FileName = "xdg-open", ArgumentList = { sLogPath } } }.Start();
    }

    private void Timer_Tick()
    {
        if (ServiceListSelected == null)
        {
            return;
        }

        // Skips ChgState, and its icon reload, on every tick where the state is unchanged.
        if (m_hService[ServiceListSelected.key.ToString()].IsRunning() == m_bRunning)
        {
            return;
        }

        m_bRunning = m_hService[ServiceListSelected.key.ToString()].IsRunning();

        ChgState();
    }
}

/// <summary>
/// Wraps one entry of the list; the ES_AIServer name stands for three units that are checked and
/// controlled together.
/// </summary>
internal class ESService
{
    internal string Name { get; set; }

    internal string DisplayName { get; set; }

    internal string LogName { get; set; }

    /// <summary>
    /// Any exception counts as not running, so a failed query shows the service as stopped.
    /// </summary>
    internal bool IsRunning()
    {
        try
        {
            if (Name == "ES_AIServer")
            {
                // Running only if all three report running; && stops querying at the first false.
                return Service.CheckServiceRunning("ES_AIServer") && Service.CheckServiceRunning("ES_AIMsgServer") && Service.CheckServiceRunning("ES_nginx");
            }
            return Service.CheckServiceRunning(Name);
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal bool IsExisting()
    {
        try
        {
            if (Name == "ES_AIServer")
            {
                // Listed only if all three units exist.
                return Service.CheckServiceExists("ES_AIServer") && Service.CheckServiceExists("ES_AIMsgServer") && Service.CheckServiceExists("ES_nginx");
            }
            return Service.CheckServiceExists(Name);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike the queries, the control methods do not catch, so exceptions reach the view model's
    /// catch block.
    /// </summary>
    internal bool Start()
    {
        if (Name == "ES_AIServer")
        {
            return Service.Start("ES_AIServer", true) && Service.Start("ES_AIMsgServer", true) && Service.Start("ES_nginx", true);
        }

        return Service.Start(Name, true);
    }

    internal bool ReStart()
    {
        if (Name == "ES_AIServer")
        {
            return Service.Restart("ES_AIServer") && Service.Restart("ES_AIMsgServer") && Service.Restart("ES_nginx");
        }

        return Service.Restart(Name);
    }

    internal bool Stop()
    {
        if (Name == "ES_AIServer")
        {
            // Because of short-circuiting, a failed stop of an earlier unit leaves the later units
            // untouched.
            return Service.Stop("ES_AIServer") && Service.Stop("ES_AIMsgServer") && Service.Stop("ES_nginx");
        }

        return Service.Stop(Name);
    }
}
