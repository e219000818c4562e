/*
 * Serves the dashboard designer's pop-up panels: editors, sliders, templates, chart property
 * setters and dashboard access settings. Each action reads an id from the request and loads a BI
 * component or dashboard through the BLL layer. It then places the results on ViewBag and returns
 * a partial view for the page to insert. The actions share no state with one another, apart from
 * the static GeoTrans map.
 */
using System.Web;
using Microsoft.AspNetCore.Mvc;
using MiviBex.Common;
using MiviBex.Model;
using MiviBex.BLL;
using ESCore;
using System.Collections.Generic;
using System.Linq;
using MiviBex.Common.BIcomponent;
using MiviBex.Model.BIFilter;
using System.Data.Common;
using MiviBex.Common.Properties;
using System;

namespace MiviBex.Web.Controllers
{
    public partial class AnalysisController : BaseAuthController
    {
        /// <summary>
        /// Public, static and mutable, so one instance is shared by every request; each of the four
        /// keys maps to itself plus 100, e.g. 110000 to 110100.
        /// </summary>
        public static Dictionary<int, int> GeoTrans = new Dictionary<int, int>() { { 110000, 110100}, { 120000, 120100 }, { 310000, 310100},{ 500000, 500100} };
        #region 图形设计器

        /// <summary>
        /// 加载图形设计器
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadCEEditor()
        {
            var cId = ConvertHelper.ToInt32(Request["cid"]);
            var component = ES_BIComponentBLL.Get(new ES_BIComponentModel() { CId = cId });

            ViewBag.Content = "";
            // Content stays an empty string when the component is missing or is not a chart type,
            // so the editor opens blank rather than with another type's TitleHtml.
            if (component != null && component.Type == (int)EBIComponentType.Chart)
                ViewBag.Content = component.TitleHtml;
            // A fixed value handed to the editor view; it does not depend on the component.
            ViewBag.Limit = 1000;
            ViewBag.CId = cId;
            return PartialView("_CEEditor");
        }

        #endregion

        #region 图形条件

        /// <summary>
        /// 加载图形滑块条件
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadCESlider()
        {
            var cId = ConvertHelper.ToInt32(Request["cid"]);
            var component = ES_BIComponentBLL.Get(new ES_BIComponentModel() { CId = cId });
            ViewBag.Component = component;
            return PartialView("_CESlider");
        }

        #endregion

        #region 图形模板设计器

        /// <summary>
        /// 加载图形模板设计器
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadESTemplate()
        {
            var cId = ConvertHelper.ToInt32(Request["cid"]);
            var component = ES_BIComponentBLL.Get(new ES_BIComponentModel() { CId = cId });
            // rowData arrives as a JSON array of strings and is passed on together with the
            // component and the current user's model to build the template list.
            var rowData = ConvertHelper.ToJsonObj<List<string>>(Request["rowData"]);

            ViewBag.BITmpList = ES_BIComponentBLL.GetESTemplateList(component, rowData, BaseInfo.UserModel);
            return PartialView("_DgnESTemplate");
        }

        #endregion

        #region 授权设置器

        /// <summary>
        /// 加载看板授权设置器
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadBoardAcl()
        {
            var objId = ConvertHelper.ToInt32(Request["objId"]);
            var board = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel() { ObjId = objId });

            var aclList = ES_AclBLL.GetList(new ES_AclModel() { ObjId = objId }, true);
            // Only entries authorized by organ user or by role reach the view; entries with any
            // other AuthBy value are dropped.
            ViewBag.AclList = (from o in aclList where o.AuthBy == (int)EAclAuthBy.OrganUser || o.AuthBy == (int)EAclAuthBy.Role select o).ToList();

            ViewBag.Board = board;
            return PartialView("_BoardAcl");
        }

        /// <summary>
        /// 加载看板授权人员
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadBoardUser()
        {
            var objId = ConvertHelper.ToInt32(Request["objId"]);
            ViewBag.Board = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel() { ObjId = objId });
            // The user picker gets the department tree, while LoadBoardRole below supplies the
            // role-class tree for the same board.
            ViewBag.ZNode = ES_DeptBLL.GetZNode();
            return PartialView("_BoardUser");
        }

        /// <summary>
        /// 加载看板授权角色
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadBoardRole()
        {
            var objId = ConvertHelper.ToInt32(Request["objId"]);
            ViewBag.Board = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel() { ObjId = objId });
            ViewBag.ZNode = ES_RoleBLL.GetRoleClassZNode();
            return PartialView("_BoardRole");
        }

        /// <summary>
        /// 加载树形选择
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadTree()
        {
            // The match is exact and case-sensitive, so only "role" shows the role tree; any other
            // value, or none, takes the department branch.
            if (ConvertHelper.ToString(Request["type"]) == "role")
            {
                // 角色树形
                ViewBag.ZNode = ES_RoleBLL.GetZNode();
            }
            else
            {
                var authId = ConvertHelper.ToInt32(Request["authId"]);
                var acl = ES_AclBLL.Get(new ES_AclModel { AuthId = authId });

                // When no ACL matches authId, ZNode is never set and _BoardTree renders without a
                // tree.
                if (acl != null)
                {
                    // DeptIds is converted to an int array and passed to GetZNode along with the
                    // department tree request.
                    ViewBag.ZNode = ES_DeptBLL.GetZNode(ConvertHelper.ToInt32Array(acl.DeptIds));
                }
            }
            return PartialView("_BoardTree");
        }

        #endregion

        #region 柱形图属性设置

        /// <summary>
        /// 加载柱形图属性设置器
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadChartProp()
        {
            // Same lookup pattern as LoadCESlider; only the partial view differs, here the
            // column-chart property panel.
            var cId = ConvertHelper.ToInt32(Request["cid"]);
            var component = ES_BIComponentBLL.Get(new ES_BIComponentModel() { CId = cId });
            ViewBag.Component = component;
            return PartialView("_CEChartProp");
        }

        #endregion

        #region 侧柱图属性设置

        /// <summary>
        /// 加载侧柱图属性设置器
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadBarStack()
        {
            // Loads the component exactly as LoadChartProp does but renders the stacked-bar
            // property panel.
            var cId = ConvertHelper.ToInt32(Request["cid"]);
            var component = ES_BIComponentBLL.Get(new ES_BIComponentModel() { CId = cId });
            ViewBag.Component = component;
            return PartialView("_CEBarStack");
        }

        #endregion
    }
}
