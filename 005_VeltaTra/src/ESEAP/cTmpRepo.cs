/*
 * Maps a template record between the repository's loaded tables and a cTmp object, in both
 * directions. On read, _GetBO creates a cTmp from one MainTable row and fills it in stages.
 * General fields come from ES_Tmp, matched by ObjId. Properties come from ES_TmpProp and CAX
 * properties from ES_TMP_CAXPROP, both matched by RtId. Sheets are read when asked for, and a menu
 * flag comes from ES_MbFunc. On write, _SetBO fills row 0 of ES_Tmp and ES_TmpAdd, then calls the
 * property and CAX writers. Integer columns become booleans with != 0 on read and are written back
 * as 1 or 0.
 */
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using ESCore;
using Microsoft.VisualBasic;
using NPOI.HSSF.Record;

// ReSharper disable SpecifyStringComparison


public partial class cTmpRepo : cBORepo
{
    /// <summary>
    /// Adds nothing to the base read; the cTmp mapping is done by the private _GetBO below.
    /// </summary>
    protected override void GetBO_()
    {
        base.GetBO_();
    }

    /// <summary>
    /// Builds one cTmp from MainTable row index. Each later stage matches on values set by the
    /// stages before it, so the order of calls matters. The base fields come first, then RtId, then
    /// general, property and CAX data, with sheets only when withSheet is true.
    /// </summary>
    private cTmp _GetBO(int index = 0, bool withAcl = true, bool withSheet = false)
    {
        cTmp o = new cTmp();

        cBO x = o;
        // withAcl is passed for both flag arguments here. Because ObjId is compared against ES_Tmp
        // in _GetBO_General, it has to be in place before that call.
        _GetBO0(ref x, index, withAcl, withAcl);

        o.RtId = MainTable.GetFldValue<string>("RtId", index);
        // RtId_0 keeps the loaded key. _SetBO_Add and _SetBO later pass it next to the current
        // RtId, so a changed key can still be written against its original value.
        o.RtId_0 = o.RtId;

        _GetBO_General(ref o);
        _GetBO_Prop(ref o);
        _GetBO_CaxProp(ref o);

        if (withSheet)
        {
            _GetBO_Sheet(ref o);
        }

        // 菜单控制
        var table = SubTable("ES_MbFunc");
        // Only row 0 of ES_MbFunc is read. An empty table leaves MbEnable at its default. The test
        // is == 1 rather than != 0, so a stored 2 gives false here, unlike the other flags in this
        // file.
        if (table.RecordNum != 0)
        {
			o.MbEnable = table.GetFldValue<int>("Enable", 0) == 1;
        }

        return o;
    }

