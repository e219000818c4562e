/*
 * Turns one configured rule into SQL that either returns rows (mail and user rules) or inserts
 * rows into a destination table, and also into an XML description and an XML settings record.
 * GetSpec_ first runs _PreCompile, which loads the source, destination and user tables through
 * Init and applies any renames. It then calls _getSql twice, once with form data in memory and
 * once with form data in the database. Each _getSql call fills the select list from SetManner,
 * builds the where, from, join and group parts, and wraps the result according to RuleType. Every
 * step shares the inherited m_oXml document and expression state, which _getSql resets each time.
 */
using System;
using System.Xml;
using System.Collections.Generic;

/// <summary>
/// Rule whose SetManner entries give one expression per destination field; the fields below are its
/// settings and are written out by ToXml_.
/// </summary>
public class cRuleInsDT : cRuleBase
{
    public bool AttForm = false;
    public bool AttPdf = false;
    public bool UpdWhenExists = false;
    /// <summary>
    /// Comma-separated source table names. MakeDesc shows them, ToXml_ stores them, and _PreCompile
    /// extends a copy of the list rather than this field.
    /// </summary>
    public string Dts = "";
    public string JoinCond = "";
    public string AttRtfIds = "";
    public string AttNames = "";
    public string AttShowRtfIds = "";
    public string AttShowRtfNames = "";
    /// <summary>
    /// Read as a list of codes in _getSql: "6" alone switches Target to 1, and a list holding both
    /// "5" and "6" makes two insert statements.
    /// </summary>
    public string MsgTarget = "";
    /// <summary>
    /// Expected as "table.field". The part before the first dot is used as the user table; with no
    /// dot, the whole string is used.
    /// </summary>
    public string SysUserFld = "";

    private CESTypeConnState m_oConnState;

    /// <summary>
    /// Returns the instance created when the field is initialized, so callers may iterate it
    /// without a null check.
    /// </summary>
    public cURule_SetManner SetManner
    {
        get
        {
            return m_oSetManner;
        }
    }

    private cURule_SetManner m_oSetManner = new cURule_SetManner();

    /// <summary>
    /// User rules get a freshly built in-memory table on every call, with no database lookup. Other
    /// rules need DBTables loaded, which Init in _PreCompile does, and otherwise throw
    /// ESProgException.
    /// </summary>
    private ESDBTable DtDest()
    {
        if (RuleType == Enum_RuleType.eRuleUser)
        {
            return MakeRuleUserTable();
        }

        if (DBTables.Count == 0)
        {
            throw new ESProgException(string.Format("cRuleInsDT.DtDest: no object for destinate table [{0}]", DtNameDest));
        }

        return DBTables.ItemById(DtIdDest);
    }

    /// <summary>
    /// Does nothing when both rename arguments are empty. Otherwise it renames in the base content,
    /// the set expressions, Dts and DtNameDest, then rebuilds RuleDesc so the description shows the
    /// new names.
    /// </summary>
    protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
        {
            return;
        }

        base._ReplaceNameInContent(replaceDtName, replaceFldNames);

        this.SetManner.ReplaceName_(replaceDtName, replaceFldNames);

        this.ChangDtNameWithNewOne_(ref Dts, replaceDtName);
        this.ChangDtNameWithNewOne_(ref DtNameDest, replaceDtName);

