using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using EsWeb.Utility;
using System.Linq;
using System.Net;
using System.Web;

namespace EsWeb.Controllers
{
    [AllowAnonymous]
    public class DingLinkController : iESWebBaseApiController
    {
        public const string URL = "https://oapi.dingtalk.com/";

        /// <summary>
        /// agentId is the key into AllDingApps, so the default 0 only works if an app is registered
        /// under 0. wiId is passed through unchanged as jumpWiId.
        /// </summary>
        public ActionResult Index(long agentId = 0, string wiId = "")
        {
            var apps = Models.StateManager.AllDingApps;
            // A null map means no DingTalk apps are loaded, and a missing key means this agentId
            // is unknown. Both cases end on the error page instead of throwing on the indexer
            // below.
            if (apps == null)
            {
                return Redirect("~/iesweb/error.html?msg=未设置钉钉应用。");
            }

            if (!apps.ContainsKey(agentId))
            {
                return Redirect("~/iesweb/error.html?msg=未找到当前钉钉应用。");
            }

            var app = apps[agentId];
            var helper = new Models.DingHelper();
            helper.Init(app.CorpId, app.Secret, agentId,app.AppKey);

            var url = Models.StateManager.WxAppRoot;

            return Redirect("~/iesweb/dinglink/link.html?appRoot=" + url + "&jumpWiId=" + wiId + "&agentId=" + agentId.ToString() + "&corpId=" + app.CorpId);
        }

        public ActionResult DoWi(long agentId, string wiId)
        {
            var apps = Models.StateManager.AllDingApps;
            if (apps == null)
            {
                return Redirect("~/iesweb/error.html?msg=未设置钉钉应用。");
            }
            if (!apps.ContainsKey(agentId))
            {
                return Redirect("~/iesweb/error.html?msg=未找到当前钉钉应用。");
            }

            var app = apps[agentId];
            var helper = new Models.DingHelper();
            helper.Init(app.CorpId, app.Secret, agentId,app.AppKey);

            var url = Models.StateManager.WxAppRoot;
            // This assignment is the only difference from Index: wiId is also stored on the app
            // entry's JumpWiId.
            app.JumpWiId = wiId;
            return Redirect("~/iesweb/dinglink/link.html?appRoot=" + url + "&jumpWiId=" + wiId + "&agentId=" + agentId.ToString() + "&corpId=" + app.CorpId);
        }

        public ActionResult Login(long agentId, string code, string wiId = "")
        {
            var uid = _GetUid(agentId,code ?? "");

            // The OAuth redirect happens only when there is no cookie and no code. Once DingTalk
            // returns with a code, this branch is skipped.
            if (uid=="" && string.IsNullOrEmpty(code))
            {
                return Redirect(_OAuthUrl());
            }

            string targ = "";
            var jwtToken = "";
            // jwtToken is passed by ref, so when the old session is still valid its token is the
            // one appended to the redirect below.
            if (_CheckSessionVallid(ref jwtToken, agentId.ToString()))
            {
                Models.StateManager.log.log(String.Format("{0} 进入 m/main, 上次登录还有效", uid));
                targ = "~/iesweb/m.html#/desk";
            }
            else
            {
                Models.StateManager.log.log(String.Format("{0} 进入 m/main, 上次登录失效了，自动登录，然后转去主界面", uid));
                var errmsg = "";
                ES.ESUser user = null;
                if (!_Login(ref jwtToken,ref user, agentId, uid, out errmsg))
                {
                    Models.StateManager.log.log("Error in DingLink.Login: " + errmsg);
                    // If sign-in fails, the flow falls back to the mobile index API with agentId,
                    // uid and from=2 so the login can be completed there.
                    return Redirect(Models.WebUtility.GetAppRoot(Request) + "api/mb/index/?agentId=" + agentId + "&uid=" + uid + "&from=2");
                }
                // The user's MbFirstPage option picks the landing page, but only on a fresh
                // sign-in. A reused session always lands on the desk.
                if (user.Options.MbFirstPage==CESEnum_MbFirstPage.Todo)
                {
                    targ = "~/iesweb/m.html#/todo";
                }
                else
                {
                    targ = "~/iesweb/m.html#/desk";
                }
            }

            if (wiId.ToLower().StartsWith("wi"))
            {
                var form = new Utility.MbFormList("", thisConn);
                var doWi = form.DoWi(wiId, 2);
                if (form.ErrNumber != 0)
                {
                    return Redirect("~/iesweb/error.html?msg=" + System.Web.HttpUtility.UrlEncode(form.ErrDescription) + "&ret=todo");
                }

                targ = "~/iesweb/m.html#/form-fill?rtId=" + doWi.rtId + "&rcId=" + doWi.rcId + "&op=1&wiId=" + doWi.wiId + "&canUntreadWi=" + doWi.canUntreadWi + "&source=2";
            }

            // The token is appended after the hash route. For example, "#/desk" has no "?", so it
            // becomes "#/desk?estoken=…", while the form-fill route already has a query and gets
            // "&estoken=…".
            targ = targ + (targ.Contains("?") ? "&" : "?") + "estoken=" + jwtToken;
            return this.Redirect(targ);

        }

