/*
 * Login window that binds a LoginViewModel, focuses the password box once loaded, and lets Enter
 * in a text box call the view model's Ok. OpenForm messages requesting frm_ResetPwd open that form
 * as a modal dialog owned by this window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views;

public partial class frm_Login : frm_Base
{


    public frm_Login()
    {
        InitializeComponent();
        DataContext = new LoginViewModel();
        this.Loaded += delegate
        {
            Pwd.Focus();
            // The final true also delivers Enter key presses that a TextBox has already marked
            // handled.
            this.AddHandler(KeyDownEvent, this.OnKeyDownEvent, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        };
    }
    public async Task<DialogResult> ShowAndReturn(Window owner)
    {

        await ShowDialog(owner);

        // Read only after the awaited modal dialog has closed.
        return this.DialogResult;
    }

    protected override async void DoOperate(WinMessage m)
    {

        if (m.Command == CESEnum_WinMessageCommand.OpenForm)
        {
            var frmTyp = (Type)PubHelper.GetPropertyValue(m.Data, "frmTyp");
            var frmData = PubHelper.GetPropertyValue(m.Data, "frmData");
            // Other requested form types are ignored here.
            if (frmTyp == typeof(frm_ResetPwd))
            {
                var newForm = new frm_ResetPwd();
                await newForm.ShowAndReturn(this);
            }
        }

    }
    //enter键触发登录
    private void OnKeyDownEvent(object? sender, KeyEventArgs e)
    {
        // Requiring a TextBox source keeps Enter pressed on other controls from logging in.
        if (e.Key == Key.Enter && e.Source is TextBox)
        {
            ((LoginViewModel)DataContext).Ok();
        }
    }
}
