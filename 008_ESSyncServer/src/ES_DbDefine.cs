using System;

/// <summary>
/// Selects which field is used to choose the documents in a DM query.
/// </summary>
public enum CESENUM_DMDOCS_FILTER
{
    kFilterRepositoryId = 0,
    kFilterFolderId = 1,
    kFilterFolderIdIncludeSubDir = 2,
    kFilterRcIdBeLinked = 3,
    kFilterDocIds = 4,
    kFilterDocIdGetLinkDocs = 5,
    kFilterDocIdGetDependDocs =6,
    kFilterDocIdGetBeDependDocs =7,
    DOC_REPOSITORYID = kFilterRepositoryId, ESENUM_DMDOCS_FILTER_IN_DM = kFilterRepositoryId,
    ESENUM_DMDOCS_FILTER_IN_FOLDER = kFilterFolderId, ESENUM_DMDOCS_FILTER_IN_CHILD_FOLDER = kFilterFolderIdIncludeSubDir,
    ESENUM_DMDOCS_FILTER_HAS_RELA = kFilterRcIdBeLinked, ESENUM_DMDOCS_FILTER_IN_DOCS = kFilterDocIds,
    ESENUM_DMDOCS_FILTER_HAS_LINK = kFilterDocIdGetLinkDocs, ESENUM_DMDOCS_FILTER_DEPEND_ON_OTHER = kFilterDocIdGetDependDocs,
    ESENUM_DMDOCS_FILTER_BE_DEPEND_ON = kFilterDocIdGetBeDependDocs,
}

public enum CESENUM_DMDOC_STATE
{
    kDmDocStateReadonly = 0,
    kDmDocStateCheckedout = 1,
    ESENUM_DMDOC_STATE_NORMAL = kDmDocStateReadonly, ESENUM_DMDOC_STATE_CHECKOUT = kDmDocStateCheckedout,
}

public enum CESENUM_DMLOG_OBJTYPE
{
    kObjUnknow= 0,
    kObjIsRepository = 1,
    kObjIsFolder= 2,
    kObjIsDoc = 3,
    kObjIsBaseLine= 4,
    ESENUM_DMLOG_OBJTYPE_Repo = kObjIsRepository, ObjectRepository = kObjIsRepository, ObjectFolder = kObjIsFolder,
    FOLDER = kObjIsFolder, ESENUM_DMLOG_OBJTYPE_DOC = kObjIsDoc, ObjectDoc = kObjIsDoc, DOC = kObjIsDoc,
    BaseLine = kObjIsBaseLine,
    ESENUM_DMLOG_REP = kObjIsRepository, ESENUM_DMLOG_FOLDER = kObjIsFolder, ESENUM_DMLOG_DOC = kObjIsDoc,
}

public enum CESENUM_DMLOG_OPTYPE
{
    kDmLogOpUnknow = 0,
    kDmLogOpAdd = 1,
    kDmLogOpUpdate = 2,
    kDmLogOpDelete = 3,
    kDmLogOpCheckOut = 4,
    kDmLogOpCancelCheckOut = 5,
    kDmLogOpCheckIn = 6,
    kDmLogOpBackUp = 7,
    kDmLogOpTransfer = 8,
    kDmLogOpChangeFolder = 9,
    kDmLogOpOnlineOpen = 10,
    Add = kDmLogOpAdd, ESENUM_DMLOG_OPTYPE_NewRepo = kDmLogOpAdd, ESENUM_DMLOG_OPTYPE_UPLOAD = kDmLogOpAdd,
    UPD = kDmLogOpUpdate, ESENUM_DMLOG_OPTYPE_UpdateRepo = kDmLogOpUpdate, ESENUM_DMLOG_OPTYPE_RENAME = kDmLogOpUpdate,
    Del = kDmLogOpDelete, ESENUM_DMLOG_OPTYPE_DELETE = kDmLogOpDelete, ESENUM_DMLOG_OPTYPE_DeleteRepo = kDmLogOpDelete,
    ESENUM_DMLOG_OPTYPE_CHECKOUT = kDmLogOpCheckOut, ESENUM_DMLOG_OPTYPE_CANCEL_CHECKOUT = kDmLogOpCancelCheckOut,
    ESENUM_DMLOG_OPTYPE_CHECKIN = kDmLogOpCheckIn, ESENUM_DMLOG_OPTYPE_RepoBackup = kDmLogOpBackUp,
    ESENUM_DMLOG_OPTYPE_RepoTransfer = kDmLogOpTransfer, ESENUM_DMLOG_OPTYPE_MOVE = kDmLogOpChangeFolder,
    Read = kDmLogOpOnlineOpen,
}

public enum CESEnum_AclType
{
	CreDir=1,
	DownLoadFile=2,
	DownLoadFolder=3,
	UpLoadFile=4,	// 上传文件
	UpLoadFolder=5,	// 上传文件夹
}

public enum CESEnum_AppNo
{
    AdminConsole = 0, //管理器
    ExcelClient = 1, //Excel客户端
    Web = 2, //BS客户端
    WebUpload = 3, //BS上传
    SysConsole = 4, //系统控制台
    Service = 5,    // es服务
	MiviBex = 6,		// MiviBex
    SylkBrowser = 7,    // the client GetCss exempts from the template permit; no program here applies as it
    esAppES = Service, ESENUM_APPNO_CORE = Service, WebServer = Web, WebClient = Web, ESDms = Web,
    WebService = WebUpload,
    AppNo_Server = Service, appES = Service, APP_TASK = Service, RtData = Web, esAPPAppserverESWEB = Web, esw = Web, MP = Web,
    sys = SysConsole, none = AdminConsole,
    sys2 = SysConsole,
}

public enum CESEnum_AttchFldType
{
    None = 0,  //不是比例尺或比例联动字段
    ComputeFld = 1,  //比例尺字段
    JoinFld = 2,  //比例联动字段
    Computed = ComputeFld, Static = JoinFld,
}

/// <summary>
/// Values start at 1, so a default of 0 matches no layout.
/// </summary>
[Serializable]
public enum CESEnum_BGImgLayout
{
    Tile = 1,
    Center = 2,
    Stretch = 3,
    Zoom = 4,
    Fill = 5,
    ESLO_CENTER = Center,
}

/// <summary>
/// The values are powers of two, so scopes can be combined as bit flags. Example: OptLog | ImLog =
/// 5.
/// </summary>
public enum CESEnum_BKLogScope
{
	OptLog = 1,
	LoginLog = 2,
	ImLog = 4,
	MailLog = 8,
	SmsLog = 16,
}

public enum CESEnum_BannerBuiltInId
{
	Custom = 0,
	Navigation = 1,
	System = 2,
	Design = 3,
	RepCaseData = 4,
	NFS = 5,
	DocManage = 6,
	BI = 7,
}

public enum CESEnum_BaseType
{
    esBaseTypeNum = 1,
    esBaseTypeString = 2,
    esBaseTypeDate = 3,
    esBaseTypePic = 6,
    esBaseTypeLink = 7,
    esBaseTypeNText = 8,
    esBaseTypeFpTmp = 11,
    esBaseTypeBool = 4, esBaseTypeChar = esBaseTypeString, esBaseTypeVarchar = esBaseTypeNText,
    esBaseTypeFormProp = esBaseTypeFpTmp,
    bsUploadImg = esBaseTypePic, bsLink = esBaseTypeLink,
    None = 0, Float = 5,
    Number = esBaseTypeNum, esNum = esBaseTypeNum, eBT_NUMBER = esBaseTypeNum, decBase = esBaseTypeNum, cesbtNumber = esBaseTypeNum,
    cetFloat = Float, cetInteger = esBaseTypeNum, NumBT = esBaseTypeNum, 数值 = esBaseTypeNum, Double = esBaseTypeNum,
    eInteger = esBaseTypeNum, FLD_INTNUM = esBaseTypeNum, digitalfield = esBaseTypeNum, Decimal = esBaseTypeNum,
    Boolean = esBaseTypeBool, Bool = esBaseTypeBool, Num = esBaseTypeNum, Int = esBaseTypeNum,
    String = esBaseTypeString, cetString = esBaseTypeString, FLD_CHAR = esBaseTypeString, TextBox = esBaseTypeString,
    characterfield = esBaseTypeString, esText = esBaseTypeString, Text = esBaseTypeString, enText = esBaseTypeString,
    cesbtText = esBaseTypeString, cesbtVar = 15, FLD_TEXT = esBaseTypeNText, SZD = esBaseTypeString,
    OPT = esBaseTypeString, cSysFld = esBaseTypeString, cSysWFld = esBaseTypeString,
    Date = esBaseTypeDate, DateTime = esBaseTypeDate, esDateTime = esBaseTypeDate, eBT_DATETIME = esBaseTypeDate,
    dateBase = esBaseTypeDate, ESEnum_BaseDate = esBaseTypeDate, FLD_DATE = esBaseTypeDate, datefield = esBaseTypeDate,
    timefield = esBaseTypeDate, Datetime = esBaseTypeDate, EsDate = esBaseTypeDate, cesbtDate = esBaseTypeDate,
    cesbtTime = 16, cesbtDateTime = 17, Trigger = esBaseTypeDate, DateTable = esBaseTypeDate,
    Pic = esBaseTypePic, Image = esBaseTypePic, picFile = esBaseTypePic, esImage = esBaseTypePic, 图片 = esBaseTypePic,
    FLD_IMAGE = esBaseTypePic, Picture = esBaseTypePic, eImg = esBaseTypePic, 图像 = esBaseTypePic, BT_PICTURE = esBaseTypePic,
    EditPic = esBaseTypePic, MemoPic = esBaseTypePic, cImgFld = esBaseTypePic, ePic = esBaseTypePic, EsPic = esBaseTypePic,
    esQROnly = esBaseTypePic, esQRW = esBaseTypePic, esSignature = esBaseTypePic,
    File = esBaseTypeLink, linkFile = esBaseTypeLink, BtAnnex = esBaseTypeLink, BtLink = esBaseTypeLink, Link = esBaseTypeLink,
    FLD_FILE = esBaseTypeLink, FLD_MFILE = esBaseTypeLink, 文件 = esBaseTypeLink, enAttach = esBaseTypeLink,
    WebUrl = esBaseTypeLink, FileBlob = esBaseTypeLink, eBT_FILE = esBaseTypeLink, LinkFile = esBaseTypeLink,
    esLink = esBaseTypeLink, Attach = esBaseTypeLink, cAttFld = esBaseTypeLink, smileBaseType_linkSelect = esBaseTypeLink,
    超链接 = esBaseTypeLink, eBT_CalcToFile = esBaseTypeLink, eLink = esBaseTypeLink,
    esLongTextHTML = esBaseTypeNText, MEMO = esBaseTypeNText, cetMemo = esBaseTypeNText, MultiText = esBaseTypeNText,
    ExAttr = esBaseTypeFpTmp,
    esTypeFingerPrint = 12, esType2dBarcode = 13, esTypeEncode = 14,
    esTypeNone = None, esTypeString = esBaseTypeString, esTypeDouble = esBaseTypeNum, esTypeDateTime = esBaseTypeDate,
    esTypeLink = esBaseTypeLink, esTypeLob = esBaseTypeNText,
}

//文件用途，用于区分表单图片还是用于添加属性图片
public enum CESEnum_CasePicUseFor
{
  caseForm = 0,
  addProp = 1
}

public enum CESEnum_CompOp
{
    opEqual = 1,
    opNotEqual = 2,
    opGT = 3,
    opGE = 4,
    opLT = 5,
    opLE = 6,
    opBetween = 7,
    opLike = 8,
    opNotNull = 9,
    opNull = 10,
    opRepeat = 11,
    opCount = 12,
    opIn = 13,
    opGreater = opGT, opGreaterEqual = opGE, opLess = opLT, opLessEqual = opLE, le = opLE, between = opBetween,
}

public enum CESEnum_CrossTabMark
{
    Data = 0,
    Row = 1,
    Col = 2,
}

/// <summary>
/// 交叉表统计类型
/// </summary>
public enum CESEnum_CrossTabShowType
{
    /// <summary>
    /// 弹出数据条数
    /// </summary>
    ByDataCount = 0,
    /// <summary>
    /// 以行列交叉点
    /// </summary>
    ByRowCol = 1,
    Total = ByDataCount, Pri = ByDataCount, ESEnum_CrossTabShowType_CrossTab = ByRowCol, ColTab = ByRowCol,
}

