/*
 * Serves as the common base for the site's MVC controllers, preparing each request before the
 * action and finishing it afterwards. Before an action, OnActionExecuting calls Initialize, which
 * loads the connection info from the session, builds the per-user cache, wraps the request and
 * picks the thread culture. It then lets anonymous callers through actions marked with
 * VisitorAttribute only when the visitor settings allow it. Visitor decisions are kept in a static
 * dictionary shared by every controller instance and request. After an action, the session is
 * persisted when Redis is enabled and the last activity time of a logged-in user is refreshed. The
 * remaining members expose login state, role checks, ACL rules, template tables and JWT issuing,
 * and translate `<...>` placeholders in descriptions between display names and internal codes.
 */
using System.Collections.Generic;
using EsWeb.Models;
using EsWeb.Utility;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using CLDBCommon;
using System.Threading;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Microsoft.Extensions.Primitives;
using System.Data;
using Microsoft.AspNetCore.Mvc.Controllers;
using System.Linq;
using Endpoint = Microsoft.AspNetCore.Http.Endpoint;
using SoapCore;
using static System.Net.WebRequestMethods;
using StackExchange.Redis;
namespace EsWeb.Controllers
{
    /// <summary>
    /// Controller控制器的基类，封装通用的方法
    /// </summary>
    public class BaseController : Controller
    {
        /// <summary>
        /// Keys are the language codes SetLang accepts from the "lang" request header, and values
        /// are display names. The lookup uses the default comparer, so it is case-sensitive:
        /// "zh-CN" does not match the key "zh-cn".
        /// </summary>
        public Dictionary<string, string> supports_langs = new Dictionary<string, string>() { { "zh-cn", "中文(简体)" }, { "en", "English" }, { "zh-tw", "中文(繁體)" }
        , { "ja","日语にほんご"},{"ko","韩语한국어"}
        , { "th", "泰语ภาษาไทย" },{ "vi", "越南语Tiếng Việt" }
        , {"ar","阿拉伯语 Arabisht"},{"da",  "丹麦语 Danish"}, {"de" ,"德语 Deutsch" }, { "fr", "法语 Français" },{"id","印尼语 Indonesian" }
    , {"it","意大利语 Italiano"},{"pt","葡萄牙语 Português" },{"es","西班牙语 Español" },{"sv" ,"瑞典语 Svenska" },{"ru" ,"俄语 Русский" },{"km" ,"柬埔寨语 ភាសាខ្មែរ" },{ "ms",  "马来语 Bahasa Melayu" }
        };
        /// <summary>
        /// Used with Util.GetString to fetch localized text, as in Desc2Spec_.
        /// </summary>
        protected System.Resources.ResourceManager mRm = Resources.res.ResourceManager;
        private WebCacheWrapper _cache;
        protected EsWeb.Models.ConnInfo thisConn;
        /// <summary>
        /// Static, so entries outlive the request and are seen by all controllers until
        /// ClrVisitorCache runs. A key is a template or query id, that id plus "_fill", or "_" for
        /// the global visitor switch. Item1 is the allow flag, and Item2 is the linked user id,
        /// which is 0 for non-fill entries.
        /// </summary>
        protected static Dictionary<string, Tuple<bool, int>> visitorCache = new Dictionary<string, Tuple<bool, int>>();
        /// <summary>
        /// Hides the inherited Request with the _Request wrapper. It is assigned in Initialize, so
        /// it is null until OnActionExecuting has run.
        /// </summary>
        public _Request Request { get; set; }
        /// <summary>
        /// 缓存管理器
        /// </summary>
        protected UserCache Cache;
        protected WebCacheWrapper WebCache
        {
            // Fetched lazily from CacheHelper.WebCache on first use in each controller instance.
            get
            {
                if (_cache == null)
                {
                    _cache = CacheHelper.WebCache;
                }
                return _cache;
            }
        }

