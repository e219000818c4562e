/*
 * Handles WeChat traffic for two kinds of account: enterprise apps keyed by agentId and official
 * accounts keyed by appId or wx. Entry actions share one path. The user id or openId comes from a
 * cookie or an OAuth code. With neither, the browser goes to _OAuthUrl, which returns to the same
 * URL with a code. A valid session or a fresh login then yields a JWT, and the browser is
 * redirected to the mobile page with that JWT appended as estoken. Official-account messages are
 * signature-checked, answered from keyword replies, and logged out afterwards.
 */
using EsWeb.Models;
using EsWeb.Utility;
using Microsoft.AspNetCore.Mvc;
using CLDBCommon;
using System;
using System.Linq;
using System.Text;
using System.Net.Http;
using Newtonsoft.Json;
using System.IO;
using System.Web;
using Fleck;
using System.ServiceModel.Channels;
using Microsoft.AspNetCore.Http;
using VeltaTra;
using wxCrypt.Tencent;
using Microsoft.AspNetCore.Authorization;

namespace EsWeb.Controllers
{
    /// <summary>
    /// Every action is reachable without prior authentication; the entry actions perform their own
    /// login before redirecting.
    /// </summary>
    [AllowAnonymous]
    public class WxLinkController : iESWebBaseApiController
    {
        /// <summary>
        /// A non-empty appId hands the call to MpIndex. Otherwise agentId selects a loaded
        /// enterprise app whose Token, EncodingAESKey and CorpId initialise WxHelper. An empty
        /// echostr means a message callback, which always answers with an empty string. A non-empty
        /// echostr means URL verification.
        /// </summary>
        public string Index(int agentId, string msg_signature, string timestamp, string nonce, string echostr = "", string appId="", string signature="")
        {
            if(!string.IsNullOrEmpty(appId))
            {
                return MpIndex(appId, signature, timestamp, nonce, echostr);
            }
            var allWxApp = StateManager.AllWxApps;
            // An unloaded app table or an unknown agentId both answer with an empty string.
            if (allWxApp == null)
            {
                return "";
            }
            if (!allWxApp.ContainsKey(agentId))
            {
                return "";
            }
            var app = allWxApp[agentId];
            var cry = new WxHelper();
            cry.Init(app.Token, app.EncodingAESKey, app.CorpId);

            string rToEchoStr = "";

            if (echostr == "")
            {
                // POST
                var postStr = this.HttpContext.Request.GetBody();
                WxMessage msg = null;
                cry.GetWxMessage(msg_signature, timestamp, nonce, postStr, out msg);
                return "";
            }
            else
            {
                // VerifyUrl returns 0 on success and writes the decrypted echo string to
                // rToEchoStr. The parameters are logged whatever the outcome, and only a result of
                // 0 echoes the string back.
                var wx = cry.VerifyUrl(msg_signature, timestamp, nonce, echostr, out rToEchoStr);

                StateManager.log.log("Url:" + Request.Path + "\nsignature: " + msg_signature + "\ntimestamp: " + timestamp + "\nnonce: " + nonce + "\nechostr: " + echostr + "\nrtnEchostr: " + rToEchoStr);

                if (wx == 0)
                {
                    return rToEchoStr;
                }
                else
                {
                    return "";
                }

            }
        }
        private void DealWxMessage(WxMessage msg)
        {
            string result = msg.ToString();
            // Stores the message's string form in the qzkey cookie with a lifetime argument of 24.
            WebUtility.SetCookie(this, "qzkey", result, 24);
        }

