/*
 * Modal dialog that loads a CESType_ImFilter into its view model and returns the window's
 * DialogResult after it closes.
 */
using Avalonia;
using Avalonia.Controls;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using MsBox.Avalonia;
using System;
using System.Threading.Tasks;
using Avalonia.Interactivity;

namespace DorreRen.Views;

public partial class frm_ImFilter : frm_Base
{
    public frm_ImFilter()
    {
        InitializeComponent();

        // ShowAndReturn casts DataContext to this type, so assigning any other object would make
        // that cast throw.
        DataContext = new ImFilterViewModel();
        Loaded += (s, e) =>
        {

        };
    }

    public async Task<DialogResult> ShowAndReturn(Window owner, CESType_ImFilter filter)
    {
        ((ImFilterViewModel)DataContext).Init(filter);
        // Awaiting ShowDialog waits until the window closes, so DialogResult is read only after it
        // is final.
        await ShowDialog(owner);
        return DialogResult;
    }

    protected override async void DoOperate(WinMessage winMessage)
    {

    }
}
