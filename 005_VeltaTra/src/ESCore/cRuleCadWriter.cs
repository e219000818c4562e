/*
 * Builds the description and the select statement for a rule whose fill items each map a source
 * expression onto a field of a target CAX table. cRuleCadWriter_Fill holds one mapping, and
 * cRuleCadWriter_FillManner keeps those mappings keyed by FldId and renders their text. GetSpec_
 * runs _PreCompile, which initialises the rule and may rename tables and fields. It then runs
 * _getSql, which gathers select, from, where, group-by and having pieces and joins them into one
 * SQL string. _getSql_parseSelect must run before _getSql_getMatchSpec, because it stores each
 * item's FinalSql and HasGrpFunc for the match step to read. All steps share the m_oXml document
 * and the m_oExp expression engine, so each LoadXml replaces what the previous step left there.
 */
using System;
using System.Collections.Generic;
using ClESRule;
using System.Data;
using CLDBCommon;
using System.Xml;

//================================
// 2022-05-01 
//================================
namespace ESCore
{
    /// <summary>
    /// One mapping from a source expression to a target field; FinalSql and HasGrpFunc are not set
    /// by the caller but written by _getSql_parseSelect.
    /// </summary>
    public class cRuleCadWriter_Fill 
    {
        public string RuleId = "";
        public Enum_RuleFillOp Op;
        public string FldName = "";
        public string FldId = "";
        public string Expr = "";
        public int FldType;
        public string FinalSql = "";
        public bool HasGrpFunc;
    }

    public class cRuleCadWriter_FillManner : BOList<cRuleCadWriter_Fill> 
    {
        private string m_sFillMannerDesc = "";

        public string Desc
        {
            get
            {
                return m_sFillMannerDesc;
            }
        }

        /// <summary>
        /// Reads the HasGrpFunc flags, so it stays false until _getSql_parseSelect has set them on
        /// the items.
        /// </summary>
        internal bool hasGrpFunc
        {
            get
            {
                bool blnRet = false;
                foreach (cRuleCadWriter_Fill item in this)
                {
                    if (item.HasGrpFunc == true)
                    {
                        blnRet = true;
                        break;
                    }
                }

                return blnRet;
            }
        }

        /// <summary>
        /// True as soon as one item uses the match operator; _getSql and _getSql_getMatchSpec use
        /// it to decide whether match conditions are added.
        /// </summary>
        public bool HasMatchOp 
        {
            get 
            {
                bool blnRet = false;
                foreach (cRuleCadWriter_Fill item in this)
                {
                    if (item.Op == Enum_RuleFillOp.esFillOpMatchWith)
                    {
                        blnRet = true;
                        break;
                    }
                }

                return blnRet;
            }
        }

        /// <summary>
        /// 2023-0724, add the .FldId as the Key to avoid repearting field_in_db. 
        /// </summary>
        /// <param name="item"></param>
        public new void Add(cRuleCadWriter_Fill item)
		{
			// Keying by FldId is what lets _getSql_parseSelect ask ContainsKey with a column name
			// to skip target columns that are already filled.
			Add(item.FldId, item, 0);
		}

        /// <summary>
        /// Builds one line per item: the expression, an arrow marker with a message caption, then
        /// the target field name. For example, a plain fill item with Expr "A.x" and FldName "y"
        /// gives "A.x  ---&gt;(caption)  y", while a match item uses the "====" marker instead.
        /// </summary>
        public void MakeDesc()
        {
            // Cleared first, so an empty list leaves Desc as an empty string rather than an old
            // text.
            this.m_sFillMannerDesc = "";
            if (this.Count == 0)
            {
                return;
            }
            string txt = "";
            string strExpCaption = "";

            foreach (cRuleCadWriter_Fill item in this)
            {
                strExpCaption = item.Expr;
                if (item.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    strExpCaption += "  ====(" + GetErrMsg(35603) + ")  ";
                }
                else
                {
                    strExpCaption += "  --->(" + GetErrMsg(35600) + ")  ";
                }
                strExpCaption += item.FldName;

                // Each rendered line is passed with Environment.NewLine as the separator, so Desc
                // holds one mapping per line.
                Pubfunc.f_appItemToList(strExpCaption, ref txt, Environment.NewLine);
            }

            this.m_sFillMannerDesc = txt;
        }

