/*
 * Holds a user's account data and the small types attached to it: options, supplier details,
 * manager role, extra properties, object permissions and contacts. ESUser never keeps a stored
 * password in plain text. Setting Pwd derives an SM4 cipher of the password's MD5 hash and one of
 * its SM3 hash, and both VerifyPwd overloads compare those forms, the first through
 * ESUser1._VerifyPwd. Recent-template and shortcut lists are kept as single strings shaped
 * "id1,id2|name1,name2", which AddRecentTmp and DeleteRecentTmp edit. ESUsers adds a lookup by
 * login name and a joined list of user names.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ES
{
    /// <summary>
    /// 用户选项
    /// </summary>
    [Serializable]
    public class CESType_UserOption {
        /// <summary>
        /// These initializers are the option values a new user gets, since ESUser's constructor
        /// creates a fresh instance.
        /// </summary>
        public bool UseDateObj = true; // 是否使用日期对象
        public bool UseTreeObj = true; // 是否使用树对象
        public int MoveDirect = 0; // 数据项移动方向
        public string DftRtId = ""; // 打开填单 或 数据查询界面时选择的默认模板
        public int DftWin = 1; // 打开的特定子窗口 1 数据简单查询 2 数据高级查询 3 数据列表
        public bool TimeOnWork;
        public bool TimeOnReport;
        public bool ShowSubDirFile = true; // 文件列表是否显示子文件夹中的文件
        public bool UsePicObj = true; // 是否使用PIC对象
        public string ShowField = ""; // 缺省显示栏位
        public bool QryAutoFill = true; // 查询时是否自动填写条件
        public bool ShowTodo = true; // 是否显示待办事宜
        public bool ShowDoing = true; // 是否显示我参与的任务
        public bool MultiPage = true; // 启用分页
        public int PageSize = 50; // 页面数据条数
        public int WiDateNum = 0; // 流程日期限制天数
        public CESEnum_TimeUnit WiDateUnit; // 流程日期时间单位
        public CESEnum_ShowDoneWi ShowDoneWi; // 流程类型的显示范围
        public string DataOption = "";// 数据选项

        public int TodoOrderBy = 0; // 代办事宜排序
        public int TodoOrd = 0; // 待办事宜排序方式
        public int DftBanner = 0; // 缺省横幅

        public bool DisplayHomePage = true; // 显示登录后的主页面
        public bool DisplayTitleBar = true; // 显示系统导航条
        public bool DisplayAssistant = true; // 显示口令编辑窗
        public string PrimaryTitle; // 主页面标题
        public CESEnum_UserContentType PrimaryContentType; // 主页面类型
        public int PrimaryContent; // 主页面内容
        public string AssistantTitle; // 口令编辑窗标题
        public CESEnum_UserContentType AssistantContentType; // 口令编辑窗类型
        public int AssistantContent; // 口令编辑窗内容
        public bool PwdNoChange;// 不需要修改密码
        public bool ShowRecentUse = true; //最近使用
        public int RecentUseNum = 10; //最近使用个数
        public bool WaQuicken; // 快速代办 
        public bool ExitOnNewLogin; // 当用户登录时候，若该用户已登录，则强制退出旧的登录
        public bool ShowOffLineFillIn; // 显示离线填单
        public bool ShowQuickFillInWeb; // 显示快速填单网页
        public CESEnum_MbFirstPage MbFirstPage;  // App首页
        public bool CloseBookAutoRefresh = true; // 关闭网上书架时是否强制刷新
        public bool NoticeByMail = false; // 信息通告邮件
        public bool NoticeBySm = false; // 信息通告短信
        public bool NoticeByIm = false; // 信息通告即时消息
        public string GridStyle = ""; //数据显示表格样式
    }

    /// <summary>
    /// 用户外部信息
    /// </summary>
    public class CESType_UserOuterInfo {
        public string Company = ""; // 外部供应商
        public string Address = ""; // 供应商地址
        public string Zipcode = ""; // 郵遞區號
        public string Telephone = ""; // 供应商联系电话
    }

    /// <summary>
    /// 用户管理员信息
    /// </summary>
    public class CESType_UserManager {
        public CESEnum_MgrType MgrType; // 管理员角色类型
        public int RoleId;
        public int DeptId; // 管理员所属机构
        public int MgrId;
    }

    /// <summary>
    /// 用户附加字段
    /// </summary>
    public class CESType_UserAddProp {
        public int UserId;
        /// <summary>
        /// An untyped Hashtable; the key and value types depend on the code that fills it.
        /// </summary>
        public Hashtable List = new Hashtable();
    }

    /// <summary>
    /// 角色权限
    /// </summary>
    public class UserAuth{
        public int UserId;
        public CESEnum_objType ObjType;
        public string ObjName = "";
        public bool R;
        public bool C;
        public bool U;
        public bool D;
        public bool Export;
        public bool Prt;
        public bool SaveLocal;
        public bool CanLock;
        public bool CanUnlock;
        public bool CanWatchWfProc;
        public bool CreateWord;
    }

    /// <summary>
    /// 用户角色权限
    /// </summary>
    public class UserAuths : BOList<UserAuth>
    {

    }

    /// <summary>
    /// 联系人
    /// </summary>
    public class ImUserContact {
        public int UserId;
        public int ContactId;
        public string Alias = ""; // 别名
        public string GrpName = ""; // 组名
    }

    public class ImUserContacts : BOList<ImUserContact> {
    }


    /// <summary>
    /// The properties ending in _0 keep the values as last saved, and AfterSave_ refreshes them, so
    /// later edits can be compared with the saved state.
    /// </summary>
    public class ESUser : BOItem {
        private const string cstDBPwdSM4 = ESUser1.cstKey_esUserPwd; // the key ESUser1._VerifyPwd checks the password with

        public int Id { get; set; }
        internal int Id_0 { get; set; }

        public CESEnum_UserType UType { get; set; } // 用户类型

        public bool BuiltIn { get; internal set; } // 内建用户(供应商)
        public string FirstName { get; set; } // 姓
        public string LastName { get; set; } // 名
        public string Name { get; set; } // 用户名
        internal string Name_0 { get; set; } // 用户名
        public string DispName { get; set; } // 名字
        public string Login { get; set; } // 登录名
        internal string Login_0 { get; set; } // 登录名

        /// <summary>
        /// Plain text password; it is filled only when Pwd is set on this instance, otherwise it
        /// stays empty.
        /// </summary>
        private string m_sPwdUser = "";
        private string m_sPwdInDB = "";
        /// <summary>
        /// SM4 cipher of the MD5 hash; VerifyPwd(ESUser) compares these when the two users do not
        /// both use IsSM3SM4.
        /// </summary>
        private string m_sPwdMd5SM4 = "";
        /// <summary>
        /// The Pwd setter sets this to true, and nothing in this class clears it.
        /// </summary>
        internal bool PwdBeenSet;
        internal System.DateTime PwdDate;
        internal CESEnum_PwdType PwdType { get; set; } // 密码类型
        internal CESEnum_PwdType AddPwdType { get; set; } // 密码类型(external)
        /// <summary>
        /// Write-only: each assignment recomputes both cipher forms from the new text and switches
        /// PwdType to IsSM3SM4, replacing whatever type was loaded before.
        /// </summary>
        public string Pwd { // 登录密码
            set {
                m_sPwdUser = value;
                m_sPwdMd5SM4 = DBHelper.EncryptSM4(Pubfunc.MD5_Str(m_sPwdUser), cstDBPwdSM4);
                m_sPwdInDB = DBHelper.EncryptSM4(DBHelper.SM3_Str(m_sPwdUser), cstDBPwdSM4);
                PwdType = CESEnum_PwdType.IsSM3SM4;
                PwdBeenSet = true;
            }
        }
        internal string PwdMd5SM4 { get { return m_sPwdMd5SM4; } set { m_sPwdMd5SM4 = value; } }
        internal string PwdInDB { get { return m_sPwdInDB; } set { m_sPwdInDB = value; } }
        /// <summary>
        /// Returns the plain text only when Pwd was set on this instance; a user loaded from
        /// storage returns "".
        /// </summary>
        internal string PwdOrigen { get { return m_sPwdUser; } }
        public string MobilePhone { get; set; } // 手机
        public string Email { get; set; } // Email
        public string WxAccount { get; set; } // 微信账号
        public string DingAccount { get; set; } // 钉钉账号
        public int DeptId { get; set; } // 部门Id
        public string DeptNo { get; set; } // 部门代码
        public string DeptName { get; set; } // 部门名称
        public string DeptFullName { get; set; } // 部门全名
        public string DeptPath { get; set; } // 部门层级名:方便树状显示
        public int OrgId { get; set; } // 所属机构 Id
        public string OrgNo { get; set; } // 所属机构 代码
        public string OrgName { get; set; } // 所属机构名称
        public string OrgFullName { get; set; } // 机构全名
        public string RoleNames { get; set; } // 角色名称 将显示的逗号隔开的名字 供BS 访问
        public ESUserRoles Roles { get; set; } // 用户担当角色
        public CESEnum_UserRegState RegState { get; set; } // 显示用户审核状态
        public bool Locked { get; internal set; } // 是否已经被抑制 供显示和 写入时使用 将内存中设置优先 显示用 由 AccState 推出
        public int AccState { get; set; }// 0：可用 1：用户名/密码失效 2：账户失效 4：密码过期后禁锢 8：多次登录失败后禁止 16：系统下线后禁止 32：AD端账号失效
        public string Domain { get; set; } // 域名登录的域名:  0 表明只作为 域名用户不能登录 -1：不存在
        public string LdDn { get; set; }// LDAP DN
        public string IpList { get; set; } // Ip列表
        public string MacList { get; set; } // Mac列表
        public bool SynLogin { get; set; } // 是否同步信息到ESLogin数据表
        public bool IsOuter { get; set; }// 是否外部供应商 
        public CESType_UserOuterInfo OuterInfo { get; set; } // 外部供应商信息
        public bool IsAdministrator { get; internal set; } // 是否管理员
        public bool IsDesigner { get; internal set; } // 是否设计员
        public bool IsOwner { get; internal set; } // 是否业务处理员
        public bool IsDeptAdmin { get; internal set; } 
        public bool IsProcAdmin { get; internal set; }  // 是否流程管理员， 显示工作流
        public bool IsNoticeAdmin { get; internal set; }
        public bool IsAuthAdmin { get; internal set; }
        public bool IsDocAdmin { get; internal set; }
        public bool IsDocUser { get; internal set; }
        public bool IsDBAdmin { get; internal set; }
        public bool IsLogAdmin { get; internal set; }
        public bool IsNfsAdmin { get; internal set; }
        public bool IsDeptNfsAdmin { get; internal set; }
        public bool IsAIUser { get; internal set; }
        public string ChargeDeptIds { get; internal set; } = "";
        public bool ExitOnNewLogin { get; set; } // 当用户登录时候，若该用户已登录，则强制退出旧的登录
        public bool NoAgent { get; set; }
        public bool CheckGeneral { get; set; }
        public bool CheckLoginFp { get; set; } // 登录检查指纹
        public bool CheckFpOnly { get; set; } // 单指纹验证
        public bool FpEnabled { get; set; } // 指纹已上传
        public bool FpGathered { get; set; } // 指纹已采集

        public bool SmsVerify { get; set; } // 登录需要短信验证
        public string SmsVCode { get; set; } // 短信验证码
        public System.DateTime SmsVCodeTime { get; set; } // 短信验证码发送时间
        public bool EmailVerify { get; set; } // 登录需要邮件验证
        public string EmailVCode { get; set; } // 邮件验证码
        public System.DateTime EmailVCodeTime { get; set; } // 邮件验证码发送时间

        public bool MustChgPwd { get; set; } // 下次登录强制修改密码
        public bool UseOtpAuth { get; set; } // 动态密码
        public string OtpTokenId { get; set; } // 动态密令Id

        public string RecentDgnTmps { get; set; } // 最近使用的模板
        public string RecentFillTmps { get; set; } // 最近填写的单据
        public string ShortCuts { get; set; } = ""; // 快捷键
        public bool PwdNoChange { get; set; } = false;// 不需要修改密码
        public CESType_UserOption Options { get; set; } = new CESType_UserOption(); // 用户选项
        public CESType_UserManager UserMgr { get; set; } = new CESType_UserManager(); // 用户管理权限
        public CESType_UserAddProp AddProp { get; set; } = new CESType_UserAddProp(); // 虚拟化属性存放的地方

        public int OrdNum { get; set; } = 0; // 用户序号

        public System.DateTime LstLoginTime { get; set; } // 上次登录时间
        public System.DateTime LockDate { get; set; } = DateTime.MinValue; // 锁定时间

        public string WxUserId { get; set; } = "";// 微信公众号---userid
        public string DingUserId { get; set; } = ""; // 钉钉公众号---userid
        public string FsUserId { get; set; } = ""; // 飞书公众号---userid
        public string UserDesc { get; set; } = "";//用户签名

        public int SleepMn { get; set; } // 在线休眠的等待时间(分钟)

        /// <summary>
        /// 邮箱账号
        /// </summary>
        public string MailAccount { get; set; } = "";

        /// <summary>
        /// 邮箱账号密码
        /// </summary>
        public string MailAccountPwd { get; set; } = "";

        // 设计模板的权限
        public UserAuths AuthList { get; internal set; } = null; // 权限列表

        /// <summary>
        /// A public field initialized here; the constructor does not reset it, so each new user
        /// starts with an empty list.
        /// </summary>
        public System.Collections.Generic.List<ESSignature> Signatures = new List<ESSignature>();

        /// <summary>
        /// 微信小程序授权normalFaas自动登陆新增openid
        /// </summary>
        public string OpenId { get; set; } = "";
        public string AccessToken { get; set; }  = "";

        public int LinkId { get; set; }

        /// <summary>
        /// Sets the string properties it lists to "" and creates new nested objects, so a new user
        /// can be read without null checks. PwdType, AddPwdType and the properties it skips keep
        /// their type defaults.
        /// </summary>
        public ESUser() {
            Id = 0; Id_0 = 0;
            UType = CESEnum_UserType.General;
            BuiltIn = false;
            FirstName = ""; LastName = ""; Name = ""; Name_0 = ""; DispName = ""; Login = "";
            Login_0 = ""; MobilePhone = ""; Email = ""; WxAccount = ""; DingAccount = ""; DeptId = 0; DeptNo = ""; DeptName = "";
            DeptFullName = ""; DeptPath = ""; OrgId = 0; OrgNo = ""; OrgName = ""; OrgFullName = "";
            RoleNames = "";
            Roles = new ESUserRoles();
            RegState = CESEnum_UserRegState.none;
            Locked = false; AccState = 0; 
            Domain = ""; LdDn = "";
            IpList = ""; MacList = "";
            SynLogin = true;
            IsOuter = false;
            OuterInfo = new CESType_UserOuterInfo();
            IsAdministrator = false; IsDesigner = false; IsOwner = false; IsDeptAdmin = false; IsProcAdmin = false; IsNoticeAdmin = false;
            IsAuthAdmin = false; IsDocAdmin = false; IsDocUser = false; IsDBAdmin = false; IsLogAdmin = false;
            ChargeDeptIds = "";
            ExitOnNewLogin = false;
            NoAgent = false;
            CheckGeneral = true;
            CheckLoginFp = false;
            CheckFpOnly = false;
            FpEnabled = false;
            FpGathered = false;
            SmsVerify = false; SmsVCode = "";
            EmailVerify = false; EmailVCode = "";
            MustChgPwd = false;
            UseOtpAuth = false; OtpTokenId = "";
            RecentDgnTmps = ""; RecentFillTmps = ""; ShortCuts="";
            PwdNoChange = false;
            Options = new CESType_UserOption();
            UserMgr = new CESType_UserManager();
            AddProp = new CESType_UserAddProp();
            OrdNum = 0;
            WxUserId = "";
            DingUserId = "";
            FsUserId = "";
            UserDesc = "";
            AuthList = new UserAuths();
            OpenId = "";
            MailAccount = "";
            MailAccountPwd = "";
            AccessToken = "";
        }

        internal override void AfterSave_() {
            // Marks the user as stored and copies Id, Name and Login into their _0 snapshots.
            ExistsInDB = true;
            Id_0 = Id; Name_0 = Name; Login_0 = Login;
        }

        // A shallow copy, for saving the user into another database.
        internal ESUser Copy_() {
            // Options, Roles, AuthList, Signatures and the other reference members are shared with
            // the source, so changes made to them through the copy also change the original.
            return (ESUser)MemberwiseClone();
        }

        // 个人最近使用的因故
        public void DeleteRecentTmp(string rtId, string rtName) {
            string s = "";

            // 填单
            s = RecentDgnTmps;
            if (s != "") {
                _RemoveRtId(ref s, rtId, rtName);
                RecentDgnTmps = s;
            }

            // 数据填报
            s = RecentFillTmps;
            if (s != "") {
                _RemoveRtId(ref s, rtId, rtName);
                RecentFillTmps = s;
            }

            // 快捷访问
            s = ShortCuts;
            if (s != "") {
                _RemoveRtId(ref s, rtId, rtName);
                ShortCuts = s;
            }
        }
        /// <summary>
        /// Wraps each half in commas so only whole entries match. For s "a,b|A,B", rtId "a" and
        /// rtName "A", ",a,b," becomes ",b," and ",A,B," becomes ",B,", giving "b|B". Ids and names
        /// are removed by value, each in its own half.
        /// </summary>
        private void _RemoveRtId(ref string s, string rtId, string rtName) {
            if (s == "") return;

            int n = s.IndexOf('|');
            string ss = "";
            string sn = "";
            if (n < 0) {
                ss = "," + s + ",";
                // With no '|' there is no name half; for s "a,b" and rtId "b" the result is "a|".
                sn = ",,";
            } else {
                ss = "," + s.Substring(0, n) + ",";
                sn = "," + s.Substring(n + 1) + ",";
            }

            // 移除 rtId
            ss = ss.Replace("," + rtId + ",", ",");
            sn = sn.Replace("," + rtName + ",", ",");
            // If every id was removed, ss is just "," and both halves become empty, so s "a" with
            // rtId "a" gives "|".
            if (ss.Length >= 2) {
                ss = ss.Substring(1, ss.Length - 2);
                sn = sn.Substring(1, sn.Length - 2);
            } else {
                ss = "";
                sn = "";
            }

            s = ss + "|" + sn;
        }

        // 个人最近使用的因故
        public void AddRecentTmp(Enum_URecType recType, string rtId, string rtName, int recentUseNum = 10) {
            string recent = "";
            switch(recType) {
                case Enum_URecType.eRecTmpOpen:
                    recent = RecentDgnTmps;
                    break;
                case Enum_URecType.eRecTmpNewCase:
                    recent = RecentFillTmps;
                    break;
                default:
                    return;
            }

            string sRtIds = "";
            string sRtNames = "";

            int n = recent.IndexOf('|');
            if (n < 0) {
                sRtIds = recent;
            } else {
                sRtIds = recent.Substring(0, n);
                sRtNames = recent.Substring(n + 1);
            }

            string[] arrayTmpId = sRtIds.Split(',');
            // Names are matched to ids by position. When an id appears twice, the dictionary keeps
            // only its first entry.
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // An empty list splits into one empty id, so adding "a"/"A" to "" gives "a,|A,".
            int sTmpIdNum = sRtIds.Split(',').Length;
            for (int i = 0; i <= sTmpIdNum - 1; i++) {
                if (!dic.ContainsKey(arrayTmpId[i]))
                    dic.Add(arrayTmpId[i],
                            sRtNames != "" ? sRtNames.Split(',')[i] : "");
            }

            sRtIds = rtId;
            sRtNames = rtName;
            foreach (KeyValuePair<string, string> pairTmp in dic) {
                if (pairTmp.Key == rtId) continue;
                sRtIds += "," + pairTmp.Key;
                sRtNames += "," + pairTmp.Value;
                // The count is checked after each append and includes rtId, so with recentUseNum 3
                // the list stops at 3 ids. With 1, one older entry is still appended before the
                // check, giving 2.
                if (sRtIds.Split(',').Length >= recentUseNum) break;  // 最近使用模板个数改成动态的配置项。
            }
            recent = sRtIds + "|" + sRtNames;

            switch(recType) {
                case Enum_URecType.eRecTmpOpen:
                    RecentDgnTmps = recent; 
                    break;
                case Enum_URecType.eRecTmpNewCase:
                    RecentFillTmps = recent; 
                    break;
            }
        }

        // 仅验证密码
        public bool VerifyPwd(string pwd) {
            // Passes the stored SM3 cipher and the password type on to ESUser1._VerifyPwd.
            return ESUser1._VerifyPwd(pwd, m_sPwdInDB, PwdType);
        }

        // 双边密码比较
        public bool VerifyPwd(ESUser user) {
            // When both users use IsSM3SM4 it compares the decrypted SM3 forms; otherwise it
            // compares the decrypted MD5 forms. In both branches two empty values count as a
            // match.
            if ((PwdType == user.PwdType) && (PwdType == CESEnum_PwdType.IsSM3SM4)) {
                string sPwdSM3 = "";
                string sPwdUserSM3 = "";
                if (!string.IsNullOrEmpty(PwdInDB)) {
                    sPwdSM3 = DBHelper.DecryptSM4(PwdInDB, cstDBPwdSM4);
                }
                if (!string.IsNullOrEmpty(user.PwdMd5SM4)) {
                    sPwdUserSM3 = DBHelper.DecryptSM4(user.PwdInDB, cstDBPwdSM4);
                }
                return ((sPwdSM3 == "") && (sPwdUserSM3 == "")) || (sPwdSM3 == sPwdUserSM3);
            } else {
                string sPwdMd5 = "";
                string sPwdUserMd5 = "";
                if (!string.IsNullOrEmpty(PwdMd5SM4)) {
                    sPwdMd5 = DBHelper.DecryptSM4(PwdMd5SM4, cstDBPwdSM4);
                }
                if (!string.IsNullOrEmpty(user.PwdMd5SM4)) {
                    sPwdUserMd5 = DBHelper.DecryptSM4(user.PwdMd5SM4, cstDBPwdSM4);
                }
                return ((sPwdMd5 == "") && (sPwdUserMd5 == "")) || (sPwdMd5 == sPwdUserMd5);
            }
        }
    }

    public class ESUsers : BOList<ESUser> {
        // 判断用户是否重复
        public bool ExistLogin(string login) {
            if (Count == 0) return false;
            for (int j = 0; j < Count; j++) {
                if (Item(j).Login == login) return true;
            }
            return false;
        }

        // 获取用户名
        public string GetUserNames() {
            // Each name is appended through f_appItemToList, which decides the separator; an empty
            // collection returns "".
            string sName = "";
            for (int i = 0; i < Count; i++) {
                Pubfunc.f_appItemToList(this[i].Name,ref sName);
            }
            return sName;
        }
    }
}
