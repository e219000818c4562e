/*
 * Keeps process-wide state in static members. The static constructor runs _Init, which opens a
 * shared connection with GetStaticConn and then loads, through that connection, the Wx, Ding and
 * Fs app lists, the auth list, the WxMp accounts and the Web API app-key map; the connection must
 * exist before any of those loads. Helper and caller objects for each app are built on first
 * request and cached in dictionaries keyed by an id joined with a secret, so later calls reuse
 * them. Form state lives in the caller's session, and CheckLoginType classifies a user-agent
 * string. The same file has an ID-card result model and a helper that signs and posts ID-card OCR
 * requests to the Tencent Cloud API, saving the returned portrait to disk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using System.IO;

using CLDBCommon;

using VeltaTra;
using EsWeb.Utility;

namespace EsWeb.Models
{
    /// <summary>
    /// Static, so every request in the process shares one connection, one set of app lists and one
    /// set of helper caches; only the form methods work on per-user data, through the session they
    /// are given.
    /// </summary>
    static class StateManager
    {
        /// <summary>
        /// GetStaticConn reassigns this field, so StaticConn returns a different value after each
        /// Reload.
        /// </summary>
        private static CESTypeConnState m_oStaticConn = new CESTypeConnState();                      //通用静态连接
        private static Dictionary<string, CESTypeConnState> m_hConns = new Dictionary<string, CESTypeConnState>();

        private static Dictionary<string, MbForm> m_hForms = new Dictionary<string, MbForm>();

        private static ESServerInfo m_oServerInfo = new ESServerInfo();

        public static ESServerInfo ServerInfo { get { return m_oServerInfo; } set { m_oServerInfo = value; } }

        public static CESTypeConnState StaticConn { get { return m_oStaticConn; } }

        //System
        public static Log log = new Log();        
        /// <summary>
        /// Filled by GetWxHelper(int) and keyed by CorpId + Secret; entries are never removed here.
        /// </summary>
        private static Dictionary<string, IWxHelper> m_hWxHelpers = new Dictionary<string, IWxHelper>();
        /// <summary>
        /// Keyed by agent id and loaded from the static connection by _Init and GetWxDingApp.
        /// </summary>
        private static WxApps m_oWxApps = new WxApps();
        public static WxApps AllWxApps { get { return m_oWxApps; } }
        /// <summary>
        /// Set to true only when the Wx, auth, Ding and Fs lists have all loaded without throwing
        /// in _Init. Nothing here sets it back to false, so after a failed Reload it still shows
        /// the earlier success.
        /// </summary>
        public static bool AppsReady = false;

        /// <summary>
        /// Filled by GetDingHelper(long) and keyed by CorpId + Secret.
        /// </summary>
        private static Dictionary<string, IDingHelper> m_hDingHelpers = new Dictionary<string, IDingHelper>();
        private static DingApps m_oDingApps = new DingApps();
        public static DingApps AllDingApps { get { return m_oDingApps; } }

        /// <summary>
        /// Filled by GetFsHelperByAppId and keyed by Fs app id + secret.
        /// </summary>
        private static Dictionary<string, IFsHelper> m_hFsHelpers = new Dictionary<string, IFsHelper>();
        private static FsApps m_oFsApps = new FsApps();
        public static FsApps AllFsApps { get { return m_oFsApps; } }

        /// <summary>
        /// The WxMp callers and helpers are keyed by WxAppId + WxAppSecret, and the WxMp accounts
        /// by WxAccount.
        /// </summary>
        private static Dictionary<string, WxApiCaller> m_hWxMpCallers = new Dictionary<string, WxApiCaller>();
        private static Dictionary<string, WxHelper> m_hWxMpHelpers = new Dictionary<string, WxHelper>();
        private static Dictionary<string, WxMp> m_hWxMps = new Dictionary<string, WxMp>();

        /// <summary>
        /// Maps each Web API app key to the Db name of the application that owns it;
        /// LoadWebApiAppKeys replaces the whole map.
        /// </summary>
        public static Dictionary<string, string> m_hWebApiAppKeys = new Dictionary<string, string>();        

        private static string m_sWxAppRoot = string.Empty;
        /// <summary>
        /// Lets callers test for a configured root before reading WxAppRoot, because the getter
        /// throws when the root is empty.
        /// </summary>
        public static bool WxAppRootSet
        {
            get
            {                
                return !string.IsNullOrEmpty(m_sWxAppRoot);
            }
        }
        public static string WxAppRoot { 
            get {
                if (string.IsNullOrEmpty(m_sWxAppRoot))
                {
                    throw new Exception("缺少初始化设置,请管理员先在设置页面设置 '本网站的域名或者外网IP地址'. ");
                }                
                return m_sWxAppRoot;
            }
            set {                
                if (string.IsNullOrEmpty(value)) return;
                m_sWxAppRoot = value;                
                if (!m_sWxAppRoot.EndsWith("/")) 
                    m_sWxAppRoot += "/";

                if (!m_sWxAppRoot.ToLower().StartsWith("http"))
                {
                    m_sWxAppRoot = "http://" + m_sWxAppRoot;
                }
            } 
        }

        /// <summary>
        /// _Init replaces this list on each run, so a reference taken before a Reload keeps the
        /// older list.
        /// </summary>
        private static List<AuthInfo> m_listAuth = new List<AuthInfo>();
        public static List<AuthInfo> AuthList {  get { return m_listAuth; } }

        /// <summary>
        /// Exceptions are logged here instead of being thrown, because an exception escaping a
        /// static constructor would leave the whole type unusable for the rest of the process.
        /// </summary>
        static StateManager()
        {          
            try
            {
                _Init();
            }
            catch (System.Exception eX)
            {
                _writeErrLog(eX.Message);
            }
        }
        internal static string GetStaticFolder()
        {
            return Util.GetChartPath("static");
        }
        static void _writeErrLog(string ErrMsg)
        {
            log.log(ErrMsg);
        }
        /// <summary>
        /// Order matters here. The connection is created first, each list connects to it before
        /// loading, and AppsReady is set only after the three app lists and the auth list load. An
        /// exception at any step is logged and skips every step after it, including LoadWxMps and
        /// LoadWebApiAppKeys.
        /// </summary>
        private static void _Init()
        {
            try
            {
                StateManager.GetStaticConn();

                m_oWxApps.Connect(m_oStaticConn);
                m_oWxApps.GetAll();

                AuthConfig authConfig = new AuthConfig();
                m_listAuth = authConfig.GetAll();
                
                m_oDingApps.Connect(m_oStaticConn);
                m_oDingApps.GetAll();

                m_oFsApps.Connect(m_oStaticConn);
                m_oFsApps.GetAll();

                AppsReady = true;

                LoadWxMps();

                LoadWebApiAppKeys();
            }
            catch (System.Exception eX)
            {
                _writeErrLog(eX.Message);
            }
        }
        /// <summary>
        /// Builds a new map. It reads the application list from the ESSystem database, then for
        /// each application points the connection at that application's Db, reads its Web API
        /// settings and adds every non-empty AppKey with that Db. The first application to claim a
        /// key keeps it, and later duplicates are ignored.
        /// </summary>
        public static void LoadWebApiAppKeys()
        {
            try
            {
                m_hWebApiAppKeys = new Dictionary<string, string>();

                var repo = new ESApplicationRepo();
                CESTypeConnState cloned = m_oStaticConn;
                cloned.db = "ESSystem";
                repo.Connect(cloned);
                var apps = repo.GetAll();
                // A null application list is logged and leaves the map empty, because the map was
                // already replaced above.
                if (apps == null)
                {
                    _writeErrLog("Error in LoadWebApiAppKeys Get Apps:" + repo.ErrDescription);
                    return;
                }

                var webApiRepo = new ESWebApiSettingRepo();                
                string key = "";
                foreach (var app in apps)
                {
                    try
                    {
                        cloned.db = app.Db;
                        webApiRepo.Connect(cloned);
                        var apikeys = webApiRepo.GetList(true);
                        foreach (var k in apikeys)
                        {
                            key = k.AppKey;
                            if (string.IsNullOrEmpty(key)) continue;
                            if (!m_hWebApiAppKeys.ContainsKey(key))
                            {
                                m_hWebApiAppKeys.Add(key, app.Db);
                            }
                        }
                    }
                    catch (System.Exception eX)
                    {
                        _writeErrLog("Error in LoadWebApiAppKeys Get AppKey:" + eX.Message);
                        continue;
                    }
                }
                
            }
            catch (System.Exception eX)
            {
                _writeErrLog(eX.Message);                
            }            
        }

        /// <summary>
        /// Returns "" for an empty key or an unknown key. A miss triggers a full LoadWebApiAppKeys
        /// before the second lookup, so each unknown key costs one pass over all applications on
        /// every call.
        /// </summary>
        public static string GetWebApiDB(string appKey)
        {
            if (string.IsNullOrEmpty(appKey))
                return "";
            if (!m_hWebApiAppKeys.ContainsKey(appKey))
            {
                LoadWebApiAppKeys();
            }
            if (!m_hWebApiAppKeys.ContainsKey(appKey))
                return "";
            return m_hWebApiAppKeys[appKey];
        }
        /// <summary>
        /// Adds accounts or overwrites them by WxAccount. Accounts that no longer come back from
        /// the repository stay in the map, since nothing removes them.
        /// </summary>
        public static void LoadWxMps()
        {
            WxMpRepository repo = new WxMpRepository(m_oStaticConn);
            foreach (var wxMp in repo.GetAll(-1))
            {
                if (!m_hWxMps.ContainsKey(wxMp.WxAccount))
                {
                    m_hWxMps.Add(wxMp.WxAccount, wxMp);
                }
                else
                {
                    m_hWxMps[wxMp.WxAccount] = wxMp;
                }
            }
        }
        /// <summary>
        /// Returns null instead of throwing for an unknown account.
        /// </summary>
        public static WxMp GetWxMp(string wxAccount)
        {              
            if (!m_hWxMps.ContainsKey(wxAccount))               
            {
                return null;
            }
            return m_hWxMps[wxAccount];
        }
        /// <summary>
        /// Scans the loaded accounts for one whose WxAppId matches and returns null when none does.
        /// </summary>
        public static WxMp GetWxMpById(string wxAppId)
        {
            return m_hWxMps.Values.Where(t => t.WxAppId == wxAppId).FirstOrDefault();
        }
        /// <summary>
        /// Logs and returns null for an unknown account. The cache key joins WxAppId and
        /// WxAppSecret, so accounts with the same id and secret share one helper, and a changed
        /// secret creates a new helper while the old one stays cached. The check and the add run
        /// under a lock on the cache, so concurrent first calls create only one helper.
        /// </summary>
        public static WxHelper GetWxMpHelper(string wxAccount)
        {
            if (!m_hWxMps.ContainsKey(wxAccount))
            {
                string errMsg = string.Format("Error in GetWxHelper:  不存在微信应用{0}", wxAccount);
                log.log(errMsg);
                return null;
            }
            WxMp app = m_hWxMps[wxAccount];
            string key = app.WxAppId + app.WxAppSecret;
            lock (m_hWxMpHelpers)
            if (m_hWxMpHelpers.ContainsKey(key))
            {
                return m_hWxMpHelpers[key];
            }
            else
            {
                WxHelper helper = new WxHelper();
                helper.InitMp(app.WxAppId, app.WxAppSecret);
                m_hWxMpHelpers.Add(key, helper);
                return helper;
            }
        }
        /// <summary>
        /// Works like GetWxMpHelper, but the caller is also built from Token and EncodingAESKey.
        /// These are not part of the key, so after a Token change with the same id and secret the
        /// cached caller with the old Token is still returned.
        /// </summary>
        public static WxApiCaller GetWxMpCaller(string wxAccount)
        {
            if (!m_hWxMps.ContainsKey(wxAccount))
            {
                string errMsg = string.Format("Error in GetWxHelper: 不存在微信应用{0}", wxAccount);            
                log.log(errMsg);
                return null;
            }
            WxMp app = m_hWxMps[wxAccount];
            string key = app.WxAppId + app.WxAppSecret;
            lock (m_hWxMpCallers)
            if (m_hWxMpCallers.ContainsKey(key))
            {
                return m_hWxMpCallers[key];
            }
            else
            {
                WxApiCaller helper = new WxApiCaller(app.WxAppId, app.WxAppSecret, app.Token, app.EncodingAESKey);
                m_hWxMpCallers.Add(key, helper);
                return helper;
            }
        }

        /// <summary>
        /// Reloads the Ding list and then the Wx list. It does not touch AppsReady or the helper
        /// caches, so helpers already built keep the settings they were created with.
        /// </summary>
        public static void GetWxDingApp()
        {
            m_oDingApps.Connect(m_oStaticConn);
            m_oDingApps.GetAll();

            m_oWxApps.Connect(m_oStaticConn);
            m_oWxApps.GetAll();
        }
        /// <summary>
        /// Reloads only the Fs list; cached Fs helpers are kept.
        /// </summary>
        public static void GetFsApp()
        {
            m_oFsApps.Connect(m_oStaticConn);
            m_oFsApps.GetAll();
        }
        /// <summary>
        /// Runs _Init again, which also closes and replaces the static connection; the helper
        /// caches are not cleared.
        /// </summary>
        public static void Reload()
        {
            _Init();
        }        
        /// <summary>
        /// If a connection was already assigned, it is closed and removed through DBHelper before a
        /// new one is opened. The host, port and db come from a new ESServerInfo, not from the
        /// ServerInfo property. The login fields are then set to fixed values, and isWeb is set to
        /// true.
        /// </summary>
        public static void GetStaticConn()
        {  
            ESServerInfo info = new ESServerInfo();
            if (m_oStaticConn.assigned != CESTypeAssigned.enNo)
            {
                DBHelper.CloseConnBeforeLogin(m_oStaticConn);
                DBHelper.RemoveDba(m_oStaticConn);                
            }

            m_oStaticConn = DBHelper.GetConnBeforeLogin(info.Host, info.Port, info.Db, "");            
            m_oStaticConn.loginInfo.sesId = "a00000";
            m_oStaticConn.loginInfo.appNo = 2;
            m_oStaticConn.loginInfo.loginType = CESEnum_LoginType.enPCLogin;
            m_oStaticConn.isWeb = true;
        }        

        /// <summary>
        /// With appId 0 this returns the shared collection itself, so changes a caller makes to it
        /// affect global state. Otherwise it builds a new collection keyed by AgentId from the apps
        /// with that AppId. Agents 9999999 and 9999998 are left out unless isMiniPro is true.
        /// </summary>
        public static WxApps WxAppsInApp(int appId = 0, bool isMiniPro = false)
        {
            if (appId == 0)
            {
                return m_oWxApps;
            }
            var es = null as IEnumerable<WxApp>;
            if (isMiniPro)
            {
                es = m_oWxApps.Where<WxApp>(x => x.AppId == appId);
            }
            else
            {
                es = m_oWxApps.Where<WxApp>(x => x.AppId == appId && x.AgentId != 9999999 && x.AgentId != 9999998);
            }
            WxApps wxApps = new WxApps();
            foreach (var app in es)
            {
                wxApps.Add(app.AgentId, app);
            }
            return wxApps;
        }

        /// <summary>
        /// Returns "" when no apps are loaded. Otherwise it returns the CorpId of the app with this
        /// agent id, or the first app's CorpId when that agent is unknown.
        /// </summary>
        internal static string GetCorpIdFromAgentId(int agentId)
        {
            if (m_oWxApps.Count == 0) return "";
            if (!m_oWxApps.ContainsKey(agentId))
                return m_oWxApps.FirstItem().CorpId;
            return m_oWxApps[agentId].CorpId;
        }

        /// <summary>
        /// Maps the db name to an agent id through the Wx list and delegates to the int overload.
        /// </summary>
        public static IWxHelper GetWxHelper(string db, ref string errMsg)
        {            
            return GetWxHelper(m_oWxApps.GetAgentId(db), ref errMsg);            
        }
        /// <summary>
        /// The cache key is CorpId + Secret and does not include the agent id. Two agents that
        /// share a corp and a secret therefore get one helper, initialised with the agent id of
        /// whichever asked first. A new helper gets two Init calls: first with both secrets and the
        /// agent id, then with Token, EncodingAESKey and CorpId.
        /// </summary>
        public static IWxHelper GetWxHelper(int agentId, ref string errMsg)
        {
            //corpId + secret 合起来作为唯一标识
            if (!m_oWxApps.ContainsKey(agentId))
            {
                errMsg = string.Format("Error in GetWxHelper: 不存在微信应用{0}", agentId);
                log.log(errMsg);
                return null;
            }
            WxApp app = m_oWxApps[agentId];
            string corpId = app.CorpId;
            string secret = app.Secret;
            string adminSecret = app.AdminSecret;

            string[] secrets = new string[] { secret, adminSecret };
            string key = corpId + secret;            
            if (m_hWxHelpers.ContainsKey(key))
            {
                return m_hWxHelpers[key];
            }
            else
            {
                WxHelper helper = new WxHelper();
                helper.Init(corpId, secrets, agentId);
                helper.Init(app.Token, app.EncodingAESKey, corpId);
                m_hWxHelpers.Add(key, helper);
                return helper;
            }
        }

        /// <summary>
        /// Same rule as WxAppsInApp: 0 returns the shared collection, and any other value returns a
        /// new filtered collection keyed by AgentId, with no agents excluded.
        /// </summary>
        public static DingApps DingAppsInApp(int appId = 0)
        {
            if (appId == 0)
            {
                return m_oDingApps;
            }
            var es = m_oDingApps.Where<DingApp>(x => x.AppId == appId);            
            DingApps dingApps = new DingApps();
            foreach (var app in es)
            {
                dingApps.Add(app.AgentId, app);
            }
            return dingApps;
        }
        public static IDingHelper GetDingHelper(string db, ref string errMsg)
        {
            return GetDingHelper(m_oDingApps.GetAgentId(db), ref errMsg);
        }
        /// <summary>
        /// Logs and returns null for an unknown agent. Otherwise it returns a helper cached by
        /// CorpId + Secret and creates one on first use with the corp id, secret, agent id and
        /// AppKey.
        /// </summary>
        public static IDingHelper GetDingHelper(long agentId, ref string errMsg)
        {            
            if (!m_oDingApps.ContainsKey(agentId))
            {
                errMsg = string.Format("Error in GetDingHelper: 不存在钉钉应用{0}", agentId);
                log.log(errMsg);
                return null;
            }
            DingApp app = m_oDingApps[agentId];
            string corpId = app.CorpId;
            string secret = app.Secret;
            string appKey = app.AppKey;            
            string key = corpId + secret;
            if (m_hDingHelpers.ContainsKey(key))
            {
                return m_hDingHelpers[key];
            }
            else
            {
                DingHelper helper = new DingHelper();
                helper.Init(corpId, secret, agentId, appKey);
                m_hDingHelpers.Add(key, helper);
                return helper;
            }
        }



        /// <summary>
        /// Same rule as the other InApp methods, but the new collection is keyed by FsAppId.
        /// </summary>
        public static FsApps FsAppsInApp(int appId = 0)
        {
            if (appId == 0)
            {
                return m_oFsApps;
            }
            var es = m_oFsApps.Where<FsApp>(x => x.AppId == appId);
            FsApps fsApps = new FsApps();
            foreach (var app in es)
            {
                fsApps.Add(app.FsAppId, app);
            }
            return fsApps;
        }
        /// <summary>
        /// Maps the db name to an Fs app id and delegates to GetFsHelperByAppId.
        /// </summary>
        public static IFsHelper GetFsHelper(string db, ref string errMsg)
        {
            return GetFsHelperByAppId(m_oFsApps.GetFsAppId(db), ref errMsg);
        }
        /// <summary>
        /// Logs and returns null for an unknown Fs app id. Otherwise it returns a helper cached by
        /// id + secret, creating it on first use.
        /// </summary>
        public static IFsHelper GetFsHelperByAppId(string fsAppId, ref string errMsg)
        {
            if (!m_oFsApps.ContainsKey(fsAppId))
            {
                errMsg = string.Format("Error in GetFsHelper: 不存在飞书应用{0}", fsAppId);
                log.log(errMsg);
                return null;
            }
            FsApp app = m_oFsApps[fsAppId];            
            string secret = app.FsAppSecret;            
            string key = fsAppId + secret;
            if (m_hFsHelpers.ContainsKey(key))
            {
                return m_hFsHelpers[key];
            }
            else
            {
                FsHelper helper = new FsHelper();
                helper.Init(fsAppId, secret);
                m_hFsHelpers.Add(key, helper);
                return helper;
            }
        }

        /// <summary>
        /// Stores only the form's sesData in the session's form map, under MbFormProp.kk, and
        /// overwrites any earlier entry with that key. The MbForm object itself is not kept.
        /// Errors, such as a null map from the session, are logged and not thrown.
        /// </summary>
        public static void AddForm(MbForm fm, ISession ses)
        {
            try
            {
                var mbForms = ses.GetMbForms();
                if (mbForms.ContainsKey(fm.MbFormProp.kk))
                {
                    mbForms[fm.MbFormProp.kk] = fm.sesData;
                }
                else
                {
                    mbForms.Add(fm.MbFormProp.kk, fm.sesData);
                }                
            }
            catch (Exception eX)
            {
                _writeErrLog("AddForm()" + eX.Message);
            }
        }

        /// <summary>
        /// Errors are logged and not thrown, so callers cannot tell whether the removal happened.
        /// </summary>
        public static void RemoveForm(string kk, ISession ses)
        {
            try
            {
                var mbForms = ses.GetMbForms();                
                mbForms.Remove(kk);                
            }
            catch (Exception eX)
            {
                _writeErrLog("RemoveForm() " + eX.Message);
            }
        }

        /// <summary>
        /// Rebuilds an MbForm from the stored session data and the session's case book for kk. It
        /// returns null when the session has no map, when kk is absent, or when rebuilding throws;
        /// the last case is logged.
        /// </summary>
        public static MbForm Forms(string kk, ISession ses)
        {
            try
            {
                var mbForms = ses.GetMbForms();
                if (mbForms == null)
                {
                    return null;
                }
                if (mbForms.ContainsKey(kk))
                {
                    var caseBook = ses.GetCaseBook(kk);
                    return MbForm.LoadSesData(mbForms[kk], caseBook);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception eX)
            {
                _writeErrLog("Forms() " + eX.Message);
                return null;
            }
        }
        /// <summary>
        /// Clears every stored form for this session; a null map is skipped.
        /// </summary>
        public static void RemoveAllForms(ISession ses)
        {
            try
            {
                var mbForms = ses.GetMbForms();
                if (mbForms != null)
                {
                    mbForms.Clear();
                }
            }
            catch (Exception eX)
            {
                _writeErrLog("RemoveAllForms() " + eX.Message);
            }
        }

        /// <summary>
        /// Holds the flags found in one user-agent string together with the login type chosen from
        /// them.
        /// </summary>
        internal struct TLoginFrom
        {
            public CESEnum_LoginType iLoginType;
            public bool bFromAndroid;
            public bool bFromIOS;
            public bool bFromPc;
            public bool bFromWX;
            public bool bFromWXmini;
            public bool bFromDing;
            public bool bFromFs;
        }
        /// <summary>
        /// A null or empty agent is treated as "", so every flag is false and the type falls back
        /// to enWXLogin. The flags are independent, case-sensitive substring tests, so several can
        /// be true at once. The type is chosen by precedence: Wx or Ding first, then Android, iOS,
        /// Fs, and finally the enWXLogin default. For example, an agent containing "iPhone",
        /// "MicroMessenger" and "miniProgram" sets bFromIOS and bFromWXmini and gets
        /// enWXMiniProgram.
        /// </summary>
        internal static TLoginFrom CheckLoginType(string pUserAgent)
        {
            CESEnum_LoginType iLoginType = CESEnum_LoginType.enWXLogin;
            string ua = "";
            
            if (!string.IsNullOrEmpty(pUserAgent))
            {
                ua = pUserAgent;
            }

            bool bFromPc = ua.Contains("Windows");            
            bool bFromAndroid = ua.Contains("ESAppAndroid");            
            bool bFromIOS = ua.Contains("iPhone") || ua.Contains("iPad");            
            bool bFromWX = ua.Contains("MicroMessenger");
            bool bFromWXmini = bFromWX && ua.Contains("miniProgram");
            // Ding is flagged only when "Windows" is absent, so a desktop agent containing
            // "DingTalk" falls through to the later checks.
            bool bFromDing = !bFromPc && (ua.Contains("DingTalk"));
            bool bFromFs = ua.Contains("Feishu") || ua.Contains("Lark");
            
            if (bFromWX||bFromDing)
            {
                // A Ding agent also gets enWXLogin here; no separate Ding type is chosen.
                iLoginType = CESEnum_LoginType.enWXLogin;
                if (bFromWXmini)
                {
                    iLoginType = CESEnum_LoginType.enWXMiniProgram;
                }
            }
            else
            if (bFromAndroid)
            {
                iLoginType = CESEnum_LoginType.enAppAndroidLogin;
            }
            else
            if (bFromIOS)
            {
                iLoginType = CESEnum_LoginType.enAppIOSLogin;
            }
            else if(bFromFs)
            {
                // Reached only when the agent is not Wx, Ding, Android or iOS. An iPhone agent
                // containing "Feishu" therefore gets enAppIOSLogin while bFromFs stays true.
                iLoginType = CESEnum_LoginType.enFSLogin;
            }
            else
            {
                iLoginType = CESEnum_LoginType.enWXLogin;
            }            
            return new TLoginFrom() {
                iLoginType = iLoginType,
                bFromAndroid = bFromAndroid,
                bFromIOS = bFromIOS,
                bFromPc = bFromPc,
                bFromWX = bFromWX,
                bFromWXmini = bFromWXmini,
                bFromDing = bFromDing,
                bFromFs = bFromFs
            };
        }

    }



    /// <summary>
    /// Result of TXSDK_IDCardOCR. The text fields are copied from the OCR response. The photo
    /// fields are filled only when the portrait was saved. WarnInfos holds either the built warning
    /// text or the service's error message, and Error holds an exception message.
    /// </summary>
    public class IdCardInfo
    {
        /// <summary>
        /// 姓名,相应字段的识别结果。只输出识别到置信度较高的字段
        /// </summary>
        public string Name{ get; set; }

        /// <summary>
        /// 性别
        /// </summary>
        public string Sex{ get; set; }

        /// <summary>
        /// 民族
        /// </summary>
        public string Nation{ get; set; }

        /// <summary>
        /// 地址
        /// </summary>
        public string Address{ get; set; }

        /// <summary>
        /// 发证机关
        /// </summary>
        public string Authority{ get; set; }

        /// <summary>
        /// 出生日期
        /// </summary>
        public string Birth{ get; set; }

        /// <summary>
        /// Local file path of the saved portrait JPEG.
        /// </summary>
        public string PhotoPath { get; set; }


        /// <summary>
        /// Built as UrlDomain + "chart/" + the file name, so UrlDomain needs its own trailing
        /// slash.
        /// </summary>
        public string PhotoUrl { get; set; }

        /// <summary>
        /// Random number that also forms the file name stem, with ".jpg" appended.
        /// </summary>
        public string PhotoNo { get; set; }
          

        /// <summary>
        /// 身份证号码
        /// </summary>
        public string IdNum{ get; set; }

        /// <summary>
        /// 有效期
        /// </summary>
        public string ValidDate{ get; set; }


        /// <summary>
        /// 告警相关信息，包括复印件告警，翻拍告警，change_ps等。
        /// 可能存在多个告警同时返回。
        /// </summary>
        public string WarnInfos{ get; set; }

        public string Error { get; set; }
    }


    /// <summary>
    /// Holds one id/key pair and signs each request with the TC3-HMAC-SHA256 scheme built in
    /// IDCardPost.
    /// </summary>
    public class TencentCloudHelper: ESBaseObj
    {
        public override CLDBCommon.DBMSTypes DBMSType2 { get; set; }

        private string SecretId = "";
        private string SecretKey = "";

        /// <summary>
        /// Used both in the signed canonical headers and as the request ContentType; the two must
        /// stay identical or the signature will not match.
        /// </summary>
        private string CT_JSON = "application/json; charset=utf-8";
        private UTF8Encoding m_Encoding = new UTF8Encoding();

        public TencentCloudHelper(string secretId, string secretKey, string ap = "ap-beijing")
        {
            this.SecretId = secretId;
            this.SecretKey = secretKey;
        }

        /// <summary>
        /// Encodes the image at imgPath as base64 and posts it with the card side, which defaults
        /// to FRONT and is upper-cased, then parses the Response object. When AdvancedInfo is
        /// present, its Portrait is saved as a JPEG under a random name and its warnings are kept.
        /// Otherwise the Error.Message goes into WarnInfos and the other fields stay empty.
        /// Exceptions go to m_err and Error, and the input file is deleted in finally on every
        /// path.
        /// </summary>
        public IdCardInfo TXSDK_IDCardOCR(string imgPath, string FrontOrBack, string UrlDomain)
        {
            IdCardInfo info = new IdCardInfo();
            try
            {
                string base64 = ImageToBase64(imgPath);
                string apRes = IDCardPost("ap-beijing", base64, string.IsNullOrEmpty(FrontOrBack) ? "FRONT" : FrontOrBack.ToUpperInvariant());
                var resJson = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(apRes);

                var content = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(resJson["Response"].ToString());

                string err = "";
                if (content["AdvancedInfo"] != null)
                {
                    var tempInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(content["AdvancedInfo"].ToString());
                    string imgNo = Pubfunc.RandomNo();
                    string imgFile = imgNo + ".jpg";
                    string netImgPath = Util.GetChartPath(imgFile);
                    bool suc = Base64ToImage(tempInfo["Portrait"].ToString(), netImgPath);
                    if (suc)
                    {
                        info.PhotoUrl = UrlDomain + "chart/" + imgFile;
                        info.PhotoPath = netImgPath;
                        info.PhotoNo = imgNo;
                    }                        
                    // WarnInfos is serialized JSON, so an empty array reads as "[]" and produces
                    // no warning text below.
                    err = tempInfo["WarnInfos"].ToString();
                }
                else //error
                {
                    var tempInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(content["Error"].ToString());
                    info.WarnInfos = tempInfo["Message"].ToString();
                    return info;
                }

                string wi = "";
                // Only the first code found among 9102, 9103 and 9106 is reported, with the
                // message paired with it; any other non-empty list is appended as raw text. For
                // example, a list containing both 9103 and 9106 reports only the message for 9103.
                if (err != "[]")
                {
                    wi = "身份证录入发现潜在隐患，报错如下：";
                    if (err.Contains("9102"))
                        wi += "该证件为复印件";
                    else if (err.Contains("9103"))
                        wi += "该证件为翻拍照片";
                    else if (err.Contains("9106"))
                        wi += "该证件经过图片处理程序修改";
                    else
                        wi += err;
                }

                // A field missing from the response makes ToString throw on null, which sends the
                // whole call to the catch block, even though the portrait may already have been
                // saved.
                info.Name = content["Name"].ToString();
                info.Sex = content["Sex"].ToString();
                info.Nation = content["Nation"].ToString();
                info.Address = content["Address"].ToString();
                info.IdNum = content["IdNum"].ToString();
                info.ValidDate = content["ValidDate"].ToString();
                info.Birth = content["Birth"].ToString();
                info.Authority = content["Authority"].ToString();
                info.WarnInfos = wi;                
            }
            catch (Exception eX)
            {
                m_err.SetError(-1, "Error in TXSDK_IDCardOCR(): "+eX.Message);
                info.Error = eX.Message;
            }
            finally
            {
                System.IO.File.Delete(imgPath);
            }
            return info;
        }

        /// <summary>
        /// Decodes the file into a Bitmap and re-encodes it in a format picked from the extension:
        /// png, jpg or jpeg, bmp, gif, and JPEG for anything else. It returns the bytes as base64,
        /// or null on any failure, such as a missing or unreadable file.
        /// </summary>
        public static string ImageToBase64(string fileFullName)
        {
            try
            {
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(fileFullName))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        #region 文件格式
                        // Takes the text after the last '.' in lower case; "a.PNG" gives "png".
                        // With no '.', LastIndexOf returns -1 and the whole name is used, which
                        // matches nothing and falls back to JPEG.
                        var fileExtension = fileFullName.Substring(fileFullName.LastIndexOf('.') + 1, fileFullName.Length - fileFullName.LastIndexOf('.') - 1).ToLower();

                        System.Drawing.Imaging.ImageFormat imgformat = System.Drawing.Imaging.ImageFormat.Jpeg;

                        imgformat = fileExtension == "png"
                            ? System.Drawing.Imaging.ImageFormat.Png
                            : fileExtension == "jpg" || fileExtension == "jpeg"
                                ? System.Drawing.Imaging.ImageFormat.Jpeg
                                : fileExtension == "bmp" ? System.Drawing.Imaging.ImageFormat.Bmp :
                                fileExtension == "gif" ? System.Drawing.Imaging.ImageFormat.Gif : System.Drawing.Imaging.ImageFormat.Jpeg;
                        #endregion
                        bmp.Save(ms, imgformat);
                        var arr = new byte[ms.Length];
                        ms.Position = 0;
                        ms.Read(arr, 0, (int)ms.Length);
                        ms.Close();
                        bmp.Dispose();
                        return Convert.ToBase64String(arr);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Always writes JPEG whatever the source format was, and returns false instead of throwing
        /// on bad base64 or a failed write.
        /// </summary>
        public static bool Base64ToImage(string strbase64, string imgPath)
        {
            try
            {
                MemoryStream ms = new MemoryStream(Convert.FromBase64String(strbase64));
                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(ms);
                bmp.Save(imgPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                ms.Close();
                bmp.Dispose();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// HMAC-SHA256 over the UTF-8 bytes of msg; the result is raw bytes so it can serve as the
        /// key for the next step in the chain.
        /// </summary>
        private byte[] hmac256(byte[] key, string msg)
        {            
            var data = m_Encoding.GetBytes(msg);
            using (System.Security.Cryptography.HMACSHA256 mac = new System.Security.Cryptography.HMACSHA256(key))
            {
                return mac.ComputeHash(data);
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lower-case hex characters without dashes,
        /// the form the signing steps require.
        /// </summary>
        private string sha256Hex(string s)
        {
            var md = new System.Security.Cryptography.SHA256Managed();

            var b = m_Encoding.GetBytes(s);            
            var hashbytes = md.ComputeHash(b);
            md.Clear();

            return BitConverter.ToString(hashbytes).ToLower().Replace("-", "");
        }

        /// <summary>
        /// Signs in four steps: the canonical request, the string to sign, the signing key, and
        /// then the Authorization header. The payload hash is taken from the exact sendData string
        /// that is later written to the body, so the two must not diverge. The response text is
        /// returned as-is, and HTTP error statuses throw from GetResponse.
        /// </summary>
        public string IDCardPost(string ap, string imgBase64, string cardSide = "FRONT")
        {
            // The 1970 epoch converted to local time, so subtracting it from local DateTime.Now
            // gives Unix seconds. In UTC+8 both values are shifted by eight hours, and the shift
            // cancels out.
            DateTime start = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));

            string service = "ocr";
            string host = "ocr." + "tencentcloudapi" + ".com";
            string region = ap;
            string action = "IDCardOCR";
            string version = "2018-11-19";
            string algorithm = "TC3-HMAC-SHA256";            
            long timestamp = Convert.ToInt64((DateTime.Now - start).TotalSeconds);            
            // The credential scope uses the UTC date of the timestamp. For example, 07:00 local
            // time in UTC+8 signs with the previous day's date.
            string date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(timestamp).ToString("yyyy-MM-dd");

            // ************* 步骤 1：拼接规范请求串 *************
            string httpRequestMethod = "POST";
            string canonicalUri = "/";
            string canonicalQueryString = "";
            string canonicalHeaders = "content-type:" + CT_JSON + "\nhost:" + host + "\n";
            string signedHeaders = "content-type;host";

            // Config is serialized separately and sent as a JSON string inside the body. It turns
            // on quality control and the copy, mockup and reshoot warnings that the warning-code
            // check above reads.
            var sendData = Newtonsoft.Json.JsonConvert.SerializeObject(new { CardSide = cardSide, Config = Newtonsoft.Json.JsonConvert.SerializeObject(new { quality_control = true, copy_warn = true, warn_mockup = true, warn_reshoot = true }), ImageBase64 = imgBase64 });

            string hashedRequestPayload = sha256Hex(sendData);
            string canonicalRequest = httpRequestMethod + "\n"
                + canonicalUri + "\n"
                + canonicalQueryString + "\n"
                + canonicalHeaders + "\n"
                + signedHeaders + "\n"
                + hashedRequestPayload;
            Console.Write(canonicalRequest);
            StateManager.log.log("\r\n canonicalRequest: "+canonicalRequest);

            // ************* 步骤 2：拼接待签名字符串 *************
            string credentialScope = date + "/" + service + "/" + "tc3_request";
            string hashedCanonicalRequest = sha256Hex(canonicalRequest);
            string stringToSign = algorithm + "\n"
                + timestamp + "\n"
                + credentialScope + "\n"
                + hashedCanonicalRequest;
            Console.Write(stringToSign);
            StateManager.log.log("\r\n stringToSign: " + stringToSign);

            // ************* 步骤 3：计算签名 *************
            byte[] secretDate = hmac256(m_Encoding.GetBytes("TC3" + SecretKey), date);
            byte[] secretService = hmac256(secretDate, service);
            byte[] secretSigning = hmac256(secretService, "tc3_request");
            var s1 = hmac256(secretSigning, stringToSign);
            string signature = BitConverter.ToString(s1).ToLower().Replace("-", "");

            // ************* 步骤 4：拼接 Authorization *************
            string authorization = algorithm + " "
                + "Credential=" + SecretId + "/" + credentialScope + ", "
                + "SignedHeaders=" + signedHeaders + ", "
                + "Signature=" + signature;

            string strRes = "";
            // The URL host and the Host header must equal the host in canonicalHeaders, since that
            // value is part of what was signed.
            HttpWebRequest http_request = (HttpWebRequest)WebRequest.Create("https://ocr.tencentcloudapi.com/");
            http_request.Method = "POST";            
            http_request.ContentType = CT_JSON;
            http_request.Host = host;
            http_request.Headers.Add("Authorization", authorization);            
            http_request.Headers.Add("X-TC-Action", action);
            http_request.Headers.Add("X-TC-Timestamp", timestamp.ToString());            
            http_request.Headers.Add("X-TC-Version", version);            
            http_request.Headers.Add("X-TC-Region", region);
            // 数据编码
            byte[] bodydata = System.Text.Encoding.UTF8.GetBytes(sendData);            
            // ContentLength is set from the UTF-8 byte count of the body, not its character count.
            http_request.ContentLength = bodydata.Length;
            using (Stream input = http_request.GetRequestStream())
            {
                input.Write(bodydata, 0, bodydata.Length);
                input.Close();
            }

            using (HttpWebResponse http_response = (HttpWebResponse)http_request.GetResponse())
            {
                Stream strea = http_response.GetResponseStream();

                using (StreamReader sr = new StreamReader(strea, Encoding.UTF8))
                    strRes = sr.ReadToEnd();
                return strRes;
            }
        }

    }

}
