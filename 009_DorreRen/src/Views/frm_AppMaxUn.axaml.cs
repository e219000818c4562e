/*
 * Shows a modal dialog whose view model is created here, given the grid control and initialized
 * once the window loads; callers await ShowAndReturn to get the DialogResult after the dialog
 * closes.
 */
using DorreRen.Messenger;
using DorreRen.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Threading.Tasks;
using DorreRen.Public;

namespace DorreRen.Views;

public partial class frm_AppMaxUn : frm_Base
{
    public frm_AppMaxUn()
    {
        InitializeComponent();

        DataContext = new AppMaxUnViewModel();

        // Deferred to Loaded so the view model receives the grid after the window has loaded.
        this.Loaded += delegate
        {
            (DataContext as AppMaxUnViewModel).grd = grd;

            (DataContext as AppMaxUnViewModel).Init();
        };
    }

    /// <summary>
    /// Hides the base method and reads DialogResult only after the dialog has closed.
    /// </summary>
    public new async Task<DialogResult> ShowAndReturn(Window owner)
    {
        await ShowDialog(owner);
        return DialogResult;
    }

    protected override async void DoOperate(WinMessage winMessage)
    {

    }
}
