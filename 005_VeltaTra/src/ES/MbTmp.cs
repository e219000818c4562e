namespace ES
{
    /// <summary>
    /// 移动端模板
    /// </summary>
    public class MbTmp
    {
        /// <summary>
        /// 主键Id
        /// </summary>
        public string RtId { get; set; }
        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// 索引,多个用逗号隔开，格式为<T表id.F字段id>
        /// </summary>
        public string IndexSpec { get; set; }
        /// <summary>
        /// 索引名称，格式为[表名.字段名]
        /// </summary>
        public string IndexDesc { get; set; }
        /// <summary>
        /// 是否只显示已填写的字段
        /// </summary>
        public bool OnlyShowCompletedFlds { get; set; }
    }
}
