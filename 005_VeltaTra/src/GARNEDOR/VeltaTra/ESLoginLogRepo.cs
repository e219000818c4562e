/*
 * Writes, pages through, exports and deletes login log records, using the ES_LoginLog table and
 * the ES_v_LoginLog view through the BOSet base. Init_ declares the field metadata that every
 * other method relies on. Add builds one row through _SetBO and inserts it inside a transaction.
 * GetAll turns a filter into WHERE and ORDER BY text and fetches one page from the view;
 * SaveSearchLogResult reuses it to write the filtered rows to a tab-separated file. SaveLog writes
 * the whole table the same way, and ClearLog deletes rows and records that in the operation log.
 */
using CLDBCommon;
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
namespace GARNEDOR.VeltaTra {
  /// <summary> 用户登陆日志仓储类 </summary>
  public class ESLoginLogRepo : BOSet {

    public ESLoginLogRepo() {
      // Fields must be registered before any SetFldValue, GetRs or FldNames call, so the
      // constructor does it first.
      Init_();
    }

    protected override void Init_() {
      SetMainTable("ES_LoginLog", "ES_v_LoginLog", GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
      // LogId is tied to the SysIdLogId sequence, the same one Add draws a new identifier from.
      AddFldInMain("LogId", ESDataTypes.db_string, "", "", 0, true, CESEnum_SysId.SysIdLogId, false, "");
      AddFldInMain("OpTime", ESDataTypes.db_datetime, GetDisplayName(Enum_DispName.ES_Log_OpTime), "");
      AddFldInMain("UserId", ESDataTypes.db_id, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
      AddFldInMain("UserLogin", ESDataTypes.db_string, GetDisplayName(Enum_DispName.ES_LoginLog_UserLogin), "", 50);
      AddFldInMain("Computer", ESDataTypes.db_string, GetDisplayName(Enum_DispName.ES_Log_Computer), "", 50);
      AddFldInMain("Ip", ESDataTypes.db_string, GetDisplayName(Enum_DispName.ES_Log_Ip), "", 100);
      AddFldInMain("LoginType", ESDataTypes.db_id, "", "");
      // Here and for StateDesc, DeptId and UserName the last argument is true. _SetBO never
      // assigns these fields; GetAll only reads or filters them through the view.
      AddFldInMain("LoginTypeDesc", ESDataTypes.db_string, GetDisplayName(Enum_DispName.ES_Log_LoginTypeDesc), "", 0, false, CESEnum_SysId.none, true);
      AddFldInMain("State", ESDataTypes.db_id, "", "");
      AddFldInMain("StateDesc", ESDataTypes.db_string, GetDisplayName(Enum_DispName.ES_LoginLog_StateDesc), "", 0, false, CESEnum_SysId.none, true);
      AddFldInMain("ErrMsg", ESDataTypes.db_string, GetDisplayName(Enum_DispName.ES_LoginLog_ErrMsg), "", 500);
      AddFldInMain("DeptId", ESDataTypes.db_id, "", "", 0, false, CESEnum_SysId.none, true);
      AddFldInMain("UserName", ESDataTypes.db_string, GetDisplayName(Enum_DispName.ES_User_UserName), "", 500, false, CESEnum_SysId.none, true);
    }

    protected override void GetBO_() {
    }

    protected override void SetBO_() {
    }

    private void _SetBO(ESLoginLog userLog, int index = 0) {
      // Clears values left from an earlier call, so each Add inserts only the fields set below.
      ClearValues();
      MainTable.SetFldValue("LogId", userLog.LogId, 0, false, null);
      // The operation time comes from the current time, not from the ESLoginLog object.
      MainTable.SetFldValueCurrentTime("OpTime", index);
      MainTable.SetFldValue("UserId", userLog.UserId, index, false, null);
      MainTable.SetFldValue("UserLogin", userLog.UserLogin, index, false, null);
      MainTable.SetFldValue("Computer", userLog.Computer, index, false, null);
      MainTable.SetFldValue("Ip", userLog.Ip, index, false, null);
      MainTable.SetFldValue("LoginType", (int)userLog.LoginType, index, false, null);
      MainTable.SetFldValue("State", userLog.State, index, false, null);
      MainTable.SetFldValue("ErrMsg", userLog.ErrMsg, index, false, null);
    }

    /// <summary> 新增登陆日志 </summary>
    public bool Add(int userId, string userLogin, string computer, string ip, CESEnum_LoginType loginType, int state, string errMsg = "") {
      bool existTrans = false;
      string logId;
      try {
        // The identifier is fetched before the transaction starts, so a failed insert leaves that
        // identifier unused.
        logId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdLogId);
        ESLoginLog eSLoginLog = new ESLoginLog();
        eSLoginLog.LogId = logId;
        eSLoginLog.UserId = userId;
        eSLoginLog.UserLogin = userLogin;
        eSLoginLog.Computer = computer;
        eSLoginLog.Ip = ip;
        eSLoginLog.LoginType = loginType;
        eSLoginLog.State = state;
        eSLoginLog.ErrMsg = errMsg;
        ESLoginLog x = eSLoginLog;
        _SetBO(x, 0);
        // existTrans records whether a transaction was already open; EndTrans in the finally block
        // receives it on every exit path, including the early return false.
        BeginTrans(ref existTrans);
        if (!Add(false, "", false)) {
          return false;
        }
        return CommitTrans(ref existTrans);
      } catch (Exception ex) {
        SetErr(ex);
        return false;
      } finally {
        EndTrans(existTrans);
      }
    }

    /// <summary> 按页查询登陆日志 </summary>
    public IESRecordset GetAll(CESType_FilterLoginLog filter, ref int rowCount, int pageSize = 0, int pageNo = 0, string sortName = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, bool useDisp = true) {
      string fldNames = "OpTime,UserName,UserLogin,LoginTypeDesc,Computer,Ip,StateDesc,ErrMsg";
      // Converts the fixed column list into the select list, using display names when useDisp is
      // true.
      fldNames = MainTable.FldNames(EnumFldPrefix.none, true, false, false, false, fldNames, useDisp, false, false, false, false, true);
      // Dates on or before this value count as "not set", so a default DateTime disables that
      // bound.
      DateTime minDate = new DateTime(1900, 1, 1);
      string viewName = "ES_v_LoginLog";
      // A format string's ':' is replaced by the TimeSeparator, so setting it keeps colons in the
      // SQL text.
      DateTimeFormatInfo dateTimeFormatInfo = new DateTimeFormatInfo();
      dateTimeFormatInfo.TimeSeparator = ":";
      string where = "";
      if (filter.startDate > minDate) {
        if (filter.endDate >= filter.startDate) {
          // Moves the end to the last millisecond of the end day, so the whole day is included: an
          // end date at midnight becomes 23:59:59 of that day once formatted to seconds.
          DateTime endTime = filter.endDate.AddDays(1.0);
          endTime = endTime.AddMilliseconds(-1.0);
          Pubfunc.f_appItemToList("OpTime between '" + filter.startDate.ToString("yyyy-MM-dd HH:mm:ss", dateTimeFormatInfo) + "' and '" + endTime.ToString("yyyy-MM-dd HH:mm:ss", dateTimeFormatInfo) + "'", ref where, " and ", true);
        } else {
          // An end date earlier than the start date is ignored, and only the lower bound is
          // applied.
          Pubfunc.f_appItemToList("OpTime >= '" + filter.startDate.ToString("yyyy-MM-dd HH:mm:ss", dateTimeFormatInfo) + "'", ref where, " and ", true);
        }
      } else if (filter.endDate > minDate) {
        // With only an end date, the bound is strictly before midnight of the following day.
        Pubfunc.f_appItemToList("OpTime < '" + filter.endDate.AddDays(1.0).ToString("yyyy-MM-dd HH:mm:ss", dateTimeFormatInfo) + "'", ref where, " and ", true);
      }
      if (!string.IsNullOrEmpty(filter.userIds)) {
        // Only integer tokens survive SafeIdList, so no other text from userIds reaches the IN
        // list.
        Pubfunc.f_appItemToList("UserId in (" + SafeIdList(filter.userIds) + ")", ref where, " and ", true);
      }
      if (!string.IsNullOrEmpty(filter.likeStr)) {
        string likeWhere = "";
        // SQL Server gets an N prefix for a Unicode literal. ESCAPE '''' makes the single quote
        // the LIKE escape character, which LikeLiteralText depends on.
        string likePattern = (m_oDba.DBMSType != DBMSTypes.SQLServer ? "" : "N") + "'%" + LikeLiteralText(filter.likeStr) + "%' ESCAPE '''' ";
        Pubfunc.f_appItemToList("UserName like " + likePattern, ref likeWhere, " or ", true);
        Pubfunc.f_appItemToList("UserLogin like " + likePattern, ref likeWhere, " or ", true);
        Pubfunc.f_appItemToList("LoginTypeDesc like " + likePattern, ref likeWhere, " or ", true);
        Pubfunc.f_appItemToList("Computer like " + likePattern, ref likeWhere, " or ", true);
        Pubfunc.f_appItemToList("Ip like " + likePattern, ref likeWhere, " or ", true);
        Pubfunc.f_appItemToList("StateDesc like " + likePattern, ref likeWhere, " or ", true);
        Pubfunc.f_appItemToList("ErrMsg like " + likePattern, ref likeWhere, " or ", true);
        // The earlier AND conditions are wrapped in parentheses so the OR group of text matches
        // cannot bind to only part of them.
        if (!string.IsNullOrEmpty(where)) {
          where = "(" + where + ")";
          where = where + " and (" + likeWhere + ")";
        } else {
          where = "(" + likeWhere + ")";
        }
      }
      // The department filter is ANDed after the search group, whatever conditions came before.
      if (!string.IsNullOrEmpty(filter.deptIds)) {
        Pubfunc.f_appItemToList("DeptId in (" + SafeIdList(filter.deptIds) + ")", ref where, " and ", true);
      }
      // The default order is OpTime newest first. The column is the display name or the alias,
      // chosen by useDisp to match the select list.
      string orderBy = SqlHelper.AddSquareBrackets(MainTable.Flds["OpTime".ToLower()].FldNameDisp, m_oDba.DBMSType) + " desc";
      if (!useDisp) {
        orderBy = SqlHelper.AddSquareBrackets(MainTable.Flds["OpTime".ToLower()].FldAlias, m_oDba.DBMSType) + " desc";
      }
      // sortName is used only if it is a registered field key (compared in lower case), so other
      // text never reaches ORDER BY. The order is ascending unless eOrderByDesc is given.
      if (!string.IsNullOrEmpty(sortName) && MainTable.Flds.ContainsKey(sortName.ToLower())) {
        orderBy = SqlHelper.AddSquareBrackets(MainTable.Flds[sortName.ToLower()].FldNameDisp, m_oDba.DBMSType);
        if (!useDisp) {
          orderBy = SqlHelper.AddSquareBrackets(MainTable.Flds[sortName.ToLower()].FldAlias, m_oDba.DBMSType);
        }
        if (sortType == CESEnum_OrdType.eOrderByDesc) {
          orderBy += " desc";
        }
      }
      int pageCount = 0;
      // pageNo is passed by reference and may be adjusted. rowCount receives the total number of
      // matching rows.
      IESRecordset iESRecordset = SqlHelper.GetOnePage(m_oDba, pageSize, ref pageNo, ref pageCount, ref rowCount, fldNames, viewName, where, orderBy, null, st.dbMajorVersion, false, false);
      // A null page records the database error and returns null to the caller.
      if (iESRecordset == null) {
        SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed, "");
      }
      return iESRecordset;
    }

