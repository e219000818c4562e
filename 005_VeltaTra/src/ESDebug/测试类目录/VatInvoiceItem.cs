namespace ESDebug.测试类目录
{
    /// <summary>
    /// One line of a VAT invoice. All amounts are kept as strings exactly as read.
    /// </summary>
    public class VatInvoiceItem
    {
        /// <summary>
        /// 行号
        /// </summary>
        public string LineNo { get; set; }
        /// <summary>
        /// 项目名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 规格型号
        /// </summary>
        public string Spec { get; set; }
        /// <summary>
        /// 单位
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// 数量
        /// </summary>
        public string Quantity { get; set; }
    
        /// <summary>
        /// 单价
        /// </summary>
        public string UnitPrice { get; set; }
        /// <summary>
        /// 金额
        /// </summary>
        public string AmountWithoutTax { get; set; }
        /// <summary>
        /// 税率
        /// </summary>
        public string TaxRate { get; set; }
        /// <summary>
        /// 税额
        /// </summary>
        public string TaxAmount { get; set; }
    }
}
