/*
 * Logs users in from mobile and embedded-app clients, then keeps the session, the JWT and the
 * client cookies in step, and gives derived API controllers file, URL and permission helpers.
 * LoginFromMobile builds a connection request and asks ESUserConnRepo for the first connection. It
 * then ends the session stored under lastSesId, checks the feature level, issues a JWT and writes
 * the session, agent, database and SameSite cookies. Failures are reported by filling the shared
 * m_err field and returning false, not by throwing. The database and app-server cookies are comma
 * lists that keep the current entry first or flagged.
 */
#region

using System;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using EsWeb.Models;
using BradeTix;
using cBO = ES.cBO;
using cESDBWrapperReg = ESCore.cESDBWrapperReg;
using EsWeb.Utility;
using Newtonsoft.Json;
using BradeTix.Public;
using ESUser = ES.ESUser;
using WebUtility = EsWeb.Models.WebUtility;

#endregion

namespace EsWeb.Controllers
{
    public class iESWebBaseApiController : BaseApiController
    {
        /// <summary>
        /// Shared error holder: every helper here that returns false first records a code and
        /// message in it, so callers read it only after a false result.
        /// </summary>
        protected CESError m_err = new CESError();

        protected const int cstMpAgentId = 9999999;
        protected const int cstMiniAgentId = 9999998;
        protected const string cstNewsUrl = "http://www.vendor-news.example/chinese/mindex3.htm";
        public const string Redirect_Host = "~/";

