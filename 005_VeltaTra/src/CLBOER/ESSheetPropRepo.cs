/*
 * Stores and reloads the per-sheet properties of one RtId in ES_SheetProp, together with the print
 * flags on its fields in ES_Rtfs and its per-sheet watermarks in ES_TmpWaterMarking. Callers first
 * pass an RtId and an optional sheet to Init. Load then fills two in-memory dictionaries, and Prop
 * turns them into an RTSheetProp XML tree. Save reads XML in the same RT/Sheet/Prop layout and
 * replaces the stored property and watermark rows of the RtId in one transaction. Along the way it
 * moves field lists out of the property rows and into the ES_Rtfs flags. Watermark text is stored
 * with <T.F> id tokens and shown with <table.field> names, and the two conversions run in Save and
 * in Load's export path.
 */
using System;
using System.Xml;
using System.Drawing;
using System.Collections.Generic;
using CLDBCommon;


namespace CLBOER
{
    /// <summary>
    /// Keeps the RtId and sheet chosen by Init, which every load and save below reads. The BOSet
    /// base supplies the main table, the sub tables, the transaction calls and the error state used
    /// throughout.
    /// </summary>
    public class ESSheetPropRepo : BOSet
    {
        /// <summary>
        /// Known property names, addressed elsewhere by position: 0 and 1 are PageHeader and
        /// PageFooter, 9 is PrintArea, 18 is Overprint and 20 is NotPrint_rngType. Inserting or
        /// reordering entries before index 20 silently changes which properties Save, Load and
        /// GenerateXML treat specially.
        /// </summary>
        string[] m_arrPropName = new string[]{ "PageHeader", "PageFooter", "Margin", "Orientation", "Zoom", "WebPageHeader",
                               "WebPageFooter", "IgnoreColor", "IgnoreLine", "PrintArea","MarginL","MarginT","MarginR",
                               "MarginB","PaperSize","PaperWidth","PaperHeight","PaperSizeUnit","Overprint","PrintFlds","NotPrint_rngType",
                               "FldsNotPrint","ComputerName","PaperName","FooterFixed","RptFooterFixed","RefreshHeight","FitToPagesWide","FitToPagesTall"};
        /// <summary>
        /// Record id set by Init. Load refuses to run while it is empty, and Save deletes and
        /// rewrites every property row that carries it.
        /// </summary>
        string m_sRtId = "";
        /// <summary>
        /// Sheet filter set by Init; a value of zero or less makes Load read all sheets. Save
        /// ignores it and takes each sheet number from the XML instead.
        /// </summary>
        int m_iSheetId ;
        /// <summary>
        /// Properties filled by Load, keyed by the sheet number and the property name joined with a
        /// slash, e.g. "2/Zoom". GenerateXML walks this dictionary to build Prop().
        /// </summary>
        Dictionary<string, ESSheetProp> m_oMap = new Dictionary<string, ESSheetProp>();
        /// <summary>
        /// Watermarks filled by Load, keyed by the sheet number as text, so it holds at most one
        /// per sheet. GenerateXML nests each one under its Sheet element.
        /// </summary>
        Dictionary<string ,ESWaterMarking> m_arrESWaterMarking = new Dictionary<string, ESWaterMarking>();
        #region 属性

        /// <summary>
        /// Returns the dictionary instance that Load fills, so it stays empty until Load succeeds.
        /// Changes made through it show up in the next Prop() call.
        /// </summary>
        public Dictionary<string, ESSheetProp> Map()
        {
            return m_oMap;
        }


        /// <summary>
        /// Builds the XML afresh on every call from what Load left in memory; nothing is read from
        /// the database here.
        /// </summary>
        public string Prop()
        {
            return GenerateXML();
        }

        #endregion


        #region Private Methods
        private enum rngType
        {
            specific = 0,
            All = 1,
            none = 2
        }

        #endregion

        /// <summary>
        /// Registers the table layout at construction, so any later Connect, Load or Save runs
        /// against the fields declared in Init_.
        /// </summary>
        public ESSheetPropRepo()
        {
            this.Init_();
        }

