/*
 * Defines the delete-case rule: its destination name, the XML spec saved with it, a readable
 * description and an export element. GetSpec_ precompiles the rule, then writes two spec elements,
 * the first with usedb 0 and the second with usedb 1. Each holds the select from _getSql and a
 * backup select against the matching _wi tables. A cond element is added when an execution
 * condition exists. _getSql collects conditions from FilterCond and the joins, and falls back to
 * the system cases table, aliased _Rep, when no form table was found.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;

using System.Xml;

namespace ESCore
{
    /// <summary>
    /// 刪除案件
    /// </summary>
    public class cRuleDelCase : cRuleBase
    {
        #region "Fields, Constructor, Init"
        /// <summary>
        /// Destination name, used only in the description text and the export; the SQL uses the
        /// inherited RtIdDest.
        /// </summary>
        public string RtNameDest = "";

        public cRuleDelCase()
            : base()
        { 
            RuleType = Enum_RuleType.eRuleDelCase;
        }


        /// <summary>
        /// Names are replaced, and the description rebuilt, only when a replacement table name or
        /// field list is supplied.
        /// </summary>
        protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            Init(st, "", RtIdDest, replaceDtName, replaceFldNames);

            if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
            {
                _ReplaceNameInContent(replaceDtName, replaceFldNames);
                MakeDesc();
            }
        }

        #endregion

        #region Get Spec

        /// <summary>
        /// get ruleSpec for save into database
        /// </summary>
        /// <returns></returns>
        internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            // Returns the outer XML of the specs element, or an empty string with the error set if
            // any step throws.
            try
            {
                _PreCompile(st, replaceDtName, replaceFldNames);

                XmlElement xSpecs = m_oXml.CreateElement("specs"); ;

                string sql = "", sqlForPic = "", sqlForLink = "", sqlBak = "";
                XmlElement xSpec = null;

                // The first spec is built with form data treated as not stored in the database.
                bool usedb = false;

                xSpec = m_oXml.CreateElement("spec"); ;
                xSpecs.AppendChild(xSpec);


                xSpec.SetAttribute("usedb", (usedb ? 1 : 0).ToString());
                _getSql(ref sql, ref sqlBak, usedb);
                if (!string.IsNullOrEmpty(sql)) xSpec.SetAttribute("sql", sql);
                if (!string.IsNullOrEmpty(sqlForPic)) xSpec.SetAttribute("sqlForPic", sqlForPic);
                if (!string.IsNullOrEmpty(sqlForLink)) xSpec.SetAttribute("sqlForLink", sqlForLink);
                if (!string.IsNullOrEmpty(sqlBak)) xSpec.SetAttribute("baksql", sqlBak);

                getSpec_(ref xSpec, usedb);

                  
                xSpec = m_oXml.CreateElement("spec"); ;
                xSpecs.AppendChild(xSpec);

                // The second spec switches usedb on, which makes _getSql also add the
                // form-variable tables and conditions.
                usedb = true;

                xSpec.SetAttribute("usedb", (usedb ? 1 : 0).ToString());
                _getSql(ref sql, ref sqlBak, usedb);
                if (!string.IsNullOrEmpty(sql)) xSpec.SetAttribute("sql", sql);
                if (!string.IsNullOrEmpty(sqlForPic)) xSpec.SetAttribute("sqlForPic", sqlForPic);
                if (!string.IsNullOrEmpty(sqlForLink)) xSpec.SetAttribute("sqlForLink", sqlForLink);
                if (!string.IsNullOrEmpty(sqlBak)) xSpec.SetAttribute("baksql", sqlBak);

                  getSpec_(ref xSpec, usedb);

                // The cond element is added only when ExecCond is non-empty.
                if (!string.IsNullOrEmpty(ExecCond)) xSpecs.AppendChild(m_oXml.CreateElement("cond")).InnerXml = GetExecCondSpec_(st, replaceDtName, replaceFldNames);

                return xSpecs.OuterXml;
            }
            catch (System.Exception err)
            {
                SetErr("Error in cRuleInsDetail.GetSpec_: " + err.Message);
                return "";
            }
        }

        // get Sql, based on join data sources. multiple target tables can share the same sql. because "update from" logic.
        private void _getSql(ref string sql, ref string baksql, bool thisFormDataInDB = false)
        {
            // Builds the select text into sql, and the same query over the _wi tables into baksql.
            // Table aliases map to table names in tabs, and conditions collect in wheres and
            // havings.
            Dictionary<string, string> tabs = new Dictionary<string, string>();
            List<string> wheres = new List<string>();
            List<string> havings = new List<string>();

            // Set before any expression parsing in this method.
            m_oExp.FormDataIn = (thisFormDataInDB ? 1 : 0);
                
            ClearAllExpr_();

            _getSql_parseWhere(ref wheres, ref havings);
            
            getSql_procSysVar_case(ref tabs, ref wheres, null);

            // Records whether the system-variable step already added a table; the first alias it
            // added becomes the one used in the selected columns.
            bool hadFrmTab = (tabs.Count > 0);
            string frmAlias = "";
            foreach (string k in tabs.Keys)
            {
                frmAlias = k;
                break;
            }

            getSql_getFrom(ref tabs, true);
            // manage rel
            getSql_getJoinRcId(ref wheres, tabs);

            if (thisFormDataInDB)
            {
                getSql_formVarInDB(ref tabs, ref wheres);
            }

            // With no form table, the system cases table is added as _Rep. It is linked to the
            // first joined table, e.g. _Rep.RcId=[T1].ExcelServerRCID, or, when no table was
            // joined, filtered by RtId equal to RtIdDest.
            if (!hadFrmTab)
            {
                frmAlias = "_Rep";
                if (tabs.Count > 0)
                {
                    // link to main table
                    string q = "";
                    foreach (string k in tabs.Keys)
                    {
                        q = k;
                        break;
                    }
                    wheres.Add(string.Format("{0}.RcId={1}.ExcelServerRCID", frmAlias, q));
                }
                else
                {
                    wheres.Add(string.Format("{0}.RtId='{1}'", frmAlias, RtIdDest));
                }
                tabs.Add(frmAlias, cRuleBase.cst_SysTab_Repcases);
            }

            // Only the case id and work-item id are selected, taken from the chosen alias.
            string colstr = $@"{frmAlias}.RcId,{frmAlias}.WiId";

            string s1 = "select " + colstr;
            if (tabs.Count > 0)
            {
                s1 += (" from " + Set2String_(tabs, ",", true, " as "));
            }
            if (wheres.Count > 0)
            {
                s1 += (" where " + Set2String_(wheres, " and "));
            }
            if (havings.Count > 0)
            {
                s1 += (" having " + Set2String_(havings, ","));
            }
            sql = s1;

            // For the backup query, each DB table present in tabs keeps its alias but points to
            // its _wi table, e.g. [Orders] as key now maps to [Orders_wi], so the same conditions
            // still apply.
            string al = "";
            foreach (ESDBTable t in DBTables)
            {
                al = _AddSquareBrackets(t.Name);
                if (tabs.ContainsKey(al))
                {
                    tabs[al] = _AddSquareBrackets(t.Name + "_wi");
                }
            }
            s1= "select " + colstr;
            if (tabs.Count > 0)
            {
                s1 += (" from " + Set2String_(tabs, ",", true, " as "));
            }
            if (wheres.Count > 0)
            {
                s1 += (" where " + Set2String_(wheres, " and "));
            }
            if (havings.Count > 0)
            {
                s1 += (" having " + Set2String_(havings, ","));
            }
            baksql = s1;
        }
        private void _getSql_parseWhere(ref List<string> coWhere, ref List<string> coHaving)
        {
            // An empty FilterCond adds no conditions.
            string exp = (string)FilterCond;
            if (string.IsNullOrEmpty(exp)) return;

            string wh = "";
            string hv = "";
            // Parsing splits the filter into a where part and a having part, and each is kept only
            // if non-empty.
            _ParseExpression(ref m_oAllExpr, exp, ClESRule.ESRuleDataType.eTypeBool, ref wh, ref hv, "where");

            // where and having
            if (!string.IsNullOrEmpty(wh)) coWhere.Add(wh);
            if (!string.IsNullOrEmpty(hv)) coHaving.Add(hv);
        }

        #endregion

        #region Description

        /// <summary>
        /// make rule description.
        /// format: 
        /// [color red]Description of Delete case<dataset> [color black]and meet the following conditions:
        ///  [color green={FilterCond, usually "A1=1"}]
        /// </summary>
        public void MakeDesc()
        {
            // The text is built as trigger text, a message, the destination in angle brackets, a
            // line break, then the filter condition. The execution-condition text is appended by
            // _makeDesc_ExecCond through ref.
            string sDescTrigger = _makeDesc_uruleTrigger();
            string sWhereCond = _makeDesc_where();

            string sRtDest = "<" + RtNameDest + ">";

            sDescTrigger = sDescTrigger + GetErrMsg((int)BOSet.Enum_DispName.ES_DispMessage320) + sRtDest + ": ";
            sDescTrigger = sDescTrigger + cRuleBase.cstRtn + sWhereCond;

            string sDescExecCond = _makeDesc_ExecCond(ExecCond, ref sDescTrigger);

            // create XmlElement and Attribute
            XmlElement xml = m_oXml.CreateElement("desc");
            xml.SetAttribute("txt", sDescTrigger);
            // dst table
            _makeDesc_newRGBNode(ref xml, sRtDest, 255, 0, 0);

            //recordset filter condition
            if (!string.IsNullOrEmpty(sWhereCond)) _makeDesc_newRGBNode(ref xml, sWhereCond, 0, 128, 0);
            if (!string.IsNullOrEmpty(sDescExecCond)) _makeDesc_newRGBNode(ref xml, sDescExecCond, 0, 128, 0);

            RuleDesc = xml.OuterXml;
        }

        #endregion

        #region 匯入/匯出

        /// <summary>
        /// 把 DelCase Rule 在資料庫中的內容保存到 XmlElement 中
        /// </summary>
        /// <param name="xml">必須是使用這個 rule 的 xml 來建立出來的 xml node。
        /// 即：xml.createElement 出來的 Element。
        ///     這樣出來的 Element 才有 xml.InnerXml、xml.OuterXmml 屬性。
        ///     而 xml.cresteNewElement 出來的 Element 前者為空白。
        /// </param>
        /// <returns></returns>
        internal XmlElement ToXml_(XmlDocument xml)
        {
            // Exports only these properties; booleans are written as 1 or 0, and enums as their
            // int values.
            XmlElement xRule = xml.CreateElement("Rule");
            xRule.SetAttribute("RuleName", RuleName);
            xRule.SetAttribute("RuleType", ((int)RuleType).ToString());
            xRule.SetAttribute("FilterCond", FilterCond);
            xRule.SetAttribute("Op", Op);
            xRule.SetAttribute("AppOrder", AppOrder.ToString());
            xRule.SetAttribute("DBType", ((int)DbType).ToString());
            xRule.SetAttribute("RtNameDest", RtNameDest);
            xRule.SetAttribute("UseIsNull", UseIsNull ? "1" : "0");
            xRule.SetAttribute("AppHide", AppHide ? "1" : "0");
            xRule.SetAttribute("AppMenu", AppMenu ? "1" : "0");
            xRule.SetAttribute("AppVBA", AppVBA ? "1" : "0");
            xRule.SetAttribute("RuleRemark", RuleRemark);
            xRule.SetAttribute("ExecCond", ExecCond);

            return xRule;
        }

        #endregion
    }
    /// <summary>
    /// Typed list of delete-case rules.
    /// </summary>
    public class cRuleDelCases : BOList<cRuleDelCase>
    {
    }
}
