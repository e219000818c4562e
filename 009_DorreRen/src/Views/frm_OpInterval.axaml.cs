/*
 * Modal dialog backed by its own OpIntervalViewModel. Callers open it through ShowAndReturn, which
 * wires the grid into the view model before the window appears.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.ViewModels;
using System;
using System.Threading.Tasks;
using DorreRen.Public;

namespace DorreRen.Views;

public partial class frm_OpInterval : frm_Base
{
    public frm_OpInterval()
    {
        InitializeComponent();
        this.DataContext = new OpIntervalViewModel();
        this.Loaded += (s, e) =>
        {
        }
;
    }

    /// <summary>
    /// The grid is assigned before Init, so Init already has it. The method then waits until the
    /// modal window closes and returns the DialogResult left on the form.
    /// </summary>
    public async Task<DialogResult> ShowAndReturn(Window owner)
    {
        ((OpIntervalViewModel)(this.DataContext)).grd = this.grd;
        ((OpIntervalViewModel)(this.DataContext)).Init();
        await base.ShowDialog(owner);
        return DialogResult;
    }
    #region 私有方法
    protected override async void DoOperate(WinMessage winMessage)
    {

    }
    #endregion
}
