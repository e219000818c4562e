/*
 * A hosted service ties session housekeeping to host lifetime events. StartAsync only registers
 * callbacks; the work happens when the application has started, is stopping and has stopped. On
 * start it begins a five-second timer that touches the web cache and purges stale saved session
 * files. On stopping it purges again and calls LogOff with null, and on stop it ends the timer.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;
using MiviBex.BLL;
using MiviBex.Common;
using MiviBex.Model;

public class AppLifetime : IHostedService, IDisposable
{
    private readonly IHostApplicationLifetime _lifetime;
    private Timer t;
    public AppLifetime(IHostApplicationLifetime lifetime) { _lifetime = lifetime; }

    public void Dispose() { t?.Dispose(); }

    void StartSessionMonitor()
    {
        // The timer fires immediately and then every 5 seconds; the looked-up value is discarded,
        // only the periodic access matters.
        t = new Timer((state) => CacheHelper.WebCache.Inner.Get("_"), null, TimeSpan.Zero, TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// 清除10天未访问的踢下线记录
    /// </summary>
    internal static void ClearTempSession()
    {
        // Each entry is read as an encrypted JSON ES_SesLogModel; an entry last accessed 11 days
        // ago gives a time 10 days later that is still in the past, so it is logged off and
        // deleted.
        string d = AppDomain.CurrentDomain.BaseDirectory + "UpFiles/Temp/";
        if (!Directory.Exists(d)) FileHelper.CreateDirectory(d);
        string[] fs = Directory.GetFileSystemEntries(d);
        foreach (var item in fs)
        {
            if (File.GetLastAccessTime(item).AddDays(10) < DateTime.Now)
            {
                ES_SesLogModel tmp = ConvertHelper.ToJsonObj<ES_SesLogModel>(
                    EncryptHelper.DecryptMessage(FileHelper.ReadFile(item)));
                // A file that decodes to null is still deleted, just without a log-off.
                if (tmp != null) ES_SesLogBLL.LogOff(tmp);
                FileHelper.DeleteFile(item);
            }
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _lifetime.ApplicationStarted.Register(OnStart);
        _lifetime.ApplicationStopping.Register(OnStopping);
        _lifetime.ApplicationStopped.Register(OnStop);
        return Task.CompletedTask;
    }

    public void OnStart()
    {
        StartSessionMonitor();
        ClearTempSession();
    }

    public void OnStopping()
    {
        ClearTempSession();
        // Runs after the purge, passing null instead of a specific session.
        ES_SesLogBLL.LogOff(null);
    }

    public void OnStop()
    {
        t?.Change(0, 0);
        // The null checks cover stopping before OnStart created the timer.
        t?.Dispose();
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
