/*
 * Avalonia control that builds its own LoginStatsViewModel and passes visibility and selection
 * changes on to it.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.ViewModels;

namespace DorreRen.Views;
public partial class UC_LoginStats : UserControl
{
    public UC_LoginStats()
    {
        InitializeComponent();

        // The casts below assume DataContext stays a LoginStatsViewModel, so assigning another
        // type makes them throw InvalidCastException.
        DataContext = new LoginStatsViewModel();

        Loaded += delegate (object? sender, RoutedEventArgs e)
        {
        };
    }

    /// <summary>
    /// Write-only: sets the control's IsVisible first, then tells the view model the same value.
    /// </summary>
    public bool Visible
    {
        set
        {
            IsVisible = value;
            ((LoginStatsViewModel)DataContext).VisibleChanged(value);
        }
    }

    /// <summary>
    /// Passes on only the fact of a change; the event arguments are not used.
    /// </summary>
    private void OnAppChanged(object sender, SelectionChangedEventArgs e)
    {
        ((LoginStatsViewModel)DataContext).AppChanged();
    }

    private void OnCurrDateChanged(object sender, SelectionChangedEventArgs e)
    {
        ((LoginStatsViewModel)DataContext).CurrDateChange();
    }
}
