/*
 * Holds a query-command definition and turns it into a parameterized SQL spec. Setting QryParams
 * or FillManner parses its XML string into the parameter list or the fill-variable list, which
 * Para, Var and the counts expose. GetSpec_ copies the data source, filter, join condition and
 * fill variables into a cRuleQry, stores the SQL it returns in QrySpec and merges the rule's
 * relations into Rela. It can then rename tables and fields in its own content. FillManner must
 * therefore be set before GetSpec_ runs, and both setters and the rename step share one
 * XmlDocument.
 */
using System.Collections.Generic;
using System.Xml;
/// <summary>
/// One query parameter parsed from QryParams: its name and the base type taken from the end of its
/// syntax attribute.
/// </summary>
public class CESType_SmCmdPara
{
    public string PName = "";
    public CESEnum_BaseType DType = CESEnum_BaseType.esBaseTypeString;
}
/// <summary>
/// One fill variable parsed from FillManner: the var element's name attribute and its inner text
/// expression.
/// </summary>
public class CESType_SmCmdVar
{
    public string VName = "";
    public string Text = "";
}
public class ESSmCmdQry : cBO
{
    /// <summary>
    /// Rebuilt by the QryParams setter and read through Para and ParaCount.
    /// </summary>
    private List<CESType_SmCmdPara> m_lParas = new List<CESType_SmCmdPara>();
    /// <summary>
    /// Rebuilt by the FillManner setter and rewritten in place by _ReplaceNameInContent.
    /// </summary>
    private List<CESType_SmCmdVar> m_lCmdVar = new List<CESType_SmCmdVar>();
    /// <summary>
    /// 指令应用ID，映射到CES_SMCMDAPP
    /// </summary>
    public int AppId;
    /// <summary>
    /// 查询指令主键，内部使用，映射到CMD_TYPE字段
    /// </summary>
    public int CmdType;
    /// <summary>
    /// 查询指令主键，内部使用，映射到ID字段
    /// </summary>
    public int Id { get; set; }
    /// <summary>
    /// Copy of Id taken in AfterSave_ after the base save has run; in the code shown it is set
    /// nowhere else.
    /// </summary>
    public int Id_0 { get; internal set; }
    /// <summary>
    /// 参数列表，XML字符串
    /// </summary>
    private string m_sQryParams = "";
    /// <summary>
    /// 填充方式，XML字符串
    /// </summary>
    private string m_sFillManner = "";
    /// <summary>
    /// Shared by both XML setters and by _ReplaceNameInContent, so each LoadXml replaces whatever
    /// was loaded before; it holds only working content.
    /// </summary>
    private XmlDocument m_oXml = new XmlDocument();
    /// <summary>
    /// 查询功能描述
    /// </summary>
    public string CmdDesc = "";
    /// <summary>
    /// 返回结果格式说明
    /// </summary>
    public string RtnSyntax = "";
    /// <summary>
    /// 数据来源
    /// </summary>
    public string DataSrc = "";
    /// <summary>
    /// Join条件。
    /// </summary>
    public string JoinCond = "";
    /// <summary>
    /// 查询条件
    /// </summary>
    public string Filter = "";
    /// <summary>
    /// 查询功能描述
    /// </summary>
    public string QryDesc = "";
    /// <summary>
    /// SQL语句规范化处理结果
    /// </summary>
    public string QrySpec = "";
    /// <summary>
    /// 返回变量
    /// </summary>
    public string RtnVars = "";
    /// <summary>
    /// Collects the table, field and other relation lists gathered by GetSpec_; exposed internally
    /// as Rela.
    /// </summary>
    private ESType_RuleRelation m_tRela = new ESType_RuleRelation();
    /// <summary>
    /// 构造函数
    /// </summary>
    public ESSmCmdQry()
    {
        base.ObjType = CESEnum_objType.objSmsQry;
    }
    /// <summary>
    /// 参数列表，XML字符串
    /// </summary>
    public string QryParams
    {
        get { return m_sQryParams; }
        set
        {
            m_sQryParams = value;
            // The list is cleared before the empty check, so a null or empty string leaves no
            // parameters.
            m_lParas.Clear();
            if (string.IsNullOrEmpty(m_sQryParams)) return;
            m_oXml.LoadXml(m_sQryParams);
            XmlElement root = m_oXml.DocumentElement;
            string sName = "";
            CESType_SmCmdPara para = null;
            CESEnum_BaseType iDataType = CESEnum_BaseType.esBaseTypeString;
            foreach (XmlElement xmlPara in root.ChildNodes)
            {
                sName = Pubfunc.getNodeAttr(xmlPara, "name", "");
                string sTmp = Pubfunc.getNodeAttr(xmlPara, "syntax", "");
                // The last three characters of syntax pick the type, e.g. 行号[D] gives [D] and so a
                // date parameter; syntax must therefore be at least three characters long.
                string sDataType = sTmp.Substring(sTmp.Length - 3);
                switch (sDataType)
                {
                    case "[S]":
                        iDataType = CESEnum_BaseType.esBaseTypeString;
                        break;
                    case "[N]":
                        iDataType = CESEnum_BaseType.esBaseTypeNum;
                        break;
                    case "[D]":
                        iDataType = CESEnum_BaseType.esBaseTypeDate;
                        break;
                }
                para = new CESType_SmCmdPara();
                para.PName = sName;
                para.DType = iDataType;
                m_lParas.Add(para);
            }//end of foreach
        }
    }
    public CESType_SmCmdPara Para(int i)
    {
        return m_lParas[i];
    }
    public int ParaCount { get { return m_lParas.Count; } }
    public CESType_SmCmdVar Var(int i)
    {
        return m_lCmdVar[i];
    }
    public int VarCount { get { return m_lCmdVar.Count; } }

