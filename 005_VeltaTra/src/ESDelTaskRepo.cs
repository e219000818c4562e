/*
 * Stores and runs scheduled data-deletion plans. Each plan is a main task row handled by
 * ESAutoTaskRepo plus ES_DelStep child rows, keyed by TaskId and StepNo. Each step names a form
 * template (RtId) and has an optional filter. Save turns each conditional filter into a spec
 * string and merges the table and field dependencies per template. It then records those
 * dependencies through m_oDataRef. Execute loads a plan and runs every step's deletions inside one
 * transaction. Because m_oDataRef must use the same accessor as the repository, each Connect and
 * JoinTrans overload rejoins it after the base call. DeleteStep_ and RefreshSpec_ adjust existing
 * plans when a template's steps must go or its table and field names change.
 */
using System;

using System.Collections.Generic;
using System.Text;
using CLDBCommon;
using static Aldetra.EasyShare.PublicFunctions.Pubfunc;


// 定时删除计划
public class ESDelTaskRepo: ESAutoTaskRepo
{
    /// <summary>
    /// Records this plan's dependency references with the eRefInDelTask reference type. It is
    /// joined to the repository's accessor so its writes fall inside the same transactions.
    /// </summary>
    private ESDataRef m_oDataRef = new ESDataRef();
		
    public void Connect(CESTypeConnState st, string otherDB="", string localDbKey="")
	{
		// The base call sets m_oDba, so m_oDataRef can only be joined after it.
		base.Connect(st, otherDB, localDbKey);
		m_oDataRef.JoinTrans(m_oDba);
	}
	public new void Connect(IDBAccessor dba)
	{
		base.Connect(dba);
		m_oDataRef.JoinTrans(m_oDba);
	}
    
    public new void ConnectLocal(string key = "", string fileName = "")
    {
        base.ConnectLocal(key, fileName);
        m_oDataRef.JoinTrans(m_oDba);
    }

	public new void JoinTrans(IDBAccessor dba)
	{
		base.JoinTrans(dba);
		m_oDataRef.JoinTrans(m_oDba);
	}

	/// <summary>
	/// Here the data-ref object joins x itself rather than m_oDba.
	/// </summary>
	public new void JoinTrans(BaseDBOperator x)
	{
		base.JoinTrans(x);
		m_oDataRef.JoinTrans(x);
	}
	
