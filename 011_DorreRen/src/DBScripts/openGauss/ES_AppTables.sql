-- Tables of an application database (ESModel, ESApp1...). Each statement ends at a line holding only ";" (the installer runs the script batch by batch).
create table if not exists ES_2dBarcode (
  StdId int,
  PartNum int,
  SplitChars varchar(20),
  CodeType int,
  PartsDesc varchar(500),
  LogoFileName varchar(256),
  LogoImgData bytea,
  UpdTime timestamp,
  PureBarcode int,
  TextStyle varchar(500),
  ErrorCorrectionLevel int,
  ProtectiveStrip int,
  WebUrl varchar(500)
)
;
create table if not exists ES_2dBarcodePart (
  StdId int,
  PartId int,
  PartName varchar(50),
  No int,
  BaseType int,
  UpdTime timestamp
)
;
create table if not exists ES_Acl (
  AuthId int,
  ObjId int,
  AuthBy int,
  UserId int,
  RoleId int,
  DeptScope int,
  DeptIds varchar(1000),
  R int,
  Export int,
  ExportList int,
  C int,
  U int,
  D int,
  ReadScope int,
  PartInProc int,
  FillBySub int,
  FillBySuper int,
  SelfUpd int,
  Prt int,
  SaveLocal int,
  FillFlds varchar(4000),
  HiddenFlds varchar(4000),
  ByFlds varchar(200),
  ExpDesc text,
  ExpSpec text,
  ExpDts varchar(1000),
  ExpJoinCond varchar(4000),
  Lock int,
  Unlock int,
  InitData int,
  DeleteDetails int,
  InitPic int,
  CreateWord int,
  CanWatchWfProc int,
  RelaDoc int,
  batchUpd int,
  UpdTime timestamp,
  RoleName text,
  UserName text,
  AccState int,
  RtId text,
  CU int,
  W int,
  Oper int,
  Dgn int,
  StdId text,
  ObjName text,
  ObjType int,
  CmdId int,
  CmdName text,
  MobilePhone text,
  TName text
)
;
create table if not exists ES_AclDept (
  AuthId int,
  DeptId int,
  ObjId int,
  UpdTime timestamp,
  DeptName text
)
;
create table if not exists ES_AfPlan (
  TaskId int,
  UserId int,
  RtIds varchar(200),
  RtNames varchar(500),
  CreatorId int,
  Type int,
  ValidNotNull int,
  UserIds varchar(500),
  FillType int,
  TempSave int
)
;
create table if not exists ES_AgentSet (
  UserId int,
  RevokeStyle int,
  BeginTime timestamp,
  DueTime timestamp,
  CreateTime timestamp,
  RevokeTime timestamp,
  State int
)
;
create table if not exists ES_AgentUser (
  AgentUserId int,
  UserId int,
  TmpScope int,
  TmpIds varchar(2000)
)
;
create table if not exists ES_AttchFld (
  Id int,
  RtId varchar(50),
  RttId int,
  Dt varchar(500),
  JoinCond varchar(2000),
  Name varchar(100),
  AttchType int,
  AttchExpr varchar(2000),
  AttchExprSpec varchar(4000),
  No int,
  DataFormat varchar(4000),
  BindRtfId int,
  BaseType int,
  SpecialBaseType int,
  LinkId int,
  LinkType int,
  LinkOpSpec text,
  DataEncrypt int,
  DataDecrypt int,
  IsFindFld int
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
create table if not exists ES_Banner (
  BannerId int,
  BannerName varchar(50),
  BannerNo varchar(50),
  MapId int,
  StartPoint int,
  BuiltIn int,
  BuiltInId int,
  OrdNo int,
  ShowLeftTree int,
  AutoExpand int,
  HideFolder int,
  IsDynamic int,
  StdId int,
  Layout int,
  UpdTime timestamp,
  ObjId int,
  UserId int
)
;
create table if not exists ES_BannerItem (
  BannerId int,
  No int,
  ObjId int,
  ObjName varchar(50),
  IsStart int,
  FilterFldId int,
  FilterFldName varchar(50),
  ClassId int,
  ClassName varchar(50),
  FullName varchar(1500),
  UpdTime timestamp,
  rtId text
)
;
create table if not exists ES_BIAnalyseDrill (
  DrillId int,
  CId int,
  Name varchar(500),
  Type int,
  Level1TableFldId int,
  Level2TableFldId int,
  Level3TableFldId int,
  Level4TableFldId int,
  CodeTableFldId int,
  CodeRange varchar(50),
  CodeShowTableFldId int,
  KeyTableFldId int,
  KeyParentTableFldId int,
  KeyShowTableFldId int,
  Auto int,
  StdId int,
  StdName text,
  StdType int
)
;
create table if not exists ES_BIAnalyseFilter (
  CId int,
  FilterCond varchar(4000),
  RuleSpec varchar(4000)
)
;
create table if not exists ES_BIAnalyseFld (
  AFId int,
  DrillId int,
  TableFldId int,
  CId int,
  OrderType int,
  Rename varchar(200),
  DateGroupType int,
  SumMode int,
  FastCalMode int,
  Axis int,
  FormatType int,
  FormatNum int,
  FormatUnit varchar(100),
  FormatPrefix varchar(100),
  FormatSuffix varchar(100),
  ThousandSymbol int,
  OrderNum int,
  Status int,
  Styles varchar(1500)
)
;
create table if not exists ES_BIComponent (
  CId int,
  TableId int,
  ObjId int,
  Title varchar(200),
  TitleHtml varchar(3000),
  ShowTitle int,
  ParentCId int,
  BGColor varchar(500),
  HintStyle varchar(50),
  Interval int,
  SQLTxt text,
  Type int,
  StaticType int,
  StaticTxt varchar(2000),
  StaticPic varchar(500),
  StaticPicJump varchar(500),
  StaticPageURL varchar(500),
  StaticButtonType int,
  StaticButtonPic varchar(500),
  StaticButtonTheme int,
  StaticButtonClick int,
  StaticButtonJumpUrl varchar(500),
  StaticButtonJumpWin int,
  StaticButtonJumpParam int,
  FilterType int,
  FilterTableId int,
  FilterTableFldIds varchar(200),
  FilterOrderByFlds varchar(500),
  FillterMultiSelect int,
  FilterCond varchar(4000),
  ChartType int,
  ChartStyle int,
  ChartColor varchar(4000),
  ChartSize varchar(50),
  ChartFontColor varchar(50),
  Margin varchar(1000),
  DTFullData int,
  Styles varchar(1500),
  DefaultVal varchar(4000),
  XIntervalX text,
  StaticImg text,
  DesTableId text,
  NodeTableId text
)
;
create table if not exists ES_BIComponentJump (
  CId int,
  FilterCId int,
  DesCId int,
  DesBoardId int
)
;
create table if not exists ES_BIDashBoard (
  ObjId int,
  BoardName varchar(500),
  ClassId int,
  Status int,
  SharePublish int,
  SharePublishUrl varchar(1000),
  OnlinePublish int,
  OnlineRefreshSpan int,
  ReportPublish int,
  CreateUser varchar(50),
  CreateTime timestamp,
  CreateUserId int,
  ThemeId int
)
;
create table if not exists es_bigeo (
  GeoId text
)
;
create table if not exists ES_BILinkage (
  CId int,
  DesCId int,
  Auto int
)
;
create table if not exists ES_BILinkAgeManual (
  ManualId int,
  ManualName varchar(500),
  ActionType int,
  ActionAFId int,
  DesCId int,
  DesChildCId int,
  CId int
)
;
create table if not exists ES_BILinkAgeManualFld (
  ManualId int,
  TableFldId int,
  DesTableFldId int
)
;
create table if not exists ES_BITable (
  TableId int,
  TableName varchar(200),
  ClassId int,
  BuiltIn int,
  DtId int,
  ObjId int,
  GenDataView int,
  DataView text,
  FilterCond varchar(4000),
  RuleSpec varchar(4000),
  DBType int,
  CreateTime timestamp,
  CreateUserId int,
  CreateUser varchar(50),
  FullName text,
  OrderNum text
)
;
create table if not exists ES_BITableField (
  TableFldId int,
  TableId int,
  FldId int,
  Rename varchar(200),
  CalFormula varchar(2000),
  SumMode int,
  OrderNum int,
  GeoType int,
  SrcTableFldId int,
  SrcReNodeId int,
  DtName varchar(200),
  FldName varchar(100),
  OrderType text
)
;
create table if not exists ES_BITableGeoMatch (
  TableFldId int,
  UserGeoName varchar(200),
  GeoId int
)
;
create table if not exists ES_BITableLogic (
  LogicId int,
  TableId int,
  SrcTableId int,
  DesTableId int
)
;
create table if not exists ES_BITableLogicFld (
  LogicId int,
  SrcTableFldId int,
  DesTableFldId int
)
;
create table if not exists ES_BITableReFld (
  ReId int,
  LTableFldId int,
  RTableFldId int
)
;
create table if not exists ES_BITableReGroup (
  GroupId int,
  TableId int,
  FilterCond varchar(4000),
  RuleSpec varchar(4000),
  Margin varchar(1000)
)
;
create table if not exists ES_BITableRelation (
  ReId int,
  TableId int,
  LGroupId int,
  LNodeId int,
  ReType int,
  RGroupId int,
  RNodeId int
)
;
create table if not exists ES_BITableReNode (
  NodeId int,
  GroupId int,
  TableId int,
  NodeTableId int,
  Margin varchar(1000)
)
;
create table if not exists ES_BITheme (
  ThemeId int,
  BuiltIn int,
  ThemeName varchar(100),
  PreviewPic varchar(500),
  TopStyle varchar(500),
  LeftNavStyle varchar(500),
  PanelStyle varchar(500),
  WorkZoneStyle varchar(500),
  BGPic varchar(500),
  ComponentTitleStyle varchar(500),
  ComponentContentStyle varchar(500),
  ComponentBGPic varchar(500),
  IsDefault int,
  Styles varchar(1500),
  PreviewPicImg text,
  BGPicImg text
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
create table if not exists ES_BO (
  ObjId int,
  ObjName varchar(50),
  ObjType int,
  ClassId int,
  OpType int,
  ObjNo varchar(50),
  QryOnly int,
  CreUId int,
  CreUName varchar(50),
  CreTime timestamp,
  UpdUId int,
  UpdUName varchar(50),
  UpdTime timestamp,
  BoOrdNum int,
  LogoImgData bytea,
  ClassName text,
  FullName text,
  Level int,
  OrdNum int,
  OrdPath text,
  Path text,
  RtId text,
  IfCheckOut int,
  TmpOrdNum int,
  CheckoutByName text
)
;
create table if not exists ES_CaseFormat (
  RcId varchar(20),
  RtfId int,
  R int,
  C int,
  Sh int,
  Data text,
  UpdTime timestamp
)
;
create table if not exists ES_CaseLink (
  LinkNo varchar(20),
  RcId varchar(50),
  Data bytea,
  FileType varchar(20),
  RtfId int,
  Sh int,
  R int,
  C int,
  IsNew int,
  Display varchar(256),
  FileName varchar(256),
  SaveInto int,
  NfsFolderId int,
  NfsFolder varchar(256),
  RelaFolder varchar(100),
  PhyFileName varchar(256),
  Img text,
  Rng varchar(20),
  Style int,
  HeadMark int,
  FolderPath varchar(420),
  Ip varchar(100),
  Port int,
  WinUser varchar(50),
  WinUserPwd varchar(50),
  No varchar(20)
)
;
create table if not exists ES_CasePic (
  PicNo varchar(50),
  RcId varchar(50),
  Img bytea,
  FileType varchar(20),
  RtfId int,
  Sh int,
  R int,
  C int,
  IsNew int,
  Rng varchar(20),
  Style int,
  HeadMark int,
  SaveInto int,
  NfsFolderId int,
  NfsFolder varchar(256),
  RelaFolder varchar(100),
  PhyFilename varchar(256),
  HaveThumbnail int,
  ThumbnailName varchar(100),
  Thumbnail bytea,
  FolderPath varchar(420),
  Ip varchar(100),
  Port int,
  WinUser varchar(50),
  WinUserPwd varchar(50),
  No varchar(50),
  UseFor int
)
;
create table if not exists ES_CasePrtLog (
  RcId varchar(20),
  PrtTime timestamp,
  PrtUId int,
  Computer varchar(50),
  Ip varchar(50),
  TId int,
  WiId varchar(20),
  TName text,
  PrtId int,
  UserName text,
  Client text
)
;
create table if not exists es_casex (
  RcId text,
  XNo text,
  FileType text,
  RtfId int,
  Sh int,
  R int,
  C int,
  IsNew text,
  Rng text,
  SaveInto int,
  NFSFolderId int,
  NFSFolder text,
  RelaFolder text,
  PhyFileName text,
  X text
)
;
create table if not exists ES_CAXWriter (
  RuleId varchar(20),
  CaxDocType text,
  TargetDt varchar(50),
  TargetDtName varchar(50),
  CaxOpType text,
  SDTs varchar(500),
  JoinCond varchar(1000),
  InputVars varchar(500),
  IsDistinct text,
  TopN text,
  CaxDts varchar(500),
  CaxDtNames varchar(500),
  ClassId text,
  Path text
)
;
create table if not exists ES_CaxWriterClass (
  ClassId int,
  ClassName text,
  ClassFullName text,
  SuperId int,
  OrdNum int,
  Path text,
  ClassType int,
  SuperFullName text,
  Level int
)
;
create table if not exists ES_CAXWriterFld (
  RuleId varchar(20),
  FldId varchar(256),
  FldType text,
  Expr varchar(2000),
  Op text,
  FldName varchar(256)
)
;
create table if not exists ES_CustomOrd (
  UserId int,
  RtId varchar(20),
  RcId varchar(20),
  Ord int
)
;
create table if not exists ES_DataDomain (
  DomainName varchar(100),
  DomainId int,
  BaseType int,
  InnerType varchar(20),
  L int,
  D int,
  Remark varchar(500),
  MatchPattern varchar(500),
  PreDefined int,
  CreUId int,
  CreUName varchar(50),
  CreateTime timestamp,
  UpdUId int,
  UpdUName varchar(50),
  UpdTime timestamp,
  OtherCanUpd int,
  IsIdentity int,
  IsUrl int,
  FileSizeLimit varchar(20),
  FileExt varchar(256),
  Is2dBarcode int,
  IsSignature int,
  IsOCR int,
  TimeFmt int,
  LocType int,
  IsMulti int,
  IgnoreChar varchar(200),
  AutoCompress int,
  BeenUsed int
)
;
create table if not exists ES_DataField (
  FldId int,
  DataType varchar(100),
  DtId int,
  FldName varchar(100),
  FldNo int,
  BaseType int,
  InnerType varchar(20),
  RealName varchar(200),
  L int,
  UpdTime timestamp,
  IsIdentity int,
  "notnull" int,
  IfPk int,
  IdxId int,
  PicType varchar(8),
  Expr varchar(4000),
  DtName text,
  D int,
  TabRealName text,
  IsVirtual int,
  DataEncrypt int,
  DataDecrypt int,
  DataFormat varchar(4000),
  FldFullName text,
  FldRealName text,
  IsPk int,
  State int,
  IsView int,
  BuiltIn int,
  DsId int,
  ObjId int,
  RefType int,
  RefId int,
  RefName int,
  RtId text,
  RtName text,
  IfCanMap int,
  IsWebApi int
)
;
create table if not exists ES_DataRef (
  ObjType int,
  ObjId int,
  RefType int,
  RefId varchar(20),
  MainRefId varchar(20),
  UpdTime timestamp,
  RtName text,
  CreUId int
)
;
create table if not exists ES_DataSource (
  DsId int,
  DsName varchar(50),
  DsType int,
  DbmsType int,
  DataSrc varchar(256),
  Port int,
  UId varchar(256),
  Pwd varchar(256),
  Db varchar(256),
  LnkServerName varchar(50),
  SubType int,
  SupportTrans int,
  CreTime timestamp,
  State int,
  JoinType int,
  UpdTime timestamp,
  Provider varchar(50),
  NumReg int
)
;
create table if not exists ES_DataTable (
  DtId int,
  DtName varchar(200),
  State int,
  RealName varchar(256),
  UpdTime timestamp,
  DsId int,
  CreDate timestamp,
  Schem varchar(256),
  Catalog varchar(500),
  RefName varchar(2500),
  IsView int,
  IfReadOnly int,
  IfCanMap int,
  BuiltIn int,
  CreUId int,
  CreUName varchar(50),
  UpdUId int,
  UpdUName varchar(50),
  FDsId int,
  FDsName text,
  DbmsType int,
  SupportTrans int,
  Path text,
  DataSrc text,
  IsWebApi int,
  WebApiClassPath text,
  RefNameBak varchar(2500),
  RtId text,
  DtId1 int,
  DtName1 text,
  State1 int,
  DtId2 int,
  DtName2 text,
  State2 int,
  MapByRtNames text,
  RowCount int,
  TotalKB numeric,
  TotalMB numeric,
  UsedKB numeric,
  UsedMB numeric,
  UnusedKB numeric,
  UnusedMB numeric
)
;
create table if not exists ES_DelStep (
  TaskId int,
  StepNo int,
  RtId varchar(20),
  HasCond int,
  CondExp varchar(1500),
  CondSpec varchar(1500)
)
;
create table if not exists ES_Dept (
  DeptId int,
  DeptNo varchar(200),
  DeptName varchar(50),
  SuperId int,
  SuperNo varchar(20),
  Path text,
  DispName varchar(200),
  FullName varchar(500),
  IsOrg int,
  IsOuter int,
  OrdNum int,
  SuperFullName varchar(500),
  Level int,
  UpdTime timestamp,
  LinkId int,
  DeptFullName text,
  OrgNo text,
  OrgFullName text,
  OrgId int,
  OrgName text,
  OrgPath text
)
;
create table if not exists ES_DeptAddProp (
  DeptId int,
  UpdTime timestamp
)
;
create table if not exists ES_DeptAddPropSetting (
  FldId int,
  DefaultVal varchar(200),
  StdId int,
  StdName varchar(100),
  UpdTime timestamp
)
;
create table if not exists ES_DeptAdmin (
  DeptId int,
  UserId int,
  UpdTime timestamp
)
;
create table if not exists ES_DeptApp (
  DeptId int,
  AppId int
)
;
create table if not exists ES_DesignAcl (
  UserId int,
  ObjId int,
  Dgn int,
  Qry int,
  Rewrite int,
  Map int,
  UserName text,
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
create table if not exists ES_DMAUTH (
  AUTH_ID int,
  FOLDER_ID int,
  USER_OR_ROLE int,
  USER_ID int,
  ROLE_ID int,
  DEPT_SCOPE int,
  DEPT_IDS varchar(500),
  R int,
  C int,
  U int,
  D int,
  SaveAs int,
  OnlineR int,
  ROLE_NAME text,
  USER_NAME text
)
;
create table if not exists ES_DMBASELINE (
  BASELINE_ID int,
  REPOSITORY_ID int,
  BASELINE_NAME varchar(50),
  CREATE_TIME timestamp,
  DESCRIPTION varchar(500)
)
;
create table if not exists ES_DMBASELINE_DOCS (
  BASELINE_ID int,
  DOC_ID int,
  REVISION int
)
;
create table if not exists ES_DMBASELINE_DOC_DEPEND (
  BASELINE_ID int,
  DOC_ID int,
  DEPENDON_DOC_ID int,
  DEPENDON_REVISION int
)
;
create table if not exists ES_DMBASELINE_DOC_LINK (
  BASELINE_ID int,
  DOC_ID int,
  LINKTO_DOC_ID int,
  LINKTO_REVISION int
)
;
create table if not exists ES_DMBASELINE_FOLDER (
  BASELINE_ID int,
  FOLDER_ID int,
  FOLDER_NAME varchar(256),
  PARENT_FOLDER_ID int,
  PATH_ID varchar(500),
  PATH_NAME varchar(1000),
  FOLDER_LEVEL int
)
;
create table if not exists ES_DMCOL_SETTING (
  COL_KEY varchar(50),
  USER_ID int,
  ORDER_NO int,
  SHOW_COL int,
  Sorting int
)
;
create table if not exists ES_DMDOC (
  DOC_ID int,
  REVISION int,
  REPOSITORY_ID int,
  FOLDER_ID int,
  DOC_NAME varchar(256),
  FILENAME_USER varchar(256),
  PHYURL varchar(256),
  VERSION varchar(20),
  CAXDOCTYPE int,
  OPERATOR_ID int,
  OPERATOR_NAME varchar(50),
  OPERATE_TIME timestamp,
  SIZE_G int,
  SIZE_M int,
  SIZE_B int,
  CRC varchar(256),
  STATE int,
  EXT varchar(50),
  CHECKOUT_BY_ID int,
  CHECKOUT_BY_NAME varchar(50),
  CHECKOUT_TIME timestamp,
  CREATOR_ID int,
  CREATOR_NAME varchar(50),
  CREATE_TIME timestamp,
  CHECKOUT_COMPUTER_NAME varchar(50),
  CHECKOUT_COMPUTER_IP varchar(1000),
  CHECKOUT_KK varchar(50),
  PATH_ID text,
  PATH_NAME text,
  FOLDER_NAME text,
  REPOSITORY_NAME text,
  FILE_ID int,
  REPOSITORY_PHYPATH text,
  SERVER text,
  PORT int,
  RC_ID text,
  LINKTO_DOC_ID int,
  PATH_ID1 text,
  WinUser text,
  WinUserPWd text
)
;
create table if not exists ES_DMDOC_HISTORY (
  REPOSITORY_PHYPATH varchar(256),
  REPOSITORY_ID int,
  FILE_ID int,
  DOC_ID int,
  REVISION int,
  FOLDER_ID int,
  DOC_NAME varchar(256),
  FILENAME_USER varchar(256),
  PHYURL varchar(500),
  VERSION varchar(50),
  CAXDOCTYPE int,
  COMMITBY_ID int,
  COMMITBY_NAME varchar(50),
  COMMIT_TIME timestamp,
  SIZE_G int,
  SIZE_M int,
  SIZE_B int,
  CRC varchar(256),
  PATH_NAME varchar(1000),
  REPOSITORY_NAME varchar(256),
  SERVER varchar(50),
  PORT int,
  WinUser varchar(50),
  WinUserPwd varchar(50)
)
;
create table if not exists ES_DMDOC_LINK (
  DOC_ID int,
  LINKTO_DOC_ID int,
  DEPENDON int
)
;
create table if not exists ES_DMDOC_LOCAL (
  DOC_ID int,
  LOCAL_PATH text,
  CRC text,
  CHECKOUT_KK text,
  REVISION int,
  USER_ID int,
  DOWNLOAD_TIME timestamp
)
;
create table if not exists ES_DMDOC_RC (
  RC_ID varchar(20),
  DOC_ID int,
  CAXFORM int,
  REVISION int,
  RT_ID varchar(20),
  DOC_NAME text,
  FILENAME_USER text,
  CAXDOCTYPE int,
  STATE int,
  CHECKOUT_BY_ID int,
  OPERATE_TIME timestamp,
  RcDesc text,
  FillDate timestamp,
  PATH_NAME text,
  RtId text,
  RtName text
)
;
create table if not exists ES_DMFOLDER (
  FOLDER_ID int,
  FOLDER_NAME varchar(256),
  PARENT_FOLDER_ID int,
  PATH_ID varchar(500),
  PATH_NAME varchar(1000),
  FOLDER_LEVEL int,
  INHERIT_SUPER int,
  PARENT_FOLDER_NAME text,
  PARENT_PATH_ID text,
  PARENT_PATH_NAME text,
  REPOSITORY_ID int,
  REPOSITORY_NAME text,
  r int,
  c int,
  u int,
  d text,
  m text,
  SaveAs text,
  OnlineR text,
  USER_ID int,
  X text
)
;
create table if not exists ES_DMLOG (
  LOG_ID varchar(20),
  SES_ID varchar(20),
  LOG_DESC varchar(500),
  USER_ID int,
  USER_NAME varchar(50),
  USER_LOGIN varchar(50),
  OP_TIME timestamp,
  COMPUTER varchar(50),
  IP varchar(100),
  APP_NO int,
  FUNC_NAME varchar(50)
)
;
create table if not exists ES_DMLOG_DETAIL (
  LOG_ID varchar(20),
  LOG_NO int,
  OBJECT_ID int,
  OBJECT_TYPE int,
  OP_TYPE int,
  OP_SPEC varchar(256),
  REPOSITORY_ID int,
  PATH_ID varchar(500),
  CONTENT varchar(3000),
  DOC_REVISION int
)
;
create table if not exists ES_DMMANAGE (
  REPOSITORY_ID int,
  USER_ID int,
  USER_NAME text,
  AUTH_ID int,
  FOLDER_ID int,
  USER_OR_ROLE int,
  ROLE_ID int,
  DEPT_SCOPE int,
  DEPT_IDS varchar(500),
  R int,
  C int,
  U int,
  D int,
  SaveAs int,
  OnlineR int,
  ROLE_NAME text
)
;
create table if not exists ES_DMOnline (
  PlatformId int,
  Url varchar(256),
  AppKey varchar(256),
  AppSecret varchar(256),
  Account varchar(256),
  AccessToken varchar(256),
  TokenExpDate timestamp,
  Enable int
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
create table if not exists ES_DomainMatch (
  DomainName varchar(100),
  Pattern varchar(20),
  UpdTime timestamp
)
;
create table if not exists ES_DtDesignAcl (
  UserId int,
  DtId int,
  Qry int,
  ReWrite int,
  Map int,
  UpdTime timestamp,
  dgn int,
  analysis text,
  TableId text
)
;
create table if not exists ES_FillStd (
  StdId int,
  StdName varchar(100),
  StdType int,
  CreUId int,
  CreUName varchar(50),
  CreTime timestamp,
  UpdUId int,
  UpdUName varchar(50),
  UpdTime timestamp,
  OtherCanUpd int,
  ClassId int,
  Path text,
  ClassFullName text,
  Pattern text,
  Sample text,
  ReUse int,
  GenAtSave int,
  OcrName text,
  OcrType int,
  BuiltIn int,
  BuiltInId int,
  DsType int,
  DtId int,
  Filter varchar(1500),
  Expr text,
  UseIsNull int,
  DtName text,
  VFldId int,
  VFldName text,
  OrdFldId int,
  OrdFldName text,
  OrdType int,
  Alias varchar(200),
  GrpExpr text,
  PartNum int,
  SplitChars text,
  CodeType int,
  PartsDesc text,
  LogoFileName text,
  LogoImgData bytea,
  PureBarcode int,
  TextStyle text,
  ErrorCorrectionLevel int,
  ProtectiveStrip int,
  WebUrl text,
  ClassName text,
  Level int,
  OrdNum int,
  OrdPath text,
  HasGrp int,
  IsDistinct int,
  ShowByFilter int,
  NoPage int,
  RepeatSel int,
  PageSize int,
  QryType int,
  ThumbShowInGrid int,
  MouseEnterShowPic int,
  ControlType bigint,
  MaxOfRow bigint,
  SplitChar text,
  SortFlds varchar(4000),
  Style int,
  KeyLen text,
  LeafOnly int,
  MultiSelect int,
  OrdBy int,
  Ord int,
  refType int,
  objType int,
  RtName text,
  ObjName text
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
create table if not exists ES_GrpRole (
  GId int,
  RoleId int,
  UpdTime timestamp
)
;
create table if not exists es_handoverjob (
  hId text,
  fromUserId text,
  fromUserName text,
  toUserId text,
  toUserName text,
  rtId text,
  hTime timestamp
)
;
create table if not exists es_handoverrc (
  hid text,
  rcId text
)
;
create table if not exists es_handoverwi (
  HId text,
  wiId text,
  creBy int,
  comBy int,
  todo text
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
create table if not exists ES_IdDel (
  StdId int,
  TheId varchar(200),
  Prefix varchar(200),
  Prefix_1 varchar(200),
  Ymd timestamp,
  Yy int,
  Mm int,
  Dd int,
  RcId varchar(20) default ''
)
;
-- RcId: '' for a free number, as ESStdAutoIdRepo's readers (GetFreeIds, _SelectFreeIds) ask, which its writers leave out; on a
-- database made before too, with its free numbers.
alter table ES_IdDel alter column RcId set default ''
;
update ES_IdDel set RcId = '' where RcId is null
;
create table if not exists ES_IdPart (
  PartId int,
  StdId int,
  No int,
  PartType int,
  SysVar int,
  YmdStyle int,
  FixText varchar(20),
  NumLen int,
  UpdTime timestamp
)
;
create table if not exists ES_IdRec (
  StdId int,
  Prefix varchar(200),
  MaxNum int,
  GenDate timestamp
)
;
create table if not exists ES_IdRule (
  StdId int,
  Pattern varchar(200),
  Sample varchar(200),
  ReUse int,
  GenAtSave int,
  UpdTime timestamp
)
;
create table if not exists ES_IdUsed (
  TheId varchar(200),
  StdId int,
  SesId varchar(20),
  RcId varchar(20),
  WiId varchar(20),
  State int,
  Prefix varchar(200),
  Prefix_1 varchar(200),
  Ymd timestamp,
  Yy int,
  Mm int,
  Dd int
)
;
create table if not exists ES_IdxFld (
  IdxId int,
  FldId int,
  OrderBy int,
  FldNo int,
  UpdTime timestamp
)
;
create table if not exists ES_IdxTable (
  IdxId int,
  DtId int,
  IdxName varchar(50),
  IsClustered int,
  IsUnique int,
  IsIndex int,
  UpdTime timestamp
)
;
create table if not exists ES_ImContactGrp (
  UserId int,
  grpName text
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
create table if not exists ES_ImUserContact (
  UserId int,
  contactId int,
  alias text,
  grpName text
)
;
create table if not exists ES_InitDataTask (
  TaskId int,
  RtId varchar(20),
  XmlData text
)
;
create table if not exists ES_Job (
  DeptId int,
  RoleId int,
  DeptName text,
  Path text,
  DeptScope int
)
;
create table if not exists ES_Location (
  ExcelServerRCID varchar(20),
  RtfId int,
  ExcelServerRN int,
  Address varchar(100),
  RealLat numeric,
  RealLon numeric,
  Latitude numeric,
  Longitude numeric,
  Name varchar(100)
)
;
create table if not exists ES_Log (
  LogId text,
  LogType int,
  OpTime timestamp default now(),
  SesId text,
  UserId int,
  UserLogin varchar(50),
  UserName varchar(300),
  Computer varchar(50),
  AppName text,
  Ip varchar(2000),
  FuncName text,
  OpDesc varchar(500),
  RtId text,
  RtName text,
  RcId text,
  WiId text,
  AppNo int,
  LoginType int,
  LoginTypeDesc text,
  AgentId int,
  AgentLogin varchar(50),
  AgentName varchar(300),
  SqlStmt text,
  Yy int,
  Mm int,
  Dd int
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
create table if not exists ES_LoginLog (
  LogId text,
  OpTime timestamp,
  UserId int,
  UserLogin varchar(50),
  Computer varchar(50),
  Ip varchar(100),
  LoginType int,
  LoginTypeDesc text,
  State int,
  StateDesc text,
  ErrMsg varchar(500),
  DeptId int,
  UserName varchar(500)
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
create table if not exists ES_MapLine (
  mapId int,
  lineKey varchar(50),
  startNodeId int,
  endNodeId int,
  style int,
  startNodeKey varchar(50),
  endNodeKey varchar(50),
  UpdTime timestamp
)
;
create table if not exists ES_MapNode (
  nodeId int,
  nodeName varchar(4000),
  mapId int,
  objId int,
  pic bytea,
  op int,
  bannerObjId int,
  runProg varchar(500),
  toUrl varchar(500),
  graNodeKey varchar(50),
  objName varchar(50),
  BannerObjName varchar(50),
  UpdTime timestamp,
  Params varchar(500)
)
;
create table if not exists ES_MbChart (
  ChartId int,
  PageId int,
  RangeId int,
  TabId int,
  ShowTitle int,
  Exchange int,
  Title text,
  Type text,
  Style text,
  Ind int,
  UpdTime timestamp
)
;
create table if not exists ES_MbChartItem (
  ItemId int,
  ChartId int,
  Title text,
  RtfId int,
  Type text,
  UpdTime timestamp
)
;
create table if not exists ES_MbFunc (
  FuncId int,
  LinkType int,
  LinkId varchar(20),
  FuncName varchar(50),
  ListId int,
  UpdTime timestamp,
  Enable int,
  FuncNo text,
  OpType numeric,
  Version numeric,
  LinkName text,
  ClassId numeric,
  ClassName text,
  Path text,
  MpId numeric,
  Icon bytea,
  DirectFill numeric,
  DirectFillName text,
  IsOuterLink numeric,
  LinkUserId numeric,
  LinkUserName text,
  Visitor numeric,
  WaterMarkingUseType numeric,
  WaterMarkingUseRange text,
  IconProp text,
  QryOnly numeric,
  PrtCfg text,
  ApplyConditionFormat numeric,
  OrdNum text,
  UserId text,
  ObjType text,
  ObjId text,
  ObjName text,
  RtId text,
  QryId text,
  W text
)
;
create table if not exists ES_MbInventoryItem (
  ItemId int,
  ListId int,
  FldId int,
  OrdNum int,
  FldName text,
  TabId int,
  SysVar text,
  UseType int
)
;
create table if not exists ES_MbInventoryItemAdv (
  ItemId int,
  ListId int,
  FldId int,
  OrdNum int,
  FldName text,
  TabId int,
  Title text,
  FontSize int,
  ColSpan int,
  HideLabel int,
  Align text,
  ShowType int,
  SysVar text,
  Style text
)
;
create table if not exists ES_MbInventoryList (
  ListId int,
  ShowType int,
  TitleFldId int,
  IconFldId int,
  LocFldId int,
  FldTitlePos int,
  ColNumEachRow int,
  MultiFldArrange int,
  ContainTitle int,
  SysVar text
)
;
create table if not exists ES_MbKpi (
  KPId int,
  RtId text,
  Title text,
  ChartType text,
  DataScope text,
  FilterDesc text,
  FilterSpec text,
  RtName text,
  IconProp text,
  Spec text,
  Dts text,
  JoinCond text
)
;
create table if not exists ES_MbKpiItem (
  ItemId int,
  KPId int,
  FldId int,
  ItemType int,
  StaticType int,
  GrpType int,
  OrdNum int,
  FullName text,
  OrdType int,
  BaseType int,
  DtId int
)
;
create table if not exists ES_MbList (
  ListId int,
  ApplyTo int,
  ListItemMaxHeight int,
  ShowType int,
  State int,
  UpdTime timestamp
)
;
create table if not exists ES_MbListItem (
  ListItemId int,
  ListId int,
  UpdTime timestamp,
  FldIndex int,
  Mode int,
  TabId int,
  FldId int,
  SysVar text,
  ConstContent text,
  PreviewContent text,
  CustomContent text,
  CustomContentInnerSpec text,
  X int,
  Y int,
  W int,
  H int,
  Color text,
  FontSize int,
  ShowTitle int,
  Title text,
  ItemType int,
  Img bytea,
  GridTitleBold int,
  GridTitleColor text,
  GridTitleBgColor text,
  GridContentColor text,
  GridContentBgColor text,
  GridColsW text,
  AutoHeight int
)
;
create table if not exists ES_MbListItemGrid (
  ListItemId int,
  FldIndex int,
  TabId int,
  FldId int,
  FldName text,
  UpdTime timestamp
)
;
create table if not exists ES_MbMenu (
  MenuId numeric,
  MenuName text,
  Icon text,
  Valid numeric,
  OrdNum numeric,
  BuiltIn numeric,
  MenuType numeric,
  Url text,
  ResId numeric,
  UseAuth numeric,
  Visitor numeric,
  ObjId int,
  RtId text,
  ItmType text,
  UserId int,
  ObjType int,
  C int,
  Name text,
  Menu text,
  MenuPath text,
  Level int,
  OrdPath text,
  RtNo text,
  Id text,
  HasGrp int,
  R int,
  TmpOrdNum int,
  BoOrdNum int
)
;
create table if not exists ES_MbMenuRange (
  MRId numeric,
  MenuId numeric,
  RangeType numeric,
  OrdNum numeric,
  Title text,
  Prop text
)
;
create table if not exists ES_MbMenuRangeFuncItem (
  ItemId numeric,
  MRId numeric,
  RtId text,
  Name text,
  Act numeric,
  Link text,
  Style text,
  IconProp text,
  RangeTitle text,
  OrdNum numeric,
  Icon bytea
)
;
create table if not exists ES_MbMenuRangeKPI (
  MRId int,
  KPId int
)
;
create table if not exists ES_MbMenuRangeList (
  MRId int,
  FuncId int,
  RecNum int,
  Title text,
  LinkId text,
  ShowType int,
  LinkName text
)
;
create table if not exists ES_MbMenuRangePic (
  MRId int,
  SubTitle text,
  Height int,
  BgColor text,
  FontColor text,
  BgImage bytea,
  Autoplay int
)
;
create table if not exists ES_MbPage (
  PageId int,
  ScenarioId int,
  PageTitile varchar(50),
  UpdTime timestamp,
  PageTitle text,
  PageOrder int
)
;
create table if not exists ES_MbQry (
  QryId int
)
;
create table if not exists ES_MbRange (
  RangeId int,
  PageId int,
  RangeTitle varchar(50),
  UpdTime timestamp,
  RangeShowTitle int,
  TabId int,
  ShowType int,
  ListId int,
  RangeOrder int,
  AutoExpend int,
  TitleStyle text,
  ScenarioId int,
  RecLayout int,
  HideLabel int,
  ColNumEachNum int,
  FldTitlePos int,
  FstRowLabel int,
  DftState int,
  LeftFixColNum int,
  ListTitleFldId int,
  FldsInList text,
  FldsInGrid text,
  FontSize int,
  CrossMark int,
  Style text,
  MultiFldArrange int,
  ContainTitle int
)
;
create table if not exists ES_MbRangeItem (
  ItemId int,
  RangeId int,
  RtfId int,
  Title varchar(20),
  UpdTime timestamp,
  Expand int,
  FldOrder int,
  RttId int,
  ListId int,
  Style text,
  TitleStyle text,
  Attrs text,
  OnlyCamera int,
  BaseType int,
  Hidden int,
  ColSpan int,
  InputStyle text,
  DynamicLayout text,
  HideLabel int,
  FontSize int,
  HeadMark int,
  "notnull" int,
  StdId int,
  StdType int,
  FldName text,
  ShowType int,
  DataType text,
  ChartId int,
  SwitchOpt text,
  TAOpt text,
  StyleFactor text,
  Phone int
)
;
-- Phone: the telephone switch MbFuncInfoRepository.GetTelRtfIds reads, on a database made before too.
alter table ES_MbRangeItem add column if not exists Phone int
;
create table if not exists ES_MbRtfs (
  RttId int,
  RtfId int,
  Title text,
  SortNo int,
  IfHasExcelFunc int,
  R int,
  W int,
  UpdTime timestamp
)
;
create table if not exists ES_MbRtts (
  RttId int,
  RtId text,
  Title text,
  ShowStyle int,
  IndexSpec text,
  IndexDesc text,
  SortNo int,
  R int,
  W int,
  UpdTime timestamp
)
;
create table if not exists ES_MbScenario (
  ScenarioId int,
  FuncId int,
  ScenarioType int,
  ShowType int,
  TId int,
  TName text,
  State int,
  FuncName text,
  LinkId text,
  LinkType int,
  Layout int,
  UpdTime timestamp,
  ActionBar text,
  RttId int,
  DtName text,
  Style int,
  FldName text,
  RtfId int,
  Title text,
  Hidden int
)
;
create table if not exists ES_MbScenarioLink (
  ScenarioId int,
  TId int,
  UpdTime timestamp
)
;
create table if not exists ES_MbSetting (
  SettingId int,
  FillInReturnPage int,
  ShowAllClass int,
  WorkItemPrompt text,
  BarcodeSearchForm int,
  AppTitle text,
  ScenarioLayout int,
  UpdTime timestamp,
  LoginTitle text,
  LoginHeightRatio int,
  LoginBgColor text,
  LoginFontColor text,
  LoginBgImg bytea,
  LoginFont text,
  LoginFontSize int,
  LabelSpan int,
  ThemeColor text,
  BgColor text,
  RequireColor text,
  Style text,
  Visitor int
)
;
create table if not exists ES_MbStyle (
  StyleId int,
  Name text,
  Enable int,
  Readonly int,
  Selecter text,
  Scope text,
  Preview text,
  Page text,
  Category text,
  Filter text,
  Content text,
  Attached text,
  ThemeId int,
  UpdTime timestamp
)
;
create table if not exists ES_MbTheme (
  ThemeId int,
  Name text,
  Selected int,
  Readonly int,
  UpdTime timestamp
)
;
create table if not exists ES_MbTmp (
  RtId text,
  Title text,
  IndexSpec text,
  IndexDesc text,
  OnlyShowCompletedFlds int,
  UpdTime timestamp
)
;
create table if not exists ES_MbTmpClass (
  ClassId int,
  FolderName text,
  IconProp text,
  Icon bytea,
  UpdTime timestamp
)
;
create table if not exists ES_MbUserSet (
  UserId int,
  DeskSet text
)
;
create table if not exists ES_NewRepBar (
  UserId int,
  RtId varchar(20),
  RtNo text,
  RtName text
)
;
create table if not exists ES_NfsAuth (
  AuthId int,
  AuthType int,
  UserId int,
  RoleId int,
  DeptScope int,
  DeptIds varchar(200),
  FolderId int,
  CreDir int,
  DelDir int,
  RenameDir int,
  CreFile int,
  UpdFile int,
  DeleteFile int,
  DownloadFile int,
  ListSub int,
  RoleName varchar(50),
  UserName varchar(300),
  UpdTime timestamp,
  ServerId int,
  Path varchar(420),
  FolderName varchar(50),
  Ip varchar(100),
  Port int,
  WinUser varchar(50),
  WinUserPwd varchar(50),
  Readable int,
  Writeable int
)
;
create table if not exists ES_NFSFolder (
  FolderId int,
  AppId int,
  IsHostDir int,
  ServerId int,
  FolderName varchar(50),
  FolderDesc varchar(500),
  Path varchar(420),
  UseFor int,
  DftAttSpace int,
  HostDirId int,
  UpdTime timestamp,
  ServerName varchar(50),
  Ip varchar(100),
  WinUser varchar(50),
  WinUserPwd varchar(50),
  Port int,
  SaveFileInNFS int
)
;
create table if not exists ES_NFSServer (
  ServerId int,
  ServerName varchar(50),
  Ip varchar(100),
  Port int,
  ServerDesc varchar(500),
  CreTime timestamp,
  WinUser varchar(50),
  WinUserPwd varchar(50),
  UpdTime timestamp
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
create table if not exists ES_OCRParts (
  StdId int,
  PartId int,
  PartName varchar(50),
  PartType int
)
;
create table if not exists ES_OuterLink (
  LinkId int,
  ClassId int,
  LinkName varchar(50),
  LinkDesc varchar(1500),
  Url varchar(200),
  CreUId int,
  creUName varchar(50),
  CreTime timestamp,
  IfShow int,
  IfOpen int,
  Paras varchar(200),
  ClassName text,
  FullName text,
  Path text
)
;
create table if not exists ES_OuterLinkAcl (
  LinkId int,
  RoleId int,
  DeptScope int,
  DeptIds varchar(200),
  RoleName text
)
;
create table if not exists ES_QryFldLink (
  FldId int,
  StdId int,
  No text,
  RtId varchar(20),
  Url varchar(200),
  Para varchar(1000),
  EditMode text,
  LinkIgnoreFill text,
  OpCond text,
  CheckAuth text,
  RtName text,
  UpdTime timestamp
)
;
create table if not exists ES_RcAdd (
  RcId varchar(20),
  XlsFile bytea,
  FileType varchar(20),
  SaveInto int,
  NfsFolderId int,
  NfsFolder varchar(256),
  RelaFolder varchar(100),
  PhyFileName varchar(100),
  FolderPath varchar(420),
  Ip varchar(100),
  Port int,
  WinUser varchar(50),
  WinUserPwd varchar(50)
)
;
create table if not exists ES_RepairDataStep (
  TaskId int,
  StepNo int,
  RtId text,
  Op int
)
;
create table if not exists ES_RepCase (
  RcId varchar(20),
  State int,
  OpenBySesId varchar(20),
  OpenState int default 0,
  OpenBy int,
  OpenByName varchar(50),
  NoticeState int,
  SetNStateInServer int,
  LstFiller int,
  LockState int default 0,
  LockDeleteState int default 0,
  FillDate timestamp,
  LstFillDate timestamp,
  PrintTime timestamp,
  WiId varchar(20),
  RtId varchar(20),
  LockInServer int,
  CommitByDataWriter int,
  LockDeleteInServer int,
  HidState int default 0,
  HidInServer int,
  FillDept int,
  FillDeptName varchar(200),
  FillUser int,
  FillUserName varchar(50),
  RcDesc varchar(2000),
  LstFillerName varchar(50),
  BackUpdate int,
  ReplacerId_Fill int,
  ReplacerName_Fill varchar(50),
  ReplacerId_LstFill int,
  ReplacerName_LstFill varchar(50),
  OpenId text,
  X text,
  sql text
)
;
create table if not exists ES_ResaveStep (
  TaskId int,
  StepNo int,
  RtId text,
  HasCond int,
  CondExp text,
  CondSpec text
)
;
create table if not exists ES_ResBlog (
  ResId int,
  Kind text,
  Title text,
  SubTitle text,
  Img bytea,
  OrdNum int,
  ResType int,
  Url text,
  Body text
)
;
create table if not exists ES_Role (
  roleSpec text,
  roleName varchar(50),
  SuperDeptId int,
  ClassId text,
  RoleId int,
  RoleDesc varchar(500),
  BuiltIn int,
  BuiltInId int,
  CreUId int,
  CreUName varchar(50),
  CreTime timestamp,
  UpdUId int,
  UpdUName varchar(50),
  UpdTime timestamp,
  OtherCanUpd int,
  CanAssign int,
  HasSuper int,
  SuperRoleId int,
  SuperRoleName varchar(50),
  SuperDeptType int,
  SuperDeptName varchar(50),
  DeptScope int,
  ClassFullName text,
  Path text
)
;
create table if not exists ES_RoleClass (
  ClassId int,
  ClassName varchar(50),
  FullName varchar(1500),
  SuperId int,
  OrdNum int,
  Path varchar(200),
  UpdTime timestamp,
  SuperFullName text,
  Level int
)
;
create table if not exists ES_RoleGroup (
  GId int,
  GName varchar(50),
  UpdTime timestamp
)
;
create table if not exists ES_RTF_STD (
  StdId int,
  RtfId int,
  Filter text,
  FilterSpec text,
  FilterSpecListGrp text,
  RtId text,
  UpdTime timestamp,
  objtype int,
  refType int,
  stdType int,
  No int,
  StdMia int,
  MultiSel int,
  TreeSeparateFill int,
  CheckDescendant int,
  OpCond text,
  ListFill text,
  StdValRefresh int,
  FilterNoMatch int,
  StdName varchar(200),
  LinkRtId text,
  AutoIdGen int,
  NoBindNoId int,
  NewIdBindChg int
)
;
-- NoBindNoId, NewIdBindChg: an automatic number's settings on its field, that ESRtFieldRepo keeps and
-- cESM.NeedRefreshNewAutoId reads, on a database made before too.
alter table ES_RTF_STD add column if not exists NoBindNoId int
;
alter table ES_RTF_STD add column if not exists NewIdBindChg int
;
create table if not exists ES_RTF_IDBIND (
  StdId int,
  RtfId int,
  PartId int,
  BindRtfId int,
  BindRttId int
)
;
create table if not exists ES_Rtf_PropBind (
  RtId varchar(20),
  RtfId int,
  BindRtfId int,
  Type int
)
;
create table if not exists ES_RtfLink (
  RtfId int,
  RtId varchar(20),
  No int,
  Url varchar(200),
  Para varchar(1000),
  EditMode int,
  LinkIgnoreFill int,
  OpCond text,
  CheckAuth int,
  CloseOriCase int,
  SaveOriCase int,
  RtName text,
  UpdTime timestamp
)
;
create table if not exists ES_Rtfs (
  RtfId int,
  RtId varchar(20),
  SheetId int,
  FldId int,
  RttId int,
  RtfNo numeric,
  DataRng varchar(20),
  Rf int,
  Rt int,
  Cf int,
  Ct int,
  FullName varchar(200),
  FldAlias varchar(100),
  HeadMark numeric,
  FldName varchar(100),
  RealName text,
  BaseType int,
  L int,
  D int,
  IfPk int,
  InnerType text,
  UpdTime timestamp,
  IfHidden numeric,
  OrdNo numeric,
  OrdType numeric,
  GrpNo numeric,
  GrpOrdType numeric,
  GrpSortFlds varchar(4000),
  DataFormat varchar(1500),
  DFApplyToStdList numeric,
  DataType text,
  DtId int,
  FldNo int,
  IsIdentity int,
  PicType text,
  RtName text,
  DtName varchar(200),
  State int,
  Style int,
  DataEncrypt int,
  StdId int,
  OccurNo text,
  IsIndex text,
  "notnull" text,
  NoClear text,
  Locked text,
  FldPrompt varchar(1500),
  FillPrompt varchar(1500),
  LinkType int,
  LinkRtFld text,
  TreeFilter varchar(1500),
  TreeFilterSpec varchar(1500),
  ListGrpSpec varchar(1500),
  TreeSeparateFill text,
  StdLstIsMultiSel text,
  ListFill varchar(1500),
  Overprint text,
  NotPrint text,
  IsFindFld text,
  LogUpd text,
  IsMerge text,
  InExprWfLink text,
  InExprTmpLock text,
  InExprTmpNotice text,
  ListFillSpec varchar(1500),
  LinkRt varchar(20),
  LinkFld text,
  StdValRefresh text,
  FldSpecial text,
  StdType text,
  InputFingerPrint text,
  RtnTypeOnFpMatched text,
  RtnOnFpMatched varchar(256),
  RtnOnFpMatchFail varchar(256),
  ScopeOfFpMatch text,
  RtfIdForFpMatch text,
  FldMeanForFpMatch text,
  LinkOpSpec text,
  FpTmpSource text,
  FpTmpDtId text,
  FpTmpFldId text,
  ShowFldId text,
  MergeDependFld text,
  IsVirtual int,
  LinkId text,
  ScenarioType int,
  TId int,
  RtId1 text,
  RtName1 text,
  NotNullCond text,
  NotNullSpec text,
  NotNullDistinct int
)
;
create table if not exists ES_Rtts (
  RttId numeric,
  RtId varchar(20),
  SheetId numeric,
  DtId int,
  OccurNo numeric,
  Style int,
  Extendable numeric,
  Extendable1 numeric,
  IfHidden numeric,
  Num numeric,
  Alias varchar(200),
  HasGrp numeric,
  Required numeric,
  UpdTime timestamp,
  SysFldOrd varchar(200),
  DtName text,
  RealName text,
  State numeric,
  DsId numeric,
  DsName text,
  RefName text,
  SupportTrans numeric,
  BuiltIn numeric,
  RtName text,
  SheetName text,
  ShowType int,
  StatisticPos int,
  StatisticType int,
  LabelColor int,
  NotSaveEmptyVal int,
  DBmsType int
)
;
create table if not exists ES_RuleDelCase (
  RuleId varchar(20),
  RtIdDest varchar(20),
  RtNameDest text,
  UpdTime timestamp
)
;
create table if not exists ES_RuleDelDetail (
  RuleId varchar(20),
  RtIdDest varchar(20),
  DtIdDest int,
  DtName text,
  RtNameDest text,
  UpdTime timestamp
)
;
create table if not exists ES_RuleFill (
  RuleId varchar(20),
  RtfIdDest int,
  Expr varchar(5000),
  Op int,
  Ord int,
  Num int,
  Locked int,
  UpdTime timestamp,
  FldName text,
  BaseType int,
  HeadMark int,
  SheetId int,
  PicType text,
  SpecialBaseType int
)
;
create table if not exists ES_RuleInsDetail (
  RuleId varchar(20),
  RtIdDest varchar(20),
  DtIdDest int,
  Matcher varchar(3000),
  UpdTime timestamp,
  DtName text,
  RtNameDest text,
  DistinctFromSelf int
)
;
create table if not exists ES_RuleInsDT (
  RuleId varchar(20),
  DtIdDest int,
  SDts varchar(500),
  JoinCond varchar(1000),
  AttRtfIds varchar(200),
  AttForm int,
  AttPdf int,
  AttShowRtfIds varchar(2000),
  MsgTarget varchar(20),
  UpdWhenExists int,
  DistinctFromSelf int,
  UpdTime timestamp,
  DtName text
)
;
create table if not exists ES_RuleNewCase (
  RuleId varchar(20),
  RtIdDest varchar(20),
  FillerType int,
  FillerRtfId int,
  IfQuickOpen int,
  AutoCommit int,
  DistinctFromSelf int,
  IsDistinct int,
  UpdTime timestamp,
  RtNameDest text
)
;
create table if not exists ES_RuleNewWord (
  RuleId varchar(20),
  RtIdDest varchar(20),
  DistinctFromSelf int,
  IfQuickOpen int,
  UpdTime timestamp,
  RtNameDest text
)
;
create table if not exists ES_RuleProcedure (
  RuleId varchar(20),
  RttIdDest int,
  SDts varchar(500),
  JoinCond varchar(4000),
  HInterval int,
  IntervalUnit int,
  StartCondText varchar(1500),
  StartCondSpec varchar(1500),
  StopCondText varchar(1500),
  StopCondSpec varchar(1500),
  StopCondJudgeAt int,
  ProcedureName varchar(500),
  SqlObjectType int,
  RecordsetCols varchar(4000),
  IfClearDataFld int,
  IfDelRow int,
  FillIfNotMatch int,
  FillAtTop int,
  DistinctFromSelf int,
  UpdTime timestamp,
  RtId text
)
;
create table if not exists ES_RuleProcedureParam (
  RuleId varchar(20),
  Name varchar(100),
  DataType varchar(100),
  L int,
  D int,
  IsOutput int,
  InputExpr varchar(4000),
  Num int,
  RtfIdDest int,
  UpdTime timestamp,
  FldName text,
  BaseType int
)
;
create table if not exists ES_RuleQry (
  RuleId varchar(20),
  RttIdDest int,
  SDts varchar(500),
  JoinCond varchar(4000),
  SortFlds varchar(4000),
  InputVars varchar(500),
  IsDistinct int,
  TopN int,
  ExecCondition varchar(1500),
  ExecConSpec varchar(1500),
  IfClearDataFld int,
  IfDelRow int,
  FillIfNotMatch int,
  FillAtTop int,
  IfReOrder int,
  DistinctFromSelf int,
  HInterval int,
  IntervalUnit int,
  StartCondText varchar(1500),
  StartCondSpec varchar(1500),
  StopCondText varchar(1500),
  StopCondSpec varchar(1500),
  StopCondJudgeAt int,
  CaxDocType int,
  CaxDts varchar(500),
  CaxDtNames varchar(500),
  OptimizedManualSelection int,
  Optimized int,
  OrdBySpec varchar(3000),
  OrdBy int,
  PageSize int,
  IsNullLock int,
  IsUnLock int,
  UpdTime timestamp
)
;
create table if not exists ES_RuleRel_Dt (
  RuleId varchar(20),
  DtId int,
  UpdTime timestamp
)
;
create table if not exists ES_RuleRel_DtFld (
  RuleId varchar(20),
  FldId int,
  UpdTime timestamp
)
;
create table if not exists ES_RuleRel_Rtfs (
  RuleId varchar(20),
  RtfId int,
  UpdTime timestamp
)
;
create table if not exists ES_RuleRel_Rtts (
  RuleId varchar(20),
  RttId int,
  UpdTime timestamp
)
;
create table if not exists ES_Rules (
  RuleId varchar(20),
  RtId varchar(20),
  RuleName varchar(100),
  RuleDesc text,
  RuleType int,
  RuleSpec text,
  AppOrder int,
  Op varchar(50),
  FilterCond text,
  DbType int,
  TIds varchar(500),
  CreTime timestamp,
  CreUId int,
  CreUName varchar(50),
  UpdTime timestamp,
  UpdUId int,
  UpdUName varchar(50),
  Ver int,
  UseIsNull int,
  RuleRemark varchar(2000),
  FillFirstOp int,
  UnFilterBeforeClear int,
  RttIdDest int,
  SDts text,
  JoinCond text,
  InputVars text,
  IsDistinct int,
  TopN int,
  AppHide int,
  AppMenu int,
  AppVBA int,
  ExecCondition text,
  ExecConSpec text,
  IfClearDataFld int,
  IfDelRow int,
  FillIfNotMatch int,
  FillAtTop int,
  IfReOrder int,
  DtName text,
  Style int,
  DistinctFromSelf int,
  HInterval int,
  IntervalUnit int,
  StartCondText text,
  StartCondSpec text,
  StopCondText text,
  StopCondSpec text,
  StopCondJudgeAt int,
  OrdBySpec varchar(3000),
  OrdBy int,
  IsNullLock int,
  IsUnLock int,
  WebApiIdDest int,
  WebApiNameDest text,
  NotAddRcIdRel int,
  SortFlds text,
  CaxDocType int,
  CaxDts varchar(500),
  CaxDtNames varchar(500),
  OptimizedManualSelection int,
  Optimized int,
  PageSize int,
  UpdTmpCase int,
  UpdWfHisData int,
  NotTriggerWi int,
  ReSave int,
  ExecCond varchar(1500)
)
;
create table if not exists ES_RuleUpd (
  RuleId varchar(20),
  DtIdDest int,
  DtName text,
  UpdTime timestamp,
  RtId text,
  RuleName text,
  RuleDesc text,
  RuleType int,
  RuleSpec text,
  AppOrder int,
  Op text,
  FilterCond text,
  DbType int,
  TIds text,
  CreTime timestamp,
  CreUId int,
  CreUName text,
  UpdUId int,
  UpdUName text,
  Ver int,
  UseIsNull int,
  DsId int,
  UseTrans int,
  RtIdDest text,
  IsRollback int,
  NotAddRcIdRel int,
  AppHide int,
  AppMenu int,
  AppVBA int,
  DistinctFromSelf int,
  UpdTmpCase int,
  DtNameDest text,
  UpdWfHisData int,
  NotTriggerWi int,
  RuleRemark text,
  ReSave int,
  ExecCond text,
  FldIdDest int,
  RefType int,
  WftId int
)
;
create table if not exists ES_RuleWebApiReader (
  RuleId varchar(20),
  RttIdDest int,
  WebApiIdDest int,
  SDts varchar(500),
  JoinCond varchar(1000),
  InputVars varchar(500),
  IsDistinct int,
  TopN int,
  ExecCondition varchar(1500),
  ExecConSpec varchar(1500),
  IfClearDataFld int,
  IfDelRow int,
  FillIfNotMatch int,
  FillAtTop int,
  IfReOrder int,
  DistinctFromSelf int,
  HInterval int,
  IntervalUnit int,
  StartCondText varchar(1500),
  StartCondSpec varchar(1500),
  StopCondText varchar(1500),
  StopCondSpec varchar(1500),
  StopCondJudgeAt int,
  OrdBySpec varchar(3000),
  OrdBy int,
  IsNullLock int,
  IsUnLock int,
  UpdTime timestamp
)
;
create table if not exists ES_RuleWebApiWriter (
  RuleId varchar(20),
  WebApiIdDest int,
  DistinctFromSelf int,
  SDts varchar(1000),
  JoinCond varchar(4000),
  UpdTime timestamp,
  WebApiNameDest text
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
  ModublName varchar(50)
)
;
create table if not exists ES_ShareDocState (
  RcId text,
  OpenBy int,
  OpenByName text,
  SesId text,
  OpenTime timestamp
)
;
create table if not exists ES_ShareDocUpdStack (
  RcId text,
  UpdTime timestamp,
  UpdId int,
  SesId text,
  UpdStack text
)
;
create table if not exists ES_SheetProp (
  RtId varchar(20),
  PropType int,
  PropName varchar(20),
  SheetId int,
  PropValue1 varchar(128),
  PropValue2 varchar(128),
  DisplayValue varchar(128),
  UpdTime timestamp
)
;
create table if not exists ES_Signature (
  SignId int,
  UserId int,
  SignatureName varchar(50),
  SignDesc varchar(50),
  SignatureFile bytea,
  UpdTime timestamp
)
;
create table if not exists ES_SignRc (
  RcId varchar(50),
  RtfId int,
  RtId varchar(20),
  RttId int,
  SignId int,
  ProtectContent text,
  BindRtfIds varchar(1000)
)
;
create table if not exists ES_SignFld (
  RtfId int,
  RtId varchar(20)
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
create table if not exists ES_SmFill (
  CmdId int,
  RtId varchar(20),
  Spec varchar(2000),
  SepaT varchar(10),
  SepaR varchar(10),
  SepaF varchar(10),
  UpdTime timestamp,
  AppId int,
  CmdName text,
  CmdType int,
  CmdDesc text,
  Db text
)
;
create table if not exists ES_SmQRecv (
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
create table if not exists ES_SmQry (
  CmdId int,
  ObjId int,
  QryParams varchar(500),
  RtnSyntax varchar(500),
  DataSrc varchar(500),
  JoinCond varchar(1000),
  Filter text,
  FillManner text,
  QryDesc text,
  QrySpec text,
  UpdTime timestamp
)
;
create table if not exists ES_SmQSend (
  smId int,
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
create table if not exists ES_StdClass (
  ClassId int,
  SuperId int,
  ClassName varchar(50),
  FullName varchar(1500),
  OrdNum int,
  OrdPath varchar(200),
  Path varchar(200),
  StdType int,
  SuperFullName text,
  Level int,
  UpdTime timestamp
)
;
create table if not exists ES_StdFld (
  FldId int,
  StdId int,
  Op int default 0,
  OrdType int,
  UpdTime timestamp,
  GrpInList text,
  HiddenInList text,
  Num int,
  IsFilter text,
  DataFormat text,
  Alias varchar(50),
  DispTotal text,
  FldName text,
  BaseType int,
  RealName text,
  DtId text,
  SpecialBaseType text,
  LinkType text,
  LinkOpSpec text,
  IsReturn int,
  DispName varchar(50),
  TreeId int,
  TreeFldId int,
  TreeName text
)
;
-- Op: 0 for a query's field, which ESQryRepo's save leaves out, as the key of the standards' fields (FldId, StdId, Op) asks; on a
-- database made before too, with its queries' fields.
alter table ES_StdFld alter column Op set default 0
;
update ES_StdFld set Op = 0 where Op is null
;
create table if not exists ES_StdFormControl (
  StdId bigint,
  ControlType bigint,
  MaxOfRow bigint,
  SplitChar text,
  UpdTime timestamp
)
;
create table if not exists ES_StdList (
  StdId int,
  HasGrp int,
  IsDistinct int,
  ShowByFilter int,
  NoPage int,
  UpdTime timestamp,
  RepeatSel int,
  PageSize int,
  QryType int,
  ThumbShowInGrid int,
  MouseEnterShowPic int
)
;
create table if not exists ES_StdQry (
  StdId int,
  ObjId int,
  ClassId text,
  HasGrp text,
  QryNo varchar(20),
  AutoRmd text,
  TaskId text,
  RmdByIm text,
  RmdByEmail text,
  RmdBySm text,
  RmdCon text,
  IsDistinct text,
  ImSpec text,
  EmailTitle text,
  EmailBody text,
  SmSpec text,
  UpdTime timestamp,
  ShowByFilter text,
  StdName text,
  DsType text,
  DtId text,
  Alias varchar(200),
  Filter text,
  Expr text,
  GrpExpr text,
  UseIsNull text,
  MbEnable text,
  DtName text
)
;
create table if not exists ES_StdQrySubTab (
  StdId int,
  DtId int,
  Alias varchar(200),
  LabelColor text,
  Expr text,
  JoinCond text,
  Num int,
  IsDistinct int,
  UpdTime timestamp,
  DtName text
)
;
create table if not exists ES_StdTree (
  StdId int,
  LeafOnly int,
  Style int,
  KeyLen varchar(100),
  OrdBy int,
  Ord int,
  SplitChar text,
  UpdTime timestamp,
  IsDistinct int
)
;
create table if not exists ES_StdValSet (
  StdId int,
  VNo int,
  Value varchar(500),
  UpdTime timestamp,
  K varchar(500),
  Fk varchar(500)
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
create table if not exists ES_SyncQueue (
  QueueId int,
  SubServerId int,
  Type int,
  Op int,
  DB varchar(50),
  RtId varchar(50),
  RcId varchar(50),
  WiId varchar(50),
  WftId int,
  BackData varchar(2000),
  NextWfts varchar(200),
  UndoNext int,
  CreateBySubServerNo varchar(50)
)
;
create table if not exists ES_SyncQueue_bak (
  QueueId int,
  SubServerId int,
  Type int,
  Op int,
  DB varchar(50),
  RtId varchar(50),
  RcId varchar(50),
  WiId varchar(50),
  WftId int,
  BackData varchar(2000),
  NextWfts varchar(200),
  UndoNext int,
  CreateBySubServerNo varchar(50)
)
;
create table if not exists ES_SyncSubServer (
  SubServerId int,
  SubServerName varchar(50),
  SubServerNo varchar(50),
  DB varchar(50)
)
;
create table if not exists ES_SysId (
  MaxId int,
  MaxDate timestamp,
  IdName int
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
create table if not exists ES_TMP_CAXPROP (
  RT_ID varchar(20),
  BIND_CAXDOCTYPE varchar(20),
  OP int,
  DOC_MATCH int,
  UpdTime timestamp
)
;
create table if not exists ES_Tmp_OpGroup (
  OpGroupId int,
  OpGroupName varchar(50),
  RunType int,
  FormOp varchar(15),
  RtId varchar(20),
  Hide int,
  CreTime timestamp,
  CreUId int,
  CreUName varchar(50),
  UpdTime timestamp,
  UpdUId int,
  UpdUName varchar(50)
)
;
create table if not exists ES_Tmp_OpGroupRules (
  OpGroupId int,
  RuleId varchar(20),
  RuleType int,
  OrdNo int,
  UpdTime timestamp
)
;
create table if not exists ES_TmpAction (
  RtId text,
  SheetName text,
  ObjId int,
  ObjType int,
  Type int,
  Target text,
  JumpType int,
  TriggerLink int,
  Enable int,
  UpdTime timestamp
)
;
create table if not exists ES_TmpAdd (
  RtId varchar(20),
  TmpFile bytea,
  UpdTime timestamp,
  Css bytea
)
;
create table if not exists ES_TmpClass (
  ClassId int,
  SuperId int,
  ClassName varchar(50),
  OrdNum int,
  OrdPath varchar(200),
  Path varchar(200),
  FullName varchar(1500),
  CreUId int,
  CreUName varchar(50),
  CreTime timestamp,
  UpdUId int,
  UpdUName varchar(50),
  UpdTime timestamp,
  OtherCanUpd int,
  SuperFullName text,
  Level int,
  ChildPath varchar(200),
  t int,
  X text
)
;
create table if not exists ES_TmpHistory (
  Id int,
  RtId text,
  TmpFile bytea,
  Css bytea,
  CreUId int,
  CreUName text,
  CreTime timestamp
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
create table if not exists ES_TmpPic (
  RtId varchar(20),
  PicNo varchar(50),
  filetype varchar(20),
  h numeric,
  w numeric,
  l numeric,
  t numeric,
  sh int,
  r int,
  c int,
  isNew int,
  useType int,
  Img bytea,
  IsMove int,
  UpdTime timestamp
)
;
create table if not exists ES_TmpProp (
  RtId varchar(20),
  SaveFile int,
  IgnoreFile int,
  SelLockedCell int,
  LockFormula int,
  NoPaste int,
  PasteVOnly int,
  CheckValid int,
  CheckDataType int,
  PopWinOnSave int,
  PromptNext int,
  PromptNextSilent int,
  PromptPrint int,
  WebFillable int,
  CanDownload int,
  NoSaveNoPrint int,
  QrySaveLocal int,
  QryClosePromptSave int,
  TmpKind int,
  StatCycle int,
  CycleType int,
  SetFormat int,
  LocalUnprotect int,
  CloseAfterSave int,
  NoPromptAfterSave int,
  MakeThumbnail int,
  PopMsgBoxOnClose int,
  DisableExlEventWhenGetFinger int,
  DisableExlEventWhenStdListFill int,
  ProtectOnOpen int,
  ExportFileType int,
  CalculationFormula int,
  CalculationFormulaUpd int,
  TimingSave int,
  TimingSaveInterval int,
  TimingSaveIntervalUnit int,
  InheritNFS int,
  SaveFileInNFS int,
  UseWfPrintRead int,
  UpdTime timestamp,
  PrintTimes int,
  ProtectOnExport int,
  ProtectOnExportChg int,
  AllowSysCol int,
  MergeLink int,
  RuleCycle int,
  ForbiddenCopyNew int,
  AutoSaveFillRtfIds text,
  AutoFillRtfId int,
  WaterMarkingUseType int,
  ExportSysCol int,
  EnableShareDoc int,
  LockSyncData int,
  ThumbShowInGrid int,
  MouseEnterShowPic int,
  RelDocSelfDel int,
  RelDocAdminDel int,
  PasteKeepFormula int,
  ShowRelDocMark int,
  ForbiddenSearch int,
  UsePicObj int,
  RestoreAutoFilter int,
  NoSaveNoExport int,
  WebFormCenter int,
  CustomOrd int,
  WorkSectionPromptUseType int,
  WorkSectionPromptStyle text
)
;
create table if not exists ES_TmpRmd (
  RmdId int,
  RmdName varchar(50),
  RtId varchar(20),
  TaskId int,
  TriggerType int,
  RtfId int,
  Cond varchar(20),
  Expr text,
  TriggerCond varchar(20),
  TriggerExpr text,
  RmdTimeType int,
  RmdTimeNum int,
  RmdTimeUnit int,
  RmdTimeVal timestamp,
  Title varchar(500),
  Body text,
  CreTime timestamp,
  CreUId int,
  CreUName varchar(50),
  UpdTime timestamp,
  UpdUId int,
  UpdUName varchar(50),
  Enable int
)
;
create table if not exists es_tmpsheet (
  sheetId int,
  RtId varchar(20),
  ifProtect int,
  SheetNo varchar(20),
  SheetName varchar(256),
  R1 int,
  C1 int,
  Rn int,
  Cn int,
  UpdTime timestamp
)
;
create table if not exists ES_TmpWaterMarking (
  RtId varchar(20),
  SheetId int,
  WaterMarkingStyle int,
  WaterMarkingContent varchar(500),
  WaterMarkingFontName varchar(50),
  WaterMarkingFontSize int,
  WaterMarkingFontColor int,
  WaterMarkingAngle int,
  WaterMarkingImage bytea,
  WaterMarkingImageFormat text,
  WaterMarkingOpacity int,
  WaterMarkingPosition int,
  UseFor int,
  UpdTime timestamp,
  ImgWidth int,
  ImgHeight int
)
;
create table if not exists ES_TmpWord (
  RtId varchar(20),
  objId int,
  RtNo varchar(50),
  RtName varchar(100),
  ClassId int,
  Ver int,
  OrdNum int,
  ExportFileType int,
  MailMerge int,
  MergeRow int,
  MergeCol int,
  CustomSubTmp int,
  UpdTime timestamp,
  CreateNamingRuleSpec varchar(200),
  ReCreateNamingRuleSpec varchar(200),
  FileFormat int,
  creuid int
)
;
create table if not exists ES_Token (
  Token text,
  DevName varchar(200),
  UserLogin varchar(50),
  State int,
  CreateTime timestamp
)
;
create table if not exists ES_URecent (
  UserId int,
  RecType varchar(50),
  RecNo int,
  Pk1 varchar(50),
  RecTime timestamp,
  RtId text,
  RtName text,
  WebFillable int
)
;
create table if not exists ES_URuleFill (
  RuleId varchar(20),
  FldIdDest int,
  Expr varchar(3000),
  IsUnique int,
  Ord int,
  FldName text,
  BaseType int,
  UpdTime timestamp,
  RtId text,
  RuleName text,
  FldNameDest text,
  SourceExp text,
  DataEncryptDest int
)
;
create table if not exists ES_URuleFillRt (
  RuleId varchar(20),
  RtfIdDest int,
  Expr varchar(3000),
  TabType int,
  ApiTid int,
  FldName text,
  TabName text,
  BaseType int,
  UpdTime timestamp,
  IfIndex int,
  RttId int,
  Style int,
  RtfNo int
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
  DeptNo text,
  DeptName text,
  DeptFullName text,
  Path text,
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
create table if not exists ES_UserAddProp (
  UserId int,
  UpdTime timestamp
)
;
-- APF01..APF50: a user's added properties (ESUserRepo.GetAddPropTable; a property's setting gives its column its type), on a database made before too.
do $$ begin for i in 1..50 loop execute format('alter table ES_UserAddProp add column if not exists APF%s varchar(50)', lpad(i::text, 2, '0')); end loop; end $$
;
create table if not exists ES_UserAddPropSetting (
  FldId int,
  DefaultVal varchar(200),
  StdId int,
  StdName varchar(100),
  PersonalCanUpd int,
  ShowInList int,
  UpdTime timestamp
)
;
create table if not exists ES_UserBanner (
  UserId int,
  BannerId int,
  UpdTime timestamp
)
;
create table if not exists ES_UserDataFilter (
  RtId varchar(20),
  UserId int,
  DfId int,
  TvType int,
  DataFilter text,
  FilterDesc varchar(500),
  FilterName varchar(50),
  DataType int,
  TId int,
  ItmType text,
  ObjId int
)
;
create table if not exists ES_UserMgr (
  UserId int,
  MgrType int,
  RoleId int,
  DeptId int,
  MgrId int,
  UpdTime timestamp,
  UserName text,
  RoleName text,
  DeptName text,
  MgrName text
)
;
create table if not exists ES_UserOption (
  UserId int,
  GridLayout text,
  DftRtId varchar(20),
  DftWin int,
  MoveDirect int,
  UseDateObj int,
  UseTreeObj int,
  UsePicObj int,
  TimeOnWork int,
  TimeOnReport int,
  ShowField varchar(2000),
  QryAutoFill int,
  WaQuicken int,
  ShowDoneWi int,
  WiDateUnit int,
  WiDateNum int,
  MultiPage int,
  PageSize int,
  DftBanner int,
  DisplayHomePage int,
  DisplayTitleBar int,
  PrimaryTitle text,
  PrimaryContentType int,
  PrimaryContent int,
  DisplayAssistant int,
  AssistantTitle text,
  AssistantContentType int,
  AssistantContent int,
  FpTemplate1 varchar(1000),
  FpTemplate2 varchar(1000),
  TodoOrderBy int,
  TodoOrd int,
  DataOption text,
  ShowSubDirFile int,
  ShowRecentUse int,
  RecentUseNum int,
  ShowTodo int,
  ShowDoing int,
  ShowOffLineFillIn int,
  ShowQuickFillInWeb int,
  MbFirstPage int,
  UpdTime timestamp,
  NoticeByMail int,
  NoticeBySm int,
  NoticeByIm int,
  GridStyle varchar(500),
  CloseBookAutoRefresh int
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
create table if not exists ES_UserRole (
  RoleId int,
  UserId int,
  DeptScope int,
  DeptIds varchar(2000),
  UpdTime timestamp,
  RoleName text,
  AccState int,
  UserName text,
  UserLogin text,
  DeptId int,
  DeptName text,
  UserDeptId int,
  RoleBuiltIn int,
  DeptNo text,
  DeptFullName text,
  UType int,
  BuiltIn int,
  BuiltInId int,
  Path text,
  DispName text,
  OrdNum text,
  IsAdmin int,
  IsDesigner int,
  IsDeptAdmin int,
  IsDBAdmin int,
  IsAuthAdmin int,
  IsProcAdmin int,
  IsNoticeAdmin int,
  IsDocAdmin int,
  IsDocUser int,
  IsOwner int,
  IsLogAdmin int,
  IsNFSAdmin int,
  IsDeptNFSAdmin int,
  IsAIUser int
)
;
create table if not exists ES_UserRole_Dept (
  UserId int,
  RoleId int,
  DeptScope int,
  DeptId int
)
;
create table if not exists ES_ViewClass (
  ClassId int,
  ClassName varchar(50),
  SuperId int,
  FullName varchar(1500),
  OrdNum int,
  Path varchar(200),
  SuperFullName text,
  Level int,
  UpdTime timestamp
)
;
create table if not exists ES_ViewTable (
  DtId integer,
  DefineType text,
  DefineData text,
  SelectStmt text,
  CreateStmt text,
  ViewDesc text,
  BaseTables varchar(500),
  JoinCond varchar(1000),
  Filter text,
  UseIsNull text,
  ClassId text,
  Remark varchar(2000),
  Path text,
  ClassFullName text,
  IsDistinct text,
  UpdTime text,
  NotAddRcIdRel text,
  DtName text
)
;
create table if not exists ES_VirtualWi (
  WiId varchar(20),
  WiType int,
  SubWiNum int,
  SubWiComp int,
  State int,
  TId int
)
;
create table if not exists ES_VWiGroup (
  SubWiId varchar(20),
  WiId varchar(20),
  TId int,
  SubState int
)
;
create table if not exists ES_WebApi (
  WebApiId int,
  WebApiName varchar(100),
  CreUId int,
  CreUName varchar(50),
  CreTime timestamp,
  UpdUId int,
  UpdUName varchar(50),
  UpdTime timestamp,
  OtherCanUpd int,
  ClassId int,
  RequestData text,
  ResponseData text,
  ApiUrl varchar(200),
  StruType int,
  IsDataSource int,
  Method varchar(20),
  Path text,
  ClassName text,
  ClassFullName text,
  RtName text
)
;
create table if not exists ES_WebApiClass (
  ClassId int,
  SuperId int,
  ClassName text,
  FullName text,
  OrdNum int,
  Path text,
  SuperFullName text,
  Level int,
  UpdTime timestamp
)
;
create table if not exists ES_WebApiFld (
  ApiTId int,
  ApiFId int,
  FldPath varchar(500),
  FldName varchar(100),
  DefaultVal varchar(200),
  IsShow int,
  SuccCode varchar(500),
  UpdTime timestamp,
  BaseType int,
  InnerType varchar(20),
  DataType varchar(100),
  L int,
  FldId int,
  IgnoreQuotation int,
  D int
)
;
create table if not exists ES_WebApiLog (
  LogId text,
  WebApiId int,
  State int,
  OpTime timestamp default now(),
  UserId int,
  UserLogin varchar(50),
  UserName varchar(300),
  Computer varchar(50),
  Ip varchar(300),
  OpDesc text,
  AppNo int,
  AgentId int,
  AgentLogin varchar(50),
  AgentName varchar(300),
  LoginType int,
  WebApiName varchar(300),
  LoginTypeDesc text,
  StateDesc text,
  AppName text
)
;
-- OpTime: the call's time, as ES_Log's, which its writer (ESWebApiRepo.AddLog) leaves out and the log's list and its clearing
-- (GetLog, ClearLog) read; on a database made before too.
alter table ES_WebApiLog alter column OpTime set default now()
;
create table if not exists ES_WebApiLogSetting (
  Id int,
  KeepTimeDays int,
  SaveResponse int,
  UpdTime timestamp
)
;
create table if not exists ES_WebApiRequestLog (
  Hint text,
  ErrCode int,
  ErrMsg text,
  ActionName text,
  RequestTime timestamp,
  AppKey text,
  FromIp text
)
;
create table if not exists ES_WebApiSetting (
  Id int,
  KeyName text,
  Enable int,
  AppKey text,
  AppSecret text,
  AllowObjIds text,
  Token text,
  TokenExpDate timestamp,
  Names text
)
;
create table if not exists ES_WebApiTab (
  WebApiId int,
  ApiTId int,
  TabPath varchar(500),
  TabName varchar(200),
  TabType int,
  IsRequest int,
  DtId int,
  UpdTime timestamp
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
create table if not exists ES_WfCase (
  PiId varchar(20),
  PId numeric,
  InitDate timestamp,
  InitUser numeric,
  State numeric
)
;
create table if not exists ES_WfLink (
  RouteId int,
  PId int,
  TId int,
  TTId int,
  ShapeName varchar(50),
  HasExp int,
  ExpDesc text,
  ExpSpec text,
  LinkDesc varchar(500),
  JointType int,
  JointNum int,
  JointNumType int,
  UpdTime timestamp
)
;
-- UpdTime: the time cWorkflowRepo's save stamps, by which data sync exports the workflow (ESSyncSettingRepo.ExportSysTab),
-- on a database made before too.
alter table ES_WfLink add column if not exists UpdTime timestamp
;
create table if not exists ES_WfSelfAcl (
  piId text,
  UserId bigint,
  PId bigint,
  UpdTime timestamp
)
;
create table if not exists ES_WfTask (
  rtId varchar(20),
  rtName text,
  tId int,
  tName varchar(50),
  TType int,
  DelFlag int,
  CanReturn int,
  SaveRetData int,
  CanBatchDealWi int,
  _dealPrt text,
  _readPrt text,
  PrtEnabled int,
  PrtReadEnabled int,
  PId int,
  TDesc varchar(500),
  Flag int,
  IfReadOnly int,
  SavePrompt varchar(500),
  LogoutAfterCommit int,
  BackData int,
  OtherVisible int,
  rtIdNew text,
  pIdNew int,
  RttId text,
  RtfId text,
  DtName text,
  FldName text,
  BaseType text,
  SpecialBaseType text,
  L text,
  StdName text,
  StdType text,
  StdId text,
  WiId varchar(50),
  UserId int,
  RoleId text,
  BuiltInId int,
  AccState int,
  deptId int,
  rtfs text,
  ShapeName varchar(50),
  PrintTimes int,
  TSpec text,
  TodoUserCanDel int,
  UpdTime timestamp
)
;
-- UpdTime: the time cWorkflowRepo's save stamps, by which data sync exports the workflow (ESSyncSettingRepo.ExportSysTab),
-- on a database made before too.
alter table ES_WfTask add column if not exists UpdTime timestamp
;
create table if not exists es_wftauthscope (
  tId int,
  UserIds text,
  ScopeType int,
  UpdTime timestamp
)
;
create table if not exists ES_WftNotices (
  TId int,
  NoticeType int
)
;
create table if not exists ES_WftRules (
  RuleId text,
  TId int,
  TName text,
  UpdTime timestamp
)
;
create table if not exists ES_WftAuth (
  TId int
)
;
create table if not exists ES_WftDataTrans (
  TId int
)
;
create table if not exists ES_WftDeadLine (
  TId int
)
;
create table if not exists ES_WftFld (
  TId int,
  RtfId int,
  Hidden int,
  Editable int
)
;
create table if not exists ES_WftJointCond (
  TId int
)
;
create table if not exists ES_WftRoles (
  TId int,
  RoleId int
)
;
create table if not exists ES_WiLink (
  WiId varchar(20),
  PrevWiId varchar(20),
  PiId text,
  LinkDesc text,
  FromRcId text,
  ToRcId text
)
;
create table if not exists ES_WiTodo (
  WiId varchar(20),
  UserId int,
  HaveRead int,
  UserName text,
  AccState int,
  Email text,
  OrdNum int
)
;
create table if not exists ES_WiTodo_Done (
  WiId varchar(20),
  UserId int
)
;
create table if not exists ES_WordParam (
  ParamId int,
  RtId varchar(20),
  ParamName varchar(10),
  ParamDesc varchar(100),
  ParamType int,
  ParamNo int,
  MultiLine int,
  ListFill varchar(4000),
  StdId int,
  StdName varchar(100),
  StdType int,
  UpdTime timestamp
)
;
create table if not exists ES_WordStd (
  FldId int,
  StdId int,
  ListFill varchar(4000),
  UpdTime timestamp,
  StdName varchar(100),
  StdType int
)
;
create table if not exists ES_WordSubTmpAdd (
  RtId varchar(20),
  UserId int,
  TmpFile bytea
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
  RcId text,
  PName varchar(100),
  PDesc varchar(500),
  Enable int,
  ShowAll int,
  ShowSelf int,
  UpdTime timestamp
)
;
-- UpdTime: the time cWorkflowRepo's save stamps, by which data sync exports the workflow (ESSyncSettingRepo.ExportSysTab),
-- on a database made before too.
alter table ES_WorkFlow add column if not exists UpdTime timestamp
;
create table if not exists ES_WorkItem (
  WiId varchar(20),
  PiId varchar(20),
  State int,
  CheckoutBySesId varchar(20),
  CheckoutBy int,
  CheckoutByName varchar(50),
  RcId varchar(20),
  IsFirst int,
  TId numeric,
  State1 numeric,
  DlDate timestamp,
  ComDate timestamp,
  WiType numeric,
  CreBy numeric,
  CreByName varchar(50),
  CreBy_A numeric,
  CreByName_A varchar(50),
  CreDate timestamp,
  WiDesc varchar(500),
  ComBy int,
  ComByName varchar(50),
  ComBy_A numeric,
  ComByName_A varchar(50),
  RtnBy numeric,
  RtnByName varchar(50),
  RtnTime timestamp,
  RmdTime timestamp,
  Temp1 numeric,
  AutoCommit numeric,
  RemindText text,
  prevWiId text,
  SubWiId text,
  lastWi text,
  TName text,
  TaskName text,
  PId numeric,
  RtId text,
  IfReadOnly numeric,
  IfRemind numeric,
  ReUnit numeric,
  ReNum numeric,
  DelFlag numeric,
  HasGrp numeric,
  LogoutAfterCommit numeric,
  SaveRetData numeric,
  NextWi text,
  UserId numeric,
  DeptId numeric,
  OrgId numeric,
  AutoCommitType numeric,
  ExecRuleQry numeric,
  CondSpec text,
  TaskId int,
  UserLogin text,
  UserName text,
  RtName text,
  Num int,
  IconProp text,
  ReadCount int,
  LstFiller int,
  Undo int,
  _del int,
  CanWatchWfProc int,
  PrevLstComDate timestamp,
  TodoUserId int,
  _rcId text,
  _wiId text,
  _state1 int,
  _dlDate timestamp,
  _First int,
  _lockState int,
  _lockDeleteState int,
  _lstFiller text,
  _canWatchWfProc int,
  _read int,
  _tId int,
  _canReturn int,
  _saveRetData int,
  _todoUserCanDel int,
  _comDate timestamp,
  openstate int,
  openByName text,
  openById int,
  OrdNum int
)
;
create table if not exists ES_WorkItems (
  piId text,
  prevwi text,
  wiId text,
  tName text,
  wiDesc text,
  State bigint,
  ComDate timestamp,
  ComByName text,
  RcId text,
  CreBy bigint,
  CreByName text,
  CreDate timestamp,
  UserId bigint,
  userName text,
  ComBy bigint,
  StateDesc text,
  TId bigint,
  WiType bigint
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
create table if not exists ES_WxMenu (
  Id bigint,
  WxMpId bigint,
  Name varchar(50),
  SuperId bigint,
  MenuType bigint,
  LinkObjId bigint,
  LinkObjName varchar(20),
  LinkUrl varchar(100),
  OrderNo bigint,
  Level bigint,
  UpdTime timestamp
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
create table if not exists ES_WxReplyRule (
  Id int,
  WxMpId int,
  Name varchar(50),
  ReplyType int,
  UseDesc varchar(200),
  NeedInputKey int,
  RuleKey varchar(20),
  InputParams varchar(100),
  Dts varchar(50),
  Filter varchar(500),
  CreUId int,
  CreUName varchar(50),
  CreTime timestamp,
  UpdUId int,
  UpdUName varchar(50),
  UpdTime timestamp,
  OtherCanUpd int,
  UseIsNull int,
  ReplyContent varchar(1000),
  UsePersonalRegInfo int,
  Spec text,
  TopN int
)
;
create table if not exists ES_WxReplyRuleFill (
  Id int,
  RuleId int,
  Name varchar(50),
  Expr varchar(4000),
  UpdTime timestamp
)
;
-- The keys by which data sync matches the rows it carries (ESSyncSettingRepo.ImportSysTab); added once, also on an upgrade
do $$ declare k text; begin foreach k in array array['ES_Tmp (RtId)', 'ES_TmpAdd (RtId)', 'ES_TmpProp (RtId)', 'ES_BO (ObjId)', 'ES_DesignAcl (UserId, ObjId)',
  'ES_Rtts (RttId)', 'ES_Rtfs (RtfId)', 'ES_DataTable (DtId)', 'ES_DataField (FldId)', 'ES_Dept (DeptId)', 'ES_User (userId)', 'ES_UserOption (UserId)',
  'ES_UserMgr (UserId)', 'ES_UserRole (RoleId, UserId)', 'ES_StdQry (StdId)', 'ES_StdFld (FldId, StdId, Op)', 'ES_FillStd (StdId)',
  'ES_DataRef (ObjType, ObjId, RefType, RefId, MainRefId)', 'ES_WorkFlow (PId)', 'ES_WfTask (TId)', 'ES_WfLink (RouteId)'] loop
  begin execute 'alter table ' || replace(k, ' (', ' add primary key ('); exception when invalid_table_definition then null; end;
end loop; end $$
;