        /// <summary>
        /// Returns true only after every step succeeds; on any failure m_err holds the reason, and
        /// loginErrResult is filled only when the initial connection is refused.
        /// </summary>
        protected bool LoginFromMobile(ref string jwtToken, ref ESUser user, string server, int port, string db, string uid,
            string pwd, ref bool bExpired, ref CESEnum_LoginErrResult loginErrResult,
            CESEnum_LoginType loginType, short verifyLevel = 0, int wxagentId = 0, string appServer = "", string verCode = "", long dingagentId = 0, string openId = "",
            string wxappId = "", string fsAppId = "")
        {
            try
            {
                // A password prefixed with "sm3:" raises the verify level to 3 and is sent without
                // the prefix, e.g. "sm3:abc" becomes "abc" with level 3.
                if (pwd.StartsWith("sm3:"))
                {
                    verifyLevel = 3;
                    pwd = pwd.Substring(4);
                }

                thisConn = new ConnInfo();
                ESUserConnRepo ESUserConnRepo = new ESUserConnRepo();
                CESTypeConnApplyInfo info = new CESTypeConnApplyInfo
                {
                    AppNo = CESEnum_AppNo.MP,
                    changePwd = false,
                    db = db,
                    errTimes = 0,
                    hostname = Request.UserHostName,
                    loginAddtional = "",
                    loginName = uid,
                    loginType = loginType,
                    mustUpgrade = false,
                    newPwd = "",
                    noAuthFromCmd = false,
                    port = port,
                    pwd = pwd,
                    server = server,
                    uidMatchedByFp = 0,
                    userVerifyLevel = verifyLevel,
                    verCode = verCode,
                    openId = openId
                };
                // GetIp may replace both the address and the host name when the request comes from
                // the local machine.
                info.ipAddr = GetIp(Request.UserHostAddress, ref info.hostname);
                CESTypeConnRet typeConnRet = new CESTypeConnRet();
                CESTypeConnState connState = new CESTypeConnState();
                if (!ESUserConnRepo.GetInitConn(info, ref typeConnRet, ref connState))
                {
                    loginErrResult = typeConnRet.loginErrResult;
                    // For NeedSecStrong the method always returns false; D26C4CC2 is called with
                    // the partial connection state, and only its failure overwrites m_err.
                    if (loginErrResult == CESEnum_LoginErrResult.NeedSecStrong)
                    {
                        cESDBWrapperReg regsvr = new cESDBWrapperReg();
                        if (
                            !regsvr.D26C4CC2(connState.server, connState.port, connState.getProxyInfo(), connState.db,
                                connState.token, (int) connState.dbmsType, (int) connState.dbDriverType, connState.isLocal, 1,
                                System.Threading.Thread.CurrentThread.CurrentUICulture.Name.ToLower()))
                            m_err.SetError(-1, regsvr.errDescription);
                        return false;
                    }
                    else
                    {
                        m_err.SetError(ESUserConnRepo.ErrNumber, ESUserConnRepo.ErrDescription);
                        return false;
                    }
                }

                connState.isWeb = true;
                string sLastSesId =
                    "";
                // Ends the session id left by the previous login in this web session before the
                // new one is stored, so one web session holds a single live connection.
                if (Session.ContainsKey("lastSesId"))
                {
                    sLastSesId = Session.GetString("lastSesId");
                    ESSessionRepo sessRepo = new ESSessionRepo();
                    sessRepo.Connect(connState);
                    if (!sessRepo.Terminate(sLastSesId, ""))
                        StateManager.log.log($"清除用户上次登录的连接出错了：\r\n {sessRepo.ErrDescription}");
                }

                Session.SetString("lastSesId", connState.loginInfo.sesId);

                connState.clientInfo.wxAgentId = wxagentId;
                connState.clientInfo.dingAgentId = dingagentId;
                connState.clientInfo.appServer = appServer;
                connState.clientInfo.fsAppId = fsAppId;
                // Counts as an app login only when no WeChat agent, DingTalk agent or Feishu app
                // id was supplied.
                connState.clientInfo.loginFromApp = wxagentId == 0 && dingagentId == 0 && fsAppId == "";
                connState.clientInfo.wxMpAppId = wxappId;

                int feature = 0;
                // Both start values are overwritten by the out parameters of A1F34FD4; when that
                // call fails the method returns before feature is used.
                int ret1 = 5;
                cESDBWrapperReg regsvr2 = new cESDBWrapperReg();
                int ret2 = 0;
                if (!regsvr2.A1F34FD4(connState.server, connState.port, connState.db, connState.token,
                    (int) connState.dbmsType, (int) connState.dbDriverType, connState.isLocal, 1, connState.loginInfo.sesId,
                    thisConn.clnVersion, out feature, out ret1, out ret2))
                {    
                    m_err.SetError(-1, regsvr2.errDescription);
                    return false;
                }

                connState.loginInfo.feature = feature;

                // Replaces the temporary ConnInfo with one wrapping the connected state, so the
                // login type and openId set next travel with it into AfterLogin.
                thisConn = new ConnInfo {m_stateForBradeTix = connState };
                thisConn.m_stateForBradeTix.loginInfo.loginType = loginType;
                thisConn.m_stateForBradeTix.loginInfo.openId = openId;
                thisConn.clnVersion = connState.clientInfo.version;
                // synchronize state and thisreq.conn
                ESHome home = null;
                EsWebCore.AfterLogin(Session, ref thisConn, ref user, ref home, true, "conn");
                // state and conn synchronized.
                // save 64/32 feature to conn
                thisConn.feature = thisConn.m_stateForBradeTix.loginInfo.feature;
                // Feature gate: 1 or less is rejected as unsupported, 2 to 4 is rejected as
                // lacking 64-bit support, and only 5 or more reaches token creation.
                if (thisConn.feature <= 1)
                {
                    m_err.SetError(-101, "not support iESWeb2.");
                    return false;
                }

                if (thisConn.feature < 5)
                {
                    m_err.SetError(-101, "此套餐不支持 64 位。");
                    return false;
                }

                // create & save jwt token 
                jwtToken = MakeJWT();

                // The JWT is made only after the feature checks pass, so a rejected login never
                // issues a token or writes session cookies.
                SaveConn2Session();

                // client cookie
                string newSid = thisConn.m_stateForBradeTix.loginInfo.sesId;
                WebUtility.SetSessionCookie( this, newSid);

                // Stores the last agent as JSON; agentId is the DingTalk id for DingTalk logins
                // and the WeChat id for all other login types.
                Response.AppendCookie("_lst_agent",
                    JsonConvert.SerializeObject(new { loginType = loginType, agentId =
                        loginType == CESEnum_LoginType.DingTalk ? dingagentId : wxagentId, fsAppId }));

                string dbCookie = WebUtility.GetDbCookie( this);
                // Moves the current database to the front and drops any other case-insensitive
                // copy, e.g. db "B" with cookie "a,b,c" gives "B,a,c".
                if (string.IsNullOrEmpty(dbCookie))
                    dbCookie = db;
                else
                    dbCookie = db + "," +
                              string.Join(",", dbCookie.Split(',').Where(m => m.ToLower() != db.ToLower()).ToArray())
                                  .Trim(',');

                WebUtility.SetDbCookie(this, dbCookie);
                // SameSite=None is set only for user agents that DisallowsSameSiteNone lets
                // through.
                if (!DisallowsSameSiteNone(Request.UserAgent))
                {
                    WebUtility.SetCookieSameSite(HttpContext, SameSiteMode.None);
                }


                return true;
            }
            catch (Exception e)
            {
                // Any exception ends the login with code -1 and a log entry, so callers always get
                // a bool and never an exception.
                m_err.SetError(e, -1);
                StateManager.log.log($"BaseController Login() Error:{e.Message}");
                return false;
            }
        }

