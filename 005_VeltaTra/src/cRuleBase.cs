/*
 * Turns parsed rule expressions, kept as XML, into SQL text and into XML "spec" elements, and
 * holds the logic shared by the rule classes that derive from it. The CESExpresstion engine in
 * m_oExp verifies each expression and converts it, and the result is stored under a named position
 * in the m_oAllExpr tree. The getSql_* and getFrom_* helpers then walk that tree by each node's
 * symbol attribute to build FROM tables, WHERE clauses, outer joins and GROUP BY lists, while the
 * getSpec_* helpers gather parameters and referenced tables into a spec element. Init must run
 * first: it loads the data tables and report tables, applies renames, and connects the expression
 * engine. Every new XML node comes from the single m_oXml document, and the _makeDesc_* helpers
 * build readable rule descriptions from localized messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using GaldeNix;
using ClESRule;
using CLDBCommon;
using DorveLor;
using SpireHelper;

public class cRuleBase : BOItem
{
    private const int cstErrStart = 6300;//自定义错误号的起始错误号

    /// <summary>
    /// Message ids passed to GetErrMsg. The text for `and` is the connector that getSql_ParseJoin_
    /// and _CombineFilterAndJoin place between clauses, and _makeDesc_autoCut breaks lines in front
    /// of it.
    /// </summary>
    protected enum ErrCode
    {
        and = 6306, //“和”
        thisform = 6319,  //  "本单"
        join = 35607,   //  关联表
        where = 35608,   //  筛选条件
        Undefined = -1
    }

    /// <summary>
    /// Used together with cstSpace when the _makeDesc_* helpers compose multi-line rule
    /// descriptions.
    /// </summary>
    protected static readonly String cstRtn = Environment.NewLine; //换行
    protected const String cstSpace = "    ";   //四个空格
    // 系统内定义的常量名，如果是表达式，必须以@开头，如果是日期，必须为{}
    // 注意对应的英文版本中也有值，必须修改

    public static readonly String cst_SysVar_userName = "{vUserName}";      //当前用户姓名
    public static readonly String cst_SysVar_userLogin = "{vUserLogin}";     //当前用户帐号
    public static readonly String cst_SysVar_userDisp = "{vUserDisp}";      //当前用户准考证号
    public static readonly String cst_SysVar_userDept = "{vDept}";       //当前用户所在部门
    public static readonly String cst_SysVar_userWorkDept = "{vUserWorkDept}";       //当前用户工作部门
    public static readonly String cst_SysVar_userDeptId = "{vDeptNo}";       //当前用户所在部门ID
    public static readonly String cst_SysVar_userOrg = "{vOrg}";        //当前用户所在单位
    /// <summary>
    /// These brace tokens are matched against the text attribute of constant or ReverTypeIns
    /// expression nodes. getSpec_getParamReplace turns each token it finds into a spec parameter,
    /// and ContainsSysVarDateTime_ looks for the two date and time tokens to flag a time-related
    /// condition.
    /// </summary>
    public static readonly String cst_SysVar_currentDate = "{vDate}";       //当前日期
    public static readonly String cst_SysVar_currentDateTime = "{vNow}";        //当前时间
    public static readonly String cst_SysVar_RepFillTime = "{vRepTime}";     //报表录入日期
    public static readonly String cst_SysVar_RepRevLastTime = "{vRepLTime}";      //报表最后修改时间
    public static readonly String cst_SysVar_RepFillDate = "{vRepDate}";     //报表录入时间
    public static readonly String cst_SysVar_RepRevLastDate = "{vRepLDate}";    //报表最后修改日期
    public static readonly String cst_SysVar_currentTask = "{vTask}";       //当前任务
    public static readonly String cst_SysVar_RepState = "{vRepState}";      //当前状态
    public static readonly String cst_SysVar_RepLockState = "{vRepLockState}";     //报表锁定状态 锁定 解锁
    public static readonly String cst_SysVar_userMobilePhone = "{vUserMobilePhone}";     //用户手机号

    public static readonly String cst_SysVar_userAgentName = "{vUserAgentName}";

    public static readonly String cst_SysVar_userDeptFullName = "{vDeptFullName}";    //当前用户所在部门全名 2014-12-26

    public static readonly String cst_SysVar_userOrgFullName = "{vOrgFullName}";    //当前用户所在单位全名 2014-12-26

    public static readonly String cst_Constant_NULL = "NULL";     //NULL
    public static readonly string cst_Rule_input = "@@input.";//参数
    public static readonly string cst_Rule_sms = "@@sms.";//sms

    /// <summary>
    /// Stored as the FROM value of every alias that getSql_procSysVar_case creates for
    /// ToFormVariant nodes.
    /// </summary>
    public static readonly String cst_SysTab_Repcases = "ES_RepCase";       //系统报表名称

    public static readonly String cst_SysFld_AppId = "AppId";        //AppId
    /// <summary>
    /// Used as the RcId parameter name in specs. getSql_formVarInDB also uses it as the right-hand
    /// side of the alias.RcId equality it writes into WHERE.
    /// </summary>
    public static readonly String cst_SysVar_RcId = "<rcid>";           //rcid
    public static readonly String cst_SysVar_Rc1 = "<rc1>";           //rc1
    public static readonly String cst_SysVar_RtId = "<rtid>";           //rtid
    public static readonly String cst_SysVar_AppId = "<AppId>";          //AppId
    public static readonly String cst_SysVar_tmpName = "{vTmpName}";     // 操作中的表单名称
    public static readonly String cst_SysVar_caseDesc = "{vDesc}";      //案件备注
    public static readonly String cst_SysVar_CreBy = "{vCreBy}";       //案件制单人
    public static readonly String cst_SysVar_userTodo = "{vUserTodo}";    //办理人
    public static readonly String cst_SysVar_DlDate = "{vDlDate}";      //截止日期
    public static readonly String cst_SysVar_ComBy = "{vComBy}";       //案件完成人
    public static readonly String cst_SysVar_NextTask = "{vNextTask}";    //案件当前任务名称
    public static readonly String cst_SysVar_NextUser = "{vNextUser}";    //案件当前下一步办理人
    public static readonly String cst_SysVar_BeforeYestoday = "{vBeforeYesterday}"; //前天的日期
    public static readonly String cst_SysVar_WebApiBody = "{vWebApiBody}";    //WebApi请求Body
    public static readonly String cst_SysVar_Pro_Func_Params = "{vProParams}";     //过程、函数扩展参数
    public static readonly String cst_Tmp_ProcRecordsetTab_NotMS = "ProcRecordsetTab"; //存储过程返回结果表
    public static readonly String cst_Tmp_ProcRecordsetTab = "@ProcRecordsetTab"; //存储过程返回结果表名称
    /// <summary>
    /// getSql_getJoinRcId checks this flag and adds no cross-table RcId equalities when it is set.
    /// </summary>
    public bool NotAddRcIdRel = false;          //不自动添加报表ID相关联，该选项只对存储过程有效
    public bool AppHide = false;                //是否外部调用运行接口隐藏
    public bool AppMenu = false;                //是否外部调用运行接口出现菜单
    public bool AppVBA = false;                 //是否外部调用运行接口存在VBA
    public bool DistinctFromSelf = false;       //是否自身去重

    public int DsId = 0;       //当前数据源的ID
    public int UseTrans = 0;    //是否采用事务
    public string DtNameDest;    //运行引入类的表名
    public string RtIdDest = "";     // 目标报表的RTID，可以为空。当为空时，目标表单为本表单size
    public bool ReSave = false;      //结果是否创建，主要用于引入时的创建表
    public int DtIdDest = 0;    //引入的数据表的Id

    /// <summary>
    /// In this class these report-id strings are read only by TriggerCalc_; an empty string means
    /// there is nothing of that kind to do.
    /// </summary>
    internal string RtIdNeedCommit_ = "";   //需要提交的报表的字符串
    internal string RtIdsNeedRelock_ = "";   //需要重新锁定的报表
    internal string RtIdsNeedRelockDelete_ = "";   //只需要重新删除锁定条件
    internal string RtIdsHasNoticeExp_ = "";   //需要进行公告的报表
    internal string RtIdsNeedReHid_ = "";     //需要重新隐藏字段的报表

    /// <summary>
    /// _InitDtAndRtt replaces this collection during Init. getFrom_DTs_, getSql_getJoinRcId,
    /// getSql_procSysVar_case and _getFldBaseType all read from it.
    /// </summary>
    private ESDBTables m_oDBTabs = new ESDBTables();       // 报表用到的数据表
    private ESRtTables m_oRtTabs = new ESRtTables();      // 报表用到的报表表

    /// <summary>
    /// Creates every element this class builds. getSql_ParseJoin_, AddExpr_ and _ParseExpression_
    /// call LoadXml on it, which drops the tree it held. The expression sets and specs are created
    /// by this document but never attached to it, so they survive those reloads and can be appended
    /// to one another without ImportNode.
    /// </summary>
    internal XmlDocument m_oXml = new XmlDocument();

    // 表达式集合
    protected XmlElement m_oAllExpr = null;
    /// <summary>
    /// Null until AddExpr_ or ClearAllExpr_ first runs. getSql_getFrom returns early on null, but
    /// readers such as _hasSymbol, _addParam and getFrom_CaxTable_ need it to be set.
    /// </summary>
    protected XmlElement AllExpr_
    {
        get
        {
            return m_oAllExpr;
        }
    }

    //关联集合
    private ESType_RuleRelation m_tRela = new ESType_RuleRelation();
    /// <summary>
    /// Relation ids are added through Pubfunc.f_appItemToList. getRela_Dt_ and _getRelaDts add data
    /// table and field ids, and getRela_Rt_ adds Rtt and Rtf ids.
    /// </summary>
    public ESType_RuleRelation Rela
    {
        get { return m_tRela; }
    }

    /********************************************************************/
    #region 基础属性
    /********************************************************************/
    public string RuleId { get; set; }

    /// <summary>
    /// RuleId_0 and RuleName_0 hold the values as of the last save; AfterSave_ copies RuleId and
    /// RuleName into them.
    /// </summary>
    internal string RuleId_0 { get; set; }

    public string RuleName { get; set; }

    public string RuleName_0 { get; internal set; }

    public string RuleSpec { get; internal set; }
    /// <summary>
    /// Only WebApiReader rules have a request part. RuleSpec is parsed again on every read, and the
    /// getter returns the outer XML of specs/specReq, or empty when the rule type differs or the
    /// node is absent. A RuleSpec that is not well-formed XML makes LoadXml throw.
    /// </summary>
    internal string RuleSpecReq
    {
        get
        {
            if (this.RuleType == Enum_RuleType.eRuleWebApiReader)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(this.RuleSpec);
                XmlNode specNode = xmlDoc.SelectSingleNode("specs/specReq");
                if (specNode != null)
                {
                    return specNode.OuterXml;
                }
            }
            return "";
        }
    }
    /// <summary>
    /// Follows the same pattern as RuleSpecReq for specs/specParam, and applies to both procedure
    /// rule types.
    /// </summary>
    internal string RuleSpecParam
    {
        get
        {
            if (this.RuleType == Enum_RuleType.eRuleProcedureQry || this.RuleType == Enum_RuleType.eRuleProcedureExec)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(this.RuleSpec);
                XmlNode specNode = xmlDoc.SelectSingleNode("specs/specParam");
                if (specNode != null)
                {
                    return specNode.OuterXml;
                }
            }
            return "";
        }
    }
    /// <summary>
    /// Returns specs/specTmpTabSql only for ProcedureQry rules, parsing RuleSpec again on each
    /// read.
    /// </summary>
    internal string RuleSpecTmpTabSql
    {
        get
        {
            if (this.RuleType == Enum_RuleType.eRuleProcedureQry)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(this.RuleSpec);
                XmlNode specNode = xmlDoc.SelectSingleNode("specs/specTmpTabSql");
                if (specNode != null)
                {
                    return specNode.OuterXml;
                }
            }
            return "";
        }
    }
    /// <summary>
    /// Works like RuleSpecTmpTabSql, but for the specs/specExecSql node.
    /// </summary>
    internal string RuleSpecExecSql
    {
        get
        {
            if (this.RuleType == Enum_RuleType.eRuleProcedureQry)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(this.RuleSpec);
                XmlNode specNode = xmlDoc.SelectSingleNode("specs/specExecSql");
                if (specNode != null)
                {
                    return specNode.OuterXml;
                }
            }
            return "";
        }
    }

    public string RuleDesc { get; internal set; }

    public Enum_RuleType RuleType { get; set; }

    public string RtId { get; set; }

    public string FilterCond { get; set; }

    public int AppOrder { get; set; }

    public string Op { get; set; }

    public DBMSTypes DbType { get; set; }

    public string WftIds { get; set; }

    public string WftNames { get; set; }

    public int Ver { get; internal set; }

    public bool UseIsNull { get; set; }

    public bool UpdTmpCase { get; set; }    //禁止修改本表单：无论本表单是否完成录入阶段，任意新建、修改、提交后都不允许继续修改（文件名好像不太好）

    public bool UpdWfHisData { get; set; }  //不允许修改已办记录
    public int DbCompatibilityLevel { get; set; }     //数据库兼容性等级
    public bool NotTriggerWi { get; set; }     //不触发工作清单

    public string RuleRemark { get; set; }     //备注

    public string ExecCond { get; set; }

    //判断当前规则级上写的配置计算会不会修改数据
    internal bool TriggerCalc_
    {
        get
        {
            // True in three cases: there is a report to commit and NotTriggerWi is off; any report
            // needs a notice, relock or relock-delete; or any report needs fields hidden again.
            // Example: RtIdNeedCommit_ set, NotTriggerWi true and the other four strings empty
            // gives false.
            return !(string.IsNullOrEmpty(this.RtIdNeedCommit_) || this.NotTriggerWi) ||
                !(string.IsNullOrEmpty(this.RtIdsHasNoticeExp_) && string.IsNullOrEmpty(this.RtIdsNeedRelock_) && string.IsNullOrEmpty(this.RtIdsNeedRelockDelete_)) ||
                !string.IsNullOrEmpty(this.RtIdsNeedReHid_);
        }
    }
    /********************************************************************/
    #endregion
    /********************************************************************/

    public ESDBTables DBTables
    {
        get
        {
            return this.m_oDBTabs;
        }
    }

    public ESRtTables RtTables
    {
        get
        {
            return this.m_oRtTabs;
        }
    }

    public string ExecCondSpec
    {
        get
        {
            // The Contains test means a RuleSpec without "specs" in its text is never parsed.
            // Unlike the RuleSpec* getters, which return outer XML, this returns the inner XML of
            // specs/cond, so the cond tag itself is left out.
            if (this.RuleSpec.Contains("specs"))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(this.RuleSpec);
                XmlNode specNode = xmlDoc.SelectSingleNode("specs/cond");
                if (specNode != null)
                {
                    return specNode.InnerXml;
                }
            }
            return string.Empty;
        }
    }
    internal override void AfterSave_()
    {
        // Marks the item as stored and records the current id and name. RuleId_0 and RuleName_0
        // then show the saved values until the next save.
        this.ExistsInDB = true;
        this.RuleId_0 = this.RuleId;
        this.RuleName_0 = this.RuleName;
    }

    // 缺省应用规则的步骤的内部表是否加上序时关键字 @processeno@rcid
    // 如果加，将导致在lock后有不能运行的情况  不要直接调用，从外部调用时可以调用 FormDataInTempTable
    protected Boolean FormDataInTempTable_()
    {
        // Returns true unconditionally.
        return true;
    }



    /********************************************************************/
    #region
    /********************************************************************/

    protected CESExpresstion m_oExp
    {
        get
        {
            // Created on first use. InitExp_ is where it is connected and given its data tables,
            // report and UseIsNull setting.
            if (this._m_oExp == null)
            {
                this._m_oExp = new CESExpresstion();
            }
            return this._m_oExp;
        }
    }
    private CESExpresstion _m_oExp = null;

    private void _initProp()
    {
        // Sets every string to empty rather than null; ExecCondSpec, for example, calls
        // RuleSpec.Contains, which needs a non-null value. The database type starts as SQL Server.
        this.RuleId = "";
        this.RuleName = "";
        this.RuleDesc = "";
        this.RuleSpec = "";
        this.RtId = "";
        this.FilterCond = "";
        this.AppOrder = 0;
        this.Op = "";
        this.DbType = DBMSTypes.MSSQLSERVER;
        this.WftIds = "";
        this.WftNames = "";
        this.Ver = 0;
        this.UseIsNull = false;
    }

    private void _InitDtAndRtt(ESDBTables dts, ESRtTables rtts = null)
    {
        // A null data table set empties the current collection in place, while a null report table
        // set keeps the existing one. Non-null arguments replace the held collections by
        // reference.
        if (dts == null)
        {
            this.m_oDBTabs.Clear();
        }
        else
        {
            this.m_oDBTabs = dts;
        }
        if (rtts != null)
        {
            this.m_oRtTabs = rtts;
        }
    }
    #endregion
    /********************************************************************/

    public cRuleBase()
    {
        // Starts from the defaults set by _initProp; Init supplies the tables and the expression
        // engine later.
        this._initProp();
    }

    internal void AddExpr_(XmlElement node, string position, ref XmlElement exprSet)
    {
        // Creates the set's root on first use and writes it back through ref, so passing a null
        // field such as m_oAllExpr initialises that field.
        if (exprSet == null)
        {
            exprSet = m_oXml.CreateElement("root");
        }

        // position is evaluated as a relative XPath, so it must be a plain element name. Nodes for
        // the same position share one child: two calls with "cond" give root/cond holding both
        // nodes in call order.
        XmlNode posNode = exprSet.SelectSingleNode(position);
        if (posNode == null)
        {
            posNode = m_oXml.CreateElement(position);
            exprSet.AppendChild(posNode);
        }
        posNode.AppendChild(node);
    }

    internal void AddExpr_(XmlElement node, string position)
    {
        // Adds to the class-wide set m_oAllExpr.
        this.AddExpr_(node, position, ref this.m_oAllExpr);
    }

    internal void AddExpr_(string exprXml, string position)
    {
        // Loading into the shared m_oXml replaces its earlier contents. The loaded root is then
        // moved under the position node, which leaves m_oXml with no document element.
        m_oXml.LoadXml(exprXml);
        XmlElement tempExpr = m_oXml.DocumentElement;
        this.AddExpr_(tempExpr, position);
    }

    protected void ClearAllExpr_()
    {
        // Installs a fresh empty root rather than clearing the old one, so anything still holding
        // the previous element keeps its contents.
        this.m_oAllExpr = this.m_oXml.CreateElement("root");
    }

    internal bool checkHasGrpFunc_(XmlElement node)
    {
        // Looks only below node, not at node itself, because the XPath in _hasGroupFunc starts
        // with .//.
        return this._hasGroupFunc(node);
    }

    protected string getSql_ParseJoin_(string joinSpec)
    {
        try
        {
            string finalEle = "";
            string curJoin = "";
            bool bIsCax = false;

            // joinSpec is XML whose root children each describe one comparison through left, op
            // and right attributes, with optional leftT and rightT flags; loading it reloads the
            // shared m_oXml. Example: a child with left="A.x", op="=" and right="B.y" and no flags
            // yields A.x=B.y.
            m_oXml.LoadXml(joinSpec);
            XmlElement joinRoot = m_oXml.DocumentElement;
            foreach (XmlElement item in joinRoot.ChildNodes)
            {
                // A flag of "1" makes _getSql_ParseJoin_fldName prefix that side with the text of
                // message 6340 and a dot. Any other value, or a missing flag, leaves the name
                // unchanged.
                bIsCax = _getNodeAttr(item, "leftT", "0") == "1";

                curJoin = this._getSql_ParseJoin_fldName(_getNodeAttr(item, "left", ""), bIsCax);

                curJoin += item.GetAttribute("op");

                bIsCax = _getNodeAttr(item, "rightT", "0") == "1";
                curJoin += _getSql_ParseJoin_fldName(_getNodeAttr(item, "right", ""), bIsCax);

                // Clauses after the first are preceded by the localized and-word, so two clauses
                // give "c1 <and> c2". The result is expression text for the rule engine, not SQL.
                if (!string.IsNullOrEmpty(finalEle))
                {
                    finalEle = finalEle + " " + GetErrMsg((int)ErrCode.and) + " ";
                }

                finalEle += curJoin;
            }

            return finalEle;
        }
        catch (Exception exc)
        {
            // Any failure, including malformed joinSpec XML, is rethrown as ESProgException
            // carrying the original message.
            throw new ESProgException("Error in cRule.getSql_ParseJoin_: " + exc.Message);
        }
    }
    private String _getNodeAttr(XmlElement node, string attrName, string dftValue)
    {
        // The default applies only when the attribute is absent; an attribute that is present but
        // empty returns an empty string.
        String s = dftValue;
        if (node.Attributes.GetNamedItem(attrName) != null)
        {
            s = node.GetAttribute(attrName);
        }
        return s;
    }

    private String _getNodeAttr(XmlNode node, string attrName, string dftValue)
    {
        // Casts to XmlElement, so passing a node that is not an element throws
        // InvalidCastException.
        return this._getNodeAttr((XmlElement)node, attrName, dftValue);
    }

    private int _getNodeAttr(XmlElement node, string attrName, int dftValue)
    {
        // Uses int.Parse, so an attribute that exists but is empty or non-numeric throws
        // FormatException instead of falling back to dftValue.
        return int.Parse(this._getNodeAttr(node, attrName, dftValue.ToString()));
    }

    private int _getNodeAttr(XmlNode node, string attrName, int dftValue)
    {
        return this._getNodeAttr((XmlElement)node, attrName, dftValue);
    }

    private string _getSql_ParseJoin_fldName(string fldSpec, bool isCax)
    {
        string curJoin = fldSpec;
        if (isCax)
        {
            curJoin = GetErrMsg(6340) + "." + curJoin;
        }

        return curJoin;
    }

    protected void getSql_procSysVar_case(ref Dictionary<string, string> hFrom, ref System.Collections.Generic.List<string> coWhere, XmlElement allExpr = null)
    {
        XmlElement useAllExpr;
        // Callers can pass allExpr to scan a subset; otherwise the class-wide set is scanned.
        if (allExpr == null)
        {
            useAllExpr = this.m_oAllExpr;
        }
        else
        {
            useAllExpr = allExpr;
        }

        // Selects every descendant ToFormVariant node. If there are none, no tables or conditions
        // are added.
        XmlNodeList specNodes = useAllExpr.SelectNodes(".//*[@symbol=" + ((int)ESRuleSymbolType.esRsymToFormVariant).ToString() + "]");
        if (specNodes.Count == 0)
        {
            return;
        }

        string tName = "";
        string dbTName = "";
        string curTableName = "";
        int i = -1;
        XmlElement node;
        foreach (XmlElement tempLoopVarNode in specNodes)
        {
            node = tempLoopVarNode;
            tName = node.GetAttribute("content");
            // The table part runs from the first '[' in content to the end, bracket included:
            // content A[B] gives [B], and content without '[' gives an empty name.
            i = tName.IndexOf('[');
            if (i >= 0)
            {
                dbTName = tName.Substring(i, tName.Length - i);
            }
            else
            {
                dbTName = "";
            }

            dbTName = SqlHelper.AddSquareBrackets(dbTName, this.DBMSType2);
            // The alias is derived from the bracketed name, so two nodes naming the same table
            // share one alias, and the ContainsKey check adds that alias only once.
            curTableName = this.getTabAlias_(enum_fromTableType.tbFormVar, 0, dbTName);
            if (!hFrom.ContainsKey(curTableName))
            {
                hFrom.Add(curTableName, cst_SysTab_Repcases);
                //'￥给静态变量加上关联,即提交时尽可能少的数据表参与计算,对于有插入动作的，插入时不能关联此句，否者插入不上
                if (!string.IsNullOrEmpty(dbTName))
                {
                    // Links the alias's RcId to the table's system RcId field. The table itself is
                    // added to FROM, under its RefName, only if it is one of the rule's data
                    // tables; the loop stops at the first data table whose bracketed name matches.
                    coWhere.Add(curTableName + ".RcId=" + dbTName + "." + this._sysFldName(CESEnum_SysFld.sysRcId));

                    foreach (ESDBTable dt in this.m_oDBTabs)
                    {
                        if (this._AddSquareBrackets(dt.Name) == dbTName && !hFrom.ContainsKey(dbTName))
                        {
                            hFrom.Add(dbTName, dt.RefName(true));
                            break;
                        }
                    }
                }

            }
        }
    }
    protected string _getSql_JoinCondSql(Dictionary<string, string> tables, List<string> where)
    {
        // The legacy *= and =* outer-join operators are rewritten only when the database
        // compatibility level is above 80. At 80 or below the method returns an empty string and
        // leaves where untouched.
        if (this.DbCompatibilityLevel <= 80)
        {
            return string.Empty;
        }

        //返回的From语句
        string sql = "";

        //获取关联条件表名
        string strRegTables = @"(\(?(\[)?(?<tb>\S+?)(\])?\.(\[)?\S+(\])?[^\)])";
        // strRegTables captures, as group tb, the table part before the first dot of a column
        // reference that may be bracketed. The operator pattern matches a comparison using *= or
        // =*, with the two sides as groups a and b and the operator as c. When the engine wraps
        // values in ISNULL, the ISNULL form is tried first, so a wrapped comparison is consumed
        // whole before the plain pattern can match inside it.
        List<String> opsRegs = new List<string>() { $@"(?<a>{ strRegTables})\s*(?<c>(\*\=|\=\*))\s*(?<b>{strRegTables})" };
        string opsIsNullReg = $@"isnull\((?<a>{ strRegTables}),[^\)]*?\)\s*(?<c>(\*\=|\=\*))\s*isnull\((?<b>{ strRegTables}),[^\)]*?\)";
        if (this.m_oExp.UseIsNull == true)
        {
            opsRegs.Insert(0, opsIsNullReg);
        }

        System.Collections.Generic.List<JoinCond> Joins = new System.Collections.Generic.List<JoinCond>();                  //关联条件集合
        string where_string;
        for (int i = 0; i < where.Count; i++)
        {
            where_string = where[i];
            // Only clauses that contain an old-style outer-join operator are rewritten. The list
            // entry itself is replaced, so the caller's where list loses the predicates that move
            // into the returned FROM text.
            if (where_string.Contains("*=") || where_string.Contains("=*"))
            {
                foreach (string opsReg in opsRegs)
                {
                    foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(where_string, opsReg))
                    {
                        JoinCond join = new JoinCond();
                        {
                            // For *=, side a is the master (preserved) table and side b the slave;
                            // for =* the roles swap. Cond is the same comparison with a plain =,
                            // and becomes a LEFT JOIN ON condition. Example: A.id *= B.aid gives
                            // master A, slave B and Cond A.id = B.aid.
                            join.OP = m.Result("${c}");
                            join.MasterTable = m.Result(join.OP == "*=" ? "${a}" : "${b}");
                            join.SlaveTable = m.Result(join.OP == "=*" ? "${a}" : "${b}");

                            //ISNULL(company_position.null_def,'') = person3.company_position
                            join.Cond = m.Value.Replace(join.OP, "=");

                            // When the match begins with an opening parenthesis that belongs to
                            // the surrounding text, the replacement window starts one character
                            // later so that parenthesis stays in place, and Cond drops it.
                            int startIndex, matchLength;
                            //替换：
                            if (m.ToString().StartsWith("(") == true && m.ToString().EndsWith(")") == false)
                            {
                                startIndex = m.Index + 1;
                                matchLength = m.Length - 1;
                                join.Cond = m.Value.Replace(join.OP, "=").TrimStart('(');
                            }
                            else
                            {
                                startIndex = m.Index;
                                matchLength = m.Length;
                            }

                            // Both sides are reduced to their table names through group tb and
                            // passed through SqlHelper.AddSquareBrackets, so they can be compared
                            // with each other and with the keys of tables.
                            join.MasterTable = SqlHelper.AddSquareBrackets(System.Text.RegularExpressions.Regex.Match(join.MasterTable, strRegTables).Result("${tb}"), this.DBMSType2);
                            join.SlaveTable = SqlHelper.AddSquareBrackets(System.Text.RegularExpressions.Regex.Match(join.SlaveTable, strRegTables).Result("${tb}"), this.DBMSType2);
                            Joins.Add(join);
                            // The match is overwritten with spaces and "1=1 ", exactly matchLength
                            // characters in total. The string therefore keeps its length, and
                            // later matches from the same collection still point at the right
                            // text. Example: a 12-character match becomes eight spaces followed by
                            // "1=1 ".
                            where_string = where_string.Substring(0, startIndex)
                                + new string(' ', matchLength - 4)
                                + "1=1 "
                                + where_string.Substring(startIndex + matchLength);

                        }
                    }
                }

                // Removes 1=1 placeholders that sit next to an and, then collapses runs of
                // whitespace. A clause that held only the join is left as the placeholder 1=1.
                where_string = System.Text.RegularExpressions.Regex.Replace(where_string, @"\s+1=1\s+and ", " ");
                where_string = System.Text.RegularExpressions.Regex.Replace(where_string, @" and\s+1=1 ", " ");
                where[i] = System.Text.RegularExpressions.Regex.Replace(where_string, @"\s+", " ");
            }
        }

        if (Joins.Count == 0)
        {
            return sql;
        }

        //规则上的多级条件关联表级联有严格的顺序限制
        //比如：tableA*=tableB, tableC*=tableA, 则 from 应该为 tableB left join tableA on tableB.Id=tableA.BId  left join tableC on tableA.Id= tableC.AId
        //比如：tableA*=B, tableC*=tableA, 且tableA不在源表，则 from应该为 tableC inner join tableA on 1=1 left join tableB on tableC.id = tableB.cid且tableA != tableB
        //比如：tableA*=tableB, tableB*=tableC, 且tableB不在源表，则 from应该为 tableC left join tableB on tableC.id = tableB.cid left join tableA on tableA.id = tableB.aid

        List<String> MasterTables = new List<string>();     //主表,当只有从表没有主表的时候，该主表作为默认主表，规则引擎只支持存在一个确切的唯一主表
        List<String> SlaveTables = new List<string>();      //从表

        //例外，就是形如tableA默认主表，tableB为从表，但是有tableA自关联，此类情形要求必须要规则from后至少有一个其它表存在，否则认为是循环关联表报错
        Dictionary<String, List<String>> EndJointMapDic = new Dictionary<string, List<string>>();

        // First pass: each slave table is recorded once, and EndJointMapDic maps each slave to the
        // distinct masters it is joined to.
        for (int i = 0; i < Joins.Count; i++)
        {
            if (!SlaveTables.Contains(Joins[i].SlaveTable))
                SlaveTables.Add(Joins[i].SlaveTable);

            if (!EndJointMapDic.ContainsKey(Joins[i].SlaveTable))
            {
                EndJointMapDic.Add(Joins[i].SlaveTable, new List<string>() { Joins[i].MasterTable });
            }
            else if (!EndJointMapDic[Joins[i].SlaveTable].Contains(Joins[i].MasterTable))
            {
                EndJointMapDic[Joins[i].SlaveTable].Add(Joins[i].MasterTable);
            }
        }

        // Roots are masters that never appear as slaves. Example: with A *= B and C *= A, A is
        // also a slave, so C is the only root.
        for (int i = 0; i < Joins.Count; i++)
        {
            if (!SlaveTables.Contains(Joins[i].MasterTable) && !MasterTables.Contains(Joins[i].MasterTable))
            {
                MasterTables.Add(Joins[i].MasterTable);
            }
        }

        //找出关联集合
        Stack<String> SlaveTablesStack = new Stack<string>();

        // A stack walk expands each slave's master list to include all of its masters' masters. If
        // a slave ends up in its own list, the joins form a cycle, and an exception with message
        // 35630 plus the table name is thrown. Example: B has master A and A has master C, so B's
        // list grows to A, C.
        foreach (string slaveTable in EndJointMapDic.Keys)
        {
            foreach (var EndJointMap in EndJointMapDic[slaveTable])
            {
                SlaveTablesStack.Push(EndJointMap);
            }

            while (SlaveTablesStack.Count > 0)
            {
                string table = SlaveTablesStack.Pop();
                if (EndJointMapDic.ContainsKey(table))
                {
                    foreach (var moreMap in EndJointMapDic[table])
                    {
                        if (!EndJointMapDic[slaveTable].Contains(moreMap))
                        {
                            EndJointMapDic[slaveTable].Add(moreMap);
                            SlaveTablesStack.Push(moreMap);
                        }
                    }
                }
            }

            if (EndJointMapDic[slaveTable].Contains(slaveTable))
            {
                throw new Exception(GetErrMsg(35630) + slaveTable);
            }
        }

        //归总each主表==>从表
        //TableA:[<TableB, <c1,c2>>, <TableC, <c3, c4>>]
        //TableB:[ <TableD, <c5, c6>>, <TableE, <c7, c8>>]
        //=>
        //TableA:[TableB, TableC, TableD, TableE]
        //TableB:[ TableD, TableE]
        //TableC:[]
        Dictionary<String, List<String>> KeyValuePairs = new Dictionary<string, List<string>>();

        // For each root, collects every table that lists the root, or an already collected table,
        // as a master. With the example above, C maps to A and B.
        foreach (string masterTable in MasterTables)
        {
            KeyValuePairs.Add(masterTable, new List<string>());

            SlaveTablesStack.Push(masterTable);

            while (SlaveTablesStack.Count > 0)
            {
                string table = SlaveTablesStack.Pop();
                foreach (string key in EndJointMapDic.Keys)
                {
                    if (EndJointMapDic[key].Contains(table) && !KeyValuePairs[masterTable].Contains(key))
                    {
                        KeyValuePairs[masterTable].Add(key);
                        SlaveTablesStack.Push(key);
                    }
                }
            }
        }

        List<String> startTable = new List<string>();   //起始表集合
        List<String> allSlaveTables = new List<string>(); //所有密切相关从表
        List<String> joinTables = new List<string>();   //关联集合

        // Each round writes one FROM group and removes that group's roots from KeyValuePairs, so
        // the loop ends once every root has been written.
        while (KeyValuePairs.Count > 0)
        {
            bool foundNewMasterTables = true;
            // The first remaining root starts the group. Any other root that shares a table below
            // it with the group joins the group, and the scan repeats until no more roots are
            // added.
            while (foundNewMasterTables)
            {
                foundNewMasterTables = false;
                foreach (string key in KeyValuePairs.Keys)
                {
                    // key是主表
                    if (!startTable.Contains(key))
                    {
                        //无起始表, 选取集合最多的
                        if (startTable.Count == 0)
                        {
                            foundNewMasterTables = true;
                            startTable.Add(key);
                            allSlaveTables.AddRange(KeyValuePairs[key]);
                        }
                        else
                        {
                            // Where 条件选取次序最高优先级
                            foreach (string cond in KeyValuePairs[key])
                            {
                                // The foreach breaks after the first match, so a key with several
                                // shared slaves is added to startTable only once. Its left
                                // joins are still emitted only once, because of the joinTables
                                // check.
                                if (allSlaveTables.Contains(cond))
                                {
                                    foundNewMasterTables = true;
                                    startTable.Add(key);
                                    allSlaveTables.AddRange(KeyValuePairs[key]);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            sql = sql ?? "";
            {
                string joinCond = "";
                // The group's roots are written first, joined to each other with inner join on
                // 1=1. Each root's tables are then left-joined in dependency order, and joinTables
                // keeps a table shared by two roots from being joined twice.
                foreach (string start in startTable)
                {
                    if (joinCond == "")
                    {
                        joinCond = this._GetTableString(start, tables);
                    }
                    else
                    {
                        joinCond = joinCond + " inner join " + this._GetTableString(start, tables) + " on 1=1 ";
                    }
                    joinTables.Add(start);
                }

                foreach (string start in startTable)
                {
                    List<String> startKey = new List<string>();
                    startKey.AddRange(KeyValuePairs[start]);

                    string[] startKeyArray = startKey.ToArray();
                    // Reorders a root's tables so each comes after its masters: a table later in
                    // the list than one of its masters is moved to just after the last such
                    // master. Example with A *= B and C *= A: if C's list is [B, A], B's masters
                    // include A at index 1, so B moves there, giving [A, B].
                    foreach (string startKeyString in startKeyArray)
                    {
                        int beforIndex = startKey.IndexOf(startKeyString);
                        int maxIndex = 0;
                        for (int i = 0; i < startKey.Count; i++)
                        {
                            if (EndJointMapDic[startKeyString].Contains(startKey[i]))
                            {
                                maxIndex = i;
                            }
                        }
                        if (maxIndex > beforIndex)
                        {
                            startKey.Remove(startKeyString);
                            startKey.Insert(maxIndex, startKeyString);
                        }
                    }

                    for (int i = 0; i < startKey.Count; i++)
                    {
                        where_string = startKey[i];
                        if (!joinTables.Contains(where_string))
                        {
                            joinTables.Add(where_string);
                            // Each table gets one LEFT JOIN whose ON text joins, with and, every
                            // Cond in which that table is the slave. Two join predicates on the
                            // same slave therefore become a single ON holding both.
                            joinCond += " left join " + this._GetTableString(where_string, tables) + " on ";
                            string joinString = string.Empty;
                            foreach (JoinCond join in Joins)
                            {
                                if (join.SlaveTable == startKey[i])
                                {
                                    if (joinString == string.Empty)
                                    {
                                        joinString += join.Cond;
                                    }
                                    else
                                    {
                                        joinString = joinString + " and " + join.Cond;
                                    }
                                }
                            }

                            joinCond += joinString;
                        }
                    }

                    KeyValuePairs.Remove(start);
                }

                // Separate groups are written into sql separated by commas.
                if (sql != "")
                {
                    sql += ",";
                }
                sql += joinCond;
                startTable.Clear();               //起始表集合
                allSlaveTables.Clear();           //所有密切相关从表
            }
        }

        // Tables now inside the join text are removed from the caller's tables map, matched
        // case-insensitively through Pubfunc.GetKeyIgnoreCase. The map is left holding only tables
        // that are not already in the join text.
        string keyString = "";
        foreach (JoinCond item in Joins)
        {
            keyString = Pubfunc.GetKeyIgnoreCase(tables, item.MasterTable);
            if (tables.ContainsKey(keyString))
            {
                tables.Remove(keyString);
            }

            keyString = Pubfunc.GetKeyIgnoreCase(tables, item.SlaveTable);
            if (tables.ContainsKey(keyString))
            {
                tables.Remove(keyString);
            }
        }

        return sql;
    }
    private string _GetTableString(string tableName, Dictionary<string, string> tables)
    {
        // Looks the name up exactly, then case-insensitively, and renders the entry as value plus
        // alias, joined by " as " on SQL Server and by a space otherwise. A name not in the map is
        // returned as given. Example: key a with value T gives "T as a" on SQL Server.
        string tableString = tableName;
        if (!tables.ContainsKey(tableString))
        {
            tableString = Pubfunc.GetKeyIgnoreCase(tables, tableString);
        }

        if (tables.ContainsKey(tableString))
        {
            Dictionary<String, String> tableDic = new Dictionary<string, string>();
            tableDic.Add(tableString, tables[tableString]);
            tableString = this.Set2String_(tableDic, ",", true, this.DbType == DBMSTypes.MSSQLSERVER ? " as " : " ");
        }

        return tableString;
    }

    /// <summary>
    /// 获取计算规则From语句
    /// </summary>
    /// <param name="hFrom">From语句块</param>
    /// <param name="onlyIncludeUsedDBTab">如果源表没有用到，就忽略</param>
    /// <param name="validExprs">计算表达式</param>
    protected void getSql_getFrom(ref Dictionary<string, string> hFrom, bool onlyIncludeUsedDBTab = false, XmlElement validExprs = null)
    {
        // Callers can pass validExprs to build FROM for a subset. When neither validExprs nor
        // m_oAllExpr is set, nothing is added.
        XmlElement useAllExpr = validExprs;
        if (validExprs == null)
        {
            useAllExpr = this.m_oAllExpr;
        }
            
        if (useAllExpr == null)
        {
            return;
        }

        // Adds data tables first, then the temp tables of Task fields, then, for update rules, the
        // tables named in field primary attributes, and Cax tables last. Each step adds only keys
        // that are not yet present, so earlier steps win on duplicates.
        getFrom_DTs_(ref hFrom, useAllExpr, onlyIncludeUsedDBTab);

        XmlElement exprRoot = useAllExpr;

        string tabName;
        XmlNodeList specNodes;

        tabName = "";
        //临时规则字段
        specNodes = exprRoot.SelectNodes(".//*[@symbol=" + ((int)ESRuleSymbolType.esRsymTaskFld).ToString() + " ]");
        // Task field nodes inside a subquery (inSubQry not 0) are skipped. The others add their
        // tempTabName, passed through SqlHelper.AddSquareBrackets on databases other than SQL
        // Server.
        foreach (XmlElement specNode in specNodes)
        {
            if (_getNodeAttr(specNode, "inSubQry", 0) == 0)
            {
                tabName = _getNodeAttr(specNode, "tempTabName", "");
                if (!string.IsNullOrEmpty(tabName))
                {
                    if (this.DbType != DBMSTypes.MSSQLSERVER)
                    {
                        tabName = SqlHelper.AddSquareBrackets(tabName, this.DBMSType2);
                    }

                    if (!hFrom.ContainsKey(tabName))
                    {
                        hFrom.Add(tabName, tabName);
                    }
                }
            }
        }

        if (this.RuleType == Enum_RuleType.eRuleUpd)
        {
            //退回到指定步骤，因为计算规则要调用这个，因此只有更新规则才自动设置退回，其他规则需要用到该字段的话，需要把该字段添加到From里面
            //发起是否可以退回，需要调用这个接口
            specNodes = exprRoot.SelectNodes(".//*[@symbol=" + ((int)ESRuleSymbolType.esRsymFld).ToString() + " ]");
            foreach (XmlElement specNode in specNodes)
            {
                if (_getNodeAttr(specNode, "inSubQry", 0) == 0)
                {
                    tabName = _getNodeAttr(specNode, "primary", "");
                    if (!string.IsNullOrEmpty(tabName))
                    {
                        // The table is the text before the first dot of primary. It is added only
                        // when it is not already a rule data table; data tables come from
                        // getFrom_DTs_.
                        tabName = tabName.Split('.')[0];
                        if (!m_oDBTabs.ContainsKey(tabName) && !hFrom.ContainsKey(tabName))
                        {
                            hFrom.Add(tabName, tabName);
                        }
                    }
                }
            }
        }

        // This step reads m_oAllExpr, not validExprs.
        this.getFrom_CaxTable_(ref hFrom);
    }

    /// <summary>
    /// Makes _getRelaDts append the data table ids to Rela only once per instance; this class never
    /// resets the flag.
    /// </summary>
    private bool m_bDealDtsOk = false;
    protected void _getRelaDts()
    {
        if (this.m_bDealDtsOk)
        {
            return;
        }
        for (int i = 0; i < this.m_oDBTabs.Count; i++)
        {
            ESDBTable dt = this.m_oDBTabs[i];
            Pubfunc.f_appItemToList(dt.Id.ToString(), ref this.m_tRela.RelaDataTables);
        }
        this.m_bDealDtsOk = true;
    }

    protected void getRela_Rt_(XmlElement allExpr = null)
    {
        //临时规则字段，返回本步骤对应的内部表
        XmlElement exprSet = (allExpr == null ? this.m_oAllExpr : allExpr);

        // Records the Rtt and Rtf ids of this-form and Task field nodes in Rela.
        XmlNodeList specNodes = exprSet.SelectNodes(string.Format(".//*[@symbol={0} or @symbol={1}]", ((int)ESRuleSymbolType.esRsymThisFldVar).ToString(), ((int)ESRuleSymbolType.esRsymTaskFld).ToString()));
        if (specNodes.Count == 0)
        {
            return;
        }

        int rttId = 0, rtfId = 0;
        string rttName = "", rtfName = "";
        foreach (XmlElement specNode in specNodes)
        {
            // The XPath selects only matching symbols, so _getNodeInfo_tmpFld sets the refs for
            // every node. Missing id attributes give 0, which is still appended.
            this._getNodeInfo_tmpFld(specNode, ref rttId, ref rttName, ref rtfId, ref rtfName);
            Pubfunc.f_appItemToList(rttId.ToString(), ref this.m_tRela.RelaRtts);
            Pubfunc.f_appItemToList(rtfId.ToString(), ref this.m_tRela.RelaRtfs);
        }
    }
    protected void getRela_Dt_(XmlElement allExpr = null)
    {
        XmlElement exprSet = (allExpr == null ? this.m_oAllExpr : allExpr);
        //数据表字段，返回数据表和数据表字段
        XmlNodeList specNodes = exprSet.SelectNodes(string.Format(".//*[@symbol={0}]", ((int)ESRuleSymbolType.esRsymFld).ToString()));
        if (specNodes.Count == 0)
        {
            return;
        }

        int dtId = 0, fldId = 0;
        foreach (XmlElement specNode in specNodes)
        {
            // Zero ids, which come from missing dtId or fldId attributes, are not recorded.
            this._getNodeInfo_fld(specNode, ref dtId, ref fldId);
            if (dtId != 0)
            {
                Pubfunc.f_appItemToList(dtId.ToString(), ref this.m_tRela.RelaDataTables);
            }
            if (fldId != 0)
                Pubfunc.f_appItemToList(fldId.ToString(), ref this.m_tRela.RelaDataFields);
        }
    }

    private void getFrom_DTs_(ref Dictionary<string, string> hFrom, XmlElement exprRoot, bool onlyIncludeUsedDBTab = false)
    {
        // Nothing is added when the rule has no data tables.
        if (this.m_oDBTabs.Count == 0)
        {
            return;
        }

        string curDtName = "";
        XmlNodeList specNodes;
        int isInSubQueryCount = 0;

        foreach (ESDBTable dt in this.m_oDBTabs)
        {
            curDtName = this._AddSquareBrackets(dt.Name);
            // A table counts as used when a field node's text contains "<name>.", bracketed or as
            // written. This is a substring test, so a table whose name ends with another table's
            // name can match both.
            specNodes = exprRoot.SelectNodes(".//*[@symbol=" + ((int)ESRuleSymbolType.esRsymFld).ToString() + " and (contains(@text,'" + curDtName + ".') or contains(@text,'" + dt.Name + ".'))]");
            // With onlyIncludeUsedDBTab set, tables that no field node mentions are skipped.
            // Without it, an unused table still goes into FROM, because an empty node list leaves
            // isInSubQueryCount at 0.
            if (specNodes.Count == 0 && onlyIncludeUsedDBTab)
            {
                continue;
            }
            isInSubQueryCount = 0;
            // A table is added if at least one of its field nodes lies outside a subquery. If
            // every mention is inside one, the last inSubQry value is non-zero and the table is
            // left out. Example: mentions with inSubQry 1 and then 0 stop at the 0 and add the
            // table.
            foreach (XmlElement specNode in specNodes)
            {
                isInSubQueryCount = _getNodeAttr(specNode, "inSubQry", 0);
                if (isInSubQueryCount == 0)
                {
                    break;
                }
            }

            //Oracle存在两种兼容性级别时都使用完整的库.表的引用形式
            if (isInSubQueryCount == 0 && !hFrom.ContainsKey(curDtName))
            {
                // Only SQL Server and Oracle add an entry. SQL Server uses RefName(true) as is,
                // and Oracle passes it through _getOrclTabName.
                if (this.DbType == DBMSTypes.MSSQLSERVER)
                {
                    hFrom.Add(curDtName, dt.RefName(true));
                }
                if (DBHelper.IsOracle(DbType))
                {
                    hFrom.Add(curDtName, _getOrclTabName(dt.RefName(true)));
                }
            }
        }
    }
    private void getFrom_CaxTable_(ref Dictionary<string, string> hFrom)
    {
        //取业务流程表单数据
        XmlNodeList specNodes = this.m_oAllExpr.SelectNodes(".//*[@symbol=" + ((int)ESRuleSymbolType.esRsymCaxFld).ToString() + "]");
        string curExpr = "";
        string curTabName = "";
        foreach (XmlElement specNode in specNodes)
        {
            if (this._getNodeAttr(specNode, "inSubQry", 0) == 0)
            {
                curExpr = this._getNodeAttr(specNode, "text", "");
                // The table is the part of the node text before the first dot, after
                // _getTabNameFromField strips any null-function wrapper. Text without a dot adds
                // nothing. The same name serves as both key and value.
                curTabName = this._getTabNameFromField(curExpr);
                //Oracle存在两种兼容性级别时都使用完整的库.表的引用形式
                if (!string.IsNullOrEmpty(curTabName) && !hFrom.ContainsKey(curTabName))
                {
                    hFrom.Add(curTabName, curTabName);
                }
            }
        }
    }

    /// <summary>
    /// 获取表的别名
    /// </summary>
    /// <param name="tabType"></param>
    /// <param name="rttId"></param>
    /// <param name="dtName"></param>
    /// <returns></returns>
    protected string getTabAlias_(enum_fromTableType tabType, int rttId = 0, string dtName = "")
    {
        return RulePubFunc.GetTabAlias_(tabType, this.RtId, rttId, dtName, this.DBMSType2);
    }

    //计算类型的规则，本用到的先数据表如果有关联查询字段，一般会关联回外部表单来操作，
    //会要求本表单和外部关联使用的表单主键必须是关联的，但如果本单同时关联了多个不同类型的报表，
    //则会用到的相关数据表对应的本单记录就需要join起来
    protected void getSql_getJoinRcId(ref System.Collections.Generic.List<string> coWhere, Dictionary<string, string> hFrom)
    {
        // Cross-table RcId equalities are added only when there are at least two data tables and
        // NotAddRcIdRel is off.
        if (this.m_oDBTabs.Count <= 1) 
        {
            return;
        }
        if (this.NotAddRcIdRel)
        {
            return;
        }
        ESDBTables dtsInFrom = new ESDBTables();
        string tabName = "";
        foreach (ESDBTable tab in this.m_oDBTabs)
        {
            // Only tables that have MapByRtIds and are already in FROM, looked up by bracketed
            // name, take part.
            if (!string.IsNullOrEmpty(tab.MapByRtIds))
            {
                tabName = this._AddSquareBrackets(tab.Name);
                if (hFrom.ContainsKey(tabName))
                {
                    dtsInFrom.Add(tab);
                }
            }
        }

        string s1 = "";
        string rcId = this._sysFldName(CESEnum_SysFld.sysRcId);
        //这里实际上还有优化的余地: 假如有A与B的关联，有B与C的关联，则只需要关联A与B、B与C的本单记录，但不用对所有个都关联到
        for (int i = 0; i < dtsInFrom.Count; i++)
        {
            for (int j = i + 1; j < dtsInFrom.Count; j++)
            {
                // Every pair of tables whose MapByRtIds lists share an id gets an equality of
                // their RcId fields. Example: three tables that all map to the same id produce
                // three equalities, one per pair.
                if (this._listMatch(dtsInFrom[i].MapByRtIds, dtsInFrom[j].MapByRtIds) == true)
                {
                    s1 = dtsInFrom[i].RefName(true) + "." + rcId + " = " + dtsInFrom[j].RefName(true) + "." + rcId;
                    coWhere.Add(s1);
                }
            }
        }
    }

    protected void getSql_getJoinApiTabRcId(ref System.Collections.Generic.List<string> coWhere, Dictionary<string, string> hFrom, ESWebApi api)
    {
        ESDBTables dtsInFrom = new ESDBTables();
        string tabName = "";
        foreach (ESDBTable tab in this.m_oDBTabs)
        {
            if (tab.IsWebApi == true)
            {
                tabName = _AddSquareBrackets(tab.Name);
                if (hFrom.ContainsKey(tabName))
                {
                    dtsInFrom.Add(tab);
                }
            }
        }

        string s1 = "";
        //这里实际上还有优化的余地: 假如有A与B的关联，有B与C的关联，则只需要关联A与B、B与C的本单记录，但不用对所有个都关联到
        for (int i = 0; i < dtsInFrom.Count; i++)
        {
            // Each Web API table already in FROM is filtered to @rcid through the API's own RcId
            // system field, bracketed for SQL Server.
            s1 = dtsInFrom[i].RefName(true) + "." + _AddSquareBrackets(api.WepApiSysFld[CESEnum_SysFld_WebApi.sysRcId]) + " = @rcid";
            coWhere.Add(s1);
        }
    }

    protected void getSql_getGroupBy(ref bool hasGroupBy, ref List<string> hGroupBy, XmlElement validExprs = null, bool thisFormDataInDB = false, string excludeDtName = "")
    {
        XmlElement exprRoot = validExprs;
        if (validExprs == null)
        {
            exprRoot = this.m_oAllExpr;
        }
        // Returns without touching hGroupBy unless grouping was already requested or the set
        // contains a grouping aggregate. Past this point hasGroupBy is reported true, even when
        // there is no select node.
        if (!hasGroupBy && !this._hasGroupFunc(exprRoot))
        {
            return;
        }

        hasGroupBy = true;
        // Works only on the select position. Each child is a select item whose first child is the
        // parsed expression and whose finalSql attribute holds its SQL.
        XmlNode selectNode = exprRoot.SelectSingleNode("select");
        if (selectNode == null)
        {
            return;
        }

        XmlElement node;
        string groupElem = "";

        string ignoreGroupExprSpec = "";

        foreach (XmlElement item in selectNode.ChildNodes)
        {
            node = (XmlElement)item.ChildNodes.Item(0);
            // A pure grouping aggregate needs nothing in GROUP BY. A plain expression that
            // references fields or variables is grouped by its whole finalSql text.
            if (this._isGroupFunc(node))
            {
                continue;
            }
            if (!this._hasGroupFunc(node))
            {
                if (this._IsVarOrIncludeVar(node, thisFormDataInDB))
                {
                    groupElem = item.GetAttribute("finalSql");
                    if (!(hGroupBy.Contains(groupElem)))
                    {
                        hGroupBy.Add(groupElem);
                    }
                }
            }
            else //如果有聚合函数
            {
                string thisFldVarSpec = "";
                if (thisFormDataInDB)
                {
                    thisFldVarSpec = " or @symbol=" + ((int)ESRuleSymbolType.esRsymThisFldVar);
                }

                // For items that mix aggregates with plain references, each field-like node not
                // under a grouping aggregate is grouped by its own text; this-form fields count
                // only when form data is in the database. Example: if sum is a grouping aggregate
                // node, sum(T.a) + T.b groups by T.b alone.
                ignoreGroupExprSpec = "(@symbol=" + ((int)ESRuleSymbolType.esRsymFld) +
                                    " or @symbol=" + ((int)ESRuleSymbolType.esRsymTaskFld) +
                                    " or @symbol=" + ((int)ESRuleSymbolType.esRsymToFormVariant) +
                                    " or @symbol=" + ((int)ESRuleSymbolType.esRsymCaxFld) +
                                    thisFldVarSpec +
                                    ") and count(ancestor::*[@symbol=" + ((int)ESRuleSymbolType.esRsymGroupFun) +
                                    " and @ifgrpby=1])=0";

                // Nodes whose text contains excludeDtName followed by a dot are kept out of GROUP
                // BY.
                if (!string.IsNullOrEmpty(excludeDtName))
                {
                    ignoreGroupExprSpec += string.Format(" and not(contains(@text,'{0}.'))", excludeDtName);
                }

                XmlNodeList noGroupExprNodes = node.SelectNodes(
                    string.Format(".//*[{0}]", ignoreGroupExprSpec));

                foreach (XmlElement selectExprNode in noGroupExprNodes)
                {
                    groupElem = selectExprNode.GetAttribute("text");
                    if (!(hGroupBy.Contains(groupElem)))
                    {
                        hGroupBy.Add(groupElem);
                    }
                }
            }
        }
    }

    private bool _hasGroupFunc(XmlElement exprNode)
    {
        // Searches descendants only. The .// path does not match the context node, which is what
        // _isGroupFunc checks.
        return exprNode.SelectSingleNode(".//*[@symbol=" + ((int)ESRuleSymbolType.esRsymGroupFun) + " and @ifgrpby=1]") != null;
    }

    private bool _isGroupFunc(XmlElement exprNode)
    {
        // A node is a grouping aggregate only when it has both the GroupFun symbol and ifgrpby of
        // 1. A missing symbol reads as -1 and never matches.
        return this._getNodeAttr(exprNode, "symbol", -1) == ((int)ESRuleSymbolType.esRsymGroupFun) && this._getNodeAttr(exprNode, "ifgrpby", 0) == 1;
    }

    private bool _shouldBeGroupBy(XmlElement exprNode)
    {
        // Applies the same rule as the plain-expression branch of getSql_getGroupBy, without
        // counting this-form fields.
        if (_isGroupFunc(exprNode))
        {
            return false;
        }
        if (!this._hasGroupFunc(exprNode))
        {
            if (this._IsVarOrIncludeVar(exprNode))
            {
                return true;
            }
        }

        return false;
    }

    private bool _IsVarOrIncludeVar(XmlElement exprNode, bool thisFormDataInDB=false)
    {
        // A field-like node counts as a variable itself, and a this-form field counts only when
        // thisFormDataInDB is set. Every other case falls through to a search of the node's
        // descendants for the same symbols.
        switch ((ESRuleSymbolType)_getNodeAttr(exprNode, "symbol", -1))
        {
            case ESRuleSymbolType.esRsymFld:
            case ESRuleSymbolType.esRsymCaxFld:
            case ESRuleSymbolType.esRsymToFormVariant:
            case ESRuleSymbolType.esRsymTaskFld:
                return true;
            case ESRuleSymbolType.esRsymThisFldVar:
                if (thisFormDataInDB)
                {
                    return true;
                }
                break;
            case ESRuleSymbolType.esRsymConstant:
                break;
            case ESRuleSymbolType.esRsymReverTypeIns:
                break;
            case ESRuleSymbolType.esRsymFun:
                break;
        }

        string searchInExprNode = ".//*[@symbol=" + ((int)ESRuleSymbolType.esRsymFld).ToString()
            + " or @symbol=" + ((int)ESRuleSymbolType.esRsymTaskFld).ToString()
            + " or @symbol=" + ((int)ESRuleSymbolType.esRsymToFormVariant).ToString()
            + " or @symbol=" + ((int)ESRuleSymbolType.esRsymCaxFld).ToString();

        if (thisFormDataInDB)
        {
            searchInExprNode += " or @symbol=" + ((int)ESRuleSymbolType.esRsymThisFldVar).ToString();
        }

        searchInExprNode += "]";

        if (exprNode.SelectNodes(searchInExprNode).Count > 0)
        {
            return true;
        }

        return false;
    }

    private bool _listMatch(string s1, string s2, char splitChar = ',')
    {
        // True when the two separated lists share at least one item, compared exactly. An empty or
        // null list never matches. Example: "a,b" and "b" match, while "a" and "ab" do not.
        if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
        {
            return false;
        }
        string[] e1 = s1.Split(splitChar);
        string[] e2 = s2.Split(splitChar);
        for (int i = 0; i < e1.Length; i++)
        {
            for (int j = 0; j < e2.Length; j++)
            {
                if (e1[i] == e2[j])
                {
                    return true;
                }
            }
        }
        return false;
    }

    protected string _sysFldName(CESEnum_SysFld fldName)
    {
        return SqlHelper.SysFldName(fldName);
    }

    protected string _AddSquareBrackets(string word)
    {
        // Brackets are added only for SQL Server; other databases get the word unchanged.
        if (DbType != DBMSTypes.MSSQLSERVER)
        {
            return word;
        }
        return SqlHelper.AddSquareBrackets(word, this.DBMSType2);
    }

    protected void _AddIsNull(CESEnum_BaseType exprType, DBMSTypes dbmstype, ref string exprTxt)
    {
        // Wraps numbers with a 0 default and String or NText values with an empty-string default,
        // using the null function SqlHelper.IsNullFunc gives for dbmstype. Other types are left
        // unchanged. Example: a numeric a.b becomes <func>(a.b,0).
        switch (exprType)
        {
            case CESEnum_BaseType.esBaseTypeNum:
                exprTxt = SqlHelper.IsNullFunc(dbmstype) + "(" + exprTxt + ",0)";
                break;
            case CESEnum_BaseType.esBaseTypeString:
            case CESEnum_BaseType.esBaseTypeNText:
                exprTxt = SqlHelper.IsNullFunc(dbmstype) + "(" + exprTxt + ",'')";
                break;
        }

    }
    protected string _TableRefName(string refName)
    {
        // Only Oracle names are stripped by _getOrclTabName; other databases get refName
        // unchanged.
        if (DBHelper.IsOracle(this.DbType))
        {
            return _getOrclTabName(refName);
        }

        return refName;

    }

    private string _getOrclTabName(string refName)
    {
        //后续可以放到公共方法中做成帮助函数
        string tabName = refName;
        // Keeps the text after the first ".." and removes every square bracket. Example: [db]..[T]
        // gives T, and [T] gives T.
        int i = refName.IndexOf(@"..");
        if (i >= 0)
        {
            tabName = tabName.Substring(i + 2);
        }

        return tabName.Replace("[", "").Replace("]", "");
    }
    private string _getTabNameFromField(string fldSpec, ref string fldName)
    {
        string curField = fldSpec;
        // If the text contains the null function name followed by '(', compared
        // case-insensitively, the field is taken from after that '(' up to the first comma. The
        // rest is split at its first dot into table and field. Example: with a function named F,
        // "F(T.c,0)" gives table T and field c; "c" alone gives two empty strings.
        int isNullPos = curField.ToLower().IndexOf(SqlHelper.IsNullFunc(this.DBMSType2).ToLower() + "(");
        if (isNullPos >= 0)
        {
            // The offset is the length of the null function's name plus the "(".
            curField = curField.Substring(isNullPos + SqlHelper.IsNullFunc(this.DBMSType2).Length + 1);
            isNullPos = curField.IndexOf(",");
            curField = curField.Substring(0, isNullPos);
        }
        int i = curField.IndexOf(".");
        if (i >= 0)
        {
            fldName = curField.Substring(i + 1);
            curField = curField.Substring(0, i);
        }
        else
        {
            fldName = "";
            curField = "";
        }

        return curField;
    }
    private string _getTabNameFromField(string fldSpec)
    {
        string fldName = "";

        return _getTabNameFromField(fldSpec, ref fldName);
    }

    protected CESEnum_BaseType _getFldBaseType(string fldSpec)
    {
        // Falls back to the string base type when the text names no table or field, or when that
        // table or field is not among the rule's data tables.
        CESEnum_BaseType bt = CESEnum_BaseType.esBaseTypeString;
        string dtName = "", fldName = "";
        ESDBTable curDt;
        ESDBField curFld;

        dtName = _getTabNameFromField(fldSpec, ref fldName);

        if (string.IsNullOrEmpty(dtName) || string.IsNullOrEmpty(fldName))
        {
            return bt;
        }

        if (!this.m_oDBTabs.ContainsKey(dtName))
        {
            return bt;
        }

        curDt = this.m_oDBTabs.Item(dtName);
        if (!(curDt.Fields.ContainsKey(fldName)))
        {
            return bt;
        }

        curFld = curDt.Fields.Item(fldName);
        bt = curFld.BaseType;

        return bt;
    }

    protected string Set2String_(Dictionary<string, string> set, string split = ",", bool includeKeyInItem = true, string linkKeyAndValueWith = "", bool putKeyFirst = false)
    {
        string result = "";

        string tempStr = "";
        string tempValue = "";
        foreach (string item in set.Keys)
        {
            if (!string.IsNullOrEmpty(result))
            {
                result += split;
            }
            tempValue = set[item];

            // An item is written as value, link, key (or key first with putKeyFirst) only when
            // keys are included, a link is given and the value differs from the key; otherwise the
            // value alone is written. Example: {a: T} with " as " gives "T as a", and {T: T} gives
            // "T".
            if (includeKeyInItem && linkKeyAndValueWith != "" && tempValue != item)
            {
                if (putKeyFirst)
                {
                    tempStr = item + linkKeyAndValueWith + set[item];
                }
                else
                {
                    tempStr = set[item] + linkKeyAndValueWith + item;
                }
            }
            else
            {
                tempStr = set[item];
            }
            result += tempStr;

        }
        return result;
    }

    protected string HashKey2String(Dictionary<string, string> set, string split = ",")
    {
        // Joins only the keys, in dictionary enumeration order.
        string result = "";

        foreach (string item in set.Keys)
        {
            if (!string.IsNullOrEmpty(result))
            {
                result += split;
            }
            result += item;

        }
        return result;
    }

    protected string Set2String_(List<string> set, string split = ",")
    {
        // The separator is added only once result is non-empty, so leading empty items add
        // nothing; an empty list gives an empty string.
        string result = "";

        foreach (string item in set)
        {
            if (!string.IsNullOrEmpty(result))
            {
                result += split;
            }
            result += item;
        }

        return result;
    }

    protected XmlElement getSpec_(string finalSql, bool thisFormDataInDB = false, int caxDocType = 0, XmlElement exprSet = null, bool withRuleProcParam = false)
    {
        // The spec records whether form data is read from the database, along with the final SQL.
        // Parameters and Task field tables are then added as children, and Cax tables too when
        // caxDocType is non-zero.
        XmlElement specNode = m_oXml.CreateElement("spec");
        specNode.SetAttribute("usedb", thisFormDataInDB ? "1" : "0");
        specNode.SetAttribute("sql", finalSql);
        this.getSpec_(ref specNode, thisFormDataInDB, exprSet, Enum_esExpUseFor.esExpUseForUnknow, withRuleProcParam);

        if (caxDocType != 0)
        {
            this.getSpec_getCaxTables(ref specNode, caxDocType);
        }

        return specNode;
    }
    protected void getSpec_(ref XmlElement specNode, bool thisFormDataInDB = false, XmlElement exprSet = null, Enum_esExpUseFor useFor = Enum_esExpUseFor.esExpUseForUnknow, bool withRuleProcParam = false)
    {
        // Parameters and Task field tables are collected first. The checks below run only when
        // form data is in the database, and relation ids are recorded last, after those checks
        // pass.
        XmlElement useExprSet = (exprSet == null ? this.m_oAllExpr : exprSet);

        this.getSpec_getParamReplace(ref specNode, thisFormDataInDB, useExprSet, withRuleProcParam);
        this.getSpec_getParamRtts(ref specNode, useExprSet);

        if (thisFormDataInDB)
        {
            XmlNodeList tempExprNodes;
            //步骤编辑时，不能使用本单字段
            if (Pubfunc.f_itemExists(((int)ESRuleStatType.esRstLockFilter).ToString(), this.Op)
                || Pubfunc.f_itemExists(((int)ESRuleStatType.esRstLockFilterDelete).ToString(), this.Op)
                || Pubfunc.f_itemExists(((int)ESRuleStatType.esRstIsLock).ToString(), this.Op)
                || Pubfunc.f_itemExists(((int)ESRuleStatType.esRstIsRelock).ToString(), this.Op))
            {
                // Under the lock-filter, lock-filter-delete, is-lock or relock operations, Task
                // fields are rejected with message 35856 followed by the texts of the offending
                // fields.
                tempExprNodes = useExprSet.SelectNodes(this._searchInXml(ESRuleSymbolType.esRsymTaskFld));
                if (tempExprNodes.Count > 0)
                {
                    string tmpFlds = "";
                    foreach (XmlElement tempExprNode in tempExprNodes)
                    {
                        Pubfunc.f_appItemToList(this._getNodeAttr(tempExprNode, "text", ""), ref tmpFlds);
                    }

                    tmpFlds = GetErrMsg(35856) + "\r\n" + tmpFlds;
                    throw new ESUserInputException(tmpFlds);
                }
            }

            //锁定是应用是使用的本单变量创建的时候，获取静态变量会获取不到
            if (useFor == Enum_esExpUseFor.esLockExp ||
            useFor == Enum_esExpUseFor.eslockDeleteExp ||
            useFor == Enum_esExpUseFor.esNoticeWhere ||
            useFor == Enum_esExpUseFor.esHidExp)
            {
                // For lock, lock-delete, notice and hide expressions, this-form fields not yet
                // created and all Task fields are rejected. The message names each one as
                // rttName.rtfName under the localized label for that expression.
                tempExprNodes = useExprSet.SelectNodes(".//*[(@symbol=" + ((int)ESRuleSymbolType.esRsymThisFldVar).ToString()
                    + " and @created=0) or  @symbol=" + ((int)ESRuleSymbolType.esRsymTaskFld).ToString() + "]");

                if (tempExprNodes.Count > 0)
                {
                    string tmpNames = "", errExprLine = "";
                    foreach (XmlElement tempExprNode in tempExprNodes)
                    {
                        Pubfunc.f_appItemToList(this._getNodeAttr(tempExprNode, "rttName", "") + "." + this._getNodeAttr(tempExprNode, "rtfName", ""), ref tmpNames);
                    }

                    errExprLine = "";
                    if (useFor == Enum_esExpUseFor.esLockExp)
                    {
                        errExprLine = ResourceExternal.LoadResString("24118", "模板锁定条件");
                    }
                    else if (useFor == Enum_esExpUseFor.eslockDeleteExp)
                    {
                        errExprLine = ResourceExternal.LoadResString("24133", "模板仅锁定删除条件");
                    }
                    else if (useFor == Enum_esExpUseFor.esNoticeWhere)
                    {
                        errExprLine = ResourceExternal.LoadResString("24121", "模板公告条件");
                    }
                    else if (useFor == Enum_esExpUseFor.esHidExp)
                    {
                        errExprLine = ResourceExternal.LoadResString("24148", "模板隐藏条件");
                    }

                    tmpNames = ResourceExternal.ErrMsg
                        (ResourceExternal.LoadResString("24149", "@中不能使用未创建的本报表字段:")
                        , errExprLine)
                        + "\r\n" + tmpNames;
                    throw new ESUserInputException(tmpNames);
                }
            }

        }

        // exprSet is passed on as given; the getRela_* methods fall back to m_oAllExpr when it is
        // null.
        this.getRela_Dt_(exprSet);
        this.getRela_Rt_(exprSet);
    }

    /// <summary>
    /// Covers only the lock-filter cases. Instead of throwing, it records the error through SetErr
    /// and returns false.
    /// </summary>
    private bool _getSpec_checkValid(XmlElement exprSet = null)
    {
        try
        {
            XmlElement useExprSet = (exprSet == null ? this.m_oAllExpr : exprSet);

            //步骤编辑时，不能使用本单字段
            if (Pubfunc.f_itemExists(((int)ESRuleStatType.esRstLockFilter).ToString(), this.Op)
                || Pubfunc.f_itemExists(((int)ESRuleStatType.esRstLockFilterDelete).ToString(), this.Op))
            {
                XmlNodeList tempExprNodes = useExprSet.SelectNodes(this._searchInXml(ESRuleSymbolType.esRsymTaskFld));
                if (tempExprNodes.Count > 0)
                {
                    string tmpFlds = "";
                    foreach (XmlElement tempExprNode in tempExprNodes)
                    {
                        Pubfunc.f_appItemToList(this._getNodeAttr(tempExprNode, "text", ""), ref tmpFlds);
                    }

                    tmpFlds = GetErrMsg(35856) + "\r\n" + tmpFlds;
                    throw new ESUserInputException(tmpFlds);
                }
            }

            return true;
        }
        catch (Exception exc)
        {
            this.SetErr("Error in cRuleBase._getSpec_checkValid: " + exc.Message);
            return false;
        }
    }


    private void getSpec_getParamReplace(ref XmlElement specNode, bool thisFormDataInDB = false, XmlElement exprSet = null, bool withRuleProcParam=false)
    {
        XmlElement useExprSet = (exprSet == null ? this.m_oAllExpr : exprSet);

        XmlNodeList tempExprNodes;

        // A system variable becomes a parameter only when m_oAllExpr holds a node with that text.
        // Constants and user variables are matched under different symbols.
        XmlElement paramRoot = m_oXml.CreateElement("params");
        //系统参数，@现在只有本报表可以使用
        this._addParam(ref paramRoot, Enum_ParamType.esParamToday, ESRuleSymbolType.esRsymConstant, cst_SysVar_currentDate);
        this._addParam(ref paramRoot, Enum_ParamType.esParamNow, ESRuleSymbolType.esRsymConstant, cst_SysVar_currentDateTime);
        this._addParam(ref paramRoot, Enum_ParamType.esParamTaskName, ESRuleSymbolType.esRsymConstant, cst_SysVar_currentTask);
        this._addParam(ref paramRoot, Enum_ParamType.esParamRcId, ESRuleSymbolType.esRsymConstant, cst_SysVar_RcId);
        this._addParam(ref paramRoot, Enum_ParamType.esParamWebApiBody, ESRuleSymbolType.esRsymConstant, cst_SysVar_WebApiBody);

        this._addParam(ref paramRoot, Enum_ParamType.esParamUser, ESRuleSymbolType.esRsymReverTypeIns, cst_SysVar_userName);
        this._addParam(ref paramRoot, Enum_ParamType.esParamUser, ESRuleSymbolType.esRsymReverTypeIns, cst_SysVar_userDisp);
        this._addParam(ref paramRoot, Enum_ParamType.esParamUser, ESRuleSymbolType.esRsymReverTypeIns, cst_SysVar_userLogin);
        this._addParam(ref paramRoot, Enum_ParamType.esParamUser, ESRuleSymbolType.esRsymReverTypeIns, cst_SysVar_userDept);
        this._addParam(ref paramRoot, Enum_ParamType.esParamUser, ESRuleSymbolType.esRsymReverTypeIns, cst_SysVar_userWorkDept);
        this._addParam(ref paramRoot, Enum_ParamType.esParamUser, ESRuleSymbolType.esRsymReverTypeIns, cst_SysVar_userDeptId);
        this._addParam(ref paramRoot, Enum_ParamType.esParamUser, ESRuleSymbolType.esRsymReverTypeIns, cst_SysVar_userOrg);
        this._addParam(ref paramRoot, Enum_ParamType.esParamUser, ESRuleSymbolType.esRsymReverTypeIns, cst_SysVar_userDeptFullName);
        this._addParam(ref paramRoot, Enum_ParamType.esParamUser, ESRuleSymbolType.esRsymReverTypeIns, cst_SysVar_userOrgFullName);
        this._addParam(ref paramRoot, Enum_ParamType.esParamUser, ESRuleSymbolType.esRsymReverTypeIns, cst_SysVar_userMobilePhone);
        this._addParam(ref paramRoot, Enum_ParamType.esParamUser, ESRuleSymbolType.esRsymReverTypeIns, cst_SysVar_userAgentName);

        tempExprNodes = null;
        // With form data in the database, only this-form fields not yet created become parameters,
        // plus an RcId parameter; otherwise every this-form field becomes one. _hasSymbol tests
        // m_oAllExpr, while the node search uses useExprSet.
        if (thisFormDataInDB)
        {
            if (this._hasSymbol(ESRuleSymbolType.esRsymThisFldVar))
            {
                this._getSpec_newParam(ref paramRoot, Enum_ParamType.esParamRcId, Enum_ExpDataType.esDTypeString, cst_SysVar_RcId);
                tempExprNodes = useExprSet.SelectNodes(string.Format(".//*[@symbol='{0}' and @created=0]", (int)ESRuleSymbolType.esRsymThisFldVar));
            }
        }
        else
        {
           tempExprNodes =  useExprSet.SelectNodes(this._searchInXml(ESRuleSymbolType.esRsymThisFldVar));
        }

        if (tempExprNodes != null && tempExprNodes.Count > 0)
        {
            foreach (XmlElement tempExprNode in tempExprNodes)
            {
                // Each parameter is named by the node text and described by its content; a missing
                // dataType reads as 0.
                this._getSpec_newParam(ref paramRoot, Enum_ParamType.esParamRtfId, (Enum_ExpDataType)this._getNodeAttr(tempExprNode, "dataType", 0)
                    , this._getNodeAttr(tempExprNode, "text", ""), this._getNodeAttr(tempExprNode, "content", ""));
            }
        }
        //网页类型用到了输入参数
        if (RuleType == Enum_RuleType.eRuleQrySimple || RuleType == Enum_RuleType.eRuleQry || RuleType == Enum_RuleType.eRuleCaxQry || RuleType == Enum_RuleType.eRuleWebApiReader)
        {
            // Query rules and Web API reader rules expose their input parameters.
            this._addParam_input(ref paramRoot);
        }

        // Detail-insert and messaging rules always get the RcId parameter, and messaging rules
        // also get AppId as a number. _getSpec_newParam skips any parameter an earlier step
        // already added.
        if (RuleType == Enum_RuleType.eRuleInsDetail || RuleType == Enum_RuleType.eRuleMail
            || RuleType == Enum_RuleType.eRuleSms || RuleType == Enum_RuleType.eRuleMessage)
        {
            this._getSpec_newParam(ref paramRoot, Enum_ParamType.esParamRcId, Enum_ExpDataType.esDTypeString, cst_SysVar_RcId);
        }

        if (RuleType == Enum_RuleType.eRuleMail
            || RuleType == Enum_RuleType.eRuleSms || RuleType == Enum_RuleType.eRuleMessage)
        {
            this._getSpec_newParam(ref paramRoot, Enum_ParamType.esParamAppId, Enum_ExpDataType.esDTypeNum, cst_SysVar_AppId);
        }
        if (withRuleProcParam)
        {
            if (RuleType == Enum_RuleType.eRuleProcedureQry || RuleType == Enum_RuleType.eRuleProcedureExec)
            {
                this._getSpec_newParam(ref paramRoot,Enum_ParamType.esParamProcParams,Enum_ExpDataType.esDTypeString,cst_SysVar_Pro_Func_Params);
            }
        }

        // An empty params element is not attached.
        if (paramRoot.ChildNodes.Count > 0)
        {
            specNode.AppendChild(paramRoot);
        }
    }

    private bool _hasSymbol(ESRuleSymbolType symbol)
    {
        return this.m_oAllExpr.SelectSingleNode(this._searchInXml(symbol)) != null;
    }
    private void _addParam(ref XmlElement paramRoot, Enum_ParamType paramType, ESRuleSymbolType symbol, string transText = "")
    {
        XmlNode exprNode = this.m_oAllExpr.SelectSingleNode(this._searchInXml(symbol, transText));

        if (exprNode == null)
        {
            return;
        }

        // A node without a dataType attribute is given type 2.
        Enum_ExpDataType baseType = (Enum_ExpDataType)this._getNodeAttr(exprNode, "dataType", 2);

        this._getSpec_newParam(ref paramRoot, paramType, baseType, transText);

    }


    protected string _searchInXml(ESRuleSymbolType symbol, string transText = "")
    {
        string searchText = "";
        if (string.IsNullOrEmpty(transText))
        {
            // The symbol is compared as a string in the XPath. transText is placed inside single
            // quotes without escaping, so it must not contain a single quote.
            searchText = string.Format(".//*[@symbol='{0}']", (int)symbol);
           
        }
        else
        {
            searchText = string.Format(".//*[@symbol='{0}' and @text='{1}']", (int)symbol, transText);
        }
        return searchText;
    }
    protected void _getSpec_newParam(ref XmlElement paramRoot, Enum_ParamType paramType, Enum_ExpDataType baseType = Enum_ExpDataType.esDTypeString, string paramName = "", string desc = "")
    {
        // A parameter is unique by paramsymbol and paramname. A second request for the same pair
        // is ignored, so the first request's type and description remain.
        string searchText = String.Format("param[@paramsymbol={0} and @paramname='{1}']", ((int)paramType).ToString(), paramName);
        
        if (paramRoot.SelectSingleNode(searchText) != null)
        {
            return;
        }

        //相同的参数就不用重复计算
        XmlElement paramNode = m_oXml.CreateElement("param");
        paramNode.SetAttribute("paramsymbol", ((int)paramType).ToString());
        paramNode.SetAttribute("basetype", ((int)baseType).ToString());
        paramNode.SetAttribute("paramname", paramName);
        if (!string.IsNullOrEmpty(desc))
        {
            paramNode.SetAttribute("desc", desc);
        }
        paramRoot.AppendChild(paramNode);
    }

    private void _addParam_input(ref XmlElement paramRoot)
    {
        string searchText = String.Format(".//*[@symbol='{0}' or @symbol='{1}']", (int)ESRuleSymbolType.esRsymImportIns, (int)ESRuleSymbolType.esRsymWebApiParam);
        XmlNodeList specNodes = this.m_oAllExpr.SelectNodes(searchText);
        if (specNodes.Count == 0)
        {
            return;
        }
        string expr = "";
        int i = -1;
        foreach (XmlElement node in specNodes)
        {
            // The parameter's description is the content between its first dot and the following
            // '['. Example: content p.name[x] gives name. Nodes without content, or without a dot,
            // are skipped.
            expr = this._getNodeAttr(node, "content", "");
            if (!string.IsNullOrEmpty(expr))
            {
                i = expr.IndexOf('.');
                if (i >= 0)
                {
                    expr = expr.Substring(i + 1);
                    i = expr.IndexOf('[');
                    expr = expr.Substring(0, i);

                    this._getSpec_newParam(ref paramRoot, Enum_ParamType.esParamInputVar,
                        (Enum_ExpDataType)this._getNodeAttr(node, "dataType", 0),
                        this._getNodeAttr(node, "text", ""), expr);
                }
            }
        }
    }

    private void getSpec_getParamRtts(ref XmlElement specNode, XmlElement exprSet = null)
    {
        XmlElement useExprSet = (exprSet == null ? this.m_oAllExpr : exprSet);

        //取对应关联表单的T，F名称
        XmlNodeList specNodes = useExprSet.SelectNodes(this._searchInXml(ESRuleSymbolType.esRsymTaskFld));
        if (specNodes.Count == 0)
        {
            return;
        }

        // Builds rtts with one t element per Rtt id and one f element per Rtf id inside it.
        // Repeated ids reuse the existing element, so the names from the first node are kept.
        XmlElement paramRoot = m_oXml.CreateElement("rtts");
        XmlElement tElem, fElem;
        int rttId = 0, rtfId = 0;
        string rttName = "", rtfName = "";
        foreach (XmlElement node in specNodes)
        {
            this._getNodeInfo_tmpFld(node, ref rttId, ref rttName, ref rtfId, ref rtfName);
            tElem = (XmlElement)paramRoot.SelectSingleNode(string.Format("t[@id='{0}']", rttId));
            if (tElem == null)
            {
                tElem = m_oXml.CreateElement("t");
                tElem.SetAttribute("id", rttId.ToString());
                tElem.SetAttribute("name", rttName);
                paramRoot.AppendChild(tElem);
            }
            fElem = (XmlElement)tElem.SelectSingleNode(string.Format("f[@id='{0}']", rtfId));
            if (fElem == null)
            {
                fElem = m_oXml.CreateElement("f");
                fElem.SetAttribute("id", rtfId.ToString());
                fElem.SetAttribute("name", rtfName);
                tElem.AppendChild(fElem);
            }
        }

        if (paramRoot.ChildNodes.Count > 0)
        {
            specNode.AppendChild(paramRoot);
        }
    }

    private void _getNodeInfo_tmpFld(XmlElement node, ref int rttId, ref string rttName, ref int rtfId, ref string rtfName)
    {
        ESRuleSymbolType sym = (ESRuleSymbolType)this._getNodeAttr(node, "symbol", -1);
        // For nodes that are neither Task nor this-form fields, the refs are left unchanged, so
        // callers still hold the previous node's values.
        if (sym != ESRuleSymbolType.esRsymTaskFld && sym != ESRuleSymbolType.esRsymThisFldVar)
        {
            return;
        }

        rttId = this._getNodeAttr(node, "rttId", 0);
        rtfId = this._getNodeAttr(node, "rtfId", 0);
        rttName = this._getNodeAttr(node, "rttName", "");
        rtfName = this._getNodeAttr(node, "rtfName", "");
    }
    private void _getNodeInfo_fld(XmlElement node, ref int dtId, ref int fldId)
    {
        if ((this._getNodeAttr(node, "symbol", -1) != (int)ESRuleSymbolType.esRsymFld))
        {
            return;
        }

        dtId = this._getNodeAttr(node, "dtId", 0);
        fldId = this._getNodeAttr(node, "fldId", 0);
    }

    private void getSpec_getCaxTables(ref XmlElement specNode, int caxDocType)
    {
        // Reads m_oAllExpr. The cax element is attached before the loop, so it appears whenever
        // any Cax field exists; fields are grouped by Cax table name and then by field name.
        XmlNodeList specNodes = m_oAllExpr.SelectNodes(this._searchInXml(ESRuleSymbolType.esRsymCaxFld));
        if (specNodes.Count == 0)
        {
            return;
        }

        XmlElement paramRoot = m_oXml.CreateElement("cax");
        paramRoot.SetAttribute("docType", caxDocType.ToString());
        specNode.AppendChild(paramRoot);

        string cTabName = "", cFldName = "";
        int dataType = 0;

        XmlElement tElem, fElem;
        foreach (XmlElement node in specNodes)
        {
            this._getNodeInfo_caxFld(node, ref cTabName, ref cFldName, ref dataType);
            tElem = (XmlElement)paramRoot.SelectSingleNode(string.Format("t[@name='{0}']", cTabName));
            if (tElem == null)
            {
                tElem = m_oXml.CreateElement("t");
                tElem.SetAttribute("name", cTabName);
                paramRoot.AppendChild(tElem);
            }
            fElem = (XmlElement)tElem.SelectSingleNode(string.Format("f[@name='{0}']", cFldName));
            if (fElem == null)
            {
                fElem = m_oXml.CreateElement("f");
                fElem.SetAttribute("name", cFldName);
                fElem.SetAttribute("datatype", dataType.ToString());
                tElem.AppendChild(fElem);
            }
        }
    }
    private void _getNodeInfo_caxFld(XmlElement node, ref string caxTabName, ref string caxFldName, ref int dataType)
    {
        if ((this._getNodeAttr(node, "symbol", -1) != (int)ESRuleSymbolType.esRsymCaxFld))
        {
            return;
        }

        caxTabName = this._getNodeAttr(node, "caxTName", "");
        caxFldName = this._getNodeAttr(node, "caxFName", "");
        dataType = this._getNodeAttr(node, "dataType", 0);
    }
    protected string getWfCondSpec()
    {
        // Returns an empty string unconditionally.
        return "";
    }

    /// <summary>
    /// 将查询条件解析成sql
    /// </summary>
    /// <param name="condition">查询条件</param>
    /// <param name="finalSql">返回的sql</param>
    /// <param name="thisFormDataInDB">本报表已经生成</param>
    /// <param name="tabNames">临时报表</param>
    /// <param name="fldNames">字段名称</param>
    /// <param name="returnCol">返回列号</param>
    protected void getConSql_(string condition, ref string finalSql, bool thisFormDataInDB = false, string tabNames = "", string fldNames = "", string returnCol = "")
    {
        // Tells the engine whether form data is in the database before verifying. Any renames are
        // applied to the engine first, so the condition is checked against the new names.
        this.m_oExp.FormDataIn = thisFormDataInDB ? 1 : 0;
        if ((!string.IsNullOrEmpty(tabNames) || !string.IsNullOrEmpty(fldNames)) == true)
        {
            this.m_oExp.ReplaceDtOrDfNames(tabNames, fldNames);
        }

        //检测合法性并返回XML
        string retXML = "";
        if (!this.m_oExp.Verify(ESRuleDataType.esRuleDTypeAnyType, condition, ref retXML))
        {
            throw new ESUserInputException(this.m_oExp.ErrDescription);
        }

        //XML转换成SQL
        string expr = "", group = "", having = "";
        // GetSpec is asked for SQL Server syntax here. Its second text output, held in group, is
        // used below as the WHERE text.
        if (!this.m_oExp.GetSpec(retXML, (int)DBMSTypes.MSSQLSERVER, ref expr, ref group, ref having, true))
        {
            throw new ESUserInputException(this.m_oExp.ErrDescription);
        }

        // Resets m_oAllExpr to hold only this condition, under cond, so the FROM and GROUP BY
        // helpers see nothing from earlier calls.
        this.ClearAllExpr_();
        this.AddExpr_(expr, "cond");

        Dictionary<string, string> hFrom = new Dictionary<string, string>();
        List<String> hWhere = new List<string>();

        // Only data tables the condition uses go into FROM. ToFormVariant tables and, when form
        // data is in the database, this-form tables add their tables and RcId links to hWhere,
        // which is then joined with and onto the condition.
        this.getSql_getFrom(ref hFrom, true);
        this.getSql_procSysVar_case(ref hFrom, ref hWhere);

        if (thisFormDataInDB)
        {
            this.getSql_formVarInDB(ref hFrom, ref hWhere);
        }

        if (hWhere.Count > 0)
        {
            //上面getSql_getFrom中可能会返回非拉丁文的空格
            if (!string.IsNullOrEmpty(group))
            {
                group += " and ";
            }
            group += this.Set2String_(hWhere, " and ");
        }

        bool hasGroupBy = false;
        List<string> hGroups = new List<string>();

        this.getSql_getGroupBy(ref hasGroupBy, ref hGroups);

        string curSql = "";
        // Without returnCol the query counts the matching rows; with one it selects the constant 1
        // under that column name. Example: returnCol x gives select 1 as x.
        if (string.IsNullOrEmpty(returnCol) == true)
        {
            curSql = "select count(*)";
        }
        else //规则中间判断是否有结果时，select 1 即可，可以方便应用返回结果的处理  
        {
            curSql = "select 1 as " + returnCol;
        }

        if (hFrom.Count > 0)
        {
            // FROM entries are rendered as value as key whatever the database type.
            curSql += " from " + this.Set2String_(hFrom, ",", true, " as ");
        }
        if (!string.IsNullOrEmpty(group))
        {
            curSql += " where " + group;// '如果该报表直接子查询，那么不需要where
        }    
        if (hGroups.Count > 0)
        {
            curSql += " group by " + this.Set2String_(hGroups);
        }
        if (!string.IsNullOrEmpty(having))
        {
            curSql += " having " + having;
        }

        finalSql = curSql;
    }

    protected void getNotNullConSql_(int rttId, string condition, ref string finalSql, string tabNames = "", string fldNames = "")
    {
        // Follows the steps of getConSql_ with three differences: the condition is stored under
        // where, form data is treated as not in the database, and the query returns the rn and cn
        // columns of the Rtt temp table.
        this.m_oExp.FormDataIn = 0;
        if ((!string.IsNullOrEmpty(tabNames) || !string.IsNullOrEmpty(fldNames)) == true)
        {
            this.m_oExp.ReplaceDtOrDfNames(tabNames, fldNames);
        }

        //检测合法性并返回XML
        string retXML = "";
        if (!this.m_oExp.Verify(ESRuleDataType.esRuleDTypeAnyType, condition, ref retXML))
        {
            throw new ESUserInputException(this.m_oExp.ErrDescription);
        }

        //XML转换成SQL
        string expr = "", group = "", having = "";
        if (!this.m_oExp.GetSpec(retXML, (int)DBMSTypes.MSSQLSERVER, ref expr, ref group, ref having, true))
        {
            throw new ESUserInputException(this.m_oExp.ErrDescription);
        }

        this.ClearAllExpr_();
        this.AddExpr_(expr, "where");

        //返回的Select语句:m_oAllExpr   
        //返回的From语句
        Dictionary<string, string> hFrom = new Dictionary<string, string>();
        string curTab = this.getTabAlias_(enum_fromTableType.tbTempTable, rttId);
        string rnFld = curTab + ".rn";
        // Here hFrom is the select list, not FROM: key rn with value alias.rn renders as "alias.rn
        // as rn".
        hFrom.Add("rn", rnFld);
        string cnFld = curTab + ".cn";
        hFrom.Add("cn", cnFld);

        Dictionary<string, string> froms = new Dictionary<string, string>();
        List<string> wheres = new List<string>();

        this.getSql_getFrom(ref froms, true);
        // The temp table is added to FROM even when the condition does not mention it.
        if (!froms.ContainsKey(curTab))
        {
            froms.Add(curTab, curTab); //这样来还是为了realpath获取到正确的rt描述信息
        }
        this.getSql_procSysVar_case(ref froms, ref wheres);

        if (wheres.Count > 0)
        {
            //上面getSql_getFrom中可能会返回非拉丁文的空格
            if (!string.IsNullOrEmpty(group))
            {
                group += " and ";
            }
            group += this.Set2String_(wheres, " and ");
        }

        bool hasGroupBy = false;
        List<string> hGroups = new List<string>();

        this.getSql_getGroupBy(ref hasGroupBy, ref hGroups);
        // When the condition groups or has a having part, rn and cn are added to GROUP BY so they
        // can stay in the select list.
        if (hasGroupBy || !string.IsNullOrEmpty(having))
        {
            hGroups.Add(rnFld);
            hGroups.Add(cnFld);
        }

        string curSql = "select " + this.Set2String_(hFrom, ",", true, " as ");

        if (froms.Count > 0)
        {
            curSql += " from " + this.Set2String_(froms, ",", true, " as ");
        }
        if (!string.IsNullOrEmpty(group))
        {
            curSql += " where " + group;
        }
        if (hGroups.Count > 0)
        {
            curSql += " group by " + this.Set2String_(hGroups);
        }
        if (!string.IsNullOrEmpty(having))
        {
            curSql += " having " + having;
        }

        finalSql = curSql;
    }

    protected void getSql_formVarInDB(ref Dictionary<string, string> hFrom, ref System.Collections.Generic.List<string> coWhere, XmlElement allExpr = null)
    {
        XmlElement useAllExpr = allExpr;
        if (allExpr == null)
        {
            useAllExpr = this.m_oAllExpr;
        }

        //获取表达式中符号为本单字段的表达式
        XmlNodeList specNodes = null;
        // Only this-form fields whose tables exist (created not 0) are read from the database. The
        // table name is the second dot-separated part of content, looked up by name and then by
        // Rtt id. A table that is found is added once under its alias, together with alias.RcId
        // equal to the RcId token.
        specNodes = useAllExpr.SelectNodes(".//*[@symbol=" + ((int)ESRuleSymbolType.esRsymThisFldVar).ToString()
            + " and @created!=0 ]");
        if (specNodes.Count == 0)
        {
            return;
        }

        string tName = "";
        int rttId = 0;
        ESRtTable rt = null;

        string rtAlias;

        foreach (XmlElement node in specNodes)
        {
            rttId = this._getNodeAttr(node, "rttId", 0);
            tName = this._getNodeAttr(node, "content", "").Split('.')[1];
            rt = this.m_oRtTabs.Item(tName);
            if (rt == null)
            {
                rt = this.m_oRtTabs.ItemById(rttId);
            }

            if (rt != null)
            {
                rtAlias = RulePubFunc.GetTabAlias_(enum_fromTableType.tbThisFormData, this.RtId, rttId, tName, DBMSType2);
                if (!(hFrom.ContainsKey(rtAlias)))
                {
                    hFrom.Add(rtAlias, this._AddSquareBrackets(tName));
                    coWhere.Add(rtAlias + "." + this._sysFldName(CESEnum_SysFld.sysRcId) + "=" + cst_SysVar_RcId);
                }
            }
        }
    }

    //初始化表达式类
    protected void InitExp_(CESTypeConnState st, string DtNames ="")
    {
        // Connects first; the table list and the report are set afterwards. UseIsNull is copied
        // last; _getSql_JoinCondSql reads it to decide whether to try the ISNULL join pattern.
        m_oExp.Connect(st.server, st.port, st.getProxyInfo(), st.db, st.token, (int)st.dbmsType, (int)st.dbDriverType, st.isLocal != 0, st.isWeb, st.loginInfo.sesId);

        if (!string.IsNullOrEmpty(DtNames))
        {
            this.m_oExp.SetDts(DtNames);
        }

        if (!string.IsNullOrEmpty(this.RtId))
        {
            this.m_oExp.SetRt(this.RtId);
        }

        this.m_oExp.UseIsNull = this.UseIsNull;
    }

    /// <summary>
    /// The overloads differ only in which extra outputs they request: checkGroupFunc fills
    /// hasGroupFunc, getHavingExpr asks GetSpec for the having text, and getNode keeps the parsed
    /// node. This overload requests none of them, so only targetExpr and, when a position is given,
    /// the stored node result.
    /// </summary>
    protected void _ParseExpression(ref XmlElement exprSet, string content, ESRuleDataType resultType, ref string targetExpr, string exprSetPosition = "")
    {
        XmlElement targetNode = null;
        string havingExpr = "";
        bool hasGroupFunc = false;
        this._ParseExpression_(ref exprSet, content, resultType, ref targetExpr, ref havingExpr,ref hasGroupFunc, ref targetNode, exprSetPosition);
    }
    /// <summary>
    /// Requests the having text only.
    /// </summary>
    protected void _ParseExpression(ref XmlElement exprSet, string content, ESRuleDataType resultType, ref string targetExpr, ref string havingExpr, string exprSetPosition = "")
    {
        XmlElement targetNode = null;
        bool hasGroupFunc = false;
        this._ParseExpression_(ref exprSet, content, resultType, ref targetExpr, ref havingExpr, ref hasGroupFunc, ref targetNode, exprSetPosition, false, true);
    }
    /// <summary>
    /// This overload and the next check for grouping aggregates. targetNode is still filled,
    /// because the check needs the node parsed.
    /// </summary>
    protected void _ParseExpression(ref XmlElement exprSet, string content, ESRuleDataType resultType, ref string targetExpr, ref bool hasGroupFunc, string exprSetPosition = "")
    {
        string havingExpr = "";
        XmlElement targetNode = null;
        this._ParseExpression_(ref exprSet,content, resultType, ref targetExpr, ref havingExpr, ref hasGroupFunc, ref targetNode, exprSetPosition, true);
    }
    protected void _ParseExpression(ref XmlElement exprSet, string content, ESRuleDataType resultType, ref string targetExpr, ref bool hasGroupFunc, ref XmlElement targetNode, string exprSetPosition = "")
    {
        string havingExpr = "";

        this._ParseExpression_(ref exprSet, content, resultType, ref targetExpr, ref havingExpr, ref hasGroupFunc, ref targetNode, exprSetPosition, true);
    }
    /// <summary>
    /// Requests the grouping check and the having text, but not the node.
    /// </summary>
    protected void _ParseExpression(ref XmlElement exprSet, string content, ESRuleDataType resultType, ref string targetExpr, ref string havingExpr, ref bool hasGroupFunc, string exprSetPosition = "")
    {
        XmlElement targetNode = null;
        this._ParseExpression_(ref exprSet, content, resultType, ref targetExpr, ref havingExpr, ref hasGroupFunc, ref targetNode, exprSetPosition, true, true);
    }
    /// <summary>
    /// Requests every output: the grouping check, the having text and the parsed node.
    /// </summary>
    protected void _ParseExpression(ref XmlElement exprSet, string content, ESRuleDataType resultType, ref string targetExpr, ref string havingExpr, ref bool hasGroupFunc, ref XmlElement targetNode, string exprSetPosition = "")
    {
        this._ParseExpression_(ref exprSet, content, resultType, ref targetExpr, ref havingExpr, ref hasGroupFunc, ref targetNode, exprSetPosition, true, true, true);
    }
    /// <summary>
    /// Works on m_oAllExpr.
    /// </summary>
    private void _ParseExpression_(string content, ESRuleDataType resultType, ref string targetExpr, ref string havingExpr, ref bool hasGroupFunc, ref XmlElement targetNode, string exprSetPosition = "", bool checkGroupFunc = false, bool getHavingExpr = false, bool getNode = false)
    {
        this._ParseExpression_(ref this.m_oAllExpr, content, resultType, ref targetExpr, ref havingExpr, ref hasGroupFunc, ref targetNode, exprSetPosition, checkGroupFunc, getHavingExpr, getNode);
    }
    private void _ParseExpression_(ref XmlElement exprSet, string content, ESRuleDataType resultType, ref string targetExpr, ref string havingExpr, ref bool hasGroupFunc, ref XmlElement targetNode, string exprSetPosition = "", bool checkGroupFunc = false, bool getHavingExpr = false, bool getNode = false)
    {
        //检测合法性并返回XML
        //检测Trigger,Condition条件
        string retXML = "", expr = "";

        // A verification failure is reported as a user input error. A conversion that fails after
        // verification passed is reported as a program error.
        if (!this.m_oExp.Verify(resultType, content, ref retXML))
        {
            throw new ESUserInputException(this.m_oExp.ErrDescription);
        }

        //XML转换成SQL
        if (!this.m_oExp.GetSpec(retXML, (int)this.DbType, ref expr, ref targetExpr, ref havingExpr, getHavingExpr))
        {
            throw new ESProgException("Error in _ParseExpression: " + this.m_oExp.ErrDescription);
        }

        XmlElement exprNode = null;
        // The returned XML is parsed only when something needs the node. It is loaded into the
        // shared m_oXml, so the root belongs to that document and can be appended to sets built
        // from it.
        if (checkGroupFunc || (!string.IsNullOrEmpty(exprSetPosition) || getNode))
        {
            m_oXml.LoadXml(expr);
            exprNode = m_oXml.DocumentElement;
        }
        // Appending moves the node out of m_oXml into exprSet under the given position, creating
        // exprSet when it is null.
        if (!string.IsNullOrEmpty(exprSetPosition))
        {
            this.AddExpr_(exprNode, exprSetPosition, ref exprSet);
        }
        if (checkGroupFunc)
        {
            // Checks the node itself as well as its descendants, because _hasGroupFunc alone skips
            // the node.
            hasGroupFunc = this._isGroupFunc(exprNode) || this._hasGroupFunc(exprNode);
        }
        // targetNode is null when nothing required parsing.
        targetNode = exprNode;
    }

    protected void ChangDtNameWithNewOne_(ref string dtNames, string replaceDtName, bool appendNew = false)
    {
        if (string.IsNullOrEmpty(replaceDtName))
        {
            return;
        }

        string oldName = "";
        string newName = "";

        // replaceDtName has the form old:new. appendNew adds the new name to dtNames; otherwise
        // Pubfunc.f_replaceItemInList swaps the old name for the new one.
        string[] tmpStrs = replaceDtName.Split(':');
        oldName = tmpStrs[0];
        newName = tmpStrs[1];
        if (appendNew)
        {
            Pubfunc.f_appItemToList(newName, ref dtNames);
        }
        else
        {
            Pubfunc.f_replaceItemInList(oldName, newName, ref dtNames);
        }
    }

    protected void Init(CESTypeConnState st, string dtNames, string rtIdOfDts="", string replaceDtName="", string replaceFldNames="")
    {
        // Order matters. The DBMS type and compatibility level come first, then the data tables
        // loaded by name or by the given report id, then the report tables for this.RtId, then
        // renames on the loaded tables, and the expression engine last.
        this.DBMSType2 = st.dbmsType;
        string rltDtNames = dtNames;
        IDBM20 oidbm = IDBMFactory.CreateIDBM(st.dbmsType, st);
        this.DbCompatibilityLevel = oidbm.GetDbCompatibilityLevel(st.db);

        ESDBTables dbts = new ESDBTables();
        if ((!string.IsNullOrEmpty(dtNames) || !string.IsNullOrEmpty(rtIdOfDts)) == true)
        {
            //获取数据表对象集
            string tmpDtNames = dtNames;
            ESDBTableRepo dts = new ESDBTableRepo();
            dts.Connect(st, "", "");
            CESType_FilterTable fit = new CESType_FilterTable();
            fit.dtNames = tmpDtNames;
            fit.rtId = rtIdOfDts;
            dbts = dts.GetAll(fit, true, true);
            if (dbts == null)
            {
                throw new ESProgException(dts.ErrDescription);
            }
        }

        // When no names were given, the list passed to the engine is built from the tables just
        // loaded.
        if (string.IsNullOrEmpty(rltDtNames))
        {
            foreach (ESDBTable dt in dbts)
            {
                Pubfunc.f_appItemToList(dt.Name, ref rltDtNames);
            }
        }

        ESRtTables oRtts = null;
        if (!string.IsNullOrEmpty(this.RtId))
        {
            //获取报表表对象集
            ESRtTableRepo rts = new ESRtTableRepo();
            rts.Connect(st, "", "");

            oRtts = rts.GetRtTablesOnRt(this.RtId, true);
            // A null result from either repository becomes an ESProgException carrying that
            // repository's error text.
            if (oRtts == null)
            {
                throw new ESProgException(rts.ErrDescription);
            }
        }

        this._InitDtAndRtt(dbts, oRtts);
        // Renames run after the tables are installed, because DealChangeName_ edits DBTables.
        this.DealChangeName_(replaceDtName, replaceFldNames);
        this.InitExp_(st, rltDtNames);
    }
    protected void _makeDesc_newRGBNode(ref XmlElement root, string txt, int r = 0, int g = 0, int b = 0)
    {
        XmlElement node = m_oXml.CreateElement("rgb");
        root.AppendChild(node);
        node.SetAttribute("txt", txt);
        node.SetAttribute("r", r.ToString());
        node.SetAttribute("g", g.ToString());
        node.SetAttribute("b", b.ToString());
    }

    protected string _makeDesc_autoCut(string s)
    {
        // Puts a line break in front of each spaced and-word. Example: "a <and> b" becomes a, then
        // a new line, then " <and> b".
        return s.Replace(" " + GetErrMsg((int)ErrCode.and) + " ", System.Environment.NewLine +" "+ GetErrMsg((int)ErrCode.and) + " ");
    }

    protected string _makeDesc_uruleTrigger()
    {
        if (string.IsNullOrEmpty(this.Op))
        {
            return "";
        }

        string s = "";
        // Op is a comma-separated list of numeric operation codes. int.Parse throws on an entry
        // that is not numeric, and codes not handled produce an empty piece. Each piece ends with
        // a comma.
        string[] ops = this.Op.Split(',');
        for (int i = 0; i < ops.Length; i++)
        {
            s += this._makeDesc_uruleTrigger1(ops[i]);
        }

        return s;
    }

    protected string _makeDesc_uruleTrigger1(string op)
    {
        string s = "";

        switch ((Enum_esRuleOp)int.Parse(op))
        {
            case Enum_esRuleOp.eFill_ReadOnly:
                s = GetErrMsg(35860) + ",";
                break;
            case Enum_esRuleOp.eFill_Manual:
            case Enum_esRuleOp.eFill_Auto:
                // Manual, automatic and new fills mention the workflow step names only when WftIds
                // is set.
                if (string.IsNullOrEmpty(this.WftIds))
                {
                    s = GetErrMsg(35800) + ",";
                }
                else
                {
                    s = GetErrMsg(35801, this.WftNames) + ",";
                }
                break;
            case Enum_esRuleOp.eFill_New:
                if (string.IsNullOrEmpty(this.WftIds))
                {
                    s = GetErrMsg(35802) + ",";
                }
                else
                {
                    s = GetErrMsg(35803, this.WftNames) + ",";
                }
                break;
            case Enum_esRuleOp.eFill_PreSave_new:
                s = GetErrMsg(35863) + ",";
                break;
            case Enum_esRuleOp.eFill_Upd_tempSaveed:
                s = GetErrMsg(35880) + ",";
                break;
            case Enum_esRuleOp.eFill_PreSave_upd:
                s = GetErrMsg(35881) + ",";
                break;
            case Enum_esRuleOp.eFill_Interval:
                s = GetErrMsg(35882, this.WftNames) + ",";
                break;
        }

        return s;
    }

    protected string _makeDesc_join(string joinCond)
    {
        if (string.IsNullOrEmpty(joinCond))
        {
            return "";
        }
        // joinCond is the join XML. getSql_ParseJoin_ turns it into text, which is then split
        // across lines at each and-word.
        return "<" + GetErrMsg((int)ErrCode.join) + this._makeDesc_autoCut(this.getSql_ParseJoin_(joinCond)) + ">";
    }

    protected string _makeDesc_where()
    {
        if (string.IsNullOrEmpty(this.FilterCond))
        {
            return "";
        }
        // Empty when there is no filter. Otherwise the filter appears on its own indented line
        // inside angle brackets.
        return "<" + GetErrMsg(35808) + cstRtn + cstSpace + this.FilterCond + ">";
    }

    protected string _makeDesc_fillManner(string fillManner, ref string s)
    {
        string retStr = GetErrMsg(35815) + cstRtn +
                        fillManner;

        // Appends the piece to s on a new line and also returns it.
        s = s + cstRtn + retStr;
        return retStr;
    }

    protected void _makeDesc_getDataFromWhere(ref string s, string cond)
    {

        // FilterCond only chooses the wording; the condition text that is added is cond.
        if (!string.IsNullOrEmpty(this.FilterCond))
        {
            s = s + GetErrMsg(35810); //   '从满足':
            s = s + cstRtn + cond;
        }
        else
        {
            s = s + GetErrMsg(35811); //   '从'
        }
    }

    protected string _makeDesc_getDataFrom(string dtNames, bool hasFilter=false)
    {
        string retStr = GetErrMsg(35609) + dtNames + GetErrMsg(35610); //        '的数据'

        if (hasFilter)
        {
            retStr = retStr + GetErrMsg(35611); //         '满足前提条件的记录'
        }
        else
        {
            retStr = retStr + GetErrMsg(35612); //             '的记录'
        }

        return retStr;
    }

    protected string _makeDesc_fillInto(string dtNameDest, ref string destTable)
    {
        // destTable receives the bracketed target name with a trailing space, such as "<T> ", for
        // the caller to reuse.
        destTable = "<" + dtNameDest + "> ";
        return GetErrMsg(35613) + destTable + ":";                // '填入'
    }

    protected string _makeDesc_ExecCond(string execCond, ref string s)
    {
        // An empty execCond adds nothing and returns empty. Otherwise the indented condition is
        // appended to s and also returned.
        if (!string.IsNullOrEmpty(execCond))
        {
            string s1 = GetErrMsg(35614) + cstRtn +
                    cstSpace + execCond; //                ' 用户引起: '

            s = s + cstRtn + s1;
            return s1;
        }

        return "";
    }

    protected void _ReplaceNameInExecCondition(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(this.ExecCond))
        {
            return;
        }

        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
        {
            return;
        }

        // Rewrites ExecCond in place through the engine, using the same rename lists.
        this.ExecCond = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, this.ExecCond);
    }
    internal string GetExecCondSpec_(CESTypeConnState st, string replaceDtNames="", string replaceFldNames="")
    {
        string execCond = this.ExecCond;
        // Builds only the spec whose form data is not in the database. ExecCond is passed as a
        // local copy, so renames applied by the callee do not change the property.
        return this.GetConditonSpec_(st, this.RtId, ref execCond, "", replaceDtNames, replaceFldNames, onlyGetSpecUseDB0: true);
    }

    protected void _ReplaceNameInFilter(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(this.FilterCond))
        {
            return;
        }

        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
        {
            return;
        }

        this.FilterCond = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, this.FilterCond);
    }

    /// <summary>
    ///  将数据表名或者字段名改为用户给定的新名字，reCompile决定是否要计算的规则语句重新编译
    /// </summary>
    /// <param name="replaceDtName">旧数据表=新数据表</param>
    /// <param name="replaceFldNames">旧数据表.字段=新数据表.字段,旧数据表.字段2=新数据表.字段2</param>
    protected virtual void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        // Calling this without an override throws ESProgException.
        throw new ESProgException("The virtual method _PreCompile() must be realized in derived class.");
    }

    protected virtual void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
    {
        // Renames are applied in order: to the engine's names, then to FilterCond, then to
        // ExecCond.
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
        {
            return;
        }

        //替换是否条件
        this.m_oExp.ReplaceDtOrDfNames(replaceDtName, replaceFldNames);

        //批量替换中，替换表或者字段后
        this._ReplaceNameInFilter(replaceDtName, replaceFldNames);

        //批量替换中，替换表或者字段后
        this._ReplaceNameInExecCondition(replaceDtName, replaceFldNames);
    }

    protected void DealChangeName_(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
        {
            return;
        }

        string oldName = "";
        string newName = "";

        // replaceDtName has the form old:new and renames a data table when the two names differ.
        // replaceFldNames is a comma list of table.old:new entries, whose new part is used exactly
        // as given. Example: T.a:b renames field a of table T to b.
        if (!string.IsNullOrEmpty(replaceDtName))
        {
            string[] strs = replaceDtName.Split(':');
            oldName = strs[0];
            newName = strs[1];
            if (oldName != newName)
            {
                this.DBTables.ReplaceName_(oldName, newName);
            }
        }

        if (!string.IsNullOrEmpty(replaceFldNames))
        {
            string dt = "";
            string oldfield = "";
            string newfield = "";

            ESDBTable hisDt = null;
            ESDBField hisFld = null;

            string[] tmpStrs = null;

            tmpStrs = replaceFldNames.Split(',');

            int i = -1;
            for (int j = 0; j < tmpStrs.Length; j++)
            {
                i = tmpStrs[j].IndexOf(':');
                oldfield = tmpStrs[j].Substring(0, i);
                newfield = tmpStrs[j].Substring(i + 1);

                //数据表的字段名
                i = oldfield.IndexOf('.');
                dt = oldfield.Substring(0, i);
                oldfield = oldfield.Substring(i + 1);

                if (this.DBTables.ContainsKey(dt) == true)
                {
                    hisDt = this.DBTables.Item(dt);
                    if (hisDt.Fields.ContainsKey(oldfield) == true)
                    {
                        hisFld = hisDt.Fields.Item(oldfield);
                        //这里不需要修改RealName的值，因为RealName对应的是单引号下的表面字段
                        hisFld.Name = newfield;
                        // RealName follows the new name only for tables with DsId 0 that are not
                        // built in; otherwise RealName is left as it was.
                        if (hisDt.DsId == 0 && hisDt.BuiltIn != true)
                        {
                            hisFld.RealName = _AddSquareBrackets(newfield);
                        }
                    }
                }
            }
        }
    }
    internal bool ContainsSysVarDateTime_(XmlElement exprSet)
    {
        XmlNode tbVNode = null;
        // True when the set uses the current-date or current-date-time token.
        tbVNode = exprSet.SelectSingleNode(this._searchInXml(ESRuleSymbolType.esRsymConstant, cst_SysVar_currentDate));
        if (tbVNode == null)
        {
            tbVNode = exprSet.SelectSingleNode(this._searchInXml(ESRuleSymbolType.esRsymConstant, cst_SysVar_currentDateTime));
        }


        return tbVNode != null;
    }
    internal bool ContainsFieldsInNoCreatedTable_(XmlElement exprSet, ref string errMsg)
    {
        XmlNodeList specNodes;
        bool containFld = false;
        // Any Task field counts. errMsg receives message 35856 followed by the field texts, and is
        // left untouched when none is found.
        specNodes = exprSet.SelectNodes(this._searchInXml(ESRuleSymbolType.esRsymTaskFld));
        containFld = specNodes.Count>0;
        if (containFld)
        {
            string tmpStrs="";
            foreach (XmlElement specNode in specNodes)
            {
                Pubfunc.f_appItemToList(this._getNodeAttr(specNode, "text", ""), ref tmpStrs);
            }

            errMsg = GetErrMsg(35856) + "\r\n" + tmpStrs;
        }

        return containFld;
    }

    protected string _CombineFilterAndJoin(string filterCond="", string joinCond="") 
    {
        if (string.IsNullOrEmpty(filterCond) && string.IsNullOrEmpty(joinCond))
        {
            return "";
        }

        string retSpec = "";
        // The join text comes first and the filter follows the and-word in parentheses, so an or
        // inside the filter stays inside the conjunction. When only one part is given, it is
        // returned by itself.
        if (!string.IsNullOrEmpty(joinCond))
        {
            retSpec = this.getSql_ParseJoin_(joinCond);
        }
        if (!string.IsNullOrEmpty(filterCond))
        {
            if (string.IsNullOrEmpty(retSpec))
            {
                retSpec = filterCond;
            }
            else
            {
                retSpec = retSpec + " " + GetErrMsg((int)ErrCode.and) + " (" + filterCond + ")";
            }
        }
        return retSpec;

    }

    protected bool RtTabsCreated(string dtName = "")
    {
        ESRtTable tempLoopVarRTT;
        // With no name, true only when every report table is created. With a name, returns the
        // Created flag of the first table with that name, or true when no table has it. An empty
        // collection gives true.
        for (int i = 0; i < this.m_oRtTabs.Count; i++)
        {
            tempLoopVarRTT = this.m_oRtTabs.Item(i);
            if (dtName == "")
            {
                if (tempLoopVarRTT.Created == false)
                {
                    return false;
                }
            }
            else
            {
                if (tempLoopVarRTT.Name == dtName)
                {
                    return tempLoopVarRTT.Created;
                }
            }

        }

        return true;
    }

    internal XmlElement GetConditonSpec_(CESTypeConnState st, string rtId, ref string conditionExpr, ref bool timeRelated, ref string fromDts, ref string joinCond, bool thisFormDataInDB = false, bool thisFormMeansCurrentForm = true, string returnCols = "x", string replaceDtNames = "", string replaceFldNames = "")
    {
        try
        {
            // RtId is set before Init so the report tables of this report are loaded. fromDts is
            // rewritten in place when a data table is renamed.
            this.RtId = rtId;
            Init(st, fromDts, "", replaceDtNames, replaceFldNames);

            m_oExp.ThiscaseVarOn1RcId = thisFormMeansCurrentForm;

            string finalSql = "";
            if (!string.IsNullOrEmpty(replaceDtNames) || !string.IsNullOrEmpty(replaceFldNames))
            {
                conditionExpr = RulePubFunc.ReplaceNameInExpr(conditionExpr, replaceDtNames, replaceFldNames);
                joinCond = RulePubFunc.ReplaceNameInExpr(joinCond, replaceDtNames, replaceFldNames);
                ChangDtNameWithNewOne_(ref fromDts, replaceDtNames);
            }

            // Filter and join are merged into one expression before the SQL is built. With form
            // data in the database, any Task field makes the spec fail.
            string s = this._CombineFilterAndJoin(conditionExpr, joinCond);
            this.getConSql_(s, ref finalSql, thisFormDataInDB, replaceDtNames, replaceFldNames, returnCols);
            if (thisFormDataInDB)
            {
                string errMsg = "";
                if (this.ContainsFieldsInNoCreatedTable_(this.m_oAllExpr, ref errMsg))
                {
                    throw new ESUserInputException(errMsg);
                }
            }
            // timeRelated tells the caller that the result depends on the current date or time.
            timeRelated = this.ContainsSysVarDateTime_(this.m_oAllExpr);

            XmlElement specNode = this.getSpec_(finalSql, thisFormDataInDB);
            specNode.SetAttribute("usedb", thisFormDataInDB ? "1" : "0");

            return specNode;
        }
        catch (Exception exc)
        {
            // Errors are recorded with SetErr and reported to the caller as a null spec.
            this.SetErr("Error in cRuleQry.GetConditonSpec_: " + exc.Message);
            return null;
        }
    }
    internal string GetConditonSpec_(CESTypeConnState st, string rtId, ref string conditionExpr, string fromDts="", string replaceDtNames="", string replaceFldNames="", bool onlyGetSpecUseDB0 = false)
    {
        bool timeRelated = false;
        string joinCond = "";

        string rltDts = fromDts;
        XmlElement specNodeHolder = this.m_oXml.CreateElement("specs");
        // First builds the spec whose form data is not in the database, with no return column, so
        // its query counts rows. Unless only that spec is requested, a second spec with form data
        // in the database follows, and both go under one specs element. If either build fails, the
        // result is an empty string.
        XmlElement temp1 = this.GetConditonSpec_(st, rtId, ref conditionExpr, ref timeRelated, ref rltDts, ref joinCond, false, true, "", replaceDtNames, replaceFldNames);

        if (temp1 == null)
        {
            return "";
        }
        if (onlyGetSpecUseDB0)
        {
            return temp1.OuterXml;
        }

        specNodeHolder.AppendChild(temp1);
        // conditionExpr and rltDts are passed by ref again, so the second build starts from
        // whatever the first build left in them.
        XmlElement temp2 = this.GetConditonSpec_(st, rtId, ref conditionExpr, ref timeRelated, ref rltDts, ref joinCond, true, true, "", replaceDtNames, replaceFldNames);
        if (temp2 == null)
        {
            return "";
        }
        specNodeHolder.AppendChild(temp2);

        return specNodeHolder.OuterXml;
    }


    internal string GetNotNullConditonSpec_(CESTypeConnState st,string rtId,int rttId, ref string conditionExpr, string fromDts = "",string replaceDtNames="", string replaceFldNames = "")
    {
        string rltDts = fromDts;
        XmlElement temp1 = this.GetNotNullConditonSpec_(st, rtId, rttId, ref conditionExpr, ref rltDts,replaceDtNames,replaceFldNames);
        if (temp1 == null)
        {
            return "";
        }
        return temp1.OuterXml;
    }
    internal XmlElement GetNotNullConditonSpec_(CESTypeConnState st,string rtId,int rttId, ref string conditionExpr, ref string fromDts,string replaceDtNames="", string replaceFldNames="")
    {
        try
        {
            this.RtId = rtId;
            Init(st, fromDts, "", replaceDtNames,replaceFldNames);
            m_oExp.ThiscaseVarOn1RcId = true;

            //返回的Select语句:m_oAllExpr
            string retSql = "";
            if (!string.IsNullOrEmpty(replaceDtNames) || !string.IsNullOrEmpty(replaceFldNames))
            {
                //重新替换一下表达式
                conditionExpr = RulePubFunc.ReplaceNameInExpr(conditionExpr, replaceDtNames, replaceFldNames);
                //处理报表的表名是否有替换
                ChangDtNameWithNewOne_(ref fromDts, replaceDtNames);
            }

            // The SQL returns rn and cn of the Rtt temp table for each matching row.
            getNotNullConSql_(rttId, conditionExpr, ref retSql, replaceDtNames, replaceFldNames);

            XmlElement specNode = null;
            specNode = this.getSpec_(retSql);
            specNode.SetAttribute("usedb", "0");

            //取对应关联表单的T，F名称
            XmlElement tempRNode = (XmlElement)specNode.SelectSingleNode("rtts");
            // The spec must describe rttId with its rn and cn columns even if the condition used
            // no Task field. A t element is added when it is missing, and two f elements with id 0
            // are appended to it.
            if (tempRNode == null)
            {
                tempRNode = this.m_oXml.CreateElement("rtts");
                specNode.AppendChild(tempRNode);
            }

            XmlElement tElem;
            tElem = Pubfunc.getNode(tempRNode, $"t[@id='{rttId}']");

            if (tElem == null)
            {
                tElem = this.m_oXml.CreateElement("t");
                tElem.SetAttribute("id", rttId.ToString());
                tElem.SetAttribute("name", "");
                tempRNode.AppendChild(tElem);
            }

            XmlElement fElem = null;
            fElem = this.m_oXml.CreateElement("f");
            fElem.SetAttribute("id", "0");
            fElem.SetAttribute("name", "rn");
            tElem.AppendChild(fElem);

            fElem = this.m_oXml.CreateElement("f");
            fElem.SetAttribute("id", "0");
            fElem.SetAttribute("name", "cn");
            tElem.AppendChild(fElem);

            return specNode;
        }
        catch (Exception exc)
        {
            this.SetErr("Error in cRuleBase.GetNotNullConditonSpec_: " + exc.Message);
            return null;
        }
    }
}
