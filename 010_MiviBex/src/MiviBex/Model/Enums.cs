// MiviBex.Model: the kinds the BI tables store as numbers, written from their callers (the numbers
// the pages and 014 compare with).
namespace MiviBex.Model;

public enum RAZOR_ChartType { NONE = 0, TABLE = 1, LIST = 2, PIVOT = 3, BAR = 4, LINE = 5, LINEAREA = 6, SCATTER = 7, PIE = 8, FUNNEL = 9, GAUGE = 10, AREA = 11, GEOMAP = 12, PICTORIAL_BAR = 13, WORDCLOUD = 17, CALENDAR = 18, GANTT = 19 }
public enum RAZOR_Axis { BEHAVE = 1, HANDLE = 2, CFLD = 3, PROGRESS = 4 }
public enum RAZOR_SumMode { NONE = 0, SUM = 1, AVG = 2, MAX = 3, MIN = 4, COUNT = 5, MEDIAN = 6, VAR = 7, STDEV = 8 }
public enum RAZOR_DateGroupType { YEAR = 1, QUARTER = 2, MONTH = 3, DAY = 4, HOUR = 5, MINUTE = 6, SECOND = 8 }
public enum RAZOR_FastCalMode { CUR_SUM = 1, CUR_AVG = 2, NEXT_SUM = 3, NEXT_AVG = 4, GRP_MAX = 5, GRP_MIN = 6, ALL_MAX = 7, ALL_MIN = 8, GROUP_SUM = 9, TOTAL_SUM = 10 }
public enum RAZOR_OrderType { ASC = 1, DESC = 2 }
public enum RAZOR_DrillType { TREE = 1, CODE_RANGE = 2 }
public enum RAZOR_DateFilterType { SINGLE_FLD = 1, MULT_FLD = 2, YEAR = 3, QUARTER = 4, MONTH = 5, DATE_RANGE = 6, MONTH_RANGE = 7, YEAR_MONTH_RANGE = 8 }
public enum RAZOR_EChartStyle { DIV = 0, BAR_BASE_NORMAL = 1, BAR_BASE_STACK = 2, BAR_H_BASE_NORMAL = 3, BAR_H_BASE_STACK = 4 }
public enum RAZOR_StaticType { NONE = 0, TEXT = 1, PIC = 2, BUTTON = 4 }
public enum RAZOR_Type { ANALYSE = 0, FILTER = 1, BTN = 2 }
public enum RAZOR_FilterType { NONE = 0 }
public enum RAZOR_SelFilterType { SELECT = 1 }
public enum RAZOR_StaticButtonType { NORMAL = 0 }
public enum RAZOR_StaticButtonClick { FILTER = 1 }
public enum RAZOR_EButtonStyle { TEXT1 = 1 }
public enum RAZOR_JsonBaseType { DateTime = 3 }
public enum EBIComponentType { Static = 1, Chart = 2 }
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
    public enum ComponentTypes { Static = 1, Chart = 2, Button = 3 }
}

public static class ESEnums
{
    public enum BITableFieldBaseType { NumberType = 1, TxtType = 2, DateTimeType = 3 }
    public enum BITableSumMode { NoSum = 0 }
}
