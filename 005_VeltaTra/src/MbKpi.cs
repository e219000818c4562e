/*
 * Holds one mobile KPI definition, a runtime or query id with grouping and statistic items, a data
 * scope and a filter, and turns it into a rule-query spec. GetSpec_ drives the work. _getSpec
 * collects tables, join conditions and the query's own filter when RtId names a standard query,
 * then maps group items to expressions and statistic items to aggregate calls. It turns the data
 * scope into a filter condition and lets cRuleQry produce the spec. The tables and fields reported
 * by that rule query are merged into Rela, and when rename maps are given the KPI's own Dts,
 * JoinCond and filter text are rewritten afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CLDBCommon;
using System.Data.Common;


public class MbKpi : BOItem
{
    /// <summary>
    /// Items holds both group items and statistic items, told apart by ItemType; their order sets
    /// the order of the generated columns.
    /// </summary>
    public List<MbKpiItem> Items = new List<MbKpiItem>();
    public int KPId { get; set; }
    public int KPId_0 { get; set; }
    public string RtId { get; set; }
    public string Title { get; set; }
    public string ChartType { get; set; }
    public string DataScope { get; set; }
    public string FilterDesc { get; set; }
    public string FilterSpec { get; set; }
    public string RtName { get; set; }
    public string IconProp { get; set; }
    /// <summary>
    /// 返回true表示是一个标准查询
    /// </summary>
    public bool IsStdQry
    {
        // For a standard query RtId must parse as an integer, because _getSpec passes
        // int.Parse(RtId) to the query repository.
        get { return !(RtId.EndsWith(".1")); }
    }

    /// <summary>
    /// 以逗号分隔的表名称列表
    /// </summary>
    public string Dts { get; set; }

    public string JoinCond { get; set; }

    public string Spec { get; set; }

    /// <summary>
    /// Rela gathers the tables, fields and runtime references that generated specs depend on, and
    /// _getSpec merges into it on each call rather than replacing it.
    /// </summary>
    ESType_RuleRelation m_tRela = new ESType_RuleRelation();
    internal ESType_RuleRelation Rela
    {
        get { return m_tRela; }
    }

    /// <summary>
    /// Copies the key into KPId_0 after a save, so the saved key becomes the original key for later
    /// updates.
    /// </summary>
    internal override void AfterSave_()
    {
        this.KPId_0 = this.KPId;
        this.ExistsInDB = true;
    }
    /// <summary>
    /// The spec is built from the current Dts before _ReplaceNameInContent rewrites Dts, JoinCond
    /// and the filter, so the rename maps are applied inside the spec by the rule query and only
    /// afterwards to this object's own fields.
    /// </summary>
    public void GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        this.Spec = this._getSpec(st, replaceDtName, replaceFldNames,Dts);
        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
        {
            _ReplaceNameInContent(st, replaceDtName, replaceFldNames);
        }
    }

    protected void _ReplaceNameInContent(CESTypeConnState st, string replaceDtNames = "", string replaceFldNames = "")
    {
        if (!string.IsNullOrEmpty(this.Dts))
        {
            string sDts = this.Dts;
            RulePubFunc.ChangDtNameWithNewOne_(ref sDts, replaceDtNames);
            this.Dts = sDts;
        }

        if (!string.IsNullOrEmpty(this.JoinCond))
        {
            string sN = this.JoinCond;
            RulePubFunc.ReplaceNameInJoinCondXml(ref sN, replaceDtNames, replaceFldNames);
            this.JoinCond = sN;
        }

        // The scope decides how FilterSpec is read: "all" uses no filter, "cond" holds a full
        // expression, and any other scope holds the date field that _getSpec compares with the
        // current date.
        if (this.DataScope == "all")
        {
            // pass
        }
        else if (this.DataScope == "cond")
        {
            FilterSpec = RulePubFunc.ReplaceNameInExpr(FilterSpec, replaceDtNames, replaceFldNames);
        }
        else
        {
            // For date scopes FilterDesc embeds the field between "/ " and " /", so that text is
            // patched only when the rename actually changed the expression.
            string sOriExpr = this.FilterSpec;
            this.FilterSpec = RulePubFunc.ReplaceNameInExpr(this.FilterSpec, replaceDtNames, replaceFldNames);
            if (sOriExpr != this.FilterSpec)
            {
                this.FilterDesc = this.FilterDesc.Replace("/ " + sOriExpr + " /", "/ " + this.FilterSpec + " /");
            }
        }
    }

    private ESRtTables GetRtTablesOnRt(CESTypeConnState st, string rtId)
    {
        ESRtTableRepo oRep = new ESRtTableRepo();
        oRep.Connect(st);
        return oRep.GetAll(rtId);
    }

    private cESQry GetQry(CESTypeConnState st, int id)
    {
        ESQryRepo oRep = new ESQryRepo();
        oRep.Connect(st);
        return oRep.GetOne(id);
    }


    /// <summary>
    /// Appends the inner XML of B's root element to A's root and returns A's root, so two
    /// conditions that each wrap joins in one root element become one root holding both sets.
    /// </summary>
    private string MergeJoin(string condA, string condB)
    {
        XmlDocument oDocA = new XmlDocument();
        oDocA.LoadXml(condA);
        XmlNode nodeRoot = oDocA.FirstChild;
        XmlDocument odocB = new XmlDocument();
        odocB.LoadXml(condB);
        nodeRoot.InnerXml = nodeRoot.InnerXml + odocB.FirstChild.InnerXml;
        return nodeRoot.OuterXml;
    }

    private string _getSpec(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "",string dts="")
    {
        string joinCond = "";
        string dataFilter = "";
        bool useDistinct = false;
        bool useIsNull = false;
        if (this.IsStdQry)
        {
            cESQry qry = this.GetQry(st, int.Parse(this.RtId));
            // A Dts given by the caller wins; otherwise it is every sub-table name followed by the
            // query's main table, each added through f_appItemToList.
            if (string.IsNullOrEmpty(dts))
            {
                dts = string.Join(",", qry.SubTabs.Select(t => t.DtName));
                Pubfunc.f_appItemToList(qry.Ds.DtName,ref dts);
            }
            dataFilter = qry.Ds.DtFilter;
            useDistinct = qry.Ds.IsDistinct;
            useIsNull = qry.Ds.UseIsNull;

            string usingDataTables = "";
            string fullName = "";
            string[] fns;
            foreach (MbKpiItem item in this.Items)
            {
                // An item whose FullName lacks a "Table.Field" form is resolved from its FldId
                // through the query, and the resolved name is stored back on the item.
                fns = item.FullName.Split('.');
                if (fns.Length < 2)
                {                    
                    fullName = qry.GetFullName(item.FldId);
                    item.FullName = fullName;
                    fns = fullName.Split('.');
                }

                Pubfunc.f_appItemToList(fns[0], ref usingDataTables);
            }

            foreach (cESQrySubTab dt in qry.SubTabs)
            {
                if (!string.IsNullOrEmpty(dt.JoinCond))
                {
                    // A sub-table's join is kept when an item uses that table, or when the KPI's
                    // own JoinCond never mentions a field of it in the form "Dt. in quotes; this
                    // keeps one join from being added twice.
                    if (Pubfunc.f_itemExists(dt.DtName, usingDataTables) || !(this.JoinCond ?? "").Contains("\"" + dt.DtName + "."))
                    {                        
                        Pubfunc.f_appItemToList(dt.JoinCond.Replace("<joins>", "").Replace("</joins>", ""), ref joinCond, "");
                    }
                }
            }

            // Each kept join had its joins wrapper removed before being appended, so the whole set
            // is wrapped once here.
            if (!string.IsNullOrEmpty(joinCond))
                joinCond = "<joins>" + joinCond + "</joins>";
        }

        // With no query joins the KPI's own JoinCond is used as it is, and with both present
        // MergeJoin combines them into one joins element.
        if (string.IsNullOrEmpty(joinCond))
        {
            joinCond = this.JoinCond;
        }
        else if (!string.IsNullOrEmpty(this.JoinCond))
        {
            joinCond = this.MergeJoin(joinCond, this.JoinCond);
        }


        cRuleQry ruleQry = new cRuleQry();
        ruleQry.RuleType = Enum_RuleType.eRuleQrySimple;
        ruleQry.RuleName = this.KPId.ToString();
        ruleQry.RtId = this.RtId;
        ruleQry.Dts = dts;
        ruleQry.IsDistinct = useDistinct;
        ruleQry.UseIsNull = useIsNull;
        ruleQry.JoinCond = joinCond;

        ruleQry.FillManner.Clear();
        // Group items are numbered first from 0, and statistic items continue the same counter, so
        // two groups and one statistic get the positions 0, 1 and 2.
        MbKpiItem[] groups = this.Items.Where(o => o.ItemType == (int)Enum_MbKpiItemType.Group).ToArray();
        int itemOrdNum = 0;
        string grpSpec;
        foreach (MbKpiItem groupItem in groups)
        {
            grpSpec = "{0}";
            // Date group types wrap the field in a date expression, for example MonthByDate gives
            // year*100 plus month so months group and sort as one number; any other GrpType groups
            // on the plain field.
            if (groupItem.GrpType == (int)Enum_KpiGrpType.Date)
            {
                grpSpec = "转文字({0},'YYYY-MM-DD')";
            }
            else if (groupItem.GrpType == (int)Enum_KpiGrpType.MonthByDate)
            {
                grpSpec = "年份值({0})*100+月份值({0})";
            }
            else if (groupItem.GrpType == (int)Enum_KpiGrpType.YearByDate)
            {
                grpSpec = "年份值({0})";
            }
            else if (groupItem.GrpType == (int)Enum_KpiGrpType.QuarterByDate)
            {
                grpSpec = "季度值({0})";
            }
            grpSpec = string.Format(grpSpec, groupItem.FullName);

            ruleQry.FillManner.Add(groupItem.FldId, groupItem.FullName, grpSpec, Enum_RuleFillOp.RfoByExpress, groupItem.OrdType, itemOrdNum, false);
            itemOrdNum++;

        }

        // Maps StaticType values 1 to 5 to the aggregate function names; any other StaticType
        // apart from 19 is not a key, so the dictionary lookup throws KeyNotFoundException.
        Dictionary<int, string> dicStatics = new Dictionary<int, string>() { { 1, "合计" }, { 2, "平均" }, { 3, "最大值" }, { 4, "最小值" }, { 5, "计数" } };
        MbKpiItem[] statics = this.Items.Where(o => o.ItemType == (int)Enum_MbKpiItemType.Static).ToArray();
        string statisExpr;
        foreach (MbKpiItem statItem in statics)
        {
            // StaticType 19 becomes the count function applied to the constant 1, which counts
            // rows without naming a field.
            if (statItem.StaticType == 19)
            {
                statisExpr = dicStatics[5] + "(1)";
            }
            else
            {
                statisExpr = dicStatics[statItem.StaticType] + "(" + statItem.FullName + ")";
            }

            // Statistic columns pass their position number where group columns pass a field id,
            // since an aggregate expression has no single field.
            ruleQry.FillManner.Add(itemOrdNum, statisExpr, statisExpr, Enum_RuleFillOp.RfoByExpress, statItem.OrdType, itemOrdNum, false);

            itemOrdNum++;
        }

        if (this.DataScope != "all")
        {
            if (this.DataScope == "cond")
            {
                ruleQry.FilterCond =this.FilterSpec;
            }
            else if (this.DataScope.Length == 1 && "yqmwd".IndexOf(this.DataScope) != -1)
            {
                // A one-letter scope keeps rows whose date field in FilterSpec falls in the same
                // year, quarter, month, week or day as the current date; any other scope that is
                // neither "all" nor "cond" sets no filter.
                if (this.DataScope == "y")
                {
                    ruleQry.FilterCond = string.Format("年份值({0}) = 年份值(系统变量.当前日期)", this.FilterSpec);
                }
                if (this.DataScope == "q")
                {
                    ruleQry.FilterCond = string.Format("年份值({0}) = 年份值(系统变量.当前日期) 并且 季度值({0}) = 季度值(系统变量.当前日期)", this.FilterSpec);
                }
                if (this.DataScope == "m")
                {
                    ruleQry.FilterCond = string.Format("年份值({0}) = 年份值(系统变量.当前日期) 并且 月份值({0}) = 月份值(系统变量.当前日期)", this.FilterSpec);
                }
                if (this.DataScope == "w")
                {
                    // Two dates fall in the same week when stepping each back by its weekday
                    // number lands on the same date.
                    ruleQry.FilterCond = string.Format("日期值(日期加减(dd, -星期({0}),{0})) = 日期值(日期加减(dd, -星期(系统变量.当前日期),系统变量.当前日期))", this.FilterSpec);
                }
                if (this.DataScope == "d")
                {
                    ruleQry.FilterCond = string.Format("日期值({0}) = 日期值(系统变量.当前日期)", this.FilterSpec);
                }
            }
        }

        // The query's own data filter is joined to the KPI filter with "并且", each in brackets. If the
        // KPI has no filter, the data filter is used alone.
        if (this.IsStdQry && !string.IsNullOrEmpty(dataFilter))
        {
            string filterCond = string.IsNullOrEmpty(ruleQry.FilterCond) ? "" : "(" + ruleQry.FilterCond + ")";
            Pubfunc.f_appItemToList("(" + dataFilter + ")", ref filterCond, " " + ResourceExternal.LoadResString(6306,"并且")+" ");
            ruleQry.FilterCond = filterCond;
        }

        // A count of all rows alone (StaticType 19) names no field, so it reads all the KPI's tables.
        string spec = ruleQry.GetSpec_(st, replaceDtName, replaceFldNames, groups.Length > 0 || statics.Any(o => o.StaticType != 19));
        // An empty spec means the rule query failed, and its error is raised through ThrowError.
        if (string.IsNullOrEmpty(spec))
        {
            this.ThrowError(ruleQry.ErrInfo);
        }

        // The rule query's dependencies are merged into this KPI's accumulated Rela sets instead
        // of replacing them.
        Pubfunc.f_mergeSet(ruleQry.Rela.RelaDataTables, ref this.m_tRela.RelaDataTables);
        Pubfunc.f_mergeSet(ruleQry.Rela.RelaDataFields, ref this.m_tRela.RelaDataFields);
        Pubfunc.f_mergeSet(ruleQry.Rela.RelaRtts, ref this.m_tRela.RelaRtts);
        Pubfunc.f_mergeSet(ruleQry.Rela.RelaRtfs, ref this.m_tRela.RelaRtfs);

        return spec;
    }
}
