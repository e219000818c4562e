/*
 * A modal dialog built around a tree, two grids and a search control, with all logic delegated to
 * a SelTmpViewModel. ShowAndReturn subscribes to the controls' routed events, hands the controls
 * to the view model, runs Init with the return field names and database name, then shows the
 * window. Each handler forwards its event data to the matching view model method.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using DorreRen.ViewModels;
using DorreRen.Messenger;
using System.Threading.Tasks;
using System;
using DorreRen.Public;
using DorreRen.Models;
using Avalonia.Interactivity;

namespace DorreRen.Views;
public partial class frm_SelTmp : frm_Base
{
    public frm_SelTmp() : base()
    {
        InitializeComponent(true, true);

        // ShowAndReturn and every handler cast DataContext to SelTmpViewModel, so it must keep
        // this type.
        DataContext = new SelTmpViewModel();

        Loaded += (s, e) =>
        {
        };
    }

    /// <param name="rtIds">返回的主键字段</param>
    /// <param name="rtNames">返回的名称字段</param>
    /// <param name="db">数据库名称</param>
    public async Task<DialogResult> ShowAndReturn(Window owner, string rtIds, string rtNames, string db)
    {
        tv.AddHandler(UC_TreeView.SelectionChangedEvent, tv_SelectionChangedHandler);
        grd.AddHandler(UC_DataGrid.CheckedChangeEvent, grd_CheckedChangeHandler);
        grd.AddHandler(UC_DataGrid.HeaderCheckedChangeEvent, grd_HeaderCheckedChangeHandler);
        grdSelect.AddHandler(UC_DataGrid.DataGridCellClickEvent, grdSelect_CellClickHandler);

        ((SelTmpViewModel)DataContext).grd = grd;
        ((SelTmpViewModel)DataContext).grdSelect = grdSelect;
        ((SelTmpViewModel)DataContext).tv = tv;
        ((SelTmpViewModel)DataContext).uoSearch = uoSearch;
        ((SelTmpViewModel)DataContext).Init(rtIds, rtNames, db);

        // Awaiting ShowDialog resumes only after the window closes, so the DialogResult returned
        // next is whatever was set while it was open.
        await this.ShowDialog(owner);

        return DialogResult;
    }

    /// <summary>
    /// Uses only the first added item, cast to TreeNode, and passes its Key to the view model.
    /// </summary>
    private void tv_SelectionChangedHandler(object sender, SelectionChangedEventArgs e)
    {
        ((SelTmpViewModel)DataContext).TvSelectionChanged(((TreeNode)e.AddedItems[0]).Key);
    }

    private void grd_CheckedChangeHandler(object? sender, CheckedChangeEventArgs e)
    {
        ((SelTmpViewModel)DataContext).Grd_CheckedChange(e.r, e.c);
    }

    private void grd_HeaderCheckedChangeHandler(object? sender, HeaderCheckedChangeEventArgs e)
    {
        ((SelTmpViewModel)DataContext).Grd_HeaderCheckedChange(e.c, e.isChecked);
    }

    private void grdSelect_CellClickHandler(object? sender, DataGridCellClickEventArgs e)
    {
        ((SelTmpViewModel)DataContext).GrdSelect_CellClick(e.r, e.c);
    }

    protected override async void DoOperate(WinMessage winMessage)
    {

    }
}
