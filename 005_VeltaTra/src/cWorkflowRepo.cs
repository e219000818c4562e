using System;
using System.Collections.Generic;
using System.Xml;
using CLDBCommon;

// The repository of a template's workflow. A workflow is one ES_WorkFlow row
// (PSpec holds its whole definition as cWorkflow.ToXml writes it, encrypted as the installer's
// resave of PSpec expects), one ES_WfTask row per task (the columns the lists query, and TSpec
// with the task's own definition) and one ES_WfLink row per route. The local case cache holds
// copies of these tables, so every read works on either, but for the tasks' detail: its roles and
// departments are the server's alone.

/// <summary>
/// 工作流定义的数据仓库
/// </summary>
public class cWorkflowRepo : BOSet
{
    private const string cstSpecKey = "<SPEC_KEY>";

    public cWorkflowRepo()
    {
        Init_();
    }

    protected override void Init_()
    {
        SetMainTable("ES_WorkFlow");
        AddFldInMain("PId", ESDataTypes.Int, "", "", 0, true);
        AddFldInMain("RtId", ESDataTypes.String, "", "", 20);
        AddFldInMain("PName", ESDataTypes.String, "", "", 100);
        AddFldInMain("PDesc", ESDataTypes.String, "", "", 500);
        AddFldInMain("Enable", ESDataTypes.Int);
        AddFldInMain("ShowAll", ESDataTypes.Int);
        AddFldInMain("ShowSelf", ESDataTypes.Int);
        AddFldInMain("PSpec", ESDataTypes.String, "", "", -1);
        AddFldInMain("UpdTime", ESDataTypes.DateTime);

        AddSubTable("ES_WfTask");
        AddFldInSub("ES_WfTask", "TId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_WfTask", "PId", ESDataTypes.Int);
        AddFldInSub("ES_WfTask", "RtId", ESDataTypes.String, "", "", 20);
        AddFldInSub("ES_WfTask", "TType", ESDataTypes.Int);
        AddFldInSub("ES_WfTask", "TName", ESDataTypes.String, "", "", 50);
        AddFldInSub("ES_WfTask", "TDesc", ESDataTypes.String, "", "", 500);
        AddFldInSub("ES_WfTask", "ShapeName", ESDataTypes.String, "", "", 50);
        AddFldInSub("ES_WfTask", "Flag", ESDataTypes.Int);
        AddFldInSub("ES_WfTask", "IfReadOnly", ESDataTypes.Int);
        AddFldInSub("ES_WfTask", "CanReturn", ESDataTypes.Int);
        AddFldInSub("ES_WfTask", "SavePrompt", ESDataTypes.String, "", "", 500);
        AddFldInSub("ES_WfTask", "DelFlag", ESDataTypes.Int);
        AddFldInSub("ES_WfTask", "LogoutAfterCommit", ESDataTypes.Int);
        AddFldInSub("ES_WfTask", "SaveRetData", ESDataTypes.Int);
        AddFldInSub("ES_WfTask", "BackData", ESDataTypes.Int);
        AddFldInSub("ES_WfTask", "OtherVisible", ESDataTypes.Int);
        AddFldInSub("ES_WfTask", "PrintTimes", ESDataTypes.Int);
        AddFldInSub("ES_WfTask", "TSpec", ESDataTypes.String, "", "", -1);
        AddFldInSub("ES_WfTask", "UpdTime", ESDataTypes.DateTime);
        AddFk("ES_WfTask", "PId", "PId", Enum_DelAction.cascade);

        AddSubTable("ES_WfLink");
        AddFldInSub("ES_WfLink", "RouteId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_WfLink", "PId", ESDataTypes.Int);
        AddFldInSub("ES_WfLink", "TId", ESDataTypes.Int);
        AddFldInSub("ES_WfLink", "TTId", ESDataTypes.Int);
        AddFldInSub("ES_WfLink", "ShapeName", ESDataTypes.String, "", "", 50);
        AddFldInSub("ES_WfLink", "HasExp", ESDataTypes.Int);
        AddFldInSub("ES_WfLink", "ExpDesc", ESDataTypes.String, "", "", -1);
        AddFldInSub("ES_WfLink", "ExpSpec", ESDataTypes.String, "", "", -1);
        AddFldInSub("ES_WfLink", "LinkDesc", ESDataTypes.String, "", "", 500);
        AddFldInSub("ES_WfLink", "JointType", ESDataTypes.Int);
        AddFldInSub("ES_WfLink", "JointNum", ESDataTypes.Int);
        AddFldInSub("ES_WfLink", "JointNumType", ESDataTypes.Int);
        AddFldInSub("ES_WfLink", "UpdTime", ESDataTypes.DateTime);
        AddFk("ES_WfLink", "PId", "PId", Enum_DelAction.cascade);
    }

    protected override void SetBO_() { }
    protected override void GetBO_() { }

