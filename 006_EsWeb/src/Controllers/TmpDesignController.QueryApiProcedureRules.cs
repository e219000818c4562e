/*
 * Designer-side API actions for the rules of a template identified by rtId: query rules, web API
 * reader and writer rules, and stored-procedure rules. Each Get action loads the stored rule, or a
 * fresh one when ruleId is empty. It then turns the comma-separated Dts list into table objects
 * and the XML join condition into a list, and returns them with the template form, related tables
 * and operable workflow tasks. Each Save action parses JSON from the request and loads the stored
 * rule when ruleId is given. It copies the editable fields, rebuilds fill-manner lists, calls Add
 * or Update, and clears the template cache on success. The web API helpers build a class tree and
 * flatten one API's request and response tabs.
 */
using System;
using System.IO;
using System.Linq;
using System.Data;
using System.Web;

using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using EsWeb.Models;
namespace EsWeb.Controllers
{
    [TmpDgnAttribute(new string[] { }, Roles = "Admin,Designer")]
    public partial class TmpDesignController : BaseApiController
    {
        // Everything except sorts is read from the request by key, not bound from parameters.
        // sorts defaults to null and is handed to SortFldParam.ToXml as is.
        public ApiResult SaveQry(List<SortFldParam> sorts = null)
        {
            string rtId = Request["rtId"];
            string ruleId = Request["ruleId"];
            Enum_RuleType ruleType = (Enum_RuleType)Request["ruleType"].ToInt32();
            List<LinkCondParam> conds = Request["conds"].ToJsonObj<List<LinkCondParam>>();
            List<RulesDsModel> tabs = Request["tabs"].ToJsonObj<List<RulesDsModel>>();
            // rule and fillMannerInfo are URL-decoded before JSON parsing, while conds and tabs
            // are parsed directly, so the client must encode only the first two.
            cRuleQry rule = Request["rule"].UrlDecode().ToJsonObj<cRuleQry>();
            FillMannerInfo fillMannerInfo = Request["fillMannerInfo"].UrlDecode().ToJsonObj<FillMannerInfo>();

            cRuleQryRepo repo = new cRuleQryRepo(); repo.Connect(thisConn.m_stateForBradeTix);
            cRuleQry item = new cRuleQry();
            // A blank ruleId means a new rule and item stays freshly constructed. Otherwise the
            // stored rule is loaded first, so fields not copied below keep their saved values.
            if (!ruleId.IsNullOrWhiteSpace())
            {
                item = repo.GetOne(ruleId);
                if (item == null)
                {
                    // A missing rule ends the request after echoing the repository error, with
                    // nothing saved and the cache untouched.
                    EchoError(repo); return Api();
                }
            }

            // For a new rule this stores the blank ruleId as received; Add below gets item by ref.
            item.RuleId = ruleId;
            item.RtId = rtId;
            item.RuleName = rule.RuleName;
            item.IsDistinct = rule.IsDistinct;
            item.TopN = rule.TopN;
            item.JoinCond = LinkCondParam.ToXml(conds);
            item.SortFlds = SortFldParam.ToXml(sorts);
            item.UseIsNull = rule.UseIsNull;
            item.IsNullLock = rule.IsNullLock;
            item.IsUnLock = rule.IsUnLock;
            item.AppHide = rule.AppHide;
            item.AppMenu = rule.AppMenu;
            item.AppVBA = rule.AppVBA;
            item.Op = rule.Op;
            item.HInterval = rule.HInterval;
            item.IntervalUnit = rule.IntervalUnit;
            item.StopCondText = rule.StopCondText;
            item.StopCondJudgeAt = rule.StopCondJudgeAt;
            item.StartCondText = rule.StartCondText;
            item.WftIds = rule.WftIds;
            item.RuleRemark = rule.RuleRemark;
            item.IsDistinctFromSelf = rule.IsDistinctFromSelf;
            item.NotAddRcIdRel = rule.NotAddRcIdRel;
            item.PageSize = rule.PageSize;

            // The rule type is taken from the request only when creating. An existing rule keeps
            // its stored type even if the request sends a different ruleType.
            if (string.IsNullOrWhiteSpace(ruleId))
            {
                item.RuleType = ruleType;
            }
            // Only Excel rules get CaxDts, built from the same tab names as Dts below.
            if (item.RuleType == Enum_RuleType.Excel)
            {
                item.CaxDocType = rule.CaxDocType;
                item.CaxDts = String.Join(",", tabs.Select(o => o.Name));
            }

            // Clearing first drops the stored fill-manner entries, so the list is rebuilt from the
            // request each time instead of growing. Bind runs before AddRange, so the bound
            // entries come first.
            item.FillManner.Clear();
            fillMannerInfo.Bind(item.FillManner);
            item.FillManner.AddRange(rule.FillManner); //only params part
            item.FillManner.MakeDesc(true);

            // Tab names are comma-joined in request order; for tabs A (id 5) and B (id 9) Dts
            // becomes "A,B" and RelaDataTables "5,9".
            item.Dts = String.Join(",", tabs.Select(o => o.Name));
            item.FilterCond = rule.FilterCond;
            item.ExecCondition = rule.ExecCondition;
            item.Rela.RelaDataTables = String.Join(",", tabs.Select(o => o.Id));

            // MakeDesc runs after every field is assigned so that it works from the new values.
            item.MakeDesc();
            // Add for a new rule, Update otherwise; a false result from either echoes the
            // repository error and returns without clearing the cache.
            if (!(ruleId.IsNullOrWhiteSpace() ? repo.Add(ref item) : repo.Update(ref item)))
            {
                EchoError(repo); return Api();
            }
            // The template cache for rtId is cleared only after a successful save.
            Utility.CacheHelper.ClearTmpCache(rtId, st, Cache);
            return Api();
        }