    /// <summary>
    /// Scans ES_Tmp for the first row whose ObjId equals x.ObjId and copies its columns. If no row
    /// matches, every field keeps its default value.
    /// </summary>
    private void _GetBO_General(ref cTmp x)
    {
        BOTable table = null;

        table = SubTable("ES_Tmp");
        for (int i = 0; i < table.RecordNum; i++)
        {
           if (x.ObjId == table.GetFldValue<int>("ObjId", i))
            {
				x.RtNo = table.GetFldValue<string>("RtNo", i);
                // No_0 and Name_0 keep the loaded number and name. _SetBO passes them next to x.No
                // and x.Name when writing RtNo and RtName.
                x.No_0 = x.RtNo;

                x.RtName = table.GetFldValue<string>("RtName", i);
                x.Name_0 = x.RtName;

				x.State = table.GetFldValue<int>("State", i);
				x.QryOnly = table.GetFldValue<int>("QryOnly", i) != 0;
				x.CheckOutBy = table.GetFldValue<string>("CheckoutByName", i);
				// ProtectType is cast straight to the enum, so any stored integer is accepted,
				// including one with no named member.
				x.PrtType = (CESEnum_ProtectType)table.GetFldValue<int>("ProtectType", i);
				x.Prop.EncryptedPwd = table.GetFldValue<string>("RtPwd", i);
				x.IfLockByExp = table.GetFldValue<int>("IfLockByExp", i) != 0;

				// The lock, delete-lock and hide expressions each keep a _0 copy of their text and
				// spec as loaded.
				x.LockExpText = table.GetFldValue<string>("LockExpText", i);
                x.LockExpText_0 = x.LockExpText;
				x.LockExpSpec = table.GetFldValue<string>("LockExpSpec", i);
                x.LockExpSpec_0 = x.LockExpSpec;
				x.LockExpDependDate = table.GetFldValue<int>("LockDependDate", i) != 0;
				x.Prop.MakeWeb = table.GetFldValue<int>("IfMakeWeb", i) != 0;
				x.Version = table.GetFldValue<int>("Ver", i);
				x.IndexType = table.GetFldValue<int>("IndexType", i);
				x.IndexDesc = table.GetFldValue<string>("IndexDesc", i);
				x.IndexSpec = table.GetFldValue<string>("IndexSpec", i);
				x.HasNoticeExp = table.GetFldValue<int>("HasNoticeExp", i) != 0;
				x.FileFormat = table.GetFldValue<int>("FileFormat", i);
				x.IsCaxForm = table.GetFldValue<int>("IsCaxForm", i) != 0;
				x.IfLockDeleteByExp = table.GetFldValue<int>("IfLockDeleteByExp", i) != 0;

				x.LockDeleteExpText = table.GetFldValue<string>("LockDeleteExpText", i);
                x.LockDeleteExpText_0 = x.LockDeleteExpText;
				x.LockDeleteExpSpec = table.GetFldValue<string>("LockDeleteExpSpec", i);
                x.LockDeleteExpSpec_0 = x.LockDeleteExpSpec;
				x.LockDeleteExpDependDate = table.GetFldValue<int>("LockDeleteDependDate", i) != 0;
				x.OrdNum = table.GetFldValue<int>("OrdNum", i);

				x.LockDts = table.GetFldValue<string>("LockDts", i);
				x.LockJoinCond = table.GetFldValue<string>("LockJoinCond", i);
				x.LockDeleteDts = table.GetFldValue<string>("LockDeleteDts", i);
				x.LockDeleteJoinCond = table.GetFldValue<string>("LockDeleteJoinCond", i);

				x.IfHidByExp = table.GetFldValue<int>("IfHidByExp", i) != 0;

				x.HidExpText = table.GetFldValue<string>("HidExpText", i);
                x.HidExpText_0 = x.HidExpText;
				x.HidExpSpec = table.GetFldValue<string>("HidExpSpec", i);
                x.HidExpSpec_0 = x.HidExpSpec;
				x.HidExpDependDate = table.GetFldValue<int>("HidDependDate", i)!= 0;
				x.HidDts = table.GetFldValue<string>("HidDts", i);
				x.HidJoinCond = table.GetFldValue<string>("HidJoinCond", i);

				// Stops at the first match, so any later rows with the same ObjId are ignored.
				break;
            }
        }
    }

