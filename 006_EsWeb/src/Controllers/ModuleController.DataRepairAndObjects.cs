/*
 * Serves the module controller's actions on runtime tables and design objects. It loads a runtime
 * id's created tables into a named DataSet, repairs or deletes report cases, writes user action
 * log entries for template deletion, moves objects to another class and builds template-tree menu
 * items. Each action connects its own repositories to the shared st context before calling them.
 * Repository failures are returned as an Api(-1, message) result or passed to EchoError.
 */
using CLDBCommon;
using EsWeb.Models;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;

namespace EsWeb.Controllers
{
    public partial class ModuleController : BaseApiController
    {
        string[] g_arrPreservedWord = new string[25];

        /// <summary>
        /// Returns every created table of rtId as one DataSet, optionally narrowed by rcIds. The
        /// table list from GetAll both drives the repository's data fetch and supplies the table
        /// names.
        /// </summary>
        public ApiResult GetRtData(string rtId, string rcIds)
        {
            CESType_FilterRtTable f = new CESType_FilterRtTable();
            f.CreatedOnly = true;
            f.RtId = rtId;
            ESRtTableRepo repo = new ESRtTableRepo();
            repo.Connect(st, "", "");
            ESRtTables rtts = repo.GetAll(f, true, false, false, false);
            if (rtts == null)
                EchoError(repo);

            CLDBCommon.IDBAccessor db = new CLDBCommon.IDBAccessor();
            // The repository fills db with one recordset per table, in the same order as rtts. The
            // loop below relies on that order.
            if (!repo.GetRtData(ref db, rtId, rtts, false, rcIds))
                EchoError(repo);

            DataSet ds = new DataSet();
            DataTable dt = null;
            int i = 0;
            // Index i pairs the i-th table definition with the i-th recordset in db.
            foreach (var rtt in rtts)
            {
                dt = Util.ToDataTable(db.get_rsListItem(i), null, "");
                // For example, an empty Alias with Name "T1" gives a table named "T1". DataSet
                // rejects two tables with the same name, so names must differ across rtts.
                dt.TableName = string.IsNullOrEmpty(rtt.Alias) ? rtt.Name : rtt.Alias; // rt表使用别名
                ds.Tables.Add(dt);
                i++;
            }

            return Api(ds);
        }
        /// <summary>
        /// Processes each RepairParam in turn. A failing table lookup returns at once, and items
        /// already processed keep their changes. Any exception becomes Api(-1, message).
        /// </summary>
        public ApiResult RepairRepCase(List<RepairParam> para, bool doDel)
        {
            try
            {
                cWorkflowRepo wfRepo = new cWorkflowRepo();
                wfRepo.Connect(st, "", "");

                ESRtTableRepo rttRepo = new ESRtTableRepo();
                rttRepo.Connect(st, "", "");
                CESType_FilterRtTable filter = new CESType_FilterRtTable();
                ESRtTables rtts;
                // One filter object is reused, so both fields are reset on every pass.
                foreach (var item in para)
                {
                    filter.CreatedOnly = true;
                    filter.RtId = item.RtId;
                    rtts = rttRepo.GetAll(filter, true, false, false, false);
                    if (rtts == null)
                        return Api(-1, rttRepo.ErrDescription);


                    // 工作流模块?
                    bool hasWorkflow = false;
                    // The workflow check runs only when repairing. When doDel is true, hasWorkflow
                    // stays false.
                    if (!doDel)
                        hasWorkflow = wfRepo.HasWorkflow(item.RtId, false);

                    DBHelper.RepairRepCase(st, item.RtId, rtts, item.RcIds, doDel, hasWorkflow);
                }
            }
            catch (Exception ex) { return Api(-1, ex.Message); }
            return Api();
        }
        /// <summary>
        /// Same created-only table lookup as the first step of GetRtData, reusable by other
        /// actions.
        /// </summary>
        ESRtTables GetRtts(string rtId)
        {
            CESType_FilterRtTable f = new CESType_FilterRtTable();
            f.CreatedOnly = true;
            f.RtId = rtId;

            ESRtTableRepo repo = new ESRtTableRepo();
            repo.Connect(st, "", "");
            ESRtTables rtts = repo.GetAll(f, true, false, false, false);
            if (rtts == null)
                EchoError(repo);
            return rtts;
        }