/// <summary>
/// Base numbers for custom error code ranges. ErrDBUtility and ErrDept share 1000, so a code in
/// that range cannot tell the two apart.
/// </summary>
public enum CESEnum_CustomErrStart
{
    ErrDBUtility = 1000,

    ErrBO = 200,
    ErrBOTable = 10100,
    ErrBoSet = 10200,
    ErrBOList = 10400,
    ErrDept = 1000,
    ErrUser = 1100,
    ErrRole = 1200,
    ErrHome=55600,
    ErrRoleGroup = 55400,
    ErrRoleClass = 60100,
    ErrGlobalSafe = 3000,
    ErrTmpSafe = 33300,
    ErrSession=55500,
    ErrDataDomain=4400,
    ErrAutoId=1500,
    ErrRule=6300,
    ErrRuleAgent = 37200,
    ErrStdDropdown=38700,
    ErrStdList=36000,
    ErrStdTree=37100,
    /// <summary>
    /// Related areas use different bases; no ordering between the values is implied.
    /// </summary>
    ErrRuleQryFillManner=35600,  // 取值方式类的专题设置数据域出错
    ErrWebApi=85800,
    ErrStdFormControl= 86100,  // 复选框 单选框的专题设置数据域出错


    ErrNothing = 0
}

public enum CESEnum_DBTransType
{
    NotUseTrans = 0,
    LocalTrans = 1,
    DistributedTrans = 2,
}

// ES DM 服务端返回 错误编码
public enum CESEnum_DM_Err
{
    /// <summary>
    /// These numbers are error codes returned by the server, so existing values must not change.
    /// </summary>
    kCesErrBoConnNotExists = 10000,  //连接对象为null

    kCesErrNfsWrapperFnConnect = 20201,  // 要连接的nfs资源还没有连接
    kCesErrNfsWrapperFnMk = 20202, // 创建文件或文件夹出错
    kCesErrNfsWrapperFnUploadFile = 20203, // 上传文件出错
    kCesErrNfsWrapperFnRenameFile = 20204, // 重命名文件出错
    kCesErrNfsWrapperFnDownFile = 20205, // 下载文件出错
    kCesErrNfsWrapperFnCopyFileTo = 20206, // 复制文件出错
    kCesErrNfsWrapperFnDeleteFile = 20207, // 删除文件出错
    kCesErrNfsWrapperFnRenameFolder = 20208, // 重命名文件夹出错
    kCesErrNfsWrapperServerPort = 20209, //客户端连接服务端端口没找到
    kCesErrNfsWrapperDownLoad = 20210,  //下载文件。创建文件夹、打开文件出错

    kCesErrDmFolderNotExists = 20011, // 文件夹不存在
}

/// <summary>
/// DM文档专用属性列
/// 与 DM.CESENUM_DOCCOLS_DM 一致
/// </summary>
public enum CESEnum_DOCCOLS_DM
{
    Image=1,
    Id=2,
    CheckOutById=3,
    FolderId=4,
    DMId=5,
    PathId=6,
    DocName=7,
    Path=8,
    FileName=9,
    DocType=10,
    State=11,
    VersionDM=12,
    OperateTime=13,
    CopyLoc=14,
    CheckoutByName=15,
    CreatorName=16,
    CreateTime=17,
    OperatorName=18,
    Size=19,
    Flag = 20,
    DMTvType = 21,
    COL_DOCNAME = DocName, COL_PATH = Path, COL_FILENAME = FileName, COL_CAXDOCTYPE = DocType, COL_STATE = State,
    COL_VERSION = VersionDM, COL_OPERATETIME = OperateTime, COL_LOCALREV = CopyLoc, COL_CHECKOUT = CheckoutByName,
    COL_CREATOR = CreatorName, COL_CREATETIME = CreateTime, COL_OPERATOR = OperatorName, COL_SIZE = Size,
}

public enum CESEnum_DataFormat_UseRange
{
  OnlyData = 0, // 只设置数据区域
  OnlyTitle = 1, // 只设置标题行
  All = 2 // 数据、标题行都设置
}

public enum CESEnum_DataFormat_Usefor
{
  Tmp = 0 , // 用于amis表格
  Word = 1, // 用于word表格
  Qry = 2, // 用于amis查询
  Shape = 3, // 用于柱状图等
  AttchFld = 4, // 比例尺和比例联动，将所有比例尺或比例联动单独归一层
  View = 5, // 视图设置
}

public enum CESEnum_DsType
{
    AppDb = 0,
    ForeignDB = 1,
    Apphisdb = 2,
    fromValSet = 3,
    ESDT_DATABASE = AppDb,
}

public enum CESEnum_DynamicLayout
{
    Flat = 0,
    Compant = 1,
    TableFldAsLabel = Flat,
}

public enum CESEnum_ExportFileType
{
    WordOrExcelOnly = 0,  // 只导出 Word 或Excel
    PdfOnly = 1, // 导出 Pdf
    All = 2, // 都导出
    Excel = WordOrExcelOnly, Word = WordOrExcelOnly, eWXW_Excel = WordOrExcelOnly, eWXW_Word = WordOrExcelOnly,
    cstEft_word = WordOrExcelOnly, pdf = PdfOnly, Pdf = PdfOnly, cstEft_pdf = PdfOnly,
    拒绝导出_需要选择本地存储后下载并在本地打开_Excel文件转PDF文件 = PdfOnly, Auto = All, WordAndPdf = All, eWXW_Both = All,
    excel_pdf = All, cstEft_pdf_word = All, 允许灵活配置 = All,
}

public enum CESEnum_FWSendState
{
    /// <summary>
    /// -1 is a query filter that matches every state; it is not a state a record can hold.
    /// </summary>
    All = -1,
    Wait = 0,
    Succ = 1,
    Fail = 2,
    Prepare = Wait,
}

public enum CESEnum_FldMeanForFpMatch
{
  kMatchUserName = 0,
  kMatchUserLogin = 1,
  kMatchDeptNo = 2,
  kMatchDeptFullName = 3,
  kMatchRoleName = 4
}

public enum CESEnum_FontClass
{
    Normal = 1,
    Numerial = 2,
    DateTime = 3,
    Time = 4,
    Custom = 5
}

public enum CESEnum_FontDateTimeType
{
    Format1 = 1,
    Format2 = 2,
    Format3=3,
    Format4=4,
    Format5=5,
    Format6=6,
    Format7=7,
    Format8=8,
    Format9=9
}

public enum CESEnum_FontTimeType
{
    Format1 = 1,
    Format2 = 2,
    Format3 = 3,
    Format4 = 4,
    Format5 = 5,
    Format6 = 6,
    Format7 = 7,
    Format8 = 8,
}

public enum CESEnum_IMesop
{
	esopNone = 0,
	esopLogin = 1,
	esopLogout = 2,
	esopSubmitWi = 3,
	esopDelWi = 4,
    esopSchChange=5,
    esopSesTerminate=6,
    esopServiceStop=7, 
    esopSessionTimeout=8,
    esopTerminateIP=9,
    esopUntreadWi=10,  // 撤回
    esopRuleMessageApply=11, // 消息应用
    esopImMsg=12, // 普通即时消息
    esopFw=13, // FW邮件
	None = esopNone, esopNull = esopNone, esopES_NULL = esopNone,
	ESDB_BKFresh = 14, AutoTask = 15, PurviewChanged = 16, RefreshSysSet = 17, imEsReg = 18, imEsUnReg = 19,
	CESTypeRefeshCheckList = 20, RefreshExceptionUserSession = 21, eUpdateOpIntervalGroup = 22, ISBkPlanChg = 23,
	LogBkPlanRefresh = 24, CESEnum_IM_REFRESH_MENU = 25,
	IMesop_TaskSignal = esopSchChange, IMesop_DisConn = esopSesTerminate, mesopStopIdle = esopSessionTimeout,
	ALogin = esopLogin,
	msgLogout = esopLogout, msgTerminate = esopSesTerminate,
}

public enum CESEnum_IMmsgOp{
    todo=1,
    autoCmd=2
}

/// <summary>
/// 消息类型
/// </summary>
public enum CESEnum_IMmsgType{
    /// <summary>
    /// 一般性消息
    /// </summary>
    msgGeneral =0,
    /// <summary>
    /// esop消息
    /// </summary>
    msgEsop=1,
    MsgClient = msgGeneral, Notice = msgGeneral, imMsgEs = msgEsop, eMsgControll = msgEsop, IStatusMsg = msgEsop,
}

public enum CESEnum_IdPartType
{
    FixText=1,
    sysVar=2,
    dateVar=3,
    Num=4,
    thisCaseVar=5,
    FixText的字符 = FixText,
}

// 此为字符串类型，故 ：以 enum_name of DeptNo 登录某 seesion 时，会生成如下语句
// < idvar name="DeptNo" for="4" value="iss" editable="0" />
public enum CESEnum_IdSysVar
{
    DeptNo=1,
    deptName=2,
    DeptDispName=3,  // 现实名
    DeptFullName=4, // 全名
    OrgNo=5,
    OrgName=6,
    OrgDispName=7, // 显示名
    OrgFullName=8, // 全名
    userName=9, // 用户名
    userLogin=10,   // 登录名    
}

public enum CESEnum_ImQSendState
{
    notSend = 0,
    succ = 1,
    err = 2,
    imqSendWait = notSend,
    None = notSend, NotSend = notSend, enu_None = notSend, eQStateWait = notSend, isSend = succ, Succ = succ,
    enu_Succ = succ, eQStateSucc = succ, Err = err, eQStateFail = err, enu_Timeout = err,
}

public enum CESEnum_ImQSourceType
{
    none=-1,
    autoCmd=0,
    ruleMessageApply=1,  // 规则消息应用
    wfBack = 2,
    wfTodo = 3,
    wfDeadLine = 4,
    afterImLogin = 5,
    afterImLogout = 6,
    onlineUsers = 7,
    imMsg = 8,
    imAlreadyLogin = 10,
    imLoginSucc = 11,
    imAddContact=12,
    imRemoveContact=13,
    imFileWillSend=14,
    imFileAcceptRec=15,
    imFileRefuseRec=16,
    imFileSend=17,
    imFileCancel =18,
    imDisconnect=19,
    caseFill=20,
    regAudit=21,  // 注册审核
    smartRmd=22,  // 智能提醒
    taskExecErr=23,  // 任务执行出错
    voip = 24, videoCall = 25,
    Task = autoCmd, NotifyAll = autoCmd, NotifyUser = ruleMessageApply, NotifyOnline = onlineUsers, imLogin = afterImLogin,
    imLogout = afterImLogout, chat = imMsg, rem = smartRmd, M = wfTodo, Q = wfBack, C = caseFill, R = wfDeadLine,
    S = smartRmd, E = taskExecErr,
    Msg = imMsg, Todo = wfTodo, AddupTodo = wfTodo, Untread = wfBack,
}

public enum CESEnum_ImQTarget
{
    client = 0,
    app = 1,
    all = 2,
    normal = client, Client = client, eQTargetNormal = client, wx = app, Wx = app, isWX = app, eQTargetWxServer = app,
    normal_wx = all, All = all, eQTargetAll = all,
}


/// <summary>
/// Apart from none and all, the channel values are powers of two, so channels can be combined.
/// Example: wx | ding = 6. Here 0 means all, not none.
/// </summary>
public enum CESEnum_ImQTargetEnable
{
    none = -1,
    all = 0,
    client = 1,
    wx = 2,
    ding = 4,
    fs = 8,
    Client = client, cesitq_Client = client, Weixin = wx, WxWork = wx, cesitq_Wx = wx, Dingding = ding, DingTalk = ding,
    cesitq_Ding = ding, Feishu = fs, FeiShu = fs, cesitq_Fs = fs,
}

public enum CESEnum_JoinType
{
	autoJoin=0,
	mergeJoin=1,
	hashJoin=2,
	loopJoin=3
}

