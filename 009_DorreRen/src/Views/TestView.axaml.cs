/*
 * Shows a TestViewModel-backed dialog: ShowAndReturn hands the grd1 and grd2 controls to the view
 * model, calls its Init, then shows the window modally and returns its DialogResult.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using DorreRen.Messenger;
using DorreRen.Public;
using System;
using System.Threading.Tasks;
using DorreRen.ViewModels;

namespace DorreRen.Views;

public partial class TestView : frm_Base
{
    #region 构造
    public TestView() : base()
    {
        InitializeComponent();
        // ShowAndReturn casts DataContext back to TestViewModel, so assigning another type here
        // would make that cast throw.
        this.DataContext = new TestViewModel();

        this.Loaded += (s, e) =>
        {

        };
    }
    #endregion

    #region 方法定义
    /// <summary>
    /// 显示并返回结果
    /// </summary>
    /// <param name="owner"></param>
    /// <returns></returns>
    public async Task<DialogResult> ShowAndReturn(Window owner)
    {
        ((TestViewModel)this.DataContext).grd1 = grd1;
        ((TestViewModel)this.DataContext).grd2 = grd2;
        ((TestViewModel)this.DataContext).Init();
        // Awaiting keeps the method suspended until the dialog closes, so the result read next is
        // the final one.
        await ShowDialog(owner);
        return this.DialogResult;
    }
    #endregion

    #region 信使消息

    protected override void DoOperate(WinMessage winMessage)
    {
    }
    #endregion

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }
}
