/*
 * Renders the enlarged dialog view of one BI component. component.ChartType picks the branch: type
 * 2 with data gives a pivot table, other types below 4 an HTML summary table, type 8 a geo map,
 * and remaining types above 3 an ECharts chart. ExecuteAsync first derives shared lists from
 * component.AnalyseFldList, the ViewBag data table and the ChartColor settings, then writes markup
 * and inline scripts that embed those lists as JSON or raw text. Paging, the measure selector and
 * reloads post back to LoadToolZoom on Analysis and swap in the returned HTML, so every state
 * change re-runs this view on the server.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Newtonsoft.Json;
    using MiviBex.Web;
    using MiviBex.Common;
    using MiviBex.BLL;
    using MiviBex.Model;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Analysis/_ToolZoom.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed partial class Views_Analysis__ToolZoom : global::MiviBex.Web.PageBase
    {
#pragma warning disable 1998
        /// <summary>
        /// Runs once per request and writes the whole fragment in one pass; nothing inside is
        /// awaited. The C# locals computed before the first output branch are the only channel
        /// between server data and the emitted scripts. Any value a script needs must be computed
        /// above and written with Write or WriteLiteral before that script block closes, because
        /// the browser sees only the finished text.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            // The data table may be absent. The pivot, map and chart branches each test dt before
            // touching rows or columns, and the summary table branch turns a missing table into
            // the no-data message instead of a table.
            var dt = ViewBag.DataTable as DataTable;
            var component = ViewBag.Component as ES_BIComponentModel;
            // Style values such as FontSize, TableHeadFix, ChartPageSize and the axis settings are
            // later written straight into CSS and JavaScript. When no component is present, a
            // fresh ES_BIComponentStyle is used so that those reads have an object to read from.
            var style = component != null ? component.GetStylesJson() : new ES_BIComponentStyle();
            // pageId is read from the request and written back into reload URLs and pager goToPage
            // calls, so the page shown after a reload is the page that was requested. In the
            // summary table branch a pageId of 0 sends an empty or mismatched result to the
            // message instead of triggering a reload.
            int pageId = ConvertHelper.ToInt32(Request["pageId"]);
            var pageCount = ConvertHelper.ToInt32(ViewBag.PageCount);
            // The data table is serialized once here; only the pivot branch embeds this text, as
            // the records the pivot library aggregates.
            var json = ConvertHelper.ToJson(dt);
            // pvtFld is the AFId of the measure the pivot aggregates. The sum selector posts a new
            // value back through LoadToolZoom, and the script also uses it to preselect the
            // matching option.
            var pvtFld = ConvertHelper.ToInt32(ViewBag.PvtFld);
            // AFld is resolved by AFId first. When nothing matches, for example pvtFld 0 on a
            // first load, the first Axis 3 field in list order becomes the aggregated measure.
            // AFld then drives valuesFld, valuesFldIdx and the aggregator that the pivot script
            // uses.
            var AFld = component.AnalyseFldList.FirstOrDefault(o => o.AFId == pvtFld);
            if (AFld == null)
            {
                AFld = component.AnalyseFldList.FirstOrDefault(o => o.Axis == 3);
            }
            // afAxis1 lists the columns the summary table shows: Axis 1 and Axis 3 fields in list
            // order. Type 3 keeps only the Axis 1 fields. The table is rendered only when the data
            // table has exactly this many columns, so this list and the server query must agree.
            var afAxis1 = component.AnalyseFldList.Where(o => o.Axis == 1 || o.Axis == 3).ToList();
            if (component.ChartType == 3)
            {
                afAxis1 = component.AnalyseFldList.Where(o => o.Axis == 1).ToList();
            }
            // dimCount is 0 when component.Table is unset. The chart branch adds 10 pixels of
            // bottom grid per dimension, so two dimensions give a bottom margin of 55 + 2 * 10 =
            // 75 pixels.
            var dimCount = component.Table != null ? component.AnalyseFldList.Count(o => o.Axis == 1) : 0;
            // rows, cols, the selector entries and valuesFld are filled only when a data table
            // exists and are read only by the pivot script.
            var rows = new List<string>();
            var cols = new List<string>();
            var pvtSumSelItem = new List<object>();
            var valuesFld = "";
            if (dt != null)
            {
                // Columns are matched to fields by position: column i of the data table is taken
                // to belong to AnalyseFldList[i]. The list must therefore hold at least as many
                // entries as the table has columns, and in the same order, or the axis tests read
                // the wrong field.
                for (var i = 0; i < dt.Columns.Count; i++)
                {
                    // Axis 1 column names become pivot rows and Axis 2 column names pivot columns.
                    // The pivot library looks up record attributes by these names, and the records
                    // come from the same table, so the names match by construction.
                    if (component.AnalyseFldList[i].Axis == 1)
                    {
                        rows.Add(dt.Columns[i].ColumnName);
                    }
                    if (component.AnalyseFldList[i].Axis == 2)
                    {
                        cols.Add(dt.Columns[i].ColumnName);
                    }
                    if (component.AnalyseFldList[i].Axis == 3)
                    {
                        // Each Axis 3 field adds one option to the sum selector. Its label is
                        // built in three steps: the field name, then the sum mode suffix, then
                        // NumberTitleFMT. The option value is the field's AFId, which the change
                        // handler posts back as pvtFld.
                        var fld = component.AnalyseFldList[i];
                        var fldName = ES_BIAnalyseFldBLL.GetFldName(fld);
                        fldName += ES_BIComponentBLL.GetSumModeRazorName(fld);
                        fldName = ES_BIAnalyseFldBLL.NumberTitleFMT(fldName, fld);
                        pvtSumSelItem.Add(new { afid = component.AnalyseFldList[i].AFId, value = fldName });
                        // valuesFld is the data column of the measure chosen as AFld. It is the
                        // column name placed inside the aggregator call, and it stays empty if
                        // AFld's column is not among the table's columns.
                        if (AFld.AFId == component.AnalyseFldList[i].AFId)
                        {
                            valuesFld = dt.Columns[i].ColumnName;
                        }
                    }
                }
            }
            // echart supplies Data, Series and AsixName, which only the general chart branch
            // reads.
            var echart = ViewBag.EChart as ES_BIEChartModel;
            // Per-field colors, font colors, axis index, axis maximum and series type come from
            // the JSON in component.ChartColor, matched by AFId. An empty or unreadable setting
            // leaves an empty list, so every lookup below falls back to its default value.
            var chartColorList = ConvertHelper.ToJsonObj<List<ES_BIChartColor>>(component.ChartColor);
            if (chartColorList == null)
            {
                chartColorList = new List<ES_BIChartColor>();
            }
            var colorList = new List<string>();
            var colorFontList = new List<string>();
            // axisMaxValList feeds the gauge and radar maxima, chartTypeList the series types of
            // the mixed chart, and axisIndexList the left or right axis each series binds to.
            var axisMaxValList = new List<int>();
            var chartTypeList = new List<string>();
            var axisIndexList = new List<int>();
            // quotaFldList is the measure list in OrderNum order: Axis 3 fields, or for type 19
            // every field not on Axis 1. The per-series lists built from it are indexed by series
            // position in the scripts, so their order must match the server's series order.
            var quotaFldList = component.AnalyseFldList
                .Where(o => (component.ChartType != 19 && o.Axis == 3) || (component.ChartType == 19 && o.Axis != 1))
                .OrderBy(o => o.OrderNum)
                .ToList();
            // axisIndexList is filled before the type 14 skip, so it keeps one entry per measure,
            // including the first one. Fields without a ChartColor entry get axis 0.
            foreach (var fld in quotaFldList)
            {
                var chartColor = chartColorList.FirstOrDefault(o => o.AFId == fld.AFId);
                axisIndexList.Add(chartColor != null ? chartColor.AxisIndex : 0);
            }
            // For type 14 the first measure is dropped from the color lists only. With three
            // measures, axisIndexList keeps three entries while colorList gets two. That is why
            // the waterfall script reads axisIndexList[c] but colorFontList[c - 1]: its first
            // series is an unlabeled base bar that needs no color entry.
            quotaFldList = quotaFldList.Skip(component.ChartType == 14 ? 1 : 0).ToList();
            foreach (var fld in quotaFldList)
            {
                var chartColor = chartColorList.FirstOrDefault(o => o.AFId == fld.AFId);
                // Defaults when a field has no ChartColor entry: bar color white for type 19 Axis
                // 2 fields and #1299ec otherwise, font color white for type 19 and #1299ec
                // otherwise, axis maximum 0 and series type bar.
                colorList.Add(chartColor != null ? chartColor.Color : (component.ChartType == 19 && fld.Axis == 2 ? "#fff" : "#1299ec"));
                colorFontList.Add(chartColor != null ? chartColor.FontColor : (component.ChartType == 19 ? "#fff" : "#1299ec"));
                axisMaxValList.Add(chartColor != null ? chartColor.AxisMaxVal : 0);
                chartTypeList.Add(chartColor != null && !string.IsNullOrWhiteSpace(chartColor.ChartType) ? chartColor.ChartType : "bar");
            }
            // firAxis1Count is how many leading table columns are not measures. With two Axis 1
            // and three Axis 3 fields it is 5 - 3 = 2. Table column j = 3 then takes
            // colorFontList[1], while columns 0 and 1 stay gray.
            var firAxis1Count = afAxis1.Count() - quotaFldList.Count;
            // valuesFldIdx picks the font color of the pivot value cells. It is -1 when AFld is
            // not among the measures.
            var valuesFldIdx = quotaFldList.FindIndex(o => o.AFId == AFld.AFId);
            // Map inputs from the controller: the series list, the geo list and the map name used
            // when no map cookie is set.
            var geoMatchList = ViewBag.GeoMatchList;
            var series = ViewBag.Series as List<object>;
            var geoList = ViewBag.GeoList as List<ES_BIGeoModel>;
            var geoMatch = ViewBag.LoadMapName as string;
            // qutoaGeoIdx is the position of the first measure in AnalyseFldList, found by
            // counting the Axis 1 and Axis 2 fields before it. The scripts format series k with
            // AnalyseFldList[qutoaGeoIdx + k]; with two dimensions, series 0 uses entry 2. This
            // relies on the measures following the dimensions in the list.
            var qutoaGeoIdx = component.Table != null ? component.AnalyseFldList.Count(o => o.Axis == 1 || o.Axis == 2) : 0;
            // The theme is the one the component's dashboard points to. When that ThemeId is not
            // in the list, ES_BIThemeBLL.Get() supplies a theme instead. Its ComponentContentStyle
            // is the fallback background color in every branch, and its BGPic is the dialog
            // background for transparent themes.
            var themeList = ES_BIThemeBLL.GetList(null);
            var board = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel() { ObjId = component.ObjId });
            var theme = themeList.FirstOrDefault(o => o.ThemeId == board.ThemeId);
            if (theme == null)
            {
                theme = ES_BIThemeBLL.Get();
            }
            // chartPageSize becomes the pager's pageSize in the summary table branch; the pivot
            // pager uses a fixed 20 instead.
            var chartPageSize = style.ChartPageSize;
            // The per-axis style lists keep AnalyseFldList order within each axis. The pivot
            // script indexes rowStyleList by header column, colStyleList by header row, and
            // sumStyleList by the selected measure's position among the Axis 3 fields, so all
            // three depend on this order.
            var rowStyles = new List<ES_AnalyseFldStyle>();
            var colStyles = new List<ES_AnalyseFldStyle>();
            var sumStyles = new List<ES_AnalyseFldStyle>();
            foreach (var fld in component.AnalyseFldList)
            {
                var styles = fld.Styles;
                if (fld.Axis == 1)
                {
                    rowStyles.Add(ConvertHelper.ToJsonObj<ES_AnalyseFldStyle>(styles));
                }
                else if (fld.Axis == 2)
                {
                    colStyles.Add(ConvertHelper.ToJsonObj<ES_AnalyseFldStyle>(styles));
                }
                else if (fld.Axis == 3)
                {
                    sumStyles.Add(ConvertHelper.ToJsonObj<ES_AnalyseFldStyle>(styles));
                }
            }
            WriteLiteral("\r\n");
            // The dialog body gets the theme picture as background only when the theme's content
            // style is the word transparent. The path is resolved against the application root
            // with Url.Content.
            if (theme.ComponentContentStyle == "transparent")
            {
                WriteLiteral("<style>\r\n.modal-body{\r\n    background:url(");
                Write(Url.Content("~" + theme.BGPic));
                WriteLiteral(");       \r\n}\r\n</style>\r\n");
            }
            WriteLiteral("\r\n");
            // Branch order matters. Types below 4 go to the tables, type 8 goes to the map, and
            // only then do the remaining types above 3 reach ECharts. Type 8 therefore never
            // reaches the general chart branch even though it is above 3.
            if (component.ChartType < 4)
            {
                // The pivot needs a data table. Type 2 without one falls into the summary table
                // branch, which then shows the no-data message or asks for a reload.
                if (component.ChartType == 2 && dt != null)
                {
                    // The pivot styles and script are written into the fragment itself, ahead of
                    // the script that calls pivotUL.pivot.
                    Write(Styles.Render(Url.Content("~/Styles/pivot.css")));
                    Write(Scripts.Render(Url.Content("~/Scripts/pivot.js")));
                    WriteLiteral("        <style>\r\n        .sui-table.table-primary-pivot thead:first-child tr:first-child th {   \r\n            border-left: 0px solid #e6e6e6\r\n        }\r\n        table.pvtTable thead tr th, table.pvtTable tbody tr th {\r\n            border: 1px solid #e6e6e6\r\n        }\r\n        .sui-table.table-primary th {\r\n            border-left: 0;\r\n            border-top: 0;\r\n        }\r\n        </style>\r\n");
                    // loadToolZoom{CId}(pageId) posts the current dynamic filter as filterWhere,
                    // keeping cid and pvtFld in the query string, and replaces the container's
                    // parent with the returned HTML. A page change therefore re-renders the whole
                    // fragment on the server. Suffixing the names with CId keeps the functions of
                    // several components apart on one page.
                    WriteLiteral("        <script type=\"text/javascript\">\r\n           //加载图表\r\n           var loadToolZoom");
                    Write(component.CId);
                    WriteLiteral(" = function(pageId){\r\n               $.ajax({\r\n                   url: '");
                    Write(Url.Action2("LoadToolZoom", "Analysis"));
                    WriteLiteral("?cid=");
                    Write(component.CId);
                    WriteLiteral("&pvtFld=");
                    Write(pvtFld);
                    WriteLiteral("&pageId='+pageId,\r\n                    type: \"post\",\r\n                    data:{'filterWhere':  JSON.stringify(getDynamicWhere())},\r\n                    contentType: 'application/x-www-form-urlencoded',\r\n                    success: function (data) {\r\n                        $('#component_tool_");
                    Write(component.CId);
                    WriteLiteral("').parent().html(data);\r\n                        return;\r\n                    }\r\n                });    \r\n            };   \r\n        </script>\r\n");
                    WriteLiteral("        <div style=\"width:100%;\">\r\n            <div");
                    // component_tool_{CId} is the anchor that every later selector in this branch
                    // uses for sizing, background and reloading.
                    BeginWriteAttribute("id", " id=\"", 7165, "\"", 7201, 2);
                    WriteAttributeValue("", 7170, "component_tool_", 7170, 15, true);
                    WriteAttributeValue("", 7185, component.CId, 7185, 16, false);
                    EndWriteAttribute();
                    WriteLiteral("  class=\"autocharttool\" style=\"width:100%;height:600px;max-height:700px;z-index:1;\">\r\n                ");
                    // The shared title partial receives this component and no child list.
                    Write(Html.Partial("_DgnTitle", new ViewDataDict() { { "Component", component }, { "ChildComList", null } }));
                    WriteLiteral("\r\n                <ul");
                    // The pivot library renders into this list element, which the script finds by
                    // its _pivot_output id.
                    BeginWriteAttribute("id", " id=\"", 7426, "\"", 7475, 3);
                    WriteAttributeValue("", 7431, "component_tool_", 7431, 15, true);
                    WriteAttributeValue("", 7446, component.CId, 7446, 16, false);
                    WriteAttributeValue("", 7462, "_pivot_output", 7462, 13, true);
                    EndWriteAttribute();
                    WriteLiteral(" style=\"width:100%;overflow:hidden;\">\r\n");
                    WriteLiteral("                </ul>\r\n");
                    // The pager host is written only for more than one page. Otherwise the
                    // script's show and pagination calls run on an empty selection and change
                    // nothing.
                    if (pageCount > 1)
                    {
                        WriteLiteral("                    <span");
                        BeginWriteAttribute("class", " class=\"", 8054, "\"", 8087, 2);
                        WriteAttributeValue("", 8062, "page_tool", 8062, 9, true);
                        WriteAttributeValue("", 8071, component.CId, 8071, 16, false);
                        EndWriteAttribute();
                        WriteLiteral(" style=\"margin:2px 15px 2px 2px;float:right;background-color:#ffffff\"></span> \r\n");
                    }
                    // The whole component is serialized for the script, which reads ChartStyle,
                    // BGColor and AnalyseFldList from it.
                    WriteLiteral("            </div>\r\n        </div>\r\n        <script type=\"text/javascript\">\r\n            var component_tool_");
                    Write(component.CId);
                    WriteLiteral(" = ");
                    Write(Html.Raw(ConvertHelper.ToJson(component)));
                    WriteLiteral(";  \r\n            var loadPivot_tool_");
                    Write(component.CId);
                    WriteLiteral(" = function(){\r\n                var pivotUL = $(\"#component_tool_");
                    Write(component.CId);
                    WriteLiteral("_pivot_output\");\r\n                var min = $.pivotUtilities.aggregatorTemplates.min;\r\n                var tpl = $.pivotUtilities.aggregatorTemplates;\r\n                var data = ");
                    // Each </ in the data JSON becomes <\/, so a value containing a closing script
                    // tag cannot end the script block early. JavaScript reads both spellings as
                    // the same string, so the data itself is unchanged.
                    Write(Html.Raw(json.Replace("</", "<\\/")));
                    WriteLiteral(";       \r\n                var colorFontList = ");
                    Write(Html.Raw(ConvertHelper.ToJson(colorFontList)));
                    WriteLiteral("; \r\n                var rows = ");
                    Write(Html.Raw(ConvertHelper.ToJson(rows)));
                    WriteLiteral(";\r\n                var cols = ");
                    Write(Html.Raw(ConvertHelper.ToJson(cols)));
                    WriteLiteral(";\r\n                var pvtSumSel = ");
                    Write(Html.Raw(ConvertHelper.ToJson(pvtSumSelItem)));
                    // The style lists are embedded in field order so the header and cell loops
                    // below can index them by position.
                    WriteLiteral(";   \r\n                //add by wangfang at 2024.05.28 T240506 begin\r\n                var rowStyleList = ");
                    Write(Html.Raw(ConvertHelper.ToJson(rowStyles)));
                    WriteLiteral(";\r\n                var colStyleList = ");
                    Write(Html.Raw(ConvertHelper.ToJson(colStyles)));
                    WriteLiteral(";\r\n                var sumStyleList = ");
                    Write(Html.Raw(ConvertHelper.ToJson(sumStyles)));
                    // The aggregator line is chosen on the server from AFld.SumMode: 1 and 8 sum,
                    // 2 average, 3 max, 4 min, 5 median, 6 variance and 7 standard deviation, each
                    // applied to the valuesFld column. Any other mode, or no AFld, writes no
                    // aggregator option at all. Each emitted line ends in a comma because the
                    // sorters entry follows it.
                    WriteLiteral(";\r\n                //add by wangfang at 2024.05.28 end\r\n                pivotUL.pivot(\r\n                    data,\r\n                    {\r\n                        rows: rows,\r\n                        cols: cols,\r\n");
                    if (AFld != null)
                    {
                        var fldName = ES_BIAnalyseFldBLL.GetFldName(AFld);
                        switch (AFld.SumMode)
                        {
                            case 1:
                                Write(Html.Raw("aggregator: tpl.sum()([\"" + valuesFld + "\"]),"));
                                break;
                            case 2:
                                Write(Html.Raw("aggregator: tpl.average()([\"" + valuesFld + "\"]),"));
                                break;
                            case 3:
                                Write(Html.Raw("aggregator: tpl.max()([\"" + valuesFld + "\"]),"));
                                break;
                            case 4:
                                Write(Html.Raw("aggregator: tpl.min()([\"" + valuesFld + "\"]),"));
                                break;
                            case 5:
                                Write(Html.Raw("aggregator: tpl.median()([\"" + valuesFld + "\"]),"));
                                break;
                            case 6:
                                // Bracket notation reads the var template, whose name is a
                                // JavaScript reserved word.
                                Write(Html.Raw("aggregator: tpl['var']()([\"" + valuesFld + "\"]),"));
                                break;
                            case 7:
                                Write(Html.Raw("aggregator: tpl.stdev()([\"" + valuesFld + "\"]),"));
                                break;
                            case 8:
                                Write(Html.Raw("aggregator: tpl.sum()([\"" + valuesFld + "\"]),"));
                                break;
                        }
                    }
                    // One comparator per field, keyed by its display name, sorts pivot headers in
                    // descending numeric order. The name is serialized to JSON with HTML escaping,
                    // so quotes and angle brackets inside it still form a valid key within the
                    // script block. The trailing comma after the last entry is allowed in object
                    // literals.
                    WriteLiteral("                        sorters: {\r\n");
                    foreach (var fld in component.AnalyseFldList)
                    {
                        var fldName = ES_BIAnalyseFldBLL.GetFldName(fld);
                        Write(Html.Raw(JsonConvert.SerializeObject(fldName, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }) + ":function(a,b){ return b-a; },"));
                    }
                    WriteLiteral("                        }\r\n                    }\r\n                );\r\n                if(component");
                    Write(component.CId);
                    // Header cells get center alignment, the chart font color and the font size,
                    // then their text is put back as HTML and a literal null is blanked. Row
                    // labels take alignment from rowStyleList at their column index, and column
                    // labels from colStyleList at the index of their header row.
                    WriteLiteral(".ChartStyle == 2){//按热图处理\r\n                    pivotUL.heatmap(\"heatmap\");//colheatmap\\rowheatmap\r\n                }\r\n                //对交叉表样式进行设置\r\n                pivotUL.find(\"table\").addClass(\"table-primary-pivot\").addClass(\"sui-table\").addClass(\"table-primary\").css('width', '100%').css('margin-bottom', '0').css('margin-top',-2).css('font-size', '");
                    Write(style.FontSize);
                    WriteLiteral("px');\r\n                pivotUL.find(\"th\").each(function(){\r\n                    $(this).css(\"text-align\", \"center\").css(\"min-width\", \"70px\").css(\"color\", '");
                    Write(component.ChartFontColor);
                    WriteLiteral("').css('font-size', '");
                    Write(style.FontSize);
                    WriteLiteral("px');\r\n                    $(this).html($(this).text());//hacks: 将之前的JSON中的html代码，转换成页面中的html\r\n                    if($(this).html() == \"null\"){\r\n                        $(this).html(\"\");\r\n                    }\r\n                    //add by wangfang at 2024.05.28 T240506 begin\r\n                    //行标和列标的样式，指标字段在下面的pivotUL.find(\"td\").each处理\r\n                    if ($(this).hasClass(\"pvtRowLabel\")) {//行标\r\n                        var idx = $(this).index();\r\n                        $(this).css(\"text-align\", rowStyleList[idx].TextAlign);\r\n                    } else if ($(this).hasClass(\"pvtColLabel\")) {//列标\r\n                        var idx = $(this).parent().index();\r\n                        $(this).css(\"text-align\", colStyleList[idx].TextAlign);\r\n                    }\r\n                    //add by wangfang at 2024.05.28 end\r\n                });\r\n                pivotUL.find(\".pvtAxisLabel\").each(function(){\r\n                    $(this).css(\"width\", \"200px\");    \r\n                });\r\n                pivotUL.find(\".");
                    WriteLiteral("pvtTotalLabel\").html(\"");
                    // The total label text is localized with a fallback, and the measure selector
                    // is appended to it afterwards.
                    Write(Html.Raw2(LangHelper.GetString("R65447", "汇总")));
                    // The selector lists the Axis 3 measures. The option whose AFId equals pvtFld
                    // is preselected, and idx records its position, which later chooses the
                    // sumStyleList entry for the value cells.
                    WriteLiteral(": \");  //汇总                         \r\n\r\n                //加载汇总区域下拉option\r\n                var sumSel = $(\"<select class='pvtSumSel_tool_");
                    Write(component.CId);
                    WriteLiteral("'></select>\");\r\n                var selAfid = ");
                    Write(pvtFld != null ? pvtFld : 0);
                    // Changing the selector posts the new pvtFld with the current page and
                    // replaces the container's own contents with the response. Unlike
                    // loadToolZoom, this request sends no filterWhere.
                    WriteLiteral(";\r\n                var idx = -1;//add by wangfang at 2024.05.28 T240506\r\n                for(var i in pvtSumSel){           \r\n                    sumSel.append(\"<option value='\"+pvtSumSel[i].afid+\"' \"+ (selAfid == pvtSumSel[i].afid ? \"selected\" : \"\") + \">\"+pvtSumSel[i].value+\"</option>\");\r\n                    if (selAfid == pvtSumSel[i].afid) idx = i;//add by wangfang at 2024.05.28 T240506\r\n                }\r\n                pivotUL.find(\".pvtTotalLabel\").append(sumSel); \r\n                $(\".pvtSumSel_tool_");
                    Write(component.CId);
                    WriteLiteral("\").change(function(){\r\n                    $.ajax({\r\n                        url: '");
                    Write(Url.Action2("LoadToolZoom", "Analysis"));
                    WriteLiteral("?pvtFld=' + $(this).val() + '&cid=");
                    Write(component.CId);
                    WriteLiteral("&pageId=");
                    Write(pageId);
                    WriteLiteral("',\r\n                            type: \"post\",\r\n                            contentType: 'application/x-www-form-urlencoded',\r\n                            success: function (data) {                           \r\n                            $('#component_tool_");
                    Write(component.CId);
                    // Every data cell is reformatted with the selected measure's number format
                    // after its commas are removed, so 1,234.5 is passed on as 1234.5. Value, row
                    // total and grand total cells are aligned by sumStyleList[idx]. idx is 0 when
                    // no option matched, and nothing changes when that entry is missing.
                    WriteLiteral("').html(data);\r\n                            return;\r\n                        }\r\n                    });    \r\n                });\r\n\r\n                //下面用数值格式对数据进行格式化\r\n                var fldList = component_tool_");
                    Write(component.CId);
                    WriteLiteral(".AnalyseFldList;\r\n                var curAFld;\r\n                for(var i in fldList){\r\n                    if(selAfid == fldList[i].AFId){\r\n                        curAFld = fldList[i];\r\n                    }\r\n                }\r\n                pivotUL.find(\"td\").each(function(){\r\n                    if(curAFld !== null){\r\n                        $(this).html(Utils.toNumberFMT($(this).html().replace(RegExp(',', 'g'), ''), curAFld, true));             \r\n                    }\r\n                    //add by wangfang at 2024.05.28 T240506 begin\r\n                    //指标字段的样式，行标和列标在前面的pivotUL.find(\"th\").each处理\r\n                    if ($(this).hasClass(\"pvtVal\") || $(this).hasClass(\"pvtTotal\") || $(this).hasClass(\"pvtGrandTotal\")) {\r\n                        if (idx == -1) idx = 0;\r\n                        //$(this).css(\"text-align\", sumStyleList[idx].TextAlign);\r\n                        if(sumStyleList[idx]) $(this).css(\"text-align\", sumStyleList[idx].TextAlign);\r\n                    }\r\n                    //add by ");
                    // The list gets the container height minus 150 pixels, so a 600px container
                    // leaves 450px for the table.
                    WriteLiteral("wangfang at 2024.05.28 end\r\n                });\r\n                //数值格式化结束\r\n\r\n                //计算实际高度\r\n                var height = parseInt($('#component_tool_");
                    Write(component.CId);
                    WriteLiteral("').css(\"height\").replace('px', ''));\r\n                height = height - 150;\r\n                //console.log('height:' + height);\r\n                $('#component_tool_");
                    Write(component.CId);
                    // The dialog body is fixed at 500px high without padding, and the container is
                    // narrowed to 99.7% width.
                    WriteLiteral(" >ul').each(function(idx){\r\n                    $(this).css('height', height);\r\n                });\r\n\r\n                $('.modal-body').css('overflow', 'hidden').css('max-height', '700px').css('height', '500px').css('padding', 0);\r\n                $('#component_tool_");
                    Write(component.CId);
                    // Header rows stay fixed when TableHeadFix is 1, and TableColFix gives the
                    // number of fixed left columns. Value cells then take
                    // colorFontList[valuesFldIdx]. With an index of -1 the value is undefined, and
                    // jQuery treats that call as a read, so the color stays as it was.
                    WriteLiteral("').css('width', '99.7%');\r\n\r\n                pivotUL.find(\"table\").tableHeadFixer({head: parseInt(");
                    Write(style.TableHeadFix);
                    WriteLiteral(") == 1, left: parseInt(");
                    Write(style.TableColFix);
                    WriteLiteral("), piVot: true}); \r\n                pivotUL.find(\".pvtVal\").each(function(){\r\n                    $(this).css(\"color\", colorFontList[parseInt(");
                    Write(valuesFldIdx);
                    // Column total labels also get the row label class.
                    WriteLiteral(")]);                    \r\n                });     \r\n                $(\".pvtColTotalLabel\").addClass(\"pvtRowLabel\");\r\n\r\n                if(");
                    // A count of 1 or less still reaches this script. Below 1 the pager is hidden.
                    // Otherwise pagination is built with 20 entries per page, onSelect reloads the
                    // chosen page through loadToolZoom, and goToPage marks pageId as the current
                    // page.
                    Write(pageCount);
                    WriteLiteral(" < 1){\r\n                    $('.page_tool");
                    Write(component.CId);
                    WriteLiteral("').hide();\r\n                }else{\r\n                     $('.page_tool");
                    Write(component.CId);
                    WriteLiteral("').show();\r\n                     var page_tool");
                    Write(component.CId);
                    WriteLiteral(" = $('.page_tool");
                    Write(component.CId);
                    WriteLiteral("').pagination({\r\n                         pages: parseInt(");
                    Write(pageCount);
                    WriteLiteral("),\r\n                         pageSize: 20,\r\n                         styleClass: ['pagination-small'],\r\n                         showCtrl: false,\r\n                         displayPage: 2,\r\n                         onSelect: function (num) {\r\n                             loadToolZoom");
                    Write(component.CId);
                    WriteLiteral("(num);\r\n                         }\r\n                     });\r\n                     page_tool");
                    Write(component.CId);
                    WriteLiteral(".goToPage(");
                    Write(pageId);
                    // Table colors come from style values written into string literals, so an
                    // empty value makes the literal falsy and skips that block. The table and its
                    // rows take TableBGColor while the cells are made transparent, so the row
                    // color shows through. Header rows take TableHeadBGColor the same way, and row
                    // headers in the body take it directly.
                    WriteLiteral(");\r\n                }\r\n            };\r\n\r\n            //add by lihua at 2026.01.29 T260101 begin bi表格底色可以自定义\r\n            var loadTableBgColor = function(){\r\n                if(\"");
                    Write(style.TableBGColor);
                    WriteLiteral("\"){\r\n                    $(\"#component_tool_");
                    Write(component.CId);
                    WriteLiteral(" table\").css('background-color', '");
                    Write(style.TableBGColor);
                    WriteLiteral("');\r\n                    $(\"#component_tool_");
                    Write(component.CId);
                    WriteLiteral(" table tr\").css('background-color', '");
                    Write(style.TableBGColor);
                    WriteLiteral("');\r\n                    $(\"#component_tool_");
                    Write(component.CId);
                    WriteLiteral(" table td\").css('background-color', 'transparent');\r\n                }\r\n                if(\"");
                    Write(style.TableHeadBGColor);
                    WriteLiteral("\"){\r\n                    $(\"#component_tool_");
                    Write(component.CId);
                    WriteLiteral(" table thead tr\").css('background-color', '");
                    Write(style.TableHeadBGColor);
                    WriteLiteral("');\r\n                    $(\"#component_tool_");
                    Write(component.CId);
                    WriteLiteral(" table thead th\").css('background-color', 'transparent');\r\n                    $(\"#component_tool_");
                    Write(component.CId);
                    WriteLiteral(" table tbody th\").css('background-color', '");
                    Write(style.TableHeadBGColor);
                    WriteLiteral("');\r\n                }\r\n                if('");
                    Write(style.TableHeadBGColor);
                    WriteLiteral("'=='rgba(255, 255, 255, 0)'){\r\n                    //透明色缺少表头边框\r\n                    $(\"#component_tool_");
                    Write(component.CId);
                    WriteLiteral(" table\").css(\"margin-top\", \"0\"); // 去掉-2px\r\n                }\r\n            };\r\n            //add by lihua at 2026.01.29 T260101 end\r\n\r\n            loadPivot_tool_");
                    // Order matters here. The pivot must be built first, because loadTableBgColor
                    // and colorTR both select the table it creates; colorTR then stripes the rows
                    // over the base color. Finally, the container's parent takes the component's
                    // BGColor, or the theme content style when BGColor is blank.
                    Write(component.CId);
                    WriteLiteral("();//加载交叉表JS组件        \r\n            (function () {\r\n                loadTableBgColor();\r\n                $('#component_tool_");
                    Write(component.CId);
                    WriteLiteral("_pivot_output').find('.sui-table').colorTR();\r\n\r\n                var bgColor = $.trim(component_tool_");
                    Write(component.CId);
                    WriteLiteral(".BGColor) != '' ? component_tool_");
                    Write(component.CId);
                    WriteLiteral(".BGColor : '");
                    Write(theme.ComponentContentStyle);
                    WriteLiteral("';\r\n                $(\"#component_tool_");
                    Write(component.CId);
                    WriteLiteral("\").parent().css('background-color', bgColor);\r\n                //$(\"#component_tool_");
                    Write(component.CId);
                    WriteLiteral("\").parent().parent().css('background', 'url()');\r\n            })();\r\n        </script>    \r\n");
                }
                else
                {
                    // Summary table branch. Its loader posts without pvtFld but otherwise matches
                    // the pivot one, replacing the parent with the server's new fragment.
                    WriteLiteral("        <style>\r\n        .sui-pagination {\r\n            margin: 2px 0px 0px 2px;\r\n        }\r\n        </style>\r\n        <script type=\"text/javascript\">\r\n            //加载图表\r\n            var loadToolZoom");
                    Write(component.CId);
                    WriteLiteral(" = function(pageId){\r\n                $.ajax({\r\n                    url: '");
                    Write(Url.Action2("LoadToolZoom", "Analysis"));
                    WriteLiteral("?cid=");
                    Write(component.CId);
                    WriteLiteral("&pageId='+pageId,\r\n                    type: \"post\",\r\n                    data:{'filterWhere':  JSON.stringify(getDynamicWhere())},\r\n                    contentType: 'application/x-www-form-urlencoded',\r\n                    success: function (data) {\r\n                        $('#component_tool_");
                    Write(component.CId);
                    WriteLiteral("').parent().html(data);\r\n                        return;\r\n                    }\r\n                });    \r\n            };   \r\n        </script>\r\n        <div style=\"height:100%;width:100%;\">\r\n            <div");
                    BeginWriteAttribute("id", " id=\"", 20031, "\"", 20067, 2);
                    WriteAttributeValue("", 20036, "component_tool_", 20036, 15, true);
                    WriteAttributeValue("", 20051, component.CId, 20051, 16, false);
                    EndWriteAttribute();
                    WriteLiteral(" class=\"autocharttool\" style=\"width:100%;height:600px;max-height:700px;\">\r\n                ");
                    Write(Html.Partial("_DgnTitle", new ViewDataDict() { { "Component", component }, { "ChildComList", null } }));
                    WriteLiteral("\r\n");
                    // There are three outcomes. Rows present and a column count equal to afAxis1
                    // render the table. No table, a zero pageId or no rows show the message.
                    // Otherwise, with rows present, a different column count and a nonzero pageId,
                    // a script asks the server for that page again; for example, five columns
                    // against four fields on page 1 emits loadToolZoom(1).
                    if (dt != null && dt.Rows.Count > 0 && dt.Columns.Count == afAxis1.Count())
                    {
                        WriteLiteral("                    <ul style=\"width:100%;overflow:hidden\">    \r\n                        <table");
                        BeginWriteAttribute("id", " id=\"", 20470, "\"", 20502, 2);
                        WriteAttributeValue("", 20475, "table_zoom_", 20475, 11, true);
                        WriteAttributeValue("", 20486, component.CId, 20486, 16, false);
                        EndWriteAttribute();
                        WriteLiteral(" class=\"sui-table table-primary\"");
                        BeginWriteAttribute("style", " style=\"", 20535, "\"", 20678, 5);
                        WriteAttributeValue("", 20543, "font-size:", 20543, 10, true);
                        WriteAttributeValue("", 20553, style.FontSize, 20553, 17, false);
                        WriteAttributeValue("", 20570, "px;background-color:white;margin-left:3px;min-width:", 20570, 52, true);
                        // The minimum table width grows by 100px per column, so six columns need
                        // at least 600px.
                        WriteAttributeValue("", 20622, dt.Columns.Count * 100, 20622, 25, false);
                        WriteAttributeValue("", 20647, "px;width:99.6%;margin-top:-2px;", 20647, 31, true);
                        EndWriteAttribute();
                        WriteLiteral(">\r\n                            <thead>\r\n                                <tr>\r\n");
                        // Header text is built in three steps: the field name, then the final name
                        // for that field, then the numeric title format.
                        foreach (var fld in afAxis1)
                        {
                            var tableFldId = 0;
                            if (fld.BITableField != null)
                            {
                                tableFldId = fld.BITableField.TableFldId;
                            }

                            var fldName = ES_BIAnalyseFldBLL.GetFldName(fld);
                            fldName = ES_BIAnalyseFldBLL.GetFinalFldName(fldName, fld);
                            WriteLiteral("                                    <th");
                            BeginWriteAttribute("style", " style=\"", 21186, "\"", 21258, 3);
                            WriteAttributeValue("", 21194, "text-align:center;width:100px;color:", 21194, 36, true);
                            WriteAttributeValue("", 21230, component.ChartFontColor, 21230, 27, false);
                            WriteAttributeValue("", 21257, ";", 21257, 1, true);
                            EndWriteAttribute();
                            WriteLiteral(">");
                            Write(ES_BIAnalyseFldBLL.NumberTitleFMT(fldName, fld));
                            WriteLiteral("</th>\r\n");
                        }
                        // Type 3 rows end with an expand cell, so the header gets a matching 1px
                        // cell to keep the columns aligned.
                        if (component.ChartType == 3)
                        {
                            WriteLiteral("                                    <td style=\"text-align:center;width:1px;\"></td> \r\n");
                        }
                        WriteLiteral("                                </tr>\r\n                            </thead>\r\n                            <tbody>\r\n");
                        // Cell j of row i reads dt.Rows[i][j] and formats it with afAxis1[j], so
                        // the table's column order must follow afAxis1.
                        for (var i = 0; i < dt.Rows.Count; i++)
                        {
                            WriteLiteral("                                <tr>\r\n");
                            for (var j = 0; j < afAxis1.Count(); j++)
                            {
                                var fld = afAxis1[j];
                                // drillNextLevel is the level the drill icon requests, starting at
                                // 1. When the user has already drilled, it is the highest recorded
                                // level for this drill plus 1. It becomes -1, greying the icon,
                                // when the drill is not found, or, for types other than 2 and 3,
                                // when the drill's field count is at most that level. With three
                                // fields, level 2 gives 3 and 3 <= 3 disables it, while level 1
                                // gives 2 and stays enabled.
                                var drillNextLevel = 1;
                                if (fld.DrillId > 0 && component.UserDrillData != null)
                                {
                                    var drillLevelList = component.UserDrillData.Where(o => o.DrillId == fld.DrillId);
                                    if (drillLevelList.Count() > 0)
                                    {
                                        drillNextLevel = drillLevelList.Max(o => o.Level) + 1;
                                    }
                                    var drill = component.AnalyseDrillList.FirstOrDefault(o => o.DrillId == fld.DrillId);
                                    if (drill == null || (drill.Type != 2 && drill.Type != 3 && drill.DrillFldList.Count() <= drillNextLevel))
                                    {
                                        drillNextLevel = -1;
                                    }
                                }
                                // Cell text color is gray #666666 for the leading non-measure
                                // columns, for type 3, or when no font colors exist; measure
                                // columns take colorFontList[j - firAxis1Count]. Clicking a cell
                                // calls postLinkageData{CId} with the component id, the row index
                                // and the column index.
                                WriteLiteral("                                    <td class=\"center pdetail\"");
                                BeginWriteAttribute("style", " style=\"", 23206, "\"", 23390, 4);
                                WriteAttributeValue("", 23214, "text-align:", 23214, 11, true);
                                WriteAttributeValue("", 23225, fld.GetStylesJson().TextAlign, 23225, 32, false);
                                WriteAttributeValue("", 23257, ";word-break:break-all;color:", 23257, 28, true);
                                WriteAttributeValue("", 23285, colorFontList.Count == 0 || j < firAxis1Count || component.ChartType == 3 ? "#666666" : colorFontList[j - firAxis1Count], 23285, 105, false);
                                EndWriteAttribute();
                                BeginWriteAttribute("onclick", " onclick=\"", 23391, "\"", 23456, 9);
                                WriteAttributeValue("", 23401, "postLinkageData", 23401, 15, true);
                                WriteAttributeValue("", 23416, component.CId, 23416, 16, false);
                                WriteAttributeValue("", 23432, "(", 23432, 1, true);
                                WriteAttributeValue("", 23433, component.CId, 23433, 14, false);
                                WriteAttributeValue("", 23447, ",", 23447, 1, true);
                                WriteAttributeValue(" ", 23448, i, 23449, 2, false);
                                WriteAttributeValue("", 23451, ",", 23451, 1, true);
                                WriteAttributeValue("", 23452, j, 23452, 2, false);
                                WriteAttributeValue("", 23454, ");", 23454, 2, true);
                                EndWriteAttribute();
                                WriteLiteral(">                                \r\n                                        ");
                                // Date columns print as yyyy-MM-dd; every other value goes through
                                // the field's number format.
                                Write(dt.Columns[j].DataType == typeof(DateTime) ? ConvertHelper.ToString(dt.Rows[i][j], "{0:yyyy-MM-dd}") : (object)ES_BIAnalyseFldBLL.NumberFMT(dt.Rows[i][j], fld));
                                WriteLiteral("                          \r\n");
                                // Only type 1 fields with a drill get the icon. Its click passes
                                // row, column, drill id and next level to postDrillData{CId}. Its
                                // title shows the column name, the raw value and a localized drill
                                // word. A next level of -1 writes a gray style instead of a
                                // pointer cursor.
                                if (fld.DrillId > 0 && component.ChartType == 1)
                                {
                                    WriteLiteral("                                            <i class=\"sui-icon icon-pc-bottom pull-right\"");
                                    BeginWriteAttribute("onclick", " onclick=\"", 23958, "\"", 24043, 13);
                                    WriteAttributeValue("", 23968, "postDrillData", 23968, 13, true);
                                    WriteAttributeValue("", 23981, component.CId, 23981, 16, false);
                                    WriteAttributeValue("", 23997, "(", 23997, 1, true);
                                    WriteAttributeValue("", 23998, component.CId, 23998, 14, false);
                                    WriteAttributeValue("", 24012, ",", 24012, 1, true);
                                    WriteAttributeValue(" ", 24013, i, 24014, 2, false);
                                    WriteAttributeValue("", 24016, ",", 24016, 1, true);
                                    WriteAttributeValue("", 24017, j, 24017, 2, false);
                                    WriteAttributeValue("", 24019, ",", 24019, 1, true);
                                    WriteAttributeValue(" ", 24020, fld.DrillId, 24021, 12, false);
                                    WriteAttributeValue("", 24033, ",", 24033, 1, true);
                                    WriteAttributeValue(" ", 24034, drillNextLevel, 24035, 6, false);
                                    WriteAttributeValue("", 24041, ");", 24041, 2, true);
                                    EndWriteAttribute();
                                    BeginWriteAttribute("title", " title=\"", 24044, "\"", 24141, 5);
                                    WriteAttributeValue("", 24052, dt.Columns[j].ColumnName, 24052, 27, false);
                                    WriteAttributeValue("", 24079, ":", 24079, 1, true);
                                    WriteAttributeValue("", 24080, dt.Rows[i][j], 24080, 16, false);
                                    WriteAttributeValue(" ", 24096, ">", 24097, 2, true);
                                    WriteAttributeValue(" ", 24098, Html.Raw2(LangHelper.GetString("R65445", "下钻")), 24099, 42, false);
                                    EndWriteAttribute();
                                    WriteLiteral("  ");
                                    Write(Html.Raw(drillNextLevel == -1 ? "style=\"color:#ccc\"" : "style=\"cursor:pointer\""));
                                    WriteLiteral("></i>                                \r\n");
                                }
                                WriteLiteral("                                    </td>                            \r\n");
                            }
                            // Type 3 rows get a trailing cell that carries the row index in
                            // attribute r, a class suffixed with CId and a localized title.
                            if (component.ChartType == 3)
                            {
                                WriteLiteral("                                    <td");
                                BeginWriteAttribute("class", " class=\"", 24546, "\"", 24598, 4);
                                WriteAttributeValue("", 24554, "center", 24554, 6, true);
                                WriteAttributeValue(" ", 24560, "pdetail", 24561, 8, true);
                                WriteAttributeValue(" ", 24568, "template-data", 24569, 14, true);
                                WriteAttributeValue("", 24582, component.CId, 24582, 16, false);
                                EndWriteAttribute();
                                BeginWriteAttribute("r", " r=\"", 24599, "\"", 24605, 1);
                                WriteAttributeValue("", 24603, i, 24603, 2, false);
                                EndWriteAttribute();
                                WriteLiteral(" style=\"text-align:left;border:0px;border-left: 1px solid #e6e6e6;cursor:pointer;\"");
                                BeginWriteAttribute("title", " title=\"", 24688, "\"", 24738, 1);
                                WriteAttributeValue("", 24696, Html.Raw2(LangHelper.GetString("R65446", "展开")), 24696, 42, false);
                                EndWriteAttribute();
                                WriteLiteral(">\r\n                                        <i class=\"sui-icon icon-tb-right\" ></i>                               \r\n                                    </td> \r\n");
                            }
                            WriteLiteral("                                </tr>\r\n");
                        }
                        WriteLiteral("                            </tbody>\r\n\r\n");
                        // Only type 1 tables get a footer. A label cell spans the Axis 1 columns,
                        // then one total per Axis 3 field is computed over all rows of the data
                        // table.
                        if (component.ChartType == 1 && component.AnalyseFldList.Count > 0)
                        {
                            WriteLiteral("                            <tfoot>\r\n                                <tr>\r\n");
                            var field1 = component.AnalyseFldList.Where(o => o.Axis == 1);
                            var field2 = component.AnalyseFldList.Where(o => o.Axis == 3);
                            if (field1.Count() > 0)
                            {
                                WriteLiteral("                                    <th class=\"center pdetail statistic-sum\"");
                                BeginWriteAttribute("colspan", " colspan=\"", 25684, "\"", 25710, 1);
                                WriteAttributeValue("", 25694, field1.Count(), 25694, 16, false);
                                EndWriteAttribute();
                                BeginWriteAttribute("style", " style=\"", 25711, "\"", 25764, 3);
                                WriteAttributeValue("", 25719, "z-index:10;color:", 25719, 17, true);
                                WriteAttributeValue("", 25736, component.ChartFontColor, 25736, 27, false);
                                WriteAttributeValue("", 25763, ";", 25763, 1, true);
                                EndWriteAttribute();
                                // The footer label is a fixed literal rather than a LangHelper
                                // lookup.
                                WriteLiteral(">汇总</th>\r\n");
                            }
                            if (field2.Count() > 0)
                            {
                                // Totals read columns starting right after the Axis 1 columns, so
                                // the Axis 3 columns must follow them directly in the table. With
                                // two Axis 1 and two Axis 3 fields, columns 2 and 3 are totalled.
                                var axesNumber = field1.Count();
                                foreach (var fld in field2)
                                {
                                    var columnName = dt.Columns[axesNumber].ColumnName;
                                    object result = null;
                                    // A total is computed only when FastCalMode is 0; otherwise
                                    // result stays null and NumberFMT receives null. Modes 2, 3,
                                    // 4, 6 and 7 use avg, max, min, var and stdev; every other
                                    // mode, including 5, is summed. The empty filter passes every
                                    // row to DataTable.Compute.
                                    if (fld.FastCalMode == 0)
                                    {
                                        switch (fld.SumMode)
                                        {
                                            case 2:
                                                result = dt.Compute("avg([" + columnName + "])", "");
                                                break;
                                            case 3:
                                                result = dt.Compute("max([" + columnName + "])", "");
                                                break;
                                            case 4:
                                                result = dt.Compute("min([" + columnName + "])", "");
                                                break;
                                            case 6:
                                                result = dt.Compute("var([" + columnName + "])", "");
                                                break;
                                            case 7:
                                                result = dt.Compute("stdev([" + columnName + "])", "");
                                                break;
                                            default:
                                                result = dt.Compute("sum([" + columnName + "])", "");
                                                break;
                                        }
                                    }
                                    WriteLiteral("                                        <th class=\"center pdetail statistic-sum\"");
                                    BeginWriteAttribute("style", " style=\"", 27468, "\"", 27554, 5);
                                    WriteAttributeValue("", 27476, "text-align:", 27476, 11, true);
                                    WriteAttributeValue("", 27487, fld.GetStylesJson().TextAlign, 27487, 32, false);
                                    WriteAttributeValue("", 27519, ";color:", 27519, 7, true);
                                    WriteAttributeValue("", 27526, component.ChartFontColor, 27526, 27, false);
                                    WriteAttributeValue("", 27553, ";", 27553, 1, true);
                                    EndWriteAttribute();
                                    WriteLiteral(">");
                                    Write(ES_BIAnalyseFldBLL.NumberFMT(result, fld));
                                    WriteLiteral("</th>\r\n");
                                    axesNumber++;
                                }
                            }
                            WriteLiteral("                                </tr>\r\n                            </tfoot>\r\n");
                        }
                        WriteLiteral("                        </table>\r\n                    </ul>\r\n");
                    }
                    else if (dt == null || pageId == 0 || dt.Rows.Count == 0)
                    {
                        WriteLiteral("                    <div class=\"sui-msg msg-default msg-tips\" style=\"height:100%; width:99.8%;text-align:center;display:flex;height:100%\">\r\n                        <span style=\"margin:auto;\">");
                        Write(string.IsNullOrWhiteSpace(ViewBag.ErrMsg) ? LangHelper.GetString("R65195", "无数据") : ConvertHelper.ToString(ViewBag.ErrMsg));
                        WriteLiteral("</span>\r\n                    </div>\r\n");
                    }
                    else
                    {
                        // Rows exist but their columns do not match afAxis1, so the fragment asks
                        // the server for the same page again.
                        WriteLiteral("                    <script type=\"text/javascript\">loadToolZoom");
                        Write(component.CId);
                        WriteLiteral("(");
                        Write(pageId);
                        WriteLiteral(");</script>\r\n");
                    }
                    if (pageCount > 1)
                    {
                        WriteLiteral("                    <span");
                        BeginWriteAttribute("class", " class=\"", 28654, "\"", 28687, 2);
                        WriteAttributeValue("", 28662, "page_tool", 28662, 9, true);
                        WriteAttributeValue("", 28671, component.CId, 28671, 16, false);
                        EndWriteAttribute();
                        WriteLiteral(" style=\"float:right;padding:3px\"></span> \r\n");
                    }
                    // The component JSON and the page count are exposed to the script. Below 1
                    // page the pager is hidden; otherwise it uses the style's ChartPageSize and
                    // reloads through loadToolZoom when a page is selected.
                    WriteLiteral("            </div>\r\n        </div>\r\n        <script type=\"text/javascript\">\r\n            var component_tool_");
                    Write(component.CId);
                    WriteLiteral(" = ");
                    Write(Html.Raw(ConvertHelper.ToJson(component)));
                    WriteLiteral(";      \r\n            var pageCount");
                    Write(component.CId);
                    WriteLiteral(" = ");
                    Write(pageCount);
                    WriteLiteral(";\r\n            if(pageCount");
                    Write(component.CId);
                    WriteLiteral(" < 1){\r\n                $('.page_tool");
                    Write(component.CId);
                    WriteLiteral("').hide();\r\n            }else{\r\n                $('.page_tool");
                    Write(component.CId);
                    WriteLiteral("').show();\r\n                var page_tool");
                    Write(component.CId);
                    WriteLiteral(" = $('.page_tool");
                    Write(component.CId);
                    WriteLiteral("').pagination({\r\n                    pages: ");
                    Write(pageCount);
                    WriteLiteral(",\r\n                    pageSize: ");
                    Write(chartPageSize);
                    WriteLiteral(",\r\n                    styleClass: ['pagination-small'],\r\n                    showCtrl: false,\r\n                    displayPage: 2,\r\n                    onSelect: function (num) {\r\n                        loadToolZoom");
                    Write(component.CId);
                    WriteLiteral("(num);\r\n                    }\r\n                });\r\n                page_tool");
                    Write(component.CId);
                    WriteLiteral(".goToPage(");
                    Write(pageId);
                    // The list height is the container height minus 150 with a pager and minus 115
                    // without one, so a 600px container gives 450 or 485 pixels.
                    WriteLiteral(");               \r\n            }\r\n\r\n            //计算实际高度\r\n            $('#component_tool_");
                    Write(component.CId);
                    WriteLiteral(" >ul').each(function(idx){\r\n                var height = parseInt($('#component_tool_");
                    Write(component.CId);
                    WriteLiteral("').css(\"height\").replace('px', '')) - ");
                    Write(Html.Raw(pageCount > 1 ? "150" : "115"));
                    // TableHeadLeft is written raw into the condition, so its text must form a
                    // JavaScript expression. When it holds for type 1, the table is transposed
                    // before merging and fixing, which is why the later steps test the same flag.
                    WriteLiteral(";\r\n                $(this).css('height', height + 'px');\r\n            });\r\n\r\n            //反转表格\r\n            if(component");
                    Write(component.CId);
                    WriteLiteral(".ChartType == 1){\r\n                if(");
                    Write(style.TableHeadLeft);
                    WriteLiteral("){\r\n                //固定行列互换\r\n                $('#table_zoom_");
                    Write(component.CId);
                    // For types 1 and 3 with TableMergeCell set, the leading Axis 1 columns are
                    // merged; with three dimension fields the cols list is [0, 1, 2]. The
                    // turnTable flag tells mergeCell whether the table has already been
                    // transposed.
                    WriteLiteral("').turnTable(); \r\n                }\r\n            }\r\n\r\n            //汇总表单元格合并\r\n            if(component");
                    Write(component.CId);
                    WriteLiteral(".ChartType == 1 || component");
                    Write(component.CId);
                    WriteLiteral(".ChartType == 3){\r\n                var cnt = parseInt(");
                    Write(component.AnalyseFldList == null ? 0 : component.AnalyseFldList.Count(o => o.Axis == 1));
                    WriteLiteral(");\r\n                if(cnt > 0 && ");
                    Write(style.TableMergeCell);
                    WriteLiteral("){\r\n                    var cols = [];\r\n                    for(var i = 0; i<cnt; i++)  cols.push(i);\r\n                    $('#table_zoom_");
                    Write(component.CId);
                    WriteLiteral("').mergeCell({ \r\n                        cols: cols, turnTable: ");
                    Write(style.TableHeadLeft);
                    WriteLiteral(" && component");
                    Write(component.CId);
                    WriteLiteral(".ChartType == 1\r\n                    }); \r\n                }\r\n            }\r\n            \r\n            //update by lihua at 2025.01.27 T260102 begin BI汇总表可以设置按列显示 (表头固定)\r\n            //$(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral("\").tableHeadFixer({head: parseInt(");
                    Write(style.TableHeadFix);
                    WriteLiteral(") == 1, left: parseInt(");
                    Write(style.TableColFix);
                    WriteLiteral(") == 0 ? 0: parseInt(");
                    Write(style.TableLeftFixColNum);
                    // A transposed type 1 table fixes only its first column, and only when
                    // TableHeadFix is 1. Otherwise the head is fixed according to TableHeadFix,
                    // and when TableColFix is not 0, TableLeftFixColNum left columns are fixed.
                    WriteLiteral(") });\r\n            if(component");
                    Write(component.CId);
                    WriteLiteral(".ChartType == 1 && ");
                    Write(style.TableHeadLeft);
                    WriteLiteral("){\r\n                $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral("\").tableHeadFixer({left: parseInt(");
                    Write(style.TableHeadFix);
                    WriteLiteral(") == 1 ? 1 : 0 }); \r\n            }else{\r\n                $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral("\").tableHeadFixer({head: parseInt(");
                    Write(style.TableHeadFix);
                    WriteLiteral(") == 1, left: parseInt(");
                    Write(style.TableColFix);
                    WriteLiteral(") == 0 ? 0: parseInt(");
                    Write(style.TableLeftFixColNum);
                    WriteLiteral(") });\r\n            }\r\n            //update by lihua at 2025.01.27 T260102 end\r\n\r\n            $('.modal-body').css('overflow', 'hidden').css('max-height', '700px').css('height', '500px').css('padding', 0);\r\n            //$('.autocharttool').css('width', '100%');\r\n            $('#component_tool_");
                    Write(component.CId);
                    // Transposed tables hold their header and footer colors in the first and last
                    // th of each body row, while normal tables use thead and tfoot. Empty color
                    // strings skip each block, and a fully transparent head or foot color adds
                    // border lines back.
                    WriteLiteral("').css('width', '99.7%');\r\n\r\n            //add by lihua at 2026.01.29 T260101 begin bi表格底色可以自定义\r\n            var loadTableBgColor = function(){\r\n                if(component");
                    Write(component.CId);
                    WriteLiteral(".ChartType == 1 && ");
                    Write(style.TableHeadLeft);
                    WriteLiteral("){\r\n                    //表头左侧显示\r\n                    if(\"");
                    Write(style.TableBGColor);
                    WriteLiteral("\"){\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral("\").css('background-color', '");
                    Write(style.TableBGColor);
                    WriteLiteral("');\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral(" tr\").css('background-color', '");
                    Write(style.TableBGColor);
                    WriteLiteral("');\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral(" td\").css('background-color', 'transparent');\r\n                    }\r\n                    if(\"");
                    Write(style.TableFootBGColor);
                    WriteLiteral("\"){\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral(" tbody tr\").find(\"th:last\").css('background-color', '");
                    Write(style.TableFootBGColor);
                    WriteLiteral("');\r\n                    }\r\n                    if(\"");
                    Write(style.TableHeadBGColor);
                    WriteLiteral("\"){\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral(" tbody tr\").find(\"th:first\").css('background-color', '");
                    Write(style.TableHeadBGColor);
                    WriteLiteral("');\r\n                    }\r\n                }else{\r\n                    if(\"");
                    Write(style.TableBGColor);
                    WriteLiteral("\"){\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral("\").css('background-color', '");
                    Write(style.TableBGColor);
                    WriteLiteral("');\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral(" tr\").css('background-color', '");
                    Write(style.TableBGColor);
                    WriteLiteral("');\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral(" td\").css('background-color', 'transparent');\r\n                    }\r\n                    if(\"");
                    Write(style.TableHeadBGColor);
                    WriteLiteral("\"){\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral(" thead tr\").css('background-color', '");
                    Write(style.TableHeadBGColor);
                    WriteLiteral("');\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral(" thead th\").css('background-color', '");
                    Write(style.TableHeadBGColor);
                    WriteLiteral("');\r\n                    }\r\n                    if(\"");
                    Write(style.TableFootBGColor);
                    WriteLiteral("\"){\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral(" tfoot tr\").css('background-color', '");
                    Write(style.TableFootBGColor);
                    WriteLiteral("');\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral(" tfoot th\").css('background-color', 'transparent');\r\n                    }\r\n                    if('");
                    Write(style.TableHeadBGColor);
                    WriteLiteral("'=='rgba(255, 255, 255, 0)'){\r\n                        //透明色缺少表头边框\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral("\").css(\"margin-top\", \"0\"); // 去掉-2px\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    WriteLiteral(" thead th\").css(\"border-bottom\", \"1px solid #e6e6e6\"); \r\n                    }\r\n                    if('");
                    Write(style.TableFootBGColor);
                    WriteLiteral("'=='rgba(255, 255, 255, 0)'){\r\n                        //透明色缺少表头边框\r\n                        $(\"#table_zoom_");
                    Write(component.CId);
                    // Colors are applied before colorTR. hasTail is true only for untransposed
                    // type 1 tables, since only type 1 writes a tfoot.
                    WriteLiteral(" tfoot th\").css(\"border-left\", \"1px solid #e6e6e6\"); \r\n                    }\r\n                }\r\n            };\r\n            //add by lihua at 2026.01.29 T260101 end\r\n        \r\n            (function () {\r\n                loadTableBgColor();\r\n                $('#table_zoom_");
                    Write(component.CId);
                    WriteLiteral("').colorTR({\r\n                    hasTail: component_tool_");
                    Write(component.CId);
                    WriteLiteral(".ChartType == 1 && !");
                    Write(style.TableHeadLeft);
                    WriteLiteral(",//是否有表尾\r\n                });\r\n\r\n                var bgColor = $.trim(component_tool_");
                    Write(component.CId);
                    WriteLiteral(".BGColor) != '' ? component_tool_");
                    Write(component.CId);
                    WriteLiteral(".BGColor : '");
                    Write(theme.ComponentContentStyle);
                    WriteLiteral("';                   \r\n                $(\"#component_tool_");
                    Write(component.CId);
                    WriteLiteral("\").parent().css('background-color', bgColor);\r\n            })();\r\n        </script>\r\n");
                }
            }
            else if (component.ChartType == 8)
            {
                WriteLiteral("    <style>\r\n    .sui-modal .modal-body {\r\n        max-height: 800px; \r\n    }\r\n    </style>  \r\n    <div style=\"height:100%;width:100%;\" class=\"autocharttool\">\r\n        ");
                Write(Html.Partial("_DgnTitle", new ViewDataDict() { { "Component", component }, { "ChildComList", null } }));
                WriteLiteral("\r\n        <div");
                BeginWriteAttribute("id", " id=\"", 35706, "\"", 35742, 2);
                WriteAttributeValue("", 35711, "component_tool_", 35711, 15, true);
                WriteAttributeValue("", 35726, component.CId, 35726, 16, false);
                EndWriteAttribute();
                WriteLiteral(" style=\"height:480px;width:780px;display:flex\">\r\n");
                WriteLiteral("        </div>   \r\n    </div>   \r\n");
                if (dt != null && dt.Rows.Count > 0)
                {
                    WriteLiteral("    <script type=\"text/javascript\"");
                    BeginWriteAttribute("src", " src=\"", 36233, "\"", 36287, 1);
                    WriteAttributeValue("", 36239, Url.Content("~/Scripts/echarts/echarts.min.js"), 36239, 48, false);
                    EndWriteAttribute();
                    WriteLiteral("></script>\r\n    <script type=\"text/javascript\"");
                    BeginWriteAttribute("src", " src=\"", 36334, "\"", 36388, 1);
                    WriteAttributeValue("", 36340, Url.Content("~/Scripts/echarts/theme/shine.js"), 36340, 48, false);
                    EndWriteAttribute();
                    WriteLiteral("></script>\r\n    <script type=\"text/javascript\"");
                    BeginWriteAttribute("src", " src=\"", 36435, "\"", 36486, 1);
                    WriteAttributeValue("", 36441, Url.Content("~/Scripts/echarts/name-map.js"), 36441, 45, false);
                    EndWriteAttribute();
                    // A map name stored in the {CId}_dgnmap cookie overrides the server's
                    // LoadMapName.
                    WriteLiteral("></script>\r\n    <script>\r\n        var geoId = $.trim($.cookie('");
                    Write(component.CId);
                    WriteLiteral("_dgnmap'));           \r\n     \r\n        //获取地理JS信息\r\n        var getGeoJson_tool_");
                    Write(component.CId);
                    // getGeoJson_tool_{CId} fetches the named GeoJSON file from the geojs scripts
                    // folder, registers it with ECharts under that name, and only then builds the
                    // chart. Every option below therefore runs inside the getJSON callback, after
                    // the map is registered.
                    WriteLiteral(" = function (jsName) {\r\n            var geoList = ");
                    Write(Html.Raw(ConvertHelper.ToJson(geoList)));
                    WriteLiteral(";\r\n            var series = ");
                    Write(Html.Raw(ConvertHelper.ToJson(series)));
                    WriteLiteral(";\r\n            var component = ");
                    Write(Html.Raw(ConvertHelper.ToJson(component)));
                    WriteLiteral(";\r\n            var colorFontList = ");
                    Write(Html.Raw(ConvertHelper.ToJson(colorFontList)));
                    WriteLiteral("; \r\n            var chartSize = parseInt(");
                    Write(component.ChartSize);
                    WriteLiteral(");\r\n            var pos = '");
                    Write(style.QuotaShowPos);
                    WriteLiteral("';    \r\n            var fontSize = parseInt(");
                    Write(style.FontSize);
                    // The legend entries and the initial selection are the series titles.
                    // selectLegend is shared between the tooltip and the legend handler.
                    WriteLiteral(");\r\n            var legendData = [];\r\n            var legendFormat = '';\r\n            var selectLegend = [];//echarts选中的legend        \r\n            for(var i in series){\r\n                legendData.push(series[i].title);\r\n                selectLegend.push(series[i].title);//初始时选中全部\r\n                legendFormat += series[i].title + ' '; \r\n            }  \r\n\r\n            var chartColor = $.trim(component.ChartColor) != '' ? component.ChartColor : '#1299ec';\r\n            var bgColor = $.trim(component.BGColor) != '' ? component.BGColor : '");
                    Write(theme.ComponentContentStyle);
                    WriteLiteral("';               \r\n            $(\"#component_tool_");
                    Write(component.CId);
                    WriteLiteral("\").parent().css('background-color', bgColor);\r\n\r\n            var url = '");
                    Write(Url.Content("~/Scripts/echarts/geojs/"));
                    // The tooltip sums, per series name, the values of every selected series whose
                    // item name equals the hovered region. Each value is truncated by parseInt, so
                    // 3.7 adds 3. Each total is then formatted with the field at qutoaGeoIdx plus
                    // its position in that sum.
                    WriteLiteral("' + jsName + '.js';\r\n            $.getJSON(url, function (geoJson) {\r\n                echarts.registerMap(jsName, geoJson);\r\n                //加载预览效果\r\n                var loadPreview = function () {\r\n                    var option = {\r\n                        tooltip: {\r\n                            trigger: 'item',\r\n                            backgroundColor:'rgba(0,0,0,0.45)',\r\n                            textStyle:{ fontSize: 12, align: 'left' },     \r\n                            formatter:function(params){\r\n                                var res = params.name+'<br/>';\r\n                                var series = option.series;\r\n                                var dict = new Array();\r\n                                //循环遍历series数据系列\r\n                                for(var i = 0; i < series.length; i++){\r\n                                    for(var k = 0; k < series[i].data.length; k++){\r\n                                        if(series[i].data[k].name == params.name){\r\n                                 ");
                    WriteLiteral("           if($.inArray(series[i].name, selectLegend) > -1){\r\n                                                dict[series[i].name] = (isNaN(dict[series[i].name]) ? 0 : parseInt(dict[series[i].name])) + parseInt(series[i].data[k].value);\r\n                                            }\r\n                                        }                                      \r\n                                    }\r\n                                }\r\n                                var cnt = parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(");\r\n                                for(var i in dict){\r\n                                    res += i + ': ' + (isNaN(dict[i]) ? '' : Utils.toNumberFMT(dict[i], component.AnalyseFldList[cnt], false))  + '<br/>';\r\n                                    cnt++;\r\n                                }                         \r\n                                return res;                \r\n                            },\r\n                        },\r\n                        legend: {\r\n                            x: 'middle',\r\n                            data:  legendData,\r\n                            textStyle: { \r\n                                color: ($.trim(component.ChartFontColor) == '' ? '#333' : component.ChartFontColor),\r\n                                fontWeight:'normal', fontFamily:'sans-serif', fontStyle:'normal', fontSize: fontSize\r\n                            }\r\n                        },\r\n                        dataRange: {\r\n                            show: false, \r\n                            x: 'left',\r\n  ");
                    WriteLiteral("                          y: 'middle',\r\n                            text: ['");
                    Write(Html.Raw2(LangHelper.GetString("R65439", "高")));
                    WriteLiteral("', '");
                    Write(Html.Raw2(LangHelper.GetString("R65440", "低")));
                    // Each series becomes a roamable map layer of the registered name. Zoom is
                    // (ChartSize + 13) / 100, so a ChartSize of 87 gives 1. Labels show only when
                    // QuotaShowPos is set, and they print the region name above the value
                    // formatted with the series' measure field.
                    WriteLiteral("'], //高\\低\r\n                            calculable: true,\r\n                            color: ['orangered','yellow','lightskyblue'],\r\n                            textStyle: { \r\n                                color: ($.trim(component.ChartFontColor) == '' ? '#333' : component.ChartFontColor),\r\n                                fontWeight:'normal', fontFamily:'sans-serif', fontStyle:'normal', fontSize:fontSize\r\n                            }\r\n                        },\r\n                        roamController: {\r\n                            show: false, x: 'right', \r\n                            mapTypeControl: {\r\n                                'china': true\r\n                            }\r\n                        },    \r\n                        grid: { width: '100%', height: '100%' },\r\n                        series: []                   \r\n                    };\r\n\r\n                    for(var i in series){\r\n                        option.series.push({\r\n                            name: series[i].title,\r\n           ");
                    WriteLiteral("                 type: 'map', \r\n                            mapType: jsName,\r\n                            roam: true,\r\n                            zoom: (chartSize + 13)/100,\r\n                            //aspectScale:0.75,\r\n                            //scaleLimit:{min:1, max:6},\r\n                            geoIndex:1,\r\n                            selectedMode: 'single',\r\n                            data: series[i].data,\r\n                            itemStyle: {\r\n                                normal: { \r\n                                    label: { \r\n                                        show: pos != \"\",\r\n                                        formatter(v){\r\n                                        //console.log(v, 'v');\r\n                                            var ret = '';\r\n                                            if(!isNaN(v.value)) \r\n                                                ret = v.name + '\\n' +  Utils.toNumberFMT(v.value,component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(") + v.seriesIndex], false);\r\n                                            return ret;\r\n                                        },\r\n                                        position: pos, \r\n                                        textStyle: { \r\n                                            color: colorFontList[0], fontWeight:'normal', fontStyle:'normal', fontSize: parseInt(");
                    Write(style.FontSize);
                    // The world map needs the nameMap from name-map.js, which is applied to the
                    // first series only.
                    WriteLiteral(")\r\n                                        },\r\n                                    }\r\n                                },\r\n                                emphasis: { label: { show: true } }\r\n                            },\r\n                        });\r\n                    }\r\n               \r\n                    if (jsName == 'world') {//世界地图名字映射\r\n                        option.series[0].nameMap = nameMap;\r\n                    }\r\n                    $('.modal-body').css('overflow', 'hidden').css('padding', 0);       \r\n                    $('.autocharttool').css('width', '100%');\r\n                    $('#component_tool_");
                    Write(component.CId);
                    // The chart width is set to three quarters of the viewport before init, so
                    // ECharts measures the final size.
                    WriteLiteral("').css('width', document.documentElement.clientWidth * 0.75);\r\n        \r\n                    var myChart = echarts.init(document.getElementById('component_tool_");
                    Write(component.CId);
                    // legendselectchanged rebuilds selectLegend from the selected map, which makes
                    // the tooltip skip hidden series.
                    WriteLiteral("'), 'shine');\r\n                    myChart.setOption(option);  \r\n                    //选择legend时\r\n                    myChart.on('legendselectchanged', function(params){\r\n                        selectLegend = [];\r\n                        var name = params.name;\r\n                        for(var i in params.selected){\r\n                            if(params.selected[i]){\r\n                                selectLegend.push(i);\r\n                            }\r\n                        }\r\n                    });\r\n                };\r\n                loadPreview();\r\n            })\r\n            if(Utils.getIEVer() > 0){\r\n                $('#component_tool_");
                    // When Utils.getIEVer() reports a positive version, the container is shifted
                    // down 20px.
                    Write(component.CId);
                    WriteLiteral("').css('top', 20);\r\n            }\r\n        };    \r\n        \r\n        if(geoId == ''){\r\n            getGeoJson_tool_");
                    Write(component.CId);
                    WriteLiteral("('");
                    Write(geoMatch);
                    WriteLiteral("');\r\n        }else{\r\n            getGeoJson_tool_");
                    Write(component.CId);
                    WriteLiteral("(geoId);            \r\n        }       \r\n\r\n    </script>\r\n");
                }
            }
            else if (component.ChartType > 3)
            {
                WriteLiteral("     <style>\r\n    .sui-modal .modal-body {\r\n        max-height: 800px; \r\n    }\r\n    </style>  \r\n    <div style=\"height:600px;width:100%;\" class=\"autocharttool\">\r\n        ");
                Write(Html.Partial("_DgnTitle", new ViewDataDict() { { "Component", component }, { "ChildComList", null } }));
                WriteLiteral("\r\n        <div");
                BeginWriteAttribute("id", " id=\"", 45111, "\"", 45147, 2);
                WriteAttributeValue("", 45116, "component_tool_", 45116, 15, true);
                WriteAttributeValue("", 45131, component.CId, 45131, 16, false);
                EndWriteAttribute();
                WriteLiteral(" style=\"height:580px;width:100%;display:flex;margin-bottom:0px\">\r\n");
                WriteLiteral("        </div>\r\n    </div>\r\n    <script type=\"text/javascript\"");
                BeginWriteAttribute("src", " src=\"", 45600, "\"", 45654, 1);
                WriteAttributeValue("", 45606, Url.Content("~/Scripts/echarts/echarts.min.js"), 45606, 48, false);
                EndWriteAttribute();
                WriteLiteral("></script>\r\n    <script type=\"text/javascript\"");
                BeginWriteAttribute("src", " src=\"", 45701, "\"", 45765, 1);
                WriteAttributeValue("", 45707, Url.Content("~/Scripts/echarts/echarts-wordcloud.min.js"), 45707, 58, false);
                EndWriteAttribute();
                WriteLiteral("></script>\r\n");
                if (dt != null)
                {
                    WriteLiteral("<script>\r\n        var loadToolChart");
                    Write(component.CId);
                    // loadToolChart{CId} builds one option object, lets the per-type switch
                    // rewrite or replace it, and calls setOption once at the end.
                    WriteLiteral(" = function(){\r\n            $('.modal-body').css('overflow', 'auto').css('padding', 0);\r\n            $('.autocharttool').css('width', '100%');\r\n            $('#component_tool_");
                    Write(component.CId);
                    WriteLiteral("').css('width', document.documentElement.clientWidth * 0.75);\r\n\r\n            var component = ");
                    Write(Html.Raw(ConvertHelper.ToJson(component)));
                    WriteLiteral(";\r\n            var myChart = echarts.init(document.getElementById('component_tool_");
                    Write(component.CId);
                    // Data and Series from the server are evaluated out of double-quoted string
                    // literals. Their text must therefore already be escaped for such a literal,
                    // and it must evaluate to arrays.
                    WriteLiteral("'));\r\n            var data = eval(\"");
                    Write(Html.Raw(echart.Data));
                    WriteLiteral("\");\r\n            var chartSize = parseInt(component.ChartSize);\r\n            var chartColor = $.trim(component.ChartColor) != '' ? component.ChartColor : '#1299ec';\r\n            var sliderPos = parseInt(");
                    Write(style.SliderPos);
                    WriteLiteral(");\r\n            var hSliderPos = parseInt(");
                    Write(style.HSliderPos);
                    WriteLiteral(");\r\n            var alwaysShowSlider = parseInt(");
                    Write(style.AlwaysShowSlider);
                    WriteLiteral(");//add by wangfang at 2026.06.05 T260601\r\n            var bgColor = $.trim(component.BGColor) != '' ? component.BGColor : '");
                    Write(theme.ComponentContentStyle);
                    WriteLiteral("';\r\n            $(\"#component_tool_");
                    Write(component.CId);
                    WriteLiteral("\").parent().css('background-color', bgColor);\r\n\r\n            var left = parseInt(");
                    // The left and right grid margins are 60 and 20 when LangHelper.GetRs() starts
                    // with zh, ignoring case, and 80 and 40 otherwise.
                    Write(LangHelper.GetRs().ToLower().StartsWith("zh") ? 60 : 80);
                    WriteLiteral(");\r\n            var right = parseInt(");
                    Write(LangHelper.GetRs().ToLower().StartsWith("zh") ? 20 : 40);
                    WriteLiteral(");\r\n            var colorList = ");
                    Write(Html.Raw(ConvertHelper.ToJson(colorList)));
                    WriteLiteral(";\r\n            var colorFontList = ");
                    Write(Html.Raw(ConvertHelper.ToJson(colorFontList)));
                    WriteLiteral(";\r\n            var series = eval(\"");
                    Write(Html.Raw(echart.Series));
                    WriteLiteral("\");\r\n\r\n            var fontColor = ($.trim(component.ChartFontColor) == '' ? '#333' : component.ChartFontColor);\r\n            var fontSize = parseInt(");
                    Write(style.FontSize);
                    WriteLiteral(");\r\n            var optGrid = { top: 40, bottom: (55 + (parseInt(");
                    Write(dimCount);
                    // pageSize, which is 50 unless the type takes ChartPageSize, feeds
                    // Utils.getDataZoom together with the data length. For type 19 the length is
                    // the row count of the first series' yAsix data.
                    WriteLiteral(")*10)), left:left,  right: right};\r\n            var axisLine = Utils.axisLine;\r\n            var splitLine = Utils.splitLine;\r\n            var pageSize = 50;\r\n            if([4,5,6,14,15,16,19].indexOf(component.ChartType) !== -1){//柱状图等需要获取pageSize\r\n                pageSize = parseInt(");
                    Write(style.ChartPageSize);
                    // getXAsixToolTip{CId} pairs each dimension value with the text of the i-th
                    // element carrying class qzthead{CId} on the page, and formats it with
                    // AnalyseFldList[i].
                    WriteLiteral(");\r\n            }\r\n            var dataLen = data.length;\r\n            if (component.ChartType == 19) {\r\n                //dataLen = series[0]?.yAsix.data.length;//甘特图取纵向的数据条数\r\n                dataLen = series[0] && series[0].yAsix.data.length;//甘特图取纵向的数据条数\r\n            }\r\n            //var dataZoom = Utils.getDataZoom(data.length, component.ChartType, pageSize, sliderPos);\r\n            //var dataZoom = Utils.getDataZoom(data.length, component.ChartType, pageSize, component.ChartStyle, sliderPos, hSliderPos);\r\n            var dataZoom = Utils.getDataZoom(dataLen, component.ChartType, pageSize, component.ChartStyle, sliderPos, hSliderPos, alwaysShowSlider);//update by wangfang at 2026.06.05 T260601\r\n\r\n            //获取维度tooltip字段信息\r\n            var getXAsixToolTip");
                    Write(component.CId);
                    WriteLiteral(" = function(arr){\r\n                    var cols = [];\r\n                    $('.qzthead");
                    Write(component.CId);
                    WriteLiteral("').each(function(idx){//钻取的数据字段\r\n                    cols.push({\"TFid\": parseInt($(this).attr(\"tfid\")), \"TFName\": $(this).html()});\r\n                });\r\n                var res = '';\r\n                for (var i = 0; i < arr.length; i++) {\r\n                    //update by wangfang at 2026.04.08 T260402 begin\r\n                    //res += cols[i].TFName +  ': ' + arr[i] + '<br/>';\r\n                    res += cols[i].TFName + ': ' + Utils.toNumberFMT(arr[i], component.AnalyseFldList[i], false) + '<br/>';\r\n                    //update by wangfang at 2026.04.08 end\r\n                }\r\n                return res;\r\n            };\r\n            var option = {\r\n                dataZoom: dataZoom,\r\n                legend: {\r\n                    top:0, data:data[0], align:\"left\",\r\n                    textStyle: {\r\n                        color: fontColor, fontWeight:'normal', fontFamily:'sans-serif', fontStyle:'normal', fontSize: fontSize\r\n                    }\r\n                },\r\n                tooltip: {\r\n              ");
                    // The axis tooltip splits the category name on ###, then adds each series. A
                    // series' value sits at data[seriesIndex + 1] because column 0 of every
                    // dataset row is the category.
                    WriteLiteral("      trigger: 'axis',\r\n                    backgroundColor:'rgba(0,0,0,0.45)',\r\n                    textStyle:{ fontSize: 12, align: 'left', fontWeight:'normal', fontFamily:'sans-serif', fontStyle:'normal' },\r\n                    formatter: function (params) {\r\n                        var res = getXAsixToolTip");
                    Write(component.CId);
                    WriteLiteral("(params[0].name.split(/\\#\\#\\#/g));\r\n                        for (var i = 0; i < params.length; i++) {//仅对纵轴数值部分进行格式化\r\n                            res += params[i].seriesName + ': ' + Utils.toNumberFMT(params[i].data[params[i].seriesIndex+1], component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    // xFlag is true when the category axis runs horizontally; the X label margin
                    // and rotation then go to it. For type 4 from style 3, or types 5, 6, 15 and
                    // 16 from style 2, xFlag is false and the Y settings go to the category axis
                    // instead. xAlign turns right for type 4 above style 2 and for types 14, 15
                    // and 16 from style 2.
                    WriteLiteral(") + i], false) + '<br/>';\r\n                        }\r\n                        return res;\r\n                    }\r\n                },\r\n                dataset: { source: data },\r\n                xAxis: { axisLine: axisLine },\r\n                yAxis: { axisLine: axisLine },\r\n                series: series,\r\n                textStyle: { fontWeight: 'normal', fontFamily: 'sans-serif', fontStyle: 'normal' },\r\n                grid: optGrid\r\n            };\r\n\r\n            var xAlign = 'center';\r\n            if([4,14,15,16].indexOf(component.ChartType) != -1){\r\n                if(component.ChartStyle > 2 || (component.ChartType != 4 && component.ChartStyle == 2)){\r\n                    xAlign = 'right';\r\n                }\r\n            }\r\n            var xFlag = (component.ChartType == 4 && component.ChartStyle < 3) || ([5, 6, 15, 16].indexOf(component.ChartType) != -1 && component.ChartStyle < 2) || component.ChartType == 14;\r\n            var xAxis = {\r\n                //name: '");
                    Write(echart.AsixName.TrimEnd('/'));
                    WriteLiteral("'.replace(/\\//g, \"/\\n\").replace(/\\(/g, \"\\n(\"),\r\n                nameLocation: 'start', type: 'category', position: 'bottom', nameTextStyle:{ color: '#666' },\r\n                axisLabel: {\r\n                    show: true, top:10, interval: 0,\r\n                    textStyle: {\r\n                        color: fontColor, type: 'solid', width: 1, fontWeight:'normal', fontFamily:'sans-serif', fontStyle:'normal', fontSize: fontSize, align: xAlign\r\n                    },\r\n                    margin: xFlag ? parseInt(");
                    Write(style.XAxisLabelMargin);
                    WriteLiteral("): parseInt(");
                    Write(style.YAxisLabelMargin);
                    WriteLiteral("),\r\n                    rotate: xFlag ? parseInt(");
                    Write(style.XAxisLabelRotate);
                    WriteLiteral("): parseInt(");
                    Write(style.YAxisLabelRotate);
                    // Category labels for type 19 format timestamps with the first field. If
                    // another format was set, that field is switched to format type 4 with a full
                    // date-time pattern, which also changes it for every later formatter. Other
                    // types split on ###, skip hidden fields and put each formatted part on its
                    // own line.
                    WriteLiteral("),\r\n                    formatter: function (params) {\r\n                        var ret = '';\r\n                        if (component.ChartType == 19) {\r\n                            //params是时间戳格式\r\n                            var fld = component.AnalyseFldList[0];\r\n                            //如果横向没有设置数据格式，默认会显示时间戳格式，给一个默认格式\r\n                            if (fld.FormatType != 4) {\r\n                                fld.FormatType = 4;\r\n                                fld.FormatUnit = 'yyyy-MM-dd HH:mm:ss';\r\n                            }\r\n                            ret = Utils.toNumberFMT(params, fld, false);\r\n                        } else {\r\n                            var arr = params.split(/\\#\\#\\#/g);\r\n                            for (var i = 0; i < arr.length; i++) {\r\n                                if (component.AnalyseFldList[i].Hidden) continue;//add by wangfang at 2026.06.04 T260601\r\n                                //ret += (arr[i].length > 10 ? arr[i].substr(0, 10) + \"...\" : arr[i])+ '\\n';\r\n             ");
                    WriteLiteral("                   //ret += Utils.subStr(arr[i], 10)+ '\\n';\r\n                                //update by wangfang at 2026.04.08 T260402 begin\r\n                                //ret += arr[i] + '\\n';\r\n                                ret += Utils.toNumberFMT(arr[i], component.AnalyseFldList[i], false) + '\\n';\r\n                                //update by wangfang at 2026.04.08 end\r\n                            }\r\n                        }\r\n                        //console.log(ret);\r\n                        return ret;\r\n                    }\r\n                },\r\n                axisLine: axisLine\r\n            };\r\n            var yAxis = {\r\n                axisLabel: {\r\n                    textStyle: {\r\n                        color: fontColor, type: 'solid', width: 1,\r\n                        fontWeight:'normal', fontFamily:'sans-serif', fontStyle:'normal', fontSize:fontSize\r\n                    },\r\n                    //formatter: Utils.formatter,\r\n                    formatter: '");
                    Write(style.YAxisFormatter);
                    WriteLiteral("'? Utils.axisFormatter(");
                    // A non-empty YAxisFormatter selects Utils.axisFormatter. The pattern is
                    // passed through a JSON object's str property, so quotes and backslashes in it
                    // survive as a JavaScript string.
                    Write(Html.Raw(JsonConvert.SerializeObject(new { str = style.YAxisFormatter })));
                    Write(".str");
                    WriteLiteral(") : Utils.formatter, //update by lihua at 2026.02.04 T260114\r\n                    rotate: xFlag? parseInt(");
                    Write(style.YAxisLabelRotate);
                    WriteLiteral("): parseInt(");
                    Write(style.XAxisLabelRotate);
                    WriteLiteral("),\r\n                    margin: xFlag? parseInt(");
                    Write(style.YAxisLabelMargin);
                    WriteLiteral("): parseInt(");
                    Write(style.XAxisLabelMargin);
                    // yAxis2 mirrors yAxis for the right axis, with its own YAxisFormatter2; both
                    // axes share rotation and margin.
                    WriteLiteral("),\r\n                },\r\n                axisLine: axisLine,\r\n                splitLine: splitLine\r\n            };\r\n            //add by wangfang at 2026.06.03 T260601 begin\r\n            var yAxis2 = {\r\n                axisLabel: {\r\n                    textStyle: {\r\n                        color: fontColor, type: 'solid', width: 1,\r\n                        fontWeight:'normal', fontFamily:'sans-serif', fontStyle:'normal', fontSize:fontSize\r\n                    },\r\n                    //formatter: Utils.formatter,\r\n                    formatter: '");
                    Write(style.YAxisFormatter2);
                    WriteLiteral("'? Utils.axisFormatter(");
                    Write(Html.Raw(JsonConvert.SerializeObject(new { str = style.YAxisFormatter2 })));
                    Write(".str");
                    WriteLiteral(") : Utils.formatter, //update by lihua at 2026.02.04 T260114\r\n                    rotate: xFlag? parseInt(");
                    Write(style.YAxisLabelRotate);
                    WriteLiteral("): parseInt(");
                    Write(style.XAxisLabelRotate);
                    WriteLiteral("),\r\n                    margin: xFlag? parseInt(");
                    Write(style.YAxisLabelMargin);
                    WriteLiteral("): parseInt(");
                    Write(style.XAxisLabelMargin);
                    // MinVal and MaxVal apply to both value axes for types 4, 5, 6, 15 and 16 when
                    // they are numeric. parseInt truncates, so 12.9 becomes 12.
                    WriteLiteral("),\r\n                },\r\n                axisLine: axisLine,\r\n                splitLine: splitLine\r\n            };\r\n            //add by wangfang at 2026.06.03 end\r\n\r\n            var minVal = '");
                    Write(style.MinVal);
                    WriteLiteral("';\r\n            var maxVal = '");
                    Write(style.MaxVal);
                    // For types 4 to 6 and type 15, the palette is colorList in measure order.
                    WriteLiteral("';\r\n            if ([4, 5, 6, 15, 16].indexOf(component.ChartType) != -1) {\r\n                //update by wangfang at 2026.06.03 T260601 begin\r\n                //if(minVal != '' && !isNaN(minVal)) yAxis.min = parseInt(minVal);\r\n                //if (maxVal != '' && !isNaN(maxVal)) yAxis.max = parseInt(maxVal);\r\n                if (minVal != '' && !isNaN(minVal)) {\r\n                    yAxis.min = parseInt(minVal);\r\n                    yAxis2.min = parseInt(minVal);\r\n                }\r\n                if (maxVal != '' && !isNaN(maxVal)) {\r\n                    yAxis.max = parseInt(maxVal);\r\n                    yAxis2.max = parseInt(maxVal);\r\n                }\r\n                //update by wangfang at 2026.06.03 end\r\n            }\r\n\r\n            if((component.ChartType > 3 && component.ChartType < 7) || component.ChartType == 15){\r\n                option.color = colorList;\r\n            }\r\n\r\n            var axisIndexList = ");
                    // distinct counts the axes in use. With one axis, the other is drawn with zero
                    // width, and when only the right axis is used the grid margins swap sides.
                    // With two axes, the right margin copies the left. For [0, 1, 0], distinct is
                    // 2.
                    Write(Html.Raw(ConvertHelper.ToJson(axisIndexList)));
                    WriteLiteral(";\r\n            var distinct = parseInt(");
                    Write(axisIndexList.Distinct().Count());
                    WriteLiteral(");\r\n            //var axisArr = [yAxis, yAxis];\r\n            var axisArr = [yAxis, yAxis2];//update by wangfang at 2026.06.03 T260601\r\n            if(distinct == 1){\r\n                if(axisIndexList[0] == 0){//只左侧轴显示\r\n                    axisArr[1] = { axisLine: {lineStyle:{ width:0 }} };\r\n                }else if(axisIndexList[0] == 1){//只右侧轴显示\r\n                    axisArr[0] = { axisLine: {lineStyle:{ width:0 }} };\r\n                    option.grid.right = option.grid.left;\r\n                    option.grid.left = right;\r\n                }\r\n            }else if(distinct == 2){//左右轴同时显示\r\n                option.grid.right = option.grid.left;\r\n            }\r\n            option.xAxis.axisLine.show = true;\r\n            option.yAxis.axisLine.show = true;\r\n            var pos = '");
                    Write(style.QuotaShowPos);
                    // Type 4 binds each series to xAxisIndex above style 2 and to yAxisIndex
                    // otherwise; the grid side of its axis takes YAxisLeft. A positive chartSize
                    // sets the bar width to (chartSize - 10) divided by the number of colors, so
                    // 70 with three measures gives 20%; otherwise ChartSpanSize sets the category
                    // gap. Labels format value[1 + seriesIndex] with the series' measure field.
                    WriteLiteral("';\r\n            switch(component.ChartType)\r\n            {\r\n                case 4:{//柱状图\r\n                    for(var i in option.series){\r\n                        if(component.ChartStyle > 2){\r\n                            option.series[i].xAxisIndex = axisIndexList[i];\r\n                        }else{\r\n                            option.series[i].yAxisIndex = axisIndexList[i];\r\n                        }\r\n                        if(axisIndexList[i] == 0){\r\n                            option.grid.left = parseInt(");
                    Write(style.YAxisLeft);
                    WriteLiteral(");\r\n                        }else{\r\n                            option.grid.right = parseInt(");
                    Write(style.YAxisLeft);
                    WriteLiteral(");\r\n                        }\r\n                        if(chartSize > 0){\r\n                            option.series[i].barWidth = ((chartSize-10)/(colorList.length)) + '%';//设置宽度\r\n                        }else{\r\n                            option.series[i].barCategoryGap = parseInt(");
                    Write(style.ChartSpanSize);
                    WriteLiteral(") + '%';//设置间隔\r\n                        }\r\n                        option.series[i].itemStyle ={\r\n                            normal:{\r\n                                label: {show:true, position: pos,\r\n                                    textStyle: {\r\n                                        color: colorFontList[i], fontWeight:'normal', fontStyle:'normal', fontSize: fontSize\r\n                                    },\r\n                                    formatter: function (params) {\r\n                                        return Utils.toNumberFMT(params.value[1 + params.seriesIndex],component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    // Above style 2 the axes swap: the value axes become xAxis and the category
                    // axis becomes yAxis.
                    WriteLiteral(") + params.seriesIndex], false);\r\n                                    }\r\n                                }\r\n                            }\r\n                        };\r\n                    }\r\n                    if(component.ChartStyle > 2){\r\n                        xAxis.splitLine = {show: false};\r\n                        yAxis.splitLine = splitLine\r\n                        yAxis2.splitLine = splitLine;//add by wangfang at 2026.06.03 T260601\r\n                        option.xAxis = axisArr;\r\n                        option.yAxis = xAxis;\r\n                    }\r\n                    else{\r\n                        yAxis.splitLine = splitLine;\r\n                        yAxis2.splitLine = splitLine;//add by wangfang at 2026.06.03 T260601\r\n                        xAxis.splitLine = {show: false};\r\n                        option.xAxis = xAxis;\r\n                        option.yAxis = axisArr;\r\n                    }\r\n                    //option.grid.left = parseInt(");
                    Write(style.YAxisLeft);
                    WriteLiteral(");\r\n                    option.grid.bottom = parseInt(");
                    Write(style.XAxisBottom);
                    // For types 5, 6 and 16, style 2 swaps the axes and sets grid left to 84,
                    // which a series on axis 0 then overrides with YAxisLeft. A positive chartSize
                    // gives symbols of chartSize / 5 and, for type 5, a line width of chartSize /
                    // 40, so a chartSize of 40 gives 8 and 1.
                    WriteLiteral(");\r\n                    break;\r\n                }\r\n                case 5: //折线图\r\n                case 6://散点图\r\n                case 16:{//面积图\r\n                    if(component.ChartStyle == 2){\r\n                        xAxis.splitLine = {show: false};\r\n                        yAxis.splitLine = splitLine;\r\n                        yAxis2.splitLine = splitLine;//add by wangfang at 2026.06.03 T260601\r\n                        option.xAxis = axisArr;\r\n                        option.yAxis = xAxis;\r\n                        option.grid.left = 84;\r\n                    }\r\n                    else{\r\n                        yAxis.splitLine = splitLine;\r\n                        yAxis2.splitLine = splitLine;//add by wangfang at 2026.06.03 T260601\r\n                        xAxis.splitLine = {show: false};\r\n                        option.xAxis = xAxis;\r\n                        option.yAxis = axisArr;\r\n                    }\r\n\r\n                    for(var i in option.series){\r\n                        if(component.ChartStyle == 2){\r");
                    WriteLiteral("\n                            option.series[i].xAxisIndex = axisIndexList[i];\r\n                        }else{\r\n                            option.series[i].yAxisIndex = axisIndexList[i];\r\n                        }\r\n                        if(axisIndexList[i] == 0){\r\n                            option.grid.left = parseInt(");
                    Write(style.YAxisLeft);
                    WriteLiteral(");\r\n                        }else{\r\n                            option.grid.right = parseInt(");
                    Write(style.YAxisLeft);
                    WriteLiteral(");\r\n                        }\r\n                        if(chartSize > 0) {\r\n                            option.series[i].symbolSize = chartSize / 5;\r\n                            if(component.ChartType == 5) {//折线图\r\n                                option.series[i].lineStyle = { width: chartSize/40 }\r\n                            }\r\n                        }\r\n                        if(component.ChartType == 16){//面积图\r\n                            option.series[i].itemStyle = {\r\n                                normal: {\r\n                                    areaStyle: {\r\n                                        color : colorList[i]\r\n                                    },\r\n                                    lineStyle: {\r\n                                        color : colorList[i]\r\n                                    }\r\n                                }\r\n                            };\r\n                        }\r\n                        option.series[i].itemStyle ={\r\n                            normal:{\r\n           ");
                    WriteLiteral("                     label: {\r\n                                    show:pos != '', position: pos,\r\n                                    textStyle: {\r\n                                        color: colorFontList[i], fontWeight:'normal', fontStyle:'normal', fontSize: fontSize\r\n                                    },\r\n                                    formatter: function (params) {\r\n                                        return Utils.toNumberFMT(params.value[1 + params.seriesIndex],component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(") + params.seriesIndex], false);\r\n                                    }\r\n                                }\r\n                            }\r\n                        };\r\n                    }\r\n                    //option.grid.left = parseInt(");
                    Write(style.YAxisLeft);
                    WriteLiteral(");\r\n                    option.grid.bottom = parseInt(");
                    Write(style.XAxisBottom);
                    // Type 7 gives each series the whole data array, and chartSize defaults to 70.
                    // Style 2 makes a ring whose inner radius is 75% of the outer, so 70 gives
                    // 52.5% to 70%; style 3 makes a rose. The center sits at YAxisLeft / 5 percent
                    // across, so 100 gives 20%. Item names after the first are split on --,
                    // formatted per dimension field and rejoined.
                    WriteLiteral(");\r\n                    break;\r\n                }\r\n                case 7:{//饼图\r\n                    var series = option.series;\r\n                    for(var i in series){\r\n                        series[i].data = data;\r\n                        chartSize = chartSize > 0 ? chartSize : 70;\r\n                        if(component.ChartStyle == 1){//饼图\r\n                            series[i].radius = ['0%', chartSize + '%'];\r\n                        }if(component.ChartStyle == 2){//空心图\r\n                            series[i].radius = [(chartSize * 0.75) + '%',chartSize + '%'];\r\n                        }else if(component.ChartStyle == 3){//玫瑰图\r\n                            series[i].radius = ['0%', chartSize + '%'];\r\n                            series[i].roseType= 'radius';\r\n                        }\r\n                        series[i].center = [parseInt(");
                    Write(style.YAxisLeft);
                    WriteLiteral(") / 5 + '%', '50%'];\r\n                        //add by wangfang at 2026.04.08 T260402 begin\r\n                        for (var j in series[i].data) {\r\n                            if (j > 0) {\r\n                                var arr = series[i].data[j].name.split('--');\r\n                                var ret = '';\r\n                                for (var k = 0; k < arr.length; k++) {\r\n                                    if (k != 0) ret += \"--\";\r\n                                    ret += Utils.toNumberFMT(arr[k], component.AnalyseFldList[k], false);\r\n                                }\r\n                                series[i].data[j].name = ret;\r\n                            }\r\n                        }\r\n                        //add by wangfang at 2026.04.08 end\r\n                        series[i].itemStyle = {\r\n                            normal : {\r\n                                label : { show : false },\r\n                                labelLine : { show : false }\r\n                            }\r\n           ");
                    // The slice label leaves out the value of the first item and prints the name,
                    // the formatted value and the percent.
                    WriteLiteral("             };\r\n                        series[i].label = {\r\n                            normal:{\r\n                                formatter(v){\r\n                                    //console.log(v, 'v');\r\n                                    var val = v.dataIndex > 0 ? Utils.toNumberFMT(v.value, component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(")], false): '';\r\n                                    return  v.name + '\\n' + val + '\\n{a|' + v.percent + '%}';\r\n                                },\r\n                                textStyle:{\r\n                                    rich:{\r\n                                            a:{\r\n                                                color:colorFontList[0],\r\n                                                fontSize:fontSize\r\n                                            }\r\n                                    }\r\n                                }\r\n                            }\r\n                        };\r\n                        series[i].itemStyle ={\r\n                            normal:{\r\n                                label: {show: pos != '', position: pos,\r\n                                    //formatter:'{d}%',\r\n                                    textStyle: {\r\n                                        /*color: colorFontList[0], */fontWeight:'normal', fontStyle:'normal', fontSize: fontSize\r\n                      ");
                    // The dataset is cleared because each series holds its own data. The tooltip
                    // pairs the /-separated axis names with the --separated parts of the item
                    // name, then adds the measure caption data[0][1] and the formatted value with
                    // its percent.
                    WriteLiteral("              },\r\n                                }\r\n                            }\r\n                        };\r\n\r\n                    }\r\n                    option.dataset = {};\r\n                    // option.tooltip.formatter = \"{b}<br/>\" + data[0][1] + \":{c} ({d}%)\";\r\n                    option.tooltip.formatter = function (params) {\r\n                        var asixArr = '");
                    Write(Html.Raw(echart.AsixName.TrimEnd('/')));
                    WriteLiteral("'.split('/');\r\n                        var paramArr = params.data.name.split('--');\r\n                        var name = '';\r\n                        for(var i in asixArr){\r\n                            name += asixArr[i] + ': ' + paramArr[i] + '<br/>';\r\n                        }\r\n                        return name + data[0][1] + ': ' + Utils.toNumberFMT(params.data.value, component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(")], false) + ' (' + params.percent + '%)';\r\n                    };\r\n                    //option.extraCssText = 'font-size:small;background:white;';\r\n                    option.tooltip.trigger = 'item';\r\n                    option.legend = {\r\n                        type:'scroll', orient : 'vertical', x : '0px', y : '2px', data: data,  itemGap: 5, padding:[10, 0, 30, 10],\r\n                        pageIconColor: fontColor, //翻页下一页的三角按钮颜色\r\n                        pageIconInactiveColor: fontColor, //翻页（即翻页到头时）\r\n                        pageIconSize: 11, //翻页按钮大小\r\n                        //pageFormatter: '',//隐藏翻页的数字\r\n                        //pageButtonItemGap: -6,//翻页按钮的两个之间的间距\r\n                        pageTextStyle:{color:fontColor},\r\n                        textStyle: { color: fontColor, fontSize: fontSize },\r\n                        //formatter: function (val) {\r\n                        //    return  val.length > 10 ? val.substr(0, 10) + \"...\" : val;\r\n                        //},\r\n                        tool");
                    WriteLiteral("tip:{ show: true, trigger: 'item' }\r\n                    };\r\n                    option.xAxis.axisLine = { lineStyle:{ width:0 } };\r\n                    //option.yAxis.name = '");
                    Write(echart.AsixName.TrimEnd('/'));
                    // For type 9, the maximum starts at the first AxisMaxVal when that is positive
                    // and rises to the largest value in column 1. Each row after the header
                    // becomes a gauge. With three rows, ratio is round(98 / 3) = 33 and the
                    // centers fall at 16.5%, 49.5% and 82.5%. The radius is chartSize times 1.2
                    // percent.
                    WriteLiteral("'.replace(/\\//g, \"--\");//饼轴名称\r\n                    option.yAxis.axisLine = { lineStyle:{ width:0 } };\r\n                    option.yAxis.boundaryGap = [0, 0.01];\r\n                    // option.grid = { left:'30px', top: '30px', bottom: '10%'};\r\n                    break;\r\n                }\r\n                case 9:{//仪表盘\r\n                    var factor = 1.2;\r\n                    option.xAxis.axisLine.show = false;\r\n                    option.yAxis.axisLine.show = false;\r\n                    option.tooltip = {\r\n                        trigger: 'item', textStyle:{ fontSize: fontSize, align: 'left' },\r\n                        formatter: function(params){\r\n                            var res = getXAsixToolTip");
                    Write(component.CId);
                    WriteLiteral("(params.data.fullname.split(/\\-\\-/g));\r\n                            res += data[0][1] + ': ' + Utils.toNumberFMT(params.data.value, component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(")], false);\r\n                            return res;\r\n                        }\r\n                    };\r\n                    var max = 0;\r\n                    var axisMaxValList = ");
                    Write(Html.Raw(ConvertHelper.ToJson(axisMaxValList)));
                    WriteLiteral(";\r\n                    if(axisMaxValList !== null && axisMaxValList.length > 0 && axisMaxValList[0] > 0){//使用值轴设置\r\n                        max = axisMaxValList[0];\r\n                    }\r\n                    //未设置“轴极值”或现有数据大于“轴极值”设置时,找出指标的最大值\r\n                    for(var i in data){\r\n                        if(i > 0 && max < data[i][1]){\r\n                            max = data[i][1];//find max\r\n                        }\r\n                    } //console.log(max);\r\n                    var series = [];//这里暂时借用series\r\n                    if(data.length > 1){\r\n                        var ratio = Math.round(98/(data.length-1));\r\n                        for(var i in data){\r\n                            if(i > 0){\r\n                                var se = {\r\n                                    type: 'gauge',  min: 0,\r\n                                    detail: { formatter:'{value}'},\r\n                                    axisLabel: { textStyle: { color: colorFontList[0] } },\r\n                                    title:");
                    // Gauge titles drop the name's last two characters, split it on --, and format
                    // and cut each part to 11 characters, one per line. The untruncated name is
                    // kept as fullname for the tooltip.
                    WriteLiteral(" {\r\n                                        textStyle: { color: fontColor,  fontSize: 16 }, offsetCenter: ['0%', '90%']\r\n                                    }\r\n                                };\r\n                                se.center =[(i*ratio - ratio/2) +'%', '50%'];//默认全局居中\r\n                                se.radius = (chartSize * factor) + '%';\r\n                                var name = $.trim(data[i][0]).slice(0, data[i][0].length - 2);\r\n                                var arr = name.split(/\\-\\-/g);\r\n                                var ret = '';\r\n                                for(var j = 0; j < arr.length; j++){\r\n                                    //ret += Utils.subStr(arr[j], 11) + '\\n';\r\n                                    ret += Utils.subStr(Utils.toNumberFMT(arr[j], component.AnalyseFldList[j], false), 11) + '\\n';//update by wangfang at 2026.04.08 T260402\r\n                                }\r\n                                se.data = [{value: data[i][1], name:ret.slice(0, ret.length-1), fullname:");
                    // Type 10 starts a fresh option. Row names turn ### into ---, each part is
                    // formatted and rejoined, and the values after column 0 form one radar entry
                    // per row.
                    WriteLiteral("name}];\r\n                                se.max = max;\r\n                                series.push(se);\r\n                            }\r\n                        }\r\n                        option.series = series;\r\n                    }\r\n                    break;\r\n                }\r\n                case 10:{//雷达图\r\n                    var axisMaxValList = ");
                    Write(Html.Raw(ConvertHelper.ToJson(axisMaxValList)));
                    WriteLiteral(";\r\n                    option = {};\r\n                    var legendData = [];\r\n                    var dataArr = [];\r\n                    for(var i in data){\r\n                        if (i > 0) {\r\n                            //add by wangfang at 2026.04.08 T260402 begin\r\n                            var name = data[i][0].replace(/\\#\\#\\#/g, '---');\r\n                            var arr = name.split('---');\r\n                            var ret = '';\r\n                            for (var k = 0; k < arr.length; k++) {\r\n                                if (k != 0) ret += \"---\";\r\n                                ret += Utils.toNumberFMT(arr[k], component.AnalyseFldList[k], false);\r\n                            }\r\n                            data[i][0] = ret;\r\n                            //add by wangfang at 2026.04.08 end\r\n                            legendData.push(data[i][0].replace(/\\#\\#\\#/g, '---'));\r\n                            var vals = [];\r\n                            for(var j in data[i]){\r\n                        ");
                    // Each indicator's max starts at its AxisMaxVal when that is positive and
                    // rises to the largest value in its column, so a setting of 100 with data of
                    // 120 gives 120. for-in keys are strings, and subtracting 1 turns them back
                    // into numbers.
                    WriteLiteral("        if(j > 0) {vals.push(data[i][j]);}\r\n                            }\r\n                            dataArr.push({name:data[i][0].replace(/\\#\\#\\#/g, '---'), value: vals});\r\n                        }\r\n                    }\r\n                    var indicator = [];\r\n                    for(var i in data[0]){\r\n                        if(i > 0){\r\n                            var max = 0;\r\n                            if(axisMaxValList !== null && axisMaxValList.length > 0 && axisMaxValList[i-1] > 0){//使用值轴设置\r\n                                max = axisMaxValList[i-1];\r\n                            }\r\n                            indicator.push({text:data[0][i], max: max});\r\n                        }\r\n                    }\r\n\r\n                    for(var i in data){//未设置“轴极值”或现有数据大于“轴极值”设置时,找出各项统计指标的最大值\r\n                        if(i > 0){\r\n                            for(var j in data[i]){\r\n                                if(j > 0 /*&& (axisMaxValList == null || axisMaxValList.length == 0 || axisMaxValList[j-1] == 0)*");
                    WriteLiteral("/){//未设置轴极值时\r\n                                    if(indicator[j-1].max < data[i][j]){\r\n                                        indicator[j-1].max = data[i][j];\r\n                                    }\r\n                                }\r\n                            }\r\n                        }\r\n                    }//console.log('indicator:' +  JSON.stringify(indicator));\r\n                    //option.legend = {\r\n                    //    x : 'center', textStyle: { color: fontColor }, data:legendData\r\n                    //};\r\n                    option.legend = {\r\n                        type:'scroll', orient : 'vertical', x : '0px', y : '2px', data: legendData,  itemGap: 5, padding:[10, 0, 30, 10],\r\n                        pageIconColor: fontColor, //翻页下一页的三角按钮颜色\r\n                        pageIconInactiveColor: fontColor, //翻页（即翻页到头时）\r\n                        pageIconSize: 11, //翻页按钮大小\r\n                        pageTextStyle:{ color:fontColor },\r\n                        textStyle: { color: fontColor },\r\n       ");
                    WriteLiteral("                 tooltip:{ show: true, trigger: 'item' }\r\n                    };\r\n                    option.tooltip = { trigger: 'item', textStyle:{ fontSize: 12, align: 'left' },\r\n                        formatter: function(params){\r\n                            var res = getXAsixToolTip");
                    Write(component.CId);
                    WriteLiteral("(params.data.name.split(/\\-\\-\\-/g));\r\n                            for (var i = 0; i < params.data.value.length; i++) {//仅对纵轴数值部分进行格式化\r\n                                res += indicator[i].text + ': ' + Utils.toNumberFMT(params.data.value[i], component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    // The radar sits at YAxisLeft / 5 percent across, with a radius of chartSize
                    // percent. Labels show only when QuotaShowPos is set.
                    WriteLiteral(") + i], false) + '<br/>';\r\n                            }\r\n                            return res;\r\n                        }\r\n                    };\r\n                    option.polar = [{\r\n                        indicator: indicator, radius: chartSize + '%', center:[parseInt(");
                    Write(style.YAxisLeft);
                    WriteLiteral(")/5 + '%', '50%'], //shape: 'circle',\r\n                        name: { textStyle: {color: fontColor},  formatter:'{value}' }\r\n                    }];\r\n                    option.series = [\r\n                    {\r\n                         type: 'radar', data : dataArr,\r\n                         itemStyle: {\r\n                             normal: {\r\n                                 areaStyle: { type: 'default' },\r\n                                 label: {\r\n                                     show: pos != '',  position: pos,\r\n                                     textStyle: {color: colorFontList[0], fontSize: fontSize},\r\n                                     formatter: function (params) {\r\n                                         //console.log(params, 'parama');\r\n                                         return Utils.toNumberFMT(params.data.value[1 + params.seriesIndex],component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    // For type 11, names lose their last two characters, then each --separated
                    // part is formatted on its own line, while fullname keeps the unformatted name
                    // for the tooltip. nodeClick is off, so a click does not zoom into a node.
                    WriteLiteral(") + params.seriesIndex], false);\r\n                                     }\r\n                                 }\r\n                             }\r\n                         }\r\n                    }];\r\n                    break;\r\n                }\r\n                case 11:{//矩形图\r\n                    var vals = [];\r\n                    if(series.length > 0){\r\n                        for(var i in data){\r\n                            if(i > 0){\r\n                                var name = data[i][0].slice(0, data[i][0].length - 2);\r\n                                var arr = name.split(/\\-\\-/g);\r\n                                var ret = '';\r\n                                for(var j = 0; j < arr.length; j++){\r\n                                    //ret += Utils.subStr(arr[j], 16) + '\\n';\r\n                                    //ret += arr[j] + '\\n';\r\n                                    ret += Utils.toNumberFMT(arr[j], component.AnalyseFldList[j], false) + '\\n';//update by wangfang at 2026.04.08 T260402\r\n                      ");
                    WriteLiteral("          }\r\n                                vals.push({name: ret, value:data[i][1], fullname:name});\r\n                            }\r\n                        }\r\n                    }\r\n                    option = {\r\n                        //dataZoom: dataZoom,\r\n                        tooltip : {\r\n                            trigger: 'item', textStyle:{ fontSize: fontSize, align: 'left' },\r\n                            formatter: function(params){\r\n                                var res = getXAsixToolTip");
                    Write(component.CId);
                    WriteLiteral("(params.data.fullname.split(/\\-\\-/g));\r\n                            res += data[0][1] + ': ' + Utils.toNumberFMT(params.data.value, component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(")], false);\r\n                            return res;\r\n                            }\r\n                        },\r\n                        legend : {  textStyle: {color: fontColor, fontSize: fontSize} },\r\n                        series : [\r\n                            {\r\n                                breadcrumb:{show:false},\r\n                                type:'treemap', top: 10, name: '',  width: chartSize + '%', nodeClick:false,//防止下钻\r\n                                itemStyle: {\r\n                                    normal: {\r\n                                        label: {\r\n                                            show: true,\r\n                                            //formatter: \"{d}\",\r\n                                            formatter(v){\r\n                                               if(pos != ''){\r\n                                                  return  v.name + '{a|' + Utils.toNumberFMT(v.data.value,component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(") + v.seriesIndex], false)  + '}';\r\n                                               }else{\r\n                                                  return  v.name;\r\n                                               }\r\n                                            },\r\n                                            textStyle:{\r\n                                                rich:{\r\n                                                    a:{\r\n                                                            color:colorFontList[0],\r\n                                                            fontSize:fontSize\r\n                                                    }\r\n                                                },\r\n                                                color: fontColor, fontSize: fontSize\r\n                                            },\r\n                                            position: pos != '',\r\n                                        }\r\n                                    },\r\n                                    emphasis");
                    WriteLiteral(": { label: { show: true } }\r\n                                 },\r\n                                 data:vals\r\n                            }\r\n                        ]\r\n                    };\r\n                    break;\r\n                }\r\n                case 12:{//漏斗图\r\n                    var vals = [];\r\n                    if(series.length > 0){\r\n                        for(var i in data){\r\n                            if(i > 0){\r\n                                var name = data[i][0].slice(0, data[i][0].length - 2);\r\n                                var arr = name.split(/\\-\\-/g);\r\n                                var ret = '';\r\n                                for(var j = 0; j < arr.length; j++){\r\n                                    //ret += Utils.subStr(arr[j], 11) + '\\n';\r\n                                    //ret += arr[j] + '\\n';\r\n                                    ret += Utils.toNumberFMT(arr[j], component.AnalyseFldList[j], false) + '\\n';//update by wangfang at 2026.04.08 T260402\r\n                         ");
                    // Type 12 builds names the same way without the trailing newline and sorts the
                    // items in descending order. The funnel is offset by YAxisLeft / 10 percent,
                    // so 100 gives 10%, and the legend lists the same items.
                    WriteLiteral("       }\r\n                                vals.push({name: ret.slice(0, ret.length -1), value: data[i][1], fullname: name});\r\n                            }\r\n                        }\r\n                    }\r\n                    option = {\r\n                        grid: optGrid,\r\n                        tooltip : {\r\n                            trigger: 'item', textStyle:{ fontSize: 12, align: 'left' },    //formatter: \"{b} : {c}\"\r\n                            formatter: function(params){\r\n                                var res = getXAsixToolTip");
                    Write(component.CId);
                    WriteLiteral("(params.data.fullname.split(/\\-\\-/g));\r\n                                res += data[0][1] + ': ' + Utils.toNumberFMT(params.data.value, component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(")], false);\r\n                                return res;\r\n                            }\r\n                        },\r\n                        calculable : true,\r\n                        series : [\r\n                            {\r\n                                //left: ((100-chartSize)/2) + '%',\r\n                                left: (parseInt(");
                    Write(style.YAxisLeft);
                    WriteLiteral(")/10)+ '%',\r\n                                name: '', type:'funnel', sort : 'descending',\r\n                                width: chartSize + '%', data: vals, top:'5px', bottom:'10%',\r\n                                itemStyle: {\r\n                                    normal: {\r\n                                        borderColor: '#fff', borderWidth: 1,\r\n                                        label: {\r\n                                            show: pos != '', position: pos,\r\n                                            formatter(v){\r\n                                                return  v.name + '\\n{a|' + Utils.toNumberFMT(v.data.value,component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(") + v.seriesIndex], false)  + '}';\r\n                                            },\r\n                                            textStyle:{\r\n                                                    rich:{\r\n                                                        a:{\r\n                                                                color:colorFontList[0],\r\n                                                                fontSize:fontSize\r\n                                                        }\r\n                                                    },\r\n                                                color: fontColor, fontSize: fontSize\r\n                                            },\r\n                                        }\r\n                                    }\r\n                                }\r\n                            }\r\n                        ]\r\n                    };\r\n                    option.legend = {\r\n                        type:'scroll', orient : 'vertical', x : '0px', y : '2px', data: vals,  itemGap:");
                    // For type 13, the header row gives the column categories and each later row a
                    // row category. Cells are first collected as [column, row, value] and then
                    // swapped to [row, column, value], so the rows run along x; a zero value
                    // becomes '-'. For a row r1 with values 5 and 1, the result is [0, 0, 5] and
                    // [0, 1, 1]. min starts at 0, so the visual range never starts above 0.
                    WriteLiteral(" 5, padding:[10, 0, 30, 10],\r\n                        pageIconColor: fontColor, //翻页下一页的三角按钮颜色\r\n                        pageIconInactiveColor: fontColor, //翻页（即翻页到头时）\r\n                        pageIconSize: 11, //翻页按钮大小\r\n                        pageTextStyle:{ color:fontColor },\r\n                        textStyle: {color: fontColor, fontSize: fontSize},\r\n                        tooltip:{ show: true, trigger: 'item' }\r\n                    };\r\n                    break;\r\n                }\r\n                case 13:{//热力图\r\n                    var rows = [], cols = [], vals = [], rows_name = [], cols_name = [];\r\n                    var max = 0, min = 0;\r\n                    for(var i in data){\r\n                        if(i == 0){\r\n                            for(var j in data[i]){\r\n                                if(j > 0){\r\n                                    //cols.push(Utils.subStr(data[i][j], 5));\r\n                                    cols.push(data[i][j]);\r\n                                    cols_name.push(dat");
                    WriteLiteral("a[i][j]);\r\n                                }\r\n                            }\r\n                        }else{\r\n                            for(var j in data[i]){\r\n                                if(j > 0){\r\n                                    if(min > data[i][j]) min = data[i][j];//找出最小值\r\n                                    if(max < data[i][j]) max = data[i][j];//找出最大值\r\n\r\n                                    vals.push([j-1,i-1, data[i][j]]);\r\n                                }\r\n                            }\r\n                            var name = data[i][0].replace(/\\#\\#\\#/g, '--');\r\n                            var arr = name.split(/\\-\\-/g);\r\n                            var ret = '';\r\n                            for(var j = 0; j < arr.length; j++){\r\n                                //ret += arr[j] + '\\n';//Utils.subStr(arr[j], 11) + '\\n';\r\n                                ret += Utils.toNumberFMT(arr[j], component.AnalyseFldList[j], false) + '\\n';//update by wangfang at 2026.04.08 T260402\r\n                           ");
                    WriteLiteral(" }\r\n                            rows.push(ret);\r\n                            rows_name.push(name);\r\n                        }\r\n                    }//console.log(vals);//例如[[0,0,5],[0,1,1],[0,2,0],[0,3,0]]\r\n                    vals = vals.map(function (item) {\r\n                        return [item[1], item[0], item[2] || '-'];\r\n                    });\r\n                    option = {\r\n                        grid: optGrid,\r\n                        //dataZoom: dataZoom,\r\n                        tooltip: {//position: 'center', //trigger: 'item',\r\n                            formatter: function(params){\r\n                                var res = getXAsixToolTip");
                    Write(component.CId);
                    WriteLiteral("(rows_name[params.data[0]].split(/\\-\\-/g));\r\n                                res += cols_name[params.data[1]] + ': ' + Utils.toNumberFMT(params.data[2], component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(") + params.data[1]], false);\r\n                                return res;\r\n                            },\r\n                            textStyle:{ fontSize: 12, align: 'left' }\r\n                        },\r\n                        animation: false,\r\n                        xAxis: { type: 'category', data: rows, splitArea: { show: true }, axisLine:axisLine, axisLabel:{rotate:parseInt(");
                    Write(style.XAxisLabelRotate);
                    WriteLiteral("), margin: ");
                    Write(style.XAxisLabelMargin);
                    WriteLiteral(", textStyle:{align:'', color: fontColor, fontSize: fontSize}} },\r\n                        yAxis: { type: 'category', data: cols, splitArea: { show: true }, axisLine:axisLine, axisLabel:{rotate:parseInt(");
                    Write(style.YAxisLabelRotate);
                    WriteLiteral("), margin: ");
                    Write(style.YAxisLabelMargin);
                    WriteLiteral(",textStyle:{align:'', color: fontColor, fontSize: fontSize}} },\r\n                        textStyle: {color: fontColor, fontSize: fontSize},\r\n                        visualMap: {\r\n                            min: min, max: max, //calculable: true,\r\n                            orient: 'horizontal', left: 'center', top:0, show:false\r\n                        },\r\n                        series: [{//name: '',\r\n                            type: 'heatmap', data: vals, label: { show: true },\r\n                            itemStyle:{\r\n                                borderColor: '#fff', borderWidth: 1, shadowBlur:10, shadowColor:'#fff', fontSize: fontSize, fontColor: fontColor,\r\n                                normal:{\r\n                                    label: {\r\n                                        show: pos != '', position: pos, textStyle: {color: colorFontList[0]},\r\n                                        formatter(params){\r\n                                            //console.log(params, '==params==');\r\n      ");
                    // A cell's label field is found by its dataIndex modulo the measure count,
                    // since cells run row by row. With two measures, cell 3 uses the second
                    // measure.
                    WriteLiteral("                                      return Utils.toNumberFMT(params.data[2],component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(") + (params.dataIndex%(parseInt(");
                    Write(quotaFldList.Count);
                    WriteLiteral(")))], false);\r\n                                        },\r\n                                    }\r\n                                }\r\n                            }\r\n                        }]\r\n                    };//alert(chartSize);\r\n                    option.grid.left = parseInt(");
                    Write(style.YAxisLeft);
                    WriteLiteral(");\r\n                    option.grid.bottom = parseInt(");
                    Write(style.XAxisBottom);
                    // Type 14 makes one stacked series per measure column. The first is a
                    // transparent base that lifts the next bar; later ones are labeled with
                    // colorFontList[c - 1] because the color lists dropped that first measure.
                    // Each series uses axisIndexList[c].
                    WriteLiteral(");\r\n                    break;\r\n                }\r\n                case 14:{//瀑布图\r\n                    var legendData = [], rows_name = [];\r\n                    for(var i in data[0]){\r\n                        if(i > 0){\r\n                            legendData.push(data[0][i]);\r\n                        }\r\n                    }//console.log(legendData);\r\n                    //console.log(colorFontList, '==colorFontList==')\r\n                    //console.log(legendData, '==legendData==')\r\n                    var series = [];\r\n                    if(data.length > 1){\r\n                        for(var c in legendData){\r\n                            var vals = [];\r\n                            for(var r in data){\r\n                                if(r > 0){\r\n                                    vals.push(data[r][parseInt(c)+1]);\r\n                                }\r\n                            }\r\n                            if(c == 0){ //按列取col=1\r\n                                series.push({\r\n                            ");
                    WriteLiteral("        name:'辅助', type:'bar', stack: '总量',  data: vals,\r\n                                    itemStyle:{\r\n                                        normal:{ barBorderColor:'rgba(0,0,0,0)', color:'rgba(0,0,0,0)' },\r\n                                        emphasis:{ barBorderColor:'rgba(0,0,0,0)', color:'rgba(0,0,0,0)'}\r\n                                    },\r\n                                    yAxisIndex: axisIndexList[c],\r\n                                    barWidth: chartSize-10, barGap: '5%',\r\n                                });\r\n                            }else{\r\n                                series.push({\r\n                                    name:legendData[c], type:'bar', stack: '总量', data: vals,\r\n                                    itemStyle : {\r\n                                        normal:{\r\n                                            label: {\r\n                                                show: pos != '', position: pos,\r\n                                                textStyle: {\r\n         ");
                    WriteLiteral("                                           color: colorFontList[c-1], fontWeight:'normal', fontStyle:'normal', fontSize: fontSize\r\n                                                },\r\n                                                formatter(params){\r\n                                                    //console.log(params, '==params==');\r\n                                                    return Utils.toNumberFMT(params.value,component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(") + params.seriesIndex], false);\r\n                                                },\r\n                                            }\r\n                                        }\r\n                                    },\r\n                                    yAxisIndex: axisIndexList[c],\r\n                                    barWidth: chartSize + '%', barGap: '5%',\r\n                                });\r\n                            }\r\n                        }\r\n                        if(axisIndexList[c] == 0){\r\n                            option.grid.left = parseInt(");
                    Write(style.YAxisLeft);
                    WriteLiteral(");\r\n                        }else{\r\n                            option.grid.right = parseInt(");
                    Write(style.YAxisLeft);
                    // Category labels rebuild each row name with ### turned into --, formatting
                    // each part on its own line, and store the unformatted names in rows_name for
                    // the tooltip.
                    WriteLiteral(");\r\n                        }\r\n\r\n                    };//console.log(colorList);\r\n                    var xData = [\r\n                        {\r\n                            type : 'category', splitLine: {show:false}, axisLine: axisLine,\r\n                            axisLabel: {\r\n                                rotate: xFlag ? parseInt(");
                    Write(style.XAxisLabelRotate);
                    WriteLiteral("): parseInt(");
                    Write(style.YAxisLabelRotate);
                    WriteLiteral("),\r\n                                margin: xFlag ? parseInt(");
                    Write(style.XAxisLabelMargin);
                    WriteLiteral("): parseInt(");
                    Write(style.YAxisLabelMargin);
                    WriteLiteral("),\r\n                                show: true,\r\n                                textStyle: {\r\n                                    color: fontColor, type: 'solid', width: 1, fontWeight:'normal', fontFamily:'sans-serif', fontStyle:'normal', fontSize: fontSize, align:left\r\n                                },\r\n                            },\r\n                            data :  function (){\r\n                                var list = [];\r\n                                for(var i in data){\r\n                                    if(i > 0){\r\n                                        var name = data[i][0].replace(/\\#\\#\\#/g, '--');\r\n                                        var arr = name.split(/\\-\\-/g);\r\n                                        var ret = '';\r\n                                        for(var j = 0; j < arr.length; j++){\r\n                                            //ret += Utils.subStr(arr[j], 11) + '\\n';\r\n                                            //ret += arr[j] + '\\n';\r\n                                   ");
                    // The option object is replaced here with its own dataZoom, palette, tooltip,
                    // legend and optGrid; the axes and series are attached just below.
                    WriteLiteral("         ret += Utils.toNumberFMT(arr[j], component.AnalyseFldList[j], false) + '\\n';//update by wangfang at 2026.04.08 T260402\r\n                                        }\r\n                                        list.push(ret);\r\n                                        rows_name.push(name);\r\n                                    }\r\n                                }\r\n                                return list;\r\n                            }()\r\n                        }\r\n                    ];\r\n                    option = {\r\n                        dataZoom: dataZoom, color: colorList,\r\n                        tooltip : { trigger: 'axis', textStyle:{ fontSize: 12, align: 'left' },\r\n                            formatter: function(params){\r\n                                var res = getXAsixToolTip");
                    Write(component.CId);
                    WriteLiteral("(rows_name[params[0].dataIndex].split(/\\-\\-/g));\r\n                                for (var i = 0; i < params.length; i++) {//仅对纵轴数值部分进行格式化\r\n                                    res += legendData[i] + ': ' + Utils.toNumberFMT(params[i].data, component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(") + i], false) + '<br/>';\r\n                                }\r\n                                return res;\r\n                            }\r\n                        },\r\n                        legend: { data:legendData, textStyle: {color: fontColor, fontSize: fontSize} },\r\n                        series : series,\r\n                        grid: optGrid\r\n                    };\r\n                    //if(distinct == 1){\r\n                    //    if(axisIndexList[0]==0){//当只显示左轴时，则右轴隐藏\r\n                    //        axisArr[1] = { axisLine: {lineStyle:{ width:0 } }};\r\n                    //    }else{\r\n                    //        axisArr[0] = { axisLine: {lineStyle:{ width:0 } }};\r\n                    //    }\r\n                    //}\r\n                    //if(component.ChartStyle == 1){\r\n                    option.xAxis = xData;\r\n                    option.yAxis = axisArr;\r\n                    //}else{\r\n                    //    option.yAxis = xData;\r\n                    //    option.xAxis = axisArr;\r\n             ");
                    WriteLiteral("       //}\r\n                    option.series = series;\r\n                    //option.grid.left = parseInt(");
                    Write(style.YAxisLeft);
                    WriteLiteral(");\r\n                    option.grid.bottom = parseInt(");
                    Write(style.XAxisBottom);
                    // Type 15 rebuilds the series from chartTypeList and takes stack from the
                    // server series at the same index, so both lists must have the same length and
                    // order. The bar width divides chartSize - 10 among the bar entries: 70 with
                    // two bars gives 30%.
                    WriteLiteral(");\r\n                    break;\r\n                }\r\n                case 15: { //混合图\r\n                    var oldseries = series;//add by wangfang at 2026.06.05 T260601 series里有需要的stack信息\r\n                    series = [];\r\n                    var chartType = ");
                    Write(Html.Raw(ConvertHelper.ToJson(chartTypeList)));
                    WriteLiteral(";\r\n                    var barCnt = 0;\r\n                    for(var i in chartType){\r\n                        if(chartType[i]=='bar') barCnt++;\r\n                    }\r\n                    for(var i in chartType){\r\n                        var se = {\r\n                            type:chartType[i],\r\n                            symbolSize: chartSize/5,\r\n                            lineStyle: { width: chartSize/40 },\r\n                            barWidth: ((chartSize-10)/(barCnt > 0 ? barCnt: 1)) + '%',\r\n                            //barWidth: '80%',\r\n                            barGap: '5%',//设置宽度\r\n                            itemStyle : {\r\n                                normal:{\r\n                                    label: {\r\n                                        show: pos != '', position: pos,\r\n                                        textStyle: {\r\n                                            color: colorFontList[i], fontWeight:'normal', fontStyle:'normal', fontSize: fontSize\r\n                                  ");
                    WriteLiteral("      },\r\n                                        formatter(params){\r\n                                            //console.log(params, '==params==');\r\n                                            return Utils.toNumberFMT(params.value[1 + params.seriesIndex],component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    WriteLiteral(") + params.seriesIndex], false);\r\n                                        },\r\n                                    }\r\n                                }\r\n                            },\r\n                            stack: oldseries[i].stack//add by wangfang at 2026.06.05 T260601 series里有需要的stack信息\r\n                        };\r\n                        if(component.ChartStyle == 1)\r\n                            se.yAxisIndex = axisIndexList[i];\r\n                        else\r\n                            se.xAxisIndex = axisIndexList[i];\r\n\r\n                        if(axisIndexList[i] == 0){\r\n                            option.grid.left = parseInt(");
                    Write(style.YAxisLeft);
                    WriteLiteral(");\r\n                        }else{\r\n                            option.grid.right = parseInt(");
                    Write(style.YAxisLeft);
                    // Style 1 keeps the value axes vertical, while other styles swap them. Each
                    // series binds to the matching axis index.
                    WriteLiteral(");\r\n                        }\r\n                        series.push(se);\r\n                    }\r\n                    option.dataZoom = dataZoom;\r\n                    option.series = series;\r\n                    if(component.ChartStyle == 1){\r\n                        yAxis.splitLine = splitLine;\r\n                        yAxis2.splitLine = splitLine;//add by wangfang at 2026.06.03 T260601\r\n                        option.xAxis = xAxis;\r\n                        option.yAxis = axisArr;\r\n                    }else{\r\n                        xAxis.splitLine = splitLine;\r\n                        option.xAxis = axisArr;\r\n                        option.yAxis = xAxis;\r\n                    }\r\n                    //option.grid.left = parseInt(");
                    Write(style.YAxisLeft);
                    WriteLiteral(");\r\n                    option.grid.bottom = parseInt(");
                    Write(style.XAxisBottom);
                    // For type 17, names lose their last two characters and are formatted part by
                    // part, rejoined with --, and fullname holds the same formatted text. Word
                    // sizes run from chartSize / 4 to chartSize, so 80 gives 20 to 80.
                    WriteLiteral(");\r\n                    break;\r\n                }\r\n                case 17: {//词云\r\n                    option.xAxis.axisLine.show = false;\r\n                    option.yAxis.axisLine.show = false;\r\n                    var vals = [];\r\n                    if(series.length > 0){\r\n                        for(var i in data){\r\n                            if(i > 0){\r\n                                var name = data[i][0].slice(0, data[i][0].length - 2);\r\n                                //add by wangfang at 2026.04.08 T260402 begin\r\n                                var arr = name.split(/\\-\\-/g);\r\n                                var ret = '';\r\n                                for (var j = 0; j < arr.length; j++) {\r\n                                    if (j != 0) ret += \"--\";\r\n                                    ret += Utils.toNumberFMT(arr[j], component.AnalyseFldList[j], false);\r\n                                }\r\n                                name = ret;\r\n                                //add by wangfang at 2026.04.08 end");
                    WriteLiteral("\r\n                                vals.push({name: name, value: data[i][1], fullname: name});\r\n                            }\r\n                        }\r\n                    }//console.log(vals);\r\n                    option.series = [\r\n                        {\r\n                            type: 'wordCloud', sizeRange: [chartSize/4, chartSize], rotationRange: [0, 0], shape: 'pentagon',drawOutOfBound: true, size: ['100%', '100%'],\r\n                            textStyle: {\r\n                                normal: { color: fontColor },\r\n                                emphasis: { shadowBlur: 10, shadowColor: '#333' }\r\n                            },\r\n                            data: vals\r\n                        }\r\n                    ];\r\n                    option.tooltip = {\r\n                        trigger: 'item', textStyle:{ fontSize: 12, align: 'left' },\r\n                        formatter: function(params){\r\n                            var res = getXAsixToolTip");
                    Write(component.CId);
                    WriteLiteral("(params.data.fullname.split(/\\-\\-/g));\r\n                            res += data[0][1] + ': ' + Utils.toNumberFMT(params.data.value, component.AnalyseFldList[parseInt(");
                    Write(qutoaGeoIdx);
                    // Type 18 draws no chart. The first row's name and formatted value go into a
                    // div inside the container, aligned by the first field's text and vertical
                    // alignment with left as the default, and the option is emptied.
                    WriteLiteral(")], false);\r\n                            return res;\r\n                        }\r\n                    };\r\n                    break;\r\n                }\r\n                case 18: {//数字图\r\n                    //var style = \"font-size:\" + fontSize + \"px;color:\" + fontColor;\r\n                    var style = \"font-size:\" + fontSize + \"px;color:\" + fontColor + \";line-height:normal;\"; //update  by lihua at 2025.12.23 bug.25122301 bi的数字图自动换行后，文字和数字叠在一起了\r\n                    var v = Utils.toNumberFMT(data[0].value, component.AnalyseFldList[0]);\r\n                    //update by wangfang at 2026.06.22 T260615 begin\r\n                    //var s = \"<span>\" + data[0].name + \"：</span>\" + \"<span>\" + v + \"</span>\";\r\n                    style += \"width: 100%;\";\r\n                    var textAlign = '");
                    Write(component.AnalyseFldList[0].GetStylesJson().TextAlign);
                    WriteLiteral("';\r\n                    var verticalAlign = '");
                    Write(component.AnalyseFldList[0].GetStylesJson().VerticalAlign);
                    WriteLiteral("';\r\n                    if (textAlign != '')\r\n                        style += \"text-align:\" + textAlign + \";\";\r\n                    else\r\n                        style += \"text-align:left\";//兼容旧设置\r\n                    if (verticalAlign != '') style += \"align-self:\" + verticalAlign + \";\";\r\n                    var s = data[0].name + \"：\" + v;\r\n                    //update by wangfang at 2026.06.22 end\r\n                    s = \"<div style='\" + style + \"'>\" + s + \"</div>\";\r\n                    $(\"#component_tool_");
                    Write(component.CId);
                    // Type 19 uses a time axis along the top and a hidden category axis running
                    // from 0 to the number of yAsix rows.
                    WriteLiteral("\")[0].innerHTML = s;\r\n                    option = {};\r\n                    break;\r\n                }\r\n            //add by wangfang at 2026.06.23 T260615 begin\r\n            case 19: {//甘特图\r\n                option.xAxis = xAxis;\r\n                option.xAxis.type = 'time';\r\n                option.xAxis.position = 'top';\r\n\r\n                option.yAxis =\r\n                {\r\n                    axisLabel: {\r\n                        show: false //隐藏纵轴索引的显示\r\n                    },\r\n                    min: 0,\r\n                    //max: series[0]?.yAsix.data.length,\r\n                    max: series[0] && series[0].yAsix.data.length,\r\n                    axisLine:axisLine,\r\n                    splitLine: splitLine,\r\n                };\r\n\r\n                option.tooltip = {\r\n                    trigger: 'item',\r\n                    textStyle: { fontSize: 12, align: 'left' },\r\n                    backgroundColor: 'rgba(0,0,0,0.45)',\r\n                    formatter: function (params) {\r\n                        var res = ");
                    // In the bar tooltip, dimensions 1 and 2 are start and end, formatted with
                    // fields 0 and 1; later dimensions skip past the yAsix fields, and the last
                    // dimension is left out. In the label tooltip, dimension i maps to field i +
                    // 1, after the two time fields.
                    WriteLiteral("'';\r\n                        var n = params.dimensionNames.length;\r\n                        if (params.seriesId == 'z-Asix') {//指标\r\n                            n = n - 1;//指标，再减去进度字段\r\n                            for (var i = 1; i < n; i++) {//i从1开始，第0位是索引\r\n                                var fld;\r\n                                if (i <= 2) {//开始、结束时间\r\n                                    fld = component.AnalyseFldList[i - 1];\r\n                                } else {//指标\r\n                                    //fld = component.AnalyseFldList[i - 1 + series[0]?.yAsix.dimensions.length];\r\n                                    fld = component.AnalyseFldList[i - 1 + (series[0] && series[0].yAsix.dimensions.length)];\r\n                                }\r\n                                res += params.dimensionNames[i] + ': ' + Utils.toNumberFMT(params.data[i] + '', fld, false) + '<br/>';\r\n                            }\r\n                        } else if (params.seriesId == 'y-Asix') {//纵轴\r\n                            var ");
                    // The bar tooltip shows indices 1 to length - 2, and the label tooltip shows 1
                    // to the yAsix count, shifted by one for the index column added to each row.
                    WriteLiteral("n = params.dimensionNames.length;\r\n                            for (var i = 1; i < n; i++) {//i从1开始，第0位是索引\r\n                                res += params.dimensionNames[i] + ': ' + Utils.toNumberFMT(params.data[i] + '', component.AnalyseFldList[i - 1 + 2], false) + '<br/>';//前两个字段是开始、结束时间\r\n                            }\r\n                        }\r\n\r\n                        return res;\r\n                    }\r\n                };\r\n\r\n                var zAsixTooltip = [];//指标上Tooltip显示哪些字段，除了纵向数据的idx、横向、进度，指标字段都显示\r\n                // for (var i = 1; i < series[0]?.zAsix.dimensions.length - 1; i++) {\r\n                for (var i = 1; i < (series[0] && series[0].zAsix.dimensions.length) - 1; i++) {\r\n                    zAsixTooltip.push(i);\r\n                }\r\n                var yAsixTooltip = [];\r\n                //for (var i = 0; i < series[0]?.yAsix.dimensions.length; i++) {\r\n                for (var i = 0; i < (series[0] && series[0].yAsix.dimensions.length); i++) {\r\n                    yAsixTooltip.push(i + 1);");
                    // yDimensions starts with an empty entry so that the names line up with the
                    // index column prepended below; the rest are the array keys of the yAsix
                    // dimensions.
                    WriteLiteral("//索引加1，在下面series[0].yAsix.dimensions前面要补一个占位\r\n                }\r\n                var yDimensions = [];\r\n                //if (series[0]?.yAsix.dimensions.length > 0) {\r\n                if ((series[0] && series[0].yAsix.dimensions.length) > 0) {\r\n                    //yDimensions = ['', ...series[0]?.yAsix.dimensions];//最前面要加一个''，否则下面的tooltip会显示错位，字段名与值串行\r\n                    yDimensions = [''];\r\n                    for(var it in series[0].yAsix.dimensions) yDimensions.push(it);\r\n                }\r\n                option.series = [\r\n                    {\r\n                        id: 'z-Asix',\r\n                        type: 'custom',\r\n                        renderItem: renderGanttItem,\r\n                        //dimensions: series[0]?.zAsix.dimensions,\r\n                        dimensions: series[0] && series[0].zAsix.dimensions,\r\n                        encode: {\r\n                            x: [1, 2],//开始时间、结束时间的索引\r\n                            y: 0,//纵向数据索引的idx,指标与之一致时会显示到同一行\r\n                            tool");
                    // Each label column's width is its widest formatted text plus 10px. The grid
                    // moves right by the sum of these widths and down by XAxisBottom.
                    WriteLiteral("tip: zAsixTooltip\r\n                        },\r\n                        //data: series[0]?.zAsix.data\r\n                        data: series[0] && series[0].zAsix.data\r\n                    },\r\n                    {\r\n                        id: 'y-Asix',\r\n                        type: 'custom',\r\n                        renderItem: renderAxisLabelItem,\r\n                        dimensions: yDimensions,\r\n                        encode: {\r\n                            x: -1,\r\n                            y: 0,\r\n                            tooltip: yAsixTooltip\r\n                        },\r\n                        //data: series[0]?.yAsix.data.map(function (item, index) {\r\n                        data: series[0] && series[0].yAsix.data.map(function (item, index) {\r\n                            return [index].concat(item);\r\n                        }),\r\n\r\n                    }\r\n                ];\r\n\r\n                //纵向每列的宽度\r\n                var colTotalWidth = 0;//总宽度\r\n                var colsWidth = [];//[75, 100, 70];\r\n");
                    WriteLiteral("                //var yDimensionsCnt = series[0]?.yAsix.dimensions.length;//纵向字段的个数\r\n                var yDimensionsCnt = series[0] && series[0].yAsix.dimensions.length;//纵向字段的个数\r\n                for (var i = 0; i < yDimensionsCnt; i++) {\r\n                    var w = 0;\r\n                    if (series[0].yAsix.data.length > 0) {\r\n                        for (var j = 0; j < series[0].yAsix.data.length; j++) {\r\n                            var txt = Utils.toNumberFMT(series[0].yAsix.data[j][i], component.AnalyseFldList[i + 2], false);//前两个是开始、结束时间\r\n                            var w1 = Utils.measureText1(txt, fontSize, option.textStyle.fontFamily);\r\n                            if (w1 > w) w = w1;\r\n                        }\r\n                        w += 10;//增加一些padding\r\n                    }\r\n                    colsWidth.push(w);\r\n                    colTotalWidth += w;\r\n                }\r\n                option.grid.top += parseInt(");
                    Write(style.XAxisBottom);
                    // renderGanttItem draws one bar from start to end in the row given by value 0,
                    // 60% of a row high. Its text shows only if the bar is wider than the text and
                    // its right end reaches 180px. The progress overlay is the bar length times
                    // the progress value, so 200px at 0.25 gives 50px; it is drawn only when the
                    // last bar dimension is ESBIGanttProg.
                    WriteLiteral(");\r\n                option.grid.left += colTotalWidth;//偏移总列宽\r\n                option.grid.right = 50;\r\n                option.grid.bottom = 40;\r\n\r\n                function renderGanttItem(params, api) {\r\n                    var categoryIndex = api.value(0); //纵向数据的idx\r\n                    var timeStart = api.coord([api.value(1), categoryIndex]);//开始时间\r\n                    var timeEnd = api.coord([api.value(2), categoryIndex]);//结束时间\r\n                    var barLength = timeEnd[0] - timeStart[0];\r\n                    // Get the heigth corresponds to length 1 on y axis.\r\n                    var barHeight = api.size([0, 1])[1] * 0.6;\r\n                    var x = timeStart[0];\r\n                    var y = timeStart[1] - barHeight;\r\n                    var dimensionsCnt = series[0].zAsix.dimensions.length - 4;//指标字段的个数(减去idx、开始时间、结束时间、进度)\r\n                    var barText = \"\";\r\n                    for (var i = 0; i < dimensionsCnt; i++) {\r\n                        if (barText != '') barText += \",\";\r\n              ");
                    WriteLiteral("          var fld = component.AnalyseFldList[i + 2 + series[0].yAsix.dimensions.length];//前面是开始、结束时间、纵向字段\r\n                        var s = Utils.toNumberFMT(api.value(i + 3) + '', fld, false);\r\n                        barText += s;\r\n                    }\r\n\r\n                    var textWidth = Utils.measureText1(barText, fontSize, option.textStyle.fontFamily);\r\n                    var text =\r\n                        barLength > textWidth + 0 && x + barLength >= 180\r\n                            ? barText\r\n                            : '';\r\n                    //颜色\r\n                    //colorList里的顺序是，纵向+指标+进度，所以指标颜色的索引从纵向的长度开始，进度是最后一个\r\n                    var bgColor = colorList[series[0].yAsix.dimensions.length];\r\n                    var progBgColor = colorList[colorList.length - 1];\r\n                    var textColor = colorFontList[series[0].yAsix.dimensions.length];\r\n\r\n                    //进度\r\n                    var bProg = series[0].zAsix.dimensions[series[0].zAsix.dimensions.length - 1] == 'ESBIGanttPr");
                    WriteLiteral("og';//设置了进度字段\r\n                    var progWidth = barLength * api.value(3 + dimensionsCnt);\r\n\r\n                    //从开始时间到结束时间的色块\r\n                    var rectNormal = clipRectByRect(params, {\r\n                        x: x,\r\n                        y: y,\r\n                        width: barLength,\r\n                        height: barHeight\r\n                    });\r\n                    //进度\r\n                    var rectProg = clipRectByRect(params, {\r\n                        x: x,\r\n                        y: y,\r\n                        width: progWidth,\r\n                        height: barHeight\r\n                    });\r\n                    //文字\r\n                    var rectText = clipRectByRect(params, {\r\n                        x: x,\r\n                        y: y,\r\n                        width: barLength,\r\n                        height: barHeight\r\n                    });\r\n                    return {\r\n                        type: 'group',\r\n                        children: [\r\n                            ");
                    WriteLiteral("{\r\n                                type: 'rect',\r\n                                shape: rectNormal,\r\n                                style: api.style({ fill: bgColor })\r\n                            },\r\n                            {\r\n                                type: 'rect',\r\n                                ignore: !bProg,\r\n                                shape: rectProg,\r\n                                style: api.style({ fill: progBgColor })\r\n                            },\r\n                            {\r\n                                type: 'rect',\r\n                                shape: rectText,\r\n                                style: api.style({\r\n                                    fill: 'transparent',\r\n                                    stroke: 'transparent',\r\n                                    text: text,\r\n                                    fontSize: fontSize,\r\n                                    textFill: textColor\r\n                                })\r\n                            }\r\n           ");
                    // renderAxisLabelItem writes one text per label column at x = 25 plus the
                    // widths of the columns before it, so with widths 75 and 100 the third column
                    // starts at 200. Rows above the grid top plus 5 are skipped.
                    WriteLiteral("             ]\r\n                    };\r\n                };\r\n                function renderAxisLabelItem(params, api) {\r\n                    var y = api.coord([0, api.value(0)])[1];\r\n                    if (y < params.coordSys.y + 5) {\r\n                        return;\r\n                    }\r\n                    var children = [];\r\n                    for (var i = 0; i < yDimensionsCnt; i++) {\r\n                        var text = api.value(i + 1) + '';//索引从1开始,第0个是yAsixIndex\r\n                        //格式\r\n                        var fld = component.AnalyseFldList[i + 2];//前两个是开始、结束时间\r\n                        text = Utils.toNumberFMT(text, fld, false);\r\n\r\n                        //计算x，从第一列到当前列的宽度总和\r\n                        var colx = 25;//初始值\r\n                        for (var j = 0; j < i; j++) {\r\n                            colx += colsWidth[j];\r\n                        }\r\n\r\n                        //颜色\r\n                        var bgColor = colorList[i];\r\n\r\n                        var chd = {\r\n                ");
                    // Every shape is clipped to the coordinate system, so bars outside the zoomed
                    // range do not spill past the grid.
                    WriteLiteral("            type: 'text',\r\n                            style: {\r\n                                x: colx,\r\n                                y: -2,\r\n                                text: text,\r\n                                fontSize: fontSize,\r\n                                textVerticalAlign: 'bottom',\r\n                                textAlign: 'left',\r\n                                textFill: fontColor,\r\n                                textBackgroundColor: bgColor,//'#f4cccc',\r\n                            }\r\n                        };\r\n                        children.push(chd);\r\n                    }\r\n\r\n                    var axisLabel = {\r\n                        type: 'group',\r\n                        position: [10, y],\r\n                        children: children\r\n                    }\r\n                    return axisLabel;\r\n                };\r\n                function clipRectByRect(params, rect) {\r\n                    return echarts.graphic.clipRectByRect(rect, {\r\n                        x: params.");
                    WriteLiteral("coordSys.x,\r\n                        y: params.coordSys.y,\r\n                        width: params.coordSys.width,\r\n                        height: params.coordSys.height\r\n                    });\r\n                };\r\n                break;\r\n            }\r\n            //add by wangfang at 2026.06.23 end\r\n            }\r\n\r\n            if(Utils.getIEVer() > 0){\r\n                $('#component_tool_");
                    Write(component.CId);
                    // For types 4, 5, 6, 13, 14, 15 and 16 with XAxisDirect 1, category labels are
                    // stacked vertically. dbc, passed to Utils.getVerticalContent, stays true for
                    // style 1 and for type 4 up to style 2. Type 14 applies this to each x axis;
                    // type 13 splits labels on newlines and other types on ###. When xAxis is an
                    // array, its first entry gets one character per line.
                    WriteLiteral("').css('top', 20);\r\n            }\r\n\r\n            if([4,5,6,13,14,15,16].indexOf(component.ChartType) != -1){\r\n                var dbc = true;//半角转全角\r\n                if(component.ChartStyle > 1){\r\n                    if((component.ChartType == 4 && component.ChartStyle > 2) || component.ChartType != 4)\r\n                        dbc = false;\r\n                }\r\n                var sliderPos = parseInt(");
                    Write(style.XAxisDirect);
                    WriteLiteral(");\r\n                if(sliderPos == 1){//X轴文字竖直显示\r\n                    if(component.ChartType == 14){\r\n                        for(var i in option.xAxis){\r\n                            if(typeof(option.xAxis[i].axisLabel) != 'undefined'){\r\n                                option.xAxis[i].axisLabel.formatter = function(val, index){\r\n                                    var val = Utils.formatter(val, 0);\r\n                                    return Utils.getVerticalContent($.trim(val).split('\\n'), dbc);\r\n                                };\r\n                            }\r\n                        }\r\n                    }else{\r\n                        if(option.xAxis.axisLabel){\r\n                            option.xAxis.axisLabel.textStyle.align = 'center';\r\n                            option.xAxis.axisLabel.formatter = function(val){\r\n                                if(component.ChartType == 13){\r\n                                    return Utils.getVerticalContent(val.split('\\n'), dbc);\r\n                              ");
                    // setOption runs with notMerge, so the chart takes exactly this final option,
                    // including an empty one for type 18.
                    WriteLiteral("  }else{\r\n                                    return Utils.getVerticalContent(val.split(/\\#\\#\\#/g), dbc);\r\n                                }\r\n                            };\r\n                        }\r\n                        if(option.xAxis.length > 0){//横纵轴互换时，调用本逻辑\r\n                            option.xAxis[0].axisLabel.textStyle.align = 'right';\r\n                            option.xAxis[0].axisLabel.formatter = function(val){\r\n                                var val = Utils.formatter(val, 0);\r\n                                return Utils.getVerticalContent($.trim(val).split('').join('\\n'), dbc);\r\n                            };\r\n                        }\r\n                    }\r\n                }\r\n            }\r\n            if (option && typeof option === \"object\") {\r\n                myChart.setOption(option, true);\r\n            }\r\n            //微调chart 高度\r\n            var height = parseInt($('#component_tool_");
                    Write(component.CId);
                    // The chart is then sized to the parent's height minus 22px and resized to
                    // fit.
                    WriteLiteral("').parent().css('height'));\r\n            myChart.getDom().style.height = (height - 22) + 'px';\r\n            myChart.resize();\r\n        };\r\n        loadToolChart");
                    Write(component.CId);
                    WriteLiteral("();\r\n</script>\r\n");
                }
            }
            // In every branch, the dialog body takes the theme content style as its background
            // with !important, written after all branch styles.
            WriteLiteral("<style>\r\n.sui-modal .modal-body {\r\n    position: relative;\r\n    /* overflow-y: auto; */\r\n    min-height: 56px;\r\n    max-height: 620px;\r\n    margin: 0;\r\n    padding: 0px;\r\n    background-color: ");
            Write(theme.ComponentContentStyle);
            WriteLiteral(" !important;\r\n}\r\n</style>");
        }
#pragma warning restore 1998
    }
}
#pragma warning restore 1591