        /// <summary>
        /// 将下载到临时(服务器)文件夹的文件拷贝到需要迁移的静态服务器（文件）夹
        /// </summary>
        /// <param name="oldFullPath">临时（服务器）文件绝对路径</param>
        /// <param name="newFileName">迁移后的文件名</param>
        /// <returns>url相对路径</returns>
        protected string CopyToStaticFolder(string oldFullPath, string newFileName)
        {
            string sOldFile = oldFullPath;
            // The static folder path gets a trailing separator if it lacks one, so the file name
            // is joined as a child of that folder.
            string sNewFile = StateManager.GetStaticFolder();
            if (!sNewFile.EndsWith(Path.DirectorySeparatorChar.ToString()))
                sNewFile += Path.DirectorySeparatorChar.ToString();
            string sNewFileName = newFileName;
            sNewFile += sNewFileName;

            try
            {
                // Overwrites an existing target; a copy error is only written to the debug log,
                // and the returned path is built whether or not the copy worked.
                System.IO.File.Copy(sOldFile, sNewFile, true);
            }
            catch (Exception e)
            {
                CesDebug.UnitTest_DEBUG(e.Message, "ces_cax_log.txt");
            }
            finally
            {
                try
                {
                    // The source is deleted in every case, even when the copy failed, and a delete
                    // error is ignored.
                    System.IO.File.Delete(sOldFile);
                }
                catch
                {
                }
            }

            return Util.MakeRelative(sNewFile);
        }

