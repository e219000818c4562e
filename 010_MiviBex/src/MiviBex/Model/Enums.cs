// MiviBex.Model: the kinds the BI tables store as numbers (the numbers
// the pages and 014 compare with).
namespace MiviBex.Model;

// Chart kinds as the pages compare them (_ToolZoom's switch: 4 bar, 5 line, 6 scatter, 7 pie, 9 gauge,
// 12 funnel, 16 area; the controllers: 1 table, 2 pivot, 3 list, 8 map, 18/19 calendar and Gantt).
public enum RAZOR_ChartType { NONE = 0, TABLE = 1, PIVOT = 2, LIST = 3, BAR = 4, LINE = 5, SCATTER = 6, PIE = 7, GEOMAP = 8, GAUGE = 9, FUNNEL = 12, LINEAREA = 15, AREA = 16, WORDCLOUD = 17, CALENDAR = 18, GANTT = 19, PICTORIAL_BAR = 20 }
public enum RAZOR_Axis { BEHAVE = 1, HANDLE = 2, CFLD = 3, PROGRESS = 4 }
public enum RAZOR_SumMode { NONE = 0, SUM = 1, AVG = 2, MAX = 3, MIN = 4, COUNT = 5, MEDIAN = 6, VAR = 7, STDEV = 8 }
public enum RAZOR_DateGroupType { YEAR = 1, QUARTER = 2, MONTH = 3, DAY = 4, HOUR = 5, MINUTE = 6, SECOND = 8 }
public enum RAZOR_FastCalMode { CUR_SUM = 1, CUR_AVG = 2, NEXT_SUM = 3, NEXT_AVG = 4, GRP_MAX = 5, GRP_MIN = 6, ALL_MAX = 7, ALL_MIN = 8, GROUP_SUM = 9, TOTAL_SUM = 10 }
public enum RAZOR_OrderType { ASC = 1, DESC = 2 }
public enum RAZOR_DrillType { TREE = 1, CODE_RANGE = 2 }
public enum RAZOR_DateFilterType { SINGLE_FLD = 1, MULT_FLD = 2, YEAR = 3, QUARTER = 4, MONTH = 5, DATE_RANGE = 6, MONTH_RANGE = 7, YEAR_MONTH_RANGE = 8 }
public enum RAZOR_EChartStyle { DIV = 0, BAR_BASE_NORMAL = 1, BAR_BASE_STACK = 2, BAR_H_BASE_NORMAL = 3, BAR_H_BASE_STACK = 4 }
public enum RAZOR_StaticType { NONE = 0, TEXT = 1, PIC = 2, BUTTON = 4 }
// Component kinds: 1 static (texts, pictures, buttons), 2 filter, 3 analysis (exported, drilled).
public enum RAZOR_Type { BTN = 1, FILTER = 2, ANALYSE = 3 }
public enum RAZOR_FilterType { NONE = 0 }
public enum RAZOR_SelFilterType { SELECT = 1 }
public enum RAZOR_StaticButtonType { NORMAL = 0 }
public enum RAZOR_StaticButtonClick { FILTER = 1 }
public enum RAZOR_EButtonStyle { TEXT1 = 1 }
public enum RAZOR_JsonBaseType { DateTime = 3 }
public enum EBIComponentType { Static = 1, Chart = 3 }
public enum EAclAuthBy { Role = 0, OrganUser = 1 }
public enum DataSourceType { Upload = 100, HBase = 101 }
public enum EditionFunction { BigData = 8 }

/// <summary>Quick-calculation numbers past RAZOR_FastCalMode: the rate kinds lie between them.</summary>
public static class BI_FCMType
{
    public const int SumRate = 10;
    public const int GmRate = 20;
}

public static class ESEnumType
{
    public enum ComponentTypes { Static = 1, Button = 1, Chart = 3 }
}

public static class ESEnums
{
    public enum BITableFieldBaseType { NumberType = 1, TxtType = 2, DateTimeType = 3 }
    public enum BITableSumMode { NoSum = 0 }
}
