/*
 * Wraps the WeChat server HTTP calls for access tokens, OAuth openIds, user lookup, menus,
 * messages, JS-SDK signatures, media download and contact-directory edits. Callers configure it
 * first with Init(corpId, secret, agentId). As needed, they also call Init(token, encodingAESKey,
 * corpId) for callback crypto, or InitMp for page OAuth. Two access tokens and one jsapi ticket
 * are cached in instance fields with expiry times. Each API method first calls GetAccessToken,
 * GetAdminAccessToken or _GetJsapiTicket, which return the cached value until it expires. Failures
 * are reported by returning "", false or -1 and, in most paths, by SetErr.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using CLDBCommon;
using System.Xml;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EsWeb.Models
{
    public class WxHelper : ESBaseObj, IWxHelper
    {
        /// <summary>
        /// Implements IWxHelper.ErrInfo explicitly by returning this object's ErrInfo.
        /// </summary>
        CESError IWxHelper.ErrInfo { get { return ErrInfo; } }

        /// <summary>
        /// When m_iAgentId equals this marker, GetAccessToken, _GetJsapiTicket and
        /// DownloadMediaFromWxServer switch from the enterprise endpoints to the public-account
        /// ones.
        /// </summary>
        private const int cstMpAgentId = 9999999;       // 微信公众号的 AgentId 标记
        private const int cstMiniAgentId = 9999998;     // 微信小程序的 AgentId 标记

        private string m_sAccessToken = "";
        /// <summary>
        /// Starts at the current time with an empty token, so the first GetAccessToken call always
        /// fetches.
        /// </summary>
        private DateTime m_dAccessTokenExpire = DateTime.Now;
        /// <summary>
        /// Stays null until Init(token, encodingAESKey, corpId) runs; VerifyUrl and GetWxMessage
        /// use it directly.
        /// </summary>
        wxCrypt.Tencent.WXBizMsgCrypt m_oWxcpt;
        private string m_sCorpId = "";      // on a wechat "mp" AppID
        private string m_sSecret = "";      // on a wechat "mp" AppSecret
        /// <summary>
        /// Used only for the contact-directory token fetched by GetAdminAccessToken.
        /// </summary>
        private string m_sAdminSecret = "";
        private int m_iAgentId = 0;
        /// <summary>
        /// This cache is separate from m_sAccessToken. The department and user methods use this
        /// token, while menu, message, user-lookup, jsapi and media calls use the app token.
        /// </summary>
        private string m_sAdminAccessToken = "";
        private DateTime m_dAdminAccessTokenExpire = DateTime.Now;

        /// <summary>
        /// Cached together with m_dJsapiTicketExpire by _GetJsapiTicket; unlike the tokens it has
        /// no forced refresh.
        /// </summary>
        private string m_sJsapiTicket = "";
        private string m_sWxMpAppId = "";//for WeChat MP only
        private DateTime m_dJsapiTicketExpire = DateTime.Now;

        public override CLDBCommon.DBMSTypes DBMSType2 { get; set; }

        /// <summary>
        /// Init for WeChat MP
        /// </summary>
        /// <param name="wxMpAppId"></param>
        /// <param name="secret"></param>
        public void InitMp(string wxMpAppId, string secret)
        {
            m_sWxMpAppId = wxMpAppId;
            m_sSecret = secret;
        }

        public void Init(string token, string encodingAESKey, string corpId)
        {
            m_oWxcpt = new wxCrypt.Tencent.WXBizMsgCrypt(token, encodingAESKey, corpId);
        }

        /// <summary>
        /// secret needs at least two entries: index 0 is the app secret and index 1 the admin
        /// secret, and a shorter array throws IndexOutOfRangeException. Cached tokens are not
        /// cleared, so new credentials take effect only after the old tokens expire or a refresh is
        /// forced.
        /// </summary>
        public void Init(string corpId, string[] secret, int agentId)
        {
            m_sCorpId = corpId;
            m_sSecret = secret[0];
            m_sAdminSecret = secret[1];
            m_iAgentId = agentId;
        }

        public int VerifyUrl(string msgSig, string timestamp, string nonce, string echostr, out string rtnEchostr)
        {
            rtnEchostr = "";
            // Returns the crypt library's result code unchanged and hands back the echo string it
            // fills in.
            return m_oWxcpt.VerifyURL(msgSig, timestamp, nonce, echostr, ref rtnEchostr);
        }

        /// <summary>
        /// Returns true at once while a non-empty token has not expired, unless getNew forces a
        /// fetch. A success reply is accepted with errcode 0 or with no errcode at all, and the
        /// expiry is set expires_in seconds from now (7200 gives two hours). An empty reply returns
        /// false. Parse errors and missing fields land in the catch and set error 102.
        /// </summary>
        public bool GetAccessToken(bool getNew=false)
        {
            if(!getNew  && m_sAccessToken != "" && m_dAccessTokenExpire > DateTime.Now )
            {
                return true;
            }
            try
            {
                string url = "";
                // m_sCorpId serves as corpid for the enterprise endpoint and as appid for the
                // public-account endpoint.
                if (m_iAgentId != cstMpAgentId)
                {
                    url = string.Format("https://qyapi.weixin.qq.com/cgi-bin/gettoken?corpid={0}&corpsecret={1}", m_sCorpId, m_sSecret);
                    StateManager.log.log(m_iAgentId + "|" + m_sCorpId);
                }
                else
                {
                    url = string.Format("https://api.weixin.qq.com/cgi-bin/token?grant_type=client_credential&appid={0}&secret={1}", m_sCorpId, m_sSecret);
                }
                StateManager.log.log(m_iAgentId + "|" + m_sCorpId);

                string result = WebUtility.GetData(ref m_err, url);
                if (string.IsNullOrEmpty(result))
                {
                    return false;
                }

                JObject jobj = JObject.Parse(result);
                // Tests the raw text for the word errcode, not the parsed key, to decide which
                // reply shape to expect.
                if (result.Contains("errcode"))
                {
                    if ((int)jobj["errcode"] == 0)
                    {
                        m_sAccessToken = jobj["access_token"].ToString();
                        int expire = (int)jobj["expires_in"];
                        m_dAccessTokenExpire = DateTime.Now.AddSeconds(expire);
                    }
                    else
                    {
                        StateManager.log.log("WxHelper.GetAccessToken出错，Errcode:" + jobj["errcode"].ToString()
                                            + ", ErrMsg:" + jobj["errmsg"].ToString());
                        return false;
                    }
                }
                else
                {
                    m_sAccessToken = jobj["access_token"].ToString();
                    int expire = (int)jobj["expires_in"];
                    m_dAccessTokenExpire = DateTime.Now.AddSeconds(expire);
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("获取微信 access_token 出错: " + ex.Message, 102, CESEnum_ErrType.FrameworkSys);
                return false;
            }
        }

        /// <summary>
        /// Always uses the enterprise endpoint with the admin secret. The reply must contain
        /// errcode, because a missing one makes the int cast throw, which the catch turns into
        /// error 102.
        /// </summary>
        public bool GetAdminAccessToken(bool getNew = false)
        {
            if (!getNew && m_sAdminAccessToken != "" && m_dAdminAccessTokenExpire > DateTime.Now)
            {
                return true;
            }
            try
            {
                string url = string.Format("https://qyapi.weixin.qq.com/cgi-bin/gettoken?corpid={0}&corpsecret={1}", m_sCorpId, m_sAdminSecret);
                string result = WebUtility.GetData(ref m_err, url);
                if (string.IsNullOrEmpty(result))
                {
                    return false;
                }

                JObject jobj = JObject.Parse(result);
                if ((int)jobj["errcode"] == 0)
                {
                    m_sAdminAccessToken = jobj["access_token"].ToString();
                    int expire = (int)jobj["expires_in"];
                    m_dAdminAccessTokenExpire = DateTime.Now.AddSeconds(expire);
                }
                else
                {
                    StateManager.log.log("WxHelper.GetAdminAccessToken出错，Errcode:" + jobj["errcode"].ToString()
                            + ", ErrMsg:" + jobj["errmsg"].ToString());
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("获取微信通讯录 access_token 出错: " + ex.Message, 102, CESEnum_ErrType.FrameworkSys);
                return false;
            }
        }

        /// <summary>
        /// 获取微信MP的openId
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public string GetOpenId(string code)
        {
            try
            {
                ClearErr();
                string url = string.Format("https://api.weixin.qq.com/sns/oauth2/access_token?" +
                "appid={0}&secret={1}&code={2}&grant_type=authorization_code",
                    m_sWxMpAppId, m_sSecret, code);

                string result = WebUtility.GetData(ref m_err, url);
                if (string.IsNullOrEmpty(result)) { return ""; }
                JObject jobj = JObject.Parse(result);

                return jobj["openid"].ToString();
            }
            catch (Exception ex)
            {
                SetErr("获取微信 openId 出错: " + ex.Message, 172, CESEnum_ErrType.FrameworkSys);
            }
            return "";
        }

        /// <summary>
        /// 获取微信小程序的openId
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public string GetMiniProgramOpenId(string code)
        {
            try
            {
                ClearErr();
                var url = string.Format("https://api.weixin.qq.com/sns/jscode2session?appid={0}&secret={1}&js_code={2}&grant_type=authorization_code",
                    m_sCorpId, m_sSecret, code);

                string result = WebUtility.GetData(ref m_err, url);
                if (string.IsNullOrEmpty(result)) { return ""; }
                JObject jobj = JObject.Parse(result);

                return jobj["openid"].ToString();
            }
            catch (Exception ex)
            {
                SetErr("获取微信小程序 openId 出错: " + ex.Message, 172, CESEnum_ErrType.FrameworkSys);
            }
            return "";
        }

        /// <summary>
        /// Turns an enterprise OAuth code into a user id using the cached app token. A non-zero
        /// errcode is logged and gives "". Nothing here is wrapped in try/catch, so a reply that
        /// does not parse, or that lacks errcode or UserId, throws to the caller.
        /// </summary>
        public string GetUserId(string code)
        {
            if(!GetAccessToken(false))
            {
                return "";
            }
            string url = string.Format("https://qyapi.weixin.qq.com/cgi-bin/user/getuserinfo?access_token={0}&code={1}", m_sAccessToken, code);
            StateManager.log.log("访问 " + url);
            string result = WebUtility.GetData(ref m_err, url);
            StateManager.log.log("结束 WxHelper.GetUserId，返回 " + result);
            if (string.IsNullOrEmpty(result)) { return ""; }
            JObject jobj = JObject.Parse(result);

            // errcode is compared as text, so both the number 0 and the string "0" pass.
            if(jobj["errcode"].ToString() != "0")
            {
                StateManager.log.log("WxHelper.GetUserId出错，Errcode：" + jobj["errcode"].ToString());
                return "";
            }

            return jobj["UserId"].ToString();
        }

        /// <summary>
        /// menus is posted as is, for example the string WxMenu.ToJson builds. The agentId used
        /// here is the argument, not m_iAgentId.
        /// </summary>
        public bool CreateMenu(int agentId, string menus)
        {
            if(!GetAccessToken(false))
            {
                return false;
            }

            string url = string.Format("https://qyapi.weixin.qq.com/cgi-bin/menu/create?access_token={0}&agentid={1}", m_sAccessToken, agentId);
            string res="";
            res = WebUtility.PostData(ref m_err, url, menus);

            int errcode = 0;
            string errmsg = "";
            // An empty or non-JSON reply makes JObject.Parse throw, and this method has no catch.
            _ParseReturnJson(res, out errcode, out errmsg);
            if(errcode==0)
            {
                return true;
            }
            else
            {
                SetErr(errmsg, errcode, CESEnum_ErrType.FrameworkSys);
                return false;
            }
        }

        /// <summary>
        /// Reduces a reply to (0, "") on success, (-1, raw text) when errcode is absent, or (code,
        /// errmsg) otherwise. For example, {"errcode":5,"errmsg":"m"} yields 5 and "m".
        /// </summary>
        private void _ParseReturnJson(string result, out int errcode, out string errmsg)
        {
            errcode = 0;
            errmsg = "";
            JObject jobj = JObject.Parse(result);
            if (jobj["errcode"] == null)
            {
                errcode = -1;
                errmsg = result;
                return;
            }

            string ec = jobj["errcode"].ToString();
            string em = jobj["errmsg"].ToString();

            if (ec != "0")
            {
                errcode = int.Parse(ec);
                errmsg = em;
            }
        }

        /// <summary>
        /// Decrypts a pushed message; a non-zero crypt code is returned at once with msg left
        /// empty. doc.FirstChild is taken as the root element, so the decrypted text must start
        /// with that element rather than an XML declaration. Only event messages get more than
        /// MsgType: Event is set, and EventKey is copied to Key for CLICK or to Url for VIEW. Other
        /// events leave both unset, and XML errors are not caught.
        /// </summary>
        public int GetWxMessage(string msgSig, string timestamp, string nonce, string postdata, out WxMessage msg)
        {
            int ret = 0;
            string msgRet = "";
            msg = new WxMessage();
            ret = m_oWxcpt.DecryptMsg(msgSig, timestamp, nonce, postdata, ref msgRet);
            if(ret!=0)
            {
                return ret;
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(msgRet);
            XmlNode node = doc.FirstChild;
            msg.MsgType = node["MsgType"].InnerText;

            if(msg.MsgType == "event")
            {
                msg.Event = node["Event"].InnerText;
                if (node["EventKey"] != null)
                {
                    string key = node["EventKey"].InnerText; 
                    switch (msg.Event)
                    {
                        case "CLICK":
                            msg.Key = key;
                            break;
                        case "VIEW":
                            msg.Url = key;
                            break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// msg is the full JSON body, posted with the app token. Every exception, including a reply
        /// that fails to parse, is logged and turns into false.
        /// </summary>
        public bool SendWxMessage(int agentId, string msg)
        {
            try
            {
                if (!GetAccessToken(false))
                {
                    StateManager.log.log("fail to get accesstoken");
                    return false;
                }
                string url = string.Format("https://qyapi.weixin.qq.com/cgi-bin/message/send?access_token={0}", m_sAccessToken);
                string res = "";
                res = WebUtility.PostData(ref m_err, url, msg);
                StateManager.log.log(string.Format("Send Message to Tencent:\r\n {0} \r\n return: {1}", msg, res));
                int errcode = 0;
                string errmsg = "";
                _ParseReturnJson(res, out errcode, out errmsg);
                if (errcode == 0)
                {
                    return true;
                }
                else
                {
                    SetErr(errmsg, errcode, CESEnum_ErrType.FrameworkSys);
                    errmsg = m_err.ToString();
                    StateManager.log.log("SendMessage Error: " + m_err.ToString());
                    return false;
                }
            }
            catch(Exception ex)
            {
                StateManager.log.log("Error in WxSendMessage: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reuses the cached ticket until it expires. Otherwise it ensures the app token and asks
        /// the enterprise or public-account endpoint, chosen by agent id. The reply must carry
        /// errcode and errmsg. A non-zero errcode sets the error and returns false; a zero one
        /// stores the ticket and its expires_in lifetime.
        /// </summary>
        private bool _GetJsapiTicket()
        {
            if(m_sJsapiTicket != "" && m_dJsapiTicketExpire > DateTime.Now)
            {
                return true;
            }
            if(!GetAccessToken(false))
            {
                return false;
            }

            string url = "";
            if (m_iAgentId != cstMpAgentId)
            {
                url = string.Format("https://qyapi.weixin.qq.com/cgi-bin/get_jsapi_ticket?access_token={0}", m_sAccessToken);
            }
            else
            {
                url = string.Format("https://api.weixin.qq.com/cgi-bin/ticket/getticket?access_token={0}&type=jsapi", m_sAccessToken);
            }

            string result = WebUtility.GetData(ref m_err, url);
            if (string.IsNullOrEmpty(result))
            {
                return false;
            }
            JObject jobj = JObject.Parse(result);
            int errcode = (int)jobj["errcode"];
            string errmsg = jobj["errmsg"].ToString();
            if(errcode != 0)
            {
                SetErr(errmsg, errcode, CESEnum_ErrType.FrameworkSys);
                return false;
            }

            m_sJsapiTicket = jobj["ticket"].ToString();
            int expire = (int)jobj["expires_in"];
            m_dJsapiTicketExpire = DateTime.Now.AddSeconds(expire);

            return true;
        }

        /// <summary>
        /// Returns a JSON string. ret is -1 with the error text when no ticket can be had, and -2
        /// on an empty hash. Otherwise ret is 0, with the corp id, timestamp, nonce, signature,
        /// agent id, ticket and url.
        /// </summary>
        public string GetJsApiSignature(string url)
        {
            object ret;
            if (!_GetJsapiTicket())
            {
                ret = new { ret = -1, msg = m_err.ToString() };
                return JsonConvert.SerializeObject(ret);
            }

            string timeStamp = Pubfunc.GetTimestamp(1);
            string randStr = Pubfunc.RandomString(10);
            //normal wechat jssdk signature rules
            string signature = "jsapi_ticket=" + m_sJsapiTicket + "&noncestr=" + randStr + "&timestamp=" + timeStamp + "&url=" + url;

            StateManager.log.log("签名，timestamp=" + timeStamp);
            StateManager.log.log("签名，nonceStr=" + randStr);
            StateManager.log.log("签名，m_sJsapiTicket=" + m_sJsapiTicket);
            StateManager.log.log("签名， url=" + url);
            // The signed text lists jsapi_ticket, noncestr, timestamp and url in that order,
            // joined by &. For example, ticket T, nonce abc, timestamp 123 and url U give
            // "jsapi_ticket=T&noncestr=abc&timestamp=123&url=U", which is hashed to 40 lowercase
            // hex digits.
            string hashedSignature = _SHA1(signature);
            StateManager.log.log("签名， signature=" + hashedSignature);
            if (hashedSignature == "")
            {
                ret = new { ret = -2, msg = m_err.ToString() };
            }
            else
            {
                ret = new { ret = 0, corpId = m_sCorpId, timeStamp = timeStamp, nonceStr = randStr, signature = hashedSignature, agentId = m_iAgentId, jsapiTicket = m_sJsapiTicket, url = url };
            }

            return JsonConvert.SerializeObject(ret);
        }

        /// <summary>
        /// ASCII encoding turns every non-ASCII character into '?', so two sources differing only
        /// in such characters hash alike. BitConverter gives pairs like "AB-CD", which become
        /// "abcd" after the dashes are removed and the case is lowered.
        /// </summary>
        private string _SHA1(string source)
        {
            SHA1CryptoServiceProvider s;
            s = new SHA1CryptoServiceProvider();
            byte[] bt = new ASCIIEncoding().GetBytes(source);
            return BitConverter.ToString(s.ComputeHash(bt)).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Saves the media under a random name ending in .jpg, in the path Util.GetChartPath
        /// returns, and gives that path back. It returns "" when the token fetch fails or
        /// DownloadFile returns a non-empty error message.
        /// </summary>
        public string DownloadMediaFromWxServer(string mediaId)
        {
            if(!GetAccessToken(false)){return "";}
            string savePath = "";
            string url = "";
            // The public-account marker picks that endpoint; every other agent id uses the
            // enterprise one.
            if(m_iAgentId == cstMpAgentId)
            {
                url = "https://api.weixin.qq.com/cgi-bin/media/get?access_token=" + m_sAccessToken + "&media_id="+ mediaId;
            }
            else
            {
                url = "https://qyapi.weixin.qq.com/cgi-bin/media/get?access_token=" + m_sAccessToken + "&media_id=" + mediaId;
            }
            string fileName = Pubfunc.RandomNo() + ".jpg";
            savePath = Util.GetChartPath(fileName);
            StateManager.log.log(url+"|"+savePath);
            string errMsg = WebUtility.DownloadFile(url, savePath);
            if(errMsg!="")
            {
                SetErr(errMsg, default(CESEnum_ErrType), "");
                return "";
            }
            return savePath;
        }

        /// <summary>
        /// 获取微信通讯录的部门列表
        /// </summary>
        /// <returns></returns>
        public string GetWxDepts()
        {
            StateManager.log.log("开始获取部门列表 Begin GetWxDepts()");
            string ret = "";
            if (!GetAdminAccessToken(false))
            {
                return "";
            }
            string url = string.Format("https://qyapi.weixin.qq.com/cgi-bin/department/list?access_token={0}", m_sAdminAccessToken);
            StateManager.log.log("Url=" + url);
            string result = WebUtility.GetData(ref m_err, url);
            if (string.IsNullOrEmpty(result))
            {
                return "";
            }
            StateManager.log.log("Result=" + result);

            JObject jobj = JObject.Parse(result);
            int errcode = (int)jobj["errcode"];

            if (errcode != 0)
            {
                string errmsg = (string)jobj["errmsg"];
                SetErr(errmsg, errcode, CESEnum_ErrType.FrameworkSys);
                StateManager.log.log("SendMessage Error: " + errmsg);
                return "" ;
            }

            ret = jobj["department"].ToString();
            StateManager.log.log("结束GetWxDepts() 返回值：" + ret);
            return ret;
        }

        /// <summary>
        /// 获取微信通讯录的用户列表
        /// </summary>
        /// <returns></returns>
        public string GetWxUsers(int deptId = 1, bool fetch_child = true, int status = 0, bool simple = false)
        {
            StateManager.log.log("开始获取用户列表 Begin GetWxUsers()");
            string ret = "";
            if (!GetAdminAccessToken(false))
            {
                return "";
            }
            string url = string.Format("https://qyapi.weixin.qq.com/cgi-bin/user/list" +
                "?access_token={0}" +
                "&department_id={1}" +
                "&fetch_child={2}" +
                "&status={3}", m_sAdminAccessToken, deptId, (fetch_child?1:0), status );
            StateManager.log.log("Url=" + url);
            string result = WebUtility.GetData(ref m_err, url);
            if (string.IsNullOrEmpty(result))
            {
                return "";
            }

            JObject jobj = JObject.Parse(result);
            int errcode = (int)jobj["errcode"];

            if (errcode != 0)
            {
                return "";
            }

            ret = jobj["userlist"].ToString();
            StateManager.log.log("结束GetWxUsers() 返回值：" + ret);
            return ret;
        }

        /// <summary>
        /// 增加微信企业号的部门
        /// </summary>
        /// <param name="dept">部门信息，Json 格式</param>
        /// <returns>错误码。0 为成功，<0 为其他错误。</returns>
        public int CreateDepartment(string dept)
        {
            StateManager.log.log("开始创建部门 Begin CreateDepartment()");
            StateManager.log.log("传入参数： dept=" + dept);
            if (!GetAdminAccessToken(false))
            {
                return -1;
            }
            string url = string.Format("https://qyapi.weixin.qq.com/cgi-bin/department/create?access_token={0}", m_sAdminAccessToken);
            StateManager.log.log("Url=" + url);
            string result = "";
            result = WebUtility.PostData(ref m_err, url, dept);
            StateManager.log.log("Result=" + result);

            int errcode = 0;
            string errmsg = "";
            _ParseReturnJson(result, out errcode, out errmsg);
            if (errcode == 0)
            {
                JObject jobj = JObject.Parse(result);
                StateManager.log.log("结束CreateDepartment() 返回值：" + int.Parse(jobj["id"].ToString()).ToString());
                return int.Parse(jobj["id"].ToString());
            }
            else
            {
                SetErr(errmsg, errcode, CESEnum_ErrType.FrameworkSys);
                StateManager.log.log("结束CreateDepartment() 返回值：-1" );
                return -1;
            }
        }
        
        /// <summary>
        /// 增加微信企业号的用户
        /// </summary>
        /// <param name="user">用户信息，Json 格式</param>
        /// <returns>true/false</returns>
        public bool CreateUser(string user)
        {
            StateManager.log.log("开始创建用户列表 Begin CreateUser()");
            StateManager.log.log("传入参数： user=" + user);
            if (!GetAdminAccessToken(false))
            {
                return false;
            }
            string url = string.Format("https://qyapi.weixin.qq.com/cgi-bin/user/create?access_token={0}", m_sAdminAccessToken);
            StateManager.log.log("Url=" + url);
            string result = "";
            result = WebUtility.PostData(ref m_err, url, user);
            StateManager.log.log("Result=" + result);

            int errcode = 0;
            string errmsg = "";
            _ParseReturnJson(result, out errcode, out errmsg);
            if (errcode == 0)
            {
                StateManager.log.log("结束CreateDepartment() 返回值：true");
                return true;
            }
            else
            {
                if (errcode == 60102)
                {
                    return UpdateUser(user);
                }
                else
                {
                    SetErr(errmsg, errcode, CESEnum_ErrType.FrameworkSys);
                    StateManager.log.log("结束CreateDepartment() 返回值：false");
                    return false;
                }
            }
        }

        /// <summary>
        /// 更新微信企业通讯录中某个用户的信息
        /// </summary>
        /// <param name="user">用户信息，Json 格式</param>
        /// <returns>true/false</returns>
        public bool UpdateUser(string user)
        {
            StateManager.log.log("开始创建用户列表 Begin UpdateUser()");
            StateManager.log.log("传入参数： user=" + user);
            if (!GetAdminAccessToken(false))
            {
                return false;
            }
            string url = string.Format("https://qyapi.weixin.qq.com/cgi-bin/user/update?access_token={0}", m_sAdminAccessToken);
            StateManager.log.log("Url=" + url);
            string result = "";
            result = WebUtility.PostData(ref m_err, url, user);
            StateManager.log.log("Result=" + result);

            int errcode = 0;
            string errmsg = "";
            _ParseReturnJson(result, out errcode, out errmsg);
            if (errcode == 0)
            {
                StateManager.log.log("结束UpdateUser() 返回值：true");
                return true;
            }
            else
            {
                SetErr(errmsg, errcode, CESEnum_ErrType.FrameworkSys);
                StateManager.log.log("结束UpdateUser（） 返回值：false");
                return false;
            }
        }


    }
}