        // Repository errors are echoed, but execution goes on and still returns whatever the two
        // GetAll calls produced. The API list is filtered with DesignerId "0".
        public ApiResult GetWebApis()
        {
            ESWebApiRepo webApiRepo = new ESWebApiRepo(); webApiRepo.Connect(st);
            ESWebApis webApis = webApiRepo.GetAll(new CESType_FilterWebApi() { DesignerId = "0" });
            if (webApiRepo.ErrNumber != 0) { EchoError(webApiRepo); }

            ESWebApiClassRepo webApiClassRepo = new ESWebApiClassRepo(); webApiClassRepo.Connect(st);
            ESWebApiClass webApiClass = webApiClassRepo.GetAll();
            if (webApiClassRepo.ErrNumber != 0) { EchoError(webApiClassRepo); }

            MenuItem root = new MenuItem();
            // Each class Path is split on dots and walked from the root, reusing a child with a
            // matching Id or creating one. For paths "a" and "a.b", "a" is created and named
            // first, then "a.b" reuses it and adds "b" under it. Name and Data are set only on the
            // last node of a path. A node created only as a step of a deeper path keeps just its
            // Id until its own class appears.
            foreach (var cls in webApiClass) //generate tree
            {
                MenuItem node = root;
                // RemoveEmptyEntries makes "a..b" walk the same nodes as "a.b". An empty Path
                // writes its Name and Data onto the root itself.
                foreach (var id in cls.Path.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Children are searched linearly, and only the first match by Id is used.
                    MenuItem newnode = node.Children.Where(m => m.Id == id).FirstOrDefault();
                    if (newnode == null)
                    {
                        newnode = new MenuItem { Id = id };
                        node.Children.Add(newnode);
                    }
                    node = newnode;
                }
                node.Name = cls.Name;
                node.Data = cls.Path;
            }
            // Only these five fields of each API are sent to the client.
            var webApiPureList = webApis.Select(t => new { t.Id, t.Name, t.Path, t.IsDataSource, t.ClassName });

            // The unnamed root is not returned, only its children as the top level of the tree.
            return Api(new { WebApiPureList = webApiPureList, TreeData = root.Children });
        }

