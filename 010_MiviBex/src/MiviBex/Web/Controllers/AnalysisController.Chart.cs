/*
 * Renders one analysis component as a partial view chosen by its ChartType: a map, an ECharts
 * chart, a pivot table or a plain table. Each branch works from the component returned by
 * LoadComponentData and the data table in ViewBag.CTable, fills further ViewBag entries and
 * returns the matching view; the table branches first page rows in memory.
 */
using Microsoft.AspNetCore.Mvc;
using MiviBex.Common;
using MiviBex.BLL;
using MiviBex.Model;
using System.Linq;
using System.Data;

namespace MiviBex.Web.Controllers
{
    public partial class AnalysisController : BaseAuthController
    {
        /// <summary>
        /// 分析报表
        /// </summary>
        public ActionResult LoadCEChart()
        {
            var component = LoadComponentData();
            // Type 8 must be tested before the greater-than-3 branch, since 8 would otherwise be
            // rendered as an ordinary chart.
            if (component.ChartType == 8)//地图
            {
                ES_BIEChartModel eChart = new ES_BIEChartModel();
                ES_BIComponentBLL.InitEChartData(component, ViewBag.CTable, ref eChart);
                ViewBag.EChart = eChart;
                ViewBag.GeoList = ES_BIGeoBLL.GetList(null).Where(o => o.GeoType == 1 || o.GeoType == 2).OrderBy(o => o.GeoName).ToList();

                // Only the first analysed field with Axis 1 drives region matching; without one,
                // the map view gets no Series or LoadMapName.
                var baseFld = component.AnalyseFldList.FirstOrDefault(o => o.Axis == 1);
                if (baseFld != null)
                {
                    #region 图表地区匹配
                    var tableGeoMatch = ES_BITableGeoMatchBLL.GetList(new ES_BITableGeoMatchModel() { TableFldId = baseFld.BITableField.TableFldId });
                    string geoCode = "100000";//默认中国

                    // geoCode is passed by ref, so the series builder can replace the default with
                    // the region it matched, and that code then names the map to load.
                    ViewBag.Series = ES_BIComponentBLL.GetEChartMapSeries(component, ViewBag.CTable, tableGeoMatch, ref geoCode, ViewBag.GeoList);

                    ViewBag.LoadMapName = geoCode;
                    #endregion
                }

                return PartialView("_DgnMap");
            }
            else if (component.ChartType > 3)//图表
            {
                ES_BIEChartModel eChart = new ES_BIEChartModel();
                ES_BIComponentBLL.InitEChartData(component, ViewBag.CTable, ref eChart);
                ViewBag.EChart = eChart;
                return PartialView("_DgnChart");
            }

            int pageId = ConvertHelper.ToInt32(Request["pageId"]);
            var stylesJson = component != null ? component.GetStylesJson() : new ES_BIComponentStyle();
            int pageCount = 0;

            DataTable tableJson = (DataTable)ViewBag.CTable;
            // With a page size of 0 or less the whole table is sent and pageCount stays 0;
            // otherwise Page keeps the rows for pageId and sets pageCount.
            if (stylesJson.ChartPageSize > 0)
            {
                tableJson = tableJson.Page(pageId, ref pageCount, stylesJson.ChartPageSize);//内存分页
            }

            ViewBag.PageCount = pageCount;
            ViewBag.DataTable = tableJson;

            if (component.ChartType == 2)//透视表
            {
                // The pivot is built from the paged table, so with paging on it covers only the
                // current page's rows.
                var tblJson = ES_BIComponentBLL.GetPivotJSON(tableJson, (ES_BIComponentModel)ViewBag.Component);
                ViewBag.TableJson = ConvertHelper.ToJson(tblJson);
                ViewBag.PvtFld = Request["pvtFld"];
                ViewBag.PageCount = pageCount;
                return PartialView("_DgnTable_Pivot");
            }

            return PartialView("_DgnTable");
        }
    }
}
