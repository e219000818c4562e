/*
 * Partial frm_Main code that opens the main window's modal dialogs and passes their results to the
 * MainViewModel held in DataContext. Nearly every handler follows the same sequence: create the
 * form, await ShowAndReturn(this, ...), stop unless DialogResult is OK, then refresh the view
 * model. The refresh is RefreshNode(""), InitGlobalDept followed by RefreshDeptNode, or a tree
 * rebuild followed by RefreshNode. Dialog inputs come from the view model's State, the selected
 * tree item's key (split with TvNodeKey.SplitNodeKey), or the grid's current row. Delete and clear
 * actions ask for a Yes/No confirmation first, and the login flow decides between a forced
 * password setup and the normal login dialog.
 */
using System;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
#nullable disable


namespace DorreRen.Views
{
    public partial class frm_Main : frm_Base
    {
        /// <summary>
        /// Opens the mail filter dialog with a filter preset from the selected mail node, then
        /// deletes by whatever filter the user confirms. The view model's DelMailByFilter reads the
        /// filter from MailFilter, so that property is assigned before the delete call.
        /// </summary>
        private async void DelMailByFilter()
        {
            frm_EmailFilter f = new frm_EmailFilter();
            CESType_mailFilter filter = new CESType_mailFilter();
            // Each recognised mail node sets a date range and a send state. DateTime.MinValue
            // serves as an open start for the all-time nodes. nodmail_result and any other node
            // leave the new filter at its defaults.
            switch (((ViewModels.MainViewModel)DataContext).State.NodeType)
            {
                case Public.NodeType.nodmail_succ:
                    filter.startDate = DateTime.MinValue;
                    filter.endDate = DateTime.Now.Date;
                    filter.state = CESEnum_mailState.send_succ;
                    break;
                case Public.NodeType.nodmail_today:
                    filter.startDate = DateTime.Now.Date;
                    filter.endDate = DateTime.Now.Date;
                    filter.state = CESEnum_mailState.send_succ;
                    break;
                case Public.NodeType.nodmail_week:
                    // .Date truncates to midnight. For example, at 15:00 on the 10th the range
                    // becomes the 3rd 00:00 to the 10th 00:00.
                    filter.startDate = DateTime.Now.AddDays(-7).Date;
                    filter.endDate = DateTime.Now.Date;
                    filter.state = CESEnum_mailState.send_succ;
                    break;
                case Public.NodeType.nodmail_month:
                    // AddMonths clamps to the last valid day, so on March 31 the start becomes
                    // February 28 (or 29), truncated to midnight.
                    filter.startDate = DateTime.Now.AddMonths(-1).Date;
                    filter.endDate = DateTime.Now.Date;
                    filter.state = CESEnum_mailState.send_succ;
                    break;
                case Public.NodeType.nodmail_fail:
                    filter.startDate = DateTime.MinValue;
                    filter.endDate = DateTime.Now.Date;
                    filter.state = CESEnum_mailState.send_fail;
                    break;
                case Public.NodeType.nodmail_wait:
                    filter.startDate = DateTime.MinValue;
                    filter.endDate = DateTime.Now.Date;
                    filter.state = CESEnum_mailState.send_wait;
                    break;
                case Public.NodeType.nodmail_result:
                    break;
                default:
                    break;
            }
            await f.ShowAndReturn(this, filter);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).MailFilter = ((ViewModels.EmailFilterViewModel)f.DataContext).Filter;
            if (await ShowConfirmMessage(ResourceControl.LoadResString(52832, "确定要删除吗？"), "", MsBox.Avalonia.Enums.ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Question) != MsBox.Avalonia.Enums.ButtonResult.Yes)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).DelMailByFilter();
        }
        /// <summary>
        /// The SMS counterpart of DelMailByFilter. Here the node type comes from the selected tree
        /// item's key instead of State.NodeType.
        /// </summary>
        private async void DelByFilter()
        {
            frm_SmsFilter f = new frm_SmsFilter();

            cCESType_FilterSmQ filter = new cCESType_FilterSmQ();
            int stateIndex = 0; string NodeKey = "";
            // SplitNodeKey fills both ref variables. Only the second part is used below.
            Public.TvNodeKey.SplitNodeKey(tv.SelectedItem.Key, ref stateIndex, ref NodeKey);
            // int.Parse throws if that key part is not numeric, which ends the handler before any
            // dialog opens.
            switch ((Public.NodeType)int.Parse(NodeKey))
            {
                case Public.NodeType.nodSms_wait:
                    filter.State = CESEnum_SmState.send_wait;
                    break;
                case Public.NodeType.nodSms_succ:
                    filter.State = CESEnum_SmState.send_succ;
                    break;
                case Public.NodeType.nodSms_fail:
                    filter.State = CESEnum_SmState.send_fail;
                    break;
                default:
                    // Any node other than the three SMS state nodes opens the dialog on all
                    // states.
                    filter.State = CESEnum_SmState.send_all;
                    break;
            }
            await f.ShowAndReturn(this, filter);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).SmsFilter = ((ViewModels.SmsFilterViewModel)f.DataContext).Filter;
            if (await ShowConfirmMessage(ResourceControl.LoadResString(52832, "确定要删除吗？"), "", MsBox.Avalonia.Enums.ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Question) != MsBox.Avalonia.Enums.ButtonResult.Yes)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).DelByFilter();
        }
        /// <summary>
        /// Chooses the delete-all routine from the current node type. The six mail nodes (fail,
        /// wait, succ, month, today, week) go to mail deletion. nodmail_result and every other node
        /// go to DelAll.
        /// </summary>
        private async void OnDeleteAll(object? sender, RoutedEventArgs e)
        {
            var stat = ((ViewModels.MainViewModel)DataContext).State;
            if (stat.NodeType == Public.NodeType.nodmail_fail || stat.NodeType == Public.NodeType.nodmail_wait || stat.NodeType == Public.NodeType.nodmail_succ
                || stat.NodeType == Public.NodeType.nodmail_month || stat.NodeType == Public.NodeType.nodmail_today || stat.NodeType == Public.NodeType.nodmail_week)
            {
                DelMailAll();
            }
            else
            {
                DelAll();
            }
        }
        /// <summary>
        /// A single Yes/No confirmation guards the view model's DelMailAll. Any answer other than
        /// Yes leaves the data untouched.
        /// </summary>
        private async void DelMailAll()
        {
            if (await ShowConfirmMessage(ResourceControl.LoadResString(52832, "确定要删除吗？"), "", MsBox.Avalonia.Enums.ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Question) != MsBox.Avalonia.Enums.ButtonResult.Yes)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).DelMailAll();
        }
        /// <summary>
        /// Same confirmation pattern, but it calls the view model's general DeleteAll.
        /// </summary>
        private async void DelAll()
        {
            if (await ShowConfirmMessage(ResourceControl.LoadResString(52832, "确定要删除吗？"), "", MsBox.Avalonia.Enums.ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Question) != MsBox.Avalonia.Enums.ButtonResult.Yes)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).DeleteAll();
        }
        //-- 全部清除定时任务日志
        private async void ClearTaskScheLog()
        {
            // Two prompts run in order. Declining the first cancels everything. The second only
            // decides whether to export first, so answering No still clears the log. The export
            // runs before the clear, so the saved log includes the entries about to be removed.
            if (await ShowConfirmMessage(ResourceControl.LoadResString(52852, "确定要清除日志?"), "", MsBox.Avalonia.Enums.ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Question) != MsBox.Avalonia.Enums.ButtonResult.Yes)
            {
                return;
            }
            if (await ShowConfirmMessage(ResourceControl.LoadResString(52886, "清除前是否导出日志？"), "", MsBox.Avalonia.Enums.ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Question) == MsBox.Avalonia.Enums.ButtonResult.Yes)
            {
                ((ViewModels.MainViewModel)DataContext).SaveTaskScheLog();
            }
            ((ViewModels.MainViewModel)DataContext).ClearTaskScheLog();
        }
        /// <summary>
        /// One confirmation, then the view model clears the log.
        /// </summary>
        private async void ClearLog()
        {
            if (await ShowConfirmMessage(ResourceControl.LoadResString(52852, "确定要清除日志?"), "", MsBox.Avalonia.Enums.ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Question) != MsBox.Avalonia.Enums.ButtonResult.Yes)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).ClearLog();
        }
        /// <summary>
        /// Returns a Task rather than void, so callers can await the backup. With isAll the dialog
        /// receives application id 0. Otherwise the id comes from the Id column of the current grid
        /// row, and the method returns silently without a dialog if that cell is not numeric. For
        /// example, a row whose Id cell reads "12" opens the dialog with 12.
        /// </summary>
        private async Task BackUpDB(bool isAll)
        {
            int AppId = 0;
            if (!isAll)
            {
                Public.StateSet stateSet = ((ViewModels.MainViewModel)DataContext).State;
                if (!Public.Global.IsNumeric(grd.GetValText(grd.CurrentRowIndex, stateSet.Col_Id))) { return; }
                AppId = grd.GetValInt(grd.CurrentRowIndex, stateSet.Col_Id);
            }
            frm_BackUp f = new frm_BackUp();
            await f.ShowAndReturn(this, AppId);
            if (f.DialogResult == Public.DialogResult.OK)
            {
                await ShowSuccessMessage(ResourceControl.LoadResString("R44202", "备份成功"));
            }
        }
        /// <summary>
        /// Shows the restore-all dialog. Its result is not checked and nothing is refreshed
        /// afterwards.
        /// </summary>
        private async void RestoreAll()
        {
            frm_RestoreAll f = new frm_RestoreAll();
            await f.ShowAndReturn(this);
        }
        /// <summary>
        /// Reads the application id from State.Col_Id but the name from fixed grid column 3.
        /// </summary>
        private async void OnRestoreDB(object? sender, RoutedEventArgs e)
        {
            Public.StateSet stateSet = ((ViewModels.MainViewModel)DataContext).State;
            int iAppId = grd.GetValInt(grd.CurrentRowIndex, stateSet.Col_Id);
            string sAppName = grd.GetValText(grd.CurrentRowIndex, 3);
            // The warning text holds two @ marks, and the array supplies the application name for
            // both. Only Yes continues to the restore dialog.
            if (await ShowConfirmMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(44487, "您正在对 @ 数据库进行恢复数据的操作, 此操作将覆盖 @ 数据库中的现有数据，是否继续?"), new string[] { sAppName, sAppName }), "", MsBox.Avalonia.Enums.ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Question) != MsBox.Avalonia.Enums.ButtonResult.Yes)
            {
                return;
            }
            frm_Restore f = new frm_Restore();
            await f.ShowAndReturn(this, iAppId, sAppName);
            // After a successful restore, a PurviewChanged message with an empty payload is sent
            // before the success message is shown.
            if (f.DialogResult == Public.DialogResult.OK)
            {
                ((ViewModels.MainViewModel)DataContext).SendESMsg(CESEnum_IMesop.PurviewChanged, "");
                await ShowSuccessMessage(ResourceControl.LoadResString("R44412", "恢复成功"));
            }
        }
        /// <summary>
        /// Opens the backup-plan dialog for the given task id. On OK it refreshes the current node
        /// and then broadcasts PurviewChanged.
        /// </summary>
        private async void Bkplan(int taskld)
        {
            frm_Bkplan f = new frm_Bkplan();
            await f.ShowAndReturn(this, taskld);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
            // 通讯数据
            ((ViewModels.MainViewModel)DataContext).SendESMsg(CESEnum_IMesop.PurviewChanged, "");
        }
        /// <summary>
        /// Same pattern for log backup plans: refresh first, then the PurviewChanged broadcast.
        /// </summary>
        private async void LogBkplan(int taskld)
        {
            frm_LogBkplan f = new frm_LogBkplan();
            await f.ShowAndReturn(this, taskld);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
            ((ViewModels.MainViewModel)DataContext).SendESMsg(CESEnum_IMesop.PurviewChanged, "");
        }
        private async void GlbUser(int userId)
        {
            // The department id is parsed from State.NodeKey before the dialog opens. A
            // non-numeric key throws here, and the user dialog never appears.
            int deptId = int.Parse(((ViewModels.MainViewModel)DataContext).State.NodeKey);
            frm_User f = new frm_User();
            await f.ShowAndReturn(this, userId, deptId);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
        }
        /// <summary>
        /// For a new department, the selected department's key is passed as the parent id (0 at the
        /// address book's own node) and the department id is 0. For an edit, the key is the
        /// department id itself.
        /// </summary>
        private async void ShowDept(bool isNew)
        {
            // The selected item is dereferenced directly, so a tree selection is required. Its
            // full key is kept for RefreshDeptNode after the dialog.
            var item = tv.SelectedItem;
            string m_sKey = item.Key;
            int nodeType = 0; string nodeKey = "";
            Public.TvNodeKey.SplitNodeKey(m_sKey, ref nodeType, ref nodeKey);
            frm_Dept f = new frm_Dept();
            // For an edit, Convert.ToInt32 requires a numeric key part.
            await f.ShowAndReturn(this, isNew ? 0 : Convert.ToInt32(nodeKey), isNew && nodeType == (int)Public.NodeType.nodDept ? Convert.ToInt32(nodeKey) : 0);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).InitGlobalDept();
            ((ViewModels.MainViewModel)DataContext).RefreshDeptNode(m_sKey);
        }
        /// <summary>
        /// Passes the selected node's key part as an integer whatever the node type, so a
        /// non-numeric key throws before the order dialog opens.
        /// </summary>
        private async void DeptOrder()
        {
            var item = tv.SelectedItem;
            string m_sKey = item.Key;
            int nodeType = 0; string nodeKey = "";
            Public.TvNodeKey.SplitNodeKey(m_sKey, ref nodeType, ref nodeKey);
            frm_DeptOrder f = new frm_DeptOrder();
            await f.ShowAndReturn(this, System.Convert.ToInt32(nodeKey));
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).InitGlobalDept();
            ((ViewModels.MainViewModel)DataContext).RefreshDeptNode(m_sKey);
        }
        /// <summary>
        /// The MaintainUser system setting is checked before anything else. When it is off, only an
        /// error message is shown.
        /// </summary>
        private async void ImportUser()
        {
            if (!Public.Global.m_oSysSetting.MaintainUser)
            {
                ShowErrorMessage(ResourceControl.LoadResString("R50294", "用户信息不可维护"));
                return;
            }
            // The key is captured before the dialog, so the refresh targets the node that was
            // selected when the import started.
            var item = tv.SelectedItem; string m_sKey = item.Key;
            frm_ImportUser f = new frm_ImportUser();
            await f.ShowAndReturn(this);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).InitGlobalDept();
            ((ViewModels.MainViewModel)DataContext).RefreshDeptNode(m_sKey);
        }
        /// <summary>
        /// Same flow as ImportUser but without the MaintainUser check.
        /// </summary>
        private async void ImportDept()
        {
            var item = tv.SelectedItem; string m_sKey = item.Key;
            frm_ImportDept f = new frm_ImportDept();
            await f.ShowAndReturn(this);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).InitGlobalDept();
            ((ViewModels.MainViewModel)DataContext).RefreshDeptNode(m_sKey);
        }
        private async void SetSyncService()
        {
            Public.StateSet stateSet = ((ViewModels.MainViewModel)DataContext).State;
            // The application name comes from fixed column 3 and the service name from
            // State.Col_Name, both on the current grid row.
            string sAppName = grd.GetValText(grd.CurrentRowIndex, 3), sServName = grd.GetValText(grd.CurrentRowIndex, stateSet.Col_Name);
            frm_Sync f = new frm_Sync();
            await f.ShowAndReturn(this, sAppName, sServName);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
        }
        /// <summary>
        /// Interval and option dialogs only need the current node redrawn after OK.
        /// </summary>
        private async void SetSysInterval()
        {
            frm_OpInterval f = new frm_OpInterval();
            await f.ShowAndReturn(this);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
        }
        private async void SetOption()
        {
            frm_SysOption f = new frm_SysOption();
            await f.ShowAndReturn(this);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
        }
        /// <summary>
        /// The prompt-service, SMTP and SMS settings each rebuild their own tree branch before
        /// RefreshNode, so the refreshed node reflects the rebuilt branch.
        /// </summary>
        private async void SetPrompService()
        {
            frm_Im f = new frm_Im();
            await f.ShowAndReturn(this);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).InitIm_tree();
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
        }
        private async void SetSmtp()
        {
            frm_Mail f = new frm_Mail();
            await f.ShowAndReturn(this);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).InitSmtp_tree();
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
        }
        private async void SetSms()
        {
            // The try/catch turns failures from the dialog or the tree rebuild into an error
            // message rather than letting them propagate out of an async void method.
            try
            {
                frm_Sms f = new frm_Sms();
                await f.ShowAndReturn(this);
                if (f.DialogResult != Public.DialogResult.OK)
                {
                    return;
                }
                ((ViewModels.MainViewModel)DataContext).InitSms_tree();
                ((ViewModels.MainViewModel)DataContext).RefreshNode("");
            }
            catch (Exception ex)
            {
                await ShowErrorMessage(ex.Message);
            }
        }
        private async void SetShareDoc()
        {
            frm_ShareDoc f = new frm_ShareDoc();
            await f.ShowAndReturn(this);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
        }
        /// <summary>
        /// AI settings rebuild the AI tree with InitTree_AI before the node refresh.
        /// </summary>
        private async void SetAiSetting()
        {
            frm_AiSetting f = new frm_AiSetting();
            await f.ShowAndReturn(this);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).InitTree_AI();
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
        }
        /// <summary>
        /// Passes the id through unchanged, which is empty when called without an argument. The
        /// dialog decides what an empty id means.
        /// </summary>
        private async void EditAiModelParam(string id = "")
        {
            frm_AiModelParam f = new frm_AiModelParam();
            await f.ShowAndReturn(this, id);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
        }
        /// <summary>
        /// Same contract as EditAiModelParam, using the Coze parameter dialog.
        /// </summary>
        private async void EditAiCozeParam(string id = "")
        {
            frm_AiCozeParam f = new frm_AiCozeParam();
            await f.ShowAndReturn(this, id);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
        }
        /// <summary>
        /// Web and BI settings only refresh the current node after OK.
        /// </summary>
        private async void SetESWeb()
        {
            frm_ESWeb f = new frm_ESWeb();
            await f.ShowAndReturn(this);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
        }
        private async void SetESBI()
        {
            frm_ESBI f = new frm_ESBI();
            await f.ShowAndReturn(this);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
        }
        /// <summary>
        /// Shows the database check dialog for the given application. No result is read.
        /// </summary>
        private async void ShowDBCheck(int appId)
        {
            frm_DBCheck f = new frm_DBCheck();
            await f.ShowAndReturn(this, appId);
        }
        /// <summary>
        /// Uses the same department refresh as the department dialogs, keyed by the node selected
        /// before the dialog opened.
        /// </summary>
        private async void HomeInfo()
        {
            var item = tv.SelectedItem;
            string m_sKey = item.Key;
            frm_HomeInfo f = new frm_HomeInfo();
            await f.ShowAndReturn(this);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).InitGlobalDept();
            ((ViewModels.MainViewModel)DataContext).RefreshDeptNode(m_sKey);
        }
        private async void TaskHis()
        {
            // Both the id and the name come from State columns, unlike OnRestoreDB, which reads
            // the name from column 3.
            Public.StateSet stateSet = ((ViewModels.MainViewModel)DataContext).State;
            int iAppId = grd.GetValInt(grd.CurrentRowIndex, stateSet.Col_Id);
            string sAppName = grd.GetValText(grd.CurrentRowIndex, stateSet.Col_Name);
            frm_TaskHis f = new frm_TaskHis();
            f.ShowAndReturn(this, iAppId, sAppName);
        }
        /// <summary>
        /// The four security dialogs and AppMaxUn ignore the dialog result and refresh nothing.
        /// </summary>
        private async void SetSafePwd()
        {
            frm_SafePwd f = new frm_SafePwd();
            await f.ShowAndReturn(this);
        }
        private async void SetSafeAcl()
        {
            frm_SafeAcl f = new frm_SafeAcl();
            await f.ShowAndReturn(this);
        }
        private async void SetSafeTmp()
        {
            frm_SafeTmp f = new frm_SafeTmp();
            await f.ShowAndReturn(this);
        }
        private async void SetSafeIp()
        {
            frm_SafeIp f = new frm_SafeIp();
            await f.ShowAndReturn(this);
        }
        private async void AppMaxUn()
        {
            frm_AppMaxUn f = new frm_AppMaxUn();
            await f.ShowAndReturn(this);
        }
        /// <summary>
        /// A new application appears only after RefreshNode runs on OK.
        /// </summary>
        private async void AppNew()
        {
            frm_AppNew f = new frm_AppNew();
            await f.ShowAndReturn(this);
            if (f.DialogResult != Public.DialogResult.OK)
            {
                return;
            }
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
        }
        private async void AppProp()
        {
            // The id column comes from the view model's IdCol rather than State.Col_Id. int.Parse
            // throws on a non-numeric cell, whereas BackUpDB checks the cell first.
            int iAppId = int.Parse(grd.GetValText(grd.CurrentRowIndex, ((ViewModels.MainViewModel)DataContext).IdCol));
            frm_AppProp f = new frm_AppProp();
            await f.ShowAndReturn(this, iAppId);
            if (f.DialogResult != Public.DialogResult.OK)
                return;
            ((ViewModels.MainViewModel)DataContext).RefreshNode("");
        }
        /// <summary>
        /// After the ini dialog, AfterSetOptionIni runs instead of a node refresh.
        /// </summary>
        private async void SetOptionIni()
        {
            frm_Ini f = new frm_Ini();
            await f.ShowAndReturn(this);
            if (f.DialogResult != Public.DialogResult.OK)
                return;
            ((ViewModels.MainViewModel)DataContext).AfterSetOptionIni();
        }
        /// <summary>
        /// Registration and About dialogs are shown without checking their results.
        /// </summary>
        private async void Regist()
        {
            frm_Register f = new frm_Register();
            await f.ShowAndReturn(this);
        }
        private async void About()
        {
            frm_About f = new frm_About();
            await f.ShowAndReturn(this);
        }
        /// <summary>
        /// Opens the password dialog with the "password is null" flag set to false, then reads
        /// PwdIsNull back from the dialog's view model.
        /// </summary>
        private async void ChgPwd()
        {
            frm_ChgPwd f_chgPwd = new frm_ChgPwd();
            bool bSysPwdIsNull = false;
            await f_chgPwd.ShowAndReturn(this, bSysPwdIsNull);
            bSysPwdIsNull = ((ViewModels.ChgPwdViewModel)f_chgPwd.DataContext).PwdIsNull;
            // Logout happens only when the dialog returned OK and its view model reports PwdIsNull
            // as true.
            if (f_chgPwd.DialogResult == Public.DialogResult.OK & bSysPwdIsNull == true)
                ((ViewModels.MainViewModel)DataContext).Logout();
        }
        /// <summary>
        /// The login outcome is always passed to AfterLogin, including false. Exceptions from the
        /// flow are shown as an error message.
        /// </summary>
        private async void Login()
        {
            try
            {
                bool isSuccess = await _Login();
                ((ViewModels.MainViewModel)DataContext).AfterLogin(isSuccess);
            }
            catch (Exception ex)
            {
                await ShowErrorMessage(ex.Message);
            }
        }
        /// <summary>
        /// Reading the ini and checking the database must succeed first. On failure the message is
        /// shown with the window's Title and the login fails.
        /// </summary>
        private async Task<bool> _Login()
        {
            try
            {
                Public.Global.ReadIniCheckDb();
            }
            catch (Exception ex)
            {
                await ShowErrorMessage(ex.Message, Title);
                return false;
            }
            // The global settings repository and a local one are both connected with the same
            // connection state. The local one loads the options.
            Public.Global.m_oESSysSettingRepo.Connect(Public.Global.g_connState);
            ESSysSettingRepo sysSetRepo = new ESSysSettingRepo();
            sysSetRepo.Connect(Public.Global.g_connState);
            cESSysSetting sysSet = sysSetRepo.GetOption();
            // A non-zero ErrNumber means the options could not be read, so the login fails after
            // showing the description.
            if (sysSetRepo.ErrNumber != 0)
            {
                ShowErrorMessage(sysSetRepo.ErrDescription);
                return false;
            }
            else
            {
                // IsNullOrEmpty treats both null and "" as no system password. In that case the
                // user must set one, and an OK from that dialog counts as a successful login
                // without showing frm_Login.
                if (String.IsNullOrEmpty(sysSet.SysPwd))
                {
                    frm_ChgPwd f_chgPwd = new frm_ChgPwd();
                    bool bSysPwdIsNull = true;
                    await f_chgPwd.ShowAndReturn(this, bSysPwdIsNull);
                    return f_chgPwd.DialogResult == Public.DialogResult.OK;
                }
                else
                {
                    // When a password exists, only an OK from the login dialog counts as success.
                    frm_Login f = new frm_Login();
                    await f.ShowAndReturn(this);
                    return f.DialogResult == Public.DialogResult.OK;
                }
            }
        }
    }
}
