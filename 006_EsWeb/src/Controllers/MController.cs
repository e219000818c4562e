/*
 * Serves the anonymous mobile entry points: redirecting to the mobile login page or the app
 * package, logging a mobile app into an ES database with a JSONP reply, and finishing logins that
 * arrive from another host or through a token. LoginFromApp calls LoginFromMobile and then builds
 * a landing URL that carries the login token held in info. When the app server is not https, it
 * also appends an appc value. LoginInit later decrypts appc with the estoken header and installs
 * the result as the session cookie. AppLogin checks a stored token against a hash and moves it to
 * the logged-in or initial state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using ES.DataAccess;
using EsWeb.Utility;
using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using ESBasic;
using EsWeb.Models;
using System.Net;
using Microsoft.AspNetCore.Mvc.Filters;

namespace EsWeb.Controllers
{
    // ES电脑端移动app相关
    [AllowAnonymous]

    public class MController : iESWebBaseApiController
    {
        // 自动到login.html
        [HttpGet] 
        public void Index(string db="",long wxAgentId=0,long dingAgentId=0,string fromMenuId="",string appServer="",string newsUrl="",string miniOpenId="" ,
            string wxUid = "",string[] dbList=null)
        {
            // The full request URI, query string included, is the text in which the mobile path
            // prefix is swapped.
            var  path  =this.HttpContext.Request.AbsoluteUri() ;
            var uri = "";
            if (path.IndexOf("/m/?") > 0)
            {
                uri = path.Replace(EsWeb.Models.WebUtility.GetAppRoot(Request) + "m/", "~/iesweb/m/login.html");
            }
            if (string.IsNullOrEmpty(uri)) { uri = "iesweb/m/login.html"; }
            Response.Redirect(uri);
        }

        [HttpGet] 
        public void Setup()
        {
            var path = this.HttpContext.Request.AbsoluteUri() ;
            // The target is relative, so the package is resolved against the current request path,
            // not the URI read above.
            path= "ESApp2.apk";
            Response.Redirect(path);
        }

        /// <summary>
        /// 提供app(android/ios)、让其自动登录ES系列数据库
        /// 登录成功后，服务端进入会话状态，将数据库连接串跟会话状态存储。接下来所有手机web端的请求，都可以直接拿出已登录的数据库连接、无需再登录了。
        /// </summary>
        /// <param name="callbackparam">dropbox-jsonp方式登录时传送的当次函数，用于返回前台</param>
        public void LoginFromApp(string callbackparam)
        {
            // Clears errors left from earlier work so that HasError below reflects only this call.
            m_err.Reset();

            //客户端的http://IP:端口/
            var clientserverinfo = StateManager.ServerInfo;
            // An empty host means no initial setup was done; the error skips the whole login block
            // and goes straight to the error reply.
            if (clientserverinfo.Host == "")
            {
                m_err.SetError("需要系统管理员先做初始设置，然后您才能在手机上操作。", CESEnum_ErrType.Login);
            }

            var loginFromType = StateManager.CheckLoginType(Request.UserAgent);
            CESEnum_LoginErrResult loginresult = CESEnum_LoginErrResult.OK;
            string info = "";
            var isOtherDomain = false;
            if (!m_err.HasError())
            {
                bool IsBlocked = false;
                string db = Request["db"];
                string uId = Request["uId"];
                string pwd = Request["pwd"];
                string appServerFromCookie = Request["appServer"];
                string rememberPwd = Request["rememberPwd"];
                string verCode = Request["verCode"];
                if (string.IsNullOrEmpty(rememberPwd)) { rememberPwd = "0"; }
                // The password is remembered only when rememberPwd is "1" and a password was sent:
                // rememberPwd "1" with an empty pwd still gives 0.
                short pwdType = (short)((rememberPwd == "1" && !string.IsNullOrEmpty(pwd)) ? 1 : 0);
                ESUser u = null;
                if (LoginFromMobile(ref info, ref u, clientserverinfo.Host, clientserverinfo.Port, db, uId, pwd, ref IsBlocked,
                    ref loginresult, loginFromType.iLoginType, pwdType, 0, appServerFromCookie,verCode)) {
                    this.SaveAppServerToCookie(appServerFromCookie, db);
                }
                
                // An app server that is not https marks the login as cross-domain, which adds the
                // appc parameter to the landing URL below.
                if (!appServerFromCookie.ToLower().StartsWith("https://"))
                {
                    isOtherDomain = true;
                }
            }
            var param = "";
            var loginInfo = new Hashtable();
            if (!m_err.HasError())
            {
                var url =  "/iesweb/m.html#/desk";
                var conn = st;
                var repo = new ESUserRepo();
                repo.Connect(conn);
                // The landing page starts at the desk and switches to the to-do list when the
                // user's option says so.
                if (repo.GetOption(conn.loginInfo.userId).MbFirstPage == CESEnum_MbFirstPage.ToDo)
                {
                    url = "/iesweb/m.html#/todo";
                }
                //默认表单设置
               
                var dftRtId = thisConn.DftRtId;
                // A default form overrides both desk and to-do, but only when it is set and the
                // user has the function for it.
                if (dftRtId != "" && MbFormHelper.HasFunc(dftRtId, conn)) {
                    url = "/iesweb/m.html#/form-fill?rtId=" + dftRtId+"&dftRtId="+dftRtId;
                }

                // The token is joined with "&" when the URL already has a query (the form-fill
                // case) and with "?" otherwise.
                if (url.Contains("?")) { url += "&estoken=" + info; } else { url += "?estoken=" + info; }
                if (isOtherDomain)
                {   // 不同域名的应用，需附带cookie，否则服务端的ws能通过、重定向后的https无法通过鉴权。
                    // The session id is encrypted with the login token. LoginInit passes this appc
                    // value and the estoken header to Decrypt3 to recover the id.
                    string appc = DBHelper.Encrypt3(Session.Id(), info);
                    url += "&appc=" + HttpUtility.UrlEncode(appc);
                }

                loginInfo.Add("ans", "ok");
                loginInfo.Add("url", url);
                var expDay = repo.GetPwExpireDay(conn.loginInfo.userId, 7); // -1 表示无限制
                // With no expiry limit, the key is left out entirely rather than sent as -1.
                if (expDay != -1) { loginInfo.Add("pwExpireDay", expDay); }
            }
            else
            {
                loginInfo.Add("ans", m_err.ToString());
                loginInfo.Add("loginerrresult", loginresult);
            }
            param = ConvertHelper.ToJson(loginInfo);
            Response.ContentType = "application/json";
            // A rejected or empty callback name still yields "(...)": the JSON wrapped in bare
            // parentheses.
            string callback = IsCallbackName(callbackparam) ? callbackparam : "";
            Response.Write(callback + "(" + param + ")");
        }

        private static readonly Regex CallbackNamePattern = new Regex(@"^[A-Za-z_$][\w$]*(\.[A-Za-z_$][\w$]*)*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Accepts dotted identifier paths up to 128 characters: "cb" and "jQuery1.fn" pass, while
        /// "a(b)", "1x" and empty fail.
        /// </summary>
        private static bool IsCallbackName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.Length <= 128 && CallbackNamePattern.IsMatch(name);
        }


        // 有时 m系列的 事件可能与手机端服务器不在同一台服务器上、所以无法识别 Request.Cookies。需要通过http请求 识别登录信息
        public ApiResult LoginInit(string key)
        {
            string token = Request.Headers["estoken"];

            string sessionId = DBHelper.Decrypt3(key, token);
            // Writing the recovered id under the session cookie name binds this client to the
            // session that LoginFromApp created.
            Response.Cookies.Append(".AspNetCore.Session", sessionId, new CookieOptions() { HttpOnly = true });
            return Api();
        }

		// 微信open trust/tp 公众号 的auth-code控件
		public ApiResult AppLogin(string token,string db,string t,string hash, bool confirm=false)
		{
			// A missing token or database returns a plain success without touching any token
			// record.
			if (string.IsNullOrEmpty(token)|| string.IsNullOrEmpty(db) )
			{
				return Api();
			}
			// 绑定
			ESTokenRepo repo = new ESTokenRepo();
			repo.Connect(GetConnBeforeLogin("",0, db));
			var it= repo.GetOne(token);
			// Rejects the request with ans -1 when the record is absent or when hash is not MD5 of
			// token + the record's UserLogin + t.
			if(it==null|| it.Token!=token|| hash!=Pubfunc.MD5_Str(token+it.UserLogin+t))
			{
				return Api(new { ans = -1 });
			}
			// Confirming binds the token to the stored user as logged in; declining resets it to
			// the initial state with no user.
			if (confirm)
			{
				repo.UpdState(token, it.UserLogin, ESEnum_TokenState.Logined);
			}
			else
			{
				repo.UpdState(token, "", ESEnum_TokenState.Inited);
			}
			return Api();
		}

    }
}
