/*
 * Backup dialog window that creates its own BackUpViewModel and passes checkbox and path edits to
 * it. ShowAndReturn sets up the view model with an app id, shows the window modally and returns
 * its DialogResult once it closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views;

public partial class frm_BackUp : frm_Base
{
    public frm_BackUp()
    {
        InitializeComponent();
        // Every handler below casts DataContext to BackUpViewModel, so this view model type must
        // stay the data context.
        DataContext = new BackUpViewModel();
        Loaded += (s, e) =>
        {
        };
    }
    /// <summary>
    /// 显示窗口并返回操作结果
    /// </summary>
    /// <param name="owner">父窗口</param>
    /// <returns>操作结果</returns>
    public async Task<DialogResult> ShowAndReturn(Avalonia.Controls.Window owner,int appId)
    {
        (DataContext as BackUpViewModel).Init(appId);
        // Init runs before the dialog opens, and DialogResult is read only after the awaited
        // close.
        await ShowDialog(owner);
        return this.DialogResult;
    }

    /// <summary>
    /// IsChecked.Value needs the checkbox to be checked or unchecked, not in its null state.
    /// </summary>
    private void OnBackupDBCheckedChanged(object sender, RoutedEventArgs e)
    {
        (DataContext as BackUpViewModel).BackupDBCheckedChanged((sender as CheckBox).IsChecked.Value);
    }

    private void OnBackUpFileCheckedChanged(object sender, RoutedEventArgs e)
    {
        (DataContext as BackUpViewModel).BackUpFileCheckedChanged((sender as CheckBox).IsChecked.Value);
    }

    protected override async void DoOperate(WinMessage winMessage)
    {
    }

    private void OnDBPathTextChanged(object sender, RoutedEventArgs e)
    {
        (DataContext as BackUpViewModel).DBPathTextChanged();
    }
}
