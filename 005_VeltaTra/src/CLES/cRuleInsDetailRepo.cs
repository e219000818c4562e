/*
 * Stores and loads insert-detail rules: a base rule record plus a one-to-one ES_RuleInsDetail row
 * (destination template, destination table, matcher) and a one-to-many set of ES_URuleFill rows,
 * one per destination field to fill. Init_ registers both sub-tables, their fields and their
 * foreign keys to the rule's RuleId. Reads set a filter on the main table, fetch, and then _GetBO
 * builds each business object by scanning the sub-table rows for the matching RuleId. Writes
 * validate the rule, compute its RuleSpec, copy it into the tables with _SetBO, and run the Add or
 * Update inside a transaction. RefreshSpec_ rebuilds the specs of several stored rules, and
 * FromXml_ builds a rule from an XML element and saves it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Xml;
using CLDBCommon;

namespace CLES
{
    public class cRuleInsDetailRepo:cRuleBaseRepo
    {
        public cRuleInsDetailRepo():base()
        {
        }
        /// <summary>
        /// Calls the base first so the base rule tables are registered before the two sub-tables
        /// are added to them.
        /// </summary>
        protected override void Init_()
        {
            base.Init_();

            // One detail row per rule, saved with add_upd and read through the view named as the
            // second argument.
            this.AddSubTable("ES_RuleInsDetail","ES_v_RuleInsDeta","","",true, Enum_SaveAction.add_upd, Enum_RelaType.One2One,"","");
            //Table ES_RuleInsDetail ==> Done:1
            this.AddFldInSub("ES_RuleInsDetail","RuleId",CLDBCommon.ESDataTypes.ES_STRING,"", "",20,true,CESEnum_SysId.none,false,"",true,"",false,false,false,false);		//规则ID
            this.AddFldInSub("ES_RuleInsDetail","RtIdDest",CLDBCommon.ESDataTypes.ES_STRING,"", "",20,false,CESEnum_SysId.none,false,"",true,"",false,false,false,false);		//目标模板ID
            this.AddFldInSub("ES_RuleInsDetail","DtIdDest",CLDBCommon.ESDataTypes.ES_INT,"", "",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false,false);		//目标表ID
            this.AddFldInSub("ES_RuleInsDetail","Matcher",CLDBCommon.ESDataTypes.ES_STRING,"", "",3000,false,CESEnum_SysId.none,false,"",true,"",false,false,false,false);		//匹配公式
            this.AddFldInSub("ES_RuleInsDetail","UpdTime",CLDBCommon.ESDataTypes.ES_DATETIME,"", "",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false,false);		//最近更新时间
            // DtName and RtNameDest have the ninth argument set to true, like FldName and BaseType
            // below; _GetBO reads these four columns but _SetBO never writes them.
            this.AddFldInSub("ES_RuleInsDetail","DtName",CLDBCommon.ESDataTypes.ES_STRING,"", "",0,false,CESEnum_SysId.none,true,"",true,"",false,false,false,false);		//表名
            this.AddFldInSub("ES_RuleInsDetail","RtNameDest",CLDBCommon.ESDataTypes.ES_STRING,"", "",0,false,CESEnum_SysId.none,true,"",true,"",false,false,false,false);		//模板名
            this.AddFldInSub("ES_RuleInsDetail","DistinctFromSelf",CLDBCommon.ESDataTypes.ES_INT,"", "",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false,false);		//插入的记录不重复
            // Ties the detail row to the rule's RuleId; the first delete action is cascade and the
            // second is none.
            this.AddFk("ES_RuleInsDetail", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
            // One-to-many: a rule can have any number of fill rows, one for each destination
            // field.
            this.AddSubTable("ES_URuleFill","ES_v_URuleFill","","",true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many,"","");
            //Table ES_URuleFill ==> Done:2
            this.AddFldInSub("ES_URuleFill","RuleId",CLDBCommon.ESDataTypes.ES_STRING,"", "",20,true,CESEnum_SysId.none,false,"",true,"",false,false,false,false);		//规则ID
            this.AddFldInSub("ES_URuleFill","FldIdDest",CLDBCommon.ESDataTypes.ES_INT,"", "",0,true,CESEnum_SysId.none,false,"",true,"",false,false,false,false);		//填充到的字段ID
            this.AddFldInSub("ES_URuleFill","Expr",CLDBCommon.ESDataTypes.ES_STRING,"", "",3000,false,CESEnum_SysId.none,false,"",true,"",false,false,false,false);		//填充值表达式
            this.AddFldInSub("ES_URuleFill","IsUnique",CLDBCommon.ESDataTypes.ES_INT,"", "",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false,false);		//唯一性
            this.AddFldInSub("ES_URuleFill","Ord",CLDBCommon.ESDataTypes.ES_INT,"", "",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false,false);		//排序
            this.AddFldInSub("ES_URuleFill","FldName",CLDBCommon.ESDataTypes.ES_STRING,"", "",0,false,CESEnum_SysId.none,true,"",true,"",false,false,false,false);		//字段名字
            this.AddFldInSub("ES_URuleFill","BaseType",CLDBCommon.ESDataTypes.ES_INT,"", "",0,false,CESEnum_SysId.none,true,"",true,"",false,false,false,false);		//基础类型
            this.AddFldInSub("ES_URuleFill","UpdTime",CLDBCommon.ESDataTypes.ES_DATETIME,"", "",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false,false);		//更新时间
            this.AddFk("ES_URuleFill", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
        }
        protected override void GetBO_()
        {
            base.GetBO_();
        }

        /// <summary>
        /// index selects the main-table record. _GetBO0 fills the base rule fields, and then the
        /// detail and fill rows are matched to that record by RuleId. ExistsInDB is set to true,
        /// which makes FromXml_ choose Update for a rule that GetOne loaded.
        /// </summary>
        private cRuleInsDetail _GetBO(int index=0)
        {
            cRuleInsDetail bo = new cRuleInsDetail();
            bo.ExistsInDB = true;
            cRuleBase bo1 = bo;
            _GetBO0(ref bo1, index);
            BOTable t = null;
        t=this.SubTable("ES_RuleInsDetail");
            // The sub-table can hold rows for several rules after a list fetch, so rows are
            // matched by RuleId rather than by index. Only the first match is used; if there is no
            // match, the destination fields keep their defaults.
            for (int i=0;i<t.RecordNum;i++)
            {
                if(t.GetFldValue<string>("RuleId",i) != bo.RuleId) continue;
                bo.RtIdDest =(string)t.GetFldValue<string>("RtIdDest",i);
                bo.DtIdDest =(int)t.GetFldValue<int>("DtIdDest",i);
                bo.Matcher =(string)t.GetFldValue<string>("Matcher",i);
                // The DtName column fills the DtNameDest property.
                bo.DtNameDest =(string)t.GetFldValue<string>("DtName",i);
                bo.RtNameDest =(string)t.GetFldValue<string>("RtNameDest",i);
                // Any nonzero stored value counts as true, while IsUnique below is true only for
                // exactly 1.
                bo.DistinctFromSelf =((int)t.GetFldValue<int>("DistinctFromSelf",i)!=0);
                break;
            }
            _GetBO_SetManner(ref bo);
            return bo;
        }
        /// <summary>
        /// Rebuilds x.SetManner from every ES_URuleFill row whose RuleId equals x.RuleId. Each
        /// entry is keyed by FldName and also carries FldIdDest. The collection is cleared first,
        /// so calling this twice does not duplicate entries.
        /// </summary>
        private void _GetBO_SetManner(ref cRuleInsDetail x)
        {
            BOTable t = null;
        t=this.SubTable("ES_URuleFill");
            CESType_URuleFill mannerRow = null;
            x.SetManner.Clear();

            for (int i=0;i<t.RecordNum;i++)
            {
                if(t.GetFldValue<string>("RuleId",i) != x.RuleId) continue;
                mannerRow = new CESType_URuleFill();
                mannerRow.FldIdDest =(int)t.GetFldValue<int>("FldIdDest",i);
                mannerRow.Expr =(string)t.GetFldValue<string>("Expr",i);
                mannerRow.IsUnique =((int)t.GetFldValue<int>("IsUnique",i)==1);
                // Ord and BaseType are stored as ints and cast straight to their enums, without a
                // range check.
                mannerRow.Ord =(CESEnum_OrdType)t.GetFldValue<int>("Ord",i);
                mannerRow.BaseType =(CESEnum_BaseType)t.GetFldValue<int>("BaseType",i);
                mannerRow.FldName =(string)t.GetFldValue<string>("FldName",i);
                x.SetManner.Add(mannerRow.FldName,mannerRow,mannerRow.FldIdDest);
            }
        }
        protected override void SetBO_()
        {
            base.SetBO_();
        }
        /// <summary>
        /// Clears all table values first, so rows left from an earlier read or save are not written
        /// with this rule. _SetBO0 then writes the base fields. The detail row always goes to index
        /// 0, and fill row i mirrors SetManner item i.
        /// </summary>
        private void _SetBO(cRuleInsDetail x)
        {
            this.ClearValues();
            _SetBO0(x);
            int index=0;
            var t = SubTable("ES_RuleInsDetail");
            t.SetFldValue("RuleId", x.RuleId, x.RuleId_0, index); //规则ID
            t.SetFldValue("RtIdDest", x.RtIdDest, index);//目标模板ID
            t.SetFldValue("DtIdDest", x.DtIdDest, index);//目标表ID
            t.SetFldValue("Matcher", x.Matcher, index);//匹配公式
            t.SetFldValue("DistinctFromSelf", x.DistinctFromSelf?1:0, index);//插入的记录不重复
            CESType_URuleFill mannerRow = null;
            // With an empty SetManner no ES_URuleFill rows are written for the rule.
            for (int i=0;i<x.SetManner.Count;i++)
            {
                mannerRow = x.SetManner.Item(i);
                var t1 = SubTable("ES_URuleFill");
                t1.SetFldValue("RuleId", x.RuleId, x.RuleId_0, i); //规则ID
                t1.SetFldValue("FldIdDest", mannerRow.FldIdDest, i);//填充到的字段ID
                t1.SetFldValue("Expr", mannerRow.Expr, i);//填充值表达式
                t1.SetFldValue("IsUnique", mannerRow.IsUnique?1:0, i);//唯一性
                t1.SetFldValue("Ord", (int)mannerRow.Ord, i);//排序
            }
        }


        /// <summary>
        /// When dba is given, the repository joins that caller's transaction. The order is: reset
        /// errors, prepare the base rule, check the fill rows, and compute RuleSpec. Any error
        /// found so far returns false before any table values are set or any transaction is begun.
        /// </summary>
        public bool Add(ref cRuleInsDetail x, CLDBCommon.IDBAccessor dba=null)
        {
            bool inDba = false;
            try
            {
                if(dba!=null)
                {
                    this.JoinTrans(dba);
                }
                x.ErrInfo.Reset();
                cRuleBase rule = x;
                base.PrepareSave_(ref rule);
                CheckFillEncState(x, x.SetManner);
                // The spec is computed before _SetBO so the stored RuleSpec matches the fields
                // being saved.
                x.RuleSpec = x.GetSpec_(this.m_oConnState);
                if(x.ErrInfo.HasError())
                {
                    this.SetErr(x.ErrInfo);
                    return false;
                }
                this._SetBO(x);
                this.BeginTrans(ref inDba);
    
                if(!this.Add())
                {
                    // Returning here skips the commit; the finally block still calls EndTrans with
                    // inDba.
                    return false;
                }
                this.LogAction(35831, this.GetErrMsg(35832,x.RuleName));
                bool bResult = CommitTrans(ref inDba);
                if (bResult)
                    x.AfterSave_();
                return bResult;
            }
            catch(Exception ex)
            {
                SetErr("Error in RuleInsDetail.Add: "+ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(inDba);
            }
        }
        /// <summary>
        /// Returns null when no rule with this id is found; otherwise builds the object from the
        /// first fetched record.
        /// </summary>
        public cRuleInsDetail GetOne(string id)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RuleId",id);
            if(!this.GetOne()) return null;
            return _GetBO();
        }
        /// <summary>
        /// Looks the rule up by its name within template rtId instead of by id.
        /// </summary>
        public cRuleInsDetail GetOne(string name,string rtId)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RuleName",name);
            this.MainTable.SetFilter("RtId",rtId);
            if(!this.GetOne()) return null;
            return _GetBO();
        }
        public bool Delete(string ruleId)
        {
            bool inDba = false;
            try
            {
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("RuleId",ruleId);
                this.BeginTrans(ref inDba);
                // Only the main record is filtered here; the sub-table rows are tied to it by the
                // cascade foreign keys declared in Init_.
                if(!base.Delete(true)) return false;
                this.LogAction(35833, this.GetErrMsg(35834,ruleId));
                return this.CommitTrans(ref inDba);
            }
            catch(Exception ex)
            {
                SetErr("Error in cRuleInsDetail.Delete: "+ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(inDba);
            }
        }


        /// <summary>
        /// Follows the same steps as Add, except that replaceDtName and replaceFldNames are passed
        /// to GetSpec_. RefreshSpec_ uses this to regenerate the spec after a table or field has
        /// been renamed.
        /// </summary>
        public bool Update(ref cRuleInsDetail x, CLDBCommon.IDBAccessor dba=null, string replaceDtName="",string replaceFldNames="")
        {
            bool inDba = false;
            try
            {
                if(dba!=null)
                {
                    this.JoinTrans(dba);
                }
                x.ErrInfo.Reset();
                cRuleBase rule = x;
                PrepareSave_(ref rule);
                CheckFillEncState(x, x.SetManner);
                x.RuleSpec = x.GetSpec_(this.m_oConnState,replaceDtName,replaceFldNames);
                if(x.ErrInfo.HasError())
                {
                    this.SetErr(x.ErrInfo);
                    return false;
                }
                this._SetBO(x);
                this.BeginTrans(ref inDba);
    
                if(!this.Update())
                {
                    return false;
                }
                this.LogAction(35835, this.GetErrMsg(35836,x.RuleName));
                bool bResult = CommitTrans(ref inDba);
                if (bResult)
                    x.AfterSave_();
                return bResult;
            }
            catch(Exception ex)
            {
                SetErr("Error in cRuleInsDetail.Update: "+ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(inDba);
            }
        }

        /// <summary>
        /// 当 规则 里关联的表的字段发生修改后， 需要重新统一生成规格。
        /// </summary>
        internal bool RefreshSpec_(string ruleIds,string replaceDtName="",string replaceFldNames="")
        {
            // An empty id list has nothing to refresh and counts as success.
            if (string.IsNullOrEmpty(ruleIds))
                return true;
            
            try
            {
                this.ClearValuesAndFilter();
                // The ids are comma-separated. For "R1,R2,R3" the first call sets RuleId in (R1)
                // and the loop adds R2 and R3 to that filter.
                string[] ruleArr = ruleIds.Split(',');
                this.MainTable.SetFilter("RuleId", ruleArr[0], "in");
                for(int i = 1; i < ruleArr.Length; i ++)
                {
                    this.MainTable.AddValue2Filter("RuleId", ruleArr[i]);
                }//for 1

                // Only ids whose stored RuleType is 3 are loaded; other ids in the list are
                // skipped without an error.
                this.MainTable.SetFilter("RuleType", 3);
                if (!this.GetList())
                    return false;
                cRuleInsDetail ruleBo = null;
                // Every object is built before any update runs, because Update calls _SetBO, which
                // clears the fetched records that _GetBO reads.
                List<cRuleInsDetail> listBo = new List<cRuleInsDetail>();
                for (int i = 0; i < this.MainTable.RecordNum; i ++)
                {
                    ruleBo = this._GetBO(i);
                    listBo.Add(ruleBo);
                }//for 2
                for(int j=0;j<listBo.Count;j++)
                {
                    ruleBo=listBo[j];
                    // The loop stops at the first failed update; the rules before it have already
                    // gone through their own Update calls, each passing a null dba.
                    if(!this.Update(ref ruleBo, null, replaceDtName, replaceFldNames))
                    {
                        return false;
                    }
                }
                
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in cRuleInsDetail.RefreshSpec_: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            
        }

        /// <summary>
        /// Unless containDisabled is true, rules whose Op matches "9" are excluded in the query.
        /// GetAll treats that same marker as disabled and drops those rules in memory instead.
        /// Exceptions are recorded with SetErr and give null.
        /// </summary>
        public cRuleInsDetails GetList(string ruleIds,bool containDisabled=false)
        {
        try{
        this.ClearValuesAndFilter();
        this.MainTable.SetFilterIn("RuleId",ruleIds);
        if(!containDisabled)
            {
                this.MainTable.SetFilter("Op", 9.ToString(), "not like");
            }
        if(!this.GetList(true)) return null;
        var bos = new cRuleInsDetails();
        for(int i=0;i<this.MainTable.RecordNum;i++)
        {
            bos.Add(_GetBO(i));
        }
        return bos;}catch(Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }


        /// <summary>
        /// AssignFilter_ turns the filter into table filters and can change bAll, which is passed
        /// to GetList. Disabled rules are removed after loading, and the result is keyed by RuleId.
        /// </summary>
        public cRuleInsDetails GetAll(CESType_FilterRule filter)
        {
            this.ClearValuesAndFilter();
            bool bAll = true;
            AssignFilter_(filter, ref bAll);
            if (!this.GetList(bAll))
                return null;
            cRuleInsDetails bos = new cRuleInsDetails();
            cRuleInsDetail bo = null;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                bo = _GetBO(i);
                // f_itemExists looks for "9" as an item of Op, the same marker that
                // GetList(ruleIds) filters on.
                if (!filter.ContainDisabled && Pubfunc.f_itemExists(9.ToString(), bo.Op))
                    continue;
                bos.Add(bo.RuleId, bo);
            }
            return bos;
        }

        /// <summary>
        /// Builds or overwrites a rule from the attributes of ruleNode, falling back to the default
        /// shown for each missing attribute. It then resolves the destination template and table by
        /// name, loads the fill rows from the Manners child, and saves. Returns the saved rule, or
        /// null with the error set.
        /// </summary>
        internal cRuleBase FromXml_(XmlElement ruleNode, string rtId, string ruleId = "")
        {
            var bo = new cRuleInsDetail();
            bo.RtId = rtId;
            // When an id is given, the stored rule is loaded and then overwritten by the XML.
            // Its RtId then comes from the database, not from the rtId argument.
            if (!string.IsNullOrEmpty(ruleId))
            {
                bo = this.GetOne(ruleId);
                if (bo == null)
                {
                    return null;
                }
            }//ruleId is not empty
            bo.RuleName = Pubfunc.getNodeAttr(ruleNode, "RuleName", "");
            bo.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(ruleNode, "RuleType", 0);
            bo.FilterCond = Pubfunc.getNodeAttr(ruleNode, "FilterCond", "");

            bo.Op = Pubfunc.getNodeAttr(ruleNode, "Op", "");
            bo.AppOrder = Pubfunc.getNodeAttr(ruleNode, "AppOrder", 0);
            bo.DbType = (CLDBCommon.DBMSTypes)Pubfunc.getNodeAttr(ruleNode, "DBType", 0);
            bo.AppHide = Pubfunc.getNodeAttr(ruleNode, "AppHide", 0) != 0;
            bo.AppMenu = Pubfunc.getNodeAttr(ruleNode, "AppMenu", 0) != 0;
            bo.AppVBA = Pubfunc.getNodeAttr(ruleNode, "AppVBA", 0) != 0;
            bo.UseIsNull = Pubfunc.getNodeAttr(ruleNode, "UseIsNull", 0) != 0;
            bo.UpdTmpCase = Pubfunc.getNodeAttr(ruleNode, "UpdTmpCase", 0) != 0;
            bo.UpdWfHisData = Pubfunc.getNodeAttr(ruleNode, "UpdWfHisData", 0) != 0;
            bo.RuleRemark = Pubfunc.getNodeAttr(ruleNode, "RuleRemark", "");
            bo.DistinctFromSelf = Pubfunc.getNodeAttr(ruleNode, "DistinctFromSelf", 0) != 0;
            bo.NotTriggerWi = Pubfunc.getNodeAttr(ruleNode, "NotTriggerWi", 0) != 0;
            bo.ReSave = Pubfunc.getNodeAttr(ruleNode, "ReSave", 0) != 0;
            bo.ExecCond = Pubfunc.getNodeAttr(ruleNode, "ExecCond", "");

            bo.RtNameDest = Pubfunc.getNodeAttr(ruleNode, "RtNameDest", "");
            // The template and table repositories share this repository's connection, m_oDba.
            var tempRepo = new cTmpRepo();
            tempRepo.Connect(this.m_oDba);
            bo.RtIdDest = tempRepo.GetRtId_(bo.RtNameDest);
            bo.DtNameDest = Pubfunc.getNodeAttr(ruleNode, "DtNameDest", "");
            ESDBTableRepo tabRepo = new ESDBTableRepo();
            tabRepo.Connect(m_oDba);
            var tabBo = tabRepo.GetOne(bo.DtNameDest, true, true, false);
            // A destination table that cannot be found stops the import and copies that
            // repository's error.
            if (tabBo == null)
            {
                this.SetErr(tabRepo.ErrInfo);
                return null;
            }
            else if (!Pubfunc.f_itemExists(bo.RtIdDest, tabBo.MapByRtIds))
            {
                this.SetErr(string.Format("Table '{0}' is not defined on template '{1}'", bo.DtNameDest, bo.RtNameDest), CESEnum_ErrType.Customed);
                return null;
            }
            bo.DtIdDest = tabBo.Id;
            bo.Matcher = Pubfunc.getNodeAttr(ruleNode, "Matcher", "");
            // SelectSingleNode returns null when there is no Manners child, and that null is
            // passed on to SetManner.FromXml_.
            var mannersNode = (XmlElement)ruleNode.SelectSingleNode("Manners");
            var tabFlds = tabBo.Fields;
            // The table's fields are passed so the fill rows from the XML can be matched to
            // destination fields of this table.
            bo.SetManner.FromXml_(mannersNode, tabFlds);
            bo.MakeDesc();

            bool isOk = false;
            // A rule loaded through GetOne has ExistsInDB set by _GetBO, so it is updated rather
            // than added again.
            if (bo.ExistsInDB)
            {
                isOk = this.Update(ref bo);
            }
            else
            {
                isOk = this.Add(ref bo);
            }
            if (!isOk)
                return null;
            return bo;
        }//FromXml_

        /// <summary>
        /// Fetches only the ES_URuleFill rows for ruleId, without loading the main rule record. On
        /// a failed fetch it throws through ThrowError rather than returning null. A temporary rule
        /// object that carries only the id lets _GetBO_SetManner do the row mapping.
        /// </summary>
        internal cURule_SetManner GetSetManner_(string ruleId)
        {
            var t = this.SubTable("ES_URuleFill");
            t.ClearValuesAndFilter();
            t.SetFilter("RuleId",ruleId);
            if (!t.GetList())
                ThrowError(t.ErrInfo);
            var rule = new cRuleInsDetail();
            rule.RuleId = ruleId;
            _GetBO_SetManner(ref rule);
            return rule.SetManner;
        }//GetSetManner_
    }//class
}//namespace CLES
