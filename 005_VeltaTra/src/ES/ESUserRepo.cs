/*
 * Defines the schema of the user business object by overriding Init_: ES_User, with ES_v_User as
 * its second name, becomes the main table, the user columns are added, and UserLogin and UserName
 * are marked as alternate keys. A long run of sub-tables follows. Each block runs AddSubTable,
 * then its AddFldInSub calls, then, for most, an AddFk or AddRestrictFk that ties it to the main
 * table, usually through UserId. Every AddFldInSub call names a table already passed to
 * AddSubTable earlier in this method, so a new field belongs after its table's AddSubTable call. A
 * few AddFk calls (ES_NfsAuth, ES_DMMANAGE, ES_DMAUTH, ES_Acl, ES_UserAddProp) name tables that
 * get no AddSubTable or fields here. The method keeps no locals; all of its setup goes through
 * these calls and the MainTable member.
 */
using System;
using CLDBCommon;

    public partial class ESUserRepo : BOSet
    {
        /// <summary>
        /// A single straight-line sequence with no branches, loops or returns, so every call runs
        /// each time and in the written order. Table and column names are plain string literals, so
        /// a misspelt name still compiles. The same literal has to be repeated exactly across the
        /// AddSubTable, AddFldInSub and AddFk calls for one table.
        /// </summary>
        protected override void Init_()
        {
            // Only the first two arguments carry values, ES_User and ES_v_User; the other four are
            // empty strings. Sub-tables pass a second name the same way, as the second argument of
            // AddSubTable, but only ES_UserOption and ES_NewRepBar fill it in.
            SetMainTable("ES_User", "ES_v_User", "", "", "", "");
            // UserId is the only main field given true in the sixth position. The same flag is set
            // on UserId in ES_UserOption, ES_UserMgr, ES_UserRegInfo and several other sub-tables.
            // Nearly every AddFk below passes UserId as its second argument; ES_DMMANAGE and
            // ES_DMAUTH pair it with a column spelled USER_ID.
            AddFldInMain("UserId", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none,
                    false, "", "", 0);
            // ES_v_UserRs does not carry this integer; it has only UTypeDesc, a String shown under
            // the same ES_User_UType display name.
            AddFldInMain("UType", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_User_UType), "", 0);
            AddFldInMain("BuiltIn", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_User_BuiltIn), "", 0); //内建, 不能删除，若是内建管理员，则该管理员不能被任何人修改
            // DeptId is the column the ES_v_DeptOrg sub-table links on, since its AddFk passes
            // DeptId twice. Most other sub-tables link on UserId instead.
            AddFldInMain("DeptId", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // DeptNo, DeptName, DeptFullName and Path get width 0 and true in the eighth position.
            // Elsewhere in the main table that eighth-position true appears only on FpEnabled,
            // FpTemplate1, FpTemplate2 and SleepMn. Among sub-table fields it appears only on RtNo
            // and RtName of ES_NewRepBar.
            AddFldInMain("DeptNo", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("DeptName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_DeptName), "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("DeptFullName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("Path", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            // FirstName and LastName use width 50. ES_UserRegInfoHis declares both names at 50 as
            // well, while ES_UserRegInfo declares neither.
            AddFldInMain("FirstName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("LastName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            // UserName uses the twelve-argument form ending in true, and UserLogin below uses the
            // same form ending in false. Apart from the display name, the width (300 here, 50 for
            // UserLogin) and that final flag, the two calls pass identical arguments. Both names
            // later become alternate keys through MainTable.AddAk.
            AddFldInMain("UserName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_UserName), "", 300, false,
                CESEnum_SysId.none, false, "", "", 0, true);
            // DispName matches UserName at width 300. ES_v_UserRs exposes a DispName column under
            // the same ES_User_DispName display name.
            AddFldInMain("DispName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_DispName), "", 300);
            AddFldInMain("UserLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_UserLogin), "", 50, false,
                CESEnum_SysId.none, false, "", "", 0, false);
            // UserPwd is 200 wide here, while ES_UserRegInfo and ES_UserRegInfoHis declare their
            // UserPwd as 4 * CLDBConst.CNamingNameColWidth. The two widths agree only when that
            // constant is 50 (4 * 50 = 200). The registration and password-history tables each
            // store a PwdType next to their password column, as the main table does further down.
            AddFldInMain("UserPwd", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            // MobilePhone is 200 and Email 50 here, whereas the registration tables use 4 *
            // CNamingNameColWidth and CNamingNameColWidth. With the constant at 50 both pairs line
            // up (200 and 50); with any other value they differ.
            AddFldInMain("MobilePhone", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_MobilePhone), "", 200);
            AddFldInMain("Email", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_Email), "", 50);
            AddFldInMain("PwdDate", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // ES_v_UserRs does not repeat this integer; it has AccStateDesc, a String under the
            // same ES_User_AccState display name.
            AddFldInMain("AccState", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_User_AccState), "", 0); //账户状态, 0-正常, 1-禁用, 2-未激活, 3-已冻结, 4-已删除
            // RegState is also declared in ES_UserRegInfo, ES_UserRegInfoHis and ES_v_UserRs, so
            // the same name exists on the user row and in each registration table.
            AddFldInMain("RegState", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0); //注册状态,普通用户才有注册审核用 (CESEnum_UserRegState: 0 none, 1 waiting for the audit, 2 passed, 3 rejected)
            AddFldInMain("LockDate", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInMain("Domain", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            AddFldInMain("LdDn", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                256);
            AddFldInMain("IpList", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            // MacList matches IpList at width 500, but it gets an empty display name and an
            // explicit false in the eighth position.
            AddFldInMain("MacList", ESDataTypes.String, "", "", 500, false, CESEnum_SysId.none, false);
            AddFldInMain("SynLogin", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // ExitOnNewLogin uses the two-argument form, with no display name or width.
            // ES_v_UserRs declares a column of the same name as String, and does the same for
            // SmsVerify and EmailVerify, which are Integer here. The same name therefore has a
            // different type depending on which table a value comes from.
            AddFldInMain("ExitOnNewLogin", ESDataTypes.Integer);
            // IsOuter is also declared in ES_UserRegInfo and ES_UserRegInfoHis, where it sits near
            // Company, Address, Zipcode and Telephone.
            AddFldInMain("IsOuter", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // OCompany, OAddress, OZipcode and OTelephone use 256, 256, 20 and
            // CNamingNameColWidth. These are the same widths the registration tables give Company,
            // Address, Zipcode and Telephone.
            AddFldInMain("OCompany", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            AddFldInMain("OAddress", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            AddFldInMain("OZipcode", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInMain("OTelephone", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", CLDBConst.CNamingNameColWidth);
            AddFldInMain("PwdNoChange", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInMain("UseOtpAuth", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0); //是否启用口令动态码验证
            AddFldInMain("OtpTokenId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);  //token的序列号
            AddFldInMain("NoAgent", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // ImId has width CNamingNameColWidth, the same as the ImId field of ES_ImUser. That
            // sub-table's AddFk joins on ImId rather than UserId, so this column is what ties a
            // user to its ES_ImUser row.
            AddFldInMain("ImId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", CLDBConst.CNamingNameColWidth);
            AddFldInMain("ImSignature", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4 * CLDBConst.CNamingNameColWidth);
            // AddPwd is 200 wide like UserPwd. AddPwdType further down is its Integer companion,
            // just as PwdType accompanies UserPwd.
            AddFldInMain("AddPwd", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            // At 2000, RoleNames is the largest literal width in the main table. ES_v_UserRs also
            // has RoleNames under the same ES_User_RoleNames display name.
            AddFldInMain("RoleNames", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_RoleNames), "", 2000);
            AddFldInMain("LoginCheckType", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 10);
            // FpEnabled carries the eighth-position true shared with the department fields, while
            // FpGathered on the next line does not.
            AddFldInMain("FpEnabled", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_User_FpEnabled), "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("FpGathered", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_User_FpGathered), "", 0);
            // SmsVerify and EmailVerify each come with a 50-wide code field and a DateTime time
            // field: SmsVCode and SmsVCodeTime, EmailVCode and EmailVCodeTime. The three fields
            // for each channel are declared together.
            AddFldInMain("SmsVerify", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_User_SmsVerify), "", 0);
            AddFldInMain("SmsVCode", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("SmsVCodeTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInMain("EmailVerify", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_User_EmailVerify), "", 0);
            AddFldInMain("EmailVCode", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("EmailVCodeTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // WxAccount is 2 * CNamingNameColWidth here and a literal 100 in ES_UserRegInfoHis.
            // The two agree only when the constant is 50 (2 * 50 = 100).
            AddFldInMain("WxAccount", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_WxAccount), "", 2 * CLDBConst.CNamingNameColWidth);
            AddFldInMain("LstLoginTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);//上次登录时间
            // OrdNum uses the two-argument form. ES_v_UserRs declares an OrdNum of its own.
            AddFldInMain("OrdNum", ESDataTypes.Integer); 
            // WxUserId, DingUserId and FsUserId share width 30, while OpenId below is 50.
            AddFldInMain("WxUserId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 30);
            AddFldInMain("DingUserId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 30);
            AddFldInMain("FsUserId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 30);
            AddFldInMain("OpenId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            // UpdTime is also declared in ES_UserOption, ES_UserMgr, ES_ImUser, ES_UserBanner,
            // ES_UserPwdHis and ES_UserRole, so the name alone does not say which table a value
            // belongs to.
            AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // FpTemplate1 and FpTemplate2 use the longest, fifteen-argument form with width 0 and
            // true in the eighth, thirteenth and fifteenth positions. ES_UserOption declares
            // fields with the same two names at width 1000, so each name exists in both the main
            // table and that sub-table.
            AddFldInMain("FpTemplate1", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false,
                true, "", true);
            AddFldInMain("FpTemplate2", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false,
                true, "", true);
            AddFldInMain("SleepMn", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, true);
            // MailAccount and MailAccountPwd both take CNamingNameColWidth and an empty display
            // name.
            AddFldInMain("MailAccount", ESDataTypes.String, "", "", CLDBConst.CNamingNameColWidth);
            AddFldInMain("MailAccountPwd", ESDataTypes.String, "", "", CLDBConst.CNamingNameColWidth);
            AddFldInMain("AccessToken", ESDataTypes.String, "", "", 1024);
            // LinkId has no display name here. ES_v_UserRs carries both the raw LinkId and
            // LinkIdDesc, the latter shown under Enum_DispName.ES_User_LinkId.
            AddFldInMain("LinkId", ESDataTypes.Integer, "", "", 0);
            AddFldInMain("AddPwdType", ESDataTypes.Integer, "", "", 0);
            AddFldInMain("PwdType", ESDataTypes.Integer, "", "", 0);
            // P2 is a String with width 0 and comes right after PwdType. ES_UserRegInfo and
            // ES_UserRegInfoHis also declare P2 immediately after their PwdType.
            AddFldInMain("P2", ESDataTypes.String, "", "", 0);
            // Both alternate keys are added only after every main field is declared, so UserLogin
            // and UserName already exist when MainTable.AddAk names them; UserLogin is added
            // first.
            MainTable.AddAk("UserLogin");
            MainTable.AddAk("UserName");
            // The sub-tables differ mainly in three arguments. ES_UserOption and ES_UserMgr pass
            // Enum_SaveAction.add, ES_ImUser passes add_upd, and every other sub-table passes
            // none. The relation is One2One for ES_UserOption, ES_UserMgr, ES_ImUser and
            // ES_UserRegInfo, None for ES_UserRegInfoHis, and One2Many for the rest.
            AddSubTable("ES_UserOption", "ES_v_UserOption", "", "", false, Enum_SaveAction.add, Enum_RelaType.One2One);
            // Every ES_UserOption field from here through ShowSubDirFile uses the eleven-argument
            // form ending in true; UserId alone also has true in the sixth position, like the main
            // UserId.
            AddFldInSub("ES_UserOption", "UserId", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "DftRtId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "DftWin", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "MoveDirect", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "UseDateObj", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "UseTreeObj", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "UsePicObj", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "TimeOnWork", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "TimeOnReport", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            // ShowField is 2000 wide, the same as RoleNames in the main table.
            AddFldInSub("ES_UserOption", "ShowField", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "QryAutoFill", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "WaQuicken", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "ShowDoneWi", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            // WiDateUnit and WiDateNum are declared as a pair of integers, as are MultiPage and
            // PageSize below.
            AddFldInSub("ES_UserOption", "WiDateUnit", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "WiDateNum", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "MultiPage", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "PageSize", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            // DftBanner is a single integer option, while ES_UserBanner further down holds rows of
            // UserId and BannerId.
            AddFldInSub("ES_UserOption", "DftBanner", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "DisplayHomePage", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "DisplayTitleBar", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            // The Primary and Assistant groups are parallel: each has a title of 2 *
            // CNamingNameColWidth, an Integer content type and an Integer content field, in the
            // same order.
            AddFldInSub("ES_UserOption", "PrimaryTitle", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2 * CLDBConst.CNamingNameColWidth, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "PrimaryContentType", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "PrimaryContent", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "DisplayAssistant", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "AssistantTitle", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2 * CLDBConst.CNamingNameColWidth, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "AssistantContentType", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "AssistantContent", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            // GridLayout is a String with width 0, whereas GridStyle near the end of this block
            // has width 500.
            AddFldInSub("ES_UserOption", "GridLayout", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
                CESEnum_SysId.none, false, "", true);
            // These FpTemplate1 and FpTemplate2 fields are 1000 wide, unlike the width-0
            // main-table fields of the same names.
            AddFldInSub("ES_UserOption", "FpTemplate1", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "FpTemplate2", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false,
                CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "TodoOrderBy", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "TodoOrd", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, 
                false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "DataOption", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, 
                false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserOption", "ShowSubDirFile", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, 
                false, CESEnum_SysId.none, false, "", true);
            // From here to the end of ES_UserOption, fields use the short form with only a name
            // and type, apart from GridStyle, which adds empty strings and a width.
            AddFldInSub("ES_UserOption", "ShowRecentUse", ESDataTypes.Integer);
            AddFldInSub("ES_UserOption", "RecentUseNum", ESDataTypes.Integer);
            AddFldInSub("ES_UserOption", "ShowTodo", ESDataTypes.Integer);
            AddFldInSub("ES_UserOption", "ShowDoing", ESDataTypes.Integer);
            AddFldInSub("ES_UserOption", "ShowOffLineFillIn", ESDataTypes.Integer);
            AddFldInSub("ES_UserOption", "ShowQuickFillInWeb", ESDataTypes.Integer);
            AddFldInSub("ES_UserOption", "MbFirstPage", ESDataTypes.Integer);
            AddFldInSub("ES_UserOption", "UpdTime", ESDataTypes.DateTime);
            // NoticeByMail, NoticeBySm and NoticeByIm are three parallel Integer options.
            AddFldInSub("ES_UserOption", "NoticeByMail", ESDataTypes.Integer);
            AddFldInSub("ES_UserOption", "NoticeBySm", ESDataTypes.Integer);
            AddFldInSub("ES_UserOption", "NoticeByIm", ESDataTypes.Integer);
            AddFldInSub("ES_UserOption", "GridStyle", ESDataTypes.String, "", "", 500);
            AddFldInSub("ES_UserOption", "CloseBookAutoRefresh", ESDataTypes.Integer);
            // The two Enum_DelAction arguments follow a fixed pattern in this method. Every AddFk
            // on a table whose name starts with ES_v_ passes none, none. Every other AddFk passes
            // cascade first, and only the ES_ImUser link passes cascade in both positions.
            AddFk("ES_UserOption", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);

            //用户管理员只限TM专用
            AddSubTable("ES_UserMgr", "", GetDisplayName(Enum_DispName.ES_UserMgr), "", false, Enum_SaveAction.add, Enum_RelaType.One2One);
            // ES_UserMgr is given no second name, but it is the only sub-table with a display
            // name, ES_UserMgr, as its third argument.
            AddFldInSub("ES_UserMgr", "UserId", ESDataTypes.Integer, "", "", 0, true);
            AddFldInSub("ES_UserMgr", "MgrType", ESDataTypes.Integer); //管理员类型, 0-用户管理员(管理员角色),1-帐户管理员
            AddFldInSub("ES_UserMgr", "RoleId", ESDataTypes.Integer); //MgrType为0时，才有该字段值
            AddFldInSub("ES_UserMgr", "DeptId", ESDataTypes.Integer); //所管辖的部门Id，0表示不限部门。暂不用
            AddFldInSub("ES_UserMgr", "MgrId", ESDataTypes.Integer); //管理员的管理员Id，0表示是自己作的，否则根本所有管理员之间的人际关系设置
            AddFldInSub("ES_UserMgr", "UpdTime", ESDataTypes.DateTime);
            AddFk("ES_UserMgr", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
            // Besides the cascade on UserId above, the main UserId is also tied to
            // ES_UserMgr.MgrId through AddRestrictFk, keyed by the int value of
            // RefRestrictType.ESUserMgrOfMgrId. A user can therefore be referenced from ES_UserMgr
            // either as the row's UserId or as its MgrId.
            AddRestrictFk("ES_UserMgr", (int)RefRestrictType.ESUserMgrOfMgrId, "UserId", "MgrId");

            //Im信息
            AddSubTable("ES_ImUser", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "ESSystem", ""); 
            // ImId is the first field here and the only one flagged true in the sixth position,
            // which matches the AddFk below joining on ImId.
            AddFldInSub("ES_ImUser", "ImId", ESDataTypes.String, "", "", CLDBConst.CNamingNameColWidth, true);
            AddFldInSub("ES_ImUser", "AppId", ESDataTypes.Integer);
            AddFldInSub("ES_ImUser", "Pwd", ESDataTypes.String);
            AddFldInSub("ES_ImUser", "PwdType", ESDataTypes.Integer);
            // ESUserId is a plain Integer field; no AddFk in this method joins it to the main
            // UserId.
            AddFldInSub("ES_ImUser", "ESUserId", ESDataTypes.Integer);
            AddFldInSub("ES_ImUser", "UpdTime", ESDataTypes.DateTime);
            // This is the only AddFk that joins on ImId and the only one with cascade in both
            // Enum_DelAction positions.
            AddFk("ES_ImUser", "ImId", "ImId", Enum_DelAction.cascade, Enum_DelAction.cascade);

            // ES_UserRegInfo repeats many main-table fields under the same names, among them
            // UserName, UserLogin, UserPwd, PwdType, P2, MobilePhone, Email, IsOuter and RegState.
            // Its widths are derived from CNamingNameColWidth rather than the main table's
            // literals.
            AddSubTable("ES_UserRegInfo", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2One);
            AddFldInSub("ES_UserRegInfo", "UserId", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
             AddFldInSub("ES_UserRegInfo", "IsOuter", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
             AddFldInSub("ES_UserRegInfo", "RegTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
             AddFldInSub("ES_UserRegInfo", "UserName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfo", "UserLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfo", "UserPwd", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4 * CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfo", "PwdType", ESDataTypes.Integer);
             AddFldInSub("ES_UserRegInfo", "P2", ESDataTypes.String);
             AddFldInSub("ES_UserRegInfo", "DeptName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfo", "MobilePhone", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                4 * CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfo", "Email", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfo", "Company", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                256);
             AddFldInSub("ES_UserRegInfo", "Address", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                256);
             AddFldInSub("ES_UserRegInfo", "Zipcode", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
             AddFldInSub("ES_UserRegInfo", "Telephone", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", CLDBConst.CNamingNameColWidth);
             // UserDesc has its own display name, ES_UserRegInfo_UserDesc. ES_v_UserRs shows a
             // UserDesc column under that same display name.
             AddFldInSub("ES_UserRegInfo", "UserDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_UserRegInfo_UserDesc), "", 1000);
             AddFldInSub("ES_UserRegInfo", "RegState", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
             // Approver, DealTime and NoPassReason each have their own display name, and
             // ES_v_UserRs reuses all three for columns of the same names.
             AddFldInSub("ES_UserRegInfo", "Approver", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_UserRegInfo_Approver), "", CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfo", "DealTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_UserRegInfo_DealTime), "", 0);
             AddFldInSub("ES_UserRegInfo", "NoPassReason", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_UserRegInfo_NoPassReason), "", 1000);
             // The registration row is linked on UserId with cascade first, like the other
             // non-ES_v_ sub-tables.
             AddFk("ES_UserRegInfo", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);

             // ES_UserRegInfoHis declares every ES_UserRegInfo field with the same types and
             // widths, plus FirstName, LastName and WxAccount at the end. It uses
             // Enum_RelaType.None, and no AddFk or AddRestrictFk follows for it.
             AddSubTable("ES_UserRegInfoHis", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.None);
             AddFldInSub("ES_UserRegInfoHis", "UserId", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
             AddFldInSub("ES_UserRegInfoHis", "IsOuter", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
             AddFldInSub("ES_UserRegInfoHis", "RegTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
             AddFldInSub("ES_UserRegInfoHis", "UserName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfoHis", "UserLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfoHis", "UserPwd", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4 * CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfoHis", "PwdType", ESDataTypes.Integer);
             AddFldInSub("ES_UserRegInfoHis", "P2", ESDataTypes.String);
             AddFldInSub("ES_UserRegInfoHis", "DeptName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfoHis", "MobilePhone", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                4 * CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfoHis", "Email", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfoHis", "Company", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                256);
             AddFldInSub("ES_UserRegInfoHis", "Address", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                256);
             AddFldInSub("ES_UserRegInfoHis", "Zipcode", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
             AddFldInSub("ES_UserRegInfoHis", "Telephone", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfoHis", "UserDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_UserRegInfo_UserDesc), "", 1000);
             AddFldInSub("ES_UserRegInfoHis", "RegState", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
             AddFldInSub("ES_UserRegInfoHis", "Approver", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_UserRegInfo_Approver), "", CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_UserRegInfoHis", "DealTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_UserRegInfo_DealTime), "", 0);
             AddFldInSub("ES_UserRegInfoHis", "NoPassReason", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_UserRegInfo_NoPassReason), "", 1000);
             AddFldInSub("ES_UserRegInfoHis", "FirstName", ESDataTypes.String, "", "", 50);
             AddFldInSub("ES_UserRegInfoHis", "LastName", ESDataTypes.String, "", "", 50);
             AddFldInSub("ES_UserRegInfoHis", "WxAccount", ESDataTypes.String, "", "", 100);

            // ES_v_DeptOrg is the only sub-table passed true as the fifth AddSubTable argument. It
            // links through DeptId, not UserId.
            AddSubTable("ES_v_DeptOrg", "", "", "", true, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_v_DeptOrg", "DeptId", ESDataTypes.Integer);
            AddFldInSub("ES_v_DeptOrg", "OrgId", ESDataTypes.Integer);
            AddFldInSub("ES_v_DeptOrg", "OrgNo", ESDataTypes.String);
            AddFldInSub("ES_v_DeptOrg", "OrgName", ESDataTypes.String);
            AddFldInSub("ES_v_DeptOrg", "OrgFullName", ESDataTypes.String);
            AddFldInSub("ES_v_DeptOrg", "OrgPath", ESDataTypes.String);
            AddFk("ES_v_DeptOrg", "DeptId", "DeptId", Enum_DelAction.none, Enum_DelAction.none);

            // Apart from UserId, every ES_v_UserSysRole field is an Integer named Is followed by a
            // role, from IsAdmin to IsAIUser, fourteen in all.
            AddSubTable("ES_v_UserSysRole", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_v_UserSysRole", "UserId", ESDataTypes.Integer);
            AddFldInSub("ES_v_UserSysRole", "IsAdmin", ESDataTypes.Integer);
            AddFldInSub("ES_v_UserSysRole", "IsDesigner", ESDataTypes.Integer);
            AddFldInSub("ES_v_UserSysRole", "IsDeptAdmin", ESDataTypes.Integer);
            AddFldInSub("ES_v_UserSysRole", "IsDBAdmin", ESDataTypes.Integer);
            AddFldInSub("ES_v_UserSysRole", "IsAuthAdmin", ESDataTypes.Integer);
            AddFldInSub("ES_v_UserSysRole", "IsProcAdmin", ESDataTypes.Integer);
            AddFldInSub("ES_v_UserSysRole", "IsNoticeAdmin", ESDataTypes.Integer);
            AddFldInSub("ES_v_UserSysRole", "IsDocAdmin", ESDataTypes.Integer);
            AddFldInSub("ES_v_UserSysRole", "IsDocUser", ESDataTypes.Integer);
            AddFldInSub("ES_v_UserSysRole", "IsOwner", ESDataTypes.Integer);
            AddFldInSub("ES_v_UserSysRole", "IsLogAdmin", ESDataTypes.Integer);
            AddFldInSub("ES_v_UserSysRole", "IsNFSAdmin", ESDataTypes.Integer);
            AddFldInSub("ES_v_UserSysRole", "IsDeptNFSAdmin", ESDataTypes.Integer);
            AddFldInSub("ES_v_UserSysRole", "IsAIUser", ESDataTypes.Integer);
            AddFk("ES_v_UserSysRole", "UserId", "UserId", Enum_DelAction.none, Enum_DelAction.none);

            // ES_v_RecentOpenTmp and ES_v_RecentNewCase share UserId, RtId, RtName and RecNo; only
            // the latter adds WebFillable.
            AddSubTable("ES_v_RecentOpenTmp", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_v_RecentOpenTmp", "UserId", ESDataTypes.Integer);
            AddFldInSub("ES_v_RecentOpenTmp", "RtId", ESDataTypes.String);
            AddFldInSub("ES_v_RecentOpenTmp", "RtName", ESDataTypes.String);
            AddFldInSub("ES_v_RecentOpenTmp", "RecNo", ESDataTypes.Integer);
            AddFk("ES_v_RecentOpenTmp", "UserId", "UserId", Enum_DelAction.none, Enum_DelAction.none);

            AddSubTable("ES_v_RecentNewCase", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_v_RecentNewCase", "UserId", ESDataTypes.Integer);
            AddFldInSub("ES_v_RecentNewCase", "RtId", ESDataTypes.String);
            AddFldInSub("ES_v_RecentNewCase", "RtName", ESDataTypes.String);
            AddFldInSub("ES_v_RecentNewCase", "RecNo", ESDataTypes.Integer);
            AddFldInSub("ES_v_RecentNewCase", "WebFillable", ESDataTypes.Integer);
            AddFk("ES_v_RecentNewCase", "UserId", "UserId", Enum_DelAction.none, Enum_DelAction.none);

            // ES_NewRepBar is the only sub-table besides ES_UserOption given a second name, here
            // ES_v_UserShortcut. UserId and RtId are flagged true in the sixth position, and RtNo
            // and RtName carry true in the eighth.
            AddSubTable("ES_NewRepBar", "ES_v_UserShortcut", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
             AddFldInSub("ES_NewRepBar", "UserId", ESDataTypes.Integer, "", "", 0, true);
             AddFldInSub("ES_NewRepBar", "RtId", ESDataTypes.String, "", "", 0, true);
             AddFldInSub("ES_NewRepBar", "RtNo", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
             AddFldInSub("ES_NewRepBar", "RtName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
             AddFk("ES_NewRepBar", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);

            // UserId and BannerId are both flagged true in the sixth position, so ES_UserBanner is
            // keyed by the pair rather than by UserId alone.
            AddSubTable("ES_UserBanner", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
             AddFldInSub("ES_UserBanner", "UserId", ESDataTypes.Integer, "", "", 0, true);
             AddFldInSub("ES_UserBanner", "BannerId", ESDataTypes.Integer, "", "", 0, true);
             AddFldInSub("ES_UserBanner", "UpdTime", ESDataTypes.DateTime, "", "");
             AddFk("ES_UserBanner", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Both ES_v_DeptAdmin fields pass an explicit false in the sixth position.
            AddSubTable("ES_v_DeptAdmin", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
             AddFldInSub("ES_v_DeptAdmin", "UserId", ESDataTypes.Integer, "", "", 0, false);
             AddFldInSub("ES_v_DeptAdmin", "DeptId", ESDataTypes.Integer, "", "", 0, false);
             AddFk("ES_v_DeptAdmin", "UserId", "UserId", Enum_DelAction.none, Enum_DelAction.none);

            // ES_URecent flags three fields true in the sixth position: UserId, RecType and RecNo.
            AddSubTable("ES_URecent", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
             AddFldInSub("ES_URecent", "UserId", ESDataTypes.Integer, "", "", 0, true);
             AddFldInSub("ES_URecent", "RecType", ESDataTypes.String, "", "", 50, true);
             AddFldInSub("ES_URecent", "RecNo", ESDataTypes.Integer, "", "", 0, true);
             AddFldInSub("ES_URecent", "Pk1", ESDataTypes.String, "", "", 50);
             AddFldInSub("ES_URecent", "RecTime", ESDataTypes.DateTime, "", "", 0);
             AddFk("ES_URecent", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);

            // The field names contactId, alias and grpName are lowercase literals and must be
            // written exactly so wherever they are referenced.
            AddSubTable("ES_ImUserContact", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many); 
             AddFldInSub("ES_ImUserContact", "UserId", ESDataTypes.Integer, "", "", 0, true);
             AddFldInSub("ES_ImUserContact", "contactId", ESDataTypes.Integer, "", "", 0, true);
             AddFldInSub("ES_ImUserContact", "alias", ESDataTypes.String, "", "", CLDBConst.CNamingNameColWidth);
             AddFldInSub("ES_ImUserContact", "grpName", ESDataTypes.String, "", "", CLDBConst.CNamingNameColWidth);
             AddFk("ES_ImUserContact", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none); 

            // ES_ImContactGrp flags UserId and grpName true, and grpName also appears in
            // ES_ImUserContact at the same width.
            AddSubTable("ES_ImContactGrp", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many); 
             AddFldInSub("ES_ImContactGrp", "UserId", ESDataTypes.Integer, "", "", 0, true);
             AddFldInSub("ES_ImContactGrp", "grpName", ESDataTypes.String, "", "", CLDBConst.CNamingNameColWidth, true);
             AddFk("ES_ImContactGrp", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none); 
 
            // ES_v_SessionUser gets no AddFk; its only link is AddRestrictFk keyed by
            // RefRestrictType.SystemSessionOfUser1, joining UserId to UserId.
            AddSubTable("ES_v_SessionUser", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
                AddFldInSub("ES_v_SessionUser", "UserId", ESDataTypes.Integer, "", "", 0, false);
                AddRestrictFk("ES_v_SessionUser", (int)RefRestrictType.SystemSessionOfUser1, "UserId", "UserId");

            // ES_v_UserMustChgPwd and ES_v_UserDeptShouldBe declare fields only; neither is
            // followed by an AddFk or AddRestrictFk.
            AddSubTable("ES_v_UserMustChgPwd", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many); 
                AddFldInSub("ES_v_UserMustChgPwd", "UserId", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserMustChgPwd", "UserLogin", ESDataTypes.String);
            AddSubTable("ES_v_UserDeptShouldBe", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
                AddFldInSub("ES_v_UserDeptShouldBe", "UserId", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserDeptShouldBe", "RoleId", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserDeptShouldBe", "RoleName", ESDataTypes.String);
                AddFldInSub("ES_v_UserDeptShouldBe", "UserDeptIdShouldBe", ESDataTypes.Integer);
            // ES_v_UserRole has its own display names for UserName, UserLogin and DeptName
            // (user_name, user_login, userRole_deptName), different from the ES_User_ ones used in
            // ES_v_UserRs.
            AddSubTable("ES_v_UserRole", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
                AddFldInSub("ES_v_UserRole", "RoleId", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserRole", "RoleName", ESDataTypes.String);
                AddFldInSub("ES_v_UserRole", "UserId", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserRole", "UserName", ESDataTypes.String, GetDisplayName(Enum_DispName.user_name));
                AddFldInSub("ES_v_UserRole", "UserLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.user_login));
                AddFldInSub("ES_v_UserRole", "DeptScope", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserRole", "DeptId", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserRole", "DeptName", ESDataTypes.String, GetDisplayName(Enum_DispName.userRole_deptName));
                AddFldInSub("ES_v_UserRole", "UserDeptId", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserRole", "RoleBuiltIn", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserRole", "DeptNo", ESDataTypes.String);
                AddFldInSub("ES_v_UserRole", "DeptFullName", ESDataTypes.String);
                AddFk("ES_v_UserRole", "UserId", "UserId", Enum_DelAction.none, Enum_DelAction.none);
            // ES_v_UserRs has no AddFk. Many of its fields pair a raw value with a String Desc
            // column under the same display name, as FpEnabled does with FpEnabledDesc and
            // FpGathered with FpGatheredDesc. NotSynLogin sits under
            // Enum_DispName.ES_User_NotSynLogin, while the main table stores SynLogin.
            AddSubTable("ES_v_UserRs", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
                AddFldInSub("ES_v_UserRs", "UserId", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserRs", "UserName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_UserName));
                AddFldInSub("ES_v_UserRs", "UserLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_UserLogin));
                AddFldInSub("ES_v_UserRs", "DeptId", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserRs", "DeptName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_DeptName));
                AddFldInSub("ES_v_UserRs", "Path", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
                AddFldInSub("ES_v_UserRs", "RoleNames", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_RoleNames));
                AddFldInSub("ES_v_UserRs", "MobilePhone", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_MobilePhone));
                AddFldInSub("ES_v_UserRs", "Email", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_Email));
                AddFldInSub("ES_v_UserRs", "BuiltInDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_BuiltIn));
                AddFldInSub("ES_v_UserRs", "AccStateDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_AccState));
                AddFldInSub("ES_v_UserRs", "FpEnabledDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_FpEnabled));
                AddFldInSub("ES_v_UserRs", "FpGatheredDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_FpGathered));
                AddFldInSub("ES_v_UserRs", "FpEnabled", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserRs", "FpGathered", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserRs", "RegState", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserRs", "OrdNum", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserRs", "WxAccount", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_WxAccount));
                AddFldInSub("ES_v_UserRs", "UserDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_UserRegInfo_UserDesc));
                AddFldInSub("ES_v_UserRs", "NoPassReason", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_UserRegInfo_NoPassReason));
                AddFldInSub("ES_v_UserRs", "UTypeDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_UType));
                AddFldInSub("ES_v_UserRs", "LinkIdDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_LinkId));
                AddFldInSub("ES_v_UserRs", "Approver", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_UserRegInfo_Approver));
                AddFldInSub("ES_v_UserRs", "DealTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_UserRegInfo_DealTime));
                AddFldInSub("ES_v_UserRs", "DispName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_DispName));
                AddFldInSub("ES_v_UserRs", "LinkId", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserRs", "DeptFullName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_DeptFullName));
                AddFldInSub("ES_v_UserRs", "NotSynLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_NotSynLogin));
                AddFldInSub("ES_v_UserRs", "ExitOnNewLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_ExitOnNewLogin));
                AddFldInSub("ES_v_UserRs", "SmsVerify", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_SmsVerify));
                AddFldInSub("ES_v_UserRs", "EmailVerify", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_EmailVerify));
            // ES_v_UserMgr carries only UserId and MgrId, the same two columns ES_UserMgr uses for
            // its cascade and restrict links.
            AddSubTable("ES_v_UserMgr", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
                AddFldInSub("ES_v_UserMgr", "UserId", ESDataTypes.Integer);
                AddFldInSub("ES_v_UserMgr", "MgrId", ESDataTypes.Integer);
                AddFk("ES_v_UserMgr", "UserId", "UserId", Enum_DelAction.none, Enum_DelAction.none);
            // Every field of ES_v_BoAclUser_0 is Integer except ObjName, and it links on UserId
            // with none, none like the other ES_v_ tables.
            AddSubTable("ES_v_BoAclUser_0", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
                AddFldInSub("ES_v_BoAclUser_0", "C", ESDataTypes.Integer);
                AddFldInSub("ES_v_BoAclUser_0", "U", ESDataTypes.Integer);
                AddFldInSub("ES_v_BoAclUser_0", "D", ESDataTypes.Integer);
                AddFldInSub("ES_v_BoAclUser_0", "R", ESDataTypes.Integer);
                AddFldInSub("ES_v_BoAclUser_0", "Prt", ESDataTypes.Integer);
                AddFldInSub("ES_v_BoAclUser_0", "SaveLocal", ESDataTypes.Integer);
                AddFldInSub("ES_v_BoAclUser_0", "Export", ESDataTypes.Integer);
                AddFldInSub("ES_v_BoAclUser_0", "CreateWord", ESDataTypes.Integer);
                AddFldInSub("ES_v_BoAclUser_0", "Lock", ESDataTypes.Integer);
                AddFldInSub("ES_v_BoAclUser_0", "Unlock", ESDataTypes.Integer);
                AddFldInSub("ES_v_BoAclUser_0", "CanWatchWfProc", ESDataTypes.Integer);
                AddFldInSub("ES_v_BoAclUser_0", "ObjName", ESDataTypes.String);
                AddFldInSub("ES_v_BoAclUser_0", "ObjType", ESDataTypes.Integer);
                AddFldInSub("ES_v_BoAclUser_0", "UserId", ESDataTypes.Integer);
                AddFk("ES_v_BoAclUser_0", "UserId", "UserId", Enum_DelAction.none, Enum_DelAction.none);
            // ES_UserPwdHis stores Pwd with PwdType and CreTime per row, and it is linked on
            // UserId with cascade first.
            AddSubTable("ES_UserPwdHis", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
                AddFldInSub("ES_UserPwdHis", "UserId", ESDataTypes.Integer);
                AddFldInSub("ES_UserPwdHis", "CreTime", ESDataTypes.DateTime);
                AddFldInSub("ES_UserPwdHis", "Pwd", ESDataTypes.String);
                AddFldInSub("ES_UserPwdHis", "PwdType", ESDataTypes.Integer);
                AddFldInSub("ES_UserPwdHis", "UpdTime", ESDataTypes.DateTime);
                AddFk("ES_UserPwdHis", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
            // ES_WiTodo holds only WiId and UserId, and it is linked on UserId with cascade first.
            AddSubTable("ES_WiTodo", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
                AddFldInSub("ES_WiTodo", "WiId", ESDataTypes.String);
                AddFldInSub("ES_WiTodo", "UserId", ESDataTypes.Integer);
                AddFk("ES_WiTodo", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
                //DM权限表反向定义
                AddFk("ES_NfsAuth", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
                // ES_DMMANAGE and ES_DMAUTH are the only links whose third argument is USER_ID
                // instead of UserId.
                AddFk("ES_DMMANAGE", "UserId", "USER_ID", Enum_DelAction.cascade, Enum_DelAction.none);
                AddFk("ES_DMAUTH", "UserId", "USER_ID", Enum_DelAction.cascade, Enum_DelAction.none);
                AddFk("ES_Acl", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
            // ES_UserRole flags RoleId and UserId true in the sixth position and stores DeptIds as
            // a String. ES_UserRole_Dept below holds DeptId as an Integer alongside the same
            // UserId, RoleId and DeptScope.
            AddSubTable("ES_UserRole", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
             AddFldInSub("ES_UserRole", "RoleId", ESDataTypes.Integer, "", "", 0, true);
             AddFldInSub("ES_UserRole", "UserId", ESDataTypes.Integer, "", "", 0, true);
             AddFldInSub("ES_UserRole", "DeptScope", ESDataTypes.Integer);
             AddFldInSub("ES_UserRole", "DeptIds", ESDataTypes.String);
             AddFldInSub("ES_UserRole", "UpdTime", ESDataTypes.DateTime);
             AddFk("ES_UserRole", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);

            AddSubTable("ES_UserRole_Dept", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
             AddFldInSub("ES_UserRole_Dept", "UserId", ESDataTypes.Integer);
             AddFldInSub("ES_UserRole_Dept", "RoleId", ESDataTypes.Integer);
             AddFldInSub("ES_UserRole_Dept", "DeptScope", ESDataTypes.Integer);
             AddFldInSub("ES_UserRole_Dept", "DeptId", ESDataTypes.Integer);
             AddFk("ES_UserRole_Dept", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);

            AddFk("ES_UserAddProp", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none); //这里是PK反向定义

            // ES_ImQ is declared with no fields at all; the AddFk on the next line is its only
            // link, cascade first on UserId.
            AddSubTable("ES_ImQ", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");
              AddFk("ES_ImQ", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none); 
                      
        }
    }
