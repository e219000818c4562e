/*
 * Fills the view model's shared grid `grd` with the list that belongs to the selected admin node:
 * applications, services, online sessions, sent and received SMS, backup plans, security items,
 * global users, the system log, mail and IM records. Most methods follow one sequence: clear the
 * columns, add headers from resource strings with hidden id columns, record in `m_oState` which
 * columns hold the id and the name, connect a repository through `Global.g_connState`, stop with
 * an error message when `ErrNumber` is non-zero, and write one row per record. The log and mail
 * entry points only build a date filter from the node type and hand it to a search method that
 * binds a `DataTable`. Paged views report the total count through `ShowPageInfo`.
 */
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.ViewModels;
using DorreRen.Views;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using CLDBCommon;

namespace DorreRen.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Lists the applications newest first, with each application's sync role shown as text.
        /// </summary>
        private void ShowGrid_App()
        {
            try
            {
                grd.ClearCols();
                grd.AddCol(ResourceControl.LoadResString(52738, "应用代号"), true);
                grd.AddCol(ResourceControl.LoadResString(52739, "应用名称"), true);
                grd.AddCol(ResourceControl.LoadResString(52740, "数据库名称"), true);
                grd.AddCol(ResourceControl.LoadResString(52741, "创建时间"), true);
                grd.AddCol("id", false);
                grd.AddCol(ResourceControl.LoadResString(69702, "同步角色"), true);

                // Counted from one in the AddCol order above, column 5 is the hidden id column and
                // column 2 holds the database name.
                m_oState.Col_Id = 5;
                m_oState.Col_Name = 2;

                ESApplicationRepo oApp = new ESApplicationRepo();
                oApp.Connect(Global.g_connState, "ESSystem");
                cESApplications apps = oApp.GetList("CreTime desc");
                // The repository reports failure through `ErrNumber` rather than by throwing, so
                // this check must come before `apps` is read.
                if (oApp.ErrNumber != 0)
                {
                    ShowErrorMessage(oApp.ErrDescription);
                    return;
                }
                for (int i = 0; i < apps.Count; i++)
                {
                    // Roles other than publisher and subscriber leave the cell empty.
                    string strSyncRoleDesc = "";
                    if (apps[i].SyncRole == CESEnum_SyncRole.eRolePublisher)
                    {
                        strSyncRoleDesc = ResourceControl.LoadResString(69727, "发布者");
                    }
                    else if (apps[i].SyncRole == CESEnum_SyncRole.eRoleSubscriber)
                    {
                        strSyncRoleDesc = ResourceControl.LoadResString(69728, "订阅者");
                    }
                    // The values follow the AddCol order, so the hidden `id` column receives
                    // `AppId`.
                    grd.SetRow(i, new object[] { apps[i].Alias, apps[i].AppName, apps[i].Db, apps[i].CreTime, apps[i].AppId, strSyncRoleDesc });
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }
        /// <summary>
        /// Reads the service list from the server admin instance and adds one row per service,
        /// keeping the selected row across the reload.
        /// </summary>
        private async void ShowGrid_Service()
        {
            try
            {
                // The current row index is read before ClearCols and written back after filling,
                // so the same row stays selected after a refresh.
                int iRowIndex = grd.CurrentRowIndex;
                grd.ClearCols();
                grd.AddCol("no", false);
                grd.AddCol(ResourceControl.LoadResString(52743, ""), true);
                grd.AddCol(ResourceControl.LoadResString(52720, ""), true);
                grd.AddCol(ResourceControl.LoadResString(52747, ""), true);

                // Counted from one, column 1 is the hidden `no` column and column 2 is the first
                // visible column.
                m_oState.Col_Id = 1;
                m_oState.Col_Name = 2;
                bool isDebug = false;
                // The body runs on the UI thread through the dispatcher because it writes grid rows.
                await ExecuteWaitingMethod(async () => await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IDorreRen oAdmin = SvrMgrHelper.CreateSvrInstance();
                    string rs = "";
                    oAdmin.Services_GetList(ref rs, isDebug);
                    // An empty result still restores the saved row index and adds no rows.
                    if (String.IsNullOrEmpty(rs))
                    {
                        grd.CurrentRowIndex = iRowIndex;
                        return;
                    }

                    // The result is a list of records separated by ';', each holding fields
                    // separated by ','; every record needs at least four fields, or indexing
                    // throws.
                    string[] arr = rs.Split(';');
                    foreach (string str in arr)
                    {
                        string[] strArr = str.Split(',');
                        // The third field is parsed as a resource id for the state text, and the
                        // text for 52723 is the fallback. For example, the record "X,Y,N,Z"
                        // becomes the row X, Y, text of resource N, Z, and a non-numeric N throws
                        // from Convert.ToInt32.
                        string strState = ResourceControl.LoadResString(Convert.ToInt32(strArr[2]), ResourceControl.LoadResString(52723, "未启动"));
                        // Rows are appended at `grd.RowCount`, so records keep their order in the
                        // string.
                        grd.SetRow(grd.RowCount, new object[] { strArr[0], strArr[1], strState, strArr[3] });
                    }
                    grd.CurrentRowIndex = iRowIndex;
                }));

            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// 显示在线用户
        /// </summary>
        private void ShowGrid_Sess()
        {
            // Lists the current sessions. Unlike the methods around it, this one has no try/catch,
            // so an exception from the repository reaches the caller.
            grd.ClearCols();
            grd.AddCol("id", false);
            grd.AddCol("db", false);
            grd.AddCol(ResourceControl.LoadResString(52784, ""), true);
            grd.AddCol(ResourceControl.LoadResString(52785, ""), true);
            grd.AddCol(ResourceControl.LoadResString(52788, ""), true);
            grd.AddCol(ResourceControl.LoadResString(52897, "最后活动时间"), true);
            grd.AddCol(ResourceControl.LoadResString(52856, ""), true);
            grd.AddCol(ResourceControl.LoadResString(52786, ""), true);
            grd.AddCol(ResourceControl.LoadResString(52787, ""), true);
            grd.AddCol(ResourceControl.LoadResString("50299", "服务器名称"), true);
            // Multi-select is turned on so several sessions can be checked at once.
            grd.ChkMultiSelect = true;

            // `GetList(0)` loads the sessions. Its rows fill the two hidden columns first (session
            // id and database), then the eight visible columns in the order they were added.
            ESSessionRepo oSess = new ESSessionRepo();
            oSess.Connect(Global.g_connState);
            ESSessions sessions = oSess.GetList(0);
            if (oSess.ErrNumber != 0)
            {
                ShowErrorMessage(oSess.ErrDescription);
                return;
            }
            if (sessions.Count == 0) return;
            for (int i = 0; i < sessions.Count; i++)
            {
                grd.SetRow(i, new object[] {
                    sessions[i].Id,
                    sessions[i].Db,
                    sessions[i].AppName,
                    sessions[i].UserName,
                    sessions[i].BeginTime,
                    sessions[i].LastActTime,
                    sessions[i].LoginTypeDesc,
                    sessions[i].Computer,
                    sessions[i].Ip,
                    sessions[i].ServerName
                });
            }
        }
        /// <summary>
        /// Shows outgoing SMS in the given state; the set of columns depends on the state, so rows
        /// and headers must be built under the same conditions.
        /// </summary>
        private void ShowGrid_Sms(CESEnum_SmState state)
        {
            grd.ChkMultiSelect = true;
            grd.ClearCols();
            // Column 0 is hidden and unlabelled; the values written below start at column 1, and
            // column 0 stays empty.
            grd.AddCol("", false);
            grd.AddCol(ResourceControl.LoadResString("52768"), true);
            grd.AddCol(ResourceControl.LoadResString("52842"), true);
            grd.AddCol(ResourceControl.LoadResString("52769"), true);
            grd.AddCol(ResourceControl.LoadResString("52770"), true);
            // The send-time column exists for every state except `eSmSended`; for `eSmSent2` an
            // error column follows it at index 7.
            if (state != CESEnum_SmState.eSmSended)
            {
                grd.AddCol(ResourceControl.LoadResString("52771", "发送时间"), true);
            }
            if (state == CESEnum_SmState.eSmSent2)
            {
                grd.AddCol(ResourceControl.LoadResString("52772", "错误描述"), true);
            }
            RenteRelQ oQ = new RenteRelQ();
            oQ.Connect(Global.g_connState, "");
            CESType_Sms sms = oQ.ExportToGrid(state);
            if (oQ.ErrNumber != 0)
            {
                ShowErrorMessage(oQ.ErrDescription);
                return;
            }
            for (int i = 0; i < sms.Count; i++)
            {
                // Each row is created empty first, because SetVal fills it one cell at a time with
                // indexes counted from zero.
                grd.SetEmptyRow(i);
                // The cast assumes that `ExportToGrid` returns send records for these states; any
                // other item type throws InvalidCastException, and nothing catches it here.
                CESType_SmSend sSend = (CESType_SmSend)sms[i];
                grd.SetVal(i, 1, sSend.SmId.ToString());
                grd.SetVal(i, 2, sSend.CreTime);
                grd.SetVal(i, 3, sSend.UserName);
                grd.SetVal(i, 4, sSend.MobilePhone);
                grd.SetVal(i, 5, sSend.SmText);
                // These conditions repeat the column conditions above, so no value is written to a
                // column that was not added.
                if (state != CESEnum_SmState.eSmSended) grd.SetVal(i, 6, sSend.SendTime);
                if (state == CESEnum_SmState.eSmSent2) grd.SetVal(i, 7, sSend.ErrDesc);
            }
        }
        /// <summary>
        /// Shows incoming SMS; same pattern as ShowGrid_Sms, but each item is cast to a receive
        /// record and the column set is fixed.
        /// </summary>
        private void ShowGrid_SmsRecv(CESEnum_SmState state)
        {
            grd.ChkMultiSelect = true;
            grd.ClearCols();
            grd.AddCol("id", false);
            grd.AddCol(ResourceControl.LoadResString("52773"), true);
            grd.AddCol(ResourceControl.LoadResString("52774"), true);
            grd.AddCol(ResourceControl.LoadResString("52770"), true);
            grd.AddCol(ResourceControl.LoadResString("52775"), true);

            RenteRelQ oQ = new RenteRelQ();
            oQ.Connect(Global.g_connState, "");
            CESType_Sms sms = oQ.ExportToGrid(state);
            if (oQ.ErrNumber != 0)
            {
                ShowErrorMessage(oQ.ErrDescription);
                return;
            }
            for (int i = 0; i < sms.Count; i++)
            {
                grd.SetEmptyRow(i);
                CESType_SmRecv sRecv = (CESType_SmRecv)sms[i];
                grd.SetVal(i, 1, sRecv.SmId.ToString());
                grd.SetVal(i, 2, sRecv.RecvTime);
                grd.SetVal(i, 3, sRecv.MobilePhone);
                grd.SetVal(i, 4, sRecv.SmText);
                // The last column holds the same resource text in every row, not a value from the
                // record.
                grd.SetVal(i, 5, ResourceControl.LoadResString("R52763"));
            }
        }
        /// <summary>
        /// Lists the backup plans with their enabled state, schedule text and last run.
        /// </summary>
        private void ShowGrid_Backup()
        {
            grd.ClearCols();
            grd.AddCol(ResourceControl.LoadResString(52743, ""), true);
            grd.AddCol(ResourceControl.LoadResString(52700, "状态"), true);
            grd.AddCol(ResourceControl.LoadResString(52783, ""), true);
            grd.AddCol("id", false);
            grd.AddCol(ResourceControl.LoadResString(52882, "上次执行时间"), true);

            // Counted from one, column 4 is the hidden id column and column 1 is the task name.
            m_oState.Col_Id = 4;
            m_oState.Col_Name = 1;

            ESBKPlanRepo oPlan = new ESBKPlanRepo();
            oPlan.Connect(Global.g_connState);
            cESBKPlans plans = oPlan.GetAll();
            if (oPlan.ErrNumber != 0)
            {
                ShowErrorMessage(oPlan.ErrDescription);
                return;
            }
            for (int i = 0; i < plans.Count; i++)
            {
                // A LastTime in year 1 is the default DateTime value, so the plan has never run
                // and the "pending" text is shown in place of a timestamp.
                grd.SetRow(i, new object[] { plans[i].TaskName, plans[i].Enable ? ResourceControl.LoadResString("R52861", "启用") : ResourceControl.LoadResString("R52862", "停用"), plans[i].Schedule.Description(), plans[i].TaskId, plans[i].LastTime.Year == 1 ? ResourceControl.LoadResString("R52872", "待执行") : plans[i].LastTime.ToString("yyyy-MM-dd hh:mm:ss") });
            }
        }
        /// <summary>
        /// Same layout and column indexes as ShowGrid_Backup, but reads the log backup plans from a
        /// separate repository.
        /// </summary>
        private void ShowGrid_BackupLog()
        {
            grd.ClearCols();
            grd.AddCol(ResourceControl.LoadResString(52743, ""), true);
            grd.AddCol(ResourceControl.LoadResString(52700, "状态"), true);
            grd.AddCol(ResourceControl.LoadResString(52783, ""), true);
            grd.AddCol("id", false);
            grd.AddCol(ResourceControl.LoadResString(52882, "上次执行时间"), true);

            m_oState.Col_Id = 4;
            m_oState.Col_Name = 1;

            ESLogBKPlanRepo oPlan = new ESLogBKPlanRepo();
            oPlan.Connect(Global.g_connState);
            ESLogBKPlans plans = oPlan.GetAll();
            if (oPlan.ErrNumber != 0)
            {
                ShowErrorMessage(oPlan.ErrDescription);
                return;
            }
            for (int i = 0; i < plans.Count; i++)
            {
                grd.SetRow(i, new object[] { plans[i].TaskName, plans[i].Enable ? ResourceControl.LoadResString("R52861", "启用") : ResourceControl.LoadResString("R52862", "停用"), plans[i].Schedule.Description(), plans[i].TaskId, plans[i].LastTime.Year == 1 ? ResourceControl.LoadResString("R52872", "待执行") : plans[i].LastTime.ToString("yyyy-MM-dd hh:mm:ss") });
            }
        }
        /// <summary>
        /// Shows a fixed list of four security policy entries with ids 1 to 4; no data source is
        /// read.
        /// </summary>
        private void ShowGrid_Safe()
        {
            try
            {
                int iRowIndex = grd.CurrentRowIndex;
                grd.ClearCols();
                grd.AddCol("no", false);
                grd.AddCol(ResourceControl.LoadResString(52743, "名称"), true);

                m_oState.Col_Id = 1;
                m_oState.Col_Name = 2;

                // The first three entries join the global address book label and the policy name
                // with " - ".
                grd.SetRow(0, new object[] { 1, ResourceControl.LoadResString(70609, "全局通讯录") + " - " + ResourceControl.LoadResString(52201, "帐户与密码安全策略") });
                grd.SetRow(1, new object[] { 2, ResourceControl.LoadResString(70609, "全局通讯录") + " - " + ResourceControl.LoadResString(50127, "设计者分配权限策略")});
                grd.SetRow(2, new object[] { 3, ResourceControl.LoadResString(70609, "全局通讯录") + " - " + ResourceControl.LoadResString(50128, "模板安全策略") });
                grd.SetRow(3, new object[] { 4, ResourceControl.LoadResString(52898, "Web 登录限制") });
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Shows one page of global users with the names of the applications each user's department
        /// may use, then updates the pager.
        /// </summary>
        private void ShowGrid_GlobalUser(int pageIndex, int pageSize, string itemKey)
        {
            try
            {
                grd.ClearCols();
                grd.AddCol("UserId", false);
                // The resource strings may carry a ':' used on form labels, so it is removed for
                // the column headers.
                grd.AddCol(ResourceControl.LoadResString(51711, "姓名").Replace(":", ""), true);
                grd.AddCol(ResourceControl.LoadResString(51714, "登录名").Replace(":", ""), true);
                grd.AddCol(ResourceControl.LoadResString(51712, "部门").Replace(":", ""), true);
                grd.AddCol(ResourceControl.LoadResString(51716, "手机").Replace(":", ""), true);
                grd.AddCol(ResourceControl.LoadResString(51718, "电子邮箱").Replace(":", ""), true);
                grd.AddCol(ResourceControl.LoadResString(70610, "可操作应用"), true);
                grd.AddCol(ResourceControl.LoadResString(70617, "部门全称"), true);

                ESUserRepo oUser = new ESUserRepo();
                oUser.Connect(Global.g_connState);
                int RecordCount = 0;
                string tmDownTime = "";
                int wOrderByType = 1;
                string strSqlWhere = "";
                string strWorkDate = "";
                // RecordCount is filled by reference with the total number of matching users
                // across all pages, not only this page, and ShowPageInfo uses it below.
                CLDBCommon.IESRecordset oUserRs = oUser.GetRs(itemKey, strSqlWhere, ref RecordCount, ref strWorkDate, ref tmDownTime, pageSize, pageIndex, "", wOrderByType, false, true);

                //用户可用应用清单
                ESApplicationRepo oApp = new ESApplicationRepo();
                oApp.Connect(Global.g_connState);
                cESApplications apps = oApp.GetAll();
                ESDeptRepo oDept = new ESDeptRepo();
                oDept.Connect(Global.g_connState);

                // The property and delete commands are shown only when this page has at least one
                // user.
                MainModel.UserPropVisible = oUserRs.rowCount > 0;
                MainModel.UserDelVisible = oUserRs.rowCount > 0;

                while (!oUserRs.eof)
                {
                    string sApp = "";
                    // For every user, each application's department list is fetched again, so each
                    // page causes users × applications repository calls.
                    foreach (cESApplication app in apps)
                    {
                        List<int> userApps = oDept.GetDeptAppList(app.AppId);
                        // A null department list counts as "no departments", and the application
                        // is skipped.
                        if (userApps != null && userApps.Contains(oUserRs.get_fieldsInt("DeptId")))
                        {
                            sApp += app.AppName + ",";
                        }
                    }
                    // Removes the trailing separator. For example, with apps A and B both listing
                    // the user's department, "A,B," becomes "A,B"; with no match the cell stays
                    // "".
                    sApp = sApp.TrimEnd(',');
                    grd.SetRow(grd.RowCount,
                        new object[]
                        {
                            oUserRs.get_fieldsInt("UserId"),
                            oUserRs.get_fieldsText("UserName"),
                            oUserRs.get_fieldsText("UserLogin"),
                            oUserRs.get_fieldsText("DeptName"),
                            oUserRs.get_fieldsText("MobilePhone"),
                            oUserRs.get_fieldsText("Email"),
                            sApp,
                            oUserRs.get_fieldsText("DeptFullName")
                        });
                    oUserRs.MoveNext();
                }
                // The recordset is disposed only after the loop completes; when an exception jumps
                // to the catch block, this line is skipped.
                oUserRs.Dispose();
                // The item key is saved in the state so that later page changes can query the same
                // node.
                m_oState.NodeKey = itemKey;
                ShowPageInfo(RecordCount, pageIndex);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Turns a log node into a date range and hands it to ShowGrid_SearchLog. Node types not
        /// listed keep the filter's default values.
        /// </summary>
        private void ShowGrid_Log(NodeType type, int pageIndex = 1, int pageSize = 50)
        {
            CESType_FilterSysLog strWhere = new CESType_FilterSysLog();
            switch (type)
            {
                case NodeType.nodlog_today:
                    // Today: start and end are both today's date at midnight.
                    strWhere.StartDate = DateTime.Now.Date;
                    strWhere.EndDate = DateTime.Now.Date;
                    break;
                case NodeType.nodlog_week:
                    // Week: from seven days ago at midnight to today; for example, called on the
                    // 10th, the range is the 3rd to the 10th.
                    strWhere.StartDate = DateTime.Now.AddDays(-7).Date;
                    strWhere.EndDate = DateTime.Now.Date;
                    break;
                case NodeType.nodlog_month:
                    strWhere.StartDate = DateTime.Now.AddMonths(-1).Date;
                    strWhere.EndDate = DateTime.Now.Date;
                    break;
                // Search results take the dates and description from the user's LogFilter; only
                // the date part of each date is kept.
                case NodeType.nodlog_result:
                    {
                        strWhere.StartDate = LogFilter.StartDate.Date;
                        strWhere.EndDate = LogFilter.EndDate.Date;
                        strWhere.Desc = LogFilter.Desc;
                    }
                    break;
            }
            ShowGrid_SearchLog(strWhere, pageIndex, pageSize);
        }

        /// <summary>
        /// Loads one page of system log records, newest first, binds them to the grid and relabels
        /// three known columns.
        /// </summary>
        private void ShowGrid_SearchLog(CESType_FilterSysLog filter, int pageIndex, int pageSize)
        {
            int RecordCount = 0;
            string homeField = "";

            ESSysLogRepo oLog = new ESSysLogRepo();
            oLog.Connect(Global.g_connState);
            IESRecordset rs = oLog.GetAll(filter, ref RecordCount, pageSize, pageIndex, "OpTime desc");
            // This repository signals failure with a null recordset rather than through ErrNumber.
            if (rs == null)
            {
                ShowErrorMessage(oLog.ErrDescription);
                return;
            }
            // When the first field is named "_rowNum" the flag passed to SetDataSource is "1",
            // otherwise "0".
            if (string.Equals(rs.get_fieldName(0), "_rowNum", StringComparison.OrdinalIgnoreCase))
            {
                homeField = "1";
            }
            else
            {
                homeField = "0";
            }
            DataTable rsNew = TransData.TransRs(rs);
            grd.SetDataSource(rsNew, homeField);
            // Header texts are set by field name after binding; before SetDataSource the columns
            // do not exist yet.
            grd.SetHeaderText("OpTime", ResourceControl.LoadResString(52821, ""));
            grd.SetHeaderText("FuncName", ResourceControl.LoadResString(52822, ""));
            grd.SetHeaderText("OpDesc", ResourceControl.LoadResString(52823, ""));
            ShowPageInfo(RecordCount, pageIndex);
        }

        /// <summary>
        /// Builds a mail date filter from `m_oState.NodeType`, not from `state`, so the current
        /// node type must already be set; other node types keep the default filter.
        /// </summary>
        private void ShowGrid_Mail(CESEnum_mailState state, int pageSize, int pageNo)
        {
            CESType_mailFilter filter = new CESType_mailFilter();
            switch (m_oState.NodeType)
            {
                case NodeType.nodmail_today:
                    filter.startDate = DateTime.Now.Date;
                    filter.endDate = DateTime.Now.Date;
                    break;
                case NodeType.nodmail_week:
                    filter.startDate = DateTime.Now.AddDays(-7).Date;
                    filter.endDate = DateTime.Now.Date;
                    break;
                case NodeType.nodmail_month:
                    filter.startDate = DateTime.Now.AddMonths(-1).Date;
                    filter.endDate = DateTime.Now.Date;
                    break;
            }
            ShowGrid_SearchMail(state, filter, pageSize, pageNo);
        }
        private void ShowGrid_SearchMail(CESEnum_mailState state, CESType_mailFilter filter, int pageSize, int pageNo)
        {
            int RecordCount = 0;
            ESMailQ oQ = new ESMailQ();
            oQ.Connect(Global.g_connState);
            IESRecordset rs;
            // For the `eMsSended` state, 0 is passed in place of pageSize; every other state is
            // paged with the given size.
            if (state == CESEnum_mailState.eMsSended)
            {
                rs = oQ.GetAll(filter, ref RecordCount, state, Global.g_connState.loginInfo.appId, 0,
                   pageNo);
            }
            else
            {
                rs = oQ.GetAll(filter, ref RecordCount, state, Global.g_connState.loginInfo.appId, pageSize,
                    pageNo);
            }
            if (rs == null)
            {
                ShowErrorMessage(oQ.ErrDescription);
                return;
            }
            // The string names the grid columns handed to SetDataSource: "1,2" when the recordset
            // starts with a "_rowNum" field, otherwise "1".
            string sHidingCol = "";
            int isHome = 0;
            if (string.Equals(rs.get_fieldName(0), "_rowNum", StringComparison.OrdinalIgnoreCase))
            {
                isHome = 1;
            }
            if (isHome == 1)
            {
                sHidingCol = "1,2";
            }
            else
            {
                sHidingCol = "1";
            }
            DataTable rsNew = TransData.TransRs(rs);
            grd.SetDataSource(rsNew, sHidingCol);
            // Multi-select is enabled after binding, so the rows can be checked for batch actions.
            grd.ChkMultiSelect = true;
        }
        /// <summary>
        /// Reads the IM filter from GetImFilter and passes it on with the paging values; the
        /// defaults are page 1 with 50 rows.
        /// </summary>
        private void ShowGrid_Im(int pageIndex = 1, int pageSize = 50)
        {
            CESType_ImFilter filter = GetImFilter();
            ShowGrid_SearchIm(filter, pageIndex, pageSize);
        }
    }
}
