/*
 * Stores and runs backup plans. A plan is a row in ES_BKPlan with its name, schedule and enable
 * flag in a matching ES_AutoTask row, one ES_BkPlanApp row per application id, and ES_TaskSche
 * rows for planned runs. The read methods load the tables into this BOSet, and _GetBO then builds
 * each cESBKPlan by matching sub-table rows on TaskId. Save, Delete and RefreshSche put their
 * writes inside BeginTrans/CommitTrans/EndTrans. Failed steps raise errors through ThrowError, and
 * the public method catches them and returns false or null after SetErr. Exec runs the backup
 * through ESBackUpRepo and can then delete backup files older than the plan's age limit.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;
using VeltaTra;
using System.IO;

namespace VeltaTra
{
    public class ESBKPlanRepo : BOSet
    {
        /// <summary>
        /// Records user-operation log entries after a plan is added, updated, deleted or executed.
        /// It shares the connection state given to Connect.
        /// </summary>
        private ESSysLogRepo m_oESSysLogRepo = new ESSysLogRepo();

        public ESBKPlanRepo()
        {
            Init_();
        }

        /// <summary>
        /// Passes "ESSystem" as the database argument to the base Connect whatever the other
        /// parameters hold. It then connects the log repository with the same state, so later log
        /// writes have a connection.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, "ESSystem", "");
            m_oESSysLogRepo.Connect(st);
        }

        /// <summary>
        /// Declares the schema that every load and save here relies on. It is called from the
        /// constructor. ES_AutoTask and ES_BkPlanApp are keyed to the main row by TaskId with
        /// Enum_DelAction.cascade, but ES_TaskSche is not, which is why Delete clears pending
        /// schedule rows itself through DeleteNoExec_.
        /// </summary>
        protected override void Init_()
        {
            this.SetMainTable("ES_BKPlan", "ES_v_BKPlan", "", "", "", "");

            this.AddFldInMain("TaskId",          ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,   true, CESEnum_SysId.none, false,  "", "", 0, false, true, "", false, false ,false);
            this.AddFldInMain("Path",               ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500,   false, CESEnum_SysId.none, false,  "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("DelOld",          ESDataTypes.dt_int,  GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,     false, CESEnum_SysId.none, false,  "", "", 0, false, true, "",false, false, false);
            this.AddFldInMain("DelNum",          ESDataTypes.dt_int,  GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,     false, CESEnum_SysId.none, false,  "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("DelUnit",          ESDataTypes.dt_int,  GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,    false, CESEnum_SysId.none, false,  "", "", 0, false, true, "",false, false, false);
            this.AddFldInMain("BkNFSFile",          ESDataTypes.dt_int,  GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,    false, CESEnum_SysId.none, false,  "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("FilePath",               ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500,   false, CESEnum_SysId.none, false,  "", "", 0, false, true, "", false, false, false);
            // LastTime is read in _GetBO but _SetBO never writes it, so saving a plan leaves the
            // stored value as it is.
            this.AddFldInMain("LastTime",             ESDataTypes.dt_datetime, "", "", 0, false, CESEnum_SysId.none,  true, "", "", 0, false, true, "", false, false, false);

            // One2One: each plan has at most one task row, matched in _GetBO_AutoTask by TaskId.
            this.AddSubTable("ES_AutoTask", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2One);
            this.AddFldInSub("ES_AutoTask", "TaskId", ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "TaskName", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "TaskDesc", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "TaskType", ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "CTime", ESDataTypes.dt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "SchType", ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "Cycle", ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "CycleNum", ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "Wk", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 7, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "Md", ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "Tod", ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "StartTime", ESDataTypes.dt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "EndTime", ESDataTypes.dt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "IntervalUnit", ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "HInterval", ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "SchDesc", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "Months", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "Enable", ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "BaseTime", ESDataTypes.dt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_AutoTask", "Times", ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFk("ES_AutoTask", "TaskId", "TaskId", Enum_DelAction.cascade, Enum_DelAction.none);

            // One2Many: one row per application id in the plan's comma-separated AppIds.
            this.AddSubTable("ES_BkPlanApp", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many);
            this.AddFldInSub("ES_BkPlanApp", "TaskId", ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_BkPlanApp", "AppId", ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFk("ES_BkPlanApp", "TaskId", "TaskId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Planned-run rows. NewSche and ESAutoTaskRepo.NewSche add them; DeleteNoExec_ and
            // DeleteUnFinishedSche_ remove pending ones. Each row is tagged with the database in
            // Db.
            this.AddSubTable("ES_TaskSche", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2One);
            this.AddFldInSub("ES_TaskSche", "schNo", ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_TaskSche", "TaskId",        ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_TaskSche", "pTime",       ESDataTypes.dt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_TaskSche", "eTime",       ESDataTypes.dt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_TaskSche", "state",          ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_TaskSche", "msg",                       ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_TaskSche", "Db", ESDataTypes.dt_string,  "", "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFk("ES_TaskSche", "TaskId", "TaskId", Enum_DelAction.none);
        }

        /// <summary>
        /// Maps one loaded main row to a new cESBKPlan. TaskId_0 is set equal to TaskId, so a plan
        /// read here and passed back to Save takes the update path. Integer flags become bool: 0
        /// maps to false and any other value to true.
        /// </summary>
        private cESBKPlan _GetBO(int index = 0)
        {
            cESBKPlan plan = new cESBKPlan();
            plan.TaskId = MainTable.GetFldValue<int>("TaskId", index);
            plan.TaskId_0 = plan.TaskId;
            plan.ExistsInDB = true;
            plan.Path = MainTable.GetFldValue<string>("Path", index);
            plan.DelOld = (MainTable.GetFldValue<int>("DelOld", index)) == 0 ? false : true;
            plan.DelNum = MainTable.GetFldValue<int>("DelNum", index);
            plan.DelUnit = MainTable.GetFldValue<int>("DelUnit", index);
            plan.FilePath = MainTable.GetFldValue<string>("FilePath", index);
            plan.BkNFSFile = (MainTable.GetFldValue<int>("BkNfsFile", index)) == 0 ? false : true;
            plan.LastTime = MainTable.GetFldValue<DateTime>("LastTime", index);
            // TaskId must already be set because both helpers find their sub-table rows by
            // comparing against it.
            _GetBO_AutoTask(ref plan);
            _GetBO_BkPlanApp(ref plan);
            return plan;
        }

        /// <summary>
        /// Scans the loaded task rows and copies the first one whose TaskId matches, then stops. If
        /// none matches, TaskName, Schedule and Enable keep the defaults of a new cESBKPlan.
        /// </summary>
        private void _GetBO_AutoTask(ref cESBKPlan bkPlan)
        {
            BOTable autoTask = this.SubTable("ES_AutoTask");
            for (int i = 0; i < autoTask.RecordNum; i++)
            {
                if(autoTask.GetFldValue<int>("TaskId", i) == bkPlan.TaskId)
                {
                    bkPlan.TaskName = autoTask.GetFldValue<string>("TaskName", i);
                    bkPlan.Schedule = new ESSchedule();
                    // The stored integer is cast straight to CESEnum_TimeUnit, so any integer is
                    // accepted without checking.
                    bkPlan.Schedule.Cycle = (CESEnum_TimeUnit)(autoTask.GetFldValue<int>("Cycle", i));
                    bkPlan.Schedule.CycleNum = autoTask.GetFldValue<int>("CycleNum", i);
                    bkPlan.Schedule.Wks = autoTask.GetFldValue<string>("Wk", i);
                    bkPlan.Schedule.MonthDay = autoTask.GetFldValue<int>("Md", i);
                    bkPlan.Schedule.TimesOneDay = autoTask.GetFldValue<int>("Tod", i);
                    bkPlan.Schedule.StartTime = autoTask.GetFldValue<DateTime>("StartTime", i);
                    bkPlan.Schedule.EndTime = autoTask.GetFldValue<DateTime>("EndTime", i);
                    bkPlan.Schedule.Interval = autoTask.GetFldValue<int>("HInterval", i);
                    bkPlan.Schedule.ValUnit = autoTask.GetFldValue<int>("InterValUnit", i);
                    bkPlan.Schedule.Months = autoTask.GetFldValue<string>("Months", i);
                    bkPlan.Enable = autoTask.GetFldValue<int>("Enable", i) == 0 ? false : true;
                    bkPlan.Schedule.BaseTime = autoTask.GetFldValue<DateTime>("BaseTime", i);
                    bkPlan.Schedule.Times = autoTask.GetFldValue<int>("Times", i);
                    break;
                }
            }
        }

        /// <summary>
        /// Joins the AppId of every loaded app row with this TaskId, in table order, into a string
        /// built with "," as the separator. _SetBO_BkPlanApp later splits it on ','. With no
        /// matching rows AppIds stays "", and Exec then skips the backup call.
        /// </summary>
        private void _GetBO_BkPlanApp(ref cESBKPlan bkPlan)
        {
            BOTable subBotable = this.SubTable("ES_BkPlanApp");
            string appIds = "";
            Int32 appId;

            for (int i = 0; i < subBotable.RecordNum; i++)
            {
                if(subBotable.GetFldValue<int>("TaskId", i) == bkPlan.TaskId)
                {
                    appId = subBotable.GetFldValue<int>("AppId", i);
                    Pubfunc.f_appItemToList(appId.ToString(), ref  appIds, "," );
                }
            }
            bkPlan.AppIds = appIds;
        }

        /// <summary>
        /// Writes plan fields into main-table row index. TaskId is passed with TaskId_0 as a
        /// further argument. Bool fields are passed as bool values, not converted to 0/1 here.
        /// </summary>
        private void _SetBO(cESBKPlan plan,Int32 index = 0)
        {
            MainTable.SetFldValue("TaskId", plan.TaskId, plan.TaskId_0, index);
            MainTable.SetFldValue("Path", plan.Path, index);
            MainTable.SetFldValue("DelOld", plan.DelOld, index);
            MainTable.SetFldValue("DelNum", plan.DelNum, index);
            MainTable.SetFldValue("DelUnit", plan.DelUnit, index);
            MainTable.SetFldValue("bkNFSFile", plan.BkNFSFile, index);
            MainTable.SetFldValue("FilePath", plan.FilePath, index);
        }

        /// <summary>
        /// Fills the ES_AutoTask row from the plan; plan.Schedule must not be null because its
        /// members are read here. TaskType is always 2, the same value CheckUnique filters on.
        /// CreTime equal to DateTime.MinValue counts as unset, so the current time is stored as
        /// CTime. SchDesc is derived from Schedule.Description(), and Enable is stored as 1 or 0.
        /// </summary>
        private void _SetBO_AutoTask(cESBKPlan plan,Int32 index = 0)
        {
            DateTime sTime = DateTime.MinValue;
            DateTime executorTime = DateTime.MinValue;
            // Fills sTime and executorTime by ref from the database through m_oDba.
            DBHelper.GetSysDate(m_oDba, ref sTime, ref executorTime );

            BOTable autoTask = SubTable("ES_AutoTask");
            autoTask.SetFldValue("TaskId", plan.TaskId,plan.TaskId_0, index);
            autoTask.SetFldValue("TaskName", plan.TaskName, index);
            autoTask.SetFldValue("TaskType", 2, index);
            if (plan.CreTime == DateTime.MinValue)
            {
                autoTask.SetFldValueCurrentTime("CTime", index);
            }
            else
            {
                autoTask.SetFldValue("CTime", plan.CreTime, index);
            }
            autoTask.SetFldValue("SchType", 1, 0);
            autoTask.SetFldValue("Cycle", plan.Schedule.Cycle, index);
            autoTask.SetFldValue("CycleNum", plan.Schedule.CycleNum, index);
            autoTask.SetFldValue("Wk", plan.Schedule.Wks, index);
            autoTask.SetFldValue("Md", plan.Schedule.MonthDay, index);
            autoTask.SetFldValue("Tod", plan.Schedule.TimesOneDay, index);
            autoTask.SetFldValue("StartTime", plan.Schedule.StartTime, index);
            autoTask.SetFldValue("EndTime", plan.Schedule.EndTime, index);
            autoTask.SetFldValue("HInterval", plan.Schedule.Interval, index);
            autoTask.SetFldValue("SchDesc", plan.Schedule.Description(), index);
            autoTask.SetFldValue("InterValUnit", plan.Schedule.ValUnit, index);
            autoTask.SetFldValue("Months", plan.Schedule.Months, index);
            autoTask.SetFldValue("Enable", plan.Enable ? 1 : 0, index);
            autoTask.SetFldValue("BaseTime", plan.Schedule.BaseTime, index);
            autoTask.SetFldValue("Times", plan.Schedule.Times, index);
        }

        /// <summary>
        /// Writes one app row per comma-separated entry, each with the plan's TaskId. For example,
        /// "5,9" gives row 0 with AppId 5 and row 1 with AppId 9. Every entry must parse as int, or
        /// int.Parse throws and Save catches it and returns false. An empty AppIds splits into one
        /// empty entry, which also throws.
        /// </summary>
        private void _SetBO_BkPlanApp(cESBKPlan plan, Int32 index = 0)
        {
            BOTable appTable = SubTable("ES_BkPlanApp");
            string[] appIds = plan.AppIds.Split(',');
            for (int i = 0; i < appIds.Length; i++)
            {
                 appTable.SetFldValue("TaskId", plan.TaskId, i);
                 appTable.SetFldValue("AppId", int.Parse(appIds[i]), i);
            }
        }

        /// <summary>
        /// Clears earlier values and filters, loads every plan with GetList, and maps each main row
        /// through _GetBO using the sub-table rows loaded at the same time. On any failure it
        /// returns null, and the message is available through the error set by SetErr.
        /// </summary>
        public cESBKPlans GetAll()
        {
            try
            {
                this.ClearValuesAndFilter();
                if (!this.GetList(true, false, "", false, "", "", false, false))
                {
                    this.ThrowError(this.ErrInfo);
                }

                cESBKPlans plans = new cESBKPlans();
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    plans.Add(_GetBO(i));
                }
                return plans;
            }
            catch (Exception e)
            {
                this.SetErr("Error in ESBKPlanRepo.GetAll:" + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Loads only the plan whose TaskId matches and maps row 0. Load errors come back as null
        /// with the error message set.
        /// </summary>
        public cESBKPlan GetOne(Int32 taskId)
        {
            try
            {
                this.ClearValuesAndFilter();
                MainTable.SetFilter("TaskId", taskId);
                if (!this.GetOne(false, "", "", true, false))
                {
                    this.ThrowError(this.ErrInfo);
                }

                return _GetBO();
            }
            catch (Exception e)
            {
                this.SetErr("Error in ESBKPlanRepo.GetOne:" + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Filters and loads through MainTable.GetOne rather than the set-level GetOne, so the
        /// error text comes from MainTable.ErrInfo. The result is then mapped from row 0.
        /// </summary>
        public cESBKPlan GetOne(string taskName)
        {
            try
            {
                this.ClearValuesAndFilter();
                MainTable.SetFilter("TaskName", taskName);
                if (!MainTable.GetOne(""))
                {
                    this.ThrowError(MainTable.ErrInfo);
                }

               return _GetBO();
            }
            catch (Exception e)
            {
                this.SetErr("Error in ESBKPlanRepo.GetOne:" + e.Message);
                return null;
            }
        }


        /// <summary>
        /// Replaces the task's pending schedule inside one transaction. It first deletes this
        /// task's state-0 rows for the current database, then adds one row at the schedule's next
        /// time after now. It returns the CommitTrans result, and any thrown step gives false.
        /// </summary>
        public bool RefreshSche(cESBKPlan plan)
        {
            // BeginTrans sets this flag by ref. The same variable must reach CommitTrans and the
            // EndTrans in finally, which runs after success, failure and early return alike.
            bool needResetTrans = false;
            try
            {
                this.ClearValuesAndFilter();
                this.BeginTrans(ref needResetTrans);
                this.DeleteNoExec_(plan.TaskId);
                DateTime pTime = plan.Schedule.GetNextTime(DateTime.Now);
                NewSche(plan.TaskId, pTime);
                return this.CommitTrans(ref needResetTrans);
            }
            catch(Exception ex)
            {
                this.SetErr("Error in ESBKPlanRepo.RefreshSche:" + ex.Message);
                return false;                
            }
            finally
            {
                EndTrans(needResetTrans);
            }
        }

        /// <summary>
        /// Takes one new id from the SysIdSchNo sequence and fills the ES_TaskSche row with it, the
        /// task id, the connection's database name and the planned time. It inserts the row listing
        /// SchNo, TaskId and PTime. A failed insert throws, so the caller's transaction does not
        /// commit.
        /// </summary>
        private void NewSche(Int32 tId, DateTime pTime)
        {
            Int32 schNo = DBHelper.GetSysId(this.st, CESEnum_SysId.SysIdSchNo, 1);
            BOTable taskSche = this.SubTable("ES_TaskSche");
            taskSche.SetFldValue("SchNo", schNo, schNo);
            taskSche.SetFldValue("TaskId", tId);
            taskSche.SetFldValue("Db", this.st.db);
            taskSche.SetFldValue("PTime", pTime);
            if(!taskSche.Add2DB(-1, "SchNo,TaskId,PTime", true))
            {
                this.ThrowError(taskSche.ErrInfo);
            } 
        }

        /// <summary>
        /// A plan whose TaskId_0 is 0 has not been loaded from the database, so it is added and
        /// given a new TaskId; any other plan is updated. After either step the schedule is
        /// rebuilt, and everything commits together. Any exception gives false with the error text
        /// set.
        /// </summary>
        public bool Save(ref cESBKPlan plan)
        {
            bool needResetTrans = false;
            try
            {
                this.ClearValuesAndFilter();
                this.BeginTrans(ref needResetTrans);
                //1. refresh Data and save
                if (plan.TaskId_0 == 0)
                {
                    this.Add_(plan);
                }
                else
                {
                    this.Update_(plan);
                }
                // Runs after Add_ so that a new plan already has its assigned TaskId when its
                // schedule rows are created.
                this.RefreshSche_(plan.TaskId, plan.Schedule);
                return this.CommitTrans(ref needResetTrans);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESBKPlanRepo.Save:" + ex.Message);
                return false;
            }
            finally
            {
                this.EndTrans(needResetTrans);
            }
        }

        /// <summary>
        /// Takes a new TaskId from the SysIdAutoTaskId sequence and stores it in the plan before
        /// the _SetBO calls. This way the main, task and app rows all carry the same key.
        /// AfterSave_ is called on the plan only after the add succeeds, and then a log entry
        /// naming the plan is written.
        /// </summary>
        private void Add_(cESBKPlan plan)
        {
            Int32 taskId = DBHelper.GetSysId(this.m_oConnState, CESEnum_SysId.SysIdAutoTaskId, 1);
            plan.TaskId = taskId;
            this._SetBO(plan);
            this._SetBO_AutoTask(plan);
            this._SetBO_BkPlanApp(plan);

            if (this.Add(true, "", true) == false)
            {
                this.ThrowError(this.ErrInfo);
            }
            plan.AfterSave_();

            ESLogItem log = new ESLogItem(ResourceExternal.Name(54511),
                ResourceExternal.ErrMsg(54513, plan.TaskName), CESEnum_AppNo.ExcelClient,CESEnum_LogType.UserOperation,"");    
            m_oESSysLogRepo.Add(log);
        }

        /// <summary>
        /// Writes the same three row groups as Add_ but keeps the existing TaskId and does not call
        /// AfterSave_. A log entry is written after the update.
        /// </summary>
        private void Update_(cESBKPlan plan)
        {
            this._SetBO(plan);
            this._SetBO_AutoTask(plan);
            this._SetBO_BkPlanApp(plan);

            if (this.Update(true, "", false, "")  == false)
            {
                this.ThrowError(plan.ErrInfo);
            }

            ESLogItem log = new ESLogItem(ResourceExternal.Name(54512),
                ResourceExternal.ErrMsg(54514, plan.TaskName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
            m_oESSysLogRepo.Add(log);
        }

        /// <summary>
        /// Looks up an ES_AutoTask row with this name and TaskType 2, the type _SetBO_AutoTask
        /// always stores. It returns true only when no row is found. A failed query also returns
        /// false, so a caller must check the error text to tell a failure from a duplicate.
        /// </summary>
        public bool CheckUnique(string taskName)
        {
            try
            {
                this.ClearValuesAndFilter();
                BOTable autoTask = this.SubTable("ES_AutoTask");
                autoTask.SetFilter("TaskName", taskName);
                autoTask.SetFilter("TaskType", 2);
                if (!autoTask.GetOne("taskId"))
                {
                    this.ThrowError(autoTask.ErrInfo);
                }

                return autoTask.RecordNum == 0;
            }
            catch (Exception e)
            {
                this.SetErr("Error in ESBkPlanRepo.CheckUnique:" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Inside one transaction it first deletes the task's pending schedule rows, then deletes
        /// the main row selected by TaskId. The log entry is written only after the commit
        /// succeeds; a failed commit returns false with no log.
        /// </summary>
        public bool Delete(cESBKPlan bkPlan)
        {
            bool needResetTrans = false;
            try
            {
                this.ClearValuesAndFilter();
                this.BeginTrans(ref needResetTrans);
                this.DeleteNoExec_(bkPlan.TaskId);
                MainTable.SetFilter("TaskId", bkPlan.TaskId);
                if(!Delete(true, false, true))
                {
                    this.ThrowError(this.ErrInfo);
                }
                if (!CommitTrans(ref needResetTrans))
                {
                    return false;
                }

                ESLogItem log = new ESLogItem(ResourceExternal.Name(54515),
                ResourceExternal.ErrMsg(54516, bkPlan.TaskName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                m_oESSysLogRepo.Add(log);

                return true;
            }
            catch(Exception e)
            {
                this.SetErr("Error in ESBKPlanRepo.Delete:" + e.Message);
                return false;
            }
            finally
            {
                EndTrans(needResetTrans);
            }
        }

        /// <summary>
        /// Backs up the plan's applications through a new ESBackUpRepo connected with the same
        /// state. When BkNFSFile is set, FilePath is passed as an extra argument. With empty AppIds
        /// no backup runs, doSucceeded stays false, and Exec returns false with the backup
        /// repository's error text. Old files are pruned only when DelOld is set and the database
        /// server is this machine, because Path is read as a local directory. The log entry is
        /// written whatever the backup result.
        /// </summary>
        public bool Exec(cESBKPlan bkPlan)
        {
            try
            {
                bool doSucceeded = false;
                ESBackUpRepo oRespo = new ESBackUpRepo();
                oRespo.Connect(this.st);
                if (!string.IsNullOrEmpty(bkPlan.AppIds))
                {
                    string backupFilePath = "";
                    if(bkPlan.BkNFSFile)
                    {
                        doSucceeded = oRespo.BackupApps(1, bkPlan.AppIds, bkPlan.Path, ref backupFilePath, bkPlan.FilePath);
                    }
                    else
                    {
                        doSucceeded = oRespo.BackupApps(1, bkPlan.AppIds, bkPlan.Path, ref backupFilePath );
                    }
                }
                if (bkPlan.DelOld == true && ComputerHelper.IsLocalHost(this.m_oConnState.dbServer))
                {
                    this.DeleteOldFiles_(bkPlan);
                }

                ESLogItem log = new ESLogItem(ResourceExternal.Name(54517),
                ResourceExternal.ErrMsg(54518, bkPlan.TaskName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                m_oESSysLogRepo.Add(log);

                if (doSucceeded == false)
                {
                   this.SetErr(oRespo.ErrInfo);
                }
                return doSucceeded;
            }
            catch(Exception ex)
            {
                this.SetErr("Error in ESBKPlanRepo.Exec:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the age limit from DelUnit: 0 means DelNum days, 1 means DelNum weeks and 2 means
        /// DelNum months before now. For example, DelUnit 1 with DelNum 2 gives now minus 14 days.
        /// Any other DelUnit leaves the limit at DateTime.MinValue, so nothing is old enough to
        /// delete.
        /// </summary>
        private void DeleteOldFiles_(cESBKPlan bkPlan)
        {
            DateTime lim = DateTime.MinValue;
            switch(bkPlan.DelUnit)
            {
                case 0:
                    lim = DateTime.Now.AddDays((-1 * bkPlan.DelNum));
                    break;
                case 1:
                    lim = DateTime.Now.AddDays((-1 * bkPlan.DelNum * 7));
                    break;
                case 2:
                    lim = DateTime.Now.AddMonths((-1 * bkPlan.DelNum));
                    break;
            }

            // Only files directly inside Path are checked, not subfolders. A file is deleted only
            // when it is older than the limit and its name has the backup pattern.
            string[] files = Directory.GetFiles(bkPlan.Path);
            FileInfo file;
            foreach (string fileName in files)
            {
                file = new FileInfo(fileName);
                if( ( file.LastWriteTime < lim ) && ( CheckFileIsBak(file) == true ) )
                {
                    file.Delete();
                }
            }

            // Backup folders under FilePath are pruned only when BkNFSFile is set and FilePath is
            // not empty. Matching folders older than the limit are deleted with all their
            // contents.
            if (bkPlan.BkNFSFile == false)
            {
                return;
            }
            if(string.IsNullOrEmpty(bkPlan.FilePath))
            {
                return;
            }
            string[] folders = Directory.GetDirectories(bkPlan.FilePath);
            DirectoryInfo folder;
            foreach (string folderName in folders)
            {
                folder = new DirectoryInfo(folderName);
                if( ( folder.LastWriteTime< lim ) && ( CheckFolderIsBak(folder.Name) == true ) )
                {
                    folder.Delete(true);
                }
            }
        }

        /// <summary>
        /// Keeps the part before the last directory separator, if there is one. It then requires
        /// "nfs" somewhere in the name, ignoring case. From the fifth character up to the next
        /// underscore there must be exactly 14 digits that read as a valid date and time in the
        /// form yyyyMMddHHmmss. For example, "nfs_" followed by 14 such digits and "_x" passes.
        /// </summary>
        private bool CheckFolderIsBak(string folderName)
        {
            string fileName = "";
            int p = folderName.LastIndexOf(Path.DirectorySeparatorChar);
            if(p > -1)
            {
                fileName = folderName.Remove(p);
            }
            else
            {
                fileName = folderName;
            }
            p = fileName.ToLower().IndexOf("nfs");
            if(p == -1)
            {
                return false;
            }

            // Skips a four-character prefix, so a name such as "NFS_" leaves the timestamp at the
            // start of recordCode.
            string recordCode = fileName.Substring(4);
            p = recordCode.IndexOf("_");
            if(p == -1)
            {
                return false;
            }

            recordCode = recordCode.Remove(p);
            if(recordCode.Length < 14)
            {
                return false;
            }
            if( System.Text.RegularExpressions.Regex.IsMatch(recordCode, @"^[0-9]{14}$") &&
                  Pubfunc.IsDate(recordCode.Substring(0, 4) + "-" + recordCode.Substring(4, 2) + "-" + recordCode.Substring(6, 2) + " "
                    + recordCode.Substring(8, 2) + ":" + recordCode.Substring(10, 2) + ":" + recordCode.Substring(12, 2)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches names that start with "ESDBBAK_" in any case and end in ".bak" on SQL Server or
        /// ".dmp" on other systems. The text after that eight-character prefix, up to the first
        /// underscore, must be 14 digits that form a valid yyyyMMddHHmmss date and time. For
        /// example, "ESDBBAK_" followed by 14 such digits and "_1.bak" passes on SQL Server.
        /// </summary>
        private bool CheckFileIsBak(FileInfo file)
        {
            if (file.Name.ToUpper().StartsWith("ESDBBAK_") == false || 
                   file.Extension.ToLower() != (this.DBMSType2 == DBMSTypes.SqlServer ? ".bak" : ".dmp") )
            {
                return false;
            }

            string recordCode = file.Name.Substring(8);
            int p= recordCode.IndexOf("_");
            if (p  == -1)
            {
                return false;
            }

            recordCode = recordCode.Substring(0, p);
            if( System.Text.RegularExpressions.Regex.IsMatch(recordCode, @"^[0-9]{14}$") &&
                  Pubfunc.IsDate(recordCode.Substring(0, 4) + "-" + recordCode.Substring(4, 2) + "-" + recordCode.Substring(6, 2) + " "
                    + recordCode.Substring(8, 2) + ":" + recordCode.Substring(10, 2) + ":" + recordCode.Substring(12, 2)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes only this task's schedule rows in state 0 for the current database. Rows in any
        /// other state, and rows tagged with other databases, stay in place.
        /// </summary>
        private void DeleteNoExec_(Int32 taskId)
        {
            BOTable taskSche = this.SubTable("ES_TaskSche");
            taskSche.SetFilter("TaskId", taskId); 
            taskSche.SetFilter("Db", this.st.db); 
            taskSche.SetFilter("State", 0);
            if(!taskSche.Delete())
            {
                this.ThrowError(taskSche.ErrInfo);
            }
        }

        /// <summary>
        /// Uses a separate ESAutoTaskRepo joined to this set's transaction, so its delete and
        /// insert commit or roll back together with the plan rows written in Save. Unfinished rows
        /// are removed and one new row is added at the schedule's next time after now. A failed
        /// insert throws with that repository's error text.
        /// </summary>
        private void RefreshSche_(Int32 taskId,ESSchedule sche)
        {
            ESAutoTaskRepo oRespo = new ESAutoTaskRepo();
            oRespo.Connect(this.m_oDba);
            oRespo.JoinTrans(this);
            oRespo.DeleteUnFinishedSche_(taskId);
            DateTime pTime = sche.GetNextTime(DateTime.Now);
            if( oRespo.NewSche(taskId, pTime) == false )
            {
                this.ThrowError(oRespo.ErrInfo);
            }
        }
    }
}
