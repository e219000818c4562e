/*
 * Defines a rule that fills a WebApi's fields from expressions over source tables and turns it
 * into SQL specs, a coloured description and XML. Each CESType_RuleFillApi_Req pairs a target
 * field with an expression. ESRuleApi_FillManner holds these requests and caches a text summary of
 * them. cRuleWebApiWriter.GetSpec_ first runs _PreCompile, which calls Init and can rename tables
 * and fields in the request expressions, the JoinCond XML and Dts. It then calls _getSql twice,
 * with the form-data flag off and on, so each pass yields one select column per request plus a
 * where clause built from the filter and join. The shared m_oXml document is used both to parse
 * JoinCond and to create every spec and description element.
 */
using ClESRule;
using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// 向指定的WebApi中填入数据的请求，对应一个WebApi的一个请求
/// </summary>
public class CESType_RuleFillApi_Req
{
  /// <summary>
  /// Target field id. Add uses its decimal text as the collection key, and _getSql_parseSet uses it
  /// as the select alias "F" + id and as the fldIdDest attribute.
  /// </summary>
  public int WebApiApiFIdDest = 0;

  public int WebApiApiTIdDest = 0;

  public CESEnum_WebApiTabType TabType;

  /// <summary>
  /// 目标WebApi字段名,直接用目标WebApi字段
  /// </summary>
  public string WebApiFldName = "";

  /// <summary>
  ///内部使用
  /// </summary>
  internal string WebApiTabName = "";

  /// <summary>
  /// 表达式
  /// </summary>
  public string Expr = "";

  /// <summary>
  /// 提供给写字段用的数据类型，
  /// </summary>
  public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeString;
}



/// <summary>
/// 向WebApi中填入数据方法集，WebApi填入数据方法集中包含一个或多个请求
/// </summary>
public class ESRuleApi_FillManner : BOList<CESType_RuleFillApi_Req>
{

  /// <summary>
  /// Cached summary of the requests. Add clears it and MakeDesc rebuilds it.
  /// </summary>
  private string m_sFillMannerDesc = "";

  /// <summary>
  /// 取该属性值时如果为空才自动生成
  /// </summary>
  public string Desc
  {
    get
    {
      // The summary is rebuilt only when it is empty and there are requests, so with no requests
      // the getter returns the stored value as it is.
      if (this.Count > 0 && string.IsNullOrEmpty(this.m_sFillMannerDesc))
      {
        this.MakeDesc();
      }

      return this.m_sFillMannerDesc;
    }
  }

  /// <summary>
  /// 向规则中用户可以通过BO通过添加，将一个请求对象添加到集合中。
  /// </summary>
  public void Add(int webApiFIdDest, string fldName, string expr, CESEnum_BaseType baseType)
  {
    CESType_RuleFillApi_Req a_req = new CESType_RuleFillApi_Req();
    a_req.WebApiApiFIdDest = webApiFIdDest;
    a_req.WebApiFldName = fldName;
    a_req.Expr = expr;
    a_req.BaseType = baseType;
    // For id 7 the key is "7". Clearing the cache makes the next Desc read call MakeDesc.
    base.Add(webApiFIdDest.ToString(), a_req, webApiFIdDest);
    this.m_sFillMannerDesc = "";
  }

  /// <summary>
  /// 主引擎用，根据集合中的内容，计算一个描写该集合中定义的请求的字符串。
  /// </summary>
  public void MakeDesc()
  {
    string desc = "";
    string oneDesc = "";
    CESType_RuleFillApi_Req req = null;

    for (int i = 0; i < Count; i++)
    {
      req = this.Item(i);
      // A request with field Name and expression a.b gives "    Name = a.b". Lines are joined with
      // newlines, with none before the first line or after the last.
      oneDesc = string.Format("    {0} = {1}", req.WebApiFldName, req.Expr);

      if (i > 0)
      {
        desc += Environment.NewLine;
      }

      desc += oneDesc;
    }

    this.m_sFillMannerDesc = desc;
  }


  /// <summary>
  /// 内部使用
  /// </summary>
  internal void ReplaceName_(string replaceDtNames = "", string replaceFldNames = "")
  {
    // With no replacement lists the expressions and the cached summary are left untouched.
    if (string.IsNullOrEmpty(replaceDtNames) && string.IsNullOrEmpty(replaceFldNames))
    {
      return;
    }

    string newFillManner = "";

    for (int i = 0; i < Count; i++)
    {
      CESType_RuleFillApi_Req req = this.Item(i);
      newFillManner = RulePubFunc.ReplaceNameInExpr(req.Expr, replaceDtNames, replaceFldNames);
      req.Expr = newFillManner;
    }

    // The expressions may have changed, so the summary is rebuilt right away.
    MakeDesc();
    return;
  }

