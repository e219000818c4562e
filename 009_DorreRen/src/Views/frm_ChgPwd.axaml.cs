/*
 * Shows a modal password-change dialog whose view model is primed with the null-password flag
 * before display, then returns the window's DialogResult.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.ViewModels;
using DorreRen.Public;

namespace DorreRen.Views;

public partial class frm_ChgPwd : frm_Base
{
    public frm_ChgPwd()
    {
        InitializeComponent();
        DataContext = new ChgPwdViewModel();
        
        this.Loaded += (s, e) =>
        {
        };
    }

    public async Task<DialogResult> ShowAndReturn(Window owner,bool pwdIsNull)
    {
        ((ChgPwdViewModel)DataContext)!.Init(pwdIsNull);
        // The task completes only once the dialog closes, so the returned value is whatever
        // DialogResult holds at that point.
        await ShowDialog(owner);
        return DialogResult;
    }

    protected override void DoOperate(WinMessage winMessage)
    {
    }
}