    /// <summary>
    /// Copies the first ES_TmpProp row whose RtId equals x.RtId into the existing x.Prop object.
    /// This depends on RtId having been set in _GetBO first.
    /// </summary>
    private void _GetBO_Prop(ref cTmp x)
    {
        BOTable table = null;

        table = SubTable("ES_TmpProp");
        for (int i = 0; i < table.RecordNum; i++)
        {
            if (x.RtId == table.GetFldValue<string>("RtId", i))
            {
                // prop is the same object as x.Prop, so setting its members fills the template's
                // properties directly.
                var prop = x.Prop;
                prop.SelLockedCell = table.GetFldValue<int>("SelLockedCell", i) != 0;
                prop.LockFormula = table.GetFldValue<int>("LockFormula", i) != 0;
                prop.NoPaste = table.GetFldValue<int>("NoPaste", i) != 0;
                prop.PasteVOnly = table.GetFldValue<int>("PasteVOnly", i) != 0;
                prop.CheckValid = table.GetFldValue<int>("CheckValid", i) != 0;
                prop.CheckDataType = table.GetFldValue<int>("CheckDataType", i) != 0;
                prop.SaveFile = table.GetFldValue<int>("SaveFile", i) != 0;
                prop.PopWinOnSave = table.GetFldValue<int>("PopWinOnSave", i) != 0;
                prop.PromptNext = table.GetFldValue<int>("PromptNext", i) != 0;
                prop.PromptNextSilent = table.GetFldValue<int>("PromptNextSilent", i) != 0;
                prop.PromptPrint = (CESEnum_PromptPrint)table.GetFldValue<int>("PromptPrint", i);

                prop.WebFillable = table.GetFldValue<int>("WebFillable", i) != 0;
                prop.CanDownload = table.GetFldValue<int>("CanDownload", i) != 0;
                prop.NoSaveNoPrint = table.GetFldValue<int>("NoSaveNoPrint", i) != 0;
                prop.QrySaveLocal = table.GetFldValue<int>("QrySaveLocal", i) != 0;
                prop.QryClosePromptSave = table.GetFldValue<int>("QryClosePromptSave", i) != 0;
                prop.SetFormat = table.GetFldValue<int>("SetFormat", i) != 0;
                prop.LocalUnprotect = table.GetFldValue<int>("LocalUnprotect", i) != 0;
                prop.CloseAfterSave = table.GetFldValue<int>("CloseAfterSave", i) != 0;
                prop.NoPromptAfterSave = table.GetFldValue<int>("NoPromptAfterSave", i) != 0;
                prop.MakeThumbnail = table.GetFldValue<int>("MakeThumbnail", i) != 0;
                prop.IgnoreFile = table.GetFldValue<int>("IgnoreFile", i) != 0;
                prop.PopMsgBoxOnClose = table.GetFldValue<int>("PopMsgBoxOnClose", i) != 0;
                prop.DisableExlEventWhenGetFinger = table.GetFldValue<int>("DisableExlEventWhenGetFinger", i) != 0;
                prop.DisableExlEventWhenStdListFill = table.GetFldValue<int>("DisableExlEventWhenStdListFill", i) != 0;
                prop.ProtectOnOpen = table.GetFldValue<int>("ProtectOnOpen", i) != 0;
                // Unlike the casts around it, ExportFileType is requested directly as the enum
                // type from GetFldValue.
                prop.ExportFileType = table.GetFldValue<CESEnum_ExportFileType>("ExportFileType", i);
                prop.CalculationFormula = table.GetFldValue<int>("CalculationFormula", i) != 0;
                prop.CalculationFormulaUpd = table.GetFldValue<int>("CalculationFormulaUpd", i) != 0;
                prop.TimingSave = table.GetFldValue<int>("TimingSave", i) != 0;
                // The interval is a bare number, and its unit comes from the next column. For
                // example, 5 with a minutes unit and 5 with an hours unit store the same value
                // here.
                prop.TimingSaveInterval = table.GetFldValue<int>("TimingSaveInterval", i);
                prop.TimingSaveIntervalUnit = (CESEnum_TimeUnit)table.GetFldValue<int>("TimingSaveIntervalUnit", i);
                prop.InheritNFS = table.GetFldValue<int>("InheritNFS", i) != 0;
                prop.SaveFileInNFS = table.GetFldValue<int>("SaveFileInNFS", i) != 0;
                prop.UseWfPrintRead = table.GetFldValue<int>("UseWfPrintRead", i) != 0;
                prop.PrintTimes = table.GetFldValue<int>("PrintTimes", i);
                prop.ProtectOnExport = table.GetFldValue<int>("ProtectOnExport", i) != 0;
                prop.ProtectOnExportChg = table.GetFldValue<int>("ProtectOnExportChg", i) != 0;
                prop.AllowSysCol = table.GetFldValue<int>("AllowSysCol", i) != 0;
                prop.MergeLink = table.GetFldValue<int>("MergeLink", i) != 0;
                prop.RuleCycle = table.GetFldValue<int>("RuleCycle", i) != 0;
                prop.ForbiddenCopyNew = table.GetFldValue<int>("ForbiddenCopyNew", i) != 0;
                // AutoSaveFillRtfIds is kept as one raw string, while AutoFillRtfId is a single
                // integer.
                prop.AutoSaveFillRtfIds = table.GetFldValue<string>("AutoSaveFillRtfIds", i);
                prop.AutoFillRtfId = table.GetFldValue<int>("AutoFillRtfId", i);
                prop.WaterMarkingUseType = (CESEnum_WaterMarkingUseType)table.GetFldValue<int>("WaterMarkingUseType", i);
                prop.ExportSysCol = table.GetFldValue<int>("ExportSysCol", i) != 0;
                prop.EnableShareDoc = table.GetFldValue<int>("EnableShareDoc", i) != 0;
                prop.LockSyncData = table.GetFldValue<int>("LockSyncData", i) != 0;
                prop.ThumbShowInGrid = table.GetFldValue<int>("ThumbShowInGrid", i) != 0;
                prop.MouseEnterShowPic = table.GetFldValue<int>("MouseEnterShowPic", i) != 0;
                prop.RelDocSelfDel = table.GetFldValue<int>("RelDocSelfDel", i) != 0;
                prop.RelDocAdminDel = table.GetFldValue<int>("RelDocAdminDel", i) != 0;
                prop.PasteKeepFormula = table.GetFldValue<int>("PasteKeepFormula", i) != 0;
                prop.ShowRelDocMark = table.GetFldValue<int>("ShowRelDocMark", i) != 0;
                prop.ForbiddenSearch = table.GetFldValue<int>("ForbiddenSearch", i) != 0;
                prop.UsePicObj = table.GetFldValue<int>("UsePicObj", i) != 0;
                prop.RestoreAutoFilter = table.GetFldValue<int>("RestoreAutoFilter", i) != 0;
                prop.NoSaveNoExport = table.GetFldValue<int>("NoSaveNoExport", i) != 0;
                prop.WebFormCenter = table.GetFldValue<int>("WebFormCenter", i) != 0;
                prop.CustomOrd = table.GetFldValue<int>("CustomOrd", i) != 0;
                prop.WorkSectionPromptUseType = (CESEnum_WorkSectionPromptUseType)table.GetFldValue<int>("WorkSectionPromptUseType", i);
                prop.WorkSectionPromptStyle = table.GetFldValue<string>("WorkSectionPromptStyle", i);
                break;
            }
        }
    }

