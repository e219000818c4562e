/*
 * Renders the left-hand classic layout panels for a dashboard component. LoadCLayOut merges a
 * posted component into the stored one, resets chart size and label position when the chart type
 * changes, and saves the component. It then updates or adds each analysed field, regenerates the
 * component's SQL text from the reloaded record, and fills ViewBag with the query result and a
 * briefly cached copy of the source table. The filter, drill and map-match actions each start from
 * the component returned by LoadComponentData and add one extra data set for their partial view.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Microsoft.AspNetCore.Mvc;

using MiviBex.BLL;
using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.Web.Controllers
{
    public partial class AnalysisController : BaseAuthController
    {
        #region 公用方法

        /// <summary>
        /// 加载看板左侧经典布局数据
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadCLayOut()
        {
            // The component id and the posted component JSON both come from the same request
            // collection.
            var request = GetRequest();
            int cid = ConvertHelper.ToInt32(request["cid"]);
            var postComponent = ConvertHelper.ToJsonObj<ES_BIComponentModel>(request["Component"]);
            var dbComponent = ES_BIComponentBLL.Get(new ES_BIComponentModel() { CId = cid });
            // When either the stored or the posted component is missing, nothing is saved and the
            // stored component is rendered as it is.
            if (dbComponent != null && postComponent != null)
            {
                #region 3.0 兼容
                // Size and label position are reset only when the chart type changes. For example,
                // switching to type 7 sets size "75", types 17 and 18 share "40", and any unlisted
                // type gets "0".
                if (dbComponent.ChartType != postComponent.ChartType)
                {
                    //切换组件类型处理
                    switch (postComponent.ChartType)
                    {
                        #region 切换组件类型处理
                        case 4://饼图
                            dbComponent.ChartSize = "70";  //饼图大小
                            break;
                        case 5://环图
                            dbComponent.ChartSize = "70";  //饼图大小
                            break;
                        case 6://玫瑰图Area
                            dbComponent.ChartSize = "70";  //饼图大小
                            break;
                        case 7://玫瑰图Radius
                            dbComponent.ChartSize = "75";  //饼图大小
                            break;
                        case 8://漏斗图
                            dbComponent.ChartSize = "100";  //饼图大小
                            break;
                        case 9://仪表盘
                            dbComponent.ChartSize = "80";  //饼图大小
                            break;
                        case 10://半圆图
                            dbComponent.ChartSize = "80";  //饼图大小
                            break;
                        case 11://热力图
                            dbComponent.ChartSize = "80";  //饼图大小
                            break;
                        case 12:
                            dbComponent.ChartSize = "80";  //饼图大小
                            break;
                        case 13:
                            dbComponent.ChartSize = "90";  //饼图大小
                            break;
                        case 14:
                            dbComponent.ChartSize = "90";  //饼图大小
                            break;
                        case 15:
                            dbComponent.ChartSize = "70";  //饼图大小
                            break;
                        case 17:
                        case 18:
                            dbComponent.ChartSize = "40";  //饼图大小
                            break;
                        default:
                            dbComponent.ChartSize = "0";  //饼图大小
                            break;
                            #endregion
                    }
                    // dbComponent is known to be non-null inside this block, so the styles always
                    // come from GetStylesJson.
                    var styles = dbComponent != null ? dbComponent.GetStylesJson() : new ES_BIComponentStyle();
                    // QuotaShowPos is rewritten only if it was already set. Switching to type 13
                    // turns "top" into "insideTop", type 8 gets "inside", and every other type
                    // gets "top".
                    if (!string.IsNullOrWhiteSpace(styles.QuotaShowPos))
                    {
                        //兼容老版数据
                        if (new[] { 11, 13, 14 }.Any(o => o == postComponent.ChartType))
                            styles.QuotaShowPos = "insideTop";
                        else if (postComponent.ChartType == 8)
                            styles.QuotaShowPos = "inside";
                        else
                            styles.QuotaShowPos = "top";
                    }
                    // The styles are serialized back so that the Update call below stores them.
                    dbComponent.Styles = ConvertHelper.ToJson(styles);
                }
                #endregion
                // The posted values are copied only after the compatibility block, so the type
                // comparison above still saw the old stored type.
                dbComponent.ChartType = postComponent.ChartType;
                dbComponent.Title = postComponent.Title;
                dbComponent.TitleHtml = postComponent.TitleHtml;
                dbComponent.TableId = postComponent.TableId;
                dbComponent.ChartStyle = postComponent.ChartStyle;
                dbComponent.ChartColor = postComponent.ChartColor;
                dbComponent.DTFullData = postComponent.DTFullData;
                ES_BIComponentBLL.Update(dbComponent);
                // Analysed fields are processed only when the component's table is loaded.
                if (dbComponent.Table != null)
                {
                    foreach (ES_BIAnalyseFldModel afld in postComponent.AnalyseFldList)
                    {
                        // A positive AFId marks an existing row to update; any other value means a
                        // new row to insert.
                        if (afld.AFId > 0)
                        {
                            #region 修改
                            // FormatType 4 forces DateGroupType 7. Otherwise a field whose data
                            // field has BaseType 3 may not keep DateGroupType 7 and is reset to 1.
                            if (afld.FormatType == 4)
                                afld.DateGroupType = 7;
                            else if (afld.TableFldId > 0)
                            {
                                ES_BITableFieldModel dbTableFld = dbComponent.Table.FieldList.FirstOrDefault(o => o.TableFldId == afld.TableFldId);
                                if (dbTableFld != null && dbTableFld.DataField != null && dbTableFld.DataField.BaseType == 3 && afld.DateGroupType == 7)
                                {
                                    afld.DateGroupType = 1; //修复字段类型逻辑，因字段类型切换引入的bug
                                }
                            }
                            // Rename passes through RegexHelper.SqlFilter before it is stored.
                            afld.Rename = RegexHelper.SqlFilter(afld.Rename);
                            ES_BIAnalyseFldBLL.Update(afld);
                            #endregion
                        }
                        else
                        {
                            #region 新增
                            // A new field with Axis 3 and SumMode 0 defaults to SumMode 1 unless
                            // the chart type is 18 or 19. For example, chart type 2 turns 0 into
                            // 1, while chart type 18 keeps 0.
                            afld.SumMode = dbComponent.ChartType != 18 && dbComponent.ChartType != 19 && (afld.SumMode == 0 && afld.Axis == 3) ? 1 : afld.SumMode;
                            if (afld.TableFldId > 0)
                            {
                                // On insert, a BaseType 3 field always gets DateGroupType 1,
                                // whatever value was posted.
                                ES_BITableFieldModel dbTableFld = dbComponent.Table.FieldList.FirstOrDefault(o => o.TableFldId == afld.TableFldId);
                                if (dbTableFld != null && dbTableFld.DataField != null && dbTableFld.DataField.BaseType == 3)
                                {
                                    afld.DateGroupType = 1; //修复字段类型逻辑，因字段类型切换引入的bug
                                }
                            }
                            else if (afld.TableFldId == -1)
                            {
                                //复合增长率特殊处理
                                afld.SumMode = 8;
                                // TableFldId -1 is the compound-growth-rate entry. It always gets
                                // SumMode 8 and a localized name, replacing any posted name.
                                afld.Rename = LangHelper.GetString("R65046", "");
                            }
                            ES_BIAnalyseFldBLL.Add(afld);
                            #endregion
                        }
                    }
                    // Runs once after every posted field has been saved, keyed by the component
                    // id.
                    ES_BIAnalyseFldBLL.DeleteStatus(dbComponent.CId);
                }
                // The component is reloaded so that GenSQLTxt works from the fields just saved;
                // the next Update stores the new SQL text.
                dbComponent = ES_BIComponentBLL.Get(new ES_BIComponentModel() { CId = cid });
                dbComponent.SQLTxt = ES_BIComponentBLL.GenSQLTxt(dbComponent);
                ES_BIComponentBLL.Update(dbComponent);
            }
            string errMsg = "";
            ViewBag.Component = dbComponent;
            ViewBag.Board = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel() { ObjId = dbComponent.ObjId });
            // errMsg is passed by ref and receives any error from GetTable. The same variable is
            // reused by the table load below.
            ViewBag.CTable = ES_BIComponentBLL.GetTable(dbComponent, BaseInfo.UserModel, ref errMsg);
            ViewBag.ErrMsg = errMsg;
            //加上数据缓存
            string backDataKey = "BackData_" + dbComponent.TableId + "_" + ConvertHelper.ToJson(BaseInfo.UserModel);
            var metaData = QZCache.Get(backDataKey) as DataTable;
            if (metaData == null)
            {
                metaData = ES_BITableBLL.GetTable(ES_BITableBLL.Get(new ES_BITableModel() { TableId = dbComponent.TableId }), BaseInfo.UserModel, ref errMsg);
                QZCache.Set(backDataKey, metaData, DateTime.Now.AddMinutes(2));
            }
            ViewBag.BITable = metaData;
            // The partial view's model is the component's table; the rest of its data travels
            // through ViewBag.
            return PartialView("_CELayOut", ViewBag.Component.Table);
        }

        /// <summary>
        /// 加载看板左侧经典经典筛选组件
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadCEFilter()
        {
            ES_BIComponentModel dbComponent = LoadComponentData();
            // The tree nodes are built from the fields of the component's table.
            ViewBag.ZNodes = ES_BITableBLL.GetZNodeWithFldByTableId(dbComponent.TableId, true);
            return PartialView("_CEFilter");
        }

        /// <summary>
        /// 加载看板左侧经典布局下钻界面
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadCEDrill()
        {
            LoadComponentData();
            // A drillId of zero or less, including a missing value, yields an empty drill model
            // instead of a database lookup.
            int drillId = ConvertHelper.ToInt32(Request["drillId"]);
            ViewBag.Drill = drillId > 0 ? ES_BIAnalyseDrillBLL.Get(new ES_BIAnalyseDrillModel() { DrillId = drillId }) : new ES_BIAnalyseDrillModel();
            return PartialView("_CEDrill");
        }


        /// <summary>
        /// 加载地图的组件
        /// </summary>
        /// <returns></returns>
        public ActionResult LoadCEMapMatch()
        {
            ES_BIComponentModel dbComponent = LoadComponentData();
            int tfldId = ConvertHelper.ToInt32(Request["tfldId"]);
            string errMsg = "";
            // Unlike LoadCLayOut, this loads the full table on every call without using the cache.
            var metaData = ES_BITableBLL.GetTable(dbComponent.Table, BaseInfo.UserModel, ref errMsg);
            var dbTableFld = dbComponent.Table.FieldList.FirstOrDefault(o => o.TableFldId == tfldId);
            if (dbTableFld != null)
            {
                // ToTable with distinct set to true keeps one row per distinct value of the chosen
                // field's column. If the field id is not found, neither ViewBag entry is set.
                ViewBag.CTable = metaData.DefaultView.ToTable(true, new[] { ES_BITableBLL.GetFldName(dbTableFld, false) });
                ViewBag.GeoMatchList = ES_BITableGeoMatchBLL.GetList(new ES_BITableGeoMatchModel() { TableFldId = tfldId });
            }
            return PartialView("_CEMapMatch");
        }

        #endregion
    }
}
