/*
 * Turns a query rule's settings into an SQL select statement and an XML spec, and also renders a
 * readable, colour-tagged description of the rule. GetSpec_ drives the work: _PreCompile resolves
 * the destination table and applies any renames, _getSql gathers clauses into collections and
 * assembles the text, the base getSpec_ wraps it, and _getSpec_DealCrossTable then rewrites it for
 * cross-style tables. The shared m_oXml document and the m_oExp expression engine are reused by
 * every step, and each LoadXml replaces whatever document m_oXml held before. Calls must run in
 * this order because later steps read RttIdDest, DestTabStyle, FinalSql and HasGrpFunc, which
 * earlier steps set.
 */
using System.Linq;

public partial class cRuleQry : cRuleBase {
    /// <summary>
    /// When true, _getSql adds "distinct" and also puts every order-by term into the select list
    /// under an "ord_" alias.
    /// </summary>
    public bool IsDistinct = false;

    /// <summary>
    /// Values above zero limit the rows: " top N" is emitted after select, except on KingBase,
    /// where " limit N" is appended at the very end.
    /// </summary>
    public int TopN = 0;
    /// <summary>
    /// The fill set is created once with the object; its items are enumerated in stored order by
    /// FillOp, the SQL builders, GetReOrder and GetInfo.
    /// </summary>
    public ESRuleQry_FillSet FillManner {
        get { return this.m_oFillManner; }
    }

    /// <summary>
    /// For a procedure-query rule type the inherited ExecCondSpec is returned instead of the stored
    /// backing field; the setter always writes the backing field.
    /// </summary>
    public string ExecConSpec {
        get {
            return this.RuleType == Enum_RuleType.eRuleProcedureQry ? ExecCondSpec : this._ExecConSpec;
        }
        internal set {
            this._ExecConSpec = value;
        }
    }
    
    /// <summary>
    /// Only written out by ToXml_ here.
    /// </summary>
    public bool IsDistinctFromSelf = false;
    
    public int HInterval = 0;
    
    /// <summary>
    /// Defaults to minutes and is written to XML as its integer value together with HInterval.
    /// </summary>
    public CESEnum_TimeUnit IntervalUnit = CESEnum_TimeUnit.tuMinute;
    
    /// <summary>
    /// Condition text that is renamed by _ReplaceNameInContent, compiled by GetStartCondSpec_ and
    /// listed in the description; StopCondText below is handled the same way.
    /// </summary>
    public string StartCondText = "";
    
    public string StartCondSpec { get; internal set; }
    
    public string StopCondText = "";
    
    public string StopCondSpec { get; internal set; }
    
    public CESEnum_RuleQryStopCondJudgeAt StopCondJudgeAt;
    
    public int OptimizedManualSelection = 0;
    
    public bool Optimized = false;
    
    public bool IsNullLock { get; set; } = false;
    
    public bool IsUnLock { get; set; } = false;
    
    /// <summary>
    /// Evaluated afresh on every read by checking RuleSpec, so it follows the current spec rather
    /// than a cached flag.
    /// </summary>
    public bool HasCurUserParam { get { return ESQryRepo.CheckUserRelated_(RuleSpec); } }
    
    /// <summary>
    /// Comma-separated table-name list: it is passed to Init in _PreCompile and to the condition
    /// compilers, and it is renamed in place by _ReplaceNameInContent.
    /// </summary>
    public string Dts = "";
    
    /// <summary>
    /// XML whose root children carry "left" and "right" expression attributes; it is merged with
    /// FilterCond when the WHERE clause is built.
    /// </summary>
    public string JoinCond = "";
    
    /// <summary>
    /// XML of "sort" elements whose "fld" attribute has the form table.field and whose "desc"
    /// attribute is "1" for descending order.
    /// </summary>
    public string SortFlds = "";
    
    public string CaxDtNames = "";
    
    public string CaxDts = "";
    
    /// <summary>
    /// A value above zero makes GetSpec_ load the matching data dictionary into the expression
    /// engine before the SQL is built.
    /// </summary>
    public int CaxDocType = 0;
    
    private ESRuleQry_FillSet m_oFillManner = new ESRuleQry_FillSet();
    
    public string InputVars = "";
    
    public string ExecCondition = "";
    
    private string _ExecConSpec = "";
    public int PageSize = 0;
    /// <summary>
    /// The base constructor runs first, then the type is fixed to eRuleQry, so ExecConSpec returns
    /// the backing field unless RuleType is changed later.
    /// </summary>
    public cRuleQry() : 
            base() {
        this.RuleType = Enum_RuleType.eRuleQry;
    }

    /// <summary>
    /// Builds "T" plus the destination table id, plus "_" and the fill range head mark for cross
    /// tables; for example, id 12 on a cross table with head mark 1 gives "T12_1". It is only
    /// meaningful after _PreCompile has set RttIdDest and DestTabStyle.
    /// </summary>
    public string DestTabLocalName {
        get {
            string s = "T" + this.FillManner.RttIdDest.ToString();
            if (this.FillManner.DestTabStyle == CESEnum_TabStyle.cross) {
                s = s + "_" + this.FillManner.FillRngHeadMark().ToString();
            }
            return s;
        }
    }
    
    /// <summary>
    /// The first item that is not a match operation decides the result, and a formula maps to
    /// set-value; for example, items [MatchWith, SetFormula, SetOption] give SetVal, because the
    /// loop stops at SetFormula. An empty set, or a set made only of match items, also gives
    /// SetVal.
    /// </summary>
    public Enum_RuleFillOp FillOp {
        get {
            Enum_RuleFillOp fillOp = Enum_RuleFillOp.esFillOpSetVal;
            foreach (ESRuleQry_FillItem fillItem in this.FillManner) {
                if ((fillItem.Op != Enum_RuleFillOp.esFillOpMatchWith)) {
                    if ((fillItem.Op == Enum_RuleFillOp.esFillOpSetFormula)) {
                        fillOp = Enum_RuleFillOp.esFillOpSetVal;
                    }
                    else {
                        fillOp = fillItem.Op;
                    }
                    break;
                }
            }
            return fillOp;
        }
    }
    