    /// <summary>
    /// Reads row i of ES_TmpWaterMarking into a new ESWaterMarking, or sets wm to null when the
    /// table has no rows. Row i is read without checking it against RecordNum.
    /// </summary>
    private void _GetBO_WaterMarking(ref ESWaterMarking wm, int i = 0)
    {
        BOTable table = null;

        table = SubTable("ES_TmpWaterMarking");
        if (table.RecordNum is 0)
        {
            wm = null;
            return;
        }
        wm = new ESWaterMarking();
        wm.RtId = table.GetFldValue<string>("RtId", i);
        wm.SheetId = table.GetFldValue<int>("SheetId", i);
        wm.UseFor = (CESEnum_WaterMarkingUseFor)table.GetFldValue<int>("UseFor", i);
        wm.WaterMarking.Type = table.GetFldValue<int>("WaterMarkingStyle", i);
        wm.WaterMarking.Word = table.GetFldValue<string>("WaterMarkingContent", i);
        wm.WaterMarking.FontName = table.GetFldValue<string>("WaterMarkingFontName", i);
        wm.WaterMarking.FontSize = table.GetFldValue<int>("WaterMarkingFontSize", i);
        wm.WaterMarking.Angle = table.GetFldValue<int>("WaterMarkingAngle", i);
        wm.WaterMarking.Opacity = table.GetFldValue<int>("WaterMarkingOpacity", i);
        // The column holds a packed 32-bit ARGB value. For example, -65536 (0xFFFF0000) gives
        // alpha 255, red 255, green 0 and blue 0, which is opaque red.
        wm.WaterMarking.FontColor = Color.FromArgb(table.GetFldValue<int>("WaterMarkingFontColor", i));
        wm.WaterMarking.ImageFormat = table.GetFldValue<string>("WaterMarkingImageFormat", i);
        // The image is taken from the raw field source as base64 text rather than through
        // GetFldValue. A null or empty value leaves ImagePath and Image unset.
        string base64 = table.GetFldSource("WaterMarkingImage", i);
        if (!string.IsNullOrEmpty(base64))
        {
            // The file name is a random number with ImageFormat appended as it stands, inside
            // m_sSourceFilePath. Any file extension therefore comes only from the stored format
            // text.
            string path = Pubfunc.FileSpec(m_sSourceFilePath, Pubfunc.RandomNo() + wm.WaterMarking.ImageFormat);
            // The same base64 text is decoded twice: once to a file on disk and once to an
            // in-memory image.
            ESWaterMarking.Base64ToImageFile(base64, path);
            wm.WaterMarking.ImagePath = path;
            wm.WaterMarking.Image = ESWaterMarking.Base64ToImage(base64);
        }

        wm.WaterMarking.ImgWidth = table.GetFldValue<int>("ImgWidth", i);
        wm.WaterMarking.ImgHeight = table.GetFldValue<int>("ImgHeight", i);
    }