        // Collects an API's tabs in a fixed order: request tabs, headers, query parameters, path
        // parameters, then response tabs. Null or empty parts are skipped, and an id that GetOne
        // does not find gives an empty sequence.
        private object _GetWebApiTabs(int id)
        {
            var tabs = new List<ESWebApiTab>();
            ESWebApiRepo webApiRepo = new ESWebApiRepo(); webApiRepo.Connect(st);
            ESWebApi webApi = webApiRepo.GetOne(id);
            if (webApi != null)
            {
                if (webApi.RequestTabs != null && webApi.RequestTabs.Count > 0)
                {
                    tabs.AddRange(webApi.RequestTabs);
                }
                if (webApi.RequestHeaders != null)
                {
                    tabs.Add(webApi.RequestHeaders);
                }
                if (webApi.RequestQueryParams != null)
                {
                    tabs.Add(webApi.RequestQueryParams);
                }
                if (webApi.PathParams != null)
                {
                    tabs.Add(webApi.PathParams);
                }
                if (webApi.ResponseTabs != null && webApi.ResponseTabs.Count > 0)
                {
                    tabs.AddRange(webApi.ResponseTabs);
                }
            }

            // The projection is a lazy LINQ query over the collected list; it runs when the result
            // is enumerated, for example when the response is serialized.
            return tabs.Select(t => new
            {
                ApiTId = t.ApiTId,
                IsRequest = t.IsRequest,
                TabName = t.TabName,
                TabType = t.TabType,
                Flds = t.Flds.Select(f => new { FldId = f.FldId, ApiFId = f.ApiFId, FldName = f.FldName, DataType = f.DataType, BaseType = f.BaseType })
            });
        }
        // Wraps the tab list under the key webApiTabs for the client.
        public ApiResult GetWebApiTabs(int id)
        {
            return Api(new { webApiTabs = _GetWebApiTabs(id) });
        }

        // ruleId and rtId arrive as parameters here. A blank ruleId gives a new, empty reader rule
        // to edit.
        public ApiResult GetWebApiReader(string ruleId, string rtId)
        {
            ESRtTableRepo rtRep = new ESRtTableRepo(); rtRep.Connect(thisConn.m_stateForBradeTix);
            ESRtTables dtsRels = rtRep.GetAll(rtId, true, false, false, false);

            cRuleWebApiReaderRepo repo = new cRuleWebApiReaderRepo(); repo.Connect(st);
            cRuleWebApiReader item = string.IsNullOrEmpty(ruleId) ? new cRuleWebApiReader() : repo.GetOne(ruleId,false);
            if (item == null) { EchoError(repo); }
            cWorkflowRepo wfRepo = new cWorkflowRepo(); ; wfRepo.Connect(st);
            cWfTasks wfts = wfRepo.GetWftsUserCanOperator(rtId);

            List<LinkCondParam> conds = new List<LinkCondParam>();
            // JoinCond is stored as XML and parsed back into the list the editor uses; a blank
            // value gives an empty list.
            if (!item.JoinCond.IsNullOrWhiteSpace()) { conds.AddRange(LinkCondParam.FromXml(item.JoinCond)); }

            cTmpRepo tmpRepo = new cTmpRepo(); tmpRepo.Connect(thisConn.m_stateForBradeTix);
            cTmp tmp = tmpRepo.GetOne(rtId, CESEnum_KeyName.FormXml);

            ESDBTableRepo tabRepo = new ESDBTableRepo(); tabRepo.Connect(thisConn.m_stateForBradeTix);
            // Each comma-separated name in Dts is looked up, and names the table repository does
            // not return are skipped. A blank Dts still yields one empty name to look up.
            foreach (var k in item.Dts.Split(','))
            {
                var t = tabRepo.GetOne(k);
                if (t != null) { item.DBTables.Add(t); }
            }

            // The tabs shown belong to the API the rule targets, WebApiIdDest.
            object webApiTabs = _GetWebApiTabs(item.WebApiIdDest);
            // FillMannerInfo is built from the stored FillManner, the counterpart of Bind in the
            // save actions.
            return Api(new { webApiTabs = webApiTabs, rule = item, dataTabs = item.DBTables, conds = conds, tmp = tmp, dtsRels = dtsRels,wfts=wfts, fillMannerInfo = new FillMannerInfo(item.FillManner) });
        }

