/*
 * Runs a modal dialog for editing which items a sub-server's sync covers, shown as rows in the
 * grid `grd`. ShowAndReturn gives the grid to the view model and initialises it, shows the window
 * modally, and returns its DialogResult once it closes. Grid popup and clear buttons and
 * sub-server selection changes are passed on to the view model. OpenForm messages open one of two
 * child dialogs. One replaces the set of rows with the ids picked in a selector, and the other
 * edits the filter expression of the current row.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    /// <summary>
    /// 设置子服务器订阅范围窗口
    /// </summary>
    public partial class frm_SyncScope : frm_Base
    {
        /// <summary>
        /// 设置子服务器订阅范围窗口
        /// </summary>
        public frm_SyncScope()
        {
            // Builds the controls declared in the XAML, including `grd`, which the Loaded handler
            // below needs.
            InitializeComponent();

            // Every handler below casts DataContext to SyncScopeViewModel, so any other type
            // assigned here would make those casts throw.
            DataContext = new SyncScopeViewModel();

            //委托事件绑定
            this.Loaded += (_, _) =>
            {
                // Both handlers use bubble routing, so button events raised inside the grid's
                // cells reach the grid itself.
                grd.AddHandler(UC_DataGrid.PopUpButtonClickEvent, grd_PopUpButtonClickHandler, Avalonia.Interactivity.RoutingStrategies.Bubble);
                grd.AddHandler(UC_DataGrid.PopClearButtonClickEvent, grd_PopClearButtonClickHandler, Avalonia.Interactivity.RoutingStrategies.Bubble);
            };
        }

        /// <summary>
        /// 显示窗体并返回窗体值
        /// </summary>
        public async Task<DialogResult> ShowAndReturn(Window owner, int subServerId, ESSyncSetting setting)
        {
            ((SyncScopeViewModel)this.DataContext).grd = grd;
            ((SyncScopeViewModel)this.DataContext).Init(subServerId, setting);

            // Waits until the dialog closes, so the DialogResult returned below is the final one.
            await this.ShowDialog(owner);

            return this.DialogResult;
        }

        /// <summary>
        /// 子服务下拉框选择变化
        /// </summary>
        private void OnSubServerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //如果尚未初始化，不处理
            if (!this.IsLoaded)
            {
                // Selection changes raised before the window has loaded are ignored, so the view
                // model reacts only once the window is on screen.
                return;
            }

            ((SyncScopeViewModel)DataContext).SubServerSelectionChanged();
        }

        /// <summary>
        /// 弹出按钮操作
        /// </summary>
        private void grd_PopUpButtonClickHandler(object sender, PopUpButtonClickEventArgs e)
        {
            ((SyncScopeViewModel)DataContext).PopUp(e.r, e.c);
        }

        /// <summary>
        /// 弹出清除按钮操作
        /// </summary>
        private void grd_PopClearButtonClickHandler(object sender, PopClearButtonClickEventArgs e)
        {
            ((SyncScopeViewModel)DataContext).PopClear(e.r, e.c);
        }

        /// <summary>
        /// 判断逗号分隔的列表中是否包含指定的完整项
        /// </summary>
        private static bool ContainsId(string list, string id)
        {
            // An empty or null id counts as present. Whole items are matched, so in the list
            // "12,3" the id "1" gives false and "3" gives true.
            return string.IsNullOrEmpty(id) || Array.IndexOf(list.Split(','), id) >= 0;
        }

        /// <summary>
        /// 窗体异步操作外部请求实现过程
        /// </summary>
        protected override async void DoOperate(WinMessage m)
        {
            try
            {
                if (m != null)
                {
                    //具体业务在子窗体内定义
                    if (m.Command == CESEnum_WinMessageCommand.ConfirmMessage) { }
                    else if (m.Command == CESEnum_WinMessageCommand.OpenForm)
                    {
                        // The target form type and its data are read by property name from the
                        // message payload.
                        var frm = (Type)PubHelper.GetPropertyValue(m.Data, "frmTyp");
                        var d = PubHelper.GetPropertyValue(m.Data, "frmData");

                        var vm = (SyncScopeViewModel)DataContext;

                        if (frm == typeof(frm_SelTmp))
                        {
                            // Collects the id from column 7 and the name from column 1 of every
                            // row, comma-joined in row order, so the selector opens with the
                            // current rows preselected.
                            string ids = "";
                            string rtNames = "";
                            for (var r = 0; r < grd.RowCount; r++)
                            {
                                Pubfunc.f_appItemToList(grd.GetValText(r, 7), ref ids, ",");
                                Pubfunc.f_appItemToList(grd.GetValText(r, 1), ref rtNames, ",");
                            }

                            // Keeps a copy of the current ids, because `ids` is overwritten with
                            // the selector's result below.
                            var oldIds = ids;
                            var frmEdt = new frm_SelTmp();

                            await frmEdt.ShowAndReturn(this, ids, rtNames, vm.DB);
                            if (frmEdt.DialogResult == DialogResult.OK)
                            {
                                ids = ((SelTmpViewModel)frmEdt.DataContext).RtIds;
                                rtNames = ((SelTmpViewModel)frmEdt.DataContext).RtNames;

                                // Goes backwards, so removing a row does not shift rows that have
                                // not been checked yet.
                                for (var r = grd.RowCount - 1; r >= 0; r--)
                                {
                                    // Ids are compared as whole comma-separated items, so a row
                                    // is kept only when its own id is still selected.
                                    if (!ContainsId(ids, grd.GetValText(r, 7)))
                                    {
                                        grd.RemoveAt(r);
                                    }
                                }
                                // Ids and names are paired by index, so the names list must have
                                // at least as many items as the ids list.
                                var idsary = ids.Split(new char[] { ',', });
                                var namesary = rtNames.Split(new char[] { ',', });
                                for (var r = 0; r < idsary.Length; r++)
                                {
                                    // Only ids absent from the list taken before the picker opened
                                    // get a new row, so existing rows keep their edited filter
                                    // expressions; the same whole-item match applies here.
                                    if (!ContainsId(oldIds, idsary[r]))
                                    {
                                        // Appends a row at index RowCount. It starts with an empty
                                        // expression and carries the current sub-server and sync
                                        // ids.
                                        grd.SetRow(grd.RowCount, new object[] {
                                            namesary[r],
                                            "",
                                            0,
                                            0,
                                            vm.SubServerId,
                                            vm.SyncId,
                                            idsary[r]
                                        });
                                    }
                                }
                            }
                        }
                        else if (frm == typeof(frm_Exp))
                        {
                            // Reads the current row's filter expression from column 2 and its id
                            // from column 7.
                            var exp = grd.GetValText(grd.CurrentRowIndex, 2);
                            var prmGuid = grd.GetValText(grd.CurrentRowIndex, 7);

                            var frmEdt = new frm_Exp();

                            // Opens the expression editor for a sync-scope WHERE expression and
                            // passes the row's id as the final argument.
                            await frmEdt.ShowAndReturn(this, exp, false, Enum_ExpDataType.ANYDATA, "", vm.DB, Enum_esExpUseFor.SYNCSCOPEWHERE, Enum_ExpDataType.ANYDATA, prmGuid);
                            if (frmEdt.DialogResult == DialogResult.OK)
                            {
                                exp = ((ExpViewModel)frmEdt.DataContext).Exp;
                                // Column 2 is written only on OK, so a cancelled edit leaves the
                                // expression unchanged.
                                grd.SetVal(grd.CurrentRowIndex, 2, exp);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // DoOperate is async void, so an exception is reported here as an error message
                // because the caller cannot catch it.
                await this.ShowErrorMessage(ex.Message);
            }
        }
    }
}
