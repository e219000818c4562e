/*
 * Shows a modal dialog for editing an SMS filter. ShowAndReturn loads the given filter into the
 * view model, sets the number and time labels to match the filter's state, then waits for the
 * window to close and returns the base class's DialogResult.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.ViewModels;
using DorreRen.Messenger;
using System.Threading.Tasks;
using DorreRen.Public;
using Avalonia.Markup.Xaml;

namespace DorreRen.Views
{
    public partial class frm_SmsFilter : frm_Base
    {
        public frm_SmsFilter()
        {
            InitializeComponent();
            // ShowAndReturn casts this DataContext to SmsFilterViewModel, so replacing it with
            // another type breaks that cast.
            this.DataContext = new SmsFilterViewModel();
            this.Loaded += (s, e) =>
            {
            };
        }

        protected override async void DoOperate(WinMessage winMessage)
        {
        }
        /// <summary>
        ///     显示页面
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="filter"></param>
        public async Task<DialogResult> ShowAndReturn(
            Window owner,
            cCESType_FilterSmQ filter)
        {
            ((SmsFilterViewModel)this.DataContext).Init(filter);
            // Each LoadResString call passes a resource id and a fallback text.
            switch (filter.State)
            {
                case CESEnum_SmState.OutSend:
                    lblReceiverNumber.Text = ResourceControl.LoadResString(44609, "接收人手机号:");
                    lblTime.Text = ResourceControl.LoadResString(44610, "产生时间:");
                    break;
                case CESEnum_SmState.InSend:
                case CESEnum_SmState.InSend1View:
                    lblReceiverNumber.Text = ResourceControl.LoadResString(44609, "接收人手机号:");
                    lblTime.Text = ResourceControl.LoadResString(44611, "发送时间:");
                    break;
                // Any state not listed above shows the source number and received time instead.
                default:
                    lblReceiverNumber.Text = ResourceControl.LoadResString(44602, "来源手机号:");
                    lblTime.Text = ResourceControl.LoadResString(44603, "收到时间:");
                    break;
            }
            await this.ShowDialog(owner);
            // This is read only after the awaited dialog has closed.
            return base.DialogResult;
        }

    }
}
