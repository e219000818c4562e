using CLDBCommon;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

public partial class cProcInstRepo : BOSet1
{
    private string _CreateWorkItem(CESType_Operator opUser, string rcId, string prevWiId, string piId,
       int wftId, cWorkflow wf, string kk = "", string todoUserIds = "", string rcDesc = "",
       cWfTask prevWft = null, bool parallelNewRc = false)
    {
        // A task whose TId is 0 is treated as a missing definition and raises an error before any
        // state changes.
        cWfTask wft = wf.Tasks.ItemById(wftId);
        if (wft.TId == 0)
        {
            ThrowError("The workflow definition is null.");
        }
        // Ends the instance by calling _UpdateProcInstState with state 1. No work item is created
        // and nothing is added to m_oCommitInfo.
        if (wft.TType == CESEnum_wfTaskType.TermTask)
        {
            // we don't deal with term task because we defined it as a end state element rather than an activity.
            _UpdateProcInstState(piId, 1);
            return "";
        }
        // determine todoUserId
        string _todoUserIds = todoUserIds;
        // Resolution runs only for start, normal and trans tasks. Joint tasks keep whatever the
        // caller passed, which the branch loop below reuses for start branches.
        if (string.IsNullOrEmpty(_todoUserIds))
        {
            if (wft.TType == CESEnum_wfTaskType.startTask || wft.TType == CESEnum_wfTaskType.normalTask || wft.TType == CESEnum_wfTaskType.transTask)
            {
                // _GetTaskUser returns at once with empty ids for a start task. A start task
                // therefore always reaches the fallback below unless the caller supplied users.
                this._GetTaskUser(opUser, kk, wft, piId, ref _todoUserIds);
                if (string.IsNullOrEmpty(_todoUserIds) && wft.TType == CESEnum_wfTaskType.startTask)
                {
                    // 退回后, 如果不能确认下一处理人, 默认取其上次提交的人处理
                    cWorkItem wi = m_oWiRepo._GetStartTask(piId, rcId, wft.TId, CESEnum_wiState.wiState_Com);
                    // The fallback prefers the ComBy of the start task's completed work item found
                    // by _GetStartTask. With no such item, or ComBy 0, it uses the logged-in user.
                    // This means a start task always leaves here with a non-empty list.
                    if (wi != null && wi.ComBy != 0)
                    {
                        _todoUserIds = wi.ComBy.ToString();
                    }
                    else
                    {
                        _todoUserIds = m_oConnState.loginInfo.userId.ToString();
                    }
                }
                // Only normal and trans tasks can still be empty here. They stop with error 35513,
                // which carries the task name.
                if (string.IsNullOrEmpty(_todoUserIds))
                {
                    // there is no user the proc continue
                    ThrowError(35513, wft.TName);
                }
            }
        }

        // 计算期限
        DateTime dlDate = new DateTime(0);
        // Both dates stay at zero ticks unless the task's DLType asks for a deadline. The creators
        // receive them either way.
        DateTime rmdTime = new DateTime(0);
        if(wft.DLType.IfDeadLine != 0)
        {
            // _CalcDeadLine fills both dates by ref. kk is passed in as well.
            _CalcDeadLine(wft, ref dlDate, ref rmdTime, kk);
        }
        
        string wiId = "";
        // Only start and normal tasks reach the Flag switch and the m_oCommitInfo updates. Trans
        // items and join branches report through their own paths.
        if (wft.TType == CESEnum_wfTaskType.startTask || wft.TType == CESEnum_wfTaskType.normalTask)
        {
            //there if a normalWorkitem
            switch (wft.Flag)
            {
                case CESEnum_wftaskCoManner.Exclusive:
                    wiId = _CreateWi(wft, opUser, _todoUserIds, piId, prevWiId, rcId, kk, rcDesc,
                        dlDate, rmdTime);
                    break;
                case CESEnum_wftaskCoManner.parallel:
                    // The parallel creator is the only one that receives parallelNewRc, so the
                    // join loop's flag only matters for parallel branches.
                    wiId = _CreateParaWI(wft, opUser, _todoUserIds, piId, prevWiId, rcId, kk, rcDesc,
                        dlDate, rmdTime, parallelNewRc);
                    break;
                case CESEnum_wftaskCoManner.MultiFill:
                    wiId = _CreateMultiWI(wft, opUser, _todoUserIds, piId, prevWiId, rcId, kk, rcDesc,
                        dlDate, rmdTime);
                    break;
                // An unlisted Flag creates nothing, yet the task name and users are still recorded
                // below.
                default:
                    break;
            }
            // return the task name and todousers to the caller
            Pubfunc.f_appItemToList(wft.TName, ref this.m_oCommitInfo.nextTaskNames, ",", false);
            Pubfunc.f_appItemToList(_todoUserIds, ref this.m_oCommitInfo.nextUserIds, ",", false);
            Pubfunc.f_appItemToList(_todoUserIds, ref this.m_oCommitInfo.nextUserIdsGroup, "|", false);
            return wiId;
        }
        //there if a joinWorkItem
        else if (wft.TType == CESEnum_wfTaskType.JointTask)
        {
            string joinTaskIds = "";
            cWorkflow wfTmp_1 = null;
            // _CreateJointWi fills joinTaskIds with the branch task ids to start and wfTmp_1 with
            // the workflow that defines them. Both come back by ref.
            string joinWiId = this._CreateJointWi(wft, opUser, piId, prevWiId, ref joinTaskIds, ref wfTmp_1, rcId, kk, rcDesc, prevWft);
            if (string.IsNullOrEmpty(joinWiId))
            {
                return "";
            }
            else
            {
                // An empty joinTaskIds means the join item exists but its predecessors are not all
                // done. This returns "" without treating it as an error.
                if (string.IsNullOrEmpty(joinTaskIds))
                {
                    // the joint task still not get all pre-task, so we do not go further 
                    // so we believe it is Ok
                    return "";
                }
                else
                {
                    // The branch ids are parsed from the comma list. Each branch is looked up in
                    // wfTmp_1, not in wf, and created with joinWiId as its previous item.
                    int[] joinTaskIdArray = Pubfunc.ToIntArray(joinTaskIds, ',');
                    string _todoUserIds_1 = "";
                    // Worked case: branches A and B are both parallel normal tasks. A is created
                    // with parallelNewRc = false. The flag then drops, so B is created with true.
                    // Non-parallel branches leave the flag unchanged.
                    bool newParaRcForBranch = true;
                    foreach (int joinTaskId in joinTaskIdArray)
                    {
                        // We are creating branches one by one,
                        // althrough the branch users are all functions by role,
                        // we do not know creation order,
                        // so the todousers of earier task of joinworkitem 
                        // is determined at the time creating workitem, but
                        // for the branch users determined by role, we needs to
                        // recalc it at the time creating the latter tasks
                        if (wfTmp_1.Tasks.ItemById(joinTaskId).TType == CESEnum_wfTaskType.startTask)
                        {
                            _todoUserIds_1 = _todoUserIds;
                        }
                        else
                        {
                            _todoUserIds_1 = "";
                        }
                        // wiId is overwritten on each pass, so only the last branch's id reaches
                        // the final return.
                        wiId = this._CreateWorkItem(opUser, rcId, joinWiId, piId, joinTaskId, wfTmp_1, kk, _todoUserIds_1, rcDesc, null, !newParaRcForBranch);
                        if (wfTmp_1.Tasks.ItemById(joinTaskId).TType == CESEnum_wfTaskType.startTask || wfTmp_1.Tasks.ItemById(joinTaskId).TType == CESEnum_wfTaskType.normalTask)
                        {
                            if (wfTmp_1.Tasks.ItemById(joinTaskId).Flag == CESEnum_wftaskCoManner.parallel)
                            {
                                newParaRcForBranch = false;
                            }
                        }
                    }
                }
            }
        }
        else if (wft.TType == CESEnum_wfTaskType.transTask)
        {
            // create temp data to local
            cTmpRepo tmpRepo = new cTmpRepo(this.m_oConnState);
            // The temp data for the task's RtIdNew is refreshed into m_oSqliteDB through a
            // cTmpRepo on the same connection state, before the trans item is created.
            tmpRepo.RefreshTmp_(this.m_oSqliteDB, wft.RtIdNew);

            // there is trans workitem
            wiId = _CreateTransWi(wft, opUser, _todoUserIds, piId, prevWiId, rcId, kk, rcDesc);
        }

        return wiId;
    }

