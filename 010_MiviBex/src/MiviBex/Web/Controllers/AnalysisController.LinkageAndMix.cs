/*
 * Serves the dashboard designer's dialogs for mixing and linking components, and prepares one
 * component's data for display. Each action reads ids from the request, loads component records
 * through the business layer and passes them to a partial view through ViewBag. LoadComponentData
 * applies the dynamic, drill and linkage filters to the model in a fixed order before running its
 * query. It also rebuilds stale SQL and, for a mixed component, gathers the main chart and its
 * attached components.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.ComponentModel;
using System.Data.Common;
using ESCore.Data;//引入此命名空间调用数据库操作
using MiviBex.Model;//引入实体模型
using MiviBex.BLL;//引入业务逻辑
using MiviBex.Common;//引用公共方法
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Linq.Expressions;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using Newtonsoft.Json;

namespace MiviBex.Web.Controllers
{
    public partial class AnalysisController : BaseAuthController
    {
        #region 组件联动和混搭--------------------------------------------------------------
        /// <summary>
        /// 组件混搭
        /// </summary>
        public ActionResult LoadToolMix()
        {
            int cid = Request["cid"].ToInt32();//组件id
            int type = Request["type"].ToInt32();
            ES_BIComponentModel modelComponent = ES_BIComponentBLL.Get(new ES_BIComponentModel() { CId = cid });
            // Type 1 is forward mixing, so a component that already has a ParentCId is refused.
            // Type 0 is reverse mixing and needs a component that is already mixed.
            if (type == 1 && modelComponent.ParentCId != 0)
            {
                ViewBag.Msg = LangHelper.GetString("R65557", "");
                return PartialView("~/Views/Help/Msg.cshtml");
            }
            else if (type == 0 && modelComponent.ParentCId == 0)
            {
                ViewBag.Msg = LangHelper.GetString("R65558", "");
                return PartialView("~/Views/Help/Msg.cshtml");
            }
            ES_BIDashBoardModel modelDB = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel() { ObjId = modelComponent.ObjId });
            // Only components of Type 3 on the same dashboard are mixing candidates.
            List<ES_BIComponentModel> list = ES_BIComponentBLL.GetList(new ES_BIComponentModel() { ObjId = modelDB.ObjId }, false)
                .Where(o => o.Type == 3).ToList();
            if (type == 1)
            {
                // A main chart points to itself: for example, CId 7 with ParentCId 7. The
                // candidates are every other component that is either unlinked or a main chart.
                ViewBag.ComponentList = list.Where(o => o.CId != cid && (o.ParentCId == 0 || (o.ParentCId > 0 && o.ParentCId == o.CId))).ToList();//正向可以搭载的对象；组件未关联 或者 混搭主图
            }
            else
            {
                // Reverse candidates share the same main chart, and the list includes that main
                // chart and the current component.
                ViewBag.ComponentList = list.Where(o => o.ParentCId == modelComponent.ParentCId).ToList();//反向可以搭载的对象；主图相同组件
            }
            ViewBag.Component = modelComponent;
            return PartialView("_DgnMix");
        }

        /// <summary>
        /// 联动设置
        /// </summary>
        public ActionResult LoadToolLinkageSet()
        {
            int cid = Request["cid"].ToInt32();
            int objId = Request["objId"].ToInt32();
            List<ES_BIComponentModel> list = ES_BIComponentBLL.GetList(new ES_BIComponentModel() { ObjId = objId }, false);
            // This is null when cid is not on the given dashboard, and the view receives it
            // unchanged.
            ES_BIComponentModel model = list.FirstOrDefault(o => o.CId == cid);
            ViewBag.Component = model;
            ViewBag.ComponentList = list;
            ViewBag.LinkageList = ES_BILinkageBLL.GetList(new ES_BILinkageModel() { CId = cid });
            return PartialView("_DgnLinkageSet");
        }

        /// <summary>
        /// 联动手动匹配
        /// </summary>
        public ActionResult LoadToolLinkageManual()
        {
            int srcCId = Request["srcCId"].ToInt32();
            int desCId = Request["desCId"].ToInt32();
            ES_BIComponentModel modelSrc = ES_BIComponentBLL.Get(new ES_BIComponentModel() { CId = srcCId });
            ES_BIComponentModel modelDes = ES_BIComponentBLL.Get(new ES_BIComponentModel() { CId = desCId });
            // Display names are filled on both field lists so the view can label the source and
            // destination fields side by side.
            foreach (var item in modelSrc.Table.FieldList)
            {
                item.Rename = ES_BITableBLL.GetFldName(item, false);
            }
            foreach (var item in modelDes.Table.FieldList)
            {
                item.Rename = ES_BITableBLL.GetFldName(item, false);
            }
            if (modelDes.ParentCId > 0)//目标组件如果是搭载组件，则可选择的字段要包含主组件
            {
                // This fetches the components whose ParentCId equals the destination's own CId,
                // which are the components mixed onto it.
                ViewBag.DesComponentList = ES_BIComponentBLL.GetList(new ES_BIComponentModel() { ParentCId = modelDes.CId }, false);
            }
            // Existing manual matches are looked up by the pair of source and destination
            // component ids.
            ViewBag.LinkAgeManualList = ES_BILinkAgeManualBLL.GetList(new ES_BILinkAgeManualModel() { CId = srcCId, DesCId = modelDes.CId });
            ViewBag.Component = modelSrc;
            ViewBag.DesComponent = modelDes;
            return PartialView("_DgnLinkageManual");
        }
        #endregion

        /// <summary>
        /// 加载组件数据
        /// </summary>
        private ES_BIComponentModel LoadComponentData()
        {
            _Request req = GetRequest();
            int cid = req["cid"].ToInt32();
            ES_BIComponentModel model = ES_BIComponentBLL.Get(new ES_BIComponentModel() { CId = cid });
            ViewBag.Component = model;
            ViewBag.Board = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel() { ObjId = model.ObjId });
            ES_BIComponentBLL.GetDynamicFilter(model, req["filterWhere"]);
            // A missing drillSkip becomes -1, which skips nothing. A reset forces 0, so
            // SkipDrillFilter runs with 0.
            int drillSkip = ConvertHelper.ToInt32(req["drillSkip"] ?? "-1");
            if (ConvertHelper.ToBoolean(req["reset"]))
            {
                drillSkip = 0;
            }
            if (drillSkip > -1)
            {
                ES_BIComponentBLL.SkipDrillFilter(model, drillSkip);
            }
            // Drill and linkage filters are applied after the dynamic filter and the drill skip,
            // so both act on the already trimmed model.
            ES_BIComponentBLL.GetDrillFilter(model, req["drillData"]);
            ES_BIComponentBLL.GetLinkageFilter(model, req["linkageData"]);
            if (model.Table != null)
            {
                // If any analysis field has lost its table field, the SQL is regenerated and saved
                // first. Only then are those fields with a positive TableFldId deleted.
                if (model.AnalyseFldList.Where(o => o.BITableField == null).Count() > 0)//存在失效字段时重新生成SQL
                {
                    model.SQLTxt = ES_BIComponentBLL.GenSQLTxt(model);
                    ES_BIComponentBLL.Update(model);
                    foreach (var item in model.AnalyseFldList.Where(o => o.BITableField == null && o.TableFldId > 0))
                    {
                        ES_BIAnalyseFldBLL.Delete(item.AFId);
                    }
                }
            }
            // Edit mode or a ChartEdit URL caps the query at 100 rows unless DTFullData is set. A
            // Prepare/Design URL always caps it.
            if (((req["edit"].ToInt32() == 1 || req.RawUrl.Contains("ChartEdit")) && !model.DTFullData) || req.RawUrl.Contains("Prepare/Design"))
            {
                model.SQLTxt = StringExtensions.ToSqlTop(model.SQLTxt, 100);
            }
            string errMsg = "";
            // GetTable reports failures through errMsg rather than by throwing, and the view shows
            // that text.
            ViewBag.CTable = ES_BIComponentBLL.GetTable(model, BaseInfo.UserModel, ref errMsg);
            ViewBag.ErrMsg = errMsg;
            if (model.ParentCId > 0)
            {
                List<ES_BIComponentModel> mixList = ES_BIComponentBLL.GetList(new ES_BIComponentModel() { ParentCId = model.ParentCId }, false);
                List<ES_BIComponentModel> childList = mixList.Where(o => o.ParentCId != o.CId).ToList();
                // The main chart is the entry whose ParentCId equals its CId and goes to index 0.
                // If none is found, null is inserted there.
                childList.Insert(0, mixList.FirstOrDefault(o => o.ParentCId == o.CId));//主图放在首位
                ViewBag.ChildComList = childList;
            }
            // A missing notDesign flag defaults to "0".
            ViewBag.NotDesign = req["notDesign"] == null ? "0" : req["notDesign"];
            return model;
        }
    }
}
