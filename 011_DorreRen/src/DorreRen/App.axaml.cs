/*
 * Builds the main window once Avalonia is initialised. It uses the options Program.Main stored in
 * StartupOptions, or parses the desktop lifetime's own arguments, then passes the target path and
 * version to MainWindow.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using DorreRen.Public;

namespace DorreRen
{
    public partial class App : Application
    {
        /// <summary>
        /// 由 Program.Main 在启动前注入；null 时回退到默认值（等价于不带参数运行）
        /// </summary>
        public static CmdLineOptions? StartupOptions { get; set; }

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // 一次性解析启动参数，并把关键项传给 MainWindow
                string[] args = desktop.Args;
                // Main has already parsed the same arguments, so reusing them avoids parsing
                // twice.
                var opt = StartupOptions ?? CmdLineOptions.Parse(args);

                string sTargetPath = opt.TargetPath;
                string sVersion    = opt.Version;

                // A blank path is swapped for a fixed default so MainWindow always gets a
                // non-blank path; the version gets no such default.
                if (string.IsNullOrWhiteSpace(sTargetPath))
                {
                     sTargetPath =  @"/home/demo/Cynoren/ExcelServer2025";
                }

                Console.WriteLine("args.Length=" + args.Length + ",sTargetPath=" + sTargetPath + "----------------");

                desktop.MainWindow = new MainWindow(sTargetPath, sVersion);
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
