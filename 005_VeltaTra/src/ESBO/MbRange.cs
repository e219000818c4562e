using System.Collections.Generic;

    // Struct定义
    public class FldIdNames
    {
        /// <summary>
        /// 字段ID串
        /// </summary>
        public string FldIds;

        /// <summary>
        /// 字段名称串
        /// </summary>
        public string FldNames;

        /// <summary>
        /// 字段T串
        /// </summary>
        public string Totals;

        /// <summary>
        /// 字段宽度串
        /// </summary>
        public string Widths;
    }

    public class MbRange
    {
        /// <summary>
        /// 组件ID
        /// </summary>
        public int RangeId { get; set; }

        /// <summary>
        /// 页ID
        /// </summary>
        public int PageId { get; set; }

        /// <summary>
        /// 是否显示标题：0-不显示，1-显示
        /// </summary>
        public int RangeShowTitle { get; set; }

        /// <summary>
        /// 组件标题
        /// </summary>
        public string RangeTitle { get; set; }

        /// <summary>
        /// 标题页ID，以便链接
        /// </summary>
        public int TabId { get; set; }

        /// <summary>
        /// 显示记录：0-不显示，1-显示
        /// </summary>
        public Enum_RangeShowType ShowType { get; set; }

        public int RangeOrder { get; set; }

        public int ListId { get; set; }

        public List<MbRangeItem> Items { get; set; }

        public MbList DetailList { get; set; }

        /// <summary>
        /// 0-否，1-是
        /// </summary>
        public int AutoExpend { get; set; }

        /// <summary>
        /// 标题在页面上的样式，样式的名称，例如：lab1,lab2,lab3...begin like 
        /// </summary>
        public string TitleStyle { get; set; }

        public int ScenarioId { get; set; }

        /// <summary>
        /// 0-默认方式，任何数量的记录都呈现m(横向)×m*n(纵向)的方式。1-按照模板输入的方式，大于默认数量时，该层进行分页。
        /// </summary>
        public int RecLayout { get; set; }

        public int HideLabel { get; set; }

        /// <summary>
        /// 列在一层中的数量
        /// </summary>
        public int ColNumEachNum { get; set; }

        /// <summary>
        /// 字段标题相对于字段的位置，0-左(缺省)，1-上
        /// </summary>
        public Enum_RangeFldTitlePos FldTitlePos { get; set; }

        /// <summary>
        /// 第一列形式的ker
        /// </summary>
        public int FstRowLabel { get; set; }

        /// <summary>
        /// 0---全部展开，1---全部折叠，2---两级折叠
        /// </summary>
        public int DftState { get; set; }

        /// <summary>
        /// 组件左侧固定列的列数
        /// </summary>
        public int LeftFixColNum { get; set; }

        /// <summary>
        /// 组件列表类型显示时，显示为标题的字段，系统在用户选择该组件时找出对应的字段值
        /// </summary>
        public int ListTitleFldId { get; set; }

        /// <summary>
        /// 列表展现的列
        /// </summary>
        public string FldsInList { get; set; }

        /// <summary>
        /// 表格展现的列
        /// </summary>
        public string FldsInGrid { get; set; }

        /// <summary>
        /// 字体
        /// </summary>
        public int FontSize { get; set; }

        /// <summary>
        /// 标记虚线，样式：progress_tiaoxian1
        /// </summary>
        public int CrossMark { get; set; }

        /// <summary>
        /// 行样式：{"backgroundColor":"#dbf623","fontColor":"#000000"}
        /// </summary>
        public string Style { get; set; }

        /// <summary>
        /// 存货列表多维度字段用什么方式呈现
        /// </summary>
        public Enum_MbInventoryMultiFldArrange MultiFldArrange { get; set; }

        /// <summary>
        /// 是否显示组件页
        /// </summary>
        public bool ContainTitle { get; set; }
    }
