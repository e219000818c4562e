/*
 * Modal dialog around a DBCheckViewModel. ShowAndReturn passes the grid control and app id to the
 * view model before showing the window, and DoOperate answers the view model's confirm requests by
 * showing a prompt and passing the chosen button back through AfterConfirm.
 */
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    /// <summary>
    /// 数据库检测窗体
    /// </summary>
    public partial class frm_DBCheck : frm_Base
    {
        public frm_DBCheck()
        {
            InitializeComponent();

            DataContext = new DBCheckViewModel();
            Loaded += (s, e) =>
            {
            };
        }

        /// <summary>
        /// Call this rather than plain ShowDialog, so grd and Init are set before the window
        /// appears; it returns DialogResult once the dialog closes.
        /// </summary>
        public async Task<DialogResult> ShowAndReturn(Avalonia.Controls.Window owner, int appId)
        {
            ((DBCheckViewModel)DataContext).grd = grd;
            ((DBCheckViewModel)DataContext).Init(appId);
            await this.ShowDialog(owner);
            return DialogResult;
        }

        /// <summary>
        /// Because this is async void, any exception is caught here and shown as an error box;
        /// commands other than ConfirmMessage are ignored.
        /// </summary>
        protected override async void DoOperate(WinMessage m)
        {
            try
            {
                if (m == null)
                {
                    return;
                }
                if (m.Command == CESEnum_WinMessageCommand.ConfirmMessage)
                {
                    var ret = await ShowConfirmMessage(((MessageInfo)m.Data).Text, ((MessageInfo)m.Data).Title ,((MessageInfo)m.Data).ButtonType,((MessageInfo)m.Data).IconType);
                    ((DBCheckViewModel)DataContext).AfterConfirm(ret);
                }
            }
            catch (Exception ex)
            {
                await ShowErrorMessage(ex.Message, "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
            }
        }
    }
}
