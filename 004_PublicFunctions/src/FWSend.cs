using System;
using System.Text;
using System.Collections.Generic;
using CLDBCommon;
using System.Net.Http;
using static System.Net.Mime.MediaTypeNames;

/// <summary>
/// FW Portal对接发送任务
/// </summary>
public static class FWSend
{
    /// <summary>
    /// 待办任务
    /// </summary>
    public static string TodoWis(string db, IDBAccessor dba, Dictionary<int, string> users, string FWSyscode, string FWUrl, string wis)
    {
        try
        {
            string url = FWUrl.EndsWith("/") ? FWUrl[..^1] : FWUrl;
            url += "/rest/ofs/batchReceiveRequestInfoByJson";

            string sql = "select wi.wiId,wi.wiDesc,wt.tName,wi.CreBy,wi.CreDate,todo.userId,todo.HaveRead,t.RtName";
            sql += " from ES_WorkItem wi, ES_WfTask wt, ES_Witodo todo, ES_Tmp t";
            sql += " where wi.tId = wt.tId and wi.wiId = todo.wiId and wt.tType in (0,1) and wi.wiId in ({0}) and t.RtId = wt.RtId";
            // Turns the id list into a quoted SQL IN list. Quotes are doubled first, then each
            // comma becomes "','", so "wi1,wi2" yields 'wi1','wi2'. Spaces after commas stay part
            // of the ids.
            sql = string.Format(sql, "'" + wis.Replace("'", "''").Replace(",", "','") + "'");
            IESRecordset rs = dba.ExecQuery(sql, null, "", 0, 0, 0);
            // When no rows match, nothing is posted and an empty string is returned instead of a
            // log line.
            if (rs.eof) return "";

            // The link is filled per row with the receiver's login name and the work-item id; this
            // method uses op=doWi, DoneWis uses readWi.
            string workflowurl = "/external?Login={0}&DB=" + db + "&op=doWi&wiId={1}"; //{0}:loginid {1}:wiId
            System.Globalization.DateTimeFormatInfo dtfi = new System.Globalization.DateTimeFormatInfo();
            dtfi.TimeSeparator = ":"; //不设置时间值会出现00/00/00 0:00:00.000这样的格式

            string userlid;
            StringBuilder sb = new StringBuilder();
            using (rs)
            {
                int i = 0;
                sb.Append("[");
                while (!rs.eof)
                {
                    // The join yields one row per to-do recipient. Recipients missing from users
                    // are skipped entirely, while an unknown creator only leaves the creator field
                    // blank.
                    if (!users.ContainsKey(rs.get_fieldsInt("userId"))) { rs.MoveNext(); continue; }
                    if (!users.ContainsKey(rs.get_fieldsInt("CreBy")))
                    {
                        userlid = "";
                    }
                    else
                        userlid = users[rs.get_fieldsInt("CreBy")];
                    // i counts emitted objects, not rows read, so the comma separator stays
                    // correct when rows are skipped.
                    if (i != 0) sb.Append(",");
                    sb.Append("{");
                    sb.Append("\"syscode\":\"" + FWSyscode + "\",");
                    sb.Append("\"flowid\":\"" + rs.get_fieldsText("wiId", "") + "\",");
                    // Database text goes through SerializeObject, which yields a quoted, escaped
                    // JSON string; the other values are concatenated inside literal quotes.
                    sb.Append("\"requestname\":" + Newtonsoft.Json.JsonConvert.SerializeObject(rs.get_fieldsText("wiDesc", "")) + ",");
                    sb.Append("\"workflowname\":" + Newtonsoft.Json.JsonConvert.SerializeObject(rs.get_fieldsText("RtName", "")) + ",");
                    sb.Append("\"nodename\":" + Newtonsoft.Json.JsonConvert.SerializeObject(rs.get_fieldsText("tName", "")) + ",");
                    sb.Append("\"pcurl\":\"" + string.Format(workflowurl, users[rs.get_fieldsInt("userId")], rs.get_fieldsText("wiId", "")) + "\",");
                    sb.Append("\"appurl\":\"APP地址\",");
                    sb.Append("\"creator\":\"" + userlid + "\",");
                    // Both createdatetime and receivedatetime come from CreDate in the to-do case.
                    sb.Append("\"createdatetime\":\"" + rs.get_fieldsDate("CreDate").ToString("yyyy-MM-dd HH:mm:ss", dtfi) + "\",");
                    sb.Append("\"receiver\":\"" + users[rs.get_fieldsInt("userId")] + "\",");
                    sb.Append("\"receivedatetime\":\"" + rs.get_fieldsDate("CreDate").ToString("yyyy-MM-dd HH:mm:ss", dtfi) + "\",");
                    sb.Append("\"isremark\":\"0\",");
                    // viewtype carries the HaveRead value as a string; isremark is fixed at 0 here
                    // and at 2 in DoneWis.
                    sb.Append("\"viewtype\":\"" + rs.get_fieldsInt("HaveRead").ToString() + "\",");
                    // receivets is the local time in compact form when this row is built, e.g.
                    // 20240101093000.
                    sb.Append("\"receivets\":\"" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\",");
                    // The id is lowercased and every "wi" is replaced with "ES", so "WI0012"
                    // becomes "ES0012". Any later "wi" inside the id is replaced too.
                    sb.Append("\"workflownumber\":\"" + rs.get_fieldsText("wiId", "").ToLower().Replace("wi", "ES") + "\"");
                    sb.Append("}");
                    i++;
                    rs.MoveNext();
                }
                sb.Append("]");
            }
            // One request is sent per batch, after the recordset is disposed. If every row was
            // skipped, the body is "[]" and is still posted.
            string r = Call(url, sb.ToString(), "POST");
            r = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 待办任务," + wis + ":" + r;
            r = r + "(url:" + url + ",param:" + sb.ToString() + ")";
            return r;
        }
        catch (Exception e)
        {
            // Only the inner message is kept; the original exception is not attached as an inner
            // exception.
            throw new Exception("FW.TodoWis error:" + e.Message);
        }
    }

