/*
 * Treats comma-style delimited strings as sets of items, tests strings for numeric form, and
 * declares enums for print layout, borders, page sections and field types. f_mergeSet splits its
 * input and hands each piece to f_appItemToList. f_appItemToList uses the same delimiter-wrapped
 * substring test as f_itemExists to skip items already in the list.
 */
using CLDBCommon;
using ESBasePrint;
using System;
namespace ESBasePrint
{
internal static class Pubfunc { 
    static internal bool f_itemExists(string item, string itemList, string splitChar = ",")
    {
        if (string.IsNullOrEmpty(itemList))
        {
            return false;
        }//if (string.IsNullOrEmpty(itemList))

        // Wrapping both sides in the delimiter matches only whole items: for "b" in "a,bc" it
        // searches ",a,bc," for ",b," and fails, while "bc" is found.
        return (splitChar + itemList + splitChar).IndexOf(splitChar + item + splitChar) >= 0;
    }//f_itemExists

    static internal void f_mergeSet(string addSet, ref string resultSet, char splitChar = ',')
    {
        // Nothing to merge when both are empty; resultSet stays as it was.
        if (string.IsNullOrEmpty(addSet) && string.IsNullOrEmpty(resultSet))
        {
            return;
        }//if (string.IsNullOrEmpty(addSet) && string.IsNullOrEmpty(resultSet))

        if (string.IsNullOrEmpty(addSet))
        {
            return;
        }//if (string.IsNullOrEmpty(addSet))

        // An empty target simply takes addSet unchanged, so duplicates inside addSet are not
        // removed in this case.
        if (string.IsNullOrEmpty(resultSet))
        {
            resultSet = addSet;
            return;
        }//if (string.IsNullOrEmpty(resultSet))

        // Pieces are appended in order with repeats dropped, e.g. "b,c" merged into "a,b" gives
        // "a,b,c"; empty pieces are skipped by f_appItemToList.
        foreach (string it in addSet.Split(splitChar))
        {
            f_appItemToList(it, ref resultSet);
        }//foreach (string it in addSet.Split
    }//f_mergeSet
    static internal void f_appItemToList(string item, ref string itemList, string splitChar = ",", bool ignoreCheckRepeat = false)
    {
        if (string.IsNullOrEmpty(item))
        {
            return;
        }//if (string.IsNullOrEmpty(item))
        if (string.IsNullOrEmpty(itemList))
        {
            itemList = item;
            return;
        }//if (string.IsNullOrEmpty(itemList))

        // ignoreCheckRepeat bypasses the whole-item test, so the item is appended even if already
        // present.
        if ((splitChar + itemList + splitChar).IndexOf(splitChar + item + splitChar) < 0 || ignoreCheckRepeat)
        {
            itemList = itemList + splitChar + item;
        }//if ((splitChar + itemList + splitChar).IndexOf(splitChar + item + splitChar) < 0 || ignoreCheckRepeat)
    }

    static internal bool isNumeric(string value) {
        // The parsed number is discarded; null or unparsable text yields false.
        return double.TryParse(value, out double d);
    }//isNumeric
}//class
}//namespace ESBasePrint

internal enum esXlOrientation
{
    xlDownward = -4170,
    xlHorizontal = -4128,
    xlUpward = -4171,
    xlVertical = -4166
};
internal enum eNumPagerSizeUnit
{
    esCM,
    esInch,
    esPound,
    esTenthsOfMM
};
internal enum esCaseStyle
{
    esSimple = 1,
    esByRow = 2,
    esByCol = 3,
    esCross = 4
};
public enum XlBorderWeight
{
    xlHairLine = 1,
    xlMedium = -4138,
    xlThick = 4,
    xlThin = 2
};
public enum XlLineStyle
{
    xlContinuous = 1,
    xlDash = -4115,
    xlDashDot = 4,
    xlDashDotDot = 5,
    xlDot = -4118,
    xlDouble = -4119,
    xlLineStyleNone = -4142,
    xlSlantDashDot = 13
};
internal enum LineStyle
{
    IsSolid, IsDash, IsDot, IsDashDot, IsDashDotDot, IsNull
};
/// <summary>
/// The sign gives the position relative to Detail: headers are positive, footers negative, and
/// report-level sections sit one step further out than page-level ones.
/// </summary>
internal enum esPageSection
{
    ReportHeader = 2,
    PageHeader = 1,
    Detail = 0,
    PageFooter = -1,
    ReportFooter = -2
};
internal enum esPropName
{
    ePageHeader,
    ePageFooter,
    eMargin,
    eOrientation,
    eZoom,
    eWebPageHeader,
    eWebPageFooter,
    eIgnoreColor,
    eIgnoreLine,
    ePrintArea,
    LMargin,
    TMargin,
    RMargin,
    BMargin,
    ePagerNo,
    ePagerWidth,
    ePagerHeight,
    ePagerSizeUnit,
    eOverprint,
    ePrintFlds,
    eNoPrint_rngType,
    eFldsNotPrint,
    eComputerName,
    ePaperName,
    eFooterFixed,
    eRptFooterFixed,
    eRefreshHeight,
    eFitToPagesWide,
    eFitToPagesTall
}//enum esPropName
internal enum CESEnum_VerticalAlign
{
    Top = 0,
    Middle = 1,
    Bottom = 2
}

internal enum crossFieldType
{
    esFTData = 0,
    esFTRow = 1,
    esTColumn = 2
}
internal enum Enum_DataTypeInPrt
{
    /// <summary>
    /// Values are not in declaration order; esPrtTypeNone is 0 and esPrtTypeIn is the only negative
    /// code.
    /// </summary>
    esPrtTypeIn = -1, esPrtTypeNum = 1, esPrtTypeString = 2, esPrtTypeDate = 3
    , esPrtTypeLogic = 4, esPrtTypeVar = 5, esPrtTypeNone = 0, esPrtTypePic = 6, esPrtTypeLink = 7
    , esPrtTypeNText = 8, esPrtTypeComplex = 9
};
internal enum rngType
{
    specific = 0,
    all = 1,
    none = 2
}
namespace ESBasePrint
{
    public delegate void MyMsg(string msg, string title);
}//namespace ESBasePrint
