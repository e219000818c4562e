/*
 * Describes the fields, links and sub-tables of a query and looks them up by name, alias or id.
 * Each field owns a cQryFldLinks list and reads and writes its LinkType through that list. For
 * optional-target links the list turns each link's OpCond into one condition expression, and
 * GetLinkOpSpec_ wraps that expression in a one-field simple rule query to get its spec.
 */
using CLDBCommon;
using System;
using System.Xml;

public class cQryFldLink {
    public string LinkRtId = "";
    public CESEnum_linkOpenType LinkEditMode;
    public string LinkRtName = "";
    public string LinkToUrl = "";
    public string LinkPara = "";
    public bool LinkIgnoreFill;
    public bool CheckAuth;
    /// <summary>What cESM.GetLinkCaseRcId found of the linked case: locked by another.</summary>
    public bool CheckNewResult;
    /// <summary>The linked case always opens for editing.</summary>
    public bool LinkLogin;

    public string OpCond = "";

    internal string LinkParaDesc = "";

    public cQryFldLink() {

    }
}

public class cQryFldLinks : BOList<cQryFldLink> {
    public Enum_LinkType LinkType;

    /// <summary>
    /// Returns "" unless LinkType is eLinkOptionalRt and the list has links. Each link with an
    /// OpCond adds "cond,'rtId'", and a link without one becomes the default, added last as
    /// "'rtId'"; when several links lack an OpCond, only the last counts. Links A with "x&gt;1" and
    /// B with none give "x&gt;1,'A'" and then "'B'", wrapped in parentheses after the text
    /// GetErrMsg returns for 6450.
    /// </summary>
    public string OpCond() {
        if (LinkType != Enum_LinkType.eLinkOptionalRt || Count == 0)
            return "";

        string strOp = "";
        string elseOp = "";
        foreach (var link in this) {
            if (string.IsNullOrEmpty(link.OpCond)) {
                elseOp = link.LinkRtId;
                continue;
            }
            Pubfunc.f_appItemToList(string.Format("{0},'{1}'", link.OpCond, link.LinkRtId), ref strOp);
        }
        if(!string.IsNullOrEmpty(elseOp))
            Pubfunc.f_appItemToList(string.Format("'{0}'", elseOp), ref strOp);

        strOp = GetErrMsg(6450, new string[] { }) + string.Format("({0})", strOp);

        return strOp;
    }

    /// <summary>
    /// Loads the field's data table by DtId before checking OpCond, so the lookup runs even when ""
    /// is returned. The distinct rule query reads from that table and sets the field to the OpCond
    /// expression; an empty spec throws with the rule's ErrDescription, and rela is filled only on
    /// success.
    /// </summary>
    internal string GetLinkOpSpec_(CESTypeConnState st, cESQryFld fld, ref ESType_RuleRelation rela, string replaceDtName = "", string replaceFldNames="") {
        ESDBTableRepo tables = new ESDBTableRepo();
        tables.Connect(st);
        var dt = tables.GetOne(fld.DtId);

        string strOp = OpCond();
        if (string.IsNullOrEmpty(strOp)) return "";

        cRuleQry ruleSet = new cRuleQry();
        ruleSet.IsDistinct = true;
        ruleSet.RuleType = Enum_RuleType.eRuleQrySimple;
        ruleSet.Dts = dt.Name;

        ruleSet.FillManner.Clear();
        ESRuleQry_FillItem item = new ESRuleQry_FillItem();
        ruleSet.FillManner.Add(fld.FldId, fld.FldName, strOp,
                            Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeString, 0);

        string spec = ruleSet.GetSpec_(st, replaceDtName, replaceFldNames);
        if (string.IsNullOrEmpty(spec)) throw new Exception(ruleSet.ErrDescription);
        rela = ruleSet.Rela;
        return spec;
    }
}

