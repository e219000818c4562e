using ESPub;

namespace ESPub
{
    /// <summary>
    /// 图表(明细)
    /// </summary>
    public class MbChartItem
	{       
        /// <summary>
        /// 编号
        /// </summary>
        public int ItemId { get; set; }
        /// <summary>
        /// 图表编号
        /// </summary>
        public int ChartId { get; set; }
        /// <summary>
        /// 字段id
        /// </summary>
        public int RtfId { get; set; }
        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// 项目类型
        /// </summary>
        public string Type { get; set; }
    }
}
