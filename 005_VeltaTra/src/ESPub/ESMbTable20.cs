using System.Collections.Generic;

namespace ESPub
{
    /// <summary>
    /// Rt+Dt+Bt+Rtf的业务对象。
    /// </summary>
    public class ESMbTable20
    {
        /// <summary>
        /// Rtid
        /// </summary>
        public string RtId { get; set; }
        /// <summary>
        /// RttId
        /// </summary>
        public int RttId { get; set; }
        /// <summary>
        /// 表名
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// 表记录方式：0=多行，1=单行
        /// </summary>
        public int Style { get; set; }
        /// <summary>
        /// 属性值列表
        /// </summary>
        public List<ESMbField20> Fields { get; set; }
    }
}
