/*
 * Copies form data between the per-work-item "_wi" tables and the case tables of a report
 * template, and moves workflow steps forward or back. Copies run from a work item to its case
 * (_DealData_Wi2Rc), from a case to a new work item (_DealData_Rc2Wi), and as deletes and field
 * clears. Commit, next-task selection and the backward search used by return and undo work on
 * ES_WorkItem, its link tables and views. Table definitions are cached per template id in m_hRtts
 * until ClearRtts empties it. SQL Server uses "update alias ... from" and other databases "update
 * table alias set ... from", so most statements come in two forms.
 */
using System;
using System.Collections.Generic;

using System.Web;
using CLDBCommon;

public partial class cProcInstRepo : BOSet1
{
    #region

    /// <summary>
    /// Refreshes every case table of the work item's template from a source work item, then clears
    /// pictures and links for the fields the task marks to be cleared. Without BackData the source
    /// id stays empty, and _DealData_Wi2Rc then reads from the last done work item of the case.
    /// </summary>
    private void DealData_Wi2Rc_(cWorkItem x)
    {
        #region

        ESRtTables rtts = _GetRtts(x.RtId);
        cWorkflowRepo wfRepo = new cWorkflowRepo();
        wfRepo.Connect(m_oDba);
        // Comma list of field ids for task x.TId. It drives both the nulling of columns during the
        // copy and the picture and link clearing at the end.
        string fldsToBeCleared = wfRepo.GetWftFldsToBeCleared(x.TId);
        string fromWiId = "";

        if (x.BackData)
        {//把最大<=本环节的环节的数据赋到表单上
            BOTable wi = SubTable("ES_WorkItem");
            wi.ClearValuesAndFilter();
            wi.SetFilter("RcId", x.RcId);
            // Only normal, parallel and multi-fill work items are considered, so no other work
            // item type can become the source.
            wi.SetFilterIn("WiType",
                ((int)CESEnum_wiType.NormalWi).ToString() + "," +
                ((int)CESEnum_wiType.ParallelWi).ToString() +
                "," + ((int)CESEnum_wiType.MultiFillWi).ToString() + ",");
            wi.SetFilter("State", (int)CESEnum_wiState.wiState_Com, ">=");
            // Sorting by ComDate descending puts the most recent completion at row 0.
            if (!wi.GetList(false, "WiId", "ComDate desc", false, 1, false))
                ThrowError(wi.ErrInfo);
            // With no completed work item on the case there is nothing to copy from, so neither
            // the case tables nor the pictures are touched.
            if (wi.RecordNum == 0)
                return;
            fromWiId = wi.GetFldText("WiId", 0);
            // The new filter is added to the existing ones, so this query narrows to completions
            // strictly before x.ComDate. Example: completions at 10:00 and 12:00 with x.ComDate
            // 11:00 pick the 10:00 item. With x.ComDate 09:00 nothing is earlier, and the 12:00
            // item found above stays the source.
            wi.SetFilter("ComDate", x.ComDate, "<");
            if (!wi.GetList(false, "WiId", "ComDate desc", false, 1, false))
                ThrowError(wi.ErrInfo);
            if (wi.RecordNum > 0)
                fromWiId = wi.GetFldText("WiId", 0);
        }

        foreach (ESRtTable t in rtts)
            _DealData_Wi2Rc(t, x.RcId, fromWiId, fldsToBeCleared);

        // JoinTrans puts the clearing in the same transaction as the copies above, so a failure
        // there does not leave the cleared fields half done.
        cRepCaseRepo rcRepo = new cRepCaseRepo();
        rcRepo.JoinTrans(m_oDba);
        rcRepo.ClearPicAndLink_(x.RcId, fldsToBeCleared);
        #endregion
    }

    /// <summary>
    /// Stamps every case row of the case with the id of its last done work item, taken from
    /// ES_v_LastDoneWiIdOfRc, one table of the template at a time.
    /// </summary>
    private void DealData_Wi2Rc_UpdWiId_(cWorkItem x)
    {
        #region

        ESRtTables rtts = _GetRtts(x.RtId);
        string sql = "";

        foreach (ESRtTable t in rtts)
        {
            // The single "?" is bound to RcId. The view join then supplies the WiId value.
            sql = "update t set ExcelServerWiId=v.WiId from {0} t,ES_v_LastDoneWiIdOfRc v" +
                " where t.ExcelServerRcId=? and t.ExcelServerRCID=v.RcId ";

            if (m_oDba.DBMSType != DBMSTypes.SqlServer)
            {
                sql = "update {0} t set ExcelServerWiId=v.WiId from ES_v_LastDoneWiIdOfRc v" +
                " where t.ExcelServerRcId=? and t.ExcelServerRCID=v.RcId ";
            }

            // The table's RefName is placed into the statement as it stands.
            sql = string.Format(sql, t.RefName);
            cESParams ps = new cESParams();
            DBHelper.SetCol(ref ps, "RcId", x.RcId, ESDataTypes.ES_TEXT);
            // sql is passed by ref but is rebuilt at the top of each iteration, so a rewrite by
            // ExecSql cannot leak into the next table.
            m_oDba.ExecSql(ref sql, ps, "", false, 1, 0);
        }
        #endregion
    }
    #endregion

    #region

    /// <summary>
    /// Returns the table definitions of a template, cached in m_hRtts. A cached entry is reused
    /// only when it is non-null and non-empty. Otherwise the definitions are reloaded, and a
    /// template without tables is reported as an error before it is ever cached.
    /// </summary>
    private ESRtTables _GetRtts(string rtId)
    {
        #region

        ESRtTables rtts = null;

        if (m_hRtts.ContainsKey(rtId))
        {
            rtts = m_hRtts[rtId];
            if (rtts != null && rtts.Count > 0)
                return rtts;
        }
        ESRtTableRepo rtRepo = new ESRtTableRepo();
        rtRepo.Connect(m_oDba);
        rtts = rtRepo.GetAll(rtId, true, true);
        if (rtts == null)
            ThrowError(rtRepo.ErrInfo);
        if (rtts.Count == 0)
            ThrowError("Error in cProcInst._GetRtts: no tables defined on " + rtId);
        // From here until ClearRtts, every call for this template returns the same collection
        // without a database read.
        m_hRtts.Add(rtId, rtts);
        return rtts;
        #endregion
    }