    /// <summary> 将搜索文本转为 LIKE 字符串常量内容（单引号为转义字符） </summary>
    private string LikeLiteralText(string text) {
      // Outside SQL Server a backslash is doubled, so it stays a plain character in the string
      // literal.
      if (m_oDba.DBMSType != DBMSTypes.SQLServer) {
        text = text.Replace("\\", "\\\\");
      }
      // Each quote becomes four quote characters, which the literal reads as two. With ESCAPE
      // '''', the first quote escapes the second: the input O'Neil becomes O''''Neil in the SQL
      // and matches O'Neil.
      return text.Replace("'", "''''");
    }

    /// <summary> 只保留整数标识 </summary>
    private static string SafeIdList(string ids) {
      // Splits on commas, trims each part and keeps only parts that parse as int. For example, "
      // 3, x,5" becomes "3,5".
      return string.Join(",", ids.Split(',').Select(s => s.Trim()).Where(s => int.TryParse(s, out _)));
    }

    /// <summary> 清空登陆日志 </summary>
    public bool ClearLog() {
      // Removes earlier values and filters, so only the LogId condition below limits the delete.
      ClearValuesAndFilter();
      MainTable.SetFilter("LogId", "", "<>", null, false);
      bool deleted = Delete(true, true, true);
      if (deleted) {
        // The operation log entry is written only when the delete succeeded.
        DBHelper.LogAction(st, ResourceExternal.LoadResString("R26705", "清除登录日志"), ResourceExternal.LoadResString("R26705", "清除登录日志"), "", "", "", CESEnum_LogType.UserOperation);
      }
      return deleted;
    }

