/*
 * Maps the single settings row with Id 1 between the ES_HomeInfo table and an ESHome entity; the
 * table is paired with the ES_v_HomeInfo view and a one-to-one ES_GlobalSafe sub table, and the
 * entity carries a nested ESUiOption. Init_ declares the column schema once from the constructor;
 * _GetBO turns a loaded row into an entity, most int columns becoming booleans, and _SetBO does
 * the reverse after clearing earlier values. GetOne filters on Id 1 and loads the row. Save,
 * SetBatchOption and SaveGlobal each put the entity into m_oPureObj, run SetBO_ to fill the
 * tables, then write inside a transaction. Depending on the method and its flags, they may also
 * push the company name to a root department row or preference columns to ES_UserOption and
 * ES_User. SyncGlobalToApp reconnects to an application database, copies company and accounting
 * fields from a global entity, saves them, then reconnects to ESSystem.
 */
using System;
using System.Linq;
using NPOI.OpenXmlFormats.Dml.Diagram;
using CLDBCommon;
using NPOI.Util;
using IniParser.Model;
using DorveLor;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using Microsoft.VisualBasic;
using System.Web;
using System.Net.NetworkInformation;
using ESCore;
using static System.Collections.Specialized.BitVector32;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace CLESRepo
{
    /// <summary>
    /// ES_HomeInfo的仓储
    /// </summary>
    public class ESHomeRepo : BOSet
    {
        #region 常量与字段

        /// <summary>
        /// Base of this repository's error number range; the save methods log with
        /// GetErrMsg(55601), which is cstErrStart + 1.
        /// </summary>
        const int cstErrStart = 55600;

        enum ErrCode
        {
            Undefined = -1
        }

        #endregion
        #region 构造方法

        /// <summary>
        /// 初始化一些属性        
        /// </summary>
        protected override void Init_()
        {
            // 设置主表
            SetMainTable("ES_HomeInfo", "ES_v_HomeInfo", "", "", "", "");

            // Id is the only main-table field flagged as key (the true in the sixth position).
            // _SetBO always writes 1 and GetOne always filters on 1, so the table is treated as
            // holding one settings row.
            AddFldInMain("Id", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true);
            // UpdTime is never taken from the entity on save; _SetBO stamps it with the current
            // time, so a value set on ESHome.UpdTime is ignored when writing.
            AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // For string columns the fifth argument is the length, here 100; int, DateTime and
            // image columns pass 0.
            AddFldInMain("CompanyName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("Address", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("Zip", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 10, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("Tel", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 40, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("Fax", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("Email", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("WebUrl", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            // Bank and tax fields are plain strings copied both ways without conversion, and
            // SyncGlobalToApp copies them from the global settings into each application database.
            AddFldInMain("BankName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("BankAccount", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("TaxNo", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("JPerson", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            // 会计月份
            AddFldInMain("AcctMonth_Type", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // AcctMonth_Type above holds the integer value of CESEnum_FiscalMonthInYear, cast on
            // read and on write; AcctMonth, AcctDay and AcctTime are copied as raw ints with no
            // range check in this class.
            AddFldInMain("AcctMonth", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("AcctDay", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("AcctTime", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            AddFldInMain("CaseDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // DBName is read into the entity and written back unchanged; SyncGlobalToApp does not
            // copy it, so each application database keeps its own value.
            AddFldInMain("DBName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // DomainUser, RoleGrp and AllowOuter are stored as ints; _GetBO treats only the value
            // 1 as true, so 2 or -1 read back as false.
            AddFldInMain("DomainUser", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("RoleGrp", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("AllowOuter", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            // LDAP
            AddFldInMain("LdEnable", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // LDAP connection settings; LdPort is a plain int and the DN and filter strings are
            // copied verbatim between entity and row.
            AddFldInMain("LdHost", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("LdPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("LdBaseDn", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 255, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("LdBindDn", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 255, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // LdPasswd is the one field that _SetBO writes with the long SetFldValue argument
            // list, so its storage options differ from every other column here.
            AddFldInMain("LdPasswd", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 255, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("LDUidFirst", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("LDLoginNameProp", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("LDFilter", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            // 附件限制
            AddFldInMain("AttLimit", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            // 功能菜单式样
            AddFldInMain("MenuStyle", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // The three Hide* flags follow the same 1 means true, anything else false reading rule
            // as DomainUser.
            AddFldInMain("HideHead", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("HideGridline", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("HideEditbox", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // WorkSectionPromptStyle is the widest declared string column at 4000 and is copied as
            // text with no parsing in this class.
            AddFldInMain("WorkSectionPromptStyle", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // 填单安全方案一些参数
            AddFldInMain("FillCaseOpenPrompt", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // ExecRulePrompt and FillCaseOpenPrompt are read with == 1, so only an exact 1
            // switches them on.
            AddFldInMain("ExecRulePrompt", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // The column is FillSecurity but the entity property is Security; _GetBO and _SetBO
            // translate between the two names.
            AddFldInMain("FillSecurity", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("WfConExec", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            // 标题与登录页面
            AddFldInMain("ShowAppTitle", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // AppTitle and AppWindowCaption are strings; whether the title is custom is kept
            // separately in CustomAppTitle, which maps to ESHome.HasAppTitle.
            AddFldInMain("AppTitle", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("AppWindowCaption", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            // 指纹控件
            AddFldInMain("UseFingerPrint", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            // NFS
            AddFldInMain("UseNfs", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // UseNfs maps to ESHome.NFSEnable; when the login feature level is at most 0 and
            // checkFeature is true, _GetBO forces NFSEnable to false after reading it.
            AddFldInMain("SaveFileInNfs", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("NfsMenuEnable", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            // Verification switches plus their validity periods; the periods are raw ints copied
            // unchanged, with no unit conversion in this class.
            AddFldInMain("SmsVerify", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("SmsValidPeriod", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("EmailVerify", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("EmailValidPeriod", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            // UiOption args
            AddFldInMain("PrimaryTitle", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // PrimaryContentType and AssistantContentType hold CESEnum_UserContentType values as
            // ints; the matching *Content columns are plain ints belonging to ESUiOption, not
            // ESHome.
            AddFldInMain("PrimaryContentType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("PrimaryContent", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("DisplayAssistant", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("AssistantTitle", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("AssistantContentType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("AssistantContent", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            // CustomAppTitle is the column behind ESHome.HasAppTitle; the names differ, so search
            // for both when changing it.
            AddFldInMain("CustomAppTitle", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // Image columns take an extra trailing argument; they are read with GetFldSource and
            // converted to a string rather than with GetFldValue.
            AddFldInMain("AppBackgroundImage", ESDataTypes.Image, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "AppBackgroundImage");

            // DirectSql is ES_GlobalSafe's (the sub table, which _SetBO writes); ES_v_HomeInfo reads it from there.
            AddFldInMain("DirectSql", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            // From here on the fields pass an empty display name; most map onto ESUiOption
            // properties rather than onto ESHome directly.
            AddFldInMain("TodoOrderBy", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("TodoOrd", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("MultiPage", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("PageSize", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("ShowDoneWi", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("WiDateUnit", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("WiDateNum", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("ShowRecentUse", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("RecentUseNum", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("ShowTodo", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("ShowDoing", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("ShowOffLineFillIn", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("MbFirstPage", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("UseDateObj", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("UseTreeObj", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("UsePicObj", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // GridStyle is a 500-character string; Save can also push it alone to every
            // ES_UserOption row when gridStyle2AllUsers is true.
            AddFldInMain("GridStyle", ESDataTypes.String, "", "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("DirLogoImgData", ESDataTypes.Image, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "DirLogoImgData.png");
            AddFldInMain("CloseBookAutoRefresh", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("DftBanner", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // DftRtId is a 20-character string and is one of the two fields SetBatchOption appends
            // to its update list after the main list.
            AddFldInMain("DftRtId", ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            AddFldInMain("EnableUserAutoTask", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("TmpFirst", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("TodoShowTmpClass", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("UseBI", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // BIUrl allows 1500 characters; UseBI above is read with a nonzero test, unlike most
            // flags here.
            AddFldInMain("BIUrl", ESDataTypes.String, "", "", 1500, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            // WebSetting is dropped from the field list in GetOne and Save when byClient is true,
            // so client requests neither read nor overwrite it.
            AddFldInMain("WebSetting", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            AddFldInMain("UseNotice", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            // The two cloud credential columns are copied as plain strings into
            // ESHome.TencentCloudId and ESHome.TencentCloudKey.
            AddFldInMain("TencentCloudSecretId", ESDataTypes.String, "", "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("TencentCloudSecretKey", ESDataTypes.String, "", "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            AddFldInMain("WaterMarkingUseforWeb", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            AddFldInMain("SynLogin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            AddFldInMain("ExitOnNewLogin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            AddFldInMain("ESWebUrl", ESDataTypes.String, "", "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true);

            // UseSmtp through SyncRole pass true in the same position as DirectSql. _GetBO reads
            // all of them, but _SetBO sets none, so this repository never fills them from the
            // entity.
            AddFldInMain("UseSmtp", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            AddFldInMain("UseSms", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            AddFldInMain("UseOtpAuth", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            AddFldInMain("RegUserEnabled", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            AddFldInMain("ResetPwd", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            AddFldInMain("ConsolidatedAccount", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            AddFldInMain("MaintainUser", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            AddFldInMain("SmsLogin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            AddFldInMain("AdminCantViewLog", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            AddFldInMain("AdminCantDelLog", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            AddFldInMain("MultiPwd", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            AddFldInMain("UseSync", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            // SyncRole is read as CESEnum_SyncRole, and UseSync is true for any nonzero value.
            AddFldInMain("SyncRole", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);

            // 从表
            AddSubTable("ES_GlobalSafe", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "");

            // The sub table's Id is its key and is always written as 1, matching the main row for
            // the one-to-one relation.
            AddFldInSub("ES_GlobalSafe", "Id", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true);
            // DirectSql lives here; _SetBO writes the entity's DirectSql only into this sub table,
            // not into the main table.
            AddFldInSub("ES_GlobalSafe", "DirectSql", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);

            // Links ES_GlobalSafe.Id to the main Id, with restrict and none given as the two
            // delete actions.
            AddFk("ES_GlobalSafe", "Id", "Id", Enum_DelAction.restrict, Enum_DelAction.none);
        }

        /// <summary>
        /// 由查询结果创建实体对象，相当于<see cref="ORMapping"/>类的<see cref="ORMapping.GetOne"/>方法.
        /// </summary>
        /// <param name="index">生成哪一行datarow的对象</param>
        /// <returns>实体对象</returns>
        private ESHome _GetBO(int index = 0, bool checkFeature = true)
        {
            // Builds a fresh entity on every call, so callers never share an ESHome instance with
            // the repository's m_oPureObj.
            ESHome gx = new ESHome();

            // Marks the entity as loaded from the database, because it is only built from a row
            // that GetOne has just read.
            gx.ExistsInDB = true;

            // index selects the row of MainTable to read; GetOne always passes 0 since the filter
            // on Id 1 yields at most one row.
            gx.Id = MainTable.GetFldValue<int>("Id", index);
            gx.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
            gx.CompanyName = MainTable.GetFldValue<string>("CompanyName", index);
            gx.Address = MainTable.GetFldValue<string>("Address", index);
            gx.Zip = MainTable.GetFldValue<string>("Zip", index);
            gx.Tel = MainTable.GetFldValue<string>("Tel", index);
            gx.Fax = MainTable.GetFldValue<string>("Fax", index);
            gx.Email = MainTable.GetFldValue<string>("Email", index);
            gx.WebUrl = MainTable.GetFldValue<string>("WebUrl", index);

            gx.BankName = MainTable.GetFldValue<string>("BankName", index);
            gx.BankAccount = MainTable.GetFldValue<string>("BankAccount", index);
            gx.TaxNo = MainTable.GetFldValue<string>("TaxNo", index);
            gx.JPerson = MainTable.GetFldValue<string>("JPerson", index);

            // Stored ints are cast to enums without validation, so an unknown number becomes an
            // undefined enum value rather than an error.
            gx.AcctMonthType = (CESEnum_FiscalMonthInYear)MainTable.GetFldValue<int>("AcctMonth_Type", index);
            gx.AcctMonth = MainTable.GetFldValue<int>("AcctMonth", index);
            gx.AcctDay = MainTable.GetFldValue<int>("AcctDay", index);
            gx.AcctTime = MainTable.GetFldValue<int>("AcctTime", index);

            gx.DBName = MainTable.GetFldValue<string>("DBName", index);
            // Only an exact 1 is true; for example, a stored 2 gives DomainUser = false.
            gx.DomainUser = MainTable.GetFldValue<int>("DomainUser", index) == 1;
            gx.AllowRoleGrp = MainTable.GetFldValue<int>("RoleGrp", index) == 1;
            gx.AllowOuter = MainTable.GetFldValue<int>("AllowOuter", index) == 1;

            gx.LDEnable = MainTable.GetFldValue<int>("LdEnable", index) == 1;
            gx.LDHost = MainTable.GetFldValue<string>("LdHost", index);
            // LdPort is taken as is; 0 comes back if the column holds 0.
            gx.LDPort = MainTable.GetFldValue<int>("LdPort", index); ;
            gx.LDBaseDN = MainTable.GetFldValue<string>("LdBaseDn", index);
            gx.LDBindDN = MainTable.GetFldValue<string>("LdBindDn", index);
            gx.LDPasswd = MainTable.GetFldValue<string>("LdPasswd", index);
            // LDUidFirst uses a nonzero test, so here a stored 2 gives true, unlike the == 1 flags
            // around it.
            gx.LDUidFirst = (MainTable.GetFldValue<int>("LDUidFirst", index) == 0 ? false : true);
            gx.LDLoginNameProp = MainTable.GetFldValue<string>("LDLoginNameProp", index);
            gx.LDFilter = MainTable.GetFldValue<string>("LDFilter", index);

            // 附件限制
            gx.AttLimit = MainTable.GetFldValue<string>("AttLimit", index);

            // MenuStyle is cast from its int column to CESEnum_MenuStyle.
            gx.MenuStyle = (CESEnum_MenuStyle)MainTable.GetFldValue<int>("MenuStyle", index);
            gx.HideHead = MainTable.GetFldValue<int>("HideHead", index) == 1;
            gx.HideGridline = MainTable.GetFldValue<int>("HideGridline", index) == 1;
            gx.HideEditbox = MainTable.GetFldValue<int>("HideEditbox", index) == 1;
            gx.WorkSectionPromptStyle = MainTable.GetFldValue<string>("WorkSectionPromptStyle", index);

            // 填单安全方案一些参数
            gx.FillCaseOpenPrompt = (MainTable.GetFldValue<int>("FillCaseOpenPrompt", index) == 1);
            gx.ExecRulePrompt = (MainTable.GetFldValue<int>("ExecRulePrompt", index) == 1);

            // FillSecurity is read into ESHome.Security; the ternary is the same == 1 rule as the
            // other flags.
            gx.Security = ((MainTable.GetFldValue<int>("FillSecurity", index)) == 1 ? true : false);
            gx.WfConExec = ((MainTable.GetFldValue<int>("WfConExec", index)) == 1 ? true : false);

            // 指纹控件
            gx.UseFingerPrint = ((MainTable.GetFldValue<int>("UseFingerPrint", index)) == 1 ? true : false);

            // NFS
            gx.NFSEnable = ((MainTable.GetFldValue<int>("UseNfs", index)) == 1 ? true : false);
            gx.SaveFileInNFS = ((MainTable.GetFldValue<int>("SaveFileInNfs", index)) == 1 ? true : false);
            gx.NFSMenuEnable = ((MainTable.GetFldValue<int>("NfsMenuEnable", index)) == 1 ? true : false);

            gx.SmsVerify = ((MainTable.GetFldValue<int>("SmsVerify", index)) == 1 ? true : false);
            gx.SmsValidPeriod = MainTable.GetFldValue<int>("SmsValidPeriod", index);
            gx.EmailVerify = ((MainTable.GetFldValue<int>("EmailVerify", index)) == 1 ? true : false);
            gx.EmailValidPeriod = MainTable.GetFldValue<int>("EmailValidPeriod", index);

            // UiOption args
            ESUiOption uio = new ESUiOption();
            // The ESUiOption is attached to the entity first and then filled through the uio
            // reference, so the entity sees every value set below.
            gx.UiOption = uio;


            uio.PrimaryTitle = MainTable.GetFldValue<string>("PrimaryTitle", index);
            uio.PrimaryContentType = (CESEnum_UserContentType)MainTable.GetFldValue<int>("PrimaryContentType", index);
            uio.PrimaryContent = MainTable.GetFldValue<int>("PrimaryContent", index);
            uio.AdminDisplayAssistant = (MainTable.GetFldValue<int>("DisplayAssistant", index) == 1);
            uio.AssistantTitle = MainTable.GetFldValue<string>("AssistantTitle", index);
            uio.AssistantContentType = (CESEnum_UserContentType)MainTable.GetFldValue<int>("AssistantContentType", index);
            uio.AssistantContent = MainTable.GetFldValue<int>("AssistantContent", index);

            uio.ShowRecentUse = (MainTable.GetFldValue<int>("ShowRecentUse", index) == 1);
            uio.RecentUseNum = MainTable.GetFldValue<int>("RecentUseNum", index);
            uio.ShowTodo = (MainTable.GetFldValue<int>("ShowTodo", index) == 1);
            uio.ShowDoing = (MainTable.GetFldValue<int>("ShowDoing", index) == 1);
            // ShowDoneWi, WiDateUnit and MbFirstPage are enums stored as ints, and _SetBO casts
            // them back with (int).
            uio.ShowDoneWi = (CESEnum_ShowDoneWi)MainTable.GetFldValue<int>("ShowDoneWi", index);
            uio.TodoOrderBy = MainTable.GetFldValue<int>("TodoOrderBy", index);
            uio.TodoOrd = MainTable.GetFldValue<int>("TodoOrd", index);
            uio.WiDateNum = MainTable.GetFldValue<int>("WiDateNum", index);
            uio.WiDateUnit = (CESEnum_TimeUnit)MainTable.GetFldValue<int>("WiDateUnit", index);
            uio.MultiPage = (MainTable.GetFldValue<int>("MultiPage", index) == 1);
            uio.PageSize = MainTable.GetFldValue<int>("PageSize", index);
            // ShowOffLineFillIn stays an int, not a boolean, and is written back unchanged.
            uio.ShowOffLineFillIn = MainTable.GetFldValue<int>("ShowOffLineFillIn", index);
            uio.MbFirstPage = (CESEnum_MbFirstPage)MainTable.GetFldValue<int>("MbFirstPage", index);
            uio.UseDateObj = (MainTable.GetFldValue<int>("UseDateObj", index) == 1);
            uio.UseTreeObj = (MainTable.GetFldValue<int>("UseTreeObj", index) == 1);
            uio.UsePicObj = (MainTable.GetFldValue<int>("UsePicObj", index) == 1);
            uio.GridStyle = MainTable.GetFldValue<string>("GridStyle", index);

            // logo image
            string s = MainTable.GetFldSource("DirLogoImgData", index).ToString();
            // The logo path is set only when the source is non-empty, so an empty column leaves
            // DirLogoPath at whatever a new ESUiOption holds.
            if (!string.IsNullOrEmpty(s))
            {
                uio.DirLogoPath = s;
            }

            uio.CloseBookAutoRefresh = (MainTable.GetFldValue<int>("CloseBookAutoRefresh", index) == 1);
            uio.DftBanner = MainTable.GetFldValue<int>("DftBanner", index);
            uio.DftRtId = MainTable.GetFldValue<string>("DftRtId", index);

            uio.SynLogin = (MainTable.GetFldValue<int>("SynLogin", index) == 1);
            uio.ExitOnNewLogin = (MainTable.GetFldValue<int>("ExitOnNewLogin", index) == 1);

            // CustomAppTitle is read into HasAppTitle; ShowAppTitle is a separate switch.
            gx.HasAppTitle = MainTable.GetFldValue<int>("CustomAppTitle", index) == 1;
            gx.ShowAppTitle = MainTable.GetFldValue<int>("ShowAppTitle", index) == 1;
            gx.AppTitle = MainTable.GetFldValue<string>("AppTitle", index);
            gx.AppWindowCaption = MainTable.GetFldValue<string>("AppWindowCaption", index);
            // Unlike the logo, the background image source is assigned even when empty, so
            // AppBackgroundImage may be an empty string.
            gx.AppBackgroundImage = MainTable.GetFldSource("AppBackgroundImage", index).ToString();

            // DirectSql is read from the main row, which is filled from ES_v_HomeInfo; it is
            // written only to the ES_GlobalSafe sub table.
            gx.DirectSql = (MainTable.GetFldValue<int>("DirectSql", index) == 1);

            // 修复时不需要使用一下开关
            gx.UseSms = MainTable.GetFldValue<int>("UseSms", 0) == 1;
            // These switches are read from row 0 rather than from index; GetOne always passes 0,
            // so both give the same row there.
            gx.UseSmtp = MainTable.GetFldValue<int>("UseSmtp", 0) == 1;
            gx.UseOtpAuth = MainTable.GetFldValue<int>("UseOtpAuth", 0) == 1;
            gx.MultiPwd = MainTable.GetFldValue<int>("MultiPwd", 0) == 1;

            gx.RegUserEnabled = MainTable.GetFldValue<int>("RegUserEnabled", 0) == 1;
            gx.ResetPwd = MainTable.GetFldValue<int>("ResetPwd", 0) == 1;
            gx.ConsolidatedAccount = MainTable.GetFldValue<int>("ConsolidatedAccount", 0) == 1;
            gx.MaintainUser = MainTable.GetFldValue<int>("MaintainUser", 0) == 1;
            gx.AdminCantViewLog = MainTable.GetFldValue<int>("AdminCantViewLog", 0)==1;
            gx.AdminCantDelLog = MainTable.GetFldValue<int>("AdminCantDelLog", 0) == 1;

            gx.EnableUserAutoTask = MainTable.GetFldValue<int>("EnableUserAutoTask", 0) == 1;
            gx.TmpFirst = MainTable.GetFldValue<int>("TmpFirst", 0) == 1;
            gx.TodoShowTmpClass = MainTable.GetFldValue<int>("TodoShowTmpClass", 0) == 1;
            // UseBI is true for any nonzero value, then may be forced off by the feature check
            // below.
            gx.UseBI = MainTable.GetFldValue<int>("UseBI", index) == 0 ? false : true;
            gx.BIUrl = MainTable.GetFldValue<string>("BIUrl", index);

            gx.WebSetting = MainTable.GetFldValue<string>("WebSetting", index);

            gx.UseNotice = MainTable.GetFldValue<int>("UseNotice", index) == 1;
            gx.TencentCloudId = MainTable.GetFldValue<string>("TencentCloudSecretId", index);
            gx.TencentCloudKey = MainTable.GetFldValue<string>("TencentCloudSecretKey", index);

            // UseSync is also a nonzero test: 1 and 2 both give true.
            gx.UseSync = MainTable.GetFldValue<int>("UseSync", index) != 0;
            gx.SyncRole = (CESEnum_SyncRole)MainTable.GetFldValue<int>("SyncRole", index);

            gx.WaterMarkingUseforWeb = MainTable.GetFldValue<int>("WaterMarkingUseforWeb", index) == 0 ? false : true;

            gx.SmsLogin= MainTable.GetFldValue<int>("SmsLogin", 0) == 1;

            gx.ESWebUrl = MainTable.GetFldValue<string>("ESWebUrl", index);

            // Feature gate: when the login's feature value is 0 or less and checkFeature is true,
            // five switches are cleared whatever is stored. For example, a stored UseBI of 1 with
            // feature 0 yields false. Passing checkFeature false returns the stored values.
            if (m_oConnState.loginInfo.feature <= 0 && checkFeature)
            {
                gx.UseFingerPrint = false;
                gx.UseBI = false;
                gx.UseSms = false;
                gx.UseSmtp = false;

                gx.NFSEnable = false;
            }

            // The returned entity is not stored in m_oPureObj here; GetBO_ does that.
            return gx;
        }

        /// <summary>
        /// 从Repo内的DataBase得到BO
        /// </summary>
        protected override void GetBO_()
        {
            // Loads row 0 into m_oPureObj with the default feature check, for base-class code that
            // reads the entity through this hook.
            m_oPureObj = _GetBO();
        }


        /// <summary>
        /// 将实体类的值属性赋到各相关的BOTable里面去.
        /// 实体类本质也是实体表单的存在于具体的业务领域类的别称
        /// 有几张表单，就用几张表单；实体类本质是用来简化操作的。
        /// </summary>
        /// <param name="x">ESHome实体类</param>
        private void _SetBO(ESHome x, int index = 0)
        {
            // 清除数据 ，这一步是必要的，否则上级生成的表的信息可能会保留下来
            ClearValues();

            // Id is forced to 1, so whatever x.Id holds, the save always targets the single
            // settings row.
            MainTable.SetFldValue("Id", 1, 1, 0);
            // UpdTime comes from the current time on every save, not from x.UpdTime.
            MainTable.SetFldValueCurrentTime("UpdTime", 0);
            MainTable.SetFldValue("CompanyName", x.CompanyName);
            MainTable.SetFldValue("Address", x.Address);
            MainTable.SetFldValue("Zip", x.Zip);
            MainTable.SetFldValue("Tel", x.Tel);
            MainTable.SetFldValue("Fax", x.Fax);
            MainTable.SetFldValue("Email", x.Email);
            MainTable.SetFldValue("WebUrl", x.WebUrl);

            MainTable.SetFldValue("BankName", x.BankName);
            MainTable.SetFldValue("BankAccount", x.BankAccount);
            MainTable.SetFldValue("TaxNo", x.TaxNo);
            MainTable.SetFldValue("JPerson", x.JPerson);

            // Enum and boolean properties are turned back into ints here; booleans become 1 or 0,
            // matching the == 1 reads in _GetBO.
            MainTable.SetFldValue("AcctMonth_Type", (int)x.AcctMonthType);
            MainTable.SetFldValue("AcctMonth", x.AcctMonth);
            MainTable.SetFldValue("AcctDay", x.AcctDay);
            MainTable.SetFldValue("AcctTime", x.AcctTime);

            MainTable.SetFldValue("DBName", x.DBName);
            // true becomes 1 and false becomes 0, so a round trip through _GetBO restores the same
            // boolean.
            MainTable.SetFldValue("DomainUser", x.DomainUser ? 1 : 0);
            MainTable.SetFldValue("RoleGrp", x.AllowRoleGrp ? 1 : 0);
            MainTable.SetFldValue("AllowOuter", x.AllowOuter ? 1 : 0);

            MainTable.SetFldValue("LdEnable", x.LDEnable ? 1 : 0);
            MainTable.SetFldValue("LdHost", x.LDHost);
            MainTable.SetFldValue("LdPort", x.LDPort);
            MainTable.SetFldValue("LdBaseDn", x.LDBaseDN);
            MainTable.SetFldValue("LdBindDn", x.LDBindDN);
            // LDAP password uses the extended SetFldValue overload; the other LDAP fields use the
            // short one.
            MainTable.SetFldValue("LdPasswd", x.LDPasswd, 0, false, null, Enum_FldValueState.normal, false, false, true);
            MainTable.SetFldValue("LDUidFirst", (x.LDUidFirst ? 1 : 0));
            MainTable.SetFldValue("LDLoginNameProp", x.LDLoginNameProp);
            MainTable.SetFldValue("LDFilter", x.LDFilter);

            MainTable.SetFldValue("AttLimit", x.AttLimit);
            MainTable.SetFldValue("MenuStyle", x.MenuStyle);
            MainTable.SetFldValue("HideHead", x.HideHead ? 1 : 0);
            MainTable.SetFldValue("HideGridline", x.HideGridline ? 1 : 0);
            MainTable.SetFldValue("HideEditbox", x.HideEditbox ? 1 : 0);
            MainTable.SetFldValue("WorkSectionPromptStyle", x.WorkSectionPromptStyle);

            MainTable.SetFldValue("FillCaseOpenPrompt", x.FillCaseOpenPrompt ? 1 : 0);
            MainTable.SetFldValue("ExecRulePrompt", x.ExecRulePrompt ? 1 : 0);

            // ESHome.Security goes back to the FillSecurity column, the reverse of the name
            // mapping in _GetBO.
            MainTable.SetFldValue("FillSecurity", x.Security ? 1 : 0);
            MainTable.SetFldValue("WfConExec", x.WfConExec ? 1 : 0);

            MainTable.SetFldValue("ShowAppTitle", x.ShowAppTitle ? 1 : 0);
            MainTable.SetFldValue("AppTitle", x.AppTitle);
            MainTable.SetFldValue("AppWindowCaption", x.AppWindowCaption);

            MainTable.SetFldValue("UseFingerPrint", x.UseFingerPrint ? 1 : 0);

            MainTable.SetFldValue("UseNfs", x.NFSEnable ? 1 : 0);
            MainTable.SetFldValue("SaveFileInNfs", x.SaveFileInNFS ? 1 : 0);
            MainTable.SetFldValue("NfsMenuEnable", x.NFSMenuEnable ? 1 : 0);

            MainTable.SetFldValue("SmsVerify", x.SmsVerify ? 1 : 0);
            MainTable.SetFldValue("SmsValidPeriod", x.SmsValidPeriod);
            MainTable.SetFldValue("EmailVerify", x.EmailVerify);
            MainTable.SetFldValue("EmailValidPeriod", x.EmailValidPeriod);

            MainTable.SetFldValue("WaterMarkingUseforWeb", x.WaterMarkingUseforWeb ? 1 : 0);

            // x.UiOption must be set; a null here throws at the next line, before any database
            // work starts.
            ESUiOption uio = x.UiOption;
            MainTable.SetFldValue("PrimaryTitle", uio.PrimaryTitle);
            MainTable.SetFldValue("PrimaryContentType", uio.PrimaryContentType);
            MainTable.SetFldValue("PrimaryContent", uio.PrimaryContent);
            MainTable.SetFldValue("DisplayAssistant", uio.AdminDisplayAssistant ? 1 : 0);
            MainTable.SetFldValue("AssistantTitle", uio.AssistantTitle);
            MainTable.SetFldValue("AssistantContentType", uio.AssistantContentType);
            MainTable.SetFldValue("AssistantContent", uio.AssistantContent);

            // HasAppTitle is written to CustomAppTitle as 1 or 0.
            MainTable.SetFldValue("CustomAppTitle", x.HasAppTitle ? 1 : 0);

            // Image columns are written with an empty value and the path passed as the fifth
            // argument, the counterpart of GetFldSource on read.
            MainTable.SetFldValue("AppBackgroundImage", "", 0, false, x.AppBackgroundImage);

            MainTable.SetFldValue("TodoOrderBy", uio.TodoOrderBy);
            MainTable.SetFldValue("TodoOrd", uio.TodoOrd);
            MainTable.SetFldValue("MultiPage", uio.MultiPage ? 1 : 0);
            MainTable.SetFldValue("PageSize", uio.PageSize);
            // ShowDoneWi, WiDateUnit and MbFirstPage are cast to int before storing, mirroring the
            // enum casts in _GetBO.
            MainTable.SetFldValue("ShowDoneWi", (int)uio.ShowDoneWi);
            MainTable.SetFldValue("WiDateUnit", (int)uio.WiDateUnit);
            MainTable.SetFldValue("WiDateNum", uio.WiDateNum);
            MainTable.SetFldValue("ShowRecentUse", uio.ShowRecentUse ? 1 : 0);
            MainTable.SetFldValue("RecentUseNum", uio.RecentUseNum);
            MainTable.SetFldValue("ShowTodo", uio.ShowTodo ? 1 : 0);
            MainTable.SetFldValue("ShowDoing", uio.ShowDoing ? 1 : 0);
            MainTable.SetFldValue("ShowOffLineFillIn", uio.ShowOffLineFillIn);
            MainTable.SetFldValue("MbFirstPage", (int)uio.MbFirstPage);
            MainTable.SetFldValue("UseDateObj", uio.UseDateObj ? 1 : 0);
            MainTable.SetFldValue("UseTreeObj", uio.UseTreeObj ? 1 : 0);
            MainTable.SetFldValue("UsePicObj", uio.UsePicObj ? 1 : 0);
            MainTable.SetFldValue("GridStyle", uio.GridStyle);
            // 提前清空
            MainTable.SetFldValue("DirLogoImgData", "", index, false, uio.DirLogoPath);

            MainTable.SetFldValue("CloseBookAutoRefresh", uio.CloseBookAutoRefresh ? 1 : 0);
            MainTable.SetFldValue("DftBanner", uio.DftBanner);
            MainTable.SetFldValue("DftRtId", uio.DftRtId);

            MainTable.SetFldValue("SynLogin", uio.SynLogin ? 1 : 0);
            MainTable.SetFldValue("ExitOnNewLogin", uio.ExitOnNewLogin ? 1 : 0);

            // These three flags are written from ESHome as 1 or 0, and _GetBO reads them from row
            // 0.
            MainTable.SetFldValue("EnableUserAutoTask", x.EnableUserAutoTask ? 1 : 0);
            MainTable.SetFldValue("TmpFirst", x.TmpFirst ? 1 : 0);
            MainTable.SetFldValue("TodoShowTmpClass", x.TodoShowTmpClass ? 1 : 0);
            MainTable.SetFldValue("UseBI", x.UseBI ? 1 : 0);
            MainTable.SetFldValue("BIUrl", x.BIUrl);

            MainTable.SetFldValue("WebSetting", x.WebSetting);

            // The notice switch and the two cloud credential strings are written straight from the
            // entity.
            MainTable.SetFldValue("UseNotice", x.UseNotice);
            MainTable.SetFldValue("TencentCloudSecretId", x.TencentCloudId);
            MainTable.SetFldValue("TencentCloudSecretKey", x.TencentCloudKey);

            // ESWebUrl is copied as text; nothing after it touches the main table.
            MainTable.SetFldValue("ESWebUrl", x.ESWebUrl);

            // 从表
            BOTable t1 = SubTable("ES_GlobalSafe");
            // The sub row gets Id 1 as well, so the one-to-one key matches the main row written
            // above.
            t1.SetFldValue("Id", 1, 1, 0);
            // The entity's DirectSql is saved here in ES_GlobalSafe as 1 or 0.
            t1.SetFldValue("DirectSql", x.DirectSql ? 1 : 0);

        }

        /// <summary>
        /// 将BO属性保存到Repo内的DataBase
        /// </summary>
        protected override void SetBO_()
        {
            // Copies m_oPureObj into the tables; callers must assign m_oPureObj first, as Save,
            // SetBatchOption and SaveGlobal do.
            _SetBO(m_oPureObj);
        }

        #endregion

        #region 构造方法

        /// <summary>
        /// 后续支持的四个增删改查，均要求先填充m_oPureObj这个实体。
        /// 其实就是可以支持
        /// 2. 先BO然后QUERY，然后查询操作。
        /// 也可以是以tableRepo里面的DATABASE作为默认的表单。
        /// 最好把这两个语境，有所在做一个区隔。
        /// 实际上子表的大多数都是从父表少量几个字段绑定，
        /// 所以都不支持单表的query，都以父表作为
        /// QUERY对应支持，涉及保存后续字段
        /// </summary>
        private ESHome m_oPureObj = new ESHome();


        /// <summary>
        /// 构造函数, PureObj是属性定义.
        /// </summary>
        public ESHomeRepo()
        {
            // Builds the table and field schema once per instance; every load and save relies on
            // these declarations.
            Init_();
        }

        #endregion

        #region 功能方法

        /// <summary>
        /// Loads the settings row and returns it as a new entity, or null on failure. With byClient
        /// true, WebSetting is left out of the read, so the returned WebSetting comes from an
        /// unread column. checkFeature is passed on to _GetBO.
        /// </summary>
        public ESHome GetOne(bool checkFeature = true, bool byClient = false)
        {
            // Clears any earlier error so that a null return reflects only this call.
            ClearErr();

            // The filter on Id 1 selects the single settings row that _SetBO always writes.
            MainTable.SetFilter("Id", 1);

            // Builds a comma-separated list of main-table field names to read.
            string s = MainTable.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);
            if (byClient)
            {
                // Drops WebSetting from the list; for example "…,BIUrl,WebSetting,UseNotice,…"
                // becomes "…,BIUrl,UseNotice,…".
                Pubfunc.f_removeItemFromList("WebSetting", ref s, ",");
            }
            // Base-class load with the filtered field list; on failure it returns null with the
            // error already set there.
            if (!GetOne(false, "", s))
            {
                return null;
            }


            // A successful query can still find no row; this case is reported as error 24609 with
            // "AppId" as its argument.
            if (MainTable.RecordNum == 0)
            {
                SetErr(24609, new string[] { "AppId" });
                return null;
            }

            // Row 0 is the only row the Id filter can match.
            return _GetBO(0, checkFeature);
        }


        /// <summary>
        /// 将一个对象保存到数据库，Save操作包括增加和更新两种
        /// 有applyXX参数的，表示是否将许多属性应用到所有用户
        /// byClient为真时，WebSetting字段出于安全性，目前不让他通过客户端修改
        /// </summary>
        /// <param name="x">实体对象</param>
        /// <param name="applyUiOption2AllUsers">将用户偏好应用到所有用户</param>
        /// <param name="gridStyle2AllUsers">单独更新gridstyle</param>
        /// <param name="byClient">客户端请求</param>
        /// <returns>true是操作成功，false是操作失败</returns>
        public bool Save(ESHome x, bool applyUiOption2AllUsers = false, bool gridStyle2AllUsers = false, bool byClient = false)
        {
            /** 仓储能做的最重要的事：是准备m_pureObject的数据，
                        然后就是调用它的基类的DB操作方法.(如果生成方法时AutoCallBaseRepoMethod=1的话)
                        GetBO_ 与SetBO_ 是对pureObj的赋值的.
                        Repo更新就是只调用了SetBo_,m_oPureObj是在业务区实例化好的实体*/
            m_oPureObj = x;
            // Tables are filled before the transaction begins, so a null UiOption fails here
            // without opening a transaction.
            SetBO_();

            // Tracks whether BeginTrans started the transaction, so EndTrans in finally only ends
            // one this call owns.
            bool bTrans = false;
            try
            {
                // Everything up to CommitTrans runs in one transaction, including the extra tables
                // joined through m_oDba.
                BeginTrans(ref bTrans); // 启动事务

                // Uses a different flag set from GetOne to list the main-table fields to update.
                string succKey = MainTable.FldNames(EnumFldPrefix.none, false, false, true, false, "", false, false, true, false, false, true);
                if (byClient)
                {
                    // Client requests cannot change WebSetting; with the name removed, the stored
                    // value stays as it is.
                    Pubfunc.f_removeItemFromList("WebSetting", ref succKey, ",");
                }

                // Only the listed main-table columns are written, which is why removing WebSetting
                // keeps it unchanged.
                Update(mainTabFlds: succKey);

                // One BOTable is reused for the department update and both ES_UserOption updates
                // below.
                BOTable t = new BOTable();
                // 公司名称应用到组织架构的最上层
                if (!string.IsNullOrEmpty(x.CompanyName))
                {
                    // A non-empty company name is copied into the ES_Dept row whose DeptNo is
                    // "_root"; an empty name leaves the department unchanged.
                    t.SetTableName("ES_Dept", "", "", "", "");
                    t.AddField("DeptNo", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                    t.AddField("DeptName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                    t.AddField("FullName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                    t.SetFldValue("DeptNo", "_root", "_root");
                    t.SetFldValue("DeptName", x.CompanyName);
                    t.SetFldValue("FullName", x.CompanyName);
                    // Joins the shared connection so the department update commits or rolls back
                    // with the settings row.
                    t.JoinTrans(m_oDba);
                    // DeptNo is the key and only DeptName and FullName are updated.
                    t.Update2DB(-1, "DeptNo", "DeptName,FullName");
                }

                // 用户偏好，更新到所有用户
                t.SetTableName("ES_UserOption", "", "", "", "");
                // When true, the home-page content settings are copied into ES_UserOption for all
                // users in the same transaction.
                if (applyUiOption2AllUsers)
                {
                    t.AddField("PrimaryTitle", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                    t.AddField("PrimaryContentType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                    t.AddField("PrimaryContent", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                    t.AddField("DisplayAssistant", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                    t.AddField("AssistantTitle", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                    t.AddField("AssistantContentType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                    t.AddField("AssistantContent", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);

                    // ShowOffLineFillIn is copied along with the content settings as a raw int.
                    t.AddField("ShowOffLineFillIn", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);


                    // Enum values are cast to int here, as _SetBO does for the main table.
                    ESUiOption uio = x.UiOption;
                    t.SetFldValue("PrimaryTitle", uio.PrimaryTitle);
                    t.SetFldValue("PrimaryContentType", (int)uio.PrimaryContentType);
                    t.SetFldValue("PrimaryContent", uio.PrimaryContent);
                    t.SetFldValue("DisplayAssistant", uio.AdminDisplayAssistant ? 1 : 0);
                    t.SetFldValue("AssistantTitle", uio.AssistantTitle);
                    t.SetFldValue("AssistantContentType", (int)uio.AssistantContentType);
                    t.SetFldValue("AssistantContent", uio.AssistantContent);

                    t.SetFldValue("ShowOffLineFillIn", uio.ShowOffLineFillIn);
                    t.JoinTrans(m_oDba);
                    // No key field is given, so per the block's note the values go to every
                    // ES_UserOption row.
                    t.Update2DB(-1, "", "");
                }

                // 表格样式
                if (gridStyle2AllUsers)
                {
                    // The table name is set again so this block also targets ES_UserOption when
                    // applyUiOption2AllUsers is false.
                    t.SetTableName("ES_UserOption", "", "", "", "");
                    t.AddField("GridStyle", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                    t.SetFldValue("GridStyle", x.UiOption.GridStyle);
                    t.JoinTrans(m_oDba);
                    t.Update2DB(-1, "", "");
                }

                // 添加日志
                DBHelper.LogAction(new ESLogItem(GetErrMsg(55601), GetErrMsg(55601), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, ""), m_oDba, m_oConnState);

                // The commit result is Save's return value; an exception skips it, and finally
                // still calls EndTrans.
                return CommitTrans(ref bTrans); //如果成功，则正常提交事务

            }
            finally
            {
                // Runs on success, failure and exceptions alike.
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 将批量属性保存到所有人
        /// </summary>
        /// <param name="x">实体对象</param>
        /// <returns></returns>
        public bool SetBatchOption(ESHome x)
        {
            /** 仓储能做的最重要的事：是准备m_pureObject的数据，
                        然后就是调用它的基类的DB操作方法.(如果生成方法时AutoCallBaseRepoMethod=1的话)
                        GetBO_ 与SetBO_ 是对pureObj的赋值的.
                        Repo更新就是只调用了SetBo_,m_oPureObj是在业务区实例化好的实体*/
            m_oPureObj = x;
            // All tables are filled from x, though only the listed batch columns are written
            // below.
            SetBO_();

            bool bTrans = false;
            try
            {
                BeginTrans(ref bTrans); // 启动事务


                // Fixed list of main-table columns that SetBatchOption writes; other settings in
                // the row are left untouched.
                string succKey = "TodoOrderBy,TodoOrd,MultiPage,PageSize,ShowDoneWi,WiDateUnit,WiDateNum,ShowRecentUse,ShowTodo,ShowDoing,ShowOffLineFillIn,MbFirstPage,UseDateObj,UseTreeObj,UsePicObj,RecentUseNum,CloseBookAutoRefresh,SynLogin,ExitOnNewLogin";
                // DftBanner and DftRtId are appended, giving 21 names in total.
                succKey += ",DftBanner,DftRtId";


                // Updates the main row keyed by Id (set to 1 by _SetBO) with only the listed
                // columns.
                MainTable.Update2DB(-1, "Id", succKey);

                // 用户偏好，更新到所有用户
                BOTable t = new BOTable();
                // The same preferences are copied into ES_UserOption; SynLogin and ExitOnNewLogin
                // are left out and go to ES_User.
                t.SetTableName("ES_UserOption", "", "", "", "");

                t.AddField("TodoOrderBy", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("TodoOrd", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("MultiPage", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("PageSize", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("ShowDoneWi", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("WiDateUnit", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("WiDateNum", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("ShowRecentUse", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("RecentUseNum", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("ShowTodo", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("ShowDoing", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("ShowOffLineFillIn", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("MbFirstPage", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("UseDateObj", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("UseTreeObj", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("UsePicObj", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);

                t.AddField("CloseBookAutoRefresh", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("DftBanner", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t.AddField("DftRtId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);

                // Enum and boolean values are converted to ints exactly as in _SetBO.
                ESUiOption uio = x.UiOption;
                t.SetFldValue("TodoOrderBy", uio.TodoOrderBy);
                t.SetFldValue("TodoOrd", uio.TodoOrd);
                t.SetFldValue("MultiPage", uio.MultiPage ? 1 : 0);
                t.SetFldValue("PageSize", uio.PageSize);
                t.SetFldValue("ShowDoneWi", (int)uio.ShowDoneWi);
                t.SetFldValue("WiDateUnit", (int)uio.WiDateUnit);
                t.SetFldValue("WiDateNum", uio.WiDateNum);
                t.SetFldValue("ShowRecentUse", uio.ShowRecentUse ? 1 : 0);
                t.SetFldValue("RecentUseNum", uio.RecentUseNum);
                t.SetFldValue("ShowTodo", uio.ShowTodo ? 1 : 0);
                t.SetFldValue("ShowDoing", uio.ShowDoing ? 1 : 0);
                t.SetFldValue("ShowOffLineFillIn", uio.ShowOffLineFillIn);
                t.SetFldValue("MbFirstPage", (int)uio.MbFirstPage);
                t.SetFldValue("UseDateObj", uio.UseDateObj ? 1 : 0);
                t.SetFldValue("UseTreeObj", uio.UseTreeObj ? 1 : 0);
                t.SetFldValue("UsePicObj", uio.UsePicObj ? 1 : 0);

                t.SetFldValue("CloseBookAutoRefresh", uio.CloseBookAutoRefresh ? 1 : 0);
                t.SetFldValue("DftBanner", uio.DftBanner);
                t.SetFldValue("DftRtId", uio.DftRtId);

                t.JoinTrans(m_oDba);
                // No key field, so the values are applied to all ES_UserOption rows.
                t.Update2DB(-1, "", "");


                // 两个用户偏好位移动至User表
                BOTable t2 = new BOTable();
                // SynLogin and ExitOnNewLogin are written to ES_User, in the same transaction.
                t2.SetTableName("ES_User", "", "", "", "");

                t2.AddField("SynLogin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                t2.AddField("ExitOnNewLogin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);

                t2.SetFldValue("SynLogin", uio.SynLogin ? 1 : 0);
                t2.SetFldValue("ExitOnNewLogin", uio.ExitOnNewLogin ? 1 : 0);

                t2.JoinTrans(m_oDba);
                // Like the ES_UserOption update, this gives no key field.
                t2.Update2DB(-1, "", "");


                // Returns the commit result; any exception skips it and leaves EndTrans to close
                // the transaction.
                return CommitTrans(ref bTrans); //如果成功，则正常提交事务

            }
            finally
            {
                // Ends the transaction only if this call started it.
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 将一个对象保存到数据库，Save操作包括增加和更新两种
        /// </summary>
        /// <param name="x">实体对象</param>
        /// <returns>true是操作成功，false是操作失败</returns>
        public bool SaveGlobal(ESHome x)
        {
            /** 仓储能做的最重要的事：是准备m_pureObject的数据，
                        然后就是调用它的基类的DB操作方法.(如果生成方法时AutoCallBaseRepoMethod=1的话)
                        GetBO_ 与SetBO_ 是对pureObj的赋值的.
                        Repo更新就是只调用了SetBo_,m_oPureObj是在业务区实例化好的实体*/
            m_oPureObj = x;
            // Fills MainTable and the ES_GlobalSafe sub table from x before the transaction
            // begins.
            SetBO_();

            bool bTrans = false;
            try
            {
                BeginTrans(ref bTrans); // 启动事务

                // Unlike Save, no field list or key is passed, so the update is not limited to
                // selected columns.
                MainTable.Update2DB(-1, "", "");

                BOTable t = new BOTable();
                // 公司名称应用到组织架构的最上层
                if (!string.IsNullOrEmpty(x.CompanyName))
                {
                    t.SetTableName("ES_Dept", "", "", "", "");
                    t.AddField("DeptNo", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                    t.AddField("DeptName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                    t.AddField("FullName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                    // SaveGlobal targets the department "_groot", while Save targets "_root".
                    t.SetFldValue("DeptNo", "_groot", "_groot");
                    t.SetFldValue("DeptName", x.CompanyName);
                    t.SetFldValue("FullName", x.CompanyName);
                    t.JoinTrans(m_oDba);
                    t.Update2DB(-1, "DeptNo", "DeptName,FullName");
                }

                // 添加日志
                ESSysLogRepo logRepo = new ESSysLogRepo();
                // The log is written through a separately connected ESSysLogRepo, not through
                // m_oDba as in Save, and it is tagged AdminConsole.
                logRepo.Connect(st, "", "");
                logRepo.Add(new ESLogItem(GetErrMsg(55601), GetErrMsg(55601), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation, ""));


                // Returns the commit result of the settings and department updates.
                return CommitTrans(ref bTrans); //如果成功，则正常提交事务

            }
            finally
            {
                // Ends the transaction only if this call started it.
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 从Global向局部同步基础信息
        /// </summary>
        /// <param name="glbHome"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        public bool SyncGlobalToApp(ESHome glbHome, string db)
        {

            // Switches this repository's connection to the target database; every later call in
            // this method uses that connection.
            Connect(st, db);
            // Reads the application's own row with default arguments, so the fields not copied
            // below keep the values read from it.
            ESHome header = GetOne();
            if (header == null)
            {
                // Reconnects to ESSystem before returning false, so the repository is left
                // pointing at the system database.
                Connect(st, "ESSystem");
                return false;
            }
            // Only accounting and company contact fields are copied from the global settings; UI,
            // LDAP and security fields stay local.
            header.AcctDay = glbHome.AcctDay;
            header.AcctMonth = glbHome.AcctMonth;
            header.AcctMonthType = glbHome.AcctMonthType;
            header.AcctTime = glbHome.AcctTime;
            header.Address = glbHome.Address;
            header.CompanyName = glbHome.CompanyName;
            header.BankAccount = glbHome.BankAccount;
            header.BankName = glbHome.BankName;
            header.Zip = glbHome.Zip;
            header.Tel = glbHome.Tel;
            header.Fax = glbHome.Fax;
            header.Email = glbHome.Email;
            header.WebUrl = glbHome.WebUrl;
            header.BankName = glbHome.BankName;
            header.TaxNo = glbHome.TaxNo;
            header.JPerson = glbHome.JPerson;
            header.WebUrl = glbHome.WebUrl;

            // Saves with default flags: no preferences are pushed to users, and the "_root"
            // department name is updated from the copied company name.
            Save(header);
            // Restores the ESSystem connection for later use of this repository.
            Connect(st, "ESSystem");
            // The result of Save is not passed on; true means the header was found and Save was
            // called.
            return true;
        }
        #endregion
    }
}
