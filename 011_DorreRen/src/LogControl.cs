/*
 * Records operation-log entries and reads them back from two tables, through repositories built on
 * BOSet. ESLogItem carries one entry's values. ESLogRepo declares the ES_Log fields, fills a row
 * from the item plus session and client data taken from m_oConnState, and writes it inside a
 * transaction with a generated LogId; it also serves filtered, sorted, paged reads and
 * tab-separated exports. ESSysLogRepo does the same for ES_SysLog on the "ESSystem" database,
 * keeping only time, function and description, and reads task history from an ES_TaskSche sub
 * table. Each repository constructor calls Init_, so the field lists exist before any other call.
 */
using CLDBCommon;
using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;

/// <summary>
/// Values for one log entry. When ESLogRepo writes an entry it reads only LogType, FuncName,
/// OpDesc, RtId, RcId, WiId and SqlStmt from this object. The user, agent, computer, IP, app number
/// and login type come from the connection state instead, and OpTime comes from the current time.
/// </summary>
public class ESLogItem
{
    public string LogId { get; set; }
    public int LogType { get; set; }
    public DateTime OpTime { get; set; }
    public string SesId { get; set; }
    public string UserId { get; set; }
    public string UserLogin { get; set; }
    public string UserName { get; set; }
    public string Computer { get; set; }
    public string Ip { get; set; }
    public string FuncName { get; set; }
    public string OpDesc { get; set; }
    public string RtId { get; set; }
    public string RtName { get; set; }
    public string RcId { get; set; }
    public string WiId { get; set; }
    public int AppNo { get; set; }
    public string AppName { get; set; }
    public string AgentId { get; set; }
    public string AgentLogin { get; set; }
    public string AgentName { get; set; }
    public int YY { get; set; }
    public int MM { get; set; }
    public int DD { get; set; }
    public string SqlStmt { get; set; }
    public string LoginTypeDesc { get; set; }
    /// <summary>
    /// Stores the two enum arguments as their int values. OpDesc must not be null, because
    /// ESLogRepo._SetBO reads its Length without a check.
    /// </summary>
    public ESLogItem(string funcName, string opDesc,
        CESEnum_AppNo appNo = CESEnum_AppNo.ExcelClient,
        CESEnum_LogType logType = CESEnum_LogType.UserOperation,
        string sqlStmt = "")
    {
        FuncName = funcName;
        OpDesc = opDesc;
        AppNo = (int)appNo;
        LogType = (int)logType;
        SqlStmt = sqlStmt;
    }
    /// <summary>
    /// Leaves every string property null. Before passing such an item to ESLogRepo.Add, set OpDesc,
    /// whose Length _SetBO reads.
    /// </summary>
    public ESLogItem()
    {
    }
}

/// <summary>
/// Filter arguments for ESLogRepo.GetAll. In GetAll, an empty string means no condition on that
/// column, and a date equal to the 1900-01-01 default means no bound.
/// </summary>
public class CESType_FilterLog
{
    public int LogType = 0;
    /// <summary>
    /// GetAll compares both dates against this same 1900-01-01 value, so any date at or before it
    /// counts as unset.
    /// </summary>
    public DateTime startDate = new DateTime(1900, 1, 1);
    public DateTime endDate = new DateTime(1900, 1, 1);
    /// <summary>
    /// Each non-empty value is passed unchanged to SetFilterIn on the matching column.
    /// </summary>
    public string userIds = "", userNames = "", rtIds = "", rtNames="";
    public string Desc = "";
    public string computer = "";
    public string rcIds = "";
    /// <summary>
    /// Takes effect only when rcIds is empty. GetAll then keeps just the rows whose RcId is null or
    /// empty.
    /// </summary>
    public bool emptyRcId = false;
}

/// <summary>
/// Repository for the ES_Log table. It writes rows through the ES_Log table and reads them through
/// the ES_v_Log view named in Init_. The same instance is reused across calls, so each public
/// method clears values or filters before it starts.
/// </summary>
public class ESLogRepo : BOSet
{
	public ESLogRepo()
	{
        Init_();
    }

