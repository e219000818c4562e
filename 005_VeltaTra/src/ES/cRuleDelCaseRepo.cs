/*
 * Loads and saves delete-case rules: each rule is a row in the main rule table that the base
 * repository defines, plus one row in the ES_RuleDelCase sub table keyed by RuleId. Add and Update
 * run in the same order: prepare keys, build the rule spec, stop on errors collected on the
 * object, copy the object into table values, write, log and commit inside a transaction, then call
 * AfterSave_. Lookups set filters on MainTable, load, and rebuild objects through _GetBO, which
 * also fills the destination fields from the sub table. RefreshSpec_ reloads a list of rules and
 * saves each through Update so its spec is rebuilt; FromXml_ builds or loads a rule from XML
 * attributes and then adds or updates it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CLDBCommon;
using ClESRule;
using GaldeNix;

namespace ES
{
    //***数据存取类，删除案件单据模块
    public class cRuleDelCaseRepo : cRuleBaseRepo
    {
        /// <summary>
        /// 构造方法，删除案件单据模块
        /// </summary>
        public cRuleDelCaseRepo()
        {
        }

        /// <summary>
        /// 初始化对象
        /// </summary>
        protected override void Init_()
        {
            // The base call sets up the main rule table; the sub table and foreign key below are
            // registered on top of it.
            base.Init_();

            // The sub table is read through the ES_v_RuleDelCase view and is related one-to-one to
            // the main record, so each rule has at most one row here.
            AddSubTable("ES_RuleDelCase", "ES_v_RuleDelCase", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2One);
            // RuleId is the column that _GetBO matches against the main record; RuleId and
            // RtIdDest are declared as strings of length 20.
            AddFldInSub("ES_RuleDelCase", "RuleId", ESDataTypes.esString, "", "", 20, true, CESEnum_SysId.none);
            AddFldInSub("ES_RuleDelCase", "RtIdDest", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none);
            // RtNameDest is read back in _GetBO, but _SetBO writes only RuleId and RtIdDest.
            AddFldInSub("ES_RuleDelCase", "RtNameDest", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_RuleDelCase", "UpdTime", ESDataTypes.esDate, "", "", 0, false, CESEnum_SysId.none);

            // Links the sub table's RuleId to the main table's RuleId, with cascade as the first
            // delete action and none as the second.
            AddFk("ES_RuleDelCase", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
        }

        protected override void GetBO_()
        {
            base.GetBO_();
        }
        /// <summary>
        /// Builds a rule from row index of the loaded main table. The whole sub table is scanned
        /// for the first row whose RuleId matches; this matters after a list load, where the sub
        /// table holds rows for many rules. If no row matches, RtIdDest and RtNameDest keep their
        /// defaults.
        /// </summary>
        private cRuleDelCase _GetBO(int index = 0)
        {
            cRuleDelCase oBO = new cRuleDelCase();
            // Marked as stored because it comes from loaded data; FromXml_ relies on this flag to
            // choose Update over Add.
            oBO.ExistsInDB = true;
            {
                // _GetBO0 takes a ref of the base type, so the object is passed through a local
                // variable of type cRuleBase.
                cRuleBase oTmpRuleBase = oBO;
                _GetBO0(ref oTmpRuleBase, index);
                BOTable oSubTable = null;
                //跨表字段存放处
                oSubTable = SubTable("ES_RuleDelCase");
                for (int i = 0; i < oSubTable.RecordNum; i++)
                {
                    if (oSubTable.GetFldValue<string>("RuleId", i) == oBO.RuleId)
                    {
                        oBO.RtIdDest = oSubTable.GetFldValue<string>("RtIdDest", i);
                        oBO.RtNameDest = oSubTable.GetFldValue<string>("RtNameDest", i);
                        break;
                    }
                }
            }
            return oBO;
        }

        protected override void SetBO_()
        {
            base.SetBO_();
        }
        /// <summary>
        /// Clears all table values first so nothing from an earlier load is saved; the sub row
        /// always goes at index 0 because there is one per rule.
        /// </summary>
        private void _SetBO(cRuleDelCase x)
        {
            ClearValues();

            //基础属性
            _SetBO0(x);

            int index = 0;
            BOTable oSubTable = SubTable("ES_RuleDelCase");
            oSubTable.SetFldValue("RuleId", x.RuleId, x.RuleId_0, index);
            oSubTable.SetFldValue("RtIdDest", x.RtIdDest, index);
        }

        /// <summary>
        /// 增加一条规则
        /// </summary>
        /// <param name="x">要增加的数据记回加入的Id</param>
        /// <returns>成功返加true否则返加false，可调用GetLastError取出错误信息</returns>
        /// <remarks>规则中的DbType按照增加的数据库类型进行生成</remarks>
        public bool Add(ref cRuleDelCase x, IDBAccessor dba = null)
        {
            // loop is filled by BeginTrans and CommitTrans and passed to EndTrans in finally, so
            // the transaction is closed on every exit, including early returns and exceptions.
            bool loop = false;
            try
            {
                if (null != dba)
                {
                    // When a caller passes an accessor, this repository joins that transaction
                    // before BeginTrans is called.
                    JoinTrans(dba);
                }
                x.ErrInfo.Reset();
                cRuleBase oRuleBase = x;
                PrepareSave_(ref oRuleBase);      //set key, dbname, dbtype, noname dbname
                // The spec is built after PrepareSave_ has filled the key and database fields.
                // Errors from both steps are collected on x and checked next.
                x.RuleSpec = x.GetSpec_(m_oConnState);
                if (x.ErrInfo.HasError())
                {
                    SetErr(x.ErrInfo);
                    // Returns before any transaction starts; the rule's errors are copied to the
                    // repository so GetLastError can report them.
                    return false;
                }

                // Table values must be filled before Add(false), which writes what _SetBO placed
                // in the tables.
                _SetBO(x);
                BeginTrans(ref loop);
                // On failure the commit is skipped and EndTrans in finally ends the transaction.
                if (!Add(false))
                    return false;
                LogAction(35819, GetErrMsg(35820, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

                if (CommitTrans(ref loop))
                {
                    // AfterSave_ runs only after a successful commit.
                    x.AfterSave_();
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                SetErr("Error in cRuleDelCase.Add: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(loop);
            }
        }

        /// <summary>
        /// 根据删除规则编码查询规则
        /// </summary>
        /// <param name="id">要查询的数据</param>
        /// <returns>含有本规则数据的数据集，没有者为null</returns>
        public cRuleDelCase GetOne(string id)
        {
            // The repository is reused across calls, so earlier values and filters are cleared
            // before the new filter is set.
            ClearValuesAndFilter();
            MainTable.SetFilter("RuleId", id);
            // Returns null both when no rule matches and when the load fails.
            if (!GetOne()) return null;
            return _GetBO();
        }

        /// <summary>
        /// 根据规则名查询规则
        /// </summary>
        /// <param name="name">规则名</param>
        /// <param name="rtId">模板id</param>
        /// <returns>含有本规则数据的数据集，没有者为null</returns>
        public cRuleDelCase GetOne(string name, string rtId)
        {
            ClearValuesAndFilter();
            // The two filters apply together, so a name is looked up within one template.
            MainTable.SetFilter("RuleName", name);
            MainTable.SetFilter("RtId", rtId);
            if (!GetOne()) return null;
            return _GetBO();
        }
        /// <summary>
        /// 删除一个规则
        /// </summary>
        /// <param name="ruleId">删除规则的Id</param>
        /// <returns>成功返加true否则返加false，可调用GetLastError取出错误信息</returns>
        public bool Delete(string ruleId)
        {
            bool loop = false;
            try
            {
                ClearValuesAndFilter();
                MainTable.SetFilter("RuleId", ruleId);
                BeginTrans(ref loop);
                if (!Delete(true))
                    return false;
                LogAction(35821, GetErrMsg(35822, ruleId), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

                // The commit result is the method result; a failed Delete(true) returns false
                // before anything is logged.
                return CommitTrans(ref loop);
            }
            catch (Exception e)
            {
                SetErr("Error in cRuleDelCase.Delete: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(loop);
            }
        }

        /// <summary>
        /// 修改一条规则
        /// </summary>
        /// <param name="x">要修改的数据记回加入的Id</param>
        /// <returns>成功返加true否则返加false，可调用GetLastError取出错误信息</returns>
        /// <remarks>规则中的DbType按照增加的数据库类型进行生成</remarks>
        public bool Update(ref cRuleDelCase x, IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
        {
            bool loop = false;
            try
            {
                if (null != dba)
                {
                    JoinTrans(dba);
                }
                x.ErrInfo.Reset();
                cRuleBase oRuleBase = x;


                PrepareSave_(ref oRuleBase);      //set key, dbname, dbtype, noname dbname
                // Same steps as Add; the replacement names are passed to GetSpec_ so the rebuilt
                // spec uses renamed tables or fields.
                x.RuleSpec = x.GetSpec_(m_oConnState, replaceDtName, replaceFldNames);
                if (x.ErrInfo.HasError())
                {
                    SetErr(x.ErrInfo);
                    return false;
                }

                _SetBO(x);
                BeginTrans(ref loop);
                if (!Update(false))
                    return false;
                LogAction(35823, GetErrMsg(35824, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

                if (CommitTrans(ref loop))
                {
                    x.AfterSave_();
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                SetErr("Error in cRuleDelCase.Update: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(loop);
            }
        }
        /// <summary>
        /// 刷新指定规则
        /// </summary>
        /// <param name="ruleIds">要刷新的规则IDs,逗号分割</param>
        /// <returns>成功返加true否则返加false</returns>
        internal bool RefreshSpec_(string ruleIds, string replaceDtName = "", string replaceFldNames = "")
        {
            // A null or empty list counts as success.
            if (string.IsNullOrEmpty(ruleIds))
                return true;      //nothing to refresh

            try
            {
                ClearValuesAndFilter();
                // Example: "R1,R2" sets an "in" filter with R1 and then adds R2. Items are not
                // trimmed, so "R1, R2" would filter on " R2".
                string[] lstRuleId = ruleIds.Split(',');
                MainTable.SetFilter("RuleId", lstRuleId[0], "in");
                for (int i = 1; i < lstRuleId.Length; i++)
                {
                    MainTable.AddValue2Filter("RuleId", lstRuleId[i]);
                }
                // Limits the load to delete-case rules even if other rule ids are in the list.
                MainTable.SetFilter("RuleType", (int)Enum_RuleType.eRuleDelCase);       //规则类型
                if (!GetList(true, false))
                    return false;

                cRuleDelCase oRule = null;
                // All rules are built before any update, because Update calls _SetBO, which clears
                // the table values this loop reads from.
                List<cRuleDelCase> lstRule = new List<cRuleDelCase>();
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    oRule = _GetBO(i);
                    lstRule.Add(oRule);
                }
                for (int i = 0; i < lstRule.Count; i++)
                {
                    oRule = lstRule[i];
                    // Stops at the first rule that fails to update and returns false.
                    if (!Update(ref oRule, null, replaceDtName, replaceFldNames))
                        return false;
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in cRuleDelCase.RefreshSpec_: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        //根据id取出删除子类业务规则的清单
        public cRuleDelCases GetList(string ruleIds, bool containDisabled = false)
        {
            try
            {
                ClearValuesAndFilter();
                // The whole comma-separated id string is given to SetFilterIn.
                MainTable.SetFilterIn("RuleId", ruleIds);
                if (!containDisabled)
                {
                    // Unless disabled rules are asked for, rules whose Op matches the disable
                    // value are left out through a "not like" filter.
                    MainTable.SetFilter("Op", ((int)Enum_Op.disable).ToString(), "not like");
                }
                if (!GetList(true, false))
                    return null;
                cRuleDelCases oCases = new cRuleDelCases();
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    oCases.Add(_GetBO(i));
                }
                return oCases;
            }
            catch (Exception e)
            {
                // Only the exception message is stored, without a method prefix.
                SetErr(e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// 从XML中生成一个RuleDelCase对象
        /// </summary>
        /// <param name="ruleNode"></param>
        /// <param name="rtId"></param>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        internal cRuleBase FromXml_(XmlElement ruleNode, string rtId, string ruleId = "")
        {
            cRuleDelCase oDel = new cRuleDelCase();
            // RtId is set on the new object; if a ruleId is given, that object is replaced by the
            // stored rule, which keeps its own RtId.
            oDel.RtId = rtId;
            if (!string.IsNullOrEmpty(ruleId))
            {
                oDel = GetOne(ruleId);
                if (oDel == null)
                    return null;
            }
            oDel.RuleName = Pubfunc.getNodeAttr(ruleNode, "RuleName");
            oDel.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(ruleNode, "RuleType", 0);
            oDel.FilterCond = Pubfunc.getNodeAttr(ruleNode, "FilterCond");
            oDel.Op = Pubfunc.getNodeAttr(ruleNode, "Op");
            oDel.AppOrder = Pubfunc.getNodeAttr(ruleNode, "AppOrder", 0);
            oDel.DbType = (DBMSTypes)Pubfunc.getNodeAttr(ruleNode, "DBType", 0);
            oDel.AppHide = 0 != Pubfunc.getNodeAttr(ruleNode, "AppHide", 0);
            oDel.AppMenu = 0 != Pubfunc.getNodeAttr(ruleNode, "AppMenu", 0);
            oDel.AppVBA = 0 != Pubfunc.getNodeAttr(ruleNode, "AppVBA", 0);
            oDel.UseIsNull = 0 != Pubfunc.getNodeAttr(ruleNode, "UseIsNull", 0);
            oDel.RuleRemark = Pubfunc.getNodeAttr(ruleNode, "RuleRemark");
            oDel.ExecCond = Pubfunc.getNodeAttr(ruleNode, "ExecCond");
            oDel.RtNameDest = Pubfunc.getNodeAttr(ruleNode, "RtNameDest");
            // The destination template id is looked up by name through a separate template
            // repository on the same accessor.
            cTmpRepo oTmpRepo = new cTmpRepo();
            oTmpRepo.Connect(m_oDba);
            oDel.RtIdDest = oTmpRepo.GetRtId_(oDel.RtNameDest);
            oDel.MakeDesc();

            bool bOk = false;
            // Rules loaded by GetOne carry ExistsInDB = true from _GetBO, so they are updated.
            if (oDel.ExistsInDB)
            {
                bOk = Update(ref oDel, null);
            }
            else
            {
                bOk = Add(ref oDel, null);
            }

            // On failure the error is already recorded by Add or Update and null is returned.
            if (!bOk)
                return null;
            return oDel;
        }
    }
}