/// <summary>
/// 键名
/// </summary>
public enum CESEnum_KeyName
{
    esById = 1,
    esbyname = 2,
    esByNo = 3,
    esbylogin=3,
    esByAlias =4,
    esByRt =4,
    esByPattern = 3,
    esByObjId = 5,
    esByDingUserId=6,  // 按 钉钉用户ID
    esByWxUserId = 7,
    esByWxMiniOpenId =8, // 支持微信小程序登录依据用户的openId识别用户

    esByFsUserId=9,  // 飞书 登录编号
    Id = esById, ID = esById, kn_Id = esById, UserId = esById, RtId = esById, rtId = esById, kn_RtId = esById, TmpId = esById, objNo = esById,
    en_TmpId = esById, RnId = esById, eKn_CmdId = esById, RefName = esById, Name = esbyname,
    eKeyNameName = esbyname, keyName = esbyname, KeyName = esbyname, rtName = esbyname, TPName = esbyname,
    appName = esbyname, FormXml = esbyname, Rt_Std = esbyname, eKeyNameDisplayName = esbyname,
    USName = esbylogin, name = esbylogin, login = esbylogin, Logn = esbylogin, KeyName_login = esbylogin, keyLoginName = esbylogin,
    UserSimpleLogin = esbylogin, rtNo = esByNo, appalias = esByAlias, eKn_tableId = esByAlias, KN_WX = esByWxUserId,
}

public enum CESEnum_LineCap
{
    None = 0,
    Rhombus = 1
}

public enum CESEnum_LocType
{
    other=0,
    address=1,
    location=2,
    Nml = other, NET = other,
}

public enum CESEnum_LogType
{
	AutoTask = 0,
	UserOperation = 1,
	ErrorOccur = 2,
	Backup = 3,
	esLTOperation = UserOperation, Information = UserOperation, ESENUM_LOGTYPE_DOWNLOAD = UserOperation,
	Log = UserOperation, info = UserOperation, LOG_INFO = UserOperation, Common = UserOperation, Normal = UserOperation,
	man = UserOperation, LT_USER = UserOperation, login = UserOperation, LogType_Login = UserOperation, webFill = UserOperation,
	DBDataPrint = UserOperation, QEX = ErrorOccur,
}

public enum CESEnum_LoginErrResult
{
    kLoginNoError = 0,
    kLoginError = 1,
    kLoginVersionLower = 2,
    kLoginUserLocked = 3,
    kLoginConn = 4,
    kLoginNeedFp = 5,
    kLoginUsernameBlank = 6,
    kLoginPwdError = 7,
    kLoginPwdExpired = 8,
    kLoginDbVersionError = 9,
	kLoginRdIsZero=10,
	kLoginUserNotExists=11,
	kLoginUserLoginedFromOtherIP=12,
	kLoginIpNotValid=13,
	kLoginAcctCanNotUse=14,
	kloginNeedVerCode=15,
	kloginVerCodeErr=16,
	kloginVerCodeExpireTime=17,
	kLoginNeedTransError=18,
	kLoginLdapUserPwdNoEnc=19,
	kLoginPwdTypeIsNotSm3=20,
  kLoginMacNotValid=21,
  kloginNeedEmailVerCode=22,
	kloginEmailVerCodeErr=23,
	kloginEmailVerCodeExpireTime=24,
	LoginErrResult_regcode1 = 25, LoginErrResult_regcode2 = 26, LoginErrResult_regcode3 = 27, LoginErrResult_regcode4 = 28, LoginErrResult_regcode5 = 29, LoginErrResult_regcode6 = 30, LoginErrResult_goVersion = 31, LoginErrResult_mustUpgradtServer = 32,
    ESLE_SUCCESS = kLoginNoError, None = kLoginNoError, NONE = kLoginNoError, OK = kLoginNoError,
    eslRes11 = kLoginUserNotExists, eslRes20 = kLoginPwdTypeIsNotSm3, multiOnline = kLoginUserLoginedFromOtherIP,
    ERR_VERIFYCODE_WRONG = kloginVerCodeErr, ERR_VERIFYCODE_RESEND = kloginVerCodeExpireTime,
    ERR_PASSWORD_EXPIRE = kLoginPwdExpired, ERR_PASSWORD_INIT = kLoginPwdExpired, ERR_CHANGE_PWD_TIP = kLoginPwdExpired,
    NeedSecStrong = kLoginPwdTypeIsNotSm3, ERR_BINDWX = kLoginError, ERR_BINDWX_NEW_USER = kLoginUserNotExists,
    ERR_BINDWX_NEW_USER_ALERT = kLoginUserNotExists,
}

/// <summary>
/// These values are stored or exchanged elsewhere, as the warning says.
/// </summary>
public enum CESEnum_LoginType
{
  // 以下 请勿改动！
	logUnknow = -1,
	logPC = 0,
	logESWeb = 1,
	logIESWeb = 2,
	logWx = 3,
	logIOS = 4,
	logAndroid = 5,
	logWxMp = 6,
	logDing=7,
	logWxMini=8,  // 微信小程序
	logESBI=9,  // es bi 的登录，也属于web
	logWpsJsCln=10, // Wps 的js插件的登录为10
	logFs=11,
	LoginType_Sql = logESBI,
  cesToolLoginSSO = logESWeb,
  Type_print1 = 12, Type_print2 = 13, Type_print3 = 14, CASE = 15, 文档 = 16, 审批编辑 = 17, 发布预览 = 18, 定稿表 = 19,
  存档表 = 20, 存档预览 = 21, 绩效考核编辑预览 = 22, 填报 = 23, SecondaryIdentify = 24, tmp = 25, mTemp = 26, anonymous = 27,
  AnyOne = anonymous, OuterLink = anonymous,
  login2022 = logPC, SystemAdmin = logPC, enPCLogin = logPC, Normal = logPC,
  CESEnum_Login_Normal = logPC, CESEnum_Login_EntNorm = logPC, CESEnum_Login_Super = logPC, Web = logESWeb, eWeb = logESWeb,
  eWebCore = logESWeb, Browser = logESWeb, eWps = logWpsJsCln, UsePhoneApplet = logWxMini, enWXMiniProgram = logWxMini,
  enWXLogin = logWx, eWechat = logWx, eWeixin = logWx, WxUser = logWx, WxWorkMp = logWxMp, Ding = logDing,
  DingTalk = logDing, eDing = logDing, Fs = logFs, enFSLogin = logFs, enAppAndroidLogin = logAndroid,
  login_mobiledevice = logAndroid, ePDA = logAndroid, enAppIOSLogin = logIOS,
}

public enum CESEnum_MbFirstPage
{
    Work=0,
    Todo=1,
    TODO = Todo, ToDo = Todo,
}

public enum CESEnum_ModemType
{
    isGSM=0,  // 移动
    isCDMA=1,  // 联通的猫
    eGSM = isGSM, ismGSM = isGSM, Siemens = isGSM, eCDMA = isCDMA,
}

public enum CESEnum_NodeOpType
{
    opNone = 0,
    opRtCaseNew = 1,  // 新建表单,菜单配置表单转菜单项
    opToBannerItem=2,  // 转到区块的菜单
    opToWeb=3,  // 跳转到指定页面
    opRunApp=4,  // 运行指定程序
    opToMap = 5, // 转当前 办公桌的 地图
    NODEOP_NONE = opNone, NODEOP_PROG = opRunApp, NODEOP_URL = opToWeb, NODEOP_BANNER = opToBannerItem,
}

/// <summary>
/// No values are set, so these are 0, 1 and 2 by declaration order, and reordering them changes
/// their meaning.
/// </summary>
public enum CESEnum_OrdType
{
    eOrderByNone,  // 没有排序信息
    eOrderByAsc,
    eOrderByDesc,
    None = eOrderByNone, none = eOrderByNone, eOrdNone = eOrderByNone, eNotBySort = eOrderByNone,
    ESEnum_OrdType_None = eOrderByNone, Unset = eOrderByNone, TableAll = eOrderByNone, Asc = eOrderByAsc,
    OT_ASC = eOrderByAsc, OT_Create = eOrderByAsc, EqGe = eOrderByAsc, Desc = eOrderByDesc,
    Not = eOrderByNone,
}

public enum CESEnum_PicOrLink
{
    none = 0,
    ePic = 1,			// 图片
    eLink = 2,			// 连接
    pic = ePic, link = eLink,
    PIC_OR_LINK_ERR = none, Pic = ePic, 图片 = ePic, PIC_OR_LINK_PIC = ePic, CESEnum_PicOrLink_Pic = ePic, Link = eLink,
    附件 = eLink, PIC_OR_LINK_LINK = eLink, CESEnum_PicOrLink_Link = eLink,
}

public enum CESEnum_PwdType
{
    IsMd5 = 0,
    IsMd5SM4 = 1,
    IsSM3SM4 = 2, // 新的方式为：sm3(es,pwd) 之后 再用 Sm4算法加密
    IsSM3 = 3, // 仅使用 sm3
    IsMD5 = IsMd5,
}

public enum CESEnum_RmdNoticeType
{
    none=0,
    news=1,
    email=2,
    sms=3
}

public enum CESEnum_RtnTypeOnFpMatched
{
    kRtnUserName = 0,
    kRtnUserLogin = 1,
    kRtnConst = 2
}

public enum CESEnum_ScopeOfFpMatch
{
    kUserOnThisSession=0,
    kUsersCanLoginWithFp=1,
    kUsersThisWiTodo=2,
    kUsersInFldScope=3
};

public enum CESEnum_SmState
{
    smAll = 0,
    smwait = 1,
    smSucc = 2,
    smFail = 3,
    smRecv = 4,
    all = smAll,
    send_all = smAll, waiting = smwait, SmState_wait = smwait, CESEnum_SmState_Wait = smwait, send_wait = smwait,
    OutSend = smwait, sendSucc = smSucc, SmState_succ = smSucc, CESEnum_SmState_Succ = smSucc, send_succ = smSucc,
    eSmSended = smSucc, eSmSent2 = smSucc, sendFail = smFail, SmState_fail = smFail, CESEnum_SmState_Failed = smFail,
    send_fail = smFail, recved = smRecv, SmState_recv = smRecv, CESEnum_SmState_Recv = smRecv, InSend = smSucc,
    InSend1View = smFail,
}

public enum CESEnum_SmType
{
    smWi = 1,
    smDm = 2,
    smQuery = 3,
    smQryRmd=4,
    smVerify=5
}

public enum CESEnum_SmsSenderType
{
	isSmsModem=0,
	isSmsHttpPlatform=1
}

public enum CESEnum_SpecialBaseType
{
    num=10,
    autoId=11,
    str=20,
    addr=21,
    location=22,
    url=23,
    fp=24,
    dateortime=30,
    date=31,
    time=32,
    dateandtime=33,
    pic=60,
    qrcode=61,
    signature=65,   // 手写签名
    ocr=66,     // OCR识别字段
    file=70,
    files=71,
    UnKnown = 0,
    esSbInt = num, Normal = str, NormalType = str, esSbGeneral = str, esSbText = str, esSbSelect = str, Address = addr,
    esSbCAddr = addr, Location = location, GIS = location, esSbCLoc = location, ImgLocation = location,
    sysVar_laCoord = location, sysVar_laArea = addr, Link = url, esSbDate = date, esSbCalendar = dateandtime, esSbYearMonthDay = dateortime,
    Date = date, esSbTime = time, punchTime = dateandtime, Pic = pic, img = pic, esSbImg = pic, PhotoGraph = pic,
    Illustration = pic, imagemap = pic, esSBBinary = file, BarCode = qrcode, Barcode = qrcode, DimCode = qrcode,
    qrCode = qrcode, ProductCode = qrcode, LinkBarcode = qrcode, Sign = signature, esSbSign = signature, esSbOCR = ocr,
    OCR图片 = ocr, cardDecode = ocr, IDCardInfo = ocr, ReadIDCard = ocr, esSbFile = files, Attach = file, RecordVoice = file,
    BtMultiFile = files, 多附件 = files, autoNO = autoId, sysVar = str, sysVar_deptman = str, sysVar_deptId = num,
    FindContact = str, dingCallAndVisit = str,
    base_time = time, base_date = date,
}

/// <summary>
/// Values come from declaration order, starting at 0.
/// </summary>
public enum CESEnum_StartType
{
    stToRec,  // 到表单
    stToMap,  // 到地图
    stToModule, // 到模块
}

