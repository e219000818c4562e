/*
 * Calls the Feishu open API over HTTP for one app, whose id and secret Init stores, so Init must
 * run before any request. A tenant access token from the internal auth endpoint authorises
 * SendFsMessage and the jsapi ticket request. A user access token, exchanged for an OAuth code,
 * authorises the user-info lookup in GetUserId. The cached ticket signs page URLs in
 * GetJsApiSignature. Tokens and the ticket are kept in instance fields with their expiry times,
 * and failures are logged through StateManager.log and mostly recorded with SetErr.
 */
using System;
using System.Drawing.Drawing2D;
using System.Text;
using System.Net;
using System.Web;
using NPOI.Util;
using ESBasic;

using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CLDBCommon;

using System.Linq;


using Newtonsoft.Json.Serialization;

using System.Data;


namespace EsWeb.Models
{
    public class FsHelper : ESBaseObj, IFsHelper
    {
        /// <summary>
        /// Set by GetTenantAccessToken and sent as the Bearer header by SendFsMessage and
        /// _GetJsapiTicket.
        /// </summary>
        private string m_sTenantAccessToken = "";
        private DateTime m_dTenantAccessTokenExpire = System.DateTime.Now;

        /// <summary>
        /// Cached user token, reused by GetUserAccessToken while it is non-empty and its expiry
        /// lies ahead. The expiry starts at construction time, so the first call always fetches a
        /// token.
        /// </summary>
        private string m_sUserAccessToken = "";
        private DateTime m_dUserAccessTokenExpire = System.DateTime.Now;

        private string m_sFsAppId = "";
        private string m_sFsAppSecret = "";

        /// <summary>
        /// Cached jsapi ticket, reused by _GetJsapiTicket until m_dJsapiTicketExpire passes.
        /// </summary>
        private string m_sJsapiTicket = "";
        private DateTime m_dJsapiTicketExpire = System.DateTime.Now;


        /// <summary>
        /// Explicit interface member that returns the inherited ErrInfo, so code holding only an
        /// IFsHelper reads the base object's error state.
        /// </summary>
        CESError IFsHelper.ErrInfo {
            get
            {
                return base.ErrInfo;
            }
        }

        public override CLDBCommon.DBMSTypes DBMSType2 { get; set; }

        /// <summary>
        /// Stores the credentials sent in every token request; nothing checks them here, so empty
        /// values are posted as they are.
        /// </summary>
        public void Init(string fsAppId, string FsAppSecret)
        {
            m_sFsAppId = fsAppId;
            m_sFsAppSecret = FsAppSecret;
        }

