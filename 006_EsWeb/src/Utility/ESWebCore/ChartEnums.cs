// The chart kinds and settings of the template's chart XML:
// the numbers are Excel's (XlChartType, XlMarkerStyle, ...) and Office Web Components' (owcChartType),
// as the template stores them.
namespace EsWeb.Utility.ESWebCore
{
    public enum XlChartType
    {
        xlArea = 1, xlLine = 4, xlPie = 5, xlBubble = 15,
        xlColumnClustered = 51, xlColumnStacked = 52, xlColumnStacked100 = 53,
        xl3DColumnClustered = 54, xl3DColumnStacked = 55, xl3DColumnStacked100 = 56,
        xlBarClustered = 57, xlBarStacked = 58, xlBarStacked100 = 59,
        xl3DBarClustered = 60, xl3DBarStacked = 61, xl3DBarStacked100 = 62,
        xlLineStacked = 63, xlLineStacked100 = 64, xlLineMarkers = 65, xlLineMarkersStacked = 66, xlLIneMarkersStacked100 = 67,
        xlPieOfPie = 68, xlPieExploded = 69, xl3DPieExploded = 70, xlBarOfPie = 71,
        xlXYScatterSmooth = 72, xlXYScatterSmoothNoMarkers = 73, xlXYScatterLines = 74, xlXYScatterLinesNoMarkers = 75,
        xlAreaStacked = 76, xlAreaStacked100 = 77, xl3DAreaStacked = 78, xl3DAreaStacked100 = 79,
        xlDoughnutExploded = 80, xlRadarMarkers = 81, xlRadarFilled = 82,
        xlSurface = 83, xlSurfaceWireframe = 84, xlSurfaceTopView = 85, xlSurfaceTopViewWireframe = 86,
        xlBubble3DEffect = 87, xlStockHLC = 88, xlStockOHLC = 89, xlStockVHLC = 90, xlStockVOHLC = 91,
        xlCylinderColClustered = 92, xlCylinderColStacked = 93, xlCylinderColStacked100 = 94,
        xlCylinderBarClustered = 95, xlCylinderBarStacked = 96, xlCylinderBarStacked100 = 97, xlCylinderCol = 98,
        xlConeColClustered = 99, xlConeColStacked = 100, xlConeColStacked100 = 101,
        xlConeBarClustered = 102, xlConeBarStacked = 103, xlConeBarStacked100 = 104, xlConeCol = 105,
        xlPyramidColClustered = 106, xlPyramidColStacked = 107, xlPyramidColStacked100 = 108,
        xlPyramidBarClustered = 109, xlPyramidBarStacked = 110, xlPyramidBarStacked100 = 111, xlPyramidCol = 112,
        xlTree = 117, xlSunBurst = 120,
        xl3DArea = -4098, xl3DColumn = -4100, xl3DLine = -4101, xl3Dpie = -4102,
        xlDoughnut = -4120, xlRadar = -4151, xlXYScatter = -4169,
    }

    public enum owcChartType
    {
        chChartTypeColumnClustered = 0, chChartTypeColumnStacked = 1, chChartTypeColumnStacked100 = 2,
        chChartTypeBarClustered = 3, chChartTypeBarStacked = 4, chChartTypeBarStacked100 = 5,
        chChartTypeLine = 6, chChartTypeLineMarkers = 7, chChartTypeLineStacked = 8, chChartTypeLineStackedMarkers = 9,
        chChartTypeLineStacked100 = 10, chChartTypeLineStacked100Markers = 11,
        chChartTypeSmoothLine = 12, chChartTypeSmoothLineMarkers = 13,
        chChartTypePie = 18, chChartTypePieExploded = 19, chChartTypePieStacked = 20,
        chChartTypeScatterMarkers = 21, chChartTypeScatterSmoothLineMarkers = 24, chChartTypeScatterSmoothLine = 25,
        chChartTypeScatterLineMarkers = 26, chChartTypeScatterLine = 27,
        chChartTypeArea = 29, chChartTypeAreaStacked = 30, chChartTypeAreaStacked100 = 31,
        chChartTypeDoughnut = 32, chChartTypeDoughnutExploded = 33,
        chChartTypeRadarLine = 34, chChartTypeRadarLineMarkers = 35, chChartTypeRadarLineFilled = 36,
        chChartTypeBubble = 39, chChartTypeStockHLC = 40, chChartTypeStockOHLC = 41,
        chChartTypeTree = 117, chChartSunBurst = 120,
    }

    public enum XlDataLabelPosition
    {
        xlLabelPositionCenter = -4108, xlLabelPositionAbove = 0, xlLabelPositionBelow = 1, xlLabelPositionLeft = -4131,
        xlLabelPositionRight = -4152, xlLabelPositionOutsideEnd = 2, xlLabelPositionInsideEnd = 3, xlLabelPositionInsideBase = 4,
        xlLabelPositionBestFit = 5, xlLabelPositionMixed = 6, xlLabelPositionCustom = 7,
    }

    public enum XlMarkerStyle
    {
        xlMarkerStyleAutomatic = -4105, xlMarkerStyleSquare = 1, xlMarkerStyleDiamond = 2, xlMarkerStyleTriangle = 3,
        xlMarkerStyleStar = 5, xlMarkerStyleCircle = 8, xlMarkerStylePlus = 9, xlMarkerStyleNone = -4142, xlMarkerStyleX = -4168,
        xlMarkerStyleDot = -4118, xlMarkerStyleDash = -4115, xlMarkerStylePicture = -4147,
    }

    public enum XlTickMark
    {
        xlTickMarkCross = 4, xlTickMarkInside = 2, xlTickMarkNone = -4142, xlTickMarkOutside = 3,
    }

    public enum XlDisplayBlanksAs
    {
        xlInterpolated = 3, xlNotPlotted = 1, xlZero = 2,
    }

    public enum XlTimeUnit
    {
        xlDays = 0, xlMonths = 1, xlYears = 2,
    }

    public enum XlAxisGroup
    {
        xlPrimary = 1, xlSecondary = 2,
    }

    public enum XlAxisCategory
    {
        xlCategory = 2, xlTimeScale = 3, xlAutomaticScale = -4105,
    }

    /// <summary>The group kinds of the template's ChartGroups nodes (type attribute).</summary>
    public enum XlChartGroupsType
    {
        ColumnGroups = 1, DoughnutGroups = 2, PieGroups = 3,
    }
}
