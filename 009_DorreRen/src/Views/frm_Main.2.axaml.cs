/*
 * Code-behind for the main window's menus and toolbar. Most click handlers cast DataContext to
 * MainViewModel and call the view-model method of the same or a close name. Delete, clear and
 * search actions go through local handlers instead, which first ask for a password, a Yes/No
 * confirmation or a filter dialog. DoOperate handles incoming WinMessage requests: for OpenForm it
 * picks a local method by the requested form type and casts the message's optional argument for
 * it. The search handlers pre-fill a filter from the selected tree node's type, store the accepted
 * filter on the view model, then select a result node in tv, adding it first if it is missing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using DorreRen.Messenger;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.ViewModels;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views;

public partial class frm_Main : frm_Base
{
    /// <summary>
    /// Forwards straight to the view model with no confirmation step. The one-line handlers below
    /// follow the same pattern.
    /// </summary>
    private void BackupClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // This is a direct cast, so a DataContext of another type throws InvalidCastException. A
        // null DataContext fails on the call below.
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Backup();
    }

    /// <summary>
    /// Goes through OnRestoreDB rather than calling the view model directly.
    /// </summary>
    private void RestoreClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        OnRestoreDB(sender, e);
    }

    private void EnableClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Enable();
    }

    private void DisableClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Disable();
    }

    /// <summary>
    /// Routed through OnDel so the VerifyPwd check runs before any item is deleted.
    /// </summary>
    private void DelClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        OnDel(sender, e);
    }

    private void SetClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Set();
    }

    private void StartClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Start();
    }

    private void StopClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Stop();
    }

    private void RestartClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Restart();
    }

    private void NewClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.New();
    }

    private void HistoryClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.History();
    }

    private void TerminatedClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Terminated();
    }

    /// <summary>
    /// OnDeleteByFilter chooses between the mail delete and the general delete by node type.
    /// </summary>
    private void DeleteByFilterClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        OnDeleteByFilter(sender, e);
    }

    /// <summary>
    /// Delegates to OnDeleteAll rather than the view model.
    /// </summary>
    private void DeleteAllClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        OnDeleteAll(sender, e);
    }

    private void MailresendClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Mailresend();
    }

    private void SysSettingClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.SysSetting();
    }

    private void BackupAllClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.BackupAll();
    }

    private void RestoreAllClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.RestoreAll();
    }

    private void MaxUnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.MaxUn();
    }

    private void RegDsClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.RegDs();
    }

    /// <summary>
    /// OnSearch chooses the log, task or IM filter dialog from the selected node type.
    /// </summary>
    private void SearchClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        OnSearch(sender, e);
    }

    private void SaveLogClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.SaveLog();
    }

    /// <summary>
    /// OnClearLog chooses between clearing the task-schedule log and the system log.
    /// </summary>
    private void ClearLogClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        OnClearLog(sender, e);
    }

    private void SaveImClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.SaveIm();
    }

    /// <summary>
    /// OnClearIm asks for Yes/No confirmation before the view model clears anything.
    /// </summary>
    private void ClearImClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        OnClearIm(sender, e);
    }

    private void SearchSaveAsClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.SearchSaveAs();
    }

    private void ExportToTxtClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.ExportToTxt();
    }

    private void HelpClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Help();
    }

    private void SyncClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Sync();
    }

    /// <summary>
    /// The handler name and the view-model method differ; it calls GlobalInfo.
    /// </summary>
    private void GlobalClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.GlobalInfo();
    }

    private void NewDeptClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.NewDept();
    }

    private void OrderClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Order();
    }

    private void ImportDeptClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.ImportDept();
    }

    private void ImportUserClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.ImportUser();
    }

    private void ExportDeptClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.ExportDept();
    }

    private void ExportUserClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.ExportUser();
    }

    private void DeptPropClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.DeptProp();
    }

    /// <summary>
    /// OnDeptDel shows the selected node's name in a confirmation before DeptDel runs.
    /// </summary>
    private void DeptDelClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        OnDeptDel(sender, e);
    }

    private void EditClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Edit();
    }

    private void OpenClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Open();
    }

    private void DefaultClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Default();
    }

    private void DBCheckClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.DBCheck();
    }

    private void ShowServerLogClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.ShowServerLog();
    }

    private void RefreshClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.Refresh();
    }

    /// <summary>
    /// Only the OpenForm command is handled. A null message or any other command returns with no
    /// effect.
    /// </summary>
    protected override void DoOperate(WinMessage m)
    {
        if (m == null) return;
        if (m.Command == CESEnum_WinMessageCommand.OpenForm)
        {
            // The direct cast means a frmTyp value that is not a Type throws. A null value matches
            // no branch, so nothing opens.
            Type tx = (Type)PubHelper.GetPropertyValue(m.Data, "frmTyp");
            // Only the branches that take an argument read o. Their unboxing casts need frmData to
            // hold exactly that boxed type: a boxed long sent for frm_Bkplan throws
            // InvalidCastException, and null throws NullReferenceException for the bool and int
            // cases.
            object o = PubHelper.GetPropertyValue(m.Data, "frmData");

            // Each branch compares Type objects for exact equality, so a subclass of a listed form
            // matches nothing. The first match runs and the rest of the chain is skipped.
            if (tx == typeof(frm_Login)) Login();
            else if (tx == typeof(frm_ChgPwd)) ChgPwd();
            else if (tx == typeof(frm_About)) About();
            else if (tx == typeof(frm_Register)) Regist();

            // 系统全局设置
            else if (tx == typeof(frm_Ini)) SetOptionIni();
            else if (tx == typeof(frm_AppNew)) AppNew();
            else if (tx == typeof(frm_AppProp)) AppProp();
            else if (tx == typeof(frm_AppMaxUn)) AppMaxUn();
            else if (tx == typeof(frm_SafePwd)) SetSafePwd();
            else if (tx == typeof(frm_SafeAcl)) SetSafeAcl();
            else if (tx == typeof(frm_SafeTmp)) SetSafeTmp();
            else if (tx == typeof(frm_SafeIp)) SetSafeIp();
            // 数据库备份和还原
            else if (tx == typeof(frm_BackUp)) BackUpDB((bool)o);
            else if (tx == typeof(frm_RestoreAll)) RestoreAll();
            // 计划备份和计划备份日志
            else if (tx == typeof(frm_Bkplan)) Bkplan((int)o);
            else if (tx == typeof(frm_LogBkplan)) LogBkplan((int)o);
            // 服务器进程历史
            else if (tx == typeof(frm_TaskHis)) TaskHis();
            // 单个用户信息（新增用户，修改属性，注册属性）
            else if (tx == typeof(frm_User)) GlbUser((int)o);
            // 全局统计 
            else if (tx == typeof(frm_HomeInfo)) HomeInfo();
            // 显示部门
            else if (tx == typeof(frm_Dept)) ShowDept((bool)o);
            // 部门排序
            else if (tx == typeof(frm_DeptOrder)) DeptOrder(); 
            // 导入用户和部门
            else if (tx == typeof(frm_ImportUser)) ImportUser();
            else if (tx == typeof(frm_ImportDept)) ImportDept();
            // 数据同步
            else if (tx == typeof(frm_Sync)) SetSyncService();
            // 服务器运行间隔
            else if (tx == typeof(frm_OpInterval)) SetSysInterval();
            // 系统选项
            else if (tx == typeof(frm_SysOption)) SetOption();
            // 消息配置
            else if (tx == typeof(frm_Im)) SetPrompService();
            else if (tx == typeof(frm_Mail)) SetSmtp();
            else if (tx == typeof(frm_Sms)) SetSms();
            // 共享文档服务器
            else if (tx == typeof(frm_ShareDoc)) SetShareDoc();
            // AI配置和参数
            else if (tx == typeof(frm_AiSetting)) SetAiSetting();
            else if (tx == typeof(frm_AiModelParam)) EditAiModelParam((String)o);
            else if (tx == typeof(frm_AiCozeParam)) EditAiCozeParam((String)o);
            // ES_Web 配置
            else if (tx == typeof(frm_ESWeb)) SetESWeb();
            // ES_BI 配置
            else if (tx == typeof(frm_ESBI)) SetESBI();
            // 数据库检测
            else if (tx == typeof(frm_DBCheck)) ShowDBCheck((int)o);
        }
    }
    /// <summary>
    /// ESSpace的基础删除按钮操作
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnDel(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Deletion only goes ahead when VerifyPwd returns true. A cancelled prompt, a wrong
        // password or a failed settings read all stop it here, so DeleteItemAsync never runs.
        if(await VerifyPwd())
        {
            // Runs only after VerifyPwd has resolved to true.
            DeleteItemAsync();
        }
    }
    /// <summary>
    /// 验证密码
    /// </summary>
    /// <returns></returns>
    private async Task<bool> VerifyPwd()
    {
        // Loads the ESTmpSafe settings through a repository on the global connection. A null
        // result is treated as a read failure and reported with the repository's ErrDescription.
        ESTmpSafeRepo tsro = new ESTmpSafeRepo();
        tsro.Connect(Global.g_connState);
        ESTmpSafe oTmpSafe = tsro.GetOne();
        if (oTmpSafe == null)
        {
            await this.ShowErrorMessage(tsro.ErrDescription);
            return false;
        }
        // When DelAppNeedPwd is off, no prompt is shown and the delete is allowed at once.
        if (!oTmpSafe.DelAppNeedPwd)
        {
            return true;
        }
        String strPromp, sPwd;
        // A null or empty DelPwd means no delete password is set, so the user is asked for the
        // login password. The prompt text here and the check below both follow this same test, so
        // they always agree.
        if (String.IsNullOrEmpty(oTmpSafe.DelPwd))
            strPromp = ResourceControl.LoadResString("R87305", "请输入登录密码");
        else
            strPromp = ResourceControl.LoadResString("R87306", "请输入删除密码");
        // sPwd starts empty and is only read inside the OK branch. A cancelled dialog therefore
        // never reaches either password check.
        sPwd = "";
        frm_InputBox f = new frm_InputBox();
        // The call is awaited, so DialogResult is read only after the dialog has closed.
        await f.ShowAndReturn(this, strPromp, ResourceControl.LoadResString("R29002", "身份确认"), true, false);
        if (f.DialogResult == DialogResult.OK)
        {
            // The typed text comes from the dialog's InputBoxViewModel.
            sPwd = ((InputBoxViewModel)f.DataContext).Input;
            if (String.IsNullOrEmpty(oTmpSafe.DelPwd))
            {
                // Login-password path: the typed text is passed to ESSysSettingRepo.CheckPwd on
                // the same global connection. A false result shows the wrong-password message and
                // refuses the delete.
                ESSysSettingRepo ssro = new ESSysSettingRepo();
                ssro.Connect(Global.g_connState);
                if (!ssro.CheckPwd(sPwd, false))
                {
                    await this.ShowErrorMessage(ResourceControl.LoadResString("R29003", "口令错误，您不能继续下面的操作。"));
                    return false;
                }
            }
            else
            {
                // Delete-password path: DelPwd is compared with the SM3_Str digest of the typed
                // text, so it must hold a digest in the same form. The comparison is an ordinal,
                // case-sensitive string match, so a digest stored in different letter case never
                // matches.
                if (DBHelper.SM3_Str(sPwd) != oTmpSafe.DelPwd)
                {
                    await this.ShowErrorMessage(ResourceControl.LoadResString("R29003", "口令错误，您不能继续下面的操作。"));
                    return false;
                }
            }
            // Reached only after one of the two checks has passed.
            return true;
        }
        // Cancelling or closing the prompt returns false with no error message.
        return false;
    }
    /// <summary>
    /// Dispatches on the selected node type. Log nodes, task-schedule nodes and IM nodes each get
    /// their own filter dialog; any other node type does nothing.
    /// </summary>
    private async void OnSearch(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel mvm = (MainViewModel)DataContext;
        switch (mvm.State.NodeType)
        {
            case NodeType.nodLog:
            case NodeType.nodlog_today:
            case NodeType.nodlog_week:
            case NodeType.nodlog_month:
                SearchLog();
                break;
            case NodeType.nodTask:
            case NodeType.nodTaskSch:
            case NodeType.nodTaskSchCom:
            case NodeType.nodTaskSchWait:
                SearchTask();
                break;
            case NodeType.nodImWait:
            case NodeType.nodImWaitNormal:
            case NodeType.nodImWaitWx:
            case NodeType.nodImSucc:
            case NodeType.nodImSuccNormal:
            case NodeType.nodImSuccNormalToday:
            case NodeType.nodImSuccNormalWeek:
            case NodeType.nodImSuccNormalMonth:
            case NodeType.nodImSuccWx:
            case NodeType.nodImSuccWxToday:
            case NodeType.nodImSuccWxWeek:
            case NodeType.nodImSuccWxMonth:
            case NodeType.nodImFail:
            case NodeType.nodImFailNormal:
            case NodeType.nodImFailWx:
            case NodeType.nodImResult:
                SearchIm();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Pre-fills the log filter's date range from the node type, then lets the user edit it in
    /// frm_LogFilter.
    /// </summary>
    private async Task SearchLog()
    {
        CESType_FilterSysLog f = new CESType_FilterSysLog();
        MainViewModel mvm = (MainViewModel)DataContext;
        switch (mvm.State.NodeType)
        {
            case NodeType.nodLog:
                // DateTime.MinValue opens the range at its earliest point, so the whole-history
                // node covers every earlier entry.
                f.StartDate = DateTime.MinValue;
                // .Date cuts the current time to midnight, so each range ends at the start of
                // today.
                f.EndDate = DateTime.Now.Date;
                break;
            case NodeType.nodlog_today:
                f.StartDate = DateTime.Now.Date;
                f.EndDate = DateTime.Now.Date;
                break;
            case NodeType.nodlog_week:
                // The week range starts seven days back. For example, if today is the 10th,
                // StartDate is the 3rd at midnight.
                f.StartDate = DateTime.Now.Date.AddDays(-7);
                f.EndDate = DateTime.Now.Date;
                break;
            case NodeType.nodlog_month:
                // AddMonths clamps to the last valid day. On the 31st, when the previous month has
                // 30 days, StartDate becomes the 30th of that month.
                f.StartDate = DateTime.Now.Date.AddMonths(-1);
                f.EndDate = DateTime.Now.Date;
                break;
        }
        // CreateLogFilterForm
        frm_LogFilter lf = new frm_LogFilter();
        await lf.ShowAndReturn(this, f);
        if (lf.DialogResult == DialogResult.OK)
        {
            // The filter from the dialog's view model replaces the pre-filled defaults, including
            // any dates the user changed.
            mvm.LogFilter = ((LogFilterViewModel)lf.DataContext).Filter;
            // The result node NodeKey(8, 27) is added under NodeKey(1, 8) only when absent, so
            // repeated searches reuse one node instead of adding duplicates.
            if (tv.GetNode(TvNodeKey.NodeKey(8, 27)) == null)
            {
                tv.AddNode(TvNodeKey.NodeKey(8, 27), ResourceControl.LoadResString(52805, ""), TvNodeKey.NodeKey(1, 8), "folder");
            }
            // The node is looked up again rather than kept from AddNode, so the newly added node
            // and an existing one are selected the same way.
            tv.SelectedItem = tv.GetNode(TvNodeKey.NodeKey(8, 27));
        }
    }

    /// <summary>
    /// The task filter always starts with the full date range and auto_None as the task type. Only
    /// State depends on the node type.
    /// </summary>
    private async Task SearchTask()
    {
        CESType_FilterTaskSche f = new CESType_FilterTaskSche();
        f.StartDate = DateTime.MinValue;
        f.EndDate = DateTime.Now.Date;
        f.TaskType = CESEnum_AutoTaskType.auto_None;
        MainViewModel mvm = (MainViewModel)DataContext;
        switch (mvm.State.NodeType)
        {
            case NodeType.nodTask:
            case NodeType.nodTaskSch:
                // -1 is used for both nodTask and nodTaskSch, while nodTaskSchCom gets 1 and
                // nodTaskSchWait gets 0.
                f.State = -1;
                break;
            case NodeType.nodTaskSchCom:
                f.State = 1;
                break;
            case NodeType.nodTaskSchWait:
                f.State = 0;
                break;
        }
        // CreateFilterForm
        frm_TaskScheFilter tf = new frm_TaskScheFilter();
        // Awaited, so the filter is read only after the dialog has closed with a result.
        await tf.ShowAndReturn(this, f);
        if (tf.DialogResult == DialogResult.OK)
        {
            mvm.TaskScheFilter = ((TaskScheFilterViewModel)tf.DataContext).Filter;
            // Same lazy pattern as the log search: NodeKey(52, 55) is created under NodeKey(1, 6)
            // on first use, then selected.
            if (tv.GetNode(TvNodeKey.NodeKey(52, 55)) == null)
            {
                tv.AddNode(TvNodeKey.NodeKey(52, 55), ResourceControl.LoadResString(52805, ""), TvNodeKey.NodeKey(1, 6), "folder");
            }
            tv.SelectedItem = tv.GetNode(TvNodeKey.NodeKey(52, 55));
        }
    }

    /// <summary>
    /// Each IM node maps to a State (enu_None, enu_Succ or enu_Timeout), a Target (normal, wx or
    /// normal_wx) and a date range built like the log ranges.
    /// </summary>
    private async Task SearchIm()
    {
        // dtNow is computed once, so every case uses the same midnight value even if the clock
        // crosses midnight while this method runs.
        DateTime dtNow = DateTime.Now.Date;
        CESType_ImFilter f = new CESType_ImFilter();
        MainViewModel mvm = (MainViewModel)DataContext;
        switch (mvm.State.NodeType)
        {
            // The waiting, success and failure parent nodes use normal_wx, so they cover both
            // targets at once.
            case NodeType.nodImWait:
                f.StartDate = DateTime.MinValue;
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_None;
                f.Target = CESEnum_ImQTarget.normal_wx;
                break;
            case NodeType.nodImWaitNormal:
                f.StartDate = DateTime.MinValue;
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_None;
                f.Target = CESEnum_ImQTarget.normal;
                break;
            case NodeType.nodImWaitWx:
                f.StartDate = DateTime.MinValue;
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_None;
                f.Target = CESEnum_ImQTarget.wx;
                break;
            case NodeType.nodImSucc:
                f.StartDate = DateTime.MinValue;
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_Succ;
                f.Target = CESEnum_ImQTarget.normal_wx;
                break;
            case NodeType.nodImSuccNormal:
                f.StartDate = DateTime.MinValue;
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_Succ;
                f.Target = CESEnum_ImQTarget.normal;
                break;
            // The today, week and month variants only narrow StartDate. EndDate stays at today's
            // midnight.
            case NodeType.nodImSuccNormalToday:
                f.StartDate = dtNow;
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_Succ;
                f.Target = CESEnum_ImQTarget.normal;
                break;
            case NodeType.nodImSuccNormalWeek:
                f.StartDate = dtNow.AddDays(-7);
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_Succ;
                f.Target = CESEnum_ImQTarget.normal;
                break;
            case NodeType.nodImSuccNormalMonth:
                f.StartDate = dtNow.AddMonths(-1);
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_Succ;
                f.Target = CESEnum_ImQTarget.normal;
                break;
            case NodeType.nodImSuccWx:
                f.StartDate = DateTime.MinValue;
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_Succ;
                f.Target = CESEnum_ImQTarget.wx;
                break;
            case NodeType.nodImSuccWxToday:
                f.StartDate = dtNow;
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_Succ;
                f.Target = CESEnum_ImQTarget.wx;
                break;
            case NodeType.nodImSuccWxWeek:
                f.StartDate = dtNow.AddDays(-7);
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_Succ;
                f.Target = CESEnum_ImQTarget.wx;
                break;
            case NodeType.nodImSuccWxMonth:
                f.StartDate = dtNow.AddMonths(-1);
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_Succ;
                f.Target = CESEnum_ImQTarget.wx;
                break;
            case NodeType.nodImFail:
                f.StartDate = DateTime.MinValue;
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_Timeout;
                f.Target = CESEnum_ImQTarget.normal_wx;
                break;
            case NodeType.nodImFailNormal:
                f.StartDate = DateTime.MinValue;
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_Timeout;
                f.Target = CESEnum_ImQTarget.normal;
                break;
            case NodeType.nodImFailWx:
                f.StartDate = DateTime.MinValue;
                f.EndDate = dtNow;
                f.State = CESEnum_ImQSendState.enu_Timeout;
                f.Target = CESEnum_ImQTarget.wx;
                break;
            case NodeType.nodImResult:
                // The result node reopens the dialog with the last accepted filter instead of
                // building new defaults.
                f = mvm.ImFilter;
                break;
        }
        frm_ImFilter imff = new frm_ImFilter();
        // Cancelling leaves mvm.ImFilter and the tree selection unchanged.
        await imff.ShowAndReturn(this, f);
        if(imff.DialogResult == DialogResult.OK)
        {
            // The accepted filter is what nodImResult reuses the next time the user searches from
            // the result node.
            mvm.ImFilter = ((ImFilterViewModel)imff.DataContext).Filter;
            // Same lazy creation as the other searches, with NodeKey(35, 51) added under
            // NodeKey(1, 35).
            if (tv.GetNode(TvNodeKey.NodeKey(35, 51)) == null)
            {
                tv.AddNode(TvNodeKey.NodeKey(35, 51), ResourceControl.LoadResString(52805, ""), TvNodeKey.NodeKey(1, 35), "folder");
            }
            tv.SelectedItem = tv.GetNode(TvNodeKey.NodeKey(35, 51));
        }
    }

    private async void OnClearIm(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Anything other than an explicit Yes, including closing the box, cancels the clear.
        if (await this.ShowConfirmMessage(ResourceControl.LoadResString(52869, "确定要清除消息？"), "", MsBox.Avalonia.Enums.ButtonEnum.YesNo) != MsBox.Avalonia.Enums.ButtonResult.Yes) return;
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.ClearIm();
    }

    private async void OnDeptDel(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The selected tree node supplies the name shown in the confirmation.
        TreeNode tn = tv.SelectedItem;
        // GetErrMsg puts NodeName in place of the @ in the resource text. Only an explicit Yes
        // lets the delete continue.
        if ((await this.ShowConfirmMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString("R57741", "确定要删除 @ ?"), new string[] { tn.NodeName }), "", MsBox.Avalonia.Enums.ButtonEnum.YesNo)) != MsBox.Avalonia.Enums.ButtonResult.Yes) return;
        MainViewModel mvm = (MainViewModel)DataContext;
        mvm.DeptDel();
    }

    private async void OnClearLog(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Task-schedule node types are cleared with ClearTaskScheLog. Every other node type,
        // including the log nodes, goes to ClearLog.
        StateSet ss = ((MainViewModel)DataContext).State;
        if (ss.NodeType == NodeType.nodTask || ss.NodeType == NodeType.nodTaskSch || 
            ss.NodeType == NodeType.nodTaskSchCom || ss.NodeType == NodeType.nodTaskSchWait)
        {
            ClearTaskScheLog();
        }
        else
        {
            ClearLog();
        }
    }

    private async void OnDeleteByFilter(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The six mail node types use DelMailByFilter. Every other node type goes to DelByFilter.
        StateSet ss = ((MainViewModel)DataContext).State;
        if (ss.NodeType == NodeType.nodmail_fail || ss.NodeType == NodeType.nodmail_wait || 
            ss.NodeType == NodeType.nodmail_succ || ss.NodeType == NodeType.nodmail_month ||
            ss.NodeType == NodeType.nodmail_today || ss.NodeType == NodeType.nodmail_week)
        {
            DelMailByFilter();
        }
        else
        {
            DelByFilter();
        }
    }
}
