/*
 * Decides what a user may do with table templates and the case records built from them, and hands
 * design ownership from one user to another. The template checks resolve a template by id, name or
 * number, then read per-user ACL views with max(...), so any granting row wins. The record check
 * builds one SQL query per granting ACL row and joins them with union; access is granted when the
 * combined query returns any row. The design handover runs as one transaction: it rewrites owner
 * columns, merges design ACL rows into the target user and, unless copying, removes the source
 * user's rows. Most public methods catch errors, record them with SetErr and return false, so
 * false can mean either denied or failed.
 */
using System;
using System.Xml;
using CLDBCommon;
using Newtonsoft.Json;

/// <summary>
/// 表模板权限列表
/// </summary>
public class cUserTmpAcl
{
    /// <summary> 用户表模板权限:导出 </summary>
    public bool export { get; set; }
    /// <summary> 用户表模板权限:导出列表 </summary>
    public bool exportList { get; set; }
    /// <summary> 用户表模板权限:打印 </summary>
    public bool print { get; set; }
    /// <summary> 用户表模板权限:本地保存 </summary>
    public bool saveLocal { get; set; }
    /// <summary> 用户表模板权限:删除明细 </summary>
    public bool deleteDetail { get; set; }
    /// <summary> 用户表模板权限:相关文档 </summary>
    public bool relaDoc { get; set; }
    /// <summary> 用户表模板权限:可新建 </summary>
    public bool create { get; set; }
    /// <summary> 用户表模板权限:可锁定 </summary>
    public bool canLock { get; set; }
    /// <summary> 用户表模板权限:可解锁 </summary>
    public bool canUnLock { get; set; }
    /// <summary> 用户表模板权限:全局只读 </summary>
    public bool read { get; set; }
    /// <summary> 用户表模板权限:保存系统列 </summary>
    public bool allowSysCol { get; set; }
    /// <summary> 用户表模板权限:初始化 </summary>
    public bool initData { get; set; }
    /// <summary> 用户表模板权限:用户初始化图片 </summary>
    public bool initPic { get; set; }
    /// <summary> 用户表模板权限:用户流程操作权限 </summary>
    public bool wfProc{ get;set; }
    /// <summary> 用户表模板权限:批量更新 </summary>
    public bool batchUpd { get; set; }
}

/// <summary>
/// Permission checks and design handover over the database handle m_oDba, the login state st and
/// the error and transaction helpers it inherits from BaseDBOperator.
/// </summary>
public class cACMgr : BaseDBOperator
{

