/*
 * Holds the settings of an attached field of a runtime table and converts them to and from an
 * AttchField XML element. ToXml writes either the name of a bound table field, when BindRtfId is
 * set, or the data format plus link settings. FromXml reads the element back and turns a bound
 * field's name into its Id by searching the table passed in. LinkType and FldLinks both go through
 * the one ESRtFldLinks instance held in m_oFldLinks.
 */
using System.Linq;
using System.Xml;

public class ESAttchField : BOItem//2011-9-26 单独成类，不依附在ESField下，ESField其实就是属于实体表下的字段
{
    /// <summary>
    /// this.Id是attach
    /// </summary>
    public int Id;
    public int RttId;
    public int DtId;
    public int FldId;
    public string RtId = "";
    /// <summary>
    /// 对应于BO的DisplayName，现在不得重名
    /// </summary>
    public string FullName = "";
    /// <summary>
    /// 对应于BO的FldName，现在不得重名，仅在特生产中有用，用于自动将带了附属字段的数据录进去
    /// </summary>
    public string Name = "";
    /// <summary>
    /// 附属字段类型0：串连名称；1：串连表达式，使用固定格式[RT.NAME]；2：串连联系表达， SELECT [RT.NAME] FROM .....同时支付将当前值带到表达式执行环境；3：SQL语句， SELECT * FROM XXX WHERE ID = [%VALUE%]  同时支付将当前值带到表达式执行环境；4：将查找得到的数据整个一行录入至本对象（ES_Case）， 格式与当前值格式一致，%VALUE%为一个以NAME=VALUE,NAME1=VALUE1的格式传带四处；'5：Select FldName From Table Where AAA = [%VALUE%] Join RelaName On .... 开启主键字段选择模式
    /// </summary>
    public CESEnum_AttchFldType AttchType;
    public string Dt = "";
    /// <summary>
    /// 使用AttchType 5时的联系规则，其中外联名为：D；前行表是：A
    /// </summary>
    public string JoinCond = "";
    public string AttchExpr = "";
    public string AttchExprSpec = "";
    public string DataFormat = "";
    public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeString;
    public CESEnum_SpecialBaseType SpecialBaseType = CESEnum_SpecialBaseType.str;
    public int No;
    public bool DataEncrypt;//2011-11-11
    public bool DataDecrypt;//2011-11-11
    public bool IsFindFld;//2011-12-29，是否启用
    /// <summary>
    /// 0 means unbound; otherwise the Id of a field in the owning table's Fields, which ToXml
    /// writes out by name.
    /// </summary>
    public int BindRtfId;
    /// <summary>
    /// True only when DataEncrypt is true and DataDecrypt is false.
    /// </summary>
    public bool Asterisk { get { return DataEncrypt && ! DataDecrypt; } }
    /// <summary>
    /// 最新添加，对应联动（跳转）的链接表ID。
    /// 取值为0表示不链接，取值为 > 0表示链接到指定的head表
    /// </summary>
    public int LinkId;
    /// <summary>
    /// 最新添加，对应于联动（跳转）的链接方式（两种：按ID，按条件）
    /// </summary>
    public Enum_LinkType LinkType
    {
        get { return this.m_oFldLinks.LinkType; }
        set { this.m_oFldLinks.LinkType = value; }
    }
    /// <summary>
    /// 最新添加，对应联动（跳转）的链接集合，可含多个链接
    /// </summary>
    public ESRtFldLinks FldLinks { get { return m_oFldLinks; } }
    public string OpCondSpecLinkRt = "";
    private ESRtFldLinks m_oFldLinks = new ESRtFldLinks();

    internal override void AfterSave_()
    {
        // Marks the item as present in the database once a save completes.
        this.ExistsInDB = true;
    }
    internal XmlElement ToXml(XmlDocument xml, ESRtTable tab)
    {
        XmlElement el = xml.CreateElement("AttchField");
        el.SetAttribute("Name", this.Name);
        el.SetAttribute("AttchType", ((int)this.AttchType).ToString());
        el.SetAttribute("Dt", this.Dt);
        el.SetAttribute("JoinCond", this.JoinCond);
        el.SetAttribute("AttchExpr", this.AttchExpr);
        el.SetAttribute("No", this.No.ToString());
        // Booleans are written as 1 or 0, and FromXml compares the value against "1".
        el.SetAttribute("IsFindFld", this.IsFindFld ? "1" : "0");
        if (BindRtfId != 0)
        {
            // Stored by name rather than Id so that FromXml can resolve it against the table being
            // loaded.
            el.SetAttribute("BindRtfName", tab.Fields.ItemById(BindRtfId).Name);
        }
        else
        {
            el.SetAttribute("DataFormat", this.DataFormat);
            el.SetAttribute("LinkType", ((int)this.LinkType).ToString());
            XmlElement elLinks = xml.CreateElement("FldLinks");
            el.AppendChild(elLinks);
            XmlElement elLink = null;
            foreach (ESRtFldLink link in this.FldLinks)
            {
                elLink = xml.CreateElement("FldLink");
                elLinks.AppendChild(elLink);
                elLink.SetAttribute("LinkRtName", link.LinkRtName);
                elLink.SetAttribute("LinkUrl", link.LinkToUrlDesc);
                elLink.SetAttribute("LinkEditMode", ((int)link.LinkEditMode).ToString());
                elLink.SetAttribute("LinkIgnoreFill", link.LinkIgnoreFill ? "1" : "0");
                elLink.SetAttribute("opCond", link.OpCond);
                elLink.SetAttribute("CheckAuth", link.CheckAuth ? "1" : "0");
                elLink.SetAttribute("LinkPara", link.LinkParaDesc);
                elLink.SetAttribute("CloseOriCase", link.CloseOriCase ? "1" : "0");
                elLink.SetAttribute("SaveOriCase", link.SaveOriCase ? "1" : "0");
            }
        }
        return el;
    }
    internal static ESAttchField FromXml(XmlElement node, string rtId, int rttId, ESRtTable tab)
    {
        // Id, DtId and FldId are not set from the XML and keep 0.
        ESAttchField attchFld = new ESAttchField();
        attchFld.RtId = rtId;
        attchFld.RttId = rttId;
        attchFld.Name = node.GetAttribute("Name");
        // AttchType and No are read with int.Parse, so a missing or non-numeric attribute throws.
        attchFld.AttchType = (CESEnum_AttchFldType)int.Parse(node.GetAttribute("AttchType"));
        attchFld.Dt = node.GetAttribute("Dt");
        attchFld.JoinCond = node.GetAttribute("JoinCond");
        attchFld.AttchExpr = node.GetAttribute("AttchExpr");
        attchFld.No = int.Parse(node.GetAttribute("No"));
        if (!string.IsNullOrEmpty(node.GetAttribute("BindRtfName")))
        {
            // Looks the bound field up by name; if none matches, FirstOrDefault gives 0 and the
            // field reads as unbound.
            attchFld.BindRtfId = tab.Fields.Where(f => f.Name == node.GetAttribute("BindRtfName")).Select(f => f.Id).FirstOrDefault();
        }
        else
        {
            attchFld.DataFormat = node.GetAttribute("DataFormat");
        }
        // XML without this attribute leaves IsFindFld false.
        if (node.HasAttribute("IsFindFld")) attchFld.IsFindFld = node.GetAttribute("IsFindFld") == "1";
        return attchFld;
    }
}
