/*
 * Wires up the main window once it has loaded: it registers itself globally, asks the view model
 * to start its messaging, and hands the view model references to the tree, grid, pager and other
 * controls. It then attaches bubbling handlers for the custom buttons, grid, pager and tree, and
 * adds and selects a root tree node titled from the model. Further setup runs later through
 * AfterLoaded, which a one-second dispatcher timer calls, while the window stays disabled.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using VeltaTra;
using Avalonia.Threading;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.ViewModels;
namespace DorreRen.Views;


public partial class frm_Main : frm_Base
{
    /// <summary>
    /// 화면 구성시 VM을 다루기 위해 Loaded 이벤트를 이용함
    /// </summary>
    private void OnLoadedHandler(object? s, RoutedEventArgs e)
    {
        // Other code reaches this window through Global.MainWnd once Loaded has fired.
        Global.MainWnd = this;

        ((MainViewModel)DataContext).InitSendMsg();

        ((MainViewModel)DataContext).tv = tv;
        ((MainViewModel)DataContext).cm = cm;
        ((MainViewModel)DataContext).mnuTreeAction = mnuTreeAction;
        ((MainViewModel)DataContext).grd = grd;
        ((MainViewModel)DataContext).pgGrid = pgGrid;
        ((MainViewModel)DataContext).uoSearch = uoSearch;
        ((MainViewModel)DataContext).uoLoginStats = uoLoginStats;
        ((MainViewModel)DataContext).uoLoginLog = uoLoginLog;
        // Bubble routing lets a ButtonClickEvent raised inside each UC_ImageButton travel up to
        // that button, where the handler catches it.
        btnReg.AddHandler(UC_ImageButton.ButtonClickEvent, btnReg_ButtonClickHandler, RoutingStrategies.Bubble);
        btnNew.AddHandler(UC_ImageButton.ButtonClickEvent, btnNew_ButtonClickHandler, RoutingStrategies.Bubble);
        btnProp.AddHandler(UC_ImageButton.ButtonClickEvent, btnProp_ButtonClickHandler, RoutingStrategies.Bubble);
        btnDel.AddHandler(UC_ImageButton.ButtonClickEvent, btnDel_ButtonClickHandler, RoutingStrategies.Bubble);
        btnSearch.AddHandler(UC_ImageButton.ButtonClickEvent, btnSearch_ButtonClickHandler, RoutingStrategies.Bubble);
        btnHelp.AddHandler(UC_ImageButton.ButtonClickEvent, btnHelp_ButtonClickHandler, RoutingStrategies.Bubble);
        btnSendAgain.AddHandler(UC_ImageButton.ButtonClickEvent, btnSendAgain_ButtonClickHandler, RoutingStrategies.Bubble);
        btnNewUser.AddHandler(UC_ImageButton.ButtonClickEvent, btnNewUser_ButtonClickHandler, RoutingStrategies.Bubble);
        btnUserProp.AddHandler(UC_ImageButton.ButtonClickEvent, btnUserProp_ButtonClickHandler, RoutingStrategies.Bubble);
        btnUserDel.AddHandler(UC_ImageButton.ButtonClickEvent, btnUserDel_ButtonClickHandler, RoutingStrategies.Bubble);
        btnOpen.AddHandler(UC_ImageButton.ButtonClickEvent, btnOpen_ButtonClickHandler, RoutingStrategies.Bubble);
        grd.AddHandler(UC_DataGrid.SelectionChangedEvent, grd_SelectionChangedHandler, RoutingStrategies.Bubble);
        grd.AddHandler(UC_DataGrid.PopUpButtonClickEvent, grd_PopUpButtonClickHandler, RoutingStrategies.Bubble);
        grd.AddHandler(UC_DataGrid.PopClearButtonClickEvent, grd_PopClearButtonClickHandler, RoutingStrategies.Bubble);
        grd.AddHandler(UC_DataGrid.CheckedChangeEvent, grd_CheckedChangeHandler, RoutingStrategies.Bubble);
        grd.AddHandler(UC_DataGrid.HeaderCheckedChangeEvent, grd_HeaderCheckedChangeHandler, RoutingStrategies.Bubble);
        grd.AddHandler(UC_DataGrid.TappedEvent, grd_TappedHandler, RoutingStrategies.Bubble);
        pgGrid.AddHandler(UC_Page.PageIndexChangedEvent, pgGrid_PageIndexChangedHandler, RoutingStrategies.Bubble);
        tv.AddHandler(UC_TreeView.SelectionChangedEvent, tv_SelectionChangedHandler, RoutingStrategies.Bubble);

        // The tree handler is attached on the line above, so selecting this root node next can
        // already reach tv_SelectionChangedHandler if the tree raises its event on assignment.
        TreeNode root = tv.AddNode(TvNodeKey.NodeKey(1), ((MainViewModel)DataContext).MainModel.WinTitle, "", "root");
        tv.SelectedItem = root;

        // The null check keeps a repeated Loaded event from creating a second timer.
        if (Timer == null)
        {
            Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1), IsEnabled = false };
            // The timer ticks every second until it is stopped, and AfterLoaded runs on each tick.
            Timer.Tick += (d, i) =>
            {
                AfterLoaded();
            };
            Timer.Start();
        }
        // The window takes no input from this point, and nothing in this method turns it back on.
        IsEnabled = false;
    }
    /// <summary>
    /// Its signature fits a Tick subscription and it does the same work as the lambda above.
    /// </summary>
    void OnTimerHandler(object s, EventArgs e)
    {
        AfterLoaded();
    }
} // class
