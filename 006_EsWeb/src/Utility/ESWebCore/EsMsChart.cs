/*
 * Turns chart definitions held in XML into PNG images drawn with the ASP.NET Chart control.
 * ExportChartImages walks each chart element and hands it to ExportOneChartImage. That method
 * builds a Chart, adds one Series per datasource/series element through ExportOneSeries, then
 * applies title, axes, legend and size before saving to the path in the fileName attribute.
 * ExportOneSeries maps an Excel chart type number to a series type through
 * SetSerisPropByXlChartType, reads categories and values from a sheet/row/column cell list through
 * getValues, and applies data labels, chart-group settings and borders. All members are static and
 * share the format helper, the template root, the last error text and a lazily filled OWC-to-Excel
 * chart type table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Drawing;
using System.Xml;
using System.Collections;
using System.Web.UI.DataVisualization.Charting;
using ESCore;
using EsWeb.Models;

namespace EsWeb.Utility.ESWebCore
{
    /// <summary>
    /// Holds no instance state: every member is static, so values left in the fields below by one
    /// call are still seen by the next call on any thread.
    /// </summary>
    public class EsMsChart
    {
        /// <summary>
        /// Lookup from the OWC chart type numbers used by older chart definitions to Excel chart
        /// types. It stays empty until InitOwCType fills it on the first call to GetowCType2xlType
        /// or GetxlType2owCType.
        /// </summary>
        private static Dictionary<owcChartType, XlChartType> m_hOwcChartTypes = new Dictionary<owcChartType, XlChartType>();

        /// <summary>
        /// Format helper and template root consulted by getValues: the first supplies a cell's
        /// number format, the second tells whether a cell range is shown as a date. Both entry
        /// points overwrite them only when given a non-null argument, so a call without them reuses
        /// whatever an earlier call left.
        /// </summary>
        private static ESFormat m_oEsFormat;
        private static XmlElement m_oTpRoot;

        /// <summary>
        /// Message of the last failure seen by ExportChartImages, which clears it on entry.
        /// ExportOneChartImage called on its own neither clears nor sets it.
        /// </summary>
        public static string m_sErr = "";

        /// <summary>
        /// Resource lookup for the localized error message and for the pieces of the localized date
        /// and time formats compared in XlFormat2MsChartFormat.
        /// </summary>
        private static System.Resources.ResourceManager mRm = Resources.res.ResourceManager;

        /// <summary>
        /// Exports every child chart element of ChartsNode and returns true when there are none or
        /// all succeed. The first exception stops the loop, is recorded in m_sErr and makes the
        /// result false; images already saved for earlier charts stay on disk.
        /// </summary>
        public static bool ExportChartImages(XmlElement ChartsNode, List<List<List<EsWeb .Models .cell>>> arrTotal, ESFormat esFormat, XmlElement tpRoot)
        {

            if (esFormat != null)
            {
                m_oEsFormat = esFormat;
            }
            if (tpRoot != null)
            {
                m_oTpRoot = tpRoot;
            }
            // Reset so a caller reading m_sErr after a successful run never sees a message from an
            // earlier run.
            m_sErr = "";

            // A missing or empty charts element counts as success, with nothing drawn.
            if (ChartsNode == null || ChartsNode.ChildNodes.Count == 0)
            {
                return true;
            }

            try
            {
                // The loop variable is typed XmlElement, so each child is cast; a comment or text
                // node among the children throws InvalidCastException and ends up as a failed
                // export.
                foreach (XmlElement oNodeC in ChartsNode)
                {
                    ExportOneChartImage(oNodeC, arrTotal);
                }
                return true;
            }
            catch (Exception oErr)
            {
                // Failures from the chart type mapping, missing attributes and image saving all
                // arrive here, because none of the called methods catch anything.
                m_sErr = oErr.Message;//错误处理
                // A type-load failure that mentions mscorlib and DateTimeOffset is replaced by the
                // localized resource text R84100. Any other failure keeps the raw exception
                // message.
                if ((m_sErr.IndexOf("System.TypeLoadException") >= 0) && (m_sErr.IndexOf("mscorlib") >= 0) && (m_sErr.IndexOf("System.DateTimeOffset") >= 0))
                {
                    m_sErr = mRm.GetString("R84100");
                }

            }
            return false;
        }

        private static bool IsPieOrDoughnutChart(SeriesChartType ChartType)
        {
            return (ChartType == SeriesChartType.Pie || ChartType == SeriesChartType.Doughnut);
        }

        /// <summary>
        /// Matches only the plain Column type, so stacked and 100% stacked columns skip the
        /// point-width handling in ExportChartGroup.
        /// </summary>
        private static bool IsColoumnChart(SeriesChartType ChartType)
        {
            return ChartType == SeriesChartType.Column;
        }

        /// <summary>
        /// Builds and saves one chart image. Steps run in this order: area and colors, every
        /// series, 3D flags collected from the series, then title, axes, legend and size, and
        /// finally the PNG save. The optional parameters replace the shared format helper and
        /// template root only when supplied, so a direct caller can give the formatting context
        /// that getValues needs.
        /// </summary>
        public static void ExportOneChartImage(XmlElement ChartNode, List<List<List<EsWeb.Models.cell>>> mArrV, ESFormat esFormat =null, XmlElement tpRoot =null)
        {
            if (esFormat != null)
            {
                m_oEsFormat = esFormat;
            }
            if (tpRoot != null)
            {
                m_oTpRoot = tpRoot;
            }


            // The area added here is the one that receives the 3D flags and the axis settings. A
            // multi-series pie or doughnut removes it from the chart again and gives each series
            // its own area.
            Chart chartCtl = new Chart();

            ChartArea ca = chartCtl.ChartAreas.Add("DefaultArea");
            // The border element is read only when RoundedCorners is absent or false.
            if (!(Util.GetXmlAttrBool(ChartNode, "RoundedCorners", false)))
            {
                SetBorder(ref ChartNode, ref chartCtl);
            }

            string sBgColor = Util.GetXmlAttrStr(ChartNode, "bgColor", "");
            if(!string.IsNullOrEmpty(sBgColor))
            {
                chartCtl.BackColor = ColorTranslator.FromHtml(sBgColor);
            }

            string sPlotBgColor = Util.GetXmlAttrStr(ChartNode, "bgColorPlot", "");
            // The plot area falls back to the chart background when bgColorPlot is missing. For
            // example, bgColor "#FFFFFF" with no bgColorPlot paints both white. When both are
            // missing, neither color is touched.
            if (!string.IsNullOrEmpty(sPlotBgColor)||!string.IsNullOrEmpty(sBgColor))
            {
                ca.BackColor = ColorTranslator.FromHtml(string.IsNullOrEmpty(sPlotBgColor) ? sBgColor : sPlotBgColor);
            }

            // Series
            XmlNodeList oNLR = ChartNode.SelectNodes("datasource/series");
            bool is3D = false;
            bool showMarker = false;
            int totalChartType = 0;
            // The chart-level type comes from the ChartType attribute, an Excel chart type number.
            // Without it, the older chartType child element must exist and hold an OWC number,
            // which is converted through the lookup table. A non-numeric child leaves the value 0.
            if (ChartNode.HasAttribute("ChartType"))
            {
                totalChartType = Util.GetAttributeInt(ChartNode, "ChartType", 0);
            }
            else
            {
                //for old logic
                XmlElement xe = ChartNode.SelectSingleNode("chartType") as XmlElement;
                if (VBFuncs.IsNumeric(xe.InnerText))
                {
                    totalChartType = ConvertHelper.ToInt32(xe.InnerText);
                    // GetowCType2xlType throws KeyNotFoundException for an OWC number that is not
                    // among the table's keys.
                    totalChartType = (int)GetowCType2xlType((owcChartType)totalChartType);
                }
            }
            int idx = 0;
            // The blank-cell mode applies only to value cells in getValues; category cells always
            // use the default of not plotting blanks.
            XlDisplayBlanksAs displayBlanksAs = (XlDisplayBlanksAs)Util.GetXmlAttrInt(ChartNode, "DisplayBlanksAs", (int)XlDisplayBlanksAs.xlNotPlotted);
            // Each series gets its zero-based position and the total count. ExportOneSeries uses
            // them to cycle automatic markers and to size the concentric rings of multi-series
            // pies and doughnuts.
            foreach (XmlElement node in oNLR)
            {
                ExportOneSeries(chartCtl, node, mArrV, idx, oNLR.Count, totalChartType, displayBlanksAs , ref is3D, ref showMarker);
                idx++;
            }

            // The flag only ever turns true inside ExportOneSeries, so one 3D series is enough to
            // switch the whole default area to 3D.
            if (is3D)
            {
                ca.Area3DStyle.Enable3D = true;
            }
            // ExportOneSeries passes this flag on as its clustered parameter, so it becomes true
            // when any series has one of the clustered 3D column or bar types, not when markers
            // are shown.
            if (showMarker)
            {
                ca.Area3DStyle.IsClustered = true;
            }

            ExportTitle(chartCtl, ChartNode);
            ExportAxes(ca, ChartNode);
            ExportLegend(chartCtl, ChartNode);
            // The width and height attributes are in points and must exist, or reading Value
            // throws. They are converted to pixels, and a result of zero or less falls back to 100
            // pixels, so an empty or unparsable size still yields a 100 by 100 image.
            int chartWidth = Util.Pt2Px((float)Util.ParseDftDouble(ChartNode.Attributes["width"].Value));
            int chartHeight = Util.Pt2Px((float)Util.ParseDftDouble(ChartNode.Attributes["height"].Value));
            if (chartWidth <= 0)
            {
                chartWidth = 100;
            }
            if (chartHeight <= 0)
            {
                chartHeight = 100;
            }

            chartCtl.Width = chartWidth;
            chartCtl.Height = chartHeight;
            // The image is written as PNG to the path in the fileName attribute. When the
            // attribute is missing, GetAttribute returns an empty string.
            chartCtl.SaveImage(ChartNode.GetAttribute("fileName"), ChartImageFormat.Png);
        }

        /// <summary>
        /// Adds one Series for a series element and fills it. In order, it resolves the caption,
        /// maps the type, sets markers and line width, places pie and doughnut rings, binds
        /// categories and values, then applies labels, leader lines, the secondary axis,
        /// chart-group settings and the border. The 3D and clustered flags are reported to the
        /// caller only by turning them true.
        /// </summary>
        private static void ExportOneSeries(Chart chartCtl, XmlElement seriesNode, List<List<List<EsWeb .Models .cell>>> mArrV, int idx, int seriesCount, int totalChartType, XlDisplayBlanksAs displayBlanksAs, ref bool is3D, ref bool Area3DStyleIsClustered)
        {
            XmlElement captionNode = seriesNode.SelectSingleNode("caption") as XmlElement;
            string sCaption = "";
            // Caption type 0 is a cell reference with one-based sheet, row and column; any other
            // type, or a missing type attribute, uses the element's own text.
            if (Util.GetXmlAttrInt(captionNode, "type", 1) == 0)
            {
                int sheetIdx = Convert.ToInt32(captionNode.GetAttribute("sheet")) - 1;
                int r = Convert.ToInt32(captionNode.GetAttribute("r1")) - 1;
                int c = Convert.ToInt32(captionNode.GetAttribute("c1")) - 1;
                // When the referenced cell lies beyond the loaded data, the series is skipped
                // entirely and no Series is added. For example, sheet 1, r1 3, c1 2 reads
                // mArrV[0][2][1].
                if (sheetIdx < mArrV.Count && r < mArrV[sheetIdx].Count && c < mArrV[sheetIdx][r].Count)
                {
                    sCaption = mArrV[sheetIdx][r][c].v;
                }
                else 
                {
                    return;
                }//end if
            }
            else
            {
                sCaption = captionNode.InnerText;
            }
            if (!string.IsNullOrEmpty(sCaption))
            {
                sCaption = sCaption.Trim();
            }
            // The trimmed caption becomes the series name, which the legend shows as the series
            // text and the #SER label keyword shows.
            Series ser = chartCtl.Series.Add(sCaption);
            // With indexed X values, points are spaced by position rather than by X value, so text
            // categories and repeated categories plot one slot apiece.
            ser.IsXValueIndexed = true;


            int iChartType = 0;

            // A ChartType attribute on the series overrides the chart-level type, which allows
            // combination charts; the value is parsed with Convert.ToInt32, so it must be numeric.
            if (seriesNode.HasAttribute("ChartType"))
            {
                iChartType = Convert.ToInt32(seriesNode.GetAttribute("ChartType"));
            }
            else
            {
                iChartType = totalChartType;
            }

            bool series3D = false;
            bool isSeriesExploded = false;
            bool showMarkers = false;
            // Sets ser.ChartType and the custom drawing properties, and throws for a type it does
            // not map. The clustered flag travels through by reference to the caller without being
            // reset.
            SetSerisPropByXlChartType((XlChartType)iChartType, ref series3D, ser, ref Area3DStyleIsClustered, ref isSeriesExploded, ref showMarkers);
            if (series3D)
            {
                is3D = true;
            }
            
            // Marker style follows the series element's MarkerStyle attribute or, when that is
            // automatic, the series index. Size is the MarkerSize attribute in points, default 7,
            // converted to pixels.
            if (showMarkers)
            {
                ser["ShowMarkerLines"] = "true";
                ser.MarkerStyle = XlMarkerStyle2MarkerStyle(seriesNode, idx);
                ser.MarkerSize = Util.Pt2Px(Util.GetXmlAttrInt(seriesNode, "MarkerSize", 7));
            }

            // Lines and splines get a 2.25-point stroke; a Border element on the series replaces
            // this width later, in SetBorder.
            if (ser.ChartType == SeriesChartType.Line || ser.ChartType == SeriesChartType.Spline)
            {
                ser.BorderWidth = Util.Pt2Px(2.25f);
            }

            // With more than one pie or doughnut series, each series is drawn in its own full-size
            // area and the areas are nested as rings. The first series clears every area,
            // including the default one that already holds the background, so the rings start from
            // an empty area collection.
            if (seriesCount > 1 && IsPieOrDoughnutChart(ser.ChartType))
            {
                if (idx == 0)
                {
                    chartCtl.ChartAreas.Clear();
                }
                // Full radius for pies; for doughnuts the outer radius budget is 100 minus the
                // hole size read from the doughnut chart group below.
                int innerRadio = 100;//Doughnut InnerRadio
                if (ser.ChartType == SeriesChartType.Doughnut)
                {
                    // The series element's grandparent is the chart element, which holds the
                    // ChartGroups list.
                    XmlNode chartGroups = seriesNode.ParentNode.ParentNode;
                    XmlElement chartGroup = chartGroups.SelectSingleNode("ChartGroups/ChartGroup[@type=" + (ser.ChartType == SeriesChartType.Pie ? (int)XlChartGroupsType.PieGroups : (int)XlChartGroupsType.DoughnutGroups) + "]") as XmlElement;
                    innerRadio = 100 - Util.GetXmlAttrInt(chartGroup, "DoughnutHoleSize", 0);
                }

                // innerRadio / seriesCount is integer division before the float conversion.
                // Doughnut hole 50 with 2 series gives 25, so the outer sizes are 100 and 75. A
                // pie with 3 series gives 33, so they are 100, 67 and 34.
                float interval = innerRadio / seriesCount;//Each area's InnerRadio
                float outRadio = 100 - (interval * idx);
                ChartArea area = new ChartArea("AREA" + idx.ToString());
                area.Position = new ElementPosition(0, 0, 100, 100);
                // The inner plot is centred: outRadio 75 gives an offset of 12.5 on each side and
                // a square of 75 percent.
                area.InnerPlotPosition = new ElementPosition((100 - outRadio) / 2, (100 - outRadio) / 2, outRadio, outRadio);
                // Transparent backgrounds let the larger rings behind show through the smaller
                // areas stacked on top.
                area.BackColor = System.Drawing.Color.Transparent;// For Doughnut chart
                chartCtl.ChartAreas.Add(area);
                ser.ChartArea = "AREA" + idx.ToString();
            }

            // Categories are gathered first because the value pass compares each value with the
            // category at the same position and may remove that category.
            List<Object> categories = new List<Object>();
            List<Object> values = null;
            string sNumberFormat = "";
            string sNumberFormatLocal = "";
            XmlElement dataLabelNode = null;
            foreach (XmlElement node in seriesNode.SelectNodes("catagory/item"))
            {
                getValues(node, mArrV, "catagory", ref categories, ref values, ref sNumberFormat, ref sNumberFormatLocal, XlDisplayBlanksAs.xlNotPlotted);
            }

            // The list is created only now; the category pass never reads or writes it.
            values = new List<Object>();
            foreach (XmlElement node in seriesNode.SelectNodes("values/item"))
            {
                getValues(node, mArrV, "value", ref categories, ref values, ref sNumberFormat, ref sNumberFormatLocal, displayBlanksAs);
            }


            // Mismatched lengths are cut to the shorter list: 5 categories and 3 values bind the
            // first 3 categories; 3 categories and 5 values drop the last 2 values. With no
            // categories, values bind to Y only; with neither, the series has no points.
            if (categories.Count > 0)
            {
                if (categories.Count > values.Count)
                {
                    ser.Points.DataBindXY(categories.GetRange(0, values.Count), new IEnumerable[] { values });
                }
                else if (categories.Count < values.Count)
                {
                    ser.Points.DataBindXY(categories, new IEnumerable[] { values.GetRange(0, categories.Count) });
                }
                else
                {
                    ser.Points.DataBindXY(categories, new IEnumerable[] { values });
                }
            }
            else if (values .Count > 0)
            {
                ser.Points.DataBindY(new IEnumerable[] { values });
            }

            // Every point is exploded, not only one slice, for the exploded pie and doughnut
            // types.
            if (isSeriesExploded)
            {
                foreach (DataPoint dp in ser.Points)
                {
                    dp["Exploded"] = "true";
                }
            }

            // Labels are set after binding because ExportDataLabel writes per-point legend text,
            // font and color, which needs the points to exist.
            dataLabelNode = seriesNode.SelectSingleNode("dataLabel") as XmlElement;
            ExportDataLabel(dataLabelNode, ser, sNumberFormat, sNumberFormatLocal);

            //Pie的引导线
            if (Util.GetXmlAttrBool(seriesNode, "HasLeaderLines", false))
            {
                ser["PieLineColor"] = Color.Black.ToArgb().ToString();;
            }

            //Axis group
            if (Util.GetXmlAttrInt(seriesNode, "AxisGroup", 1) == (int)XlAxisGroup.xlSecondary)
            {
                ser.YAxisType = AxisType.Secondary;
            }

            // The variable is reused for the chart element's ChartGroups list; the series' parent,
            // the datasource element, is passed so that ExportChartGroup can count clustered
            // sibling series.
            dataLabelNode =seriesNode .ParentNode .ParentNode.SelectSingleNode ("ChartGroups") as XmlElement ;
            if (dataLabelNode != null)
            {
                ExportChartGroup(ser, dataLabelNode, seriesNode.ParentNode as XmlElement, idx, seriesCount);
            }

            // The border is applied last, so a Border element's width of 1 to 3 replaces the
            // 2.25-point line width set above.
            SetBorder(ref seriesNode, ref ser);
        }
        /// <summary>
        /// Chooses the marker shape. Automatic style cycles a ten-entry table by series index:
        /// index 0 is Diamond, 1 Square, 7 None, and 11 wraps to Square. Explicit Excel styles map
        /// to the nearest shape, and any style not in the switch keeps the Diamond default.
        /// </summary>
        private static MarkerStyle XlMarkerStyle2MarkerStyle(XmlElement seriesNode, int idx)
        {
            MarkerStyle mType = MarkerStyle.Diamond;
            XlMarkerStyle oStyle = (XlMarkerStyle)Util.GetXmlAttrInt(seriesNode, "MarkerStyle", (int)XlMarkerStyle.xlMarkerStyleAutomatic);
            if (oStyle == XlMarkerStyle.xlMarkerStyleAutomatic)
            {
                MarkerStyle[] aryMarkerStyle = new MarkerStyle[10] { MarkerStyle.Diamond, MarkerStyle.Square, MarkerStyle.Triangle,
                    MarkerStyle.Cross, MarkerStyle.Star4, MarkerStyle.Circle, MarkerStyle.Cross,
                    MarkerStyle.None, MarkerStyle.Star5, MarkerStyle.Star6};
                mType = aryMarkerStyle[idx % aryMarkerStyle.Length];
            }
            else
            {
                switch (oStyle)
                {
                    case XlMarkerStyle.xlMarkerStyleNone:
                    case XlMarkerStyle.xlMarkerStyleDot:
                        mType = MarkerStyle.None;
                        break;
                    case XlMarkerStyle.xlMarkerStyleSquare:
                    case XlMarkerStyle.xlMarkerStylePlus:
                    case XlMarkerStyle.xlMarkerStylePicture: 
                        mType = MarkerStyle.Square;
                        break;
                    case XlMarkerStyle.xlMarkerStyleDiamond:
                    case XlMarkerStyle.xlMarkerStyleDash:
                        mType = MarkerStyle.Diamond;
                        break;
                    case XlMarkerStyle.xlMarkerStyleTriangle:
                        mType = MarkerStyle.Triangle;
                        break;
                    case XlMarkerStyle.xlMarkerStyleStar:
                        mType = MarkerStyle.Star4;
                        break;
                    case XlMarkerStyle.xlMarkerStyleX:
                        mType = MarkerStyle.Cross;
                        break;
                    case XlMarkerStyle.xlMarkerStyleCircle:
                        mType = MarkerStyle.Circle;
                        break;
                }
            }

            return mType;
        }
        /// <summary>
        /// Applies chart-group settings to one series. For pies and doughnuts it sets the start
        /// angle and, for doughnuts, the ring radius; for plain columns it sets the point width. It
        /// returns early when the matching ChartGroup element is missing.
        /// </summary>
        private static void ExportChartGroup(Series seri, XmlElement chartGroupsRoot, XmlElement seriesParentNode, int idx, int seriesCount)
        {
            XmlElement oNode = null;
            if (IsPieOrDoughnutChart(seri.ChartType))
            {
                oNode = chartGroupsRoot.SelectSingleNode("ChartGroup[@type=" + (seri.ChartType == SeriesChartType.Pie ? (int)XlChartGroupsType.PieGroups : (int)XlChartGroupsType.DoughnutGroups) + "]") as XmlElement;
                if (oNode == null)//Pie chart has no doughnuthole setting
                {
                    return;
                }
                int firstSlice = Util.GetXmlAttrInt(oNode, "FirstSliceAngle", 0);////MSChart:顺时针、UDC:逆时针
                // Rotates the first slice angle by 270 degrees into the Chart control's angle: 0
                // becomes 270 and 100 becomes 10. An input of 90 becomes 0, which the range check
                // leaves unset, so the control's default start angle applies.
                firstSlice = (firstSlice + 270) % 360;
                if (firstSlice > 0 && firstSlice < 360)
                {
                    seri["PieStartAngle"] = firstSlice.ToString();
                }

                if (seri.ChartType == SeriesChartType.Doughnut)
                {
                    // Radius budget is 100 minus the hole size; a hole size of 0 gives 100, which
                    // the range check then leaves unset.
                    int dountnutInnerRadio = 100 - Util.GetXmlAttrInt(oNode, "DoughnutHoleSize", 0);
                    if (seriesCount > 1)
                    {
                        // Integer arithmetic throughout. Hole 50 with 2 series gives an interval
                        // of 25: index 0 yields 25 × (100/100) = 25, and index 1 yields 25 ×
                        // (100/75 = 1) = 25. Hole 0 with 3 series gives 33: index 2 yields 33 ×
                        // (100/34 = 2) = 66.
                        int interval = dountnutInnerRadio / seriesCount;
                        dountnutInnerRadio = interval * (100 / (100 - interval * idx));
                    }

                    if (dountnutInnerRadio > 0 && dountnutInnerRadio < 100)
                    {
                        seri["DoughnutRadius"] = dountnutInnerRadio.ToString();
                    }
                }
            }
            else if (IsColoumnChart(seri.ChartType))
            {
                oNode = chartGroupsRoot.SelectSingleNode("ChartGroup[@type=" + ((int)XlChartGroupsType.ColumnGroups).ToString() + "]") as XmlElement;
                if (oNode == null)
                {
                    return;
                }
                int iOverlap = Util.GetXmlAttrInt(oNode, "Overlap", 0);// -100 - 100
                double colWidth = 0.4;//0 - 2//不支持

                // Counts only sibling series whose own ChartType attribute names a clustered
                // column or bar type; series that take the chart-level type have no such attribute
                // and are not counted.
                int col10 = seriesParentNode.SelectNodes("series[@ChartType=" + ((int)XlChartType.xlColumnClustered).ToString()
                    + " or @ChartType=" + ((int)XlChartType.xlCylinderColClustered).ToString()
                    + " or @ChartType=" + ((int)XlChartType.xlConeColClustered).ToString()
                    + " or @ChartType=" + ((int)XlChartType.xlPyramidColClustered).ToString()
                    + " or @ChartType=" + ((int)XlChartType.xlBarClustered).ToString()
                    + " or @ChartType=" + ((int)XlChartType.xl3DBarClustered).ToString()
                    + " or @ChartType=" + ((int)XlChartType.xlCylinderBarClustered).ToString()
                    + " or @ChartType=" + ((int)XlChartType.xlConeBarClustered).ToString()
                    + " or @ChartType=" + ((int)XlChartType.xlPyramidBarClustered).ToString()
                    + "]").Count;
                // The width share per category is the series count divided by the count plus the
                // gap as a fraction. Two clustered series with the default gap of 150 give 1 / (2
                // + 1.5) ≈ 0.286 per column, and a PointWidth of about 0.571. A count of 0 yields
                // a PointWidth of 0.
                colWidth = 1.0 / (col10 + Util.GetXmlAttrInt(oNode, "GapWidth", 150) / 100.0);
                seri["PointWidth"] = (colWidth * col10).ToString();
            }
        }

        /// <summary>
        /// Builds a series' data labels from a dataLabel element. A missing element, or ifHas
        /// false, disables pie and doughnut labels and otherwise leaves the series untouched. When
        /// labels are on, Chart keywords for series name, category, value and percentage are
        /// appended in that order with the element's Separator, then position and font are applied.
        /// </summary>
        private static void ExportDataLabel(XmlElement node, Series seri, string numberFormat, string numberFormatLocal)
        {
            if (node == null || !(Util.GetXmlAttrBool(node, "ifHas", false)))
            {
                if (seri.ChartType == SeriesChartType.Pie || seri.ChartType == SeriesChartType.Doughnut)
                {
                    seri["PieLabelStyle"] = "Disabled";
                }
                return;
            }

            seri.IsValueShownAsLabel = true;

            string sLabel = "";
            string sSeparator = Util.GetXmlAttrStr(node, "Separator", "");
            if (Util.GetXmlAttrBool(node, "ShowSeriesName", false))
            {
                Pubfunc.f_appItemToList("#SER", ref sLabel, sSeparator, false);
            }
            if (Util.GetXmlAttrBool(node, "ShowCategoryName", false))
            {
                Pubfunc.f_appItemToList("#VALX", ref sLabel, sSeparator, false);
            }
            if (Util.GetXmlAttrBool(node, "ShowValue", false))
            {
                string sVnode = "#VAL";

                // The value format is the linked cell format collected by getValues unless linking
                // is off or both linked strings are empty; in that case the data label's own
                // NumberFormat pair is used.
                if (!Util.GetXmlAttrBool(node, "NumberFormatLinked", false) || (string.IsNullOrEmpty(numberFormat) && string.IsNullOrEmpty(numberFormatLocal)))
                {
                    numberFormat = Util.GetXmlAttrStr(node, "NumberFormat", "");
                    numberFormatLocal = Util.GetXmlAttrStr(node, "NumberFormatLocal", "");
                }
                string sOutputFormat = XlFormat2MsChartFormat(numberFormat, numberFormatLocal);                        

                if (!string.IsNullOrEmpty(sOutputFormat))
                {
                    // A non-empty converted format is attached as #VAL{format}; for example,
                    // "#,##0.00" becomes #VAL{N2}.
                    sVnode = sVnode + "{" + sOutputFormat + "}";
                }
                Pubfunc.f_appItemToList(sVnode, ref sLabel, sSeparator, false);
            }
            if (Util.GetXmlAttrBool(node, "ShowPercentage", false))
            {
                // Percent is always shown with no decimals, whatever the element's number format
                // says.
                Pubfunc.f_appItemToList("#PERCENT{P0}", ref sLabel, sSeparator, false);
            }

            // A label that is exactly #VAL is left to IsValueShownAsLabel instead of being set on
            // the series.
            if (!string.IsNullOrEmpty(sLabel ) && sLabel != "#VAL")
            {
                seri.Label = sLabel;

                // For pies and doughnuts, each point's legend text is set to its axis label
                // whenever a custom label was assigned.
                if (IsPieOrDoughnutChart(seri.ChartType))
                {
                    foreach (DataPoint dp in seri.Points)
                    {
                        dp.LegendText = dp.AxisLabel;
                    }
                }
            }


            SetDataLabelPosition(node, seri);

            // The font and color are applied only when the data label element has a Font child.
            // When ShowValue is off, the label color is transparent, so a label made only of
            // series name, category or percent is drawn invisible.
            if (node.SelectSingleNode("Font") != null)
            {
                System.Drawing.Color foreColor = System.Drawing.Color.Black;
                System.Drawing.Font fnt = ExportFont(node, ref foreColor);
                if (!Util.GetXmlAttrBool(node, "ShowValue", false))
                {
                    foreColor = System.Drawing.Color.Transparent;
                }

                foreach (DataPoint dp in seri.Points)
                {
                    dp.Font = fnt;
                    dp.LabelForeColor = foreColor;
                }

            }        
        }
        /// <summary>
        /// Turns an Excel label position into the custom property for the series' family:
        /// BarLabelStyle for bars, LabelStyle for point, line, column, area, range, radar and polar
        /// types, and PieLabelStyle for pies and doughnuts. Unmatched positions set nothing. For
        /// example, the default best-fit gives Center for a column, nothing for a bar, and nothing
        /// for a pie. Stacked types reach the default branch and get no position at all.
        /// </summary>
        private static void SetDataLabelPosition(XmlElement dlNode, Series seri)
        {
            XlDataLabelPosition iPosition = (XlDataLabelPosition)Util.GetXmlAttrInt(dlNode, "Position", (int)XlDataLabelPosition.xlLabelPositionBestFit);
            string sLabelStyle = "";
            switch (seri.ChartType)
            {
                case SeriesChartType.Bar:
                    switch (iPosition)
                    {
                        case XlDataLabelPosition.xlLabelPositionRight:
                            sLabelStyle = "Right";
                            break;
                        case XlDataLabelPosition.xlLabelPositionLeft:
                            sLabelStyle = "Left";
                            break;
                        case XlDataLabelPosition.xlLabelPositionCenter:
                            sLabelStyle = "Center";                            
                            break;
                        case XlDataLabelPosition.xlLabelPositionCustom:
                            sLabelStyle = "Center";                            
                            break;
                        case XlDataLabelPosition.xlLabelPositionMixed:
                            sLabelStyle = "Left";  
                            break;
                        case XlDataLabelPosition.xlLabelPositionOutsideEnd:
                            sLabelStyle = "Outside";
                            break;
                    }
                    if (!string.IsNullOrEmpty(sLabelStyle))
                    {
                        seri["BarLabelStyle"] = sLabelStyle;
                    }
                    break;
                case SeriesChartType.Point:
                case SeriesChartType.Bubble:
                case SeriesChartType.Line:
                case SeriesChartType.Spline:
                case SeriesChartType.StepLine:
                case SeriesChartType.Column:
                case SeriesChartType.Area:
                case SeriesChartType.SplineArea:
                case SeriesChartType.Range:
                case SeriesChartType.SplineRange:
                case SeriesChartType.Radar:
                case SeriesChartType.Polar:
                    sLabelStyle = "";
                    switch (iPosition)
                    {
                        case XlDataLabelPosition.xlLabelPositionLeft:
                        case XlDataLabelPosition.xlLabelPositionOutsideEnd:
                        case XlDataLabelPosition.xlLabelPositionMixed:
                        case XlDataLabelPosition.xlLabelPositionCustom:
                            sLabelStyle = "Top";
                            break;
                        case XlDataLabelPosition.xlLabelPositionCenter:
                        case XlDataLabelPosition.xlLabelPositionBestFit:
                            sLabelStyle = "Center";
                            break;
                        case XlDataLabelPosition.xlLabelPositionAbove:
                            sLabelStyle = "Top";
                            break;
                        case XlDataLabelPosition.xlLabelPositionBelow:
                            sLabelStyle = "Bottom";
                            break;
                        case XlDataLabelPosition.xlLabelPositionInsideBase:
                            sLabelStyle = "Bottom";
                            break;
                        case XlDataLabelPosition.xlLabelPositionInsideEnd:
                            sLabelStyle = "Bottom";
                            break;
                    }//end iPosition                      
                    if (!string.IsNullOrEmpty(sLabelStyle))
                    {
                        seri["LabelStyle"] = sLabelStyle;
                    }
                    break;
                default:
                    //PieLabelStyle
                    if (seri.ChartType == SeriesChartType.Pie || seri.ChartType == SeriesChartType.Doughnut)
                    {
                        switch (iPosition)
                        {
                            case XlDataLabelPosition.xlLabelPositionCenter:
                            case XlDataLabelPosition.xlLabelPositionCustom:
                            case XlDataLabelPosition.xlLabelPositionInsideEnd:
                                sLabelStyle = "Inside";
                                break;
                            case XlDataLabelPosition.xlLabelPositionOutsideEnd:
                                sLabelStyle = "Outside";
                                break;
                        }
                        if (!string.IsNullOrEmpty(sLabelStyle))
                        {
                            seri["PieLabelStyle"] = sLabelStyle;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Adds a title only when chartOption/title exists with a non-empty caption. The font comes
        /// from its Font child, or 14 pt bold Trebuchet MS when there is none, and the color
        /// defaults to black.
        /// </summary>
        private static void ExportTitle(Chart chartCtl, XmlElement chartNode)
        {
            XmlElement titleNode = chartNode.SelectSingleNode("chartOption/title") as XmlElement;

            if (titleNode == null)
            {               
                return;
            }
            if (titleNode.Attributes["caption"] == null || titleNode.Attributes["caption"].Value == "")
            {
                return;
            }
            System.Drawing.Color foreColor = System.Drawing.Color.Black;
            System.Drawing.Font titleFont = ExportFont(titleNode, ref foreColor, true);

            Title title = chartCtl.Titles.Add(titleNode.Attributes["caption"].Value);
            title.Font = titleFont;
            title.ForeColor = foreColor;
        }

        /// <summary>
        /// Reads a Border element into width, dash style and color, starting from 1 pixel, solid
        /// and black. Weight gives 2 for medium, 3 for thick and 1 for anything else. Line styles
        /// not in the switch stay solid. Color goes through ColorTranslator.FromHtml, which takes
        /// forms such as "#FF0000" or a color name.
        /// </summary>
        private static void ExportBorder(XmlElement oBorderNode, ref ChartDashStyle lineStyle, ref int lineWidth, ref System.Drawing.Color lineColor)
        {
            lineWidth = 1;
            lineStyle = ChartDashStyle.Solid;
            lineColor = System.Drawing.Color.Black;
            if (oBorderNode.HasAttribute("Weight"))
            {
                XlBorderWeight mBorderWeight = (XlBorderWeight)ConvertHelper.ToInt32(oBorderNode.GetAttribute("Weight"));
                int w = 1;
                if (mBorderWeight == XlBorderWeight.xlMedium)
                {
                    w = 2;
                }
                else if (mBorderWeight == XlBorderWeight.xlThick)
                {
                    w = 3;
                }
                lineWidth = w;
            }

            if (oBorderNode.HasAttribute("LineStyle"))
            {
                XlLineStyle mLineStyle = (XlLineStyle)ConvertHelper.ToInt32(oBorderNode.GetAttribute("LineStyle"));
                ChartDashStyle ls = ChartDashStyle.Solid;
                switch (mLineStyle)
                {
                    case XlLineStyle.xlDot:
                        ls = ChartDashStyle.Dot;
                        break;
                    case XlLineStyle.xlDash:
                        ls = ChartDashStyle.Dash;
                        break;
                    case XlLineStyle.xlDashDot:
                    case XlLineStyle.xlSlantDashDot:
                        ls = ChartDashStyle.DashDot;
                        break;
                    case XlLineStyle.xlDashDotDot:
                        ls = ChartDashStyle.DashDotDot;
                        break;
                }
                lineStyle =  ls;
            }
            if (oBorderNode.HasAttribute("Color"))
            {
                lineColor = ColorTranslator.FromHtml(oBorderNode.GetAttribute("Color"));
            }
        }

        private static System.Drawing.Font ExportFont(XmlElement parentNode, ref System.Drawing.Color foreColor, bool isTitle = false)
        {
            System.Drawing.Font retFont;
            XmlElement fontNode = parentNode.SelectSingleNode("Font") as XmlElement;
            if (fontNode != null)
            {
                string sFontSize = Util.GetXmlAttrStr(fontNode, "FontSize", (isTitle ? "14pt" : "10pt"));
                FontStyle fs = GetFontStyle(fontNode);
                if (!(VBFuncs.IsNumeric(sFontSize)))
                {
                    sFontSize = sFontSize.Substring(0, sFontSize.Length - 2);
                }
                retFont = new System.Drawing.Font(Util.GetXmlAttrStr(fontNode, "FontName", "Trebuchet MS"), (float)Convert .ToDouble(sFontSize ), fs);
                if (fontNode.HasAttribute("ForeColor"))
                {
                    foreColor = ColorTranslator.FromHtml(fontNode.GetAttribute("ForeColor"));
                }
            }
            else
            {
                // Without a Font child the caller's color is left as passed; only the font falls
                // back to Trebuchet MS, 14 bold for titles or 10 regular otherwise.
                if (isTitle)
                {
                    retFont =  new System.Drawing.Font("Trebuchet MS", 14, System.Drawing.FontStyle.Bold);
                }
                else
                {
                    retFont = new System.Drawing.Font("Trebuchet MS", 10, System.Drawing.FontStyle.Regular);
                }
            }

            return retFont;
        }

        /// <summary>
        /// Newer definitions list axes as chartOption/axes elements; when none are found, the older
        /// axes/axis layout is tried. With neither, the default axes stay untouched.
        /// </summary>
        private static void ExportAxes(ChartArea area, XmlElement chartNode)
        {
            XmlNodeList nodes = chartNode.SelectNodes("chartOption/axes");
            if (nodes == null || nodes.Count == 0)
            {
                nodes = chartNode.SelectNodes("axes/axis");//如果取不到，用旧格式取。
            }

            if (nodes == null || nodes.Count == 0)
            {
                return;
            }

            foreach (XmlElement node in nodes)
            {
                ExportAxis(node, area);
            }
        }

        /// <summary>
        /// Configures one axis element. Its type attribute is required: "x" chooses a category axis
        /// and "y" a value axis, each primary or secondary by AxisGroup, while "z" and any other
        /// value leave the method early. The title, gridlines, tick marks, scale limits and
        /// intervals follow, then the tick labels.
        /// </summary>
        private static void ExportAxis(XmlElement axisNode, ChartArea area)
        {
            Axis axis = null;
            bool isCategory = false;
            bool isValue = false;

            switch (axisNode.Attributes["type"].Value.ToLower())
            {
                case "x":
                    if (Util.GetXmlAttrInt(axisNode, "AxisGroup", 1) == (int)XlAxisGroup.xlSecondary)
                    {
                        axis = area.AxisX2;
                    }
                    else
                    {
                        axis = area.AxisX;
                    }
                    isCategory = true;
                    break;
                case "y":
                    if (Util.GetXmlAttrInt(axisNode, "AxisGroup", 1) == (int)XlAxisGroup.xlSecondary)
                    {
                        axis = area.AxisY2;
                    }
                    else
                    {
                        axis = area.AxisY;
                    }
                    isValue = true;
                    break;
                case "z":
                    axis = null;
                    break;
            }

            if (axis == null)
            {
                return;
            }

            XmlElement titleNode = axisNode.SelectSingleNode("title") as XmlElement;
            if (titleNode != null && titleNode.HasAttribute("caption"))
            {
                axis.Title = titleNode.Attributes["caption"].Value;
                // The title font is read from the axis element's own Font child, not from the
                // title element.
                if (axisNode.SelectSingleNode("Font") != null)
                {
                    System.Drawing.Color foreColor = System.Drawing.Color.Black;
                    System.Drawing.Font fnt = ExportFont(axisNode, ref foreColor);
                    axis.TitleFont = fnt;
                    axis.TitleForeColor = foreColor;
                }
            }

            // Gridlines are either solid or off; when on, they use a translucent dark gray at
            // alpha 64.
            axis.MajorGrid.LineDashStyle = (Util.GetXmlAttrBool(axisNode, "HasMajorGridlines", false)) ? ChartDashStyle.Solid : ChartDashStyle.NotSet;
            axis.MinorGrid.LineDashStyle = (Util.GetXmlAttrBool(axisNode, "HasMinorGridlines", false)) ? ChartDashStyle.Solid : ChartDashStyle.NotSet;
            if (axis.MajorGrid.LineDashStyle != ChartDashStyle.NotSet)
            {
                axis.MajorGrid.LineColor = Color.FromArgb(64, 64, 64, 64);
            }
            if (axis.MinorGrid.LineDashStyle != ChartDashStyle.NotSet)
            {
                axis.MinorGrid.LineColor = Color.FromArgb(64, 64, 64, 64);
            }

            if (axisNode.HasAttribute("MajorTickMark"))
            {
                // The tick mark attributes are parsed with Convert.ToInt32, so a non-numeric value
                // throws; they are mapped by XlTickMark2MsChartTickMark.
                axis.MajorTickMark.TickMarkStyle = XlTickMark2MsChartTickMark((XlTickMark)(Convert.ToInt32(axisNode.GetAttribute("MajorTickMark"))));
            }

            if (axisNode.HasAttribute("MinorTickMark"))
            {
                axis.MinorTickMark.TickMarkStyle = XlTickMark2MsChartTickMark((XlTickMark)(Convert.ToInt32(axisNode.GetAttribute("MinorTickMark"))));
                if (axis.MinorTickMark.TickMarkStyle != TickMarkStyle.None)
                {
                    axis.MinorTickMark.Enabled = true;
                }
            }

            // Fixed limits apply only when the matching IsAuto flag is explicitly false and the
            // integer value is above zero; so a minimum of 0 or below, or a maximum of 0 or below,
            // keeps automatic scaling.
            if (!(Util.GetXmlAttrBool(axisNode, "MaximumScaleIsAuto", true)))//隐藏的功能
            {
                if (Util.GetXmlAttrInt(axisNode, "MaximumScale", 0) > 0)//max
                {
                    axis.Maximum = Util.GetXmlAttrInt(axisNode, "MaximumScale", 0);
                }
            }
            if (!(Util.GetXmlAttrBool(axisNode, "MinimumScaleIsAuto", true)))//隐藏的功能
            {
                if (Util.GetXmlAttrInt(axisNode, "MinimumScale", 0) > 0)//min
                {
                    axis.Minimum = Util.GetXmlAttrInt(axisNode, "MinimumScale", 0);
                }
            }

            if (isCategory)
            {
                // Category axes take whole-number spacing: TickLabelSpacing 2 labels every second
                // category, and TickMarkSpacing 3 puts a major tick every third.
                if (Util.GetXmlAttrInt(axisNode, "TickLabelSpacing", 0) > 0)
                {
                    axis.LabelStyle.Interval = Util.GetXmlAttrInt(axisNode, "TickLabelSpacing", 0);
                }
                if (Util.GetXmlAttrInt(axisNode, "TickMarkSpacing", 0) > 0)
                {
                    axis.MajorTickMark.Interval = Util.GetXmlAttrInt(axisNode, "TickMarkSpacing", 0);
                }
            }
            else if (isValue)
            {
                double iValueAxisInter = 0;
                // A HasAutoMajorUnit attribute, when present, decides alone: only the numeric
                // value 0 makes MajorUnit apply. Without it, MajorUnitIsAuto false does the same.
                // The positive test reads MajorUnit as an integer, but the interval itself is
                // parsed as a double. For example, MajorUnit 20 puts grid lines, ticks and labels
                // every 20 units.
                if (axisNode.HasAttribute("HasAutoMajorUnit"))
                {
                    if ((Convert.ToDouble(axisNode.GetAttribute("HasAutoMajorUnit")) == 0) && Util.GetXmlAttrInt(axisNode, "MajorUnit", 0) > 0)
                    {
                        iValueAxisInter = Convert.ToDouble(axisNode.GetAttribute("MajorUnit"));
                    }
                }
                else if (!Util.GetXmlAttrBool(axisNode, "MajorUnitIsAuto", true) && Util.GetXmlAttrInt(axisNode, "MajorUnit", 0) > 0)
                {
                    iValueAxisInter = Convert.ToDouble(axisNode.GetAttribute("MajorUnit"));
                }
                if (iValueAxisInter > 0)
                {
                    axis.MajorGrid.Interval = iValueAxisInter;
                    axis.MajorTickMark.Interval = iValueAxisInter;
                    axis.LabelStyle.Interval = iValueAxisInter;
                }

                // The minor unit applies to minor grid and ticks only, under the same positive and
                // not-automatic conditions as the major unit.
                iValueAxisInter = 0;
                if (!Util.GetXmlAttrBool(axisNode, "MinorUnitIsAuto", true) && Util.GetXmlAttrInt(axisNode, "MinorUnit", 0) > 0)
                {
                    iValueAxisInter = Convert.ToDouble(axisNode.GetAttribute("MinorUnit"));
                }
                if (iValueAxisInter > 0)
                {
                    axis.MinorGrid.Interval = iValueAxisInter;
                    axis.MinorTickMark.Interval = iValueAxisInter;
                }
            }
            
            // Time-scale category axes get date interval types: BaseUnit sets the label interval
            // type, MajorUnitScale sets major grid and ticks, and MinorUnitScale sets minor grid
            // and ticks. A missing attribute passes -1 and keeps the current type.
            if (isCategory && Util.GetXmlAttrInt(axisNode, "CategoryType", (int)XlAxisCategory.xlCategory) == (int)XlAxisCategory.xlTimeScale)
            {
                axis.LabelStyle.IntervalType = XlUnitScale2IntervalType(Util.GetXmlAttrInt(axisNode, "BaseUnit",-1), axis.LabelStyle.IntervalType);

                axis.MajorGrid.IntervalType = XlUnitScale2IntervalType(Util.GetXmlAttrInt(axisNode, "MajorUnitScale",-1),axis.MajorGrid.IntervalType);
                axis.MajorTickMark.IntervalType = XlUnitScale2IntervalType(Util.GetXmlAttrInt(axisNode, "MajorUnitScale",-1),axis.MajorTickMark.IntervalType);

                axis.MinorGrid.IntervalType = XlUnitScale2IntervalType(Util.GetXmlAttrInt(axisNode, "MinorUnitScale",-1), axis.MinorGrid.IntervalType);
                axis.MinorTickMark.IntervalType = XlUnitScale2IntervalType(Util.GetXmlAttrInt(axisNode, "MinorUnitScale",-1), axis.MinorTickMark.IntervalType);
            }

            ExportTickLabels(axis, axisNode);
            // Hides labels that fall exactly on the axis ends.
            axis.LabelStyle.IsEndLabelVisible = false;
        }

        // 横、纵坐标轴轴标签。
        private static void ExportTickLabels(Axis ax, XmlElement axisNode)
        {
            // Without a TickLabels element the axis labels keep the control's defaults. With one,
            // a convertible number format becomes the label format, the font is always replaced
            // (10 pt Trebuchet MS when no Font child exists), and labels auto-fit.
            XmlElement oNode = axisNode.SelectSingleNode("TickLabels") as XmlElement ;
            if (oNode == null)
            {
                return;
            }

            string sNumberFormat = Util.GetXmlAttrStr(oNode, "NumberFormat", "");
            string sNumberFormatLocal = Util.GetXmlAttrStr(oNode, "NumberFormatLocal", "");
            string sOutputFormat = XlFormat2MsChartFormat(sNumberFormat, sNumberFormatLocal);            
            if (!string.IsNullOrEmpty(sOutputFormat))
            {
                ax.LabelStyle.Format = sOutputFormat;
            }

            System.Drawing.Color foreColor = System.Drawing.Color.Black;
            System.Drawing.Font fnt = ExportFont(oNode, ref foreColor);
            ax.LabelStyle.Font = fnt;
            ax.LabelStyle.ForeColor = foreColor;
                
            ax.IsLabelAutoFit = true;
        }
    
        /// <summary>
        /// Converts an Excel number format pair (invariant and local) into a .NET format string; an
        /// empty result means no format is set. Both strings must be non-empty. "General" and the
        /// hidden ";;;" also yield "". A format ending in % becomes P with a decimal count. Formats
        /// containing 0 or # become C, N or F with a decimal count. Anything else is treated as a
        /// date or time format.
        /// </summary>
        private static string XlFormat2MsChartFormat(string sNumberFormat, string sNumberFormatLocal)
        {
            if (string.IsNullOrEmpty(sNumberFormat) || string.IsNullOrEmpty(sNumberFormatLocal))
            {
                return "";
            }
            if (sNumberFormat.ToLower() == "general")
            {
                //MSChart只要不设置格式，就是General
                return "";
            }
            if (sNumberFormat.ToLower() == ";;;")
            {
                return "";
            }

            int decimalCount = 0;
            int decimalIndex = 0;
            int i;
            string sCurrencySymbol = "";//csblExcel
            int iThousand = 0;//cnblExcel
            string sRetFormat = "";
            string sRetFormatChar = "";
            // Decimal places are counted as the run of "0" characters in the local format right
            // after the position of "." in the invariant format. For example, "0.00%" has "." at
            // 1, then "0", "0", "%", which gives P2.
            if (sNumberFormat.EndsWith("%"))
            {
                //-->> Type: Percent - P0
                decimalCount = 0;
                decimalIndex = sNumberFormat.IndexOf(".");
                if (decimalIndex != -1 && decimalIndex != sNumberFormatLocal.Length)
                {
                    for (i = decimalIndex + 1; i <= sNumberFormatLocal.Length; i++)
                    {
                        if (sNumberFormatLocal.Substring(i, 1) != "0")
                        {
                            break;
                        }
                        decimalCount++;
                    }
                }

                sRetFormatChar = "P" + decimalCount.ToString();
            }
            else if (sNumberFormat.IndexOf("0") > -1 || sNumberFormat.IndexOf("#") > -1)
            {
                //-->> Type: Number - N0, Currency - C0

                //取得货币符号，和是否有千分位
                if (sNumberFormat.StartsWith("$"))//Local Currency
                {
                    sCurrencySymbol = sNumberFormatLocal.Substring(0, 1);
                }
                else
                {
                    sCurrencySymbol = "";
                }

                //获取小数点位
                decimalCount = 0;
                decimalIndex = sNumberFormat.IndexOf('.');
                if (decimalIndex != -1 && decimalIndex != sNumberFormatLocal.Length)
                {
                    for (i = decimalIndex + 1; i < sNumberFormatLocal.Length; i++)
                    {
                        if (sNumberFormatLocal.Substring(i, 1) != "0")
                        {
                            break;
                        }
                        decimalCount++;
                    }
                }
                // A comma anywhere after the first character selects N (group separators). For
                // example, "#,##0.00" gives N2, "0.0" gives F1, and "$#,##0" gives C0.
                if (sNumberFormat.IndexOf(",") > 0)
                {
                    iThousand = 1;
                }
                else
                {
                    iThousand = 0;
                }

                if (sCurrencySymbol != "")
                {
                    sRetFormatChar = "C";//'货币 = Currency

                }
                else if (iThousand == 1)
                {
                    sRetFormatChar = "N";//'Number
                }
                else
                {
                    sRetFormatChar = "F";//'Number
                }
                sRetFormatChar = sRetFormatChar + decimalCount.ToString();

            }
            else
            {
                //-->>日期类型

                string sXlFormat2MsChartFormat = "";

                // Only the first section of a multi-section format, the positive part, is
                // examined; this is done for both the invariant and the local string.
                if (sNumberFormat.IndexOf(";")>0)
                {
                    sNumberFormat = sNumberFormat.Split(';')[0];
                }
                if (sNumberFormatLocal.IndexOf(";") > 0)
                {
                    sNumberFormatLocal = sNumberFormatLocal.Split(';')[0];
                }

                // The codes assigned here only classify the format: a code starting with d marks a
                // date, a code starting with t marks a time, and an unmatched format leaves it
                // empty. The value returned is always the local format string, adjusted below. The
                // default branch compares against formats assembled from localized resource
                // pieces.
                switch (sNumberFormat)
                {
                    case ("aaaa"):
                        sXlFormat2MsChartFormat = "d7";
                        break;
                    case ("aaa"):
                        sXlFormat2MsChartFormat = "d8";
                        break;
                    case ("m/d/yyyy"):
                        sXlFormat2MsChartFormat = "d9";
                        break;
                    case ("yyyy/m/d h:mm AM/PM"):
                        sXlFormat2MsChartFormat = "d10";
                        break;
                    case ("m/d/yyyy h:mm"):
                        sXlFormat2MsChartFormat = "d11";
                        break;
                    case ("yy/m/d"):
                        sXlFormat2MsChartFormat = "d12";
                        break;
                    case ("m/d"):
                        sXlFormat2MsChartFormat = "d13";
                        break;
                    case ("m/d/yy"):
                        sXlFormat2MsChartFormat = "d14";
                        break;
                    case ("mm/dd/yy"):
                        sXlFormat2MsChartFormat = "d15";
                        break;
                    case ("d-mmm"):
                        sXlFormat2MsChartFormat = "d16";
                        break;
                    case ("d-mmm-yy"):
                        sXlFormat2MsChartFormat = "d17";
                        break;
                    case ("dd/mmm/yy"):
                        sXlFormat2MsChartFormat = "d18";
                        break;
                    case ("mmm-yy"):
                        sXlFormat2MsChartFormat = "d19";
                        break;
                    case ("mmmmm/yy"):
                        sXlFormat2MsChartFormat = "d20";
                        break;
                    case ("mmmmm"):
                        sXlFormat2MsChartFormat = "d21";
                        break;
                    case ("yyyy/m/d h:mm"):
                        sXlFormat2MsChartFormat = "d23";
                        break;
                    case ("h:mm"):
                        sXlFormat2MsChartFormat = "t1";
                        break;
                    case ("h:mm AM/PM"):
                        sXlFormat2MsChartFormat = "t2";
                        break;
                    case ("h:mm:ss"):
                        sXlFormat2MsChartFormat = "t3";
                        break;
                    case ("h:mm:ss AM/PM"):
                        sXlFormat2MsChartFormat = "t4";
                        break;
                    case ("yyyy/m/d"):
                        sXlFormat2MsChartFormat = "d";
                        break;
                    default:
                        if (sNumberFormat == "[DBNum1]yyyy\"" + mRm.GetString("R84025") + "\"m\"" + mRm.GetString("R84026") + "\"d\"" + mRm.GetString("R84027")+"\"")//年月日
                        {
                            sXlFormat2MsChartFormat = "d1";
                        }
                        else if (sNumberFormat == "[DBNum1]yyyy\"" + mRm.GetString("R84025") + "\"m\"" + mRm.GetString("R84026")+"\"")//年月
                        {
                            sXlFormat2MsChartFormat = "d2";
                        }
                        else if (sNumberFormat == "[DBNum1]m\"" + mRm.GetString("R84026") + "\"d\"" + mRm.GetString("R84027")+"\"")//月日
                        {
                            sXlFormat2MsChartFormat = "d3";
                        }
                        else if (sNumberFormat == "m\"" + mRm.GetString("R84026") + "\"d\"" + mRm.GetString("R84027") + "\"yyyy\"" + mRm.GetString("R84025")+"\"")//月日年
                        {
                            sXlFormat2MsChartFormat = "d4";
                        }
                        else if (sNumberFormat == "yyyy\"" + mRm.GetString("R84025") + "\"m\"" + mRm.GetString("R84026")+"\"") //年月
                        {
                            sXlFormat2MsChartFormat = "d5";
                        }
                        else if (sNumberFormat == "m\"" + mRm.GetString("R84026") + "\"d\"" + mRm.GetString("R84027")+"\"")//月日
                        {
                            sXlFormat2MsChartFormat = "d6";
                        }
                        else if (sNumberFormat == "h\"" + mRm.GetString("R84028") + "\"mm\"" + mRm.GetString("R84029")+"\"")//h"点"mm"分"
                        {
                            sXlFormat2MsChartFormat = "t5";
                        }
                        else if (sNumberFormat == "h\"" + mRm.GetString("R84028") + "\"mm\"" + mRm.GetString("R84029") + "\"ss\"" + mRm.GetString("R84030")+"\"")//h"点"mm"分"ss"秒"
                        {
                            sXlFormat2MsChartFormat = "t6";
                        }
                        else if (sNumberFormat == mRm.GetString("R84257") + "h\"" + mRm.GetString("R84028") + "\"mm\"" + mRm.GetString("R84029")+"\"")//上下午h":"mm
                        {
                            sXlFormat2MsChartFormat = "t7";
                        }
                        else if (sNumberFormat == mRm.GetString("R84257") + "h\"" + mRm.GetString("R84028") + "\"mm\"" + mRm.GetString("R84029") + "\"ss\"" + mRm.GetString("R84030")+"\"")//上下午h":"mm":"ss
                        {
                            sXlFormat2MsChartFormat = "t8";
                        }
                        else if (sNumberFormat == "[DBNum1]h\"" + mRm.GetString("R84028") + "\"mm\"" + mRm.GetString("R84029")+"\"")// [dbNum1]h:mm
                        {
                            sXlFormat2MsChartFormat = "t9";
                        }
                        else if (sNumberFormat == "[DBNum1]" + mRm.GetString("R84257") + "h\"" + mRm.GetString("R84028") + "\"mm\"" + mRm.GetString("R84029")+"\"")// [dbNum1]上下午h:mm
                        {
                            sXlFormat2MsChartFormat = "t10";
                        }
                        break;
                }


                //'包含月的时候，会显示月的名称
                if (string.IsNullOrEmpty(sRetFormatChar))
                {
                    // Only date codes get the case change below; time-only formats and unmatched
                    // formats return the local string unchanged, for example "h:mm".
                    if (sXlFormat2MsChartFormat.StartsWith("d"))
                    {
                        //分钟与月都是m,此处会引乱
                        if (sNumberFormatLocal.IndexOf(" ") > 0)
                        {
                            string datePart;//日期部分
                            string timePart;//时间部分
                            datePart = sNumberFormatLocal.Substring(0, sNumberFormatLocal.IndexOf(" "));
                            timePart = sNumberFormatLocal.Substring(sNumberFormatLocal.IndexOf(" "));
                            string newDatePart = datePart.Replace("m", "M");
                            timePart = timePart.Replace("h", "H");
                            sNumberFormatLocal = newDatePart + timePart;
                        }
                        else
                        {
                            sNumberFormatLocal = sNumberFormatLocal.Replace("m", "M");
                        }
                    }
                    sRetFormatChar = sNumberFormatLocal;
                }

            }

            return sRetFormatChar;


        }

        /// <summary>
        /// Maps an Excel time unit to a Chart date interval type: days, months and years are
        /// mapped. Any other value, including the -1 used for a missing attribute, returns the
        /// interval type passed in unchanged.
        /// </summary>
        private static System.Web.UI.DataVisualization.Charting.DateTimeIntervalType XlUnitScale2IntervalType(int XlUnitScale, System.Web.UI.DataVisualization.Charting.DateTimeIntervalType intervalType)
        {
            int res = -1 ;
            switch (XlUnitScale)
            {
                case (int)XlTimeUnit.xlDays:
                    res = (int)DateTimeIntervalType.Days;
                    break;
                case (int)XlTimeUnit.xlMonths:
                    res = (int)DateTimeIntervalType.Months;
                    break;
                case (int)XlTimeUnit.xlYears:
                    res = (int)DateTimeIntervalType.Years;
                    break;
            }
            if (res > -1)
            {
                intervalType = (DateTimeIntervalType)res;
            }
            return intervalType;
        }

        /// <summary>
        /// The none style maps to TickMarkStyle.None; outside, cross and inside map to their Chart
        /// counterparts. Any other value falls back to OutsideArea.
        /// </summary>
        private static TickMarkStyle XlTickMark2MsChartTickMark(XlTickMark iMajorTickMark)
        {
            TickMarkStyle mType = TickMarkStyle.OutsideArea;
            if(iMajorTickMark != XlTickMark.xlTickMarkNone)
            {
                switch (iMajorTickMark)
                {
                    case XlTickMark.xlTickMarkOutside :
                        mType = TickMarkStyle.OutsideArea;
                        break;
                    case XlTickMark.xlTickMarkCross:
                        mType = TickMarkStyle.AcrossAxis;
                        break;
                    case XlTickMark.xlTickMarkInside:
                        mType = TickMarkStyle.InsideArea;
                        break;
                }
            }
            else
            {
                mType = TickMarkStyle.None;
            }
            return mType;
        }

        /// <summary>
        /// Adds a legend only when chartOption/legend exists and its ifHas attribute, which must
        /// then be present and numeric, is non-zero; otherwise the chart has no legend. Position 1
        /// to 4 docks it top, bottom, left or right. 0 or any other number keeps the default
        /// docking. Top and bottom legends are centred.
        /// </summary>
        private static void ExportLegend(Chart chartCtl, XmlElement chartNode)
        {
            XmlElement legendNode = chartNode.SelectSingleNode("chartOption/legend") as XmlElement;
            if (legendNode == null || Convert.ToInt32(legendNode.Attributes["ifHas"].Value) == 0)
            {
                return;
            }

            Legend legend = chartCtl.Legends.Add("Default");
            if (legendNode.Attributes["position"] != null && legendNode.GetAttribute("position") != "0")//0：默认自动显示在合适的位置
            {
                switch (Convert.ToInt32(legendNode.Attributes["position"].Value))
                {
                    case 1:
                        legend.Docking = Docking.Top;
                        break;
                    case 2:
                        legend.Docking = Docking.Bottom;
                        break;
                    case 3:
                        legend.Docking = Docking.Left;
                        break;
                    case 4:
                        legend.Docking = Docking.Right;
                        break;
                }

                if (legend.Docking == Docking.Bottom || legend.Docking == Docking.Top)
                {
                    legend.Alignment = System.Drawing.StringAlignment.Center;
                }
            }
            if (legendNode.SelectSingleNode("Font") != null)
            {
                System.Drawing.Color foreColor = System.Drawing.Color.Black;
                System.Drawing.Font fnt = ExportFont(legendNode, ref foreColor);
                legend.Font = fnt;
                legend.ForeColor = foreColor;
            }

            // The legend background comes from BGColor, parsed by ColorTranslator.FromHtml.
            if (legendNode.HasAttribute("BGColor"))
            {
                legend.BackColor = ColorTranslator.FromHtml(legendNode.GetAttribute("BGColor"));
            }
            SetBorder(ref legendNode, ref legend);
        }

        private static bool SetBorder(ref XmlElement borderParentNode, ref Chart oChartCtl)
        {
            // Returns true only when the parent has a Border child element.
            XmlElement borderNode = borderParentNode.SelectSingleNode("Border") as XmlElement ;
            if (borderNode  == null)
            {
                return false;
            }
            int lineWidth = 1;
            ChartDashStyle dashStyle = ChartDashStyle.Solid;
            Color lineColor = Color.Black;
            ExportBorder(borderNode, ref dashStyle, ref lineWidth, ref lineColor);

            //不支持

            return true;            
        }

        /// <summary>
        /// Copies the Border child's width, dash style and color onto the legend; returns false and
        /// leaves the legend unchanged when there is no Border child.
        /// </summary>
        private static bool SetBorder(ref XmlElement borderParentNode, ref Legend oLegend)
        {
            XmlElement borderNode = borderParentNode.SelectSingleNode("Border") as XmlElement;
            if (borderNode == null)
            {
                return false;
            }
            
            int lineWidth = 1;
            ChartDashStyle dashStyle = ChartDashStyle.Solid;
            Color lineColor = Color.Black;
            ExportBorder(borderNode, ref dashStyle, ref lineWidth, ref lineColor);

            oLegend.BorderWidth = lineWidth;
            oLegend.BorderDashStyle = dashStyle;
            oLegend.BorderColor = lineColor;
            
            return true;            
        }

        /// <summary>
        /// Copies the Border child's width, dash style and color onto the series, replacing any
        /// width set earlier. Returns false and changes nothing when there is no Border child.
        /// </summary>
        private static bool SetBorder(ref XmlElement borderParentNode, ref Series oSeri)
        {
            XmlElement borderNode = borderParentNode.SelectSingleNode("Border") as XmlElement;
            if (borderNode == null)
            {
                return false;
            }
            
            int lineWidth = 1;
            ChartDashStyle dashStyle = ChartDashStyle.Solid;
            Color lineColor = Color.Black;
            ExportBorder(borderNode, ref dashStyle, ref lineWidth, ref lineColor);

            oSeri.BorderWidth = lineWidth;
            oSeri.BorderDashStyle = dashStyle;
            oSeri.BorderColor = lineColor;

            return true;            
        }

        /// <summary>
        /// Maps an Excel chart type to a Chart series type and sets it on seri. It reports three
        /// things through its flags: 3D, exploded slices and markers. Cylinder, cone and pyramid
        /// variants become the Cylinder, Emboss and Wedge drawing styles. The exploded and marker
        /// flags are reset on entry, and the 3D flag is assigned at the end. The clustered flag is
        /// only ever set true, never reset. Stacked line types map to plain Line, and the surface
        /// types map to Doughnut.
        /// </summary>
        private static SeriesChartType SetSerisPropByXlChartType(XlChartType xlType, ref bool is3D, Series seri, ref bool Area3DStyleIsClustered, ref bool isExploredPie, ref bool showMarker)
        {
            isExploredPie = false;
            showMarker = false;

            string drawingStyle = "";
            bool isShow3D = false;
            bool isShowMarkers = false;//Marker：表示时间序列中的单独数据点值的数据点标记
            // -1 serves as a marker for no match, since the switch leaves the type untouched for
            // any type it does not list.
            SeriesChartType chartType = unchecked((SeriesChartType)(-1));
            string radarDrawingStyle = "";

            switch (xlType)
            {
                case XlChartType.xlXYScatter:
                    chartType = SeriesChartType.Point;
                    isShowMarkers = true;
                    break;
                case XlChartType.xlXYScatterLines:
                case XlChartType.xlXYScatterSmooth:
                    chartType = SeriesChartType.Spline;
                    isShowMarkers = true;
                    break;
                case XlChartType.xlXYScatterLinesNoMarkers:
                    chartType = SeriesChartType.Line;
                    break;
                case XlChartType.xlXYScatterSmoothNoMarkers:
                    chartType = SeriesChartType.Spline;
                    break;
                case XlChartType.xlDoughnut:
                case XlChartType.xlSurface:
                case XlChartType.xlSurfaceWireframe:
                case XlChartType.xlSurfaceTopView:
                case XlChartType.xlSurfaceTopViewWireframe:
                    chartType = SeriesChartType.Doughnut;
                    break;
                case XlChartType.xlDoughnutExploded:
                    chartType = SeriesChartType.Doughnut;
                    isExploredPie = true;
                    break;
                case XlChartType.xlPie:
                case XlChartType.xlPieOfPie:
                case XlChartType.xlBarOfPie:
                    chartType = SeriesChartType.Pie;
                    break;
                case XlChartType.xl3Dpie:
                    chartType = SeriesChartType.Pie;
                    isShow3D = true;
                    break;
                case XlChartType.xlPieExploded:
                    chartType = SeriesChartType.Pie;
                    isExploredPie = true;
                    break;
                case XlChartType.xl3DPieExploded:
                    chartType = SeriesChartType.Pie;
                    isShow3D = true;
                    isExploredPie = true;
                    break;
                case XlChartType.xlColumnClustered:
                    chartType = SeriesChartType.Column;
                    break;
                case XlChartType.xl3DColumnClustered:
                    chartType = SeriesChartType.Column;
                    isShow3D = true;
                    Area3DStyleIsClustered = true;
                    break;
                case XlChartType.xlCylinderColClustered:
                    chartType = SeriesChartType.Column;
                    isShow3D = true;
                    drawingStyle = "Cylinder";
                    Area3DStyleIsClustered = true;
                    break;
                case XlChartType.xlConeColClustered:
                    chartType = SeriesChartType.Column;
                    isShow3D = true;
                    Area3DStyleIsClustered = true;
                    drawingStyle = "Emboss";
                    break;
                case XlChartType.xlPyramidColClustered:
                    chartType = SeriesChartType.Column;
                    isShow3D = true;
                    Area3DStyleIsClustered = true;
                    drawingStyle = "Wedge";
                    break;
                case XlChartType.xlColumnStacked:
                    chartType = SeriesChartType.StackedColumn;
                    break;
                case XlChartType.xl3DColumnStacked:
                    chartType = SeriesChartType.StackedColumn;
                    isShow3D = true;
                    break;
                case XlChartType.xlCylinderColStacked:
                    chartType = SeriesChartType.StackedColumn;
                    isShow3D = true;
                    drawingStyle = "Cylinder";
                    break;
                case XlChartType.xlConeColStacked:
                    chartType = SeriesChartType.StackedColumn;
                    isShow3D = true;
                    drawingStyle = "Emboss";
                    break;
                case XlChartType.xlPyramidColStacked:
                    chartType = SeriesChartType.StackedColumn;
                    isShow3D = true;
                    drawingStyle = "Wedge";
                    break;
                case XlChartType.xlColumnStacked100:
                    chartType = SeriesChartType.StackedColumn100;
                    break;
                case XlChartType.xl3DColumnStacked100:
                    chartType = SeriesChartType.StackedColumn100;
                    isShow3D = true;
                    break;
                case XlChartType.xlCylinderColStacked100:
                    chartType = SeriesChartType.StackedColumn100;
                    isShow3D = true;
                    drawingStyle = "Cylinder";
                    break;
                case XlChartType.xlConeColStacked100:
                    chartType = SeriesChartType.StackedColumn100;
                    isShow3D = true;
                    drawingStyle = "Emboss";
                    break;
                case XlChartType.xlPyramidColStacked100:
                    chartType = SeriesChartType.StackedColumn100;
                    isShow3D = true;
                    drawingStyle = "Wedge";
                    break;

                case XlChartType.xl3DColumn:
                    chartType = SeriesChartType.Column;
                    isShow3D = true;
                    break;
                case XlChartType.xlCylinderCol:
                    chartType = SeriesChartType.Column;
                    isShow3D = true;
                    drawingStyle = "Cylinder";
                    break;
                case XlChartType.xlConeCol:
                    chartType = SeriesChartType.Column;
                    isShow3D = true;
                    drawingStyle = "Emboss";
                    break;
                case XlChartType.xlPyramidCol:
                    chartType = SeriesChartType.Column;
                    isShow3D = true;
                    drawingStyle = "Wedge";
                    break;

                // For radar with markers and filled radar the properties are set directly. Plain
                // radar sets its area style after the switch, through radarDrawingStyle.
                case XlChartType.xlRadarMarkers:
                    chartType = SeriesChartType.Radar;
                    seri["AreaDrawingStyle"] = "Polygon";
                    seri["RadarDrawingStyle"] = "Line";
                    isShowMarkers = true;
                    break;
                case XlChartType.xlRadarFilled:
                    chartType = SeriesChartType.Radar;
                    seri["AreaDrawingStyle"] = "Polygon";
                    seri["RadarDrawingStyle"] = "Area";
                    break;
                case XlChartType.xlRadar:
                    chartType = SeriesChartType.Radar;
                    radarDrawingStyle = "Polygon";
                    seri["RadarDrawingStyle"] = "Line";
                    break;
                case XlChartType.xlBarClustered:
                    chartType = SeriesChartType.Bar;
                    break;
                case XlChartType.xl3DBarClustered:
                    chartType = SeriesChartType.Bar;
                    isShow3D = true;
                    Area3DStyleIsClustered = true;
                    break;
                case XlChartType.xlCylinderBarClustered:
                    chartType = SeriesChartType.Bar;
                    isShow3D = true;
                    Area3DStyleIsClustered = true;
                    drawingStyle = "Cylinder";
                    break;
                case XlChartType.xlConeBarClustered:
                    chartType = SeriesChartType.Bar;
                    isShow3D = true;
                    Area3DStyleIsClustered = true;
                    drawingStyle = "Emboss";
                    break;
                case XlChartType.xlPyramidBarClustered:
                    chartType = SeriesChartType.Bar;
                    isShow3D = true;
                    Area3DStyleIsClustered = true;
                    drawingStyle = "Wedge";
                    break;
                case XlChartType.xlBarStacked:
                    chartType = SeriesChartType.StackedBar;
                    break;
                case XlChartType.xl3DBarStacked:
                    chartType = SeriesChartType.StackedBar;
                    isShow3D = true;
                    break;
                case XlChartType.xlCylinderBarStacked:
                    chartType = SeriesChartType.StackedBar;
                    isShow3D = true;
                    drawingStyle = "Cylinder";
                    break;
                case XlChartType.xlConeBarStacked:
                    chartType = SeriesChartType.StackedBar;
                    isShow3D = true;
                    drawingStyle = "Emboss";
                    break;
                case XlChartType.xlPyramidBarStacked:
                    chartType = SeriesChartType.StackedBar;
                    isShow3D = true;
                    drawingStyle = "Wedge";
                    break;
                case XlChartType.xlBarStacked100:
                    chartType = SeriesChartType.StackedBar100;
                    break;
                case XlChartType.xl3DBarStacked100:
                    chartType = SeriesChartType.StackedBar100;
                    isShow3D = true;
                    break;
                case XlChartType.xlCylinderBarStacked100:
                    chartType = SeriesChartType.StackedBar100;
                    isShow3D = true;
                    drawingStyle = "Cylinder";
                    break;
                case XlChartType.xlConeBarStacked100:
                    chartType = SeriesChartType.StackedBar100;
                    isShow3D = true;
                    drawingStyle = "Emboss";
                    break;
                case XlChartType.xlPyramidBarStacked100:
                    chartType = SeriesChartType.StackedBar100;
                    isShow3D = true;
                    drawingStyle = "Wedge";
                    break;
                case XlChartType.xlLine:
                    chartType = SeriesChartType.Line;
                    break;
                case XlChartType.xl3DLine:
                    chartType = SeriesChartType.Line;
                    isShow3D = true;
                    break;
                case XlChartType.xlLineMarkers:
                    chartType = SeriesChartType.Line;
                    isShowMarkers = true;
                    break;
                case XlChartType.xlLineStacked:
                    chartType = SeriesChartType.Line;
                    break;
                case XlChartType.xlLineMarkersStacked:
                    chartType = SeriesChartType.Line;
                    isShowMarkers = true;
                    break;
                case XlChartType.xlLineStacked100:
                    chartType = SeriesChartType.Line;
                    break;
                case XlChartType.xlLIneMarkersStacked100:
                    chartType = SeriesChartType.Line;
                    isShowMarkers = true;
                    break;
                case XlChartType.xl3DArea:
                    chartType = SeriesChartType.Area;
                    isShow3D = true;
                    break;
                case XlChartType.xlArea:
                    chartType = SeriesChartType.Area;
                    break;
                case XlChartType.xl3DAreaStacked:
                    chartType = SeriesChartType.StackedArea;
                    isShow3D = true;
                    break;
                case XlChartType.xlAreaStacked:
                    chartType = SeriesChartType.StackedArea;
                    break;
                case XlChartType.xl3DAreaStacked100:
                    chartType = SeriesChartType.StackedArea100;
                    isShow3D = true;
                    break;
                case XlChartType.xlAreaStacked100:
                    chartType = SeriesChartType.StackedArea100;
                    break;
                case XlChartType.xlStockHLC:
                    chartType = SeriesChartType.Stock;
                    break;
                case XlChartType.xlStockVHLC:
                    chartType = SeriesChartType.Stock;
                    break;
                case XlChartType.xlStockOHLC:
                    chartType = SeriesChartType.Candlestick;
                    break;
                case XlChartType.xlStockVOHLC:
                    chartType = SeriesChartType.Candlestick;
                    break;
                case XlChartType.xlBubble:
                    chartType = SeriesChartType.Bubble;
                    break;
                case XlChartType.xlBubble3DEffect:
                    chartType = SeriesChartType.Bubble;
                    isShow3D = true;
                    break;
            }

            if (chartType == unchecked((SeriesChartType)(-1)))
            {
                // The exception reaches ExportChartImages, which stores its message in m_sErr and
                // reports failure for the whole export.
                throw new Exception("类型 " + xlType.ToString() + " 不支持。");
            }
            seri.ChartType = chartType;

            if (!string.IsNullOrEmpty(drawingStyle))
            {
                seri["DrawingStyle"] = drawingStyle;
            }
            showMarker = isShowMarkers;
            if (!string.IsNullOrEmpty(radarDrawingStyle))
            {
                seri["AreaDrawingStyle"] = radarDrawingStyle;
            }
            is3D = isShow3D;
            return chartType;
        }

        /// <summary>
        /// Appends one item's data to the category or value list, chosen by flag. Type "0" is a
        /// one-based range from r1,c1 to r2,c2 on a one-based sheet, read row by row. Cells beyond
        /// the loaded data are skipped without a placeholder. Any other type appends the element's
        /// text as one entry. For values, the number format is read from the range's first cell, so
        /// with several items the last item's format wins.
        /// </summary>
        private static void getValues(XmlElement oNodeC, List<List<List<EsWeb .Models .cell>>> mArrV, string flag, ref List<Object> arrCatagory, ref List<Object> arrValues, ref string numberFormat, ref string numberFormatLocal, XlDisplayBlanksAs displayBlanksAs = XlDisplayBlanksAs.xlNotPlotted)
        {
            int r1;
            int r2;
            int c1;
            int c2;
            int r;
            int c;
            int sheetIdx;
            object vv;
            bool ifAddDefaultArray;
            string areaName = "";

            //--如果是单元格对象
            if (oNodeC.Attributes["type"].Value == "0")
            {
                r1 = Util.GetAttributeInt(oNodeC, "r1", 0);
                r2 = Util.GetAttributeInt(oNodeC, "r2", 0);
                c1 = Util.GetAttributeInt(oNodeC, "c1", 0);
                c2 = Util.GetAttributeInt(oNodeC, "c2", 0);
                sheetIdx = Convert.ToInt32(oNodeC.Attributes["sheet"].Value);
                if (flag == "value" && m_oEsFormat != null)
                {
                    numberFormat = m_oEsFormat.getCellNumberFormat(m_oTpRoot, sheetIdx, r1, c1, ref numberFormatLocal);
                }

                //Check has date value
                bool hasDateValue = false;
                if (m_oTpRoot != null)
                {
                    // Searches the template's format entries for one whose rectangle on the same
                    // sheet covers the first cell; bt 3 means the whole range is treated as dates.
                    // The sheet number here is the one-based value from the XML.
                    XmlElement oCellN = (m_oTpRoot.SelectSingleNode("ts/t/f[@sh='" + sheetIdx + "' and @r1<=" + r1 + " and @r2>=" + r1 + " and @c1<=" + c1 + " and @c2>=" + c1 + "]") as XmlElement);
                    if (oCellN != null)
                    {
                        hasDateValue = (oCellN.GetAttribute("bt") == "3");//日期时间显示为日期
                    }
                }

                //--依次获取行列中的数据
                for (r = r1; r <= r2; r++)
                {
                    for (c = c1; c <= c2; c++)
                    {
                        var sIdx = sheetIdx - 1;
                        var rIdx = r - 1;
                        var cIdx = c - 1;
                        if (sIdx < mArrV.Count && rIdx < mArrV[sIdx].Count && cIdx < mArrV[sIdx][rIdx].Count)
                        {
                            vv = mArrV[sIdx][rIdx][cIdx].v;
                            // Date conversion happens only for date-formatted ranges and only when
                            // Util.IsDate accepts the text, so other cells keep their raw values.
                            if (hasDateValue && vv != null && Util.IsDate(vv.ToString()))
                            {
                                vv = Convert.ToDateTime(vv);
                            }

                            if (flag == "catagory")
                            {
                                // Blank categories get an ever-longer run of spaces: the first
                                // blank becomes " ", the second "  ", and so on. This keeps them
                                // distinct while remaining invisible.
                                if (vv == null || vv.ToString() == "")
                                {
                                    //MSChart中，不能允许重复项，比如其中有三个空值。
                                    areaName += " ";
                                    vv = areaName;
                                }
                                arrCatagory.Add(vv);
                            }
                            else if (flag == "value")
                            {
                                ifAddDefaultArray = true;//作为X轴
                                // A value that is empty or "0" is dropped together with the
                                // category at the same position when that category is also empty
                                // or "0". For example, categories ["0","A"] with values ["0","5"]
                                // end as ["A"] and ["5"]. A blank category read from cells has
                                // already become spaces, so it never matches the empty test.
                                if (vv != null && (vv.ToString() == "" || vv.ToString() == "0") && arrCatagory.Count > arrValues.Count)
                                {
                                    if (arrCatagory[arrValues.Count].ToString() == "" || arrCatagory[arrValues.Count].ToString() == "0")
                                    {
                                        //可能是饼图之类的图表 It’s probably pie chart or charts like
                                        ifAddDefaultArray = false;
                                        arrCatagory.RemoveAt(arrValues.Count);
                                    }
                                }

                                if (ifAddDefaultArray)
                                {
                                    // A blank value becomes null (a gap) in the not-plotted mode;
                                    // in any other mode it stays an empty string. A null cell
                                    // value is added as null unchanged.
                                    if (vv != null && string.IsNullOrEmpty(vv.ToString())) //为空时作为气泡一起显示。
                                    {
                                        if (displayBlanksAs == XlDisplayBlanksAs.xlNotPlotted)
                                        {
                                            vv = null;
                                        }
                                        else
                                        {
                                            vv = "";
                                        }
                                    }
                                    arrValues.Add(vv);
                                }
                            }
                        }
                    }
                }
            }
            //--如果是值对象
            else
            {
                vv = oNodeC.InnerText;
                if (flag == "catagory")
                {
                    arrCatagory.Add(vv);
                }
                else if(flag =="value")
                {
                    arrValues.Add(vv);
                }
            }
        }

        /// <summary>
        /// Builds the style from the FontStyle attribute by substring search, so "bold italic"
        /// gives Bold plus Italic. The search is case-sensitive: "Bold" with a capital letter is
        /// not recognised, and an empty or missing attribute gives Regular.
        /// </summary>
        private static FontStyle GetFontStyle(XmlElement fontNode)
        {
            FontStyle fs = FontStyle.Regular;

            string fontStyle = Util.GetXmlAttrStr(fontNode, "FontStyle", "");
            if (string.IsNullOrEmpty(fontStyle))
            {
                return fs;
            }

            if (fontStyle.IndexOf("bold") >= 0)
            {
                fs |= FontStyle.Bold;
            }
            if (fontStyle.IndexOf("italic") >= 0)
            {
                fs |= FontStyle.Italic;
            }
            if (fontStyle.IndexOf("underline") >= 0)
            {
                fs |= FontStyle.Underline;
            }

            return fs;
        }

        /// <summary>
        /// Converts an OWC chart type for older definitions, filling the table on first use; a type
        /// that is not a key throws KeyNotFoundException.
        /// </summary>
        public static XlChartType GetowCType2xlType(owcChartType owCType)
        {
            InitOwCType();
            return m_hOwcChartTypes[owCType];
        }

        /// <summary>
        /// Reverse lookup by scanning the table for the first entry whose value equals xlCType; an
        /// Excel type with no OWC counterpart yields clustered column.
        /// </summary>
        public static owcChartType GetxlType2owCType(XlChartType xlCType)
        {
            InitOwCType();
            foreach (var item in m_hOwcChartTypes.Keys)
            {
                if (m_hOwcChartTypes[item] == xlCType)
                {
                    return item;
                }
            }
            return owcChartType.chChartTypeColumnClustered;
        }

        /// <summary>
        /// Fills the table with 31 pairs the first time it is needed; the non-empty check makes
        /// later calls return at once. Adding a pair means adding a line here, and a duplicate key
        /// throws from Dictionary.Add.
        /// </summary>
        private static void InitOwCType()
        {
            if (m_hOwcChartTypes.Count > 0)
            {
                return;
            }

            m_hOwcChartTypes.Add(owcChartType.chChartTypeColumnClustered, XlChartType.xlColumnClustered);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeColumnStacked, XlChartType.xlColumnStacked);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeColumnStacked100, XlChartType.xlColumnStacked100);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeLine, XlChartType.xlLine);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeLineStacked, XlChartType.xlLineStacked);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeLineStacked100, XlChartType.xlLineStacked100);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeLineMarkers, XlChartType.xlLineMarkers);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeLineStackedMarkers, XlChartType.xlLineMarkersStacked);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeLineStacked100Markers, XlChartType.xlLIneMarkersStacked100);
            m_hOwcChartTypes.Add(owcChartType.chChartTypePie, XlChartType.xlPie);
            m_hOwcChartTypes.Add(owcChartType.chChartTypePieExploded, XlChartType.xlPieExploded);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeBarClustered, XlChartType.xlBarClustered);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeBarStacked, XlChartType.xlBarStacked);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeBarStacked100, XlChartType.xlBarStacked100);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeArea, XlChartType.xlArea);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeAreaStacked, XlChartType.xlAreaStacked);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeAreaStacked100, XlChartType.xlAreaStacked100);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeScatterMarkers, XlChartType.xlXYScatter);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeScatterLineMarkers, XlChartType.xlXYScatterLines);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeScatterLine, XlChartType.xlXYScatterLinesNoMarkers);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeScatterSmoothLineMarkers, XlChartType.xlXYScatterSmooth);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeScatterSmoothLine, XlChartType.xlXYScatterSmoothNoMarkers);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeStockHLC, XlChartType.xlStockHLC);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeStockOHLC, XlChartType.xlStockOHLC);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeDoughnut, XlChartType.xlDoughnut);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeDoughnutExploded, XlChartType.xlDoughnutExploded);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeBubble, XlChartType.xlBubble);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeRadarLine, XlChartType.xlRadar);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeRadarLineMarkers, XlChartType.xlRadarMarkers);
            m_hOwcChartTypes.Add(owcChartType.chChartTypeTree, XlChartType.xlTree);
            m_hOwcChartTypes.Add(owcChartType.chChartSunBurst, XlChartType.xlSunBurst);

        }
    }
}
