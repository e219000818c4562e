/*
 * Handles Feishu OAuth sign-in for the mobile web pages and then redirects the browser to a
 * landing page. Index and DoWi check the appId against StateManager.AllFsApps and pass control to
 * Login. Login gets the user id from the cookie or by exchanging the authorization code. If it has
 * neither, it sends the browser to Feishu's authorize page. Otherwise it reuses a valid session or
 * logs in again, optionally opens a work item form, and appends the JWT as estoken. The qzstate
 * cookie written by _OAuthUrl is what Login later compares against the returned state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using EsWeb.Utility;
using System.Net;

namespace EsWeb.Controllers
{
    [AllowAnonymous]
    public class FsLinkController : iESWebBaseApiController
    {
        public const string URL = "https://accounts.feishu.cn/";

        /// <summary>
        /// Set in Login just before _OAuthUrl is called, because _OAuthUrl reads it as the
        /// client_id.
        /// </summary>
        private string _fsAppId = "";

        /// <summary>
        /// 返回Todo首页
        /// </summary>
        /// <param name="appId">飞书应用appId</param>
        /// <param name="code">授权码</param>
        public ActionResult Index(string appId="",string code="",string state="")
        {
            // Reloads the app list before the lookup; DoWi does the lookup without reloading.
            Models.StateManager.GetFsApp();

            var apps = Models.StateManager.AllFsApps;
            if (apps == null)
            {
                return Redirect("~/iesweb/error.html?msg=未设置飞书应用。");
            }

            if (!apps.ContainsKey(appId))
            {
                return Redirect("~/iesweb/error.html?msg=未找到当前飞书应用。");
            }

            return Login(appId, "", code, state);
        }

        public ActionResult DoWi(string appId, string code="", string wiId = "", string state = "")
        {
            var apps = Models.StateManager.AllFsApps;
            if (apps == null)
            {
                return Redirect("~/iesweb/error.html?msg=未设置飞书应用。");
            }
            if (!apps.ContainsKey(appId))
            {
                return Redirect("~/iesweb/error.html?msg=未找到当前飞书应用。");
            }
            return Login(appId, wiId, code, state);
        }
        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="appId">飞书应用appId</param>
        /// <param name="wiId">流程实例Id</param>
        /// <param name="code">授权码</param>
        public ActionResult Login(string appId, string wiId = "", string code = "", string state = "")
        {
            // Rejects a callback that has a code but no user cookie when the state is empty or
            // differs from the qzstate cookie. Example: code "abc", no cookie, state "x", cookie
            // "y" goes to the error page.
            if (code != "" && Models.WebUtility.GetUserCookie(this) == "" && (state == "" || state != Models.WebUtility.GetCookie(this, "qzstate")))
            {
                return Redirect("~/iesweb/error.html?msg=飞书授权无效，请重新打开。");
            }
            var uid = _GetUid(appId, code);

            // With no uid and no code this is a first visit, so the user is sent to authorize. If
            // a code was given but the exchange returned an empty uid, execution continues with an
            // empty uid.
            if (uid == "" && code == "")
            {
                this.Response.ContentType = "application/x-www-form-urlencoded";
                _fsAppId = appId;
                return Redirect(_OAuthUrl());
            }

            string targ = "";
            var jwtToken = "";
            // jwtToken is filled by reference in either branch and is appended to the target URL
            // at the end.
            if (_CheckSessionVallid(ref jwtToken, appId))
            {
                Models.StateManager.log.log(String.Format("{0} 进入 m/main, 上次登录还有效", uid));
                targ = "~/iesweb/m.html#/desk";
            }
            else
            {
                Models.StateManager.log.log(String.Format("{0} 进入 m/main, 上次登录失效了，自动登录，然后转去主界面", uid));
                var errmsg = "";
                ES.ESUser user = null;
                if (!_Login(ref jwtToken, ref user, appId, uid, out errmsg))
                {
                    Models.StateManager.log.log("Error in FsLink.Login: " + errmsg);
                    // A failed automatic login falls back to the mobile index with from=3, passing
                    // the app id and uid along.
                    return Redirect(Models.WebUtility.GetAppRoot(Request) + "api/mb/index/?FsAppId=" + appId + "&uid=" + uid + "&from=3");
                }
                if (user.Options.MbFirstPage == CESEnum_MbFirstPage.Todo)
                {
                    targ = "~/iesweb/m.html#/todo";
                }
                else
                {
                    targ = "~/iesweb/m.html#/desk";
                }
            }

            // The prefix test ignores case, so "WI123" opens the form and an empty wiId keeps the
            // page chosen above.
            if (wiId.ToLower().StartsWith("wi"))
            {
                var form = new Utility.MbFormList("", thisConn);
                var doWi = form.DoWi(wiId, 2);
                if (form.ErrNumber != 0)
                {
                    return Redirect("~/iesweb/error.html?msg=" + System.Web.HttpUtility.UrlEncode(form.ErrDescription) + "&ret=todo");
                }

                targ = "~/iesweb/m.html#/form-fill?rtId=" + doWi.rtId + "&rcId=" + doWi.rcId + "&op=1&wiId=" + doWi.wiId + "&canUntreadWi=" + doWi.canUntreadWi + "&source=3";
            }

            // Chooses the separator from the target. "~/iesweb/m.html#/desk" gets "?estoken=…",
            // and the form-fill URL, which already has a query, gets "&estoken=…".
            targ = targ + (targ.Contains("?") ? "&" : "?") + "estoken=" + jwtToken;
            return this.Redirect(targ);

        }

        /// <summary>
        /// The cookie wins; the code is exchanged only when no uid cookie exists. It returns ""
        /// when no helper matches the app id.
        /// </summary>
        private string _GetUid(string FsAppId, string code = "")
        {
            var uid = Models.WebUtility.GetUserCookie(this);
            if (uid == "" && code != "")
            {
                //使用授权码换取飞书Uid
                string wxId = "";

                Models.IFsHelper DingHlp = null;
                DingHlp = Models.StateManager.GetFsHelperByAppId(FsAppId, ref wxId);
                if (DingHlp == null)
                {
                    return "";
                }

                // Uses the same redirect URL as _OAuthUrl, so the exchange and the authorize
                // request send identical values.
                uid = DingHlp.GetUserId(code, _GetRedirectUrl());
                if (!string.IsNullOrEmpty(uid))
                {
                    // Storing the uid means later requests skip the code exchange.
                    Models.WebUtility.SetUserCookie(this, uid);
                }
            }
            return uid;
        }

        private bool _Login(ref string jwtToken, ref ES.ESUser user, string FsAppId, string uid, out string errMsg)
        {
            // Refreshes the app list once before giving up on an unknown app id.
            if (!Models.StateManager.AllFsApps.ContainsKey(FsAppId))
            {
                Models.StateManager.GetFsApp();
                if (!Models.StateManager.AllFsApps.ContainsKey(FsAppId))
                {
                    errMsg = "Can not find a FsApp with FsAppId: " + FsAppId.ToString();
                    return false;
                }
            }

            var db = Models.StateManager.AllFsApps[FsAppId].Db;
            errMsg = "";
            bool r = false;
            bool mima = false;
            var releaseSE_AService = CESEnum_LoginErrResult.None;
            try
            {
                r = LoginFromMobile(ref jwtToken, ref user, Models.StateManager.ServerInfo.Host, Models.StateManager.ServerInfo.Port, db, uid, "", ref mima, ref releaseSE_AService, CESEnum_LoginType.Fs,2, 0, "", "", 0, "", "", FsAppId);
                if (!r)
                {
                    Models.StateManager.log.log("Error in FsLink._Login: " + errMsg);
                }
                else
                {
                    // After a successful login, a feature level below 7 logs the user out, writes
                    // the localized message and returns false.
                    if (st.loginInfo.feature < 7)
                    {
                        BaseLogOut();
                        Response.Write(Util.GetString(mRm, "R629", "此套餐不支持飞书应用"));
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception leaves r false and passes its message back through errMsg.
                errMsg = e.Message;
            }
            return r;
        }
        /// <summary>
        /// 获取授权的Url
        /// </summary>
        private string _OAuthUrl()
        {
            // The 10-character random state is saved in the qzstate cookie so Login can compare it
            // with the state Feishu returns.
            var state = Pubfunc.RandomString(10);
            Models.WebUtility.SetCookie(this, "qzstate", state);
            var url = string.Format("https://accounts.feishu.cn/open-apis/authen/v1/authorize" +
                          "?client_id={0}" +
                          "&response_type=code" +
                          "&redirect_uri={1}" +
                          "&state={2}"
                           , _fsAppId, System.Web.HttpUtility.UrlEncode(_GetRedirectUrl(), System.Text.Encoding.UTF8),
                          state);
            Models.StateManager.log.log(url);
            return url;
        }

        private string _GetRedirectUrl()
        {
            var responseUrl = "";
            var requestUrl = this.HttpContext.Request.Url();

            // If the request URL already contains WxAppRoot, it is used unchanged.
            if (requestUrl.Contains(Models.StateManager.WxAppRoot))
            {
                responseUrl = requestUrl;
            }
            else
            {
                Models.StateManager.log.log("requestUrl:" + requestUrl);
                // Keeps the part after the last "/esweb/", matched case-insensitively (7 is that
                // text's length), and appends it to WxAppRoot. Example:
                // ".../EsWeb/FsLink/Index?appId=a" becomes WxAppRoot + "FsLink/Index?appId=a".
                responseUrl = Models.StateManager.WxAppRoot + requestUrl.Substring(requestUrl.ToLower().LastIndexOf("/esweb/") + 7);
            }

            return responseUrl;
        }
    }

}
