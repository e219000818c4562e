/*
 * Modal dialog that gives its grid to a DeptOrderViewModel, initialises it for one department id
 * and calls SetUpDownEnabled on each grid selection change.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views;

public partial class frm_DeptOrder : frm_Base
{
    public frm_DeptOrder()
    {
        InitializeComponent();

        DataContext = new DorreRen.ViewModels.DeptOrderViewModel();

        // The grid wiring waits for Loaded, and Bubble routing lets the window catch
        // SelectionChangedEvent raised inside grd.
        this.Loaded += (s, e) =>
        {
            this.uoSearch.Grid = this.grd;
            this.grd.AddHandler(UC_DataGrid.SelectionChangedEvent, grd_SelectionChangedHandler, RoutingStrategies.Bubble);
        };
    }

    public async Task<DialogResult> ShowAndReturn(Window owner, int deptId)
    {
        ((ViewModels.DeptOrderViewModel)DataContext!).grd = grd;

        // If Init rejects the department id, the window is never shown and Cancel is returned.
        if ((!((ViewModels.DeptOrderViewModel)DataContext!).Init(deptId)))
        {
            return DialogResult.Cancel;
        }

        await ShowDialog(owner);

        // DialogResult is read only after the awaited ShowDialog completes, when the window has
        // closed.
        return DialogResult;
    }

    private void grd_SelectionChangedHandler(object sender, SelectionChangedEventArgs e)
    {
        ((ViewModels.DeptOrderViewModel)this.DataContext!).SetUpDownEnabled();
    }

    protected override async void DoOperate(WinMessage winMessage)
    {
    }
}
