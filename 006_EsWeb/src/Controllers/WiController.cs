/*
 * Serves the work-item endpoints: menu trees of pending and finished work, paged task lists,
 * detail and group views, state changes on cases and work items, pop-up lists and trees, filters,
 * editable fields and counts. Each action builds its own repository object, calls Connect with the
 * shared session state st before using it, and reports failures through EchoError with that
 * repository. Results go out through Api, often as anonymous objects merged with Util.Mixin.
 * Pop-up lists and trees depend on a set order: CreateLocalData fills a local table, and
 * CreateTreeFromLocal then reads it. Custom list filters are stored by SetStdListFilter and read
 * back through GetFilter and GetStdListFilter using a cache key.
 */
using EsWeb.Models;
using EsWeb.Utility;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json.Linq;
using EsWeb.Utility.ESWebCore;
using CLDBCommon;
using Newtonsoft.Json;
using System.Linq;

namespace EsWeb.Controllers
{
    /// <summary>
    /// Every action here is under the Auth attribute, and each one reads the current user through
    /// UserId, st.loginInfo and thisConn.
    /// </summary>
    [Auth]
    public class WiController : BaseApiController
    {
        #region 工作项菜单
        public ApiResult GetWiMenus(int bId = 0)
        {
            // With done-only display and no to-do display there is nothing to show, so an empty
            // result is returned before any repository work.
            if (thisConn.m_oUserOption.ShowDoneWi == CESEnum_ShowDoneWi.ESEnum_ShowDoneWi_DoneOnly && !thisConn.m_oUserOption.ShowTodo)
            {
                return Api();
            }
            var doFather = new MenuItem();
            var toFather = new MenuItem();
            var agentId = "";
            var wiState = CESEnum_wiState.ESEnum_WiState_Both;
            // With the early return above, these branches cover every remaining case. ShowTodo
            // with ShowDoneWi other than done-only gives Both. ShowTodo with done-only gives
            // NotDone and hides toFather. No ShowTodo, which here means ShowDoneWi is not
            // done-only, gives Done and hides doFather.
            if (thisConn.m_oUserOption.ShowTodo && thisConn.m_oUserOption.ShowDoneWi != CESEnum_ShowDoneWi.ESEnum_ShowDoneWi_DoneOnly)
            {
                wiState = CESEnum_wiState.ESEnum_WiState_Both;
            }
            else if (thisConn.m_oUserOption.ShowTodo)
            {
                wiState = CESEnum_wiState.ESEnum_WiState_NotDone;
                // A null Children marks this root as hidden; both loops below skip any item routed
                // to a root whose Children is null.
                toFather.Children = null;
            }
            else if (thisConn.m_oUserOption.ShowDoneWi != CESEnum_ShowDoneWi.ESEnum_ShowDoneWi_DoneOnly)
            {
                wiState = CESEnum_wiState.ESEnum_WiState_Done;
                doFather.Children = null;
            }
            var Repo = new cMenuRepo();
            Repo.Connect(st, "", "");
            // Each returned item's MenuPath holds a count that is parsed as an integer below, and
            // MenuIdPath holds a dot-wrapped chain of template class ids.
            var m_oMenus = Repo.GetWiTree(UserId, wiState, st.loginInfo.agentId, 0, agentId, "", bId);
            if (Repo.ErrNumber != 0)
            {
                EchoError(Repo);
            }

            ESHome home = Utility.CacheHelper.GetESHome(st, true);
            //流程模板
            if (home.TodoShowTmpClass)
            {
                var tmpClassRepo = new ESTmpClassRepo();
                tmpClassRepo.Connect(st, "", "");
                var allClass = tmpClassRepo.GetAll();
                foreach (var tc in allClass)
                {
                    // The id is matched with its surrounding dots, so class 3 matches ".3." in
                    // ".13.3." but not the "13" part.
                    var tmpClassMenus = m_oMenus.FindAll(it => it.MenuIdPath.Contains($".{tc.ClassId}."));
                    if (tmpClassMenus.Count == 0)
                    {
                        continue;
                    }
                    foreach (var tcm in tmpClassMenus)
                    {
                        var father = tcm.Menu == "0" ? doFather : toFather;
                        if (father.Children == null)
                        {
                            continue;
                        }
                        // A path ".3.7." is trimmed to "3.7" and split into ["3","7"], so the loop
                        // walks or creates folder 3 and then folder 7 inside it.
                        var fids = tcm.MenuIdPath.Trim('.').Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < fids.Length; i++)
                        {
                            var key = fids[i];
                            var child = father.Children.Where(m => m.ClassId == int.Parse(key)).FirstOrDefault();
                            if (child == null)
                            {
                                // Folder names and ids come from the class list. The new folder's
                                // InsIdx starts at 0, so TmpFirst inserts go to the front of that
                                // folder.
                                child = new MenuItem()
                                {
                                    Name = allClass.ItemById(int.Parse(key)).ClassName,
                                    Type = "F",
                                    Id = allClass.ItemById(int.Parse(key)).FullName,
                                    ClassId = int.Parse(key),
                                    InsIdx = 0,
                                };
                                father.Children.Add(child);
                            }
                            // Descending into the child makes the next id in the path a subfolder
                            // of this one.
                            father = child;
                        }
                    }
                }
            }


            // The second pass attaches templates and tasks to the roots, or to the class folders
            // built above.
            foreach (var it in m_oMenus)
            {
                // The lazy groups take the text before the first '/' as rtid and the text between
                // that '/' and the next '-' as tid. For example, "A1/5-x" gives rtid "A1" and tid
                // "5". Ids without that shape are skipped.
                var ret = Regex.Match(it.Id, @"^(?<rtid>.*?)/(?<tid>.*?)-.*?");
                if (!ret.Success)
                {
                    continue;
                }

                string rtid = ret.Result("${rtid}");
                string tid = ret.Result("${tid}");
                var father = int.Parse(it.Menu) == 0 ? doFather : toFather;
                if (father.Children == null)
                {
                    continue;
                }

                // The folders were created in the first pass. If one is not found here, the whole
                // request ends with an error instead of placing the item at a higher level.
                if (home.TodoShowTmpClass && !string.IsNullOrEmpty(it.MenuIdPath))
                {
                    var fids = it.MenuIdPath.Trim('.').Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < fids.Length; i++)
                    {
                        var key = fids[i];
                        var child = father.Children.Where(m => m.ClassId == int.Parse(key)).FirstOrDefault();
                        if (child == null)
                        {
                            return Api(-1, "menu path not found");
                        }
                        father = child;
                    }
                }

