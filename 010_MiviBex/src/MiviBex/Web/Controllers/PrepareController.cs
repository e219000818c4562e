/*
 * Serves the data-preparation designer: Index and Design render full pages after checking the
 * session cached by ES_SesLogBLL, and the other actions return partial views for one table at a
 * time. Each action reads its ids from the request, converts them with ConvertHelper.ToInt32, and
 * loads the ES_BITableModel through ES_BITableBLL.Get. Results reach the views only through
 * ViewBag, so each partial view depends on the exact ViewBag keys set here. Relation, filter and
 * field panels are built from the table's nodes, node groups and relations, all stored per
 * TableId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using MiviBex.BLL;
using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.Web.Controllers
{
    /// <summary>
    /// Derives from BaseAuthController, whose BaseInfo supplies the current UserModel and UID used
    /// by the actions below.
    /// </summary>
    public class PrepareController : BaseAuthController
    {
        #region 设计
        /// <summary>
        /// The session check runs first, so BaseInfo.UserModel reaches the permission test only
        /// once a cached session exists; users who are neither design admins nor pass
        /// CheckDataAnalysis get the shared message page instead.
        /// </summary>
        public ActionResult Index()
        {
            if (ES_SesLogBLL.GetByCache() == null)
            {
                ViewBag.Msg = LangHelper.GetString("R65521", "没有登录，无法查阅报表");
                return View("~/Views/Help/Msg.cshtml");
            }

            //是否有设计权限
            if (!ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel) && !ES_SesLogBLL.CheckDataAnalysis(this.BaseInfo.UserModel))
            {
                ViewBag.Msg = LangHelper.GetString("R65536", "缺少数据设计的权限");
                return View("~/Views/Help/Msg.cshtml");
            }

            // The user agent decides both the view name and whether the table tree is built: on a
            // mobile client ZNodes is never set, so IndexPad must not rely on it.
            ViewBag.IsMobile = CommonHelper.IsMoblie(Request.UserAgent);
            if (!ViewBag.IsMobile)
            {
                ViewBag.ZNodes = ES_BITableBLL.GetZNode(BaseInfo.UserModel);
            }

            // IsAdmin is evaluated again rather than taken from the check above, so the view gets
            // the real admin flag even when access came through CheckDataAnalysis.
            ViewBag.IsAdmin = ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel);
            ViewBag.User = BaseInfo.UserModel;

            return View(ViewBag.IsMobile ? "IndexPad" : "IndexPC");
        }
        /// <summary>
        /// Returns the table panel; when the id matches no table, _Table is still returned with
        /// none of these ViewBag values set, so the view must tolerate their absence.
        /// </summary>
        public ActionResult GetTable()
        {
            var tableId = ConvertHelper.ToInt32(Request["tableId"]);
            var model = ES_BITableBLL.Get(new ES_BITableModel() { TableId = tableId });

            if (model != null)
            {
                ViewBag.BITable = model;
                ViewBag.DesignAclList = ES_DtDesignAclBLL.GetList(new ES_DtDesignAclModel() { TableId = tableId });
                ViewBag.DAUserList = ES_UserBLL.GetDAUserList();
                ViewBag.UserModel = ES_UserBLL.GetUserById(BaseInfo.UID);

                // Only tables with a data view are queried; a blank one leaves ViewBag.Table unset
                // while the rest of the panel still loads.
                if (!string.IsNullOrWhiteSpace(model.DataView))
                {
                    var errMsg = "";
                    // DataView is rewritten through ToSqlTop(100) on this loaded model before
                    // GetTable runs it, so the preview runs the rewritten text rather than the
                    // stored view.
                    model.DataView = model.DataView.ToSqlTop(100);
                    ViewBag.Table = ES_BITableBLL.GetTable(model, BaseInfo.UserModel, ref errMsg);
                    // GetTable reports failure through errMsg rather than by its return value; any
                    // non-blank text replaces the whole panel with _Msg.
                    if (!string.IsNullOrWhiteSpace(errMsg))
                    {
                        ViewBag.Msg = errMsg;
                        return PartialView("_Msg");
                    }
                }
            }

            return PartialView("_Table");
        }
        /// <summary>
        /// Lists the logic entries of one table from GetLogicList; an unknown id yields _Logic with
        /// neither BITable nor LogicList set.
        /// </summary>
        public ActionResult LoadLogic()
        {
            var tableId = ConvertHelper.ToInt32(Request["tableId"]);
            var model = ES_BITableBLL.Get(new ES_BITableModel() { TableId = tableId });

            if (model != null)
            {
                ViewBag.BITable = model;
                ViewBag.LogicList = ES_BITableLogicBLL.GetLogicList(model);
            }

            return PartialView("_Logic");
        }
        public ActionResult LoadLogicFld()
        {
            var tableId = ConvertHelper.ToInt32(Request["tableId"]);
            var desTableId = ConvertHelper.ToInt32(Request["desTableId"]);
            var model = ES_BITableBLL.Get(new ES_BITableModel() { TableId = tableId });

            if (model != null)
            {
                ViewBag.SrcBITable = model;
                // With a positive target id the panel gets both tables side by side; without one
                // it gets the user's table tree instead so a target can be picked.
                if (desTableId > 0)
                {
                    ViewBag.DesBITable = ES_BITableBLL.Get(new ES_BITableModel() { TableId = desTableId });

                }
                else
                {
                    ViewBag.ZNodes = ES_BITableBLL.GetZNode(BaseInfo.UserModel);
                }
            }
            return PartialView("_LogicFld");
        }
        /// <summary>
        /// Builds the list of fields still waiting for a logic mapping between a source and a
        /// target table.
        /// </summary>
        public ActionResult WaitLogicFld()
        {
            var tableId = ConvertHelper.ToInt32(Request["tableId"]);
            var desTableId = ConvertHelper.ToInt32(Request["desTableId"]);
            // desModel starts as an empty model, so GetWaitLogicFld receives an empty target
            // rather than null when no target is requested; it is replaced only when the source
            // exists and desTableId is positive.
            var desModel = new ES_BITableModel();
            var srcModel = ES_BITableBLL.Get(new ES_BITableModel() { TableId = tableId });
            if (srcModel != null && desTableId > 0)
            {
                desModel = ES_BITableBLL.Get(new ES_BITableModel() { TableId = desTableId });
            }
            ViewBag.SrcBITable = srcModel;
            ViewBag.DesBITable = desModel;
            ViewBag.Logic = ES_BITableLogicBLL.GetWaitLogicFld(srcModel, desModel);

            return PartialView("_WaitFld");
        }

        #region 关系设计
        /// <summary>
        /// Builds the relation designer page for one table: its nodes, node groups and relations
        /// are each loaded by TableId, followed by the user's guide settings and a table tree.
        /// </summary>
        public ActionResult Design()
        {
            if (ES_SesLogBLL.GetByCache() == null)
            {
                ViewBag.Msg = LangHelper.GetString("R65521", "没有登录，无法查阅报表");
                return View("~/Views/Help/Msg.cshtml");
            }

            var tableId = ConvertHelper.ToInt32(Request["tableId"]);
            var model = ES_BITableBLL.Get(new ES_BITableModel() { TableId = tableId });
            if (model != null)
            {
                ViewBag.BITable = model;
                ViewBag.TableReNodeList = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel() { TableId = tableId });
                ViewBag.TableReGroupList = ES_BITableReGroupBLL.GetList(new ES_BITableReGroupModel() { TableId = tableId });
                ViewBag.TableRelationList = ES_BITableRelationBLL.GetList(new ES_BITableRelationModel() { TableId = tableId });

                #region 引导
                var guideModel = ES_BIGuideBLL.Get(new ES_BIGuideModel() { UserId = BaseInfo.UID });
                // A user's first visit creates a guide record with both guides switched on; the
                // value returned by Add is stored as its UserId before the model reaches the view.
                if (guideModel == null)
                {
                    guideModel = new ES_BIGuideModel() { UserId = BaseInfo.UID, ShowDesignGuide = true, ShowGuide = true };
                    guideModel.UserId = ES_BIGuideBLL.Add(guideModel);
                }
                ViewBag.Guide = guideModel;
                #endregion

                var allTable = ES_BITableLogicBLL.GetListByTableId(tableId);

                // The tree here is built with the tables returned by GetListByTableId for this
                // table, unlike the single-argument call in Index.
                ViewBag.ZNodes = ES_BITableBLL.GetZNode(BaseInfo.UserModel, allTable);
            }

            return View("Design");
        }
        #endregion


        /// <summary>
        /// Both tables must exist; the current table's FieldList is then narrowed in memory to
        /// fields whose SrcReNodeId equals the nodeId parameter, e.g. nodeId=3 keeps only fields
        /// taken from node 3.
        /// </summary>
        public ActionResult LoadFldFind()
        {
            var tableId = ConvertHelper.ToInt32(Request["tableId"]);
            var findTableId = ConvertHelper.ToInt32(Request["findTableId"]);
            var model = ES_BITableBLL.Get(new ES_BITableModel() { TableId = tableId });
            var findModel = ES_BITableBLL.Get(new ES_BITableModel() { TableId = findTableId });
            var srcReNodeId = ConvertHelper.ToInt32(Request["nodeId"]);

            if (model != null && findModel != null)
            {
                model.FieldList = model.FieldList.Where(o => o.SrcReNodeId == srcReNodeId).ToList();
                ViewBag.BITable = model;
                ViewBag.FindTable = findModel;
            }
            return PartialView("_DgnFldFind");
        }
        public ActionResult LoadFilter()
        {
            var tableId = ConvertHelper.ToInt32(Request["tableId"]);
            // groupId arrives as an element id such as "groupId_12"; stripping the prefix gives
            // 12, and the null-coalesce keeps Replace from running on a missing parameter.
            var groupId = ConvertHelper.ToInt32((Request["groupId"] ?? "").Replace("groupId_", ""));
            var formula = ConvertHelper.ToInt32(Request["formula"]);
            var model = ES_BITableBLL.Get(new ES_BITableModel() { TableId = tableId });

            if (model != null)
            {
                // A positive formula flag switches to the calculated-field filter: the tree comes
                // from the table's own fields, and the condition is read from one field's formula
                // instead of from a group or the table.
                if (formula > 0)
                {
                    ViewBag.ZNodes = ES_BITableBLL.GetZNodeWithFldByTableId(model.TableId);
                    var tfid = ConvertHelper.ToInt32(Request["tfid"]);
                    if (tfid > 0)
                    {
                        var tFld = model.FieldList.FirstOrDefault(o => o.TableFldId == tfid);
                        ViewBag.TFld = tFld;
                        // CalFormula keeps the filter condition before a "$$$$" separator, so
                        // "A>1$$$$SUM(B)" yields "A>1"; Regex.Escape is needed because $ is an end
                        // anchor in a pattern. A formula without the separator leaves FilterCond
                        // unset.
                        if (tFld.CalFormula.Contains("$$$$"))
                        {
                            ViewBag.FilterCond = System.Text.RegularExpressions.Regex.Split(tFld.CalFormula, Regex.Escape("$$$$"), RegexOptions.IgnoreCase)[0];
                        }
                    }
                }
                else
                {
                    // Without the formula flag, a positive group id shows that group's stored
                    // condition and a tree of its fields; otherwise the table's own condition and
                    // fields are used.
                    if (groupId > 0)
                    {
                        var group = ES_BITableReGroupBLL.Get(new ES_BITableReGroupModel() { GroupId = groupId });
                        if (group != null)
                        {
                            ViewBag.FilterCond = group.FilterCond;
                        }

                        ViewBag.ZNodes = ES_BITableBLL.GetZNodeWithFldByGroupId(groupId);

                    }
                    else
                    {
                        ViewBag.ZNodes = ES_BITableBLL.GetZNodeWithFldByTableId(tableId);
                        ViewBag.FilterCond = model.FilterCond;
                    }
                }
                ViewBag.BITable = model;
            }
            return PartialView("_DgnFilter");
        }
        /// <summary>
        /// Fills the relation editor with candidate source and target tables, either for a saved
        /// relation (reId &gt; 0) or for a new one described by the srcId, desId and reType
        /// parameters.
        /// </summary>
        public ActionResult LoadRelation()
        {
            var tableId = ConvertHelper.ToInt32(Request["tableId"]);
            var reId = ConvertHelper.ToInt32(Request["reId"]);
            var model = ES_BITableBLL.Get(new ES_BITableModel() { TableId = tableId });

            if (model != null)
            {
                var aclAllTableReNodes = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel() { TableId = model.TableId });

                var allRe = ES_BITableRelationBLL.GetList(new ES_BITableRelationModel() { TableId = model.TableId });
                // Relations are sorted by ReId so that each FirstOrDefault below picks the
                // earliest relation starting or ending at a node.
                var allReOrder = allRe.OrderBy(o => o.ReId);

                ViewBag.BITable = model;

                if (reId > 0)
                {
                    var relation = ES_BITableRelationBLL.Get(new ES_BITableRelationModel() { ReId = reId });
                    ViewBag.TableRelation = relation;
                    ViewBag.TableReFldList = ES_BITableReFldBLL.GetList(new ES_BITableReFldModel() { ReId = reId });

                    var srcList = new List<ES_BITableModel>();
                    var srcReNodeList = new List<ES_BITableReNodeModel>();
                    // For a group end, all nodes of the group are candidates unless one is the
                    // left node of an earliest relation of type Only; the loop then narrows the
                    // list to that node and stops. Example: group 4 holds nodes 10 and 11, and the
                    // earliest relation with LNodeId 11 is Only, so only node 11 remains.
                    if (relation.LGroupId > 0)
                    {
                        srcReNodeList = aclAllTableReNodes.Where(o => o.GroupId == relation.LGroupId).ToList();
                        foreach (var node in srcReNodeList)
                        {
                            var re = allReOrder.FirstOrDefault(o => o.LNodeId == node.NodeId);
                            if (re != null && re.ReType == (int)EnumHelper.TableRelationType.Only)
                            {
                                // The break must follow Clear and Add at once, since continuing
                                // the foreach over the changed list would throw
                                // InvalidOperationException.
                                srcReNodeList.Clear();
                                srcReNodeList.Add(node);
                                break;
                            }
                        }
                    }
                    else
                    {
                        srcReNodeList = aclAllTableReNodes.Where(o => o.NodeId == relation.LNodeId).ToList();
                    }
                    // Each chosen node is mapped to its own table through NodeTableId, one Get
                    // call per node, keeping the node order.
                    foreach (var node in srcReNodeList)
                    {
                        srcList.Add(ES_BITableBLL.Get(new ES_BITableModel() { TableId = node.NodeTableId }));
                    }
                    ViewBag.SrcList = srcList;

                    var desList = new List<ES_BITableModel>();
                    var desReNodeList = new List<ES_BITableReNodeModel>();
                    // The target end mirrors the source end but matches on RNodeId, so a group
                    // narrows to the node that is the right end of an earliest Only relation.
                    if (relation.RGroupId > 0)
                    {
                        desReNodeList = aclAllTableReNodes.Where(o => o.GroupId == relation.RGroupId).ToList();
                        foreach (var node in desReNodeList)
                        {
                            var re = allReOrder.FirstOrDefault(o => o.RNodeId == node.NodeId);
                            if (re != null && re.ReType == (int)EnumHelper.TableRelationType.Only)
                            {
                                desReNodeList.Clear();
                                desReNodeList.Add(node);
                                break;
                            }
                        }
                    }
                    else
                    {
                        desReNodeList = aclAllTableReNodes.Where(o => o.NodeId == relation.RNodeId).ToList();
                    }
                    foreach (var node in desReNodeList)
                    {
                        desList.Add(ES_BITableBLL.Get(new ES_BITableModel() { TableId = node.NodeTableId }));
                    }
                    ViewBag.DesList = desList;
                }
                else
                {
                    var srcId = ConvertHelper.ToString(Request["srcId"]);
                    var desId = ConvertHelper.ToString(Request["desId"]);
                    var reType = ConvertHelper.ToString(Request["reType"]);
                    // Only the exact string "join" gives a Many relation; any other value,
                    // including a missing one, gives Only.
                    ViewBag.TableRelation = new ES_BITableRelationModel() { ReType = reType == "join" ? (int)EnumHelper.TableRelationType.Many : (int)EnumHelper.TableRelationType.Only };

                    var srcList = new List<ES_BITableModel>();
                    var srcReNodeList = new List<ES_BITableReNodeModel>();
                    // srcId is the designer's element id: any value containing "groupId_" selects
                    // all nodes of that group, e.g. "groupId_5" gives group 5; otherwise it is
                    // read as a node id such as "nodeId_7" after the prefix is removed.
                    if (srcId.Contains("groupId_"))
                    {
                        //当前节点组的节点列表
                        srcReNodeList = aclAllTableReNodes.Where(o => o.GroupId == ConvertHelper.ToInt32(srcId.Replace("groupId_", ""))).ToList();
                        foreach (var node in srcReNodeList)
                        {
                            var re = allReOrder.FirstOrDefault(o => o.LNodeId == node.NodeId);
                            if (re != null && re.ReType == (int)EnumHelper.TableRelationType.Only)
                            {
                                srcReNodeList.Clear();
                                srcReNodeList.Add(node);
                                break;
                            }
                        }
                    }
                    else
                    {
                        srcReNodeList = aclAllTableReNodes.Where(o => o.NodeId == ConvertHelper.ToInt32(srcId.Replace("nodeId_", ""))).ToList();
                    }
                    foreach (var node in srcReNodeList)
                    {
                        srcList.Add(ES_BITableBLL.Get(new ES_BITableModel() { TableId = node.NodeTableId }));
                    }
                    ViewBag.SrcList = srcList;

                    var desList = new List<ES_BITableModel>();
                    var desReNodeList = new List<ES_BITableReNodeModel>();
                    // The target end of a new relation is resolved the same way, with group
                    // narrowing checked on RNodeId as in the saved-relation branch.
                    if (desId.Contains("groupId_"))
                    {
                        desReNodeList = aclAllTableReNodes.Where(o => o.GroupId == ConvertHelper.ToInt32(desId.Replace("groupId_", ""))).ToList();
                        foreach (var node in desReNodeList)
                        {
                            var re = allReOrder.FirstOrDefault(o => o.RNodeId == node.NodeId);
                            if (re != null && re.ReType == (int)EnumHelper.TableRelationType.Only)
                            {
                                desReNodeList.Clear();
                                desReNodeList.Add(node);
                                break;
                            }
                        }
                    }
                    else
                    {
                        desReNodeList = aclAllTableReNodes.Where(o => o.NodeId == ConvertHelper.ToInt32(desId.Replace("nodeId_", ""))).ToList();
                    }
                    foreach (var node in desReNodeList)
                    {
                        desList.Add(ES_BITableBLL.Get(new ES_BITableModel() { TableId = node.NodeTableId }));
                    }
                    ViewBag.DesList = desList;
                }
            }
            return PartialView("_DgnRelation");
        }
        /// <summary>
        /// Gives the same 100-row preview as GetTable, but BITable is set before the null check, so
        /// the view receives null for an unknown id.
        /// </summary>
        public ActionResult LoadTableData()
        {
            var tableId = ConvertHelper.ToInt32(Request["tableId"]);
            var model = ES_BITableBLL.Get(new ES_BITableModel() { TableId = tableId });
            ViewBag.BITable = model;
            if (model != null && !string.IsNullOrWhiteSpace(model.DataView))
            {
                var errMsg = "";
                model.DataView = model.DataView.ToSqlTop(100);
                ViewBag.Table = ES_BITableBLL.GetTable(model, BaseInfo.UserModel, ref errMsg);
                if (!string.IsNullOrWhiteSpace(errMsg))
                {
                    ViewBag.Msg = errMsg;
                    return PartialView("_Msg");
                }
            }
            return PartialView("_DgnTableData");
        }
        /// <summary>
        /// Picks the single field whose TableFldId equals the tfid parameter; no match leaves TFld
        /// null for the property panel.
        /// </summary>
        public ActionResult LoadFldProp()
        {
            var tableId = ConvertHelper.ToInt32(Request["tableId"]);
            var model = ES_BITableBLL.Get(new ES_BITableModel() { TableId = tableId });
            ViewBag.TFld = model.FieldList.FirstOrDefault(o => o.TableFldId == ConvertHelper.ToInt32(Request["tfid"]));
            return PartialView("_DgnFldProp");
        }
        /// <summary>
        /// Uses the same lookup as LoadFldProp, but feeds the rename panel.
        /// </summary>
        public ActionResult LoadFldRename()
        {
            var tableId = ConvertHelper.ToInt32(Request["tableId"]);
            var model = ES_BITableBLL.Get(new ES_BITableModel() { TableId = tableId });
            ViewBag.TFld = model.FieldList.FirstOrDefault(o => o.TableFldId == ConvertHelper.ToInt32(Request["tfid"]));
            return PartialView("_DgnFldRename");
        }
        /// <summary>
        /// Renders the class tree from ES_TmpClassBLL.GetZNode; it reads no request parameters and
        /// loads no table.
        /// </summary>
        public ActionResult LoadTree()
        {
            ViewBag.ZNodes = ES_TmpClassBLL.GetZNode();
            return PartialView("_ClassTree");
        }
        #endregion
    }
}