	protected override void Init_()
	{
		base.Init_();
        // ES_DelStep is a one-to-many child table keyed by TaskId and StepNo, saved with add_upd.
        AddSubTable("ES_DelStep", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "TaskId,StepNo");

        AddFldInSub("ES_DelStep", "TaskId", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_DelStep", "StepNo", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        // RtId holds up to 20 characters. CondExp and CondSpec below hold up to 1500 each.
        AddFldInSub("ES_DelStep", "RtId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_DelStep", "HasCond", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_DelStep", "CondExp", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_DelStep", "CondSpec", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // Cascade on delete means removing a task row also removes its steps. Delete and
        // DeleteStep_ rely on this.
        AddFk("ES_DelStep", "TaskId", "TaskId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
    }

	protected override void GetBO_()
	{
		base.GetBO_();
	}

	protected override void SetBO_()
	{
		base.SetBO_();
    }

    // 获取指定BO, 带子表
    private ESDelTask _GetBO(int index = 0)
    {
        // _GetBO0 takes a ref ESAutoTask, and C# needs an exact type for ref arguments, so the
        // base-typed variable y is passed instead of ret.
        ESDelTask ret = new ESDelTask();
        ESAutoTask y = ret;
        _GetBO0(ref y, index);

        // Sub: ES_DelStep
        BOTable tbSub = null;
        tbSub = SubTable("ES_DelStep");
        CESType_DelStep subBO = null;
        // Scans the whole sub-table and keeps only rows whose TaskId matches. When GetAll loads
        // many plans, each plan gets just its own steps, in sub-table order.
        for (int i = 0; i < tbSub.RecordNum; ++i)
        {
            if (ret.Id == tbSub.GetFldValue<int>("TaskId", i))
            {
                subBO = _GetBO_Step(i);
                ret.Steps.Add(subBO);
            }
        }

        return ret;
    }

	private CESType_DelStep _GetBO_Step(int i)
	{
        BOTable tbMain = SubTable("ES_DelStep");
		// HasCond is stored as an int, and any non-zero value reads as true.
		return new CESType_DelStep()
		{
			TaskId = tbMain.GetFldValue<int>("TaskId",i),
			StepNo = tbMain.GetFldValue<int>("StepNo",i),
			RtId = tbMain.GetFldValue<string>("RtId",i),
			HasCond = tbMain.GetFldValue<int>("HasCond",i) != 0,
			CondExp = tbMain.GetFldValue<string>("CondExp",i),
			CondSpec = tbMain.GetFldValue<string>("CondSpec",i),
		};
	}

    // 通过BO赋值，带子表
    private void _SetBO(ref ESDelTask x)
    {
        // Clears leftover rows from an earlier load so they are not saved along with this plan.
        ClearValues();

        ESAutoTask y = x;
        _SetBO0(ref y);

        // Sub: ES_DelStep
        BOTable tbSub = SubTable("ES_DelStep");
        CESType_DelStep step = null;
        // StepNo is renumbered from list position, not taken from step.StepNo. For example, three
        // steps are written as 1, 2 and 3, with TaskId set from x.Id and its original value
        // x.Id_0.
        for (int i = 0; i < x.Steps.Count; ++i)
        {
            step = x.Steps[i];
            tbSub.SetFldValue("TaskId", x.Id, x.Id_0, i); // 外部键
            tbSub.SetFldValue("StepNo", i + 1, i);
            tbSub.SetFldValue("RtId", step.RtId, i);
            tbSub.SetFldValue("HasCond", step.HasCond ? 1 : 0, i);
            tbSub.SetFldValue("CondExp", step.CondExp, i);
            tbSub.SetFldValue("CondSpec", step.CondSpec, i);
        }

    }

    // 通过Id查找
    public ESDelTask GetOne(int taskId)
    {
        // Returns null when no row matches. Otherwise the first loaded row is built with its
        // steps.
        ClearValuesAndFilter();
        MainTable.SetFilter("TaskId", taskId);        
        if (!GetOne()) return null;
        return _GetBO();
    }

    public ESDelTask GetOne(string taskname)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("TaskName", taskname);
        // Restricts the lookup to DelData, since other auto-task types share the main table.
        MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.DelData);
        if (!GetOne()) return null;
        return _GetBO();
    }

    public bool Delete(int id)
    {
        // The flag records whether this call began the transaction. It is handed to CommitTrans
        // and EndTrans, so DeleteStep_ can call this method inside its own transaction.
        bool flagBeginTrans = false;
        try
        {
            ClearFilter();
            BeginTrans(ref flagBeginTrans);

            // 删除未完成日程
            DeleteUnFinishedSche_(id);

            // 删除计划
            MainTable.SetFilter("TaskId", id);
            // Unfinished schedule entries are removed first. Deleting the main row then removes
            // its steps by cascade. A false return skips the commit, and EndTrans still runs in
            // finally.
            if (!Delete())
                return false;

            // 获取关联
            m_oDataRef.JoinTrans(m_oDba);
            // Records the reference for this task id with empty template, table and field lists.
            m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInDelTask, "", "", "", "", "", id.ToString());

            // Logs the action as an admin-console user operation. Any exception sets error 41004
            // and returns false.
            LogAction(41002, GetErrMsg(41003, id.ToString()), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation);
            return CommitTrans(ref flagBeginTrans);
        }
        catch (Exception ex)
        {
            SetErr(41004, CESEnum_ErrType.Undefined, ex.Message);
            return false;
        }
        finally
        {
            EndTrans(flagBeginTrans);
        }
    }

    internal bool DeleteStep_(string rtId)
    {
        // Finds DelData plans that have a step on rtId. Because the sub-table filter is set before
        // GetList, the loaded steps are only the matching ones. The step-count comparison below
        // depends on this.
        ClearValuesAndFilter();
        MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.DelData);
        BOTable tbSub = SubTable("ES_DelStep");
        tbSub.SetFilter("RtId", rtId);
        if (!GetList(false, false, "", false, "", "", false, false))
            return false;

        // No plan uses this template, so there is nothing to remove and the call succeeds.
        if (MainTable.RecordNum == 0)
            return true;

