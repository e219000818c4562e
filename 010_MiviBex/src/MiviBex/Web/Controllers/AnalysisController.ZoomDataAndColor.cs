/*
 * Actions that each call LoadComponentData and then return a partial view, reading the component
 * and its table from ViewBag.Component and ViewBag.CTable after that call. LoadToolZoom also
 * shapes the data by chart type: types below 4 get a paged table, with pivot JSON for type 2; type
 * 8 gets a map series built from geo matches; other types above 3 get ECharts data.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using MiviBex.Common;
using MiviBex.Model;
using MiviBex.BLL;
using System.Data;


namespace MiviBex.Web.Controllers
{
    public partial class AnalysisController : BaseAuthController
    {
        #region 联动 缩放 TOOLZOOM
        public ActionResult LoadToolZoom()
        {
            ES_BIComponentModel m = LoadComponentData();
            ViewBag.DataTable = (DataTable)ViewBag.CTable;
            ES_BIComponentStyle style = m != null ? m.GetStylesJson() : new ES_BIComponentStyle();
            int pageId = ConvertHelper.ToInt32(Request["pageId"]);
            int pageCount = 0;
            if (m.ChartType < 4)
            {
                DataTable dtIntro = ViewBag.CTable;
                // Paging only applies when ChartPageSize is positive; otherwise pageCount stays 0
                // and the whole table is shown.
                if (style.ChartPageSize > 0)
                    dtIntro = dtIntro.Page(pageId, ref pageCount, style.ChartPageSize);
                ViewBag.PageCount = pageCount;
                ViewBag.DataTable = dtIntro;
                if (m.ChartType == 2)
                {
                    //透视表
                    var pivotList = ES_BIComponentBLL.GetPivotJSON(dtIntro, (ES_BIComponentModel)ViewBag.Component);
                    ViewBag.TableJson = ConvertHelper.ToJson(pivotList);
                    ViewBag.PvtFld = Request["pvtFld"];
                }
            }
            else if (m.ChartType == 8)
            {
                // Lists the geo entries whose parent is 100000, sorted by name; the same list is
                // passed on to build the map series.
                ViewBag.GeoList = BLL.ES_BIGeoBLL.GetList(new ES_BIGeoModel() { ParentGeoId = 100000 })
                                                .OrderBy(o => { return o.GeoName; }).ToList();
                // Only the first field with Axis 1 drives the geo matching; if there is none, no
                // series or map name is set.
                var aFld = m.AnalyseFldList.FirstOrDefault(o => { return o.Axis == 1; });
                if (aFld != null)
                {
                    var geoList = ES_BITableGeoMatchBLL.GetList(new ES_BITableGeoMatchModel() { TableFldId = aFld.BITableField.TableFldId });
                    // Starts at the same root id used for the geo list; GetEChartMapSeries takes
                    // it by ref and may change it.
                    string loadMapName = "100000";
                    ViewBag.Series = ES_BIComponentBLL.GetEChartMapSeries(m, ViewBag.CTable, geoList, ref loadMapName, ViewBag.GeoList);
                    ViewBag.LoadMapName = loadMapName;
                }
            }
            else if (m.ChartType > 3)
            {
                ES_BIEChartModel eChart = new ES_BIEChartModel();
                // eChart is passed by ref and filled in by InitEChartData.
                ES_BIComponentBLL.InitEChartData(m, ViewBag.CTable, ref eChart);
                ViewBag.EChart = eChart;
            }
            return PartialView("_ToolZoom");
        }
        #endregion

        #region 联动 数据 TOOLVIEWDATA
        public ActionResult LoadToolViewData()
        {
            LoadComponentData();
            return PartialView("_ToolViewData");
        }

        /// <summary>
        /// Drilling reuses the view-data partial.
        /// </summary>
        public ActionResult DrillData()
        {
            LoadComponentData();
            return PartialView("_ToolViewData");
        }
        #endregion

        #region 编辑 COLOR
        public ActionResult LoadColor()
        {
            LoadComponentData();
            return PartialView("_CEColor");
        }

        public ActionResult LoadColorBg()
        {
            LoadComponentData();
            return PartialView("_CEColorBg");
        }

        public ActionResult LoadColorFld()
        {
            LoadComponentData();
            return PartialView("_CEColorFld");
        }
        public ActionResult LoadColorFont()
        {
            LoadComponentData();
            return PartialView("_CEColorFont");
        }
        public ActionResult LoadAxisMaxFld()
        {
            LoadComponentData();
            return PartialView("_CEAxisMaxFld");
        }
        #endregion
    }
}