        // Same save flow as SaveQry, but ruleId and rtId come from parameters and the type is
        // fixed to WebApiReader.
        public ApiResult SaveWebApiReader(string ruleId, string rtId)
        {
            List<LinkCondParam> conds = Request["conds"].ToJsonObj<List<LinkCondParam>>();
            List<RulesDsModel> tabs = Request["tabs"].ToJsonObj<List<RulesDsModel>>();
            cRuleWebApiReader rule = Request["rule"].UrlDecode().ToJsonObj<cRuleWebApiReader>();
            FillMannerInfo fillMannerInfo = Request["fillMannerInfo"].UrlDecode().ToJsonObj<FillMannerInfo>();

            cRuleWebApiReaderRepo repo = new cRuleWebApiReaderRepo(); repo.Connect(st);
            cRuleWebApiReader item = string.IsNullOrEmpty(ruleId) ? new cRuleWebApiReader() : repo.GetOne(ruleId, false);
            if (item == null) { EchoError(repo); return Api(); }

            // Identity fields are set only when the loaded or new item has no RuleId, so an
            // existing rule keeps its RtId and type.
            if (string.IsNullOrWhiteSpace(item.RuleId))
            {
                item.RuleId = ruleId;
                item.RuleType = Enum_RuleType.WebApiReader;
                item.RtId = rtId;
            }
            item.RuleName = rule.RuleName;
            item.WebApiIdDest = rule.WebApiIdDest;

            item.Op = rule.Op;
            item.IsDistinct = rule.IsDistinct;
            item.AppHide = rule.AppHide;
            item.AppMenu = rule.AppMenu;
            item.AppVBA = rule.AppVBA;
            item.TopN = rule.TopN;
            item.UseIsNull = rule.UseIsNull;
            item.IsNullLock = rule.IsNullLock;
            item.IsUnLock = rule.IsUnLock;
            item.WftIds = rule.WftIds;
            item.HInterval = rule.HInterval;
            item.IntervalUnit = rule.IntervalUnit;
            item.StopCondText = rule.StopCondText;
            item.StopCondJudgeAt = rule.StopCondJudgeAt;
            item.StartCondText = rule.StartCondText;
            item.IsDistinctFromSelf = rule.IsDistinctFromSelf;
            item.NotAddRcIdRel = rule.NotAddRcIdRel;
            item.RuleRemark = rule.RuleRemark;

            // The request-side fill list is replaced wholesale by the posted one. FillManner is
            // then rebuilt as in SaveQry, with bound entries first and posted entries after.
            item.FillMannerReq.Clear(); item.FillMannerReq.AddRange(rule.FillMannerReq);item.FillMannerReq.MakeDesc();
            item.FillManner.Clear();
            fillMannerInfo.Bind(item.FillManner);
            item.FillManner.AddRange(rule.FillManner);//only params part
            item.FillManner.MakeDesc(true);
            // Dts and JoinCond are rebuilt from the posted tabs and conditions, so tables or
            // conditions left out of the request are removed from the rule.
            item.Dts = String.Join(",", tabs.Select(o => o.Name));
            item.JoinCond = LinkCondParam.ToXml(conds);
            item.FilterCond = rule.FilterCond;
            item.ExecCondition = rule.ExecCondition;
            item.MakeDesc();

            // Add when ruleId is blank, Update otherwise; on failure the error is echoed and the
            // cache is left alone.
            if (!(ruleId.IsNullOrWhiteSpace() ? repo.Add(ref item) : repo.Update(ref item))) { EchoError(repo); return Api(); }
            Utility.CacheHelper.ClearTmpCache(rtId, st, Cache);
            return Api();
        }