        [Route("WxLink/Todo/{agentId}")]
        public ActionResult Todo(int agentId, string code = "", string state = "")
        {
            var uid = "";
            uid = _GetUid(agentId, code);

            try
            {

                if (uid == "" && code == "")
                {
                    return this.Redirect(_OAuthUrl(agentId));
                }
                // 检查是否已经登录过了
                var jwtToken = "";
                if (_CheckSessionVallid(ref jwtToken, agentId.ToString()))
                {
                    StateManager.log.log($"{uid} 进入 wxlink/todo, 上次登录还有效");
                }
                else
                {
                    StateManager.log.log($"{uid} 进入 wxlink/todo, 上次登录失效了，自动登录，然后转去待办页面");
                    var errMsg1 = "";
                    ESUser user = null;
                    if (!_Login(ref jwtToken, ref user, agentId, uid, out errMsg1))
                    {
                        StateManager.log.log($"{uid} 进入 wxlink/todo, 自动登录失败," + errMsg1);
                        return this.Redirect($"{ WebUtility.GetAppRoot(Request)}api/mb/index?agentId={ agentId}&uid={uid}&fromMenuId=todo&from=1");
                    }
                }

                // 返回待办界面
                var url = "~/iesweb/m.html#/todo";
                url += (url.Contains("?") ? "&" : "?") + "estoken=" + jwtToken;
                return this.Redirect(url);

            }
            catch (System.Threading.ThreadAbortException tae)
            {
                return RedirectPermanent(_OAuthUrl(agentId));
            }
            catch (Exception ex)
            {
                // Any other exception logs its stack trace and falls back to the mobile index page
                // with the uid resolved so far.
                StateManager.log.log(string.Format("b333," + ex.StackTrace));
                return this.Redirect($"{ WebUtility.GetAppRoot(Request)}api/mb/index?agentId={ agentId}&uid={uid}&fromMenuId=todo&from=1");
            }
        }
        public ActionResult Done(int agentId, string code = "", string state = "")
        {
            var uid = _GetUid(agentId, code);
            if (uid == "" && code == "")
            {
                return this.Redirect(_OAuthUrl(agentId));
            }
            // 检查是否已经登录过了
            var url = "";
            var jwtToken = "";
            if (_CheckSessionVallid(ref jwtToken, agentId.ToString()))
            {
                StateManager.log.log($"{uid} 进入 wxlink/done, 上次登录还有效");
                url = "~/iesweb/m.html#/done";
            }
            else
            {
                StateManager.log.log($"{uid} 进入 wxlink/done, 上次登录失效了，自动登录，然后转去已处理页面");
                var errMsg1 = "";
                ESUser user = null;
                if (!_Login(ref jwtToken, ref user, agentId, uid, out errMsg1))
                {
                    return this.Redirect($"{ WebUtility.GetAppRoot(Request)}api/mb/index?agentId={ agentId}&uid={uid}&fromMenuId=done&from=1");
                }
                // 返回已处理界面
                url = "~/iesweb/m.html#/done";
            }
            url += (url.Contains("?") ? "&" : "?") + "estoken=" + jwtToken;
            return this.Redirect(url);

        }
        public ActionResult Main(int agentId, string code = "", string state = "")
        {
            var uid = _GetUid(agentId, code);
            try
            {
                if (uid == "" && code == "")
                {

                    return this.Redirect(_OAuthUrl(agentId));

                }
                // 检查是否已经登录过了
                var url = "";
                var jwtToken = "";
                if (_CheckSessionVallid(ref jwtToken, agentId.ToString()))
                {
                    StateManager.log.log($"{uid} 进入 wxlink/main, 上次登录还有效");
                }
                else
                {
                    StateManager.log.log($"{uid} 进入 wxlink/main, 上次登录失效了，自动登录，然后转去主界面");
                    var errMsg1 = "";
                    ESUser user = null;
                    if (!_Login(ref jwtToken, ref user, agentId, uid, out errMsg1))
                    {
                        return this.Redirect($"{ WebUtility.GetAppRoot(Request)}api/mb/index?agentId={ agentId}&uid={uid}&from=1");

                    }
                }
                // 返回主界面
                url = "~/iesweb/m.html#/desk";
                url += (url.Contains("?") ? "&" : "?") + "estoken=" + jwtToken;
                return this.Redirect(url);
            }
            catch (Exception ex)
            {
                StateManager.log.log("WxLink.Main(): " + ex.Message);
            }
            return this.Redirect($"{ WebUtility.GetAppRoot(Request)}api/mb/index?agentId={ agentId}&uid={uid}&from=1");
        }