        protected ISession Session
        {
            get { return HttpContext.Session; }
        }
        /// <summary>
        /// Runs after the action. It persists the session to Redis when that is enabled, and
        /// refreshes the last activity time only for a logged-in user.
        /// </summary>
        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            base.OnActionExecuted(filterContext);
            if (App.UseRedis)
                Session.SaveToSes();
            if (IsLogin)
            {
                SessionState.UpdLastActTime(st);
            }
        }
        /// <summary>
        /// Falls back to the type's default value when no connection info exists. WorkDir and the
        /// login helpers below therefore depend on thisConn having been set by Initialize or the
        /// visitor path.
        /// </summary>
        protected CESTypeConnState st { get { return thisConn == null ? default(CESTypeConnState) : thisConn.m_stateForBradeTix; } }
        protected string WorkDir { get { return st.loginInfo.workDir; } }
        /// <summary>
        /// 未登陆之前做连接
        /// </summary>
        protected CESTypeConnState GetConnBeforeLogin(string host = "", int port = 0, string db = "")
        {
            // Reuses the process-wide StateManager.StaticConn. When its assigned flag is 0, the
            // static connection is initialized and then read again. A non-empty db overrides the
            // database on the returned state.
            var state = StateManager.StaticConn;
            if (state.assigned == 0)
            {
                StateManager.GetStaticConn();
                state = StateManager.StaticConn;
            }
            if (!string.IsNullOrEmpty(db))
            {
                state.db = db;
            }
            return state;
        }


        #region visitor
        protected string VisitorDB
        {
            get
            {
                // If the "__VisitorDB" cookie is present, its value is looked up as an application
                // in the "ESSystem" database, and that application's Db is used only when a record
                // with a nonzero AppId is found. Otherwise the "App/ESApp1" setting is returned.
                if (Request.GetCookie("__VisitorDB") != null)
                {
                    var appRepo = new ESApplicationRepo();
                    appRepo.Connect(GetConnBeforeLogin(), "ESSystem", "");
                    var esApp = appRepo.GetOne(Request.GetCookie("__VisitorDB"));
                    if (esApp != null && esApp.AppId != 0) return esApp.Db;
                }
                return Util.GetSetting("App", "ESApp1");
            }
        }
        protected void ClrVisitorCache()
        {
            // Drops every cached visitor decision, including the global "_" switch, so the next
            // request reads them from the repositories again.
            visitorCache.Clear();
        }
        /// <summary>
        /// 空：不允许访问
        /// </summary>
        /// <param name="rtIdOrQryId"></param>
        /// <param name="fill">默认对游客不进行填充remote数据，等具体方法请求开放权限再调用true填充</param>
        /// <returns></returns>
        protected bool VisitorAuth(string rtIdOrQryId, bool fill = false)
        {

            // Fill and non-fill lookups store different flags, so they are cached separately:
            // "R12" is used for fill false and "R12_fill" for fill true.
            string key = rtIdOrQryId + (fill ? "_fill" : "");
            if (!visitorCache.ContainsKey(key))
            {
                MbFuncInfoRepository _funcInfoRepo = new MbFuncInfoRepository();
                _funcInfoRepo.Connect(st);
                MbFuncInfo funcinfo = _funcInfoRepo.GetFuncInfoByLinkId(rtIdOrQryId, false);
                // An unknown id is denied without caching, so the repository is queried again on
                // the next call.
                if (funcinfo == null)
                    return false;
                // When no user is linked, the user whose key name is "WxUser" is used instead. If
                // that user is not found, LinkUserId stays 0.
                if (funcinfo.LinkUserId == 0)
                {
                    ESUserRepo userRepo = new ESUserRepo();
                    userRepo.Connect(st);
                    var user = userRepo.GetOne("WxUser", CESEnum_KeyName.KeyName, null, false, false, false, false, "");
                    if (user != null)
                    {
                        funcinfo.LinkUserId = user.Id;
                    }
                }
                // A non-fill entry stores the Visitor flag, while a fill entry stores IsOuterLink
                // together with the linked user id.
                if (!fill)
                    visitorCache.Add(key, Tuple.Create(funcinfo.Visitor, 0));
                if (fill)
                    visitorCache.Add(key, Tuple.Create(funcinfo.IsOuterLink, funcinfo.LinkUserId));
            }
            // When filling is allowed, the cached linked user id becomes the login user id on the
            // current connection, so the action runs as that user. thisConn must therefore be
            // non-null here.
            if (fill && visitorCache[key].Item1)
            {
                thisConn.m_stateForBradeTix.loginInfo.userId = visitorCache[key].Item2;
            }
            return visitorCache[key].Item1;
        }
        #endregion
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // Initialize runs first so that thisConn, Cache and Request exist before the base
            // filter logic and the visitor checks use them.
            Initialize(filterContext.HttpContext);

