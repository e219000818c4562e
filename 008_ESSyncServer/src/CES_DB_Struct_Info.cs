/// <summary>
/// Enumerations of database check results and kinds, compatibility modes, document-to-record
/// matching, date filter ranges, data repair operations, sort field uses and workflow enablement.
/// Several enums add alias names that share a value with an earlier member, so one stored number
/// can print under either name.
/// </summary>
public enum CesEnum_DBCheckState
{
    Succ=0,
    Fail=1,
    Normal = Succ, Abnormal = Fail,
}

public enum CesEnum_DBCheckType
{
  SysIdx=0,  // ES出具的标准ES编码 主键索引
  SquareBrackets=1,  // 方括号问题
  SysView=2,   // ES出具的视图结构
  CustomView=3   // 用户自定义视图
}

public enum CesEnum_DBCompatibilityMode
{
    NotGet = 0,
    Oracle = 1,
    MySql = 2,
    Normal = NotGet,
}

/// <summary>
/// 用这种方式来完成表格是 1：1：1 对应 还是 1：1：n对应
/// </summary>
public enum CesEnum_DocMatch
{
    EveryDocHasOneRc=0,
    EveryRevisionHasOneRc=1,
    DocMatch_RcId = EveryDocHasOneRc, DocMatch_RcIdRev = EveryRevisionHasOneRc,
    ESEnum_DM_MATCH_ALL = EveryDocHasOneRc,
}

public enum CesEnum_FilterDateType
{
  CesUserDefined=0,
  CesToday=1,
  CesYesterday=2,
  CesWeek=3,
  CesMonth=4,
  CesQuarter=5,
  CesYear=6,
  CesTomorrow=7,
  CesLastWeek=8,
  CesWithin3days=9,
  CesWithin2weeks=10,
  CesWithin2months=11,
  CesWithin6months=12,
  CesNoDate = CesUserDefined,
  Custom = CesUserDefined, All = CesUserDefined, today = CesToday, yesterday = CesYesterday, week = CesWeek,
  month = CesMonth,
}

public enum CesEnum_RepairDataOp
{
    Repair=0,
    Del=1
}

public enum CesEnum_SortFldUseType
{
    Std=0,
    Rule=1,
    Tmp=2
}

public enum CesEnum_WfEnable
{
    /// <summary>
    /// NoWf (-1) is a third state besides the 0/1 pair No and Yes.
    /// </summary>
    NoWf=-1,
    No=0,
    Yes=1
}