        // Returns the same editor data as the reader action, but without fillMannerInfo, since
        // writer rules keep only a flat FillManner list.
        public ApiResult GetWebApiWriter(string ruleId, string rtId)
        {
            
            cWorkflowRepo wfRepo = new cWorkflowRepo(); ; wfRepo.Connect(thisConn.m_stateForBradeTix);
            cWfTasks wfts = wfRepo.GetWftsUserCanOperator(rtId);

            cTmpRepo tmpRepo = new cTmpRepo(); tmpRepo.Connect(thisConn.m_stateForBradeTix);
            cTmp tmp = tmpRepo.GetOne(rtId, CESEnum_KeyName.FormXml);
            ESRtTableRepo rtRep = new ESRtTableRepo(); rtRep.Connect(thisConn.m_stateForBradeTix);
            ESRtTables dtsRels = rtRep.GetAll(rtId, true, false, false, false);

            cRuleWebApiWriterRepo repo = new cRuleWebApiWriterRepo(); repo.Connect(st);
            cRuleWebApiWriter item = string.IsNullOrEmpty(ruleId) ? new cRuleWebApiWriter() : repo.GetOne(ruleId, false);
            if (item == null) { EchoError(repo); }
            ESDBTableRepo tabRepo = new ESDBTableRepo(); tabRepo.Connect(st);
            // Dts names are resolved to table objects, and lookups that return null are skipped.
            foreach (var k in item.Dts.Split(','))
            {
                var t = tabRepo.GetOne(k);
                if (t != null) { item.DBTables.Add(t); }
            }
            List<LinkCondParam> conds = new List<LinkCondParam>();
            if (!item.JoinCond.IsNullOrWhiteSpace()) { conds.AddRange(LinkCondParam.FromXml(item.JoinCond)); }

            // Tabs come from the target API, or an empty sequence when WebApiIdDest matches no
            // API.
            object webApiTabs = _GetWebApiTabs(item.WebApiIdDest);
            return Api(new { webApiTabs = webApiTabs, rule = item, dataTabs = item.DBTables, conds = conds,tmp=tmp,dtsRels=dtsRels,wfts= wfts});
        }
        // The writer save reads no fillMannerInfo. FillManner is replaced only by the posted list,
        // and only the smaller set of fields below is copied.
        public ApiResult SaveWebApiWriter(string ruleId, string rtId)
        {
            List<LinkCondParam> conds = Request["conds"].ToJsonObj<List<LinkCondParam>>();
            List<RulesDsModel> tabs = Request["tabs"].ToJsonObj<List<RulesDsModel>>();
            cRuleWebApiWriter rule = Request["rule"].UrlDecode().ToJsonObj<cRuleWebApiWriter>();

            cRuleWebApiWriterRepo repo = new cRuleWebApiWriterRepo(); repo.Connect(st);
            cRuleWebApiWriter item = string.IsNullOrEmpty(ruleId) ? new cRuleWebApiWriter() : repo.GetOne(ruleId, false);
            if (item == null) { EchoError(repo); return Api(); }
            // As in the reader save, identity and type are written only for a rule without a
            // stored RuleId.
            if (string.IsNullOrWhiteSpace(item.RuleId))
            {
                item.RuleId = ruleId;
                item.RuleType = Enum_RuleType.WebApiWriter;
                item.RtId = rtId;
            }
            item.RuleName = rule.RuleName;
            item.WebApiIdDest = rule.WebApiIdDest;

            item.Op = rule.Op;
            item.AppHide = rule.AppHide;
            item.AppMenu = rule.AppMenu;
            item.AppVBA = rule.AppVBA;
            item.UseIsNull = rule.UseIsNull;
            item.WftIds = rule.WftIds;
            item.NotAddRcIdRel = rule.NotAddRcIdRel;
            item.RuleRemark = rule.RuleRemark;

            // Table names are comma-joined in request order, and the conditions are turned into
            // XML for storage.
            item.Dts = String.Join(",", tabs.Select(o => o.Name));
            item.JoinCond = LinkCondParam.ToXml(conds);
            item.FilterCond = rule.FilterCond;
            item.ExecCond = rule.ExecCond;

            // MakeDesc is called without the true argument that the reader and query saves pass.
            item.FillManner.Clear(); item.FillManner.AddRange(rule.FillManner);item.FillManner.MakeDesc();
            item.MakeDesc();
            if (!(ruleId.IsNullOrWhiteSpace() ? repo.Add(ref item) : repo.Update(ref item))) { EchoError(repo); return Api(); }
            Utility.CacheHelper.ClearTmpCache(rtId, st, Cache);
            return Api();
        }

