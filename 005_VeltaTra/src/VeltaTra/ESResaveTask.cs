using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace VeltaTra
{

    #region types
    public class CESType_ResaveStep
    {
        /// <summary>
        /// the sequencial number of step
        /// </summary>
        public int StepNo;
        /// <summary>
        /// requirement repairtemplate id
        /// </summary>
        public string RtId="";

        /// <summary>
        /// When false, Save clears CondExp and CondSpec, and the step selects every case of the
        /// template.
        /// </summary>
        public bool HasCond;

        public string CondExp="";

        public string CondSpec="";

        /// <summary>
        /// in database, the id of resave task
        /// </summary>
        internal int TaskId;
    }
    #endregion
    public class ESResaveTask : ESAutoTask
    {
        #region Constants and Enums

        #endregion
        #region fields

        /// <summary>
        /// List order is the run order and sets StepNo on save.
        /// </summary>
        private List<CESType_ResaveStep> m_lSteps = new List<CESType_ResaveStep>();

        #endregion
        #region properties
        /// <summary>
        /// steps of resave
        /// </summary>
        public List<CESType_ResaveStep> Steps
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
        public CESType_ResaveStep Step(int i)
        {
            // A negative index is not checked and would make the list indexer throw.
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
        /// class constructor, assign type of task as Resave
        /// </summary>
        public ESResaveTask()
        {
            TaskType = CESEnum_AutoTaskType.Resave;
        }

        #endregion
    }
    /// <summary>
    /// class ESResaveTasks is list of ESResaveTask
    /// </summary>
    public class ESResaveTasks : BOList<ESResaveTask>
    {
    }

    /// <summary>
    /// class ESResaveTaskRepo is business repository of ESResaveTask
    /// </summary>
    public class ESResaveTaskRepo : ESAutoTaskRepo
    {
        #region Constants and Enums

        #endregion
        #region fields
        /// <summary>
        /// Shares this repository's database accessor, so data-reference writes join the same
        /// transaction; every Connect and JoinTrans below rejoins it.
        /// </summary>
        private ESDataRef m_oDataRef = new ESDataRef();

        #endregion

        #region public methods
        /// <summary>
		/// connects to a database and begins a transaction
		/// </summary>
		/// <param name="st">the connection state</param>
		/// <param name="otherDB">if specified, the new database is attached at runtime</param>
		/// <param name="localDbKey">the key to specify local database</param>
		public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
		{
            base.Connect(st, otherDB, localDbKey);
            m_oDataRef.JoinTrans(m_oDba);
        }

        /// <summary>
        /// connects to a database and begins a transaction
        /// </summary>
        /// <param name="dba">an object of exist database accessor</param>
        public new void Connect(IDBAccessor dba)
        {
            base.Connect(dba);
            m_oDataRef.JoinTrans(m_oDba);
        }

        /// <summary>
        /// connects to a local database and begins a transaction
        /// </summary>
        /// <param name="key">key to the local database to use, if not specified and filename is empty, default database is used</param>
        /// <param name="fileName">file to be attached, if not specified and key is empty, default database is used</param>
        public new void ConnectLocal(string key = "", string fileName = "")
        {
            base.ConnectLocal(key, fileName);
            m_oDataRef.JoinTrans(m_oDba);
        }

        /// <summary>
        /// shares an existing DataBase accessor with this instance to join the same transaction
        /// </summary>
        /// <param name="dba">an object of exist database accessor</param>
        public new void JoinTrans(IDBAccessor dba)
        {
            base.JoinTrans(dba);
            m_oDataRef.JoinTrans(m_oDba);
        }

        /// <summary>
        /// shares an existing DataBase accessor with this instance to join the same transaction
        /// </summary>
        /// <param name="x">an object of exist database accessor</param>
        public new void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            m_oDataRef.JoinTrans(x);
        }

        /// <summary>
        /// inits subtables
        /// </summary>
        protected override void Init_()
        {
            base.Init_();
            // add a subtable declare
            AddSubTable("ES_ResaveStep", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "TaskId,StepNo");
            AddFldInSub("ES_ResaveStep", "TaskId", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), isPk: true);
            AddFldInSub("ES_ResaveStep", "StepNo", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), isPk: true);
            AddFldInSub("ES_ResaveStep", "RtId", ESDataTypes.eVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), strLen: 20);
            AddFldInSub("ES_ResaveStep", "HasCond", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // CondExp and CondSpec are limited to 1500 characters each.
            AddFldInSub("ES_ResaveStep", "CondExp", ESDataTypes.eVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), strLen: 1500);
            AddFldInSub("ES_ResaveStep", "CondSpec", ESDataTypes.eVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), strLen: 1500);
            AddFk("ES_ResaveStep", "TaskId", "TaskId", Enum_DelAction.cascade);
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
        /// <returns>ESResaveTask with business data read from current table</returns>
        private ESResaveTask _GetBO(int index = 0)
        {
            ESResaveTask plan = new ESResaveTask();
            ESAutoTask io = plan;
            _GetBO0(ref io, index);
            BOTable sub = null;
            sub = SubTable("ES_ResaveStep");
            CESType_ResaveStep step = null;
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
        /// gets a resave step from sub-table
        /// </summary>
        /// <param name="i">index of record in sub-table</param>
        /// <returns>a CESType_ResaveStep fills with DB data</returns>
        private CESType_ResaveStep _GetBO_Step(int i)
        {
            BOTable sub = SubTable("ES_ResaveStep");
            return new CESType_ResaveStep()
            {
                TaskId = sub.GetFldValue<int>("TaskId", i),
                StepNo = sub.GetFldValue<int>("StepNo", i),
                RtId = sub.GetFldValue<string>("RtId", i),
                HasCond = sub.GetFldValue<int>("HasCond", i) != 0,
                CondExp = sub.GetFldValue<string>("CondExp", i),
                CondSpec = sub.GetFldValue<string>("CondSpec", i),
            };
        }

        /// <summary>
        /// sets business object into database, update or inserts record
        /// </summary>
        /// <param name="x">ESResaveTask</param>
        private void _SetBO(ref ESResaveTask x)
        {
            ClearValues();
            ESAutoTask plan = x;
            _SetBO0(ref plan);
            BOTable sub = SubTable("ES_ResaveStep");
            CESType_ResaveStep step = null;
            for (int r = 0; r < x.Steps.Count; r++)
            {
                step = x.Steps[r];
                sub.SetFldValue("TaskId", x.Id, x.Id_0, r);
                sub.SetFldValue("StepNo", r + 1, index: r);
                sub.SetFldValue("RtId", step.RtId, index: r);
                // HasCond is stored as 1 or 0, and reading treats any non-zero value as true.
                sub.SetFldValue("HasCond", step.HasCond ? 1 : 0, index: r);
                sub.SetFldValue("CondExp", step.CondExp, index: r);
                sub.SetFldValue("CondSpec", step.CondSpec, index: r);
            }
        }

        /// <summary>
        /// gets instance of Plan from dataBase to get data or to delete
        /// </summary>
        /// <param name="taskId">id of plan to get</param>
        /// <returns>ESResaveTask instance</returns>
        public ESResaveTask GetOne(int taskId)
        {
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
        public ESResaveTask GetOne(string taskname)
        {
            ClearValuesAndFilter();
            // set filter by name
            MainTable.SetFilter("TaskName", taskname);
            MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.Resave);
            // just get one
            if (!GetOne())
            {
                return null;
            }
            return _GetBO();
        }

        /// <summary>
        /// deletes ESResaveTask from database with designated Id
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
                DeleteUnFinishedSche_(id);
                MainTable.SetFilter("TaskId", id);
                if (!Delete())
                {
                    return false;
                }
                // Rejoins the current accessor before writing references, since the transaction
                // may have begun after the last join.
                m_oDataRef.JoinTrans(m_oDba);
                // Writes the resave-task reference with empty relation lists, which clears this
                // task's references.
                m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInResaveTask, "", "", "", "", "", id.ToString());
                LogAction((int)Enum_LogActionId.eLogActionIdDeleteResaveTask, GetErrMsg((int)Enum_ErrorCode.eUserDeleteResaveTaskWithId, id.ToString()), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation);
                return CommitTrans(ref bSelfTrans);
            }
            catch (Exception ex)
            {
                SetErr((int)Enum_ErrorCode.eUserDeleteResaveTaskDBErr, CESEnum_ErrType.Undefined, ex.Message);
                return false;
            }
            finally
            {
                EndTrans(bSelfTrans);
            }
        }
        
        /// <summary>
        /// Removes every resave step that uses rtId: a task whose only step matches is deleted
        /// whole, other tasks lose just the matching rows.
        /// </summary>
        internal bool DeleteStep_(string rtId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.Resave);
            BOTable sub = SubTable("ES_ResaveStep");
            sub.SetFilter("RtId", rtId);
            // The sub-table filter on RtId narrows the main rows to tasks that have a step for
            // this template, and loads only those steps.
            if (!GetList(false))
            {
                return false;
            }
            if(MainTable.RecordNum == 0)
            {
                return true;
            }
            ESResaveTask task = null;
            ESResaveTasks tasks = new ESResaveTasks();
            string delTaskIds = "";
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                task = _GetBO(i);
                tasks.Add(task.Name, task, task.Id);
            }
            bool bSelfTrans = false;
            try
            {
                BeginTrans(ref bSelfTrans);
                for (int i=0;i<tasks.Count;i++)
                {
                    task = tasks.Item(i);
                    // A task whose steps all use this template is deleted whole.
                    ESResaveTask fullTask = GetOne(task.Id);
                    if (fullTask == null)
                    {
                        return false;
                    }
                    if (fullTask.Steps.Count == task.Steps.Count)
                    {
                        // Delete joins the transaction begun here, so a failure in any task undoes
                        // the whole batch.
                        if (!Delete(task.Id))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // Collects a comma-separated id list used by the IN filter below.
                        Pubfunc.f_appItemToList(task.Id.ToString(), ref delTaskIds);
                    }
                }
                if (delTaskIds != "")
                {
                    sub.ClearFilter();
                    sub.SetFilter("RtId", rtId);
                    sub.SetFilterIn("TaskId", delTaskIds);
                    if (!sub.Delete())
                    {
                        ThrowError(sub.ErrInfo);
                    }
                }
                return CommitTrans(ref bSelfTrans);
            }
            catch (ESCustomedException ex)
            {
                SetErr(ex);
                return false;
            }
            catch (Exception ex)
            {
                SetErr((int)Enum_ErrorCode.eUserDeleteResaveTaskDBErr, CESEnum_ErrType.Undefined, ex.Message);
                return false;
            }
            finally
            {
                EndTrans(bSelfTrans);
            }
        }

        /// <summary>
        /// saves ESResaveTask to database, either by insert or update
        /// </summary>
        /// <param name="x">the object to save</param>
        /// <returns>true if success, false otherwise</returns>
        public bool Save(ref ESResaveTask x)
        {
            bool bSelfTrans = false;
            try
            {
                ESType_RuleRelation rela=null;
                Dictionary<string, ESType_RuleRelation> dRela = new Dictionary<string, ESType_RuleRelation>();
                CESType_ResaveStep step = null;
                // Specs are built before the transaction starts, so a bad condition throws before
                // anything is written.
                for (int i = 0; i < x.Steps.Count; i++)
                {
                    step = x.Steps[i];
                    if (step.HasCond)
                    {
                        // Steps on the same template share one relation object, so their used
                        // tables and fields merge into a single reference set.
                        if (dRela.ContainsKey(step.RtId))
                        {
                            rela = dRela[step.RtId];
                        }
                        else
                        {
                            rela = new ESType_RuleRelation();
                            dRela.Add(step.RtId, rela);
                        }
                        _GenSpec(ref step, ref rela);
                    }
                    else
                    {
                        step.CondExp = "";
                        step.CondSpec = "";
                    }
                }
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
                SaveSche_(x);

                // References are written only after the task row and schedule succeed, keyed by
                // template id and task id.
                for (int i = 0; i < x.Steps.Count; i++)
                {
                    step = x.Steps[i];
                    if (step.HasCond && dRela.ContainsKey(step.RtId))
                    {
                        rela = dRela[step.RtId];
                        if(!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInResaveTask, step.RtId, rela.RelaRtts, rela.RelaRtfs
                            , rela.RelaDataTables, rela.RelaDataFields, x.Id.ToString()))
                        {
                            ThrowError(m_oDataRef.ErrInfo);
                        }
                    }
                }

                LogAction(isNew ? (int)Enum_LogActionId.eLogActionIdCreateResaveTask : (int)Enum_LogActionId.eLogActionIdModiResaveTask
                     , GetErrMsg(isNew ? (int)Enum_ErrorCode.eUserCreateResaveTaskWithName : (int)Enum_ErrorCode.eUserModifyResaveTaskWithName, x.Name), (CESEnum_AppNo)st.loginInfo.appNo, CESEnum_LogType.UserOperation);
                return CommitTrans(ref bSelfTrans);
            }
            catch (Exception ex)
            {
                SetErr((int)Enum_ErrorCode.eUserSaveResaveTaskDBErr, CESEnum_ErrType.Undefined, ex.Message);
                return false;
            }
            finally
            {
                EndTrans(bSelfTrans);
            }
        }

        /// <summary>
        /// Turns the step's condition expression into a stored spec and merges the tables, fields
        /// and template parts it uses into rela; it throws when no spec is produced.
        /// </summary>
        private void _GenSpec(ref CESType_ResaveStep x, ref ESType_RuleRelation rela, string replaceDtName="", string replaceFldNames="")
        {
            if (!x.HasCond)
            {
                x.CondSpec = "";
                x.CondSpec = "";
                return;
            }
            cRuleSelectRcId filter = new cRuleSelectRcId();
            filter.RtId = x.RtId;
            filter.FilterCond = x.CondExp;
            string spec = filter.GetSpec_(m_oConnState, replaceDtName, replaceFldNames, false);
            if (string.IsNullOrEmpty(spec))
            {
                ThrowError(filter.ErrInfo);
            }
            x.CondSpec = spec;
            // When renamed table or field names are given, the expression text is rewritten to
            // match the regenerated spec.
            if(!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
            {
                x.CondExp = RulePubFunc.ReplaceNameInExpr(x.CondExp, replaceDtName, replaceFldNames);
            }
            Pubfunc.f_mergeSet(filter.Rela.RelaDataTables, ref rela.RelaDataTables, ',');
            Pubfunc.f_mergeSet(filter.Rela.RelaDataFields, ref rela.RelaDataFields, ',');
            Pubfunc.f_mergeSet(filter.Rela.RelaRtts, ref rela.RelaRtts, ',');
            Pubfunc.f_mergeSet(filter.Rela.RelaRtfs, ref rela.RelaRtfs, ',');
        }

        /// <summary>
        /// rtIds and taskIds are parallel comma lists; item i of each names one step, so both must
        /// have the same count and taskIds must parse as integers.
        /// </summary>
        internal bool RefreshSpec_(string rtIds, string taskIds, string replaceDtName = "", string replaceFldNames = "")
        {
            bool bSelfTrans = false;
            try
            {
                BOTable sub = SubTable("ES_ResaveStep");
                sub.SetFilter("HasCond", 1);
                string[] aRtIds = rtIds.Split(',');
                string[] aTaskIds = taskIds.Split(',');
                for (int i = 0; i < aRtIds.Length; i++)
                {
                    // Filters are set per pair and the sub-table is refetched with the second
                    // argument true each time, so the rows from all pairs build up in the
                    // sub-table.
                    sub.SetFilter("RtId", aRtIds[i]);
                    sub.SetFilter("TaskId", int.Parse(aTaskIds[i]));
                    GetSubTableByFilter(sub.TableName,true);
                }
                if (sub.RecordNum == 0)
                {
                    return true;
                }
                BeginTrans(ref bSelfTrans);
                CESType_ResaveStep step = null;
                ESType_RuleRelation rela = null;
                for (int i = 0; i < sub.RecordNum; i++)
                {
                    step = _GetBO_Step(i);
                    // A fresh relation per step keeps one step's merged names out of another's;
                    // the relation is not written to references here.
                    rela = new ESType_RuleRelation();
                    _GenSpec(ref step, ref rela,replaceDtName,replaceFldNames);
                    sub.SetFldValue("CondExp", step.CondExp, index: i);
                    sub.SetFldValue("CondSpec", step.CondSpec, index: i);
                }
                // Only CondExp and CondSpec are written back, so other step columns stay as
                // stored.
                sub.Update2DB(-1, "", "CondExp,CondSpec");
                return CommitTrans(ref bSelfTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in ESResaveTaskRepo.RefreshSpec_: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(bSelfTrans);
            }
        }
        /// <summary>
        /// gets the ids of report cases to be resaved by a resave task
        /// </summary>
        /// <param name="id">id of the ESResaveTask task</param>
        /// <param name="task">(out)setup task to cbe execute</param>
        /// <param name="rcIds">(out)ids of report cases to resave, separated by comma</param>
        /// <returns>true if success, false otherwise</returns>
        public bool GetResaveRcIds(int id, ref ESResaveTask task, ref string rcIds)
        {
            ClearErr();
            rcIds = "";
            task = null;
            ESResaveTask t = GetOne(id);
            if (t == null)
            {
                return false;
            }
            if (t.Steps.Count == 0)
            {
                // nothing to do
                return true;
            }
            task = t;
            
            try
            {
                foreach (CESType_ResaveStep s in t.Steps)
                {
                    // A step without a condition passes an empty spec and selects every case of
                    // its template; ids from each step are appended in step order and can repeat.
                    Pubfunc.f_appItemToList(_ExecuteStep(s.RtId, s.HasCond ? s.CondSpec : "",t.Name), ref rcIds);
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESResaveTaskRepo.Execute: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// creates a new execute sched based on existing record
        /// </summary>
        /// <param name="plan">current resave task instance</param>
        /// <returns>true or false</returns>
        public bool RefreshSche(ESResaveTask plan)
        {
            try
            {
                DeleteUnFinishedSche_(plan.Id);
                DateTime tLast = GetLastPTime(plan.Id);
                DateTime tNext = plan.Schedule.GetNextTime(tLast);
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
        /// Returns a comma-separated rcId list for one template, or an empty string when no row
        /// matches.
        /// </summary>
        private string _ExecuteStep(string rtId, string spec,string taskName)
        {
            cRuleAgent ag = new cRuleAgent();
            ag.Connect(m_oConnState);
            ag.InitForApp(rtId, 0);
            string sql = "";
            cESParams para = new cESParams();
            if (!string.IsNullOrEmpty(spec))
            {
                ag.parseSpec_(spec, ref sql, ref para, false,false, true);
                sql = SqlHelper.MakeSql(sql, para, m_oConnState.dbmsType);
            }
            // Single quotes are doubled because the id is placed inside a quoted SQL literal.
            // Example: a'b becomes a''b.
            string safeRtId = (rtId ?? "").Replace("'", "''");
            string cmd = "";
            if (string.IsNullOrEmpty(sql))
            {
                cmd = "select rcId from ES_RepCase where rtId='" + safeRtId + "'";
            }
            else
            {
                // The template condition is appended to the parsed spec SQL so a condition cannot
                // select cases of other templates.
                sql = sql + " and t_sysVar_Case.rtId='" + safeRtId +"'";
                cmd = string.Format("select a.ExcelServerRcId as rcId from ({0}) a", sql);
            }
            IESRecordset rs = null;
            rs = m_oDba.ExecQuery(cmd);
            if (rs.eof)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            while (!rs.eof)
            {
                sb.Append(rs.get_fieldsText("rcId")).Append(",");
                rs.MoveNext();
            }
            rs.Dispose();
            if (sb.Length > 0)
            {
                // Drops the trailing comma. Example: "12,15," becomes "12,15".
                return sb.ToString(0, sb.Length - 1);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// checks if ESResaveTask task name duplicates with that already in database,
        /// in other word,if the new task with name of x exists (already in database, or will be added in current transaction)in database
        /// </summary>
        /// <param name="x">the task of ESResaveTask to check</param>
        /// <param name="msg">error message to return</param>
        /// <returns>true if task checked has no conflict with others, false otherwise</returns>
        public bool CheckUnique(ESResaveTask x, ref string msg)
        {
            ClearValues();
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
        /// gets all resave tasks from database
        /// </summary>
        /// <returns>a ESResaveTasks instance which contains all resave tasks in database</returns>
        public ESResaveTasks GetAll()
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.Resave);
            if (!GetList())
            {
                return null;
            }
            ESResaveTask plan = null;
            ESResaveTasks rets = new ESResaveTasks();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                plan = _GetBO(i);
                rets.Add(plan.Name, plan, plan.Id);
            }
            return rets;
        }

        public ESResaveTask GetOneTmpDesign(string rtId)
        {
            try
            {
                ClearValuesAndFilter();
                // Matches names that start with this prefix, the template id and "(".
                MainTable.SetFilter("TaskName", "tmp_dgn_resavetask_" + rtId + "(%", "like");
                MainTable.SetFilter("TaskType", CESEnum_AutoTaskType.Resave);
                // A lookup failure is thrown and turned into a null return by the catch.
                if (!MainTable.GetOne("TaskId"))
                {
                    ThrowError(MainTable.ErrInfo);
                }
                int taskId = MainTable.GetFldValue<int>("TaskId", 0);
                ClearValuesAndFilter();
                MainTable.SetFilter("TaskId", taskId);
                if (!GetOne())
                {
                    ThrowError(this.ErrInfo);
                }
                return _GetBO(0);
            }
            catch(Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }

        #endregion
    }
}