        #region 构造函数
        /// <summary>
        /// Passes the same arguments to the base connect, through which Load and Save run their
        /// queries.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, otherDB, localDbKey);
        }
        #endregion
        protected override void Init_()
        {
            // ES_SheetProp holds one row per property per sheet. RtId, PropType, PropName and
            // SheetId are the only main columns passed true in the sixth argument, and they are
            // exactly the four that _SetBO writes with an original value as well as a current one.
            this.SetMainTable("ES_SheetProp", "", "", "", "", "");

            this.AddFldInMain("RtId", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("PropType", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("PropName", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("SheetId", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

            // The value columns hold up to 128 characters. For Overprint and NotPrint_rngType
            // rows, Save stores PropValue2 and DisplayValue empty, and Load rebuilds them from the
            // ES_Rtfs flags.
            this.AddFldInMain("PropValue1", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 128, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("PropValue2", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 128, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("DisplayValue", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 128, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("UpdTime", (CLDBCommon.ESDataTypes)4, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);



            // Rtf
            this.AddSubTable("ES_Rtfs", "ES_v_Rtfs", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "RtfNo");

            // This class writes only the Overprint and NotPrint flags of ES_Rtfs rows, and reads
            // RtfId, FldName and DtName back in GetPrintFlds. The flag updates pick rows by RtId,
            // SheetId and RtfId.
            this.AddFldInSub("ES_Rtfs", "RtfId", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "RtId", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "SheetId", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            this.AddFldInSub("ES_Rtfs", "StdId", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "OccurNo", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "FldId", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "RttId", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "RtfNo", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "DataRng", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "Rf", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "Rt", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "Cf", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "Ct", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "IsIndex", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "FullName", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "NotNull", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "IfHidden", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "NoClear", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "Locked", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "FldAlias", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "FldPrompt", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "FillPrompt", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "HeadMark", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "OrdNo", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "OrdType", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "GrpNo", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "GrpOrdType", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "LinkType", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "LinkRtFld", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "TreeFilter", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "TreeFilterSpec", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "ListGrpSpec", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "TreeSeparateFill", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "StdLstIsMultiSel", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "ListFill", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            this.AddFldInSub("ES_Rtfs", "Overprint", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "NotPrint", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "IsFindFld", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "LogUpd", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "IsMerge", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "InExprWfLink", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "InExprTmpLock", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "InExprTmpNotice", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "ListFillSpec", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);


            this.AddFldInSub("ES_Rtfs", "LinkRt", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "LinkFld", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "StdValRefresh", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "FldSpecial", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "StdType", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "InputFingerPrint", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "RtnTypeOnFpMatched", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "RtnOnFpMatched", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "RtnOnFpMatchFail", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "ScopeOfFpMatch", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "RtfIdForFpMatch", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "FldMeanForFpMatch", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "LinkOpSpec", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "FpTmpSource", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "FpTmpDtId", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "FpTmpFldId", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);


            this.AddFldInSub("ES_Rtfs", "ShowFldId", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "MergeDependFld", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "DataFormat", (CLDBCommon.ESDataTypes)1, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "DFApplyToStdList", (CLDBCommon.ESDataTypes)2, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // DtName and FldName differ from the other columns: they pass an empty display name
            // and true in the ninth argument. GetPrintFlds reads FldName to fill DisplayValue.
            this.AddFldInSub("ES_Rtfs", "DtName", (CLDBCommon.ESDataTypes)1, "", "", 200, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "FldName", (CLDBCommon.ESDataTypes)1, "", "", 100, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "UpdTime", (CLDBCommon.ESDataTypes)4, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            //水印
            AddSubTable("ES_TmpWaterMarking", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            // RtId, SheetId and UseFor are passed true here. Save and Load select watermark rows
            // by RtId and UseFor 0, while GetWaterMarking and DeleteWaterMarking select by RtId
            // and SheetId only.
            AddFldInSub("ES_TmpWaterMarking", "RtId", ESDataTypes.varChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none);
            AddFldInSub("ES_TmpWaterMarking", "SheetId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingStyle", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingContent", ESDataTypes.varChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingFontName", ESDataTypes.varChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingFontSize", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            // The font colour is stored as the ARGB integer from Color.ToArgb, and
            // _GetBO_WaterMarking reads a stored 0 back as Color.Black.
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingFontColor", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);            
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingAngle", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);            
            // The image is kept as Base64 text in a blob column. Its format name, from
            // WaterMarkingImageFormat, is passed to ImageToBase64 when saving.
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingImage", ESDataTypes.blob, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", false, "", false, false, false, false);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingImageFormat", ESDataTypes.varChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);            
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingOpacity", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);            
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingPosition", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            AddFldInSub("ES_TmpWaterMarking", "UseFor", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
            AddFldInSub("ES_TmpWaterMarking", "UpdTime", ESDataTypes.dateTm, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_TmpWaterMarking", "ImgWidth", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_TmpWaterMarking", "ImgHeight", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        }

        #region GetBO、SetBO
        /// <summary>
        /// Copies one property into main-table row index. The identity columns get both the current
        /// and the _0 original value, while the three value columns get only the current one. Save
        /// calls this with rising indexes to build all rows before a single Add2DB.
        /// </summary>
        private void _SetBO(ESSheetProp prop, int index = 0)
        {
            this.MainTable.SetFldValue("RtId", (string)prop.RtId, (string)prop.RtId_0, index);
            this.MainTable.SetFldValue("SheetId", (int)prop.Sh, (int)prop.Sh_0, index);

            this.MainTable.SetFldValue("PropType", (int)prop.PropType, (int)prop.PropType_0, index);
            this.MainTable.SetFldValue("PropName", (string)prop.PropName, (string)prop.PropName_0, index);
            this.MainTable.SetFldValue("PropValue1", prop.PropValue1, index);
            this.MainTable.SetFldValue("PropValue2", prop.PropValue2, index);
            this.MainTable.SetFldValue("DisplayValue", prop.DisplayValue, index);
        }

        /// <summary>
        /// Reads watermark row index into a new object marked ExistsInDB, with its original RtId
        /// and SheetId equal to the current ones. This is why SaveWaterMarking on such an object
        /// updates the row rather than inserting a new one.
        /// </summary>
        private ESWaterMarking _GetBO_WaterMarking(int index = 0)
        {
            ESWaterMarking x = new ESWaterMarking();
            var tab = this.SubTable("ES_TmpWaterMarking");
            x.RtId = tab.GetFldValue<string>("RtId", index, false);            
            x.RtId_0 = x.RtId;
            x.ExistsInDB = true;
            x.SheetId = tab.GetFldValue<int>("SheetId", index, false);            
            x.SheetId_0 = x.SheetId;
            x.UseFor = (CESEnum_WaterMarkingUseFor)tab.GetFldValue<int>("UseFor", index, false);
            x.WaterMarking.Word = tab.GetFldValue<string>("WaterMarkingContent", index, false);
            x.WaterMarking.FontName = tab.GetFldValue<string>("WaterMarkingFontName", index, false);
            x.WaterMarking.FontSize = tab.GetFldValue<int>("WaterMarkingFontSize", index, false);
            x.WaterMarking.Angle = tab.GetFldValue<int>("WaterMarkingAngle", index, false);            
            // A stored 0 becomes opaque Color.Black, and any other integer is decoded as ARGB. For
            // example, -16777216 also gives opaque black and -65536 gives opaque red.
            x.WaterMarking.FontColor = (tab.GetFldValue<int>("WaterMarkingFontColor", index, false)) ==0? Color.Black: Color.FromArgb(tab.GetFldValue<int>("WaterMarkingFontColor", index, false));
            x.WaterMarking.Type = tab.GetFldValue<int>("WaterMarkingStyle", index, false);
            x.WaterMarking.Opacity = tab.GetFldValue<int>("WaterMarkingOpacity", index, false);
            // GetFldSource returns the raw stored text. An empty or null value leaves Image unset
            // instead of passing it to the Base64 decoder.
            string strWaterMarkingImage = tab.GetFldSource("WaterMarkingImage", index);
            if (string.IsNullOrEmpty(strWaterMarkingImage) == false)
            {                
                x.WaterMarking.Image = ESWaterMarking.Base64ToImage(strWaterMarkingImage);
            }
            x.WaterMarking.ImageFormat = tab.GetFldValue<string>("WaterMarkingImageFormat", index, false);
            x.WaterMarking.Position = tab.GetFldValue<int>("WaterMarkingPosition", index, false);
            x.WaterMarking.ImgWidth = tab.GetFldValue<int>("ImgWidth", index, false);
            x.WaterMarking.ImgHeight = tab.GetFldValue<int>("ImgHeight", index, false);
            return x;
        }

        /// <summary>
        /// Reads main-table row index into a new property whose _0 originals match the loaded
        /// values. It covers the same columns _SetBO writes.
        /// </summary>
        private ESSheetProp _GetBO(int index = 0)
        {
            ESSheetProp prop;
            prop = new ESSheetProp();
            prop.RtId = this.MainTable.GetFldValue<string>("RtId", index, false);
            prop.RtId_0 = prop.RtId;
            prop.PropType = this.MainTable.GetFldValue<int>("PropType", index, false);
            prop.PropType_0 = prop.PropType;
            prop.PropName = this.MainTable.GetFldValue<string>("PropName", index, false);
            prop.PropName_0 = prop.PropName;
            prop.PropValue1 = this.MainTable.GetFldValue<string>("PropValue1", index, false);
            prop.PropValue2 = this.MainTable.GetFldValue<string>("PropValue2", index, false);
            prop.DisplayValue = this.MainTable.GetFldValue<string>("DisplayValue", index, false);
            prop.Sh = MainTable.GetFldValue<int>("SheetId", index, false);
            prop.Sh_0 = prop.Sh;


            return prop;
        }

        /// <summary>
        /// Writes a watermark into sub-table row index and is the counterpart of
        /// _GetBO_WaterMarking. RtId and SheetId take their originals from the object, while UseFor
        /// is passed as its own original.
        /// </summary>
        private void _SetBO_WaterMarking(ESWaterMarking x, int index = 0)
        {
            var tab = this.SubTable("ES_TmpWaterMarking");
            tab.SetFldValue("RtId", x.RtId, x.RtId_0, index);
            tab.SetFldValue("SheetId", x.SheetId, x.SheetId_0, index);
            tab.SetFldValue("WaterMarkingStyle", x.WaterMarking.Type, index);
            tab.SetFldValue("WaterMarkingContent", x.WaterMarking.Word, index);
            tab.SetFldValue("WaterMarkingFontName", x.WaterMarking.FontName, index);
            tab.SetFldValue("WaterMarkingFontSize", x.WaterMarking.FontSize, index);
            // Color.ToArgb keeps the alpha channel, so opaque black is stored as -16777216, not 0.
            tab.SetFldValue("WaterMarkingFontColor", x.WaterMarking.FontColor.ToArgb(), index);
            tab.SetFldValue("WaterMarkingAngle", x.WaterMarking.Angle, index);
            string strWaterMarkingImage = ESWaterMarking.ImageToBase64(x.WaterMarking.Image, x.WaterMarking.ImageFormat);
            // A missing image, or one that encodes to empty text, is written as an explicit null
            // state instead of an empty blob.
            if (string.IsNullOrEmpty(strWaterMarkingImage) == true)
            {
                tab.SetFldValue("WaterMarkingImage", null, index, false, null, Enum_FldValueState.isNull);
            }
            else
            {
                tab.SetFldBlob("WaterMarkingImage", strWaterMarkingImage, index);
            }
            tab.SetFldValue("WaterMarkingImageFormat", x.WaterMarking.ImageFormat, index);
            tab.SetFldValue("WaterMarkingOpacity", x.WaterMarking.Opacity, index);
            tab.SetFldValue("WaterMarkingPosition", x.WaterMarking.Position, index);
            tab.SetFldValue("UseFor", (int)x.UseFor, (int)x.UseFor, index);
            tab.SetFldValue("ImgWidth", x.WaterMarking.ImgWidth, index);
            tab.SetFldValue("ImgHeight", x.WaterMarking.ImgHeight, index);

        }
        #endregion

        /// <summary>
        /// Sets the RtId and sheet used by Load, Save and Prop. The default sh of 0 makes Load read
        /// every sheet, while Save always takes sheet numbers from its XML.
        /// </summary>
        public void Init(string rtId, int sh = 0)
        {
            m_sRtId = rtId;
            m_iSheetId = sh;
        }

        /// <summary>
        /// Rewrites which fields of the sheet are marked Overprint. It first clears the flag on
        /// every field of the sheet, then sets it to 1 for each id in the comma list flds. An empty
        /// or null list leaves every field cleared. An error is recorded and thrown on, so that Save
        /// fails and rolls back.
        /// </summary>
        private void Save_SetFldsPrint(string rtId, int sh, string flds)
        {
            bool bInTrans = false;
            try
            {
                this.BeginTrans(ref bInTrans);

                BOTable tab = this.SubTable("ES_Rtfs");

                // Filters and row values left from earlier use of the shared ES_Rtfs table are
                // dropped, so the update starts from an empty table.
                tab.ClearFilter();
                tab.ClearValues();
                tab.SetFldValue("SheetId", sh, sh, 0);
                tab.SetFldValue("RtId", rtId, rtId);
                // Overprint is passed as new value 0 with original 1. No RtfId is set, and the
                // update's key list names only SheetId, RtId and Overprint.
                tab.SetFldValue("Overprint", 0, 1, 0);
                if (!tab.Update2DB(-1, "SheetId,RtId,Overprint", "Overprint"))
                    this.ThrowError(tab.ErrInfo);

                if (!string.IsNullOrEmpty(flds))
                {
                    tab.ClearFilter();
                    tab.ClearValues();
                    // The comma list becomes one table row per id. For example, "3,7" gives rows 0
                    // and 1 with RtfId 3 and 7, both set to Overprint 1 and written in one
                    // Update2DB keyed by RtId, SheetId and RtfId.
                    int[] flds_arr = Pubfunc.ToIntArray(flds, ',');
                    for (int i = 0; i < flds_arr.Length; i++)
                    {
                        tab.SetFldValue("RtId", rtId, rtId, i);
                        tab.SetFldValue("SheetId", sh, sh, i);
                        tab.SetFldValue("RtfId", flds_arr[i], flds_arr[i], i);
                        tab.SetFldValue("Overprint", 1, 0, i);
                    }
                    if (!tab.Update2DB(-1, "RtId,SheetId,RtfId", "Overprint"))
                        this.ThrowError(tab.ErrInfo);
                }

                this.CommitTrans(ref bInTrans);
            }
            catch (Exception e)
            {
                // The error is recorded on this object and rethrown. Save's catch then records it
                // again and returns false without reaching its commit.
                this.SetErr(e);
                throw;
            }
            finally
            {
                this.EndTrans(bInTrans);
            }
        }

        /// <summary>
        /// Follows the same two steps as Save_SetFldsPrint, but for the NotPrint flag. It clears
        /// the flag across the sheet, then sets it to 1 for each id in the comma list flds. An
        /// empty or null list leaves every flag cleared, and failures are recorded and rethrown.
        /// </summary>
        private void Save_SetFldsNotPrint(string rtId, int sh, string flds)
        {


            bool bInTrans = false;
            try
            {
                this.BeginTrans(ref bInTrans);

                BOTable tab = this.SubTable("ES_Rtfs");

                tab.ClearValues();
                tab.ClearFilter();

                tab.SetFldValue("RtId", rtId, rtId);
                tab.SetFldValue("SheetId", sh, sh, 0);
                tab.SetFldValue("NotPrint", 0, 1, 0);
                if (!tab.Update2DB(-1, "RtId,SheetId,NotPrint", "NotPrint"))
                    this.ThrowError(tab.ErrInfo);

                if (!string.IsNullOrEmpty(flds))
                {
                    int[] flds_arr = Pubfunc.ToIntArray(flds, ',');

                    tab.ClearValues();
                    tab.ClearFilter();
                    for (int i = 0; i < flds_arr.Length; i++)
                    {
                        tab.SetFldValue("RtId", rtId, rtId, i);
                        tab.SetFldValue("SheetId", sh, sh, i);
                        tab.SetFldValue("RtfId", flds_arr[i], flds_arr[i], i);
                        // Unlike the Overprint loop, NotPrint gets only a new value with no
                        // original, and the update's key list again names RtId, SheetId and RtfId.
                        tab.SetFldValue("NotPrint", 1, i);
                    }
                    if (!tab.Update2DB(-1, "RtId,SheetId,RtfId", "NotPrint"))
                        this.ThrowError(tab.ErrInfo);
                }

                this.CommitTrans(ref bInTrans);
            }
            catch (Exception e)
            {
                this.SetErr(e);
                throw;
            }
            finally
            {
                this.EndTrans(bInTrans);
            }
        }

        /// <summary>
        /// Replaces all stored sheet properties and UseFor 0 watermarks of the Init RtId with the
        /// RT/Sheet/Prop and RT/Sheet/WaterMarking nodes under the root of aXML, the Prop layout
        /// GenerateXML writes. If any step fails it returns false with the error recorded and
        /// nothing committed. Passing withField as false skips rewriting the field print flags.
        /// </summary>
        public bool Save(string aXML ,bool withField=true)
        {
            bool bInTrans = false;

            try
            {
                // Values and filters from earlier calls are cleared before the delete filters are
                // set.
                this.ClearValuesAndFilter();
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(aXML);
                XmlElement root = xml.DocumentElement;
                
                this.BeginTrans(ref bInTrans);
                // Deletes every property row of the RtId on all sheets, even when Init was given a
                // single sheet. Sheets missing from aXML therefore lose their properties.
                MainTable.SetFilter("RtId", m_sRtId);

                if (!MainTable.Delete())
                    this.ThrowError(MainTable.ErrInfo);
                BOTable tabWM= this.SubTable("ES_TmpWaterMarking");
                tabWM.JoinTrans(this.m_oDba);
                tabWM.SetFilter("RtId", m_sRtId);
                // Only watermark rows with UseFor 0 are removed; rows with other UseFor values
                // stay.
                tabWM.SetFilter("UseFor", 0);
                if (tabWM.Delete()== false)
                {
                    this.ThrowError(tabWM.ErrInfo);
                }

                // Clears the delete filters and any values, so the rows built below start at index
                // 0.
                ClearValuesAndFilter();

                var propNodeList = root.SelectNodes("RT/Sheet/Prop");
                for (int i = 0; i < propNodeList.Count; i++)
                {
                    var prop = new ESSheetProp();
                    var node = propNodeList[i];
                    XmlElement ele = (XmlElement)node;
                    // int.Parse throws on a missing or non-numeric PropType or sh attribute. That
                    // aborts the whole save with nothing committed.
                    prop.PropType = int.Parse(ele.GetAttribute("PropType"));
                    prop.PropName = ele.GetAttribute("PropName");
                    prop.PropValue1 = ele.GetAttribute("PropValue1");
                    prop.PropValue2 = ele.GetAttribute("PropValue2");
                    prop.DisplayValue = ele.GetAttribute("DisplayValue");
                    prop.RtId = this.m_sRtId;
                    // The sheet number comes from the sh attribute of the parent Sheet element,
                    // not from Init.
                    prop.Sh = int.Parse(node.ParentNode.Attributes.GetNamedItem("sh").InnerText);

                    // For Overprint (index 18) with PropValue1 "1" and withField set, PropValue2
                    // is taken as the comma list of field ids to flag. The stored row then has the
                    // list blanked, since the ES_Rtfs flags hold it. When PropValue1 is not "1",
                    // the existing flags are left untouched.
                    if (prop.PropName == m_arrPropName[18])
                    {
                        if (prop.PropValue1 == "1"&& withField)
                        {
                            Save_SetFldsPrint(prop.RtId, prop.Sh, prop.PropValue2);
                        }

                        prop.PropValue2 = "";
                        prop.DisplayValue = "";
                    }
                    else if (prop.PropName == m_arrPropName[20])
                    {
                        // NotPrint_rngType (index 20) works the same way, except that the field
                        // list is applied when PropValue1 is "0".
                        if (prop.PropValue1 == "0"&& withField)
                        {
                            Save_SetFldsNotPrint(prop.RtId, prop.Sh, prop.PropValue2);
                        }
                        prop.PropValue2 = "";
                        prop.DisplayValue = "";
                    }
                    // Row i matches the i-th Prop node, so all rows reach the database together in
                    // the Add2DB below.
                    _SetBO(prop, i);
                }
                if (!this.MainTable.Add2DB())
                {
                    this.ThrowError(MainTable.ErrInfo);
                }
                // The table and field definitions of the RtId, read on this connection, are needed
                // to turn <table.field> names in watermark text into id tokens.
                var ESRtTableRepo = new ESRtTableRepo();
                ESRtTableRepo.Connect(this.m_oDba);
                var ESRtTables = ESRtTableRepo.GetRtTablesOnRt(this.m_sRtId, true);
                // A null result counts as a failure and aborts the save.
                if (ESRtTables == null)
                {
                    ThrowError(ESRtTableRepo.ErrInfo);
                }
                propNodeList = root.SelectNodes("RT/Sheet/WaterMarking");
                for (int i = 0; i < propNodeList.Count; i++)
                {
                    ESWaterMarking x = new ESWaterMarking();
                    x.FromXml((XmlElement)propNodeList[i],false);
                    // RtId, SheetId and UseFor are set from Init, the parent sheet and
                    // customPrint, overriding whatever FromXml read for them.
                    x.RtId = this.m_sRtId;
                    x.SheetId = int.Parse(propNodeList[i].ParentNode.Attributes.GetNamedItem("sh").InnerText);
                    x.UseFor = CESEnum_WaterMarkingUseFor.customPrint;
                    _ContentDesc2Spec(ref x, ESRtTables);
                    _SetBO_WaterMarking(x, i);
                }
                if (!tabWM.Add2DB())
                {
                    this.ThrowError(tabWM.ErrInfo);
                }

                // The return value comes from the commit, and the finally block's EndTrans
                // receives the flag that CommitTrans updated.
                return CommitTrans(ref bInTrans);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
            finally
            {
                EndTrans(bInTrans);
            }
        }
        #region _ContentDesc2Spec
        /// <summary>
        /// Converts the watermark's display text into its stored form. When WordDesc is empty, Word
        /// is kept as read. Otherwise Word is rebuilt from WordDesc by replacing each
        /// &lt;table.field&gt; token of a simple-style table with &lt;T{table id}.F{field id}&gt;,
        /// using aliases where they are set. For example, table alias Order with id 5 and field Qty
        /// with id 12 turns "&lt;Order.Qty&gt;" into "&lt;T5.F12&gt;". Replacement is exact and
        /// case-sensitive, so tokens naming no known field stay as typed.
        /// </summary>
        private void _ContentDesc2Spec(ref ESWaterMarking x, ESRtTables rtts)
        {
            try
            {
                if (String.IsNullOrEmpty(x.WaterMarking.WordDesc))
                {
                    return;
                }
                x.WaterMarking.Word = x.WaterMarking.WordDesc;
  
                    string strDesc = "";
                    string strSpec = "";

                    foreach (var rtt in rtts)
                    {
                        // Only simple-style tables take part; tokens naming fields of other tables
                        // stay as names.
                        if (rtt.Style == CESEnum_TabStyle.simple)
                        {
                            foreach (var rtf in rtt.Fields)
                            {
                                strDesc = (string.IsNullOrEmpty(rtt.Alias) ? rtt.Name : rtt.Alias) + "." + (string.IsNullOrEmpty(rtf.Alias) ? rtf.Name : rtf.Alias);
                                strSpec = "T" + rtt.Id.ToString() + ".F" + rtf.Id.ToString();

                                strDesc = "<" + strDesc + ">";
                                strSpec = "<" + strSpec + ">";

                                x.WaterMarking.Word = x.WaterMarking.Word.Replace(strDesc, strSpec);
                            }//end_foreach_rtf
                        }
                    }//end_foreach_rtt
 
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
        #endregion
        #region 保存水印
        /// <summary>
        /// Inserts or updates one watermark depending on ExistsInDB. Objects from GetWaterMarking
        /// or Load update their row by its original RtId and SheetId, while new ones are added. The
        /// row is filled before the transaction starts, and after an insert AfterSave_ is called on
        /// x before the commit.
        /// </summary>
        public bool SaveWaterMarking(ESWaterMarking x)
        {
            this.ClearValuesAndFilter();

            bool bInTrans = false;
            try
            {               
                bool saveAsNew = !x.ExistsInDB;
               
                var tab = this.SubTable("ES_TmpWaterMarking");
                _SetBO_WaterMarking(x, 0);

                this.BeginTrans(ref bInTrans);

                if (saveAsNew)
                {
                    // A failure returns false at once; the finally block still calls EndTrans with
                    // the uncommitted transaction flag.
                    if (!tab.Add2DB(-1, "", true))
                    {
                        this.SetErr(tab.ErrInfo);
                        return false;
                    }
                    x.AfterSave_();
                }
                else
                {
                    if (!tab.Update2DB(-1, "",""))
                    {
                        this.SetErr(tab.ErrInfo);
                        return false;
                    }
                }


                return this.CommitTrans(ref bInTrans);
            }
            catch (Exception e)
            {
                // Exceptions are recorded as a custom error prefixed with the method name, and
                // false is returned.
                this.SetErr("ESSheetPropRepo.SaveWaterMarking:" + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                this.EndTrans(bInTrans);
            }
        }
        #endregion
        #region 删除水印参数
        /// <summary>
        /// Deletes every watermark row of the RtId and sheet whatever its UseFor, unlike Save,
        /// which removes only UseFor 0 rows. If the delete fails it returns false with the error
        /// recorded.
        /// </summary>
        public bool DeleteWaterMarking(string rtId, int SheetId)
        {
            bool bInTrans = false;
            this.ClearValuesAndFilter();
            this.BeginTrans(ref bInTrans);
            var tab = this.SubTable("ES_TmpWaterMarking");

            tab.SetFilter("RtId", rtId);
            tab.SetFilter("SheetId", SheetId);

            if (!tab.Delete())
            {
                this.SetErr(tab.ErrInfo);
                // With no finally block here, the transaction is ended explicitly before returning
                // on failure.
                this.EndTrans(bInTrans);
                return false;
            }
            return this.CommitTrans(ref bInTrans);
        }
        #endregion
        #region 取得水印
        /// <summary>
        /// Reads one watermark for the RtId and sheet, with no UseFor filter. A null return means
        /// either a failed query, with the error recorded, or no matching row, with no error set.
        /// </summary>
        public ESWaterMarking GetWaterMarking(string rtId, int SheetId)
        {
            this.ClearValuesAndFilter();
            var tab = this.SubTable("ES_TmpWaterMarking");
            tab.SetFilter("RtId", rtId);
            tab.SetFilter("SheetId", SheetId);
            if (!tab.GetOne())
            {
                this.SetErr(tab.ErrInfo);
                return null;
            }
            if (tab.RecordNum == 0)
            {
                return null;
            }
            return _GetBO_WaterMarking(0);
        }
        #endregion
        /// <summary>
        /// Lists the fields of a sheet whose Overprint flag (needPrint true) or NotPrint flag
        /// (needPrint false) is 1. Their RtfIds go to fldIds and their FldNames to fldNames, both
        /// built with f_appItemToList in the same row order. Errors, including an empty rtId or a
        /// sheet of 0 or less, are recorded but not rethrown, so Load carries on.
        /// </summary>
        private void GetPrintFlds(string rtId, int sh, ref string fldIds, ref string fldNames, bool needPrint)
        {
            try
            {
                if (string.IsNullOrEmpty(rtId))
                {
                    ThrowError("Initialization pending");
                }
                if (sh <= 0)
                {
                    ThrowError("Initialization pending");
                }

                BOTable tab = this.SubTable("ES_Rtfs");

                tab.ClearFilter();
                tab.SetFilter("RtId", rtId);
                tab.SetFilter("SheetId", sh);
                if (needPrint)
                {
                    tab.SetFilter("Overprint", 1);
                }
                else
                {
                    tab.SetFilter("NotPrint", 1);
                }

                if (!tab.GetList(false, "DtName,FldName,RtfId", "", false))
                {
                    ThrowError(tab.ErrInfo);
                }
                // For example, flagged rows with RtfId 3 and 7 named Qty and Price yield fldIds
                // built from 3 then 7, and fldNames built from Qty then Price.
                fldIds = "";
                fldNames = "";
                for (int i = 0; i < tab.RecordNum; i++)
                {
                    Pubfunc.f_appItemToList(tab.GetFldValue<int>("RtfId", i).ToString(), ref fldIds);
                    Pubfunc.f_appItemToList(tab.GetFldValue<string>("FldName", i).ToString(), ref fldNames);
                }
            }
            catch (Exception e)
            {
                this.SetErr(e);
            }
        }

        /// <summary>
        /// Fills the property map and the watermark map for the Init RtId, limited to the Init
        /// sheet when it is above 0. Returns false with the error recorded when RtId is empty or a
        /// query fails. With getMore set, it also builds readable watermark text for export.
        /// </summary>
        public bool Load(bool getMore = false)
        {
            string fldIds = "", fldNames = "";
            try
            {
                if (string.IsNullOrEmpty(m_sRtId))
                {
                    ThrowError("Initialization pending");
                }
                m_oMap.Clear();
                MainTable.SetFilter("RtId", m_sRtId);
                if (m_iSheetId > 0)
                {
                    MainTable.SetFilter("SheetId", m_iSheetId);
                }
                if (!this.MainTable.GetList())
                {
                    this.ThrowError(MainTable.ErrInfo);
                }
                ESSheetProp prop;
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    prop = _GetBO(i);
                    // A repeated sheet and name pair keeps the later row, since the earlier entry
                    // is removed before the add.
                    if (m_oMap.ContainsKey(prop.Sh.ToString() + "/" + prop.PropName))
                    {
                        m_oMap.Remove(prop.Sh.ToString() + "/" + prop.PropName);
                    }
                    m_oMap.Add(prop.Sh.ToString() + "/" + prop.PropName, prop);
                    // For Overprint with PropValue1 "1", the list Save blanked is rebuilt from the
                    // ES_Rtfs flags. The prop object is already in the map, so the change shows in
                    // Prop().
                    if (prop.PropName == m_arrPropName[18])
                    {
                        if (prop.PropValue1 == "1")
                        {
                            this.GetPrintFlds(prop.RtId, prop.Sh, ref fldIds, ref fldNames, true);
                            prop.PropValue2 = fldIds;
                            prop.DisplayValue = fldNames;
                        }
                    }
                    else if (prop.PropName == m_arrPropName[20])
                    {
                        // NotPrint_rngType is rebuilt when PropValue1 is "0", the same case in
                        // which Save applies the list.
                        if (prop.PropValue1 == 0.ToString())
                        {
                            this.GetPrintFlds(prop.RtId, prop.Sh, ref fldIds, ref fldNames, false);
                            prop.PropValue2 = fldIds;
                            prop.DisplayValue = fldNames;
                        }
                    }
                }
                m_arrESWaterMarking.Clear();
                var tab = this.SubTable("ES_TmpWaterMarking");                
                tab.SetFilter("RtId", m_sRtId);
                // Only UseFor 0 watermarks are loaded, the same set Save deletes and rewrites.
                tab.SetFilter("UseFor", 0);
                if (this.m_iSheetId > 0)
                {
                    tab.SetFilter("SheetId", m_iSheetId);
                }
                if (!tab.GetList())
                {
                    this.ThrowError(tab.ErrInfo);
                }
                ESWaterMarking obj;
                for (int i = 0; i < tab.RecordNum; i++)
                {
                    obj = _GetBO_WaterMarking(i);
                    // The map is keyed by sheet number, so a second row for the same sheet makes
                    // Add throw and Load returns false.
                    m_arrESWaterMarking.Add(obj.SheetId.ToString(), obj);
                }
                if(getMore)
                {
                    GetMoreForExport(m_sRtId);
                }
                return true;
            }
            catch (Exception e)
            {
                this.SetErr(e);
                return false;
            }
        }
        #region GetMoreForExport
        /// <summary>
        /// Fills WordDesc of each loaded watermark from its stored Word by replacing &lt;T{table
        /// id}.F{field id}&gt; tokens with &lt;table.field&gt; names, aliases preferred, for
        /// simple-style tables only. This is the reverse of _ContentDesc2Spec. For example,
        /// "&lt;T5.F12&gt;" becomes "&lt;Order.Qty&gt;" when table 5 has alias Order and field 12
        /// is Qty. Table definitions are fetched only when at least one watermark is loaded.
        /// </summary>
        private void GetMoreForExport(string rtId)
        {
            try
            {
                

                if (m_arrESWaterMarking.Count>0 )
                {
                    var ESRtTableRepo = new ESRtTableRepo();
                    ESRtTableRepo.Connect(this.dba);
                    var ESRtTables = ESRtTableRepo.GetRtTablesOnRt(rtId, true);
                    if (ESRtTables == null)
                    {
                        // A failed table read is raised as an exception carrying the repository's
                        // error text, which Load's catch records.
                        throw new Exception(ESRtTableRepo.ErrDescription);
                    }
                    foreach (KeyValuePair<string, ESWaterMarking> item in m_arrESWaterMarking)
                    {                      
                        string strSpec = "";
                        string strDesc = "";
                        var x = item.Value;
                        x.WaterMarking.WordDesc = x.WaterMarking.Word;
                        foreach (var rtt in ESRtTables)
                        {
                            if (rtt.Style == CESEnum_TabStyle.simple)
                            {
                                foreach (var rtf in rtt.Fields)
                                {
                                    strSpec = "T" + rtt.Id.ToString() + ".F" + rtf.Id.ToString();
                                    strDesc = (string.IsNullOrEmpty(rtt.Alias) ? rtt.Name : rtt.Alias) + "." + (string.IsNullOrEmpty(rtf.Alias) ? rtf.Name : rtf.Alias);
                                    strSpec = "<" + strSpec + ">";
                                    strDesc = "<" + strDesc + ">";
                                    x.WaterMarking.WordDesc = x.WaterMarking.WordDesc.Replace(strSpec, strDesc);
                                }//end_foreach_rtf
                            }
                        }//end_foreach_rtt
                    }//end_foreeach_WM
                }//endif_m_arrESWaterMarking.Count>0
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion
        /// <summary>
        /// Builds &lt;RTSheetProp&gt;&lt;RT RtId&gt;&lt;Sheet sh&gt;, with one Prop element per map
        /// entry and each watermark's own XML under its sheet. Only one RT element is made, with
        /// its RtId taken from the first property or, when there are none, from m_sRtId. With both
        /// maps empty the result is just the empty root element.
        /// </summary>
        private string GenerateXML()
        {
            XmlElement rootnode;
            ESSheetProp value;
            XmlElement child;
            XmlElement subchild;
            XmlElement node;
            string propValue;

            int r1 = 0, c1 = 0, r2 = 0, c2 = 0;
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("RTSheetProp");
            foreach (KeyValuePair<string, ESSheetProp> item in m_oMap)
            {
                value = item.Value;
                // The RT and Sheet elements are created on first need and looked up again for
                // later entries, so all properties of one sheet share a single Sheet element.
                if (root.SelectSingleNode("RT") == null)
                {
                    rootnode = doc.CreateElement("RT");
                    rootnode.SetAttribute("RtId", value.RtId);
                    root.AppendChild(rootnode);
                }
                else
                {
                    rootnode = (XmlElement)root.SelectSingleNode("RT");
                }
                if (rootnode.SelectSingleNode("Sheet[@sh='" + value.Sh.ToString() + "']") == null)
                {
                    subchild = doc.CreateElement("Sheet");
                    subchild.SetAttribute("sh", value.Sh.ToString());
                    rootnode.AppendChild(subchild);
                }
                else
                {
                    subchild = (XmlElement)rootnode.SelectSingleNode("Sheet[@sh='" + value.Sh.ToString() + "']");
                }
                child = doc.CreateElement("Prop");
                subchild.AppendChild(child);
                child.SetAttribute("PropType", value.PropType.ToString());
                child.SetAttribute("PropName", value.PropName);
                child.SetAttribute("PropValue1", value.PropValue1);
                child.SetAttribute("PropValue2", value.PropValue2);
                child.SetAttribute("DisplayValue", value.DisplayValue);
                // PageHeader and PageFooter carry a row span in PropValue1: "5" gives r1 = r2 = 5,
                // and "3:6" gives r1 3 and r2 6. Text that is neither a number nor two numbers
                // around a colon throws out of Prop().
                if (value.PropName == m_arrPropName[0] || value.PropName == m_arrPropName[1])
                {
                    propValue = value.PropValue1;
                    if (Pubfunc.IsNumeric(propValue))
                    {
                        r1 = int.Parse(propValue);
                        r2 = int.Parse(propValue);
                    }
                    else
                    {
                        r1 = int.Parse(propValue.Split(':')[0]);
                        r2 = int.Parse(propValue.Split(':')[1]);
                    }
                    child.SetAttribute("r1", r1.ToString());
                    child.SetAttribute("r2", r2.ToString());
                }
                else if (value.PropName == m_arrPropName[9])
                {
                    // xlFunc.rngBound splits PrintArea's range in PropValue1 into both corners. If
                    // the range cannot be parsed, no coordinates are written.
                    propValue = value.PropValue1;
                    if (xlFunc.rngBound(propValue, ref r1, ref c1, ref r2, ref c2))
                    {
                        child.SetAttribute("r1", r1.ToString());
                        child.SetAttribute("c1", c1.ToString());
                        child.SetAttribute("r2", r2.ToString());
                        child.SetAttribute("c2", c2.ToString());
                    }
                }
                else if (value.PropType == 1)
                {
                    // Any other property of PropType 1 holds a range in PropValue2, and only its
                    // first corner, r1 and c1, is written.
                    propValue = value.PropValue2;
                    if (xlFunc.rngBound(propValue, ref r1, ref c1, ref r2, ref c2))
                    {
                        child.SetAttribute("r1", r1.ToString());
                        child.SetAttribute("c1", c1.ToString());
                    }
                }
            }
            foreach (KeyValuePair<string, ESWaterMarking> item in m_arrESWaterMarking)
            {
                if (root.SelectSingleNode("RT") == null)
                {
                    rootnode = doc.CreateElement("RT");
                    rootnode.SetAttribute("RtId", m_sRtId);
                    root.AppendChild(rootnode);
                }
                else
                {
                    rootnode = (XmlElement)root.SelectSingleNode("RT");
                }

                if (rootnode.SelectSingleNode("Sheet[@sh='" + item.Key.ToString() + "']") == null)
                {
                    subchild = doc.CreateElement("Sheet");
                    subchild.SetAttribute("sh", item.Key.ToString());
                    rootnode.AppendChild(subchild);
                }
                else
                {
                    subchild = (XmlElement)rootnode.SelectSingleNode("Sheet[@sh='" + item.Key.ToString() + "']");
                }
                // LoadXml replaces doc's content with the watermark XML. Root was never attached
                // to doc, so the tree built so far survives. AppendChild then moves the loaded
                // element out of the document and under the Sheet element, since both belong to
                // the same doc.
                doc.LoadXml(item.Value.ToXml(false));
                node = doc.DocumentElement;
                subchild.AppendChild(node);
            }
            return root.OuterXml;
        }
    }
}