public enum CESEnum_StatisticPos
{
    BelowTable = 0,
    AboveTable = 1,
    RowHead = AboveTable,
    Down = BelowTable, Right = AboveTable,
}

public enum CESEnum_StatisticType
{
    All = 0,
    Sum = 1,
    Average = 2,
    Formula = 3,
}

public enum CESEnum_StdFldOp
{
    sfUnknown=0,
    sfDropdown=1,
    sfTreeGrade=2,
    sfTreeId=3,
    sfTreeK=4,
    sfTreeFk=5,
    sfTreeDisp=6,
    sfTreeRtn=7,
    sfList=8,
  sfDropdownOrder = 10,
  sfFormControl = 11,
  sfFormControlOrder = 12,
    value = sfFormControl, order = sfFormControlOrder,
    Value = sfDropdown, Ord = sfDropdownOrder,
}

public enum CESEnum_StdListQryType
{
    Like = 0,
    Equal = 1,
    QryOnlyNode = Like,
}

/// <summary>
/// stdDynamic and stdQry are both 6, so the two cannot be told apart at runtime.
/// </summary>
public enum CESEnum_StdType
{
    unknown=0,
    stdSysvar=1,
    stdAutoId=2,
    stdDropdown=3,
    stdTree=4,
    stdList=5,
    stdDynamic=6,
    stdQry=6,
    stdNotQry=7,
    std2dBarcode=8,
    stdInfoCollection=9,
    stdSignature=10,     // 手写签名
    stdOCR=11,           // OCR识别字段
    stdFormControl=12,    // 复选框 单选框
    None = unknown, stdAll = unknown, autoId = stdAutoId, stdComBo = stdDropdown, stdQryWord = stdQry, user = stdSysvar,
    StdSysVar = stdSysvar, ESEnum_StdType_SystemVar = stdSysvar, enUser = stdSysvar, syb = stdSysvar,
    StdAutoId = stdAutoId, AutoId = stdAutoId, AutoIdRec = stdAutoId, StdDropDown = stdDropdown, DropDown = stdDropdown,
    glbDropDown = stdDropdown, dropdowns = stdDropdown, std_dropdownList = stdDropdown, stFormFldListDrop = stdDropdown,
    cusAsDropdown = stdDropdown, stFormFldListComb = stdDropdown, Enum = stdDropdown, SimpleType = stdDropdown,
    StdTree = stdTree, Tree = stdTree, tree = stdTree, std_tree = stdTree, stFormFldListTree = stdTree,
    StdList = stdList, List = stdList, list = stdList, std_list = stdList, stdRecList = stdList, stFormFldListList = stdList,
    ESEnum_StdType_NameList = stdList, StdDynamic = stdDynamic, bys = stdDynamic, rul = stdQry, std_formula = stdQry,
    ESEnum_StdType_ProcessState = stdNotQry, Std2dBarcode = std2dBarcode, std_2dBarcode = std2dBarcode,
    StdInfoCollection = stdInfoCollection, std_infoCollection = stdInfoCollection, StdSignature = stdSignature,
    std_Signature = stdSignature, StdOCR = stdOCR, stFormFldListIDCardImage = stdOCR, StdFormControl = stdFormControl,
    std_formControl = stdFormControl, glbCheckbox = stdFormControl, cesNoStd = unknown, desk = unknown, ColHead = unknown,
    RowHead = unknown,
}

public enum CESEnum_SyncDirection{
   All=0,
   Main2Sub=1,
   Sub2Main=2,
   Main2Sub2Main = All,
   eESSyncDirectionBoth = All, Sync = All, Display = All, eESSyncDirectionToSub = Main2Sub, DownLoad = Main2Sub,
   eESSyncDirectionFromSub = Sub2Main, Upload = Sub2Main,
}

public enum CESEnum_SyncQueueOp{
   Add=0,
   Upd=1,
   Del=2,
   FstDo=3,
   Do=4,
   Bak=6,
   Undo=7,
   DelProc=8,
   /// <summary>
   /// 5 is unused, so a stored 5 maps to no named operation.
   /// </summary>
   StopProc=9,
   Repear=10
}

public enum CESEnum_SyncQueueType{
   WaitImport=0,
   WaitExport=1,
   export = WaitExport,
}

public enum CESEnum_SyncRole{
    /// <summary>
    /// -1 matches every entity and is used only for selection.
    /// </summary>
    All = -1,       // 所有实体
    Publisher = 0,  // 发布者
    Subscriber = 1, // 订阅者
    root = Publisher, Master = Publisher, sub = Subscriber, Receiver = Subscriber,
    eESSyncRolePublisher = Publisher, eRolePublisher = Publisher, MainSvr = Publisher, eRoleSubscriber = Subscriber,
}

public enum CESEnum_SyncScheState
{
    Unexec = 0,
    Succ = 1,
    Fail = 2,
    Doing = 3,
    succ = Succ, fail = Fail,
}

public enum CESEnum_Syncop
{
	esopRegist = 0,
    esopChangeServerName = 1,
	eESSyncopRegist = esopRegist, RegSubServer = esopRegist, UpdSubServer = esopRegist, fetchConfig = esopRegist,
	eESSyncopChangeName = esopChangeServerName,
}

public enum CESEnum_SysFld
{
    sysRcId=0,
    sysWiId=1,
    sysRn=2,	// 编号
    sysCn=3,	// 名称
    sysRc1=4,
    sysChanged=5,
    sysRtId=6, // 表单类型id
    sysCreTime=7, // 创建时间
    sRcID = sysRcId, rcId = sysRcId,
}

/// <summary>
/// No values are set, so sysUpdTime is 0. Unlike CESEnum_SysFld, sysRcId here is 1 and sysRn is 3.
/// </summary>
public enum CESEnum_SysFld_WebApi
{
    sysUpdTime,
    sysRcId,
    sysPRN,
    sysRn  // 编号
}

// 系统常量
public enum CESEnum_SysId
{
    none=0,
    SysIdDsId = 1,
    SysIdDeptId = 2,
    SysIdRoleId = 3,
    SysIdUserId = 4,
    SysIdTmpId = 5,
    SysIdDtId = 6,
    SysIdFldId = 7,
    SysIdRttId = 8,
    SysIdRtfId = 9,
    SysIdRuleId = 10,
    SysIdPid = 11,
    SysIdTId = 12,
    SysIdRouteId = 13,
    SysIdSesId = 14,
    SysIdLogId = 15,
    SysIdGroupId = 16,
    SysIdDataDomainId = 17,
    SysIdLinkId = 18,
    SysIdAgentSetId = 19,
    SysIdWebStyle = 20,
    SysIdNoticeTmpId = 21,
    SysIdAuthId = 22,
    SysIdStdId = 23,
    SysIdPiId = 24,
    SysIdWiId = 25,
    SysIdRcId = 26,
    SysIdAutoTaskId = 27,
    SysIdSmId = 28,
    SysIdSmCmdId = 29,
    SysIdEmailId = 30,
    SysIdDFId = 31,
    SysIdHandOverId = 32,
    SysIdPicNo = 33,
    SysIdLinkNo = 34,
    SysIdSchNo = 35,
    SysIdTmpClass = 36,
    SysIdNotice = 37,
    SysIdImId = 38,
    SysIdNFSServerId = 39,
    SysIdNFSFolderId = 40,
    SysIdNFSAuthId = 41,
    SysIdIdxId = 42,
    SysIdObjId = 43,
    SysIdDmRepoId = 44,
    SysIdDmDocId = 45,
    SysIdDmFileId = 46,
    SysIdDmBaseLineId = 47,
    SysIdDmFolderId = 48,
    SysIdMbFuncId = 49,
    SysIdStdClass = 50,
    SysIdViewClass = 51,
    SysIdRoleClassId = 52,
    SysIdWxApp=53,
    SysIdMbListId = 54,
    SysIdMbListItemId = 55,
    SysIdMbScenarioId = 56,
    SysIdMbPageId = 57,
    SysIdMbRangeId = 58,
    SysIdMbRangeItemId = 59,
    SysIdDingApp = 60,
    SysIdWordParamId = 61,
    SysIdMbChartId = 62,
    SysIdMbChartItemId = 63,
    SysIdMbStyleId = 64,
    SysIdSignId = 65,   // 签名
    SysIdMbThemeId = 66,
    SysIdCaxWriterClassId=67,
	SysIdSyncId=68,
    SysIdDistServerId=69,
    SysIdSubServerId=70,
    SysIdSsId=71,
    SysIdQueueId=72,
    SysIdFWNotify=73,
    SysIdPrintLog=74,
    SysIdTmpRmdId=75,
    SysIdOpGroupId=76,
    SysIdWebApi=77,
    SysIdTmpHistoryId=78,
    SysIdMenuId=79,
    SysIdMenuRangeId=80,
    SysIdResId=81,
    SysIdMenuRangeGrpItemId = 82,

    SysIdMenuRangeKpiId=83,
    SysIdMbKpi=84,
    SysIdMbKpiItem=85,
    
    SysIdMbInventoryId = 86,
    SysIdMbInventoryItemId= 87,
    SysIdMbInventoryItemAdvId = 88,

    SysIdUpdIdInTabShareDocUpdStack = 89,
    SysIdWxReplyRule = 90,
    SysIdWxReplyRuleFill=91,   // 微信自动回复规则：如果为关注者增加事件提供推动信息，记录此规则下 应推送的 条目
    SysIdWxMenu=92,  // 微信 菜单

    SysIdWxMp=93,   // 微信公众号
    SysIdAiModelParam=94,  // Ai 模型参数
    SysIdFsApp=95,  // 飞书 app
    SysIdWebApiSetting = 96,  // WebApi 相关配置
    SysIdOAuthToken=97,   // OAuthToken表示符
    esIdNull = none, ESDT_SM_NONE = none, Wssid = none, esSIDTaskSche = SysIdSchNo, SysIdPerson = SysIdUserId,
    DmBaseLine = SysIdDmBaseLineId, ESDT_SY_DMREPOSITORY = SysIdDmRepoId, ESDmLog = SysIdLogId,
    esIdESDmFOLDER = SysIdDmFolderId, esddm20 = SysIdDmFolderId, ES_SYSID_TRUNCXYBH = SysIdDmFileId,
    ES_SYSID_DMDOCXYBH = SysIdDmDocId, CaseNew = SysIdRcId,
    smileSysId_None = none, None = none, kernelCommon = none, sdCaseAnnexInfo = SysIdPicNo, sdCaseLinkInfo = SysIdLinkNo,
    ESTmpPic = SysIdPicNo, PicTmp_No = SysIdPicNo, ES_DataField = SysIdFldId, ES_DataTable = SysIdDtId, ES_Acl = SysIdAuthId,
    ES_Depts = SysIdDeptId, ES_TaskSche = SysIdSchNo, TmpClassId = SysIdTmpClass, _MbRange = SysIdMbRangeId,
    ShareDocUpdId = SysIdUpdIdInTabShareDocUpdStack, BIDashBoard = SysIdObjId,
}

/// <summary>
/// 表格样式
/// </summary>
public enum CESEnum_TabStyle
{
    unknown,
    simple,
    byRow,
    byCol,
    cross,
    custom = simple, vertical_line = byRow, mixed = cross,
    None = unknown, Single = simple, eTabStyle_Single = simple, eSingle = simple, SingleData = simple, SingleTab = simple,
    S_1_ = simple, ESS_SING = simple, TbSingleCol = simple, TbSingleRow = simple, OneRecTall = simple, OneRecWide = simple,
    OneRecWideTransPose = simple, Main = simple, TbMain = simple, dts_Master = simple, normal = simple, Normal = simple,
    Layout = simple, FreeForm = simple, ESEnum_TabStyle_Form = simple, cstTsFixed = simple, emtsFixed = simple,
    emtsGeneral = simple, 尺寸完整固定 = simple, ts_Free = simple, TabSheet = simple, cestsStandard = simple,
    Vertical = byCol, eTabStyle_Vertical = byCol, eVertical = byCol, Row = byRow, TabRow = byRow, TbMulti = byRow,
    VarRow = byRow, ESS_MULTPARA = byRow, Sn_M_ = byRow, Table_Grid = cross, Grid = cross, eTabStyle_Grid = cross,
    emtsFormTable = byRow, 尺寸随内容扩展_从上向下 = byRow, 纵向大容量 = byCol, en_VerticalTableByRol = byRow, ts_TopLoop = byRow,
    Table = byRow, cestsTable = cross, enLineData = byRow, 按区域 = byRow, 纵向排列的附属信息表 = byRow, VTab = byCol,
    Horizontal = byRow, eTabStyle_Horizon = byRow, eHorizontal = byRow, Col = byCol, TabCol = byCol, ColHorizontal = byCol,
    HTab = byRow, emtsColTable = byCol, 尺寸随内容扩展_从左向右 = byCol, 横向大容量 = byRow, en_VerticalTableByCol = byCol,
    ts_LeftLoop = byCol, Sn_ = byCol, cstTsTwo = byCol, Cross = cross, CrossTab = cross, ESEnum_TabStyle_CrossTab = cross,
    Matrix = cross, 尺寸随内容扩展_横纵展开 = cross, ts_28Unit = cross, TabGird = cross, Matchrng = cross, Report = cross,
    按单元格 = cross, cstTsFirstRowName = cross, ESS_ALL = unknown,
}

