/*
 * Modal log-filter dialog that loads the given filter into its view model, shows itself over the
 * owner window, and returns the DialogResult after it closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views;
public partial class frm_LogFilter : frm_Base
{
    public frm_LogFilter()
    {
        InitializeComponent();

        DataContext = new LogFilterViewModel();

        Loaded += (s, e) =>
        {
        };
    }
    public async Task<DialogResult> ShowAndReturn(Window owner, CESType_FilterSysLog filter)
    {
        (DataContext as LogFilterViewModel).Init(filter);
        // The await does not finish until the window closes, so the DialogResult read next is the
        // value held after closing.
        await ShowDialog(owner);

        return DialogResult;
    }
    protected override async void DoOperate(WinMessage winMessage)
    {
    }
}