    /// <summary> 保存登陆日志 </summary>
    public bool SaveLog(string vBakFile) {
      // With no filter set, GetRs reads every row of the main table.
      ClearValuesAndFilter();
      IESRecordset iESRecordset = null;
      bool result;
      try {
        iESRecordset = MainTable.GetRs(false, "", "", 0, false, false, false);
        if (iESRecordset == null) {
          // A null recordset is passed to ThrowError together with the table's error information.
          ThrowError(MainTable.ErrInfo);
        }
        // Overwrites any existing file and writes UTF-8; the header row below ends with a tab.
        StreamWriter streamWriter = new StreamWriter(vBakFile, false, Encoding.UTF8);
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(GetDisplayName(Enum_DispName.ES_Log_OpTime) + "\t");
        stringBuilder.Append(GetDisplayName(Enum_DispName.ES_User_UserName) + "\t");
        stringBuilder.Append(GetDisplayName(Enum_DispName.ES_LoginLog_UserLogin) + "\t");
        stringBuilder.Append(GetDisplayName(Enum_DispName.ES_Log_LoginTypeDesc) + "\t");
        stringBuilder.Append(GetDisplayName(Enum_DispName.ES_Log_Computer) + "\t");
        stringBuilder.Append(GetDisplayName(Enum_DispName.ES_Log_Ip) + "\t");
        stringBuilder.Append(GetDisplayName(Enum_DispName.ES_LoginLog_StateDesc) + "\t");
        stringBuilder.Append(GetDisplayName(Enum_DispName.ES_LoginLog_ErrMsg) + "\t");
        streamWriter.WriteLine(stringBuilder.ToString());
        string text = "";
        while (!iESRecordset.eof) {
          // OpTime is read as a raw value so that null becomes empty text. The other columns use
          // get_fieldsText with an empty default.
          object opTime = iESRecordset.get_fields("OpTime", null);
          text = opTime == null ? "" : opTime.ToString();
          text = text + "\t" + iESRecordset.get_fieldsText("UserName", "") + "\t" + iESRecordset.get_fieldsText("UserLogin", "") + "\t" + iESRecordset.get_fieldsText("LoginTypeDesc", "") + "\t" + iESRecordset.get_fieldsText("Computer", "") + "\t" + iESRecordset.get_fieldsText("Ip", "") + "\t" + iESRecordset.get_fieldsText("StateDesc", "") + "\t" + iESRecordset.get_fieldsText("ErrMsg", "");
          streamWriter.WriteLine(text);
          iESRecordset.MoveNext();
        }
        streamWriter.Close();
        result = true;
      } catch (Exception e) {
        SetErr(53702, e.Message);
        result = false;
      } finally {
        // The recordset is disposed on both the success path and the failure path.
        if (iESRecordset != null) {
          ((IDisposable)iESRecordset).Dispose();
        }
      }
      return result;
    }

