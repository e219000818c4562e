/*
 * Implements IDingHelper without relying on DingTalk replies: every value-returning method gives a
 * fixed result, and Init stores nothing. Token methods and most updates return true, CreateDept
 * returns 1, and GetUserId and AccessToken return an empty string. SendDingMessage, CreateDept,
 * CreateUser and GetDeptUsers still build a URL with the fixed m_sAccessToken and send it,
 * ignoring the reply. GetDepts and GetDeptUsers return canned JSON arrays in the shape DingHelper
 * returns, so code such as DingUsers.GetAll can parse them.
 */
using CLDBCommon;
using ESCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;

namespace EsWeb.Models
{
    /// <summary>
    /// Has GetSNSToken and GetSsoToken, which DingHelper lacks; both only return true.
    /// </summary>
    public class DingHelperMock : ESBaseObj,IDingHelper
    {
        public override DBMSTypes DBMSType2 { get; set; }
        public string AccessToken()
        {
            return "";
        }
        /// <summary>
        /// Builds the token URL but sends nothing and reports success, so callers always proceed.
        /// </summary>
        public bool GetAccessToken(bool getNew = false)
        {
            string url = string.Format("https://oapi.dingtalk.com/gettoken?corpid={0}&corpsecret={1}",
                m_sCorpId, m_sSecret);

            return true;
        }
        public bool GetSNSToken(bool getNew = false)
        {
            
            return true;
        }
        public bool GetSsoToken(bool getNew = false)
        {           
            return true;
        }
        /// <summary>
        /// Posts msg to message/send rather than the asyncsend_v2 endpoint DingHelper uses, and
        /// returns true whatever the reply.
        /// </summary>
        public bool SendDingMessage(long agentId,string msg)
        {
            

            string url = string.Format("https://oapi.dingtalk.com/message/send?access_token={0}", m_sAccessToken);

            WebUtility.PostData(ref m_err, url, msg);

            return true;
        }
        public void Init(string corpId, string secret, long agentId,string appKey)
        {
        }

        public string GetUserId(string code)
        {            
            return "";
        }

        public bool RegisterCallBack(string urlCallBack, string token, string aeskey)
        {
            return true;
        }

