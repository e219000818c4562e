/*
 * Defines a rule that inserts computed detail rows into a destination data table and renders that
 * work as XML specs holding SQL text. GetSpec_ first runs _PreCompile, which initialises tables
 * for RtIdDest and keeps the connection state that _getSql_getOtherFld later needs. It then calls
 * _getSql twice, once with form data outside the database and once with it inside. _getSql gathers
 * select, from, where, group and order parts through the helper methods, writes the result to a
 * temporary table, then inserts from it into the destination with continued row numbers and
 * optional uniqueness checks. MakeDesc and ToXml_ read the same fields to produce a coloured
 * description and a serialized form of the rule.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

/// <summary>
/// Rule of type eRuleInsDetail. SetManner holds one fill entry per destination field, Matcher adds
/// a matching condition to the source filter, and RtNameDest names the destination container in
/// descriptions.
/// </summary>
public class cRuleInsDetail : cRuleBase
{
    /// <summary>
    /// Connection state saved by _PreCompile. _getSql_getOtherFld connects with it to read the
    /// destination container's tables, so _PreCompile must run before any SQL is built.
    /// </summary>
    CESTypeConnState m_oConnState;

    public cURule_SetManner SetManner
    {
        get
        {
            return m_oSetManner;
        }
    }
    /// <summary>
    /// Fill entries: each carries a destination field id and name, a source expression, a base
    /// type, a sort order and a uniqueness flag, all read by _getSql and its helpers.
    /// </summary>
    cURule_SetManner m_oSetManner = new cURule_SetManner();
    public string RtNameDest = "";
    /// <summary>
    /// Match condition text. _getSql_parseWhere joins it to FilterCond, and name replacement
    /// rewrites it like the other expressions.
    /// </summary>
    public string Matcher = "";

    public cRuleInsDetail()
    {
        RuleType = Enum_RuleType.eRuleInsDetail;
    }
    /// <summary>
    /// Returns null when no tables are loaded; otherwise returns the table whose id is DtIdDest.
    /// </summary>
    ESDBTable DtDest()
    {
        if (DBTables.Count == 0)
        {
            return null;
        }
        return DBTables.ItemById(DtIdDest);
    }
    protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
    {
        // Nothing to rename when both replacement lists are empty, so the description is also left
        // as it is.
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
        {
            return;
        }
        base._ReplaceNameInContent(replaceDtName, replaceFldNames);
        SetManner.ReplaceName_(replaceDtName, replaceFldNames);
        ChangDtNameWithNewOne_(ref DtNameDest, replaceDtName, false);
        Matcher = RulePubFunc.ReplaceNameInExpr(Matcher, replaceDtName, replaceFldNames);
        //--改变源数据表Fld、Chk的FldName--
        ESDBField fld = null;
        // Refreshes each fill entry's FldName from whichever loaded table holds its destination
        // field id. If several tables hold that id, the last one in DBTables wins.
        foreach (CESType_URuleFill URuleFillFld in SetManner)
        {
            foreach (ESDBTable dbTab in DBTables)
            {
                //'------------找出源数据表以改变字段名---------------------'
                if (dbTab.Fields.ContainsId(URuleFillFld.FldIdDest))
                {
                    fld = dbTab.Fields.ItemById(URuleFillFld.FldIdDest);
                    URuleFillFld.FldName = fld.Name;
                }
            }
        }
        // The description embeds field and table names, so it is rebuilt after renaming.
        MakeDesc();
    }
    protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        // Init receives RtIdDest, so the destination container's tables are available to DtDest
        // and the SQL builders.
        Init(st, "", RtIdDest, replaceDtName, replaceFldNames);
        m_oConnState = st;
        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
        {
            _ReplaceNameInContent(replaceDtName, replaceFldNames);
        }
    }
    internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        try
        {
            // Any exception below, including one from a helper, is reported through SetErr and
            // turned into an empty result.
            _PreCompile(st, replaceDtName, replaceFldNames);
            XmlElement specsNode = null;
            string sql = "";
            string sqlForSelect = "";
            string sqlResave = "";
            XmlElement newNodeSpec = null;
            specsNode = m_oXml.CreateElement("specs");
            newNodeSpec = m_oXml.CreateElement("spec");
            specsNode.AppendChild(newNodeSpec);
            // The first spec, usedb=0, is built with form data treated as not in the database.
            // Attributes whose SQL is empty are left out.
            newNodeSpec.SetAttribute("usedb", "0");
            _getSql(ref sql, ref sqlForSelect, ref sqlResave);
            if (!string.IsNullOrEmpty(sql))
            {
                newNodeSpec.SetAttribute("sql", sql);
            }
            if (!string.IsNullOrEmpty(sqlForSelect))
            {
                newNodeSpec.SetAttribute("sqlForSelect", sqlForSelect);
            }
            if (!string.IsNullOrEmpty(sqlResave))
            {
                newNodeSpec.SetAttribute("sqlResave", sqlResave);
            }
            getSpec_(ref newNodeSpec, false);

            string tmpDtNameSource = "";
            if (!string.IsNullOrEmpty(replaceDtName))
            {
                // The source table name is the part after the first colon. A non-empty
                // replaceDtName with no colon throws IndexOutOfRangeException, which the catch
                // turns into an empty result.
                tmpDtNameSource = replaceDtName.Split(':')[1];
            }
            // The second spec, usedb=1, lets RtTabsCreated decide whether _getSql treats form data
            // as already in the database. The sql variables are reused, and _getSql overwrites
            // them.
            bool tmpCreated = RtTabsCreated(tmpDtNameSource);
            newNodeSpec = m_oXml.CreateElement("spec");
            specsNode.AppendChild(newNodeSpec);
            newNodeSpec.SetAttribute("usedb", "1");
            _getSql(ref sql, ref sqlForSelect, ref sqlResave, tmpCreated);
            if (!string.IsNullOrEmpty(sql))
            {
                newNodeSpec.SetAttribute("sql", sql);
            }
            if (!string.IsNullOrEmpty(sqlForSelect))
            {
                newNodeSpec.SetAttribute("sqlForSelect", sqlForSelect);
            }
            if (!string.IsNullOrEmpty(sqlResave))
            {
                newNodeSpec.SetAttribute("sqlResave", sqlResave);
            }
            getSpec_(ref newNodeSpec, tmpCreated);

            // Unless NotTriggerWi is set, two statements go on the specs node. sqlForLock marks
            // repository cases whose RcId has a changed destination row under RtId
            // cst_SysVar_RtId. sqlClearChg then resets those changed flags from 1 to 0.
            if (NotTriggerWi == false)
            {
                string dtyQueryBuffer = this.DtDest().RefName(true);
                // When DBMSType2 is not 0, the update names the alias _Rep directly and puts only
                // the destination in the from clause. When it is 0, the system table is listed in
                // the from clause with alias _Rep.
                if ((this.DBMSType2) != (CLDBCommon.DBMSTypes)0)
                {
                    sql = "update {0} _Rep set commitByDataWriter=1 from {1} t where t.{2}=1 and _Rep.RtId={3} and t.{4}=_Rep.RcId";
                }
                else
                {
                    sql = "update _Rep set commitByDataWriter=1 from {0} _Rep,{1} t where t.{2}=1 and _Rep.RtId={3} and t.{4}=_Rep.RcId";
                }
                sql = string.Format(sql, cst_SysTab_Repcases, dtyQueryBuffer,
                    _sysFldName(CESEnum_SysFld.sysChanged), cst_SysVar_RtId, _sysFldName(CESEnum_SysFld.sysRcId));
                specsNode.SetAttribute("sqlForLock", sql);
                // 
                // 清除已写完、清除成功的变更标志 
                // 
                sql = string.Format("update {0} set {1}=0 where {1}=1", dtyQueryBuffer, this._sysFldName(CESEnum_SysFld.sysChanged));
                specsNode.SetAttribute("sqlClearChg", sql);
            }
            if (!string.IsNullOrEmpty(ExecCond))
            {
                // When an execution condition is set, it is added as a cond child holding its own
                // spec.
                specsNode.AppendChild(m_oXml.CreateElement("cond")).InnerXml = GetExecCondSpec_(st, replaceDtName, replaceFldNames);
            }
            return specsNode.OuterXml;
        }
        catch (Exception e)
        {
            SetErr("Error in cRuleInsDetail.GetSpec_: " + e.Message, CESEnum_ErrType.Customed, "");
            return "";
        }
    }
    /// <summary>
    /// Builds three scripts through ref parameters. sql fills a temporary table and inserts from it
    /// into the destination. sqlForSelect is built only when picture or link fields are set: it
    /// fills the temp table and reads those fields back with final row numbers. sqlResave is built
    /// only when ReSave is set: it fills the temp table and returns its distinct RcIds. The
    /// caller's sql value is always overwritten.
    /// </summary>
    void _getSql(
        ref string sql,
        ref string sqlForSelect, ref string sqlResave,
        bool thisFormDataInDB = false)
    {
        string orderBy;
        Dictionary<string, string> hSel;
        Dictionary<string, string> hFrom;
        List<string> coWhere;
        List<string> coHaving;
        List<string> coGroupBy;
        bool bHasGroupBy = false;

        sqlForSelect = "";
        sqlResave = "";
        hSel = new Dictionary<string, string>();
        hFrom = new Dictionary<string, string>();
        coWhere = new List<string>();
        coHaving = new List<string>();
        coGroupBy = new List<string>();
        orderBy = "";
        // Clears expressions collected by an earlier call, because GetSpec_ runs this method twice
        // on the same rule.
        ClearAllExpr_();
        this.m_oExp.FormDataIn = (short)(thisFormDataInDB == true ? 1 : 0);
        this._getSql_parseSet(ref hSel, ref orderBy);
        this._getSql_parseWhere(ref coWhere, ref coHaving);
        this.getSql_procSysVar_case(ref hFrom, ref coWhere, null);
        this.getSql_getFrom(ref hFrom, true, null);
        this.getSql_getJoinRcId(ref coWhere, hFrom);
        this.getSql_getGroupBy(ref bHasGroupBy, ref coGroupBy, null, thisFormDataInDB, "");
        if (thisFormDataInDB)
        {
            this.getSql_formVarInDB(ref hFrom, ref coWhere, null);
        }
        // Runs after the steps above because it checks hFrom, which they fill, to pick the table
        // that supplies RcId. It also adds the system columns.
        _getSql_getOtherFld(ref hSel, ref hFrom, ref coWhere, ref coGroupBy, bHasGroupBy);

        //---结果先存入临时表---
        string tmpSetResult = "";
        string tmpTabName;
        if ((this.DBMSType2) != (CLDBCommon.DBMSTypes)0)
        {
            // The temporary table name joins the rule id and a random suffix from
            // Pubfunc.RandomNumber(4). When DBMSType2 is not 0, the table is created with 'create
            // temporary table ... as select'. When it is 0, it is filled by 'select ... into'.
            tmpTabName = SqlHelper.AddSquareBrackets("##t_" + RuleId + "_" + Pubfunc.RandomNumber(4), this.DBMSType2);
            tmpSetResult = "create temporary table " + tmpTabName + " as ";
        }
        else
        {
            tmpTabName = "#t_" + RuleId + "_" + Pubfunc.RandomNumber(4);
        }
        tmpSetResult = tmpSetResult + "select ";
        // Distinct is added only when DistinctFromSelf is set and there is no grouping.
        if (!bHasGroupBy && DistinctFromSelf)
        {
            tmpSetResult = tmpSetResult + "distinct ";
        }
        // Each hSel entry becomes 'expression as [field]', so the temp table's columns carry the
        // destination field names used by the insert below.
        tmpSetResult = tmpSetResult + Set2String_(hSel, ",", true, " as ", false);
        if ((this.DBMSType2) == (CLDBCommon.DBMSTypes)0)
        {
            tmpSetResult = tmpSetResult + " into " + tmpTabName;
        }
        if (hFrom.Count > 0)
        {
            tmpSetResult = tmpSetResult + " from " + Set2String_(hFrom, ",", true, " as ", false);
        }
        if (coWhere.Count > 0)
        {
            tmpSetResult = tmpSetResult + " where " + Set2String_(coWhere, " and ");
        }
        if (coGroupBy.Count > 0)
        {
            tmpSetResult = tmpSetResult + " group by " + Set2String_(coGroupBy, ",");
        }
        if (coHaving.Count > 0)
        {
            tmpSetResult = tmpSetResult + " having " + Set2String_(coHaving, " and ");
        }
        if (!string.IsNullOrEmpty(orderBy))
        {
            tmpSetResult = tmpSetResult + " order by " + orderBy;
        }
        tmpSetResult = tmpSetResult + ";";

        sqlForSelect = "";
        string dtyQueryBuffer = DtDest().RefName(true);
        ESDBField dbItem = null;
        foreach (CESType_URuleFill uRuleFill in this.SetManner)
        {
            dbItem = DtDest().Fields.ItemById(uRuleFill.FldIdDest);
            // Only picture and link fields enter sqlForSelect. Each one adds an empty placeholder
            // column F<id>, followed by its value from the temp table.
            if (dbItem.BaseType == CESEnum_BaseType.esBaseTypePic || dbItem.BaseType == CESEnum_BaseType.esBaseTypeLink)
            {
                Pubfunc.f_appItemToList(string.Format("'' as F{0}", dbItem.Id), ref sqlForSelect);
                Pubfunc.f_appItemToList(string.Format("_a.{0}", this._AddSquareBrackets(dbItem.Name)), ref sqlForSelect);
            }
        }
        // Continues row numbers per record: the highest existing Rn for the same RcId in the
        // destination, or 0 if there is none, plus the temp row's own Rn. For example, existing
        // rows numbered up to 5 and temp rows numbered 1 and 2 for that RcId are written as 6 and
        // 7.
        string strRnForSelect = string.Format("{3}((select max({0}) from {1} as _b where _b.{2}=_a.{2}),0)+_a.{0}", this._sysFldName(CESEnum_SysFld.sysRn), dtyQueryBuffer, this._sysFldName(CESEnum_SysFld.sysRcId), SqlHelper.IsNullFunc(this.DBMSType2));
        if (!string.IsNullOrEmpty(sqlForSelect))
        {
            // The read-back adds RtId and RcId, the continued row number as Rn, and 0 as Cn.
            sqlForSelect = sqlForSelect + string.Format(",_a.{0},_a.{1},{2} as {3},0 as {4}", this._sysFldName(CESEnum_SysFld.sysRtId), this._sysFldName(CESEnum_SysFld.sysRcId), strRnForSelect, this._sysFldName(CESEnum_SysFld.sysRn), this._sysFldName(CESEnum_SysFld.sysCn));
            sqlForSelect = "select " + sqlForSelect + " from " + tmpTabName + " as _a";
        }
        if (ReSave)
        {
            sqlResave = "select distinct " + string.Format("_a.{0}", this._sysFldName(CESEnum_SysFld.sysRcId)) + " from " + tmpTabName + " as _a";
        }

        string strNamesForSelect = this.HashKey2String(hSel);
        // The insert copies every hSel column by name and swaps the Rn column for the continued
        // number. The swap matches only when the Rn name sits between two commas in the key list.
        string strSql2 = string.Format("insert into {0} ({1}) select {2} from {3} as _a", dtyQueryBuffer, strNamesForSelect, strNamesForSelect.Replace("," + this._sysFldName(CESEnum_SysFld.sysRn) + ",", "," + strRnForSelect + ","), tmpTabName);

        string sqlBuffer = "";
        bool bUniq = false;
        string exprForUnique1st = "";
        string strTmp1 = "";
        string strTmp2 = "";
        // Builds the uniqueness test from every fill entry marked IsUnique. It joins equalities
        // between temp row _a and existing row _c with 'and'.
        foreach (CESType_URuleFill uRuleFill in this.SetManner)
        {
            dbItem = this.DtDest().Fields.Item(uRuleFill.FldName);
            if (uRuleFill.IsUnique)
            {
                bUniq = true;
                if (!string.IsNullOrEmpty(sqlBuffer))
                {
                    sqlBuffer = sqlBuffer + " and ";
                }
                // With UseIsNull, both sides are wrapped by _AddIsNull according to the field's
                // base type before they are compared.
                if (this.UseIsNull)
                {
                    exprForUnique1st = string.Format("_a.{0}", dbItem.RealName);
                    strTmp2 = string.Format("_c.{0}", dbItem.RealName);
                    this._AddIsNull(dbItem.BaseType, this.DBMSType2, ref exprForUnique1st);
                    this._AddIsNull(dbItem.BaseType, this.DBMSType2, ref strTmp2);
                    sqlBuffer = sqlBuffer + string.Format("{0}={1}", exprForUnique1st, strTmp2);
                }
                else
                {
                    sqlBuffer = sqlBuffer + string.Format("_a.{0}=_c.{0}", dbItem.RealName);
                }
            }
        }
        // With at least one unique field, a temp row is skipped when a destination row with the
        // same RcId already has equal values in all unique fields.
        if (bUniq)
        {
            strSql2 = strSql2 + string.Format(" where not exists(select * from {0} as _c where _a.{1}=_c.{1} and {2})", dtyQueryBuffer, this._sysFldName(CESEnum_SysFld.sysRcId), sqlBuffer);
        }
        strSql2 = strSql2 + ";";
        string strSql3 = "drop table " + tmpTabName + ";";
        // When DBMSType2 is not 0, each statement is wrapped by SqlHelper.AddExecuteImmediate
        // inside one begin...end block, prefixed by 'declare' when the value is 15. When it is 0,
        // the statements are simply concatenated.
        if ((this.DBMSType2) != (CLDBCommon.DBMSTypes)0)
        {
            sql = ((this.DBMSType2) == (CLDBCommon.DBMSTypes)15 ? "declare " : "");
            sql = sql + "begin ";
            sql = sql + SqlHelper.AddExecuteImmediate(tmpSetResult);
            sql = sql + SqlHelper.AddExecuteImmediate(strSql2);
            sql = sql + SqlHelper.AddExecuteImmediate(strSql3);
            sql = sql + " end;";
            if (!string.IsNullOrEmpty(sqlForSelect))
            {
                strTmp1 = sqlForSelect;
                sqlForSelect = "begin ";
                sqlForSelect = sqlForSelect + SqlHelper.AddExecuteImmediate(tmpSetResult);
                sqlForSelect = sqlForSelect + SqlHelper.AddExecuteImmediate(strTmp1);
                sqlForSelect = sqlForSelect + SqlHelper.AddExecuteImmediate(strSql3);
                sqlForSelect = sqlForSelect + " end;";
            }
            if (!string.IsNullOrEmpty(sqlResave))
            {
                strTmp1 = sqlResave;
                sqlResave = "begin ";
                sqlResave = sqlResave + SqlHelper.AddExecuteImmediate(tmpSetResult);
                sqlResave = sqlResave + SqlHelper.AddExecuteImmediate(strTmp1);
                sqlResave = sqlResave + SqlHelper.AddExecuteImmediate(strSql3);
                sqlResave = sqlResave + " end;";
            }
        }
        else
        {
            sql = tmpSetResult + strSql2 + strSql3;
            if (!string.IsNullOrEmpty(sqlForSelect))
            {
                // Each auxiliary script starts with its own copy of the temp-table fill, so it can
                // run on its own.
                sqlForSelect = tmpSetResult + sqlForSelect;
            }
            if (!string.IsNullOrEmpty(sqlResave))
            {
                sqlResave = tmpSetResult + sqlResave;
            }
        }
    }

    /// <summary>
    /// Handles each fill entry in turn. It parses the expression to SQL, records a fld node with
    /// the parse details under 'select', and maps the bracketed destination field name to that SQL
    /// in hSel. When Ord is non-zero, it also appends the SQL to orderBy, adding ' desc' for
    /// eOrderByDesc. Dictionary.Add throws on a repeated key, so two entries with the same field
    /// name stop the build.
    /// </summary>
    void _getSql_parseSet(ref Dictionary<string, string> hSel, ref string orderBy)
    {
        XmlElement node = null;
        string exprResult = "";
        bool needNewWhere = false;
        XmlElement subSqlNodes = null;
        CESType_URuleFill cESType_URuleFillByRef = null;
        foreach (var setItem in this.SetManner)
        {
            cESType_URuleFillByRef = setItem;
            this._ParseExpression(ref this.m_oAllExpr, cESType_URuleFillByRef.Expr, (ESRuleDataType)cESType_URuleFillByRef.BaseType, ref exprResult, ref needNewWhere, ref subSqlNodes);
            node = m_oXml.CreateElement("fld");
            node.SetAttribute("baseType", ((int)cESType_URuleFillByRef.BaseType).ToString());
            node.SetAttribute("expr", cESType_URuleFillByRef.Expr);
            node.SetAttribute("fldIdDest", cESType_URuleFillByRef.FldIdDest.ToString());
            node.SetAttribute("fldName", cESType_URuleFillByRef.FldName);
            node.SetAttribute("ord", ((int)cESType_URuleFillByRef.Ord).ToString());
            node.SetAttribute("finalSql", exprResult);
            node.AppendChild(subSqlNodes);
            this.AddExpr_(node, "select");
            hSel.Add(this._AddSquareBrackets(cESType_URuleFillByRef.FldName), exprResult);
            if ((int)cESType_URuleFillByRef.Ord != 0)
            {
                Pubfunc.f_appItemToList(exprResult + (cESType_URuleFillByRef.Ord == CESEnum_OrdType.eOrderByDesc ? " desc" : ""), ref orderBy);
            }
        }
    }
    void _getSql_parseWhere(
        ref List<string> coWhere, ref List<string> coHaving)
    {
        // When both are set, FilterCond and Matcher are each put in parentheses with the text from
        // GetErrMsg(6306) between them. Either one alone is used as it is, and with neither no
        // condition is added.
        var strFilterCond = FilterCond;
        if (!string.IsNullOrEmpty(Matcher))
        {
            if (string.IsNullOrEmpty(strFilterCond))
            {
                strFilterCond = Matcher;
            }
            else
            {
                strFilterCond = "(" + strFilterCond + ") " + GetErrMsg(6306) + " (" + Matcher + ")";
            }
        }
        if (string.IsNullOrEmpty(strFilterCond))
        {
            return;
        }
        string strSqlForWhere = "";
        string strSqlForHaving = "";
        // The parser splits the condition into a where part and a having part. Each non-empty part
        // becomes one entry in its list.
        _ParseExpression(ref m_oAllExpr, strFilterCond, (ClESRule.ESRuleDataType)4, ref strSqlForWhere,
                      ref strSqlForHaving, "where");
        if (!string.IsNullOrEmpty(strSqlForWhere))
        {
            coWhere.Add(strSqlForWhere);
        }
        if (!string.IsNullOrEmpty(strSqlForHaving))
        {
            coHaving.Add(strSqlForHaving);
        }
    }
    /// <summary>
    /// Chooses which table supplies RcId for each inserted row. It then adds the destination
    /// container filter and the system columns RcId, Rn, Rc1, RtId and Changed to the select.
    /// </summary>
    void _getSql_getOtherFld(
        ref Dictionary<string, string> hSel, ref Dictionary<string, string> hFrom, ref List<string> coWhere,
        ref List<string> coGroupBy, bool bHasGroupBy)
    {
        string tdyKeyBuffer = "";
        bool found = false;
        string tabRefName = "";
        ESRtTables rtTabsDest = new ESRtTables();
        ESRtTableRepo rtTableDest = new ESRtTableRepo();
        rtTableDest.Connect(m_oConnState, "");
        rtTabsDest = rtTableDest.GetRtTablesOnRt(RtIdDest);
        if (rtTabsDest == null)
        {
            // Without the container's table list the source table can't be chosen, so the
            // repository's error description is raised.
            throw new ESProgException(rtTableDest.ErrDescription);
        }
        //---先看目标容器的单表集合中是否包含DtNameDest数据表---
        bool hasSimpleTab = false;
        string tmpSimpleTabName = "";
        // Scans simple-style tables other than DtNameDest, preferring the loaded table's name for
        // the same DtId. It stops at the first one whose bracketed name is already in hFrom.
        foreach (ESRtTable tmpRtTabDest in rtTabsDest)
        {
            if (tmpRtTabDest.Name != DtNameDest && tmpRtTabDest.Style == CESEnum_TabStyle.simple)
            {
                hasSimpleTab = true;
                tmpSimpleTabName = tmpRtTabDest.Name;
                if (DBTables.ContainsId(tmpRtTabDest.DtId))
                {
                    tmpSimpleTabName = DBTables.ItemById(tmpRtTabDest.DtId).Name;
                }
                tdyKeyBuffer = _AddSquareBrackets(tmpSimpleTabName);
                tabRefName = tmpRtTabDest.RefName;
                if (hFrom.ContainsKey(tdyKeyBuffer))
                {
                    found = true;
                    break;
                }
            }
        }
        //---如果目标容器的单表集合中不包含DtNameDest数据表，说明这是原始数据写入----
        //'---------那么，来自主表---------'
        //---所以，将主表Dty加为数据集内的一个数据表---
        //---而单表集合中存在工作变量、单个记录变量和单表---
        //---所以，数据集中的相应的Dty也会相随出现---
        bool fromMainTab = false;
        // No simple table is joined yet. With no simple tables at all, the destination main table
        // is used; otherwise the last simple table scanned is used. Either one is added to hFrom
        // if it is not there yet.
        if (!found)
        {
            if (!hasSimpleTab)
            {
                //---增加主表引用---
                fromMainTab = true;
                tdyKeyBuffer = _AddSquareBrackets(DtNameDest);
                tabRefName = DtDest().RefName(true);
            }
            if (!hFrom.ContainsKey(tdyKeyBuffer))
            {
                hFrom.Add(tdyKeyBuffer, tabRefName);
            }
        }
        //---目标容器编码的WHERE条件---
        coWhere.Add(string.Format("{0}.{1}='{2}'", tdyKeyBuffer, _sysFldName(CESEnum_SysFld.sysRtId), RtIdDest));
        //---增加创建用户的SELECT和GROUP BY引用---
        string rcidField = _sysFldName(CESEnum_SysFld.sysRcId);
        hSel.Add(rcidField, tdyKeyBuffer + "." + rcidField);
        //---增加记录序号的SELECT引用---
        string tmpDefaultExpr;
        // Rn is numbered by the temp fill itself: identity(int,1,1) when DBMSType2 is 0,
        // ROW_NUMBER() over() when it is 15, and rownum otherwise.
        if (this.DBMSType2 == (CLDBCommon.DBMSTypes)0)
        {
            tmpDefaultExpr = "identity(int,1,1)";
        }
        else
        {
            if (this.DBMSType2 == (CLDBCommon.DBMSTypes)15)
            {
                tmpDefaultExpr = "ROW_NUMBER() over()";
            }
            else
            {
                tmpDefaultExpr = "rownum";
            }
        }
        // After Rn come the remaining system columns. Rc1 takes cst_SysVar_RcId, RtId takes
        // RtIdDest as a literal, and Changed is 1, the flag that sqlForLock and sqlClearChg in
        // GetSpec_ act on.
        hSel.Add(_sysFldName(CESEnum_SysFld.sysRn), tmpDefaultExpr);
        //---增加产生记录创建人的SELECT引用---
        hSel.Add(_sysFldName(CESEnum_SysFld.sysRc1), cst_SysVar_RcId);
        //---增加产生记录来源规则编码的SELECT引用---
        hSel.Add(_sysFldName(CESEnum_SysFld.sysRtId), string.Format("'{0}'", RtIdDest));
        //---增加Changed字段的SELECT引用---
        hSel.Add(_sysFldName(CESEnum_SysFld.sysChanged), "1");
        // Because | binds tighter than &&, RcId joins the group by whenever bHasGroupBy is set.
        // Otherwise it joins only when the main table is the source and coGroupBy is already
        // non-empty.
        if (fromMainTab | bHasGroupBy && (coGroupBy.Count > 0) | bHasGroupBy)
        {
            coGroupBy.Add(tdyKeyBuffer + "." + rcidField);
        }
    }
    //-----------------------------------------------------------------'
    public void MakeDesc()
    {
        // Builds the rule's text from the trigger scope, source condition, destination match, set
        // manner and execution condition. It stores the result in RuleDesc as a desc element whose
        // children mark parts of the text in colour.
        string strTab = cstSpace;
        string vbCrlf = Environment.NewLine;
        string resultDesc = "";
        //---唤醒插入明细规则，适用资料范围：---'
        resultDesc = this._makeDesc_uruleTrigger();
        //---数据源条件---
        string whereCondExpr = "";
        if (!string.IsNullOrEmpty(FilterCond))
        {
            whereCondExpr = "<" + GetErrMsg(35808);
            whereCondExpr = whereCondExpr + vbCrlf + strTab + FilterCond;
            whereCondExpr = whereCondExpr + ">";
        }
        if (!string.IsNullOrEmpty(FilterCond))
        {
            resultDesc = resultDesc + GetErrMsg(35810);
            resultDesc = resultDesc + vbCrlf + whereCondExpr;
        }
        else
        {
            resultDesc = resultDesc + GetErrMsg(35811);
        }
        //--匹配条件---
        string matchCondExpr = "";
        if (Matcher != null && Matcher.Length > 0)
        {
            matchCondExpr = "<" + GetErrMsg(35812);
            matchCondExpr = matchCondExpr + vbCrlf + strTab + Matcher;
            matchCondExpr = matchCondExpr + ">";
            // The destination container and table names are passed to message 35813 when Matcher
            // is set, or to 35814 when it is not.
            resultDesc = resultDesc + vbCrlf + GetErrMsg(35813, RtNameDest, DtNameDest);
            resultDesc = resultDesc + vbCrlf + matchCondExpr;
        }
        else
        {
            resultDesc = resultDesc + vbCrlf + GetErrMsg(35814, RtNameDest, DtNameDest);
        }
        //--功能段---
        string exprResultSetManner = "";
        exprResultSetManner = GetErrMsg(35815);
        exprResultSetManner = exprResultSetManner + vbCrlf + SetManner.Desc;
        resultDesc = resultDesc + vbCrlf + exprResultSetManner;
        //--执行条件---
        string descExecCondtion = _makeDesc_ExecCond(ExecCond, ref resultDesc);
        //--转换为<描述>
        XmlElement nodeDesc = m_oXml.CreateElement("desc");
        nodeDesc.SetAttribute("txt", resultDesc);
        string refDtName = "[" + DtNameDest + "]";
        string refRtName = "[" + RtNameDest + "]";
        // Colour nodes take RGB triples: container and table names in red, conditions in green,
        // and the set manner text in blue.
        _makeDesc_newRGBNode(ref nodeDesc, refDtName, 255, 0, 0);
        _makeDesc_newRGBNode(ref nodeDesc, refRtName, 255, 0, 0);
        if (!string.IsNullOrEmpty(whereCondExpr))
        {
            _makeDesc_newRGBNode(ref nodeDesc, whereCondExpr, 0, 128, 0);
        }
        if (!string.IsNullOrEmpty(matchCondExpr))
        {
            _makeDesc_newRGBNode(ref nodeDesc, matchCondExpr, 0, 128, 0);
        }
        _makeDesc_newRGBNode(ref nodeDesc, exprResultSetManner, 0, 0, 255);
        if (!string.IsNullOrEmpty(descExecCondtion))
        {
            _makeDesc_newRGBNode(ref nodeDesc, descExecCondtion, 0, 128, 0);
        }
        // RuleDesc keeps the serialized desc element, not just the plain text.
        RuleDesc = nodeDesc.OuterXml;
    }

    /// <summary>
    /// Serializes the rule settings as attributes on a Rule element, with booleans written as '1'
    /// or '0' and the fill entries appended as a child. IsRollBack is always written as '0'.
    /// </summary>
    internal XmlElement ToXml_(XmlDocument xml)
    {
        XmlElement e = xml.CreateElement("Rule");
        e.SetAttribute("RuleName", RuleName);
        e.SetAttribute("RuleType", ((int)RuleType).ToString());
        e.SetAttribute("FilterCond", FilterCond);
        e.SetAttribute("Op", Op);
        e.SetAttribute("AppOrder", AppOrder.ToString());
        e.SetAttribute("DBType", ((int)DbType).ToString());
        e.SetAttribute("DtNameDest", DtNameDest);
        e.SetAttribute("RtNameDest", RtNameDest);
        e.SetAttribute("Matcher", Matcher);
        e.SetAttribute("IsRollBack", "0");
        e.SetAttribute("UseIsNull", UseIsNull ? "1" : "0");
        e.SetAttribute("AppHide", AppHide ? "1" : "0");
        e.SetAttribute("AppMenu", AppMenu ? "1" : "0");
        e.SetAttribute("AppVBA", AppVBA ? "1" : "0");
        e.SetAttribute("UpdTmpCase", UpdTmpCase ? "1" : "0");
        e.SetAttribute("UpdWfHisData", UpdWfHisData ? "1" : "0");
        e.SetAttribute("RuleRemark", RuleRemark);
        e.SetAttribute("DistinctFromSelf", DistinctFromSelf ? "1" : "0");
        e.SetAttribute("NotTriggerWi", NotTriggerWi ? "1" : "0");
        e.SetAttribute("ReSave", ReSave ? "1" : "0");
        e.SetAttribute("ExecCond", ExecCond);
        e.AppendChild(SetManner.ToXml_(xml));
        return e;
    }
}

/// <summary>
/// Typed list of insert-detail rules built on BOList.
/// </summary>
public class cRuleInsDetails : BOList<cRuleInsDetail>
{
    public cRuleInsDetails()
    {
    }
}
