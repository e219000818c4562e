/*
 * Maps a template object (cTmp) and its parts onto the repository's sub-tables and writes them to
 * the database, each write in a transaction. Most public methods follow the same pattern. They
 * fill field values with a _SetBO… helper or direct SetFldValue calls, call BeginTrans with a
 * local fromBeginTrans flag, write, commit, and call EndTrans in finally with that flag. SaveFile
 * runs UpdateSheets_ inside its own open transaction. UpdateProp runs the widest save: watermarks,
 * the main tables, mobile-entry settings, data-dependency records and lock rules, all before a
 * single commit.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CLDBCommon;

public partial class cTmpRepo : cBORepo
{

  /// <summary>
  /// Fills row 0 of ES_TmpProp from rt.Prop, one column per property. Each boolean is written as 1
  /// or 0. PromptPrint, TimingSaveIntervalUnit and WorkSectionPromptUseType are cast to int, and
  /// the remaining non-boolean values are passed as they are. RtId uses the overload that takes
  /// both the current id and RtId_0, as every sub-table in this class does for its id column.
  /// Nothing is sent to the database here; the values wait until a later Add or Update names
  /// ES_TmpProp.
  /// </summary>
  private void _SetBO_Prop(cTmp rt)
  {
    // All property values go into the single row at index 0, because a template has exactly one
    // property row.
    int idx = 0;
    cTmpProp tmp = rt.Prop;
    var oProp = this.SubTable("ES_TmpProp");
    oProp.SetFldValue("RtId", rt.RtId, rt.RtId_0, idx, null, Enum_FldValueState.normal, true, false);
    oProp.SetFldValue("SelLockedCell", tmp.SelLockedCell ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("LockFormula", tmp.LockFormula ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("NoPaste", tmp.NoPaste ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("PasteVOnly", tmp.PasteVOnly ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("CheckValid", tmp.CheckValid ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("CheckDataType", tmp.CheckDataType ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("SaveFile", tmp.SaveFile ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("PopWinOnSave", tmp.PopWinOnSave ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("PromptNext", tmp.PromptNext ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("PromptNextSilent", tmp.PromptNextSilent ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("PromptPrint", (int)tmp.PromptPrint, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("WebFillable", tmp.WebFillable ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("CanDownload", tmp.CanDownload ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("NoSaveNoPrint", tmp.NoSaveNoPrint ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("QrySaveLocal", tmp.QrySaveLocal ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("QryClosePromptSave", tmp.QryClosePromptSave ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("SetFormat", tmp.SetFormat ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("LocalUnprotect", tmp.LocalUnprotect ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("CloseAfterSave", tmp.CloseAfterSave ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("NoPromptAfterSave", tmp.NoPromptAfterSave ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("MakeThumbnail", tmp.MakeThumbnail ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("IgnoreFile", tmp.IgnoreFile ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("PopMsgBoxOnClose", tmp.PopMsgBoxOnClose ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("DisableExlEventWhenGetFinger", tmp.DisableExlEventWhenGetFinger ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("DisableExlEventWhenStdListFill", tmp.DisableExlEventWhenStdListFill ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("ProtectOnOpen", tmp.ProtectOnOpen ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("ExportFileType", tmp.ExportFileType, idx, false, null, Enum_FldValueState.normal, true, false, true);
    
    // 公式计算设置
    oProp.SetFldValue("CalculationFormula", tmp.CalculationFormula ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);   
    oProp.SetFldValue("CalculationFormulaUpd", tmp.CalculationFormulaUpd ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("TimingSave", tmp.TimingSave ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);   
    oProp.SetFldValue("TimingSaveInterval", tmp.TimingSaveInterval, idx, false, null, Enum_FldValueState.normal, true, false, true);   
    oProp.SetFldValue("TimingSaveIntervalUnit", (int)tmp.TimingSaveIntervalUnit, idx, false, null, Enum_FldValueState.normal, true, false, true);   
    oProp.SetFldValue("InheritNFS", tmp.InheritNFS ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("SaveFileInNFS", tmp.SaveFileInNFS ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    
    oProp.SetFldValue("UseWfPrintRead", tmp.UseWfPrintRead ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("PrintTimes", tmp.PrintTimes, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("ProtectOnExport", tmp.ProtectOnExport ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("ProtectOnExportChg", tmp.ProtectOnExportChg ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("AllowSysCol", tmp.AllowSysCol ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("MergeLink", tmp.MergeLink ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("RuleCycle", tmp.RuleCycle ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("ForbiddenCopyNew", tmp.ForbiddenCopyNew ? 1 : 0 , idx, false, null, Enum_FldValueState.normal, true, false, true);
    
    oProp.SetFldValue("AutoSaveFillRtfIds", tmp.AutoSaveFillRtfIds  , idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("AutoFillRtfId", tmp.AutoFillRtfId , idx, false, null, Enum_FldValueState.normal, true, false, true);

    oProp.SetFldValue("WaterMarkingUseType", tmp.WaterMarkingUseType, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("ExportSysCol", tmp.ExportSysCol ? 1 : 0 , idx, false, null, Enum_FldValueState.normal, true, false, true);
    
    oProp.SetFldValue("EnableShareDoc", tmp.EnableShareDoc ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("LockSyncData", tmp.LockSyncData  ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);   
    oProp.SetFldValue("ThumbShowInGrid", tmp.ThumbShowInGrid ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);   
    oProp.SetFldValue("MouseEnterShowPic", tmp.MouseEnterShowPic ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);   
    oProp.SetFldValue("RelDocSelfDel", tmp.RelDocSelfDel ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);   

    oProp.SetFldValue("RelDocAdminDel", tmp.RelDocAdminDel ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);   
    oProp.SetFldValue("PasteKeepFormula", tmp.PasteKeepFormula ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);   
    
    oProp.SetFldValue("ShowRelDocMark", tmp.ShowRelDocMark ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);   
    oProp.SetFldValue("ForbiddenSearch", tmp.ForbiddenSearch ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("UsePicObj", tmp.UsePicObj ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);   
    oProp.SetFldValue("RestoreAutoFilter", tmp.RestoreAutoFilter ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oProp.SetFldValue("NoSaveNoExport", tmp.NoSaveNoExport ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);   
    oProp.SetFldValue("WebFormCenter", tmp.WebFormCenter ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);   

    oProp.SetFldValue("CustomOrd", tmp.CustomOrd ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);            
    oProp.SetFldValue("WorkSectionPromptUseType", (int)tmp.WorkSectionPromptUseType , idx, false, null, Enum_FldValueState.normal, true, false, true);            
    oProp.SetFldValue("WorkSectionPromptStyle", tmp.WorkSectionPromptStyle , idx, false, null, Enum_FldValueState.normal, true, false, true);            

  }

  /// <summary>
  /// Fills row 0 of ES_TMP_CAXPROP from rt.CaxProp. This table uses upper-case column names, so the
  /// object properties map to differently spelled columns, e.g. BindDocType to BIND_CAXDOCTYPE.
  /// </summary>
  private void _SetBO_CaxProp(cTmp rt)
  {
    int idx = 0;
    cTmpCaxProp tmp = rt.CaxProp;
    var oCaxProp = this.SubTable("ES_TMP_CAXPROP");
    oCaxProp.SetFldValue("RT_ID", rt.RtId, rt.RtId_0, idx, null, Enum_FldValueState.normal, true, false);
    oCaxProp.SetFldValue("BIND_CAXDOCTYPE", tmp.BindDocType, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oCaxProp.SetFldValue("OP", tmp.Op, idx, false, null, Enum_FldValueState.normal, true, false, true);
    oCaxProp.SetFldValue("DOC_MATCH", tmp.DocMatch, idx, false, null, Enum_FldValueState.normal, true, false, true);
  }

  /// <summary>
  /// Writes one ES_TmpSheet row per sheet, using the loop counter as the row index. For three
  /// sheets, rows 0, 1 and 2 each get the same RtId plus that sheet's id, number, name, protection
  /// flag as 1/0, and the R1/C1/Rn/Cn range values. With zero sheets no row is filled.
  /// </summary>
  private void _SetBO_Sheet(cTmp rt)
  {
    var oTmps = this.SubTable("ES_TmpSheet");
    cTmpSheet x = null;
    for (int idx = 0; idx < rt.Sheets.Count; idx++)
    {
      x = rt.Sheets.Item(idx);
      oTmps.SetFldValue("RtId", rt.RtId, rt.RtId_0, idx, null, Enum_FldValueState.normal, true, false);
      oTmps.SetFldValue("SheetId", x.Id, idx, false, null, Enum_FldValueState.normal, true, false, true);
      oTmps.SetFldValue("SheetNo", x.No, idx, false, null, Enum_FldValueState.normal, true, false, true);
      oTmps.SetFldValue("SheetName", x.Name, idx, false, null, Enum_FldValueState.normal, true, false, true);

      oTmps.SetFldValue("R1", x.R1, idx, false, null, Enum_FldValueState.normal, true, false, true);
      oTmps.SetFldValue("C1", x.C1, idx, false, null, Enum_FldValueState.normal, true, false, true);
      oTmps.SetFldValue("Rn", x.Rn, idx, false, null, Enum_FldValueState.normal, true, false, true);
      oTmps.SetFldValue("Cn", x.Cn, idx, false, null, Enum_FldValueState.normal, true, false, true);

      oTmps.SetFldValue("IfProtect", x.IfProtect ? 1 : 0, idx, false, null, Enum_FldValueState.normal, true, false, true);
    }
  }

  /// <summary>
  /// Creates a new template record. It assigns a fresh id, a default index spec, a design ACL entry
  /// for the logged-in user and, if dftProp is set, default properties. It then maps everything
  /// through _SetBO and inserts ES_TmpAdd and ES_TmpProp in one transaction. There is no catch, so
  /// an exception leaves the method after EndTrans has run in finally.
  /// </summary>
  public bool Add(ref cTmp x, string fileName, bool dftProp = true)
  {
    bool fromBeginTrans = false;
    try
    {

      // The new id is the next system id for templates with ".1" appended; for example, a system
      // id of 57 gives RtId "57.1".
      x.RtId = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdTmpId, 1) + ".1";
      // The default summary spec is three placeholders joined by commas. UpdateProp later matches
      // IndexSpec against oRegex to build the summary data dependencies.
      x.IndexSpec = "<{vDate}>," + "<{vDept}>," + "<{vUserName}>";

      // The creator receives an ACL entry with all four rights (Dgn, Map, Qry, Rewrite), so the
      // new template starts out with a designer who can do everything on it.
      cBODesignAci oDesignAci = new cBODesignAci();
      oDesignAci.DesignerId = this.m_oConnState.loginInfo.userId;
      oDesignAci.DesignerName = this.m_oConnState.loginInfo.userName;
      oDesignAci.Dgn = true;
      oDesignAci.Map = true;
      oDesignAci.Qry = true;
      oDesignAci.Rewrite = true;
      x.DesignAcl.Add(oDesignAci);
      
      // These defaults must be set before _SetBO runs below, otherwise the values mapped into
      // ES_TmpProp would not include them.
      if (dftProp)
      {
        x.Prop.LockFormula = true;
        x.Prop.ProtectOnOpen = true;
        x.Prop.PromptNext = true;
        x.Prop.SetFormat = true;
        x.Prop.DisableExlEventWhenGetFinger = true;
        x.Prop.DisableExlEventWhenStdListFill = true;
        x.Prop.ProtectOnExport = true;
        x.Prop.ProtectOnExportChg = true;
        x.Prop.MergeLink = true;
        x.Prop.ExportSysCol = true;
        x.Prop.WorkSectionPromptUseType = CESEnum_WorkSectionPromptUseType.system;
      }

      this._SetBO(ref x, fileName, false);

      // Field mapping happens before the transaction opens, so only the insert itself runs inside
      // it.
      this.BeginTrans(ref fromBeginTrans);
      // On failure this returns false without committing. EndTrans in finally still runs with the
      // flag BeginTrans set.
      if (!this.Add(true, "ES_TmpAdd,ES_TmpProp", true))
      {
        return false;
      }
      bool res = this.CommitTrans(ref fromBeginTrans);
      // The creation is logged only after the commit succeeds, with the template name filled into
      // message 52836.
      if (res)
      {
        this.LogAction(52836,
          this.GetErrMsg(52836, new string[] { x.Name }),
          CESEnum_AppNo.ExcelClient,
          CESEnum_LogType.UserOperation
        );
      }
      return res;
    }
    finally
    {
      this.EndTrans(fromBeginTrans);
    }
  }

  /// <summary>
  /// Stores a template's file blob and/or its sheet definitions, then bumps the template version,
  /// all in one transaction. Errors are recorded through SetErr and reported as false. If both
  /// fileName and shXml are empty, it returns true at once: it opens no transaction and leaves the
  /// version unchanged.
  /// </summary>
  public bool SaveFile(string rtId, string fileName, string shXml, CESEnum_fileFormat compatibleDownward = CESEnum_fileFormat.xls)
  {
    if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(shXml))
    {
      return true;
    }
    this.ClearValues();
    bool fromBeginTrans = false;
    try
    {
      this.BeginTrans(ref fromBeginTrans);

      // 保存文件
      if (!string.IsNullOrEmpty(fileName))
      {
        // Only the TmpFile column is named in Update2DB, so the other ES_TmpAdd columns (such as
        // Css) keep their stored values.
        var oAdd = this.SubTable("ES_TmpAdd");
        oAdd.ClearValues();
        oAdd.SetFldValue("RtId", rtId, rtId, 0, null, Enum_FldValueState.normal, true, false);
        oAdd.SetFldBlob("TmpFile", fileName, 0);
        if (!oAdd.Update2DB(-1, "", "TmpFile"))
        {
          ThrowError(oAdd.ErrInfo);
        }
      }

      // 保存认定工作表
      if (!string.IsNullOrEmpty(shXml) && !this.UpdateSheets_(rtId, shXml, compatibleDownward))
      {
        return false;
      }

      // The version is incremented whenever the early return at the top was not taken, whether the
      // file, the sheets or both were saved.
      if (!this.IncrementVer((string)rtId))
      {
        return false;
      }
      return this.CommitTrans(ref fromBeginTrans);
    }
    catch (ESCustomedException ex1)
    {
      this.SetErr(ex1);
      return false;
    }
    catch (Exception ex2)
    {
      this.SetErr("Error in cTmp.SaveFile: " + ex2.Message, CESEnum_ErrType.Customed, "");
      return false;
    }
    finally
    {
      this.EndTrans(fromBeginTrans);
    }
  }

  /// <summary>
  /// Replaces a template's sheet definitions, parsed from shXml, and updates ProtectType and
  /// FileFormat on ES_Tmp. If the parsed sheets give a workbook protection type of none, it also
  /// zeroes four formula and format flags in ES_TmpProp. When dba is given, the work joins that
  /// accessor's transaction before BeginTrans is called.
  /// </summary>
  internal bool UpdateSheets_(string rtId, string shXml, CESEnum_fileFormat compatibleDownward = CESEnum_fileFormat.xls,CLDBCommon.IDBAccessor dba = null)
  {
    this.ClearValues();
    // A throwaway cTmp carries the parsed sheets into _SetBO_Sheet. RtId and RtId_0 are both set
    // to rtId so the id written with each sheet row is the same current and original value.
    cTmp oTmp = new cTmp();
    oTmp.RtId = rtId;
    oTmp.RtId_0 = rtId;
    oTmp.Sheets.FromXml(shXml);

    if (dba != null)
    {
      this.JoinTrans(dba);
    }
    bool fromBeginTrans = false;
    try
    {
      this.BeginTrans(ref fromBeginTrans);
      // 保存文件类型和保护类型
      var oTmps = this.SubTable("ES_Tmp");
      oTmps.SetFldValue("RtId", rtId, rtId, 0, null, Enum_FldValueState.normal, true, false);
      // 保护类型由各工作表的保护设定决定
      oTmps.SetFldValue("ProtectType", (int)oTmp.Sheets.ProtectType, 0, false, null, Enum_FldValueState.normal, true, false, true);
      oTmps.SetFldValue("FileFormat", (int)compatibleDownward, 0, false, null, Enum_FldValueState.normal, true, false, true);
      if (!oTmps.Update2DB(-1, "", "ProtectType,FileFormat"))
      {
        ThrowError(oTmps.ErrInfo);
      }

      // 如果全工作簿不保护，则确定为不用保护锁定，但各工作表上不保护的列仍然遵从其设定本身的保护属性
      if (oTmp.Sheets.ProtectType == CESEnum_ProtectType.none)
      {
        oTmps = this.SubTable("ES_TmpProp");
        oTmps.SetFldValue("RtId", rtId, rtId, 0, null, Enum_FldValueState.normal, true, false);
        oTmps.SetFldValue("LockFormula", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
        oTmps.SetFldValue("CalculationFormula", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
        oTmps.SetFldValue("CalculationFormulaUpd", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
        oTmps.SetFldValue("SetFormat", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
        if (!oTmps.Update2DB(-1, "", "LockFormula,CalculationFormula,CalculationFormulaUpd,SetFormat"))
        {
          ThrowError(oTmps.ErrInfo);
        }
      }

      // 保存工作表
      oTmps = this.SubTable("ES_TmpSheet");
      // Sheets are replaced wholesale. Every existing row for this template is deleted before the
      // parsed sheets are added, so a sheet missing from the XML does not survive the save.
      oTmps.SetFilter("RtId", rtId, "=");
      if (!oTmps.Delete(true, 0, -1))
      {
        ThrowError(oTmps.ErrInfo);
      }
      // _SetBO_Sheet fills the ES_TmpSheet sub-table obtained just above. The Add2DB call that
      // follows inserts those rows.
      this._SetBO_Sheet(oTmp);
      if (!oTmps.Add2DB(-1, "", false, -1, false, true))
      {
        ThrowError(oTmps.ErrInfo);
      }

      return this.CommitTrans(ref fromBeginTrans);
    }
    catch (ESCustomedException ex1)
    {
      this.SetErr(ex1);
      return false;
    }
    catch (Exception ex2)
    {
      this.SetErr("Error in cTmp.SaveFile: " + ex2.Message, CESEnum_ErrType.Customed, "");
      return false;
    }
    finally
    {
      this.EndTrans(fromBeginTrans);
    }
  }

  /// <summary>
  /// Writes a CSS blob into the Css column of ES_TmpAdd for one template, in its own transaction.
  /// The field values are set before BeginTrans, and only the Css column is named in the update.
  /// </summary>
  public bool SaveCss(string rtId, string css)
  {
    var oAdd = this.SubTable("ES_TmpAdd");
    oAdd.ClearValues();
    oAdd.SetFldValue("RtId", rtId, rtId, 0, null, Enum_FldValueState.normal, true, false);
    oAdd.SetFldBlob("Css", css, 0);

    bool fromBeginTrans = false;
    try
    {
      this.BeginTrans(ref fromBeginTrans);
      if (!oAdd.Update2DB(-1, "", "Css"))
      {
        return false;
      }
      return this.CommitTrans(ref fromBeginTrans);
    }
    catch (Exception ex)
    {
      this.SetErr("Error in cTmp.SaveCss: " + ex.Message, CESEnum_ErrType.Customed, "");
      return false;
    }
    finally
    {
      this.EndTrans(fromBeginTrans);
    }
  }

  /// <summary>
  /// Returns the stored CSS for a template, with three distinct results. "a" means the access check
  /// failed, "" means a read error or no record, and otherwise the Css field's content is returned.
  /// Callers are expected to tell "" apart from real CSS.
  /// </summary>
  public string GetCss(string rtId, bool withPic = false)
  {
    // The access check through modFile.qa_rdc and modFile.qa_mktp is skipped only for the
    // SylkBrowser application number. Every other app must pass it.
    if (this.m_oConnState.loginInfo.appNo != (int)CESEnum_AppNo.SylkBrowser)
    {
      int iAcl = modFile.qa_rdc(ref this.m_oConnState, this.m_oConnState.db, rtId, this.m_oConnState.loginInfo.userId);
      if (!modFile.qa_mktp(this.m_oConnState.db, iAcl))
      {
        return "a";
      }
    }
    var oAdd = this.SubTable("ES_TmpAdd");
    oAdd.ClearValuesAndFilter();
    oAdd.SetFilter("RtId", rtId, "=");
    if (!oAdd.GetOne("Css"))
    {
      this.SetErr(oAdd.ErrInfo);
      return "";
    }
    // A successful query can still return zero rows; that case yields "" without setting an error
    // and without loading pictures.
    if (oAdd.RecordNum == 0)
    {
      return "";
    }
    // Pictures are copied locally through DB2Local_TmpPic only when a CSS record exists and the
    // caller asks for them.
    if (withPic)
    {
      this.DB2Local_TmpPic(rtId);
    }

    return oAdd.GetFldSource("Css");
  }

  /// <summary>
  /// Sets the IfMakeWeb flag, as 1 or 0, on a template's ES_Tmp row. Only that column is named in
  /// the update.
  /// </summary>
  public bool UpdatePropMakeWeb(string rtId, bool makeWeb)
  {
    var oTmps = this.SubTable("ES_Tmp");
    oTmps.ClearValues();
    oTmps.SetFldValue("RtId", rtId, rtId, 0, null, Enum_FldValueState.normal, true, false);
    oTmps.SetFldValue("IfMakeWeb", makeWeb ? 1 : 0, 0, false, null, Enum_FldValueState.normal, true, false, true);

    bool fromBeginTrans = false;
    try
    {
      this.BeginTrans(ref fromBeginTrans);
      if (!oTmps.Update2DB(-1, "", "IfMakeWeb"))
      {
        return false;
      }
      return this.CommitTrans(ref fromBeginTrans);
    }
    catch (Exception ex)
    {
      this.SetErr("Error in cTmp.UpdatePropMakeWeb: " + ex.Message, CESEnum_ErrType.Customed, "");
      return false;
    }
    finally
    {
      this.EndTrans(fromBeginTrans);
    }
  }
  /// <summary>
  /// Saves an existing template's properties along with the related records. The withAcl,
  /// withCaxProp, updBlob and withMbEnable switches decide which extra tables and steps take part.
  /// Everything runs in one transaction and x.AfterSave_ is called only after the commit succeeds.
  /// Any exception is recorded through SetErr and turned into false.
  /// </summary>
  public bool UpdateProp(ref cTmp x, bool withAcl = true, bool withCaxProp = false, bool updBlob = true, bool withMbEnable = false)
  {
    // These dictionaries collect data-dependency relations while the specs are generated. They are
    // applied to m_oDataRef only after the main update succeeds, inside the same transaction.
    Dictionary<Enum_DataRef_RefType, ESType_RuleRelation> dicLockDataRef = new Dictionary<Enum_DataRef_RefType, ESType_RuleRelation>();
    Dictionary<int, ESType_RuleRelation> dicQryDataRef = new Dictionary<int, ESType_RuleRelation>();

    bool fromBeginTrans = false;
    try
    {
      // The comma-separated table list grows with the switches. For example, withAcl true and
      // withCaxProp false gives "ES_Tmp,ES_TmpProp,ES_Acl,ES_AclDept".
      string tables = "ES_Tmp,ES_TmpProp";
      // Lock and no-delete specs are generated before _SetBO so that the mapped field values
      // include whatever this step sets on x.
      this._GenerateLockOrNoDeleteSpec(ref x, ref dicLockDataRef);

      if (withAcl)
      {
        this._GenerateCustomQryAuthSpec(ref x, ref dicQryDataRef);
        tables += ",ES_Acl,ES_AclDept";
      }

      // All mapping is done before BeginTrans; only the database writes below run inside the
      // transaction.
      this._SetBO(ref x, "", true);
      this.BeginTrans(ref fromBeginTrans);

      // 删掉旧的水印造型
      if (!DeleteWaterMarking(x.RtId))
        return false;
      // 如果要自定义水印设定，则进一步保存设定本身
      if (x.Prop.WaterMarkingUseType == CESEnum_WaterMarkingUseType.custom)
      {
          // UseFor and RtId are set on the watermark before it is saved, so the new row matches
          // the filter DeleteWaterMarking uses.
          x.Prop.ESWaterMarking.UseFor = CESEnum_WaterMarkingUseFor.Export;
          x.Prop.ESWaterMarking.RtId = x.RtId;
        if (!AddWaterMarking(x.Prop.ESWaterMarking))
          return false;
      }

      if (withCaxProp)
      {
        tables += ",ES_TMP_CAXPROP";
      }
      string cols = "";
      // When updBlob is false, the column list is taken from the main table with LogoImgData
      // removed, so the stored logo image is not overwritten. Otherwise cols stays empty.
      if (!updBlob)
      {
        cols = this.MainTable.FldNames(EnumFldPrefix.none, false, false, true, false, "", false, false, true, false, false, true);
        Pubfunc.f_removeItemFromList("LogoImgData", ref cols, ",");
      }
      if (!this.Update(true, tables, true, cols))
      {
        return false;
      }

      // 更新手机录入配置
      if (withMbEnable)
      {
        var oRepo = new MbFuncInfoRepository();
        oRepo.Connect(this.st);
        // A FuncId of 0 is treated as "no mobile configuration yet", and a default one is created
        // before Enable is applied.
        MbFuncInfo oFuncInfo = oRepo.GetFuncInfoByLinkId(x.RtId);
        // 如果保存模板时，手机录入未配置，则自动创建一条默认配置
        if (oFuncInfo.FuncId == 0)
        {
          if (x.QryOnly) oFuncInfo.DirectFill = true; // 查询表时，默认使用直接录入框架

          oFuncInfo.LinkId = x.RtId;
          oFuncInfo.FuncName = x.Name;
          oFuncInfo.FuncNo = x.No;
          oFuncInfo.LinkType = (int)MbFunctionLinkType.Template; // 该方法只能处理模板类型的函数


          // The inventory-list repository's second argument compares LinkType against Query, using
          // the LinkType just assigned above.
          var oListRepo = new MbInventoryListRepository(this.st, oFuncInfo.LinkType == (int)MbFunctionLinkType.Query);

          var oList = new MbInventoryList();
          // An empty inventory list is saved first so that its ListId exists and can be linked as
          // the function's FormList.
          oListRepo.Save((oList));

          oFuncInfo.FormList = oList.ListId;
        }

        oFuncInfo.Enable = x.MbEnable;
        // 如果函数的名称，与老模板名称名称相同，则修改
        if (x.Name_0 != x.Name && oFuncInfo.FuncName == x.Name_0)
        {
          oFuncInfo.FuncName = x.Name;
        }
        if (oRepo.Save(ref oFuncInfo) == false)
        {
          this.SetErr(oRepo.ErrInfo);
          return false;
        }
      }

      // 更新前提条件数据依赖
      foreach (Enum_DataRef_RefType key in dicLockDataRef.Keys)
      {
        var oRef = dicLockDataRef[key];
        this.m_oDataRef.SetDataRef(key, x.RtId, oRef.RelaRtts, oRef.RelaRtfs, oRef.RelaDataTables, oRef.RelaDataFields, "");
      }
      
      // 更新高级查询数据依赖
      foreach (int key in dicQryDataRef.Keys)
      {
        var oRef = dicQryDataRef[key];
        this.m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInCustomQry, key.ToString(), oRef.RelaRtts, oRef.RelaRtfs, oRef.RelaDataTables, oRef.RelaDataFields, x.RtId);
      } 

      // 更新工作簿摘要数据依赖
      MatchCollection oMatches = oRegex.Matches(x.IndexSpec);
      ESType_RuleRelation oSummary = new ESType_RuleRelation();
      for (int idx = 0; idx < oMatches.Count; idx++)
      {
        Pubfunc.f_appItemToList((string)oMatches[idx].Groups[1].Value, ref oSummary.RelaRtts,",",false);
        Pubfunc.f_appItemToList((string)oMatches[idx].Groups[2].Value, ref oSummary.RelaRtfs, ",",false);
      }
      this.m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInSummary, x.RtId, oSummary.RelaRtts, oSummary.RelaRtfs, oSummary.RelaDataTables, oSummary.RelaDataFields, "");

      // Each lock rule is rewritten only when its spec differs from the _0 value. The kind
      // argument is 0 for the edit-lock spec, 1 for the delete-lock spec and 2 for the hide spec.
      if (x.LockExpSpec != x.LockExpSpec_0)
      {
        this.SetLock_Rt(x.RtId, x.LockExpSpec, x.LockExpDependDate,0,0,"","");
      }
      if (x.LockDeleteExpSpec != x.LockDeleteExpSpec_0)
      {
        this.SetLock_Rt(x.RtId, x.LockDeleteExpSpec, x.LockDeleteExpDependDate, 1,0,"","");
      }
      if (x.HidExpSpec != x.HidExpSpec_0)
      {
        this.SetLock_Rt(x.RtId, x.HidExpSpec, x.HidExpDependDate, 2,0,"","");
      }

      bool res = this.CommitTrans(ref fromBeginTrans);
      if (res)
      {
        x.AfterSave_();
      }
      return res;
    }
    catch (Exception ex)
    {
      this.SetErr("Error in cTmp.UpdateProp: " + ex.Message, CESEnum_ErrType.Customed, "");
      return false;
    }
    finally
    {
      this.EndTrans(fromBeginTrans);
    }
  }


  #region 水印相关操作
  /// <summary>
  /// Deletes this template's watermark rows whose UseFor is Export. Rows for other uses are left
  /// alone. Failures are recorded with SetErr and returned as false.
  /// </summary>
  private bool DeleteWaterMarking(string rtId)
  {
    try
    {
      var RTAllMarkBase = this.SubTable("ES_TmpWaterMarking");
      RTAllMarkBase.ClearValuesAndFilter();
      RTAllMarkBase.SetFilter("RtId", rtId, "=");
      RTAllMarkBase.SetFilter("UseFor", (int)CESEnum_WaterMarkingUseFor.Export, "=");

      if (!RTAllMarkBase.Delete(true))
      {
        this.SetErr(RTAllMarkBase.ErrInfo);
        return false;
      }
      return true;
    }
    catch (Exception ex)
    {
      this.SetErr("Error in cTmp.DeleteWaterMarking: " + ex.Message, CESEnum_ErrType.Customed, "");
      return false;
    }
  }
  /// <summary>
  /// 新增水印
  /// </summary>
  private bool AddWaterMarking(ESWaterMarking x)
  {
    try
    {
      var RTAllMarkBase = this.SubTable("ES_TmpWaterMarking");
      RTAllMarkBase.ClearValuesAndFilter();

      this._SetBO_WaterMarking(x);
      return RTAllMarkBase.Add2DB();
    }
    catch (Exception ex)
    {
      this.SetErr("Error in cTmp.AddWaterMarking: " + ex.Message, CESEnum_ErrType.Customed, "");
      return false;
    }
  }

  /// <summary>
  /// Writes one watermark into the ES_TmpWaterMarking row at index. SheetId is fixed at 0, and the
  /// font color is stored as its ARGB int.
  /// </summary>
  private void _SetBO_WaterMarking(ESWaterMarking x, int index = 0)
  {
      var rtAllMarkSubTable = this.SubTable("ES_TmpWaterMarking");
      rtAllMarkSubTable.SetFldValue("RtId", x.RtId, x.RtId_0, index, null, Enum_FldValueState.normal, true);
      rtAllMarkSubTable.SetFldValue("SheetId", 0, 0, index, null, Enum_FldValueState.normal, true);
      rtAllMarkSubTable.SetFldValue("WaterMarkingStyle", x.WaterMarking.Type, index, false, null, Enum_FldValueState.normal, true, false, true);
      rtAllMarkSubTable.SetFldValue("WaterMarkingContent", x.WaterMarking.Word, index, false, null, Enum_FldValueState.normal, true, false, true);
      rtAllMarkSubTable.SetFldValue("WaterMarkingFontName", x.WaterMarking.FontName, index, false, null, Enum_FldValueState.normal, true, false, true);
      rtAllMarkSubTable.SetFldValue("WaterMarkingFontSize", x.WaterMarking.FontSize, index, false, null, Enum_FldValueState.normal, true, false, true);
      rtAllMarkSubTable.SetFldValue("WaterMarkingFontColor", x.WaterMarking.FontColor.ToArgb(), index, false, null, Enum_FldValueState.normal, true, false, true);
      rtAllMarkSubTable.SetFldValue("WaterMarkingAngle", x.WaterMarking.Angle, index, false, null, Enum_FldValueState.normal, true, false, true);

      #region 图片转换
      // The image column becomes a base64 blob only when an image exists and its conversion gives
      // a non-empty string. Otherwise the column is set to the isNull state.
      if (x.WaterMarking.Image != null)
      {
        string base64img = ESWaterMarking.ImageToBase64(x.WaterMarking.Image, x.WaterMarking.ImageFormat);
        if (string.IsNullOrEmpty(base64img))
        {
          rtAllMarkSubTable.SetFldValue("WaterMarkingImage", null, index, false, null, Enum_FldValueState.isNull, true, false, true);
        }
        else
        {
          rtAllMarkSubTable.SetFldBlob("WaterMarkingImage", base64img, index);
        }
      }
      else
      {
        rtAllMarkSubTable.SetFldValue("WaterMarkingImage", null, index, false, null, Enum_FldValueState.isNull, true, false, true);
      }
      #endregion

      rtAllMarkSubTable.SetFldValue("WaterMarkingImageFormat", x.WaterMarking.ImageFormat, index, false, null, Enum_FldValueState.normal, true, false, true);
      rtAllMarkSubTable.SetFldValue("WaterMarkingOpacity", x.WaterMarking.Opacity, index, false, null, Enum_FldValueState.normal, true, false, true);
      rtAllMarkSubTable.SetFldValue("WaterMarkingPosition", x.WaterMarking.Position, index, false, null, Enum_FldValueState.normal, true, false, true);
      // UseFor is written with the two-value overload, passing the same value as both current and
      // original, like RtId above.
      rtAllMarkSubTable.SetFldValue("UseFor", (int)x.UseFor, (int)x.UseFor, index, null, Enum_FldValueState.normal, true, false);
      rtAllMarkSubTable.SetFldValue("ImgWidth", x.WaterMarking.ImgWidth, index, false, null, Enum_FldValueState.normal, true, false, true);
      rtAllMarkSubTable.SetFldValue("ImgHeight", x.WaterMarking.ImgHeight, index, false, null, Enum_FldValueState.normal, true, false, true);
  }
  #endregion

  /// <summary>
  /// Same as UpdateProp, with withCaxProp and updBlob both fixed to true, so ES_TMP_CAXPROP is
  /// written and the logo blob is included.
  /// </summary>
  public bool UpdateProp_CS(ref cTmp x, bool withAcl = true, bool withMbEnable = false)
  {
    return this.UpdateProp(ref x, withAcl, true, true, withMbEnable);
  }
}