        /// <summary>
        /// After the shared uid, OAuth and session steps, opens work item wiId in the form-fill
        /// view. Here a login failure shows the error page with _Login's message instead of the
        /// mobile index.
        /// </summary>
        public ActionResult DoWi(int agentId, string wiId, string code = "")
        {
            var uid = _GetUid(agentId, code);
            if (uid == "" && code == "")
            {

                return this.Redirect(_OAuthUrl(agentId));

            }


            // 检查是否已经登录过了
            var url = "";
            var jwtToken = "";
            if (_CheckSessionVallid(ref jwtToken, agentId.ToString()))
            {
                StateManager.log.log($"{uid} 进入 wxlink/dowio, 上次登录还有效, 直接转去办理 {wiId}");
            }
            else
            {
                StateManager.log.log($"{uid} 进入 wxlink/dowio, 上次登录失效了，自动登录，然后转去办理 {wiId}");
                var errMsg1 = "";
                ESUser user = null;
                if (!_Login(ref jwtToken, ref user, agentId, uid, out errMsg1))
                {

                    return this.Redirect("~/iesweb/error.html?msg=" + errMsg1);
                }
            }
            var wiIds = Request.GetCookie("wiid");
            // The wiid cookie holds a comma-separated list of work item ids. When wiId is in that
            // list and the stored item has State 1, the item is first checked in through cESM.
            if (!string.IsNullOrEmpty(wiIds) && wiIds.Split(',').Contains(wiId))
            {
                var wi = new WxWorkItemsRepository(st).GetOneByWiId(wiId);
                if (wi != null && wi.State == 1)
                {
                    cESM cesm = new cESM();
                    cesm.Connect(thisConn.m_stateForBradeTix, "", "");

                    if (!cesm.CheckIn(wi.RcId, wi.WiId, true, false))
                    {
                        // A failed check-in returns an API result of -1 with cESM's description
                        // instead of a redirect.
                        return Api(-1, cesm.ErrDescription);
                    }
                    // wiId is removed from the list, so cookie "a,b,c" with wiId "b" is rewritten
                    // as "a,c", with an expiry of now minus one day.
                    var newIds = string.Join(",", wiIds.Split(',').Where(o => o != wiId));
                    Response.AppendCookie("wiid", newIds, DateTime.Now.AddDays(-1));
                }
            }
            // 发起办理
            var c = new EsWeb.Utility.MbFormList("", thisConn);
            var info = c.DoWi(wiId, 1 );
            // A non-zero ErrNumber means DoWi failed. On success, info supplies the rtId, rcId,
            // wiId and canUntreadWi used in the form URL.
            if (c.ErrNumber != 0)
            {
                return this.Redirect("~/iesweb/error.html?msg=" + c.ErrDescription);
            }
            url = $"~/iesweb/m.html#/form-fill?rtId={info.rtId}&rcId={info.rcId}&op=1&wiId={info.wiId}&canUntreadWi={info.canUntreadWi}&source=1";
            // This url already contains "?", so "&estoken=" is appended.
            url += (url.Contains("?") ?  "&" : "?") + "estoken=" + jwtToken;
            return this.Redirect(url);
        }

        /// <summary>
        /// Exchanges the mini-program code for an openId through the helper registered under
        /// cstMiniAgentId. The user is then looked up by that openId as WxUserId in the app's
        /// database. Login uses SecondaryIdentify with the openId as the login name. On failure,
        /// the user is redirected to the mobile index tagged with cstMpAgentId and the openId.
        /// </summary>
        public ActionResult LoginFromMiniProgram(string code)
        {
            var errMsg = "";
           
            var openId = StateManager.GetWxHelper(cstMiniAgentId, ref errMsg).GetMiniProgramOpenId(code);

            var isMobileInit = false;
           
            var conn = GetConnBeforeLogin("", 0, StateManager.AllWxApps[cstMiniAgentId].Db);
            ESUserRepo bo = new ESUserRepo();
            bo.Connect(conn, "", "");
            var user = bo.GetOne(openId, CESEnum_UserFilterType.WxUserId);

            CESEnum_LoginErrResult err = CESEnum_LoginErrResult.ESLE_SUCCESS;
            var jwtToken = "";
            if(!LoginFromMobile(ref jwtToken, ref user, StateManager.ServerInfo.Host, StateManager.ServerInfo.Port, StateManager.AllWxApps[cstMiniAgentId].Db, openId, "" ,ref isMobileInit, ref err,CESEnum_LoginType.SecondaryIdentify,2, cstMiniAgentId ))
            {
                return Redirect($"{ WebUtility.GetAppRoot(Request)}api/mb/index/?agentId={cstMpAgentId}&uid=&from=1&openId={openId}");

            }
            
           

            // Only a loginInfo.feature of 6 or more reaches the desk view; lower values go to the
            // error page.
            if (st.loginInfo.feature >= 6)
            {
                //返回主界面
                var url = "~/iesweb/m.html#/desk";
                url += (url.Contains("?") ? "&" : "?") + "estoken=" + jwtToken;
                return this.Redirect(url);
            }
            else
            {
                return Redirect("~/iesweb/error.html?msg=当前套餐不支持微信小程序");
            }
        }

