using System;
using DorreRen.Messenger;
using DorreRen.ViewModels;
using DorreRen.Views;

namespace DorreRen;

/// <summary>
/// The uninstaller's main window: keep the databases, or drop them with a backup first.
/// </summary>
public partial class frmSys_DBChoice : frm_Base
{
    public frmSys_DBChoice()
    {
        InitializeComponent();
        DataContext = new frmSys_DBChoiceViewModel(this);
        Opened += Window_Opened;
    }

    protected override void DoOperate(WinMessage winMessage) { }

    private void Window_Opened(object? sender, EventArgs e)
    {
        if (DataContext is frmSys_DBChoiceViewModel vm)
        {
            vm.frmSys_DBChoice_Load();
        }
    }
}
