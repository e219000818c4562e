/*
 * Builds the export spec for a rule that writes computed values into one destination table.
 * GetSpec_ precompiles the rule from the tables related to DtNameDest. It then calls _getSql
 * twice, for form data outside and inside the database. Each pass makes an update for plain
 * fields, a select for picture and link fields, and an RcId select when ReSave is set. _getSql
 * parses the set expressions first, then the filter, then FROM and join terms, and finally turns
 * set expressions with aggregates into subqueries. MakeDesc and ToXml_ render the rule as coloured
 * description text and as a Rule element.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;
using GaldeNix;

namespace ES
{
    /// <summary>
    /// 表示"修改数据"规则：修改报表数据规则的操作类
    /// </summary>
    public class cRuleUpd : cRuleBase
    {
        /// <summary>
        /// The field assignments of the rule; _getSql_parseSet stores the translated SQL, aggregate
        /// flag and real column name on each item for later steps.
        /// </summary>
        public cURule_SetManner SetManner { get { return _oSetManner; } }

        /// <summary>
        /// Returns null when no tables are loaded, otherwise the table whose id is DtIdDest.
        /// _getSql_parseSet checks the result and throws a user error naming DtNameDest, and it
        /// runs before the other callers inside _getSql.
        /// </summary>
        private ESDBTable DtDest()
        {
            if(DBTables.Count == 0)
            {
                return null;
            }

            return DBTables.ItemById(DtIdDest);
        }


        private cURule_SetManner _oSetManner = new cURule_SetManner();

        public cRuleUpd()
        {
            // Marks the instance as an update-data rule; ToXml_ writes this value as the RuleType
            // attribute.
            this.RuleType = Enum_RuleType.eRuleUpd;
        }

        // need to be replaced duirng debugging,
        // actually exporting doesnot need to call _ReplaceNameInContent
        protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            // Nothing to rename without a replacement table or field name.
            if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
            {
                return;
            }

            // in SetManner
            base._ReplaceNameInContent(replaceDtName, replaceFldNames);

            // Set expressions hold table and field names too, so they are renamed alongside the
            // base content.
            SetManner.ReplaceName_(replaceDtName, replaceFldNames);

            // in Dt destination
            ChangDtNameWithNewOne_(ref DtNameDest, replaceDtName);

            // Rebuilds RuleDesc, so the description shows the renamed table and fields.
            MakeDesc();
        }

        /// <summary>
        /// Table names come from the tables related to DtNameDest, looked up through a repository
        /// connection, and not from a Dts field; Init gets an empty RtId.
        /// </summary>
        protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            // parse table addid
            ESDBTableRepo oR = new ESDBTableRepo();
            oR.Connect(st,"","");

            string sRela = oR.GetRelaDtNames("", DtNameDest);

            // if table addid is specified, create tablenames from it
            Init(st, sRela, "", replaceDtName, replaceFldNames);



            // Renames run only after Init, so they act on the content that Init has prepared.
            if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
            {
                _ReplaceNameInContent(replaceDtName, replaceFldNames);
            }

        }

        /// <summary>
        /// Returns a specs element with two spec children (usedb 0 and 1), sqlForLock and
        /// sqlClearChg attributes, and a cond child when ExecCond is set. On failure it returns an
        /// empty string.
        /// </summary>
        internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            try
            {
                
                _PreCompile(st, replaceDtName, replaceFldNames);

                XmlElement oMyXmlSpecs = m_oXml.CreateElement("specs");
                // _getSql assigns each output only when it has something for it, so these start
                // empty and an attribute below is written only when non-empty.
                string sql, sqlForSelect ,sqlResave;
                XmlElement expr = null;

                sql = "";
                sqlForSelect = "";
                sqlResave = "";


                XmlElement oMyXmlSpec = null;

                // not using db
                oMyXmlSpec = m_oXml.CreateElement("spec");
                oMyXmlSpecs.AppendChild(oMyXmlSpec);
                oMyXmlSpec.SetAttribute("usedb", "0");
                // First pass: form data is not in the database. expr receives a copy of the parsed
                // expressions for this pass.
                _getSql(ref sql, ref sqlForSelect, ref sqlResave, ref expr);
                if (!string.IsNullOrEmpty(sql))
                {
                    oMyXmlSpec.SetAttribute("sql", sql);
                }
                if (!string.IsNullOrEmpty(sqlForSelect))
                {
                    oMyXmlSpec.SetAttribute("sqlForSelect", sqlForSelect);
                }
                if (!string.IsNullOrEmpty(sqlResave))
                {
                    oMyXmlSpec.SetAttribute("sqlResave", sqlResave);
                }

                getSpec_(ref oMyXmlSpec, false, expr, Enum_esExpUseFor.esExpUseForUnknow);

                // using db
                oMyXmlSpec = m_oXml.CreateElement("spec");
                oMyXmlSpecs.AppendChild(oMyXmlSpec);
                oMyXmlSpec.SetAttribute("usedb", "1");
                // Second pass with form data in the database; the same variables are reused and
                // overwritten where _getSql assigns them.
                _getSql(ref sql, ref sqlForSelect, ref sqlResave, ref expr, true);
                if (!string.IsNullOrEmpty(sql))
                {
                    oMyXmlSpec.SetAttribute("sql", sql);
                }
                if (!string.IsNullOrEmpty(sqlForSelect))
                {
                    oMyXmlSpec.SetAttribute("sqlForSelect", sqlForSelect);
                }
                if (!string.IsNullOrEmpty(sqlResave))
                {
                    oMyXmlSpec.SetAttribute("sqlResave", sqlResave);
                }
                // attach allExpr to last one
                getSpec_(ref oMyXmlSpec, true, expr, Enum_esExpUseFor.esExpUseForUnknow);



                // For red-hand
                string sqlForLock = "";
                // The lock and clear statements use the destination's reference name, not the
                // bracketed name that _getSql uses.
                string sDtName = DtDest().RefName(true);

                // Non-Access engines update the aliased case table _Rep with a FROM over the
                // destination. Access lists both tables after FROM. Example: "update <cases> _Rep
                // set lockInServer=2,... from <dest> t where t.<changed>=1 and _Rep.RtId=<RtId
                // var> and t.<rcid>=_Rep.RcId".
                if (st.dbmsType != CLDBCommon.DBMSTypes.esAccess)
                {
                    sqlForLock = "update {0} _Rep set lockInServer=2,setNStateInServer=2,lockDeleteInServer=2,HidInServer=2";
                    if (!NotTriggerWi)
                    {
                        // 需要触发时 commitByDataWriter=1(激活正常再次导数)
                        sqlForLock = sqlForLock + ",commitByDataWriter=1";
                    }

                    sqlForLock = sqlForLock + " from {1} t";
                }
                else
                {
                    sqlForLock = "update _Rep set lockInServer=2,setNStateInServer=2,lockDeleteInServer=2,HidInServer=2";
                    if (!NotTriggerWi)
                    {
                        // 需要触发时 commitByDataWriter=1(激活正常再次导数)
                        sqlForLock = sqlForLock + ",commitByDataWriter=1";
                    }

                    sqlForLock = sqlForLock + " from {0} _Rep,{1} t";
                }


                // Only cases whose destination rows carry the changed flag are locked. The update
                // built in _getSql sets that flag to 1 for tables that are not in a linked server.
                sqlForLock = sqlForLock + " where t.{2}=1 and _Rep.RtId={3} and t.{4}=_Rep.RcId";
                sqlForLock = string.Format(sqlForLock
                    , cst_SysTab_Repcases
                    , sDtName
                    , _sysFldName(CESEnum_SysFld.sysChanged)
                    , cst_SysVar_RtId
                    , _sysFldName(CESEnum_SysFld.sysRcId)
                    );

                oMyXmlSpecs.SetAttribute("sqlForLock", sqlForLock);



                // for red-hand, clear chg
                string sqlClearChg = string.Format("update {0} set {1}=0 where {1}=1"
                    , sDtName
                    , _sysFldName(CESEnum_SysFld.sysChanged)
                    );
                // Resets the changed flag from 1 to 0, so rows marked by one run are not picked up
                // again.
                oMyXmlSpecs.SetAttribute("sqlClearChg", sqlClearChg);

                if (!string.IsNullOrEmpty(ExecCond))
                {
                    XmlElement oCond = oMyXmlSpecs.AppendChild(m_oXml.CreateElement("cond")) as XmlElement;
                    // The execution condition gets its own spec, built with the same rename
                    // arguments.
                    oCond.InnerXml = GetExecCondSpec_(st, replaceDtName, replaceFldNames);
                }

                return oMyXmlSpecs.OuterXml;
            }
            catch (Exception e)
            {
                // Exceptions are turned into a SetErr message and an empty result.
                SetErr("Error in cRuleUpd.GetSpec_: " + e.Message, CESEnum_ErrType.Customed, "");
                return "";
            }
        }

        /// <summary>
        /// Order matters here. Expressions are cleared, then set and filter are parsed, then a deep
        /// copy of the expressions is taken into allExpr. FROM and join terms come next, then
        /// aggregate set expressions become subqueries. At the end m_oAllExpr is replaced by the
        /// copy, which drops anything added after it was taken.
        /// </summary>
        private void _getSql(ref string sqlUpdate, ref string sqlSelect, ref string sqlResave, ref XmlElement allExpr, bool thisFormDataInDB = false)
        {
            // 来自于表的FROM
            Dictionary<string, string> hFrom = new Dictionary<string, string>();

            // 来自于set 和 condition，只用于set condition
            List<string> coWhere = new List<string>();


            // 0 means form data is outside the database and 1 means inside; this selects which of
            // the two spec variants is being built.
            m_oExp.FormDataIn = thisFormDataInDB == false ? 0 : 1;


            ClearAllExpr_();
            // Must run before _getSql_dealGrpFunc and the loop below, which read _FinalSql,
            // _HasGrpFunc, _FldRealName and _FinalNode set here.
            _getSql_parseSet();
            
            _getSql_parseWhere(ref coWhere, "");

            // clone it for selecting data when this rule if for DB_GoIni
            allExpr = m_oAllExpr.CloneNode(true) as XmlElement;


            // sys var table
            _getSql_from(ref hFrom, true, false);

            // 不能用 FAll.DBTableNames来构造from，它适用于取值，不适用于本规则
            getSql_procSysVar_case(ref hFrom, ref coWhere);

            // Adds the conditions that tie each joined table to the case RcId, using the aliases
            // collected in hFrom.
            getSql_getJoinRcId(ref coWhere, hFrom);
            if (thisFormDataInDB)
            {
                getSql_formVarInDB(ref hFrom, ref coWhere);
            }


            // deal with the statistical function in where and set
            _getSql_dealGrpFunc(hFrom, coWhere, thisFormDataInDB);


            // oDest is dereferenced directly; _getSql_parseSet has already thrown if it was null.
            ESDBTable oDest = DtDest();
            string sDtName = _AddSquareBrackets(oDest.Name);

            // For update
            string sSet_ = "";
            string sSelectedSql_ = "";
            // Picture and link fields go into a select list, others into the SET list. Example:
            // number field A with expression x+1 and picture field P (id 7) with expression y give
            // sSet_ "A=x+1" and sSelectedSql_ "[D].P as F7,y as P".
            foreach (CESType_URuleFill item in this.SetManner)
            {
                if (item.BaseType == CESEnum_BaseType.esBaseTypePic || item.BaseType == CESEnum_BaseType.esBaseTypeLink)
                {
                    // 图片类型用select语句去更新
                    if (!string.IsNullOrEmpty(sSelectedSql_))
                    {
                        sSelectedSql_ += ",";
                    }

                    //表名+iFldID  as iFldID
                    sSelectedSql_ += sDtName + "." + item._FldRealName + " as F" + item.FldIdDest;
                    //表名+用户变量名字段名 as 用户变量名字段名
                    sSelectedSql_ += "," + item._FinalSql + " as " + item._FldRealName;
                }
                else
                {
                    if (!string.IsNullOrEmpty(sSet_))
                    {
                        sSet_ += ",";
                    }
                    sSet_ = sSet_ + item._FldRealName + "="
                        + item._FinalSql;
                }

            }

            // form wheres
            string sWhere = "";
            // All conditions, from the filter, case variables and RcId joins, are AND-ed.
            if (coWhere.Count > 0)
            {
                sWhere = " where " + Set2String_(coWhere, " and ");
            }

            // For from
            string sFrom = "";
            if (hFrom.Count > 0)
            {
                // Access gets " as " between table and alias; other engines get a plain space.
                sFrom = " from " + Set2String_(hFrom, ",", true, DbType == CLDBCommon.DBMSTypes.esAccess ? " as " : " ");
            }

            // The SQL Server/MySQL/PostgreSQL-kind "update T set ... from" form must not list T again in FROM, so
            // it is removed from the copy used for that form. sFrom keeps it for the select and
            // resave queries.
            if (hFrom.ContainsKey(sDtName))
            {
                hFrom.Remove(sDtName);   
            }
            // Unlike sFrom, this list always uses " as " and no longer contains the destination.
            string sFrom4Sqlsvr = Set2String_(hFrom, ",", true, " as ");

            // final update and select sql
            if (!string.IsNullOrEmpty(sSet_))
            {
                // A destination in a linked server on MTd is updated through RefName_UpdDS_DM. The
                // "destination." prefix is stripped from the where text, because the target is
                // named differently in the statement.
                if (DBMSType2 == CLDBCommon.DBMSTypes.MTd && oDest.InLinkServer)
                {
                    // For linked tables: update test set _rd =val from table_rep as test, dt where dt.a=test.a
                    string setSql = string.Format("update {0} set {1} {2} {3}"
                        , oDest.RefName_UpdDS_DM()
                        , sSet_
                        , sFrom4Sqlsvr == "" ? "" : " from " + sFrom4Sqlsvr
                        , sWhere.Replace(SqlHelper.AddSquareBrackets(oDest.Name, DBMSType2) + ".", ""));
                    sqlUpdate = setSql;
                }
                else
                {                    
                    sqlUpdate = "update " + sDtName + " set " + sSet_;
                    // The changed flag is set only for tables not in a linked server; sqlForLock
                    // and sqlClearChg act on that flag.
                    if (!oDest.InLinkServer)
                    {
                        sqlUpdate = sqlUpdate + "," + _sysFldName(CESEnum_SysFld.sysChanged) + "=1";
                    }

                    // These engines use "update T set ... from ..." with T left out of FROM. Other
                    // engines get the full sFrom, which still names T.
                    if (DBMSType2 == CLDBCommon.DBMSTypes.esMsSQL || DBMSType2 == CLDBCommon.DBMSTypes.esMySQL
                        || DBMSType2 == CLDBCommon.DBMSTypes.PostgreSQL || DBMSType2 == CLDBCommon.DBMSTypes.KingbaseES || DBMSType2 == CLDBCommon.DBMSTypes.OpenGauss)
                    {
                        sqlUpdate = sqlUpdate + (sFrom4Sqlsvr == "" ? "" : " from " + sFrom4Sqlsvr) + sWhere;
                    }
                    else
                    {
                        sqlUpdate = sqlUpdate + sFrom + sWhere;
                    }
                }

            }

            // for select
            if (!string.IsNullOrEmpty(sSelectedSql_))
            {
                // Each selected row also carries RtId, RcId, Rn and Cn of the destination, so
                // picture and link values can be matched to their rows.
                sSelectedSql_ = sSelectedSql_ + "," + sDtName + "." + _sysFldName(CESEnum_SysFld.sysRtId);
                sSelectedSql_ = sSelectedSql_ + "," + sDtName + "." + _sysFldName(CESEnum_SysFld.sysRcId);
                sSelectedSql_ = sSelectedSql_ + "," + sDtName + "." + _sysFldName(CESEnum_SysFld.sysRn);
                sSelectedSql_ = sSelectedSql_ + "," + sDtName + "." + _sysFldName(CESEnum_SysFld.sysCn);

                sqlSelect = "select " + sSelectedSql_;
                sqlSelect = sqlSelect + sFrom + sWhere;
            }

            // for save
            if (ReSave)
            {
                // Selects the destination RcIds matched by the same FROM and WHERE as the update,
                // for the cases to be saved again.
                sqlResave = "select ";
                sqlResave = sqlResave + string.Format("{0}.{1}", sDtName, _sysFldName(CESEnum_SysFld.sysRcId));

                sqlResave = sqlResave + sFrom + sWhere;
            }


            // 存储翻译后的语句
            m_oAllExpr = allExpr;
        }

        /// <summary>
        /// Fills hFrom from the rule's tables only when it is still empty. It then adds or removes
        /// the destination, keyed by its bracketed name and mapped to its reference name. With both
        /// flags false it only does the initial fill.
        /// </summary>
        private void _getSql_from(ref Dictionary<string, string> hFrom, bool addTarget = false, bool removeTarget = false)
        {
            if (hFrom.Count == 0)
            {
                getSql_getFrom(ref hFrom, true);
            }

            if (!addTarget && !removeTarget)
            {
                return; // no matter
            }

            ESDBTable oDest = DtDest();

            string sDtName = _AddSquareBrackets(oDest.Name);
            string sRefname = oDest.RefName(true);

            // add
            if (addTarget)
            {
                if (!hFrom.ContainsKey(sDtName))
                {
                    hFrom.Add(sDtName, sRefname);
                }
            }
            // remove
            if (removeTarget)
            {
                if (hFrom.ContainsKey(sDtName))
                {
                    hFrom.Remove(sDtName);
                }
            }
        }

        /// <summary>
        /// Translates each set expression with the destination field's type and stores the SQL, the
        /// aggregate flag and the destination column's real name on the item. It also wraps the
        /// parsed node in a fld element with a finalSql attribute and adds it to the select
        /// expressions.
        /// </summary>
        private void _getSql_parseSet()
        {
            // parse value express 
            string sSql_ = "";


            ESDBTable oDest = DtDest();
            if (oDest == null)
            {
                // No destination table means no field can be resolved, so this is reported as a
                // user input error.
                throw new ESUserInputException(string.Format("No table named {0} in the tables of {1}"
                    , DtNameDest
                    , RuleName));
            }

            XmlElement xOneNode = null, oMyXmlExpr = null;
            bool bUsedFunc = false;


            foreach (CESType_URuleFill item in SetManner)
            {
                // Reset for each item so one item's aggregate does not flag the next.
                bUsedFunc = false;
                this._ParseExpression(ref m_oAllExpr
                                                    , item.Expr
                                                    , (ESRuleDataType)item.BaseType
                                                    , ref sSql_
                                                    , ref bUsedFunc
                                                    , ref xOneNode
                                                    , "");
                item._FinalSql = sSql_;
                item._HasGrpFunc = bUsedFunc;

                // for 红手指
                item._FldRealName = oDest.Fields.ItemById(item.FldIdDest).RealName;

                // save it
                oMyXmlExpr = m_oXml.CreateElement("fld");
                oMyXmlExpr.SetAttribute("finalSql", sSql_);
                oMyXmlExpr.AppendChild(xOneNode);

                item._FinalNode = oMyXmlExpr;
                AddExpr_(oMyXmlExpr, "select");

            }


        }

        // conditions to _req, conditions with statistical (?) to "having"
        private void _getSql_parseWhere(ref List<string> coWhere, string filterCond = "")
        {
            // fitler 
            string cond = string.IsNullOrEmpty(filterCond) ? this.FilterCond : filterCond;
            // Existing comment covers the empty case; without a condition nothing is added to
            // coWhere.
            if (string.IsNullOrEmpty(cond))
            {
                // empty. have to return; otherwise, it can not attach quote char for column should be converted to string.
                // eg: tableA: vchar col1; col2 is num: where col2>col1; false is true. if no return, col2 will converted to string "col2", and
                // this makes statement Always True.
                return;
            }


            string sSql_ = "";
            ESDBTable oDest = DtDest();
            bool bCanUseIsNULL = false;
            // For a linked destination on MTd whose own engine is Access or SQLite, IS NULL
            // handling is switched off for this parse. It is switched back on afterwards only if
            // it had been on.
            if (DBMSType2 == CLDBCommon.DBMSTypes.MTd && oDest.InLinkServer)
            {
                if (oDest.FdsDbmsType == CLDBCommon.DBMSTypes.esAccess || oDest.FdsDbmsType == CLDBCommon.DBMSTypes.esSQLite)
                {
                    if (m_oExp.UseIsNull == true)
                    {
                        m_oExp.UseIsNull = false;
                        bCanUseIsNULL = true;
                    }
                }
            }

            bool bHasFunc = false;
            _ParseExpression(ref m_oAllExpr
                                , cond
                                , ClESRule.ESRuleDataType.esUnknow
                                , ref sSql_, ref bHasFunc
                                , "where");

            // don't know whether i should restore it back, but 
            // i don't think it is necessary, as it is always used for updating target
            if (bCanUseIsNULL == true)
            {
                m_oExp.UseIsNull = true;
            }


            // Aggregates are not allowed in the filter; error 35857 carries the original
            // FilterCond.
            if (bHasFunc)
            {
                throw new ESUserInputException(35857
                                , new string[] { FilterCond });
            }

            // A non-empty condition that translates to nothing is treated as a program error,
            // using the parser's error description.
            if (string.IsNullOrEmpty(sSql_))
            {
                // should contain user var, otherwise, it raise error already
                throw new ESProgException(35858
                                , new string[] { "RuleUpd._getSql_parseWhere: " + m_oExp.ErrDescription });
            }

            if (!string.IsNullOrEmpty(sSql_))
            {
                coWhere.Add("(" + sSql_ + ")");
            }
        }

        /// <summary>
        /// Builds one FROM list of "table as alias" entries, leaving out the destination and
        /// writing "as alias" only when the alias differs from the table. Example:
        /// {"[D]":"[D]","a":"T1"} gives "T1 as a". It also AND-joins coWhere, then turns each
        /// non-picture, non-link item that has an aggregate into a subquery.
        /// </summary>
        private void _getSql_dealGrpFunc(Dictionary<string, string> hFrom, List<string> coWhere, bool thisFomrDataInDB = false)
        {
            string sDtName = _AddSquareBrackets(DtDest().Name);
            // aggregation in WHERE condition
            string sFromCondition = "";
            foreach (string sAlias in hFrom.Keys)
            {
                //  if it is the same as the dt to be updated, do not put it to from clause
                if (sAlias == sDtName)
                {
                    continue;
                }

                // seperate
                if (!string.IsNullOrEmpty(sFromCondition))
                {
                    sFromCondition += ",";
                }

                sFromCondition += hFrom[sAlias];
                if (hFrom[sAlias] != sAlias)
                {
                    sFromCondition = sFromCondition + " as " + sAlias;
                }
            }

            string sFilterCond = Set2String_(coWhere, " and ");


            cURule_SetManner oSets = SetManner;
            CESType_URuleFill oOneSet = null;

            for (int i = 0; i < oSets.Count; i++)
            {
                oOneSet = oSets.Item(i);
                if (oOneSet.BaseType == CESEnum_BaseType.esBaseTypePic || oOneSet.BaseType == CESEnum_BaseType.esBaseTypeLink)
                {
                    continue;
                }

                if (!oOneSet._HasGrpFunc)
                {
                    continue;
                }

                // for each expression
                _getSql_dealGrpFuncInSet(ref oOneSet, sFromCondition, sFilterCond, thisFomrDataInDB);

            }
        }

        /// <summary>
        /// Replaces the item's SQL with a parenthesised subquery. Example: "sum(a.x)" becomes
        /// "(select sum(a.x) from T1 as a where ... group by ...)", with group-by columns found
        /// from this item's expression alone.
        /// </summary>
        private void _getSql_dealGrpFuncInSet(ref CESType_URuleFill item, string sFrom, string sWhere, bool thisFormDataInDB = false)
        {
            if (item.BaseType == CESEnum_BaseType.esBaseTypePic || item.BaseType == CESEnum_BaseType.esBaseTypeLink)
            {
                // 图片类型用select语句去更新
                return;
            }

            if (!item._HasGrpFunc)
            {
                return;
            }

            // A separate root holds only this item's expression, so the group-by search does not
            // see other items' expressions.
            XmlElement oAllExprForItem = m_oXml.CreateElement("root");

            // 我们应该把该表达式的expr表达式挂到此root下
            AddExpr_(item._FinalNode, "select", ref oAllExprForItem);


            // group by
            bool bHasFunc = false;
            List<string> coGroupByFlds = new List<string>();
            getSql_getGroupBy(ref bHasFunc, ref coGroupByFlds, oAllExprForItem, thisFormDataInDB, _AddSquareBrackets(DtNameDest));



            string sql_ = "select " + item._FinalSql;
            // from
            if (!string.IsNullOrEmpty(sFrom))
            {
                sql_ = sql_ + " from " + sFrom;
            }
            //where
            if (!string.IsNullOrEmpty(sWhere))
            {
                sql_ = sql_ + " where " + sWhere;
            }

            if (coGroupByFlds.Count > 0)
            {
                sql_ = sql_ + " group by " + Set2String_(coGroupByFlds, ",");
            }

            item._FinalSql = "(" + sql_ + ")";
        }

        /// <summary>
        /// Builds the description text from the trigger, destination, filter, operations and
        /// execution condition. It stores the text as the txt attribute of a desc element, adding
        /// coloured runs: red for the destination, green for the filter and condition, blue for the
        /// operations. The result goes into RuleDesc.
        /// </summary>
        public void MakeDesc()
        {
            string sSpace = cstSpace;
            string sEnter = Environment.NewLine;

            // trigger
            string sTemp = _makeDesc_uruleTrigger();
            string sDtName = DtNameDest;

            string sFilterCond = "";
            if (!string.IsNullOrEmpty(FilterCond))
            {
                sFilterCond = "<" + GetErrMsg(35808);
                sFilterCond += sEnter
                    + sSpace + FilterCond;
                sFilterCond += ">";
            }

            sTemp += GetErrMsg(35807, new string[] { sDtName });
            if (!string.IsNullOrEmpty(FilterCond))
            {
                sTemp += GetErrMsg(35805);//当　
                sTemp = sTemp + sEnter + sFilterCond;
            }

            // main body
            string sMeat = GetErrMsg(35806);//执行以下操作：
            sMeat = sMeat + sEnter + SetManner.Desc;

            sTemp = sTemp + sEnter + sMeat;

            //exec cond
            string sCond = _makeDesc_ExecCond(ExecCond, ref sTemp);

            // make context node
            XmlElement oMyXmlDesc = m_oXml.CreateElement("desc");
            oMyXmlDesc.SetAttribute("txt", sTemp);

            // hongse
            sDtName = "[" + sDtName + "]";
            _makeDesc_newRGBNode(ref oMyXmlDesc, sDtName, 255, 0, 0);

            // lvse
            if (!string.IsNullOrEmpty(sFilterCond))
            {
                _makeDesc_newRGBNode(ref oMyXmlDesc, sFilterCond, 0, 128, 0);
            }

            // lanse
            _makeDesc_newRGBNode(ref oMyXmlDesc, sMeat, 0, 0, 255);

            // lvse
            if (!string.IsNullOrEmpty(sCond))
            {
                _makeDesc_newRGBNode(ref oMyXmlDesc, sCond, 0, 128, 0);
            }

            RuleDesc = oMyXmlDesc.OuterXml;
        }

        /// <summary>
        /// Writes the rule's settings as attributes of a Rule element: booleans as "1"/"0" and
        /// enums as their integer values. The set list is appended as a child element.
        /// </summary>
        internal XmlElement ToXml_(XmlDocument xml)
        {
            XmlElement xOneRule = xml.CreateElement("Rule");

            xOneRule.SetAttribute("RuleName", RuleName);
            xOneRule.SetAttribute("RuleType", ((int)RuleType).ToString());

            xOneRule.SetAttribute("FilterCond", FilterCond);
            xOneRule.SetAttribute("ExecCond", ExecCond);
            xOneRule.SetAttribute("Op", Op);
            xOneRule.SetAttribute("AppOrder", AppOrder.ToString());

            xOneRule.SetAttribute("AppHide", AppHide ? "1" : "0");
            xOneRule.SetAttribute("AppMenu", AppMenu ? "1" : "0");
            xOneRule.SetAttribute("AppVBA", AppVBA ? "1" : "0");
            xOneRule.SetAttribute("UseIsNull", UseIsNull ? "1" : "0");

            xOneRule.SetAttribute("DBType", ((int)DbType).ToString());
            xOneRule.SetAttribute("DtNameDest", DtNameDest);
            xOneRule.SetAttribute("UpdTmpCase", UpdTmpCase ? "1" : "0");
            xOneRule.SetAttribute("UpdWfHisData", UpdWfHisData ? "1" : "0");
            xOneRule.SetAttribute("NotTriggerWi", NotTriggerWi ? "1" : "0");
            xOneRule.SetAttribute("RuleRemark", RuleRemark);
            xOneRule.SetAttribute("ReSave", ReSave ? "1" : "0");

            xOneRule.AppendChild(SetManner.ToXml_(xml));

            return xOneRule;
        }
    }
}