/// <summary>
/// 水平对齐
/// </summary>
public enum CESEnum_TextAlign
{
    alignLeft=1,
    alignMiddle = 2,
    alignRight = 3
}

public enum CESEnum_TimeFmt
{
    DateOrTime = 0,  // 日期或时间
    pureDate =1, // 仅日期
    pureTime=2,  // 仅时间
    DateTime =3, // 日期和时间
    Default = DateOrTime, tCombine = DateTime, eTimeFmt_DateTime = DateTime, YMD_Time = DateTime, YMD = pureDate,
    tNoTime = pureDate, eTimeFmt_DateNoTime = pureDate, Time = pureTime, tNoDateOnlyTime = pureTime,
    eTimeFmt_TimeNoDate = pureTime,
}

public enum CESEnum_TimeUnit
{
    tuNone = 0,
    tuSecond = 1,
    tuMinute = 2,
    tuHour = 3,
    tuDay = 4,
    tuWeek = 5,
    tuMonth = 6,
    tuYear = 7,
    tuQuarter=8,
    tuCustom=9,
    esTCCustom = tuCustom, custum = tuCustom,
    NONE = tuNone, Minute = tuMinute, 分钟 = tuMinute, eUDay = tuDay, ec_Day = tuDay, Week = tuWeek, week = tuWeek,
    WEEKLY = tuWeek, eUWeek = tuWeek, eh_Week = tuWeek, Month = tuMonth, month = tuMonth, MONTHLY = tuMonth,
    eUMonth = tuMonth, es_Month = tuMonth, eUQuarter = tuQuarter,
}

public enum CESEnum_TmpWordNamingRule
{
    none=-1,  // 现保留之前的方式
    create=0, // 第一次创建之后 不再更改名称，输出文件 采用指定名称
    reCreate=1, // 每次输出都 按照模板名+80位随机字符+措施或佳明并 方式 重新命名
    BaseFld = none, creatRule = create, renewRule = reCreate,
}

public enum CESEnum_UserContentType
{
    Default=0,
    Map=1,
    Todo=2,
    qry=3,
    Dashboard=4
}

/// <summary>
/// Values follow declaration order, with userName as 0.
/// </summary>
public enum CESEnum_UserFilterType
{
    userName,//0
    mobilePhone,  // 联系电话
    email,
    userLogin,
    openId,  // 微信小程序登录时支持 依据openId登录
    login = userLogin, LoginName = userLogin, Mobile = mobilePhone, mobilephone = mobilePhone, emailOrPhone = 5,
    WxUserId = openId,
}

public enum CESEnum_UserType
{
    General = 0,
    DomainUser = 1,
    autoReg = 2,
    ldapUser=3,  // 略过ldap身份验证
    AD = DomainUser, LDAP = ldapUser,
    eNormalUser = General, EsUserNormal = General, isUser = General, isDomainUser = DomainUser, UTYPE_EXTERNAL = autoReg,
}

public enum CESEnum_ViewDefineType
{
    Simple=0,  // 简单类型
    Union=1,  // Union类型
    DirectSql=2,  // 直接sql语句
    Normal = Simple, TwoTable = Union,
    VIEW_BY_SQL = DirectSql,
}
public enum CESEnum_WaterMarkingUseFor
{
    customPrint=0,
    App=1,
    Export=2,
    form = customPrint, FillType = App,
}

public enum CESEnum_WaterMarkingUseType
{
    noUse=0,
    custom=1,  // 自定义
    system=2,   // 系统
    none = noUse,
    NoUse = noUse, DontUse = noUse, NotUse = noUse, WaterMarkingSelect = custom,
}

public enum CESEnum_WebApiTabType
{
    Simple=0,
    ObjectArr=1,
    NonObjectArr=2,
    WebApiTabSingle = Simple, eWebApiTabTypeRequest = Simple,
    Root = Simple,
    masterTable = Simple,
}

public enum CESEnum_WorkSectionPromptUseType
{
    noUse = 0,
    custom = 1,  // 自定义
    system = 2,   // 系统
    NoUse = noUse, DependOnHome = system,
}

public enum CESEnum_YmdStyle
{
	none=0,
	yymm=1, // 年月 首字母为小
	yyyymm=2,  // 年月 首字母为大
	yymmdd=3, // 年月日 首字母为小
	yyyymmdd=4, // 年月日 首字母为大
	yy=5, // 年  首字母为小
	yyyy=6, // 年  首字母为大
    mmdd=7,  // 月日
}

public enum CESEnum_dbFunc
{
   dbfNone=0,
   dbfSysDateTime=1,
   dbfSysDate=2,
}

public enum CESEnum_fileFormatWord
{
   docx=0,
   docm=1,
}

/// <summary>
/// 7 is unused.
/// </summary>
public enum CESEnum_objType
{
    objUnknown = 0,
    objRt = 1,
    objQry = 2,
    objSmsQry = 3,
    objBanner = 4,
    objMap = 5,
    objWord = 6,
    objDashBoard = 8,
    objMbMenu = 9,
    rtTable = objRt, OT_RTTABLE = objRt, RealTab = objRt, table = objRt, Table = objRt, cstTmpTable = objRt, ot_AsTmp = objRt,
    ETemplate = objRt, form = objRt, RewriteRt = objRt, ESCell = objRt, Qry = objQry, Query = objQry, OT_QRY = objQry,
    otQry = objQry, _qry = objQry, ot_AsQuery = objQry, ot_Report = objQry, Report = objQry, Subject = objQry,
    lib = objSmsQry, cbo = objBanner, jxBanner = objBanner, OuterLink = objBanner, Map = objMap, jxMap = objMap,
    DESIGNITEM_PANORAMA = objMap, WordTmp = objWord, OT_WORD = objWord, EsBI = objDashBoard, DashBoard = objDashBoard,
    ot_Chart = objDashBoard, jxGraphicReport = objDashBoard, ESObb = objMbMenu,
}

public enum CESEnum_opType
{
    opUnknown=0,
    opOperator=1,
    opDisplay=2,
    cstOpCreate = opOperator, OPT_RW = opOperator,
}

/// <summary>
/// Unlike CESEnum_TimeUnit, tuMinute here is 0, so the two enums cannot be cast to each other.
/// </summary>
public enum CESEnum_wftimeUnit
{
    tuMinute = 0,
    tuHour = 1,
    tuDay = 2,
    tuWeek = 3,
    tuMonth = 4
}

/// <summary>
/// Kind of an error held by CESError: one per exception class that SetErr takes (ESProgException,
/// ESUserInputException, ESCustomedException), and Undefined for any other exception. The other
/// names are those the callers use for a message they set themselves.
/// </summary>
public enum CESEnum_ErrType
{
    Undefined = 0,
    ProgramErr = 1,
    UserError = 2,
    Customed = 3,
    None = Undefined, eErrType_Internal = ProgramErr,
    ES_RS_WARNING = Customed, DBFILE = Customed, FrameworkSys = Customed, Prompt = Customed, ProtectedByPw = Customed,
    逻辑错 = Customed, ESErrSys = Customed, Dialog = Customed, Mis = Customed, Login = Customed, NETWORK = Customed,
    cSys = Customed, smileErrType_RS = Customed, ES = Customed,
}

/// <summary>
/// State of one value of a BOFld. A null value is passed as 1 (cESM.PicLinkAndImport.cs casts it), plainText is
/// written into the SQL as it is, and notUsed is a value that is neither checked nor null.
/// </summary>
public enum Enum_FldValueState
{
    normal = 0,
    isNull = 1,
    plainText = 2,
    notUsed = 3,
    setNULL = isNull, clear = isNull, E = normal,
}

/// <summary>
/// How BOTable.FldNames prefixes the field names.
/// </summary>
public enum EnumFldPrefix
{
    none,
    tableName,
    viewName,
    tableAlias,
    fpTableName,
}

/// <summary>
/// Outcome of a database tool run (dump, restore, backup) as DmResultChecker reads it.
/// </summary>
public enum DmResultKind
{
    Unknown,
    Success,
    Warning,
    Failed,
}

public enum DmOperationType
{
    Export,
    Import,
    PhysicalBackup,
    PhysicalRestore,
}

/// <summary>
/// State of a work item (ES_WorkItem.State): 0 waiting, 2 completed (the SQL in cWebSvcMgr.cs reads
/// these numbers). Both (wiState_No) asks cMenuRepo.GetWiTree for the pending and the done items.
/// </summary>
public enum CESEnum_wiState
{
    ESEnum_WiState_Both = wiState_No,
    wiState_Wait = 0,
    wiState_Open = 1,
    wiState_Com = 2,
    wiState_No = 3,
    wiState_Normal = wiState_Wait, wiState_Pend = wiState_Wait, wiState_OnStartProc = wiState_Wait, ToDo = wiState_Wait,
    Todo = wiState_Wait, ESEnum_WiState_NotDone = wiState_Wait, ESEnum_WiState_Open = wiState_Open, DONE = wiState_Com,
    ESEnum_WiState_Done = wiState_Com,
    copied = wiState_Com,
}

/// <summary>
/// Kind of a work item (ES_WorkItem.WiType).
/// </summary>
public enum CESEnum_wiType
{
    NormalWi = 0,
    TransWi = 1,
    ParallelWi = 2,
    ParallelTransWi = 3,
    JointWi = 4,
    InWi = 5,
    MultiFillWi = 6,
    MultiFillVWi = 7,
    CompletedWi = 8,
    WfToWiImportant = 9,
    joinTree = JointWi, MultiWi = MultiFillWi,
    fork = ParallelWi,
}

/// <summary>
/// Kind of a task (node) of a workflow.
/// </summary>
public enum CESEnum_wfTaskType
{
    unknown = 0,
    startTask = 1,
    normalTask = 2,
    transTask = 3,
    JointTask = 4,
    InTask = 5,
    TermTask = 6,
    task = normalTask, wftStart = startTask, wftFinal = TermTask,
}

/// <summary>
/// What a fill item of a rule does with the target field.
/// </summary>
public enum Enum_RuleFillOp
{
    esFillOpSetVal = 0,
    esFillOpMatchWith = 1,
    esFillOpSetFormula = 2,
    esFillOpSetOption = 3,
    esFillOpEditOption = 4,
    esFillOpClear = 5,
    RfoByExpress = esFillOpSetFormula, rf_Clear = esFillOpClear,
}

