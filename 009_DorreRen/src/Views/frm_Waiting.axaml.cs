/*
 * A modal waiting dialog. ShowAndReturn puts the given WaitingModel into this window's
 * WaitingViewModel and fills in a default localized message when none is set. It runs the view
 * model's timer while the dialog is open, then returns the dialog result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Public;
using System;
using System.Threading.Tasks;
using DorreRen.Models;
using DorreRen.Messenger;
using DorreRen.ViewModels;
using Avalonia.Threading;

namespace DorreRen.Views;

public partial class frm_Waiting : frm_Base
{
    #region 构造函数

    public frm_Waiting()
    {
        InitializeComponent();
        this.DataContext = new WaitingViewModel();
    }

    #endregion

    #region 公开方法

    /// <summary>
    /// 显示并返回
    /// </summary>
    public async Task<DialogResult> ShowAndReturn(Window owner, WaitingModel waiting)
    {
        (this.DataContext as WaitingViewModel).WaitingModel = waiting;
        // A null or empty Msg is replaced with the R52857 resource text, which is passed a
        // built-in default string.
        if (string.IsNullOrEmpty((this.DataContext as WaitingViewModel).WaitingModel.Msg))
        {
            (this.DataContext as WaitingViewModel).WaitingModel.Msg = ResourceControl.LoadResString("R52857","正在执行, 请稍后...");
        }
        (this.DataContext as WaitingViewModel).StartTimer();
        // Awaiting ShowDialog suspends here until the window closes, so StopTimer runs only after
        // the dialog is dismissed.
        await this.ShowDialog(owner);
        (this.DataContext as WaitingViewModel).StopTimer();
        return DialogResult;
    }

    #endregion

    #region 重载方法

    protected override void DoOperate(WinMessage winMessage)
    {
        
    }

    #endregion
}
