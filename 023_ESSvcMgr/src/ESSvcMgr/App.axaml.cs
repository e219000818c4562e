/*
 * Avalonia application class that loads its XAML. Under a classic desktop lifetime, it removes the
 * DataAnnotations validation plugins and then creates the main window with a new
 * MainWindowViewModel as its DataContext.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using System.Linq;
using ESSvcMgr.ViewModels;
using ESSvcMgr.Views;

namespace ESSvcMgr;
    public partial class App : Avalonia.Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // The plugins are removed before the window and its bindings are created, so those
                // bindings never use them.
                this.DisableAvaloniaDataAnnotationValidation();
                desktop.MainWindow = new MainWindow
            {
                    DataContext = new MainWindowViewModel()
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
