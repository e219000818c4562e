/*
 * Defines a rule that deletes rows of a destination table in a destination template. GetSpec_
 * first calls _PreCompile, which loads the destination table and its related tables and can rename
 * names. It then builds a <specs> element with two <spec> children, one built with usedb "0" and
 * one with usedb "1". Each child gets SQL from _getSql: a delete statement, deletes for picture
 * and link attachments, an insert into the backup table, and an optional re-save select. An
 * optional <cond> element is added after them. MakeDesc builds the display description as XML with
 * coloured fragments, and ToXml_ writes the rule's fields as attributes for export.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ClESRule;
using CLDBCommon;
using System.Data;
using GaldeNix;
using System.Linq;

namespace ES
{
    //***业务规则类,删除单证明细业务规则
    public class cRuleDelDetail : cRuleBase
    {
        /// <summary>
        /// Set by _PreCompile on each GetSpec_ call.
        /// </summary>
        private CESTypeConnState m_oConnState;

        /// <summary>
        /// 规则方向--目标模板名
        /// </summary>
        public string RtNameDest = "";
        /// <summary>
        /// 构造方法，删除单证明细业务规则
        /// </summary>
        public cRuleDelDetail()
        {
            this.RuleType = Enum_RuleType.eRuleDelDetail;
        }

        /// <summary>
        /// Only checks that some table is loaded, which _PreCompile does through Init; the table
        /// itself is looked up by DtIdDest.
        /// </summary>
        private ESDBTable DtDest()
        {
            if (DBTables.Count == 0)
            {
                throw new ESProgException(string.Format("cRuleDelDetail.DtDest: no object for destinate table [{0}]", DtNameDest));
            }
            return DBTables.ItemById(DtIdDest);
        }

        protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            // With no replacements, the names and the description stay as they are.
            if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
                return;

            base._ReplaceNameInContent(replaceDtName, replaceFldNames);
            // The destination table name is renamed after the base replacement, and the
            // description is rebuilt so it shows the new names.
            ChangDtNameWithNewOne_(ref DtNameDest, replaceDtName);
            MakeDesc();
        }

        protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            ESDBTableRepo oTableRepo = new ESDBTableRepo();
            oTableRepo.Connect(st, "");
            // The related table names for the destination template and table are passed to Init,
            // which loads the DBTables that DtDest reads.
            string lstRelaTable = oTableRepo.GetRelaDtNames(RtIdDest, DtNameDest);
            Init(st, lstRelaTable, "", replaceDtName, replaceFldNames);
            m_oConnState = st;
            if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
                _ReplaceNameInContent(replaceDtName, replaceFldNames);
        }

        /// <summary>
        /// 取规格，删除单证明细业务规则
        /// </summary>
        /// <returns>返回形如<specs><spec target=""></spec></specs></returns>
        internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            try
            {
                // Must run before any SQL is built, since _getSql calls DtDest, which needs the
                // loaded tables.
                _PreCompile(st, replaceDtName, replaceFldNames);

                XmlElement prntxml, xml;
                prntxml = m_oXml.CreateElement("specs");

                //生成规格
                string sql = "", sqlForPic = "", sqlForLink = "", baksql = "", sqlResave = "";
                {//项目数据库
                    xml = m_oXml.CreateElement("spec");
                    prntxml.AppendChild(xml);
                    // This spec is built with thisFormDataInDB false; the second spec passes true,
                    // so form variables are resolved through getSql_formVarInDB.
                    xml.SetAttribute("usedb", "0");

                    _getSql(ref sql, ref sqlForPic, ref sqlForLink, ref baksql, ref sqlResave);
                    // An attribute is written only for a non-empty statement, so a missing
                    // attribute means there is nothing to run. Example output: <specs><spec
                    // usedb="0" sql="..." baksql="..."/><spec usedb="1" .../></specs>.
                    if (!string.IsNullOrEmpty(sql))
                        xml.SetAttribute("sql", sql);
                    if (!string.IsNullOrEmpty(sqlForPic))
                        xml.SetAttribute("sqlForPic", sqlForPic);
                    if (!string.IsNullOrEmpty(sqlForLink))
                        xml.SetAttribute("sqlForLink", sqlForLink);
                    if (!string.IsNullOrEmpty(baksql))
                        xml.SetAttribute("baksql", baksql);
                    if (!string.IsNullOrEmpty(sqlResave))
                        xml.SetAttribute("sqlResave", sqlResave);

                    getSpec_(ref xml);
                }

                {//门户数据库
                    xml = m_oXml.CreateElement("spec");
                    prntxml.AppendChild(xml);
                    xml.SetAttribute("usedb", "1");

                    _getSql(ref sql, ref sqlForPic, ref sqlForLink, ref baksql, ref sqlResave, true);
                    if (!string.IsNullOrEmpty(sql))
                        xml.SetAttribute("sql", sql);
                    if (!string.IsNullOrEmpty(sqlForPic))
                        xml.SetAttribute("sqlForPic", sqlForPic);
                    if (!string.IsNullOrEmpty(sqlForLink))
                        xml.SetAttribute("sqlForLink", sqlForLink);
                    if (!string.IsNullOrEmpty(baksql))
                        xml.SetAttribute("baksql", baksql);
                    if (!string.IsNullOrEmpty(sqlResave))
                        xml.SetAttribute("sqlResave", sqlResave);

                    getSpec_(ref xml, true);
                }
                if (!string.IsNullOrEmpty(ExecCond))
                {
                    // The <cond> element is added only when ExecCond is set, and its content comes
                    // from GetExecCondSpec_ with the same replacement names.
                    prntxml.AppendChild(m_oXml.CreateElement("cond")).InnerXml = GetExecCondSpec_(st, replaceDtName, replaceFldNames);
                }
                return prntxml.OuterXml;
            }
            catch (Exception e)
            {
                SetErr("Error in cRuleInsDetail.GetSpec_: " + e.Message, CESEnum_ErrType.Customed);
                // On an exception the error is recorded and an empty spec string is returned.
                return "";
            }
        }

        /// <summary>
        /// 生成规格sql
        /// </summary>
        /// <param name="sql">主sql</param>
        /// <param name="sqlForPic">取案件单据附件sql</param>
        /// <param name="sqlForLink">取案件单据附件sql</param>
        /// <param name="baksql">备份sql</param>
        private void _getSql(ref string sql, ref string sqlForPic, ref string sqlForLink, ref string baksql, ref string sqlResave, bool thisFormDataInDB = false)
        {
            //中间数据字段列表
            Dictionary<string, string> oColonList = new Dictionary<string, string>();
            //中间数据参数列表
            List<string> coWhere = new List<string>();
            // Expression state from an earlier call is cleared, and FormDataIn is set before the
            // filter is parsed.
            ClearAllExpr_();
            m_oExp.FormDataIn = thisFormDataInDB ? 1 : 0;

            //分解表达式
            _getSql_parseWhere(ref coWhere);

            //替换sys系变量
            getSql_procSysVar_case(ref oColonList, ref coWhere);

            //from子句
            getSql_getFrom(ref oColonList, true);

            //添加目标表
            var dtDest = DtDest();
            // ts1 is the bracketed destination table name; it joins the FROM list unless the
            // filter expressions already put it there.
            string ts1 = _AddSquareBrackets(dtDest.Name);
            if (!oColonList.ContainsKey(ts1))
            {
                oColonList.Add(ts1, ts1);
            }

            //处理额外的联接
            getSql_getJoinRcId(ref coWhere, oColonList);

            //处理FORM数据
            if (thisFormDataInDB)
            {
                getSql_formVarInDB(ref oColonList, ref coWhere);
            }

            string ts2 = _AddSquareBrackets(dtDest.NameBak());


            //主sql
            string from_MainDataOnly = Set2String_(oColonList, ",", true, " as ");

            string ts3 = "";
            // Databases other than MSSQL get the EXISTS subquery form; MSSQL uses its "delete
            // alias from list" form.
            bool needSubQuery = DBMSType2 != DBMSTypes.eMSSQL;
            if (oColonList.ContainsKey(ts1))
            {
                oColonList.Remove(ts1);
            }
            // ts3 is the FROM list without the destination table, for the EXISTS subquery; it is
            // empty when the filter refers only to the destination table.
            ts3 = Set2String_(oColonList, ",", true, " as ");

            // Every statement is limited to rows whose template field equals RtIdDest, with filter
            // parts joined by "and". Example: RtIdDest T1 and one filter part "(x>1)" give
            // "ts1.<rt field> = 'T1' and (x>1)".
            string whereCond = string.Format("{0}.{1} = '{2}'", ts1, _sysFldName(CESEnum_SysFld.sysRtId), RtIdDest);
            if (coWhere.Count > 0)
            {
                whereCond += " and " + Set2String_(coWhere, " and ");
            }
            if (needSubQuery)
            {
                if (!string.IsNullOrEmpty(ts3))
                {   //select * from t where exists (select * from t1 where t.id = t1.id)
                    sql = string.Format("delete from {0} where exists (select * from {1} where {2})", ts1, ts3, whereCond);
                }
                else
                {
                    // With no other tables, a plain delete on the destination table is enough.
                    sql = string.Format("delete from {0} where {1}", ts1, whereCond);
                }
            }
            else
            {   //delete a from t1 a,t2 b where id=100
                sql = string.Format("delete {0} from {1} where {2}", ts1, from_MainDataOnly, whereCond);
            }
            Dictionary<string, string> from_bak = new Dictionary<string, string>();
            //被匹配字段与数据中心表的主键
            string pic_Content_key = "", link_Content_key = "";
            // Virtual fields are skipped. Each real field becomes a backup column, and picture or
            // link fields add conditions matching attachment numbers.
            foreach (var field in dtDest.Fields)
            {
                if (field.IsVirtual)
                {
                    continue;
                }

                from_bak.Add(field.RealName, ts1 + "." + field.RealName);

                switch (field.BaseType)
                {
                    case CESEnum_BaseType.esBaseTypePic:
                        // Example: picture fields P1 and P2 give "ts1.P1=a.PicNo or
                        // ts1.P2=a.PicNo", which is wrapped in brackets below.
                        Pubfunc.f_appItemToList(string.Format("{0}.{1}=a.PicNo", ts1, field.RealName), ref pic_Content_key, " or ", false);
                        break;
                    case CESEnum_BaseType.esBaseTypeLink:
                        Pubfunc.f_appItemToList(string.Format("{0}.{1}=a.LinkNo", ts1, field.RealName), ref link_Content_key, " or ", false);
                        break;
                    default:
                        break;
                }
            }
            // Attachment deletes are built only when the table has picture fields. ES_CasePic rows
            // are matched by the destination row's record id and any picture field.
            if (!string.IsNullOrEmpty(pic_Content_key))
            {
                if (needSubQuery)
                {
                    //pic
                    sqlForPic = string.Format("delete from ES_CasePic a where exists (select * from {0} where {1} and {2}.{3}=a.RcId and ({4}))",
                        //关联表
                        from_MainDataOnly,
                        //源表,规则描述
                        whereCond,
                        //源表之联接条件
                        ts1, _sysFldName(CESEnum_SysFld.sysRcId), pic_Content_key);
                }
                else
                {
                    sqlForPic = string.Format("delete a from {0},ES_CasePic a where {1} and {2}.{3}=a.RcId and ({4})",
                        //关联表
                        from_MainDataOnly,
                        //源表,规则描述
                        whereCond,
                        //源表之联接条件
                        ts1, _sysFldName(CESEnum_SysFld.sysRcId), pic_Content_key);
                }
            }
            // The same pattern is used for link fields against ES_CaseLink.
            if (!string.IsNullOrEmpty(link_Content_key))
            {
                if (needSubQuery)
                {
                    //link
                    sqlForLink = string.Format("delete from ES_CaseLink a where exists (select * from {0} where {1} and {2}.{3}=a.RcId and ({4}))",
                        //关联表
                        from_MainDataOnly,
                        //源表,规则描述
                        whereCond,
                        //源表之联接条件
                        ts1, _sysFldName(CESEnum_SysFld.sysRcId), link_Content_key);
                }
                else
                {
                    sqlForLink = string.Format("delete a from {0},ES_CaseLink a where {1} and {2}.{3}=a.RcId and ({4})",
                        //关联表
                        from_MainDataOnly,
                        //源表,规则描述
                        whereCond,
                        //源表之联接条件
                        ts1, _sysFldName(CESEnum_SysFld.sysRcId), link_Content_key);
                }
            }
            // System fields are added after the real fields; Dictionary.Add throws if a real field
            // already has one of these names.
            from_bak.Add(_sysFldName(CESEnum_SysFld.sysRtId), ts1 + "." + _sysFldName(CESEnum_SysFld.sysRtId));
            from_bak.Add(_sysFldName(CESEnum_SysFld.sysRcId), ts1 + "." + _sysFldName(CESEnum_SysFld.sysRcId));
            from_bak.Add(_sysFldName(CESEnum_SysFld.sysRn), ts1 + "." + _sysFldName(CESEnum_SysFld.sysRn));
            from_bak.Add(_sysFldName(CESEnum_SysFld.sysCn), ts1 + "." + _sysFldName(CESEnum_SysFld.sysCn));
            from_bak.Add(_sysFldName(CESEnum_SysFld.sysRc1), ts1 + "." + _sysFldName(CESEnum_SysFld.sysRc1));
            from_bak.Add(_sysFldName(CESEnum_SysFld.sysWiId), ts1 + "." + _sysFldName(CESEnum_SysFld.sysWiId));
            // Column names come from the dictionary keys and select expressions from its values.
            // It uses the same FROM list and condition as the delete, so it selects the rows the
            // delete targets.
            baksql = string.Format("insert into {0}({1}) select {2} from {3} where {4}",
                ts2,
                HashKey2String(from_bak, ","),
                Set2String_(from_bak, ",", false),
                from_MainDataOnly,
                whereCond);

            // The re-save select returns the record ids of the matched rows and is built only when
            // ReSave is set.
            if (ReSave)
            {
                sqlResave = string.Format("select {0}.{1} from {2} where {3}", ts1, _sysFldName(CESEnum_SysFld.sysRcId), from_MainDataOnly, whereCond);
            }
        }

        /// <summary>
        /// 初始化WhereExpr_
        /// </summary>
        private void _getSql_parseWhere(ref List<string> coWhere)
        {
            // With no filter, rows are matched only by the template condition.
            if (string.IsNullOrEmpty(FilterCond)) { return; }

            string parm = "";
            bool hasValue = false;


            // The filter is parsed as a boolean in a where context; parm receives the SQL text and
            // hasValue reports leftover input.
            _ParseExpression(ref m_oAllExpr, FilterCond, ClESRule.ESRuleDataType.esBool, ref parm, ref hasValue, "where");


            if (hasValue) //表达式未处理完
            {
                // Input left over after parsing is reported to the user with the filter text.
                throw new ESUserInputException(35857, FilterCond);
            }
            if (!string.IsNullOrEmpty(parm))
            {
                // Wrapping the part in brackets keeps an "or" inside it from mixing with the "and"
                // joins.
                coWhere.Add("(" + parm + ")");
            }
        }

        /// <summary>
        /// 形成规则描述
        /// </summary>
        /// <remarks>调用前需要将RtName等属性赋值</remarks>
        public void MakeDesc()
        {
            string sEnt = Environment.NewLine;

            // The text is built in order: trigger part, destination, filter present or absent,
            // then the where text on a new line.
            string desc = _makeDesc_uruleTrigger();
            desc += GetErrMsg(35809, RtNameDest, DtNameDest);

            if (string.IsNullOrEmpty(FilterCond))
            {
                desc += GetErrMsg(35804);
            }
            else
            {
                desc += GetErrMsg(35805);
            }
            string wherePart = _makeDesc_where();
            if (!string.IsNullOrEmpty(wherePart))
            {
                desc += sEnt + wherePart;
            }
            // desc is passed by ref so the exec-condition text can be added to it before it is
            // stored in the txt attribute.
            string execCondDesc = _makeDesc_ExecCond(ExecCond, ref desc);

            XmlElement oRuleNode = m_oXml.CreateElement("desc");
            oRuleNode.SetAttribute("txt", desc);
            if (!string.IsNullOrEmpty(DtNameDest))
            {
                // Highlights: destination table and template in red (255,0,0), where text and exec
                // condition in green (0,128,0).
                _makeDesc_newRGBNode(ref oRuleNode, DtNameDest, 255, 0, 0);
            }
            if (!string.IsNullOrEmpty(wherePart))
            {
                _makeDesc_newRGBNode(ref oRuleNode, wherePart, 0, 128, 0);
            }
            if (!string.IsNullOrEmpty(RtNameDest))
            {
                _makeDesc_newRGBNode(ref oRuleNode, RtNameDest, 255, 0, 0);
            }
            if (!string.IsNullOrEmpty(execCondDesc))
            {
                _makeDesc_newRGBNode(ref oRuleNode, execCondDesc, 0, 128, 0);
            }
            RuleDesc = oRuleNode.OuterXml;
        }

        internal XmlElement ToXml_(XmlDocument xml)
        {
            // Booleans are written as "1"/"0" and enums as integers. The destination is written by
            // table and template name, not by id.
            XmlElement xe = xml.CreateElement("Rule");
            xe.SetAttribute("RuleName", RuleName);
            xe.SetAttribute("RuleType", ((int)RuleType).ToString());
            xe.SetAttribute("FilterCond", FilterCond);
            xe.SetAttribute("Op", Op);
            xe.SetAttribute("AppOrder", AppOrder.ToString());
            xe.SetAttribute("DBType", ((int)DbType).ToString());
            xe.SetAttribute("DtNameDest", DtNameDest);
            xe.SetAttribute("RtNameDest", RtNameDest);
            xe.SetAttribute("UseIsNull", UseIsNull ? "1" : "0");
            xe.SetAttribute("AppHide", AppHide ? "1" : "0");
            xe.SetAttribute("AppMenu", AppMenu ? "1" : "0");
            xe.SetAttribute("AppVBA", AppVBA ? "1" : "0");
            xe.SetAttribute("UpdTmpCase", UpdTmpCase ? "1" : "0");
            xe.SetAttribute("UpdWfHisData", UpdWfHisData ? "1" : "0");
            xe.SetAttribute("RuleRemark", RuleRemark);
            xe.SetAttribute("ExecCond", ExecCond);
            xe.SetAttribute("ReSave", ReSave ? "1" : "0");
            return xe;
        }
    }
}
