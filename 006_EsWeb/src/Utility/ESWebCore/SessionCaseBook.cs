using System.Collections.Generic;

namespace EsWeb.Utility.ESWebCore
{
    /// <summary>
    /// An open case kept in the session under its key (kk): the book's data, its Excel data and its
    /// tables, from which WebBookRepo is made again on the next call.
    /// </summary>
    public class SessionCaseBook
    {
        public CaseBookInfo bookInfo;
        public EsWeb.Models.XlBookData xlBookData;
        public XlTables xlTables;
    }

    /// <summary>
    /// The open case's book data (key kk, template RtId, case RcId, work item, the rules and options
    /// of the form). Its members are fields, since callers (WebBookRepo, XlCaseBook, JsCaseBook,
    /// RepCaseController, the mobile form book) pass some as out arguments.
    /// </summary>
    public partial class CaseBookInfo
    {
        // The case: key in the session, template, case, workflow instance, task and work items.
        public string kk = "", RtId = "", RtName = "", RcId = "", piId = "", WiId = "", OpenWiId = "", wftName = "";
        public int wftId, isFirst;
        public bool IsNew = true, IsNewWi, IsReadOnly, bWiIsReadOnly, WiIsTempSaved, IsLink, IsNotice, hasTransData, Visible, isWps;
        public bool CaseLocked, NfsErr, bLogoutAfterCommit, bSaveRetData, bCaseEdit, bCaseRedo;
        // The template's layout, the file behind it and the links.
        public string TpXml = "", TpXml_old = "", XlsFilePath = "", LinkFlds = "", StsXmlToJson = "", PrintProp = "";
        public string ProtectPwd = "", ProtectSheetIds = "", BtnSaveCaption = "", AutoSaveFillRtfIds = "", WorkSectionPromptStyle = "";
        // What the user may do (template properties, rights and the task).
        public bool canPrintCase, CanSaveTempWi, CanUntreadWi, NoTempSave, SaveLocal, Export, WebFillable, QryOnly, CanUnLock, CanUnprotect, CanDeleteDetails;
        public bool PopWinOnSave, PromptNext, PromptNextSilent, PromptPrint, CheckValid, CheckDataType, CloseAfterSave, NoPromptAfterSave;
        public bool NoSaveNoPrint, NoSaveNoExport, TimingSave, SelLockedCell, ProtectOnExport, ProtectOnExportChg, ForbiddenCopyNew, ForbiddenSearch;
        public bool EnableShareDoc, LockSyncData, LocalUnprotect, WebFormCenter, LockFormula, SetFormat, SaveFile, NoPaste, PasteVOnly;
        public bool CalculationFormula, CalculationFormulaUpd;
        public int TimingSaveInterval, TimingSaveIntervalUnit;
        public CESEnum_WorkSectionPromptUseType WorkSectionPromptUseType;
        public CESEnum_ExportFileType ExportFileType;
        public CESEnum_ProtectType ProtectType;
        // The template's rules, by when they run.
        public object RulesParam;
        public List<EsWeb.Models.FldCellSize> BarcodeSize;
        public List<CaseBookRule> RulesAll, RulesPreSave, RulesOnOpen, MailRulesOnSave;
        public List<CaseBookRuleManul> RulesManul = new List<CaseBookRuleManul>();
        public List<CaseBookRuleInterval> RulesInterval;
    }

    /// <summary>A rule of the open case: id, name, kind, the operations it runs on ("0,1,...") and the fields it fills.</summary>
    public class CaseBookRule
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Enum_RuleType Type { get; set; }
        public string Op { get; set; }
        public List<int> FillFlds { get; set; }
    }

    /// <summary>A rule the user starts by hand (button or menu).</summary>
    public class CaseBookRuleManul
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Hide { get; set; }
        public bool Menu { get; set; }
        public Enum_RuleType Type { get; set; }
        public string Desc { get; set; }
    }

    /// <summary>A rule run every Sec seconds while the case is open.</summary>
    public class CaseBookRuleInterval
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Sec { get; set; }
        public bool HasStopCond { get; set; }
        public bool CanStart { get; set; }
    }
}