        // Removes references to the tables in delDts from the filter expression and reports which
        // fill ids checkDtInsExp flags for those tables. Nothing is saved; the client receives the
        // rewritten filter and the ids to drop.
        public ApiResult UpdQryExpr(string rtId, string delDts, string filter, List<string> fills)
        {
            cExpressionWrapper wraper = new cExpressionWrapper();
            wraper.Conn(st);            
            wraper.setRt(rtId);
            // An empty filter is returned unchanged. Otherwise removeDt rewrites a local copy
            // through ref, and that copy replaces filter.
            if (!string.IsNullOrEmpty(filter))
            {
                string str = filter;
                wraper.removeDt(delDts, ref str, (int)Enum_RelaInfoType.qry_filter);
                filter = str;
            }

            var delFills = new List<string>();
            // Each fill id is checked on its own, and the returned list keeps the order of fills.
            foreach (var fillId in fills)
            {
                if (wraper.checkDtInsExp(delDts, fillId))
                {
                    delFills.Add(fillId);
                }
            }

            return Api(new { delFills = delFills, filter = filter });
        }


        #region RuleProcedure

        // Loads a procedure rule for editing. For a new rule, the destination table defaults to
        // the first related table's Id, or 0 when rtId has no related tables, and the type comes
        // from the request.
        public ApiResult GetRuleProcedure()
        {
            string ruleId = Request["ruleId"];
            string rtId = Request["rtId"];
            int ruleType = Request["ruleType"].ToInt32();

            ESRtTableRepo rtRep = new ESRtTableRepo(); rtRep.Connect(thisConn.m_stateForBradeTix);
            ESRtTables dtsRels = rtRep.GetAll(rtId, true, false, false, false);

            cRuleProceduresRepo repo = new cRuleProceduresRepo(); repo.Connect(thisConn.m_stateForBradeTix);
            cRuleProcedure item = new cRuleProcedure();
            if (!ruleId.IsNullOrWhiteSpace())
            {
                item = repo.GetOne(ruleId);
                if (item == null) { EchoError(repo); }
            }
            else
            {
                    var dt = dtsRels.FirstOrDefault();
                    item.RttIdDest = dt == null ? 0 : dt.Id;
                    item.RuleType = (Enum_RuleType)ruleType;
            }
            cWorkflowRepo wfRepo = new cWorkflowRepo(); ; wfRepo.Connect(thisConn.m_stateForBradeTix);
            cWfTasks wfts = wfRepo.GetWftsUserCanOperator(rtId);

            List<LinkCondParam> conds = new List<LinkCondParam>();
            // A blank JoinCond gives an empty condition list.
            if (!item.JoinCond.IsNullOrWhiteSpace()) { conds.AddRange(LinkCondParam.FromXml(item.JoinCond)); }

            cTmpRepo tmpRepo = new cTmpRepo(); tmpRepo.Connect(thisConn.m_stateForBradeTix);
            cTmp tmp = tmpRepo.GetOne(rtId, CESEnum_KeyName.FormXml);

            ESDBTableRepo tabRepo = new ESDBTableRepo(); tabRepo.Connect(thisConn.m_stateForBradeTix);
            // Dts names are resolved to table objects, and names not found are skipped.
            foreach (var k in item.Dts.Split(','))
            {
                var t = tabRepo.GetOne(k);
                if (t != null) { item.DBTables.Add(t); }
            }
            // fillMannerInfo is derived from the stored FillManner so the client can split it back
            // into its bound part.
            return Api(new { rule = item, dataTabs = item.DBTables, conds = conds, tmp = tmp, dtsRels = dtsRels, wfts=wfts, fillMannerInfo = new FillMannerInfo(item.FillManner) });
        }

