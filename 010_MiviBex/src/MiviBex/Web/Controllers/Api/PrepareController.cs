/*
 * Backs the BI table designer's JSON API: every action reads the request through GetRequest, loads
 * the target table with ES_BITableBLL.Get, then edits the table's ACL entries, fields, relation
 * nodes, node groups, relations or logic rows through the matching BLL classes. Most edits then
 * call GenSQLTxt to rebuild the table's DataView text and turn any error text it reports into a
 * 101 reply. Several actions first keep the old values so they can write them back when generation
 * fails. Node and group ids reach the API as strings prefixed with "nodeId_" or "groupId_", and
 * the prefix is stripped before parsing.
 */
using MiviBex.BLL;
using MiviBex.Common;
using MiviBex.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;

namespace MiviBex.Web.Controllers.Api;

/// <summary>
/// Replies are built with ToResMsg: plain true or false, a RetInfo carrying an error code and
/// message, or a RetModel with code 100 and a payload object. Several actions check that the table
/// exists and otherwise still answer true, so a true reply does not prove that anything was
/// written.
/// </summary>
[Area("api")]
public class PrePareController : BaseApiController
{
    /// <summary>
    /// Runs ES_BITableBLL.Sync for the current user, but only after the user and admin checks below
    /// pass.
    /// </summary>
    [HttpPost]
    public object Sync()
    {
        GetRequest();

        // A request with no user model or with a UID below 1 is logged and refused with
        // errScriptTimeOut and a localized message, before the admin check is reached.
        if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
        {
            LogHelper.Info(BaseInfo);
            return new RetInfo(ErrCode.errScriptTimeOut, LangHelper.GetString("R65561")).ToResMsg();
        }

