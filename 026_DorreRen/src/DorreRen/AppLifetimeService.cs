/*
 * Implements the application's shutdown service, used through App.LifetimeService. It first asks
 * the desktop lifetime to close, then flushes console output and runs a collection. It also
 * schedules a forced kill of the process 200 ms later in case the graceful close does not end it.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using BradeTix.Public;

namespace DorreRen
{
    public class AppLifetimeService : IAppLifetimeService
    {
        public void Shutdown()
        {
            // 优先优雅关闭
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Only applies when the app runs under the classic desktop lifetime; otherwise the
                // graceful step is skipped.
                desktop.Shutdown();
            }
            // 排空控制台缓冲，减少“winpty-agent stopped”噪音
            Console.Out.Flush();
            Console.Error.Flush();

            // 释放可能被 Avalonia 钩住/锁住的资源
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // 200 毫秒后兜底强杀（某些平台上优雅关闭被拦截）
            Task.Delay(200).ContinueWith(_ =>
            {
                Console.WriteLine("Force kill process...");
                Process.GetCurrentProcess().Kill();
            });
        }
    }
}
