// Enums that only the web part names, and the web part's names for
// enums of the library.
global using CESEnum_RuleType = Enum_RuleType;
global using Enum_baseType = CESEnum_BaseType;
global using Enum_OrdType = CESEnum_OrdType;
global using Enum_SpecialBaseType = CESEnum_SpecialBaseType;

/// <summary>
/// Where the values of an input cell come from, as the mobile and web forms draw it.
/// </summary>
public enum CESEnum_InputDsType
{
    general, dropdown, tree, list, dynamic, signature, formControl, infoCollection, qrcode, qrEncode, hidden, locked, location,
    address, img, file, files,
}

/// <summary>
/// The messaging app a request comes from.
/// </summary>
public enum CESEnum_FromOtherApp
{
    ESApp, Wx, Ding, Fs,
}

public enum CESEnum_WxMenuType
{
    click, view,
}

/// <summary>
/// Edit style of a cell in the web form core.
/// </summary>
public enum CESEnum_ESWebCoreEditStyle
{
    textbox, dropdown, tree, list, dynamic, k2dBarcodeUseTypeDecode, k2dBarcodeUseTypeEncode, sign, infoCollection, formControl,
}

/// <summary>
/// Kind codes of a cell that the mobile form sends to the client.
/// </summary>
public enum CESEnum_bt
{
    am, an, aq, aN, aU, aX, aml, amb, amg, amk,
}

public enum ESEnum_RuleTrigger
{
    手动, 时间间隔, Web前端发起,
}

public enum Enum_Hm
{
    Hm_None, Hm_LeftLoop, Hm_TopLoop,
}

public enum Enum_Auto
{
    SSToWpsAfterCal,
}

public enum CESEnum_AuthType
{
    // a folder grant's USER_OR_ROLE (ESDmAuth: 0 role, 1 user, 2 manager); a department is none of them
    ESAUTH_TYPE_USER = 1, ESAUTH_TYPE_DEPT = 3,
}

public enum CESEnum_definedOpType
{
    en_defOp_case_begin, en_defOp_case_save,
}

public enum CESEnum_WorkFlowNo
{
    NoError,
}

/// <summary>The mobile login's verification code (MbLoginController): SetVerCode and SendVerCode take it as the minutes
/// the code stays valid, as the web login's own codes (5).</summary>
public enum CESEnum_VerCodeType
{
    iEw = 5,
}

/// <summary>Edition numbers of the web (loginInfo.feature, CESEnum_Feature's scale). ESEA is what the mobile login's
/// pre-login connection carries while it reads the user and queues a verification code; nothing on that path reads it.</summary>
public static class CConst_ESWebFeature
{
    public const int ESEA = (int)CESEnum_Feature.xz;
}

public enum CESEnum_SuperRuleType
{
    TableRule,
}

public enum CESEnum_ResponeType
{
    Interface,
}

public enum CESEnum_DGB
{
    OpNew, OpModify,
}

public enum CESEnum_AclRoleId
{
    Normal,
}

public enum Enum_RelaInfoType
{
    qry_filter,
}

public enum Enum_LocType
{
    Loc_R,
}

public enum ESEnum_opType
{
    EsAfterQuery,
}

public enum ESEnum_SoftNo
{
    multiWFServer,
}

public enum CESEnum_SchPubBanner
{
    myFollow,
}

public enum CESEnum_MbMicroClient
{
    Ding,
}

/// <summary>
/// Op code (eSop) of a push message to the browser; the web part sends msgInMes when a session leaves (logout, change of application).
/// </summary>
public enum MesopType
{
    msgInMes,
}

/// <summary>
/// The client kind handed to the licence library (isWeb): the web part's calls pass 1.
/// </summary>
public enum ClientType
{
    Web = 1,
}

/// <summary>
/// The ACL entry kinds of an object (cBOAci.AuthBy): 0 by role, 1 by user.
/// </summary>
public static class AclDefinition
{
    public enum AclBase
    {
        ByRole = 0,
        ByUser = 1,
    }
}

/// <summary>
/// The kind of a read-scope entry ("fieldId:kind" in cBOAci_TmpRead.ByFlds, read by cACMgr as CESEnum_DataScopeType)
/// that names no template field: the expression entry ("0:4"), which a template copy keeps as it is.
/// </summary>
public enum CESEnum_FldType
{
    MapField = CESEnum_DataScopeType.byExpr,
}

/// <summary>
/// Which op types the designer's object list takes (CESType_FilterObj.OpType); GetAllForDesigner
/// takes every op type below 0, as BaseController.GetDgnCbos asks for the same list.
/// </summary>
public static class CESEnum_BoFilterOpType
{
    public const int InternalAndPermission = -1;
}

/// <summary>
/// What a mobile function opens, as the mobile designer names it (ES_MbFunc.LinkType): a form, or a
/// data table opened as a query sheet.
/// </summary>
public enum MbFuncLinkType
{
    Form = MbFunctionLinkType.Template, AskSheet = MbFunctionLinkType.Query,
}

/// <summary>
/// Where a field name is written (Util.FormatFldName): in a DataTable.Select expression.
/// </summary>
public enum FormPos
{
    Selecter,
}
