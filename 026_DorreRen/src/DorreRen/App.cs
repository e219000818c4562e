/*
 * Avalonia application class that loads its XAML and, under the classic desktop lifetime, opens
 * frmSys_DBChoice as the main window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BradeTix.Public;


namespace DorreRen;

public class App : Application
{
    /// <summary>
    /// 全局应用生命周期服务（退出、重启等）
    /// </summary>
    public static IAppLifetimeService LifetimeService { get; } = new AppLifetimeService();
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new frmSys_DBChoice();
        }
        // The base method is called after MainWindow is assigned.
        base.OnFrameworkInitializationCompleted();
    }
}
