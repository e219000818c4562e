/*
 * Backs a modal window for creating a new app entry, where every handler reads and writes the same
 * AppNewViewModel held in DataContext. Messages routed to DoOperate either open a folder picker
 * that fills DBPath or open the department selection dialog, whose result is parsed back into the
 * view model. The icon is picked from a context flyout, either as one of seven bundled images or
 * as an image file chosen from disk. Database combo box changes are passed straight to the view
 * model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using DorreRen.Messenger;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;
using System;
using System.Threading.Tasks;

using Avalonia.Controls.ApplicationLifetimes;
using Avalonia;
using Avalonia.Input.Raw;
using Avalonia.Platform;

namespace DorreRen.Views;

public partial class frm_AppNew : frm_Base
{
    /// <summary>
    /// Every handler below casts DataContext to AppNewViewModel, so assigning a different
    /// DataContext type would make them throw.
    /// </summary>
    public frm_AppNew()
    {
        InitializeComponent();
        DataContext = new AppNewViewModel();
        Loaded += (s, e) =>
        {

        };
    }

    /// <summary>
    /// Awaits the modal dialog until it closes, then returns the DialogResult the window holds at
    /// that point.
    /// </summary>
    public async Task<DialogResult> ShowAndReturn(Window owner)
    {
        await ShowDialog(owner);
        return DialogResult;
    }

    /// <summary>
    /// Being async void, any exception here cannot reach the caller, so the catch turns it into an
    /// error message box.
    /// </summary>
    protected async override void DoOperate(WinMessage winMessage)
    {
        try
        {
            if (winMessage.Command == CESEnum_WinMessageCommand.OpenFolder)
            {
                // A cancelled picker can yield null, and that value is still written into DBPath.
                string? path = await PubHelper.OpenOneFolder(this);
                var mode = ((AppNewViewModel)DataContext).AppNewModel;
                mode.DBPath = path;
            }
            else if (winMessage.Command == CESEnum_WinMessageCommand.OpenForm)
            {
                // Both values are read from the message data by property name; only frm_DeptSel is
                // acted on, and any other form type is ignored.
                Type? winType = (Type?)PubHelper.GetPropertyValue(winMessage.Data, "frmTyp");
                object? frmData = PubHelper.GetPropertyValue(winMessage.Data, "frmData");
                if (winType == typeof(frm_DeptSel))
                {
                    DeptSel();
                }
            }
        }
        catch (Exception ex)
        {
            await ShowErrorMessage(ex.Message, "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
        }
    }

    private async void DeptSel()
    {
        try
        {
            string? deptStr = "";
            var frmDeptSel = new frm_DeptSel();
            // The current AppDeptIds are passed in so the dialog can start from the existing
            // selection.
            await frmDeptSel.ShowAndReturn(this, ((AppNewViewModel)DataContext).AppDeptIds, true, true);
            if (frmDeptSel.DialogResult == DialogResult.OK)
            {
                deptStr = frmDeptSel.Depts;
                var mode = (AppNewViewModel)DataContext;
                mode.Sync = frmDeptSel.Sync;
                // Sync is copied on OK even when the returned department string is blank.
                if (string.IsNullOrWhiteSpace(deptStr)) return;
                // The result is split on '|': field 0 holds ids and field 1 holds names, so
                // "1,2|Sales,HR|a|b" gives ids "1,2" and names "Sales,HR".
                string[] strings = deptStr.Split('|');
                string ids = strings[0];
                string names = strings[1];
                // Indexing field 3 needs at least four fields; a shorter string throws, and the
                // catch reports it.
                _ = strings[3];
                // Blank ids keep the previous department selection unchanged.
                if (string.IsNullOrWhiteSpace(ids)) return;
                mode.AppDeptIds = ids;
                mode.AppNewModel.DeptNames = names;
            }
            frmDeptSel = null;
        }
        catch (Exception ex)
        {
            ShowErrorMessage(ex.Message, "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
        }
    }

    private void OnDBChanged(object? sender, SelectionChangedEventArgs e)
    {
        var comboBox = (ComboBox?)sender;
        // A null sender or an empty selection passes null to DBChanged.
        var cmbItem = (ComboBoxKeyValue?)comboBox?.SelectedItem;
        ((AppNewViewModel)DataContext).DBChanged(cmbItem);
    }

    private void AppIconClick(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint((Visual?)sender);
        // Only a left-button press opens the icon flyout; other buttons do nothing.
        if (point.Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
        {
            var ct = (sender as Control);
            ct?.ContextFlyout?.ShowAt(ct);
        }
    }
    private void AppIconSelClick(object? sender, PointerPressedEventArgs e)
    {
        var appIcon = (Control?)sender;
        // The clicked element's Name, appIcon0 to appIcon6, picks the matching bundled image; any
        // other name leaves the icon unchanged but still closes the flyout.
        switch (appIcon?.Name)
        {
            case "appIcon0":
                ((AppNewViewModel)DataContext).AppNewModel.AppIcon = new Avalonia.Media.Imaging.Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/0.png")));
                break;
            case "appIcon1":
                ((AppNewViewModel)DataContext).AppNewModel.AppIcon = new Avalonia.Media.Imaging.Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/1.png")));
                break;
            case "appIcon2":
                ((AppNewViewModel)DataContext).AppNewModel.AppIcon = new Avalonia.Media.Imaging.Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/2.png")));
                break;
            case "appIcon3":
                ((AppNewViewModel)DataContext).AppNewModel.AppIcon = new Avalonia.Media.Imaging.Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/3.png")));
                break;
            case "appIcon4":
                ((AppNewViewModel)DataContext).AppNewModel.AppIcon = new Avalonia.Media.Imaging.Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/4.png")));
                break;
            case "appIcon5":
                ((AppNewViewModel)DataContext).AppNewModel.AppIcon = new Avalonia.Media.Imaging.Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/5.png")));
                break;
            case "appIcon6":
                ((AppNewViewModel)DataContext).AppNewModel.AppIcon = new Avalonia.Media.Imaging.Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/6.png")));
                break;
        }
        AppIcon.ContextFlyout?.Hide();
    }

    private async void AppIconAddClick(object? sender, PointerPressedEventArgs e)
    {
        string? file = await PubHelper.OpenOneFile(this, "*.png|*.jpg|*.jpeg|*.bmp|*.ico|*.gif|*.PNG|*.JPG|*.JPEG|*.BMP|*.ICO|*.GIF");
        // Cancelling the file dialog returns early, leaving the icon as it was and the flyout
        // open.
        if (string.IsNullOrEmpty(file)) return;
        ((AppNewViewModel)DataContext).AppNewModel.AppIcon = new Avalonia.Media.Imaging.Bitmap(file);
        AppIcon.ContextFlyout?.Hide();
    }
}
