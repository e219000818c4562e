/*
 * Stores and loads update rules, each kept as a row in the base rule table plus two child tables
 * keyed by RuleId: a one-to-one row naming the destination table and a one-to-many list of field
 * fill settings. Reads set a filter, call the base GetOne or GetList, and then turn each main row
 * into a cRuleUpd through _GetBO, which matches child rows by RuleId. Writes validate the object
 * and build its spec, copy it into the tables with _SetBO, and then run the base Add, Update or
 * Delete inside a transaction. The repository's table buffers are shared by every method, so each
 * public entry clears them first, and loaded rows are turned into objects before a later write
 * reuses the buffers. RefreshSpec_ and FromXml_ are built on these calls to rebuild stored specs
 * or to import a rule from XML.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;
using System.Xml;


namespace ESBasic.Repositories.BusinessObjs
{
    public class cRuleUpdRepo : cRuleBaseRepo
    {
        public cRuleUpdRepo()
        {

        }
        protected override void Init_()
        {
            // The base columns and tables are registered first, so the two child tables below are
            // added on top of them.
            base.Init_();

            // The one-to-one child holds the destination table of the rule; DtName is registered
            // as a column that is read back from the view but is not written by _SetBO.
            this.AddSubTable("ES_RuleUpd", "ES_v_RuleUpd", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
            this.AddFldInSub("ES_RuleUpd", "RuleId", CLDBCommon.ESDataTypes.th_string, "", "", 20, true, CESEnum_SysId.none, false, "", true, "");
            this.AddFldInSub("ES_RuleUpd", "DtIdDest", CLDBCommon.ESDataTypes.th_int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
            this.AddFldInSub("ES_RuleUpd", "DtName", CLDBCommon.ESDataTypes.th_string, "", "", 0, false, CESEnum_SysId.none, true, "", true, "");
            this.AddFldInSub("ES_RuleUpd", "UpdTime", CLDBCommon.ESDataTypes.th_Datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");

            // The foreign key on RuleId uses a cascade delete action, so a Delete on the main
            // table also reaches this child; ES_URuleFill below is tied to the main table the same
            // way.
            this.AddFk("ES_RuleUpd", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            // The one-to-many child holds one row per destination field to fill, and FldIdDest is
            // flagged together with RuleId in the same argument slot.
            this.AddSubTable("ES_URuleFill", "ES_v_URuleFill", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
            this.AddFldInSub("ES_URuleFill", "RuleId", CLDBCommon.ESDataTypes.th_string, "", "", 20, true, CESEnum_SysId.none, false, "", true, "");
            this.AddFldInSub("ES_URuleFill", "FldIdDest", CLDBCommon.ESDataTypes.th_int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "");
            this.AddFldInSub("ES_URuleFill", "Expr", CLDBCommon.ESDataTypes.th_string, "", "", 3000, false, CESEnum_SysId.none, false, "", true, "");
            this.AddFldInSub("ES_URuleFill", "IsUnique", CLDBCommon.ESDataTypes.th_int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
            this.AddFldInSub("ES_URuleFill", "Ord", CLDBCommon.ESDataTypes.th_int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
            this.AddFldInSub("ES_URuleFill", "FldName", CLDBCommon.ESDataTypes.th_string, "", "", 0, false, CESEnum_SysId.none, true, "", true, "");
            this.AddFldInSub("ES_URuleFill", "BaseType", CLDBCommon.ESDataTypes.th_int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "");
            this.AddFldInSub("ES_URuleFill", "UpdTime", CLDBCommon.ESDataTypes.th_Datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");

            this.AddFk("ES_URuleFill", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        }
        /// <summary>
        /// Builds the object for main-table row index; ExistsInDB is set to true because the data
        /// came from the database, and FromXml_ uses that flag to choose Update instead of Add.
        /// </summary>
        private cRuleUpd _GetBO(int index = 0)
        {
            cRuleUpd aRuleUpd = new cRuleUpd();
             
            aRuleUpd.ExistsInDB = true;

            cRuleBase item = aRuleUpd;
            // _GetBO0 takes a cRuleBase by reference, so the object is passed through a base-typed
            // local and the subclass fields are filled in afterwards.
            this._GetBO0(ref item, index, false);
            

            BOTable subTable = null;
            subTable = this.SubTable("ES_RuleUpd");
            // The child buffer can hold rows for several rules after GetList, so rows are matched
            // on RuleId; only the first match is used, and if no row matches then DtIdDest and
            // DtNameDest keep their defaults.
            for (int i = 0; i < subTable.RecordNum; i++)
            {
                if (subTable.GetFldValue<string>("RuleId", i,false) != aRuleUpd.RuleId)
                {
                    continue;
                }

                aRuleUpd.DtIdDest = subTable.GetFldValue<int>("DtIdDest",i,false);
                aRuleUpd.DtNameDest = subTable.GetFldValue<string>("DtName", i,false);
                break;
            }

            _GetBO_SetManner(ref aRuleUpd);
            return aRuleUpd;
        }

        /// <summary>
        /// Rebuilds x.SetManner from the ES_URuleFill rows whose RuleId equals x.RuleId; clearing
        /// it first stops fills from being added twice when this is called again on the same
        /// object.
        /// </summary>
        private void _GetBO_SetManner(ref cRuleUpd x)
        {
            BOTable subTable = this.SubTable("ES_URuleFill");
            CESType_URuleFill aFill = null;

            x.SetManner.Clear();
            for (int i = 0; i < subTable.RecordNum; i++)
            {
                if (subTable.GetFldValue<string>("RuleId", i,false) != x.RuleId)
                {
                    continue;
                }

                aFill = new CESType_URuleFill();
                aFill.FldIdDest = subTable.GetFldValue<int>("FldIdDest",i,false);
                aFill.Expr = subTable.GetFldValue<string>("Expr", i,false);
                // Only the stored value 1 counts as unique; 0 and any other number give false.
                aFill.IsUnique = (subTable.GetFldValue<int>("IsUnique", i,false) == 1);
                aFill.Ord = (CESEnum_OrdType)subTable.GetFldValue<int>("Ord", i,false);
                aFill.BaseType = (CESEnum_BaseType)subTable.GetFldValue<int>("BaseType", i,false);
                aFill.FldName = subTable.GetFldValue<string>("FldName", i,false);

                // Each fill is added under its field name and its destination field id.
                x.SetManner.Add(aFill.FldName, aFill, aFill.FldIdDest);
            }


        }

        /// <summary>
        /// Copies x into empty table buffers: the base fields go through _SetBO0, the one-to-one
        /// row goes at index 0, and each fill goes at the row index equal to its position in
        /// SetManner.
        /// </summary>
        private void _SetBO(cRuleUpd x)
        {
            this.ClearValues();

            this._SetBO0(x);

            int index = 0;

            BOTable subTable = this.SubTable("ES_RuleUpd");
            // RuleId is written together with x.RuleId_0; the same pair is written for every fill
            // row.
            subTable.SetFldValue("RuleId", x.RuleId, x.RuleId_0, index);
            subTable.SetFldValue("DtIdDest", x.DtIdDest, index, false, null, Enum_FldValueState.normal, true, false, true); //适应导出数据库的时候出现的问题;

            CESType_URuleFill aFill = null;
            for (int i = 0; i < x.SetManner.Count; i++)
            {
                aFill = x.SetManner.Item(i);

                subTable = this.SubTable("ES_URuleFill");
                subTable.SetFldValue("RuleId", x.RuleId, x.RuleId_0, i);
                subTable.SetFldValue("FldIdDest", aFill.FldIdDest, i, false, null, Enum_FldValueState.normal, true, false, true); //适应导出数据库的时候出现的问题;
                subTable.SetFldValue("Expr", aFill.Expr, i, false, null, Enum_FldValueState.normal, true, false, true); //适应导出数据库的时候出现的问题;
                // The boolean is stored as 1 or 0, which matches how _GetBO_SetManner reads it
                // back.
                subTable.SetFldValue("IsUnique", aFill.IsUnique ? 1 : 0, i, false, null, Enum_FldValueState.normal, true, false, true); //适应导出数据库的时候出现的问题;
                subTable.SetFldValue("Ord", (int)aFill.Ord, i, false, null, Enum_FldValueState.normal, true, false, true); //适应导出数据库的时候出现的问题;
            }

        }

        /// <summary>
        /// 整合到事务中时，直接使用该dba。
        /// </summary>
        /// <param name="dba"></param>
        /// <returns></returns>
        public bool Add(ref cRuleUpd x, CLDBCommon.IDBAccessor dba = null)
        {
            bool bTrans = false;
            try
            {
                if (dba != null)
                {
                    // When a caller passes its own accessor, the repository joins that transaction
                    // instead of working on its own.
                    JoinTrans(dba);
                }

                
                x.ErrInfo.Reset();

                cRuleBase bus = x;
                this.PrepareSave_(ref bus);
                // Every check reports into x.ErrInfo, which was reset above so that errors from an
                // earlier save do not block this one; the single HasError test below catches any
                // of them.
                this.CheckFillEncState(x, x.SetManner);

                // The spec is built before _SetBO so that the new RuleSpec is copied into the
                // tables along with the other fields.
                x.RuleSpec = x.GetSpec_(this.m_oConnState);
                if (x.ErrInfo.HasError())
                {
                    this.SetErr(x.ErrInfo);
                    return false;
                }
                
                this._SetBO(x);

                // bTrans is passed by reference and handed to EndTrans in the finally block, so
                // EndTrans runs on every exit after this point, including the early return and
                // exceptions.
                this.BeginTrans(ref bTrans);

                if (!this.Add(false, "", true))
                {
                    return false; 
                }

                LogAction(35854, GetErrMsg(35855, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "");

                bool bRet = this.CommitTrans(ref bTrans);
                if (bRet)
                {
                    // AfterSave_ runs only once the commit has succeeded.
                    x.AfterSave_();
                }

                return bRet;
            }
            catch (Exception ee)
            {
                this.SetErr("Error in RuleUpd.Add: " + ee.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Returns null when no rule has this id; otherwise it builds the object from main row 0.
        /// </summary>
        public cRuleUpd GetOne(string id)
        {
            this.ClearValuesAndFilter();

            this.MainTable.SetFilter("RuleId", id);
            if (!base.GetOne())
            {
                return null;
            }

            return this._GetBO();
        }

        /// <summary>
        /// Both filters are applied together, so a rule name is looked up within one RtId.
        /// </summary>
        public cRuleUpd GetOne(string name,string rtId)
        {
            this.ClearValuesAndFilter();

            this.MainTable.SetFilter("RuleName", name);
            this.MainTable.SetFilter("RtId", rtId);
            if (!base.GetOne())
            {
                return null;
            }

            return this._GetBO();
        }

        public bool Delete(string ruleId)
        {
            bool bTrans = false;
            try
            {
                this.ClearValuesAndFilter();

                this.MainTable.SetFilter("RuleId", ruleId);

                this.BeginTrans(ref bTrans);
                // Child rows are not cleared here; they are left to the cascade foreign keys
                // declared in Init_.
                if (!this.Delete(true))
                {
                    return false;
                }

                LogAction(35852, GetErrMsg(35853, ruleId ), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "");

                return this.CommitTrans(ref bTrans);
            }
            catch (Exception ee)
            {
                this.SetErr("Error in cRuleQry.Delete: " + ee.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// replaceDtName and replaceFldNames go only to GetSpec_; when both are empty this behaves
        /// the same as Add, except that it ends in the base Update.
        /// </summary>
        public bool Update(ref cRuleUpd x, CLDBCommon.IDBAccessor dba = null, string replaceDtName = "",string replaceFldNames = "")
        {
            bool bTrans = false;
            try
            {
                if (dba != null)
                {
                    JoinTrans(dba);
                }

                
                x.ErrInfo.Reset();

                cRuleBase bus = x;
                this.PrepareSave_(ref bus);
                this.CheckFillEncState(x, x.SetManner);

                x.RuleSpec = x.GetSpec_(this.m_oConnState,replaceDtName,replaceFldNames);
                if (x.ErrInfo.HasError())
                {
                    // During a rename-driven refresh many rules are saved in a row, so the rule's
                    // RtId and name are added to the error message, for example "(12,Sync)", to
                    // show which rule failed.
                    if (replaceDtName != ""|| replaceFldNames != "")
                    { 
                        x.ErrInfo.AppendErrMsg( "("+x.RtId+","+x.RuleName+")");
                    }

                    this.SetErr(x.ErrInfo);
                    return false;
                }
                
                this._SetBO(x);

                this.BeginTrans(ref bTrans);

                if (!this.Update(false, "", false, ""))
                {
                    return false;
                }

                LogAction(35854, GetErrMsg(35855, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "");

                bool bRet = this.CommitTrans(ref bTrans);
                if (bRet)
                {
                    x.AfterSave_();
                }

                return bRet;
            }
            catch (Exception ee)
            {
                this.SetErr("Error in cRuleUpd.Update: " + ee.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Rebuilds and saves the spec of each rule whose id is in a comma-separated list; null or
        /// empty input counts as success and does nothing.
        /// </summary>
        internal bool RefreshSpec_(string ruleIds , string replaceDtName = "",string replaceFldNames = "")
        {
            if (string.IsNullOrEmpty(ruleIds))
            {
                return true;
            }

            try
            {
                this.ClearValuesAndFilter();
                string[] sAry = ruleIds.Split(',');
                // The first id opens an "in" filter and the rest are added to it; for "R1,R2,R3"
                // the filter becomes RuleId in R1, R2, R3.
                this.MainTable.SetFilter("RuleId", sAry[0],"in");
                for (int i = 1; i < sAry.Length; i++)
                {
                    this.MainTable.AddValue2Filter("RuleId", sAry[i]);
                }
                this.MainTable.SetFilter("RuleType",(int)Enum_RuleType.ChangeOne2One); //其它类别的规则，都有状态保存的，不用保存.Spec;
                if (!this.GetList())
                {
                    return false;
                }
                cRuleUpd x = null;
                List<cRuleUpd> all = new List<cRuleUpd>();
                // Every row is turned into an object before any Update runs, because Update
                // refills this repository's buffers through _SetBO and would overwrite the rows
                // still to be read.
                for (int i2 = 0; i2 < this.MainTable.RecordNum; i2++)
                {
                    x = this._GetBO(i2);
                    all.Add(x);
                }

                for (int i3 = 0; i3 < all.Count; i3++)
                {
                    x = all[i3];
                    // The loop stops at the first failing rule and returns false; rules before it
                    // have already been through their own Update.
                    if (!Update(ref x, null, replaceDtName, replaceFldNames))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ee)
            {
                this.SetErr("Error in cRuleUpd.RefreshSpec_: " + ee.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// Loads only the fill rows of one rule, without the main table, and returns them as a
        /// SetManner.
        /// </summary>
        internal cURule_SetManner GetSetManner_(string ruleId)
        {//为详情的时候，快速响应;
            BOTable subTable = this.SubTable("ES_URuleFill");
            subTable.ClearValuesAndFilter();
            subTable.SetFilter("RuleId", ruleId);
            if (!subTable.GetList())
            {
                // ThrowError raises the child table's error, so the caller gets an exception
                // instead of a false return.
                this.ThrowError(subTable.ErrInfo);
            }

            // A temporary object with only RuleId set is enough, because _GetBO_SetManner matches
            // child rows by x.RuleId alone.
            cRuleUpd x = new cRuleUpd();
            x.RuleId = ruleId;
            this._GetBO_SetManner(ref x);
            return x.SetManner;
        }

        /// <summary>
        /// 获取所有的规则信息.(主要用于ES_Rule_vRule勾选项的显示!!)
        /// </summary>
        /// <returns></returns>
        public cRuleUpds GetList(string ruleIds, bool containDisabled = false)
        {
            try
            {
                this.ClearValuesAndFilter();
                this.MainTable.SetFilterIn("RuleId", ruleIds);
                if (!containDisabled)
                {
                    // Unless containDisabled is true, rules whose Op matches the Disabled value
                    // under "not like" are left out.
                    this.MainTable.SetFilter("Op",((int)Enum_RuleOp.Disabled).ToString(), "not like");
                }

                if (!this.GetList())
                {
                    return null;
                }

                cRuleUpds all = new cRuleUpds();
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    all.Add(this._GetBO(i));
                }
                
                return all;
            }
            catch (Exception ee)
            {
                this.SetErr(ee);
                return null;
            }
        }

         
        /// <summary>
        /// ChangeOne2One从Xml中获取 cRuleUpd.
        /// </summary>
        /// <param name="ruleNode"></param>
        /// <param name="rtId"></param>
        /// <param name="ruleId">若为空则为新增，不是空则刷新</param>
        /// <returns></returns>
         internal cRuleBase FromXml_(XmlElement ruleNode,string rtId, string ruleId = "")
        {
            // RtId is set only on the new object; when ruleId is given, this object is replaced by
            // the one loaded from the database.
            cRuleUpd x = new cRuleUpd();

            x.RtId = rtId;
            if (!string.IsNullOrEmpty(ruleId))
            {//是刷新
                x = this.GetOne(ruleId);
                // A ruleId that no longer exists makes the import return null, with the error left
                // by GetOne.
                if (x == null)
                {
                    return null;
                }
            }

            x.RuleName = Pubfunc.getNodeAttr(ruleNode, "RuleName", "");
            x.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(ruleNode, "RuleType", 0);
            x.FilterCond = Pubfunc.getNodeAttr(ruleNode, "FilterCond", "");
            x.ExecCond = Pubfunc.getNodeAttr(ruleNode, "ExecCond", "");
            x.Op = Pubfunc.getNodeAttr(ruleNode, "Op", "");
            x.AppOrder = Pubfunc.getNodeAttr(ruleNode, "AppOrder", 0);
            x.DbType = (DBMSTypes)Pubfunc.getNodeAttr(ruleNode, "DBType", 0);
            // A flag attribute is true for any nonzero number, so AppHide="2" counts as true and a
            // missing attribute counts as false.
            x.AppHide = (Pubfunc.getNodeAttr(ruleNode, "AppHide", 0) != 0);
            x.AppMenu = (Pubfunc.getNodeAttr(ruleNode, "AppMenu", 0) != 0);
            x.AppVBA = (Pubfunc.getNodeAttr(ruleNode, "AppVBA", 0) != 0);
            x.UseIsNull = (Pubfunc.getNodeAttr(ruleNode, "UseIsNull", 0) != 0);

            x.UpdTmpCase = (Pubfunc.getNodeAttr(ruleNode, "UpdTmpCase", 0) != 0);
            x.UpdWfHisData = (Pubfunc.getNodeAttr(ruleNode, "UpdWfHisData", 0) != 0);
            x.NotTriggerWi = (Pubfunc.getNodeAttr(ruleNode, "NotTriggerWi", 0) != 0);

            x.RuleRemark = Pubfunc.getNodeAttr(ruleNode, "RuleRemark", "");
            x.ReSave = (Pubfunc.getNodeAttr(ruleNode, "ReSave", 0) != 0);
            x.DtNameDest = Pubfunc.getNodeAttr(ruleNode,"DtNameDest","");

            // The destination table is looked up by name on this repository's accessor, and its id
            // replaces whatever DtIdDest was loaded; an unknown name stops the import with the
            // table repository's error.
            ESDBTableRepo dtRepo = new ESDBTableRepo();
            dtRepo.Connect(this.m_oDba);
            ESDBTable dt = dtRepo.GetOne(x.DtNameDest, true, false, false);
            if (dt == null)
            {
                this.SetErr(dtRepo.ErrInfo);
                return null;
            }
            x.DtIdDest = dt.Id;

            XmlElement manners = (XmlElement)ruleNode.SelectSingleNode("Manners");
            // The fill settings are read from the Manners child element and checked against the
            // destination table's fields.
            x.SetManner.FromXml_(manners,dt.Fields);



            x.MakeDesc();
            bool bRet = false;
            // A rule loaded through GetOne has ExistsInDB set and is updated; a new object is
            // added.
            if (x.ExistsInDB)
            {
                bRet = this.Update(ref x);
            }
            else
            {
                bRet = this.Add(ref x);
            }
            if (!bRet)
            {
                return null;
            }

            return x;
        }

         
    }
}
