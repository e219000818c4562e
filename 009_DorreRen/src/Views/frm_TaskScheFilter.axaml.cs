/*
 * Shows a modal dialog for editing a task schedule filter: the constructor attaches a fresh view
 * model, and ShowAndReturn loads the given filter into it, waits for the window to close, then
 * returns its result.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Messaging;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    public partial class frm_TaskScheFilter : frm_Base
    {
        public frm_TaskScheFilter()
        {
            InitializeComponent(true, true);
            // ShowAndReturn casts DataContext back to TaskScheFilterViewModel, so replacing this
            // object with another type would make that cast yield null.
            this.DataContext = new TaskScheFilterViewModel();
            this.Loaded += (s, e) =>
            {
            };
        }

        /// <summary>
        /// 展示窗口并返回结果
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public async Task<DialogResult> ShowAndReturn(Window owner, CESType_FilterTaskSche filter)
        {
            
            (this.DataContext as TaskScheFilterViewModel).Init(filter);

            await this.ShowDialog(owner);
            // Read only after the awaited dialog has closed, so it holds the final value.
            return this.DialogResult;
        }

        protected override async void DoOperate(WinMessage winMessage)
        {

        }
    }
}
