/*
 * Delays login until the main window has loaded, and forwards toolbar, grid, page and tree events
 * to a MainViewModel. The constructor sets that view model as DataContext, and each forwarding
 * handler casts DataContext back to MainViewModel, so the two must stay in step. On load, the
 * window is disabled and a 500 ms DispatcherTimer is started. Its first tick re-enables the
 * window, stops the timer, locks the size and calls Login. The Timer field is the state that the
 * Loaded handler and AfterLoaded share.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Layout;
using Avalonia.Labs.Gif;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Input;
using DorreRen.Public;
using DorreRen.ViewModels;
using DorreRen.Models;

namespace DorreRen.Views;

public partial class frm_Main : frm_Base
{
    /// <summary>
    /// Stays null until a load handler creates it, and the null check in the Loaded lambda relies
    /// on that to avoid starting a second timer.
    /// </summary>
    private DispatcherTimer Timer = null!;

    public frm_Main()
    {
        InitializeComponent();

        // This is set in the constructor, before any event can fire, so the casts in the handlers
        // below find a MainViewModel; assigning a DataContext of any other type would make them
        // throw InvalidCastException.
        DataContext = new ViewModels.MainViewModel();
        Loaded += (s, e) =>
        {
            // OnLoadedHandler (wired in the XAML, so it runs first) has already started the timer
            // that logs in; a second timer would open the login twice.
            if (Timer != null) return;
            // Disabled so the user cannot act during the 500 ms wait before login runs.
            this.IsEnabled = false;

            Timer = new DispatcherTimer();
            Timer.Interval = TimeSpan.FromMilliseconds(500);
            Timer.Tick += (s1, e1) => AfterLoaded();
            Timer.IsEnabled = true;
        };
    }

    private void AfterLoaded()
    {
        this.IsEnabled = true;
        // Stopping the timer on its first tick makes Login run once; left enabled, AfterLoaded
        // would call Login again every 500 ms.
        Timer.IsEnabled = false;
        this.CanResize = false;

        Login();
    }

    #region Toolbar
    private void btnReg_ButtonClickHandler(object? sender, RoutedEventArgs e)
    {
        Regist();
    }

    private void btnNew_ButtonClickHandler(object? sender, RoutedEventArgs e)
    {
        ((MainViewModel)DataContext!).New();
    }

    private void btnProp_ButtonClickHandler(object? sender, RoutedEventArgs e)
    {
        ((MainViewModel)DataContext!).Prop();
    }

    private void btnDel_ButtonClickHandler(object? sender, RoutedEventArgs e)
    {
        OnDel(sender, e);
    }

    private void btnSearch_ButtonClickHandler(object? sender, RoutedEventArgs e)
    {
        OnSearch(sender, e);
    }

    private async void btnHelp_ButtonClickHandler(object? sender, RoutedEventArgs e)
    {
        PubHelper.ShowHelp();
    }

    private void btnSendAgain_ButtonClickHandler(object? sender, RoutedEventArgs e)
    {
        ((MainViewModel)DataContext!).SendAgain();
    }
    #endregion

    #region Tool Button
    private void btnNewUser_ButtonClickHandler(object? sender, RoutedEventArgs e)
    {
        ((MainViewModel)DataContext!).New();
    }

    private void btnUserProp_ButtonClickHandler(object? sender, RoutedEventArgs e)
    {
        ((MainViewModel)DataContext!).Prop();
    }

    private void btnUserDel_ButtonClickHandler(object? sender, RoutedEventArgs e)
    {
        OnDel(sender, e);
    }

    private void btnOpen_ButtonClickHandler(object? sender, RoutedEventArgs e)
    {
        ((MainViewModel)DataContext!).Open();
    }
    #endregion

    #region Page
    private void pgGrid_PageIndexChangedHandler(object? sender, RoutedEventArgs e)
    {
        ((MainViewModel)DataContext!).PageIndexChanged();
    }
    #endregion

    #region DataGrid Events
    private void grd_SelectionChangedHandler(object? sender, SelectionChangedEventArgs e)
    {
        ((MainViewModel)DataContext!).GrdSelectionChanged();
    }

    private void grd_PopUpButtonClickHandler(object sender, PopUpButtonClickEventArgs e) { }

    private void grd_PopClearButtonClickHandler(object sender, PopClearButtonClickEventArgs e) { }

    private void grd_CheckedChangeHandler(object sender, CheckedChangeEventArgs e) { }

    private void grd_HeaderCheckedChangeHandler(object sender, HeaderCheckedChangeEventArgs e) { }

    private void grd_TappedHandler(object? sender, TappedEventArgs e) { }
    #endregion

    private void tv_SelectionChangedHandler(object? sender, SelectionChangedEventArgs e)
    {
        // AddedItems is empty when the selection is only cleared, and reading index 0 would then
        // throw; the first added item is cast to TreeNode and its Key is treated as non-null.
        if (e.AddedItems.Count == 0) return;
        ((MainViewModel)DataContext!).TvSelectionChanged(((TreeNode)e.AddedItems[0]!).Key!);
    }

    private void NewAppClick(object? sender, RoutedEventArgs e)
    {
        ((MainViewModel)DataContext!).NewApp();
    }

    private void PropClick(object? sender, RoutedEventArgs e)
    {
        ((MainViewModel)DataContext!).Prop();
    }
}
