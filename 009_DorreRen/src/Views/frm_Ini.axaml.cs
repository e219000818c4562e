/*
 * Hosts a settings dialog bound to an IniViewModel. It stores a folder picked via an open-folder
 * message as the management tool path and passes database product and server changes to the view
 * model. Because those changes can hide or show sections, the window height is recomputed after
 * loading and after each change.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views;

public partial class frm_Ini : frm_Base
{
    /// <summary>
    /// Awaits until the dialog closes, then returns the DialogResult held at that point.
    /// </summary>
    public async Task<DialogResult> ShowAndReturn(Window owner)
    {
        await this.ShowDialog(owner);
        return DialogResult;
    }
    public frm_Ini()
    {
        InitializeComponent(true, true);
        this.DataContext = new IniViewModel();
        this.Loaded += (object? s, RoutedEventArgs e) =>
         {
             CompuateHeight();
         };
    }

    /// <summary>
    /// Any exception from the folder picker or the path assignment is caught here and shown to the
    /// user as an error message.
    /// </summary>
    protected override async void DoOperate(Messenger.WinMessage winMessage)
    {
        try
        {
            if (winMessage.Command == Messenger.CESEnum_WinMessageCommand.OpenFolder)
            {
                string sPath = await PubHelper.OpenOneFolder(this);
                ((IniViewModel)this.DataContext).IniModel.ManageTool = sPath;
            }
        }
        catch (Exception ex)
        {
            await this.ShowErrorMessage(ex.Message);
        }
    }

    /// <summary>
    /// Starts from the full height and subtracts each hidden section, so with both hidden the
    /// height is 740 − 120 − 110 = 510.
    /// </summary>
    private void CompuateHeight()
    {
        // 计算自动适应高度
        int height = 740;

        if (this.grpServer.IsVisible == false) height -= 120;

        if (((IniViewModel)this.DataContext).IniModel.DBManageToolVisible == false) height -= 110;

        // The height is assigned only when it differs from the current value.
        if (this.Height != height) this.Height = height;
    }

    private void OnDBProductChanged(object sender, SelectionChangedEventArgs e)
    {
        // The first selection is the stored product, shown on opening: its settings stay.
        if (e.RemovedItems.Count == 0) return;
        var viewModel = (IniViewModel)this.DataContext;
        viewModel.DBProductChanged((ComboBoxKeyValue)((ComboBox)sender).SelectedItem);

        CompuateHeight();
    }

    /// <summary>
    /// Runs on every text change, so the section visibility and height follow each keystroke.
    /// </summary>
    private void OnDBServerChanged(object sender, TextChangedEventArgs e)
    {
        ((IniViewModel)this.DataContext).DBServerChanged();

        CompuateHeight();
    }

    //仅允许输入数字
    private void OnNumTextBoxChanged(object sender, TextChangedEventArgs e)
    {
        var txt = (TextBox)sender;
        txt.Text = PubHelper.RemoveNonNum(txt.Text);
    }
}
