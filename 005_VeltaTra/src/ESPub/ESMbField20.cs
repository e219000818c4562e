namespace ESPub
{
    /// <summary>
    /// Rt+Dt+Bt字段（ES_v_MbField20）的业务对象。
    /// </summary>
    public class ESMbField20
    {
        /// <summary>
        /// RtfId
        /// </summary>
        public int RtfId { get; set; }
        /// <summary>
        /// 字段名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// 是否隐藏
        /// </summary>
        public bool Hidden { get; set; }
    }
}
