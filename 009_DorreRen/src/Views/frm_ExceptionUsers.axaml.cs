/*
 * Runs a modal window for editing exception users in a grid, with its data held by an
 * ExceptionUsersViewModel. The caller gets the window's DialogResult once it closes. A row's
 * pop-up button opens a user picker and writes the chosen names and ids into columns 2 and 3, and
 * its clear button empties both.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using Semi.Avalonia;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views;

public partial class frm_ExceptionUsers : DorreRen.Views.frm_Base
{
    public frm_ExceptionUsers()
    {
        InitializeComponent();
        DataContext = new ExceptionUsersViewModel();
        //绑定Grid的事件
        Loaded += (s, e) =>
        {
            // Grid event handlers are attached only after the window has loaded.
            grd.AddHandler(UC_DataGrid.PopUpButtonClickEvent, grd_PopUpButtonClickHandler);
            grd.AddHandler(UC_DataGrid.PopClearButtonClickEvent, grd_PopClearButtonClickHandler);
        };
    }
    public async Task<DialogResult> ShowAndReturn(Window owner,string exceptionUsers)
    {
        ((ExceptionUsersViewModel)DataContext!).grd = grd;
        ((ExceptionUsersViewModel)DataContext!).uoSearch = uoSearch;
        ((ExceptionUsersViewModel)DataContext!).Init(exceptionUsers);
        // DialogResult is read only after the modal window closes.
        await this.ShowDialog(owner);
        return DialogResult;
    }

    private async void grd_PopUpButtonClickHandler(object? sender, PopUpButtonClickEventArgs e)
    {
        var oldNames = grd.GetValText(grd.CurrentRowIndex, 2);
        var oldIds = grd.GetValText(grd.CurrentRowIndex, 3);
        var f=new frm_UserSel();
        // The row's column 5 text and its current ids from column 3 go to the picker.
        await f.ShowAndReturn(this, grd.GetValText(grd.CurrentRowIndex, 5), "", oldIds);
        // A result other than OK leaves the row unchanged.
        if (f.DialogResult == DialogResult.OK)
        {
            grd.SetVal(grd.CurrentRowIndex, 2, ((UserSelViewModel)f.DataContext!).UserNames);
            grd.SetVal(grd.CurrentRowIndex, 3, ((UserSelViewModel)f.DataContext!).UserIds);
        }
    }

    private void grd_PopClearButtonClickHandler(object? sender, PopClearButtonClickEventArgs e)
    {
        // Clears the row given by the event, not CurrentRowIndex.
        grd.SetVal(e.r, 2, "");
        grd.SetVal(e.r, 3, "");
    }

    protected override async void DoOperate(WinMessage m)
    {

    }

}
