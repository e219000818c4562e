/*
 * Keeps a queue of messages in table ES_ImQ, with a sub-table ES_ImQ_bak. It offers calls to
 * enqueue, query by page, export to text, clear, delete, resend and mark for immediate sending.
 * The constructor runs Init_ to register the field layout of both tables, and Connect must then
 * bind the set to the ESSystem database before any other call. Queries and clears use ES_ImQ when
 * the filter state is 0 and ES_ImQ_bak otherwise. Each write sets filters on the shared table
 * objects, opens a transaction, acts, commits, and ends the transaction in a finally block.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


public class ESImQ : BOSet
{
    /// <summary>
    /// Fields are registered at construction, so both table layouts exist before Connect is called.
    /// </summary>
    public ESImQ()
    {
        Init_();
    }
    /// <summary>
    /// Binds the set to the ESSystem database with the given connection state; every later query
    /// and write depends on this call.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, "ESSystem", "");
    }

    #region 初始化部分

    protected override void Init_()
    {
        // Builds an SQL CASE expression that maps the numeric SourceType to a localized label from
        // the resource strings. Each label goes through _insteadQuotes before it is wrapped in
        // single quotes. Codes that are not listed, for example 5 or 24, yield an empty string.
        string tmpFld = "case SourceType when 0 then '" + SqlHelper._insteadQuotes(ResourceExternal.LoadResString(63010, "")) + "'"
            + " when 1 then '" + SqlHelper._insteadQuotes(ResourceExternal.LoadResString(63011, "")) + "'"
            + " when 2 then '" + SqlHelper._insteadQuotes(ResourceExternal.LoadResString(63012, "")) + "'"
            + " when 3 then '" + SqlHelper._insteadQuotes(ResourceExternal.LoadResString(63013, "")) + "'"
            + " when 4 then '" + SqlHelper._insteadQuotes(ResourceExternal.LoadResString(63014, "")) + "'"
            + " when 20 then '" + SqlHelper._insteadQuotes(ResourceExternal.LoadResString(63016, "")) + "'"
            + " when 21 then '" + SqlHelper._insteadQuotes(ResourceExternal.LoadResString(63017, "")) + "'"
            + " when 22 then '" + SqlHelper._insteadQuotes(ResourceExternal.LoadResString(63018, "")) + "'"
            + " when 23 then '" + SqlHelper._insteadQuotes(ResourceExternal.LoadResString(53173, "")) + "'"
            + " else '' end";
        // Same pattern for Target: 0 and 1 map to resource labels, and every other value maps to
        // an empty string.
        string tmpFld2 = "case Target when 0 then '" + SqlHelper._insteadQuotes(ResourceExternal.LoadResString(63008, ""))  + "'"
            + " when 1 then '" + SqlHelper._insteadQuotes(ResourceExternal.LoadResString(63009, ""))  + "'"
            + " else '' end";

        SetMainTable("ES_ImQ", "ES_v_ImQ", "", "", "", "ESSystem");
        this.AddFldInMain("CreTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_ImQ_CreTime));
        this.AddFldInMain("UserId", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, 0, false, "", "", 0, false);
        this.AddFldInMain("TaskId", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, 0, false, "", "");
        this.AddFldInMain("AppId", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, 0, false, "", "");
        this.AddFldInMain("ImBody", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_ImQ_ImBody));
        this.AddFldInMain("UserName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_ImQ_UserName), "", 300, false, 0, false, "", "", 0, false);
        this.AddFldInMain("UserLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, 0, false, "", "", 0, false);
        this.AddFldInMain("SendTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_ImQ_SendTime));
        // SourceType and Target receive the CASE expressions built above, and the sub-table fields
        // below get the same ones.
        this.AddFldInMain("SourceType", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_ImQ_SourceType), "", 0, false, 0, false, tmpFld, "", 0, false);
        this.AddFldInMain("SourceId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, 0, false, "", "", 0, false);
        this.AddFldInMain("State", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, 0, false, "", "", 0, false);
        this.AddFldInMain("ErrDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_ImQ_ErrDesc), "", 0, false, 0, false, "", "", 0, false);
        this.AddFldInMain("Target", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_ImQ_Target), "", 0, false, 0, false, tmpFld2, "", 0, false);
        this.AddFldInMain("FromDisp", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 300, false, 0, false, "", "", 0, false);
        // ImId takes extra flag arguments that the other fields do not. It is the column that the
        // id-based Delete, SendAgain and SendNow filter on.
        AddFldInMain("ImId", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, 0, false, "", "", 0, false, true, "", false, true);
        this.AddFldInMain("AppName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_ImQ_AppName), "", 200, false, 0, true, "", "");

        // ES_ImQ_bak is a one-to-many sub-table with save action none. Its fields mirror the main
        // table, so _GetBO_SendBak can rebuild a message from one of its rows.
        this.AddSubTable("ES_ImQ_bak", "ES_v_ImQ_bak", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "ESSystem", "");
        this.AddFldInSub("ES_ImQ_bak", "CreTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_ImQ_CreTime), "", 0, false, 0, false, "");
        this.AddFldInSub("ES_ImQ_bak", "UserId", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, 0, false, "");
        this.AddFldInSub("ES_ImQ_bak", "TaskId", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, 0, false, "");
        this.AddFldInSub("ES_ImQ_bak", "AppId", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, 0, false, "");
        this.AddFldInSub("ES_ImQ_bak", "ImBody", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_ImQ_ImBody), "", 0, false, 0, false, "");
        this.AddFldInSub("ES_ImQ_bak", "UserName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_ImQ_UserName), "", 300, false, 0, false, "");
        this.AddFldInSub("ES_ImQ_bak", "UserLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, 0, false, "");
        this.AddFldInSub("ES_ImQ_bak", "SendTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_ImQ_SendTime), "", 0, false, 0, false, "");
        this.AddFldInSub("ES_ImQ_bak", "SourceType", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_ImQ_SourceType), "", 0, false, 0, false, tmpFld);
        this.AddFldInSub("ES_ImQ_bak", "SourceId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, 0, false, "");
        this.AddFldInSub("ES_ImQ_bak", "State", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, 0, false, "");
        this.AddFldInSub("ES_ImQ_bak", "ErrDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_ImQ_ErrDesc), "", 0, false, 0, false, "");
        this.AddFldInSub("ES_ImQ_bak", "Target", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_ImQ_Target), "", 0, false, 0, false, tmpFld2);
        this.AddFldInSub("ES_ImQ_bak", "FromDisp", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 300, false, 0, false, "");
        this.AddFldInSub("ES_ImQ_bak", "AppName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_ImQ_AppName), "", 200, false, 0, true, "");
        this.AddFldInSub("ES_ImQ_bak", "ImId", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, 0, false, "", true, "", false, false, true);
    }
    #endregion

    #region 发送消息
    /// <summary>
    /// Writes one row into ES_ImQ from im. When withApp is set and the login feature level is at
    /// least 3, it looks up apps registered for im.AppId. If any are found, it writes a second row
    /// with Target set to app. The recursive call passes withApp as false, so at most one extra row
    /// is added. im is changed in place, so after the call its Target is app whenever the copy was
    /// made. When commit is false, no transaction is begun or committed here.
    /// </summary>
    public void Push(CESType_Im im, bool withApp = true, bool commit = false)
    {
        // bIsInTrans is passed by reference to BeginTrans and CommitTrans and then to EndTrans in
        // finally, so the state set by the first call reaches the last.
        bool bIsInTrans = false;
        try
        {
            if (commit)
                this.BeginTrans(ref bIsInTrans);

            MainTable.SetFldValue("CreTime", im.CreTime);
            MainTable.SetFldValue("UserId", im.UserId);
            MainTable.SetFldValue("TaskId", im.TaskId);
            MainTable.SetFldValue("AppId", im.AppId);
            MainTable.SetFldValue("ImBody", im.ImBody);
            MainTable.SetFldValue("UserName", im.UserName);
            MainTable.SetFldValue("UserLogin", im.UserLogin);
            MainTable.SetFldValue("SendTime", im.SendTime);
            MainTable.SetFldValue("SourceType", (int)im.SourceType);
            MainTable.SetFldValue("SourceId", im.SourceId);
            MainTable.SetFldValue("State", (int)im.State);
            MainTable.SetFldValue("ErrDesc", im.ErrDesc);
            MainTable.SetFldValue("Target", (int)im.Target);
            MainTable.SetFldValue("FromDisp", im.FromDisp);
            // Add2DB stores the values just set. The recursive call sets the same fields again, so
            // the second row differs from the first only in Target.
            MainTable.Add2DB();

            if (withApp)
            {
                //微信站点消息通知
                if (st.loginInfo.feature >= 3)
                {
                    // The lookups cascade. Ding apps are queried only when no Wx app matched. Fs
                    // apps are queried only at feature level 7 or higher and only when appsDing is
                    // null or empty. appsDing stays null when a Wx app was found, so at level 7
                    // the Fs lookup still runs in that case. At level 5 Fs is never queried.
                    List<WxApp_> appsWx = null;
                    List<DingApp_> appsDing = null;
                    List<FsApp_> appsFs = null;
                    WxAppRepository wxApps = new WxAppRepository();
                    wxApps.Connect(st);
                    appsWx = wxApps.GetAll(im.AppId);
                    if (appsWx == null || appsWx.Count == 0)
                    {
                        DingAppRepository dings = new DingAppRepository();
                        dings.Connect(st);
                        appsDing = dings.GetAll(im.AppId);
                    }
                    if (st.loginInfo.feature >= 7)
                    {
                        if (appsDing == null || appsDing.Count == 0)
                        {
                            FsAppRepository fss = new FsAppRepository();
                            fss.Connect(st);
                            appsFs = fss.GetAll(im.AppId);
                        }
                    }

                    // A non-empty list of any kind triggers the copy, and only one copy is written
                    // however many apps matched.
                    if ((appsWx != null && appsWx.Count > 0) || (appsDing != null && appsDing.Count > 0) || (appsFs != null && appsFs.Count > 0))
                    {
                        im.Target = CESEnum_ImQTarget.app;
                        Push(im, false, commit);
                    }
                }
            }

            if (commit)
                this.CommitTrans(ref bIsInTrans);
        }
        catch (Exception)
        {
        }
        finally
        {
            // EndTrans runs on every path, including after an exception, with whatever state
            // bIsInTrans holds.
            EndTrans(bIsInTrans);
        }
    }
    #endregion

    /// <summary>
    /// 按来源ID删除消息
    /// </summary>
    /// <param name="appId">0:系统，非0：微应用</param>
    /// <returns>成功否</returns>
    public bool Delete(int appId, string sourceIds)
    {
        bool bIntrans = false;
        try
        {
            // ClearFilter drops filters left by earlier calls on this object, so only the SourceId
            // list and AppId narrow the delete.
            ClearFilter();
            MainTable.SetFilterIn("SourceId", sourceIds);
            MainTable.SetFilter("AppId", appId);

            BeginTrans(ref bIntrans);

            // A failed delete returns false without reaching CommitTrans, and EndTrans in finally
            // still runs.
            if(!Delete(true, true, true))
                return false;

            return CommitTrans(ref bIntrans);
        }
        catch (Exception err)
        {
            SetErr("Error in ESImQ.Delete: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bIntrans);
        }
    }
    #region 消息查询
    /// <summary>
    /// Sets filters on the table chosen by filter.State, then returns one page of rows. The column
    /// list and sort order are derived from the arguments, and rowCount is passed by reference to
    /// the paging call. Filters are added to those already on the table, because nothing is cleared
    /// first.
    /// </summary>
    public IESRecordset GetAll(CESType_ImFilter filter, ref int rowCount, int appId=0, int pageSize=0, int pageNo=0, string sortName="", int sortType=0, int userId = 0)
    {
        BOTable bt;
        // State 0 reads ES_ImQ and any other state reads ES_ImQ_bak; the State filter itself is
        // applied in both cases.
        if ((int)filter.State == 0)
            bt = MainTable;
        else
            bt = SubTable("ES_ImQ_bak");

        bt.SetFilter("State", (int)filter.State);
        if(appId != 0)
            bt.SetFilter("AppId", appId);
        if (userId != 0)
            bt.SetFilter("UserId", userId);
        if (filter.SourceType != CESEnum_ImQSourceType.none)
            bt.SetFilter("SourceType", (int)filter.SourceType);
        if(filter.Target != CESEnum_ImQTarget.all)
            bt.SetFilter("Target", (int)filter.Target);
        // A date counts as set only if it is later than this marker.
        DateTime dt = new DateTime(1900, 1, 1);
        if (filter.StartDate > dt)
        {
            // With both ends set and in order, the upper bound becomes the last millisecond of
            // EndDate's day. For example, day D at midnight plus one day minus 1 ms includes
            // messages sent late on D. If EndDate is earlier than StartDate, only the lower bound
            // applies.
            if (filter.EndDate >= filter.StartDate)
                bt.SetFilter("SendTime", filter.StartDate, "between", filter.EndDate.AddDays(1).AddMilliseconds(-1));
            else
                bt.SetFilter("SendTime", filter.StartDate, ">=");
        }
        else if (filter.EndDate > dt)
            bt.SetFilter("SendTime", filter.EndDate.AddDays(1), "<");
        if (!string.IsNullOrEmpty(filter.Content))
            bt.SetFilter("ImBody", filter.Content, "like");
        // ErrDesc is added only for the err state. AppName comes first only when no AppId filter
        // is set, and ImBody always comes last. For example, err with appId 0 gives
        // AppName,ImId,CreTime,SendTime,UserName,SourceType,Target,ErrDesc,ImBody.
        string flds = "ImId,CreTime,SendTime,UserName,SourceType,Target";
        if(filter.State == CESEnum_ImQSendState.err)
            flds += ",ErrDesc";
        if(appId == 0)
            flds = "AppName," + flds;
        flds += ",ImBody";
        flds = bt.FldNames(EnumFldPrefix.none, true, true, false, false, flds);
        // With no sort given, rows sort by SendTime, with the name bracketed for the connected
        // DBMS type, in descending order. sortType 2 means descending, and any other value leaves
        // the default ascending order.
        if(string.IsNullOrEmpty(sortName) && sortType ==0)
        {
            sortName = SqlHelper.AddSquareBrackets("SendTime", this.st.dbmsType);
            sortType = 2;
        }
        string orderby = sortName;
        // A sortName equal to the localized label of resource 63002 is mapped to ImBody cast to
        // varchar, so callers can pass that display label.
        if (orderby == ResourceExternal.LoadResString(63002, "消息内容"))
            orderby = "cast(ImBody as varchar)";
        if (sortType == 2)
            orderby += " desc";
        int pageCount = 0;
        IESRecordset rs = bt.GetRsOnePage(pageSize, ref pageNo, ref pageCount, ref rowCount, flds, orderby);
        // On failure, the table's error is copied into this object and null is returned, so
        // callers must check for null.
        if(rs==null)
            this.SetErr(bt.ErrInfo);
        return rs;
    }

    /// <summary>
    /// Writes the messages of both tables to a tab-separated text file, each under its own marker
    /// line. Both sections share one header built from the main recordset's field names. When appId
    /// is 0, every row with AppId above 0 is written; otherwise only rows of that app.
    /// </summary>
    public bool SaveIm2Txt(string vBakFile, int appId=0)
    {
        BOTable bt = SubTable("ES_ImQ_bak");
        // Both tables are cleared first, so filters from earlier calls do not narrow the export.
        bt.ClearValuesAndFilter();
        MainTable.ClearValuesAndFilter();
        if (appId == 0)
        {
            bt.SetFilter("AppId", 0, ">");
            MainTable.SetFilter("AppId", 0, ">");
        }
        else
        {
            bt.SetFilter("AppId", appId);
            MainTable.SetFilter("AppId", appId);
        }

        IESRecordset rs = null;
        StreamWriter sw = null;
        try
        {
            string flds = "AppName,SendTime,UserName,ImBody,SourceType,Target,ErrDesc";
            rs = MainTable.GetRs(false, flds);
            if (rs == null)
                ThrowError(MainTable.ErrInfo);

            FileInfo fi = new FileInfo(vBakFile);
            // CreateText creates the file or overwrites an existing one.
            sw = fi.CreateText();
            sw.WriteLine("---ES_ImQ---");
            
            string sTitle;
            StringBuilder buf = new StringBuilder();
            for (int i = 0; i < rs.fieldCount; i++)
            {
                buf.Append(rs.get_fieldName(i) + "\t");
            }
            sTitle = buf.ToString();
            sw.WriteLine(sTitle);
            for (int i = 0; i < rs.rowCount; i++)
            {
                buf.Length = 0;

                for (int j = 0; j < rs.fieldCount; j++)
                {
                    // Only String columns (as text) and DateTime columns (as the raw value) are
                    // written; columns of other types are left out of the row.
                    if (rs.get_fieldType(j) == ESDataTypes.String)
                        buf.Append(rs.get_fieldsText(j) + "\t");
                    else if (rs.get_fieldType(j) == ESDataTypes.DateTime)
                        buf.Append(rs.get_fields(j) + "\t");
                }
                sw.WriteLine(buf.ToString());

                // The loop is bounded by rowCount and advances the recordset by hand once per row.
                rs.MoveNext();
            }

            rs = bt.GetRs(false, flds);
            if (rs == null)
                ThrowError(bt.ErrInfo);
            sw.WriteLine("---ES_ImQ_bak---");
            // The bak section reuses the header from the main section.
            sw.WriteLine(sTitle);
            for (int i = 0; i < rs.rowCount; i++)
            {
                buf.Length = 0;

                for (int j = 0; j < rs.fieldCount; j++)
                {
                    if (rs.get_fieldType(j) == ESDataTypes.String)
                        buf.Append(rs.get_fieldsText(j) + "\t");
                    else if (rs.get_fieldType(j) == ESDataTypes.DateTime)
                        buf.Append(rs.get_fields(j) + "\t");
                }
                sw.WriteLine(buf.ToString());

                rs.MoveNext();
            }
            sw.Flush();
            return true;
        }
        catch (Exception err)
        {
            // Failures are reported under resource 63015 together with the exception message, and
            // false is returned.
            SetErr(63015, err.Message);
            return false;
        }
        finally
        {
            if(rs!=null)
                rs.Close();
            // The writer is closed only if CreateText succeeded.
            if (sw != null)
            {
                sw.Close();
                sw.Dispose();
            }
        }
    }

    /// <summary>
    /// 消息清理
    /// </summary>
    /// <param name="filter">清理条件</param>
    /// <param name="appId">应用0：OpenES Android、iOS App、微信门户消息；非0：微应用消息</param>
    /// <returns>成功否</returns>
    public bool ClearIm(CESType_ImFilter filter, int appId=0)
    {
        bool bIntrans = false;
        try
        {
            // ClearValuesAndFilter resets the whole set, so filters left by a previous query
            // cannot change which rows are deleted.
            ClearValuesAndFilter();
            BOTable bt;
            // Table choice follows filter.State as in GetAll.
            if ((int)filter.State == 0)
                bt = MainTable;
            else
                bt = SubTable("ES_ImQ_bak");

            bt.SetFilter("State", (int)filter.State);
            if (appId != 0)
                bt.SetFilter("AppId", appId);

            if (filter.Target != CESEnum_ImQTarget.all)
                bt.SetFilter("Target", (int)filter.Target);
            DateTime dt = new DateTime(1900, 1, 1);
            // Here the upper bound is EndDate plus one full day with no millisecond subtracted.
            // When only EndDate is set, the comparison is <=.
            if (filter.StartDate > dt || filter.EndDate > dt)
            {
                if (filter.StartDate > dt)
                {
                    if (filter.EndDate >= filter.StartDate)
                        bt.SetFilter("SendTime", filter.StartDate, "between", filter.EndDate.AddDays(1));
                    else
                        bt.SetFilter("SendTime", filter.StartDate, ">=");
                }
                else
                    bt.SetFilter("SendTime", filter.EndDate.AddDays(1), "<=");
            }

            if (!string.IsNullOrEmpty(filter.Content))
                bt.SetFilter("ImBody", filter.Content, "like");
            
            BeginTrans(ref bIntrans);
            // Deletes every row that matches the filters above. With appId 0 and no other optional
            // filter, that is every row of the given state.
            if(!bt.Delete(true))
            {
                SetErr(bt.ErrInfo);
                return false;
            }

            return CommitTrans(ref bIntrans);
        }
        catch (Exception err)
        {
            SetErr("Error in ESImQ.ClearIm: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bIntrans);
        }
    }

    /// <summary>
    /// 消息导出
    /// </summary>
    /// <param name="filter">导出条件</param>
    /// <param name="fileName">消息文件名（内容为查询结果）</param>
    /// <param name="appId">应用0：OpenES Android、iOS App、微信门户消息；非0：微应用消息</param>
    /// <returns>成功否</returns>
    public bool SaveSearchImResult(CESType_ImFilter filter, string fileName, int appId = 0)
    {
        // The file is created or truncated and opened for exclusive writing before the try block.
        // An open failure is therefore thrown to the caller rather than reported through SetErr.
        FileStream fs = System.IO.File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
        StreamWriter resultWriter = new StreamWriter(fs);
        try
        {
            int rowCount = 0;
            int pageNo = 0;
            int pageCount = 0;
            StringBuilder buf = new StringBuilder();
            // GetAll runs with its default paging and sort arguments, so rows come sorted by
            // SendTime in descending order. The rowCount it returns bounds the loop below.
            IESRecordset rs = GetAll(filter, ref rowCount, appId);
            for (int i = 0; i < rs.fieldCount; i++)
            {
                buf.Append(rs.get_fieldName(i) + "\t");
            }
            resultWriter.WriteLine(buf.ToString());
            
            for (int i = 0; i < rowCount; i++)
            {
                buf.Length = 0;

                for (int j = 0; j < rs.fieldCount; j++)
                {
                    // The column rule is the same as in SaveIm2Txt: only String and DateTime
                    // values are written.
                    if (rs.get_fieldType(j) == ESDataTypes.String)
                        buf.Append(rs.get_fieldsText(j) + "\t");
                    else if (rs.get_fieldType(j) == ESDataTypes.DateTime)
                        buf.Append(rs.get_fields(j) + "\t");
                }
                resultWriter.WriteLine(buf.ToString());

                rs.MoveNext();
            }
            resultWriter.Flush();
            return true;
        }
        catch (Exception err)
        {
            SetErr(err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            resultWriter.Close();
            fs.Close();
            resultWriter.Dispose();
            fs.Dispose();
        }
    }
    #endregion

    /// <summary>
    /// 直接删除消息
    /// </summary>
    /// <param name="imIds">消息ID</param>
    /// <param name="state">application level(0);bak(1)</param>
    /// <returns></returns>
    public bool Delete(string imIds, int state)
    {
        bool bIntrans = false;
        try
        {
            // Clears earlier filters so that only the id list selects rows.
            ClearFilter();
            BOTable bt;
            // State 0 deletes from ES_ImQ, and any other value deletes from ES_ImQ_bak.
            if (state == 0)
                bt = MainTable;
            else
                bt = SubTable("ES_ImQ_bak");
            bt.SetFilterIn("ImId", imIds);

            BeginTrans(ref bIntrans);

            if(!bt.Delete(true))
                return false;

            return CommitTrans(ref bIntrans);
        }
        catch (Exception err)
        {
            SetErr("Error in ESImQ.Delete: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bIntrans);
        }
    }

    #region 重新发送消息
    /// <summary>
    /// Copies row index of the bak sub-table into a new CESType_Im, so the table must already hold
    /// rows loaded by GetList. State and AppName are not read, so State keeps the value a new
    /// CESType_Im starts with.
    /// </summary>
    protected CESType_Im _GetBO_SendBak(int index = 0)
    {
        BOTable bt1 = SubTable("ES_ImQ_bak");
        CESType_Im rtn = new CESType_Im();
        rtn.ImId = bt1.GetFldValue<int>("ImId", index);
        rtn.TaskId = bt1.GetFldValue<int>("TaskId", index);
        rtn.CreTime = bt1.GetFldValue<DateTime>("CreTime", index);
        rtn.SendTime = bt1.GetFldValue<DateTime>("SendTime", index);
        rtn.AppId = bt1.GetFldValue<int>("AppId", index);
        rtn.ImBody = bt1.GetFldValue<string>("ImBody", index);
        rtn.UserId = bt1.GetFldValue<int>("UserId", index);
        rtn.UserName = bt1.GetFldValue<string>("UserName", index);
        rtn.SourceType = (CESEnum_ImQSourceType)bt1.GetFldValue<int>("SourceType", index);
        rtn.SourceId = bt1.GetFldValue<string>("SourceId", index);
        rtn.UserLogin = bt1.GetFldValue<string>("UserLogin", index);
        rtn.ErrDesc = bt1.GetFldValue<string>("ErrDesc", index);
        rtn.Target = (CESEnum_ImQTarget)bt1.GetFldValue<int>("Target", index);
        rtn.FromDisp = bt1.GetFldValue<string>("FromDisp", index);
        return rtn;
    }

    /// <summary>
    /// Moves bak rows back into ES_ImQ inside one transaction. It loads the rows whose ImId is in
    /// ids, copies them into memory, deletes them from the bak table, then inserts each copy into
    /// ES_ImQ with SendTime set to now. The copies must be taken before the delete, because
    /// _GetBO_SendBak reads from the loaded table rows.
    /// </summary>
    public bool SendAgain(string ids)
    {
        bool bIntrans = false;
        try
        {
            ClearValuesAndFilter();

            BeginTrans(ref bIntrans);

            BOTable bt1 = SubTable("ES_ImQ_bak");
            bt1.SetFilterIn("ImId", ids);
            bool bOK = bt1.GetList();
            if (!bOK)
                ThrowError(bt1.ErrInfo);

            CESType_Im imNew = new CESType_Im();
            List<CESType_Im> imClears = new List<CESType_Im>();
            // Each iteration replaces imNew with a fresh object, so every list entry is a separate
            // copy.
            for (int i = 0; i < bt1.RecordNum; i++)
            {
                imNew = _GetBO_SendBak(i);
                imClears.Add(imNew);
            }

            bOK = bt1.Delete(true);
            if (!bOK)
                ThrowError(bt1.ErrInfo);

            foreach (CESType_Im imHist in imClears)
            {
                // Parameter slots 0 to 13 are filled in order. ImId is not among them, so the
                // inserted row does not carry over the old id.
                cESParams Params = new cESParams();
                Params.SetDate(0, "CreTime", imHist.CreTime, false, "=");
                Params.SetInt(1, "UserId", imHist.UserId, false, "=");
                Params.SetInt(2, "TaskId", imHist.TaskId, false, "=");
                Params.SetInt(3, "AppId", imHist.AppId, false, "=");
                Params.SetText(4, "ImBody", imHist.ImBody, false, false, "=");
                Params.SetDate(5, "SendTime", DateTime.Now, false, "=");
                Params.SetInt(6, "SourceType", (int)imHist.SourceType, false, "=");
                Params.SetText(7, "SourceId", imHist.SourceId, false, false, "=");
                Params.SetText(8, "UserName", imHist.UserName, false, false, "=");
                Params.SetText(9, "UserLogin", imHist.UserLogin, false, false, "=");
                // State comes from the copy, which _GetBO_SendBak leaves at its initial value.
                Params.SetInt(10, "State", (int)imHist.State, false, "=");
                Params.SetText(11, "ErrDesc", imHist.ErrDesc, false, false, "=");
                Params.SetInt(12, "Target", (int)imHist.Target, false, "=");
                Params.SetText(13, "FromDisp", imHist.FromDisp, false, false, "=");
                // Rows are inserted through InsertTable directly rather than through
                // MainTable.Add2DB.
                m_oDba.InsertTable("ES_ImQ", Params);
            }
            if (!bOK)
                ThrowError(MainTable.ErrInfo);

            return CommitTrans(ref bIntrans);
        }
        catch (Exception err)
        {
            this.SetErr("Error in ESImQ.SendAgain:" + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bIntrans);
        }
    }
    #endregion

    #region 立即发送消息
    /// <summary>
    /// Sets SendTime to now for every ES_ImQ row whose ImId is in ids, in one filtered update that
    /// writes only the SendTime column.
    /// </summary>
    public bool SendNow(string ids)
    {
        bool bIntrans = false;
        try
        {
            ClearValuesAndFilter();

            BeginTrans(ref bIntrans);

            MainTable.SetFilterIn("ImId", ids);
            MainTable.SetFldValue("SendTime", DateTime.Now);
            if (!MainTable.UpdateByFilter("SendTime"))
                ThrowError(MainTable.ErrInfo);

            return CommitTrans(ref bIntrans);
        }
        catch (Exception err)
        {
            this.SetErr("Error in ESImQ.SendNow:" + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bIntrans);
        }
    }
    #endregion
}
