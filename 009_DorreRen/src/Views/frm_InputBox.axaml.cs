/*
 * Shows a modal text-input dialog. The constructor gives the window its own InputBoxViewModel, and
 * ShowAndReturn fills that model with prompt, title and flags, waits for the window to close, then
 * returns its DialogResult.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    /// <summary>
    /// 输入框窗口
    /// </summary>
    public partial class frm_InputBox : frm_Base
    {
        public frm_InputBox()
        {
            InitializeComponent();

            // ShowAndReturn casts DataContext back to InputBoxViewModel, so replacing it with
            // another type makes that cast throw.
            DataContext = new InputBoxViewModel();

           this.Loaded += (s, e) =>
            {
            };
        }

        /// <summary>
        /// 显示输入框
        /// </summary>
        public async Task<DialogResult> ShowAndReturn(Avalonia.Controls.Window owner, string prompt, string title, bool isPwd = false, bool noCancel = false)
        {
            ((InputBoxViewModel)DataContext).Init(prompt, title, isPwd, noCancel);
            await ShowDialog(owner);
            // Read only after the awaited ShowDialog finishes, so this is the value the window
            // held when it closed.
            return DialogResult;
        }

        /// <summary>
        /// 窗口消息处理逻辑
        /// </summary>
        /// <param name="winMessage"></param>
        protected override async void DoOperate(WinMessage winMessage)
        {

        }
    }
}