/// <summary>
/// Kind of a scheduled task (ES_AutoTask.TaskType), numbered as the callers store and filter them:
/// the console's task filter lists 2 backup, 3 auto-fill, 4 delete data ... 14 log backup (ESBKPlanRepo
/// stores 2, ESAFPlanRepo 3, ESAutoTaskRepo's SQL 7 the data sync and 8 the workflow deadline), and
/// the error reminders list 2 to 14 without 9, the recycle bin's. All and None are the filters' 0.
/// LdapSAMAcc is the sync the task servers run as LdapNotUpdateDept; no caller gives Custom's number.
/// The other names are those the servers and consoles use.
/// </summary>
public enum CESEnum_AutoTaskType
{
    eAutoTask_All = 0,
    None = 0,
    AutoFill = 3,
    BackupDB = 2,
    DelData = 4,
    Qry = 5,
    Ldap = 6,
    LdapNotUpdateDept = 15,
    AppSync = 7,
    WfDeadline = 8,
    TmpRmd = 10,
    Resave = 11,
    InitData = 12,
    RepairData = 13,
    BackupLog = 14,
    Custom = 16,
    LdapSAMAcc = 15,
    eTypeAll = eAutoTask_All, auto_None = None, none = None, dbSync = AppSync,
    esATBackup = BackupDB, esATNewCaseNotify = AutoFill, esATQryNotify = Qry, esATDelTask = DelData, esATTmpRemind = TmpRmd,
    esATSyncLdap = Ldap, esAT3SyncLdap = LdapNotUpdateDept, esATResaveData = Resave, esATInitData = InitData,
    esATRepairData = RepairData, esLogBackup = BackupLog,
    eTypeFill = AutoFill, eTypeBackup = BackupDB, eTypeDeleteData = DelData, eTypeQueryAlarm = Qry, eTypeLdapSync = Ldap,
    eTypeAppSyn = AppSync, tExecTask = TmpRmd, eTypeCustom = Custom, eTypeReSave = Resave, eTypeInitData = InitData,
    eTypeCheckData = RepairData, eTypeBackupLog = BackupLog,
    bkPlan = BackupDB, arPlan = AutoFill, reminder = Qry, delTask = DelData, smtTempReminder = TmpRmd, syncOrg = Ldap,
    syncOrgERP = LdapNotUpdateDept, reSave = Resave, initTask = InitData, repair = RepairData, trunkLog = BackupLog,
    TMP_REMIND = TmpRmd, ExtTask_Delete = DelData, ExtTask_Resave = Resave, ExtTask_InitData = InitData,
    ExtTask_TmpRmd = TmpRmd, ExpData = BackupDB, PublishReport = BackupLog, ClearRecycle = 9,
    bkLog = BackupLog,
}

/// <summary>
/// The server operations whose interval (in timer ticks) ES_SysOpInterval.OpId holds. The
/// console's names follow its resource ids 43103-43108 in the same order; the last three are the
/// ones shown only with a commercial feature.
/// </summary>
public enum CESEnum_SysOpInterval
{
    ESEtSchClearTimeOutSession = 1,
    ESEtSchSetLocks = 2,
    ESEtSchAutoCommit = 3,
    ESEtSchMakeNotice = 4,
    ESEtSchSendReminderMail = 5,
    ESEtSchSendSms = 6,
    eCreateOrg = ESEtSchClearTimeOutSession, eModifyOrg = ESEtSchSetLocks, eResetPsw = ESEtSchAutoCommit,
    eSetSetting = ESEtSchMakeNotice, eSmtpSetting = ESEtSchSendReminderMail, eSmsSetting = ESEtSchSendSms,
    GetTaskRecord = ESEtSchMakeNotice, AutoTask = ESEtSchSendReminderMail, SyncAuto = ESEtSchSendSms,
}

/// <summary>
/// Fill type of an auto-fill plan; 1 is the workflow (smart) reminder.
/// </summary>
public enum CESEnum_TmpFillType
{
    esTFTSmartNotify = 1,
}

/// <summary>
/// Kind of an auto-fill plan (ES_AFPlan.FillType): 2 each person gets a case of their own (the plan's default), 3 shared.
/// </summary>
public enum CESEnum_AutoFillType
{
    Person = 2,
}

/// <summary>
/// Edition tiers compared with loginInfo.feature (which the licence check sets). Higher is more.
/// </summary>
public enum CESEnum_Feature
{
    estd = 0,
    ESMobile_Trial = 1,
    edition2 = 2,
    ESMobile_Asset = 3,
    edition4 = 4,
    ESMobile_BMS = 5,
    ESMobile_Ext = 6,
    xz = 7,
    trial2013 = ESMobile_Trial,
}

/// <summary>
/// Kind of a rule (ES_Rule.RuleType); 0 is the query rule (cESM.DealWorkItems.cs filters on it) and 6 the rule
/// that inserts into a data table (WebBookRepo.AutoChangeAndSave.cs). The names below them are those the form
/// designer and the module designer use; the web designer's (CELL_JS to CREATE_ROW, TmpDesign/SaveWBFormula)
/// are the engine's kinds of the rules it saves, as GetWBFormula reads them back.
/// </summary>
public enum Enum_RuleType
{
    eRuleQry = 0,
    eRuleUpd = 1,
    eRuleNewCase = 2,
    eRuleInsDetail = 3,
    eRuleDelDetail = 4,
    eRuleDelCase = 5,
    eRuleUser = 6,
    eRuleNewWord = 7,
    eRuleMessage = 8,
    eRuleMail = 9,
    eRuleSms = 10,
    eRuleProcedureQry = 11,
    eRuleProcedureExec = 12,
    eRuleWebApiReader = 13,
    eRuleWebApiWriter = 14,
    eRuleCaxQry = 15,
    eRuleCaxWriter = 16,
    eRuleCalculate = 17,
    eRuleDqCheck = 18,
    eRuleQrySimple = 19,
    eRuleJsonApiReader = 20,
    Ins2NewDT = 21,
    NewDT4FlowUser = 22,
    NewHistDT = 23,
    BackSelect = 24,
    CELL_JS = eRuleUpd, CELL_INS = eRuleInsDetail, CELL_DEL = eRuleDelDetail, ROW_JS = eRuleNewCase, ROW_DEL = eRuleDelCase,
    ROW_INS_DT = eRuleUser, ROW_UPD_DT = Ins2NewDT, UPD_COPY_TAB = NewDT4FlowUser, ROW_UPD_SYSTAB = NewHistDT, CREATE_ROW = eRuleNewWord,
    GetByConn = 40, AddNew = 41, CopyData = 42, MultiCopy = 43, ClearData = 44, GetValue = 45, GetByMatching = 46,
    GetPic = 47, BoolOp = 48, CalData = 49, CustomEx = 50, Excel = 51, AutoIdent = 52, SaveBefore = 53,
    编辑验证 = 54, 编辑保存验证 = 55, 自动操作 = 56, CreateWordFileOnSaveOrNew = 57, cstOpTable = 58,
    Select = eRuleQry, Update = eRuleUpd, NewCase = eRuleNewCase, InsDetail = eRuleInsDetail, DelDetail = eRuleDelDetail,
    DelCase = eRuleDelCase, Ins2SameDT = eRuleUser, NewWord = eRuleNewWord, Procedure_Native = eRuleProcedureQry,
    Procedure_Web = eRuleProcedureExec, WebApiReader = eRuleWebApiReader, WebApiWriter = eRuleWebApiWriter,
    MailRule = eRuleMail, eRuleCreate = eRuleNewCase, writeWebApi = eRuleWebApiWriter, jcSetQry = eRuleQrySimple,
    eSelectFromDB = eRuleQry, eSelectFromLocal = eRuleQrySimple, eSelectFromLocalCondInDB = eRuleProcedureQry,
    eSelectFromWebApi = eRuleWebApiReader, ChangeOne2One = eRuleUpd,
    reptItemRule = eRuleQrySimple, wftCalcExpr = eRuleCalculate, en_RT_verify = eRuleDqCheck, en_RT_pickup = eRuleQry,
}

/// <summary>
/// Kind of a parameter of a rule expression.
/// </summary>
public enum Enum_ParamType
{
    esParamUser, esParamUserId, esParamRtfId, esParamRcId, esParamInputVar, esParamTaskName, esParamNow, esParamToday,
    esParamAppId, esParamWebApiBody, esParamProcParams,
}

/// <summary>
/// Which cases of a template a user may read.
/// </summary>
public enum CESEnum_TmpReadScope
{
    All, Self, sameDept, sameOrg, sameRole, servingDept, servingOrg, ownOrgAndSubDept, servingDeptAndSubDept, byData, InProc,
    AdvSet = byData,
}

/// <summary>
/// Second state of a work item (ES_WorkItem.State1).
/// </summary>
public enum CESEnum_wiState1
{
    wiState_Normal, wiState_Save, wiState_Back,
}

/// <summary>
/// Format of a template workbook; 1 is xls (ExportTmp.cs reads it so).
/// </summary>
public enum CESEnum_fileFormat
{
    xls = 1, xlsx = 2, xlsm = 3, xlsb = 4,
    Xls_03 = xls, Excel = xls, OFFICE2003Excel = xls, Xlsx_06 = xlsx, Excel2007 = xlsx, OFFICE2007Excel = xlsx, Max = xlsb,
}

/// <summary>
/// What an expression is used for.
/// </summary>
public enum Enum_esExpUseFor
{
    esExpUseForUnknow, esLockExp, eslockDeleteExp, esHidExp, esNoticeWhere, esUseForAny, esUseForXtab, SYNCSCOPEWHERE,
    GetDistcitVals, 二次开发_校验, 二次开发_数据验证, 二次开发_业务逻辑_注解, 二次开发_业务逻辑_常规, 二次开发_业务逻辑_明细, 二次开发_条件选择,
    二次开发_数据选择, 二次开发_填充规则, 报表_过滤条件, 报表_改写语句, 工作流_节点指派, 审计公式, T_SQL_前置, T_SQL_后置,
}

/// <summary>
/// Kind of an object of the database catalogue (the letters SQL Server's sys.objects.type uses).
/// </summary>
public enum Enum_SqlObjectType
{
    F_NULL, P, FN, TF, IF,
}

/// <summary>
/// Where the data a rule reads stands.
/// </summary>
public enum Enum_DataIn
{
    eDataInLocalDB, eDataInServerDB, eDataInCommandList,
}

/// <summary>
/// Which departments a workflow task may be assigned to.
/// </summary>
public enum CESEnum_wfDeptScope
{
    NoLimitDept, sameDept, sameOrg, SubDept, SuperDept, AssignedDept, OrgByField, equalOrg, sameDeptAsCreator, sameOrgAsCreator,
    equalOrgAsCreator,
}

/// <summary>
/// Kind of a link field.
/// </summary>
public enum Enum_LinkType
{
    eLinkNone, eLinkToRt, eLinkOptionalRt, eLinkToURL, eLinkToNetDisk, RefTable, OpCondSpecLinkRt, NfsIcon, imStdLink,
    enolink = eLinkNone, linkNone = eLinkNone, NoLink = eLinkNone, NoLinkField = eLinkNone, None = eLinkNone,
    LinkNone = eLinkNone, RefForm = eLinkToRt, SpecifiedRt = eLinkToRt, FldLinkType_OptionRt = eLinkOptionalRt,
    RefUrl = eLinkToURL, LinkToUrl = eLinkToURL, URL = eLinkToURL, FldLinkType_web = eLinkToURL, 自定义 = eLinkToURL,
    NetDisk = eLinkToNetDisk, 网盘 = eLinkToNetDisk,
    unknown = eLinkNone,
    OuterLink = eLinkToURL,
}

/// <summary>
/// Kind of a notice a workflow task sends: a task keeps its notices under these numbers (cProcInstRepo asks for 1 the
/// to-do mail, 4 the SMS, 5 the IM message, 6 WeCom/DingTalk), and the designer lists wft_nstTraceOvertime to wft_nstFlowStatusErr.
/// </summary>
public enum CESEnum_wftNoticeType
{
    wft_nstTraceOvertime, Todo, done, deadLine, sms, news, wxAndding, befill, wft_nstFlowException, wft_nstFlowStatusErr,
}

/// <summary>
/// Layout of a standard tree.
/// </summary>
public enum CESEnum_TreeStyle
{
    keylens, selfprop, multiflds,
    ESEnum_TreeStyle_SingleTbl = keylens, RECUR_TREE = selfprop, MULTI_NODE = multiflds, TREE_TABLE = multiflds,
    部件可选 = multiflds,
}

/// <summary>
/// Standard system values that a field can default to.
/// </summary>
public enum Enum_esSysStd
{
    esCboDept, esCboRole, esCboUser, esCurrentDate, esCurrentDateTime, esUserDeptId, esUserDept, esuserOrg, esuserName,
    esUserDisp, esUserLogin, esDeptFullName, esUserOrgFullName, esUserMobilePhone, esUserAgentName, esUserWorkDept,
    esUserNameOrAgentName,
}

