using Avalonia;
using System;
using System.Runtime.InteropServices;
using Console = System.Console;
using Avalonia.Controls.ApplicationLifetimes;
using DorreRen;
using System.Diagnostics;
using System.Threading;
using WinViewModel = DorreRen.ViewModels.frmSys_PackDBViewModel;

namespace DorreRen;

/// <summary>
/// Two entry paths: quiet switches run the upgrade headless and exit with a code, otherwise the
/// Avalonia window starts.
/// </summary>
class Program
{
    [DllImport("kernel32.dll")]
    static extern bool AllocConsole(); // 手动激活控制台窗口

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // The installer engine (Core) reports its progress through this program's modMain.
        modInitDBFunc.showMsg = modMain.showMsg;
        // 静默模式：不弹 GUI，直接执行并退出
        if (CommandLine.IsQuietMode(args))
        {
            // The exit code from RunSilentMode becomes the process exit code, so scripts can
            // branch on 0, 1 or 2.
            Environment.Exit(RunSilentMode(args));
            return;
        }

        // 仅调试模式显示控制台
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    && System.Diagnostics.Debugger.IsAttached)
        {
            // A console is attached only when a debugger runs on Windows, so debug output is
            // visible there.
            AllocConsole(); // 只在 Windows + Debug 下显示控制台
        }
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// 静默模式执行 - 用于 CI/CD 或自动化脚本
    /// </summary>
    /// <returns>0 成功, 1 失败, 2 需要重启</returns>
    static int RunSilentMode(string[] args)
    {
        string sVersion = "";
        int iUpg = 0;
        string sAppNames = "";

        // Any exception, including one from parsing, is logged and mapped to exit code 1 rather
        // than escaping Main.
        try
        {
            // Set before parsing and running so all later output goes through the quiet path.
            SilentConsole.SetQuiet(true);
            CommandLine.ParseArgs(args, ref sVersion, ref iUpg, ref sAppNames);

            // A null window tells the view model it has no UI to drive.
            var vm = new WinViewModel(sVersion, iUpg, sAppNames, null);
            return vm.RunSilent();
        }
        catch (Exception ex)
        {
            SilentConsole.WriteError(ex.ToString());
            return 1;
        }
    }
    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
