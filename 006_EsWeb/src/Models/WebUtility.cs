/*
 * Provides static helpers for controllers and models: reading, setting and expiring named cookies,
 * sending HTTP POST and GET requests, resolving the application root and the current database
 * name, and extension helpers over table, field and query types. Every cookie setter goes through
 * SetCookie with its 24-hour default lifetime, and every remover goes through RemoveCookie. The
 * POST path resets the CESError passed by ref and turns HTTP error responses into an error message
 * with an empty return, while other network failures are rethrown. GetData instead catches every
 * exception. GetDbName falls back from session state to the qz_db cookie and then to the server
 * configuration.
 */
using VeltaTra;
using CLDBCommon;
using EsWeb.Utility;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Text;

namespace EsWeb.Models
{
    public static class WebUtility
    {
        #region Cookie相关
        /// <summary>
        /// Name of the ASP.NET Core session cookie; SetAspSessionIdCookie copies its value and
        /// SetCookieSameSite re-appends it.
        /// </summary>
        internal const string ASPNET_COOKIE_ID = ".AspNetCore.Session";
        /// <summary>
        /// The expiry is local DateTime.Now plus expireAfterHours, so with the default a cookie set
        /// now lasts one day.
        /// </summary>
        public static void SetCookie(Microsoft.AspNetCore.Mvc.Controller controller, string key, string value, int expireAfterHours = 24)
        {
            controller.ControllerContext.HttpContext.Response.AppendCookie(key, value, DateTime.Now.AddHours(expireAfterHours));
        }

        /// <summary>
        /// Removal re-sends the cookie with its current value and an expiry one day in the past,
        /// which makes the browser drop it. It acts only when the incoming request carries the
        /// cookie, so a cookie appended earlier in the same response is not removed.
        /// </summary>
        public static void RemoveCookie(Microsoft.AspNetCore.Mvc.Controller controller, string key)
        {
            if (controller.ControllerContext.HttpContext.Request.Cookies.ContainsKey(key))
            {
                string regUser = controller.ControllerContext.HttpContext.Request.GetCookie(key);
                controller.ControllerContext.HttpContext.Response.AppendCookie(key, regUser, DateTime.Now.AddDays(-1));
            }
        }

        /// <summary>
        /// Both paths become file URIs and the result is the physical path made relative to the
        /// mapped application root, returned as a URI string with forward slashes.
        /// </summary>
        public static string ToVirtualPath(this string physicalPath)
        {
            return new Uri(Util.MapPath("~/"), true).MakeRelativeUri(new Uri(physicalPath, true)).ToString();
        }

        /// <summary>
        /// Returns an empty string, not null, when the request does not carry the cookie.
        /// </summary>
        public static string GetCookie(Microsoft.AspNetCore.Mvc.Controller controller, string key)
        {
            string cookie = "";
            if (controller.ControllerContext.HttpContext.Request.Cookies.ContainsKey(key))
            {
                cookie = controller.ControllerContext.HttpContext.Request.GetCookie(key);
            }
            return cookie;
        }

        /// <summary>
        ///  获取 用户信息社交组件 cookie 
        /// </summary>
        /// <param name="controller"></param>
        /// <returns></returns>
        public static string GetUserCookie(Microsoft.AspNetCore.Mvc.Controller controller)
        {
            return GetCookie(controller, "qzu");
        }
        public static string GetOpenIdCookie(Microsoft.AspNetCore.Mvc.Controller controller)
        {
            //保存openid的cookie，当sessionKey过时时，作为重建sessionkey的条件
            return GetCookie(controller, "qzopenid");
        }
        public static void SetOpenIdCookie(Microsoft.AspNetCore.Mvc.Controller controller, String val)
        {
            SetCookie(controller, "qzopenid", val);
        }
        public static void SetUserCookie(Microsoft.AspNetCore.Mvc.Controller controller, String userKey)
        {
            SetCookie(controller, "qzu", userKey);
        }
        public static void SetSessionCookie(Microsoft.AspNetCore.Mvc.Controller controller, String sessionKey)
        {
            SetCookie(controller, "dormero_sk", sessionKey);
        }