    /// <summary>
    /// 用户是否可以新建案卡(这里的当前用户指的是属于角色、权限相关的条件)
    /// </summary>
    public bool UserCanNewCase(CESEnum_KeyName keyType, string key, int userId, ref string rtId, ref cUserTmpAcl userTmpAcl)
    {
        // The single op collection carries positional values for the ? markers; rs is closed in
        // finally on every exit path.
        string sql = "";
        CLDBCommon.cESParams op = new CLDBCommon.cESParams();
        CLDBCommon.IESRecordset rs = null;

        try
        {
            // An id key is taken as the template id directly, with no lookup, so a nonexistent id
            // falls through to the ACL query.
            if (keyType == CESEnum_KeyName.esById)
            {
                rtId = key;
            }
            else
            {
                // rtId
                switch (keyType)
                {
                    // Only name and number lookups are supported here; any other key type leaves
                    // sql empty and returns false below.
                    case CESEnum_KeyName.esbyname: sql = "select rtId from ES_Tmp where rtName=?"; break;
                    case CESEnum_KeyName.esByNo: sql = "select rtId from ES_Tmp where rtNo=?"; break;
                    default: sql = ""; break;
                }
                if (string.IsNullOrEmpty(sql))
                    return false;
                // Binds key to the single ? in whichever lookup was chosen.
                DBHelper.SetCol(ref op, "key", key, CLDBCommon.ESDataTypes.esVarChar);
                rs = m_oDba.ExecQuery(sql, op, "");
                if (rs.eof)
                    return false;
                // rtId is written back to the caller before the ACL check, so it is set even when
                // the method later returns false.
                rtId = rs.get_fieldsText("rtId");
                if (string.IsNullOrEmpty(rtId))
                    return false;
            }

            // UserTmpAcl replaces the caller's object through ref, so the caller receives every
            // flag it filled, while this method reports only the create flag.
            if (!UserTmpAcl(userId, rtId, ref userTmpAcl)) return false;
            return userTmpAcl.create;
        }
        catch (Exception ke)
        {
            // Errors are recorded rather than rethrown; a false result must be checked against the
            // error info to tell denial from failure.
            this.SetErr("Error in cAcMgr.UserCanNewCase: " + ke.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            if (rs != null)
                rs.Close();
        }

    }

    /// <summary>
    /// 用户是否可以在某个对象上新建文字案卡
    /// </summary>
    public bool UserCanNewWord(CESEnum_KeyName keyType, string key, int userId, ref string rtId)
    {
        // Same shape as UserCanNewCase, but the template comes from a view that also yields the
        // object id used for the ACL check.
        string sql = "";
        CLDBCommon.cESParams op = new CLDBCommon.cESParams();
        CLDBCommon.IESRecordset rs = null;
        int objId = 0;

        try
        {
            // 获取rtId和objId
            switch (keyType)
            {
                // Unlike UserCanNewCase, an id key is also queried, so an unknown id returns false
                // here.
                case CESEnum_KeyName.esById: sql = "select rtId,objId from ES_v_TmpWord where rtId=?"; break;
                case CESEnum_KeyName.esbyname: sql = "select rtId,objId from ES_v_TmpWord where rtName=?"; break;
                case CESEnum_KeyName.esByNo: sql = "select rtId,objId from ES_v_TmpWord where rtNo=?"; break;
                default: sql = ""; break;
            }
            if (string.IsNullOrEmpty(sql))
                return false;
            DBHelper.SetCol(ref op, "key", key, CLDBCommon.ESDataTypes.esVarChar);
            rs = m_oDba.ExecQuery(sql, op, "");
            if (rs.eof)
                return false;
            rtId = rs.get_fieldsText("rtId");
            objId = rs.get_fieldsInt("objId");
            // A missing template id or an object id of 0 is treated as not found.
            if (string.IsNullOrEmpty(rtId) || objId == 0)
                return false;

            // 判断
            sql = "select max(CreateWord) as c ";
            sql += " from ES_v_BoAclUser ";
            sql += " where userId = ? and objId = ? ";
            // Clearing is required; otherwise the earlier key value would stay first in op and
            // bind to the userId marker.
            op.Clear();
            DBHelper.SetCol(ref op, "userId", userId, CLDBCommon.ESDataTypes.esInt);
            DBHelper.SetCol(ref op, "objId", objId, CLDBCommon.ESDataTypes.esInt);
            rs = m_oDba.ExecQuery(sql, op, "");
            if (rs.eof)
                return false;
            // The aggregate must equal exactly 1 for a grant.
            return rs.get_fieldsInt("c") == 1;

        }
        catch (Exception ke)
        {
            this.SetErr("Error in cAcMgr.UserCanNewWord: " + ke.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            if (rs != null)
                rs.Close();
        }
    }

    /// <summary>
    /// 用户对某个案卡的只读、可读权限，这里的只读代表着，用户在客户端无法修改这张卡上面的相关内容，同时无法删除，这张卡，但是用户可以在客户端中打印、电子签章、查看轨迹等等操作。<br/>
    /// 这个功能主要应用于弹窗获取参数的工况中
    /// </summary>
    /// <param name="rtId">可以不填</param>
    /// <param name="readOnly">true则为获取只读权限，很大的权限限制</param>
    public bool OpenAuthForRcIdByUser(string rcId, int userId, string rtId = "", bool readOnly = true)
    {
        // Passes an empty template id, so the inner method resolves the template from the record;
        // the hidden-column result is discarded here.
        try
        {
            string hiddenFlds = "";
            return OpenAuthForRcIdByUser_(ref hiddenFlds, "", rcId, userId, readOnly);
        }
        catch (Exception ke)
        {
            // The inner method reports its own failures through ThrowError; this catch turns
            // anything that escapes into a recorded error and false.
            this.SetErr("Error in cACMgr.OpenAuthForRcIdByUser: " + ke.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Returns whether the user may open record rcId, read-only when readOnly is true or for update
    /// when it is false, and outputs through hiddendFlds the hidden columns shared by the user's
    /// ACL rows; rtts lets a caller pass an already loaded table set.
    /// </summary>
    internal bool OpenAuthForRcIdByUser_(ref string hiddendFlds, string rtId, string rcId, int userId, bool readOnly = true, ESRtTables rtts = null)
    {
        CLDBCommon.IESRecordset rs = null;
        try
        {
            string sql = "";
            CLDBCommon.cESParams op = new CLDBCommon.cESParams();


            // 取得有效只读权限幅度以及对应的隐藏列
            if (st.loginInfo.loginType == CESEnum_LoginType.logWxMp)
            {
                // For logWxMp logins, ACL rows are not consulted: the record must be active and
                // carry the login's OpenId; an empty OpenId denies, and hiddendFlds is left
                // unchanged.
                if (string.IsNullOrEmpty(st.loginInfo.openId))
                    return false;
                // Values are inlined into quoted literals, with single quotes doubled by _SqlStr.
                sql = @"select 1 from ES_RepCase rc where rc.RcId='{0}' and rc.OpenId='{1}' and rc.State=1";
                sql = string.Format(sql, _SqlStr(rcId), _SqlStr(st.loginInfo.openId));
                rs = m_oDba.ExecQuery(sql);
                return !rs.eof;

            }
            if (string.IsNullOrEmpty(rtId))
            {
                // Without a template id, the ACL rows are found through the record's own template,
                // and only if the record is active; the template id is then read from the first
                // row.
                sql = @"select a.* from ES_v_TmpAclUser_rf a, ES_RepCase rc where rc.RcId='{0}' and rc.RtId=a.RtId and a.UserId={1} and rc.State=1";
                sql = string.Format(sql, _SqlStr(rcId), userId);
                rs = m_oDba.ExecQuery(sql);
                if (rs.eof)
                    return false;
                rtId = rs.get_fieldsText("RtId");
            }
            else
            {
                // With a template id, only the ACL rows are fetched here; the record's existence
                // and state are enforced later by baseSql.
                sql = @"select a.* from ES_v_TmpAclUser_rf a where a.RtId='{0}' and a.UserId={1}";
                sql = string.Format(sql, _SqlStr(rtId), userId);
                rs = m_oDba.ExecQuery(sql);
                if (rs.eof)
                    return false;
            }

            // First pass over the ACL rows combines their hidden-column lists; the second pass
            // below needs the same rows, hence MoveFirst later.
            int cRows = 0;
            string hf = "";
            string nhf = "";  // 隐藏列的交集
            while (!rs.eof)
            {
                hf = rs.get_fieldsText("HiddenFlds", "");
                // Any row with no hidden columns clears the result and stops the pass, so one
                // unrestricted row leaves nothing hidden.
                if (hf == "")
                {
                    nhf = "";
                    break;
                }
                if (cRows == 0)
                {
                    // The first row seeds the result; each later row is combined with it through
                    // f_setMixed on comma-separated lists.
                    nhf = hf;
                }
                else
                {
                    nhf = Pubfunc.f_setMixed(hf, nhf, ',');
                }
                cRows++;
                rs.MoveNext();
            }

            hiddendFlds = nhf;

            // 搜索表达式
            rs.MoveFirst();
            // Every per-row query starts from this base, which pins the record id and requires
            // State=1.
            string baseSql = @"select RcId from ES_RepCase where RcId='{0}' and State=1";
            baseSql = string.Format(baseSql, _SqlStr(rcId));
            string baseSql1 = "";
            sql = "";
            // rtts1 reuses the caller's table set when given; RA is created lazily so the rule
            // agent is built at most once per call.
            CESEnum_TmpReadScope nS = CESEnum_TmpReadScope.All;
            ESRtTables rtts1 = rtts;
            cRuleAgent RA = null;
            while (!rs.eof)
            {
                // Rows without read permission grant nothing and are skipped.
                if (rs.get_fieldsInt("R") == 0)
                {
                    rs.MoveNext();
                    continue;
                }

                // When update access is asked for, rows without the U flag are skipped as well.
                if ((!readOnly) && (rs.get_fieldsInt("U") == 0))
                {
                    rs.MoveNext();
                    continue;
                }

                nS = (CESEnum_TmpReadScope)rs.get_fieldsInt("ReadScope");

                baseSql1 = baseSql;
                // SelfUpd limits update access to records the user filled, by extending this row's
                // copy of the base query.
                if ((!readOnly) && rs.get_fieldsInt("SelfUpd") == 1)
                    // 可修改时 不能修改其他人的 (隐藏列不影响)
                {
                    baseSql1 = baseSql1 + string.Format(@" and ES_RepCase.fillUser={0} ", userId);
                }


                // Data-driven scope loads the template tables and the rule agent once and lets the
                // helper append its own union terms directly into sql.
                if (nS == CESEnum_TmpReadScope.byData)
                {
                    if (rtts1 == null)
                    {
                        rtts1 = _GetRtts(rtId);
                    }
                    if (RA == null)
                    {
                        RA = new cRuleAgent();
                        RA.Connect(this.m_oConnState, "", m_sLocalDbKey);
                        RA.InitForApp(rtId, userId, "", "", "", null, null);
                    }
                    _AppendWhereClause_ByData(rtts1, baseSql1, rs.get_fieldsText("ByFlds", ""), userId, RA, rs.get_fieldsText("ExpSpec", ""), ref sql);
                }
                else
                {
                    // Other scopes append one filter to this row's copy of the base, which is then
                    // joined to the combined query with union all.
                    _AppendWhereClause(nS, ref baseSql1, userId, rs.get_fieldsInt("PartInProc") != 0, rs.get_fieldsInt("FillBySub") != 0);

                    Pubfunc.f_appItemToList(baseSql1, ref sql, " union all ");
                }

                rs.MoveNext();
            }

            // No row survived the skips, so no query grants access.
            if (string.IsNullOrEmpty(sql))
                return false;

            // The ACL recordset is closed before rs is reused; op stays empty because every value
            // is already inlined in the text.
            rs.Close();
            rs = null;
            rs = m_oDba.ExecQuery(sql, op, "");
            // Any row means at least one ACL row's scope covers the record, e.g. a Self row for
            // user 5 matches when fillUser is 5 even if a sameDept row does not.
            return !rs.eof;
        }
        catch (Exception ke)
        {
            // Reports through ThrowError instead of SetErr, unlike the public methods.
            ThrowError("Error in cACMgr.OpenAuthForRcIdByUser: " + ke.Message);
            return false;
        }
        finally
        {
            if (rs != null)
                rs.Close();
        }
    }

    /// <summary>
    /// Doubles single quotes so a value can sit inside a quoted SQL literal; null is returned as is
    /// and string.Format then renders it as empty.
    /// </summary>
    private static string _SqlStr(string s)
    {
        return s == null ? s : s.Replace("'", "''");
    }

    /// <summary>
    /// Rebuilds a comma-separated list from the integers ToIntArray returns, for pasting into in
    /// (...) lists; null or empty is returned unchanged so callers' emptiness checks skip the step.
    /// </summary>
    private static string _IntList(string ids)
    {
        if (string.IsNullOrEmpty(ids))
            return ids;
        return string.Join(",", Pubfunc.ToIntArray(ids, ','));
    }

    /// <summary>
    /// Appends to sql1 the condition for one read scope, written against the fillDept and fillUser
    /// columns of ES_RepCase in the base query, then formats userId into {0}.
    /// </summary>
    private void _AppendWhereClause(CESEnum_TmpReadScope iReadScope, ref string sql1, int userId, bool partInProc = false, bool fillBySub = false)
    {
        switch (iReadScope)
        {
            // dept
            case CESEnum_TmpReadScope.sameDept:
                // The user's department must be the department that filled the record.
                sql1 = sql1 + @" and exists(select 1 from ES_v_User where deptId=fillDept and userId={0})";
                sql1 = string.Format(sql1, userId);
                break;
            // org
            case CESEnum_TmpReadScope.sameOrg:
                // The user's department and the filling department must map to the same
                // organisation through ES_v_DeptOrg_1.
                sql1 = sql1 + @" and exists (select 1 from ES_v_User a,ES_v_DeptOrg_1 b,ES_v_DeptOrg_1 c where a.deptId = b.deptId and b.orgid = c.orgid and c.deptId = fillDept and a.userId = {0})";
                sql1 = string.Format(sql1, userId);
                break;

            // Same organisation, or the user's organisation id appears dot-delimited in the
            // filling department's Path; the dots stop partial matches, e.g. Path .1.12.30.
            // contains .12. but not .2.
            case CESEnum_TmpReadScope.ownOrgAndSubDept:
                // The three branches differ only in how the dotted string is built: N'' literals
                // with + for SQL Server, fCONCAT for MySQL and CONCAT otherwise.
                if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_SQLSERVER)
                {
                    sql1 = sql1 + @" and exists (select 1 from ES_v_User a,ES_v_DeptOrg_1 b,ES_v_DeptOrg_1 c where a.deptId = b.deptId and (b.orgid = c.orgid or charindex(N'.' + CAST(b.orgid as nvarchar) + N'.', (select Path from ES_Dept where DeptId = c.deptId)) > 0) and c.deptId = fillDept and a.userId = {0})";
                }
                else if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_MYSQL)
                {
                    sql1 = sql1 + @" and exists (select 1 from ES_v_User a,ES_v_DeptOrg_1 b,ES_v_DeptOrg_1 c where a.deptId = b.deptId and (b.orgid = c.orgid or charindex(fCONCAT('.', CAST(b.orgid as nvarchar), '.'), (select Path from ES_Dept where DeptId = c.deptId)) > 0) and c.deptId = fillDept and a.userId = {0})";
                }
                else
                {
                    sql1 = sql1 + @" and exists (select 1 from ES_v_User a,ES_v_DeptOrg_1 b,ES_v_DeptOrg_1 c where a.deptId = b.deptId and (b.orgid = c.orgid or charindex(CONCAT('.', CAST(b.orgid as nvarchar), '.'), (select Path from ES_Dept where DeptId = c.deptId)) > 0) and c.deptId = fillDept and a.userId = {0})";
                }
                sql1 = string.Format(sql1, userId);
                break;

            // Any department in which the user holds a role must be the filling department or
            // appear dot-delimited in its Path.
            case CESEnum_TmpReadScope.servingDeptAndSubDept:
                if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_SQLSERVER)
                {
                    sql1 = sql1 + @" and exists (select 1 from ES_v_UserRole_0 b where b.UserId = {0} and (b.deptId = fillDept or charindex(N'.' + CAST(b.deptId as nvarchar) + N'.', (select Path from ES_Dept where DeptId = fillDept)) > 0))";
                }
                else if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_MYSQL)
                {
                    sql1 = sql1 + @" and exists (select 1 from ES_v_UserRole_0 b where b.UserId = {0} and (b.deptId = fillDept or charindex(fCONCAT('.', CAST(b.deptId as nvarchar), '.'), (select Path from ES_Dept where DeptId = fillDept)) > 0))";
                }
                else
                {
                    sql1 = sql1 + @" and exists (select 1 from ES_v_UserRole_0 b where b.UserId = {0} and (b.deptId = fillDept or charindex(CONCAT('.', CAST(b.deptId as nvarchar), '.'), (select Path from ES_Dept where DeptId = fillDept)) > 0))";
                }
                sql1 = string.Format(sql1, userId);
                break;
            // Any department in which the user holds a role must equal the filling department.
            case CESEnum_TmpReadScope.servingDept:
                sql1 = sql1 + @" and exists (select 1 from ES_v_UserRole_0 b where b.UserId = {0} and b.deptId = fillDept)";
                sql1 = string.Format(sql1, userId);
                break;
            // A department in which the user holds a role must share an organisation with the
            // filling department.
            case CESEnum_TmpReadScope.servingOrg:
                sql1 = sql1 + @" and exists (select 1 from ES_v_UserRole_0 b, ES_v_DeptOrg_1 d, ES_v_DeptOrg_1 e where b.UserId = {0} and b.deptId = d.DeptId and d.orgId = e.orgId and e.deptId = fillDept)";
                sql1 = string.Format(sql1, userId);
                break;
            // The alternatives are wrapped in one parenthesised OR group so they stay inside the
            // AND chain of the base query.
            case CESEnum_TmpReadScope.Self:
                sql1 = sql1 + @" and ( fillUser={0}";
                // Also grants records with a work item for this record whose ComBy is the user and
                // whose wiType is at most 2.
                if (partInProc)
                {
                    // 这么做是为了防止万一
                    sql1 = sql1 + @" or exists (select 1 from ES_workItem a where a.rcId = ES_RepCase.rcId and a.ComBy = {0} and a.wiType <= 2)";
                }
                // Also grants records filled by users whose manager is this user.
                if (fillBySub)
                {
                    sql1 = sql1 + @" or exists (select 1 from ES_v_UserMgr where mgrId = {0} and userId = fillUser)";
                }
                // Closes the group opened above; it is needed whichever options were added.
                sql1 = sql1 + " )";
                sql1 = string.Format(sql1, userId);
                break;
            // 同角色
            case CESEnum_TmpReadScope.sameRole:
                // The user and the filler must share at least one role.
                sql1 = sql1 + @" and exists (select 1 from ES_UserRole ur, ES_UserRole ur1 where ur1.UserId = fillUser and ur.RoleId = ur1.RoleId and ur.UserId = {0}) ";
                sql1 = string.Format(sql1, userId);
                break;
            // No condition is added, so the base query alone decides.
            case CESEnum_TmpReadScope.All:
                break;
        }
        // The rename runs over the whole sql1 text after the scope is built: charindex becomes
        // position for Oracle and fcharindex for PostgreSQL.
        if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_ORCL)
        {
            sql1 = sql1.Replace("charindex", "position");
        }
        else if(m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_POSTGRESQL)
        {
            sql1 = sql1.Replace("charindex", "fcharindex");
        }
    }
    
