/*
 * Describes a tree-shaped standard over one data table and turns it into a query spec and an XML
 * element. Style picks which columns feed the tree: multiflds uses the ordered grade-field list,
 * keylens a code column and a display column, selfprop a parent-key, key and display column.
 * GetSpec_ fills a cRuleQry with the table, filter and these columns, then stores the spec in
 * ExpSpec and the relation in Rela; GetSql calls it with no extras. _ReplaceNameInContent renames
 * table and field references held in Ds and in the style's column names.
 */
using CLDBCommon;
using System;
using System.Xml;

public class ESStdTree : StdBase
{
  public string SplitChar = ",";
  public string DispFldName = "";
  public string SortFlds = "";
  public string KeyFldName = "";
  public string FKeyFldName = "";
  public string CodeFldName = "";
  public bool LeafOnly = false;
  public CESEnum_TreeStyle Style;
  public CESEnum_TreeOrderBy OrdBy;
  public CESEnum_OrdType OrdType;
  public int DispFldId = 0;
  public bool Distinct = false;
  public int KeyFldId = 0;
  public int FKeyFldId = 0;
  public int CodeFldId = 0;
  public string CodeLen = "";
  public string ExpSpec = "";
  private ESType_RuleRelation m_tRela = new ESType_RuleRelation();
  private CESType_StdDt m_oDs = new CESType_StdDt();
  private ESStdValSet m_lValSet = new ESStdValSet();
  public CESType_StdDt Ds { get { return m_oDs; } }
  /// <summary>
  /// Grade fields in the order added; GetSpec_ and ToXml_ read them only for the multiflds style.
  /// </summary>
  private ListFlds m_oFlds = new ListFlds();