    /// <summary>
    /// Dry run of user resolution for a task definition, with no instance behind it. senderId
    /// becomes the operator. starterId and senderId are appended to coms, which serves as the actor
    /// list for AllActor scopes. starterId and val replace the instance's starter and field data.
    /// Returns the matched names joined by commas, or "" when nobody matched.
    /// </summary>
    public string TestTaskUser(cWfTask wft, int starterId, int senderId, string coms="", string val="")
    {
        CESType_Operator opUser = new CESType_Operator() { UserId = senderId};
        Pubfunc.f_appItemToList(starterId.ToString(), ref coms, ",", false);
        Pubfunc.f_appItemToList(senderId.ToString(), ref coms, ",", false);
        string userIds = "";
        // piId and kk are empty, so anything that reads instance data sees no instance. The
        // TestTask overrides are what give those parts a result.
        _GetTaskUser(opUser, "", wft, "", ref userIds, new TestTask() { starter = starterId, coms = coms, val = val});
        if (string.IsNullOrEmpty(userIds))
        {
            return "";
        }
        string userNames = "";
        // The resolved ids are passed to GetList, and each returned user's Name is joined on. For
        // example, "A," then "A,B," is trimmed to "A,B".
        ESUserRepo userRepo = new ESUserRepo();
        userRepo.JoinTrans(this);
        foreach (var usr in userRepo.GetList("",0,-1,"",false,userIds))
        {
            userNames = userNames + usr.Name + ",";
        }
        return userNames.Trim(',');
    }

