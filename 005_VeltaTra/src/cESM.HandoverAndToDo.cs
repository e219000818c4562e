/*
 * Methods of the partial cESM class that work on cases, pictures, work items and design rights.
 * They clear picture positions and values in the local case tables, read case or template tables
 * by id, and insert pictures or links in bulk. They also find the newest CAX case for a document
 * and hand one user's cases, work items and to-do rows over to another user. The rest build an XML
 * list of a user's design rights and read pending work items. Most methods call ClearErr first and
 * report failure through SetErr with a false, empty or zero return, so callers read ErrInfo
 * instead of catching exceptions. BatchInsPicOrLink and HandoverJob wrap their writes in
 * BeginTrans, CommitTrans or RollbackTrans, then EndTrans in finally. The needLeave flag set by
 * BeginTrans is passed along, so the finally block ends only what this call began.
 */
using System;
using CLDBCommon;

public partial class cESM : BaseDBOperator
{
    /// <summary>
    /// For every row of the template table T{rttId} with this kk, maps its rn/cn to a picture
    /// position with _getRowAndColumnWithRtFld. It then sets r and c to 0 on the matching case_pic
    /// rows, and in the local row sets mark to 0 and field F{rtfId} to replaceStr. Returns true
    /// when no row has this kk, and false with an error text when a query or update fails.
    /// </summary>
    public bool DeletePicFromLocalDB(string kk, string rtId, int rttId, int rtfId, string replaceStr = "")
    {
        ClearErr();
        // These lookups run before the try, so anything they throw reaches the caller instead of
        // becoming a false return with an error text.
        ESRtTable rtTable = _Case_GetTabs_(rtId).ItemById(rttId);
        ESRtField rtf = rtTable.Fields.ItemById(rtfId);
        string sql = "";
        cESParams oParams = new cESParams();
        CLDBCommon.IESRecordset rs = null;
        try
        {
            string fields = "";
            string tabs = "";
            string filter = "";
            // With rtTable.Id 3 and rtf.Id 7 this builds "select T3.rn,T3.cn,T3.F7 from T3 where
            // T3.kk=?", with kk bound as the only parameter.
            fields = string.Format("T{0}.rn,T{0}.cn,T{0}.F{1}", rtTable.Id, rtf.Id);
            tabs = string.Format("T{0}", rtTable.Id);
            filter = string.Format("T{0}.kk=?", rtTable.Id);
            DBHelper.SetCol(ref oParams, "kk", kk, CLDBCommon.ESDataTypes.edtChar);
            sql = string.Format("select {0} from {1} where {2}", fields, tabs, filter);
            rs = m_oDba2Local.ExecQuery(sql, oParams);
            // No row for this kk means nothing to clear, which counts as success.
            if (rs.eof)
            {
                return true;
            }
            int rowNum = 0;
            int colNum = 0;
            int r = 0;
            int c = 0;
            // case_pic is reached through m_oSqliteDB, while the T{id} rows were read and are
            // updated through m_oDba2Local.
            BOTable table = m_oSqliteDB.GetTableDef_("case_pic");
            BOTable localTable = rtTable.LocalTableDef_();
            // Connecting the local table definition to m_oDba2Local makes its updates go to the
            // same store the select above read from.
            localTable.Connect(m_oDba2Local);
            while (!rs.eof)
            {
                rowNum = rs.get_fieldsInt("rn", 0);
                colNum = rs.get_fieldsInt("cn", 0);
                // r and c are overwritten on each pass and depend on rtTable.Style as well as on
                // rn and cn.
                _getRowAndColumnWithRtFld(rtTable.Style, rtf, rowNum, colNum, ref r, ref c);
                // Resetting the filter for each row keeps the update limited to this row's kk,
                // field, r and c.
                table.ClearFilter();
                table.SetFilter("kk", kk, "=");
                table.SetFilter("rtfId", rtf.Id, "=");
                table.SetFilter("r", r, "=");
                table.SetFilter("c", c, "=");
                // Moving the matching picture rows to position 0,0 detaches them from the cell;
                // UpdateByFilter writes only the r and c columns.
                table.SetFldValue("r", 0);
                table.SetFldValue("c", 0);
                // ThrowError turns a failed update into an exception, which the catch below
                // converts into SetErr and a false return.
                if (!table.UpdateByFilter("r,c"))
                {
                    ThrowError(table.ErrInfo);
                }
                localTable.ClearValuesAndFilter();
                localTable.SetFilter("kk", kk, "=");
                // When rn and cn are both 0, the filter is kk alone, so the update reaches every
                // local row with that kk. Otherwise it reaches only the row at rn/cn.
                if (rowNum > 0 || colNum > 0)
                {
                    localTable.SetFilter("rn", rowNum, "=");
                    localTable.SetFilter("cn", colNum, "=");
                }
                localTable.SetFldValue("mark", 0);
                // With the default replaceStr the field is set to an empty string; only mark and
                // this one field are written.
                localTable.SetFldValue(string.Format("F{0}", rtf.Id), replaceStr);
                if (!localTable.UpdateByFilter(string.Format("mark,F{0}", rtf.Id)))
                {
                    ThrowError(localTable.ErrInfo);
                }
                rs.MoveNext();
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cESM.DeletePicFromLocalDB: " + ex.Message);
            return false;
        }
        finally
        {
            // Runs on every exit, including the early return for an empty result, so the recordset
            // is always disposed once it exists.
            if (((IDisposable)rs)!=null)
            {
                ((IDisposable)rs).Dispose();
            }
        }
    }

    /// <summary>
    /// Returns in rs the rows of one whitelisted table, chosen by the lower-cased tableName. Case
    /// tables are filtered by rcId, template tables by rtId, and es_v_acl through the template's
    /// objId. An unknown name matches no case, leaves rs as passed in and still returns true. A
    /// null tableName throws inside the try and so returns false with rs set to null.
    /// </summary>
    public bool GetCaseInfo(string tableName, string rcId, string rtId, ref CLDBCommon.IESRecordset rs)
    {
        ClearErr();
        try
        {
            string sql = "";
            cESParams oParams = new cESParams();
            switch (tableName.ToLower())
            {
                case "es_repcase":
                case "es_casepic":
                case "es_caselink":
                case "es_workitem":
                case "es_v_witodo":
                case "es_log":
                    // rcId is the only parameter handed to SelectTable, which selects all columns
                    // of tableName with it.
                    DBHelper.SetCol(ref oParams, "rcId", rcId, CLDBCommon.ESDataTypes.edtChar);
                    rs = m_oDba.SelectTable(tableName, "*", oParams);
                    break;
                case "es_tmpprop":
                case "es_tmpsheet":
                case "es_v_rtfstd":
                case "es_tmp":
                case "es_v_rtts":
                case "es_v_rtfs":
                case "es_wftask":
                case "es_v_rtfidbind":
                case "es_v_rtflink":
                case "es_v_dataref":
                    // These tables are read by template id, so rcId is ignored for them.
                    DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.edtChar);
                    rs = m_oDba.SelectTable(tableName, "*", oParams);
                    break;
                case "es_v_acl":
                    // es_v_acl has no rtId column of its own here, so its rows are chosen by the
                    // objIds that ES_Tmp holds for this rtId.
                    sql = "select * from ES_v_Acl where objId in (select objId from ES_Tmp where rtId=?)";
                    DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.edtChar);
                    rs = m_oDba.ExecQuery(sql, oParams);
                    break;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cESM.GetCaseInfo: " + ex.Message);
            rs = null;
            return false;
        }
    }

