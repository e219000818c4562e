/*
 * Shows a SafeIpViewModel-bound dialog whose title gains a "Sysadmin " prefix on load, and lets
 * callers await it modally for its result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Threading.Tasks;
using DorreRen.Messenger;
using DorreRen.ViewModels;

namespace DorreRen.Views
{
    public partial class frm_SafeIp : frm_Base
    {
        public frm_SafeIp()
        {
            InitializeComponent();
            DataContext = new SafeIpViewModel();

            //设置标题，如Sysadmin 登录
            Loaded += (s, e) =>
            {
                Title = "Sysadmin " + Title;
            };
        }

        public async Task<DorreRen.Public.DialogResult> ShowAndReturn(Window owner)
        {
            await ShowDialog(owner);
            // Read only after the modal dialog has closed, so it reflects whatever result was set
            // before closing.
            return DialogResult;
        }

        protected override async void DoOperate(WinMessage winMessage)
        {
        }
    }
}
