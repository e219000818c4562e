// MiviBex.Model: request, answer and style objects of the BI pages.
using MiviBex.Common;

namespace MiviBex.Model
{
    /// <summary>The caller of a request: user id, token, platform and the session row.</summary>
    public class BaseModel
    {
        public int UID { get; set; }
        public string Token { get; set; }
        public int Platform { get; set; }
        public ES_SesLogModel UserModel { get; set; }
    }

    /// <summary>An answer with data: status and msg as RetInfo, plus data.</summary>
    public class RetModel<T> : RetInfo
    {
        public T data { get; set; }
        public RetModel(T data) : base(ErrCode.Successful) { this.data = data; }
        public RetModel(int status, string msg, T data) : base(status, msg) { this.data = data; }
    }

    /// <summary>An outside table offered for registration.</summary>
    public class TsRegModel
    {
        public string DtName { get; set; }
        public string RealName { get; set; }
    }

    /// <summary>A field picked for a board made automatically from a dataset.</summary>
    public class AutoCreateFld
    {
        public int fld { get; set; }
        public string fldname { get; set; }
        public int fldtype { get; set; }
        public int sum { get; set; }
    }

    /// <summary>A filter component's value sent with a chart request.</summary>
    public class FilterWhere
    {
        public int CId { get; set; }
        public string Value { get; set; }
    }

    /// <summary>A component's place on the board grid.</summary>
    public class MarginModel
    {
        public int col { get; set; }
        public int row { get; set; }
        public int sizex { get; set; }
        public int sizey { get; set; }
        public string ToJson() => ConvertHelper.ToJson(this);
    }

    /// <summary>The colour and axis of one quota field of a chart (ES_BIComponent.ChartColor holds a list).</summary>
    public class ES_BIChartColor
    {
        public int AFId { get; set; }
        public string Color { get; set; }
        public string FontColor { get; set; }
        public string ChartType { get; set; }
        public int AxisIndex { get; set; }
        public int AxisMaxVal { get; set; }
    }

    /// <summary>The component style kept as JSON in ES_BIComponent.Styles.</summary>
    public class ES_BIComponentStyle
    {
        public string BGColor { get; set; }
        public int FontSize { get; set; }
        public int ChartPageSize { get; set; }
        public int ChartSpanSize { get; set; }
        public int YAxisLeft { get; set; }
        public int XAxisBottom { get; set; }
        public int YAxisLabelRotate { get; set; }
        public int XAxisLabelRotate { get; set; }
        public int YAxisLabelMargin { get; set; }
        public int XAxisLabelMargin { get; set; }
        public string MinVal { get; set; }
        public string MaxVal { get; set; }
        public int TableMergeCell { get; set; }
        public int TableHeadLeft { get; set; }
        public int XAxisDirect { get; set; }
        public string QuotaShowPos { get; set; }
        public int SliderPos { get; set; }
        public int HSliderPos { get; set; }
        public int AlwaysShowSlider { get; set; }
        public int TableHeadFix { get; set; }
        public int TableColFix { get; set; }
        public int TableLeftFixColNum { get; set; }
        public int ScrollSpeed { get; set; }
        public int TableColWidthAuto { get; set; }
        public string TableColWidthPercent { get; set; }
        public string YAxisFormatter { get; set; }
        public string YAxisFormatter2 { get; set; }
        public string TableBGColor { get; set; }
        public string TableHeadBGColor { get; set; }
        public string TableFootBGColor { get; set; }
        public string ToJson() => ConvertHelper.ToJson(this);
    }

    /// <summary>The style of an analysed field kept as JSON in ES_BIAnalyseFld.Styles.</summary>
    public class ES_AnalyseFldStyle
    {
        public string TextAlign { get; set; }
        public string VerticalAlign { get; set; }
        public int BarStack { get; set; }
        public string ToJson() => ConvertHelper.ToJson(this);
    }

    /// <summary>The extra theme style kept as JSON in ES_BITheme.Styles.</summary>
    public class ES_ThemeStyle
    {
        public int ComponentBorderWidth { get; set; }
        public string ComponentBorderColor { get; set; }
        public string ToJson() => ConvertHelper.ToJson(this);
    }

    /// <summary>The title style kept as JSON in ES_BISetting.Styles.</summary>
    public class ES_SettingStyle
    {
        public string FontFamily { get; set; }
        public string FontSize { get; set; }
        public string FontStyle { get; set; }
        public string Color { get; set; }
        public string ToJson() => ConvertHelper.ToJson(this);
    }
}

namespace MiviBex.Model.BIFilter
{
    /// <summary>The field, group-by and join lists of a quick-calculation subquery.</summary>
    public class FastCalModel
    {
        public string Fields { get; set; }
        public string Groupbys { get; set; }
        public string Joins { get; set; }
    }

    /// <summary>The conditions one linked component puts on another.</summary>
    public class LinkageFilterModel
    {
        public int SrcCId { get; set; }
        public string SrcCTitle { get; set; }
        public List<string> SpecWhere { get; set; } = new();
        public List<string> CondWhere { get; set; } = new();
    }

    /// <summary>Field ids that stand for no table field.</summary>
    public enum SystemVariable
    {
        All = -1,
    }
}