    /// <summary>
    /// 已办任务
    /// </summary>
    public static string DoneWis(string db, IDBAccessor dba, Dictionary<int, string> users, string FWSyscode, string FWUrl, string wis)
    {
        try
        {
            string url = FWUrl.EndsWith("/") ? FWUrl[..^1] : FWUrl;
            url += "/rest/ofs/batchReceiveRequestInfoByJson";

            // There is no to-do join here, so each work item gives one row, carrying its completer
            // and completion date.
            string sql = "select wi.wiId,wi.wiDesc,wt.tName,wi.CreBy,wi.CreDate,wi.ComBy,wi.ComDate,t.RtName";
            sql += " from ES_WorkItem wi, ES_WfTask wt, ES_Tmp t";
            sql += " where wi.tId = wt.tId and wt.tType in (0,1) and wi.wiId in ({0}) and t.RtId = wt.RtId";
            sql = string.Format(sql, "'" + wis.Replace("'", "''").Replace(",", "','") + "'");
            IESRecordset rs = dba.ExecQuery(sql, null, "", 0, 0, 0);
            if (rs.eof) return "";

            string workflowurl = "/external?Login={0}&DB=" + db + "&op=readWi&wiId={1}"; //{0}:loginid {1}:wiId
            System.Globalization.DateTimeFormatInfo dtfi = new System.Globalization.DateTimeFormatInfo();
            dtfi.TimeSeparator = ":"; //不设置时间值会出现00/00/00 0:00:00.000这样的格式

            string userlid;
            StringBuilder sb = new StringBuilder();
            using (rs)
            {
                int i = 0;
                sb.Append("[");
                while (!rs.eof)
                {
                    // Rows whose completer is not in users are skipped. The completer's login
                    // fills both the pcurl login and the receiver.
                    if (!users.ContainsKey(rs.get_fieldsInt("ComBy"))) { rs.MoveNext(); continue; }
                    if (!users.ContainsKey(rs.get_fieldsInt("CreBy")))
                    {
                        userlid = "";
                    }
                    else
                        userlid = users[rs.get_fieldsInt("CreBy")];
                    if (i != 0) sb.Append(",");
                    sb.Append("{");
                    sb.Append("\"syscode\":\"" + FWSyscode + "\",");
                    sb.Append("\"flowid\":\"" + rs.get_fieldsText("wiId", "") + "\",");
                    sb.Append("\"requestname\":" + Newtonsoft.Json.JsonConvert.SerializeObject(rs.get_fieldsText("wiDesc", "")) + ",");
                    sb.Append("\"workflowname\":" + Newtonsoft.Json.JsonConvert.SerializeObject(rs.get_fieldsText("RtName", "")) + ",");
                    sb.Append("\"nodename\":" + Newtonsoft.Json.JsonConvert.SerializeObject(rs.get_fieldsText("tName", "")) + ",");
                    sb.Append("\"pcurl\":\"" + string.Format(workflowurl, users[rs.get_fieldsInt("ComBy")], rs.get_fieldsText("wiId", "")) + "\",");
                    sb.Append("\"appurl\":\"APP地址\",");
                    sb.Append("\"creator\":\"" + userlid + "\",");
                    sb.Append("\"createdatetime\":\"" + rs.get_fieldsDate("CreDate").ToString("yyyy-MM-dd HH:mm:ss", dtfi) + "\",");
                    // The receiver is blank when ComBy reads as 0; otherwise it is looked up in
                    // users.
                    sb.Append("\"receiver\":\"" + (rs.get_fieldsInt("ComBy",0) == 0 ? "" : users[rs.get_fieldsInt("ComBy")]) + "\",");
                    sb.Append("\"receivedatetime\":\"" + rs.get_fieldsDate("ComDate").ToString("yyyy-MM-dd HH:mm:ss", dtfi) + "\",");
                    sb.Append("\"isremark\":\"2\",");
                    sb.Append("\"viewtype\":\"1\",");
                    sb.Append("\"receivets\":\"" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\",");
                    sb.Append("\"workflownumber\":\"" + rs.get_fieldsText("wiId", "").ToLower().Replace("wi", "ES") + "\"");
                    sb.Append("}");
                    i++;
                    rs.MoveNext();
                }
                sb.Append("]");
            }
            string r = Call(url, sb.ToString(), "POST");
            r = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 已办任务," + wis + ":" + r;
            r = r + "(url:" + url + ",param:" + sb.ToString() + ")";
            return r;
        }
        catch (Exception e)
        {
            throw new Exception("FW.DoneWis error:" + e.Message);
        }
    }

