/*
 * Reads and writes the system settings kept in one ES_SysInfo row with Id 1, plus the
 * ES_SysOpInterval child rows, all in the ESSystem database. Init_ declares the schema from the
 * constructor. Each reader clears the table state, filters on Id 1, fetches a named column list
 * with GetOne and maps row 0 into a settings object through a private _GetBO helper. Each writer
 * opens a transaction, fills row 0 through a _SetBO helper, updates the named columns keyed on Id,
 * sometimes adds a log entry, and commits, with EndTrans in a finally block. Failures are stored
 * through SetErr and returned as null, false or -1.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net.Http;
using System.Linq;
using Microsoft.VisualBasic;
using System.IO;
using LdapForNet;
using static LdapForNet.Native.Native;
using CLDBCommon;
using static DBHelper;

/// <summary>
/// Settings repository built on BOSet. MainTable and the sub table persist on the instance between
/// calls, so almost every public method starts with ClearValuesAndFilter to drop values and filters
/// left by the previous call. GetLoginTypes is the exception and touches only other repositories.
/// Connect has to be called before any writer that logs, because the shared log repository is only
/// connected there.
/// </summary>
public class ESSysSettingRepo : BOSet
{
    /// <summary>
    /// Exact row count GetSysOpInteval requires in ES_SysOpInterval. The test is equality, so a
    /// table with 5 rows or with 7 rows both lead to an error and a null result rather than a
    /// partial map.
    /// </summary>
    private const int cstSysOpNum = 6;
    /// <summary>
    /// Log repository used by SetSmtp, SetIm, SetShareDoc, SetPwd and ForgotPwd. It is created with
    /// the instance but receives its connection state only in Connect, so it must not be used
    /// before Connect runs.
    /// </summary>
    private ESSysLogRepo m_oESSysLogRepo = new ESSysLogRepo();

    /// <summary>
    /// Declares the table layout at construction, so MainTable and the ES_SysOpInterval sub table
    /// already exist when Connect or any query runs.
    /// </summary>
    public ESSysSettingRepo() : base()
    {
        Init_();
    }

    /// <summary>
    /// 重载Connect，根据<seealso cref="BOSet.Connect(ESCore.CLBO.CESTypeConnState, string, string)"/>进行数据库连接.
    /// </summary>
    /// <param name="st"></param>
    /// <param name="otherDB"></param>
    /// <param name="localDbKey"></param>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        // The base connection always targets ESSystem, the same database name Init_ gives to both
        // tables.
        base.Connect(st, "ESSystem", "");
        // The log repository is connected with the same connection state, so log entries added by
        // the writers go through the state the caller supplied.
        m_oESSysLogRepo.Connect(st);
    }

    /// <summary>
    /// 实现父类的Init_，创建<seealso cref="BOSet.MainTable" /> 表<seealso cref="BOTable" />.
    /// </summary>
    protected override void Init_()
    {
        // ES_SysInfo in ESSystem is the main table, and every accessor below addresses its row
        // with Id 1.
        SetMainTable("ES_SysInfo", "", "", "", "", "ESSystem");
        // Id is declared with the extra true flag, as OpId is in the sub table. It is the column
        // every main-table writer passes as the key to Update2DB.
        AddFldInMain("Id", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        // Most fields share the same display-name resource, so display names cannot be used to
        // tell these fields apart.
        AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("Version", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInMain("UseSmtp", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("SmtpServer", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("SmtpPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("SmtpAuth", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("SmtpUseSSL", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("SmtpMaxNum", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("EmailSender", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("EmailAddress", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("EmailPassword", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("UseSMS", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UseIM", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ImListenPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ImConnIpPort", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("ImFileSend", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ImScreenShot", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("EnableETalk", ESDataTypes.Int);
        AddFldInMain("Spec", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000);
        // SysPwd is sized at 500 characters. It holds the SM4-encrypted SM3 digest written by
        // SetPwd and ForgotPwd and read back by CheckPwd.
        AddFldInMain("SysPwd", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("TimeOut", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        // Holds the text passed to SaveTimeOutExceptionUsers. The field is declared with a length
        // of 4000.
        AddFldInMain("TimeOutExceptionUsers", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000);
        // LoginImage, CustomIcon, OtpConf and LoginHeaderImage are the four Content fields. The
        // mappers read them with GetFldSource and write them through the fifth SetFldValue
        // argument, not through the value argument used for plain fields.
        AddFldInMain("LoginImage", ESDataTypes.Content, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "LoginImage");
        AddFldInMain("LoginNewsUrl", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("LoginTitle", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("CustomIcon", ESDataTypes.Content, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "formIcon.ico");
        AddFldInMain("UseOtpAuth", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("OtpConfName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
        AddFldInMain("OtpConf", ESDataTypes.Content, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "otpConf");
        AddFldInMain("SavePwd", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UseNFS", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("LoginHeaderImage", ESDataTypes.Content, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "loginHeaderImage");
        AddFldInMain("LoginWindowCaption", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("RegUserEnabled", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("RegEmailRequired", ESDataTypes.Int);
        AddFldInMain("RegEmailNotify", ESDataTypes.Int);
        AddFldInMain("ResetPwd", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("HasLoginTitle", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ShowAutoLogin", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ConsolidatedAccount", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("NickName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("DomainName", ESDataTypes.String);
        AddFldInMain("AllowUrlRequest", ESDataTypes.String);
        AddFldInMain("SmsVerifyType", ESDataTypes.Int);
        AddFldInMain("SmsVerifyLength", ESDataTypes.Int);
        AddFldInMain("SmsVerifyIgnoreCase", ESDataTypes.Int);
        AddFldInMain("LoginFp", ESDataTypes.Int);
        AddFldInMain("IpList", ESDataTypes.String);
        AddFldInMain("FWSyscode", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("FWUrl", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("MaintainUser", ESDataTypes.Int);
        // Ads holds a JSON list of Ad objects. GetOption deserialises it and republishes only the
        // entries whose View is 0.
        AddFldInMain("Ads", ESDataTypes.String);
        AddFldInMain("TaskErrRemind", ESDataTypes.String, "", "", 2000);

        AddFldInMain("UseShareDoc", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ShareDocSvrListenPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ShareDocSvrIpPort", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("ShareDocUseSSL", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ShareDocSvrSSLPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ShareDocSvrSSLIpPort", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("ShareDocSvrSSLCertFile", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
        AddFldInMain("ShareDocSvrSSLKeyFile", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
        AddFldInMain("SmsLogin", ESDataTypes.Int);
        AddFldInMain("AdminCantViewLog", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("AdminCantDelLog", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("DBManageTool", ESDataTypes.String, "", "", 500);

        // The five AI fields are read and written only by GetAiSetting and SetAiSetting, through
        // _GetBO_AiSetting and _SetBO_AiSetting.
        AddFldInMain("UseAi", ESDataTypes.Int);
        AddFldInMain("AiUrl", ESDataTypes.String, "", "", 500);
        AddFldInMain("AimPort", ESDataTypes.Int);
        AddFldInMain("AimPortSSL", ESDataTypes.Int);
        AddFldInMain("McpSvrUrl", ESDataTypes.String, "", "", 500);
        

        AddFldInMain("WCDefaultCulture", ESDataTypes.String, "", "", 10);
        AddFldInMain("WCLinkURLEncode", ESDataTypes.Int);
        AddFldInMain("WCHost", ESDataTypes.String, "", "", 50);
        AddFldInMain("WCPort", ESDataTypes.Int);
        AddFldInMain("WCDefalutApp", ESDataTypes.String, "", "", 50);
        AddFldInMain("WCDefaultUser", ESDataTypes.String, "", "", 50);
        AddFldInMain("WCUseGlobalLoginUI", ESDataTypes.Int);
        AddFldInMain("WCRequestMainURL", ESDataTypes.String, "", "", 500);
        AddFldInMain("WCExternalVerify", ESDataTypes.Int);
        AddFldInMain("WCPortalSource", ESDataTypes.String, "", "", 50);
        AddFldInMain("WCPortalSecretKey", ESDataTypes.String, "", "", 50);
        AddFldInMain("WCWebSocketType", ESDataTypes.Int);
        AddFldInMain("WCWebSocketPort", ESDataTypes.Int);
        AddFldInMain("WCLoginStatusVerify", ESDataTypes.Int);
        AddFldInMain("WCVerifyCodeAtLogin", ESDataTypes.Int);
        AddFldInMain("WCVerifyCodeCharCount", ESDataTypes.Int);
        AddFldInMain("WCVerifyCodeType", ESDataTypes.Int);
        AddFldInMain("WCVerifyCodeUpLow", ESDataTypes.Int);
        AddFldInMain("WCShowNews", ESDataTypes.Int);
        AddFldInMain("WCProxyServer", ESDataTypes.String, "", "", 50);
        AddFldInMain("WCProxyPort", ESDataTypes.Int);
        AddFldInMain("WCProxyUser", ESDataTypes.String, "", "", 50);
        AddFldInMain("WCProxyPwd", ESDataTypes.String, "", "", 50);
        AddFldInMain("WCProxyDomain", ESDataTypes.String, "", "", 50);
        AddFldInMain("WCMbWebUrl", ESDataTypes.String, "", "", 50);
        AddFldInMain("WCMbIP", ESDataTypes.String, "", "", 50);
        AddFldInMain("WCTxMapAppName", ESDataTypes.String, "", "", 50);
        AddFldInMain("WCTxMapKey", ESDataTypes.String, "", "", 50);
        AddFldInMain("HideESHelper", ESDataTypes.Int);

        // ES_SysOpInterval is a one-to-many child table of OpId and Interval rows. GetSysOpInteval
        // reads it and SaveSysOpInteval writes it.
        AddSubTable("ES_SysOpInterval", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");
        AddFldInSub("ES_SysOpInterval", "OpId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_SysOpInterval", "Interval", ESDataTypes.Int);
        AddFldInSub("ES_SysOpInterval", "UpdTime", ESDataTypes.DateTime);
    }

    /// <summary>
    /// Maps row index of the main table into a cESSysSetting marked as existing in the database,
    /// with Id_0 set to a copy of the loaded Id. Integer flags become booleans by two rules. Most
    /// use != 0, while SmsVerifyIgnoreCase, LoginFp, MaintainUser, SmsLogin, AdminCantViewLog,
    /// AdminCantDelLog and HideESHelper require exactly 1. A stored 2 therefore gives UseSms true
    /// but LoginFp false.
    /// </summary>
    private cESSysSetting _GetBO(int index = 0)
    {
        cESSysSetting bo = new cESSysSetting();
        bo.ExistsInDB = true;
        bo.Id = MainTable.GetFldValue<int>("Id", index);
        bo.Id_0 = bo.Id;
        bo.UseSms = MainTable.GetFldValue<int>("UseSMS", index) != 0 ? true : false;
        bo.UseIm = MainTable.GetFldValue<int>("UseIM", index) != 0 ? true : false;
        bo.UseSmtp = MainTable.GetFldValue<int>("UseSmtp", index) != 0 ? true : false;
        bo.Spec = MainTable.GetFldValue<string>("Spec", index);
        bo.SysPwd = MainTable.GetFldValue<string>("SysPwd", index);
        bo.TimeOut = MainTable.GetFldValue<int>("TimeOut", index);
        bo.TimeOutExceptionUsers = MainTable.GetFldValue<string>("TimeOutExceptionUsers", index);
        // Content fields come from GetFldSource and are turned into text with ToString. GetOption
        // later tests whether that text is empty to set its custom-image flags.
        bo.LoginImage = MainTable.GetFldSource("LoginImage", index).ToString();
        bo.LoginNewsUrl = MainTable.GetFldValue<string>("LoginNewsUrl", index);
        bo.LoginTitle = MainTable.GetFldValue<string>("LoginTitle", index);
        bo.CustomIcon = MainTable.GetFldSource("CustomIcon", index).ToString();
        bo.UseOtpAuth = MainTable.GetFldValue<int>("UseOtpAuth", index) != 0 ? true : false;
        bo.OtpConfName = MainTable.GetFldValue<string>("OtpConfName", index);
        bo.OtpConf = MainTable.GetFldSource("OtpConf", index).ToString();
        bo.SavePwdAllowed = MainTable.GetFldValue<int>("SavePwd", index) != 0 ? true : false;
        bo.UseNfs = MainTable.GetFldValue<int>("UseNFS", index) != 0 ? true : false;
        bo.LoginHeaderImage = MainTable.GetFldSource("LoginHeaderImage", index).ToString();
        bo.LoginWindowCaption = MainTable.GetFldValue<string>("LoginWindowCaption", index);
        bo.RegUserEnabled = MainTable.GetFldValue<int>("RegUserEnabled", index) != 0 ? true : false;
        bo.RegEmailRequired = MainTable.GetFldValue<int>("RegEmailRequired", index) != 0 ? true : false;
        bo.RegEmailNotify = MainTable.GetFldValue<int>("RegEmailNotify", index) != 0 ? true : false;
        bo.ResetPwd = MainTable.GetFldValue<int>("ResetPwd", index) != 0 ? true : false;
        bo.HasLoginTitle = MainTable.GetFldValue<int>("HasLoginTitle", index) != 0 ? true : false;
        bo.ShowAutoLogin = MainTable.GetFldValue<int>("ShowAutoLogin", index) != 0 ? true : false;
        bo.ConsolidatedAccount = MainTable.GetFldValue<int>("ConsolidatedAccount", index) != 0 ? true : false;
        bo.DomainName = MainTable.GetFldValue<string>("DomainName", index);
        bo.AllowUrlRequest = MainTable.GetFldValue<string>("AllowUrlRequest", index);
        bo.SmsVerifyType = MainTable.GetFldValue<int>("SmsVerifyType", index);
        bo.SmsVerifyLength = MainTable.GetFldValue<int>("SmsVerifyLength", index);
        // From here on the flags use == 1, so only the exact value 1 turns them on.
        bo.SmsVerifyIgnoreCase = MainTable.GetFldValue<int>("SmsVerifyIgnoreCase", index) == 1;
        bo.LoginFp = MainTable.GetFldValue<int>("LoginFp", index) == 1;
        bo.IpList = MainTable.GetFldValue<string>("IpList", index);
        bo.MaintainUser = MainTable.GetFldValue<int>("MaintainUser", index) == 1;
        bo.Ads = MainTable.GetFldValue<string>("Ads", index);
        bo.TaskErrRemind = MainTable.GetFldValue<string>("TaskErrRemind", index);
        bo.SmsLogin = MainTable.GetFldValue<int>("SmsLogin", index) == 1;
        bo.AdminCantViewLog = MainTable.GetFldValue<int>("AdminCantViewLog", index) == 1;
        bo.AdminCantDelLog = MainTable.GetFldValue<int>("AdminCantDelLog", index) == 1;
        bo.DBManageTool = MainTable.GetFldValue<string>("DBManageTool", index);
        bo.Version = MainTable.GetFldValue<string>("Version", index);
        bo.HideESHelper = MainTable.GetFldValue<int>("HideESHelper", index) == 1;

        return bo;
    }

    /// <summary>
    /// Builds the SMTP subset from row index. Property and column names differ in two places:
    /// EmailAccount is filled from the EmailSender column, and UseSSL from SmtpUseSSL.
    /// </summary>
    private ESSmtpSetting _GetBO_SmtpSetting(int index = 0)
    {
        ESSmtpSetting bo = new ESSmtpSetting();
        bo.UseSmtp = MainTable.GetFldValue<int>("UseSmtp", index) != 0 ? true : false;
        bo.SmtpServer = MainTable.GetFldValue<string>("SmtpServer", index);
        bo.SmtpPort = MainTable.GetFldValue<int>("SmtpPort", index);
        // SmtpAuth stays an int rather than a boolean, so values other than 0 and 1 pass through
        // unchanged.
        bo.SmtpAuth = MainTable.GetFldValue<int>("SmtpAuth", index);
        bo.UseSSL = MainTable.GetFldValue<int>("SmtpUseSSL", index) != 0 ? true : false;
        bo.EmailAccount = MainTable.GetFldValue<string>("EmailSender", index);
        bo.EmailAddress = MainTable.GetFldValue<string>("EmailAddress", index);
        bo.EmailPassword = MainTable.GetFldValue<string>("EmailPassword", index);
        bo.SmtpMaxNum = MainTable.GetFldValue<int>("SmtpMaxNum", index);
        bo.NickName = MainTable.GetFldValue<string>("NickName", index);

        return bo;
    }

    /// <summary>
    /// Returns a cESSysSetting with only FWSyscode and FWUrl filled. Every other property keeps its
    /// default, and ExistsInDB is not set here, unlike in _GetBO.
    /// </summary>
    private cESSysSetting _GetBO_FW(int index = 0)
    {
        cESSysSetting bo = new cESSysSetting();
        bo.FWSyscode = MainTable.GetFldValue<string>("FWSyscode", index);
        bo.FWUrl = MainTable.GetFldValue<string>("FWUrl", index);

        return bo;
    }

    /// <summary>
    /// Maps the six IM columns fetched by GetIm. The four switches use the != 0 rule, so any
    /// non-zero stored value counts as on.
    /// </summary>
    private ESImSetting _GetBO_ImSetting(int index = 0)
    {
        ESImSetting bo = new ESImSetting();
        bo.UseIm = MainTable.GetFldValue<int>("UseIm", index) != 0 ? true : false;
        bo.ImListenPort = MainTable.GetFldValue<int>("ImListenPort", index);
        bo.ImConnIpPort = MainTable.GetFldValue<string>("ImConnIpPort", index);
        bo.EnableETalk = MainTable.GetFldValue<int>("EnableETalk", index) != 0 ? true : false;
        bo.ImFileSend = MainTable.GetFldValue<int>("ImFileSend", index) != 0 ? true : false;
        bo.ImScreenShot = MainTable.GetFldValue<int>("ImScreenShot", index) != 0 ? true : false;

        return bo;
    }

    /// <summary>
    /// Maps the eight ShareDoc columns fetched by GetShareDocSetting. Ports and file paths are
    /// returned as stored, with no range or existence check.
    /// </summary>
    private ESShareDocSetting _GetBO_ShareDocSetting(int index = 0)
    {
        ESShareDocSetting bo = new ESShareDocSetting();
        bo.UseShareDoc = MainTable.GetFldValue<int>("UseShareDoc", index) != 0 ? true : false;
        bo.ShareDocSvrListenPort = MainTable.GetFldValue<int>("ShareDocSvrListenPort", index);
        bo.ShareDocSvrIpPort = MainTable.GetFldValue<string>("ShareDocSvrIpPort", index);
        bo.ShareDocUseSSL = MainTable.GetFldValue<int>("ShareDocUseSSL", index) != 0 ? true : false;
        bo.ShareDocSvrSSLPort = MainTable.GetFldValue<int>("ShareDocSvrSSLPort", index);
        bo.ShareDocSvrSSLIpPort = MainTable.GetFldValue<string>("ShareDocSvrSSLIpPort", index);
        bo.ShareDocSvrSSLCertFile = MainTable.GetFldValue<string>("ShareDocSvrSSLCertFile", index);
        bo.ShareDocSvrSSLKeyFile = MainTable.GetFldValue<string>("ShareDocSvrSSLKeyFile", index);

        return bo;
    }

    /// <summary>
    /// Fills row 0 for SetIm. Id is set to 1 so the update addresses the single settings row, and
    /// each boolean is stored as 1 or 0.
    /// </summary>
    private void _SetBO_ImSetting(ESImSetting x)
    {
        MainTable.SetFldValue("Id", 1, 1, 0);
        MainTable.SetFldValue("UseIm", x.UseIm ? 1 : 0);
        MainTable.SetFldValue("ImListenPort", x.ImListenPort);
        MainTable.SetFldValue("ImConnIpPort", x.ImConnIpPort);
        MainTable.SetFldValue("EnableETalk", x.EnableETalk ? 1 : 0);
        MainTable.SetFldValue("ImFileSend", x.ImFileSend ? 1 : 0);
        MainTable.SetFldValue("ImScreenShot", x.ImScreenShot ? 1 : 0);
    }

    /// <summary>
    /// Fills row 0 for SetShareDoc with Id 1 and the eight ShareDoc fields, storing the two
    /// booleans as 1 or 0.
    /// </summary>
    private void _SetBO_ShareDoc(ESShareDocSetting x)
    {
        MainTable.SetFldValue("Id", 1, 1, 0);
        MainTable.SetFldValue("UseShareDoc", x.UseShareDoc ? 1 : 0);
        MainTable.SetFldValue("ShareDocSvrListenPort", x.ShareDocSvrListenPort);
        MainTable.SetFldValue("ShareDocSvrIpPort", x.ShareDocSvrIpPort);
        MainTable.SetFldValue("ShareDocUseSSL", x.ShareDocUseSSL ? 1 : 0);
        MainTable.SetFldValue("ShareDocSvrSSLPort", x.ShareDocSvrSSLPort);
        MainTable.SetFldValue("ShareDocSvrSSLIpPort", x.ShareDocSvrSSLIpPort);
        MainTable.SetFldValue("ShareDocSvrSSLCertFile", x.ShareDocSvrSSLCertFile);
        MainTable.SetFldValue("ShareDocSvrSSLKeyFile", x.ShareDocSvrSSLKeyFile);
    }

    /// <summary>
    /// Fills the main row for SetOption from the general properties. The SMTP, IM, ShareDoc, AI and
    /// FW groups are left out because they have their own writers. Id uses the index argument, the
    /// four content fields pass index explicitly, and the remaining fields use the shorter overload
    /// without an index.
    /// </summary>
    private void _SetBO(cESSysSetting x, int index = 0)
    {
        MainTable.SetFldValue("Id", 1, 1, index);
        MainTable.SetFldValue("UseSMS", x.UseSms ? 1 : 0);
        MainTable.SetFldValue("UseIM", x.UseIm ? 1 : 0);
        MainTable.SetFldValue("Spec", x.Spec);
        MainTable.SetFldValue("SysPwd", x.SysPwd);
        MainTable.SetFldValue("TimeOut", x.TimeOut);
        MainTable.SetFldValue("TimeOutExceptionUsers", x.TimeOutExceptionUsers);
        // The content is handed over in the fifth argument with an empty value, the counterpart of
        // GetFldSource in _GetBO.
        MainTable.SetFldValue("LoginImage", "", index, false, x.LoginImage);
        MainTable.SetFldValue("LoginNewsUrl", x.LoginNewsUrl);
        MainTable.SetFldValue("LoginTitle", x.LoginTitle);
        MainTable.SetFldValue("CustomIcon", "", index, false, x.CustomIcon);
        MainTable.SetFldValue("UseOtpAuth", x.UseOtpAuth ? 1 : 0);
        MainTable.SetFldValue("OtpConfName", x.OtpConfName);
        MainTable.SetFldValue("OtpConf", "", index, false, x.OtpConf);
        MainTable.SetFldValue("SavePwd", x.SavePwdAllowed ? 1 : 0);
        MainTable.SetFldValue("UseNFS", x.UseNfs ? 1 : 0);
        MainTable.SetFldValue("LoginHeaderImage", "", index, false, x.LoginHeaderImage);
        MainTable.SetFldValue("LoginWindowCaption", x.LoginWindowCaption);
        MainTable.SetFldValue("RegUserEnabled", x.RegUserEnabled ? 1 : 0);
        MainTable.SetFldValue("RegEmailRequired", x.RegEmailRequired ? 1 : 0);
        MainTable.SetFldValue("RegEmailNotify", x.RegEmailNotify ? 1 : 0);
        MainTable.SetFldValue("ResetPwd", x.ResetPwd ? 1 : 0);
        MainTable.SetFldValue("HasLoginTitle", x.HasLoginTitle ? 1 : 0);
        MainTable.SetFldValue("ShowAutoLogin", x.ShowAutoLogin ? 1 : 0);
        MainTable.SetFldValue("ConsolidatedAccount", x.ConsolidatedAccount ? 1 : 0);
        MainTable.SetFldValue("DomainName", x.DomainName);
        MainTable.SetFldValue("AllowUrlRequest", x.AllowUrlRequest);
        MainTable.SetFldValue("SmsVerifyType", x.SmsVerifyType);
        MainTable.SetFldValue("SmsVerifyLength", x.SmsVerifyLength);
        MainTable.SetFldValue("SmsVerifyIgnoreCase", x.SmsVerifyIgnoreCase ? 1 : 0);
        MainTable.SetFldValue("LoginFp", x.LoginFp ? 1 : 0);
        MainTable.SetFldValue("IpList", x.IpList);
        MainTable.SetFldValue("Ads", x.Ads);
        MainTable.SetFldValue("TaskErrRemind", x.TaskErrRemind);
        MainTable.SetFldValue("SmsLogin", x.SmsLogin ? 1 : 0);
        MainTable.SetFldValue("AdminCantViewLog", x.AdminCantViewLog ? 1 : 0);
        MainTable.SetFldValue("AdminCantDelLog", x.AdminCantDelLog ? 1 : 0);
        MainTable.SetFldValue("DBManageTool", x.DBManageTool);
        MainTable.SetFldValue("HideESHelper", x.HideESHelper ? 1 : 0);
    }

    /// <summary>
    /// Fills row 0 for SetSmtp, writing EmailAccount into the EmailSender column and UseSSL into
    /// SmtpUseSSL.
    /// </summary>
    private void _SetBO_Smtp(ESSmtpSetting x)
    {
        MainTable.SetFldValue("Id", 1, 1, 0);
        MainTable.SetFldValue("UseSmtp", x.UseSmtp ? 1 : 0);
        MainTable.SetFldValue("SmtpServer", x.SmtpServer);
        MainTable.SetFldValue("SmtpPort", x.SmtpPort);
        MainTable.SetFldValue("SmtpAuth", x.SmtpAuth);
        MainTable.SetFldValue("SmtpUseSSL", x.UseSSL ? 1 : 0);
        MainTable.SetFldValue("EmailSender", x.EmailAccount);
        MainTable.SetFldValue("EmailAddress", x.EmailAddress);
        // EmailPassword is the only field here set through the longer overload, with
        // Enum_FldValueState.normal and a trailing false. The other SMTP fields use the short
        // form.
        MainTable.SetFldValue("EmailPassword", x.EmailPassword, 0, false, null, Enum_FldValueState.normal, false);
        MainTable.SetFldValue("SmtpMaxNum", x.SmtpMaxNum);
        MainTable.SetFldValue("NickName", x.NickName);
    }

    /// <summary>
    /// Writes the dictionary entries into consecutive sub-table rows 0, 1, 2 and so on, in the
    /// dictionary's enumeration order. For {1:30, 2:60}, row 0 gets OpId 1 with Interval 30 and row
    /// 1 gets OpId 2 with Interval 60. UpdTime is not set here, and an empty dictionary writes no
    /// rows.
    /// </summary>
    private void _Set_BO_SysOpInteval(Dictionary<int, int> sysOpInteval)
    {
        var tbl = SubTable("ES_SysOpInterval");
        var i = 0;
        foreach (var item in sysOpInteval)
        {
            // OpId uses the same call shape as Id in the main-table setters: the value given
            // twice, then the row number.
            tbl.SetFldValue("OpId", item.Key, item.Key, i);
            tbl.SetFldValue("Interval", item.Value, i);
            i++;
        }        
    }

    /// <summary>
    /// Loads the ES_SysOpInterval rows and returns a map from operation to interval, or null with
    /// the error set. The row count must equal cstSysOpNum. Each OpId is cast to
    /// CESEnum_SysOpInterval without checking that the enum defines it. A repeated OpId makes
    /// Dictionary.Add throw, and the catch turns that into null.
    /// </summary>
    public Dictionary<CESEnum_SysOpInterval, int> GetSysOpInteval()
    {
        try
        {
            var tbl = SubTable("ES_SysOpInterval");

            // No ClearValuesAndFilter or filter is applied here before GetList, unlike in the
            // main-table readers.
            var b = tbl.GetList(false, "", "");
            if (b == false)
            {
                ThrowError(tbl.ErrInfo);
            }

            // The check tests equality, so both 5 rows and 7 rows end here with a customised error
            // and null.
            if (tbl.RecordNum != cstSysOpNum)
            {
                SetErr("选项数量不足 @。", -1, CESEnum_ErrType.Customed);
                return null;
            }

            var sysOpTypeInterval = new Dictionary<CESEnum_SysOpInterval, int>();
            // Rows are read in the order GetList returned them. The resulting dictionary is keyed
            // by operation, so that order does not affect the result.
            for (var i = 0; i < tbl.RecordNum; i++)
            {
                var opId = tbl.GetFldValue<int>("OpId", i);

                sysOpTypeInterval.Add((CESEnum_SysOpInterval)opId, tbl.GetFldValue<int>("Interval", i));
            }

            return sysOpTypeInterval;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSettingRepo.GetSysOpInteval:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }


    /// <summary>
    /// Saves the operation intervals in one transaction. The table state is cleared, the map is
    /// written into sub-table rows, the sub table is updated, and a log entry is added before the
    /// commit. Keys are plain ints here, while GetSysOpInteval returns enum keys cast from the same
    /// stored OpId values.
    /// </summary>
    public bool SaveSysOpInteval(Dictionary<int, int> sysOpInteVal)
    {
        var blnSucc = false;
        try
        {
            // blnSucc is passed by reference to BeginTrans and CommitTrans and then to EndTrans in
            // the finally block. The finally block runs on every exit path, including exceptions
            // and early returns.
            BeginTrans(ref blnSucc);

            // Clearing first drops values and filters left on the shared tables by an earlier call
            // on this instance.
            ClearValuesAndFilter();
            var tbl = SubTable("ES_SysOpInterval");

            _Set_BO_SysOpInteval(sysOpInteVal);
            // The sub table is updated without arguments, unlike the main-table writers, which
            // pass a key and a column list.
            tbl.Update2DB();

            // This method logs through a newly created log repository connected with the inherited
            // state st, not through m_oESSysLogRepo.
            var oRepo = new ESSysLogRepo();
            oRepo.Connect(st);
            // Both text arguments of the log item come from the same resource id. The application
            // is recorded as ExcelClient and the type as a user operation, the same as in every
            // other logging writer here.
            var oLogItem = new ESLogItem(ResourceExternal.Name(36619), ResourceExternal.Name(36619), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            oRepo.Add(oLogItem);

            // The method returns whatever CommitTrans returns.
            return CommitTrans(ref blnSucc);
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo.SaveSysOpInteval:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blnSucc);
        }
    }

    /// <summary>
    /// 获取发送邮件相关的系统设置信息
    /// </summary>
    /// <returns></returns>
    public ESSmtpSetting GetSmtp()
    {
        // Fetches only the ten SMTP columns of the Id 1 row and maps them with _GetBO_SmtpSetting.
        // On any failure the error is stored and null is returned, so callers must test for null.
        try
        {
            ClearValuesAndFilter();

            // Every reader filters on Id 1, treating the main table as holding a single settings
            // row.
            MainTable.SetFilter("Id", 1);
            var b = MainTable.GetOne("UseSmtp,SmtpServer,SmtpPort,SmtpAuth,SmtpUseSSL,SmtpMaxNum,EmailSender,EmailAddress,EmailPassword,NickName");
            if (b == false)
            {
                // On failure the table's ErrInfo goes to ThrowError, and any exception raised
                // lands in the catch below, which prefixes the method name.
                ThrowError(MainTable.ErrInfo);
            }

            var o = _GetBO_SmtpSetting();

            return o;
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo.GetSmtp: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// 更新系统设置表
    /// </summary>
    /// <param name="smtpSetting"></param>
    /// <returns></returns>
    public bool SetSmtp(ESSmtpSetting smtpSetting)
    {
        // Writes the SMTP group and logs the change through m_oESSysLogRepo, all inside one
        // transaction.
        var blnSucc = false;
        try
        {
            BeginTrans(ref blnSucc);
            ClearValuesAndFilter();

            // _SetBO_Smtp puts Id 1 into row 0, so the update below is keyed on the single
            // settings row.
            _SetBO_Smtp(smtpSetting);

            // The update receives -1, the key column Id and an explicit column list, the same
            // shape as every other main-table writer. Adding an SMTP field means changing
            // _SetBO_Smtp, _GetBO_SmtpSetting, the GetSmtp column list and this list together.
            var b = MainTable.Update2DB(-1, "Id", "UseSmtp,SmtpServer,SmtpPort,SmtpAuth,SmtpUseSSL,EmailSender,EmailAddress,EmailPassword,SmtpMaxNum,NickName");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }

            // 增加日志
            var oLogItem = new ESLogItem(ResourceExternal.Name(36606), ResourceExternal.Name(36606), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            // The log entry is added before CommitTrans, inside the same try and transaction as
            // the update.
            m_oESSysLogRepo.Add(oLogItem);

            return CommitTrans(ref blnSucc);
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo.SetSmtp:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blnSucc);
        }
    }

    /// <summary>
    /// 获取系统表中有关超时时间的信息
    /// </summary>
    /// <returns></returns>
    public int GetTimeOut()
    {
        // Reads only the TimeOut column of row Id 1 and returns it as an int. On failure it
        // returns -1 with the error set.
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1);
            var b = MainTable.GetOne("TimeOut");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }

            // The value comes from row 0, the only row GetOne fills.
            return MainTable.GetFldValue<int>("TimeOut", 0);
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRpo.GetTimeOut:" + e.Message, CESEnum_ErrType.Customed);
            return -1;
        }
    }

    /// <summary>
    /// 获取系统表中有关IM信息
    /// </summary>
    /// <returns></returns>
    public ESImSetting GetIm()
    {
        // Fetches the six IM columns of row Id 1 and maps them with _GetBO_ImSetting. Returns null
        // with the error set on failure.
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1);
            var b = MainTable.GetOne("UseIm,ImListenPort,ImConnIpPort,ImFileSend,EnableETalk,ImScreenShot");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }

            var o = _GetBO_ImSetting();

            return o;
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo.GetIm: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// 获取系统表中有关ShareDoc信息
    /// </summary>
    /// <returns></returns>
    public ESShareDocSetting GetShareDocSetting()
    {
        // Fetches the eight ShareDoc columns of row Id 1 and maps them with
        // _GetBO_ShareDocSetting. Returns null with the error set on failure.
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1);
            var b = MainTable.GetOne(
                "UseShareDoc,ShareDocSvrListenPort,ShareDocSvrIpPort,ShareDocUseSSL,ShareDocSvrSSLPort,ShareDocSvrSSLIpPort,ShareDocSvrSSLCertFile,ShareDocSvrSSLKeyFile");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }

            var o = _GetBO_ShareDocSetting();

            return o;
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo.GetShareDocSetting: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// 设置系统表中关于IM部分信息
    /// </summary>
    /// <param name="im"></param>
    /// <returns></returns>
    public bool SetIm(ESImSetting im)
    {
        // Writes the six IM columns keyed on Id 1 in a transaction and logs the change through
        // m_oESSysLogRepo before committing.
        var blnSucc = false;
        try
        {
            BeginTrans(ref blnSucc);
            ClearValuesAndFilter();

            _SetBO_ImSetting(im);

            // The column list must match the fields _SetBO_ImSetting fills; a field missing from
            // it is not named in the update.
            var b = MainTable.Update2DB(-1, "Id", "UseIm,ImListenPort,ImConnIpPort,ImFileSend,EnableETalk,ImScreenShot");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }

            // 增加日志
            var oLogItem = new ESLogItem(ResourceExternal.Name(36608), ResourceExternal.Name(36608), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            m_oESSysLogRepo.Add(oLogItem);

            return CommitTrans(ref blnSucc);
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo.SetIm:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blnSucc);
        }
    }

    /// <summary>
    /// Writes the eight ShareDoc columns keyed on Id 1 in a transaction and logs the change before
    /// committing.
    /// </summary>
    public bool SetShareDoc(ESShareDocSetting x)
    {
        var blnSucc = false;
        try
        {
            BeginTrans(ref blnSucc);
            ClearValuesAndFilter();

            _SetBO_ShareDoc(x);

            // Same key and column-list shape as the other writers; these eight columns match both
            // _SetBO_ShareDoc and the GetShareDocSetting fetch list.
            var b = MainTable.Update2DB(-1, "Id", "UseShareDoc,ShareDocSvrListenPort,ShareDocSvrIpPort,ShareDocUseSSL,ShareDocSvrSSLPort,ShareDocSvrSSLIpPort,ShareDocSvrSSLCertFile,ShareDocSvrSSLKeyFile");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }

            // 增加日志
            var oLogItem = new ESLogItem(ResourceExternal.LoadResString(36623, "设置共享文档"),
                ResourceExternal.LoadResString(36623, "设置共享文档"),
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            // The log text comes from LoadResString with resource id 36623 and a fallback text,
            // while the other writers use ResourceExternal.Name.
            m_oESSysLogRepo.Add(oLogItem);

            return CommitTrans(ref blnSucc);
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo.SetIm:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blnSucc);
        }
    }

    /// <summary>
    /// 验证登录密码是否正确
    /// </summary>
    /// <param name="pwd"></param>
    /// <param name="md5"></param>
    /// <returns></returns>
    public bool CheckPwd(string pwd, bool md5 = false)
    {
        // Checks a password against the stored SysPwd. An empty stored value matches only an empty
        // input. Otherwise the stored text is SM4-decrypted and compared with the input's digest.
        // The result is true on a match and false with an error otherwise.
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFldValue("Id", 1, 1, 0);
            var b = MainTable.GetOne("SysPwd");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }

            var strPwd = MainTable.GetFldValue<string>("SysPwd", 0);
            // For example, with no SysPwd stored, both "" and null are accepted without any
            // decryption.
            if (string.IsNullOrEmpty(strPwd) && string.IsNullOrEmpty(pwd))
            {
                return true;
            }

            // Decryption undoes only the SM4 layer that SetPwd and ForgotPwd add, leaving the SM3
            // digest text.
            strPwd = DBHelper.DecryptSM4(strPwd);
            // With md5 true, the caller supplies an already computed digest and only its case is
            // raised to upper case. Otherwise the plain input is hashed with SM3_Str. The != below
            // is an ordinal, case-sensitive comparison, so the md5 branch matches only when the
            // stored digest text is upper case.
            var enPwd = md5 ? pwd.ToUpper() : DBHelper.SM3_Str(pwd);
            if (enPwd != strPwd)
            {
                // A mismatch sets error 30034 and returns false. Exceptions are reported
                // separately through the catch.
                SetErr(30034);
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            SetErr("Error In ES_SysInfoRepo.CheckPwd: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// 修改系统登录密码并保存至数据库
    /// </summary>
    /// <param name="oldPwd"></param>
    /// <param name="newPwd"></param>
    /// <returns></returns>
    public bool SetPwd(string oldPwd, string newPwd)
    {
        // Changes the system password only after verifying the old one. The new value is stored as
        // the SM4 encryption of its SM3 digest, inside a transaction, and the change is logged.
        var blnSucc = false;
        try
        {
            // CheckPwd is called with md5 false, so oldPwd must be plain text. It runs before
            // BeginTrans and leaves its own query state on MainTable.
            if (CheckPwd(oldPwd) == false)
            {
                // A failed check returns false after SetErr(36605), before any transaction starts.
                // The finally block then runs EndTrans with blnSucc still false.
                SetErr(36605);
                return false;
            }

            BeginTrans(ref blnSucc);
            // Clearing again after BeginTrans discards the state CheckPwd left on the table before
            // row 0 is filled for the update.
            ClearValuesAndFilter();

            MainTable.SetFldValue("Id", 1, 1, 0);
            // The stored value is SM3_Str(newPwd) encrypted with SM4 under the key given here.
            // CheckPwd reverses only the SM4 step and compares digests.
            MainTable.SetFldValue("SysPwd",
                DBHelper.EncryptSM4(DBHelper.SM3_Str(newPwd), "<SM4_KEY>"));
            var b = MainTable.Update2DB(-1, "Id", "SysPwd");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }

            // 增加日志
            var oLogItem = new ESLogItem(ResourceExternal.Name(36609), ResourceExternal.Name(36609), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            m_oESSysLogRepo.Add(oLogItem);

            return CommitTrans(ref blnSucc);
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSetting.SetPwd: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blnSucc);
        }
    }

    /// <summary>
    /// Resets the system password without the old one. The caller must instead supply a database
    /// password that lets the ESSystem database connection succeed.
    /// </summary>
    public bool ForgotPwd(string dbPwd, string newPwd)
    {
        var blnSucc = false;
        try
        {
            var svrIni = new ServerIni();
            // server.ini is read from AppContext.BaseDirectory. Its DBMS type, server, port, user,
            // driver type and entry database are reused for the connection test.
            svrIni.Read(AppContext.BaseDirectory + "server.ini");
            
            // CanConnect receives the result of EncryPwd, not dbPwd itself.
            var realPwd = svrIni.EncryPwd(dbPwd);
            var dbAgent = new DBAgent();
            // A successful CanConnect to ESSystem is the only check before the reset. On failure
            // the agent's ErrDesc becomes the error, false is returned and no transaction is
            // opened.
            if (!dbAgent.CanConnect(svrIni.dbmsType, svrIni.dbServer, svrIni.dbPort, "ESSystem", svrIni.dbUid,
                    realPwd, true, svrIni.driverType, DBHelper.GetDBDriver(svrIni.dbmsType), "", "",
                    svrIni.entryDb))
            {
                SetErr(dbAgent.ErrDesc, CESEnum_ErrType.Customed);
                return false;
            }

            BeginTrans(ref blnSucc);
            ClearValuesAndFilter();

            MainTable.SetFldValue("Id", 1, 1, 0);
            // The new password is stored exactly as SetPwd stores it, so CheckPwd verifies it the
            // same way.
            MainTable.SetFldValue("SysPwd",
                DBHelper.EncryptSM4(DBHelper.SM3_Str(newPwd), "<SM4_KEY>"));
            var b = MainTable.Update2DB(-1, "Id", "SysPwd");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }
            
            // 增加日志
            var oLogItem = new ESLogItem(ResourceExternal.Name(36609), ResourceExternal.Name(36609), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            // The same log resource as SetPwd is used, so a reset and a normal change produce the
            // same log text.
            m_oESSysLogRepo.Add(oLogItem);

            return CommitTrans(ref blnSucc);
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSetting.ForgotPwd: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blnSucc);
        }
    }

    /// <summary>
    /// 查询手机登录界面信息
    /// </summary>
    /// <returns></returns>
    public bool GetMbOption()
    {
        // Loads the mobile login-screen settings from row Id 1, refreshes the loginImage file
        // under IESWeb, and passes a cTpCustomSetting to CustomSetting.SetMbUiSetting. Returns
        // true on success, or false with the error set.
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1);
            var b = MainTable.GetOne("LoginNewsUrl,LoginTitle,LoginWindowCaption,SavePwd,LoginImage,Version");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }

            // Only whether the LoginImage content is empty is used, to set CustomNewsImg. The
            // image data itself is not written anywhere.
            var strImageByte = MainTable.GetFldSource("LoginImage", 0).ToString();
            // The copy under IESWeb is deleted and then replaced by the loginImage file from the
            // base directory. The copy comes from that file on disk, not from the content fetched
            // above. File.Copy without overwrite throws if the target exists, so the delete has to
            // come first. A missing source file makes File.Copy throw, and the method returns
            // false.
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar + "IESWeb" + Path.DirectorySeparatorChar + "loginImage");
            File.Copy(AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar + "loginImage", AppDomain.CurrentDomain.BaseDirectory +  "IESWeb" + Path.DirectorySeparatorChar + "loginImage");

            // ShowSavePwd follows the != 0 rule, so a stored 1 or 2 both show the save-password
            // option.
            var mbCusSetting = new cTpCustomSetting()
            {
                NewsUrl = MainTable.GetFldValue<string>("LoginNewsUrl", 0),
                WindowCaption = MainTable.GetFldValue<string>("LoginWindowCaption", 0),
                CustomNewsImg = string.IsNullOrEmpty(strImageByte) ? false : true,
                Title = MainTable.GetFldValue<string>("LoginTitle", 0),
                ShowSavePwd = MainTable.GetFldValue<int>("SavePwd", 0) == 0 ? false : true,
                Version = MainTable.GetFldValue<string>("Version", 0),
            };

            CustomSetting.SetMbUiSetting(mbCusSetting);

            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSetting.GetMbOption: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }


    /// <summary>
    /// 获取系统表中信息
    /// </summary>
    /// <returns></returns>
    public cESSysSetting GetOption(bool saveToFile = false)
    {
        // Loads the general settings from row Id 1. When saveToFile is true, it also publishes the
        // login-screen subset through CustomSetting.SetUiSetting for the current server. Returns
        // null with the error set on failure, including failures while publishing.
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1);
            var b = false;
            // When ExecOnWeb is true, the fetch leaves out the LoginImage and LoginHeaderImage
            // content columns; the other branch includes them. Apart from those two, both lists
            // name the same columns.
            if (ExecOnWeb())
            {
                b = MainTable.GetOne("UseSMS,UseIM,UseSmtp,Spec,SysPwd,TimeOut,LoginNewsUrl,LoginTitle,CustomIcon,UseOtpAuth,OtpConfName,OtpConf,SavePwd,UseNFS,LoginWindowCaption,RegUserEnabled,ResetPwd,HasLoginTitle,ShowAutoLogin,ConsolidatedAccount,DomainName,AllowUrlRequest,SmsVerifyType,SmsVerifyLength,SmsVerifyIgnoreCase,LoginFp,TimeOutExceptionUsers,IpList,MaintainUser,Ads,TaskErrRemind,RegEmailRequired,RegEmailNotify,SmsLogin,AdminCantViewLog,AdminCantDelLog,Version,HideESHelper");
            }
            else
            {
                b = MainTable.GetOne("UseSMS,UseIM,UseSmtp,Spec,SysPwd,TimeOut,LoginImage,LoginNewsUrl,LoginTitle,CustomIcon,UseOtpAuth,OtpConfName,OtpConf,SavePwd,UseNFS,LoginHeaderImage,LoginWindowCaption,RegUserEnabled,ResetPwd,HasLoginTitle,ShowAutoLogin,ConsolidatedAccount,DomainName,AllowUrlRequest,SmsVerifyType,SmsVerifyLength,SmsVerifyIgnoreCase,LoginFp,TimeOutExceptionUsers,IpList,MaintainUser,Ads,TaskErrRemind,RegEmailRequired,RegEmailNotify,SmsLogin,AdminCantViewLog,AdminCantDelLog,Version,HideESHelper");
            }

            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }
            // _GetBO maps row 0, so the CustomNewsImg and CustomHeaderImg flags below depend on
            // which column list was fetched.
            var o = _GetBO();

            if (saveToFile)
            {
                // Each Custom* flag only records whether the matching content string is non-empty.
                // LoginTypes comes from GetLoginTypes, which opens WxAppRepository and
                // DingAppRepository with the current state.
                var cusSetting = new cTpCustomSetting()
                {
                    NewsUrl = o.LoginNewsUrl,
                    WindowCaption = o.LoginWindowCaption,
                    HasLoginTitle = o.HasLoginTitle,
                    Title = o.LoginTitle,
                    CustomIcon = string.IsNullOrEmpty(o.CustomIcon) ? false : true,
                    CustomNewsImg = string.IsNullOrEmpty(o.LoginImage) ? false : true,
                    CustomHeaderImg = string.IsNullOrEmpty(o.LoginHeaderImage) ? false : true,
                    ShowSavePwd = o.SavePwdAllowed,
                    RegUseEnabled = o.RegUserEnabled,
                    ResetPwd = o.ResetPwd,
                    ShowAutoLogin = o.ShowAutoLogin,
                    ConsolidatedAccount = o.ConsolidatedAccount,
                    RegEmailRequired = o.RegEmailRequired,
                    LoginTypes = GetLoginTypes(o),
                    AdminCantViewLog = o.AdminCantViewLog,
                    AdminCantDelLog = o.AdminCantDelLog,
                    HideESHelper = o.HideESHelper
                };
                // Only entries with View 0 are republished. With [{View:0},{View:1}], only the
                // first is serialised back. If none remain, cusSetting.Ads keeps its default.
                // Malformed JSON throws, and the catch returns null for the whole call.
                if (!string.IsNullOrEmpty(o.Ads))
                {
                    var adList = JsonConvert.DeserializeObject<List<Ad>>(o.Ads);
                    adList = adList.Where(t => t.View == 0).ToList();
                    if (adList.Count > 0)
                    {
                        cusSetting.Ads = JsonConvert.SerializeObject(adList);
                    }
                }

                // The settings are passed together with st.server.
                CustomSetting.SetUiSetting(cusSetting, st.server);
            }
            return o;
        }
        catch (Exception e)
        {
            SetErr("Error In ESSysSetting.GetOption: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Builds a single LoginType for the current server, port and app. Its Types string lists extra
    /// login methods, each prefixed by a comma. SMS enabled with SmsLogin on, plus a scan-enabled
    /// Wx app, gives ",sms,wx"; with none enabled the string stays empty.
    /// </summary>
    public List<LoginType> GetLoginTypes(cESSysSetting oSetting)
    {
        var loginTypes = new List<LoginType>();
        var ltStr = "";
        //增加手机登录类型
        if (oSetting.UseSms && oSetting.SmsLogin)
        {
            ltStr += ",sms";
        }
        //增加微信扫码登录类型
        var oWxRepo = new WxAppRepository();
        // Each lookup connects its own repository with st and searches by the current login's
        // appId.
        oWxRepo.Connect(st);
        var wxInfo = oWxRepo.GetOneByAppId(st.loginInfo.appId);
        // The property pattern also rejects null, so a missing app and one with Id 0 are both
        // treated as not configured.
        if (wxInfo is { Id: not 0 } && wxInfo.ScanLogin)
        {
            ltStr += ",wx";
        }
        //增加钉钉扫码登录
        var oWxRepo2 = new DingAppRepository();
        oWxRepo2.Connect(st);
        var dingInfo = oWxRepo2.GetOneByAppId(st.loginInfo.appId);
        if (dingInfo is { Id: not 0 } &&  dingInfo.ScanLogin)
        {
            ltStr += ",ding";
        }
        
        // The returned list always holds exactly one entry.
        loginTypes.Add(new LoginType() { Server = st.server, Port = st.port, AppName = st.loginInfo.appName, Types = ltStr });

        return loginTypes;
    }

    /// <summary>
    /// 设置系统表中信息
    /// </summary>
    /// <param name="setting"></param>
    /// <returns></returns>
    public bool SetOption(cESSysSetting setting)
    {
        // Writes the general settings group from a cESSysSetting keyed on Id 1, in one transaction
        // and without a log entry.
        var blnSucc = false;
        try
        {
            BeginTrans(ref blnSucc);

            ClearValuesAndFilter();
            _SetBO(setting);

            // A field must appear both in _SetBO and in this list to be named in the update.
            // ResetPwd and DBManageTool are filled by _SetBO but written by their own methods,
            // ResetPwd and SetManageTool.
            var b = MainTable.Update2DB(-1, "Id", "UseSMS,UseIM,Spec,SysPwd,TimeOut,LoginImage,LoginNewsUrl,LoginTitle,CustomIcon,UseOtpAuth,OtpConfName,OtpConf,SavePwd,UseNFS,LoginHeaderImage,LoginWindowCaption,RegUserEnabled,HasLoginTitle,ShowAutoLogin,ConsolidatedAccount,DomainName,AllowUrlRequest,SmsVerifyType,SmsVerifyLength,SmsVerifyIgnoreCase,LoginFp,TimeOutExceptionUsers,IpList,Ads,TaskErrRemind,RegEmailRequired,RegEmailNotify,AdminCantViewLog,AdminCantDelLog,HideESHelper");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }

            return CommitTrans(ref blnSucc);
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo :" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blnSucc);
        }
    }

    /// <summary>
    /// 保存超时例外用户.
    /// </summary>
    /// <param name="xml"></param>
    /// <returns></returns>
    public bool SaveTimeOutExceptionUsers(string xml)
    {
        // Overwrites only TimeOutExceptionUsers on row Id 1 with the given text, in a transaction
        // and without a log entry. GetOption is the reader that fetches it.
        var blnSucc = false;
        try
        {
            BeginTrans(ref blnSucc);

            ClearValuesAndFilter();
            MainTable.SetFldValue("Id", 1, 1, 0);
            MainTable.SetFldValue("TimeOutExceptionUsers", xml);
            var b = MainTable.Update2DB(-1, "Id", "TimeOutExceptionUsers");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }
            return CommitTrans(ref blnSucc);
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo :" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blnSucc);
        }
    }

    /// <summary>
    /// 更新重置密码字段的值.
    /// </summary>
    /// <param name="resetValue"></param>
    /// <returns></returns>
    public bool ResetPwd(bool resetValue)
    {
        // Stores the boolean as 1 or 0 in the ResetPwd column only, with no log entry. GetOption
        // and GetOne read it back with the != 0 rule.
        var blnSucc = false;
        try
        {
            BeginTrans(ref blnSucc);

            ClearValuesAndFilter();
            MainTable.SetFldValue("Id", 1, 1, 0);
            MainTable.SetFldValue("ResetPwd", (resetValue ? 1 : 0));
            var b = MainTable.Update2DB(-1, "Id", "ResetPwd");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }

            return CommitTrans(ref blnSucc);
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo :" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blnSucc);
        }
    }

    /// <summary>
    /// Stores the given path text in DBManageTool on row Id 1, in a transaction and without a log
    /// entry. GetDBManageTool reads it back.
    /// </summary>
    public bool SetManageTool(string path)
    {
        var blnSucc = false;
        try
        {
            BeginTrans(ref blnSucc);

            ClearValuesAndFilter();
            MainTable.SetFldValue("Id", 1, 1, 0);
            MainTable.SetFldValue("DBManageTool", path);
            var b = MainTable.Update2DB(-1, "Id", "DBManageTool");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }

            return CommitTrans(ref blnSucc);
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo.SetManageTool:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blnSucc);
        }
    }

    /// <summary>
    /// 获得系统表中的信息
    /// </summary>
    /// <returns></returns>
    public cESSysSetting GetOne()
    {
        // Works like GetOption without the file output, but fetches a shorter list. DomainName,
        // AllowUrlRequest, the three SmsVerify fields, LoginFp, TimeOutExceptionUsers, IpList,
        // MaintainUser, Ads and SmsLogin are not fetched here, so callers that need those should
        // use GetOption.
        try
        {
            // This is the only reader that clears the error state before querying.
            ClearErr();
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1);
            var b = MainTable.GetOne("UseSMS,UseIM,UseSmtp,Spec,SysPwd,TimeOut,LoginImage,LoginNewsUrl,LoginTitle,CustomIcon,UseOtpAuth,OtpConfName,OtpConf,SavePwd,UseNFS,LoginHeaderImage,LoginWindowCaption,RegUserEnabled,ResetPwd,HasLoginTitle,ShowAutoLogin,ConsolidatedAccount,TaskErrRemind,RegEmailRequired,RegEmailNotify,AdminCantViewLog,AdminCantDelLog,Version,HideESHelper");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }
            var o = _GetBO();

            return o;
        }
        catch (Exception e)
        {
            SetErr("Error In ESSysSetting.GetOne: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// 获得防伪信息
    /// </summary>
    /// <returns></returns>
    public cESSysSetting GetFW()
    {
        // Fetches only FWSyscode and FWUrl from row Id 1 and returns them in an otherwise default
        // cESSysSetting. Returns null with the error set on failure.
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1);
            var b = MainTable.GetOne("FWSyscode,FWUrl");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }
            var o = _GetBO_FW();

            return o;
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo.GetFW: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Returns the stored DBManageTool text from row Id 1, or null with the error set on failure.
    /// </summary>
    public string GetDBManageTool()
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1);
            var b = MainTable.GetOne("DBManageTool");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }
            var o = MainTable.GetFldValue<string>("DBManageTool", 0);

            return o;
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo.GetDBManageTool: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }
    
    /// <summary>
    /// Maps the five AI columns. UseAi is on for any non-zero value, and ports and URLs are
    /// returned as stored.
    /// </summary>
    private ESAiSetting _GetBO_AiSetting(int index = 0)
    {
        ESAiSetting bo = new ESAiSetting();
        bo.UseAi = MainTable.GetFldValue<int>("UseAi", index) != 0 ? true : false;
        bo.AiUrl = MainTable.GetFldValue<string>("AiUrl", index);
        bo.AimPort = MainTable.GetFldValue<int>("AimPort", index);
        bo.AimPortSSL = MainTable.GetFldValue<int>("AimPortSSL", index);
        bo.McpSvrUrl = MainTable.GetFldValue<string>("McpSvrUrl", index);

        return bo;
    }

    /// <summary>
    /// Fills row 0 for SetAiSetting with Id 1, storing UseAi as 1 or 0.
    /// </summary>
    private void _SetBO_AiSetting(ESAiSetting x)
    {
        MainTable.SetFldValue("Id", 1, 1, 0);
        MainTable.SetFldValue("UseAi", x.UseAi ? 1 : 0);
        MainTable.SetFldValue("AiUrl", x.AiUrl);
        MainTable.SetFldValue("AimPort", x.AimPort);
        MainTable.SetFldValue("AimPortSSL", x.AimPortSSL);
        MainTable.SetFldValue("McpSvrUrl", x.McpSvrUrl);
    }
    
    /// <summary>
    /// Fetches the five AI columns of row Id 1 and maps them with _GetBO_AiSetting. Returns null
    /// with the error set on failure.
    /// </summary>
    public ESAiSetting GetAiSetting()
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1);
            var b = MainTable.GetOne(
                "UseAi,AiUrl,AimPort,AimPortSSL,McpSvrUrl");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }

            var o = _GetBO_AiSetting();

            return o;
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo.GetAiSetting: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// 设置系统表中关于Ai部分信息
    /// </summary>
    /// <param name="aiSetting"></param>
    /// <returns></returns>
    public bool SetAiSetting(ESAiSetting aiSetting)
    {
        // Writes the five AI columns keyed on Id 1 in one transaction. Unlike SetSmtp, SetIm and
        // SetShareDoc, it adds no log entry.
        var blnSucc = false;
        try
        {
            BeginTrans(ref blnSucc);
            ClearValuesAndFilter();

            _SetBO_AiSetting(aiSetting);

            // These columns match both _SetBO_AiSetting and the GetAiSetting fetch list; a new AI
            // field must be added to all three.
            var b = MainTable.Update2DB(-1, "Id", "UseAi,AiUrl,AimPort,AimPortSSL,McpSvrUrl");
            if (b == false)
            {
                ThrowError(MainTable.ErrInfo);
            }
            
            return CommitTrans(ref blnSucc);
        }
        catch (Exception e)
        {
            SetErr("Error in ESSysSettingRepo.SetAiSetting:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blnSucc);
        }
    }
}
