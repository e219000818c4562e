/*
 * Loads a template's settings from an XML element into a cTmp and saves them, and provides the
 * other template upkeep writes. These cover watermark import, picture rows, name and number
 * uniqueness checks, access-list copying, sheet protection, dependency lookup, version bumps and
 * display order. Most writing methods use the same transaction shape: BeginTrans(ref tb), the
 * writes, CommitTrans(ref tb), and EndTrans(tb) in a finally block. Because of that finally block,
 * EndTrans still runs when a step returns false early or throws. Watermark text is held in two
 * forms: <Table.Field> placeholders for people and <T{id}.F{id}> placeholders for storage. The two
 * private converters rewrite between these forms.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Xml;

public partial class cTmpRepo : cBORepo
{
    /// <summary>
    /// Copies every template attribute onto x, imports its class when one is named, then saves x in
    /// one transaction. If x has no RtId it is added first, and UpdateProp always runs afterwards.
    /// A false result means the message was stored through SetErr or by the called methods.
    /// </summary>
    public bool FromXml(XmlElement tmpNode, string tmpFolder, ref cTmp x)
    {
        x.Name = Pubfunc.getNodeAttr(tmpNode, "rtName", "");
        x.No = Pubfunc.getNodeAttr(tmpNode, "rtNo", "");
        // A flag is true only when the attribute's integer equals 1. Values such as 2 or -1 give
        // false.
        x.QryOnly = Pubfunc.getNodeAttr(tmpNode, "QryOnly", 0) == 1;
        x.FileFormat = Pubfunc.getNodeAttr(tmpNode, "fileFormat", 1);
        x.ClassId = Pubfunc.getNodeAttr(tmpNode, "classId", 0);
        x.LockDts = Pubfunc.getNodeAttr(tmpNode, "LockDts", "");
        x.LockDeleteDts = Pubfunc.getNodeAttr(tmpNode, "LockDeleteDts", "");
        x.HidDts = Pubfunc.getNodeAttr(tmpNode, "HidDts", "");

        x.Prop.SelLockedCell = Pubfunc.getNodeAttr(tmpNode, "SelLockedCell", 0) == 1;
        x.Prop.LockFormula = Pubfunc.getNodeAttr(tmpNode, "LockFormula", 0) == 1;
        x.Prop.NoPaste = Pubfunc.getNodeAttr(tmpNode, "NoPaste", 0) == 1;
        x.Prop.PasteVOnly = Pubfunc.getNodeAttr(tmpNode, "PasteVOnly", 0) == 1;
        x.Prop.CheckValid = Pubfunc.getNodeAttr(tmpNode, "CheckValid", 0) == 1;
        x.Prop.CheckDataType = Pubfunc.getNodeAttr(tmpNode, "CheckDataType", 0) == 1;
        x.Prop.SaveFile = Pubfunc.getNodeAttr(tmpNode, "saveFile", 0) == 1;
        x.Prop.PopWinOnSave = Pubfunc.getNodeAttr(tmpNode, "PopWinOnSave", 0) == 1;

        x.Prop.PromptNext = Pubfunc.getNodeAttr(tmpNode, "PromptNext", 0) == 1;
        x.Prop.PromptNextSilent = Pubfunc.getNodeAttr(tmpNode, "PromptNextSilent", 0) == 1;
        // The integer is cast straight to the enum. C# accepts any integer this way, so a value
        // outside the defined members is kept as is.
        x.Prop.PromptPrint = (CESEnum_PromptPrint)Pubfunc.getNodeAttr(tmpNode, "PromptPrint", 0);

        x.Prop.WebFillable = Pubfunc.getNodeAttr(tmpNode, "WebFillable", 0) == 1;
        x.Prop.CanDownload = Pubfunc.getNodeAttr(tmpNode, "canDownLoad", 0) == 1;
        x.Prop.MakeWeb = Pubfunc.getNodeAttr(tmpNode, "makeWeb", 0) == 1;
        x.Prop.ProtectType = (CESEnum_ProtectType)Pubfunc.getNodeAttr(tmpNode, "protectType", 0);
        x.Prop.ProtectPwd = Pubfunc.getNodeAttr(tmpNode, "protectPwd", "");
        x.Prop.NoSaveNoPrint = Pubfunc.getNodeAttr(tmpNode, "noSaveNoPrint", 0) == 1;

        x.ClassFullName = Pubfunc.getNodeAttr(tmpNode, "ClassFullName", "");
        x.Prop.QrySaveLocal = Pubfunc.getNodeAttr(tmpNode, "qrySaveLocal", 0) == 1;
        x.Prop.QryClosePromptSave = Pubfunc.getNodeAttr(tmpNode, "qryClosePromptSave", 0) == 1;

        x.Prop.LocalUnprotect = Pubfunc.getNodeAttr(tmpNode, "localUnprotect", 0) == 1;
        x.Prop.SetFormat = Pubfunc.getNodeAttr(tmpNode, "setFormat", 0) == 1;
        x.Prop.MakeThumbnail = Pubfunc.getNodeAttr(tmpNode, "makeThumbnail", 0) == 1;
        x.Prop.IgnoreFile = Pubfunc.getNodeAttr(tmpNode, "ignoreFile", 0) == 1;
        x.Prop.PopMsgBoxOnClose = Pubfunc.getNodeAttr(tmpNode, "PopMsgBoxOnClose", 0) == 1;
        x.Prop.ProtectOnOpen = Pubfunc.getNodeAttr(tmpNode, "ProtectOnOpen", 0) == 1;

        x.Prop.DisableExlEventWhenGetFinger = Pubfunc.getNodeAttr(tmpNode, "DisableExlEventWhenGetFinger", 0) == 1;

        // This flag and ExportSysCol and RestoreAutoFilter pass 1 as the third argument, where the
        // other flags pass 0.
        x.Prop.DisableExlEventWhenStdListFill = Pubfunc.getNodeAttr(tmpNode, "DisableExlEventWhenStdListFill", 1) == 1;
        x.Prop.CalculationFormula = Pubfunc.getNodeAttr(tmpNode, "CalculationFormula", 0) == 1;
        x.Prop.CalculationFormulaUpd = Pubfunc.getNodeAttr(tmpNode, "CalculationFormulaUpd", 0) == 1;
        x.Prop.ExportFileType = (CESEnum_ExportFileType)Pubfunc.getNodeAttr(tmpNode, "ExportFileType", 0);

        x.Prop.TimingSave = Pubfunc.getNodeAttr(tmpNode, "TimingSave", 0) == 1;
        x.Prop.TimingSaveInterval = Pubfunc.getNodeAttr(tmpNode, "TimingSaveInterval", 0);
        x.Prop.TimingSaveIntervalUnit = (CESEnum_TimeUnit)Pubfunc.getNodeAttr(tmpNode, "TimingSaveIntervalUnit", 0);

        x.Prop.InheritNFS = Pubfunc.getNodeAttr(tmpNode, "InheritNFS", 0) == 1;
        x.Prop.SaveFileInNFS = Pubfunc.getNodeAttr(tmpNode, "SaveFileInNFS", 0) == 1;
        x.Prop.UseWfPrintRead = Pubfunc.getNodeAttr(tmpNode, "UseWfPrintRead", 0) == 1;
        x.Prop.PrintTimes = Pubfunc.getNodeAttr(tmpNode, "PrintTimes", 0);

        x.Prop.ProtectOnExport = Pubfunc.getNodeAttr(tmpNode, "ProtectOnExport", 0) == 1;
        x.Prop.ProtectOnExportChg = Pubfunc.getNodeAttr(tmpNode, "ProtectOnExportChg", 0) == 1;
        x.Prop.AllowSysCol = Pubfunc.getNodeAttr(tmpNode, "AllowSysCol", 0) == 1;
        x.Prop.MergeLink = Pubfunc.getNodeAttr(tmpNode, "MergeLink", 0) == 1;
        x.Prop.RuleCycle = Pubfunc.getNodeAttr(tmpNode, "RuleCycle", 0) == 1;
        x.Prop.ForbiddenCopyNew = Pubfunc.getNodeAttr(tmpNode, "ForbiddenCopyNew", 0) == 1;
        x.Prop.ExportSysCol = Pubfunc.getNodeAttr(tmpNode, "ExportSysCol", 1) == 1;
        x.Prop.EnableShareDoc = Pubfunc.getNodeAttr(tmpNode, "EnableShareDoc", 0) == 1;
        x.Prop.LockSyncData = Pubfunc.getNodeAttr(tmpNode, "LockSyncData", 0) == 1;
        x.Prop.ThumbShowInGrid = Pubfunc.getNodeAttr(tmpNode, "ThumbShowInGrid", 0) == 1;
        x.Prop.MouseEnterShowPic = Pubfunc.getNodeAttr(tmpNode, "MouseEnterShowPic", 0) == 1;
        x.Prop.RelDocSelfDel = Pubfunc.getNodeAttr(tmpNode, "RelDocSelfDel", 0) == 1;
        x.Prop.RelDocAdminDel = Pubfunc.getNodeAttr(tmpNode, "RelDocAdminDel", 0) == 1;

        x.Prop.PasteKeepFormula = Pubfunc.getNodeAttr(tmpNode, "PasteKeepFormula", 0) == 1;

        x.Prop.ShowRelDocMark = Pubfunc.getNodeAttr(tmpNode, "ShowRelDocMark", 0) == 1;

        x.Prop.ForbiddenSearch = Pubfunc.getNodeAttr(tmpNode, "ForbiddenSearch", 0) == 1;
        x.Prop.UsePicObj = Pubfunc.getNodeAttr(tmpNode, "UsePicObj", 0) == 1;

        x.Prop.RestoreAutoFilter = Pubfunc.getNodeAttr(tmpNode, "RestoreAutoFilter", 1) == 1;

        x.Prop.NoSaveNoExport = Pubfunc.getNodeAttr(tmpNode, "noSaveNoExport", 0) == 1;

        x.Prop.WebFormCenter = Pubfunc.getNodeAttr(tmpNode, "WebFormCenter", 0) == 1;

        x.Prop.CustomOrd = Pubfunc.getNodeAttr(tmpNode, "CustomOrd", 0) == 1;

        // This enum passes 2 as the third argument, unlike the other enum casts, which pass 0.
        x.Prop.WorkSectionPromptUseType = (CESEnum_WorkSectionPromptUseType)Pubfunc.getNodeAttr(tmpNode, "WorkSectionPromptUseType", 2);
        x.Prop.WorkSectionPromptStyle = Pubfunc.getNodeAttr(tmpNode, "WorkSectionPromptStyle", "");

        x.IsCaxForm = Pubfunc.getNodeAttr(tmpNode, "IsCaxForm", 0) == 1;

        x.CaxProp.BindDocType = Pubfunc.getNodeAttr(tmpNode, "BindDocType", "");
        x.CaxProp.DocMatch = Pubfunc.getNodeAttr(tmpNode, "DocMatch", 0);

        x.LogoPath = Pubfunc.getNodeAttr(tmpNode, "LogoExportPath", "");
        // The folder is joined by plain concatenation with no separator added. For example,
        // tmpFolder "imp/" and "logo.png" give "imp/logo.png", so tmpFolder must already end with
        // its separator.
        if (!string.IsNullOrEmpty(x.LogoPath)) x.LogoPath = tmpFolder + x.LogoPath;

        x.Prop.WaterMarkingUseType = (CESEnum_WaterMarkingUseType)Pubfunc.getNodeAttr(tmpNode, "WaterMarkingUseType", 0);

        int cId = 0;
        // When a full class name is given, the class is imported through its own repo on this
        // connection. The id it returns replaces any classId read from the attribute above.
        if (!string.IsNullOrEmpty(x.ClassFullName))
        {
            var oClassRepo = new ESTmpClassRepo();
            oClassRepo.Connect(this.m_oConnState, "", "");
            cId = oClassRepo.Import_(x.ClassFullName);
            x.ClassId = cId;
        }

        bool tb = false;
        try
        {
            BeginTrans(ref tb);
            // isnew is taken before Add runs, so UpdateProp's fourth argument reflects whether the
            // template existed on entry, even if Add fills in RtId.
            var isnew = string.IsNullOrEmpty(x.RtId);
            if (string.IsNullOrEmpty(x.RtId))
            {
                // Returning false here skips CommitTrans and RollbackTrans, and only the finally
                // block's EndTrans runs.
                if (!Add(ref x, "", false)) return false;
            }
            if (!UpdateProp(ref x, false, true, !isnew, false)) return false;

            if (!CommitTrans(ref tb)) return false;
            return true;
        }
        catch (Exception e)
        {
            // RollbackTrans is called only when an exception occurs. Failures that return false
            // leave the transaction to EndTrans.
            RollbackTrans(ref tb);
            SetErr("Error in cTmpRepo.FromXml: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(tb);
        }
    }
    /// <summary>
    /// Imports the optional TmpProp/WaterMarking child. Its inner text is a separate XML document
    /// holding the watermark. A missing node counts as success with nothing written.
    /// </summary>
    public bool FromXml_WaterMarking(XmlElement tmpNode, ref cTmp x, ESRtTables rtts)
    {
        var wmNode = tmpNode.SelectSingleNode("TmpProp/WaterMarking");
        if (wmNode == null) return true;

        var oDoc = new XmlDocument();
        // LoadXml runs before the try block, so malformed inner text throws to the caller instead
        // of being recorded through SetErr.
        oDoc.LoadXml(wmNode.InnerText);
        if (x.Prop.ESWaterMarking == null) x.Prop.ESWaterMarking = new ESWaterMarking();
        x.Prop.ESWaterMarking.FromXml(oDoc.DocumentElement, false);
        // The imported watermark is bound to this template and marked for export use, whatever the
        // XML said. Its placeholders are then turned into the id form before saving.
        x.Prop.ESWaterMarking.RtId = x.RtId;
        x.Prop.ESWaterMarking.UseFor = CESEnum_WaterMarkingUseFor.Export;
        _ContentDesc2Spec(ref x.Prop.ESWaterMarking, rtts);

        bool tb = false;
        try
        {
            BeginTrans(ref tb);
            if (!UpdateProp(ref x, false, false, true, false)) return false;

            if (!CommitTrans(ref tb)) return false;
            return true;
        }
        catch (Exception e)
        {
            RollbackTrans(ref tb);
            SetErr("Error in cTmpRepo.FromXml_WaterMarking: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(tb);
        }
    }

    /// <summary>
    /// Builds WaterMarking.Word from WordDesc by replacing each
    /// &lt;TableAliasOrName.FieldAliasOrName&gt; with &lt;T{tableId}.F{fieldId}&gt;. For example,
    /// table alias "Ord" with id 3 and field "Qty" with id 7 turns "&lt;Ord.Qty&gt;" into
    /// "&lt;T3.F7&gt;". An alias is used when it is non-empty, otherwise the name. Only tables
    /// whose style is simple are scanned. If WordDesc is empty, Word is left unchanged.
    /// String.Replace is ordinal, so case must match exactly.
    /// </summary>
    private void _ContentDesc2Spec(ref ESWaterMarking ESWaterMarking, ESRtTables rtts)
    {
        try
        {
            if (string.IsNullOrEmpty(ESWaterMarking.WaterMarking.WordDesc)) return;
            ESWaterMarking.WaterMarking.Word = ESWaterMarking.WaterMarking.WordDesc;
            string s, s1;
            foreach (ESRtTable oTable in rtts)
            {
                if (oTable.Style == CESEnum_TabStyle.simple)
                {
                    foreach (ESRtField oFld in oTable.Fields)
                    {
                        s = (string.IsNullOrEmpty(oTable.Alias) ? oTable.Name : oTable.Alias) + "."
                            + (string.IsNullOrEmpty(oFld.Alias) ? oFld.Name : oFld.Alias);
                        s1 = "T" + oTable.Id.ToString() + ".F" + oFld.Id.ToString();
                        s = "<" + s + ">";
                        s1 = "<" + s1 + ">";
                        ESWaterMarking.WaterMarking.Word = ESWaterMarking.WaterMarking.Word.Replace(s, s1);
                    }
                }
            }
        }
        catch (Exception e)
        {
            throw e;
        }
    }
    /// <summary>
    /// Reverse of _ContentDesc2Spec: it copies Word into WordDesc and turns &lt;T{id}.F{id}&gt;
    /// back into &lt;AliasOrName.AliasOrName&gt;. It loads the template's tables itself and scans
    /// every table, whatever its style. A null table list is raised as an exception carrying the
    /// repo's error text.
    /// </summary>
    private void _ContentSpec2Desc(string rtId, ref ESWaterMarking waterMarking)
    {
        try
        {
            ESRtTableRepo oTableRepo = new ESRtTableRepo();
            oTableRepo.Connect(this.dba);
            ESRtTables rtts = oTableRepo.GetRtTablesOnRt(rtId, true);
            if (rtts == null)
            {
                throw new Exception(oTableRepo.ErrDescription);
            }
            waterMarking.WaterMarking.WordDesc = waterMarking.WaterMarking.Word;
            string s, s1;
            foreach (ESRtTable oTable in rtts)
            {
                foreach (ESRtField oFld in oTable.Fields)
                {
                    s = "T" + oTable.Id.ToString() + ".F" + oFld.Id.ToString();
                    s1 = (string.IsNullOrEmpty(oTable.Alias) ? oTable.Name : oTable.Alias) + "."
                        + (string.IsNullOrEmpty(oFld.Alias) ? oFld.Name : oFld.Alias);
                    s = "<" + s + ">";
                    s1 = "<" + s1 + ">";
                    waterMarking.WaterMarking.WordDesc = waterMarking.WaterMarking.WordDesc.Replace(s, s1);
                }
            }
        }
        catch (Exception e)
        {
            throw e;
        }
    }
    /// <summary>
    /// Deletes every ES_TmpPic row for rtId in one transaction. There is no catch block, so a
    /// delete failure passed to ThrowError reaches the caller after EndTrans runs.
    /// </summary>
    public void ClearTmpPic(string rtId)
    {
        bool tb = false;
        try
        {
            BeginTrans(ref tb);
            var tab = SubTable("ES_TmpPic");
            tab.ClearValuesAndFilter();
            tab.SetFilter("RtId", rtId, "=");
            if (!tab.Delete(true)) ThrowError(tab.ErrInfo);
            CommitTrans(ref tb);
        }
        finally
        {
            EndTrans(tb);
        }
    }

    /// <summary>
    /// Inserts one ES_TmpPic row and returns its new PicNo. The number comes from the system id
    /// generator inside the same transaction as the insert. The Img blob is set from path, fileType
    /// is fixed to ".bmp" and useType to 1.
    /// </summary>
    public string AddTmpPic(string rtId, string path)
    {
        bool tb = false;
        try
        {
            BeginTrans(ref tb);
            var picNo = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdPicNo);
            var tab = SubTable("ES_TmpPic");
            tab.SetFldValue("PicNo", picNo, valueState: Enum_FldValueState.normal, fromDB: false, getOldV: true);
            tab.SetFldValue("RtId", rtId, valueState: Enum_FldValueState.normal, fromDB: false, getOldV: true);
            tab.SetFldBlob("Img", path);
            tab.SetFldValue("fileType", ".bmp", valueState: Enum_FldValueState.normal, fromDB: false, getOldV: true);
            tab.SetFldValue("useType", 1, valueState: Enum_FldValueState.normal, fromDB: false, getOldV: true);
            if (!tab.Add2DB(-1, "", true, -1, false, true)) ThrowError(tab.ErrInfo);
            CommitTrans(ref tb);
            return picNo;
        }
        finally
        {
            EndTrans(tb);
        }
    }

    /// <summary>
    /// Checks whether a rename keeps RtNo and RtName unique in ES_Tmp. msg is written only when the
    /// check fails.
    /// </summary>
    public bool IsUnique(cTmp x, string newName, string newNo, ref string msg)
    {
        // If both values equal Name_0 and No_0, no query is made and the result is true.
        if (newName == x.Name_0 && newNo == x.No_0) return true;

        var tb = SubTable("ES_Tmp");
        tb.ClearValues();
        // The new values are paired with x.No and x.Name as old values, so the uniqueness check
        // gets both the proposed values and the current record values.
        tb.SetFldValue("RtNo", newNo, x.No, 0, null, Enum_FldValueState.normal, true, false);
        tb.SetFldValue("RtName", newName, x.Name, 0, null, Enum_FldValueState.normal, true, false);
        bool b = tb.CheckUnique(0, false);
        if (!b) msg = tb.ErrDescription;
        return b;
    }
    /// <summary>
    /// Tests number and name uniqueness separately and reports each through its ref flag. The
    /// method itself always returns true.
    /// </summary>
    public bool IsUnique(string no, string name, ref bool NoIsUnique, ref bool NameIsUnique)
    {
        var tb = SubTable("ES_Tmp");
        tb.ClearValues();
        tb.SetFldValue("RtNo", no, valueState: Enum_FldValueState.normal);
        NoIsUnique = tb.CheckUnique(0, false);

        // Values are cleared between the checks so the name check does not also filter on the
        // number set just before.
        tb.ClearValues();
        tb.SetFldValue("RtName", name, valueState: Enum_FldValueState.normal);
        NameIsUnique = tb.CheckUnique(0, false);
        return true;
    }

    /// <summary>
    /// Replaces theRt's access list with the one read from fromRtName, then saves it through
    /// UpdateAcl, which also bumps the version. Copying onto a template with the same name returns
    /// true without any change.
    /// </summary>
    public bool CopyAuth(string fromRtName, ref cTmp theRt)
    {
        if (fromRtName == theRt.Name) return true;

        if (!GetAcl(ref theRt, fromRtName)) return false;
        cBOAci boAci = null;
        for (int a = 0; a < theRt.Acl.Count; a++)
        {
            boAci = theRt.Acl.Item(a);
            // AuthId is zeroed, and the field-level update and read settings are blanked so none
            // of the source template's field or expression settings carry over.
            boAci.AuthId = 0;
            boAci.AdvUpd.FillFlds = "";
            boAci.AdvUpd.HiddenFlds = "";
            boAci.AdvRead.ByFlds = "";
            boAci.AdvRead.ExpDesc = "";
            boAci.AdvRead.ExpSpec = "";
            boAci.AdvRead.ExpDts = "";
            boAci.AdvRead.ExpJoinCond = "";
            // Read scope byData depends on the expressions cleared above, so it is widened to All.
            // Other scopes are kept.
            if (boAci.AdvRead.ReadScope == CESEnum_TmpReadScope.byData)
                boAci.AdvRead.ReadScope = CESEnum_TmpReadScope.All;
        }
        return UpdateAcl(ref theRt);
    }
    /// <summary>
    /// Copies theRt's access list to each template named in the toRtNames list. First it looks up
    /// their ObjId values where ObjType is 1. Each target's copy is staged on the ES_Acl and
    /// ES_AclDept sub-tables before the transaction starts, and both sub-tables are then written
    /// together.
    /// </summary>
    public bool CopyAuth(ref cTmp theRt, string toRtNames)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ObjType", 1);
        MainTable.SetFilterIn("ObjName", toRtNames);
        if (!MainTable.GetList(false, "ObjId"))
        {
            this.SetErr(MainTable.ErrInfo);
            return false;
        }
        int objId = 0;
        for (int a = 0; a < MainTable.RecordNum; a++)
        {
            objId = MainTable.GetFldValue<int>("ObjId", a);
            this._SetBO_CopyAcl(theRt.Acl, objId);
        }
        bool tb = false;
        try
        {
            BeginTrans(ref tb);
            // ES_Acl is written before ES_AclDept, and a failure of either returns false before
            // the commit.
            if (!UpdateSubTable("ES_Acl")) return false;
            if (!UpdateSubTable("ES_AclDept")) return false;

            if (!CommitTrans(ref tb)) return false;
            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in cTmp.CopyAuth: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(tb);
        }
    }

    /// <summary>
    /// Returns the LinkFldValue text of the SheetName column for rtId's sheets. A query failure
    /// returns an empty string and stores the error.
    /// </summary>
    public string getSheet(string rtId)
    {
        var t = SubTable("ES_TmpSheet");
        t.ClearValuesAndFilter();
        t.SetFilter("RtId", rtId);
        if (!t.GetList(false, "SheetName"))
        {
            SetErr(t.ErrInfo);
            return "";
        }
        return t.LinkFldValue("SheetName");
    }
    /// <summary>
    /// Loads the ES_TmpSheet rows for x.RtId and lets _GetBO_Sheet copy them into x. False means
    /// the query failed and the error is set.
    /// </summary>
    public bool GetSheets(ref cTmp x)
    {
        ClearValuesAndFilter();
        var b = SubTable("ES_TmpSheet");
        b.SetFilter("RtId", x.RtId);
        if (!b.GetList(false)) { SetErr(b.ErrInfo); return false; }
        _GetBO_Sheet(ref x);
        return true;
    }
    /// <summary>
    /// Saves the template's ProtectType and every sheet's IfProtect flag in one transaction. Each
    /// Update2DB call writes only the column named in it.
    /// </summary>
    public bool UpdateSheetsProtect(cTmp x)
    {
        bool tb = false;
        try
        {
            BeginTrans(ref tb);

            ClearValues();

            var t = SubTable("ES_Tmp");
            // RtId is given the same new and old value, which marks it as the row key while
            // ProtectType is the changed column.
            t.SetFldValue("RtId", x.RtId, x.RtId);
            t.SetFldValue("ProtectType", (int)x.Prop.ProtectType, valueState: Enum_FldValueState.normal, fromDB: false, getOldV: true);
            if (!t.Update2DB(-1, "", "ProtectType")) ThrowError(t.ErrInfo);

            t = SubTable("ES_TmpSheet");
            int i = 0;
            // Each sheet uses its own row index i on ES_TmpSheet, keyed by RtId and SheetId, so
            // all sheets go out in a single Update2DB call.
            foreach (cTmpSheet shtProp in x.Sheets)
            {
                t.SetFldValue("RtId", x.RtId, x.RtId, i);
                t.SetFldValue("SheetId", shtProp.Id, shtProp.Id, i);
                t.SetFldValue("IfProtect", shtProp.IfProtect ? 1 : 0, i, valueState: Enum_FldValueState.normal, fromDB: false, getOldV: true);
                i++;
            }
            if (!t.Update2DB(-1, "", "IfProtect")) ThrowError(t.ErrInfo);

            return CommitTrans(ref tb);
        }
        catch (ESCustomedException e)
        {
            SetErr(e);
            return false;
        }
        catch (Exception e)
        {
            SetErr("Error in cTmp.UpdateSheetsProtect: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(tb);
        }
    }
    /// <summary>
    /// Appends the ids and names of templates that x depends on to rtIds and rtNames, comma
    /// separated. The sources are rules, workflow tasks, link and standard fields, actions,
    /// attachment fields, locked or hidden detail tables, and views that use x.
    /// </summary>
    public bool GetDependTmps(cTmp x, ref string rtIds, ref string rtNames)
    {
        CLDBCommon.IESRecordset rsRights = null;
        try
        {
            string sql = "";
            // Each of the twelve union parts has one ? placeholder bound to x.RtId below. Adding
            // or removing a part means changing the loop count of 12 to match.
            sql = "select c.rtId,d.rtName from ES_Rules a,ES_RuleRel_Rtts b,ES_RTTS c,ES_Tmp d where a.rtId = ? and b.ruleId = a.ruleId and c.rttId = b.rttId and c.rtId = d.rtId";
            sql += " union ";
            sql += " select c.rtId,d.rtName from ES_Rules a,ES_RuleRel_DT b,ES_RTTS c,ES_Tmp d where a.rtId = ? and b.ruleId = a.ruleId and c.dtId = b.dtId and c.rtId = d.rtId";
            sql += " union ";
            sql += " select a.rtIdNew,b.rtName from es_wfTask a,ES_Tmp b where a.rtId = ? and a.pIdNew <> 0 and b.rtId = a.rtIdNew";
            sql += " union ";
            sql += " select d.rtId,d.rtName from ES_Rules a,ES_RuleNewCase b,ES_Tmp d where a.rtId = ? and b.ruleId = a.ruleId and d.rtId = b.RtIdDest";
            sql += " union ";
            sql += " select d.rtId,d.rtName from ES_Rules a,ES_RuleDelCase b,ES_Tmp d where a.rtId = ? and b.ruleId = a.ruleId and b.RtIdDest = d.rtId";
            sql += " union ";
            sql += " select d.rtId,d.rtName from ES_Rules a,ES_RuleInsDetail b,ES_Tmp d where a.rtId = ? and b.ruleId = a.ruleId and b.RtIdDest = d.rtId";
            sql += " union ";
            sql += " select b.rtId,c.rtName from es_rtfs a,es_rtflink b,ES_Tmp c where a.rtId = ? and (a.linkType = 1 or a.linkType = 3) and b.rtfId = a.rtfId and c.rtId = b.rtId";
            sql += " union ";
            sql += " select d.rtId,e.rtName from es_rtfs a, es_rtf_std b, es_fillstd c, es_rtts d, es_tmp e where a.rtId = ? and a.rtfId = b.RtfId and b.stdId = c.stdId and c.dtId = d.DtId and d.rtId = e.rtId";

            sql += " union ";
            sql += " select d.rtId,d.rtName from ES_Rules a,ES_RuleNewWord b,ES_TmpWord d where a.rtId = ? and b.ruleId = a.ruleId and d.rtId = b.RtIdDest";
            sql += " union ";
            sql += "   select e.rtId,e.rtName from es_rtfs a, es_rtf_std b, es_tmp e where  a.rtId = ? and a.rtfId = b.RtfId and b.LinkRtId = e.rtId ";
            sql += " union ";
            sql += " select e.rtId,e.rtName from es_tmpaction a, es_tmp e where  a.rtId = ? and a.type = 1 and a.Target = e.rtId ";
            sql += " union ";
            sql += " select rtId,rtName from es_v_rtts where exists (select 1 from ES_AttchFld where RtId = ? and AttchType = 2 and Dt = es_v_rtts.DtName)";

            string dts = x.LockDts;
            // Locked, delete-locked and hidden detail table names are merged into one comma list
            // for the extra union part.
            if (!string.IsNullOrEmpty(x.LockDeleteDts)) Pubfunc.f_mergeSet(x.LockDeleteDts, ref dts);
            if (!string.IsNullOrEmpty(x.HidDts)) Pubfunc.f_mergeSet(x.HidDts, ref dts);
            if (!string.IsNullOrEmpty(dts))
            {
                // Names are quoted inline rather than bound as parameters, with single quotes
                // doubled. For example, "A,B" becomes "'A','B'", and "O'x" becomes "'O''x'".
                dts = "'" + dts.Replace("'", "''").Replace(",", "','") + "'";
                sql += " union ";
                sql += " select rtId,rtName from es_v_rtts where dtName in (" + dts + ")";
            }

            CLDBCommon.cESParams oParam = new CLDBCommon.cESParams();
            for (int c = 0; c < 12; c++)
            {
                DBHelper.SetCol(ref oParam, "rtId" + c.ToString(), x.RtId, CLDBCommon.ESDataTypes.eString, false, null);
            }
            rsRights = m_oDba.ExecQuery(sql, oParam);
            while (!rsRights.eof)
            {
                // Each row adds its id and name to the two ref lists in the same order, so the
                // lists stay paired.
                Pubfunc.f_appItemToList(rsRights.get_fieldsText("rtId"), ref rtIds, ",", false);
                Pubfunc.f_appItemToList(rsRights.get_fieldsText("rtName"), ref rtNames, ",", false);
                rsRights.MoveNext();
            }

            //是否有依赖此表单的视图
            var viewIds = GetDependViews(x.RtId);
            if (!string.IsNullOrEmpty(viewIds))
            {
                // Each view id must parse as an integer. int.Parse throws otherwise, and the catch
                // block turns that into a false result with SetErr.
                var vIds = viewIds.Split(',');
                var viewRep = new ESDBViewRepo();
                viewRep.Connect(this.st);
                for (int i = 0; i < vIds.Length; i++)
                {
                    viewRep.GetDependTmps(int.Parse(vIds[i]), ref rtIds, ref rtNames);
                }
            }
            return true;
        }
        catch (Exception e)
        {
            this.SetErr("Error in cTmp.GetDependTmps: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            // using on a possibly null recordset is allowed in C#, and it disposes the recordset
            // only if the query created one.
            using (rsRights) { }
        }
    }
    /// <summary>
    /// Adds one to ES_Tmp.Ver for rtId and refreshes the template's update info in the same
    /// transaction.
    /// </summary>
    public bool IncrementVer(string rtId)
    {
        ClearValues();
        var t = SubTable("ES_Tmp");
        t.SetFldValue("RtId", rtId, rtId);
        // The value is given as the text "Ver+1" with the plainText state, unlike the normal state
        // used for ordinary values in this file.
        t.SetFldValue("Ver", "Ver+1", valueState: Enum_FldValueState.plainText, fromDB: false, getOldV: true);

        bool tb = false;
        try
        {
            BeginTrans(ref tb);

            if (!t.Update2DB(-1, "", "Ver"))
            {
                SetErr(t.ErrInfo);
                return false;
            }
            if (!RefreshTmpUpdateInfo(rtId)) return false;

            return CommitTrans(ref tb);
        }
        finally
        {
            EndTrans(tb);
        }
    }
    /// <summary>
    /// Looks for one ES_RtField row with State, Style and IfPk all set to 1 for rtId. A query error
    /// also returns false, so only the stored error tells that case apart from a template with no
    /// key field.
    /// </summary>
    public bool hasPk(string rtId)
    {
        ESRtFieldRepo f = new ESRtFieldRepo();
        var tb = f.MainTable;
        tb.Connect(this.m_oDba);
        tb.SetFilter("RtId", rtId);
        tb.SetFilter("State", 1);
        tb.SetFilter("Style", 1);
        tb.SetFilter("IfPk", 1);
        if (!tb.GetOne("RtfId", false))
        {
            SetErr(tb.ErrInfo);
            return false;
        }
        return tb.RecordNum > 0;
    }
    /// <summary>
    /// Saves x's access list and bumps the version inside one enclosing transaction. IncrementVer
    /// opens its own BeginTrans and EndTrans within it.
    /// </summary>
    public bool UpdateAcl(ref cTmp x)
    {
        bool tb = false;
        try
        {
            BeginTrans(ref tb);

            if (!SetAcl(ref x)) return false;
            if (!IncrementVer(x.RtId)) return false;

            return CommitTrans(ref tb);
        }
        finally
        {
            EndTrans(tb);
        }
    }
    /// <summary>
    /// Writes only OrdNum for each template in list, one row index per item, keyed by RtId, in a
    /// single Update2DB call.
    /// </summary>
    public bool UpdateOrder(cTmps list)
    {
        ClearValuesAndFilter();
        var t = SubTable("ES_Tmp");
        cTmp x = null;
        for (int i = 0; i < list.Count; i++)
        {
            x = list.Item(i);
            t.SetFldValue("RtId", x.RtId, x.RtId, i);
            t.SetFldValue("OrdNum", x.OrdNum, i, valueState: Enum_FldValueState.normal, fromDB: false, getOldV: true);
        }

        bool tb = false;
        try
        {
            BeginTrans(ref tb);
            if (!t.Update2DB(-1, "", "OrdNum"))
            {
                SetErr(t.ErrInfo);
                return false;
            }
            return CommitTrans(ref tb);
        }
        catch (Exception e)
        {
            SetErr("Error in cTmp.UpdateOrder: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(tb);
        }
    }
    /// <summary>
    /// Updates just the AutoSaveFillRtfIds and AutoFillRtfId columns of rtId's ES_TmpProp row in
    /// one transaction.
    /// </summary>
    public bool UpdateMbTmpProp(string rtId, int autoFillRtfId, string autoSaveFillRtfIds)
    {
        ClearValuesAndFilter();
        var t = SubTable("ES_TmpProp");
        t.SetFldValue("RtId", rtId, rtId);
        t.SetFldValue("AutoSaveFillRtfIds", autoSaveFillRtfIds, valueState: Enum_FldValueState.normal, fromDB: false, getOldV: true);
        t.SetFldValue("AutoFillRtfId", autoFillRtfId, valueState: Enum_FldValueState.normal, fromDB: false, getOldV: true);
        bool tb = false;
        try
        {
            BeginTrans(ref tb);
            if (!t.Update2DB(-1, "", "AutoSaveFillRtfIds,AutoFillRtfId"))
            {
                SetErr(t.ErrInfo);
                return false;
            }
            return CommitTrans(ref tb);
        }
        catch (Exception e)
        {
            SetErr("Error in cTmp.UpdateMbTmpProp: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(tb);
        }
    }
}
