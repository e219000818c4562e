/*
 * Starts the desktop app and offers a way to end the process. Once the framework is ready, the
 * command-line arguments are parsed into a version string, an upgrade number and app names, and
 * these build the main packing window. The shared lifetime service first asks the desktop lifetime
 * to shut down, then kills the process after a short delay.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using DorreRen;

namespace DorreRen;

public partial class App : Application
{
    public static IAppLifetimeService LifetimeService { get; } = new AppLifetimeService();
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window; under any other lifetime no window
        // is created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // 获取命令行参数
            string[] args = desktop.Args;
            string sVersion = "";
            int iUpg = 0;
            string sAppNames = "";
            CommandLine.ParseArgs(args, ref sVersion, ref iUpg, ref sAppNames);
            Console.WriteLine("args.Length=" + args.Length + ",sVersion=" + sVersion + ",iUpg=" + iUpg + "----------------");

            desktop.MainWindow = new DorreRen.frmSys_PackDB(sVersion, iUpg, sAppNames);
        }

        base.OnFrameworkInitializationCompleted();
    }
}

public class AppLifetimeService : IAppLifetimeService
{
    public void Shutdown()
    {
        // 先请求正常退出
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime classic)
        {
            classic.Shutdown();
        }
        Console.Out.Flush();
        Console.Error.Flush();
        GC.Collect();
        GC.WaitForPendingFinalizers();

        // 给正常退出 200 毫秒的时间
        Task.Delay(200).ContinueWith(_ =>
        {
            // 如果还在跑，就强制退出
            Console.WriteLine("Force kill process...");
            // The kill is scheduled without checking whether shutdown finished, so the process is
            // ended 200 ms later if it is still running.
            Process.GetCurrentProcess().Kill();
        });
    }
}
