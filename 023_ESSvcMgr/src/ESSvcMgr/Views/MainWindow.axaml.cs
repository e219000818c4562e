/*
 * Main window code-behind that sets a MainWindowViewModel as its data context, loads resource
 * strings and initializes the view model once loaded, and forwards selection changes to it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ESSvcMgr.ViewModels;
using DorreRen;

namespace ESSvcMgr.Views;

public partial class MainWindow : Window {
    public MainWindow() {
        InitializeComponent();
        this.DataContext = new MainWindowViewModel();

        this.Loaded += delegate(object? s, RoutedEventArgs e) {
            // Resource strings are applied before the view model's Init runs, and both wait until
            // the window has loaded.
            ResourceControl.LoadResStrings(this);
            ((MainWindowViewModel)this.DataContext).Init();
        };
    }

    /// <summary>
    /// 服务器发生变化
    /// </summary>
    void OnServiceChanged(object? sender, SelectionChangedEventArgs e) {
        ((MainWindowViewModel)this.DataContext!).ServiceChanged();
    }
}
