/*
 * Holds one DingTalk user as public fields and loads a department's users into a dictionary keyed
 * by user id. DingUsers.GetAll gets the helper for its connection state from StateManager and asks
 * it for the department's user list as JSON text. It then maps each object's fields onto a new
 * DingUser. The field names match those DingHelper sends in CreateUser and UpdateUser.
 */
using ESCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace EsWeb.Models
{
    public class DingUser
    {
        public string userid = "";
        public string name = "";

        /// <summary>
        /// Text of the form "{dept,...:order}", built by DingUsers.GetAll and sent unchanged by
        /// UpdateUser.
        /// </summary>
        public string orderInDepts = "";
        /// <summary>
        /// A new DingUser belongs to department id 1 unless set otherwise.
        /// </summary>
        public int[] department = new int[] { 1 };
        public string position = "";
        public string mobile = "";
        public string tel = "";
        public string workPlace = "";
        public string remark = "";
        public string email = "";
        public string jobnumber = "";

        public bool isHide = false;
        public bool isSenior = false;
        public bool isAdmin = false;
        public bool isLeader = false;
        public bool isBoss = false;

        public string dingId = "";
        public bool active = true;
        public string avatar = "";
    }
    /// <summary>
    /// GetAll reads m_st.db, so it needs the constructor that takes a connection state; the
    /// parameterless one leaves m_st null.
    /// </summary>
    public class DingUsers : Dictionary<string, DingUser>
    {
        private CESTypeConnState m_st;

        public DingUsers()
        { }

        public DingUsers(CESTypeConnState st)
        {
            m_st = st;
        }
        /// <summary>
        /// Replaces the contents with deptId's users. An empty or null helper result leaves the
        /// dictionary empty. Bad JSON, or a userid repeated in the list (Dictionary.Add), throws to
        /// the caller.
        /// </summary>
        public void GetAll(
            int deptId,
            long offset=0,
            int size=0, string order = "custom")
        {
            Clear();
            string sErr = "";
            string result = StateManager.GetDingHelper(m_st.db,ref sErr).GetDeptUsers(deptId);
            if (string.IsNullOrEmpty(result)) return;

            JArray arr = JArray.Parse(result);

            foreach (var obj in arr)
            {
                DingUser user = new DingUser();
                user.userid = obj.Value<string>("userid");
                user.name = obj.Value<string>("name");
                user.department = obj.Value<JArray>("department").ToObject<int[]>();
                user.mobile = obj.Value<string>("mobile");
                user.email = obj.Value<string>("email");
                user.dingId = obj.Value<string>("dingId");
                user.position = obj.Value<string>("position");
                user.tel = obj.Value<string>("tel");
                user.workPlace = obj.Value<string>("workPlace");
                user.remark = obj.Value<string>("remark");
                // Pairs all the user's departments with the single order value: departments [1,5]
                // and order 42 give "{1,5:42}".
                user.orderInDepts = "{" + string.Join(",", user.department) + ":" + obj.Value<long>("order").ToString() +"}";
                user.isAdmin = obj.Value<bool>("isAdmin");
                user.isHide = obj.Value<bool>("isHide");
                user.isLeader = obj.Value<bool>("isLeader");
                user.isBoss = obj.Value<bool>("isBoss");
                user.active = obj.Value<bool>("active");
                user.jobnumber = obj.Value<string>("jobnumber");
                user.avatar = obj.Value<string>("avatar");

                Add(user.userid, user);
            }
        }
    }
}
