/*
 * Modal dialog for sharing a document, backed by a ShareDocViewModel; callers await ShowAndReturn
 * to get the result set before closing, while handlers strip non-digits from number boxes and pass
 * checkbox changes to the view model.
 */
using System;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace DorreRen.Views;
public partial class frm_ShareDoc : frm_Base
{
    public frm_ShareDoc()
    {
        this.InitializeComponent();
        // OnShareDocCheckedChanged casts DataContext back to this view model type.
        this.DataContext = new ViewModels.ShareDocViewModel();

        this.Loaded += (s, e) =>
        {

        };
    }

    public async Task<Public.DialogResult> ShowAndReturn(Window owner)
    {
        // ShowDialog completes only when the window closes, so DialogResult is read afterwards.
        await this.ShowDialog(owner);

        return this.DialogResult;
    }

    private void OnNumTextBoxChanged(object? sender, TextChangedEventArgs e)
    {
        var tb = (TextBox)sender!;

        tb.Text = Public.PubHelper.RemoveNonNum(tb.Text!);
    }
    private void OnShareDocCheckedChanged(object? sender, RoutedEventArgs e)
    {
        var cb = (CheckBox)sender!;

        var vm = ((ViewModels.ShareDocViewModel)this.DataContext!);

        // IsChecked is nullable, so the checkbox must not be left in the indeterminate state.
        vm.ShareDocCheckedChanged(cb.IsChecked!.Value);
    }

    protected override async void DoOperate(Messenger.WinMessage winMessage)
    {
    }
}
