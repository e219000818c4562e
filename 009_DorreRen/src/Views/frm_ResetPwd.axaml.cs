/*
 * Avalonia password-reset window that binds a new ResetPwdViewModel and, through ShowAndReturn,
 * opens modally over an owner and reports the DialogResult.
 */
using Avalonia.Controls;
using DorreRen.ViewModels;
using System;

namespace DorreRen.Views
{
    /// <summary>
    /// 重置密码
    /// </summary>
    public partial class frm_ResetPwd : frm_Base
    {
        public frm_ResetPwd()
        {
            InitializeComponent(true, true);
            DataContext = new ResetPwdViewModel();
            Loaded += (s, e) =>
            {

            };
        }

        public async System.Threading.Tasks.Task<Public.DialogResult> ShowAndReturn(Window owner) {
            
            // Awaiting keeps DialogResult unread until the dialog closes, so it holds whatever
            // value was set while the window was open.
            await this.ShowDialog(owner);
            return DialogResult;
        }

        protected override void DoOperate(Messenger.WinMessage winMessage)
        {
        }
    }
}