        /// <summary>
        /// 2023-0801, 
        /// </summary>
        /// <param name="replaceDtNames"></param>
        /// <param name="replaceFldNames"></param>
        internal void ReplaceName_(string replaceDtNames = "", string replaceFldNames = "")
        {
            // With no names to replace, both the expressions and Desc stay as they are.
            if (string.IsNullOrEmpty(replaceDtNames) && string.IsNullOrEmpty(replaceFldNames))
            {
                return;
            }

            //1.
            //==== replace names
            string newExpr = "";
            // Rewrites each Expr in place; the MakeDesc call after the loop makes Desc show the
            // new names.
            for (int i = 0; i < this.Count; i++)
            {
                cRuleCadWriter_Fill item = this.Item(i);
                newExpr = RulePubFunc.ReplaceNameInExpr( item.Expr, replaceDtNames, replaceFldNames);
                item.Expr = newExpr;
            }

            //2.
            this.MakeDesc();

        }
    }

    public class cRuleCadWriter : cRuleBase
    {

        #region Properties

        /// <summary>
        /// Keyed by FldId; the SQL steps read it and also write FinalSql and HasGrpFunc back onto
        /// its items.
        /// </summary>
        public cRuleCadWriter_FillManner FillManner = new cRuleCadWriter_FillManner();
        public bool IsDistinct;
        /// <summary>
        /// Above zero it limits the rows: "top N" after select, or "limit N" at the end on
        /// Postgres.
        /// </summary>
        public int TopN;
        /// <summary>
        /// A value of zero makes GetSpec_ skip loading the CAX dictionary into the expression
        /// engine.
        /// </summary>
        public CESEnum_CaxDocType CaxDocType;
        /// <summary>
        /// UpdateData and DeleteData add the target table's other columns and the match conditions;
        /// the numeric value is also emitted as the CAXS_Flag column.
        /// </summary>
        public CESEnum_CaxOpType CaxOpType;
        public int ClassId;
        #endregion

        #region structors
        public cRuleCadWriter()
        {
            RuleType = Enum_RuleType.eRuleCaxWriter;
            UseIsNull = true;
        }
        #endregion

        #region public functions  

        /// <summary>
        /// Source table list; it is passed to Init and renamed by _ReplaceNameInContent.
        /// </summary>
        public string sDts = "";
        /// <summary>
        /// XML whose root children carry "left" and "right" attributes; it is joined to FilterCond
        /// when the where clause is built.
        /// </summary>
        public string JoinCond = "";
        public string InputVars = "";

        public string TargetDtName = "";
        public string TargetDt = "";
        public string CaxDts = "";
        public string CaxDtNames = "";