        /// <summary>
        /// 获取飞书 Access Token
        /// 成功，返回 true, m_sTenantAccessToken。失败，返回 false, m_ErrInfo.ErrMsg
        /// </summary>
        /// <returns></returns>
        public bool GetTenantAccessToken(bool getNew = false)
        {
            // Posts the app id and secret as JSON on every call and overwrites the stored token
            // and expiry; no cached value is checked first.
            try
            {
                string url = "https://open.feishu.cn/open-apis/auth/v3/tenant_access_token/internal";
                var postData = new
                {
                    app_id = m_sFsAppId,
                    app_secret = m_sFsAppSecret
                };

                // m_err is passed by reference to PostData; an empty or null reply returns false
                // without a log line here.
                string sResult = WebUtility.PostData(ref m_err, url, "application/json; charset=utf-8", JsonConvert.SerializeObject(postData));
                if (string.IsNullOrEmpty(sResult))
                    return false;

                JObject jResult = JObject.Parse(sResult);
                // Only a body whose text contains "code" is read as a structured reply. Code 0
                // means success; any other code is logged with its msg and returns false.
                if (sResult.Contains("code"))
                {
                    if ((int)jResult["code"] == 0)
                    {
                        m_sTenantAccessToken = jResult["tenant_access_token"].ToString();
                        int sec = (int)jResult["expire"];
                        // expire is treated as seconds: a reply with expire 7200 sets the stored
                        // expiry two hours after this moment.
                        m_dTenantAccessTokenExpire = DateTime.Now.AddSeconds(sec);

                        return true;
                    }
                    else
                    {
                        StateManager.log.log("FsHelper.GetAccessToken出错，Errcode:" + jResult["code"].ToString() + ", ErrMsg:" + jResult["msg"].ToString());
                        return false;
                    }

                }
                else
                {
                    StateManager.log.log("FsHelper.GetAccessToken出错，result:" + sResult);
                    return false;
                }
            }
            catch (WebException ex)
            {
                // Reads the error response body, so the recorded message shows what the API
                // returned rather than only the exception text.
                string message = ex.Message;
                using (WebResponse webResponse = ex.Response)
                {
                    HttpWebResponse webResponse2 = (HttpWebResponse)webResponse;
                    using (Stream responseStream = webResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(responseStream))
                        {
                            message = streamReader.ReadToEnd();
                        }
                    }
                }

                // ProtocolError marks an HTTP error status, which is recorded as error 102 and
                // returns false. Any other WebException status is rethrown. The catch (Exception)
                // below does not catch it, because a catch clause only handles exceptions raised
                // in the try block.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    this.SetErr("获取飞书 Tenant_access_token 出错: " + message, 102, CESEnum_ErrType.ProtectedByPw);
                    StateManager.log.log("飞书 Tenant_access_token 出错: " + message);
                    return false;
                }
                else
                {
                    throw;
                }

            }
            catch (Exception ex)
            {
                // Any other failure, such as a reply that is not valid JSON, is recorded as error
                // 102 and returns false.
                this.SetErr("获取飞书 Tenant_access_token 出错: " + ex.Message, 102, CESEnum_ErrType.ProtectedByPw);
                StateManager.log.log("飞书 Tenant_access_token 出错: " + ex.Message);
                return false;
            }

        }
                

        /// <summary>
        /// 根据code 获取 AccessToken
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public bool GetUserAccessToken(string code, string redirectUri, bool getNew = false)
        {
            // Unless getNew is set, a non-empty token whose expiry lies ahead is reused and no
            // request is made.
            if (!getNew)
                if (m_sUserAccessToken != "" && m_dUserAccessTokenExpire > System.DateTime.Now)
                    return true;

            try
            {

                string url = "https://open.feishu.cn/open-apis/authen/v2/oauth/token";

                StateManager.log.log("GetUserAccessToken: " + m_sFsAppId 
                    + "|" + redirectUri + "|" + _BuildRedirectUri(redirectUri));

                // Exchanges the code through the authorization_code grant; the redirect URI is
                // sent with its code and state parameters removed by _BuildRedirectUri.
                var postData = new
                {
                    grant_type = "authorization_code",
                    client_id = m_sFsAppId,
                    client_secret = m_sFsAppSecret,
                    code = code,
                    redirect_uri = _BuildRedirectUri(redirectUri)                    
                };

                string sResult = WebUtility.PostData(ref m_err, url, "application/json; charset=utf-8", JsonConvert.SerializeObject(postData));
                if (string.IsNullOrEmpty(sResult))
                {
                    StateManager.log.log("FsHelper.GetUserAccessToken出错。 err :" + m_err?.ToString());
                    return false;
                }


                JObject jResult = JObject.Parse(sResult);
                if (sResult.Contains("code"))
                {
                    if ((int)jResult["code"] == 0)
                    {
                        m_sUserAccessToken = jResult["access_token"].ToString();

                        int sec = (int)jResult["expires_in"];
                        m_dUserAccessTokenExpire = DateTime.Now.AddSeconds(sec);

                        return true;
                    }
                    else
                    {
                        // Error replies are read from error and error_description rather than msg.
                        // This branch does not return, so control reaches the final return false.
                        StateManager.log.log("FsHelper.GetUserAccessToken出错，Errcode:" + jResult["error"].ToString() + ", ErrMsg:" + jResult["error_description"].ToString());                        
                    }

                }
                else
                {
                    return false;
                }

            }
            catch (WebException ex)
            {
                string message = ex.Message;
                using (WebResponse webResponse = ex.Response)
                {
                    HttpWebResponse webResponse2 = (HttpWebResponse)webResponse;
                    using (Stream responseStream = webResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(responseStream))
                        {
                            message = streamReader.ReadToEnd();
                        }
                    }
                }

                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    this.SetErr("获取飞书 user_access_token 出错: " + message, 102, CESEnum_ErrType.ProtectedByPw);
                    StateManager.log.log("飞书 user_access_token 出错: " + message);
                    return false;
                }
                else
                {
                    throw;
                }

            }
            catch (Exception ex)
            {
                this.SetErr("获取飞书 user_access_token 出错: " + ex.Message, 102, CESEnum_ErrType.ProtectedByPw);
                StateManager.log.log("飞书 user_access_token 出错: " + ex.Message);
                return false;
            }

            // Reached only when the reply carried a non-zero code.
            return false;
        }
        

        /// <summary>
        /// 发飞书消息
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool SendFsMessage(string appId, string msg)
        {
            try
            {
                // Fetches a fresh tenant token on every send, since GetTenantAccessToken never
                // reuses the stored one.
                if (!this.GetTenantAccessToken())
                {
                    StateManager.log.log("fail to get accesstoken");
                    return false;
                }

                // receive_id_type=user_id is fixed in the query string; msg is written unchanged
                // as the UTF-8 JSON body.
                WebRequest request = WebRequest.Create("https://open.feishu.cn/open-apis/im/v1/messages?receive_id_type=user_id");
                request.Headers.Add("Authorization", "Bearer " + m_sTenantAccessToken);
                request.ContentType = "application/json";
                request.Method = "POST";
                byte[] data = null;

                data = Encoding.UTF8.GetBytes(msg);
                // ContentLength is the UTF-8 byte count rather than msg.Length; Chinese text takes
                // more bytes than characters.
                request.ContentLength = data.Length;

                //发送信息
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                string sResult = "";
                using (WebResponse wr = request.GetResponse())
                {
                    if (wr != null)
                        using (Stream stream = wr.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                sResult = reader.ReadToEnd();
                            }
                        }
                }


                StateManager.log.log(string.Format("Send Message to FeiShu:\r\n {0} \r\n return: {1}", msg, sResult));

                int code = 0;
                string info = "";
                // Code 0 counts as success. Otherwise the parsed code and msg are recorded through
                // SetErr and logged.
                this._ParseReturnJson(sResult, out code, out info);
                if (code == 0)
                {
                    return true;
                }
                else
                {
                    SetErr(info, code, CESEnum_ErrType.ProtectedByPw);

                    info = m_err.ToString();
                    StateManager.log.log("SendMessage Error: " + m_err.ToString());
                    return false;
                }
            }
            catch (WebException ex)
            {
                string message = ex.Message;
                using (WebResponse webResponse = ex.Response)
                {
                    HttpWebResponse webResponse2 = (HttpWebResponse)webResponse;
                    using (Stream responseStream = webResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(responseStream))
                        {
                            message = streamReader.ReadToEnd();
                        }
                    }
                }

                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    this.SetErr("飞书 sendFsMessage 出错: " + message, 102, CESEnum_ErrType.ProtectedByPw);
                    StateManager.log.log("飞书 sendFsMessage 出错: " + message);
                    return false;
                }
                else
                {
                    throw;
                }

            }
            catch (Exception ex)
            {
                // Other failures, including a reply that cannot be parsed, are recorded but not
                // logged.
                SetErr("飞书 sendFsMessage 出错: " + ex.Message, 102, CESEnum_ErrType.ProtectedByPw);
                return false;
            }
        }



        /// <summary>
        /// Turns an OAuth code into a user_id by forcing a new user token and then reading the
        /// user-info endpoint with it. For example, {"code":0,"data":{"user_id":"u1"}} yields "u1".
        /// Any other code, an empty reply or an exception yields an empty string, and exceptions
        /// are logged together with the raw reply.
        /// </summary>
        public string GetUserId(string code, string redirectUri)
        {
            string result = "";

            try
            {

                //根据code，获取新的access token
                if (!this.GetUserAccessToken(code, redirectUri, true))
                {
                    StateManager.log.log("fail to get GetUserAccessToken()");
                    return "";
                }
                

                // No Method is set, so WebRequest sends a GET.
                WebRequest request = WebRequest.Create("https://open.feishu.cn/open-apis/authen/v1/user_info");
                request.Headers.Add("Authorization", "Bearer " + m_sUserAccessToken);
                request.ContentType = "application/json";
                
                using (WebResponse wr = request.GetResponse())
                {
                    if (wr != null)
                        using (Stream stream = wr.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                 result = reader.ReadToEnd();
                            }
                        }
                }


                if (string.IsNullOrEmpty(result))
                    return "";


                string userId = "";
                JObject jResuult = JObject.Parse(result);
                if (jResuult["code"].ToString() == "0")
                {
                    userId = JObject.Parse(jResuult["data"].ToString())["user_id"].ToString();
                }

                
                return userId;
            }
            catch (Exception ex)
            {
                StateManager.log.log("Error in FsHelper::GetUserId(): " + ex.Message + " result = " + result);
                return "";
            }
        }


        /// <summary>
        /// 获取Js_API_Signature
        /// </summary>
        /// <returns></returns>
        public string GetJsApiSignature(string url)
        {
            // Always returns a JSON string: code -1 with the error text when no ticket is
            // available, code -2 when the signature is empty, otherwise code 0 with appId,
            // timestamp, noncestr and signature.
            if (!this._GetJsapiTicket())
                return JsonConvert.SerializeObject(new { code = -1, msg = m_err.ToString() });

            long timestamp = _GetTimestamp();
            string noncestr = Pubfunc.RandomString(10);
            // The signed text joins the fields in this fixed order, e.g.
            // jsapi_ticket=T&noncestr=N&timestamp=S&url=U; url is used exactly as passed, with no
            // encoding or trimming.
            string str = "jsapi_ticket=" + m_sJsapiTicket + "&noncestr=" + noncestr + "&timestamp=" + timestamp.ToString() + "&url=" + url;
            string signature = this._SHA1(str);
            if (signature == "")
                return JsonConvert.SerializeObject(new { code = -2, msg = m_err.ToString() });

            return JsonConvert.SerializeObject(new { code = 0, appId = m_sFsAppId, timestamp, noncestr, signature });
        }


        /// <summary>
        /// Milliseconds since the Unix epoch, measured against the local clock because DateTime.Now
        /// is used rather than UtcNow. One day after the epoch gives 86400000.
        /// </summary>
        protected static long _GetTimestamp()
        {
            DateTime dt = new DateTime(1970, 1, 1);
            return (long)(System.DateTime.Now - dt).TotalMilliseconds;
        }

        /// <summary>
        /// Hashes the ASCII bytes of source, where any non-ASCII character becomes '?'.
        /// BitConverter yields text such as AB-0C-..., and removing the dashes and lowercasing
        /// gives 40 hex digits such as ab0c....
        /// </summary>
        protected string _SHA1(string source)
        {
            System.Security.Cryptography.SHA1CryptoServiceProvider sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();

            ASCIIEncoding enc = new ASCIIEncoding();
            byte[] dataToHash = enc.GetBytes(source);
            return BitConverter.ToString(sha1.ComputeHash(dataToHash)).Replace("-", "").ToLower();
        }





        /// <summary>
        /// Reuses the cached ticket until it expires. Otherwise it gets a tenant token and requests
        /// a new ticket with a GET. Nothing is caught here, so network or parse exceptions reach
        /// the caller of GetJsApiSignature.
        /// </summary>
        private bool _GetJsapiTicket()
        {
            if (m_sJsapiTicket != "" && m_dJsapiTicketExpire > System.DateTime.Now)
                return true;

            if (!this.GetTenantAccessToken())
                return false;

            WebRequest request = WebRequest.Create("https://open.feishu.cn/open-apis/jssdk/ticket/get");
            request.Headers.Add("Authorization", "Bearer " + m_sTenantAccessToken);
            request.ContentType = "application/json";

            string result = "";
            using (WebResponse wr = request.GetResponse())
            {
                if (wr != null)
                    using (Stream stream = wr.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            result = reader.ReadToEnd();
                        }
                    }
            }

            if (string.IsNullOrEmpty(result))
                return false;


            var jResuult = JObject.Parse(result);

            // A non-zero code is recorded with its msg and returns false, leaving any earlier
            // ticket and expiry unchanged.
            int iCode = (int)jResuult["code"];
            string info = jResuult["msg"].ToString();

            if (iCode != 0)
            {
                SetErr(info, iCode, CESEnum_ErrType.ProtectedByPw);
                return false;
            }

            m_sJsapiTicket = JObject.Parse(jResuult["data"].ToString())["ticket"].ToString();
            // expire_in inside data is taken as seconds, and the resulting expiry is logged.
            int sec = (int)JObject.Parse(jResuult["data"].ToString())["expire_in"];
            m_dJsapiTicketExpire = System.DateTime.Now.AddSeconds(sec);
            StateManager.log.log("_GetJsapiTicket(): expire_in=" + m_dJsapiTicketExpire.ToString());
            return true;
        }


        /// <summary>
        /// Splits a reply into code and msg. Code "0" gives code 0 and sets msg to the whole reply
        /// text. Any other code is parsed as an int and paired with the reply's msg, so
        /// {"code":5,"msg":"x"} gives 5 and "x". A non-numeric code makes int.Parse throw.
        /// </summary>
        private void _ParseReturnJson(string result, out int code, out string msg)
        {
            code = 0;
            msg = "";
            JObject jResuult = JObject.Parse(result);
            if (jResuult["code"].ToString() == "0")
            {
                code = 0;
                msg = result;
            }
            else
            {
                string strCode = jResuult["code"].ToString();
                string info = jResuult["msg"].ToString();
                if (strCode != "0")
                {
                    code = int.Parse(strCode);
                    msg = info;
                }
            }
        }


        /// <summary>
        /// 获取正确 redirect_uri：去掉 code、state 参数及默认端口，其余参数原样保留
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private string _BuildRedirectUri(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }

            try
            {
                var uri = new Uri(url);
                
                var nameValueCollection = HttpUtility.ParseQueryString(uri.Query);
                nameValueCollection.Remove("code");
                nameValueCollection.Remove("state");
                
                var ub = new UriBuilder(uri);
                var qstr = nameValueCollection.ToString();
                // An empty remaining query becomes null, so the rebuilt address has no trailing
                // '?'.
                ub.Query = qstr == "" ? null : qstr;
                if ((ub.Scheme == "http" && ub.Port == 80) || (ub.Scheme == "https" && ub.Port == 443))
                {
                    ub.Port = -1;
                }
                // The remaining query is kept as built; for example, ?a=1&b=2 stays ?a=1&b=2.
                return ub.ToString();
            }
            catch (Exception ex)
            {
                // Input that does not parse as an absolute URI returns the exception message
                // instead, and that text is then posted as redirect_uri.
                return ex.Message;
            }
        }



    }
}