    /// <summary>
    /// Empties the definition cache, so the next _GetRtts call for any template reloads from the
    /// database.
    /// </summary>
    internal void ClearRtts()
    {
        #region

        m_hRtts.Clear();
        #endregion
    }

    /// <summary>
    /// Deletes the rows of one work item from the "_wi" copy of every table of the template. An
    /// empty template id is a no-op.
    /// </summary>
    private void _DealData_DeleteWi(string rtId, string wiId)
    {
        #region

        if (string.IsNullOrEmpty(rtId))
            return;

        ESRtTables rtts = _GetRtts(rtId);

        // One BOTable is reused for all tables. Only its table name is switched per iteration, and
        // it joins the caller's transaction.
        BOTable table = new BOTable();
        table.JoinTrans(m_oDba);
        foreach (ESRtTable t in rtts)
        {
            table.SetTableName(t.Name + "_wi");
            table.AddField("ExcelServerRcId");
            table.AddField("ExcelServerWiId");

            table.SetFilter("ExcelServerWiId", wiId);
            if (!table.Delete(true, 0, -1))
                ThrowError(table.ErrInfo);
        }
        #endregion
    }

    /// <summary>
    /// 删除数据时不需要了解表单结构
    /// </summary>
    private void _DealData_DeleteRc(string rtId, string rcId = "", string wiId = "")
    {
        #region

        // Deletes case-table rows, not "_wi" rows. rcId takes precedence over wiId. When both are
        // empty the loop still runs but deletes nothing.
        if (string.IsNullOrEmpty(rtId))
            return;

        ESRtTables rtts = _GetRtts(rtId);

        BOTable table = new BOTable();
        table.JoinTrans(m_oDba);
        foreach (ESRtTable t in rtts)
        {
            table.SetTableName(t.RefName);
            table.AddField("ExcelServerRcId");
            table.AddField("ExcelServerWiId");

            if (rcId != "")
            {
                table.SetFilter("ExcelServerRcId", rcId);
                if (!table.Delete(true, 0, -1))
                    ThrowError(table.ErrInfo);
            }
            else if (wiId != "")
            {
                table.SetFilter("ExcelServerWiId", wiId);
                if (!table.Delete(true, 0, -1))
                    ThrowError(table.ErrInfo);
            }
        }
        #endregion
    }

    /// <summary>
    /// 撤销环节时清空后续环节的数据
    /// </summary>
    /// <param name="wiId"></param>
    private void _DealData_UndoClearFlds(string rtId, int tId, string wiId)
    {
        #region

        // Table definitions are loaded before the clear list is checked, so a template without
        // tables raises an error even when there is nothing to clear.
        ESRtTables rtts = _GetRtts(rtId);
        cWorkflowRepo wftRepo = new cWorkflowRepo();
        wftRepo.Connect(m_oDba);
        string clearFlds = wftRepo.GetWftFldsToBeCleared(tId);
        if (string.IsNullOrEmpty(clearFlds))
            return;
        string flds, sql;
        cESParams ps = new cESParams();
        // Each update has exactly one placeholder, so the same parameter set is reused for every
        // table.
        DBHelper.SetCol(ref ps, "WiId", wiId, ESDataTypes.ES_TEXT);

        foreach (ESRtTable t in rtts)
        {
            flds = "";
            foreach (ESRtField f in t.Fields)
            {
                // Virtual fields are left out of every statement this class generates.
                if (f.IsVirtual)
                    continue;
                // Field ids are matched as text against the comma list. Example: clearFlds "3,7"
                // and field Id 7 add "col=null" for that field's column.
                if (Pubfunc.f_itemExists(f.Id.ToString(), clearFlds, ","))
                    Pubfunc.f_appItemToList(string.Format("{0}=null", f.RealName), ref flds, ",");
            }
            // A table with no matching field gets no statement at all.
            if (!string.IsNullOrEmpty(flds))
            {
                sql = "update {0} set {1} where ExcelServerWiId=?";

                sql = string.Format(sql, SqlHelper.AddSquareBrackets(t.Name + "_wi", m_oDba.DBMSType), flds);
                m_oDba.ExecSql(ref sql, ps, "", false, 1, 0);
            }
        }
        #endregion
    }