        /// <summary>
        /// Works like LoginFromMiniProgram, except that a user not found by openId goes to the
        /// fallback before LoginFromMobile runs, and login passes the user's Login rather than the
        /// openId. Success opens form-fill for rtId and rcId with s=1, provided feature is 6 or
        /// more.
        /// </summary>
        public ActionResult ShareFormMiniProgram(string code, string rtId, string rcId)
        {
            var errMsg = "";

            var openId = StateManager.GetWxHelper(cstMiniAgentId, ref errMsg).GetMiniProgramOpenId(code);

            var isMobileInit = false;

           

            var conn = GetConnBeforeLogin("", 0, StateManager.AllWxApps[cstMiniAgentId].Db);
            ESUserRepo bo = new ESUserRepo();
            bo.Connect(conn, "", "");
            var user = bo.GetOne(openId, CESEnum_UserFilterType.WxUserId);
            CESEnum_LoginErrResult err = CESEnum_LoginErrResult.ESLE_SUCCESS;
            var jwtToken = "";
            if(user == null || !LoginFromMobile(ref jwtToken, ref user, StateManager.ServerInfo.Host, StateManager.ServerInfo.Port, StateManager.AllWxApps[cstMiniAgentId].Db, user.Login, "", ref isMobileInit, ref err, CESEnum_LoginType.SecondaryIdentify, 2, cstMiniAgentId))
            {
                return Redirect($"{ WebUtility.GetAppRoot(Request)}api/mb/index/?agentId={cstMpAgentId}&uid=&from=1&openId=" + openId);
            }
            

            if (st.loginInfo.feature >= 6)
            {
                var url = "~/iesweb/m.html#/form-fill?rtId=" + rtId + "&s=1&rcId=" + rcId;
                url += (url.Contains("?") ? "&" : "?") + "estoken=" + jwtToken;
                return this.Redirect(url);
            }
            else
            {
                return Redirect("~/error/?msg=当前套餐不支持微信小程序");
            }
        }

