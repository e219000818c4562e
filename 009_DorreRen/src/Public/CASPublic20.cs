/*
 * Declares numeric code sets used across the program: grid and tree node kinds, service and
 * security setting numbers, grid column types and edit styles, subscription scope and sub-server
 * columns, paging moves, resource string ids and SMS platforms. The enums carry only names and
 * numbers, so renumbering a member changes the meaning of any integer that holds it.
 */
namespace DorreRen.Public
{
    /// <summary>
    /// esDate is an alias of DateToChar, so both are 0 and NumToChar is 1.
    /// </summary>
    public enum CESEnum_CastType { NumToChar = 1, DateToChar = 0, esDate = DateToChar };

    public enum GridType
    {
        None, App, ds, ds_App, ds_foreign, ds_his, Task, Service, Log, Sess, sms, mail, eFileServer,
        eHostDir, smsRecv, mailFailed, mailWait, im, user, Safe, AiModelParam, AiCozeParam, AiLog,
        LogTask
    }

    /// <summary>
    /// Numbered from 1 in order, so smtpService is 3 and ESBIService is 11.
    /// </summary>
    public enum ServiceNo { sysService = 1, smsService, smtpService, promptService, sysOption, OpInterval, NFSService, ShareDocService ,AiService,
        ESWebService ,ESBIService }

    public enum SafeNo
    {
        safePwd = 1,
        safeAcl,
        safeTmp,
        safeIp

    }

    public enum CESEnum_Safe { ID = 1, Name };
    public enum CESEnum_edition { cn = 1, en, tw };

    #region UI相关
    public enum CESEnum_GridColDataType { eColIsString, eColIsInt, eColIsDecimal, eColIsDate };
    public enum CESEnum_GridColEditStyle
    { eStyleGeneral,
        eStyleText,
        eStyleCheckBox,
        eStyleDropDown,
        eStylePopup,
        eStylePopDate,
        eStyleImage,
        eStyleLink
    }
    #endregion

    public enum CESEnum_Service { ID = 1, Name, Setting, Status };

    public enum NodeType
    {

        /// <summary>
        /// 001 is plain decimal 1 in C#, and each later member counts on by one, so nodApps is 2.
        /// </summary>
        nodRoot = 001, nodApps, noddss, nodDs, nodSrv, nodTask, nodBackup,
        nodLog, nodSess, nodLog_sms, nodLog_mail, nodLog_general, nodDs_App, nodDs_Foreign, nodDs_His, nodsms,
        nodSms_wait, nodSms_succ, nodSms_fail, nodSmRecv, nodmail, nodmail_wait, nodmail_succ,
        nodlog_today, nodlog_week, nodlog_month, nodlog_result, nodNFS, nodNFS_FileServer,
        nodmail_today, nodmail_week, nodmail_month, nodmail_result, nodmail_fail,
        nodIm, 
        nodImWait, nodImWaitNormal, nodImWaitWx,
        nodImSucc, nodImSuccNormal, nodImSuccNormalToday, nodImSuccNormalWeek, nodImSuccNormalMonth,
        nodImSuccWx, nodImSuccWxToday,nodImSuccWxWeek,nodImSuccWxMonth,
        nodImFail, nodImFailNormal,nodImFailWx,
        nodImResult,
        nodTaskSch,nodTaskSchCom,nodTaskSchWait,nodTaskSchResult,nodStats,nodStatsLogin,
        nodGlobal,nodOrg,nodDept,nodUser,nodUserDept,nodSafe,nodLoginLog,nodAiParam,nodAiModelParam,nodAiCoze,nodAiCozeParam,nodAiLog,
        nodBackupLog
    }

}
namespace DorreRen.ViewModels
{
    /// <summary>
    /// Counting from 1, FilterSpec is 8.
    /// </summary>
    public enum CESEnum_Scope { RtName = 1, FilterDesc, Direction, SsId, SubServerId, SyncId, RtId, FilterSpec };

    /// <summary>
    /// SubServerNo_0 is 5, not 0.
    /// </summary>
    public enum CESEnum_SubServer { SubServerNo = 1, SubServerName, SubscribeScope, SubServerId, SubServerNo_0 };

    public enum PageOpt
    {
        /// <summary>
        /// Zero-based: PagePrev is 1, PageNext 2, PageLast 3.
        /// </summary>
        PageFirst = 0,
        PagePrev,
        PageNext,
        PageLast
    }

    /// <summary>Resource string ids; each member's number is the id LoadResString looks up.</summary>
    public enum CResStringID { R52794 = 52794, R52797 = 52797, R52798 = 52798 }

    /// <summary>SMS platforms of frm_SmsMakeUrl; the number is the platformId stored in the settings (list index plus one).</summary>
    public enum SmsPlatform { smsCn = 1, sanshiba, duanxinCm, SMSService, yunMAS, syrariaSms, aliYunSms, tencentSms }
}