    /// <summary>
    /// 刷新表单状态
    /// </summary>
    /// <param name="rcId"></param>
    private void _RefreshRcState(string rcId, string wiId)
    {
        #region

        // Updates the case's current work item, state and last-filler columns, but only while
        // ES_RepCase.WiId still equals wiId. State becomes 0 when the source work item has
        // IsFirst>0 and is not yet completed, and 1 otherwise.
        string sql = "";
        string thisWiId = wiId;
        sql = "update rc set wiId=v.WiId " +
            ",State=case when wi.IsFirst>0 and wi.State<" + ((int)CESEnum_wiState.wiState_Com).ToString() +
            " then 0 else 1 end " +
            ",LstFiller=wi.ComBy,LstFillerName=wi.ComByName " +
            ",replacerId_lstFill=wi.ComBy_A,replacerName_lstFill=wi.ComByName_A,lstFillDate=wi.ComDate " +
            "from ES_RepCase rc, ES_v_LastDoneWiIdOfRc v, ES_WorkItem wi " +
            "where rc.RcId=? and rc.WiId=? and rc.RcId=v.RcId and v.WiId=wi.WiId";

        if (m_oDba.DBMSType != DBMSTypes.SqlServer)
        {
            sql = "update ES_RepCase rc set wiId=v.WiId " +
            ",State=case when wi.IsFirst>0 and wi.State<" + ((int)CESEnum_wiState.wiState_Com).ToString() +
            " then 0 else 1 end " +
            ",LstFiller=wi.ComBy,LstFillerName=wi.ComByName " +
            ",replacerId_lstFill=wi.ComBy_A,replacerName_lstFill=wi.ComByName_A,lstFillDate=wi.ComDate " +
            "from ES_v_LastDoneWiIdOfRc v, ES_WorkItem wi " +
            "where rc.RcId=? and rc.WiId=? and rc.RcId=v.RcId and v.WiId=wi.WiId";
        }
        // Both statements bind their placeholders in the order RcId, WiId, so one parameter set
        // serves both.
        cESParams ps = new cESParams();
        DBHelper.SetCol(ref ps, "RcId", rcId, ESDataTypes.ES_TEXT);
        DBHelper.SetCol(ref ps, "WiId", thisWiId, ESDataTypes.ES_TEXT);
        m_oDba.ExecSql(ref sql, ps, "", false, 1, 0);

        // Acts as a fallback that uses the last work item rather than the last done one. If the
        // first update moved rc.WiId away from wiId, rc.WiId=? no longer matches and this
        // statement changes nothing. Example: rc.WiId A with last done B gives B, and this
        // statement is skipped. With no done item, the first statement matches nothing and this
        // one applies.
        sql = "update rc set wiId=v.WiId " +
            ",State=case when wi.IsFirst>0 and wi.State<" + ((int)CESEnum_wiState.wiState_Com).ToString() +
            " then 0 else 1 end " +
            ",LstFiller=wi.ComBy,LstFillerName=wi.ComByName " +
            ",replacerId_lstFill=wi.ComBy_A,replacerName_lstFill=wi.ComByName_A,lstFillDate=wi.ComDate " +
            "from ES_RepCase rc, ES_v_LastWiIdOfRc v, ES_WorkItem wi " +
            "where rc.RcId=? and rc.WiId=? and rc.RcId=v.RcId and v.WiId=wi.WiId";

        if (m_oDba.DBMSType != DBMSTypes.SqlServer)
        {
            sql = "update ES_RepCase rc set wiId=v.WiId " +
            ",State=case when wi.IsFirst>0 and wi.State<" + ((int)CESEnum_wiState.wiState_Com).ToString() +
            " then 0 else 1 end " +
            ",LstFiller=wi.ComBy,LstFillerName=wi.ComByName " +
            ",replacerId_lstFill=wi.ComBy_A,replacerName_lstFill=wi.ComByName_A,lstFillDate=wi.ComDate " +
            "from ES_v_LastWiIdOfRc v, ES_WorkItem wi " +
            "where rc.RcId=? and rc.WiId=? and rc.RcId=v.RcId and v.WiId=wi.WiId";
        }
        m_oDba.ExecSql(ref sql, ps, "", false, 1, 0);

        #endregion
    }