    /// <summary>
    /// byFlds holds comma-separated fieldId:type pairs, e.g. 12:1,15:4 gives two entries; each
    /// entry adds one query over the record's detail table, joined into allSql with union.
    /// </summary>
    private void _AppendWhereClause_ByData(ESRtTables rtts, string baseSql, string byFlds, int userId, cRuleAgent RA, string spec, ref string allSql)
    {
        string sql0 = "";
        ESRtField mbFld = null;
        string parentClause = "";
        CLDBCommon.cESParams op = new CLDBCommon.cESParams();
        string[] bys = byFlds.Split(',');
        int p = 0;
        int mbFldId = 0;
        int seg = 0;
        for (int i = 0; i < bys.Length; i++)
        {
            // Each entry must contain a colon; with none, IndexOf gives -1 and the Substring call
            // throws.
            p = bys[i].IndexOf(':');
            mbFldId = int.Parse(bys[i].Substring(0, p));
            seg = int.Parse(bys[i].Substring(p + 1));
            // Every type except byExpr needs a real template field; a missing field is reported
            // with ThrowError(36200).
            if (seg != (int)CESEnum_DataScopeType.byExpr)
            {
                mbFld = rtts.FindFld(mbFldId);
                if (mbFld == null)
                    ThrowError(36200);
            }

            switch (seg)
            {
                case (int)CESEnum_DataScopeType.byUser:
                    // The detail column must hold the current user's name.
                    sql0 = baseSql + @" and exists (select 1 from {0} dt,ES_v_User u where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=u.UserName and u.UserId={2})";
                    sql0 = string.Format(sql0, mbFld.DtName, mbFld.RealName, userId);
                    break;
                case (int)CESEnum_DataScopeType.byDept:
                    // The detail column must hold the user's full department name.
                    sql0 = baseSql + @" and exists (select 1 from {0} dt,ES_v_User u where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=u.DeptFullName and u.UserId={2})";
                    sql0 = string.Format(sql0, mbFld.DtName, mbFld.RealName, userId);
                    break;
                case (int)CESEnum_DataScopeType.byOrg:
                    // The detail column must hold the full name of the user's organisation.
                    sql0 = baseSql + @" and exists (select 1 from {0} dt,ES_v_User u,ES_v_DeptOrg_1 d where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=d.OrgFullName and d.DeptId=u.DeptId and u.UserId={2})";
                    sql0 = string.Format(sql0, mbFld.DtName, mbFld.RealName, userId);
                    break;
                case (int)CESEnum_DataScopeType.byMgr:
                    // The detail column must hold the name of a user whom the current user
                    // manages.
                    sql0 = baseSql + @" and exists (select 1 from {0} dt,ES_v_User u,ES_v_UserMgr m where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=u.UserName and u.UserId=m.UserId and m.MgrId={2})";
                    sql0 = string.Format(sql0, mbFld.DtName, mbFld.RealName, userId);
                    break;
                case (int)CESEnum_DataScopeType.byExpr:
                    // An empty expression returns from the method, so entries after it in byFlds
                    // add nothing.
                    if (spec == "")
                        return;
                    parentClause = "";
                    op.Clear();
                    // parseSpec_ writes a query into parentClause and its parameter values into
                    // op, which is cleared first so earlier values don't carry over.
                    RA.parseSpec_(spec, ref parentClause, ref op, false, false, true, null, Enum_RuleType.eRuleQry);
                    sql0 = baseSql;
                    sql0 = sql0 + @" and exists (select 1 from ({0}) a where a.ExcelServerRcId=ES_RepCase.RcId)";
                    sql0 = string.Format(sql0, parentClause);
                    // MakeSql is expected to inline op into the text, because the combined query
                    // is executed with an empty parameter list.
                    sql0 = SqlHelper.MakeSql(sql0, op, m_oConnState.dbmsType, "", false, false);
                    break;

            }

            // Plain union is used here, while scope rows are joined with union all; only whether
            // any row comes back matters.
            Pubfunc.f_appItemToList(sql0, ref allSql, " union ");
        }
    }

