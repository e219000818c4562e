/*
 * Shows a modal department picker: ShowAndReturn configures the tree and view model, the view
 * model initialises on load, and after closing, callers read Depts and Sync.
 */
using System.Threading.Tasks;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;

namespace DorreRen.Views;

public partial class frm_DeptSel : frm_Base
{
    public frm_DeptSel()
    {
        InitializeComponent();
        DataContext = new DeptSelViewModel();
        // Loaded fires only once the dialog is shown, so Init sees the tree, Ids and ShowSync set
        // by ShowAndReturn.
        Loaded += (s, e) => ((DeptSelViewModel)DataContext).Init();
    }

    public async Task<DialogResult> ShowAndReturn(Avalonia.Controls.Window owner, string ids, bool multi, bool showSync)
    {
        tvDept.MultiSelect = multi;
        tvDept.ShowCheckDescendant = multi;
        ((DeptSelViewModel)DataContext).tvDept = tvDept;
        ((DeptSelViewModel)DataContext).Ids = ids;
        ((DeptSelViewModel)DataContext).ShowSync = showSync;
        // Depts and Sync are meaningful after this await completes.
        await ShowDialog(owner);
        return DialogResult;
    }
        
    public bool Sync => ((DeptSelViewModel)DataContext).Sync;
    public string Depts => ((DeptSelViewModel)DataContext).Depts;

    protected override void DoOperate(WinMessage winMessage)
    {
    }
}