    /// <summary>
    /// Template entry with empty function and description. SetBO_ writes it, so a row built that
    /// way holds only the session columns, the current time and empty texts.
    /// </summary>
    private ESLogItem m_oPureObj = new ESLogItem("", "", CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");

    /// <summary>
    /// Declares the table, the view and every column. GetAll and the exports find columns by these
    /// names in lower case. LogId is the key and is tied to the SysIdLogId generator. AppName,
    /// RtName, LoginTypeDesc, Yy, Mm and Dd take a trailing true flag, and _SetBO never sets them.
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_Log", "ES_v_Log", GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        // No value is given here or in _SetBO. Add fills LogId only after BeginTrans.
        AddFldInMain("LogId", ESDataTypes.Text, "", "", 0, true, CESEnum_SysId.SysIdLogId);
        AddFldInMain("LogType", ESDataTypes.Long);
        AddFldInMain("OpTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_Log_OpTime));
        AddFldInMain("SesId", ESDataTypes.Text);
        AddFldInMain("UserId", ESDataTypes.Long);
        AddFldInMain("UserLogin", ESDataTypes.Text, "", "", 50);
        AddFldInMain("UserName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_Log_UserName), "", 300);
        AddFldInMain("Computer", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_Log_Computer), "", 50);
        AddFldInMain("AppName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_Log_AppName), "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("Ip", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_Log_Ip), "", 2000);
        AddFldInMain("FuncName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_Log_FuncName), "", 50);
        AddFldInMain("OpDesc", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_Log_OpDesc), "", 500);
        AddFldInMain("RtId", ESDataTypes.Text);
        AddFldInMain("RtName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_Log_RtName), "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("RcId", ESDataTypes.Text);
        AddFldInMain("WiId", ESDataTypes.Text);
        AddFldInMain("AppNo", ESDataTypes.Long);
        AddFldInMain("LoginType", ESDataTypes.Long);
        AddFldInMain("LoginTypeDesc", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_Log_LoginTypeDesc), "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("AgentId", ESDataTypes.Long);
        AddFldInMain("AgentLogin", ESDataTypes.Text, "", "", 50);
        AddFldInMain("AgentName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_Log_AgentName), "", 300);
        AddFldInMain("SqlStmt", ESDataTypes.Memo);
        AddFldInMain("Yy", ESDataTypes.Long, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("Mm", ESDataTypes.Long, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("Dd", ESDataTypes.Long, "", "", 0, false, CESEnum_SysId.none, true);
    }

    protected override void GetBO_()
    {
    }

    /// <summary>
    /// Fills row 0 from the empty template through _SetBO.
    /// </summary>
    protected override void SetBO_()
    {
        _SetBO(m_oPureObj);
    }

    /// <summary>
    /// Builds the row at index from session data plus the item. ClearValues runs first so nothing
    /// from an earlier Add survives into a column this method does not set. Because of that
    /// clearing, LogId has to be set after this method returns, not before.
    /// </summary>
    private void _SetBO(ESLogItem x, int index = 0)
    {
        ClearValues();

        MainTable.SetFldValue("SesId", m_oConnState.loginInfo.sesId, index,
            false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("UserId", m_oConnState.loginInfo.userId, index,
            false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("UserLogin", m_oConnState.loginInfo.userLogin, index,
        false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("UserName", m_oConnState.loginInfo.userName, index,
        false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("Computer", m_oConnState.clientInfo.computerName, index,
        false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("Ip", m_oConnState.clientInfo.ip, index,
        false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("AgentId", m_oConnState.loginInfo.agentId, index,
        false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("AgentLogin", m_oConnState.loginInfo.agentLogin, index,
        false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("AgentName", m_oConnState.loginInfo.agentName, index,
        false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("AppNo", m_oConnState.loginInfo.appNo, index,
        false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("LoginType", m_oConnState.loginInfo.loginType, index,
        false, null, Enum_FldValueState.normal, true, false);

        // The item's own OpTime is never read; every stored entry takes the time of this call.
        MainTable.SetFldValueCurrentTime("OpTime", index);
        MainTable.SetFldValue("LogType", x.LogType, index, false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("FuncName", x.FuncName, index, false, null, Enum_FldValueState.normal, true, false);
        // Caps the description at 2000 characters and writes the shortened text back into the
        // caller's item. For example, a 2500-character OpDesc is stored as its first 2000
        // characters, and x.OpDesc keeps only those 2000 afterwards.
        if (x.OpDesc.Length > 2000)
            x.OpDesc = x.OpDesc.Substring(0, 2000);
        MainTable.SetFldValue("OpDesc", x.OpDesc, index, false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("RtId", x.RtId, index, false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("RcId", x.RcId, index, false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("WiId", x.WiId, index, false, null, Enum_FldValueState.normal, true, false);
        // A null or empty SQL text is stored with the isNull state rather than as an empty string.
        if (string.IsNullOrEmpty(x.SqlStmt))
        {
            MainTable.SetFldValue("SqlStmt", "", index, false, null, Enum_FldValueState.isNull, true, false);
        }
        else
        {
            MainTable.SetFldValue("SqlStmt", x.SqlStmt, index, false, null, Enum_FldValueState.normal, true, false);
        }
    }

    /// <summary>
    /// Writes one entry in this order: fill the row, join the caller's accessor if one is given,
    /// begin a transaction, take a new LogId, insert, commit. The b_1_new flag is passed by ref to
    /// BeginTrans and CommitTrans, and then to EndTrans in finally. So every exit reaches EndTrans:
    /// success, a false insert, or an exception. Errors are recorded with SetErr and reported as
    /// false.
    /// </summary>
    public bool Add(ESLogItem x, IDBAccessor dba = null)
    {
        bool b_1_new = false;
        try
        {
            _SetBO(x, 0);
            // The join has to happen before BeginTrans, so that the transaction and the id lookup
            // run on the caller's accessor.
            if (dba != null)
                JoinTrans(dba);
            BeginTrans(ref b_1_new);
            // Requests one id from the SysIdLogId sequence through m_oDba, inside the transaction
            // just opened.
            string sys = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdLogId, 1);
            MainTable.SetFldValue("LogId", sys, 0, false, null, Enum_FldValueState.normal, true, false);
            // Calls the base Add(bool) overload. If it returns false, the method leaves without
            // committing, and finally still calls EndTrans.
            var b_0 = Add(true);
            if (!b_0)
                return false;
            b_0 = CommitTrans(ref b_1_new);
            return b_0;
        }
        catch (Exception ex) { SetErr(ex); return false; }
        finally
        {
            EndTrans(b_1_new);
        }
    }

    /// <summary>
    /// 检索指定时间范围内的Log
    /// </summary>
    /// <returns>检索到的符合要求的Log</returns>
    public IESRecordset GetAll(CESType_FilterLog filter, ref int rowCount, 
        int pageSize = 0, int pageNo = 0,
        string sortName = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, bool useDisp = true)
    {
        IESRecordset rsRet = new IESRecordset();
        // Columns returned to the caller. FldNames turns this list into the select list, using
        // display names when useDisp is true. The ORDER BY below uses the same kind of name.
        string strFlds = "OpTime,UserName,AppName,FuncName,OpDesc,RtName,AgentName,LoginTypeDesc,Computer,Ip";
        strFlds = MainTable.FldNames(EnumFldPrefix.none, true, false, false, false, strFlds, useDisp, false, false, false, false, true);
        DateTime dtNull = new DateTime(1900, 1, 1);
        // Drops values and filters left by an earlier call on this shared table.
        MainTable.ClearValuesAndFilter();
        // Both dates set, and end not before start: rows run from the start time through the last
        // millisecond of the end day. For example, a start at midnight of day S and an end at
        // midnight of day E give S 00:00:00.000 to E 23:59:59.999. If end is before start, only
        // the start bound is used. The start time is not truncated to its date.
        if (filter.startDate > dtNull) //有起始时间
        {
            if (filter.endDate >= filter.startDate)
                MainTable.SetFilter("OpTime", filter.startDate, "between", filter.endDate.AddDays(1).AddMilliseconds(-1));
            else MainTable.SetFilter("OpTime", filter.startDate, ">=");
        }
        else //没有起始时间
        {
            // Only an end date is set: rows strictly before the end plus one day, which covers the
            // whole end day when the end is at midnight.
            if (filter.endDate > dtNull) MainTable.SetFilter("OpTime", filter.endDate.AddDays(1), "<");
        }
        if (!String.IsNullOrEmpty(filter.userIds))
        {
            MainTable.SetFilterIn("UserId", filter.userIds);
        }
        if (!String.IsNullOrEmpty(filter.userNames))
        {
            MainTable.SetFilterIn("UserName", filter.userNames);
        }
        if (!String.IsNullOrEmpty(filter.rtIds))
        {
            MainTable.SetFilterIn("RtId", filter.rtIds);
        }
        if (!String.IsNullOrEmpty(filter.rtNames))
        {
            MainTable.SetFilterIn("RtName", filter.rtNames);
        }
        // Computer and OpDesc use a "like" match; the other lists use SetFilterIn.
        if (filter.computer != "") MainTable.SetFilter("Computer", filter.computer, "like");
        if (filter.Desc != "") MainTable.SetFilter("OpDesc", filter.Desc, "like");
        if (filter.rcIds != "")
        {
            MainTable.SetFilterIn("RcId", filter.rcIds);
        }
        // The empty-RcId condition is skipped whenever an RcId list is given, so the two never
        // combine.
        if (filter.emptyRcId && String.IsNullOrEmpty(filter.rcIds))
        {
            MainTable.SetFilterNullOrEmpty("RcId");
        }

        // The default order is newest first on OpTime. It is bracketed by SqlHelper for the
        // current DBMS, with the display name or the alias chosen by useDisp to match the select
        // list.
        string orderSql = $"{SqlHelper.AddSquareBrackets(MainTable.Flds["OpTime".ToLower()].FldNameDisp, st.dbmsType)}" + " desc";
        if (!useDisp)
            orderSql = $"{SqlHelper.AddSquareBrackets(MainTable.Flds["OpTime".ToLower()].FldAlias, st.dbmsType)}" + " desc";
        // A sortName not found among the declared fields, compared in lower case, keeps the
        // default OpTime desc. A known one sorts ascending unless sortType is eOrderByDesc, so
        // eOrderByNone also gives ascending.
        if (!String.IsNullOrEmpty(sortName) && MainTable.Flds.ContainsKey(sortName.ToLower()))
        {
            orderSql = $"{SqlHelper.AddSquareBrackets(MainTable.Flds[sortName.ToLower()].FldNameDisp, st.dbmsType)}";
            if (!useDisp)
                orderSql = $"{SqlHelper.AddSquareBrackets(MainTable.Flds[sortName.ToLower()].FldAlias, st.dbmsType)}";
            if (sortType == CESEnum_OrdType.eOrderByDesc)
                orderSql += " desc";
        }
        int pgCount = 0;
        // Returns one page. GetRsOnePage receives pageNo and rowCount by ref and can update them;
        // the page count is discarded. When it returns null, the table's error is copied to this
        // object and null goes back to the caller.
        rsRet = MainTable.GetRsOnePage(pageSize, ref pageNo, ref pgCount, ref rowCount, strFlds, orderSql, false);
        if (rsRet == null)
        {
            this.SetErr(MainTable.ErrInfo);
        }
        return rsRet;
    }

    /// <summary>
    /// 备份日志至制定文件
    /// </summary>
    /// <param name="vBakFile">日志保存文件全路径</param>
    /// <returns>备份是否成功</returns>
    public bool SaveLog(string vBakFile)
    {
        // Reads the whole table with no filter and writes it as UTF-8 tab-separated text,
        // overwriting vBakFile. The output has one header line of display names and then one line
        // per row. Any exception is reported under error code 53702 with the exception message.
        ClearValuesAndFilter();
        IESRecordset rsTmp = null;
        try
        {
            rsTmp = MainTable.GetRs(false, "", "", 0, false, false, false);
            if (rsTmp == null) ThrowError(MainTable.ErrInfo);
            // An empty table returns true without creating or touching the file.
            if (rsTmp.eof) return true;
            StreamWriter sw = new StreamWriter(vBakFile, false, Encoding.UTF8);
            StringBuilder sb = new StringBuilder();
            sb.Append(GetDisplayName(Enum_DispName.ES_Log_OpTime) + "\t");
            sb.Append(GetDisplayName(Enum_DispName.ES_Log_UserName) + "\t");
            sb.Append(GetDisplayName(Enum_DispName.ES_Log_Computer) + "\t");
            sb.Append(GetDisplayName(Enum_DispName.ES_Log_AppName) + "\t");
            sb.Append(GetDisplayName(Enum_DispName.ES_Log_FuncName) + "\t");
            sb.Append(GetDisplayName(Enum_DispName.ES_Log_OpDesc) + "\t");
            sb.Append(GetDisplayName(Enum_DispName.ES_Log_RtName) + "\t");
            sb.Append(GetDisplayName(Enum_DispName.ES_Log_AgentName) + "\t");
            sb.Append(GetDisplayName(Enum_DispName.ES_Log_Ip) + "\t");
            // The header line ends with a tab after the IP title, while each data line ends right
            // after the IP value.
            sw.WriteLine(sb.ToString());
            string sLine = "";
            while (!rsTmp.eof)
            {
                // OpTime is read as a raw value and becomes an empty cell when null; the other
                // columns come from get_fieldsText.
                sLine = (rsTmp.get_fields("OpTime") == null ? "" : rsTmp.get_fields("OpTime").ToString()) + "\t";
                sLine += rsTmp.get_fieldsText("UserName") + "\t";
                sLine += rsTmp.get_fieldsText("Computer") + "\t";
                sLine += rsTmp.get_fieldsText("AppName") + "\t";
                sLine += rsTmp.get_fieldsText("FuncName") + "\t";
                sLine += rsTmp.get_fieldsText("OpDesc") + "\t";
                sLine += rsTmp.get_fieldsText("RtName") + "\t";
                sLine += rsTmp.get_fieldsText("AgentName") + "\t";
                sLine += rsTmp.get_fieldsText("Ip");
                sw.WriteLine(sLine);
                rsTmp.MoveNext();
            }
            sw.Close();
            return true;
        }
        catch (Exception ex)
        {
            this.SetErr(53702, new string[] { ex.Message });
            return false;
        }
        finally
        {
            // Runs on every path, including the early return for an empty table.
            rsTmp?.Dispose();
        }
    }

    /// <summary>
    ///  清除日志
    /// </summary>
    /// <returns>操作是否成功</returns>
    public bool ClearLog(bool vSaveBackup = false, string vBakFile = "")
    {
        // The backup runs only when a file path is given. It is written before the delete, so the
        // file holds the rows that are about to be removed. A failed backup stops the clear.
        if (vSaveBackup && !string.IsNullOrEmpty(vBakFile) && !SaveLog(vBakFile)) return false;

        // The filter LogId <> "" selects every row with a non-empty id, which is then deleted.
        ClearValuesAndFilter();
        MainTable.SetFilter("LogId", "", "<>");
        bool b_0 = Delete(true, true, true);

        // Only after a successful delete does DBHelper.LogAction record the clear, with resource
        // R26703 as both function and description and the given text as its fallback.
        if (b_0)
        {
            DBHelper.LogAction(st, ResourceExternal.LoadResString("R26703", "清除日志"),
                ResourceExternal.LoadResString("R26703", "清除日志"), "", "", "", CESEnum_LogType.UserOperation);
        }
        return b_0;
    }

    /// <summary>
    /// Exports the rows that GetAll returns for the filter, using display names, to a tab-separated
    /// file. The file is created or truncated before the query runs, so a failure leaves it empty.
    /// Errors are recorded by message through SetErr and reported as false.
    /// </summary>
    public bool SaveSearchLogResult(CESType_FilterLog filter, string fileName)
    {
        FileStream fileStream = System.IO.File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
        StreamWriter sw = new StreamWriter(fileStream);
        try
        {
            int rowCount = 0;
            int recordCount = 0;
            int i = 0;
            StringBuilder sb = new StringBuilder();
            // If GetAll returns null, reading fieldCount throws and the catch returns false.
            IESRecordset rs = GetAll(filter, ref rowCount, useDisp: true);
            // The header lists every field of the recordset, each followed by a tab.
            for (i = 0; i < rs.fieldCount; i++)
            {
                sb.Append(rs.get_fieldName(i) + "\t");
            }
            sw.WriteLine(sb.ToString());
            // The row count comes from the rowCount that GetAll filled in, not from an
            // end-of-recordset check.
            for (i = 0; i < rowCount; i++)
            {
                // Empties the builder so each line holds only the current row.
                sb.Length = 0;
                for (int j = 0; j < rs.fieldCount; j++)
                {
                    // Only Text and DateTime columns produce a cell. A column of any other type is
                    // left out of the row, while its name stays in the header.
                    if (rs.get_fieldType(j) == ESDataTypes.Text)
                    {
                        sb.Append(rs.get_fieldsText(j) + "\t");
                    }
                    if (rs.get_fieldType(j) == ESDataTypes.DateTime)
                    {
                        sb.Append(rs.get_fields(j).ToString() + "\t");
                    }
                }
                sw.WriteLine(sb.ToString());
                rs.MoveNext();
            }
            sw.Flush();
            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex.Message);
            return false;
        }
        finally
        {
            // The writer and the stream are closed and disposed on every path, including after an
            // exception.
            sw.Close();
            fileStream.Close();
            sw.Dispose();
            fileStream.Dispose();
        }
    }

    /// <summary>
    /// Appends every row of the table to vBakFile without a header, creating the file if it does
    /// not exist. Each line starts with appDb, so lines added by separate calls to the same file
    /// can be told apart. An empty table returns true and leaves the file untouched. Errors use
    /// code 53702, as in SaveLog.
    /// </summary>
    public bool SaveAllLog(string vBakFile, string appDb)
    {

        ClearValuesAndFilter();
        IESRecordset rsTmp = null;
        try
        {
            rsTmp = MainTable.GetRs(false, "", "", 0, false, false, false);
            if (rsTmp == null) ThrowError(MainTable.ErrInfo);
            if (rsTmp.eof) return true;
            FileInfo info = new FileInfo(vBakFile);
            StreamWriter sw = info.AppendText();
            string sLine = "";
            while (!rsTmp.eof)
            {
                sLine = appDb + "\t";
                sLine += (rsTmp.get_fields("OpTime") == null ? "" : rsTmp.get_fields("OpTime").ToString()) + "\t";
                sLine += rsTmp.get_fieldsText("UserName") + "\t";
                sLine += rsTmp.get_fieldsText("UserLogin") + "\t";
                // LogType is written as its raw number, with an empty cell when null.
                sLine += (rsTmp.get_fields("LogType") == null ? "" : rsTmp.get_fields("LogType").ToString()) + "\t";
                sLine += rsTmp.get_fieldsText("Computer") + "\t";
                sLine += rsTmp.get_fieldsText("FuncName") + "\t";
                sLine += rsTmp.get_fieldsText("OpDesc") + "\t";
                sLine += rsTmp.get_fieldsText("Ip");
                sw.WriteLine(sLine);
                rsTmp.MoveNext();
            }
            sw.Close();
            return true;
        }
        catch (Exception ex)
        {
            this.SetErr(53702, new string[] { ex.Message });
            return false;
        }
        finally
        {
            rsTmp?.Dispose();
        }
    }
}

/// <summary>
/// Filter for ESSysLogRepo.GetAll. DateTime.MinValue means no bound, and a null or empty Desc means
/// no description filter.
/// </summary>
public class CESType_FilterSysLog
{
    public DateTime StartDate = DateTime.MinValue;
    public DateTime EndDate = DateTime.MinValue;
    public string Desc { get; set; }
    public CESType_FilterSysLog()
    {
    }
}

/// <summary>
/// Repository for ES_SysLog in the "ESSystem" database. It writes entries with only time, function
/// and description, and reads task schedule history through the ES_TaskSche sub table.
/// </summary>
public class ESSysLogRepo : BOSet
{
    /// <summary> Log type of the console's sign-in entries (a user operation). </summary>
    public const int releaseLog = (int)CESEnum_LogType.UserOperation;

    public ESSysLogRepo()
    {
        Init_();
    }

    /// <summary>
    /// Always connects to "ESSystem"; otherDB and localDbKey are not read.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, "ESSystem");
    }

    protected override void Init_()
    {
        SetMainTable("ES_SysLog", "", "", "", "", "ESSystem");

        // LogId is the key with a length of 20 and no generator attached; Add and the clear and
        // backup methods each fetch the id themselves.
        AddFldInMain("LogId", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInMain("OpTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("FuncName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("OpDesc", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);

        // One-to-many sub table on the same database with Enum_SaveAction.none. In the code shown,
        // only GetTaskHis reads it.
        AddSubTable("ES_TaskSche", "ES_v_TaskSche", "","",false,Enum_SaveAction.none,Enum_RelaType.One2Many,"ESSystem");
        AddFldInSub("ES_TaskSche", "SchNo", ESDataTypes.Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_TaskSche", "TaskId", ESDataTypes.Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_TaskSche", "PTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_v_TaskSche_pTime), "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_TaskSche", "ETime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_v_TaskSche_eTime), "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_TaskSche", "State", ESDataTypes.Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_TaskSche", "Msg", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_v_TaskSche_msg), "", 1000, false, CESEnum_SysId.none, false, "", true);
        // GetTaskHis matches this column against the current connection's db, so history is
        // limited to the current database.
        AddFldInSub("ES_TaskSche", "Db", ESDataTypes.Text, "", "", 256,false,CESEnum_SysId.none,false,"", true);
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Writes one entry at index. Unlike ESLogRepo._SetBO it does not clear values, so each caller
    /// runs ClearValuesAndFilter first. The item must already hold its LogId.
    /// </summary>
    private void _SetBO(ESLogItem log, int index = 0)
    {
        MainTable.SetFldValue("LogId", log.LogId, log.LogId, index);
        MainTable.SetFldValueCurrentTime("OpTime", index);
        MainTable.SetFldValue("FuncName", log.FuncName, index, false, null);
        MainTable.SetFldValue("OpDesc", log.OpDesc, index, false, null);
    }

    /// <summary>
    /// Writes one entry in this order: clear, begin the transaction, take a new id, fill the row,
    /// insert with Add2DB, commit. A failed insert is raised as an exception, so it reaches the
    /// catch, is recorded with a prefixed message and returns false. EndTrans runs in finally with
    /// the flag from BeginTrans.
    /// </summary>
    public bool Add(ESLogItem log)
    {
        bool b_1_new = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref b_1_new);
            string sys = DBHelper.GetSysId_s(m_oConnState, CESEnum_SysId.SysIdLogId, 1);
            // The generated id is written back into the caller's item.
            log.LogId = sys;
            _SetBO(log);
            var b_0 = MainTable.Add2DB(-1, "", true);
            if (!b_0)
                ThrowError(MainTable.ErrInfo);
            return CommitTrans(ref b_1_new);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysLogRepo.Add :" + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(b_1_new);
        }
    }

    /// <summary>
    /// Returns one page of time, function and description. The orderBy text is passed straight to
    /// GetRsOnePage. Any error is recorded with a prefixed message, and the method then returns
    /// null.
    /// </summary>
    public IESRecordset GetAll(CESType_FilterSysLog filter, 
        ref int rowCount, int pageSize = 0, 
        int pageNo = 0, string orderBy="OpTime desc")
    {
        try
        {
            ClearValuesAndFilter();
            // Changes the caller's filter: when start is after end, the end bound is dropped, so
            // only the start bound applies below.
            if (filter.StartDate > filter.EndDate)
            {
                filter.EndDate = DateTime.MinValue;
            }
            if (filter.StartDate != DateTime.MinValue && filter.EndDate != DateTime.MinValue)
            {
                // Spans whole days: from midnight of the start date to one second before midnight
                // after the end date. For example, start and end on the same day D cover D
                // 00:00:00 to D 23:59:59. The inner check always holds here because of the reset
                // above.
                if (filter.StartDate <= filter.EndDate)
                    MainTable.SetFilter("OpTime", filter.StartDate.Date, "between", filter.EndDate.Date.AddDays(1).AddSeconds(-1));
            }
            else if (filter.StartDate != DateTime.MinValue)
            {
                // Start only: unlike the two-date case, the start keeps its time of day instead of
                // being truncated to the date.
                MainTable.SetFilter("OpTime", filter.StartDate, ">=");
            }
            else if (filter.EndDate != DateTime.MinValue)
            {
                // End only: rows strictly before the end plus one day.
                MainTable.SetFilter("OpTime", filter.EndDate.AddDays(1), "<");
            }
            if (!string.IsNullOrEmpty(filter.Desc))
            {
                MainTable.SetFilter("OpDesc", filter.Desc, "like");
            }
            int pgCount = 0;
            IESRecordset rs = MainTable.GetRsOnePage(pageSize,
                ref pageNo, ref pgCount, ref rowCount, "OpTime,FuncName,OpDesc", orderBy, false);
            if (rs == null)
                ThrowError(MainTable.ErrInfo);

            return rs;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysLogRepo.GetAll:" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// In one transaction: optionally write the backup file, delete all rows, then insert one entry
    /// named by resource 26703. The table therefore holds a record of the clear right afterwards.
    /// Any failure throws to the catch, which records the error and returns false. EndTrans in
    /// finally closes the transaction with the flag from BeginTrans.
    /// </summary>
    public bool ClearSysLog(bool saveBackUp=false,string bkFilePath="")
    {
        bool b_1_new = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref b_1_new);
            if (saveBackUp)
            {
                // The backup runs inside the same transaction and before the delete. A failed
                // backup stops the clear.
                if (!SaveSysLog(bkFilePath))
                    ThrowError(ErrInfo);
            }
            // A failed delete throws, so the clear entry is not written and nothing is committed.
            bool b_0 = MainTable.Delete(true, 0, -1);
            if (!b_0)
                ThrowError(MainTable.ErrInfo);

            // Both function and description come from resource 26703. The id is requested through
            // st here, while Add and SaveSysLog pass m_oConnState.
            ESLogItem log = new ESLogItem(ResourceExternal.Name(26703), ResourceExternal.Name(26703))
            {
                LogId = DBHelper.GetSysId_s(st, CESEnum_SysId.SysIdLogId, 1)
            };
            _SetBO(log);
            b_0 = MainTable.Add2DB(-1, "", true);
            if (!b_0)
                ThrowError(MainTable.ErrInfo);
            return CommitTrans(ref b_1_new);
        }
        catch (Exception ex)
        {
            this.SetErr("Error In ESSysLogRepo.ClearSysLog:" + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(b_1_new);
        }
    }

    /// <summary>
    /// Loads every row and writes "time, function, description" tab-separated lines, with no
    /// header, to bkFilePath, overwriting it. It then inserts an entry named by resource 26701 and
    /// commits. The file is closed before the insert, so it stays on disk even when the insert or
    /// the commit fails. On an exception both streams are closed in the catch.
    /// </summary>
    public bool SaveSysLog(string bkFilePath)
    {
        FileStream fs = null;
        StreamWriter sw = null;
        bool b_1_new = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref b_1_new);
            // GetList loads the rows into MainTable, and the loop below reads them by index up to
            // RecordNum.
            var b_0 = MainTable.GetList(false, "OpTime,FuncName,OpDesc", "", false, 0, false);
            if (!b_0)
                ThrowError(MainTable.ErrInfo);
            // FileMode.Create truncates an existing file, and FileShare.None blocks other opens
            // while the file is being written.
            fs = System.IO.File.Open(bkFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            sw = new StreamWriter(fs);
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                sw.WriteLine(MainTable.GetFldValue<DateTime>("OpTime", i, false).ToString() + "\t"
                    + MainTable.GetFldValue<string>("FuncName", i, false) + "\t"
                    + MainTable.GetFldValue<string>("OpDesc", i, false));
            }
            sw.Close();
            fs.Close();
            // Clears the loaded rows so that the new entry at index 0 is the only data in
            // MainTable when Add2DB runs.
            ClearValuesAndFilter();
            ESLogItem log = new ESLogItem(ResourceExternal.Name(26701), ResourceExternal.Name(26701));
            log.LogId = DBHelper.GetSysId_s(m_oConnState, CESEnum_SysId.SysIdLogId, 1);
            _SetBO(log);
            b_0 = MainTable.Add2DB(-1, "", true);
            if (!b_0)
                ThrowError(MainTable.ErrInfo);
            return CommitTrans(ref b_1_new);
        }
        catch (Exception ex)
        {
            if (sw != null)
                sw.Close();
            if (fs != null)
                fs.Close();
            SetErr("Error in ESSysLogRepo.SaveSysLog:" + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(b_1_new);
        }
    }

    /// <summary>
    /// Reads the run history of one task for the current database, newest PTime first. asAlias
    /// chooses alias column names in the result. The filters are set on the sub table after
    /// ClearValuesAndFilter. A null result is turned into an error, recorded with a prefixed
    /// message, and the method returns null.
    /// </summary>
    public IESRecordset GetTaskHis(int taskId, bool asAlias = true)
    {
        try
        {
            ClearValuesAndFilter();
            var sub = SubTable("ES_TaskSche");
            sub.SetFilter("TaskId", taskId);
            sub.SetFilter("Db", st.db);
            var rs = sub.GetRs(false, "PTime,ETime,State,Msg", " PTime desc ", 0, asAlias);
            if(rs == null)
                ThrowError(sub.ErrInfo);
            return rs;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSysLogRepo.GetTaskHis:" + ex.Message);
            return null;
        }
    }
}