  /// <summary>
  /// 内部使用
  /// </summary>
  internal XmlElement ToXml_(XmlDocument xml)
  {
    // Adds one Manner child per request in enumeration order, with BaseType stored as its integer
    // value.
    XmlElement e_MannersReq = xml.CreateElement("MannersReq");
    XmlElement e_Manner = null;
    foreach (var req in this)
    {
      e_Manner = xml.CreateElement("Manner");
      e_MannersReq.AppendChild(e_Manner);
      e_Manner.SetAttribute("FldName", req.WebApiFldName);
      e_Manner.SetAttribute("expr", req.Expr);
      e_Manner.SetAttribute("TabName", req.WebApiTabName);
      e_Manner.SetAttribute("BaseType", ((int)req.BaseType).ToString());
    }
    return e_MannersReq;
  }


}

/// <summary>
/// 向WebApi中填入数据是一类特殊的挂接规则
/// </summary>
public class cRuleWebApiWriter : cRuleBase
{

  public int WebApiIdDest = 0;

  public ESWebApi WebApiDest = null;

  /// <summary>
  /// 向WebApi中填充数据的方法集,向集合中添加请求的方式：规则的用户可通过FillManner.Add(webApiIdDest, fldName, expr, baseType)
  /// </summary>
  public ESRuleApi_FillManner FillManner
  {
    get { return this.m_oFillManner; }
  }

  private ESRuleApi_FillManner m_oFillManner = new ESRuleApi_FillManner();

  /// <summary>
  /// Source tables. They are passed to Init, renamed by _ReplaceNameInContent, and shown in angle
  /// brackets by MakeDesc.
  /// </summary>
  public string Dts = "";

  /// <summary>
  /// ESRule中表与表之间的连接语句
  /// </summary>
  public string JoinCond = "";

  /// <summary>
  /// 挂接点-目标WebApi名称
  /// </summary>
  public string WebApiNameDest = "";

  /// <summary>
  /// Sets the rule type that ToXml_ writes as the RuleType integer.
  /// </summary>
  public cRuleWebApiWriter()
  {
    RuleType = Enum_RuleType.eRuleWebApiWriter;
  }

  /// <summary>
  /// 在使用之前调用
  /// </summary>
  protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
  {
    // Init gets Dts and an empty second argument. Content is renamed only when at least one
    // replacement list is given.
    Init(st, Dts, "", replaceDtName, replaceFldNames);

    if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
    {
      _ReplaceNameInContent(replaceDtName, replaceFldNames);
    }
  }


  /// <summary>
  /// 内部使用
  /// </summary>
  protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
  {
    if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
    {
      return;
    }

    // Order of renaming: the base content, then the request expressions, then the join XML, then
    // Dts, and finally the description is regenerated from the renamed values.
    base._ReplaceNameInContent(replaceDtName, replaceFldNames);

    this.FillManner.ReplaceName_(replaceDtName, replaceFldNames);

    //JoinCond：一组key，exp构成
    //Join
    if (!string.IsNullOrEmpty(this.JoinCond))
    {
      // LoadXml replaces the whole content of the shared m_oXml document with the join conditions.
      this.m_oXml.LoadXml(this.JoinCond);
      XmlElement e_Join = (XmlElement)this.m_oXml.DocumentElement;

      string leftExp = "";
      string leftExpBase = "";
      string rightExp = "";
      string rightExpBase = "";

      // Each join entry has its left and right expressions rewritten, and an attribute is written
      // back only when the rewrite changed its text.
      foreach (XmlElement e_One in e_Join.ChildNodes)
      {
        leftExp = e_One.GetAttribute("left"); //exp
        leftExpBase = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, leftExp);
        if (leftExpBase != leftExp)
        {
          e_One.SetAttribute("left", leftExpBase);
        }
        rightExp = e_One.GetAttribute("right"); //exp
        rightExpBase = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, rightExp);
        if (rightExpBase != rightExp)
        {
          e_One.SetAttribute("right", rightExpBase);
        }
      }

