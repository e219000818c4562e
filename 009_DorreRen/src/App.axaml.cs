/*
 * Starts the desktop UI once the framework is ready: XAML is loaded for the application, then,
 * only under the classic desktop lifetime, Avalonia's DataAnnotations binding validators are
 * removed and a frm_Main window is created with a new MainViewModel as its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using System.Linq;
using DorreRen.ViewModels;
using DorreRen.Views;

namespace DorreRen;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Runs before the window is built, so its bindings are created without DataAnnotations
            // validation.
            DisableAvaloniaDataAnnotationValidation();
            desktop.MainWindow = new frm_Main
            {
                DataContext = new MainViewModel(),
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry found
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }
}
