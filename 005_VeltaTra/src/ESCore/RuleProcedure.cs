/*
 * Turns a rule that runs a database stored procedure or function into executable SQL and an XML
 * spec, and fills the results into a destination runtime table. GetSpec_ first runs _PreCompile to
 * bind the destination table. It then asks _getSql_GetParamSql for a statement that computes the
 * parameter values, and _getSql_FillManner for the temp table, execution and final select
 * statements, wrapping each one in an XML node. The SQL builders share select, from, where and
 * having collections passed by ref, plus the base-class parser m_oExp, so their call order
 * matters: the from entry keyed by SqlObjectInfo.ResTabName must exist before it is read.
 * MakeDesc, GetInfo, ToXml_ and MakeProcParamVal read the same fill and parameter settings to
 * produce a description, field lists, persisted XML and parameter value text.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CLDBCommon;
using ClESRule;

namespace ESCore
{
	/// <summary>
	/// Only stored as a rule setting here: ToXml_ writes it as its integer value (0, 1 or 2, in
	/// declaration order), and nothing in this class evaluates it.
	/// </summary>
	public enum CESEnum_RuleQryStopCondJudgeAt
	{
		esQryStopCondEveryTime,
		esQryStopCondOnlyOneRec,
		esQryStopCondOnlyFirstRec
	};

    /// <summary>
    /// Rule whose rows come from a stored procedure (SqlObjectInfo.Type P) or a function (FN, IF,
    /// TF), optionally fed by computed parameters, and written into DtNameDest through FillManner.
    /// RuleType chooses between the query-and-fill form and the direct execution form, both built
    /// in _getSql_FillManner.
    /// </summary>
    public class cRuleProcedure : cRuleBase
	{
    #region Public instance variables

        /// <summary>
        /// Describes the called database object: its name, its type, the result alias ResTabName
        /// and the comma-separated RecordsetCols. ResTabName is the key of the from entry that
        /// _getSql_getFrom builds.
        /// </summary>
        public SqlObjectInfo SqlObjectInfo = new SqlObjectInfo();
        /// <summary>
        /// Parameters of the called object. Count &gt; 0 decides whether a specParam node is
        /// emitted and whether the cst_SysVar_Pro_Func_Params placeholder goes into calls.
        /// </summary>
        public ESRuleProcedure_ParamSet ParamSet = new ESRuleProcedure_ParamSet();
        /// <summary>
        /// Repeat interval, persisted as hInterval together with IntervalUnit; SQL building does
        /// not read it.
        /// </summary>
        public int HInterval;
        public CESEnum_TimeUnit IntervalUnit = CESEnum_TimeUnit.tuMinute;
        /// <summary>
        /// Raw start and stop condition texts. _ReplaceNameInContent renames inside them, and they
        /// are compiled only on request, through GetStartCondSpec_ and GetStopCondSpec_.
        /// </summary>
        public string StartCondText = "";
        public string StopCondText = "";
        public CESEnum_RuleQryStopCondJudgeAt StopCondJudgeAt = CESEnum_RuleQryStopCondJudgeAt.esQryStopCondEveryTime;
        
        /// <summary>
        /// Name of the fill destination table. _PreCompile resolves it in RtTables and overwrites
        /// RttIdDest and DestTabStyle, so those two fields are only reliable after precompiling.
        /// </summary>
        public string DtNameDest = "";
        public int RttIdDest = 0;
        public CESEnum_TabStyle DestTabStyle = CESEnum_TabStyle.simple;

        /// <summary>
        /// Names of the data tables the rule involves. They are passed to Init, used when compiling
        /// conditions, and shown in angle brackets by MakeDesc.
        /// </summary>
        public string Dts = "";
        /// <summary>
        /// XML join condition: each child of its root element carries a left and a right expression
        /// attribute.
        /// </summary>
        public string JoinCond = "";

        private ESRuleQry_FillSet m_oFillManner = new ESRuleQry_FillSet();
        
        /// <summary>
        /// Read only in _getSql_FillManner: for an Oracle target in MySql mode, the capture table
        /// is created as a plain table rather than a temporary one.
        /// </summary>
        public CesEnum_DBCompatibilityMode DBCompatibilityMode = CesEnum_DBCompatibilityMode.Normal;

    #endregion

    #region Constructors

        /// <summary>
        /// The default form is the query-and-fill rule. Another RuleType passed to the second
        /// constructor, such as eRuleProcedureExec, changes how _getSql_FillManner builds the final
        /// statement.
        /// </summary>
        public cRuleProcedure()
		{
			RuleType = Enum_RuleType.eRuleProcedureQry;
        }

        public cRuleProcedure(Enum_RuleType ruleType)
        {
            RuleType = ruleType;
        }

    #endregion

    #region Public properties

        /// <summary>
        /// Read-only reference to the fill items: callers can change the collection's contents but
        /// cannot replace the collection.
        /// </summary>
        public ESRuleQry_FillSet FillManner
        {
            get
            {
                return m_oFillManner;
            }
        }

        public string StartCondSpec { get; internal set; }

        public string StopCondSpec { get; internal set; }

        /// <summary>
        /// Local alias of the destination table. Example: RttIdDest 5 on a simple table gives T5;
        /// on a cross table whose fill range head mark is 1 it gives T5_1.
        /// </summary>
        public string DestTabLocalName
        {
            get
            {
                string sDestTabAlias = "T" + RttIdDest.ToString();
                if (DestTabStyle == CESEnum_TabStyle.cross)
                {
                    sDestTabAlias += "_" + m_oFillManner.FillRngHeadMark().ToString();	//目标分叉表是下表名后附加_0(行+列)/_1(行)/_2(列)
                }
                return sDestTabAlias;
            }
        }

        /// <summary>
        /// Takes the operation of the first fill item that is not a match item, and reports
        /// SetFormula as SetVal. Example: items MatchWith then SetFormula give SetVal. With no
        /// items, or only match items, the default SetVal is returned.
        /// </summary>
        public Enum_RuleFillOp FillOp
        {
            get
            {
                Enum_RuleFillOp iOp = Enum_RuleFillOp.esFillOpSetVal;
                foreach (ESRuleQry_FillItem oFill in m_oFillManner)
                {
                    if (oFill.Op != Enum_RuleFillOp.esFillOpMatchWith)
                    {
                        iOp = (oFill.Op == Enum_RuleFillOp.esFillOpSetFormula) ? Enum_RuleFillOp.esFillOpSetVal : oFill.Op;
                        break;
                    }
                }
                return iOp;
            }
        }

        #endregion

        #region Methods overrides

        /// <summary>
        /// GetSpec_ calls this before building any SQL, because RttIdDest and DestTabStyle are set
        /// here from the destination table.
        /// </summary>
        protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            Init(st, Dts, "", replaceDtName, replaceFldNames);
            // A rule with no destination name keeps its current RttIdDest and DestTabStyle. A name
            // that is not found in RtTables stops compilation with a user input error.
            if (DtNameDest != null && DtNameDest != "")
            {
                ESRtTable oRT = RtTables.Item(DtNameDest);
                if (oRT == null)
                {
                    throw	new ESUserInputException(string.Format("The filling-into table [{0}] does not exist.", DtNameDest));
                }
                DestTabStyle = oRT.Style;
                RttIdDest = oRT.Id;
            }
            // Renaming runs after binding, so the destination lookup above uses DtNameDest as
            // stored.
            if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
            {
                _ReplaceNameInContent(replaceDtName, replaceFldNames);
            }
        }

        /// <summary>
        /// Applies a table and field rename to every piece of rule text: fill items, parameters,
        /// start and stop conditions, join attributes and Dts. It then rebuilds the description so
        /// that RuleDesc shows the new names.
        /// </summary>
        protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            // With nothing to replace, the rule is left as it is, description included.
            if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
                return;
            base._ReplaceNameInContent(replaceDtName, replaceFldNames);

            FillManner.ReplaceName_(replaceDtName, replaceFldNames);
            ParamSet.ReplaceName_(replaceDtName, replaceFldNames);

            if (!string.IsNullOrEmpty(StartCondText))
            {
                StartCondText = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, StartCondText);
            }
            if (!string.IsNullOrEmpty(StopCondText))
            {
                StopCondText = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, StopCondText);
            }
            //关联条件
            if (!string.IsNullOrEmpty(JoinCond))
            {
                // The shared m_oXml document is reloaded with the join condition, which replaces
                // whatever it held before.
                m_oXml.LoadXml(JoinCond);
                XmlElement oJoin = m_oXml.DocumentElement;
                string sLeft = "";
                string sNewLeft = "";
                string sRight = "";
                string sNewRight = "";
                // Each child of the join root is cast to XmlElement. An attribute is written back
                // only when the rewrite actually changed it.
                foreach (XmlElement oNode in oJoin.ChildNodes)
                {
                    sLeft = oNode.GetAttribute("left");
                    sNewLeft = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, sLeft);
                    if (sNewLeft != sLeft)
                    {
                        oNode.SetAttribute("left", sNewLeft);
                    }

                    sRight = oNode.GetAttribute("right");
                    sNewRight = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, sRight);
                    if (sNewRight != sRight)
                    {
                        oNode.SetAttribute("right", sNewRight);
                    }
                }
                // The edited join XML is serialised back into JoinCond, which is the only place
                // the change is kept.
                JoinCond = oJoin.OuterXml;
            }

            // Dts is renamed last, because MakeDesc then reads the updated Dts, JoinCond and
            // conditions.
            ChangDtNameWithNewOne_(ref Dts, replaceDtName);
            MakeDesc();
        }
        /// <summary>
        /// Builds the rule spec as a specs element holding, in order: specParam (parameter query),
        /// specTmpTabSql (temp table creation), specExecSql (procedure execution), the final query
        /// node with its rtts, and cond (execution condition). Any exception is reported through
        /// SetErr and the method returns an empty string, so callers must treat empty as failure.
        /// </summary>
        public string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "", bool onlyIncludeUsedDBTab = false)
        {
            try
            {
                // Creates the root element m_oAllExpr on first use.
                if (m_oAllExpr == null)
                {
                    m_oAllExpr = m_oXml.CreateElement("root");
                }

                _PreCompile(st, replaceDtName, replaceFldNames);
                XmlElement oS = m_oXml.CreateElement("specs");
                string sSql = "";
                XmlElement oN = null;

                // Only rules with parameters get a specParam node. Its sql attribute is omitted
                // when the builder returns an empty statement.
                if (ParamSet.Count > 0)
                {
                    oN = (XmlNode)m_oXml.CreateElement("specParam") as XmlElement;
                    oS.AppendChild(oN);
                    _getSql_GetParamSql(ref sSql);
                    if (!string.IsNullOrEmpty(sSql))
                    {
                        oN.SetAttribute("sql", sSql);
                    }
                    getSpec_(ref oN);
                    // ClearAllExpr_ follows each intermediate getSpec_ call, before the next
                    // statement is built.
                    ClearAllExpr_();
                }

                string sFinalSql = "";
                string sCreateTmpTabSql = "";
                string sExecProcSql = "";
                // A single call yields all three statements. createTmpTabSql and execProcSql stay
                // empty unless SqlObjectInfo.Type is P and RuleType is not eRuleProcedureExec.
                _getSql_FillManner(ref sFinalSql, ref sCreateTmpTabSql, ref sExecProcSql);
                if (!string.IsNullOrEmpty(sCreateTmpTabSql))
                {
                    oN = m_oXml.CreateElement("specTmpTabSql");
                    oS.AppendChild(oN);
                    oN.SetAttribute("sql", sCreateTmpTabSql);
                    getSpec_(ref oN);
                    ClearAllExpr_();
                }
                if (!string.IsNullOrEmpty(sExecProcSql))
                {
                    oN = m_oXml.CreateElement("specExecSql");
                    oS.AppendChild(oN);
                    oN.SetAttribute("sql", sExecProcSql);
                    // The execution node gets the same has-parameters flag as the final query node
                    // below.
                    getSpec_(ref oN, false, null, Enum_esExpUseFor.esExpUseForUnknow, ParamSet.Count > 0);
                    ClearAllExpr_();
                }

                oN = getSpec_(sFinalSql, false, 0, null, ParamSet.Count > 0);
                // Match fills need the destination table's rn and its matched fields listed in
                // rtts. Each matched destination field id is also added to Rela.RelaRtfs.
                if (FillManner.HasMatchOp)
                {
                    _getSpec_getParamRtts_MatchFld(ref oN);
                    foreach (ESRuleQry_FillItem oFillItem in FillManner)
                    {
                        if (oFillItem.Op == Enum_RuleFillOp.esFillOpMatchWith)
                        {
                            Pubfunc.f_appItemToList(oFillItem.RtfIdDest.ToString(), ref Rela.RelaRtfs);
                        }
                    }
                }
                // The cross-table pass works on a copy of the SQL, and the sql attribute is
                // replaced only if that copy was rewritten.
                string sFormTSql = sFinalSql;
                _getSpec_DealCrossTable(ref oN, ref sFormTSql);
                if (sFormTSql != sFinalSql)
                {
                    oN.SetAttribute("sql", sFormTSql);
                }

                oS.AppendChild(oN);

                //完成判定
                if (!string.IsNullOrEmpty(ExecCond))
                {
                    // The execution condition is compiled with the same replacement names and
                    // inserted as inner XML.
                    oN = m_oXml.CreateElement("cond");
                    oN.InnerXml = GetExecCondSpec_(st, replaceDtName, replaceFldNames);
                    oS.AppendChild(oN);
                }

                return oS.OuterXml;
            }
            catch (Exception oEx)
            {
                SetErr("Error in cRuleProcedure.GetSpec_: " + oEx.Message, CESEnum_ErrType.Customed, "");
                return "";
            }
        }

        /// <summary>
        /// Rewrites the final spec for cross-style runtime tables listed in its rtts. When such a
        /// table is referenced only through header fields and never through data fields, its alias
        /// is redirected to the row header table (_rn, headMark 1), the column header table (_cn,
        /// headMark 2), or both. Tables that have data fields are left as they are.
        /// </summary>
        private void _getSpec_DealCrossTable(ref XmlElement specNode, ref string sql)
        {
            int iRttId = 0;
            XmlElement oNRtt = null;

            int iId = 0;
            string sName = "";

            foreach (ESRtTable oRt in RtTables)
            {
                if (oRt.Style == CESEnum_TabStyle.cross)
                {
                    iRttId = oRt.Id;
                    oNRtt = Pubfunc.getNode(specNode, "rtts/t[@id='" + iRttId + "']");
                    if (oNRtt != null)
                    {
                        bool bDataFldExists = false;
                        bool bRowFldExists = false;
                        bool bColFldExists = false;
                        // The flags count only fields with non-zero ids, so the rn and cn columns
                        // do not count as header fields.
                        _getSpec_CrossFldAsFormVar(specNode, iRttId, ref bDataFldExists, ref bRowFldExists, ref bColFldExists);
                        if (bDataFldExists || bRowFldExists || bColFldExists)
                        {
                            // Data fields need the full cross table, so the alias is kept in that
                            // case.
                            if (!bDataFldExists)
                            {
                                // The alias is always computed in its SQL Server temp-table form.
                                // The Replace calls below only take effect where this exact text
                                // occurs in sql.
                                string sAlias = RulePubFunc.GetTabAlias_(enum_fromTableType.tbTempTable, this.RtId, iRttId, "", DBMSTypes.SQLServer);
                                string sNewAlias = "";
                                // Row headers only: every occurrence of the alias gets the _rn
                                // suffix, and the rtts entry is marked headMark 1.
                                if (bRowFldExists && !bColFldExists)
                                {
                                    sNewAlias = sAlias + "_rn";
                                    sql = sql.Replace(sAlias, sNewAlias);
                                    oNRtt = Pubfunc.getNode(specNode, "rtts/t[@id='" + iRttId + "']");
                                    if (oNRtt != null)
                                    {
                                        oNRtt.SetAttribute("headMark", "1");
                                    }
                                }
                                // Column headers only: the same as the row case, with the _cn
                                // suffix and headMark 2.
                                if (!bRowFldExists && bColFldExists)
                                {
                                    sNewAlias = sAlias + "_cn";
                                    sql = sql.Replace(sAlias, sNewAlias);
                                    oNRtt = Pubfunc.getNode(specNode, "rtts/t[@id='" + iRttId + "']");
                                    if (oNRtt != null)
                                    {
                                        oNRtt.SetAttribute("headMark", "2");
                                    }
                                }
                                // Row and column headers together: the single rtts entry is
                                // replaced by two entries with the same table id, and each field
                                // node moves to the entry for its header side.
                                if (bRowFldExists && bColFldExists)
                                {
                                    XmlElement oRtts = Pubfunc.getNode(specNode, "rtts");
                                    oRtts.RemoveChild(oNRtt);

                                    XmlElement oNRowTab = m_oXml.CreateElement("t");
                                    oNRowTab.SetAttribute("id", iRttId.ToString());
                                    oNRowTab.SetAttribute("name", oRt.Name);
                                    oNRowTab.SetAttribute("headMark", "1");
                                    oNRowTab.SetAttribute("cn", "1");
                                    oRtts.AppendChild(oNRowTab);

                                    XmlElement oNColTab = m_oXml.CreateElement("t");
                                    oNColTab.SetAttribute("id", iRttId.ToString());
                                    oNColTab.SetAttribute("name", oRt.Name);
                                    oNColTab.SetAttribute("headMark", "2");
                                    oNColTab.SetAttribute("rn", "1");
                                    oRtts.AppendChild(oNColTab);

                                    // Placeholder alias for rewritten field references, so that
                                    // the blanket replacement of sAlias below leaves them alone.
                                    // At the end it is turned back into sAlias.
                                    string sNewTempTabAlias = "#t" + iRttId.ToString();

                                    XmlElement oNFld = null;
                                    // Walks backwards because AppendChild moves each node out of
                                    // oNRtt.ChildNodes; that list is live and shrinks as fields
                                    // move.
                                    for (int iF = oNRtt.ChildNodes.Count - 1; iF >= 0; iF--)
                                    {
                                        oNFld = (XmlElement)oNRtt.ChildNodes[iF];
                                        iId = Pubfunc.getNodeAttr(oNFld, "id", 0);
                                        sName = Pubfunc.getNodeAttr(oNFld, "name", "");
                                        if (iId == 0 && sName == "rn")
                                        {
                                            oNRowTab.AppendChild(oNFld);
                                            sql = sql.Replace(sAlias + ".rn", sNewTempTabAlias + "_rn.rn");
                                        }
                                        // The cross table's cn becomes rn in the column entry, and
                                        // its SQL reference becomes _cn.rn.
                                        if (iId == 0 && sName == "cn")
                                        {
                                            oNColTab.AppendChild(oNFld);
                                            oNFld.SetAttribute("name", "rn");
                                            sql = sql.Replace(sAlias + ".cn", sNewTempTabAlias + "_cn.rn");
                                        }
                                        // Other fields go to the row or column entry according to
                                        // their HeadMark (1 or 2). Example: with alias A on table
                                        // 4, the row field reference A.F9 becomes #t4_rn.F9 here
                                        // and A_rn.F9 at the end.
                                        if (oRt.Fields.ContainsId(iId))
                                        {
                                            if (oRt.Fields.ItemById(iId).HeadMark == 1)
                                            {
                                                oNRowTab.AppendChild(oNFld);
                                                sql = sql.Replace(sAlias + ".F" + iId.ToString(), sNewTempTabAlias + "_rn.F" + iId.ToString());
                                            }
                                            if (oRt.Fields.ItemById(iId).HeadMark == 2)
                                            {
                                                oNColTab.AppendChild(oNFld);
                                                sql = sql.Replace(sAlias + ".F" + iId.ToString(), sNewTempTabAlias + "_cn.F" + iId.ToString());
                                            }
                                        }
                                    }
                                    // Remaining occurrences of the alias become the pair of header
                                    // aliases, and then the placeholder is restored. Example: A
                                    // becomes A_rn,A_cn.
                                    sql = sql.Replace(sAlias, sAlias + "_rn," + sAlias + "_cn");
                                    sql = sql.Replace(sNewTempTabAlias, sAlias);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports which parts of a cross table the spec references: data fields (HeadMark 0), row
        /// headers (1) and column headers (2). All flags stay false when the table is missing from
        /// the spec or from RtTables. Field nodes with id 0 are skipped.
        /// </summary>
        private void _getSpec_CrossFldAsFormVar(XmlElement specNode, int rttId, ref bool dataFld, ref bool rowFld, ref bool colFld)
        {
            dataFld = false;
            rowFld = false;
            colFld = false;

            XmlElement oNRtt = null;
            oNRtt = Pubfunc.getNode(specNode, "rtts/t[@id='" + rttId + "']");
            if (oNRtt == null)
                return;
            ESRtTable oRt = RtTables.ItemById(rttId);
            if (oRt == null)
                return;

            int iId = 0;
            ESRtField oRtf = null;
            foreach (XmlNode oNFld in oNRtt.ChildNodes)
            {
                iId = Pubfunc.getNodeAttr((XmlElement)oNFld, "id", 0);
                if (iId != 0)
                {
                    oRtf = oRt.Fields.ItemById(iId);
                    rowFld = rowFld || ((oRtf.Id != 0) && (oRtf.HeadMark == 1));
                    colFld = colFld || ((oRtf.Id != 0) && (oRtf.HeadMark == 2));
                    dataFld = dataFld || ((oRtf.Id != 0) && (oRtf.HeadMark == 0));
                }
            }
        }

        /// <summary>
        /// Joins the destination field ids of all match items into equality tests between aliases b
        /// and a. Example: matches on fields 3 and 7 give " b.F3= a.F3 and  b.F7= a.F7". With no
        /// match items the result is an empty string.
        /// </summary>
        private string getMatchRtfIds()
        {
            string sR = "";
            long lIdx = 0;
            string sId = "";
            foreach (ESRuleQry_FillItem oFillItem in FillManner)
            {
                if (oFillItem.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    sId = oFillItem.RtfIdDest.ToString();
                    if (lIdx != 0)
                    {
                        sR += " and ";
                    }
                    sR += " b.F" + sId + "= a.F" + sId;
                    lIdx = 1;
                }
            }
            return sR;
        }

        /// <summary>
        /// Makes the spec list the destination table with the columns a match fill reads: rn, cn
        /// for a cross destination filled over both headers, and each matched field. The rtts node
        /// and the table entry are created when absent, and matched fields already present are not
        /// added again.
        /// </summary>
        private void _getSpec_getParamRtts_MatchFld(ref XmlElement specNode)
        {
            // 加一个关联目的表
            XmlElement oNRtts = (XmlElement)specNode.SelectSingleNode("rtts");
            if (oNRtts == null)
            {
                oNRtts = m_oXml.CreateElement("rtts");
                specNode.AppendChild(oNRtts);
            }

            int iRttId = this.RttIdDest;
            XmlElement oNRtt = Pubfunc.getNode(oNRtts, @"t[@id='" + iRttId + @"']");
            if (oNRtt == null)
            {
                oNRtt = m_oXml.CreateElement("t");
                oNRtt.SetAttribute("id", iRttId.ToString());
                oNRtt.SetAttribute("name", DtNameDest);
                oNRtts.AppendChild(oNRtt);
            }

            XmlElement oNFld = null;

            // rn is appended on every call, without checking whether it is already there.
            oNFld = m_oXml.CreateElement("f");
            oNFld.SetAttribute("id", "0");
            oNFld.SetAttribute("name", "rn");
            oNRtt.AppendChild(oNFld);

            // This is the same condition as bCrossTrans in _getSql_getMatchSpec, which selects cn.
            if (DestTabStyle == CESEnum_TabStyle.cross && FillManner.FillRngHeadMark() == 0)
            {
                oNFld = m_oXml.CreateElement("f");
                oNFld.SetAttribute("id", "0");
                oNFld.SetAttribute("name", "cn");
                oNRtt.AppendChild(oNFld);
            }

            int iFldId = 0;
            foreach (ESRuleQry_FillItem oFillItem in FillManner)
            {
                if (oFillItem.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    iFldId = oFillItem.RtfIdDest;
                    oNFld = Pubfunc.getNode(oNRtt, @"f[@id='" + iFldId + @"']");
                    if (oNFld == null)
                    {
                        oNFld = m_oXml.CreateElement("f");
                        oNFld.SetAttribute("id", iFldId.ToString());
                        oNFld.SetAttribute("name", oFillItem.FldName);
                        oNRtt.AppendChild(oNFld);
                    }
                }
            }
        }

        #endregion

        #region 生成sql语句的私有函数

        /// <summary>
        /// Data source name of the first DB table, or an empty string when the rule uses no DB
        /// tables.
        /// </summary>
        private string _getDsName()
        {
            if (DBTables.Count == 0)
            {
                return "";
            }
            return DBTables.Item(0).DsName(false);
        }
        
        /// <summary>
        /// Builds the statement that computes parameter values from their input expressions over
        /// the rule's related tables. When no parameter has an input expression, a constant column
        /// is selected so the select list is never empty.
        /// </summary>
        private void _getSql_GetParamSql(ref string getParamSql)
        {
            Dictionary<string, string> hSel		= new Dictionary<string, string>();
            Dictionary<string, string> hFrom	= new Dictionary<string, string>();
            List<string> coWhere				= new List<string>();
            List<string> coHaving				= new List<string>();
            List<string> hGroupBy				= new List<string>();

            _getRelaDts();

            _getSql_parseInputParam(ref hSel, ref hFrom);

            if (hSel.Count == 0)
            {
                hSel.Add("1", "1");
            }

            _getSql_parseWhere(ref coWhere, ref coHaving, ref hFrom);
            getSql_getFrom(ref hFrom);

            // These base-class steps receive the from and where collections as built so far, so
            // they run after parsing and before assembly.
            getSql_procSysVar_case(ref hFrom, ref coWhere);
            getSql_getJoinRcId(ref coWhere, hFrom);

            bool bHasGroupFn = false;
            getSql_getGroupBy(ref bHasGroupFn, ref hGroupBy);

            // The join text is added after the plain from list rather than into coWhere.
            string sJoinSpec = _getSql_JoinCondSql(hFrom, coWhere);

            //组织语句
            string sSql = "select";
            sSql = sSql + " " + Set2String_(hSel, ",", true, " as ", false);
            if (hFrom.Count > 0)
            {
                // SQL Server writes table aliases with as; other systems use a bare space.
                sSql = sSql + " from " + Set2String_(hFrom, ",", true, DbType == DBMSTypes.SQLServer ? " as " : " ", false);
            }

            if (!string.IsNullOrEmpty(sJoinSpec))
            {
                // With no plain tables the join text opens the from clause itself; otherwise it
                // follows them after a comma.
                sSql = sSql + ((hFrom.Count == 0) ? " from " : ", ") + sJoinSpec;
            }

            if (coWhere.Count > 0)
            {
                sSql = sSql + " where " + Set2String_(coWhere, " and ");
            }
            if (hGroupBy.Count > 0)
            {
                sSql = sSql + " group by " + Set2String_(hGroupBy, ",");
            }
            if (coHaving.Count > 0)
            {
                sSql = sSql + " having " + Set2String_(coHaving, ",");
            }

            getParamSql = sSql;
        }
            
        /// <summary>
        /// For each parameter that has an input expression: verify it against the parameter's base
        /// type, compile it to SQL and a description, store the SQL in FinalSql, select it under
        /// the bracketed parameter name, and register the description as a select expression.
        /// Parameters without an input expression are left out, and two parameters with the same
        /// name make hSel.Add throw.
        /// </summary>
        private void _getSql_parseInputParam(ref Dictionary<string, string> hSel, ref Dictionary<string, string> hFrom)
        {
            string sTmp = "";
            string sSpec = "";
            string sDesc = "";
            string sCond = "";
            XmlElement oFld;

            ESRuleDataType _ESDataType = ESRuleDataType.esVarChar;

            string sTabErrFlags = "";

            foreach (ESRuleProcedure_Param oParam in ParamSet)
            {
                if (!string.IsNullOrEmpty(oParam.InputExpr))
                {
                    // The declared data type is reduced to a base type, so Verify can check the
                    // type of the expression's result.
                    _ESDataType = (ESRuleDataType)DBHelper.DataType2BaseType(oParam._ESDataType);
                    if (!m_oExp.Verify(_ESDataType, oParam.InputExpr, ref sTmp))
                    {
                        throw new ESUserInputException(m_oExp.ErrDescription);
                    }

                    // The text normalised by Verify, not the raw input, is what gets compiled.
                    if (!m_oExp.GetSpec(sTmp, DbType, ref sDesc, ref sSpec, ref sTabErrFlags))
                    {
                        throw new ESUserInputException(m_oExp.ErrDescription);
                    }

                    oParam.FinalSql = sSpec;

                    sCond = _getSpec_paramAlias(oParam);
                    hSel.Add(sCond, sSpec);

                    oFld = m_oXml.CreateElement("fld");
                    oFld.SetAttribute("finalSql", sSpec);
                    // The description is parsed in the shared m_oXml document, and its root is
                    // moved under the fld element.
                    m_oXml.LoadXml(sDesc);
                    oFld.AppendChild(m_oXml.DocumentElement);
                    AddExpr_(oFld, "select");

                    // HasGrpFunc latches: once any parameter expression uses a group function, it
                    // stays true.
                    if (!ParamSet.HasGrpFunc)
                        ParamSet.HasGrpFunc = checkHasGrpFunc_(oFld);
                }
            }
        }

        /// <summary>
        /// Produces the final statement, plus the temp table and execution statements for
        /// procedures. For RuleType eRuleProcedureExec the result is only the call itself.
        /// Otherwise a select over the object's result is built. For procedures it sits in a script
        /// that runs the procedure, captures its output in a temp table or table variable, queries
        /// it and drops it where needed.
        /// </summary>
        private void _getSql_FillManner(ref string finalSql, ref string createTmpTabSql, ref string execProcSql)
        {
            Dictionary<string, string> hSel = new Dictionary<string, string>();
            Dictionary<string, string> hFrom = new Dictionary<string, string>();
            List<string> coWhere = new List<string>();
            List<string> coHaving = new List<string>();
            List<string> hGroupBy = new List<string>();
            List<string> orderBy = new List<string>();

            // Fill items must be parsed first, because this sets each item's FinalSql, which
            // _getSql_getMatchSpec uses in its match conditions.
            _getSql_parseFillManner(ref hSel, ref orderBy, ref hFrom);
            // Adds the result source under SqlObjectInfo.ResTabName. Every hFrom[ResTabName]
            // lookup below depends on it and throws for an object type it does not handle.
            _getSql_getFrom(ref hFrom);

            // The inner match against destination rows is used only on SQL Server when unmatched
            // rows are not filled. The fill-if-not-matched case goes through
            // _getSql_fillNotMatched instead.
            if (FillManner.HasMatchOp && !FillManner.FillIfNotMatch && DbType == DBMSTypes.SQLServer)
            {
                _getSql_getMatchSpec(ref hSel, ref hFrom, ref coWhere, ref coHaving, ref hGroupBy);
            }

            string sProcCall = "";
            string sName = "";
            if (this.RuleType == Enum_RuleType.eRuleProcedureExec)
            {
                if (this.SqlObjectInfo.Type == Enum_SqlObjectType.P)
                {
                    bool bHasParam = (this.ParamSet.Count > 0);
                    // Call syntax per system: Oracle gets the escape form {call name (params)},
                    // MySQL gets call name (params), and the rest get exec name params. The
                    // doubled braces come out as single braces after string.Format.
                    if (DBMSType2 == DBMSTypes.Oracle)
                    {
                        sProcCall = string.Format("{{call {0} ({1})}}", this.SqlObjectInfo.Name, bHasParam ? cst_SysVar_Pro_Func_Params : "");
                    }
                    else if (DBMSType2 == DBMSTypes.MySql)
                    {
                        sProcCall = string.Format("call {0} ({1})", this.SqlObjectInfo.Name, bHasParam ? cst_SysVar_Pro_Func_Params : "");
                    }
                    else
                    {
                        sProcCall = string.Format("exec {0} {1}", this.SqlObjectInfo.Name, bHasParam ? cst_SysVar_Pro_Func_Params : "");
                    }
                }
                else
                {
                    //如果是函数，直接使用之前生成的Sql
                    sProcCall = hFrom[this.SqlObjectInfo.ResTabName];
                }
                // For a function, the call is the derived table text from _getSql_getFrom. In this
                // execution form the select list, conditions and fill wrapping are not used.
                sName = sProcCall;
            }
            else
            {
                bool bDbo = false;
                bool bImmedAnonymousBlock = false;
                sName = "";

                // On SQL Server, procedures run in one batch with the select appended (bDbo). On
                // other systems the select goes inside an anonymous block template
                // (bImmedAnonymousBlock).
                if (this.SqlObjectInfo.Type == Enum_SqlObjectType.P)
                {
                    bDbo = (DBMSType2 == DBMSTypes.SQLServer);
                    bImmedAnonymousBlock = (DBMSType2 != DBMSTypes.SQLServer);
                    string sRecordsetTabStruct = "";
                    // With fill items the procedure's RecordsetCols are captured; without them,
                    // only the output parameters are.
                    if (this.FillManner.Count > 0)	//有填充方式
                    {
                        if (DBMSType2 != DBMSTypes.SQLServer)
                        {
                            // Oracle in MySql mode creates a plain table; otherwise a temporary
                            // table is created that keeps its rows across commits. Both run
                            // through execute immediate inside begin ... end, with {0} as the
                            // table name and {1} as the column list.
                            if (DBMSType2 == DBMSTypes.Oracle && DBCompatibilityMode == CesEnum_DBCompatibilityMode.MySql)
                            {
                                createTmpTabSql = "begin";
                                createTmpTabSql = createTmpTabSql + " execute immediate '";
                                createTmpTabSql = createTmpTabSql + " create table {0} (";
                                createTmpTabSql = createTmpTabSql + " {1}";
                                createTmpTabSql = createTmpTabSql + " )';";
                                createTmpTabSql = createTmpTabSql + "end;";
                            }
                            else
                            {
                                createTmpTabSql = "begin";
                                createTmpTabSql = createTmpTabSql + " execute immediate '";
                                createTmpTabSql = createTmpTabSql + " create temporary table {0} (";
                                createTmpTabSql = createTmpTabSql + " {1}";
                                createTmpTabSql = createTmpTabSql + " ) on commit preserve rows;';";
                                createTmpTabSql = createTmpTabSql + "end;";
                            }

                            // Here every recordset column is typed nvarchar(4000). Example:
                            // RecordsetCols "id,name" gives the columns id nvarchar(4000) null and
                            // name nvarchar(4000) null.
                            string[] saCols = this.SqlObjectInfo.RecordsetCols.Split(',');
                            for (int i = 0; i < saCols.Length; i++)
                            {
                                Pubfunc.f_appItemToList(string.Format("{0} {1} null", saCols[i], "nvarchar(4000)"), ref sRecordsetTabStruct);
                            }
                            createTmpTabSql = string.Format(createTmpTabSql, hFrom[this.SqlObjectInfo.ResTabName], sRecordsetTabStruct);

                            // Starts from the SQL Server form and is overridden for Oracle and
                            // MySQL. It is then filled with the procedure name, and with the
                            // parameter placeholder when there are parameters.
                            execProcSql = "exec {0} {1};";
                            if (DBMSType2 == DBMSTypes.Oracle)
                            {
                                execProcSql = "{{call {0} ({1})}};";
                            }
                            else if (DBMSType2 == DBMSTypes.MySql)
                            {
                                execProcSql = "call {0} ({1});";
                            }
                            execProcSql = string.Format(execProcSql,
                                this.SqlObjectInfo.Name,
                                this.ParamSet.Count > 0 ? cst_SysVar_Pro_Func_Params : "");

                            // Template for the select and the drop. The <<selectSql>> and
                            // <<dropSql>> markers are substituted once the select is built. Oracle
                            // and MySQL use a plain statement sequence; other systems use a begin
                            // ... end block.
                            if (DBMSType2 == DBMSTypes.Oracle || DBMSType2 == DBMSTypes.MySql)
                            {
                                sProcCall = " <<selectSql>>;";
                                sProcCall += " <<dropSql>>;";
                            }
                            else
                            {
                                sProcCall = "begin";
                                sProcCall += " <<selectSql>>;";
                                sProcCall += " <<dropSql>>";
                                sProcCall += "end;";
                            }
                        }
                        else
                        {
                            // On SQL Server the temp table is created and filled inside
                            // execProcSql itself, so createTmpTabSql stays empty and no nocount
                            // wrapper is added.
                            bDbo = false;

                            execProcSql = "create TABLE {0} ({1});";
                            execProcSql = execProcSql + "INSERT INTO {0} exec {2} {3};";

                            string sType = "";
                            string[] saCols = this.SqlObjectInfo.RecordsetCols.Split(',');
                            for (int i = 0; i < saCols.Length; i++)
                            {
                                ESRuleQry_FillItem oFl = null;
                                foreach (ESRuleQry_FillItem oF in FillManner)
                                {
                                    if (oF.Expr == saCols[i])
                                    {
                                        oFl = oF;
                                        break;
                                    }
                                }
                                // A column keeps nvarchar(4000) unless a fill item whose Expr
                                // equals the column name targets a date-type destination field. In
                                // that case it gets the SQL Server type for the fill item's base
                                // type.
                                sType = "nvarchar(4000)";
                                if (oFl != null)
                                {
                                    if (RtTables.FindFld(oFl.RtfIdDest).BaseType == CESEnum_BaseType.esBaseTypeDate)
                                    {
                                        sType = DBHelper.InnerType(
                                            DBMSTypes.SQLServer,
                                            DBHelper.BaseType2DataType(oFl.BaseType, 0, 0),
                                            0,
                                            0,
                                            false);
                                    }
                                }
                                Pubfunc.f_appItemToList(saCols[i] + " " + sType + " null", ref sRecordsetTabStruct);
                            }

                            // Placeholders: {0} is the temp table, {1} the columns, {2} the
                            // procedure name, and {3} the parameter placeholder or empty.
                            execProcSql = string.Format(execProcSql,
                                cst_Tmp_ProcRecordsetTab, sRecordsetTabStruct, this.SqlObjectInfo.Name, this.ParamSet.Count > 0 ? cst_SysVar_Pro_Func_Params : "");
                        }
                    }
                    else	//无填充方式，需要先执行一句执行该过程的语句，再执行查询
                    {
                        string sTabVars = "";
                        string sParams = "";
                        string sOutputParams = "";
                        // Without fill items, each output parameter becomes a column of the temp
                        // table. The output values are inserted as one row, which the select then
                        // reads.
                        if (DBMSType2 != DBMSTypes.SQLServer)
                        {
                            createTmpTabSql = "begin";
                            createTmpTabSql = createTmpTabSql + " execute immediate '";
                            createTmpTabSql = createTmpTabSql + " create temporary table {0} (";
                            createTmpTabSql = createTmpTabSql + " {1}";
                            createTmpTabSql = createTmpTabSql + " ) on commit delete rows;';";
                            createTmpTabSql = createTmpTabSql + "end;";

                            // Block layout: variable declarations ({0}), parameter text ({1}), the
                            // call with the variables ({2}, {3}), the insert of the output
                            // variables ({4}, {5}), then the select and drop markers. When an
                            // output parameter is filled and there are no fill items,
                            // MakeProcParamVal produces assignment statements, not a value list.
                            sProcCall = "declare";
                            sProcCall = sProcCall + " {0}";
                            sProcCall = sProcCall + "begin";
                            sProcCall = sProcCall + " {1}";
                            sProcCall = sProcCall + (DBMSType2 == DBMSTypes.Oracle || DBMSType2 == DBMSTypes.MySql ? " call {2} ({3});" : " exec {2} {3};");
                            sProcCall = sProcCall + " insert into {4} select {5};";
                            sProcCall = sProcCall + " <<selectSql>>;";
                            if (DBMSType2 == DBMSTypes.Oracle || DBMSType2 == DBMSTypes.MySql)
                            {
                                sProcCall += " <<dropSql>>;";
                            }
                            else
                            {
                                sProcCall += " <<dropSql>>";
                            }
                            sProcCall += "end;";

                            // Every parameter is declared and passed. Only output parameters add a
                            // temp table column and a value to insert.
                            foreach (ESRuleProcedure_Param oParam in this.ParamSet)
                            {
                                if (oParam.IsOutput)
                                {
                                    Pubfunc.f_appItemToList(oParam.Name + " " + oParam.DataType + " null", ref sRecordsetTabStruct);
                                    Pubfunc.f_appItemToList(oParam.Name, ref sOutputParams);
                                }
                                sTabVars = sTabVars + oParam.Name + " " + oParam.DataType + ";";
                                Pubfunc.f_appItemToList(oParam.Name, ref sParams);
                            }

                            createTmpTabSql = string.Format(createTmpTabSql, hFrom[this.SqlObjectInfo.ResTabName], sRecordsetTabStruct);
                            sProcCall = string.Format(sProcCall,
                                sTabVars,
                                cst_SysVar_Pro_Func_Params,
                                this.SqlObjectInfo.Name,
                                sParams,
                                hFrom[this.SqlObjectInfo.ResTabName],
                                sOutputParams);
                        }
                        else
                        {
                            // SQL Server form: a table variable named cst_Tmp_ProcRecordsetTab
                            // holds the output values, and every parameter is declared
                            // nvarchar(4000) and passed by name. Example: @a and output @b give a
                            // column b, the arguments @a=@a and @b=@b output, and INSERT INTO ...
                            // select @b.
                            sProcCall = @"set nocount on;";
                            sProcCall += @"DECLARE {0} TABLE ({1});";
                            sProcCall += @"declare {2};";
                            // {3} takes cst_SysVar_Pro_Func_Params; in this no-fill case
                            // MakeProcParamVal can emit set statements for it.
                            sProcCall += @"{3}";
                            sProcCall += @"exec {4} {5};";
                            sProcCall += @"INSERT INTO {0} select {6};";

                            foreach (ESRuleProcedure_Param oParam in this.ParamSet)
                            {
                                if (oParam.IsOutput)
                                {
                                    Pubfunc.f_appItemToList(oParam.Name.TrimStart('@') + " nvarchar(4000) null", ref sRecordsetTabStruct);
                                    Pubfunc.f_appItemToList(oParam.Name, ref sOutputParams);
                                }
                                Pubfunc.f_appItemToList(oParam.Name + " nvarchar(4000)", ref sTabVars);
                                Pubfunc.f_appItemToList(oParam.Name + "=" + oParam.Name + (oParam.IsOutput ? " output" : ""), ref sParams);
                            }

                            sProcCall = string.Format(sProcCall,
                                cst_Tmp_ProcRecordsetTab,
                                sRecordsetTabStruct,
                                sTabVars,
                                cst_SysVar_Pro_Func_Params,
                                this.SqlObjectInfo.Name,
                                sParams,
                                sOutputParams);
                        }
                    }
                }
                
                //组织查询语句
                sName += "select";
                // The select is assembled from the same collections for every object type, and its
                // having conditions are joined with and.
                sName = sName + " " + Set2String_(hSel, ",", true, " as ", false);
                if (hFrom.Count > 0)
                {
                    sName = sName + " from " + Set2String_(hFrom, ",", true, DbType == DBMSTypes.SQLServer ? " as " : " ", false);
                }

                if (coWhere.Count > 0)
                {
                    sName = sName + " where " + Set2String_(coWhere, " and ");
                }
                if (hGroupBy.Count > 0)
                {
                    sName = sName + " group by " + Set2String_(hGroupBy, ",");
                }
                if (coHaving.Count > 0)
                {
                    sName = sName + " having " + Set2String_(coHaving, " and ");
                }
                // On SQL Server with FillIfNotMatch, this wraps the select in a left join against
                // the destination rows.
                _getSql_fillNotMatched(ref sName, ref orderBy);

                // Closes the set nocount on that the SQL Server no-fill script opened; bDbo is
                // false in every other case.
                if (bDbo)
                {
                    sName += ";set nocount off;";
                }

                // For procedures not on SQL Server, the select replaces <<selectSql>> and the temp
                // table drop replaces <<dropSql>>. The drop is wrapped in execute immediate except
                // on Oracle and MySQL, and the whole block becomes the final statement.
                if (bImmedAnonymousBlock)
                {
                    sProcCall = sProcCall.Replace("<<selectSql>>", sName);
                    if (DBMSType2 == DBMSTypes.Oracle || DBMSType2 == DBMSTypes.MySql)
                    {
                        sProcCall = sProcCall.Replace("<<dropSql>>", "drop table if exists " + hFrom[this.SqlObjectInfo.ResTabName]);    
                    }
                    else
                    {
                        sProcCall = sProcCall.Replace("<<dropSql>>", SqlHelper.AddExecuteImmediate("drop table if exists " + hFrom[this.SqlObjectInfo.ResTabName]));    
                    }
                    sName = sProcCall;
                }
                else
                {
                    // Otherwise any script text comes first and the select follows in the same
                    // batch. For functions and the SQL Server fill case, sProcCall is empty.
                    sName = sProcCall + sName;
                }
            }
            finalSql = sName;
        }
		
        /// <summary>
        /// For match fills that also fill unmatched rows on SQL Server, wraps the query as derived
        /// table a and left joins the destination temp table b on all matched fields. Each row
        /// takes b.rn, or 0 where no destination row matched. Order-by items get an a. prefix so
        /// they refer to the derived table.
        /// </summary>
        private void _getSql_fillNotMatched(ref string sql, ref List<string> orderBy)
        {
            if (!FillManner.HasMatchOp)
            {
                return;
            }

            if (!FillManner.FillIfNotMatch)
            {
                return;
            }

            if (DbType != DBMSTypes.SQLServer)
            {
                return;
            }

            // Example: matches on fields 3 and 7 give the join a.F3=b.F3 and a.F7=b.F7, with rn
            // passed through the function named by SqlHelper.IsNullFunc.
            string sIsNullFunction = SqlHelper.IsNullFunc(DBMSType2);
            string sJoinCond = "";
            foreach (ESRuleQry_FillItem oFillItem in FillManner)
            {
                if (oFillItem.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    if (sJoinCond != "")
                    {
                        sJoinCond += " and ";
                    }
                    sJoinCond += "a.F" + oFillItem.RtfIdDest.ToString() + "=" + "b.F" + oFillItem.RtfIdDest.ToString();
                }
            }

            sql = "select a.*," +
                sIsNullFunction + "(b.rn,0) as rn from (" +
                sql + ") a left outer join " + this.getTabAlias_(enum_fromTableType.tbTempTable, RttIdDest, "") +
                " b on " + sJoinCond;

            for (int i = 0; i < orderBy.Count; i++)
            {
                orderBy[i] = "a." + orderBy[i];
            }
        }

        /// <summary>
        /// Builds the select list of the fill: each fill item selects ResTabName.Expr under an
        /// F-plus-destination-id alias. Without fill items, each output parameter that has a
        /// destination field selects the column named after the parameter without its leading @.
        /// Items sharing a destination id make hSel.Add throw.
        /// </summary>
        private void _getSql_parseFillManner(ref Dictionary<string, string> hSel, ref List<string> orderBy, ref Dictionary<string, string> hFrom)
        {
            string sAlias = "";

            //解析填充方式
            if (FillManner.Count > 0)
            {
                for (int i = 0; i < FillManner.Count; i++)
                {
                    ESRuleQry_FillItem oFillItem = FillManner[i];

                    // FinalSql is kept on the item because _getSql_getMatchSpec later compares it
                    // with the destination field.
                    oFillItem.FinalSql = this.SqlObjectInfo.ResTabName + "." + oFillItem.Expr;
                    sAlias = _getSpec_fldAlias(oFillItem);
                    // Match items are left out of the select only for a cross destination filled
                    // over both headers, where _getSql_getMatchSpec selects rn and cn.
                    if (DestTabStyle != CESEnum_TabStyle.cross || FillManner.FillRngHeadMark() != 0 || oFillItem.Op != Enum_RuleFillOp.esFillOpMatchWith)
                    {
                        hSel.Add(sAlias, oFillItem.FinalSql);
                    }
                }
            }
            else
            {
                //无填充方式，返回变量中需进行填充的，依次加到语句中（查询）
                foreach (ESRuleProcedure_Param oParam in ParamSet)
                {
                    if (oParam.IsOutput && oParam.FillItem.RtfIdDest != 0)
                    {
                        oParam.FinalSql = this.SqlObjectInfo.ResTabName + "." + oParam.Name.TrimStart('@');
                        sAlias = _getSpec_fldAlias(oParam.FillItem);
                        hSel.Add(sAlias, oParam.FinalSql);
                    }
                }
            }

        }

        /// <summary>
        /// Alias of a fill column: F plus the destination field id, passed through
        /// SqlHelper.AddSquareBrackets for DBMSType2. Example: field 12 gives F12 before
        /// bracketing.
        /// </summary>
        private string _getSpec_fldAlias(ESRuleQry_FillItem fillItem)
        {
            return SqlHelper.AddSquareBrackets("F" + fillItem.RtfIdDest.ToString(), DBMSType2);
        }

        /// <summary>
        /// The parameter name goes through the same bracketing and serves as the select alias in
        /// the parameter query.
        /// </summary>
        private string _getSpec_paramAlias(ESRuleProcedure_Param param)
        {
            return SqlHelper.AddSquareBrackets(param.Name, DBMSType2);
        }

        /// <summary>
        /// Compiles the filter and join conditions together as one boolean expression, and splits
        /// the result into a where part and a having part; only non-empty parts are added. A
        /// verification failure raises a user input error; a compile failure raises a program
        /// error.
        /// </summary>
        private void _getSql_parseWhere(ref List<string> coWhere, ref List<string> coHaving, ref Dictionary<string, string> hFrom)
        {
			// Both conditions are compared with the empty string; when neither is set, no
			// expression is registered.
			if (FilterCond == "" && JoinCond == "")
				return;
            
			// FormDataIn is reset to 0 before the combined expression is verified.
			m_oExp.FormDataIn = 0;
            string sReplaced = _CombineFilterAndJoin(FilterCond, JoinCond);
			string sTmp = "";

            if (!m_oExp.Verify(ESRuleDataType.esBoolean, sReplaced, ref sTmp))
			{
				throw	new ESUserInputException(m_oExp.ErrDescription);
			}

            string sCoSpec = "";
            string sWhere = "";
            string sHaving = "";

			if (!m_oExp.GetSpec(sTmp, (int)DbType, ref sCoSpec, ref sWhere, ref sHaving, true))
			{
                throw new ESProgException("Error in getSql_parseWhere_");
			}

			if (sWhere != "")
			{
				coWhere.Add(sWhere);
			}
			if (sHaving != "")
			{
				coHaving.Add(sHaving);
			}

			// The compiled description is registered as a where expression.
			AddExpr_(sCoSpec, "where");
		}

        /// <summary>
        /// Adds the source the query reads from, keyed by SqlObjectInfo.ResTabName. Scalar
        /// functions (FN) become a one-row derived table, table functions (IF, TF) a select from
        /// the function, and procedures (P) the temp table name. Other types add nothing.
        /// Parameters appear as the cst_SysVar_Pro_Func_Params placeholder when there are any.
        /// </summary>
        private void _getSql_getFrom(ref Dictionary<string, string> hFrom)
        {
            bool bHasParam = (this.ParamSet.Count > 0);
            string sTab = "";

            // Example on SQL Server: function f with parameters gives (select dbo.f(<placeholder>)
            // as col); other systems leave out dbo.
            if (this.SqlObjectInfo.Type == Enum_SqlObjectType.FN)
            {
                if (DBMSType2 != DBMSTypes.SQLServer)
                {
                    sTab = "(select {0}({1}) as col)";
                }
                else
                {
                    sTab = "(select dbo.{0}({1}) as col)";
                }
                hFrom.Add(this.SqlObjectInfo.ResTabName, string.Format(
                    sTab,
                    this.SqlObjectInfo.Name,
                    bHasParam ? cst_SysVar_Pro_Func_Params : ""));
            }
            else if ((this.SqlObjectInfo.Type == Enum_SqlObjectType.IF) || (this.SqlObjectInfo.Type == Enum_SqlObjectType.TF))
            {
                // Systems other than SQL Server and Oracle wrap the call in table(...).
                if ((DBMSType2 != DBMSTypes.SQLServer) && (DBMSType2 != DBMSTypes.Oracle))
                {
                    sTab = "(select * from table({0}({1})))";
                }
                else
                {
                    sTab = "(select * from {0}({1}))";
                }
                hFrom.Add(this.SqlObjectInfo.ResTabName, string.Format(
                    sTab,
                    this.SqlObjectInfo.Name,
                    bHasParam ? cst_SysVar_Pro_Func_Params : ""));
            }
            else if (this.SqlObjectInfo.Type == Enum_SqlObjectType.P)
            {
                // SQL Server uses cst_Tmp_ProcRecordsetTab, the table that execProcSql creates or
                // that the script declares. Other systems use cst_Tmp_ProcRecordsetTab_NotMS, the
                // name that goes into createTmpTabSql.
                hFrom.Add(this.SqlObjectInfo.ResTabName,
                    DBMSType2 == DBMSTypes.SQLServer ? cst_Tmp_ProcRecordsetTab : cst_Tmp_ProcRecordsetTab_NotMS);
            }
        }

        /// <summary>
        /// Adds the inner match against the destination temp table. It selects rn (and cn for a
        /// cross destination filled over both headers), adds the table to from, and adds one
        /// equality per match item between the item's FinalSql and the destination field. Items
        /// with group functions go to having and group by, the rest to where, and duplicates are
        /// skipped.
        /// </summary>
        private void _getSql_getMatchSpec(ref Dictionary<string, string> hSel, ref Dictionary<string, string> hFrom, ref List<string> coWhere, ref List<string> coHaving, ref List<string> hGroupBy)
        {
            if ((!FillManner.HasMatchOp) || (FillManner.FillIfNotMatch))
            {
                return;
            }

            string sTable = this.getTabAlias_(enum_fromTableType.tbTempTable, RttIdDest, "");
            bool bCrossTrans = (DestTabStyle == CESEnum_TabStyle.cross) && (FillManner.FillRngHeadMark() == 0);

            //基本的列
            string sRn = sTable + ".rn";
            hSel.Add("rn", sRn);
            // coHaving is checked before this method adds its own having conditions below.
            if (FillManner.HasGrpFunc || coHaving.Count > 0)
            {
                hGroupBy.Add(sRn);
            }

            if (bCrossTrans)
            {
                string sCn = sTable + ".cn";
                hSel.Add("cn", sCn);
                if (FillManner.HasGrpFunc || coHaving.Count > 0)
                {
                    hGroupBy.Add(sCn);
                }
            }

            if (!hFrom.ContainsKey(sTable))
            {
                hFrom.Add(sTable, sTable);
            }

            //匹配条件
            string sLeft = "";
            string sSpec = "";
            foreach (ESRuleQry_FillItem oFillItem in FillManner)
            {
                if (oFillItem.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    sLeft = sTable + ".F" + oFillItem.RtfIdDest.ToString();
                    // With UseIsNull, _AddIsNull changes sLeft for the item's base type, and that
                    // changes the group by entry too.
                    if (UseIsNull)
                    {
                        _AddIsNull(oFillItem.BaseType, DBMSType2, ref sLeft);
                    }
                    sSpec = oFillItem.FinalSql + "=" + sLeft;
                    if (oFillItem.HasGrpFunc)
                    {
                        if (!coHaving.Contains(sSpec))
                        {
                            coHaving.Add(sSpec);
                        }
                        if (!hGroupBy.Contains(sLeft))
                        {
                            hGroupBy.Add(sLeft);
                        }
                    }
                    else
                    {
                        if (!coWhere.Contains(sSpec))
                        {
                            coWhere.Add(sSpec);
                        }
                    }
                }
            }
        }

    #endregion

    #region 为外界准备的数据

        /// <summary>
        /// Compiles StartCondText against Dts, with optional renames; empty text gives an empty
        /// spec. The text is copied to a local first, so the ref parameter cannot change the stored
        /// field.
        /// </summary>
        internal string GetStartCondSpec_(CESTypeConnState st, string replaceDtNames = "", string replaceFldNames = "")
		{
            if (string.IsNullOrEmpty(StartCondText))
            {
                return "";
            }
            string s = this.StartCondText;
            return this.GetConditonSpec_(st, this.RtId, ref s, Dts, replaceDtNames, replaceFldNames, true);
		}

        /// <summary>
        /// Works like GetStartCondSpec_, but for StopCondText.
        /// </summary>
        internal string GetStopCondSpec_(CESTypeConnState st, string replaceDtNames = "", string replaceFldNames = "")
		{
            if (string.IsNullOrEmpty(StopCondText))
            {
                return ("");
            }
            string s = this.StopCondText;
            return this.GetConditonSpec_(st, this.RtId, ref s, Dts, replaceDtNames, replaceFldNames, true);
		}

		/// <summary>
		/// Builds the readable rule description and stores it in RuleDesc as a desc element. The
		/// txt attribute holds the full text, and _makeDesc_newRGBNode adds coloured segments:
		/// tables red, join brown, filter and conditions green, destination and fills blue.
		/// RuleDesc reflects values only as of the call, which is why _ReplaceNameInContent calls
		/// this method.
		/// </summary>
		public void MakeDesc()
		{
			//涉及数据
			string sRlts = Dts;
            // sRlts always holds at least the two angle brackets, so the red segment below is
            // always added.
            sRlts = "<" + sRlts + ">";
			//连接条件
			string sJoinCond = "";
			if (!string.IsNullOrEmpty(JoinCond))
			{
				sJoinCond = "<" + GetErrMsg(35607) + _makeDesc_autoCut(getSql_ParseJoin_(JoinCond)) + ">";
			}
			//附加条件
			string sFltr = "";
			if (!string.IsNullOrEmpty(FilterCond))
			{
				sFltr = "<" + GetErrMsg(35608) + FilterCond + ">";
			}

			string sDesc = "";
			// The wording depends on whether any join or filter condition exists.
			sDesc = GetErrMsg(35609) + sRlts + GetErrMsg(35610);
			if ((sJoinCond == "") && (sFltr == ""))
			{
				sDesc += GetErrMsg(35612);
			}
			else
			{
				sDesc += GetErrMsg(35611);
			}
			string sSpace = cstSpace;
			string sEnter = System.Environment.NewLine;
			if (sJoinCond != "")
			{
				sDesc += sEnter + sSpace + sJoinCond;
			}
			if (sFltr != "")
			{
				sDesc += sEnter + sSpace + sFltr;
			}
            // Parameter assignments are described by ParamSet.Desc; without parameters, only the
            // object name is shown.
            if (ParamSet.Count > 0)
            {
                sDesc += sEnter + ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R87014", "按以下方式对存储过程/函数 @ 的参数赋值并执行："), this.SqlObjectInfo.Name);
                sDesc += sEnter + ParamSet.Desc;
            }
            else
            {
                sDesc += sEnter + ResourceExternal.LoadResString("R87015", "执行存储过程/函数：") + this.SqlObjectInfo.Name;
            }
			//填充信息
			string sDestTab = "";
			string sFills = "";
			// Fill details appear only when there are fill items and a destination name.
			if (FillManner.Count > 0 && !string.IsNullOrEmpty(DtNameDest))
			{
				sDestTab = "<" + DtNameDest + "> ";
				sFills = FillManner.Desc;
				sDesc += sEnter + GetErrMsg(35613) + sDestTab + ":";
				sDesc += sEnter + sFills;
			}

			//准入条件
			string sRestrict = _makeDesc_ExecCond(ExecCond, ref sDesc);
			//开始条件
			string sStartCond = "";
			if (!string.IsNullOrEmpty(StartCondText))
			{
				sStartCond = StartCondText;
				sDesc = sDesc + sEnter + GetErrMsg(35636) + sEnter + sSpace + sStartCond;
			}
			//结束条件
			string sStopCond = "";
			if (!string.IsNullOrEmpty(StopCondText))
			{
				sStopCond = StopCondText;
				sDesc = sDesc + sEnter + GetErrMsg(35634) + sEnter + sSpace + sStopCond;
			}

            XmlElement oNDesc = m_oXml.CreateElement("desc");
            oNDesc.SetAttribute("txt", sDesc);

            if (sRlts != "")
            {
                _makeDesc_newRGBNode(ref oNDesc, sRlts, 255, 0, 0);
            }
            if (sJoinCond != "")
            {
                _makeDesc_newRGBNode(ref oNDesc, sJoinCond, 192, 86, 0);
            }
            if (sFltr != "")
            {
                _makeDesc_newRGBNode(ref oNDesc, sFltr, 0, 128, 0);
            }
            if (sDestTab != "")
            {
                _makeDesc_newRGBNode(ref oNDesc, sDestTab, 0, 0, 255);
            }
            if (!string.IsNullOrEmpty(sFills))
            {
                _makeDesc_newRGBNode(ref oNDesc, sFills, 0, 0, 255);
            }
			if (sStartCond != "")
			{
                _makeDesc_newRGBNode(ref oNDesc, sStartCond, 0, 128, 0);
			}
            if (sStopCond != "")
            {
                _makeDesc_newRGBNode(ref oNDesc, sStopCond, 0, 128, 0);
            }
			if (!string.IsNullOrEmpty(sRestrict))
			{
                _makeDesc_newRGBNode(ref oNDesc, sRestrict, 0, 128, 0);
			}

            RuleDesc = oNDesc.OuterXml;
		}

		/// <summary>
		/// Reports the destination fields the fill touches, as lists of F-plus-id names. Match
		/// fields are listed separately; other fields go to fillFlds, with lock, formula and
		/// picture subsets and flags for picture and link fields. Without fill items, parameter
		/// fill targets go to fillFlds.
		/// </summary>
		public void GetInfo(ref string fillFlds, ref Enum_RuleFillOp fillOp, ref string setFormulaFlds, ref string lockFlds,
			ref bool showPic, ref bool showLink, ref string picFlds, ref string matchFlds)
		{
			fillFlds = "";
			lockFlds = "";
			setFormulaFlds = "";
			// showPic and showLink are only ever set to true here, so callers must initialise
			// them.
			fillOp = FillOp;
			picFlds = "";
			matchFlds = "";

			ESRuleQry_FillItem oItem = null;

            string sFldId = "";
			if (FillManner.Count > 0)
            {
				for (int i = 0; i < FillManner.Count; i++)
				{
					oItem = FillManner[i];
                    sFldId = "F" + oItem.RtfIdDest.ToString();
					if (oItem.Op == Enum_RuleFillOp.esFillOpMatchWith)
					{
						Pubfunc.f_appItemToList(sFldId, ref matchFlds);
					}
					else
					{
                        Pubfunc.f_appItemToList(sFldId, ref fillFlds);
						if (oItem.Locked)
						{
                            Pubfunc.f_appItemToList(sFldId, ref lockFlds);
						}
						if (oItem.Op == Enum_RuleFillOp.esFillOpSetFormula)
						{
                            Pubfunc.f_appItemToList(sFldId, ref setFormulaFlds);
						}
						switch (oItem.BaseType)
						{
							case CESEnum_BaseType.esBaseTypePic:
								showPic = true;
                                Pubfunc.f_appItemToList(sFldId, ref picFlds);
								break;
							case CESEnum_BaseType.esBaseTypeLink:
								showLink = true;
								break;
							default:
								break;
						}
					}
				}
			}
			else
			{
				// Parameters without a destination field (RtfIdDest 0) are skipped.
				for (int i = 0; i < ParamSet.Count; i++)
				{
					oItem = ParamSet[i].FillItem;
					if (oItem.RtfIdDest != 0)
					{
						sFldId = "F" + oItem.RtfIdDest.ToString();
                        Pubfunc.f_appItemToList(sFldId, ref fillFlds);
					}
				}
			}
		}

		/// <summary>
		/// Writes the rule settings as attributes of a Rule element: booleans as 1 or 0, enums as
		/// their integer values. Fill items and parameters are added as child elements only when
		/// present.
		/// </summary>
		internal XmlElement ToXml_(XmlDocument xml)
		{
			XmlElement oR = xml.CreateElement("Rule");
			oR.SetAttribute("RuleName", this.RuleName);
            oR.SetAttribute("RuleType", ((int)this.RuleType).ToString());
			oR.SetAttribute("FilterCond", this.FilterCond);
			oR.SetAttribute("Op", this.Op);
			oR.SetAttribute("AppOrder", this.AppOrder.ToString());

			oR.SetAttribute("JoinCond", this.JoinCond);
			oR.SetAttribute("DTs", this.Dts);

			oR.SetAttribute("AppHide", this.AppHide ? "1" : "0");
			oR.SetAttribute("AppMenu", this.AppMenu ? "1" : "0");
			oR.SetAttribute("AppVBA", this.AppVBA ? "1" : "0");
			oR.SetAttribute("UseIsNull", this.UseIsNull ? "1" : "0");
			oR.SetAttribute("DistinctFromSelf", this.DistinctFromSelf ? "1" : "0");

			oR.SetAttribute("hInterval", this.HInterval.ToString());
			oR.SetAttribute("IntervalUnit", ((int)this.IntervalUnit).ToString());
			oR.SetAttribute("StartCondText", this.StartCondText);
			oR.SetAttribute("StopCondText", this.StopCondText);
			oR.SetAttribute("StopCondJudgeAt", ((int)this.StopCondJudgeAt).ToString());

			oR.SetAttribute("RuleRemark", this.RuleRemark);
			oR.SetAttribute("ProcedureName", this.SqlObjectInfo.Name);
            oR.SetAttribute("SqlObjectType", ((int)this.SqlObjectInfo.Type).ToString());
			oR.SetAttribute("RecordsetCols", this.SqlObjectInfo.RecordsetCols);
			oR.SetAttribute("DtNameDest", this.DtNameDest);
			oR.SetAttribute("ExecCond", this.ExecCond);

			if (FillManner.Count > 0)
			{
				oR.AppendChild(FillManner.ToXml_(xml));				//生成<FillMethod>
			}
			if (ParamSet.Count > 0)
			{
				oR.AppendChild(ParamSet.ToXml_(xml));				//生成<PrimaryTable>
			}
			
			return oR;
		}

		/// <summary>
		/// Builds the parameter value text for the current recordset row. Each value is read from
		/// the column named after the parameter and formatted as a SQL literal for DBMSType2.
		/// Returns an empty string at end of recordset or when there are no parameters.
		/// </summary>
		internal string MakeProcParamVal(IESRecordset rs)
		{
			if (rs.eof)
			{
				return "";
			}
            if (ParamSet.Count == 0)
            {
                return "";
            }
			// Assignment form applies when there are no fill items and ParamSet.HasOutputFill() is
			// true. Procedures then get one assignment statement per parameter instead of a value
			// list.
			bool bParamsUsedAsAssignment = (FillManner.Count == 0 && ParamSet.HasOutputFill());

			string sT = "";
            int i1 = 0;
            object v = null;
			foreach (ESRuleProcedure_Param oParam in ParamSet)
			{
				// A negative index means the row has no column for this parameter.
				i1 = rs.TryGetFieldIndex(oParam.Name);
                if (i1 < 0)
                {
                    // For missing values, procedures pass default on SQL Server and raise an error
                    // elsewhere; functions take the parameter's default value from ParamSet.
                    if (this.SqlObjectInfo.Type == Enum_SqlObjectType.P)
                    {
                        if (DBMSType2 != DBMSTypes.SQLServer)
                        {
                            ThrowError(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("87018", "未对参数 @ 指定填充方式"), oParam.Name));
                        }
                        else
                        {
                            v = "default";
                        }
                    }
                    else
                    {
                        v = ParamSet.GetParamDftVal(oParam.Name);
                    }
                }
                else if (rs.get_fieldType(i1) == ESDataTypes.esCharText || rs.get_fieldType(i1) == ESDataTypes.esNchar)
                {
                    // Text values have their single quotes doubled and are then quoted, with the N
                    // prefix on SQL Server. Example: it's becomes N'it''s'.
                    v = Convert.ToString(rs.get_fieldsText(i1)).Replace("'", "''");
                    if (DBMSType2 == DBMSTypes.SQLServer)
                    {
                        v = "N'" + v + "'";
                    }
                    else
                    {
                        v = "'" + v + "'";
                    }
                }
                else if (rs.get_fieldType(i1) == ESDataTypes.esDateTime)
                {
                    // A null date and DateTime's default value both become an empty quoted string.
                    // Other dates go through ToString, so their format follows the current
                    // culture.
                    v = rs.get_fieldsDate(i1);
                    if (v == null)
                    {
                        v = new DateTime();
                    }
                    if ((DateTime)v == new DateTime())
                    {
                        v = "";
                    }
                    else
                    {
                        v = v.ToString();
                    }
                    if (DBMSType2 == DBMSTypes.SQLServer)
                    {
                        v = "N'" + v + "'";
                    }
                    else
                    {
                        v = "'" + v + "'";
                    }
                }
                else if (rs.get_fieldType(i1) == ESDataTypes.esInt)
                {
                    // Integers and doubles are passed without quotes.
                    v = rs.get_fieldsInt(i1);
                }
                else if (rs.get_fieldType(i1) == ESDataTypes.esDouble)
                {
                    v = rs.get_fieldsDouble(i1);
                }
                else
                {
                    // Other column types give default for procedures and an empty value for
                    // functions.
                    v = this.SqlObjectInfo.Type == Enum_SqlObjectType.P ? "default" : "";
                }

				// Example in assignment form: parameter @n with value 5 gives set @n=5; on SQL
				// Server, and n=5; for a parameter n on Oracle or MySQL.
				if (this.SqlObjectInfo.Type == Enum_SqlObjectType.P & bParamsUsedAsAssignment)
				{
					v = string.Format((DBMSType2 == DBMSTypes.Oracle || DBMSType2 == DBMSTypes.MySql) ? "{0}={1};" : "set {0}={1};", oParam.Name, v);
				}

                // Values are joined with commas, or with no separator in assignment form, where
                // each item already ends in a semicolon. Example: it's and 5 on SQL Server give
                // N'it''s',5.
                Pubfunc.f_appItemToList(v.ToString(), ref sT, this.SqlObjectInfo.Type == Enum_SqlObjectType.P & bParamsUsedAsAssignment ? "" : ",", true);
			}

			return sT;
		}

	#endregion
	}
}
