/*
 * Maps a CAX-writer rule object to and from the rule repository's tables, and runs it. Init_
 * registers two sub-tables keyed on RuleId: a one-to-one settings table and a one-to-many table of
 * field fill entries, each with a cascading foreign key to the main rule. The read methods set
 * filters and load rows, then _GetBO rebuilds one object per main-table row. Add and Update build
 * the rule spec, flatten the object with _SetBO and write it inside a transaction, logging the
 * action. Loaded values and filters sit in shared table state, which each public method resets
 * directly or through _SetBO or GetOne before use.
 */
using System;
using System.IO;
using CLDBCommon;
using static Aldetra.EasyShare.PublicFunctions.Pubfunc;

using NPOI;
using NPOI.SS.UserModel;
//Working with HSSF (xls format)
using NPOI.HSSF.UserModel;
//Working with XSSF (xlsx format)
using NPOI.XSSF.UserModel;

namespace ESCore
{
    /// <summary>
    /// Repository for cRuleCadWriter rules; MainTable, SubTable, the transaction calls, error state
    /// and LogAction used here all come from cRuleBaseRepo.
    /// </summary>
    public class cRuleCadWriterRepo : cRuleBaseRepo
    {
        #region "Constructors"

        /// <summary>
        /// Runs the base initialisation first, then adds the writer-specific sub-tables, their
        /// fields and their foreign keys to RuleId.
        /// </summary>
        protected override void Init_()
        {
            base.Init_();

            // One settings row per rule, saved with add-or-update; _GetBO and _SetBO copy every
            // field below except Path.
            AddSubTable("ES_CAXWriter", "ES_v_CaxWriterList", "", "", true, BOSet.Enum_SaveAction.add_upd,
                 BOSet.Enum_RelaType.One2One, "", "");

            AddFldInSub("ES_CAXWriter", "RuleId", ESDataTypes.esdata_s, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriter", "CaxDocType", ESDataTypes.esdata_i, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriter", "TargetDt", ESDataTypes.esdata_s, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriter", "TargetDtName", ESDataTypes.esdata_s, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriter", "CaxOpType", ESDataTypes.esdata_i, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriter", "SDTs", ESDataTypes.esdata_s, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriter", "JoinCond", ESDataTypes.esdata_s, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriter", "InputVars", ESDataTypes.esdata_s, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriter", "IsDistinct", ESDataTypes.esdata_i, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriter", "TopN", ESDataTypes.esdata_i, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriter", "CaxDts", ESDataTypes.esdata_s, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriter", "CaxDtNames", ESDataTypes.esdata_s, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriter", "ClassId", ESDataTypes.esdata_i, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            // Path is never copied to or from the object; GetList only uses it as a filter that
            // matches a class id between dots.
            AddFldInSub("ES_CAXWriter", "Path", ESDataTypes.esdata_s, "", "", 0, false, CESEnum_SysId.none, true, "",
               true, "", false, false, false, false);
            // The cascading delete lets Delete remove a rule's settings row together with the main
            // record.
            AddFk("ES_CAXWriter", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            // Fill entries: any number of rows per rule, each carrying the parent's RuleId.
            AddSubTable("ES_CAXWriterFld", "", "", "", true, BOSet.Enum_SaveAction.add_upd,
                 BOSet.Enum_RelaType.One2Many, "", "");

            AddFldInSub("ES_CAXWriterFld", "RuleId", ESDataTypes.esdata_s, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriterFld", "FldId", ESDataTypes.esdata_s, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, true, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriterFld", "FldType", ESDataTypes.esdata_i, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriterFld", "Expr", ESDataTypes.esdata_s, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriterFld", "Op", ESDataTypes.esdata_i, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFldInSub("ES_CAXWriterFld", "FldName", ESDataTypes.esdata_s, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "",
                true, "", false, false, false, false);
            AddFk("ES_CAXWriterFld", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        }
        /// <summary>
        /// Builds the rule at main-table row index: _GetBO0 fills the shared rule fields, then the
        /// settings and fill rows with the same RuleId are applied. If no settings row matches, the
        /// writer fields keep their defaults. If several match, the last one wins.
        /// </summary>
        private cRuleCadWriter _GetBO(int index = 0)
        {
            cRuleCadWriter x = new cRuleCadWriter();
            x.ExistsInDB = true;
            // A ref argument must have exactly the parameter's type, so the object is passed to
            // _GetBO0 through a cRuleBase local that points to the same instance.
            cRuleBase x1 = x;
            _GetBO0(ref x1, index, false);
            BOTable tab = null;

            tab = SubTable("ES_CAXWriter");
            for (int i = 0; i < tab.RecordNum; i++)
            {
                // The sub-table can hold rows for many rules when GetAll or GetList loads a batch,
                // so rows for other rules are skipped.
                if (x.RuleId != tab.GetFldValue<string>("RuleId", i))
                {
                    continue;
                }
                x.CaxDocType = (CESEnum_CaxDocType)tab.GetFldValue<int>("caxDocType", i);
                x.TargetDt = tab.GetFldValue<string>("targetDt", i);
                x.TargetDtName = tab.GetFldValue<string>("targetDtName", i);
                x.CaxOpType = (CESEnum_CaxOpType)tab.GetFldValue<int>("CaxOpType", i);
                x.sDts = tab.GetFldValue<string>("SDTs", i);
                x.JoinCond = tab.GetFldValue<string>("joinCond", i);
                x.InputVars = tab.GetFldValue<string>("inputVars", i);
                // The stored flag is an int; any non-zero value reads as true.
                x.IsDistinct = (tab.GetFldValue<int>("isDistinct", i)!=0);
                x.TopN = tab.GetFldValue<int>("topN", i);
                x.CaxDts = tab.GetFldValue<string>("CaxDts", i);
                x.CaxDtNames = tab.GetFldValue<string>("CaxDtNames", i);
                x.ClassId = tab.GetFldValue<int>("ClassId", i);
            }
            _GetBO_FillManner(ref x);

            // Every loaded rule gets UseIsNull = true, whatever the base load set.
            x.UseIsNull = true;
            return x;
        }
        /// <summary>
        /// Rebuilds FillManner from scratch: one cRuleCadWriter_Fill is added per matching row, in
        /// table order, so a rule with no rows ends up with an empty list.
        /// </summary>
        private void _GetBO_FillManner(ref cRuleCadWriter x)
        {
            x.FillManner.Clear();
            BOTable tab = null;
            tab = SubTable("ES_CAXWriterFld");
            cRuleCadWriter_Fill fill = null;
            for (int i = 0; i < tab.RecordNum; i++)
            {
                if (tab.GetFldValue<string>("ruleId", i) != x.RuleId)
                {
                    continue;
                }
                fill = new cRuleCadWriter_Fill();
                fill.RuleId = tab.GetFldValue<string>("ruleId", i);
                fill.FldId = tab.GetFldValue<string>("fldId", i);
                fill.FldType = tab.GetFldValue<int>("FldType", i);
                fill.Expr = tab.GetFldValue<string>("expr", i);
                fill.Op = (Enum_RuleFillOp)tab.GetFldValue<int>("op", i);
                fill.FldName = tab.GetFldValue<string>("fldName", i);
                x.FillManner.Add(fill);
            }
        }
        /// <summary>
        /// Flattens the object into the tables. ClearValues runs first so values from an earlier
        /// load or save are gone before row 0 is written.
        /// </summary>
        private void _SetBO(cRuleCadWriter x)
        { 
            ClearValues();
            _SetBO0(x);
            int index = 0;
            BOTable tab = SubTable("ES_CAXWriter");
            tab.SetFldValue("ruleId", x.RuleId, x.RuleId_0, index);
            // All settings are written to row 0, because the relation is one-to-one.
            tab.SetFldValue("caxDocType", (int)x.CaxDocType, index, false, null, Enum_FldValueState.normal, true, false, true);
            tab.SetFldValue("targetDt", x.TargetDt, index, false, null, Enum_FldValueState.normal, true, false, true);
            tab.SetFldValue("targetDtName", x.TargetDtName, index, false, null, Enum_FldValueState.normal, true, false, true);
            tab.SetFldValue("CaxOpType", (int)x.CaxOpType, index, false, null, Enum_FldValueState.normal, true, false, true);
            tab.SetFldValue("SDTs", x.sDts, index, false, null, Enum_FldValueState.normal, true, false, true);
            tab.SetFldValue("joinCond", x.JoinCond, index, false, null, Enum_FldValueState.normal, true, false, true);
            tab.SetFldValue("inputVars", x.InputVars, index, false, null, Enum_FldValueState.normal, true, false, true);
            tab.SetFldValue("isDistinct", (x.IsDistinct ? 1 : 0), index, false, null, Enum_FldValueState.normal, true, false, true);
            tab.SetFldValue("topN", x.TopN, index, false, null, Enum_FldValueState.normal, true, false, true);
            tab.SetFldValue("CaxDts", x.CaxDts, index, false, null, Enum_FldValueState.normal, true, false, true);
            tab.SetFldValue("CaxDtNames", x.CaxDtNames, index, false, null, Enum_FldValueState.normal, true, false, true);
            tab.SetFldValue("ClassId", x.ClassId, index, false, null, Enum_FldValueState.normal, true, false, true);

            _SetBO_FillManner(x);

        }

        /// <summary>
        /// Writes fill entry n to row n, in list order, starting at 0. The parent's RuleId is used
        /// instead of each entry's own, and an empty list writes no rows.
        /// </summary>
        private void _SetBO_FillManner(cRuleCadWriter x)
        {
            BOTable tab = SubTable("ES_CAXWriterFld");
            int i = 0;
            foreach(var o in x.FillManner)
            {
                tab.SetFldValue("ruleId", x.RuleId, i, false, null, Enum_FldValueState.normal, true, false, true);
                tab.SetFldValue("fldId", (string)o.FldId, i, false, null, Enum_FldValueState.normal, true, false, true);
                tab.SetFldValue("FldType", (int)o.FldType, i, false, null, Enum_FldValueState.normal, true, false, true);
                tab.SetFldValue("expr", (string)o.Expr, i, false, null, Enum_FldValueState.normal, true, false, true);
                tab.SetFldValue("op", (int)o.Op, i, false, null, Enum_FldValueState.normal, true, false, true);
                tab.SetFldValue("fldName", o.FldName, i, false, null, Enum_FldValueState.normal, true, false, true);
                i++;
            }
        }

        #endregion
        public cRuleCadWriterRepo(): base()
        {
            Init_();
        }
        /// <summary>
        /// Returns null if the load call fails, or sets esrResponseInfo120 and returns null if no
        /// rule matches. Otherwise it returns the rule built from row 0.
        /// </summary>
        public cRuleCadWriter GetOne(string ruleId)
        {
            // init
            ClearValuesAndFilter();
            MainTable.SetFilter("RuleId", ruleId);
            if (!GetOne(false))
            {
                return null;
            }

            if (MainTable.RecordNum == 0)
            {
                SetErr((int)Enum_DispName.esrResponseInfo120);
                return null;
            }

            return _GetBO();
        }
        /// <summary>
        /// Order matters: the spec is built and stored in RuleSpec first, a system id is drawn if
        /// RuleId is empty, and only then is the object flattened, so both sub-tables get the final
        /// id.
        /// </summary>
        public bool Add(ref cRuleCadWriter x)
        {
            ClearErr();

            // make up spec
            string sxml = x.GetSpec_(m_oConnState);
            // An empty spec means GetSpec_ failed; the rule's own ErrInfo is copied into this
            // repository's error state.
            if (string.IsNullOrEmpty(sxml))
            {
                SetErr(x.ErrInfo);
                return false;
            }
            x.RuleSpec = sxml;

            if (string.IsNullOrEmpty(x.RuleId))
            {
                x.RuleId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRuleId);
            }
            _SetBO(x);

            bool lDBTrans = false;
            try
            {
                BeginTrans(ref lDBTrans);
                // An early return here still runs the finally block, so EndTrans always closes the
                // transaction flag.
                if (!Add(false))
                {
                    return false;
                }
                // log
                LogAction((int)Enum_DispName.ES_Prompt_AddRule, GetErrMsg((int)Enum_DispName.ES_Result_addRule_Success, new string[] { x.RuleName }),
                  CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

                bool bt = CommitTrans(ref lDBTrans);
                if (bt)
                {
                    // AfterSave_ runs only when the commit succeeds.
                    x.AfterSave_();
                }
                return bt;
            }
            catch (System.Exception Err)
            {
                SetErr("Error in cRuleCaxWriter.Add: " + Err.Message);
                RollbackTrans(ref lDBTrans);
                return false;
            }
            finally
            {
                EndTrans(lDBTrans);
            }
        }
        /// <summary>
        /// Same flow as Add, but no id is generated, so x.RuleId must already identify a stored
        /// rule.
        /// </summary>
        public bool Update(ref cRuleCadWriter x, string replaceDtName = "", string replaceFldNames = "")
        {
            ClearErr();

            // make up spec
            string sxml = x.GetSpec_(m_oConnState);
            if (string.IsNullOrEmpty(sxml))
            {
                SetErr(x.ErrInfo);
                return false;
            }
            x.RuleSpec = sxml;
            _SetBO(x);
            bool lDBTrans = false;
            try
            {
                BeginTrans(ref lDBTrans);
                if (!Update(false))
                {
                    return false;
                }

                // write to ES_Log
                LogAction((int)Enum_DispName.ES_Prompt_EditRule, GetErrMsg((int)Enum_DispName.ES_Result_editRule_Success, new string[] { x.RuleName }),
                   CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

                bool bt = CommitTrans(ref lDBTrans);
                if (bt)
                {
                    x.AfterSave_();
                }
                return bt;
            }
            catch (System.Exception Err)
            {
                SetErr("Error in cRuleCaxWriter.Update: " + Err.Message);
                return false;
            }
            finally
            {
                EndTrans(lDBTrans);
            }
        }
        /// <summary>
        /// Filters the main table on ruleId and deletes inside a transaction. The settings and fill
        /// rows go with it through the cascading foreign keys registered in Init_.
        /// </summary>
        public bool Delete(string ruleId)
        {
            bool lDBTrans = false;
            try
            {
                ClearValuesAndFilter();

                // filter rule id
                MainTable.SetFilter("RuleId", ruleId);

                BeginTrans(ref lDBTrans);
                //  delete data, if table has foregin key with cascade delete, will delete record related
                if (!Delete(true))
                {
                    return false;
                }

                // write to ES_Log
                LogAction((int)Enum_DispName.ES_Prompt_DeleteRule, GetErrMsg((int)Enum_DispName.ES_Result_DeleteRule_Success, new string[] { ruleId }),
                 CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

                return CommitTrans(ref lDBTrans);
            }
            catch (System.Exception Err)
            {
                SetErr("Error in cRuleCaxWriter.Delete: " + Err.Message);
                return false;
            }
            finally
            {
                EndTrans(lDBTrans);
            }
        }
        /// <summary>
        /// Flattens x into row 0 (clearing any loaded values) and asks the main table whether it is
        /// unique. On a clash msg receives the table's error description; an exception returns
        /// false with the message set.
        /// </summary>
        public bool CheckUnique(cRuleCadWriter x, ref string msg)
        {
            try
            {
                _SetBO(x);

                bool b = MainTable.CheckUnique(0);
                if (!b)
                {
                    SetErr(MainTable.ErrInfo);
                    msg = MainTable.ErrDescription;
                }
                return b;
            }
            catch (System.Exception err)
            {
                SetErr("Error in cRuleCaxWriter.CheckUnique:" + err.Message);
                return false;
            }
        }
        /// <summary>
        /// Returns the generated file name, or an empty string on any failure. ruleName is set as
        /// soon as the rule loads, but targetDt is set only on success.
        /// </summary>
        public string Execute(string ruleId, object caller, ref string targetDt, ref string ruleName)
        {
            try
            {
                if (string.IsNullOrEmpty(ruleId)) return "";

                cRuleCadWriter rule = GetOne(ruleId);
                if (rule == null) return "";

                ruleName = rule.RuleName;

                // to get caxdb datasource.
                string srcFile = "";
                // The CAX data source is fetched only when the rule names CAX sources or a target;
                // otherwise srcFile stays empty when it is handed to the agent.
                if (!string.IsNullOrEmpty(rule.CaxDts) || !string.IsNullOrEmpty(rule.TargetDt))
                {
                    // For example, a workDir of C:\w gives C:\w\caxdb.db on Windows.
                    srcFile = m_oConnState.loginInfo.workDir + Path.DirectorySeparatorChar + "caxdb.db";

                    string tDts = rule.CaxDts;
                    // tDts is a local string, so whatever f_appItemToList writes back through ref
                    // leaves rule.CaxDts unchanged.
                    f_appItemToList(rule.TargetDt, ref tDts);
                    // srcFile is passed by ref, so GetCAXData can replace the default path before
                    // the agent reads it.
                    CaxFunc.GetCAXData(caller, (int)rule.CaxDocType, tDts, ref srcFile);
                }

                // A new agent is created on each call and shares this repository's connection
                // state and login user.
                cRuleAgent oRuleAgent = new cRuleAgent();
                oRuleAgent.Connect(m_oConnState);
                oRuleAgent.InitForApp("", m_oConnState.loginInfo.userId, "", "", "", null, null, true);

                string filename = oRuleAgent.ExecuteCaxWriter(rule, srcFile, caller);
                if (string.IsNullOrEmpty(filename))
                {
                    SetErr(oRuleAgent.ErrInfo);
                    return "";
                }

                targetDt = rule.TargetDt;
                return filename;
            }
            catch (System.Exception err)
            {
                SetErr("Error in cRuleCaxWriterRepo.Execute: " + err.Message, CESEnum_ErrType.Customed, "");
                return "";
            }
        }
        /// <summary>
        /// Loads every CAX-writer rule. With caxDocType none, no settings filter is set and
        /// useCaxOnly is passed as true. The main columns are limited to RuleId, RuleName, Op and
        /// UpdTime before each row is turned into an object by _GetBO.
        /// </summary>
        public cRuleCadWriters GetAll(CESEnum_CaxDocType caxDocType)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RuleType", (int)Enum_RuleType.eRuleCaxWriter);
            bool useCaxOnly = true;
            if(caxDocType != CESEnum_CaxDocType.none)
            {
                SubTable("ES_CAXWriter").SetFilter("CaxDocType", (int)caxDocType);
                useCaxOnly = false;
            }
            if (!_GetMainTable(false, useCaxOnly, false, false, "", "RuleId,RuleName,Op,UpdTime"))
            {
                return null;
            }
            cRuleCadWriters x = new cRuleCadWriters();
            cRuleCadWriter i = null;

            for (int j = 0; j < MainTable.RecordNum; j++)
            {
                i = _GetBO(j);
                x.Add(i);
            }
            return x;
        }
        /// <summary>
        /// Like GetAll, but when docType is set it can also narrow by class. classId 0 means no
        /// class filter, and the class filter is ignored when docType is none.
        /// </summary>
        public cRuleCadWriters GetList(CESEnum_CaxDocType docType, int classId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RuleType", (int)Enum_RuleType.eRuleCaxWriter);
            bool useCaxOnly = true;
            if (docType != CESEnum_CaxDocType.none)
            {
                BOTable tab = SubTable("ES_CAXWriter");
                tab.SetFilter("CaxDocType", docType);
                if (classId != 0)
                {
                    // For example, classId 12 gives the pattern %.12.%, which matches any Path
                    // containing .12.
                    tab.SetFilter("Path", "%."+classId.ToString()+".%","like");
                }
                useCaxOnly = false;
            }
            if (!_GetMainTable(false, useCaxOnly,false, false, "","RuleId,RuleName,Op,UpdTime"))
            {
                return null;
            }
            cRuleCadWriters x = new cRuleCadWriters();
            cRuleCadWriter i = null;

            for (int j = 0; j < MainTable.RecordNum; j++)
            {
                i = _GetBO(j);
                x.Add(i);
            }
            return x;
        }
    }
}
