/*
 * Turns a loaded Spire.Xls workbook into one XML string for a web front end and hands it back
 * through the ref xml parameter of tmp_createWebContent. That method writes everything under a
 * WebContent root: sheet layout, per-sheet cell nodes, deduplicated styles and number formats,
 * formulas, conditional formats, data validations, autofilter columns, charts and pictures. Two
 * XML strings from the caller steer the export. The sheet list (sBk) supplies sheet ids by name,
 * and the field list (tabs) marks cell areas whose styles and formulas are recorded per field id.
 * Formulas are rewritten by fs_getSpec, which tokenizes them, replaces each reference with a
 * braced form, and records pa nodes holding relative text and pc nodes holding absolute bounds.
 * Every node is created through the shared moXML document. The rc counters and the row and column
 * limits in rowColCnt are reset by tmp_createWebContent, so the reference parsers rely on that
 * call having run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.VisualBasic;
using EsWeb.Utility.ESWebCore;
using Spire.Xls;
using Spire.Xls.Charts;
using Spire.Xls.Collections;
using Spire.Xls.Core;
using Spire.Xls.Core.Spreadsheet.Collections;

namespace EsWeb.Utility;

/// <summary>
/// Holds the state of one export run in fields: the workbook, the shared XmlDocument, the rc
/// counters and the row and column limits. tmp_createWebContent sets them before any helper runs,
/// and the helpers read them directly rather than through parameters.
/// </summary>
public class ModGetWebContent
{
    /// <summary>
    /// Line break appended after each message that the helpers add to errMsg.
    /// </summary>
    public string vbCrLf = "\r\n";
    /// <summary>
    /// Workbook being exported. It is assigned at the start of tmp_createWebContent and disposed at
    /// its end.
    /// </summary>
    public Workbook m_oXl;
    /// <summary>
    /// Creates every XmlElement this class builds. Several methods call LoadXml on it to parse
    /// input strings (sheet list, field list, sheet lookup), which replaces its content. The
    /// WebContent root is never appended to this document, so those reloads do not remove it.
    /// </summary>
    private XmlDocument moXML = new XmlDocument();
    /// <summary>
    /// Row and column limits of the worksheet, keyed "EntireColumn-Rows-Cnt" and
    /// "EntireRow-Columns-Cnt". They are filled in tmp_createWebContent and read by
    /// CellInterpreter, CellParse, CellParseRng and ColInterpreter to bound row and column numbers.
    /// Those parsers catch a missing key as a failed parse.
    /// </summary>
    private Dictionary<string, int> rowColCnt = new Dictionary<string, int>();

    /// <summary>
    /// When true, f_getCellBorders skips scanning a merged cell's edges for borders. It starts as
    /// false.
    /// </summary>
    private bool g_bIsWps;
    /// <summary>
    /// Running ids for rc nodes: mlRcI numbers the rc nodes of worksheet and field formulas, and
    /// mlRcV those of data-validation formulas. Both restart at 1 in tmp_createWebContent, so the
    /// ids are unique only within one export.
    /// </summary>
    private int mlRcI;
    private int mlRcV;

    /// <summary>
    /// Function names separated by pipes. fs_setSpec looks up a non-reference token as "|NAME|", so
    /// a whole name such as ESF_NEWID matches while a fragment of a name does not.
    /// </summary>
    private const string msFunc = "|ESF_NEWID|ESF_GETFLDVALUE|";
    /// <summary>
    /// Workbook default font name, written into each sheet's standard node by f_getSheetAttNode.
    /// </summary>
    private string msAttFont;
    /// <summary>
    /// Default font size in points. f_GetFont blanks a size that renders as "10pt", so fonts of
    /// this size carry no size attribute. f_getSheetAttNode writes the value as each sheet's font
    /// size.
    /// </summary>
    private const int cstAttFontSize = 10;
    private string xlVersion;

    /// <summary>
    /// Delimiter set for fs_getToken. The tokenizer tests one character at a time with InStr
    /// against this whole string. Each single character that occurs anywhere in it therefore ends a
    /// token, and the two-character entries act only through their single characters.
    /// </summary>
    private const string Mise = "|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |*=|=*|";

    public class PublicConst
    {
        public const string ESFunc10 = "ESFunc10.xla";
        /// <summary>
        /// Format strings that f_getCellFormat treats as the general format. The test is InStr, so
        /// any number format that occurs as a substring of this text, including the empty string,
        /// produces no st node.
        /// </summary>
        public const string m_sFormat = "General,G/通用格式";
    }

    public class XlConst
    {
        public const int AppType = 1;
        public const string m_sGeneral = "G/通用格式";
        public const string m_sDateFormat = "m/d/yyyy";
        public const string OfficeKey = @"Software\Microsoft\Office\";
        public const string AddinManager = @"\Excel\Add-in Manager";
        public const string Options = @"\Excel\Options";
        public const string sDateFormat = "";
    }

    /// <summary>
    /// Line style codes written to the style attribute of border nodes; LineStyleTypeDic picks one
    /// for each Spire line style. Several members share a value (1 and 4 each appear twice), so a
    /// code cannot be mapped back to a single name.
    /// </summary>
    public enum CESLineStyle
    {
        CESLineStyleNone = -4142,
        CESDouble = -4119,
        CESDot = -4118,
        CESDash = -4115,
        CESContinuous = 1,
        CESDashDot = 4,
        CESDashDotDot = 5,
        CESSlantDashDot = 13,
        CESMedium = -4138,
        CESHairline = 1,
        CESThin = 2,
        CESThick = 4
    }

    private enum Enum_ChartGroupType
    {
        AreaGroups = 1,
        BarGroups = 2,
        ColumnGroups = 3,
        DoughnutGroups = 4,
        LineGroups = 5,
        PieGroups = 6
    }

    /// <summary>
    /// One end of a parsed reference. r and c hold the absolute row and column. rtext and ctext
    /// hold the text stored in pa nodes: the plain number for an absolute part, or a signed offset
    /// from the formula cell such as "0", "+2" or "-1" for a relative part.
    /// </summary>
    private struct tArea
    {
        public int r;
        public int c;
        public string rtext;
        public string ctext;
    }

    /// <summary>
    /// Maps Spire data-label positions to the Position code written by f_GetChart_DataLabels2Xml,
    /// where Automatic shares Above's code. That method looks up only BestFit and Above.
    /// </summary>
    private static Dictionary<DataLabelPositionType, XlDataLabelPosition> PositionDic = new Dictionary<DataLabelPositionType, XlDataLabelPosition>
    {
        { DataLabelPositionType.Above, XlDataLabelPosition.xlLabelPositionAbove },
        { DataLabelPositionType.Automatic, XlDataLabelPosition.xlLabelPositionAbove },
        { DataLabelPositionType.Below, XlDataLabelPosition.xlLabelPositionBelow },
        { DataLabelPositionType.BestFit, XlDataLabelPosition.xlLabelPositionBestFit },
        { DataLabelPositionType.Center, XlDataLabelPosition.xlLabelPositionCenter },
        { DataLabelPositionType.Inside, XlDataLabelPosition.xlLabelPositionInsideEnd },
        { DataLabelPositionType.Left, XlDataLabelPosition.xlLabelPositionLeft },
        { DataLabelPositionType.Moved, XlDataLabelPosition.xlLabelPositionCustom },
        { DataLabelPositionType.Outside, XlDataLabelPosition.xlLabelPositionOutsideEnd },
        { DataLabelPositionType.Right, XlDataLabelPosition.xlLabelPositionRight }
    };

    /// <summary>
    /// Maps Spire border line styles to the codes written by f_getCellBorder, with several Spire
    /// styles collapsing to one code. It is read through the indexer, so a style missing from the
    /// table throws KeyNotFoundException.
    /// </summary>
    private static Dictionary<LineStyleType, CESLineStyle> LineStyleTypeDic = new Dictionary<LineStyleType, CESLineStyle>
    {
        { LineStyleType.None, CESLineStyle.CESLineStyleNone },
        { LineStyleType.Thin, CESLineStyle.CESThin },
        { LineStyleType.Medium, CESLineStyle.CESMedium },
        { LineStyleType.Dashed, CESLineStyle.CESDash },
        { LineStyleType.Dotted, CESLineStyle.CESDot },
        { LineStyleType.Thick, CESLineStyle.CESDashDot },
        { LineStyleType.Double, CESLineStyle.CESDouble },
        { LineStyleType.Hair, CESLineStyle.CESContinuous },
        { LineStyleType.MediumDashed, CESLineStyle.CESDash },
        { LineStyleType.DashDot, CESLineStyle.CESDashDot },
        { LineStyleType.MediumDashDot, CESLineStyle.CESDashDot },
        { LineStyleType.DashDotDot, CESLineStyle.CESDashDotDot },
        { LineStyleType.MediumDashDotDot, CESLineStyle.CESDashDotDot },
        { LineStyleType.SlantedDashDot, CESLineStyle.CESSlantDashDot }
    };

    /// <summary>
    /// Maps Spire chart types to the ChartType code written for charts and series.
    /// f_getChart_Chart2Xml and f_GetChart_SeriesProp2Xml read it through the indexer without a try
    /// block. A type missing here therefore throws KeyNotFoundException out of
    /// tmp_createWebContent.
    /// </summary>
    private static Dictionary<ExcelChartType, XlChartType> SpireChartTypeDic = new Dictionary<ExcelChartType, XlChartType>
    {
                { ExcelChartType.ColumnClustered, XlChartType.xlColumnClustered },
                { ExcelChartType.ColumnStacked, XlChartType.xlColumnStacked },
                { ExcelChartType.Column100PercentStacked, XlChartType.xlColumnStacked100 },
                { ExcelChartType.Column3DClustered, XlChartType.xl3DColumnClustered },
                { ExcelChartType.Column3DStacked, XlChartType.xl3DColumnStacked },
                { ExcelChartType.Column3D100PercentStacked, XlChartType.xl3DColumnStacked100 },
                { ExcelChartType.Column3D, XlChartType.xl3DColumn },
                { ExcelChartType.BarClustered, XlChartType.xlBarClustered },
                { ExcelChartType.BarStacked, XlChartType.xlBarStacked },
                { ExcelChartType.Bar100PercentStacked, XlChartType.xlBarStacked100 },
                { ExcelChartType.Bar3DClustered, XlChartType.xl3DBarClustered },
                { ExcelChartType.Bar3DStacked, XlChartType.xl3DBarStacked },
                { ExcelChartType.Bar3D100PercentStacked, XlChartType.xl3DBarStacked100 },
                { ExcelChartType.Line, XlChartType.xlLine },
                { ExcelChartType.LineStacked, XlChartType.xlLineStacked },
                { ExcelChartType.Line100PercentStacked, XlChartType.xlLineStacked100 },
                { ExcelChartType.LineMarkers, XlChartType.xlLineMarkers },
                { ExcelChartType.LineMarkersStacked, XlChartType.xlLineMarkersStacked },
                { ExcelChartType.LineMarkers100PercentStacked, XlChartType.xlLIneMarkersStacked100 },
                { ExcelChartType.Line3D, XlChartType.xl3DLine },
                { ExcelChartType.Pie, XlChartType.xlPie },
                { ExcelChartType.Pie3D, XlChartType.xl3Dpie },
                { ExcelChartType.PieOfPie, XlChartType.xlPieOfPie },
                { ExcelChartType.PieExploded, XlChartType.xlPieExploded },
                { ExcelChartType.PieBar, XlChartType.xlBarOfPie },
                { ExcelChartType.ScatterMarkers, XlChartType.xlXYScatter },
                { ExcelChartType.ScatterSmoothedLineMarkers, XlChartType.xlXYScatterSmooth },
                { ExcelChartType.ScatterSmoothedLine, XlChartType.xlXYScatterSmoothNoMarkers },
                { ExcelChartType.ScatterLineMarkers, XlChartType.xlColumnClustered },
                { ExcelChartType.ScatterLine, XlChartType.xlXYScatterLines },
                { ExcelChartType.Area, XlChartType.xlArea },
                { ExcelChartType.AreaStacked, XlChartType.xlAreaStacked },
                { ExcelChartType.Area3D, XlChartType.xl3DArea },
                { ExcelChartType.Area3DStacked, XlChartType.xl3DAreaStacked },
                { ExcelChartType.Area3D100PercentStacked, XlChartType.xl3DAreaStacked100 },
                { ExcelChartType.Doughnut, XlChartType.xlDoughnut },
                { ExcelChartType.DoughnutExploded, XlChartType.xlDoughnutExploded },
                { ExcelChartType.Radar, XlChartType.xlRadar },
                { ExcelChartType.RadarMarkers, XlChartType.xlRadarMarkers },
                { ExcelChartType.RadarFilled, XlChartType.xlRadarFilled },
                { ExcelChartType.Surface3D, XlChartType.xlSurface },
                { ExcelChartType.Surface3DNoColor, XlChartType.xlSurfaceWireframe },
                { ExcelChartType.SurfaceContour, XlChartType.xlSurfaceTopView },
                { ExcelChartType.SurfaceContourNoColor, XlChartType.xlSurfaceTopViewWireframe },
                { ExcelChartType.Bubble, XlChartType.xlBubble },
                { ExcelChartType.Bubble3D, XlChartType.xlBubble3DEffect },
                { ExcelChartType.StockHighLowClose, XlChartType.xlStockHLC },
                { ExcelChartType.StockOpenHighLowClose, XlChartType.xlStockOHLC },
                { ExcelChartType.StockVolumeHighLowClose, XlChartType.xlStockVHLC },
                { ExcelChartType.StockVolumeOpenHighLowClose, XlChartType.xlStockVOHLC },
                { ExcelChartType.CylinderBarClustered, XlChartType.xlCylinderBarClustered },
                { ExcelChartType.CylinderStacked, XlChartType.xlCylinderBarStacked },
                { ExcelChartType.Cylinder100PercentStacked, XlChartType.xlCylinderBarStacked100 },
                { ExcelChartType.ConeBarStacked, XlChartType.xlConeBarStacked },
                { ExcelChartType.CylinderBar100PercentStacked, XlChartType.xlConeBarStacked100 },
                { ExcelChartType.Cylinder3DClustered, XlChartType.xlColumnClustered },
                { ExcelChartType.ConeClustered, XlChartType.xlConeCol },
                { ExcelChartType.ConeStacked, XlChartType.xlColumnClustered },
                { ExcelChartType.Cone100PercentStacked, XlChartType.xlConeColStacked100 },
                { ExcelChartType.ConeBarClustered, XlChartType.xlConeCol },
                { ExcelChartType.ConeBar100PercentStacked, XlChartType.xlConeBarStacked100 },
                { ExcelChartType.Cone3DClustered, XlChartType.xlColumnClustered },
                { ExcelChartType.PyramidClustered, XlChartType.xlPyramidColClustered },
                { ExcelChartType.PyramidStacked, XlChartType.xlPyramidColStacked },
                { ExcelChartType.Pyramid100PercentStacked, XlChartType.xlPyramidColStacked100 },
                { ExcelChartType.PyramidBarClustered, XlChartType.xlPyramidBarClustered },
                { ExcelChartType.PyramidBarStacked, XlChartType.xlPyramidBarStacked },
                { ExcelChartType.PyramidBar100PercentStacked, XlChartType.xlPyramidBarStacked100 },
                { ExcelChartType.Pyramid3DClustered, XlChartType.xlPyramidCol },
                { ExcelChartType.CombinationChart, XlChartType.xlColumnClustered }
    };

    /// <summary>
    /// Operator codes for conditional formats. They are looked up only when a condition's
    /// FormatType is CellValue.
    /// </summary>
    private static Dictionary<ComparisonOperatorType, XlFormatConditionOperator> OperatorDict = new Dictionary<ComparisonOperatorType, XlFormatConditionOperator>
    {
        { ComparisonOperatorType.Between, XlFormatConditionOperator.xlBetween },
        { ComparisonOperatorType.Equal, XlFormatConditionOperator.xlEqual },
        { ComparisonOperatorType.Greater, XlFormatConditionOperator.xlGreater },
        { ComparisonOperatorType.GreaterOrEqual, XlFormatConditionOperator.xlGreaterEqual },
        { ComparisonOperatorType.Less, XlFormatConditionOperator.xlLess },
        { ComparisonOperatorType.LessOrEqual, XlFormatConditionOperator.xlLessEqual },
        { ComparisonOperatorType.NotBetween, XlFormatConditionOperator.xlNotBetween },
        { ComparisonOperatorType.NotEqual, XlFormatConditionOperator.xlNotEqual }
    };

    /// <summary>
    /// The same operator codes for data validation. f_getDataValidation reads them inside its try
    /// block, so a missing operator drops that cell's validation entry.
    /// </summary>
    private static Dictionary<ValidationComparisonOperator, XlFormatConditionOperator> Operator2Dict = new Dictionary<ValidationComparisonOperator, XlFormatConditionOperator>
    {
        { ValidationComparisonOperator.Between, XlFormatConditionOperator.xlBetween },
        { ValidationComparisonOperator.Equal, XlFormatConditionOperator.xlEqual },
        { ValidationComparisonOperator.Greater, XlFormatConditionOperator.xlGreater },
        { ValidationComparisonOperator.GreaterOrEqual, XlFormatConditionOperator.xlGreaterEqual },
        { ValidationComparisonOperator.Less, XlFormatConditionOperator.xlLess },
        { ValidationComparisonOperator.LessOrEqual, XlFormatConditionOperator.xlLessEqual },
        { ValidationComparisonOperator.NotBetween, XlFormatConditionOperator.xlNotBetween },
        { ValidationComparisonOperator.NotEqual, XlFormatConditionOperator.xlNotEqual }
    };

    #region Main

    /// <summary>
    /// Builds the whole WebContent XML for oXl, and the order of steps matters. Sheet attributes
    /// come first and load sBk into moXML, then the empty container nodes are added, then the field
    /// list from tabs is processed. A pass over every cell of each sheet follows, and charts,
    /// pictures and formula depth come last. Failures inside the cell loop end up in errMsg, while
    /// exceptions elsewhere propagate to the caller. It returns true when it completes.
    /// </summary>
    public bool tmp_createWebContent(ref string xml, string sBk, string tabs, string sPath, ref string errMsg, Workbook oXl)
    {
        m_oXl = oXl;
        Worksheet oSh = null;
        XmlElement tabsXml = null;
        XmlElement sheetsNode = null;
        int r1;
        int c1;
        int sFldId;

        string v = "";

        // Saves the caller's culture and switches to en-US so numbers and dates written with
        // ToString share one format. The saved culture is restored just before the method returns.
        CultureInfo cultrure = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");

        xlVersion = m_oXl.Version.ToString();

        #region

        //prepare root elements of web content
        var root = moXML.CreateElement("WebContent");
        // The culture attribute therefore always reads en-US.
        root.SetAttribute("culture", Thread.CurrentThread.CurrentCulture.Name);
        int activeSheetIdx = m_oXl.ActiveSheetIndex;
        m_oXl.ActiveSheet.Select();
        // A1 of the active sheet is the reference point, so lActR and lActC are 1. The
        // displacement handed to the conditional-format readers is then c.Row - 1 and c.Column -
        // 1, for example 4 and 2 for cell C5.
        var oActCell = m_oXl.ActiveSheet.Range["A1"];
        var lActR = oActCell.Row;
        var lActC = oActCell.Column;
        Util.SetAttribute(root, "mw", 1);
        root.SetAttribute("ver", "1.1");

        //prepare root child elements of web content
        msAttFont = m_oXl.DefaultFontName;
        // Loads sBk into moXML and adds layout attributes to its sh nodes. With an empty sBk it
        // returns without setting sheetsNode, so no sheet list is appended.
        f_getSheetsAtt(ref sheetsNode, sBk, ref errMsg);
        if (sheetsNode != null)
        {
            root.AppendChild(sheetsNode);
        }

        // Empty containers appended in a fixed order and filled later through ref parameters. cs
        // holds per-sheet cells, fs formulas, sts number formats, css styles, fcsall and ifsts
        // conditional formats, and dvsall validations.
        var csNode1 = moXML.CreateElement("cs");
        root.AppendChild(csNode1);

        var fsNode1 = moXML.CreateElement("fs");
        root.AppendChild(fsNode1);

        var stsNode1 = moXML.CreateElement("sts");
        root.AppendChild(stsNode1);

        var chartsNode1 = moXML.CreateElement("charts");
        root.AppendChild(chartsNode1);

        var cssNode1 = moXML.CreateElement("css");
        root.AppendChild(cssNode1);

        var fcsAllNode1 = moXML.CreateElement("fcsall");
        root.AppendChild(fcsAllNode1);

        var picsNode1 = moXML.CreateElement("pics");
        root.AppendChild(picsNode1);

        var ifstsNode1 = moXML.CreateElement("ifsts");
        root.AppendChild(ifstsNode1);

        var dvsAllNode1 = moXML.CreateElement("dvsall");
        root.AppendChild(dvsAllNode1);

        var optionsNode1 = moXML.CreateElement("options");
        root.AppendChild(optionsNode1);

        var autoFilterNode1 = moXML.CreateElement("autofilter");
        root.AppendChild(autoFilterNode1);

        // The rc id counters restart here, so each call numbers its formula positions from 1.
        mlRcI = 1;
        mlRcV = 1;
        f_GetOptions(ref optionsNode1);

        // Cached limits for the reference parsers: the number of rows in column A's entire column
        // and of columns in row 1's entire row on the active sheet.
        rowColCnt = new Dictionary<string, int>();
        rowColCnt.Add("EntireColumn-Rows-Cnt", m_oXl.ActiveSheet.Range[1, 1].EntireColumn.Rows.Count());
        rowColCnt.Add("EntireRow-Columns-Cnt", m_oXl.ActiveSheet.Range[1, 1].EntireRow.Columns.Count());
        //创建已加工xml结构
        if (!string.IsNullOrEmpty(tabs))
        {
            // tabs is the field list. Its t elements carry the sheet number (sh) and the fetch
            // style (s), and each f child gives a field id (i) and its area r1,c1 to r2,c2.
            // Loading it replaces moXML's content, but tabsXml stays referenced and is later
            // passed to CellInFld and the 2007 condition reader.
            moXML.LoadXml(tabs);
            tabsXml = moXML.DocumentElement;
            foreach (XmlElement elsX in tabsXml.ChildNodes)
            {
                int sheetIndex = Util.GetAttributeInt(elsX, "sh", 0);
                // sh is 1-based, hence the minus one.
                oSh = m_oXl.Worksheets[sheetIndex - 1];
                int tStyle = Util.GetAttributeInt(elsX, "s", 0);
                foreach (XmlElement infx in elsX.ChildNodes)
                {
                    r1 = Util.GetAttributeInt(infx, "r2", 0);
                    c1 = Util.GetAttributeInt(infx, "c2", 0);
                    // Style and number format are read from the bottom-right cell of the field
                    // area (r2,c2). The resulting css id is stored back on the f element as its xl
                    // attribute.
                    CellRange oCell = oSh.Range[r1, c1];
                    sFldId = Util.GetAttributeInt(infx, "i", 0);
                    f_getCellCss(ref oCell, ref v, ref cssNode1, ref errMsg, sFldId, 0, null);
                    infx.SetAttribute("xl", v);//格式
                    f_getCellFormat(oCell, ref stsNode1, sFldId, null);
                    // Style 1 fields contribute only the formula of their top-left cell. Every
                    // other style walks the area in f_getFormula_fld.
                    if (tStyle == 1)
                    {
                        oCell = oSh.Range[Util.GetAttributeInt(infx, "r1", 0), Util.GetAttributeInt(infx, "c1", 0)];
                        if (oCell.HasFormula)
                        {
                            f_getFormula_cell(sheetIndex, oCell, ref fsNode1, ref errMsg);
                        }
                    }
                    else
                    {
                        f_getFormula_fld(oSh, infx, tStyle, ref fsNode1, ref errMsg);
                    }
                }
            }
        }

        bool matchTabsCell;
        bool isRowFormatConditions;

        // Second pass over every cell of each sheet's used area, passing the sheet number on as sc
        // + 1.
        for (int sc = 0; sc < m_oXl.Worksheets.Count; sc++)
        {
            oSh = m_oXl.Worksheets[sc];

            // Only the exact name _workflow is skipped here, whereas f_getSheetsAtt compares the
            // name in lower case.
            if (oSh.Name == "_workflow")
                continue;

            int pos = oSh.Index;
            // Each sheet gets one cssh node, numbered by its Index plus one, and its cell nodes
            // are appended to it.
            XmlElement csshRootNode = moXML.CreateElement("cssh");
            csNode1.AppendChild(csshRootNode);
            Util.SetAttribute(csshRootNode, "i", pos + 1);
            CellRange oUsedRange = oSh.AllocatedRange;
            // A sheet whose last row or column reaches the worksheet maximum (1048576 rows, 16384
            // columns) keeps an empty cssh node. It contributes no cells, formulas, conditional
            // formats or autofilter output.
            if (oSh.LastRow != 1048576 && oSh.LastColumn != 16384)
            {
                bool lRows = oSh.Rows.Count() == oUsedRange.Rows.Count();
                bool lColumns = oSh.Columns.Count() == oUsedRange.Columns.Count();

                // The scan area is re-anchored at A1 and ends at Row plus row count, which is one
                // row past the allocated range unless lRows is true; columns follow the same rule.
                // Example: allocated C3:E10 with lRows and lColumns false gives A1:F11.
                oUsedRange = oSh.Range[1, 1, oUsedRange.Row + oUsedRange.Rows.Count() - (lRows ? 1 : 0), oUsedRange.Column + oUsedRange.Columns.Count() - (lColumns ? 1 : 0)];
                foreach (CellRange c in oUsedRange)
                {
                    matchTabsCell = false;
                    isRowFormatConditions = false;
                    try
                    {
                        // A cell whose Value is blank but whose Value2 holds something other than
                        // empty or 0 is still processed, even on a hidden sheet.
                        if (string.IsNullOrWhiteSpace(c.Value) && StringExtensions.TrimNull(c.Value2) != "" && c.Value2.ToString() != "0")
                        {
                            isRowFormatConditions = true;
                        }

                        // On a visible sheet every cell goes to f_createCellNode; on a hidden
                        // sheet only merged cells, formula cells and the case above do.
                        // matchTabsCell comes back true for a field cell that f_createCellNode
                        // handled, and v receives the css id it computed.
                        if ((oSh.Visibility == WorksheetVisibility.Visible || c.HasMerged || c.HasFormula) || isRowFormatConditions)
                        {
                            f_createCellNode(sc + 1, c, ref csshRootNode, ref cssNode1, ref matchTabsCell, tabsXml, ref errMsg, ref v);
                        }

                        // Formulas of field cells are left to the field-list pass above, so only
                        // cells outside fields have their formula written here.
                        if (c.HasFormula && !matchTabsCell)
                        {
                            f_getFormula_cell(sc + 1, c, ref fsNode1, ref errMsg);
                        }

                        // Conditional formats are read only on visible sheets and only for cells
                        // that are not part of a merge.
                        if (oSh.Visibility == WorksheetVisibility.Visible && oSh.ConditionalFormats.Count > 0 && !c.HasMerged)
                        {
                            // The sheet is activated before its conditional formats are read and
                            // its index is remembered, so activation happens once per sheet rather
                            // than once per cell.
                            if (pos != activeSheetIdx)
                            {
                                oSh.Activate();
                                activeSheetIdx = oSh.Index;

                                var oCellA1 = m_oXl.ActiveSheet.Range["A1"];
                                lActR = oCellA1.Row;
                                lActC = oCellA1.Column;
                            }

                            foreach (XlsConditionalFormats conditionalFormatsSingle in oSh.ConditionalFormats)
                            {
                                // A format collection applies when its address, expanded to cells,
                                // contains this cell's local address. Every matching collection
                                // produces its own fcs node.
                                if (oSh.Range[conditionalFormatsSingle.Address].CellList.FirstOrDefault(o => o.RangeAddressLocal == c.RangeAddressLocal) != null)
                                {
                                    // Excel 97-2003 workbooks use the older reader. All other
                                    // versions go through f_getFormatConditions2007, which also
                                    // records number formats of field cells in ifsts.
                                    if (m_oXl.Version == ExcelVersion.Version97to2003)
                                    {
                                        f_getFormatConditions(sc + 1, c, v, ref fcsAllNode1, ref cssNode1, c.Row - lActR, c.Column - lActC, ref errMsg, conditionalFormatsSingle);
                                    }
                                    else
                                    {
                                        f_getFormatConditions2007(sc + 1, c, v, ref fcsAllNode1, ref cssNode1, ref ifstsNode1, ref tabsXml, c.Row - lActR, c.Column - lActC, ref errMsg, conditionalFormatsSingle);
                                    }
                                }
                            }
                        }

                        // Validation is exported only for cells inside a field.
                        if (matchTabsCell && f_CellHasValidation(c))
                        {
                            f_getDataValidation(sc + 1, c, ref dvsAllNode1, ref errMsg);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one cell replaces errMsg with its message and the loop
                        // moves on. Only the last such message survives unless later helpers
                        // append to it.
                        errMsg = ex.Message;
                    }
                }

                // A filter address of R1C1 is treated as no autofilter.
                if (oSh.AutoFilters.AddressR1C1 != "R1C1")
                {
                    var CA = oSh.AutoFilters.Range;
                    var filterCol = "";
                    // Walks the filter range's columns, skipping zero-width ones, and takes the
                    // cell at the same position in CellList.
                    for (var i1 = 0; i1 < CA.Columns.Count(); i1++)
                    {
                        if (CA.Columns[i1].ColumnWidth != 0)
                        {
                            var thisCol = CA.CellList[i1].MergeArea != null ? CA.CellList[i1].MergeArea.Column : CA.CellList[i1].Column;
                            // filterCol is a comma-separated list of the columns already written.
                            // A header merged across several columns therefore yields one sh node
                            // at the merge's first column.
                            if (!Pubfunc.ItemExists(thisCol.ToString(), filterCol, ","))
                            {
                                XmlElement fsNode = moXML.CreateElement("sh");
                                autoFilterNode1.AppendChild(fsNode);
                                Util.SetAttribute(fsNode, "i", sc + 1);
                                Util.SetAttribute(fsNode, "r", CA.Row);
                                Util.SetAttribute(fsNode, "c", thisCol);
                            }

                            Pubfunc.f_appItemToList(thisCol.ToString(), ref filterCol, ",", false);
                        }
                    }
                }
            }
        }

        #endregion

        #region Charts & Pics

        // Charts and pictures are read after the cell pass. Series references are resolved to
        // sheet ids through sBk.
        f_GetCharts(ref chartsNode1, sBk, ref errMsg);
        f_GetPics(ref picsNode1, sBk, sPath, ref errMsg);

        #endregion

        #region FS---- calculate deepth

        if (fsNode1.HasChildNodes)
        {
            // Formula depth is computed by modCalFormulaDeep over the collected fm nodes, and only
            // when at least one formula was found.
            modCalFormulaDeep.f_calculateFsDeepth(ref fsNode1, errMsg);
        }

        #endregion

        xml = root.OuterXml;
        // The workbook is disposed here, so oXl is unusable once this method returns.
        m_oXl.Dispose();
        Thread.CurrentThread.CurrentCulture = cultrure;
        return true;
    }

    #endregion Main

    /// <summary>
    /// Writes options/view/window with the active sheet's DisplayZeros flag as the text True or
    /// False.
    /// </summary>
    private bool f_GetOptions(ref XmlElement options)
    {
        XmlElement root, el;
        root = moXML.CreateElement("view");
        options.AppendChild(root);
        el = moXML.CreateElement("window");
        root.AppendChild(el);
        el.SetAttribute("DisplayZeros", m_oXl.ActiveSheet.IsDisplayZeros.ToString());
        return true;
    }

    /// <summary>
    /// Reads HasDataValidation and treats any exception from it as no validation.
    /// </summary>
    private bool f_CellHasValidation(CellRange Target)
    {
        try
        {
            return Target.HasDataValidation;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 获取单元格的“数据有效性”配置
    /// </summary>
    /// <param name="sheetId">当前sheet的ID</param>
    /// <param name="c">数据有效性所在的单元格</param>
    /// <param name="dvsAllNode">用于存储有效性设置的xmlnode</param>
    /// <param name="errMsg">错误消息</param>
    private void f_getDataValidation(int sheetId, CellRange c, ref XmlElement dvsAllNode, ref string errMsg)
    {
        // Exports the single validation rule of one cell as a dvs node holding dv (with fm
        // children) and rng. Only the top-left cell of a merge is handled, and a rule with
        // AllowType Any writes nothing. The dvs node is attached to dvsAllNode only after both
        // formulas are processed, so a failure anywhere drops the whole entry through the empty
        // catch.
        if (c.MergeArea != null)
        {
            // 合并单元格，排除非第一个单元格
            if (c.Row > c.MergeArea.Row || c.Column > c.MergeArea.Column)
            {
                return;
            }
        }
        try
        {
            // 获取单元格的“数据有效性”设置
            var oDv = c.DataValidation;

            // 判断不包含有效性，排除
            if (oDv.AllowType == CellDataType.Any)
            {
                return;
            }

            XmlElement dvsNode = moXML.CreateElement("dvs");
            XmlElement rng;
            XmlElement dv;
            XmlElement fmNode;
            XmlElement txtNode;
            XmlElement rcNode;

            // 验证单元格的位置
            int r1 = c.Row;
            int c1 = c.Column;

            rng = moXML.CreateElement("rng");
            dv = moXML.CreateElement("dv");
            dvsNode.AppendChild(dv);

            // 每个单元格只可能有一条验证规则，设置属性为1
            dv.SetAttribute("i", "1");

            // 规则有效性0为任何，1为整数，2为十进制，3为序列，4为日期，5为时间，6为文本长度，7为自定义；
            Util.SetAttribute(dv, "t", (int)oDv.AllowType);
            Util.SetAttribute(dv, "op", (int)Operator2Dict[oDv.CompareOperator]);
            // 设置“输入提示”的标题和内容
            if (oDv.ShowInput)
            {
                dv.SetAttribute("it", oDv.InputTitle);
                dv.SetAttribute("im", oDv.InputMessage);
            }

            // 设置“错误提示”的相关设置
            if (oDv.ShowError)
            {
                Util.SetAttribute(dv, "as", (int)oDv.AlertStyle);
                dv.SetAttribute("et", oDv.ErrorTitle);
                dv.SetAttribute("em", oDv.ErrorMessage);
            }

            //忽略空值
            dv.SetAttribute("ib", oDv.IgnoreBlank.ToString());
            //设置输入提示
            dv.SetAttribute("si", oDv.ShowInput.ToString());
            //设置错误提示
            dv.SetAttribute("se", oDv.ShowError.ToString());

            string sFm;

            // Each formula becomes an fm node with t 1 or 2. It holds the raw text in txt, an rc
            // node pinned to this single cell, the rewritten references in pas, and the rewritten
            // formula in txt1.
            if (oDv.Formula1 != "")
            {
                sFm = oDv.Formula1;

                // 创建fm节点
                fmNode = moXML.CreateElement("fm");
                dv.AppendChild(fmNode);
                Util.SetAttribute(fmNode, "t", 1);
                Util.SetAttribute(fmNode, "sh", sheetId);

                // 完整的验证公式
                txtNode = moXML.CreateElement("txt");
                fmNode.AppendChild(txtNode);
                txtNode.InnerText = sFm;

                // 规格说明的公式上下文
                txtNode = moXML.CreateElement("rcs");
                fmNode.AppendChild(txtNode);
                rcNode = moXML.CreateElement("rc");
                txtNode.AppendChild(rcNode);
                Util.SetAttribute(rcNode, "sh", sheetId);
                // Validation rc ids come from mlRcV, a counter separate from the one used for
                // worksheet formulas.
                Util.SetAttribute(rcNode, "i", mlRcV);
                mlRcV++;
                Util.SetAttribute(rcNode, "r1", r1);
                Util.SetAttribute(rcNode, "c1", c1);
                Util.SetAttribute(rcNode, "r2", r1);
                Util.SetAttribute(rcNode, "c2", c1);

                // 规格说明集合节点
                txtNode = moXML.CreateElement("pas");
                fmNode.AppendChild(txtNode);

                // 去除公式的开头的等号
                if (sFm != "" && sFm.StartsWith("="))
                {
                    sFm = sFm.Substring(1);
                }
                // 公式两端添加逗号
                sFm = "," + sFm + ",";
                // The surrounding commas give the first and last token a delimiter on both sides;
                // fs_setSpec includes those delimiters in its replacement, and they are cut off
                // afterwards. Example: =A1*2 becomes ,A1*2, then ,{A1}*2, and txt1 ends up as
                // {A1}*2, with isValidate true so function names set no t mark.
                fs_getSpec(ref sFm, txtNode, rcNode, sheetId, r1, c1, ref errMsg, 0, 0, true);
                // 移除两端的逗号
                sFm = sFm.Substring(1, sFm.Length - 2);

                // 验证公式设置完成
                txtNode = moXML.CreateElement("txt1");
                fmNode.AppendChild(txtNode);
                txtNode.InnerText = sFm;
            }

            // The second formula is tested with IsNullOrWhiteSpace while the first is only
            // compared with the empty string.
            if (!string.IsNullOrWhiteSpace(oDv.Formula2))
            {
                sFm = oDv.Formula2;

                // 创建fm节点
                fmNode = moXML.CreateElement("fm");
                dv.AppendChild(fmNode);
                Util.SetAttribute(fmNode, "t", 2);// 2代表第二个验证公式
                Util.SetAttribute(fmNode, "sh", sheetId);

                // 完整的验证公式
                txtNode = moXML.CreateElement("txt");
                fmNode.AppendChild(txtNode);
                txtNode.InnerText = sFm;

                // 规格说明的公式上下文
                txtNode = moXML.CreateElement("rcs");
                fmNode.AppendChild(txtNode);
                rcNode = moXML.CreateElement("rc");
                txtNode.AppendChild(rcNode);
                Util.SetAttribute(rcNode, "sh", sheetId);
                Util.SetAttribute(rcNode, "i", mlRcV);
                mlRcV++;
                Util.SetAttribute(rcNode, "r1", r1);
                Util.SetAttribute(rcNode, "c1", c1);
                Util.SetAttribute(rcNode, "r2", r1);
                Util.SetAttribute(rcNode, "c2", c1);

                // 规格说明集合节点
                txtNode = moXML.CreateElement("pas");
                fmNode.AppendChild(txtNode);

                // 去除公式的开头的等号
                if (!string.IsNullOrWhiteSpace(sFm) && sFm.StartsWith("="))
                {
                    sFm = sFm.Substring(1);
                }

                // 公式两端添加逗号
                sFm = "," + sFm + ",";
                fs_getSpec(ref sFm, txtNode, rcNode, sheetId, r1, c1, ref errMsg, 0, 0, true);
                // 移除两端的逗号
                sFm = sFm.Substring(1, sFm.Length - 2);

                // 验证公式设置完成
                txtNode = moXML.CreateElement("txt1");
                fmNode.AppendChild(txtNode);
                txtNode.InnerText = sFm;
            }

            //添加dvs节点到dvsAllNode
            dvsAllNode.AppendChild(dvsNode);
            // rng is appended after dv, so the dvs node lists the rule first and the one-cell
            // range last.
            dvsNode.AppendChild(rng);

            //设置rng属性值
            Util.SetAttribute(rng, "sh", sheetId);
            Util.SetAttribute(rng, "r1", r1);
            Util.SetAttribute(rng, "c1", c1);
            Util.SetAttribute(rng, "r2", r1);
            Util.SetAttribute(rng, "c2", c1);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Reader for Excel 97-2003 files. It writes one fcs node per matching format collection, for a
    /// plain cell or the top-left cell of a merge. Unlike the 2007 reader it attaches fcs before
    /// the loop, so an fcs keeps its rng even when reading a condition fails.
    /// </summary>
    private void f_getFormatConditions(int sheetId, CellRange c, string oldXlId, ref XmlElement fcsAllNode, ref XmlElement cssNode, int displaceR, int displaceC, ref string errMsg, XlsConditionalFormats ConditionalFormats)
    {
        if (c.MergeArea != null)
        {
            if (c.Row > c.MergeArea.Row || c.Column > c.MergeArea.Column)
            {
                return;
            }
        }
        XmlElement fcNode;
        XmlElement rng;
        XmlElement fm;
        int i;
        string sCssXlId = "";
        try
        {
            fcNode = moXML.CreateElement("fcs");
            fcsAllNode.AppendChild(fcNode);
            // Merged cells are reported at the merge's top-left corner.
            int r1 = c.MergeArea != null ? c.MergeArea.Row : c.Row;
            int c1 = c.MergeArea != null ? c.MergeArea.Column : c.Column;
            rng = moXML.CreateElement("rng");
            fcNode.AppendChild(rng);
            Util.SetAttribute(rng, "sh", sheetId);
            Util.SetAttribute(rng, "r1", r1);
            Util.SetAttribute(rng, "c1", c1);
            Util.SetAttribute(rng, "r2", r1);
            Util.SetAttribute(rng, "c2", c1);
            // xl holds the css id that f_createCellNode produced for this cell's own style.
            rng.SetAttribute("xl", oldXlId);
            for (i = 0; i < ConditionalFormats.Count; i++)
            {
                sCssXlId = "";
                IConditionalFormat pConditon = ConditionalFormats[i];
                fm = moXML.CreateElement("fc");
                fcNode.AppendChild(fm);
                // The condition index i is 0-based within the collection.
                Util.SetAttribute(fm, "i", i);
                Util.SetAttribute(fm, "type", (int)pConditon.FormatType);
                if (pConditon.FormatType == ConditionalFormatType.CellValue)
                {
                    Util.SetAttribute(fm, "op", (int)OperatorDict[pConditon.Operator]);
                }

                CellRange c2 = c.MergeArea != null ? c.MergeArea : c;
                // useBy 1 builds the css from the condition's fill, font and borders. When the
                // resulting key is all blank, sCssXlId stays empty and no xl attribute is set.
                f_getCellCss(ref c2, ref sCssXlId, ref cssNode, ref errMsg, 0, 1, pConditon);
                if (sCssXlId != "")
                {
                    fm.SetAttribute("xl", sCssXlId);
                }
                #region 有多少个公式

                // The first formula is kept for every format type; the second only for Between and
                // NotBetween.
                if (pConditon.FirstFormula != "")
                {
                    XmlElement fmNode;
                    fmNode = moXML.CreateElement("fm");
                    fm.AppendChild(fmNode);
                    Util.SetAttribute(fmNode, "i", 1);
                    f_getFormula_fmt(c, fmNode, pConditon.FirstFormula, sheetId, r1, c1, displaceR, displaceC, ref errMsg);
                }

                if (pConditon.FormatType == ConditionalFormatType.CellValue)
                {
                    if (pConditon.Operator == ComparisonOperatorType.Between || pConditon.Operator == ComparisonOperatorType.NotBetween)
                    {
                        if (pConditon.SecondFormula != "")
                        {
                            XmlElement fmNode;
                            fmNode = moXML.CreateElement("fm");
                            fm.AppendChild(fmNode);
                            Util.SetAttribute(fmNode, "i", 2);
                            f_getFormula_fmt(c, fmNode, pConditon.SecondFormula, sheetId, r1, c1, displaceR, displaceC, ref errMsg);
                        }
                    }
                }

                #endregion

            }
        }
        catch (Exception ex)
        {
            errMsg = errMsg + "get cell style: " + c.RangeAddress + " error :" + ex.Message + vbCrLf;
        }
    }

    /// <summary>
    /// Reader for 2007 and later files. It differs from f_getFormatConditions in four ways: fcs is
    /// attached only when it has condition children, formulas are read only for CellValue, Formula
    /// and ContainsText, ContainsText also writes its text and operator, and number formats of
    /// field cells are added to ifsts.
    /// </summary>
    private void f_getFormatConditions2007(int sheetId, CellRange c, string oldXlId, ref XmlElement fcsAllNode, ref XmlElement cssNode, ref XmlElement ifstsNode, ref XmlElement oTsNode, int displaceR, int displaceC, ref string errMsg, XlsConditionalFormats ConditionalFormats)
    {
        //当前单元格是合并单元格时则不是合并单元格的单元格不获取条件格式
        if (c.MergeArea != null)
        {
            if (c.Row > c.MergeArea.Row || c.Column > c.MergeArea.Column)
            {
                return;
            }
        }
        XmlElement fcNode;
        XmlElement rng;
        XmlElement st;
        XmlElement fmNode;
        string sCssXlId = "";
        try
        {
            fcNode = moXML.CreateElement("fcs");
            IConditionalFormat pConditon;
            int r1 = c.Row;
            int c1 = c.Column;
            if (c.MergeArea != null)
            {
                r1 = c.MergeArea.Row;
                c1 = c.MergeArea.Column;
            }
            rng = moXML.CreateElement("rng");
            int m1 = 0;
            int m2 = 0;
            int tStyle = 0;
            int fldId = 0;
            for (int i = 0; i < ConditionalFormats.Count; i++)
            {
                sCssXlId = "";
                pConditon = ConditionalFormats[i];
                //取数公式
                displaceR = 0;
                displaceC = 0;
                m1 = 0; m2 = 0;
                if (c != null)
                {
                    if (m1 == 0 || m1 > c.Row)
                    {
                        m1 = c.Row;
                    }
                    if (m2 == 0 || m2 > c.Column)
                    {
                        m2 = c.Column;
                    }
                    displaceR = r1 - m1;
                    displaceC = c1 - m2;
                }

                XmlElement fm = moXML.CreateElement("fc");
                fcNode.AppendChild(fm);
                Util.SetAttribute(fm, "i", i);
                Util.SetAttribute(fm, "type", (int)pConditon.FormatType);
                if (pConditon.FormatType == ConditionalFormatType.CellValue)
                {
                    Util.SetAttribute(fm, "op", (int)OperatorDict[pConditon.Operator]);
                }
                // For a merged cell the style is taken from the first cell of the merge area.
                CellRange c2 = c.MergeArea == null ? c : c.MergeArea[1, 1];
                f_getCellCss(ref c2, ref sCssXlId, ref cssNode, ref errMsg, 0, 1, pConditon);
                if (sCssXlId != "")
                {
                    fm.SetAttribute("xl", sCssXlId);
                }
                #region 数字格式

                // A field cell's number format is added to ifsts when no st there lists this field
                // id, or when none has this exact nf. Otherwise nothing is added.
                if (!string.IsNullOrWhiteSpace(c.NumberFormat))
                {
                    int errNum = 0;
                    if (CellInFld(sheetId, c.Row, c.Column, ref fldId, ref tStyle, ref oTsNode, ref errNum, ref errMsg) && fldId > 0)
                    {
                        st = ifstsNode.SelectSingleNode("st[@nf='" + c.NumberFormat + "']") as XmlElement;

                        if (!(ifstsNode.SelectSingleNode("st[contains(@flds,'" + fldId + "')]") is XmlElement))
                        {
                            f_getCellFormat(c, ref ifstsNode, fldId, null);
                        }
                        else if (st == null)
                        {
                            f_getCellFormat(c, ref ifstsNode, fldId, null);
                        }
                    }
                }

                #endregion

                #region 有多少个公式

                if (pConditon.FormatType == ConditionalFormatType.CellValue || pConditon.FormatType == ConditionalFormatType.Formula || pConditon.FormatType == ConditionalFormatType.ContainsText)
                {
                    if (!string.IsNullOrWhiteSpace(pConditon.FirstFormula))
                    {
                        fmNode = moXML.CreateElement("fm");
                        fm.AppendChild(fmNode);
                        Util.SetAttribute(fmNode, "i", 1);
                        if (pConditon.FormatType == ConditionalFormatType.Formula)
                        {
                            f_getFormula_fmt(c, fmNode, pConditon.FirstFormula, sheetId, r1, c1, displaceR, displaceC, ref errMsg);
                        }
                        else if (pConditon.FormatType == ConditionalFormatType.ContainsText)
                        {
                            // ContainsText formulas are rewritten without displacement.
                            f_getFormula_fmt(c, fmNode, pConditon.FirstFormula, sheetId, r1, c1, 0, 0, ref errMsg);
                        }
                        else
                        {
                            f_getFormula_fmt(c, fmNode, pConditon.FirstFormula, sheetId, r1, c1, displaceR, displaceC, ref errMsg);
                        }
                    }
                }

                if (pConditon.FormatType == ConditionalFormatType.CellValue)
                {
                    if (pConditon.Operator == ComparisonOperatorType.Between || pConditon.Operator == ComparisonOperatorType.NotBetween)
                    {
                        if (!string.IsNullOrWhiteSpace(pConditon.SecondFormula))
                        {
                            fmNode = moXML.CreateElement("fm");
                            fm.AppendChild(fmNode);
                            Util.SetAttribute(fmNode, "i", 2);
                            f_getFormula_fmt(c, fmNode, pConditon.SecondFormula, sheetId, r1, c1, displaceR, displaceC, ref errMsg);
                        }
                    }
                }

                // Of the format types that get past this exclusion list, only ContainsText writes
                // anything: t holds its text and top its operator when that is positive.
                if (pConditon.FormatType != ConditionalFormatType.CellValue && pConditon.FormatType != ConditionalFormatType.Formula && pConditon.FormatType != ConditionalFormatType.ColorScale && pConditon.FormatType != ConditionalFormatType.IconSet && pConditon.FormatType != ConditionalFormatType.DataBar && pConditon.FormatType != ConditionalFormatType.ContainsBlanks && pConditon.FormatType != ConditionalFormatType.NotContainsBlanks && pConditon.FormatType != ConditionalFormatType.DuplicateValues && pConditon.FormatType != ConditionalFormatType.UniqueValues && pConditon.FormatType != ConditionalFormatType.ContainsErrors)
                {
                    if (pConditon.FormatType == ConditionalFormatType.ContainsText)
                    {
                        if (pConditon.FirstFormula != "")
                        {
                            fm.SetAttribute("t", pConditon.FirstFormula);
                        }
                        if ((int)pConditon.Operator > 0)
                        {
                            Util.SetAttribute(fm, "top", (int)pConditon.Operator);
                        }
                    }
                }

                #endregion

            }

            //获取取数公式生成fm
            if (fcNode.ChildNodes.Count > 0)
            {
                // fcs is attached only when at least one condition was read, and rng is placed
                // after the fc nodes.
                fcsAllNode.AppendChild(fcNode);
                fcNode.AppendChild(rng);
                Util.SetAttribute(rng, "sh", sheetId);
                Util.SetAttribute(rng, "r1", r1);
                Util.SetAttribute(rng, "c1", c1);
                Util.SetAttribute(rng, "r2", r1);
                Util.SetAttribute(rng, "c2", c1);
                rng.SetAttribute("xl", oldXlId);
            }
        }
        catch (Exception ex)
        {
            errMsg = errMsg + "get cell style: " + c.RangeAddress + " error :" + ex.Message + vbCrLf;
        }
    }

    /// <summary>
    /// Stores the raw formula as txt, rewrites its references with fs_getSpec, and stores the
    /// result as txt1. The same fm node serves as both the pas and the rc target, so its pa and pc
    /// children sit directly under fm and condition formulas get no rc id.
    /// </summary>
    private void f_getFormula_fmt(CellRange c, XmlElement fmNode, string sFormula, int sheetId, int r1, int c1, int displaceR, int displaceC, ref string errMsg)
    {
        fmNode.SetAttribute("txt", sFormula);//完整的
        if (sFormula != "" && sFormula.StartsWith("="))
        {
            sFormula = sFormula.Substring(1);
        }

        sFormula = "," + sFormula + ",";
        // isValidate false lets a function name from msFunc set t = 1 on the fc node that holds
        // fmNode.
        fs_getSpec(ref sFormula, fmNode, fmNode, sheetId, r1, c1, ref errMsg, displaceR, displaceC, false);
        sFormula = sFormula.Substring(1, sFormula.Length - 2);
        fmNode.SetAttribute("txt1", sFormula);
    }

    /// <summary>
    /// 添加sheet页的样式属性
    /// </summary>
    /// <param name="bkNode">sheet的统计数据节点</param>
    /// <param name="s">包含sheet页下所有文件统计数据的xml字符串</param>
    /// <param name="errMsg">错误信息</param>
    private void f_getSheetsAtt(ref XmlElement bkNode, string s, ref string errMsg)
    {
        // Completes the caller's sheet list. sBk is parsed into moXML and its root becomes bkNode,
        // which tmp_createWebContent appends to the output. Each worksheet with a matching sh node
        // gets hide, a fresh att node and a bg colour; sheets without a node are ignored. Visible
        // sheets are activated one by one before f_getSheetAttNode reads them, and the sheet
        // active on entry is restored at the end.
        if (s == "")
        {
            return;
        }
        Worksheet oSh = null;

        try
        {
            moXML.LoadXml(s);
            bkNode = moXML.DocumentElement;
            int iActShIndex = m_oXl.ActiveSheetIndex;
            // activeSh is 1-based.
            Util.SetAttribute(bkNode, "activeSh", iActShIndex + 1);

            string bg = "";
            for (int i = 0; i < m_oXl.Worksheets.Count; i++)
            {
                oSh = m_oXl.Worksheets[i];
                var shName = oSh.Name;
                if (shName.ToLower() == "_workflow")
                    continue;
                // Sheets are matched by exact name against the n attribute.
                var shNameNode = bkNode.SelectSingleNode("sh[@n='" + shName + "']");
                // 判断文件的统计节点中名称对象是否存在
                if (shNameNode != null)
                {
                    if (oSh.Visibility != WorksheetVisibility.Visible)
                    {
                        Util.SetAttribute(shNameNode, "hide", 1);
                    }
                    else if (oSh.Index != iActShIndex)
                    {
                        oSh.Activate();
                    }
                    // An existing att child is replaced, so repeated calls leave one att node per
                    // sheet.
                    XmlElement shAttNode = f_getSheetAttNode(oSh, ref errMsg, true);
                    XmlNode attNode = shNameNode.SelectSingleNode("att");
                    //判断统计节点下是否存在属性att节点不存在添加，存在替换
                    if (attNode == null)
                    {
                        shNameNode.AppendChild(shAttNode);
                    }
                    else
                    {
                        shNameNode.ReplaceChild(shAttNode, attNode);
                    }
                    bg = "";
                    // bg is set only for a solid fill on the sheet-wide style. Color.Name of an
                    // unnamed colour is its ARGB hex, so dropping two characters removes the
                    // alpha: ff00b050 becomes #00b050. An empty bg attribute is still written.
                    if (oSh.Range.Style.Interior.FillPattern == ExcelPatternType.Solid)
                    {
                        if (oSh.Range.Style.Interior.Color.Name != "0")
                        {
                            bg = "#" + oSh.Range.Style.Interior.Color.Name.Substring(2);
                        }
                    }

                    Util.SetAttribute(shNameNode, "bg", bg);
                }
            }
            // Restores the sheet that was active on entry, because the loop may have activated
            // others.
            if (m_oXl.ActiveSheetIndex != iActShIndex)
            {
                m_oXl.Worksheets[iActShIndex].Activate();
            }
        }
        catch (Exception ex)
        {
            errMsg = errMsg + "save " + oSh.Name + " error :" + ex.Message + vbCrLf;
        }
    }

    /// <summary>
    /// 获取单元格的样式
    /// </summary>
    /// <param name="c">需要获取的单元格</param>
    /// <param name="cssXlId">保存于cssNode.xl的xlId</param>
    /// <param name="cssNode">cssNode节点对象</param>
    /// <param name="errMsg">错误信息</param>
    /// <param name="fldId">提数单元格的flds信息的唯一ID</param>
    /// <param name="useBy">0：取数单元格的样式配置；1：条件格式的单元格的样式配置</param>
    /// <param name="fmtCondition">条件格式的样式配置</param>
    private void f_getCellCss(ref CellRange c, ref string cssXlId, ref XmlElement cssNode, ref string errMsg, int fldId, int useBy, IConditionalFormat fmtCondition)
    {
        // Builds a style key for one cell, stores a matching xl node in cssNode if none exists,
        // and returns its id through cssXlId. The key joins seven parts with _: fill, border ids,
        // font id, wrap, alignment, indent and shrink-to-fit. useBy 0 reads the cell's own style,
        // while useBy 1 takes fill, font and borders from fmtCondition. The font and border parts
        // are ids into the shared fonts and borders lists. A nonzero fldId is appended to the xl
        // node's flds.
        string backColor = "";
        string sBorders = "";
        string sFonts = "";
        string wrapText = "";
        string sInnerHAlign;
        //水平对齐方式 1:left 2:center 3:right
        string vAlign;
        //垂直对齐方式 top center bottom
        int indent = 0;
        bool shrinkToFit = false;
        string att = "";
        int LnBackColor = 0;
        string attValue = "";

        //xml节点获取
        XmlElement el;
        XmlElement font_rootEl;
        XmlElement borders_rootEl;

        // fonts and borders are created on first use as children of cssNode, ahead of any xl node,
        // which affects the xl numbering below.
        font_rootEl = cssNode.SelectSingleNode("fonts") as XmlElement;
        if (font_rootEl == null)
        {
            font_rootEl = moXML.CreateElement("fonts");
            cssNode.AppendChild(font_rootEl);
        }

        borders_rootEl = cssNode.SelectSingleNode("borders") as XmlElement;
        if (borders_rootEl == null)
        {
            borders_rootEl = moXML.CreateElement("borders");
            cssNode.AppendChild(borders_rootEl);
        }

        // Cells in hidden rows or columns get no fill and no borders, and f_getCellFonts gives
        // them size 0pt.
        if (!c.Worksheet.GetRowIsHide(c.EntireRow.Row) && !c.Worksheet.GetColumnIsHide(c.EntireColumn.Column))
        {
            // 若单元格背景不为空，获取值
            if (c.Style.Interior.FillPattern != ExcelPatternType.None)
            {
                backColor = getHTMLColor(c.Style.Interior.Color);
                LnBackColor = ParseRGB(c.Style.Interior.Color);
                //当填充模式不为单色或渐变时，拼接图案颜色
                if (c.Style.Interior.FillPattern != ExcelPatternType.Solid && (int)c.Style.Interior.FillPattern != 4000)
                {
                    // A patterned fill (neither solid nor 4000, which this code treats as a
                    // gradient) becomes the pattern colour followed by the background colour and
                    // pattern code in brackets. Pattern values 2 to 8 are replaced by the codes
                    // below; other values are written unchanged.
                    int iTmp = (int)c.Style.Interior.FillPattern;//枚举值兼容网页
                    int pattern = (int)c.Style.Interior.FillPattern;
                    switch (pattern)
                    {
                        case 2:
                            iTmp = -4125;
                            break;
                        case 3:
                            iTmp = -4126;
                            break;
                        case 4:
                            iTmp = -4124;
                            break;
                        case 5:
                            iTmp = -4128;
                            break;
                        case 6:
                            iTmp = -4166;
                            break;
                        case 7:
                            iTmp = -4121;
                            break;
                        case 8:
                            iTmp = -4162;
                            break;
                    }
                    //拼接格式值 前景色[背景色:样式] 例如：161616[ff0000:-4125]
                    backColor = $"{getHTMLColor(c.Style.Interior.PatternColor)}[{getHTMLColor(c.Style.Interior.Color)}:{iTmp}]";
                }

                //获取渐变填充的颜色
                if ((int)c.Style.Interior.FillPattern == 4000
                    && c.Style.Interior.Gradient != null)
                {
                    // Gradient fills become [colours:geometry]. Linear styles list the back and
                    // fore colours, plus the back colour again for ShadingVariants3, followed by
                    // an angle. FromCenter and FromCorner give four fractions instead. Example: a
                    // Horizontal gradient with ShadingVariants2 gives angle 270, as in
                    // [#ffffff,#4472c4:270].
                    ExcelGradient g = c.Style.Interior.Gradient;

                    List<string> colors = new List<string>();
                    colors.Add(getHTMLColor(g.BackColor));
                    colors.Add(getHTMLColor(g.ForeColor));
                    string others = "";

                    if (g.GradientStyle == GradientStyleType.DiagonalUp
                        || g.GradientStyle == GradientStyleType.DiagonalDown
                        || g.GradientStyle == GradientStyleType.Horizontal
                        || g.GradientStyle == GradientStyleType.Vertical)
                    {
                        int angle = 0;
                        if (g.GradientStyle == GradientStyleType.Horizontal)
                        {
                            angle = 90;
                            if (g.GradientVariant == GradientVariantsType.ShadingVariants2)
                            {
                                angle = 270;
                            }
                        }
                        else if (g.GradientStyle == GradientStyleType.Vertical)
                        {
                            angle = 0;
                            if (g.GradientVariant == GradientVariantsType.ShadingVariants2)
                            {
                                angle = 180;
                            }
                        }
                        else if (g.GradientStyle == GradientStyleType.DiagonalUp)
                        {
                            angle = 45;
                            if (g.GradientVariant == GradientVariantsType.ShadingVariants2)
                            {
                                angle = 225;
                            }
                        }
                        else if (g.GradientStyle == GradientStyleType.DiagonalDown)
                        {
                            angle = 135;
                            if (g.GradientVariant == GradientVariantsType.ShadingVariants2)
                            {
                                angle = 315;
                            }
                        }

                        if (g.GradientVariant == GradientVariantsType.ShadingVariants3)
                        {
                            colors.Add(getHTMLColor(g.BackColor));
                        }

                        others = angle.ToString();

                    }
                    else if (g.GradientStyle == GradientStyleType.FromCenter)
                    {
                        others = "0.5,0.5,0.5,0.5";
                    }
                    else if (g.GradientStyle == GradientStyleType.FromCorner)
                    {
                        // FromCorner variants 1 to 4 select the corner. Any other variant leaves
                        // the geometry empty, so the value ends in a colon.
                        if (g.GradientVariant == GradientVariantsType.ShadingVariants1)
                        {
                            others = "0,0,0,0";
                        }
                        else if (g.GradientVariant == GradientVariantsType.ShadingVariants2)
                        {
                            others = "0,1,0,1";
                        }
                        else if (g.GradientVariant == GradientVariantsType.ShadingVariants3)
                        {
                            others = "1,0,1,0";
                        }
                        else if (g.GradientVariant == GradientVariantsType.ShadingVariants4)
                        {
                            others = "1,1,1,1";
                        }
                    }
                    backColor = $"[{string.Join(",", colors)}:{others}]";
                }
            }

            //若条件格式
            if (useBy == 1)
            {
                // For a conditional format the condition's fill replaces what was read above, and
                // a condition without fill clears it. This happens only for cells that are not
                // hidden.
                if (fmtCondition.FillPattern == ExcelPatternType.None)
                {
                    backColor = "";
                }
                else
                {
                    backColor = getHTMLColor(fmtCondition.BackColor);
                }
            }
        }

        if (!c.Worksheet.GetRowIsHide(c.EntireRow.Row) && !c.Worksheet.GetColumnIsHide(c.EntireColumn.Column))
        {
            if (useBy == 0)
            {
                // Borders come from the merge area when the cell is merged, so the edges of the
                // whole block are considered.
                sBorders = f_getCellBorders((c.MergeArea == null ? c.Borders : c.MergeArea.Borders), ref borders_rootEl, ref errMsg, 0, null, c);
            }
            else if (useBy == 1)
            {
                sBorders = f_getCellBorders((c.MergeArea == null ? c.Borders : c.MergeArea.Borders), ref borders_rootEl, ref errMsg, useBy, fmtCondition, c);
            }
        }

        // The font id is computed even for hidden cells, where the font carries size 0pt.
        if (useBy == 0)
        {
            sFonts = f_getCellFonts(c.Style.Font, ref font_rootEl, ref errMsg, 0, null, c);
        }
        else if (useBy == 1)
        {
            sFonts = f_getCellFonts(c.Style.Font, ref font_rootEl, ref errMsg, useBy, fmtCondition, c);
        }

        // Only left, center and right are named. Any other horizontal alignment leaves the first
        // part empty.
        switch (c.HorizontalAlignment)
        {
            case HorizontalAlignType.Left:
                sInnerHAlign = "left";
                break;
            case HorizontalAlignType.Center:
                sInnerHAlign = "center";
                break;
            case HorizontalAlignType.Right:
                sInnerHAlign = "right";
                break;
            default:
                sInnerHAlign = "";
                break;
        }
        // The sign of the indent encodes the side. A cell with no named alignment gets the
        // negative indent, a right-aligned cell the positive one, and left or center alignment
        // none. Example: IndentLevel 2 gives -2 for general alignment and 2 for right alignment;
        // int.MinValue is read as 0.
        if (sInnerHAlign == "")
        {
            indent = (c.IndentLevel == int.MinValue ? 0 : c.IndentLevel) * -1;
        }
        else if (sInnerHAlign == "right")
        {
            indent = c.IndentLevel == int.MinValue ? 0 : c.IndentLevel;
        }

        // Shrink-to-fit is dropped when wrap text is on.
        shrinkToFit = c.Style.ShrinkToFit && !c.Style.WrapText;

        switch (c.VerticalAlignment)
        {
            case VerticalAlignType.Top:
                vAlign = "top";
                break;
            case VerticalAlignType.Center:
                vAlign = "center";
                break;
            case VerticalAlignType.Bottom:
                vAlign = "bottom";
                break;
            default:
                vAlign = "center";
                break;
        }

        if (vAlign == "center")
        {
            //前端中如果vAlign为空，则默认为center，减少传输字段
            vAlign = "";
        }
        // Alignment has four comma-separated parts: horizontal, vertical, a 1 when Rotation is
        // 255, and the rotation. Example: right, top and rotation 45 give right,top,,45, while
        // rotation 255 with default alignment gives ,,1,255.
        sInnerHAlign = sInnerHAlign + "," + vAlign;
        sInnerHAlign = sInnerHAlign + ",";

        if (c.Style.Rotation == 255)
        {
            sInnerHAlign = sInnerHAlign + "1";
        }

        sInnerHAlign = sInnerHAlign + ",";

        if (c.Style.Rotation != 0)
        {
            sInnerHAlign = sInnerHAlign + c.Style.Rotation;
        }

        // A cell with default alignment gets no align attribute.
        if (sInnerHAlign == ",,,")
        {
            sInnerHAlign = "";
        }

        if (c.Style.WrapText)
        {
            wrapText = "1";
        }

        att = att + backColor + "_";
        att = att + sBorders + "_";
        att = att + sFonts + "_";
        att = att + wrapText + "_";
        att = att + sInnerHAlign + "_";
        att = att + (indent != 0 ? indent.ToString() : "") + "_";
        att = att + (shrinkToFit ? "1" : "") + "_";

        // Seven underscores mean every part is empty. The method then returns without touching
        // cssXlId, which keeps the value the caller passed in.
        if (att == new string('_', 7))
        {
            return;
        }

        el = cssNode.SelectSingleNode("xl[@att='" + att + "']") as XmlElement;
        if (el == null)
        {
            // The id is xl plus cssNode's child count before the append, and that count includes
            // the fonts and borders nodes. The first style in a fresh css node is therefore xl2,
            // the next xl3.
            cssXlId = "xl" + cssNode.ChildNodes.Count;
            el = moXML.CreateElement("xl");
            cssNode.AppendChild(el);
            el.SetAttribute("id", cssXlId);
            el.SetAttribute("att", att);
            if (backColor != "")
            {
                el.SetAttribute("color", backColor);
                Util.SetAttribute(el, "color_RGB", LnBackColor);
            }

            if (sBorders != "")
            {
                el.SetAttribute("border", sBorders);
            }

            if (sFonts != "")
            {
                el.SetAttribute("fontid", sFonts);
            }

            if (wrapText != "")
            {
                el.SetAttribute("aw", wrapText);
            }

            if (sInnerHAlign != "")
            {
                el.SetAttribute("align", sInnerHAlign);
            }

            if (indent != 0)
            {
                Util.SetAttribute(el, "indent", indent);
            }

            if (shrinkToFit)
            {
                el.SetAttribute("shrinkToFit", "1");
            }
        }
        else
        {
            cssXlId = el.GetAttribute("id");
        }

        attValue = "";
        // Field ids accumulate comma-separated on the xl node, for example flds 3,7 after two
        // fields share the style. f_createCellNode later searches this list with contains().
        if (fldId != 0)
        {
            if (el.Attributes.GetNamedItem("flds") != null)
            {
                attValue = el.GetAttribute("flds") + ",";
            }
            el.SetAttribute("flds", attValue + fldId);
        }
    }

    /// <summary>
    /// 获取单元格的字体样式
    /// </summary>
    /// <param name="oFont">需要获取的单元格的样式对象CellRange.Style.Font</param>
    /// <param name="oFontsNode">fonts节点对象，根据需要返回对应的styleId</param>
    /// <param name="errMsg">错误信息</param>
    /// <param name="useBy">0：取数单元格的样式配置；1：条件格式的单元格的样式配置</param>
    /// <param name="oFmtFont">条件格式的样式配置</param>
    /// <param name="c">所在单元格</param>
    private string f_getCellFonts(ExcelFont oFont, ref XmlElement oFontsNode, ref string errMsg, int useBy, IConditionalFormat oFmtFont, CellRange c)
    {
        // Returns the id of the font node in oFontsNode matching the font, creating one when the
        // key name_size_color_style_ is new. Ids run 1, 2, 3 in creation order, and an all-empty
        // key returns an empty id.
        string sFontName = "";
        string sFontSize = "";
        string sForeColor = "";
        int lForeColor_RGB = 0;
        string att = "";
        string sStyleId = "";
        XmlElement fontNode;
        string sFontStyle = "";
        f_GetFont(oFont, ref sFontName, ref sFontSize, ref sForeColor, ref sFontStyle, ref lForeColor_RGB);

        //隐藏行
        if (c != null)
        {
            // Hidden rows and columns force the size to 0pt.
            if (c.Worksheet.GetRowIsHide(c.EntireRow.Row) || c.Worksheet.GetColumnIsHide(c.EntireColumn.Column))
            {
                sFontSize = "0pt";
            }
        }

        //条件格式
        if (useBy == 1)
        {
            // For a condition the colour always comes from the condition, and is cleared when it
            // formats as #000000. Bold replaces the style string read from the cell, while italic
            // and underline are appended to it, so a non-bold condition on a bold cell keeps bold.
            sForeColor = getHTMLColor(oFmtFont.FontColor);

            if (sForeColor == "#000000")
            {
                sForeColor = "";
            }

            if (oFmtFont.IsBold)
            {
                sFontStyle = "bold";
            }

            if (oFmtFont.IsItalic)
            {
                sFontStyle += " italic";
            }

            if (oFmtFont.Underline != FontUnderlineType.None)
            {
                sFontStyle += " underline";
            }
        }

        // Example key: Arial_12pt__bold_ for a black 12-point bold Arial font.
        att = att + sFontName + "_";
        att = att + sFontSize + "_";
        att = att + sForeColor + "_";
        att = att + sFontStyle + "_";

        if (att != new string('_', 4))
        {
            //判断字体样式是否不存在,不存在创建字体样式节点
            fontNode = oFontsNode.SelectSingleNode("font[@att='" + att + "']") as XmlElement;

            if (fontNode == null)
            {
                sStyleId = (oFontsNode.ChildNodes.Count + 1).ToString();
                fontNode = moXML.CreateElement("font");
                oFontsNode.AppendChild(fontNode);
                fontNode.SetAttribute("id", sStyleId);
                if (sFontName != "")
                {
                    fontNode.SetAttribute("name", sFontName);
                }

                if (sFontSize != "")
                {
                    fontNode.SetAttribute("size", sFontSize);
                }

                if (sForeColor != "")
                {
                    fontNode.SetAttribute("color", sForeColor);
                    Util.SetAttribute(fontNode, "color_RGB", lForeColor_RGB);
                }

                if (sFontStyle != "")
                {
                    fontNode.SetAttribute("style", sFontStyle);
                }

                fontNode.SetAttribute("att", att);
            }
            else
            {
                sStyleId = fontNode.GetAttribute("id");
            }
        }

        return sStyleId;
    }

    /**
     *
     * 获取单元格边框属性
     *
     * @param oBorders 单元格边框集合 Range.Borders
     * @param oBordersNode borders节点
     * @param errMsg 错误信息
     * @param useBy 0：取数单元格的样式配置；1：条件格式的单元格的样式配置
     * @param oFmtBorders 条件格式的样式配置
     * @param c 所在单元格
     * @return
     */
    private string f_getCellBorders(BordersCollection oBorders, ref XmlElement oBordersNode, ref string errMsg, int useBy, IConditionalFormat oFmtBorders, CellRange c)
    {
        // Returns six border ids separated by spaces, in the order top, bottom, left, right,
        // diagonal down, diagonal up, each 0 when that line is absent. Example: 1 1 0 0 0 0 for a
        // cell with top and bottom lines of the first stored border style. For a cell's own style
        // (useBy 0) with no line at all it returns an empty string instead.
        string sBorders = "";

        //检测是否有方框格线
        if (useBy == 0
            && oBorders[BordersLineType.EdgeTop].LineStyle == LineStyleType.None
            && oBorders[BordersLineType.EdgeBottom].LineStyle == LineStyleType.None
            && oBorders[BordersLineType.EdgeLeft].LineStyle == LineStyleType.None
            && oBorders[BordersLineType.EdgeRight].LineStyle == LineStyleType.None
            && oBorders[BordersLineType.DiagonalDown].LineStyle == LineStyleType.None
            && oBorders[BordersLineType.DiagonalUp].LineStyle == LineStyleType.None)
        {
            return sBorders;
        }

        IBorder UTop = oBorders[BordersLineType.EdgeTop];
        if (useBy == 1 && oFmtBorders.BottomBorderStyle != LineStyleType.None && oFmtBorders.TopBorderStyle != LineStyleType.None)
        {
            //若条件格式 且边框不为空
            UTop.LineStyle = oFmtBorders.TopBorderStyle;
        }

        IBorder UBottom = oBorders[BordersLineType.EdgeBottom];
        if (useBy == 1 && oFmtBorders.BottomBorderStyle != LineStyleType.None && oFmtBorders.BottomBorderStyle != LineStyleType.None)
        {
            UBottom.LineStyle = oFmtBorders.BottomBorderStyle;
        }

        IBorder ULeft = oBorders[BordersLineType.EdgeLeft];
        if (useBy == 1 && oFmtBorders.BottomBorderStyle != LineStyleType.None && oFmtBorders.LeftBorderStyle != LineStyleType.None)
        {
            ULeft.LineStyle = oFmtBorders.LeftBorderStyle;
        }

        IBorder URight = oBorders[BordersLineType.EdgeRight];
        if (useBy == 1 && oFmtBorders.BottomBorderStyle != LineStyleType.None && oFmtBorders.RightBorderStyle != LineStyleType.None)
        {
            URight.LineStyle = oFmtBorders.RightBorderStyle;
        }

        IBorder UDiagonalDown = oBorders[BordersLineType.DiagonalDown];
        IBorder UDiagonalUp = oBorders[BordersLineType.DiagonalUp];

        //合并单元格取各边上实际存在的边框
        if (useBy == 0 && c.HasMerged && !g_bIsWps)
        {
            // For a merged cell, each edge the merge area reports is replaced by the first
            // non-empty border found along that side by f_checkBorderMerge.
            CellRange rng = c;
            if (UTop.LineStyle != LineStyleType.None)
            {
                UTop = f_checkBorderMerge(rng, oBorders[BordersLineType.EdgeTop], BordersLineType.EdgeTop);
            }
            if (UBottom.LineStyle != LineStyleType.None)
            {
                UBottom = f_checkBorderMerge(rng, oBorders[BordersLineType.EdgeBottom], BordersLineType.EdgeBottom);
            }
            if (ULeft.LineStyle != LineStyleType.None)
            {
                ULeft = f_checkBorderMerge(rng, ULeft, BordersLineType.EdgeLeft);
            }
            if (URight.LineStyle != LineStyleType.None)
            {
                URight = f_checkBorderMerge(rng, URight, BordersLineType.EdgeRight);
            }
            if (UDiagonalDown.LineStyle != LineStyleType.None)
            {
                UDiagonalDown = f_checkBorderMerge(rng, UDiagonalDown, BordersLineType.EdgeRight);
            }
            if (UDiagonalUp.LineStyle != LineStyleType.None)
            {
                UDiagonalUp = f_checkBorderMerge(rng, UDiagonalUp, BordersLineType.EdgeRight);
            }
        }

        sBorders += f_getCellBorder(UTop, ref oBordersNode, ref errMsg) + " ";
        sBorders += f_getCellBorder(UBottom, ref oBordersNode, ref errMsg) + " ";
        sBorders += f_getCellBorder(ULeft, ref oBordersNode, ref errMsg) + " ";
        sBorders += f_getCellBorder(URight, ref oBordersNode, ref errMsg) + " ";
        sBorders += f_getCellBorder(UDiagonalDown, ref oBordersNode, ref errMsg) + " ";
        sBorders += f_getCellBorder(UDiagonalUp, ref oBordersNode, ref errMsg);

        return sBorders;
    }

    /// <summary>
    /// Looks along one edge of the merged block by indexing rng. Top and bottom scan positions 1 to
    /// the column count in the first or last row; left and right scan 1 to the row count in the
    /// first or last column. The first border of that side whose style is not None is returned,
    /// otherwise line; other positions return line unchanged.
    /// </summary>
    private IBorder f_checkBorderMerge(CellRange rng, IBorder line, BordersLineType pos)
    {
        int mergeRow = rng.MergeArea.Rows.Count();
        int mergeColumn = rng.MergeArea.Columns.Count();

        if (pos == BordersLineType.EdgeTop)//上边框
        {
            for (int cIdx = 1; cIdx <= mergeColumn; cIdx++)
            {
                IBorder tmpBorder = rng[1, cIdx].Style.Borders[pos];
                if (tmpBorder.LineStyle != LineStyleType.None)
                {
                    return tmpBorder;
                }
            }
        }

        if (pos == BordersLineType.EdgeBottom)//下边框
        {
            for (int cIdx = 1; cIdx <= mergeColumn; cIdx++)
            {
                IBorder tmpBorder = rng[mergeRow, cIdx].Style.Borders[pos];
                if (tmpBorder.LineStyle != LineStyleType.None)
                {
                    return tmpBorder;
                }
            }
        }

        if (pos == BordersLineType.EdgeLeft)//左边框
        {
            for (int rIdx = 1; rIdx <= mergeRow; rIdx++)
            {
                IBorder tmpBorder = rng[rIdx, 1].Style.Borders[pos];
                if (tmpBorder.LineStyle != LineStyleType.None)
                {
                    return tmpBorder;
                }
            }
        }

        if (pos == BordersLineType.EdgeRight)
        {
            for (int rIdx = 1; rIdx <= mergeRow; rIdx++)
            {
                IBorder tmpBorder = rng[rIdx, mergeColumn].Style.Borders[pos];
                if (tmpBorder.LineStyle != LineStyleType.None)
                {
                    return tmpBorder;
                }
            }
        }

        return line;
    }

    /// <summary>
    /// 单元格获取边框属性并保存节点返回
    /// </summary>
    /// <param name="line">单元格边框对象</param>
    /// <param name="oBordersNode">存储边框属性的节点</param>
    /// <param name="errMsg">错误信息</param>
    /// <returns>边样式的id</returns>
    private string f_getCellBorder(IBorder line, ref XmlElement oBordersNode, ref string errMsg)
    {
        // Returns the id of the border node in oBordersNode for one line, or 0 when its style is
        // None. Nodes are keyed style_weight_colour_ and numbered 1, 2, 3 in creation order. Thin
        // gets weight 2 and Hair is written as style 1 with weight 1; every other style has weight
        // 0. Example: a thin black line gives key 2_2__, since CESThin is 2 and black is left
        // blank.
        string att = "";
        string sBorder = "0";
        int lWeight = 0;
        int lForeColor_RGB;
        string sForeColor;
        XmlElement border;

        if (line.LineStyle == LineStyleType.None)
        {
            return sBorder;
        }
        int sLineStyle = (int)LineStyleTypeDic[line.LineStyle];
        if (line.LineStyle == LineStyleType.Thin)
        {
            lWeight = 2;
        }

        if (line.LineStyle == LineStyleType.Hair)
        {
            sLineStyle = 1;
            lWeight = 1;
        }
        sForeColor = getHTMLColor(line.Color);
        lForeColor_RGB = ParseRGB(line.Color);

        if (sForeColor == "#000000")//系统默认色
        {
            sForeColor = "";
        }

        att = att + sLineStyle + "_";
        att = att + lWeight + "_";
        att = att + sForeColor + "_";

        if (att != new string('_', 3))
        {
            border = oBordersNode.SelectSingleNode("border[@att='" + att + "']") as XmlElement;

            if (border == null)
            {
                sBorder = (oBordersNode.ChildNodes.Count + 1).ToString();
                border = moXML.CreateElement("border");
                oBordersNode.AppendChild(border);
                border.SetAttribute("id", sBorder);
                border.SetAttribute("style", sLineStyle.ToString());
                border.SetAttribute("weight", lWeight.ToString());
                if (sForeColor != "")
                {
                    border.SetAttribute("color", sForeColor);
                    border.SetAttribute("color_RGB", lForeColor_RGB.ToString());
                }
                border.SetAttribute("att", att);
            }
            else
            {
                sBorder = border.GetAttribute("id");
            }
        }

        return sBorder;
    }

    /// <summary>
    /// Adds an st node describing the cell's number format to stsNode, or appends fldId to an
    /// existing st with the same nf and nfl. General formats are skipped. t is 2 for percent and 1
    /// for numbers (with decimals d, thousands flag c and currency m). It is 3 for recognised date
    /// and time patterns (with code s) and 0 otherwise. When a condition is passed the format stays
    /// empty, which the general check then skips.
    /// </summary>
    private void f_getCellFormat(CellRange c, ref XmlElement stsNode, int fldId, IConditionalFormat oFormatConditon)
    {
        int ii;
        string strFormat = "";
        int lDecimal = 0;
        string sLocale = "";
        int lSeparator = 0;
        string sFormat = "";
        string sFormat_local = "";
        int toType = 0;
        XmlElement stNode = null;
        try
        {
            if (oFormatConditon == null)
            {
                sFormat = c.NumberFormat;
                sFormat_local = c.NumberFormat;
            }

            if (Strings.InStr(PublicConst.m_sFormat, sFormat, CompareMethod.Binary) > 0)
            {
                return;
            }

            //去除语言区域标记，如[$-411]
            ii = Strings.InStr(sFormat, "[$-", CompareMethod.Binary);
            // Example: [$-411]yyyy/m/d becomes yyyy/m/d in both copies.
            if (ii > 0)
            {
                int ii2 = Strings.InStr(ii, sFormat, "]", CompareMethod.Binary);
                strFormat = Strings.Mid(sFormat, ii, ii2 - ii + 1);
                sFormat = Strings.Replace(sFormat, strFormat, "", 1, -1, CompareMethod.Binary);
                sFormat_local = Strings.Replace(sFormat_local, strFormat, "", 1, -1, CompareMethod.Binary);
            }

            // A trailing ;@ is removed, so yyyy/m/d;@ matches the same table entry as yyyy/m/d.
            if (Strings.Len(sFormat) > 2 && Strings.Right(sFormat, 2) == ";@")
            {
                sFormat = Strings.Left(sFormat, sFormat.Length - 2);
            }

            if (sFormat_local.Length > 2 && Strings.Right(sFormat_local, 2) == ";@")
            {
                sFormat_local = Strings.Left(sFormat_local, Strings.Len(sFormat_local) - 2);
            }

            // Era tokens become yyyy in sFormat only, while nfl keeps the original. The last
            // replacement turns every remaining e into yyyy.
            sFormat = Strings.Replace(sFormat, "ggge", "yyyy", 1, -1, CompareMethod.Binary);
            sFormat = Strings.Replace(sFormat, "gge", "yyyy", 1, -1, CompareMethod.Binary);
            sFormat = Strings.Replace(sFormat, "e", "yyyy", 1, -1, CompareMethod.Binary);

            //判断是否存在相同的格式节点
            stNode = stsNode.SelectSingleNode("st[@nf='" + sFormat + "' and @nfl='" + sFormat_local + "']") as XmlElement;
            // A format seen before reuses its st node and only gains the field id, for example
            // flds 2,5.
            if (stNode != null)
            {
                stNode.SetAttribute("flds", stNode.GetAttribute("flds") + "," + fldId);
                return;
            }

            stNode = moXML.CreateElement("st");
            stsNode.AppendChild(stNode);
            // id is the node's 1-based position in stsNode.
            Util.SetAttribute(stNode, "id", stsNode.ChildNodes.Count);

            // Decimals are counted as the 0 characters right after the first dot, read from the
            // local copy. Example: 0.00% gives d 2, while 0% has no dot and writes no d.
            if (Strings.Right(sFormat, 1) == "%")
            {
                //百分比格式
                toType = 2;
                lDecimal = 0;
                ii = Strings.InStr(sFormat, ".", CompareMethod.Binary);
                if (ii != 0 && ii != sFormat_local.Length)
                {
                    for (int jj = ii + 1; jj <= sFormat_local.Length; jj++)
                    {
                        if (Strings.Mid(sFormat_local, jj, 1) != "0")
                        {
                            break;
                        }

                        lDecimal++;
                    }
                }
            }
            else if (Strings.InStr(sFormat, "0", CompareMethod.Binary) > 0 || Strings.InStr(sFormat, "#", CompareMethod.Binary) > 0)
            {
                //数值格式
                toType = 1;
                // A format starting with $ stores its first local character as the currency symbol
                // m. Example: #,##0.00 gives t 1, d 2 and c 1.
                if (Strings.Left(sFormat, 1) == "$")
                {
                    sLocale = Strings.Left(sFormat_local, 1);
                }
                else
                {
                    sLocale = "";
                }

                lDecimal = 0;
                ii = Strings.InStr(sFormat, ".", CompareMethod.Binary);
                if (ii != 0 && ii != sFormat_local.Length)
                {
                    for (int jj = ii + 1; jj <= sFormat_local.Length; jj++)
                    {
                        if (Strings.Mid(sFormat_local, jj, 1) != "0")
                        {
                            break;
                        }

                        lDecimal++;
                    }
                }

                //千分位
                if (Strings.InStr(sFormat, ",", CompareMethod.Binary) > 0)
                {
                    lSeparator = 1;
                }
                else
                {
                    lSeparator = 0;
                }
            }
            else
            {
                // Anything else is compared with a fixed table of date and time patterns, some
                // built from resource strings (sYear, sMonth and the like). A match gets a code
                // from d1 to d23 or t1 to t10; an unknown pattern resets t to 0 and writes no s.
                toType = 3;
                strFormat = "";
                string sYear = ResourceExternal.LoadResString("R600", "");
                string sMonth = ResourceExternal.LoadResString("R601", "");
                string sDay = ResourceExternal.LoadResString("R602", "");
                string sHour = ResourceExternal.LoadResString("R603", "");
                string sMinute = ResourceExternal.LoadResString("R711", "");
                string sSecond = ResourceExternal.LoadResString("R712", "");
                string sAmPm = ResourceExternal.LoadResString("R713", "");
                if (sFormat == "[DBNum1]yyyy\"" + sYear + "\"m\"" + sMonth + "\"d\"" + sDay + "\"")
                {
                    strFormat = "d1";
                }
                else if (sFormat == "[DBNum1]yyyy\"" + sYear + "\"m\"" + sMonth + "\"")
                {
                    strFormat = "d2";
                }
                else if (sFormat == "[DBNum1]m\"" + sMonth + "\"d\"" + sDay + "\"")
                {
                    strFormat = "d3";
                }
                else if (sFormat == "m\"" + sMonth + "\"d\"" + sDay + "\"yyyy\"" + sYear + "\"")
                {
                    strFormat = "d4";
                }
                else if (sFormat == "yyyy\"" + sYear + "\"m\"" + sMonth + "\"")
                {
                    strFormat = "d5";
                }
                else if (sFormat == "m\"" + sMonth + "\"d\"" + sDay + "\"")
                {
                    strFormat = "d6";
                }
                else if (sFormat == "aaaa")
                {
                    strFormat = "d7";
                }
                else if (sFormat == "aaa")
                {
                    strFormat = "d8";
                }
                else if (sFormat == "m/d/yyyy")
                {
                    strFormat = "d9";
                }
                else if (sFormat == "yyyy/m/d h:mm AM/PM")
                {
                    strFormat = "d10";
                }
                else if (sFormat == "m/d/yyyy h:mm")
                {
                    strFormat = "d11";
                }
                else if (sFormat == "yy/m/d")
                {
                    strFormat = "d12";
                }
                else if (sFormat == "m/d")
                {
                    strFormat = "d13";
                }
                else if (sFormat == "m/d/yy")
                {
                    strFormat = "d14";
                }
                else if (sFormat == "mm/dd/yy")
                {
                    strFormat = "d15";
                }
                else if (sFormat == "d-mmm")
                {
                    strFormat = "d16";
                }
                else if (sFormat == "d-mmm-yy")
                {
                    strFormat = "d17";
                }
                else if (sFormat == "dd/mmm/yy")
                {
                    strFormat = "d18";
                }
                else if (sFormat == "mmm-yy")
                {
                    strFormat = "d19";
                }
                else if (sFormat == "mmmmm/yy")
                {
                    strFormat = "d20";
                }
                else if (sFormat == "mmmmm")
                {
                    strFormat = "d21";
                }
                else if (sFormat == "mmmmm/yy")
                {
                    strFormat = "d22";
                }
                else if (sFormat == "yyyy/m/d h:mm")
                {
                    strFormat = "d23";
                }
                else if (sFormat == "h:mm")
                {
                    strFormat = "t1";
                }
                else if (sFormat == "h:mm AM/PM")
                {
                    strFormat = "t2";
                }
                else if (sFormat == "h:mm:ss")
                {
                    strFormat = "t3";
                }
                else if (sFormat == "h:mm:ss AM/PM")
                {
                    strFormat = "t4";
                }
                else if (sFormat == "h\"" + sHour + "\"mm\"" + sMinute + "\"")
                {
                    strFormat = "t5";
                }
                else if (sFormat == "h\"" + sHour + "\"mm\"" + sMinute + "\"ss\"" + sSecond + "\"")
                {
                    strFormat = "t6";
                }
                else if (sFormat == sAmPm + "h\"" + sHour + "\"mm\"" + sMinute + "\"")
                {
                    strFormat = "t7";
                }
                else if (sFormat == sAmPm + "h\"" + sHour + "\"mm\"" + sMinute + "\"ss\"" + sSecond + "\"")
                {
                    strFormat = "t8";
                }
                else if (sFormat == "[DBNum1]h\"" + sHour + "\"mm\"" + sMinute + "\"")
                {
                    strFormat = "t9";
                }
                else if (sFormat == "[DBNum1]" + sAmPm + "h\"" + sHour + "\"mm\"" + sMinute + "\"")
                {
                    strFormat = "t10";
                }
                else
                {
                    toType = 0;
                }

                // For date codes every m in the local copy becomes M, so m/d/yyyy is stored with
                // nfl M/d/yyyy and s d9.
                if (Strings.Left(strFormat, 1) == "d")
                {
                    sFormat_local = sFormat_local.Replace("m", "M");
                }
            }

            stNode.SetAttribute("nf", sFormat);
            stNode.SetAttribute("nfl", sFormat_local);
            Util.SetAttribute(stNode, "t", toType);
            Util.SetAttribute(stNode, "flds", fldId);
            if (lDecimal > 0)
            {
                Util.SetAttribute(stNode, "d", lDecimal);
            }

            if (lSeparator > 0)
            {
                Util.SetAttribute(stNode, "c", lSeparator);
            }

            if (sLocale != "")
            {
                stNode.SetAttribute("m", sLocale);
            }

            if (strFormat != "")
            {
                stNode.SetAttribute("s", strFormat);
            }
        }
        catch (Exception)
        {
            stsNode.RemoveChild(stNode);
        }
    }

    /// <summary>
    /// Visual Basic IsDate, with any exception mapped to false.
    /// </summary>
    public bool MyIsDate(object v)
    {
        try
        {
            return Information.IsDate(v);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 在内存中构建单元格的c节点，设置属性，样式放到css节点
    /// </summary>
    /// <param name="sheetId">当前sheet的id</param>
    /// <param name="c">需要处理节点的单元格</param>
    /// <param name="csNode">返回的c节点对象</param>
    /// <param name="cssNode">返回的css节点对象</param>
    /// <param name="inFld">是不是取数单元格</param>
    /// <param name="oTs">t节点的xml对象，若无t节点则为null</param>
    /// <param name="errMsg">错误信息</param>
    /// <param name="cssXlId">取数单元格使用xl指向css节点中对应样式的节点</param>
    private void f_createCellNode(int sheetId, CellRange c, ref XmlElement csNode, ref XmlElement cssNode, ref bool inFld, XmlElement oTs, ref string errMsg, ref string cssXlId)
    {
        // Decides whether one cell becomes a c node under csNode and which css id it carries. A
        // cell with a value is written. Otherwise a cell with edge borders, a formula, a merge or
        // a fill is written when it is outside a field, or when it is merged inside a field whose
        // style is not 1. An empty, unmerged field cell is dropped when its style matches the
        // field's recorded style. Only the top-left cell of a merge is handled.
        if (c.MergeArea != null)
        {
            if (c.Row > c.MergeArea.Row || c.Column > c.MergeArea.Column)
            {
                return;
            }
        }

        //标记单元格元素对象
        XmlElement el_c, val_el;
        bool needHandle;
        //tStyle单元格取数类型（1：单个单元格，2：横向，3：纵向）
        int fldId = 0, tStyle = 0;
        string tmp_s = "";
        needHandle = false;

        CellRange c1_rng = c;

        // CellInFld returns false only when its lookup throws, and the cell is then skipped
        // entirely.
        int errNum = 0;

        //取数数据字段的flds
        if (!CellInFld(sheetId, c.Row, c.Column, ref fldId, ref tStyle, ref oTs, ref errNum, ref errMsg))
        {
            return;
        }

        //判断是否有值
        if (!string.IsNullOrWhiteSpace(c1_rng.Value))
        {
            needHandle = true;//范围内是否有需要样式和公式处理的单元格
            if (!(c1_rng.Value.ToString().Trim() != "") && fldId == 0)
            {
                needHandle = false;
            }
        }

        //获取单元格的背景色和样式
        if (!needHandle)
        {
            // Diagonal lines do not count in this test.
            BordersCollection borders = (c.MergeArea == null ? c.Borders : c.MergeArea.Borders);
            //斜边框不考虑，判断是否存在上下左右边框
            if (!(borders[BordersLineType.EdgeTop].LineStyle == LineStyleType.None
                && borders[BordersLineType.EdgeBottom].LineStyle == LineStyleType.None
                && borders[BordersLineType.EdgeLeft].LineStyle == LineStyleType.None
                && borders[BordersLineType.EdgeRight].LineStyle == LineStyleType.None
                && !c.HasFormula
                && c.MergeArea == null
                && c.Style.Interior.FillPattern == ExcelPatternType.None))
            {
                if (!CellInFld(sheetId, c.Row, c.Column, ref fldId, ref tStyle, ref oTs, ref errNum, ref errMsg))
                {
                    return;
                }

                needHandle = fldId == 0 || (c.MergeArea != null && fldId != 0 && tStyle != 1);
            }
        }

        // 获取合并单元格的位置
        int r11, r22, c11, c22;
        // The c node covers the merge block as r1,c1 to r2,c2, with r2 and c2 written only when
        // they differ. Example: merge B2:D3 gives r1 2, c1 2, r2 3, c2 4.
        if (c.MergeArea != null)
        {
            r11 = c.MergeArea.Row;
            c11 = c.MergeArea.Column;
            r22 = c.MergeArea.Row + c.MergeArea.Rows.Count() - 1;
            c22 = c.MergeArea.Column + c.MergeArea.Columns.Count() - 1;
        }
        else
        {
            r11 = c.Row;
            c11 = c.Column;
            r22 = c.Row;
            c22 = c.Column;
        }

        var putCssNode = true;//控制单元格的属性内容是否放置到css节点

        #region 处理取数单元格，检查取数单元格的样式
        if (fldId > 0)
        {
            //到css节点查找指定节点
            XmlNode findnode = cssNode.SelectSingleNode("xl[contains(@flds,'" + fldId + "')]");
            // An xl node that already lists this field id means the field has a recorded style, so
            // this cell's own style is computed for comparison.
            if (findnode != null)
            {
                var txd = c.MergeArea == null ? c : c.MergeArea;
                f_getCellCss(ref txd, ref tmp_s, ref cssNode, ref errMsg, 0, 0, null);

                // Only empty, unmerged field cells can be suppressed. With the same style id they
                // produce no c node; with a different one they do.
                if (c.Value == null || c.Value.ToString() == "")
                {
                    if (!c.HasMerged)
                    {
                        if (tmp_s == Util.GetAttribute(findnode, "id")) //找到相同的样式
                        {
                            needHandle = false;
                            putCssNode = false;//相同样式不放置
                        }
                        else //未找到相同样式
                        {
                            needHandle = true;
                            putCssNode = true;
                        }
                    }
                }
            }
        }
        #endregion

        //单元格存在样式、合并单元格、包含公式、存在取数单元格的情况
        if (needHandle)
        {
            el_c = moXML.CreateElement("c");
            csNode.AppendChild(el_c);
            Util.SetAttribute(el_c, "r1", r11);
            Util.SetAttribute(el_c, "c1", c11);
            if (r22 != r11) { Util.SetAttribute(el_c, "r2", r22); } //合并单元格则提供不同行列的信息
            if (c22 != c11) { Util.SetAttribute(el_c, "c2", c22); }
            // inf links the c node to its field id.
            if (fldId > 0) { Util.SetAttribute(el_c, "inf", fldId); } //取数单元格

            if (c.HasFormula)
            {
                Util.SetAttribute(el_c, "fs", 1);//包含公式
            }

            //是否存在空值
            if (!Information.IsError(c.Value) && c.Value != null && c.Value.ToString() != "")
            {
                // Error values, null and empty text produce no val node.
                val_el = moXML.CreateElement("val");
                el_c.AppendChild(val_el);
                bool IsNotFormatText = false;//是否不按纯文本取数
                if (fldId > 0)
                {
                    // A field cell takes the bt attribute of its f node: bt 3 allows the date
                    // conversion below and any other value disables it. Cells outside fields
                    // always allow it.
                    IsNotFormatText = !(int.Parse(oTs.SelectSingleNode("//f[@i=" + fldId + "]").Attributes["bt"].Value) == 3);
                }

                CellRange c2 = c;
                // A cell whose text parses as a date, is not itself numeric, and has a numeric
                // Value2 is written as a date string from F_NumToDate. Formula cells write their
                // computed value, and everything else writes Value2.
                if (!IsNotFormatText && MyIsDate(c2.Text) && !Information.IsNumeric(c2.Text) && Information.IsNumeric(c2.Value2))
                {
                    double d_num = Convert.ToDouble(c2.Value2);
                    val_el.SetAttribute("v", ESWebCore.XlCaseBook.F_NumToDate(d_num, 0, 0));
                }
                else if (c.HasFormula)
                {
                    try
                    {
                        val_el.SetAttribute("v", ConvertHelper.ToString(c2.FormulaValue));
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    val_el.SetAttribute("v", c2.Value2.ToString());
                }

                //显示文本与值不一致时记录显示文本
                if (!string.IsNullOrWhiteSpace(c2.DisplayedText) && c2.DisplayedText != ConvertHelper.ToString(c2.Value2))
                {
                    // When the displayed text differs from Value2, such as 0.5 shown as 50%, the
                    // displayed text becomes the node's inner text while v keeps the raw value.
                    val_el.InnerText = c2.DisplayedText;
                }
            }

            // 非取数单元格获取其样式节点并放到css节点中
            if (fldId == 0)
            {
                // Cells outside fields get their css here. Field cells use the id from the
                // comparison above, which stays empty when the field has no recorded style yet.
                f_getCellCss(ref c, ref tmp_s, ref cssNode, ref errMsg, 0, 0, null);
            }

            if (putCssNode && tmp_s != "")
            {
                el_c.SetAttribute("xl", tmp_s);
            }
        }

        if (fldId > 0) //带有取数标识的单元格标记inFld标记为true
        {
            // cssXlId is returned in both cases; field cells additionally set inFld.
            inFld = true;
            cssXlId = tmp_s;
            return;
        }

        cssXlId = tmp_s;
    }

    /// <summary>
    /// Writes one fm node for a formula cell. It has t 0, the R1C1 text in txt, an rc node with the
    /// next mlRcI id covering just this cell, the references in pas, and the rewritten formula in
    /// txt1. Only the top-left cell of a merge is handled.
    /// </summary>
    private void f_getFormula_cell(int sheetId, CellRange c, ref XmlElement fsNode, ref string errMsg)
    {
        if (c.MergeArea != null)
        {
            if (c.Row > c.MergeArea.Row || c.Column > c.MergeArea.Column)
            {
                return;
            }
        }

        string sFormula = "";
        sFormula = c.FormulaR1C1;
        XmlElement elm, txtNode, rcNode;
        int r1, c1;

        r1 = c.Row;
        c1 = c.Column;
        elm = moXML.CreateElement("fm");
        fsNode.AppendChild(elm);
        Util.SetAttribute(elm, "t", 0);
        Util.SetAttribute(elm, "sh", sheetId);
        txtNode = moXML.CreateElement("txt");
        elm.AppendChild(txtNode);
        txtNode.InnerText = sFormula;
        txtNode = moXML.CreateElement("rcs");
        elm.AppendChild(txtNode);
        rcNode = moXML.CreateElement("rc");
        txtNode.AppendChild(rcNode);
        Util.SetAttribute(rcNode, "sh", sheetId);
        Util.SetAttribute(rcNode, "i", mlRcI);

        mlRcI = mlRcI + 1;
        Util.SetAttribute(rcNode, "r1", r1);
        Util.SetAttribute(rcNode, "c1", c1);
        Util.SetAttribute(rcNode, "r2", r1);
        Util.SetAttribute(rcNode, "c2", c1);
        txtNode = moXML.CreateElement("pas");

        elm.AppendChild(txtNode);
        // Mid(s, 2) drops the leading = before the text is wrapped in commas. Example:
        // =R[-1]C+R1C2 in C5 comes out as {R[-1]C}+{R1C2}, with pa texts -1/0 and 1/2 and pc rows
        // 4 and 1.
        sFormula = "," + Strings.Mid(sFormula, 2) + ",";
        fs_getSpec(ref sFormula, txtNode, rcNode, sheetId, r1, c1, ref errMsg, 0, 0, false);
        sFormula = Strings.Mid(sFormula, 2, Strings.Len(sFormula) - 2);
        txtNode = moXML.CreateElement("txt1");
        elm.AppendChild(txtNode);
        txtNode.InnerText = sFormula;
    }

    /// <summary>
    /// Writes fm nodes for the formula cells of one field area from the field list. Style 2, or
    /// style 4 with hm 1, reads only the first column (c2 = c1). Style 3, or style 4 with hm 2,
    /// reads only the first row (r2 = r1), and any other style reads the whole area. Cells are
    /// visited column by column, top to bottom, and an exception ends the walk silently.
    /// </summary>
    private void f_getFormula_fld(Worksheet sh, XmlElement f, int iTStyle, ref XmlElement fsNode, ref string errMsg)
    {
        int sheetId = sh.Index + 1;
        int lMode;
        string direction;
        XmlElement elm, txtNode, rcNode;
        int r1, r2, c1, c2;
        r1 = Util.GetAttributeInt(f, "r1", 0);
        r2 = Util.GetAttributeInt(f, "r2", 0);
        c1 = Util.GetAttributeInt(f, "c1", 0);
        c2 = Util.GetAttributeInt(f, "c2", 0);
        lMode = Util.GetAttributeInt(f, "hm", 0);
        if ((iTStyle == 2) || (iTStyle == 4) && (lMode == 1))
        {
            //横向
            direction = "r";
            c2 = c1;
        }
        else if ((iTStyle == 3) || (iTStyle == 4) && (lMode == 2))
        {
            //纵向
            direction = "c"; r2 = r1;
        }
        else
        {
            direction = "x";
        }

        int i, j;
        CellRange oCell;
        try
        {
            for (i = c1; i <= c2; i++)
            {
                for (j = r1; j <= r2; j++)
                {
                    oCell = sh.Range[j, i];
                    if (oCell.MergeArea == null || j <= oCell.Row)
                    {
                        if (oCell.HasFormula)
                        {
                            string sFormula = oCell.FormulaR1C1;
                            elm = moXML.CreateElement("fm");
                            fsNode.AppendChild(elm);
                            Util.SetAttribute(elm, "t", 0);
                            Util.SetAttribute(elm, "sh", sheetId);
                            txtNode = moXML.CreateElement("txt");
                            elm.AppendChild(txtNode);
                            txtNode.InnerText = sFormula;
                            txtNode = moXML.CreateElement("rcs");
                            elm.AppendChild(txtNode);
                            rcNode = moXML.CreateElement("rc");
                            txtNode.AppendChild(rcNode);
                            Util.SetAttribute(rcNode, "sh", sheetId);
                            Util.SetAttribute(rcNode, "i", mlRcI);
                            mlRcI = mlRcI + 1;
                            Util.SetAttribute(rcNode, "r1", j);
                            Util.SetAttribute(rcNode, "c1", i);
                            Util.SetAttribute(rcNode, "r2", (direction == "r" ? oCell.Row + oCell.Rows.Count() - 1 : j));
                            Util.SetAttribute(rcNode, "c2", (direction == "c" ? oCell.Column + oCell.Columns.Count() - 1 : i));
                            txtNode = moXML.CreateElement("pas");
                            elm.AppendChild(txtNode);
                            // Substring(1) drops the = from the R1C1 text.
                            sFormula = "," + sFormula.Substring(1) + ",";
                            fs_getSpec(ref sFormula, txtNode, rcNode, sheetId, j, i, ref errMsg, 0, 0, false);
                            sFormula = sFormula.Substring(1, sFormula.Length - 2);
                            txtNode = moXML.CreateElement("txt1");
                            elm.AppendChild(txtNode);
                            txtNode.InnerText = sFormula;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Tries to extend an rc node by range c in one direction: r for rows, c for columns, with x
    /// counted as r. It succeeds only when c starts right after the rc's current end (r2, or r1
    /// when r2 is absent) and fs_mergeRc_chkByPara confirms the formulas repeat. The end then grows
    /// by c's row or column count, and each pc child gets shifted bounds in _n attributes. Example:
    /// rc r1 3 with no r2 and a one-row c at row 4 gives r2 4.
    /// </summary>
    private bool fs_mergeRc(XmlElement rcNode, CellRange c, string flag)
    {
        bool fs_mergeRc = false;
        if (rcNode == null)
        {
            return false;
        }

        if (flag == "x")
        {
            flag = "r";
        }

        int e, d;
        string vx, vy;
        e = rcNode.Attributes.GetNamedItem(flag + "2") == null ? Util.GetAttributeInt(rcNode, flag + "1", 0) : Util.GetAttributeInt(rcNode, flag + "2", 0);
        d = 0;
        if (flag == "r")
        {
            if (c.Row == e + 1)
            {
                fs_mergeRc = true;
                d = c.Rows.Count();
            }
        }
        else
        {
            if (c.Column == e + 1)
            {
                fs_mergeRc = true;
                d = c.Columns.Count();
            }
        }

        if (!fs_mergeRc)
        {
            return false;
        }

        fs_mergeRc = fs_mergeRc_chkByPara(rcNode, c, flag);

        if (!fs_mergeRc)
        {
            return false;
        }

        e = e + d;
        Util.SetAttribute(rcNode, flag + "2", e);
        foreach (XmlElement paNode in rcNode.ChildNodes)
        {
            // rcNode's grandparent is the fm node, so this finds the pa with the same i under
            // fm/pas.
            XmlElement sOrgiPaNode = rcNode.ParentNode.ParentNode.SelectSingleNode("pas/pa[@i='" + paNode.GetAttribute("i") + "']") as XmlElement;
            vx = sOrgiPaNode.GetAttribute(flag + "1");
            vy = sOrgiPaNode.GetAttribute(flag + "2");
            // Relative ends of the reference (text starting with + or -, or 0) move by d with the
            // block, while absolute ends keep their position. A single-cell reference, whose
            // second text is empty, ends where it starts, and the end is never left below the
            // start.
            if (Strings.Left(vx, 1) == "+" || Strings.Left(vx, 1) == "-" || vx == "0")
            {
                if (paNode.Attributes.GetNamedItem(flag + "1_n") != null)
                {
                    e = Util.GetAttributeInt(paNode, flag + "1_n", 0);
                }
                else
                {
                    e = Util.GetAttributeInt(paNode, flag + "1", 0);
                }

                e = e + d;
            }
            else
            {
                e = Util.GetAttributeInt(paNode, flag + "1", 0);
            }

            Util.SetAttribute(paNode, flag + "1_n", e);
            if (Strings.Left(vy, 1) == "+" || Strings.Left(vy, 1) == "-" || vy == "0")
            {
                if (paNode.Attributes.GetNamedItem(flag + "2_n") != null)
                {
                    e = Util.GetAttributeInt(paNode, flag + "2_n", 0);
                }
                else
                {
                    e = Util.GetAttributeInt(paNode, flag + "2", 0);
                }

                e = e + d;
            }
            else if (vy == "")
            {
                e = Util.GetAttributeInt(paNode, flag + "1_n", 0);
            }
            else
            {
                e = Util.GetAttributeInt(paNode, flag + "2", 0);
            }

            if (e < Util.GetAttributeInt(paNode, flag + "1_n", 0))
            {
                e = Util.GetAttributeInt(paNode, flag + "1_n", 0);
            }

            Util.SetAttribute(paNode, flag + "2_n", e);

        }

        return true;
    }

    /// <summary>
    /// Checks that extending the rc to cell c keeps the formula pattern, using difPos, the distance
    /// of c from the rc start. For each pc whose pa has a relative end, a single-row (or
    /// single-column) reference is compared cell by cell, by R1C1 formula, with the cells difPos
    /// further on. Otherwise the cells swept by the moving end must contain no formulas. Any
    /// mismatch returns false.
    /// </summary>
    private bool fs_mergeRc_chkByPara(XmlElement rcNode, CellRange c, string flag)
    {
        //判断公式是否相同
        //获取第一列或第一行原始的公式与当前的公式比较

        int r0, c0, r1, c1, r2, c2, i, j;
        string s1, s2;
        CellRange cellTmp1;
        Worksheet xlsSheet1;
        r0 = Util.GetAttributeInt(rcNode, "r1", 0);
        c0 = Util.GetAttributeInt(rcNode, "c1", 0);
        bool isR1, isR2;
        isR1 = false;
        isR2 = false;
        int difPos;
        if (flag == "r")
        {
            difPos = c.Row - r0;
        }
        else
        {
            difPos = c.Column - c0;
        }
        foreach (XmlElement paNode in rcNode.ChildNodes)
        {
            r1 = Util.GetAttributeInt(paNode, "r1", 0);
            r2 = Util.GetAttributeInt(paNode, "r2", 0);
            c1 = Util.GetAttributeInt(paNode, "c1", 0);
            c2 = Util.GetAttributeInt(paNode, "c2", 0);
            xlsSheet1 = c.Worksheet;
            XmlElement sOrgiPcNode = rcNode.ParentNode.ParentNode.SelectSingleNode("pas/pa[@i='" + paNode.GetAttribute("i") + "']") as XmlElement;

            string Ref1, Ref2;
            Ref1 = sOrgiPcNode.GetAttribute(flag + "1");
            Ref2 = sOrgiPcNode.GetAttribute(flag + "2");
            // isR1 and isR2 are true for absolute ends, and a reference whose ends are both
            // absolute needs no check.
            isR1 = true;
            isR2 = true;
            if (Strings.Left(Ref1, 1) == "+" || Strings.Left(Ref1, 1) == "-" || Ref1 == "0")
            {
                isR1 = false;
            }
            if (Strings.Left(Ref2, 1) == "+" || Strings.Left(Ref2, 1) == "-" || Ref2 == "0")
            {
                isR2 = false;
            }

            //当公式位置不一致时
            if (!(isR1 && isR2))
            {
                if ((flag == "r" && r1 == r2) || (flag == "c" && c1 == c2))
                {
                    for (i = r1; i <= r2; i++)
                    {
                        for (j = c1; j <= c2; j++)
                        {
                            s1 = "";
                            s2 = "";

                            cellTmp1 = xlsSheet1.Range[i, j];
                            if (cellTmp1.HasFormula)
                            {
                                if (cellTmp1.MergeArea == null || (i <= cellTmp1.Row && j <= cellTmp1.Column))
                                {
                                    // The R1C1 text falls back to the array formula text when
                                    // reading it throws.
                                    try
                                    {
                                        s1 = cellTmp1.FormulaR1C1;
                                    }
                                    catch (Exception)
                                    {
                                        s1 = cellTmp1.FormulaArrayR1C1;
                                    }
                                }
                            }

                            //原始公式变化
                            if (flag == "r")
                            {
                                cellTmp1 = xlsSheet1.Range[i + difPos, j];
                                if (cellTmp1.HasFormula && (cellTmp1.MergeArea == null || (i + difPos <= cellTmp1.Row && j <= cellTmp1.Column)))
                                {
                                    try
                                    {
                                        s2 = cellTmp1.FormulaR1C1;
                                    }
                                    catch (Exception)
                                    {
                                        s2 = cellTmp1.FormulaArrayR1C1;
                                    }
                                }
                            }
                            else
                            {
                                cellTmp1 = xlsSheet1.Range[i, j + difPos];
                                if (cellTmp1.HasFormula)
                                {
                                    if (cellTmp1.MergeArea == null || (i <= cellTmp1.Row && j + difPos <= cellTmp1.Column))
                                    {
                                        try
                                        {
                                            s2 = cellTmp1.FormulaR1C1;
                                        }
                                        catch (Exception)
                                        {
                                            s2 = cellTmp1.FormulaArrayR1C1;
                                        }
                                    }
                                }
                            }

                            //公式变化不相同
                            if (s1 != s2)
                            {
                                return false;
                            }
                        }
                    }
                }
                else if (!isR1)
                {
                    // Only the first end moves, so the cells from the old start to just before the
                    // shifted start must contain no formulas.
                    if (flag == "r")
                    {
                        r2 = r1 + difPos - 1;
                    }
                    else
                    {
                        c2 = c1 + difPos - 1;
                    }

                    for (i = r1; i <= r2; i++)
                    {
                        for (j = c1; j <= c2; j++)
                        {
                            cellTmp1 = xlsSheet1.Range[i, j];
                            if (cellTmp1.HasFormula)
                            {
                                return false;
                            }
                        }
                    }
                }
                else if (!isR2)
                {
                    // Only the second end moves, so the cells from the old end to the shifted end
                    // must contain no formulas.
                    if (flag == "r")
                    {
                        r1 = r2;
                        r2 = r2 + difPos;
                    }
                    else
                    {
                        c1 = c2;
                        c2 = c2 + difPos;
                    }

                    for (i = r1; i <= r2; i++)
                    {
                        for (j = c1; j <= c2; j++)
                        {
                            cellTmp1 = xlsSheet1.Range[i, j];
                            if (cellTmp1.HasFormula)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Builds a sheet's att node. The standard node holds the default row height, a standard width,
    /// the frozen pane split and the default font. When getActiveWindowAtt is true it also holds
    /// the zero, gridline and header flags as 1 or 0. rows and cols nodes follow, listing
    /// non-standard heights and widths.
    /// </summary>
    private XmlElement f_getSheetAttNode(Worksheet sh, ref string errMsg, bool getActiveWindowAtt)
    {
        // <att height="15.43" width="59.89" hide="0" fontname="宋体"
        // fontsize="10" splitrow="0" splitcolumn="0" zero="1" gridline="1" header="1"/>
        XmlElement attNode = moXML.CreateElement("att");
        XmlElement std = moXML.CreateElement("standard");
        attNode.AppendChild(std);
        double lStandardHeight = sh.DefaultRowHeight;
        // The standard width starts from column IV's width and is raised to DefaultColumnWidth *
        // 5.625 when smaller. A zero height or width becomes 1.
        double lStandardWidth = sh.Range["IV1"].ColumnWidth;
        if (lStandardWidth < sh.DefaultColumnWidth * 5.625)
        {
            lStandardWidth = sh.DefaultColumnWidth * 5.625;
        }

        if (lStandardHeight == 0)
        {
            lStandardHeight = 1;
        }

        if (lStandardWidth == 0)
        {
            lStandardWidth = 1;
        }

        //冻结窗格属性值获取
        Worksheet tmpSh;
        // Frozen panes are read with the sheet active, and the previously active sheet is
        // activated again afterwards.
        tmpSh = m_oXl.ActiveSheet;
        sh.Activate();
        if (sh.IsFreezePanes)
        {
            int splitRow, splitColumn;
            sh.GetFreezePanes(out splitRow, out splitColumn);
            Util.SetAttribute(std, "splitrow", splitRow);
            Util.SetAttribute(std, "splitcolumn", splitColumn);
        }
        tmpSh.Activate();
        std.SetAttribute("height", lStandardHeight.ToString());
        std.SetAttribute("width", lStandardWidth.ToString());
        std.SetAttribute("fontname", msAttFont);
        Util.SetAttribute(std, "fontsize", cstAttFontSize);
        if (getActiveWindowAtt)
        {
            Util.SetAttribute(std, "zero", sh.IsDisplayZeros ? 1 : 0);
            Util.SetAttribute(std, "gridline", sh.GridLinesVisible ? 1 : 0);
            Util.SetAttribute(std, "header", sh.RowColumnHeadersVisible ? 1 : 0);
        }

        GetCss_GetRowsHeight(attNode, sh, lStandardHeight, moXML);

        GetCss_GetColsWidth(attNode, sh, lStandardWidth, moXML);
        return attNode;
    }

    /// <summary>
    /// Rebuilds the rows node from the allocated range. Every row whose height differs from
    /// lStandardHeight and is not auto-fit is listed, as is every hidden row at height 0. Rows are
    /// grouped by height into rowheight nodes, and a row directly below a run of the same height
    /// extends that run. Example: rows 3, 4 and 5 at 20.25 give one rowheight height 20.25 holding
    /// row r1 3 r2 5.
    /// </summary>
    public void GetCss_GetRowsHeight(XmlElement oAttNode, Worksheet sh, double lStandardHeight, XmlDocument oXml)
    {
        double nTmp = 0;
        XmlElement elRow;
        bool newRheight = false;

        //重新生成rows节点
        if (oAttNode.SelectSingleNode("rows") != null)
        {
            oAttNode.RemoveChild(oAttNode.SelectSingleNode("rows"));
        }

        CellRange sheetUsedRange = sh.AllocatedRange;

        // An allocated range with no rows leaves the att node without a rows node.
        if (sheetUsedRange.Rows.Count() == 0)
        {//整表没有有效值
            return;
        }

        int rowCnt = sheetUsedRange.Rows.Count();
        XmlElement rowsEl = oXml.CreateElement("rows");
        oAttNode.AppendChild(rowsEl);
        for (int i = 0; i < rowCnt; i++)
        {
            newRheight = false;
            int rowIndex = sheetUsedRange.Rows[i].EntireRow.Row;

            //隐藏行高度为0
            if (sh.GetRowIsHide(rowIndex))
            {
                nTmp = 0;
            }
            else
            {
                nTmp = sheetUsedRange.Rows[i].EntireRow.RowHeight;
            }

            if ((nTmp != lStandardHeight && !sh.GetRowIsAutoFit(rowIndex)) || nTmp == 0)
            {
                // The height is formatted with up to four decimals for the XPath comparison.
                XmlElement rowEl = rowsEl.SelectSingleNode("rowheight[@height=" + Strings.Format(nTmp, "#####0.####") + "]") as XmlElement;
                if (rowEl == null)
                {
                    rowEl = oXml.CreateElement("rowheight");
                    rowsEl.AppendChild(rowEl);
                    rowEl.SetAttribute("height", nTmp.ToString());
                    elRow = oXml.CreateElement("row");
                    rowEl.AppendChild(elRow);
                    elRow.SetAttribute("r1", rowIndex.ToString());
                    elRow.SetAttribute("r2", rowIndex.ToString());
                    newRheight = true;
                }

                if (!newRheight)
                {
                    elRow = rowEl.SelectSingleNode("row[@r2=" + (rowIndex - 1).ToString() + "]") as XmlElement;
                    if (elRow != null)
                    {
                        elRow.SetAttribute("r2", rowIndex.ToString());
                    }
                    else
                    {
                        elRow = oXml.CreateElement("row");
                        rowEl.AppendChild(elRow);
                        elRow.SetAttribute("r1", rowIndex.ToString());
                        elRow.SetAttribute("r2", rowIndex.ToString());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Applies the same scheme to columns. Each width is ColumnWidth * 8.5, hidden columns count as
    /// 0, and columns differing from lStandardWidth are listed under colwidth nodes. colwidth nodes
    /// are looked up by nTmp and new ones store the width converted by Px2Pt.
    /// </summary>
    public void GetCss_GetColsWidth(XmlElement oAttNode, Worksheet sh, double lStandardWidth, XmlDocument oXml)
    {
        double nTmp = 0;
        XmlElement elCol;

        //重新生成cols节点
        if (oAttNode.SelectSingleNode("cols") != null)
        {
            oAttNode.RemoveChild(oAttNode.SelectSingleNode("cols"));
        }

        CellRange sheetUsedRange = sh.AllocatedRange;
        int colCnt = sheetUsedRange.Columns.Count();
        XmlElement colsEl = oXml.CreateElement("cols");
        oAttNode.AppendChild(colsEl);
        // Unlike the rows node, an empty cols node is still appended when there are no columns.
        if (colCnt == 0)
        {
            return;
        }

        colCnt = sheetUsedRange.Columns.Count();
        for (int i = 0; i < colCnt; i++)
        {
            bool newCW = false;
            int colIndex = sheetUsedRange.Columns[i].EntireColumn.Column;

            //隐藏列宽度为0
            if (sh.GetColumnIsHide(colIndex))
            {
                nTmp = 0;
            }
            else
            {
                nTmp = sheetUsedRange.Columns[i].EntireColumn.ColumnWidth * 8.5;
            }

            if (nTmp != lStandardWidth || nTmp == 0)//列宽不同或列宽为0
            {
                XmlElement colEl = colsEl.SelectSingleNode("colwidth[@width=" + Strings.Format(nTmp, "#####0.####") + "]") as XmlElement;
                if (colEl == null)
                {
                    colEl = oXml.CreateElement("colwidth");
                    colsEl.AppendChild(colEl);
                    colEl.SetAttribute("width", Px2Pt(nTmp).ToString());
                    elCol = oXml.CreateElement("col");
                    colEl.AppendChild(elCol);
                    elCol.SetAttribute("c1", colIndex.ToString());
                    elCol.SetAttribute("c2", colIndex.ToString());
                    newCW = true;
                }
                // A column right after a run inside an existing colwidth node extends that run;
                // otherwise a new col entry starts.
                if (!newCW)
                {
                    elCol = colEl.SelectSingleNode("col[@c2=" + (colIndex - 1).ToString() + "]") as XmlElement;
                    if (elCol != null)
                    {
                        elCol.SetAttribute("c2", colIndex.ToString());
                    }
                    else
                    {
                        elCol = oXml.CreateElement("col");
                        colEl.AppendChild(elCol);
                        elCol.SetAttribute("c1", colIndex.ToString());
                        elCol.SetAttribute("c2", colIndex.ToString());
                    }
                }
            }
        }
    }

    //将px转为pt
    private double Px2Pt(double v)
    {
        // Converts pixels to points at 96 dpi, so 96 px become 72 pt.
        return v * 72d / 96d;
    }

    //将pt转为px
    private double Pt2Px(double v)
    {
        // Converts points back to pixels, so 72 pt become 96 px.
        return v * 96d / 72d;
    }

    /// <summary>
    /// Lists every Picture-type shape on every sheet as a pic node, with no visibility or name
    /// filter. Size and position are converted from pixels to points, and the file name is the
    /// picture name plus .bmp. t_rela, l_rela and the row and column anchors are written
    /// unconverted.
    /// </summary>
    private bool f_GetPics(ref XmlElement picsNode, string sBk, string sPath, ref string errMsg)
    {
        XmlElement el;
        foreach (var sheetEntry in m_oXl.Worksheets)
        {
            Worksheet sh = sheetEntry as Worksheet;
            if (sh.HasPictures)
            {
                foreach (var picShapeEntry in sh.Pictures)
                {
                    ExcelPicture pic = picShapeEntry as ExcelPicture;
                    if (pic.ShapeType == ExcelShapeType.Picture)
                    {
                        el = moXML.CreateElement("pic");
                        picsNode.AppendChild(el);
                        el.SetAttribute("i", pic.Name);
                        el.SetAttribute("State", "1");
                        Util.SetAttribute(el, "sh", sh.Index + 1);
                        el.SetAttribute("name", pic.Name);
                        el.SetAttribute("type", ".bmp");
                        el.SetAttribute("utype", "1");
                        el.SetAttribute("path", pic.Name + ".bmp");
                        // Example: a 120 x 80 px picture gets w 90 and h 60.
                        el.SetAttribute("h", Px2Pt(pic.Height).ToString());
                        el.SetAttribute("w", Px2Pt(pic.Width).ToString());
                        el.SetAttribute("t", Px2Pt(pic.Top).ToString());
                        Util.SetAttribute(el, "t_rela", pic.Top - pic.TopRowOffset);
                        el.SetAttribute("l", Px2Pt(pic.Left).ToString());
                        Util.SetAttribute(el, "l_rela", pic.Left);
                        Util.SetAttribute(el, "r", pic.TopRow);
                        Util.SetAttribute(el, "c", pic.LeftColumn);
                        Util.SetAttribute(el, "r2", pic.BottomRow);
                        el.SetAttribute("ismove", "0");
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Appends one chart node per chart on every sheet, tagged with the sheet's Index, and fills it
    /// in f_GetChart.
    /// </summary>
    private void f_GetCharts(ref XmlElement chartsNode, string sBk, ref string errMsg)
    {
        // chartsNode为包含图表的xml节点
        // sBk：前端传入的统计数据，errMsg记录错误信息
        Worksheet sh = null;
        foreach (var sheetEntry in m_oXl.Worksheets)
        {
            sh = sheetEntry as Worksheet;
            if (sh.Charts.Count != 0)
            {
                foreach (var chartEntry in sh.Charts)
                {
                    var chart = chartEntry as Chart;
                    var pChartItem = moXML.CreateElement("chart");
                    Util.SetAttribute(pChartItem, "sheet", sh.Index);
                    chartsNode.AppendChild(pChartItem);
                    f_GetChart(chart, ref pChartItem, sBk, ref errMsg);
                }
            }
        }
    }

    /// <summary>
    /// Writes a Border node with the line pattern and weight. Unless the colour formats as #000000,
    /// it adds the colour and its ARGB integer. A missing border or pattern None writes nothing.
    /// </summary>
    private void f_GetChart_Border2Xml(IChartBorder thisBorder, XmlElement ParentNode)
    {
        XmlElement el;
        string bcolHex;
        if (thisBorder == null)
        {
            return;
        }

        if (thisBorder.Pattern == ChartLinePatternType.None)
        {
            return;
        }

        el = moXML.CreateElement("Border");
        ParentNode.AppendChild(el);
        Util.SetAttribute(el, "LineStyle", (int)thisBorder.Pattern);
        Util.SetAttribute(el, "Weight", (int)thisBorder.Weight);
        bcolHex = getHTMLColor(thisBorder.Color);
        if (bcolHex != "#000000")
        {
            el.SetAttribute("Color", bcolHex);
            Util.SetAttribute(el, "Color_RGB", thisBorder.Color.ToArgb());
        }
    }

    /// <summary>
    /// Fills one chart node in a fixed order. It writes size and position, chart type settings,
    /// area border, rounded corners and background colours, then a datasource with one series node
    /// per series. PointsCount, axes, chart options and chart groups follow.
    /// </summary>
    private void f_GetChart(Chart oChart, ref XmlElement chartNode, string sBk, ref string errMsg)
    {
        Util.SetAttribute(chartNode, "width", oChart.Width);
        Util.SetAttribute(chartNode, "height", oChart.Height);
        Util.SetAttribute(chartNode, "top", oChart.Top);
        Util.SetAttribute(chartNode, "left", oChart.Left);

        //#1 图表类型，三维数据设置
        f_getChart_Chart2Xml(oChart, chartNode);

        //#2 图表全局边框
        f_GetChart_Border2Xml(oChart.ChartArea.Border, chartNode);

        //#3 图表圆角矩形
        if (oChart.ChartArea.IsBorderCornersRound)
        {
            Util.SetAttribute(chartNode, "RoundedCorners", 1);
        }

        //#5 图表区背景色
        string bgHex = getHTMLColor(oChart.ChartArea.Fill.ForeColor);
        if (bgHex != "#FFFFFF")
        {
            chartNode.SetAttribute("bgColor", bgHex);
        }

        //#6 绘图区背景色
        bgHex = getHTMLColor(oChart.PlotArea.Fill.ForeColor);
        // A system colour on the plot area is replaced by the chart area's colour.
        if (oChart.PlotArea.Fill.ForeColor.IsSystemColor)
        {
            bgHex = getHTMLColor(oChart.ChartArea.Fill.ForeColor);
        }

        if (bgHex == "#FFFFFF")
        {
            chartNode.SetAttribute("bgColorPlot", bgHex);
        }

        XmlElement datasourceNode = moXML.CreateElement("datasource");
        chartNode.AppendChild(datasourceNode);
        // PointsCount is the largest r2 - r1 or c2 - c1 over the first values item of each series,
        // for example 11 for values in B2:B13. It is written only when positive.
        int lPointsCount = 0;
        foreach (var serieEntry in oChart.Series)
        {
            //#7 系列
            var thisSeries = serieEntry as ChartSerie;
            var pSeries = moXML.CreateElement("series");
            datasourceNode.AppendChild(pSeries);
            f_GetChart_Series2Xml(thisSeries, pSeries, sBk, ref errMsg);

            //#8 系列数据最多点
            var pValue = pSeries.SelectSingleNode("values/item");
            if (pValue != null)
            {
                int lRowNum = Util.GetAttributeInt(pValue, "r2", 0) - Util.GetAttributeInt(pValue, "r1", 0);
                if (lRowNum > lPointsCount)
                {
                    lPointsCount = lRowNum;
                }

                lRowNum = Util.GetAttributeInt(pValue, "c2", 0) - Util.GetAttributeInt(pValue, "c1", 0);
                if (lRowNum > lPointsCount)
                {
                    lPointsCount = lRowNum;
                }
            }
        }

        if (lPointsCount > 0)
        {
            Util.SetAttribute(chartNode, "PointsCount", lPointsCount);
        }

        //#10 输出图表坐标轴属性
        XmlElement axesNode = moXML.CreateElement("axes");
        chartNode.AppendChild(axesNode);
        f_GetChart_Axes2Xml(oChart, axesNode);

        //#11 图表选项：标题，图例，数据表
        XmlElement chartOptionsNode = moXML.CreateElement("chartOption");
        chartNode.AppendChild(chartOptionsNode);
        f_GetChart_GetOption(oChart, chartOptionsNode);

        //#12 组图表选项
        f_GetChart_ChartGroups2Xml(oChart, chartNode);
    }

    //输出图表标题XML
    private void f_GetChart_Title2Xml(Chart thisChart, XmlElement ParentNode)
    {
        // Adds a title node with its caption and text style, but only when the chart has a title.
        if (!thisChart.HasChartTitle)
        {
            return;
        }
        XmlElement xmlTitle = moXML.CreateElement("title");
        ParentNode.AppendChild(xmlTitle);
        xmlTitle.SetAttribute("caption", thisChart.ChartTitle);
        f_GetChart_TextAreaProp(thisChart.ChartTitleArea, xmlTitle);
    }

    //#11 输出图表选项XML
    private void f_GetChart_GetOption(Chart thisChart, XmlElement ParentNode)
    {
        // A legend node is always written. ifHas 1 comes with position 1 top, 2 bottom, 3 left, 4
        // right, or 0 otherwise; without a legend ifHas is 0. The legend's text style is read in
        // both cases.
        XmlElement xmlLegend;

        f_GetChart_Title2Xml(thisChart, ParentNode);

        xmlLegend = moXML.CreateElement("legend");
        ParentNode.AppendChild(xmlLegend);
        if (thisChart.HasLegend)
        {
            Util.SetAttribute(xmlLegend, "ifHas", 1);
            Util.SetAttribute(xmlLegend, "position", 0);
            switch (thisChart.Legend.Position)
            {
                case LegendPositionType.Top:
                    Util.SetAttribute(xmlLegend, "position", 1);
                    break;
                case LegendPositionType.Bottom:
                    Util.SetAttribute(xmlLegend, "position", 2);
                    break;
                case LegendPositionType.Left:
                    Util.SetAttribute(xmlLegend, "position", 3);
                    break;
                case LegendPositionType.Right:
                    Util.SetAttribute(xmlLegend, "position", 4);
                    break;
            }
        }
        else
        {
            Util.SetAttribute(xmlLegend, "ifHas", 0);
        }

        f_GetChart_TextAreaProp(thisChart.Legend.TextArea, xmlLegend);
        if (thisChart.HasDataTable)
        {
            Util.SetAttribute(ParentNode, "HasDataTable", 1);
        }
    }

    //输出绘图区或系列颜色XML
    private void f_GetChart_BgColor2Xml(IChartInterior thisInterior, XmlElement Node)
    {
        // Writes BGColor and its ARGB integer for a filled interior whose colour does not format
        // as #FFFFFF.
        if (thisInterior == null)
        {
            return;
        }

        if (thisInterior.Pattern == ExcelPatternType.None)
        {
            return;
        }

        string bgHex = getHTMLColor(thisInterior.BackgroundColor);
        if (bgHex != "#FFFFFF")
        {
            Node.SetAttribute("BGColor", bgHex);
            Util.SetAttribute(Node, "BGColor_RGB", thisInterior.BackgroundColor.ToArgb());
        }
    }

    /// <summary>
    /// Collects the font, fill and border of a text area onto objNode.
    /// </summary>
    private void f_GetChart_TextAreaProp(ChartTextArea obj, XmlElement objNode)
    {
        if (obj.Font != null)
        {
            f_GetChart_Font2Xml(obj.Font, objNode);
        }

        IChartInterior objI = ((IChartFillBorder)obj.FrameFormat).Interior;
        if (objI != null)
        {
            f_GetChart_BgColor2Xml(objI, objNode);
        }

        IChartBorder objB = obj.FrameFormat.Border;
        if (objB != null)
        {
            f_GetChart_Border2Xml(objB, objNode);
        }
    }

    private void f_GetChart_ChartGroups2Xml(Chart chartCtl, XmlElement chartNode)
    {
    }

    //#10 输出图表坐标轴
    private void f_GetChart_Axes2Xml(Chart chart, XmlElement axesRoot)
    {
        // Only the plain Pie type gets no axis nodes. Otherwise the primary category axis is
        // written as x, and the secondary category axis as y when present.
        if (chart.ChartType == ExcelChartType.Pie)
        {
            return;
        }

        if (chart.PrimaryCategoryAxis != null)
        {
            f_GetChart_Axis2Xml("x", chart.PrimaryCategoryAxis, axesRoot);
        }

        if (chart.SecondaryCategoryAxis != null)
        {
            f_GetChart_Axis2Xml("y", chart.SecondaryCategoryAxis, axesRoot);
        }
    }

    /// <summary>
    /// Writes one axis node with scale, tick and gridline settings as integers, booleans as 1 or 0.
    /// It adds an optional title and a TickLabels node carrying the number format and the font of
    /// the axis title area.
    /// </summary>
    private void f_GetChart_Axis2Xml(string axisType, ChartCategoryAxis axisObj, XmlElement axesRoot)
    {
        XmlElement axisOptions, axisTitle, TickLabels;
        axisOptions = moXML.CreateElement("axis");
        axesRoot.AppendChild(axisOptions);
        axisOptions.SetAttribute("type", axisType);
        Util.SetAttribute(axisOptions, "AxisBetweenCategories", (axisObj.AxisBetweenCategories ? 1 : 0));
        Util.SetAttribute(axisOptions, "BaseUnit", (int)axisObj.BaseUnit); //0自动 =1天 2月 3年
        Util.SetAttribute(axisOptions, "BaseUnitIsAuto", (axisObj.BaseUnitIsAuto ? 1 : 0));
        Util.SetAttribute(axisOptions, "CategoryType", (int)axisObj.CategoryType); //0自动 1时间刻度 2文字刻度
        Util.SetAttribute(axisOptions, "Crosses", (int)axisObj.CrossingPoint);
        Util.SetAttribute(axisOptions, "CrossesAt", (int)axisObj.CrossesAt);
        Util.SetAttribute(axisOptions, "HasMajorGridlines", axisObj.HasMajorGridLines ? 1 : 0);
        Util.SetAttribute(axisOptions, "HasMinorGridlines", axisObj.HasMinorGridLines ? 1 : 0);
        Util.SetAttribute(axisOptions, "MajorUnitIsAuto", axisObj.BaseUnitIsAuto ? 1 : 0);
        Util.SetAttribute(axisOptions, "MajorUnit", (int)axisObj.MajorUnit);
        Util.SetAttribute(axisOptions, "MajorTickMark", (int)axisObj.MajorTickMark);
        Util.SetAttribute(axisOptions, "MajorUnitScale", (int)axisObj.MajorUnitScale);
        Util.SetAttribute(axisOptions, "MinorUnit", (int)axisObj.MinorUnit);
        Util.SetAttribute(axisOptions, "MinorTickMark", (int)axisObj.MinorTickMark);
        Util.SetAttribute(axisOptions, "MinorUnitScale", (int)axisObj.MinorUnitScale);
        Util.SetAttribute(axisOptions, "MaximumScale", (int)axisObj.MajorUnitScale);
        Util.SetAttribute(axisOptions, "MaximumScaleIsAuto", (axisObj.IsAutoMax ? 1 : 0));
        Util.SetAttribute(axisOptions, "MinimumScale", (int)axisObj.MinorUnitScale);
        Util.SetAttribute(axisOptions, "MinimumScaleIsAuto", (axisObj.IsAutoMin ? 1 : 0));
        Util.SetAttribute(axisOptions, "ScaleType", (int)axisObj.AxisType);
        Util.SetAttribute(axisOptions, "TickLabelPosition", (int)axisObj.TickLabelPosition);
        Util.SetAttribute(axisOptions, "TickLabelSpacing", axisObj.TickLabelSpacing);
        Util.SetAttribute(axisOptions, "TickMarkSpacing", axisObj.TickMarkSpacing);

        if (axisObj.HasAxisTitle)
        {
            axisTitle = moXML.CreateElement("title");
            axisOptions.AppendChild(axisTitle);
            axisTitle.SetAttribute("caption", axisObj.Title);
        }
        //TickLabels格式
        TickLabels = moXML.CreateElement("TickLabels");
        axisOptions.AppendChild(TickLabels);
        TickLabels.SetAttribute("NumberFormat", axisObj.NumberFormat);

        f_GetChart_Font2Xml(axisObj.TitleArea.Font, TickLabels);
    }

    /// <summary>
    /// Writes a Font node from the non-empty parts produced by f_GetFont. The node is appended only
    /// when at least one attribute was set.
    /// </summary>
    private void f_GetChart_Font2Xml(IFont fnt, XmlElement ParentNode)
    {
        XmlElement el;
        string sFontName, sFontSize, sForeColor, sFontStyle;
        int lForeColor_RGB;
        if (fnt == null)
        {
            return;
        }

        el = moXML.CreateElement("Font");
        sFontName = "";
        sFontSize = "";
        sForeColor = "";
        sFontStyle = "";
        lForeColor_RGB = 0;
        f_GetFont(fnt, ref sFontName, ref sFontSize, ref sForeColor, ref sFontStyle, ref lForeColor_RGB);
        if (!string.IsNullOrWhiteSpace(sFontName))
        {
            el.SetAttribute("FontName", sFontName);
        }

        if (!string.IsNullOrWhiteSpace(sFontSize))
        {
            el.SetAttribute("FontSize", sFontSize);
        }

        if (!string.IsNullOrWhiteSpace(sForeColor))
        {
            el.SetAttribute("ForeColor", sForeColor);
            Util.SetAttribute(el, "ForeColor_RGB", lForeColor_RGB);
        }

        if (!string.IsNullOrWhiteSpace(sFontStyle))
        {
            el.SetAttribute("FontStyle", sFontStyle);
        }

        if (el.Attributes.Count == 0)
        {
            return;
        }

        ParentNode.AppendChild(el);
    }

    /// <summary>
    /// Reads a font's name, size, colour and style into the ref strings. The size is truncated to
    /// whole points and blanked at the default 10, so 10.5 pt gives an empty size and 11.5 gives
    /// 11pt; a size of 0 or less gives 0pt. Black is blanked. Style joins bold, italic and single
    /// underline with spaces and starts with a space when not bold, as in " italic".
    /// </summary>
    private void f_GetFont(IFont oFont, ref string sFontName, ref string sFontSize, ref string sForeColor, ref string sFontStyle, ref int lForeColor_RGB)
    {
        if (oFont.FontName != "")
        {
            sFontName = oFont.FontName;
        }

        int tmpFontSize = 0;
        if (oFont.Size > 0)
        {
            tmpFontSize = (int)oFont.Size;
        }

        sFontSize = tmpFontSize + "pt";
        if (sFontSize == (cstAttFontSize + "pt"))
        {
            sFontSize = "";
        }

        sForeColor = getHTMLColor(oFont.Color);
        lForeColor_RGB = ParseRGB(oFont.Color);

        if (sForeColor == "#000000")
        {
            sForeColor = "";
        }

        if (oFont.IsBold)
        {
            sFontStyle = "bold";
        }

        if (oFont.IsItalic)
        {
            sFontStyle = sFontStyle + " italic";
        }

        if (oFont.Underline == FontUnderlineType.Single)
        {
            sFontStyle = sFontStyle + " underline";
        }
    }

    //输出具体系列
    private void f_GetChart_Series2Xml(ChartSerie thisSeries, XmlElement seriesNode, string sBk, ref string errMsg)
    {
        // Builds one series node: properties, a series formula attribute, then caption, catagory,
        // values, data labels and border nodes. The formula text name,category,values,index is
        // assembled from Spire's series objects and then split apart again. When the caption names
        // a sheet missing from sBk, the series stops after its caption node.
        f_GetChart_SeriesProp2Xml(thisSeries, seriesNode);

        string fml = "";
        try
        {
            fml = thisSeries.NameOrFormula.Replace("=", "")
                  + "," + thisSeries.CategoryLabels.RangeGlobalAddress
                  + "," + (thisSeries.Values as CellRange).RangeGlobalAddress
                  + "," + (thisSeries.Index + 1);
        }
        catch (Exception e)
        {
            // A series without a category range makes CategoryLabels fail with a message
            // containing firstCol or lastCol, and the category part is then left empty. Any other
            // failure is rethrown with a localized message and propagates out of
            // tmp_createWebContent.
            if (e.Message.Contains("firstCol or lastCol"))
            {
                //没有设置类别轴
                fml = thisSeries.NameOrFormula.Replace("=", "")
                      + ",,"
                      + (thisSeries.Values as CellRange).RangeGlobalAddress
                      + "," + (thisSeries.Index + 1);
            }
            else
            {
                throw new Exception(Util.GetString(Resources.res.ResourceManager, "R84316", "图表定义缺少系列或类别") + "[" + e.Message + "]");
            }
        }

        // The attribute keeps the =SERIES(...) form with single quotes removed; its name is
        // spelled fomula.
        seriesNode.SetAttribute("fomula", "=SERIES(" + fml.Replace("'", "") + ")");

        //系列公式形如：SERIES({name},{catagory},{values},{groupit})
        //将此公式用“,”分为四份。对于category在输出XML时再拆分
        string[] arr;
        // Four parts are expected: name, category, values and plot order. More parts mean a part
        // contained commas, and f_GetChart_ParseSeriesFormula rebuilds parts 1 and 2.
        arr = fml.Split(',');

        //类别值>1个时产生分割，重组arr
        if (arr.Length > 4)
        {
            f_GetChart_ParseSeriesFormula(fml, ref arr);
        }

        //- [新建节点]caption*1
        XmlElement captionNode = moXML.CreateElement("caption");
        seriesNode.AppendChild(captionNode);

        if (!f_GetChart_SeriesCaption2Xml(arr[0], captionNode, sBk, ref errMsg))
        {
            return;
        }

        //- [新建节点]catagory*1
        XmlElement catagoryNode = moXML.CreateElement("catagory");
        seriesNode.AppendChild(catagoryNode);
        f_GetChart_Catagory2Xml(thisSeries, arr[1], catagoryNode, sBk, ref errMsg);

        //- [新建节点]values*1
        XmlElement valuesNode = moXML.CreateElement("values");
        seriesNode.AppendChild(valuesNode);
        f_GetChart_Values2Xml(arr[2], valuesNode, sBk, ref errMsg);

        //各系列分类数据显示
        f_GetChart_DataLabels2Xml(thisSeries, seriesNode);

        //系列线型输出
        IChartBorder pSeriesLine = thisSeries.DataLabels.FrameFormat.Border;
        // The series line is taken from the border of the data labels' frame.
        if (pSeriesLine != null)
        {
            f_GetChart_Border2Xml(pSeriesLine, seriesNode);
        }
    }

    /// <summary>
    /// Writes a dataLabel node with ifHas. When labels exist it adds the number format and a
    /// Position code: BestFit for Line series, Above for all others. The six show flags follow as 1
    /// or 0, then the labels' text style.
    /// </summary>
    private void f_GetChart_DataLabels2Xml(ChartSerie thisSeries, XmlElement seriesNode)
    {
        XmlElement DataLabelsNode = moXML.CreateElement("dataLabel");
        seriesNode.AppendChild(DataLabelsNode);

        Util.SetAttribute(DataLabelsNode, "ifHas", (thisSeries.DataLabels != null ? 1 : 0));
        if (thisSeries.DataLabels == null)
        {
            return;
        }

        ChartDataLabels DataLabels = thisSeries.DataLabels;

        DataLabelsNode.SetAttribute("NumberFormat", DataLabels.NumberFormat);

        Util.SetAttribute(DataLabelsNode, "NumberFormatLinked", 1);

        DataLabelsNode.SetAttribute("NumberFormatLocal", DataLabels.NumberFormat);
        if (thisSeries.SerieType == ExcelChartType.Line)
        {
            Util.SetAttribute(DataLabelsNode, "Position", (int)PositionDic[DataLabelPositionType.BestFit]);
        }
        else
        {
            Util.SetAttribute(DataLabelsNode, "Position", (int)PositionDic[DataLabelPositionType.Above]);
        }

        Util.SetAttribute(DataLabelsNode, "ShowBubbleSize", (DataLabels.HasBubbleSize ? 1 : 0));
        Util.SetAttribute(DataLabelsNode, "ShowCategoryName", (DataLabels.HasCategoryName ? 1 : 0));
        Util.SetAttribute(DataLabelsNode, "ShowLegendKey", (DataLabels.HasLegendKey ? 1 : 0));
        Util.SetAttribute(DataLabelsNode, "ShowPercentage", (DataLabels.HasPercentage ? 1 : 0));
        Util.SetAttribute(DataLabelsNode, "ShowSeriesName", (DataLabels.HasSeriesName ? 1 : 0));
        Util.SetAttribute(DataLabelsNode, "ShowValue", (DataLabels.HasValue ? 1 : 0));

        //系列分类名称“文本样式”输出
        f_GetChart_TextAreaProp(DataLabels.TextArea, DataLabelsNode);
    }

    /// <summary>
    /// Re-splits a series formula whose category or values contain commas. The text between the
    /// first and last comma is cut into category and values, and surrounding parentheses are
    /// stripped. Example: N,(A,B),(C,D),1 gives arr[1] A,B and arr[2] C,D, while arr[0] stays N.
    /// </summary>
    private void f_GetChart_ParseSeriesFormula(string formula, ref string[] arr)
    {
        arr = formula.Split(',');
        int pos = Strings.InStr(formula, ",", CompareMethod.Binary);
        int pos2 = Strings.InStrRev(formula, ",", -1, CompareMethod.Binary);

        string tmp = Strings.Mid(formula, pos + 1, pos2 - pos - 1);
        if (Strings.Left(tmp, 1) == "(")//分类值在括号中
        {
            pos = Strings.InStr(tmp, "),", CompareMethod.Binary);
            arr[1] = Strings.Mid(tmp, 2, pos - 2);
            pos++;
        }
        else
        {
            pos = Strings.InStr(tmp, ",", CompareMethod.Binary);
        }

        // When the category part ends just before the last character of tmp, values are set to
        // empty.
        if (pos + 1 == Strings.Len(tmp))//分类值为空
        {
            arr[2] = "";
        }
        else
        {
            tmp = Strings.Mid(tmp, pos + 1);
            if (Strings.Left(tmp, 1) == "(")//数值在括号中
            {
                arr[2] = Strings.Mid(tmp, 2, Strings.Len(tmp) - 2);
            }
            else
            {
                arr[2] = tmp;
            }
        }
    }

    /// <summary>
    /// Writes the series caption. A caption without ! is a literal, type 1, with surrounding double
    /// quotes removed. A sheet reference becomes type 0 with the sheet id from bkXml, the cell
    /// address without $, and its row and column; for example 'Sheet 2'!$B$1 gives cell B1, r1 1,
    /// c1 2. An unknown sheet adds a message and returns false.
    /// </summary>
    private bool f_GetChart_SeriesCaption2Xml(string captionInFormula, XmlElement captionNode, string bkXml, ref string errMsg)
    {
        string local_v = "";

        // Everything up to the first ( is dropped; without a ( the whole text is kept.
        int explicitEP = Strings.InStr(1, captionInFormula, "(", CompareMethod.Binary);
        string seriesExpoStr = Strings.Mid(captionInFormula, explicitEP + 1);

        explicitEP = Strings.InStr(1, seriesExpoStr, "!", CompareMethod.Binary);
        if (explicitEP == 0) //没有引用明确的Sheet名
        {
            Util.SetAttribute(captionNode, "type", 1);
            //去除两端的双引号
            if (!string.IsNullOrWhiteSpace(seriesExpoStr) && Strings.Left(seriesExpoStr, 1) == "\"" && Strings.Right(seriesExpoStr, 1) == "\"" && Strings.Len(seriesExpoStr) > 2)
            {
                seriesExpoStr = Strings.Mid(seriesExpoStr, 2, Strings.Len(seriesExpoStr) - 2);
            }

            captionNode.InnerText = seriesExpoStr;
        }
        else
        {
            string shName = Strings.Mid(seriesExpoStr, 1, explicitEP - 1);
            string a1Address = Strings.Mid(seriesExpoStr, explicitEP + 1);
            // A workbook prefix is cut after ] and the last character removed, so '[Book1]Sheet1'
            // becomes Sheet1.
            explicitEP = Strings.InStr(shName, "]", CompareMethod.Binary);
            if (explicitEP > 1)
            {
                shName = Strings.Mid(shName, explicitEP + 1);
                shName = Strings.Left(shName, Strings.Len(shName) - 1);
            }

            //trim single quote if and only if start&end with quote
            if (shName.StartsWith("'"))
            {
                // A leading quote is assumed to have a closing partner, and both are removed.
                shName = shName.Substring(1, shName.Length - 2);
            }

            string t = f_currentSheet(shName, bkXml, ref errMsg);
            if (t == "")
            {
                errMsg = errMsg + " getCharts error: " + ResourceExternal.LoadResString("R578", "").Replace("@", shName) + vbCrLf;
                return false;
            }

            Util.SetAttribute(captionNode, "type", 0);
            captionNode.SetAttribute("sheet", t);
            a1Address = a1Address.Replace("$", "");
            captionNode.SetAttribute("cell", a1Address);
            int rfs = 0;
            int cfs = 0;
            int re = 0;
            int ce = 0;
            // Parse errors land in local_v and are not reported.
            rngBound(a1Address, ref rfs, ref cfs, ref re, ref ce, ref local_v);
            Util.SetAttribute(captionNode, "r1", rfs);
            Util.SetAttribute(captionNode, "c1", cfs);
        }

        return true;
    }

    /**
     *
     * @param rng          区域地址，形如"A2"或"A2:B3"
     * @param r1           rng所对应单元格的开始坐标
     * @param c1           rng所对应单元格的开始坐标
     * @param r2           rng所对应单元格的结束坐标
     * @param c2           rng所对应单元格的结束坐标
     * @param errMsg       错误信息
     * @return
     */
    private bool rngBound(string rng, ref int r1, ref int c1, ref int r2, ref int c2, ref string errMsg)
    {
        // Parses an A1 address or A1:B2 range into ordered corners, so that r1 <= r2 and c1 <= c2.
        // Example: B5:A2 gives r1 2, c1 1, r2 5, c2 2. A single cell fills both corners with the
        // same values.
        try
        {
            int tmp = 0;
            string r1EIdx, r2EIdx;
            int explicitEP = Strings.InStr(rng, ":", CompareMethod.Binary);

            //单个单元格或多个单元格
            if (explicitEP == 0)
            {
                r1EIdx = rng;
                r2EIdx = r1EIdx;
            }
            else
            {
                r1EIdx = Strings.Mid(rng, 1, explicitEP - 1);
                r2EIdx = Strings.Mid(rng, explicitEP + 1);
            }

            if (!CellInterpreter(r1EIdx, ref r1, ref c1, ref errMsg))
            {
                return false;
            }

            if (!CellInterpreter(r2EIdx, ref r2, ref c2, ref errMsg))
            {
                return false;
            }

            if (r1 > r2)
            {
                tmp = r1;
                r1 = r2;
                r2 = tmp;//交换r1,r2
            }

            if (c1 > c2)
            {
                tmp = c1;
                c1 = c2;
                c2 = tmp;//交换c1,c2
            }

            return true;
        }
        catch (Exception e)
        {
            errMsg = e.Message;
            return false;
        }
    }

    /// <summary>
    /// Splits an A1 address, with dollar signs removed, into row and column. The characters before
    /// the first digit form the column and the rest the row. The row must be a whole number from 1
    /// to the row limit in rowColCnt, and ColInterpreter converts the column. Example: $AB$12 gives
    /// rn 12, cn 28. errMsg is appended for an empty address and replaced for a bad row.
    /// </summary>
    public bool CellInterpreter(string CellAddr, ref int rn, ref int cn, ref string errMsg)
    {
        try
        {
            string s = CellAddr.Replace("$", "");
            int l = s.Length;

            if (l == 0)
            {
                errMsg = errMsg + ResourceExternal.LoadResString("R31101", "").Replace("@", CellAddr);
                return false;
            }
            string CA = "";
            string RA = "";
            for (int i = 1; i <= l; i++)
            {
                string ch = Strings.Mid(s, i, 1);
                if (Information.IsNumeric(ch))
                {
                    RA = Strings.Mid(s, i);
                    break;
                }

                CA = CA + ch;
            }
            rn = 0;

            if (RA.Trim() == "")
            {
                errMsg = "行号错误";
                return false;
            }
            if (!Information.IsNumeric(RA))
            {
                errMsg = "行号错误";
                return false;
            }
            if (RA.Contains("."))
            {
                errMsg = "行号错误";
                return false;
            }

            if (ConvertHelper.ToInt64(RA) < 1 || ConvertHelper.ToInt64(RA) > rowColCnt["EntireColumn-Rows-Cnt"])
            {
                errMsg = "行号超出范围 @".Replace("@", "1~" + rowColCnt["EntireColumn-Rows-Cnt"]);
                return false;
            }
            rn = ConvertHelper.ToInt32(RA);
            cn = ColInterpreter(CA, ref errMsg);
            if (cn <= 0)
            {
                if (errMsg == "") { errMsg = "列号错误"; }

                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            errMsg = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Each comma-separated part of a non-empty category is handed to f_GetChart_rng2Xml as a
    /// sheet-qualified range. With an empty category, the series values are joined into an XValues
    /// attribute when the runtime type name of Values is variant().
    /// </summary>
    private void f_GetChart_Catagory2Xml(ChartSerie thisSeries, string catagoryInFormula, XmlElement catagoryNode, string bkXml, ref string errMsg)
    {
        string categoryRanges = catagoryInFormula;
        //注意此时可能形如（"字符串"，"字符串"，"字符串"）
        if (!string.IsNullOrWhiteSpace(categoryRanges))
        {
            string[] arr = new string[] { "" };
            if (Strings.InStr(categoryRanges, ",", CompareMethod.Binary) > 0)
            {
                arr = categoryRanges.Split(',');
            }
            else
            {
                arr[0] = categoryRanges;
            }

            foreach (var singleItem in arr)
            {
                f_GetChart_rng2Xml(singleItem, catagoryNode, bkXml, ref errMsg);
            }
            return;
        }

        //在公式为空时，输出系列值
        if (thisSeries.Values.GetType().Name.ToLower() == "variant()")
        {
            string vals = "";
            foreach (IXLSRange thisrng in (IEnumerable)thisSeries.Values)
            {
                if (vals.Length == 0)
                {
                    vals = thisrng.Value;
                }
                else
                {
                    vals = vals + "," + thisrng.Value;
                }
            }

            catagoryNode.SetAttribute("XValues", vals);
        }
    }

    /// <summary>
    /// Writes one item node under valuesNode for each comma-separated range in the values part.
    /// Empty values write nothing.
    /// </summary>
    private void f_GetChart_Values2Xml(string valuesInFormula, XmlElement valuesNode, string bkXml, ref string errMsg)
    {
        string valueRanges = valuesInFormula;
        if (string.IsNullOrWhiteSpace(valueRanges))
        {
            return;
        }

        string[] arr = new string[] { "" };
        if (Strings.InStr(valueRanges, ",", CompareMethod.Binary) > 0)
        {
            arr = valueRanges.Split(',');
        }
        else
        {
            arr[0] = valueRanges;
        }

        foreach (var singleItem in arr)
        {
            f_GetChart_rng2Xml(singleItem, valuesNode, bkXml, ref errMsg);
        }
    }

    /**
     *
     * @param rngAddress 单个区域的地址，如 Sheet1!$A$1 或 'Sheet1 (2)'!$A$1:$B$2
     * @param parantNode  父节点
     * @param bkXml
     * @param errMsg
     */
    private void f_GetChart_rng2Xml(string rngAddress, XmlElement parantNode, string bkXml, ref string errMsg)
    {
        // Splits a sheet-qualified address at the first !, strips a workbook prefix and
        // surrounding single quotes from the sheet name, and appends the item. Example: 'Sheet
        // 2'!$A$1:$B$2 gives sheet name Sheet 2 and address $A$1:$B$2.
        int explicitEP = Strings.InStr(1, rngAddress, "!", CompareMethod.Binary);
        string shName = Strings.Mid(rngAddress, 1, explicitEP - 1);
        string a1Address = Strings.Mid(rngAddress, explicitEP + 1);
        explicitEP = Strings.InStr(shName, "]", CompareMethod.Binary);
        if (explicitEP > 1)
        {
            shName = Strings.Mid(shName, explicitEP + 1);
            shName = Strings.Left(shName, Strings.Len(shName) - 1);
        }

        //trim single quote if and only if start&end with quote
        if (shName.StartsWith("'"))
        {
            shName = shName.Substring(1, shName.Length - 2);
        }

        f_GetChart_appendItem(ref parantNode, ref shName, a1Address, bkXml, ref errMsg);
    }

    /// <summary>
    /// Writes series attributes: mapped chart type, axis group, bar shape, pie explosion, error and
    /// trend line flags, and marker style and size. A smoothed Line series has its ChartType
    /// overwritten with the ScatterSmoothedLine code.
    /// </summary>
    private void f_GetChart_SeriesProp2Xml(ChartSerie thisSeries, XmlElement seriesNode)
    {
        Util.SetAttribute(seriesNode, "ChartType", (int)SpireChartTypeDic[thisSeries.SerieType]);
        Util.SetAttribute(seriesNode, "AxisGroup", thisSeries.ChartGroup); //表组

        Util.SetAttribute(seriesNode, "BarShape", (int)thisSeries.Format.BarType);

        if (thisSeries.DataFormat.Has_dPtPieExplosion)
        {
            Util.SetAttribute(seriesNode, "Explosion", thisSeries.DataFormat.Percent);
        }

        if (thisSeries.HasErrorBarsX || thisSeries.HasErrorBarsY)
        {
            Util.SetAttribute(seriesNode, "HasErrorBars", 1);
        }

        if (thisSeries.TrendLines != null && thisSeries.TrendLines.Count > 0)
        {
            Util.SetAttribute(seriesNode, "HasLeaderLines", 1);
        }

        Util.SetAttribute(seriesNode, "MarkerStyle", (int)thisSeries.Format.MarkerStyle);
        Util.SetAttribute(seriesNode, "MarkerSize", thisSeries.Format.MarkerSize);

        if (thisSeries.SerieType == ExcelChartType.Line)
        {
            Util.SetAttribute(seriesNode, "ShowValue", (thisSeries.DataLabels.HasValue ? 1 : 0));

            if (thisSeries.Format.IsSmoothed)
            {
                Util.SetAttribute(seriesNode, "ChartType", (int)SpireChartTypeDic[ExcelChartType.ScatterSmoothedLine]);
            }
        }
    }

    /**
     *
     * @param chartCtl 图表对象
     * @param chartNode 添加的节点
     */
    private void f_getChart_Chart2Xml(Chart chartCtl, XmlElement chartNode)
    {
        // Writes chart-level attributes: mapped chart type, depth percent, blank display mode,
        // elevation, gap depth and rotation.
        Util.SetAttribute(chartNode, "ChartType", (int)SpireChartTypeDic[chartCtl.ChartType]);
        Util.SetAttribute(chartNode, "DepthPercent", chartCtl.DepthPercent);
        Util.SetAttribute(chartNode, "DisplayBlanksAs", (int)chartCtl.DisplayBlanksAs);
        Util.SetAttribute(chartNode, "Elevation", chartCtl.Elevation);
        Util.SetAttribute(chartNode, "GapDepth", chartCtl.GapDepth);
        Util.SetAttribute(chartNode, "Rotation", chartCtl.Rotation);
    }

    /// <summary>
    /// Appends an item node for one range. The sheet id comes from sBk, and the range is read from
    /// the worksheet at that id to get r1, c1, r2 and c2 along with the address text. An unknown
    /// sheet sets errMsg and returns false without adding a node.
    /// </summary>
    private bool f_GetChart_appendItem(ref XmlElement rootNode, ref string sheetName, string rng, string s, ref string errMsg)
    {
        try
        {
            string t = f_currentSheet(sheetName, s, ref errMsg);
            if (string.IsNullOrWhiteSpace(t))
            {
                errMsg = ResourceExternal.LoadResString("R578", "").Replace("@", "[" + sheetName + "]");
                return false;
            }
            XmlElement itm = moXML.CreateElement("item");
            Util.SetAttribute(itm, "type", 0);
            itm.SetAttribute("sheet", t);
            // The far corner is start plus count minus one, so A1:B2 gives 1,1 to 2,2.
            CellRange rg = m_oXl.Worksheets[Convert.ToInt32(t)].Range[rng];
            Util.SetAttribute(itm, "r1", rg.Row);
            Util.SetAttribute(itm, "c1", rg.Column);
            Util.SetAttribute(itm, "r2", rg.Row + rg.Rows.Count() - 1);
            Util.SetAttribute(itm, "c2", rg.Column + rg.Columns.Count() - 1);
            itm.SetAttribute("rng", rng);
            rootNode.AppendChild(itm);
            return true;
        }
        catch (Exception ex)
        {
            errMsg = errMsg + "getChart error :" + ex.Message + vbCrLf;
            return false;
        }
    }

    /// <summary>
    /// Rewrites every reference in spec in place and records it under PasNode and rcNode; spec is
    /// expected to be wrapped in commas. Defined names whose part after ! starts with _ are
    /// collected first so that fs_setSpec can resolve them to addresses. fs_getToken reads the
    /// tokens, and the delimiters before (sMise1) and after (sMise2) each one are passed along. An
    /// exception is logged and returns false, leaving spec partly rewritten.
    /// </summary>
    private bool fs_getSpec(ref string spec, XmlElement PasNode, XmlElement rcNode, int iSheetIndex, int r, int c, ref string errMsg, int displaceR, int displaceC, bool isValidate)
    {
        Hashtable dNames = new Hashtable();
        try
        {
            //应用定义的名称以_开头
            for (int i = 0; i < m_oXl.NameRanges.Count; i++)
            {
                string dname = Strings.Mid(m_oXl.NameRanges[i].Name, Strings.InStr(m_oXl.NameRanges[i].Name, "!", CompareMethod.Binary) + 1);

                if (dname.StartsWith("_") && !dNames.ContainsKey(dname))
                {
                    dNames.Add(dname, 1);
                }
            }

            int iNewP = 1;
            string sMise1 = "";
            string sMise2 = "";
            // The loop stops before the last character, which for comma-wrapped input is the
            // closing comma.
            while (iNewP < spec.Length)
            {
                string sToken = fs_getToken(spec, ref iNewP, ref sMise2);
                fs_setSpec(dNames, ref spec, sMise1, sMise2, sToken, PasNode, rcNode, iSheetIndex, r, c, ref iNewP, ref errMsg, displaceR, displaceC, isValidate);
                sMise1 = sMise2;
            }

            return true;
        }
        catch (Exception e)
        {
            errMsg = errMsg + "fs_getSpec error :" + e.Message + vbCrLf;
            return false;
        }
    }

    /// <summary>
    /// Reads the next token from 1-based position iNewP. It advances to the first Mise delimiter
    /// outside double quotes, ignoring a minus right after [. It returns the text before that
    /// delimiter, puts the delimiter in sMise2 (empty at the end of the string), and moves iNewP
    /// past it. Example: in ,R[-1]C+R1C2, starting at 2 it returns R[-1]C with sMise2 + and iNewP
    /// 9.
    /// </summary>
    private string fs_getToken(string s, ref int iNewP, ref string sMise2)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return "";
        }
        int p = iNewP;
        int iL = s.Length;
        bool found = false;
        string sC = "", sC_Last = "";
        bool isInText = false;

        while (!found && p <= iL)
        {
            sC_Last = sC;
            sC = Strings.Mid(s, p, 1);
            if (sC == "\"")
            {
                isInText = !isInText;
            }

            p++;
            if (Strings.InStr(Mise, sC, CompareMethod.Binary) > 0)
            {
                //相对引用中的负号，如R[-2]，不作为分隔符
                if (sC == "-" && sC_Last == "[")
                {
                    continue;
                }

                if (isInText)
                {
                    continue;
                }

                found = true;
            }
        }

        string sToken = Strings.Mid(s, iNewP, p - iNewP - 1);

        if ((p - 1) > iL)
        {
            sMise2 = "";
        }
        else
        {
            sMise2 = Strings.Mid(s, p - 1, 1);
        }

        iNewP = p;
        return sToken;
    }

    /// <summary>
    /// Handles one token. Quoted text, array constants and empty tokens are left alone. Otherwise
    /// the sheet comes from a Sheet! prefix or is the current one, a defined name starting with _
    /// becomes its address, and whole columns become row ranges. areaBound then resolves the
    /// reference. On success a pa node with relative text and a pc node with absolute bounds are
    /// added, unless a pa with the same sheet and text exists, and spec gets the braced form.
    /// </summary>
    private void fs_setSpec(Hashtable dNames, ref string spec, string mise1, string mise2, string sToken, XmlElement PasNode, XmlElement rcNode, int SheetIndex, int r, int c, ref int iNewP, ref string errMsg, int displaceR, int displaceC, bool isValidate)
    {
        Worksheet sh;
        string fmla;
        // sRefA keeps the delimiters on both sides, so the later Replace matches the token
        // together with its neighbours. Replace changes every occurrence of that text in spec.
        string sRefA = mise1 + sToken + mise2;
        sToken = sToken.Trim();

        if (sToken == "")
        {
            return;
        }
        if (Strings.Left(sToken, 1) == "\"" && Strings.Right(sToken, 1) == "\"")
        {
            return;
        }
        if (Strings.Left(sToken, 1) == "{" && Strings.Right(sToken, 1) == "}")
        {
            return;
        }
        //数组按嵌套处理
        if (spec.ToUpper().Contains("SUMIFS") && Strings.Left(sToken, 1) == "{")
        {
            return;
        }
        // moXML is switched to the document owning PasNode, so new pa and pc nodes belong to that
        // document.
        moXML = PasNode.OwnerDocument;
        int lSheetIndex;
        int lr1, lr2, lc1, lc2;
        string rcV;
        bool found;

        if (Strings.InStr(sToken, "!", CompareMethod.Binary) > 0)
        {
            // 获取感叹号前的sheetName
            string sheetName = Strings.Left(sToken, Strings.InStr(sToken, "!", CompareMethod.Binary) - 1);
            if (sheetName.StartsWith("'") && sheetName.EndsWith("'"))
            {
                // 去除前后的单引号
                sheetName = sheetName.Substring(1, sheetName.Length - 2);
            }

            // 获取sheet索引，从1开始
            sh = m_oXl.Worksheets[sheetName];
            lSheetIndex = sh.Index + 1;
        }
        else
        {
            lSheetIndex = SheetIndex;
            sh = m_oXl.Worksheets[lSheetIndex - 1];
        }

        // rcV is the token without its sheet prefix; without ! InStr gives 0 and the whole token
        // is kept.
        rcV = Strings.Mid(sToken, Strings.InStr(sToken, "!", CompareMethod.Binary) + 1);
        found = false;
        // A defined name from dNames is replaced by its address without the sheet name. A name
        // that resolves to null raises an error whose text names the cell and the formula.
        if (dNames.ContainsKey(rcV))
        {
            if (sh.Range[rcV] == null)
            {
                Information.Err().Raise(-2147221404, null, (r + "行" + c + "列的公式 " + spec + " 有错误：定义" + rcV + " 不存在。"));
            }
            else
            {
                rcV = sh.Range[rcV].RangeGlobalAddressWithoutSheetName;
            }
        }

        //整列引用转换为行列区域
        if (Regex.IsMatch(rcV, @"^C(\[(-)?\d+\])?\:C(\[(-)?\d+\])?$"))
        {
            // Whole relative columns: C[-1]:C[1] in row 5 of a sheet whose LastRow is 100 becomes
            // R[-4]C[-1]:R[96]C[1], that is rows 1 to 101.
            rcV = string.Format("R[{0}]{1}:R[{2}]{3}", 1 - r, rcV.Split(':')[0], (sh.LastRow + 1 - r), rcV.Split(':')[1]);
        }
        else if (Regex.IsMatch(rcV, @"^C\d+:C\d+$"))
        {
            // Whole absolute columns: C2:C4 with LastRow 100 becomes R1C2:R101C4.
            rcV = string.Format("R1{0}:R{1}{2}", rcV.Split(':')[0], (sh.LastRow + 1), rcV.Split(':')[1]);
        }

        tArea area1 = default(tArea);
        tArea area2 = default(tArea);
        // For a single reference area2 stays zero, so lr2 and lc2 fall back to area1's row and
        // column.
        if (areaBound(rcV, r, c, ref area1, ref area2, ref errMsg, displaceR, displaceC))
        {
            found = true;
            lr1 = area1.r;
            lr2 = area1.r < area2.r ? area2.r : area1.r;
            lc1 = area1.c;
            lc2 = area1.c < area2.c ? area2.c : area1.c;

            // The braced text keeps the reference as written (R1C1 or A1), not the resolved
            // position.
            fmla = "{" + rcV + "}";

            //判断{}中的内容rcV是否存在pa节点
            if (!(PasNode.SelectSingleNode("pa[@sh='" + lSheetIndex + "' and ./text()='" + fmla + "']") is XmlElement))
            {
                // 记录rc引用的位置到xml文档中
                string paNumber = (PasNode.ChildNodes.Count + 1).ToString();
                // pa ids are the 1-based child position under PasNode, and the matching pc gets
                // the same i.
                XmlElement elId = moXML.CreateElement("pa");
                PasNode.AppendChild(elId);
                Util.SetAttribute(elId, "sh", lSheetIndex);
                elId.SetAttribute("r1", area1.rtext);
                elId.SetAttribute("c1", area1.ctext);
                elId.SetAttribute("r2", area2.rtext);
                elId.SetAttribute("c2", area2.ctext);
                elId.SetAttribute("i", paNumber);
                elId.InnerText = fmla;

                // 记录position的ID号
                elId = moXML.CreateElement("pc");
                rcNode.AppendChild(elId);
                Util.SetAttribute(elId, "sh", lSheetIndex);
                Util.SetAttribute(elId, "r1", lr1);
                Util.SetAttribute(elId, "c1", lc1);
                Util.SetAttribute(elId, "r2", lr2);
                Util.SetAttribute(elId, "c2", lc2);
                elId.SetAttribute("i", paNumber);
            }
            fmla = mise1 + fmla + mise2;
            // iNewP shifts by the length change so that scanning resumes after the inserted text.
            // Example: ,R[-1]C+ becomes ,{R[-1]C}+, which is two characters longer, so iNewP moves
            // from 9 to 11.
            spec = spec.Replace(sRefA, fmla);
            iNewP = iNewP + fmla.Length - sRefA.Length;
        }

        // A token that is not a reference but names a function in msFunc marks the parent node
        // with t = 1. Validation formulas never set this mark.
        if (!found && Strings.InStr(msFunc, "|" + rcV.Trim().ToUpper() + "|", CompareMethod.Binary) > 0 && !isValidate)
        {
            XmlElement parentNode = PasNode.ParentNode as XmlElement;
            Util.SetAttribute(parentNode, "t", 1);
        }
    }

    /// <summary>
    /// Splits spec at : and resolves each end. An end starting with R goes to CellParse (R1C1) and
    /// anything else to CellParseRng (A1), with displacement applied to the first end only. The
    /// ends are swapped when the second lies above or to the left of the first. A failed parse
    /// returns false.
    /// </summary>
    private bool areaBound(string spec, int r, int c, ref tArea area1, ref tArea area2, ref string errMsg, int displaceR, int displaceC)
    {
        try
        {
            area1.rtext = "";
            area1.ctext = "";
            area1.r = 0;
            area1.c = 0;
            // Both ends start empty, and a single reference leaves area2 at zero.
            area2 = area1;

            //将区域定义分成两个坐标. 形如："r1c1:r2c2"
            string fRef, lRef;
            tArea area;
            int explicitEP = Strings.InStr(spec, ":", CompareMethod.Binary);
            if (explicitEP == 0)
            {
                fRef = spec;
                lRef = "";
            }
            else
            {
                fRef = Strings.Mid(spec, 1, explicitEP - 1);
                lRef = Strings.Mid(spec, explicitEP + 1);
            }

            if (fRef != "")
            {
                if (Strings.Left(fRef, 1) == "R")
                {
                    //计算出公式引用的绝对位置
                    if (!CellParse(fRef, r, c, ref area1, ref errMsg))
                    {
                        return false;
                    }
                }
                else if (!CellParseRng(fRef, r, c, ref area1, ref errMsg, displaceR, displaceC))
                {
                    return false;
                }
            }

            if (lRef != "")
            {
                if (Strings.Left(lRef, 1) == "R")
                {
                    if (!CellParse(lRef, r, c, ref area2, ref errMsg))
                    {
                        return false;
                    }
                }
                else if (!CellParseRng(lRef, r, c, ref area2, ref errMsg, 0, 0))
                {
                    return false;
                }
            }

            //调整大小
            if ((area2.r < area1.r && area2.r > 0) || (area2.c < area1.c && area2.c > 0))
            {
                area = area1;
                area1 = area2;
                area2 = area;
            }

            return true;
        }
        catch (Exception)
        {
            errMsg = Information.Err().Description;
            return false;
        }
    }

    /// <summary>
    /// Parses an R1C1 cell such as R[-1]C or R3C[2] relative to the formula cell (r, c). The row
    /// part runs from R to the first C and the column part follows it; each goes through getRCNo.
    /// Example: R[-1]C at r 5, c 3 gives row 4 with text -1 and column 3 with text 0.
    /// </summary>
    private bool CellParse(string s, int r, int c, ref tArea Area, ref string errMsg)
    {
        try
        {
            string CA = "";

            s = s.Trim();
            if (s == "")
            {
                return false;
            }

            if (Strings.Left(s, 1).ToUpper() != "R")
            {
                return false;
            }
            // Without a C the token is not an R1C1 cell.
            int pos = Strings.InStr(s, "C", CompareMethod.Binary);
            if (pos == 0)
            {
                return false;
            }
            string RA = Strings.Left(s, pos - 1);
            CA = Strings.Mid(s, pos);
            string RA1 = Strings.Mid(RA, 2);
            string CA1 = Strings.Mid(CA, 2);
            if (!getRCNo(ref RA1, ref r, rowColCnt["EntireColumn-Rows-Cnt"]))
            {
                return false;
            }
            if (!getRCNo(ref CA1, ref c, rowColCnt["EntireRow-Columns-Cnt"]))
            {
                return false;
            }
            Area.rtext = RA1;
            Area.ctext = CA1;
            Area.r = r;
            Area.c = c;
            return true;
        }
        catch (Exception ex)
        {
            errMsg = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Resolves one R1C1 component into rc and rewrites s to the text stored in pa. Empty means the
    /// same row or column, with text 0. [n] adds n to rc and becomes +n or -n. A bare number is
    /// absolute and must lie between 1 and maxNum. Example: [2] with rc 5 gives rc 7 and text +2,
    /// while [-1] keeps the text -1.
    /// </summary>
    private bool getRCNo(ref string s, ref int rc, int maxNum)
    {
        if (s.Trim() == "")
        {
            s = "0";
        }
        else if (Strings.Left(s, 1) == "[" && Strings.Right(s, 1) == "]")
        {
            //相对引用
            s = Strings.Mid(s, 2, s.Length - 2);
            if (!Information.IsNumeric(s))
            {
                return false;
            }
            rc = Convert.ToInt32(s) + rc;
            if (Convert.ToInt32(s) > 0)
            {
                s = "+" + s;
            }
        }
        else
        {
            //绝对引用
            if (!Information.IsNumeric(s))
            {
                return false;
            }
            if (Strings.InStr(s, ".", CompareMethod.Binary) > 0)
            {
                return false;
            }
            if (Convert.ToInt32(s) < 1 || Convert.ToInt32(s) > maxNum)
            {
                return false;
            }
            rc = Convert.ToInt32(s);
        }
        return true;
    }

    /// <summary>
    /// Parses an A1 cell with its $ markers and writes relative text for relative parts against the
    /// formula cell (r, c). A leading $ marks the column absolute, and any later $ marks the row
    /// absolute. Displacement moves only relative parts, and only when the result stays positive.
    /// Example: B3 in cell B5 gives row text -2 and column text 0, while $B$3 gives 3 and 2.
    /// </summary>
    private bool CellParseRng(string CellAddr, int r, int c, ref tArea Area, ref string errMsg, int displaceR, int displaceC)
    {
        int i, l, pRow, pCol;
        string ch;
        bool flagHadDollar = false;
        bool hasHeadDollar = false;

        try
        {
            string cellAddrTmp = CellAddr;
            if (Strings.Left(cellAddrTmp, 1) == "$")
            {
                hasHeadDollar = true;//列为绝对引用
                cellAddrTmp = Strings.Mid(cellAddrTmp, 2);
            }

            // B$3 makes only the row absolute, and $B3 only the column.
            if (Strings.InStr(cellAddrTmp, "$", CompareMethod.Binary) > 0)
            {
                flagHadDollar = true;//行为绝对引用
                cellAddrTmp = CellAddr.Replace("$", "");
            }

            l = cellAddrTmp.Length;
            if (l == 0)
            {
                return false;
            }
            string CA = "";
            string RA = "";
            for (i = 1; i <= l; i++)
            {
                ch = Strings.Mid(cellAddrTmp, i, 1);
                if (Information.IsNumeric(ch))
                {
                    RA = Strings.Mid(cellAddrTmp, i);
                    break;
                }

                CA = CA + ch;
            }
            pRow = 0;

            //判断取数是否有效 从1开始
            if (RA.Trim() == "")
            {
                return false;
            }
            if (!Information.IsNumeric(RA))
            {
                return false;
            }
            if (Strings.InStr(RA, ".", CompareMethod.Binary) > 0)
            {
                return false;
            }
            // The row must be a whole number between 1 and the row limit, and the column must lie
            // between 1 and the column limit.
            if (Convert.ToInt32(RA) < 1 || Convert.ToInt32(RA) > rowColCnt["EntireColumn-Rows-Cnt"])
            {
                return false;
            }
            pRow = Convert.ToInt32(RA);
            if (pRow > rowColCnt["EntireColumn-Rows-Cnt"])
            {
                return false;
            }
            pCol = ColInterpreter(CA, ref errMsg);
            if (pCol <= 0 || pCol > rowColCnt["EntireRow-Columns-Cnt"])
            {
                return false;
            }

            //相对位置引用时加上偏移
            if (!hasHeadDollar && displaceC != 0 && pCol + displaceC > 0)
            {
                pCol += displaceC;
            }

            if (!flagHadDollar && displaceR != 0 && pRow + displaceR > 0)
            {
                pRow += displaceR;
            }

            //调整相对公式的偏移量
            if (flagHadDollar)
            {
                Area.rtext = pRow.ToString();
            }
            else if (pRow == r)
            {
                Area.rtext = "0";
            }
            else if (pRow < r)
            {
                Area.rtext = "-" + (r - pRow);
            }
            else if (pRow > r)
            {
                Area.rtext = "+" + (pRow - r);
            }

            if (hasHeadDollar)
            {
                Area.ctext = pCol.ToString();
            }
            else if (pCol == c)
            {
                Area.ctext = "0";
            }
            else if (pCol < c)
            {
                Area.ctext = "-" + (c - pCol);
            }
            else if (pCol > c)
            {
                Area.ctext = "+" + (pCol - c);
            }

            Area.r = pRow;
            Area.c = pCol;
            return true;
        }
        catch (Exception ex)
        {
            errMsg = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Converts column letters to a 1-based number in base 26, so AB gives 1 * 26 + 2 = 28. A
    /// numeric string is returned as its value and empty input gives 0. Three or more letters are
    /// rejected with -1 when the sheet allows only 256 columns.
    /// </summary>
    private int ColInterpreter(string ColA, ref string errMsg)
    {
        try
        {
            string CA = ColA.Replace("$", "").ToUpper();
            if (CA.Trim() == "")
            {
                return 0;
            }
            if (Information.IsNumeric(CA))
            {
                return Convert.ToInt32(CA);
            }
            int l = CA.Length;
            //列数大于2位的时候才需要判断XL版本
            if (l > 2 && rowColCnt["EntireRow-Columns-Cnt"] == 256)
            {
                errMsg = errMsg + ResourceExternal.LoadResString("R31102", "").Replace("@", CA);
                return -1;
            }
            int c1 = 0;
            for (int i = 1; i <= l; i++)
            {
                string ch = Strings.Mid(CA, i, 1);
                c1 = c1 * 26 + (Strings.Asc(ch) - Strings.Asc("A") + 1);
            }

            return c1;
        }
        catch (Exception ex)
        {
            errMsg = ex.Message;
            return -1;
        }
    }

    /// <summary>
    /// Adds a pc node under rcNode for every pa in PasNode, resolving its braced text again
    /// relative to (r, c). A pa whose text cannot be resolved gets no pc.
    /// </summary>
    private void fs_insertPc(XmlElement PasNode, XmlElement rcNode, int r, int c, ref string errMsg)
    {
        tArea area1 = default(tArea);
        tArea area2 = default(tArea);
        try
        {
            XmlDocument d = PasNode.OwnerDocument;

            foreach (XmlElement pa in PasNode.ChildNodes)
            {
                string lSheetIndex = pa.GetAttribute("sh");
                string area = pa.InnerText;
                // Strips the surrounding braces written by fs_setSpec.
                area = Strings.Mid(area, 2, area.Length - 2);
                string lParentRef = pa.GetAttribute("i");
                if (areaBound(area, r, c, ref area1, ref area2, ref errMsg, 0, 0))
                {
                    int lr1 = area1.r;
                    int lr2 = area1.r < area2.r ? area2.r : area1.r;
                    int lc1 = area1.c;
                    int lc2 = area1.c < area2.c ? area2.c : area1.c;
                    //初始化pc位置
                    XmlElement elNode = d.CreateElement("pc");
                    rcNode.AppendChild(elNode);
                    elNode.SetAttribute("sh", lSheetIndex);
                    Util.SetAttribute(elNode, "r1", lr1);
                    Util.SetAttribute(elNode, "c1", lc1);
                    Util.SetAttribute(elNode, "r2", lr2);
                    Util.SetAttribute(elNode, "c2", lc2);
                    elNode.SetAttribute("i", lParentRef);
                }
            }
        }
        catch (Exception ex)
        {
            errMsg = errMsg + "fs_insertPc error :" + ex.Message + vbCrLf;
        }
    }

    /// <summary>
    /// Looks up sheetName, with = removed, as the n attribute of an sh node in the sheet list s and
    /// returns its i attribute. It returns an empty string when the sheet is absent or on error.
    /// Each call reparses s into moXML.
    /// </summary>
    public string f_currentSheet(string sheetName, string s, ref string errMsg)
    {
        try
        {
            //s的xml结构就是sheet节点的结构
            moXML.LoadXml(s);
            XmlNode xmlSheetNode = moXML.DocumentElement.SelectSingleNode("sh[@n='" + sheetName.Replace("=", "") + "']");
            if (xmlSheetNode == null)
            {
                return "";
            }

            return Util.GetAttribute(xmlSheetNode, "i");
        }
        catch (Exception ex)
        {
            errMsg = errMsg + "sheet error :" + ex.Message + vbCrLf;
            return "";
        }
    }

    /// <summary>
    /// Finds the field covering a cell: the first t/f whose sh equals sheetId and whose r1..r2 and
    /// c1..c2 contain the cell. It returns true with fldId 0 when oTs is null or nothing matches.
    /// On a match it returns true with the field's i in fldId and its parent's s in tStyle. It
    /// returns false only when the lookup throws.
    /// </summary>
    private bool CellInFld(int sheetId, int r1, int c1, ref int fldId, ref int tStyle, ref XmlElement oTs, ref int errNum, ref string errMsg)
    {
        //oTs形如：<ts><t s='1'><f i='0' name='...' sh='2' r1='3' c1='34' r2='3' c2='34' bt='3'/></t></ts>
        fldId = 0;
        try
        {
            if (oTs == null)
            {
                return true;
            }

            // The XPath compares the attributes as numbers, so a field with r1 3 and r2 10 matches
            // row 7.
            XmlElement fNode = oTs.SelectSingleNode("t/f[./@sh=" + sheetId + " and ./@r1<=" + r1 + " and ./@r2>=" + r1
                                                    + " and ./@c1<=" + c1 + " and ./@c2>=" + c1 + "]") as XmlElement;
            if (fNode == null)
            {
                return true;
            }
            fldId = Util.GetAttributeInt(fNode, "i", 0);
            tStyle = Convert.ToInt32(fNode.ParentNode.Attributes.GetNamedItem("s").Value);
            return true;
        }
        catch (Exception e)
        {
            errNum = Information.Err().Number;
            errMsg = e.Message;
            return false;
        }
    }

    /// <summary>
    /// Converts a colour integer, read as BGR, into #RRGGBB. The hex text is left-padded to six
    /// digits and its last, middle and first byte pairs are reordered. Example: 255 gives 0000FF
    /// and then #FF0000.
    /// </summary>
    public string getHTMLColor(int lngColor)
    {
        string h = Conversion.Hex(lngColor);
        if (h.Length < 6)
        {
            h = new string('0', 6 - h.Length) + h;
        }
        return "#" + Strings.Right(h, 2) + Strings.Mid(h, 3, 2) + Strings.Left(h, 2);
    }

    /// <summary>
    /// Formats a System.Drawing colour as # plus six hex digits. The colour is rebuilt opaque and
    /// its ARGB integer written in hex, which gives ffRRGGBB in lowercase, and the first two
    /// characters are dropped. Example: RGB 255, 0, 0 gives #ff0000.
    /// </summary>
    public string getHTMLColor(System.Drawing.Color color)
    {
        System.Drawing.Color color_UseFromArgb = System.Drawing.Color.FromArgb(ConvertHelper.ToInt32(color.R), ConvertHelper.ToInt32(color.G), ConvertHelper.ToInt32(color.B));
        return string.Format("#{0}", Convert.ToString(Convert.ToInt32(color_UseFromArgb.ToArgb().ToString()), 16).Substring(2));
    }

    /// <summary>
    /// Packs a colour as R * 65536 + G * 256 + B, so 255, 128, 0 gives 16744448.
    /// </summary>
    public int ParseRGB(System.Drawing.Color color)
    {
        return ((((color.R * 256) * 256) + (color.G * 256)) + color.B);
    }

    //返回样式节点
    public XmlElement GetCellFormat(string tabs, Workbook oXl)
    {
        // Standalone path that returns only an sts node of number formats for the fields in tabs,
        // one st per distinct format, read from the bottom-right cell of each field area. It works
        // on the workbook passed in and leaves the m_oXl field unchanged. tabs is parsed into
        // moXML, replacing its content.
        Workbook m_oXl = oXl;

        Worksheet oSh = null;
        XmlElement tabsXml = null;
        int sheetId;
        int r2;
        int c2;
        int fldId;

        m_oXl.ActiveSheet.Select();

        var cs = moXML.CreateElement("sts");

        if (!string.IsNullOrEmpty(tabs))
        {
            moXML.LoadXml(tabs);
            tabsXml = moXML.DocumentElement;

            foreach (XmlElement elsX in tabsXml.ChildNodes)
            {
                sheetId = Util.GetAttributeInt(elsX, "sh", 0);
                oSh = m_oXl.Worksheets[sheetId - 1];
                foreach (XmlElement infx in elsX.ChildNodes)
                {
                    r2 = Util.GetAttributeInt(infx, "r2", 0);
                    c2 = Util.GetAttributeInt(infx, "c2", 0);
                    var oCell = oSh.Range[r2, c2];
                    fldId = Util.GetAttributeInt(infx, "i", 0);
                    f_getCellFormat(oCell, ref cs, fldId, null);
                }
            }
        }

        return cs;
    }
}
