/*
 * Modal dialog that edits a mail filter: ShowAndReturn loads the filter into the view model,
 * blocks on the owner until closed, then returns the window's DialogResult.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using DorreRen.Public;
using DorreRen.ViewModels;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views;

public partial class frm_EmailFilter : frm_Base
{
    public frm_EmailFilter()
    {
        InitializeComponent();
        DataContext = new EmailFilterViewModel();
        Loaded += (s, e) =>
        {
        };
    }

    public async Task<DialogResult> ShowAndReturn(Window owner, CESType_mailFilter filter)
    {
        (DataContext as EmailFilterViewModel).Init(filter);
        // Awaiting ShowDialog resumes only after the window closes, so DialogResult is read once
        // its final value has been set.
        await this.ShowDialog(owner);
        return DialogResult;
    }

    protected override async void DoOperate(Messenger.WinMessage winMessage)
    {
    }
}
