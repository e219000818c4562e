/*
 * Defines the new-word rule type, cRuleNewWord, and its fill-manner list. Each fill manner pairs a
 * destination field id with an expression. The rule compiles these into a select statement whose
 * columns are the parsed expressions, filtered by FilterCond, and wraps the result in a spec XML
 * for storage. It also produces a coloured description XML and a Rule export element whose Manners
 * children use the same attribute names that cRuleNewCaseRepo.FromXml_ reads.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using ClESRule;
using CLDBCommon;

/// <summary>
/// Fill manners of a rule, keyed by the destination field id as a string.
/// </summary>
public class ESRuleNewWord_FillManner : BOList<CESType_URuleFillRt>
{
    public string Desc
    {
        get
        {
            // The description is built on first read and then cached; Add clears the cache, so
            // the next read rebuilds it.
            if (Count > 0 && string.IsNullOrEmpty(m_sFillMannerDesc)) MakeDesc();
            return m_sFillMannerDesc;
        }
    }

    /// <summary>
    /// Builds a fill-manner entry from its parts and adds it under its field id, then clears the
    /// cached description.
    /// </summary>
    public void Add(int rtfIdDest, string fldName, string expr,
                    bool ifIndex, CESEnum_BaseType baseType, int rttId = 0, CESEnum_TabStyle style = CESEnum_TabStyle.simple)
    {
        CESType_URuleFillRt x = new CESType_URuleFillRt();
        x.RtfIdDest = rtfIdDest;
        x.FldName = fldName;
        x.Expr = expr;
        x.IfIndex = ifIndex;
        x.BaseType = baseType;
        x.RttId = rttId;
        x.Style = style;
        this.Add(rtfIdDest.ToString(), x, rtfIdDest);
        m_sFillMannerDesc = "";
    }

    private string m_sFillMannerDesc = "";

    /// <summary>
    /// Builds one line per manner, each indented by four spaces and joined by newlines; for
    /// example, entries A with expr 1 and B with expr 2 give "    A = 1" and "    B = 2" on two
    /// lines. An empty list gives an empty string.
    /// </summary>
    public void MakeDesc()
    {
        string lstStrDesc = "";
        string strDesc = "";
        CESType_URuleFillRt x = null;
        for (int i = 0; i < Count; i++)
        {
            x = this.Item(i);
            strDesc = $"    {x.FldName} = {x.Expr}";

            if (i > 0) lstStrDesc += System.Environment.NewLine;
            lstStrDesc += strDesc;
        }
        m_sFillMannerDesc = lstStrDesc;
    }

    /// <summary>
    /// Rewrites table and field names inside every expression through
    /// RulePubFunc.ReplaceNameInExpr, then rebuilds the description.
    /// </summary>
    internal void ReplaceName_(string replaceDtNames = "", string replaceFldNames = "")
    {
        // With no replacement names given, the expressions and the description are left as they
        // are.
        if (string.IsNullOrEmpty(replaceDtNames) && string.IsNullOrEmpty(replaceFldNames)) return;

        string expr = "";
        for (int i = 0; i < Count; i++)
        {
            var x = this.Item(i);
            expr = RulePubFunc.ReplaceNameInExpr(x.Expr, replaceDtNames, replaceFldNames);
            x.Expr = expr;
        }
        this.MakeDesc();
    }

    /// <summary>
    /// Writes one Manner element per entry under a Manners element. The DTName attribute lets an
    /// import find the field again by table and field name.
    /// </summary>
    internal XmlElement ToXml_(XmlDocument xml)
    {
        XmlElement node = xml.CreateElement("Manners");
        XmlElement nn = null;
        foreach (var item in this)
        {
            nn = xml.CreateElement("Manner");
            node.AppendChild(nn);
            nn.SetAttribute("FldName", item.FldName);
            nn.SetAttribute("expr", item.Expr);
            nn.SetAttribute("ifIndex", item.IfIndex ? "1" : "0");
            nn.SetAttribute("BaseType", ((int)item.BaseType).ToString());
            nn.SetAttribute("DTName", item.DtName);
        }
        return node;
    }
}

public class cRuleNewWord : cRuleBase
{
    public ESRuleNewWord_FillManner FillManner
    {
        get { return m_oFillManner; }
    }
    private ESRuleNewWord_FillManner m_oFillManner = new ESRuleNewWord_FillManner();

    public bool IfQuickOpen = false;
    public string RtNameDest = "";

    /// <summary>
    /// constructor
    /// </summary>
    public cRuleNewWord()
    {
        // Every new instance gets the new-word rule type.
        this.RuleType = Enum_RuleType.eRuleNewWord;
    }

    /// <summary>
    /// Initialises the compile state against the destination RtIdDest; when replacement names are
    /// given, they are applied to the rule content before parsing.
    /// </summary>
    protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        this.Init(st, "", RtIdDest, replaceDtName, replaceFldNames);
        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames)) _ReplaceNameInContent(replaceDtName, replaceFldNames);
    }

    /// <summary>
    /// Applies the name replacements to the base content and to every fill expression, then
    /// rebuilds the description so that it shows the new names.
    /// </summary>
    protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames)) return;

        base._ReplaceNameInContent(replaceDtName, replaceFldNames);
        this.FillManner.ReplaceName_(replaceDtName, replaceFldNames);
        this.MakeDesc();
    }

    /// <summary>
    /// Compile this rule 
    /// </summary>
    /// <returns></returns>
    internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        // The compiled output is a specs element holding one spec built from the select SQL, plus
        // a cond element when ExecCond is set. Any exception is recorded with SetErr and gives an
        // empty string.
        string filter = "";

        try
        {
            _PreCompile(st, replaceDtName, replaceFldNames);

            XmlElement specRoot = m_oXml.CreateElement("specs");
            _getSql(ref filter);
            XmlElement spec = getSpec_(filter);
            specRoot.AppendChild(spec);

            if (!string.IsNullOrEmpty(this.ExecCond))
            {
                specRoot.AppendChild(m_oXml.CreateElement("cond")).InnerXml = GetExecCondSpec_(st, replaceDtName, replaceFldNames);
            }

            return specRoot.OuterXml;
        }
        catch (Exception err)
        {
            SetErr("Error in cRuleNewWord.GetSpec_: " + err.Message, CESEnum_ErrType.Customed);
            return "";
        }
    }

    /// <summary>
    /// Collects the select columns, where and having parts, from clause and grouping in that order,
    /// then joins them into a single SQL string. Each later step builds on what the earlier ones
    /// added to the collections.
    /// </summary>
    private void _getSql(ref string finalSql)
    {
        Dictionary<string, string> hSel = new Dictionary<string, string>();
        Dictionary<string, string> hFrom = new Dictionary<string, string>();
        List<string> coWhere = new List<string>();
        List<string> coHaving = new List<string>();
        List<string> coGroupBy = new List<string>();

        // Expressions parsed on an earlier compile are discarded, so the spec holds only this
        // compile's expressions.
        this.ClearAllExpr_();
        this._getSql_parseSet(ref hSel);
        this._getSql_parseWhere(ref coWhere, ref coHaving);
        this.getSql_procSysVar_case(ref hFrom, ref coWhere, null);
        this.getSql_getFrom(ref hFrom, true);
        this.getSql_getJoinRcId(ref coWhere, hFrom);
        bool ifHaveGroup = false;
        this.getSql_getGroupBy(ref ifHaveGroup, ref coGroupBy);

        string sql = "select ";
        sql += this.Set2String_(hSel, ",", true, " as ");

        // Each clause is added only when it has entries; for example, a rule with no filter and no
        // grouping gives a statement with only select and from.
        if (hFrom.Count > 0) sql += " from " + this.Set2String_(hFrom);

        if (coWhere.Count > 0) sql += " where " + this.Set2String_(coWhere, " and ");
        if (coGroupBy.Count > 0) sql += " group by " + this.Set2String_(coGroupBy);
        if (coHaving.Count > 0) sql += " having " + this.Set2String_(coHaving);
        finalSql = sql;
    }

    /// <summary>
    /// Parses each fill expression into SQL and records an XML fld node describing it. The SQL is
    /// added to hSel under the key F followed by the destination field id.
    /// </summary>
    private void _getSql_parseSet(ref Dictionary<string, string> hSel)
    {
        int iFillIndexMax = FillManner.Count;
        XmlElement ncFlds = null;
        string finalSql = "";
        bool containsAggregationFunction = false;
        XmlElement clauseNodes = null;

        CESType_URuleFillRt x = null;
        string key = "";
        for (int idx = 0; idx < iFillIndexMax; idx++)
        {
            x = FillManner.Item(idx);
            // For example, RtfIdDest 12 gives the column key "F12". Two manners with the same id
            // would make hSel.Add throw, which GetSpec_ catches and reports.
            key = "F" + x.RtfIdDest.ToString();
            _ParseExpression(ref m_oAllExpr, x.Expr, (ESRuleDataType)x.BaseType, ref finalSql, ref containsAggregationFunction, ref clauseNodes, "");

            ncFlds = m_oXml.CreateElement("fld");
            ncFlds.SetAttribute("baseType", ((int)x.BaseType).ToString());
            ncFlds.SetAttribute("expr", x.Expr);
            ncFlds.SetAttribute("fldIdDest", x.RtfIdDest.ToString());
            ncFlds.SetAttribute("fldName", x.FldName);
            ncFlds.SetAttribute("finalSql", finalSql);
            ncFlds.AppendChild(clauseNodes);
            AddExpr_(ncFlds, "select");
            // finalSql and clauseNodes are reused across iterations, and each one is overwritten
            // by _ParseExpression for the current expression.
            hSel.Add(key, finalSql);
        }
    }

    /// <summary>
    /// Parses FilterCond and splits the result into a where part and a having part, adding each
    /// only when it is not empty. An empty filter adds nothing.
    /// </summary>
    private void _getSql_parseWhere(ref List<string> coWhere, ref List<string> coHaving)
    {
        string filter = FilterCond;
        if (string.IsNullOrEmpty(filter)) return;

        string coWhereSql = "";
        string coHavingSql = "";
        _ParseExpression(ref m_oAllExpr, filter, ESRuleDataType.vdtString, ref coWhereSql, ref coHavingSql, "where");
        if (!string.IsNullOrEmpty(coWhereSql)) coWhere.Add(coWhereSql);
        if (!string.IsNullOrEmpty(coHavingSql)) coHaving.Add(coHavingSql);
    }


    /// <summary>
    /// Builds the rule's description text and stores it in RuleDesc as a desc element. The element
    /// holds the text plus coloured parts: the destination name in red, the filter and execution
    /// condition in green, and the fill list in blue.
    /// </summary>
    public void MakeDesc()
    {
        XmlElement xe = null;
        string desc = _makeDesc_uruleTrigger();
        string filter = _makeDesc_where();
        _makeDesc_getDataFromWhere(ref desc, filter);

        // The destination name is wrapped in angle brackets; the same string is added as the red
        // part, so it matches the text exactly.
        string rtName = "<" + RtNameDest + ">";
        desc += cstRtn + GetErrMsg(35817) + rtName + ": ";
        string fl = _makeDesc_fillManner(this.FillManner.Desc, ref desc);
        string rltySpec = this.ExecCond;
        string ifmodal = _makeDesc_ExecCond(rltySpec, ref desc);

        xe = m_oXml.CreateElement("desc");
        xe.SetAttribute("txt", desc);
        _makeDesc_newRGBNode(ref xe, rtName, 255, 0, 0);
        if (!string.IsNullOrEmpty(filter)) _makeDesc_newRGBNode(ref xe, filter, 0, 128, 0);
        _makeDesc_newRGBNode(ref xe, fl, 0, 0, 255);
        if (!string.IsNullOrEmpty(ifmodal)) _makeDesc_newRGBNode(ref xe, ifmodal, 0, 128, 0);
        this.RuleDesc = xe.OuterXml;
    }

    /// <summary>
    /// Exports the rule as a Rule element with its settings as attributes. The fill manners are
    /// added as a Manners child element.
    /// </summary>
    internal XmlElement ToXml_(XmlDocument xml)
    {
        XmlElement node = xml.CreateElement("Rule");
        node.SetAttribute("RuleName", this.RuleName);
        node.SetAttribute("RuleType", ((int)this.RuleType).ToString());
        node.SetAttribute("FilterCond", this.FilterCond);
        node.SetAttribute("ExecCond", this.ExecCond);
        node.SetAttribute("Op", this.Op);
        node.SetAttribute("AppOrder", this.AppOrder.ToString());
        node.SetAttribute("DBType", ((int)this.DbType).ToString());
        node.SetAttribute("RtNameDest", RtNameDest);
        node.SetAttribute("UseIsNull", this.UseIsNull ? "1" : "0");
        node.SetAttribute("IsDistinctFromSelf", this.DistinctFromSelf ? "1" : "0");
        node.SetAttribute("AppHide", this.AppHide ? "1" : "0");
        node.SetAttribute("AppMenu", this.AppMenu ? "1" : "0");
        node.SetAttribute("AppVBA", this.AppVBA ? "1" : "0");
        node.SetAttribute("IfQuickOpen", this.IfQuickOpen ? "1" : "0");
        node.SetAttribute("RuleRemark", RuleRemark);
        node.AppendChild(FillManner.ToXml_(xml));
        return node;
    }
}

/// <summary>
/// Collection of cRuleNewWord rules.
/// </summary>
public class cRuleNewWords : BOList<cRuleNewWord>
{
}