public class cESQryFld {
    public int FldId;
    public string FldName = "";
    public CESEnum_OrdType OrdType;
    /// <summary>
    /// Parses DataFormat as XML and returns the class attribute of the root's numeral child, for
    /// example 2 from &lt;f&gt;&lt;numeral class="2"/&gt;&lt;/f&gt;; an empty DataFormat gives 0. A
    /// missing numeral node, or a missing or non-numeric class, makes the getter throw.
    /// </summary>
    public int FormatClass {
        get {
            if (!string.IsNullOrEmpty(DataFormat)) {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(DataFormat);
                return int.Parse(((XmlElement)doc.DocumentElement.SelectSingleNode("numeral")).GetAttribute("class"));
            }
            return 0;
        }
    }

    public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeString;
    public bool IsFilter;
    public bool IsGrp;
    public bool Hidden;
    public int Num;
    public string RealName = "";
    public int DtId;
    public bool HasBigValue;

    public string DataFormat = "";

    public CESEnum_SpecialBaseType SpecialBaseType;
    public bool DispTotal;
    public int StdId;
    public string Alias = "";

    public cQryFldLinks FldLinks { 
        get { return m_oFldLinks;}
        set { m_oFldLinks = value; } 
    }
    /// <summary>
    /// LinkType is stored on this list, so assigning FldLinks also replaces LinkType, and assigning
    /// null makes LinkType throw.
    /// </summary>
    private cQryFldLinks m_oFldLinks = new cQryFldLinks();

    public Enum_LinkType LinkType {
        get { return m_oFldLinks.LinkType; }
        set { m_oFldLinks.LinkType = value; }
    }

    public string OpCondSpecLinkRt = "";

    /// <summary>
    /// For URL links, the first link's LinkToUrl is returned; otherwise every link's LinkRtName is
    /// joined with f_appItemToList.
    /// </summary>
    public string GetLinkRtName() {
        string s = "";
        if(LinkType== Enum_LinkType.eLinkToURL) {
            s = FldLinks[0].LinkToUrl;
        } else {
            for(int i = 0; i < FldLinks.Count; i++) {
                Pubfunc.f_appItemToList(FldLinks[i].LinkRtName, ref s);
            }
        }
        return s;
    }
}

public class cESQryFlds : BOList<cESQryFld> {
    /// <summary>
    /// Because this is declared with new, the alias fallback runs only through a cESQryFlds
    /// reference; a call through BOList&lt;cESQryFld&gt; gets the base lookup alone.
    /// </summary>
    public new cESQryFld Item(string name) {
        var x = base.Item(name);
        if (x == null) {
            foreach (var v in this) {
                if (v.Alias.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return v;
            }
            return null;
        }
        return x;
    }
}

public class cESQrySubTab {
    public int StdId;
    public string DtName = "";
    public string Expr = "";
    public string JoinCond = "";
    public int DtId;
    public string Alias = "";
    public cESQryFlds Flds = new cESQryFlds();

    public int Num;
    public bool IsDistinct;

    public int LabelColor = -1;
    public string LabelColorHtml = "";

    /// <summary>
    /// replaceDtName has the form "old:new", so "T1:T2" renames a DtName of T1 to T2, and any other
    /// DtName is left unchanged.
    /// </summary>
    internal void ReplaceName_(string replaceDtName="", string replaceFldNames="") {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
            return;

        if(!string.IsNullOrEmpty(replaceDtName)) {
            string[] xx = replaceDtName.Split(':');
            if(DtName == xx[0])
                DtName = xx[1];
        }
    }

    public cESQryFld Fld(int i) {
        return Flds.Item(i);
    }

    public cESQryFld Fld(string fldName) {
        var x= Flds.Item(fldName);
        if (x == null) {
            foreach (var v in Flds) {
                if (v.Alias.Equals(fldName, StringComparison.OrdinalIgnoreCase))
                    return v;
            }
            return null;
        }
        return x;
    }
}

public class cESQrySubTabs : BOList<cESQrySubTab> {
    /// <summary>
    /// Searches the fields of every sub-table in order and returns the first field with that id, or
    /// null.
    /// </summary>
    public cESQryFld FldById(int fldId) {
        if (Count <= 0) return null;
        foreach (var x in this) {
            foreach (var y in x.Flds) {
                if (y.FldId == fldId)
                    return y;
            }
        }
        return null;
    }
}
