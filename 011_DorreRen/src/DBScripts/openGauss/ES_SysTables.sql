-- Tables of ESSystem. Each statement ends at a line holding only ";" (the installer runs the script batch by batch).
create table if not exists ES_AiCozeParam (
  name varchar(50),
  bot_id varchar(50),
  pat varchar(200)
)
;
create table if not exists ES_AiModelParam (
  id varchar(20),
  builtin_id varchar(20),
  name varchar(100),
  model_name varchar(100),
  base_url varchar(800),
  api_key varchar(200),
  api_id varchar(200),
  is_default int
)
;
create table if not exists ES_Application (
  Db varchar(256),
  appId int,
  appName varchar(200),
  Alias varchar(256),
  dbPath varchar(256),
  CreTime timestamp,
  MultiPwd int,
  MaxUn int,
  Icon bytea,
  NFSEnable int,
  NFSMenuEnable int,
  saveFileInNFS int
)
;
create table if not exists ES_AutoTask (
  TaskId int,
  TaskName varchar(50),
  TaskDesc varchar(500),
  TaskType int,
  CTime timestamp,
  SchType int,
  Cycle int,
  CycleNum int,
  Wk varchar(7),
  Md int,
  Tod int,
  StartTime timestamp,
  EndTime timestamp,
  IntervalUnit int,
  HInterval int,
  SchDesc varchar(500),
  Months varchar(50),
  Enable int,
  BaseTime timestamp,
  Times int,
  CustomUnit int,
  CustomInterval int
)
;
create table if not exists ES_DMREPOSITORY (
  REPOSITORY_ID int,
  WinUserPWd varchar(50),
  WinUser varchar(50),
  FOLDER_ID int,
  NAME varchar(256),
  SERVER varchar(256),
  PORT int,
  PHYPATH varchar(256),
  REPOSITORY_DESC varchar(500),
  CREATOR_ID int,
  CREATOR_NAME varchar(50),
  CREATE_TIME timestamp,
  HistoryPart int,
  HistoryRecords int,
  ClearTempFile int,
  SetFileReadOnly int
)
;
create table if not exists ES_FuncMap (
  MapId int,
  MapSpec text,
  mapName varchar(50),
  builtIn int,
  BGImg bytea,
  BGColor int,
  UpdTime timestamp,
  BGImgLayout int
)
;
create table if not exists ES_HomeInfo (
  version text,
  ShowErrorOnUpgradeDB int,
  appId int,
  Id int,
  UseNfs int,
  SaveFileInNfs int,
  UpdTime timestamp,
  CompanyName varchar(100),
  Address varchar(200),
  Zip varchar(10),
  Tel varchar(40),
  Fax varchar(20),
  Email varchar(50),
  WebUrl varchar(100),
  BankName varchar(100),
  BankAccount varchar(50),
  TaxNo varchar(50),
  JPerson varchar(20),
  AcctMonth_Type int,
  AcctMonth int,
  AcctDay int,
  AcctTime int,
  CaseDesc varchar(500),
  DBName varchar(500),
  DomainUser int,
  RoleGrp int,
  AllowOuter int,
  LdEnable int,
  LdHost varchar(100),
  LdPort int,
  LdBaseDn varchar(255),
  LdBindDn varchar(255),
  LdPasswd varchar(255),
  LDUidFirst int,
  LDLoginNameProp varchar(200),
  LDFilter varchar(500),
  AttLimit varchar(20),
  MenuStyle int,
  HideHead int,
  HideGridline int,
  HideEditbox int,
  WorkSectionPromptStyle varchar(4000),
  FillCaseOpenPrompt int,
  ExecRulePrompt int,
  FillSecurity int,
  WfConExec int,
  ShowAppTitle int,
  AppTitle varchar(200),
  AppWindowCaption varchar(200),
  UseFingerPrint int,
  NfsMenuEnable int,
  SmsVerify int,
  SmsValidPeriod int,
  EmailVerify int,
  EmailValidPeriod int,
  PrimaryTitle varchar(100),
  PrimaryContentType int,
  PrimaryContent int,
  DisplayAssistant int,
  AssistantTitle varchar(100),
  AssistantContentType int,
  AssistantContent int,
  CustomAppTitle int,
  AppBackgroundImage bytea,
  DirectSql int,
  TodoOrderBy int,
  TodoOrd int,
  MultiPage int,
  PageSize int,
  ShowDoneWi int,
  WiDateUnit int,
  WiDateNum int,
  ShowRecentUse int,
  RecentUseNum int,
  ShowTodo int,
  ShowDoing int,
  ShowOffLineFillIn int,
  MbFirstPage int,
  UseDateObj int,
  UseTreeObj int,
  UsePicObj int,
  GridStyle varchar(500),
  DirLogoImgData bytea,
  CloseBookAutoRefresh int,
  DftBanner int,
  DftRtId varchar(20),
  EnableUserAutoTask int,
  TmpFirst int,
  TodoShowTmpClass int,
  UseBI int,
  BIUrl varchar(1500),
  WebSetting text,
  UseNotice int,
  TencentCloudSecretId varchar(100),
  TencentCloudSecretKey varchar(100),
  WaterMarkingUseforWeb int,
  SynLogin int,
  ExitOnNewLogin int,
  ESWebUrl varchar(500),
  UseSmtp int,
  UseSms int,
  UseOtpAuth int,
  RegUserEnabled int,
  ResetPwd int,
  ConsolidatedAccount int,
  MaintainUser int,
  SmsLogin int,
  AdminCantViewLog int,
  AdminCantDelLog int,
  MultiPwd int,
  UseSync int,
  SyncRole int
)
;
create table if not exists ES_ImQ (
  CreTime timestamp,
  UserId int,
  TaskId int,
  AppId int,
  ImBody text,
  SendTime timestamp,
  SourceType int,
  SourceId text,
  UserName varchar(300),
  UserLogin varchar(50),
  State int,
  ErrDesc text,
  Target int,
  FromDisp varchar(300),
  ImId serial,
  AppName varchar(200)
)
;
create table if not exists ES_ImQ_bak (
  ImId int,
  CreTime timestamp,
  UserId int,
  TaskId int,
  AppId int,
  ImBody text,
  SendTime timestamp,
  SourceType int,
  SourceId text,
  UserName varchar(300),
  UserLogin varchar(50),
  State int,
  ErrDesc text,
  Target int,
  FromDisp varchar(300),
  AppName varchar(200)
)
;
create table if not exists ES_ImUser (
  appId int,
  uType int,
  imId varchar(50),
  esUserId int,
  pwd varchar(200),
  PwdType int,
  UpdTime timestamp
)
;
create table if not exists ES_LoginStats (
  AppId int,
  LogTime timestamp,
  LogDate timestamp,
  SesNumber int
)
;
create table if not exists ES_MailQ (
  EmId varchar(20),
  AppId int,
  CreTime timestamp,
  EmType int,
  MailTo varchar(2000),
  EmSubject varchar(200),
  EmBody text,
  WiId varchar(20),
  State int,
  sendTime timestamp,
  sendResult text,
  rcId varchar(20)
)
;
create table if not exists ES_MailQAtt (
  EmId text,
  AttType int,
  RcId text,
  PicNo text,
  LinkNo text,
  FileName text,
  Partial int,
  XlsFile bytea
)
;
create table if not exists ES_Notice (
  Id varchar(20),
  AppId int,
  RcId varchar(20),
  RtId varchar(20),
  Title varchar(200),
  Content varchar(2000),
  NoticeType int,
  ValidDays int,
  CreTime timestamp,
  Db text
)
;
create table if not exists ES_SesLog (
  UserId int,
  SesId varchar(20),
  AppId int,
  Computer varchar(50),
  Ip varchar(200),
  BeginTime timestamp,
  UserLogin varchar(50),
  UserName varchar(300),
  AgentId int,
  AgentName varchar(300),
  LastActTime timestamp,
  ModuName varchar(50),
  LoginType int,
  ServerName varchar(50),
  AppName text,
  AppAlias text,
  Db text,
  AuthToken text,
  ModublName varchar(50),
  OpenId varchar(100),
  AuthTokenExpire timestamp
)
;
create table if not exists ES_SmCmd (
  CmdId int,
  AppId int,
  CmdName varchar(100),
  CmdType int,
  CmdDesc varchar(200)
)
;
create table if not exists ES_SmQRecv (
  SmId serial,
  MobilePhone varchar(50),
  SmText varchar(500),
  Pdu varchar(800),
  RecvTime varchar(50),
  CmdId int,
  AppId int,
  State int,
  GetTime timestamp
)
;
create table if not exists ES_SmQRecv_bak (
  SmId int,
  MobilePhone varchar(50),
  SmText varchar(500),
  Pdu varchar(800),
  RecvTime varchar(50),
  CmdId int,
  AppId int,
  State int,
  GetTime timestamp
)
;
create table if not exists ES_SmQSend (
  smId serial,
  appId int,
  smType int,
  creTime timestamp,
  mobilePhone varchar(500),
  smText varchar(500),
  relaId varchar(20),
  UserId int,
  userName varchar(300),
  pri int,
  state int,
  sendTime timestamp,
  errCount int,
  errDesc varchar(500),
  RecvTime varchar(50)
)
;
create table if not exists ES_SmQSend_bak (
  SmId int,
  SmType int,
  CreTime timestamp,
  MobilePhone varchar(500),
  SmText varchar(500),
  AppId int,
  RelaId varchar(20),
  UserId int,
  UserName varchar(300),
  Pri int,
  State int,
  SendTime timestamp,
  ErrCount int,
  ErrDesc varchar(500)
)
;
create table if not exists ES_SMSModem (
  ModemName varchar(20),
  CommPort int,
  Settings varchar(20),
  HandShaking int,
  SmsCCode varchar(50),
  MaxLen int,
  IfUse int,
  Interval int,
  RegionCode varchar(20),
  KeepTime int,
  KeepTimeUnit int,
  TimeSpace int,
  MaxNum int,
  ModemType int,
  SmsSenderType int,
  SendSmsToUrl varchar(500),
  SuccessFlag varchar(50),
  EncodeUrl int,
  PlatformInfo varchar(2000)
)
;
create table if not exists ES_SyncSche (
  SyncId int,
  SchNo int,
  PTime timestamp,
  ETime timestamp,
  State int,
  Msg varchar(1000)
)
;
create table if not exists ES_SyncSetting (
  SyncId int,
  UseSync int,
  DB varchar(50),
  SyncRole int,
  ListenPort int,
  DistServerId int,
  MainServerIp varchar(50),
  MainServerPort int,
  SubServerName varchar(50),
  SubServerNo varchar(50),
  Cycle int,
  CycleNum int,
  Wk varchar(7),
  Md int,
  Tod int,
  StartTime timestamp,
  EndTime timestamp,
  InterValUnit int,
  Hinterval int,
  SchDesc varchar(500),
  Months varchar(50)
)
;
create table if not exists ES_SysId (
  MaxId int,
  MaxDate timestamp,
  IdName int
)
;
create table if not exists ES_SysInfo (
  version varchar(20),
  DBManageTool varchar(500),
  Id int,
  SysPwd varchar(500),
  UseIm int,
  ImListenPort int,
  UpdTime timestamp,
  UseSmtp int,
  SmtpServer varchar(50),
  SmtpPort int,
  SmtpAuth int,
  SmtpUseSSL int,
  SmtpMaxNum int,
  EmailSender varchar(50),
  EmailAddress varchar(50),
  EmailPassword varchar(200),
  UseSMS int,
  ImConnIpPort varchar(500),
  ImFileSend int,
  ImScreenShot int,
  EnableETalk int,
  Spec varchar(2000),
  TimeOut int,
  TimeOutExceptionUsers varchar(4000),
  LoginImage bytea,
  LoginNewsUrl varchar(200),
  LoginTitle varchar(200),
  CustomIcon bytea,
  UseOtpAuth int,
  OtpConfName varchar(256),
  OtpConf bytea,
  SavePwd int,
  UseNFS int,
  LoginHeaderImage bytea,
  LoginWindowCaption varchar(200),
  RegUserEnabled int,
  RegEmailRequired int,
  RegEmailNotify int,
  ResetPwd int,
  HasLoginTitle int,
  ShowAutoLogin int,
  ConsolidatedAccount int,
  NickName text,
  DomainName text,
  AllowUrlRequest text,
  SmsVerifyType int,
  SmsVerifyLength int,
  SmsVerifyIgnoreCase int,
  LoginFp int,
  IpList text,
  FWSyscode varchar(50),
  FWUrl varchar(500),
  MaintainUser int,
  Ads text,
  TaskErrRemind varchar(2000),
  UseShareDoc int,
  ShareDocSvrListenPort int,
  ShareDocSvrIpPort varchar(500),
  ShareDocUseSSL int,
  ShareDocSvrSSLPort int,
  ShareDocSvrSSLIpPort varchar(500),
  ShareDocSvrSSLCertFile varchar(256),
  ShareDocSvrSSLKeyFile varchar(256),
  SmsLogin int,
  AdminCantViewLog int,
  AdminCantDelLog int,
  UseAi int,
  AiUrl varchar(500),
  AimPort int,
  AimPortSSL int,
  McpSvrUrl varchar(500),
  WCDefaultCulture varchar(10),
  WCLinkURLEncode int,
  WCHost varchar(50),
  WCPort int,
  WCDefalutApp varchar(50),
  WCDefaultUser varchar(50),
  WCUseGlobalLoginUI int,
  WCRequestMainURL varchar(500),
  WCExternalVerify int,
  WCPortalSource varchar(50),
  WCPortalSecretKey varchar(50),
  WCWebSocketType int,
  WCWebSocketPort int,
  WCLoginStatusVerify int,
  WCVerifyCodeAtLogin int,
  WCVerifyCodeCharCount int,
  WCVerifyCodeType int,
  WCVerifyCodeUpLow int,
  WCShowNews int,
  WCProxyServer varchar(50),
  WCProxyPort int,
  WCProxyUser varchar(50),
  WCProxyPwd varchar(50),
  WCProxyDomain varchar(50),
  WCMbWebUrl varchar(50),
  WCMbIP varchar(50),
  WCTxMapAppName varchar(50),
  WCTxMapKey varchar(50),
  HideESHelper int,
  SpireKey text,
  IDMLdapVerify text
)
;
create table if not exists ES_SysLog (
  LogId varchar(20),
  OpTime timestamp,
  FuncName varchar(50),
  OpDesc varchar(500)
)
;
create table if not exists ES_SysOpInterval (
  OpId int,
  Interval int,
  UpdTime timestamp
)
;
create table if not exists ES_TaskSche (
  State int default 0,
  Msg varchar(1000),
  ETime timestamp,
  SchNo int,
  TaskId int,
  PTime timestamp,
  Db varchar(256),
  AppId int
)
;
-- State: 0 for a pending row, as the task server's selection (ESTaskScheRepo.getNextSchRs) asks, which its writers
-- (ESAutoTaskRepo.SaveSche_, the NewSche after a run) leave out; on a database made before too, with its pending rows.
alter table ES_TaskSche alter column State set default 0
;
update ES_TaskSche set State = 0 where State is null
;
create table if not exists ES_Tmp (
  RtPWd varchar(500),
  RtId varchar(20),
  IfCheckout int,
  CheckOutBy int,
  CheckOutByName varchar(50),
  CheckoutBySesId varchar(20),
  UpdTime timestamp,
  kk text,
  rn int,
  HasNoticeExp int,
  RtName varchar(100),
  ObjId int,
  RtNo varchar(50),
  State int,
  ClassId int,
  QryOnly int,
  ProtectType int,
  IfLockByExp int,
  LockExpText varchar(2000),
  LockExpSpec varchar(2000),
  LockDependDate int,
  IfMakeWeb int,
  Ver int,
  IndexType int,
  IndexDesc varchar(1000),
  IndexSpec varchar(1000),
  FileFormat int,
  IsCaxForm int,
  IfLockDeleteByExp int,
  LockDeleteExpText varchar(2000),
  LockDeleteExpSpec varchar(2000),
  LockDeleteDependDate int,
  OrdNum int,
  LockDts varchar(1000),
  LockJoinCond varchar(4000),
  LockDeleteDts varchar(1000),
  LockDeleteJoinCond varchar(4000),
  IfHidByExp int,
  HidExpText varchar(2000),
  HidExpSpec varchar(2000),
  HidDependDate int,
  HidDts varchar(1000),
  HidJoinCond varchar(4000),
  RttId int,
  SheetId text,
  DtId int,
  OccurNo text,
  Style int,
  Extendable text,
  Extendable1 text,
  IfHidden text,
  Num text,
  Alias text,
  HasGrp int,
  creuid int,
  _rowId_ text,
  UserId int,
  UserName text,
  Qry int,
  ReWrite int,
  Map int,
  Dgn int,
  Fill int,
  Todo int,
  Deal int,
  ItmType text,
  Menu text,
  MenuPath text,
  Level int,
  Path text
)
;
create table if not exists ES_TmpNotice (
  AppId int,
  RtId varchar(20),
  Expr varchar(1500),
  Spec varchar(2000),
  ExpHasDate int,
  HasEndTime int,
  ValidDays int,
  Db text,
  RtName text,
  ObjId int
)
;
create table if not exists ES_User (
  userId int,
  userLogin varchar(50),
  userPwd varchar(200),
  imId varchar(50),
  PwdType int,
  P2 text,
  AddPwd varchar(200),
  AddPwdType int,
  UserName varchar(300),
  MobilePhone varchar(200),
  UType int,
  DeptId int,
  BuiltIn int,
  FirstName varchar(50),
  LastName varchar(50),
  DispName varchar(300),
  Email varchar(50),
  PwdDate timestamp,
  AccState int,
  RegState int,
  LockDate timestamp,
  Domain varchar(200),
  LdDn varchar(256),
  IpList varchar(500),
  MacList varchar(500),
  SynLogin int,
  ExitOnNewLogin int,
  IsOuter int,
  OCompany varchar(256),
  OAddress varchar(256),
  OZipcode varchar(20),
  OTelephone varchar(50),
  PwdNoChange int,
  UseOtpAuth int,
  OtpTokenId varchar(20),
  NoAgent int,
  ImSignature varchar(200),
  RoleNames varchar(2000),
  LoginCheckType varchar(10),
  FpEnabled int,
  FpGathered int,
  SmsVerify int,
  SmsVCode varchar(50),
  SmsVCodeTime timestamp,
  EmailVerify int,
  EmailVCode varchar(50),
  EmailVCodeTime timestamp,
  WxAccount varchar(100),
  LstLoginTime timestamp,
  OrdNum int,
  WxUserId varchar(30),
  DingUserId varchar(30),
  FsUserId varchar(30),
  OpenId varchar(50),
  UpdTime timestamp,
  FpTemplate1 text,
  FpTemplate2 text,
  SleepMn int,
  LinkId int,
  MailAccount text,
  MailAccountPwd text,
  AccessToken varchar(1024),
  XDomainX text,
  UserToken text,
  ChgPwdAtFstLogin text,
  vDate timestamp,
  vNow timestamp,
  vUserName text,
  vUserLogin text,
  vDispName text,
  vDeptNo text,
  vDept text,
  vDeptFullName text,
  vOrgNo text,
  vOrg text,
  vOrgFullName text,
  SesId text,
  vUserDisp text,
  vUserMobilePhone text,
  vUserPwd text,
  vTimeStamp text,
  StdId text,
  V text,
  RoleId int,
  RoleName text,
  UserDeptIdShouldBe int,
  BuiltInDesc text,
  AccStateDesc text,
  FpEnabledDesc text,
  FpGatheredDesc text,
  UserDesc text,
  NoPassReason text,
  UTypeDesc text,
  LinkIdDesc text,
  Approver text,
  DealTime timestamp,
  NotSynLogin text,
  AgentUserId int,
  RtId text,
  userId1 text,
  agentId int
)
;
create table if not exists ES_UserPwdHis (
  Pwd text,
  PwdType int,
  UserId int,
  CreTime timestamp,
  UpdTime timestamp
)
;
create table if not exists ES_UserRegInfo (
  UserPwd text,
  PwdType int,
  UserId int,
  P2 text,
  IsOuter int,
  RegTime timestamp,
  UserName text,
  UserLogin text,
  DeptName text,
  MobilePhone text,
  Email text,
  Company varchar(256),
  Address varchar(256),
  Zipcode varchar(20),
  Telephone text,
  UserDesc varchar(1000),
  RegState int,
  Approver text,
  DealTime timestamp,
  NoPassReason varchar(1000)
)
;
create table if not exists ES_UserRegInfoHis (
  UserPwd text,
  PwdType int,
  UserId int,
  P2 text,
  IsOuter int,
  RegTime timestamp,
  UserName text,
  UserLogin text,
  DeptName text,
  MobilePhone text,
  Email text,
  Company varchar(256),
  Address varchar(256),
  Zipcode varchar(20),
  Telephone text,
  UserDesc varchar(1000),
  RegState int,
  Approver text,
  DealTime timestamp,
  NoPassReason varchar(1000),
  FirstName varchar(50),
  LastName varchar(50),
  WxAccount varchar(100)
)
;
create table if not exists ES_WebStyle (
  sId int,
  sName varchar(50),
  builtIn int,
  TitBackColor varchar(20),
  TitFontColor varchar(20),
  TitFontName varchar(20),
  TitFontSize int,
  TitBold int,
  TitItalic int,
  TitOverLine int,
  TitUnderLine int,
  TitStrikeout int,
  TitHeight varchar(20),
  TitClrj int,
  ClnBackColor varchar(20),
  ClnFontColor varchar(20),
  ClnFontName varchar(20),
  ClnFontSize int,
  ClnBold int,
  ClnItalic int,
  ClnOverline int,
  ClnUnderline int,
  ClnStrikeout int,
  ClnHeight int,
  ClnClrj int,
  ClnStyleFlag int,
  GridWidthFlag int,
  GridRowNum int,
  Flag int,
  ClnTurnOne varchar(20),
  ClnTurnTwo varchar(20),
  ClnSelect varchar(20),
  ClnOver varchar(20),
  UpdTime timestamp
)
;
create table if not exists ES_WorkFlow (
  PId int,
  PSpec text,
  RtId varchar(20),
  PiId text,
  UserId numeric,
  DeptId numeric,
  OrgId numeric,
  CreByName text,
  RcId text
)
;
create table if not exists ES_WxMp (
  Id bigint,
  Name varchar(50),
  EsAppId bigint,
  MpType bigint,
  WxAccount varchar(256),
  WxAppId varchar(256),
  WxAppSecret varchar(256),
  Token varchar(200),
  EncodingAESKey varchar(500),
  Url varchar(256),
  DefaultReply varchar(256),
  Db text
)
;
create table if not exists ES_FWNotify (
  SendTime timestamp,
  SendResult text,
  SendState int,
  NotifyId int,
  DB varchar(256),
  TodoWis text,
  DoneWis text,
  DeleteWis text
)
;
create table if not exists ES_FWNotify_bak (
  NotifyId int,
  DB varchar(256),
  TodoWis text,
  DoneWis text,
  DeleteWis text,
  SendTime timestamp,
  SendResult text,
  SendState int
)
;
create table if not exists ES_DistServer (
  DistServerId int,
  DistServerName varchar(50),
  DistServerIp varchar(50),
  DistServerPort int,
  WinLogin varchar(50),
  WinPwd varchar(50),
  RootPath varchar(200)
)
;
create table if not exists ES_SubscribeScope (
  SsId int,
  SubServerId int,
  SyncId int,
  RtId varchar(50),
  FilterSpec text,
  FilterDesc varchar(50),
  Direction int
)
;
create table if not exists ES_SyncSubServer (
  SubServerId int,
  SubServerName varchar(50),
  SubServerNo varchar(50),
  DB varchar(50)
)
;
create table if not exists ES_WxApp (
  Id int,
  AppId int,
  Db text,
  CorpId text,
  AgentId int,
  WxAppName text,
  Secret text,
  AdminSecret text,
  Token text,
  EncodingAESKey text,
  CustomMenu int,
  RedirectDomain text,
  Url text,
  ScanLogin int,
  AppType int,
  UpdTime timestamp
)
;
create table if not exists ES_DingApp (
  Id int,
  AppId int,
  Db text,
  CorpId varchar(100),
  AgentId numeric,
  DingAppName varchar(100),
  Secret varchar(100),
  AppKey varchar(100),
  Token varchar(100),
  EncodingAESKey varchar(100),
  Url varchar(100),
  CustomMenu int,
  ScanLogin int
)
;
create table if not exists ES_FsApp (
  Id int,
  AppId int,
  FsAppId varchar(50),
  FsAppName varchar(100),
  FsAppSecret varchar(100),
  Db text,
  Url varchar(100),
  ScanLogin int
)
;
create table if not exists ES_GlobalSafe (
  tmpProtectPwd varchar(500),
  id int,
  LoginSleepMn int,
  DelTmpNeedPwd int,
  DelTmpDataNeedPwd int,
  AllowUnprotect int,
  DelAppNeedPwd int,
  DelPwd varchar(500),
  PwdType int,
  DirectSql int,
  AssRWDeptSet int,
  AssRWRoleSet int,
  AssExcludeAdmin int,
  AssRWScope int, AssDgnScope int, AssDgnDeptSet int, AssDgnRoleSet int, AssRWHasDesignAuth int,
  DesignAllUserIds varchar(4000), DesignAllViewUserIds varchar(4000), DesignAllApiUserIds varchar(4000),
  PwdMinLen int, PwdMaxDay int, PwdCaseMixed int, PwdNumCharMixed int, PwdHasSpecialChar int, PwdCycle int,
  ChgPwdAtFstLogin int, ResetPwdBySMS int, ErrTimesAllowed int, PwdExpNotLogin int, AwakeAutomatically int
)
;
create table if not exists ES_BkPlan (
  TaskId int,
  Path varchar(500),
  DelOld int,
  DelNum int,
  DelUnit int,
  BkNfsFile int,
  FilePath varchar(500),
  LastTime timestamp
)
;
create table if not exists ES_BkPlanApp (
  TaskId int,
  AppId int
)
;
create table if not exists ES_LogBkPlan (
  TaskId int,
  Path varchar(500),
  DelOld int,
  DelNum int,
  DelUnit int,
  ClearLog int,
  LogScope int,
  LastTime timestamp
)
;
create table if not exists ES_LogBkPlanApp (
  TaskId int,
  AppId int
)
;
create table if not exists ES_OAuthToken (
  Id varchar(20),
  AppId int,
  Computer varchar(50),
  Ip varchar(256),
  ClientId varchar(50),
  UserLogin varchar(50),
  UserId int,
  UserName varchar(50),
  AuthToken varchar(50),
  AuthTokenIssueTime timestamp,
  AuthTokenExpireTime timestamp,
  AuthRequestContext varchar(4000)
)
;
-- The keys by which data sync matches the rows it carries (ESSyncSettingRepo.ImportSysTab); added once, also on an upgrade
do $$ begin alter table ES_SysOpInterval add primary key (OpId); exception when invalid_table_definition then null; end $$
;
do $$ begin alter table ES_ImUser add primary key (ImId); exception when invalid_table_definition then null; end $$
;