    /// <summary>
    /// 数据同步
    /// 
    /// </summary>
    /// <param name="t"></param>
    /// <param name="rcId"></param>
    /// <param name="toWiId"></param>
    /// <param name="rtfIdsToBeCleared"></param>
    private void _DealData_Wi2Rc(ESRtTable t, string rcId, string toWiId, string rtfIdsToBeCleared)
    {
        #region

        string fldNames = "", setFldNames = "", setFldValues = "";
        string pkRealName = "";
        object fldValue = null;

        foreach (ESRtField f in t.Fields)
        {
            // The identity column is kept out of every column list and only serves as the match
            // key in the identity branch.
            if (f.IsIdentity)
            {
                pkRealName = f.RealName;
                continue;
            }
            if (f.IsVirtual)
                continue;
            Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(f.RealName, m_oDba.DBMSType), ref fldNames, ",");
            if (Pubfunc.f_itemExists(f.Id.ToString(), rtfIdsToBeCleared, ","))
            {
                // One null must be added per cleared column, so the select list stays aligned
                // position by position with fldNames.
                Pubfunc.f_appItemToList("null", ref setFldValues, ",", true);
                Pubfunc.f_appItemToList(string.Format("{0}=null", SqlHelper.AddSquareBrackets(f.RealName, m_oDba.DBMSType)), ref setFldNames);
            }
            else
            {
                Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(f.RealName, m_oDba.DBMSType), ref setFldValues, ",");
                Pubfunc.f_appItemToList(string.Format("{0}=wi.{0}", SqlHelper.AddSquareBrackets(f.RealName, m_oDba.DBMSType)), ref setFldNames);
            }
        }
        // System columns are appended in the same order to the insert list and the select list, so
        // each inserted column gets the value of the same name.
        fldNames += ",ExcelServerRcId,ExcelServerWiId,ExcelServerRn,ExcelServerCn,ExcelServerRtId,ExcelServerRc1";
        setFldValues += ",ExcelServerRcId,ExcelServerWiId,ExcelServerRn,ExcelServerCn,ExcelServerRtId,ExcelServerRc1";

        setFldNames += string.Format(",{0}=wi.{0}", "ExcelServerRcId");
        setFldNames += string.Format(",{0}=wi.{0}", "ExcelServerWiId");
        setFldNames += string.Format(",{0}=wi.{0}", "ExcelServerRn");
        setFldNames += string.Format(",{0}=wi.{0}", "ExcelServerCn");
        setFldNames += string.Format(",{0}=wi.{0}", "ExcelServerRtId");
        setFldNames += string.Format(",{0}=wi.{0}", "ExcelServerRc1");

        // Trimming removes the leading comma left when every field was identity or virtual.
        fldNames = fldNames.Trim(',');
        setFldValues = setFldValues.Trim(',');
        string fromWiId = "";
        string fromId = "";
        // Both forms carry one placeholder, bound below as FromId. Example: toWiId "W5" gives "?"
        // bound to W5. An empty toWiId gives the subquery with "?" bound to rcId.
        if (string.IsNullOrEmpty(toWiId))
        {
            fromWiId = "(select WiId from ES_v_LastDoneWiIdOfRc where RcId=?)";
            fromId = rcId;
        }
        else
        {
            fromWiId = "?";
            fromId = toWiId;
        }

        string sql = "";
        cESParams cnd = new cESParams();

        if (string.IsNullOrEmpty(pkRealName))
        {
            // Without a key to match rows on, all case rows of the case are removed and then
            // re-inserted from the source.
            sql = "delete {0} where ExcelServerRcId=?";
            sql = string.Format(sql, t.RefName);
            DBHelper.SetCol(ref cnd, "RcId", rcId, ESDataTypes.ES_TEXT);
            m_oDba.ExecSql(ref sql, cnd, "", false, 1, 0);

            sql = "insert into {0} ({1}) select {2} from {3} where ExcelServerWiId={4}";
            sql = string.Format(sql, t.RefName, fldNames, setFldValues,
                SqlHelper.AddSquareBrackets(t.Name + "_wi", m_oDba.DBMSType), fromWiId);
            cnd = new cESParams();
            DBHelper.SetCol(ref cnd, "FromId", fromId, ESDataTypes.ES_TEXT);
            m_oDba.ExecSql(ref sql, cnd, "", false, 1, 0);
            return;
        }

        //删除表单中的多余数据
        if (m_oDba.DBMSType != DBMSTypes.SqlServer)
            sql = "delete from {0} t";
        else
            sql = "delete t from {0} t";
        // Removes case rows whose identity value no longer exists in the source work item's rows.
        // "t.ExcelServerRcId=?" comes before the source placeholder, so RcId is bound first.
        sql += " where t.ExcelServerRcId=? and not exists(select 1 from {1} wi where wi.ExcelServerWiId={2} and wi.{3}=t.{3})";

        sql = string.Format(sql, t.RefName, SqlHelper.AddSquareBrackets(t.Name + "_wi", m_oDba.DBMSType), fromWiId, pkRealName);

        cnd = new cESParams();
        DBHelper.SetCol(ref cnd, "RcId", rcId, ESDataTypes.ES_TEXT);
        DBHelper.SetCol(ref cnd, "FromId", fromId, ESDataTypes.ES_TEXT);
        m_oDba.ExecSql(ref sql, cnd, "", false, 1, 0);

        //修改
        sql = "update t set {0} from {1} t,{2} wi where t.ExcelServerRcId=? and wi.ExcelServerWiId={3} and t.{4}=wi.{4}";

        if (m_oDba.DBMSType != DBMSTypes.SqlServer)
        {
            sql = "update {1} t set {0} from {2} wi where t.ExcelServerRcId=? and wi.ExcelServerWiId={3} and t.{4}=wi.{4}";
        }

        sql = string.Format(sql, setFldNames, t.RefName, SqlHelper.AddSquareBrackets(t.Name + "_wi", m_oDba.DBMSType),
            fromWiId, pkRealName);
        cnd = new cESParams();
        DBHelper.SetCol(ref cnd, "RcId", rcId, ESDataTypes.ES_TEXT);
        DBHelper.SetCol(ref cnd, "FromId", fromId, ESDataTypes.ES_TEXT);
        m_oDba.ExecSql(ref sql, cnd, "", false, 1, 0);

        //添加
        sql = "insert into {0} ({1}) select {2} from {3} wi where ExcelServerWiId={4}" +
            " and not exists (select 1 from {0} t where ExcelServerRcId=? and t.{5}=wi.{5})";

        sql = string.Format(sql, t.RefName, fldNames, setFldValues,
            SqlHelper.AddSquareBrackets(t.Name + "_wi", m_oDba.DBMSType),
            fromWiId, pkRealName);
        cnd = new cESParams();
        DBHelper.SetCol(ref cnd, "FromId", fromId, ESDataTypes.ES_TEXT);
        DBHelper.SetCol(ref cnd, "RcId", rcId, ESDataTypes.ES_TEXT);
        m_oDba.ExecSql(ref sql, cnd, "", false, 1, 0);
        #endregion
    }

    /// <summary>
    /// Copies every case row of rcId into the table's "_wi" copy and tags the copies with wiId. The
    /// one list {1} is used for both the insert and the select, so columns line up by name.
    /// </summary>
    private void _DealData_Rc2Wi(ESRtTable t, string rcId, string wiId)
    {
        #region

        string fldNames = "";
        // Identity fields are included as well, unlike in the other copy direction.
        for (int i = 0; i < t.Fields.Count; i++)
        {
            if (t.Fields.Item(i).IsVirtual)
                continue;
            if (fldNames != "")
                fldNames += ",";
            fldNames += t.Fields.Item(i).RealName;
        }
        // ExcelServerWiId is left out here because the statement supplies it from the first
        // parameter.
        fldNames += ",ExcelServerRtId,ExcelServerRcId,ExcelServerRn,ExcelServerCn,ExcelServerRc1";

        cESParams ps = new cESParams();

        string sql = "insert into {0}({1},ExcelServerWiId) select {1},? from {2} where ExcelServerRcId=?";
        sql = string.Format(sql, SqlHelper.AddSquareBrackets(t.Name + "_wi", m_oDba.DBMSType), fldNames, t.RefName);
        // The select's "?" for the new work item id comes before the where clause's "?", so wiId
        // is bound before rcId.
        DBHelper.SetCol(ref ps, "wiId", wiId, ESDataTypes.ES_TEXT);
        DBHelper.SetCol(ref ps, "rcId", rcId, ESDataTypes.ES_TEXT);
        m_oDba.ExecSql(ref sql, ps, "", false, 1, 0);
        #endregion
    }

    //完成的当前转办任务
    internal void GetFinishedWis_(string wiIds, ref Dictionary<string, string> finishedWis)
    {
        #region
        ClearValuesAndFilter();
        BOTable wi = SubTable("ES_WorkItem");
        wi.SetFilterIn("WiId", wiIds);
        // Sorting by RcId keeps each case's rows together, so each key is added once.
        // Dictionary.Add still throws if finishedWis already holds one of these case ids.
        if (!wi.GetList(false, "RcId,WiId,State,State1,IsFirst", "RcId,ComDate desc"))
            ThrowError(wi.ErrInfo);
        string lastRcid = "";
        string rcId = "";
        string doneWiIds = "";
        for (int i = 0; i < wi.RecordNum; i++)
        {
            if (wi.GetFldValue<int>("IsFirst", i) == 2 ||
                wi.GetFldValue<int>("State", i) == (int)CESEnum_wiState.wiState_Com)
            {
                rcId = wi.GetFldText("RcId", i);
                if (rcId != lastRcid)
                {
                    if (lastRcid != "")
                    {
                        // A new RcId closes the previous case's group before starting the next.
                        finishedWis.Add(lastRcid, doneWiIds);
                    }
                    lastRcid = rcId;
                    doneWiIds = "";
                }
                Pubfunc.f_appItemToList(wi.GetFldText("WiId", i), ref doneWiIds);
            }
        }
        // The last group is never closed inside the loop, so it is added here.
        if (lastRcid != "")
        {
            finishedWis.Add(lastRcid, doneWiIds);
        }
        #endregion
    }

    /// <summary>
    /// 根据FindNearestPrevWi的结果判断是否可以撤销操作
    /// </summary>
    /// <param name="wiId"></param>
    /// <param name="returnType"></param>
    /// <param name="prevWiId"></param>
    /// <param name="wiSet"></param>
    /// <param name="needUndoWis"></param>
    /// <param name="delIds"></param>
    /// <param name="otherPathWis">可能涉及到的前序活动的分支路线</param>
    /// <returns></returns>
    internal bool CanBack_(string wiId, CESEnum_wfTaskReturnType returnType, ref string prevWiId, ref cWorkItems wiSet,
        ref string needUndoWis, string delIds, ref string otherPathWis, string dealedWis)
    {
        #region
        bool hasTransWi = false;
        List<string> prevWis = new List<string>();
        string wiId2 = _FindNearestPrevWi(wiId, ref hasTransWi, prevWis);
        // A null otherPathWis means the caller does not collect branch items. Branches are
        // followed only when returning to the starter across more than one earlier branch.
        if (returnType == CESEnum_wfTaskReturnType.backToStarter && prevWis.Count > 1
            && otherPathWis != null)
        {
            string otherPathWiIds = CanBack_GetOtherPathWis(wiId2, prevWis, ref wiSet);
            if (!string.IsNullOrEmpty(otherPathWiIds))
            {
                foreach (string s in otherPathWiIds.Split(','))
                {
                    Pubfunc.f_appItemToList(s, ref otherPathWis);
                }
            }
        }
        // The early true answer leaves wiSet with only the branch resets made above.
        if (string.IsNullOrEmpty(wiId2) || (hasTransWi && returnType != CESEnum_wfTaskReturnType.backToSender))
        {
            prevWiId = "";
            return true;
        }
        // The resets below use whatever wiSet holds after the next steps of wiId2 are loaded. wiId
        // and the delIds items are reset only if wiId is among them.
        m_oWiRepo._GetNextSteps(wiId2, ref wiSet);
        if (wiSet.ContainsKey(wiId))
        {
            wiSet.Item(wiId).State = CESEnum_wiState.wiState_Wait;
            wiSet.Item(wiId).State1 = CESEnum_wiState1.wiState_Normal;
            if (!string.IsNullOrEmpty(delIds))
            {
                foreach (cWorkItem x in wiSet)
                {
                    if (Pubfunc.ItemExists(x.WiId, delIds))
                    {
                        wiSet.Item(x.WiId).State = CESEnum_wiState.wiState_Wait;
                        wiSet.Item(x.WiId).State1 = CESEnum_wiState1.wiState_Normal;
                    }
                }
            }
        }
        // needUndoWis is overwritten, not extended. Every completed multi-fill item in wiSet is
        // listed and set back to wait, while its State1 is left as is.
        needUndoWis = "";
        foreach (cWorkItem x in wiSet)
        {
            if (x.WiType == CESEnum_wiType.MultiFillWi && x.State == CESEnum_wiState.wiState_Com)
            {//多人填报已完成的环节需要撤销。
                Pubfunc.f_appItemToList(x.WiId, ref needUndoWis);
                x.State = CESEnum_wiState.wiState_Wait;
            }
        }
        // Co-signed items in dealedWis are reset whether or not wiId was found in wiSet.
        if (!string.IsNullOrEmpty(dealedWis))
        {//共签
            foreach (cWorkItem x in wiSet)
            {
                if (Pubfunc.f_itemExists(x.WiId, dealedWis))
                {
                    wiSet.Item(x.WiId).State = CESEnum_wiState.wiState_Wait;
                    wiSet.Item(x.WiId).State1 = CESEnum_wiState1.wiState_Normal;
                }
            }
        }
        bool rst = false;
        rst = CanUndo_(wiId2, ref wiSet);
        if (rst == true)
            prevWiId = wiId2;
        return rst;
        #endregion
    }

    /// <summary>
    /// 在否决回退操作中获得被退回的环节还原到wiSet
    /// </summary>
    /// <param name="wiId">被否决的环节</param>
    /// <param name="wis">回退环节中的两条及以上的分支</param>
    /// <param name="wiSet"></param>
    /// <returns></returns>
    private string CanBack_GetOtherPathWis(string wiId, List<string> wis, ref cWorkItems wiSet)
    {
        #region
        List<string> otherPath = new List<string>();
        List<string> prevWiList = new List<string>();
        string prevWiId = wiId;
        while (true)
        {
            bool hasTransWi = false;
            List<string> prevWis = new List<string>();
            string wiId2 = _FindNearestPrevWi(prevWiId, ref hasTransWi, prevWis);
            if (prevWis.Count > 1)
            {
                // Nested branches on the main chain are resolved for their effect on wiSet. The
                // returned ids are not kept.
                CanBack_GetOtherPathWis(wiId2, prevWis, ref wiSet);
            }
            // Stopping at an id already on the chain ends the walk even if the links form a loop.
            if (string.IsNullOrEmpty(wiId2) || prevWiList.Contains(wiId2))
                break;
            prevWiList.Add(wiId2);
            prevWiId = wiId2;
        }

        foreach (string s in wis)
        {
            if (s == wiId)
                continue;
            if (!otherPath.Contains(s))
            {
                otherPath.Add(s);
            }
            prevWiId = s;
            while (true)
            {
                bool hasTransWi = false;
                List<string> prevWis = new List<string>();
                string wiId2 = _FindNearestPrevWi(prevWiId, ref hasTransWi, prevWis);
                if (prevWis.Count > 1)
                {
                    string newPathWiIds = CanBack_GetOtherPathWis(wiId2, prevWis, ref wiSet);
                    if (!string.IsNullOrEmpty(newPathWiIds))
                    {
                        foreach (string s2 in newPathWiIds.Split(','))
                        {
                            otherPath.Add(s2);
                        }
                    }
                }
                // Reaching an item of the main chain marks the merge point, so that item itself is
                // not added.
                if (string.IsNullOrEmpty(wiId2) || prevWiList.Contains(wiId2))
                    break;
                if (!otherPath.Contains(wiId2))
                {
                    otherPath.Add(wiId2);
                }
                prevWiId = wiId2;
            }
        }
        foreach (string s in otherPath)
        {
            m_oWiRepo._GetNextSteps(s, ref wiSet);
            if (wiSet.ContainsKey(s))
            {
                wiSet.Item(s).State = CESEnum_wiState.wiState_Wait;
                wiSet.Item(s).State1 = CESEnum_wiState1.wiState_Normal;
            }
        }
        // Returns the collected ids joined by commas, in the order they were found.
        return string.Join(",", otherPath);
        #endregion
    }

    /// <summary>
    ///  查找第一个实体环节及之前所有的transWis
    /// </summary>
    /// <param name="wiId"></param>
    /// <param name="hasTrans"></param>
    /// <param name="prevWiList">存储可能经过的前序活动（及衍生的多分支活动组）</param>
    /// <returns></returns>
    private string _FindNearestPrevWi(string wiId, ref bool hasTrans, List<string> prevWiList = null)
    {
        #region
        BOTable table = SubTable("ES_v_PrevWi");
        table.ClearValuesAndFilter();
        table.SetFilter("NextWi", wiId);
        table.SetFilter("State", (int)CESEnum_wiState.wiState_Com);
        if (!table.GetList(false, "WiId,WiType,State", ""))
            ThrowError(table.ErrInfo);
        if (table.RecordNum == 0)
            return "";

        CESEnum_wiType wiType = CESEnum_wiType.NormalWi;
        string wiId2 = "";
        // WiId and WiType come back as two comma lists in matching row order, so index i pairs an
        // id with its type.
        string wiIds = table.LinkFldValue("WiId");
        string wiTypes = table.LinkFldValue("WiType");

        //如果有并发的合并环节之前的其他环节，则加入prevWiList
        string[] wList = wiIds.Split(',');
        string[] tList = wiTypes.Split(',');
        if (prevWiList != null && !string.IsNullOrEmpty(wiIds))
        {
            for (int i = 0; i < wList.Length; i++)
            {
                wiId2 = wList[i];
                // The type text is parsed as the enum's integer value.
                wiType = (CESEnum_wiType)int.Parse(tList[i]);
                if (wiType == CESEnum_wiType.NormalWi || wiType == CESEnum_wiType.MultiFillWi || wiType == CESEnum_wiType.ParallelWi)
                {
                    if (!prevWiList.Contains(wiId2))
                        prevWiList.Add(wiId2);
                }
                else
                {
                    // hasTrans only ever turns from false to true, so one transfer anywhere on the
                    // searched path stays recorded.
                    hasTrans = hasTrans || (wiType == CESEnum_wiType.TransWi);
                    wiId2 = _FindNearestPrevWi(wiId2, ref hasTrans, prevWiList);
                }
            }
        }
        //获得所有活动并发分支中位置最靠前的实体环节
        for (int i = 0; i < wList.Length; i++)
        {
            wiId2 = wList[i];
            wiType = (CESEnum_wiType)int.Parse(tList[i]);
            if (wiType == CESEnum_wiType.NormalWi || wiType == CESEnum_wiType.MultiFillWi || wiType == CESEnum_wiType.ParallelWi)
                break;
            hasTrans = hasTrans || (wiType == CESEnum_wiType.TransWi);
            wiId2 = _FindNearestPrevWi(wiId2, ref hasTrans, prevWiList);
            if (!string.IsNullOrEmpty(wiId2))
                break;
        }
        // If the loop ends without a break, this holds the last recursion's result, which may be
        // "".
        return wiId2;
        #endregion
    }

    private bool _CheckBack(string wiId, string wiIds, ref string undoWiIds)
    {
        #region
        cWorkItem wi = m_oWiRepo._GetOne(wiId);
        return false;
        #endregion
    }

    /// <summary>
    /// 完成环节
    /// </summary>
    /// <param name="opUser"></param>
    /// <param name="rcId"></param>
    /// <param name="kk"></param>
    /// <param name="wiId"></param>
    /// <param name="CommitSucceed"></param>
    /// <param name="IsFstSaveWi"></param>
    /// <param name="sPrompt"></param>
    /// <param name="OpenIds"></param>
    /// <param name="newWiIds"></param>
    /// <param name="tempSave"></param>
    /// <param name="RcDesc"></param>
    /// <param name="autoCommitType"></param>
    internal void
        CommitWorkItem_(CESType_Operator opUser, string rcId, string kk, string wiId,
        ref bool CommitSucceed, ref bool IsFstSaveWi,
        ref string sPrompt, ref string OpenIds, ref string newWiIds,
        bool tempSave = false, string RcDesc = "", Enum_AutoCommitType autoCommitType = Enum_AutoCommitType.None,
        bool initData = false, bool repcaseUpdated = false,
        string nextWftTodoUser = "", string piId = "", int wftId = 0, string rtId = "")
    {
        #region

        // Resets m_oCommitInfo, whose task names, user groups and open ids are read further down.
        this._InitCommitInfo();
        //wi信息
        cWorkItem wi = null;
        if (string.IsNullOrEmpty(piId))
            wi = m_oWiRepo._GetOne(wiId);
        else
        {
            wi = new cWorkItem();
            wi.RtId = rtId;
            wi.RcId = rcId;
            wi.PiId = piId;
            wi.WiId = wiId;
            wi.TId = wftId;
            wi.State = CESEnum_wiState.wiState_OnStartProc;
            wi.First = 2;
            wi.WiType = CESEnum_wiType.NormalWi;
        }

        // Runs in both modes, so even a temporary save goes through _MarkCompleted with the
        // tempSave flag.
        m_oWiRepo._MarkCompleted(wiId, opUser, tempSave, autoCommitType, wi.First, RcDesc, false);
        if (tempSave)
        {
            if (!string.IsNullOrEmpty(piId))
            {
                cWorkflowRepo wftRepo = new cWorkflowRepo();
                wftRepo.Connect(st);
                cWfTask oneTask = wftRepo.GetOneTask(wftId, true);
                wi.TodoUserIds = opUser.UserId.ToString();
                wi.CreByName = opUser.UserName;
                wi.TName = oneTask.TName;
                // Notices are sent only when the task enables at least one channel.
                if (oneTask.IfSendSms || oneTask.IfSendEmail || oneTask.IfSendNews || oneTask.IfSendWxAndDing)
                {
                    _CreateWi_Notice(opUser, oneTask, ref wi, kk, RcDesc);
                }
            }

            return;
        }
        cWorkflowRepo wf = new cWorkflowRepo();
        wf.Connect(st);
        cWfTask tmpTask = wf.GetOneTask(wi.TId, true);
        _makeEmailToWitodo(opUser, tmpTask, wi, kk, RcDesc);
        IsFstSaveWi = m_oWiRepo.CheckUniqueComWi(wi, opUser.UserId);

        string rtId_ = wi.RtId;
        string piId_ = wi.PiId;

        string s_nextWftIds = "";

        cWorkflow p = new cWorkflow();
        if (wi.WiType == CESEnum_wiType.MultiFillWi)
        {
            string wiId_ = "";
            // For multi-fill items the parallel check supplies the next task ids and may swap in
            // another work item id, which then becomes the predecessor of the new items. A false
            // result stops the commit here.
            if (!m_oWiRepo._CheckParaOk(wiId, opUser, ref wiId_, ref s_nextWftIds, ref p, rcId, kk))
            {
                return;
            }
            wiId = wiId_;
        }
        else
        {
            this._CheckNextWfts(kk, rtId_, rcId, wi.TId, ref s_nextWftIds, ref p);
        }


        // The process state is set to finished, though _UpdateProcInstState applies it only once
        // no work item of the process is at state 1 or below. OpenIds is not set on this path.
        if (string.IsNullOrEmpty(s_nextWftIds))
        {//流程结束
            this._UpdateProcInstState(piId_, (int)CESEnum_ProcInstState.CESEnum_ProcInstState_Finished);

            // An sPrompt of "@" keeps the caller's value and skips building the save prompt.
            if (!string.IsNullOrEmpty(wi.SavePrompt) && sPrompt != "@")
            {
                sPrompt = _GetSavePrompt(wi, m_oCommitInfo.nextTaskNames, m_oCommitInfo.nextUserIdsGroup);
            }
            return;
        }

        // For a read-only parallel item whose next work items already exist, nothing more is
        // created.
        if (wi.IfReadOnly && wi.WiType == CESEnum_wiType.ParallelWi &&
            m_oWiRepo.CheckWiExists_(rcId, s_nextWftIds))
            return;

        Dictionary<int, string> srcUsers = new Dictionary<int, string>(); //已选择的后续环节处理人 
        string[] nwftList = null;
        int wftId1 = 0;
        string todoUserIds = "";
        cWfTask t = null;
        if (!string.IsNullOrEmpty(nextWftTodoUser))
        {
            // Expected format is "taskId-userIds" entries joined by "|". Example: "12-u1,u2|15-u3"
            // gives {12:"u1,u2", 15:"u3"}. Entries with no '-' after the first character are
            // ignored, and a repeated task id throws from Dictionary.Add.
            nwftList = nextWftTodoUser.Split('|');
            int pos = -1;
            for (int i = 0; i < nwftList.Length; i++)
            {
                pos = nwftList[i].IndexOf('-');
                if (pos > 0)
                {
                    wftId1 = int.Parse(nwftList[i].Substring(0, pos));
                    todoUserIds = nwftList[i].Substring(pos + 1);
                    srcUsers.Add(wftId1, todoUserIds);
                }
            }
        }

        bool directGoOn = true;
        // s_nextWftIds holds task ids joined by commas, so each part parses as an int.
        nwftList = s_nextWftIds.Split(',');
        for (int i = 0; i < nwftList.Length; i++)
        {
            wftId1 = int.Parse(nwftList[i]);
            t = p.Tasks.ItemById(wftId1);
            todoUserIds = "";
            if (t.TType == CESEnum_wfTaskType.startTask ||
                t.TType == CESEnum_wfTaskType.task ||
                t.TType == CESEnum_wfTaskType.transTask)
            {
                if (srcUsers.ContainsKey(wftId1))
                {
                    todoUserIds = srcUsers[wftId1];
                }
                else
                {
                    _GetTaskUser(opUser, kk, t, piId_, ref todoUserIds, null);
                }
            }

            // Example: next tasks "4,5,6" with task 5 parallel create items 4 and 5 with false and
            // item 6 with true. directGoOn changes only after task 5's own item is created.
            Pubfunc.f_appItemToList(
                _CreateWorkItem(opUser, rcId, wiId, piId_, wftId1, p, kk,
                todoUserIds, RcDesc, null, !directGoOn), ref newWiIds);
            // Runs after each creation, so links from wiId to transfer items of any other task are
            // dropped task by task.
            _DeleteNextJoinLink(wiId, wftId1);
            if (t.TType == CESEnum_wfTaskType.startTask || t.TType == CESEnum_wfTaskType.task)
            {
                if (t.Flag == CESEnum_wftaskCoManner.parallel)
                {
                    directGoOn = false;
                }
            }
        }
        if (!string.IsNullOrEmpty(wi.SavePrompt) && sPrompt != "@")
        {
            sPrompt = _GetSavePrompt(wi, m_oCommitInfo.nextTaskNames, m_oCommitInfo.nextUserIdsGroup);
        }

        OpenIds = m_oCommitInfo.openIds;
        #endregion
    }

    /// <summary>
    /// 删除后续的subWiId，便于重新生成以后的流程实例。如果是从不同的环节转到同一个下步环节需要清理数据
    /// </summary>
    /// <param name="wiId"></param>
    private void _DeleteNextJoinLink(string wiId, int wftId)
    {
        string sql = "";
        cESParams ps = new cESParams();
        sql = "delete from es_wilink where prevWiId = ? and exists " +
        "(select 1 from es_workitem wi where es_wilink.WiId = wi.wiId and wi.wiType = ? and wi.tId <> ?)";
        DBHelper.SetCol(ref ps, "prevWiId", wiId);
        DBHelper.SetCol(ref ps, "wiType", (int)CESEnum_wiType.TransWi, ESDataTypes.ES_NUMBER);
        DBHelper.SetCol(ref ps, "tId", wftId, ESDataTypes.ES_NUMBER);
        m_oDba.ExecSql(ref sql, ps, "", false, 1, 0);

        // Reuses the same three parameters. SubWiId takes the first one, and the placeholder order
        // matches the first statement.
        sql = "delete from ES_VWiGroup where SubWiId = ? and exists " +
        "(select 1 from es_workitem wi where ES_VWiGroup.WiId = wi.wiId and wi.wiType = ? and wi.tId <> ?)";
        m_oDba.ExecSql(ref sql, ps, "", false, 1, 0);
    }

    /// <summary>
    /// Loads the next steps of task wftId through m_oDba2Server, returns the workflow in p and the
    /// qualifying next task ids in nextWftIds. A null workflow is reported with the repository's
    /// error.
    /// </summary>
    internal void _CheckNextWfts(string kk, string rtId, string rcId, int wftId,
        ref string nextWftIds, ref cWorkflow p, bool assignedTaskOnly = false)
    {
        cWorkflowRepo rfRepo = new cWorkflowRepo();
        rfRepo.Connect(m_oDba2Server);
        p = rfRepo.GetNextSteps_(rtId, wftId);
        if (p == null)
            ThrowError(rfRepo.ErrInfo);
        nextWftIds = _CheckNextWfts(kk, rtId, rcId, wftId, p, assignedTaskOnly);
    }
    /// <summary>
    /// 找到符合条件的下一任务
    /// 分支条件其实只需要第一个环节进行验证，
    /// 对于传错对象的角色环节处理人也验证，是否需要验证相关人想取值验证
    /// 是
    /// </summary>
    /// <param name="kk"></param>
    /// <param name="rtId"></param>
    /// <param name="rcId"></param>
    /// <param name="wftId"></param>
    /// <param name="p"></param>
    /// <returns></returns>
    private string _CheckNextWfts(string kk, string rtId, string rcId, int wftId, cWorkflow p, bool assignedTaskOnly = false)
    {
        #region

        try
        {
            string nextWftIds = "";
            cRuleAgent expAgent = new cRuleAgent();
            expAgent.Connect(m_oConnState, "", m_sLocalDbKey);

            cWfTask t = null;
            foreach (cWfLink l in p.Links)
            {
                t = p.Tasks.ItemById(l.TTId);
                // With assignedTaskOnly, targets whose handler authorization is notSpec are
                // skipped before their condition is evaluated.
                if (assignedTaskOnly && t.Auth.AuthType == CESEnum_wftaskAuthType.notSpec) continue;
                if ((!l.HasExp) ||
                    expAgent.AnswerIsTrue(l.ExpSpec, rtId, rcId, kk, l.FromTaskName))
                {//环节到环节类条件
                    Pubfunc.f_appItemToList(t.TId.ToString(), ref nextWftIds);
                }
            }
            return nextWftIds;
        }
        catch (Exception ex)
        {
            ThrowError("Error in cWorkItem.CheckNextWfts: " + ex.Message);
            return "";
        }
        #endregion
    }

    /// <summary>
    /// Sets the state of process instance piId only when none of its work items has State 1 or
    /// lower. Otherwise the statement updates no row.
    /// </summary>
    private void _UpdateProcInstState(string piId, int state)
    {
        string sql = "";
        cESParams cond = new cESParams();
        sql = "update ES_WfCase set State=? where PiId=? " +
                "and not exists(select 1 from ES_WorkItem where PiId=ES_WfCase.PiId and State<=1)";
        DBHelper.SetCol(ref cond, "State", state, ESDataTypes.ES_NUMBER);
        DBHelper.SetCol(ref cond, "PiId", piId, ESDataTypes.ES_TEXT);
        m_oDba.ExecSql(ref sql, cond, "", false, 1, 0);
    }
    #endregion
}
