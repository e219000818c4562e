using ESPub;
using System.Collections.Generic;

namespace ESPub
{
    /// <summary>
    /// 图表
    /// </summary>
    public class MbChart
	{       
        /// <summary>
        /// ChartId
        /// </summary>
        public int ChartId { get; set; }
        /// <summary>
        /// PageId
        /// </summary>
        public int PageId { get; set; }
        /// <summary>
        /// RangeId
        /// </summary>
        public int RangeId { get; set; }
        /// <summary>
        /// TabId
        /// </summary>
        public int TabId { get; set; }
        /// <summary>
        /// ShowTitle
        /// </summary>
        public int ShowTitle { get; set; }
        /// <summary>
        /// Title
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// ChartType
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// 展示时需要互换数据行列
        /// </summary>
        public int Exchange { get; set; }
        /// <summary>
        /// Ind
        /// </summary>
        public int Ind { get; set; }
        /// <summary>
        /// Style
        /// </summary>
        public string Style { get; set; }
        /// <summary>
        /// 图表数据项
        /// </summary>
        public List<MbChartItem> Items { get; set; }
    }
}
