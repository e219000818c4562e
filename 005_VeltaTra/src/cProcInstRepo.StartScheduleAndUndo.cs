/*
 * Keeps process instances and their work items for a workflow engine: starting instances, building
 * the schedule view, and undoing work items. Start loads the start task, gets one instance id and
 * one work-item id per record id, buffers one row per record in the main table and its ES_WorkItem
 * and ES_WiTodo sub tables, then writes them all with one Add. GetSchedule reads a work item's
 * properties, gets the schedule XML from cWorkItemRepo and, if the workflow has ShowAll set, adds
 * elements for tasks not yet reached. It builds these from a task graph whose comma-separated
 * prev/next id lists are linked, stripped of in, joint, term and transfer tasks, and walked
 * depth-first. UndoWorkItem_ deletes successor items recursively through _DeleteWi, where
 * _CanDelete decides each deletion, then reverts the item itself. Most methods reset the shared
 * table buffers before use, and all id lists go through the Pubfunc list helpers.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Xml;

public partial class cProcInstRepo : BOSet1
{
    /// <summary>
    /// Copies the fields of row 0 of the main table into a new cProcInst, so a record must already
    /// be loaded; any rows after the first are ignored.
    /// </summary>
    private cProcInst _GetBO()
    {
        cProcInst x = new cProcInst();

        int n = 0;

        // The object is built from a loaded row, so it is flagged as already stored rather than
        // new.
        x.ExistsInDB = true;
        x.PiId = MainTable.GetFldValue<string>("piId", n, false);
        x.PId = MainTable.GetFldValue<int>("pId", n, false);
        x.InitDate = MainTable.GetFldValue<DateTime>("initDate", n, false);
        x.InitUser = MainTable.GetFldValue<int>("initUser", n, false);
        x.State = MainTable.GetFldValue<int>("state", n, false);

        return x;
    }

    /// <summary>
    /// Buffers one process-instance row, its first work-item row and its to-do row for a single
    /// record id; Start calls it once per record after ClearValues.
    /// </summary>
    private void _SetBO_Start(cWfTask x, string rcId, string piId, string wiId, int pId, CESType_Operator u)
    {
        // The index is read before any field is set and is reused for both sub tables, so the
        // instance row, work-item row and to-do row of one record share the same index.
        int k = MainTable.RecordNum;

        MainTable.SetFldValue("PiId", piId, k);
        MainTable.SetFldValue("PId", pId, k);
        MainTable.SetFldValueCurrentTime("InitDate", k);
        MainTable.SetFldValue("InitUser", u.UserId, k);

        BOTable oTbl = SubTable("ES_WorkItem");
        oTbl.SetFldValue("WiId", wiId, k);
        oTbl.SetFldValue("RcId", rcId, k);
        oTbl.SetFldValue("TId", x.TId, k);
        oTbl.SetFldValue("PiId", piId, k);
        // The new item is a normal, open work item marked IsFirst, so later code treats it as the
        // starting item of its instance.
        oTbl.SetFldValue("WiType", (int)CESEnum_wiType.NormalWi, k);
        oTbl.SetFldValue("State", (int)CESEnum_wiState.wiState_Open, k);

        
        // Creator and agent fields both come from the same operator object, so an agent acting for
        // a user is recorded next to that user.
        oTbl.SetFldValue("CreBy", u.UserId, k);
        oTbl.SetFldValue("CreByName", u.UserName, k);
        oTbl.SetFldValue("CreBy_A", u.AgentId, k);
        oTbl.SetFldValue("CreByName_A", u.AgentName, k);
        oTbl.SetFldValueCurrentTime("CreDate", k);
        // The deadline is stored explicitly as a null value instead of being left unset.
        oTbl.SetFldValue("DlDate", null, k, false, null, Enum_FldValueState.isNull);
        // The item is created already checked out to the starting user and tied to the current
        // login session id.
        oTbl.SetFldValue("CheckoutBy", u.UserId, k);
        oTbl.SetFldValue("CheckoutByName", u.UserName, k);
        oTbl.SetFldValue("CheckoutBySesId", m_oConnState.loginInfo.sesId, k);
        oTbl.SetFldValue("State1", (int)CESEnum_wiState1.wiState_Normal, k);
        oTbl.SetFldValue("IsFirst", (int)CESEnum_wiIsFirst.wiState_IsFirst, k);
        oTbl.SetFldValue("AutoCommit", -1, k);

        // The to-do row assigns the new work item to the operator's user id.
        oTbl = SubTable("ES_WiTodo");
        oTbl.SetFldValue("WiId", wiId, k);
        oTbl.SetFldValue("UserId", u.UserId, k);
    }

    /// <summary>
    /// rcIds is a comma-separated list of record ids, and one instance plus one work item is
    /// created per id. wftId is an in/out value: it is passed to GetStartWft and replaced by the id
    /// of the task actually returned. Returns false after SetErr if anything throws.
    /// </summary>
    public bool Start(string rtId, string rcIds, ref string wiIds, ref string piIds, ref int wftId, ref string wftName, cRcOperators operators)
    {
        try
        {
            cWorkflowRepo x = new cWorkflowRepo(); ;
            x.Connect(m_oDba2Local);

            cWfTask oWfTask = x.GetStartWft(rtId, wftId);
            wftId = oWfTask.TId;
            wftName = oWfTask.TName;

            // Example: rcIds "A,B,C" gives c = 3, so three instance ids and three work-item ids
            // are requested from the server.
            string[] s = rcIds.Split(','); 
            int c = s.Length;
            piIds = DBHelper.GetSysId_s(m_oDba2Server, CESEnum_SysId.SysIdPiId, c);
            wiIds = DBHelper.GetSysId_s(m_oDba2Server, CESEnum_SysId.SysIdWiId, c);
            string[] piIdSet, wiIdSet;

            // The i-th record id is paired with the i-th instance id and the i-th work-item id, so
            // each id list must hold at least c entries.
            piIdSet = piIds.Split(','); wiIdSet = wiIds.Split(',');
            // Clearing the buffers first makes the rows written by _SetBO_Start start from an
            // empty table.
            ClearValues();

            CESType_Operator oOperator = null;
            for (int i = 0; i < c; i++)
            {
                // Each record is looked up in operators by its own id, so different records can be
                // started by different operators.
                oOperator = operators.Item(s[i]).opUser;
                _SetBO_Start(oWfTask, s[i], piIdSet[i], wiIdSet[i], oWfTask.PId, oOperator);
            }

            // All buffered rows go to the database in this single Add, and the action is logged
            // only when it succeeds.
            bool ret = Add(true, "", false);
            if (ret)
                LogAction(35521, GetErrMsg(35522, rtId), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", true, "");
            return ret;
        }
        catch (ESCustomedException e)
        {
            SetErr(e);
            return false;
        }
        catch (System.Exception e)
        {
            // Errors that are not ESCustomedException are wrapped with the method name and stored
            // as a customised error.
            SetErr("Error in ProcInst.Start: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Filters the work-item sub table on wiId and runs the base class GetOne on that table.
    /// </summary>
    public cProcInst GetOne(string wiId)
    {
        ClearValuesAndFilter();
        BOTable oWorkItemTbl = SubTable("ES_Workitem");
        oWorkItemTbl.SetFilter("WiId", wiId);

        GetOne(false, "ES_Workitem");

        return null;
    }

    internal bool DeletePiId(string piId, string wiIds, ref string sameWiIds, ref string delIds)
    {
        ClearValuesAndFilter();
        BOTable oWiListTbl = SubTable("ES_v_WiList");
        oWiListTbl.SetFilter("PiId", piId);
        oWiListTbl.SetFilter("State", (int)CESEnum_wiState.wiState_Com);
        return true;
    }

    /// <summary>
    /// Reads PiId, RtId, IsFirst and State of one work item and throws when the read fails or no
    /// row matches.
    /// </summary>
    private void DeletePi(string wiId, ref string delWiIds)
    {
        ClearValuesAndFilter();
        BOTable oWorkItemTbl = SubTable("ES_Workitem");
        oWorkItemTbl.SetFilter("WiId", wiId);

        if (!oWorkItemTbl.GetOne("PiId,RtId,IsFirst,State"))
            ThrowError(oWorkItemTbl.ErrInfo);

        if (oWorkItemTbl.RecordNum == 0)
            ThrowError(string.Format("The workitem '{0}' does not exist", wiId));

        string piId = oWorkItemTbl.GetFldText("PiId");
        string rtId = oWorkItemTbl.GetFldText("RtId");
        bool bIsFirst = oWorkItemTbl.GetFldValue<int>("IsFirst") == (int)CESEnum_wiIsFirst.wiState_IsFirst;
        int state = oWorkItemTbl.GetFldValue<int>("State");

        // For an item that is not the first, it reloads the completed items of the same instance
        // and record type, newest ComDate first.
        if (!bIsFirst)
        {
            oWorkItemTbl.ClearFilter();
            oWorkItemTbl.SetFilter("PiId", piId);
            oWorkItemTbl.SetFilter("RtId", rtId);
            oWorkItemTbl.SetFilter("State", (int)CESEnum_wiState.wiState_Com);
            if (!oWorkItemTbl.GetList(false, "WiId", "ComDate desc"))
                ThrowError(oWorkItemTbl.ErrInfo);

            string wiIdx = oWorkItemTbl.GetFldText("WiId", oWorkItemTbl.RecordNum - 1);
        }
    }

    /// <summary>
    /// Reads one row of the ES_v_WiList view and hands its fields back through the ref parameters;
    /// throws if the read fails or the work item does not exist.
    /// </summary>
    internal void GetWiIdProp_(string wiId, ref string rtId, ref string rcId,ref int wftId,ref string wftName ,ref CESEnum_wiState state,
        ref CESEnum_wiState1 state1, ref string piId, ref int pid)
    {
        BOTable oWorkItemTbl = SubTable("ES_v_WiList");
        oWorkItemTbl.ClearValuesAndFilter();
        oWorkItemTbl.SetFilter("WiId", wiId);
        if (!oWorkItemTbl.GetOne("State,State1,RtId,RcId,TId,TaskName,PId,PiId,IsFirst"))
            ThrowError(oWorkItemTbl.ErrInfo);

        if (oWorkItemTbl.RecordNum == 0)
            ThrowError(string.Format("The workitem '{0}' does not exist", wiId));
        rtId = oWorkItemTbl.GetFldText("RtId");
        rcId = oWorkItemTbl.GetFldText("RcId");
        wftId = oWorkItemTbl.GetFldValue<int>("TId");
        wftName = oWorkItemTbl.GetFldText("TaskName");
        state = (CESEnum_wiState)oWorkItemTbl.GetFldValue<int>("State");
        state1 = (CESEnum_wiState1)oWorkItemTbl.GetFldValue<int>("State1");
        piId = oWorkItemTbl.GetFldText("PiId");
        pid = oWorkItemTbl.GetFldValue<int>("PId");
    }

    public bool GetSchedule(string wiId, ref string stateSpec, ref string startWiId, ref Dictionary<string, string> linkDesc, ref bool showSelf)
    {
        try
        {
            string rtId = "";
            string rcId = "";
            int wftId = 0;
            string wftName = "";
            CESEnum_wiState state = CESEnum_wiState.wiState_Wait;
            CESEnum_wiState1 state1 = CESEnum_wiState1.wiState_Normal;
            string piId = "";
            int pId = 0;
            // These locals only carry the work item's properties out of GetWiIdProp_; their
            // starting values are overwritten.
            GetWiIdProp_(wiId, ref rtId, ref rcId, ref wftId, ref wftName, ref state,
                ref state1, ref piId, ref pId);

            // The current user counts as a self-ACL user of the process when ES_v_WfSelfAclUser
            // has a row for this process id and user id.
            BOTable oBOTbl = SubTable("ES_v_WfSelfAclUser");
            oBOTbl.ClearValuesAndFilter();
            oBOTbl.SetFilter("PId", pId);
            oBOTbl.SetFilter("UserId", m_oConnState.loginInfo.userId);
            if (!oBOTbl.GetOne("UserId"))
                ThrowError(oBOTbl.ErrInfo);
            bool bShare = oBOTbl.RecordNum > 0;


            // The same flag is returned to the caller as showSelf and passed on as bShare to both
            // schedule builders below.
            showSelf = bShare;
            //getstate
            cWorkItemRepo x = new cWorkItemRepo();
            x.Connect(m_oConnState);
            // Fills stateSpec with the schedule XML and startWiId for the whole instance.
            if (!x.GetSchedule(piId, ref stateSpec, ref startWiId, bShare))
                ThrowError(x.ErrInfo);

            // Any dictionary passed in is replaced, so linkDesc always holds only what this call
            // adds.
            linkDesc = new Dictionary<string, string>();

            //生成 未处理的节点Xml
            cWorkflowRepo oWfRepo = new cWorkflowRepo();
            oWfRepo.Connect(st);
            // Tasks not yet reached are added to the XML only when the workflow definition has
            // ShowAll set.
            if (oWfRepo.GetOne(pId, true).ShowAll)
            {
               CreateInCompletedWis(pId,piId, ref stateSpec, ref linkDesc, bShare);
            }

            // Link descriptions stored for actual work items are added after the ones made from
            // workflow links, under keys of the form "PrevWiId:WiId".
            oBOTbl = SubTable("ES_v_WiLinkDesc");
            oBOTbl.ClearValuesAndFilter();
            oBOTbl.SetFilter("PiId", piId);

            if (!oBOTbl.GetList())
                ThrowError(oBOTbl.ErrInfo);
            string lk;
            for (int i = 0; i < oBOTbl.RecordNum; i++)
            {
                lk = string.Format("{0}:{1}", oBOTbl.GetFldText("PrevWiId", i), oBOTbl.GetFldText("WiId", i));
                // The ContainsKey check keeps the first description for a key, so duplicate rows
                // and keys already added by _GetLinkDesc are skipped.
                if (!linkDesc.ContainsKey(lk))
                    linkDesc.Add(lk, oBOTbl.GetFldText("LinkDesc", i));
            }
            return true;
        }
        catch (System.Exception e)
        {
            SetErr("Error in cProcInst.GetSchedule: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }
    /// <summary>
    /// Adds wi elements to stateSpec for tasks after the items still to do. It loads the task
    /// graph, adds the links of transfer and in tasks, fills in link descriptions and task links,
    /// then removes the auxiliary tasks and walks forward from each to-do item.
    /// </summary>
    private void CreateInCompletedWis(int pId, string piId,
        ref string stateSpec, ref Dictionary<string, string> linkDesc, bool showSelfOnly = false)
    {
        cWorkItemRepo oWiRepo = new cWorkItemRepo();
        oWiRepo.Connect(st);

        // The to-do list has the form "tId:wiId,tId:wiId"; when it is empty, stateSpec is returned
        // unchanged.
        string todoWis = oWiRepo.getToDoWi_(piId);
        if (string.IsNullOrEmpty(todoWis))
            return;

        cWfTasks wfTasks = new cWfTasks();
        cWfLinks wfLinks = new cWfLinks();
        cWorkflowRepo oWfRepo = new cWorkflowRepo(); oWfRepo.Connect(st);
        oWfRepo.GetWftasks(ref wfTasks, ref wfLinks, pId);

        #region 把 过程节点变成 任务节点
        // Transfer and in tasks are joined to their TIdNew target first, so the auxiliary task
        // removal below can route around them.
        _RefreshTransTaskAndInTask(ref wfTasks);
        #endregion

        // Link descriptions are taken while the links still refer to the original task ids.
        _GetLinkDesc(ref linkDesc, wfLinks, todoWis);
        _GetWftLink(ref wfTasks, wfLinks);
        // Prev/next lists must be complete before this step, because the real neighbours of a
        // removed task are found by walking those lists.
        _RemoveAutoWis(ref wfTasks);

        XmlDocument xmlDoc = new XmlDocument();
        XmlElement wisState = null;
        XmlElement wi = null;
        // stateSpec must be well-formed XML; LoadXml throws otherwise, and GetSchedule turns that
        // into an error.
        xmlDoc.LoadXml(stateSpec);
        wisState = xmlDoc.DocumentElement;

        string[] todoWiSet = todoWis.Split(',');
        int tId;
        string wiId;
        cWfTask oWfTask;
        string[]? next;
        string dealIds = "";
        for (int i = 0; i < todoWiSet.Length; i++)
        {
            // Example: entry "12:W001" gives task id 12 and work-item id "W001".
            tId = int.Parse(todoWiSet[i].Split(':')[0]);
            wiId = todoWiSet[i].Split(':')[1];
            wi = (XmlElement?)wisState.SelectSingleNode(string.Format("wi[@i='{0}']", wiId));
            // Entries whose element is missing from the XML, or whose task was removed or is
            // unknown, are skipped.
            if (wi != null && wfTasks.ContainsId(tId))
            {
                 oWfTask = wfTasks.ItemById(tId);
                // Items of a MultiFill task are only expanded when their element's type is
                // CompletedWi.
                if (oWfTask.Flag == CESEnum_wftaskCoManner.MultiFill && int.Parse(wi.GetAttribute("type")) != (int)CESEnum_wiType.CompletedWi)
                    continue;

                // nextwi is overwritten with the successor task ids taken from the workflow graph.
                wi.SetAttribute("nextwi", oWfTask.NextTIds);
                wi.SetAttribute("NextCount", oWfTask.NextCount.ToString());
                if (!string.IsNullOrEmpty(oWfTask.NextTIds))
                {
                    next = oWfTask.NextTIds.Split(',');
                    for (int j = 0; j < next.Length; j++)
                    {
                        // Each successor task's PrevTIds is replaced with this element's i value,
                        // so the elements made next point back to the real work item.
                        wfTasks.ItemById(int.Parse(next[j])).PrevTIds = wi.GetAttribute("i");
                    }

                    // dealIds is shared across all to-do items, so a successor task reached from
                    // several items gets only one element.
                    CreateUnCompletedWi(wfTasks, oWfTask.NextTIds, ref wisState, ref dealIds);
                }
            }
        }
        // When only self-visible items are shown, multi-valued nextwi and prevwi lists are cut
        // down to ids that have a wi element in the XML. Example: nextwi "5,7" with only wi i='5'
        // present becomes "5" with NextCount 1.
        if (showSelfOnly)
        {
            string nextwi;
            string prevwi;
            string[] nextSet;
            string[] prevSet;
            string realWis;
            foreach (XmlElement oWi in wisState.SelectNodes("wi[contains(@nextwi,',') or contains(@prevwi,',')]"))
            {
                 nextwi = oWi.GetAttribute("nextwi");
                 prevwi = oWi.GetAttribute("prevwi");
                nextSet = nextwi.Split(',');
                if (nextSet.Length > 1)
                {
                    realWis = "";
                    foreach(string nxItem in nextSet)
                    {
                        if (wisState.SelectSingleNode(string.Format("wi[@i='{0}']", nxItem))!=null)
                            Pubfunc.f_appItemToList(nxItem, ref realWis);
                    }
                    oWi.SetAttribute("nextwi", realWis);
                    oWi.SetAttribute("NextCount", realWis.Split(',').Length.ToString());
                }
                prevSet = prevwi.Split(',');
                if (prevSet.Length > 1)
                {
                    realWis = "";
                    foreach (string nxItem in prevSet)
                    {
                        if (wisState.SelectSingleNode(string.Format("wi[@i='{0}']", nxItem)) != null)
                            Pubfunc.f_appItemToList(nxItem, ref realWis);
                    }
                    oWi.SetAttribute("prevwi", realWis);
                    oWi.SetAttribute("prevCount", realWis.Split(',').Length.ToString());
                }
            }
        }
        // The changed root element is written back to stateSpec as a string.
        stateSpec = wisState.OuterXml;
    }
    /// <summary>
    /// Adds each transfer task's TIdNew to its next list and the task itself to the target's prev
    /// list; in tasks get the same links in the other direction. Example: transfer task 8 with
    /// TIdNew 20 gives 8.NextTIds "20" and 20.PrevTIds "8".
    /// </summary>
    private void _RefreshTransTaskAndInTask(ref cWfTasks tasks)
    {
        if (tasks.Count == 0)
            return;
        cWfTask t1, t2, t3;
        for (int i = 0; i < tasks.Count; i++)
        {
            t1 = tasks[i];
            if (t1.TType == CESEnum_wfTaskType.transTask)
            {
                Pubfunc.f_appItemToList(t1.TIdNew.ToString(), ref t1.NextTIds);
                t3 = tasks.ItemById(t1.TIdNew);
                Pubfunc.f_appItemToList(t1.TId.ToString(), ref t3.PrevTIds);
            }
            else if (t1.TType == CESEnum_wfTaskType.InTask)
            {
                Pubfunc.f_appItemToList(t1.TIdNew.ToString(), ref t1.PrevTIds);
                t2 = tasks.ItemById(t1.TIdNew);
                Pubfunc.f_appItemToList(t1.TId.ToString(), ref t2.NextTIds);
            }
        }
    }
    /// <summary>
    /// Keys each workflow link as "source:target". When the source task has a to-do item, the
    /// source part is that item's work-item id, otherwise it is the task id. Dictionary.Add throws
    /// on a key that is already present.
    /// </summary>
    private void _GetLinkDesc(ref Dictionary<string, string> linkDesc, cWfLinks wfLinks, string todoWis)
    {
        cWfLink oLink;
        string[] todos = todoWis.Split(',');
        Dictionary<int, string> ids = new Dictionary<int, string>();
        int tId;
        string wiId;
        for (int i = 0; i < todos.Length; i++)
        {
            tId = int.Parse(todos[i].Split(':')[0]);
            wiId = todos[i].Split(':')[1];
            // When several to-do items share a task, the first one in the list supplies the
            // work-item id.
            if (!ids.ContainsKey(tId))
                ids.Add(tId, wiId);
        }

        for (int i = 0; i < wfLinks.Count; i++)
        {
            oLink = wfLinks[i];
            if (!ids.ContainsKey(oLink.TId))
                linkDesc.Add(string.Format("{0}:{1}", oLink.TId, oLink.TTId), oLink.LinkDesc);
            else
                linkDesc.Add(string.Format("{0}:{1}", ids[oLink.TId], oLink.TTId), oLink.LinkDesc);
        }
    }
    /// <summary>
    /// Adds the target of each link to its source task's NextTIds and the source to the target's
    /// PrevTIds; links with an end that is not in tasks are ignored.
    /// </summary>
    private void _GetWftLink(ref cWfTasks tasks, cWfLinks links)
    {
        int tId = 0, tTId = 0;
        cWfLink oLink;
        cWfTask oWfTask;

        for (int i = 0; i < links.Count; i++)
        {
            oLink = links[i];
            tId = oLink.TId;
            tTId = oLink.TTId;
            if (tasks.ContainsId(tId) && tasks.ContainsId(tTId))
            {
                oWfTask = tasks.ItemById(tId);
                Pubfunc.f_appItemToList(tTId.ToString(), ref oWfTask.NextTIds);
                oWfTask = tasks.ItemById(tTId);
                Pubfunc.f_appItemToList(tId.ToString(), ref oWfTask.PrevTIds);
            }
        }
    }
    /// <summary>
    /// Removes in, joint, term and transfer tasks from the graph and joins their neighbours
    /// directly. Example: A→J→B with J a joint task: J's real prev is "A" and real next is "B", so
    /// B.PrevTIds "J" becomes "A", A.NextTIds "J" becomes "B", and J is removed.
    /// </summary>
    private void _RemoveAutoWis(ref cWfTasks tasks)
    {
        string prevs = "";
        string nexts = "";
        Dictionary<int, string> prevMaps = new Dictionary<int, string>();
        Dictionary<int, string> nextMaps = new Dictionary<int, string>();
        cWfTask oTask;

        for (int i = 0; i < tasks.Count; i++)
        {
            oTask = tasks[i];
            if (oTask.TType == CESEnum_wfTaskType.InTask ||
                oTask.TType == CESEnum_wfTaskType.JointTask ||
                oTask.TType == CESEnum_wfTaskType.TermTask ||
                oTask.TType == CESEnum_wfTaskType.transTask)
            {
                // The real neighbours of every auxiliary task are computed before any list is
                // rewritten, so each recursive walk still sees the original links.
                prevs = _FindRealPrev(tasks, oTask);
                prevMaps.Add(oTask.TId, prevs);

                nexts= _FindRealNext(tasks, oTask);
                nextMaps.Add(oTask.TId, nexts);
            }
        }

        //reset prev 
        foreach (int key in prevMaps.Keys)
        {
            foreach (cWfTask t in tasks)
            {
                // Every task that lists the removed id gets that id swapped for the removed task's
                // real predecessors.
                if (Pubfunc.f_itemExists(key.ToString(), t.PrevTIds))
                {
                    Pubfunc.f_removeItemFromList(key.ToString(), ref t.PrevTIds);
                    Pubfunc.f_mergeSet(prevMaps[key], ref t.PrevTIds);
                }
            }
        }
        //reset next
        foreach (int key in nextMaps.Keys)
        {
            foreach (cWfTask t in tasks)
            {
                if (Pubfunc.f_itemExists(key.ToString(), t.NextTIds))
                {
                    Pubfunc.f_removeItemFromList(key.ToString(), ref t.NextTIds);
                    Pubfunc.f_mergeSet(nextMaps[key], ref t.NextTIds);
                }
            }
        }

        //remove
        foreach (int key in prevMaps.Keys)
        {
            // Tasks are removed only after both rewrite passes, because those passes still look
            // them up through the maps.
            tasks.RemoveById(key);
        }
    }
    /// <summary>
    /// Collects the nearest predecessors that are not auxiliary tasks, recursing through auxiliary
    /// ones; ids not found in tasks are dropped.
    /// </summary>
    private string _FindRealPrev(cWfTasks tasks, cWfTask task)
    {
        string prevTasks = "";
        if (string.IsNullOrEmpty(task.PrevTIds))
            return "";

        int tId;
        cWfTask t;
        foreach (string s in task.PrevTIds.Split(','))
        {
            tId = int.Parse(s);
             if (tasks.ContainsId(tId))
            {
                t = tasks.ItemById(tId);
                if(t.TType != CESEnum_wfTaskType.InTask &&
                   t.TType != CESEnum_wfTaskType.JointTask &&
                   t.TType != CESEnum_wfTaskType.TermTask &&
                   t.TType != CESEnum_wfTaskType.transTask )
                {
                    Pubfunc.f_appItemToList(t.TId.ToString(), ref prevTasks);
                }
                else
                {
                    Pubfunc.f_mergeSet(_FindRealPrev(tasks, t), ref prevTasks);
                }
            }
        }
        return prevTasks;
    }
    /// <summary>
    /// Mirror of _FindRealPrev that follows NextTIds to the nearest successors that are not
    /// auxiliary tasks.
    /// </summary>
    private string _FindRealNext(cWfTasks tasks, cWfTask task)
    {
        string nextTasks="";
        if (string.IsNullOrEmpty(task.NextTIds))
            return "";
        cWfTask t;
        int tId;

        foreach (string s in task.NextTIds.Split(','))
        {
            tId = int.Parse(s);
            if (tasks.ContainsId(tId))
            {
                t = tasks.ItemById(tId);
                if (t.TType != CESEnum_wfTaskType.InTask &&
                   t.TType != CESEnum_wfTaskType.JointTask &&
                   t.TType != CESEnum_wfTaskType.TermTask &&
                   t.TType != CESEnum_wfTaskType.transTask)
                {
                        Pubfunc.f_appItemToList(t.TId.ToString(), ref nextTasks);
                }
                else
                {
                    Pubfunc.f_mergeSet(_FindRealNext(tasks, t), ref nextTasks);
                }
            }
        }
        return nextTasks;
    }
    /// <summary>
    /// Depth-first, appends one wi element per successor task not yet in dealTIds, then recurses
    /// into that task's own successors.
    /// </summary>
    private void CreateUnCompletedWi(cWfTasks tasks, string nextTids, ref XmlElement wis, ref string dealTIds)
    {
        if (string.IsNullOrEmpty(nextTids))
            return;

        string[] todoWiSet = nextTids.Split(',');
        int tId;
        cWfTask t;
        XmlElement item = null;
        // n is the child count on entry, so Count continues from it. Example: n = 4 and i = 1 give
        // Count "6".
        int n = wis.ChildNodes.Count;
        Dictionary<string, int> todos = new Dictionary<string, int>();
        for (int i = 0; i < todoWiSet.Length; i++)
        {
            tId = int.Parse(todoWiSet[i]);
            if (tasks.ContainsId(tId) && !Pubfunc.f_itemExists(tId.ToString(), dealTIds))
            {
                t = tasks.ItemById(tId);
                item = wis.OwnerDocument.CreateElement("wi");
                wis.AppendChild(item);
                item.SetAttribute("Count", (n + i +1).ToString());
                todos.Add(t.TId.ToString(), i + 1);
                item.SetAttribute("show", "1");
                item.SetAttribute("name", t.TName);
                item.SetAttribute("rtId", t.RtId);
                item.SetAttribute("state", t.TDesc);
                item.SetAttribute("type", ((int)t.TType).ToString());

                item.SetAttribute("comname", "");
                item.SetAttribute("comdate", "");
                item.SetAttribute("desc", t.TDesc);
                // For these elements the i attribute holds a task id, while elements from the
                // schedule hold work-item ids.
                item.SetAttribute("i", t.TId.ToString());
                item.SetAttribute("s", "0");//0 已完成，1 正在删除 2 已删除
                item.SetAttribute("fg", ((int)t.Flag).ToString());
                item.SetAttribute("s1", "0");
                item.SetAttribute("rtn", ""); //Rtn 打回到当前节点的个数
                item.SetAttribute("touser", "");
                item.SetAttribute("prevwi", t.PrevTIds);
                item.SetAttribute("nextwi", t.NextTIds);
                item.SetAttribute("NextCount", t.NextCount.ToString());
                item.SetAttribute("prevCount", t.PrevCount.ToString());
                item.SetAttribute("prevwiCount", ""); //可能是多次进入到此节点
                // The task is marked before recursing, so a loop in the task graph cannot bring
                // the walk back to it.
                Pubfunc.f_appItemToList(tId.ToString(), ref dealTIds);
                CreateUnCompletedWi(tasks, t.NextTIds, ref wis, ref dealTIds);
            }
        }
    }


    /// <summary>
    /// Checks whether wiId can be undone. When the caller passes an empty or null set, the set is
    /// created and filled with the item's next steps, and it is handed back for reuse.
    /// </summary>
    internal bool CanUndo_(string wiId,ref cWorkItems wiSet)
    {
        if (wiSet == null)
            wiSet = new cWorkItems();

        if (wiSet.Count == 0)
            m_oWiRepo._GetNextSteps(wiId, ref wiSet);

        foreach(cWorkItem wi in wiSet)
        {
            // The item being undone is checked only when it is saved or open. Every other item
            // that is not a bridge must have CanUndo_, and the first that fails sets error 35544.
            if(wi.WiId ==wiId && !(wi.State1 == CESEnum_wiState1.wiState_Save || wi.State == CESEnum_wiState.wiState_Open))
                continue;
            else if(!wi.IsBridge && !wi.CanUndo_ )
            {
                SetErr(35544);
                return false;                
            }
        }
        return true;
    }
    /// <summary>
    /// 只需要检查 前后节点是否已经处理 ,只需要检查 传递类型节点
    /// </summary>
    /// <param name="wiId"></param>
    /// <returns></returns>

    internal bool NextStepsHasCom(string wiId)
    {
        // Returns true as soon as an item other than wiId that is not a bridge is completed or
        // saved; with no such item it returns false.
        cWorkItems wiSet = new cWorkItems();
        m_oWiRepo._GetNextSteps(wiId, ref wiSet);

        foreach (cWorkItem wi in wiSet)
        {
            if (wi.WiId == wiId || wi.IsBridge)
                continue;
            if(wi.State ==  CESEnum_wiState.wiState_Com)
                return true;
            if (wi.State1 == CESEnum_wiState1.wiState_Save)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Recursively deletes a work item after its successors, collecting deleted work-item ids and
    /// record ids. Joint items are reverted instead of deleted.
    /// </summary>
    private void _DeleteWi(string wiId, ref cWorkItems wiSet, ref string delWiIds, ref string delRcIds)
    {
        // An item already in delWiIds is skipped, so shared successors are handled once.
        if (Pubfunc.f_itemExists(wiId, delWiIds))
            return;

        cWorkItem curWi = wiSet.Item(wiId);
        string jointWis = "";
        string[] nxItemSet=null;
        cWorkItem oWi = null;
        // Successors are deleted first, so the deepest items in the chain go before their
        // predecessors.
        if (!string.IsNullOrEmpty(curWi.NextWiIds))
        {
            nxItemSet = curWi.NextWiIds.Split(',');
            for (int i = 0; i < nxItemSet.Length; i++)
            {
                oWi = wiSet.Item(nxItemSet[i]);

                // Joint successors are kept in a list so they can be reverted after this item is
                // gone.
                if (oWi.IsJoint)
                    Pubfunc.f_appItemToList(oWi.WiId, ref jointWis);

                _DeleteWi(oWi.WiId, ref wiSet, ref delWiIds, ref delRcIds);

                // A parallel successor that works on a different record also has that record's
                // data and row deleted.
                if (oWi.WiType == CESEnum_wiType.ParallelWi && oWi.RcId != curWi.RcId)
                {
                    _DealData_DeleteRc(oWi.RtId, oWi.RcId);
                    m_oRcRepo.Delete_(oWi.RcId);
                    Pubfunc.f_appItemToList(oWi.RcId, ref delRcIds);
                }
            }
        }
        else if (curWi.IfReadOnly && curWi.State == CESEnum_wiState.wiState_Com)
        {
            // A completed read-only item with no successors goes back to Wait instead of being
            // deleted.
            curWi.State = CESEnum_wiState.wiState_Wait;
        }
        // Joint items are reverted, not deleted, and completed read-only predecessors are set back
        // to Wait before returning.
        if (curWi.IsJoint)
        {
            m_oWiRepo.UndoJointWi_(curWi);

            foreach (cWorkItem wf in wiSet)
            {
                if (!wf.IsBridge && wf.IfReadOnly && Pubfunc.f_itemExists(wiId, wf.NextWiIds) && wf.State == CESEnum_wiState.wiState_Com)
                {
                    wf.State = CESEnum_wiState.wiState_Wait;
                }
            }

            return;
        }
        //可以进行删除的 这个功能不开放普通用户
        string msg = "";
        // _CanDelete fills msg with the reason, which is then thrown.
        if (!_CanDelete(curWi, wiSet, ref msg))
            ThrowError(msg);

        if (!m_oWiRepo.DeleleWi_(curWi, ref delWiIds))
            ThrowError(m_oWiRepo.ErrInfo);

        _DealData_DeleteWi(curWi.RtId, curWi.WiId);


        if (!string.IsNullOrEmpty(jointWis))
        {
            //处理 joint 节点
            nxItemSet= jointWis.Split(',');
            for (int i = 0; i < nxItemSet.Length; i++)
            {
                oWi = wiSet.Item(nxItemSet[i]);
                // This item is taken out of each joint's PrevWiIds before the joint is reverted.
                Pubfunc.f_removeItemFromList(wiId, ref oWi.PrevWiIds);
                m_oWiRepo.UndoJointWi_(oWi);
            }
        }

        //处理直接转换成只读状态的节点
        foreach (cWorkItem wf in wiSet)
        {
            // The condition reduces to bridge or read-only items; those listing this item as a
            // successor and completed are set back to Wait.
            if (wf.IsBridge || ( !wf.IsBridge && wf.IfReadOnly) )
            {
                if (Pubfunc.f_itemExists(wiId, wf.NextWiIds) && wf.State == CESEnum_wiState.wiState_Com)
                {
                    wf.State = CESEnum_wiState.wiState_Wait;
                }
            }
        }

        // A first item also takes its record: the record data and the record row are deleted.
        if (curWi.First > 0)
        {
            _DealData_DeleteWi(curWi.RtId, curWi.WiId);
            _DealData_DeleteRc(curWi.RtId, curWi.RcId);
            m_oRcRepo.Delete_(curWi.RcId);
            Pubfunc.f_appItemToList(curWi.RcId, ref delRcIds);
        }
        // Removing the id from the set and from every NextWiIds list stops later passes from
        // reaching this item again.
        wiSet.Remove(wiId);

        foreach(cWorkItem w in wiSet)
        { 
            Pubfunc.f_removeItemFromList(wiId, ref w.NextWiIds);
        }
    }

    /// <summary>
    /// Decides whether one item may be deleted and, if not, returns the reason in msg.
    /// </summary>
    private bool _CanDelete(cWorkItem wi, cWorkItems wiSet, ref string msg)
    {
        //处理 联系中继任务 
        if (wi.IsJoint)
        {
            // A joint item can be deleted unless a predecessor still in wiSet has a state below
            // Com.
            if (string.IsNullOrEmpty(wi.PrevWiIds))
                return true;

            string[] pwSet = wi.PrevWiIds.Split(',');
            cWorkItem oWi = null;
            for (int i = 0; i < pwSet.Length; i++)
            {
                if (wiSet.ContainsKey(pwSet[i]))
                {
                    oWi = wiSet.Item(pwSet[i]);
                    if (oWi.State < CESEnum_wiState.wiState_Com)
                    {
                        msg = $"中继项 {wi.Desc}({wi.WiId}) 有未完成的子项 {oWi.Desc}({oWi.WiId})，不能删除";
                        return false;
                    }
                }
            }
            return true;
        }

        // Read-only items, waiting items that are not saved, completed transfer items and items in
        // state No can be deleted; all others are refused.
        if (wi.IfReadOnly)
            return true;
        //可以进行删除的 这个功能不开放普通用户
        if (wi.State == CESEnum_wiState.wiState_Wait && wi.State1 != CESEnum_wiState1.wiState_Save)
            return true;

        if (wi.WiType == CESEnum_wiType.TransWi && wi.State == CESEnum_wiState.wiState_Com)
            return true;

        if (wi.State == CESEnum_wiState.wiState_No)
            return true;

        msg = $"节点 {wi.WiId}({wi.Desc}) 的状态决定其不可被删除, {wi.State},{wi.State1}";
        return false;
    }


    /// <summary>
    /// Undoes one work item. It deletes its direct successors, reverts multi-fill items of the
    /// instance, adjusts record data, reverts the item, re-evaluates joint items and the record
    /// state, clears start or step data, and resets the case row. Returns false with the error set
    /// if any step throws.
    /// </summary>
    internal bool UndoWorkItem_(cWorkItem x, ref cWorkItems wiSet, ref string delWiIds, ref string delRcIds, bool triggerByRtn = false)
    {
        try
        {
            List<string> oList = new List<string>();

            // Direct successors are the items whose PrevWiIds contains x's id.
            foreach (cWorkItem wi in wiSet)
            {
                if (Pubfunc.f_itemExists(x.WiId, wi.PrevWiIds))
                    oList.Add(wi.WiId);
            }

            string jointWis = ""; //有节点并行汇合的WiId
            cWorkItem wiItem = null;

            foreach (string wiId in oList)
            {
                wiItem = wiSet.Item(wiId);
                if (wiItem.IsJoint)
                    Pubfunc.f_appItemToList(wiItem.WiId, ref jointWis);

                _DeleteWi(wiId, ref wiSet, ref delWiIds, ref delRcIds);

                // A parallel successor on a record other than x's also has that record deleted.
                if (wiItem.WiType == CESEnum_wiType.ParallelWi && wiItem.RcId != x.RcId)
                {
                    _DealData_DeleteRc(wiItem.RtId, wiItem.RcId);
                    m_oRcRepo.Delete_(wiItem.RcId);
                    Pubfunc.f_appItemToList(wiItem.RcId, ref delRcIds);
                }
            }

            //撤消m_bIsMuiltiFill
            m_oWiRepo.UndoMultiFillVWi_(x.PiId);

            //Ur累加器字段修改
            if (x.First == 0)
                DealData_Wi2Rc_(x);

            //撤回Wait或者Done状态
            m_oWiRepo.UndoWi_(x, ref wiSet, triggerByRtn);

            // Joints reached from x lose x as a predecessor and are reverted, after x itself has
            // been reverted.
            if (!string.IsNullOrEmpty(jointWis))
            {
                //处理 joint 节点
                string[] jointSet = jointWis.Split(',');
                for (int i = 0; i < jointSet.Length; i++)
                {
                    wiItem = wiSet.Item(jointSet[i]);
                    Pubfunc.f_removeItemFromList(x.WiId,ref wiItem.PrevWiIds);
                    m_oWiRepo.UndoJointWi_(wiItem);
                }
            }

            //DEL ES_WiTodo
            _RefreshRcState(x.RcId, x.WiId);

            // Undoing a first item clears the record data created from it and its task's fields;
            // other items update record data and delete only the item's own data.
            if (x.First != 0)  //撤回起始节点
            {
                _DealData_DeleteRc(x.RtId, "", x.WiId);
                _DealData_UndoClearFlds(x.RtId, x.TId, x.WiId);
            }
            else
            {
                DealData_Wi2Rc_UpdWiId_(x);
                _DealData_DeleteWi(x.RtId, x.WiId);
            }

            // Any case row of this instance with a nonzero state is reset to 0. Single quotes in
            // piId are doubled and null becomes empty, so "a'b" is embedded as 'a''b'.
            string sql = $"update ES_WfCase set State=0 where State!=0 and piId = '{(x.PiId ?? "").Replace("'", "''")}'";
            m_oDba.ExecSql(ref sql, null, "");

            return true;
        }
        catch (System.Exception e)
        {
            SetErr("Error in cProcInst.UndoWorkitem: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }
}