        MakeDesc();
    }

    /// <summary>
    /// Builds the table list for Init from a copy of Dts. For example, Dts "A,B" with destination
    /// "C" in a message rule whose SysUserFld is "U.Id" gives "A,B" plus C and U. User rules leave
    /// out the destination, because DtDest builds that table itself.
    /// </summary>
    protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        string s_dt;

        s_dt = Dts;
        if (RuleType != Enum_RuleType.eRuleUser)
        {
            Pubfunc.f_appItemToList(DtNameDest, ref s_dt, ",");
        }

        if (RuleType == Enum_RuleType.eRuleMessage)
        {
            Pubfunc.f_appItemToList(SysUserFld.Split('.')[0], ref s_dt, ",");
        }

        Init(st, s_dt, "", replaceDtName, replaceFldNames);

        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
        {
            _ReplaceNameInContent(replaceDtName, replaceFldNames);
        }

    }

    /// <summary>
    /// Returns a "specs" element holding two "spec" children (usedb "0" and usedb "1") and a "cond"
    /// child when ExecCond is set. Any exception is recorded through SetErr and gives an empty
    /// string, so callers must treat "" as failure.
    /// </summary>
    internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        try
        {

            _PreCompile(st, replaceDtName, replaceFldNames);

            var xr = m_oXml.CreateElement("specs");
            var s_sql = "";
            XmlElement xe = null;

            xe = m_oXml.CreateElement("spec");
            xr.AppendChild(xe);
            xe.SetAttribute("usedb", "0");
            // Every branch of _getSql assigns sql, so this second call overwrites the value from
            // the first and no old SQL carries over.
            _getSql(ref s_sql);
            if (!string.IsNullOrEmpty(s_sql))
            {
                xe.SetAttribute("sql", s_sql);
            }
            getSpec_(ref xe);

            xe = m_oXml.CreateElement("spec");
            xr.AppendChild(xe);
            xe.SetAttribute("usedb", "1");
            _getSql(ref s_sql, true);
            if (!string.IsNullOrEmpty(s_sql))
            {
                xe.SetAttribute("sql", s_sql);
            }
            getSpec_(ref xe, true);

            if (!string.IsNullOrEmpty(ExecCond))
            {
                var xc = m_oXml.CreateElement("cond");
                xr.AppendChild(xc);
                xc.InnerXml = GetExecCondSpec_(st, replaceDtName, replaceFldNames);
            }

            return xr.OuterXml;

        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleInsDT.GetSpec_: " + ex.Message, CESEnum_ErrType.Customed);
            return "";
        }


    }

    /// <summary>
    /// Builds the statement for one form-data mode. ClearAllExpr_ runs first so expressions
    /// recorded by an earlier call don't pile up. FormDataIn tells the shared expression parser
    /// which mode it is building for.
    /// </summary>
    private void _getSql(ref string sql, bool thisFormDataInDB = false)
    {
        Dictionary<string, string> hSel = new Dictionary<string, string>();
        Dictionary<string, string> hFrom = new Dictionary<string, string>();
        List<string> coWhere = new List<string>();
        List<string> coHaving = new List<string>();
        List<string> coGroup = new List<string>();

        ClearAllExpr_();

        m_oExp.FormDataIn = (thisFormDataInDB) ? 1 : 0;
        _getSql_parseSet(ref hSel);
        _getSql_parseWhere(ref coWhere, ref coHaving);

        // Builds the from list before this call adds the joins, so the joins can see every source
        // table, including system-variable tables.
        getSql_procSysVar_case(ref hFrom, ref coWhere);


        this.getSql_getFrom(ref hFrom, true);     
        this.getSql_getJoinRcId(ref coWhere, hFrom);

        bool existAgg = false;

        this.getSql_getGroupBy(ref existAgg, ref coGroup, null, thisFormDataInDB);        

        // Message rules always select UserId and UserLogin of the user table. When the query
        // aggregates, those columns must also be in group by; the checks stop them being added
        // twice.
        if (existAgg && RuleType == Enum_RuleType.eRuleMessage)
        {
            var sUserDt = this.SysUserFld.Split('.')[0];

            if (!coGroup.Contains(sUserDt + ".UserId"))
            {
                coGroup.Add(sUserDt + ".UserId");
            }

            if (!coGroup.Contains(sUserDt + ".UserLogin"))
            {
                coGroup.Add(sUserDt + ".UserLogin");
            }
        }

        // Only the in-database variant adds the extra tables and conditions for form variables.
        if (thisFormDataInDB)
        {
            this.getSql_formVarInDB(ref hFrom, ref coWhere);
        }

        // **** select 
        string s;

        var dest_dt = DtDest();

        // select
        s = "select ";

        s += Set2String_(hSel, ",", true, " as ");

        // from
        if (hFrom.Count > 0)
        {
            s = s + " from " + Set2String_(hFrom, ",", true, " as ");
        }

        // where
        if (coWhere.Count > 0)
        {
            s = s + " where " + Set2String_(coWhere, " and ");
        }

        // group by
        if (existAgg)
        {
            if (coGroup.Count > 0)
            {
                s = s + " group by " + Set2String_(coGroup, ",");
            }

            if (coHaving.Count > 0)
            {
                s = s + " having " + Set2String_(coHaving, " and ");
            }
        }

        // Without aggregates, the query is wrapped as "select distinct * from (...) as a" so
        // duplicate source rows insert only once. Grouped queries are left as they are.
        if (!existAgg)
        {
            s = string.Format("select distinct * from ({0}) as a", s);
        }

        // Mail and user rules return the bare select. Message rules insert into the destination
        // using the hSel keys as the column list. The Target handling edits the select text at "0
        // as Target", which comes from the fixed "Target" entry added in _getSql_parseSet. With
        // MsgTarget "5,6", the output is the Target-0 insert, then ";", then the same insert with
        // Target 1.
        if (RuleType == Enum_RuleType.eRuleMail || RuleType == Enum_RuleType.eRuleUser)
        {
            sql = s;
        }
        else if (RuleType == Enum_RuleType.eRuleMessage)
        {
            sql = string.Format("insert into {0}({1}) select * from ({2}) b", dest_dt.RefName(true), HashKey2String(hSel), s);
            if (MsgTarget == "6")
            {
                sql = sql.Replace("0 as Target", "1 as Target");
            }
            else if (Pubfunc.f_itemExists("5", MsgTarget))
            {
                if (Pubfunc.f_itemExists("6", MsgTarget))
                {
                    sql = sql + ";" + sql.Replace("0 as Target", "1 as Target");
                }
            }
        }
        else
        {
            // Every other rule type becomes a plain insert of the select into the destination
            // columns.
            sql = string.Format("insert into {0}({1}) {2}", dest_dt.RefName(true), HashKey2String(hSel), s);
        }

    }

    // - select
    private void _getSql_parseSet(ref Dictionary<string, string> hSel)
    {

        XmlElement xe = null;
        string eSql = "";
        bool withGropFun = false;
        XmlElement xExpr = null;

        var dest_dt = DtDest();
        // Each fill is parsed into SQL plus an expression node that is recorded under "select".
        // The key is the destination field's real column name, so two fills for one column, or a
        // fill on a column added below such as CreTime, make Dictionary.Add throw; GetSpec_ then
        // returns "".
        foreach (var fill in SetManner)
        {
            this._ParseExpression(ref this.m_oAllExpr, fill.Expr, (ESRuleDataType)fill.BaseType, ref eSql, ref withGropFun, ref xExpr, "");

            xe = m_oXml.CreateElement("fld");
            xe.SetAttribute("finalSql", eSql);
            xe.AppendChild(xExpr);
            AddExpr_(xe, "select");

            hSel.Add(dest_dt.Fields.Item(fill.FldName).RealName, eSql);
        }

        // Adds the system columns for each rule type. User rules, and types not listed here, add
        // none.
        switch (RuleType)
        {
            case Enum_RuleType.eRuleMail:
                hSel.Add(cst_SysFld_AppId, cst_SysVar_AppId);
                hSel.Add("CreTime", SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, DBMSType2));
                hSel.Add("EmType", "2");
                hSel.Add("RcId", cst_SysVar_RcId);
                break;

            case Enum_RuleType.eRuleSms:
                hSel.Add(cst_SysFld_AppId, cst_SysVar_AppId);
                hSel.Add("CreTime", SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, DBMSType2));
                hSel.Add("SmType", "2");
                hSel.Add("Pri", "3");
                hSel.Add("RelaId", cst_SysVar_RcId);
                break;

            case Enum_RuleType.eRuleMessage:
                hSel.Add(cst_SysFld_AppId, cst_SysVar_AppId);
                hSel.Add("CreTime", SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, DBMSType2));
                var userDt = SysUserFld.Split('.')[0];
                hSel.Add("UserId", userDt + ".UserId");
                hSel.Add("UserLogin", userDt + ".UserLogin");
                hSel.Add("SourceType", "1");
                // RuleId goes in as a quoted string literal.
                hSel.Add("SourceId", string.Format("'{0}'", RuleId));
                hSel.Add("State", "0");
                hSel.Add("Target", "0");
                hSel.Add("SendTime", SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, DBMSType2));
                hSel.Add("FromDisp", "'system'");
                break;
        }
    }

    // - where
    private void _getSql_parseWhere(ref List<string> coWhere, ref List<string> coHaving)
    {

        // Returns early unless there is a condition to build. Message rules always continue,
        // because they always need the user match.
        if (RuleType != Enum_RuleType.eRuleMessage && string.IsNullOrEmpty(FilterCond) && string.IsNullOrEmpty(JoinCond))
        {
            return;
        }

        // Puts the parts together before one parse. For example, FilterCond "x>1" with a join and
        // a message rule gives "(x>1) and <join> and <first set expr>=U.Fld", where the joining
        // word comes from GetErrMsg(6306).
        var s_for_join = "";

        if (!string.IsNullOrEmpty(FilterCond))
        {
            s_for_join = "(" + FilterCond + ")";
        }

        if (!string.IsNullOrEmpty(JoinCond))
        {
            if (!string.IsNullOrEmpty(s_for_join))
            {
                s_for_join = s_for_join + " " + GetErrMsg(6306) + " ";  // and
            }

            s_for_join = s_for_join + getSql_ParseJoin_(JoinCond);
        }

        if (RuleType == Enum_RuleType.eRuleMessage)
        {
            if (!string.IsNullOrEmpty(s_for_join))
            {
                s_for_join = s_for_join + " " + GetErrMsg(6306) + " ";  // and
            }

            // Message rules require at least one SetManner entry, since the first one is matched
            // against the user field.
            s_for_join = s_for_join + string.Format("{0}={1}", SetManner.Item(0).Expr, SysUserFld);
        }

        if (string.IsNullOrEmpty(s_for_join))
        {
            return;
        }

        var s = "";
        var o = "";
        // The parser splits the boolean text: s holds the part for where and o holds the part for
        // having.
        this._ParseExpression(ref this.m_oAllExpr, s_for_join, ClESRule.ESRuleDataType.erdtBool, ref s, ref o, "where");

        if (!string.IsNullOrEmpty(s))
        {
            coWhere.Add(s);
        }

        if (!string.IsNullOrEmpty(o))
        {
            coHaving.Add(o);
        }

    }

    /// <summary>
    /// Builds the readable rule text in a fixed order: trigger, source tables, join, where, target
    /// table, set expressions, execution condition, and for mail rules the attachments. The same
    /// segments are then added as colored child nodes of a "desc" element, which is stored in
    /// RuleDesc. On error, RuleDesc is emptied.
    /// </summary>
    public void MakeDesc()
    {

        try
        {

            var sBkSp = cstSpace;
            var sLF = Environment.NewLine;

            var sDesc = _makeDesc_uruleTrigger();

            var s = "<" + GetErrMsg(6319);
            if (!string.IsNullOrEmpty(Dts))
            {
                s = s + "," + Dts;
            }

            s += ">";

            //  get data from 
            var sJoin = _makeDesc_join(this.JoinCond);
            var sWhere = _makeDesc_where();
            sDesc = sDesc + sLF + _makeDesc_getDataFrom(s, !string.IsNullOrEmpty(sJoin) || !string.IsNullOrEmpty(sWhere));

            if (!string.IsNullOrEmpty(sJoin))
            {
                sDesc = sDesc + sLF + sJoin;
            }

            if (!string.IsNullOrEmpty(sWhere))
            {
                sDesc = sDesc + sLF + sWhere;
            }

            var sInsert = "";

            sDesc = sDesc + sLF + _makeDesc_fillInto(this.DtNameDest, ref sInsert);

            var sSetManner = GetErrMsg(35815) + sLF + SetManner.Desc;
            sDesc = sDesc + sLF + sSetManner;

            // sDesc is passed by reference, so this call may extend the description itself. Its
            // return value is kept only for the colored node.
            var sCond = _makeDesc_ExecCond(ExecCond, ref sDesc);
            var sMail = "";

            // With no attachment ids and no form, a single fixed line is printed. Otherwise each
            // name in AttNames is printed on its own indented line, followed by the form line and
            // any AttShowRtfNames.
            if (RuleType == Enum_RuleType.eRuleMail)
            {
                sMail = GetErrMsg(35624);

                if (string.IsNullOrEmpty(AttRtfIds) && !AttForm)
                {
                    sMail = sMail + sLF + sBkSp + GetErrMsg(35625);
                }
                else
                {
                    if (!string.IsNullOrEmpty(AttRtfIds))
                    {
                        var arr = AttNames.Split(',');
                        for (var i = 0; i < arr.Length; i++)
                        {
                            sMail = sMail + sLF + sBkSp + arr[i];
                        }
                    }

                    if (AttForm)
                    {
                        sMail = sMail + sLF + sBkSp + GetErrMsg(35626);

                        if (!string.IsNullOrEmpty(AttShowRtfNames))
                        {
                            sMail = sMail + sLF + sBkSp + GetErrMsg(35627);

                            var arr = AttShowRtfNames.Split(',');
                            for (var i = 0; i < arr.Length; i++)
                            {
                                sMail = sMail + sLF + sBkSp + arr[i];
                            }
                        }
                    }
                }

                sDesc = sDesc + sLF + sMail;
            }

            var xr = m_oXml.CreateElement("desc");
            xr.SetAttribute("txt", sDesc);

            // Colors: red for sources, olive for join, green for where and condition, blue for the
            // target and set expressions.
            if (!string.IsNullOrEmpty(s))
            {
                _makeDesc_newRGBNode(ref xr, s, 255, 0, 0);
            }
            if (!string.IsNullOrEmpty(sJoin))
            {
                _makeDesc_newRGBNode(ref xr, sJoin, 192, 192, 0);
            }
            if (!string.IsNullOrEmpty(sWhere))
            {
                _makeDesc_newRGBNode(ref xr, sWhere, 0, 128, 0);
            }
            if (!string.IsNullOrEmpty(sInsert))
            {
                _makeDesc_newRGBNode(ref xr, sInsert, 0, 0, 255);
            }
            if (!string.IsNullOrEmpty(sSetManner))
            {
                _makeDesc_newRGBNode(ref xr, sSetManner, 0, 0, 255);
            }
            if (!string.IsNullOrEmpty(sCond))
            {
                _makeDesc_newRGBNode(ref xr, sCond, 0, 128, 0);
            }

            this.RuleDesc = xr.OuterXml;

        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleInsDt.MakeDesc: " + ex.Message, CESEnum_ErrType.Customed);
            this.RuleDesc = "";
        }

    }


    /// <summary>
    /// Writes the settings as attributes, with booleans as "1"/"0" and enums as their integer
    /// values. Note the attribute names "DTs" and "AttRtfNames", which differ from the field names.
    /// SetManner is added as a child element.
    /// </summary>
    internal XmlElement ToXml_(XmlDocument xml)
    {
        var xe = xml.CreateElement("Rule");

        xe.SetAttribute("RuleName", RuleName);
        xe.SetAttribute("RuleType", ((int)RuleType).ToString());
        xe.SetAttribute("FilterCond", FilterCond);
        xe.SetAttribute("Op", Op);
        xe.SetAttribute("AppOrder", AppOrder.ToString());
        xe.SetAttribute("DBType", ((int)DbType).ToString());
        xe.SetAttribute("DtNameDest", DtNameDest);

        xe.SetAttribute("DTs", Dts);
        xe.SetAttribute("JoinCond", JoinCond);
        xe.SetAttribute("UseIsNull", UseIsNull ? "1" : "0");
        xe.SetAttribute("DistinctFromSelf", DistinctFromSelf ? "1" : "0");
        xe.SetAttribute("AttForm", AttForm ? "1" : "0");
        xe.SetAttribute("AttPdf", AttPdf ? "1" : "0");
        xe.SetAttribute("AttRtfNames", AttNames);
        xe.SetAttribute("AttShowRtfNames", AttShowRtfNames);

        xe.SetAttribute("AppHide", this.AppHide ? "1" : "0");
        xe.SetAttribute("AppMenu", this.AppMenu ? "1" : "0");
        xe.SetAttribute("AppVBA", AppVBA ? "1" : "0");
        xe.SetAttribute("MsgTarget", this.MsgTarget);
        xe.SetAttribute("RuleRemark", RuleRemark);
        xe.SetAttribute("UpdWhenExists", UpdWhenExists ? "1" : "0");
        xe.SetAttribute("ExecCond", ExecCond);

        xe.AppendChild(SetManner.ToXml_(xml));

        return xe;
    }

    /// <summary>
    /// Builds a fixed 11-field user table in memory. Each display name comes from a resource, with
    /// the given text as fallback. The real column names, such as UserLogin, are what the generated
    /// SQL uses.
    /// </summary>
    public ESDBTable MakeRuleUserTable()
    {
        return new ESDBTable()
        {
            Name = ResourceExternal.LoadResString("35870", "用户表"),
            Fields = {
                    { 1, ResourceExternal.LoadResString("35871", "姓名"), "UserName", CESEnum_BaseType.esBaseTypeString, true, true },
                    { 2, ResourceExternal.LoadResString("35872", "显示名"), "DispName", CESEnum_BaseType.esBaseTypeString, false, false },
                    { 3, ResourceExternal.LoadResString("35873", "部门全称"), "DeptFullName", CESEnum_BaseType.esBaseTypeString, false, false },
                    { 4, ResourceExternal.LoadResString("35874", "登录名"), "UserLogin", CESEnum_BaseType.esBaseTypeString, true, true },
                    { 5, ResourceExternal.LoadResString("35875", "微信号"), "WxAccount", CESEnum_BaseType.esBaseTypeString, false, false },
                    { 6, ResourceExternal.LoadResString("35876", "手机号"), "MobilePhone", CESEnum_BaseType.esBaseTypeString, false, true },
                    { 7, ResourceExternal.LoadResString("35877", "电子邮件"), "Email", CESEnum_BaseType.esBaseTypeString, false, true },
                    { 8, ResourceExternal.LoadResString("35878", "企业微信账号"), "WxUserId", CESEnum_BaseType.esBaseTypeString, false, true },
                    { 9, ResourceExternal.LoadResString("35879", "钉钉UserID"), "DingUserId", CESEnum_BaseType.esBaseTypeString, false, true },
                    { 10, ResourceExternal.LoadResString("35885", "飞书UserID"), "FsUserId", CESEnum_BaseType.esBaseTypeString, false, true },
                    { 11, ResourceExternal.LoadResString("35883", "用户状态"), "AccState", CESEnum_BaseType.esBaseTypeNum, false, false },
                }
        };
    }
}

/// <summary>
/// Typed list of these rules with no members of its own.
/// </summary>
public class cRuleInsDTs : BOList<cRuleInsDT>
{

}
