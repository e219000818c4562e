/*
 * A modal dialog that hands its two grids to a RestoreAllViewModel and forwards grid popup-button
 * clicks to it. Checkbox changes in column 0 of grdNfs pick which resource string the view model
 * shows as the Next button caption. A ConfirmMessage sent to the window shows a confirmation box,
 * and answering Yes closes the dialog with OK.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;
using System.Threading.Tasks;
using CLDBCommon;

namespace DorreRen.Views
{
    public partial class frm_RestoreAll : frm_Base
    {
        public frm_RestoreAll()
        {
            InitializeComponent();
            // The view model exists before Loaded, but it only receives the grid references inside
            // Loaded, so its code that uses grd or grdNfs must not run before the window loads.
            DataContext = new RestoreAllViewModel();
            Loaded += (s, e) =>
            {
                ((RestoreAllViewModel)DataContext).grd = grd;
                ((RestoreAllViewModel)DataContext).grdNfs = grdNfs;

                //注册datagrid当中按钮单击事件
                grd.AddHandler(UC_DataGrid.PopUpButtonClickEvent, grd_PopUpButtonClickHandler, RoutingStrategies.Bubble);
                grdNfs.AddHandler(UC_DataGrid.PopUpButtonClickEvent, grdNfs_PopUpButtonClickHandler, RoutingStrategies.Bubble);
                //check选中变更时
                grdNfs.AddHandler(UC_DataGrid.CheckedChangeEvent, grdNfs_CheckedChangeHandler, RoutingStrategies.Bubble);
                //check header选中变更时
                grdNfs.AddHandler(UC_DataGrid.HeaderCheckedChangeEvent, grdNfs_HeaderCheckedChangeHandler, RoutingStrategies.Bubble);
            };
        }

        /// <summary>
        /// Init resets the view model before every showing. The returned value is whatever
        /// DialogResult holds at close, and only a Yes in DoOperate sets it to OK.
        /// </summary>
        public async Task<DialogResult> ShowAndReturn(Window owner)
        {
            //复位控件
            ((RestoreAllViewModel)DataContext).Init();
            await this.ShowDialog(owner);
            return DialogResult;
        }

        private void grd_PopUpButtonClickHandler(object? sender, PopUpButtonClickEventArgs e)
        {
            ((RestoreAllViewModel)DataContext).GrdPopUp(e.r, e.c);
        }

        private void grdNfs_PopUpButtonClickHandler(object? sender, PopUpButtonClickEventArgs e)
        {
            ((RestoreAllViewModel)DataContext).GrdNfsPopUp(e.r, e.c);
        }

        private void grdNfs_CheckedChangeHandler(object? sender, CheckedChangeEventArgs e)
        {
            // Only changes in column 0 alter the Next caption; other columns are ignored.
            if (e.c != 0)
            {
                return;
            }

            ChangeBtnNextText();
        }

        private void grdNfs_HeaderCheckedChangeHandler(object? sender, HeaderCheckedChangeEventArgs e)
        {
            if (e.c != 0)
            {
                return;
            }

            // The header state alone decides the caption, with no row scan, because it applies to
            // every row at once.
            if (e.isChecked)
            {
                ((RestoreAllViewModel)DataContext).RestoreAllModel.BtnNextContent = ResourceControl.LoadResString(1,"");
            }
            else
            {
                ((RestoreAllViewModel)DataContext).RestoreAllModel.BtnNextContent = ResourceControl.LoadResString(44224,"");
            }
        }

        private void ChangeBtnNextText()
        {
            var isChecked = false;
            // Stops at the first checked row. With zero rows or none checked, isChecked stays
            // false and the caption uses resource 44224.
            for (var i = 0; i < grdNfs.RowCount; i++)
            {
                if (grdNfs.GetRowChecked(i))
                {
                    isChecked = true;
                    break;
                }
            }

            if (isChecked)
            {
                ((RestoreAllViewModel)DataContext).RestoreAllModel.BtnNextContent = ResourceControl.LoadResString(1,"");
            }
            else
            {
                ((RestoreAllViewModel)DataContext).RestoreAllModel.BtnNextContent = ResourceControl.LoadResString(44224,"");
            }
        }

        /// <summary>
        /// 响应消息
        /// </summary>
        /// <param name="m"></param>
        protected override async void DoOperate(WinMessage m)
        {
            try
            {
                if (m == null) return;

                // Commands other than ConfirmMessage are ignored here.
                if (m.Command == CESEnum_WinMessageCommand.ConfirmMessage)
                {
                    var x = (MessageInfo)m.Data;
                    var result = await ShowConfirmMessage(x.Text, x.Title, x.ButtonType, x.IconType);
                    // Any answer other than Yes leaves the dialog open.
                    if (result == ButtonResult.Yes)
                    {
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Since the method is async void, exceptions would not reach a caller, so they are
                // caught and shown here.
                await ShowErrorMessage(e.Message, "");
            }
        }
    }
}
