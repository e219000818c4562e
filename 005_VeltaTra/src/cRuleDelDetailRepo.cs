/*
 * Stores cRuleDelDetail rules as a main rule row plus one ES_RuleDelDetail row holding the
 * destination template and table ids, linked by RuleId. Add and Update compile the rule's spec
 * with GetSpec_ before copying values into the BO tables with _SetBO and writing inside a
 * transaction. When a caller passes an accessor, they join its transaction. Add also creates the
 * destination table. GetOne and GetList filter the main table and turn rows into rules through
 * _GetBO. RefreshSpec_ reloads rules and saves them again so their specs are recompiled with
 * renamed tables or fields. FromXml_ builds or updates a rule from an XML node.
 */
using CLDBCommon;
using GaldeNix;
using ClESRule;
using DorveLor;
using ESBasic;
using ICSharpCode.SharpZipLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.HPSF;
using NPOI.HSSF.Record.Chart;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;

public class cRuleDelDetailRepo : cRuleBaseRepo
{
    public cRuleDelDetailRepo()
        : base()
    {
    }

    protected override void Init_()
    {
        base.Init_();

        // One-to-one sub-table saved with add/update, joined to the main rule row.
        AddSubTable("ES_RuleDelDetail", "ES_v_RuleDelDeta", "", "", true,
            BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");

        //当写多张表时:需要保持RuleId,RtId的一致;不能有RtId
        AddFldInSub("ES_RuleDelDetail", "RuleId", ESDataTypes.string_, "", "", 20, true);
        AddFldInSub("ES_RuleDelDetail", "RtIdDest", ESDataTypes.string_, "", "", 20, false);
        AddFldInSub("ES_RuleDelDetail", "DtIdDest", ESDataTypes.Int32);
        // _GetBO reads DtName and RtNameDest, but _SetBO writes only RuleId, RtIdDest and
        // DtIdDest.
        AddFldInSub("ES_RuleDelDetail", "DtName", ESDataTypes.string_, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleDelDetail", "RtNameDest", ESDataTypes.string_, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleDelDetail", "UpdTime", ESDataTypes.DateTime);


        // Deleting a main rule row cascades to its ES_RuleDelDetail row.
        AddFk("ES_RuleDelDetail", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
    }

    #region  GetBO, SetBO

    protected override void GetBO_()
    {
        base.GetBO_();
    }

    /// <summary>
    /// _GetBO0 fills the base fields from main row index. The sub-table is then scanned for the
    /// first row with the same RuleId; if none matches, the destination fields keep their defaults.
    /// ExistsInDB makes FromXml_ choose Update for loaded rules.
    /// </summary>
    private cRuleDelDetail _GetBO(int index = 0)
    {
        cRuleDelDetail aRule = new cRuleDelDetail();
        aRule.ExistsInDB = true;
        cRuleBase aPar = aRule;
        this._GetBO0(ref aPar, index);

        BOTable aSubDt = null;
        aSubDt = this.SubTable("ES_RuleDelDetail");

        for (int i = 0; i < aSubDt.RecordNum; i++)
        {
            if (aSubDt.GetFldValue<string>("RuleId", i) != aRule.RuleId)
            {
                continue;
            }
            aRule.RtIdDest = aSubDt.GetFldValue<string>("RtIdDest", i);
            aRule.DtIdDest = aSubDt.GetFldValue<int>("DtIdDest", i);
            aRule.DtNameDest = aSubDt.GetFldValue<string>("DtName", i);
            aRule.RtNameDest = aSubDt.GetFldValue<string>("RtNameDest", i);
            break;
        }
        return aRule;
        
    }

    protected override void SetBO_()
    {
        base.SetBO_();
    }

    private void _SetBO(cRuleDelDetail x)
    {
        this.ClearValues();
        this._SetBO0(x);

        int row = 0;
        BOTable aSubDt = this.SubTable("ES_RuleDelDetail");
        // Both the current RuleId and RuleId_0 are passed for the key field.
        aSubDt.SetFldValue("RuleId", x.RuleId, x.RuleId_0, row);
        aSubDt.SetFldValue("RtIdDest", x.RtIdDest, row,false,null,Enum_FldValueState.normal,true,false,true);
        aSubDt.SetFldValue("DtIdDest", x.DtIdDest, row,false,null,Enum_FldValueState.normal,true,false,true);
    }
    #endregion

    public bool Add(ref cRuleDelDetail x,IDBAccessor dba=null)
    {
        bool trans = false;
        try
        {
            // With an accessor passed, this repository works inside the caller's transaction.
            if (dba != null)
            {
                this.JoinTrans(dba);
            }
            x.ErrInfo.Reset();
            cRuleBase a = x;
            PrepareSave_(ref a);

            // The spec is compiled before anything is written. GetSpec_ reports failure through
            // x.ErrInfo and returns "", so a compile error stops Add before the transaction
            // starts.
            x.RuleSpec = x.GetSpec_(this.m_oConnState);
            if (x.ErrInfo.HasError())
            {
                this.SetErr(x.ErrInfo);
                return false;
            }

            _SetBO(x);

            // BeginTrans sets trans, which the finally block hands to EndTrans on every exit path.
            this.BeginTrans(ref trans);

            bool ret = this.Add(false, "", true);
            if (!ret)
            {
                return false;
            }

            //创建表格
            ESDBTableRepo aRepo = new ESDBTableRepo();
            // The destination table is created through the same accessor. On failure, Add returns
            // before CommitTrans.
            aRepo.JoinTrans(this.m_oDba);
            if (!aRepo.CreateSpecialTable_(x.DtNameDest, 2))
            {
                SetErr(aRepo.ErrInfo);
                return false;
            }

            LogAction(35825, GetErrMsg(35826, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "");

            bool ret1 = this.CommitTrans(ref trans);
            if (ret1)
            {
                // AfterSave_ runs only when the commit succeeded.
                x.AfterSave_();
            }
            return ret1;
        }
        catch (Exception ee)
        {
            this.SetErr("Error in RuleInsDetail.Add: " + ee.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(trans);
        }
    }

    public cRuleDelDetail GetOne(string id)
    {
        // Earlier filters and values are cleared so a previous query cannot narrow this lookup;
        // the result is null when no row is found.
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("RuleId", id);

        bool ret = this.GetOne(false, "", "");
        if (!ret)
        {
            return null;
        }
        return this._GetBO();
    }
    public cRuleDelDetail GetOne(string name, string rtId)
    {
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("RuleName", name);
        this.MainTable.SetFilter("RtId", rtId);

        bool ret = this.GetOne(false, "", "");
        if (!ret)
        {
            return null;
        }
        return this._GetBO();
    }

    public bool Delete(string ruleId)
    {
        bool trans = false;
        try
        {
            this.ClearValuesAndFilter();
            // The filter is on the main table only; the detail row is tied to it by the cascade
            // key declared in Init_.
            this.MainTable.SetFilter("RuleId", ruleId);
            this.BeginTrans(ref trans);
            bool ret = this.Delete(true, false, true);
            if (!ret)
            {
                return false;
            }
            LogAction(35827, GetErrMsg(35828, ruleId), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "");

            return this.CommitTrans(ref trans);
        }
        catch (Exception ee)
        {
            SetErr("Error in cRuleInsDetail.Delete: " + ee.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    public bool Update(ref cRuleDelDetail x, IDBAccessor dba=null,string replaceDtName="", string replaceFldNames = "")
    {
        bool trans = false;
        try
        {
            if (dba != null)
            {
                this.JoinTrans(dba);
            }

            x.ErrInfo.Reset();
            cRuleBase a = x;
            PrepareSave_(ref a);

            // The replacement names are forwarded so the stored spec is recompiled with renamed
            // tables or fields.
            x.RuleSpec = x.GetSpec_(this.m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                this.SetErr(x.ErrInfo);
                return false;
            }
            _SetBO(x);

            this.BeginTrans(ref trans);
            bool ret = this.Update(false, "", false, "");
            if (!ret)
            {
                return false;
            }

            LogAction(35829, GetErrMsg(35830, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "");
            bool ret1 = this.CommitTrans(ref trans);
            if (ret1)
            {
                x.AfterSave_();
            }
            return ret1;
        }
        catch (Exception ee)
        {
            SetErr("Error in cRuleDelDetail.Update: " + ee.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(trans);
        }
    }

    internal bool RefreshSpec_(string ruleIds, string replaceDtName = "", string replaceFldNames = "")
    {
        // An empty id list needs nothing refreshed and counts as success.
        if (string.IsNullOrEmpty(ruleIds))
        {
            return true;
        }
        try
        {
            this.ClearValuesAndFilter();
            // The first id opens an "in" filter and the rest are appended, so "A,B,C" becomes
            // RuleId in (A, B, C); RuleType is also fixed to 4.
            string[] strArr = ruleIds.Split(',');
            this.MainTable.SetFilter("RuleId", strArr[0], "in");
            for (int i = 1; i < strArr.Length; i++)
            {
                this.MainTable.AddValue2Filter("RuleId", strArr[i]);
            }
            this.MainTable.SetFilter("RuleType", 4);
            bool ret = this.GetList(true, false, "");
            if (!ret)
            {
                return false;
            }
            cRuleDelDetail aRule = null;
            List<cRuleDelDetail> l_rules = new List<cRuleDelDetail>();
            // All rules are read out before any update, because Update calls _SetBO, which clears
            // and refills this repository's tables and would overwrite the rows being read.
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                aRule = this._GetBO(i);
                l_rules.Add(aRule);
            }
            for (int i = 0; i < l_rules.Count; i++)
            {
                aRule = l_rules[i];
                // The loop stops at the first failing Update and returns false; rules updated
                // before it are not revisited.
                if (!this.Update(ref aRule,null,replaceDtName,replaceFldNames))
                {
                    return false;
                }
            }
            return true;
        }
        catch (Exception ee)
        {
            SetErr("Error in cRuleDelDetail.RefreshSpec_: " + ee.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    public cRuleDelDetails GetList(string ruleIds, bool containDisabled = false)
    {
        try
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilterIn("RuleId", ruleIds);
            if (!containDisabled)
            {
                // Unless containDisabled is set, rows whose Op matches "9" under "not like" are
                // excluded.
                this.MainTable.SetFilter("Op", "9", "not like");
            }
            bool ret = this.GetList(true, false, "");
            if (!ret)
            {
                return null;
            }
            cRuleDelDetails aLst = new cRuleDelDetails();
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                aLst.Add(this._GetBO(i));
            }
            return aLst;
        }
        catch (Exception ee)
        {
            SetErr(ee);
            return null;
        }
    }

    internal cRuleBase FromXml_(XmlElement ruleNode,string rtId, string ruleId= "")
    {
        cRuleDelDetail aRule = new cRuleDelDetail();
        aRule.RtId = rtId;
        // With a ruleId, the stored rule is loaded and overwritten by the XML; the rtId argument
        // then applies only to new rules.
        if (!string.IsNullOrEmpty(ruleId))
        {
            aRule = this.GetOne(ruleId);
            if (aRule == null)
            {
                return null;
            }
        }


        aRule.RuleName = Pubfunc.getNodeAttr(ruleNode, "RuleName", "");
        // Missing attributes fall back to the defaults given, and numeric flags become true for
        // any non-zero value.
        aRule.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(ruleNode, "RuleType", 0);
        aRule.FilterCond = Pubfunc.getNodeAttr(ruleNode, "FilterCond", "");
        aRule.Op = Pubfunc.getNodeAttr(ruleNode, "Op", "");
        aRule.AppOrder = Pubfunc.getNodeAttr(ruleNode, "AppOrder", 0);
        aRule.DbType = (CLDBCommon.DBMSTypes)Pubfunc.getNodeAttr(ruleNode, "DBType", 0);
        aRule.RtNameDest = Pubfunc.getNodeAttr(ruleNode, "RtNameDest", "");
        aRule.AppHide = Pubfunc.getNodeAttr(ruleNode, "AppHide", 0) != 0;
        aRule.AppMenu = Pubfunc.getNodeAttr(ruleNode, "AppMenu", 0) != 0;
        aRule.AppVBA = Pubfunc.getNodeAttr(ruleNode, "AppVBA", 0) != 0;
        aRule.UseIsNull = Pubfunc.getNodeAttr(ruleNode, "UseIsNull", 0) != 0;
        aRule.UpdTmpCase = Pubfunc.getNodeAttr(ruleNode, "UpdTmpCase", 0) != 0;
        aRule.UpdWfHisData = Pubfunc.getNodeAttr(ruleNode, "UpdWfHisData", 0) != 0;
        aRule.RuleRemark = Pubfunc.getNodeAttr(ruleNode, "RuleRemark", "");
        aRule.ExecCond = Pubfunc.getNodeAttr(ruleNode, "ExecCond", "");
        aRule.ReSave = Pubfunc.getNodeAttr(ruleNode, "ReSave", 0) != 0;
        //获取表的id
        cTmpRepo aRep1 = new cTmpRepo();
        aRep1.Connect(this.m_oDba);

        aRule.RtIdDest = aRep1.GetRtId_(aRule.RtNameDest);
        aRule.DtNameDest = Pubfunc.getNodeAttr(ruleNode, "DtNameDest", "");
        ESDBTableRepo aRep = new ESDBTableRepo();
        aRep.Connect(this.m_oDba);
        // The destination table must exist, or the repository's error is copied and null returned.
        ESDBTable aDBTable = aRep.GetOne(aRule.DtNameDest,true,true);
        if (aDBTable == null)
        {
            this.SetErr(aRep.ErrInfo);
            return null;
        }
        // RtIdDest must appear in the table's comma-separated MapByRtIds. For example, "T1,T3"
        // with RtIdDest "T2" fails.
        if (!Pubfunc.f_itemExists(aRule.RtIdDest, aDBTable.MapByRtIds, ","))
        {
            SetErr(string.Format("Table '{0}' is not defined on template '{1}'", aRule.DtNameDest, aRule.RtNameDest), CESEnum_ErrType.Customed);
            return null;
        }
        aRule.DtIdDest = aDBTable.Id;
        aRule.MakeDesc();

        bool bRet = false;
        // ExistsInDB is true only for a rule loaded by GetOne (via _GetBO), so a given ruleId
        // leads to Update and a new rule to Add.
        if (aRule.ExistsInDB)
        {
            bRet = this.Update(ref aRule);
        }
        else
        {
            bRet = this.Add(ref aRule);
        }

        if (!bRet)
        {
            return null;
        }
        return aRule;
    }
}
