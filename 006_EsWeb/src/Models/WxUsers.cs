/*
 * Loads the contact directory's users into a dictionary keyed by userid. GetAll gets a WxHelper
 * from StateManager for the stored connection state's db, asks it for the user list as JSON, and
 * turns each entry into a WxUser.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace EsWeb.Models
{
    /// <summary>
    /// 微信企业通讯录里的用户信息 2018/12/05 18:08:15
    /// </summary>
    public class WxUser
    {
        public string userid { get; set; }
        public string name { get; set; }
        public int[] department { get; set; }
        public string position { get; set; }
        public string mobile { get; set; }
        public CESEnum_WxUserGender gender { get; set; }
        public string email { get; set; }

        public string[] departmentName() { return new string[1]; }
    }

    /// <summary>
    /// 微信企业通讯录用户信息集合 2018/12/5 18:18:20
    /// </summary>
    public class WxUsers : Dictionary<string, WxUser>
    {

        private CESTypeConnState m_st = default;
        public WxUsers() { }
        public WxUsers(CESTypeConnState st)
        {
            m_st = st;
        }

        public void GetAll(int deptId = 1, bool fetch_child = true, int status = 0, bool simple = false)
        {
            // Emptied first, so an empty reply leaves the collection empty rather than holding an
            // earlier load.
            Clear();
            string err="";
            var wx = StateManager.GetWxHelper(m_st.db, ref err);
            string res = wx.GetWxUsers(deptId, fetch_child, status, simple);
            if(string.IsNullOrEmpty(res))
            {
                return;
            }

            var arr = JArray.Parse(res);
            foreach( var item in arr)
            {
                WxUser user = new WxUser();
                user.userid = item.Value<string>("userid");
                user.name = item.Value<string>("name");
                user.department = item.Value<JArray>("department").ToObject<int[]>();
                // With simple true, mobile and email stay null; position and gender are never
                // filled here.
                if (!simple)
                { 
                    user.mobile = item.Value<string>("mobile");
                    user.email = item.Value<string>("email");
                }
                // Dictionary.Add throws ArgumentException on a repeated userid and
                // ArgumentNullException on a null one.
                Add(user.userid, user);
            }
        }
    }
}