/// <summary>
/// How the actors of a workflow task work together.
/// </summary>
public enum CESEnum_wftaskCoManner
{
    unknown, Exclusive, parallel, MultiFill,
    eNoCompeteWi = parallel, wfmBackup = unknown, wfmContinue = unknown,
}

/// <summary>
/// Where a table of a rule comes from.
/// </summary>
public enum enum_fromTableType
{
    tbTempTable, tbRepCase, tbFormVar, tbThisFormData,
}

/// <summary>
/// Data type of a rule expression, as expressions are parsed.
/// </summary>
public enum Enum_ExpDataType
{
    esDTypeNone = 0, esDTypeNum = 1, esDTypeString = 2, esDTypeDate = 3, esDTypeNText = 8,
    ANYDATA = -1, esDT_ANY = ANYDATA, All = ANYDATA, 属性多值 = esDTypeNText,
}

/// <summary>
/// The value of a user or department that a workflow assignment means.
/// </summary>
public enum CESEnum_wfMean
{
    Login, DistinctName, roleName, deptId, DeptFullName, orgId, orgFullName,
}

/// <summary>
/// Kind of an item of a workflow task's assignment scope.
/// </summary>
public enum CESEnum_wfScopeType
{
    User, Role, job, Actor, byField,
    Fld = byField,
}

/// <summary>
/// Actions of the published web API.
/// </summary>
public enum CESEnum_WebApiAction
{
    GetToken, getReportData, newCase, deleteCase, updateCase, newCaseByXl, getToDoList, getToDoListByLoginName,
    getCanNewCaseTmpListByLoginName, addUser, updateUser, deleteUser, disableUser, enableUser, getQryData, accountVerify,
    getToken = GetToken,
}

/// <summary>
/// How a list groups its rows.
/// </summary>
public enum CESEnum_ListGrpType
{
    GrpNone, GrpSelf, GrpOther, Tree,
    NoGroup = GrpNone, ESEnum_ListGrpType_Fld = GrpSelf, 纵向 = GrpSelf, 横向 = GrpOther, ESEnum_ListGrpType_StdList = GrpOther,
    STD_TREE_GRP = Tree,
}

/// <summary>
/// Options of an expression's operands.
/// </summary>
public enum Enum_expOptFlag
{
    esOther, esRttsInThisRpt, esInput, esDataTable,
}

/// <summary>
/// State of a self-registered user.
/// </summary>
public enum CESEnum_UserRegState
{
    none, waiting, passed, rejected,
    toBeAudited = waiting,
}

/// <summary>
/// Field a standard tree is ordered by.
/// </summary>
public enum CESEnum_TreeOrderBy
{
    classFld, ShowFld,
}

/// <summary>
/// Rights on a template (bits).
/// </summary>
public enum Enum_TmpAcl
{
    Any = 0, eAciR = 1, eAciC = 2, eAciU = 4, eAciD = 8, eAciDgn = 16, eAciExport = 32, eAciOper = 64, eAciPrt = 128,
    eAciSaveLocal = 256, eAciW = 512, eAciUnlock = 1024, ChangeMenu = 2048, ShowAll = 4096,
    En_Read = eAciR, en_query = eAciR, t_r = eAciR, Dispaly = eAciR, Add = eAciC, en_append = eAciC, t_c = eAciC,
    En_Modify = eAciU, en_edit = eAciU, Write = eAciW, En_Write = eAciW, HasAuthOper = eAciOper,
}

/// <summary>
/// Who may act on a workflow task.
/// </summary>
public enum CESEnum_wfAuthType
{
    NotLimit, Assign, InAuthScopes, AssignInAuthScopes, FillerOnly,
    notSpec = NotLimit,
}

/// <summary>
/// Messages of the task repositories (resource ids are not in the code).
/// </summary>
public enum Enum_ErrorCode
{
    eUserDeleteResaveTaskDBErr, eUserDeleteRepairDataTaskWithId, eDeleteRepairDataTaskErr, eUserCreateRepairDataTaskSuccess,
    eUserUpdateRepairDataTCSuccess, eUserSaveRepairDataTaskErr, eUserDeleteResaveTaskWithId, eUserCreateResaveTaskWithName,
    eUserModifyResaveTaskWithName, eUserSaveResaveTaskDBErr,
}

/// <summary>
/// Kind of a template action.
/// </summary>
public enum CESEnum_TmpActType
{
    NewCase, Rule, OpGrp, Page,
}

/// <summary>
/// When an automatic number starts again.
/// </summary>
public enum CESEnum_IdReuse
{
    none, daily, monthly, yearly,
}

/// <summary>
/// Kind of a user's recent-use record.
/// </summary>
public enum Enum_URecType
{
    eRecTmpOpen, eRecTmpNewCase, viewcfg,
    urTemplate = eRecTmpOpen, Case = eRecTmpNewCase, Second = eRecTmpNewCase, eTab = viewcfg,
}

/// <summary>
/// Kind of a workflow task's deadline.
/// </summary>
public enum CESEnum_wfdlType
{
    NoDl, Dl_Td, Dl_Tm, Dl_Td_Tm, Dl_Fld,
    dlNone = NoDl, none = NoDl, timePoint = Dl_Td, Interval = Dl_Tm, fldtime = Dl_Fld,
}

/// <summary>
/// Where a returned workflow item goes.
/// </summary>
public enum CESEnum_wfTaskReturnType
{
    noReturn, backToSender, backToStarter,
}

/// <summary>
/// Fill moments of a rule.
/// </summary>
public enum Enum_esRuleOp
{
    eFill_New, eFill_Manual, eFill_Auto, eFill_ReadOnly, eFill_PreSave_new, eFill_PreSave_upd, eFill_Upd_tempSaveed, eFill_Interval,
}

/// <summary>
/// What a mobile scenario is for.
/// </summary>
public enum Enum_ScenarioType
{
    fillData, readData, printData, filtrate, task,
    FillIn = fillData, FillRc = fillData, DetailAdd = fillData, ReadOnly = readData, Prt = printData, Print = printData,
    QueueEngin = task, WfAudit = task, WorkFlow = task,
}

/// <summary>
/// Options of a rule (ES_Rules.Op, a comma list); 9 is Disabled, as the callers that test the list for "9" have it.
/// </summary>
public enum Enum_RuleOp
{
    eSaveAction, Disabled = 9, AfterPartHint, KeepOriginalData, ClearOriginalData, ReportAdd, ReportUpdate, checkAfterReport,
    eop_ruleDisabled = Disabled,
    // Rules run after the case is printed (the mobile form's ExecRulesAfterPrint asks for op 6).
    AfterPrint = 6,
}

/// <summary>
/// What a mobile list item shows.
/// </summary>
public enum Enum_MbListItemMode
{
    TableField, Const, Custom,
}

/// <summary>
/// State of a mail in the mail queue.
/// </summary>
public enum CESEnum_mailState
{
    mailState_all = -1, mailWait = 0, sendSucc = 1, sendFail = 2,
    mailAll = mailState_all, none = mailWait, mailState_wait = mailWait, send_wait = mailWait, mailState_succ = sendSucc,
    send_succ = sendSucc, eMsSended = sendSucc, mailState_fail = sendFail, send_fail = sendFail,
}

/// <summary>
/// State of a user account.
/// </summary>
public enum CESEnum_UserState
{
    normal, stopped, UserState_Deleted,
    Normal = normal, disabled = stopped, DisEnable = stopped, usDisable = stopped,
}

/// <summary>
/// Kind of a CAD document.
/// </summary>
public enum CESEnum_CaxDocType
{
    none, Cax_doccn, CT_UG_PART,
}

/// <summary>
/// State of a received SMS command.
/// </summary>
public enum Enum_SmState
{
    smwait, smParsed, smFinished, smFail, notStandard,
}

/// <summary>
/// Which actors of a workflow a notice goes to.
/// </summary>
public enum CESEnum_wftActorType
{
    NotActor, initiator, sender, AllActor,
}

/// <summary>
/// How a sheet is protected.
/// </summary>
public enum CESEnum_ProtectType
{
    PROT_NONE, PROT_WHOLE, protectPartial,
    noProtect = PROT_NONE, none = PROT_NONE, protectAll = PROT_WHOLE, ReadOnly = PROT_WHOLE, ReadOnlyPartial = protectPartial,
}

/// <summary>
/// Which headers a data table's range has.
/// </summary>
public enum CESEnum_DtHeadMark
{
    dtNormal, dtExistRowHead, dtExistColHead,
}

/// <summary>
/// Where the titles of a mobile range's fields stand.
/// </summary>
public enum Enum_RangeFldTitlePos
{
    left, top, none, grid,
    Left = left, 水平布局 = left, 垂直布局 = top, 无标题 = none, 栅格布局 = grid,
}

public enum Enum_MbInventoryMultiFldArrange
{
    oneColumn,
}

public enum Enum_ListItemType
{
    Grid, pic,
}

/// <summary>
/// When a rule is run.
/// </summary>
public enum Enum_ExecBy_ChkSile
{
    rp_Manual, rp_AtferSave, rp_BeforeSave, rp_AtferNewCase, rp_AtferBatNewCase,
}

/// <summary>
/// Kind of a queued mail.
/// </summary>
public enum CESEnum_mailType
{
    emWi, emQryRmd,
}

/// <summary>
/// Entries of the operation log (resource ids are not in the code).
/// </summary>
public enum CESEnum_LogItem
{
    I3103_0_terminate, I3103_0_0Terminate, I3103_0_1Terminate, I3103_0_2Terminate, I3103_0_16MiviBexTerminate,
    I3103_2_terminateUser,
}

/// <summary>
/// Data types of CAD data dictionaries.
/// </summary>
public enum CESEnum_CAXDataType
{
    CAXDD_DATATYPE_BOOL, CAXDD_DATATYPE_INTEGER, CAXDD_DATATYPE_REAL, CAXDD_DATATYPE_DATE, CAXDD_DATATYPE_ENUM,
    CAXDD_DATATYPE_REFINT,
}

public enum Enum_timeRelaStacks
{
    _Lower, Regular, Upper,
}

public enum Enum_ScenarioLayout
{
    DfFromSetting, updown,
}

/// <summary>
/// Results of the delegation (agent set) checks.
/// </summary>
public enum Enum_RetErr
{
    e_es_agentset_not_exists, e_es_agentset_not_exists_no_state0, e_es_agentset_not_exists_but_change, e_es_agentset_not_in,
    e_es_inputerr_check_timesection, e_es_agentset_exists_but_no_codition_to_set,
}

public enum Enum_RepCaseNoticeState
{
    NotCreated, Created,
}

public enum Enum_RepCaseNoticeSetState
{
    NotSet, AutoOnServer, UseRule,
}

/// <summary>
/// What an advanced item of a mobile inventory shows.
/// </summary>
public enum Enum_MbInventoryItemAdvShowType
{
    Fld, text, sysVar, chart, labelAndVal, textVirtual,
    rtField = Fld, Field = Fld, fld = Fld, Normal = Fld, 文字 = text,
    Undefined = Fld,
}

/// <summary>
/// Actions written to the log by the task repositories.
/// </summary>
public enum Enum_LogActionId
{
    eLogActionIdCreateAutoTask, eLogActionIdModiAutoTask, eLogActionIdDeleteAutoTask, eLogActionIdCreateResaveTask,
    eLogActionIdModiResaveTask, eLogActionIdDeleteResaveTask,
}

/// <summary>
/// How a workflow task reminds.
/// </summary>
public enum CESEnum_wfrmdManner
{
    none, once, repeatedly,
    NoRmd = none,
    NoRemind = none,
}

public enum CESEnum_RoleActor
{
    actor, direct_leader, direct_sub, all_sub_boss,
}

public enum CESEnum_DataScopeType
{
    byUser, byDept, byOrg, byMgr, byExpr,
}

public enum Enum_ScenarioShowType
{
    normal, page, mixedView, RangeSingle, MutiPane, Group_Style,
}

public enum Enum_RangeShowType
{
    form, relatedTable, DetailTabShowFlds, DetailTabShowList,
}

public enum Enum_MbInventoryShowType
{
    List, ListPlusSummaryBar, Map, Customization, Adv, appendToStau,
}

