/*
 * Builds the partial views for the dashboard designer's widget panels (button, clock, filter,
 * table browser and table preview). Each action reads an id from the request, loads the matching
 * component or table through the BLL classes, puts the results in ViewBag and returns a named
 * partial view that renders them. The actions share no state. Trees, table lists and access rights
 * are worked out for the current user from BaseInfo.UserModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using MiviBex.BLL;
using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.Web.Controllers
{
    public partial class AnalysisController : BaseAuthController
    {
        /// <summary>
        /// 载入按钮
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadDgnButton()
        {
            int cid = ConvertHelper.ToInt32(Request["cid"]);
            ES_BIComponentModel cModel = ES_BIComponentBLL.Get(new ES_BIComponentModel{CId=cid});
            ViewBag.Component = cModel;
            ViewBag.ZNodes = ES_BIDashBoardBLL.GetZNode(BaseInfo.UserModel, false, 0, true, false, true, false);
            // Loads every component that shares this button's ObjId and keeps only those of Button
            // type, so FilterList stays unset when the list call returns null.
            var fList = ES_BIComponentBLL.GetList(new ES_BIComponentModel {ObjId = cModel.ObjId}, false);//目标看板下的按钮组件
            if (fList != null)
                ViewBag.FilterList = fList.Where(o=>o.Type==(int)ESEnumType.ComponentTypes.Button).ToList();

            return PartialView("_DgnButton");
        }
        /// <summary>
        /// 载入时钟
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadClock()
        {
            int cid = ConvertHelper.ToInt32(Request["cid"]);
            ES_BIComponentModel cModel = ES_BIComponentBLL.Get(new ES_BIComponentModel {CId = cid});
            ViewBag.Component = cModel;
            return PartialView("_DgnClock");
        }
        /// <summary>
        /// 载入过虑器
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadDgnFilter()
        {
            int cid = ConvertHelper.ToInt32(Request["cid"]);
            ES_BIComponentModel cModel = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            ViewBag.Component = cModel;

            //获取所有的表
            var tList = ES_BITableBLL.GetList();
            // The view gets only the tables that the current user may analyse, filtered from the
            // full list above.
            ViewBag.TableList =ES_BITableBLL.GetAnalysisTableList(tList, BaseInfo.UserModel);//有权限的表
            // The null is cast so that the call binds to the GetZNode overload taking a table
            // logic list.
            ViewBag.ZNodes = ES_BITableBLL.GetZNode(BaseInfo.UserModel, (List<ES_BITableLogicModel>)null);
            return PartialView("_DgnFilter");
        }
        /// <summary>
        /// 载入表浏览
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadTableBrowser()
        {
            int objId = ConvertHelper.ToInt32(Request["objId"]);
            ViewBag.ObjId = objId;
            ViewBag.TableList = ES_BITableBLL.GetList();
            bool isMoblie = CommonHelper.IsMoblie(Request.UserAgent);
            ViewBag.IsMobile = isMoblie;
            // The table tree is built only for desktop user agents, because the pad view below
            // does not use ZNodes.
            if (!ViewBag.IsMobile)
                ViewBag.ZNodes = ES_BITableBLL.GetZNode(BaseInfo.UserModel, (List<ES_BITableLogicModel>)null);
            ViewBag.IsAdmin = ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel);

            return PartialView(!ViewBag.IsMobile ? "_DgnTableBrowser" : "_DgnTableBrowserPad");
        }

        /// <summary>
        /// 载入表浏览
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadDgnTablePreview()
        {//源数据表、融合数据表浏览器，可自定义SQL表达式
            int tableId = ConvertHelper.ToInt32(Request["tableId"]);
            string msg = "";
           ES_BITableModel tableModel= ES_BITableBLL.Get(new ES_BITableModel {TableId = tableId});
            // The loaded model's DataView is rewritten with ToSqlTop(100) before GetTable runs it,
            // so the preview uses the limited expression instead of the stored one.
            tableModel.DataView=tableModel.DataView.ToSqlTop(100);
            // GetTable runs with the current user's context and receives msg by reference.
            ViewBag.Table = ES_BITableBLL.GetTable(tableModel, BaseInfo.UserModel, ref msg);
            ViewBag.AclOfAnalysis = ES_DtDesignAclBLL.AclOfAnalysis(tableId, BaseInfo.UserModel);

            return PartialView("_DgnTablePreview");

        }
    }
}
