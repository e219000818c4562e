using System;
using System.IO;
using CLDBCommon;

/// <summary>
/// The mail queue (ES_MailQ in ESSystem): mails are pushed with State mailWait, sent by
/// SendWaitingEmail through the SMTP settings, and then keep State sendSucc or sendFail with the
/// send time and result, like the SMS queue (RenteRelQ).
/// </summary>
public class ESMailQ : BOSet
{
    public ESMailQ()
    {
        Init_();
    }

    protected override void Init_()
    {
        SetMainTable("ES_MailQ", "", "", "", "", "ESSystem");
        AddFldInMain("EmId", ESDataTypes.String, "", "", 20, true);
        AddFldInMain("AppId", ESDataTypes.Int, "");
        AddFldInMain("CreTime", ESDataTypes.Date, "");
        AddFldInMain("EmType", ESDataTypes.Int, "");
        AddFldInMain("MailTo", ESDataTypes.String, "", "", 2000);
        AddFldInMain("EmSubject", ESDataTypes.String, "", "", 200);
        AddFldInMain("EmBody", ESDataTypes.String, "");
        AddFldInMain("WiId", ESDataTypes.String, "", "", 20);
        AddFldInMain("State", ESDataTypes.Int, "");
        AddFldInMain("sendTime", ESDataTypes.Date, "");
        AddFldInMain("sendResult", ESDataTypes.String, "", "", 500);
        AddFldInMain("rcId", ESDataTypes.String, "", "", 20);
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Queues one mail per address of m.MailTo (comma-separated), each with its own id. With dba
    /// the insert runs on that accessor, inside its transaction.
    /// </summary>
    public bool Push(CESType_mail m, IDBAccessor dba = null)
    {
        bool bTrans = false;
        try
        {
            ClearErr();
            ClearValuesAndFilter();
            if (dba != null)
            {
                JoinTrans(dba);
            }
            BeginTrans(ref bTrans);
            string[] tos = m.MailTo.Split(',');
            string[] ids = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdEmailId, tos.Length).Split(',');
            for (int i = 0; i < tos.Length; i++)
            {
                MainTable.SetFldValue("EmId", ids[i], i);
                MainTable.SetFldValue("AppId", m.AppId, i);
                MainTable.SetFldValue("CreTime", m.CreTime == DateTime.MinValue ? DateTime.Now : m.CreTime, i);
                MainTable.SetFldValue("EmType", (int)m.EmType, i);
                MainTable.SetFldValue("MailTo", tos[i], i);
                MainTable.SetFldValue("EmSubject", m.Subject, i);
                MainTable.SetFldValue("EmBody", m.Body, i);
                MainTable.SetFldValue("WiId", m.WiId, i);
                MainTable.SetFldValue("State", (int)CESEnum_mailState.mailWait, i);
                MainTable.SetFldValue("rcId", m.RcId, i);
            }
            if (!MainTable.Add2DB())
            {
                ThrowError(MainTable.ErrInfo);
            }
            if (!CommitTrans(ref bTrans))
            {
                ThrowError(ErrInfo);
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESMailQ.Push:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    public bool Push(CESType_mail m, string db)
    {
        return Push(m);
    }

    /// <summary>
    /// Sends one mail now through the SMTP settings, without queueing it.
    /// </summary>
    public bool SendOneEmail(string mailTo, string subject, string body)
    {
        try
        {
            ClearErr();
            ESSysSettingRepo setRepo = new ESSysSettingRepo();
            setRepo.Connect(st, "", "");
            _Send(setRepo.GetSmtp(), mailTo, subject, body);
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESMailQ.SendOneEmail:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Sends the waiting mails (at most SmtpMaxNum when it is set). Each mail is marked sendSucc,
    /// or sendFail with the error text, and its send time.
    /// </summary>
    public bool SendWaitingEmail()
    {
        try
        {
            ClearErr();
            ESSysSettingRepo setRepo = new ESSysSettingRepo();
            setRepo.Connect(st, "", "");
            ESSmtpSetting smtp = setRepo.GetSmtp();
            if (!smtp.UseSmtp)
            {
                return true;
            }
            string sql = "select EmId,MailTo,EmSubject,EmBody from ES_MailQ where State=? order by CreTime";
            cESParams p = new cESParams();
            p.SetInt(0, "State", (int)CESEnum_mailState.mailWait);
            var mails = new List<string[]>();
            using (IESRecordset rs = m_oDba.ExecQuery(sql, p))
            {
                while (!rs.eof && (smtp.SmtpMaxNum <= 0 || mails.Count < smtp.SmtpMaxNum))
                {
                    mails.Add(new[] { rs.get_fieldsText("EmId"), rs.get_fieldsText("MailTo"), rs.get_fieldsText("EmSubject"), rs.get_fieldsText("EmBody") });
                    rs.MoveNext();
                }
            }
            foreach (string[] m in mails)
            {
                CESEnum_mailState state = CESEnum_mailState.sendSucc;
                string result = "";
                try
                {
                    _Send(smtp, m[1], m[2], m[3]);
                }
                catch (Exception ex)
                {
                    state = CESEnum_mailState.sendFail;
                    result = ex.Message;
                }
                string upd = "update ES_MailQ set State=?,sendTime=?,sendResult=? where EmId=?";
                cESParams u = new cESParams();
                u.SetInt(0, "State", (int)state);
                u.SetDate(1, "sendTime", DateTime.Now);
                u.SetText(2, "sendResult", result);
                u.SetText(3, "EmId", m[0]);
                m_oDba.ExecSql(ref upd, u);
                m_oDba.CommitTrans();
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESMailQ.SendWaitingEmail:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Connects and logs in to the SMTP server of these settings, sending nothing.
    /// </summary>
    public bool TestConnect(ESSmtpSetting smtp)
    {
        ESSmtpClient client = new ESSmtpClient { Host = smtp.SmtpServer, Port = smtp.SmtpPort, EnableSSL = smtp.UseSSL };
        try
        {
            ClearErr();
            client.Connect();
            if (smtp.SmtpAuth != 0)
            {
                client.Authenticate(smtp.EmailAccount, smtp.EmailPassword);
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESMailQ.TestConnect:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            client.Close();
        }
    }

    private static void _Send(ESSmtpSetting smtp, string mailTo, string subject, string body)
    {
        ESSmtpClient client = new ESSmtpClient { Host = smtp.SmtpServer, Port = smtp.SmtpPort, EnableSSL = smtp.UseSSL };
        try
        {
            client.Connect();
            if (smtp.SmtpAuth != 0)
            {
                client.Authenticate(smtp.EmailAccount, smtp.EmailPassword);
            }
            client.Send(new ESMailMessage { From = smtp.EmailAddress, NickName = smtp.NickName, To = mailTo, Subject = subject, Body = body });
        }
        finally
        {
            client.Close();
        }
    }

    /// <summary>
    /// All queued mails, of one application when appId is not 0.
    /// </summary>
    public IESRecordset GetAllMail(int appId = 0)
    {
        string sql = "select EmId,AppId,CreTime,EmType,MailTo,EmSubject,EmBody,WiId,State,sendTime,sendResult,rcId from ES_MailQ";
        cESParams p = new cESParams();
        if (appId != 0)
        {
            sql += " where AppId=?";
            p.SetInt(0, "AppId", appId);
        }
        return m_oDba.ExecQuery(sql + " order by CreTime", p);
    }

    /// <summary>
    /// The mails of one state that the filter takes; total is their count.
    /// </summary>
    public IESRecordset GetAll(CESType_mailFilter filter, ref int total, CESEnum_mailState state)
    {
        cESParams p = new cESParams();
        string where = _Where(filter, state, p);
        string sql = "select EmId,AppId,CreTime,EmType,MailTo,EmSubject,EmBody,WiId,State,sendTime,sendResult,rcId from ES_MailQ" + where + " order by CreTime";
        IESRecordset rs = m_oDba.ExecQuery(sql, p);
        total = rs.rowCount;
        return rs;
    }

    /// <summary>
    /// One page of them (all with pageSize 0), of one application when appId is not 0, newest first.
    /// </summary>
    public IESRecordset GetAll(CESType_mailFilter filter, ref int total, CESEnum_mailState state, int appId, int pageSize, int pageNo)
    {
        cESParams p = new cESParams();
        string where = _Where(filter, state, p);
        if (appId != 0)
        {
            where += (where == "" ? " where " : " and ") + "AppId=?";
            p.SetInt(p.count, "AppId", appId);
        }
        int pageCount = 0;
        IESRecordset rs = SqlHelper.GetOnePage(m_oDba, pageSize, ref pageNo, ref pageCount, ref total,
            "EmId,AppId,CreTime,EmType,MailTo,EmSubject,EmBody,WiId,State,sendTime,sendResult,rcId", "ES_MailQ",
            where.Replace(" where ", ""), "CreTime desc", p, st.dbMajorVersion);
        if (rs == null)
            SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
        return rs;
    }

    /// <summary>
    /// Writes the recordset as tab-separated text, one line per mail after a header line.
    /// </summary>
    public bool ExportToTxt(string fileName, IESRecordset rs)
    {
        try
        {
            ClearErr();
            using (StreamWriter w = new StreamWriter(fileName, false, System.Text.Encoding.UTF8))
            {
                var names = new List<string>();
                for (int i = 0; i < rs.fieldCount; i++) names.Add(rs.get_fieldName(i));
                w.WriteLine(string.Join("\t", names));
                while (!rs.eof)
                {
                    var vals = new List<string>();
                    for (int i = 0; i < rs.fieldCount; i++) vals.Add(rs.get_fieldsText(i));
                    w.WriteLine(string.Join("\t", vals));
                    rs.MoveNext();
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESMailQ.ExportToTxt:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Deletes the sent mails (state 1) or the failed ones (state 2), or both with -1; of one
    /// application when appId is not 0.
    /// </summary>
    public bool ClearSent(int appId, int state)
    {
        string sql = state == -1 ? "delete from ES_MailQ where State in (?,?)" : "delete from ES_MailQ where State=?";
        cESParams p = new cESParams();
        p.SetInt(0, "State", state == -1 ? (int)CESEnum_mailState.sendSucc : state);
        if (state == -1) p.SetInt(1, "State2", (int)CESEnum_mailState.sendFail);
        if (appId != 0)
        {
            sql += " and AppId=?";
            p.SetInt(p.count, "AppId", appId);
        }
        return _Exec(sql, p, "ClearSent");
    }

    public bool ClearMailWait()
    {
        cESParams p = new cESParams();
        p.SetInt(0, "State", (int)CESEnum_mailState.mailWait);
        return _Exec("delete from ES_MailQ where State=?", p, "ClearMailWait");
    }

    public bool DeleteByFilter(CESType_mailFilter filter)
    {
        cESParams p = new cESParams();
        return _Exec("delete from ES_MailQ" + _Where(filter, filter.state, p), p, "DeleteByFilter");
    }

    public bool DeleteMailWait(string ids)
    {
        return _DeleteIds(ids, "State=" + (int)CESEnum_mailState.mailWait, "DeleteMailWait");
    }

    public bool DeleteMailSend(string ids)
    {
        return _DeleteIds(ids, "State<>" + (int)CESEnum_mailState.mailWait, "DeleteMailSend");
    }

    private bool _DeleteIds(string ids, string stateCond, string from)
    {
        cESParams p = new cESParams();
        string[] arr = ids.Split(',');
        for (int i = 0; i < arr.Length; i++) p.SetText(i, "EmId" + i, arr[i]);
        string sql = "delete from ES_MailQ where " + stateCond + " and EmId in (" + string.Join(",", Array.ConvertAll(arr, a => "?")) + ")";
        return _Exec(sql, p, from);
    }

    private string _Where(CESType_mailFilter filter, CESEnum_mailState state, cESParams p)
    {
        var conds = new List<string>();
        if (state != CESEnum_mailState.mailAll) { conds.Add("State=?"); p.SetInt(p.count, "State", (int)state); }
        if (filter.startDate.Year > 1900) { conds.Add("CreTime>=?"); p.SetDate(p.count, "CreTime", filter.startDate.Date); }
        if (filter.endDate.Year > 1900) { conds.Add("CreTime<?"); p.SetDate(p.count, "CreTime2", filter.endDate.Date.AddDays(1)); }
        if (filter.mailTo != "") { conds.Add("MailTo like ?"); p.SetText(p.count, "MailTo", "%" + filter.mailTo + "%"); }
        if (filter.subject != "") { conds.Add("EmSubject like ?"); p.SetText(p.count, "EmSubject", "%" + filter.subject + "%"); }
        if (filter.body != "") { conds.Add("EmBody like ?"); p.SetText(p.count, "EmBody", "%" + filter.body + "%"); }
        return conds.Count == 0 ? "" : " where " + string.Join(" and ", conds);
    }

    private bool _Exec(string sql, cESParams p, string from)
    {
        try
        {
            ClearErr();
            m_oDba.ExecSql(ref sql, p);
            m_oDba.CommitTrans();
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESMailQ." + from + ":" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }
}
