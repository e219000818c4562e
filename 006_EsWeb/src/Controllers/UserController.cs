/*
 * Serves the web client's account endpoints: password, SMS, token and external logins,
 * registration and password reset, switching applications or acting as an agent, and per-user
 * settings, tasks, display columns and logs. Anonymous actions resolve an application name or
 * alias to a database through the system database, and use a pre-login connection from
 * GetConnBeforeLogin that CloseConnBeforeLogin closes in finally. Every login path ends in
 * _ESWebLogin, and the external flows pass their results to the client as an ExternalModel cached
 * in WebCache. Logged-in actions use the session state st and thisConn, and the login image code
 * waits in session under ImgCode between GetImgCode and the login check.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeltaTra;
using ESBasic;
using CLDBCommon;
using EsWeb.Utility.ESWebCore;
using System.Threading;
using Fleck;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Caching.Memory;
using System.Data;
using System.Web;
using EsWeb.Models;
using System.ServiceModel;
using EsWeb.Utility;
using Microsoft.AspNetCore.Http;
using SoapCore;
using System.Text;
using Microsoft.Extensions.Primitives;
using System.Xml.Linq;
using System.Security.Claims;

namespace EsWeb.Controllers
{
    /// <summary>
    /// Actions marked AllowAnonymous opt out of the class-level Auth attribute and build their own
    /// pre-login connection state; the other actions read the session's st, thisConn and UserId.
    /// </summary>
    [Auth]
    public class UserController : BaseApiController
    {
        
        /// <summary>
        /// Checks the image code, maps the hash flags to a login type, resolves the database when
        /// none is given, then delegates to _ESWebLogin. A bad image code returns -99, a user who
        /// has to pick an application gets ret 1 with message next and dbNames, and any exception
        /// comes back as -1 with the full exception text.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public ApiResult Login(string uid, string pw, string db, string code = "", bool save = false, bool store = false, string imgCode="" , int clnType=0, bool useSM3 = true, bool useMD5= false)
        {
            try
            {
                if (!VerigyImgCode(imgCode))
                {
                    return Api(-99, Util.GetString(mRm, "R84306"));
                }

                // The type passed to _ESWebLogin is 1 when useMD5 is set, otherwise 3 when useSM3
                // is set, otherwise 0. useMD5 wins when both are true, so the defaults (useSM3
                // true, useMD5 false) give 3.
                int type = 0;
                if(useMD5)
                {
                    type = 1;
                }
                else if(useSM3)
                {
                    type = 3;
                }

                // With no database named, the user's global account decides it: exactly one
                // non-empty database is used directly, and anything else stops here with next. For
                // example, databases A and B give dbNames listing both apps with alias and icon,
                // while no databases at all give dbNames null.
                if (string.IsNullOrEmpty(db))
                {
                    // This connection serves only the database lookup and is closed in finally
                    // before the login itself runs.
                    var connState = GetConnBeforeLogin("", 0, db);
                    try
                    {
                        connState.loginInfo.workDir = Util.MapPath("~/chart/");
                        var dbs = DBHelper.GetGlobalUserDb(connState, uid);
                        object usernames = null;
                        if (dbs.Count > 1)
                        {
                            // Only apps whose Db is among the user's databases are listed. An app
                            // without an Icon falls back to Images/AppIcon/0.png; any other icon
                            // goes through Util.DynamicImgPath.
                            usernames = EsWeb.Utility.CacheHelper.GetApps(connState).Where(t => dbs.Contains(t.Db)).Select(t => new
                            {
                                db = t.Db,
                                appName = t.AppName,
                                alias = t.Alias,
                                icon = string.IsNullOrEmpty(t.Icon) ? "Images/AppIcon/0.png" : Util.DynamicImgPath(t.Icon)
                            });
                        }
                     

                        // A single entry that is empty also gets the next reply, and its dbNames
                        // is null because the app list is built only for more than one database.
                        if (dbs.Count == 1 && dbs[0] != "")
                        {
                            db = dbs[0];
                        }
                        else
                        {
                            return Api(1, "next", new { dbNames = usernames });
                        }
                    }
                    finally
                    {
                        CloseConnBeforeLogin(connState);
                    }
                }


                
                // The last argument true is also passed by the SMS, token and app-switch logins,
                // while outerLogin passes false.
                var res = _ESWebLogin(uid, pw, db, type, code, save, store, clnType,true);
                // The image code is cleared after every attempt except when ret is -4, or when ret
                // is -1 and the reply data carries loginErr equal to eslRes20; in those cases the
                // same session code stays valid for the next try. The data is round-tripped
                // through JSON so that loginErr can be read from whatever object _ESWebLogin
                // returned.
                if (res.ret != -4)
                {
                    if (!((res.ret == -1 && res.data != null && JsonConvert.DeserializeAnonymousType(JsonConvert.SerializeObject(res.data), new { loginErr = 0 }).loginErr == (int)CESEnum_LoginErrResult.eslRes20)))
                    {
                        ClearImgCode();
                    }
                 
                }
                return res;
            }
            catch (Exception ex)
            {
                return Api(-1, ex.ToString());
            }
        }



        /// <summary>
        /// Ends a session without logging in. sesId_Db is split on '_' into the session id and the
        /// database, so "s42_Sales" gives session s42 in database Sales; R84684 is passed as the
        /// reason. An empty argument returns plain success.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public ApiResult Terminate(string sesId_Db)
        {
            if (string.IsNullOrEmpty(sesId_Db))
            {
                return Api();
            }

            var arr = sesId_Db.Split('_');
            var connState = GetConnBeforeLogin("", 0, arr[1]);
            cESM m = new cESM();
            m.Connect(connState);
            m.TerminateSession(arr[0], Util.GetString(mRm, "R84684"));
            return Api();
        }

        /// <summary>
        /// Keeps the session's check time current. It returns -1 when there is no connection, and
        /// it swallows any error from the cache update, so the call still reports success.
        /// </summary>
        [AllowAnonymous]
        public ApiResult RefreshCheckConnTime()
        {
            if (thisConn == null)
            {
                return Api(-1, "");
            }

            try
            {
                SetSessionCheckTime();
            }
            catch
            {

            }
            return Api();
        }

        /// <summary>
        /// Writes checkTime to the cache unless the stored value is already DateTime.MinValue. Once
        /// Logout has written MinValue by passing minValue true, later refreshes leave it there.
        /// Otherwise the method stores MinValue when minValue is true and the current time when it
        /// is false.
        /// </summary>
        private void SetSessionCheckTime(bool minValue=false)
        {
            if (Cache.Get<DateTime>("checkTime") == DateTime.MinValue)
            {
                return;
            }
            Cache.Set("checkTime", minValue ? DateTime.MinValue : DateTime.Now);
             

        }

        /// <summary>
        /// Reports two settings before login: useGLB is true only when UseGlobalLoginUI is "1",
        /// which is also its default, and app is the App setting or empty.
        /// </summary>
        [AllowAnonymous]
        public ApiResult GetWebConfigOnInit()
        {
            bool useGLB = Util.GetSetting("UseGlobalLoginUI", "1") == "1";
            string app = Util.GetSetting("App", "");
            var data = new
            {
                useGLB,
                app
            };
            return Api(data);
        }

        /// <summary>
        /// Succeeds only when WebSocketType is "2" and LoginStatusVerify is "1". If either is
        /// missing or different, the reply is -1 with an empty message.
        /// </summary>
        public ApiResult UseLoginStatusVerify()
        {
            if (Util.GetSetting("WebSocketType", "0") != "2")
            {
                return Api(-1, "");
            }

            if (Util.GetSetting("LoginStatusVerify", "0") != "1")
            {
                return Api(-1, "");
            }
            return Api();
        }

        /// <summary>
        /// Rewrites each style's JSON Content so that inline base64 background images become files
        /// under chart/static and an unset background colour becomes transparent. Returns the same
        /// setting object, or null for null.
        /// </summary>
        private LoginSetting ChangeLoginCss(LoginSetting setting)
        {
            if(setting == null)
            {
                return null;
            }

            if(setting.Styles != null)
            {
                foreach(var style in setting.Styles)
                {
                    // jobj is parsed once from the original Content. The replacements below edit
                    // the Content text, not jobj, so the colour check still sees the original
                    // values.
                    var jobj = JObject.Parse(style.Content);

                    if (jobj["background-image"] != null)
                    {
                        // Only a value that is exactly url(data:image/<ext>;base64,<data>)
                        // matches, because the pattern is anchored at both ends;
                        // url(data:image/png;base64,...) gives ext png.
                        var match = Regex.Match(jobj["background-image"].ToString(), "^url\\(data:image/(?<ext>.*?);base64,(?<b64>.*?)\\)$");
                        if (match.Success)
                        {
                            string ext = match.Result("${ext}");
                            byte[] bts = Convert.FromBase64String(match.Result("${b64}"));
                            // The file name is the MD5 of the decoded bytes plus the extension.
                            // The same image therefore always maps to one file and is written only
                            // once; later calls find the file and skip the save.
                            string fw = "chart/static/" + Util.Md5(bts) + "." + ext;
                            string fp = Util.MapPath("~/" + fw);
                            if (!System.IO.File.Exists(fp))
                            {
                                Util.Save(bts, fp);
                            }
                            // The whole matched data URL in Content is replaced by
                            // url('chart/static/<md5>.<ext>'), a path relative to the site root.
                            style.Content = style.Content.Replace(match.Value, "url('" + (fw) + "')");
                        }
                    }

                    if(jobj["background-color"] != null && jobj["background-color"].ToString() == "unset")
                    {
                        // The text replacement matches only the compact form
                        // "background-color":"unset" with no spaces around the colon. Content
                        // written with other spacing is left unchanged, even though jobj saw
                        // unset.
                        style.Content = style.Content.Replace("\"background-color\":\"unset\"", "\"background-color\":\"transparent\"");
                    }
                }
            }
            

            return setting;
        }

        /// <summary>
        /// Turns each ad's inline base64 Img into a file under chart/static named by the MD5 of its
        /// bytes, and sets Img to that relative path. Null or empty lists, and ads without a data
        /// image, pass through unchanged.
        /// </summary>
        private List<Ad> ChangeAdImg(List<Ad> ads)
        {
            if (ads == null || ads.Count == 0)
            {
                return ads;
            }   
            foreach (var ad in ads)
            {
                if (!string.IsNullOrEmpty(ad.Img))
                {
                    // Unlike the style pattern, this one is not anchored at the start, so text
                    // before data:image is allowed. Img is then replaced as a whole by the file
                    // path, which drops that prefix.
                    var match = Regex.Match(ad.Img, "data:image/(?<ext>.*?);base64,(?<b64>.*?)$");
                    if (match.Success)
                    {
                        string ext = match.Result("${ext}");
                        byte[] bts = Convert.FromBase64String(match.Result("${b64}"));
                        string fw = "chart/static/" + Util.Md5(bts) + "." + ext;
                        string fp = Util.MapPath("~/" + fw);
                        if (!System.IO.File.Exists(fp))
                        {
                            Util.Save(bts, fp);
                        }

                        ad.Img = fw;
                    }
                }
            }


            return ads;
        }



        /// <summary>
        /// Builds everything the login page shows for one application: system login texts, login
        /// ways and QR links, features, ads, page styles, title and, optionally, notices. The
        /// application comes from app or else the App setting. With neither, or when no application
        /// matches by name or alias, the reply is empty success.
        /// </summary>
        [AllowAnonymous]
        public ApiResult LoginPage(string app)
        {
            if (string.IsNullOrEmpty(app))
            {
                app = Util.GetSetting("App", "");
            }

            if (string.IsNullOrEmpty(app))
            {
                return Api();
            }
            var st1 = GetConnBeforeLogin("", 0, "ESSystem");
            try
            {
                ESSysSettingRepo sysRepo = new ESSysSettingRepo();
                cESSysSetting setting = null;
                int retryCount = 0;
                // Reading the system options is tried up to four times, sleeping 5, 10, 15 and
                // then 20 seconds after each failure, so a silent system database can hold the
                // request for about 50 seconds. Each try takes a fresh connection state. An error
                // text containing the connection-does-not-exist message also calls
                // StateManager.GetStaticConn before the next try.
                while (setting == null && retryCount < 4)
                {
                    st1 = GetConnBeforeLogin("", 0, "ESSystem");
                    sysRepo.Connect(st1);
                    setting = sysRepo.GetOption(false);
                    if (setting == null)
                    {
                        retryCount++;
                        Thread.Sleep(5000 * retryCount);
                        if (sysRepo.ErrInfo.ToString().Contains("连接不存在。"))
                        {
                            EsWeb.Models.StateManager.GetStaticConn();
                        }

                    }
                }

                var loginTitle = new
                {
                    LoginTitle = setting.LoginTitle,
                    LoginWindowCaption = setting.LoginWindowCaption,
                    LoginNewsUrl = setting.LoginNewsUrl,
                    LoginImage = setting.LoginImage,
                    HideESHelper = setting.HideESHelper,

                };
                ESApplicationRepo repo = new ESApplicationRepo();
                repo.Connect(st1);
                // The application is looked up first by name and then by alias, the same order
                // that GetESApp and getDbName use.
                var a1 = repo.GetOne(app);
                if (repo.ErrNumber != 0)
                {
                    EchoError(repo);
                }
                if (a1 == null || a1.AppId == 0)
                {
                    a1 = repo.GetOne(CESEnum_KeyName.appalias, app);
                    if (repo.ErrNumber != 0)
                    {
                        EchoError(repo);
                    }
                }
                if (a1 == null || a1.AppId == 0)
                {
                    return Api();
                }
                string db = a1.Db;
                // From here on, st1 points at the application's own database, so the home, Wx,
                // Ding and notice repositories read that application's data.
                st1.db = db;
                ESHomeRepo homeRepo = new ESHomeRepo();
                homeRepo.Connect(st1);
                var m = homeRepo.GetOne(false, false);
                if (m == null)
                {
                    EchoError(homeRepo);
                }

                var loginWays = new List<string>();

                string dingQrLogin=null, wxQrLogin=null;

                // sms is offered only when the application both uses SMS and allows SMS login.
                if(m.UseSms && m.SmsLogin)
                {
                    loginWays.Add("sms");
                }

                var wxRepo = new WxAppRepository(st1);
                var wxApp = wxRepo.GetOneByAppId(a1.AppId);
                if (wxApp != null && wxApp.Id != 0 && wxApp.ScanLogin)
                {
                    // The scan-login URL is the app URL with AppLogin/ inserted after the WxLink
                    // segment, which is matched ignoring case; /base/WxLink/abc becomes
                    // /base/WxLink/AppLogin/abc. Without that segment, the URL is used as it is.
                    var index = wxApp.Url.IndexOf("/WxLink/", StringComparison.CurrentCultureIgnoreCase);
                    wxQrLogin = index == -1 ? wxApp.Url : (wxApp.Url.Substring(0, index) + "/WxLink/AppLogin/" + wxApp.Url.Substring(index + "/WxLink/".Length));

                    loginWays.Add("wx");
                }


                var dingRepo = new DingAppRepository(st1);
                var dingApp = dingRepo.GetOneByAppId(a1.AppId);
                if (dingApp != null && dingApp.Id != 0 && dingApp.ScanLogin)
                {
                    // Same rewrite as the Wx link, inserting AppLogin/ after the DingLink segment.
                    var index = dingApp.Url.IndexOf("/DingLink/", StringComparison.CurrentCultureIgnoreCase);
                    dingQrLogin = index == -1 ? dingApp.Url : (dingApp.Url.Substring(0, index) + "/DingLink/AppLogin/" + dingApp.Url.Substring(index + "/DingLink/".Length));
                        
                    loginWays.Add("ding");
                }

                // GetVerInfo(true) reads the aaInfo and then drops the cached copy, so the next
                // caller loads it afresh.
                var verInfo = GetVerInfo(true);

                // The image code is required at login when verifyCodeAtLogin starts with 1, the
                // same test that GetImgCode makes.
                var verif = Util.GetSetting("verifyCodeAtLogin", "").StartsWith("1");
                object info = new
                {
                    regUserEnabled = m.RegUserEnabled,
                    savePwdAllowed = setting.SavePwdAllowed,
                    showAutoLogin = setting.ShowAutoLogin,
                    regEmailRequired = setting.RegEmailRequired,
                    verifyCodeAtLogin = verif,
                    appName = app,
                    defaultUser = Util.GetSetting("DefaultUser", ""),
                    loginTitle,
                    resetPwd = setting.ResetPwd,
                    showNews = Util.GetSetting("showNews","1")=="1",
                    useNotice = m.UseNotice,
                    loginQrs = new { types = loginWays, dingQrLogin, wxQrLogin},
                    feature = verInfo.feature,
                    pwdTip=Util.GetPwdTip(st1),
                };

                // Ads come from the application's WebSetting. Only when it has none are the
                // system-wide Ads used, keeping those with View equal to 1. An empty WebSetting
                // string gives a default WebSetting.
                var webSetting = string.IsNullOrEmpty(m.WebSetting) ? new WebSetting() : JsonConvert.DeserializeObject<WebSetting>(m.WebSetting);
                if (webSetting.Ads == null || webSetting.Ads.Count == 0)
                {
                    if(!string.IsNullOrEmpty(setting.Ads))
                    {
                        List<Ad> ads = JsonConvert.DeserializeObject<List<Ad>>(setting.Ads);
                        if(ads!= null && ads.Count > 0)
                        {
                            webSetting.Ads = ads.Where(t=>t.View == 1).ToList();
                        }
                    }
                }

                // The page title falls back from the login title to the layout title, and then to
                // an empty string.
                var title = webSetting.Login == null ? "" : webSetting.Login.Title;
                if (string.IsNullOrEmpty(title))
                {
                    title = webSetting.Layout == null ? "" : webSetting.Layout.Title;
                }
                // Util.Mixin adds ads, loginSetting and title to info. The image conversions run
                // at this point and may write files under chart/static.
                info = Util.Mixin(info, new
                {
                    ads = ChangeAdImg(webSetting.Ads),
                    loginSetting = ChangeLoginCss(webSetting.Login),
                    title = title
                });

                // Notices are added as newsList only when the application uses notices; GetAll is
                // called with 1, -1 and an empty string.
                if (m.UseNotice)
                {
                    var noticeRepo = new ESNoticeRepo();
                    noticeRepo.Connect(st1);
                    var notices = noticeRepo.GetAll(1, -1, "");
                    if (notices == null)
                    {
                        EchoError(noticeRepo);
                    }

                    var value = notices.Select(t => new { id = t.Id, title = t.Title, noticeType = t.NoticeType, creTime = t.CreTime, t.DB });


                    info = Util.Mixin(info, new
                    {
                        newsList = value
                    });

                }

                return Api(info);
            }
            finally
            {
                CloseConnBeforeLogin(st1);
            }
            
        }

        /// <summary>
        /// Creates a login token in the named application's database, recorded against the client
        /// host from Request.UserHostName, and returns its text. An empty or unknown app gives
        /// empty success.
        /// </summary>
        [AllowAnonymous]
        public ApiResult LoginToken(string app)
        {
            if(string.IsNullOrEmpty(app))
            {
                return Api();
            }
            var connState = GetConnBeforeLogin("", 0, "ESSystem");
            try
            {
                var m = GetESApp(connState, app);
                if (m == null)
                {
                    return Api();
                }

                var ip = Request.UserHostName;
                var repo = new ESTokenRepo();
                repo.Connect(connState, m.Db);
                var ret = repo.Create(ip);
                return Api(new
                {
                    token = ret.Token
                });
            }
            finally
            {
                CloseConnBeforeLogin(connState);
            }
            
        }

        /// <summary>
        /// Lets the login page poll a token made by LoginToken, returning its text, state and
        /// device name. LoginByToken accepts the token only once its State is authed.
        /// </summary>
        [AllowAnonymous]
        public ApiResult GetTokenState (string app, string token)
        {
            if (string.IsNullOrEmpty(app)||string.IsNullOrEmpty(token))
            {
                return Api();
            }
            var connState = GetConnBeforeLogin("", 0, "ESSystem");
            try
            {
                var m = GetESApp(connState, app);
                if (m == null)
                {
                    return Api();
                }
                var repo = new ESTokenRepo();
                repo.Connect(connState, m.Db);
                var ret = repo.GetOne(token);
                return Api(new
                {
                    token = ret.Token,
                    state = ret.State,
                    deviceName = ret.DevName
                });
            }
            finally
            {
                CloseConnBeforeLogin(connState);
            }

        }   

        /// <summary>
        /// Finds an application first by name and then by alias. Returns null when neither lookup
        /// yields a record with a non-zero AppId, and reports repository errors through EchoError.
        /// </summary>
        private cESApplication GetESApp(CESTypeConnState st,string app)
        {
            ESApplicationRepo repo = new ESApplicationRepo();
            repo.Connect(st);
            var esApp = repo.GetOne(app);
            if (repo.ErrNumber != 0)
            {
                EchoError(repo);
            }
            if (esApp == null || esApp.AppId == 0)
            {
                esApp = repo.GetOne(CESEnum_KeyName.appalias, app);
                if (repo.ErrNumber != 0)
                {
                    EchoError(repo);
                }
            }
            if (esApp == null || esApp.AppId == 0)
            {
                return null; ;
            }

            return esApp;
        }


        /// <summary>
        /// Sends an SMS code, for password reset or SMS login, to the user whose phone matches. The
        /// reply is empty success whether or not a user was found and a code sent. -6 signals an
        /// expired password, and eslRes -2 signals a request too soon after the previous one.
        /// </summary>
        [AllowAnonymous]
        public ApiResult GetVerifyCodeSMS(string app, string phone,string countryCode)
        {
            // A phone that asks again within one minute of its cached time gets eslRes -2; for a
            // request 30 seconds after the last, last+60s is still ahead of now. The time is
            // cached before any other check, so even requests rejected below restart the minute.
            var time=WebCache.Get<DateTime>(phone);
            if (time.AddMinutes(1) > DateTime.Now)
            {
                return Api(new { eslRes = -2 });

            }

            WebCache.Set(phone, DateTime.Now, 5);

            // LimitRequest is keyed here by the client address, not by the phone, so one address
            // asking for many numbers uses a single key.
            LimitRequest($"ResetPw-{Request.req.GetUserHostAddress()}", 10, 10);

            if (string.IsNullOrEmpty(app)||string.IsNullOrEmpty(phone) )
            {
                return Api();
            }

            var st1 = GetConnBeforeLogin("", 0, "ESSystem");
            try
            {
                var m = GetESApp(st1, app);
                if (m == null)
                {
                    return Api();
                }
                ESHomeRepo homeRepo = new ESHomeRepo();
                homeRepo.Connect(st1);
                var h = homeRepo.GetOne(false, false);

                // Codes are sent only when the application uses SMS and allows either password
                // reset or SMS login.
                if (!h.UseSms || (!h.ResetPwd &&!h.SmsLogin))
                {
                    return Api();
                }

                st1.loginInfo.appId = m.AppId;

                // With a country code, the trimmed code is prefixed to the phone and that number
                // is tried first, then the bare phone; country code 44 and phone 7000 try 447000
                // and then 7000.
                var phone1 =string.IsNullOrEmpty( countryCode)?phone:(countryCode.Trim()+ phone);


                var repo = new ESUserRepo();
                repo.Connect(st1, m.Db);
                var user = repo.GetOne(phone1, CESEnum_UserFilterType.emailOrPhone);
                if (user == null || user.Id == 0)
                {
                    if (phone1 != phone)
                    {
                        user = repo.GetOne(phone, CESEnum_UserFilterType.emailOrPhone);
                    }
                }
                if (user == null || user.Id == 0)
                {
                    return Api();
                }


                // A linked user is reloaded by login through a repository connected without a
                // database override, and the expiry check and code use that record.
                if (user.LinkId > 0)
                {
                    var repo2 = new ESUserRepo();
                    repo2.Connect(st1);
                    user = repo2.GetOne(user.Login, CESEnum_UserFilterType.login);
                }

                // A user whose password has expired gets -6, with the login in accState, instead
                // of a code.
                if (repo.VerifyPwdExpried(user,false))
                {
                    return Api(-6, Util.GetString(mRm, "R83845"), new { accState = user.Login }, 200);
                }

                string vc = "";
                bool logout= false;

                // SetVerCode fills vc for the login. SendVerCode then receives vc with a recipient
                // string of name, id and the phone as looked up.
                if (!repo.SetVerCode(user.Login, 5, ref vc, ref logout))
                {
                    EchoError(repo);
                }

                var to = user.Name + "," + user.Id + "," + phone1;
                repo.SendVerCode(to, vc, 5);

            }
            finally
            {
                CloseConnBeforeLogin(st1);
            }

            return Api();
        }

        /// <summary>
        /// Logs in with a token made by LoginToken. The stored token text must equal the one
        /// supplied and its State must be authed; otherwise the reply is empty success. Exceptions
        /// return -1 with the message.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public ApiResult LoginByToken(string app, string token)
        {
            if(string.IsNullOrEmpty(app) || string.IsNullOrEmpty(token))
            {
                return Api();
            }
            var st1 = GetConnBeforeLogin("", 0, "ESSystem");
            try
            {
                var m = GetESApp(st1, app);
                if (m == null)
                {
                    return Api();
                }

                var repo = new ESTokenRepo();
                repo.Connect(st1, m.Db);
                var token1 = repo.GetOne(token);
                if(token1 != null && token1.Token == token && token1.State == ESEnum_TokenState.authed)
                {
                    var userRepo = new ESUserRepo();
                    userRepo.Connect(st1, m.Db);
                    var user = userRepo.GetOne(token1.UserLogin, CESEnum_UserFilterType.login);
                    // A linked user is reloaded through the system-database connection before the
                    // password-expiry check, so the check uses that record.
                    if(user.LinkId>0)
                    {
                        var repo2 = new ESUserRepo();
                        repo2.Connect(st1);
                        user = repo2.GetOne(token1.UserLogin, CESEnum_UserFilterType.login);
                    }
                    if (userRepo.VerifyPwdExpried(user,false))
                    {
                        return Api(-6, Util.GetString(mRm, "R83845"), new { accState = token1.UserLogin }, 200);
                    }
                    // Login type 2 with an empty password, the same call that the SMS login and
                    // the app switch make; app is passed as the database argument.
                    return _ESWebLogin(token1.UserLogin, "", app, 2, "", false, false,0, true);
                }
                return Api();
            }
            catch(Exception ex)
            {
                return Api(-1, ex.Message);
            }
            finally
            {
                CloseConnBeforeLogin(st1);
            }   
        }
        

        /// <summary>
        /// Logs in with a code sent by GetVerifyCodeSMS, looking up the phone the same way: country
        /// code plus phone first, then the bare phone. An unknown phone gives -1, a wrong code -16
        /// and an expired code -17.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public ApiResult LoginBySMS(string app,string phone,string countryCode,string code)
        {
            LimitRequest($"LoginBySMS-{app}-{phone}", 5, 10);

            if (string.IsNullOrEmpty(app) || string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(code))
            {
                return Api();
            }
            string userName = "";
            var connState = GetConnBeforeLogin("", 0, "ESSystem");
            try
            {
                var m = GetESApp(connState, app);
                if (m == null)
                {
                    return Api();
                }

                var fullPhone = string.IsNullOrEmpty(countryCode) ? phone : (countryCode.Trim() + phone);

                var userRepo = new ESUserRepo(); 
                userRepo.Connect(connState, m.Db);
                var user = userRepo.GetOne(fullPhone, CESEnum_UserFilterType.emailOrPhone);
                if (user == null || user.Id == 0)
                {
                    if (fullPhone != phone)
                    {
                        user = userRepo.GetOne(phone, CESEnum_UserFilterType.emailOrPhone);
                    }
                }
                if (user == null || user.Id == 0)
                {
                    return Api(-1, Util.GetString(mRm, "R83894"));
                }
                // The login name is taken from the app-level record before a linked user is
                // reloaded, and that name is what _ESWebLogin receives.
                userName = user.Login;

                if(user.LinkId > 0)
                {
                    // For a linked user, the code and its expiry are read from the ESSystem
                    // record.
                    userRepo.Connect(connState, "ESSystem");
                    user = userRepo.GetOne(user.Login, CESEnum_UserFilterType.login);
                }


                // The code comparison ignores case, and it runs before the expiry check, so a
                // wrong code reports -16 even when it has also expired. A SmsVCodeTime earlier
                // than now counts as expired.
                if (string.Compare(user.SmsVCode, code, true) != 0)
                {
                    return Api(-16, Util.GetString(mRm, "R83894"));  
                }

                if(user.SmsVCodeTime < DateTime.Now)
                {
                    return Api(-17, Util.GetString(mRm, "R81527")); 
                }


                return _ESWebLogin(userName, "", app, 2, "", false, false, 0, true);
            }
            catch(Exception ex)
            {
                return Api(-1, ex.Message);
            }
            finally
            {
                CloseConnBeforeLogin(connState);
            }
        }


        /// <summary>
        /// Tells the reset page which recovery routes a login has: bound phone, bound email, SMS
        /// reset, SMTP and allowKk. Nothing is offered unless the application allows password
        /// reset, and an unknown login gets all five as false.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public ApiResult ResetPwInfo(string app, string un)
        {
            if (string.IsNullOrEmpty(app) || string.IsNullOrEmpty(un))
            {
                return Api();
            }

            var connState = GetConnBeforeLogin("", 0, "ESSystem");
            try
            {
                var m = GetESApp(connState, app);
                if (m == null)
                {
                    return Api();
                }
                ESHomeRepo homeRepo = new ESHomeRepo();
                homeRepo.Connect(connState, m.Db);
                var h = homeRepo.GetOne(false,false);
                if (h == null)
                {
                    EchoError(homeRepo);
                }
                if (!h.ResetPwd)
                {
                    return Api();
                }

                var repo = new ESUserRepo();
                repo.Connect(connState, m.Db);
                var user = repo.GetOne(un,CESEnum_KeyName.UserSimpleLogin,null,false,false,false);
                if (user== null || user.Id == 0)
                {
                    return Api(new { phoneBind = false, emailBind = false, smsBind = false, smtp = false, allowKk = false });
                }
                var phoneBind = !string.IsNullOrEmpty(user.MobilePhone);
                var emailBind = !string.IsNullOrEmpty(user.Email);
                var smsBind=h.UseSms&&repo.GetResetPwdBySMS( un);
                var smtp=h.UseSmtp;
                var allowKk = false;
                
                string remoteIp = Request.UserHostName;
                if (remoteIp == "::1")
                {
                    remoteIp = "127.0.0.1";
                }
                // allowKk is true only for the login admin, in any letter case, when both the
                // client and the database server are the local machine.
                if ("admin".Equals(un, StringComparison.CurrentCultureIgnoreCase) && ComputerHelper.IsLocalHost(remoteIp) && ComputerHelper.IsLocalHost(connState.server))
                {
                    allowKk = true;
                }

                return Api(new { phoneBind, emailBind, smsBind, smtp, allowKk});
            }
            catch(Exception ex)
            {
                return Api(-1, ex.Message);
            }
            finally
            {
                CloseConnBeforeLogin(connState);
            }

        }


        /// <summary>
        /// Returns the department tree for the registration form, or empty success when
        /// self-registration is off on the default database. An empty app reads the ESSystem
        /// departments.
        /// </summary>
        [AllowAnonymous]
        public ApiResult GetDepts(string app)
        {
            var connState = GetConnBeforeLogin("", 0, "");
            try
            {
                ESHomeRepo homeRepo = new ESHomeRepo();
                homeRepo.Connect(connState);
                if (!homeRepo.GetOne(false, false).RegUserEnabled)
                {
                    return Api();
                }

                if (string.IsNullOrEmpty(app))
                {
                    app = "ESSystem";
                }
                else
                {
                    app = getDbName(app);

                    if (string.IsNullOrEmpty(app))
                    {
                        return Api();
                    }

                }

                var repo = new ESDeptRepo();
                repo.Connect(connState, app);
                var items = repo.GetList() as List<ESDept>;
                if (items == null)
                {
                    EchoError(repo);
                }
                // Each department's dotted Path is walked from the root, creating missing nodes;
                // paths 1, 1.3 and 1.3.7 nest as 1 > 3 > 7. A node whose own record comes later,
                // or never, is created with only its Id, and its Name and Data are set when the
                // record arrives. List order therefore does not matter.
                MenuItem root = new MenuItem();
                foreach (var item in items)
                {
                    var tn = root;
                    foreach (var key in item.Path.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var child = tn.Children.Where(m => m.Id == key).FirstOrDefault();
                        if (child == null)
                        {
                            child = new MenuItem() { Id = key };
                            tn.Children.Add(child);
                        }
                        tn = child;
                    }
                    tn.Name = item.Name;
                    tn.Data = item.Path;
                }

                return Api(new { items = root.Children });
            }
            finally
            {
                CloseConnBeforeLogin(connState);
            }
        }


        /// <summary>
        /// Registers a user in one application or, with no app, as a global user awaiting audit.
        /// Returns -1 when registration is disabled, eslRes -1 when app is given but the state has
        /// no database, and eslRes holding the uniqueness message when the user clashes.
        /// </summary>
        [AllowAnonymous]
        public ApiResult Reg(string app, string fst, string lst, string name, string un, string pw, string dept, int deptId = 0, string email = "", string mobile = "", string note = "")
        {
            app = getDbName(app);

            var connState = GetConnBeforeLogin("", 0, app);
            try
            {
                ESHomeRepo homeRepo = new ESHomeRepo();
                homeRepo.Connect(connState);
                if (!homeRepo.GetOne(false, false).RegUserEnabled)
                {
                    return Api(-1, "");
                }


                
                if (!string.IsNullOrEmpty(app) && string.IsNullOrEmpty(connState.db))
                {
                    return Api(new { eslRes = -1 });
                }

                var user = new ESUser();
                user.Name = name;
                user.Login = un;
                user.FirstName = fst;
                user.LastName = lst;
                user.Pwd = pw;
                user.MobilePhone = mobile;
                user.Email = email;
                user.DeptName = dept;
                user.DeptId = deptId;
                user.UserDesc = note;
                user.UType = CESEnum_UserType.isUser;


                var repo = new ESUserRepo();
                // An empty app checks uniqueness in ESSystem; otherwise an empty database name is
                // passed to Connect.
                repo.Connect(connState, string.IsNullOrEmpty(app) ? "ESSystem" : "");
                var checkMsg = "";
                if (!repo.CheckUnique(user, ref checkMsg))
                {
                    return Api(new { eslRes = checkMsg });
                }

                // An unknown department name is kept by appending it to UserDesc. For example,
                // note hi and dept Ops with no Ops department give UserDesc hi,Ops, and DeptId
                // stays as given.
                if (!string.IsNullOrEmpty(user.DeptName))
                {
                    if (!SetRegDept(connState, user, string.IsNullOrEmpty(app) ?"ESSystem":connState.db))
                    {
                        user.UserDesc += "," + user.DeptName;
                    }
                }

                // A global registration must be unique in every application database. The first
                // clash returns -1 as errnum:message In App: [db], and the user is saved to
                // ESSystem only after all checks pass.
                if (string.IsNullOrEmpty(app))
                {
                    user.Id = 0;
                    user.RegState = CESEnum_UserRegState.toBeAudited;
                    user.AccState = 2; //locked

                    ESApplicationRepo appRepo = new ESApplicationRepo();
                    appRepo.Connect(connState, "ESSystem");
                    foreach (var a in appRepo.GetAll())
                    {
                        repo.Connect(connState, a.Db);
                        var appCheckMsg = "";
                        if (!repo.CheckUnique(user, ref appCheckMsg))
                        {
                            return Api(-1, $"{repo.ErrNumber}:{appCheckMsg}  In App: [{a.Db}]");
                        }
                    }

                    repo.Connect(connState, "ESSystem");
                    if (!repo.SaveGlobalUser(ref user))
                    {
                        EchoError(repo);
                    }
                }
                else
                {
                    // In both branches, Id is reset to 0 before saving.
                    user.Id = 0;
                    if (!repo.Reg(ref user))
                    {
                        EchoError(repo);
                    }
                }



                
            }
            finally
            {
                CloseConnBeforeLogin(connState);
            }
     
            return Api();
        }

        /// <summary>
        /// Sets DeptId from the first department in db whose Name equals DeptName exactly,
        /// case-sensitive. Returns false when the list cannot be read or nothing matches, leaving
        /// DeptId as it was.
        /// </summary>
        private bool SetRegDept(CESTypeConnState st, ESUser user,string db)
        {
            ESDeptRepo deptRepo = new ESDeptRepo();
            deptRepo.Connect(st, db);
            var depts = deptRepo.GetList();
            if (depts == null)
            {
                return false;
            }

            var dept = depts.Where(t => t.Name == user.DeptName).FirstOrDefault();
            if(dept!=null)
            {
                user.DeptId = dept.Id;
                return true;
            }

            return false;
        }



        /// <summary>
        /// Tells the client over the web socket, marks checkTime as MinValue, then runs BaseLogOut.
        /// Any error is swallowed and success is returned, as it also is when no connection exists.
        /// </summary>
        [AllowAnonymous]
        public ApiResult Logout()
        {
            if (thisConn == null)
            {
                return Api();
            }

            try
            {
                // This runs before BaseLogOut, while st still carries the session id that
                // addresses the message.
                WebSocketConfig.SendMsg2Client(st.loginInfo.sesId, "{\"eSop\":" + (int)MesopType.msgInMes + "}");
                SetSessionCheckTime(true);
                BaseLogOut();
            }
            catch
            {

            }
            return Api();
        }

        /// <summary>
        /// Moves the logged-in user to another application database without a password. This is
        /// allowed when the user is linked and db is among its global databases, or when the home
        /// setting ConsolidatedAccount is on and the same login in db passes curUser.VerifyPwd.
        /// Otherwise it returns empty success and leaves the session as it was.
        /// </summary>
        public ApiResult ChangeApp(string db)
        {
            var connState = st;

            var visitAble = false;

            var urPp = new ESUserRepo();
            urPp.Connect(connState);
            var curUser = urPp.GetOne(connState.loginInfo.userId);
            if (curUser.LinkId > 0)
            {
                var dbs = DBHelper.GetGlobalUserDb(connState, connState.loginInfo.userLogin);
                if (dbs.Contains(db))
                {
                    visitAble = true;
                }
            }

            if (!visitAble)
            {
                var repo = new ESHomeRepo();
                repo.Connect(connState);
                if (repo.GetOne(true, false).ConsolidatedAccount)
                {
                    var userRepo = new ESUserRepo();
                    userRepo.Connect(connState, db);
                    var user = userRepo.GetOne(connState.loginInfo.userLogin, CESEnum_KeyName.login, null, false, false, false);
                    if (curUser.VerifyPwd(user))
                    {
                        visitAble = true;
                    }
                }
            }



            if (!visitAble)
            {
                return Api();
            }


            // Only after access is confirmed is the client notified and the current session logged
            // out; a type-2 login then opens the session in db.
            WebSocketConfig.SendMsg2Client(connState.loginInfo.sesId, "{\"eSop\":" + (int)MesopType.msgInMes + "}");
            WebCore.Logout(connState, thisConn.localDba);
            return _ESWebLogin(connState.loginInfo.userLogin, "", db, 2, "", false, false, 0, true);


        }




        /// <summary>
        /// Switches the session between the user's own identity and a client the user acts for.
        /// With id 0 while acting as agent, it returns to the agent's own account. Otherwise id
        /// must be one of GetAgentClients' values, and the session takes that user's identity and
        /// admin flags. Both paths record the change through ESSessionRepo, save the connection to
        /// session and write a log entry.
        /// </summary>
        public ApiResult AgentLogin(int id = 0)
        {
           

            if (st.loginInfo.workAsAgent && id == 0)
            {
                // The agent's own record is loaded by agentId, and the session is released from
                // acting on behalf before the identity fields are restored.
                var userRepo = new ESUserRepo();
                userRepo.Connect(st);
                var user = userRepo.GetOne(st.loginInfo.agentId, null, true, false, true, false);
                if (user == null)
                {
                    EchoError(userRepo);
                }

                ESSessionRepo sessionRepo = new ESSessionRepo();
                sessionRepo.Connect(st);
                if (!sessionRepo.UnBehalf(st.loginInfo.sesId))
                { 
                    EchoError(sessionRepo);
                }


                var userState = st;
                // Returning clears the three agent fields and takes the identity and every role
                // flag from the agent's own record.
                userState.loginInfo.agentId = 0;
                userState.loginInfo.agentLogin = "";
                userState.loginInfo.agentName = "";
                userState.loginInfo.userId=user.Id;
                userState.loginInfo.userLogin = user.Login;
                userState.loginInfo.userName = user.Name;
                userState.loginInfo.workAsAgent = false;
                userState.loginInfo.isAdmin = user.IsAdministrator;
                userState.loginInfo.isDeptAdmin = user.IsDeptAdmin;
                userState.loginInfo.isProcessAdmin = user.IsProcAdmin;
                userState.loginInfo.isAuthAdmin = user.IsAuthAdmin;
                userState.loginInfo.isDesigner = user.IsDesigner;
                userState.loginInfo.isNoticeAdmin = user.IsNoticeAdmin;
                userState.loginInfo.isLogAdmin = user.IsLogAdmin;
                userState.loginInfo.isNfsAdmin = user.IsNfsAdmin;
                userState.loginInfo.isDeptNfsAdmin = user.IsDeptNfsAdmin;
                userState.loginInfo.isAIUser = user.IsAIUser;


                // The rebuilt state becomes the connection's state and is saved to session, so
                // later requests see the new identity.
                thisConn.m_stateForBradeTix = userState;
                SaveConn2Session();

                var fmtMsg = Util.FmtRes(mRm.GetString("R84263"), userState.loginInfo.agentName, userState.loginInfo.userName);
                Util.AddLog(st, mRm.GetString("R84261") + " - " + mRm.GetString("R84262"), (fmtMsg));
               

            }
            else
            {
                // The client list values are compared as strings, so id is converted with
                // ToString. An id not in the list is reported as no auth.
                if(!GetAgentClients().Exists((t => t.Value == id.ToString())))
                {
                    EchoError(-1, "no auth.");
                }


                ESUserRepo userRepo = new ESUserRepo();
                userRepo.Connect(st);
                var user = userRepo.GetOne(id);
                if (user == null)
                {
                    EchoError(userRepo);
                }

                ESSessionRepo sessionRepo = new ESSessionRepo();
                sessionRepo.Connect(st);
                if (!sessionRepo.OnBehalf(st.loginInfo.sesId, id))
                {
                    EchoError(sessionRepo);
                }

                var userState = st;
                // The three agent fields are copied from the current identity before the user
                // fields are replaced. Keep this order so that they hold the caller's own id,
                // login and name.
                userState.loginInfo.agentId = st.loginInfo.userId;
                userState.loginInfo.agentLogin = st.loginInfo.userLogin;
                userState.loginInfo.agentName = st.loginInfo.userName;
                userState.loginInfo.userId = user.Id;
                userState.loginInfo.userLogin = user.Login;
                userState.loginInfo.userName = user.Name;
                userState.loginInfo.workAsAgent = true;
                userState.loginInfo.isAdmin = user.IsAdministrator;
                userState.loginInfo.isDeptAdmin = user.IsDeptAdmin;
                userState.loginInfo.isProcessAdmin = user.IsProcAdmin;
                userState.loginInfo.isAuthAdmin = user.IsAuthAdmin;
                userState.loginInfo.isDesigner     = user.IsDesigner;
                userState.loginInfo.isLogAdmin     = user.IsLogAdmin;
                userState.loginInfo.isNfsAdmin     = user.IsNfsAdmin;
                userState.loginInfo.isDeptNfsAdmin = user.IsDeptNfsAdmin;
                userState.loginInfo.isAIUser     = user.IsAIUser;

                thisConn.m_stateForBradeTix = userState;
                SaveConn2Session();

                var fmtMsg = Util.FmtRes(mRm.GetString("R84263"), userState.loginInfo.agentName, userState.loginInfo.userName);
                Util.AddLog(st, mRm.GetString("R84261") + " - " + mRm.GetString("R84262"),  (fmtMsg));

            }

            return Api();
        }

        public ApiResult GetUserInfo(bool getMenu = true)
        {
            // getMenu is passed straight through to BaseGetUserInfo.
            return BaseGetUserInfo(null, null, getMenu);
            
        }


        /// <summary>
        /// Waits for the system options with the same four-try retry as LoginPage, then replies
        /// with useSM3 false.
        /// </summary>
        public ApiResult GetSysSetting()
        {
            var connState = GetConnBeforeLogin("", 0, "ESSystem");
            ESSysSettingRepo sysRepo = new ESSysSettingRepo();
            cESSysSetting setting = null;
            int retryCount = 0;
            while (setting == null && retryCount < 4)
            {
                connState = GetConnBeforeLogin("", 0, "ESSystem");
                sysRepo.Connect(connState);
                setting = sysRepo.GetOption(false);
                if (setting == null)
                {
                    retryCount++;
                    Thread.Sleep(5000 * retryCount);
                    if (sysRepo.ErrInfo.ToString().Contains("连接不存在。"))
                    {
                        EsWeb.Models.StateManager.GetStaticConn();
                    }

                }
            }


            return Api(new { useSM3 = false });

        }

        /// <summary>
        /// Combines the user's NoAgent and PwdNoChange flags with the application's
        /// EnableUserAutoTask.
        /// </summary>
        public ApiResult GetUserSetting()
        {
            ESUserRepo userRepo = new ESUserRepo();
            userRepo.Connect(st);
            var user = userRepo.GetOne(st.loginInfo.userId, null, true, false, true, false);
            if (user == null)
            {
                EchoError(userRepo);
            }
            var appRepo = new ESHomeRepo();
            appRepo.Connect(st);
            var app = appRepo.GetOne(true, false);
            if (app == null)
            {
                EchoError(appRepo);
            }

            return Api(new { noAgent = user.NoAgent, pwdNoChange = user.PwdNoChange ,userAutoTask=app.EnableUserAutoTask});

        }



        /// <summary>
        /// all 0 lists the current user's plans by calling GetListPlan with the user id and 0; any
        /// other value calls it with 0 and -1. Each plan's schedule is returned as its Description
        /// text.
        /// </summary>
        public ApiResult GetTaskList(int all=0)
        {
            var repo = new ESAFPlanRepo();
            repo.Connect(st);
            var plans = repo.GetListPlan(all==0?st.loginInfo.userId:0, all==0?0:-1);
            if (plans == null)
            {
                EchoError(repo);
            }
            var items = plans.Select(t => new
            {
                id = t.Id,
                name = t.Name,
                rtNames = t.RtNames,
                desc = t.Schedule.Description(),
                userName=t.UserName,
                creatorName=t.CreatorName,
                enable = t.Enable,
            });

            return Api(items);
        }

        /// <summary>
        /// Returns one plan with its full schedule for editing; the schedule description is filled
        /// only when Cycle is above 0.
        /// </summary>
        public ApiResult GetTask(int id)
        {
            var repo = new ESAFPlanRepo();
            repo.Connect(st);
            var plan = repo.GetOnePlan(id);
            if (plan == null)
            {
                EchoError(repo);
            }

            var task = new
            {
                id = plan.Id,
                name=plan.Name,
                schedule =new
                {
                    cycle = plan.Schedule.Cycle,
                    cycleNum = plan.Schedule.CycleNum,
                    wks = plan.Schedule.Wks,
                    monthDay=plan.Schedule.MonthDay,
                    timesOneDay=plan.Schedule.TimesOneDay,
                    startTime = plan.Schedule.StartTime,
                    endTime=plan.Schedule.EndTime,
                    interval = plan.Schedule.Interval,
                    valUnit =plan.Schedule.ValUnit,
                     months= plan.Schedule.Months,
                    desc= plan.Schedule.Cycle>0? plan.Schedule.Description():"",
                    baseTime=plan.Schedule.BaseTime,
                    customInterval=plan.Schedule.CustomInterval,
                         customUnit=plan.Schedule.CustomUnit,
                    times = plan.Schedule.Times
                },
                rtIds=plan.RtIds,
                rtNames=plan.RtNames,
                userId=plan.UserId,
                userName=plan.UserName,
                validNotNull=plan.ValidNotNull,
                tempSave = plan.TempSave

            };


            return Api(task);

        }

        /// <summary>
        /// Creates or updates a task plan, saves one copy per target user, then tells clients to
        /// refresh the check list. Type is 0 without users and 1 with them, and id 0 starts a new
        /// plan owned by the current user.
        /// </summary>
        public ApiResult SaveTask(int id = 0, string name="", string rtIds = "", string rtNames = "", List<NameValueParam<string, string>> users = null,
            bool validNotNull = false, ESSchedule schedule = null,bool tempSave=false)
        {
            var type = users == null || users.Count == 0 ? 0 : 1;
            var repo = new ESAFPlanRepo();
            repo.Connect(st);
            var plan = id== 0 ? new ESAFPlan() { CreatorId = st.loginInfo.userId, CreatorName = st.loginInfo.userName, Type = type } : repo.GetOnePlan(id);
            if (plan == null)
            {
                EchoError(repo);
            }



            plan.Name = name;
            plan.RtIds = rtIds;
            plan.RtNames = rtNames;
            // Fields that do not belong to the chosen cycle are cleared before saving. Weekdays
            // reset to seven zeros unless the cycle is weekly, months are emptied unless it is
            // monthly, and a single run per day forces Interval 1 and ValUnit 0.
            if (schedule.Cycle != CESEnum_TimeUnit.week)
            {
                schedule.Wks = "0000000";
            }
            if(schedule.Cycle != CESEnum_TimeUnit.month)
            {
                schedule.Months = "";
            }
            if (schedule.TimesOneDay == 1)
            {
                schedule.Interval = 1;
                schedule.ValUnit = 0;
            }
            plan.Schedule = schedule;
            plan.ValidNotNull = validNotNull;
            plan.TempSave = tempSave;

            // No users means the plan targets only the current user, and its type stays 0.
            if (users == null || users.Count == 0)
            {
                users = new List<NameValueParam<string, string>>();
                users.Add(new NameValueParam<string, string>() { Name = st.loginInfo.userName, Value = st.loginInfo.userId.ToString() });
            }
             
            if (users != null  && users.Count>0)
            {
                // The first user gets the loaded or new plan, which keeps its id when editing;
                // plan is then set to null, so each later user gets a fresh plan. With more than
                // one user, each name gets _<user name>. Editing plan 7 for A and B saves plan 7
                // as name_A and a new plan as name_B.
                foreach(var user in users)
                {
                    if (plan == null)
                    {
                        plan = new ESAFPlan() { CreatorId = st.loginInfo.userId, CreatorName = st.loginInfo.userName, Name = name, RtIds = rtIds, RtNames = rtNames, 
                            Schedule = schedule, ValidNotNull = validNotNull,TempSave=tempSave, Type = type };
                    }
                    if(users.Count>1)
                    {
                        plan.Name = name + "_" + user.Name;
                    }
                    plan.UserId = Convert.ToInt32(user.Value); 
                    if (!repo.Save(plan))
                    {
                        EchoError(repo);
                    }
                    plan = null;
                }

                // One refresh message is sent after all saves.
                Util.SendESMsg(thisConn.m_stateForBradeTix, CESEnum_IMesop.CESTypeRefeshCheckList, "");
            }


          
            return Api();
        }

        /// <summary>
        /// Deletes each plan id in list order, reporting a failed delete through EchoError, then
        /// sends a single check-list refresh message.
        /// </summary>
        public ApiResult DeleteTask(List<int> ids)
        {
            ESAFPlanRepo repoPre = new ESAFPlanRepo();
            repoPre.Connect(st);
            foreach (var id in ids)
            {
                if (!repoPre.DeleteById(id))
                {
                    EchoError(repoPre);
                }

            }

            Util.SendESMsg(thisConn.m_stateForBradeTix, CESEnum_IMesop.CESTypeRefeshCheckList, "");
            return Api();
        }




        /// <summary>
        /// Changes the logged-in user's password. A linked user's password is changed in ESSystem.
        /// Otherwise, domain users are refused with a message, and other users change it in the
        /// current database.
        /// </summary>
        public ApiResult ChangePw(string oldpw = "", string newpw = "")
        {
            var repo = new ESUserRepo();
            string un = st.loginInfo.userLogin;
            repo.Connect(st);
            var user = repo.GetOne(un, CESEnum_UserFilterType.login);
            if (repo.ErrNumber != 0)
            {
                EchoError(repo);
            }

            if (user.LinkId > 0)
            {
                var state = st;
                state.db = "ESSystem";
                repo.Connect(state);
                if(!repo.ChgPwd(oldpw, newpw, un))
                {
                    EchoError(repo);
                }
                
            }
            else
            {
                if (user.UType == CESEnum_UserType.isDomainUser)
                {
                    return Api(-1, "域用户不能修改密码");
                }
                if (!repo.ChgPwd(oldpw, newpw, un))
                {
                    EchoError(repo);
                }
            }
           
            
            return Api();
        }


        /// <summary>
        /// Handles the forced password change before a full login, using a token tk that points to
        /// a cached pair; a missing entry returns -1 with R84054. Item1 gives the database and
        /// Item2 the login, and both pass through getDbName.
        /// </summary>
        [AllowAnonymous]
        public ApiResult ChangePwFst(string tk, string oldpw="", string newpw = "")
        {
            var tks = WebCache.Get<Tuple<string, string>>(tk);
            if (tks == null)
            {

                return Api(-1, mRm.GetString("R84054"));
            }

            var db = getDbName(tks.Item1);
            var loginDb = getDbName(tks.Item2);

            var connState = GetConnBeforeLogin("", 0, db);

            var repo = new ESUserRepo();
            repo.Connect(connState);
            var user = repo.GetOne(loginDb, CESEnum_UserFilterType.login);
            if (repo.ErrNumber != 0)
            {
                EchoError(repo);
            }
            if (user.UType == CESEnum_UserType.isDomainUser)
            {
                return Api(-1, "域用户不能修改密码");
            }
            if (!repo.ChgPwd(oldpw, newpw, loginDb))
            {
                EchoError(repo);
            }

            // The cache entry is removed once the change succeeds, so tk works only once.
            WebCache.Remove<Tuple<string, string>>(tk);


            bool mustChgPwd = false;
            if (user.LinkId > 0)
            {
                repo.Connect(connState);//不过滤，要根据link来判断
            }
            if (!repo.CheckMustChgPwd(user.Id, ref mustChgPwd))
            {
                EchoError(repo);
            }
            // If the user still had to change the password, SetLoginTime is called for the user
            // id.
            if (mustChgPwd)
            {

                if (!repo.SetLoginTime(user.Id))
                {
                    EchoError(repo);
                }
            }

            // When login image codes are on, a new code is made, stored in session as ImgCode, and
            // returned as text in the reply.
            var verifyCodeAtLogin = Util.GetSetting("verifyCodeAtLogin", "");
            if (verifyCodeAtLogin.StartsWith("1"))
            {
                ESImgCode imgCode = new ESImgCode();
                // verifyCodeAtLogin has the form flag,num,type,i in digits; spaces are removed and
                // outer commas trimmed first. 1, 4, 2, 0 becomes 1,4,2,0, giving CharNum 4 and
                // CharMode 2. A value that does not match leaves ESImgCode's own defaults.
                var rg = Regex.Match(verifyCodeAtLogin.Replace(" ", "").Trim(new char[] { ' ', ',' }), @"^\d+,(?<num>\d+),(?<type>\d+),(?<i>\d+)$");
                if (rg.Success)
                {
                    imgCode.CharNum = int.Parse(rg.Result("${num}"));
                    imgCode.CharMode = int.Parse(rg.Result("${type}"));
                }

                string code = imgCode.GetRandomCode();

                

                Session.SetString("ImgCode", code);


                return Api(new { code });
            }

            return Api();
        }


        /// <summary>
        /// Sets a new password after checking a code from GetVerifyCode. An empty db means
        /// ESSystem, and names or aliases are resolved to a database. A failed check returns eslRes
        /// with VerifyCode's result, or eslRes11 when that result stayed 0.
        /// </summary>
        [AllowAnonymous]
        public ApiResult ResetPw(string uid,string db, string pw,string code)
        {
            // LimitRequest is keyed by database and login together.
            LimitRequest($"ResetPw-{db}-{uid}", 5, 10);

            if(string.IsNullOrEmpty(db))
            {
                db = "ESSystem";
            }
            db = getDbName(db);

            var connState = GetConnBeforeLogin("", 0, db);
            try
            {
                ESUserRepo repo = new ESUserRepo();
                repo.Connect(connState);
                CESEnum_LoginErrResult logRes = 0;
                if (!repo.VerifyCode(uid, code,ref logRes))
                {
                    return Api(new { eslRes = logRes == 0 ? CESEnum_LoginErrResult.eslRes11 : logRes });
                }
                // ChgPwd gets an empty old password and true as its last argument.
                if (!repo.ChgPwd("", pw, uid, null, true))
                {
                    EchoError(repo);
                }
            }
            finally
            {
                CloseConnBeforeLogin(connState);
            }

            return Api();
        }

        /// <summary>
        /// Resets the admin password using dbPwd, but only when both the client address and the
        /// database server are the local machine; otherwise it returns -1 with R84061.
        /// </summary>
        [AllowAnonymous]
        public ApiResult ResetPwByDb(string db, string dbPwd, string pw)
        {
            LimitRequest($"ResetPwByDb-{db}", 5, 10);

            db = getDbName(db);

            var connState = GetConnBeforeLogin("", 0, db);
            if (!ComputerHelper.IsLocalHost(Request.UserHostAddress) || !ComputerHelper.IsLocalHost(connState.server))
            {
                return Api(-1, Util.GetString(mRm, "R84061"));
            }
            try
            {
                ESUserRepo repo = new ESUserRepo();
                repo.Connect(connState);
                if (!repo.ResetAdminPwd(dbPwd, pw))
                {
                    EchoError(repo);
                }
            }
            finally
            {
                CloseConnBeforeLogin(connState);
            }


            return Api();
        }

        /// <summary>
        /// Makes a reset code for a login and sends it by SMS (type 1) or email (type 2). An empty
        /// uid or type 0 returns at once. Within a minute of the last request for the same uid, the
        /// reply is eslRes -2, using the same cache pattern as GetVerifyCodeSMS.
        /// </summary>
        [AllowAnonymous]
        public ApiResult GetVerifyCode(string uid, string db, int type = 1)
        {
            if (string.IsNullOrEmpty(uid) || type == 0)
            {
                return Api();
            }

            var time = WebCache.Get<DateTime>(uid);
            if (time.AddMinutes(1) > DateTime.Now)
            {
                return Api(new { eslRes = -2 });

            }

            WebCache.Set(uid, DateTime.Now, 5);
            

            if (string.IsNullOrEmpty(db))
            {
                db = "ESSystem";
            }
            db = getDbName(db);

            var connState = GetConnBeforeLogin("", 0, db);
            try
            {
                ESUserRepo repo = new ESUserRepo();
                repo.Connect(connState);

                string vc = "";
                bool relogin = false;
                // The code is set before the user is looked up, so it exists even when sending
                // fails below. Types other than 1 and 2 set a code and send nothing.
                if (!repo.SetVerCode(uid, 5, ref vc, ref relogin))
                {
                    EchoError(repo);
                }

                if (type == 1)
                {
                    var user = repo.GetOne(uid, CESEnum_KeyName.UserSimpleLogin);
                    // An unknown user gives eslRes11, and a user without a mobile number gives
                    // eslRes -1.
                    if (user == null)
                    {
                        return Api(new { eslRes = CESEnum_LoginErrResult.eslRes11 });
                    }

                    if (string.IsNullOrEmpty(user.MobilePhone))
                    {
                        return Api(new { eslRes = -1 });
                    }


                    var to = user.Name + "," + user.Id + "," + user.MobilePhone;
                    if (type == 1)
                    {
                        repo.SendVerCode(to, vc, 5);
                    }

                }
                else if (type == 2)
                {
                    if (!repo.SendVerCodeByEmail(uid, vc, false))
                    {
                        EchoError(repo);
                    }
                }


            }
            finally
            {
                CloseConnBeforeLogin(connState);
            }

            return Api();



        }


        /// <summary>
        /// Returns the logged-in user's contact data and the extra properties the user may edit:
        /// their definitions, current values and dropdown lists.
        /// </summary>
        public ApiResult GetInfo()
        {
            cESM m = new cESM();
            m.Connect(st);

            ESAddPropSettingRepo settingRepo = new ESAddPropSettingRepo();
            settingRepo.Connect(st);
            int recordCount = 0;
            var settings = settingRepo.GetAll(ref recordCount, true);
            if (settings == null)
            {
                EchoError(settingRepo);
            }

            ESUserRepo repo = new ESUserRepo();
            repo.Connect(st);
            var user = repo.GetOne(UserId, null, false, false, false, false, settings);
            if (repo.ErrNumber != 0)
            {
                EchoError(repo);
            }



            // Only extra property fields marked PersonalCanUpd are offered.
            var stPros = settings.Where(t => t.IsAddPropFld && t.PersonalCanUpd).ToList();
            Dictionary<int, CESEnum_StdType> dic = new Dictionary<int, CESEnum_StdType>();
            // Each distinct non-zero StdId is fetched in one call with a comma-joined id list. dic
            // maps StdId to StdType, and custom dropdown standards also get their values from
            // CacheHelper.GetStdDdl.
            var stIds = stPros.Where(t => t.StdId != 0).Select(t => t.StdId).Distinct();
            Dictionary<int, object> stdIdAndValList = new Dictionary<int, object>();
            if (stIds.Count() > 0)
            {
                ESFillStdRepo fsRepo = new ESFillStdRepo();
                fsRepo.Connect(st);
                var stds = fsRepo.GetAll(new CESType_FilterDropdown() { Id = string.Join(",", stIds.ToArray()) });
                foreach (var stb in stds)
                {
                    dic.Add(stb.Id, stb.StdType);
                }


                foreach (var bs in stds.Where(t => t.StdType == CESEnum_StdType.cusAsDropdown))
                {
                    stdIdAndValList.Add(bs.Id, CacheHelper.GetStdDdl(st, bs.Id));
                }
            }

            // stdType is cesNoStd for fields without a standard; otherwise it is the type looked
            // up in dic.
            var sss = stPros.Select(t => new
            {
                RealName = t.RealName_1,
                caption = t.Name,
                t.BaseType,
                value = t.DefaultVal,
                stdId = t.StdId,
                stdType = t.StdId == 0 ? CESEnum_StdType.cesNoStd : dic[t.StdId],
                len=t.L
            }).ToList();

            // Keys are compared ignoring case. Only stored values that have a matching offered
            // field are returned, and null values are sent as empty strings.
            Dictionary<string, string> addProps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in user.AddProp.List.Keys)
            {
                var setting = sss.FirstOrDefault(o => o.RealName == key.ToString());
                if (setting != null)
                {

                    var v = user.AddProp.List[key] == null ? "" : user.AddProp.List[key].ToString();
                    // Image values are localised by picToLocal and then turned into a dynamic
                    // image path; an empty result stays empty.
                    if(setting.BaseType == CESEnum_BaseType.eImg && !string.IsNullOrEmpty(v))
                    {
                         v = m.picToLocal(v, 1);
                        if (!string.IsNullOrEmpty(v))
                        {
                            v = Util.DynamicImgPath(v);
                        }
                    }
                    
                    addProps.Add(key.ToString(),v  );
                }




            }




            return Api(new
            {
                email = user.Email,
                mobile = user.MobilePhone,
                props = sss,
                stdIdAndValList = stdIdAndValList,
                addProp = addProps,
                name=user.DispName,
                un=user.Login
            });
        }

        /// <summary>
        /// Saves mobile, email and extra property values for the logged-in user and echoes props
        /// back. Each key is matched to a setting by RealName_1, with exact case.
        /// </summary>
        public ApiResult SaveInfo(string mobile, string email, [Bind(Prefix = "props")] Dictionary<string, string> props)
        {

            ESAddPropSettingRepo settingRepo = new ESAddPropSettingRepo();
            settingRepo.Connect(st);
            int recordCount = 0;
            var settings = settingRepo.GetAll(ref recordCount, true);
            ESUserRepo repo = new ESUserRepo();
            repo.Connect(st);
            var user = repo.GetOne(UserId, null, false, false, false, false,settings);

            if (repo.ErrNumber != 0)
            {
                EchoError(repo);
            }
            user.MobilePhone = mobile;
            user.Email = email;


            foreach (string key in props.Keys)
            {
                string val = props[key];
                var setting = settings.FirstOrDefault(o => o.RealName_1 == key);
                // An integer field with a non-numeric value is reported through R82797 with the
                // field's name.
                if (setting.BaseType == CESEnum_BaseType.eInteger && !Pubfunc.IsNumeric(val))
                {
                    EchoError(-1, Util.FmtRes(mRm.GetString("R82797"), setting.Name));

                }

                // Image values are stored with the dynamic path removed, the reverse of GetInfo;
                // an empty value stays empty.
                if(setting.BaseType == CESEnum_BaseType.eImg)
                {
                    val = string.IsNullOrEmpty(val)?"": Util.DeDynamicImgPath(val);
                }

                user.AddProp.List[key] = val;
            }

            
            if (!repo.Save(ref user, false, false, false, null, settings,true))
            {
                EchoError(repo);
            }

            return Api(props);


        }

        /// <summary>
        /// Lists the user's signatures, with file paths made relative for the client.
        /// </summary>
        private object GetUserSigns()
        {
            var srepo = new ESSignatureRepo();
            srepo.Connect(st);
            var signs =srepo.GetUserSign(UserId);
            if(signs== null)
            {
                EchoError(srepo);
            }

            return signs.Select(t => new SignatureModel() { id = t.SignId, name = t.SignatureName, desc = t.SignDesc, path=Util.MakeRelative( t.SignatureFilePath) });
        }
        

        /// <summary>
        /// Collects the user's options for the settings page, along with the default template name,
        /// shortcuts, signatures, banners and hidden banners. hidBanners is stored as a comma list
        /// and returned as an array.
        /// </summary>
        public ApiResult GetOpt()
        {
            ESUserRepo repo = new ESUserRepo();
            repo.Connect(st);
            var opt = repo.GetOption(UserId);
            if (repo.ErrNumber != 0)
            {
                EchoError(repo);
            }
            string hidBanners = "";
            if(!repo.GetHiddenBanners(UserId,ref hidBanners))
            {
                EchoError(repo);
            }
            string rtName = "";
            // The default template name is looked up only when a default template id is set.
            if (!string.IsNullOrEmpty(opt.DftRtId))
            {
                rtName = CacheHelper.GetRtName(Cache, st, opt.DftRtId);
            }


            var shortCuts = GetUserShortCuts(null);

            var signs = GetUserSigns();
           

            var defaultDT = new
            {
                queryAutoFill = opt.QryAutoFill,
                defaultRT = opt.DftRtId,
                defaultBanner = opt.DftBanner,
                isMutiPage = opt.MultiPage,
                RecordsPerPage = opt.PageSize,
                goesNextPage=opt.MoveDirect,
                TODOOrder=opt.TodoOrd,
                showPendingWork=opt.ShowTodo,
                showProcessWork = opt.ShowDoneWi,
                historyDeadlineOffset=opt.WiDateNum,
                historyDeadlineOffsetPrecision = opt.WiDateUnit,
                showProcessingWi=opt.ShowDoing,
                rtName,
                noticeByEMail=opt.NoticeByMail,
                noticeBySMS=opt.NoticeBySm,
                noticeByIM=opt.NoticeByIm,
                recentWorklist=opt.ShowRecentUse,
                recentWorklistNum=opt.RecentUseNum,
                showQuickFill=opt.ShowQuickFillInWeb,
                shortCuts,
                signs,
                feature = thisConn.feature,
                closeBookAutoRefresh = opt.CloseBookAutoRefresh
            };
           

            

            return Api(Util.Mixin(defaultDT, new
            {
                banners = GetBanners(),
                hidBanners = Util.ToArray(hidBanners, ",")
            }));
        }


        private IEnumerable<dynamic> GetBanners()
        {

            cESBannerRepo repo = new cESBannerRepo();
            repo.Connect(st);
            var banners = repo.GetAll(2, UserId);
            if (repo.ErrNumber != 0)
            {
                EchoError(repo);
            }


            var newRows = banners.Select(t =>
            new
            {
                bannerName = t.BannerName,
                bannerId = t.BannerId,
                builtIn = t.BuiltIn
            }
            );

            return newRows;
        }

        /// <summary>
        /// Saves an uploaded file into the session's work directory and returns its relative path.
        /// Both the uploaded name and any override name are checked with
        /// Util.IsForbiddonUploadFile, and a forbidden name gives 403.
        /// </summary>
        public ApiResult UploadFile(IFormFile file,string name="")
        {
            if(file == null)
            {
                return Api(-1, mRm.GetString("R84273"));
            }


            if(Util.IsForbiddonUploadFile(file.FileName) || (!string.IsNullOrEmpty(name) && Util.IsForbiddonUploadFile(name)))
            {
                return Api(-1, "forbidden 403",null, 403);
            }
            var fileName = string.IsNullOrEmpty(name) ? file.FileName : name;
            // Path.GetFileName drops any directory part, so a/b/c.png becomes c.png and the file
            // lands in workDir. The t<ticks>_ prefix keeps repeated uploads of the same name
            // apart.
            fileName = Path.GetFileName(fileName);
            string fn = st.loginInfo.workDir + Path.DirectorySeparatorChar + "t" + DateTime.Now.Ticks + "_" + fileName;
            file.SaveAs(fn);

           return Api(new { path=Util.MakeRelative( fn )});
            
        }



        /// <summary>
        /// Saves the settings page back: options, shortcuts, hidden banners and signature changes.
        /// </summary>
        public ApiResult SaveOpt(bool qryAutoFill, string dftRtId, int dftBanner, bool multiPage, int pageSize,
            int moveDirect, int todoOrd, bool showTodo, CESEnum_ShowDoneWi showDoneWi, int wiDateNum, CESEnum_TimeUnit wiDateUnit,
            bool showDoing, bool noticeByMail, bool noticeBySm, bool noticeByIm, bool showRecentUse, int recentUseNum, bool showQuickFillInWeb, 
            bool closeBookAutoRefresh,
            List<string> shortCuts=null, string hidBanners="",List<SignatureModel> signs= null)
        {
            ESUserRepo userRepo = new ESUserRepo();
            userRepo.Connect(st);
            var userOption = userRepo.GetOption(UserId);
            if (userRepo.ErrNumber != 0)
            {
                EchoError(userRepo);
            }
            userOption.QryAutoFill = qryAutoFill;
            userOption.DftRtId = dftRtId;
            userOption.DftBanner = dftBanner;
            userOption.MultiPage = multiPage;
            userOption.PageSize = pageSize;
            userOption.MoveDirect = moveDirect;
            userOption.TodoOrd = todoOrd;
            userOption.ShowTodo = showTodo;
            userOption.ShowDoneWi = showDoneWi;
            userOption.WiDateNum = wiDateNum;
            userOption.WiDateUnit = wiDateUnit;
            userOption.ShowDoing = showDoing;
            userOption.NoticeByMail = noticeByMail;
            userOption.NoticeBySm = noticeBySm;
            userOption.NoticeByIm = noticeByIm;
            userOption.ShowRecentUse = showRecentUse;
            userOption.RecentUseNum = recentUseNum;
            userOption.ShowQuickFillInWeb = showQuickFillInWeb;
            userOption.CloseBookAutoRefresh = closeBookAutoRefresh;
            if (!userRepo.SetOption(userOption, UserId))
            {
                EchoError(userRepo);
            }
            // The saved options replace the copy held on the connection.
            thisConn.m_oUserOption = userOption;

            // A null shortcut list is stored as an empty string.
            if(shortCuts== null)
            {
                shortCuts = new List<string>();
            }
            if (!userRepo.SetShortcuts(String.Join(",", shortCuts), UserId))
            {
                EchoError(userRepo);
            }

            if (!userRepo.SetHiddenBanners(UserId, hidBanners))
            {
                EchoError(userRepo);
            }

            // Signatures with id 0 are new and are saved with a file path mapped from their
            // relative path; any other id in the list is deleted. For example, [{id 0, path p},
            // {id 5}] adds one signature and deletes signature 5, and signatures not sent are
            // kept.
            if(signs != null)
            {
                var srepo = new ESSignatureRepo();
                srepo.Connect(st);
                foreach(var sign in signs)
                {
                    if (sign.id == 0)
                    {
                        var s = new ESSignature();
                        s.SignatureName = sign.name;
                        s.SignDesc = sign.desc;
                        s.UserId = UserId;
                        s.SignatureFilePath = Util.MapPath("~/" + sign.path);
                        int si = 0;
                        if(!srepo.Save(s,ref si))
                        {
                            EchoError(srepo);
                        }
                    }
                    else
                    {
                        if(!srepo.Delete(sign.id))
                        {
                            EchoError(srepo);
                        }
                    }
                }
            }



            return Api();
        }


        /// <summary>
        /// Lists the templates the user can use, passing canFill to GetAll, together with the
        /// template class tree.
        /// </summary>
        public ApiResult GetTmps(bool canFill=true)
        {
            cTmpRepo repo = new cTmpRepo();
            repo.Connect(st);
            var tmps = repo.GetAll(UserId, 0, canFill, false, false);
            if (repo.ErrNumber != 0)
            {
                EchoError(repo);
            }

            var items = tmps.Select(t => new
            {
                rtName = t.RtName,
                rtNo = t.RtNo,
                rtId = t.RtId,
                classPath=t.ClassPath
            });



            return Api(Util.Mixin(new { tmps = items }, new { classTree = GetClassTree() }));
        }

        /// <summary>
        /// Builds the class tree from dotted Path values the same way GetDepts builds departments,
        /// naming each node with ClassName and keeping Path as Data.
        /// </summary>
        private object GetClassTree()
        {
            ESTmpClassRepo repo = new ESTmpClassRepo();
            repo.Connect(st);
            var jjj = repo.GetAll(0);
            if (repo.ErrNumber != 0)
            {
                EchoError(repo);
            }
            MenuItem root = new MenuItem();
            foreach(var j in jjj)
            {
                var tn = root;
                foreach (var key in j.Path.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var child = tn.Children.Where(m => m.Id == key).FirstOrDefault();
                    if (child == null)
                    {
                        child = new MenuItem() { Id = key };
                        tn.Children.Add(child);
                    }
                    tn = child;


                }


                tn.Name = j.ClassName;
                tn.Data = j.Path;
            }

            return root.Children;
        }



        /// <summary>
        /// Returns the user's current agent setting, or a default with style 1 starting now, with
        /// names filled in by FillAgentInfo.
        /// </summary>
        public ApiResult GetAgent()
        {
            ESAgentSetRepo agentRepo = new ESAgentSetRepo();
            agentRepo.Connect(st);
            var agent =  agentRepo.GetCurrent(UserId);
            if(agent == null)
            {
                agent = new ESAgentSet() { style = 1, BeginTime = DateTime.Now};
            }
            var pa = AgentParam.FromESAgentSet(agent);

            FillAgentInfo(pa);


            return Api(pa);
        }

        /// <summary>
        /// Adds each agent user's name and department, and the names of the templates and queries
        /// listed in TmpIDs. Does nothing when there are no agent users.
        /// </summary>
        private void FillAgentInfo(AgentParam agent)
        {
            if (agent.AgentUsers.Count == 0)
            {
                return;
            }
            cTmpRepo tRepo = new cTmpRepo();
            tRepo.Connect(st);
            var tmps = tRepo.GetAll("", 0,"",true);

            ESQryRepo qRepo = new ESQryRepo();
            qRepo.Connect(st);
            var qrys = qRepo.GetAll(false,"");

            // Templates are keyed by RtId and queries by their numeric Id as text, and the two
            // sets are combined; Union drops only pairs that are equal in both key and value.
            var tmpSets = tmps.ToDictionary(t => t.RtId, t => t.RtName).Union(qrys.ToDictionary(q => q.Id.ToString(), q => q.Name));

            var userRepo = new ESUserRepo();
            userRepo.Connect(st);

            foreach (var it in agent.AgentUsers)
            {
                var user = userRepo.GetOne(it.AgentUserID);
                it.Name = user.Name;
                it.DeptName = user.DeptName;
                if (!string.IsNullOrEmpty(it.TmpIDs))
                {
                    // TmpIDs is a comma list. R1,42 picks the template with RtId R1 and the query
                    // with Id 42, in the order of the combined list.
                    var tmpNames = tmpSets.Where(t => it.TmpIDs.Split(',').Contains(t.Key))
                        .Select(t => new NameValueParam<string, string>() { Name = t.Value, Value = t.Key });
                    it.Tmps.AddRange(tmpNames);
                }


            }

        }




        /// <summary>
        /// Saves an agent setting with the current user as client, stamped with the current time
        /// and State 0, and returns what was saved.
        /// </summary>
        public ApiResult SaveAgent(AgentParam agent)
        {
            ESAgentSetRepo agentRepo = new ESAgentSetRepo();
            agentRepo.Connect(st);
            var setting =  agent.ToESAgentSet();
            setting.ClientID = UserId;
            setting.CreateTime = DateTime.Now;
            setting.State = 0;
            if (!agentRepo.Save(ref setting))
            {
                EchoError(agentRepo);
            }

            return Api(setting);
        }

        /// <summary>
        /// Revokes the current user's agent setting by passing a style 1 setting, then returns the
        /// revoked setting in the same shape as GetAgent.
        /// </summary>
        public ApiResult RevokeAgent()
        {

            ESAgentSetRepo agentRepo = new ESAgentSetRepo();
            agentRepo.Connect(st);
            ESAgentSet setting = new ESAgentSet();
            setting.ClientID = UserId;
            setting.style = 1;
            if (!agentRepo.Revoke(ref setting))
            {
                EchoError(agentRepo);
            }

            var pa = AgentParam.FromESAgentSet(setting);

            FillAgentInfo(pa);

            return Api(pa);
        }



        


        //显示列
        public ApiResult GetDisplayCols(string rtId)
        {
            // Reads display columns from the ShowField XML, reloading the user options into the
            // connection first. Each field element holds c children for shown columns and d
            // children for hidden ones, in order; <field name='works'><c>A</c><d>B</d></field>
            // gives A shown and B hidden.
            var userRepo = new ESUserRepo();
            userRepo.Connect(st);
            thisConn.m_oUserOption = userRepo.GetOption(st.loginInfo.userId);
            var flds = thisConn.m_oUserOption.ShowField;

            var dFlds = new Dictionary<string, object>();
            if (string.IsNullOrEmpty(flds))
            {
                flds = @"<fields></fields>";
            }
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(flds);
            // With rtId, the template's own field report_<rtId> is read but returned under the key
            // report. A missing field falls back to Util.MakeDefaultDispCols.
            if (!string.IsNullOrEmpty(rtId))
            {
                var key = "report";
                var nd = xd.SelectSingleNode($"//field[@name='report_{rtId}']");
                if (nd == null)
                {
                    dFlds.Add(key, Util.MakeDefaultDispCols(key));
                }
                else
                {
                    var list = new List<NameValueParam<string, bool>>();
                    foreach (XmlNode node in nd.ChildNodes)
                    {
                        if (node.Name == "c")
                        {
                            list.Add(new NameValueParam<string, bool>() { Value = true, Name = node.InnerText });
                        }
                        else if (node.Name == "d")
                        {
                            list.Add(new NameValueParam<string, bool>() { Value = false, Name = node.InnerText });
                        }
                    }
                    dFlds.Add(key, list);
                }
            }
            else
            {
                // Without rtId, the five list types are returned, each from its own field or from
                // the defaults.
                foreach (var key in "report,works,work,workings,working".Split(','))
                {
                    var nd = xd.SelectSingleNode($"//field[@name='{key}']");
                    if (nd == null)
                    {

                        dFlds.Add(key, Util.MakeDefaultDispCols(key));

                    }
                    else
                    {
                        var list = new List<NameValueParam<string, bool>>();
                        foreach (XmlNode node in nd.ChildNodes)
                        {
                            if (node.Name == "c")
                            {
                                list.Add(new NameValueParam<string, bool>() { Value = true, Name = node.InnerText });
                            }
                            else if (node.Name == "d")
                            {
                                list.Add(new NameValueParam<string, bool>() { Value = false, Name = node.InnerText });
                            }
                        }


                        dFlds.Add(key, list);
                    }
                }
            }






            return Api(new { cols = dFlds });
        }

        /// <summary>
        /// Stores display columns back as the ShowField XML, in the c and d form that
        /// GetDisplayCols reads.
        /// </summary>
        public ApiResult SetDisplayCols(List<NameValueParam<string, List<NameValueParam<string, bool>>>> cols, string rtId)
        {
            var userRepo = new ESUserRepo();
            userRepo.Connect(st);
            
            XmlDocument xd = new XmlDocument();
            XmlElement flds = xd.CreateElement("fields");
            // With rtId, the stored XML is loaded, the template's old report_<rtId> field is
            // removed, and a new one is built from the first entry of cols only; other fields
            // stay. An empty cols just removes the template's field.
            if(!string.IsNullOrEmpty(rtId))
            {
                thisConn.m_oUserOption = userRepo.GetOption(st.loginInfo.userId);
                var nf = thisConn.m_oUserOption.ShowField;
                xd.LoadXml(string.IsNullOrEmpty(nf) ? @"<fields></fields>" : nf);
                flds = (XmlElement)xd.SelectSingleNode("fields");
                var oNode = flds.SelectSingleNode($"field[@name='report_{rtId}']");
                if(oNode != null)
                {
                    flds.RemoveChild(oNode);
                }
                if(cols != null && cols.Count>0)
                {
                    XmlElement f = xd.CreateElement("field");
                    f.SetAttribute("name", $"report_{ rtId}");
                    foreach (var ccc in cols[0].Value)
                    {
                        XmlElement c = xd.CreateElement(ccc.Value ? "c" : "d");

                        c.InnerText = ccc.Name;

                        f.AppendChild(c);
                    }

                    flds.AppendChild(f);
                }

            }
            else
            {
                // Without rtId, a fresh fields element is built from all of cols, so the stored
                // XML is replaced as a whole, including any report_ fields that were not sent.
                foreach (var k in cols)
                {
                    XmlElement f = xd.CreateElement("field");
                    f.SetAttribute("name", k.Name);

                  

                    foreach (var c in k.Value)
                    {
                        XmlElement ce = xd.CreateElement(c.Value ? "c" : "d");

                        ce.InnerText = c.Name;

                        f.AppendChild(ce);
                    }

                    flds.AppendChild(f);
                }
            }

            var fld = flds.OuterXml;

            if (!userRepo.SetShowField(st.loginInfo.userId, fld))
            {
                EchoError(userRepo);
            }
            // The cached option copy is updated to match what was stored.
            thisConn.m_oUserOption.ShowField = fld;
            return Api();
        }

        



        /// <summary>
        /// Reads the server ini into Global.g_oIni and sets Global.g_bOnDBServer when the ini's
        /// database server is the local machine.
        /// </summary>
        public static void ReadIniCheckDb()
        {
            ServerIni ini = new ServerIni();
            ini.Read(Util.GetServerIniPath());
            Global.g_oIni = ini;


            Global.g_bOnDBServer = (ComputerHelper.IsLocalHost(Global.g_oIni.dbServer)) ;
            
        }

        //用户信息栏的管理组
        public ApiResult GetSysAdminUserInfo()
        {
            // Returns the admin flags from the session state together with the RegUserEnabled home
            // setting; isSysAdmin is always true.
            ESHomeRepo homeRepo = new ESHomeRepo();
            homeRepo.Connect(st);
            var m = homeRepo.GetOne(true, false);
            if (m == null)
            {
                EchoError(homeRepo);
            }
            return Api(new {
                userName = st.loginInfo.userName,
                userId = st.loginInfo.userId,
                isProcessAdmin =st.loginInfo.isProcessAdmin,
                isAdmin = st.loginInfo.isAdmin,
                isAuthAdmin=st.loginInfo.isAuthAdmin,
                isDesigner= st.loginInfo.isDesigner,
                isDeptAdmin=st.loginInfo.isDeptAdmin,
                regUserEnabled =m.RegUserEnabled,
                isSysAdmin=true,
            });
        }

        /// <summary>
        /// Sets the system admin password only while none is stored. Once SysPwd is not blank, the
        /// call returns -1 and changes nothing.
        /// </summary>
        [AllowAnonymous]
        public ApiResult InitSysAdminPwd(string pw="")
        {
            ESSysSettingRepo repo = new ESSysSettingRepo();
            repo.Connect(Global.g_connState);
            var opt = repo.GetOption(false);
            if (opt == null)
            {
                EchoError(repo);
            }
            if (!string.IsNullOrWhiteSpace(opt.SysPwd))
            {
                return Api(-1, "Sysadmin pwd already initialized");
            }
            if (!repo.SetPwd("", pw))
            {
                EchoError(repo);
            }
            return Api();
        }

        /// <summary>
        /// Logs in as the built-in system admin against the global connection state. Returns -1000
        /// when no admin password exists yet, -1 for a blank or wrong password or a disallowed
        /// address, and the admin info on success, after saving the connection and making a JWT.
        /// </summary>
        [AllowAnonymous]
        public ApiResult SysAdminLogin(string pw="")
        {
            // The LimitRequest key is a fixed string, so all clients share it.
            LimitRequest("SysAdminLogin", 5, 10);

            thisConn = new ConnInfo();
            Global.g_connState = StateManager.StaticConn;


            if (Global.g_connState.isLocal == 1)
            {
                ReadIniCheckDb();
            }

            Global.g_connState.clientInfo.version = Global.g_sVersion;

            ESSysSettingRepo repo = new ESSysSettingRepo();
            repo.Connect(Global.g_connState);

            var opt = repo.GetOption(false);

            if (string.IsNullOrWhiteSpace(opt.SysPwd))
            {
                return Api(-1000, "init Sysadmin pwd");
            }

            if (string.IsNullOrWhiteSpace(pw))
            {
                return Api(-1, mRm.GetString("R84272"));
            }

            if (!repo.CheckPwd( pw.Trim(), true))
            {
                return Api(-1, $"{repo.ErrNumber}:{repo.ErrDescription}");
            }


            Global.g_connState.loginInfo.appNo = (int)ESEnum_SoftNo.multiWFServer;
            thisConn.m_stateForBradeTix.loginInfo.loginType = CESEnum_LoginType.SystemAdmin;
            thisConn.loginAppName = "";
            thisConn.m_stateForBradeTix = Global.g_connState;
            thisConn.clnVersion = st.clientInfo.version;

            thisConn.UserLoginName = st.loginInfo.userLogin;
            thisConn.connCount = 1;

            thisConn.addLogOnLogout = true;

            // The admin identity is fixed: user id 1, name sysAdmin, admin but no other roles,
            // work directory chart, and no session id.
            thisConn.m_stateForBradeTix.loginInfo.userId = 1;
            thisConn.m_stateForBradeTix.loginInfo.userName = "sysAdmin";
            thisConn.m_stateForBradeTix.loginInfo.isAdmin = true;
            thisConn.m_stateForBradeTix.loginInfo.isDeptAdmin = false;
            thisConn.m_stateForBradeTix.loginInfo.isProcessAdmin = false;
            thisConn.m_stateForBradeTix.loginInfo.isAuthAdmin = false;
            thisConn.m_stateForBradeTix.loginInfo.isDesigner = false;
            thisConn.m_stateForBradeTix.loginInfo.chargeDeptId = "";
            thisConn.m_stateForBradeTix.loginInfo.workDir = Util.MapPath("~/chart");


            thisConn.m_stateForBradeTix.loginInfo.sesId = "";

            // When an IpList is set, at least one of the '|'-separated addresses from
            // Request.GetIp must pass ComputerHelper.CheckIpValid. When no addresses are found,
            // the list is not enforced.
            bool bIp = false;
            string ip = opt.IpList;
            if (!string.IsNullOrEmpty(ip))
            {
                
                string un = "";
                string ips=Request.GetIp(ref un);
                if (!string.IsNullOrEmpty(ips))
                {
                    foreach (string ipi in ips.Split('|') )
                    {
                        if (ComputerHelper.CheckIpValid(ipi, ip))
                        {
                            bIp = true;
                            break;
                        }
                    }
                    if (!bIp)
                    {
                        return Api(-1, Util.GetString(mRm, "R1172", "用户的安全选项限制了不允许从此计算机登录。")); 
                    }
                }
                
            }

            try
            {

                // After the connection is registered, a local accessor reads one table, and the
                // text of the first field before the first tab-newline-return sequence is parsed
                // as the feature value; 3\t\n\rx gives 3. Any error here is swallowed, and the
                // login log entry may then not be written.
                if (new cESDBWrapperReg().ESLMWRegister2(st.server, st.port, "", st.token, (int)st.dbmsType, (int)st.dbDriverType,
                     st.isLocal, 0, "", st.clientInfo.version))
                {
                    var query = ((char)85).ToString() + "1";
                    var token = $"{Global.g_connState.token}{Convert.ToChar(95)}" +
                        $"{Convert.ToChar(98)}";
                    var cmd = new cDBAccessorCreator().CreateAccessor_Local(token,"");
                    var features = cmd.SelectTable(query, "*", null);
                    string list = features.get_fields(0, "").ToString();
                    features.Dispose();
                    int.TryParse(list.Split(new[] { "\t\n\r" }, StringSplitOptions.None)[0], out thisConn.m_stateForBradeTix.loginInfo.feature);
                    thisConn.feature = thisConn.m_stateForBradeTix.loginInfo.feature;
                }

                var repo2 = new ESSysLogRepo();
                repo2.Connect(st, "");
                string desc = "SysAdmin " + Util.GetString(mRm, "R80466");
                string fmt = Util.GetString(mRm, "R53716") + ":[ESWeb], " + Util.GetString(mRm, "R80466")
                    + "Ip:[" + ComputerHelper.GetIps() + "]";
                repo2.Add(new ESLogItem(desc, fmt, CESEnum_AppNo.esw, CESEnum_LogType.login, ""));

            }
            catch
            {

            }

            // A feature value of 0 or below refuses the login, including when the text did not
            // parse, since TryParse then leaves 0. Otherwise the value is also copied to the
            // global state.
            if (thisConn.feature <= 0)
            {
                return Api(-1, mRm.GetString("R84015") + "此版本不支持 web");
            }
            else
            {
                Global.g_connState.loginInfo.feature = thisConn.feature;
            }



            // The connection is saved to session, a JWT is made with an empty argument, and the
            // reply is built by GetSysAdminUserInfo.
            SaveConn2Session();



            MakeJWT("");


            return GetSysAdminUserInfo();


        }


        /// <summary>
        /// Hands an external-login result to the client. Without json, the model, including ps, is
        /// cached in WebCache under external-&lt;ticks&gt; and the browser is redirected to
        /// #/external/&lt;key&gt;. With json, the model is returned directly, without ps.
        /// </summary>
        private ActionResult _External(int code, string msg = null, dynamic obj = null, dynamic ps = null, bool json=false)
        {
            if (!json)
            {
                var key = "external-" + DateTime.Now.Ticks;
                WebCache.Set(key, new ExternalModel
                {
                    code = code,
                    msg = msg,
                    obj = obj,
                    ps = ps
                }, 5);
                // The redirect climbs one ../ for each path segment after the first, so it lands
                // at the site root. /User/External gives ../#/external/<key>, and a single segment
                // gives ./#/external/<key>.
                var segs = Request.Path.ToString().TrimStart('/').Split('/');
                string url = "#/external/" + key;
                if (segs.Length == 1)
                {
                    url = "./" + url;
                }
                else
                {
                    for (int i = 1; i < segs.Length; i++)
                    {
                        url = "../" + url;
                    }
                }
                return Redirect(url);
            }
            return Api(new ExternalModel
            {
                code = code,
                msg = msg,
                obj = obj,
                
            });
            
        }



        /// <summary>
        /// Returns the model cached by _External under code, refreshing the JWT first when a
        /// session exists.
        /// </summary>
        [AllowAnonymous]
        public ApiResult GetExternal(string code)
        {
            if(IsLogin)
            {
                MakeJWT("");
            }
            return Api(WebCache.Get<ExternalModel>(code));
        }

        /// <summary>
        /// Resolves what an external link asks to open and returns the ids through _External.
        /// Codes: -41 no template number, -13 template not found, -42 no work item id, -43 no case
        /// id, -44 update of a case that has a work item, -51 unknown op. Success is 0 with op,
        /// rtId, rcId, wiId and login.
        /// </summary>
        private ActionResult ExternalOp(string op, string rep, string rcId, string wiId, bool json=false,string login="")
        {
            string rtId = "";
            if (op == "newcase")
            {
                if (string.IsNullOrEmpty(rep))
                {
                    return _External(-41, null, null, null, false);
                }
                cTmpRepo repo = new cTmpRepo();
                repo.Connect(st);
                
                var tmp = repo.GetOne(rep, CESEnum_KeyName.rtNo,false,false);
                if (repo.ErrNumber != 0)
                {
                    return _External(-1, repo.ErrDescription, null, null , json);
                }


                if (tmp == null)
                {
                    return _External(-13, rep, null, null, json);
                }
                rtId = tmp.RtId;
            }
            else if (op == "dowi" || op == "readwi")
            {
                if (string.IsNullOrEmpty(wiId))
                {
                    return _External(-42, null, null, null, json);
                }
                cWorkItemRepo repo = new cWorkItemRepo();
                repo.Connect(st);
                // For dowi and readwi, the case and template come from the work item, overriding
                // any rcId passed in.
                var item = repo.GetOne(wiId);
                rcId = item.RcId;
                rtId = item.RtId;
            }
            else if (op == "readcase" || op == "updatecase")
            {
                if (string.IsNullOrEmpty(rcId))
                {
                    return _External(-43, null, null, null, json);
                }
                cRepCaseRepo repo = new cRepCaseRepo();
                repo.Connect(st);
                var c = new cRepCase();
                // CheckState fills c for the case, and its work item id replaces wiId; a non-empty
                // wiId is what makes updatecase return -44.
                if (!repo.CheckState(rcId, ref c))
                {
                    return _External(-1, repo.ErrDescription, null, null, json);
                }
                rtId = c.RtId;
                wiId = c.WiId;
                if (op == "updatecase" && !string.IsNullOrEmpty(wiId))
                {
                    return _External(-44, null, null, null, json);
                }

            }
            else
            {
                return _External(-51, op, null, null, json);
            }

            return _External(0,"",new
            {
                op=op,
                rtId=rtId,
                rcId=rcId,
                wiId= wiId,
                login=login
            }, null,json);
        }



        /// <summary>
        /// Returns the names of the applications that contain the login, split from a comma list,
        /// or null when there are none. A repository error is thrown as an exception.
        /// </summary>
        private List<string> GetApps(string login)
        {

            var connState = GetConnBeforeLogin("", 0, "ESSystem");
            try
            {
                ESApplicationRepo repo = new ESApplicationRepo();
                repo.Connect(connState);
                string appNames = repo.GetContainUserAppNames(login);

                if (repo.ErrNumber != 0)
                {
                    throw new Exception(repo.ErrDescription);
                }

                if (string.IsNullOrEmpty(appNames))
                {
                    return null;
                }
                else
                {
                    return Util.ToArray(appNames, ",").ToList();
                }
            }
            finally
            {
                CloseConnBeforeLogin(connState);
            }

            
        }

        /// <summary>
        /// Maps an application name to its database, throwing with the repository's error text when
        /// no record comes back.
        /// </summary>
        private string GetDbByAppName(string appName)
        {
            var connState = GetConnBeforeLogin("", 0, "ESSystem");
            try
            {
                ESApplicationRepo repo = new ESApplicationRepo();
                repo.Connect(connState);
                var m = repo.GetOne(CESEnum_KeyName.appName, appName);
                if (m == null)
                {
                    throw new Exception(repo.ErrDescription);
                }

                return m.Db;
            }
            finally
            {
                CloseConnBeforeLogin(connState);
            }
        }

        /// <summary>
        /// Finishes an external login after the user picks an application. The parameters that
        /// External cached in ps under code are read back, appName is mapped to its database, and
        /// the login and op run as in External but always answer as JSON. A failed login returns
        /// its code, message and homeUrl.
        /// </summary>
        [AllowAnonymous]
        public ActionResult External2(string code,string appName)
        {
            // ps is round-tripped through JSON into an anonymous shape so its fields can be read
            // by name; fields the cached object lacks keep their defaults.
            var model = JsonConvert.DeserializeAnonymousType(JsonConvert.SerializeObject(WebCache.Get<ExternalModel>(code).ps), new
            {
                login ="",
                homeUrl = "",
                op ="",
                rep = "",
                wiId = "",
                rcId = "",
                pwd = "",
                t = "",
                source = "",
                verify = 0,
                token=""
            }
            );

           var db= GetDbByAppName(appName);

            var res = outerLogin(model.login, db, pwd: model.pwd, verify: model.verify, t: model.t, source: model.source, token: model.token);
            if(res.ret != 0)
            {
                return Api(new ExternalModel
                {
                    code = res.ret,
                    msg=res.msg,
                    obj = new { homeUrl = model.homeUrl}
                });
            }

            var op = model.op;
            if (string.IsNullOrEmpty(model.op))
            {
                op = "login";
            }

            if (op == "login" || op=="dowilist")
            {
                return _External(0, "", new { op=op,homeUrl = model.homeUrl },null,true);   
            }
            else
            {
                return ExternalOp(model.op, model.rep, model.rcId, model.wiId, true);
            }

        } 



        /// <summary>
        /// Logs in from a certificate cookie. The user name is the URL-decoded KOAL_CERT_E value up
        /// to the first @, so jdoe%40corp gives jdoe. A missing or empty value returns -1;
        /// otherwise External runs with verify 2 and no password.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        public ActionResult sellario(string db)
        {
            string un = "";
            try
            {
                un = HttpUtility.UrlDecode(Request.GetCookie("KOAL_CERT_E")).Split('@')[0];

            }
            catch (Exception)
            {
                return _External(-1, "ESError:not valid KOAL_CERT_E");
            }
            if (string.IsNullOrEmpty(un))
            {
                return _External(-1, "ESError:not valid KOAL_CERT_E");
            }


            return External(un, db, "", "login", "", "", "", "", "", "", "", 2, false);
        }


        /// <summary>
        /// Entry point for links from another site. It resolves login and database, checks the
        /// referrer, logs in through outerLogin, and then either shows the home page or opens the
        /// requested item through ExternalOp. Every result goes through _External as a redirect,
        /// and exceptions give -1 with the message.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        public ActionResult External(string login, string db, string pwd, string op, string repName, 
            string wiId, string rcId,string account,string token,string _t,string source,int verify =1,bool workByReplacer=false,string homeUrl="")
        {

            try { 
                
                op = op == null ? "" : op.ToLower();

            // account, when given, overrides login.
            if (!string.IsNullOrEmpty(account))
            {
                login = account;
            }

            if (string.IsNullOrEmpty(login))
            {
                return _External(-12, null, new { homeUrl = homeUrl });
            }
            if (!VerifyUrlReferrer())
            {
                return _External(-3, Request.UrlReferrer?.AbsolutePath.ToLower(),new {homeUrl=homeUrl });
            }

            // The App setting is used as the database only when no PortalSource is configured.
            if (string.IsNullOrEmpty(db) && Util.GetSetting("PortalSource", "") == "")
            {
                db = Util.GetSetting("App", "");
            }

            // Without a database, the apps containing the login decide. None gives -11, exactly
            // one is used, and several return code 1 with dbNames, plus the request parameters in
            // ps for External2 to finish.
            if (string.IsNullOrEmpty(db))
            {
                var apps = GetApps(login);
                if (apps == null || apps.Count == 0)
                {
                    return _External(-11, null, new { homeUrl = homeUrl });
                }
                if (apps.Count != 1)
                {
                    return _External(1, "", new { dbNames = apps }, new { login=login, db = db, pwd = pwd, op = op, repName = repName, wiId = wiId,
                            rcId=rcId, token=token,_t=_t, source=source, verify=verify, homeUrl=homeUrl
                    });
                }
                db = GetDbByAppName(apps[0]);
            }


            var res = outerLogin(login, db, pwd: pwd, verify: verify, t: _t, source: source, token: token);
            if (res.ret != 0)
            {
                return _External(res.ret, res.msg,new { homeUrl = homeUrl }) ;
            }

            if (string.IsNullOrEmpty(op))
            {
                op = "login";
            }

            // login and dowilist just open the client at home; other ops need ExternalOp to
            // resolve their ids.
            if (op == "login" || op == "dowilist")
            {
                return _External(0, "", new { op=op,login =login, workByReplacer= workByReplacer , homeUrl = homeUrl });
            }
            else
            {
                return ExternalOp(op, repName, rcId, wiId,false,login);
            }

            }
            catch(Exception ex)
            {
                return _External(-1, ex.Message, new { homeUrl = homeUrl });
            }



        }



        /// <summary>
        /// Accepts any referrer when RequestMainURL is empty. Otherwise the lower-cased referrer
        /// must start with one of the '|'-separated prefixes, which are also lower-cased;
        /// portal|other accepts other/x. A missing referrer is treated as empty and passes only
        /// against an empty prefix.
        /// </summary>
        private bool VerifyUrlReferrer()
        {
            string portal = Util.GetSetting("RequestMainURL", "");
            if (string.IsNullOrEmpty(portal))
            {
                return true;
            }
            var uriReferrer = "";
            if (Request.UrlReferrer != null)
            {
                uriReferrer = Request.UrlReferrer.AbsoluteUri.ToLower();
            }

            if (uriReferrer == null)
            {
                uriReferrer = "";
            }
            uriReferrer = uriReferrer.ToLower();

            foreach(string ptl in Util.ToArray(portal, "|"))
            {
                if (uriReferrer.StartsWith(ptl.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Logs in an external user, checking either the certificate cookie or a portal token
        /// depending on settings. It reuses the current session when that session already belongs
        /// to this login and database; otherwise it logs out first.
        /// </summary>
        private ApiResult outerLogin(string login, string db, string pwd, int verify, string t, string source, string token)
        {
            if (IsLogin)
            {
                // Login and database are compared ignoring case, and an empty db counts as the
                // current one. Reuse only increments connCount.
                if (login.ToLower() == thisConn.UserLoginName.ToLower())
                {
                    if(db == "" || db.ToLower() == st.db.ToLower())
                    {
                        thisConn.connCount += 1;
                        return Api();

                    }
                    
                }

                Logout();

            }

            // The externalVerify setting overrides the caller, whose verify value only picks the
            // default: 2 if verify was 2, otherwise 1.
            verify = int.Parse(Util.GetSetting("externalVerify", verify == 2 ? "2" : "1"));
            if (verify == 2)//domain
            {
                string un = "";
                try
                {
                    un = HttpUtility.UrlDecode(Request.GetCookie("KOAL_CERT_E")).Split('@')[0];

                }
                catch (Exception)
                {
                    return Api(-1, "ESError:not valid KOAL_CERT_E");
                }
                if (string.IsNullOrEmpty(un))
                {
                    return Api(-1, "ESError:not valid KOAL_CERT_E");
                }

                // Mode 2 requires the cookie's user name to equal login, ignoring case, and then
                // sets verify to 0. Any other non-zero mode becomes 1.
                if (un.ToLower() != login.ToLower())
                {
                    return Api(-1, "ESError:KOAL_CERT_E is inconsistent");
                }
                verify = 0;
            }
            if (verify != 0)
            {
                verify = 1;
            }


            var portalSource = Util.GetSetting("PortalSource", "");

            // With DebugLog set to 1, the request URL and the token inputs are written to the log.
            if (Util.GetSetting("DebugLog", "0") == "1")
            {
                StateManager.log.log("Request:"+Request.Url.AbsoluteUri);
                StateManager.log.log("Token:" + token + ", 原始token信息:" + login + "#" + t + "#" + portalSource);
            }
            // With PortalSource set, token must equal MD5_Str1 of
            // login#t#portalSource#MD5_Str1(key). A missing PortalSecretKey gives -21, a mismatch
            // gives -22, and a match sets verify to 0.
            if (!string.IsNullOrEmpty(portalSource))
            {
                string key = Util.GetSetting("PortalSecretKey", "");
                if (string.IsNullOrEmpty(key))
                {
                    return Api(-21,"");
                }

                var s = login + "#" + t + "#" + portalSource + "#" + Pubfunc.MD5_Str1(key);
                if (token != Pubfunc.MD5_Str1(s))
                {
                    return Api(-22, "");
                }
                verify = 0;
            }


            // verify 1 logs in with type 1 and the given password; verify 0 uses type 2, the type
            // that the token and SMS logins use.
            return _ESWebLogin(login, pwd, db, verify!=0?1:2, "", false, false, 0, false);
        }


        /// <summary>
        /// Reports feature, un, the client version, a fixed cpu of 64, and licType. A session
        /// supplies its own feature and un, with licType -1. Without a session, the values come
        /// from GetVerInfo, and un defaults to 5.
        /// </summary>
        [AllowAnonymous]
        public ApiResult GetVer()
        {
            string cln = thisConn != null ? thisConn.clnVersion : Global.g_sVersion;
            string cpu = "64";
            int feature = 0;
            int un = 5;
            int licType = -1;
            if (IsLogin)
            {
                feature = thisConn.feature;
                un = thisConn.un;
            }
            else
            {
                var vi = GetVerInfo();
                feature = vi.feature;
                un = vi.un;
                licType = vi.licType;

            }


            return Api(new {feature, un, cln, cpu, licType });



        }

        /// <summary>
        /// Reads aaInfo for the static connection and the client version. With notcache, the cached
        /// copy is removed after reading, and the value returned is still the one just read.
        /// </summary>
        private aaInfo GetVerInfo(bool notcache=false)
        {
            var r = CacheHelper.GetAaInfo(StateManager.StaticConn, thisConn == null ? "" : thisConn.clnVersion);
            if(notcache)
            {
                CacheHelper.RemoveAaInfo();
            }
            return r;
        }

        /// <summary>
        /// Pages the current user's log entries, filtered by a period chosen with logType.
        /// </summary>
        public ApiResult GetLog(int page = 1, int size = 0, string sort = "", int order = 0, int logType=0, string subs="",string start="", string end="",string rtName="",string kw="")
        {
            ESLogRepo repo = new ESLogRepo();
            repo.Connect(st);
            CESType_FilterLog lf = new CESType_FilterLog() { userNames = st.loginInfo.userName };
            switch (logType)
            {
                case 1://today
                    lf.startDate = DateTime.Now.Date;
                    lf.endDate = DateTime.Now.Date;
                    break;
                case 2://yesterday
                    lf.startDate = DateTime.Now.AddDays(-1).Date;
                    lf.endDate = DateTime.Now.AddDays(-1).Date;
                    break;
                case 3://week
                    // Weeks start on Monday: Sunday (0) goes back 6 days, and any other day goes
                    // back DayOfWeek - 1 days, so Wednesday (3) goes back 2 days.
                    lf.startDate = DateTime.Now.Date.AddDays((int)DateTime.Now.DayOfWeek == 0 ? -6 : 1 - (int)DateTime.Now.DayOfWeek);
                    lf.endDate = DateTime.Now.Date;
                    break;
                case 4://month
                    lf.startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                    lf.endDate = DateTime.Now.Date;
                    break;
                case 5://custom
                    // In the custom mode, start and end apply only when they parse as dates, and
                    // the template name and keyword filters apply only in this mode.
                    if (!string.IsNullOrEmpty(start))
                {
                      if(DateTime.TryParse(start, out _))
                        {
                            lf.startDate = DateTime.Parse(start);
                        }
                    }
                    if (!string.IsNullOrEmpty(end))
                    {
                        if ( DateTime.TryParse(end, out _))
                        {
                            lf.endDate = DateTime.Parse(end);
                        }
                    }
                    lf.rtNames = rtName;
                    lf.Desc = kw;

                    break;
                // Mode 6 replaces the user filter with the names in subs. Any other logType sets
                // no date range.
                case 6:
                    lf.userNames = subs;
                    break;
            }
            int rc = 0;
            var m = repo.GetAll(lf, ref rc, size, page, sort, (CESEnum_OrdType)order);
            if (m == null)
            {
                EchoError(repo);
            }

            // The list becomes a DataTable and is paged with the total count rc from the
            // repository.
            var dt = Util.ToDataTable(m);
            return Api(Util.MakeDataPage(dt, page, size, rc));



        }


        /// <summary>
        /// Pages messages sent to WX for the current application and user, with the same period
        /// modes as GetLog. The source type and keyword filters apply only in the custom mode, and
        /// pages are keyed by ImId.
        /// </summary>
        public ApiResult GetImLog(int page = 1, int size = 0, string sort = "", int order = 0, int logType = 0,  string start = "", string end = "",
             int sourceType=-1,string kw = "")
        {
            ESImQ repo = new ESImQ();
            repo.Connect(st);
            CESType_ImFilter lf = new CESType_ImFilter()
            {
                State=CESEnum_ImQSendState.isSend,
                Target=CESEnum_ImQTarget.isWX
            };
            switch (logType)
            {
                case 1://today
                    lf.StartDate = DateTime.Now.Date;
                    lf.EndDate = DateTime.Now.Date;
                    break;
                case 2://yesterday
                    lf.StartDate = DateTime.Now.AddDays(-1).Date;
                    lf.EndDate = DateTime.Now.AddDays(-1).Date;
                    break;
                case 3://week
                    lf.StartDate = DateTime.Now.Date.AddDays((int)DateTime.Now.DayOfWeek == 0 ? -6 : 1 - (int)DateTime.Now.DayOfWeek);
                    lf.EndDate = DateTime.Now.Date;
                    break;
                case 4://month
                    lf.StartDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                    lf.EndDate = DateTime.Now.Date;
                    break;
                case 5://custom
                    if (!string.IsNullOrEmpty(start))
                    {
                        if (DateTime.TryParse(start, out _))
                        {
                            lf.StartDate = DateTime.Parse(start);
                        }
                    }
                    if (!string.IsNullOrEmpty(end))
                    {
                        if (DateTime.TryParse(end, out _))
                        {
                            lf.EndDate = DateTime.Parse(end);
                        }
                    }


                    lf.SourceType = (CESEnum_ImQSourceType)sourceType;
                    lf.Content = kw;

                    break;
            }
            int rc = 0;
            var m = repo.GetAll(lf, ref rc, st.loginInfo.appId, size, page, sort, order, st.loginInfo.userId);
            if (m == null)
            {
                EchoError(repo);
            }

            var dt = Util.ToDataTable(m);
            return Api(Util.MakeDataPage(dt, page, size, rc,"ImId"));



        }

        /// <summary>
        /// Lists users as id and name, passing the current user id as the last argument of GetList.
        /// </summary>
        public ApiResult GetMgrUser()
        {
            ESUserRepo repo = new ESUserRepo();
            repo.Connect(st);
            var m = repo.GetList("", 0, -1,"", false, "", false, st.loginInfo.userId);
            if (m == null)
            {
                EchoError(repo);
            }

            var items = m.Select(t => new { id = t.Id, name = t.Name });

            return Api(items);
        }

        /// <summary>
        /// Pages the current user's login records, filtered by user id, with GetLog's period modes
        /// except mode 6.
        /// </summary>
        public ApiResult GetLoginLog(int page = 1, int size = 0, string sort = "", int order = 0, int logType = 0, string start = "", string end = "")
        {
            CESType_FilterLoginLog lf = new CESType_FilterLoginLog() { userIds=st.loginInfo.userId.ToString() };
            ESLoginLogRepo repo = new ESLoginLogRepo();
            repo.Connect(st);
            switch (logType)
            {
                case 1://today
                    lf.startDate = DateTime.Now.Date;
                    lf.endDate = DateTime.Now.Date;
                    break;
                case 2://yesterday
                    lf.startDate = DateTime.Now.AddDays(-1).Date;
                    lf.endDate = DateTime.Now.AddDays(-1).Date;
                    break;
                case 3://week
                    lf.startDate = DateTime.Now.Date.AddDays((int)DateTime.Now.DayOfWeek == 0 ? -6 : 1 - (int)DateTime.Now.DayOfWeek);
                    lf.endDate = DateTime.Now.Date;
                    break;
                case 4://month
                    lf.startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                    lf.endDate = DateTime.Now.Date;
                    break;
                case 5://custom
                    if (!string.IsNullOrEmpty(start))
                    {
                        if (DateTime.TryParse(start, out _))
                        {
                            lf.startDate = DateTime.Parse(start);
                        }
                    }
                    if (!string.IsNullOrEmpty(end))
                    {
                        if (DateTime.TryParse(end, out _))
                        {
                            lf.endDate = DateTime.Parse(end);
                        }
                    }
                    break;
            }
            int rc = 0;
            var m = repo.GetAll(lf, ref rc, size, page, sort, (CESEnum_OrdType)order);
            if (m == null)
            {
                EchoError(repo);
            }

            var dt = Util.ToDataTable(m);
            return Api(Util.MakeDataPage(dt, page, size, rc));





        }

        /// <summary>
        /// Returns the MaintainUser system setting and the password tip; any exception comes back
        /// as -1 with its message.
        /// </summary>
        public ApiResult MaintainUser()
        {
            try
            {
                ESSysSettingRepo repo = new ESSysSettingRepo();
                repo.Connect(st);
                var setting = repo.GetOption(false);

                return Api(new
                {
                    maintainUser = setting.MaintainUser,
                    pwdTip=Util.GetPwdTip(st)
                }); ;
            }
            catch(Exception ex)
            {

                return Api(-1, ex.Message);
            }

        }



        /// <summary>
        /// Draws a new login image code and stores its text in session as ImgCode for
        /// VerigyImgCode. When verifyCodeAtLogin does not start with 1, it throws
        /// FileNotFoundException instead of returning an image.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        public FileResult GetImgCode()
        {

            var vc = Util.GetSetting("verifyCodeAtLogin", "");

            if (!vc.StartsWith("1"))
            {
                throw new System.IO.FileNotFoundException();
            }

            ESImgCode imgCode = new ESImgCode();

            var rg =  Regex.Match(vc.Replace(" ", "").Trim(new char[] { ' ', ',' }), @"^\d+,(?<num>\d+),(?<type>\d+),(?<i>\d+)$");
            if (rg.Success)
            {
                imgCode.CharNum = int.Parse(rg.Result("${num}"));
                imgCode.CharMode = int.Parse(rg.Result("${type}"));
            }

            var ms=imgCode.CreateImg();

            Session.SetString("ImgCode", imgCode.Code);

            return  File(ms,"image/png");
        }

        /// <summary>
        /// Passes when image codes are off. Otherwise both the session code and the supplied code
        /// must be present and equal. The code is not cleared here; that is left to ClearImgCode.
        /// </summary>
        private bool VerigyImgCode(string code)
        {
            var vc = Util.GetSetting("verifyCodeAtLogin", "");
            vc = vc.Replace(" ", "").Trim(new char[] { ' ', ',' });

            if (!vc.StartsWith("1"))
            {
                return true;
            }

            string imgCode = Session.GetString("ImgCode");
            if(string.IsNullOrEmpty(imgCode) || string.IsNullOrEmpty(code))
            {
                return false;
            }

            // A last field of 0 makes the comparison ignore case: 1,4,2,0 accepts abcd for ABCD,
            // while 1,4,2,1 does not.
            bool u =Regex.IsMatch( vc, @"^\d+,\d+,\d+,0$");

            return String.Compare(code,imgCode,u) == 0;
        }

        private void ClearImgCode()
        {
            Session.Remove("ImgCode");
        }

        /// <summary>
        /// Reads ~/&lt;root&gt;.config as UTF-8 and returns it parsed as JSON. An empty root gives
        /// empty success, a missing file gives -1, and any read or parse error gives -1 with its
        /// message.
        /// </summary>
        public ApiResult GetConfig(string root)
        {
            try
            {
                if(string.IsNullOrEmpty(root))
                {
                    return Api();
                }

                var fn = Util.MapPath("~/" + root + ".config");
                if(!System.IO.File.Exists(fn))
                {
                    return Api(-1, "file not found");
                }

                string jsonText = "";
                using (var fs = new FileStream(fn, FileMode.Open, FileAccess.Read))
                {
                    byte[] bytes = new byte[fs.Length];
                    fs.Read(bytes, 0, bytes.Length);
                    fs.Close();

                    jsonText = Encoding.UTF8.GetString(bytes);
                }

                return Api(JsonConvert.DeserializeObject(jsonText));


            }
            catch (Exception ex)
            {
                return Api(-1, ex.Message);
            }
        }


        /// <summary>
        /// Overwrites the user's mobile, email and display name; an omitted dispName is saved as
        /// empty.
        /// </summary>
        public ApiResult SaveUserInfo(string mobile, string email, string dispName="")
        {
            ESUserRepo repo = new ESUserRepo();
            repo.Connect(st);
            var user = repo.GetOne(UserId, null, false, false, false, false,null);

            if (repo.ErrNumber != 0)
            {
                EchoError(repo);
            }
            user.MobilePhone = mobile;
            user.Email = email;
            user.DispName = dispName;

            if (!repo.Save(ref user, false, false, false, null,null,true))
            {
                EchoError(repo);
            }

            return Api();

        }

        /// <summary>
        /// Resolves an application name or alias to its database with the same two lookups as
        /// GetESApp. An unknown value is returned unchanged and an empty one as empty; an alias of
        /// an app on database X gives X.
        /// </summary>
        private string getDbName(string nameOrAlias)
        {
            if (string.IsNullOrEmpty(nameOrAlias))
            {
                return "";
            }

            var connState = GetConnBeforeLogin("", 0, "ESSystem");
            ESApplicationRepo repo = new ESApplicationRepo();
            repo.Connect(connState);
            var esApp = repo.GetOne(nameOrAlias);
            if (repo.ErrNumber != 0)
            {
                EchoError(repo);
            }
            if (esApp == null || esApp.AppId == 0)
            {
                esApp = repo.GetOne(CESEnum_KeyName.appalias, nameOrAlias);
                if (repo.ErrNumber != 0)
                {
                    EchoError(repo);
                }
            }
            if (esApp == null || esApp.AppId == 0)
            {
                return nameOrAlias;
            }

            return esApp.Db;
        }


        /// <summary>
        /// Client shape of an agent setting: Type maps to style, and the agent users are kept as a
        /// list here but stored in ESAgentSet as XML.
        /// </summary>
        public class AgentParam
        {
            public AgentParam()
            {
                AgentUsers = new List<AgentUserParam>();
            }

            public int Type { get; set; }

            public DateTime BeginTime { get; set; }

            public DateTime DueTime { get; set; }

            public List<AgentUserParam> AgentUsers { get; set; }

            /// <summary>
            /// Builds &lt;AgentUsers&gt;&lt;AgentUser AgentUserID AgentSphere
            /// TmpIDs/&gt;&lt;/AgentUsers&gt;, the form that LoadAgentUsersXml reads back.
            /// </summary>
            public string ToAgentUsersXml()
            {
                XmlDocument xd = new XmlDocument();
                XmlNode root = xd.AppendChild(xd.CreateElement("AgentUsers"));
                foreach (var user in AgentUsers)
                {
                    XmlElement node = (XmlElement)root.AppendChild(xd.CreateElement("AgentUser"));
                    Util.SetAttribute(node, "AgentUserID", user.AgentUserID);
                    node.SetAttribute("AgentSphere", user.AgentSphere.ToString());
                    node.SetAttribute("TmpIDs", user.TmpIDs);
                }
                return xd.OuterXml;
            }

            /// <summary>
            /// Reads every AgentUser element. AgentSphere is 1 only for the text 1 and 0 for
            /// anything else, and AgentUserID must be an integer. Empty xml adds nothing.
            /// </summary>
            private void LoadAgentUsersXml(string xml)
            {
                if (string.IsNullOrEmpty(xml))
                {
                    return;
                }
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(xml);
                foreach (XmlNode node in xd.SelectNodes("//AgentUser"))
                {
                    var user = new AgentUserParam()
                    {
                        AgentSphere = node.Attributes["AgentSphere"].Value == "1" ? 1 : 0,
                        TmpIDs = node.Attributes["TmpIDs"].Value,
                        AgentUserID = Convert.ToInt32(node.Attributes["AgentUserID"].Value)
                    };
                    AgentUsers.Add(user);
                }
            }

            /// <summary>
            /// Copies the times and the style, and loads the agent users from the XML; names and
            /// templates are filled in later by FillAgentInfo.
            /// </summary>
            public static AgentParam FromESAgentSet(ESAgentSet agent)
            {
                var pa = new AgentParam() { BeginTime = agent.BeginTime, DueTime = agent.DueTime, Type = agent.style };
                pa.LoadAgentUsersXml(agent.AgentUsers);
                return pa;
            }

            /// <summary>
            /// DueTime is copied only when Type is 0; other types leave ESAgentSet's default value.
            /// </summary>
            public ESAgentSet ToESAgentSet()
            {
                var setting = new ESAgentSet();
                setting.style = Type;
                setting.BeginTime = BeginTime;
                if (setting.style == 0)
                {
                    setting.DueTime = DueTime;
                }
                setting.AgentUsers = ToAgentUsersXml();
                return setting;
            }
        }

        /// <summary>
        /// One agent user. AgentUserID, AgentSphere and TmpIDs round-trip through the XML, while
        /// Tmps, Name and DeptName are display data filled in by FillAgentInfo.
        /// </summary>
        public class AgentUserParam
        {
            public AgentUserParam()
            {
                Tmps = new List<NameValueParam<string, string>>();
            }

            public int AgentUserID { get; set; }

            public int AgentSphere { get; set; }

            public string TmpIDs { get; set; }

            public List<NameValueParam<string, string>> Tmps { get; set; }

            public string Name { get; set; }

            public string DeptName { get; set; }
        }
     
    }
}