        /// <summary>
        /// 将图表的服务器端绝对路径转换为url相对路径
        /// </summary>
        /// <param name="filePath">图表服务器端绝对路径</param>
        /// <returns>图表url相对路径</returns>
        protected string ServerFilePathToUrl(string filePath, bool getAbsoluteUrl = false)
        {
            // Only paths with a chart folder segment are turned into URLs; empty input gives ""
            // and any other path comes back unchanged.
            if (string.IsNullOrEmpty(filePath))
                return "";
            // 约定 文件夹名为 chart 或 chart\xx\yy\dd 形式才转换为url相对路径（表示生成的临时文件夹）
            if (!filePath.Contains(Path.DirectorySeparatorChar + @"chart" + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                return filePath;

            string newUrl = "";
            // prefix is everything before the first chart segment and is the part the branches
            // below replace, e.g. "D:\web\chart\x\y.png" gives prefix "D:\web".
            string prefix = filePath.Substring(0, filePath.IndexOf(
                Path.DirectorySeparatorChar + @"chart" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            if (getAbsoluteUrl)
            {
                newUrl = GetHostUrl() + "/" + Util.MakeRelative(filePath);
                return newUrl;
            }

            string refr = "";
            int idx = -1;
            // Without a referrer the result is rooted at the application path, e.g. an application
            // path "/" and the path above give "/chart/x/y.png".
            if (Request.UrlReferrer == null)
                return Request.ApplicationPath().TrimEnd('/') + filePath.Replace(prefix, "")
                    .Replace("\\", "/");

            refr = Request.UrlReferrer.ToString();
            // The separator-based search finds a match only when the referrer text holds that
            // separator, so the "/iesweb/" form is tried as a fallback.
            idx = refr.IndexOf(Path.DirectorySeparatorChar + "iesweb" + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                idx = refr.IndexOf("/iesweb/", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                string sTmp = refr.Substring(idx + 1);
                idx = sTmp.IndexOf(".html", StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                    idx = sTmp.Length;

                // Builds one "../" per folder level of the referring page after "iesweb/", e.g.
                // "iesweb/m/index.html" gives "../.." and so "../../chart/x/y.png".
                int pn = sTmp.Substring(0, idx).Split('/').Length - 1;
                string st = string.Concat(Enumerable.Repeat("../", pn));

                newUrl = filePath.Replace(prefix, st.TrimEnd('/')).Replace("\\", "/");
            }
            else
                newUrl = filePath.Replace(prefix, GetHostUrl().TrimEnd('/')).Replace("\\", "/");

            return newUrl;
        }

        protected string UrlToServerFilePath(string url)
        {
            // Maps the part from "/chart/" onward back to a server path, undoing the relative form
            // ServerFilePathToUrl produces.
            return Util.MapPath("~" + url.Substring(url.IndexOf("/chart/")));
        }

        /// <summary>
        /// The app-server cookie is a comma list of "server|flag" entries in which only the given
        /// server has flag 1; the db cookie is reordered so db comes first.
        /// </summary>
        protected void SaveAppServerToCookie(string appServer, string db = "")
        {
            if (!appServer.EndsWith("/"))
                appServer += "/";
            string newAppServer = "";
            // found starts true and is cleared when the server is already in the list; it stays
            // true only when the server has to be appended.
            bool found = true;
            string sVal;
            string[] rec;
            int i;
            sVal = WebUtility.GetAppServerCookie(this);
            if (string.IsNullOrEmpty(sVal))
                newAppServer = appServer + "|1";
            else
            {
                // Keeps existing order and marks only the match, e.g. cookie "srvA/|1,srvB/|0"
                // with "srvB" gives "srvA/|0,srvB/|1"; a new server is added last with flag 1.
                rec = sVal.Split(',');
                for (i = 0; i < rec.Length; i++)
                    if (rec[i].Split('|')[0].ToLower() == appServer.ToLower())
                    {
                        found = false;
                        newAppServer += "," + appServer + "|1";
                    }
                    else
                        newAppServer += "," + rec[i].Split('|')[0] + "|0";

                if (found)
                    newAppServer += "," + appServer + "|1";
                // Drops the leading comma that each loop step puts before its entry.
                newAppServer = newAppServer.Substring(1);
            }

            WebUtility.SetAppServerCookie(this, newAppServer);

            found = true;
            if (!string.IsNullOrEmpty(db))
            {
                sVal = WebUtility.GetDbCookie(this);
                if (string.IsNullOrEmpty(sVal))
                    sVal = db;
                else
                {
                    foreach (string s in sVal.Split(','))
                    {
                        if (s.ToLower() == db.ToLower())
                        {
                            found = false;
                            break;
                        }
                    }

                    if (found)
                        sVal += "," + db;

                    // After a missing db is appended, the list is rebuilt with db first and every
                    // other case-insensitive copy removed.
                    sVal = db + "," +
                           string.Join(",", sVal.Split(',').Where(m => m.ToLower() != db.ToLower()).ToArray())
                               .Trim(',');
                }

                WebUtility.SetDbCookie(this, sVal);
            }
        }

        internal bool HasMobileDgnAuth()
        {
            // A referrer path ending in "/m" or containing "/m.html" or "/m/" grants access before
            // any role checks.
            string d = Request.UrlReferrer?.AbsolutePath ?? "";
            if (d.EndsWith("/m") || d.Contains("/m.html") || d.Contains("/m/"))
                return true;

            int userId = st.loginInfo.userId;
            bool isAdmin = st.loginInfo.isAdmin || st.loginInfo.isDesigner;
            if (!isAdmin)
                return false;
            // With no rtId and no qryId in the request, being an admin or designer is enough.
            if (string.IsNullOrWhiteSpace(Request["rtId"]) && string.IsNullOrWhiteSpace(Request["qryId"]))
                return isAdmin;

            // Admins and users in the design-all list use user id 0 in the filter; other designers
            // keep their own id.
            if (st.loginInfo.isAdmin || Pubfunc.f_itemExists(st.loginInfo.userId.ToString(),
                AclRule.DesignAllUserIds))
                userId = 0;

            // The designer object list is read from and stored under the single cache key
            // "cBoDgn", so a list built once is used for later checks.
            cBOs boList = Cache.Get<cBOs>("cBoDgn");
            if (boList == null)
            {
                CESType_FilterObj typeFilterObj = new CESType_FilterObj
                {
                    OpType = CESEnum_BoFilterOpType.InternalAndPermission,
                    ObjTypes = "1,2,6",
                    UserId = userId,
                    rtClassId = 0
                };
                cBORepo cboRepo = new cBORepo();
                cboRepo.Connect(st);
                boList =
                    cboRepo.GetAllForDesigner(typeFilterObj);
                ESQryRepo qry = new ESQryRepo();
                qry.Connect(st);
                cESQrys qryList = qry.GetAll(false);
                cESQrys allRt = null;
                // Report objects get RtId set to the id of the query with the same ObjId, which is
                // what the rtId or qryId match below compares.
                foreach (cBO o in boList)
                {
                    if (o.ObjType != CESEnum_objType.Report) continue;
                    if (allRt == null) allRt = qryList;
                    if (allRt == null) continue;
                    var rt = allRt.Where(it => it.ObjId == o.ObjId).FirstOrDefault();
                    if (rt != null) o.RtId = rt.Id.ToString();
                }
                Cache.Set("cBoDgn", boList);
            }
            if (!string.IsNullOrWhiteSpace(Request["rtId"]) || !string.IsNullOrWhiteSpace(Request["qryId"]))
            {
                // rtId is used when present, otherwise qryId; access is granted only when some
                // cached object carries that RtId.
                if (boList != null && boList.FirstOrDefault(o => o.RtId == (!string.IsNullOrWhiteSpace(Request["rtId"]) ? Request["rtId"] : Request["qryId"])) != null)
                    return true;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns true when SameSite=None must not be set: for any user agent without "DingTalk",
        /// and for DingTalk agents on iOS 12, macOS 10.14 Safari or Chromium 50 to 69.
        /// </summary>
        private static bool DisallowsSameSiteNone(string userAgent)
        {
            // Fixed error in signin chrome 76 & dingtalk 3.5.6 in mobile
            if (!userAgent.Contains("DingTalk"))
            {
                // WebView在同源(x.com/y); 跳转到不同源(x.com:8001/y)时,会带上所有cookie
                // 所以国际版域名请清空SameSite, 国内版请确认域名做了debugger判断
                return true;
            }

            // This WebView has a bug that fails to persist the same-site=none cookie.
            if (userAgent.Contains("CPU iPhone OS 12") || userAgent.Contains("iPad; CPU OS 12"))
            {
                return true;
            }

            // Fixed in Version 12.1.1
            if (userAgent.Contains("Safari") &&
                userAgent.Contains("Macintosh; Intel Mac OS X 10_14") &&
                userAgent.Contains("Version/"))
            {
                return true;
            }

            // Chromium 50 to 69
            if (userAgent.Contains("Chrome/5") || userAgent.Contains("Chrome/6"))
            {
                return true;
            }

            return false;
        }


        #region Handle fleck bug

        protected string GetIp(string sIps, ref string hostName)
        {
            // A loopback request is replaced by the machine's own addresses, joined with "|" and
            // without IPv6 link-local ones, e.g. addresses A and B give "A|B", and hostName
            // becomes the machine name.
            if (sIps == "127.0.0.1" || sIps == "::1")
            {
                sIps = "";
                IPHostEntry host = Dns.GetHostEntry(Environment.MachineName);
                hostName = Environment.MachineName;
                int i;
                for (i = 0; i <= host.AddressList.Length - 1; i++)
                    if (!host.AddressList[i].IsIPv6LinkLocal)
                        sIps += "|" + host.AddressList[i].ToString();

                sIps = sIps.Substring(1);
            }

            return sIps;
        }

        #endregion

        /// <summary>
        ///  Check sessionId
        ///  using both in DingtalkController and FeiShuController
        /// </summary>
        /// <param name="jwtToken"></param>
        /// <param name="agentId"></param>
        /// <returns></returns>
        protected bool _CheckSessionVallid(ref string jwtToken, string agentId="")
        {
            // Fails fast when there is no session cookie or no assigned state, before agentId is
            // looked at.
            string cookieSid = WebUtility.GetSessionCookie( this);
            if (cookieSid == "") return false;
            if (st.assigned == 0) return false;
            try
            {
                // A numeric agentId must match the WeChat or DingTalk agent id; an empty or
                // non-numeric one makes Parse throw, so the catch compares it with the Feishu app
                // id instead.
                long _agentId = long.Parse(agentId);
                if (cookieSid == st.loginInfo.sesId &&
                    (_agentId == st.clientInfo.wxAgentId || _agentId == st.clientInfo.dingAgentId))
                {
                    // A fresh JWT is issued only when the cookie session id equals the stored
                    // session id and the agent or app id matches.
                    jwtToken = MakeJWT();
                    return true;
                }
            }
            catch
            {
                if (cookieSid == st.loginInfo.sesId && agentId == st.clientInfo.fsAppId)
                {
                    jwtToken = MakeJWT();
                    return true;
                }
            }
            return false;
        }
    }
}
