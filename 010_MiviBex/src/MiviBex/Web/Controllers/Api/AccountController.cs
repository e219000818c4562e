/*
 * Handles account login for the api area. The posted database, login name, password, LDAP flag and
 * verification code are validated, a connection test runs, and a request structure is filled and
 * passed to ESUserConnRepo.GetInitConn, which fills the connection state. Failed logins become
 * error responses chosen by the login error result or the error text. Successful ones are checked
 * again through cESDBWrapperReg, and only a first output of 6 or more continues. On that path the
 * session record is encrypted into a per-session temp file, the state is cached under its session
 * id, and a login log entry is written through AddLog.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MiviBex.Common;
using MiviBex.Model;
using MiviBex.BLL;
using System.Net;
using System.IO;
using System.Threading;

namespace MiviBex.Web.Controllers.Api
{
    [Area("api")]
    public class AccountController : _ApiController
    {
        /// <summary>
        /// 登录，
        /// </summary>
        [HttpPost]
        public JsonResult Login()
        {
            // A cross-site post is rejected with errNoForwardLogin before any request field is
            // read; otherwise the work is delegated to ClientLogin.
            if (HttpHelper.IsCrossSitePost())
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.errNoForwardLogin));
            }
            return ClientLogin();
        }

        /// <summary>
        /// 登录，
        /// </summary>
        [HttpPost]
        public JsonResult ClientLogin()
        {
            // Server and port come from configuration, not from the request, so the client
            // supplies only the database and the credentials.
            var request = GetRequest();
            var server = ConfigHelper.GetValue("Server");
            var db = ConvertHelper.ToString(request["db"]);
            var loginName = ConvertHelper.ToString(request["loginName"]);
            var pwd = ConvertHelper.ToString(request["pwd"]);
            var ldap = ConvertHelper.ToBoolean(request["ldap"]);
            var verCode = ConvertHelper.ToString(request["verCode"]);

            // A missing DBProduct setting falls back to "0". The value is later parsed with
            // int.Parse and cast to CLDBCommon.DBMSTypes, so a non-numeric setting throws there.
            var DBProduct = ConfigHelper.GetValue("DBProduct");
            if (string.IsNullOrEmpty(DBProduct)) DBProduct = "0";

            // Checks run in the order server, db, loginName, and the first failure is returned as
            // a localized floating message. An empty password is not rejected here.
            if (string.IsNullOrWhiteSpace(server))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.errFloatMsg, LangHelper.GetString("R65136", "服务器计算机名") + LangHelper.GetString("R65523", "不能为空")));
            }
            if (string.IsNullOrWhiteSpace(db))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.errFloatMsg, LangHelper.GetString("R65139", "数据库") + LangHelper.GetString("R65153", "不能为空")));
            }
            if (string.IsNullOrWhiteSpace(loginName))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.errFloatMsg, LangHelper.GetString("R65143", "用户名") + LangHelper.GetString("R65153", "不能为空")));
            }

            // A non-blank string from TestConnect is treated as the error text and returned with
            // code -1, which stops the login before any request structure is built.
            var ret = ES_SesLogBLL.TestConnect((CLDBCommon.DBMSTypes)int.Parse(DBProduct), "", 0, "", "", "" );
            if (!string.IsNullOrWhiteSpace(ret))
            {
                return ConvertHelper.ToResMsg(new RetInfo(-1, ret));
            }

            var userConnRepo = new ESUserConnRepo();
            CESTypeConnApplyInfo d;
            // The request structure and the result start from their defaults, so every field not
            // assigned below is zero or null.
            d = default;
            CESTypeConnRet o;
            o = default(CESTypeConnRet);
            d.AppNo = CESEnum_AppNo.AppNo_Server;
            d.changePwd = false;
            d.db = db;
            d.errTimes = 0;
            d.hostname = request.UserHostName;
            // GetIp may overwrite d.hostname through the ref argument. For a loopback client,
            // hostname becomes the server's machine name.
            d.ipAddr = GetIp(ref d.hostname);
            d.loginAddtional = "";
            d.loginName = loginName;
            d.loginType = CESEnum_LoginType.LoginType_Sql;
            d.mustUpgrade = false;
            d.newPwd = "";
            d.noAuthFromCmd = false;
            d.openId = "";
            d.port = ConfigHelper.GetInt32Value("Port");
            d.pwd = pwd;
            d.server = server;
            d.uidMatchedByFp = 0;
            // The ldap flag is inverted into the level: true gives 0 and false gives 1.
            d.userVerifyLevel = (ldap ? 0 : 1);
            d.verCode = verCode;
            CESTypeConnState st;
            st = default;
            // GetInitConn reports success and fills o with the login result and st with the
            // connection state that every later step uses. The error text is read right after the
            // call.
            var ret1 = userConnRepo.GetInitConn(d, ref o, ref st);
            var errMsg = userConnRepo.ErrDescription;
            // isWeb is set on the returned state, so it travels with st into the registration
            // checks, the cache and the log.
            st.isWeb = true;

            if (!ret1)
            {
                // The error result is tested branch by branch and the first match wins. The
                // regcode groups and goVersion return errNeedUpgrade with the numeric enum value
                // as text; for example, a value of 3 yields "3".
                var lr = o.loginErrResult;
                if (lr == CESEnum_LoginErrResult.LoginErrResult_regcode1 ||
                    lr == CESEnum_LoginErrResult.LoginErrResult_regcode2 ||
                    lr == CESEnum_LoginErrResult.LoginErrResult_regcode3)
                {
                    return ConvertHelper.ToResMsg(new RetInfo(ErrCode.errNeedUpgrade, ((int)lr) + ""));
                }
                else if (lr == CESEnum_LoginErrResult.LoginErrResult_regcode4 || lr == CESEnum_LoginErrResult.LoginErrResult_regcode5 ||
                    lr == CESEnum_LoginErrResult.LoginErrResult_regcode6)
                {
                    return ConvertHelper.ToResMsg(new RetInfo(ErrCode.errNeedUpgrade, ((int)lr) + ""));
                }
                else if (lr == CESEnum_LoginErrResult.LoginErrResult_goVersion)
                {
                    return ConvertHelper.ToResMsg(new RetInfo(ErrCode.errNeedUpgrade, ((int)lr) + ""));
                }
                else if (errMsg == "error17(-1)")
                {
                    // The localized text has its trailing bracketed code removed before it is
                    // returned.
                    return ConvertHelper.ToResMsg(new RetInfo(ErrCode.errNeedUpgrade, LangHelper.GetString("R24608", "试用版已超期。如需延长试用期，请联系勤哲软件客服人员。（24608）").Replace("（24608）", "")));
                }
                else if (userConnRepo.ErrNumber == 24607)//WPS服务器用户数已满
                {
                    return ConvertHelper.ToResMsg(new RetInfo(ErrCode.errNeedUpgrade, userConnRepo.ErrDescription));
                }
                else if (o.pwdExpired)
                {
                    return ConvertHelper.ToResMsg(new RetInfo(ErrCode.errNeedUpgrade, MiviBex.Common.LangHelper.GetString("R65560", "密码已过期，请用SQL数据库账户修改密码")));
                }
                else if (o.loginErrResult == CESEnum_LoginErrResult.LoginErrResult_mustUpgradtServer)
                {
                    // For mustUpgradtServer, a failing D26C4CC2 call returns its errDescription.
                    // When the call succeeds, control falls through to the generic failure below.
                    var d2 = new cESDBWrapperReg();
                    if (!d2.D26C4CC2(st.server, st.port, st.getProxyInfo(), st.db, st.token, (int)st.dbmsType, (int)st.dbDriverType, st.isLocal, 1, System.Threading.Thread.CurrentThread.CurrentUICulture.Name.ToLower()))
                    {
                        return ConvertHelper.ToResMsg(new RetInfo(ErrCode.errNeedUpgrade, d2.errDescription));
                    }
                }

                // For the generic failure, an error text containing "18456" gives code -1 and any
                // other text gives errNeedUpgrade. Both carry the repository's error text.
                return ConvertHelper.ToResMsg(new RetInfo((errMsg.Contains("18456")) ? -1 : (int)ErrCode.errNeedUpgrade, errMsg));
            }
            var p1 = 0; var p2 = 0; var p3 = 0;
            var d3 = new cESDBWrapperReg();
            // A1F34FD4 must succeed before its outputs are used; on failure the response is
            // errExpired with its enum description. Only p1 is read afterwards.
            if (!d3.A1F34FD4(st.server, st.port, st.db, st.token, (int)st.dbmsType, (int)st.dbDriverType, st.isLocal, 1, st.loginInfo.sesId, st.clientInfo.version, out p1, out p2, out p3))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.errExpired, EnumExtensions.GetDescription(ErrCode.errExpired, true)));
            }
            // A p1 below 6 ends in errRegFree. At 6 or above, the state's login info is rewritten
            // before the session lookup.
            if (p1 >= 6) //BI
            {
                string app = "";
                #region 修改登录信息实例
                st.loginInfo.feature = p1;
                st.loginInfo.loginType = CESEnum_LoginType.LoginType_Sql;
                st.loginInfo.appNo = 6;
                #endregion
                // GetBySesId may set app to a message. A null result returns errNotLogin with that
                // message, or with the enum description when app is blank.
                var esInfo = ES_SesLogBLL.GetBySesId(st, ref app);
                if (esInfo == null)
                {
                    return ConvertHelper.ToResMsg(new RetInfo(ErrCode.errNotLogin, string.IsNullOrWhiteSpace(app) ? EnumExtensions.GetDescription(ErrCode.errNotLogin, true) : app));
                }
                var context = GetHttpContext();
                string tempPath = MiviBex.Common.RequestExtensions.ServerMapPath(context, "~/UpFiles/Temp/");
                if (!Directory.Exists(tempPath))
                {
                    MiviBex.Common.FileHelper.CreateDirectory(tempPath);
                }
                // The session record is serialized to JSON, encrypted, and written to "user_" plus
                // the session id under UpFiles/Temp. That folder is created first if it is
                // missing.
                MiviBex.Common.FileHelper.UpdateFile(tempPath + "user_" + MiviBex.Common.RequestExtensions.GetSessionID(context.Session),
                        EncryptHelper.EncryptMessage(MiviBex.Common.ConvertHelper.ToJson(esInfo)));

                // Connect runs before GetTimeOut so that the repository has the connection state
                // when GetTimeOut is called.
                var repo = new ESSysSettingRepo();
                repo.Connect(st, "", "");
                repo.GetTimeOut();

                // The state is cached under "BIConnState_" plus the session id, so later lookups
                // by that id find this connection.
                QZCache.Set("BIConnState_" + st.loginInfo.sesId, st);
                AddLog(st, LangHelper.GetString("55525", "勤哲BI") + "-" + LangHelper.GetString("R65134", "登录"),
                    LangHelper.GetString("R65134", "登录") + ", " + st.loginInfo.sesId);
                return ConvertHelper.ToResMsg(true);
            }
            else
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.errRegFree, EnumExtensions.GetDescription(ErrCode.errRegFree, true)));
            }
        }

        /// <summary>
        /// 获取IP
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public string GetIp(ref string hostName)
        {
            var httpRequest = GetRequest();
            string ip = httpRequest.UserHostAddress;
            // Only the IPv4 and IPv6 loopback addresses are replaced. Any other address is
            // returned unchanged, and hostName is left as passed.
            if (ip == "127.0.0.1" || ip == "::1")
            {
                hostName = System.Environment.MachineName;
                ip = string.Join("|", System.Net.Dns.GetHostEntry(System.Environment.MachineName)
                    .AddressList.Where(t => !t.IsIPv6LinkLocal).Select(t => t.ToString()).ToArray());
            }
            return ip;
        }


        public void AddLog(CESTypeConnState st, string funcName, string desc)
        {
            // Each call creates its own ESLogRepo, connects it with st, and adds one LogType_Login
            // entry under AppNo_Server.
            var logMgr = new ESLogRepo();
            logMgr.Connect(st, "", "");
            logMgr.Add(new ESLogItem(funcName, desc, CESEnum_AppNo.AppNo_Server, CESEnum_LogType.LogType_Login, ""), null);
        }
    }
}
