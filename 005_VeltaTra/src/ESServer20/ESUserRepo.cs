/*
 * Converts between ESUser objects and the BOTable rows of the user repository, in both directions.
 * _GetBO reads one MainTable row into a new ESUser. It then fills organization and optional extras
 * from subtables, finding their rows through LocateInSubTable, which returns comma-separated row
 * numbers for that main row. GetBO_ stores the result for row 0 in m_oPureObj. _SetBO goes the
 * other way: it writes the user into MainTable and the ES_UserMgr and ES_ImUser subtables, and
 * optionally into registration and option rows, then into roles. Key fields are written with both
 * the current value and the value captured at read time (Id_0, Name_0, Login_0).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Data.Common;


    /// <summary>
    /// ESUserRepo
    /// </summary>
    public partial class ESUserRepo : BOSet
    {
        #region 属性

        /// <summary>
        /// Builds an ESUser from row index of MainTable and marks it ExistsInDB because it came
        /// from a stored row. Organization data is always read. Each flag adds one group of
        /// subtable readers, and every reader works on the same index. GetBO_ passes no flags, so
        /// only main fields and organization are loaded there.
        /// </summary>
        private ESUser _GetBO(int index = 0, bool withSysRole = false, 
            bool withUiCustom = false, bool withChargeDept = false, bool withOption = false)
        {
            ESUser oUser = new ESUser();
            oUser.ExistsInDB = true;
            oUser.Id = MainTable.GetFldValue<Int32>("UserId", index);
            oUser.UType = (CESEnum_UserType)MainTable.GetFldValue<Int32>("UType", index);
            // Integer flag columns become true only when the value equals 1, so 0, 2 or any other
            // number all read as false; the same rule holds for every "== 1" below.
            oUser.BuiltIn = MainTable.GetFldValue<Int32>("BuiltIn", index) == 1;

            oUser.DeptId = MainTable.GetFldValue<Int32>("DeptId", index);
            oUser.DeptName = MainTable.GetFldValue<string>("DeptName", index);
            oUser.DeptNo = MainTable.GetFldValue<string>("DeptNo", index);
            oUser.DeptFullName = MainTable.GetFldValue<string>("DeptFullName", index);
            // DeptPath is read from the column named Path, not DeptPath.
            oUser.DeptPath = MainTable.GetFldValue<string>("Path", index);

            oUser.FirstName = MainTable.GetFldValue<string>("FirstName", index);
            oUser.LastName = MainTable.GetFldValue<string>("LastName", index);
            oUser.Name = MainTable.GetFldValue<string>("UserName", index);
            oUser.DispName = MainTable.GetFldValue<string>("DispName", index);
            oUser.Login = MainTable.GetFldValue<string>("UserLogin", index);
            oUser.PwdInDB = MainTable.GetFldValue<string>("UserPwd", index);
            oUser.PwdType = (CESEnum_PwdType)MainTable.GetFldValue<Int32>("PwdType", index);
            // PwdMd5SM4 comes from the column P2; _SetBO writes it back to P2 in the main table
            // and in ES_UserRegInfo.
            oUser.PwdMd5SM4 = MainTable.GetFldValue<string>("P2", index);
            oUser.MobilePhone = MainTable.GetFldValue<string>("MobilePhone", index);
            oUser.Email = MainTable.GetFldValue<string>("Email", index);

            oUser.PwdDate = MainTable.GetFldValue<DateTime>("PwdDate", index);
            oUser.AccState = MainTable.GetFldValue<Int32>("AccState", index);
            oUser.RegState = (CESEnum_UserRegState)MainTable.GetFldValue<Int32>("RegState", index);
            oUser.Domain = MainTable.GetFldValue<string>("Domain", index);
            oUser.LdDn = MainTable.GetFldValue<string>("LdDn", index);
            oUser.IpList = MainTable.GetFldValue<string>("IpList", index);
            oUser.MacList = MainTable.GetFldValue<string>("MacList", index);
            oUser.SynLogin = MainTable.GetFldValue<Int32>("SynLogin", index) == 1;
            oUser.IsOuter = MainTable.GetFldValue<Int32>("IsOuter", index) == 1;
            oUser.SleepMn = MainTable.GetFldValue<Int32>("SleepMn", index);
            oUser.MailAccount = MainTable.GetFldValue<string>("MailAccount", index);
            oUser.MailAccountPwd = MainTable.GetFldValue<string>("MailAccountPwd", index);
            oUser.AccessToken = MainTable.GetFldValue<string>("AccessToken", index);
            // OuterInfo is written through, not replaced, so a freshly constructed ESUser must
            // already hold a non-null OuterInfo or these lines throw.
            oUser.OuterInfo.Company = MainTable.GetFldValue<string>("OCompany", index);
            oUser.OuterInfo.Address = MainTable.GetFldValue<string>("OAddress", index);
            oUser.OuterInfo.Zipcode = MainTable.GetFldValue<string>("OZipcode", index);
            oUser.OuterInfo.Telephone = MainTable.GetFldValue<string>("OTelephone", index);
            oUser.PwdNoChange = MainTable.GetFldValue<Int32>("PwdNoChange", index) == 1;

            oUser.UseOtpAuth = MainTable.GetFldValue<Int32>("UseOtpAuth", index) == 1;
            oUser.OtpTokenId = MainTable.GetFldValue<string>("OtpTokenId", index);
            oUser.NoAgent = MainTable.GetFldValue<Int32>("NoAgent", index) == 1;
            oUser.RoleNames = MainTable.GetFldValue<string>("RoleNames", index);

            // LoginCheckType holds digit codes, each tested as a substring: "0,2" sets
            // CheckGeneral and CheckFpOnly and leaves CheckLoginFp false. Order and separators do
            // not matter. An empty string leaves all three flags false.
            string sLoginCheckType = MainTable.GetFldValue<string>("LoginCheckType", index);
            oUser.CheckGeneral = sLoginCheckType.IndexOf("0") >= 0;
            oUser.CheckLoginFp = sLoginCheckType.IndexOf("1") >= 0;
            oUser.CheckFpOnly = sLoginCheckType.IndexOf("2") >= 0;
            oUser.FpGathered = MainTable.GetFldValue<Int32>("FpGathered", index) == 1;

            oUser.SmsVerify = MainTable.GetFldValue<Int32>("SmsVerify", index) == 1;
            oUser.SmsVCode = MainTable.GetFldValue<string>("SmsVCode", index);
            oUser.SmsVCodeTime = MainTable.GetFldValue<DateTime>("SmsVCodeTime", index);
            oUser.EmailVerify = MainTable.GetFldValue<Int32>("EmailVerify", index) == 1;
            oUser.EmailVCode = MainTable.GetFldValue<string>("EmailVCode", index);
            oUser.EmailVCodeTime = MainTable.GetFldValue<DateTime>("EmailVCodeTime", index);

            oUser.LstLoginTime = MainTable.GetFldValue<DateTime>("LstLoginTime", index);
            oUser.LockDate = MainTable.GetFldValue<DateTime>("LockDate", index);
            oUser.WxAccount = MainTable.GetFldValue<string>("WxAccount", index);
            oUser.ExitOnNewLogin = MainTable.GetFldValue<Int32>("ExitOnNewLogin", index) == 1;
            oUser.OrdNum = MainTable.GetFldValue<Int32>("OrdNum", index);
            oUser.WxUserId = MainTable.GetFldValue<string>("WxUserId", index);
            oUser.DingUserId = MainTable.GetFldValue<string>("DingUserId", index);
            oUser.FsUserId = MainTable.GetFldValue<string>("FsUserId", index);

            oUser.OpenId = MainTable.GetFldValue<string>("OpenId", index);

            // These copies record the keys as loaded, so _SetBO can pass both the loaded and the
            // current value for UserId, UserName and UserLogin; editing Id, Name or Login later
            // leaves the copies at their loaded values.
            oUser.Id_0 = oUser.Id;
            oUser.Name_0 = oUser.Name;
            oUser.Login_0 = oUser.Login;

            oUser.LinkId = MainTable.GetFldValue<Int32>("LinkId", index);
            // Runs before the optional readers and has no flag; if the user has no organization
            // rows, the Org fields keep their defaults.
            _GetBO_Org(ref oUser, index);

            // 新增系统角色
            if (withSysRole)
            {
                // System roles are read only on request because this reader reloads its subtable
                // from the database.
                _GetBO_UserSysRole(ref oUser, index);
            }
            if (withUiCustom)
            {
                // The UI customization group fills three strings that all share the "ids|names"
                // layout.
                _GetBO_RecentFillTmp(ref oUser, index);
                _GetBO_RecentOpenTmp(ref oUser, index);
                _GetBO_Shortcuts(ref oUser, index);
            }
            if (withChargeDept)
            {
                _GetBO_ChargeDeptId(ref oUser, index);
            }
            if (withOption)
            {
                _GetBO_UserOption(ref oUser, index);
            }
            return oUser;
        }

        /// <summary>
        /// Reads every row of ES_v_BoAclUser_0 rather than rows located for one main row, and
        /// appends one UserAuth per row to AuthList. Calling it twice on the same user therefore
        /// adds each entry twice. Each permission flag is true only when its column is 1.
        /// </summary>
        private void _GetBO_UserAuth(ref ESUser u, int index)
        {
            BOTable oSubTable = SubTable("ES_v_BoAclUser_0");

            for (int i = 0; i < oSubTable.RecordNum; i++)
            {
                UserAuth oUAuth = new UserAuth();
                oUAuth.C = oSubTable.GetFldValue<Int32>("C", i) == 1;
                oUAuth.U = oSubTable.GetFldValue<Int32>("U", i) == 1;
                oUAuth.D = oSubTable.GetFldValue<Int32>("D", i) == 1;
                oUAuth.R = oSubTable.GetFldValue<Int32>("R", i) == 1;
                oUAuth.Prt = oSubTable.GetFldValue<Int32>("Prt", i) == 1;
                oUAuth.SaveLocal = oSubTable.GetFldValue<Int32>("SaveLocal", i) == 1;
                oUAuth.Export = oSubTable.GetFldValue<Int32>("Export", i) == 1;
                oUAuth.CreateWord = oSubTable.GetFldValue<Int32>("CreateWord", i) == 1;
                // The Lock and Unlock columns map to CanLock and CanUnlock.
                oUAuth.CanLock = oSubTable.GetFldValue<Int32>("Lock", i) == 1;
                oUAuth.CanUnlock = oSubTable.GetFldValue<Int32>("Unlock", i) == 1;
                oUAuth.CanWatchWfProc = oSubTable.GetFldValue<Int32>("CanWatchWfProc", i) == 1;
                oUAuth.ObjName = oSubTable.GetFldValue<string>("ObjName", i);
                oUAuth.ObjType = (CESEnum_objType)oSubTable.GetFldValue<Int32>("ObjType", i);
                oUAuth.UserId = oSubTable.GetFldValue<Int32>("UserId", i);
                u.AuthList.Add(oUAuth);
            }
        }


        /// <summary>
        /// 把组织结构从BOTable中取出来，放到企业用户对象里
        /// </summary>
        /// <param name="u"></param>
        /// <param name="index"></param>
        private void _GetBO_Org(ref ESUser u, int index)
        {
            string sSubTblName = "ES_v_DeptOrg";
            //一个用户所属的组织结构按OrgPath排序，最后一个作为用户的组织结构
            string items = LocateInSubTable(sSubTblName, index);
            if (items == "")
            {
                return;
            }

            int n = 0;
            BOTable oSubTable = SubTable(sSubTblName);

            List<Tuple<int, string, int>> orgIdAndPathList = new List<Tuple<int, string, int>>();
            // Each item is a row number in the subtable; int.Parse throws FormatException if the
            // located list holds anything that is not an integer.
            foreach (string item in items.Split(','))
            {
                n = int.Parse(item);
                orgIdAndPathList.Add(new Tuple<int, string, int>(oSubTable.GetFldValue<Int32>("OrgId", n),
                    oSubTable.GetFldValue<string>("OrgPath", n), n));
            }

            // Sorts by OrgPath with culture-aware string.Compare. A path sorts before any longer
            // path it prefixes, so for rows 4 with "001" and 7 with "001002", row 7 ends up last.
            orgIdAndPathList.Sort((a, b) => { return string.Compare(a.Item2, b.Item2); });

            // Item3 keeps the original subtable row number, so the fields below come from the row
            // whose path sorted last, not from position n of the sorted list.
            n = orgIdAndPathList.Last().Item3;

            u.OrgId = oSubTable.GetFldValue<Int32>("OrgId", n);
            u.OrgNo = oSubTable.GetFldValue<string>("OrgNo", n);
            u.OrgName = oSubTable.GetFldValue<string>("OrgName", n);
            u.OrgFullName = oSubTable.GetFldValue<string>("OrgFullName", n);
        }

        /// <summary>
        /// Sets the admin and role flags from the user's first row in ES_v_UserSysRole. If nothing
        /// is located, the reload fails or no rows come back, every flag keeps its previous value.
        /// </summary>
        private void _GetBO_UserSysRole(ref ESUser u, int index = 0)
        {
            string sSubTblName = "ES_v_UserSysRole";
            string items = LocateInSubTable(sSubTblName, index);
            if (items == "")
            {
                return;
            }

            int n = int.Parse(items.Split(',')[0]);
            BOTable oSubTable = SubTable(sSubTblName);

            // The filter and GetList reload this subtable for this user only. The row number n was
            // taken before the reload, so the flags are read from the first reloaded row instead.
            oSubTable.SetFilter("UserId", u.Id);
            if (oSubTable.GetList(false, "", "") == false)
            {
                return;
            }
            if (oSubTable.RecordNum == 0)
            {
                return;
            }

            n = 0;
            // IsAdministrator is read first because every flag below ORs it in. With IsAdmin=1 and
            // IsDesigner=0, IsDesigner still becomes true, so an administrator holds every role
            // here.
            u.IsAdministrator = oSubTable.GetFldValue<Int32>("IsAdmin", n) == 1;
            u.IsDesigner = u.IsAdministrator || oSubTable.GetFldValue<Int32>("IsDesigner", n) == 1;
            u.IsOwner = u.IsAdministrator || oSubTable.GetFldValue<Int32>("IsOwner", 0) == 1;
            u.IsDeptAdmin = u.IsAdministrator || oSubTable.GetFldValue<Int32>("IsDeptAdmin", n) == 1;
            u.IsProcAdmin = u.IsAdministrator || oSubTable.GetFldValue<Int32>("IsProcAdmin", n) == 1;
            u.IsNoticeAdmin = u.IsAdministrator || oSubTable.GetFldValue<Int32>("IsNoticeAdmin", n) == 1;
            u.IsAuthAdmin = u.IsAdministrator || oSubTable.GetFldValue<Int32>("IsAuthAdmin", n) == 1;
            u.IsDocAdmin = u.IsAdministrator || oSubTable.GetFldValue<Int32>("IsDocAdmin", n) == 1;
            u.IsDocUser = u.IsAdministrator || oSubTable.GetFldValue<Int32>("IsDocUser", n) == 1;
            u.IsDBAdmin = u.IsAdministrator || oSubTable.GetFldValue<Int32>("IsDBAdmin", n) == 1;
            u.IsLogAdmin = u.IsAdministrator || oSubTable.GetFldValue<Int32>("IsLogAdmin", n) == 1;
            u.IsNfsAdmin = u.IsAdministrator || oSubTable.GetFldValue<Int32>("IsNFSAdmin", n) == 1;
            u.IsDeptNfsAdmin = u.IsAdministrator || oSubTable.GetFldValue<Int32>("IsDeptNFSAdmin", n) == 1;
            u.IsAIUser = u.IsAdministrator || oSubTable.GetFldValue<Int32>("IsAIUser", n) == 1;
        }

        /// <summary>
        /// Produces the RtId values of the located rows, a bar, then their RtName values, both as
        /// joined by LinkFldValue. When no rows are located it stores "" so an older value is
        /// cleared.
        /// </summary>
        private void _GetBO_RecentOpenTmp(ref ESUser u, int index = 0)
        {
            string sSubTblName = "ES_v_RecentOpenTmp";
            string items = LocateInSubTable( sSubTblName, index);
            if (items == "")
            {
                u.RecentDgnTmps = "";
                return;
            }
            BOTable oSubTable = SubTable(sSubTblName);
            u.RecentDgnTmps = oSubTable.LinkFldValue("RtId", items) + "|" + oSubTable.LinkFldValue("RtName", items);
        }

        /// <summary>
        /// Delegates to the string overload so the same lookup can fill either an ESUser or a plain
        /// string.
        /// </summary>
        private void _GetBO_RecentFillTmp(ref ESUser u, int index = 0)
        {
            string s = "";
            _GetBO_RecentFillTmp(ref s, index);
            u.RecentFillTmps = s;
        }

        /// <summary>
        /// 通过传过来的BOTable对象，找到最近套打模板信息
        /// </summary>
        /// <param name="recentFillTmps"></param>
        /// <param name="index"></param>
        private void _GetBO_RecentFillTmp(ref string recentFillTmps, int index = 0)
        {
            // The recent fill templates are read from the ES_v_RecentNewCase view, using the same
            // "ids|names" layout as the other recent lists.
            string sSubTblName = "ES_v_RecentNewCase";
            //把ES_v_RecentNewCase_n从BOTable中取出来
            string items = LocateInSubTable(sSubTblName, index);
            if (items == "")
            {
                recentFillTmps = "";
                return;
            }
            BOTable oSubTable = SubTable(sSubTblName);
            recentFillTmps = oSubTable.LinkFldValue("RtId", items) + "|" + oSubTable.LinkFldValue("RtName", items);
        }

        private void _GetBO_Shortcuts(ref ESUser u, int index = 0)
        {
            // Shortcuts come from ES_NewRepBar in the same "ids|names" layout; no located rows
            // gives "".
            string sSubTblName = "ES_NewRepBar";
            string items = LocateInSubTable(sSubTblName, index);
            if (items == "")
            {
                u.ShortCuts = "";
                return;
            }
            BOTable oSubTable = SubTable(sSubTblName);
            u.ShortCuts = oSubTable.LinkFldValue("RtId", items) + "|" + oSubTable.LinkFldValue("RtName", items);

        }

        private void _GetBO_ChargeDeptId(ref ESUser u, int index = 0)
        {
            // Departments the user is in charge of are kept as the joined DeptId values only, with
            // no bar or names; no rows gives "".
            string sSubTblName = "ES_v_DeptAdmin";
            string items = LocateInSubTable(sSubTblName, index);
            if (items == "")
            {
                u.ChargeDeptIds = "";
                return;
            }
            BOTable oSubTable = SubTable(sSubTblName);
            u.ChargeDeptIds = oSubTable.LinkFldValue("DeptId", items);
        }

        /// <summary>
        /// Builds a new CESType_UserOption from the first located ES_UserOption row and replaces
        /// u.Options with it. When no row is located, Options is left as it was.
        /// </summary>
        private void _GetBO_UserOption(ref ESUser u, int index)
        {
            string sSubTblName = "ES_UserOption";

            string items = LocateInSubTable( sSubTblName, index);
            if (items == "")
            {
                return;
            }

            // Only the first row number is used; for items "5,9", n is 5 and row 9 is ignored.
            int n = int.Parse(items.Split(',')[0]);

            BOTable oSubTable = SubTable(sSubTblName);
            CESType_UserOption option = new CESType_UserOption();
            option.DftRtId = oSubTable.GetFldValue<string>("DftRtId", n);
            option.DftWin = oSubTable.GetFldValue<Int32>("DftWin", n);
            option.MoveDirect = oSubTable.GetFldValue<Int32>("MoveDirect", n);
            option.UseDateObj = oSubTable.GetFldValue<Int32>("UseDateObj", n) == 1;
            option.UseTreeObj = oSubTable.GetFldValue<Int32>("UseTreeObj", n) == 1;
            option.UsePicObj = oSubTable.GetFldValue<Int32>("UsePicObj", n) == 1;
            option.TimeOnWork = oSubTable.GetFldValue<Int32>("TimeOnWork", n) == 1;
            option.TimeOnReport = oSubTable.GetFldValue<Int32>("TimeOnReport", n) == 1;

            option.ShowField = oSubTable.GetFldValue<string>("ShowField", n);
            option.QryAutoFill = oSubTable.GetFldValue<Int32>("QryAutoFill", n) == 1;
            option.WaQuicken = oSubTable.GetFldValue<Int32>("WaQuicken", n) == 1;
            option.ShowDoneWi = (CESEnum_ShowDoneWi)oSubTable.GetFldValue<Int32>("ShowDoneWi", n);
            option.WiDateUnit = (CESEnum_TimeUnit)oSubTable.GetFldValue<Int32>("WiDateUnit", n);
            option.WiDateNum = oSubTable.GetFldValue<Int32>("WiDateNum", n);
            option.MultiPage = oSubTable.GetFldValue<Int32>("MultiPage", n) == 1;
            option.PageSize = oSubTable.GetFldValue<Int32>("PageSize", n);
            option.DftBanner = oSubTable.GetFldValue<Int32>("DftBanner", n);

            option.DisplayHomePage = oSubTable.GetFldValue<Int32>("DisplayHomePage", n) == 1;
            option.DisplayTitleBar = oSubTable.GetFldValue<Int32>("DisplayTitleBar", n) == 1;
            option.PrimaryTitle = oSubTable.GetFldValue<string>("PrimaryTitle", n);
            option.PrimaryContentType = (CESEnum_UserContentType)oSubTable.GetFldValue<Int32>("PrimaryContentType", n);
            option.PrimaryContent = oSubTable.GetFldValue<Int32>("PrimaryContent", n);
            option.DisplayAssistant = oSubTable.GetFldValue<Int32>("DisplayAssistant", n) == 1;
            option.AssistantTitle = oSubTable.GetFldValue<string>("AssistantTitle", n);
            option.AssistantContentType = (CESEnum_UserContentType)oSubTable.GetFldValue<Int32>("AssistantContentType", n);
            option.AssistantContent = oSubTable.GetFldValue<Int32>("AssistantContent", n);
            option.TodoOrderBy = oSubTable.GetFldValue<Int32>("TodoOrderBy", n);
            option.TodoOrd = oSubTable.GetFldValue<Int32>("TodoOrd", n);
            option.DataOption = oSubTable.GetFldValue<string>("DataOption", n);

            option.ShowSubDirFile = oSubTable.GetFldValue<Int32>("ShowSubDirFile", n) == 1;
            option.ShowRecentUse = oSubTable.GetFldValue<Int32>("ShowRecentUse", n) == 1;
            option.RecentUseNum = oSubTable.GetFldValue<Int32>("RecentUseNum", n);
            option.ShowTodo = oSubTable.GetFldValue<Int32>("ShowTodo", n) == 1;
            option.ShowDoing = oSubTable.GetFldValue<Int32>("ShowDoing", n) == 1;
            option.ShowOffLineFillIn = oSubTable.GetFldValue<Int32>("ShowOffLineFillIn", n) == 1;
            option.ShowQuickFillInWeb = oSubTable.GetFldValue<Int32>("ShowQuickFillInWeb", n) == 1;
            // MbFirstPage and the other enum fields are cast straight from the stored integer, so
            // an unknown number becomes an unnamed enum value rather than an error.
            option.MbFirstPage = (CESEnum_MbFirstPage)(oSubTable.GetFldValue<Int32>("MbFirstPage", n));
            option.NoticeByMail = oSubTable.GetFldValue<Int32>("NoticeByMail", n) == 1;
            option.NoticeBySm = oSubTable.GetFldValue<Int32>("NoticeBySm", n) == 1;
            option.NoticeByIm = oSubTable.GetFldValue<Int32>("NoticeByIm", n) == 1;
            option.GridStyle = oSubTable.GetFldValue<string>("GridStyle", n);
            option.CloseBookAutoRefresh = oSubTable.GetFldValue<Int32>("CloseBookAutoRefresh", n) == 1;
            u.Options = option;

        }
        #endregion 属性


        #region 方法

        //把BOTable对象转换为BO对象
        protected override void GetBO_()
        {

            // Loads main row 0 with every optional flag false, so roles, UI lists, charge
            // departments and options are not filled by this path.
            m_oPureObj = _GetBO();
        }

        /// <summary>
        /// Rebuilds the LoginCheckType code string that _GetBO parses. CheckLoginFp and CheckFpOnly
        /// set gives "1,2". With all three flags false it returns "0", which reads back as
        /// CheckGeneral true, so that case does not round-trip unchanged.
        /// </summary>
        private string _GetValidType(ESUser x)
        {
            string sType = "";
            if (x.CheckGeneral) sType = "0";
            if (x.CheckLoginFp)
            {
                if (sType != "") { sType += ","; }
                sType += "1";
            }
            if (x.CheckFpOnly)
            {
                if (sType != "") { sType += ","; }
                sType += "2";
            }
            if (sType == "") { sType = "0"; }
            return sType;
        }

        //把BO对象转换为BOTable对象
        /// <summary>
        /// 把BO对象转换为BOTable对象
        /// </summary>
        private void _SetBO(ESUser x, bool withRegInfo = false, bool withMgr = false, int index = 0, bool isNew = false, bool withOption = false)
        {
            // Writes x into row index of MainTable and the linked subtables. s1 and s2 join the
            // current and loaded logins with the connection's database name; login "u1" on
            // database "crm" gives "u1@crm". Both forms are used as the messaging id.
            string s1 = x.Login + "@" + m_oConnState.db;
            string s2 = x.Login_0 + "@" + m_oConnState.db;

            // UserId, UserName and UserLogin are passed with the values loaded in _GetBO alongside
            // the current ones; the other fields pass a single value.
            MainTable.SetFldValue("UserId", x.Id, x.Id_0, index);
            MainTable.SetFldValue("UType", x.UType, index, false);
            MainTable.SetFldValue("BuiltIn", x.BuiltIn ? 1 : 0, index, false);

            MainTable.SetFldValue("DeptId", x.DeptId, index, false);
            MainTable.SetFldValue("FirstName", x.FirstName, index, false);
            MainTable.SetFldValue("LastName", x.LastName, index, false);
            MainTable.SetFldValue("UserName", x.Name, x.Name_0, index);
            MainTable.SetFldValue("DispName", x.DispName, index, false);
            MainTable.SetFldValue("UserLogin", x.Login, x.Login_0, index);
            MainTable.SetFldValue("UserPwd", x.PwdInDB, index, false);
            MainTable.SetFldValue("PwdType", x.PwdType, index, false);
            MainTable.SetFldValue("P2", x.PwdMd5SM4, index, false);
            MainTable.SetFldValue("MobilePhone", x.MobilePhone, index, false);
            MainTable.SetFldValue("Email", x.Email, index, false);

            MainTable.SetFldValue("AccState", x.AccState, index, false);
            MainTable.SetFldValue("RegState", x.RegState, index, false);
            MainTable.SetFldValue("Domain", x.Domain, index, false);
            MainTable.SetFldValue("LdDn", x.LdDn, index, false);
            MainTable.SetFldValue("IpList", x.IpList, index, false);
            MainTable.SetFldValue("MacList", x.MacList, index, false);
            MainTable.SetFldValue("SynLogin", x.SynLogin ? 1 : 0, index, false);
            MainTable.SetFldValue("ExitOnNewLogin", x.ExitOnNewLogin ? 1 : 0, index, false);
            MainTable.SetFldValue("IsOuter", x.IsOuter ? 1 : 0, index, false);
            MainTable.SetFldValue("OCompany", x.OuterInfo.Company, index, false);
            MainTable.SetFldValue("OAddress", x.OuterInfo.Address, index, false);
            MainTable.SetFldValue("OZipcode", x.OuterInfo.Zipcode, index, false);
            MainTable.SetFldValue("OTelephone", x.OuterInfo.Telephone, index, false);
            MainTable.SetFldValue("PwdNoChange", x.PwdNoChange ? 1 : 0, index, false);
            MainTable.SetFldValue("UseOtpAuth", x.UseOtpAuth ? 1 : 0, index, false);
            MainTable.SetFldValue("OtpTokenId", x.OtpTokenId, index, false);
            MainTable.SetFldValue("NoAgent", x.NoAgent ? 1 : 0, index, false);
            // The main row's ImId always gets the current login form s1, while ES_UserRegInfo is
            // only written when withRegInfo is set.
            MainTable.SetFldValue("ImId", s1, index, false);
            MainTable.SetFldValue("RoleNames", x.RoleNames, index, false);
            // The three login-check flags are stored as one code string built by _GetValidType.
            MainTable.SetFldValue("LoginCheckType", _GetValidType(x), index, false);

            MainTable.SetFldValue("SmsVerify", x.SmsVerify ? 1 : 0, index, false);
            MainTable.SetFldValue("SmsVCode", x.SmsVCode, index, false);
            MainTable.SetFldValue("EmailVerify", x.EmailVerify ? 1 : 0, index, false);
            MainTable.SetFldValue("EmailVCode", x.EmailVCode, index, false);

            MainTable.SetFldValue("WxAccount", x.WxAccount, index, false);
            MainTable.SetFldValue("OrdNum", x.OrdNum, index, false);

            MainTable.SetFldValue("WxUserId", x.WxUserId, index, false);
            MainTable.SetFldValue("DingUserId", x.DingUserId, index, false);
            MainTable.SetFldValue("FsUserId", x.FsUserId, index, false);
            MainTable.SetFldValue("OpenId", x.OpenId, index, false);
            MainTable.SetFldValue("LinkId", x.LinkId, index, false);
            MainTable.SetFldValue("MailAccount", x.MailAccount, index, false);
            MainTable.SetFldValue("MailAccountPwd", x.MailAccountPwd, index, false);
            MainTable.SetFldValue("FpGathered", x.FpGathered ? 1 : 0, index, false);
            // AccessToken is never copied from x; when x holds a non-empty token, the column is
            // written as an empty string, and otherwise it is not set in this method.
            if (!string.IsNullOrEmpty(x.AccessToken))
            {
                MainTable.SetFldValue("AccessToken", "", index, false);
            }

            // A new user starts with LockDate, SmsVCodeTime and LstLoginTime as database nulls,
            // and PwdDate is stamped with the current time rather than taken from x.
            if (isNew)
            {
                MainTable.SetFldValue("LockDate", null, index, false, null, Enum_FldValueState.isNull);
                MainTable.SetFldValue("SmsVCodeTime", null, index, false, null, Enum_FldValueState.isNull);
                MainTable.SetFldValue("LstLoginTime", null, index, false, null, Enum_FldValueState.isNull);

                MainTable.SetFldValueCurrentTime("PwdDate", index);

            }
            else
            {
                MainTable.SetFldValue("PwdDate", x.PwdDate, index, false);
                // For an existing user, the value 1899-12-30 in each of these three date fields is
                // written as a database null, and any other date is stored as is. EmailVCodeTime
                // is not written by this method.
                if (x.LstLoginTime == new DateTime(1899, 12, 30))
                {
                    MainTable.SetFldValue("LstLoginTime", null, index, false, null, Enum_FldValueState.isNull);
                }
                else
                {
                    MainTable.SetFldValue("LstLoginTime", x.LstLoginTime, index, false);
                }

                if (x.SmsVCodeTime == new DateTime(1899, 12, 30))
                {
                    MainTable.SetFldValue("SmsVCodeTime", null, index, false, null, Enum_FldValueState.isNull);
                }
                else
                {
                    MainTable.SetFldValue("SmsVCodeTime", x.SmsVCodeTime, index, false);
                }

                if (x.LockDate == new DateTime(1899, 12, 30))
                {
                    MainTable.SetFldValue("LockDate", null, index, false, null, Enum_FldValueState.isNull);
                }
                else
                {
                    MainTable.SetFldValue("LockDate", x.LockDate, index, false);
                }
            }

            if (isNew)
            {
                // Options are seeded from global settings before being written, so this call must
                // stay ahead of _SetBO_Option. It receives the parameter x by ref, so a replaced
                // object is what the lines below use.
                _GetBO_InitOptionWithGlobalSetting(ref x);
            }

            // The non-short-circuit | evaluates both operands but gives the same result as ||:
            // options are written for new users or when withOption is set.
            if (isNew | withOption)
            {
                _SetBO_Option(x.Options, x.Id, index);
            }

            //设置好ES_UserMgr
            BOTable oSubTable = SubTable("ES_UserMgr");
            // The ES_UserMgr row always receives UserId, old and new, even when withMgr is false
            // and the manager fields are left alone.
            oSubTable.SetFldValue("UserId", x.Id, x.Id_0, index);

            if (withMgr)
            {
                oSubTable.SetFldValue("MgrType", x.UserMgr.MgrType, index, false);
                oSubTable.SetFldValue("RoleId", x.UserMgr.RoleId, index, false);
                oSubTable.SetFldValue("DeptId", x.UserMgr.DeptId, index, false);
                oSubTable.SetFldValue("MgrId", x.UserMgr.MgrId, index, false);
            }

            oSubTable = SubTable("ES_ImUser");
            // The messaging row is keyed by the login-based id, with the old form s2 passed as its
            // loaded value so a login change carries over. It shares the user's stored password
            // and type.
            oSubTable.SetFldValue("ImId", s1, s2, index);
            oSubTable.SetFldValue("ESUserId", x.Id, x.Id_0, index);
            oSubTable.SetFldValue("Pwd", x.PwdInDB, index, false);
            oSubTable.SetFldValue("PwdType", x.PwdType, index, false);
            // AppId is passed as both the current and the loaded value, taken from the
            // connection's login info.
            oSubTable.SetFldValue("AppId", m_oConnState.loginInfo.appId, m_oConnState.loginInfo.appId, index);

            if (withRegInfo)
            {
                oSubTable = SubTable("ES_UserRegInfo");
                oSubTable.SetFldValue("UserId", x.Id, x.Id_0, index);
                oSubTable.SetFldValue("RegState", x.RegState, index, false);
                oSubTable.SetFldValue("IsOuter", x.IsOuter ? 1 : 0, index, false);
                // RegTime is given the text that dbFuncSpec returns for the system date-time
                // function, flagged plainText instead of as a plain value.
                oSubTable.SetFldValue("RegTime", this.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), index, false, null, Enum_FldValueState.plainText);
                oSubTable.SetFldValue("UserName", x.Name, index, false);
                oSubTable.SetFldValue("UserLogin", x.Login, index, false);
                oSubTable.SetFldValue("UserPwd", x.PwdInDB, index, false);
                oSubTable.SetFldValue("PwdType", x.PwdType, index, false);
                oSubTable.SetFldValue("P2", x.PwdMd5SM4, index, false);
                oSubTable.SetFldValue("DeptName", x.DeptName, index, false);
                oSubTable.SetFldValue("MobilePhone", x.MobilePhone, index, false);
                oSubTable.SetFldValue("Email", x.Email, index, false);
                oSubTable.SetFldValue("UserDesc", x.UserDesc, index, false);
            }


            // Roles are written last, after the main row and all subtables for this user have been
            // set.
            _SetBO_UserRole(x);

        }

        #endregion 方法
    }