    #region read
    /// <summary>
    /// Tasks of the rows of ES_WfTask now loaded; their detail comes from TSpec when the
    /// template's tables, roles and rules are given (withDetail).
    /// </summary>
    private cWfTask _GetTask(BOTable t, int i, bool withDetail, ESRoles roles, ESDepts depts, ESRtTables rtts, cRules rules)
    {
        cWfTask x = new cWfTask();
        x.TId = t.GetFldValue<int>("TId", i);
        x.TId_0 = x.TId;
        x.PId = t.GetFldValue<int>("PId", i);
        x.RtId = t.GetFldValue<string>("RtId", i);
        x.TType = (CESEnum_wfTaskType)t.GetFldValue<int>("TType", i);
        x.TName = t.GetFldValue<string>("TName", i);
        x.TDesc = t.GetFldValue<string>("TDesc", i);
        x.ShapeName = t.GetFldValue<string>("ShapeName", i);
        x.Flag = (CESEnum_wftaskCoManner)t.GetFldValue<int>("Flag", i);
        x.IfReadOnly = t.GetFldValue<int>("IfReadOnly", i) == 1;
        x.ReturnType = (CESEnum_wfTaskReturnType)t.GetFldValue<int>("CanReturn", i);
        x.SavePrompt = t.GetFldValue<string>("SavePrompt", i);
        x.IfDel = t.GetFldValue<int>("DelFlag", i) != (int)CESEnum_wftDelFlag.wftDelFlag_Off;
        x.LogoutAfterCommit = t.GetFldValue<int>("LogoutAfterCommit", i) == 1;
        x.SaveRetData = t.GetFldValue<int>("SaveRetData", i) == 1;
        x.BackData = t.GetFldValue<int>("BackData", i) == 1;
        x.OtherVisible = t.GetFldValue<int>("OtherVisible", i) == 1;
        x.PrintTimes = t.GetFldValue<int>("PrintTimes", i);
        x.Exist = true;
        string spec = t.GetFldValue<string>("TSpec", i);
        if (withDetail && !string.IsNullOrEmpty(spec))
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(spec);
            x.FromXml_(doc.DocumentElement, x.RtId, roles, depts, rtts, rules, true);
        }
        return x;
    }

    private cWfLink _GetLink(BOTable t, int i, cWfTasks tasks)
    {
        cWfLink l = new cWfLink();
        l.RouteId = t.GetFldValue<int>("RouteId", i);
        l.RouteId_0 = l.RouteId;
        l.PId = t.GetFldValue<int>("PId", i);
        l.TId = t.GetFldValue<int>("TId", i);
        l.TTId = t.GetFldValue<int>("TTId", i);
        l.ShapeName = t.GetFldValue<string>("ShapeName", i);
        l.HasExp = t.GetFldValue<int>("HasExp", i) == 1;
        l.ExpDesc = t.GetFldValue<string>("ExpDesc", i);
        l.ExpSpec = t.GetFldValue<string>("ExpSpec", i);
        l.LinkDesc = t.GetFldValue<string>("LinkDesc", i);
        l.JointType = (CESEnum_wfJointType)t.GetFldValue<int>("JointType", i);
        l.JointNum = t.GetFldValue<int>("JointNum", i);
        l.JointNumType = (CESEnum_wfJointNumType)t.GetFldValue<int>("JointNumType", i);
        l.Exist = true;
        if (tasks != null)
        {
            if (tasks.ContainsId(l.TId)) l.FromTaskName = tasks.ItemById(l.TId).TName;
            if (tasks.ContainsId(l.TTId)) l.ToTaskName = tasks.ItemById(l.TTId).TName;
        }
        return l;
    }

    private void _LoadContext(string rtId, out ESRoles roles, out ESDepts depts, out ESRtTables rtts, out cRules rules)
    {
        ESRoleRepo roleRepo = new ESRoleRepo();
        roleRepo.JoinTrans(this);
        roles = roleRepo.GetList();
        ESDeptRepo deptRepo = new ESDeptRepo();
        deptRepo.JoinTrans(this);
        depts = deptRepo.GetList();
        ESRtTableRepo rtRepo = new ESRtTableRepo();
        rtRepo.JoinTrans(this);
        rtts = rtRepo.GetAll(rtId);
        cRuleBaseRepo ruleRepo = new cRuleBaseRepo();
        ruleRepo.JoinTrans(this);
        rules = ruleRepo.GetAll(new CESType_FilterRule { rtIds = rtId }) ?? new cRules();
    }

    /// <summary>
    /// The workflow of template rtId with its drawing and each task's rights, rules, notices and data passing, which the
    /// designer, both sides of a copy, the export and the resave use; withDeleted adds the deleted tasks. withAutoTasks (the
    /// copy's target asks for the auto-generated tasks) and forExport read no other tasks: all are read. On the local case
    /// cache (the case start's reads) the tasks come without their detail. Null when the template has none or on an error.
    /// </summary>
    public cWorkflow GetOne(string rtId, bool withAutoTasks = false, bool forExport = false, bool withDeleted = false, bool enabledOnly = false)
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RtId", rtId);
            if (enabledOnly)
                MainTable.SetFilter("Enable", 1);
            return _GetOne(m_oDba.DBMSType != DBMSTypes.Sqlite, withDeleted);
        }
        catch (Exception e)
        {
            SetErr("Error in cWorkflowRepo.GetOne: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    public cWorkflow GetOne(int pId, bool withDetail = false)
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("PId", pId);
            return _GetOne(withDetail, false);
        }
        catch (Exception e)
        {
            SetErr("Error in cWorkflowRepo.GetOne: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    private cWorkflow _GetOne(bool withDetail, bool withDeleted)
    {
        if (!GetOne(false, "ES_WfTask,ES_WfLink"))
            ThrowError(ErrInfo);
        if (MainTable.RecordNum == 0)
            ThrowError(ResourceExternal.LoadResString("R53305", "表单没有工作流"));
        cWorkflow wf = new cWorkflow();
        wf.PId = MainTable.GetFldValue<int>("PId");
        wf.PId_0 = wf.PId;
        wf.RtId = MainTable.GetFldValue<string>("RtId");
        wf.PName = MainTable.GetFldValue<string>("PName");
        wf.PDesc = MainTable.GetFldValue<string>("PDesc");
        wf.Enable = MainTable.GetFldValue<int>("Enable") == 1;
        wf.ShowAll = MainTable.GetFldValue<int>("ShowAll") == 1;
        wf.ShowSelf = MainTable.GetFldValue<int>("ShowSelf") == 1;
        wf.ExistsInDB = true;
        string spec = DBHelper.DecryptSM4(MainTable.GetFldValue<string>("PSpec"), cstSpecKey);
        if (!string.IsNullOrEmpty(spec))
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(spec);
            XmlNode g = doc.DocumentElement.LastChild;
            if (g != null && g.Name != "Tasks" && g.Name != "Links")
                wf.Graphic = g.OuterXml;
        }
        ESRoles roles = null; ESDepts depts = null; ESRtTables rtts = null; cRules rules = null;
        if (withDetail)
            _LoadContext(wf.RtId, out roles, out depts, out rtts, out rules);
        BOTable t = SubTable("ES_WfTask");
        for (int i = 0; i < t.RecordNum; i++)
        {
            cWfTask task = _GetTask(t, i, withDetail, roles, depts, rtts, rules);
            if (task.IfDel && !withDeleted)
                continue;
            wf.Tasks.Add(task);
        }
        BOTable l = SubTable("ES_WfLink");
        for (int i = 0; i < l.RecordNum; i++)
        {
            cWfLink link = _GetLink(l, i, wf.Tasks);
            wf.Links.Add(link.ShapeName, link, link.RouteId);
        }
        return wf;
    }

    /// <summary>
    /// Whether template rtId has a workflow (an enabled one with chkEnable).
    /// </summary>
    public bool HasWorkflow(string rtId, bool chkEnable = true)
    {
        cESParams ps = new cESParams();
        ps.SetText(0, "RtId", rtId);
        IESRecordset rs = m_oDba.ExecQuery("select Enable from ES_WorkFlow where RtId = ?", ps);
        if (rs.eof)
            return false;
        return !chkEnable || rs.get_fieldsInt("Enable", 0) == 1;
    }

    /// <summary>
    /// Whether the workflow of rtId starts with a sender task (a start task followed by one more
    /// task), so that a new case waits for its sender.
    /// </summary>
    public bool HasWorkflowSender(string rtId)
    {
        cWfTask start = GetStartWft(rtId);
        return start != null && start.TType == CESEnum_wfTaskType.startTask && start.Flag != CESEnum_wftaskCoManner.unknown;
    }

    /// <summary>
    /// The task of the case's last completed work item (latest ComDate); null when none is completed.
    /// </summary>
    public cWfTask GetLastCompleteTask(string rcId)
    {
        cESParams ps = new cESParams();
        ps.SetText(0, "RcId", rcId);
        using (IESRecordset rs = m_oDba.ExecQuery("select TId from ES_WorkItem where RcId = ? and ComDate is not null order by ComDate desc", ps))
        {
            if (rs == null || rs.eof) return null;
            return GetOneTask(rs.get_fieldsInt("TId", 0));
        }
    }

    /// <summary>
    /// One task, with its detail when withDetail.
    /// </summary>
    public cWfTask GetOneTask(int tId, bool withDetail = false)
    {
        try
        {
            BOTable t = SubTable("ES_WfTask");
            t.ClearValuesAndFilter();
            t.SetFilter("TId", tId);
            if (!t.GetList())
                ThrowError(t.ErrInfo);
            if (t.RecordNum == 0)
                return null;
            ESRoles roles = null; ESDepts depts = null; ESRtTables rtts = null; cRules rules = null;
            if (withDetail)
                _LoadContext(t.GetFldValue<string>("RtId", 0), out roles, out depts, out rtts, out rules);
            return _GetTask(t, 0, withDetail, roles, depts, rtts, rules);
        }
        catch (Exception e)
        {
            SetErr("Error in cWorkflowRepo.GetOneTask: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// The tasks whose ids are listed (comma-separated).
    /// </summary>
    public cWfTasks GetTasksByTids(string tIds)
    {
        cWfTasks ts = new cWfTasks();
        if (string.IsNullOrEmpty(tIds))
            return ts;
        BOTable t = SubTable("ES_WfTask");
        t.ClearValuesAndFilter();
        t.SetFilterIn("TId", tIds);
        if (!t.GetList())
            ThrowError(t.ErrInfo);
        for (int i = 0; i < t.RecordNum; i++)
            ts.Add(_GetTask(t, i, false, null, null, null, null));
        return ts;
    }

    /// <summary>
    /// The tasks and routes of workflow pId.
    /// </summary>
    public void GetWftasks(ref cWfTasks tasks, ref cWfLinks links, int pId)
    {
        cWorkflow wf = GetOne(pId, false);
        if (wf == null)
            ThrowError(ErrInfo);
        foreach (cWfTask t in wf.Tasks)
            tasks.Add(t);
        foreach (cWfLink l in wf.Links)
            links.Add(l.ShapeName, l, l.RouteId);
    }

    /// <summary>
    /// The tasks of rtId's workflow as "name,tId,name,tId..." (its callers look a task up by name
    /// or pair each name with its id); count gets their number.
    /// </summary>
    public string GetWfTasks(string rtId, ref int count)
    {
        cWorkflow wf = GetOne(rtId);
        cWfTasks ts = wf == null ? new cWfTasks() : wf.Tasks;
        count = ts.Count;
        return string.Join(",", ts.Select(t => t.TName + "," + t.TId));
    }

    /// <summary>
    /// The tasks of rtId's workflow that a user works on (its start and normal tasks), as the
    /// rule designer offers them.
    /// </summary>
    public cWfTasks GetWftsUserCanOperator(string rtId)
    {
        cWfTasks ts = new cWfTasks();
        cWorkflow wf = GetOne(rtId);
        if (wf == null)
            return ts;
        foreach (cWfTask t in wf.Tasks)
        {
            if (t.TType == CESEnum_wfTaskType.startTask || t.TType == CESEnum_wfTaskType.normalTask)
                ts.Add(t);
        }
        return ts;
    }

    /// <summary>
    /// The start task of rtId's workflow, or task wftId when one is given.
    /// </summary>
    public cWfTask GetStartWft(string rtId, int wftId = 0)
    {
        if (wftId != 0)
            return GetOneTask(wftId, true);
        cWorkflow wf = GetOne(rtId);
        if (wf == null)
            ThrowError(ErrInfo);
        foreach (cWfTask t in wf.Tasks)
        {
            if (t.TType == CESEnum_wfTaskType.startTask)
                return GetOneTask(t.TId, true);
        }
        ThrowError(ResourceExternal.LoadResString("R53306", "工作流没有开始任务"));
        return null;
    }

    /// <summary>
    /// Task tId with the tasks that follow it and the routes from it, with their detail (its callers
    /// read it on the server, for the roles); rtId may be empty, as the task names its workflow.
    /// </summary>
    public cWorkflow GetNextSteps_(string rtId, int tId)
    {
        try
        {
            cWfTask from = GetOneTask(tId, true);
            if (from == null)
                ThrowError(string.Format("Task {0} does not exist", tId));
            cWorkflow all = GetOne(from.PId, false);
            cWorkflow wf = new cWorkflow();
            wf.PId = all.PId;
            wf.RtId = all.RtId;
            wf.PName = all.PName;
            wf.Tasks.Add(from);
            foreach (cWfLink l in all.Links)
            {
                if (l.TId != tId)
                    continue;
                wf.Links.Add(l.ShapeName, l, l.RouteId);
                if (!wf.Tasks.ContainsId(l.TTId))
                    wf.Tasks.Add(GetOneTask(l.TTId, true));
            }
            return wf;
        }
        catch (Exception e)
        {
            SetErr("Error in cWorkflowRepo.GetNextSteps_: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Ids of the tasks that lead to task tId (comma-separated).
    /// </summary>
    internal void GetPrevTaskIds_(int tId, ref string tIds)
    {
        cESParams ps = new cESParams();
        ps.SetInt(0, "TTId", tId);
        IESRecordset rs = m_oDba.ExecQuery("select TId from ES_WfLink where TTId = ?", ps);
        while (!rs.eof)
        {
            Pubfunc.f_appItemToList(rs.get_fieldsInt("TId", 0).ToString(), ref tIds, ",");
            rs.MoveNext();
        }
    }

    /// <summary>
    /// The transfer task that passes its data to the in-task inTId, found backwards along the
    /// routes.
    /// </summary>
    internal cWfTask GetWftBeforeInTrans_(int inTId)
    {
        cWfTask inTask = GetOneTask(inTId);
        if (inTask == null)
            return null;
        cWorkflow wf = GetOne(inTask.PId, false);
        string names = "";
        if (!wf.CheckTaskExists_(inTId, true, ref names, CESEnum_wfTaskType.transTask))
            return null;
        cWfTask t = wf.Tasks.Item(names.Split(',')[0]);
        return t == null ? null : GetOneTask(t.TId, true);
    }

    /// <summary>
    /// The routes from the branch point where the joint task tId starts to the joint, each the
    /// ids of its tasks (comma-separated), one for each way along the links leaving the point.
    /// </summary>
    internal bool FindStartOfJoint_(int tId, ref List<string> startRoutes)
    {
        cWfTask joint = GetOneTask(tId);
        if (joint == null)
            return false;
        cWorkflow wf = GetOne(joint.PId, false);
        cWfTasks starts = new cWfTasks();
        int routeNum = 0;
        wf.FindStartOfJoint_(wf.Tasks.ItemById(tId), ref starts, ref routeNum);
        foreach (cWfTask s in starts)
        {
            foreach (cWfLink l in wf.Links)
            {
                if (l.TId == s.TId)
                    _RoutesToJoint(wf, s.TId + "," + l.TTId, l.TTId, tId, startRoutes);
            }
        }
        return startRoutes.Count > 0;
    }

    /// <summary>
    /// Adds to routes each way that goes on from route (task ids, its last one tId) along the
    /// links to the joint task jointTId, passing no task twice.
    /// </summary>
    private static void _RoutesToJoint(cWorkflow wf, string route, int tId, int jointTId, List<string> routes)
    {
        if (tId == jointTId)
        {
            routes.Add(route);
            return;
        }
        foreach (cWfLink l in wf.Links)
        {
            if (l.TId == tId && !Pubfunc.f_itemExists(l.TTId.ToString(), route))
                _RoutesToJoint(wf, route + "," + l.TTId, l.TTId, jointTId, routes);
        }
    }

    /// <summary>
    /// Field values that a task sets when it is committed by itself ("auto commit"), from the
    /// key fields of the task.
    /// </summary>
    public void InitWftFlds(string rtId, int tId, ref cWftFlds flds)
    {
        cWfTask t = GetOneTask(tId, true);
        if (t != null)
            flds = t.Flds;
    }

    /// <summary>
    /// Gives task every field of its template's tables (the ones it has keep their settings), so
    /// that its rights, notices and data passing can name them.
    /// </summary>
    public void InitWftFlds(ref cWfTask task)
    {
        if (string.IsNullOrEmpty(task.RtId))
            return;
        ESRtTableRepo rtRepo = new ESRtTableRepo();
        rtRepo.JoinTrans(this);
        ESRtTables rtts = rtRepo.GetAll(task.RtId);
        if (rtts == null)
            return;
        foreach (ESRtTable rtt in rtts)
        {
            foreach (ESRtField f in rtt.Fields)
            {
                string key = rtt.Name + "." + f.Name;
                CESType_wftFld fld = task.Flds.ContainsKey(key) ? task.Flds.Item(key) : null;
                if (fld == null)
                {
                    fld = new CESType_wftFld { DtName = rtt.Name, RtfName = f.Name, RtfId = f.Id };
                    task.Flds.Add(fld);
                }
                fld.RttId = rtt.Id;
                fld.Style = rtt.Style;
                fld.TabAlias = rtt.Alias;
                fld.FldAlias = f.Alias;
                fld.IsVirtual = f.IsVirtual;
                fld.BaseType = f.BaseType;
            }
        }
    }

    /// <summary>
    /// Every field of task tId's template with the task's settings on it (rtId may be empty, as
    /// the task names its template). Null on an error.
    /// </summary>
    public cWftFlds GetAllOfWft(int tId, string rtId)
    {
        cWfTask t = GetOneTask(tId, true);
        if (t == null)
            return null;
        if (string.IsNullOrEmpty(t.RtId))
            t.RtId = rtId;
        InitWftFlds(ref t);
        return t.Flds;
    }

    /// <summary>
    /// The fields (ids, comma-separated) to clear when a case goes back to task tId.
    /// </summary>
    public string GetWftFldsToBeCleared(int tId)
    {
        cWfTask t = GetOneTask(tId, true);
        string ids = "";
        if (t == null)
            return ids;
        foreach (CESType_wftFld f in t.Flds)
        {
            if (f.ClearAtBack)
                Pubfunc.f_appItemToList(f.RtfId.ToString(), ref ids, ",");
        }
        return ids;
    }

    /// <summary>
    /// The field names (comma-separated) to clear when a case goes back to task wftId of rtId.
    /// </summary>
    public string SelectFlds_ClearAtBack_(int wftId, string rtId)
    {
        cWfTask t = GetOneTask(wftId, true);
        string names = "";
        if (t == null)
            return names;
        foreach (CESType_wftFld f in t.Flds)
        {
            if (f.ClearAtBack)
                Pubfunc.f_appItemToList(f.RtfName, ref names, ",");
        }
        return names;
    }

    /// <summary>
    /// The field that names the actor of the next task (in rtfIds); false when there is none.
    /// </summary>
    internal bool GetFldIdNextWftActor_(int wftId, ref string rtfIds)
    {
        cWfTask t = GetOneTask(wftId, true);
        if (t == null)
            return false;
        foreach (CESType_wftAuthScope s in t.Auth.Scopes)
        {
            if (!string.IsNullOrEmpty(s.RtfIds))
                Pubfunc.f_mergeSet(s.RtfIds, ref rtfIds, ',');
        }
        return !string.IsNullOrEmpty(rtfIds);
    }

    /// <summary>
    /// Whether work items of task tId exist; errMsg says so.
    /// </summary>
    public bool CheckDoExist(int tId, ref string errMsg)
    {
        cESParams ps = new cESParams();
        ps.SetInt(0, "TId", tId);
        IESRecordset rs = m_oDba.ExecQuery("select count(*) as n from ES_WorkItem where TId = ?", ps);
        bool exists = !rs.eof && rs.get_fieldsInt("n", 0) > 0;
        if (exists)
            errMsg = ResourceExternal.LoadResString("R53307", "该任务已有工作项");
        return exists;
    }

    /// <summary>
    /// Every workflow, one "PId|PName" item each, for the designer's list of workflows.
    /// </summary>
    public string[] GetAllWfs()
    {
        List<string> list = new List<string>();
        using (IESRecordset rs = m_oDba.ExecQuery("select PId, PName from ES_WorkFlow order by PId", new cESParams()))
        {
            for (; rs != null && !rs.eof; rs.MoveNext())
                list.Add(rs.get_fieldsInt("PId", 0) + "|" + rs.get_fieldsText("PName"));
        }
        return list.ToArray();
    }

    /// <summary>
    /// The tasks of workflow pId as a JSON array of {TId, TName}; "[]" when it has none.
    /// </summary>
    public string GetAllTasks(int pId)
    {
        cWfTasks tasks = new cWfTasks();
        cWfLinks links = new cWfLinks();
        GetWftasks(ref tasks, ref links, pId);
        List<object> list = new List<object>();
        foreach (cWfTask t in tasks)
            list.Add(new { t.TId, t.TName });
        return Newtonsoft.Json.JsonConvert.SerializeObject(list);
    }

    /// <summary>
    /// The rules of template rtId as a workflow task lists them (disabled ones too with
    /// containDisabled).
    /// </summary>
    public cWftRules GetAllRules(string rtId, bool containDisabled)
    {
        cRuleBaseRepo ruleRepo = new cRuleBaseRepo();
        ruleRepo.JoinTrans(this);
        cRules rules = ruleRepo.GetAll(new CESType_FilterRule { rtIds = rtId, ContainDisabled = containDisabled }) ?? new cRules();
        cWftRules list = new cWftRules();
        foreach (cRuleBase rule in rules)
            list.Add(new CESType_wftRule { RuleName = rule.RuleName, RuleOp = rule.Op, RuleType = rule.RuleType, RuleId = rule.RuleId });
        return list;
    }

    /// <summary>
    /// Whether from task shapeName of wf a route leads (backward: comes) to a task of type ttype
    /// or with co-manner flag.
    /// </summary>
    public bool CheckTaskBy(cWorkflow wf, string shapeName, bool backward, CESEnum_wftaskCoManner flag, CESEnum_wfTaskType ttype)
    {
        string outTasks = "";
        return wf.CheckTaskExists_(shapeName, backward, ref outTasks, ttype, flag);
    }
    #endregion

    #region write
    /// <summary>
    /// Saves a workflow: the definition, its tasks (new ones get their ids) and its routes.
    /// </summary>
    /// <summary>
    /// Loads template rtId's workflow from the "workFlow" XML that cWorkflow.ToXml writes (its attributes,
    /// Tasks, Links and graphic) over the workflow it has now, and saves it. saveas: the definition comes
    /// from another template (a copy), as cWfTask.FromXml_ takes it.
    /// </summary>
    public bool FromSXml(string xml, string rtId, bool saveas = true)
    {
        try
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            cWorkflow x = GetOne(rtId, true, false, true) ?? new cWorkflow();
            x.RtId = rtId;
            x.PName = Pubfunc.getNodeAttr(root, "pName", "");
            x.PDesc = Pubfunc.getNodeAttr(root, "pDesc", "");
            x.ShowAll = Pubfunc.getNodeAttr(root, "showAll", "0") == "1";
            x.Enable = Pubfunc.getNodeAttr(root, "enable", "1") == "1";
            _LoadContext(rtId, out ESRoles roles, out ESDepts depts, out ESRtTables rtts, out cRules rules);
            if (root.SelectSingleNode("Tasks") is XmlElement tasks)
                x.Tasks.FromXml_(tasks, rtId, roles, depts, rtts, rules, saveas);
            if (root.SelectSingleNode("Links") is XmlElement links)
                x.Links.FromXml_(links);
            x.Graphic = root.SelectSingleNode("graphic")?.OuterXml ?? "";
            return Save(ref x);
        }
        catch (Exception e)
        {
            SetErr("Error in cWorkflowRepo.FromSXml: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    public bool Save(ref cWorkflow x)
    {
        bool trans = false;
        try
        {
            BeginTrans(ref trans);
            bool isNew = x.PId == 0 || !x.ExistsInDB;
            if (x.PId == 0)
                x.PId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdPid, 1);
            foreach (cWfTask task in x.Tasks)
            {
                if (task.TId == 0)
                    task.TId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdTId, 1);
                task.PId = x.PId;
                task.RtId = x.RtId;
            }
            foreach (cWfLink link in x.Links)
            {
                if (link.RouteId == 0)
                    link.RouteId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRouteId, 1);
                link.PId = x.PId;
                link.TId = x.Tasks.ContainsKey(link.FromTaskName) ? x.Tasks.Item(link.FromTaskName).TId : link.TId;
                link.TTId = x.Tasks.ContainsKey(link.ToTaskName) ? x.Tasks.Item(link.ToTaskName).TId : link.TTId;
            }
            string xml = "";
            if (!x.ToXml(ref xml))
            {
                SetErr(x.ErrInfo);
                return false;
            }
            ClearValuesAndFilter();
            MainTable.SetFldValue("PId", x.PId, (object)x.PId_0);
            MainTable.SetFldValue("RtId", x.RtId);
            MainTable.SetFldValue("PName", x.PName);
            MainTable.SetFldValue("PDesc", x.PDesc);
            MainTable.SetFldValue("Enable", x.Enable ? 1 : 0);
            MainTable.SetFldValue("ShowAll", x.ShowAll ? 1 : 0);
            MainTable.SetFldValue("ShowSelf", x.ShowSelf ? 1 : 0);
            MainTable.SetFldValue("PSpec", DBHelper.EncryptSM4(xml, cstSpecKey));
            if (!(isNew ? Add(false, "", false) : Update(false)))
                return false;
            if (isNew)
            {
                ESRtTableRepo rtRepo = new ESRtTableRepo();
                rtRepo.JoinTrans(this);
                rtRepo.CreateWiTables_(x.RtId);
            }
            XmlDocument doc = new XmlDocument();
            BOTable t = SubTable("ES_WfTask");
            t.ClearValuesAndFilter();
            t.SetFilter("PId", x.PId);
            t.Delete(true);
            t.ClearValuesAndFilter();
            int i = 0;
            foreach (cWfTask task in x.Tasks)
            {
                t.SetFldValue("TId", task.TId, i);
                t.SetFldValue("PId", x.PId, i);
                t.SetFldValue("RtId", x.RtId, i);
                t.SetFldValue("TType", (int)task.TType, i);
                t.SetFldValue("TName", task.TName, i);
                t.SetFldValue("TDesc", task.TDesc, i);
                t.SetFldValue("ShapeName", task.ShapeName, i);
                t.SetFldValue("Flag", (int)task.Flag, i);
                t.SetFldValue("IfReadOnly", task.IfReadOnly ? 1 : 0, i);
                t.SetFldValue("CanReturn", (int)task.ReturnType, i);
                t.SetFldValue("SavePrompt", task.SavePrompt, i);
                t.SetFldValue("DelFlag", (int)(task.IfDel ? CESEnum_wftDelFlag.wftDelFlag_On : CESEnum_wftDelFlag.wftDelFlag_Off), i);
                t.SetFldValue("LogoutAfterCommit", task.LogoutAfterCommit ? 1 : 0, i);
                t.SetFldValue("SaveRetData", task.SaveRetData ? 1 : 0, i);
                t.SetFldValue("BackData", task.BackData ? 1 : 0, i);
                t.SetFldValue("OtherVisible", task.OtherVisible ? 1 : 0, i);
                t.SetFldValue("PrintTimes", task.PrintTimes, i);
                t.SetFldValue("TSpec", task.ToXml_(doc).OuterXml, i);
                i++;
            }
            if (i > 0 && !t.Add2DB())
                ThrowError(t.ErrInfo);
            BOTable l = SubTable("ES_WfLink");
            l.ClearValuesAndFilter();
            l.SetFilter("PId", x.PId);
            l.Delete(true);
            l.ClearValuesAndFilter();
            i = 0;
            foreach (cWfLink link in x.Links)
            {
                l.SetFldValue("RouteId", link.RouteId, i);
                l.SetFldValue("PId", x.PId, i);
                l.SetFldValue("TId", link.TId, i);
                l.SetFldValue("TTId", link.TTId, i);
                l.SetFldValue("ShapeName", link.ShapeName, i);
                l.SetFldValue("HasExp", link.HasExp ? 1 : 0, i);
                l.SetFldValue("ExpDesc", link.ExpDesc, i);
                l.SetFldValue("ExpSpec", link.ExpSpec, i);
                l.SetFldValue("LinkDesc", link.LinkDesc, i);
                l.SetFldValue("JointType", (int)link.JointType, i);
                l.SetFldValue("JointNum", link.JointNum, i);
                l.SetFldValue("JointNumType", (int)link.JointNumType, i);
                i++;
            }
            if (i > 0 && !l.Add2DB())
                ThrowError(l.ErrInfo);
            bool r = CommitTrans(ref trans);
            if (r)
                x.AfterSave_();
            return r;
        }
        catch (Exception e)
        {
            SetErr("Error in cWorkflowRepo.Save: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    /// <summary>
    /// Deletes the workflow of rtId with its tasks and routes.
    /// </summary>
    /// <summary>
    /// Turns the workflow of template rtId on or off.
    /// </summary>
    public bool WfEnable(string rtId, bool enable)
    {
        try
        {
            cESParams ps = new cESParams();
            ps.SetInt(0, "Enable", enable ? 1 : 0);
            ps.SetText(1, "RtId", rtId);
            string sql = "update ES_WorkFlow set Enable = ? where RtId = ?";
            m_oDba.ExecSql(ref sql, ps);
            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in cWorkflowRepo.WfEnable: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    public bool Delete(string rtId)
    {
        bool reset = false;
        return Delete_(rtId, ref reset);
    }

    /// <summary>
    /// Deletes the workflow of rtId; reset tells that there was one, so that the callers clear
    /// the workflow data of the cases and raise the template version.
    /// </summary>
    public bool Delete_(string rtId, ref bool reset)
    {
        bool trans = false;
        try
        {
            reset = HasWorkflow(rtId, false);
            if (!reset)
                return true;
            BeginTrans(ref trans);
            cESParams ps = new cESParams();
            ps.SetText(0, "RtId", rtId);
            foreach (string sql in new[] {
                "delete from ES_WfLink where PId in (select PId from ES_WorkFlow where RtId = ?)",
                "delete from ES_WfTask where PId in (select PId from ES_WorkFlow where RtId = ?)",
                "delete from ES_WorkFlow where RtId = ?" })
            {
                string s = sql;
                m_oDba.ExecSql(ref s, ps);
            }
            return CommitTrans(ref trans);
        }
        catch (Exception e)
        {
            SetErr("Error in cWorkflowRepo.Delete: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    /// <summary>
    /// Builds again the route condition specs of the workflows whose routes refsIds name (route
    /// ids), with the tables and fields renamed.
    /// </summary>
    public void RefreshSpecOfLinkExp(string routeIds, string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(routeIds))
            return;
        foreach (string id in routeIds.Split(','))
        {
            cESParams ps = new cESParams();
            ps.SetInt(0, "RouteId", int.Parse(id));
            IESRecordset rs = m_oDba.ExecQuery("select ExpDesc from ES_WfLink where RouteId = ?", ps);
            if (rs.eof)
                continue;
            string desc = RulePubFunc.ReplaceNameInExpr(rs.get_fieldsText("ExpDesc", ""), replaceDtName, replaceFldNames);
            cESParams up = new cESParams();
            up.SetText(0, "ExpDesc", desc);
            up.SetInt(1, "RouteId", int.Parse(id));
            string sql = "update ES_WfLink set ExpDesc = ? where RouteId = ?";
            m_oDba.ExecSql(ref sql, up);
        }
    }

    /// <summary>
    /// Renames the tables and fields in the commit conditions of the tasks tIds.
    /// </summary>
    public void RefreshSpecOfCommitCond(string tIds, string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(tIds))
            return;
        foreach (string id in tIds.Split(','))
        {
            cWfTask t = GetOneTask(int.Parse(id), true);
            if (t == null)
                continue;
            t.CommitByCondDesc = RulePubFunc.ReplaceNameInExpr(t.CommitByCondDesc, replaceDtName, replaceFldNames);
            cESParams up = new cESParams();
            up.SetText(0, "TSpec", t.ToXml_(new XmlDocument()).OuterXml);
            up.SetInt(1, "TId", t.TId);
            string sql = "update ES_WfTask set TSpec = ? where TId = ?";
            m_oDba.ExecSql(ref sql, up);
        }
    }
    #endregion
}
