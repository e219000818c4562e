/*
 * ESUsers2 is a dictionary of users keyed by login, filled from a user repository. It can also
 * match imported Wx or Ding users to existing users by mobile number. Only the constructor that
 * takes a CESTypeConnState connects the repository and sets feature; the parameterless one leaves
 * feature at 0. AssUser, ChgPwd and UserAddProp are plain data holders.
 */
using EsWeb.Utility;
using System.Collections.Generic;
using System.Data;

namespace EsWeb.Models
{
    public class ESUsers2 : Dictionary<string,ESUser>
    {
        

        /// <summary>
        /// 错误变量
        /// </summary>
        public CESError err
        {
            get
            {
                return m_oRepository.ErrInfo;
            }
        }
        private ESUserRepo m_oRepository = new ESUserRepo();

        /// <summary>
        /// 权限位
        /// </summary>
        public int feature;
        /// <summary>
        /// 构造函数
        /// </summary>
        public ESUsers2() : base()
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="st"></param>
        public ESUsers2(CESTypeConnState st) : base()
        {
            // The login's feature value gates the Ding branch of GetAssUsers, which needs 4 or
            // more.
            feature = st.loginInfo.feature;
            m_oRepository.Connect(st,"","");
        }

        /// <summary>
        /// 获取所有用户
        /// </summary>
        /// <param name="deptId"></param>
        public void GetAll(int deptId = 0)
        {
            // Clears first so the contents reflect only this load. deptId 0 loads every user; any
            // other value is passed as a string to filter by department. A duplicate login makes
            // Dictionary.Add throw.
            Clear();
            List<ESUser> res = null;
            if (deptId == 0)
            {
                res = m_oRepository.GetList("");
            }
            else
            {
                res = m_oRepository.GetList("", 0, -1, deptId.ToString());
            }
            for (int i = 0; i < res.Count; i++)
            {
                Add(res[i].Login, res[i]);
            }
        }

        /// <summary>
        /// 获取关联用户
        /// </summary>
        /// <param name="oImpUser"></param>
        /// <param name="fromDingOrWx"></param>
        /// <returns></returns>
        public List<AssUser> GetAssUsers(ImportUser oImpUser, int fromDingOrWx)
        {
            // fromDingOrWx 0 uses the selected Wx users, and 1 uses the selected Ding users but
            // only when feature is at least 4; any other case returns an empty list. Users with an
            // empty mobile are skipped and do not appear in the result. Every other user gives one
            // entry, either matched or marked with the R275 resource text.
            List<AssUser> assUsers = new List<AssUser>();
            if (fromDingOrWx == 0)
            {
                foreach (var wx in oImpUser.SelectedWXUsers.Values)
                {
                    AssUser assUser = new AssUser();
                    assUser.WxUserId = wx.userid;
                    assUser.AppUserName = wx.name;
                    assUser.Phone = wx.mobile;
                    if (wx.mobile == "")
                    {
                        continue;
                    }
                    else
                    {
                        // A user with an empty Login means no existing user has this mobile
                        // number.
                        ESUser user = m_oRepository.GetOne(wx.mobile, CESEnum_UserFilterType.Mobile);
                        if (user.Login != "")
                        {
                            assUser.ESUserName = user.Name;
                            assUser.Email = user.Email;
                            assUser.ESUserId = user.Id;
                            // The external user id is stored on the matched user and saved at
                            // once, so matching changes the database and is not only a report.
                            user.WxUserId = wx.userid;
                            m_oRepository.Save(ref user);
                        }
                        else
                        {
                            assUser.AssResult = EsWebCore.Rm.GetString("R275");//未找到关联用户
                        }
                        assUsers.Add(assUser);
                    }

                }
            }
            else if (fromDingOrWx == 1 && feature >= 4)
            {
                foreach (var ding in oImpUser.SelectedDingUsers.Values)
                {
                    AssUser assUser = new AssUser();
                    assUser.DingUserId = ding.userid;
                    assUser.AppUserName = ding.name;
                    assUser.Phone = ding.mobile;
                    if (ding.mobile == "")
                    {
                        continue;
                    }
                    else
                    {
                        // Same lookup by mobile as the Wx branch; a match gets DingUserId stored
                        // and saved.
                        ESUser user = m_oRepository.GetOne(ding.mobile, CESEnum_UserFilterType.Mobile);
                        if (user.Login != "")
                        {
                            assUser.ESUserName = user.Name;
                            assUser.Email = user.Email;
                            assUser.ESUserId = user.Id;
                            user.DingUserId = ding.userid;
                            m_oRepository.Save(ref user);
                        }
                        else
                        {
                            assUser.AssResult = EsWebCore.Rm.GetString("R275");//未找到关联用户
                        }
                        assUsers.Add(assUser);
                    }

                }
            }
            return assUsers;

        }
    }
    
    /// <summary>
    /// 关联用户
    /// </summary>
    public class AssUser
    {
        public string WxUserId { get; set; }
        public string DingUserId { get; set; }

        public string ESUserName { get; set; }
        public string AppUserName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string AssResult { get; set; }

        public int ESUserId { get; set; }

    }

    /// <summary>
    /// 密码类
    /// </summary>
    public class ChgPwd
    {
        /// <summary>
        /// 旧密码
        /// </summary>
        public string OldPd { get; set; }
        /// <summary>
        /// 新密码
        /// </summary>
        public string NewPd { get; set; }
        /// <summary>
        /// 确认密码
        /// </summary>
        public string ConfirmPd { get; set; }
    }
    /// <summary>
    /// 用户扩展字段定义
    /// </summary>
    public class UserAddProp
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string RealName { get; set; }
        public int StdId { get; set; }
        public int StdType { get; set; }
        public CESEnum_BaseType BaseType { get; set; }
        public int L { get; set; }
        public DataTable StdData { get; set; }

        public string Source { get; set; }
    }
}
