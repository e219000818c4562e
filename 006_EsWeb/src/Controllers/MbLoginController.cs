/*
 * Serves the mobile login flow: sending a verification code to a phone number, checking a posted
 * login and choosing the first page to open, ending a stale session before a new login, and giving
 * the login page its settings. The verification-code action keeps a send time in the session and
 * refuses a new send within 60 seconds of it. After a successful LoginFromMobile, the login action
 * reads thisConn, st and userInfo. GetConfig works out which database an app or database name
 * points to before it reads the mobile settings, and the two Save actions write posted values into
 * settings.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO.Compression;
using System.Text;
using EsWeb.Models;
using EsWeb.Utility;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json.Linq;

namespace EsWeb.Controllers
{
    public class MbLoginController : iESWebBaseApiController
    {
        [AllowAnonymous]
        public ApiResult GetIESWebVerifyCode(string mobilePhone,string db)
        {
            // Compares with the time stamped after the last completed send in this session; a
            // stamp at 10:00:00 refuses requests until 10:01:00.
            var lastsend = Session.Get<DateTime>("lastsendverifycode");
            if (lastsend.AddSeconds(60) > DateTime.Now)
            {
                return Api(-1, "少于间隔 60s");
            }
            // An empty db falls back to the "ESSystem" database.
            if (string.IsNullOrEmpty(db))
            {
                db = "ESSystem";
            }
            // Pre-login connection with an empty host and port 0; the finally block closes it on
            // every exit, including the early return below.
            CESTypeConnState thisConn1 = GetConnBeforeLogin("", 0, db);
            thisConn1.loginInfo.feature = CConst_ESWebFeature.ESEA;
            var ret = "";

            try
            {
                var esUserRepo = new ESUserRepo();
                esUserRepo.Connect(thisConn1, "", "");
                string verCode = "";
                bool codeNeedChange = false;
                var user = esUserRepo.GetOne(mobilePhone, CESEnum_UserFilterType.mobilephone);
                // An unknown phone number is answered with ERR_VERIFYCODE_WRONG, and the send time
                // is not stamped.
                if (user == null)
                {
                    return Api(new { err = CESEnum_LoginErrResult.ERR_VERIFYCODE_WRONG });
                }

                // SetVerCode fills verCode and codeNeedChange through ref; a failure is reported
                // through EchoError.
                if (!esUserRepo.SetVerCode(user.Login, (int)CESEnum_VerCodeType.iEw, ref verCode, ref codeNeedChange))
                {
                    EchoError(esUserRepo);
                }

                // The recipient details go to SendVerCode as one comma-joined text in the order
                // Name,Id,MobilePhone.
                string para = user.Name + "," + user.Id + "," + user.MobilePhone;
                esUserRepo.SendVerCode(para, verCode, (short)CESEnum_VerCodeType.iEw);
                // The reply carries the user's login name, not the code.
                ret = user.Login;
            }
            finally
            {
                CloseConnBeforeLogin(thisConn1);
            }

            // Stamped only after the try block finishes without an exception, so a send that
            // throws does not start the 60-second wait.
            Session.Set("lastsendverifycode", DateTime.Now);
            return Api(ret);
        }

        [AllowAnonymous]
        [HttpPost]
        public ApiResult IESWebLogin()
        {
            ESServerInfo serverInfo = StateManager.ServerInfo;
            // The login form arrives as JSON in the "login" field; host and port from the client
            // are replaced with the server's own.
            LoginInfoParam loginInfo = ConvertHelper.ToJsonObj<LoginInfoParam>(Request["login"]);
            loginInfo.Host = serverInfo.Host;
            loginInfo.Port = serverInfo.Port;
            StateManager.TLoginFrom loginFrom = StateManager.CheckLoginType(Request.UserAgent);

            var appServer = loginInfo.AppServer;
            if (string.IsNullOrEmpty(appServer))
            {
                int i = Request.Url.ToString().IndexOf("/api/MbLogin/");
                appServer = Request.Url.ToString().Substring(0, i + 1);
            }
            SaveAppServerToCookie(appServer, loginInfo.Db);

            bool isAppNormalLogin = false;
            var err = CESEnum_LoginErrResult.NONE;
            ESUser userInfo = null;

            var sesId = "";
            try
            {
                // LoginFromMobile reports through ref parameters: sesId, userInfo,
                // isAppNormalLogin and err. RememberPwd is passed as 1 or 0.
                if (!LoginFromMobile(ref sesId, ref userInfo, loginInfo.Host, loginInfo.Port, loginInfo.Db, loginInfo.Uid, loginInfo.Pwd, ref isAppNormalLogin, ref err, loginFrom.iLoginType, (short)(loginInfo.RememberPwd ? 1 : 0), loginInfo.WxAgentId,
                    loginInfo.AppServer, loginInfo.VerCode, loginInfo.DingAgentId))
                {
                    loginInfo.LoginErr = err;

                    // Verification-code errors come back with HTTP 200 and errNo, so the client
                    // can tell "resend" from "wrong".
                    if (err == CESEnum_LoginErrResult.ERR_VERIFYCODE_RESEND || err ==  CESEnum_LoginErrResult.ERR_VERIFYCODE_WRONG)
                    {
                        return Api(m_err.ErrNumber, m_err.ErrDescription, new { errNo = (int)loginInfo.LoginErr }, 200);
                    }

                    // Code -4 covers the WeChat binding cases, and the client reads errNo to
                    // choose which one applies.
                    if (err == CESEnum_LoginErrResult.ERR_BINDWX_NEW_USER || err == CESEnum_LoginErrResult.ERR_BINDWX || err == CESEnum_LoginErrResult.ERR_BINDWX_NEW_USER_ALERT)
                    {
                        return Api(-4, "",  new { errNo = (int)err }, 200);
                    }

                    // Code -40 covers password change, expiry and initial-password cases.
                    if (err == CESEnum_LoginErrResult.ERR_CHANGE_PWD_TIP || err == CESEnum_LoginErrResult.ERR_PASSWORD_EXPIRE || err == CESEnum_LoginErrResult.ERR_PASSWORD_INIT)
                    {
                        return Api(-40, "", new { errNo = (int)err }, 200);
                    }

                    return Api(m_err.ErrNumber, m_err.ErrDescription);
                }
            }
            catch (Exception ex)
            {
                // An exception during login is returned as -1 with a resource text followed by the
                // exception message.
                return Api(-1, mRm.GetString("R84015") + ex.Message);
            }

            // Logins from the WeChat mini program need a feature level of 5 or more.
            if (loginFrom.bFromWXmini && thisConn.feature < 5)
            {
                return Api(-1, "当前套餐不支持微信小程序");
            }

            // Binding happens only after a successful login. WxUid takes precedence over
            // MiniOpenId, and a failed save is only logged, so the login still succeeds.
            if ((loginInfo.BindWxUid || loginInfo.BindWxOpenId))
            {

                var esUserRepo = new ESUserRepo();
                esUserRepo.Connect(thisConn.m_stateForBradeTix, "", "");
                if (loginInfo.BindWxUid && loginInfo.WxUid != "")
                {
                    if (!esUserRepo.SaveWxUserId(loginInfo.Uid, loginInfo.WxUid))
                    {
                        StateManager.log.log("ESUserRepo.SaveWxUserId() Error:(" + esUserRepo.ErrNumber + ")," + esUserRepo.ErrDescription);
                    }
                }
                else if (loginInfo.BindWxOpenId && loginInfo.MiniOpenId != "")
                {
                    if (!esUserRepo.SaveOpenId(loginInfo.Uid, loginInfo.MiniOpenId))
                    {
                        StateManager.log.log("ESUserRepo.SaveOpenId() Error:(" + esUserRepo.ErrNumber + ")," + esUserRepo.ErrDescription);
                    }
                }
            }

            Session.Set("ChangeAppPwd", loginInfo.Pwd);

            // Session key in the form sesId_db, e.g. "abc_ESApp1"; Terminate expects the same form
            // in "sesId_Db".
            string uid = thisConn.m_stateForBradeTix.loginInfo.sesId + "_" + thisConn.m_stateForBradeTix.db;
            var dftRtId = userInfo.Options.DftRtId;

            var userRepo = new ESUserRepo();
            userRepo.Connect(st, "", "");
            // Password-expiry days are looked up for the Ding client type and returned as
            // pwexdays.
            var pwExDays = userRepo.GetPwExpireDay(st.loginInfo.userId, (int)CESEnum_MbMicroClient.Ding);

            string pageName = "";
            if (dftRtId != "" && MbFormHelper.HasFunc(dftRtId, thisConn.m_stateForBradeTix))
            {
                pageName = "/form-fill?op=1&rtId=" + dftRtId;
            }
            else if (loginInfo.FromMenuId == "todo")
            {
                pageName = "/todo";
            }
            else if (loginInfo.FromMenuId == "done")
            {
                pageName = "/done";
            }
            else
            {
                if (!loginFrom.bFromWX && userInfo.Options.MbFirstPage == CESEnum_MbFirstPage.TODO)
                {
                    pageName = "/todo";
                }
                else
                {
                    pageName = "/desk";
                }
            }
            return Api(new { pagename = pageName, uid = uid, pwexdays = pwExDays });
        }

        [AllowAnonymous]
        [HttpPost]
        public ApiResult Terminate()
        {
            // Splits on '_': element 0 is the session id and element 1 the database; any later
            // parts are ignored.
            string[] parameter = Request["sesId_Db"].Split('_');
            CESTypeConnState thisConn1 = GetConnBeforeLogin("", 0, parameter[1]);
            StateManager.TLoginFrom loginFrom = StateManager.CheckLoginType(Request.UserAgent);
            thisConn1.loginInfo.loginType = loginFrom.iLoginType;

            var m = new cESM();
            m.Connect(thisConn1, "", "");
            // The reason text comes from resource R84684, with the given Chinese text as fallback.
            m.TerminateSession(parameter[0], Util.GetString(mRm, "R84684", "登录前释放失效链接"));

            return Api();
        }

        [AllowAnonymous]
        public ApiResult GetConfig(string app)
        {
            string db = "";
            var mbRepo = new MbSettingRepository();

            //一定要有传入Db/app，微信会碰到有时传入应用app，有时传入数据库db，DbApp不同
            if (thisConn == null)
            {
                if (string.IsNullOrWhiteSpace(app))
                {
                    app = Util.GetSetting("App", "ESApp1");
                }
                CESTypeConnState thisConn1 = GetConnBeforeLogin("", 0, app);
                mbRepo.Connect(thisConn1);
                db = thisConn1.db;
            }
            else
            {
                mbRepo.Connect(st);
                db = st.db;
            }
            var appRepo = new ESApplicationRepo();
            appRepo.Connect(mbRepo.st, "ESSystem");
            // Looks the app up by key first; if nothing is found, it looks it up again by Name.
            var dbApp = appRepo.GetOne(app);
            if (appRepo.ErrNumber != 0)
            {
                EchoError(appRepo);
            }

            if (dbApp == null || dbApp.AppId == 0)
            {
                dbApp = appRepo.GetOne(CESEnum_KeyName.Name, app);
                if (appRepo.ErrNumber != 0)
                {
                    EchoError(appRepo);
                }
            }
            // When the found app uses a database whose name differs from the given one, the
            // settings are read from that database instead.
            if (dbApp != null && dbApp.AppId != 0 && !dbApp.Db.Equals(app, StringComparison.CurrentCultureIgnoreCase))
            {
                mbRepo.Connect(mbRepo.st, dbApp.Db);
            }
            var isDefaultSetting = false;
            var mbSetting = mbRepo.GetMbSetting();
            // Missing settings give a default MbSetting, flagged through isDefaultSetting; any
            // repository error is only logged.
            if (mbSetting == null)
            {
                if (mbRepo.ErrNumber != 0)
                {
                    StateManager.log.log("MbLoing::GetConfigt()出错：" + mbRepo.ErrDescription);
                }
                mbSetting = new MbSetting();
                isDefaultSetting = true;
            }
            if (!string.IsNullOrWhiteSpace(mbSetting.LoginBgImg))
            {
                // The background image is copied to a static file named per database, e.g.
                // "LoginBgImg_ESApp1.jpg".
                mbSetting.LoginBgImg = CopyToStaticFolder(mbSetting.LoginBgImg, "LoginBgImg_" + db + ".jpg");
            }

            var resetPwd = false;
            var regUserEnabled = false;
            var regEmailRequired = false;
            var repo = new ESSysSettingRepo();
            repo.Connect(mbRepo.st, "ESSystem");
            var setting = repo.GetOption();
            if (setting != null)
            {
                resetPwd = setting.ResetPwd;
                regUserEnabled = setting.RegUserEnabled;
                regEmailRequired = setting.RegEmailRequired;
            }

            JObject Style = null;
            // Style JSON that fails to parse is ignored and leaves Style null, so FuncOrg becomes
            // 0 and scan and getTaskList become false.
            try
            {
                Style = !String.IsNullOrEmpty(mbSetting.Style) ? ConvertHelper.ToJsonObj<JObject>(mbSetting.Style) : null;
            }
            catch
            {

            }

            var FuncOrg = Style == null ? 0 : ConvertHelper.ToInt32(Style["FuncOrg"]);
            // scan and getTaskList are true only when their keys exist in Style and hold true;
            // getTaskList reads the "doingInTodo" key.
            var scan = Style != null && Style["scan"]!=null && (bool)Style["scan"];
            var getTaskList = Style != null && Style["doingInTodo"] != null && (bool)Style["doingInTodo"];

            // Util.Mixin combines the setting object with these extra fields into one reply.
            return Api(Util.Mixin(mbSetting, new
            {
                db = db,
                resetPwd = resetPwd,
                regUserEnabled = regUserEnabled,
                regEmailRequired = regEmailRequired,
                isDefaultSetting = isDefaultSetting,
                FuncOrg = FuncOrg,
                scan = scan,
                getTaskList = getTaskList,
                pwdTip = Util.GetPwdTip(mbRepo.st, dbApp.Db)
            }));
        }

        /// <summary>
        /// Writes the web URL and the five proxy fields straight from the request into settings.
        /// </summary>
        public ApiResult SaveGlobalConfig()
        {
            Util.WriteSetting("WebUrl", Request["WebUrl"]);
            Util.WriteSetting("ProxyServer", Request["ProxyServer"]);
            Util.WriteSetting("ProxyPort", Request["ProxyPort"]);
            Util.WriteSetting("ProxyUser", Request["ProxyUser"]);
            Util.WriteSetting("ProxyPwd", Request["ProxyPwd"]);
            Util.WriteSetting("ProxyDomain", Request["ProxyDomain"]);
            return Api();
        }

        public ApiResult SaveMapConfig()
        {
            // The map app name and key pass through ConvertHelper.ToString before they are
            // written.
            Util.WriteSetting("TxMapAppName", ConvertHelper.ToString(Request["TxMapAppName"]));
            Util.WriteSetting("TxMapKey", ConvertHelper.ToString(Request["TxMapKey"]));
            return Api();
        }
    }
}
