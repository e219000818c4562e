/*
 * Edits one global user account through UserModel. Init configures visibility from the edition,
 * the login feature level and the SMS/SMTP settings, then fills the model either with defaults for
 * a new user (userId 0) or from the stored ESUser. Ok runs Valid, copies the model back onto the
 * ESUser, checks uniqueness, reconnects the repository to the "ESSystem" database, saves, reloads
 * the user by login and syncs it to the application. The password is shown as a "********" mask
 * and written only after UserPwdChanged has seen a different value. Init must run before Ok
 * because it creates m_oRepo.
 */
using DorreRen.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Public;
using DorreRen.Views;
using System;
using System.Data.Common;
using System.Numerics;
using System.Text.RegularExpressions;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia;
using MsBox.Avalonia.Base;

namespace DorreRen.ViewModels
{
    public partial class UserViewModel : ViewModelBase
    {
        /// <summary>
        /// Created and connected in Init; Ok reconnects it to "ESSystem" before saving.
        /// </summary>
        private ESUserRepo m_oRepo;
        /// <summary>
        /// Loaded in Init for an existing user, created in Ok for a new one, and replaced after
        /// saving by the record reloaded by login.
        /// </summary>
        private ESUser m_oUser;
        /// <summary>
        /// Zero marks a new user throughout Init and Ok.
        /// </summary>
        private int m_iUserId = 0;
        private int m_iDeptId = 0;
        /// <summary>
        /// Latches to true once the password box holds anything other than the mask and stays true
        /// for the dialog's life.
        /// </summary>
        private bool m_bPwdSet = false;

        [ObservableProperty]
        private UserModel _UserModel = new UserModel();

        /// <summary>
        /// Publicly settable so the chosen department id can be supplied from outside after the
        /// department picker.
        /// </summary>
        public int DeptId
        {
            get { return m_iDeptId; }
            set { m_iDeptId = value; }
        }

        public UserViewModel()
        {
           
        }

