// MiviBex.Model: the rows of the BI and product tables that 025's SQL reads and writes.
// Property names are the SQL columns and @parameters (DBWrapper maps them by name).
using CLDBCommon;
using MiviBex.Common;

namespace MiviBex.Model;

public class ES_AclDeptModel
{
    public int AuthId { get; set; }
    public int ObjId { get; set; }
    public int DeptId { get; set; }
    public string DeptName { get; set; }
}
public class ES_AclModel
{
    public int ObjId { get; set; }
    public int AuthBy { get; set; }
    public int AuthId { get; set; }
    public string DeptIds { get; set; }
    public int RoleId { get; set; }
    public int UserId { get; set; }
    public int R { get; set; }
    public int Export { get; set; }
    public int DeptScope { get; set; }
    public string FillFlds { get; set; }
    public string HiddenFlds { get; set; }
    public string ByFlds { get; set; }
    public string ExpDesc { get; set; }
    public string ExpSpec { get; set; }
    public List<ES_AclDeptModel> DeptList { get; set; }
    public ES_UserModel User { get; set; }
    public ES_RoleModel Role { get; set; }
    public int C { get; set; }
    public int U { get; set; }
    public int D { get; set; }
    public int ReadScope { get; set; }
    public int PartInProc { get; set; }
    public int FillBySub { get; set; }
    public int FillBySuper { get; set; }
    public int SelfUpd { get; set; }
    public int Prt { get; set; }
    public int SaveLocal { get; set; }
    public int Lock { get; set; }
    public int Unlock { get; set; }
    public int InitData { get; set; }
    public int DeleteDetails { get; set; }
    public int InitPic { get; set; }
    public int CanWatchWfProc { get; set; }
    public int CreateWord { get; set; }
}
public class ES_ApplicationModel
{
    public int AppId { get; set; }
    public string Db { get; set; }
}
public class ES_BIAnalyseDrillModel
{
    public int DrillId { get; set; }
    public bool Auto { get; set; }
    public int StdId { get; set; }
    public int Type { get; set; }
    public int Level1TableFldId { get; set; }
    public int CodeShowTableFldId { get; set; }
    public int KeyShowTableFldId { get; set; }
    public string Name { get; set; }
    public string CodeRange { get; set; }
    public int CId { get; set; }
    public List<ES_BITableFieldModel> DrillFldList { get; set; } = new();
    public int Level2TableFldId { get; set; }
    public int Level3TableFldId { get; set; }
    public int Level4TableFldId { get; set; }
    public int CodeTableFldId { get; set; }
    public int KeyTableFldId { get; set; }
    public int KeyParentTableFldId { get; set; }
}
public class ES_BIAnalyseFilterModel
{
    public string RuleSpec { get; set; }
    public string FilterCond { get; set; }
    public int CId { get; set; }
    public string Title { get; set; }
}
public class ES_BIAnalyseFldModel
{
    /// <summary>The Styles column read as the field style; blank gives the defaults.</summary>
    public ES_AnalyseFldStyle GetStylesJson() => (string.IsNullOrWhiteSpace(Styles) ? null : ConvertHelper.ToJsonObj<ES_AnalyseFldStyle>(Styles)) ?? new ES_AnalyseFldStyle();
    public int AFId { get; set; }
    public int FormatType { get; set; }
    public int DateGroupType { get; set; }
    public int TableFldId { get; set; }
    public string Rename { get; set; }
    public int SumMode { get; set; }
    public int Axis { get; set; }
    public ES_BITableFieldModel BITableField { get; set; }
    public string Styles { get; set; }
    public string FormatUnit { get; set; }
    public string FormatPrefix { get; set; }
    public string FormatSuffix { get; set; }
    public int DrillId { get; set; }
    public ES_BIAnalyseDrillModel BIAnalyseDrill { get; set; }
    public int FastCalMode { get; set; }
    public bool ThousandSymbol { get; set; }
    public int FormatNum { get; set; }
    public int CId { get; set; }
    public int Status { get; set; }
    public int OrderNum { get; set; }
    public int OrderType { get; set; }
}
public class ES_BIAnalyseUserDrillDataModel
{
    public List<ES_BIAnalyseUserDrillValueModel> DrillParams { get; set; }
    public int DrillId { get; set; }
    public int Level { get; set; }
}
public class ES_BIAnalyseUserDrillValueModel
{
    public int TFid { get; set; }
    public string TFName { get; set; }
    public string TFValue { get; set; }
}
public class ES_BIAnalyseUserLinkageDataModel
{
    public int SrcCId { get; set; }
    public List<ES_BIAnalyseUserLinkageValueModel> LinkageParams { get; set; }
}
public class ES_BIAnalyseUserLinkageValueModel
{
    public int TFid { get; set; }
    public string TFName { get; set; }
    public string TFValue { get; set; }
}
public class ES_BIComponentJumpModel
{
    public int CId { get; set; }
    public int FilterCId { get; set; }
    public int DesCId { get; set; }
    public int DesBoardId { get; set; }
}
public class ES_BIComponentModel
{
    /// <summary>The Styles column read as the component style; blank gives the defaults.</summary>
    public ES_BIComponentStyle GetStylesJson() => (string.IsNullOrWhiteSpace(Styles) ? null : ConvertHelper.ToJsonObj<ES_BIComponentStyle>(Styles)) ?? new ES_BIComponentStyle();
    public int ChartType { get; set; }
    public List<ES_BIAnalyseFldModel> AnalyseFldList { get; set; }
    public ES_BITableModel Table { get; set; }
    public string ChartColor { get; set; }
    public int ObjId { get; set; }
    public int CId { get; set; }
    public string ChartFontColor { get; set; }
    public List<ES_BIAnalyseUserDrillDataModel> UserDrillData { get; set; }
    public List<ES_BIAnalyseDrillModel> AnalyseDrillList { get; set; }
    public string ChartSize { get; set; }
    public int Type { get; set; }
    public string TitleHtml { get; set; }
    public int TableId { get; set; }
    public int StaticType { get; set; }
    public string StaticTxt { get; set; }
    public int ParentCId { get; set; }
    public string SQLTxt { get; set; }
    public bool DTFullData { get; set; }
    public string Styles { get; set; }
    public string Title { get; set; }
    public int ChartStyle { get; set; }
    public int FilterType { get; set; }
    public string Margin { get; set; }
    public string StaticPageURL { get; set; }
    public int StaticButtonType { get; set; }
    public int StaticButtonTheme { get; set; }
    public int StaticButtonClick { get; set; }
    public string StaticButtonJumpUrl { get; set; }
    public bool StaticButtonJumpWin { get; set; }
    public bool StaticButtonJumpParam { get; set; }
    public string StaticButtonPic { get; set; }
    public List<ES_BIComponentJumpModel> JumpList { get; set; }
    public int FilterTableId { get; set; }
    public string FilterTableFldIds { get; set; }
    public bool FillterMultiSelect { get; set; }
    public string DefaultVal { get; set; }
    public string FilterOrderByFlds { get; set; }
    public ES_BIAnalyseFilterModel AnalyseFilter { get; set; }
    public string StaticPic { get; set; }
    public string BGColor { get; set; }
    public string HintStyle { get; set; }
    public string StaticPicJump { get; set; }
    public string FilterCond { get; set; }
    public string RemoteStaticPic { get; set; }
    public string RemoteStaticButtonPic { get; set; }
    public List<ES_BIAnalyseFilterModel> DynamicFilter { get; set; }
    public List<ES_BIAnalyseFilterModel> DrillFilter { get; set; }
    public List<ES_BIAnalyseFilterModel> LinkageFilter { get; set; }
    public byte[] StaticImg { get; set; }
    public int Interval { get; set; }
    public int ShowTitle { get; set; }
}
public class ES_BIDashBoardModel
{
    public int ObjId { get; set; }
    public int ThemeId { get; set; }
    public int ClassId { get; set; }
    public bool Status { get; set; }
    public ES_TmpClassModel TmpClass { get; set; }
    public int CreateUserId { get; set; }
    public string BoardName { get; set; }
    public bool OnlinePublish { get; set; }
    public int OnlineRefreshSpan { get; set; }
    public bool SharePublish { get; set; }
    public string SharePwd { get; set; }
    public DateTime ShareExpDate { get; set; }
    public string CreateUser { get; set; }
    public string SharePublishUrl { get; set; }
    public DateTime CreateTime { get; set; }
    public int ReportPublish { get; set; }
}
public class ES_BIEChartModel
{
    public string Data { get; set; }
    public string Series { get; set; }
    public string AsixName { get; set; }
}
public class ES_BIGeoModel
{
    public int GeoType { get; set; }
    public int GeoId { get; set; }
    public int ParentGeoId { get; set; }
    public string GeoName { get; set; }
    public string ParentGeoName { get; set; }
    public string MapName { get; set; }
    public int Lat { get; set; }
    public int Lng { get; set; }
    public string ShortName { get; set; }
}
public class ES_BIGuideModel
{
    public int UserId { get; set; }
    public bool ShowGuide { get; set; }
    public bool ShowDesignGuide { get; set; }
    public DateTime CreateTime { get; set; }
}
public class ES_BILinkAgeManualFldModel
{
    public int ManualId { get; set; }
    public int TableFldId { get; set; }
    public int DesTableFldId { get; set; }
}
public class ES_BILinkAgeManualModel
{
    public int CId { get; set; }
    public int DesCId { get; set; }
    public int ManualId { get; set; }
    public List<ES_BILinkAgeManualFldModel> FldList { get; set; } = new();
    public string ManualName { get; set; }
    public int ActionType { get; set; }
    public int DesChildCId { get; set; }
    public int ActionAFId { get; set; }
}
public class ES_BILinkageModel
{
    public int CId { get; set; }
    public int DesCId { get; set; }
    public bool Auto { get; set; }
    public List<ES_BILinkAgeManualModel> ManualList { get; set; }
}
public class ES_BISettingModel
{
    /// <summary>A new setting with the default title style.</summary>
    public static ES_BISettingModel Init() => new ES_BISettingModel { Title = "", Styles = new ES_SettingStyle().ToJson() };
    public string Title { get; set; }
    public string Styles { get; set; }
    public byte[] Icon { get; set; }
    public string IconPath { get; set; }
}
public class ES_BITableFieldModel
{
    public ES_DataFieldModel DataField { get; set; }
    public int TableFldId { get; set; }
    public int FldId { get; set; }
    public int TableId { get; set; }
    public string Rename { get; set; }
    public int OrderNum { get; set; }
    public int SrcTableFldId { get; set; }
    public int SrcReNodeId { get; set; }
    public string CalFormula { get; set; }
    public int GeoType { get; set; }
    public int SumMode { get; set; }
    public int OrderType { get; set; }
}
public class ES_BITableGeoMatchModel
{
    public int TableFldId { get; set; }
    public string UserGeoName { get; set; }
    public int GeoId { get; set; }
    public string ParentGeoName { get; set; }
    public int ParentGeoId { get; set; }
    public string GeoName { get; set; }
}
public class ES_BITableLogicFldModel
{
    public int LogicId { get; set; }
    public int SrcTableFldId { get; set; }
    public int DesTableFldId { get; set; }
    public string SrcTableFldName { get; set; }
    public string DesTableFldName { get; set; }
}
public class ES_BITableLogicModel
{
    public int LogicId { get; set; }
    public int TableId { get; set; }
    public int SrcTableId { get; set; }
    public int DesTableId { get; set; }
    public List<ES_BITableLogicFldModel> FldList { get; set; } = new();
    public string SrcTableName { get; set; }
    public string DesTableName { get; set; }
}
public class ES_BITableModel
{
    public int TableId { get; set; }
    public string DataView { get; set; }
    public List<ES_BITableFieldModel> FieldList { get; set; }
    public string TableName { get; set; }
    public int ClassId { get; set; }
    public int CreateUserId { get; set; }
    public int BuiltIn { get; set; }
    public string CreateUser { get; set; }
    public int DtId { get; set; }
    public int ObjId { get; set; }
    public string FilterCond { get; set; }
    public string RuleSpec { get; set; }
    public bool GenDataView { get; set; }
    public DateTime CreateTime { get; set; }
    public int DBType { get; set; }
}
public class ES_BITableReFldModel
{
    public int ReId { get; set; }
    public int LTableFldId { get; set; }
    public int RTableFldId { get; set; }
}
public class ES_BITableReGroupModel
{
    public int TableId { get; set; }
    public int GroupId { get; set; }
    public string FilterCond { get; set; }
    public string RuleSpec { get; set; }
    public string Margin { get; set; }
}
public class ES_BITableReNodeModel
{
    public int TableId { get; set; }
    public int NodeTableId { get; set; }
    public ES_BITableModel NodeTable { get; set; }
    public int NodeId { get; set; }
    public int GroupId { get; set; }
    public string Margin { get; set; }
}
public class ES_BITableRelationModel
{
    public int TableId { get; set; }
    public int LNodeId { get; set; }
    public int ReId { get; set; }
    public int RNodeId { get; set; }
    public int LGroupId { get; set; }
    public int RGroupId { get; set; }
    public int ReType { get; set; }
    public List<ES_BITableReFldModel> ReFldList { get; set; } = new();
}
public class ES_BITemplateModel
{
    public string ExcelServerRTID { get; set; }
    public string ExcelServerRCID { get; set; }
    public string ExcelServerWIID { get; set; }
    public ES_TmpModel Template { get; set; }
}
public class ES_BIThemeModel
{
    /// <summary>A new theme with the default extra style.</summary>
    public static ES_BIThemeModel Init() => new ES_BIThemeModel { Styles = new ES_ThemeStyle().ToJson() };
    public int ThemeId { get; set; }
    public string BGPic { get; set; }
    public string ThemeName { get; set; }
    public string TopStyle { get; set; }
    public string LeftNavStyle { get; set; }
    public string PanelStyle { get; set; }
    public string WorkZoneStyle { get; set; }
    public string ComponentTitleStyle { get; set; }
    public string ComponentContentStyle { get; set; }
    public string Styles { get; set; }
    public int IsDefault { get; set; }
    public bool BuiltIn { get; set; }
    public string PreviewPic { get; set; }
    public string ComponentBGPic { get; set; }
    public byte[] PreviewPicImg { get; set; }
    public byte[] BGPicImg { get; set; }
}
public class ES_BIWaterMarkModel
{
    public int Id { get; set; }
    public string Color { get; set; }
    public string WaterWord { get; set; }
    public int FontFamily { get; set; }
    public int FontStyle { get; set; }
    public int Position { get; set; }
    public int FontSize { get; set; }
}
public class ES_BOModel
{
    public int ObjId { get; set; }
    public int BoOrdNum { get; set; }
    public string ObjNo { get; set; }
    public int ObjType { get; set; }
    public int ClassId { get; set; }
    public int OpType { get; set; }
    public string ObjName { get; set; }
    public int QryOnly { get; set; }
    public int CreUId { get; set; }
    public string CreUName { get; set; }
    public int UpdUId { get; set; }
    public string UpdUName { get; set; }
    public DateTime UpdTime { get; set; }
    public DateTime CreTime { get; set; }
}
public class ES_DataFieldModel
{
    public int FldId { get; set; }
    public int BaseType { get; set; }
    public string DataType { get; set; }
    public int DtId { get; set; }
    public string FldName { get; set; }
    public int FldNo { get; set; }
    public string InnerType { get; set; }
    public string RealName { get; set; }
    public int L { get; set; }
    public string expr { get; set; }
    public int IsVirtual { get; set; }
    public string PicType { get; set; }
    public int NotNull { get; set; }
    public int isIdentity { get; set; }
    public int IfPk { get; set; }
    public int IdxId { get; set; }
}
public class ES_DataSourceModel
{
    public int DsId { get; set; }
    public string DsName { get; set; }
    public string LnkServerName { get; set; }
    public int DbmsType { get; set; }
    public string Db { get; set; }
    public string DataSrc { get; set; }
    public int Port { get; set; }
    public string UId { get; set; }
    public string Pwd { get; set; }
    public DateTime CreTime { get; set; }
    public int SubType { get; set; }
    public int DsType { get; set; }
    public int SupportTrans { get; set; }
    public int State { get; set; }
    public int JoinType { get; set; }
}
public class ES_DataTableModel
{
    public string DtName { get; set; }
    public int DtId { get; set; }
    public int DsId { get; set; }
    public string RealName { get; set; }
    public int IsView { get; set; }
    public string Schem { get; set; }
    public bool IsReg { get; set; }
    public string RefName { get; set; }
    public DateTime updTime { get; set; }
    public int updUid { get; set; }
    public string updUname { get; set; }
    public int BuiltIn { get; set; }
    public int State { get; set; }
    public string Catalog { get; set; }
    public string DsName { get; set; }
    public DateTime CreDate { get; set; }
    public string RefNameBak { get; set; }
    public string creUname { get; set; }
    public int IfReadOnly { get; set; }
    public int IfCanMap { get; set; }
    public int creUid { get; set; }
    public int ObjId { get; set; }
}
public class ES_DeptModel
{
    public int DeptId { get; set; }
    public string FullName { get; set; }
    public string Path { get; set; }
    public string DeptName { get; set; }
    public int SuperId { get; set; }
    public string DeptNo { get; set; }
    public string DispName { get; set; }
    public int IsOrg { get; set; }
    public int IsOuter { get; set; }
    public string AdminName { get; set; }
    public int OrdNum { get; set; }
}
public class ES_DtDesignAclModel
{
    public int UserId { get; set; }
    public int TableId { get; set; }
    public int Dgn { get; set; }
    public int Analysis { get; set; }
    public int DtId { get; set; }
    public int Qry { get; set; }
    public int Map { get; set; }
    public int Rewrite { get; set; }
}
public class ES_FillStdModel
{
    public int StdId { get; set; }
    public string StdName { get; set; }
    public string Expr { get; set; }
    public int DtId { get; set; }
    public int StdType { get; set; }
    public int BuiltIn { get; set; }
    public int BuiltInId { get; set; }
    public int DsType { get; set; }
    public string Filter { get; set; }
    public int Mia { get; set; }
    public int CreUId { get; set; }
    public string CreUName { get; set; }
    public int UpdUId { get; set; }
    public string UpdUName { get; set; }
    public int OtherCanUpd { get; set; }
    public string GrpExpr { get; set; }
    public int UseIsNull { get; set; }
    public int ClassId { get; set; }
}
public class ES_RoleModel
{
    public int RoleId { get; set; }
    public int ClassId { get; set; }
    public int BuiltInId { get; set; }
    public int BuiltIn { get; set; }
    public string RoleName { get; set; }
    public string RoleDesc { get; set; }
    public int CreUId { get; set; }
    public string CreUName { get; set; }
    public int UpdUId { get; set; }
    public string UpdUName { get; set; }
    public int OtherCanUpd { get; set; }
    public int CanAssign { get; set; }
    public int HasSuper { get; set; }
    public int SuperRoleId { get; set; }
    public int SuperDeptType { get; set; }
    public int SuperDeptId { get; set; }
    public string RoleSpec { get; set; }
    public int DeptScope { get; set; }
}
public class ES_RtfStdModel
{
    public int StdId { get; set; }
    public int RtfId { get; set; }
    public int No { get; set; }
    public string OpCond { get; set; }
    public string Filter { get; set; }
    public string FilterSpec { get; set; }
    public string FilterSpecListGrp { get; set; }
    public int TreeSeparateFill { get; set; }
    public int ListMultiSel { get; set; }
    public string ListFill { get; set; }
    public int AutoIdGen { get; set; }
    public int NoBindNoId { get; set; }
    public int NewIdBindChg { get; set; }
    public int StdValRefresh { get; set; }
    public int FilterNoMatch { get; set; }
    public int TreeRtnType { get; set; }
    public int UseTypeOf2dBarcode { get; set; }
    public int BarcodeMia { get; set; }
    public int DistinctFromSelf { get; set; }
    public int CheckDescendant { get; set; }
    public int StdMia { get; set; }
}
public class ES_RtfsModel
{
    public decimal GrpNo { get; set; }
    public int RttId { get; set; }
    public int RtfId { get; set; }
    public string RtId { get; set; }
    public int SheetId { get; set; }
    public int StdId { get; set; }
    public int OccurNo { get; set; }
    public int FldId { get; set; }
    public decimal RtfNo { get; set; }
    public string DataRng { get; set; }
    public int Rf { get; set; }
    public int Rt { get; set; }
    public int Cf { get; set; }
    public int Ct { get; set; }
    public int IsIndex { get; set; }
    public string FullName { get; set; }
    public int NotNull { get; set; }
    public decimal IfHidden { get; set; }
    public int NoClear { get; set; }
    public int Locked { get; set; }
    public string FldAlias { get; set; }
    public string FldPrompt { get; set; }
    public decimal HeadMark { get; set; }
    public decimal OrdNo { get; set; }
    public decimal OrdType { get; set; }
    public decimal GrpOrdType { get; set; }
    public int LinkType { get; set; }
    public int LinkRtFld { get; set; }
    public string TreeFilter { get; set; }
    public string TreeFilterSpec { get; set; }
    public string ListGrpSpec { get; set; }
    public int TreeSeparateFill { get; set; }
    public int StdLstIsMultiSel { get; set; }
    public string ListFill { get; set; }
    public int Overprint { get; set; }
    public int NotPrint { get; set; }
    public int IsFindFld { get; set; }
    public int LogUpd { get; set; }
    public int IsMerge { get; set; }
    public int MergeDependFld { get; set; }
    public int InExprWfLink { get; set; }
    public int InExprTmpLock { get; set; }
    public int InExprTmpNotice { get; set; }
    public int StdValRefresh { get; set; }
    public int FldSpecial { get; set; }
    public int StdType { get; set; }
    public int InputFingerPrint { get; set; }
    public int RtnTypeOnFpMatched { get; set; }
    public string RtnOnFpMatched { get; set; }
    public string RtnOnFpMatchFail { get; set; }
    public int ScopeOfFpMatch { get; set; }
    public int RtfIdForFpMatch { get; set; }
    public int FldMeanForFpMatch { get; set; }
    public string LinkOpSpec { get; set; }
    public int FpTmpSource { get; set; }
    public int FpTmpDtId { get; set; }
    public int FpTmpFldId { get; set; }
    public int ShowFldId { get; set; }
    public string DataFormat { get; set; }
}
public class ES_RttsModel
{
    public decimal HasGrp { get; set; }
    public int DtId { get; set; }
    public decimal RttId { get; set; }
    public string RtId { get; set; }
    public decimal SheetId { get; set; }
    public decimal OccurNo { get; set; }
    public int Style { get; set; }
    public decimal Extendable { get; set; }
    public decimal Extendable1 { get; set; }
    public decimal IfHidden { get; set; }
    public decimal Num { get; set; }
    public string Alias { get; set; }
    public decimal Required { get; set; }
}
public class ES_RuleFillModel
{
    public string RuleId { get; set; }
    public int RtfIdDest { get; set; }
    public string Expr { get; set; }
    public int Op { get; set; }
    public int Ord { get; set; }
    public int Num { get; set; }
    public int Locked { get; set; }
}
public class ES_RulesModel
{
    public string SDts { get; set; }
    public string DtName { get; set; }
    public string JoinCond { get; set; }
    public string RuleId { get; set; }
    public string RtId { get; set; }
    public string RuleName { get; set; }
    public string RuleDesc { get; set; }
    public int RuleType { get; set; }
    public string RuleSpec { get; set; }
    public int AppOrder { get; set; }
    public string Op { get; set; }
    public string FilterCond { get; set; }
    public int DbType { get; set; }
    public string TIds { get; set; }
    public int CreUId { get; set; }
    public string CreUName { get; set; }
    public int UpdUId { get; set; }
    public string UpdUName { get; set; }
    public int Ver { get; set; }
    public int UseIsNull { get; set; }
    public int NotAddRcIdRel { get; set; }
    public int AppHide { get; set; }
    public int AppMenu { get; set; }
}
public class ES_SesLogModel : CESType_Session
{
    public string SesId { get; set; }
    public CESTypeConnState Conn { get; set; }
    public bool IsShare { get; set; }
    public Dictionary<int, string> ShareCIds { get; set; } = new();
}
public class ES_StdFldModel
{
    public int FldId { get; set; }
    public int DtId { get; set; }
    public int StdId { get; set; }
    public int Op { get; set; }
    public int IsReturn { get; set; }
    public int OrdType { get; set; }
    public int GrpInList { get; set; }
    public int HiddenInList { get; set; }
    public string DispName { get; set; }
    public int Num { get; set; }
    public int IsFilter { get; set; }
    public int TreeId { get; set; }
    public int TreeFldId { get; set; }
    public int DispTotal { get; set; }
}
public class ES_SysInfoModel
{
    public int Id { get; set; }
    public string Version { get; set; }
    public int UseSmtp { get; set; }
    public string SmtpServer { get; set; }
    public int SmtpPort { get; set; }
    public int SmtpAuth { get; set; }
    public int SmtpUseSsl { get; set; }
    public int SmtpMaxNum { get; set; }
    public string EmailSender { get; set; }
    public string EmailAddress { get; set; }
    public string EmailPassword { get; set; }
    public int UseSms { get; set; }
    public int UseIm { get; set; }
    public string Spec { get; set; }
    public string SysPwd { get; set; }
    public int TimeOut { get; set; }
    public string LoginNewsUrl { get; set; }
    public string LoginTitle { get; set; }
    public int UseOtpAuth { get; set; }
    public string OtpConfName { get; set; }
    public int SavePwd { get; set; }
    public int UseNfs { get; set; }
    public string LoginWindowCaption { get; set; }
    public int RegUserEnabled { get; set; }
    public int ResetPwd { get; set; }
    public int HasLoginTitle { get; set; }
}
/// <summary>A folder row (ES_TmpClass): 005's ESTmpClass, which ESTmpClassRepo takes.</summary>
public class ES_TmpClassModel : ESBaseII.ESTmpClass
{
}
public class ES_TmpModel
{
    public int ObjId { get; set; }
    public string RtId { get; set; }
    public string RtNo { get; set; }
    public string RtName { get; set; }
    public int State { get; set; }
    public int ClassId { get; set; }
    public int CreUId { get; set; }
    public string CreUName { get; set; }
    public int UpdUId { get; set; }
    public string UpdUName { get; set; }
    public int QryOnly { get; set; }
    public int IfCheckOut { get; set; }
    public int CheckOutBy { get; set; }
    public string CheckOutByName { get; set; }
    public string CheckOutBySesId { get; set; }
    public int ProtectType { get; set; }
    public string RtPwd { get; set; }
    public int IfLockByExp { get; set; }
    public string LockExpText { get; set; }
    public string LockExpSpec { get; set; }
    public int LockDependDate { get; set; }
    public int IfMakeWeb { get; set; }
    public int Ver { get; set; }
    public int IndexType { get; set; }
    public string IndexDesc { get; set; }
    public string IndexSpec { get; set; }
    public int HasNoticeExp { get; set; }
    public int FileFormat { get; set; }
    public int IsCaxForm { get; set; }
    public int HasGrp { get; set; }
    public int IfLockDeleteByExp { get; set; }
    public string LockDeleteExpText { get; set; }
    public string LockDeleteExpSpec { get; set; }
    public int LockDeleteDependDate { get; set; }
    public int OrdNum { get; set; }
    public string LockDts { get; set; }
    public string LockJoinCond { get; set; }
    public string LockDeleteDts { get; set; }
    public string LockDeleteJoinCond { get; set; }
}
public class ES_UserModel
{
    public int UserId { get; set; }
    public ESUserRoles Roles { get; set; }
    public string UserName { get; set; }
    public string UserLogin { get; set; }
    public string DispName { get; set; }
    public string DeptName { get; set; }
    public int DeptId { get; set; }
    public string MobilePhone { get; set; }
}
public class ES_ViewClassModel
{
    public int Id { get; set; }
    public int SuperId { get; set; }
    public string Name { get; set; }
}
public class ES_ViewTableModel
{
    public int DtId { get; set; }
    public string BaseTables { get; set; }
    public string CreateStmt { get; set; }
    public int DirectSql { get; set; }
    public string SelectStmt { get; set; }
    public string filter { get; set; }
    public string JoinCond { get; set; }
    public string Remark { get; set; }
    public string ViewDesc { get; set; }
    public int ClassId { get; set; }
    public int useIsNull { get; set; }
}
public class ES_WfTaskModel
{
    public int TType { get; set; }
    public string TName { get; set; }
    public int TId { get; set; }
    public int PId { get; set; }
    public string RtId { get; set; }
    public string TDesc { get; set; }
    public string ShapeName { get; set; }
    public int Flag { get; set; }
    public int IfReadOnly { get; set; }
    public int IfSendSms { get; set; }
    public int IfSendEmail { get; set; }
    public int CanReturn { get; set; }
    public int PIdNew { get; set; }
    public string RtIdNew { get; set; }
    public int TIdNew { get; set; }
    public int JointType { get; set; }
    public int JointNum { get; set; }
    public int JointNumType { get; set; }
    public int IfJointData { get; set; }
    public int QuickOpen { get; set; }
    public string SaveCaption { get; set; }
    public string SavePrompt { get; set; }
    public int DelFlag { get; set; }
    public int CommitByDataWriter { get; set; }
    public int LogoutAfterCommit { get; set; }
    public int SaveRetData { get; set; }
    public int BackData { get; set; }
    public int NoTempSave { get; set; }
    public int PrtEnabled { get; set; }
    public int CanBatchDealWi { get; set; }
    public int PrtReadEnabled { get; set; }
}

public class ES_RoleClassModel
{
    public int ClassId { get; set; }
    public string ClassName { get; set; }
    public string FullName { get; set; }
    public int SuperId { get; set; }
    public int OrdNum { get; set; }
    public string Path { get; set; }
    public DateTime UpdTime { get; set; }
}