        /// <summary>
        /// Composes the text description in segments: tables, join, filter, and target with fill
        /// lines. It then wraps the text in a "desc" element whose child nodes mark each segment
        /// with an RGB colour. RuleDesc receives that element as an XML string, not as plain text.
        /// </summary>
        public void MakeDesc()
        {
            //1.
            //====
            string strDts = sDts;
            // The CAX table names are appended to sDts, so the tables segment lists both sources
            // inside one pair of angle brackets.
            Pubfunc.f_appItemToList(CaxDtNames, ref strDts, ",");
            strDts = "<" + strDts + ">";

            //2.
            //=====
            string strJoin = "";
            if (!string.IsNullOrEmpty(this.JoinCond))
            {
                strJoin = "<" + GetErrMsg(35607) + _makeDesc_autoCut(getSql_ParseJoin_(this.JoinCond)) + ">";
            }

            //3.
            //====
            string strWhere = "";
            if (!string.IsNullOrEmpty(this.FilterCond))
            {
                strWhere = "<" + GetErrMsg(35608) + this.FilterCond + ">";
            }

            //4.
            //=====
            string desc = "";
            desc = GetErrMsg(35609) + strDts + GetErrMsg(35610);

            // The message joined to the description depends on whether any join or filter
            // condition exists.
            if (string.IsNullOrEmpty(strJoin) && string.IsNullOrEmpty(strWhere))
            {
                desc += GetErrMsg(35612);
            }
            else
            {
                desc += GetErrMsg(35611);
            }

            string lt = cstSpace;
            string enter = Environment.NewLine;

            if (!string.IsNullOrEmpty(strJoin))
            {
                desc = desc + enter + lt + strJoin;
            }

            if (!string.IsNullOrEmpty(strWhere))
            {
                desc = desc + enter + lt + strWhere;
            }



            //6.
            //========================
            string strTargetDt = "";
            string strFillManner = "";
            strTargetDt = "<" + this.TargetDtName +"> ";
            strFillManner = this.FillManner.Desc;
            desc = desc + enter + GetErrMsg(35613) + strTargetDt + ":";
            desc = desc + enter + strFillManner;

            //=== 
            //=== 2024-02-04 ==> use xml to support different colour for each pieces.  
            //=== 
            System.Xml.XmlElement oDesc = m_oXml.CreateElement("desc");
            oDesc.SetAttribute("txt", desc);
            // Each non-empty segment text is passed with its own RGB triple; the same text is also
            // part of the "txt" attribute.
            if (!string.IsNullOrEmpty(strDts)) { _makeDesc_newRGBNode(ref oDesc, strDts, 255, 0, 0); };
            if (!string.IsNullOrEmpty(strJoin)) { _makeDesc_newRGBNode(ref oDesc, strJoin, 192, 192, 0); }
            if (!string.IsNullOrEmpty(strWhere)) { _makeDesc_newRGBNode(ref oDesc, strWhere, 0, 128, 0); }
            if (!string.IsNullOrEmpty(strTargetDt)) { _makeDesc_newRGBNode(ref oDesc, strTargetDt, 0, 0, 255); }
            if (!string.IsNullOrEmpty(strFillManner)) { _makeDesc_newRGBNode(ref oDesc, strFillManner, 0, 0, 255); }

            this.RuleDesc = oDesc.OuterXml;
        }

        #endregion

        #region private --- functions
        /// <summary>
        /// Runs precompile, the optional CAX dictionary setup, SQL generation, and the spec build,
        /// in that order. Any exception is passed to SetErr and the method returns an empty string.
        /// Input errors thrown by the select and where steps, and a repeated select alias, all end
        /// up here.
        /// </summary>
        internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            try
            {
                this._PreCompile(st, replaceDtName, replaceFldNames);

                if ((int)this.CaxDocType != 0)
                {

                    m_oExp.SetCAXDD((int)this.CaxDocType, CaxFunc.GetCaxDD((int)this.CaxDocType));
                }

                string strSql = "";
                this._getSql(ref strSql);

                // The four Rela lists are cleared after SQL generation and before getSpec_ builds
                // the spec.
                Rela.RelaRtts = "";
                Rela.RelaRtfs = "";
                Rela.RelaDataTables = "";
                Rela.RelaDataFields = "";
                // Passes the document type as an int, so a zero type reaches getSpec_ as 0.
                return this.getSpec_(strSql, false, (int)this.CaxDocType).OuterXml;
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in cRuleCaxWriter.GetSpec_: " + ex.Message, CESEnum_ErrType.Customed, "");
                return "";
            }
        }
        #endregion

        #region private 