    /// <summary>
    /// The result is delivered only through userIds. Every return statement here returns "".
    /// userIds is cleared first, so anything the caller put in it is discarded. test switches the
    /// starter, field values and actor list to TestTask data.
    /// </summary>
    internal string _GetTaskUser(CESType_Operator opUser, string kk, cWfTask wft,
        string piId, ref string userIds, TestTask test = null)
    {
        // Working out users runs its own queries and must not be called inside a transaction this repository began itself.
        this.ThrowError_ifHasTrans("不能在事务中调用cProcInstRepo._GetTaskUser()");
        userIds = "";
        // Start, joint and InTask tasks always come back with no users. Their handlers are
        // supplied elsewhere.
        if (wft.TType == CESEnum_wfTaskType.startTask || wft.TType == CESEnum_wfTaskType.JointTask || wft.TType == CESEnum_wfTaskType.InTask)
        {
            //we have no need to deal with the auth of startTask, the starter is specified as todoUserId in cProcInst.createProcInst()
            return "";
        }

        // With Assign auth the list is left empty for the caller to supply.
        if (wft.Auth.AuthType == CESEnum_wfAuthType.Assign)
        {
            //the userIds is calcalated by ByRountinTask, so we don'e need deal with it
            return "";
        }
        bool byStarter = false;
        bool bySender = false;
        bool byBoth = false;

        // The flags decide which lookups run. The starter's details are read only when byStarter
        // is set. The sender's are read when bySender or byBoth is set. Ids not read stay 0.
        wft.Auth.GetRelatedActor(ref byStarter, ref bySender, ref byBoth);
        // get the starter, sender orgid, deptid information
        BOTable tbl = null;
        int starterDeptId = 0; int startOrgId = 0; int starterId = 0; int senderDeptId = 0; int senderOrgId = 0;
        if (byStarter)
        {
            // The starter's user, dept and org are read from ES_v_WfStarter by piId. A failed
            // query raises an error. No row falls back to opUser's own user record.
            tbl = SubTable("ES_v_WfStarter");
            tbl.SetFilter("PiId", piId, "=");
            if (!tbl.GetOne("UserId,DeptId,OrgId",false))
            {
                ThrowError(tbl.ErrInfo);
            }
            if (tbl.RecordNum > 0)
            {
                starterId = (int)tbl.GetFldValue<int>("UserId", 0);
                starterDeptId = (int)tbl.GetFldValue<int>("DeptId", 0);
                startOrgId = (int)tbl.GetFldValue<int>("OrgId", 0);
            }
            else
            {
                // if there is no starter information, this may because the workflow is call automatically
                ESUserRepo userRepo = new ESUserRepo();
                userRepo.JoinTrans(this);
                ESUser usr = userRepo.GetOne(opUser.UserId);
                starterId = usr.Id;
                starterDeptId = usr.DeptId;
                startOrgId = usr.OrgId;
            }
            // for test
            if (test != null)
            {
                tbl = SubTable("ES_v_WiUserInfo");
                tbl.SetFilter("UserId", test.starter);
                if (!tbl.GetOne("DeptId,OrgId",false))
                {
                    ThrowError(tbl.ErrInfo);
                }
                if (tbl.RecordNum > 0)
                {
                    starterId = test.starter;
                    starterDeptId = (int)tbl.GetFldValue<int>("DeptId", 0);
                    startOrgId = (int)tbl.GetFldValue<int>("OrgId", 0);
                }
            }
        }

        int senderId = 0;
        // The single | evaluates both flags but gives the same result as ||. When the operator has
        // no ES_v_WiUserInfo row, senderId and the sender's dept and org stay 0.
        if (bySender | byBoth)
        {
            tbl = SubTable("ES_v_WiUserInfo");
            tbl.SetFilter("UserId", opUser.UserId);
            if (!tbl.GetOne("DeptId,OrgId",false))
            {
                ThrowError(tbl.ErrInfo);
            }
            if (tbl.RecordNum > 0)
            {
                senderId = opUser.UserId;
                senderDeptId = (int)tbl.GetFldValue<int>("DeptId", 0);
                senderOrgId = (int)tbl.GetFldValue<int>("OrgId", 0);
            }

        }

        // userIdSet stays null until the first scope is processed under LogicAnd. That lets the
        // first result be taken as-is rather than combined.
        string userIdSet = null;
        bool byField = false; string byFieldDeptIds = "";
        // byFieldDeptIds is worked out only when at least one role uses OrgByField. The break at
        // the end of the scope loop means only the first byField scope with an org meaning
        // supplies the values.
        foreach (var roleItem in wft.Auth.Roles)
        {
            if ((int)roleItem.DeptScope == (int)CESEnum_wfDeptScope.OrgByField)
            {
                byField = true;
                break;
            }
        }
        if (byField == true)
        {
            foreach (var scopeItem in wft.Auth.Scopes)
            {
                if ((int)scopeItem.ScopeType == (int)CESEnum_wfScopeType.byField)
                {
                    if ((int)scopeItem.RtfMeaning == (int)CESEnum_wfMean.orgId
                        || (int)scopeItem.RtfMeaning == (int)CESEnum_wfMean.orgFullName)
                    {
                        string byDeptValue = "";
                        if (test == null)
                        {
                            ESRtTableRepo tbRepo = new ESRtTableRepo();
                            var rtv = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            // Field values are read from local data for the task's RtId, the
                            // scope's field ids and kk. Null values are skipped and the rest are
                            // joined with commas.
                            tbRepo.GetLocalData_(wft.RtId, scopeItem.RtfIds, kk, ref rtv, false, this.m_oDba2Local);
                            if (rtv.Count > 0)
                            {
                                foreach (var val in rtv.Values)
                                {
                                    if (val != null)
                                    {
                                        Pubfunc.f_appItemToList(val.ToString(), ref byDeptValue, ",", false);
                                    }
                                }
                            }
                        }
                        else
                        {
                            byDeptValue = test.val;
                        }
                        // get the right depgIds
                        BOTable deptOrgTbl = new BOTable();
                        deptOrgTbl.Connect(this.m_oDba);
                        deptOrgTbl.SetTableName("ES_v_DeptOrg_1", "", "", "", "");
                        deptOrgTbl.AddField("DeptNo", ESDataTypes.DataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
                        deptOrgTbl.AddField("DeptFullName", ESDataTypes.DataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
                        deptOrgTbl.AddField("OrgNo", ESDataTypes.DataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
                        deptOrgTbl.AddField("OrgFullName", ESDataTypes.DataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
                        deptOrgTbl.AddField("DeptId", ESDataTypes.DataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
                        if ((int)scopeItem.RtfMeaning == (int)CESEnum_wfMean.orgId)
                        {
                            deptOrgTbl.SetFilterIn("OrgNo", byDeptValue,notIn: false);
                        }
                        else if ((int)scopeItem.RtfMeaning == (int)CESEnum_wfMean.orgFullName)
                        {
                            deptOrgTbl.SetFilterIn("OrgFullName", byDeptValue, notIn: false);
                        }
                        if (!deptOrgTbl.GetList(false,"DeptId"))
                        {
                            ThrowError(deptOrgTbl.ErrInfo);
                        }
                        byFieldDeptIds = deptOrgTbl.LinkFldValue("DeptId", "");
                        break;
                    }

                }
            }
        }

        // With LogicAnd, userIds is emptied before each scope. Each scope's list is then combined
        // with userIdSet through f_setMixed, and the combined set is copied back. Without it,
        // every scope adds to the same userIds.
        bool andScopes = wft.Auth.LogicAnd;
        // calc according the scope
        foreach (var scope in wft.Auth.Scopes)
        {
            if (andScopes)
            {
                userIds = "";
            }
            switch (scope.ScopeType)
            {
                case CESEnum_wfScopeType.job:
                    {
                        // Each of the task's roles queues one query inside a single batch, and the
                        // results are read after ExecQueryBatch. The loop runs over Auth.Roles,
                        // not over the scope item, so a second job scope would query the same
                        // roles again.
                        m_oDba.BeginQueryBatch();
                        foreach (var wftRole in wft.Auth.Roles)
                        {
                            this._GetTodoUserByRole(wftRole, wft.RtId, starterDeptId,
                                startOrgId, senderDeptId, senderOrgId, byFieldDeptIds);
                        }
                        if (m_oDba.ExecQueryBatch() == false)
                        {
                            throw new ESDBException(m_oDba.errDescription);
                        }
                        // Every recordset in the batch is read in full. ClearRsList then empties
                        // the list so a later batch starts clean.
                        if (m_oDba.rsListLengh > 0)
                        {
                            IESRecordset rs = null;
                            for (int i = 0; i < m_oDba.rsListLengh; i++)
                            {

                                rs = m_oDba.get_rsListItem(i);

                                while (!rs.eof)
                                {
                                    // A null UserId is read as 0 because of the default passed to
                                    // get_fieldsInt.
                                    Pubfunc.f_appItemToList(rs.get_fieldsInt("UserId", 0).ToString(), ref userIds, ",", false);
                                    rs.MoveNext();
                                }
                            }
                            m_oDba.ClearRsList();
                        }
                    }
                    break;

                case CESEnum_wfScopeType.Actor:
                    {
                        // The test data is passed on so an AllActor scope uses test.coms instead
                        // of the instance's completed items.
                        this._GetActorRelationUser(scope, starterId, senderId, ref userIds,piId,test);
                        break;
                    }
                case CESEnum_wfScopeType.byField:
                    {
                        // In a test, test.val stands in for the form field values.
                        this._GetUserByField(scope, kk, wft.RtId, ref userIds, test == null? null : test.val);
                        break;

                    }
                case CESEnum_wfScopeType.User:

                    // A fixed-user scope merges the scope's own UserIds list into userIds.
                    Pubfunc.f_mergeSet(scope.UserIds, ref userIds, ',');

                    break;


            }
            if (andScopes)
            {
                if (userIdSet == null)
                {
                    userIdSet = userIds;
                }
                else
                {
                    userIdSet = Pubfunc.f_setMixed(userIdSet, userIds, ',');
                }
                userIds = userIdSet;
            }
        }
        // With ExceptCom set, the current operator's id is removed from the final list.
        if (wft.Auth.ExceptCom)
        {
            Pubfunc.f_removeItemFromList(opUser.UserId.ToString(), ref userIds, ",");
        }
        if (!string.IsNullOrEmpty(userIds))
        {
            // A non-empty list is replaced by the result of _getUserRemoveStop.
            userIds = this._getUserRemoveStop(userIds);
        }
        return "";
    }

    /// <summary>
    /// Builds one SQL statement for the role according to its DeptScope and queues it with
    /// ExecQuery. The results only land in m_oDba's recordset list because _GetTaskUser opens a
    /// query batch first. Every statement excludes rows with BuiltInId 9 unless their RtId equals
    /// rtId. The parameters are added in the order of the ? markers: role id, rtId, then the dept
    /// or org value when there is one.
    /// </summary>
    private void _GetTodoUserByRole(CESType_wftRole wftRole, string rtId, int starterDeptId,
        int startOrgId, int senderDeptId, int senderOrgId,string byFieldDeptIds)
    {
        string strSQL = "";
        var pms = new cESParams();


        switch (wftRole.DeptScope)
        {
            // Only this case and OrgByField also restrict rows to AccState below 2.
            case CESEnum_wfDeptScope.NoLimitDept:
                {
                    // we needs exculude the non-[wf-user] users
                    strSQL = "select distinct UserId from ES_v_WftUserRole where RoleId=? and (BuiltInId<>9 or (BuiltInId=9 and RtId=?)) and AccState<2";
                    pms.Clear();
                    DBHelper.SetCol(ref pms, "Roled", wftRole.RoleId);
                    DBHelper.SetCol(ref pms, "RtId", rtId);
                    break;
                }
            case CESEnum_wfDeptScope.AssignedDept:
                {
                    // we needs exculude the non-[wf-user] users
                    strSQL = "select distinct userId from ES_v_wftUserRole where roleId = ? and (builtinId <> 9 or (builtinId = 9 and rtId = ?)) and deptId In (" + Regex.Replace(wftRole.DeptIds ?? "", @"[^0-9,\-]", "") + ")";
                    pms.Clear();
                    DBHelper.SetCol(ref pms, "Roled", wftRole.RoleId);
                    DBHelper.SetCol(ref pms, "RtId", rtId);
                    break;

                }
            // sameDeptAsCreator filters on the starter's dept, and sameDept on the sender's.
            // Either is 0 if its lookup did not run or found nothing.
            case CESEnum_wfDeptScope.sameDept:
            case CESEnum_wfDeptScope.sameDeptAsCreator:
                {
                    // we needs exculude the non-[wf-user] users
                    strSQL = "select distinct userId from ES_v_wftUserRole where roleId = ? and (builtinId <> 9 or (builtinId = 9 and rtId = ?)) and deptId = ?";
                    pms.Clear();
                    DBHelper.SetCol(ref pms, "Roled", wftRole.RoleId);
                    DBHelper.SetCol(ref pms, "RtId", rtId);
                    if (wftRole.DeptScope == CESEnum_wfDeptScope.sameDeptAsCreator)
                    {
                        DBHelper.SetCol(ref pms, "DeptId", starterDeptId);
                    }
                    else
                    {
                        DBHelper.SetCol(ref pms, "DeptId", senderDeptId);
                    }
                    break;
                }

            case CESEnum_wfDeptScope.sameOrg:
            case CESEnum_wfDeptScope.sameOrgAsCreator:
            case CESEnum_wfDeptScope.equalOrg:
            case CESEnum_wfDeptScope.equalOrgAsCreator:
                // The equalOrg variants read dept membership from ES_v_DeptOrg_1, the others from
                // ES_v_DeptOrg. For example, equalOrgAsCreator uses ES_v_DeptOrg_1 with the
                // starter's org id, while sameOrg uses ES_v_DeptOrg with the sender's.
                bool equalOrgLogic = (wftRole.DeptScope == CESEnum_wfDeptScope.equalOrg || wftRole.DeptScope == CESEnum_wfDeptScope.equalOrgAsCreator);
                {
                    // we needs exculude the non-[wf-user] users
                    strSQL = "select distinct userId from ES_v_wftUserRole a where roleId = ? and (builtinId <> 9 or (builtinId = 9 and rtId = ?)) and deptId In (select deptId from ES_v_DeptOrg" + (equalOrgLogic ? "_1":"")  + " where orgId=?)";
                    pms.Clear();
                    DBHelper.SetCol(ref pms, "Roled", wftRole.RoleId);
                    DBHelper.SetCol(ref pms, "RtId", rtId);
                    if (wftRole.DeptScope == CESEnum_wfDeptScope.sameOrgAsCreator || wftRole.DeptScope == CESEnum_wfDeptScope.equalOrgAsCreator)
                    {
                        DBHelper.SetCol(ref pms, "OrgId", startOrgId);
                    }
                    else
                    {
                        DBHelper.SetCol(ref pms, "OrgId", senderOrgId);
                    }
                    break;
                }
            // Only the sender's direct child depts match: those whose superId equals senderDeptId.
            case CESEnum_wfDeptScope.SubDept:
                {
                    strSQL = "select distinct userId from ES_v_wftUserRole a where roleId = ? and (builtinId <> 9 or (builtinId = 9 and rtId = ?)) and deptId In (select deptId from ES_Dept where superId=?)";
                    pms.Clear();
                    DBHelper.SetCol(ref pms, "Roled", wftRole.RoleId);
                    DBHelper.SetCol(ref pms, "RtId", rtId);
                    DBHelper.SetCol(ref pms, "SuperId", senderDeptId);
                    break;
                }
            // Only the single parent dept of the sender's dept matches.
            case CESEnum_wfDeptScope.SuperDept:
                {
                    strSQL = "select distinct userId from ES_v_wftUserRole a where roleId = ? and (builtinId <> 9 or (builtinId = 9 and rtId = ?)) and deptId In (select superId from ES_Dept where deptId=?)";
                    pms.Clear();
                    DBHelper.SetCol(ref pms, "Roled", wftRole.RoleId);
                    DBHelper.SetCol(ref pms, "RtId", rtId);
                    DBHelper.SetCol(ref pms, "DeptId", senderDeptId);
                    break;
                }
            case CESEnum_wfDeptScope.OrgByField:
                {
                    strSQL = "select distinct UserId from ES_v_WftUserRole where RoleId=? and (BuiltInId<>9 or (BuiltInId=9 and RtId=?)) and AccState<2";
                    // An empty byFieldDeptIds becomes "0", so the spliced In list always has at
                    // least one value.
                    if (string.IsNullOrEmpty(byFieldDeptIds))
                    {
                        byFieldDeptIds = "0";
                    }
                    strSQL = strSQL + " and deptId In (" + byFieldDeptIds + ")";
                    pms.Clear();
                    DBHelper.SetCol(ref pms, "Roled", wftRole.RoleId);
                    DBHelper.SetCol(ref pms, "RtId", rtId);
                    break;
                }

        }
        // No results are read here; they stay in the batch for _GetTaskUser to collect.
        this.m_oDba.ExecQuery(strSQL, pms, "", 0, 0, 0);
    }


    /// <summary>
    /// Scopes other than Actor are ignored. The base actor ids come from ActorType: the starter,
    /// the sender, or everyone who completed an item in this instance plus the sender. Each
    /// comma-separated code in Relation then adds the actors themselves, their leaders, their
    /// direct subordinates or all their subordinates to userIds.
    /// </summary>
    private void _GetActorRelationUser(CESType_wftAuthScope x, int starterId, int senderId, ref string userIds, string piId, TestTask test = null)
    {
        if ((int)x.ScopeType != (int)CESEnum_wfScopeType.Actor)
        {
            return;
        }
        //actor(0) is also a default value of Relatiopn, so if relation is emtpy we set as 0
        if (string.IsNullOrEmpty(x.Relation))
        {
            // The default is written onto the scope object itself, so x keeps it after this call.
            x.Relation = ((int)CESEnum_RoleActor.actor).ToString();
        }
        string origActorIds = "";
        bool allActors = false;
        switch (x.ActorType)
        {
            // An ActorType not listed leaves origActorIds empty. Every relation then starts from
            // no actors.
            case CESEnum_wftActorType.initiator:
                origActorIds = starterId.ToString();
                break;

            case CESEnum_wftActorType.sender:
                origActorIds = senderId.ToString();

                break;

            case CESEnum_wftActorType.AllActor:
                // 曾经有过流程, 现在都不是; 
                allActors = true;
                break;
        }
        if (allActors)
        {
            if (test == null)
            {
                // we first needs get all todo userids of the workflow 
                BOTable tbl = this.SubTable("ES_WorkItem");
                // The ComBy of every completed work item of the instance is collected. The sender
                // is then merged in, because the current step's item is not necessarily completed
                // yet.
                tbl.SetFilter("PiId", piId);
                tbl.SetFilter("State", (int)CESEnum_wiState.wiState_Com);
                if (!tbl.GetList(true, "ComBy"))
                {
                    this.ThrowError(tbl.ErrInfo);
                }
                origActorIds = tbl.LinkFldValue("ComBy", "");
                // add the current sender
                Pubfunc.f_mergeSet(senderId.ToString(), ref origActorIds, ',');
            }
            else
            {
                // In a test, test.coms already holds the caller's ids plus the starter and sender
                // added by TestTaskUser.
                origActorIds = test.coms;
            }

        }


        ESUserRepo userRepo = new ESUserRepo();
        userRepo.Connect(m_oDba);
        foreach (var actor in x.Relation.Split(','))
        {
            // Each code must parse as an integer. A code with no matching case adds nothing.
            int relationType = int.Parse(actor);
            switch ((CESEnum_RoleActor)relationType)
            {
                case CESEnum_RoleActor.actor:
                    {
                        Pubfunc.f_mergeSet(origActorIds, ref userIds, ',');
                        break;
                    }
                case CESEnum_RoleActor.direct_leader:
                    {
                        Pubfunc.f_mergeSet(userRepo.GetSuperIds_(origActorIds), ref userIds, ',');
                        break;
                    }
                case CESEnum_RoleActor.direct_sub:
                    {
                        Pubfunc.f_mergeSet(userRepo.GetDirectSubIds_(origActorIds), ref userIds, ',');

                        break;
                    }
                case CESEnum_RoleActor.all_sub_boss:
                    // Unlike the other relations, GetAllSubIds_ writes into userIds directly by
                    // ref instead of going through f_mergeSet.
                    userRepo.GetAllSubIds_(origActorIds, ref userIds);
                    break;
            }
        }
    }

    /// <summary>
    /// Scopes other than byField are ignored. The scope's field values (or testVal) are matched to
    /// users according to RtfMeaning: role names, login, user name, dept number, dept full name, or
    /// org number or name through their depts. The matches are merged into userIds, adding to
    /// earlier scopes. If no field data is found, it returns without changing userIds.
    /// </summary>
    private void _GetUserByField(CESType_wftAuthScope x, string kk, string rtId, ref string userIds, string testVal = null)
    {
        if ((int)x.ScopeType != (int)CESEnum_wfScopeType.byField)
        {
            return;
        }
        string val = "";
        if (testVal == null)
        {
            ESRtTableRepo tbRepo = new ESRtTableRepo();
            var rtv = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Non-null field values are joined with commas. That joined list is what every filter
            // below matches against.
            tbRepo.GetLocalData_(rtId, x.RtfIds, kk, ref rtv, false, this.m_oDba2Local);
            if (rtv.Count == 0 && string.IsNullOrEmpty(testVal))
            {
                return;
            }
            foreach (var oneval in rtv.Values)
            {
                if (oneval != null)
                {
                    Pubfunc.f_appItemToList(oneval.ToString(), ref val, ",", false);
                }
            }
        }
        else
        {
            val = testVal;
        }

        string userIdTmp = "";

        // there is no record that the match in client
        // we may need calc udner the server
        BOTable tbl = new BOTable();
        tbl.Connect(m_oDba);
        // The roleName meaning returns every user in any of the named roles whose AccState is
        // below 2.
        if ((int)x.RtfMeaning == (int)CESEnum_wfMean.roleName)
        {
            tbl.SetTableName("ES_v_UserRole", "", "", "", "");
            tbl.AddField("RoleName", ESDataTypes.DataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
            tbl.AddField("UserId", ESDataTypes.DataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
            tbl.AddField("AccState", ESDataTypes.DataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");

            tbl.SetFilterIn("RoleName", val, notIn: false);
            tbl.SetFilter("AccState", 2, "<");
            if (!tbl.GetList(true, "UserId"))
            {
                this.ThrowError(tbl.ErrInfo);
            }
            userIdTmp = tbl.LinkFldValue("UserId", "");
        }
        else
        {
            // tbl finds users by their own columns. tbl2 is only queried for the org meanings.
            tbl.SetTableName("ES_v_User1", "", "", "", "");
            tbl.AddField("UserId", ESDataTypes.DataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
            tbl.AddField("UserName", ESDataTypes.DataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
            tbl.AddField("UserLogin", ESDataTypes.DataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
            tbl.AddField("DeptNo", ESDataTypes.DataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
            tbl.AddField("DeptFullName", ESDataTypes.DataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
            tbl.AddField("DeptId", ESDataTypes.DataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
            

            BOTable tbl2 = new BOTable();
            tbl2.Connect(m_oDba);
            tbl2.SetTableName("ES_v_UserRole_0", "", "", "", "");
            tbl2.AddField("UserId", ESDataTypes.DataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
            tbl2.AddField("AccState", ESDataTypes.DataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
            tbl2.AddField("DeptNo", ESDataTypes.DataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
            tbl2.AddField("DeptFullName", ESDataTypes.DataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
            tbl2.AddField("RoleId", ESDataTypes.DataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
            tbl2.AddField("DeptScope", ESDataTypes.DataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");

            switch ((CESEnum_wfMean)x.RtfMeaning)
            {
                case CESEnum_wfMean.Login:
                    tbl.SetFilterIn("UserLogin", val, notIn: false);
                    break;
                case CESEnum_wfMean.DistinctName:
                    tbl.SetFilterIn("UserName", val, notIn: false);
                    break;
                // The deptId meaning is matched against the DeptNo column, not against DeptId.
                case CESEnum_wfMean.deptId:
                    tbl.SetFilterIn("DeptNo", val, notIn: false);
                    break;
                case CESEnum_wfMean.DeptFullName:
                    tbl.SetFilterIn("DeptFullName", val, notIn: false);
                    break;
                case CESEnum_wfMean.orgId:
                case CESEnum_wfMean.orgFullName:
                    // get the right depgIds
                    BOTable deptOrgTbl = new BOTable();
                    deptOrgTbl.Connect(this.m_oDba);
                    deptOrgTbl.SetTableName("ES_v_DeptOrg_1", "", "", "", "");
                    deptOrgTbl.AddField("DeptNo", ESDataTypes.DataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
                    deptOrgTbl.AddField("OrgNo", ESDataTypes.DataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
                    deptOrgTbl.AddField("OrgFullName", ESDataTypes.DataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "");
                    if ((int)x.RtfMeaning == (int)CESEnum_wfMean.orgId)
                    {
                        deptOrgTbl.SetFilterIn("OrgNo", val, notIn: false);
                    }
                    else
                    {
                        deptOrgTbl.SetFilterIn("OrgFullName", val, notIn: false);
                    }
                    if (!deptOrgTbl.GetList(false,"DeptNo"))
                    {
                        ThrowError(deptOrgTbl.ErrInfo);
                    }
                    string deptIdIn = deptOrgTbl.LinkFldValue("DeptNo", "");
                    tbl.SetFilterIn("DeptNo", deptIdIn, notIn: false);
                    tbl2.SetFilterIn("DeptNo", deptIdIn, notIn: false);
                    break;
            }

            // this is used to clac the user in the role with DeptScope=1
            if (!tbl.GetList(false,"UserId"))
            {
                this.ThrowError(tbl.ErrInfo);
            }
            // A meaning with no case above adds no filter to tbl before it is queried.
            userIdTmp = tbl.LinkFldValue("UserId", "");
            // "or" semantics
            if ((int)x.RtfMeaning == (int)CESEnum_wfMean.orgId || (int)x.RtfMeaning == (int)CESEnum_wfMean.orgFullName)
            { // 如果是部门归属单位的查找：需把归属单位角色的人找回来
                // Only roles scoped OrgByField with AccState below 2 in the matched depts are
                // merged into userIdTmp.
                tbl2.SetFilter("DeptScope", (int)CESEnum_wfDeptScope.OrgByField);
                tbl2.SetFilter("AccState", 2, "<");
                if (!tbl2.GetList(false,"UserId"))
                {
                    this.ThrowError(tbl2.ErrInfo);
                }
                Pubfunc.f_mergeSet(tbl2.LinkFldValue("UserId", ""), ref userIdTmp, ',');

            }

        }
        // The scope's result is merged into the caller's running list rather than replacing it.
        Pubfunc.f_mergeSet(userIdTmp, ref userIds, ',');
    }


    private string _CreateWi(cWfTask wft, CESType_Operator opUser, string todoUsers, string piId,
    string prevWiId, string rcId, string kk = "", string rcDesc = "", DateTime dlDate = default, DateTime rmdTime = default)
    {
        // A new id is taken from the work-item sequence before the item is built, so that _NewWi
        // and the notice can both refer to it.
        string wiId = DBHelper.GetSysId_s(this.m_oDba, CESEnum_SysId.SysIdWiId);
        cWorkItem wi = this._NewWi(opUser, wft, wiId, piId, rcId, prevWiId, todoUsers, dlDate, rmdTime, rcDesc);

        if(wft.IfSendSms || wft.IfSendEmail || wft.IfSendNews || wft.IfSendWxAndDing)
        {
            // The notice is prepared before Add_ and receives wi by ref, so anything it sets on
            // the item is included in what is stored.
            _CreateWi_Notice(opUser, wft, ref wi, kk, rcDesc, null, null, null, null, CESEnum_ImQSourceType.wfTodo);
        }

        // Add_ hands the item to m_oWiRepo. The id is returned to _CreateWorkItem.
        this.m_oWiRepo.Add_(wi);
        return wiId;
    }

    /// <summary>
    /// Raises msg when this repository has begun a transaction of its own (one it joined, as cESM's
    /// saves share theirs, does not count).
    /// </summary>
    private void ThrowError_ifHasTrans(string msg)
    {
        // Any positive count raises msg; zero lets the call go on.
        if (m_iTransNum > 0)
            ThrowError(msg);
    }
}
