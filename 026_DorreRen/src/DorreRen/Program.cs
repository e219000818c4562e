/*
 * Entry point that picks one of two modes from the command line. If a quiet switch is present, it
 * attaches to the parent console, runs the view model's RunQuiet with no window, and returns its
 * exit code. Otherwise it starts the Avalonia desktop app, opening a new console first when
 * running on Windows under a debugger. modMain holds the quiet flag and a message sink that the
 * installer engine calls through modInitDBFunc.showMsg.
 */
using Avalonia;
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using DorreRen.ViewModels;
using BradeTix.Public;

namespace DorreRen;

class Program
{
    /// <summary>
    /// Creates a new console window for this process.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern bool AllocConsole();

    // 目标父进程的常量信息
    const int cstAttachParentProcess = -1;
    // 附加父进程控制台的信息
    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int dwProcessId);

    [STAThread]
    public static int Main(string[] args)
    {
        // The installer engine (Core) reports its progress through this program's modMain.
        modInitDBFunc.showMsg = modMain.showMsg;
        // The quiet check comes before any UI setup, so a quiet run never builds the Avalonia app.
        if (modMain.IsQuietArgs(args))
        {
            modMain.QuietMode = true;
            // QuietMode is set before attaching, so showMsg already prints to the attached
            // console.
            AttachConsoleForQuiet_();
            return modMain.RunQuietUninstall();
        }

        // 在Windows操作系统上并且是调试状态时，弹出控台窗口
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && Debugger.IsAttached)
        {
            AllocConsole();
        }
        // This call blocks until the desktop lifetime ends; Main then returns 0.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
        return 0;
    }

    private static void AttachConsoleForQuiet_()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }

        try
        {
            // -1 tells AttachConsole to use the console of the parent process, so output appears
            // in the terminal that launched the program.
            AttachConsole(cstAttachParentProcess);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
        }
    }


    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

internal static class modMain
{
    public static bool QuietMode;

    /// <summary>
    /// Accepts "quiet" or "q" in any case, after trimming and removing all leading '/' and '-'. For
    /// example, "/Q", "--quiet" and " -q " match, but "quietly" does not.
    /// </summary>
    public static bool IsQuietArgs(string[] args)
    {
        if (args is null)
        {
            return false;
        }

        for (var i = 0; i < args.Length; i++)
        {
            // Null or empty arguments are skipped, not treated as a mismatch.
            if (string.IsNullOrEmpty(args[i]))
            {
                continue;
            }

            var s = args[i].Trim().TrimStart('/', '-');
            if (string.Equals(s, "quiet", StringComparison.OrdinalIgnoreCase)
                || string.Equals(s, "q", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Any exception from creating the model or from RunQuiet becomes a message plus exit code 1.
    /// </summary>
    public static int RunQuietUninstall()
    {
        try
        {
            var model = new frmSys_DBChoiceViewModel();
            return model.RunQuiet();
        }
        catch (Exception ex)
        {
            showMsg(ResourceControl.LoadResString(39734, "错误：") + ex.Message);
            return 1;
        }
    }

    public static void showMsg(string msg)
    {
        // Outside quiet mode, messages are dropped.
        if (QuietMode)
        {
            Console.WriteLine(msg);
        }
    }
}
