/*
 * Checks a login and password against an external web service whose address and call details are
 * stored in the system database; it returns false when no setting exists and throws when the
 * service rejects the login or any step fails.
 */
using System;

/// <summary>
/// 用于外部认证，对接个人认证用的
/// </summary>
public static class ExternalVerify
{
    public static bool IDMLdapVerify(CESTypeConnState st, string userLogin, string pwd)
    {
        string exStr = "";
        try
        {
            // The caller's connection state object is switched to ESSystem and stays switched
            // afterwards.
            if (st.db != "ESSystem") st.db = "ESSystem";
            CLDBCommon.IDBAccessor dba = DBHelper.CreateDba(st);
            string sSql = "select IDMLdapVerify from ES_SysInfo where Id=1";
            string sIDMLdapVerify;
            using (CLDBCommon.IESRecordset rs = dba.ExecQuery(sSql, new CLDBCommon.cESParams()))
            {
                if (rs.eof) return false;
                sIDMLdapVerify = rs.get_fieldsText("IDMLdapVerify");
                if (string.IsNullOrEmpty(sIDMLdapVerify)) return false;
            }
            // The setting needs five pipe-separated parts; fewer raise an index error that the
            // catch rewraps.
            string[] arrIDMLdapVerify = sIDMLdapVerify.Split('|');
            string url = arrIDMLdapVerify[0];
            string targetNameSpace = arrIDMLdapVerify[1];
            string methodName = arrIDMLdapVerify[2];
            string domain = arrIDMLdapVerify[3];
            string companyCode = arrIDMLdapVerify[4];
            //ws接口
            object[] arrParam = new object[] { domain, companyCode, userLogin, pwd };
            IDMLdapVerifyRes jrtn = Newtonsoft.Json.JsonConvert.DeserializeObject<IDMLdapVerifyRes>(ESHttpHelper.InvokeWebService(url, targetNameSpace, methodName, arrParam, ref exStr).ToString());
            //无error属性返回字符串
            if (jrtn.Result.ToLower() != "true") throw new Exception(jrtn.Desc);

            return true;
        }
        catch (Exception ex)
        {
            // The rejection thrown above also lands here, so callers see "IDMLdapVerify:" plus
            // Desc and any exStr text.
            throw new Exception("IDMLdapVerify:" + ex.Message + " " + exStr);
        }
    }
}

public class IDMLdapVerifyRes
{
    public string Result { get; set; }
    public string Desc { get; set; }
}
