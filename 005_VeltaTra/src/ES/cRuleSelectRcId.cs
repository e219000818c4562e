/*
 * Builds the spec for a rule that selects report case ids. GetSpec_ first runs _PreCompile to set
 * up table names and apply any renames. It then has _getSql turn the filter and join conditions
 * into one select that returns a RcId column named ExcelServerRCID. That SQL goes on a spec
 * element marked usedb=1. The expression state in m_oExp and m_oAllExpr is shared with the base
 * class and is cleared before the SQL is built. Failures are recorded through SetErr and yield an
 * empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;
using GaldeNix;

namespace ES
{
    /// <summary>
    /// describes the "Generate Report Cases" rule
    /// </summary>
    public class cRuleSelectRcId : cRuleBase
    {
        public Enum_esExpUseFor Usage;

        /// <summary>
        /// Source of table names for Init; when it is empty, Init receives RtId instead, so only
        /// one of the two drives table setup.
        /// </summary>
        public string Dts = "";

        /// <summary>
        /// the conditions for join tables, it is an Xml string
        /// which is constructed in ES server for exporting
        /// </summary>
        public string JoinCond = "";

        public cRuleSelectRcId()
        {
        }

        /// <summary>
        /// Passes Dts, or RtId when Dts is empty, to Init, then applies renames only when a
        /// replacement table or field name was given.
        /// </summary>
        protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            // if table addid is specified, create tablenames from it
            Init(st, Dts, string.IsNullOrEmpty(Dts) ? RtId : "", replaceDtName, replaceFldNames);

            if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
            {
                _ReplaceNameInContent(replaceDtName, replaceFldNames);
            }

        }

        // need to be replaced duirng debugging,
        // actually exporting doesnot need to call _ReplaceNameInContent
        protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            // With no replacement names there is nothing to rename, so all rename steps are
            // skipped.
            if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
            {
                return;
            }

            base._ReplaceNameInContent(replaceDtName, replaceFldNames);

            // JoinCond is XML, so it is renamed by a dedicated helper and only when present.
            if (!string.IsNullOrEmpty(JoinCond))
            {
                RulePubFunc.ReplaceNameInJoinCondXml(ref this.JoinCond, replaceDtName, replaceFldNames);
            }

            // Dts is renamed too, so a later _PreCompile passes the new table name to Init.
            ChangDtNameWithNewOne_(ref Dts, replaceDtName);
        }

        internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "", bool thisFormMeansCurrentForm = false)
        {
            try
            {
                // preCompile is neccessary, we need it for getsql too
                _PreCompile(st, replaceDtName, replaceFldNames);


                // Drops expressions kept from an earlier build, so the spec only carries what the
                // following _getSql parses.
                ClearAllExpr_();

                string sSql = "";
                _getSql(ref sSql, thisFormMeansCurrentForm);

                XmlElement oMyXmlSpec = null;
                oMyXmlSpec = m_oXml.CreateElement("spec");
                oMyXmlSpec.SetAttribute("usedb", "1");// mark "use sql"
                oMyXmlSpec.SetAttribute("sql", sSql);

                getSpec_(ref oMyXmlSpec, true, null, Enum_esExpUseFor.esExpUseForUnknow);

                return oMyXmlSpec.OuterXml;
            }
            catch (Exception e)
            {
                // Errors are not rethrown: the caller gets an empty string and the message is kept
                // through SetErr.
                SetErr("Error in cRuleFormState.GetSpec_: " + e.Message, CESEnum_ErrType.Customed, "");
                return "";
            }
        }

        /// <summary>
        /// Builds "select &lt;alias&gt;.RcId as ExcelServerRCID from ... where ..." by collecting
        /// FROM aliases in hFrom and AND-ed conditions in coWhere. It then ensures that the
        /// report-case system table is among the sources.
        /// </summary>
        private void _getSql(ref string finalSql, bool thisFormMeansCurrentForm = false)
        {
            Dictionary<string, string> hFrom = new Dictionary<string, string>();
            List<string> coWhere = new List<string>();


            // need to parse filter cond to allow function being called, and to extract the
            // relavant relationships between tables that need to be done in FROM,
            // update the FROM here
            string sSql_;
            bool bUsedFunc;

            // For this rule the parser always treats form data as being in the database; the
            // thisFormMeansCurrentForm flag is passed on as is.
            m_oExp.FormDataIn = 1;
            m_oExp.ThiscaseVarOn1RcId = thisFormMeansCurrentForm;

            // Filter and join conditions are parsed together as one where-expression, so the join
            // is translated with the same table aliases as the filter.
            string cond = _CombineFilterAndJoin(FilterCond, JoinCond);

            sSql_ = "";
            bUsedFunc = false;
            _ParseExpression(ref m_oAllExpr
                                , cond
                                , ClESRule.ESRuleDataType.esUnknow
                                , ref sSql_, ref bUsedFunc
                                , "where");
            // An aggregate function in the condition is rejected, because the built select has no
            // group by or having.
            if (bUsedFunc)
            {
                throw new ESUserInputException("Error in cRuleSelectRcId._getSql: "
                    + ResourceExternal.LoadResString(43603, "条件中不能使用统计函数"));
            }

            // Wrapped in parentheses so that an OR inside the condition keeps its grouping once it
            // is AND-ed with the join conditions, e.g. "(a=1 or b=2) and ...".
            if (!string.IsNullOrEmpty(sSql_)) { coWhere.Add("(" + sSql_ + ")"); }


            // from table
            getSql_getFrom(ref hFrom);
            getSql_getJoinRcId(ref coWhere, hFrom);
            if (thisFormMeansCurrentForm)
            {
                getSql_formVarInDB(ref hFrom, ref coWhere);
            }

            bool bHasRepCase = false;

            string sFirstTabAlias = "", sRcId = "";
            // Looks for an alias mapped to the report-case table. While searching, sFirstTabAlias
            // ends up holding the last alias visited, which is used to link a newly added case
            // table.
            foreach (string sAlias in hFrom.Keys)
            {
                sFirstTabAlias = sAlias; // for user var table
                if (hFrom[sAlias] == cst_SysTab_Repcases)
                {
                    bHasRepCase = true;
                    sRcId = sAlias + ".RcId";
                    break;
                }
            }
            // Example: if hFrom holds only x→T1, the case table is added as t_sysVar_Case, sRcId
            // becomes "t_sysVar_Case.RcId", and "t_sysVar_Case.RcId = x.ExcelServerRCID" joins it
            // to T1.
            if (!bHasRepCase)
            {
                hFrom.Add("t_sysVar_Case", cst_SysTab_Repcases);
                sRcId = "t_sysVar_Case.RcId";

                if (sFirstTabAlias != "")
                {
                    coWhere.Add(string.Format("{0} = {1}.ExcelServerRCID"
                        , sRcId, sFirstTabAlias));
                }
            }

            // _Req where
            sSql_ = Set2String_(coWhere, " and ");
            // The RcId system variable in the assembled conditions is replaced with the RcId
            // column of the report-case alias, so it refers to a real column.
            var sTab = getTabAlias_(enum_fromTableType.tbRepCase);
            sSql_ = sSql_.Replace(cst_SysVar_RcId, string.Format("{0}.RcId", sTab));

            // final sql
            finalSql = string.Format("select {0} as ExcelServerRCID from {1}{2}"
                , sRcId
                , Set2String_(hFrom, ",", true, " as ")
                , string.IsNullOrEmpty(sSql_) ? "" : " where " + sSql_
               );

        }

    }
}