        // Users who are not admins under ES_DtDesignAclBLL.IsAdmin get errDtDesignNotAcl, with the
        // enum description as the message.
        if (!ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
        {
            return new RetInfo(ErrCode.errDtDesignNotAcl, ErrCode.errDtDesignNotAcl.GetDescription()).ToResMsg();
        }

        ES_BITableBLL.Sync(BaseInfo.UserModel);

        return true.ToResMsg();
    }
    /// <summary>
    /// Builds one level of the navigation tree: the child classes of classId, the BI tables filed
    /// directly under classId that the user may analyse, the parent id of classId, and the chain of
    /// ancestors leading to it.
    /// </summary>
    public JsonResult GetNavMenu()
    {
        var req = GetRequest();

        // A classId of 0 or less means the root level. The value also selects which tables are
        // listed, and only tables whose ClassId equals it exactly are returned.
        int classId = req["classId"].ToInt32();
        var tmp_classlist = ES_TmpClassBLL.GetList();
        // Two synthetic root classes are added with SuperId 0 and OrdNum equal to their ClassId.
        // Sorting by OrdNum therefore places them at 1000000 and 5000000 among the real root
        // classes.
        tmp_classlist.Add(new ES_TmpClassModel { ClassId = 1000000, ClassName = LangHelper.GetString("R65573"), SuperId = 0, OrdNum = 1000000 });
        tmp_classlist.Add(new ES_TmpClassModel { ClassId = 5000000, ClassName = LangHelper.GetString("R65784", "系统数据表"), SuperId = 0, OrdNum = 5000000 });
        var tmp_showlist = new List<ES_TmpClassModel>();
        // At the root, every class with SuperId 0 is shown, including the two synthetic entries.
        // Otherwise only the direct children of classId are shown.
        if (classId == 0)
        {
            tmp_showlist = tmp_classlist.Where(o => o.SuperId == 0).ToList();
        }
        else
        {
            tmp_showlist = tmp_classlist.Where(o => o.SuperId == classId).ToList();
        }

        // Each data source becomes a synthetic root class whose ClassId and OrdNum are both
        // 2000000 + DsId. For example, DsId 7 gives 2000007, which sorts between the two fixed
        // entries. These entries always join tmp_classlist, so the ancestor lookup can find them,
        // but they are shown only at the root.
        foreach (var ds in ES_DataSourceBLL.GetList())
        {
            var multp = new ES_TmpClassModel { ClassId = 2000000 + ds.DsId, ClassName = ds.DsName, SuperId = 0, OrdNum = 2000000 + ds.DsId };

            tmp_classlist.Add(multp);
            if (classId == 0)
            {
                tmp_showlist.Add(multp);
            }
        }

        // Tables are taken in TableId order, and GetAnalysisTableList then narrows the list for
        // the current user.
        var tablelist = ES_BITableBLL.GetList().Where(o => o.ClassId == classId).OrderBy(o => o.TableId).ToList();
        tablelist = ES_BITableBLL.GetAnalysisTableList(tablelist, BaseInfo.UserModel);
        // The sort runs after the data-source entries are appended, so they are ordered together
        // with the other classes.
        tmp_showlist = tmp_showlist.OrderBy(o => o.OrdNum).ToList();

        // The returned parent id stays -1 for the root level and becomes 0 when classId matches no
        // class in the combined list.
        int classid = -1;
        var tree = new Stack<ES_TmpClassModel>();

        // Walks upward from the requested class. The first hop comes from the combined list, so
        // synthetic classes are found too, and later parents come from ES_TmpClassBLL.Get until it
        // returns null. Stack enumeration is last-in-first-out: if class 12 has parent 3 and Get
        // then returns null, pushes go 12 then 3 and the serialized logo lists 3 then 12.
        if (classId > 0)
        {
            var hc = tmp_classlist.FirstOrDefault(o => o.ClassId == classId);
            classid = hc == null ? 0 : hc.SuperId;
            while (hc != null)
            {
                tree.Push(hc);
                hc = ES_TmpClassBLL.Get(new ES_TmpClassModel { ClassId = hc.SuperId });

            }
        }

        return new RetModel<object>(100, null, new
        {
            classId = classid,
            rclasslist = tmp_showlist,
            blist = tablelist,
            logo = tree
        }).ToResMsg();
    }
    /// <summary>
    /// Sets a single ACL flag, Dgn or Analysis, for user dauid on table tableId. Only the table's
    /// creator or a user holding the role with id 2 may do this.
    /// </summary>
    [HttpPost]
    public JsonResult OpAcl()
    {
        var req = GetRequest();
        int tableId = req["tableId"].ToInt32();
        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        // An unknown table is refused with errDtDesignNotFindTable and a message assembled from
        // two localized strings.
        if (table == null)
        {
            return new RetInfo(ErrCode.errDtDesignNotFindTable, "BI " + LangHelper.GetString("R65060") + LangHelper.GetString("R65566")).ToResMsg();
        }

        var u = ES_UserBLL.GetUserById(BaseInfo.UID);
        // Other users are refused unless their Roles contain RoleId 2.
        if (u.UserId != table.CreateUserId)
        {
            if (u.Roles.FirstOrDefault(o => o.RoleId == 2) == null)
            {
                return new RetInfo(ErrCode.errBITableCanNotDiy, ErrCode.errBITableCanNotDiy.GetDescription()).ToResMsg();
            }
        }

        var uid = req["dauid"].ToInt32();

        // When no fld value is posted, nothing is written and the reply is still true.
        if (req["fld"] != null)
        {
            var fld = ConvertHelper.ToString(req["fld"]);
            var val = req["value"].ToInt32();

            // The ACL row is keyed by user and table. An existing row keeps its other flags. A new
            // row gets only the chosen flag set, and its other flags keep the model's defaults.
            var acl = ES_DtDesignAclBLL.Get(new ES_DtDesignAclModel { UserId = uid, TableId = tableId });
            if (acl != null)
            {
                // Only the exact value "dgn" selects Dgn. Any other fld value, including an empty
                // one, writes Analysis.
                if (fld == "dgn")
                {
                    acl.Dgn = val;
                }
                else
                {
                    acl.Analysis = val;
                }

                ES_DtDesignAclBLL.Update(acl);
            }
            else
            {
                acl = new ES_DtDesignAclModel { UserId = uid, TableId = tableId };

                if (fld == "dgn")
                {
                    acl.Dgn = val;
                }
                else
                {
                    acl.Analysis = val;
                }

                ES_DtDesignAclBLL.Add(acl);
            }
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Copies a BI table with CopyDataSet, which reports failure through errorInfo. When the new id
    /// is positive, the caller gets every ACL flag set to 1 on the copy.
    /// </summary>
    [HttpPost]
    public JsonResult CopyBITable()
    {
        var req = GetRequest();
        int tableId = req["tableId"].ToInt32();

        string errorInfo = "";
        int newtableId = ES_BITableBLL.CopyDataSet(tableId, BaseInfo.UserModel, ref errorInfo);
        if (newtableId > 0)
        {
            ES_DtDesignAclBLL.Add(new ES_DtDesignAclModel { UserId = BaseInfo.UID, DtId = 0, TableId = newtableId, Qry = 1, Dgn = 1, Analysis = 1, Map = 1, Rewrite = 1 });
        }

        // Both tableid and errormsg are always sent with code 100, so the client has to look at
        // them to spot a failed copy.
        return new RetModel<object>(100, null, new
        {
            tableid = newtableId,
            errormsg = errorInfo
        }).ToResMsg();
    }
    /// <summary>
    /// Creates an empty BI table owned by the current user in class ClassId and grants that user
    /// every ACL flag on it.
    /// </summary>
    [HttpPost]
    public JsonResult CreateBITable()
    {
        var req = GetRequest();

        int classid = req["ClassId"].ToInt32();
        // The name comes from the clock with the "hhmmss" pattern, where hh is the 12-hour hour.
        // For example, 14:05:09 gives "table_020509".
        var createtable = new ES_BITableModel()
        {
            BuiltIn = 0,
            ClassId = classid,
            CreateUser = BaseInfo.UserModel.UserName,
            CreateUserId = BaseInfo.UserModel.UserId,
            DataView = "",
            DtId = 0,
            ObjId = 0,
            TableName = "table_" + DateTime.Now.ToString("hhmmss")
        };

        int tableId = ES_BITableBLL.Add(createtable);

        // The ACL row is added only when Add returns a positive id. The id is returned either way.
        if (tableId > 0)
        {
            ES_DtDesignAclBLL.Add(new ES_DtDesignAclModel { UserId = BaseInfo.UID, DtId = 0, TableId = tableId, Qry = 1, Dgn = 1, Analysis = 1, Map = 1, Rewrite = 1 });
        }

        return new RetModel<object>(100, null, new
        {
            tableid = tableId
        }).ToResMsg();
    }
    /// <summary>
    /// Deletes a BI table. Built-in tables are refused, and only the creator or a holder of role id
    /// 2 may delete.
    /// </summary>
    [HttpPost]
    public JsonResult DelTable()
    {
        var req = GetRequest();

        int tableId = req["tableId"].ToInt32();

        var dtable = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        // A table id that matches nothing falls through to a true reply.
        if (dtable != null)
        {
            // Any BuiltIn value above 0 blocks deletion with errBITableIsBuiltIn, before the
            // ownership check is made.
            if (dtable.BuiltIn > 0)
            {
                return new RetInfo(ErrCode.errBITableIsBuiltIn).ToResMsg();
            }

            var u = ES_UserBLL.GetUserById(BaseInfo.UID);
            if (u.UserId != dtable.CreateUserId)
            {
                if (u.Roles.FirstOrDefault(o => o.RoleId == 2) == null)
                {
                    return new RetInfo(ErrCode.errBITableCanNotDiy, ErrCode.errBITableCanNotDiy.GetDescription()).ToResMsg();
                }
            }

            ES_BITableBLL.Delete(dtable);
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Saves the field list of one logic link, taken from the LogicModel JSON. A missing table or
    /// an empty FldList changes nothing.
    /// </summary>
    [HttpPost]
    public JsonResult UpdateLogic()
    {
        var req = GetRequest();

        int tableId = req["tableId"].ToInt32();

        var dtable = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (dtable != null)
        {
            var logicmodel = req["LogicModel"].ToJsonObj<ES_BITableLogicModel>();
            if (logicmodel.FldList.Count > 0)
            {
                // ES_BITableLogicBLL.Get looks for an existing logic row that matches the posted
                // model. When none exists, the header is added first so its new id can be stamped
                // on every field row.
                var logic = ES_BITableLogicBLL.Get(logicmodel);
                if (logic == null)
                {
                    int lgcid = ES_BITableLogicBLL.Add(logicmodel);
                    if (lgcid > 0)
                    {
                        foreach (var fld in logicmodel.FldList)
                        {
                            fld.LogicId = lgcid;
                            ES_BITableLogicFldBLL.Add(fld);
                        }
                    }
                }
                else
                {
                    // For an existing logic, its field rows are replaced wholesale. Deleting by
                    // LogicId before re-adding keeps old and new rows from sitting side by side.
                    // The logic header itself is not rewritten.
                    ES_BITableLogicFldBLL.Delete(logic.LogicId);

                    foreach (var fld in logicmodel.FldList)
                    {
                        fld.LogicId = logic.LogicId;
                        ES_BITableLogicFldBLL.Add(fld);
                    }
                }
            }
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Removes one logic link together with its field rows. The lookup uses the table's id as both
    /// TableId and SrcTableId and takes DesTableId from the posted desTableId.
    /// </summary>
    [HttpPost]
    public JsonResult DelLogicTable()
    {
        var req = GetRequest();

        int tableId = req["tableId"].ToInt32();
        int srctableId = req["desTableId"].ToInt32();

        var dtable = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (dtable != null)
        {
            var logic = ES_BITableLogicBLL.Get(new ES_BITableLogicModel { TableId = dtable.TableId, SrcTableId = dtable.TableId, DesTableId = srctableId });
            if (logic != null)
            {
                // Field rows go before the logic row they belong to.
                ES_BITableLogicFldBLL.Delete(logic.LogicId);
                ES_BITableLogicBLL.Delete(logic.LogicId);
            }
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Removes every logic link of the table. Each logic's field rows are deleted first, then all
    /// headers are removed in one call by table id.
    /// </summary>
    [HttpPost]
    public JsonResult ResetLogic()
    {
        var req = GetRequest();

        int tableId = req["tableId"].ToInt32();

        var dtable = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (dtable != null)
        {
            var logicmodel = new ES_BITableLogicModel();
            logicmodel.TableId = tableId;

            var llist = ES_BITableLogicBLL.GetList(logicmodel);
            foreach (var lo in llist)
            {
                ES_BITableLogicFldBLL.Delete(lo.LogicId);
            }

            ES_BITableLogicBLL.DeleteByTableId(tableId);
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Saves FilterCond and RuleSpec on a relation group when groupId is positive, and on the table
    /// itself otherwise. The new values are written before the SQL is regenerated, so a failed
    /// generation is undone by writing the saved old values back.
    /// </summary>
    [HttpPost]
    public JsonResult UpdateFilter()
    {
        var req = GetRequest();

        int tableId = req["tableId"].ToInt32();

        // A missing groupId becomes an empty string before the "groupId_" prefix is stripped.
        // Values such as "groupId_4" parse as 4.
        var groupId = (req["groupId"] ?? "").Replace("groupId_", "").ToInt32();

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null)
        {
            if (groupId > 0)
            {
                var relationgroup = ES_BITableReGroupBLL.Get(new ES_BITableReGroupModel { GroupId = groupId });
                // An unknown group id writes nothing and the reply is still true.
                if (relationgroup != null)
                {
                    string oldcond = relationgroup.FilterCond;
                    string oldrule = relationgroup.RuleSpec;

                    relationgroup.FilterCond = ConvertHelper.ToString(req["FilterCond"]);
                    relationgroup.RuleSpec = ConvertHelper.ToString(req["RuleSpec"]);

                    ES_BITableReGroupBLL.Update(relationgroup);

                    string errorinfo = "";
                    table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorinfo);
                    // When generation reports an error, the group's old filter and rule are
                    // restored and saved, and the message comes back with code 101.
                    if (!string.IsNullOrWhiteSpace(errorinfo))
                    {
                        relationgroup.FilterCond = oldcond;
                        relationgroup.RuleSpec = oldrule;

                        ES_BITableReGroupBLL.Update(relationgroup);

                        return new RetInfo(101, errorinfo).ToResMsg();
                    }
                }
            }
            else
            {
                // Editing the table's own filter follows the same save, generate and restore steps
                // as the group case.
                string oldcond = table.FilterCond;
                string oldrule = table.RuleSpec;

                table.FilterCond = ConvertHelper.ToString(req["FilterCond"]);
                table.RuleSpec = ConvertHelper.ToString(req["RuleSpec"]);

                ES_BITableBLL.Update(table);

                string errorinfo = "";
                table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorinfo);
                if (!string.IsNullOrWhiteSpace(errorinfo))
                {
                    table.FilterCond = oldcond;
                    table.RuleSpec = oldrule;

                    ES_BITableBLL.Update(table);

                    return new RetInfo(101, errorinfo).ToResMsg();
                }
            }
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Sets the sort type, OrderType, of one field. When the SQL cannot be regenerated, the
    /// previous OrderType is restored and saved, and the error text is returned.
    /// </summary>
    [HttpPost]
    public JsonResult UpdateOrder()
    {
        var req = GetRequest();

        int tableFldId = req["TableFldId"].ToInt32();
        int tableId = req["tableId"].ToInt32();
        int order = req["order"].ToInt32();

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null)
        {
            var errorinfo = "";

            // The field must belong to the loaded table. An id from another table leaves
            // everything unchanged and answers true.
            var fld = table.FieldList.FirstOrDefault(o => o.TableFldId == tableFldId);
            if (fld != null)
            {
                int oldorder = fld.OrderType;
                fld.OrderType = order;

                ES_BITableFieldBLL.Update(fld);

                table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorinfo);
                if (!string.IsNullOrWhiteSpace(errorinfo))
                {
                    fld.OrderType = oldorder;
                    ES_BITableFieldBLL.Update(fld);

                    return new RetInfo(101, errorinfo).ToResMsg();
                }
            }
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Adds table addTableId as a new ungrouped node, with GroupId 0, in the relation diagram of
    /// table tableId, and stores the posted margin.
    /// </summary>
    [HttpPost]
    public JsonResult AddReNode()
    {
        var req = GetRequest();
        int tableId = req["tableId"].ToInt32();
        int newTableId = req["addTableId"].ToInt32();

        string margin = ConvertHelper.ToString(req["margin"]);

        var ntable = ES_BITableBLL.Get(new ES_BITableModel { TableId = newTableId });
        if (ntable != null)
        {
            var renode = new ES_BITableReNodeModel();
            // The reply node carries the full table model and the id returned by Add, so the
            // client can draw it without another request.
            renode.NodeTable = ntable;
            renode.NodeId = ES_BITableReNodeBLL.Add(new ES_BITableReNodeModel { GroupId = 0, NodeTableId = newTableId, TableId = tableId, Margin = margin });
            renode.NodeTableId = newTableId;

            // The zNode string is rebuilt from the table's logic rows, so the client's node list
            // reflects the new node.
            var loglist = ES_BITableLogicBLL.GetListByReNode(tableId);
            string zNode = ES_BITableBLL.GetZNode(BaseInfo.UserModel, loglist);

            return new RetModel<object>(100, null, new { renode = renode, znodelist = zNode }).ToResMsg();
        }

        // An addTableId that matches no table answers false and adds nothing.
        return false.ToResMsg();
    }
    /// <summary>
    /// Creates an empty relation group with the posted margin, then moves the source and
    /// destination nodes into it with their own new margins.
    /// </summary>
    [HttpPost]
    public JsonResult AddNewReGroup()
    {
        var req = GetRequest();

        int tableId = req["tableId"].ToInt32();
        string groupmargin = ConvertHelper.ToString(req["margin"]);

        int srcnodeid = req["srcNodeId"].Replace("nodeId_", "").ToInt32();
        string srcnodemargin = ConvertHelper.ToString(req["srcNodeMargin"]);

        int desnodeid = req["desNodeId"].Replace("nodeId_", "").ToInt32();
        string desnodemargin = ConvertHelper.ToString(req["desNodeMargin"]);

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null)
        {
            var newrgroup = new ES_BITableReGroupModel();
            // The group is added first because both node updates need its new GroupId. The reply
            // contains a model with only GroupId filled in.
            newrgroup.GroupId = ES_BITableReGroupBLL.Add(new ES_BITableReGroupModel { TableId = tableId, FilterCond = "", RuleSpec = "", Margin = groupmargin });

            ES_BITableReNodeBLL.Update(new ES_BITableReNodeModel { GroupId = newrgroup.GroupId, NodeId = srcnodeid, Margin = srcnodemargin });
            ES_BITableReNodeBLL.Update(new ES_BITableReNodeModel { GroupId = newrgroup.GroupId, NodeId = desnodeid, Margin = desnodemargin });

            return new RetModel<object>(100, null, newrgroup).ToResMsg();
        }

        return false.ToResMsg();
    }
    /// <summary>
    /// Moves a node into an existing group. Every relation that uses the node on either side is
    /// deleted first, with its field pairs, before the node's GroupId and margin are updated.
    /// </summary>
    [HttpPost]
    public JsonResult AddToReGroup()
    {
        var req = GetRequest();

        int tableId = req["tableId"].ToInt32();

        int groupId = req["groupId"].Replace("groupId_", "").ToInt32();

        int srcnodeid = req["srcNodeId"].Replace("nodeId_", "").ToInt32();
        string srcnodemargin = ConvertHelper.ToString(req["srcNodeMargin"]);

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null)
        {
            var lre = new ES_BITableRelationModel();
            lre.LNodeId = srcnodeid;

            // Relations are found once with the node as the left side and once as the right side.
            // In each case the field pairs are deleted before the relation row.
            var list = ES_BITableRelationBLL.GetList(lre);
            foreach (var re in list)
            {
                ES_BITableReFldBLL.Delete(re.ReId);
                ES_BITableRelationBLL.Delete(re.ReId);
            }

            var rre = new ES_BITableRelationModel();
            rre.RNodeId = srcnodeid;

            var list2 = ES_BITableRelationBLL.GetList(rre);
            foreach (var re in list2)
            {
                ES_BITableReFldBLL.Delete(re.ReId);
                ES_BITableRelationBLL.Delete(re.ReId);
            }

            ES_BITableReNodeBLL.Update(new ES_BITableReNodeModel { GroupId = groupId, NodeId = srcnodeid, Margin = srcnodemargin });
            return true.ToResMsg();
        }

        return false.ToResMsg();
    }
    /// <summary>
    /// Deletes a node and everything that depends on it: its relations on both sides, the table
    /// fields sourced through it, and the node row. The remaining fields are then renumbered and
    /// the SQL and node list are rebuilt.
    /// </summary>
    [HttpPost]
    public JsonResult DelReNode()
    {
        var req = GetRequest();
        int tableId = req["tableId"].ToInt32();
        int nodeId = req["nodeId"].Replace("nodeId_", "").ToInt32();

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null)
        {
            var lre = new ES_BITableRelationModel();
            lre.LNodeId = nodeId;

            var list = ES_BITableRelationBLL.GetList(lre);
            foreach (var re in list)
            {
                ES_BITableReFldBLL.Delete(re.ReId);
                ES_BITableRelationBLL.Delete(re.ReId);
            }

            var rre = new ES_BITableRelationModel();
            rre.RNodeId = nodeId;

            var list2 = ES_BITableRelationBLL.GetList(rre);
            foreach (var re in list2)
            {
                ES_BITableReFldBLL.Delete(re.ReId);
                ES_BITableRelationBLL.Delete(re.ReId);
            }

            // The node is fetched before deletion so it can be sent back in the reply. When no
            // node matches, no fields are deleted and the reply's renode is null.
            var dnode = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel { NodeId = nodeId }).FirstOrDefault();
            if (dnode != null)
            {
                ES_BITableFieldBLL.DeleteByTableId(tableId, dnode.NodeId);
            }

            ES_BITableReNodeBLL.Delete(nodeId);

            // The table is reloaded because the copy loaded earlier still lists the fields that
            // were just deleted.
            table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
            int index = 1;
            // Source-backed fields (SrcTableFldId > 0) get consecutive OrderNum values from 1 in
            // their old order. For example, orders 2, 5 and 9 become 1, 2 and 3.
            foreach (var fd in table.FieldList.Where(o => o.SrcTableFldId > 0).OrderBy(o => o.OrderNum))
            {
                fd.OrderNum = index++;
                ES_BITableFieldBLL.Update(fd);
            }

            string errorInfo = "";
            table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorInfo);
            // A generation error is reported only when more than one source-backed field remains.
            // With zero or one field, the reply still returns the node and list.
            if (table.FieldList.Where(o => o.SrcTableFldId > 0).OrderBy(o => o.OrderNum).Count() > 1 && !string.IsNullOrWhiteSpace(errorInfo))
            {
                return new RetInfo(101, errorInfo).ToResMsg();
            }

            var loglist = ES_BITableLogicBLL.GetListByReNode(tableId);
            string zNode = ES_BITableBLL.GetZNode(BaseInfo.UserModel, loglist);

            return new RetModel<object>(100, null, new { renode = dnode, znodelist = zNode }).ToResMsg();
        }

        return false.ToResMsg();
    }
    /// <summary>
    /// Deletes a group. For each member node, its relations, fields and node row are removed; then
    /// the relations that use the group itself on either side go, and finally the group row. The
    /// fields are renumbered and the SQL and node list are rebuilt.
    /// </summary>
    [HttpPost]
    public JsonResult DelReGroup()
    {
        var req = GetRequest();
        int tableId = req["tableId"].ToInt32();
        int groupId = req["groupId"].Replace("groupId_", "").ToInt32();

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null)
        {
            var nodelist = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel { GroupId = groupId });

            foreach (var node in nodelist)
            {
                var lre = new ES_BITableRelationModel();
                lre.LNodeId = node.NodeId;

                var list = ES_BITableRelationBLL.GetList(lre);
                foreach (var re in list)
                {
                    ES_BITableReFldBLL.Delete(re.ReId);
                    ES_BITableRelationBLL.Delete(re.ReId);
                }

                var rre = new ES_BITableRelationModel();
                rre.RNodeId = node.NodeId;

                var list2 = ES_BITableRelationBLL.GetList(rre);
                foreach (var re in list2)
                {
                    ES_BITableReFldBLL.Delete(re.ReId);
                    ES_BITableRelationBLL.Delete(re.ReId);
                }

                // Field rows sourced through the node are removed before the node row, as in
                // DelReNode.
                ES_BITableFieldBLL.DeleteByTableId(tableId, node.NodeId);
                ES_BITableReNodeBLL.Delete(node.NodeId);
            }

            // Group-level relations are looked up separately by LGroupId and RGroupId, because
            // deleting the member nodes' relations does not reach them.
            var rgroup = new ES_BITableRelationModel();
            rgroup.LGroupId = groupId;

            var glist = ES_BITableRelationBLL.GetList(rgroup);
            foreach (var re in glist)
            {
                ES_BITableReFldBLL.Delete(re.ReId);
                ES_BITableRelationBLL.Delete(re.ReId);
            }

            var rgroup2 = new ES_BITableRelationModel();
            rgroup2.RGroupId = groupId;

            var glist2 = ES_BITableRelationBLL.GetList(rgroup2);
            foreach (var re in glist2)
            {
                ES_BITableReFldBLL.Delete(re.ReId);
                ES_BITableRelationBLL.Delete(re.ReId);
            }

            ES_BITableReGroupBLL.Delete(groupId);

            table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
            int index = 1;

            // sortac is a deferred query over the reloaded field list. The later Count() evaluates
            // it again, against the same unchanged list.
            var sortac = table.FieldList.Where(o => o.SrcTableFldId > 0).OrderBy(o => o.OrderNum);
            foreach (var fd in sortac)
            {
                fd.OrderNum = index++;
                ES_BITableFieldBLL.Update(fd);
            }

            string errorInfo = "";
            table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorInfo);
            // As in DelReNode, an error is reported only when more than one source-backed field
            // remains.
            if (sortac.Count() > 1 && !string.IsNullOrWhiteSpace(errorInfo))
            {
                return new RetInfo(101, errorInfo).ToResMsg();
            }

            var loglist = ES_BITableLogicBLL.GetListByReNode(tableId);
            string zNode = ES_BITableBLL.GetZNode(BaseInfo.UserModel, loglist);

            return new RetModel<object>(100, null, new { znodelist = zNode }).ToResMsg();
        }

        return false.ToResMsg();
    }
    /// <summary>
    /// Takes a node out of its group by setting GroupId to 0. The node's relations on both sides
    /// are deleted first, so none remain that point into the group it left.
    /// </summary>
    [HttpPost]
    public JsonResult RemoveFromReGroup()
    {
        var req = GetRequest();
        int tableId = req["tableId"].ToInt32();

        int groupId = req["groupId"].Replace("groupId_", "").ToInt32();

        int srcnodeid = req["srcNodeId"].Replace("nodeId_", "").ToInt32();
        string srcnodemargin = ConvertHelper.ToString(req["srcNodeMargin"]);

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null)
        {
            var lre = new ES_BITableRelationModel();
            lre.LNodeId = srcnodeid;

            var list = ES_BITableRelationBLL.GetList(lre);
            foreach (var re in list)
            {
                ES_BITableReFldBLL.Delete(re.ReId);
                ES_BITableRelationBLL.Delete(re.ReId);
            }

            var rre = new ES_BITableRelationModel();
            rre.RNodeId = srcnodeid;

            var list2 = ES_BITableRelationBLL.GetList(rre);
            foreach (var re in list2)
            {
                ES_BITableReFldBLL.Delete(re.ReId);
                ES_BITableRelationBLL.Delete(re.ReId);
            }

            ES_BITableReNodeBLL.Update(new ES_BITableReNodeModel { GroupId = 0, NodeId = srcnodeid, Margin = srcnodemargin });
            return true.ToResMsg();
        }

        return false.ToResMsg();
    }
    /// <summary>
    /// Saves a new margin for a group or a node, chosen by the prefix of srcId. The "groupId_" test
    /// runs first, and an id with neither prefix writes nothing but still answers true.
    /// </summary>
    [HttpPost]
    public JsonResult UpdateMargin()
    {
        var req = GetRequest();
        int tableId = req["tableId"].ToInt32();

        string sourceId = ConvertHelper.ToString(req["srcId"]);
        string sourceMargin = ConvertHelper.ToString(req["srcMargin"]);

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null)
        {
            if (sourceId.Contains("groupId_"))
            {
                var rg = ES_BITableReGroupBLL.Get(new ES_BITableReGroupModel { GroupId = sourceId.Replace("groupId_", "").ToInt32() });
                rg.Margin = sourceMargin;
                ES_BITableReGroupBLL.Update(rg);
            }
            else if (sourceId.Contains("nodeId_"))
            {
                var rd = ES_BITableReNodeBLL.Get(new ES_BITableReNodeModel { NodeId = sourceId.Replace("nodeId_", "").ToInt32() });
                rd.Margin = sourceMargin;
                ES_BITableReNodeBLL.Update(rd);
            }

            return true.ToResMsg();
        }

