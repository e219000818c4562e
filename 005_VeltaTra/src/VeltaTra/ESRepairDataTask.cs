using System;
using System.Collections.Generic;
using CLDBCommon;

namespace VeltaTra
{
    #region types

    /// <summary>
    /// class CESTYPE_repairDataStep is a detail of requirement for automatical repair data
    /// </summary>
    public class CESType_RepairDataStep
    {
        /// <summary>
        /// the sequencial number of step
        /// </summary>
        public int StepNo;
        /// <summary>
        /// requirement repairtemplate id
        /// </summary>
        public string RtId = "";
        /// <summary>
        /// operation, delete repcase or only set next cureRouteKey to ''
        /// </summary>
        public CesEnum_RepairDataOp Op;
        /// <summary>
        /// in database, the id of requirement repairdataTask
        /// </summary>
        internal int TaskId;
    }
    #endregion
    /// <summary>
    /// class ESRepairDataTask is task type for automatical repair data
    /// </summary>
    public class ESRepairDataTask : ESAutoTask
    {
        #region Constants and Enums

        #endregion
        #region fields

        /// <summary>
        /// Steps are kept in the order they run and are saved, so list position decides StepNo on
        /// save.
        /// </summary>
        private List<CESType_RepairDataStep> m_lSteps = new List<CESType_RepairDataStep>();

        #endregion
        #region properties
        /// <summary>
        /// steps of requirement repaire data
        /// </summary>
        public List<CESType_RepairDataStep> Steps
        {
            get
            {
                return m_lSteps;
            }
        }
        /// <summary>
        /// amount of steps
        /// </summary>
        public int StepCount
        {
            get
            {
                return m_lSteps.Count;
            }
        }
        /// <summary>
        /// get the step of designated index
        /// </summary>
        /// <param name="i">index of the step to get</param>
        /// <returns>the step of designated index, null if out of scope</returns>
        public CESType_RepairDataStep Step(int i)
        {
            // A negative index is not checked here and would make the list indexer throw instead
            // of returning null.
            if (m_lSteps.Count > i)
            {
                return m_lSteps[i];
            }
            else
            {
                return null;
            }
        }
        #endregion
        #region methods

        /// <summary>
        /// class constructor, assign type of task as eTaskTypeRepairData
        /// </summary>
        public ESRepairDataTask()
        {
            // The type is fixed at construction so every instance saved through this class is
            // stored as a repair data task.
            TaskType = CESEnum_AutoTaskType.RepairData;
        }

        #endregion
    }

    /// <summary>
    /// class ESRepairDataTasks is list of ESRepairDataTask
    /// </summary>
    public class ESRepairDataTasks : BOList<ESRepairDataTask>
    {
    }

    /// <summary>
    /// class ESRepairDataTaskRepo is business repository of ESRepairDataTask
    /// </summary>
    public class ESRepairDataTaskRepo : ESAutoTaskRepo
    {
        #region Constants and Enums

        #endregion
        #region fields

        #endregion
        #region override methods

