/*
 * Models one workflow definition as an in-memory graph: tasks are the nodes, links join tasks by
 * name, and an optional graphic XML element holds the diagram. Edit methods add, replace, redirect
 * and delete tasks and links by shape or task name. The validation methods (CheckWF, CheckCycle,
 * CheckCycleJoint, CheckTaskExists_) walk the links as a directed graph with explicit stacks, skip
 * tasks flagged IfDel, and turn raised errors into SetErr calls plus a false result. One
 * XmlDocument serves both for parsing the graphic and for building the serialized output in ToXml,
 * so the graphic element and the output elements belong to the same document.
 */
using System;
using System.Xml;
using System.Collections.Generic;

/// <summary>
/// 工作流定义对象，是对WORKFLOWS表及其对应的关联表的记录的对象化
/// </summary>
public class cWorkflow : BOItem
{
    /// <summary>
    /// Shared document: the Graphic setter reloads it on each non-empty assignment, and ToXml
    /// creates its output elements from it.
    /// </summary>
    private XmlDocument m_oXml = new XmlDocument();
    private cWfTasks m_oWfts = new cWfTasks();
    private cWfLinks m_oLinks = new cWfLinks();
    /// <summary>
    /// 工作流图形模型
    /// </summary>
    private XmlElement m_oGraphic = null;
    private cWfSelfAcl m_oSelfAcl = new cWfSelfAcl();
    public bool ShowSelf;
    public string PName = "";
    public string PDesc = "";
    public string RtId = "";
    /// <summary>
    /// 工作流的图形模型 图元定义
    /// </summary>
    public string Graphic
    {
        get
        {
            if (m_oGraphic != null)
            {
                return m_oGraphic.OuterXml;
            }
            return "";
        }
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                m_oGraphic = null;
            }
            else
            {
                // LoadXml replaces the whole content of the shared document, so any earlier
                // graphic root it held is discarded.
                m_oXml.LoadXml(value);
                XmlElement xmlNode = m_oXml.DocumentElement;
                // A value whose root is already named "graphic" is kept as is.
                if (xmlNode.Name == "graphic")
                {
                    m_oGraphic = m_oXml.DocumentElement; return;
                }
                // SelectSingleNode("graphic") only matches a direct child of the root; if none
                // exists, m_oGraphic keeps whatever reference it had before.
                XmlNode tmpXmlNode = xmlNode.SelectSingleNode("graphic");
                if (tmpXmlNode != null)
                {
                    // The child is reloaded as the document root so that m_oGraphic is always the
                    // DocumentElement of m_oXml.
                    m_oXml.LoadXml(tmpXmlNode.OuterXml);
                    m_oGraphic = m_oXml.DocumentElement;
                }
                
            }
        }
    }
    public bool Enable = true;

    /// <summary>
    /// 工作流定义对象唯一标识
    /// </summary>
    public int PId { get; internal set; }
    /// <summary>
    /// 记录是否已经存盘过
    /// </summary>
    public int PId_0 { get; internal set; }
    /// <summary>
    /// 工作流相关的任务
    /// </summary>
    public cWfTasks Tasks
    {
        get
        {
            return m_oWfts;
        }
    } 
    /// <summary>
    /// 工作流相关的Task的总数
    /// </summary>
    public int TaskCount
    {
        get
        {
            return m_oWfts.Count;
        }
    } 
    /// <summary>
    /// 任务环节的真实计数
    /// </summary>
    public int RealTaskCount
    {
        get { return m_oWfts.RealCount; }
    }
    /// <summary>
    /// 是否轨迹记录存放
    /// </summary>
    public bool ShowAll { get; set; }
    /// <summary>
    /// 工作流任务的连接
    /// </summary>
    public cWfLinks Links
    {
        get
        {
            return m_oLinks;
        }
    }
    /// <summary>
    /// 工作流级别的ACL
    /// </summary>
    public cWfSelfAcl SelfAcl
    {
        get { return m_oSelfAcl; }
        set { m_oSelfAcl = value; }
    }

    /// <summary>
    /// 触发AfterSave来改变状态
    /// </summary>
    internal override void AfterSave_()
    {
        // Marks the record as persisted: copying each current ID into its _0 counterpart records
        // that the saved IDs now match.
        ExistsInDB = true;
        this.PId_0 = PId;
        cWfTask item;
        for (int i = 0; i < m_oWfts.Count; i++)
        {
            item = m_oWfts.Item(i);
            // Tasks flagged IfDel keep their old TId_0.
            if (!item.IfDel)
                item.TId_0 = item.TId;

        }
        for (int i = 0; i < m_oLinks.Count; i++)
        {
            cWfLink item1 = m_oLinks.Item(i);
            item1.RouteId_0 = item1.RouteId;
        }
    }
    /// <summary>
    /// 删除路由条件
    /// </summary>
    /// <param name="shapeNames"></param>
    /// <returns></returns>
    public bool DeleteRouteExp(string shapeNames)
    {
        // An empty list is treated as nothing to clear and still reports success.
        if(string.IsNullOrEmpty(shapeNames)) return true;
        // Shape names come comma separated, e.g. "r1,r3"; names with no matching link are ignored,
        // and a matching link loses both its expression texts and its HasExp flag.
        string[] sn = shapeNames.Split(',');
        foreach(string shapeName in sn)
        {
            if(this.Links.ContainsKey(shapeName))
            {
                cWfLink r = this.Links.Item(shapeName);
                r.ExpDesc = "";
                r.ExpSpec = "";
                r.HasExp = false;
            }
        }
        return true;
    }
    /// <summary>
    /// 根据图元名称删除连接线
    /// </summary>
    /// <param name="shapeName"></param>
    /// <returns></returns>
    public bool DeleteRoute(string shapeName)
    {
        if(!this.Links.ContainsKey(shapeName)) return true;
        else 
        {
            cWfLink r = this.Links.Item(shapeName);
            // Links with Exist set are handed to AddDelRoute before removal from the collection;
            // other links are simply dropped.
            if(r.Exist) 
            {
                this.Links.AddDelRoute(r);
            }
            Links.Remove(shapeName);
            return true;
        }
    }
    /// <summary>
    /// 根据图元名称删除任务点
    /// </summary>
    /// <param name="taskName"></param>
    /// <returns></returns>
    public bool DeleteTask(string taskName)
    {
        Tasks.Remove(taskName);
        return true;
    }
    /// <summary>
    /// 根据图元名称查询任务点
    /// </summary>
    /// <param name="shapeName"></param>
    /// <returns></returns>
    public cWfTask FindTask(string shapeName)
    {
        cWfTask t = null;
        // Linear scan that returns the first non-deleted task with this shape name, or null.
        foreach(cWfTask t0 in this.Tasks)
        {
            if(!t0.IfDel && t0.ShapeName == shapeName)
            {
                t = t0;
                break;
            }
        }
        return t;
    }
    /// <summary>
    /// 根据工作任务节点的pid_0查询任务
    /// </summary>
    /// <param name="tid"></param>
    /// <returns></returns>
    public cWfTask FindTask(int tid)
    {
        cWfTask t = null;
        // Looks up by numeric task ID and returns null when the ID is absent.
        if(this.Tasks.ContainsId(tid))
          t = this.Tasks.ItemById(tid);
        return t;
    }
    /// <summary>
    /// 根据图元查询工作流连接线任务
    /// </summary>
    /// <param name="shapeName"></param>
    /// <returns></returns>
    public cWfLink FindRoute(string shapeName)
    {
        cWfLink r = null;
        if(this.Links.ContainsKey(shapeName))
            r = this.Links.Item(shapeName);
        return r;
    }
    /// <summary>
    /// 添加工作流连接线对象
    /// </summary>
    /// <param name="r"></param>
    public void AddRoute(cWfLink r)
    {
        this.Links.Add(r);
    }
    /// <summary>
    /// 添加工作任务节点
    /// </summary>
    /// <param name="t"></param>
    public void AddTask(cWfTask t)
    {
        this.Tasks.Add(t);
    }
    /// <summary>
    /// 替换工作流连接线对象newR替换shapeName的对象
    /// </summary>
    /// <param name="shapeName"></param>
    /// <param name="newR"></param>
    public void ReplaceRoute(string shapeName, cWfLink newR)
    {
        this.Links.Remove(shapeName);
        this.Links.Add(newR);
    }
    /// <summary>
    /// 重新定向 更改连接线的from，to
    /// </summary>
    /// <param name="shapeName"></param>
    /// <param name="fromTaskName"></param>
    /// <param name="toTaskName"></param>
    public void RedirectRoute(string shapeName, string fromTaskName, string toTaskName)
    {
        cWfLink r = FindRoute(shapeName);
        if(r == null) return;
        r.FromTaskName = fromTaskName;
        r.ToTaskName = toTaskName;
    }
    /// <summary>
    /// 替换工作任务节点
    /// </summary>
    /// <param name="oldTaskName"></param>
    /// <param name="newT"></param>
    public void ReplaceTask(string oldTaskName, cWfTask newT)
    {
        string newTaskName = newT.TName;
        // Links refer to tasks by TName, so every link end that used the old name is rewritten
        // before the task itself is swapped.
        if(oldTaskName != newTaskName) // 任务名称变化了，要将连接线上的from/to更改
        {
            cWfLink r = null;
            for(int i = 0; i < this.Links.Count; i++)
            {
                r = this.Links.Item(i);  
                if(r.FromTaskName == oldTaskName) r.FromTaskName = newTaskName;
                if(r.ToTaskName == oldTaskName) r.ToTaskName = newTaskName;
            }
        }
        this.Tasks.Remove(oldTaskName);
        this.Tasks.Add(newT);
    }
    /// <summary>
    /// 获取工作流任务点的最大序列号
    /// </summary>
    /// <returns></returns>
    public int GetInNo()
    {
        int maxNo = 0; int curNo = 0;
        foreach(cWfTask wft in this.Tasks)
        {
            if(wft.IfDel) continue;
            // Only task names that parse as integers count; e.g. names "1", "3" and "A" give 3,
            // and a workflow with no numeric names gives 0.
            if(int.TryParse(wft.TName, out curNo))
            {
                if(curNo > maxNo) maxNo = curNo;   
            }
        }
        return maxNo;
    }
    /// <summary>
    /// 获取其他的工作流任务的都只
    /// </summary>
    /// <param name="shapeName"></param>
    /// <returns></returns>
    public string GetTNames(string shapeName)
    {
        string tn = "";
        foreach(cWfTask wft in this.Tasks)
        {
            if(wft.IfDel || wft.ShapeName == shapeName) continue;
            // Collects the names of every live task except the one drawn by shapeName, e.g. to
            // offer the other task names for a choice or a clash check.
            Pubfunc.f_appItemToList(wft.TName, ref tn);
        }
        return tn;
    }
    /// <summary>
    /// 检查指定环节是否是退回环节
    /// </summary>
    /// <param name="shapeName"></param>
    /// <returns></returns>
    public bool ReadOnlyTask(string shapeName)
    {
        cWfTask wft = this.FindTask(shapeName);
        if(wft == null) return false;
        return wft.IfReadOnly;
    }

    /// <summary>
    /// 检查工作流定义的合法性
    /// </summary>
    /// <returns></returns>
    public bool CheckWF()
    {
        try
        {
            // An empty workflow is valid, and a one-task workflow is valid only if that task is
            // the start task.
            if(this.RealTaskCount == 0) return true;
            if(this.RealTaskCount == 1)
            {
                foreach(cWfTask wft in this.Tasks)
                {
                    if(!wft.IfDel && wft.TType != CESEnum_wfTaskType.startTask)
                        ThrowError(33708);
                }
                return true;
            }
            
            // fromTasks and toTasks hold, by TName, the tasks seen as source or as target of a
            // valid link; they drive the dangling-task checks after the loop.
            Dictionary<string, cWfTask> fromTasks  = new Dictionary<string, cWfTask>();
            Dictionary<string, cWfTask> toTasks    = new Dictionary<string, cWfTask>();
            Dictionary<string, cWfLink> badRoutes  = new Dictionary<string, cWfLink>();
            string existNames = "";
            cWfTask fromTask = null; cWfTask toTask = null;
            // Counts incoming valid links per joint task; a joint fed by only one link is rejected
            // after the loop.
            Dictionary<string, int> jointTasks = new Dictionary<string, int>();
            int ejVal;
            foreach (cWfLink route in this.Links)
            {
                // Links whose either end is missing or deleted are set aside and skip all the link
                // rules below.
                if(!this._checkLineValid(route, ref fromTask, ref toTask))
                {
                    badRoutes.Add(route.ShapeName, route);
                    continue;
                }
                // Transfer and terminal tasks may not be the source of a link.
                if(fromTask.TType == CESEnum_wfTaskType.transTask)
                    ThrowError(33733, fromTask.TName);

                if(fromTask.TType == CESEnum_wfTaskType.TermTask)
                    ThrowError(33734, fromTask.TName);

                // A sub-process entry task may only lead into a joint task.
                if(fromTask.TType == CESEnum_wfTaskType.InTask 
                    && toTask.TType != CESEnum_wfTaskType.JointTask)
                    ThrowError(33703);

                // A parallel task must reach some joint task going forward; existNames gathers the
                // cross-process task references that the search records.
                if(fromTask.Flag == CESEnum_wftaskCoManner.parallel 
                    && !this.CheckTaskExists_(fromTask.ShapeName, false, ref existNames, CESEnum_wfTaskType.JointTask))
                    ThrowError(33704, fromTask.TName);

                // Going backward from a joint task there must be a parallel-flag task; the search
                // starts at the joint itself.
                if(toTask.TType == CESEnum_wfTaskType.JointTask && !this.CheckTaskExists_(toTask.ShapeName, true, ref existNames, CESEnum_wfTaskType.unknown, CESEnum_wftaskCoManner.parallel))
                    ThrowError(33712, toTask.TName);
                
                // Each link into a joint adds one, so two links from the same source count as two.
                if(toTask.TType == CESEnum_wfTaskType.JointTask)
                {
                    if(!jointTasks.ContainsKey(toTask.TName)) jointTasks.Add(toTask.TName, 0);
                    ejVal = jointTasks[toTask.TName];
                    jointTasks[toTask.TName] = ejVal + 1;
                }
                    
                // A source that commits automatically, by data or in batch cannot lead to a task
                // whose handler is assigned by hand, except the start or terminal task; the error
                // names which of the three kinds it is.
                if(((fromTask.CommitByData || fromTask.DLType.AutoCommit || fromTask.CanBatchDealWi))
                 && toTask.TType != CESEnum_wfTaskType.TermTask
                 && (toTask.Auth.AuthType == CESEnum_wfAuthType.Assign || toTask.Auth.AuthType == CESEnum_wfAuthType.AssignInAuthScopes))
                {
                    if(toTask.TType != CESEnum_wfTaskType.startTask)
                        ThrowError(33728, fromTask.TName, fromTask.DLType.AutoCommit ? GetErrMsg(33729) : fromTask.CommitByData ? GetErrMsg(33730) : GetErrMsg(33735),toTask.TName);

                }
                // The same rule for joint and MultiFill sources, which may lead to start or
                // terminal tasks but not to an assigned-handler task.
                if(fromTask.TType == CESEnum_wfTaskType.JointTask || fromTask.Flag == CESEnum_wftaskCoManner.MultiFill)
                if(toTask.TType != CESEnum_wfTaskType.startTask && toTask.TType != CESEnum_wfTaskType.TermTask
                 && (toTask.Auth.AuthType == CESEnum_wfAuthType.Assign || toTask.Auth.AuthType == CESEnum_wfAuthType.AssignInAuthScopes))
                    ThrowError(33705, fromTask.TName, fromTask.TType == CESEnum_wfTaskType.JointTask ? GetErrMsg(33715) : GetErrMsg(33727),toTask.TName);
                
                if(!fromTasks.ContainsKey(fromTask.TName))
                        fromTasks.Add(fromTask.TName, fromTask);
                if(!toTasks.ContainsKey(toTask.TName))
                    toTasks.Add(toTask.TName, toTask);
            }

            string badTasks = "";
            int starts = 0; string startNames = "";
            // Second pass over live tasks: count start tasks and collect tasks that appear on no
            // valid link at all.
            foreach (cWfTask t in this.Tasks)
            {
                if (!t.IfDel)
                {
                    if (t.TType == CESEnum_wfTaskType.startTask)
                    {
                        starts++;
                        Pubfunc.f_appItemToList(t.TName, ref startNames);
                    }
                    // A task that is neither a source nor a target of a valid link is isolated and
                    // listed in the 33706 error.
                    if (!fromTasks.ContainsKey(t.TName) && !toTasks.ContainsKey(t.TName))
                        Pubfunc.f_appItemToList(t.TName, ref badTasks);
                        
                }
            }
            if (!string.IsNullOrEmpty(badTasks))
                ThrowError(33706, badTasks);
            // Exactly one start task is required; with more than one, the error reports the count
            // and their names.
            if (starts == 0) ThrowError(33708);
            if (starts > 1) ThrowError(33709, starts.ToString(), startNames);
            // Tasks with outgoing but no incoming links cannot be a joint, a transfer or a
            // read-only task, since those need a predecessor.
            foreach (cWfTask t in fromTasks.Values)
            {
                if (!toTasks.ContainsKey(t.TName))
                {
                    if (t.TType == CESEnum_wfTaskType.JointTask)
                        ThrowError(33714, t.TName, GetErrMsg(33715));
                    if (t.TType == CESEnum_wfTaskType.transTask)
                        ThrowError(33714, t.TName, GetErrMsg(33716));
                    if (t.IfReadOnly)
                        ThrowError(33714, t.TName, GetErrMsg(33726));
                        
                }
            }
            // Tasks with incoming but no outgoing links cannot be a joint or a sub-process entry
            // task, since those must lead on.
            foreach (cWfTask t in toTasks.Values)
            {
                if (!fromTasks.ContainsKey(t.TName))
                {
                    if (t.TType == CESEnum_wfTaskType.JointTask || t.TType == CESEnum_wfTaskType.InTask)
                        ThrowError(33710, t.TName);
                }
            }
            // A joint fed by a single link joins nothing, so a count of exactly 1 is rejected.
            foreach (string jointName in jointTasks.Keys)
            {
                ejVal = jointTasks[jointName];
                if (ejVal == 1)
                    ThrowError(33713, jointName);
            }
                
            return true;
        }
        catch (ESCustomedException eex)
        {
            SetErr(eex.Message, eex.errNumber, CESEnum_ErrType.Customed);
            return false;
        }
        catch (Exception ex)
        {
            SetErr(ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }
    /// <summary>
    /// Resolves both ends of a link to live tasks; fromT may already be updated when the check
    /// fails on the target end.
    /// </summary>
    private bool _checkLineValid(cWfLink l, ref cWfTask fromT, ref cWfTask toT)
    {
        if(!this.Tasks.ContainsKey(l.FromTaskName)) return false;
        fromT = this.Tasks.Item(l.FromTaskName);
        if(fromT.IfDel) return false;
        if (!this.Tasks.ContainsKey(l.ToTaskName)) return false;
        toT = this.Tasks.Item(l.ToTaskName);
        if (toT.IfDel) return false;
        return true;
    }
    /// <summary>
    /// 检查是否存在汇合任务连接
    /// </summary>
    /// <param name="shapeName"></param>
    /// <returns></returns>
    public bool CheckExistJoint(string shapeName)
    {
        bool exist = false;
        cWfTask startT = this.FindTask(shapeName);
        if(startT == null) return false;
        foreach(cWfLink l in this.Links)
        {
            // Only links leaving the given task are looked at, and the method stops at the first
            // one whose target is a joint task.
            if(l.FromTaskName != startT.TName) continue;
            if(this.Tasks.ContainsKey(l.ToTaskName) 
                && this.Tasks.Item(l.ToTaskName).TType == CESEnum_wfTaskType.JointTask)
            {
                exist = true;
                break;
            }
        }
        return exist;
    }
    /// <summary>
    /// 检查是否存在成环的汇合任务
    /// </summary>
    /// <param name="shapeName"></param>
    /// <returns></returns>
    public bool CheckCycleJoint(string startTask, string endTask, CESEnum_wfTaskType toTaskType)
    {
        try
        {
            // When the new link would run into a joint and the start task already feeds a joint,
            // the link is refused with 33737.
            if(toTaskType == CESEnum_wfTaskType.JointTask && CheckExistJoint(startTask))
                ThrowError(33737);

            cWfTask startT = this.FindTask(startTask);
            cWfTask endT = this.FindTask(endTask);
            string passed = "";
            Stack<cWfTask> stack = new Stack<cWfTask>();
            cWfTask fromT = null; cWfTask toT = null; 
            cWfTask curT = null; 
            cWfTask fromT1 = null;
            cWfTask toT1 = null;
            // For each valid link into a joint, the joint's forward reachable set is rebuilt in
            // passed and checked against the new link startTask to endTask.
            foreach (cWfLink l in this.Links) 
            {
                if(!this._checkLineValid(l, ref fromT, ref toT))  continue;
                if(toT.TType != CESEnum_wfTaskType.JointTask) continue;  
                passed = "";
                // Depth-first search forward from the joint; passed records each task name pushed,
                // so each is visited at most once.
                stack.Push(toT); // push etask
                while(stack.Count > 0) 
                {
                    curT = stack.Pop();
                    foreach(cWfLink l1 in this.Links)
                    {
                        if(this._checkLineValid(l1, ref fromT1, ref toT1))
                        {
                            // Skips links that do not leave the current task and targets already
                            // recorded.
                            if( l1.FromTaskName != curT.TName ||  Pubfunc.f_itemExists(toT1.TName, passed)) continue;
                            Pubfunc.f_appItemToList(toT1.TName, ref passed);
                            stack.Push(toT1);
                        }
                    }
                    // Simulates the proposed link: once startTask is reachable, endTask counts as
                    // reachable too.
                    if(Pubfunc.f_itemExists(startT.TName, passed)) Pubfunc.f_appItemToList(endT.TName, ref passed);
                }
                // If the joint's source is startTask and endTask is reachable from the joint, the
                // new link closes a loop through the joint and is rejected.
                if((l.FromTaskName == startT.TName)
                    && Pubfunc.f_itemExists(endT.TName, passed))
                {
                        ThrowError(33736);
                }
                // A sibling link from the joint's source to another target that the joint can
                // reach also makes an illegal loop.
                foreach (cWfLink i2 in this.Links)
                {
                    if(this._checkLineValid(i2, ref fromT1, ref toT1))
                    {
                        if(i2.FromTaskName == l.FromTaskName && i2.ToTaskName != l.ToTaskName
                            && Pubfunc.f_itemExists(i2.ToTaskName, passed)) 
                            {
                                ThrowError(33736);
                            }
                    }
                }
            }
            return true;
        }
        catch(Exception ex)
        { 
            SetErr(ex.Message, CESEnum_ErrType.Customed, "");
			return false;
        } 
    }
    /// <summary>
    /// 检查是否是汇合环节
    /// </summary>
    /// <param name="shapeName"></param>
    /// <returns></returns>
    public bool CheckJoint(string tname)
    {
        bool exist = false;
        // True when any link into tname comes from an existing sub-process entry task.
        foreach(cWfLink l in this.Links)
        {
            if(l.ToTaskName != tname) continue;
            if(this.Tasks.ContainsKey(l.FromTaskName) 
                && this.Tasks.Item(l.FromTaskName).TType == CESEnum_wfTaskType.InTask)
            {
                exist = true;
                break;
            }
        }
        return exist;
    }
    /// <summary>
    /// 查找从任务节点A到B的路径
    /// </summary>
    /// <param name="taskNameA"></param>
    /// <param name="taskNameB"></param>
    /// <param name="taskNames">A-B途径的所有节点</param>
    /// <returns></returns>
    internal bool _FindPath(string taskNameA, string taskNameB, ref string taskNams, ref string jointTaskNames)
    {
        taskNams = "";
        jointTaskNames = "";
        // A task cannot be searched as a path to itself, so equal names always give false.
        if(taskNameA == taskNameB) return false; // 自环肯定不可查找
        Stack<string> stack = new Stack<string>();
        cWfTask ta = this.Tasks.Item(taskNameA);
        if(ta == null) return false;
        if(ta.IfDel) return false;
        // Depth-first search; taskNams records tasks as they are popped and serves both as the
        // visited set and as the output list of tasks passed.
        stack.Push(ta.TName);
        string tmpNAB = "";
        bool find = false;
        bool isJoint = false;
        string eaShapName = "";
        while(stack.Count > 0)
        {
            tmpNAB = stack.Pop();
            Pubfunc.f_appItemToList(tmpNAB, ref taskNams);
            if(tmpNAB == taskNameB) {find = true; break;}
            foreach(cWfLink r in this.Links)
            {
                // Follows only links out of the popped task that lead to a live, not yet visited
                // task.
                if(r.FromTaskName != tmpNAB || Pubfunc.f_itemExists(r.ToTaskName, taskNams)
                    || !this.Tasks.ContainsKey(r.ToTaskName) 
                    || !this._IsValidTaskName(r.ToTaskName, ref isJoint, ref eaShapName)) 
                    continue;
                stack.Push(r.ToTaskName);
                // Every joint target pushed is noted, which can include joints on branches that
                // never reach taskNameB.
                if(isJoint) Pubfunc.f_appItemToList(r.ToTaskName, ref jointTaskNames);
            }
        }
        return find;
    }
    /// <summary>
    /// 查找从任务节点A到B的路径
    /// </summary>
    /// <param name="taskNameA"></param>
    /// <param name="taskNameB"></param>
    /// <returns></returns>
    internal bool FindPath_(string taskNameA, string taskNameB)
    {
        string taskNams = "";
        string jointTaskNames = "";
        return this._FindPath(taskNameA, taskNameB, ref taskNams, ref jointTaskNames);
    }
    /// <summary>
    /// 查找是否存在tasName这个任务
    /// </summary>
    /// <param name="taskName"></param>
    /// <param name="isJoint"></param>
    /// <returns></returns>
    private bool _IsValidTaskName(string taskName, ref bool isJoint, ref string shapeName)
    {
        if(!this.Tasks.ContainsKey(taskName)) return false;
        cWfTask tmpt = this.Tasks.Item(taskName);
        if(tmpt.IfDel) return false;
        isJoint = tmpt.TType == CESEnum_wfTaskType.JointTask;
        shapeName = tmpt.ShapeName;
        return true;
    }
    private bool _IsValidTaskName(string taskName, ref bool isJoint)
    {
        string dummy = "";
        return this._IsValidTaskName(taskName, ref isJoint, ref dummy);
    }
    /// <summary>
    /// 查找汇合任务nameX的汇合开始任务nameY的名称
    /// </summary>
    /// <param name="nameX"></param>
    /// <param name="nameY"></param>
    /// <param name="ttypeY"></param>
    /// <returns></returns>
    internal bool FindStartOfJoint_Inner_(string nameX, ref string nameY, ref CESEnum_wfTaskType ttypeY)
    { // 查找同汇合任务nameX相关的一个任务nameY
        string nameC = nameX; // tname
        // Parents come from incoming links to live tasks; with none there is no branch start to
        // find.
        List<cWfTask> fathers = this._getFathers(nameC);
        if(fathers.Count == 0 ) {return false;} 
        string nameP_f = "";
        CESEnum_wfTaskType nameP_t_f = CESEnum_wfTaskType.unknown;
        // Climbs while the chain has a single parent, remembering the last parent's name and type.
        while(fathers.Count == 1) // 1个父任务，则向前回溯
        {
            nameP_f = fathers[0].TName;
            nameP_t_f = fathers[0].TType;
            fathers = _getFathers(nameP_f);
        }
        // Reached a task without parents before any fork: nameY is that top task, but the result
        // is false because no branch start exists.
        if(fathers.Count == 0)// 回溯到开始任务，还没有多个分支
        {
            nameY = nameP_f; ttypeY = nameP_t_f; 
            return false;
        }
        // 多个分支，判断开始汇合任务
        Stack<cWfTask> stack = new Stack<cWfTask>();
        // Searches backward from the first parent for a task that has several outgoing links and
        // from which all other parents are reachable.
        stack.Push(fathers[0]);// 将其中一个分支push，以此为基准判断其他分支
        bool startAble = false;
        cWfTask start = null;
        while(stack.Count > 0) // 在分支上寻找汇合任务节点
        {
            start = stack.Pop(); // 出栈
            startAble = false;
            // A task with at most one outgoing link cannot be the split point, so its parents are
            // queued instead.
            if(!this._hasMultiSon(start)) // 如果没有多个后续，
            {
                this._pushFathersIntoStack(start.TName, ref stack);// 将父结点加到栈中
            }
            else // 有多个后续
            {
                startAble = true;
                // Example: links S to A, S to B, A to J and B to J give J the parents A and B;
                // from A the search climbs to S, which has two sons and reaches B, so nameY is S.
                for(int i = 1; i < fathers.Count; i++)
                {
                    if(!this.FindPath_(start.TName, fathers[i].TName))
                    {
                        startAble = false;
                        break;
                    }
                }
            }
            if(startAble) break;
        }
        // If the stack empties without a match, nameY still receives the last task examined and
        // the result is false.
        nameY = start.TName; // 找回开始任务
        ttypeY = start.TType;
        return startAble;
    }
    internal void FindStartOfJoint_(cWfTask jointWft, ref cWfTasks startWfts, ref int routeNumTheoretical)
    {
        // routeNumTheoretical is the number of direct parents of the joint, i.e. the branches that
        // are expected to meet there.
        startWfts.Clear();
        string nameC = jointWft.TName; 
        List<cWfTask> fathers = this._getFathers(nameC);
        if(fathers.Count == 0 ) {return;} 
        routeNumTheoretical = fathers.Count;
        string nameP_f = "";
        while(fathers.Count == 1) // 1个父任务，则向前回溯
        {
            nameP_f = fathers[0].TName;
            fathers = this._getFathers(nameP_f);
        }
        if(fathers.Count == 0)// 回溯到开始任务，还没有多个分支
        {
            startWfts.Add(this.Tasks.Item(nameP_f));
            return;
        }
        // 多个分支，判断开始汇合任务
        Stack<cWfTask> stack = new Stack<cWfTask>();
        // Unlike the inner variant, every parent is pushed, so branches from several sub-process
        // entries can all be collected.
        foreach(cWfTask wft in fathers)
            stack.Push(wft);// 将多个分支push，以此为基准判断其他分支
        bool startAble = false;
        cWfTask start = null;
        while(stack.Count > 0) // 在分支上寻找汇合任务节点
        {
            start = stack.Pop(); // 出栈
            // A sub-process entry task counts as the start of its branch; it is collected and not
            // climbed past.
            if(start.TType == CESEnum_wfTaskType.InTask)
            { // 找到分支开始节点了
                startWfts.Add(start);
                continue; // 继续后面的一个任务
            }
            startAble = false;
            if(!this._hasMultiSon(start)) // 如果没有多个后续，
            {
                this._pushFathersIntoStack(start.TName, ref stack);// 将父结点加到栈中
            }
            else // 有多个后续
            {
                startAble = true;
                for(int i = 1; i < fathers.Count; i++)
                {
                    if(!this.FindPath_(start.TName, fathers[i].TName))
                    {
                        startAble = false;
                        break;
                    }
                }
            }
            // The first split task reaching all other parents is added and ends the search, so
            // startWfts may hold several entry tasks plus one split task.
            if(startAble) {startWfts.Add(start); return;} // 找到所有的分支起始节点
        }
    }
    /// <summary>
    /// 如果任务节点有多个后续环节
    /// </summary>
    /// <param name="wft"></param>
    /// <returns></returns>
    private bool _hasMultiSon(cWfTask wft)
    {
        // Counts every outgoing link by name, whether or not its target task exists or is deleted.
        int sonNum = 0;
        foreach(cWfLink r in this.Links)
        {
            if(r.FromTaskName == wft.TName) 
                sonNum ++;
        }
        return sonNum > 1;
    }
    /// <summary>
    /// 获取任务节点的父节点
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    internal List<cWfTask> _getFathers(string name)
    {
        // Parents whose task is missing or flagged IfDel are left out; a parent with two links to
        // the same task appears twice.
        List<cWfTask> fathersTask = new List<cWfTask>();
        string nameP = "";
        cWfTask tP = null;
        foreach(cWfLink route in this.Links)
        {
            if(route.ToTaskName != name) continue;
            nameP = route.FromTaskName;
            if(this.Tasks.ContainsKey(nameP))
            {
                tP = this.Tasks.Item(nameP);
                if(tP.IfDel) continue;
                fathersTask.Add(tP);
            }
        }
        return fathersTask;
    }
    /// <summary>
    /// 将父任务节点push到栈中
    /// </summary>
    /// <param name="name"></param>
    /// <param name="stack"></param>
    private void _pushFathersIntoStack(string name, ref Stack<cWfTask> stack)
    {
        string nameP = "";
        cWfTask tP = null;
        foreach(cWfLink route in this.Links)
        {
            if(route.ToTaskName != name) continue;
            nameP = route.FromTaskName;
            if(this.Tasks.ContainsKey(nameP))
            {
                tP = this.Tasks.Item(nameP);
                // Skips only parents already waiting on the stack; it does not look at IfDel.
                if(stack.Contains(tP)) continue;
                stack.Push(tP);
            }
        }
    }
    /// <summary>
    /// 检查添加环状路线时，是否非法成环
    /// </summary>
    /// <param name="startShape"></param>
    /// <param name="endShape"></param>
    /// <returns></returns>
    public bool CheckCycle(string startShape, string endShape)
    {
        try
        {
            // The pair describes a proposed link from startShape to endShape; unknown shapes give
            // true.
            cWfTask ta = this.FindTask(startShape);
            cWfTask tb = this.FindTask(endShape);
            if(ta == null || tb == null) return true;
            // 首先查找tb到ta的路径，如果没有路径就是不构成环，否则，检查每个result-task是否都是开始汇合任务；如果都是，则是合法的环，否则，就是非法的（因为开始的分支任务不在[tb_ta]中）
            string tn = "";
            string jtn = "";
            // A path back from the end task to the start task means the new link closes a loop;
            // without one, or with no joint found by the search, the link is fine.
            if(!this._FindPath(tb.TName, ta.TName, ref tn, ref jtn)) return true;
            // The collected joint names are split on commas below.
            if(string.IsNullOrEmpty(jtn)) return true;
            string[] jtns = jtn.Split(',');
            string nameX = ""; string nameY = ""; CESEnum_wfTaskType tmpTType = CESEnum_wfTaskType.unknown;
            bool isJoint = false;
            for(int i = 0; i < jtns.Length; i++)
            {
                nameX = jtns[i];
                // nameY则是nameX的开始任务，判断nameY是否在tn中即可
                // nameY查找失败的情况可能是出现汇合后又出现分支的情况，应当抛异常；
                if(!this._IsValidTaskName(nameX, ref isJoint)) continue;
                // Each joint inside the loop needs a branch start that is found; otherwise the
                // loop is refused.
                if(!this.FindStartOfJoint_Inner_(nameX, ref nameY, ref tmpTType)) 
                    throw new ESUserInputException(String.Format("循环中的 {0} 是汇合点，未找到其分支起始点，循环非法", nameX));
                // A loop is legal only when every joint's branch start was also passed by the
                // search, i.e. the fork and its joint lie on the loop together.
                if(!Pubfunc.f_itemExists(nameY, tn)) 
                    throw new ESUserInputException(String.Format("循环中的 {0} 是汇合点，其分支起始点 {1} 不在循环中，循环非法", nameX, nameY));
            }
            return true;
        }
        catch(Exception ex)
        { 
            SetErr("Error in WorkFlow.CheckCycle: " + ex.Message, CESEnum_ErrType.Customed, "");
			return false;
        } 
    }
    /// <summary>
    /// 检查一个工作任务是否存在路由让其到达指定节点
    /// </summary>
    /// <param name="shapeName"></param>
    /// <param name="backward"></param>
    /// <returns></returns>
    internal bool CheckTaskExists_(string shapeName, bool backward, ref string outTasks, CESEnum_wfTaskType ttype = CESEnum_wfTaskType.unknown, CESEnum_wftaskCoManner flag = CESEnum_wftaskCoManner.unknown)
    {
        // Depth-first search from the task drawn by shapeName, forward or backward, until a task
        // matches ttype or flag; the starting task itself is tested too.
        cWfTask tst = this.FindTask(shapeName);
        if(tst == null) return false;
        Stack<cWfTask> stack = new Stack<cWfTask>();
        stack.Push(tst);
        bool exists = false;
        string passedNames = "";
        while(stack.Count > 0)
        {
            // Each call handles one popped task and pushes its unvisited neighbours; passedNames
            // persists across calls as the visited list.
            exists = this._CheckOneTask(ref stack, ref outTasks, backward, ref passedNames, ttype, flag);
            if(exists) break;
        }
        return exists;
        
    }
    /// <summary>
    /// Overload by task ID that resolves the shape name and delegates.
    /// </summary>
    internal bool CheckTaskExists_(int tid, bool backward, ref string outTasks, CESEnum_wfTaskType ttype = CESEnum_wfTaskType.unknown, CESEnum_wftaskCoManner flag = CESEnum_wftaskCoManner.unknown)
    {
        cWfTask wft = this.FindTask(tid);
        if(wft == null) return false;
        return this.CheckTaskExists_(wft.ShapeName, backward, ref outTasks, ttype, flag);
    }

    /// <summary>
    /// 检查任务是否存在路由
    /// </summary>
    /// <param name="stack"></param>
    /// <param name="outTasks">返回另外的任务名称</param>
    /// <param name="backward">往回找还是找未来</param>
    /// <param name="passedNames"></param>
    /// <returns></returns>
    private bool _CheckOneTask(ref Stack<cWfTask> stack, ref string outTasks, bool backward, ref string passedNames, CESEnum_wfTaskType ttype = CESEnum_wfTaskType.unknown, CESEnum_wftaskCoManner flag = CESEnum_wftaskCoManner.unknown)
    {
        cWfTask t = stack.Pop();
        Pubfunc.f_appItemToList(t.TName, ref passedNames);
        // An unknown ttype or flag disables that criterion, so with both unknown nothing can match
        // and the result is false.
        if(ttype != CESEnum_wfTaskType.unknown && t.TType == ttype) {return true;}
        if(flag != CESEnum_wftaskCoManner.unknown && t.Flag == flag) {return true;}
        // Going forward, a transfer task ends the search on that branch and records
        // "PIdNew|TIdNew" of the target process in outTasks.
        if(t.TType == CESEnum_wfTaskType.transTask
            && !backward)
        { // 对中转任务可以检查内部流程的终点任务
            Pubfunc.f_appItemToList(t.PIdNew + "|" + t.TIdNew, ref outTasks);
            return false;
        }
        // Going backward, a sub-process entry task ends the search on that branch and records the
        // "PIdFrom|TIdFrom" it came from.
        if(t.TType == CESEnum_wfTaskType.InTask
            && backward)
        { // 对于内部子流程起点任务 
            Pubfunc.f_appItemToList(t.PIdFrom + "|" + t.TIdFrom, ref outTasks);
            return false;
        }
        cWfTask tt = null;
        // Neighbours are pushed unless already in passedNames; missing tasks are skipped, and
        // deleted ones are not filtered here.
        if(backward)
        {
            foreach (cWfLink l in this.Links)
            {
                if(l.ToTaskName != t.TName) continue;
                if(!this.Tasks.ContainsKey(l.FromTaskName)) continue;
                tt = this.Tasks.Item(l.FromTaskName);
                if(Pubfunc.f_itemExists(tt.TName, passedNames)) continue;
                stack.Push(tt);
            }
        }
        else
        {
            foreach(cWfLink l in this.Links)
            {
                if(l.FromTaskName != t.TName) continue;
                if(!this.Tasks.ContainsKey(l.ToTaskName)) continue;
                tt = this.Tasks.Item(l.ToTaskName);
                if(Pubfunc.f_itemExists(tt.TName, passedNames)) continue;
                stack.Push(tt);
            }
        }
        return false;
    }



   
    /// <summary>
    /// Serializes the definition into a workFlow element whose boolean attributes are written as
    /// "1" or "0", and returns the text through xml.
    /// </summary>
    public bool ToXml(ref string xml)
    {
        try
        {
            XmlElement xe = m_oXml.CreateElement("workFlow");
            xe.SetAttribute("pName", this.PName);
            xe.SetAttribute("pDesc", this.PDesc);
            xe.SetAttribute("showAll", ShowAll ? "1" : "0");
            xe.SetAttribute("enable", this.Enable ? "1" : "0");
            // The task and link collections each build their own child element from the shared
            // document.
            xe.AppendChild(this.Tasks.ToXml_(m_oXml));
            xe.AppendChild(this.Links.ToXml_(m_oXml));
            // m_oGraphic is the document element of m_oXml, so AppendChild moves it under the new
            // element.
            if(m_oGraphic != null)
                xe.AppendChild(m_oGraphic);
            xml = xe.OuterXml;
            return true;
        }
        catch (Exception ex)
        {
            // Failures are recorded with the full exception text, and the method returns false
            // with xml left unchanged.
            SetErr("Error in cWorkflow.ToXml: " + ex.ToString(), CESEnum_ErrType.Customed, "");
            return false;
        }
    }
}