        /// <summary>
        /// Sends more department fields than DingHelper.CreateDept does, through PostData, and
        /// always reports id 1.
        /// </summary>
        public int CreateDept(DingDept dept)
        {            
            string url = string.Format("https://oapi.dingtalk.com/department/create?access_token={0}",
                     m_sAccessToken);

            object param = new
            {
                name = dept.name,
                parentid = dept.parentid,
                order = dept.order,
                createDeptGroup = dept.createDeptGroup,
                deptHiding = dept.deptHiding,
                deptPerimits = dept.deptPerimits,
                userPerimits = dept.userPerimits,
                outerDept = dept.outerDept,
                outerPermitDepts = dept.outerPermitDepts,
                outerPermitUsers = dept.outerPermitUsers
            };
            WebUtility.PostData(ref m_err, url, JsonConvert.SerializeObject(param));

            return 1;
        }
        public bool UpdateDept(DingDept dept)
        {
            return true;
        }
        public bool DeleteDept(int deptId)
        {
            return true;
        }
        /// <summary>
        /// The URL is built but not requested. In the fixed array, the entry with id 1 has no
        /// parentid, and the others link to it or to one another through parentid several levels
        /// deep, so tree-building code gets nested input.
        /// </summary>
        public string GetDepts()
        {
            string url = string.Format("https://oapi.dingtalk.com/department/list?access_token={0}",
                  this.m_sAccessToken);

            return "[{\"autoAddUser\":false,\"createDeptGroup\":false,\"id\":1,\"name\":\"勤哲软件\"},{\"autoAddUser\":true,\"createDeptGroup\":true,\"id\":19736921,\"name\":\"开发部\",\"parentid\":1},{\"autoAddUser\":true,\"createDeptGroup\":true,\"id\":19747149,\"name\":\"销售部\",\"parentid\":1},{\"autoAddUser\":true,\"createDeptGroup\":true,\"id\":19650958,\"name\":\"财务部\",\"parentid\":1},{\"autoAddUser\":false,\"createDeptGroup\":false,\"id\":19817072,\"name\":\"总经办\",\"parentid\":19736921},{\"autoAddUser\":true,\"createDeptGroup\":true,\"id\":19860085,\"name\":\"示例数据\",\"parentid\":1},{\"autoAddUser\":false,\"createDeptGroup\":false,\"id\":19881421,\"name\":\"A公司\",\"parentid\":19860085},{\"autoAddUser\":false,\"createDeptGroup\":false,\"id\":19885430,\"name\":\"生产科\",\"parentid\":19910442},{\"autoAddUser\":false,\"createDeptGroup\":false,\"id\":19889432,\"name\":\"储运部\",\"parentid\":19881421},{\"autoAddUser\":false,\"createDeptGroup\":false,\"id\":19889433,\"name\":\"人力资源部\",\"parentid\":19881421},{\"autoAddUser\":false,\"createDeptGroup\":false,\"id\":19890476,\"name\":\"总经办\",\"parentid\":19881421},{\"autoAddUser\":false,\"createDeptGroup\":false,\"id\":19908360,\"name\":\"设备科\",\"parentid\":19910442},{\"autoAddUser\":false,\"createDeptGroup\":false,\"id\":19909400,\"name\":\"信息中心\",\"parentid\":19881421},{\"autoAddUser\":false,\"createDeptGroup\":false,\"id\":19910442,\"name\":\"一分厂\",\"parentid\":19881421},{\"autoAddUser\":false,\"createDeptGroup\":false,\"id\":19915500,\"name\":\"财务部\",\"parentid\":19881421},{\"autoAddUser\":false,\"createDeptGroup\":false,\"id\":19937352,\"name\":\"销售部\",\"parentid\":19881421}]";
        }
        public bool CreateUser(DingUser user)
        {
            string url = string.Format("https://oapi.dingtalk.com/user/create?access_token={0}",
                    m_sAccessToken);

            var param = new
            {
                userid = user.userid,
                name = user.name,
                department = user.department,
                mobile = user.mobile,
                email = user.email,
            };
            WebUtility.PostData(ref m_err, url, JsonConvert.SerializeObject(param));

            return true;
        }
        public bool UpdateUser(DingUser user)
        {
            return true;
        }
        public bool DeleteUser(int userId)
        {
            return true;
        }
        public bool BatchDeleteUsers(List<int> listUserId)
        {
            return true;
        }
        /// <summary>
        /// Requests user/list, not listbypage as DingHelper does, discards the reply and returns
        /// one fixed user whose keys are among those DingUsers.GetAll reads.
        /// </summary>
        public string GetDeptUsers(int deptId)
        {
            string url = string.Format("https://oapi.dingtalk.com/user/list?access_token={0}&department_id={1}",
                  this.m_sAccessToken, deptId);

            WebUtility.GetData(ref m_err, url);
            return "[{\"active\": true,\"avatar\": \"\",\"department\": [1],\"dingId\": \"$:LWCP_v1:$placeholder==\",\"isAdmin\": true,\"isBoss\": true,\"isHide\": false,\"isLeader\": false,\"jobnumber\": \"0000000000000001\",\"mobile\": \"13700000000\",\"name\": \"sytavex\",\"openId\": \"placeholder-open-id\",\"order\": 45528806321022456,\"position\": \"\",\"userid\": \"0000000000000001\"}]";
        }
        /// <summary>
        /// Returns a fixed plain string, not the JSON object with errcode and signature that
        /// DingHelper returns.
        /// </summary>
        public string GetJsApiSignature(string url)
        {
            return "www.dormero.example";
        }

        /// <summary>
        /// Fixed token text placed into the URLs this class still sends.
        /// </summary>
        private string m_sAccessToken = "MOCK_ACCESS_TOKEN";
        private DateTime m_dAccessTokenExpire = DateTime.Now;
        private string m_sCorpId = "";
        private string m_sSecret = "";

        CESError IDingHelper.ErrInfo
        {
            get { return base.ErrInfo; }
        }
    }
}