        /// <summary>
        /// Init runs first so the expression engine is ready before any renaming touches the
        /// expressions.
        /// </summary>
        protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            this.Init(st, sDts, "", replaceDtName, replaceFldNames);
            if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
            {
                this._ReplaceNameInContent(replaceDtName, replaceFldNames);
            }
        }

        /// <summary>
        /// 2023-0801, 
        /// </summary>
        /// <param name="replaceDtName"></param>
        /// <param name="replaceFldNames"></param>
        protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
            {
                return;
            }

            //1.
            //=== super
            base._ReplaceNameInContent(replaceDtName, replaceFldNames);

            this.FillManner.ReplaceName_(replaceDtName, replaceFldNames);

            //2.
            if (!string.IsNullOrEmpty(this.JoinCond))
            {
                // Loading JoinCond replaces whatever m_oXml held; only attributes that actually
                // change are written back, and the rebuilt XML replaces JoinCond.
                m_oXml.LoadXml(this.JoinCond);
                XmlElement objRoot = (XmlElement)m_oXml.DocumentElement;
                string strName = "";
                string strNewName = "";
                foreach (XmlElement objItem in objRoot.ChildNodes)
                {
                    strName = objItem.GetAttribute("left");
                    strNewName = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, strName);
                    if (strNewName != strName)
                    {
                        objItem.SetAttribute("left", strNewName);
                    }

                    strName = objItem.GetAttribute("right");
                    strNewName = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, strName);
                    if (strNewName != strName)
                    {
                        objItem.SetAttribute("right", strNewName);
                    }
                }
                this.JoinCond = objRoot.OuterXml;
            }

            // Renames the table names inside sDts in place through the ref argument.
            ChangDtNameWithNewOne_(ref sDts, replaceDtName, false);

            //=====
            this.MakeDesc();
        }

        /// <summary>
        /// The order matters. Select parsing stores FinalSql and HasGrpFunc, which group-by
        /// detection and the match step read later. The from and where lists must exist before the
        /// system-variable and record-id steps add to them. For example, IsDistinct with TopN 5
        /// gives "select distinct top 5 ..." on other DBMSs, and "select distinct ... limit 5" on
        /// Postgres.
        /// </summary>
        private void _getSql(ref string finalSql)
        {
            Dictionary<string, string> hSelect = new Dictionary<string, string>();
            Dictionary<string, string> hFrom = new Dictionary<string, string>();
            List<string> coWhere = new List<string>();
            List<string> coHaving = new List<string>();
            List<string> hGroupBy = new List<string>();
            List<string> oOrders = new List<string>();

            _getRelaDts();
            _getSql_parseSelect(ref hSelect);
            _getSql_parseWhere(ref coWhere, ref coHaving);
            getSql_getFrom(ref hFrom);
            getSql_procSysVar_case(ref hFrom, ref coWhere);
            getSql_getJoinRcId(ref coWhere, hFrom);

            bool hasGrpFunc = false;
            this.getSql_getGroupBy(ref hasGrpFunc, ref hGroupBy);
            // Match conditions are added only for update or delete operations, and only when a
            // match item exists.
            if (FillManner.HasMatchOp == true)
            {
                if ((CaxOpType == CESEnum_CaxOpType.UpdateData || CaxOpType == CESEnum_CaxOpType.DeleteData))
                {
                    _getSql_getMatchSpec(ref hSelect, ref hFrom, ref coWhere, ref coHaving, ref hGroupBy);
                }
            }

            string strSql = "select";
            if (IsDistinct)
            {
                strSql += " distinct";
            }
            if (TopN > 0 && DBMSType2 != DBMSTypes.dbtPostgres)
            {
                strSql = strSql + " top " + TopN.ToString();
            }
            strSql = strSql + " " + Set2String_(hSelect, linkKeyAndValueWith: " as ") + "";

            if (hFrom.Count > 0)
            {
                // Table aliases are joined with " as " on MS SQL and with a single space on other
                // DBMSs.
                strSql = strSql + " from " + Set2String_(hFrom, linkKeyAndValueWith: (DbType == CLDBCommon.DBMSTypes.esMsSQL) ? " as " : " ");
            }
            if (coWhere.Count > 0)
            {
                strSql = strSql + " where " + Set2String_(coWhere, " and ");
            }
            if (hGroupBy.Count > 0)
            {
                strSql = strSql + " group by " + Set2String_(hGroupBy);
            }
            if (coHaving.Count > 0)
            {
                strSql = strSql + " having " + Set2String_(coHaving, " and ");
            }
            if (oOrders.Count > 0)
            {
                strSql = strSql + " order by " + Set2String_(oOrders);
            }
            if (TopN > 0 && DBMSType2 == DBMSTypes.dbtPostgres)
            {
                strSql = strSql + " limit " + TopN.ToString();
            }

            finalSql = strSql;
        } //end._getSql
        #endregion

        #region private -- sql related 
        /// <summary>
        /// Adds one select column per fill item. For update and delete it also adds each
        /// target-table column that no item fills, built from the GetErrMsg(6340) prefix, the
        /// target table name and the field name. It ends with the constant CAXS_Flag column.
        /// Because hSel is a Dictionary, a repeated alias makes Add throw.
        /// </summary>
        private void _getSql_parseSelect(ref Dictionary<string, string> hSel)
        {
            string strFldExcp = "";
            string strTargetExpr = "";
            bool hasGrpFunc = false;

            foreach (cRuleCadWriter_Fill item in this.FillManner)
            {
                _getSql_ParseSelectFld(ref hSel, item.Expr, item.FldId, (CESEnum_BaseType)item.FldType, ref strTargetExpr, ref strFldExcp, ref hasGrpFunc);
                // These values are kept on the item so _getSql_getMatchSpec can compare the source
                // expression with the matched field.
                item.FinalSql = strTargetExpr;
                item.HasGrpFunc = hasGrpFunc;
            }

            ////2024-0131 2024-0208: update data, CAX.RecordItems.
            if (this.CaxOpType == CESEnum_CaxOpType.UpdateData || this.CaxOpType == CESEnum_CaxOpType.DeleteData)
            {
                // Only the first table returned is used to list target columns.
                ESDBTables oDts = CaxFunc.GetCaxTables((int)this.CaxDocType, this.TargetDt);
                if (oDts.Count > 0)
                {
                    ESDBTable oDt = oDts.Item(0);
                    string alias = "";
                    foreach (ESDBField oFd in oDt.Fields)
                    {
                        // The real name without brackets is compared against the FldId keys of
                        // FillManner.
                        alias = SqlHelper.RemoveBrackets(oFd.RealName, DBMSType2);
                        if (this.FillManner.ContainsKey(alias) == false)
                        { 
                            this._getSql_ParseSelectFld(ref hSel, string.Format("{0}.{1}.{2}", this.GetErrMsg(6340),this.TargetDtName, oFd.Name), alias, oFd.BaseType, ref strTargetExpr, ref strFldExcp, ref hasGrpFunc);
                        }
		            }
                }
            }

            //2024-0210 Caxs_Flag
            hSel.Add("CAXS_Flag",((int)this.CaxOpType).ToString());
        }

        /// <summary>
        /// Verifies the expression against the field's type, then asks the engine for its SQL form;
        /// either failure throws ESUserInputException with the engine's error text. The spec XML is
        /// wrapped in a "fld" element that carries the final SQL, registered as a "select"
        /// expression, and added to hSel under the bracketed alias of fldId. Aggregation is
        /// detected from that wrapped element.
        /// </summary>
        private void _getSql_ParseSelectFld(ref Dictionary<string, string> hSel, string expr, string fldId, CESEnum_BaseType fldType, ref string targetExpr, ref string finalXml, ref bool hasGrpFunc)
        {
            string strRet1 = "";
            string strRet2 = "";
            string strExpn = "";
            string strFldTmp = "";
            string strOp = "";

            if (!this.m_oExp.Verify((ESRuleDataType)fldType, expr, ref strRet1))
            {
                throw new ESUserInputException(this.m_oExp.ErrDescription);
            }

            if (!this.m_oExp.GetSpec(strRet1, DbType, ref strRet2, ref strExpn, ref strOp))
            {
                throw new ESUserInputException(this.m_oExp.ErrDescription);
            }

            XmlElement objTemp = m_oXml.CreateElement("fld");
            objTemp.SetAttribute("finalSql", strExpn);
            m_oXml.LoadXml(strRet2);
            objTemp.AppendChild((System.Xml.XmlNode)m_oXml.DocumentElement);
            this.AddExpr_(objTemp, "select");

            strFldTmp = _getSpec_Alias(fldId);

            hSel.Add(strFldTmp, strExpn);

            targetExpr = strExpn;
            finalXml = strRet2;

            //===== check the operator of this expression ,whether including aggregation.
            hasGrpFunc = checkHasGrpFunc_(objTemp);

        }

        /// <summary>
        /// 2023-0722, add to replace SqlHelper.AddSquareBrackets
        /// </summary>
        /// <param name="fldName"></param>
        /// <returns></returns>
        private string _getSpec_Alias(string fldName)
        {
            return SqlHelper.AddSquareBrackets(fldName, DBMSType2);
        }

        /// <summary>
        /// FilterCond and JoinCond are merged into one boolean expression. GetSpec splits it into a
        /// where part and a having part, so aggregate conditions land in having. A GetSpec failure
        /// here throws ESProgException rather than an input error.
        /// </summary>
        private void _getSql_parseWhere(ref List<string> coWhere, ref List<string> coHaving)
        {
            string strWhere = "";
            string strHaving = "";
            string strRet = "";
            string strExpn = "";

            if (string.IsNullOrEmpty(this.FilterCond) && string.IsNullOrEmpty(this.JoinCond))
            {
                return;
            }

            //====
            this.m_oExp.FormDataIn = 0;
            string strFilterCond = _CombineFilterAndJoin(this.FilterCond, this.JoinCond);

            if (!this.m_oExp.Verify(ESRuleDataType.esBool, strFilterCond, ref strRet))
            {
                throw new ESUserInputException(this.m_oExp.ErrDescription);
            }

            if (!this.m_oExp.GetSpec(strRet, (int)DbType, ref strExpn, ref strWhere, ref strHaving, true))
            {
                throw new ESProgException("Error in getSql_parseWhere_");
            }

            if (!string.IsNullOrEmpty(strWhere))
            {
                coWhere.Add(strWhere);
            }
            if (!string.IsNullOrEmpty(strHaving))
            {
                coHaving.Add(strHaving);
            }

            //===
            this.AddExpr_(strExpn, "where");
        }


        /// <summary>
        /// Puts the target table into FROM once, keyed by its DB name. Each match item then yields
        /// "source=target", going into HAVING with a group-by on the target expression when the
        /// source aggregates, or into WHERE otherwise. For example, FinalSql "sum(a.x)" matched to
        /// "t.y" gives having "sum(a.x)=t.y" and group by "t.y". The Contains checks keep repeated
        /// items from adding duplicate conditions.
        /// </summary>
        private void _getSql_getMatchSpec(ref Dictionary<string, string> hSel, ref Dictionary<string, string> hFrom, ref List<string> coWhere, ref List<string> coHaving, ref List<string> hGroupBy)
        {
            //4.0
            if (!this.FillManner.HasMatchOp)
            {
                return;
            }

            //====
            string targetTabFullName = CaxFunc.getCaxTabName_DB(this.TargetDt);
            if (!hFrom.ContainsKey(targetTabFullName)) { hFrom.Add(targetTabFullName, targetTabFullName); };

            //====
            XmlElement oTemp = null;
            string strOther = "";
            string strRet = "";
            string strExpn = "";
            string finalMatchExp = "";
            string strHavingItem = "";
            foreach (cRuleCadWriter_Fill item in this.FillManner)
            {
                if (item.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    if (!this.m_oExp.Verify((ClESRule.ESRuleDataType)item.FldType, string.Format("{0}.{1}.{2}", this.GetErrMsg(6340), this.TargetDtName, item.FldName), ref strRet))
                    {
                        throw new ESUserInputException(this.m_oExp.ErrDescription);
                    }
                    if (!this.m_oExp.GetSpec(strRet, (int)DbType, ref strExpn, ref finalMatchExp, ref strOther, getHavingExpr: false))
                    {
                        throw new ESUserInputException(this.m_oExp.ErrDescription);
                    }

                    oTemp = m_oXml.CreateElement("fld");
                    oTemp.SetAttribute("finalSql", finalMatchExp);

                    // Loading the match spec replaces m_oXml content, and the spec root is
                    // attached to oTemp before it is registered as a "match" expression.
                    m_oXml.LoadXml(strExpn);
                    oTemp.AppendChild((System.Xml.XmlNode)m_oXml.DocumentElement);
                    this.AddExpr_(oTemp, "match");

                    strHavingItem = item.FinalSql + "=" + finalMatchExp;

                    if (item.HasGrpFunc)
                    {
                        //1.
                        //=== to the source data in having, 
                        if (!coHaving.Contains(strHavingItem))
                            coHaving.Add(strHavingItem);

                        //2.
                        //=== added the group by item
                        if (!hGroupBy.Contains(finalMatchExp))
                            hGroupBy.Add(finalMatchExp);
                    }
                    else if (!coWhere.Contains(strHavingItem))
                    {
                        coWhere.Add(strHavingItem);
                    }

                }
            }

        }


        #endregion

    }
}
