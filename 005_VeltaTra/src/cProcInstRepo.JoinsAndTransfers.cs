/*
 * Handles the join and data-transfer steps of a workflow commit. At a join task,
 * _FindPossibleSubOfJoint collects the open work items of the same process instance that sit on
 * predecessor tasks. When the join has data conditions, _CheckJoinData keeps only the items whose
 * join-field values equal the committing form's local values, and _MergerInTransForm folds their
 * sub-cases into the new case. _CreateTransWi reads the transfer query, creates cases, work items
 * and form rows for the next task, and writes field values through _CreateTransWi_Data (server and
 * _wi tables) and _CreateTransWi_LocalData (client store keyed by kk). Rows accumulate in BOTable
 * objects and are saved with Add2DB after the record loop; the autoIds dictionary is passed by ref
 * so a number generated for a data table is reused in its _wi table.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Data.Common;

/// <summary>
///  cProcInstRepo 类。
///  只处理已经创建了实例的任务
///  =========================================================================
///  程序版本：2011.7.14;
///  生成器版本：2009.10.06;
///  
///  程序名： cProcInstRepo
///  说  明：
/// </summary>
public partial class cProcInstRepo : BOSet1
{
    /// <summary>
    /// Returns a comma list of work item ids that the join task wft can absorb. It returns "" when
    /// wft has no predecessor tasks, when no open item exists, or when a data join finds no item
    /// whose values match.
    /// </summary>
    private string _FindPossibleSubOfJoint(cWfTask wft, string piId, string commitedWiId, 
        string rcId, string kk, cWfTask committedWft = null)
    {
        // With data join conditions, the matched sub-cases are merged into the committing case,
        // and _MergerInTransForm needs the join task for that, so a missing committedWft is
        // rejected up front.
        if (wft.IfJointData && committedWft == null)
            ThrowError("Error on cProcInst._FindPossibleSubOfJoint: 在汇合点有数据汇合条件的情况下，必须指定接入点任务");

        string candidateTids = "";

        //找到提交任务前置任务中未提交的工作项
        cWorkflowRepo oWfRepo = new cWorkflowRepo();
        oWfRepo.Connect(m_oDba2Local);
        // GetPrev Task Ids_ fills candidateTids by ref with the comma list of task ids that lead
        // into wft; an empty list means wft has no predecessors and nothing can be joined.
        oWfRepo.GetPrevTaskIds_(wft.TId, ref candidateTids);
        if (string.IsNullOrEmpty(candidateTids)) return "";

        // The shared ES_WorkItem sub-table is reused, so values and filter are cleared before the
        // new filter is set.
        BOTable oWiTable = SubTable("ES_WorkItem");
        oWiTable.ClearValuesAndFilter();
        oWiTable.SetFilter("PiId", piId); // 工作项集合所属案件相同
        oWiTable.SetFilterIn("TId", candidateTids);
        // States are compared numerically, so only items whose state is below copied count as
        // still open.
        oWiTable.SetFilter("State", (int)eWIState.copied, "<");
        // Only WiId and WiType are loaded; any load failure raises the table's ErrInfo.
        if (!oWiTable.GetList(false, "WiId,WiType", "", false))
            ThrowError(oWiTable.ErrInfo);

        string existingWiIds = "";
        for (int i = 0; i < oWiTable.RecordNum; i++)
        {
            // Fork-type work items are never join candidates and are skipped.
            if (oWiTable.GetFldValue<int>("WiType", i) != (int)TyWorkItemSubType.fork)
                Pubfunc.f_appItemToList(oWiTable.GetFldText("WiId", i), ref existingWiIds);
        }
        // Without data join conditions every open item qualifies. An empty list also returns here,
        // so _CheckJoinData never receives an empty candidate list.
        if (!wft.IfJointData || string.IsNullOrEmpty(existingWiIds))
            return existingWiIds; // 没有前置数据项，

        // 以下：有前置数据项情况
        string commitedWiIds = "";
        string commitedRcIds = "";
        // Both output lists are filled by ref, position by position: the n-th wi id belongs to the
        // n-th rc id.
        _CheckJoinData(wft, commitedWiId, rcId, kk, existingWiIds, ref commitedWiIds, ref commitedRcIds);

        // No candidate carries the same join values as the committing form, so nothing is joined.
        if (string.IsNullOrEmpty(commitedWiIds))
            return ""; // 候选者数据不一致

        // 尝试修正此接入点前转填任务的数据项值和子案件数据
        _MergerInTransForm(wft.RtId, commitedRcIds, rcId, commitedWiId, committedWft);

        // Returns only the matched work items, not the whole open list.
        return commitedWiIds;
    }


    /// <summary>
    /// Compares each candidate's join fields with the committing form. A local query (keyed by kk)
    /// reads the form's values, and a server query on the _wi tables reads the candidates' values;
    /// rows whose combined value string matches are kept. For example, with conditions on field 12
    /// of table 3 and field 15 of table 5, the local query becomes "select F12,F15 from T3,T5 where
    /// T3.kk=? and T5.kk=?" and the server query selects
    /// "T3.ExcelServerWiId,T3.ExcelServerRcId,T3.&lt;real12&gt; as F12,T5.&lt;real15&gt; as F15".
    /// </summary>
    private void _CheckJoinData(cWfTask jointWft, string commitedSubWiId, string rcId, string kk, string existingSubWiIds,
        ref string subWiIds, ref string subRcIds)
    {
        // Outputs are reset first, so a caller sees empty lists when nothing matches.
        subWiIds = "";
        subRcIds = "";

        cWftJointConds oJoins = jointWft.JointConds;
        ESRtTables oTprs = _GetRtts(jointWft.RtId);
        ESRtTable oTpr = new ESRtTable();
        ESRtField oFldPr = null;

        string fldIds = ""; // 数据项
        string tbls = "";   // from 表名列表
        string where = "";
        string flds = "";
        string flds0 = "";
        string wiWhere = "";
        string fl0 = "";
        string matchResult = "";
        string tbl0 = "";
        string fl = "";
        // Holds the distinct table aliases added so far; the first alias carries the wi id filter
        // and the rc/wi columns.
        System.Collections.Generic.List<string> prsNames = new System.Collections.Generic.List<string>();
        cESParams oPar = new cESParams();
        cESParams oWiPar = new cESParams();

        #region 检查候选工作项的表单数据项是否和当前工作项相等
        foreach (CESType_wftJointCond oJC in oJoins)
        {
            oFldPr = oTprs.FindFld(oJC.RtfId);
            oTpr = oTprs.ItemById(oFldPr.RttId);
            // Local tables and columns are addressed as T<table id> and F<field id>; server
            // columns use the field's real name aliased back to F<id>, so both sides can be
            // compared by the same names in fl0.
            tbl0 = string.Format("T{0}", oFldPr.RttId);
            fl = string.Format("F{0}", oFldPr.Id);
            Pubfunc.f_appItemToList(fl, ref fl0);

            if (!prsNames.Contains(tbl0))
            {
                Pubfunc.f_appItemToList(tbl0, ref tbls);
                // Each distinct table adds one "kk=?" clause and one kk parameter, keeping the
                // positional placeholders and parameters in step.
                Pubfunc.f_appItemToList(string.Format("{0}.kk=?", tbl0), ref where, " and ");
                DBHelper.SetCol(ref oPar, "kk", kk);
                // The server FROM list uses each template table's _wi table under the same T<id>
                // alias as the local side.
                Pubfunc.f_appItemToList(string.Format("{0}_wi as {1}", oTpr.Name, tbl0), ref flds);

                // Only the first table gets the wi/rc id columns and the IN filter; later tables
                // are tied to it by wi id below.
                if (prsNames.Count == 0)
                {
                    flds0 = string.Format("{0}.ExcelServerWiId,{0}.ExcelServerRcId", tbl0);
                    string wiPms = "";
                    // Adds one "?" and one positional parameter per candidate id. Ids "5,8" give
                    // "T3.ExcelServerWiId in (?,?)".
                    foreach (string existingWiId in existingSubWiIds.Split(','))
                    {
                        if (!string.IsNullOrEmpty(wiPms)) wiPms += ",";
                        wiPms += "?";
                        DBHelper.SetCol(ref oWiPar, "wiId", existingWiId);
                    }
                    wiWhere = string.Format("{0}.ExcelServerWiId in ({1})", tbl0, wiPms);
                }

                prsNames.Add(tbl0);
            }
            Pubfunc.f_appItemToList(fl, ref fldIds);
            Pubfunc.f_appItemToList(string.Format("{0}.{1} as F{2}", tbl0, oFldPr.RealName, oFldPr.Id), ref flds0);
        }

        // 取出提交任务中本工作项对应的数据项
        string sql = string.Format("select {0} from {1} where {2}", fldIds, tbls, where);
        // Reads the committing form's join values from the local store by kk; every kk parameter
        // has the same value.
        IESRecordset rs = m_oDba2Local.ExecQuery(sql, oPar);
        using (rs)
        {
            // A missing local row means the committing form's data cannot be found, so the join
            // check stops with an error.
            if (rs.eof)
                ThrowError("Error in cProcIns._FindPossibleSubOfJoint: No data in Local DB, " + sql);

            // The join fields of the local row are reduced by RecAbstract to one string; each
            // server row is reduced the same way and compared for equality. The local side passes
            // DBMS_NONE and the server side passes m_oDba.DBMSType.
            matchResult = DBHelper.RecAbstract(rs, fl0, DBMSTypes.DBMS_NONE);
        }

        // 对每一个现有工作项，看其对应数据项是否一致
        #endregion

        // 查询已存在的候选候选
        if (prsNames.Count > 1)
        {
            for (int i = 1; i < prsNames.Count; i++)
            {
                // Joins every further table to the first on ExcelServerWiId, so each result row
                // describes one candidate work item.
                wiWhere += string.Format(" and {0}.ExcelServerWiId={1}.ExcelServerWiId", prsNames[0], prsNames[i]);
            }
        }

        sql = string.Format("select {0} from {1} where {2}", flds0, flds, wiWhere);
        // The second query runs on the server connection with the wi id parameters only.
        rs = m_oDba.ExecQuery(sql, oWiPar);
        // The candidates came from ES_WorkItem, so having no _wi rows for them is treated as an
        // error rather than as "no match".
        if (rs.eof)
            ThrowError("Error in cProcIns._FindPossibleSubOfJoint: 候选汇合子项在 _wi 表中无数据, " + sql);

        while (!rs.eof)
        {
            // Only rows whose join values equal the committing form's are kept; their wi and rc
            // ids are appended as a pair.
            if (DBHelper.RecAbstract(rs, fl0, m_oDba.DBMSType) == matchResult)
            {
                Pubfunc.f_appItemToList(rs.get_fieldsText("ExcelServerWiId"), ref subWiIds);
                Pubfunc.f_appItemToList(rs.get_fieldsText("ExcelServerRcId"), ref subRcIds);
            }
            rs.MoveNext();
        }
    }

    /// <summary>
    /// 尝试修正此接入点前转填任务的数据项值和子案件.
    /// Task65.
    /// </summary>
    /// <param name="inWft">接入点任务</param>
    /// <param name="rtId"></param>
    /// <param name="oldRcIds"></param>
    /// <param name="newRcId"></param>
    /// <param name="newWiId"></param>
    private void _MergerInTransForm(string rtId, string oldRcIds, string newRcId, string newWiId, cWfTask inWft)
    {
        // Nothing to merge when no sub-case matched.
        if (string.IsNullOrEmpty(oldRcIds)) return;
        if (inWft == null)
            ThrowError("Error in cProcInst._MergerInTransForm: 未给定接入点任务");

        #region 找到在接入点之前转填到接入点任务模板中的任务
        cWorkflowRepo oWfRepo = new cWorkflowRepo();
        oWfRepo.Connect(m_oDba2Local);
        // Looks up the transfer task that fills the join task's template before the join point;
        // its DataTrans rules decide which fields are left untouched when copying.
        cWfTask wft = oWfRepo.GetWftBeforeInTrans_(inWft.TId);
        if (wft == null)
        {
            ThrowError(string.Format("找不到转填到接入点 {0} 之前的转填任务.", inWft.TName));
        }
        #endregion

        #region 把旧子案件数据复制到新子案件
        // 命名参数与命令数目移位参数mysql与mssql不兼容
        string oldRcId = oldRcIds.Split(',')[0];
        // MSSQL needs the "update alias set ... from" form, while other databases take "update
        // table as t set ... from table as t0". The parameters are positional: the first "?"
        // (target t) binds newRcId and the second (source t0) binds the old rc id.
        string sql = "update t set {0} from {1} as t,{1} as t0 where t.ExcelServerRcId=? and t0.ExcelServerRcId=?";
        if (m_oDba.DBMSType != DBMSTypes.MSSQL)
            sql = "update {1} as t set {0} from {1} as t0 where t.ExcelServerRcId=? and t0.ExcelServerRcId=?";
        cESParams oPar = new cESParams();
        DBHelper.SetCol(ref oPar, "rcId", newRcId);
        DBHelper.SetCol(ref oPar, "rcId0", oldRcId);

        #region 复制转填任务中模板建立的表的私有项
        // 拷贝data(只这样进行set)
        string sql0 = "";
        string sets = "";
        ESRtTables oRtts = _GetRtts(rtId);
        foreach (ESRtTable oRtt in oRtts)
        {
            // Only created simple (one-row) tables are copied. Fields that the transfer task
            // writes are excluded, so the new case keeps its transferred values. With fields a, b
            // and c where only b is transferred, sets becomes "a=t0.a,c=t0.c".
            if (oRtt.Created && oRtt.Style == CESEnum_TabStyle.simple)
            {
                sets = "";
                oRtt.AppTableDef_(m_oDba.DBMSType);
                foreach (ESRtField oFld in oRtt.Fields)
                {
                    if (!wft.DataTrans.ContainsId(oFld.Id))
                    {
                        if (!string.IsNullOrEmpty(sets)) sets += ",";
                        sets += string.Format("{0}=t0.{0}", oFld.RealName, oFld.RealName);
                    }
                }

                // If every field of the table is transferred there is nothing to copy, and the
                // table is skipped.
                if (string.IsNullOrEmpty(sets)) continue;
                sql0 = string.Format(sql, sets, oRtt.RefName);
                m_oDba.ExecSql(ref sql0, oPar);
            }
        }
        #endregion

        // 拷贝_wi
        oPar.Clear();
        // Parameter order is newRcId first, then each old rc id, which matches the "set ...=?"
        // placeholder followed by the IN list.
        DBHelper.SetCol(ref oPar, "newRcId", newRcId);
        string[] oldRcIdArray = oldRcIds.Split(',');
        string pms = "";
        // Builds one "?" per old rc id. For oldRcIds "7,9", pms is "?,?" and the parameters are
        // newRcId, 7, 9.
        for (int i = 0; i < oldRcIdArray.Length; i++)
        {
            if (i > 0) pms += ",";
            pms += "?";
            DBHelper.SetCol(ref oPar, "oldRcId", oldRcIdArray[i]);
        }
        // Only {1} occurs in the template, so the id reaches the statement through the first "?"
        // parameter, not through string.Format.
        sql0 = "update ES_WorkItem set rcId=? where RcId in ({1})";
        sql0 = string.Format(sql0, newRcId,pms);
        m_oDba.ExecSql(ref sql0, oPar);

        foreach (ESRtTable oRtt in oRtts)
        {
            if (oRtt.Created)
            {
                // Repoints the _wi rows of every old sub-case to the new case; {2} receives pms
                // and the new rc id arrives as the first parameter.
                sql0 = "update {0} set ExcelServerRcId=? where ExcelServerRcId in ({2})";
                sql0 = string.Format(sql0, SqlHelper.AddSquareBrackets(oRtt.Name + "_wi", m_oDba.DBMSType), newRcId, pms);
                m_oDba.ExecSql(ref sql0, oPar);

                // The same parameter list serves here: the first "?" keeps rows of the new case,
                // and the IN list removes inner-table rows of the old sub-cases.
                sql0 = "delete {0} where ExcelServerRcId<>? and ExcelServerRcId in ({1})";
                sql0 = string.Format(sql0, oRtt.InnerTable.RefName(true), pms);
                m_oDba.ExecSql(ref sql0, oPar);
            }
        }

        // 删除子案件rc
        sql0 = "delete from ES_RepCase where RcId<>? and RcId in ({0})";
        sql0 = string.Format(sql0, pms);
        m_oDba.ExecSql(ref sql0, oPar);
        #endregion
    }

    /// <summary>
    /// 由前提任务生成下一步工作项，并累计至dt的工作项参数表中。如果需要建新案件，还要建立案件参数表。
    /// 包括：
    /// 1、TbWi
    /// 2、TbDt
    /// 3、TbRepCase
    /// </summary>
    private string _CreateTransWi(cWfTask wft, CESType_Operator opUser, string todoUsers, string piId, string prevWiId,
        string rcId, string kk = "", string rcDesc = "")
    {
        if (string.IsNullOrEmpty(todoUsers))
            return "";

        IESRecordset rs = null;
        try
        {
            string[] toUsers = null;   // 本任务各待办用户对应的工作项Id
            string[] userIds = new string[] { todoUsers };  // 下一任务的所有参与者以此为准
            string wiIds = "";
            int num = 1;
            cWorkItem oWi0 = null;
            ESUser oUser = null;
            ESUsers oUsers = null; // 路由任务：根据条件路由
            CESEnum_wfMean enuRouteParamMeanning = CESEnum_wfMean.DistinctName; // 路由任务：评判方式
            string param0 = "";    // 路由任务条件：rtf Id
            string param1 = "";    // 路由任务条件：要从本表单抽取值并储存在下一任务接收表单的相应rtf中.in db
            string[] paramsAsIds = null;

            if (wft.Flag == CESEnum_wftaskCoManner.parallel)
            {
                userIds = todoUsers.Split(',');
                num = userIds.Length;

                #region 并抽取值到接受格中 
                // Only the first by-field scope is used. Its rtf ids are mapped through DataTrans
                // to the target columns "F<RtfIdTo>" collected in param1, whose values later
                // choose the matching user.
                foreach (CESType_wftAuthScope oScp in wft.Auth.Scopes)
                {
                    if (oScp.ScopeType == CESEnum_wfScopeType.byField)
                    {
                        ESUserRepo oUserRepo = new ESUserRepo();
                        oUserRepo.Connect(m_oConnState);
                        oUsers = oUserRepo.GetAllSimple_(todoUsers);

                        param0 = oScp.RtfIds;        // 下一任务中来自本任务中表单的rtfId
                        enuRouteParamMeanning = oScp.RtfMeaning;
                        paramsAsIds = param0.Split(',');
                        foreach (string strId in paramsAsIds)
                        {
                            foreach (CESType_wftDataTran dtf in wft.DataTrans)
                            {
                                if (dtf.RtfIdFrom.ToString() == strId)
                                {
                                    Pubfunc.f_appItemToList("F" + dtf.RtfIdTo.ToString(), ref param1);
                                    break;
                                }
                            }
                        }
                        break;
                    }
                }
                #endregion
            }

            #region 构造wi，tWi内各wi可能被复用
            // Reserves num work item ids for the current task; toUsers holds these ids, and index
            // i corresponds to userIds[i].
            wiIds = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdWiId, num);
            toUsers = wiIds.Split(',');
            for (int i = 0; i < num; i++)
            {
                oWi0 = this._NewWi(opUser, wft, toUsers[i], piId, rcId, prevWiId);
                m_oWiRepo.Add_(oWi0);
            }
            #endregion

            #region 准备取rs：每条记录对应1个需新建的案件
            /* Task65: 公文处理程序在stage task在stage的task时，出现"数据传递源表单数据项的kk值未尚找到待传递任务"
             *  触发语句: select ... from (select * from (select ... from T41 where ExcelServerRcId = ?) t7 where not exists ... ) t8 where not exists ...
             *      需要abstract from会对应上.
             *  抽取数据： 从日志的者条语句入手，分析前或后条语句执行情况。
             *  转化成查询将解决问题，存储过程效率会提高.
             *  不把connect2meta移到外面，仍用BOSet1，查询速度不同. */
            if (wft.DataTrans.Count == 0)
                ThrowError(string.Format("工作流定义错误，任务 {0} 未定义数据传递规则，无法传递到下一步。", wft.TName));

            // An empty kk means the previous task's data lives on the server and is read by rcId;
            // otherwise it is read from the local store by kk.
            bool IsProg = string.IsNullOrEmpty(kk);
            string sql = "";
            cESParams pms = new cESParams();
            if (IsProg)
            {
                sql = wft.DataTrans.SelectSql_Db_(rcId);
                rs = m_oDba2Server.ExecQuery(sql, pms); // wft.PrevTask.LType = eLocData.db
            }
            else
            {
                sql = wft.DataTrans.SelectSql_Local_(kk);
                rs = m_oDba2Local.ExecQuery(sql, pms); // wft.PrevTask.LType = eLocData.Local
            }

            // No source rows means nothing is transferred and no next-task work item is created.
            if (rs.eof)
                return "";
            #endregion

            #region 下一任务
            cWorkflowRepo oWfRepo0 = new cWorkflowRepo();
            oWfRepo0.Connect(m_oDba2Server);
            // Loads the next steps of the target workflow, so the next task's definition, deadline
            // settings and fields are available.
            cWorkflow wf = oWfRepo0.GetNextSteps_(wft.RtIdNew, wft.TIdNew);
            cWfTask wftNext = wf.Tasks.ItemById(wft.TIdNew);

            // 截止日期类型
            DateTime deadLine = new DateTime();
            DateTime rmdTime = new DateTime();
            // The deadline is computed once here for all new items; the fldtime type is computed
            // later per new form from its own kk1.
            if (wftNext.DLType.IfDeadLine != CESEnum_wfdlType.dlNone && wftNext.DLType.IfDeadLine != CESEnum_wfdlType.fldtime)
            {
                _CalcDeadLine(wftNext, ref deadLine, ref rmdTime, kk);
            }

            // When the next task is an in task or a start task, its names and users are not added
            // to the commit info, and local rows are also written (serverInstTask has the same
            // value).
            bool isNext0Task = wftNext.TType == CESEnum_wfTaskType.InTask || wftNext.TType == CESEnum_wfTaskType.startTask;
            if (!isNext0Task)
            {
                Pubfunc.f_appItemToList(wftNext.TName, ref m_oCommitInfo.nextTaskNames);
                Pubfunc.f_appItemToList(todoUsers, ref m_oCommitInfo.nextUserIds);
                Pubfunc.f_appItemToList(todoUsers, ref m_oCommitInfo.nextUserIdsGroup, "|");
            }

            bool serverInstTask = isNext0Task;
            ESRtTables oRtts = _GetRtts(wft.RtIdNew);
            ESRtTable oRtt = null;
            BOTable oTb = null;
            BOTable oTb_wi = null;
            BOTable oTbLocal = null;
            wftNext.RtName = oRtts.Item(0).RtName;
            #endregion

            #region 要处理的信息
            bool IfOnlyBindTask = true;
            int mainRttId = 0;
            // Returns the key field names used to group source rows into cases and sets mainRttId
            // by ref.
            string mainFldNames = wft.DataTrans.MainFldNames_(ref mainRttId);
            string rcId00 = "";
            string rcId0 = "";
            string rcId1 = "";
            string newWiId = "";
            int rcNum = 0;
            string[] ctlRcIds = null;
            string[] ctlWiIds = null;

            string td = "";
            string td1 = "";
            List<int> dtToRttIds = wft.DataTrans.ToRttIdList_;
            Dictionary<int, BOTable> oDtTprs = new Dictionary<int, BOTable>();          // TbDT中
            Dictionary<int, BOTable> oTbWiTprs = new Dictionary<int, BOTable>();        // TbWi中
            Dictionary<int, BOTable> oDtTprsLocal = new Dictionary<int, BOTable>();     // 客户端存储
            Dictionary<string, cNewFormInfo> oNewFormInfos = new Dictionary<string, cNewFormInfo>();
            // For every target table this prepares a server BOTable, a _wi BOTable and, when
            // needed, a local BOTable, each joined to its connection's transaction. IfOnlyBindTask
            // stays true only if every target table is simple.
            foreach (int rttId in dtToRttIds)
            {
                oRtt = oRtts.ItemById(rttId);
                if (oRtt.Style != CESEnum_TabStyle.simple)
                    IfOnlyBindTask = false;

                oTb = oRtt.AppTableDef_(m_oDba.DBMSType);
                oTb.JoinTrans(m_oDba2Server);
                oDtTprs.Add(rttId, oTb);

                oTb_wi = oRtt.AppTableDef_(m_oDba.DBMSType, "_wi");
                oTb_wi.JoinTrans(m_oDba2Server);
                oTbWiTprs.Add(rttId, oTb_wi);

                if (serverInstTask)
                {
                    oTbLocal = oRtt.LocalTableDef_();
                    oTbLocal.JoinTrans(m_oDba2Local);
                    oDtTprsLocal.Add(rttId, oTbLocal);
                }
            }
            #endregion

            string kk1 = "";
            string retWiIds = "";
            Dictionary<int, string> autoIds = null;
            string currRcId = "";
            int match = -1;
            string rcDesc0 = rcDesc;

            while (!rs.eof)
            {
                // Consecutive rows with the same key share one case group. With only simple tables
                // every row starts a new group; the non-short-circuit "|" evaluates both sides,
                // which has no side effect here. Keys A, A, B with a repeating table create cases
                // on rows 1 and 3, and row 2 only adds repeating rows.
                rcId0 = DBHelper.RecAbstract(rs, mainFldNames, IsProg ? m_oDba.DBMSType : DBMSTypes.DBMS_NONE);
                if (rcId0 != rcId00 | IfOnlyBindTask)
                {
                    match = -1;
                    #region 判断当前工作项归属，固定或者自动建立匹配的
                    // Routing by field compares the row's value with each user's name or login,
                    // depending on the scope meaning; the first hit sets match.
                    if (oUsers != null)//表单中的数据找待提交人
                    {
                        currRcId = DBHelper.RecAbstract(rs, param1, IsProg ? m_oDba.DBMSType : DBMSTypes.DBMS_NONE, false, "");
                        if (!string.IsNullOrEmpty(currRcId))
                        {
                            for (int jj = 0; jj < userIds.Length; jj++)
                            {
                                oUser = oUsers.ItemById(int.Parse(userIds[jj]));
                                switch (enuRouteParamMeanning)
                                {
                                    case CESEnum_wfMean.DistinctName:
                                        if (oUser.Name == currRcId)
                                            match = jj;
                                        break;
                                    case CESEnum_wfMean.Login:
                                        if (oUser.Login == currRcId)
                                            match = jj;
                                        break;
                                }
                                if (match != -1) break;
                            }
                        }
                    }
                    // A routing match creates one case for that user; otherwise each of the num
                    // users gets a case.
                    rcNum = num;
                    if (match != -1)
                        rcNum = 1;
                    // Reserves the case ids and work item ids for this group; td and td1 collect
                    // them so they can be marked used at the end.
                    string bindIds = DBHelper.GetSysId_s(m_oDba2Server, CESEnum_SysId.SysIdRcId, rcNum);
                    wiIds = DBHelper.GetSysId_s(m_oDba2Server, CESEnum_SysId.SysIdWiId, rcNum);
                    #endregion

                    #region 创建rc和wi
                    ctlRcIds = bindIds.Split(',');
                    ctlWiIds = wiIds.Split(',');
                    Pubfunc.f_appItemToList(bindIds, ref td);
                    Pubfunc.f_appItemToList(wiIds, ref td1);
                    rcDesc = "";
                    // The case description joins the indexed transfer values of the row; when none
                    // are present it falls back to the caller's rcDesc.
                    foreach (CESType_wftDataTran oTran in wft.DataTrans)
                    {
                        if (oTran.IfIndex == 1)
                        {
                            Pubfunc.f_appItemToList(DBHelper.RecAbstract(rs, "F" + oTran.RtfIdTo.ToString(),
                                IsProg ? m_oDba.DBMSType : DBMSTypes.DBMS_NONE,false), ref rcDesc, ",");
                        }
                    }
                    if (string.IsNullOrEmpty(rcDesc)) 
                        rcDesc = rcDesc0;

                    for (int i = 0; i < rcNum; i++)
                    {
                        // Without a routing match, loop index i selects the user, so case i
                        // belongs to userIds[i] and to current-task work item toUsers[i].
                        if (match == -1)
                            match = i;
                        rcId1 = ctlRcIds[i];
                        newWiId = ctlWiIds[i];

                        #region 创建案件
                        cRepCase oRc = new cRepCase();
                        oRc.Id = rcId1;
                        // The new case records the current-task work item of the same user.
                        oRc.WiId = toUsers[match];
                        oRc.RtId = wft.RtIdNew;
                        oRc.Filler = opUser;
                        oRc.LstFiller = opUser;
                        oRc.State = 0;
                        oRc.Desc = rcDesc;
                        m_oRcRepo.Add_(ref oRc, false);
                        #endregion
                        #region 创建工作项
                        cWorkItem oWi = _NewWi(opUser, wftNext, newWiId, piId, rcId1, toUsers[match], userIds[match],
                            deadLine, rmdTime, rcDesc, false, "", true);
                        oRtt = oRtts.ItemById(mainRttId);
                        oTb = oDtTprs[mainRttId];

                        if (isNext0Task)
                        {
                            // Each form created for an in or start task gets a random kk; the pair
                            // is kept in oNewFormInfos so the following tasks can be created after
                            // saving.
                            kk1 = Pubfunc.GetRndName(); 
                            oNewFormInfos.Add(kk1, new cNewFormInfo() {
                                kk = kk1,
                                wiId = newWiId,
                                rcId = rcId1,
                                wftId = wftNext.TId,
                                todoUserIds = userIds[match] });

                            if (serverInstTask)
                            {
                                #region  为binding表单先生成Kk0，此处代码基本为_NewWi系统不符,需单独柔化cNewFormInfo，不用泛生的
                                oTbLocal = oDtTprsLocal[mainRttId];
                                _CreateTransWi_LocalData(rs, oTbLocal, wft, oRtt, kk1);
                                // The main table's local row for this form is saved immediately,
                                // while other tables' local rows are saved after the loop.
                                oTbLocal.Add2DB(-1, "", true);
                                // Task11552: 有截止时间控件的情况
                                if (wftNext.DLType.IfDeadLine == CESEnum_wfdlType.fldtime)
                                {
                                    deadLine = new DateTime();
                                    rmdTime = new DateTime();
                                    _CalcDeadLine(wftNext, ref deadLine, ref rmdTime, kk1);
                                    oWi.DlDate = deadLine;
                                    oWi.RmdTime = rmdTime;
                                }
                                #endregion
                            }
                        }

                        #region 发送通知
                        // The committing task's notices are created before oWi is added to the
                        // repository, since the notice call receives oWi by ref.
                        if (wft.IfSendSms || wft.IfSendEmail || wft.IfSendNews || wft.IfSendWxAndDing)
                        {
                            _CreateWi_Notice(opUser, wft, ref oWi, kk, rcDesc);
                        }
                        this.m_oWiRepo.Add_(oWi);
                        #endregion 
                        #region 创建本工作流相关模板的表单记录
                        // Wraps any field error with the template name so the failing template is
                        // shown.
                        try
                        {
                            _CreateTransWi_Data(rs, oTb, rcId, rcId1, newWiId, wft, oRtt, opUser, ref autoIds, kk,false, wftNext.Flds);
                        }
                        catch (Exception oEx)
                        {
                            throw new ESProgException(string.Format("模板 \"{0}\": {1}", oRtt.RtName, oEx.Message));
                        }
                        if (wftNext.TType == CESEnum_wfTaskType.InTask || wftNext.TType == CESEnum_wfTaskType.startTask)
                        {
                            Pubfunc.f_appItemToList(newWiId, ref retWiIds);
                            if (wft.QuickOpen)
                            {
                                if (Pubfunc.f_itemExists(opUser.UserId.ToString(), userIds[match]))
                                {
                                    Pubfunc.f_appItemToList(rcId1 + ":" + newWiId, ref m_oCommitInfo.openIds);
                                }
                            }
                            if (wftNext.IfSendSms || wftNext.IfSendEmail || wftNext.IfSendNews
                                || wftNext.IfSendWxAndDing)
                            {
                                if (isNext0Task)
                                {
                                    // The notice for the next task reads form values with the new
                                    // form's kk1, not the committing form's kk.
                                    _CreateWi_Notice(opUser, wftNext, ref oWi, kk1, rcDesc, null, null, rs, autoIds, CESEnum_ImQSourceType.wfTodo);
                                }
                                else
                                {
                                    _CreateWi_Notice(opUser, wftNext, ref oWi, kk, rcDesc, null, null, rs, autoIds, CESEnum_ImQSourceType.wfTodo);
                                }
                            }
                        }

                        oTb_wi = oTbWiTprs[mainRttId];
                        // The _wi row is written after the data row, so it reuses the auto numbers
                        // the data row produced and then clears them.
                        _CreateTransWi_Data(rs, oTb_wi, rcId, rcId1, newWiId, wft, oRtt, opUser, ref autoIds, kk, true, wftNext.Flds);

                        // Every other simple target table gets one row per new case, in both data
                        // and _wi tables, plus a local row when needed.
                        foreach (int jj in oDtTprs.Keys)
                        {
                            oRtt = oRtts.ItemById(jj);
                            if (oRtt.Style == CESEnum_TabStyle.simple && oRtt.Id != mainRttId)
                            {
                                oTb = oDtTprs[jj];
                                _CreateTransWi_Data(rs, oTb, rcId, rcId1, newWiId, wft, oRtt, opUser, ref autoIds, kk, false, wftNext.Flds);
                                oTb_wi = oTbWiTprs[jj];
                                _CreateTransWi_Data(rs, oTb_wi, rcId, rcId1, newWiId, wft, oRtt, opUser, ref autoIds, kk, true, wftNext.Flds);

                                if (serverInstTask)
                                {
                                    oTbLocal = oDtTprsLocal[jj];
                                    _CreateTransWi_LocalData(rs, oTbLocal, wft, oRtt, kk1);
                                }
                            }
                        }
                        // Reset so the next loop pass falls back to its own index.
                        match = -1;
                        #endregion
                        #endregion
                    }
                    #endregion
                }

                #region 处理数据传递任务的表
                // Repeating tables get a row for every source row, attached to the most recently
                // created case and work item, rcId1 and newWiId.
                foreach (int rttId in oDtTprs.Keys)
                {
                    oRtt = oRtts.ItemById(rttId);
                    if (oRtt.Style != CESEnum_TabStyle.simple)
                    {
                        oTb = oDtTprs[rttId];
                        _CreateTransWi_Data(rs, oTb, rcId, rcId1, newWiId, wft, oRtt, opUser, ref autoIds, kk, false, wftNext.Flds);
                        oTb_wi = oTbWiTprs[rttId];
                        _CreateTransWi_Data(rs, oTb_wi, rcId, rcId1, newWiId, wft, oRtt, opUser, ref autoIds, kk, true, wftNext.Flds);
                        if (serverInstTask)
                        {
                            oTbLocal = oDtTprsLocal[rttId];
                            _CreateTransWi_LocalData(rs, oTbLocal, wft, oRtt,kk1);
                        }
                    }
                }
                #endregion

                rcId00 = rcId0;
                rs.MoveNext();
            }

            // Server data rows are saved only when the next task is an in task, while _wi rows are
            // always saved; each failure raises the table's ErrInfo.
            foreach (int rttId in oDtTprs.Keys)
            {
                oTb = oDtTprs[rttId];
                // Task64: 定时任务执行后台任务分支任务时，数据传递是失败的。
                if (wftNext.TType == CESEnum_wfTaskType.InTask && !oTb.Add2DB(-1, "", true)) ThrowError(oTb.ErrInfo);

                oTb_wi = oTbWiTprs[rttId];
                if (!oTb_wi.Add2DB(-1, "", true))
                    ThrowError(oTb_wi.ErrInfo);
                if (serverInstTask && !oTbLocal.Add2DB(-1, "", true))
                    ThrowError(oTbLocal.ErrInfo);
            }

            #region 将已经使用的自动编号标为"已使用",if it is.(说明：编号是根据编号自动调整的。)
            // Marks the reserved case ids (td) and work item ids (td1) as used in the auto-id
            // repository, inside the same transaction.
            ESStdAutoIdRepo oAidRepo = new ESStdAutoIdRepo();
            oAidRepo.JoinTrans(this);
            if (!oAidRepo.MarkUsed(td, td1))
                ThrowError(oAidRepo.ErrInfo);
            #endregion

            // Only an in task goes on to create the tasks that follow it automatically.
            if (wftNext.TType != CESEnum_wfTaskType.InTask)
                return retWiIds;

            string kks = "";
            string[] kk_rtf0 = null;
            bool kkCheck = true;
            foreach (cNewFormInfo oNewFm in oNewFormInfos.Values)
            {
                // For each new form, _CheckNextWfts returns a comma list of following task ids; an
                // empty list means none is created.
                kks = _CheckNextWfts(oNewFm.kk, wft.RtIdNew, oNewFm.rcId, oNewFm.wftId, wf, false);
                if (!string.IsNullOrEmpty(kks))
                {
                    kk_rtf0 = kks.Split(',');
                    kkCheck = true;
                    for (int ii = 0; ii < kk_rtf0.Length; ii++)
                    {
                        // kkCheck is passed negated; once a parallel in or start task has been
                        // created, later tasks for the same form are created with the check turned
                        // off.
                        wiIds = _CreateWorkItem(opUser, oNewFm.rcId, oNewFm.wiId, piId, int.Parse(kk_rtf0[ii]), wf,
                            oNewFm.kk, oNewFm.todoUserIds, oNewFm.rcDesc, wftNext, 
                            !kkCheck);

                        cWfTask task0 = wf.Tasks.ItemById(int.Parse(kk_rtf0[ii]));
                        if (task0.TType == CESEnum_wfTaskType.startTask || task0.TType == CESEnum_wfTaskType.InTask)
                        {
                            // Task10756-2: 并行分支想要实质去掉kkCheck判断必须要有个子案件锁机制判重，
                            // 此处暂区分并行的情况
                            if (task0.Flag == CESEnum_wftaskCoManner.parallel)
                                kkCheck = false;
                        }

                        if (wft.QuickOpen)
                        {
                            if (Pubfunc.f_itemExists(opUser.UserId.ToString(), oNewFm.todoUserIds))
                            {
                                Pubfunc.f_appItemToList(oNewFm.rcId + ":" + wiIds, ref m_oCommitInfo.openIds);
                            }
                        }

                        Pubfunc.f_appItemToList(wiIds, ref retWiIds);
                    }
                }
            }
            return retWiIds;
        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            // The source recordset is disposed on every exit path, including early returns and
            // errors.
            rs?.Dispose();
        }
    }

    /// <summary>
    /// kk给定时，表示前提任务在客户端形成数据；否则表示前提任务在DB形成数据。
    /// </summary>
    private void _CreateTransWi_Data(IESRecordset rs, BOTable dt, string fromRcId, string newRcId, string newWiId,
        cWfTask wft, ESRtTable oRtt, CESType_Operator opUser, ref Dictionary<int, string> autoIds,
        string kk = "", bool skipPicOrLink = false,
        cWftFlds editableFlds = null)
    {
        // The new record is appended at index RecordNum, so repeated calls on one BOTable add
        // rows; ExcelServerRn stores this index plus one, for example 0 becomes 1.
        int recNo = dt.RecordNum;

        ESRtField oFld = null;
        List<int> rtfIds = new List<int>();
        // Target field ids this table receives from the transfer. A repeating table with none adds
        // no row, while a simple table still gets its system columns.
        rtfIds = wft.DataTrans.ToRtfIdList_(oRtt.Id);
        if (rtfIds.Count == 0 && oRtt.Style != CESEnum_TabStyle.simple)
            return;

        object objFldValue = null;
        bool isnull = false;
        List<string> fromToRcIds = new List<string>();
        string file_Id = "";

        #region for tran form, add field values
        foreach (int fId in rtfIds)
        {
            oFld = oRtt.Fields.ItemById(fId);
            // The source column is named F plus the target field id; a null value sets the field
            // to the clear state rather than normal.
            objFldValue = rs.get_fields("F" + fId.ToString());
            isnull = objFldValue == null;
            try
            {
                dt.SetFldValue(oFld.RealName, objFldValue, recNo, false, null,
                    isnull ? Enum_FldValueState.clear : Enum_FldValueState.normal);
            }
            catch (Exception ex)
            {
                throw new ESProgException(string.Format("表 \"{0}\": {1}", dt.TableName, ex.Message));
            }

            // Picture and link fields hold a file id; the file is copied from the source case to
            // the new case, and fromToRcIds stops the same file being copied twice in one call.
            if (!isnull && objFldValue.ToString() != "")
            {
                if (oFld.BaseType == CESEnum_BaseType.esBaseTypePic ||
                    oFld.BaseType == CESEnum_BaseType.esBaseTypeLink)
                {
                    // Copying is skipped for _wi tables, which receive skipPicOrLink true.
                    if (!skipPicOrLink) // Task11836: 不复制[_wi表]中图与链接
                    {
                        file_Id = objFldValue.ToString();
                        if (!fromToRcIds.Contains(newRcId + "-" + file_Id))
                        {
                            _InitPic();
                            if (oFld.BaseType == CESEnum_BaseType.esBaseTypePic)
                            {
                                this.m_oESPic.CopyPic_(fromRcId, newRcId,
                                    wft.RtIdNew, kk,
                                    CESEnum_PicOrLink.ePic, file_Id, fId);
                            }
                            if (oFld.BaseType == CESEnum_BaseType.esBaseTypeLink)
                            {
                                this.m_oESPic.CopyPic_(fromRcId, newRcId,
                                    wft.RtIdNew, kk,
                                    CESEnum_PicOrLink.eLink, file_Id, fId);
                            }
                            fromToRcIds.Add(newRcId + "-" + file_Id);
                        }
                    }
                }
            }
        }
        #endregion

        #region 自动编号字段
        // Task11950-2 编号既不在根任务使用，也不在 转填表单的编号设置中出现。
        // 自动生成部分局部变量一定要在循环外初始化
        string newSta = "";
        ESStdAutoId oAid = null;
        bool noBindNoId = false;
        bool staReady = false;

        // Auto-number fields that the transfer does not fill get a number here; with editableFlds
        // given, only those fields editable in the next task are considered.
        List<int> autoRtfIds = oRtt.RtfIds_AutoId;
        foreach (int rtfId in autoRtfIds)
        {
            if (!rtfIds.Contains(rtfId))
            {
                if (editableFlds != null)
                    if (!editableFlds.ContainsId(rtfId))
                        continue;

                // A _wi table (name ending in _wi or, when bracketed, _wi]) reuses the number the
                // data table got in the previous call.
                if (dt.TableName.ToLower().EndsWith("_wi") || dt.TableName.ToLower().EndsWith("_wi]"))//._wi表
                {
                    if (autoIds != null)
                        if (autoIds.ContainsKey(rtfId))
                        {
                            oFld = oRtt.Fields.ItemById(rtfId);
                            // 目前不会出现 _wi表中的编号未包含 _wi 表以前色编号的情况
                            dt.SetFldValue(oFld.RealName, autoIds[rtfId], recNo, false, null, Enum_FldValueState.normal);
                            continue;
                        }
                }

                // 未找到，就生成
                if (m_oIdRepo == null)
                {
                    m_oIdRepo = new ESStdAutoIdRepo();
                    m_oIdRepo.JoinTrans(this);
                }
                oFld = oRtt.Fields.ItemById(rtfId);
                // Auto-id definitions are cached in m_oAutoIds by standard id, so each is loaded
                // once; a failed load raises the repository's ErrInfo.
                if (m_oAutoIds.ContainsId(oFld.StdId))
                {
                    oAid = m_oAutoIds.ItemById(oFld.StdId);
                }
                else
                {
                    oAid = m_oIdRepo.GetOne(oFld.StdId);
                    if (oAid == null)
                        ThrowError(m_oIdRepo.ErrInfo);
                    m_oAutoIds.Add(oAid.Name, oAid, oFld.StdId);
                }
                #region 看是否每次都需要生成
                // Bound case-value parts are filled from the source row. staReady becomes true
                // when a bound field is missing from the row or empty, and noBindNoId comes from
                // the field's first standard.
                noBindNoId = oFld.FldStdList.Item(0).NoBindNoId;
                staReady = false;
                foreach (ESRtFldStd_BindTo it in oFld.FldIdBinds)
                {
                    if (it.Type == CESEnum_IdPartType.thisCaseVar)
                    {
                        #region 由本项关联的数据项计算得到  ---- 取到已经存在的值。
                        if (rs.TryGetFieldIndex("F" + it.BindRtfId.ToString()) < 0)
                        {
                            staReady = true;     // bindRtfId项不存在
                        }
                        else
                        {
                            string bindFldValue = rs.get_fields("F" + it.BindRtfId.ToString(), "").ToString();
                            m_oIdRepo.SetPartText_(oFld.StdId, bindFldValue, it.PartId);
                            if (string.IsNullOrEmpty(bindFldValue))
                                staReady = true;
                        }
                        #endregion
                    }
                }
                #endregion

                // A number is skipped only when both noBindNoId and staReady are true; "&" on
                // bools has no short-circuit but no side effect here.
                if (!(noBindNoId & staReady))
                {
                    newSta = m_oIdRepo.NewId(oAid.Name, m_oConnState.loginInfo.sesId, newRcId, newWiId, 1, opUser.UserId);
                    dt.SetFldValue(oFld.RealName, newSta, recNo, false, null, Enum_FldValueState.normal);

                    // 保存编号表的_wi记录中
                    if (!dt.TableName.ToLower().EndsWith("_wi") && !dt.TableName.ToLower().EndsWith("_wi]"))
                    {
                        if (autoIds == null)
                            autoIds = new Dictionary<int, string>();
                        autoIds.Add(rtfId, newSta);
                    }
                }
            }
        }
        #endregion

        // System columns tie the row to its template, new case and work item; ExcelServerCn is
        // always 0.
        dt.SetFldValue("ExcelServerRtId", oRtt.RtId, recNo, false, null, Enum_FldValueState.normal);
        dt.SetFldValue("ExcelServerRcId", newRcId, recNo, false, null, Enum_FldValueState.normal);
        dt.SetFldValue("ExcelServerWiId", newWiId, recNo, false, null, Enum_FldValueState.normal);
        dt.SetFldValue("ExcelServerRn", recNo + 1, recNo, false, null, Enum_FldValueState.normal);
        dt.SetFldValue("ExcelServerCn", 0, recNo, false, null, Enum_FldValueState.normal);

        // After a _wi table the remembered numbers are dropped, so the next case generates fresh
        // ones; this relies on each data-table call preceding its _wi call.
        if (dt.TableName.ToLower().EndsWith("_wi") || dt.TableName.ToLower().EndsWith("_wi]"))
        {
            autoIds = null;
        }
    }
    /// <summary>
    /// Creates the picture/link helper once, joins it to this transaction, and loads its NFS
    /// settings before the first copy.
    /// </summary>
    private void _InitPic()
    {
        if (this.m_oESPic == null)
        {
            this.m_oESPic = new ESCasePic();
            this.m_oESPic.JoinTrans(this);
            this.m_oESPic.GetNFSInfo();
        }
    }
    /// <summary>
    /// 将前提任务的传递数据写入客户端存储表，并以新的kk标记。
    /// </summary>
    private void _CreateTransWi_LocalData(IESRecordset rs, BOTable dt, cWfTask wft, ESRtTable oRtt, string newKk)
    {
        // Appends one row at index RecordNum. Local columns use the same F<id> names as the
        // source, and a repeating table with no transferred fields gets no row.
        int recNo = dt.RecordNum;

        List<int> rtfIds = new List<int>();
        rtfIds = wft.DataTrans.ToRtfIdList_(oRtt.Id);
        if (rtfIds.Count == 0 && oRtt.Style != CESEnum_TabStyle.simple)
            return;

        object objFldValue = null;
        bool isnull = false;
        string fldname = "";
        foreach (int fId in rtfIds)
        {
            fldname = "F" + fId.ToString();
            objFldValue = rs.get_fields(fldname);
            isnull = objFldValue == null;
            // A null source value sets the clear state, the same as on the server side.
            dt.SetFldValue(fldname, objFldValue, recNo, false, null,
                isnull ? Enum_FldValueState.clear : Enum_FldValueState.normal);
        }

        // kk and rn are written to the same record recNo as the field values.
        dt.SetFldValue("kk", (newKk), recNo, false, null, Enum_FldValueState.normal);
        dt.SetFldValue("rn", recNo + 1, recNo, false, null, Enum_FldValueState.normal);
    }
}
