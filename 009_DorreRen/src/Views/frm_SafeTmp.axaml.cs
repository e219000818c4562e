/*
 * Modal dialog that binds to a new SafeTmpViewModel and, once the caller's await ends after
 * closing, hands back its DialogResult.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    /// <summary>
    /// 模板安全策略设置窗口
    /// </summary>
    public partial class frm_SafeTmp : frm_Base
    {
        public frm_SafeTmp()
        {
            InitializeComponent();
            // Each window instance creates its own view model as the binding source.
            this.DataContext = new SafeTmpViewModel();
            this.Loaded += delegate
            {
            };
        }

        /// <summary>
        /// 显示窗口并返回结果
        /// </summary>
        public async Task<DialogResult> ShowAndReturn(Window owner)
        {
            // DialogResult is read only after this await finishes, when the window has closed.
            await this.ShowDialog(owner);
            return DialogResult;
        }

        protected override async void DoOperate(WinMessage winMessage)
        {
        }
    }
}