    /// <summary>
    /// Must run before SQL generation, because it copies the destination table's style and id into
    /// the fill set, and the alias, cross-table and match-temp-table steps all read those values.
    /// </summary>
    protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") {
        this.Init(st, this.Dts, "", replaceDtName, replaceFldNames);
        if ((string.IsNullOrEmpty(this.FillManner.DtNameDest) == false)) {
            ESRtTable dest = this.RtTables.Item(this.FillManner.DtNameDest);
            // A destination name that does not resolve among the runtime tables is reported as
            // user input, so GetSpec_ records the message and returns "".
            if ((dest == null)) {
                throw new ESUserInputException(string.Format("The filling-into table [{0}] does not exist.", this.FillManner.DtNameDest));
            }
            this.FillManner.DestTabStyle = dest.Style;
            this.FillManner.RttIdDest = dest.Id;
        }
        // Renaming runs only when a replacement table name or field list was supplied;
        // _ReplaceNameInContent repeats this check for direct callers.
        if (string.IsNullOrEmpty(replaceDtName) == false || string.IsNullOrEmpty(replaceFldNames) == false) {
            this._ReplaceNameInContent(replaceDtName, replaceFldNames);
        }
    }
    
    /// <summary>
    /// Rewrites every stored expression of the rule (fill items, conditions, join, sort and table
    /// list) to the new table and field names, and then rebuilds the description so it shows the
    /// new names.
    /// </summary>
    protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "") {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames)) {
            return;
        }
        base._ReplaceNameInContent(replaceDtName, replaceFldNames);
        this.FillManner.ReplaceName_(replaceDtName, replaceFldNames);
        if ((string.IsNullOrEmpty(this.ExecCondition) == false)) {
            this.ExecCondition = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, this.ExecCondition);
        }
        if ((string.IsNullOrEmpty(this.StartCondText) == false)) {
            this.StartCondText = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, this.StartCondText);
        }
        if ((string.IsNullOrEmpty(this.StopCondText) == false)) {
            this.StopCondText = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, this.StopCondText);
        }
        if ((string.IsNullOrEmpty(this.JoinCond) == false)) {
            // The join XML replaces the shared document; each child's left and right expressions
            // are rewritten, an attribute is touched only when its text changed, and the root is
            // serialized back into JoinCond.
            this.m_oXml.LoadXml(this.JoinCond);
            System.Xml.XmlElement root = this.m_oXml.DocumentElement;
            string exp1 = "";
            string exp2 = "";
            foreach (System.Xml.XmlElement node in root.ChildNodes) {
                exp1 = node.GetAttribute("left");
                exp2 = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, exp1);
                if ((exp2 != exp1)) {
                    node.SetAttribute("left", exp2);
                }
                exp1 = node.GetAttribute("right");
                exp2 = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, exp1);
                if ((exp2 != exp1)) {
                    node.SetAttribute("right", exp2);
                }
            }
            this.JoinCond = root.OuterXml;
        }
        // Sort fields are handled the same way, but only through their "fld" attribute.
        if ((string.IsNullOrEmpty(this.SortFlds) == false)) {
            this.m_oXml.LoadXml(this.SortFlds);
            System.Xml.XmlElement root = this.m_oXml.DocumentElement;
            string exp1 = "";
            string exp2 = "";
            foreach (System.Xml.XmlElement node in root.ChildNodes) {
                exp1 = node.GetAttribute("fld");
                exp2 = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, exp1);
                if ((exp2 != exp1)) {
                    node.SetAttribute("fld", exp2);
                }
            }
            this.SortFlds = root.OuterXml;
        }
        // Dts is changed through a ref argument. MakeDesc is called last so the description is
        // built from the texts that were just renamed.
        this.ChangDtNameWithNewOne_(ref this.Dts, replaceDtName, false);
        this.MakeDesc();
    }
    
    /// <summary>
    /// Returns the spec as an XML string. Any exception along the way is recorded through SetErr,
    /// with a "cRuleQry.GetSpec_" prefix on its message, and the method then returns "", so callers
    /// should treat "" as failure.
    /// </summary>
    public string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "", bool onlyIncludeUsedDBTab = false) {
        try {
            this._PreCompile(st, replaceDtName, replaceFldNames);
            if ((this.CaxDocType > 0)) {
                this.m_oExp.SetCAXDD(this.CaxDocType, CaxFunc.GetCaxDD(this.CaxDocType));
            }
            string sql = "";
            this._getSql(ref sql, onlyIncludeUsedDBTab);
            System.Xml.XmlElement specNode = this.getSpec_(sql, false, this.CaxDocType, null, false);
            // For an external database the spec carries the DBMS code, the data source of the
            // first DB table and, when there is a match operation, the temp table alias and the
            // b/a join text, because the matching happens outside the local SQL.
            if ((this.DbType != CLDBCommon.DBMSTypes.eDBMSnull)) {
                specNode.SetAttribute("DBType", ((int)(this.DbType)).ToString());
                specNode.SetAttribute("dsName", this._getDsName());
                if (this.FillManner.HasMatchOp) {
                    specNode.SetAttribute("hasMatchOp", "1");
                    specNode.SetAttribute("tempTabName", this.getTabAlias_(enum_fromTableType.tbTempTable, this.FillManner.RttIdDest, ""));
                    specNode.SetAttribute("matchRtfIds", this.getMatchRtfIds());
                }
            }
            // Whatever the DB type, match rules also need the destination table's rn, cn and match
            // fields listed under rtts, and each match field id is added to Rela.RelaRtfs.
            if (this.FillManner.HasMatchOp) {
                this._getSpec_getParamRtts_MatchFld(ref specNode);
                foreach (ESRuleQry_FillItem fillItem in this.FillManner) {
                    if ((fillItem.Op == Enum_RuleFillOp.esFillOpMatchWith)) {
                        Pubfunc.f_appItemToList(fillItem.RtfIdDest.ToString(), ref this.Rela.RelaRtfs, ",", false);
                    }
                }
            }
            // The cross-table rewrite works on a copy, and the "sql" attribute is replaced only
            // when that copy actually changed.
            string sqlDealed = sql;
            this._getSpec_DealCrossTable(ref specNode, ref sqlDealed);
            if ((sqlDealed != sql)) {
                specNode.SetAttribute("sql", sqlDealed);
            }
            return specNode.OuterXml;
        }
        catch (System.Exception e) {
            this.SetErr(("Error in cRuleQry.GetSpec_: " + e.Message), CESEnum_ErrType.Customed, "");
            return "";
        }
    }
    
    /// <summary>
    /// For each cross-style runtime table listed in the spec, the table's fields are classified. If
    /// any plain data field is present, nothing changes. If only row-header fields are present, the
    /// table's local alias gains "_rn" and headMark 1; if only column-header fields are present, it
    /// gains "_cn" and headMark 2. If both are present, the table node is split into a row node and
    /// a column node.
    /// </summary>
    private void _getSpec_DealCrossTable(ref System.Xml.XmlElement specNode, ref string sql) {
        int rttId = 0;
        System.Xml.XmlElement rttNode = null;
        int fldId = 0;
        string fldName = "";
        foreach (ESRtTable rtt in this.RtTables) {
            if ((rtt.Style == CESEnum_TabStyle.cross)) {
                rttId = rtt.Id;
                rttNode = Pubfunc.getNode(specNode, string.Format("rtts/t[@id=\'{0}\']", rttId));
                if (rttNode != null) {
                    bool isDataFld = false;
                    bool isRowFld = false;
                    bool isColFld = false;
                    this._getSpec_CrossFldAsFormVar(specNode, rttId, ref isDataFld, ref isRowFld, ref isColFld);
                    // Tables whose spec entry has no classified field are skipped; so are tables
                    // with any data field.
                    if ((isDataFld || isRowFld || isColFld)) {
                        if ((isDataFld == false)) {
                            string localName = RulePubFunc.GetTabAlias_(enum_fromTableType.tbTempTable, this.RtId, rttId, "", CLDBCommon.DBMSTypes.eDBMSnull);
                            string localNewName = "";
                            if ((isRowFld && (isColFld == false))) {
                                localNewName = (localName + "_rn");
                                // String replace renames every occurrence of the alias in the SQL,
                                // including occurrences inside longer names that contain it.
                                sql = sql.Replace(localName, localNewName);
                                rttNode = Pubfunc.getNode(specNode, string.Format("rtts/t[@id=\'{0}\']", rttId));
                                if ((rttNode != null)) {
                                    rttNode.SetAttribute("headMark", "1");
                                }
                            }
                            if ((isColFld && (isRowFld == false))) {
                                localNewName = (localName + "_cn");
                                sql = sql.Replace(localName, localNewName);
                                rttNode = Pubfunc.getNode(specNode, string.Format("rtts/t[@id=\'{0}\']", rttId));
                                if ((rttNode != null)) {
                                    rttNode.SetAttribute("headMark", "2");
                                }
                            }
                            if ((isRowFld && isColFld)) {
                                System.Xml.XmlElement allRtts = Pubfunc.getNode(specNode, "rtts");
                                // The original node is detached, but it is still walked below so
                                // its field children can be moved into the two new nodes.
                                allRtts.RemoveChild(rttNode);
                                System.Xml.XmlElement rttRN = this.m_oXml.CreateElement("t");
                                rttRN.SetAttribute("id", rttId.ToString());
                                rttRN.SetAttribute("name", rtt.Name);
                                rttRN.SetAttribute("headMark", "1");
                                rttRN.SetAttribute("cn", "1");
                                allRtts.AppendChild(rttRN);
                                System.Xml.XmlElement rttCN = this.m_oXml.CreateElement("t");
                                rttCN.SetAttribute("id", rttId.ToString());
                                rttCN.SetAttribute("name", rtt.Name);
                                rttCN.SetAttribute("headMark", "2");
                                rttCN.SetAttribute("rn", "1");
                                allRtts.AppendChild(rttCN);
                                // "#t"+id is a placeholder for moved field references, so the
                                // blanket replacement of localName at the end cannot change them.
                                // For example, with alias L and row field F5, "L.F5" becomes
                                // "#t7_rn.F5", then the remaining "L" becomes "L_rn,L_cn", and
                                // finally "#t7" is turned back into L, giving "L_rn.F5".
                                string tempLN = ("#t" + rttId.ToString());
                                System.Xml.XmlElement fNode = null;
                                // The loop walks backwards because AppendChild moves each node out
                                // of rttNode.ChildNodes; counting down keeps the remaining indices
                                // valid. The moved fields end up in reverse order, and fields
                                // matching none of the cases stay in the detached node.
                                for (int k = (rttNode.ChildNodes.Count - 1); (k >= 0); k--) {
                                    fNode = ((System.Xml.XmlElement)(rttNode.ChildNodes[k]));
                                    fldId = Pubfunc.getNodeAttr(fNode, "id", 0);
                                    fldName = Pubfunc.getNodeAttr(fNode, "name", "");
                                    if (((fldId == 0) && (fldName == "rn"))) {
                                        rttRN.AppendChild(fNode);
                                        sql = sql.Replace((localName + ".rn"), (tempLN + "_rn.rn"));
                                    }
                                    // The column-number column becomes the "rn" of the column
                                    // node, so both "L.cn" in the SQL and the node's name are
                                    // rewritten to rn.
                                    if (((fldId == 0) && (fldName == "cn"))) {
                                        rttCN.AppendChild(fNode);
                                        fNode.SetAttribute("name", "rn");
                                        sql = sql.Replace((localName + ".cn"), (tempLN + "_cn.rn"));
                                    }
                                    if (rtt.Fields.ContainsId(fldId)) {
                                        if ((rtt.Fields.ItemById(fldId).HeadMark == 1)) {
                                            rttRN.AppendChild(fNode);
                                            sql = sql.Replace((localName + ".F" + fldId.ToString()), (tempLN + "_rn.F" + fldId.ToString()));
                                        }
                                        if ((rtt.Fields.ItemById(fldId).HeadMark == 2)) {
                                            rttCN.AppendChild(fNode);
                                            sql = sql.Replace((localName + ".F" + fldId.ToString()), (tempLN + "_cn.F" + fldId.ToString()));
                                        }
                                    }
                                }
                                // Every remaining bare alias, such as the FROM entry, is expanded
                                // into the two comma-separated tables before the placeholder is
                                // turned back into the alias.
                                sql = sql.Replace(localName, (localName + ("_rn," + (localName + "_cn"))));
                                sql = sql.Replace(tempLN, localName);
                            }
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Sets the three flags by scanning the spec's field nodes for the table: head mark 1 sets the
    /// row flag, 2 sets the column flag and 0 sets the data flag. Nodes with id 0, such as rn and
    /// cn, are ignored. All three flags stay false when either the spec node or the runtime table
    /// is missing.
    /// </summary>
    private void _getSpec_CrossFldAsFormVar(System.Xml.XmlElement specNode, int rttId, ref bool dataFld, ref bool rowFld, ref bool colFld) {
        dataFld = false;
        rowFld = false;
        colFld = false;
        System.Xml.XmlElement rttNode = null;
        rttNode = Pubfunc.getNode(specNode, string.Format("rtts/t[@id=\'{0}\']", rttId));
        if ((rttNode == null)) {
            return;
        }
        ESRtTable rtt = this.RtTables.ItemById(rttId);
        if ((rtt == null)) {
            return;
        }
        int fldId = 0;
        ESRtField f = null;
        foreach (System.Xml.XmlNode fNode in rttNode.ChildNodes) {
            fldId = Pubfunc.getNodeAttr(((System.Xml.XmlElement)(fNode)), "id", 0);
            if ((fldId != 0)) {
                f = rtt.Fields.ItemById(fldId);
                rowFld = (rowFld || ((f.Id != 0) && (f.HeadMark == 1)));
                colFld = (colFld || ((f.Id != 0) && (f.HeadMark == 2)));
                dataFld = (dataFld || ((f.Id != 0) && (f.HeadMark == 0)));
            }
        }

    }
    
    /// <summary>
    /// Builds the external-DB match predicate from every match item; for example, destination
    /// fields 3 and 7 give " b.F3= a.F3 and  b.F7= a.F7". cnt only marks that a first term exists,
    /// and the result is "" when there are no match items.
    /// </summary>
    private string getMatchRtfIds() {
        string s = "";
        long cnt = 0;
        foreach (ESRuleQry_FillItem fillItem in this.FillManner) {
            if ((fillItem.Op == Enum_RuleFillOp.esFillOpMatchWith)) {
                string strId = fillItem.RtfIdDest.ToString();
                if ((cnt != 0)) {
                    s = (s + " and ");
                }
                s = (s + (" b.F" + (strId + ("= a.F" + strId))));
                cnt = 1;
            }
        }
        return s;
    }
    
    /// <summary>
    /// Ensures the spec has an rtts/t entry for the destination table, creating both elements if
    /// absent. It always appends an "rn" field with id 0, adds "cn" only for a cross destination
    /// whose fill range head mark is 0, then adds each match field not already listed by id.
    /// </summary>
    private void _getSpec_getParamRtts_MatchFld(ref System.Xml.XmlElement specNode) {
        System.Xml.XmlElement rttRoot = ((System.Xml.XmlElement)(specNode.SelectSingleNode("rtts")));
        if ((rttRoot == null)) {
            rttRoot = this.m_oXml.CreateElement("rtts");
            specNode.AppendChild(rttRoot);
        }
        int rttId = this.FillManner.RttIdDest;
        System.Xml.XmlElement rtt = Pubfunc.getNode(rttRoot, string.Format("t[@id=\'{0}\']", rttId));
        if ((rtt == null)) {
            rtt = this.m_oXml.CreateElement("t");
            rtt.SetAttribute("id", rttId.ToString());
            rtt.SetAttribute("name", this.FillManner.DtNameDest);
            rttRoot.AppendChild(rtt);
        }
        System.Xml.XmlElement fld = null;
        fld = this.m_oXml.CreateElement("f");
        fld.SetAttribute("id", "0");
        fld.SetAttribute("name", "rn");
        rtt.AppendChild(fld);
        if (((this.FillManner.DestTabStyle == CESEnum_TabStyle.cross) && (this.FillManner.FillRngHeadMark() == 0))) {
            fld = this.m_oXml.CreateElement("f");
            fld.SetAttribute("id", "0");
            fld.SetAttribute("name", "cn");
            rtt.AppendChild(fld);
        }
        int rtfId = 0;
        foreach (ESRuleQry_FillItem fillItem in this.FillManner) {
            if ((fillItem.Op == Enum_RuleFillOp.esFillOpMatchWith)) {
                rtfId = fillItem.RtfIdDest;
                fld = Pubfunc.getNode(rtt, string.Format("f[@id=\'{0}\']", rtfId));
                if ((fld == null)) {
                    fld = this.m_oXml.CreateElement("f");
                    fld.SetAttribute("id", rtfId.ToString());
                    fld.SetAttribute("name", fillItem.FldName);
                    rtt.AppendChild(fld);
                }
            }
        }
    }
    
    /// <summary>
    /// The data source comes from the first DB table only, and it is "" when the rule has no DB
    /// tables.
    /// </summary>
    private string _getDsName() {
        if ((this.DBTables.Count == 0)) {
            return "";
        }
        return this.DBTables.Item(0).DsName(false);
    }
    
    /// <summary>
    /// Gathers each clause into its own collection, then concatenates them into finalSql. The order
    /// of the calls matters: fill items come first because they fill the select list, the order
    /// terms, FinalSql and HasGrpFunc, and the later FROM, group-by and match steps read those.
    /// </summary>
    private void _getSql(ref string finalSql, bool onlyIncludeUsedDBTab = false) {
        // Select and FROM entries are keyed by alias, so a duplicate alias makes Dictionary.Add
        // throw, and GetSpec_ then returns "".
        System.Collections.Generic.Dictionary<string, string> hSel = new System.Collections.Generic.Dictionary<string, string> {};
        System.Collections.Generic.Dictionary<string, string> hFrom = new System.Collections.Generic.Dictionary<string, string> {};
        System.Collections.Generic.List<string> coWhere = new System.Collections.Generic.List<string> {};
        System.Collections.Generic.List<string> coHaving = new System.Collections.Generic.List<string> {};
        System.Collections.Generic.List<string> hGroupBy = new System.Collections.Generic.List<string> {};
        System.Collections.Generic.List<string> orderBy = new System.Collections.Generic.List<string> {};
        // Despite its name, this collects the ORDER BY terms: first those from the fill items,
        // then the sort fields that are not already present.
        System.Collections.Generic.List<string> fillFlds = new System.Collections.Generic.List<string> {};
        this._getRelaDts();
        this._getSql_parseFillManner(ref hSel, ref fillFlds, ref hFrom);
        this._getSql_parseOrderBy(orderBy);
        this._getSql_parseWhere(ref coWhere, ref coHaving, ref hFrom);
        this.getSql_getFrom(ref hFrom, onlyIncludeUsedDBTab, null);
        this.getSql_procSysVar_case(ref hFrom, ref coWhere, null);
        this.getSql_getJoinRcId(ref coWhere, hFrom);
        bool hasGrpFunc = false;
        this.getSql_getGroupBy(ref hasGrpFunc, ref hGroupBy, null, false, "");
        // When group functions are present, every order term has to be grouped as well, so each
        // term not already grouped is added without " desc".
        if (hasGrpFunc && orderBy.Count > 0) {
            foreach (string ord in orderBy) {
                if (!hGroupBy.Contains(ord)) {
                    hGroupBy.Add(ord.Replace(" desc", ""));

                }

            }

        }
        foreach (string ord in orderBy) {
            if (!fillFlds.Contains(ord)) {
                fillFlds.Add(ord); // If distinct, ord_* fields must also add to the select fields (MS SQL Standard)
            }

            if (this.IsDistinct) {
                // With distinct, the order expression must also be selected. Its alias strips "
                // desc", dots, brackets and double quotes; for example, "[T1].[Name] desc" is
                // selected as "ord_T1Name" = "[T1].[Name]".
                hSel.Add(("ord_" + ord.Replace(" desc", "").Replace(".", "").Replace("[", "").Replace("\"", "").Replace("]", "")), ord.Replace(" desc", ""));
            }

        }
        // The inner-join form of matching is built into the SQL only for the local DB (DbType
        // null) when unmatched rows are not filled; the fill-if-not-match case is wrapped later by
        // _getSql_fillNotMatched.
        if (this.FillManner.HasMatchOp && this.FillManner.FillIfNotMatch == false && this.DbType == CLDBCommon.DBMSTypes.eDBMSnull) {
            this._getSql_getMatchSpec(ref hSel, ref hFrom, ref coWhere, ref coHaving, ref hGroupBy);
        }
        string joinCondSql = this._getSql_JoinCondSql(hFrom, coWhere);
        string sql = "select";
        if (IsDistinct) {
            sql += " distinct";
        }

        if (this.TopN > 0 && this.DBMSType2 != CLDBCommon.DBMSTypes.eDBMSKingBase) {
            sql += " top " + this.TopN.ToString();
        }

        sql += (" " + this.Set2String_(hSel, ",", true, " as ", false));
        if (hFrom.Count > 0) {
            // Local SQL separates table and alias with " as ", while external DB SQL uses a single
            // space.
            sql = (sql + (" from " + this.Set2String_(hFrom, ",", true, (this.DbType == CLDBCommon.DBMSTypes.eDBMSnull) ? " as " : " ", false)));
        }

        if (!string.IsNullOrEmpty(joinCondSql)) {
            // The join text either continues the FROM list after a comma or starts the FROM clause
            // itself when no plain tables were gathered.
            sql += ((hFrom.Count == 0) ? " from " : ", ") + joinCondSql;
        }

        if (coWhere.Count > 0) {
            sql += " where " + this.Set2String_(coWhere, " and ");
        }

        if (hGroupBy.Count > 0) {
            sql += " group by " + this.Set2String_(hGroupBy, ",");
        }

        if (coHaving.Count > 0) {
            sql += " having " + this.Set2String_(coHaving, " and ");
        }

        // Must run after HAVING and before ORDER BY, because it wraps everything built so far as a
        // subquery and prefixes the order terms with "a.".
        this._getSql_fillNotMatched(ref sql, ref fillFlds); // Enforce <<fill not matched>>
        if (fillFlds.Count > 0) {
            sql += " order by " + this.Set2String_(fillFlds, ",");
        }

        if (TopN > 0 && DBMSType2 == CLDBCommon.DBMSTypes.eDBMSKingBase) {
            sql += " limit " + TopN.ToString();
        }

        finalSql = sql;
    }
    
    /// <summary>
    /// Only for the local DB with match items and FillIfNotMatch set. The query becomes "select
    /// a.*,ISNULL(b.rn,0) as rn from (query) a left outer join temp b on a.F3=b.F3", so result rows
    /// without a temp-table partner get rn 0. The null function is chosen by DBMS.
    /// </summary>
    private void _getSql_fillNotMatched(ref string sql, ref System.Collections.Generic.List<string> orderBy) {
        if ((this.FillManner.HasMatchOp == false)) {
            return;
        }
        if ((this.FillManner.FillIfNotMatch == false)) {
            return;
        }
        if ((this.DbType != CLDBCommon.DBMSTypes.eDBMSnull)) {
            return;
        }
        string joinCond = "";
        string tabTemp = this.getTabAlias_(enum_fromTableType.tbTempTable, this.FillManner.RttIdDest, "");
        foreach (ESRuleQry_FillItem item in this.FillManner) {
            if ((item.Op == Enum_RuleFillOp.esFillOpMatchWith)) {
                if (!string.IsNullOrEmpty(joinCond)) {
                    joinCond = (joinCond + " and ");
                }
                joinCond = (joinCond + string.Format("a.F{0}=b.F{1}", item.RtfIdDest.ToString(), item.RtfIdDest.ToString()));
            }
        }
        sql = string.Format("select a.*,{3}(b.rn,0) as rn from ({0}) a left outer join {1} b on {2}", sql, tabTemp, joinCond, SqlHelper.IsNullFunc(this.DBMSType2));
        for (int i = 0; (i < orderBy.Count); i++) {
            orderBy[i] = ("a." + orderBy[i]);
        }
    }
    
    /// <summary>
    /// Moves each table-valued split-function call out of an expression into FROM, under an alias,
    /// and leaves "alias.Item" in its place. For example, "x in (dbo.fStringSplit('a,b',','))" adds
    /// funcTbl = "dbo.fStringSplit('a,b',',')" and leaves "x in (funcTbl.Item)". The loop repeats
    /// until no call remains.
    /// </summary>
    private void _getSql_parseTableValuedFunc(ref string sExpr, ref System.Collections.Generic.Dictionary<string, string> hFrom) {
        string[] strFuncs = new string[] {
                "dbo.fStringSplit"};
        // The "dbo." prefix is searched for only when DBMSType2 is null; other DBMS types look for
        // the bare function name.
        if ((this.DBMSType2 != CLDBCommon.DBMSTypes.eDBMSnull)) {
            strFuncs = new string[] {
                    "fStringSplit"};
        }
        foreach (string funcName in strFuncs) {
            string strSeek = (funcName + "(");
            while ((sExpr.IndexOf(strSeek) > -1)) {
                string tempTabFunc = "funcTbl";
                // The first alias tried is "funcTbl"; if it is taken, numbering starts at funcTbl0
                // and climbs until a free key is found.
                if (hFrom.ContainsKey(tempTabFunc)) {
                    int i = 0;
                    tempTabFunc = ("funcTbl" + i.ToString());
                    while (hFrom.ContainsKey(tempTabFunc)) {
                        i = (i + 1);
                        tempTabFunc = ("funcTbl" + i.ToString());
                    }
                }
                int startIdx = sExpr.IndexOf(strSeek);
                // If no closing parenthesis is found, the call is taken to run to the end of the
                // expression.
                int endIdx = (sExpr.Length - 1);
                bool IsInString = false;
                int InBrackets = 0;
                for (int i = (startIdx + strSeek.Length); (i < sExpr.Length); i++) {
                    // A quote toggles the in-string state, so a doubled quote toggles twice and
                    // parentheses inside string literals are not counted.
                    if ((sExpr[i] == '\'')) {
                        IsInString = (IsInString == false);
                    }
                    if ((IsInString == false)) {
                        if ((sExpr[i] == '(')) {
                            InBrackets = (InBrackets + 1);
                        }
                        if ((sExpr[i] == ')')) {
                            InBrackets = (InBrackets - 1);
                        }
                        // Counting starts just after the call's own "(", so reaching -1 marks the
                        // parenthesis that closes the call.
                        if ((InBrackets == -1)) {
                            endIdx = i;
                            break;
                        }
                    }
                }
                if ((this.DBMSType2 != CLDBCommon.DBMSTypes.eDBMSnull) && (this.DBMSType2 != CLDBCommon.DBMSTypes.eDBMSPostgreSQL)) {
                    // Substring length is endIdx+1-startIdx, covering the function name through
                    // its closing parenthesis; DBMS types other than null and PostgreSQL need the
                    // call wrapped in table(...).
                    hFrom.Add(tempTabFunc, ("table(" + sExpr.Substring(startIdx, (endIdx + (1 - startIdx))) + ")"));
                }
                else {
                    hFrom.Add(tempTabFunc, sExpr.Substring(startIdx, (endIdx + (1 - startIdx))));
                }
                sExpr = sExpr.Substring(0, startIdx) + tempTabFunc + ".Item" + sExpr.Substring(endIdx + 1);
            }
        }
    }
    
    /// <summary>
    /// For each fill item, the expression is checked against the item's base type (string for
    /// formulas) and compiled into an XML spec (sql) and SQL text (sCan). A failure in either step
    /// throws a user exception carrying the engine's message.
    /// </summary>
    private void _getSql_parseFillManner(ref System.Collections.Generic.Dictionary<string, string> hSel, ref System.Collections.Generic.List<string> orderBy, ref System.Collections.Generic.Dictionary<string, string> hFrom) {
        string dataType = "";
        string sql = "";
        string sCan = "";
        string origFldSpec = "";
        string strErr = "";
        System.Xml.XmlElement fldNode = null;
        string fldExpr = "";
        ClESRule.ESRuleDataType exprType = ClESRule.ESRuleDataType.eString;
        foreach (ESRuleQry_FillItem fillItem in this.FillManner) {
            exprType = (ESRuleDataType)(fillItem.Op == Enum_RuleFillOp.esFillOpSetFormula ? CESEnum_BaseType.esBaseTypeString : fillItem.BaseType);
            if ((this.m_oExp.Verify(exprType, fillItem.Expr, ref dataType) == false)) {
                throw new ESUserInputException(this.m_oExp.ErrDescription);
            }
            if ((this.m_oExp.GetSpec(dataType, ((int)(this.DbType)), ref sql, ref sCan, ref strErr, false) == false)) {
                throw new ESUserInputException(this.m_oExp.ErrDescription);
            }
            this._getSql_parseTableValuedFunc(ref sCan, ref hFrom);
            // FinalSql is stored on the item because _getSql_getMatchSpec later builds its join
            // predicates from it.
            fillItem.FinalSql = sCan;
            string fldAlias = this._getSpec_fldAlias(fillItem);
            // Every item is selected except match items on a cross destination whose fill range
            // head mark is 0.
            if (((this.FillManner.DestTabStyle != CESEnum_TabStyle.cross) || ((this.FillManner.FillRngHeadMark() != 0) || (fillItem.Op != Enum_RuleFillOp.esFillOpMatchWith)))) {
                hSel.Add(fldAlias, sCan);
            }
            fldNode = this.m_oXml.CreateElement("fld");
            fldNode.SetAttribute("finalSql", sCan);
            // The compiled spec replaces the shared document, and its root is attached under a
            // "fld" node registered as a select expression. HasGrpFunc never goes back to false
            // once any field sets it.
            this.m_oXml.LoadXml(sql);
            fldNode.AppendChild(this.m_oXml.DocumentElement);
            this.AddExpr_(fldNode, "select");
            if ((this.FillManner.HasGrpFunc == false)) {
                this.FillManner.HasGrpFunc = checkHasGrpFunc_(fldNode);
            }
            // Item sort orders count only when no dropdown order is set; descending terms get "
            // desc " with a trailing space.
            if (string.IsNullOrEmpty(this.FillManner.DropdownOrdBy) && (fillItem.Ord != CESEnum_OrdType.eNotBySort)) {
                orderBy.Add((fldAlias + (fillItem.Ord == CESEnum_OrdType.eOrderByDesc ? " desc " : "")));
            }
        }
        // For option-filling rules with a dropdown order, that expression is compiled using its
        // field's base type. It is then selected with its own SQL text as the alias and used as
        // the sort term.
        if (this.FillOp == Enum_RuleFillOp.esFillOpSetOption || this.FillOp == Enum_RuleFillOp.esFillOpEditOption) {
            if ((string.IsNullOrEmpty(this.FillManner.DropdownOrdBy) == false)) {
                exprType = (ESRuleDataType)this._getFldBaseType(this.FillManner.DropdownOrdBy);
                if ((this.m_oExp.Verify(exprType, this.FillManner.DropdownOrdBy, ref dataType) == false)) {
                    throw new ESUserInputException(this.m_oExp.ErrDescription);
                }
                if ((this.m_oExp.GetSpec(dataType, ((int)(this.DbType)), ref sql, ref sCan, ref strErr, false) == false)) {
                    throw new ESUserInputException(this.m_oExp.ErrDescription);
                }
                fldNode = this.m_oXml.CreateElement("fld");
                fldNode.SetAttribute("finalSql", sCan);
                this.m_oXml.LoadXml(sql);
                fldNode.AppendChild(this.m_oXml.DocumentElement);
                this.AddExpr_(fldNode, "select");
                if ((this.FillManner.HasGrpFunc == false)) {
                    this.FillManner.HasGrpFunc = checkHasGrpFunc_(fldNode);
                }
                string fldAlias = sCan;
                hSel.Add(fldAlias, fldAlias);
                orderBy.Add((fldAlias + (this.FillManner.DropdownOrd == CESEnum_OrdType.eOrderByDesc ? " desc" : "")));
            }
        }
    }
    
    /// <summary>
    /// Query and CAX-query rules use "F" plus the destination field id, for example "F5"; other
    /// rule types use the item's field name. Square brackets are added through SqlHelper only for
    /// the local DB.
    /// </summary>
    private string _getSpec_fldAlias(ESRuleQry_FillItem fillItem) {
        string fldAlias = "";
        if ((this.RuleType == Enum_RuleType.eRuleQry) || (this.RuleType == Enum_RuleType.eRuleCaxQry)) {
            fldAlias = ("F" + fillItem.RtfIdDest.ToString());
        }
        else {
            fldAlias = fillItem.FldName;
        }
        if ((this.DbType != CLDBCommon.DBMSTypes.eDBMSnull)) {
            return fldAlias;
        }
        fldAlias = SqlHelper.AddSquareBrackets(fldAlias, this.DBMSType2);
        return fldAlias;
    }
    
    /// <summary>
    /// Reads each sort element's fld as table.field, so a value with no dot makes Split('.')[1]
    /// throw. A known DB table and field gives the field's real name after the bracketed table,
    /// with brackets removed for external DBs; any other pair has both parts bracketed.
    /// </summary>
    private void _getSql_parseOrderBy(System.Collections.Generic.List<string> orderBy) {
        if ((string.IsNullOrEmpty(this.SortFlds) == false)) {
            string sOrd;
            string tabNam = "";
            string fldNam = "";
            this.m_oXml.LoadXml(this.SortFlds);
            // The "//sort" path finds sort elements at any depth, not just direct children of the
            // root.
            foreach (System.Xml.XmlElement aNode in this.m_oXml.DocumentElement.SelectNodes("//sort")) {
                sOrd = aNode.GetAttribute("fld");
                tabNam = sOrd.Split('.')[0];
                fldNam = sOrd.Split('.')[1];
                if (this.DBTables != null && this.DBTables.ContainsKey(tabNam)) {
                    if (this.DBTables.Item(tabNam).Fields.ContainsKey(fldNam)) {
                        fldNam = this.DBTables.Item(tabNam).Fields.Item(fldNam).RealName;
                        if (DbType != CLDBCommon.DBMSTypes.eDBMSnull) {
                            fldNam = SqlHelper.RemoveBrackets(fldNam, DBMSType2);
                        }
                        sOrd = (_AddSquareBrackets(tabNam) + ("." + fldNam));
                    }
                    else {
                        sOrd = (_AddSquareBrackets(sOrd.Split('.')[0]) + ("." + _AddSquareBrackets(sOrd.Split('.')[1])));
                    }

                }
                else {
                    sOrd = (_AddSquareBrackets(sOrd.Split('.')[0]) + ("." + _AddSquareBrackets(sOrd.Split('.')[1])));

                }

                // Descending terms here end in " desc" with no trailing space, which MakeDesc
                // relies on when it matches the suffix.
                orderBy.Add((sOrd + (aNode.GetAttribute("desc") == "1" ? " desc" : "")));
            }
        }
    }
    
    /// <summary>
    /// The filter and join conditions are merged into one expression, checked as Boolean and
    /// compiled. The third output goes to WHERE and the fourth to HAVING, and either is skipped
    /// when empty. A compile failure throws ESProgException, not a user-input exception.
    /// </summary>
    private void _getSql_parseWhere(ref System.Collections.Generic.List<string> coWhere, ref System.Collections.Generic.List<string> coHaving, ref System.Collections.Generic.Dictionary<string, string> hFrom) {
        if ((string.IsNullOrEmpty(this.FilterCond) && string.IsNullOrEmpty(this.JoinCond))) {
            return;
        }
        // FormDataIn is reset to 0 before verification.
        this.m_oExp.FormDataIn = 0;
        string exprFull = this._CombineFilterAndJoin(this.FilterCond, this.JoinCond);
        string exprReal = "";
        if ((this.m_oExp.Verify(ClESRule.ESRuleDataType.eBoolean, exprFull, ref exprReal) == false)) {
            throw new ESUserInputException(this.m_oExp.ErrDescription);
        }
        string realSpec = "";
        string code = "";
        string strErr = "";
        if ((this.m_oExp.GetSpec(exprReal, ((int)(this.DbType)), ref realSpec, ref code, ref strErr, true) == false)) {
            throw new ESProgException("Error in getSql_parseWhere_");
        }
        this._getSql_parseTableValuedFunc(ref code, ref hFrom);
        if ((string.IsNullOrEmpty(code) == false)) {
            coWhere.Add(code);
        }
        if ((string.IsNullOrEmpty(strErr) == false)) {
            coHaving.Add(strErr);
        }
        this.AddExpr_(realSpec, "where");
    }
    
    /// <summary>
    /// Joins the query to the temp table holding destination rows, so each result carries that
    /// table's rn, plus cn for a cross destination filled across its whole range. For example, a
    /// temp alias X and a match item with FinalSql "T1.Code" on field 4 add "T1.Code=X.F4" to
    /// WHERE.
    /// </summary>
    private void _getSql_getMatchSpec(ref System.Collections.Generic.Dictionary<string, string> hSel, ref System.Collections.Generic.Dictionary<string, string> hFrom, ref System.Collections.Generic.List<string> coWhere, ref System.Collections.Generic.List<string> coHaving, ref System.Collections.Generic.List<string> hGroupBy) {
        if (((this.FillManner.HasMatchOp == false) 
                    || (this.FillManner.FillIfNotMatch == true))) {
            return;
        }
        string tabTemp = this.getTabAlias_(enum_fromTableType.tbTempTable, this.FillManner.RttIdDest, "");
        bool hasCols = ((this.FillManner.DestTabStyle == CESEnum_TabStyle.cross) 
                    && (this.FillManner.FillRngHeadMark() == 0));
        string rtfAlias = (tabTemp + ".rn");
        hSel.Add("rn", rtfAlias);
        // When the query is grouped, rn and cn must be grouped too, or they could not appear in
        // the select list.
        if ((this.FillManner.HasGrpFunc || (coHaving.Count > 0))) {
            //  add a.rn to groupBy, because we must join the grouped spec and the inserted temp table by the "rn" field
            hGroupBy.Add(rtfAlias);
        }
        if (hasCols) {
            string colNam = (tabTemp + ".cn");
            hSel.Add("cn", colNam);
            if ((this.FillManner.HasGrpFunc || (coHaving.Count > 0))) {
                //  add a.cn to groupBy, because we must join the grouped spec and the inserted temp table by the "cn" field
                hGroupBy.Add(colNam);
            }
        }
        if ((hFrom.ContainsKey(tabTemp) == false)) {
            hFrom.Add(tabTemp, tabTemp);
        }
        string rtfAlias2 = "";
        string join = "";
        foreach (ESRuleQry_FillItem item in this.FillManner) {
            if ((item.Op == Enum_RuleFillOp.esFillOpMatchWith)) {
                rtfAlias2 = (tabTemp + (".F" + item.RtfIdDest.ToString()));
                // With UseIsNull, the temp-table side of the predicate is wrapped according to the
                // field's base type.
                if (UseIsNull) {
                    _AddIsNull(item.BaseType, DBMSType2, ref rtfAlias2);
                }
                join = (item.FinalSql + ("=" + rtfAlias2));
                // An item built from a group function can only be compared in HAVING, so its
                // predicate goes there and the temp field is grouped. The Contains checks prevent
                // duplicate predicates and group terms.
                if (item.HasGrpFunc) {
                    //  We better make sure the filling-into value won't be listed into group as well, this will give us the accurate keeping filed list and avoid wrong carry-on value from db
                    if (coHaving.Contains(join) == false) {
                        coHaving.Add(join);
                    }
                    if (hGroupBy.Contains(rtfAlias2) == false) {
                        hGroupBy.Add(rtfAlias2);
                    }
                }
                else if (coWhere.Contains(join) == false) {
                    coWhere.Add(join);
                }
            }
        }
    }
    
    /// <summary>
    /// Returns "" for an empty condition; otherwise the condition is compiled against this rule's
    /// id and table list. A local copy is passed by ref, so the stored text is not changed by the
    /// call. The start and stop variants below work the same way.
    /// </summary>
    internal string GetExecSpec_(CESTypeConnState st, string replaceDtNames = "", string replaceFldNames = "") {
        if (string.IsNullOrEmpty(this.ExecCondition)) {
            return "";
        }
        string codeZdy = this.ExecCondition;
        return this.GetConditonSpec_(st, this.RtId, ref codeZdy, this.Dts, replaceDtNames, replaceFldNames, true);
    }
    
    internal string GetStartCondSpec_(CESTypeConnState st, string replaceDtNames = "", string replaceFldNames = "") {
        if (string.IsNullOrEmpty(this.StartCondText)) {
            return "";
        }
        string codeZdy = this.StartCondText;
        return this.GetConditonSpec_(st, this.RtId, ref codeZdy, this.Dts, replaceDtNames, replaceFldNames, true);
    }
    
    internal string GetStopCondSpec_(CESTypeConnState st, string replaceDtNames = "", string replaceFldNames = "") {
        if (string.IsNullOrEmpty(this.StopCondText)) {
            return "";
        }
        string codeZdy = this.StopCondText;
        return this.GetConditonSpec_(st, this.RtId, ref codeZdy, this.Dts, replaceDtNames, replaceFldNames, true);
    }
    
    /// <summary>
    /// Builds the rule description from catalog messages and angle-bracketed parts, in this order:
    /// tables, join, filter, sort, fill target, then the execute, start and stop conditions. Each
    /// part is also recorded as a coloured segment, and the XML result is stored in RuleDesc.
    /// </summary>
    public void MakeDesc() {
        string strDts = this.Dts;
        // CAX table names are appended to the Dts list, and the result is wrapped in angle
        // brackets. That wrapping makes strDts non-empty even when both lists are empty, so its
        // segment is always added.
        Pubfunc.f_appItemToList(this.CaxDtNames, ref strDts, ",", false);
        strDts = ("<" + (strDts + ">"));
        string nameJoin = "";
        if ((string.IsNullOrEmpty(this.JoinCond) == false)) {
            nameJoin = ("<" + (this.GetErrMsg(35607) + (this._makeDesc_autoCut(this.getSql_ParseJoin_(this.JoinCond)) + ">")));
        }
        string filter = "";
        if ((string.IsNullOrEmpty(this.FilterCond) == false)) {
            filter = ("<" + (this.GetErrMsg(35608) + (this.FilterCond + ">")));
        }
        string order = "";
        if ((string.IsNullOrEmpty(this.SortFlds) == false)) {
            System.Collections.Generic.List<string> ord = new System.Collections.Generic.List<string> {};
            this._getSql_parseOrderBy(ord);
            // Terms ending in " desc" have that suffix replaced by one catalog word; all other
            // terms get a different catalog word appended.
            order = ("<" + (this.GetErrMsg(35632) 
                            + (string.Join(", ", ord.Select(t => t.EndsWith(" desc") ? t.Substring(0, t.Length - 5) + " " + this.GetErrMsg(35606):t + " " + this.GetErrMsg(35605))) + ">")));

        }
        string desc = "";
        desc = (this.GetErrMsg(35609)
                        + (strDts + this.GetErrMsg(35610)));
        // One message is chosen when there is neither a join nor a filter, and another otherwise.
        if ((string.IsNullOrEmpty(nameJoin) && string.IsNullOrEmpty(filter))) {
            desc = (desc + this.GetErrMsg(35612));
        }
        else {
            desc = (desc + this.GetErrMsg(35611));
        }
        string tab = cstSpace;
        string cr = System.Environment.NewLine;
        if ((string.IsNullOrEmpty(nameJoin) == false)) {
            desc = (desc + (cr + (tab + nameJoin)));
        }
        if ((string.IsNullOrEmpty(filter) == false)) {
            desc = (desc + (cr + (tab + filter)));
        }
        if ((string.IsNullOrEmpty(order) == false)) {
            desc = (desc + (cr + (tab + order)));
        }
        string actName = "";
        string setValue = "";
        if ((string.IsNullOrEmpty(this.FillManner.DtNameDest) == false)) {
            actName = ("<" + (this.FillManner.DtNameDest + "> "));
            setValue = this.FillManner.Desc;
            desc = (desc + (cr + (this.GetErrMsg(35613) + (actName + ":"))));
            desc = (desc + (cr + setValue));
        }
        string execCond = "";
        if ((string.IsNullOrEmpty(this.ExecCondition) == false)) {
            execCond = this.ExecCondition;
            desc = (desc 
                        + (cr + (this.GetErrMsg(35614) 
                            + (cr + (tab + execCond)))));
        }
        string startCond = "";
        if ((string.IsNullOrEmpty(this.StartCondText) == false)) {
            startCond = this.StartCondText;
            desc = (desc 
                        + (cr + (this.GetErrMsg(35636) 
                            + (cr + (tab + startCond)))));
        }
        string stopCond = "";
        if ((string.IsNullOrEmpty(this.StopCondText) == false)) {
            stopCond = this.StopCondText;
            desc = (desc 
                        + (cr + (this.GetErrMsg(35634) 
                            + (cr + (tab + stopCond)))));
        }
        // Each non-empty part gets an RGB-tagged child node, which lets the text be shown in
        // colour; parts of the same kind share a colour.
        System.Xml.XmlElement rd = this.m_oXml.CreateElement("desc");
        rd.SetAttribute("txt", desc);
        if ((string.IsNullOrEmpty(strDts) == false)) {
            this._makeDesc_newRGBNode(ref rd, strDts, 255, 0, 0);
        }
        if ((string.IsNullOrEmpty(nameJoin) == false)) {
            this._makeDesc_newRGBNode(ref rd, nameJoin, 192, 86, 0);
        }
        if ((string.IsNullOrEmpty(filter) == false)) {
            this._makeDesc_newRGBNode(ref rd, filter, 0, 128, 0);
        }
        if ((string.IsNullOrEmpty(order) == false)) {
            this._makeDesc_newRGBNode(ref rd, order, 192, 0, 86);
        }
        if ((string.IsNullOrEmpty(actName) == false)) {
            this._makeDesc_newRGBNode(ref rd, actName, 0, 0, 255);
        }
        if ((string.IsNullOrEmpty(setValue) == false)) {
            this._makeDesc_newRGBNode(ref rd, setValue, 0, 0, 255);
        }
        if ((string.IsNullOrEmpty(execCond) == false)) {
            this._makeDesc_newRGBNode(ref rd, execCond, 0, 128, 0);
        }
        if ((string.IsNullOrEmpty(startCond) == false)) {
            this._makeDesc_newRGBNode(ref rd, startCond, 0, 128, 0);
        }
        if ((string.IsNullOrEmpty(stopCond) == false)) {
            this._makeDesc_newRGBNode(ref rd, stopCond, 0, 128, 0);
        }
        this.RuleDesc = rd.OuterXml;
    }
    
    /// <summary>
    /// Builds a lock expression from the join text and the filter, and overwrites RuleDesc with it.
    /// When both are present, a catalog connective and a line break are inserted and the filter is
    /// put in parentheses; otherwise whichever one exists is used alone.
    /// </summary>
    public void MakeDescLockExp() {
        string nameJoin = "";
        if ((string.IsNullOrEmpty(this.JoinCond) == false)) {
            nameJoin = this._makeDesc_autoCut(this.getSql_ParseJoin_(this.JoinCond));
        }
        string filter = "";
        if ((string.IsNullOrEmpty(this.FilterCond) == false)) {
            filter = this.FilterCond;
        }
        string lockExp = "";
        string cr = System.Environment.NewLine;
        if ((string.IsNullOrEmpty(nameJoin) == false)) {
            lockExp = (lockExp + nameJoin);
        }
        if ((string.IsNullOrEmpty(filter) == false)) {
            if ((string.IsNullOrEmpty(nameJoin) == false)) {
                lockExp = lockExp + (" " + (this.GetErrMsg(6306) + cr));
                lockExp = (lockExp + ("(" + (filter + ")")));
            }
            else {
                lockExp = lockExp + filter;

            }

        }

        System.Xml.XmlElement rd = this.m_oXml.CreateElement("desc");
        rd.SetAttribute("txt", lockExp);
        if ((string.IsNullOrEmpty(lockExp) == false)) {
            this._makeDesc_newRGBNode(ref rd, lockExp, 0, 128, 0);
        }

        this.RuleDesc = rd.OuterXml;
    }
    
    /// <summary>
    /// Returns "" unless re-ordering is enabled. Otherwise it lists the items that have a sort
    /// order, in item order, as "F" plus the field id with " desc" where needed; for example,
    /// "F3,F7 desc".
    /// </summary>
    public string GetReOrder() {
        if ((this.FillManner.IfReOrder == false)) {
            return "";
        }
        ESRuleQry_FillItem fillItem = null;
        string fill_reOrd = "";
        for (int i = 0; (i < this.FillManner.Count); i++) {
            fillItem = this.FillManner[i];
            if ((fillItem.Ord != CESEnum_OrdType.eNotBySort)) {
                if ((string.IsNullOrEmpty(fill_reOrd) == false)) {
                    fill_reOrd = (fill_reOrd + ",");
                }
                fill_reOrd = (fill_reOrd + ("F" + fillItem.RtfIdDest.ToString()));
                if ((fillItem.Ord == CESEnum_OrdType.eOrderByDesc)) {
                    fill_reOrd = (fill_reOrd + " desc");
                }
            }
        }
        return fill_reOrd;
    }
    
    /// <summary>
    /// Clears the string outputs but only ever sets showPic and showLink to true, so callers must
    /// set those two to false first. Match items go only into matchFlds; every other item goes into
    /// fillFlds and, where it applies, into the lock, formula and picture lists.
    /// </summary>
    public void GetInfo(ref string fillFlds, ref Enum_RuleFillOp fillOp, ref string setFormulaFlds, ref string lockFlds, ref bool showPic, ref bool showLink, ref string picFlds, ref string matchFlds) {
        fillFlds = "";
        lockFlds = "";
        setFormulaFlds = "";
        fillOp = this.FillOp;
        picFlds = "";
        matchFlds = "";
        ESRuleQry_FillItem fillItem = null;
        string strId = "";
        for (int i = 0; (i < this.FillManner.Count); i++) {
            fillItem = this.FillManner[i];
            strId = ("F" + fillItem.RtfIdDest.ToString());
            if ((fillItem.Op == Enum_RuleFillOp.esFillOpMatchWith)) {
                Pubfunc.f_appItemToList(strId, ref matchFlds, ",", false);
                continue;
            }
            Pubfunc.f_appItemToList(strId, ref fillFlds, ",", false);
            if ((fillItem.Locked == true)) {
                Pubfunc.f_appItemToList(strId, ref lockFlds, ",", false);
            }
            if ((fillItem.Op == Enum_RuleFillOp.esFillOpSetFormula)) {
                Pubfunc.f_appItemToList(strId, ref setFormulaFlds, ",", false);
            }
            switch (fillItem.BaseType) {
                case CESEnum_BaseType.esBaseTypePic:
                    showPic = true;
                    Pubfunc.f_appItemToList(strId, ref picFlds, ",", false);
                    break;
                case CESEnum_BaseType.esBaseTypeLink:
                    showLink = true;
                    break;
            }
        }
    }
    
    /// <summary>
    /// Writes the rule's settings as attributes of a new "Rule" element of the given document, with
    /// Booleans as "1"/"0" and enums as integers, then appends the fill set's own XML.
    /// </summary>
    internal System.Xml.XmlElement ToXml_(System.Xml.XmlDocument xml) {
        System.Xml.XmlElement node = xml.CreateElement("Rule");
        node.SetAttribute("RuleName", this.RuleName);
        node.SetAttribute("RuleType", ((int)(this.RuleType)).ToString());
        node.SetAttribute("FilterCond", this.FilterCond);
        node.SetAttribute("Op", this.Op);
        node.SetAttribute("AppOrder", this.AppOrder.ToString());
        node.SetAttribute("DBType", ((int)(this.DbType)).ToString());
        node.SetAttribute("JoinCond", this.JoinCond);
        node.SetAttribute("SortFlds", this.SortFlds);
        node.SetAttribute("DTs", this.Dts);
        node.SetAttribute("InputVars", this.InputVars);
        node.SetAttribute("IsDistinct", (this.IsDistinct ? "1" : "0"));
        node.SetAttribute("TopN", this.TopN.ToString());
        node.SetAttribute("AppHide", (this.AppHide ? "1" : "0"));
        node.SetAttribute("AppMenu", (this.AppMenu ? "1" : "0"));
        node.SetAttribute("AppVBA", (this.AppVBA ? "1" : "0"));
        node.SetAttribute("ExecCondition", this.ExecCondition);
        node.SetAttribute("UseIsNull", (this.UseIsNull ? "1" : "0"));
        node.SetAttribute("CaxDocType", this.CaxDocType.ToString());
        node.SetAttribute("CaxDts", this.CaxDts);
        node.SetAttribute("CaxDtNames", this.CaxDtNames);
        node.SetAttribute("IsDistinctFromSelf", (this.IsDistinctFromSelf ? "1" : "0"));
        node.SetAttribute("hInterval", this.HInterval.ToString());
        node.SetAttribute("IntervalUnit", ((int)(this.IntervalUnit)).ToString());
        node.SetAttribute("StartCondText", this.StartCondText);
        node.SetAttribute("StopCondText", this.StopCondText);
        node.SetAttribute("StopCondJudgeAt", ((int)(this.StopCondJudgeAt)).ToString());
        node.SetAttribute("OptimizedManualSelection", this.OptimizedManualSelection.ToString());
        node.SetAttribute("Optimized", (this.Optimized ? "1" : "0"));
        node.SetAttribute("NotAddRcIdRel", (this.NotAddRcIdRel ? "1" : "0"));
        node.SetAttribute("PageSize", this.PageSize.ToString());
        node.SetAttribute("IsNullLock", (this.IsNullLock ? "1" : "0"));
        node.SetAttribute("IsUnLock", (this.IsUnLock ? "1" : "0"));
        node.SetAttribute("RuleRemark", this.RuleRemark);
        node.AppendChild(this.FillManner.ToXml_(xml));
        return node;
    }
}
