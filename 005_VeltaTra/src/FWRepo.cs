/*
 * Queues notifications about work items and pushes them to the FW service. FWRepo maps the
 * ES_FWNotify table onto FW objects, along with its backup sub-table ES_FWNotify_bak and the
 * settings sub-table ES_SysInfo. Notify reads the FW settings and walks every application. For
 * each one it loads the pending rows and opens a connection to that application's database to get
 * user names. _NotifyFW then sends delete, to-do and done payloads through FWSend and marks each
 * item Succ. MoveBak copies the sent items into the backup table and deletes them from the main
 * table in one transaction. Failures are gathered through SetErr, and Notify reports them only at
 * the end.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;
using System.Text;

/// <summary>
/// One instance is shared by every application that Notify handles, so each public method clears
/// values and filters before it sets its own.
/// </summary>
public class FWRepo : BOSet
{
    public FWRepo() { Init_(); }
    public void Connect(CESTypeConnState st) { Connect(st, "ESSystem", ""); }

    protected override void Init_()
    {
        SetMainTable("ES_FWNotify", "", "", "", "", "");
        //主表 
        AddFldInMain("NotifyId", CLDBCommon.ESDataTypes.eSDT_Int, "", "", 0, true);
        AddFldInMain("DB", CLDBCommon.ESDataTypes.eSDT_String, "", "", 256);
        AddFldInMain("TodoWis", CLDBCommon.ESDataTypes.eSDT_String);
        AddFldInMain("DoneWis", CLDBCommon.ESDataTypes.eSDT_String);
        AddFldInMain("DeleteWis", CLDBCommon.ESDataTypes.eSDT_String);
        AddFldInMain("SendTime", CLDBCommon.ESDataTypes.eSDT_DateTime);
        AddFldInMain("SendResult", CLDBCommon.ESDataTypes.eSDT_String);
        AddFldInMain("SendState", CLDBCommon.ESDataTypes.eSDT_Int);

        //子表ES_FWNotify_bak 
        AddSubTable("ES_FWNotify_bak", "", "", "", false);
        // The backup sub-table repeats every main-table field with the same name and type, so
        // _SetBO_bak can copy an FW field by field; a change to one field list must be made to the
        // other.
        AddFldInSub("ES_FWNotify_bak", "NotifyId", CLDBCommon.ESDataTypes.eSDT_Int, "", "", 0, true);
        AddFldInSub("ES_FWNotify_bak", "DB", CLDBCommon.ESDataTypes.eSDT_String, "", "", 256);
        AddFldInSub("ES_FWNotify_bak", "TodoWis", CLDBCommon.ESDataTypes.eSDT_String);
        AddFldInSub("ES_FWNotify_bak", "DoneWis", CLDBCommon.ESDataTypes.eSDT_String);
        AddFldInSub("ES_FWNotify_bak", "DeleteWis", CLDBCommon.ESDataTypes.eSDT_String);
        AddFldInSub("ES_FWNotify_bak", "SendTime", CLDBCommon.ESDataTypes.eSDT_DateTime);
        AddFldInSub("ES_FWNotify_bak", "SendResult", CLDBCommon.ESDataTypes.eSDT_String);
        AddFldInSub("ES_FWNotify_bak", "SendState", CLDBCommon.ESDataTypes.eSDT_Int);

        //子表ES_SysInfo 
        AddSubTable("ES_SysInfo", "", "", "", false);
        // GetFWSetting reads the FW system code and base URL from the ES_SysInfo row whose Id is
        // 1.
        AddFldInSub("ES_SysInfo", "Id", CLDBCommon.ESDataTypes.eSDT_Int, "", "", 0, true);
        AddFldInSub("ES_SysInfo", "FWSyscode", CLDBCommon.ESDataTypes.eSDT_String, "", "", 50);
        AddFldInSub("ES_SysInfo", "FWUrl", CLDBCommon.ESDataTypes.eSDT_String, "", "", 500);
    }
    /// <summary>
    /// Both overrides are empty; mapping is done by _GetBO and _SetBO, which take an explicit row
    /// index.
    /// </summary>
    protected override void GetBO_() { }
    /// <summary>
    /// Builds an FW from main-table row i; SendState is stored as an int and cast back to
    /// CESEnum_FWSendState.
    /// </summary>
    FW _GetBO(int i)
    {
        FW x = new FW();
        x.NotifyId = MainTable.GetFldValue<int>("NotifyId", i);
        x.DB = MainTable.GetFldValue<string>("DB", i);
        x.TodoWis = MainTable.GetFldValue<string>("TodoWis", i);
        x.DoneWis = MainTable.GetFldValue<string>("DoneWis", i);
        x.DeleteWis = MainTable.GetFldValue<string>("DeleteWis", i);
        x.SendTime = MainTable.GetFldValue<DateTime>("SendTime", i);
        x.SendResult = MainTable.GetFldValue<string>("SendResult", i);
        x.SendState = (CESEnum_FWSendState)MainTable.GetFldValue<int>("SendState", i);

        return x;
    }
    protected override void SetBO_() { }
    /// <summary>
    /// Add uses the default index 0, so a new FW is always written into the first main-table row.
    /// </summary>
    void _SetBO(FW x, int index = 0)
    {
        MainTable.SetFldValue("NotifyId", x.NotifyId, index);
        MainTable.SetFldValue("DB", x.DB, index);
        MainTable.SetFldValue("TodoWis", x.TodoWis, index);
        MainTable.SetFldValue("DoneWis", x.DoneWis, index);
        MainTable.SetFldValue("DeleteWis", x.DeleteWis, index);
        MainTable.SetFldValue("SendTime", x.SendTime, index);
        MainTable.SetFldValue("SendResult", x.SendResult, index);
        MainTable.SetFldValue("SendState", (int)x.SendState, index);
    }
    /// <summary>
    /// MoveBak passes each item's list position as index, so list items 0..n-1 fill backup rows
    /// 0..n-1.
    /// </summary>
    void _SetBO_bak(FW x, int index = 0)
    {
        BOTable bak = SubTable("ES_FWNotify_bak");
        bak.SetFldValue("NotifyId", x.NotifyId, index);
        bak.SetFldValue("DB", x.DB, index);
        bak.SetFldValue("TodoWis", x.TodoWis, index);
        bak.SetFldValue("DoneWis", x.DoneWis, index);
        bak.SetFldValue("DeleteWis", x.DeleteWis, index);
        bak.SetFldValue("SendTime", x.SendTime, index);
        bak.SetFldValue("SendResult", x.SendResult, index);
        bak.SetFldValue("SendState", (int)x.SendState, index);
    }

    /// <summary>
    /// 获取FW列表
    /// </summary>
    /// <param name="db"></param>
    /// <returns></returns>
    FWs GetList(string db)
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("DB", db);
            // Only rows still in the Prepare state for this database are loaded. Items that fail
            // to send keep that state in the table and are picked up again on the next Notify run.
            MainTable.SetFilter("SendState", (int)CESEnum_FWSendState.Prepare);
            if (!GetList(true))
                ThrowError(MainTable.ErrInfo);

            FW x; FWs list = new FWs();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = _GetBO(i);
                list.Add(x);
            }
            return list;
        }
        catch (Exception ex)
        {
            // A null result tells Notify to stop the whole run, unlike an empty list, which only
            // skips the application.
            SetErr("Error in FWRepo.GetList:" + ex);
            return null;
        }
    }

    /// <summary>
    /// 获取FW设置信息
    /// </summary>
    /// <param name="FWSyscode"></param>
    /// <param name="FWUrl"></param>
    /// <returns></returns>
    bool GetFWSetting(ref string FWSyscode, ref string FWUrl)
    {
        ClearErr();
        BOTable subSysInfo = SubTable("ES_SysInfo");
        subSysInfo.SetFilter("Id", 1);
        // On failure the ref arguments keep the values the caller passed in, and the sub-table's
        // error is copied into this repo.
        if (!subSysInfo.GetOne())
        {
            SetErr(subSysInfo.ErrInfo);
            return false;
        }
        FWSyscode = subSysInfo.GetFldValue<string>("FWSyscode", 0);
        FWUrl = subSysInfo.GetFldValue<string>("FWUrl", 0);
        return true;
    }

    /// <summary>
    /// 添加FW信息
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool Add(ref FW x)
    {
        // trans is passed by ref to BeginTrans and CommitTrans, then handed to EndTrans in
        // finally, so the transaction is closed whether the insert succeeds, fails or throws.
        bool trans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref trans);
            // The id is taken from the SysIdFWNotify sequence inside the transaction and written
            // into x before the row is filled, so the caller sees the new NotifyId afterwards.
            x.NotifyId = DBHelper.GetSysId(dba, CESEnum_SysId.SysIdFWNotify);
            _SetBO(x);
            if (!Add(true, "", true))
                ThrowError(MainTable.ErrInfo);
            return CommitTrans(ref trans);
        }
        catch (Exception ex)
        {
            SetErr("Error in FWRepo.Add:" + ex);
            return false;
        }
        finally { EndTrans(trans); }
    }

    /// <summary>
    /// 将已经发送的FW信息移到备份表，并删除原来的记录
    /// </summary>
    /// <param name="list"></param>
    /// <returns></returns>
    public bool MoveBak(FWs list)
    {
        bool trans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref trans);
            BOTable bak = SubTable("ES_FWNotify_bak");
            // The first id starts the NotifyId filter and each later id is added to it. For ids 5,
            // 8 and 9, the delete below then targets all three rows.
            for (int i = 0; i < list.Count; i++)
            {
                _SetBO_bak(list.Item(i), i);
                if (i == 0)
                    MainTable.SetFilter("NotifyId", list.Item(i).NotifyId);
                else
                    MainTable.AddValue2Filter("NotifyId", list.Item(i).NotifyId);
            }
            // The backup insert and the main-table delete share one transaction. If either fails,
            // ThrowError jumps to the catch, CommitTrans is skipped, and EndTrans in finally
            // closes the transaction.
            if (!bak.Add2DB(-1, "", true))
                ThrowError(bak.ErrInfo);
            if (!MainTable.Delete(true))
                ThrowError(MainTable.ErrInfo);

            return CommitTrans(ref trans);
        }
        catch (Exception ex)
        {
            SetErr("Error in FWRepo.MoveBak:" + ex.Message);
            return false;
        }
        finally { EndTrans(trans); }
    }

    /// <summary>
    /// 通知泛微
    /// </summary>
    /// <returns></returns>
    public bool Notify()
    {
        // Clearing here makes the final ErrNumber check reflect only errors raised during this
        // run.
        ClearErr();
        //获取通知泛微设置
        string FWSyscode = "", FWUrl = "";
        if (!GetFWSetting(ref FWSyscode, ref FWUrl)) 
            return false;
        // Missing code or URL means FW notification is not configured, which counts as success
        // with nothing sent.
        if (string.IsNullOrEmpty(FWSyscode) || string.IsNullOrEmpty(FWUrl))
            return true;

        //获取所有应用
        ESApplicationRepo appRepo = new ESApplicationRepo();
        appRepo.Connect(st, "", "");
        cESApplications apps = appRepo.GetAll();
        if (apps == null)
        {
            SetErr(appRepo.ErrInfo);
            return false;
        }

        //循环应用
        FWs list = new FWs();
        // For each application, connst receives that application's db and appId before CreateDba
        // opens a connection to its database.
        CESTypeConnState connst = st;
        IDBAccessor dba;
        Dictionary<int, string> users;
        foreach (cESApplication app in apps)
        {
            //获取待发送的信息
            list = GetList(app.Db);
            // A failed GetList aborts the run with false, while an application with no pending
            // rows is skipped.
            if (list == null) return false;
            if (list.Count == 0) continue;

            //获取所有系统用户Id
            connst.db = app.Db;
            connst.loginInfo.appId = app.AppId;
            dba = DBHelper.CreateDba(connst);
            try
            {
                ESUserRepo userRepo = new ESUserRepo();
                userRepo.Connect(dba);
                // users maps user ids to names. FWSend uses it to fill login, creator and
                // receiver, and to skip rows whose recipient is not in it.
                users = userRepo.GetAllSimple();

                //通知FW待办和已办
                _NotifyFW(app.Db, dba, users, ref list, FWSyscode, FWUrl);
                //备份
                if (list.Count > 0)
                    MoveBak(list);
            }
            catch (Exception ex)
            {
                // An exception inside one application is recorded and the loop moves to the next
                // one; finally still closes that application's connection.
                SetErr("Error in FWRepo.Notify:" + ex.Message);
                continue;
            }
            finally
            {
                if (dba != null) dba.CloseConn();
            }
        }

        // True only if no SetErr ran during this run, including those raised inside _NotifyFW and
        // MoveBak.
        return ErrInfo.ErrNumber == 0;
    }

    /// <summary>
    /// 通知泛微
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="users"></param>
    /// <param name="list"></param>
    /// <param name="FWSyscode"></param>
    /// <param name="FWUrl"></param>
    /// <returns></returns>
    bool _NotifyFW(string db, IDBAccessor dba, Dictionary<int, string> users, ref FWs list, string FWSyscode, string FWUrl)
    {
        string ret = "";
        try
        {
            //循环待发送的信息
            for (int i = list.Count - 1; i >= 0; i--)
            {
                FW x = list.Item(i);
                try
                {
                    // ret is reset for each item. The delete result is assigned first, then the
                    // to-do and done results are appended, and the combined text becomes
                    // SendResult.
                    ret = "";
                    //推送删除任务给FW
                    if (!string.IsNullOrEmpty(x.DeleteWis))
                        ret = FWSend.DeleteWis(FWSyscode, FWUrl, x.DeleteWis);
                    //推送待办信息给FW
                    if (!string.IsNullOrEmpty(x.TodoWis))
                        Pubfunc.f_appItemToList(FWSend.TodoWis(db, dba, users, FWSyscode, FWUrl, x.TodoWis), ref ret);
                    //推送已办信息给FW
                    if (!string.IsNullOrEmpty(x.DoneWis))
                        Pubfunc.f_appItemToList(FWSend.DoneWis(db, dba, users, FWSyscode, FWUrl, x.DoneWis), ref ret);

                    // Success is recorded only after every send for this item has returned without
                    // throwing.
                    x.SendTime = DateTime.Now;
                    x.SendResult = ret;
                    x.SendState = CESEnum_FWSendState.Succ;
                }
                catch (Exception ex)
                {
                    // The failed item leaves the list, so its row is not moved and stays pending
                    // in the main table.
                    list.RemoveAt(i);
                    SetErr(ex);
                }
            }

            return ErrInfo.ErrNumber == 0;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }
}

/// <summary>
/// 通知第三方
/// </summary>
public static class FWSend
{
    /// <summary>
    /// 通知泛微待办
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="FWSyscode"></param>
    /// <param name="FWUrl"></param>
    /// <param name="wis"></param>
    /// <returns></returns>
    public static string TodoWis(string db, IDBAccessor dba, Dictionary<int, string> users, string FWSyscode, string FWUrl, string wis)
    {
        try
        {
            //推送地址
            string url = FWUrl.EndsWith("/") ? FWUrl.Substring(0, FWUrl.Length - 1) : FWUrl;
            url = url + "/rest/ofs/batchReceiveRequestInfoByJson";

            string sql = "select wi.wiId,wi.wiDesc,wt.tName,wi.CreBy,wi.CreDate,todo.userId,todo.HaveRead,t.RtName";
            sql += " from ES_WorkItem wi, ES_WfTask wt, ES_Witodo todo, ES_Tmp t";
            sql += " where wi.tId = wt.tId and wi.wiId = todo.wiId and wt.tType in (0,1) and wi.wiId in ({0}) and t.RtId = wt.RtId";
            // wis is a comma-separated id list. Quotes are doubled, then each comma becomes "','"
            // and the whole is wrapped in quotes, so "a,b" becomes 'a','b' inside the IN clause.
            sql = string.Format(sql, "'" + wis.Replace("'", "''").Replace(",", "','") + "'");
            IESRecordset rs = dba.ExecQuery(sql);
            // No matching rows means no HTTP call and an empty result.
            if (rs.eof) return "";

            // pcurl gets the receiver's user name as Login and the item id as wiId, with this
            // application's db and the doWi operation.
            string urlTemplate = "/external?Login={0}&DB=" + db + "&op=doWi&wiId={1}";

            //拼接json
            System.Globalization.DateTimeFormatInfo dtfi = new System.Globalization.DateTimeFormatInfo
            {
                TimeSeparator = ":"
            };
            string json = "", creator = "";
            StringBuilder sb = new StringBuilder();
            using (rs)
            {
                int i = 0;
                sb.Append("[");
                while (!rs.eof)
                {
                    // Rows whose to-do user is not in users are skipped without output. Because i
                    // counts only emitted objects, commas fall only between them.
                    if (!users.ContainsKey(rs.get_fieldsInt("userId"))) 
                    {
                        rs.MoveNext();
                        continue;
                    }

                    // An unknown creator id gives an empty creator rather than a lookup failure.
                    if (!users.ContainsKey(rs.get_fieldsInt("CreBy")))
                        creator = "";
                    else
                        creator = users[rs.get_fieldsInt("CreBy")];

                    if (i != 0) sb.Append(",");
                    sb.Append("{");
                    sb.Append("\"syscode\":\"" + FWSyscode + "\",");
                    sb.Append("\"flowid\":\"" + rs.get_fieldsText("wiId") + "\",");
                    // Free-text fields go through JsonConvert.SerializeObject, which adds the
                    // surrounding quotes and escapes the content. The other values are
                    // concatenated as they are.
                    sb.Append("\"requestname\":" + Newtonsoft.Json.JsonConvert.SerializeObject(rs.get_fieldsText("wiDesc")) + ",");
                    sb.Append("\"workflowname\":" + Newtonsoft.Json.JsonConvert.SerializeObject(rs.get_fieldsText("RtName")) + ",");
                    sb.Append("\"nodename\":" + Newtonsoft.Json.JsonConvert.SerializeObject(rs.get_fieldsText("tName")) + ",");
                    sb.Append("\"pcurl\":\"" + string.Format(urlTemplate, users[rs.get_fieldsInt("userId")],
                        rs.get_fieldsText("wiId")) + "\",");
                    sb.Append("\"appurl\":\"APP地址\",");
                    sb.Append("\"creator\":\"" + creator + "\",");
                    // For to-do entries, both createdatetime and receivedatetime come from the
                    // item's CreDate.
                    sb.Append("\"createdatetime\":\"" + rs.get_fieldsDate("CreDate").ToString("yyyy-MM-dd HH:mm:ss", dtfi) + "\",");
                    sb.Append("\"receiver\":\"" + users[rs.get_fieldsInt("userId")] + "\",");
                    sb.Append("\"receivedatetime\":\"" + rs.get_fieldsDate("CreDate").ToString("yyyy-MM-dd HH:mm:ss", dtfi) + "\",");
                    sb.Append("\"isremark\":\"0\",");
                    // viewtype carries the to-do row's HaveRead value as text.
                    sb.Append("\"viewtype\":\"" + rs.get_fieldsInt("HaveRead").ToString() + "\",");
                    sb.Append("\"receivets\":\"" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\",");
                    // workflownumber is the lower-cased id with "wi" replaced by "ES", so "WI12"
                    // becomes "ES12".
                    sb.Append("\"workflownumber\":\"" + rs.get_fieldsText("wiId").ToLower().Replace("wi", "ES") + "\"");
                    sb.Append("}");
                    i++;
                    rs.MoveNext();
                }
                sb.Append("]");
            }

            // When every row was skipped the payload is "[]", and it is still posted.
            json = Call(url, sb.ToString(), "POST");
            // The returned text is a log line: time, label, ids, the response, then the URL and
            // payload that were sent.
            json = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 待办任务," + wis + ":" + json;
            json = json + "(url:" + url + ",param:" + sb.ToString() + ")";
            return json;
        }
        catch (Exception ex)
        {
            // Any failure is rethrown with only its message and a prefix; _NotifyFW catches it and
            // drops the item.
            throw new Exception("FW.TodoWis error:" + ex.Message);
        }
    }

    /// <summary>
    /// 通知泛微已办
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="FWSyscode"></param>
    /// <param name="FWUrl"></param>
    /// <param name="wis"></param>
    /// <returns></returns>
    public static string DoneWis(string db, IDBAccessor dba, Dictionary<int, string> users, string FWSyscode, string FWUrl, string wis)
    {
        try
        {
            //推送地址
            string url = FWUrl.EndsWith("/") ? FWUrl.Substring(0, FWUrl.Length - 1) : FWUrl;
            url = url + "/rest/ofs/batchReceiveRequestInfoByJson";

            string sql = "select wi.wiId,wi.wiDesc,wt.tName,wi.CreBy,wi.CreDate,wi.ComBy,wi.ComDate,t.RtName";
            sql += " from ES_WorkItem wi, ES_WfTask wt, ES_Tmp t";
            sql += " where wi.tId = wt.tId and wt.tType in (0,1) and wi.wiId in ({0}) and t.RtId = wt.RtId";
            sql = string.Format(sql, "'" + wis.Replace("'", "''").Replace(",", "','") + "'");
            IESRecordset rs = dba.ExecQuery(sql);
            if (rs.eof) return "";

            string urlTemplate = "/external?Login={0}&DB=" + db + "&op=readWi&wiId={1}";

            //拼接json
            System.Globalization.DateTimeFormatInfo dtfi = new System.Globalization.DateTimeFormatInfo
            {
                TimeSeparator = ":"
            };
            string json = "", creator = "";
            StringBuilder sb = new StringBuilder();
            using (rs)
            {
                int i = 0;
                sb.Append("[");
                while (!rs.eof)
                {
                    // Items whose completer is not in users are skipped, so only the completer's
                    // name is looked up below.
                    if (!users.ContainsKey(rs.get_fieldsInt("ComBy")))
                    {
                        rs.MoveNext();
                        continue;
                    }

                    if (!users.ContainsKey(rs.get_fieldsInt("CreBy")))
                        creator = "";
                    else
                        creator = users[rs.get_fieldsInt("CreBy")];

                    if (i != 0) sb.Append(",");
                    sb.Append("{");
                    sb.Append("\"syscode\":\"" + FWSyscode + "\",");
                    sb.Append("\"flowid\":\"" + rs.get_fieldsText("wiId") + "\",");
                    sb.Append("\"requestname\":" + Newtonsoft.Json.JsonConvert.SerializeObject(rs.get_fieldsText("wiDesc")) + ",");
                    sb.Append("\"workflowname\":" + Newtonsoft.Json.JsonConvert.SerializeObject(rs.get_fieldsText("RtName")) + ",");
                    sb.Append("\"nodename\":" +Newtonsoft.Json.JsonConvert.SerializeObject(rs.get_fieldsText("tName")) + ",");
                    sb.Append("\"pcurl\":\"" + string.Format(urlTemplate, users[rs.get_fieldsInt("ComBy")],
                        rs.get_fieldsText("wiId")) + "\",");
                    sb.Append("\"appurl\":\"APP地址\",");
                    sb.Append("\"creator\":\"" + creator + "\",");
                    sb.Append("\"createdatetime\":\"" + rs.get_fieldsDate("CreDate").ToString("yyyy-MM-dd HH:mm:ss", dtfi) + "\",");
                    sb.Append("\"receiver\":\"" + (rs.get_fieldsInt("ComBy", 0) == 0 ? "" : 
                        users[rs.get_fieldsInt("ComBy")]) + "\",");
                    sb.Append("\"receivedatetime\":\"" + rs.get_fieldsDate("ComDate").ToString("yyyy-MM-dd HH:mm:ss", dtfi) + "\",");
                    sb.Append("\"isremark\":\"2\",");
                    sb.Append("\"viewtype\":\"1\",");
                    sb.Append("\"receivets\":\"" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\",");
                    sb.Append("\"workflownumber\":\"" + rs.get_fieldsText("wiId").ToLower().Replace("wi", "ES") + "\"");
                    sb.Append("}");
                    i++;
                    rs.MoveNext();
                }
                sb.Append("]");
            }

            json = Call(url, sb.ToString(), "POST");
            json = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 已办任务," + wis + ":" + json;
            json = json + "(url:" + url + ",param:" + sb.ToString() + ")";
            return json;
        }
        catch (Exception ex)
        {
            throw new Exception("FW.DoneWis error:" + ex.Message);
        }
    }

    /// <summary>
    /// 通知泛微删除
    /// </summary>
    /// <param name="FWSyscode"></param>
    /// <param name="FWUrl"></param>
    /// <param name="wis"></param>
    /// <returns></returns>
    public static string DeleteWis(string FWSyscode, string FWUrl, string wis)
    {
        // Needs no database. It sends one delete request per id and joins the log lines with "|"
        // into the returned text.
        try
        {
            //推送地址
            string url = FWUrl.EndsWith("/") ? FWUrl.Substring(0, FWUrl.Length - 1) : FWUrl;
            url = url + "/rest/ofs/deleteRequestInfoByJson";

            string json, ret = "";
            // Ids are split on commas as they stand, so "a,b" produces two requests, for a and b.
            string[] wiList = wis.Split(',');
            StringBuilder sb = new StringBuilder();
            foreach (string wi in wiList)
            {
                sb.Clear();
                sb.Append("{");
                sb.Append("\"syscode\":\"" + FWSyscode + "\",");
                sb.Append("\"flowid\":\"" + wi + "\"");
                sb.Append("}");

                json = Call(url, sb.ToString(), "POST");
                json = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 删除任务," + wi + ":" + json;
                json = json + "(url:" + url + ",param:" + sb.ToString() + ")";
                Pubfunc.f_appItemToList(json, ref ret, "|", true);
            }

            return ret;
        }
        catch (Exception ex)
        {
            throw new Exception("FW.DeleteWis error:" + ex.Message);
        }
    }

    /// <summary>
    /// 通知泛微
    /// </summary>
    /// <param name="json"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    static string Call(string url, string json, string type = "post")
    {
        // Every request is sent with a JSON content-type header. The callers here all pass "POST",
        // and ESHttpHelper's response text is returned unchanged.
        try
        {
            Dictionary<string, string> header = new Dictionary<string, string>();
            header.Add("content-type", "application/json");
            string ret = ESHttpHelper.Call(url, "", json, header, type, true);
            return ret;
        }
        catch (Exception ex)
        {
            throw new Exception("FW.Call error:" + ex.Message);
        }
    }
}