    // CAX属性
    private void _GetBO_CaxProp(ref cTmp x)
    {
        // Takes the first ES_TMP_CAXPROP row whose RT_ID equals x.RtId and fills x.CaxProp. This
        // table uses upper-case column names, unlike the others.
        BOTable table = null;

        table = SubTable("ES_TMP_CAXPROP");
        for (int i = 0; i < table.RecordNum; i++)
        {
            if (x.RtId == table.GetFldValue<string>("RT_ID", i))
            {
                var caxProp = x.CaxProp;
                caxProp.BindDocType = table.GetFldValue<string>("BIND_CAXDOCTYPE", i);
                caxProp.Op = table.GetFldValue<int>("OP", i);
                caxProp.DocMatch = table.GetFldValue<int>("DOC_MATCH", i);
                break;
            }
        }
    }

    // 读取表单属性
    private void _GetBO_Sheet(ref cTmp x)
    {
        // Unlike the other readers, this does not stop at the first match. It adds one new
        // cTmpSheet for every ES_TmpSheet row with the template's RtId.
        BOTable table = null;

        table = SubTable("ES_TmpSheet");
        cTmpSheet sheet = null;
        for (int i = 0; i < table.RecordNum; i++)
        {
            if (x.RtId == table.GetFldValue<string>("RtId", i))
            {
                sheet = new cTmpSheet();
                sheet.Id = table.GetFldValue<int>("SheetId", i);
                sheet.No = table.GetFldValue<string>("SheetNo", i);
                sheet.Name = table.GetFldValue<string>("SheetName", i);
                sheet.R1 = table.GetFldValue<int>("R1", i);
                sheet.C1 = table.GetFldValue<int>("C1", i);
                sheet.Rn = table.GetFldValue<int>("Rn", i);
                sheet.Cn = table.GetFldValue<int>("Cn", i);
                sheet.IfProtect = table.GetFldValue<int>("IfProtect", i) != 0;

                // Sheets is appended to without being cleared first, so calling this twice on the
                // same cTmp adds each sheet twice.
                x.Sheets.Add(sheet);
            }
        }
    }

    /// <summary>
    /// Adds nothing to the base write; the cTmp mapping is done by the private _SetBO below.
    /// </summary>
    protected override void SetBO_()
    {
        base.SetBO_();
    }