        /// <summary>
        /// The cookie wins. The code is exchanged only when there is no cookie, and a user id that
        /// is not empty is written back to the cookie so later requests skip the exchange. An empty
        /// string means no user could be found.
        /// </summary>
        private string _GetUid(long agentId,string code="")
        {
            var uid = Models.WebUtility.GetUserCookie(this);
            if (uid == "" && code != "")
            {
                //使用授权码换取dingUid
                string wxId = "";

                Models.IDingHelper DingHlp = null;
                DingHlp = Models.StateManager.GetDingHelper(agentId,ref wxId);
                if (DingHlp == null)
                {
                    return "";
                }

                uid = DingHlp.GetUserId(code);
                if (!string.IsNullOrEmpty(uid))
                {
                    Models.WebUtility.SetUserCookie(this, uid);
                }
            }
            return uid;
        }

        private bool _Login(ref string jwtToken,ref ES.ESUser user, long agentId, string uid, out string errMsg)
        {
            // When the agentId is missing, the app list is reloaded once through GetWxDingApp and
            // checked again before the call gives up.
            if (!Models.StateManager.AllDingApps.ContainsKey(agentId))
            {
                Models.StateManager.GetWxDingApp();
                if (!Models.StateManager.AllDingApps.ContainsKey(agentId))
                {
                    errMsg = "Can not find a DingApp with agentId: " + agentId.ToString();
                    return false;
                }
            }

            var db = Models.StateManager.AllDingApps[agentId].Db;
            errMsg = "";
            var mima = false;
            var r = false;
            var releaseSE_AService = CESEnum_LoginErrResult.None;
            try
            {
                // Signs in against the app's Db as a Ding-type login, passing agentId in its slot.
                // An exception leaves r false and puts the exception's message in errMsg.
                r = LoginFromMobile(ref jwtToken, ref user, Models.StateManager.ServerInfo.Host, Models.StateManager.ServerInfo.Port, db, uid, "", ref mima,ref releaseSE_AService, CESEnum_LoginType.Ding,2, 0, "", "", agentId, "", "", "");
                if (!r)
                {
                    Models.StateManager.log.log("Error in DingLink._Login: " + errMsg);
                }
            }
            catch(Exception e)
            {
                errMsg = e.Message;
            }
            return r;
        }
        private string _OAuthUrl()
        {
            var responseUrl = "";
            var requestUrl = this.HttpContext.Request.AbsoluteUri();

            // The redirect target must sit under WxAppRoot. For example, a request ending
            // "/esweb/api/dinglink/login?agentId=5" becomes WxAppRoot +
            // "api/dinglink/login?agentId=5". The offsets 9 and 7 are the lengths of "/iesweb2/"
            // and "/esweb/", so they skip past the marker.
            if (requestUrl.Contains(Models.StateManager.WxAppRoot))
            {
                responseUrl = requestUrl;
            }
            else
            {
                Models.StateManager.log.log("requestUrl:" + requestUrl);
                if (requestUrl.ToLower().Contains("/iesweb2/"))
                {
                    responseUrl = Models.StateManager.WxAppRoot + requestUrl.Substring(requestUrl.ToLower().LastIndexOf("/iesweb2/") + 9);
                }
                else
                {
                    responseUrl = Models.StateManager.WxAppRoot + requestUrl.Substring(requestUrl.ToLower().LastIndexOf("/esweb/") + 7);
                }
            }
            // appid comes from the first entry of AllDingApps, whatever agentId is. The state is a
            // fresh 10-character random string.
            var url = string.Format("https://oapi.dingtalk.com/connect/oauth2/sns_authorize" +
                          "?appid={0}" +
                          "&redirect_uri={1}" +
                          "&response_type=code" +
                          "&scope=snsapi_login" +
                          "&state={2}"
                           , Models.StateManager.AllDingApps.FirstItem().CorpId, HttpUtility.UrlEncode(responseUrl, System.Text.Encoding.UTF8),
                          Pubfunc.RandomString(10)); //企业id
            Models.StateManager.log.log(url);
            return url;
        }