    /// <summary>
    /// 删除任务
    /// </summary>
    public static string DeleteWis(string FWSyscode, string FWUrl, string wis)
    {
        try
        {
            string url = FWUrl.EndsWith("/") ? FWUrl[..^1] : FWUrl;
            url += "/rest/ofs/deleteRequestInfoByJson";

            string r;StringBuilder sb = new StringBuilder();string sf = "";
            // Ids are split on commas only, with no trimming, and each id becomes its own request
            // and log entry.
            foreach (string id in wis.Split(','))
            {
                sb.Clear();
                sb.Append("{");
                sb.Append("\"syscode\":\"" + FWSyscode + "\",");
                sb.Append("\"flowid\":\"" + id + "\"");
                sb.Append("}");
                r = Call(url, sb.ToString(), "POST");
                r = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 删除任务," + id + ":" + r;
                r = r + "(url:" + url + ",param:" + sb.ToString() + ")";
                // Each log line goes to Pubfunc.f_appItemToList with sf passed by reference and
                // "|" as the separator argument, so the returned string gathers one entry per id.
                Pubfunc.f_appItemToList(r, ref sf, "|", true);
            }
            return sf;
        }
        catch (Exception e)
        {
            // An exception stops the loop, and the log entries gathered in sf so far are not
            // returned.
            throw new Exception("FW.DeleteWis error:" + e.Message);
        }
    }


    /// <summary>
    /// Every public method sends through here with type "POST", so the lowercase default is not
    /// used by them.
    /// </summary>
    private static string Call(string url, string json,string type="post")
    {
        try
        {
            // The JSON content-type header is added on every call; the empty string and true
            // arguments are passed to ESHttpHelper.Call unchanged.
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers.Add("content-type", "application/json");
            return ESHttpHelper.Call(url, "", json, headers,type, true);
        }
        catch (Exception e)
        {
            throw new Exception("FW.Call error:" + e.Message);
        }
    }

}
