/*
 * Maps a cRuleNewWord entity onto the main rule table and two child tables, and back again, and
 * runs its add, update, delete, lookup, bulk respecification and XML import. Init_ declares the
 * child tables and their fields. _GetBO turns loaded rows into an entity, and _SetBO writes an
 * entity into the table buffers. Both work on the repository's shared table state, so each public
 * method first clears values or filters before it loads or saves. Add and Update follow the same
 * order: normalize, build the spec, stop on entity errors, fill the buffers, then save, log and
 * commit inside a transaction. RefreshSpec_ and FromXml_ go through GetOne, GetList, Add and
 * Update rather than writing rows themselves.
 */
#region 引用命名空间
using System;
using System.Xml;
using System.Data;
using System.Collections.Generic;
using CLDBCommon;
#endregion

/// <summary>
/// The base class's _GetBO0 and _SetBO0 fill the shared rule columns; this class adds only the
/// columns held in ES_RuleNewWord and ES_URuleFillRt.
/// </summary>
public class cRuleNewWordRepo : cRuleBaseRepo
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public cRuleNewWordRepo() : base() { }

    /// <summary>
    /// base.Init_ runs first so the main table is set up before the child tables are attached.
    /// ES_RuleNewWord is declared One2One and ES_URuleFillRt One2Many. Each reads through the view
    /// named in the second argument and gets a foreign key on RuleId whose first delete action is
    /// cascade.
    /// </summary>
    protected override void Init_()
    {
        base.Init_();
        this.AddSubTable("ES_RuleNewWord", "ES_v_RuleNewWord", "", "", true,
            BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
        this.AddFldInSub("ES_RuleNewWord", "RuleId", ESDataTypes.esString, "", "", 20,
            true, CESEnum_SysId.none, false, "", true, "",false);
        this.AddFldInSub("ES_RuleNewWord", "RtIdDest", ESDataTypes.esString,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false,
            CESEnum_SysId.none, false, "", true, "", false);
        this.AddFldInSub("ES_RuleNewWord", "DistinctFromSelf", ESDataTypes.esInteger,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleNewWord", "IfQuickOpen", ESDataTypes.esInteger,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleNewWord", "UpdTime", ESDataTypes.esTime,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        // RtNameDest is declared here and read back by _GetBO, but _SetBO writes only RuleId,
        // RtIdDest, DistinctFromSelf and IfQuickOpen into this child table.
        this.AddFldInSub("ES_RuleNewWord", "RtNameDest", ESDataTypes.esString, "", "", 0,
            false, CESEnum_SysId.none, true);

        this.AddFk("ES_RuleNewWord", "RuleId", "RuleId",
            BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        this.AddSubTable("ES_URuleFillRt", "ES_v_URuleFillRt", "", "", true,
            BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_URuleFillRt", "RuleId", ESDataTypes.esString, "", "", 20,
            false, CESEnum_SysId.none, false, "", true, "", false);
        this.AddFldInSub("ES_URuleFillRt", "RtfIdDest", ESDataTypes.esInteger);
        this.AddFldInSub("ES_URuleFillRt", "Expr", ESDataTypes.esString, "", "", 3000);
        this.AddFldInSub("ES_URuleFillRt", "IfIndex", ESDataTypes.esInteger);
        // _GetBO reads FldName, BaseType, RttId and Style from these rows, while _SetBO fills only
        // RuleId, RtfIdDest, Expr and IfIndex for each row.
        this.AddFldInSub("ES_URuleFillRt", "FldName", ESDataTypes.esString, "", "", 0,
            false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_URuleFillRt", "BaseType", ESDataTypes.esInteger, "", "", 0,
            false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_URuleFillRt", "RttId", ESDataTypes.esInteger, "", "", 0,
            false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_URuleFillRt", "Style", ESDataTypes.esInteger, "", "", 0,
            false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_URuleFillRt", "RtfNo", ESDataTypes.esInteger, "", "", 0,
            false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_URuleFillRt", "UpdTime", ESDataTypes.esTime,
            "", "");
        this.AddFk("ES_URuleFillRt", "RuleId", "RuleId",
            BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
    }
    protected override void GetBO_()
    {
        base.GetBO_();
    }
    /// <summary>
    /// 取得一个对象。注意：只是简单地取，对计划中规则，应用中规则没有改变；
    /// 且没有检查目标数据表需要操作的部分
    /// </summary>
    private cRuleNewWord _GetBO(int index = 0)
    {
        // Builds the entity from the main-table record at index, which GetOne or GetList must
        // already have loaded. The child tables are scanned in full and matched on RuleId, so one
        // load of several rules can be split back into one entity per rule.
        cRuleNewWord x = new cRuleNewWord();
        // Marked as stored, so FromXml_ chooses Update rather than Add for a rule obtained through
        // GetOne.
        x.ExistsInDB = true;
        //基类
        cRuleBase baseRule = x;
        // Both loops below compare each child row's RuleId with x.RuleId as filled by this call.
        this._GetBO0(ref baseRule, index);
        BOTable oTB = null;
        oTB = this.SubTable("ES_RuleNewWord");
        // Because the table is one-to-one, only the first row with a matching RuleId is used; if
        // no row matches, the four fields keep the entity's defaults.
        for (int i = 0; i < oTB.RecordNum; i++)
        {
            if (oTB.GetFldValue<string>("RuleId", i, false) != x.RuleId)
            { continue; }
            x.RtIdDest = oTB.GetFldValue<string>("RtIdDest", i, false);
            // Integer flags become bool by equality with 1, so any other stored value, including
            // 0, reads as false.
            x.DistinctFromSelf = oTB.GetFldValue<int>("DistinctFromSelf", i, false) == 1;
            x.RtNameDest = oTB.GetFldValue<string>("RtNameDest", i, false);
            x.IfQuickOpen = oTB.GetFldValue<int>("IfQuickOpen", i, false) == 1;
            break;
        }

        //填报方式：其它表
        oTB = this.SubTable("ES_URuleFillRt");
        CESType_URuleFillRt fillItem = null;
        // Each matching row becomes one fill item, keyed in FillManner by the text of RtfIdDest;
        // for example, a row with RtfIdDest 17 is stored under the key "17".
        for (int i = 0; i < oTB.RecordNum; i++)
        {
            if (oTB.GetFldValue<string>("RuleId", i, false) != x.RuleId)
            { continue; }
            fillItem = new CESType_URuleFillRt();
            fillItem.RtfIdDest = oTB.GetFldValue<int>("RtfIdDest", i, false);
            fillItem.Expr = oTB.GetFldValue<string>("Expr", i, false);
            fillItem.IfIndex = oTB.GetFldValue<int>("IfIndex", i, false) == 1;
            fillItem.FldName = oTB.GetFldValue<string>("FldName", i, false);
            fillItem.BaseType = (CESEnum_BaseType)oTB.GetFldValue<int>("BaseType", i, false);
            fillItem.RttId = oTB.GetFldValue<int>("RttId", i, false);
            fillItem.Style = (CESEnum_TabStyle)oTB.GetFldValue<int>("Style", i, false);
            x.FillManner.Add(fillItem.RtfIdDest.ToString(), fillItem, fillItem.RtfIdDest);
        }
        return x;
    }
    protected override void SetBO_()
    {
        base.SetBO_();
    }
    private void _SetBO(cRuleNewWord x)
    {
        // Values are cleared first so rows from an earlier load cannot be saved with this rule.
        // The one-to-one row always goes to index 0, and fill rows go to indexes 0 to Count-1 in
        // FillManner order.
        this.ClearValues();
        this._SetBO0(x);
        int index = 0;
        BOTable oTB = this.SubTable("ES_RuleNewWord");
        oTB.SetFldValue("RuleId", x.RuleId, x.RuleId_0, index);
        oTB.SetFldValue("RtIdDest", x.RtIdDest, index);
        oTB.SetFldValue("DistinctFromSelf", x.DistinctFromSelf ? 1 : 0, index);
        oTB.SetFldValue("IfQuickOpen", x.IfQuickOpen ? 1 : 0, index);

        //填报方式
        oTB = this.SubTable("ES_URuleFillRt");
        CESType_URuleFillRt fillItem = null;
        // When FillManner is empty, no fill row is written after ClearValues.
        for (int i = 0; i < x.FillManner.Count; i++)
        {
            fillItem = x.FillManner.Item(i);

            oTB.SetFldValue("RuleId", x.RuleId, x.RuleId_0, i);
            oTB.SetFldValue("RtfIdDest", fillItem.RtfIdDest, i);
            oTB.SetFldValue("Expr", fillItem.Expr, i);
            oTB.SetFldValue("IfIndex", fillItem.IfIndex ? 1 : 0, i);
        }
    }

    /// <summary>        
    /// 功  能：添加规则
    ///       1、注意规则本身是必填
    ///       2、其他表不需要你设置；值域定义规则也不用，其定义来自列中的；
    /// </summary>
    /// <param name="x">规则实体。注意，会根据情况检查自动生成规则描述和规格定义</param>
    /// <param name="dba">数据库连接</param>
    /// <returns>是否成功</returns>
    public bool Add(ref cRuleNewWord x, IDBAccessor dba = null)
    {
        // inTrans records whether BeginTrans opened a transaction here; the finally block passes
        // it to EndTrans on every exit, including early false returns and caught exceptions.
        bool inTrans = false;
        try
        {
            // When a caller's accessor is given, the repository joins that transaction before any
            // other step runs.
            if (dba != null) { this.JoinTrans(dba); }

            // Resetting ErrInfo first means the HasError check below sees only errors raised
            // during this save.
            x.ErrInfo.Reset();
            // 准备保存，以规范化一些值
            cRuleBase baseRule = x;
            this.PrepareSave_(ref baseRule);
            // 在生成RulePec做检查了
            //不是锁定规则；生成规则规格
            x.RuleSpec = x.GetSpec_(this.m_oConnState);
            // A validation failure returns before _SetBO and BeginTrans, so the buffers are not
            // refilled and no transaction is opened.
            if (x.ErrInfo.HasError())
            {
                this.SetErr(x.ErrInfo); return false;
            }

            // 以实体更新BO
            this._SetBO(x);

            //事务
            this.BeginTrans(ref inTrans);

            // Add(false) saves the buffers that _SetBO filled; on failure the method returns false
            // and EndTrans runs with the current inTrans flag.
            if (!this.Add(false))
            {
                return false;
            }

            // The log call comes before CommitTrans, with the rule name placed in the message
            // built by GetErrMsg.
            this.LogAction(35864, GetErrMsg(35865, x.RuleName), CESEnum_AppNo.ExcelClient,
                CESEnum_LogType.UserOperation);
            bool v = this.CommitTrans(ref inTrans);
            // AfterSave_ runs only after a successful commit.
            if (v)
            { x.AfterSave_(); }
            return v;
        }
        catch (Exception err)
        {
            // Exceptions become a Customed error and a false result, so callers check the return
            // value rather than catching.
            this.SetErr("Error in cRuleNewWord.Add: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(inTrans);
        }
    }
    /// <summary>       
    /// 功  能：得到一个规则
    /// </summary>
    /// <param name="id">规则ID</param>
    /// <param name="getMoreInfo2Export">取更多信息为了导出</param>
    /// <returns>规则对象</returns>
    public cRuleNewWord GetOne(string id, bool getMoreInfo2Export = false)
    {
        // Clearing values and filters drops rows and conditions left by any earlier call on this
        // repository. The method returns null when GetOne loads nothing or fails; otherwise it
        // converts the first loaded record.
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("RuleId", id);
        if (!this.GetOne())
        { return null; }

        cRuleNewWord x = this._GetBO(0);
        // Only the export path fills DtName on the fill items, which costs one more query.
        if (getMoreInfo2Export)
        { this._GetMoreInfo(ref x); }
        return x;
    }

    /// <param name="rtId">源数据表标识</param>
    public cRuleNewWord GetOne(string name, string rtId)
    {
        // Filtering by both RuleName and RtId means only a rule with that name under that source
        // table matches; the first loaded record is returned, or null.
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("RuleName", name);
        this.MainTable.SetFilter("RtId", rtId);
        if (!this.GetOne())
        { return null; }

        return this._GetBO(0);
    }

    /// <summary>
    /// 删除一个规则
    /// </summary>
    public bool Delete(string ruleId)
    {
        bool inTrans = false;
        try
        {
            // Filters the main table by ruleId, then deletes through Delete(true, false) inside a
            // transaction. On success it logs ruleId and returns the result of CommitTrans; a
            // failure or exception returns false.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RuleId", ruleId);
            //事务
            this.BeginTrans(ref inTrans);
            //连同子表一起删掉
            if (!this.Delete(true, false))
            { return false; }
            this.LogAction(35866, GetErrMsg(35867, ruleId), CESEnum_AppNo.ExcelClient,
                CESEnum_LogType.UserOperation);
            return this.CommitTrans(ref inTrans);
        }
        catch (Exception err)
        {
            this.SetErr("Error in cRuleNewWord.Delete: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(inTrans);
        }
    }
    /// <summary>
    /// 更新记录
    /// </summary>
    /// <param name="x">实体</param>
    public bool Update(ref cRuleNewWord x, IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
    {
        // Runs the same steps as Add, but passes replaceDtName and replaceFldNames into GetSpec_
        // and saves through Update instead of Add.
        bool inTrans = false;
        try
        {
            if (dba != null) { this.JoinTrans(dba); }
            x.ErrInfo.Reset();
            // 准备保存，以规范化一些值
            cRuleBase baseRule = x;
            this.PrepareSave_(ref baseRule);
            // 在生成RulePec做检查了
            //生成规则规格
            x.RuleSpec = x.GetSpec_(this.m_oConnState, replaceDtName, replaceFldNames);

            if (x.ErrInfo.HasError())
            {
                this.SetErr(x.ErrInfo); return false;
            }

            // 以实体更新BO
            this._SetBO(x);

            //事务
            this.BeginTrans(ref inTrans);

            // Update() saves the buffers filled by _SetBO; a false result returns without a commit
            // and without AfterSave_.
            if (!this.Update())
            {
                return false;
            }
            this.LogAction(35868, GetErrMsg(35869, x.RuleName), CESEnum_AppNo.ExcelClient,
                CESEnum_LogType.UserOperation);
            bool v = this.CommitTrans(ref inTrans);
            if (v)
            { x.AfterSave_(); }
            return v;
        }
        catch (Exception err)
        {
            this.SetErr("Error in cRuleNewWord.Update: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(inTrans);
        }
    }

    /// <summary>
    /// 仅重新生成它们的RuleSpec；对指定的规则中的词快速打开规则
    /// </summary>
    /// <param name="ruleIds">规则编号串</param>
    internal bool RefreshSpec_(string ruleIds, string replaceDtName = "", string replaceFldNames = "")
    {
        // Null or empty ruleIds means there is nothing to refresh, which counts as success.
        if (string.IsNullOrEmpty(ruleIds))
        {
            return true;
        }
        try
        {
            this.ClearValuesAndFilter();
            // For "a,b,c", the first id opens an "in" filter on RuleId and b and c are added to
            // it, so one GetList loads all three.
            string[] ids = ruleIds.Split(',');
            this.MainTable.SetFilter("RuleId", ids[0], "in");
            for (int i = 1; i < ids.Length; i++)
            {
                this.MainTable.AddValue2Filter("RuleId", ids[i]);
            }
            //词快速打开规则
            this.MainTable.SetFilter("RuleType", 12);
            if (!this.GetList())
            { return false; }
            cRuleNewWord x = null;
            List<cRuleNewWord> rules = new List<cRuleNewWord>();
            // Every rule is turned into an entity before any save, because each Update runs
            // _SetBO, which calls ClearValues on this same repository and would discard the
            // records still to be read.
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                x = this._GetBO(i);
                rules.Add(x);
            }
            // 重新生成，否则无法更新
            for (int i = 0; i < rules.Count; i++)
            {
                x = rules[i];
                // Each rule is saved by its own Update call with no joined accessor; the loop
                // stops at the first failure without trying the rest.
                if (!this.Update(ref x, null, replaceDtName, replaceFldNames))
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception err)
        {
            this.SetErr("Error in cRuleNewWord.RefreshSpec_: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// 从数据库中取出所有的规则，不含替换字符串。用于导出
    /// </summary>
    public cRuleNewWords GetList(string ruleIds, bool containDisabled = false)
    {
        try
        {
            // ruleIds goes to SetFilterIn as one string. Unless containDisabled is set, rows whose
            // Op matches "9" under a not-like filter are left out. The method returns null on load
            // failure or exception, and otherwise returns one entity per loaded record in load
            // order.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilterIn("RuleId", ruleIds);
            if (!containDisabled)
            { this.MainTable.SetFilter("Op", "9", "not like"); }
            if (!this.GetList())
            { return null; }
            cRuleNewWords x = new cRuleNewWords();
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                x.Add(this._GetBO(i));
            }
            return x;
        }
        catch (Exception err)
        {
            this.SetErr("Error in cRuleNewWordRepo.GetList:" + err.Message,
                CESEnum_ErrType.Customed);
            return null;
        }
    }
    /// <summary>
    /// 取得相关的表名、列名。用于导出
    /// </summary>
    private void _GetMoreInfo(ref cRuleNewWord x)
    {
        // Gathers the RtfIdDest values into a comma list; for example, items 5 and 8 give "5,8".
        // An empty FillManner returns early, so no query runs with an empty in-list.
        string rtfIds = "";
        foreach (CESType_URuleFillRt item in x.FillManner)
        {
            Pubfunc.f_appItemToList(item.RtfIdDest.ToString(), ref rtfIds, ",");
        }
        if (string.IsNullOrEmpty(rtfIds)) { return; }
        //取他们的名字
        BOTable oTB = new BOTable();
        oTB.Connect(this.m_oDba);
        oTB.SetTableName("ES_v_Rtfs", "");
        oTB.AddField("RtfId", ESDataTypes.esInteger);
        oTB.AddField("DtName", ESDataTypes.esString);
        oTB.AddField("FldName", ESDataTypes.esString);
        oTB.SetFilterIn("RtfId", rtfIds);
        if (!oTB.GetList())
        {
            // A failed load goes to ThrowError instead of returning quietly.
            this.ThrowError(oTB.ErrInfo);
        }
        if (oTB.RecordNum == 0) { return; }
        int rtfId = 0;
        string dtName = "", fldName = "";
        for (int i = 0; i < oTB.RecordNum; i++)
        {
            rtfId = oTB.GetFldValue<int>("RtfId", i);
            dtName = oTB.GetFldText("DtName", i);
            fldName = oTB.GetFldText("FldName", i);
            // Only the first fill item with a matching id gets the table name; result rows with no
            // matching item are ignored.
            foreach (CESType_URuleFillRt item in x.FillManner)
            {
                if (item.RtfIdDest == rtfId)
                {
                    item.DtName = dtName;
                    break;
                }
            }
        }

    }

    /// <summary>
    /// 从xml节点构造实体
    /// </summary>
    /// <param name="ruleNode">供继承使用</param>
    /// <param name="rtId">要导入到得数据表标识</param>
    /// <param name="ruleId">规则ID</param>
    internal cRuleBase FromXml_(XmlElement ruleNode, string rtId, string ruleId = "")
    {
        // Starts from a new entity for the target table. When ruleId is given, the stored rule
        // replaces it, and a missing stored rule returns null before any attribute is read.
        cRuleNewWord x = new cRuleNewWord();
        x.RtId = rtId;
        if (!string.IsNullOrEmpty(ruleId))
        {
            x = this.GetOne(ruleId);
            if (x == null) { return null; }
        }
        // Each attribute falls back to its default when absent: empty text, 0, or false for the
        // flags, where any nonzero number reads as true.
        x.RuleName = Pubfunc.getNodeAttr(ruleNode, "RuleName", "");
        x.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(ruleNode, "RuleType", 0);
        x.FilterCond = Pubfunc.getNodeAttr(ruleNode, "FilterCond", "");
        x.ExecCond = Pubfunc.getNodeAttr(ruleNode, "ExecCond", "");
        x.Op = Pubfunc.getNodeAttr(ruleNode, "Op", "");
        x.AppOrder = Pubfunc.getNodeAttr(ruleNode, "AppOrder", 0);
        x.DbType = (CLDBCommon.DBMSTypes)Pubfunc.getNodeAttr(ruleNode, "DBType", 0);
        x.AppHide = (Pubfunc.getNodeAttr(ruleNode, "AppHide", 0) != 0);
        x.AppMenu = (Pubfunc.getNodeAttr(ruleNode, "AppMenu", 0) != 0);
        x.AppVBA = (Pubfunc.getNodeAttr(ruleNode, "AppVBA", 0) != 0);
        x.UseIsNull = (Pubfunc.getNodeAttr(ruleNode, "UseIsNull", 0) != 0);
        x.RuleRemark = Pubfunc.getNodeAttr(ruleNode, "RuleRemark", "");
        x.RtNameDest = Pubfunc.getNodeAttr(ruleNode, "RtNameDest", "");
        //以下两个是可以查出来的，所以为了避免当前服务器上版本兼容性
        ESTmpWordRepo oTR = new ESTmpWordRepo();
        oTR.Connect(this.m_oDba);
        // RtIdDest is resolved on this server from the destination name rather than taken from the
        // XML, and it also scopes the field lookup below.
        x.RtIdDest = oTR.GetRtId_(x.RtNameDest);

        ESRtFieldRepo oRFR = new ESRtFieldRepo();
        oRFR.Connect(this.m_oDba);

        int rtfId = 0;
        x.DistinctFromSelf = (Pubfunc.getNodeAttr(ruleNode, "DistinctFromSelf", 0) != 0);
        x.IfQuickOpen = (Pubfunc.getNodeAttr(ruleNode, "IfQuickOpen", 0) != 0);
        XmlElement element = (XmlElement)ruleNode.SelectSingleNode("Manners");

        string fldName = "";
        // FillManner is cleared so that an updated rule keeps only the fill items listed in the
        // XML.
        x.FillManner.Clear();
        foreach (XmlElement child in element.ChildNodes)
        {
            fldName = Pubfunc.getNodeAttr(child, "FldName", "");
            // Each Manners child is resolved to a field id on the destination table by its DTName
            // and FldName; a result of 0 skips that child without an error.
            rtfId = oRFR._GetrtfId(Pubfunc.getNodeAttr(child, "DTName", ""), fldName, x.RtIdDest);
            if (rtfId == 0) { continue; }
            x.FillManner.Add(
                rtfId,
                fldName,
                Pubfunc.getNodeAttr(child, "expr", ""),
                Pubfunc.getNodeAttr(child, "ifIndex", 0) != 0,
                (CESEnum_BaseType)Pubfunc.getNodeAttr(child, "BaseType", 0)
                );
        }
        // Descriptions are rebuilt after the fill items change and before the save regenerates the
        // spec.
        x.FillManner.MakeDesc();
        x.MakeDesc();

        //导出时就检查一遍；由于 SetErr外边是忽略；所以只能自己判断
        bool isOk = false;
        // ExistsInDB selects Update for a rule loaded through GetOne and Add otherwise. Save
        // errors only reach SetErr, so a failed save shows up to the caller as a null result.
        if (x.ExistsInDB)
        {
            isOk = this.Update(ref x);
        }
        else
        {
            isOk = this.Add(ref x);
        }
        if (!isOk)
        { return null; }
        return x;
    }
}