        /// <summary>
        /// The uid cookie wins. Only when it is empty and a code is present is the code exchanged
        /// through the agent's WxHelper. A non-empty result is saved back to the cookie so later
        /// requests skip the exchange. The method returns an empty string when no helper exists for
        /// agentId.
        /// </summary>
        private string _GetUid(int agentId, string code = "")
        {
            var uid = WebUtility.GetUserCookie(this);

            if (uid == "" && code != "")
            {
                var msg = "";
                var helper = StateManager.GetWxHelper(agentId, ref msg);
                if (helper == null)
                {
                    return "";
                }
                uid = helper.GetUserId(code);
                if (!string.IsNullOrEmpty(uid))
                {
                    WebUtility.SetUserCookie(this, uid);
                }
            }

            StateManager.log.log("结束调用 _GetUid(" + code + ")，返回 " + uid);
            return uid;
        }
        /// <summary>
        /// When agentId is not loaded, GetWxDingApp is called once to refresh
        /// StateManager.AllWxApps before giving up with an error message. Login uses the app's Db,
        /// the uid and the Normal login type. On a false result errMsg takes m_err's text, and
        /// exceptions become errMsg, so callers only see the boolean.
        /// </summary>
        private bool _Login(ref string jwtToken, ref ESUser user, int agentId, string uid, out string errMsg)
        {
            if (!StateManager.AllWxApps.ContainsKey(agentId))
            {
                StateManager.GetWxDingApp();
                if (!StateManager.AllWxApps.ContainsKey(agentId))
                {
                    errMsg = "Can not find a WxApp with agentId: " + agentId;
                    return false;
                }
            }

            var db = StateManager.AllWxApps[agentId].Db;
            errMsg = "";
            var isMobileInit = false;
            var res = false;
            CESEnum_LoginErrResult err = CESEnum_LoginErrResult.ESLE_SUCCESS;
            try
            {
                
                res = LoginFromMobile(ref jwtToken , ref user, StateManager.ServerInfo.Host, StateManager.ServerInfo.Port, db, uid, "" ,ref isMobileInit, ref err , CESEnum_LoginType.Normal,2,agentId);
                if (!res)
                {
                    errMsg = m_err.ToString();
                }
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;

            }
            return res;
        }
        private string _OAuthUrl(string appId)
        {
            var redirect = "";
            var requestUrl = this.HttpContext.Request.Url();
            if (requestUrl.ToLower().Contains(StateManager.WxAppRoot.ToLower()))
            {
                redirect = requestUrl;
            }
            else
            {
                StateManager.log.log("requestUrl:" + requestUrl);
                // 获取WxLink/Index及往后的链接
                redirect = StateManager.WxAppRoot + requestUrl.Substring(requestUrl.ToLower().LastIndexOf("/esweb/") + 7);
            }
            // The redirect is URL-encoded so it survives as a single query parameter of the
            // authorize URL.
            redirect = HttpUtility.UrlEncode(redirect);

            var url = $"https://open.weixin.qq.com/connect/oauth2/authorize?appid={appId}&redirect_uri={redirect}&response_type=code&scope=snsapi_base&state={Pubfunc.RandomString(10)}#wechat_redirect";
            StateManager.log.log(url);
            return url;
        }
        private string _OAuthUrl(int agentId)
        {
            // For enterprise apps, the corp id resolved from agentId serves as the appid.
            var appId = StateManager.GetCorpIdFromAgentId(agentId);

            return _OAuthUrl(appId);
        }
        /// <summary>
        /// Resolves the WeChat uid, finds the WxApp for agentId through the ESSystem connection,
        /// and maps the WeChat id to an ES user through KN_WX. It then marks the pending token
        /// ES_LOGINED for that user's Login and redirects to applogin.html with token, t, hash,
        /// device name and db. An unbound user gets err=unbind, and any exception is returned as
        /// plain text.
        /// </summary>
        public ActionResult AppLogin(int agentId, string code = "", string token = "")
        {
            var uid = _GetUid(agentId, code);
            try
            {
                if (uid == "" && code == "")
                {
                    return this.Redirect(_OAuthUrl(agentId));
                }
                var conn = GetConnBeforeLogin("", 0, "ESSystem");

                var repo = new WxAppRepository();
                repo.Connect(conn);
                var wxApp = repo.GetAll().Where(it => it.AgentId == agentId).FirstOrDefault();

                var repo1 = new ESUser1Repo();
                repo1.Connect(conn, wxApp.Db);
                var user = repo1.GetOne(uid, CESEnum_KeyName.KN_WX);
                if (user == null) return this.Redirect($"{Redirect_Host}iesweb/m/applogin.html?err=unbind");
                uid = user.Login;

                var repoToken = new ESTokenRepo();
                repoToken.Connect(conn, wxApp.Db);
                repoToken.UpdState(token, uid, ESEnum_TokenState.ES_LOGINED);
                var token1 = repoToken.GetOne(token);
                var t = DateTime.Now.Ticks.ToString();
                // The hash is the MD5 of the plain concatenation token + uid + t, where t is the
                // current tick count as a string.
                var hash = Pubfunc.MD5_Str(token + uid + t);
                var url = string.Format("{0}iesweb/m/applogin.html?token={1}&t={2}&hash={3}&dev={4}&db={5}", Redirect_Host, token, t, hash, HttpUtility.UrlDecode(token1.DevName), wxApp.Db);
                return this.Redirect(url);
            }
            catch (Exception ex)
            {
                return Content(ex.Message);
            }
        }