  public string DtName
  {
    get { return Ds.DtName; }
    set { Ds.DtName = value; }
  }
  public CESEnum_StdType StdType
  {
    get
    {
      return CESEnum_StdType.stdTree;
    }
    // StdType reads as stdTree whatever is assigned.
    set { value = CESEnum_StdType.stdTree; }
  }
  public ESStdValSet ValSet { get { return m_lValSet; } }
  internal ESType_RuleRelation Rela { get { return m_tRela; } }
  public void AddGradeFld(int i, int fldId, string fldName, CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone)
  {
    CESType_ListFld fld = new CESType_ListFld();
    fld.FldId = fldId; fld.FldName = fldName; fld.OrdType = ordType;
    m_oFlds.Add(fld);
  }
  /// <summary>
  /// Copies grade field i into the ref arguments; an out-of-range i is caught, recorded through
  /// SetErr and reported as false before any argument is set.
  /// </summary>
  public bool GradeFld(int i, ref int fldId, ref string fldName, ref CESEnum_OrdType ordType)
  {
    try
    {
      CESType_ListFld fld = m_oFlds[i];
      fldId = fld.FldId;
      fldName = fld.FldName;
      ordType = fld.OrdType;
      return true;
    }
    catch (Exception e)
    {
      SetErr("Error in StdTree.GradeFld: " + e.Message, CESEnum_ErrType.Customed);
      return false;
    }
  }
  public void ClearGradeFlds()
  {
    m_oFlds.Clear();
  }
  public int GradeFldsCount()
  {
    return m_oFlds.Count;
  }
  // Replace: Dt, Dt.Fld, Dt.Fld, Dt1.Fld1=>Dt2.Fld2 ...
  private void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
  {
    // Nothing to rename when both arguments are empty.
    if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
    {
      return;
    }
    if (!string.IsNullOrEmpty(replaceDtName))
    {
      Ds.ReplaceName_(replaceDtName, replaceFldNames);
    }
    // The filter is rewritten even when only field names are given.
    if (!string.IsNullOrEmpty(Ds.DtFilter))
    {
      Ds.DtFilter = RulePubFunc.ReplaceNameInExpr(Ds.DtFilter, replaceDtName, replaceFldNames);
    }
    if (string.IsNullOrEmpty(replaceFldNames))
    {
      return;
    }
    string dtOld = "";
    string fldOld = "";
    string fldNew = "";
    foreach (string s in replaceFldNames.Split(','))
    {
      RulePubFunc.ParseChangdFldName(s, ref dtOld, ref fldOld, ref fldNew);
      // Only entries whose table part matches the current table name apply; e.g. with keylens and
      // CodeFldName equal to fldOld, CodeFldName becomes fldNew.
      if (dtOld != Ds.DtName)
      {
        continue;
      }
      switch (Style)
      {
        // Grade field names are left as they are for multiflds.
        case CESEnum_TreeStyle.multiflds:
          break;
        case CESEnum_TreeStyle.keylens:
          if (CodeFldName == fldOld)
          {
            CodeFldName = fldNew;
          }
          if (DispFldName == fldOld)
          {
            DispFldName = fldNew;
          }
          break;
        case CESEnum_TreeStyle.selfprop:
          if (KeyFldName == fldOld)
          {
            KeyFldName = fldNew;
          }
          if (FKeyFldName == fldOld)
          {
            FKeyFldName = fldNew;
          }
          if (DispFldName == fldOld)
          {
            DispFldName = fldNew;
          }
          break;
      }
    }
  }
  internal void GetSpec_(CESTypeConnState st, string rtId = "", string filterAppend = "", string replaceDtName = "", string replaceFldNames = "")
  {
    cRuleQry r = new cRuleQry();
    if (!string.IsNullOrEmpty(rtId))
    {
      r.RtId = rtId;
    }
    r.RuleName = Name;
    r.RuleType = Enum_RuleType.eRuleQrySimple;
    r.Dts = Ds.DtName;
    r.FilterCond = Ds.DtFilter;
    if (!string.IsNullOrEmpty(filterAppend))
    {
      // An appended condition is wrapped in parentheses and joined to an existing filter with the
      // text of GetErrMsg(6306) between spaces; e.g. filter a>1 plus b<2 gives a>1, that text,
      // then (b<2), while an empty filter gives just (b<2).
      if (!string.IsNullOrEmpty(r.FilterCond))
      {
        r.FilterCond += " " + GetErrMsg(6306) + " ";
      }
      r.FilterCond += "(" + filterAppend + ")";
    }
    r.UseIsNull = Ds.UseIsNull;
    int fldId = 0;
    string fldName = "";
    string dtName = Ds.DtName;
    CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone;
    r.FillManner.Clear();
    switch (Style)
    {
      case CESEnum_TreeStyle.multiflds:
        for (int i = 0; i < GradeFldsCount(); ++i)
          { GradeFld(i, ref fldId, ref fldName, ref ordType); r.FillManner.Add(fldId, fldName, dtName + "." + fldName, Enum_RuleFillOp.esFillOpSetVal, ordType, 1); }
        break;
      case CESEnum_TreeStyle.keylens:
        // The tree's OrdType goes to the key column only when OrdBy is classFld and to the display
        // column only when it is ShowFld; otherwise that column gets 0.
        r.FillManner.Add(1, "k", dtName + "." + CodeFldName, Enum_RuleFillOp.esFillOpSetVal, OrdBy == CESEnum_TreeOrderBy.classFld ? OrdType : 0, 1);
        r.FillManner.Add(2, "v", dtName + "." + DispFldName, Enum_RuleFillOp.esFillOpSetVal, OrdBy == CESEnum_TreeOrderBy.ShowFld ? OrdType : 0, 2);
        break;
      case CESEnum_TreeStyle.selfprop:
        // The parent-key column is never ordered.
        r.FillManner.Add(1, "fk", dtName + "." + FKeyFldName, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1);
        r.FillManner.Add(2, "k", dtName + "." + KeyFldName, Enum_RuleFillOp.esFillOpSetVal, OrdBy == CESEnum_TreeOrderBy.classFld ? OrdType : 0, 2);
        r.FillManner.Add(3, "v", dtName + "." + DispFldName, Enum_RuleFillOp.esFillOpSetVal, OrdBy == CESEnum_TreeOrderBy.ShowFld ? OrdType : 0, 3);
        break;
    }
    // SortFlds goes in and is read back after GetSpec_, so any change the query builder makes is
    // kept on this tree.
    r.SortFlds = SortFlds;
    string e = r.GetSpec_(st, replaceDtName, replaceFldNames, false);
    SortFlds = r.SortFlds;
    // An empty spec counts as failure and is reported with the builder's error info.
    if (string.IsNullOrEmpty(e))
    {
      ThrowError(r.ErrInfo);
    }
    m_tRela = r.Rela;
    ExpSpec = e;
  }
  public string GetSql(CESTypeConnState st)
  {
    // Rebuilds the spec on every call, with no run id, extra filter or renames.
    GetSpec_(st);
    return ExpSpec;
  }
  internal XmlElement ToXml_(XmlDocument xml)
  {
    XmlElement oStdXml = xml.CreateElement("std");

    // Booleans are written as 1 or 0 and enums as their integer values.
    oStdXml.SetAttribute("StdType", ((int)CESEnum_StdType.stdTree).ToString());
    oStdXml.SetAttribute("Name", Name);
    oStdXml.SetAttribute("otherCanDesign", OtherCanDesign ? "1" : "0");
    oStdXml.SetAttribute("BuiltIn", BuiltIn ? "1" : "0");
    oStdXml.SetAttribute("BuiltInId", BuiltInId.ToString());
    oStdXml.SetAttribute("codeFldName", CodeFldName);
    oStdXml.SetAttribute("codeLen", CodeLen);
    oStdXml.SetAttribute("dispFldName", DispFldName);
    oStdXml.SetAttribute("DTName", Ds.DtName);
    oStdXml.SetAttribute("dsType", Ds.DsType.ToString());
    oStdXml.SetAttribute("dtFilter", Ds.DtFilter);
    oStdXml.SetAttribute("FkeyFldName", FKeyFldName);
    oStdXml.SetAttribute("keyFldName", KeyFldName);
    oStdXml.SetAttribute("leafOnly", LeafOnly ? "1" : "0");
    oStdXml.SetAttribute("SplitChar", SplitChar);
    oStdXml.SetAttribute("ordBy", ((int)OrdBy).ToString());
    oStdXml.SetAttribute("OrdType", ((int)OrdType).ToString());
    oStdXml.SetAttribute("style", ((int)Style).ToString());
    oStdXml.SetAttribute("useIsNull", Ds.UseIsNull ? "1" : "0");
    oStdXml.SetAttribute("classFullName", ClassFullName);
    oStdXml.SetAttribute("Distinct", Distinct ? "1" : "0");
    oStdXml.SetAttribute("SortFlds", SortFlds);

    // A value-set source writes its value set instead of field data; otherwise only multiflds adds
    // a StdVals list with one StdVal per grade field carrying its name and order type, not its id.
    if (Ds.DsType == (int)CESEnum_DsType.fromValSet)
    {
      oStdXml.AppendChild(ValSet.ToXml_(xml));
    }
    else
    {
      if (Style == CESEnum_TreeStyle.multiflds)
      {
        XmlElement fldsxmlXmlElement = xml.CreateElement("StdVals");
        oStdXml.AppendChild(fldsxmlXmlElement);
        int fldId = 0;
        string fldName = "";
        CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone;
        XmlElement xml2 = null;
        for (int i = 0; i < GradeFldsCount(); ++i)
        {
          GradeFld(i, ref fldId, ref fldName, ref ordType);
          xml2 = xml.CreateElement("StdVal");
          fldsxmlXmlElement.AppendChild(xml2);
          xml2.SetAttribute("FldName", fldName);
          xml2.SetAttribute("OrdType", ((int)ordType).ToString());
        }
      }
    }
    return oStdXml;
  }
  internal string ToXml_()
  {
    // Builds the element in a fresh document and returns its markup without attaching it to that
    // document.
    XmlDocument xml = new XmlDocument();
    XmlElement ele = ToXml_(xml);
    return ele.OuterXml;
  }
}
public class ESStdTrees : BOList<ESStdTree>
{}