    /// <summary>
    /// Runs m_oESPic.BatchInsPicOrLink_ inside a transaction and returns the commit result;
    /// picCount and linkCount are passed through unchanged.
    /// </summary>
    public bool BatchInsPicOrLink(CESType_PicOrLinkInfo[,] arrPl, int picCount, int linkCount)
    {
        bool needLeave = false;
        ClearErr();
        try
        {
            BeginTrans(ref needLeave);
            if (!m_oESPic.BatchInsPicOrLink_(arrPl, picCount, linkCount))
            {
                SetErr(m_oESPic.ErrInfo);
                return false;
            }
            return CommitTrans(ref needLeave);
        }
        catch (Exception ex)
        {
            SetErr("Error in cESM.BatchInsPicOrLink: " + ex.Message);
            // An exception rolls back whatever the helper wrote before it failed.
            RollbackTrans(ref needLeave);
            return false;
        }
        finally
        {
            EndTrans(needLeave);
        }
    }

    public string GetSysPwd()
    {
        return m_oESPic.GetSysPwd_();
    }

    /// <summary>
    /// The local path or value comes back through the ref argument ret; the helper's own return
    /// value is not used. Any exception yields an empty string with its message stored.
    /// </summary>
    public string SrcPicToLocal(string kk, string no, int isFromNo = 0)
    {
        string ret = "";
        try
        {
            ClearErr();
            m_oESPic.SrcPic2Local_(kk, no, ref ret, isFromNo);
            return ret;
        }
        catch (Exception ex)
        {
            SetErr(ex.Message);
            return "";
        }
    }

