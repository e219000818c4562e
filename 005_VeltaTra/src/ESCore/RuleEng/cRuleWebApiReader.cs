/*
 * Defines a rule that sends parameters to a web API and fills its response into a destination DT,
 * and turns those settings into an XML spec, a readable description and a stored XML form.
 * GetSpec_ is the main path: it calls _PreCompile, which resolves the destination table and can
 * rename DT and field references, then writes an optional request part (SQL from _getSql_Req) and
 * a response part (SQL from _getSql), and finally adjusts the response for match fields and cross
 * tables. Both SQL builders collect select, from, where, group by and having pieces into lists and
 * dictionaries, then join them into one statement. They share the base class's m_oXml document and
 * m_oExp parser, and each clears the collected expressions before it starts. Because of that
 * shared state, the request spec must be finished before the response SQL is built. MakeDesc and
 * ToXml_ only read the configured members.
 */
using System;
using System.Xml;

namespace ESCore.RuleEng
{
    /// <summary>
    /// 以Web Api为数据源
    /// </summary>
    public class cRuleWebApiReader : cRuleBase
    {
        /// <summary>
        /// Request-side fill items: each maps an expression to a web API parameter field. The
        /// constructor creates this collection and no shown code replaces it, so FillMannerReq
        /// never returns null after construction.
        /// </summary>
        private ESRuleApi_FillManner m_oFillMannerReq;
        /// <summary>
        /// Response-side fill set: how returned rows map onto destination DT fields, plus the
        /// destination table's name, id, style and match options. It is created in the constructor
        /// and filled in further by _PreCompile.
        /// </summary>
        private ESRuleQry_FillSet m_oFillManner;
        /// <summary>
        /// 填入模式。到Api使用模式。
        /// </summary>
        public ESRuleApi_FillManner FillMannerReq
        {
            get { return m_oFillMannerReq; }
        }

        /// <summary>
        /// 填入数据模式。
        /// </summary>
        public ESRuleQry_FillSet FillManner
        {
            get { return m_oFillManner; }
        }

        /// <summary>
        /// 所用DT
        /// </summary>
        public string Dts = "";
        /// <summary>
        /// 响应Dt
        /// </summary>
        public string Dts_Resp = "";
        /// <summary>
        /// 查询数据源DT之间的连接条件xml格式。
        /// </summary>
        public string JoinCond = "";
        /// <summary>
        /// 此规则由图标规则工具插入的变量存放处。
        /// </summary>
        public string InputVars = "";

        /// <summary>
        /// 目标Api的名字
        /// </summary>
        public string WebApiNameDest = "";
        /// <summary>
        /// 目标Api的Id
        /// </summary>
        public int WebApiIdDest;
        /// <summary>
        /// 目标Api
        /// </summary>
        public ESWebApi WebApiDest;

        /// <summary>
        /// DistinctResult
        /// </summary>
        public bool IsDistinct;
        /// <summary>
        /// Distinct restul from self DT values.
        /// </summary>
        public bool IsDistinctFromSelf;
        /// <summary>
        /// 轮询规则时间间隔
        /// </summary>
        public int HInterval;
        /// <summary>
        /// 时间间隔单位。通常为分钟或者小时。
        /// </summary>
        public CESEnum_TimeUnit IntervalUnit = CESEnum_TimeUnit.tuMinute;
        /// <summary>
        /// 起始条件的文本公式
        /// </summary>
        public string StartCondText = "";
        /// <summary>
        /// 结束条件的文本公式
        /// </summary>
        public string StopCondText = "";
        /// <summary>
        /// 结束条件判断点：规则执行前或规则执行后。
        /// </summary>
        public CESEnum_RuleQryStopCondJudgeAt StopCondJudgeAt;
        /// <summary>
        /// 返回的记录数取前N条记录。
        /// </summary>
        public int TopN;

        /// <summary>
        /// 执行此规则所需的条件公式
        /// </summary>
        public string ExecCondition = "";

        /// <summary>
        /// 是否启用Null锁。当起始条件为true时，本规则将加锁，一直到达到结束条件后，本规则解锁执行。
        /// </summary>
        public bool IsNullLock { get; set; }
        /// <summary>
        /// 是是否启用UnLock设置。
        /// </summary>
        public bool IsUnLock { get; set; }
        /// <summary>
        /// 起始条件规约文本
        /// </summary>
        public string StartCondSpec { get; internal set; }
        /// <summary>
        /// 结束条件的规约文本
        /// </summary>
        public string StopCondSpec { get; internal set; }
        /// <summary>
        /// 执行的条件的规约化文本
        /// </summary>
        public string ExecConSpec { get; internal set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public cRuleWebApiReader()
        {
            // Tags the rule type and creates both fill collections, so their counts and
            // enumerations can be used before anything is loaded into them.
            this.RuleType = Enum_RuleType.eRuleWebApiReader;
            m_oFillMannerReq = new ESRuleApi_FillManner();
            m_oFillManner = new ESRuleQry_FillSet();
        }

        /// <summary>
        /// 填入DT名字。
        /// </summary>
        public string DestTabLocalName
        {
            get
            {
                // Builds the local DT name from the destination table id that _PreCompile
                // resolves. For example, RttIdDest 510 gives "T510". A cross table also gets "_"
                // and the fill range head mark appended, for example "T510_1". Until _PreCompile
                // has run, RttIdDest still holds whatever value it had before.
                string sRt = "T" + m_oFillManner.RttIdDest.ToString();
                if (m_oFillManner.DestTabStyle == CESEnum_TabStyle.cross)
                    sRt += "_" + m_oFillManner.FillRngHeadMark();
                return sRt;
            }
        }

        /// <summary>
        /// 分错模式。此对象不直接设置，根据FillManner自动计算出来。实际是取FillManner的第一个Op。
        /// </summary>
        public Enum_RuleFillOp FillOp
        {
            get
            {
                // Starts from set-value mode and takes the op of the first item that is not a
                // match item, then stops the scan. A set-formula op counts as set-value. Items
                // [MatchWith, SetOption, SetVal] give SetOption. An empty fill set, or one with
                // only match items, gives SetVal.
                Enum_RuleFillOp opRt = Enum_RuleFillOp.esFillOpSetVal;
                foreach (ESRuleQry_FillItem itFill in FillManner)
                {
                    if (itFill.Op != Enum_RuleFillOp.esFillOpMatchWith)
                    {
                        if (itFill.Op == Enum_RuleFillOp.esFillOpSetFormula)
                        {
                            opRt = Enum_RuleFillOp.esFillOpSetVal; //如果是设置公式，认为是设置值模式。
                        }
                        else
                        {
                            opRt = itFill.Op;
                        }
                        break;
                    }
                }
                return opRt;
            }
        }


        //模板数据库端执行前，预装备。如安全检查、如某成员是否存在也在此处理。
        //此相当于平常所谓是编译。也是因为是数据库引擎无需编译了。
        /// <summary>
        /// 执行前编译
        /// </summary>
        protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            // The base initialisation gets the response DT list Dts_Resp, not Dts, so the response
            // tables are the ones loaded into RtTables for the lookups below.
            Init(st, Dts_Resp, "", replaceDtName, replaceFldNames);

            //先处理好目的表的相关信息。包括查找主表，存在主表，就确认主体表存在。
            //按填入方式的对象进行赋值，然后再以此名字进行确认是否存在此主体表，然后再赋值给相关属性。
            if (!string.IsNullOrEmpty(FillManner.DtNameDest))
            {
                // Looks up the destination table by name and copies its style and id into
                // FillManner. DestTabLocalName, FillRngHeadMark checks and every later use of
                // RttIdDest depend on these values. An unknown name throws a user input exception.
                // An empty name leaves the previous style and id unchanged.
                var rtt = RtTables.Item(FillManner.DtNameDest);
                if (rtt == null)
                    throw new ESUserInputException(
                        $"The filling-into table [{FillManner.DtNameDest}] does not exist.");
                FillManner.DestTabStyle = rtt.Style;
                FillManner.RttIdDest = rtt.Id;
            }


            // Renaming runs only when at least one replacement list is given. The called method
            // checks the same thing again, so it can also be called directly.
            if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
            {
                _ReplaceNameInContent(replaceDtName, replaceFldNames);
            }
        }

        /// <summary>
        /// 用新对象的名字替换掉旧对象名字。
        /// 在规则应用到客户环境中式，修改DT名字后，调用本方法，以转换规则中所使用的DT和字段名字。
        /// </summary>
        /// <param name="replaceDtName">指定新DT名字。如有多个DT以逗号分隔。</param>
        /// <param name="replaceFldNames">指定新字段名字。字符型。格式为dtname1.fname1@dtname2.fname2或dtrName.fldNameq1@dtrName.fldName2。</param>
        protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            // With no DT names and no field names to replace, nothing changes and the description
            // is not rebuilt.
            if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
            {
                return;
            }

            //各表达式属性
            base._ReplaceNameInContent(replaceDtName, replaceFldNames);