        // 定时删除计划
        ESDelTask delTask = null;
        // The matching plans are copied out first. GetOne and Delete inside the loop clear and
        // reload the main and sub tables.
        ESDelTasks taskList = new ESDelTasks();
        string ids = "";
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            delTask = _GetBO(i);
            taskList.Add(delTask.Name, delTask, delTask.Id);
        }

        bool flagBeginTrans = false;
        try
        {
            BeginTrans(ref flagBeginTrans);

            // 是否子表记录只剩1 ,是删除主表，否则只删除子表
            for (int i = 0; i < taskList.Count; i++)
            {
                delTask = taskList.Item(i);
                // Reloads the plan without the RtId filter to get all its steps. For example, a
                // plan with 3 steps, 2 of them on rtId, has 3 steps here against 2 matching, so
                // only its matching steps are deleted. A plan whose single step is on rtId is
                // deleted whole.
                ESDelTask fullTask = GetOne(delTask.Id);
                if (fullTask == null) return false;
                // A plan whose steps all use this template is deleted whole; its steps go by
                // cascade. Plans with other steps lose only the matching steps, in one batched
                // delete below.
                if (fullTask.Steps.Count == delTask.Steps.Count)
                {
                    // 删除主表，子表已经设置级联删除，此处直接删除主表
                    if (!Delete(delTask.Id)) return false;
                }
                else
                {
                    // Collects the ids of partly affected plans into a comma list for one batched
                    // delete.
                    f_appItemToList(delTask.Id.ToString(), ref ids);
                }
            }

            // 批量删除子表
            if (ids != "")
            {
                // The filters are reset because GetOne cleared them. Only steps on rtId that
                // belong to the collected plans are deleted.
                tbSub.ClearFilter();
                tbSub.SetFilter("RtId", rtId);
                tbSub.SetFilterIn("TaskId", ids);

                if (!tbSub.Delete(true))
                    ThrowError(tbSub.ErrInfo);
            }

            return CommitTrans(ref flagBeginTrans);
        }
        catch (ESCustomedException esex)
        {
            // Errors from ThrowError arrive as ESCustomedException and keep their own error info.
            // Other exceptions map to 41004.
            SetErr(esex);
            return false;
        }
        catch (System.Exception ex)
        {
            SetErr(41004, CESEnum_ErrType.Undefined, ex.Message);
            return false;
        }
        finally
        {
            EndTrans(flagBeginTrans);
        }
    }
    
    // 使用BO更新数据库，操作不同表
    public bool Save(ref ESDelTask x)
    {
        bool flagBeginTrans = false;
        try
        {
            // 根据Filter记录规则，表规则关系
            ESType_RuleRelation rela = null;
            // Groups dependencies by template. Two conditional steps on the same RtId merge into
            // one ESType_RuleRelation, which is then recorded for each of them.
            Dictionary<string, ESType_RuleRelation> dict = new Dictionary<string, ESType_RuleRelation>();

            CESType_DelStep step = null;
            for (int i = 0; i < x.Steps.Count; i++)
            {
                step = x.Steps[i];
                // Specs are generated before _SetBO so the stored CondExp and CondSpec are
                // current. A bad filter throws here, before any transaction starts.
                if (step.HasCond)
                {
                    if (dict.ContainsKey(step.RtId))
                    {
                        rela = dict[step.RtId];
                    }
                    else
                    {
                        rela = new ESType_RuleRelation();
                        dict.Add(step.RtId, rela);
                    }

                    // spec--可能受到表重命名
                    _GenSpec(ref step, ref rela);
                }
                else
                {
                    // Steps without a condition are saved with an empty expression and spec.
                    step.CondExp = "";
                    step.CondSpec = "";
                }
            }


            // 是否添加新记录
            bool flagNewUser = !x.ExistsInDB;

            // ExistsInDB is read before saving, because it decides both Add versus Update and the
            // log codes used below.
            _SetBO(ref x);

            bool retFlag = false;
            BeginTrans(ref flagBeginTrans);

            // 保存数据
            retFlag = false;
            if (flagNewUser)
            {
                retFlag = Add();
            }
            else
            {
                retFlag = Update();
            }
            // On failure, returning inside try still reaches EndTrans, and nothing is committed.
            if (!retFlag)
                return false;

            // 保存定时
            SaveSche_(x);

            // 通知依赖
            for (int i = 0; i < x.Steps.Count; i++)
            {
                step = x.Steps[i];
                // Only conditional steps were put in dict. A SetDataRef failure is thrown, which
                // aborts the commit.
                if (step.HasCond && dict.ContainsKey(step.RtId))
                {
                    rela = dict[step.RtId];
                    if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInDelTask, step.RtId, rela.RelaRtts, rela.RelaRtfs, rela.RelaDataTables, rela.RelaDataFields, x.Id.ToString()))
                        ThrowError(m_oDataRef.ErrInfo);
                }
            }

            // New plans log codes 41005/41007, and existing ones 41006/41008. The app number comes
            // from the login info.
            LogAction(flagNewUser ? 41005 : 41006, GetErrMsg(flagNewUser ? 41007 : 41008, x.Name), (CESEnum_AppNo)st.loginInfo.appNo, CESEnum_LogType.UserOperation);
            return CommitTrans(ref flagBeginTrans);
        }
        catch (Exception ex)
        {
            SetErr(41009, CESEnum_ErrType.Undefined, ex.Message);
            return false;
        }
        finally
        {
            // 提交事务 
            EndTrans(flagBeginTrans);
        }
    }

    private void _GenSpec(ref CESType_DelStep x, ref ESType_RuleRelation rela
        , string replaceDtName = "", string replaceFldNames = "")
    {
        if (!x.HasCond)
        {
            x.CondSpec = "";
            x.CondSpec = "";
            return;
        }

        // 生成SPEC字串
        cRuleSelectRcId condRule = new cRuleSelectRcId();
        // The rule object gets the template and filter text. GetSpec_ builds the spec, applying
        // the rename arguments when they are given.
        condRule.RtId = x.RtId;
        condRule.FilterCond = x.CondExp;
            
        string spec = condRule.GetSpec_(m_oConnState, replaceDtName, replaceFldNames);
        // An empty spec counts as a failure and is thrown with the rule's error info.
        if (string.IsNullOrEmpty(spec))
            ThrowError(condRule.ErrInfo);
        x.CondSpec = spec;
        
        // After a table or field rename, the stored expression text is also rewritten so it uses
        // the new names.
        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
        {
            x.CondExp = RulePubFunc.ReplaceNameInExpr(x.CondExp, replaceDtName, replaceFldNames);
        }

        // 合并rela
        f_mergeSet(condRule.Rela.RelaDataTables, ref rela.RelaDataTables);
        // The rule's tables, fields, template tables and template fields are merged into the
        // caller's accumulated relation.
        f_mergeSet(condRule.Rela.RelaDataFields, ref rela.RelaDataFields);
        f_mergeSet(condRule.Rela.RelaRtts, ref rela.RelaRtts);
        f_mergeSet(condRule.Rela.RelaRtfs, ref rela.RelaRtfs);
    }

    // 表结构重命名之后，需要刷新计划步骤的SPEC字段
    internal bool RefreshSpec_(string rtIds, string taskIds
        , string replaceDtName = "", string replaceFldNames = "")
    {
        // rtIds and taskIds are parallel comma lists, pairing the i-th template with the i-th
        // task. For example, "R1,R2" with "5,9" loads conditional steps of R1 in task 5 and R2 in
        // task 9. A non-numeric id or a shorter taskIds list throws, and the catch below reports
        // it.
        bool flagBeginTrans = false;
        try
        {
            // 读取相关定时删除步骤
            BOTable tbSub = SubTable("ES_DelStep");
            tbSub.SetFilter("HasCond", 1);
            string[] rtIdArr = rtIds.Split(',');
            string[] taskIdArr = taskIds.Split(',');
            for (int i = 0; i < rtIdArr.Length; ++i) // 就这样读取吧，一般情况下结果集也不会特别大，如果实在多可以考虑SQL IN
            {
                tbSub.SetFilter("RtId", rtIdArr[i]);
                tbSub.SetFilter("TaskId", int.Parse(taskIdArr[i]));
                GetSubTableByFilter(tbSub.TableName);
            }
            if (tbSub.RecordNum == 0)
                return true;

            // The transaction begins only after the matching steps have been found.
            BeginTrans(ref flagBeginTrans);

            CESType_DelStep step = null;
            ESType_RuleRelation rela = null;
            for (int i = 0; i < tbSub.RecordNum; ++i)
            {
                // Each step gets a fresh relation that is then discarded. Only the regenerated
                // CondExp and CondSpec are written back.
                step = _GetBO_Step(i);
                rela = new ESType_RuleRelation();
                _GenSpec(ref step, ref rela, replaceDtName, replaceFldNames);

                tbSub.SetFldValue("CondExp", step.CondExp, i);
                tbSub.SetFldValue("CondSpec", step.CondSpec, i);
            }

            // 更新
            tbSub.Update2DB(-1, "", "CondExp,CondSpec");


            return CommitTrans(ref flagBeginTrans);
        }
        catch (Exception sex)
        {
            SetErr("Error in ESDelTask.RefreshSpec_: " + sex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(flagBeginTrans);
        }
    }

    public bool Execute(int id, ref ESDelTask delTask)
    {
        // delTask stays null unless the plan is found and has steps. A plan with no steps returns
        // true without opening a transaction.
        delTask = null;
        ESDelTask task = GetOne(id);
        if (task == null)
            return false;
        if (task.Steps.Count == 0)
            return true;
        delTask = task;

        bool flagBeginTrans = false;
        try
        {
            BeginTrans(ref flagBeginTrans);
            foreach (CESType_DelStep step in task.Steps)
            {
                // A step without a condition passes an empty spec, which deletes every record of
                // its template. Steps run in list order.
                _ExecuteStep(step.RtId, step.HasCond ? step.CondSpec : "", task.Name);
            }
            return CommitTrans(ref flagBeginTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESDelTask.Execute: " + ex.Message, CESEnum_ErrType.Customed);
            // Any exception from a step rolls back all earlier steps of the plan.
            RollbackTrans(ref flagBeginTrans);
            return false;
        }
        finally
        {
            EndTrans(flagBeginTrans);
        }
    }

    public bool RefreshSche(ESDelTask plan)
    {
        try
        {
            // 删除未完成日程
            DeleteUnFinishedSche_(plan.Id);

            // 上次实际执行时间
            DateTime lastPTime = GetLastPTime(plan.Id);

            // 获取下次计划计划执行时间
            DateTime pTime = plan.Schedule.GetNextTime(lastPTime);
            // The next time is computed from the last actual run. If that time is already past,
            // for example a daily plan last run three days ago, it is recomputed from now.
            if (pTime < DateTime.Now)
                pTime = plan.Schedule.GetNextTime(DateTime.Now);

            // 添加日程
            return NewSche(plan.Id, pTime);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }

    /// <summary>
    /// Runs one deletion step for one form template inside the caller's transaction. Order matters:
    /// it collects the record ids, logs them, clears workflow items, auto-numbers and table rows,
    /// then notes, links, formats and notices, then ES_RepCase. Any failure is rethrown so Execute
    /// rolls back the whole plan.
    /// </summary>
    private void _ExecuteStep(string rtId, string spec, string taskName)
    {
        // 临时表处理
        bool isTmpTable = false;
        string tmpTable = "";
        string sql = "";
        try
        {
            // Doubles single quotes so rtId can sit inside the SQL string literals used below.
            string rtIdSql = rtId?.Replace("'", "''");
            cRuleAgent ruleAgent = new cRuleAgent();
            ruleAgent.Connect(m_oConnState);
            // Loads the template's rules so that parseSpec_ can turn the spec into SQL.
            ruleAgent.InitForApp(rtId);
            cESParams parms = new cESParams();

            // 生成SQL
            bool needTmpTable = false;
            if (!string.IsNullOrEmpty(spec))
            {
                // Parsing yields SQL plus parameters. SqlHelper.MakeSql combines them into text
                // for the current DBMS.
                ruleAgent.parseSpec_(spec, ref sql, ref parms, false, false, true);
                sql = SqlHelper.MakeSql(sql, parms, m_oConnState.dbmsType);
            }

            // 获取待删除的数据
            string tableAries = "";
            // With no spec, or a spec yielding empty SQL, every ES_RepCase record of the template
            // is selected.
            if (string.IsNullOrEmpty(sql))
            {
                // 使用默认SQL
                tableAries = "select rcId from ES_RepCase where rtId='" + rtIdSql + "'";
            }
            else
            {
                needTmpTable = true;
                // The filter query is tied to this template through whichever alias it uses. It is
                // then wrapped so its ExcelServerRcId comes out as rcId, letting later statements
                // join on _rep.rcId in both cases.
                if (sql.Contains("t_sysVar_Case"))
                {
                    sql += " and t_sysVar_Case.rtId='" + rtIdSql + "'";
                }
                else
                {
                    sql += " and ES_RepCase.rtId='" + rtIdSql + "'";
                }

                tableAries = $"select a.ExcelServerRcId as rcId from ({sql}) a";
            }
            IESRecordset rs = null;
            rs = m_oDba.ExecQuery(tableAries);
            // No matching records means nothing is logged or deleted.
            if (rs.eof)
                return;

            // 添加日志
            string rcIds = "";
            string rcDesc = "";
            while (!rs.eof)
            {
                f_appItemToList(rs.get_fieldsText("rcId"), ref rcIds);
                rs.MoveNext();
            }
            ESLogRepo logRepo = new ESLogRepo();
            logRepo.JoinTrans(m_oDba);
            ESLogItem log;
            // rowCount is read after the loop. Above 50 rows, the raw id list is logged, cut to
            // 2000 characters. Otherwise each record's description is looked up and logged
            // instead.
            if (rs.rowCount > 50)
            {
                if (rcIds.Length > 2000)
                    rcIds = rcIds.Substring(0, 2000);
                log = new ESLogItem(ResourceExternal.LoadResString(53134, "定时删除") + "(" + ResourceExternal.ErrMsg2(41016, taskName) + ")",
                                        rcIds,
                                        CESEnum_AppNo.ExcelClient,
                                        CESEnum_LogType.AutoTask);
                logRepo.Add(log);
            }
            else
            {
                cRepCaseRepo repo = new cRepCaseRepo();
                repo.JoinTrans(m_oDba);
                var dict = repo.GetRcDesc(rcIds);

                // 拼接描述规则为 rcdesc
                foreach (var kv in dict)
                {
                    // Each entry joins the key's part before its first underscore with the
                    // description. For example, key "A_x" and value "D" give "A_D".
                    f_appItemToList($"{kv.Key.Split('_')[0]}_{kv.Value}", ref rcDesc);
                }

                if (rcDesc.Length > 2000)
                    rcDesc = rcDesc.Substring(0, 2000);
                log = new ESLogItem(ResourceExternal.LoadResString(53134, "定时删除") + "(" + ResourceExternal.ErrMsg2(41016, taskName) + ")",
                                        rcDesc,
                                        CESEnum_AppNo.ExcelClient,
                                        CESEnum_LogType.AutoTask);
                logRepo.Add(log);
            }

            // 存在工作项？
            sql = "select count(1) from ES_WorkItem a,({0}) _rep where _rep.rcId=a.rcId";
            // Counts work items for the selected records. When there are none, the workflow
            // cleanup and the _wi tables are skipped.
            sql = string.Format(sql, tableAries);
            rs = m_oDba.ExecQuery(sql, parms);
            bool workitemNotEmpty = !rs.eof && rs.get_fieldsInt(0) > 0;

            // 报表类型
            ESRtTableRepo rtRepo = new ESRtTableRepo();
            rtRepo.Connect(m_oDba);
            // Loads the template's data tables. A null result is thrown as an error.
            ESRtTables rtTables = rtRepo.GetAll(rtId, false, true);
            if (rtTables == null)
                ThrowError(rtRepo.ErrInfo);

            // ============== 开始执行 ============== //
            // 创建数据表定义
            parms.Clear();
            string repSets = "";
            // A filtered selection is first stored in a temp table. Every later statement then
            // uses the same fixed id set, even after the tables the filter reads from have been
            // cleared.
            if (needTmpTable)
            {
                if (m_oDba.DBMSType != DBMSTypes.SQLServerDBMS)
                {
                    // 创建临时表，ora，mysql
                    isTmpTable = true;
                    // Outside SQL Server, a real table is named "t" plus the cleaned rtId plus six
                    // random digits, for example "tab1" plus digits for "ab-1". It is created,
                    // filled, and dropped in finally.
                    tmpTable = string.Concat("t", _TableNamePart(rtId), Pubfunc.RandomNumber(6));
                    sql = $"create table {tmpTable}(rcId nvarchar(50))";
                    m_oDba.ExecSql(ref sql, parms);

                    sql = $"insert into {tmpTable} ({""}rcId{""}) select {""}rcId{""} from ({tableAries}) b";
                    m_oDba.ExecSql(ref sql, parms);
                }
                else
                {
                    // 创建临时表 mssql
                    isTmpTable = true;
                    // On SQL Server, a #-prefixed local temp table is created and filled with
                    // select into.
                    tmpTable = $"[#t{_TableNamePart(rtId)}]";
                    sql = "select * into {0} from ({1}) b";
                    sql = string.Format(sql, tmpTable, tableAries);
                    m_oDba.ExecSql(ref sql);
                }
            }
            else
            {
                // Unfiltered steps join ES_RepCase directly. repSets adds the rtId condition to
                // every exists clause.
                tmpTable = "ES_RepCase";
                repSets = " and _rep.rtId='" + rtIdSql + "'";
            }

            // - 清理工作项相关记录
            if (workitemNotEmpty)
            {
                // 清理虚拟工作项
                sql = "delete {2} from ES_VirtualWi a where exists(select 1 from ES_WorkItem wi,{0} _rep where _rep.rcId=wi.rcId and a.wiId=wi.wiId {1})";
                // SQL Server needs the "delete a from" form, so the alias is inserted there. Other
                // DBMSs get an empty placeholder.
                sql = string.Format(sql, tmpTable, repSets, m_oDba.DBMSType == DBMSTypes.SQLServerDBMS ? "a" : "");
                m_oDba.ExecSql(ref sql, parms);
                // 清理虚拟工作项组
                sql = "delete {2} from ES_VWiGroup a where exists(select 1 from ES_WorkItem wi,{0} _rep where _rep.rcId=wi.rcId and a.wiId=wi.wiId {1})";
                sql = string.Format(sql, tmpTable, repSets, m_oDba.DBMSType == DBMSTypes.SQLServerDBMS ? "a" : "");
                m_oDba.ExecSql(ref sql, parms);
                // 清理代办
                sql = "delete {2} from ES_WiTodo a where exists(select 1 from ES_WorkItem wi,{0} _rep where _rep.rcId=wi.rcId and a.wiId=wi.wiId {1})";
                sql = string.Format(sql, tmpTable, repSets, m_oDba.DBMSType == DBMSTypes.SQLServerDBMS ? "a" : "");
                m_oDba.ExecSql(ref sql, parms);
                // 清理工作项连接
                sql = "delete {2} from ES_WiLink a where exists(select 1 from ES_WorkItem wi,{0} _rep where _rep.rcId=wi.rcId and a.wiId=wi.wiId {1})";
                sql = string.Format(sql, tmpTable, repSets, m_oDba.DBMSType == DBMSTypes.SQLServerDBMS ? "a" : "");
                m_oDba.ExecSql(ref sql, parms);
                // 清理工作项流程连接
                sql = "delete {2} from ES_WiLink a where exists(select 1 from ES_WorkItem wi,{0} _rep where _rep.rcId=wi.rcId and a.prevWiId=wi.wiId {1})";
                // This second ES_WiLink delete removes links where the selected item is the
                // predecessor.
                sql = string.Format(sql, tmpTable, repSets, m_oDba.DBMSType == DBMSTypes.SQLServerDBMS ? "a" : "");
                m_oDba.ExecSql(ref sql, parms);
                // 清理案件
                sql = "delete {2} from ES_WfCase a where exists(select 1 from ES_WorkItem wi,{0} _rep where _rep.rcId=wi.rcId and wi.isFirst=2 and a.piId=wi.piId {1})";
                // Only cases of work items with isFirst=2 are removed, matched by piId.
                sql = string.Format(sql, tmpTable, repSets, m_oDba.DBMSType == DBMSTypes.SQLServerDBMS ? "a" : "");
                m_oDba.ExecSql(ref sql, parms);
                // 清理工作项
                sql = "delete {2} from ES_WorkItem a where exists(select 1 from {0} _rep where _rep.rcId=a.rcId {1})";
                // ES_WorkItem goes last among workflow tables, because every earlier statement
                // joins through it.
                sql = string.Format(sql, tmpTable, repSets, m_oDba.DBMSType == DBMSTypes.SQLServerDBMS ? "a" : "");
                m_oDba.ExecSql(ref sql, parms);
            }

            // - 清理自动编号相关数据
            if (rtTables.HasStdAutoIdFld())
            {
                // 删除
                sql = "delete {2} from ES_IdDel del where exists(select 1 from ES_IdUsed a,{0} _rep where del.StdId=a.StdId and del.TheId=a.TheId and a.rcId = _rep.rcId {1})";
                // Old ES_IdDel entries for these records are removed first so the insert does not
                // duplicate them. Used ids are then copied into ES_IdDel and removed from
                // ES_IdUsed.
                sql = string.Format(sql, tmpTable, repSets, m_oDba.DBMSType == DBMSTypes.SQLServerDBMS ? "del" : "");
                m_oDba.ExecSql(ref sql, parms);

                // 添加
                sql = "insert into ES_IdDel(stdId,theId,prefix_1,Ymd,Yy,Mm,Dd)";
                sql += " select StdId,theId,prefix_1,ymd,yy,mm,dd from ES_IdUsed a,{0} _rep";
                sql += " where a.rcId = _rep.rcId {1}";
                sql = string.Format(sql, tmpTable, repSets);
                m_oDba.ExecSql(ref sql, parms);

                // 删除已经使用
                sql = "delete from ES_IdUsed where exists (select 1 from {0} _rep where ES_IdUsed.rcId = _rep.rcId {1})";
                sql = string.Format(sql, tmpTable, repSets);
                m_oDba.ExecSql(ref sql, parms);
            }

            // - 清理数据表相关记录
            // 形式与cLogicBase中代码一致
            string rtt = "";
            foreach (ESRtTable rtTable in rtTables)
            {
                // rtt
                rtt = rtTable.Name;
                // The main data table is cleared only if it is marked Created and exists. The _wi
                // table is cleared only when work items exist. The _bak table is checked every
                // time.
                if (rtTable.Created && DBHelper.CheckTableExists(m_oDba, rtt))
                {
                    sql = "delete from {0} where exists(select 1 from {1} _rep where {0}.ExcelServerRcId=_rep.rcId {2})";
                    // AddSquareBrackets quotes the table name for the current DBMS.
                    sql = string.Format(sql, SqlHelper.AddSquareBrackets(rtt, m_oDba.DBMSType), tmpTable, repSets);
                    m_oDba.ExecSql(ref sql, parms);
                }

                // rtt_wi
                if (workitemNotEmpty)
                {
                    rtt = rtTable.Name + "_wi";
                    if (DBHelper.CheckTableExists(m_oDba, rtt))
                    {
                        sql = "delete from {0} where exists(select 1 from {1} _rep where {0}.ExcelServerRcId=_rep.rcId {2})";
                        sql = string.Format(sql, SqlHelper.AddSquareBrackets(rtt, m_oDba.DBMSType), tmpTable, repSets);
                        m_oDba.ExecSql(ref sql, parms);
                    }
                }

                // rtt_bak
                rtt = rtTable.Name + "_bak";
                if (DBHelper.CheckTableExists(m_oDba, rtt))
                {
                    sql = "delete from {0} where exists(select 1 from {1} _rep where {0}.ExcelServerRcId=_rep.rcId {2})";
                    sql = string.Format(sql, SqlHelper.AddSquareBrackets(rtt, m_oDba.DBMSType), tmpTable, repSets);
                    m_oDba.ExecSql(ref sql, parms);
                }
            }
            // - 清理批注
            sql = "delete {2} from ES_CasePic a where exists (select 1 from {0} _rep where a.rcId = _rep.rcId {1})";
            sql = string.Format(sql, tmpTable, repSets, m_oDba.DBMSType == DBMSTypes.SQLServerDBMS ? "a" : "");
            m_oDba.ExecSql(ref sql, parms);

            // - 清理连接
            sql = "delete {2} from ES_CaseLink a where exists (select 1 from {0} _rep where a.rcId = _rep.rcId {1})";
            sql = string.Format(sql, tmpTable, repSets, m_oDba.DBMSType == DBMSTypes.SQLServerDBMS ? "a" : "");
            m_oDba.ExecSql(ref sql, parms);

            // - 清理格式
            sql = "delete {2} from ES_CaseFormat a where exists (select 1 from {0} _rep where a.rcId = _rep.rcId {1})";
            sql = string.Format(sql, tmpTable, repSets, m_oDba.DBMSType == DBMSTypes.SQLServerDBMS ? "a" : "");
            m_oDba.ExecSql(ref sql, parms);

            // - 清理通知
            sql = "delete {2} from ESSystem..ES_Notice a where exists (select 1 from {0} _rep where a.rcId = _rep.rcId {1}) and a.appId=?";
            sql = string.Format(sql, tmpTable, repSets, m_oDba.DBMSType == DBMSTypes.SQLServerDBMS ? "a" : "");
            // SQL Server addresses the other database with two dots, and the other DBMSs with one.
            // appId is bound so that only this application's notices are removed.
            if (m_oDba.DBMSType != DBMSTypes.SQLServerDBMS)
            {
                // 临时表在MSSQL，其他需要替换
                sql = sql.Replace("ESSystem..", "ESSystem.");
            }
            DBHelper.SetCol(ref parms, "appId", m_oConnState.loginInfo.appId, ESDataTypes.eInt);
            m_oDba.ExecSql(ref sql, parms);

            // 删除报表数据记录
            if (needTmpTable)
            {
                // ES_RepCase is cleared last. In unfiltered mode tmpTable is ES_RepCase itself, so
                // every earlier delete still needs its rows.
                sql = "delete {1} from ES_RepCase a where exists(select 1 from {0} _rep where _rep.rcId=a.rcId)";
                sql = string.Format(sql, tmpTable, m_oDba.DBMSType == DBMSTypes.SQLServerDBMS ? "a" : "");
            }
            else
            {
                sql = "delete from ES_RepCase where rtId = '" + rtIdSql + "'";
            }
            m_oDba.ExecSql(ref sql);
            

            // - 操作日志、共享、关联、效验、流程、表权限、操作尝试、提供数据
            //   保留操作日志和共享、关联、效验、流程界面产生错误

            return;
        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            // 清理临时表
            try
            {
                // The drop runs in finally and its errors are swallowed, so a failed cleanup does
                // not replace the step's own result or exception.
                if (isTmpTable)
                {
                    sql = string.Format("drop table if exists {0}", tmpTable);
                    m_oDba.ExecSql(ref sql);
                }
            }
            catch { }
        }
    }

    // 表名中只保留字母、数字和下划线
    private static string _TableNamePart(string s)
    {
        // Keeps letters, digits and underscores only. For example, "A-1 b" gives "A1b", and null
        // gives an empty string.
        StringBuilder sb = new StringBuilder();
        foreach (char c in s ?? "")
        {
            if (char.IsLetterOrDigit(c) || c == '_')
                sb.Append(c);
        }
        return sb.ToString();
    }

	public bool CheckUnique(ESDelTask x, ref string msg)
	{
        // Loads id, name and type, with their original values, into row 0 so MainTable.CheckUnique
        // can compare them. A duplicate puts its message into msg.
        ClearValues();
        MainTable.SetFldValue("TaskId", x.Id, x.Id_0, 0);
        MainTable.SetFldValue("TaskName", x.Name, x.Name_0);
		MainTable.SetFldValue("TaskType", (int)x.TaskType, (int)x.TaskType, 0);

		bool retValue = MainTable.CheckUnique();
		if (!retValue)
			msg = MainTable.ErrDescription;

		return retValue;
	}

	// 自动任务
	public ESDelTasks GetAll()
	{
		// Returns null when the list query fails. Plans are added keyed by name and id.
		ClearValuesAndFilter();
		MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.DelData);
		if (!GetList())
			return null;

        ESDelTask delPlan = null;
        ESDelTasks planList = new ESDelTasks();
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            delPlan = _GetBO(i);
            planList.Add(delPlan.Name, delPlan, delPlan.Id);
        }
		return planList;
    }

    public ESDelTask GetOneTmpDesign(string rtId)
    {
        try
        {
            ClearValuesAndFilter();
            // Matches a DelData task whose name starts with "tmp_dgn_deltask_" + rtId + "(" using
            // like. Only TaskId is read here, and the full plan is loaded by id afterwards.
            MainTable.SetFilter("TaskName", "tmp_dgn_deltask_" + rtId + "(%", "like");
            MainTable.SetFilter("TaskType", CESEnum_AutoTaskType.DelData);
            if (!MainTable.GetOne("TaskId", false))
                ThrowError(MainTable.ErrInfo);

            int taskId = MainTable.GetFldValue<int>("TaskId");

            // 真正获取
            ClearValuesAndFilter();
            MainTable.SetFilter("TaskId", taskId);
            if (!GetOne())
                ThrowError(ErrInfo);

            // Any failure sets the error and returns null.
            return _GetBO();
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return null;
        }
    }
}
