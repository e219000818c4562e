/*
 * Wraps the DingTalk open API for messaging, department and user maintenance, callback
 * registration and JS-API signing. Init stores the credentials. Each API call first goes through
 * GetAccessToken, which keeps the token in m_sAccessToken until m_dAccessTokenExpire. The call
 * then builds a URL carrying that token, sends a GET or JSON POST through WebUtility, and hands
 * the reply to _ParseReturnJson. A nonzero errcode is stored with SetErr in the inherited error
 * state exposed as IDingHelper.ErrInfo. Most methods catch exceptions, log them and return false,
 * -1, an empty string or null. GetJsApiSignature relies on a second cache, the jsapi ticket, which
 * is fetched with the access token.
 */
using CLDBCommon;
using ESCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace EsWeb.Models
{
    /// <summary>
    /// One instance holds the cached token and ticket, so reusing the same instance avoids a token
    /// request on every call; ESBaseObj supplies SetErr and ErrInfo for the last failure.
    /// </summary>
    public class DingHelper : ESBaseObj,IDingHelper
    {
        public override DBMSTypes DBMSType2 { get; set; }
        /// <summary>
        /// Returns the cached token as it stands, without checking expiry or fetching; it stays
        /// empty until GetAccessToken has succeeded once.
        /// </summary>
        public string AccessToken()
        {
            return m_sAccessToken;
        }
        /// <summary>
        /// Returns true at once when a nonempty, unexpired token is cached, unless getNew forces a
        /// refetch. Otherwise it requests a new token: with an app key set it uses the
        /// appkey/appsecret form, else the corpid/corpsecret form, both with m_sSecret.
        /// </summary>
        public bool GetAccessToken(bool getNew = false)
        {
            if (!getNew && !string.IsNullOrEmpty(m_sAccessToken) && m_dAccessTokenExpire > DateTime.Now)
                return true;

            try
            {
                string url = "";
                if (m_sAppKey != "")
                {
                    url = string.Format("https://oapi.dingtalk.com/gettoken?appkey={0}&appsecret={1}",
                        m_sAppKey, m_sSecret);
                }
                else
                {
                    url = string.Format("https://oapi.dingtalk.com/gettoken?corpid={0}&corpsecret={1}",
                        m_sCorpId, m_sSecret);
                }
                
                var result = WebUtility.GetData(ref m_err, url);

                // An empty reply returns false and leaves the cached token and its expiry
                // untouched.
                if (string.IsNullOrEmpty(result)) return false;

                JObject reply = JObject.Parse(result);

                // A reply without access_token, such as an errcode reply, throws here and lands in
                // the catch, so the old token and expiry stay in place.
                m_sAccessToken = reply["access_token"].ToString();
                // The lifetime comes from the fixed m_expires_in of 7200 seconds, not from the
                // reply: a token fetched at 10:00 is reused until 12:00.
                m_dAccessTokenExpire = DateTime.Now.AddSeconds(m_expires_in);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including a malformed reply, is recorded through SetErr with code
                // 102 rather than written to the log.
                SetErr("获取钉钉 access_token 出错: " + ex.Message, 102, CESEnum_ErrType.DBFILE);
                return false;
            }
        }

        /// <summary>
        /// Reads DingTalk's errcode/errmsg envelope. A reply with no errcode key gives -1, with the
        /// whole reply as the message. An errcode of "0" leaves 0 and an empty message. Any other
        /// value is parsed as an int, so {"errcode":40014,"errmsg":"x"} gives 40014 and "x".
        /// Unparsable text, or an errcode without an errmsg, throws to the caller's catch.
        /// </summary>
        private void _ParseReturnJson(string result, out int errcode, out string errmsg)
        {
            errcode = 0;
            errmsg = "";

            JObject reply = JObject.Parse(result);

            if (reply["errcode"] == null)
            {
                errcode = -1;
                errmsg = result;
                return;
            }

            var err = reply["errcode"].ToString();
            var msg = reply["errmsg"].ToString();
            if (err != "0")
            {
                errcode = int.Parse(err);
                errmsg = msg;
            }
        }

        /// <summary>
        /// Posts msg unchanged as the JSON body of an asynchronous work-notice send, so the caller
        /// builds the full payload. The request and the raw reply are both logged before the
        /// errcode is judged.
        /// </summary>
        public bool SendDingMessage(long agentId, string msg)
        {
            try
            {
                if (!GetAccessToken())
                {
                    StateManager.log.log("fail to get accesstoken");
                    return false;
                }

                string url = string.Format("https://oapi.dingtalk.com/topapi/message/corpconversation/asyncsend_v2?access_token={0}",
                   m_sAccessToken);

                string result = "";
                result = WebUtility.PostJsonData(ref m_err, url, msg);

                int errcode = 0;
                string errmsg = "";

                // An empty or null reply makes parsing throw, which ends in the catch below with
                // false.
                _ParseReturnJson(result, out errcode, out errmsg);
                StateManager.log.log($"Send Message to DingTalk:\r\n {msg} \r\n return: {result}");
                if (errcode == 0)
                {
                    return true;
                }
                // The DingTalk errcode becomes the error number and errmsg the text, readable
                // through ErrInfo once false is returned.
                SetErr(errmsg, errcode, CESEnum_ErrType.DBFILE);
                errmsg = m_err.ToString();
                StateManager.log.log("SendMessage Error: " + m_err.ToString());
                return false;
            }
            catch (Exception ex)
            {
                StateManager.log.log("Error in DingSendMessage: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Only stores settings and clears neither the cached token nor the ticket. New credentials
        /// therefore take effect after the current token expires or after GetAccessToken(true). The
        /// agent id is kept as text for the signature reply.
        /// </summary>
        public void Init(string corpId, string secret, long agentId, string appKey)
        {
            m_sCorpId = corpId;
            m_sSecret = secret;
            m_sAgentId = agentId.ToString();
            m_sAppKey = appKey;
        }

        /// <summary>
        /// Exchanges a login code for a user id via user/getuserinfo. An empty string covers every
        /// failure, including a reply without userid, which throws and is logged together with the
        /// raw reply.
        /// </summary>
        public string GetUserId(string code)
        {
            string result = "";
            try
            {
                if (!GetAccessToken())
                {
                    StateManager.log.log("fail to get GetUserId()");
                    return "";
                }

                string url = string.Format("https://oapi.dingtalk.com/user/getuserinfo?access_token={0}&code={1}",
                    m_sAccessToken, code);

                result = WebUtility.GetData(ref m_err, url);
                if (string.IsNullOrEmpty(result))
                    return "";

                JObject reply = JObject.Parse(result);

                return reply["userid"].ToString();
            }
            catch (Exception ex)
            {
                StateManager.log.log("Error in DingHelper::GetUserId(): " + ex.Message + " result = " + result);
                return "";
            }
        }

        /// <summary>
        /// Subscribes urlCallBack to the organization's user add, modify and leave events, passing
        /// token and aes_key to DingTalk. The body goes through PostData, unlike the other posts
        /// here, which use PostJsonData.
        /// </summary>
        public bool RegisterCallBack(string urlCallBack, string token, string aeskey)
        {
            try
            {
                if (!GetAccessToken())
                {
                    StateManager.log.log("fail to get RegisterCallBack()");
                    return false;
                }

                string url = string.Format("https://oapi.dingtalk.com/call_back/register_call_back?access_token={0}",
                    m_sAccessToken);

                string result = "";
                var param = new
                {
                    call_back_tag = new[] { "user_add_org", "user_modify_org", "user_leave_org" },
                    token = token,
                    aes_key = aeskey,
                    url = urlCallBack
                };
                result = WebUtility.PostData(ref m_err, url, JsonConvert.SerializeObject(param));

                int errcode = 0;
                string errmsg = "";

                _ParseReturnJson(result, out errcode, out errmsg);

                if (errcode == 0)
                {
                    return true;
                }
                SetErr(errmsg, errcode, CESEnum_ErrType.DBFILE);
                errmsg = m_err.ToString();
                StateManager.log.log("RegisterCallBack() Error: " + m_err.ToString());
                return false;
            }
            catch (Exception ex)
            {
                StateManager.log.log("Error in RegisterCallBack(): " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Sends only name and parentid; returns the new department id on success and -1 on any
        /// failure.
        /// </summary>
        public int CreateDept(DingDept dept)
        {
            try
            {
                if (!GetAccessToken())
                {
                    StateManager.log.log("fail to get CreateDept()");
                    return -1;
                }

                string url = string.Format("https://oapi.dingtalk.com/department/create?access_token={0}",
                        m_sAccessToken);

                string result = "";
                var param = new
                {
                    name = dept.name,
                    parentid = dept.parentid
                };
                result = WebUtility.PostJsonData(ref m_err, url, JsonConvert.SerializeObject(param));

                int errcode = 0;
                string errmsg = "";

                // Parsed before the errcode check so the id can be read from it. An errcode-0
                // reply without id throws at the int.Parse line and returns -1 through the catch.
                JObject reply = JObject.Parse(result);

                _ParseReturnJson(result, out errcode, out errmsg);

                if (errcode == 0)
                {
                    return int.Parse(reply["id"].ToString());
                }
                SetErr(errmsg, errcode, CESEnum_ErrType.DBFILE);
                errmsg = m_err.ToString();
                StateManager.log.log("CreateDept() Error: " + m_err.ToString());
                return -1;
            }
            catch (Exception ex)
            {
                StateManager.log.log("Error in CreateDept(): " + ex.Message);
                return -1;
            }
        }
        /// <summary>
        /// Posts every DingDept field, including id, which selects the department to change.
        /// </summary>
        public bool UpdateDept(DingDept dept)
        {
            try
            {
                if (!GetAccessToken())
                {
                    StateManager.log.log("fail to get UpdateDept()");
                    return false;
                }

                string url = string.Format("https://oapi.dingtalk.com/department/update?access_token={0}",
                        m_sAccessToken);

                string result = "";
                var param = new
                {
                    name = dept.name,
                    parentid = dept.parentid,
                    order = dept.order,
                    id = dept.id,
                    createDeptGroup = dept.createDeptGroup,
                    deptHiding = dept.deptHiding,
                    deptPerimits = dept.deptPerimits,
                    userPerimits = dept.userPerimits,
                    outerDept = dept.outerDept,
                    outerPermitDepts = dept.outerPermitDepts,
                    outerPermitUsers = dept.outerPermitUsers
                };
                result = WebUtility.PostJsonData(ref m_err, url, JsonConvert.SerializeObject(param));

                int errcode = 0;
                string errmsg = "";

                _ParseReturnJson(result, out errcode, out errmsg);

                if (errcode == 0)
                {
                    return true;
                }
                SetErr(errmsg, errcode, CESEnum_ErrType.DBFILE);
                errmsg = m_err.ToString();
                StateManager.log.log("UpdateDept() Error: " + m_err.ToString());
                return false;
            }
            catch (Exception ex)
            {
                StateManager.log.log("Error in UpdateDept(): " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Deletion is a GET with the id in the query string. An empty reply returns false without
        /// calling SetErr.
        /// </summary>
        public bool DeleteDept(int deptId)
        {
            try
            {
                if (!GetAccessToken())
                {
                    StateManager.log.log("fail to get DeleteDept()");
                    return false;
                }

                string url = string.Format("https://oapi.dingtalk.com/department/delete?access_token={0}&id={1}",
                   m_sAccessToken, deptId);

                string result = "";
                result = WebUtility.GetData(ref m_err, url);
                if (string.IsNullOrEmpty(result))
                    return false;

                int errcode = 0;
                string errmsg = "";

                _ParseReturnJson(result, out errcode, out errmsg);

                if (errcode == 0)
                {
                    return true;
                }
                SetErr(errmsg, errcode, CESEnum_ErrType.DBFILE);
                errmsg = m_err.ToString();
                StateManager.log.log("DeleteDept() Error: " + m_err.ToString());
                return false;
            }
            catch (Exception ex)
            {
                StateManager.log.log("Error in DeleteDept(): " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Returns only the department array from department/list as JSON text, not the whole
        /// reply, or null on any failure.
        /// </summary>
        public string GetDepts()
        {
            try
            {
                if (!GetAccessToken())
                {
                    StateManager.log.log("fail to get GetDepts()");
                    return null;
                }

                string url = string.Format("https://oapi.dingtalk.com/department/list?access_token={0}",
                    m_sAccessToken);

                string result = "";
                result = WebUtility.GetData(ref m_err, url);
                if (string.IsNullOrEmpty(result))
                    return null;

                int errcode = 0;
                string errmsg = "";
                JObject reply = JObject.Parse(result);

                _ParseReturnJson(result, out errcode, out errmsg);

                if (errcode == 0)
                {
                    return reply["department"].ToString();
                }
                SetErr(errmsg, errcode, CESEnum_ErrType.DBFILE);
                errmsg = m_err.ToString();
                StateManager.log.log("GetDepts() Error: " + m_err.ToString());
                return null;
            }
            catch (Exception ex)
            {
                StateManager.log.log("Error in GetDepts(): " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// The token is fetched before the mobile check, and only userid, name, department, mobile
        /// and email are sent.
        /// </summary>
        public bool CreateUser(DingUser user)
        {
            try
            {
                if (!GetAccessToken())
                {
                    StateManager.log.log("fail to get CreateUser()");
                    return false;
                }

                string url = string.Format("https://oapi.dingtalk.com/user/create?access_token={0}",
                        m_sAccessToken);

                string result = "";
                // A mobile that is not exactly 11 characters, such as a 10-digit number, fails
                // with code -1 before any request; a null mobile throws and is caught.
                if(user.mobile.Length!=11)
                {
                    this.SetErr("手机号码格式不正确，请输入11位手机号码。", -1, CESEnum_ErrType.DBFILE);
                    return false;
                }

                var param = new
                {
                    userid = user.userid,
                    name = user.name,
                    department = user.department,
                    mobile = user.mobile,
                    email = user.email,
                };

                result = WebUtility.PostJsonData(ref m_err, url, JsonConvert.SerializeObject(param));

                int errcode = 0;
                string errmsg = "";

                _ParseReturnJson(result, out errcode, out errmsg);

                if (errcode == 0)
                {
                    return true;
                }
                SetErr(errmsg, errcode, CESEnum_ErrType.DBFILE);
                errmsg = m_err.ToString();
                StateManager.log.log("CreateUser() Error: " + m_err.ToString());
                return false;
            }
            catch (Exception ex)
            {
                StateManager.log.log("Error in CreateUser(): " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Sends every editable DingUser field; orderInDepts goes out as the text DingUsers.GetAll
        /// builds, such as "{1:42}".
        /// </summary>
        public bool UpdateUser(DingUser user)
        {
            try
            {
                if (!GetAccessToken())
                {
                    StateManager.log.log("fail to get UpdateUser()");
                    return false;
                }

                string url = string.Format("https://oapi.dingtalk.com/user/update?access_token={0}",
                        m_sAccessToken);

                string result = "";
                var param = new
                {
                    userid = user.userid,
                    name = user.name,
                    orderInDepts = user.orderInDepts,
                    department = user.department,
                    position = user.position,
                    mobile = user.mobile,
                    tel = user.tel,
                    workPlace = user.workPlace,
                    remark = user.remark,
                    email = user.email,
                    jobnumber = user.jobnumber,
                    isHide = user.isHide,
                    isSenior = user.isSenior
                };

                result = WebUtility.PostJsonData(ref m_err, url, JsonConvert.SerializeObject(param));

                int errcode = 0;
                string errmsg = "";

                _ParseReturnJson(result, out errcode, out errmsg);

                if (errcode == 0)
                {
                    return true;
                }
                SetErr(errmsg, errcode, CESEnum_ErrType.DBFILE);
                errmsg = m_err.ToString();
                StateManager.log.log("UpdateUser() Error: " + m_err.ToString());
                return false;
            }
            catch (Exception ex)
            {
                StateManager.log.log("Error in CreateUser(): " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// The int userId is formatted into the query string, so only numeric user ids can be
        /// passed here.
        /// </summary>
        public bool DeleteUser(int userId)
        {
            try
            {
                if (!GetAccessToken())
                {
                    StateManager.log.log("fail to get DeleteUser()");
                    return false;
                }

                string url = string.Format("https://oapi.dingtalk.com/user/delete?access_token={0}&userid={1}",
                   m_sAccessToken, userId);

                string result = "";
                result = WebUtility.GetData(ref m_err, url);
                if (string.IsNullOrEmpty(result))
                    return false;

                int errcode = 0;
                string errmsg = "";

                _ParseReturnJson(result, out errcode, out errmsg);

                if (errcode == 0)
                {
                    return true;
                }
                SetErr(errmsg, errcode, CESEnum_ErrType.DBFILE);
                errmsg = m_err.ToString();
                StateManager.log.log("DeleteUser() Error: " + m_err.ToString());
                return false;
            }
            catch (Exception ex)
            {
                StateManager.log.log("Error in DeleteUser(): " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// The list serializes as a JSON array, so ids 3 and 5 post {"useridlist":[3,5]}; an empty
        /// list is still sent.
        /// </summary>
        public bool BatchDeleteUsers(List<int> listUserId)
        {
            try
            {
                if (!GetAccessToken())
                {
                    StateManager.log.log("fail to get BatchDeleteUsers()");
                    return false;
                }

                string url = string.Format("https://oapi.dingtalk.com/user/batchdelete?access_token={0}",
                        m_sAccessToken);

                string result = "";
                var param = new
                {
                    useridlist = listUserId
                };

                result = WebUtility.PostJsonData(ref m_err, url, JsonConvert.SerializeObject(param));

                int errcode = 0;
                string errmsg = "";

                _ParseReturnJson(result, out errcode, out errmsg);

                if (errcode == 0)
                {
                    return true;
                }
                SetErr(errmsg, errcode, CESEnum_ErrType.DBFILE);
                errmsg = m_err.ToString();
                StateManager.log.log("BatchDeleteUsers() Error: " + m_err.ToString());
                return false;
            }
            catch (Exception ex)
            {
                StateManager.log.log("Error in CreateUser(): " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Fetches only the first page, offset 0 and size 100, of the department's users and
        /// returns the userlist array as JSON text, which DingUsers.GetAll parses; null signals
        /// failure.
        /// </summary>
        public string GetDeptUsers(int deptId)
        {
            try
            {
                if (!GetAccessToken())
                {
                    StateManager.log.log("fail to get GetDeptUser()");
                    return null;
                }

                string url = string.Format("https://oapi.dingtalk.com/user/listbypage?access_token={0}&department_id={1}&offset=0&size=100",
                     m_sAccessToken, deptId);

                string result = "";
                result = WebUtility.GetData(ref m_err, url);
                if (string.IsNullOrEmpty(result))
                    return null;

                int errcode = 0;
                string errmsg = "";
                JObject reply = JObject.Parse(result);

                _ParseReturnJson(result, out errcode, out errmsg);

                if (errcode == 0)
                {
                    return reply["userlist"].ToString();
                }
                SetErr(errmsg, errcode, CESEnum_ErrType.DBFILE);
                errmsg = m_err.ToString();
                StateManager.log.log("GetDeptUser() Error: " + m_err.ToString());
                return null;
            }
            catch (Exception ex)
            {
                StateManager.log.log("Error in GetDeptUser(): " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Builds what a page needs for DingTalk's JS API. A ticket, a random 10-character nonce
        /// and a seconds timestamp are joined as
        /// jsapi_ticket=T&amp;noncestr=N&amp;timestamp=S&amp;url=U and hashed with SHA-1. It
        /// returns JSON with errcode -1 when no ticket is available, -2 on an empty hash, or 0 with
        /// agentId, corpId, timestamp, nonceStr and signature. Exceptions from the ticket fetch are
        /// not caught here.
        /// </summary>
        public string GetJsApiSignature(string url)
        {
            // 取得JsapiTicket
            if (!_GetJsapiTicket())
            {
                return JsonConvert.SerializeObject(new
                {
                    errcode = -1,
                    errmsg = m_err.ToString()
                });
            }

            string timestamp = _GetTimestamp();
            string noncestr = Pubfunc.RandomString(10);

            // The keys stay in this alphabetical order and url is signed exactly as passed in; any
            // change in order or text changes the hash.
            string signSource = "jsapi_ticket=" + m_sJsapiTicket + "&noncestr=" + noncestr + "&timestamp=" + timestamp + "&url=" + url;
            string signature = _SHA1(signSource);

            if(signature=="")
            {
                return JsonConvert.SerializeObject(new
                {
                    errcode = -2,
                    errmsg = m_err.ToString()
                });
            }

            return JsonConvert.SerializeObject(new
            {
                errcode = 0,
                agentId = m_sAgentId,
                corpId = m_sCorpId,
                timestamp = timestamp,
                nonceStr = noncestr,
                signature = signature
            });
  
        }

        /// <summary>
        /// Whole seconds since the 1970 epoch taken in local time, not UTC, as text; 100.7 seconds
        /// past it gives "100", because the int cast truncates.
        /// </summary>
        protected static string _GetTimestamp()
        {
            TimeSpan sinceEpoch = DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Local);
            return ((int)sinceEpoch.TotalSeconds).ToString();
        }

        /// <summary>
        /// Lowercase hex of the SHA-1 digest with BitConverter's dashes removed, 40 characters.
        /// ASCIIEncoding turns each non-ASCII character into '?' before hashing.
        /// </summary>
        protected string _SHA1(string source)
        {
            SHA1CryptoServiceProvider sha1Provider = new SHA1CryptoServiceProvider();
            byte[] bytes = new ASCIIEncoding().GetBytes(source);
            return BitConverter.ToString(sha1Provider.ComputeHash(bytes)).Replace("-", "").ToLower();
        }

        /// <summary>
        /// A cached, unexpired ticket is returned without a request. There is no try here: an empty
        /// reply or a missing key throws out through GetJsApiSignature.
        /// </summary>
        private bool _GetJsapiTicket()
        {
            // 如果 已经存在 并且仍然有效 则无须重新生成
            if (!string.IsNullOrEmpty(m_sJsapiTicket) && m_dJsapiTicketExpire > DateTime.Now) return true;

            // 如果 获取 Access_Token 失败
            if (!GetAccessToken())
                return false;

            string url = string.Format("https://oapi.dingtalk.com/get_jsapi_ticket?access_token={0}",
                    m_sAccessToken);

            JObject reply = JObject.Parse(WebUtility.GetData(ref m_err, url));
            // A nonzero errcode is stored with the NETWORK error type, and the previously cached
            // ticket is left as it was.
            int errcode = (int)reply["errcode"];
            string errmsg = reply["errmsg"].ToString();

            if (errcode != 0)
            {
                SetErr(errmsg, errcode, CESEnum_ErrType.NETWORK);
                return false;
            }

            m_sJsapiTicket = reply["ticket"].ToString();

            // The ticket's lifetime comes from the reply's expires_in, unlike the access token's
            // fixed 7200 seconds.
            int expiresIn = (int)reply["expires_in"];
            m_dJsapiTicketExpire = DateTime.Now.AddSeconds(expiresIn);

            StateManager.log.log("_GetJsapiTicket(): expire_in=" + m_dJsapiTicketExpire.ToString());

            return true;
        }

        /// <summary>
        /// Empty until the first successful GetAccessToken; it is placed in the query string of
        /// every API URL.
        /// </summary>
        private string m_sAccessToken = "";
        /// <summary>
        /// Starting at construction time makes the cache look expired, so the first call fetches a
        /// token.
        /// </summary>
        private DateTime m_dAccessTokenExpire = DateTime.Now;
        private string m_sCorpId = "";
        private string m_sSecret = "";
        /// <summary>
        /// A nonempty app key switches GetAccessToken to the appkey/appsecret URL.
        /// </summary>
        private string m_sAppKey = "";
        private string m_sAgentId = "";
        private DateTime m_dSsoTokenExpire = DateTime.Now;
        private DateTime m_dSNSTokenExpire = DateTime.Now;
        private string m_sJsapiTicket = "";
        private DateTime m_dJsapiTicketExpire = DateTime.Now;
        /// <summary>
        /// Fixed access-token lifetime in seconds, applied after each fetch.
        /// </summary>
        private int m_expires_in = 7200;

        /// <summary>
        /// Exposes the ESBaseObj error state, where SetErr keeps the last DingTalk errcode and
        /// message.
        /// </summary>
        CESError IDingHelper.ErrInfo
        {
            get { return base.ErrInfo; }
        }
    }
}