    /// <summary>
    /// Loads every table and field of the template; on failure it reports the repository's error
    /// through ThrowError.
    /// </summary>
    private ESRtTables _GetRtts(string rtId)
    {
        ESRtTableRepo rtR = new ESRtTableRepo();
        rtR.Connect(m_oDba);
        ESRtTables Rtts = rtR.GetAll(rtId);
        if (Rtts == null)
            ThrowError(rtR.ErrInfo);
        return Rtts;
    }

    /// <summary>
    /// 获取一个用户对某个表模板的所有权限，注意只是针对某个单独的表模板进行权限判断
    /// </summary>
    public bool UserTmpAcl(int userId, string rtId, ref cUserTmpAcl userTmpAcl)
    {
        userTmpAcl = new cUserTmpAcl();
        string sql = "";
        CLDBCommon.cESParams op = new CLDBCommon.cESParams();
        CLDBCommon.IESRecordset rs = null;

        try
        {
            // 读权限
            sql = "select max(export) as export,max(prt) as prt,max(saveLocal) as saveLocal,max(deleteDetails) as deleteDetails,max(relaDoc) as relaDoc ";
            // The create alias is bracketed per DBMS through AddSquareBrackets and substituted
            // into {0}.
            sql += ", max(C) as {0} ";
            sql += ",max(Lock) as Lock, max(UnLock) as UnLock";
            sql += " from ES_v_TmpAclUser ";
            sql += " where userId = ? and rtId = ?";
            sql = string.Format(sql, SqlHelper.AddSquareBrackets("create", dba.DBMSType));

            DBHelper.SetCol(ref op, "userId", userId, CLDBCommon.ESDataTypes.esInt);
            DBHelper.SetCol(ref op, "rtId", rtId, CLDBCommon.ESDataTypes.esVarChar);
            rs = m_oDba.ExecQuery(sql, op, "");
            // Without a row every flag stays false; true is still returned, because the result
            // means the query ran, not that anything was granted.
            if (!rs.eof)
            {
                // Any positive aggregate counts as granted.
                userTmpAcl.export = rs.get_fieldsInt("export")>0;
                userTmpAcl.print = rs.get_fieldsInt("prt")>0;
                userTmpAcl.saveLocal = rs.get_fieldsInt("saveLocal")>0;
                userTmpAcl.deleteDetail = rs.get_fieldsInt("deleteDetails")>0;
                userTmpAcl.relaDoc = rs.get_fieldsInt("relaDoc")>0;
                userTmpAcl.create = rs.get_fieldsInt("create")>0;
                userTmpAcl.canLock = rs.get_fieldsInt("Lock")>0;
                userTmpAcl.canUnLock = rs.get_fieldsInt("UnLock")>0;
            }
            return true;
        }
        catch (Exception ke)
        {
            this.SetErr("Error in cAcMgr.UserTmpAcl: " + ke.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            if (rs != null)
                rs.Close();
        }

    }



    /// <summary>
    /// 设计权移交
    /// </summary>
    internal bool HandOverDesign(int fromUserId,int toUserId, bool bCopy = false, string selectIds = "")
    {
        string sRtIds = "";
        string sStdIds = "";
        string sDomainIds = "";
        string sDtIds = "";
        string sQryIds = "";

        // Without selectIds every list stays empty, and only the recent-list cleanup below can
        // run.
        if (!string.IsNullOrEmpty(selectIds))
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(selectIds);

            XmlElement xe = xd.DocumentElement;
            sRtIds = Pubfunc.getNodeAttr(xe, "sRtIds");
            // Integer lists are rebuilt with _IntList before being pasted into in (...) clauses.
            sStdIds = _IntList(Pubfunc.getNodeAttr(xe, "sStdIds"));
            sDomainIds = _IntList(Pubfunc.getNodeAttr(xe, "sDomainIds"));
            sDtIds = _IntList(Pubfunc.getNodeAttr(xe, "sDtIds"));
            sQryIds = _IntList(Pubfunc.getNodeAttr(xe, "sQryIds"));
        }


        ESUserRepo ur = new ESUserRepo();
        ur.Connect(m_oDba);
        // Both users are fetched in one call; fewer than two results, for example equal ids or an
        // unknown user, ends with true and no change.
        ESUsers users = ur.GetAllSimple_($"{fromUserId},{toUserId}");
        if (users == null)
        {
            SetErr(ur.ErrInfo);
            return false;
        }
        if (users.Count < 2)
        {
            return true;
        }
        ESUser fromUser = users.ItemById(fromUserId);
        ESUser toUser = users.ItemById(toUserId);

        string sql = "";
        CLDBCommon.cESParams op = new CLDBCommon.cESParams();
        CLDBCommon.IESRecordset rs = null;
        bool bStartTransFlag = false;
        try
        {
            string sSelectedRtIds = "";
            string sObjIds = "";

            // 查找出来选中可用的表模板objId
            if (!string.IsNullOrEmpty(sRtIds) || !string.IsNullOrEmpty(sQryIds))
            {
                if(!string.IsNullOrEmpty(sRtIds))
                {
                    sql = @"select objId from ES_Tmp where rtId in ({0}) union select objId from ES_TmpWord where rtId in ({1})";
                    // Quotes are doubled and each id is wrapped in quotes, e.g. a,b becomes
                    // 'a','b'.
                    sSelectedRtIds = "'" + sRtIds.Replace("'", "''").Replace(",", "','") + "'";
                    sql = string.Format(sql, sSelectedRtIds, sSelectedRtIds);
                }
                if (!string.IsNullOrEmpty(sQryIds))
                {
                    if (!string.IsNullOrEmpty(sql))
                    {
                        sql += " union ";
                    }
                    sql += @"select objId from ES_StdQry where stdId in ({0})";
                    // Formatting after appending works because the template part was already
                    // formatted, leaving only the new {0}.
                    sql = string.Format(sql, sQryIds);
                }

                rs = m_oDba.ExecQuery(sql, op, "");
                // The object ids are joined with commas for the in (...) lists below.
                sObjIds = DBHelper.LinkFldValue(rs, "objId", ",");
            }

            // From here every write commits together or is rolled back in the catch.
            BeginTrans(ref bStartTransFlag);

            if (!string.IsNullOrEmpty(sObjIds))
            {
                // 转移图形
                sql = "update ES_BO set creUId=?,creUName=?,UpdTime=getdate() where creUId=? and objId in ({0})";
                sql = string.Format(sql, sObjIds);
                // getdate() is rewritten to now() for PostgreSQL and MySQL, here and in each later
                // statement.
                if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_POSTGRESQL || m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_MYSQL)
                {
                    sql = sql.Replace("getdate()", "now()");
                }
                op.Clear();
                DBHelper.SetCol(ref op, "creUId", toUserId, CLDBCommon.ESDataTypes.esInt);
                DBHelper.SetCol(ref op, "creUName", toUser.Name, CLDBCommon.ESDataTypes.esVarChar);
                // Values bind to the ? markers in the order added: new id, new name, old id.
                DBHelper.SetCol(ref op, "creUId_old", fromUserId, CLDBCommon.ESDataTypes.esInt);
                m_oDba.ExecSql(ref sql, op);

                // 移交图形相关设计权限
                int iObjId = 0;
                foreach (int sObjId in Pubfunc.ToIntArray(sObjIds, ','))
                {
                    iObjId = sObjId;

                    // Update and insert together copy the source user's rights on each object to
                    // the target: the update overwrites an existing target row and the insert adds
                    // one only when none exists, e.g. if the target has no row for object 42 the
                    // update touches nothing and the insert copies it.
                    sql = "update a set dgn=b.dgn,qry=b.qry,rewrite=b.rewrite,map=b.map,UpdTime=getdate() " +
                        "from ES_DesignAcl a,ES_DesignAcl b where a.objId={0} and a.objId=b.objId and a.userId=? and b.userId=?";
                    sql = string.Format(sql, iObjId);
                    if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_POSTGRESQL || m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_MYSQL)
                    {
                        sql = sql.Replace("getdate()", "now()");
                    }
                    op.Clear();
                    DBHelper.SetCol(ref op, "userId", toUserId, CLDBCommon.ESDataTypes.esInt);
                    DBHelper.SetCol(ref op, "userId_f", fromUserId, CLDBCommon.ESDataTypes.esInt);
                    m_oDba.ExecSql(ref sql, op);

                    sql = "insert into ES_DesignAcl(userId,objId,dgn,qry,rewrite,map,UpdTime)  select ?,objId,dgn,qry,rewrite,map,getdate() from ES_DesignAcl where objId={0} and userId=? and not exists(select 1 from ES_DesignAcl where objId={0} and userId=?)";
                    sql = string.Format(sql, iObjId);
                    if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_POSTGRESQL || m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_MYSQL)
                    {
                        sql = sql.Replace("getdate()", "now()");
                    }
                    op.Clear();
                    DBHelper.SetCol(ref op, "userId", toUserId, CLDBCommon.ESDataTypes.esInt);
                    DBHelper.SetCol(ref op, "userId_f", fromUserId, CLDBCommon.ESDataTypes.esInt);
                    DBHelper.SetCol(ref op, "userId1", toUserId, CLDBCommon.ESDataTypes.esInt);
                    m_oDba.ExecSql(ref sql, op);
                }