        /// <summary>
        /// Official-account signatures come from GenarateSinature over the account Token, timestamp
        /// and nonce, with an empty fourth argument. A missing appId, signature, timestamp or nonce
        /// answers with an empty string.
        /// </summary>
        public string MpIndex(string appId, string signature, string timestamp, string nonce, string echostr = "")
        {
            Log.Instance().log($"MpIndex({appId},{signature},{timestamp},{nonce},{echostr})");
            if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(timestamp) || string.IsNullOrEmpty(nonce))
            {
                return "";
            }
            if (echostr == "")
            {
                // POST
                var postMp = StateManager.GetWxMpById(appId);
                var postSha1 = "";
                // A POST body is processed only when the account exists, the signature computes
                // with result 0, and the signature matches. Otherwise the reply is empty.
                if (postMp == null || WXBizMsgCrypt.GenarateSinature(postMp.Token, timestamp, nonce, "", ref postSha1) != 0 || postSha1 != signature)
                {
                    return "";
                }
                var postStr = this.HttpContext.Request.GetBody();
                Log.Instance().log(postStr);
                return ProcMsgFromWx(postStr, appId);
            }
            else
            {//验证URL
                var sha1 = "";
                var mp = StateManager.GetWxMpById(appId);
                if (mp == null)
                {
                    return string.Empty;
                }
                var rtn = WXBizMsgCrypt.GenarateSinature(mp.Token, timestamp, nonce, "", ref sha1);
                // During URL verification, echostr is sent back unchanged only on a matching
                // signature.
                if (rtn == 0 && sha1 == signature)
                {
                    return echostr;
                }
                return "";
            }
        }
        /// <summary>
        /// Logs in as the account's WxUser without an openId, builds the reply text, and has the
        /// account's caller wrap it as a text-message XML reply for openId from wxId. BaseLogOut
        /// then closes the session. Early failures return plain Chinese text instead of XML.
        /// </summary>
        private string ProcMsgFromWx(string msg, string appId)
        {
            var openId = "";
            var wxId = "";
            var mp = StateManager.GetWxMpById(appId);
            if (mp == null)
            {
                return "未找到绑定公众号";
            }
            WebUtility.SetDbCookie(this, mp.Db);
            var jwt = "";
            StateManager.log.log("Mp Login: " + st.clientInfo.wxMpAppId);
            if (!LoginOnIEsWeb3(ref jwt, "", mp.Db, mp.WxAppId))
            {
                return "公众号账户登录失败！";
            }
            var retMsg = GetReturnContent(msg, ref openId, ref wxId);
            var mpCaller = StateManager.GetWxMpCaller(wxId);
            var strXml = mpCaller.ReturnTextMsg(retMsg, openId, wxId);
            BaseLogOut();
            return strXml;
        }
        /// <summary>
        /// Only text messages are handled. FromUserName becomes openId and ToUserName becomes wxId
        /// for the reply. Content splits at the first space into a keyword and a trimmed parameter:
        /// "qry 123 " gives key "qry" and param "123". With no space, or a space only at index 0,
        /// the whole content is the key.
        /// </summary>
        private string GetReturnContent(string msg, ref string openId, ref string wxId)
        {
            var req = WxMsg.FromXml(msg);
            if (req == null || string.CompareOrdinal(req.MsgType, "text") != 0)
            {
                return "解析接收到的消息时发生错误，找不到 text 属性";
            }
            openId = req.FromUserName;
            wxId = req.ToUserName;
            var mp = StateManager.GetWxMp(req.ToUserName);
            if (mp == null)
            {
                return "not found";
            }
            var content = req.Content;
            int i = content.IndexOf(' ');
            var key = "";
            var param = "";
            if (i > 0)
            {
                key = content.Substring(0, i);
                param = content.Substring(i + 1).Trim();
            }
            else
            {
                key = content;
            }

            // The returned connection is not kept; the reply repository below is built from st.
            GetConnBeforeLogin("", 0, mp.Db);
            var repo = new WxMpReplyRepository(st);
            var wm = repo.GetOne(mp.Id, key);
            // An unknown keyword gets the account's DefaultReply. A known one is run by Execute
            // with the parameter.
            if (wm == null)
            {
                return mp.DefaultReply;
            }
            return repo.Execute(wm, param);
        }

        /// <summary>
        /// DoQry and OpenTmp share OpenFunc, so both behave identically.
        /// </summary>
        public ActionResult DoQry(string wx, int id, string code = "")
        {
            return OpenFunc(wx, id, code);
        }

        public ActionResult OpenTmp(string wx, int id, string code = "")
        {
            return OpenFunc(wx, id, code);
        }

