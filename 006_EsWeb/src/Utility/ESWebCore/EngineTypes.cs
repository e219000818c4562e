using System;
using System.Collections.Generic;

// Small types the web form engine (WebBookRepo, XlCaseBook, WebCore, WsCore) names and no part
// holds.

namespace EsWeb.Models
{
    /// <summary>How a cell is edited on the web form (cell.s); cantEdit is below every editable style.</summary>
    public enum editStyle
    {
        cantEdit = 0,
        textbox = 1,
        dropdown = 2,
        tree = 3,
        list = 4,
        dynamic = 5,
        k2dBarcodeUseTypeDecode = 6,
        k2dBarcodeUseTypeEncode = 7,
        sign = 8,
        infoCollection = 9,
        formControl = 10,
        notInTable = 11,
    }

    /// <summary>What a scanned or photographed value fills (EsFuncBook.SetValueForBindFldStd).</summary>
    public enum ImgOpType
    {
        Barcode = 0,
        IdCard = 1,
        VatInvoice = 2,
    }

    /// <summary>One cell to calculate (RequestCal): 0-based sheet, row, column and the Enum_Auto mask.</summary>
    public class CalParamModel
    {
        public int t;
        public int r;
        public int c;
        public int auto;
    }
}

namespace EsWeb.Utility.ESWebCore
{
    /// <summary>Lock or unlock of a field sent back to the client (FldVal.lock).</summary>
    public enum LockOp
    {
        none = 0,
        doLock = 1,
        unLock = 2,
    }

    /// <summary>The field's local type (XlField.LocType, ES_Rtf.LocType): 0 is the plain kind.</summary>
    public static class E_LocalType
    {
        public const int 泛型 = 0;
    }

    /// <summary>The part of an OCR result a bound field takes (ESRtFldPropBind.OCRPartType).</summary>
    public static class OCRPartType
    {
        public const int OCRBookField = 0;
        public const int OCRListField = 1;
    }

    /// <summary>Data validation flags stored with a validation (wc_dvs.ime).</summary>
    public enum CESEnum_DataValidation
    {
        xlDv_SaveToClient = 1,
    }
}

/// <summary>The control kind of a field in the template (XlField.CtlType).</summary>
public enum CESxlEnum_ctlType
{
    eXlNone = 0,
    eXlSignature = 1,
}

namespace ESCommonDefine
{
    /// <summary>How a template's fill values are saved again (ESWebBook.ReSave).</summary>
    public enum TmpFillType
    {
        ToCase = 0,
        ToCaseOrg = 1,
    }
}

namespace EsWeb.WebService
{
    /// <summary>The Excel file kind of an uploaded case (DataUpload26.NewCase20).</summary>
    public enum ExcelType
    {
        XLS = 0,
        XLSX = 1,
    }
}

namespace EsWeb.Utility.ESWebCore
{
    /// <summary>A range r1, r2, c1, c2 sent to the client (chart data ranges).</summary>
    public class MyTuple<T1, T2, T3, T4>
    {
        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
        public T3 Item3 { get; set; }
        public T4 Item4 { get; set; }

        public MyTuple(T1 item1, T2 item2, T3 item3, T4 item4)
        {
            Item1 = item1; Item2 = item2; Item3 = item3; Item4 = item4;
        }
    }

    /// <summary>A chart image entry sent to the client: id, left, top, url, sheet, type, width, height, x and y ranges.</summary>
    public class MyTuple2<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>
    {
        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
        public T3 Item3 { get; set; }
        public T4 Item4 { get; set; }
        public T5 Item5 { get; set; }
        public T6 Item6 { get; set; }
        public T7 Item7 { get; set; }
        public T8 Item8 { get; set; }
        public T9 Item9 { get; set; }
        public T10 Item10 { get; set; }

        public MyTuple2(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7, T8 item8, T9 item9, T10 item10)
        {
            Item1 = item1; Item2 = item2; Item3 = item3; Item4 = item4; Item5 = item5;
            Item6 = item6; Item7 = item7; Item8 = item8; Item9 = item9; Item10 = item10;
        }
    }
}