      // Stores the rewritten join XML back as a string so that later parsing and ToXml_ see the
      // new names.
      this.JoinCond = e_Join.OuterXml;
    }

    // Dts is passed by ref and renamed in place using the table replacement list.
    this.ChangDtNameWithNewOne_(ref this.Dts, replaceDtName);
    MakeDesc();
  }


  /// <summary>
  /// 内部使用
  /// </summary>
  internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
  {
    // Any exception, including ESUserInputException from a where clause that fails verification,
    // is recorded through SetErr and turns the result into "".
    try
    {
      this._PreCompile(st, replaceDtName, replaceFldNames);
      XmlElement e_Specs = m_oXml.CreateElement("specs");

      string finalSql = "";

      XmlElement e_Spec = null;
      // First spec, usedb 0: _getSql runs with FormDataIn 0 and skips getSql_formVarInDB. The
      // second spec repeats this with usedb 1. _getSql overwrites finalSql on each pass, so
      // nothing carries over between them.
      e_Spec = m_oXml.CreateElement("spec");
      e_Specs.AppendChild(e_Spec);
      e_Spec.SetAttribute("usedb", "0");
      _getSql(ref finalSql, false);
      if (!string.IsNullOrEmpty(finalSql))
      {
        e_Spec.SetAttribute("sql", finalSql);
      }
      getSpec_(ref e_Spec, false, null);

      e_Spec = m_oXml.CreateElement("spec");
      e_Specs.AppendChild(e_Spec);
      e_Spec.SetAttribute("usedb", "1");
      _getSql(ref finalSql, true);
      if (!string.IsNullOrEmpty(finalSql))
      {
        e_Spec.SetAttribute("sql", finalSql);
      }
      getSpec_(ref e_Spec, true, null);

      // Result shape: <specs><spec usedb="0" .../><spec usedb="1" .../><cond>...</cond></specs>,
      // where cond appears only when ExecCond is set.
      if (!string.IsNullOrEmpty(this.ExecCond))
      {
        XmlElement e_Cond = e_Specs.AppendChild(m_oXml.CreateElement("cond")) as XmlElement;
        e_Cond.InnerXml = GetExecCondSpec_(st, replaceDtName, replaceFldNames);
      }

      return e_Specs.OuterXml;
    }
    catch (Exception ex)
    {
      this.SetErr("Error in cRuleWebApiWriter.GetSpec_: " + ex.Message, CESEnum_ErrType.Customed);
      return "";
    }
  }

  #region ESPack

  /// <summary>
  /// 获取拼库语句(搜索语句)
  /// </summary>
  private void _getSql(ref string finalSql, bool thisFormDataInDB = false)
  {
    // hSel maps each select alias such as F12 to its parsed SQL expression.
    Dictionary<string, string> hSel = new Dictionary<string, string>();
    Dictionary<string, string> hFrom = new Dictionary<string, string>();
    List<string> coWhere = new List<string>();
    List<string> coHaving = new List<string>();
    List<string> coGroupByExpr = new List<string>();

    // Set before any expression is parsed in this pass, since parsing goes through m_oExp.
    m_oExp.FormDataIn = thisFormDataInDB ? 1 : 0;

    // Runs at the start of each pass, before the set and where parsers register their expressions
    // through AddExpr_.
    ClearAllExpr_();

    _getRelaDts();

    _getSql_parseSet(ref hSel);
    _getSql_parseWhere(ref coWhere, ref coHaving);

    getSql_procSysVar_case(ref hFrom, ref coWhere);

    getSql_getFrom(ref hFrom);

    getSql_getJoinRcId(ref coWhere, hFrom);

    if (thisFormDataInDB)
    {
      getSql_formVarInDB(ref hFrom, ref coWhere);
    }

    bool isDistinct = false;
    getSql_getGroupBy(ref isDistinct, ref coGroupByExpr);

    //凑拼出来的数据
    string sFinalSql = "select ";
    // Select items and from tables are joined with "," and paired with " as ". The from, where,
    // group by and having clauses are added only when their collections are not empty, and where
    // items are joined with " and ".
    sFinalSql += Set2String_(hSel, ",", true, " as ");
    if (hFrom.Count > 0)
    {
      sFinalSql += " from " + Set2String_(hFrom, ",", true, " as ");
    }
    if (coWhere.Count > 0)
    {
      sFinalSql += " where " + Set2String_(coWhere, " and ");
    }
    if (coGroupByExpr.Count > 0)
    {
      sFinalSql += " group by " + Set2String_(coGroupByExpr, ",");
    }
    if (coHaving.Count > 0)
    {
      sFinalSql += " having " + Set2String_(coHaving, ",");
    }

    finalSql = sFinalSql;
  }

  /// <summary>
  /// 解析set子句
  /// </summary>
  private void _getSql_parseSet(ref Dictionary<string, string> hSel)
  {
    // pos is the number of requests, so there is one select column and one fld element per
    // request.
    int pos = this.FillManner.Count;
    XmlElement e_Fld = null;
    string finalSql = "";
    bool oneFldInDB = false;
    XmlElement e_Desc = null;
    CESType_RuleFillApi_Req oneInput = null;
    string sKey = "";

    for (int i = 0; i < pos; i++)
    {
      oneInput = this.FillManner.Item(i);
      // A field id of 12 gives key F12. Two requests with the same id make Dictionary.Add throw,
      // which GetSpec_ turns into an error and an empty result.
      sKey = "F" + oneInput.WebApiApiFIdDest.ToString();

      // finalSql, oneFldInDB and e_Desc are outputs that are overwritten on every iteration.
      _ParseExpression(ref m_oAllExpr, oneInput.Expr, (ESRuleDataType)oneInput.BaseType, ref finalSql, ref oneFldInDB, ref e_Desc);

      e_Fld = m_oXml.CreateElement("fld");
      e_Fld.SetAttribute("baseType", ((int)(oneInput.BaseType)).ToString());
      e_Fld.SetAttribute("expr", oneInput.Expr);
      e_Fld.SetAttribute("fldIdDest", oneInput.WebApiApiFIdDest.ToString());
      e_Fld.SetAttribute("fldName", oneInput.WebApiFldName);
      e_Fld.SetAttribute("finalSql", finalSql);
      e_Fld.AppendChild(e_Desc);

      this.AddExpr_(e_Fld, "select");

      hSel.Add(sKey, finalSql);
    }
  }

  /// <summary>
  /// 解析where子句
  /// </summary>
  private void _getSql_parseWhere(ref List<string> coWhere, ref List<string> coHaving)
  {
    // Without a filter or a join there is no where clause.
    if (string.IsNullOrEmpty(this.FilterCond) && string.IsNullOrEmpty(this.JoinCond))
    {
      return;
    }

    //join和过滤组成的新的表达式
    string expr = _CombineFilterAndJoin(this.FilterCond, this.JoinCond);

    string error = "";
    XmlElement e_Desc = null;

    // The combined condition must verify as a boolean. Otherwise the expression engine's error
    // text is thrown as a user input error.
    if (!this.m_oExp.Verify(ESRuleDataType.esBool, expr, ref error))
    {
      throw (new ESUserInputException(this.m_oExp.ErrDescription));
    }

    bool isFldInExprInDB = false;

    string finalCond = "";
    string tempCond = "";

    _ParseExpression(ref m_oAllExpr, expr, ESRuleDataType.esDTypeBool, ref finalCond, ref isFldInExprInDB, ref e_Desc, "");

    if (!string.IsNullOrEmpty(finalCond))
      coWhere.Add(finalCond);

    if (!string.IsNullOrEmpty(tempCond))
      coHaving.Add(tempCond);

    AddExpr_(e_Desc, "where");
  }

  #endregion



  /// <summary>
  /// 自动生成描述
  /// </summary>
  public void MakeDesc()
  {
    // RGB(255,0,0) RuleSource
    string sRuleSource = this.Dts;
    // Wrapping Dts in brackets means sRuleSource is never empty, so the red node below is always
    // added, even when Dts is "".
    sRuleSource = "<" + sRuleSource + ">";
    // RGB(192,86,0) RuleJoin
    string sRuleJoin = "";
    if (!string.IsNullOrEmpty(this.JoinCond))
    {
      // The join XML is turned into readable text by getSql_ParseJoin_ and then shortened by
      // _makeDesc_autoCut.
      sRuleJoin = "<" + GetErrMsg(35607) + _makeDesc_autoCut(this.getSql_ParseJoin_(this.JoinCond)) + ">";
    }
    // RGB(0,128,0) RuleFilter
    string sRuleFilter = "";
    if (!string.IsNullOrEmpty(this.FilterCond))
    {
      sRuleFilter = "<" + GetErrMsg(35608) + this.FilterCond + ">";
    }
    // Black
    string sDescdb = "";
    sDescdb = GetErrMsg(35609) + sRuleSource + GetErrMsg(35610);

    // Message 35612 is used when there is neither a join nor a filter, and 35611 when at least one
    // of them is present.
    if (string.IsNullOrEmpty(sRuleJoin) && string.IsNullOrEmpty(sRuleFilter))
    {
      sDescdb += GetErrMsg(35612);
    }
    else
    {
      sDescdb += GetErrMsg(35611);

    }

    string tab = cstSpace;
    string strEnter = Environment.NewLine;
    if (!string.IsNullOrEmpty(sRuleJoin))
      sDescdb += strEnter + tab + sRuleJoin;
    if (!string.IsNullOrEmpty(sRuleFilter))
      sDescdb += strEnter + tab + sRuleFilter;

    // blue
    string sWebApiDest = "<" + this.WebApiNameDest + ">";

    // Resource 85900 falls back to the given default text, followed by the bracketed WebApi name.
    sDescdb = sDescdb + cRuleBase.cstRtn + ResourceExternal.LoadResString("85900", "按以下方式调用WebApi：") + sWebApiDest + ": ";
    // Reading FillManner.Desc can rebuild the request summary. _makeDesc_fillManner appends to
    // sDescdb by ref and returns the segment that gets coloured.
    string sWebApiValue = this._makeDesc_fillManner(this.FillManner.Desc, ref sDescdb);

    // 执行规则的条件
    // Green
    string sDescWhen = this._makeDesc_ExecCond(this.ExecCond, ref sDescdb);

    // The full text goes into txt, and each non-empty segment becomes a child node with its RGB
    // colour. The result is saved as RuleDesc.
    XmlElement e_Desc = this.m_oXml.CreateElement("desc");
    e_Desc.SetAttribute("txt", sDescdb);
    if (!string.IsNullOrEmpty(sRuleSource))
      this._makeDesc_newRGBNode(ref e_Desc, sRuleSource, 255, 0, 0);
    if (!string.IsNullOrEmpty(sRuleJoin))
      this._makeDesc_newRGBNode(ref e_Desc, sRuleJoin, 192, 86, 0);
    if (!string.IsNullOrEmpty(sRuleFilter))
      this._makeDesc_newRGBNode(ref e_Desc, sRuleFilter, 0, 128, 0);
    if (!string.IsNullOrEmpty(sWebApiDest))
      this._makeDesc_newRGBNode(ref e_Desc, sWebApiDest, 0, 0, 255);
    if (!string.IsNullOrEmpty(sWebApiValue))
      this._makeDesc_newRGBNode(ref e_Desc, sWebApiValue, 0, 0, 255);
    if (!string.IsNullOrEmpty(sDescWhen))
      this._makeDesc_newRGBNode(ref e_Desc, sDescWhen, 0, 128, 0);

    this.RuleDesc = e_Desc.OuterXml;
  }

  /// <summary>
  /// 内部使用
  /// </summary>
  internal XmlElement ToXml_(XmlDocument xml)
  {
    // Boolean flags are written as "1" or "0", Dts goes into the DTs attribute, and the requests
    // are appended as a MannersReq child element.
    XmlElement e_Rule = xml.CreateElement("Rule");

    e_Rule.SetAttribute("RuleName", RuleName);
    e_Rule.SetAttribute("RuleType", ((int)RuleType).ToString());
    e_Rule.SetAttribute("FilterCond", this.FilterCond);
    e_Rule.SetAttribute("ExecCond", this.ExecCond);
    e_Rule.SetAttribute("JoinCond", this.JoinCond);
    e_Rule.SetAttribute("DTs", this.Dts);
    e_Rule.SetAttribute("Op", this.Op);
    e_Rule.SetAttribute("AppOrder", this.AppOrder.ToString());
    e_Rule.SetAttribute("DBType", ((int)this.DbType).ToString());
    e_Rule.SetAttribute("WebApiNameDest", this.WebApiNameDest);

    e_Rule.SetAttribute("UseIsNull", this.UseIsNull == true ? "1" : "0");
    e_Rule.SetAttribute("DistinctFromSelf", this.DistinctFromSelf == true ? "1" : "0");
    e_Rule.SetAttribute("AppHide", this.AppHide == true ? "1" : "0"); //显示
    e_Rule.SetAttribute("AppMenu", this.AppMenu == true ? "1" : "0"); //挂接在相应的菜单上
    e_Rule.SetAttribute("AppVBA", this.AppVBA == true ? "1" : "0"); //挂接在VBA上
    e_Rule.SetAttribute("RuleRemark", this.RuleRemark); //备注
    e_Rule.AppendChild(this.FillManner.ToXml_(xml));
    return e_Rule;
  }
}

/// <summary>
/// 向WebApi中填入数据规则集
/// </summary>
public class cRuleWebApiWriters : BOList<cRuleWebApiWriter>
{
}
