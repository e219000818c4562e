/*
 * Entry point that parses the command line once. A quiet run goes to the console-only runner and
 * its exit code becomes the process result. Otherwise the options are stored for App and the
 * Avalonia desktop lifetime is started, and the program returns 0 when that lifetime ends.
 */
using Avalonia;
using Avalonia.Media;
using DorreRen.Public;
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace DorreRen
{
    class Program
    {
        /// <summary>控制台分配；仅在 Windows 上挂了调试器时显示控制台窗口。</summary>
        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        [STAThread]
        public static int Main(string[] args)
        {
            // The installer engine (Core) reports its progress through this program's modMain.
            modInitDBFunc.showMsg = modMain.showMsg;
            // Parsing happens before any UI exists, so the quiet branch never starts Avalonia.
            var opt = CmdLineOptions.Parse(args);
            if (opt.Quiet)
            {
                return QuietRunner.Run(opt);
            }

            // ---- 只有真正挂了调试器时才拉起一个控制台，用于看日志 ----
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && System.Diagnostics.Debugger.IsAttached)
            {
                AllocConsole();
            }

            // This must be set before StartWithClassicDesktopLifetime, because App reads it in
            // OnFrameworkInitializationCompleted.
            App.StartupOptions = opt;
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            return 0;
        }

        public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }
}