        return false.ToResMsg();
    }
    /// <summary>
    /// Creates or edits one relation and its field pairs. When reId is positive, the existing
    /// relation is edited; otherwise a new relation is created from the srcId and desId endpoints.
    /// The SQL is regenerated in both cases.
    /// </summary>
    [HttpPost]
    public JsonResult UpdateRelation()
    {
        var req = GetRequest();
        int tableId = req["tableId"].ToInt32();
        int reId = req["reId"].ToInt32();
        var tableReFldList = req["tableReFldList"].ToJsonObj<List<ES_BITableReFldModel>>();

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });

        int retype = req["reType"].ToInt32();

        if (table != null && tableReFldList != null)
        {
            // Only pairs whose RTableFldId is above 0 are kept. Rows the client sent without a
            // right-hand field are dropped.
            var fldlist = tableReFldList.Where(o => o.RTableFldId > 0).ToList();
            if (reId > 0)
            {
                var relation = ES_BITableRelationBLL.Get(new ES_BITableRelationModel { ReId = reId });
                // A relation that belongs to another table is refused with false before anything
                // is written.
                if (relation != null && relation.TableId != table.TableId)
                {
                    return false.ToResMsg();
                }

                if (relation != null)
                {
                    relation.ReType = retype;
                    ES_BITableRelationBLL.Update(relation);
                }

                // Stored field pairs are replaced only when at least one usable pair arrived. An
                // empty list keeps the old pairs and changes only ReType.
                if (relation != null && fldlist.Count > 0)
                {
                    ES_BITableReFldBLL.Delete(reId);

                    foreach (var fl in fldlist)
                    {
                        fl.ReId = reId;
                        ES_BITableReFldBLL.Add(fl);
                    }
                }

                string errorinfo = "";
                table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorinfo);
                // No earlier values are restored here. The rows already written stay, and the
                // error text is returned with 101.
                if (!string.IsNullOrWhiteSpace(errorinfo))
                {
                    return new RetInfo(101, errorinfo).ToResMsg();
                }

                return true.ToResMsg();
            }
            else
            {
                string sourceId = ConvertHelper.ToString(req["srcId"]);
                string desId = ConvertHelper.ToString(req["desId"]);

                // Each endpoint is a group or a node, depending on its prefix. For example, srcId
                // "groupId_4" and desId "nodeId_9" give LGroupId 4, LNodeId 0, RGroupId 0 and
                // RNodeId 9.
                var relation = new ES_BITableRelationModel()
                {
                    LGroupId = sourceId.Contains("groupId_") ? sourceId.Replace("groupId_", "").ToInt32() : 0,
                    LNodeId = sourceId.Contains("nodeId_") ? sourceId.Replace("nodeId_", "").ToInt32() : 0,
                    RGroupId = desId.Contains("groupId_") ? desId.Replace("groupId_", "").ToInt32() : 0,
                    RNodeId = desId.Contains("nodeId_") ? desId.Replace("nodeId_", "").ToInt32() : 0,
                    ReType = retype,
                    TableId = table.TableId,
                };

                // The relation is added first so its new ReId can be stamped on every field pair.
                // The stored relation, including that id, is returned.
                relation.ReId = ES_BITableRelationBLL.Add(relation);
                foreach (var fl in fldlist)
                {
                    fl.ReId = relation.ReId;

                    ES_BITableReFldBLL.Add(fl);
                }

                string errorinfo = "";
                table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorinfo);
                if (!string.IsNullOrWhiteSpace(errorinfo))
                {
                    return new RetInfo(101, errorinfo).ToResMsg();
                }

                return new RetModel<object>(100, null, relation).ToResMsg();
            }
        }

        return false.ToResMsg();
    }
    /// <summary>
    /// Deletes one relation and its field pairs, then regenerates the SQL. A relation that belongs
    /// to another table is refused.
    /// </summary>
    [HttpPost]
    public JsonResult DelRelation()
    {
        var req = GetRequest();
        int tableId = req["tableId"].ToInt32();
        int reId = req["reId"].ToInt32();

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });

        if (table != null)
        {
            var relation = ES_BITableRelationBLL.Get(new ES_BITableRelationModel { ReId = reId });
            if (relation != null && relation.TableId != table.TableId)
            {
                return false.ToResMsg();
            }

            // When no relation matches reId, the delete calls still run with that id, and the SQL
            // is regenerated all the same.
            ES_BITableReFldBLL.Delete(reId);
            ES_BITableRelationBLL.Delete(reId);

            string errorinfo = "";
            table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorinfo);
            if (!string.IsNullOrWhiteSpace(errorinfo))
            {
                return new RetInfo(101, errorinfo).ToResMsg();
            }
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Binds or unbinds the source fields in the comma list tfids, taken from node nodeid. ischeck
    /// 1 adds each field, or moves it to the end; any other value removes it. The field list loaded
    /// at the start is used for every id, and an error stops the loop early.
    /// </summary>
    [HttpPost]
    public JsonResult BindTableFld()
    {
        var req = GetRequest();
        int tableId = req["tableId"].ToInt32();
        var srcfldids = req["tfids"].ToInt32Array(',');
        int nodeid = req["nodeid"].ToInt32();
        int ischeck = req["ischeck"].ToInt32();

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null)
        {
            foreach (var srcfid in srcfldids)
            {
                // order restarts at 1 for every id, because each pass renumbers the fields from
                // scratch.
                int order = 1;

                var dsfld = table.FieldList.FirstOrDefault(o => o.SrcTableFldId == srcfid && o.SrcReNodeId == nodeid);

                string errorinfo = "";
                if (ischeck == 1)
                {
                    if (dsfld == null)
                    {
                        // A new binding copies the source field row, retargets it to this table
                        // and node, and adds it after the existing source-backed fields. For
                        // example, with three of them they become 1, 2 and 3, and the new field
                        // gets 4.
                        var df = ES_BITableFieldBLL.Get(new ES_BITableFieldModel { TableFldId = srcfid });
                        if (df != null)
                        {
                            foreach (var fd in table.FieldList.Where(o => o.SrcTableFldId > 0).OrderBy(o => o.OrderNum))
                            {
                                fd.OrderNum = order++;
                                ES_BITableFieldBLL.Update(fd);
                            }
                            df.OrderNum = order;
                            df.TableId = tableId;
                            df.SrcTableFldId = srcfid;
                            df.SrcReNodeId = nodeid;
                            ES_BITableFieldBLL.Add(df);
                        }
                    }
                    else
                    {
                        // A field that is already bound is moved to the end: the other
                        // source-backed fields are renumbered 1..n and this one gets n+1.
                        foreach (var fd in table.FieldList.Where(o => o.SrcTableFldId > 0 && o.SrcTableFldId != srcfid).OrderBy(o => o.OrderNum))
                        {
                            fd.OrderNum = order++;
                            ES_BITableFieldBLL.Update(fd);
                        }

                        dsfld.OrderNum = order;
                        ES_BITableFieldBLL.Update(dsfld);
                    }

                    table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorinfo);
                    if (!string.IsNullOrWhiteSpace(errorinfo))
                    {
                        return new RetInfo(101, errorinfo).ToResMsg();
                    }
                }
                else
                {
                    // On removal, only the other fields from the same node are renumbered.
                    // Source-backed fields from other nodes keep their OrderNum.
                    var otherfldlist = table.FieldList.Where(o => o.SrcTableFldId > 0 && o.SrcTableFldId != srcfid && o.SrcReNodeId == nodeid).OrderBy(o => o.OrderNum);

                    foreach (var fd in otherfldlist)
                    {
                        fd.OrderNum = order++;
                        ES_BITableFieldBLL.Update(fd);
                    }

                    if (dsfld != null)
                    {
                        ES_BITableFieldBLL.Delete(dsfld.TableFldId);
                    }

                    table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorinfo);
                    // Removal reports a generation error only when more than one of that node's
                    // other fields remains.
                    if (otherfldlist.Count() > 1 && !string.IsNullOrWhiteSpace(errorinfo))
                    {
                        return new RetInfo(101, errorinfo).ToResMsg();
                    }
                }
            }
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Renames and saves a table. saveAs 0 updates it in place; saveAs 1 saves it as a copy under
    /// the new name. When GenDataView is set and DataView is present, the stored view is then
    /// generated, and a copy's new id is returned.
    /// </summary>
    [HttpPost]
    public JsonResult SaveTable()
    {
        var req = GetRequest();

        int tableId = req["tableId"].ToInt32();
        int saveAs = req["saveAs"].ToInt32();
        string tableName = ConvertHelper.ToString(req["tableName"]);
        bool genDataView = req["genDataView"].ToBoolean();

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null)
        {
            // The name must not be blank and must not contain "-". These checks come before the
            // ownership check.
            if (string.IsNullOrWhiteSpace(tableName))
            {
                return new RetInfo(101, LangHelper.GetString("R65062")).ToResMsg();
            }

            if (tableName.Contains("-"))
            {
                return new RetInfo(101, LangHelper.GetString("R65574")).ToResMsg();
            }

            var u = ES_UserBLL.GetUserById(BaseInfo.UID);
            if (u.UserId != table.CreateUserId)
            {
                if (u.Roles.FirstOrDefault(o => o.RoleId == 2) == null)
                {
                    return new RetInfo(ErrCode.errBITableCanNotDiy, ErrCode.errBITableCanNotDiy.GetDescription()).ToResMsg();
                }
            }

            string oldname = table.TableName;

            table.TableName = tableName;
            table.GenDataView = genDataView;
            int newTableId = 0;

            // With a view requested, the name must not already belong to a data table with another
            // DtId.
            if (table.GenDataView && !string.IsNullOrWhiteSpace(table.DataView))
            {
                var dlist = ES_DataTableBLL.GetList(new ES_DataTableModel { DtName = table.TableName });
                if (dlist != null && dlist.Where(o => o.DtId != table.DtId).Count() > 0)
                {
                    return new RetInfo(ErrCode.errORADuplicateObject, ErrCode.errORADuplicateObject.GetDescription()).ToResMsg();
                }
            }

            if (saveAs == 0)
            {
                // An in-place save checks that the name is unique. If views are switched off, the
                // view records are removed and DtId is cleared. The view under the old name is
                // dropped after the table row is updated.
                if (ES_BITableBLL.TableNameIsExist(table) != null)
                {
                    return new RetInfo(ErrCode.errBITableNameIsExist, ErrCode.errBITableNameIsExist.GetDescription()).ToResMsg();
                }

                if (!table.GenDataView)
                {
                    ES_BITableBLL.DelViewInfo(table);
                    table.DtId = 0;
                }

                ES_BITableBLL.Update(table);
                ES_BITableBLL.DropDataView(oldname);
            }
            else if (saveAs == 1)
            {
                // For a save-as, the uniqueness check runs with TableId set to 0. The original id
                // is then put back before Add, and CopyAs copies from that original table into
                // newTableId.
                table.TableId = 0;

                if (ES_BITableBLL.TableNameIsExist(table) != null)
                {
                    return new RetInfo(ErrCode.errBITableNameIsExist, ErrCode.errBITableNameIsExist.GetDescription()).ToResMsg();
                }

                table.TableId = tableId;
                newTableId = ES_BITableBLL.Add(table);
                if (newTableId > 0)
                {
                    ES_BITableBLL.CopyAs(table, newTableId);
                }
            }

            // View generation also runs for saveAs values other than 0 and 1. DataView text
            // containing "sysVar." is refused before anything is generated.
            if (table.GenDataView && !string.IsNullOrWhiteSpace(table.DataView))
            {
                if (table.DataView.Contains("sysVar."))
                {
                    return new RetInfo(101, LangHelper.GetString("R65744")).ToResMsg();
                }

                var rlist = ES_DataTableBLL.GetList(new ES_DataTableModel { DtName = table.TableName });
                if (rlist != null && rlist.Where(o => o.DtId != table.DtId).Count() > 0)
                {
                    return new RetInfo(ErrCode.errORADuplicateObject, ErrCode.errORADuplicateObject.GetDescription()).ToResMsg();
                }

                // For a save-as, the newly added table is loaded and its DtId is cleared before
                // the view is generated from it.
                if (newTableId > 0)
                {
                    table = ES_BITableBLL.Get(new ES_BITableModel { TableId = newTableId });
                    table.DtId = 0;
                }

                // GenDataView receives the "LoginSession" entry of the session together with the
                // user id, and reports failure through errorinfo.
                var loginfo = GetHttpContext().Session.Get<ES_SesLogModel>("LoginSession");
                var errorinfo = "";
                ES_BITableBLL.GenDataView(table, BaseInfo.UID, loginfo, ref errorinfo);
                if (!string.IsNullOrWhiteSpace(errorinfo))
                {
                    return new RetInfo(101, errorinfo).ToResMsg();
                }
            }

            if (newTableId > 0)
            {
                return new RetModel<object>(100, null, new { tableid = newTableId }).ToResMsg();
            }
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Renames one field of a table after trimming the name. The name is refused when another field
    /// of the same table already carries it.
    /// </summary>
    [HttpPost]
    public JsonResult RenameFld()
    {
        var req = GetRequest();

        int tableId = req["tableId"].ToInt32();
        int tfid = req["tfid"].ToInt32();
        string rename = ConvertHelper.ToString(req["rename"]).Trim();

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null)
        {
            var fld = table.FieldList.FirstOrDefault(o => o.TableFldId == tfid);
            if (fld != null)
            {
                foreach (var fl in table.FieldList)
                {
                    // The duplicate check compares the trimmed input with the stored names, while
                    // the value saved is RegexHelper.SqlFilter's output, so the two can differ.
                    if (fl.TableFldId != fld.TableFldId && fl.Rename == rename)
                    {
                        return new RetInfo(101, string.Format(LangHelper.GetString("R65575"), rename)).ToResMsg();
                    }
                }

                fld.Rename = RegexHelper.SqlFilter(rename);

                ES_BITableFieldBLL.Update(fld);

                string errorinfo = "";
                table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorinfo);
                if (!string.IsNullOrWhiteSpace(errorinfo))
                {
                    return new RetInfo(101, errorinfo).ToResMsg();
                }
            }
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Deletes one field and closes the gap in the ordering, then regenerates the SQL.
    /// </summary>
    [HttpPost]
    public JsonResult DelSelectFld()
    {
        var req = GetRequest();

        int tableId = req["tableId"].ToInt32();
        int tfid = req["tfid"].ToInt32();

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null)
        {
            var fld = table.FieldList.FirstOrDefault(o => o.TableFldId == tfid);
            if (fld != null)
            {
                ES_BITableFieldBLL.Delete(fld.TableFldId);

                int order = 1;
                // This renumbering covers every field with OrderNum above 0, including formula
                // fields with SrcTableFldId 0, and skips the deleted one. Fields with OrderNum 0
                // or less keep their value.
                foreach (var fd in table.FieldList.Where(o => o.OrderNum > 0 && o.TableFldId != fld.TableFldId).OrderBy(o => o.OrderNum))
                {
                    fd.OrderNum = order++;
                    ES_BITableFieldBLL.Update(fd);
                }

                string errorinfo = "";
                table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorinfo);
                if (!string.IsNullOrWhiteSpace(errorinfo))
                {
                    return new RetInfo(101, errorinfo).ToResMsg();
                }
            }
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Adds a calculated field, or edits one, from FilterCond and RuleSpec. The two are stored as
    /// one CalFormula joined by "$$$$"; for example, "a" and "b" give "a$$$$b". SumMode is always
    /// recomputed from the formula by GetSumModeByCalFormula.
    /// </summary>
    [HttpPost]
    public JsonResult AddFormula()
    {
        var req = GetRequest();

        int tableId = req["tableId"].ToInt32();
        int formula = req["formula"].ToInt32();
        int tfid = req["tfid"].ToInt32();

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null)
        {
            string filtercond = ConvertHelper.ToString(req["FilterCond"]);
            string rulespec = ConvertHelper.ToString(req["RuleSpec"]);
            string fldname = ConvertHelper.ToString(req["fldname"]);

            // A positive tfid edits an existing field. A blank FilterCond clears its formula, and
            // any RuleSpec is then ignored.
            if (tfid > 0)
            {
                var fld = table.FieldList.FirstOrDefault(o => o.TableFldId == tfid);
                if (fld != null)
                {
                    string oldf = fld.CalFormula;
                    if (!string.IsNullOrWhiteSpace(filtercond))
                    {
                        fld.CalFormula = filtercond + "$$$$" + rulespec;
                        fld.SumMode = ES_BITableFieldBLL.GetSumModeByCalFormula(fld);
                    }
                    else
                    {
                        fld.CalFormula = "";
                        fld.SumMode = ES_BITableFieldBLL.GetSumModeByCalFormula(fld);
                    }

                    ES_BITableFieldBLL.Update(fld);

                    string errorinfo = "";
                    table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorinfo);
                    // On a generation error, only CalFormula is restored and saved before the 101
                    // reply.
                    if (!string.IsNullOrWhiteSpace(errorinfo))
                    {
                        fld.CalFormula = oldf;
                        ES_BITableFieldBLL.Update(fld);

                        return new RetInfo(101, errorinfo).ToResMsg();
                    }
                }
            }
            else
            {
                // A new formula field goes after every field, at max OrderNum + 1; for example, a
                // current maximum of 6 gives 7. It has no source field or node (both 0) and uses
                // fldname as its display name.
                int order = table.FieldList.Max(o => o.OrderNum) + 1;
                var nfld = new ES_BITableFieldModel
                {
                    TableId = tableId,
                    CalFormula = filtercond + "$$$$" + rulespec,
                    FldId = 0,
                    GeoType = 0,
                    Rename = fldname,
                    SrcTableFldId = 0,
                    SumMode = 0,
                    OrderNum = order,
                    SrcReNodeId = 0
                };

                nfld.SumMode = ES_BITableFieldBLL.GetSumModeByCalFormula(nfld);
                tfid = ES_BITableFieldBLL.Add(nfld);

                string errorinfo = "";
                table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorinfo);
                // When the SQL cannot be generated, the new field row is deleted again, so a bad
                // formula leaves no field behind.
                if (!string.IsNullOrWhiteSpace(errorinfo))
                {
                    ES_BITableFieldBLL.Delete(tfid);
                    return new RetInfo(101, errorinfo).ToResMsg();
                }
            }
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Sets SumMode on one field of the table and regenerates the SQL. A tfid of 0 or less, or one
    /// that is not in the table, changes nothing.
    /// </summary>
    [HttpPost]
    public JsonResult SumMode()
    {
        var req = GetRequest();

        int tableId = req["tableId"].ToInt32();
        int smode = req["summode"].ToInt32();
        int tfid = req["tfid"].ToInt32();

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null && tfid > 0)
        {
            var fld = table.FieldList.FirstOrDefault(o => o.TableFldId == tfid);
            if (fld != null)
            {
                fld.SumMode = smode;

                ES_BITableFieldBLL.Update(fld);

                string errorinfo = "";
                table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorinfo);
                if (!string.IsNullOrWhiteSpace(errorinfo))
                {
                    return new RetInfo(101, errorinfo).ToResMsg();
                }
            }
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Applies the OrderNum values posted in orderList as sent, without renumbering them. Entries
    /// whose TableFldId is not in the table are skipped.
    /// </summary>
    [HttpPost]
    public JsonResult UpdateOrderNum()
    {
        var req = GetRequest();
        int tableId = req["tableId"].ToInt32();
        var plds = req["orderList"].ToJsonObj<List<ES_BITableFieldModel>>();

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null && plds.Count > 0)
        {
            foreach (var pfld in plds)
            {
                var fld = table.FieldList.FirstOrDefault(o => o.TableFldId == pfld.TableFldId);
                if (fld != null)
                {
                    fld.OrderNum = pfld.OrderNum;
                    ES_BITableFieldBLL.Update(fld);
                }
            }

            string errorinfo = "";
            table.DataView = ES_BITableBLL.GenSQLTxt(table, BaseInfo.UserModel, ref errorinfo);
            if (!string.IsNullOrWhiteSpace(errorinfo))
            {
                return new RetInfo(101, errorinfo).ToResMsg();
            }
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Turns off ShowDesignGuide for the current user. When the user has no guide row, nothing is
    /// created.
    /// </summary>
    [HttpPost]
    public JsonResult ShowDesignGuide()
    {
        GetRequest();

        var guidemodel = ES_BIGuideBLL.Get(new ES_BIGuideModel { UserId = BaseInfo.UID });
        if (guidemodel != null)
        {
            guidemodel.ShowDesignGuide = false;
            ES_BIGuideBLL.Update(guidemodel);
        }

        return true.ToResMsg();
    }
    /// <summary>
    /// Files a table under class classId. Built-in tables, where BuiltIn is not 0, are left alone,
    /// and the reply is true either way.
    /// </summary>
    [HttpPost]
    public JsonResult TableBindClass()
    {
        var req = GetRequest();
        int tableId = req["tableId"].ToInt32();
        int classid = req["classId"].ToInt32();

        var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
        if (table != null && table.BuiltIn == 0)
        {
            table.ClassId = classid;

            ES_BITableBLL.Update(table);
        }

        return true.ToResMsg();
    }
}
