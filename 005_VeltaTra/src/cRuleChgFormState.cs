/*
 * Builds an UPDATE statement that sets one state flag on a single form row in the repcases system
 * table when the rule's conditions hold; Usage picks the flag: lock, lock-delete, hide or notice.
 * GetSpec_ first runs _PreCompile, which initialises the base rule with Dts and, if asked, renames
 * tables and fields in the conditions, the JoinCond XML and Dts. It then calls _getSql, which
 * fills a shared alias dictionary and expression list through base helpers and turns them into
 * SQL. That SQL is wrapped in a "spec" XML element. Any exception is recorded with SetErr and
 * yields an empty string.
 */
using CLDBCommon;
using ESBasic;
using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// 更新等表单状态规则
/// </summary>
public class cRuleChgFormState : cRuleBase
{
    /// <summary>
    /// Written only by GetSpec_, so TimeRelated reflects the most recent compile and is false
    /// before the first one.
    /// </summary>
    private bool m_bTimeRelated;//配置tips
    public bool TimeRelated
    {
        get
        {
            return this.m_bTimeRelated;
        }
    }
    public Enum_esExpUseFor Usage;
    public string Dts = "";
    public string JoinCond = "";

    public cRuleChgFormState()
        : base()
    {
        UseIsNull = true;
    }

    protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        base.Init(st, Dts, "", replaceDtName, replaceFldNames);
        // Renaming runs only when a table or field replacement is given.
        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
        {
            _ReplaceNameInContent(replaceDtName, replaceFldNames);
        }
    }
    protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
        {
            return;
        }
        base._ReplaceNameInContent(replaceDtName, replaceFldNames);

        // JoinCond holds XML whose root element's children carry "left" and "right" expressions;
        // each is rewritten with the new names, written back only if it changed, and the root's
        // OuterXml replaces JoinCond. m_oXml is reused here and later in GetSpec_ to create the
        // spec element.
        if (!string.IsNullOrEmpty(this.JoinCond))
        {
            this.m_oXml.LoadXml(this.JoinCond);
            XmlElement aNode = this.m_oXml.DocumentElement as XmlElement;
            string sExp = "";
            string newExp = "";
            foreach (XmlElement aChild in aNode.ChildNodes)
            {
                sExp = aChild.GetAttribute("left");
                newExp = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, sExp);
                if (newExp != sExp)
                {
                    aChild.SetAttribute("left", newExp);
                }
                sExp = aChild.GetAttribute("right");
                newExp = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, sExp);
                if (newExp != sExp)
                {
                    aChild.SetAttribute("right", newExp);
                }
            }//end for
            this.JoinCond = aNode.OuterXml;
        }
        this.ChangDtNameWithNewOne_(ref this.Dts, replaceDtName, false);
    }
    #region  GetSql,GetSpec (SQL查询一个表的,选择多张表的)

    /// <summary>
    /// 获得SQL的XML:
    /// </summary>
    /// <param name="st"></param>
    /// <param name="replaceDtName"></param>
    /// <param name="replaceFldNames">格式: 旧名1|新名1,旧名2|新名2,...</param>
    /// <returns></returns>
    internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        try
        {
            this._PreCompile(st, replaceDtName, replaceFldNames);

            // Clearing first means m_oAllExpr holds only this compile's expressions, which
            // ContainsSysVarDateTime_ then inspects.
            this.ClearAllExpr_();
            string sql = "";
            this._getSql(ref sql);
            this.m_bTimeRelated = this.ContainsSysVarDateTime_(this.m_oAllExpr);

            XmlElement aEle = null;
            aEle = this.m_oXml.CreateElement("spec");
            aEle.SetAttribute("usedb", "1");
            aEle.SetAttribute("sql", sql);

            this.getSpec_(ref aEle, true, null, this.Usage);
            return aEle.OuterXml;

        }
        catch (Exception ee)
        {
            SetErr("Error in cRuleFormState.GetSpec_: " + ee.Message, CESEnum_ErrType.Customed);
            return "";
        }
    }

    /// <summary>
    /// 最多一张sysdata表,多张repcase表(有交叉表引用)
    /// </summary>
    /// <param name="finalSql"></param>
    private void _getSql(ref string finalSql)
    {
        Dictionary<string, string> _keys = new Dictionary<string, string>();
        List<string> _Exps = new List<string>();

        //create sql
        this.m_oExp.FormDataIn = 1; //EXCEL中表格

        string s_cond = "";
        s_cond = _CombineFilterAndJoin(this.FilterCond, this.JoinCond);
        string sExpWhere = "";
        bool bUseDb = false;
        // Filter and join conditions become one Boolean where expression; bUseDb being set means a
        // statistic function was used, which an update condition cannot contain.
        this._ParseExpression(ref this.m_oAllExpr, s_cond, ClESRule.ESRuleDataType.Boolean, ref sExpWhere, ref bUseDb, "where");
        if (bUseDb)
        {
            throw new ESUserInputException("Error in cRuleChgFormState._getSql: " + ResourceExternal.LoadResString(43603, "条件中不能使用统计函数"));
        }
        if (!string.IsNullOrEmpty(sExpWhere))
        {
            _Exps.Add("(" + sExpWhere + ")");
        }

        getSql_getFrom(ref _keys);
        getSql_getJoinRcId(ref _Exps, _keys);

        this.getSql_formVarInDB(ref _keys, ref _Exps);

        //对应表单表
        string sExp2 = "";
        // Join-on SQL is built before the target alias is added, so it sees only the aliases
        // collected by the helpers above.
        string sJoinOnSql = this._getSql_JoinCondSql(_keys, _Exps);

        sExp2 = getTabAlias_(enum_fromTableType.tbRepCase, 0);
        _keys.Add(sExp2, cst_SysTab_Repcases);
        if (_Exps.Count > 0)
        {
            sExpWhere = "where " + this.Set2String_(_Exps, " and ");
            // The system RcId variable is bound to the target alias, and the @rcId parameter
            // limits the update to one form. This restriction is added whether or not conditions exist.
            sExpWhere = sExpWhere.Replace(cst_SysVar_RcId, string.Format("{0}.RcId", sExp2));
            sExpWhere += string.Format(" and {0}.RcId=@rcId", sExp2);
        }
        else
        {
            sExpWhere = string.Format("where {0}.RcId=@rcId", sExp2);
        }


        string sSet = "";
        // Each usage sets its state column to 1 and its matching server column to 0; any other
        // usage leaves sSet empty and is rejected below.
        switch (this.Usage)
        {
            case Enum_esExpUseFor.esLockExp:
                sSet = "LockState=1,LockInServer=0";
                break;
            case Enum_esExpUseFor.eslockDeleteExp:
                sSet = "LockDeleteState=1,LockDeleteInServer=0";
                break;
            case Enum_esExpUseFor.esHidExp:
                sSet = "HidState=1,HidInServer=0";
                break;
            case Enum_esExpUseFor.esNoticeWhere:
                sSet = "NoticeState=1,SetNStateInServer=0";
                break;
        }
        if (string.IsNullOrEmpty(sSet))
        {
            throw new ESProgException("Error in cRuleChgFormState: invalid usage (" + this.Usage.ToString() + ")");
        }

        // When the DBMS is known, the statement names the target table with its alias directly, so
        // the alias is removed from the FROM list to avoid naming it twice.
        if (DBMSType2 != CLDBCommon.DBMSTypes.Unknown && _keys.ContainsKey(sExp2))
        {
            _keys.Remove(sExp2);
        }
        string sKey = Set2String_(_keys, ",", true, " as ");
        if (!string.IsNullOrEmpty(sJoinOnSql))
        {
            // The join-on SQL follows the remaining aliases, with a comma only when some aliases
            // are left.
            sKey = sKey + (_keys.Count == 0 ? " " : ", ") + sJoinOnSql;
        }

        if (DBMSType2 != CLDBCommon.DBMSTypes.Unknown)
        {
            // Known DBMS gives "update <table> as <alias> set ... [from ...] where ...", with FROM
            // omitted when nothing remains. Unknown gives "update <alias> set ... from <aliases>
            // where ...", where the target stays in the FROM list.
            finalSql = string.Format("update {0} as {1} set {2} {3} {4}", cst_SysTab_Repcases, sExp2, sSet, sKey == "" ? "" : "from " + sKey, sExpWhere);
        }
        else
        {
            finalSql = string.Format("update {0} set {1} from {2} {3}", sExp2, sSet, sKey, sExpWhere);
        }
    }
    #endregion
}