    /// <summary>
    /// Writes x into row 0 of ES_Tmp after the base fields are set by _SetBO0. It then calls the
    /// ES_TmpAdd, property and CAX writers in that order.
    /// </summary>
    private void _SetBO(ref cTmp x, string fileName = "", bool addVer = false)
    {
        cBO xBase = x;
        _SetBO0(ref xBase, true, true);

        int index = 0;
        BOTable table = SubTable("ES_Tmp");

        // RtId, RtNo and RtName are passed together with the snapshots taken on read, while the
        // other columns get only their current value.
        table.SetFldValue("RtId", x.RtId, x.RtId_0, index);
        table.SetFldValue("ObjId", x.ObjId, index);
        table.SetFldValue("RtNo", x.No, x.No_0, index);
        table.SetFldValue("RtName", x.Name, x.Name_0, index);
        table.SetFldValue("State", x.State, index);
        table.SetFldValue("ClassId", x.ClassId, index);
        // Booleans go back as 1 or 0, the inverse of the != 0 test used when reading.
        table.SetFldValue("QryOnly", x.QryOnly ? 1 : 0, index);
        table.SetFldValue("ProtectType", x.Prop.ProtectType, index);
        table.SetFldValue("RtPwd", x.Prop.EncryptedPwd, index);
        table.SetFldValue("IfLockByExp", x.IfLockByExp ? 1 : 0, index);
        table.SetFldValue("LockExpText", x.LockExpText, index);
        table.SetFldValue("LockExpSpec", x.LockExpSpec, index);
        table.SetFldValue("LockDependDate", x.LockExpDependDate ? 1 : 0, index);
        table.SetFldValue("IfMakeWeb", x.Prop.MakeWeb ? 1 : 0, index);
        if (addVer)
        {
            // With addVer set, the text "Ver+1" is passed with the plainText state instead of a
            // number taken from x.Version.
            table.SetFldValue("Ver", "Ver+1", index, valueState: Enum_FldValueState.plainText);
        }
        else
        {
            table.SetFldValue("Ver", x.Version, index);
        }
        table.SetFldValue("IndexType", x.IndexType, index);
        table.SetFldValue("IndexDesc", x.IndexDesc, index);
        table.SetFldValue("IndexSpec", x.IndexSpec, index);
        table.SetFldValue("HasNoticeExp", x.HasNoticeExp ? 1 : 0, index);
        table.SetFldValue("FileFormat", x.FileFormat, index);
        table.SetFldValue("IsCaxForm", x.IsCaxForm ? 1 : 0, index);
        table.SetFldValue("IfLockDeleteByExp", x.IfLockDeleteByExp ? 1 : 0, index);
        table.SetFldValue("LockDeleteExpText", x.LockDeleteExpText, index);
        table.SetFldValue("LockDeleteExpSpec", x.LockDeleteExpSpec, index);
        table.SetFldValue("LockDeleteDependDate", x.LockDeleteExpDependDate ? 1 : 0, index);
        table.SetFldValue("OrdNum", x.OrdNum, index);

        table.SetFldValue("LockDts", x.LockDts, index);
        table.SetFldValue("LockJoinCond", x.LockJoinCond, index);
        table.SetFldValue("LockDeleteDts", x.LockDeleteDts, index);
        table.SetFldValue("LockDeleteJoinCond", x.LockDeleteJoinCond, index);

        // UpdTime is set to the current time on every write, whether or not any field changed.
        table.SetFldValueCurrentTime("UpdTime", index);

        table.SetFldValue("IfHidByExp", x.IfHidByExp ? 1 : 0, index);
        table.SetFldValue("HidExpText", x.HidExpText, index);
        table.SetFldValue("HidExpSpec", x.HidExpSpec, index);
        table.SetFldValue("HidDependDate", x.HidExpDependDate ? 1 : 0, index);
        table.SetFldValue("HidDts", x.HidDts, index);
        table.SetFldValue("HidJoinCond", x.HidJoinCond, index);


        // Only ES_TmpAdd, the properties and the CAX properties are written after ES_Tmp. Sheets
        // and watermark data are not written here.
        _SetBO_Add(x, fileName);
        _SetBO_Prop(x);
        _SetBO_CaxProp(x);
    }

    /// <summary>
    /// Fills row 0 of ES_TmpAdd, keyed by RtId with its loaded value as well.
    /// </summary>
    private void _SetBO_Add(cTmp x, string fileName)
    {
        int index = 0;
        var table = SubTable("ES_TmpAdd");
        table.SetFldValue("RtId", x.RtId, x.RtId_0, index);
        // Css is given the isNull state on every write, whatever it held before.
        table.SetFldValue("Css", "", index, valueState: Enum_FldValueState.isNull);
        // TmpFile is set only when a file name is supplied. An empty or null fileName leaves that
        // column as it was.
        if (!string.IsNullOrEmpty(fileName))
        {
            table.SetFldValue("TmpFile", "", index, false, fileName);
        }
    }
}
