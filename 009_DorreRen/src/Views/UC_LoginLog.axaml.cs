/*
 * Connects a login-log view to its view model: the constructor creates the view model, and once
 * loaded hands it the grid and pager and listens for page changes. Showing the control through
 * Visible calls Init, and selection handlers forward app and date changes to the view model.
 */
using System;
using DorreRen.Models;
using DorreRen.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DorreRen.Views;

public partial class UC_LoginLog : UserControl
{
    public UC_LoginLog()
    {
        InitializeComponent();
        DataContext = new LoginLogViewModel();
        // The grid and pager reach the view model only after the control has loaded.
        Loaded += (s, e) =>
        {
            ((LoginLogViewModel)DataContext).grd = grd;
            ((LoginLogViewModel)DataContext).pgGrid = pgGrid;
            pgGrid.AddHandler(UC_Page.PageIndexChangedEvent, pgGrid_PageIndexChangedHandler, RoutingStrategies.Bubble);
        };
    }

    public bool Visible
    {
        set
        {
            IsVisible = value;
            // Init runs each time true is assigned, even if already visible.
            if (value)
            {
                ((LoginLogViewModel)DataContext).Init();
            }
        }
    }

    private void pgGrid_PageIndexChangedHandler(object? sender, RoutedEventArgs e)
    {
        ((LoginLogViewModel)DataContext).PageIndexChanged();
    }

    private void OnAppChanged(object sender, SelectionChangedEventArgs e)
    {
        ((LoginLogViewModel)DataContext).AppChanged((ComboBoxKeyValue)((ComboBox)sender).SelectedItem);
    }

    private void OnStartDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores cleared selections and dates equal to the current StartDate; otherwise reloads
        // from page 1.
        if (e.AddedItems.Count == 0 || (DateTime)e.AddedItems[0] == ((LoginLogViewModel)DataContext).StartDate) return;
        ((LoginLogViewModel)DataContext).ShowGrid(1);
    }
    
    private void OnEndDateChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count == 0 || (DateTime)e.AddedItems[0] == ((LoginLogViewModel)DataContext).EndDate) return;
        ((LoginLogViewModel)DataContext).ShowGrid(1);
    }
}
