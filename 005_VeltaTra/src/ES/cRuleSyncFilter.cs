using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;
using GaldeNix;

namespace ES {
    /// <summary>
    /// Builds row-count SQL used for sync filtering. Aggregate parts of the filter go into HAVING.
    /// </summary>
    public class cRuleSyncFilter : cRuleBase
    {
        public string Dts = "";
        
        public cRuleSyncFilter()
        {
           // IS NULL handling is switched on by default for this rule.
           UseIsNull = true;

        }

        /// <summary>
        /// Unlike cRuleSelectRcId, this always passes RtId together with Dts.
        /// </summary>
        protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            // if table addid is specified, create tablenames from it
            Init(st, Dts, RtId, replaceDtName, replaceFldNames);

            if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
            {
                _ReplaceNameInContent(replaceDtName, replaceFldNames);
            }
        }

        // need to be replaced duirng debugging,
        // actually exporting doesnot need to call _ReplaceNameInContent
        protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            // With no replacement names the call does nothing, same as in the other rules.
            if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
            {
                return;
            }
            base._ReplaceNameInContent(replaceDtName, replaceFldNames);

            ChangDtNameWithNewOne_(ref Dts, replaceDtName);
        }

        /// <summary>
        /// Returns "specs" with two children, usedb=0 first and then usedb=1. Each has its own SQL,
        /// and the sql attribute is left out when the text is empty. Returns "" on error.
        /// </summary>
        internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            try
            {
                // preCompile is neccessary, we need it for getsql too
                _PreCompile(st, replaceDtName, replaceFldNames);

                XmlElement oSps = m_oXml.CreateElement("specs");
                string sql = "";
                XmlElement oSp = null;

                // not using db 
                oSp = m_oXml.CreateElement("spec");
                oSps.AppendChild(oSp);

                oSp.SetAttribute("usedb", "0");
                _getSql(ref sql, false);
                if (!string.IsNullOrEmpty(sql))
                {
                    oSp.SetAttribute("sql", sql);
                }
                // On the usedb=0 spec the expression XML is not attached the same way as on the
                // second.
                getSpec_(ref oSp, false);

                // using db       
                oSp = m_oXml.CreateElement("spec");
                oSps.AppendChild(oSp);

                oSp.SetAttribute("usedb", "1");
                _getSql(ref sql, true);
                if (!string.IsNullOrEmpty(sql))
                {
                    oSp.SetAttribute("sql", sql);
                }
                getSpec_(ref oSp, true, null, Enum_esExpUseFor.esExpUseForUnknow);
                return oSps.OuterXml;
            }
            catch (Exception e)
            {
                SetErr("Error in cRuleSyncFilter.GetSpec_: " + e.Message, CESEnum_ErrType.Customed, "");
                return "";
            }
        }


        /// <summary>
        /// Builds "select count(1) [from ...] [where ...] [having ...]". Each clause appears only
        /// when it has content, so an empty filter with no tables gives just "select count(1)".
        /// </summary>
        private void _getSql(ref string sql, bool thisFormDataInDB = false)
        {

            Dictionary<string, string> hFrom = new Dictionary<string, string>();
            List<string> coWhere = new List<string>();
            List<string> coHaving = new List<string>();


            // Clearing here keeps expressions from the usedb=0 pass out of the usedb=1 pass, since
            // GetSpec_ calls this twice.
            ClearAllExpr_();


            // 0 means form values come from the form itself, 1 means from the database. Only in
            // the database case are the form-variable tables joined.
            m_oExp.FormDataIn = thisFormDataInDB == false ? 0 : 1;

            _getSql_parseWhere(ref coWhere, ref coHaving);

            // sys var table
            getSql_procSysVar_case(ref hFrom, ref coWhere);

            // from table
            getSql_getFrom(ref hFrom);
            getSql_getJoinRcId(ref coWhere, hFrom);
            if (thisFormDataInDB)
            {
                getSql_formVarInDB(ref hFrom, ref coWhere);
            }

            // _sql finally
            string sSql = "select count(1)";

            if (hFrom.Count > 0)
            {
                sSql = sSql + " from " + Set2String_(hFrom, ",", true, " as ");
            }

            if (coWhere.Count > 0)
            {
                sSql = sSql + " where " + Set2String_(coWhere, " and ");
            }
            if (coHaving.Count > 0)
            {
                // Having parts are joined with commas, not "and".
                sSql = sSql + " having " + Set2String_(coHaving, ",");
            }

            sql = sSql;

        }

        // conditions to _req, conditions with statistical (?) to "having"
        private void _getSql_parseWhere(ref List<string> coWhere, ref List<string> coHaving)
        {
            // fitler 
            string cond = FilterCond;
            // An empty filter must not be parsed (see the example below). It adds nothing to WHERE
            // or HAVING.
            if (string.IsNullOrEmpty(cond))
            {
                // empty. have to return; otherwise, it can not attach quote char for column should be converted to string.
                // eg: tableA: vchar col1; col2 is num: where col2>col1; false is true. if no return, col2 will converted to string "col2", and
                // this makes statement Always True.
                return;
            }

            string sSql_ = "";
            string sHavingSql = "";
            _ParseExpression(ref m_oAllExpr
                                , cond
                                , ClESRule.ESRuleDataType.esUnknow
                                , ref sSql_
                                , ref sHavingSql
                                , "where");
            if (!string.IsNullOrEmpty(sSql_))
            {
                coWhere.Add(sSql_);
            }

            if (!string.IsNullOrEmpty(sHavingSql))
            {
                coHaving.Add(sHavingSql);
            }

        }
    }




}