    /// <summary>
    /// 填充方式，XML字符串
    /// </summary>
    public string FillManner
    {
        get { return m_sFillManner; }
        set
        {
            m_sFillManner = value;
            m_lCmdVar.Clear();
            // Cleared first, so a null or empty string leaves no variables.
            if (string.IsNullOrEmpty(m_sFillManner)) { return; }
            m_oXml.LoadXml(m_sFillManner);
            XmlElement root = m_oXml.DocumentElement;
            CESType_SmCmdVar var = null;
            foreach (XmlElement xmlPara in root.ChildNodes)
            {
                var = new CESType_SmCmdVar();
                var.VName = Pubfunc.getNodeAttr(xmlPara, "name", "");
                // InnerText keeps the expression as written, e.g. F00001+1 for the var named 自编码.
                var.Text = xmlPara.InnerText;
                m_lCmdVar.Add(var);
            }//end of foreach
        }
    }
    internal ESType_RuleRelation Rela { get { return m_tRela; } }
    internal override void AfterSave_()
    {
        base.AfterSave_();
        Id_0 = Id;
    }
    /// <summary>
    /// 根据自身的定义，产生SQL的完整表达式（采用参数化的形式来描述）
    /// </summary>
    /// <param name="st"></param>
    /// <param name="replaceDtName"></param>
    /// <param name="replaceFldNames"></param>
    internal void GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        // Builds a simple query rule from this definition; the rule, not this class, produces the
        // SQL text.
        cRuleQry rule = new cRuleQry();
        rule.RuleName = this.Name;
        rule.RuleType = Enum_RuleType.eRuleQrySimple;
        rule.Dts = this.DataSrc;
        rule.FilterCond = this.Filter;
        rule.JoinCond = this.JoinCond;
        CESType_SmCmdVar fill = null;
        for (int i = 0; i < VarCount; i++)
        {
            fill = Var(i);
            // Each fill variable becomes a set-value item of string type with no ordering, and its
            // 1-based position is passed for both index arguments, so the variable at i = 1 is
            // added as item 2.
            rule.FillManner.Add((i + 1), fill.VName, fill.Text,
                Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone,
                (i + 1), false, CESEnum_BaseType.esBaseTypeString, 0);
        }
        string sSql = "";
        sSql = rule.GetSpec_(st, replaceDtName, replaceFldNames, false);
        // An empty result means the rule failed, and ThrowError receives the rule's own error
        // text.
        if (string.IsNullOrEmpty(sSql))
        {
            ThrowError(rule.ErrInfo);
        }
        // Each of the rule's four relation lists goes into the matching comma-separated list of
        // m_tRela.
        Pubfunc.f_mergeSet(rule.Rela.RelaDataTables, ref m_tRela.RelaDataTables, ',');
        Pubfunc.f_mergeSet(rule.Rela.RelaDataFields, ref m_tRela.RelaDataFields, ',');
        Pubfunc.f_mergeSet(rule.Rela.RelaRtts, ref m_tRela.RelaRtts, ',');
        Pubfunc.f_mergeSet(rule.Rela.RelaRtfs, ref m_tRela.RelaRtfs, ',');
        // QrySpec is stored before renaming, since the rule already received the replacement
        // names; the rename then brings the stored definition into line with that SQL.
        this.QrySpec = sSql;
        _ReplaceNameInContent(replaceDtName, replaceFldNames);
    }
    private void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
    {
        // With neither a new table name nor new field names, nothing is renamed and FillManner
        // keeps its old text.
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames)) { return; }
        RulePubFunc.ChangDtNameWithNewOne_(ref this.DataSrc, replaceDtName);
        if (!string.IsNullOrEmpty(this.Filter))
        {
            this.Filter = RulePubFunc.ReplaceNameInExpr(this.Filter, replaceDtName, replaceFldNames);
        }
        if (!string.IsNullOrEmpty(this.JoinCond))
        {
            RulePubFunc.ReplaceNameInJoinCondXml(ref this.JoinCond, replaceDtName, replaceFldNames);
        }
        // Rebuilds the vars XML from the renamed list in the shape the FillManner setter reads.
        XmlElement xmlVars = this.m_oXml.CreateElement("vars");
        XmlElement xmlVar = null;
        string sVal = "";
        for (int i = 0; i < this.m_lCmdVar.Count; i++)
        {
            sVal = this.m_lCmdVar[i].Text;
            sVal = RulePubFunc.ReplaceNameInExpr(sVal, replaceDtName, replaceFldNames);
            this.m_lCmdVar[i].Text = sVal;
            xmlVar = this.m_oXml.CreateElement("var");
            xmlVar.SetAttribute("name", this.m_lCmdVar[i].VName);
            xmlVar.InnerText = this.m_lCmdVar[i].Text;
            xmlVars.AppendChild(xmlVar);
        }
        // Written to the field, not the property, so the list updated above is not cleared and
        // parsed again.
        this.m_sFillManner = xmlVars.OuterXml;
    }
}
/// <summary>
/// Collection type for these query commands, with no members of its own.
/// </summary>
public class ESSmCmdQrys : BOList<ESSmCmdQry>
{
}
/*
<vars>
  <var name="自编码">F00001+1</var>
</vars>
*/
/*
<qryparams>
  <param name="NO1" syntax="行号[D]"/>
  <param name="NO2" syntax="客户id[S]"/>
</qryparams>
*/