        public static void SetAppServerCookie(Microsoft.AspNetCore.Mvc.Controller controller, string appServer)
        {
            SetCookie(controller, "qz_appserver", appServer);
        }
        public static void SetDbCookie(Microsoft.AspNetCore.Mvc.Controller controller, string db)
        {
            SetCookie(controller, "qz_db", db);
        }

        public static string GetAppServerCookie(Microsoft.AspNetCore.Mvc.Controller controller)
        {
            return GetCookie(controller, "qz_appserver");
        }

        public static string GetDbCookie(Microsoft.AspNetCore.Mvc.Controller controller)
        {
            return GetCookie(controller, "qz_db");
        }


        public static void RemoveAppServerCookie(Microsoft.AspNetCore.Mvc.Controller controller)
        {
            RemoveCookie(controller, "qz_appserver");
        }
        public static void RemoveDbCookie(Microsoft.AspNetCore.Mvc.Controller controller)
        {
            RemoveCookie(controller, "qz_db");
        }

        /// <summary>
        /// Does nothing when the session cookie is missing or empty, so an existing qz_aspsessionid
        /// cookie is left unchanged in that case.
        /// </summary>
        public static void SetAspSessionIdCookie(this Microsoft.AspNetCore.Mvc.Controller controller)
        {
            string aspSessionId = controller.Request.GetCookie(ASPNET_COOKIE_ID);

            if (string.IsNullOrEmpty(aspSessionId)) return;

            SetCookie(controller, "qz_aspsessionid", aspSessionId);
        }

        public static void RemoveAspSessionIdCookie(Microsoft.AspNetCore.Mvc.Controller controller)
        {
            RemoveCookie(controller, "qz_aspsessionid");
        }

        public static void RemoveSessionCookie(Microsoft.AspNetCore.Mvc.Controller controller, String sessionKey)
        {
            RemoveCookie(controller, "dormero_sk");
        }

        public static string GetSessionCookie(Microsoft.AspNetCore.Mvc.Controller controller)
        {
            return GetCookie(controller, "dormero_sk");
        }

        #endregion
        #region Api相关

        /// <summary>
        /// The data string is written to the body as is, so it must already be in form-encoded
        /// key=value form.
        /// </summary>
        public static string PostData(ref CESError err, string url, string data)
        {
            return SendPostHttpRequest(ref err, url, "application/x-www-form-urlencoded", data);
        }

        public static string PostJsonData(ref CESError err, string url, string data)
        {
            return SendPostHttpRequest(ref err, url, "application/json", data);
        }

        public static string PostData(ref CESError err, string url, string contentType, string data)
        {
            return SendPostHttpRequest(ref err, url, contentType, data);
        }

