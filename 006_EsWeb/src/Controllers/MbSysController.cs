/*
 * Gives administrators the settings screens for the mobile and messaging integrations. It keeps
 * one app record per integration for the logged-in ES app (st.loginInfo.appId), plus a list of Mp
 * accounts together with their auto-reply rules and menus. Saves of Wx, Ding and Fs app records
 * also write the shared WebUrl and IP settings and then call StateManager.Reload, so the cached
 * state picks up the change. Saving an Mp account refreshes only the Mp cache. CreateMenu and
 * CreateMpMenu turn the stored settings into menu JSON and push it through the StateManager
 * helpers. The global config methods read and write the same setting store.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ES.DataAccess;
using EsWeb.Models;
using EsWeb.Utility;

// MbSys 负责PC上的元数据设置
namespace EsWeb.Controllers
{
    [Auth("Admin")]
    public class MbSysController : iESWebBaseApiController
    {
        // 微信企业号
        public ApiResult GetWxApp()
        {
            // Every app record here is keyed by the current user's ES app id; the second lookup
            // argument 0 selects the Wx type.
            int userAppId = st.loginInfo.appId;
            var app = new WxAppRepository(st).GetOneByAppId(userAppId, 0);
            // When no record exists, a fresh object is used, so the client sees Id 0 and empty
            // fields instead of an error.
            if (app == null || app.Id == 0) { app = new WxApp_(); app.EncodingAESKey = Pubfunc.RandomString(43); app.Token = Pubfunc.RandomString(10); }
            return Api(new { app.Id, app.CorpId, app.AgentId, app.Secret, app.Url, app.ScanLogin, WebUrl = Util.GetSetting("WebUrl", ""), ip = Util.GetSetting("IP", "") });
        }

        public ApiResult SaveWxApp(string corpId, int agentId, string secret, string domain, string ip, string url, bool scanLogin)
        {
            int userAppId = st.loginInfo.appId;
            WxAppRepository repo = new WxAppRepository(st);
            WxApp_ app = repo.GetOneByAppId(userAppId, 0);
            // An absent record is replaced with a new object, which makes this an insert;
            // otherwise the existing row is overwritten field by field.
            if (app == null || app.Id == 0) { app = new WxApp_(); }
            app.CorpId = corpId;
            app.AgentId = agentId;
            app.Secret = secret;
            app.RedirectDomain = domain;
            app.Url = url;
            app.UpdTime = DateTime.Now;
            // The name is derived from the database, so db "erp" gives "erp_WxApp".
            app.WxAppName = st.db + "_WxApp";
            app.AppId = userAppId;
            app.CustomMenu = 0;
            app.AppType = 0;
            app.ScanLogin = scanLogin;
            
            // A failed save returns -1 with "number:description" before any setting is written, so
            // WebUrl and IP change only after the record is stored.
            if (!repo.Save2DB(app)) { return Api(-1, repo.ErrNumber + ":" + repo.ErrDescription); }
            Util.WriteSetting(new Dictionary<string, string>() { { "WebUrl", domain }, { "IP", ip } });
            // 重置状态
            StateManager.Reload();
            return Api(app);
        }
        

        public ApiResult DelWxApp()
        {
            int userAppId = st.loginInfo.appId;
            WxAppRepository repo = new WxAppRepository(st);
            WxApp_ app = repo.GetOneByAppId(userAppId, 0);
            // Deleting when nothing is stored counts as success.
            if (app == null || app.Id == 0) { return Api(); }
            if (!repo.Delete(app.Id)) { return Api(-1, repo.ErrNumber + ":" + repo.ErrDescription); }
            return Api();
        }

        // 创建微信菜单
        public ApiResult CreateMenu(int agentId, string url)
        {
            string webUrl = url.Substring(0, url.IndexOf("/WxLink/", StringComparison.InvariantCultureIgnoreCase) + 1);

            WxMenu menu = new WxMenu(agentId, webUrl, thisConn.m_stateForBradeTix.loginInfo.appId);
            var menuJson = menu.ToJson();
            StateManager.log.log("create menu,url=" + menuJson);
            var err = "";
            // No helper for the agent ends the call with -1 and the message filled in by
            // GetWxHelper.
            var helper = StateManager.GetWxHelper(agentId, ref err);
            if (helper == null) { return Api(-1, err); }
            helper.CreateMenu(agentId, menuJson);
            // The helper's error becomes the controller's error, and a non-zero number is echoed
            // before the reply.
            m_err = helper.ErrInfo;
            if (helper.ErrInfo.ErrNumber != 0)
            {
                EchoError(helper.ErrInfo.ErrNumber, helper.ErrInfo.ErrDescription);
            }
            return Api();

        }

        #region 微信小程序
        public ApiResult GetWxMiniApp()
        {
            object res = new { WebUrl = Util.GetSetting("WebUrl", ""), ip = Util.GetSetting("IP", "") };
            int userAppId = st.loginInfo.appId;
            var repo = new WxAppRepository(st);
            // Two type-1 records are told apart by agent id (cstMpAgentId and cstMiniAgentId).
            // Each one found adds its own pair of keys to the settings object, and a missing one
            // simply leaves its keys out.
            var item = repo.GetOneByAppId(userAppId, 1, cstMpAgentId); // 小程序
            if (item != null) { res = Util.Mixin(res, new { mpCorpId = item.CorpId, mpSecret = item.Secret }); }
            item = repo.GetOneByAppId(userAppId, 1, cstMiniAgentId); // 小游戏
            if (item != null) { res = Util.Mixin(res, new { corpId = item.CorpId, secret = item.Secret }); }
            return Api(res);
        }

        public ApiResult SaveWxMiniApp(string mpCorpId, string mpSecret, string corpId, string secret)
        {
            int userAppId = st.loginInfo.appId;
            WxAppRepository repo = new WxAppRepository(st);
            // The two records are saved one after the other. If the first save fails, the second
            // is never tried; if the second fails, the first is already stored and Reload is
            // skipped.
            WxApp_ app = repo.GetOneByAppId(userAppId, 1, cstMpAgentId); // 小程序
            if (app == null || app.Id == 0) { app = new WxApp_(); }
            app.AgentId = cstMpAgentId;
            app.CorpId = mpCorpId;
            app.Secret = mpSecret;
            app.WxAppName = st.db + "_WxMpApp";
            app.AppId = userAppId;
            app.AppType = 1;
            if (!repo.Save2DB(app)) { return Api(-1, repo.ErrNumber + ":" + repo.ErrDescription); }

            app = repo.GetOneByAppId(userAppId, 1, cstMiniAgentId); // 小程序
            if (app == null || app.Id == 0) { app = new WxApp_(); }
            app.AgentId = cstMiniAgentId;
            app.CorpId = corpId;
            app.Secret = secret;
            app.WxAppName = st.db + "_WxMiniApp";
            app.AppId = userAppId;
            app.AppType = 1;
            if (!repo.Save2DB(app)) { return Api(-1, repo.ErrNumber + ":" + repo.ErrDescription); }

            // 重置状态
            StateManager.Reload();
            return Api();
        }

        public ApiResult DelWxMiniApp()
        {
            int userAppId = st.loginInfo.appId;
            WxAppRepository repo = new WxAppRepository(st);
            WxApp_ app = repo.GetOneByAppId(userAppId, 1, cstMpAgentId); // 小程序
            // Each record is deleted only if present, and the first failed delete stops the call.
            if (app != null && app.Id != 0 && !repo.Delete(app.Id)) { return Api(-1, repo.ErrNumber + ":" + repo.ErrDescription); }

            app = repo.GetOneByAppId(userAppId, 1, cstMiniAgentId); // 小程序
            if (app != null && app.Id != 0 && !repo.Delete(app.Id)) { return Api(-1, repo.ErrNumber + ":" + repo.ErrDescription); }

            return Api();
        }
        #endregion

        public ApiResult GetDingApp()
        {
            int userAppId = st.loginInfo.appId;
            // Only one Ding record exists per ES app, so the lookup takes no type or agent
            // argument.
            var app = new DingAppRepository(st).GetOneByAppId(userAppId);
            if (app == null || app.Id == 0) { app = new DingApp_(); }
            return Api(new { app.Id, app.CorpId, app.AgentId,app.AppKey, app.Secret, app.Token, app.Url, app.ScanLogin, WebUrl = Util.GetSetting("WebUrl", ""), ip = Util.GetSetting("IP", "") });
        }

        public ApiResult SaveDingApp(string corpId,long agentId, string appKey,string appSecret, string domain, string ip, string url, bool scanLogin)
        {
            int userAppId = st.loginInfo.appId;
            DingAppRepository repo = new DingAppRepository(st);
            DingApp_ app = repo.GetOneByAppId(userAppId);
            if (app == null || app.Id == 0) { app = new DingApp_(); }
            app.CorpId = corpId;
            app.AgentId = agentId;
            app.AppKey= appKey;
            app.Secret = appSecret;
            app.DingAppName = st.db + "_DingApp";
            app.AppId = userAppId;
            app.CustomMenu = 0;
            app.Url = url;
            app.ScanLogin = scanLogin;

            // Follows the same order as SaveWxApp: the record is saved first, then the shared
            // WebUrl and IP settings are written, and the state is reloaded last.
            if (!repo.Save2DB(app)) { return Api(-1, repo.ErrNumber + ":" + repo.ErrDescription); }
            Util.WriteSetting(new Dictionary<string, string>() { { "WebUrl", domain }, { "IP", ip } });
            // 重置状态
            StateManager.Reload();
            return Api(app);
        }


        public ApiResult DelDingApp()
        {
            int userAppId = st.loginInfo.appId;
            DingAppRepository repo = new DingAppRepository(st);
            var app = repo.GetOneByAppId(userAppId);
            if (app == null || app.Id == 0) { return Api(); }
            // Unlike the Wx repository, this Delete takes the record itself rather than its id.
            if (!repo.Delete(app)) { return Api(-1, repo.ErrNumber + ":" + repo.ErrDescription); }
            return Api();
        }




        // 飞书
        public ApiResult GetFsApp()
        {
            int userAppId = st.loginInfo.appId;
            var app = new FsAppRepository(st).GetOneByAppId(userAppId);
            if (app == null || app.Id == 0) { app = new FsApp_(); }
            // The Fs app id and secret are returned together with the shared WebUrl and IP
            // settings, and an empty object stands in when none is stored.
            return Api(new { app.Id, app.FsAppId, app.FsAppSecret, app.Url, app.ScanLogin, WebUrl = Util.GetSetting("WebUrl", ""), ip = Util.GetSetting("IP", "") });
        }

        public ApiResult SaveFsApp(string fsAppId, string fsAppSecret, string domain, string ip, string url, bool scanLogin = false)
        {
            int userAppId = st.loginInfo.appId;
            FsAppRepository repo = new FsAppRepository(st);
            FsApp_ app = repo.GetOneByAppId(userAppId);
            if (app == null || app.Id == 0) { app = new FsApp_(); }
            app.FsAppId = fsAppId;
            app.FsAppSecret = fsAppSecret;
            app.FsAppName = st.db + "_FsApp";
            app.AppId = userAppId;
            app.Url = url;
            app.ScanLogin = scanLogin;

            // Follows the same save, write settings, reload order as the other app types.
            if (!repo.Save2DB(app)) { return Api(-1, repo.ErrNumber + ":" + repo.ErrDescription); }
            Util.WriteSetting(new Dictionary<string, string>() { { "WebUrl", domain }, { "IP", ip } });
            // 重置状态
            StateManager.Reload();
            return Api(app);
        }

        public ApiResult DelFsApp()
        {
            int userAppId = st.loginInfo.appId;
            FsAppRepository repo = new FsAppRepository(st);
            FsApp_ app = repo.GetOneByAppId(userAppId);
            if (app == null || app.Id == 0) { return Api(); }
            if (!repo.Delete(app)) { return Api(-1, repo.ErrNumber + ":" + repo.ErrDescription); }
            return Api();
        }



        // 微信公众号
        public ApiResult GetMpList()
        {
            int userAppId = st.loginInfo.appId;
            List<WxMp> mps = new WxMpRepository(st).GetAll(userAppId);
            // Only the id and name of each Mp account go to the list.
            return Api(new { mps = mps.Select(t => new { t.Id, t.Name }) });
        }

        public ApiResult GetMpApp(int id)
        {
            var conn = this.st;
            WxMp app = new WxMpRepository(conn).GetOne(id);
            // An account owned by another ES app returns an empty reply, so its fields are never
            // exposed.
            if (app != null && app.Id != 0 && app.EsAppId != st.loginInfo.appId) { return Api(); }
            if (app == null || app.Id == 0) { app = new WxMp(); }
            if (app.Id == 0)
            { // 新建时，随机设个43位 encodingaeskey
                app.EsAppId = st.loginInfo.appId;
                // A new account gets a random 43-character key and a 10-character token, which are
                // generated only when the key is still empty.
                if (string.IsNullOrEmpty(app.EncodingAESKey)) { app.EncodingAESKey = Pubfunc.RandomString(43); app.Token = Pubfunc.RandomString(10); }
            }
            return Api(Util.Mixin(app, new { WebUrl = Util.GetSetting("WebUrl", ""), ip = Util.GetSetting("IP", "") }));
        }

        public ApiResult SaveMpApp(int id, int mpType, string name, string wxAccount, string wxAppId, string wxAppSecret, string token, string encodingAESKey, string url)
        {
            WxMpRepository repo = new WxMpRepository(st);
            WxMp app = repo.GetOne(id);
            // The same ownership check applies to saving; a new account is stamped with the
            // current ES app id.
            if (app != null && app.Id != 0 && app.EsAppId != st.loginInfo.appId) { return Api(); }
            if (app == null || app.Id == 0) { app = new WxMp() { EsAppId = st.loginInfo.appId }; }
            app.MpType = mpType;
            app.Name = name;
            app.WxAccount = wxAccount;
            app.WxAppId = wxAppId;
            app.WxAppSecret = wxAppSecret;
            app.Token = token;
            app.EncodingAESKey = encodingAESKey;
            app.Url = url;
            if (!repo.Save(app)) { return Api(-1, repo.ErrNumber + ":" + repo.ErrDescription); }
            // Only the Mp cache is reloaded here, not the full state.
            StateManager.LoadWxMps();
            return Api(app);
        }

        public ApiResult DelMpApp(int id)
        {
            WxMpRepository repo = new WxMpRepository(st);
            var app = repo.GetOne(id);
            // GetOne's result is used directly, so deletion relies on the id matching an existing
            // account.
            if (app.EsAppId != st.loginInfo.appId) { return Api(); }

            if (!repo.Delete(id)) { return Api(-1, repo.ErrNumber + ":" + repo.ErrDescription); }
            return Api(app);
        }


        #region 公众号-自动规则
        public ApiResult GetMpReplyList(int mpId)
        {
            List<WxMpReply> items = new WxMpReplyRepository(st).GetAll(mpId);
            // An item is read-only when others may not update it and the current user is not its
            // creator.
            return Api(new { items = items.Select(it => new { it.Id, it.Name, it.RuleKey, readOnly = !it.OtherCanUpd && st.loginInfo.userId != it.CreUId }) });
        }

        public ApiResult GetMpReplyItem(int id)
        {
            WxMpReply it = new WxMpReplyRepository(st).GetOne(id);
            return Api(new
            {
                it.Id,
                it.Name,
                it.RuleKey,
                it.InputParams,
                it.ReplyContent,
                it.Dts,
                it.Filter,
                it.Fills,
                it.OtherCanUpd,
                it.TopN,
                readOnly = !it.OtherCanUpd && st.loginInfo.userId != it.CreUId && id != 0
            });
        }
        public ApiResult SaveMpReplyItem(int id, int mpId, string name, string ruleKey, string inputParams, string replyContent, string dts, string filter, bool otherCanUpd, int topN, List<WxMpReplyFill> fills)
        {
            WxMpReplyRepository repo = new WxMpReplyRepository(st);
            // Id 0 creates a new rule; any other id loads the stored one, which only its creator
            // may change unless OtherCanUpd is set.
            WxMpReply it = id == 0 ? new WxMpReply() : repo.GetOne(id);
            if (it.Id != 0 && !it.OtherCanUpd && st.loginInfo.userId != it.CreUId) { return Api(); }
            it.WxMpId = mpId;
            it.Name = name;
            it.RuleKey = ruleKey;
            it.InputParams = inputParams;
            it.ReplyContent = replyContent;
            it.Dts = dts;
            it.Filter = filter;
            it.OtherCanUpd = otherCanUpd;
            it.TopN = topN;
            // Fills are replaced as a whole: the old list is emptied, and a null or empty fills
            // argument leaves the rule with none.
            it.Fills.Clear();
            if (fills != null && fills.Count > 0) { it.Fills.AddRange(fills); }
            // 保存
            if (!repo.Save(it)) { EchoError(repo); }
            return Api(it);
        }
        public ApiResult TestMpReplyItem(WxMpReply it, string input)
        {
            // A rule without fills returns its ReplyContent unchanged and skips the repository.
            if (it.Fills.Count == 0) { return Api(new { input, output = it.ReplyContent }); }
            WxMpReplyRepository repo = new WxMpReplyRepository(st);
            // MakeSpec_ prepares the unsaved rule so that Execute can run its fills against the
            // given input.
            if (!repo.MakeSpec_(it)) { EchoError(repo); }
            var output = repo.Execute(it, input);
            return Api(new { input, output });
        }
        public ApiResult DelMpReplyItem(int id)
        {
            WxMpReplyRepository repo = new WxMpReplyRepository(st);
            WxMpReply it = repo.GetOne(id);
            // Precedence groups this as null OR (not shared AND not the creator); either case
            // returns an empty reply without deleting.
            if (it == null || !it.OtherCanUpd && st.loginInfo.userId != it.CreUId) { return Api(); }
            if (!repo.Delete(id)) { EchoError(repo); }
            return Api();
        }
        public ApiResult GetDBTables()
        {
            ESDBTableRepo repo = new ESDBTableRepo();
            repo.Connect(st);
            // Lists the tables the current user may use in the query designer, reduced to id,
            // names and schema.
            ESDBTables tbs = repo.GetAllForDesigner_Qry(st.loginInfo.userId);
            if (tbs == null) { EchoError(repo); }
            return Api(tbs.Select(t => new { t.Id, t.Name, t.RealName, t.Schem }));
        }
#endregion

#region 公众号菜单
        public ApiResult GetMpMenuList(int mpId)
        {
            List<WxMpMenu> items = new WxMpMenuRepository(st).GetAll(mpId);
            return Api(new { items = items.Select(it => new { it.Id, it.Name, it.OrderNo, it.SuperId }) });
        }

        public ApiResult GetMpMenuItem(int id)
        {
            WxMpMenu it = new WxMpMenuRepository(st).GetOne(id);
            return Api(it);
        }
        public ApiResult SaveMpMenuItem(int id, int wxMpId, int superId, string name, int menuType, int linkObjId, string linkObjName, string linkUrl)
        {
            WxMpMenuRepository repo = new WxMpMenuRepository(st);
            // A new menu sits at level 1 under the root (superId 0) and at level 2 otherwise. It
            // goes after its siblings: two existing top-level menus make the new one OrderNo 3. An
            // existing menu keeps its parent, level and order.
            var m = id == 0 ? new WxMpMenu()
            {
                WxMpId = wxMpId,
                SuperId = superId,
                Level = superId == 0 ? 1 : 2,
                OrderNo = repo.GetAll(wxMpId).Count(t => t.SuperId == superId) + 1
            } : repo.GetOne(id);
            m.Name = name;
            m.LinkObjId = linkObjId;
            m.LinkObjName = linkObjName;
            m.LinkUrl = linkUrl;
            m.MenuType = (CESEnum_MpMenuType)menuType;
            if (!repo.Save(m))
            { EchoError(repo); }
            return Api(m);
        }

        public ApiResult DelMpMenuItem(int id)
        {
            WxMpMenuRepository repo = new WxMpMenuRepository(st);
            if (!repo.Delete(id)) { EchoError(repo); }
            return Api();
        }
  
        public ApiResult UpdMpMenuOrds(int mpId, List<int> ids)
        {
            WxMpMenuRepository repo = new WxMpMenuRepository(st);
            var menus = repo.GetAll(mpId);
            // The position in ids becomes the order, starting at 1. Ids not found among this
            // account's menus are skipped, and each change is saved separately.
            for (int i = 0; i < ids.Count; i++)
            {
                var m = menus.Find(t => t.Id == ids[i]);
                if (m != null)
                {
                    m.OrderNo = i + 1;
                    if (!repo.Save(m)) { EchoError(repo); }
                }
            }
            return Api();
        }
        #endregion

        #region 推送公众号菜单
        // 创建公众号菜单
        public ApiResult CreateMpMenu(int mpId)
        {
            StateManager.log.log("CreateMpMenu():Begin");
            WxMp mp = new WxMpRepository(st).GetOne(mpId);
            var webUrl = mp.Url.Substring(0, mp.Url.IndexOf("/MpWxlink/", StringComparison.CurrentCultureIgnoreCase));
            List<WxMpMenu> items = new WxMpMenuRepository(st).GetAll(mpId);
            StateManager.log.log("CreateMpMenu(): List.Count=" + items.Count().ToString());
            foreach (var menu in items)
            {
                if (menu.MenuType == CESEnum_MpMenuType.Qry || menu.MenuType == CESEnum_MpMenuType.Form)
                {
                    menu.LinkUrl = $"{webUrl}/WxApp/{(menu.MenuType == CESEnum_MpMenuType.Form ? "OpenTmp" : "DoQry")}?wx={mp.WxAccount}&id={menu.LinkObjId}";
                }
            }
            var list = new List<object>();
            // Top-level menus are taken in OrderNo. One with children becomes a group of view
            // buttons in the order GetAll returned them; one without children becomes a view
            // button with key "V" plus its id.
            foreach (var it in items.Where(t => t.SuperId == 0).OrderBy(t => t.OrderNo))
            {
                if (items.Exists(s => s.SuperId == it.Id))
                {
                    list.Add(new { name = it.Name, sub_button = items.Where(s => s.SuperId == it.Id).Select(s => new { type = "view", name = s.Name, url = s.LinkUrl }) });
                }
                else
                {
                    list.Add(new { type = "view", name = it.Name, key = "V" + it.Id.ToString(), url = it.LinkUrl });
                }
            }
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(new { button = list });
            StateManager.log.log("CreateMpMenu():Menu json: " + json);
            var ans = StateManager.GetWxMpCaller(mp.WxAccount).CreateMenu(json);
            // Success is judged by finding "errcode":0 in the raw reply text; any other reply is
            // returned to the client as the message.
            bool ok = ans.Contains("\"errcode\":0");
            return Api(new { ans = ok?0:-1, msg = ok ? "OK" : ans });
        }
#endregion

#region 环境设置
        public ApiResult GetGlobalConfig(string app)
        {
            return Api(new
            {
                App = Util.GetSetting("App", ""),
                Host = Util.GetSetting("Host", ""),
                IP = Util.GetSetting("IP", ""),
                WebUrl = Util.GetSetting("WebUrl", ""),
                Port = ConvertHelper.ToInt32(Util.GetSetting("Port", "")),
                proxyServer = Util.GetSetting("ProxyServer", ""),
                proxyPort = Util.GetSetting("ProxyPort", ""),
                proxyUser = Util.GetSetting("ProxyUser", ""),
                proxyPwd = Util.GetSetting("ProxyPwd", ""),
                proxyDomain = Util.GetSetting("ProxyDomain", "")
            });
        }

        public ApiResult SaveGlobalConfig(string domain = null, string ip = null, string proxyServer=null, string proxyPort=null, string proxyUser=null,
            string proxyPwd =null, string proxyDomain=null)
        {
            var config = new Dictionary<string, string>();
            // Only parameters that were passed are written, so omitted ones keep their stored
            // values while an empty string overwrites them. When none are passed, nothing is
            // written.
            if (domain != null) config.Add("WebUrl", domain);
            if (ip != null) config.Add("IP", ip);
            if (proxyServer != null) config.Add("ProxyServer", proxyServer);
            if (proxyPort != null) config.Add("ProxyPort", proxyPort);
            if (proxyUser != null) config.Add("ProxyUser", proxyUser);
            if (proxyPwd != null) config.Add("ProxyPwd", proxyPwd);
            if (proxyDomain != null) config.Add("ProxyDomain", proxyDomain);
            if (config.Count > 0)
                Util.WriteSetting(config);

            return Api();
        }
#endregion

    }

}
