using System;
using System.Collections.Generic;
using System.Linq;
using EsWeb.Models;
using EsWeb.Utility;
using EsWeb.Utility.ESWebCore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace EsWeb.Controllers
{
    /// <summary>
    /// Base of the JSON API controllers: the ApiResult replies, errors thrown as ApiException (ErrFilter
    /// turns them into a reply), the web login and logout.
    /// </summary>
    public class BaseApiController : BaseController
    {
        protected CESError m_err = new CESError();

        protected ApiResult Api()
        {
            return new ApiResult();
        }

        protected ApiResult Api(object data)
        {
            return new ApiResult { data = data };
        }

        protected ApiResult Api(int ret, string msg, object data = null, int code = 0)
        {
            return new ApiResult { ret = ret, msg = msg, data = data, code = code };
        }

        protected void EchoError(ESBaseObj obj)
        {
            throw new ApiException(obj.ErrNumber, obj.ErrDescription);
        }

        protected void EchoError(CESError err)
        {
            throw new ApiException(err.ErrNumber, err.ErrDescription);
        }

        protected void EchoError(int code, string desc)
        {
            throw new ApiException(code, desc);
        }

        protected void EchoError(string desc)
        {
            throw new ApiException(-1, desc);
        }

        /// <summary>The file at path (a full path on this machine) sent for download as name.</summary>
        protected ActionResult _File(string path, string contentType, string name)
        {
            return PhysicalFile(path, contentType, name);
        }

        /// <summary>Ends the ES session of this web session and forgets it.</summary>
        protected void BaseLogOut()
        {
            if (thisConn != null)
            {
                WebCore.Logout(st, thisConn.localDba, null);
                Session.SetConnInfo(null);
                thisConn = null;
            }
            Session.Clear();
        }

        /// <summary>Ends the ES session of this web session but keeps the web session itself.</summary>
        protected void ReleaseConnNoSessionAbandon()
        {
            if (thisConn != null)
            {
                WebCore.Logout(st, thisConn.localDba, null);
                Session.SetConnInfo(null);
                thisConn = null;
            }
        }

        /// <summary>The id of one MCP request, sent back as its hint.</summary>
        protected static string NewHint()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        protected static int ToInt(string v, int def)
        {
            int r;
            return int.TryParse(v, out r) ? r : def;
        }

        /// <summary>The roles of a login as the Auth attribute names them.</summary>
        public static List<string> GetRoles(CESTypeConnState_LoginInfo li)
        {
            var roles = new List<string>();
            if (li.isAdmin) roles.Add("Admin");
            if (li.isAuthAdmin) roles.Add("AuthAdmin");
            if (li.isDeptAdmin) roles.Add("DeptAdmin");
            if (li.isDesigner) roles.Add("Designer");
            return roles;
        }

        /// <summary>The MCP scopes of a login: every user reads and fills forms, admins and designers also edit templates.</summary>
        public static List<string> GetScopes(CESTypeConnState_LoginInfo li)
        {
            var scopes = new List<string> { "es:form:read", "es:template:read", "es:query:read", "es:form:write" };
            if (li.isAdmin || li.isDesigner)
                scopes.Add("es:template:write");
            return scopes;
        }

        /// <summary>
        /// Web login: the application server checks the user (and the licence), then the session is set up
        /// as EsWebCore.AfterLogin does and kept in the web session with a JWT for the estoken header.
        /// verifyLevel: 0 plain password, 1 MD5, 2 no password check (token/SSO logins), 3 SM3.
        /// </summary>
        protected ApiResult _ESWebLogin(string uid, string pw, string db, int verifyLevel, string verCode, bool save, bool store, int clnType, bool addLog)
        {
            var err = CESEnum_LoginErrResult.kLoginNoError;
            try
            {
                if (IsLogin)
                {
                    BaseLogOut();
                }
                ESUserConnRepo connRepo = new ESUserConnRepo();
                CESTypeConnApplyInfo info = new CESTypeConnApplyInfo
                {
                    AppNo = CESEnum_AppNo.Web,
                    changePwd = false,
                    db = db,
                    errTimes = 0,
                    hostname = Request.UserHostName,
                    loginAddtional = "",
                    loginName = uid,
                    loginType = CESEnum_LoginType.logESWeb,
                    mustUpgrade = false,
                    newPwd = "",
                    noAuthFromCmd = false,
                    port = StateManager.ServerInfo.Port,
                    pwd = pw,
                    server = StateManager.ServerInfo.Host,
                    uidMatchedByFp = 0,
                    userVerifyLevel = (short)verifyLevel,
                    verCode = verCode
                };
                info.ipAddr = Request.UserHostAddress;
                CESTypeConnRet connRet = new CESTypeConnRet();
                CESTypeConnState connState = new CESTypeConnState();
                if (!connRepo.GetInitConn(info, ref connRet, ref connState))
                {
                    err = connRet.loginErrResult;
                    m_err.SetError(connRepo.ErrNumber, connRepo.ErrDescription);
                    return Api(-1, connRepo.ErrDescription, new { loginErr = (int)err, pwdErrTimes = connRet.pwdErrTimes });
                }
                connState.isWeb = true;
                connState.loginInfo.loginType = CESEnum_LoginType.logESWeb;
                thisConn = new ConnInfo { m_stateForBradeTix = connState, clnVersion = connState.clientInfo.version };
                ESUser user = null;
                ESHome home = null;
                EsWebCore.AfterLogin(Session, ref thisConn, ref user, ref home, addLog);
                thisConn.feature = thisConn.m_stateForBradeTix.loginInfo.feature;
                string jwtToken = MakeJWT();
                SaveConn2Session();
                return Api(new { estoken = jwtToken, sesId = st.loginInfo.sesId + "_" + st.db, pwdExpired = connRet.pwdExpired });
            }
            catch (Exception e)
            {
                m_err.SetError(e, -1);
                thisConn = null;
                return Api(-1, e.Message, new { loginErr = (int)err });
            }
        }

        /// <summary>The login data of the session and the user's rights (the menu comes from FrameController).</summary>
        protected ApiResult BaseGetUserInfo(ESUser user, ESHome home, bool getMenu)
        {
            if (user == null)
            {
                var userRepo = new ESUserRepo();
                userRepo.Connect(st);
                user = userRepo.GetOne(UserId, null, true, true, true, false);
                if (user == null)
                {
                    EchoError(userRepo);
                }
            }
            if (home == null)
            {
                var homeRepo = new ESHomeRepo();
                homeRepo.Connect(st);
                home = homeRepo.GetOne(true, false);
                if (home == null)
                {
                    EchoError(homeRepo);
                }
            }
            var li = st.loginInfo;
            object data = new
            {
                userId = li.userId,
                userLogin = li.userLogin,
                userName = li.userName,
                db = st.db,
                companyName = home.CompanyName,
                sesId = li.sesId,
                isAdmin = li.isAdmin,
                isAuthAdmin = li.isAuthAdmin,
                isDeptAdmin = li.isDeptAdmin,
                isDesigner = li.isDesigner,
                isProcessAdmin = li.isProcessAdmin,
                isNoticeAdmin = li.isNoticeAdmin,
                isLogAdmin = li.isLogAdmin,
                workAsAgent = li.workAsAgent,
                agentName = li.agentName,
                feature = thisConn.feature,
                shortCuts = GetUserShortCuts(user)
            };
            return Api(data);
        }

        /// <summary>The user's shortcuts: ESUser.ShortCuts holds "rtId,rtId...|rtName,rtName...".</summary>
        protected object GetUserShortCuts(ESUser user)
        {
            if (user == null)
            {
                var userRepo = new ESUserRepo();
                userRepo.Connect(st);
                user = userRepo.GetOne(UserId, null, true, true, true, false);
                if (user == null)
                {
                    EchoError(userRepo);
                }
            }
            var parts = (user.ShortCuts ?? "").Split('|');
            var ids = parts[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var names = parts.Length > 1 ? parts[1].Split(',') : new string[0];
            return ids.Select((id, i) => new { rtId = id, rtName = i < names.Length ? names[i] : "" }).ToList();
        }

        /// <summary>Clients for whom this user may work as agent: entries "id|name|flag", flag 0 kept.</summary>
        protected List<NameValueParam<string, string>> GetAgentClients()
        {
            var agentSetRepo = new ESAgentSetRepo();
            agentSetRepo.Connect(st, "", "");
            string clients = "";
            agentSetRepo.GetClients(UserId, ref clients);
            return clients.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(t => t.EndsWith("|0"))
                .Select(t => new NameValueParam<string, string> { Value = t.Split('|')[0], Name = t.Split('|')[1] })
                .ToList();
        }

        /// <summary>
        /// Whether this web session already holds the case rcId open (its books in the session);
        /// books opened read-only count only with includeReadOnly.
        /// </summary>
        protected bool CheckWbExists(string rcId, bool includeReadOnly)
        {
            if (string.IsNullOrEmpty(rcId)) return false;
            var bks = Session.GetCaseBooks(false);
            return bks != null && bks.Values.Any(b => b.bookInfo != null && b.bookInfo.RcId == rcId && (includeReadOnly || !b.bookInfo.IsReadOnly));
        }

        /// <summary>
        /// The open case kk of this session (stored there by CaseOpen/CaseNew), made again as a
        /// WebBookRepo; cacheCellsChanged starts a fresh collection of the cells changed.
        /// </summary>
        protected WebBookRepo LoadCase(string kk, bool cacheCellsChanged = true)
        {
            var bk = string.IsNullOrEmpty(kk) ? null : Session.GetCaseBook(kk);
            if (bk == null)
            {
                EchoError(-1, "the case " + kk + " is not open in this session");
            }
            return new WebBookRepo(st, bk, cacheCellsChanged);
        }

        /// <summary>The tables of a template from this session's local store (where the open cases keep them).</summary>
        protected ESRtTables GetRtTablesFromLocalDB(string rtId)
        {
            var repo = new ESRtTableRepo();
            repo.Connect(st, "", thisConn.localDBKey);
            ESRtTables tabs = repo.GetAll_Local(rtId, DBHelper.CreateDba2Local(thisConn.localDBKey, ""));
            if (tabs == null)
            {
                EchoError(repo);
            }
            return tabs;
        }

        /// <summary>At most count calls under this key within the given minutes; more are refused.</summary>
        protected void LimitRequest(string key, int count, int minutes)
        {
            var cacheKey = "_limit_" + key;
            var times = WebCache.Get<List<DateTime>>(cacheKey) ?? new List<DateTime>();
            var from = DateTime.Now.AddMinutes(-minutes);
            times = times.Where(t => t > from).ToList();
            if (times.Count >= count)
            {
                EchoError(-1, "too many requests: " + key);
            }
            times.Add(DateTime.Now);
            WebCache.Set(cacheKey, times, minutes);
        }

        /// <summary>The session user's value of a system-variable standard (its id names the built-in variable).</summary>
        protected object GetSysVar(int stdId)
        {
            var dm = new cESM();
            dm.Connect(st, "", "");
            var usrInfo = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            dm.getUserInfo(ref usrInfo, UserId, true);
            return usrInfo.TryGetValue(dm.getUserInfoKey(stdId), out var v) ? v : "";
        }

        /// <summary>The rows of a name-list standard, whole (no paging).</summary>
        protected ApiResult ExecStd(CESEnum_StdType type, int stdId)
        {
            var repo = new ESStdListRepo();
            repo.Connect(st, "", "");
            var list = repo.GetOne(stdId);
            if (list == null) { EchoError(repo); }
            var total = 0;
            var rs = repo.Execute(list, ref total);
            if (rs == null) { EchoError(repo); }
            return Api(Util.ToDataTable(rs));
        }
    }
}
