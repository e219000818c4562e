/*
 * Stores log-backup plans and carries them out. Each plan is a row of ES_LogBkPlan joined by
 * TaskId to one ES_AutoTask row, to its ES_LogBkPlanApp rows and to its ES_TaskSche schedule rows.
 * Init_ declares that layout, _GetBO and its helpers turn loaded rows into ESLogBKPlan objects,
 * and the _SetBO helpers write a plan back before Add or Update. Save, Delete and RefreshSche each
 * clear filters and work inside one transaction, replacing not-yet-run schedule rows for the
 * current database. Exec writes each chosen app database's logs into a timestamped folder, then
 * may clear those logs and remove old backup folders. Errors are reported through SetErr together
 * with a false or null result.
 */
using CLDBCommon;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;


    public class ESLogBKPlanRepo : BOSet
    {
        #region "属性定义"
        /// <summary>
        /// Writes user-operation entries after a plan is added, updated, deleted or run. It is
        /// connected in Connect with the same connection state as this repository.
        /// </summary>
        private ESSysLogRepo m_oESSysLogRepo = new ESSysLogRepo();

        /// <summary>
        /// Prefix of each backup folder, which is followed by a yyyyMMddHHmmss stamp.
        /// CheckFolderIsBak recognises exactly this prefix-plus-14-digits form, so a folder is only
        /// eligible for deletion if this constant and that stamp format stay as they are.
        /// </summary>
        private const string cstBkFolderNamePre = "ESLogBackup_";
        /// <summary>
        /// File-name prefixes for the five kinds of log that Exec exports. Each is followed by the
        /// app's Db name, an underscore, the run stamp and ".txt".
        /// </summary>
        private const string cstOptLogBkFileNamePre = "ESOptLogBackup_";
        private const string cstLoginLogBkFileNamePre = "ESLoginLogBackup_";
        private const string cstImLogBkFileNamePre = "ESImLogBackup_";
        private const string cstMailLogBkFileNamePre = "ESMailLogBackup_";
        /// <summary>
        /// Prefix of the files that Exec writes when SmsLogEnable is set.
        /// </summary>
        private const string cstSmsLogBkFileNamePre = "RenteRelLogBackup_";
        #endregion

        #region "构造函数，初始化"
        /// <summary>
        /// The schema must be declared before any load or save, so Init_ runs here, ahead of
        /// Connect.
        /// </summary>
        public ESLogBKPlanRepo()
        {
            Init_();
        }

        /// <summary>
        /// Connects both this set and the system-log repository with the caller's state. Every
        /// later query and the Db value written by NewSche and filtered by DeleteNoExec_ come from
        /// this state.
        /// </summary>
        public void Connect(CESTypeConnState st)
        {
            base.Connect(st, "ESSystem", "");
            m_oESSysLogRepo.Connect(st, "", "");
        }

        /// <summary>
        /// Declares the main table with its view, then three subtables linked to it through TaskId.
        /// The field names declared here are the ones that the _GetBO and _SetBO helpers read and
        /// write.
        /// </summary>
        protected override void Init_()
        {
            //1. 可操作表定义
            base.SetMainTable("ES_LogBkPlan", "ES_v_LogBkPlan", "", "", "", "");
            // TaskId is the key shared with every subtable. Add_ fills it from the SysIdAutoTaskId
            // counter, not from the caller.
            base.AddFldInMain("TaskId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            base.AddFldInMain("Path", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            base.AddFldInMain("DelOld", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            base.AddFldInMain("DelNum", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            base.AddFldInMain("DelUnit", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            base.AddFldInMain("ClearLog", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            base.AddFldInMain("LogScope", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            // LastTime is read by _GetBO, but _SetBO never writes it.
            base.AddFldInMain("LastTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            //autotask
            base.AddSubTable("ES_AutoTask", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "");
            // The ES_AutoTask row holds the task name, type, enable flag and schedule fields.
            // _SetBO_AutoTask always writes TaskType as bkLog, which is also the filter that
            // CheckUnique uses.
            base.AddFldInSub("ES_AutoTask", "TaskId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "TaskName", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "TaskDesc", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "TaskType", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "CTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "SchType", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            //--schedule
            base.AddFldInSub("ES_AutoTask", "Cycle", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "CycleNum", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "Wk", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 7, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "Md", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "Tod", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "StartTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "EndTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "IntervalUnit", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "HInterval", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "SchDesc", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "Months", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "Enable", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "BaseTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_AutoTask", "Times", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // ES_AutoTask is declared with Enum_DelAction.cascade on TaskId, as ES_LogBkPlanApp is
            // below.
            base.AddFk("ES_AutoTask", "TaskId", "TaskId", Enum_DelAction.cascade, Enum_DelAction.none);

            // One-to-many subtable: each plan has one row per app id listed in AppIds.
            base.AddSubTable("ES_LogBkPlanApp", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            base.AddFldInSub("ES_LogBkPlanApp", "TaskId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_LogBkPlanApp", "AppId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            base.AddFk("ES_LogBkPlanApp", "TaskId", "TaskId", Enum_DelAction.cascade, Enum_DelAction.none);

            //--ES_TaskSche
            base.AddSubTable("ES_TaskSche", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "");
            // One ES_TaskSche row is a scheduled run of the task. Rows with state 0 are the ones
            // that DeleteNoExec_ treats as not yet run.
            base.AddFldInSub("ES_TaskSche", "schNo", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_TaskSche", "TaskId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_TaskSche", "pTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_TaskSche", "eTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_TaskSche", "state", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_TaskSche", "msg", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            base.AddFldInSub("ES_TaskSche", "Db", ESDataTypes.VarChar, "", "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // Unlike the other two subtables, ES_TaskSche is declared with Enum_DelAction.none.
            // Delete therefore removes its pending rows explicitly through DeleteNoExec_ before
            // deleting the plan.
            base.AddFk("ES_TaskSche", "TaskId", "TaskId", Enum_DelAction.none, Enum_DelAction.none);
        }

        /// <summary>
        /// Left empty: mapping between rows and plan objects is done by the private _GetBO and
        /// _SetBO helpers, which take a row index.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
        #endregion

        #region "私有函数：操作主表/子表数据"
        /// <summary>
        /// Builds one plan from main-table row index, then fills its task and app data from the
        /// subtables by matching TaskId. TaskId_0 is set equal to TaskId here, and Save relies on
        /// this: a non-zero TaskId_0 sends a loaded plan down the Update_ path instead of Add_.
        /// </summary>
        private ESLogBKPlan _GetBO(int index = 0)
        {
            ESLogBKPlan oRet = new ESLogBKPlan();
            oRet.TaskId = this.MainTable.GetFldValue<int>("TaskId", index);
            oRet.TaskId_0 = oRet.TaskId;
            oRet.ExistsInDB = true;
            oRet.Path = this.MainTable.GetFldValue<string>("Path", index);
            oRet.DelOld = this.MainTable.GetFldValue<int>("DelOld", index) != 0;
            oRet.DelNum = this.MainTable.GetFldValue<int>("DelNum", index);
            oRet.DelUnit = this.MainTable.GetFldValue<int>("DelUnit", index);
            oRet.ClearLog = this.MainTable.GetFldValue<int>("ClearLog", index) != 0;
            oRet.LogScope = this.MainTable.GetFldValue<int>("LogScope", index);
            oRet.LastTime = this.MainTable.GetFldValue<DateTime>("LastTime", index);
            this._GetBO_AutoTask(ref oRet);

            this._GetBO_BkPlanApp(ref oRet);

            return oRet;
        }

        /// <summary>
        /// Scans the ES_AutoTask rows and uses the first one whose TaskId matches. If none matches,
        /// TaskName, Schedule and Enable keep the values the new ESLogBKPlan already had, and
        /// Schedule is not created here.
        /// </summary>
        private void _GetBO_AutoTask(ref ESLogBKPlan bkPlan)
        {
            int n = 0;
            BOTable oAutoTask = this.SubTable("ES_AutoTask");
            for (n = 0; n <= oAutoTask.RecordNum - 1; n++)
            {
                if (oAutoTask.GetFldValue<int>("TaskId", n) == bkPlan.TaskId)
                {
                    bkPlan.TaskName = oAutoTask.GetFldValue<string>("TaskName", n);
                    bkPlan.Schedule = new ESSchedule();
                    bkPlan.Schedule.Cycle = (CESEnum_TimeUnit)(oAutoTask.GetFldValue<int>("Cycle", n));
                    bkPlan.Schedule.CycleNum = oAutoTask.GetFldValue<int>("CycleNum", n);
                    bkPlan.Schedule.Wks = oAutoTask.GetFldValue<string>("Wk", n);
                    bkPlan.Schedule.MonthDay = oAutoTask.GetFldValue<int>("Md", n);
                    bkPlan.Schedule.TimesOneDay = oAutoTask.GetFldValue<int>("Tod", n);
                    bkPlan.Schedule.StartTime = oAutoTask.GetFldValue<DateTime>("StartTime", n);
                    bkPlan.Schedule.EndTime = oAutoTask.GetFldValue<DateTime>("EndTime", n);
                    bkPlan.Schedule.Interval = oAutoTask.GetFldValue<int>("HInterval", n);
                    bkPlan.Schedule.ValUnit = oAutoTask.GetFldValue<int>("InterValUnit", n);
                    bkPlan.Schedule.Months = oAutoTask.GetFldValue<string>("Months", n);
                    bkPlan.Enable = oAutoTask.GetFldValue<int>("Enable", n) != 0;
                    bkPlan.Schedule.BaseTime = oAutoTask.GetFldValue<DateTime>("BaseTime", n);
                    bkPlan.Schedule.Times = oAutoTask.GetFldValue<int>("Times", n);
                    break;
                }
            }
        }

        /// <summary>
        /// Collects the AppId of every ES_LogBkPlanApp row that belongs to this plan into AppIds
        /// through Pubfunc.f_appItemToList. If no row matches, AppIds stays an empty string, and
        /// Exec then does nothing for the plan.
        /// </summary>
        private void _GetBO_BkPlanApp(ref ESLogBKPlan bkPlan)
        {
            BOTable oTbl = this.SubTable("ES_LogBkPlanApp");
            string strAppIds = "";
            for (int i = 0; i < oTbl.RecordNum; i++)
            {
                if (oTbl.GetFldValue<int>("TaskId", i) == bkPlan.TaskId)
                {
                    Pubfunc.f_appItemToList(oTbl.GetFldValue<int>("AppId", i).ToString(), ref strAppIds);
                }
            }

            bkPlan.AppIds = strAppIds;
        }

        /// <summary>
        /// Copies the main-table fields from the plan into row index; bool flags are stored as 1 or
        /// 0. TaskId is passed with both its current value and TaskId_0, the value it was loaded
        /// with.
        /// </summary>
        private void _SetBO(ESLogBKPlan plan, int index = 0)
        {
            MainTable.SetFldValue("TaskId", plan.TaskId, plan.TaskId_0, index);

            MainTable.SetFldValue("Path", plan.Path, index);
            MainTable.SetFldValue("DelOld", plan.DelOld ? 1 : 0, index);
            MainTable.SetFldValue("DelNum", plan.DelNum, index);
            MainTable.SetFldValue("DelUnit", plan.DelUnit, index);
            MainTable.SetFldValue("ClearLog", plan.ClearLog ? 1 : 0, index);
            MainTable.SetFldValue("LogScope", plan.LogScope, index);
        }

        /// <summary>
        /// Writes the plan's ES_AutoTask row. When CreTime is DateTime.MinValue, as for a plan that
        /// has never been saved, CTime is set to the current time instead.
        /// </summary>
        private void _SetBO_AutoTask(ESLogBKPlan plan, int index = 0)
        {
            DateTime dtDb0 = System.DateTime.MinValue;
            DateTime dtDb1 = System.DateTime.MinValue;
            DBHelper.GetSysDate(this.m_oDba, ref dtDb0, ref dtDb1);
            BOTable oAutoTask = this.SubTable("ES_AutoTask");
            oAutoTask.SetFldValue("TaskId", plan.TaskId, plan.TaskId_0, index);
            oAutoTask.SetFldValue("TaskName", plan.TaskName, index);
            oAutoTask.SetFldValue("TaskType", (int)CESEnum_AutoTask.bkLog, index);
            if (plan.CreTime == System.DateTime.MinValue)
            { oAutoTask.SetFldValueCurrentTime("CTime", index); }
            else
            { oAutoTask.SetFldValue("CTime", plan.CreTime, index); }
            // SchType is always TimeFmt. This call passes no row index, unlike the fields around
            // it.
            oAutoTask.SetFldValue("SchType", (int)CESEnum_AutoTaskSchType.TimeFmt);
            oAutoTask.SetFldValue("Cycle", plan.Schedule.Cycle, index);
            oAutoTask.SetFldValue("CycleNum", plan.Schedule.CycleNum, index);
            oAutoTask.SetFldValue("Wk", plan.Schedule.Wks, index);
            oAutoTask.SetFldValue("Md", plan.Schedule.MonthDay, index);
            oAutoTask.SetFldValue("Tod", plan.Schedule.TimesOneDay, index);
            oAutoTask.SetFldValue("StartTime", plan.Schedule.StartTime, index);
            oAutoTask.SetFldValue("EndTime", plan.Schedule.EndTime, index);
            oAutoTask.SetFldValue("HInterval", plan.Schedule.Interval, index);
            // SchDesc is not read back by _GetBO_AutoTask; it is recomputed from the schedule on
            // every save.
            oAutoTask.SetFldValue("SchDesc", plan.Schedule.Description(), index);
            oAutoTask.SetFldValue("InterValUnit", plan.Schedule.ValUnit, index);
            oAutoTask.SetFldValue("Months", plan.Schedule.Months, index);
            oAutoTask.SetFldValue("Enable", plan.Enable ? 1 : 0, index);
            oAutoTask.SetFldValue("BaseTime", plan.Schedule.BaseTime, index);
            oAutoTask.SetFldValue("Times", plan.Schedule.Times, index);
        }

        /// <summary>
        /// Writes one ES_LogBkPlanApp row per comma-separated item of AppIds, at row indexes 0, 1,
        /// 2 and so on. For example, "3,7" gives two rows for this TaskId with AppId 3 and AppId 7.
        /// int.Parse throws on an empty or non-numeric item, and the catch in Save turns that into
        /// a false result.
        /// </summary>
        private void _SetBO_BkPlanApp(ESLogBKPlan plan, int index = 0)
        {
            BOTable oTbl = this.SubTable("ES_LogBkPlanApp");
            string[] strArr = plan.AppIds.Split(',');
            for (int i = 0; i < strArr.Length; i++)
            {
                oTbl.SetFldValue("TaskId", plan.TaskId, i);
                oTbl.SetFldValue("AppId", int.Parse(strArr[i]), i);
            }
        }
        #endregion

        #region "公共函数：获取数据/保存数据"
        /// <summary>
        /// Clears any filter left by an earlier call, loads every plan, and builds one ESLogBKPlan
        /// per main-table row. On any failure it records the error and returns null rather than a
        /// partial list.
        /// </summary>
        public ESLogBKPlans GetAll()
        {
            try
            {
                this.ClearValuesAndFilter();
                if (!this.GetList(true, false))
                { this.ThrowError(this.ErrInfo); }

                ESLogBKPlans ret = new ESLogBKPlans();
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    ret.Add(this._GetBO(i));
                }

                return ret;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESLogBKPlanRepo.GetAll:" + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Filters the main table on TaskId and maps the loaded row at index 0. A load failure is
        /// rethrown through ThrowError so that the catch below records it and returns null.
        /// </summary>
        public ESLogBKPlan GetOne(int taskId)
        {
            try
            {
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("TaskId", taskId);
                if (!this.GetOne())
                { this.ThrowError(this.ErrInfo); }
                return this._GetBO();
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESLogBKPlanRepo.GetOne:" + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Filters by TaskName and loads the main table together with its subtables, as GetOne by
        /// id does.
        /// </summary>
        public ESLogBKPlan GetOne(string taskName)
        {
            try
            {
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("TaskName", taskName);
                if (!this.GetOne())
                { this.ThrowError(this.ErrInfo); }
                return this._GetBO();
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESLogBKPlanRepo.GetOne:" + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Inside one transaction, deletes this task's not-yet-run schedule rows for the current
        /// database and inserts one new row. The new row's time is the schedule's next time after
        /// now.
        /// </summary>
        public bool RefreshSche(ESLogBKPlan plan)
        {
            bool bTrans = false;
            try
            {
                ClearValuesAndFilter();
                this.BeginTrans(ref bTrans);

                DeleteNoExec_(plan.TaskId);
                DateTime dt = plan.Schedule.GetNextTime(DateTime.Now);
                NewSche(plan.TaskId, dt);
                return this.CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESLogBKPlanRepo.RefreshSche:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                // Runs on every exit, including after the catch above, and passes it the flag set
                // by BeginTrans.
                this.EndTrans(bTrans);
            }

        }

        /// <summary>
        /// Inserts one ES_TaskSche row with a fresh SchNo from the SysIdSchNo counter, the task id,
        /// the run time and the connection's current Db. Writing Db matters because DeleteNoExec_
        /// filters on it, so only rows of this database are later replaced. An insert failure is
        /// thrown, which aborts the caller's transaction path.
        /// </summary>
        private void NewSche(int tId, DateTime pTime)
        {
            int sn = DBHelper.GetSysId(this.st, CESEnum_SysId.SysIdSchNo, 1);
            BOTable otbl = this.SubTable("ES_TaskSche");
            otbl.SetFldValue("SchNo", sn, sn);
            otbl.SetFldValue("TaskId", tId);
            otbl.SetFldValue("Db", this.st.db);

            otbl.SetFldValue("PTime", pTime);
            if (!otbl.Add2DB(-1, "SchNo,TaskId,PTime", true))
            { this.ThrowError(otbl.ErrInfo); }

        }

        /// <summary>
        /// 保存/新增日志备份计划
        /// </summary>
        /// <param name="plan">日志备份计划对象</param>
        /// <returns>true:成功 false:失败</returns>
        public bool Save(ref ESLogBKPlan plan)
        {
            bool bTrans = false;
            try
            {
                // Clears filters first, because CheckUnique, GetOne or DeleteNoExec_ may have left
                // filters on the main table or on subtables.
                this.ClearValuesAndFilter();

                BeginTrans(ref bTrans);

                // TaskId_0 is 0 only for a plan that was not loaded through _GetBO. Such a plan is
                // inserted with a new id; any other plan is updated.
                if (plan.TaskId_0 == 0)
                {
                    Add_(plan);
                }
                else
                {
                    Update_(plan);
                }
                // Runs after Add_, so a new plan already has its assigned TaskId when its schedule
                // is rebuilt. It runs in the same transaction through JoinTrans.
                RefreshSche_(plan.TaskId, plan.Schedule);

                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESLogBKPlanRepo.Save:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 新增
        /// </summary>
        private void Add_(ESLogBKPlan plan)
        {
            // The new id is assigned to the plan before _SetBO, because every table's TaskId field
            // is set from it.
            int iId = DBHelper.GetSysId(this.m_oConnState, CESEnum_SysId.SysIdAutoTaskId, 1);
            plan.TaskId = iId;
            // Main row, auto-task row and app rows are all staged before the single Add call that
            // writes them.
            this._SetBO(plan);
            this._SetBO_AutoTask(plan);
            this._SetBO_BkPlanApp(plan);
            
            if (!this.Add())
            {
                this.ThrowError(this.ErrInfo);
            }
            // The operation log entry is written only after Add has succeeded; its message
            // includes the task name.
            plan.AfterSave_();
            ESLogItem l = new ESLogItem(ResourceExternal.Name(54520),
                ResourceExternal.ErrMsg(54521, plan.TaskName),
                CESEnum_AppNo.ExcelClient,
                CESEnum_LogType.UserOperation);
            m_oESSysLogRepo.Add(l);

        }

        /// <summary>
        /// 更新
        /// </summary>
        private void Update_(ESLogBKPlan plan)
        {
            // Stages the same three parts as Add_, but on the existing rows, so TaskId_0
            // identifies the row being changed.
            this._SetBO(plan);
            this._SetBO_AutoTask(plan);
            this._SetBO_BkPlanApp(plan);

            if (!this.Update(true, "", false))
            {
                this.ThrowError(plan.ErrInfo);
            }
            ESLogItem l = new ESLogItem(ResourceExternal.Name(54522),
                ResourceExternal.ErrMsg(54523, plan.TaskName),
                CESEnum_AppNo.ExcelClient,
                CESEnum_LogType.UserOperation);
            m_oESSysLogRepo.Add(l);
        }

        /// <summary>
        /// Looks for an existing log-backup task (TaskType bkLog) with the given name in
        /// ES_AutoTask and returns true only when none is found. False is returned both when such a
        /// task exists and when the query fails; ErrInfo tells the two cases apart.
        /// </summary>
        public bool CheckUnique(string taskName)
        {
            try
            {
                this.ClearValuesAndFilter();
                BOTable otbl = this.SubTable("ES_AutoTask");
                otbl.SetFilter("TaskName", taskName);
                otbl.SetFilter("TaskType", (int)CESEnum_AutoTask.bkLog);
                if (!otbl.GetOne("taskId"))
                {
                    ThrowError(otbl.ErrInfo);
                }
                return (otbl.RecordNum == 0);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESLogBKPlanRepo.CheckUnique:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }
        #endregion

        #region "操作函数"
        /// <summary>
        /// In one transaction, removes the task's not-yet-run schedule rows for this database, then
        /// deletes the plan filtered by TaskId. The operation log entry is added only after the
        /// commit succeeds.
        /// </summary>
        public bool Delete(ESLogBKPlan bkPlan)
        {
            bool bTrans = false;
            try
            {
                this.ClearValuesAndFilter();
                this.BeginTrans(ref bTrans);
                DeleteNoExec_(bkPlan.TaskId);
                this.MainTable.SetFilter("TaskId", bkPlan.TaskId);
                if (!this.Delete(true, false, true))
                { this.ThrowError(this.ErrInfo); }

                if (!CommitTrans(ref bTrans))
                {
                    return false;
                }
                ESLogItem l = new ESLogItem(ResourceExternal.Name(54524),
                    ResourceExternal.ErrMsg(54525, bkPlan.TaskName),
                    CESEnum_AppNo.ExcelClient,
                    CESEnum_LogType.UserOperation);
                m_oESSysLogRepo.Add(l);
                return true;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESLogBKPlanRepo.Delete:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Backs up the logs of each app listed in AppIds into a new folder under Path, then
        /// optionally clears them and removes old backup folders. It uses no transaction. The first
        /// failing step returns false with its error, and files already written stay in place.
        /// </summary>
        public bool Exec(ESLogBKPlan bkPlan)
        {
            string[] strApps;
            string strFilePath;
            string strFileName;
            try
            {
                this.ClearErr();

                //判断是否指定应用，没有文件夹不存在再创建
                if (string.IsNullOrEmpty(bkPlan.AppIds))
                {
                    return true;
                }
                if (string.IsNullOrEmpty(bkPlan.Path))
                {
                    return true;
                }

                // One timestamp is taken per run and reused in the folder name and in every file
                // name. For example, an app whose Db is "Main" gets files like
                // ESOptLogBackup_Main_<stamp>.txt inside ESLogBackup_<stamp>.
                DateTime dtNow = DateTime.Now;
                strFilePath = System.IO.Path.Combine(bkPlan.Path, cstBkFolderNamePre + dtNow.ToString("yyyyMMddHHmmss"));

                if (!System.IO.Directory.Exists(strFilePath))
                {
                    System.IO.Directory.CreateDirectory(strFilePath);
                }

                ESApplicationRepo appRepo = new ESApplicationRepo();
                appRepo.Connect(this.st, "", "");
                // The full application list is loaded once, so each listed id can be checked and
                // resolved to its database.
                cESApplications apps = appRepo.GetAll();
                if (apps == null)
                {
                    this.SetErr(appRepo.ErrInfo);
                    return false;
                }
                // One repository of each log kind is created once and reconnected to each app's
                // database before use.
                ESLogRepo logRepo = new ESLogRepo();
                ESLoginLogRepo lloginLogRepo = new ESLoginLogRepo();
                ESImQ oImQ = new ESImQ();
                ESMailQ oMailQ = new ESMailQ();
                RenteRelQ oSmsQ = new RenteRelQ();

                strApps = bkPlan.AppIds.Split(',');
                // Maps each backed-up app's Db to its AppId so that the clearing pass below visits
                // only databases whose backup ran. Dictionary.Add throws if two listed apps share
                // a Db, and the outer catch turns that into a false result.
                Dictionary<string, int> opDbApps = new Dictionary<string, int>();
                CESTypeConnState cPType = this.st;
                for (int i = 0; i < strApps.Length; i++)
                {
                    // Ids in AppIds that are not in the application list are skipped without an
                    // error. int.Parse throws on an item that is not a number.
                    if (apps.ContainsId(int.Parse(strApps[i])))
                    {
                        cESApplication iApp = apps.ItemById(int.Parse(strApps[i]));
                        // Switches the connection state to this app's database before each
                        // repository below is connected with it.
                        cPType.db = iApp.Db;
                        opDbApps.Add(iApp.Db, iApp.AppId);

                        //操作日志
                        if (bkPlan.OptLogEnable)
                        {
                            strFileName = string.Format("{0}{1}_{2}.txt", cstOptLogBkFileNamePre, iApp.Db, dtNow.ToString("yyyyMMddHHmmss"));
                            logRepo.Connect(cPType, "", "");
                            if (!logRepo.SaveLog(System.IO.Path.Combine(strFilePath, strFileName)))
                            {
                                this.SetErr(logRepo.ErrInfo);
                                return false;
                            }
                        }

                        //登录日志
                        if (bkPlan.LoginLogEnable)
                        {
                            strFileName = string.Format("{0}{1}_{2}.txt", cstLoginLogBkFileNamePre, iApp.Db, dtNow.ToString("yyyyMMddHHmmss"));
                            lloginLogRepo.Connect(cPType, "", "");
                            if (!lloginLogRepo.SaveLog(System.IO.Path.Combine(strFilePath, strFileName)))
                            {
                                this.SetErr(lloginLogRepo.ErrInfo);
                                return false;
                            }
                        }

                        //IM
                        if (bkPlan.ImLogEnable)
                        {
                            strFileName = string.Format("{0}{1}_{2}.txt", cstImLogBkFileNamePre, iApp.Db, dtNow.ToString("yyyyMMddHHmmss"));
                            oImQ.Connect(cPType, "", "");
                            if (!oImQ.SaveIm2Txt(System.IO.Path.Combine(strFilePath, strFileName), iApp.AppId))
                            {
                                this.SetErr(oImQ.ErrInfo);
                                return false;
                            }
                        }

                        //邮件
                        if (bkPlan.MailLogEnable)
                        {
                            strFileName = string.Format("{0}{1}_{2}.txt", cstMailLogBkFileNamePre, iApp.Db, dtNow.ToString("yyyyMMddHHmmss"));
                            oMailQ.Connect(cPType, "", "");
                            // The mail recordset is disposed by the using block even when the
                            // export fails and the method returns.
                            IESRecordset rs = oMailQ.GetAllMail(0);
                            using (rs)
                            {
                                if (!oMailQ.ExportToTxt(System.IO.Path.Combine(strFilePath, strFileName), rs))
                                {
                                    this.SetErr(oMailQ.ErrInfo);
                                    return false;
                                }
                            }
                        }

                        //短信
                        if (bkPlan.SmsLogEnable)
                        {
                            strFileName = string.Format("{0}{1}_{2}.txt", cstSmsLogBkFileNamePre, iApp.Db, dtNow.ToString("yyyyMMddHHmmss"));
                            oSmsQ.Connect(cPType, "", "");
                            // WriteSms returns no result here, so failure is detected through its
                            // ErrNumber afterwards.
                            oSmsQ.WriteSms(System.IO.Path.Combine(strFilePath, strFileName), CESEnum_SmState.smAll, iApp.AppId);
                            if (oSmsQ.ErrNumber != 0)
                            {
                                this.SetErr(oSmsQ.ErrInfo);
                                return false;
                            }
                        }
                    }
                }

                //清理
                if (bkPlan.ClearLog && opDbApps.Count > 0)
                {
                    foreach (string key in opDbApps.Keys)
                    {
                        cPType.db = key;

                        //操作日志
                        if (bkPlan.OptLogEnable)
                        {
                            logRepo.Connect(cPType, "", "");
                            // Each log kind is cleared only if the same flag caused it to be
                            // exported above.
                            if (!logRepo.ClearLog(false))
                            {
                                this.SetErr(logRepo.ErrInfo);
                                return false;
                            }
                        }

                        //登录日志
                        if (bkPlan.LoginLogEnable)
                        {
                            lloginLogRepo.Connect(cPType, "", "");
                            if (!lloginLogRepo.ClearLog())
                            {
                                this.SetErr(lloginLogRepo.ErrInfo);
                                return false;
                            }

                        }

                        //IM
                        if (bkPlan.ImLogEnable)
                        {
                            oImQ.Connect(cPType, "", "");
                            // IM records are cleared in two passes with the same filter, first
                            // those with state succ and then those with state err. Each pass is
                            // limited to this database's AppId.
                            CESType_ImFilter imcPM = new CESType_ImFilter();
                            imcPM.Target = CESEnum_ImQTarget.all;
                            imcPM.State = CESEnum_ImQSendState.succ;
                            if (!oImQ.ClearIm(imcPM, opDbApps[key]))
                            {
                                this.SetErr(oImQ.ErrInfo);
                                return false;
                            }

                            imcPM.State = CESEnum_ImQSendState.err;
                            if (!oImQ.ClearIm(imcPM, opDbApps[key]))
                            {
                                this.SetErr(oImQ.ErrInfo);
                                return false;
                            }
                        }

                        //邮件
                        if (bkPlan.MailLogEnable)
                        {
                            oMailQ.Connect(cPType, "", "");
                            // Clears sent mail for this database's app; -1 is passed as the second
                            // argument.
                            if (!oMailQ.ClearSent(opDbApps[key], -1))
                            {
                                this.SetErr(oMailQ.ErrInfo);
                                return false;
                            }
                        }

                        //短信
                        if (bkPlan.SmsLogEnable)
                        {
                            oSmsQ.Connect(cPType, "", "");
                            // As with IM, SMS records are deleted twice for this app, once with
                            // state smSucc and once with state smFail.
                            cCESType_FilterSmQ fm = new cCESType_FilterSmQ();
                            fm.AppId = opDbApps[key];
                            fm.State = CESEnum_SmState.smSucc;
                            if (!oSmsQ.Delete(fm))
                            {
                                this.SetErr(oSmsQ.ErrInfo);
                                return false;
                            }

                            fm.State = CESEnum_SmState.smFail;
                            if (!oSmsQ.Delete(fm))
                            {
                                this.SetErr(oSmsQ.ErrInfo);
                                return false;
                            }
                        }
                    }
                }

                //删除原始备份日志
                if (bkPlan.DelOld)
                {
                    // Exceptions from folder deletion, such as a Path that does not exist, reach
                    // the catch below, and Exec returns false even though the backup was written.
                    DeleteOldFiles_(bkPlan);
                }

                // The run is logged only when every selected step has succeeded.
                ESLogItem l = new ESLogItem(ResourceExternal.Name(54526),
                    ResourceExternal.ErrMsg(54527, bkPlan.TaskName),
                    CESEnum_AppNo.ExcelClient,
                    CESEnum_LogType.UserOperation);
                m_oESSysLogRepo.Add(l);


                return true;

            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESLogBKPlanRepo.Exec:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }

        }

        /// <summary>
        /// Deletes whole backup folders directly under Path whose last write time is before a
        /// cutoff. The cutoff is DelNum units back from now, where DelUnit 0 means days, 1 weeks
        /// and 2 months; for example, DelNum 2 with DelUnit 1 gives 14 days ago. Any other DelUnit
        /// leaves the cutoff at DateTime.MinValue, which no folder is older than, so nothing is
        /// deleted.
        /// </summary>
        private void DeleteOldFiles_(ESLogBKPlan bkPlan)
        {
            DateTime dtDel = DateTime.MinValue;
            switch (bkPlan.DelUnit)
            {
                case 0://d
                    dtDel = DateTime.Now.AddDays(-1 * bkPlan.DelNum);
                    break;
                case 1://w
                    dtDel = DateTime.Now.AddDays(-1 * bkPlan.DelNum * 7);
                    break;
                case 2://m
                    dtDel = DateTime.Now.AddMonths(-1 * bkPlan.DelNum);
                    break;
            }
            string[] strFolders = System.IO.Directory.GetDirectories(bkPlan.Path);
            System.IO.DirectoryInfo dir = null;
            for (int i = 0; i < strFolders.Length; i++)
            {
                dir = new System.IO.DirectoryInfo(strFolders[i]);
                // Both the age test and the name test must pass, so other folders under Path are
                // never removed. Delete(true) removes the folder together with its contents.
                if (dir.LastWriteTime < dtDel && CheckFolderIsBak(dir.Name))
                {
                    dir.Delete(true);
                }
            }
        }

        /// <summary>
        /// Returns true only for names made of the backup prefix followed by exactly 14 digits that
        /// form a valid date and time. The digits are rebuilt as "yyyy-MM-dd HH:mm:ss" and checked
        /// with Pubfunc.IsDate, so 14 digits with a month of 13 fail.
        /// </summary>
        private bool CheckFolderIsBak(string folderName)
        {
            string strFileName = "";
            // The name from DirectoryInfo.Name holds no separator, so the whole name is tested. If
            // a separator is present, only the text before the last one is tested.
            int j = folderName.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
            if (j > -1)
            { strFileName = folderName.Remove(j); }
            else
            { strFileName = folderName; }

            if (strFileName.StartsWith(cstBkFolderNamePre))
            {
                //取出后部分，并判断是否是有效的日期
                string strDatePart = strFileName.Replace(cstBkFolderNamePre, "");
                if (System.Text.RegularExpressions.Regex.IsMatch(strDatePart, @"^[0-9]{14}$") &&
                    Pubfunc.IsDate(strDatePart.Substring(0, 4) + "-" + strDatePart.Substring(4, 2) + "-" + strDatePart.Substring(6, 2) + " " +
                    strDatePart.Substring(8, 2) + ":" + strDatePart.Substring(10, 2) + ":" + strDatePart.Substring(12, 2)))
                {
                    return true;
                }
                else
                { return false; }
            }
            else
            { return false; }

        }

        /// <summary>
        /// 删除-任务调度，未执行的任务
        /// </summary>
        /// <param name="taskId"></param>
        private void DeleteNoExec_(int taskId)
        {
            BOTable otbl = this.SubTable("ES_TaskSche");
            otbl.SetFilter("TaskId", taskId);
            otbl.SetFilter("Db", this.st.db);
            //未执行
            otbl.SetFilter("State", 0);
            if (!otbl.Delete(true, 0))
            {
                this.ThrowError(otbl.ErrInfo);
            }
        }

        /// <summary>
        /// Rebuilds the schedule through ESAutoTaskRepo, which shares this repository's database
        /// access and joins its open transaction. The pending-row delete and the new row are
        /// therefore committed or dropped together with the plan's save. The new row is for the
        /// schedule's next time after now.
        /// </summary>
        private void RefreshSche_(int taskId, ESSchedule sche)
        {
            ESAutoTaskRepo oRepo = new ESAutoTaskRepo();
            oRepo.Connect(this.m_oDba);
            oRepo.JoinTrans(this);

            oRepo.DeleteUnFinishedSche_(taskId);
            DateTime dt = sche.GetNextTime(DateTime.Now);
            if (!oRepo.NewSche(taskId, dt))
            {
                this.ThrowError(oRepo.ErrInfo);
            }
        }
        #endregion


    }
