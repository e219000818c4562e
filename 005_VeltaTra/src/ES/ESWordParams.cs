/*
 * Defines a template parameter and its list, with conversion to and from XML. ToXml writes each
 * parameter as a param element under wordParams and embeds its standard XML as a child. FromXml
 * clears the list and rebuilds it from such an element, reading the first child element back as
 * the standard XML. In the list, parameters are keyed by ParamName.
 */
using System.Xml;

namespace ES
{
    /// <summary>
    /// 业务对象引用模板参数定义
    /// </summary>
    public class ESWordParam
    {
        /// <summary>
        /// 参数Id
        /// </summary>
        public int ParamId = 0;
        /// <summary>
        /// 业务对象定义Id
        /// </summary>
        public string RtId;
        /// <summary>
        /// 参数名
        /// </summary>
        public string ParamName;
        /// <summary>
        /// 参数说明
        /// </summary>
        public string ParamDesc;
        /// <summary>
        /// 参数类型
        /// </summary>
        public int ParamType = 0;
        /// <summary>
        /// 参数序号
        /// </summary>
        public int ParamNo = 0;
        /// <summary>
        /// 标准Id
        /// </summary>
        public int StdId = 0;
        /// <summary>
        /// 标准名
        /// </summary>
        public string StdName;
        /// <summary>
        /// 标准类型
        /// </summary>
        public CESEnum_StdType StdType;
        /// <summary>
        /// 标准全文
        /// </summary>
        internal string StdXml_ = "";
        /// <summary>
        /// 是否允许多行输入
        /// </summary>
        public bool MultiLine = false;
        /// <summary>
        /// 列表选择时填入内容拼接公式
        /// </summary>
        public string ListFill = "";
        /// <summary>
        /// 列表选择时填入内容说明
        /// </summary>
        public string ListFillDesc = "";
    }
    /// <summary>
    /// 业务对象引用模板参数定义
    /// </summary>
    public class ESWordParams : BOList<ESWordParam>
    {
        /// <summary>
        /// 将所有参数转换为Xml文本
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            XmlDocument doc_ = new XmlDocument();

            XmlElement oParams = doc_.CreateElement("wordParams");

            XmlElement oItem = null;

            ESWordParam oParam = null;

            // Parameters are written in list order, so FromXml rebuilds them in the same order.
            for (int i = 0; i < Count; i++)
            {
                oParam = Item(i);

                oItem = doc_.CreateElement("param");

                // ParamId, RtId and the standard fields are not written, so FromXml
                // cannot restore them.
                oItem.SetAttribute("paramName", oParam.ParamName);

                oItem.SetAttribute("paramDesc", oParam.ParamDesc);

                oItem.SetAttribute("paramType", oParam.ParamType.ToString());

                oItem.SetAttribute("paramNo", oParam.ParamNo.ToString());

                oItem.SetAttribute("MultiLine", oParam.MultiLine ? "1" : "0");
                oItem.SetAttribute("ListFill", oParam.ListFill);
                oItem.SetAttribute("ListFillDesc", oParam.ListFillDesc);

                if (!string.IsNullOrEmpty(oParam.StdXml_))
                {
                    //标准全文

                    doc_.LoadXml(oParam.StdXml_);
                    // The standard text is parsed with the same XmlDocument, which replaces that
                    // document's content, and its root element is then moved under the param
                    // element. StdXml_ must be well-formed XML with a single root, or LoadXml
                    // throws.
                    oItem.AppendChild(doc_.DocumentElement);
                }



                oParams.AppendChild(oItem);
            }

            // Returns only the wordParams element's markup. The element is never attached to doc_.
            return oParams.OuterXml;
        }

        /// <summary>
        /// 将Xml文档节点转换为本类对象。
        /// </summary>
        /// <param name="node">Xml节点。</param>
        /// <returns>布尔值,true操作成功；false 操作失败</returns>
        public bool FromXml(XmlElement node)
        {
            try
            {
                // Because the list is cleared first, a failure part-way leaves only the parameters
                // read so far.
                Clear();

                ESWordParam oParam = null;

                // Each child must be an element. A text or comment child fails the cast, which
                // ends in the catch and returns false.
                foreach (XmlElement oItem in node.ChildNodes)
                {
                    oParam = new ESWordParam();
                    oParam.ParamName = Pubfunc.getNodeAttr(oItem, "paramName", "");
                    oParam.ParamDesc = Pubfunc.getNodeAttr(oItem, "paramDesc", "");
                    oParam.ParamType = Pubfunc.getNodeAttr(oItem, "paramType", 0);
                    oParam.ParamNo = Pubfunc.getNodeAttr(oItem, "paramNo", 0);
                    // MultiLine is stored as 1 or 0, and only 1 reads back as true.
                    oParam.MultiLine = Pubfunc.getNodeAttr(oItem, "MultiLine", 0) == 1;
                    oParam.ListFill = Pubfunc.getNodeAttr(oItem, "ListFill", "");
                    oParam.ListFillDesc = Pubfunc.getNodeAttr(oItem, "ListFillDesc", "");
                    // Only a first child that is an element is taken as the standard XML; later
                    // children are ignored.
                    if (oItem.FirstChild is XmlElement)
                        oParam.StdXml_ = oItem.FirstChild.OuterXml;

                    // Added with id 0 since the XML carries no ParamId.
                    Add(oParam.ParamName, oParam, 0);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