        /// <summary>
        /// Builds the localized module title and message for a template action and writes them as a
        /// user log entry.
        /// </summary>
        void _AddActLog(string act, string type, string name)
        {
            string model = "";
            string msg = "";
            string actTitle = "";

            // An unknown type leaves actTitle empty.
            switch(type)
            {
                case "click":
                    actTitle = Util.GetString(mRm, "R83667", "点击");
                    break;
                case "cancel":
                    actTitle = Util.GetString(mRm, "R80003", "取消");
                    break;
                case "start":
                    actTitle = Util.GetString(mRm, "R83668", "开始执行");
                    break;
            }

            if (act == "deltmp")
            {
                model = Util.GetString(mRm, "R83313", "删除模板");
                // The message template gets name and then actTitle as its two @ values.
                msg = ResourceExternal.ErrMsg(Util.GetString(mRm, "R83669", "删除模板 @ - @"), name, actTitle);
            }
            else if (act == "deltmpdata")
            {
                model = Util.GetString(mRm, "R83314", "删除模板数据");
                msg = ResourceExternal.ErrMsg(Util.GetString(mRm, "R83670", "删除模板 @ 的数据 - @"), name, actTitle);
            }

            DBHelper.LogAction(st, model, msg, "", "", "", CESEnum_LogType.LT_USER);
        }

        public ApiResult AddActLog(string act, string type, string name)
        {
            _AddActLog(act, type, name);
            return Api();
        }

        /// <summary>
        /// Assigns classId to each object according to its type. Types not listed in the switch are
        /// skipped. The first failed update returns its repository error, and earlier updates stay
        /// applied.
        /// </summary>
        public ApiResult UpdObjClass(List<ObjModel> ps, int classId)
        {
            try
            {
                cTmpRepo tmpRepo = new cTmpRepo();
                tmpRepo.Connect(st, "", "");

                ESTmpWordRepo wordRepo = new ESTmpWordRepo();
                wordRepo.Connect(st, "", "");

                ESQryRepo qryRepo = new ESQryRepo();
                qryRepo.Connect(st, "", "");

                foreach(var p in ps)
                {
                    switch (p.ObjType)
                    {
                        case CESEnum_objType.OT_RTTABLE:
                            if (!tmpRepo.UpdateClassId(p.RtId, classId))
                                return Api(-1, tmpRepo.ErrDescription);
                            break;
                        case CESEnum_objType.OT_QRY:
                            // For queries, RtId holds a numeric id. A non-numeric value makes
                            // int.Parse throw, and the catch turns that into Api(-1, message).
                            if (!qryRepo.UpdateClassId(int.Parse(p.RtId), classId))
                                return Api(-1, qryRepo.ErrDescription);
                            break;
                        case CESEnum_objType.OT_WORD:
                            if (!wordRepo.UpdateClassId(p.RtId, classId))
                                return Api(-1, wordRepo.ErrDescription);
                            break;
                    }
                }
                return Api();
            }
            catch (Exception ex)
            {
                return Api(-1, ex.Message);
            }
        }

        /// <summary>
        /// All objects as items of the template tree; Dgn tells whether this user may design the object.
        /// </summary>
        protected List<MenuItem> GetAllObjs()
        {
            // Objects returned for the current UserId are the ones this user may design. The
            // second call, with 0, lists every object, and each is flagged by membership in the
            // first set.
            cBOs mine = GetAllBOsForDesigner(-1, UserId, 0);
            return GetAllBOsForDesigner(-1, 0, 0).Select(t => MakeMenuItem(t, mine.ContainsId(t.ObjId))).ToList();
        }

        /// <summary>
        /// Wraps a business object as a tree node. Type holds the enum's integer value as text, for
        /// example "3" rather than the enum name.
        /// </summary>
        MenuItem MakeMenuItem(cBO item, bool dgn)
        {
            MenuItem menu = new MenuItem
            {
                ClassId = item.ClassId,
                Name = item.Name,
                Id = item.ObjId.ToString(),
                Type = ((int)item.ObjType).ToString(),
                RtId = item.RtId
            };
            menu.Data = new
            {
                RtId = item.RtId,
                Dgn = dgn,
                ObjType = item.ObjType,
                No = item.No,
                ClassFullName = item.ClassFullName,
                CreUName = ((BOItem)item).CreUName,
                CreTime = ((BOItem)item).CreTime,
                UpdUName = ((BOItem)item).UpdUName,
                UpdTime = ((BOItem)item).UpdTime,
                ClassPath = item.ClassPath,
                CheckOutInfo = item.CheckOut ? Util.GetString(mRm, "R84652", "被打开") + "(" + item.CheckoutByName + ")" : ""
            };
            return menu;
        }
    }
}