        /// <summary>
        /// connects to a database and begins a transaction
        /// </summary>
        /// <param name="st">the connection state</param>
        /// <param name="otherDB">if specified, the new database is attached at runtime</param>
        /// <param name="localDbKey">the key to specify local database</param>
        public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, otherDB, localDbKey);
        }

        /// <summary>
        /// connects to a database and begins a transaction
        /// </summary>
        /// <param name="dba">an object of exist database accessor</param>
        public new void Connect(IDBAccessor dba)
        {
            base.Connect(dba);
        }

        /// <summary>
        /// connects to a local database and begins a transaction
        /// </summary>
        /// <param name="key">key to the local database to use, if not specified and filename is empty, default database is used</param>
        /// <param name="fileName">file to be attached, if not specified and key is empty, default database is used</param>
        public new void ConnectLocal(string key = "", string fileName = "")
        {
            base.ConnectLocal(key, fileName);
        }

        /// <summary>
        /// shares an existing DataBase accessor with this instance to join the same transaction
        /// </summary>
        /// <param name="dba">an object of exist database accessor</param>
        public new void JoinTrans(IDBAccessor dba)
        {
            base.JoinTrans(dba);
        }

        /// <summary>
        /// shares an existing DataBase accessor with this instance to join the same transaction
        /// </summary>
        /// <param name="x">an object of exist database accessor</param>
        public new void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
        }

        /// <summary>
        /// inits subtables
        /// </summary>
        protected override void Init_()
        {
            base.Init_();
            // add a subtable declare
            AddSubTable("ES_RepairDataStep", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "TaskId,StepNo");
            // TaskId and StepNo together form the step key, so one task cannot hold two rows with
            // the same step number.
            AddFldInSub("ES_RepairDataStep", "TaskId", ESDataTypes.eInteger, isPk: true);
            AddFldInSub("ES_RepairDataStep", "StepNo", ESDataTypes.eInteger, isPk: true);
            AddFldInSub("ES_RepairDataStep", "RtId", ESDataTypes.eVarchar, strLen: 20);
            AddFldInSub("ES_RepairDataStep", "Op", ESDataTypes.eInteger);

            // Deleting a task row cascades to its step rows, so step rows are never removed
            // separately on delete.
            AddFk("ES_RepairDataStep", "TaskId", "TaskId", Enum_DelAction.cascade);
        }

        /// <summary>
        /// gets main business object from tables, to impicit
        /// </summary>
        protected override void GetBO_()
        {
            base.GetBO_();
        }

        /// <summary>
        /// sets  main business object to tables, to impicit
        /// </summary>
        protected override void SetBO_()
        {
            base.SetBO_();
        }
        #endregion
        #region private methods

        /// <summary>
        /// gets  business object from fileds values(for impicit)
        /// </summary>
        /// <param name="index">in main table, record index</param>
        /// <returns>ESRepairDataTask with business data read from current table</returns>
        private ESRepairDataTask _GetBO(int index = 0)
        {
            // Reads the main-table record at index, then attaches only the sub-table rows whose
            // TaskId matches that record's id.
            ESRepairDataTask plan = new ESRepairDataTask();
            ESAutoTask io = plan;
            _GetBO0(ref io, index);
            BOTable sub = null;
            sub = SubTable("ES_RepairDataStep");
            CESType_RepairDataStep step = null;
            // The sub-table may hold steps of several tasks after a list read, so each row is
            // matched against plan.Id rather than taken as a whole.
            for (int r = 0; r < sub.RecordNum; r++)
            {
                if (plan.Id == sub.GetFldValue<int>("TaskId", r))
                {
                    step = _GetBO_Step(r);
                    plan.Steps.Add(step);
                }
            }
            return plan;
        }

        /// <summary>
        /// gets a requirement repairdata step from sub-table
        /// </summary>
        /// <param name="i">index of record in sub-table</param>
        /// <returns>a types.CESType_RepairDataStep fills with DB data</returns>
        private CESType_RepairDataStep _GetBO_Step(int i)
        {
            BOTable sub = SubTable("ES_RepairDataStep");
            return new CESType_RepairDataStep()
            {
                TaskId = sub.GetFldValue<int>("TaskId", i),
                StepNo = sub.GetFldValue<int>("StepNo", i),
                RtId = sub.GetFldValue<string>("RtId", i),
                Op = (CesEnum_RepairDataOp)sub.GetFldValue<int>("Op", i)
            };
        }

        /// <summary>
        /// sets business object into database, update or inserts record
        /// </summary>
        /// <param name="x">ESRepairDataTask</param>
        private void _SetBO(ref ESRepairDataTask x)
        {
            // Values are cleared first so step rows left over from an earlier object are not saved
            // with this one.
            ClearValues();
            ESAutoTask plan =  x;
            _SetBO0(ref plan);
            BOTable sub = SubTable("ES_RepairDataStep");
            CESType_RepairDataStep step = null;
            for (int r = 0; r < x.Steps.Count; r++)
            {
                step = x.Steps[r];
                sub.SetFldValue("TaskId", x.Id, x.Id_0, r);
                // StepNo is rebuilt from list position on every save, so steps at list index 0, 1
                // and 2 are stored as 1, 2 and 3 whatever StepNo they held before.
                sub.SetFldValue("StepNo", r + 1, index: r);
                sub.SetFldValue("RtId", step.RtId, index: r);
                sub.SetFldValue("Op", (int)step.Op, index: r);
            }
        }
        #endregion
        #region public methods

        /// <summary>
        /// gets instance of Plan from dataBase to get data or to delete
        /// </summary>
        /// <param name="taskId">id of plan to get</param>
        /// <returns>ESRepairDataTask instance</returns>
        public ESRepairDataTask GetOne(int taskId)
        {
            // Clears values and filter so a filter from an earlier call does not narrow this
            // lookup.
            ClearValuesAndFilter();
            // set filter by id
            MainTable.SetFilter("TaskId", taskId);
            // just get one
            if (!GetOne())
            {
                return null;
            }
            return _GetBO();
        }

        /// <summary>
        /// gets instance of Plan from dataBase to get data or to delete
        /// </summary>
        /// <param name="taskname">name of plan to get</param>
        /// <returns>Plan object</returns>
        public ESRepairDataTask GetOne(string taskname)
        {
            ClearValuesAndFilter();
            // set filter by name
            MainTable.SetFilter("TaskName", taskname);
            MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.RepairData);
            // just get one
            if (!GetOne())
            {
                return null;
            }
            return _GetBO();
        }

        /// <summary>
        /// deletes ESRepairDataTask from database with designated Id
        /// </summary>
        /// <param name="id">id of the task to delete</param>
        /// <returns>true if success, false otherwise</returns>
        public bool Delete(int id)
        {
            bool bSelfTrans = false;
            try
            {
                ClearFilter();
                BeginTrans(ref bSelfTrans);
                // Pending schedule entries are removed inside the same transaction before the task
                // row, so a failed delete keeps both.
                DeleteUnFinishedSche_(id);
                MainTable.SetFilter("TaskId", id);
                if (!Delete())
                {
                    // Returning here skips the commit, and the finally block ends the transaction
                    // this method began.
                    return false;
                }
                LogAction((int)Enum_LogActionId.eLogActionIdDeleteAutoTask, GetErrMsg((int)Enum_ErrorCode.eUserDeleteRepairDataTaskWithId, id.ToString()), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation);
                return CommitTrans(ref bSelfTrans);
            }
            catch (Exception ex)
            {
                SetErr((int)Enum_ErrorCode.eDeleteRepairDataTaskErr, CESEnum_ErrType.Undefined, ex.Message);
                return false;
            }
            finally
            {
                EndTrans(bSelfTrans);
            }
        }

        /// <summary>
        /// saves ESRepairDataTask to database, either by insert or update
        /// </summary>
        /// <param name="x">the object to save</param>
        /// <returns>true if success, false otherwise</returns>
        public bool Save(ref ESRepairDataTask x)
        {
            bool bSelfTrans = false;
            try
            {
                // New or existing is decided before _SetBO, so the same flag drives both the
                // insert/update choice and the log entry.
                bool isNew = !x.ExistsInDB;
                _SetBO(ref x);
                bool sta = false;
                BeginTrans(ref bSelfTrans);

                if (isNew)
                {
                    sta = Add();
                }
                else
                {
                    sta = Update();
                }
                if (!sta)
                {
                    return false;
                }
                // The schedule is saved only after the task row is written, inside the same
                // transaction.
                SaveSche_(x);
                LogAction(isNew ? (int)Enum_LogActionId.eLogActionIdCreateAutoTask : (int)Enum_LogActionId.eLogActionIdModiAutoTask
                     , GetErrMsg(isNew ? (int)Enum_ErrorCode.eUserCreateRepairDataTaskSuccess : (int)Enum_ErrorCode.eUserUpdateRepairDataTCSuccess, x.Name), (CESEnum_AppNo)st.loginInfo.appNo, CESEnum_LogType.UserOperation);
                return CommitTrans(ref bSelfTrans);
            }
            catch (Exception ex)
            {
                SetErr((int)Enum_ErrorCode.eUserSaveRepairDataTaskErr, CESEnum_ErrType.Undefined, ex.Message);
                return false;
            }
            finally
            {
                EndTrans(bSelfTrans);
            }
        }

        /// <summary>
        /// creates a new execute sched based on existing record
        /// </summary>
        /// <param name="plan">current Repair data task instance</param>
        /// <returns>true or false</returns>
        public bool RefreshSche(ESRepairDataTask plan)
        {
            try
            {
                // Unfinished entries are dropped first so only one pending run remains after this
                // call.
                DeleteUnFinishedSche_(plan.Id);
                DateTime tLast = GetLastPTime(plan.Id);
                DateTime tNext = plan.Schedule.GetNextTime(tLast);
                // When the next time computed from the last run is already past, missed runs are
                // not replayed; scheduling restarts from now. Example: last run at 08:00 with
                // hourly steps at 11:30 gives 09:00, which is past, so the next time is computed
                // from 11:30 instead.
                if (tNext < DateTime.Now)
                {
                    tNext = plan.Schedule.GetNextTime(DateTime.Now);
                }
                return NewSche(plan.Id, tNext);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
        }
        /// <summary>
        /// checks if ESRepairDataTask task name duplicates with that already in database,
        /// in other word,if the new task with name of x exists (already in database, or will be added in current transaction)in database
        /// </summary>
        /// <param name="x">the task of ESRepairDataTask to check</param>
        /// <param name="msg">error message to return</param>
        /// <returns>true if task checked has no conflict with others, false otherwise</returns>
        public bool CheckUnique(ESRepairDataTask x, ref string msg)
        {
            ClearValues();
            // Both current and original values are given, so the uniqueness check can tell the
            // task itself apart from other records.
            MainTable.SetFldValue("TaskId", x.Id, (object)x.Id_0);
            MainTable.SetFldValue("TaskName", x.Name, x.Name_0);
            MainTable.SetFldValue("TaskType", (int)x.TaskType, (int)x.TaskType, 0);
            bool yes = MainTable.CheckUnique();
            if (!yes)
            {
                msg = MainTable.ErrDescription;
            }
            return yes;
        }

        /// <summary>
        /// gets all repair data tasks from database
        /// </summary>
        /// <returns>a ESRepairDataTasks instance which contains all repair data tasks in database</returns>
        public ESRepairDataTasks GetAll()
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.RepairData);
            // Sub-rows are loaded with the main rows so _GetBO can attach steps to each task.
            if (!GetList())
            {
                return null;
            }
            ESRepairDataTask plan = null;
            ESRepairDataTasks rets = new ESRepairDataTasks();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                plan = _GetBO(i);
                rets.Add(plan.Name, plan, plan.Id);
            }
            return rets;
        }

        /// <summary>
        /// repair reportCases designate by a task of removing repCase in error and will repair 
        /// missing data in temp case 
        /// </summary>
        /// <param name="id">id of the ESRepairDataTask task</param>
        /// <param name="task">(out)setup task to cbe execute</param>
        /// <returns>true if create success, false otherwise</returns>
        public bool Execute(int id, ref ESRepairDataTask task)
        {
            task = null;
            ESRepairDataTask t = this.GetOne(id);
            if (t == null)
            {
                return false;
            }
            // A task with no steps counts as a success, but task stays null because the assignment
            // below is skipped.
            if (t.Steps.Count == 0)
            {
                // nothing to do
                return true;
            }
            task = t;
            bool bSelfTrans = false;
            try
            {
                BeginTrans(ref bSelfTrans);
                // All steps run in one transaction; an exception in any step rolls back the whole
                // task.
                foreach (CESType_RepairDataStep s in t.Steps)
                {
                    _ExecuteStep(s.RtId, s.Op);
                }
                return CommitTrans(ref bSelfTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in ESRepairDataTaskRepo.Execute: " + ex.Message, CESEnum_ErrType.Customed, "");
                RollbackTrans(ref bSelfTrans);
                return false;
            }
            finally
            {
                EndTrans(bSelfTrans);
            }
        }

        /// <summary>
        /// Repairs report cases of one template; nothing is repaired when the missing-data check
        /// returns an empty key.
        /// </summary>
        private void _ExecuteStep(string rtId, CesEnum_RepairDataOp op)
        {
            CESType_FilterRtTable filter = new CESType_FilterRtTable();
            // Only created records of this template are collected and passed to the missing-data
            // check.
            filter.CreatedOnly = true;
            filter.RtId = rtId;
            ESRtTableRepo rtTableRepo = new ESRtTableRepo();
            rtTableRepo.Connect(st);
            ESRtTables crs = rtTableRepo.GetAll(filter, true, false, false, false);
            cWorkflowRepo flowRepo = new cWorkflowRepo();
            flowRepo.Connect(st);
            bool hasFlow = flowRepo.HasWorkflow(rtId, false);
            string casePK = "";
            DBHelper.CheckTmpMissingData(st, crs, ref casePK);
            if (!string.IsNullOrEmpty(casePK))
            {
                // Op Del means broken report cases are deleted; any other value goes to the same
                // repair call with that flag false.
                DBHelper.RepairRepCase(st, rtId, crs, casePK, op == CesEnum_RepairDataOp.Del, hasFlow);
            }
        }

        #endregion
    }
}