    /// <summary>
    /// Finds the case id of the highest REVISION among ES_DMDOC_RC rows for docId with CAXFORM=1
    /// whose case belongs to template rtId. Returns an empty string when there is none or a query
    /// fails. The variable ret holds the SQL text, not the result.
    /// </summary>
    public string GetCaxRcId(int docId, string rtId)
    {
        string ret = "";
        cESParams oParams = new cESParams();
        ret = "select top 1 RC_ID as rcId from ES_DMDOC_RC a, ES_RepCase b  where a.DOC_ID=? and a.CAXFORM=1 and b.rtId=? and      a.RC_Id=b.rcId  order by a.REVISION DESC";
        // OpenGauss, being PostgreSQL-based, has no TOP clause, so the same query ends in "limit
        // 1" there instead.
        if (m_oDba.DBMSType == DBMSTypes.dbmsOpenGauss)
        {
            ret = "select RC_ID as rcId from ES_DMDOC_RC a, ES_RepCase b  where a.DOC_ID=? and a.CAXFORM=1 and b.rtId=? and      a.RC_Id=b.rcId  order by a.REVISION DESC limit 1";
        }
        // Parameters follow the order of the ? marks: docId first, then rtId.
        DBHelper.SetCol(ref oParams, "docId", docId, CLDBCommon.ESDataTypes.edtInt);
        DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.edtChar);
        CLDBCommon.IESRecordset rs = null;
        ClearErr();
        try
        {
            rs = m_oDba.ExecQuery(ret, oParams);
            if (rs.eof)
            {
                return "";
            }
            return rs.get_fieldsText("rcId", "");
        }
        catch (Exception ex)
        {
            SetErr("Error in cESM.GetCaxRcId: " + ex.Message);
            return "";
        }
        finally
        {
            if (((IDisposable)rs)!=null)
            {
                ((IDisposable)rs).Dispose();
            }
        }
    }

    public void setCaxCaller(ref object entry)
    {
    }

    /// <summary>
    /// Moves one template's work from fromUserId to toUserId in a single transaction. It first
    /// records a handover header and snapshots the affected cases and work items. It then rewrites
    /// fill users, last fillers, work item creators and completers, and moves the to-do and done
    /// rows. Finally it logs the handover. Any failure rolls back every step.
    /// </summary>
    public bool HandoverJob(string rtId, int fromUserId, int toUserId)
    {
        ClearErr();
        ESUserRepo userRepo = new ESUserRepo();
        userRepo.Connect(m_oDba);
        // Both users are loaded in one call from a comma-separated id list; finding fewer than two
        // returns false without setting an error text.
        ESUsers users_ = userRepo.GetAllSimple_($"{fromUserId},{toUserId}");
        if (users_.Count < 2)
        {
            return false;
        }
        ESUser fromUser = users_.ItemById(fromUserId);
        ESUser toUser = users_.ItemById(toUserId);
        bool needLeave = false;
        try
        {
            // The handover id comes from DBHelper.GetSysId and is fetched before the transaction
            // begins.
            int sysId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdHandOverId, 1);
            string sql = "";
            cESParams oParams = new cESParams();
            BeginTrans(ref needLeave);
            // getdate() is the SQL Server function; KingbaseMysql and OpenGauss get now() instead.
            sql = "insert into ES_HandoverJob(hId,fromUserId,fromUserName,toUserId,toUserName,rtId,hTime) values(?,?,?,?,?,?,getdate())";
            if (m_oDba.DBMSType == DBMSTypes.dbmsKingbaseMysql || m_oDba.DBMSType == DBMSTypes.dbmsOpenGauss)
            {
                sql = sql.Replace("getdate()", "now()");
            }
            // Values are added in the order of the ? marks. Names such as fillUserOld or
            // lstfillerOld do not appear in the SQL, so the order alone pairs each value with its
            // mark.
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "hId", sysId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "fromUserId", fromUserId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "fromUserName", fromUser.Name, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "toUserId", toUserId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "toUserName", toUser.Name, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.edtChar);
            m_oDba.ExecSql(ref sql, oParams, "", false);
            // This snapshot must run before the ES_RepCase updates below. Afterwards fillUser and
            // lstFiller no longer equal fromUserId, and no case ids would be recorded.
            sql = " insert into ES_HandoverRc ( hid , rcId ) ";
            sql += " select ? , rcId from ES_repCase where rtId = ? and ( fillUser = ? or lstFiller = ? ) ";
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "hId", sysId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "fillUser", fromUserId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "lstFiller", fromUserId, CLDBCommon.ESDataTypes.edtInt);
            m_oDba.ExecSql(ref sql, oParams, "", false);
            // Fill user rows also take the new user's department id and name; the last filler is
            // updated separately because it can differ from the fill user.
            sql = " Update ES_RepCase ";
            sql += " set fillUser = ?, fillUserName = ?, fillDept = ?, fillDeptName = ? ";
            sql += " where rtId = ? and fillUser = ? ";
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "fillUser", toUserId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "fillUserName", toUser.Name, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "fillDept", toUser.DeptId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "fillDeptName", toUser.DeptName, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "fillUserOld", fromUserId, CLDBCommon.ESDataTypes.edtInt);
            m_oDba.ExecSql(ref sql, oParams, "", false);
            sql = " Update ES_RepCase ";
            sql += " set lstFiller = ?, lstFillerName = ? ";
            sql += " where rtId = ? and lstfiller = ? ";
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "lstFiller", toUserId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "lstFillerName", toUser.Name, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "lstfillerOld", fromUserId, CLDBCommon.ESDataTypes.edtInt);
            m_oDba.ExecSql(ref sql, oParams, "", false);
            sql = "insert into ES_handoverWi ( HId , wiId , creBy , comBy , todo )";
            sql += $" select ?,w.wiId,w.creBy,w.comBy,{SqlHelper.IsNullFunc(m_oDba.DBMSType)}(t.userId,0)";
            sql += " from ES_WorkItem w";
            sql += " inner join ES_RepCase r on r.rtId = ? and w.rcId = r.rcId";
            sql += " left join ES_Witodo t on t.wiId = w.wiId and t.userId = ?";
            sql += " where w.creBy = ? or w.comBy = ?";
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "hId", sysId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "userId", fromUserId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "creBy", fromUserId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "comBy", fromUserId, CLDBCommon.ESDataTypes.edtInt);
            m_oDba.ExecSql(ref sql, oParams, "", false);
            // SQL Server needs the alias after UPDATE and all tables in FROM; the other DBMS types
            // name the target table with its alias and list only the joined table in FROM.
            if (m_oDba.DBMSType != DBMSTypes.dbmsMSSQL)
            {
                sql = " Update ES_workitem w ";
                sql += " set w.creBy = ?, w.crebyName = ? ";
                sql += " from es_repcase r where w.rcid = r.rcid and r.rtId = ? and w.creBy = ? ";
            }
            else
            {
                sql = " Update w ";
                sql += " set w.creBy = ?, w.crebyName = ? ";
                sql += " from ES_workitem w , es_repcase r where w.rcid = r.rcid and r.rtId = ? and w.creBy = ? ";
            }
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "creBy", toUserId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "crebyName", toUser.Name, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "creByOld", fromUserId, CLDBCommon.ESDataTypes.edtInt);
            m_oDba.ExecSql(ref sql, oParams, "", false);
            if (m_oDba.DBMSType != DBMSTypes.dbmsMSSQL)
            {
                sql = " Update ES_workitem w ";
                sql += " set w.comBy = ?, w.combyName = ? ";
                sql += " from es_repcase r where w.rcid = r.rcid and r.rtId = ? and w.comBy = ? ";
            }
            else
            {
                sql = " Update w ";
                sql += " set w.comBy = ?, w.combyName = ? ";
                sql += " from ES_workitem w , es_repcase r where w.rcid = r.rcid and r.rtId = ? and w.comBy = ? ";
            }
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "comBy", toUserId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "combyName", toUser.Name, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "comByOld", fromUserId, CLDBCommon.ESDataTypes.edtInt);
            m_oDba.ExecSql(ref sql, oParams, "", false);
            // Deletes fromUser's to-do rows for items where toUser already has a to-do row in this
            // template's cases. Without this, the update below would give toUser two rows for the
            // same item. The outer d.userId takes fromUserId and the inner one toUserId. SQL
            // Server needs "delete d from"; the other types get "delete from".
            sql = "delete {0} from es_witodo d where d.userId = ? and exists (select 1 from  ( select d.wiId from es_witodo d , es_workitem w ,es_repcase r where d.wiid = w.wiid and w.rcid = r.rcid and r.rtId = ? and d.userId = ? ) a";
            sql += " where d.wiId = a.wiId)";
            sql = string.Format(sql, (m_oDba.DBMSType == DBMSTypes.dbmsMSSQL) ? "d" : "");
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "userIdOld", fromUserId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "userIdNew", toUserId, CLDBCommon.ESDataTypes.edtInt);
            m_oDba.ExecSql(ref sql, oParams, "", false);
            // After the deletion above, every remaining fromUser to-do row in the template's cases
            // is moved to toUser.
            if (m_oDba.DBMSType != DBMSTypes.dbmsMSSQL)
            {
                sql = " Update ES_wiToDo d ";
                sql += " set d.userId = ? ";
                sql += " from ES_workitem w , es_repcase r  where d.wiid = w.wiid and w.rcid = r.rcid and r.rtId = ? and d.userId = ? ";
            }
            else
            {
                sql = " Update d ";
                sql += " set d.userId = ? ";
                sql += " from ES_wiToDo d , ES_workitem w , es_repcase r  where d.wiid = w.wiid and w.rcid = r.rcid and r.rtId = ? and d.userId = ? ";
            }
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "userIdNew", toUserId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "userIdOld", fromUserId, CLDBCommon.ESDataTypes.edtInt);
            m_oDba.ExecSql(ref sql, oParams, "", false);
            // Applies the same delete-then-move sequence to the done table, for the same reason as
            // with the open to-do rows.
            sql = "delete {0} from ES_wiToDo_Done d where d.userId = ? and exists (select 1 from  ( select d.wiId from ES_wiToDo_Done d , es_workitem w ,es_repcase r where d.wiid = w.wiid and w.rcid = r.rcid and r.rtId = ? and d.userId = ? ) a";
            sql += " where d.wiId = a.wiId)";
            sql = string.Format(sql, (m_oDba.DBMSType == DBMSTypes.dbmsMSSQL) ? "d" : "");
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "userIdOld", fromUserId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "userIdNew", toUserId, CLDBCommon.ESDataTypes.edtInt);
            m_oDba.ExecSql(ref sql, oParams, "", false);
            if (m_oDba.DBMSType != DBMSTypes.dbmsMSSQL)
            {
                sql = " Update ES_wiToDo_Done d ";
                sql += " set d.userId = ? ";
                sql += " from ES_workitem w , es_repcase r  where d.wiid = w.wiid and w.rcid = r.rcid and r.rtId = ? and d.userId = ? ";
            }
            else
            {
                sql = " Update d ";
                sql += " set d.userId = ? ";
                sql += " from ES_wiToDo_Done d , ES_workitem w , es_repcase r  where d.wiid = w.wiid and w.rcid = r.rcid and r.rtId = ? and d.userId = ? ";
            }
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "userIdNew", toUserId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.edtChar);
            DBHelper.SetCol(ref oParams, "userIdOld", fromUserId, CLDBCommon.ESDataTypes.edtInt);
            m_oDba.ExecSql(ref sql, oParams, "", false);
            // The log entry is written through m_oDba before CommitTrans. Its text comes from
            // resource R53170 and message 53171 filled with both user names.
            DBHelper.LogAction(m_oDba, m_oConnState, ResourceExternal.LoadResString("R53170", "工作移交"), GetErrMsg(53171, fromUser.Name, toUser.Name), rtId);
            return CommitTrans(ref needLeave);
        }
        catch (Exception ex)
        {
            SetErr("Error in cESM.HandoverJob: " + ex.Message);
            RollbackTrans(ref needLeave);
            return false;
        }
        finally
        {
            EndTrans(needLeave);
        }
    }

    /// <summary>
    /// Delegates the design handover to a cACMgr connected with this object's connection state,
    /// copying its error text when it fails.
    /// </summary>
    public bool HandOverDesign(int fromUserId, int toUserId, bool bCopy = false, string selectIds = "")
    {
        ClearErr();
        cACMgr acMgr = new cACMgr();
        acMgr.Connect(m_oConnState);
        bool flag = acMgr.HandOverDesign(fromUserId, toUserId, bCopy, selectIds);
        if (!flag)
        {
            SetErr(acMgr.ErrInfo);
        }
        return flag;
    }

    /// <summary>
    /// Returns an itms XML element whose children list the user's design rights. tmp and word are
    /// templates, std are filling standards other than type 6, and dd are data domains. dt are data
    /// tables and qry are type-6 standards. On any error the result is an empty string.
    /// </summary>
    public string GetDesignAcl(int userId)
    {
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        System.Xml.XmlElement root = doc.CreateElement("itms");
        ClearErr();
        string sql = "";
        cESParams oParams = new cESParams();
        CLDBCommon.IESRecordset rs = null;
        try
        {
            System.Xml.XmlElement item = null;
            DBHelper.SetCol(ref oParams, "userId", userId, CLDBCommon.ESDataTypes.edtInt);
            // The first half takes templates where the user has an ACL row. The second takes the
            // ACL rows of templates the user created but holds no ACL row on, so there
            // dgn/qry/rewrite/map come from other users' rows. Union drops duplicate rows.
            sql = " select t.rtId , t.rtname , t.creuid , a.userId, a.Dgn , a.Qry , a.Rewrite , a.Map from es_tmp t , ES_DesignAcl a  Where t.objId = a.objId And a.userId = ?  Union select t.rtId , t.rtname , t.creuid , a.userId, a.Dgn , a.Qry , a.Rewrite , a.Map from es_tmp t , ES_DesignAcl a  Where t.objId = a.objId And t.objId not in (select t.objId from ES_Tmp t, ES_DesignAcl a where t.objId = a.objId and a.userid=t.creuid)  And t.CreUId = ? ";
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "userId", userId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "userId1", userId, CLDBCommon.ESDataTypes.edtInt);
            rs = m_oDba.ExecQuery(sql, oParams);
            while (!rs.eof)
            {
                item = doc.CreateElement("tmp");
                root.AppendChild(item);
                item.SetAttribute("Id", rs.get_fieldsText("rtId"));
                item.SetAttribute("name", rs.get_fieldsText("rtName"));
                // cre is "1" only when the template's creator is this user, otherwise "0".
                item.SetAttribute("cre", (rs.get_fieldsInt("creUid") == userId) ? "1" : "0");
                item.SetAttribute("dgn", rs.get_fieldsInt("dgn").ToString());
                item.SetAttribute("qry", rs.get_fieldsInt("qry").ToString());
                item.SetAttribute("rewrite", rs.get_fieldsInt("rewrite").ToString());
                item.SetAttribute("map", rs.get_fieldsInt("map").ToString());
                rs.MoveNext();
            }
            sql = " select t.rtId , t.rtname , t.creuid , a.userId, a.Dgn , a.Qry , a.Rewrite , a.Map from es_tmpWord t , ES_DesignAcl a  Where t.objId = a.objId And a.userId = ? ";
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "userId", userId, CLDBCommon.ESDataTypes.edtInt);
            rs = m_oDba.ExecQuery(sql, oParams);
            while (!rs.eof)
            {
                item = doc.CreateElement("word");
                root.AppendChild(item);
                item.SetAttribute("Id", rs.get_fieldsText("rtId"));
                item.SetAttribute("name", rs.get_fieldsText("rtName"));
                item.SetAttribute("cre", (rs.get_fieldsInt("creUid") == userId) ? "1" : "0");
                item.SetAttribute("dgn", rs.get_fieldsInt("dgn").ToString());
                rs.MoveNext();
            }
            // Standards and data domains are listed only when the user created them, so cre is
            // always "1" for them and no rights columns are read.
            sql = " select stdId , stdname from ES_FillStd where stdType <> 6 and creUid = ? ";
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "userId", userId, CLDBCommon.ESDataTypes.edtInt);
            rs = m_oDba.ExecQuery(sql, oParams);
            while (!rs.eof)
            {
                item = doc.CreateElement("std");
                root.AppendChild(item);
                item.SetAttribute("Id", rs.get_fields("stdId").ToString());
                item.SetAttribute("name", rs.get_fieldsText("stdname"));
                item.SetAttribute("cre", "1");
                rs.MoveNext();
            }
            sql = " select domainId, domainname from ES_DataDomain where creUid = ? ";
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "userId", userId, CLDBCommon.ESDataTypes.edtInt);
            rs = m_oDba.ExecQuery(sql, oParams);
            while (!rs.eof)
            {
                item = doc.CreateElement("dd");
                root.AppendChild(item);
                item.SetAttribute("Id", rs.get_fields("domainId").ToString());
                item.SetAttribute("name", rs.get_fieldsText("domainname"));
                item.SetAttribute("cre", "1");
                rs.MoveNext();
            }
            // For data tables, the second half adds other users' ACL rows on tables this user
            // created; the rights columns come from ES_DtDesignAcl.
            sql = " select t.dtId , t.dtname , t.creuid , a.Qry , a.Rewrite , a.Map from ES_DataTable t , ES_DtDesignAcl a  Where t.dtId = a.dtId And a.userId = ?  Union  select t.dtId , t.dtname , t.creuid , a.Qry , a.Rewrite , a.Map from ES_DataTable t , ES_DtDesignAcl a  Where t.dtId = a.dtId And a.userId <> t.CreUId And t.CreUId = ? ";
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "userId", userId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "userId1", userId, CLDBCommon.ESDataTypes.edtInt);
            rs = m_oDba.ExecQuery(sql, oParams);
            while (!rs.eof)
            {
                item = doc.CreateElement("dt");
                root.AppendChild(item);
                item.SetAttribute("Id", rs.get_fields("dtId").ToString());
                item.SetAttribute("name", rs.get_fieldsText("dtname"));
                item.SetAttribute("cre", (rs.get_fieldsInt("creUid") == userId) ? "1" : "0");
                item.SetAttribute("qry", rs.get_fieldsInt("qry").ToString());
                item.SetAttribute("rewrite", rs.get_fieldsInt("rewrite").ToString());
                item.SetAttribute("map", rs.get_fieldsInt("map").ToString());
                rs.MoveNext();
            }
            // Type-6 standards reach their design ACL through ES_StdQry, which links each standard
            // to an ACL objId.
            sql = " select t.stdId , t.stdname , t.creuid , a.Dgn from ES_FillStd t , ES_DesignAcl a ,ES_StdQry q Where t.stdtype = 6 and t.stdId = q.stdId And q.objId = a.objId And a.userId = ?  Union  select t.stdId , t.stdname , t.creuid , a.Dgn from ES_FillStd t , ES_DesignAcl a ,ES_StdQry q Where t.stdtype = 6 and t.stdId = q.stdId And q.objId = a.objId And a.userId <> t.CreUId And t.CreUId = ? ";
            oParams.Clear();
            DBHelper.SetCol(ref oParams, "userId", userId, CLDBCommon.ESDataTypes.edtInt);
            DBHelper.SetCol(ref oParams, "userId1", userId, CLDBCommon.ESDataTypes.edtInt);
            rs = m_oDba.ExecQuery(sql, oParams);
            while (!rs.eof)
            {
                item = doc.CreateElement("qry");
                root.AppendChild(item);
                item.SetAttribute("Id", rs.get_fields("stdId").ToString());
                item.SetAttribute("name", rs.get_fieldsText("stdname"));
                item.SetAttribute("cre", (rs.get_fieldsInt("creUid") == userId) ? "1" : "0");
                item.SetAttribute("dgn", rs.get_fieldsInt("dgn").ToString());
                rs.MoveNext();
            }

            // Only the root element is serialized, so a user with no rights gives "<itms />".
            return root.OuterXml;
        }
        catch (Exception ex)
        {
            SetErr("Error in cESM.GetDesignAcl: " + ex.Message);
            return "";
        }
        finally
        {
            if (((IDisposable)rs)!=null)
            {
                ((IDisposable)rs).Dispose();
            }
        }
    }

    /// <summary>
    /// Counts the open to-do work items of userId created after lastTime, with state 0, DelFlag 0
    /// and wiType at most 2. For each it passes "[creator] description" to notes, falling back to
    /// tName when the description is empty. Errors return 0.
    /// </summary>
    public int GetCurrentMsgNum(int userId, DateTime lastTime, ref string notes)
    {
        try
        {
            string sql = "";
            sql = "select a.tName,a.wiDesc,a.creByName  ";
            sql += " from ES_v_WiList a";
            sql += " where a.state = ? and a.DelFlag = ? and a.wiType <= ?";
            sql += " and exists (select 1 from es_witodo b where a.wiId = b.wiId and b.userId = ?)";
            sql += " and a.creDate>?";
            sql += " order by a.credate desc ";
            cESParams oParams = new cESParams();
            // The first argument is the position of the ? mark; the comparison operators come from
            // the SQL text, not the "=" passed here.
            oParams.SetInt(0, "state", 0, false, "=");
            oParams.SetInt(1, "DelFlag", 0, false, "=");
            oParams.SetInt(2, "wiType", 2, false, "=");
            oParams.SetInt(3, "userId", userId, false, "=");
            oParams.SetDate(4, "creDate", lastTime, false, "=");
            CLDBCommon.IESRecordset rs = dba.ExecQuery(sql, oParams);
            while (!rs.eof)
            {
                string note = "";
                // The bracketed creator prefix is left out when creByName is empty.
                if (!string.IsNullOrEmpty(rs.get_fieldsText("creByName")))
                {
                    note = "[" + rs.get_fieldsText("creByName") + "] ";
                }
                string wiDesc = rs.get_fieldsText("wiDesc");
                if (!string.IsNullOrEmpty(wiDesc))
                {
                    note += wiDesc;
                }
                else
                {
                    note += rs.get_fieldsText("tName");
                }
                // Each note goes to Pubfunc.f_appItemToList with Environment.NewLine as the
                // separator, newest items first because of the order by.
                Pubfunc.f_appItemToList(note, ref notes, Environment.NewLine);
                rs.MoveNext();
            }

            // The return value is the recordset's rowCount, not a count kept by the loop.
            return rs.rowCount;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return 0;
        }
    }

    /// <summary>
    /// Returns "rcId_wiId_CanWatchWfProc_tId_RtId" for work item wiId when it is an open to-do of
    /// userId, or an empty string when it is not found or a query fails. For example:
    /// "R1_W9_1_4_T2".
    /// </summary>
    public string GetToDoInfo(string wiId, int userId)
    {
        try
        {
            string sql = "";
            // CanWatchWfProc is the largest value over the user's ACL rows for the item's
            // template, turned into 0 by the null function when there are none. userId is an int,
            // so only digits go into the quoted literal.
            sql = string.Format("select a.rcId,a.wiId,a.tId,a.RtId,(select {1}(max(CanWatchWfProc),0) from ES_v_TmpAclUser where rtId = a.RtId and userId='{0}') As CanWatchWfProc", userId.ToString(), SqlHelper.IsNullFunc(dba.DBMSType));
            sql += " from ES_v_WiList a";
            sql += " where a.state = ? and a.DelFlag = ? and a.wiType <= ?";
            sql += " and exists (select 1 from es_witodo b where a.wiId = b.wiId and b.userId = ?)";
            sql += " and a.wiId = ?";
            cESParams oParams = new cESParams();
            oParams.SetInt(0, "state", 0, false, "=");
            oParams.SetInt(1, "DelFlag", 0, false, "=");
            oParams.SetInt(2, "wiType", 2, false, "=");
            oParams.SetInt(3, "userId", userId, false, "=");
            // wiId is bound as text at position 4, matching the last ? mark.
            oParams.SetText(4, "wiId", wiId, false, false, "=");
            CLDBCommon.IESRecordset rs = dba.ExecQuery(sql, oParams);
            if (rs.eof)
            {
                return "";
            }
            return string.Format("{0}_{1}_{2}_{3}_{4}", rs.get_fieldsText("rcId"), rs.get_fieldsText("wiId"), rs.get_fieldsInt("CanWatchWfProc").ToString(), rs.get_fieldsInt("tId").ToString(), rs.get_fieldsText("RtId"));
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return "";
        }
    }
}