                // Templates are merged by display name within the same parent, so two items with
                // the same Path share one template node.
                var tmp = father.Children.Where(m => m.Name == it.Path).FirstOrDefault();
                if (tmp == null)
                {
                    tmp = new MenuItem()
                    {
                        Id = rtid,
                        Data = new { rtId = rtid },
                        Name = it.Path,
                        Badge = it.MenuPath,
                        Type = "TMP",
                    };

                    // Templates are inserted at the parent's running InsIdx, so they stay in
                    // arrival order but come before the folders added earlier. For example, with
                    // [F1], T1 goes in at 0 giving [T1,F1], and T2 at 1 giving [T1,T2,F1].
                    if (home.TmpFirst)
                    {
                        father.Children.Insert(father.InsIdx, tmp);
                        father.InsIdx++;
                    }
                    else
                    {
                        father.Children.Add(tmp);
                    }
                }
                else
                {
                    // An existing template's badge becomes the sum of the task counts. For
                    // example, counts "3" and "4" under one template give "7".
                    tmp.Badge = (int.Parse(tmp.Badge) + int.Parse(it.MenuPath)).ToString();
                }
                // The task node's Data carries both ids so the client can request that task's
                // list. Type "expend" is set only when the item reports HasGrp.
                tmp.Children.Add(new MenuItem()
                {
                    Id = tid,
                    Data = new { rtId = rtid, tId = tid },
                    Type = it.HasGrp ? "expend" : "",
                    Name = it.Name,
                    Badge = it.MenuPath
                });
            }