        public ActionResult AppLogin(long agentId, string code = "", string token = "")
        {
            var apps = Models.StateManager.AllDingApps;
            // Without a code, the browser goes to the link page with the pending token so that
            // page can obtain a code. The indexer here throws if agentId is not registered.
            if (string.IsNullOrEmpty(code))
            {
                var app = apps[agentId];
                var url = Models.StateManager.WxAppRoot;

                return Redirect("~/iesweb/dinglink/link.html?appRoot=" + url + "&token=" + token + "&agentId=" + agentId.ToString() + "&corpId=" + app.CorpId);
            }
            var uid = _GetUid(agentId, code);
            try
            {
                if (uid == "" && code == "")
                {
                    Response.Clear();
                    return Redirect(_OAuthUrl());
                }
                var oConn = GetConnBeforeLogin("", 0, "ESSystem");
                var oRepo = new DingAppRepository();
                oRepo.Connect(oConn, "", "");
                // The DingApp record is read through the ESSystem connection to find which
                // database holds this agent's users. The DingTalk user id is then matched on the
                // UserId key, and when there is no match the result is err=unbind.
                var oApp = oRepo.GetAll().Where(it => it.AgentId == agentId).FirstOrDefault();
                var oUserRepo = new ESUser1Repo();
                oUserRepo.Connect(oConn, oApp.Db, "");
                var oUser = oUserRepo.GetOne(uid, CESEnum_KeyName.UserId, null, "");
                if (oUser == null)
                {
                    return Redirect($"{Redirect_Host}iesweb/m/applogin.html?err=unbind");
                }

                // From here on, uid holds the account's Login, not the DingTalk id. The token is
                // marked UserInput for that login.
                uid = oUser.Login;
                var oTokenRepo = new ESTokenRepo();
                oTokenRepo.Connect(oConn, oApp.Db, "");
                oTokenRepo.UpdState(token, uid, ESEnum_TokenState.UserInput);
                var oToken = oTokenRepo.GetOne(token);
                var time = DateTime.Now.Ticks.ToString();
                // hash is the MD5 of token, login and the current tick count joined in that order,
                // and it is sent with t so the receiving page has the same inputs. Any exception
                // is returned as plain text.
                var hash = Pubfunc.MD5_Str($"{token}{uid}{time}");
                var redirect = $"{Redirect_Host}iesweb/m/applogin.html?token={token}&t={time}&hash={hash}&dev={HttpUtility.UrlDecode(oToken.DevName)}&db={oApp.Db}";
                return Redirect(redirect);
            }
            catch (Exception e)
            {
                return base.Content(e.Message);
            }
        }
    }

}
