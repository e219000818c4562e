/*
 * Chooses between a command-line path and the desktop UI: a recognised first argument hands all
 * arguments to CliRegister.Run and exits, and anything else starts Avalonia with the classic
 * desktop lifetime.
 */
using Avalonia;
using OxyPlot.Avalonia;
using System;
using DorreRen.Public;

namespace DorreRen
{
    sealed class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // Leading '-' and '/' are stripped and case is ignored, so "--REG" and "/Help"
                // both match.
                string a0 = args[0].TrimStart('-', '/').ToLower();
                if (a0 == "register" || a0 == "reg" || a0 == "import" || a0 == "help" || a0 == "h")
                {
                    CliRegister.Run(args);
                    return;
                }
            }
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
        {
            OxyPlotModule.EnsureLoaded();
            return AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace();
        }
    }
}
