/*
 * Stores and queries the web-API request log in ES_WebApiRequestLog. AddLog inserts one row with a
 * direct parameterized insert and commits on the accessor. GetLogCnt counts the successful calls
 * of one action for an app key within a time window. GetAll builds a filtered, sorted query and
 * fetches one page. ClearLog deletes the rows, and SaveLog writes all rows to a tab-separated
 * UTF-8 file. Actions are stored as their text from actionNames, so counting and inserting must
 * both map the enum through that dictionary.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.IO;
using CLDBCommon;
using DorveLor;
using Newtonsoft.Json;

namespace VeltaTra;

/// <summary>
/// A date equal to 1900-01-01 means the bound is not set; GetAll uses only later dates and treats
/// endDate as covering that whole day.
/// </summary>
public class CESType_FilterWebApiRequestLog
{
    public DateTime startDate = new DateTime(1900, 1, 1);
    public DateTime endDate = new DateTime(1900, 1, 1);
    public string likeStr = "";
}

public class ESWebApiRequestLogRepo : BOSet
{
    protected override void Init_()
    {
        SetMainTable("ES_WebApiRequestLog", "", "", "", "RequestTime");

        // Hint is both the primary key and the alternate key, so each log row needs its own hint
        // of up to 20 characters.
        AddFldInMain("Hint", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), strLen: 20,
            isPk: true);
        AddFldInMain("ErrCode", ESDataTypes.Int,
            GetDisplayName(Enum_DispName.ES_WebApiRequestLog_ErrCode));
        AddFldInMain("ErrMsg", ESDataTypes.Text,
            GetDisplayName(Enum_DispName.ES_LoginLog_ErrMsg), strLen: 500);
        AddFldInMain("ActionName", ESDataTypes.Text,
            GetDisplayName(Enum_DispName.ES_WebApiRequestLog_ActionName), strLen: 50);
        AddFldInMain("RequestTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_WebApiRequestLog_RequestTime));
        AddFldInMain("AppKey", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            strLen: 100);
        AddFldInMain("FromIp", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_WebApiRequestLog_FromIp),
            strLen: 100);
        
        MainTable.AddAk("Hint");
    }
    
    /// <summary>
    /// Maps each action to the text stored in ActionName. The indexer throws KeyNotFoundException
    /// for an action that is not listed: AddLog catches it and returns false, while GetLogCnt lets
    /// it escape.
    /// </summary>
    Dictionary<CESEnum_WebApiAction, string> actionNames = new Dictionary<CESEnum_WebApiAction, string>()
    {
        {CESEnum_WebApiAction.getToken, ResourceExternal.LoadResString("R85833", "获取access_token")},
        {CESEnum_WebApiAction.getReportData, ResourceExternal.LoadResString("R85834","获取模板数据")},
        {CESEnum_WebApiAction.newCase, ResourceExternal.LoadResString("R85836", "批量新建表单")},
        {CESEnum_WebApiAction.deleteCase, ResourceExternal.LoadResString("R85837", "批量删除表单")},
        {CESEnum_WebApiAction.updateCase, ResourceExternal.LoadResString("R85838", "批量修改表单")},
        {CESEnum_WebApiAction.newCaseByXl, ResourceExternal.LoadResString("R85839", "新建表单")},
        {CESEnum_WebApiAction.getToDoList, ResourceExternal.LoadResString("R85840", "查询待办列表")},
        {CESEnum_WebApiAction.getToDoListByLoginName, ResourceExternal.LoadResString("R85841", "按登录名查询待办事项列表")},
        {CESEnum_WebApiAction.getCanNewCaseTmpListByLoginName, ResourceExternal.LoadResString("R85842", "查询某用户可新建表单的模板名称列表")},
        {CESEnum_WebApiAction.addUser, ResourceExternal.LoadResString("R85843", "添加用户")},
        {CESEnum_WebApiAction.updateUser, ResourceExternal.LoadResString("R85844", "更新用户")},
        {CESEnum_WebApiAction.deleteUser, ResourceExternal.LoadResString("R85845", "删除用户")},
        {CESEnum_WebApiAction.disableUser, ResourceExternal.LoadResString("R85846", "停用用户")},
        {CESEnum_WebApiAction.enableUser, ResourceExternal.LoadResString("R85847", "启用用户")},
        {CESEnum_WebApiAction.getQryData, ResourceExternal.LoadResString("R85848", "获取自定义查询数据")},
        {CESEnum_WebApiAction.accountVerify, ResourceExternal.LoadResString("R85849", "用户验证")},
    };

    public ESWebApiRequestLogRepo()
    {
        Init_();
    }

    /// <summary>
    /// Re-exposed with new so callers can open a connection or join another accessor's transaction;
    /// each of these methods only forwards to the base.
    /// </summary>
    public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey= "")
    {
        base.Connect(st, otherDB, localDbKey);
    }

    public new void JoinTrans(IDBAccessor dba)
    {
        base.JoinTrans(dba);
    }

    public new void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
    }

    /// <summary>
    /// Counts only rows with ErrCode 0, and "between" includes both ends of the time window; the
    /// count is read as an int from the first column of the result.
    /// </summary>
    public int GetLogCnt(string appKey, CESEnum_WebApiAction action,DateTime startTime,DateTime endTime)
    {
        string sql = "select count(1) from ES_WebApiRequestLog where AppKey = ? and ErrCode = 0 and ActionName = ? and RequestTime between ? and ?";
        cESParams prms = new cESParams();
        DBHelper.SetCol(ref prms, "AppKey", appKey, ESDataTypes.Text);
        DBHelper.SetCol(ref prms, "ActionName", actionNames[action], ESDataTypes.Text);
        DBHelper.SetCol(ref prms, "StartTime", startTime, ESDataTypes.DateTime);
        DBHelper.SetCol(ref prms, "EndTime", endTime, ESDataTypes.DateTime);
        return dba.ExecQuery(sql, prms).get_fieldsInt(0);
    }
    
    public IESRecordset GetAll(CESType_FilterWebApiRequestLog filter, ref int rowCount, int pageSize = 0,
        int pageNo = 0, string sortName = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone,bool useDisp=true)
    {
        IESRecordset rs= null;
        string flds = "RequestTime,ActionName,ErrCode,ErrMsg,Hint,AppKey,FromIp";

        // FldNames turns this fixed column list into the select list, with useDisp passed through.
        flds = MainTable.FldNames(default, true, false, false, false, flds, useDisp);
        DateTime dtMin = new DateTime(1900, 1, 1);
        // A new DateTimeFormatInfo is culture-independent, so the date literals built below always
        // use the form yyyy-MM-dd HH:mm:ss with colons.
        DateTimeFormatInfo dtFormat = new DateTimeFormatInfo();
        dtFormat.TimeSeparator = ":";

        string tbl = "ES_WebApiRequestLog";
        string sqlWhere = "";

        // When start is set and end is not before start, the range runs from start to one
        // millisecond before the day after end. For an end of day D at midnight, that gives D+1
        // 00:00 minus 1 ms, which formats as "D 23:59:59", so all of day D is included. When start
        // is set but end is earlier or unset, only the lower bound is used.
        if(filter.startDate> dtMin)
         {
             if (filter.endDate >= filter.startDate)
            {
                Pubfunc.f_appItemToList(
                    "RequestTime between '" + filter.startDate.ToString("yyyy-MM-dd HH:mm:ss", dtFormat) + "' and '" +
                    filter.endDate.AddDays(1).AddMilliseconds(-1).ToString("yyyy-MM-dd HH:mm:ss", dtFormat) + "'", ref sqlWhere,
                    " and ", true);
            }
            else
            {
                Pubfunc.f_appItemToList(
                    "RequestTime >= '" + filter.startDate.ToString("yyyy-MM-dd HH:mm:ss", dtFormat) + "'", ref sqlWhere,
                    " and ", true);
            }
         }
         else if (filter.endDate > dtMin)
         {
            // With only an end date, the condition is strictly before midnight of the next day,
            // which again includes the whole end day.
            Pubfunc.f_appItemToList(
                "RequestTime < '" + filter.endDate.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss", dtFormat) + "'", ref sqlWhere,
                " and ", true);
         }

        if (!string.IsNullOrEmpty(filter.likeStr))
        {
            // The braces are doubled because sLike later passes through string.Format, which turns
            // them back into single braces. Inside the SQL literal, four quotes read as two, and
            // with the quote as the ESCAPE character those two match one real quote. For example,
            // O'Brien becomes O''''Brien here and matches O'Brien in the data.
            string likeStr = filter.likeStr.Replace("'", "''''").Replace("{", "{{").Replace("}", "}}");
            string sLike = "";
            Pubfunc.f_appItemToList("ActionName like {0}'%" + likeStr + "%' ESCAPE '''' ", ref sLike, " or ",
                true);
            Pubfunc.f_appItemToList("ErrCode like {0}'%" + likeStr + "%' ESCAPE '''' ", ref sLike, " or ", true);
            Pubfunc.f_appItemToList("ErrMsg like {0}'%" + likeStr + "%' ESCAPE '''' ", ref sLike, " or ", true);
            Pubfunc.f_appItemToList("Hint like {0}'%" + likeStr + "%' ESCAPE '''' ", ref sLike, " or ", true);
            Pubfunc.f_appItemToList("AppKey like {0}'%" + likeStr + "%' ESCAPE '''' ", ref sLike, " or ", true);
            Pubfunc.f_appItemToList("FromIp like {0}'%" + likeStr + "%' ESCAPE '''' ", ref sLike, " or ", true);
            // {0} becomes N on SQL Server, which makes each pattern a Unicode literal there; on
            // other DBMSs it is empty.
            sLike = string.Format(sLike, dba.DBMSType == DBMSTypes.Mssql ? "N" : "");

            // The date conditions are put in parentheses and joined by AND to the group of LIKE
            // tests, which are joined by OR.
            if (!string.IsNullOrEmpty(sqlWhere))
            {
                sqlWhere = "(" + sqlWhere + ")";
                sqlWhere = sqlWhere + " and (" + sLike + ")";
            }
            else
            {
                sqlWhere = "(" + sLike + ")";
            }
        }

        // The default sort is newest first on RequestTime, named by its display name or, when
        // useDisp is false, by its alias.
        string sortFlds = SqlHelper.AddSquareBrackets(MainTable.Flds["RequestTime".ToLower()].FldNameDisp, m_oDba.DBMSType) + " desc";

        if (!useDisp)
        {
            sortFlds = SqlHelper.AddSquareBrackets(MainTable.Flds["RequestTime".ToLower()].FldAlias, m_oDba.DBMSType)  + " desc";
        }
        //排序字段传进来可能是displayName或alias
        if (useDisp && (!string.IsNullOrEmpty(sortName)) && (!MainTable.Flds.ContainsKey(sortName.ToLower())))
        {
            // Looks for a field whose display name equals sortName and replaces sortName with that
            // field's name, so the key lookup below can find it.
            foreach (BOFld f in MainTable.Flds.Values)
            {
                if (f.FldNameDisp == sortName)
                {
                    sortName = f.FldName;
                    break;
                }
            }

        }

        // A known sort field replaces the default. It sorts ascending unless sortType is
        // eOrderByDesc, so eOrderByNone also gives ascending order.
        if ((!string.IsNullOrEmpty(sortName)) && (MainTable.Flds.ContainsKey(sortName.ToLower())))
        {
            sortFlds = SqlHelper.AddSquareBrackets(MainTable.Flds[sortName.ToLower()].FldNameDisp, m_oDba.DBMSType);
            if (!useDisp)
            {
                sortFlds = SqlHelper.AddSquareBrackets(MainTable.Flds[sortName.ToLower()].FldAlias, m_oDba.DBMSType);
            }

            if (sortType == CESEnum_OrdType.eOrderByDesc)
            {
                sortFlds += " desc";
            }
        }

        int recordsAffected = 0;
        // pageNo and rowCount are passed by ref, so the values GetOnePage sets in them reach the
        // caller; recordsAffected is not used afterwards.
        rs = SqlHelper.GetOnePage(m_oDba, pageSize, ref pageNo, ref recordsAffected, ref rowCount, flds, tbl, sqlWhere, sortFlds,
            null, st.dbMajorVersion);
        if (rs == null)
            SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
        return rs;

    }
    /// <summary>
    /// Inserts with direct SQL instead of through MainTable and then commits on dba, so a failed
    /// commit is reported through SetErr. ErrMsg is cut to 500 characters to match the column, so a
    /// 620-character message keeps only its first 500. A null errMsg or an action missing from
    /// actionNames throws inside the try, and the method returns false with the error set.
    /// </summary>
    public bool AddLog(string hint,int errCode,string errMsg,CESEnum_WebApiAction action,DateTime requestTime,string appKey,string fromIp)
    {
        ClearErr();
        try
        {
            string sql =
                "insert into ES_WebApiRequestLog(Hint,ErrCode,ErrMsg,ActionName,RequestTime,AppKey,FromIp) values (?,?,?,?,?,?,?)";
            cESParams prms = new cESParams();
            DBHelper.SetCol(ref prms,"Hint", hint,ESDataTypes.Text);
            DBHelper.SetCol(ref prms,"ErrCode", errCode,ESDataTypes.Int);
            DBHelper.SetCol(ref prms,"ErrMsg", errMsg.Length > 500 ? errMsg.Substring(0, 500) : errMsg, ESDataTypes.Text);
            DBHelper.SetCol(ref prms,"ActionName",actionNames[action] , ESDataTypes.Text);
            DBHelper.SetCol(ref prms,"RequestTime",requestTime , ESDataTypes.DateTime);
            DBHelper.SetCol(ref prms,"AppKey", appKey, ESDataTypes.Text);
            DBHelper.SetCol(ref prms,"FromIp", fromIp, ESDataTypes.Text);
            dba.ExecSql(ref sql, prms);
            bool ret = dba.CommitTrans();
            if (!ret)
            {
                SetErr(dba.errDescription, CESEnum_ErrType.Customed);
            }

            return ret;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
    }
    
    /// <summary>
    /// Filters on Hint not equal to an empty string and deletes the matching rows; the action log
    /// entry is written only when the delete succeeds.
    /// </summary>
    public bool ClearLog()
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("Hint", "", "<>");
        bool ret = Delete(true, true, true);
        if (ret)
        {
            DBHelper.LogAction(st, ResourceExternal.LoadResString("R85835","清除WebApi请求日志"), ResourceExternal.LoadResString("R85835", "清除WebApi请求日志"));
        }

        return ret;
    }
    
    /// <summary>
    /// Writes every row to vBakFile as UTF-8 text, replacing the file's contents. The first line
    /// holds the column captions and each later line holds one row, with columns separated by tabs
    /// and in the same order. An empty table returns true without opening the file. A null
    /// recordset makes ThrowError run, and the catch block turns the resulting exception into error
    /// 53702.
    /// </summary>
    public bool SaveLog(string vBakFile)
    {
        ClearValuesAndFilter();

        IESRecordset rst = null;
        try
        {
            rst = MainTable.GetRs();
            if (rst == null)
                ThrowError(MainTable.ErrInfo);

            if (rst.eof)
                return true;

            StreamWriter bw = new StreamWriter(vBakFile, false, System.Text.Encoding.UTF8);
            StringBuilder sb = new StringBuilder();
            sb.Append(GetDisplayName(Enum_DispName.ES_WebApiRequestLog_RequestTime) + "\t");
            sb.Append(GetDisplayName(Enum_DispName.ES_WebApiRequestLog_ActionName) + "\t");
            sb.Append(GetDisplayName(Enum_DispName.ES_WebApiRequestLog_ErrCode) + "\t");
            sb.Append(GetDisplayName(Enum_DispName.ES_LoginLog_ErrMsg) + "\t");
            
            sb.Append("Hint\t");
            sb.Append("AppKey\t");
            sb.Append(GetDisplayName(Enum_DispName.ES_WebApiRequestLog_FromIp) + "\t");
            bw.WriteLine(sb.ToString());
            string outLine = "";
            while (!rst.eof)
            {
                // A null RequestTime is written as an empty field; the other columns are read
                // through their typed getters.
                outLine = rst.get_fields("RequestTime") == null ? "" : rst.get_fields("RequestTime").ToString();
                outLine += "\t";
                outLine += rst.get_fieldsText("ActionName");
                outLine += "\t";
                outLine += rst.get_fieldsInt("ErrCode");
                outLine += "\t";
                outLine += rst.get_fieldsText("ErrMsg");
                outLine += "\t";
                outLine += rst.get_fieldsText("Hint");
                outLine += "\t";
                outLine += rst.get_fieldsText("AppKey");
                outLine += "\t";
                outLine += rst.get_fieldsText("FromIp");
                bw.WriteLine(outLine);

                rst.MoveNext();
            }

            bw.Close();

            return true;
        }
        catch (Exception ex)
        {
            SetErr(53702, (ex.Message));
            return false;
        }
        finally
        {
            // The empty using block disposes the recordset on every exit and accepts a null rst.
            using (rst)
            {
            }
        }
    }
}