/// <summary>
/// What a field of a mobile list is used for.
/// </summary>
public enum Enum_MbFldUseType
{
    Show, filter, filterTextFld, total, desc, DataFld, DataFldUseSysVarValues,
    Filter = filter, FilterAndText = filterTextFld, Stat = total, StatFld = total,
}

public enum CESEnum_TmpActObjType
{
    Fld,
}

public enum CESEnum_CaxOpType
{
    UpdateData, DeleteData,
}

/// <summary>
/// The callers compare it with an int field, so its values are int constants.
/// </summary>
public static class CESEnum_AccountState
{
    public const int normal = 0;
    public const int expired = 1;
}

public enum enum_formDataIn
{
    formDataInVirtual, formDataInDB,
}

public enum Enum_LinkOperator
{
    eLinkOpRefer, eLinkOpStart, eLinkOpChgEvStart,
}

public enum Enum_KpiGrpType
{
    // As MbKpiRepository.GrpDicInt stores a group's cycle (d 1, m 2, y 3, q 4); 0 is no cycle.
    Date = 1, MonthByDate = 2, YearByDate = 3, QuarterByDate = 4,
}

public enum CesEnum_OnlineDocOp
{
    Read, Edit,
    OnlineRead = Read,
}

/// <summary>
/// How a linked form is opened.
/// </summary>
public enum CESEnum_linkOpenType
{
    ViewForm, ReadWrite, UpdateData, AppendData, UpdateOrAppendData, Copy, NewOnly, NullShow, LinkExplorer, ev_webURL4,
    ev_evalURL,
    ReadOnly = ViewForm, Edit = ReadWrite, enModify = ReadWrite, enModifyBrw = ReadWrite, enModifyIfNoLocked = UpdateData,
    UpdateOrAppend = UpdateOrAppendData, New = AppendData, enNew = AppendData, enNewIfNoLocked = AppendData,
    Duplicate = Copy, Empty = NullShow,
}

public enum CESEnum_WftAuthScopeType
{
    SpecifiedUser,
}

public enum CESEnum_UserAccState
{
    normal, disabled,
}

public enum CESEnum_TmpActJumpType
{
    ToField,
}

public enum CESEnum_MgrType
{
    specificUser, specificRD,
}

public enum CESEnum_ErrorCorrectionLevel
{
    L, M, Q, H,
}

public enum Enum_OpType
{
    eDisabled = 9,
}

public enum Enum_ListApplyTo
{
}

public enum Enum_BuiltIn_Banner
{
    Design, DgnInfo, Engineering,
}

public enum CESEnum_StdDsType
{
    expr = 1,
}

/// <summary>
/// Which work items the to-do list shows besides the open ones.
/// </summary>
public enum CESEnum_ShowDoneWi
{
    None, ESEnum_ShowDoneWi_DoneOnly,
}

public enum CESEnum_RepOpenState
{
    noEdit, sharedDoc,
}

public enum CESEnum_NocitePref
{
    ESOptNo, ESOptYes,
}

public enum CESEnum_MenuStyle
{
    classic_regular,
}

public enum CESEnum_AccSate
{
    astNormal, astDenied,
}

public enum Enum_esStdType
{
    Dropdown = CESEnum_StdType.stdDropdown,
}

public enum Enum_TabLockIndex
{
    eLockEdit, eLockDelete,
}

public enum Enum_RuleSuperType
{
    RuleSPT_Local = 2,
}

public enum Enum_NoticeType
{
    TimeRelated,
}

public enum Enum_MbKpiItemType
{
    // As MbFuncController.SaveKpi stores an item: a statistic 1, a group field 2.
    Static = 1, Group = 2,
}

public enum Enum_LockOP
{
    eAutoLock,
}

public enum ESEnum_oS_LoginLockType
{
    sltNormal, sltLockedByError,
}

public enum ESEnum_ObjType
{
    Rt,
}

public enum ESEnum_DataRefType
{
    FieldMap,
}

public enum ESEnum_ComboSpecialType
{
    DataNumberOnly, ConnectSymbol,
}

public enum CESEnum_wiIsFirst
{
    wiState_NotFirst, wiState_IsFirst,
}

public enum CESEnum_wftTaskNoticeType
{
    wftNoticeType_Email,
}

public enum CESEnum_wfOccupyRefreshType
{
    manual,
}

public enum CESEnum_wfJointType
{
}

public enum CESEnum_wfJointNumType
{
}

public enum CESEnum_UserDb
{
    eNo,
}

public enum CESEnum_TmpCheckout
{
    no, yes,
}

public enum CESEnum_TmpActTrigger
{
}

public enum CESEnum_RuleBuildType
{
    bsSth,
}

public enum CesEnum_UseTypeOf2dBarcode
{
    Normal, kEncode, k2dRender,
    barcode = Normal, QRCodeEncode = kEncode, _生成条码内容 = kEncode,
}

public enum CesEnum_FillDirect
{
    _横表头填充方向从左向右, _横表头填充方向从上向下,
}

public enum CESEnum_MpMenuType
{
    Form, Qry,
}

public enum CESEnum_OCRType
{
    VatInvoice,
    增值税发票识别 = VatInvoice,
}

public enum CESEnum_ParamSymbol
{
    eSymbolBase,
}

/// <summary>
/// Where a queued IM message goes: its ES_ImQ Target, which the IM server reads as CESEnum_ImQTarget (client 0, app 1).
/// </summary>
public enum CESEnum_ImQSource
{
    inbox = 0, wxAndDing = 1,
}

public enum CESEnum_FiscalMonthInYear
{
    This, Last,
}

public enum CESEnum_ModelObjType
{
    objTypeQuery = (int)CESEnum_objType.objSmsQry,
}

public enum CESEnum_JoinState
{
    Normal, InDoubt,
}

public enum CESEnum_FormOp
{
    esOpEdit,
}

public enum CESEnum_FairRuleType
{
    esControlIsQueryResult,
}

public enum CESEnum_AppFeature
{
    enterprise,
}

public enum CESEnum_RoleBuiltIn
{
    noneBuiltIn,
}

/// <summary>
/// The RegState of an account that may not be used yet: a registration waiting for its audit (CESEnum_UserRegState).
/// </summary>
public enum enumRegState
{
    EN_ACCOUNT_CANUSE = CESEnum_UserRegState.waiting,
}

public enum CESEnum_rcState
{
    rcState_Use,
}

public enum Enum_RuleEvType
{
    eRuleExecTaskBack,
}

public enum CESEnum_Operator
{
    Disable,
}

public enum CESEnum_wfLockState
{
    noLock,
}

public enum CESEnum_BuiltInCatIdMax
{
    isCaseDir,
}

public enum CESEnum_wftDelFlag
{
    wftDelFlag_Off,
    wftDelFlag_On,
}

/// <summary>
/// Priority, state and kind of a queued SMS.
/// </summary>
public enum Enum_MoSmPri
{
    eSmPriOrdinary,
}

public enum Enum_MoSmState
{
    eSmStateToSend,
}

public enum Enum_MoSmType
{
    eSmTypeCmdSend,
}

public enum CESEnum_BuiltInSplCate2019
{
    isDocument,
}

public enum Enum_esDropDownSrcType
{
    valueSet,
}

public enum CESEnum_WorkItemState
{
    wiInEditing,
}

public enum CESEnum_DataFieldBaseType
{
    biPicture,
}

/// <summary>
/// What a field bound to a picture or file field receives (ES_v_Rtf_PropBind.Type).
/// </summary>
public enum CESEnum_FldPropBindType
{
    base64,
    Base64 = base64, FileExt, FileLength, FileName, MD5, UpdateTime,
    // The web form's names (WebBookRepo_FldProp): the same kinds, plus position, OCR and cell binds.
    ETfContent = base64, ETfPath = FileExt, ETfSize = FileLength, ETfName = FileName, ETfMd5 = MD5, ETfDate = UpdateTime,
    ETfLat, ETfLong, ETfOcr, cell, 计算哈希签名ImageMd5 = MD5,
}

public enum CESEnum_CAXType
{
    ProE,
}

public enum EnumDataRefObjType
{
    DataTable,
}

public enum CESEnum_NoticeType
{
    eNTNoticeElcCase,
}

public enum CESEnum_StdValType
{
    memo,
}

public enum CESEnum_DataScope
{
    inMainDept,
}

public enum CESEnum_RepInstState
{
    editing,
}

public enum CESEnum_RoleDeptScope
{
    InSomeDepts_User,
}

public enum Enum_Op
{
    disable,
}

public enum CESEnum_WaterMarkUseFor
{
    tmp,
}

public enum CESEnum_wiOpenState
{
    wiOpenState_NotOpen,
}

public enum CESEnum_TmpState
{
    edit,
}

public enum EnumDataRefType
{
    ExpSpec,
}

public enum CesEnum_AutoIdGen
{
    SysGenerated,
}

public enum CESEnum_FpTmpSource
{
    inCase,
}

/// <summary>
/// The callers compare it with an int field, so its values are int constants.
/// </summary>
public static class CESEnum_SmsVerifyType
{
    public const int UserHideFix = 0;
}

public enum CESEnum_SmPri
{
    smWi,
}

/// <summary>
/// A template table's style as a new case's fields are filled: form_Zb is the cross table, whose fields lie in
/// one local table per head mark (cESM names them T&lt;rttId&gt;_&lt;headMark&gt;, as the numbering of cESM.DealWorkItems does for style 4).
/// </summary>
public enum CESEnum_RtStyle
{
    form_Zb = CESEnum_TabStyle.cross,
}

public enum CESEnum_ProcInstState
{
    CESEnum_ProcInstState_Finished,
}

/// <summary>
/// The callers compare it with an int field, so its values are int constants.
/// </summary>
public static class CESEnum_RcOpenState
{
    public const int OpenEditable = 0;
}

public enum CESEnum_TrueFalse
{
    esFalse, esTrue,
}

public enum CESEnum_AutoTaskSchType
{
    TimeFmt,
}

public enum CESEnum_PromptPrint
{
}

namespace ESEnum
{
    public enum TaskStatus
    {
    }
}

/// <summary>
/// Error codes that a restrict link reports when a user is still referenced (ESUserRepo's codes).
/// </summary>
public enum RefRestrictType
{
    ESUserMgrOfMgrId = 1107,
    SystemSessionOfUser1 = 1185,
}

/// <summary>
/// Lock ops of a rule's Op list (ES_Rules.Op), numbered apart from the fill moments (Enum_esRuleOp)
/// and Disabled (9) that share the list.
/// </summary>
public enum ESRuleStatType
{
    esRstIsLock = 20, esRstIsRelock, esRstLockFilter, esRstLockFilterDelete,
}

/// <summary>
/// The op under which the rules of a deleted case run (ES_Rules.Op), numbered apart as ESRuleStatType.
/// </summary>
public enum CESEnum_WebTrigger
{
    ReCase = 30,
}

/// <summary>
/// The workflow task a rule query is for; 0 takes the rules of every task.
/// </summary>
public enum CESEnum_RuleQryTo
{
    don_t_care = 0,
}

/// <summary>
/// Kind of a folder tree (ES_CaxWriterClass.ClassType).
/// </summary>
public enum ESClassType
{
    None, menu, CaxWriterCAD, CaxWriterProe, CaxWriterSolidWorks,
}

/// <summary>
/// Kind of a section of a mobile menu page (ES_MbMenuRange.RangeType).
/// </summary>
public enum MbRangeType
{
    Function, Pic, Kpi, Todo, Recent, List, PicList,
}

/// <summary>
/// Kind of a mobile menu (ES_MbMenu.MenuType); the callers only store and read the number.
/// </summary>
public enum MbMenuType
{
}

/// <summary>
/// Kind of a resource post (ResType); the callers only store and read the number.
/// </summary>
public enum BlogType
{
}

/// <summary>
/// What a mobile function opens (ES_MbFunc.LinkType): a template or a query.
/// </summary>
public enum MbFunctionLinkType
{
    Template, Query,
}

/// <summary>
/// Column names of the index tables (ESDBIndexRepo names its columns by ID.X.ToString()).
/// </summary>
public enum ID
{
    IdxId, DtId, IsClustered, IsUnique, IsIndex, UpdTime, DtName, FldId, OrderBy, FldNo, FldName,
}
