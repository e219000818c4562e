/*
 * Controller actions for the war-room screens. Each reads query values from the request, loads
 * geography, analysis-field, table-field or component records through the BLL classes, and places
 * the results in ViewBag before returning a partial view. The map-tree action narrows geography
 * records to the children of one parent to build tree nodes. The format and style actions look up
 * one analysis field by id to choose a base type or chart type. The filter action calls
 * LoadComponentData to set things up before it renders.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MiviBex.BLL;
using MiviBex.Model;
using MiviBex.Common;

namespace MiviBex.Web.Controllers
{
    public partial class AnalysisController : BaseAuthController
    {
        #region 戰情室
        /// <summary>
        /// 載入電子地圖樹
        /// </summary>
        public ActionResult LoadCEMapTree()
        {
            int geoId = ConvertHelper.ToInt32(Request["geoId"]);
            int geoTypeSel = ConvertHelper.ToInt32(Request["geoTypeSel"]);
            int selGeoId = ConvertHelper.ToInt32(Request["selGeoId"]);

            //取得所有地理資料
            List<ES_BIGeoModel> geos = BLL.ES_BIGeoBLL.GetList(null).OrderBy(o => o.GeoId).ToList();

            //地圖底圖對應取得地理資料群
            if (geoTypeSel == 2 && GeoTrans.ContainsKey(geoId))
            {
                // When geoTypeSel is 2 and GeoTrans has an entry for geoId, the mapped id replaces
                // it, so the children are taken from the mapped group instead.
                geoId = GeoTrans[geoId];
            }
            // Keeps only the direct children of geoId, and both branches below filter this
            // narrowed list further.
            geos = geos.Where(o => o.ParentGeoId == geoId).ToList();

            //取得樹選項的節點
            if (geoTypeSel == 0)
            {
                // For type 0, only children with GeoId below 1000 become nodes, and selGeoId is
                // passed along so GetZNode can use it.
                ViewBag.ZNode = BLL.ES_BIGeoBLL.GetZNode(geos.Where(o => o.GeoId < 1000).ToList(), selGeoId);
            }
            else
            {
                // Ids above 100000 get a label built from the record's name and its parent's name,
                // looked up among GeoType 1 or 2 records; names A and B give "A-B", or just "A" if
                // the parent is not found.
                if (geoId > 100000)
                {
                    //拼表格名稱(西屯區-龍富里)
                    string ddlVal = "";
                    List<ES_BIGeoModel> Geo = BLL.ES_BIGeoBLL.GetList(null).Where(o => o.GeoType > 0 && o.GeoType < 3).ToList();
                    ES_BIGeoModel geo = Geo.FirstOrDefault(o => o.GeoId == geoId);
                    if (geo != null)
                    {
                        ddlVal += (geo.GeoName + "-");
                        geo = Geo.FirstOrDefault(o => o.GeoId == geo.ParentGeoId);
                        if (geo != null)
                        {
                            ddlVal += (geo.GeoName + "-");
                        }
                        ViewBag.ParentGeoName = ddlVal.TrimEnd('-');
                    }
                }

                //取得樹選項的節點
                geos = geos.Where(o => o.GeoId > 1000).ToList();
                geos = geos.Where(o => o.ParentGeoId == geoId).ToList();
                ViewBag.ZNode = BLL.ES_BIGeoBLL.GetZNode(geos, selGeoId);
            }

            return PartialView("_CEMapTree");
        }
        /// <summary>
        /// 載入欄位數值格式
        /// </summary>
        public ActionResult LoadCENumFMT()
        {
            int afid = ConvertHelper.ToInt32(Request["afid"]);

            ES_BIAnalyseFldModel AFld = BLL.ES_BIAnalyseFldBLL.Get(new ES_BIAnalyseFldModel() { AFId = afid});
            ViewBag.AFld = AFld;
            // A TableFldId of -1 means the field has no linked table field, so BaseType comes from
            // SumMode: a positive value gives 1, and anything else gives 2.
            if (AFld.TableFldId == -1)
            {
                if (AFld.SumMode > 0)
                {
                    ViewBag.BaseType = 1;
                }
                else
                {
                    ViewBag.BaseType = 2;
                }
            }
            else
            {
                // Otherwise BaseType is taken from the data field reached through the table field
                // record.
                ES_BITableFieldModel TableFld = BLL.ES_BITableFieldBLL.Get(new ES_BITableFieldModel() { TableFldId = AFld.TableFldId });
                ES_DataFieldModel fld = BLL.ES_DataFieldBLL.Get(new ES_DataFieldModel() { FldId = TableFld.FldId });
                ViewBag.BaseType = fld.BaseType;
            }


            return PartialView("_CENumFMT");
        }
        /// <summary>
        /// 載入欄位樣式
        /// </summary>
        public ActionResult LoadCEFldStyle()
        {
            int afid = ConvertHelper.ToInt32(Request["afid"]);

            ViewBag.AFld = BLL.ES_BIAnalyseFldBLL.Get(new ES_BIAnalyseFldModel() { AFId = afid });
            // The chart type comes from the component whose CId matches the field just stored in
            // ViewBag.
            ViewBag.ChartType = BLL.ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = ViewBag.AFld.CId }).ChartType;

            return PartialView("_CEFldStyle");
        }
        /// <summary>
        /// 載入戰情室篩選條件項目
        /// </summary>     
        public ActionResult LoadToolFilter()
        {
            LoadComponentData();

            return PartialView("_ToolFilter");
        }
        #endregion
    }
}