    /// <summary> 保存搜索结果 </summary>
    public bool SaveSearchLogResult(CESType_FilterLoginLog filter, string fileName) {
      // The file is created or truncated and held exclusively. It is opened outside the try, so a
      // failure to open it reaches the caller as an exception rather than as false.
      FileStream fileStream = File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
      StreamWriter streamWriter = new StreamWriter(fileStream);
      bool result;
      try {
        int rowCount = 0;
        StringBuilder stringBuilder = new StringBuilder();
        // Uses display names and no explicit sort, so rows come newest first, as in GetAll's
        // default order.
        IESRecordset all = GetAll(filter, ref rowCount, 0, 0, "", CESEnum_OrdType.eOrderByNone, true);
        // The header row uses the recordset's own column names, so it matches the select list that
        // GetAll built.
        for (int i = 0; i < all.fieldCount; i++) {
          stringBuilder.Append(all.get_fieldName(i) + "\t");
        }
        streamWriter.WriteLine(stringBuilder.ToString());
        // The loop runs rowCount times, using the total that GetAll reported.
        for (int j = 0; j < rowCount; j++) {
          stringBuilder.Length = 0;
          for (int k = 0; k < all.fieldCount; k++) {
            // Only string and datetime columns are written; columns of any other type are left out
            // of the row.
            if (all.get_fieldType(k) == ESDataTypes.db_string) {
              stringBuilder.Append(all.get_fieldsText(k, "") + "\t");
            } else if (all.get_fieldType(k) == ESDataTypes.db_datetime) {
              stringBuilder.Append(all.get_fields(k, null).ToString() + "\t");
            }
          }
          streamWriter.WriteLine(stringBuilder.ToString());
          all.MoveNext();
        }
        streamWriter.Flush();
        result = true;
      } catch (Exception ex) {
        SetErr(ex.Message, CESEnum_ErrType.Customed, "");
        result = false;
      } finally {
        // The writer and the stream are closed on every path after the file was opened.
        streamWriter.Close();
        fileStream.Close();
        streamWriter.Dispose();
        fileStream.Dispose();
      }
      return result;
    }
  }
}
