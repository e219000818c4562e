/*
 * Dialog for editing one application's properties, chiefly its departments and icon. ShowAndReturn
 * loads the view model for an app id, shows the window modally and returns its DialogResult once
 * it closes. Messages sent to DoOperate that ask for the department selection form open
 * frm_DeptSel, and its result is written back into the view model. Icons come from a flyout of
 * bundled images or from a file picker, and each choice sets the model's icon and raises
 * ChgAppIcon.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;
using System;
using System.Threading.Tasks;
namespace DorreRen.Views;

public partial class frm_AppProp : frm_Base
{
    public frm_AppProp()
    {
        InitializeComponent();
        DataContext = new AppPropViewModel();
        this.Loaded += (s, e) =>
        {
        };
    }

    /// <summary>
    /// Init runs before ShowDialog so bindings see the app's data. The await finishes only when the
    /// window closes, so the returned DialogResult is whatever the window set by then.
    /// </summary>
    public async Task<Public.DialogResult> ShowAndReturn(Window owner, int appId)
    {
        //设置参数
        (DataContext as AppPropViewModel).Init(appId);
        //显示窗口
        await ShowDialog(owner);
        return DialogResult;
    }

    protected override async void DoOperate(Messenger.WinMessage winMessage)
    {
        try
        {
            if (winMessage.Command == Messenger.CESEnum_WinMessageCommand.OpenForm)
            {
                // Both values are read by property name from the message data; only a request for
                // frm_DeptSel leads to any action, and other form types are ignored.
                Type frmTyp = (Type)Public.PubHelper.GetPropertyValue(winMessage.Data, "frmTyp");
                object frmData = Public.PubHelper.GetPropertyValue(winMessage.Data, "frmData");
                if (frmTyp == typeof(frm_DeptSel))
                {
                    DeptSel();
                }
            }
        }
        catch (Exception ex)
        {
            // This method is async void, so errors are shown in a dialog here instead of leaving
            // the method.
            await ShowErrorMessage(ex.Message, "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
        }
    }
    private async void DeptSel()
    {
        try
        {
            string rstr = "";
            frm_DeptSel f = new();
            // The current AppDeptIds are passed in so the selector opens with the present
            // selection.
            await f.ShowAndReturn(this, (this.DataContext as AppPropViewModel).AppDeptIds, true, true);
            if (f.DialogResult == Public.DialogResult.OK)
            {
                rstr = f.Depts;
                (this.DataContext as AppPropViewModel).Sync = f.Sync;
                if (string.IsNullOrWhiteSpace(rstr))
                {
                    return;
                }
                // Depts holds '|'-separated fields, for example "1,2|Sales,HR|x|A" gives ids "1,2"
                // and names "Sales,HR"; index 3 is read, so at least four fields are expected.
                string[] rgs = rstr.Split('|');
                string deptIds = rgs[0];
                string deptNames = rgs[1];
                string schemeNos = rgs[3];
                // A blank id list leaves the earlier ids and names unchanged.
                if (string.IsNullOrWhiteSpace(deptIds))
                {
                    return;
                }
                (this.DataContext as AppPropViewModel).AppDeptIds = deptIds;
                (this.DataContext as AppPropViewModel).AppPropModel.DeptNames = deptNames;
            }
            f = null;
        }
        catch (Exception e)
        {
            // The error dialog is not awaited here.
            ShowErrorMessage(e.Message, "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
        }
    }
    private void AppIconClick(object sender, PointerPressedEventArgs e)
    {
        // Only a left-button press opens the icon flyout.
        if (e.GetCurrentPoint(sender as Control).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
        {
            (sender as Control)?.ContextFlyout?.ShowAt(sender as Control);
        }
    }
    private void AppIconSelClick(object sender, PointerPressedEventArgs e)
    {
        // The sender's Name picks one of seven bundled images. An unmatched name keeps the old
        // icon, but the flyout still closes and ChgAppIcon is still set.
        string name = (sender as Control).Name;
        switch (name)
        {
            case "appIcon0":
                (base.DataContext as AppPropViewModel).AppPropModel.AppIcon = new Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/0.png")));
                break;
            case "appIcon1":
                (base.DataContext as AppPropViewModel).AppPropModel.AppIcon = new Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/1.png")));
                break;
            case "appIcon2":
                (base.DataContext as AppPropViewModel).AppPropModel.AppIcon = new Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/2.png")));
                break;
            case "appIcon3":
                (base.DataContext as AppPropViewModel).AppPropModel.AppIcon = new Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/3.png")));
                break;
            case "appIcon4":
                (base.DataContext as AppPropViewModel).AppPropModel.AppIcon = new Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/4.png")));
                break;
            case "appIcon5":
                (base.DataContext as AppPropViewModel).AppPropModel.AppIcon = new Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/5.png")));
                break;
            case "appIcon6":
                (base.DataContext as AppPropViewModel).AppPropModel.AppIcon = new Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/6.png")));
                break;
        }
        this.AppIcon.ContextFlyout?.Hide();
        (base.DataContext as AppPropViewModel).ChgAppIcon = true;
    }
    private async void AppIconAddClick(object sender, PointerPressedEventArgs e)
    {
        // An empty name, as from a cancelled picker, returns before the icon or flag is touched.
        string filename = await Public.PubHelper.OpenOneFile(this, "*.png|*.jpg|*.jpeg|*.bmp|*.ico|*.gif|*.PNG|*.JPG|*.JPEG|*.BMP|*.ICO|*.GIF");
        if (string.IsNullOrEmpty(filename))
        {
            return;
        }
        (this.DataContext as AppPropViewModel).AppPropModel.AppIcon = new Bitmap(filename);
        (base.DataContext as AppPropViewModel).ChgAppIcon = true;
        this.AppIcon.ContextFlyout?.Hide();
    }
}
