/*
 * Stores rules of the web-API-writer kind. It maps a cRuleWebApiWriter object onto the main rule
 * table and two subtables joined by RuleId: one row of writer settings, and any number of fill
 * rows that pair a destination web API field with an expression. Init_ declares this layout,
 * _SetBO copies an object into the table buffers, and _GetBO rebuilds objects from loaded rows.
 * Each public call clears values and filters, sets its own filters, then loads or writes and
 * converts. Add and Update validate and compute the rule spec before they open a transaction, and
 * FromXml_ resolves names against the web API list before it hands off to Add or Update.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Data;
using System.Data.Common;
using CLDBCommon;


namespace VeltaTra
{
    /// <summary>
    /// 高度整合工作表单与业务系统的规则之WebApiWriter，数据库仓储
    /// </summary>
    public class cRuleWebApiWriterRepo:cRuleBaseRepo
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public cRuleWebApiWriterRepo()
            : base()
        {
        }

        #region Setup on BOSet

        /// <summary>
        /// Runs base.Init_ first, then attaches two subtables: the writer subtable as one-to-one
        /// and the fill subtable as one-to-many. AddFk links each to the main record through
        /// RuleId, with cascade passed as the first delete action. The lengths declared here limit
        /// the stored text: RuleId 20, SDts 1000, JoinCond 4000, Expr 3000.
        /// </summary>
        protected override void Init_()
        {
            base.Init_();

            //ES_RuleWebApiWriter表
            this.AddSubTable("ES_RuleWebApiWriter", "ES_v_RuleWebApiWriter", "", "",
               true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
            this.AddFldInSub("ES_RuleWebApiWriter", "RuleId", 
                ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", 
                true, "", false, false, false, false);
            this.AddFldInSub("ES_RuleWebApiWriter", "WebApiIdDest", 
                ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), 
                "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // DistinctFromSelf is stored as an integer. _SetBO writes 1 or 0, and _GetBO treats
            // only 1 as true, so a stored 2 reads back as false.
            this.AddFldInSub("ES_RuleWebApiWriter", "DistinctFromSelf",
                ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), 
               "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // This column holds the object's Dts property, so the column name and the property
            // name differ.
            this.AddFldInSub("ES_RuleWebApiWriter", "SDts",
                ESDataTypes.String, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_RuleWebApiWriter", "JoinCond",
                ESDataTypes.String, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "", 4000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_RuleWebApiWriter", "UpdTime",
                ESDataTypes.DateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // Unlike the written columns, this one passes true in the ninth argument, and _SetBO
            // never writes it; _GetBO only reads it back.
            this.AddFldInSub("ES_RuleWebApiWriter", "WebApiNameDest",
                ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "",//20150612
                true, "", false, false, false, false);

            //定义主子表(对应主子表关系)
            this.AddFk("ES_RuleWebApiWriter", "RuleId", "RuleId",
                BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            //ES_URuleFillRt
            this.AddSubTable("ES_URuleFillRt", "ES_v_URuleFillApi", "", "",
                true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
            this.AddFldInSub("ES_URuleFillRt", "RuleId",
                ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "",
                 true, "", false, false, false, false);
            this.AddFldInSub("ES_URuleFillRt", "RtfIdDest",
                ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "",//20150612
               true, "", false, false, false, false);
            this.AddFldInSub("ES_URuleFillRt", "Expr",
                ESDataTypes.String, "", "", 3000, false, CESEnum_SysId.none, false, "",
                 true, "", false, false, false, false);
            // TabType, ApiTid, FldName, TabName and BaseType carry the same true flag. _GetBO
            // reads them into each fill entry, but _SetBO writes only RuleId, RtfIdDest and Expr
            // for fill rows.
            this.AddFldInSub("ES_URuleFillRt", "TabType",
                ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "",
                 true, "", false, false, false, false);
            this.AddFldInSub("ES_URuleFillRt", "ApiTid",
                ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "",
                 true, "", false, false, false, false);
            this.AddFldInSub("ES_URuleFillRt", "FldName",
                ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none,true, "",
                 true, "", false, false, false, false);
            this.AddFldInSub("ES_URuleFillRt", "TabName",
                ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "",
                 true, "", false, false, false, false);
            this.AddFldInSub("ES_URuleFillRt", "BaseType",
                ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "",
                 true, "", false, false, false, false);
            this.AddFldInSub("ES_URuleFillRt", "UpdTime",
                ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "",
                 true, "", false, false, false, false);

            //定义主子表(对应主子表关系)
            this.AddFk("ES_URuleFillRt", "RuleId", "RuleId",
                BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        }

        protected override void GetBO_()
        {
            base.GetBO_();
        }
        /// <summary>
        /// Builds one rule from the loaded buffers. _GetBO0 fills the base fields from main-table
        /// row index, then the two subtables are searched for rows with the same RuleId. ExistsInDB
        /// is set to true so that FromXml_ later chooses Update over Add for such objects.
        /// </summary>
        private cRuleWebApiWriter _GetBO(int index = 0)
        {
            cRuleWebApiWriter x = new cRuleWebApiWriter();
            x.ExistsInDB = true;
            cRuleBase xx = x;
            // The ref parameter needs a variable of type cRuleBase, so x is passed through the
            // alias xx.
            this._GetBO0(ref xx, index);

            BOTable tab = null;
            tab = this.SubTable("ES_RuleWebApiWriter");
            // After a list load the subtable can hold rows of several rules, so rows are matched
            // on RuleId. The first match wins; if there is none, the writer fields keep their
            // defaults.
            for (int i = 0; i < tab.RecordNum; i++)
            {
                if (tab.GetFldValue<string>("RuleId", i) != x.RuleId)
                {
                    continue;
                }
                x.WebApiIdDest = tab.GetFldValue<int>("WebApiIdDest", i);
                x.DistinctFromSelf = tab.GetFldValue<int>("DistinctFromSelf", i) == 1;
                x.WebApiNameDest = tab.GetFldValue<string>("WebApiNameDest", i);
                x.Dts = tab.GetFldValue<string>("SDts", i);
                x.JoinCond = tab.GetFldValue<string>("JoinCond", i);
                break;
            }


            tab = this.SubTable("ES_URuleFillRt");
            CESType_RuleFillApi_Req oFillWay = null;
            // Every matching fill row becomes one FillManner entry, so a rule with three fill rows
            // gets three entries.
            for (int i = 0; i < tab.RecordNum; i++)
            {
                if (tab.GetFldValue<string>("RuleId", i) != x.RuleId)
                {
                    continue;
                }
                oFillWay = new CESType_RuleFillApi_Req();
                oFillWay.WebApiApiFIdDest = tab.GetFldValue<int>("RtfIdDest", i);
                oFillWay.Expr = tab.GetFldValue<string>("Expr", i);
                oFillWay.WebApiApiTIdDest = tab.GetFldValue<int>("ApiTid", i);
                oFillWay.TabType = (CESEnum_WebApiTabType)tab.GetFldValue<int>("TabType", i);
                oFillWay.WebApiFldName = tab.GetFldValue<string>("FldName", i);
                oFillWay.WebApiTabName = tab.GetFldValue<string>("TabName", i);
                oFillWay.BaseType = (CESEnum_BaseType)tab.GetFldValue<int>("BaseType", i);
                // Entries are keyed by the destination field id as text, with the same id as the
                // numeric id.
                x.FillManner.Add(oFillWay.WebApiApiFIdDest.ToString(), oFillWay, oFillWay.WebApiApiFIdDest);
            }

            return x;
        }

        protected override void SetBO_()
        {
            base.SetBO_();
        }
        /// <summary>
        /// Reverse of _GetBO. ClearValues empties the buffers, so anything read earlier from them
        /// must already be converted to objects before this runs.
        /// </summary>
        private void _SetBO(cRuleWebApiWriter x)
        {
            this.ClearValues();
            this._SetBO0(x);


            int index = 0;
            BOTable tab = this.SubTable("ES_RuleWebApiWriter");
            // The one-to-one writer row always goes to index 0.
            tab.SetFldValue("RuleId", x.RuleId, x.RuleId_0, index);
            tab.SetFldValue("WebApiIdDest", x.WebApiIdDest, index, false);
            tab.SetFldValue("DistinctFromSelf", Convert.ToInt32(x.DistinctFromSelf), index, false);
            tab.SetFldValue("SDts", x.Dts, index, false);
            tab.SetFldValue("JoinCond", x.JoinCond, index, false);

            tab = this.SubTable("ES_URuleFillRt");
            CESType_RuleFillApi_Req o = null;
            // Fill rows are written at indexes 0 to Count-1, one per FillManner entry, in the
            // collection's order.
            for (int i = 0; i < x.FillManner.Count; i++)
            {
                o = x.FillManner.Item(i);
                tab.SetFldValue("RuleId", x.RuleId, x.RuleId_0, i);
                tab.SetFldValue("RtfIdDest", o.WebApiApiFIdDest, i, false);
                tab.SetFldValue("Expr", o.Expr, i, false);
                
            }

        }
        #endregion

        #region public methods on BO

        /// <summary>
        /// 增加
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool Add(ref cRuleWebApiWriter x, CLDBCommon.IDBAccessor dba = null)
        {
            // Saves a new rule. All validation happens before the transaction opens, so a rule
            // with errors never touches storage. When dba is given, the work joins that accessor's
            // transaction.
            bool bTrans = false;
            try
            {
                if (dba != null)
                {
                    this.JoinTrans(dba);
                }

                x.ErrInfo.Reset();
                cRuleBase oXX = x;
                // PrepareSave_ and GetSpec_ may record problems in x.ErrInfo. The check below
                // copies them to the repository error and stops before _SetBO.
                this.PrepareSave_(ref oXX);   //2013-1015
                x.RuleSpec = x.GetSpec_(m_oConnState);
                if (x.ErrInfo.HasError())
                {
                    this.SetErr(x.ErrInfo);
                    return false;
                }
                this._SetBO(x);


                // BeginTrans sets bTrans, and finally passes that flag to EndTrans. This covers
                // every exit, including the early return after a failed base.Add and any
                // exception.
                this.BeginTrans(ref bTrans);
                if (!base.Add(false))
                {
                    return false;
                }
                this.LogAction(85901,
                    this.GetErrMsg(85902, new string[] { x.RuleName }),
                    CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);


                // AfterSave_ runs only when the commit succeeds, so the object is left unchanged
                // after a failed save.
                bool bRet = this.CommitTrans(ref bTrans);
                if (bRet)
                {
                    x.AfterSave_();
                }
                return bRet;
            }
            catch (System.Exception ec)
            {
                this.SetErr("Error in cRuleWebApiWriter.Add: " + ec.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }

        }
        /// <summary>
        /// 按Id读取对象
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public cRuleWebApiWriter GetOne(string id, bool getDestWebApi = false)
        {
            // Filters the main table on RuleId and returns null when nothing loads. A one-argument
            // call such as GetOne(ruleId) resolves to this overload with getDestWebApi false.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RuleId", id);
            if (!this.GetOne(false))
            {
                return null;
            }

            cRuleWebApiWriter x = this._GetBO(0);
            if (getDestWebApi)
            {
                // The destination web API is loaded through a separate repository on the same
                // connection state, only when asked for.
                ESWebApiRepo oRepo = new ESWebApiRepo();
                oRepo.Connect(this.m_oConnState);
                x.WebApiDest = oRepo.GetOne(x.WebApiIdDest, true);
            }

            return x;

        }

        /// <summary>
        /// 按名称读取对象
        /// </summary>
        /// <param name="name"></param>
        /// <param name="rtId"></param>
        /// <returns></returns>
        public cRuleWebApiWriter GetOne(string name, string rtId)
        {
            // Looks a rule up by name within one RtId. Two string arguments pick this overload,
            // and it never loads the destination web API.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RuleName", name);
            this.MainTable.SetFilter("RtId", rtId);
            if (!this.GetOne(false))
            {
                return null;
            }
            return this._GetBO(0);
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        public bool Delete(string ruleId)
        {
            // Deletes the rule matching ruleId inside a transaction and logs ruleId, not the rule
            // name, since the rule is never read. EndTrans in finally runs on every exit.
            bool bTrans = false;
            try
            {
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("RuleId", ruleId);


                this.BeginTrans(ref bTrans);
                if (!base.Delete(true))
                {
                    return false;
                }


                this.LogAction(85903, this.GetErrMsg(85904, new string[] { ruleId }),
                    CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

                return this.CommitTrans(ref bTrans);
            }
            catch (System.Exception ec)
            {
                this.SetErr("Error in cRuleWebApiWriter.Delete: " + ec.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }
        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool Update(ref cRuleWebApiWriter x, CLDBCommon.IDBAccessor dba = null, 
            string replaceDtName = "", string replaceFldNames = "")
        {
            // Same sequence as Add, except that GetSpec_ receives replaceDtName and
            // replaceFldNames, so the stored spec can be rebuilt with those names substituted.
            bool bTrans = false;
            try
            {
                if (dba != null)
                {
                    this.JoinTrans(dba);
                }

                x.ErrInfo.Reset();
                cRuleBase oXX = x;
                this.PrepareSave_(ref oXX);   //2013-1015
                x.RuleSpec = x.GetSpec_(m_oConnState, replaceDtName, replaceFldNames);
                if (x.ErrInfo.HasError())
                {
                    this.SetErr(x.ErrInfo);
                    return false;
                }

                this._SetBO(x);
                this.BeginTrans(ref bTrans);
                if (!base.Update(false))
                {
                    return false;
                }
                this.LogAction(85905,
                    this.GetErrMsg(85906, new string[] { x.RuleName }),
                    CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

                bool bRet = this.CommitTrans(ref bTrans);
                if (bRet)
                {
                    x.AfterSave_();
                }

                return bRet;
            }
            catch (System.Exception ec)
            {
                this.SetErr("Error in cRuleWebApiWriter.Update: " + ec.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }
        /// <summary>
        /// 重新刷写规范。修改过RtId后用户
        /// </summary>
        internal bool RefreshSpec_(string ruleIds, string replaceDtName = "", string replaceFldNames = "") //20150613
        {
            // Rewrites the stored spec of the given writer rules. An empty or null list returns
            // true without touching storage.
            if (string.IsNullOrEmpty(ruleIds))
            {
                return true;
            }
            try
            {
                this.ClearValuesAndFilter();
                // For example, "r1,r2,r3" becomes an "in" filter on RuleId holding r1, then r2 and
                // r3 added to it.
                string[] ids = ruleIds.Split(',');
                this.MainTable.SetFilter("RuleId", ids[0], "in");
                for (int i = 1; i < ids.Length; i++)
                {
                    this.MainTable.AddValue2Filter("RuleId", ids[i]);
                }
                // Restricts the load to web-API-writer rules, so ids of other rule types are
                // skipped.
                this.MainTable.SetFilter("RuleType", (int)Enum_RuleType.writeWebApi);
                if (!this.GetList(true, false, ""))
                {
                    return false;
                }

                cRuleWebApiWriter x = null;
                List<cRuleWebApiWriter> aRules = new List<cRuleWebApiWriter>();
                // All rows are converted first, because each Update calls _SetBO, which clears the
                // buffers _GetBO reads from.
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    x = this._GetBO(i);
                    aRules.Add(x);
                }

                for (int i = 0; i < aRules.Count; i++)
                {
                    x = aRules[i];
                    // Stops at the first failing Update and leaves the remaining rules untouched.
                    if (!this.Update(ref x, null, replaceDtName, replaceFldNames))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (System.Exception ec)
            {
                this.SetErr("Error in cRuleWebApiWriter.RefreshSpec_: " + ec.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// Returns null on failure and an empty collection when no rule matches. ruleIds is a list
        /// passed to SetFilterIn; an empty value loads every rule.
        /// </summary>
        public cRuleWebApiWriters GetList(string ruleIds="", bool containDisabled=false)
        {
            try
            {
                this.ClearValuesAndFilter();
                if (!string.IsNullOrEmpty(ruleIds))
                {
                    this.MainTable.SetFilterIn("RuleId", ruleIds);
                }

                if (!containDisabled)
                {
                    // Unless containDisabled is set, an Op filter with "not like" and "9" narrows
                    // the load.
                    this.MainTable.SetFilter("Op", "9", "not like");
                }

                if(!this.GetList(true))
                {
                    return null;
                }

                cRuleWebApiWriters aRules = new cRuleWebApiWriters();
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    aRules.Add(this._GetBO(i));
                }
                return aRules;

            }
            catch (System.Exception ec)
            {
                this.SetErr("Error in cRuleWebApiWriter.GetList:" + ec.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        internal cRuleWebApiWriters GetRefRules(int webApiIdDest)
        {
            try
            {
                this.ClearValuesAndFilter();
                // The filter is on the writer subtable, so this returns the rules whose
                // destination web API is webApiIdDest, whatever their RuleType.
                this.SubTable("ES_RuleWebApiWriter").SetFilter("WebApiIdDest", webApiIdDest);

                if (!this.GetList(false))
                {
                    return null;
                }

                cRuleWebApiWriters aRules = new cRuleWebApiWriters();
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    aRules.Add(this._GetBO(i));
                }
                return aRules;
            }
            catch (System.Exception ec)
            {
                this.SetErr("Error in cRuleWebApiWriter.GetRefRules:" + ec.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        internal cRuleBase FromXml_(XmlElement ruleNode, string rtId, string ruleId = "")
        {
            // Imports a rule from XML and saves it. All web APIs are loaded first, so that the
            // destination name and each field can be resolved to ids and types.
            ESWebApiRepo oWebApiRepo = new ESWebApiRepo();
            oWebApiRepo.Connect(this.st);
            CESType_FilterWebApi oFilter = new CESType_FilterWebApi();
            ESWebApis aWebApis = oWebApiRepo.GetAll(oFilter, true);

            cRuleWebApiWriter x = new cRuleWebApiWriter();
            x.RtId = rtId;
            // With a ruleId, the stored rule replaces the fresh object. The rtId argument then
            // does not apply, and an unknown id returns null.
            if (!string.IsNullOrEmpty(ruleId))
            {
                x = this.GetOne(ruleId);
                if (x==null )
                {
                    return null;
                }
            }
            x.RuleName = Pubfunc.getNodeAttr(ruleNode, "RuleName", "");
            x.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(ruleNode, "RuleType", 0);
            x.FilterCond = Pubfunc.getNodeAttr(ruleNode, "FilterCond", "");
            x.ExecCond = Pubfunc.getNodeAttr(ruleNode, "ExecCond", "");
            x.JoinCond = Pubfunc.getNodeAttr(ruleNode, "JoinCond", "");
            x.Dts = Pubfunc.getNodeAttr(ruleNode, "DTs", "");
            x.Op = Pubfunc.getNodeAttr(ruleNode, "Op", "");
            x.AppOrder = Pubfunc.getNodeAttr(ruleNode, "AppOrder", 0);
            x.DbType = (DBMSTypes)Pubfunc.getNodeAttr(ruleNode, "DBType", 0);
            x.AppHide = Pubfunc.getNodeAttr(ruleNode, "AppHide", 0) != 0;
            x.AppMenu = Pubfunc.getNodeAttr(ruleNode, "AppMenu", 0) != 0;
            x.AppVBA = Pubfunc.getNodeAttr(ruleNode, "AppVBA", 0) != 0;
            x.UseIsNull = Pubfunc.getNodeAttr(ruleNode, "UseIsNull", 0) != 0;
            x.WebApiNameDest = Pubfunc.getNodeAttr(ruleNode, "WebApiNameDest", "");
            // An unknown destination name sets error 6260 and returns null before anything is
            // saved.
            if (aWebApis.Item(x.WebApiNameDest) != null)
            {
                x.WebApiIdDest = aWebApis.Item(x.WebApiNameDest).Id;
            }
            else
            {
                this.SetErr("Error in " + 
                    ResourceExternal.ErrMsg(6260, new string[] { "WebApiNameDest: " + x.WebApiNameDest }),
                    CESEnum_ErrType.Customed);
                return null;
            }
            x.RuleRemark = Pubfunc.getNodeAttr(ruleNode, "RuleRemark", "");
            x.DistinctFromSelf = (Pubfunc.getNodeAttr(ruleNode, "DistinctFromSelf", 0) != 0);


            // Fill entries come from a Manners child, or from MannersReq when Manners is absent.
            // With neither, the rule is saved with no fill entries.
            XmlNode oFillWayRoot = ruleNode.SelectSingleNode("Manners");
            if (oFillWayRoot == null)
            {
                oFillWayRoot = ruleNode.SelectSingleNode("MannersReq");
            }
            XmlElement oFillWayRoot_ = (XmlElement)oFillWayRoot;
            string sFldName = "";
            x.FillManner.Clear();
            CESEnum_BaseType oType = CESEnum_BaseType.esBaseTypeString;
            if (oFillWayRoot_ != null)
            foreach (XmlElement n in oFillWayRoot_.ChildNodes)
            {
                sFldName = Pubfunc.getNodeAttr(n, "FldName", "");
                // GetWebApiFld returns the field id and sets oType through ref. A return of 0
                // means the field was not found, and that entry is skipped without error.
                int hr = aWebApis.GetWebApiFld(x.WebApiIdDest, Pubfunc.getNodeAttr(n, "TabName", ""), sFldName, ref oType);  //2015-05-26
                if (hr != 0)    
                {
                    x.FillManner.Add(hr, sFldName,  //2014-12-26 FldName--->WebApiFldId
                        Pubfunc.getNodeAttr(n, "expr", ""),
                        oType);
                }
            }
            x.FillManner.MakeDesc();
            x.MakeDesc();

            bool bRet = false;
            // Objects loaded through GetOne went through _GetBO, which set ExistsInDB, so they are
            // updated; any other object is added.
            if(x.ExistsInDB)
            {
                bRet = this.Update(ref x, null);//20150612
            }else
            {
                bRet = this.Add(ref x);
            }
            if(!bRet)
            {
                return null;
            }

            return x;
        }
        #endregion

    }
}
