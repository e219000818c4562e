/*
 * Dialog window that restores an application's database from a backup. It creates its own
 * RestoreViewModel and passes the checkbox, text-box and grid pop-up events on to it.
 * ShowAndReturn fills the labels and title, initialises the view model for the given application,
 * then waits for the modal dialog to close. A confirm message handled in DoOperate starts the
 * restore only when the user answers Yes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CLDBCommon;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views;

public partial class frm_Restore : frm_Base
{
    public frm_Restore(){InitializeComponent();
        this.DataContext = new RestoreViewModel();
        // The grid reference and its pop-up handlers are attached once the window has loaded. From
        // then on the view model can work with the grid directly.
        this.Loaded += delegate {
            ((RestoreViewModel)this.DataContext).grd = grd;
            grd.AddHandler(UC_DataGrid.PopUpButtonClickEvent, grd_PopUpButtonClickHandler);
            grd.AddHandler(UC_DataGrid.PopClearButtonClickEvent, grd_PopClearButtonClickHandler);
        };
    }

    public async Task<DialogResult> ShowAndReturn(Avalonia.Controls.Window owner, int appId, string appName)
    {
        this.lblBackUp.Text = ResourceControl.GetErrMsg(ResourceControl.LoadResString("R44466", "恢复操作将会覆盖 @ 数据库中的全部数据，为防止后悔，建议您先把当前数据做一下备份"), appName);
        this.lblRestore.Text = ResourceControl.GetErrMsg(ResourceControl.LoadResString("R44467", "请选择要恢复的数据库 @ 备份文件"), appName);
        // The title's resource key is "R" followed by Tag, so Tag must be set before this call.
        this.Title = ResourceControl.LoadResString("R" + this.Tag.ToString()) + " - " + appName;
        ((RestoreViewModel)this.DataContext).Init(appId, appName);
        // Control returns only after the dialog closes, so DialogResult holds the user's final
        // choice.
        await base.ShowDialog(owner);
        return this.DialogResult;
    }

    /// <summary>
    /// IsChecked is nullable, and reading Value expects the box never to be in the indeterminate
    /// state.
    /// </summary>
    private void OnBackupDBCheckedChanged(object sender, RoutedEventArgs e)
    {
        ((RestoreViewModel)this.DataContext).BackupDBCheckedChanged(((CheckBox)sender).IsChecked.Value);
    }

    private void OnBackUpFileCheckedChanged(object sender, RoutedEventArgs e)
    {
        ((RestoreViewModel)this.DataContext).BackUpFileCheckedChanged(((CheckBox)sender).IsChecked.Value);
    }

    private void OnRestoreFileCheckedChanged(object sender, RoutedEventArgs e)
    {
        ((RestoreViewModel)this.DataContext).RestoreFileCheckedChanged(((CheckBox)sender).IsChecked.Value);
    }

    private void OnDBPathTextChanged(object sender, RoutedEventArgs e)
    {
        ((RestoreViewModel)this.DataContext).DBPathTextChanged();
    }

    private void grd_PopUpButtonClickHandler(object sender, PopUpButtonClickEventArgs e)
    {
        ((RestoreViewModel)this.DataContext).PopUp(e.r, e.c);
    }

    private void grd_PopClearButtonClickHandler(object sender, PopClearButtonClickEventArgs e)
    {
    }

    protected override async void DoOperate(WinMessage m)
    {
        try
        {
            // Runs as async void, so the catch below is what surfaces failures as an error message
            // box.
            if (m == null) return;
            if (m.Command == CESEnum_WinMessageCommand.ConfirmMessage)
            {
                // Any answer other than Yes ends here without restoring.
                if (await ShowConfirmMessage(((MessageInfo)m.Data).Text, ((MessageInfo)m.Data).Title, ((MessageInfo)m.Data).ButtonType, ((MessageInfo)m.Data).IconType) != MsBox.Avalonia.Enums.ButtonResult.Yes)
                    return;
                        ((RestoreViewModel)this.DataContext).RestoreNFS();
            }
        }
        catch (Exception ex)
        {
            await ShowErrorMessage(ex.Message);
        }
    }
}