        // Same save flow as SaveQry, adding the SQL object info, the parameter set and the
        // destination table.
        public ApiResult SaveRuleProcedure()
        {
            string rtId = Request["rtId"];
            string ruleId = Request["ruleId"];
            Enum_RuleType ruleType = (Enum_RuleType)Request["ruleType"].ToInt32();
            List<LinkCondParam> conds = Request["conds"].ToJsonObj<List<LinkCondParam>>();
            List<RulesDsModel> tabs = Request["tabs"].ToJsonObj<List<RulesDsModel>>();
            cRuleProcedure rule = Request["rule"].UrlDecode().ToJsonObj<cRuleProcedure>();
            FillMannerInfo fillMannerInfo = Request["fillMannerInfo"].UrlDecode().ToJsonObj<FillMannerInfo>();

            cRuleProceduresRepo repo = new cRuleProceduresRepo(); repo.Connect(thisConn.m_stateForBradeTix);
            cRuleProcedure item = new cRuleProcedure();
            if (!ruleId.IsNullOrWhiteSpace())
            {
                item = repo.GetOne(ruleId);
                if (item == null)
                {
                    EchoError(repo); return Api();
                }
            }

            item.RuleId = ruleId;
            item.RtId = rtId;
            item.RuleName = rule.RuleName;
            item.JoinCond = LinkCondParam.ToXml(conds);
            item.UseIsNull = rule.UseIsNull;
            item.DistinctFromSelf = rule.DistinctFromSelf;
            item.AppHide = rule.AppHide;
            item.AppMenu = rule.AppMenu;
            item.AppVBA = rule.AppVBA;
            item.Op = rule.Op;
            item.HInterval = rule.HInterval;
            item.IntervalUnit = rule.IntervalUnit;
            item.StopCondText = rule.StopCondText;
            item.StopCondJudgeAt = rule.StopCondJudgeAt;
            item.StartCondText = rule.StartCondText;
            item.WftIds = rule.WftIds;
            item.RuleRemark = rule.RuleRemark;

            // As in SaveQry, the type is only set when creating and an existing rule keeps its
            // stored type.
            if (string.IsNullOrWhiteSpace(ruleId))
            {
                item.RuleType = ruleType;
            }

            item.SqlObjectInfo= rule.SqlObjectInfo;
            // The parameter set is replaced by the posted one and its description rebuilt.
            item.ParamSet.Clear(); item.ParamSet.AddRange(rule.ParamSet); item.ParamSet.MakeDesc();
            // FillManner is rebuilt with bound entries first and posted entries after; MakeDesc
            // here takes no argument.
            item.FillManner.Clear();
            fillMannerInfo.Bind(item.FillManner);
            item.FillManner.AddRange(rule.FillManner);//only params part
            item.FillManner.MakeDesc();

            item.Dts = String.Join(",", tabs.Select(o => o.Name));
            item.FilterCond = rule.FilterCond;
            // RelaDataTables holds the tab ids in the same order as the names in Dts.
            item.Rela.RelaDataTables = String.Join(",", tabs.Select(o => o.Id));
            item.RttIdDest = rule.RttIdDest;
            item.ExecCond = rule.ExecCond;

            item.MakeDesc();
            // Add for a new rule, Update otherwise; the cache is cleared only when this succeeds.
            if (!(ruleId.IsNullOrWhiteSpace() ? repo.Add(ref item) : repo.Update(ref item)))
            {
                EchoError(repo); return Api();
            }
            Utility.CacheHelper.ClearTmpCache(rtId, st, Cache);
            return Api();
        }

        // Resolves SQL object info for procName into a loaded or new rule and returns the rule
        // without saving it.
        public ApiResult GetSqlObjectInfo()
        {
            string ruleId = Request["ruleId"];
            int ruleType = Request["ruleType"].ToInt32();
            string procName = Request["procName"];

            cRuleProceduresRepo repo = new cRuleProceduresRepo(); repo.Connect(thisConn.m_stateForBradeTix);
            cRuleProcedure item = new cRuleProcedure();
            if (!ruleId.IsNullOrWhiteSpace())
            {
                item = repo.GetOne(ruleId);
                if (item == null) { EchoError(repo); return Api(); }
            }
            else
            {
                // A new rule takes its type from the request before GetSqlObjectInfo fills it.
                item.RuleType = (Enum_RuleType)ruleType;
            }
            // The repository fills item through ref; a false result echoes its error and returns
            // an empty result.
            if (!repo.GetSqlObjectInfo(procName, ref item)) 
            {  
                EchoError(repo); return Api(); 
            }

            return Api(new { rule = item });
        }

        #endregion
    }
}