        public void Init(int userId,int deptId)
        {
            try
            {
                m_iUserId = userId;
                m_iDeptId = deptId;
                m_oRepo = new ESUserRepo();
                m_oRepo.Connect(Global.g_connState);

                // The first-name label is shown only in the en edition.
                if (Global.g_iEdition != DorreRen.Public.CESEnum_edition.en)
                    UserModel.LblFirstNameVisible= false;

                // Feature level 3 is the same threshold that gates the WeChat, Ding and Fs user
                // ids in Init and Ok.
                if (Global.g_connState!.loginInfo.feature < 3)
                {
                    UserModel.LblWxAccountVisible = false;
                    UserModel.TabItem2Visible = false;
                }
                m_bPwdSet = false;
                
                // Keys 0, 1 and 2 equal list positions, which lets an AccState index StateList
                // directly; an AccState outside 0–2 throws and is reported by the catch block.
                UserModel.StateList.Add(new(0, ResourceControl.LoadResString("R51760", "正常")));
                UserModel.StateList.Add(new(1, ResourceControl.LoadResString("R51761", "锁定")));
                UserModel.StateList.Add(new(2, ResourceControl.LoadResString("R51762", "停用")));

                var home=new ESHomeRepo();
                home.Connect(Global.g_connState);
                var oHome = home.GetOne();
                // Verification options appear only when the home settings enable SMS or SMTP.
                UserModel.ChkVerifyVisible = oHome.UseSms;
                UserModel.LblVerifyVisible = oHome.UseSms;
                UserModel.ChkEmailVerifyVisible = oHome.UseSmtp;
                UserModel.LblEmailVerifyVisible = oHome.UseSmtp;
               
                var lstDepts = new ESDepts();
                // For a new user only the department name is prefilled, and the state defaults to
                // key 0.
                if (m_iUserId == 0)
                {
                    if (m_iDeptId > 0)
                    {
                        var depts = new ESDeptRepo();
                        depts.Connect(Global.g_connState);
                        var dept = depts.GetOne(m_iDeptId);
                        if(dept!=null)
                        {
                            m_iDeptId = dept.Id;
                            UserModel.DeptName = dept.Name;
                            
                        }
                    }
                    UserModel.StateListSelected = UserModel.StateList[0];
                }
                else
                {

                    m_oUser = m_oRepo.GetOne(m_iUserId);
                    if (m_oUser != null)
                    {
                        UserModel.FirstName = m_oUser.FirstName;
                        UserModel.LastName = m_oUser.LastName;
                        UserModel.UserName = m_oUser.Name;
                        // An empty display name falls back to the user name.
                        UserModel.DispName = m_oUser.DispName == "" ? m_oUser.Name : m_oUser.DispName;
                        UserModel.DeptName = m_oUser.DeptName;
                        m_iDeptId = m_oUser.DeptId;
                        UserModel.UserLogin = m_oUser.Login;
                        UserModel.Mp = m_oUser.MobilePhone;
                        UserModel.Email = m_oUser.Email;
                        UserModel.WxAccount = m_oUser.WxAccount;

                        UserModel.StateListSelected = UserModel.StateList[m_oUser.AccState];
                        if (Global.g_connState!.loginInfo.feature >= 3)
                        {
                            UserModel.WxUserId = m_oUser.WxUserId;
                            UserModel.DingUserId = m_oUser.DingUserId;
                            UserModel.FsUserId = m_oUser.FsUserId;
                            // Empty third-party ids are prefilled with the login so saving stores
                            // a value.
                            if (m_oUser.WxUserId == "")
                                UserModel.WxUserId = m_oUser.Login;
                            if (m_oUser.DingUserId == "")
                                UserModel.DingUserId = m_oUser.Login;
                            if (m_oUser.FsUserId == "")
                                UserModel.FsUserId = m_oUser.Login;
                        }
                        // A stored restriction list ticks its checkbox so the text is kept when Ok
                        // saves.
                        if (m_oUser.IpList != "")
                        {
                            UserModel.IpChecked = true;
                            UserModel.Ip = m_oUser.IpList;
                        }
                        if (!string.IsNullOrEmpty(m_oUser.MacList))
                        {
                            UserModel.MacChecked = true;
                            UserModel.Mac = m_oUser.MacList;
                        }
                        UserModel.NotSynLoginChecked =!m_oUser.SynLogin;

                        if (m_oUser.SmsVerify)
                            UserModel.VerifyChecked = true;
                        if (m_oUser.EmailVerify)
                            UserModel.EmailVerifyChecked = true;
                        UserModel.PwdNoChangeChecked = m_oUser.PwdNoChange;
                        UserModel.NoAgentChecked= m_oUser.NoAgent;
                        UserModel.OffConnectChecked = m_oUser.ExitOnNewLogin;
                    }
                }

                // The real password is never loaded; the mask lets UserPwdChanged tell an edit
                // apart from the placeholder.
                UserModel.UserPwd = "********";
                UserModel.UType = ResourceControl.LoadResString("R51706", "全局用户");
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

       public void UserPwdChanged()
        {
            if (m_bPwdSet)
                return;
            if (UserModel.UserPwd != "********")
                m_bPwdSet = true;
        }

        /// <summary>
        /// Outside the en edition the display name follows every change of the user name.
        /// </summary>
        public void UserNameChanged()
        {
            if (Global.g_iEdition == DorreRen.Public.CESEnum_edition.en)
                return;
            UserModel.DispName = UserModel.UserName;
        }

        [RelayCommand]
        internal void Ok()
        {
            try
            {
                if (!Valid())
                    return;

                if (m_iUserId == 0)
                {
                    m_oUser = new ESUser();
                    m_oUser.Id = m_iUserId;
                }
                // Captured before the department is overwritten and passed to SyncGlobalUserToApp
                // along with whether the user is new.
                int iOldDeptId = m_oUser.DeptId;
                // A blank department name keeps the user's current department.
                if (!string.IsNullOrWhiteSpace(UserModel.DeptName))
                {
                    m_oUser.DeptName = UserModel.DeptName;
                    m_oUser.DeptId = m_iDeptId;
                }

                m_oUser.Email = UserModel.Email;
                m_oUser.FirstName = UserModel.FirstName;
                m_oUser.WxAccount = UserModel.WxAccount;
                m_oUser.LastName = UserModel.LastName;
                m_oUser.Name = UserModel.UserName;
                m_oUser.DispName = UserModel.DispName;
                // Unticked restrictions clear the stored lists even if text remains in the boxes.
                m_oUser.IpList = UserModel.IpChecked? UserModel.Ip:"";
                m_oUser.MacList = UserModel.MacChecked ? UserModel.Mac:"";
                m_oUser.Login = UserModel.UserLogin;
                // Without an edit the mask is never written as the password.
                if (m_bPwdSet)
                    m_oUser.Pwd = UserModel.UserPwd;

                // The state is taken from the selected item's key, so selecting key 2 stores
                // AccState 2.
                m_oUser.AccState = int.Parse(UserModel.StateListSelected!.key!.ToString());
                m_oUser.MobilePhone = UserModel.Mp;
                m_oUser.SynLogin = !UserModel.NotSynLoginChecked;
                m_oUser.PwdNoChange=UserModel.PwdNoChangeChecked;
                // Logging out on a new login is stored only when login sync is off and the option
                // is ticked.
                m_oUser.ExitOnNewLogin = UserModel.NotSynLoginChecked&& UserModel.OffConnectChecked;
                m_oUser.NoAgent = UserModel.NoAgentChecked;
                m_oUser.SmsVerify = UserModel.VerifyChecked;
                m_oUser.EmailVerify = UserModel.EmailVerifyChecked;
                if (Global.g_connState!.loginInfo.feature >= 3)
                {
                    m_oUser.WxUserId = UserModel.WxUserId!;
                    m_oUser.DingUserId = UserModel.DingUserId!;
                    m_oUser.FsUserId = UserModel.FsUserId!;
                }
                var errDesc = "";
                if (!m_oRepo.CheckUnique(m_oUser, ref errDesc))
                {
                    ShowErrorMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString("R51745", "保存用户信息失败，@"), errDesc));
                    return;
                }

                // The uniqueness check above uses the connection from Init; only the save targets
                // "ESSystem".
                m_oRepo.Connect(Global.g_connState, "ESSystem");
                if (!m_oRepo.SaveGlobalUser(ref m_oUser))
                {
                    ShowErrorMessage(m_oRepo.ErrDescription);
                    return;
                }
                // Reloads by login so the synced object carries the values as stored, including
                // the id a new user receives.
                m_oUser = m_oRepo.GetOne(this.UserModel.UserLogin, CESEnum_KeyName.KeyName_login);
                m_oRepo.SyncGlobalUserToApp(m_oUser, iOldDeptId, m_iUserId == 0);
                
                SendWinMessageOk();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Strips special characters from several fields and writes them back to the model, then
        /// checks rules in order; the first failure shows its message and returns false.
        /// </summary>
        private bool Valid()
        {
            try
            {
                UserModel.UserName=Global.ClearSpecChar(UserModel.UserName);
                UserModel.UserLogin = Global.ClearSpecChar(UserModel.UserLogin);
                UserModel.DispName = Global.ClearSpecChar(UserModel.DispName);
                UserModel.Ip = Global.ClearSpecChar(UserModel.Ip);
                UserModel.Mac = Global.ClearSpecChar(UserModel.Mac);
                UserModel.Email = Global.ClearSpecChar(UserModel.Email);

                if (UserModel.UserName == "" || UserModel.UserLogin == "")
                {
                    ShowErrorMessage(ResourceControl.LoadResString("R51739", "用户姓名和登录账号必须输入。"));
                    return false;
                }

                int iLen = UserModel.UserPwd.Length;
                if (iLen > 0)
                {
                    var re = new Regex(@"^[\u4e00-\u9fa5]$");
                    for (int i = 0; i < iLen; i++)
                    {
                        if (re.IsMatch(UserModel.UserPwd.Substring(i, 1)))
                        {
                            UserModel.UserPwd = "";
                            ShowErrorMessage(ResourceControl.LoadResString("R51779", "密码中包含非法字符"));
                            return false;
                        }
                    }
                }

                // The empty check applies only when the restriction is ticked, but any non-blank
                // IP text is format-checked either way.
                if (UserModel.IpChecked && UserModel.Ip == "")
                {
                    ShowErrorMessage(ResourceControl.LoadResString("R51744", "限制登录IP必须输入。"));
                    return false;
                }

                var errList = "";
                if (!string.IsNullOrWhiteSpace(UserModel.Ip) && !CheckIpList(UserModel.Ip, ref errList))
                {
                    // The message shows the whole IP text rather than the invalid entries
                    // collected in errList.
                    ShowErrorMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString("R51753", "IP地址@的格式不正确"), UserModel.Ip));
                    return false;
                }

                if (UserModel.MacChecked && UserModel.Mac == "")
                {
                    ShowErrorMessage(ResourceControl.LoadResString("R85401", "限制登录Mac必须输入。"));
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(UserModel.Mac))
                {
                    // Accepts one or more MAC addresses separated by '|', each six hex pairs with
                    // ':' or '-' between them, case-insensitive;
                    // "00-1A-2B-3C-4D-5E|00:1a:2b:3c:4d:5f" passes.
                    Regex r = new Regex(@"^([0-9a-f]{2}(:|-)){5}[0-9a-f]{2}(\|([0-9a-f]{2}(:|-)){5}[0-9a-f]{2})*$", RegexOptions.IgnoreCase);
                    if (!r.IsMatch(UserModel.Mac))
                    {
                        ShowErrorMessage(ResourceControl.LoadResString("R85402", "Mac地址的格式不正确"));
                        return false;
                    }
                }

                // Turning on SMS or email verification requires the matching contact field.
                if (UserModel.VerifyChecked && UserModel.Mp == "")
                {
                    ShowErrorMessage(ResourceControl.LoadResString("R51785", "开启短信验证码登录需要填写手机号"));
                    return false;
                }
                if (UserModel.EmailVerifyChecked && UserModel.Email == "")
                {
                    ShowErrorMessage(ResourceControl.LoadResString("R85407", "开启邮件验证码登录必须输入电子邮箱"));
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                ShowErrorMessage(e.Message);
                return false;
            }
        }

        public bool CheckIpList(string ipList, ref string errList)
        {
            String[] sList= ipList.Split('|');
            bool bRes = true;
            for (int i=0;i< sList.Length; i++)
            {
                string s = sList[i].Trim();
                if (!CheckIpPatternValid(s))
                {
                    bRes = false;
                    if (errList == "")
                        errList = s;
                    else
                        errList = errList + " , " + s;
                }
            }
            return bRes;
        }
        /// <summary>
        /// Requires exactly four dot-separated parts, stops at the first bad part, and allows the
        /// range and wildcard forms only in the fourth.
        /// </summary>
        private bool CheckIpPatternValid(string ipAddr)
        {
            bool bVal = false;
            string[] lIpParts;
            lIpParts= ipAddr.Split('.');
            if(lIpParts.Length!=4)
                return bVal;
            
            bVal = true;
            for (int i = 0; i < lIpParts.Length; i++)
            {
                if (!CheckIpPart(lIpParts[i], i == lIpParts.Length - 1))
                {
                    bVal = false;
                    break;
                }
            }
            return bVal;

        }
        /// <summary>
        /// A part is valid as a number of at most three digits in 0–255; the last part may also be
        /// "*" or a range a-b with both ends 0–255 and a &lt; b, so "1-254" passes and "5-5" fails.
        /// </summary>
        private bool CheckIpPart(string ipPart, bool lastPart=false)
        {
            string s = ipPart.Trim();
            bool bVal = false;
            if (Global.IsNumeric(s))
            {
                if (s.Length <= 3 && Convert.ToInt32(s) >= 0 && Convert.ToInt32(s) <= 255)
                    bVal = true;
            }
            if (!lastPart)
                return bVal;

            if (s == "*")
            {
                bVal = true;
            }
            else
            {
                string[] lNums = s.Split('-');
                if (lNums.Length == 2)
                {
                    string s1 = lNums[0];
                    string s2 = lNums[1];
                    if (Global.IsNumeric(s1) && s1.Length <= 3 && Global.IsNumeric(s2) && s2.Length <= 3)
                    {
                        int i = Convert.ToInt32(s1);
                        int j = Convert.ToInt32(s2);
                        if (i >= 0 && i <= 255 && j >= 0 && j <= 255 && i < j)
                            bVal = true;
                    }
                }
            }

            return bVal;
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }
        [RelayCommand]
        private void SelDept()
        {
            // Asks the view to open the department selection form.
            SendWinMessageOpenFrom(typeof(DorreRen.Views.frm_DeptSel));
        }

    }
}