        /// <summary>
        /// An unknown wx account gives a 404. The openId comes from the cookie or the OAuth code,
        /// and with neither the user is redirected to OAuth using the account's WxAppId. After
        /// login, the menu id is turned into a target page. Failures return resource text from mRm
        /// with the Chinese fallbacks shown.
        /// </summary>
        private ActionResult OpenFunc(string wx, int id, string code = "")
        {
            var mp = StateManager.GetWxMp(wx);
            if (mp == null)
            {
                return this.NotFound();
            }

            var openId = _GetOpenId(wx, code);
            if (openId == "" && code == "")
            {
                return this.Redirect(_OAuthUrl(mp.WxAppId));
            }

            WebUtility.SetDbCookie(this, mp.Db);
            var jwt = "";
            if (!LoginOnIEsWeb3(ref jwt, openId, mp.Db, mp.WxAppId))
            {
                return this.Content(Util.GetString(mRm, "R84015", "登录失败！"));
            }

            var url = GetLinkUrl(id, mp.Db, jwt);
            if (string.IsNullOrEmpty(url))
            {
                return this.Content(Util.GetString(mRm, "R83546", "页面不存在！"));
            }
            return this.Redirect(url);
        }

        private bool hasRepCase(string rtId)
        {
            var repo = new cRepCaseRepo();
            repo.Connect(st);
            return repo.ExistsRcByOpenId(rtId);
        }

        /// <summary>
        /// LinkType 1 opens the query list for LinkId. Any other type treats LinkId as a form
        /// template: form-list when hasRepCase reports records, otherwise a new form-fill with db.
        /// Returns an empty string when the menu id is unknown.
        /// </summary>
        private string GetLinkUrl(int id, string db, string jwt)
        {
            var repo = new MbFuncInfoRepository();
            repo.Connect(st);
            var menu = repo.GetOne(id);
            if (menu == null)
            {
                return "";
            }
            var path = "~/iesweb/m.html#/";
            if (menu.LinkType == 1)
            {
                return $"{path}qry-list?id={menu.LinkId}&source=3&estoken={jwt}";
            }
            else
            {
                if (hasRepCase(menu.LinkId))
                {
                    return $"{path}form-list?rtId={menu.LinkId}&source=3&estoken={jwt}";
                }
                return $"{path}form-fill?rtId={menu.LinkId}&op=1&db={db}&estoken={jwt}";
            }
        }

        #region 为网页登录准备
        /// <summary>
        /// 当指定 DB 之后，执行此过程即可登录到 ES 服务，前提是系统用户微信账户已经设置完成
        /// </summary>
        protected bool LoginOnIEsWeb3(ref string jwt, string openId, string db, string wxappId)
        {

            // With an openId, the db cookie is set to db; without one, only the cookie getters are
            // called.
            if (openId == null || openId == "")
            {
                WebUtility.GetOpenIdCookie(this);
                WebUtility.GetDbCookie(this);
            }
            else
            {
                WebUtility.SetDbCookie(this, db);
            }
            var errType = CESEnum_LoginErrResult.ESLE_SUCCESS;
            ESUser user = null;
            var isMobileInit = false;
            // Logs in under the fixed login "WxUser" with the WxUser type, passing openId and
            // wxappId at the end. A successful login still returns false when feature is below 4:
            // the session is logged out and a plan message is written to the response first.
            if (LoginFromMobile(ref jwt, ref user, StateManager.ServerInfo.Host, StateManager.ServerInfo.Port, db, "WxUser", "", ref isMobileInit, ref errType, CESEnum_LoginType.WxUser, 2, 0, "", "", 0, openId, wxappId))
            {
                if (st.loginInfo.feature < 4)
                {
                    BaseLogOut();
                    this.Response.Write(Util.GetString(mRm, "R286", "此套餐不支持微信公众号"));
                    return false;
                }
            }
            else
            {

                return false;
            }

            return true;
        }

        /// <summary>
        /// Mirrors _GetUid, using the openId cookie and the official account's helper for wx.
        /// </summary>
        private string _GetOpenId(string wx, string code = "")
        {
            var openId = "";

            openId = WebUtility.GetOpenIdCookie(this);

            if (openId == "" && code != "")
            {
                openId = StateManager.GetWxMpHelper(wx).GetOpenId(code);
                if (!string.IsNullOrEmpty(openId))
                {
                    WebUtility.SetOpenIdCookie(this, openId);
                }
            }
            return openId;
        }

        #endregion
    }
}
