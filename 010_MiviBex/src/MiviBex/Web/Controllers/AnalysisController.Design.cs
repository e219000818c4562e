/*
 * Serves the dashboard design pages: the design view, its data-source panel, the table-relation
 * panel and the static-text editor partial. Each action reads ids from the request, loads records
 * through the BLL classes and passes them to a Razor view through ViewBag. Design, DesignData and
 * DesignDataRelation first look up the session log from cache and, when none is found, render the
 * shared message view instead of their own. LoadDgnEditor has no such check. Design and DesignData
 * call GetRequest before reading objId.
 */
using MiviBex.BLL;
using MiviBex.Model;
using MiviBex.Common;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System;

namespace MiviBex.Web.Controllers
{
    /// <summary>
    /// 看板分析控制器
    /// </summary>
    public partial class AnalysisController : BaseAuthController
    {
        //看板设计
        public ActionResult Design()
        {
            // A null cached session log ends the action early with a localized message on the
            // shared message page.
            ES_SesLogModel loginfo = ES_SesLogBLL.GetByCache();
            if (loginfo == null)
            {
                ViewBag.Msg = LangHelper.GetString("R65521");
                return View("~/Views/Help/Msg.cshtml");
            }
            GetRequest();
            // The converted objId keys the board lookup, the component list, the tree nodes and
            // the linkage list below.
            int boardId = Request["objId"].ToInt32();

            ES_BIDashBoardModel result = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel() { ObjId = boardId });
            // An unknown board ends here with a message page, so the design view always receives a
            // non-null Board.
            if (result == null)
            {
                ViewBag.Msg = LangHelper.GetString("R65274");
                return View("~/Views/Help/Msg.cshtml");
            }

            ViewBag.Board = result;  //看板

            List<ES_BIComponentModel> componentModelList = ES_BIComponentBLL.GetList(new ES_BIComponentModel() { ObjId = boardId }, true);
            // The tree nodes are built for the current user against this board.
            ViewBag.ZNodes = ES_BIDashBoardBLL.GetZNode(BaseInfo.UserModel, true, boardId);
            ViewBag.ComponentList = componentModelList; //子组件
                                                        //穿透列表
            int CId = Request["fromCId"].ToInt32();
            // JumpList is set only when fromCId is positive, so the view must handle it being
            // absent.
            if (CId > 0)
            {
                ViewBag.JumpList = ES_BIComponentJumpBLL.GetList(new ES_BIComponentJumpModel() { CId = CId });
            }
            ViewBag.LinkageList = ES_BILinkageBLL.GetListByObjId(boardId);
            ViewBag.Token = BaseInfo.Token;//token
            return View();
        }


        /// <summary>
        /// 看板设计Data的API
        /// </summary>
        /// <returns></returns>
        public ActionResult DesignData()
        {
            //加载数据
            ES_SesLogModel loginfo = ES_SesLogBLL.GetByCache();
            if (loginfo == null)
            {
                ViewBag.Msg = LangHelper.GetString("R65521");
                return View("~/Views/Help/Msg.cshtml");
            }
            GetRequest();
            int boardId = Request["objId"].ToInt32();


            ViewBag.Board = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel() { ObjId = boardId });  //看板


            List<ES_BIComponentModel> componentModelList = ES_BIComponentBLL.GetList(new ES_BIComponentModel() { ObjId = boardId }, true);

            // Only components with a positive TableId are kept. BITableList then holds each kept
            // component's Table in the same order, so the two ViewBag lists line up index by
            // index.
            List<ES_BIComponentModel> componentReal = componentModelList.Where(o => o.TableId > 0).ToList();
            ViewBag.BITableList = componentReal.Select(o => o.Table).ToList();


            ViewBag.ComponentList = componentReal; //子组件
            return View();
        }

        /// <summary>
        /// 设计页面 表关系设置
        /// </summary>
        /// <returns></returns>
        public ActionResult DesignDataRelation()
        {
            //加载数据
            ES_SesLogModel loginfo = ES_SesLogBLL.GetByCache();
            if (loginfo == null)
            {
                ViewBag.Msg = LangHelper.GetString("R65521");
                return View("~/Views/Help/Msg.cshtml");
            }
            int tableId = Request["tableId"].ToInt32();

            ES_BITableModel tableModel = ES_BITableBLL.Get(new ES_BITableModel() { TableId = tableId });
            // When no table matches, none of the four ViewBag entries are set, yet DesignDataRe is
            // still rendered.
            if (tableModel != null)
            {
                ViewBag.BITable = tableModel;
                ViewBag.TableReNodeList = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel() { TableId = tableId });
                ViewBag.TableReGroupList = ES_BITableReGroupBLL.GetList(new ES_BITableReGroupModel() { TableId = tableId });
                ViewBag.TableRelationList = ES_BITableRelationBLL.GetList(new ES_BITableRelationModel() { TableId = tableId });
            }




            // The view name differs from the action name, so it is given explicitly.
            return View("DesignDataRe");
        }


        /// <summary>
        /// 数据模型编辑器
        /// </summary>
        public ActionResult LoadDgnEditor()
        {
            int cId = Request["cid"].ToInt32();
            ES_BIComponentModel cModel = ES_BIComponentBLL.Get(new ES_BIComponentModel() { CId = cId });
            ViewBag.Content = "";
            // Content stays empty unless the component exists with Type 1 and StaticType 1, in
            // which case its stored static text is loaded into the editor.
            if (cModel != null && cModel.Type == 1 && cModel.StaticType == 1)
            {
                ViewBag.Content = cModel.StaticTxt;
            }
            ViewBag.Limit = 1000;
            ViewBag.CId = cId;

            // Returned as a partial view, so it renders without the site layout.
            return PartialView("_DgnEditor");
        }
    }
}
