/*
 * Fills the shared grid `grd` and the navigation tree `tv` of the main view model for four areas:
 * the IM message queue, scheduled task logs, AI settings and logs, and the tree nodes for
 * departments, mail, SMS and AI. The tree node that is selected, held in `m_oState.NodeType`,
 * chooses the filter that each grid method builds before it queries a repository. Each repository
 * is connected through `Global.g_connState` before use. The grids append one row per record and
 * then pass the total record count to the pager `pgGrid`. `InitTree` reads the `feature` value
 * from a local table before it calls the mail, SMS, IM and AI tree builders, because each of those
 * returns early when `feature` is zero or less.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using VeltaTra;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using Timer = System.Timers.Timer;
using System.Data;
using CLDBCommon;
using System.Linq.Expressions;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Legends;
using System.Net.Sockets;
using System.IO;
using Avalonia.Threading;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;
using System.Threading;
using Semi.Avalonia.Converters;

namespace DorreRen.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        #region 消息
        /// <summary>
        /// Turns the selected IM node into a queue filter. Each node fixes three things: a send
        /// state (wait, success or fail), a target (all, normal or the Wx server) and a date range.
        /// Any node type not listed in the switch returns a newly built filter with its default
        /// values.
        /// </summary>
        private CESType_ImFilter GetImFilter()
        {
            // Takes midnight of today. Every range therefore ends at the start of today, and the
            // Today nodes use a range whose start and end are that same instant.
            DateTime aNow = DateTime.Now.Date;
            var filter = new CESType_ImFilter();
            switch (m_oState.NodeType)
            {
                case NodeType.nodImWait:
                    // Using DateTime.MinValue as the start leaves the range open at its lower end,
                    // so the query covers all history up to today.
                    filter.StartDate = DateTime.MinValue;
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateWait;
                    filter.Target = CESEnum_ImQTarget.eQTargetAll;
                    break;
                case NodeType.nodImWaitNormal:
                    filter.StartDate = DateTime.MinValue;
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateWait;
                    filter.Target = CESEnum_ImQTarget.eQTargetNormal;
                    break;
                case NodeType.nodImWaitWx:
                    filter.StartDate = DateTime.MinValue;
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateWait;
                    filter.Target = CESEnum_ImQTarget.eQTargetWxServer;
                    break;
                case NodeType.nodImSucc:
                    filter.StartDate = DateTime.MinValue;
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateSucc;
                    filter.Target = CESEnum_ImQTarget.eQTargetAll;
                    break;
                case NodeType.nodImSuccNormal:
                    filter.StartDate = DateTime.MinValue;
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateSucc;
                    filter.Target = CESEnum_ImQTarget.eQTargetNormal;
                    break;
                case NodeType.nodImSuccNormalToday:
                    filter.StartDate = aNow;
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateSucc;
                    filter.Target = CESEnum_ImQTarget.eQTargetNormal;
                    break;
                case NodeType.nodImSuccNormalWeek:
                    // The Week and Month nodes count back from today's midnight, by seven days or
                    // by one calendar month through AddMonths.
                    filter.StartDate = aNow.AddDays(-7);
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateSucc;
                    filter.Target = CESEnum_ImQTarget.eQTargetNormal;
                    break;
                case NodeType.nodImSuccNormalMonth:
                    filter.StartDate = aNow.AddMonths(-1);
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateSucc;
                    filter.Target = CESEnum_ImQTarget.eQTargetNormal;
                    break;

                case NodeType.nodImSuccWx:
                    filter.StartDate = DateTime.MinValue;
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateSucc;
                    filter.Target = CESEnum_ImQTarget.eQTargetWxServer;
                    break;
                case NodeType.nodImSuccWxToday:
                    filter.StartDate = aNow;
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateSucc;
                    filter.Target = CESEnum_ImQTarget.eQTargetWxServer;
                    break;
                case NodeType.nodImSuccWxWeek:
                    filter.StartDate = aNow.AddDays(-7);
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateSucc;
                    filter.Target = CESEnum_ImQTarget.eQTargetWxServer;
                    break;
                case NodeType.nodImSuccWxMonth:
                    filter.StartDate = aNow.AddMonths(-1);
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateSucc;
                    filter.Target = CESEnum_ImQTarget.eQTargetWxServer;
                    break;
                case NodeType.nodImFail:
                    filter.StartDate = DateTime.MinValue;
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateFail;
                    filter.Target = CESEnum_ImQTarget.eQTargetAll;
                    break;
                case NodeType.nodImFailNormal:
                    filter.StartDate = DateTime.MinValue;
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateFail;
                    filter.Target = CESEnum_ImQTarget.eQTargetNormal;
                    break;
                case NodeType.nodImFailWx:
                    filter.StartDate = DateTime.MinValue;
                    filter.EndDate = aNow;
                    filter.State = CESEnum_ImQSendState.eQStateFail;
                    filter.Target = CESEnum_ImQTarget.eQTargetWxServer;
                    break;
                case NodeType.nodImResult:
                    // The result node does not build a filter of its own. It uses the filter
                    // stored in `ImFilter`, so the state, dates and target come from whatever was
                    // set there.
                    filter = ImFilter;
                    break;
            }
            // The `feature` value is read from the local table in `InitTree`. When it is below 3,
            // the target is forced to normal on every path, the `ImFilter` path included. For
            // example, with `feature` at 2, nodImSuccWxToday keeps its success state and today's
            // dates but queries the normal target instead of the Wx server.
            if (Global.g_connState.loginInfo.feature < 3)
            {
                filter.Target = CESEnum_ImQTarget.eQTargetNormal;
            }
            return filter;
        }

        /// <summary>
        /// Shows one page of IM queue records. `GetAll` fills `recordNum` by reference with the
        /// total match count, and the pager uses that count. A null recordset means the query
        /// failed, and the repository's error text is shown instead.
        /// </summary>
        private void ShowGrid_SearchIm(CESType_ImFilter filter, int pageIndex, int pageSize)
        {
            int recordNum = 0;
            string colType = "";
            ESImQ im = new();
            try
            {
                im.Connect(Global.g_connState, "", "");
                IESRecordset rs = im.GetAll(filter, ref recordNum, 0, pageSize, pageIndex, "", 0, 0);
                if (rs == null)
                {
                    ShowErrorMessage(im.ErrDescription);
                    return;
                }
                // Builds the column-type string for `grd.SetDataSource` in two parts. The first
                // part is 1 when the recordset begins with a `_rowNum` column and 0 when it does
                // not. The second part is the position of ImId, plus one.
                if (string.Equals(rs.get_fieldName(0), "_rowNum", StringComparison.OrdinalIgnoreCase))
                {
                    colType = "1";
                }
                else
                {
                    colType = "0";
                }
                // As a worked case, if `_rowNum` is field 0 and ImId is field 1, the string is
                // "1,2".
                colType = colType + "," + (rs.get_fieldIndex("ImId") + 1).ToString();

                DataTable dt = TransData.TransRs(rs);
                grd.SetDataSource(dt, colType);
                ShowPageInfo(recordNum, pageIndex);
            }
            catch (Exception e)
            {
                ShowErrorMessage(e.Message);
            }
        }
        #endregion
        #region 任务调度
        /// <summary>
        /// Rebuilds the columns and then lists one page of the task schedule log. The filter's
        /// State field picks the rows: -1 for the task root and the schedule root, 1 for completed
        /// and 0 for waiting.
        /// </summary>
        private void ShowGrid_Task(int pageIndex, int pageSize)
        {
             try
            {
                grd.ClearCols();
                // The key column "no" is the only column added with the flag false. The five
                // columns after it take localized headers.
                grd.AddCol("no", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
                grd.AddCol(ResourceControl.LoadResString(52873, "任务名称"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
                grd.AddCol(ResourceControl.LoadResString(52739, "应用名称"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
                grd.AddCol(ResourceControl.LoadResString(52874, "任务类别"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
                grd.AddCol(ResourceControl.LoadResString(52875, "执行时间"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
                grd.AddCol(ResourceControl.LoadResString(52876, "执行结果"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);

                int totalCount = 0;
                ESAutoTaskRepo autoTask = new ESAutoTaskRepo();
                autoTask.Connect(Global.g_connState, "", "");
                var filt = new CESType_FilterTaskSche();
                // Both dates are set to DateTime.MinValue and the type to eTypeAll. For the root,
                // completed and waiting nodes, only State narrows the query.
                filt.StartDate = DateTime.MinValue;
                filt.EndDate = DateTime.MinValue;
                filt.TaskType = CESEnum_AutoTaskType.eTypeAll;
                switch (m_oState.NodeType)
                {
                    case NodeType.nodTask:
                    case NodeType.nodTaskSch:
                        filt.State = -1;
                        break;
                    case NodeType.nodTaskSchCom:
                        filt.State = 1;
                        break;
                    case NodeType.nodTaskSchWait:
                        filt.State = 0;
                        break;

                    // The result node swaps in the whole `TaskScheFilter`, so its dates, type and
                    // state take the place of the defaults set above.
                    case NodeType.nodTaskSchResult:
                        filt = TaskScheFilter;
                        break;
                }

                // `totalCount` returns the full number of matches by reference for the pager. The
                // returned list holds only the requested page.
                List<ESTaskSche> rs = autoTask.GetTaskScheLog(pageIndex, pageSize, ref totalCount, filt);
                foreach (ESTaskSche r in rs)
                {
                    string taskTypeStr = "";
                    // Maps the task type to a display label. A type with no case here gets an
                    // empty label. Custom tasks use their own name, which is read before the
                    // template names are rewritten below, so the type column shows the raw name.
                    switch (r.TaskType)
                    {
                        case CESEnum_AutoTaskType.eTypeFill:
                            taskTypeStr = ResourceControl.LoadResString(52877, "定时填报");
                            break;
                        case CESEnum_AutoTaskType.eTypeBackup:
                            taskTypeStr = ResourceControl.LoadResString(52878, "自动备份");
                            break;
                        case CESEnum_AutoTaskType.eTypeDeleteData:
                            taskTypeStr = ResourceControl.LoadResString(52879, "删除数据");
                            break;
                        case CESEnum_AutoTaskType.eTypeQueryAlarm:
                            taskTypeStr = ResourceControl.LoadResString(52880, "查询预警");
                            break;
                        case CESEnum_AutoTaskType.eTypeLdapSync:
                            taskTypeStr = ResourceControl.LoadResString(52884, "Ldap用户同步");
                            break;
                        case CESEnum_AutoTaskType.eTypeAppSyn:
                            taskTypeStr = ResourceControl.LoadResString(52885, "应用同步");
                            break;
                        case CESEnum_AutoTaskType.tExecTask:
                            taskTypeStr = ResourceControl.LoadResString("52859", "智能提醒");
                            break;
                        case CESEnum_AutoTaskType.eTypeCustom:
                            taskTypeStr = r.TaskName;
                            break;
                        case CESEnum_AutoTaskType.eTypeReSave:
                            taskTypeStr = ResourceControl.LoadResString("R70704", "重存表单");
                            break;
                        case CESEnum_AutoTaskType.eTypeInitData:
                            taskTypeStr = ResourceControl.LoadResString("R70705", "初始化数据");
                            break;
                        case CESEnum_AutoTaskType.eTypeCheckData:
                            taskTypeStr = ResourceControl.LoadResString("R70706", "修复数据");
                            break;
                        case CESEnum_AutoTaskType.eTypeBackupLog:
                            taskTypeStr = ResourceControl.LoadResString("R87338", "日志备份");
                            break;
                    }
                    // The message column shows the stored `Msg` unless the state is 1 or 0. In
                    // those two cases it is replaced by the localized "completed" or "waiting"
                    // text.
                    string msgStr = r.Msg;
                    if (r.State == 1)
                    {
                        msgStr = ResourceControl.LoadResString(52871, "执行完毕");
                    }
                    if (r.State == 0)
                    {
                        msgStr = ResourceControl.LoadResString(52872, "待执行");
                    }
                    // Rewrites the built-in template task names into readable labels in the form
                    // "template:" plus the task kind. This changes `TaskName` on the returned
                    // objects themselves.
                    r.TaskName = r.TaskName.Replace("tmp_dgn_deltask", ResourceExternal.LoadResString("R80071", "模板") + ":" + ResourceExternal.LoadResString("R80457", "清理任务"));
                    r.TaskName = r.TaskName.Replace("tmp_dgn_fill", ResourceExternal.LoadResString("R80071", "模板") + ":" + ResourceExternal.LoadResString("R80294", "定时填报"));
                    r.TaskName = r.TaskName.Replace("tmp_dgn_resavetask", ResourceExternal.LoadResString("R80071", "模板") + ":" + ResourceExternal.LoadResString("R70704", "重存表单"));
                    r.TaskName = r.TaskName.Replace("tmp_dgn_initdatatask", ResourceExternal.LoadResString("R80071", "模板") + ":" + ResourceExternal.LoadResString("R70705", "重存表单"));
                    // Writing at index `grd.RowCount` appends the row after the existing ones.
                    grd.SetRow(grd.RowCount,
                    r.SchNo,
                     r.TaskName,
                     r.AppName,
                     taskTypeStr,
                     r.PTime,
                     msgStr);
                }
                ShowPageInfo(totalCount, pageIndex);
            }
            catch (Exception e)
            {
                ShowErrorMessage(e.Message);
            }
        }
        #endregion
        #region AI
        /// <summary>
        /// Lists the LLM connection parameter sets. There is one row each, and the default set is
        /// marked with an asterisk.
        /// </summary>
        private void ShowGrid_AiModelParam()
        {
            try
            {
                int curRow = grd.CurrentRowIndex;

                grd.ClearCols();
                grd.AddCol("id", false, 0);
                grd.AddCol(ResourceControl.LoadResString(52743, "名称"), true, 0);
                grd.AddCol(ResourceControl.LoadResString(87315, "模型"), true, 0);
                grd.AddCol(ResourceControl.LoadResString(87316, "默认"), true, 0);

                // These one-based positions point at the id and name columns added just above.
                // Other handlers can use them to read the selected row.
                m_oState.Col_Id = 1;
                m_oState.Col_Name = 2;

                ESAiModelParamRepo aiModelParam = new ESAiModelParamRepo();
                aiModelParam.Connect(Global.g_connState, "", "");

                // A null list means the repository call failed, and its error text is shown.
                var paraSets = aiModelParam.GetList(false);
                if (paraSets == null)
                {
                    ShowErrorMessage(aiModelParam.ErrDescription);
                    return;
                }
                foreach (ESAiModelParam para in paraSets)
                {
                    grd.SetRow(grd.RowCount,
                         para.id,
                        para.name,
                        para.model_name,
                        para.is_default? "*": "");
                }
            }
            catch (Exception e)
            {
                ShowErrorMessage(e.Message);
            }
        }
        /// <summary>
        /// Lists the external agent parameters. `bot_id` goes into both the key column and the
        /// visible agent ID column.
        /// </summary>
        private void ShowGrid_AiCozeParam()
        {
            try
            {
                int curRow = grd.CurrentRowIndex;

                grd.ClearCols();
                grd.AddCol("id", false, 0);
                grd.AddCol(ResourceControl.LoadResString(52743, "名称"), true, 0);
                grd.AddCol(ResourceControl.LoadResString(87314, "智能体ID"), true, 0);

                m_oState.Col_Id = 1;
                m_oState.Col_Name = 2;

                ESAiCozeParamRepo aiCozeParam = new ESAiCozeParamRepo();
                aiCozeParam.Connect(Global.g_connState, "", "");

                var paraSets = aiCozeParam.GetList();
                if (paraSets == null)
                {
                    ShowErrorMessage(aiCozeParam.ErrDescription);
                    return;
                }
                foreach (ESAiCozeParam para in paraSets)
                {
                    grd.SetRow(grd.RowCount,
                         para.bot_id,
                        para.name,
                        para.bot_id);
                }
            }
            catch (Exception e)
            {
                ShowErrorMessage(e.Message);
            }
        }
        /// <summary>
        /// Shows a fixed two-row grid instead of querying anything. The rows point at the log files
        /// of the two AI services, found under the application base directory at ais/logs/app.log
        /// and aim/logs/app.log.
        /// </summary>
        private void ShowGrid_AiLog()
        {
            try
            {
                int curRow = grd.CurrentRowIndex;
                grd.ClearCols();
                grd.AddCol("id", false, 0);
                grd.AddCol(ResourceControl.LoadResString("R52743", "名称"), true, 0);
                grd.AddCol(ResourceControl.LoadResString("R87322", "文件位置"), true, 0);

                m_oState.Col_Id = 1;
                m_oState.Col_Name = 2;

                // Rows are written at fixed indexes 0 and 1 with ids 1 and 2. The grid therefore
                // always holds exactly these two entries.
                grd.SetRow(0,
                    1,
                    ResourceControl.LoadResString("R87319", "AI服务"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ais", "logs", "app.log"));
                grd.SetRow(1,
                    2,
                    ResourceControl.LoadResString("R87320", "AI消息服务"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "aim", "logs", "app.log"));
            }
            catch (Exception e)
            {
                ShowErrorMessage(e.Message);
            }
        }
        #endregion
        private void ShowPageInfo(int recordNum, int pageIndex)
        {
            pgGrid.ShowPageInfo(recordNum, pageIndex);
        }
        /// <summary>
        /// Reloads the grid at the page the pager now shows, with a fixed page size of 50. For user
        /// grids the current node key is passed on, so the page stays within that node. Every other
        /// grid type passes an empty key.
        /// </summary>
        public void PageIndexChanged()
        {
            int pageIndex = pgGrid.PageNum;
            if ((m_oState.GridType == GridType.user))
            {
                ShowGrid(pageIndex, 50, m_oState.NodeKey);
                return;
            }
            ShowGrid(pageIndex, 50, "");
        }
        /// <summary>
        /// Builds the whole navigation tree. Each node is added with its own key, a label, a parent
        /// key and an icon name. A parent is always added before its children.
        /// </summary>
        private void InitTree()
        {
            // The global address book node and its department subtree are built only when the
            // system setting allows user maintenance.
            if (Global.m_oSysSetting.MaintainUser)
            {
                tv.AddNode(TvNodeKey.NodeKey(58, 59), ResourceControl.LoadResString(70609, "全局通讯录"), TvNodeKey.NodeKey(1), "dept");
                InitGlobalDept();
            }
            tv.AddNode(TvNodeKey.NodeKey(1, 63), ResourceControl.LoadResString(51705, "安全"), TvNodeKey.NodeKey(1), "safe");
            tv.AddNode(TvNodeKey.NodeKey(1, 2), ResourceControl.LoadResString(52726, ""), TvNodeKey.NodeKey(1), "folder");
            if (Global.g_bOnServer)
            {
                //确保系统扩展没有初始化的情况下，也能显示系统扩展
                tv.AddNode(TvNodeKey.NodeKey(1, 5), ResourceControl.LoadResString(52835, ""), TvNodeKey.NodeKey(1), "server");
            }
            // The task branch holds the schedule node, with completed and waiting children, plus
            // two more folders.
            tv.AddNode(TvNodeKey.NodeKey(1, 6), ResourceControl.LoadResString(52731, ""), TvNodeKey.NodeKey(1), "task");
            tv.AddNode(TvNodeKey.NodeKey(1, 52), ResourceControl.LoadResString(52881, "任务调度"), TvNodeKey.NodeKey(1, 6), "folder");
            tv.AddNode(TvNodeKey.NodeKey(1, 53), ResourceControl.LoadResString(52871, "执行完毕"), TvNodeKey.NodeKey(1, 52), "folder");
            tv.AddNode(TvNodeKey.NodeKey(1, 54), ResourceControl.LoadResString(52872, "待执行"), TvNodeKey.NodeKey(1, 52), "folder");
            tv.AddNode(TvNodeKey.NodeKey(6, 7), ResourceControl.LoadResString(52732, ""), TvNodeKey.NodeKey(1, 6), "folder");
            tv.AddNode(TvNodeKey.NodeKey(6, 70), ResourceControl.LoadResString("R87338", "日志备份"), TvNodeKey.NodeKey(1, 6), "folder");
            tv.AddNode(TvNodeKey.NodeKey(1, 8), ResourceControl.LoadResString(52734, ""), TvNodeKey.NodeKey(1), "log");
            tv.AddNode(TvNodeKey.NodeKey(8, 24), ResourceControl.LoadResString(52800, ""), TvNodeKey.NodeKey(1, 8), "folder");
            tv.AddNode(TvNodeKey.NodeKey(8, 25), ResourceControl.LoadResString(52801, ""), TvNodeKey.NodeKey(1, 8), "folder");
            tv.AddNode(TvNodeKey.NodeKey(8, 26), ResourceControl.LoadResString(52802, ""), TvNodeKey.NodeKey(1, 8), "folder");
            // These server-only nodes depend on `feature`, so it is read here, before the mail,
            // SMS and IM builders run. Off the server, the value that those builders and
            // `InitTree_AI` test is whatever `loginInfo.feature` already holds.
            if (Global.g_bOnServer)
            {
                tv.AddNode(TvNodeKey.NodeKey(1, 9), ResourceControl.LoadResString(52752, ""), TvNodeKey.NodeKey(1), "folder");

                try
                {
                    //取支持链接的点数
                    string tableName = Global.g_connState.token + Convert.ToChar(95).ToString() + Convert.ToChar(98).ToString();
                    cDBAccessorCreator oCreator = new cDBAccessorCreator();
                    var accessor = oCreator.CreateAccessor_Local(tableName, "");
                    var objectCountStr = accessor.SelectTable(Convert.ToChar(85).ToString() + "1", "*").get_fields(0).ToString();
                    // Token 0 is parsed into `feature` and token 8 into `RegState`. Failed
                    // parsing, a missing table or fewer than nine tokens end up in the catch, and
                    // tree building goes on.
                    var objectCount = objectCountStr.Split(new string[] { "\t\n\r" }, StringSplitOptions.None);
                    Int32.TryParse(objectCount[0], out Global.g_connState.loginInfo.feature);
                    Int32.TryParse(objectCount[8], out Global.g_connState.loginInfo.RegState);
                }
                catch
                {
                }
                InitSmtp_tree();
                InitSms_tree();
                InitIm_tree();
            }
            // Adds the statistics nodes and the login log node, then the AI branch. The AI branch
            // is built only when `feature` is above zero.
            InitTree_stats();
            tv.AddNode(TvNodeKey.NodeKey(1, 64), ResourceControl.LoadResString("52899", "登录日志"), TvNodeKey.NodeKey(1), "log");
            InitTree_AI();
        }
        /// <summary>
        /// Rebuilds the AI assistant branch. It is public so that it can be called again, and it
        /// removes node (1,65) first so that repeated calls never duplicate the branch.
        /// </summary>
        public void InitTree_AI()
        {
            if (Global.g_connState.loginInfo.feature <= 0) return;
            // The AI settings are loaded from the repository only once and then kept in
            // `Global.g_oAiSetting` for later calls.
            if (Global.g_oAiSetting == null)
            {
                ESSysSettingRepo sysSet = new ESSysSettingRepo();
                sysSet.Connect(Global.g_connState, "", "");
                Global.g_oAiSetting = sysSet.GetAiSetting();
            }
            //先删除ai相关节点
            tv.Remove(TvNodeKey.NodeKey(1, 65));
            // When `UseAIServer` is false, the branch stays removed, so turning the AI server off
            // hides all of its nodes on the next call.
            if (Global.UseAIServer())
            {
                //AI节点
                tv.AddNode(TvNodeKey.NodeKey(1, 65), ResourceControl.LoadResString("R87317", "AI助手配置"), TvNodeKey.NodeKey(1), "folder");
                tv.AddNode(TvNodeKey.NodeKey(65, 66), ResourceControl.LoadResString("R87309", "大模型连接参数"), TvNodeKey.NodeKey(1, 65), "folder");
                tv.AddNode(TvNodeKey.NodeKey(65, 67), ResourceControl.LoadResString("R87310", "外接智能体"), TvNodeKey.NodeKey(1, 65), "folder");
                // The agent node is nested one level deeper, under the external agents folder
                // (65,67), not directly under the AI root.
                tv.AddNode(TvNodeKey.NodeKey(67, 68), ResourceControl.LoadResString("R87311", "扣子智能体"), TvNodeKey.NodeKey(65, 67), "folder");
                tv.AddNode(TvNodeKey.NodeKey(65, 69), ResourceControl.LoadResString("R87318", "调用日志"), TvNodeKey.NodeKey(1, 65), "folder");
            }
        }
        /// <summary>
        /// Reloads the department subtree from the full department list. An error from the
        /// repository becomes an exception, and its message is shown.
        /// </summary>
        public void InitGlobalDept()
        {
            try
            {
                ESDeptRepo dept = new ESDeptRepo();
                dept.Connect(Global.g_connState, "", "");
                ESDepts depts = dept.GetList(-1, "");
                if (depts == null)
                {
                    throw new Exception(dept.ErrDescription);
                }
                // The existing department nodes are cleared before the loop re-adds them, so
                // calling this again refreshes the subtree and does not duplicate it. Each
                // department is added with its number, name, parent id and id.
                Dept_DeleteToTree();
                var cnt = depts.Count;
                for (int i = 0; i < cnt; i++)
                {
                    ESDept o = depts[i];
                    Dept_AddToTree(o.No, o.Name, o.SuperId, o.Id);
                }
            }
            catch (Exception e)
            {
                ShowErrorMessage(e.Message);
            }
        }
        /// <summary>
        /// 下级的目录及数据
        /// </summary>
        public void RefreshDeptNode(string key = "")
        {
            // An empty key means the node that is currently selected. A key that matches no node
            // leaves the tree unchanged.
            var node = key == "" ? tv.SelectedItem : tv.GetNode(key);
            if (node != null)
            {
                // Setting the selection to null and then back to the same node makes the
                // reassignment a real change. Anything bound to the selection reloads that node's
                // data, and the node is then expanded.
                tv.SelectedItem = null;
                tv.SelectedItem = node;
                tv.Expand(node.Key);
            }
        }

        /// <summary>
        /// Rebuilds the mail message branch under node (1,21): three folders, with three more under
        /// the second of them. It returns early when `feature` is zero or less, and the branch is
        /// added only when SMTP is enabled.
        /// </summary>
        public void InitSmtp_tree()
        {
            if (Global.g_connState.loginInfo.feature <= 0) return;
            try
            {
                //先删除邮箱消息相关节点
                tv.Remove(TvNodeKey.NodeKey(1, 21));

                if (Global.GetSmtpSetting().UseSmtp)
                {
                    //邮箱消息节点
                    tv.AddNode(TvNodeKey.NodeKey(1, 21), ResourceControl.LoadResString(52791, ""), TvNodeKey.NodeKey(1), "mail");
                    tv.AddNode(TvNodeKey.NodeKey(21, 22), ResourceControl.LoadResString(52760, ""), TvNodeKey.NodeKey(1, 21), "folder");
                    tv.AddNode(TvNodeKey.NodeKey(21, 23), ResourceControl.LoadResString(52792, ""), TvNodeKey.NodeKey(1, 21), "folder");
                    tv.AddNode(TvNodeKey.NodeKey(21, 34), ResourceControl.LoadResString(52762, ""), TvNodeKey.NodeKey(1, 21), "folder");
                    tv.AddNode(TvNodeKey.NodeKey(23, 30), ResourceControl.LoadResString(52800, ""), TvNodeKey.NodeKey(21, 23), "folder");
                    tv.AddNode(TvNodeKey.NodeKey(23, 31), ResourceControl.LoadResString(52801, ""), TvNodeKey.NodeKey(21, 23), "folder");
                    tv.AddNode(TvNodeKey.NodeKey(23, 32), ResourceControl.LoadResString(52802, ""), TvNodeKey.NodeKey(21, 23), "folder");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }
        /// <summary>
        /// Rebuilds the SMS branch under node (1,16) by the same remove-then-add steps as the mail
        /// branch. The branch has four child nodes and is added only when the SMS setting's IfUse
        /// flag is set.
        /// </summary>
        public void InitSms_tree()
        {
            if (Global.g_connState.loginInfo.feature <= 0) return;
            try
            {
                //先删除短信相关节点
                tv.Remove(TvNodeKey.NodeKey(1, 16));

                if (Global.GetSmsSetting().IfUse)
                {
                    //短信平台节点
                    tv.AddNode(TvNodeKey.NodeKey(1, 16), ResourceControl.LoadResString(52759, ""), TvNodeKey.NodeKey(1), "sms");
                    tv.AddNode(TvNodeKey.NodeKey(16, 17), ResourceControl.LoadResString(52760, ""), TvNodeKey.NodeKey(1, 16), "folder");
                    tv.AddNode(TvNodeKey.NodeKey(16, 18), ResourceControl.LoadResString(52761, ""), TvNodeKey.NodeKey(1, 16), "folder");
                    tv.AddNode(TvNodeKey.NodeKey(16, 19), ResourceControl.LoadResString(52762, ""), TvNodeKey.NodeKey(1, 16), "folder");
                    tv.AddNode(TvNodeKey.NodeKey(16, 20), ResourceControl.LoadResString(52763, ""), TvNodeKey.NodeKey(1, 16), "sms");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }
    }

}
