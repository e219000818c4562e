/*
 * Shows a scheduled task's execution history as a modal dialog; ShowAndReturn passes the grid and
 * task identity to the view model before showing, then returns the dialog result after closing.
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
    /// 定时任务执行历史
    /// </summary>
    public partial class frm_TaskHis : frm_Base
    {
        public frm_TaskHis()
        {
            InitializeComponent();
            // ShowAndReturn casts DataContext back to TaskHisViewModel, so this assignment must
            // stay of that type.
            this.DataContext = new TaskHisViewModel();
            this.Loaded += (s, e) =>
            {
            };
        }

        /// <summary>
        /// 打开成功返回执行结果
        /// </summary>
        /// <returns></returns>
        public async Task<DialogResult> ShowAndReturn(Window owner, int taskId, string taskName)
        {
            ((TaskHisViewModel)this.DataContext).grd = this.grd;
            ((TaskHisViewModel)this.DataContext).Init(taskId, taskName);

            // Awaits until the window closes, so DialogResult holds what was set while it was
            // open.
            await this.ShowDialog(owner);
            return this.DialogResult;
        }

        protected override async void DoOperate(WinMessage winMessage)
        {
        }
    }
}