                // In move mode the source user's ACL rows for the selected objects are deleted;
                // InsertData2_d_ is called with the same condition just before the delete.
                if (!bCopy)
                {
                    sql = "delete from ES_DesignAcl where userId=? and objId in ({0})";
                    sql = string.Format(sql, sObjIds);
                    op.Clear();
                    DBHelper.SetCol(ref op, "userId", fromUserId, CLDBCommon.ESDataTypes.esInt);

                    DBHelper.InsertData2_d_(m_oDba,this.st, "", "ES_DesignAcl", "ES_DesignAcl", string.Format("userId={0} and objId in ({1})", fromUserId, sObjIds), op);

                    m_oDba.ExecSql(ref sql, op);
                }
            }

            // Standards change owner only where the source user created them.
            if (!string.IsNullOrEmpty(sStdIds))
            {
                // 转移密级
                sql = "update ES_FillStd set creUId=?,creUName=?,UpdTime=getdate() where creUId=? and stdId in ({0})";
                sql = string.Format(sql, sStdIds);
                if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_POSTGRESQL || m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_MYSQL)
                {
                    sql = sql.Replace("getdate()", "now()");
                }
                op.Clear();
                DBHelper.SetCol(ref op, "creUId", toUserId, CLDBCommon.ESDataTypes.esInt);
                DBHelper.SetCol(ref op, "creUName", toUser.Name, CLDBCommon.ESDataTypes.esVarChar);
                DBHelper.SetCol(ref op, "creUId_old", fromUserId, CLDBCommon.ESDataTypes.esInt);
                m_oDba.ExecSql(ref sql, op);
            }

            // Data domains change owner only where the source user created them.
            if (!string.IsNullOrEmpty(sDomainIds))
            {
                // 数据域
                sql = "update ES_DataDomain set creUId=?,creUName=?,UpdTime=getdate() where creUId=? and domainId in ({0})";
                sql = string.Format(sql, sDomainIds);
                if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_POSTGRESQL || m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_MYSQL)
                {
                    sql = sql.Replace("getdate()", "now()");
                }
                op.Clear();
                DBHelper.SetCol(ref op, "creUId", toUserId, CLDBCommon.ESDataTypes.esInt);
                DBHelper.SetCol(ref op, "creUName", toUser.Name, CLDBCommon.ESDataTypes.esVarChar);
                DBHelper.SetCol(ref op, "creUId_old", fromUserId, CLDBCommon.ESDataTypes.esInt);
                m_oDba.ExecSql(ref sql, op);
            }

            // Data tables change owner only where the source user created them, then their design
            // rights are merged below.
            if (!string.IsNullOrEmpty(sDtIds))
            {
                // 物理表
                sql = "update ES_DataTable set creUId=?,creUName=?,UpdTime=getdate() where creUId=? and dtId in ({0})";
                sql = string.Format(sql, sDtIds);
                if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_POSTGRESQL || m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_MYSQL)
                {
                    sql = sql.Replace("getdate()", "now()");
                }
                op.Clear();
                DBHelper.SetCol(ref op, "creUId", toUserId, CLDBCommon.ESDataTypes.esInt);
                DBHelper.SetCol(ref op, "creUName", toUser.Name, CLDBCommon.ESDataTypes.esVarChar);
                DBHelper.SetCol(ref op, "creUId_old", fromUserId, CLDBCommon.ESDataTypes.esInt);
                m_oDba.ExecSql(ref sql, op);

                // 移交相关设计权限
                sObjIds = sDtIds;

                int iObjId = 0;

                foreach (int sObjId in Pubfunc.ToIntArray(sObjIds, ','))
                {
                    iObjId = sObjId;
                    // 数据表不操作图形
                    sql = "update a set qry=b.qry,rewrite=b.rewrite,map=b.map,UpdTime=getdate() from ES_DtDesignAcl a,ES_DtDesignAcl b where a.dtId={0} and a.dtId=b.dtId and a.userId=? and b.userId=?";
                    sql = string.Format(sql, iObjId);
                    if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_POSTGRESQL || m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_MYSQL)
                    {
                        sql = sql.Replace("getdate()", "now()");
                    }
                    op.Clear();
                    DBHelper.SetCol(ref op, "userId", toUserId, CLDBCommon.ESDataTypes.esInt);
                    DBHelper.SetCol(ref op, "userId_f", fromUserId, CLDBCommon.ESDataTypes.esInt);
                    m_oDba.ExecSql(ref sql, op);

                    sql = "insert into ES_DtDesignAcl(userId,dtId,qry,rewrite,map,UpdTime)  select ?,dtId,qry,rewrite,map,getdate() from ES_DtDesignAcl where dtId={0} and userId=? and not exists(select 1 from ES_DtDesignAcl where dtId={0} and userId=?)";
                    sql = string.Format(sql, iObjId);
                    if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_POSTGRESQL || m_oDba.DBMSType == CLDBCommon.DBMSTypes.DBMS_MYSQL)
                    {
                        sql = sql.Replace("getdate()", "now()");
                    }
                    op.Clear();
                    DBHelper.SetCol(ref op, "userId", toUserId, CLDBCommon.ESDataTypes.esInt);
                    DBHelper.SetCol(ref op, "userId_f", fromUserId, CLDBCommon.ESDataTypes.esInt);
                    DBHelper.SetCol(ref op, "userId1", toUserId, CLDBCommon.ESDataTypes.esInt);
                    m_oDba.ExecSql(ref sql, op);
                }

                // In move mode the source user's table design rows are deleted, with the same
                // InsertData2_d_ call first.
                if (!bCopy)
                {

                    sql = "delete from ES_DtDesignAcl where userId=? and dtId in ({0})";
                    sql = string.Format(sql, sObjIds);
                    op.Clear();
                    DBHelper.SetCol(ref op, "userId", fromUserId, CLDBCommon.ESDataTypes.esInt);

                    DBHelper.InsertData2_d_(m_oDba, this.st, "", "ES_DtDesignAcl", "ES_DtDesignAcl", string.Format("userId={0} and dtId in ({1})", fromUserId, sObjIds), op);

                    m_oDba.ExecSql(ref sql, op);
                }
            }

            // In move mode the source user's ES_URecent rows are cleared, even when nothing was
            // selected.
            if (!bCopy)
            {
                sql = "delete from ES_URecent where userId=?";
                op.Clear();
                DBHelper.SetCol(ref op, "userId", fromUserId, CLDBCommon.ESDataTypes.esInt);
                m_oDba.ExecSql(ref sql, op);
            }


            // The commit's outcome becomes the method's result.
            return CommitTrans(ref bStartTransFlag);
        }
        catch (Exception ke)
        {
            SetErr("Error in cAcMgr.HandOverDesign: " + ke.Message, CESEnum_ErrType.Customed);
            // The error is recorded first, then the open transaction is rolled back.
            RollbackTrans(ref bStartTransFlag);
            return false;
        }
        finally
        {
            // EndTrans runs on every exit with the flag that BeginTrans set.
            EndTrans(bStartTransFlag);
            if (rs != null)
                rs.Close();
        }
    }

}