            var doInsts = GetDoingList();
            return Api(new { DoFather = doFather.Children, ToFather = toFather.Children, DoInsts = doInsts });
        }

        /// <summary>
        /// Returns one page of pending work. With no rtId it is the user's general to-do list. With
        /// an rtId it is the template's data for task tId, together with the template's tab list
        /// and display flags.
        /// </summary>
        public ApiResult GetTodo(string rtId = "", int tId = 0, int page = 1, int size = 0, string sort = "", int order = 0,
            string kw = "", int bid = 0, string grp = "", string filter = "", string likeFlds = "", bool seachAllDetall = false)
        {
            var total = 0;
            var headers = new Dictionary<string, object>();
            System.Data.DataTable dt = null;
            string notStatisticIds = "";
            object other = new { };
            if (string.IsNullOrEmpty(rtId))
            {
                // The "workings" key selects the user's column settings for the general list,
                // while the template branch uses "working".
                var showField = Util.GetShowField(thisConn.m_oUserOption, "workings", "");
                var repo = new cWorkItemRepo();
                repo.Connect(st, "", "");
                dt = Util.ToDataTable(repo.GetList(UserId, CESEnum_wiState.ESEnum_WiState_NotDone,
                    ref total, ref sort, size, page, showField,
                    (CESEnum_OrdType)order, "",
                    Util.ToKeywordFilter(kw), thisConn.replacerId, bid, "", thisConn.m_oUserOption, false));
            }
            else
            {
                var showRtfNames = Util.GetShowField(thisConn.m_oUserOption, "working", "");
                var allTabs = GetTmpTables(rtId, tId);
                // The client receives each tab's id and its alias, or its name when the alias is
                // empty. The first tab is the one whose data is queried.
                headers.Add("tabs", allTabs.Select(t => new { Key = t.Id, Value = string.IsNullOrEmpty(t.Alias) ? t.Name : t.Alias }));
                var tableName = allTabs[0].Name;
                var filterString = (string)null;

                var getDataObj = new cGetData();
                getDataObj.Connect(st, "", "");

                var repo = new cTmpRepo();
                repo.Connect(st, "", "");
                // The template is read from local storage under thisConn.localDBKey, and its
                // properties are loaded into the same object next. The grid thumbnail and export
                // flags used below come from those properties.
                var tmpObj = repo.GetOne_Local(rtId, thisConn.localDBKey);

                if (repo.ErrNumber != 0)
                {
                    EchoError(repo);
                }
                //获取临时表属性
                if (!repo.GetProp_Local(thisConn.localDBKey, ref tmpObj))
                {
                    EchoError(repo);
                }
                bool hasIdent = false;
                bool hasSysUnit = false;
                bool hasProcState = false;
                string sTmp = "";
                // Only hasIdent and hasSysUnit are read afterwards, and together they set
                // HasOperFields.
                allTabs.HasSpecialFld(ref hasIdent, ref hasSysUnit, ref hasProcState, ref sTmp, ref hasProcState, ref sTmp, ref hasProcState);
                var firstTab = allTabs[0];
                // A cross-tab first table shown as a cross table is returned whole: the page size
                // goes to 0, and sort and order are not passed on.
                bool crosstab = firstTab.Style == CESEnum_TabStyle.ESEnum_TabStyle_CrossTab && firstTab.ShowType == CESEnum_CrossTabShowType.ESEnum_CrossTabShowType_CrossTab;
                if (crosstab)
                {
                    size = 0;
                }

                var rs = getDataObj.GetData_todo(rtId, allTabs,
                        tableName, tId, ref total, ref notStatisticIds, thisConn.m_oUserOption, size, page,
                        UserId, Util.ToGroupFilter(grp), filterString, showRtfNames,
                        Util.ToKeywordFilter(kw), crosstab ? "" : sort, crosstab ? 0 : (CESEnum_OrdType)order,
                        likeFlds, "", !seachAllDetall);
                if (rs == null)
                {
                    EchoError(getDataObj);
                }
                if (crosstab)
                {
                    dt = Util.ToDataTable_Cross(rs, allTabs[0]);
                    // For cross tables the total is the number of pivoted rows and not the count
                    // the query reported.
                    total = dt.Rows.Count;
                }
                else
                {
                    dt = Util.ToDataTable(rs, null, "");
                    // Non-cross grids get link columns added, shaped by the template's
                    // thumbnail-in-grid and picture-on-hover settings.
                    dt = Util.AppendLinks(dt, st, allTabs[0],
                        tmpObj.Prop.ThumbShowInGrid, tmpObj.Prop.MouseEnterShowPic);
                }

                if (rs != null)
                {
                    // The record set is disposed only after both conversion paths have read it.
                    rs.Dispose();
                }

                other = Util.Mixin(other, new
                {
                    CrossTab = crosstab,
                    StatisticPos = (int)firstTab.StatisticPos,
                    StatisticType = (int)firstTab.StatisticType,
                    HasOperFields = hasIdent || hasSysUnit,
                    ExportVisible = allTabs.bExportList,
                    ExportSysCols = tmpObj.Prop.ExportSysCol,
                    ShowGridThumb = tmpObj.Prop.ThumbShowInGrid,
                    QryThumbOfEnter = tmpObj.Prop.MouseEnterShowPic,
                    NotStatistics = getDataObj.NoSearchTables,
                    ForbiddenSearch = tmpObj.Prop.ForbiddenSearch,
                });
            }
            // The page data, the tabs header and the display flags are merged into one flat
            // response object.
            return Api(Util.Mixin(Util.Mixin(Util.MakeDataPage(dt, page, size, total, (List<string>)null), headers), other));
        }

        /// <summary>
        /// Collects the ids of the user's open work items from the _wiId column by walking the
        /// record set until eof. It returns them with the total the query reported.
        /// </summary>
        private object GetDoingList()
        {
            var repo = new cWorkItemRepo();
            repo.Connect(st, "", "");
            var total = 0;
            string sort = "";
            var rs = repo.GetList(st.loginInfo.userId, CESEnum_wiState.ESEnum_WiState_Open, ref total, ref sort);
            if (rs == null)
            {
                EchoError(repo);
            }
            var wiIds = new List<string>();
            while (!rs.eof)
            {
                wiIds.Add(rs.get_fieldsText("_wiId"));
                rs.MoveNext();
            }
            return new { Total = total, WiIds = wiIds };
        }

        /// <summary>
        /// Returns only the return, batch-handling and saved-return-data flags of workflow task
        /// tId.
        /// </summary>
        public ApiResult GetWfTask(int tId)
        {
            var repo = new WfTaskRepository();
            repo.Connect(st, "", "");
            var wf = repo.GetOne(tId);
            if (wf == null)
            {
                EchoError(repo);
            }
            return Api(new { Wft = new { wf.CanReturn, wf.CanBatchDealWi, wf.SaveRetData } });
        }

        /// <summary>
        /// Returns one page of finished work, in the same way as GetTodo. Here the query also
        /// reports realCols, which MakeDataPage uses, and the process-admin flag is passed to both
        /// queries.
        /// </summary>
        public ApiResult GetDone(string rtId = "", int tId = 0, int page = 1, int size = 0, string sort = "", int order = 0,
            string kw = "", int bid = 0, string grp = "", string filter = "", string likeFlds = "")
        {
            var total = 0;
            var headers = new Dictionary<string, object>();
            System.Data.DataTable dt = null;
            var realCols = "";
            object other = new { };
            if (string.IsNullOrEmpty(rtId))
            {
                var showField = Util.GetShowField(thisConn.m_oUserOption, "works", "");
                var repo = new cWorkItemRepo();
                repo.Connect(st, "", "");
                dt = Util.ToDataTable(repo.GetList(UserId, CESEnum_wiState.ESEnum_WiState_Done,
                    ref total, ref sort, size, page, showField,
                    (CESEnum_OrdType)order, "", Util.ToKeywordFilter(kw), thisConn.replacerId, bid, "",
                    thisConn.m_oUserOption, st.loginInfo.isProcessAdmin));
            }
            else
            {
                var showRtfNames = Util.GetShowField(thisConn.m_oUserOption, "work", "");
                var allTabs = GetTmpTables(rtId, tId);
                var tableName = allTabs[0].Name;
                headers.Add("tabs", allTabs.Select(t => new { Key = t.Id, Value = string.IsNullOrEmpty(t.Alias) ? t.Name : t.Alias }));
                var filterString = (string)null;

                var getDataObj = new cGetData();
                getDataObj.Connect(st, "", "");

                var repo = new cTmpRepo();
                repo.Connect(st, "", "");
                var tmpObj = repo.GetOne_Local(rtId, thisConn.localDBKey);
                if (repo.ErrNumber != 0)
                {
                    EchoError(repo);
                }
                //获取临时表属性
                if (!repo.GetProp_Local(thisConn.localDBKey, ref tmpObj))
                {
                    EchoError(repo);
                }
                bool hasIdent = false;
                bool hasSysUnit = false;
                bool hasProcState = false;
                string sTmp = "";
                allTabs.HasSpecialFld(ref hasIdent, ref hasSysUnit, ref hasProcState, ref sTmp, ref hasProcState, ref sTmp, ref hasProcState);
                var firstTab = allTabs[0];
                bool crosstab = firstTab.Style == CESEnum_TabStyle.ESEnum_TabStyle_CrossTab && firstTab.ShowType == CESEnum_CrossTabShowType.ESEnum_CrossTabShowType_CrossTab;
                if (crosstab)
                {
                    size = 0;
                }

                // GetData_done fills realCols through its ref argument. Unlike GetTodo, no record
                // of non-searchable tables is collected.
                var rs = getDataObj.GetData_done(rtId, allTabs,
                        tableName, tId, ref total, ref realCols, thisConn.m_oUserOption, size, page,
                        UserId, Util.ToGroupFilter(grp), filterString, showRtfNames,
                        Util.ToKeywordFilter(kw), crosstab ? "" : sort, crosstab ? 0 : (CESEnum_OrdType)order, likeFlds, st.loginInfo.isProcessAdmin
                        , "");
                if (rs == null)
                {
                    EchoError(getDataObj);
                }
                if (crosstab)
                {
                    dt = Util.ToDataTable_Cross(rs, allTabs[0]);
                    total = dt.Rows.Count;
                }
                else
                {
                    dt = Util.ToDataTable(rs, null, "");
                    dt = Util.AppendLinks(dt, st, allTabs[0],
                        tmpObj.Prop.ThumbShowInGrid, tmpObj.Prop.MouseEnterShowPic);
                }

                if (rs != null)
                {
                    rs.Dispose();
                }

                other = Util.Mixin(other, new
                {
                    CrossTab = crosstab,
                    StatisticPos = (int)firstTab.StatisticPos,
                    StatisticType = (int)firstTab.StatisticType,
                    HasOperFields = hasIdent || hasSysUnit,
                    ExportVisible = allTabs.bExportList,
                    ExportSysCols = tmpObj.Prop.ExportSysCol,
                    ShowGridThumb = tmpObj.Prop.ThumbShowInGrid,
                    QryThumbOfEnter = tmpObj.Prop.MouseEnterShowPic,
                    ForbiddenSearch = tmpObj.Prop.ForbiddenSearch,
                });
            }
            return Api(Util.Mixin(Util.Mixin(Util.MakeDataPage(dt, page, size, total, realCols), headers), other));
        }

        /// <summary>
        /// Pages the user's open work items. rtId and tId are accepted but not used in the query.
        /// </summary>
        public ApiResult GetDoing(string rtId = "", int tId = 0, int page = 1, int size = 0, string sort = "", int order = 0,
            string kw = "", int bid = 0)
        {
            var showField = Util.GetShowField(thisConn.m_oUserOption, "workings", "");
            var repo = new cWorkItemRepo();
            repo.Connect(st, "", "");
            var total = 0;
            // GetList takes the sort by ref, so a copy is passed and the parameter stays as the
            // client sent it.
            string sort2 = sort;
            var dt = Util.ToDataTable(repo.GetList(UserId, CESEnum_wiState.ESEnum_WiState_Open,
                ref total, ref sort2, size, page, showField,
                (CESEnum_OrdType)order, "", Util.ToKeywordFilter(kw), thisConn.replacerId,
                bid, "", thisConn.m_oUserOption, false));
            return Api(Util.MakeDataPage(dt, page, size, total, (List<string>)null));
        }

        /// <summary>
        /// Lists the template's tables for task tId as name and id pairs only.
        /// </summary>
        public ApiResult GetTabs(string rtId, int tId = 0)
        {
            var tabs = GetTmpTables(rtId, tId).Select(t => new
            {
                Name = t.Name,
                Id = t.Id,
            });
            return Api(tabs);
        }

        /// <summary>
        /// Returns one page of a single table's rows for case rcId and work item wiId. The table is
        /// chosen by tabId, or is the template's first table when tabId is 0. Thumbnails are always
        /// off in these link columns.
        /// </summary>
        public ApiResult GetDetail(string rtId, string rcId, string wiId, int tabId = 0, int page = 1, int size = 0, string sort = "", int order = 0)
        {
            var allTabs = GetTmpTables(rtId, 0);
            var total = 0;
            string realCols = "";
            var getDataObj = new cGetData();
            getDataObj.Connect(st, "", "");
            if (tabId != 0)
            {
                // A tabId that matches no table gives a null tab here, which is then handed to
                // GetData.
                var tab = allTabs.Where(m => m.Id == tabId).FirstOrDefault();
                var dt1 = Util.ToDataTable(getDataObj.GetData(tab, ref total, ref realCols, rcId, wiId, size, page, sort, (CESEnum_OrdType)order));
                dt1 = Util.AppendLinks(dt1, st, tab, false, false);
                return Api(Util.MakeDataPage(dt1, page, size, total, realCols));
            }
            else
            {
                var dt = Util.ToDataTable(getDataObj.GetData(allTabs[0], ref total, ref realCols, rcId, wiId, size, page, sort, (CESEnum_OrdType)order));
                dt = Util.AppendLinks(dt, st, allTabs[0], false, false);
                return Api(Util.MakeDataPage(dt, page, size, total, realCols));
            }
        }

        /// <summary>
        /// Fetches the process schedule of a work item: its XML layout, the current position,
        /// attributes and whether it has started.
        /// </summary>
        public ApiResult ProcessState(string wiId)
        {
            var repo = new cProcInstRepo();
            repo.Connect(st, "", "");
            var xml = "";
            var cur = "";
            var att = new Dictionary<string, string>();
            var started = false;
            if (!repo.GetSchedule(wiId, ref xml, ref cur, ref att, ref started))
            {
                EchoError(repo);
            }
            // The XML string is parsed into an XmlDocument so the response carries it as a
            // document and not as plain text.
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return Api(new { xml = doc, cur, att, started });
        }

        /// <summary>
        /// Builds the group tree for the template's first table, using the group field ids of that
        /// table as the columns to keep.
        /// </summary>
        public ApiResult GetGrp(string rtId, int tId = 0, int type = 0)
        {
            var all = GetTmpTables(rtId, 0);
            // A template with no tables gives an empty result instead of indexing into an empty
            // list.
            if (all.Count == 0)
            {
                return Api();
            }
            var dataRepo = new cGetData();
            dataRepo.Connect(st, "", "");
            var dt = Util.ToDataTable(dataRepo.GetGrpTree(all[0], UserId, type, tId, "", null), null, all[0].GrpFieldIds);
            if (dataRepo.ErrNumber != 0)
            {
                EchoError(dataRepo);
            }
            return Api(Util.MakeTree(dt));
        }

        /// <summary>
        /// Removes work items. When no list is posted, the single rcId and wiId pair is used
        /// instead.
        /// </summary>
        public ApiResult Delete(string rcId, string wiId, List<WiItemParam> wis, bool first = true)
        {
            if (wis == null || wis.Count == 0)
            {
                wis = new List<WiItemParam> { new WiItemParam { RcId = rcId, WiId = wiId } };
            }
            var repo = new cESM();
            repo.Connect(st, "", "");
            var retObj = new cSaveResult();
            // With first set, each case is marked open and its work item is passed to
            // RepearWorkItem. Otherwise only the case rcId is deleted through DeleteProc, and the
            // wis list is ignored.
            if (first)
            {
                var stateChecked = false;
                // The items are handled one at a time, and all of them write into the same retObj.
                foreach (var it in wis)
                {
                    if (!repo.MarkOpen(it.RcId, "", false, ref stateChecked))
                    {
                        EchoError(repo);
                    }
                    var strFailedWIs = "";
                    if (!repo.RepearWorkItem(it.WiId, ref strFailedWIs, ref retObj, true))
                    {
                        EchoError(repo);
                    }
                }
            }
            else
            {
                var retStr = "";
                if (!repo.DeleteProc(rcId, ref retStr, ref retObj, false, ""))
                {
                    EchoError(repo);
                }
            }
            return Api();
        }

        /// <summary>
        /// Releases work item wiId; rcId is not used.
        /// </summary>
        public ApiResult Release(string rcId, string wiId)
        {
            var repo = new cESM();
            repo.Connect(st, "", "");
            if (!repo.ReleaseWorkItem(wiId))
            {
                EchoError(repo);
            }
            return Api();
        }

        /// <summary>
        /// Checks the work item back in for case rcId with the first flag set, which is the
        /// opposite of the flag order CheckIn uses in BackWi and the batch CheckIn.
        /// </summary>
        public ApiResult Recover(string rcId, string wiId)
        {
            var repo = new cESM();
            repo.Connect(st, "", "");
            if (!repo.CheckIn(rcId, wiId, true, false))
            {
                EchoError(repo);
            }
            return Api();
        }

        /// <summary>
        /// Asks whether the next steps of wiId meet the NextStepsHasCom condition. This is done
        /// only for process admins and admins; everyone else gets false without any call.
        /// </summary>
        public ApiResult NextStepsHasCom(string wiId)
        {
            var repo = new cESM();
            repo.Connect(st, "", "");
            var res = false;
            if (st.loginInfo.isProcessAdmin || st.loginInfo.isAdmin)
            {
                res = repo.NextStepsHasCom(wiId);
            }
            return Api(new { res });
        }

        /// <summary>
        /// Sends a work item back. The case is marked open first, the template id is looked up from
        /// the case when missing, and then BatchBackWorkItem runs.
        /// </summary>
        public ApiResult BackWi(string rtId, string rcId, string wiId)
        {
            var repo = new cESM();
            repo.Connect(st, "", "");
            var checkOut = false;
            if (!repo.MarkOpen(rcId, wiId, false, ref checkOut))
            {
                EchoError(repo);
            }
            if (string.IsNullOrEmpty(rtId))
            {
                var rc = new cRepCaseRepo();
                rc.Connect(st, "", "");
                rtId = rc.GetOne(rcId).RtId;
            }

            var retdata = "";

            var saveResult = new cSaveResult { };

            if (!repo.BatchBackWorkItem(rtId, wiId, "", rcId, ref retdata, ref saveResult, 0))
            {
                // The error is captured before CheckIn, so the error reported is the one from the
                // back step and not the state CheckIn leaves on the repository.
                var errNumber = repo.ErrNumber;
                var errDescription = repo.ErrDescription;
                // When the back step fails, the case is checked in again to undo the MarkOpen
                // above, and only then is the original error reported.
                if (!repo.CheckIn(rcId, wiId, false, true))
                {
                    EchoError(repo);
                }
                EchoError(errNumber, errDescription);
            }
            return Api();
        }

        /// <summary>
        /// Undoes the last action on the work item through the web book repository, which takes the
        /// session in its constructor and needs no Connect call.
        /// </summary>
        public ApiResult Undo(string rcId, string wiId)
        {
            var repo = new WebBookRepo(st);
            if (!repo.Undo(rcId, wiId))
            {
                EchoError(repo);
            }
            return Api();
        }

        public ApiResult StopProc(string rcId, List<string> rcIds)
        {
            var repo = new cESM();
            repo.Connect(st, "", "");
            // When no list is posted, rcId alone is used. If rcId is empty as well, StopProc
            // receives an empty string.
            if (rcIds == null)
            {
                rcIds = new List<string>();
                if (!string.IsNullOrEmpty(rcId))
                {
                    rcIds.Add(rcId);
                }
            }
            // All case ids go to StopProc in one call as a comma-joined string, for example
            // "a,b,c".
            if (!repo.StopProc(string.Join(",", rcIds)))
            {
                EchoError(repo);
            }
            return Api();
        }

        public ApiResult DelProc(string rcId, List<string> rcIds)
        {
            var repo = new cESM();
            repo.Connect(st, "", "");
            var retStr = "";
            if (rcIds == null)
            {
                rcIds = new List<string>();
                if (!string.IsNullOrEmpty(rcId))
                {
                    rcIds.Add(rcId);
                }
            }
            var retObj = new cSaveResult();
            // Cases are deleted one per call, with shared retStr and retObj. An error is reported
            // at the first failure.
            foreach (var it in rcIds)
            {
                if (!repo.DeleteProc(it, ref retStr, ref retObj, false, ""))
                {
                    EchoError(repo);
                }
            }
            return Api();
        }
        public ApiResult SetLock(string rcId, List<string> rcIds)
        {
            if (rcIds == null)
            {
                // Without a list, rcId is wrapped as given, even when it is null or empty.
                rcIds = new List<string> { rcId };
            }

            var rcRepo = new cRepCaseRepo();
            rcRepo.Connect(st, "", "");
            foreach (var id in rcIds)
            {
                // Each case is locked in turn with OpenLock(id, -1, -1).
                if (!rcRepo.OpenLock(id, -1, -1))
                {
                    EchoError(rcRepo);
                }
            }
            return Api();
        }
        #endregion

        #region 签出 签入
        /// <summary>
        /// Checks out a batch of work items in one call. The posted list must not be null, since
        /// its ids are joined before any check.
        /// </summary>
        public ApiResult CheckOut(List<WiItemParam> wis)
        {
            var nowTime = DateTime.Now;
            // Both id lists are joined in the same item order, so the nth case id and the nth
            // work-item id belong together.
            var rcIds = string.Join(",", wis.Select(t => t.RcId));
            var wiIds = string.Join(",", wis.Select(t => t.WiId));
            var repo = new cESM();
            repo.Connect(st, "", "");
            // The current time and both id lists are passed by ref, so CheckOut can change them;
            // the changed values are not read afterwards.
            if (!repo.CheckOut(ref nowTime, false, ref rcIds, ref wiIds, false))
            {
                EchoError(repo);
            }
            return Api();
        }

        /// <summary>
        /// Checks a batch back in using comma-joined case and work-item ids in matching order.
        /// </summary>
        public ApiResult CheckIn(List<WiItemParam> wis)
        {
            var rcIds = string.Join(",", wis.Select(t => t.RcId));
            var wiIds = string.Join(",", wis.Select(t => t.WiId));
            var repo = new cESM();
            repo.Connect(st, "", "");
            if (!repo.CheckIn(rcIds, wiIds, false, true))
            {
                EchoError(repo);
            }
            return Api();
        }
        #endregion

        #region 弹出列表
        //创建本地表数据缓存
        private List<StdTreeItemParam> CreateTreeFromLocal(int treeId)
        {
            // Reads the k, v and fk columns of the local table "Tree_<id>" and shapes them into a
            // tree. The table must already be filled by CreateLocalData, as PopList and PopTree do
            // just before calling this.
            var dt = Util.ToDataTable(thisConn.localDba.SelectTable("Tree_" + treeId.ToString(), "k,v,fk"));
            return Util.MakeTree(dt, "k", "v", "fk");
        }

        /// <summary>
        /// Turns a filter key into the cached filter XML. Only keys starting with "filter:" are
        /// looked up. Any other key, or a key with no cached value, gives an empty string.
        /// </summary>
        protected string GetFilter(string key)
        {
            string filterStr = null;
            if (key.StartsWith("filter:"))
            {
                filterStr = Cache.Get<string>(key);
            }
            if (!string.IsNullOrEmpty(filterStr))
            {
                return filterStr;
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns one page of a standard pop-up list. It also returns column metadata, the field
        /// mapping that says which list column fills which form field, and a group tree or standard
        /// tree when the list is grouped.
        /// </summary>
        public ApiResult PopList(int stdId, int size = 20, int page = 1, string grp = "", string filter = "", string kw = "",
            string sort = "", CESEnum_OrdType order = CESEnum_OrdType.ESEnum_OrdType_None, string listFill = "",
            string rtId = "", int fldId = 0)
        {
            if (!string.IsNullOrEmpty(filter))
            {
                // The client sends the key that SetStdListFilter returned. Here the key is
                // replaced by the stored XML before it is turned into a condition.
                filter = GetFilter(filter);
            }
            var repo = new ESStdListRepo();
            repo.Connect(st, "", "");
            var stdList = repo.GetOne(stdId);
            if (stdList == null)
            {
                EchoError(repo);
            }

            object meta = new
            {
                NoPage = stdList.NoPage,
                Group = stdList.GrpType == CESEnum_ListGrpType.ESEnum_ListGrpType_Fld,
                Tree = stdList.GrpType == CESEnum_ListGrpType.ESEnum_ListGrpType_StdList,
                Multi = stdList.RepeatSel,
                QryType = stdList.QryType,
                ThumbShowInGrid = stdList.ThumbShowInGrid,
                ShowThumbWhenMouseEnter = stdList.MouseEnterShowPic
            };

            var total = 0;

            string fill;
            // With both a field id and a template id, the fill mapping comes from that field's
            // standard-list setting for stdId in the template. Otherwise it is the listFill sent
            // by the client.
            if (fldId > 0 && !string.IsNullOrEmpty(rtId))
            {
                var rtRepo = new ESRtTableRepo();
                rtRepo.Connect(st, "", "");
                fill = rtRepo.GetAll(rtId)
                    .Where(t => t.Fields.Exists(f => f.Id == fldId))
                    .FirstOrDefault()
                    .Fields.Where(f => f.Id == fldId)
                    .FirstOrDefault()
                    .FldStdList.Where(t => t.StdId == stdId)
                    .FirstOrDefault()
                    .ListFill;
            }
            else
            {
                fill = listFill;
            }

            // With no mapping, the first field marked IsReturnText is used, or else the list's
            // first field, and it is mapped to fldId. For example, field 12 with fldId 5 gives
            // "12->5".
            if (string.IsNullOrEmpty(fill))
            {
                var defField = stdList.GetStdFlds().Where(f => f.IsReturnText).FirstOrDefault();
                if (defField == null)
                {
                    defField = stdList.GetStdFlds().FirstOrDefault();
                }
                fill = $"{defField.FldId}->{fldId}";
            }

            // Each "from->to" pair, with an optional ":1" after the from id, becomes one Zips
            // entry. For example, "12:1->5,3->8" gives {12,5} and {3,8}.
            var zips = Regex.Matches(fill, @"(?<f>\d+)(?<l>(\:1)?)->(?<t>\d+)").Cast<Match>().Select(m => new
            {
                From = int.Parse(m.Result("${f}")),
                To = int.Parse(m.Result("${t}")),
            });

            var cols = stdList.GetStdFlds().Select(t => new
            {
                Id = t.FldId,
                Name = string.IsNullOrEmpty(t.DispName) ? t.FldName : t.DispName,
                BaseType = t.BaseType,
            });

            meta = Util.Mixin(meta, new
            {
                Zips = zips,
                Cols = cols
            });

            // Group and filter strings are turned into conditions against the list's own fields
            // before the paged query runs.
            var rs = repo.Execute(stdList, ref total, size, page, Util.ToGrpCond(grp, stdList), Util.ToFilterCond(filter, stdList),
                Util.ToKeywordFilter(kw), sort, order);
            if (rs == null)
            {
                EchoError(repo);
            }

            // Display names of hidden fields go to MakeDataPage, so those columns can be left out
            // on the client.
            var hidden = stdList.GetStdFlds().Where(t => t.Hidden).Select(t => string.IsNullOrEmpty(t.DispName) ? t.FldName : t.DispName).ToList();
            var tmpSql = Util.ToDataTable(rs);

            // Visible fields of base type 6 or 7 get link columns. When there are none, the table
            // is left as it is.
            var waterFallIds = stdList.GetStdFlds().Where(f => !f.Hidden && (f.BaseType == 6 || f.BaseType == 7)).Select(f => f.FldId).ToList();
            if (waterFallIds.Count() > 0)
            {
                tmpSql = Util.AppendLinks(tmpSql, st, stdList.GetStdFlds(), waterFallIds, stdList.ThumbShowInGrid, stdList.MouseEnterShowPic);
            }
            Util.AppendFmt(tmpSql, st, stdList);
            object pageData = Util.MakeDataPage(tmpSql, page, size, total, hidden);
            if (stdList.HasGrp)
            {
                // The group query runs over the whole list with no filters. Its result feeds the
                // group tree separately from the paged rows.
                var grpRs = repo.ExecuteGrp(stdList, 0, 1, null, "", "", "");
                var dt = Util.ToDataTable(grpRs);
                // The loop runs from the last column to the first so that RemoveAt does not shift
                // the columns still to be checked. Group columns are renamed to "F" plus the field
                // id, matched to display names without regard to case, and all other columns are
                // dropped.
                for (int i = dt.Columns.Count - 1; i >= 0; i--)
                {
                    var it = stdList.GetStdFlds().Where(t => string.Equals(t.DispName, dt.Columns[i].ColumnName, StringComparison.OrdinalIgnoreCase) && t.IsGrp).FirstOrDefault();
                    if (it == null)
                    {
                        dt.Columns.RemoveAt(i);
                    }
                    else
                    {
                        dt.Columns[i].ColumnName = "F" + it.FldId;
                    }
                }
                pageData = Util.Mixin(pageData, new
                {
                    Tree = Util.MakeTree(dt)
                });
            }
            else if (stdList.GrpType == CESEnum_ListGrpType.ESEnum_ListGrpType_StdList)
            {
                // The tree comes from the first field with a TreeId. Its data is written to local
                // storage first, because CreateTreeFromLocal reads from there.
                var treeFld = stdList.GetStdFlds().Where(f => f.TreeId != 0).FirstOrDefault();
                var treeRepo = new ESStdTreeRepo();
                treeRepo.Connect(st, "", "");
                var stdTree = treeRepo.GetOne(treeFld.TreeId);
                if (!treeRepo.CreateLocalData(thisConn.localDBKey, stdTree, ref total, "", "", thisConn.localDba))
                {
                    EchoError(treeRepo);
                }

                // NoOtherVal is true for single-table trees or when the field has no tree field id
                // set.
                pageData = Util.Mixin(pageData, new
                {
                    Tree = CreateTreeFromLocal(stdTree.Id),
                    RtfId = treeFld.FldId,
                    LeafOnly = stdTree.LeafOnly,
                    NoOtherVal = stdTree.Style == CESEnum_TreeStyle.ESEnum_TreeStyle_SingleTbl || treeFld.TreeFldId == 0
                });
            }

            return Api(Util.Mixin(pageData, new
            {
                StdName = stdList.Name,
                Meta = meta
            }));
        }

        #region filter
        /// <summary>
        /// Collects parameter ids from a spec XML. It takes the first run of digits in the
        /// paramname of each param with paramsymbol 7, then the id attribute of each field under
        /// rtts/t.
        /// </summary>
        private List<string> GetSpecPara(string spec)
        {
            var paraIds = new List<string>();
            var doc = new XmlDocument();
            doc.LoadXml(spec);
            var nodes = doc.SelectNodes(@"//params/param[@paramsymbol=7]");
            foreach (XmlNode node in nodes)
            {
                paraIds.Add(Regex.Match(Util.GetAttribute(node, "paramname"), @"\d+").Value);
            }
            var fldNodes = doc.SelectNodes(@"//rtts/t/f");
            foreach (XmlNode node in fldNodes)
            {
                paraIds.Add(Util.GetAttribute(node, "id"));
            }
            return paraIds;
        }
        /// <summary>
        /// Rebuilds the condition list of a stored filter for the client. OP is 1 when the stored
        /// operator is "and" and 0 otherwise. RDF and Size are always empty or zero here.
        /// </summary>
        public ApiResult GetStdListFilter(string filter = "")
        {
            string rdf = "";
            string op = "";
            int size = 0;
            string extra = "";
            List<Dictionary<string, object>> conds = new List<Dictionary<string, object>>();
            if (!string.IsNullOrEmpty(filter))
            {
                extra = GetFilter(filter);
                if (!string.IsNullOrEmpty(extra))
                {
                    XmlDocument xd = new XmlDocument();
                    xd.LoadXml(extra);
                    var x = (System.Xml.XmlElement)xd.SelectSingleNode("//filter");
                    op = x.GetAttribute("op");
                    foreach (XmlElement it in xd.SelectNodes("//cond"))
                    {
                        x = it;
                        Dictionary<string, object> cond = new Dictionary<string, object>();
                        // The ids must be integers: the rttId and rtfId attributes are parsed with
                        // int.Parse, and each cond gives back the client operator op1 and both
                        // values.
                        cond.Add("tid", int.Parse(x.GetAttribute("rttId")));
                        cond.Add("fid", int.Parse(x.GetAttribute("rtfId")));
                        cond.Add("op", x.GetAttribute("op1"));
                        cond.Add("val", x.GetAttribute("v1"));
                        cond.Add("val2", x.GetAttribute("v2"));
                        conds.Add(cond);
                    }
                }
            }
            var data = new { RDF = rdf, OP = op == "and" ? 1 : 0, Size = size, Conds = conds };
            return Api(new { Data = data });
        }
        #endregion

        #region 标识陈述打开
        public ApiResult MakeOpen(string rcId, string wiId, bool @readonly = false)
        {
            var repo = new cESM();
            repo.Connect(st, "", "");
            var stateChecked = false;
            if (!repo.MarkOpen(rcId, wiId, @readonly, ref stateChecked))
            {
                EchoError(repo);
            }
            return Api();
        }
        //自定义的筛选条件只想做缓存
        public ApiResult SetStdListFilter(string filter, int stdId, int op, List<Dictionary<string, string>> data)
        {
            var repo = new ESStdListRepo();
            repo.Connect(st, "", "");
            var stdList = repo.GetOne(stdId);
            if (stdList == null)
            {
                EchoError(repo);
            }
            var flds = stdList.GetStdFlds();
            var doc = new XmlDocument();
            var x = doc.CreateElement("filter");
            x.SetAttribute("op", op == 1 ? "and" : "or");
            foreach (var it in data)
            {
                var rtf = flds.Where(t => t.FldId == int.Parse(it["fid"])).FirstOrDefault();
                var e = doc.CreateElement("cond");
                // Every condition refers to the list's data source table. The mapped operator goes
                // in op, and the operator text sent by the client is kept in op1 so
                // GetStdListFilter can return it.
                e.SetAttribute("rttId", stdList.Ds.DtId.ToString());
                e.SetAttribute("rtTName", stdList.Ds.DtName);
                e.SetAttribute("rtfId", it["fid"]);
                e.SetAttribute("rtfName", rtf.FldName);
                e.SetAttribute("op", Util.GetOp(it["op"]).ToString());
                e.SetAttribute("op1", it["op"]);
                e.SetAttribute("type", "0");
                e.SetAttribute("itemData", "0");
                e.SetAttribute("v1", it["val"]);
                e.SetAttribute("v2", it["val2"]);
                // For base type 3 with =, >, <, >= or <=, v2 is overwritten with the first value,
                // so both bounds are the same.
                if (rtf.BaseType == 3)
                {
                    if (it["op"] == "=" || it["op"] == ">" || it["op"] == "<" || it["op"] == ">=" || it["op"] == "<=")
                    {
                        e.SetAttribute("v2", it["val"]);
                    }
                }
                x.AppendChild(e);
            }
            // The key is the MD5 of the XML text, so identical filters share a single cache entry.
            // The "filter:" prefix is what GetFilter checks for.
            var key = "filter:" + Util.Md5(x.OuterXml);
            Cache.Set(key, x.OuterXml);
            return Api(new { key = key });
        }
        #endregion

        #region 弹出树
        /// <summary>
        /// Returns a standard tree for a pop-up. Its data is first written to local storage and
        /// then read back as a tree, with fixed metadata that turns off paging, grouping and
        /// multi-select.
        /// </summary>
        public ApiResult PopTree(int stdId)
        {
            var repo = new ESStdTreeRepo();
            repo.Connect(st, "", "");
            var stdTree = repo.GetOne(stdId);
            if (stdTree == null)
            {
                EchoError(repo);
            }
            int ncount = 0;
            if (!repo.CreateLocalData(thisConn.localDBKey, stdTree, ref ncount, "", "", thisConn.localDba))
            {
                EchoError(repo);
            }
            return Api(new
            {
                Title = stdTree.Name,
                Data = CreateTreeFromLocal(stdTree.Id),
                Meta = new
                {
                    NoPage = false,
                    Group = false,
                    Tree = false,
                    Multi = false,
                    RtfId = 0,
                    Style = stdTree.Style,
                    LeafOnly = stdTree.LeafOnly,
                    SplitChar = stdTree.SplitChar
                }
            });
        }
        #endregion
        #endregion

        #region 工作项处理
        /// <summary>
        /// Lists the fields a user can fill in for task tId, with the name-list values they need.
        /// When rtId is empty, the template is taken from the task.
        /// </summary>
        public ApiResult GetWiFlds(string rtId, int tId)
        {
            var repo = new cWorkflowRepo();
            repo.Connect(st, "", "");
            var allShowFlds = repo.GetAllOfWft(tId, rtId);
            if (allShowFlds == null)
            {
                EchoError(repo);
            }

            if (string.IsNullOrEmpty(rtId))
            {
                var wft = repo.GetOneTask(tId);
                if (wft == null)
                {
                    EchoError(repo);
                }
                rtId = wft.RtId;
            }

            var allTabs = GetTmpTables(rtId, tId);
            var stds = new Dictionary<int, object>();
            var data = new List<InputFldParam>();
            foreach (var it in allShowFlds)
            {
                // A field is dropped if it is not editable, virtual or hidden, or if its table is
                // missing, hidden or not a form. It is also dropped if the field cannot be found
                // or is an identity or process-state field.
                if (!it.Editable || it.IsVirtual || it.Hidden)
                {
                    continue;
                }
                var tab = allTabs.Where(t => t.Name == it.DtName).FirstOrDefault();
                if (tab == null || tab.Hidden || tab.Style != CESEnum_TabStyle.ESEnum_TabStyle_Form)
                {
                    continue;
                }
                var fld = tab.Fields.Find(t => t.Id == it.RtfId);
                if (fld == null || fld.IsIdentity || fld.StdType == CESEnum_StdType.ESEnum_StdType_ProcessState)
                {
                    continue;
                }
                var sysVal = "";
                if (fld.StdType == CESEnum_StdType.ESEnum_StdType_SystemVar)
                {
                    // System-variable fields are given their current value as a string so the
                    // client can show it ahead of time.
                    sysVal = GetSysVar(fld.StdId).ToString();
                }
                // Each name-list standard is run once per StdId, even when several fields use it.
                // The results are returned in NameListStds keyed by that id.
                if (fld.StdType == CESEnum_StdType.ESEnum_StdType_NameList && !stds.ContainsKey(fld.StdId))
                {
                    stds.Add(fld.StdId, ExecStd(CESEnum_StdType.ESEnum_StdType_NameList, fld.StdId).data);
                }
                data.Add(new InputFldParam
                {
                    Id = it.RtfId,
                    Name = string.IsNullOrEmpty(fld.Alias) ? fld.Name : fld.Alias,
                    NotNull = fld.NotNull,
                    Mia = fld.StdMia,
                    StdType = fld.StdType,
                    StdId = fld.StdId,
                    BaseType = fld.BaseType,
                    Val = sysVal,
                });
            }
            return Api(new { Tmps = data, NameListStds = stds, RtId = rtId });
        }
        /// <summary>
        /// Handles a batch of work items in one call. The parameters are serialized to XML, and the
        /// case and work-item ids are joined in matching order. isBack is passed on to DealWis.
        /// </summary>
        public ApiResult DoWis(BatchDoWiParam dowi, bool isBack = false)
        {
            var xml = dowi.ToXml();
            var rcIds = string.Join(",", dowi.Items.Select(t => t.RcId));
            var wiIds = string.Join(",", dowi.Items.Select(t => t.WiId));
            var repo = new WebBookRepo(st);
            if (!repo.DealWis(dowi.RtId, rcIds, wiIds, xml, isBack))
            {
                EchoError(repo);
            }
            return Api();
        }
        #endregion

        #region 待办数
        /// <summary>
        /// Adds up the pending counts in the user's to-do tree. With unread set, each node's
        /// ReadCount is subtracted first. For example, counts 5 and 3 with read counts 2 and 0 give
        /// 6.
        /// </summary>
        public ApiResult GetTodoNum(bool unread = false, int bId = 0)
        {
            var Repo = new cMenuRepo();
            Repo.Connect(st, "", "");
            var m_oMenus = Repo.GetWiTree(UserId, CESEnum_wiState.ESEnum_WiState_NotDone, st.loginInfo.agentId, 0, "", "", bId);
            if (Repo.ErrNumber != 0)
            {
                EchoError(Repo);
            }
            var todoCount = 0;
            foreach (var it in m_oMenus)
            {
                if (unread)
                {
                    // MenuPath holds the node's count as text and must parse as an integer, or the
                    // request fails.
                    todoCount += int.Parse(it.MenuPath) - it.ReadCount;
                }
                else
                {
                    todoCount += int.Parse(it.MenuPath);
                }
            }
            return Api(new { todoCount });
        }
        #endregion

        #region 设置已读
        /// <summary>
        /// Marks pending work as read, split the same way as GetTodo: with no rtId over the general
        /// to-do list, otherwise over the template's first table for task tId. lastWi is passed on
        /// in both cases.
        /// </summary>
        public ApiResult SetRead(string rtId = "", int tId = 0, string kw = "",
           string grp = "", string filter = "", string lastWi = "")
        {
            if (string.IsNullOrEmpty(rtId))
            {
                var showField = Util.GetShowField(thisConn.m_oUserOption, "workings", "");
                var repo = new cWorkItemRepo();
                repo.Connect(st, "", "");
                repo.SetRead(UserId, Util.ToKeywordFilter(kw), thisConn.replacerId, 0, lastWi);
            }
            else
            {
                var showRtfNames = Util.GetShowField(thisConn.m_oUserOption, "working", "");
                var allTabs = GetTmpTables(rtId, tId);
                var tableName = allTabs[0].Name;
                var filterString = (string)null;

                var getDataObj = new cGetData();
                getDataObj.Connect(st, "", "");

                // The grouping and keyword filters go through the same conversions as in GetTodo,
                // so read marking follows the rows the user was shown. The sort is passed as an
                // empty string.
                getDataObj.SetRead_todo(rtId, allTabs,
                        tableName, tId, thisConn.m_oUserOption,
                        UserId, Util.ToGroupFilter(grp), filterString, showRtfNames,
                        Util.ToKeywordFilter(kw), "", lastWi);
            }
            return Api();
        }
        #endregion
    }
}