        /// <summary>
        /// Writes the body as UTF-8, reads the reply as UTF-8, and returns the reply text. The err
        /// value is reset first, so after a successful call it reports no error.
        /// </summary>
        private static string SendPostHttpRequest(ref CESError err, string url, string contentType, string requestData)
        {
            string retmsg = string.Empty;
            err.Reset();
            WebRequest httpwebRequest;

            try
            {
                try
                {
                    // This setting is process-wide. A failure to set it is swallowed so the
                    // request is still attempted.
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                catch (Exception)
                {
                }

                byte[] bs = null;
                httpwebRequest = WebRequest.Create(url);
                httpwebRequest.Method = "POST";
                httpwebRequest.ContentType = contentType;


                bs = System.Text.Encoding.UTF8.GetBytes(requestData);
                // ContentLength is the UTF-8 byte count, not the string length; for example, a
                // single Chinese character counts as three bytes.
                httpwebRequest.ContentLength = bs.Length;
                using (Stream reqStream = httpwebRequest.GetRequestStream())
                {
                    reqStream.Write(bs, 0, bs.Length);
                }

                // GetResponse throws WebException for non-success status codes, and the catch
                // below handles those.
                using (WebResponse httpwebResponse = httpwebRequest.GetResponse())
                {
                    if (httpwebResponse != null)
                    {
                        using (Stream resStream = httpwebResponse.GetResponseStream())
                        {
                            using (StreamReader streamReader = new StreamReader(resStream, Encoding.UTF8))
                            {
                                retmsg = streamReader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (System.Net.WebException ex)
            {

                // Starts with the exception message and is replaced by the server's response body
                // when a response exists.
                string error = ex.Message;

                using (WebResponse wr = ex.Response)
                {
                    if (wr != null)
                    {
                        HttpWebResponse res = (HttpWebResponse)wr;
                        using (Stream resStream = wr.GetResponseStream())
                        {
                            using (StreamReader streamReader = new StreamReader(resStream))
                            {
                                error = streamReader.ReadToEnd();
                            }
                        }
                    }
                }

                // Only ProtocolError, where the server answered with an error status, becomes an
                // error in err. Timeouts, connection and name-resolution failures propagate to the
                // caller, as do non-WebException exceptions.
                if (ex.Status != System.Net.WebExceptionStatus.ProtocolError)
                {
                    throw;
                }

                // Error code 0 with an empty return. Callers must check err to tell a failed call
                // from a successful call with an empty body.
                err.SetError(error, 0);
                return "";
            }

            return retmsg;
        }

        /// <summary>
        /// Has no error handling of its own; every exception reaches GetData.
        /// </summary>
        private static string SendGetHttpRequest(string url, String contentType)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch (Exception)
            {
            }

            WebRequest httpwebRequest;

            httpwebRequest = WebRequest.Create(url);
            httpwebRequest.Method = "GET";

            httpwebRequest.ContentType = contentType;

            // A proxy is used only when ProxyServer is non-empty. The POST path never sets one.
            if (StateManager.ServerInfo.ProxyServer != "")
            {
                WebProxy myProxy = GetProxy();
                httpwebRequest.Proxy = myProxy;
            }

            string retmsg = string.Empty;
            using (WebResponse httpwebResponse = httpwebRequest.GetResponse())
            {
                if (httpwebResponse != null)
                {
                    using (Stream resStream = httpwebResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(resStream, Encoding.UTF8))
                        {
                            retmsg = streamReader.ReadToEnd();
                        }
                    }
                }
            }


            return retmsg;
        }

        /// <summary>
        /// Any exception is recorded with code -1 and an empty string is returned. Unlike the POST
        /// path, the body of an HTTP error response is not read.
        /// </summary>
        public static string GetData(ref CESError err, string url)
        {
            try
            {
                string result = (string)SendGetHttpRequest(url, "application/x-www-form-urlencoded");

                return result;
            }
            catch (Exception wexp)
            {
                err.SetError(wexp, -1, CESEnum_ErrType.Undefined);
                return "";
            }

        }

        /// <summary>
        /// Returns an empty string on success, or the exception message on failure. The URL is
        /// first requested so that the response's ResponseUri, the address after any redirects, is
        /// the one WebClient downloads into fileSpec.
        /// </summary>
        public static string DownloadFile(string url, string fileSpec)
        {
            string result = "";

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            HttpWebRequest req = (HttpWebRequest)System.Net.WebRequest.Create(url);
            req.Method = "GET";

            string newUrl = "";

            try
            {
                using (WebResponse myResp = req.GetResponse())
                {
                    newUrl = ((HttpWebResponse)req.GetResponse()).ResponseUri.ToString(); ;
                    WebClient web = new WebClient();
                    web.DownloadFile(newUrl, fileSpec);
                }
            }
            catch (Exception exp)
            {
                result = exp.Message;
            }

            return result;

        }

        /// <summary>
        /// Host and port come from the server configuration. Credentials are attached only when
        /// ProxyUser is non-empty.
        /// </summary>
        static WebProxy GetProxy()
        {
            WebProxy myProxy = new WebProxy(StateManager.ServerInfo.ProxyServer, StateManager.ServerInfo.ProxyPort);

            if (StateManager.ServerInfo.ProxyUser != "")
            {
                myProxy.Credentials = new NetworkCredential(StateManager.ServerInfo.ProxyUser, StateManager.ServerInfo.ProxyPwd, StateManager.ServerInfo.ProxyDomain);
            }
            return myProxy;
        }

        #endregion
        #region cloud相关

        /// <summary>
        /// 获取对应的application根
        /// </summary>
        /// <returns></returns>
        public static String GetAppRoot(_Request request)
        {
            string appRoot = (new Uri(request.Url, request.ApplicationPath())).ToString();

            if (!appRoot.EndsWith("/"))
            {
                appRoot += "/";
            }

            return appRoot;
        }

        /// <summary>
        /// Lookup order is the db stored in the session's connection state, then the first entry of
        /// the qz_db cookie, then the server's configured Db.
        /// </summary>
        public static String GetDbName(HttpContext httpContext)
        {
            // When the session has no "conn" entry, this default state supplies db.
            CESTypeConnState state = new CESTypeConnState();
            if (httpContext.Session.ContainsKey("conn"))
            {
                state = httpContext.Session.GetConnInfo().m_stateForBradeTix;
            }


            String dbName = state.db;

            if (String.IsNullOrEmpty(state.db))
            {
                String dbCookie = httpContext.Request.GetCookie("qz_db");

                if (dbCookie != null)
                {
                    // For example, the cookie ",sales, hr," is trimmed to "sales, hr", the comma
                    // at index 5 cuts it to "sales", and the result is "sales".
                    dbName = dbCookie.Trim(',');
                    if (dbName.IndexOf(",") > 0)
                    {
                        dbName = dbName.Substring(0, dbName.IndexOf(",")).Trim();
                    }
                }
            }

            if (String.IsNullOrEmpty(dbName))
            {
                //可能直接连接到站点的外部数据库
                dbName = StateManager.ServerInfo.Db;
            }

            return dbName;
        }
        #endregion

        #region VeltaTra组件的Extensions方法
        /// <summary>
        /// Shortcut for the full AddField overload. Only name, alias, type, length and primary-key
        /// flag vary; every other argument is a fixed default.
        /// </summary>
        public static void AddField(this BOTable tbl, string fldName, string fldAlias, ESDataTypes dataType, int strLen, Boolean isPk)
        {
            tbl.AddField(fldName, dataType, "", fldAlias, strLen, isPk, CESEnum_SysId.None,false, "", "", 0, false,true,
                          "", 0, "", "", false, false,true,true, "",false, false, false);
        }

        public static RtTable ToRtTable(this ESRtTable tbl)
        {
            return new RtTable(tbl);
        }

        /// <summary>
        /// Wraps each field in a new RtFld, keeping enumeration order. An empty collection gives an
        /// empty list.
        /// </summary>
        public static List<RtFld> ToRtFldList(this ESRtFields flds)
        {
            List<RtFld> fs = new List<RtFld>();
            foreach (ESRtField f in flds)
            {
                fs.Add(new RtFld(f));
            }

            return fs;
        }

        public static List<RtTable> ToRtTableList(this ESRtTables tbls)
        {
            List<RtTable> ts = new List<RtTable>();

            foreach (ESRtTable t in tbls)
            {
                ts.Add(new RtTable(t));
            }

            return ts;
        }

        /// <summary>
        /// Linear scan returning the first field with a matching FldId. It returns an empty string
        /// when none matches, which looks the same as an empty field name.
        /// </summary>
        public static string GetFldNameByFldId(this cESQry qry, int id)
        {
            foreach (cESQryFld f in qry.Flds)
            {
                if (f.FldId == id)
                {
                    return f.FldName;
                }
            }

            return "";
        }

        /// <summary>
        /// Re-appends the existing session cookie with the given SameSite mode, None by default,
        /// and Secure set to true. It does nothing when the request has no session cookie.
        /// </summary>
        public static void SetCookieSameSite(HttpContext context, SameSiteMode sameSite = SameSiteMode.None)
        {
            var cookie = context.Request.Cookies[ASPNET_COOKIE_ID];
            if (cookie == null) return;
            context.Response.Cookies.Append(ASPNET_COOKIE_ID, cookie, new CookieOptions() { SameSite = sameSite, Secure = true });
        }

        #endregion
    }
}