            base.OnActionExecuting(filterContext);
            // The visitor path applies only to requests that are not logged in and that target an
            // action carrying VisitorAttribute. Other requests reach the action without any change
            // here.
            if (!IsLogin)
            {
                if (filterContext.ActionDescriptor.EndpointMetadata.Any(a => a is VisitorAttribute))
                {
                    // Connection info from the session is reused when present. Otherwise a visitor
                    // connection bound to VisitorDB is built.
                    if (thisConn == null)
                    {
                        thisConn = new ConnInfo() { m_stateForBradeTix = InitVisitorSt() };
                        thisConn.localDBKey = Util.localDbKey(st);
                    }
                    bool mbOutLink = false;
                    string c;
                    // The "_" entry caches the global visitor switch from the MB settings. When no
                    // setting exists, nothing is cached and mbOutLink stays false, so the check
                    // below denies the request.
                    if (!visitorCache.ContainsKey("_"))
                    {
                        MbSettingRepository _settingRepo = new MbSettingRepository();
                        _settingRepo.Connect(st);
                        var setting = _settingRepo.GetMbSetting();
                        if (setting != null)
                        {
                            mbOutLink = setting.Visitor;
                            lock (visitorCache)
                            {
                                // This second check inside the lock stops Add from throwing on a
                                // duplicate key when two requests fill the entry at the same time.
                                if (!visitorCache.ContainsKey("_"))
                                    visitorCache.Add("_", Tuple.Create(mbOutLink, 0));
                            }
                        }
                    }
                    else
                    {
                        mbOutLink = visitorCache["_"].Item1;
                    }

                    c = ((ControllerActionDescriptor)filterContext.ActionDescriptor).ActionName;
                    // Access is denied unless the global switch is on. An action named "Valid",
                    // compared without regard to case, is exempt. Setting Result short-circuits
                    // the action with ret -2403 and code 403.
                    if (!mbOutLink && !c.Equals("Valid", StringComparison.CurrentCultureIgnoreCase))
                    {
                        filterContext.Result = new ApiResult { ret = -2403, code = 403, };
                    }


                    //以下用于获取忽略visitor权限的锚点相关功能
                    if (!string.IsNullOrEmpty(Request.Form["kk"]))
                    {
                        // A "kk" form value identifies the current form model. VisitorAuth with
                        // fill true is called only for its side effect of applying the template's
                        // linked user id, and this also runs when the 403 result has already been
                        // set.
                        var mbm = MbFormHelper._GetCurrentFm(Request.Form["kk"], HttpContext, Session, false);
                        if (mbm != null)
                        {
                            VisitorAuth(mbm.MbFormProp.RtId, true);
                        }
                    }
                }
            }
        }
        protected CESTypeConnState InitVisitorSt()
        {
            // The local database is initialized only when the state has no webLocalDBKey yet, and
            // the key is derived first so that InitLocalDB can use it.
            var st = GetConnBeforeLogin(db: VisitorDB);
            if (string.IsNullOrEmpty(st.webLocalDBKey))
            {
                st.webLocalDBKey = Util.localDbKey(st);
                Utility.ESWebCore.localDB.InitLocalDB(st);
            }
            return st;
        }
        protected void CloseConnBeforeLogin(CESTypeConnState st)
        {
        }
        protected void Initialize(HttpContext context)
        {
            // Connection info and the user cache are loaded once per controller instance. The
            // request wrapper and the culture are reset on every call.
            if (thisConn == null)
            {
                thisConn = this.Session.GetConnInfo();
                Cache = new UserCache(st.db, st.loginInfo.userId, st.loginInfo.sesId, WebCache);

                if (App.UseRedis)
                {
                    if (thisConn != null && !string.IsNullOrEmpty(st.webLocalDBKey))
                    {
                        string key = thisConn.localDBKey;
                    }
                }
            }
            Request = new _Request(base.Request);
            SetLang(context.Request.GetHeader("lang"), context.Request.Headers.AcceptLanguage.ToArray());
        }
        private void SetLang(string lang, string[] userLanguages)
        {
            // The culture is chosen in this order: the "lang" header if it is a supported code,
            // then the first usable Accept-Language entry, then the DefaultCulture setting, which
            // itself defaults to "zh-cn".
            var def_lang = Util.GetSetting("DefaultCulture", "zh-cn");

            if (!string.IsNullOrEmpty(lang) && supports_langs.ContainsKey(lang))
            {
                Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(lang);
                Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
                return;
            }
            if (userLanguages != null && userLanguages.Length > 0)
            {
                // Each header value can hold a comma list, so the values are flattened and taken
                // in header order, not by weight. For example, "en-GB;q=0.8" loses its quality
                // suffix, becomes en-GB and is mapped to en-us. "zh-HK" maps to zh-cn, "zh-TW" is
                // kept, and "fr-FR" is skipped. Names the runtime rejects throw and are skipped by
                // the catch.
                foreach (string userLang in userLanguages.SelectMany(s => s.Split(',')))
                {
                    try
                    {
                        var lang_str = Regex.Replace(userLang.Trim(), ";q=.*?$", "");
                        var lang_item = System.Globalization.CultureInfo.CreateSpecificCulture(lang_str);
                        if (lang_item.Name.StartsWith("en-"))
                            lang_item = System.Globalization.CultureInfo.CreateSpecificCulture("en-us");
                        else if (lang_item.Name.ToLower() != "zh-tw" && lang_item.Name.StartsWith("zh-"))
                            lang_item = System.Globalization.CultureInfo.CreateSpecificCulture("zh-cn");
                        else if (lang_item.Name.ToLower() != "zh-tw")
                            continue;
                        Thread.CurrentThread.CurrentCulture = lang_item;
                        Thread.CurrentThread.CurrentUICulture = lang_item;
                        return;
                    }
                    catch
                    {

                    }
                }
            }
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(def_lang);
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
        }
        /// <summary>
        /// Each call can reach the file system and the database through IsSesTerminated.
        /// </summary>
        public bool IsLogin { get { return thisConn != null &&
                 st.loginInfo.userId != 0
                 && !IsSesTerminated; } }
        public bool IsAdmin { get { return IsLogin && st.loginInfo.isAdmin; } }
        public bool IsAuthAdmin { get { return IsLogin && st.loginInfo.isAuthAdmin; } }
        public int UserId { get { return st.loginInfo.userId; } }
        public string UserName { get { return st.loginInfo.userName; } }
        public bool IsWps { get { return st.loginInfo.loginType == CESEnum_LoginType.login_mobiledevice; } }

        /// <summary>
        /// 有时任务中的我要提交登录出现权限不正常的问题
        /// </summary>
        internal bool IsSesTerminated
        {
            get
            {
                // The check runs only when the session work directory is missing. The operator is
                // then looked up by session id, and a user id of 0 or any exception clears the
                // ASP.NET session and reports the session as terminated. When the directory
                // exists, no database check is made.
                if (!System.IO.Directory.Exists(Util.SesWorkDir(st)))
                {
                    IDBAccessor _conn = DBHelper.CreateDba(st);
                    try
                    {
                        var dt = DBHelper.GetOperator(_conn, st.loginInfo.sesId);
                        if (dt.UserId == 0)
                        {
                            Session.Clear();
                            return true;
                        }
                    }
                    catch
                    {
                        Session.Clear();
                        return true;
                    }
                }
                return false;
            }
        }

        protected string MakeJWT(string jwtToken = "")
        {

            // Without a given token, a new one is created whose jti is the user id and whose ses
            // is the session id. Either token is returned and also sent in the "estoken" response
            // header.
            if (string.IsNullOrEmpty(jwtToken))
            {
                jwtToken = JwtHelper.CreateToken(new JwtUser { jti = st.loginInfo.userId, ses = st.loginInfo.sesId });
            }
            if (this.Response != null)
                this.Response.Headers.Add("estoken", jwtToken);
            return jwtToken;
        }
        internal bool HasAuth(string roles)
        {
            // The roles are a comma list. An empty list admits everyone, including anonymous
            // callers. Otherwise the caller must be logged in, and any single matching role grants
            // access: "Designer,LogAdmin" passes if either flag is set, and "EveryOne" passes any
            // logged-in user. Matching is case-sensitive, and unknown names are ignored.
            if (string.IsNullOrEmpty(roles))
                return true;
            if (!IsLogin)
                return false;
            foreach (var role in roles.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {

                if (role == "Admin" && st.loginInfo.isAdmin)
                    return true;
                if (role == "AuthAdmin" && st.loginInfo.isAuthAdmin)
                    return true;
                if (role == "DeptAdmin" && st.loginInfo.isDeptAdmin)
                    return true;
                if (role == "Designer" && st.loginInfo.isDesigner)
                    return true;
                if (role == "ProcessAdmin" && st.loginInfo.isProcessAdmin)
                    return true;
                if (role == "NoticeAdmin" && st.loginInfo.isNoticeAdmin)
                    return true;
                if (role == "LogAdmin" && st.loginInfo.isLogAdmin)
                    return true;
                if (role == "NfsAdmin" && st.loginInfo.isNfsAdmin)
                    return true;
                if (role == "DeptNfsAdmin" && st.loginInfo.isDeptNfsAdmin)
                    return true;
                if (role == "EveryOne")
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Writes the current connection info back into the session so that later requests see
        /// changes made to it.
        /// </summary>
        protected void SaveConn2Session() { Utility.Extensions.SetConnInfo(Session, thisConn); }
        protected CESType_AclRule AclRule
        {
            get
            {
                // The user cache is tried first. On a miss, the rule is read from the current
                // database. For a user with a userLinkId above 0, the design and read/write scope
                // settings are then overwritten with those from the "ESSystem" database.
                var rule = Cache.Get<CESType_AclRule>();
                if (rule == null)
                {

                    ESGlobalSafeRepo _GlobalSafeRepo = new ESGlobalSafeRepo();
                    _GlobalSafeRepo.Connect(st);
                    rule = _GlobalSafeRepo.GetAclRule();
                    if (st.loginInfo.userLinkId > 0)
                    {
                        _GlobalSafeRepo.Connect(st, "ESSystem");
                        var ruleSys = _GlobalSafeRepo.GetAclRule();
                        rule.DgnDeptSet = ruleSys.DgnDeptSet;
                        rule.DgnRoleSet = ruleSys.DgnRoleSet;
                        rule.DgnScope = ruleSys.DgnScope;
                        rule.ExcludeAdmin = ruleSys.ExcludeAdmin;
                        rule.RWDeptSet = ruleSys.RWDeptSet;
                        rule.RWHasDesignAuth = ruleSys.RWHasDesignAuth;
                        rule.RWRoleSet = ruleSys.RWRoleSet;
                        rule.RWScope = ruleSys.RWScope;
                    }

                    if (rule == null)
                        throw new Exception(_GlobalSafeRepo.ErrNumber + ":" + _GlobalSafeRepo.ErrDescription);
                }
                return rule;
            }
        }
        /// <summary>The data tables of a template with their fields; a failure is answered with the repository's error.</summary>
        protected ESRtTables GetRtTables(string rtId)
        {
            var repo = new ESRtTableRepo();
            repo.Connect(st);
            ESRtTables tabs = repo.GetAll(rtId);
            if (tabs == null)
            {
                throw new ApiException(repo.ErrNumber, repo.ErrDescription);
            }
            return tabs;
        }

        /// <summary>The tables of a template as this user sees them at workflow task tId (0: outside a task), rights and
        /// hidden fields applied (cESM.GetBenchTmpTable); a failure is answered with the error.</summary>
        protected ESRtTables GetTmpTables(string rtId, int tId = 0)
        {
            var tabs = new ESRtTables();
            var acl = new cUserTmpAcl();
            var esm = new cESM();
            esm.Connect(st);
            if (!esm.GetBenchTmpTable(ref tabs, ref acl, rtId, UserId, thisConn.m_oUserOption, tId, true, true))
            {
                throw new ApiException(esm.ErrNumber, esm.ErrDescription);
            }
            return tabs;
        }

        protected string GetHostUrl()
        {
            var url = Request.Url.ToString();
            return url.Substring(0, url.IndexOf("/api")).TrimEnd('/');
        }
        protected string Desc2Spec_(int linkType, string linkId, string desc, bool desc2Spec = false)
        {
            // Text without both '<' and '>' cannot contain placeholders, so it is returned
            // unchanged. When desc2Spec is true, display names are turned into internal codes, and
            // when it is false, codes are turned into names.
            if (!desc.Contains("<") || !desc.Contains(">")) return desc;
            string pc_sysvar = "", esdvar = "";
            cExpressionWrapper c = new cExpressionWrapper();
            c.GetSysVar(ref pc_sysvar, ref esdvar, true);
            // The two comma lists are parallel: entry i of the system variables corresponds to
            // entry i of the database variables.
            string[] sysvars = pc_sysvar.Split(',');
            string[] dbvars = esdvar.Split(',');
            string desc2, desc1;
            string treeName = Util.GetString(mRm, "R589", "系统变量");
            for (int i = 0; i < dbvars.Length; i++)
            {
                if (desc2Spec)
                {
                    desc2 = sysvars[i];
                    desc1 = dbvars[i];
                }
                else
                {
                    desc2 = dbvars[i];
                    desc1 = sysvars[i];
                }
                desc2 = "<" + desc2 + ">";
                desc1 = "<" + desc1 + ">";
                desc = desc.Replace(desc2, desc1);
            }
            // With linkType 0, linkId is a template id. Each field of the template's tables maps
            // between "<Table.Field>" and "<T{tableId}.F{fieldId}>", with the alias preferred over
            // the name. For example, table 3 named Orders with field 7 named Amount gives
            // "<Orders.Amount>" and "<T3.F7>".
            if (linkType == 0)//rtid
            {
                ESRtTableRepo _Repo = new ESRtTableRepo();
                _Repo.Connect(st);
                var f = new CESType_FilterRtTable();
                f.RtId = linkId;
                f.Style = 1;
                foreach (var item in _Repo.GetAll(f, true, false, false, false))
                {
                    foreach (var item1 in item.Fields)
                    {
                        if (desc2Spec)
                        {
                            desc2 = item.Name + "." + (string.IsNullOrEmpty(item1.Alias) ? item1.Name : item1.Alias);
                            desc1 = "T" + item.Id + ".F" + item1.Id;
                        }
                        else
                        {
                            desc2 = "T" + item.Id + ".F" + item1.Id;
                            desc1 = item.Name + "." + (string.IsNullOrEmpty(item1.Alias) ? item1.Name : item1.Alias);
                        }
                        desc2 = "<" + desc2 + ">";
                        desc1 = "<" + desc1 + ">";
                        desc = desc.Replace(desc2, desc1);
                    }
                }
            }
            else
            {
                // Any other linkType treats linkId as an integer query id, and int.Parse throws on
                // non-numeric text. The query's name is the prefix: "<QryName.FldName>" maps to
                // "<T{DtId}.F{FldId}>".
                ESQryRepo _Repo = new ESQryRepo();
                _Repo.Connect(thisConn.m_stateForBradeTix);
                var qry = _Repo.GetOne(int.Parse(linkId), true, st.loginInfo.userId);
                for (int i = 0; i < qry.FldCount(); i++)
                {
                    var f = qry.Fld(i);
                    if (desc2Spec)
                    {
                        desc2 = qry.Name + "." + f.FldName;
                        desc1 = "T" + f.DtId + ".F" + f.FldId;
                    }
                    else
                    {
                        desc2 = "T" + f.DtId + ".F" + f.FldId;
                        desc1 = qry.Name + "." + f.FldName;
                    }
                    desc2 = "<" + desc2 + ">";
                    desc1 = "<" + desc1 + ">";
                    desc = desc.Replace(desc2, desc1);
                }
            }
            return desc;
        }
    }
}