            // Both the response and the request fill sets carry their own expressions and DT
            // names, so each one has to be rewritten.
            FillManner.ReplaceName_(replaceDtName, replaceFldNames);
            FillMannerReq.ReplaceName_(replaceDtName, replaceFldNames);


            //执行条件。
            if (!string.IsNullOrEmpty(ExecCondition))
            {
                // Each condition text is rewritten only when it is non-empty. An empty condition
                // stays empty.
                ExecCondition = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, ExecCondition);
            }

            //起始条件。
            if (!string.IsNullOrEmpty(StartCondText))
            {
                StartCondText = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, StartCondText);
            }

            //结束条件
            if (!string.IsNullOrEmpty(StopCondText))
            {
                StopCondText = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, StopCondText);
            }

            //替换XML格式的连接条件。

            if (!string.IsNullOrEmpty(JoinCond))
            {
                // The join condition is XML: a root element whose children carry "left" and
                // "right" expression attributes. Each child is cast to XmlElement, so the root may
                // only hold element children. Loading it replaces whatever the shared m_oXml
                // document held before.
                m_oXml.LoadXml(JoinCond);
                XmlElement elJoin = m_oXml.DocumentElement;
                string sLeft = "";
                string sRight = "";

                foreach (XmlElement el in elJoin.ChildNodes)
                {
                    sLeft = el.GetAttribute("left");
                    sRight = el.GetAttribute("right");

                    var sNew = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, sLeft);
                    // An attribute is written back only when renaming changed it, which keeps
                    // unchanged attributes as they were.
                    if (sNew != sLeft)
                    {
                        el.SetAttribute("left", sNew);
                    }
                    sNew = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, sRight);
                    if (sNew != sRight)
                    {
                        el.SetAttribute("right", sNew);
                    }
                }

                // The rewritten root element is serialised back into JoinCond, the stored form of
                // the join condition.
                JoinCond = elJoin.OuterXml;
            }

            //DT组成。
            ChangDtNameWithNewOne_(ref Dts, replaceDtName, false);

            // The description text contains DT names and condition texts, so it is rebuilt after
            // renaming to show the new names.
            MakeDesc();
        }


        /// <summary>
        /// 获取该规则引用的规约文本。规则执行时使用，所以，存在一些执行前准备工作。如安全检查，变量替换值。
        /// </summary>
        /// <param name="st">当前连接可使用的Schema等信息</param>
        /// <param name="replaceDtName">指定新DT名字。如有多个DT以逗号分隔。</param>
        /// <param name="replaceFldNames">指定新字段名字。不规定格式。</param>
        /// <returns>失败返回空。</returns>
        internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            // Any exception from the steps below, including user input and duplicate-key errors,
            // is turned into an error through SetErr, and the method returns an empty string.
            try
            {
                //以下语句使用公式规约器获取最终的SQL表达式，再进行替换变量参数值。
                //拼凑XML规约文本规则规约。该文本规约将包含：参数定义、数据更新SQL、dt规约。SQL语句将是每个字段对应的SQL表达式+FROM+Where临时组成。
                //因为查询规则大部分时间返回一个单一结果记录集，因此，多个小SQL单独描述性能较高


                //获取每个字段更新公式对应的规约SQL。
                _PreCompile(st, replaceDtName, replaceFldNames);//必须先唤起，rtt名字等信息被设置上去了。
                // Root of the returned spec. The result looks like <specs><specReq .../>(response
                // spec)</specs>, where the request part appears only when request items exist.
                var xmlSpecRt = m_oXml.CreateElement("specs");




                string sSql = "";
                XmlElement elSpec = null;


                //--1、获取请求规约
                if (FillMannerReq.Count > 0)//请求不一定存在。如果是无参数的api请求响应
                {
                    // An API with no parameters has no request items and so gets no specReq
                    // element. usedb is set to "0" here, and the sql attribute is written only
                    // when _getSql_Req produced text.
                    elSpec = m_oXml.CreateElement("specReq");
                    xmlSpecRt.AppendChild(elSpec);
                    elSpec.SetAttribute("usedb", "0");
                    //临时SQL获取用
                    _getSql_Req(ref sSql);//临时sql获取
                    if (!string.IsNullOrEmpty(sSql))
                    {
                        elSpec.SetAttribute("sql", sSql);
                    }

                    //获取请求规约
                    getSpec_(ref elSpec, false, null);
                }



                //--2、获取响应规约
                sSql = "";
                // The response SQL is built after the request spec is complete. _getSql clears the
                // collected expression list, so building the response first would wipe the
                // expressions the request spec was made from.
                _getSql(ref sSql, st.dbmsType);


                // The response spec element is built from the response SQL. This is the element
                // that the match and cross-table steps below change.
                elSpec = getSpec_(sSql, false, 0, null);

                // With match items, the destination table and its match fields are added under
                // rtts, and the destination field id of each match item is added to the
                // comma-separated Rela.RelaRtfs list.
                if (FillManner.HasMatchOp)
                {
                    _getSpec_getParamRtts_MatchFld(ref elSpec);


                    foreach (ESRuleQry_FillItem item in FillManner)
                    {
                        if (item.Op == Enum_RuleFillOp.esFillOpMatchWith)
                        {
                            Pubfunc.f_appItemToList(item.RtfIdDest.ToString(), ref Rela.RelaRtfs, ",");
                        }
                    }
                }


                // The cross-table step can rewrite table aliases in a copy of the SQL. The sql
                // attribute is replaced only when that copy actually changed.
                var sSql2 = sSql;
                _getSpec_DealCrossTable(ref elSpec, ref sSql2);
                if (sSql2 != sSql)
                {
                    elSpec.SetAttribute("sql", sSql2);
                }

                // The response element is appended after any specReq element, so request-first
                // order is always kept.
                xmlSpecRt.AppendChild(elSpec);
                //最终的规约字符串
                return xmlSpecRt.OuterXml;
            }
            catch (System.Exception ex)
            {
                // The error text and the empty return tell the caller that building the spec
                // failed.
                SetErr("Error in cRuleQry.GetSpec_: " + ex.Message, CESEnum_ErrType.Customed);
                return "";
            }
        }

        /// <summary>
        /// 用哑指示交叉表中的字段，将该字段之数据生成在一个str1字段中，并返回一行记录集。
        /// 初始化的DT表定义中行、列或数据字段可能都存在。这里根据交叉表，按实际存在的指示符，按“存在行、列，存在行，存在列，不存在行、也不列”修改查询。
        /// </summary>
        /// <param name="specNode"></param>
        /// <param name="sql"></param>
        private void _getSpec_DealCrossTable(ref System.Xml.XmlElement specNode, ref string sql)
        {
            // For each cross-style table that has a t node in the spec, this finds out which kinds
            // of its fields (row head, column head, data) the rule refers to. It then rewrites the
            // table's alias in the SQL and the spec to match.
            int oRttId = 0;
            System.Xml.XmlElement elRtt;
            int oFldId = 0;
            string sFldName = "";

            //初始化的DT表定义中行、列或数据字段可能都存在。这里根据交叉表，按实际存在的指示符，按“存在行、列，存在行，存在列，不存在行、也不列”修改查询。
            foreach (ESRtTable itTab in RtTables)
            {
                if (itTab.Style == CESEnum_TabStyle.cross)
                {
                    oRttId = itTab.Id;
                    // Cross tables that the spec does not refer to have no rtts/t node and are
                    // skipped.
                    elRtt = Pubfunc.getNode(specNode, string.Format("rtts/t[@id='{0}']", oRttId));

                    if (elRtt != null)
                    {
                        bool blDataFldAsVar;
                        bool blRowFldAsVar;
                        bool blColFldAsVar;

                        // The three flags describe the fields listed under this table's t node:
                        // row-head, column-head or normal data.
                        _getSpec_CrossFldAsFormVar(specNode, oRttId, out blDataFldAsVar, out blRowFldAsVar,
                            out blColFldAsVar);
                        // If no field of this table is listed, the SQL and the spec for it stay
                        // unchanged.
                        if (blDataFldAsVar || blRowFldAsVar || blColFldAsVar)
                        {
                            //只要有一个作为公式变量，则在规约时a.rn已经被转换为a.rn_rn或a.rn_cn。

                            if (!blDataFldAsVar)
                            {
                                // sOri is this rule's temp-table alias for the cross table. Every
                                // rewrite below replaces text that starts with it.
                                string sOri = RulePubFunc.GetTabAlias_(enum_fromTableType.tbTempTable, this.RtId, oRttId);
                                //如果是行头或列头模式，则生成的是a.rn_rn或a.rn_cn，而不是纯粹的a.rn
                                //所以需要在sql上检查，当行头或列头存在且数据不作为公式变量时，执行该替换
                                string sTarget = "";
                                // Only row-head fields are used: every occurrence of the alias
                                // becomes alias_rn, and the t node is marked headMark 1.
                                if (blRowFldAsVar && !blColFldAsVar)
                                {
                                    sTarget = sOri + "_rn";
                                    sql = sql.Replace(sOri, sTarget);
                                    // The node is looked up again by the same id before it is
                                    // marked, and the mark is set only if the node is found.
                                    elRtt = Pubfunc.getNode(specNode, string.Format("rtts/t[@id='{0}']", oRttId));
                                    if (elRtt != null)
                                    {
                                        elRtt.SetAttribute("headMark", "1");
                                    }
                                }

                                // Only column-head fields are used: the alias becomes alias_cn,
                                // and the node is marked headMark 2.
                                if (blColFldAsVar && !blRowFldAsVar)
                                {
                                    sTarget = sOri + "_cn";
                                    sql = sql.Replace(sOri, sTarget);
                                    elRtt = Pubfunc.getNode(specNode, string.Format("rtts/t[@id='{0}']", oRttId));
                                    if (elRtt != null)
                                    {
                                        elRtt.SetAttribute("headMark", "2");
                                    }
                                }

                                // Both row-head and column-head fields are used: the single t node
                                // is replaced by two nodes with the same id and name. One is
                                // marked headMark 1 for the row side and one headMark 2 for the
                                // column side. Each field moves to the side it belongs to.
                                if (blRowFldAsVar && blColFldAsVar)
                                {
                                    //将RTT换成两个。
                                    System.Xml.XmlElement elRtts = Pubfunc.getNode(specNode, "rtts");
                                    // The original node is taken out of rtts, but its children are
                                    // still readable. The loop below moves them into the two new
                                    // nodes.
                                    elRtts.RemoveChild(elRtt);

                                    //增加a_rn或a_cn。
                                    System.Xml.XmlElement elRt1 = m_oXml.CreateElement("t");
                                    elRt1.SetAttribute("id", oRttId.ToString());
                                    elRt1.SetAttribute("name", itTab.Name);
                                    elRt1.SetAttribute("headMark", "1");
                                    // The row-side node gets cn="1"; the column-side node below
                                    // gets rn="1".
                                    elRt1.SetAttribute("cn", "1"); //被作为公式变量使用才在此开创。

                                    elRtts.AppendChild(elRt1);
                                    System.Xml.XmlElement elRt2 = m_oXml.CreateElement("t");
                                    elRt2.SetAttribute("id", oRttId.ToString());
                                    elRt2.SetAttribute("name", itTab.Name);
                                    elRt2.SetAttribute("headMark", "2");
                                    elRt2.SetAttribute("rn", "1"); //被作为公式变量使用才在此开创。
                                    elRtts.AppendChild(elRt2);

                                    //将t中的rn、cn，全部转移过来。
                                    string sAliasNew = "#t" + oRttId.ToString();
                                    // The loop runs backwards because AppendChild moves each node
                                    // out of elRtt's child list. Going forwards would skip the
                                    // sibling that slides into the freed index.
                                    for (int i = elRtt.ChildNodes.Count - 1; i >= 0; i--)
                                    {
                                        var elMem = (System.Xml.XmlElement)elRtt.ChildNodes[i];

                                        //额外的行号和列号字段，两个结果模式都放上。
                                        oFldId = Pubfunc.getNodeAttr(elMem, "id", 0);
                                        sFldName = Pubfunc.getNodeAttr(elMem, "name");

                                        //转移fld节点
                                        if (oFldId == 0 && sFldName == "rn")
                                        {
                                            // The row-number pseudo field (id 0, name rn) goes to
                                            // the row-side node. Its SQL references are rewritten
                                            // to a temporary "#t<id>_rn" prefix so that the
                                            // blanket replacement after the loop leaves them
                                            // alone.
                                            elRt1.AppendChild(elMem);
                                            //修改原始语句中的rn
                                            sql = sql.Replace(sOri + ".rn", sAliasNew + "_rn" + ".rn");
                                        }

                                        // The column-number pseudo field goes to the column-side
                                        // node and is renamed rn there. alias.cn in the SQL
                                        // becomes the temporary "#t<id>_cn.rn".
                                        if (oFldId == 0 && sFldName == "cn")
                                        {
                                            elRt2.AppendChild(elMem);
                                            elMem.SetAttribute("name", "rn");
                                            sql = sql.Replace(sOri + ".cn", sAliasNew + "_cn" + ".rn");
                                        }

                                        //转移rtf节点
                                        if (itTab.Fields.ContainsId(oFldId))
                                        {
                                            // A real field moves to the row-side or column-side
                                            // node according to its HeadMark. Its F<id> reference
                                            // is pointed at the matching temporary prefix, for
                                            // example alias.F12 becoming "#t510_rn.F12" for table
                                            // 510.
                                            if (itTab.Fields.ItemById(oFldId).HeadMark == (int)CESEnum_DtHeadMark.dtExistRowHead)
                                            {
                                                elRt1.AppendChild(elMem);
                                                sql = sql.Replace(sOri + ".F" + oFldId.ToString(), sAliasNew + "_rn" +
                                                                                                   ".F" +
                                                                                                   oFldId.ToString());
                                            }

                                            if (itTab.Fields.ItemById(oFldId).HeadMark ==
                                                (int)CESEnum_DtHeadMark.dtExistColHead)
                                            {
                                                elRt2.AppendChild(elMem);
                                                sql = sql.Replace(sOri + ".F" + oFldId.ToString(), sAliasNew + "_cn" +
                                                                                                   ".F" +
                                                                                                   oFldId.ToString());
                                            }
                                        }
                                    }

                                    //将原来引用t的地方全部替换
                                    sql = sql.Replace(sOri, sOri + "_rn," + sOri + "_cn");

                                    // After the remaining plain occurrences of the alias have
                                    // become the pair "alias_rn,alias_cn", the temporary "#t<id>"
                                    // prefix is turned back into the real alias. Field references
                                    // therefore end up as alias_rn.F12 or alias_cn.rn.
                                    sql = sql.Replace(sAliasNew, sOri);
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// 获取参与响应规约的交叉表，行列头是否作为公式变量，作为公式变量的话，将a.rn、a.cn改成a.rn_rn、a.cn_cn。
        /// 插入到sql返回交叉表中的规则sql。
        /// </summary>
        /// <param name="specNode"></param>
        /// <param name="rttId"></param>
        /// <param name="dataFldAsVar"></param>
        /// <param name="rowFldAsVar"></param>
        /// <param name="colFldAsVar"></param>
        /// <returns>失败返回空。调此方法前，针对每个交叉表均进行确认。</returns>
        private void _getSpec_CrossFldAsFormVar(System.Xml.XmlElement specNode, int rttId, out bool dataFldAsVar,
            out bool rowFldAsVar, out bool colFldAsVar)
        {
            // All three flags start false. They stay false if the spec has no t node for the
            // table, or if RtTables has no table with that id.
            dataFldAsVar = false;
            rowFldAsVar = false;
            colFldAsVar = false;
            /*
             *
             * 规约xml格式样例：cRuWErFillFromQry.getParamRtts_MatchFld
            <rtts>
                <t id="510" name="deptAaa">
                    <f id="0" name="rn"/>
                    <f id="11019" name="F11019"/>
                </t>
            </rtts>
             */

            XmlElement elRtt = null;
            elRtt = Pubfunc.getNode(specNode, string.Format("rtts/t[@id='{0}']", rttId));
            if (elRtt == null)
            {
                return;
            }

            ESRtTable rtt = RtTables.ItemById(rttId);
            if (rtt == null)
            {
                return;
            }

            int oId;
            ESRtField rtf = null;
            foreach (XmlElement el in elRtt.ChildNodes)
            {
                // Pseudo fields with id 0 (rn, cn) are skipped. Every other id is looked up in the
                // table's fields, and its HeadMark sets one of the flags. Once a flag is true it
                // stays true, so one row-head field is enough to set rowFldAsVar.
                oId = Pubfunc.getNodeAttr(el, "id", 0);
                if (oId != 0)
                {
                    rtf = rtt.Fields.ItemById(oId);
                    rowFldAsVar = rowFldAsVar || rtf.Id != 0 && rtf.HeadMark == (int)CESEnum_DtHeadMark.dtExistRowHead;
                    colFldAsVar = colFldAsVar || rtf.Id != 0 && rtf.HeadMark == (int)CESEnum_DtHeadMark.dtExistColHead;
                    dataFldAsVar = dataFldAsVar || rtf.Id != 0 && rtf.HeadMark == (int)CESEnum_DtHeadMark.dtNormal;
                }
            }
        }

        /// <summary>
        /// 获取分配到匹配模式列的匹配条件。每个用and分隔。形如" b.F12= a.F12 and  b.F13= a.F13"。未找到返回空字符串。
        /// </summary>
        /// <returns></returns>
        private string getMatchRtfIds()
        {
            // Joins one equality per match item with " and ". oNum only records that an item has
            // already been added. Match ids 12 and 13 give " b.F12= a.F12 and  b.F13= a.F13". With
            // no match items the result is an empty string.
            string sRt = "";
            long oNum = 0;
            string strTmp;
            foreach (ESRuleQry_FillItem itFill in FillManner)
            {
                if (itFill.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    strTmp = itFill.RtfIdDest.ToString();
                    if (oNum != 0)
                    {
                        sRt += " and ";
                    }

                    sRt += " b.F" + strTmp + "= a.F" + strTmp;

                    oNum = 1;
                }
            }

            return sRt;
        }

        /// <summary>
        /// 指定查询结果字段要分配到的字段。如果该字段被标记为作为匹配项，则进一步获取匹配的字段的本地查询结果集字段名字。如果该字段不用于匹配模式，则不作处理。
        /// </summary>
        /// <returns></returns>
        private void _getSpec_getParamRtts_MatchFld(ref XmlElement specNode)
        {
            /*
             *
             *本函数处理如：
             *<rtts>
             * <t id="44432" name="order1" rcId="M1">
             * <f id="0" name="rn"/>
             * <f id="0" name="d2_id"/>
             * </t>
             *</rtts>
             **/


            XmlElement elRtts = (System.Xml.XmlElement)specNode.SelectSingleNode("rtts");
            // An rtts container is created if the spec element has none, so the destination table
            // node always has a parent.
            if (elRtts == null)
            {
                elRtts = m_oXml.CreateElement("rtts");
                specNode.AppendChild(elRtts);
            }

            // The destination table node is found by RttIdDest, which _PreCompile set, or created
            // with that id and DtNameDest.
            int oRttId = FillManner.RttIdDest;
            XmlElement elRtt = Pubfunc.getNode(elRtts, string.Format("t[@id='{0}']", oRttId));
            if (elRtt == null)
            {
                elRtt = m_oXml.CreateElement("t");
                elRtt.SetAttribute("id", oRttId.ToString());
                elRtt.SetAttribute("name", FillManner.DtNameDest);
                elRtts.AppendChild(elRtt);
            }

            //添加行号
            System.Xml.XmlElement el = null;
            // The row-number pseudo field (id 0, name rn) is appended to the destination node.
            el = m_oXml.CreateElement("f");
            el.SetAttribute("id", "0");
            el.SetAttribute("name", "rn");
            elRtt.AppendChild(el);

            //如果是交叉表，且是作为列头模式，则加个列号。
            if (FillManner.DestTabStyle == CESEnum_TabStyle.cross
                && FillManner.FillRngHeadMark() == (int)CESEnum_DtHeadMark.dtNormal)
            {
                // A cross destination whose fill range is the normal data area also needs the
                // column number, so a cn pseudo field is added as well.
                el = m_oXml.CreateElement("f");
                el.SetAttribute("id", "0");
                el.SetAttribute("name", "cn");
                elRtt.AppendChild(el);
            }

            int oFldId = 0;
            foreach (ESRuleQry_FillItem itFill in FillManner)
            {
                if (itFill.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    //获取此字段查询结果集中的名字和是存在。如果已经存在，不作处理。

                    oFldId = itFill.RtfIdDest;

                    // A match field is added only when no f with the same id is present yet, so
                    // repeated match fields give one entry.
                    if (Pubfunc.getNode(elRtt, string.Format("f[@id='{0}']", oFldId)) == null)
                    {
                        el = m_oXml.CreateElement("f");
                        el.SetAttribute("id", oFldId.ToString());
                        el.SetAttribute("name", itFill.FldName);
                        elRtt.AppendChild(el);
                    }
                }
            }
        }

        /// <summary>
        /// 规则转换成Sql。该Sql为非使用临时表的题型。所以可用于前端调试的最终部署。
        /// </summary>
        /// <param name="finalSql">生成的sql</param>
        /// <param name="dbms">数据库类型</param>
        /// <returns>报错抛异常</returns>
        private void _getSql(ref string finalSql, CLDBCommon.DBMSTypes dbms)
        {


            // The statement is built from these collections. hSel maps output aliases to SQL
            // expressions, and hFrom maps tables to aliases. The dictionaries reject duplicate
            // keys.
            var hSel = new System.Collections.Generic.Dictionary<string, string>(); //select字段
            var hFrom = new System.Collections.Generic.Dictionary<string, string>(); //from的表
            var coWhere = new System.Collections.Generic.List<string>(); //where重要包含连接条件
            var coHaving = new System.Collections.Generic.List<string>(); //having
            var hGroupBy = new System.Collections.Generic.List<string>(); //group by
            var coOrderBy = new System.Collections.Generic.List<string>(); //order by

            // Clears the expressions collected by an earlier build. Any spec that relied on them
            // must already have been produced.
            ClearAllExpr_();//先清除所有表达式信息。

            // Collects the related DTs before the fill items and the from list are worked out.
            _getRelaDts();//获得关联的DT。生成关联信息。

            //填充字段、规则组成部分解析并获取目标dt清单
            _getSql_parseFillManner(ref hSel, ref coOrderBy);

            //form表
            getSql_getFrom(ref hFrom, true, null);

            //where子句连接、规则组成部分解析。主要是连接的多个表间关系，样式为：a.rn=b.rn+1
            _getSql_parseParentRela(ref coWhere, ref coHaving, hFrom, dbms);

            //处理特殊的系统变量sysXXXX，必须在上一步处理where之后。
            getSql_procSysVar_case(ref hFrom, ref coWhere);

            //主体表的附加空行规则组成部分where weiyi IdInParentTab=主体表.weiyi。如果每一个主体表都有相应的空行才执行该where。
            getSql_getJoinApiTabRcId(ref coWhere, hFrom, this.WebApiDest);

            //group by字段处理。
            var blRt = false;
            // getSql_getGroupBy fills hGroupBy; its boolean result is not used here.
            getSql_getGroupBy(ref blRt, ref hGroupBy);

            // On Access, when unmatched rows are not to be filled, the destination temp table is
            // joined in and the match conditions go into where or having. The FillIfNotMatch case
            // is handled instead by _getSql_fillNotMatched, so for one rule only one of the two
            // paths applies.
            if (FillManner.HasMatchOp && FillManner.FillIfNotMatch == false && DbType == CLDBCommon.DBMSTypes.msAccess)
            {
                //将匹配部分二次修改。该结果的目的是与查询数据源完全匹配。与目标DT没有关系。
                //将匹配项作为主干。
                _getSql_getMatchSpec(ref hSel, ref hFrom, ref coWhere, ref coHaving, ref hGroupBy);
            }


            //处理关联条件。
            string JoinCondSql = _getSql_JoinCondSql(hFrom, coWhere);




            //构造SQL语句
            var sSql = "select";
            // DISTINCT goes before TOP, which gives "select distinct top N ...".
            if (IsDistinct)
            {
                sSql += " distinct";
            }

            // Every DBMS except msSqlViaDAO gets TOP here. msSqlViaDAO gets LIMIT at the very end
            // instead. TopN 10 gives "select top 10 ..." or "... limit 10".
            if (TopN > 0 && dbms != CLDBCommon.DBMSTypes.msSqlViaDAO)
            {
                sSql = $"{sSql} top {TopN}";
            }

            // The select list comes from hSel, joined with commas. Aliases are attached with " as
            // ".
            sSql = $"{sSql} {Set2String_(hSel, ",", true, " as ")}";


            if (hFrom.Count > 0)
            {
                // Table aliases in from use " as " only on Access; other DBMS types use a plain
                // space.
                sSql =
                    $"{sSql} from {Set2String_(hFrom, ",", true, (DbType == CLDBCommon.DBMSTypes.msAccess ? " as " : " "))}";
            }

            if (!string.IsNullOrEmpty(JoinCondSql))
            {
                // The join-condition SQL follows the from list after a comma. If there is no from
                // list, it starts the from clause itself.
                sSql = $"{sSql}{(hFrom.Count == 0 ? " from " : ", ")}{JoinCondSql}";
            }

            // Where items are joined with " and ", so each list entry is one complete condition.
            if (coWhere.Count > 0)
            {
                sSql = $"{sSql} where {Set2String_(coWhere, " and ")}";
            }

            if (hGroupBy.Count > 0)
            {
                sSql = $"{sSql} group by {Set2String_(hGroupBy, ",")}";
            }

            if (coHaving.Count > 0)
            {
                sSql = $"{sSql} having {Set2String_(coHaving, " and ")}";
            }

            //如果没有匹配到记录，填入空行。改成这样：select a.*,nvl(b.rn,0) as b.rn from ([原始语句]) a left outer join DT b on a.匹配字段=b.匹配字段
            _getSql_fillNotMatched(ref sSql, ref coOrderBy);

            // Order by is added after the possible wrapping by _getSql_fillNotMatched, so it sorts
            // the outer query. Its items were prefixed with "a." for that case.
            if (coOrderBy.Count > 0)
            {
                sSql = $"{sSql} order by {Set2String_(coOrderBy, ",")}";
            }

            // LIMIT comes after ORDER BY, at the end of the statement, for the DBMS type that
            // cannot use TOP.
            if (TopN > 0 && dbms == CLDBCommon.DBMSTypes.msSqlViaDAO)
            {
                //不使用TOP的数据库，改用limit限定返回记录数。
                sSql = $"{sSql} limit {TopN}";
            }

            finalSql = sSql;
        }

        /// <summary>
        /// 主DT和副DT基于交叉匹配字段的交叉结果集与主DT进行左连接。
        /// 主DT没有经过任何处理的情况下，刚加入的字段应被填1（有效记录标志）。
        /// 当存在select distinct时，这种方法无效。不过规则设计时已经禁止了distinct的设置。
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="orderBy"></param>
        private void _getSql_fillNotMatched(ref string sql, ref System.Collections.Generic.List<string> orderBy)
        {
            // Wrapping needs match items, FillIfNotMatch turned on and an Access database. If any
            // of these is missing, the SQL and the order list stay unchanged.
            if (!FillManner.HasMatchOp)
            {
                return;
            }

            if (!FillManner.FillIfNotMatch)
            {
                return;
            }

            //此种方式有的数据库不支持，此处暂时只支持access。
            if (DbType != CLDBCommon.DBMSTypes.msAccess)
            {
                return;
            }

            var sMatchFld = "";
            // Builds one equality per match item, joined with " and ". Match id 12 gives
            // "a.F12=b.F12".
            foreach (ESRuleQry_FillItem itFill in FillManner)
            {
                if (itFill.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    if (!string.IsNullOrEmpty(sMatchFld))
                    {
                        sMatchFld += " and ";
                    }

                    sMatchFld += string.Format("a.F{0}=b.F{1}", itFill.RtfIdDest.ToString(),
                        itFill.RtfIdDest.ToString());
                }
            }

            //select a.*,nvl(b.rn,0) as rn from (${内部的原始Select语句}) a left join DT as b on ([Left]=[Right] and ...)
            sql =
                $"select a.*,{SqlHelper.IsNullFunc(DBMSType2)}(b.rn,0) as rn from ({sql}) a left outer join {getTabAlias_(enum_fromTableType.tbTempTable, FillManner.RttIdDest, "")} b on {sMatchFld}";

            // The original statement is now the subquery aliased "a", so each order item gets "a."
            // in front. For example "[F12] desc " becomes "a.[F12] desc ".
            for (var i = 0; i < orderBy.Count; i++)
            {
                orderBy[i] = "a." + orderBy[i];
            }
        }

        /// <summary>
        /// 获取查询语句的各个部分语句。
        /// </summary>
        /// <param name="hSel">填入项字典，key为字段别名。string为sql表达式。</param>
        /// <param name="orderBy"></param>
        /// <returns>--</returns>
        private void _getSql_parseFillManner(ref System.Collections.Generic.Dictionary<string, string> hSel,
            ref System.Collections.Generic.List<string> orderBy)
        {
            // For each fill item, the expression is verified, turned into SQL, added to the select
            // list, recorded as a "select" expression, and can add an order item.
            var sTmpExpr = ""; //临时表达式规约xml
            var sTmpSpec = ""; //临时表达式规约。
            var sFinalSql = ""; //最终单表达式转换一句sql？
            var sFldName = ""; //填入的表字段名字
            var sFrmWx = ""; //分组条件部分

            var oBaseType = CESEnum_BaseType.esBaseTypeString;
            var oDataType = ClESRule.ESRuleDataType.DT_EXP;


            //>>--以Score模式为例，先遍历各个FillManager，获取dt及列的名字
            foreach (ESRuleQry_FillItem itFill in FillManner)
            {
                // A set-formula item is parsed as a string whatever its BaseType is. Other items
                // use their own BaseType, cast directly to the rule data type.
                if (itFill.Op == Enum_RuleFillOp.esFillOpSetFormula)
                {
                    oBaseType = CESEnum_BaseType.esBaseTypeString;
                }
                else
                {
                    oBaseType = itFill.BaseType;
                }

                oDataType = (ClESRule.ESRuleDataType)oBaseType;

                //--解析目标公式得到规约及原始公式
                if (!m_oExp.Verify(oDataType, itFill.Expr, ref sTmpSpec))
                {
                    // A verify failure and a GetSpec failure both throw the parser's message as
                    // user input errors, which ends the whole SQL build.
                    throw (new ESUserInputException(m_oExp.ErrDescription));
                }

                if (!m_oExp.GetSpec(sTmpSpec, (int)DbType, ref sTmpExpr, ref sFinalSql, ref sFrmWx, false))
                {
                    throw (new ESUserInputException(m_oExp.ErrDescription));
                }
                // The item keeps its final SQL. _getSql_getMatchSpec later uses it as the right
                // side of match conditions, so this method has to run first.
                itFill.FinalSql = sFinalSql;

                sFldName = _getSpec_fldAlias(itFill);

                // On a cross destination with a normal fill range, match items stay out of the
                // select list and only act as conditions.
                if (FillManner.DestTabStyle == CESEnum_TabStyle.cross
                    && FillManner.FillRngHeadMark() == (int)CESEnum_DtHeadMark.dtNormal
                    && itFill.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    //忽略，此时交叉匹配字段作为where子语句条件。匹配字段在填充之前的匹配中起作用。
                }
                else
                {
                    // The key is the item's bracketed field alias. Two items with the same
                    // destination field id throw on the duplicate key.
                    hSel.Add(sFldName, sFinalSql); //加入到select子句中
                }


                //保存引用的字段
                var el = m_oXml.CreateElement("fld");
                // The element is created before LoadXml swaps the shared document's content. The
                // parsed expression root is then moved under it.
                el.SetAttribute("finalSql", sFinalSql);
                m_oXml.LoadXml(sTmpExpr);
                el.AppendChild(m_oXml.DocumentElement);
                AddExpr_(el, "select");


                //这里需要对填充的字段进行检查，存在分组函数，无论单行单列，都执行分组填充。
                if (!FillManner.HasGrpFunc)
                {
                    // Once any fill expression has a group function, HasGrpFunc stays true, and
                    // later items are not checked again.
                    FillManner.HasGrpFunc = checkHasGrpFunc_(el);
                }

                //比如目标dt rowindex是个递增序列，则需对源查询结果集进行排序设置。
                if (string.IsNullOrEmpty(FillManner.DropdownOrdBy) && itFill.Ord != CESEnum_OrdType.eOrdNone)
                {
                    // Per-item ordering is used only when no dropdown order is set. An item for
                    // field 12 with descending order adds its alias followed by " desc ".
                    orderBy.Add(sFldName + (itFill.Ord == CESEnum_OrdType.eOrderByDesc ? " desc " : ""));
                }
            }

            //>>--以Score模式为例，如果fillItem只有scoreItem，则继续解析sort字段，以免分数相同而排序结果无序。
            if (FillOp == Enum_RuleFillOp.esFillOpSetOption || FillOp == Enum_RuleFillOp.esFillOpEditOption)
            {
                // Option-type fill modes can sort by a separate dropdown expression. That
                // expression is parsed like a fill item, and its SQL serves as both the select key
                // and the value.
                if (!string.IsNullOrEmpty(FillManner.DropdownOrdBy))
                {
                    //--解析目标公式得到规约及原始公式
                    oDataType = (ESRuleDataType)_getFldBaseType(FillManner.DropdownOrdBy);
                    if (!m_oExp.Verify(oDataType, FillManner.DropdownOrdBy, ref sTmpSpec))
                    {
                        throw (new ESUserInputException(m_oExp.ErrDescription));
                    }

                    if (!m_oExp.GetSpec(sTmpSpec, (int)DbType, ref sTmpExpr, ref sFinalSql, ref sFrmWx, false))
                    {
                        throw (new ESUserInputException(m_oExp.ErrDescription));
                    }

                    // The final SQL text is used as its own alias, so the order item refers to
                    // exactly the selected expression.
                    sFldName = sFinalSql;
                    hSel.Add(sFldName, sFldName); //加入到select子句中

                    //保存引用的字段
                    //无需加入到fill/exp节点中。

                    orderBy.Add(sFldName + (FillManner.DropdownOrd == CESEnum_OrdType.eOrderByDesc ? " desc" : ""));
                }
            }
        }

        /// <summary>
        /// 该表达式得到的值所填入的字段名字。如果公式没有加入as，则
        /// 填入sql文本返回面英文状态下的合法字段名字。本方法已经增加了括号。
        /// </summary>
        private string _getSpec_fldAlias(ESRuleQry_FillItem fillItem)
        {
            // Names the output column "F" plus the destination field id, wrapped by
            // AddSquareBrackets for DBMSType2. Id 12 gives the bracketed form of "F12".
            return SqlHelper.AddSquareBrackets("F" + fillItem.RtfIdDest.ToString(), DBMSType2);
        }
        /// <summary>
        /// 解析主子连接条件和过滤条件。
        /// 条件中可引用虚拟表以及真实的dms表。
        /// 本方法对过滤条件和连接条件进行合并解析。
        /// </summary>
        /// <param name="coWhere"></param>
        /// <param name="coHaving"></param>
        /// <returns>--</returns>
        private void _getSql_parseWhere(ref System.Collections.Generic.List<string> coWhere,
            ref System.Collections.Generic.List<string> coHaving)
        {
            // Nothing is added when both the filter and the join condition are empty.
            if (string.IsNullOrEmpty(FilterCond) && string.IsNullOrEmpty(JoinCond))
            {
                return;
            }

            //更改逻辑运算符为给定的
            m_oExp.FormDataIn = (int)enum_formDataIn.formDataInVirtual;

            //--已经是管理治理器支持的规约字符串，直接解析
            var oDataType = ClESRule.ESRuleDataType.DT_LOGIC;
            string sExp = "";
            string sSpec = "";
            string sFinalSql = "";
            string sFrmWx = "";

            // Filter and join conditions are combined into one logical expression and parsed
            // together.
            string sExpCB = _CombineFilterAndJoin(FilterCond, this.JoinCond);
            if (!m_oExp.Verify(oDataType, sExpCB, ref sSpec))
            {
                // A verify failure is reported as a user input error. A later GetSpec failure is
                // raised as a program exception instead.
                throw (new ESUserInputException(m_oExp.ErrDescription));
            }

            //上一个Verify返回的为Spec格式。
            if (!m_oExp.GetSpec(sSpec, (int)DbType, ref sExp, ref sFinalSql, ref sFrmWx, true))
            {
                // The spec came from a successful Verify, so a GetSpec failure here is treated as
                // an internal error, not a user error.
                throw (new ESProgException("Error in getSql_parseWhere_"));
            }

            //表达式中不可引用DT、TAB表引用字段，故不需判断from
            if (!string.IsNullOrEmpty(sFinalSql))
            {
                // Plain conditions go to where and group-function conditions go to having. Empty
                // parts add nothing.
                coWhere.Add(sFinalSql);
            }

            if (!string.IsNullOrEmpty(sFrmWx))
            {
                coHaving.Add(sFrmWx);
            }

            //有错误，还继续执行下去，让这种错误体现到调用者那里处理。
            AddExpr_(sExp, "where");
        }

        /// <summary>
        /// 解析主子连接条件
        /// 虚拟表
        /// 本方法对连接条件进行合并解析。
        /// </summary>
        /// <param name="coWhere"></param>
        /// <param name="coHaving"></param>
        /// <param name="hFrom">组建出的from子句中的表和对应的别名。</param>
        /// <returns>--</returns>
        private void _getSql_parseParentRela(ref System.Collections.Generic.List<string> coWhere,
            ref System.Collections.Generic.List<string> coHaving,
            System.Collections.Generic.Dictionary<string, string> hFrom, CLDBCommon.DBMSTypes dbms)
        {
            //先从响应里边过滤掉不在FROM子句中的表。如选择了DB1的表，则DB2可能有表被选中的，而其中被选中的表可能消失了。
            var oUsedTabs = new ESWebApiTabs();
            // Only response tables whose bracketed names are already in hFrom are used, so the
            // from list has to be built before this call.
            foreach (ESWebApiTab itTab in WebApiDest.ResponseTabs)
            {
                if (hFrom.ContainsKey(SqlHelper.AddSquareBrackets(itTab.TabName, dbms)))
                {
                    oUsedTabs.Add(itTab);
                }
            }

            // With no response table in the from list, no parent relation is added.
            if (oUsedTabs.Count == 0)
            {
                //未选中任何表。
                return;
            }

            // The API supplies the parent-child relation text for the response tables in use. An
            // empty relation adds nothing.
            string sJoin = WebApiDest.GetParentRela(oUsedTabs);
            if (string.IsNullOrEmpty(sJoin))
            {
                return;
            }
            //--1、关联条件的解析
            //更改逻辑运算符为给定的
            m_oExp.FormDataIn = (int)enum_formDataIn.formDataInVirtual;

            //--已经是管理治理器支持的规约字符串，直接解析
            var oDataType = ClESRule.ESRuleDataType.DT_LOGIC;
            string sExp = "";
            string sSpec = "";
            string sFinalSql = "";
            string sFrmWx = "";

            // The relation text is converted by getSql_ParseJoin_ and then checked as a logical
            // expression.
            string sExpCB = getSql_ParseJoin_(sJoin);
            if (!m_oExp.Verify(oDataType, sExpCB, ref sSpec))
            {
                throw (new ESUserInputException(m_oExp.ErrDescription));
            }

            //上一个Verify返回的为Spec格式。
            if (!m_oExp.GetSpec(sSpec, (int)DbType, ref sExp, ref sFinalSql, ref sFrmWx, true))
            {
                // GetSpec failure on an already verified spec is raised as a program exception.
                throw (new ESProgException("Error in _getSql_parseParentReal"));
            }

            //表达式中不可引用DT、TAB表引用字段，故不需判断from
            if (!string.IsNullOrEmpty(sFinalSql))
            {
                coWhere.Add(sFinalSql);
            }

            if (!string.IsNullOrEmpty(sFrmWx))
            {
                coHaving.Add(sFrmWx);
            }

            //有错误，还继续执行下去，让这种错误体现到调用者那里处理。
            AddExpr_(sExp, "where");
        }

        /// <summary>
        /// 用填入的DT即匹配中的a组成虚拟的b表，并据此修改查询语句的各部分。
        /// </summary>
        /// <param name="hSel"></param>
        /// <param name="hFrom"></param>
        /// <param name="coWhere"></param>
        /// <param name="coHaving"></param>
        /// <param name="hGroupBy"></param>
        private void _getSql_getMatchSpec(ref System.Collections.Generic.Dictionary<string, string> hSel,
            ref System.Collections.Generic.Dictionary<string, string> hFrom,
            ref System.Collections.Generic.List<string> coWhere,
            ref System.Collections.Generic.List<string> coHaving,
            ref System.Collections.Generic.List<string> hGroupBy)
        {
            // Runs only when there are match items and unmatched rows are not to be filled.
            if (!FillManner.HasMatchOp)
            {
                return;
            }

            if (FillManner.FillIfNotMatch)
            {
                return;
            }

            // The alias of the destination temp table. It joins the query and supplies the rn (and
            // cn) of the matching rows.
            var sTabNameNew = getTabAlias_(enum_fromTableType.tbTempTable, FillManner.RttIdDest, "");

            //插入匹配的项目，最上层的select语句。该匹配结果包含关联的DT。
            var blAgainHasGrpFnAfterRltFnMgrOrFillNotMatched = FillManner.DestTabStyle ==
                                                               CESEnum_TabStyle.cross &&
                                                               FillManner.FillRngHeadMark() == (int)
                                                                   CESEnum_DtHeadMark.dtNormal;

            // The destination's rn is selected under the key "rn". When the query groups, it is
            // also added to the group by list so it can be selected.
            var sFldAlias = sTabNameNew + ".rn";
            hSel.Add("rn", sFldAlias);
            if (FillManner.HasGrpFunc || coHaving.Count > 0)
            {
                hGroupBy.Add(sFldAlias);
            }

            string sFldAlias2;
            // The column number is needed only for a cross destination whose fill range is the
            // normal data area.
            if (blAgainHasGrpFnAfterRltFnMgrOrFillNotMatched)
            {
                sFldAlias2 = sTabNameNew + ".cn";
                hSel.Add("cn", sFldAlias2);
                if (FillManner.HasGrpFunc || coHaving.Count > 0)
                {
                    hGroupBy.Add(sFldAlias2);
                }
            }

            //From
            if (!hFrom.ContainsKey(sTabNameNew))
            {
                // The destination temp table is added to from under its own name, once.
                hFrom.Add(sTabNameNew, sTabNameNew); //为了不与主体表有冲突，使用此名称，尽量看起来唯一一点。
            }

            var sLeft = "";
            var sRight = "";
            string sTp;
            //匹配条件加入
            foreach (ESRuleQry_FillItem itFill in FillManner)
            {
                if (itFill.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    // Left side: the destination temp-table field for this match item, wrapped by
                    // _AddIsNull when UseIsNull is set.
                    sLeft = sTabNameNew + ".F" + itFill.RtfIdDest.ToString();
                    if (UseIsNull)
                    {
                        _AddIsNull(itFill.BaseType, DBMSType2, ref sLeft);
                    }

                    // Right side: the item's final SQL from _getSql_parseFillManner. For example,
                    // final SQL "x.F7" and destination id 12 give "x.F7=<alias>.F12".
                    sRight = itFill.FinalSql;

                    sTp = sRight + "=" + sLeft;

                    //含分组函数的放到having处理
                    if (itFill.HasGrpFunc)
                    {
                        // A condition with a group function can only go into having, and its
                        // destination field must then be grouped. Other conditions go into where.
                        // Contains stops the same condition from being added twice.
                        if (!coHaving.Contains(sTp))
                        {
                            coHaving.Add(sTp);
                        }

                        if (!hGroupBy.Contains(sLeft))
                        {
                            hGroupBy.Add(sLeft);
                        }
                    }
                    else
                    {
                        if (!coWhere.Contains(sTp))
                        {
                            coWhere.Add(sTp);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获取执行条件的规约文本。
        /// 操作类表达式支持，执行某条件后将禁止所有元素值的变更，直到数据表达式被手工重新执行。：执行条件达到某条件后，操作将由可执行改为禁止。
        /// </summary>
        /// <param name="st">规则当前执行环境。</param>
        /// <param name="replaceDtNames">数据表达式中使用的DT名字替换为目标名字。如多个DT以逗号分隔。可为空。</param>
        /// <param name="replaceFldNames">数据表达式中使用的DT名字替换为目标名字。格式为dtname1.fname1@dtname2.fname2或dtrName.fldNameq1@dtrName.fldName2。这个参数可为空。</param>
        /// <returns>失败返回空。</returns>
        internal string GetExecSpec_(CESTypeConnState st, string replaceDtNames = "", string replaceFldNames = "")
        {
            // With no execution condition the spec is an empty string.
            if (string.IsNullOrEmpty(ExecCondition))
            {
                return "";
            }

            //注意：规则没有也不可对fillobj进行各种更改。原因是该对象可能正在用于界面显示。
            string cond = ExecCondition;

            // A local copy is passed by ref so the call cannot change ExecCondition. The condition
            // is resolved against Dts.
            return GetConditonSpec_(st, RtId, ref cond, Dts, replaceDtNames, replaceFldNames, true);
        }

        /// <summary>
        /// 获取起始条件的规约文本。
        /// 操作类表达式支持。
        /// </summary>
        /// <param name="st">规则当前执行环境。</param>
        /// <param name="replaceDtNames">数据表达式中使用的DT名字替换为目标名字。如多个DT以逗号分隔。可为空。</param>
        /// <param name="replaceFldNames">数据表达式中使用的DT名字替换为目标名字。格式为dtname1.fname1@dtname2.fname2或dtrName.fldNameq1@dtrName.fldName2。这个参数可为空。</param>
        /// <returns>失败返回空。</returns>
        internal string GetStartCondSpec_(CESTypeConnState st, string replaceDtNames = "", string replaceFldNames = "")
        {
            // With no start condition the spec is an empty string.
            if (string.IsNullOrEmpty(StartCondText))
            {
                return "";
            }

            //注意：规则没有也不可对fillobj进行各种更改。原因是该对象可能正在用于界面显示。
            string cond = StartCondText;

            // The copy keeps StartCondText unchanged. Parsing uses Dts, as the other condition
            // specs do.
            return GetConditonSpec_(st, RtId, ref cond, Dts, replaceDtNames, replaceFldNames, true);
        }

        /// <summary>
        /// 获取结束条件的规约文本。
        /// 操作类表达式支持，执行某条件后将禁止所有元素值的变更，直到数据表达式被手工重新执行。
        /// </summary>
        /// <param name="st">规则当前执行环境。</param>
        /// <param name="replaceDtNames">数据表达式中使用的DT名字替换为目标名字。如多个DT以逗号分隔。可为空。</param>
        /// <param name="replaceFldNames">数据表达式中使用的DT名字替换为目标名字。格式为dtname1.fname1@dtname2.fname2或dtrName.fldNameq1@dtrName.fldName2。这个参数可为空。</param>
        /// <returns>失败返回空。</returns>
        internal string GetStopCondSpec_(CESTypeConnState st, string replaceDtNames = "", string replaceFldNames = "")
        {
            // With no stop condition the spec is an empty string.
            if (string.IsNullOrEmpty(StopCondText))
            {
                return "";
            }

            //注意：规则没有也不可对fillobj进行各种更改。原因是该对象可能正在用于界面显示。
            string cond = StopCondText;

            // The copy keeps StopCondText unchanged.
            return GetConditonSpec_(st, RtId, ref cond, Dts, replaceDtNames, replaceFldNames, true);
        }

        /// <summary>
        /// 响应api URL查询规约中包括的临时表，因为URL上的很多条件只是用来自匹配的。
        /// 在附加请求URL中添加类似按日期，按部门的匹配条件。
        /// 这些匹配条件可能是从DT数据中取得，也可能是规则设计时常数。
        /// 这些条件很多规则不关注，主管预先知道，故以URL请求参数中省略或附加常量条件方式实现。响应结果中，前端预先处理好。
        /// </summary>
        private void _getSql_Req(ref string finalSql, bool thisFormDataInDB = false)
        {
            // Builds the request SQL from the request fill items, the filter and join conditions,
            // and the related tables. Unlike _getSql, it has no distinct, TOP, order by or match
            // handling.
            var hSel = new System.Collections.Generic.Dictionary<string, string>(); //select字段
            var hFrom = new System.Collections.Generic.Dictionary<string, string>(); //from的表
            var coWhere = new System.Collections.Generic.List<string>(); //where重要包含连接条件
            var coHaving = new System.Collections.Generic.List<string>(); //having
            var hGroupBy = new System.Collections.Generic.List<string>(); //group by

            // Decides whether formula variables are read from the database or from the virtual
            // form data. GetSpec_ uses the default, the virtual source.
            m_oExp.FormDataIn = thisFormDataInDB ? (int)enum_formDataIn.formDataInDB : (int)enum_formDataIn.formDataInVirtual;

            // Clears expressions left over from an earlier build, so only this request's
            // expressions are collected.
            ClearAllExpr_();//先清除所有表达式信息。

            // Related DTs are collected before the request items and conditions are parsed.
            _getRelaDts();//获得关联的DT。生成关联信息。

            //填充字段、规则组成部分解析并获取目标dt清单
            _getSql_parseSet(ref hSel);

            //where子句规则组成、规则组成解析。
            _getSql_parseWhere(ref coWhere, ref coHaving);

            //处理特殊的系统变量sysXXXX，必须在上一步处理where之后。
            getSql_procSysVar_case(ref hFrom, ref coWhere);

            //form表
            getSql_getFrom(ref hFrom, true, null);

            //关联数据源的虚拟表。
            getSql_getJoinRcId(ref coWhere, hFrom);

            //直接使用表数据时，where子句加入当前表数据的影响。
            if (thisFormDataInDB)
            {
                // Only when form data is read from the database does the current table data add
                // from entries and where conditions.
                getSql_formVarInDB(ref hFrom, ref coWhere);
            }

            //group by字段处理。
            var blRt = false;
            // getSql_getGroupBy fills hGroupBy; its boolean result is not used here.
            getSql_getGroupBy(ref blRt, ref hGroupBy);



            //构造SQL语句

            var sSql = "select ";
            // Each select entry is the "F"+field-id key paired with its spec text, joined by
            // Set2String_ with " as ".
            sSql += Set2String_(hSel, ",", true, " as ");

            if (hFrom.Count > 0)
            {
                // Unlike the response SQL, from aliases here always use " as ".
                sSql = sSql + " from " + Set2String_(hFrom, ",", true, " as ");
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

            finalSql = sSql;
        }


        /// <summary>
        /// 调用者需要先生成好参数表的空实例。以某名称Set开始的参数将被分析。
        /// 参数分析过程包括FinalSql解析、字段非空、是否合法的字段，是否合法的值等。
        /// 需要解析SQL地方先解析Sql，将SQL中包含的临时参数替换成常数。参数类型已经确定，直接解析规约文本。参数分析过程中发现问题异常出来。
        /// 建议返回成功前，已经把成员操作语句内容生成好，这样才能方便判断操作语句的正确性。
        /// </summary>
        private void _getSql_parseSet(ref System.Collections.Generic.Dictionary<string, string> hSel)
        {
            // The request items are walked by index from 0 to Count-1.
            int i = FillMannerReq.Count; // n 为Set命令参数个数
            System.Xml.XmlElement el = null;
            string sTmpSpec = ""; //临时表达式规约
            var blFormVar = false; //此近似表达式中是否包含了公式变量
            System.Xml.XmlElement elExp = null; //填充xml节点 
            CESType_RuleFillApi_Req fillParam; //填充方式中的每个对象。
            string sFinalSql = "";

            for (var j = 0; j < i; j++)
            {
                // Item(j) returns the j-th request fill item.
                fillParam = FillMannerReq.Item(j); //获取第j个填充项


                //--对v解析，v可为已有配置，此处生成规约语句
                //>>----统一解析全转为公式变量


                sFinalSql = "F" + fillParam.WebApiApiFIdDest.ToString();


                //--生成一个可后续DS直接使用的xml片段
                _ParseExpression(ref m_oAllExpr, fillParam.Expr, (ESRuleDataType)fillParam.BaseType, ref sTmpSpec, ref blFormVar, ref elExp, "");
                // Each parsed request item is recorded as a "select" expression. It holds the base
                // type, source expression, destination field id and name, and the parsed spec in
                // finalSql. Its select key is "F" plus the destination field id, so two items for
                // the same API field throw on the duplicate key.
                el = m_oXml.CreateElement("fld");
                el.SetAttribute("baseType", ((int)fillParam.BaseType).ToString());
                el.SetAttribute("expr", fillParam.Expr);
                el.SetAttribute("fldIdDest", fillParam.WebApiApiFIdDest.ToString());
                el.SetAttribute("fldName", fillParam.WebApiFldName);
                el.SetAttribute("finalSql", sTmpSpec);
                el.AppendChild(elExp);


                AddExpr_(el, "select");

                //设置字段值（基类）
                hSel.Add(sFinalSql, sTmpSpec);
            }
        }

        /// <summary>
        /// 对规则进行描述，并把描述存入RuleDesc中。
        /// </summary>
        public void MakeDesc()
        {
            // The description is plain text built from resource messages, bracketed DT and API
            // names, and condition texts. Pieces of that text are then listed as colour nodes.
            var bracketLeft = "<";
            var bracketRight = ">";
            // The DT list is always bracketed, so even an empty Dts gives "<>" and a colour node.
            var sMainDtContion = Dts;
            //主DT
            sMainDtContion = bracketLeft + sMainDtContion + bracketRight;

            //关联的DT条件
            var sParentDtCondition = "";
            // The join condition is shown in its parsed form, shortened by _makeDesc_autoCut.
            if (!string.IsNullOrEmpty(JoinCond))
            {
                sParentDtCondition = "<" + GetErrMsg(35607) +
                                     _makeDesc_autoCut(getSql_ParseJoin_(JoinCond)) + ">";
            }

            //此规则查询过滤条件。
            var sFilterCond = "";
            if (!string.IsNullOrEmpty(FilterCond))
            {
                sFilterCond = "<" + GetErrMsg(35608) + FilterCond + ">";
            }

            var sRt = "";
            // The heading message depends on whether a join or filter condition exists (message
            // 35611) or neither does (35612).
            sRt = GetErrMsg(35609) + sMainDtContion + GetErrMsg(35610);
            //from A, B where A.rn = B.rn - 2 
            if (string.IsNullOrEmpty(sParentDtCondition) && string.IsNullOrEmpty(sFilterCond))
            {
                sRt += GetErrMsg(35612);
            }
            else
            {
                sRt += GetErrMsg(35611);
            }

            // Each condition goes on its own line, indented with cstSpace.
            string sIndent = cstSpace;
            string sEnter = Environment.NewLine;
            if (!string.IsNullOrEmpty(sParentDtCondition))
            {
                sRt = sRt + sEnter + sIndent + sParentDtCondition;
            }

            if (!string.IsNullOrEmpty(sFilterCond))
            {
                sRt = sRt + sEnter + sIndent + sFilterCond;
            }

            //调用的WebApi
            string sApi = "<" + WebApiNameDest + ">";
            // The called API name and the request parameter description follow on separate lines.
            sRt += cstRtn + ResourceExternal.LoadResString("85900", "按以下方式调用WebApi：") + sApi + ": ";

            //向端模应发送的
            var sOut = ResourceExternal.LoadResString("85914", "请求参数：") + cstRtn + FillMannerReq.Desc;
            sRt += cstRtn + sOut;


            //返回的结果集
            sRt += cstRtn;

            var sDt = "";
            var sMark = "";
            // The fill section appears only when a destination DT name is set, and then shows that
            // name and the fill set's description.
            if (!string.IsNullOrEmpty(FillManner.DtNameDest))
            {
                sDt = "<" + FillManner.DtNameDest + "> ";
                sMark = FillManner.Desc;
                sRt += sEnter + ResourceExternal.LoadResString("85913", "返回数据按以下方式填入") + sDt + ": ";
                sRt += sEnter + sMark;
            }

            //执行条件
            var sCondExec = "";
            // Execution, start and stop conditions each get a heading message, then their text on
            // an indented line.
            if (!string.IsNullOrEmpty(ExecCondition))
            {
                sCondExec = ExecCondition;
                sRt += sEnter + GetErrMsg(35614) + sEnter + sIndent + sCondExec;
            }

            //起始条件
            var sCondStart = "";
            if (!string.IsNullOrEmpty(StartCondText))
            {
                sCondStart = StartCondText;
                sRt += sEnter + GetErrMsg(35636) + sEnter + sIndent + sCondStart;
            }

            //结束条件
            var sCondStop = "";
            if (!string.IsNullOrEmpty(StopCondText))
            {
                sCondStop = StopCondText;
                sRt += sEnter + GetErrMsg(35634) + sEnter + sIndent + sCondStop;
            }

            // The result is a desc element: the full text in txt, plus one colour node per
            // non-empty fragment.
            XmlElement el = m_oXml.CreateElement("desc");
            el.SetAttribute("txt", sRt);

            //给各个部分着色
            if (!string.IsNullOrEmpty(sMainDtContion))
            {
                // Colours used: red for the DT list, brown for the join, green for the filter and
                // the three conditions, blue for the API, request, destination and fill
                // description.
                _makeDesc_newRGBNode(ref el, sMainDtContion, 255, 0, 0);
            }

            if (!string.IsNullOrEmpty(sParentDtCondition))
            {
                _makeDesc_newRGBNode(ref el, sParentDtCondition, 192, 86, 0);
            }

            if (!string.IsNullOrEmpty(sFilterCond))
            {
                _makeDesc_newRGBNode(ref el, sFilterCond, 0, 128, 0);
            }

            // sApi always includes its brackets, so this check always passes.
            if (!string.IsNullOrEmpty(sApi))
            {
                _makeDesc_newRGBNode(ref el, sApi, 0, 0, 255);
            }

            if (!string.IsNullOrEmpty(sOut))
            {
                _makeDesc_newRGBNode(ref el, sOut, 0, 0, 255);
            }

            if (!string.IsNullOrEmpty(sDt))
            {
                _makeDesc_newRGBNode(ref el, sDt, 0, 0, 255);
            }

            if (!string.IsNullOrEmpty(sMark))
            {
                _makeDesc_newRGBNode(ref el, sMark, 0, 0, 255);
            }

            if (!string.IsNullOrEmpty(sCondExec))
            {
                _makeDesc_newRGBNode(ref el, sCondExec, 0, 128, 0);
            }

            if (!string.IsNullOrEmpty(sCondStart))
            {
                _makeDesc_newRGBNode(ref el, sCondStart, 0, 128, 0);
            }

            if (!string.IsNullOrEmpty(sCondStop))
            {
                _makeDesc_newRGBNode(ref el, sCondStop, 0, 128, 0);
            }

            // RuleDesc receives the serialised desc element, not plain text.
            RuleDesc = el.OuterXml;
        }


        /// <summary>
        /// 本规则信息放到xmlElement中。xmlElement取完后，放到规则集合中。最终放到数据库中。
        /// 返回的XmlElement是局部的节点，直接放到外部xmlDocument后将失败。
        /// </summary>
        /// <param name="xml">此规则用于创建xml的集合。</param>
        /// <returns>局部规则对象。调用者在放到整体规则集后，xml变化将直达调用方的xml。</returns>
        internal XmlElement ToXml_(XmlDocument xml)
        {
            // The element is created by the caller's document so the caller can insert it there.
            // Flags are written as "1" or "0" and enums as their integer values. Dts_Resp,
            // WebApiIdDest and the *Spec properties are not among the written attributes.
            System.Xml.XmlElement el = xml.CreateElement("Rule");
            //规则本身属性
            el.SetAttribute("RuleName", RuleName);
            el.SetAttribute("RuleType", ((int)RuleType).ToString());
            el.SetAttribute("FilterCond", FilterCond);
            el.SetAttribute("Op", Op);
            el.SetAttribute("AppOrder", AppOrder.ToString());
            el.SetAttribute("DBType", ((int)DbType).ToString());

            //specific property to this rule.
            el.SetAttribute("JoinCond", this.JoinCond);
            el.SetAttribute("DTs", Dts);
            el.SetAttribute("InputVars", InputVars);
            el.SetAttribute("IsDistinct", IsDistinct ? "1" : "0");
            el.SetAttribute("TopN", TopN.ToString());
            el.SetAttribute("AppHide", AppHide ? "1" : "0");
            el.SetAttribute("AppMenu", AppMenu ? "1" : "0");
            el.SetAttribute("AppVBA", AppVBA ? "1" : "0");
            el.SetAttribute("ExecCondition", ExecCondition);
            el.SetAttribute("UseIsNull", UseIsNull ? "1" : "0");
            el.SetAttribute("IsDistinctFromSelf", IsDistinctFromSelf ? "1" : "0");
            el.SetAttribute("hInterval", HInterval.ToString());
            el.SetAttribute("IntervalUnit", ((int)IntervalUnit).ToString());
            el.SetAttribute("StartCondText", StartCondText);
            el.SetAttribute("StopCondText", StopCondText);
            el.SetAttribute("StopCondJudgeAt", ((int)StopCondJudgeAt).ToString());
            el.SetAttribute("IsNullLock", IsNullLock ? "1" : "0");
            el.SetAttribute("IsUnLock", IsUnLock ? "1" : "0");
            el.SetAttribute("RuleRemark", RuleRemark);
            el.SetAttribute("WebApiNameDest", WebApiNameDest);
            // The response fill set is appended first and the request fill set second, so child
            // order tells the two apart.
            el.AppendChild(FillManner.ToXml_(xml));
            el.AppendChild(FillMannerReq.ToXml_(xml));

            return el;
        }
    }
}
