/*
 * Builds the workbook model that the web page renders: the stored style XML and the generated
 * table XML are joined under one "tp" element, and its sections are cached in the mo* fields.
 * MakeTpRoot_ builds this from the repositories and LoadTpRoot rebuilds it from a saved XML
 * string. Both fill the sheet list, format objects and calculator. MakeArrv then sizes the cell
 * grid from those sheets, fills it with table, case and formula data, and adds charts. The sheet
 * list must exist before the grid, and moTsNode and moCsRoot must be set before MakeSheetInfo,
 * because its size helpers query them.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Globalization;
using System.Threading;
using System.Xml;
using EsWeb.Models;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Microsoft.Extensions.Hosting;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;

namespace EsWeb.Utility.ESWebCore
{
    public partial class WebBookRepo : ESBaseObj
    {
        #region Make
        /// <summary>
        /// Returns false with m_err set when the stored style XML is missing, is the single marker
        /// "a", fails to parse, or cannot be saved back. On success, TpRoot holds the WebContent
        /// element followed by the generated table element, and the calculator, sheets, styles and
        /// auto-filter list are ready.
        /// </summary>
        public bool MakeTpRoot_(ref XmlElement TpRoot, Dictionary<int, string> hFldsCss)
        {
            new cTmp();
            cTmpRepo bk_TmpRepo = new cTmpRepo();
            bk_TmpRepo.Connect(m_conn, "", "");
            // An empty result and the literal "a" are reported with separate messages before any
            // parsing is tried.
            string Css = bk_TmpRepo.GetCss(thisBook.RtId, false);
            if (string.IsNullOrEmpty(Css))
            {
                m_err.SetError(-1, mRm.GetString("R84216"), "", CESEnum_ErrType.None);
                return false;
            }
            else if (Css == "a")
            {
                m_err.SetError(-1, mRm.GetString("R84217"), "", CESEnum_ErrType.None);
                return false;
            }
            XmlDocument xd = new XmlDocument();
            try
            {
                // A parse failure adds the parser's message to the resource text, so the logged
                // error shows where the XML broke.
                xd.LoadXml(Css);
            }
            catch (Exception e) { m_err.SetError(-1, mRm.GetString("R84218") + e.Message, "", CESEnum_ErrType.None); return false; }
            XmlElement dRoot;
            dRoot = xd.DocumentElement;
            // The "tp" element is created but never added to the document; the document element is
            // moved under it, so TpRoot becomes a detached root that holds the whole model.
            TpRoot = xd.CreateElement("tp");
            TpRoot.AppendChild(dRoot);
            moWebContentRoot = dRoot;
            // Each section may be absent, which leaves its field null; the methods below check
            // moCssRoot, moAutoFilter and moChartsRoot for null before use.
            moCsRoot = (XmlElement)dRoot.SelectSingleNode("cs");
            moBkRoot = (XmlElement)dRoot.SelectSingleNode("bk");
            moCssRoot = (XmlElement)dRoot.SelectSingleNode("css");
            moOptions = (XmlElement)dRoot.SelectSingleNode("options");
            moAutoFilter = (XmlElement)dRoot.SelectSingleNode("autofilter");
            moChartsRoot = (XmlElement)dRoot.SelectSingleNode("charts");
            moStsRoot = (XmlElement)dRoot.SelectSingleNode("sts");
            moFormat = new ESFormat(moStsRoot);
            //Previous fld-mappings
            string fldIdsHasAutoIdBeforeSave = "";
            // The saved fill properties for this RtId and wftId, plus the list of fields that had
            // auto ids before saving, are passed into the table XML generation.
            string sPreviousInnfo = case_FillPropFromLocal_(thisBook.RtId, thisBook.wftId, ref fldIdsHasAutoIdBeforeSave);
            ESRtTableRepo bk_ESTabRepo = new ESRtTableRepo();
            bk_ESTabRepo.ConnectLocal(Util.localDbKey(m_conn), "");
            string sOut = bk_ESTabRepo.GenerateXML(m_oESTabs, true, thisBook.wftId, sPreviousInnfo, thisBook.RtId, fldIdsHasAutoIdBeforeSave);
            // Calling LoadXml on the same document removes its current content but keeps every
            // node owned by xd, so the new document element can be appended to the detached TpRoot
            // without ImportNode.
            xd.LoadXml(sOut);
            XmlElement TsNode;
            TsNode = xd.DocumentElement;
            TpRoot.AppendChild(TsNode);
            moTsNode = TsNode;
            bool IsUpdateAmountFieldFormat = false;
            m_oWebContentHelper.LoadWebContent2DB(ref TpRoot, thisBook.kk, ref IsUpdateAmountFieldFormat);
            // When LoadWebContent2DB reports that the amount field format was updated, the changed
            // WebContent XML is saved back through the same repository, and a failed save copies
            // that repository's error.
            if (IsUpdateAmountFieldFormat)
            {
                string sData = TpRoot.SelectSingleNode("WebContent").OuterXml;
                if (!bk_TmpRepo.SaveCss(thisBook.RtId, sData))
                {
                    m_err.SetError(bk_TmpRepo.ErrNumber, bk_TmpRepo.ErrDescription, "", CESEnum_ErrType.None);
                    return false;
                }
            }
            m_hAllFormula = m_oWebContentHelper.GetAllFormula(thisBook.kk);
            // Conditional formats are built from a recordset for this kk, kept apart from
            // moFormat, which comes from the sts section.
            using (CLDBCommon.IESRecordset rs = m_oWebContentHelper.GetIfsts(thisBook.kk))
            {
                moIfFormat = new ESFormat(rs);
            }
            // Must run before the calculator is built, because the calculator receives
            // m_oXlBookData.sheets, and MakeSheetInfo replaces that list with a new one.
            MakeSheetInfo();
            // The last argument is true only for the tmp, mTemp and anonymous login types.
            moCalculator = new ESCalculator(ref TpRoot, ref m_oXlBookData.cells, ref moFormat, ref moIfFormat, m_oXlBookData.sheets, m_oPushResult, m_hAllFormula,
                (m_conn.loginInfo.loginType == CESEnum_LoginType.tmp
                    || m_conn.loginInfo.loginType == CESEnum_LoginType.mTemp
                    || m_conn.loginInfo.loginType == CESEnum_LoginType.anonymous));
            // Passes on the caller's dictionary, so field-to-style entries are added to it.
            MakeCssInfo(hFldsCss);
            MakeAutoFilterInfo();
            return true;
        }

        /// <summary>
        /// The list is replaced on every call, so entries from an earlier load never remain; when
        /// there is no autofilter section it stays empty.
        /// </summary>
        private void MakeAutoFilterInfo()
        {
            m_oXlBookData.autoFilterInfo = new List<AutoFilterInfo>();
            if (moAutoFilter == null)
            {
                return;
            }
            foreach (XmlNode oNode in moAutoFilter.ChildNodes)
            {
                // Each child gives row r, column c and sheet index i; Convert.ToInt32 throws if a
                // value is not an integer.
                int r = Convert.ToInt32(Util.GetAttribute(oNode, "r"));
                int c = Convert.ToInt32(Util.GetAttribute(oNode, "c"));
                int sh = Convert.ToInt32(Util.GetAttribute(oNode, "i"));
                m_oXlBookData.autoFilterInfo.Add(new AutoFilterInfo() { sh = sh, r = r, c = c });
            }
        }

        /// <summary>
        /// 将Xml文档字符串拆分成 WebContent 节点 和  表格数据节点（TsNode）
        /// </summary>
        private void LoadTpRoot(string tpRootXml)
        {
            // Expects a root element with WebContent and ts children. Unlike MakeTpRoot_, this
            // reads no autofilter section and builds no style lists.
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(tpRootXml);
            moTpRoot = xd.DocumentElement;
            moWebContentRoot = (XmlElement)moTpRoot.SelectSingleNode("./WebContent");
            moCsRoot = (XmlElement)moWebContentRoot.SelectSingleNode("cs");
            moBkRoot = (XmlElement)moWebContentRoot.SelectSingleNode("bk");
            moCssRoot = (XmlElement)moWebContentRoot.SelectSingleNode("css");
            moOptions = (XmlElement)moWebContentRoot.SelectSingleNode("options");
            moChartsRoot = (XmlElement)moWebContentRoot.SelectSingleNode("charts");
            moStsRoot = (XmlElement)moWebContentRoot.SelectSingleNode("sts");
            moTsNode = (XmlElement)moTpRoot.SelectSingleNode("./ts");

            // The sheet list and the JSON form of sts are rebuilt only when this XML differs from
            // the copy cached on thisBook; otherwise the existing sheets are reused.
            if (thisBook.TpXml != tpRootXml)
            {
                MakeSheetInfo();
                thisBook.TpXml = TpXml;
                // Json.NET writes XML attributes with an "@" prefix; removing it turns "@id" keys
                // into plain "id" keys.
                thisBook.StsXmlToJson = JsonConvert.SerializeXmlNode(moStsRoot).Replace("\"@", "\"");

            }
            // Formats, formula lists and the calculator are rebuilt on every call, even when the
            // sheet list was reused.
            moFormat = new ESFormat(moStsRoot);
            using (CLDBCommon.IESRecordset rs = m_oWebContentHelper.GetIfsts(thisBook.kk))
            {
                moIfFormat = new ESFormat(rs);
            }
            m_hAllFormula = m_oWebContentHelper.GetAllFormula(thisBook.kk);

            moCalculator = new ESCalculator(ref moTpRoot, ref m_oXlBookData.cells, ref moFormat, ref moIfFormat, m_oXlBookData.sheets, m_oPushResult, m_hAllFormula,
                (m_conn.loginInfo.loginType == CESEnum_LoginType.tmp
                    || m_conn.loginInfo.loginType == CESEnum_LoginType.mTemp
                    || m_conn.loginInfo.loginType == CESEnum_LoginType.anonymous));
            GetTables();
        }

        /// <summary>
        /// 获取各种样式的信息，生成 xData.cssLst；。
        /// </summary>
        private void MakeCssInfo(Dictionary<int, string> hFldsCss)
        {
            // Does nothing when there is no css section. Otherwise it fills three keyed tables
            // (cell styles from "xl" children, fonts and borders) and records which style id each
            // field uses.
            if (moCssRoot == null)
            {
                return;
            }
            cssXl oCssXl;
            string sCssIndex;
            int iFld;
            XmlElement oFontsRoot;
            cssfont oFont;
            XmlElement oBorderRoot;
            cssborder oBorder;
            foreach (XmlElement oCssNode in moCssRoot.ChildNodes)
            {
                if (oCssNode.Name != "xl")
                {
                    continue;
                }
                oCssXl = new cssXl();
                oCssXl.wrapText = 0;
                if (oCssNode.HasAttribute("border")) oCssXl.border = oCssNode.GetAttribute("border");
                if (oCssNode.HasAttribute("fontid")) oCssXl.fontid = oCssNode.GetAttribute("fontid");
                // wrapText is 0 by default and becomes 1 only when aw is exactly "1"; shrinkToFit
                // stays unset when its attribute is missing.
                if (oCssNode.HasAttribute("aw")) oCssXl.wrapText = oCssNode.GetAttribute("aw") == "1" ? 1 : 0;
                if (oCssNode.HasAttribute("align")) oCssXl.align = oCssNode.GetAttribute("align");
                if (oCssNode.HasAttribute("color")) oCssXl.color = oCssNode.GetAttribute("color");
                if (oCssNode.HasAttribute("color_RGB")) oCssXl.color_RGB = oCssNode.GetAttribute("color_RGB");
                if (oCssNode.HasAttribute("shrinkToFit")) oCssXl.shrinkToFit = oCssNode.GetAttribute("shrinkToFit") == "1" ? 1 : 0;
                sCssIndex = oCssNode.GetAttribute("id");
                // Dictionary.Add throws on a repeated id, so style ids must be unique within the
                // section and the cssLst must be empty or hold other ids.
                m_oXlBookData.cssLst.Add(sCssIndex, oCssXl);
                if (oCssNode.HasAttribute("flds"))
                {
                    foreach (string sFld in (oCssNode.GetAttribute("flds").Split(',')))
                    {
                        // An entry that is not a number parses as 0. Because each field may map to
                        // one style only, a field listed twice, or two bad entries, makes Add
                        // throw.
                        int.TryParse(sFld, out iFld);

                        hFldsCss.Add(iFld, sCssIndex);
                    }
                }
            }
            oFontsRoot = (XmlElement)moCssRoot.SelectSingleNode("fonts");
            if (oFontsRoot != null)
            {
                foreach (XmlElement oFontNode in oFontsRoot.ChildNodes)
                {
                    oFont = new cssfont();
                    if (oFontNode.HasAttribute("name")) oFont.name = oFontNode.GetAttribute("name");
                    if (oFontNode.HasAttribute("size")) oFont.size = GetFontSize(oFontNode.GetAttribute("size"));
                    if (oFontNode.HasAttribute("color")) oFont.color = oFontNode.GetAttribute("color");
                    if (oFontNode.HasAttribute("color_RGB")) oFont.color_RGB = oFontNode.GetAttribute("color_RGB");
                    if (oFontNode.HasAttribute("style")) oFont.style = oFontNode.GetAttribute("style");
                    // Font and border ids are keys in their own tables, so they may match cell
                    // style ids without conflict.
                    m_oXlBookData.cssFonts.Add(oFontNode.GetAttribute("id"), oFont);
                }
            }
            oBorderRoot = (XmlElement)moCssRoot.SelectSingleNode("borders");
            if (oBorderRoot != null)
            {
                foreach (XmlElement oBorderNode in oBorderRoot.ChildNodes)
                {
                    oBorder = new cssborder();
                    // TryParse writes straight into the border fields, so a value that is not a
                    // number leaves 0 there.
                    if (oBorderNode.HasAttribute("style")) int.TryParse(oBorderNode.GetAttribute("style"), out oBorder.style);
                    if (oBorderNode.HasAttribute("weight")) int.TryParse(oBorderNode.GetAttribute("weight"), out oBorder.weight);
                    if (oBorderNode.HasAttribute("color")) oBorder.color = oBorderNode.GetAttribute("color");
                    if (oBorderNode.HasAttribute("color_RGB")) oBorder.color_RGB = oBorderNode.GetAttribute("color_RGB");
                    m_oXlBookData.cssBorders.Add(oBorderNode.GetAttribute("id"), oBorder);
                }
            }
        }

        /// <summary>
        /// Values that do not end in "pt" are returned as they are, e.g. "14px" stays "14px".
        /// "12pt" becomes Math.Round(Pt2Px(12)) followed by "px"; a number that does not parse
        /// converts as 0.
        /// </summary>
        private string GetFontSize(string fontSize)
        {
            if (!fontSize.EndsWith("pt")) return fontSize;
            string p = fontSize.Substring(0, fontSize.Length - 2);
            double pd = 0.0;
            double.TryParse(p, out pd);
            return (Math.Round(Pt2Px(pd))).ToString() + "px";
        }
        /// <summary>
        /// Reads the first Rt_FillProp row in the local database that matches both ids. Field 1 is
        /// returned and field 4 goes to the ref argument. With no match the result is empty and the
        /// ref argument keeps its value.
        /// </summary>
        private string case_FillPropFromLocal_(string rtId, int tId, ref string fldIdsHasAutoIdBeforeSave)
        {
            string res = "";
            CLDBCommon.cESParams oParams = new CLDBCommon.cESParams();
            oParams.SetText(0, "RtId", rtId, false, false, "=");
            oParams.SetInt(1, "TId", tId, false, "=");
            using (CLDBCommon.IESRecordset rs = m_oLocalDba.SelectTable("Rt_FillProp", "*", oParams, "", "", ""))
            {
                if (!rs.eof)
                {
                    // Fields are read by position, so these indexes depend on the column order
                    // that "*" returns.
                    res = rs.get_fieldsText(1);
                    fldIdsHasAutoIdBeforeSave = rs.get_fieldsText(4);
                }
            }
            return res;
        }

        /// <summary>
        /// 单元格数据的方式，判断打开时是否计算条件格式和单元格校验
        /// </summary>
        private void calFormatConditions_All()
        {

            // Conditional formats are skipped for tmp, mTemp and anonymous logins unless
            // AppApplyConditionFormat is set.
            if (!AppApplyConditionFormat && (m_conn.loginInfo.loginType == CESEnum_LoginType.tmp || m_conn.loginInfo.loginType == CESEnum_LoginType.mTemp || m_conn.loginInfo.loginType == CESEnum_LoginType.anonymous)) return;
            // One validation dictionary is shared by reference across all conditions and is
            // dropped when the method ends.
            Dictionary<string, Dictionary<string, object>> valid = new Dictionary<string, Dictionary<string, object>>();
            Dictionary<string, ESWebFmtCond> htCon = m_oWebContentHelper.GetAllFcs(thisBook.kk);
            foreach (string sNo in htCon.Keys)
            {
                moCalculator.calFormatConditions(htCon[sNo], ref valid);
            }
        }

        /// <summary>
        /// 获取sheet的配置信息
        /// </summary>
        private void MakeSheetInfo()
        {
            // Builds one sheet entry for each child of bk, hidden sheets included, in document
            // order.
            m_oXlBookData.sheets = new List<sheet>();
            CultureInfo origninalCI = Thread.CurrentThread.CurrentCulture;
            // The culture is set to en-US so that the double.TryParse calls below read "." as the
            // decimal point; the original culture is put back after the loop.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            // Visible sheets get page indexes 0, 1, 2 and so on; a hidden sheet shares the index
            // of the last visible sheet before it, or -1 if none. For visible, hidden, visible the
            // indexes are 0, 0, 1.
            int pageNum = -1;
            foreach (XmlElement oNode in moBkRoot.ChildNodes)
            {
                int iExcelSheetNo = 0;
                int.TryParse(oNode.GetAttribute("i"), out iExcelSheetNo);
                sheet oSheet = new sheet();
                bool isHide = oNode.HasAttribute("hide") && oNode.GetAttribute("hide") == "1";
                if (!isHide)
                {
                    pageNum += 1;
                }
                oSheet.name = oNode.GetAttribute("n");
                oSheet.index = pageNum;
                // The i attribute counts from 1, so i="3" gives no 2. The helpers below still
                // receive the original value.
                oSheet.no = iExcelSheetNo - 1;
                oSheet.isHide = isHide;
                oSheet.bg = oNode.GetAttribute("bg");
                // With full read-only protection every sheet is protected; with partial protection
                // only sheets whose p attribute is 1 are protected.
                oSheet.protect = (this.thisBook.ProtectType == CESEnum_ProtectType.ReadOnly ||//全部保护 
                    ((Util.Attr(oNode, "p", 0) == 1) &&
                        (this.thisBook.ProtectType == CESEnum_ProtectType.ReadOnlyPartial)));//部分保护，且当前表保护 
                int r1_, c1_, r2_, c2_;
                int r2 = 0;//表的最大行数，无论是否有数据
                int c2 = 0;//表的最大列数，无论是否有数据
                //取得底图参数范围的最大行列
                GetParmasRng(iExcelSheetNo, out r1_, out c1_, out r2_, out c2_);
                // The parameter range is stored only when it starts on a positive row, but its end
                // row and column still enlarge the sheet size below.
                if (r1_ > 0)
                {
                    oSheet.rngPramsR1 = r1_;
                    oSheet.rngPramsR2 = r2_;
                    oSheet.rngPramsC1 = c1_;
                    oSheet.rngPramsC2 = c2_;
                }
                GetMaxRowCol(oNode, iExcelSheetNo, out r2, out c2);
                // The sheet is as large as the bigger of its own used area and the parameter
                // range, e.g. 40 rows against a range ending at row 55 gives 55.
                r2 = Math.Max(r2, r2_);
                c2 = Math.Max(c2, c2_);
                oSheet.rows = r2;
                oSheet.cols = c2;
                oSheet.rowsLoaded = 0;
                oSheet.displayHeader = true;
                oSheet.displayGridline = true;
                // Defaults of 56 and 18 are used only for hidden sheets or sheets without
                // att/standard. An empty width or height attribute parses as 0.
                string strWidth = "56";
                string strHeight = "18";
                if (!isHide && oNode.ChildNodes.Count > 0)
                {
                    XmlElement oStandardElem = (XmlElement)oNode.SelectSingleNode("att").SelectSingleNode("standard");
                    if (oStandardElem != null)
                    {
                        oSheet.displayHeader = (oStandardElem.GetAttribute("header") == "1");
                        oSheet.displayGridline = (oStandardElem.GetAttribute("gridline") == "1");
                        oSheet.zero = Util.GetAttributeInt(oStandardElem, "zero", 0);
                        strWidth = oStandardElem.GetAttribute("width");
                        strHeight = oStandardElem.GetAttribute("height");
                        oSheet.fontname = oStandardElem.GetAttribute("fontname");
                        int fontSize = 10;
                        // int.TryParse sets fontSize to 0 when the attribute is missing or not a
                        // number, so the 10 does not survive such a value.
                        int.TryParse(oStandardElem.GetAttribute("fontsize"), out fontSize);
                        fontSize = (int)Pt2Px(fontSize);
                        oSheet.fontsize = fontSize.ToString() + "px";
                        oSheet.splitHorizontal = Util.GetAttributeInt(oStandardElem, "splitrow", 0);
                        oSheet.splitVertical = Util.GetAttributeInt(oStandardElem, "splitcolumn", 0);
                    }
                }
                // Height and width are stored after Pt2Px conversion, in the same unit as the
                // special row heights and column widths below.
                double.TryParse(strHeight, out oSheet.rowHeight);
                oSheet.rowHeight = Pt2Px(oSheet.rowHeight);
                double.TryParse(strWidth, out oSheet.colWidth);
                oSheet.colWidth = Pt2Px(oSheet.colWidth);
                //合并单元格的最大范围
                GetMaxRngOfMerged(oNode, iExcelSheetNo, out r1_, out r2_, out c1_, out c2_);
                // The merged row span and column span are stored separately, each only when both
                // of its ends are positive.
                if (r1_ > 0 && r2_ > 0)
                {
                    oSheet.rngMergedColMinR1 = r1_;
                    oSheet.rngMergedColMaxR2 = r2_;
                }
                if (c1_ > 0 && c2_ > 0)
                {
                    oSheet.rngMergedRowMinC1 = c1_;
                    oSheet.rngMergedRowMaxC2 = c2_;
                }
                //特殊行高
                oSheet.rowsHeight = new List<RowHeight>();
                // The rowheight element with height 0 is handled apart; its child ranges become
                // zero-height entries.
                XmlElement oTmp = (XmlElement)oNode.SelectSingleNode("att/rows/rowheight[@height='0']");
                if (oTmp != null)
                {
                    foreach (XmlElement oR in (oTmp).ChildNodes)
                    {
                        int.TryParse(oR.GetAttribute("r1"), out r1_);
                        int.TryParse(oR.GetAttribute("r2"), out r2_);
                        // Ranges are made zero-based, e.g. r1="3" r2="5" becomes rows 2 to 4.
                        oSheet.rowsHeight.Add(new RowHeight() { r1 = r1_ - 1, r2 = r2_ - 1, height = 0 });
                    }
                }
                double height = 0;
                // Rows with a positive height come after the zero-height entries, each range
                // taking its group's height converted by Pt2Px.
                foreach (XmlElement oRh in oNode.SelectNodes("att/rows/rowheight[@height>0]"))
                {
                    double.TryParse(oRh.GetAttribute("height"), out height);
                    foreach (XmlElement oR in oRh.ChildNodes)
                    {
                        int.TryParse(oR.GetAttribute("r1"), out r1_);
                        int.TryParse(oR.GetAttribute("r2"), out r2_);
                        oSheet.rowsHeight.Add(new RowHeight() { r1 = r1_ - 1, r2 = r2_ - 1, height = Pt2Px(height) });
                    }
                }
                //是否启用标准行高
                oTmp = (XmlElement)oNode.SelectSingleNode("att/rows");
                if (oTmp != null && oTmp.HasAttribute("useStandardHeight"))
                {
                    string sUseStandardHeight = oTmp.GetAttribute("useStandardHeight");
                    if (!string.IsNullOrEmpty(sUseStandardHeight))
                    {
                        // Kept as the raw comma-separated strings; an empty attribute leaves the
                        // list unset.
                        oSheet.useStandardHeight = new List<string>(sUseStandardHeight.Split(','));
                    }
                }
                //特殊列宽
                oSheet.colsWidth = new List<ColWidth>();
                oTmp = (XmlElement)oNode.SelectSingleNode("att/cols/colwidth[@width='0']");
                if (oTmp != null)
                {
                    foreach (XmlElement oC in oTmp.ChildNodes)
                    {
                        int.TryParse(oC.GetAttribute("c1"), out c1_);
                        int.TryParse(oC.GetAttribute("c2"), out c2_);
                        // Columns follow the same rules as rows: zero-based ranges, zero-width
                        // entries first, then positive widths converted by Pt2Px.
                        oSheet.colsWidth.Add(new ColWidth() { c1 = c1_ - 1, c2 = c2_ - 1, width = 0 });
                    }
                }
                double width = 0;
                foreach (XmlElement oW in oNode.SelectNodes("att/cols/colwidth[@width>0]"))
                {
                    double.TryParse(oW.GetAttribute("width"), out width);
                    foreach (XmlElement oC in oW.ChildNodes)
                    {
                        int.TryParse(oC.GetAttribute("c1"), out c1_);
                        int.TryParse(oC.GetAttribute("c2"), out c2_);
                        oSheet.colsWidth.Add(new ColWidth() { c1 = c1_ - 1, c2 = c2_ - 1, width = Pt2Px(width) });
                    }
                }
                m_oXlBookData.sheets.Add(oSheet);
            }
            // Runs after every sheet has been read.
            Thread.CurrentThread.CurrentCulture = origninalCI;
        }

        /// <summary>
        /// All four outputs start at 0 before the helper fills them, so a sheet with no parameter
        /// range reports zeros.
        /// </summary>
        private void GetParmasRng(int no, out int r1, out int c1, out int r2, out int c2)
        {
            r1 = 0; c1 = 0; r2 = 0; c2 = 0;
            m_oWebContentHelper.GetParmasRng_fs(thisBook.kk, no, ref r1, ref c1, ref r2, ref c2);
        }

        /// <summary>
        /// Gives the sheet's row and column count as the largest of its used range, its widest
        /// table in ts, its parameter table and its pictures.
        /// </summary>
        private void GetMaxRowCol(XmlElement shNode, int no, out int rn, out int cn)
        {
            int v = 0;
            int.TryParse(shNode.GetAttribute("c1"), out v);
            // The end column is the start plus the count minus one, e.g. c1=2, cn=5 gives 6, then
            // 7 after the +1 below.
            int.TryParse(shNode.GetAttribute("cn"), out cn); cn = v + cn - 1;
            int.TryParse(shNode.GetAttribute("r1"), out v);
            int.TryParse(shNode.GetAttribute("rn"), out rn); rn = v + rn - 1;
            // If either end works out to 0, the method returns at once and the other checks are
            // not made.
            if (rn == 0 | cn == 0)
            {
                return;
            }
            rn = Math.Max(rn + 1, 0);
            cn = Math.Max(cn + 1, 0);

            // An XPath comparison between a node and a node-set is true if any node matches, so
            // this picks the table of this sheet that no other table of the sheet beats on r2: the
            // one with the largest r2, the first of any ties.
            XmlElement oShNode = (XmlElement)moTsNode.SelectSingleNode("t[@sh='" + no.ToString() + "' and not(@r2 < preceding-sibling::t[@sh='" + no.ToString() + "']/@r2) and not(@r2 < following-sibling::t[@sh='" + no.ToString() + "']/@r2)]");
            if (oShNode != null)//表格数据
            {
                int.TryParse(oShNode.GetAttribute("r2"), out v);
                rn = Math.Max(rn, v);
            }

            oShNode = (XmlElement)moTsNode.SelectSingleNode("t[@sh='" + no.ToString() + "' and not(@c2 < preceding-sibling::t[@sh='" + no.ToString() + "']/@c2) and not(@c2 < following-sibling::t[@sh='" + no.ToString() + "']/@c2)]");
            if (oShNode != null)
            {
                int.TryParse(oShNode.GetAttribute("c2"), out v);
                // Rows take r2 as it is, but columns add one to c2, matching the +1 applied to the
                // used range above.
                cn = Math.Max(cn, v + 1);
            }

            //取得参数表格中的最左下角的行列
            int r = 0, c = 0;
            // The helper writes 0 into both values when it has no parameter table, so the Max
            // calls then change nothing.
            m_oWebContentHelper.GetParmasRng_fcs(thisBook.kk, no, ref r, ref c);
            rn = Math.Max(rn, r);
            cn = Math.Max(cn, c);

            XmlElement oPics = (XmlElement)moWebContentRoot.SelectSingleNode("pics");//图形范围
            if (oPics != null)
            {
                // Picture elements with a positive r2 or c2 on this sheet are compared in the same
                // way, giving the lowest and rightmost picture edge.
                XmlElement oRng = (XmlElement)oPics.SelectSingleNode(".//*[@sh='" + no.ToString() + "' and @r2>0 and not(@r2 < preceding::pc[@sh='" + no.ToString() + "' and @r2>0]/@r2) and not (@r2 <following::pc[@sh='" + no.ToString() + "' and @r2>0]/@r2)]");
                if (oRng != null)
                {
                    int.TryParse(oRng.GetAttribute("r2"), out v);
                    rn = Math.Max(rn, v);
                }
                oRng = (XmlElement)oPics.SelectSingleNode(".//*[@sh='" + no.ToString() + "' and @c2>0 and not(@c2 < preceding::pc[@sh='" + no.ToString() + "' and @c2>0]/@c2) and not (@c2 <following::pc[@sh='" + no.ToString() + "' and @c2>0]/@c2)]");
                if (oRng != null)
                {
                    int.TryParse(oRng.GetAttribute("c2"), out v);
                    cn = Math.Max(cn, v);
                }
            }
        }

        /// <summary>
        /// 计算合并单元格的最大行列范围
        /// </summary>
        /// <param name="r1">最上（小）行</param>
        /// <param name="r2">最下（大）行</param>
        /// <param name="c1">最左（小）列</param>
        /// <param name="c2">最右（最大）列</param>
        private void GetMaxRngOfMerged(XmlElement shNode, int no, out int r1, out int r2, out int c1, out int c2)
        {
            // Zero means "not set yet", so the first match always takes the value. A cell with no
            // r2 counts as one row, e.g. r1=4, r2=6 and r1=2 with no r2 give rows 2 to 6. A node
            // with both c2 and r2 counts in both loops. The method expects a cssh entry for this
            // sheet index.
            r1 = 0; r2 = 0; c1 = 0; c2 = 0;
            XmlElement oCsh = (XmlElement)moCsRoot.SelectSingleNode("cssh[@i=" + no.ToString() + "]");
            int r_, c_;
            foreach (XmlElement oMc in oCsh.SelectNodes("c[@c2>0]"))
            {
                int.TryParse(oMc.GetAttribute("r1"), out r_);
                int r2_ = r_;
                if (oMc.HasAttribute("r2")) int.TryParse(oMc.GetAttribute("r2"), out r2_);
                if (r1 > r_ || r1 == 0) r1 = r_;
                if (r2 < r2_ || r2 == 0) r2 = r2_;
            }
            // Column bounds come only from cells that span rows, and c2 falls back to c1 the same
            // way.
            foreach (XmlElement oMr in oCsh.SelectNodes("c[@r2>0]"))
            {
                int.TryParse(oMr.GetAttribute("c1"), out c_);
                int c2_ = c_;
                if (oMr.HasAttribute("c2")) int.TryParse(oMr.GetAttribute("c2"), out c2_);
                if (c1 > c_ || c1 == 0) c1 = c_;
                if (c2 < c2_ || c2 == 0) c2 = c2_;
            }
        }

        /// <summary>
        /// Returns the chart list that setChartsObj fills; it is empty until charts have been
        /// processed.
        /// </summary>
        public List<object> ChartList
        {
            get { return chartList; }
        }

        private object GetRng(XmlNode node)
        {
            if (node == null) return null;
            // The tuple order is r1, r2, c1, c2, not the row-then-column pairs used by the sheet
            // fields.
            return new MyTuple<int, int, int, int>(Convert.ToInt32(Util.GetAttribute(node, "r1")), Convert.ToInt32(Util.GetAttribute(node, "r2")),
                Convert.ToInt32(Util.GetAttribute(node, "c1")), Convert.ToInt32(Util.GetAttribute(node, "c2")));
        }

        /// <summary>
        /// 生成图形的js对象
        /// </summary>
        private void setChartsObj(ref XmlElement ChartsNode, XmlElement bkNode)
        {
            // Does nothing without charts. Each chart gets a 1-based number, an image path in the
            // work directory and a screen position, and one entry is added to chartList. The XML
            // changes are kept in moChartsRoot.
            int chartsNo = 0;
            if (ChartsNode == null || ChartsNode.ChildNodes.Count == 0)
                return;
            Random r = new Random();
            foreach (XmlElement chart in ChartsNode)
            {
                chartsNo++;
                // The sheet attribute indexes m_oXlBookData.sheets directly, so it is zero-based.
                int sheet = Convert.ToInt32(chart.Attributes["sheet"].Value);
                if (chart == null) return;
                Util.SetAttribute(chart, "no", chartsNo);
                string currentDir = m_conn.loginInfo.workDir;
                // The name joins the current OLE date, a random fraction and the chart number, so
                // images from different runs do not share a name.
                string fileName = DateTime.Now.ToOADate().ToString() + (float)r.NextDouble() + "." + chartsNo.ToString() + ".gif";
                chart.SetAttribute("fileName", (currentDir + System.IO.Path.DirectorySeparatorChar + fileName));

                double left = 100;
                double top = 350;
                // Without a left attribute the chart keeps 100 and 350 in its tuple and gets no
                // showtop or showleft. With headers shown, top is moved by Px2Pt(30 + 10 per
                // earlier chart), e.g. 50 px for the third chart, and left by Px2Pt(28).
                if (chart.Attributes["left"] != null)
                {
                    left = Util.ParseDftDouble(chart.GetAttribute("left"), 0);
                    top = Util.ParseDftDouble(chart.GetAttribute("top"), 0);
                    if (m_oXlBookData.sheets[sheet].displayHeader)
                    {
                        top = Math.Ceiling(top);
                        top += Util.Px2Pt(30 + ((chartsNo - 1) * 10));
                        left = Math.Ceiling(left);
                        left += Util.Px2Pt(28);
                    }
                    chart.SetAttribute("showtop", top.ToString());
                    chart.SetAttribute("showleft", left.ToString());
                }

                object x = new object();
                object y = new object();
                // x and y are taken only from the first series, as its first category item range
                // and first value item range; without series they remain plain objects.
                if (chart.SelectNodes("datasource/series").Count > 0)
                {
                    x = GetRng(chart.SelectNodes("datasource/series")[0].SelectNodes("catagory/item")[0]);
                    y = GetRng(chart.SelectNodes("datasource/series")[0].SelectNodes("values/item")[0]);
                }
                // The element id joins "chartImg", the sheet and the chart number, e.g.
                // "chartImg0_2"; the image URL uses the virtual work directory, not the disk path
                // stored on the chart.
                chartList.Add(new MyTuple2<string, double, double, string, int, owcChartType, double, double, object, object>(@"chartImg" + sheet.ToString() + "_" + chartsNo.ToString(),
                    left, top, Util.SesWorkVirtualDir(m_conn) + "/" + fileName,
                    sheet, EsMsChart.GetxlType2owCType((XlChartType)Convert.ToInt32(chart.GetAttribute("ChartType"))), Util.ParseDftDouble(chart.GetAttribute("width"), 0), Util.ParseDftDouble(chart.GetAttribute("height"), 0), x, y
                ));
                Util.DeleteOldFileInDir(currentDir);
            }
        }

        /// <summary>
        /// 生成前端报表展示用的数据
        /// </summary>
        private List<List<List<cell>>> MakeArrv(Dictionary<int, string> hFldsCss, string ChangedFlds = "")
        {
            // Returns the same cells list held in m_oXlBookData, rebuilt from empty on each call.
            // Charts are exported after the cells are filled because the export reads them.
            Clear();
            Update(hFldsCss, ChangedFlds);
            if (this.moChartsRoot != null)
            {
                setChartsObj(ref moChartsRoot, moBkRoot);
                EsMsChart.ExportChartImages(moChartsRoot, m_oXlBookData.cells, this.moFormat, moTpRoot);
                // setChartsObj writes attributes into the chart nodes, so the cached XML on
                // thisBook is refreshed after that work.
                thisBook.TpXml = this.TpXml;

            }
            return m_oXlBookData.cells;
        }

        /// <summary>
        /// 对 cells 进行初始化设置
        /// </summary>
        private void Clear()
        {
            try
            {
                // Every sheet, hidden ones included, gets a full rows-by-cols grid of cells with
                // empty v and txt, so later code can index any cell inside the sheet size.
                m_oXlBookData.cells.Clear();
                for (int pageIndex = 0; pageIndex < m_oXlBookData.sheets.Count; pageIndex++)
                {
                    List<List<cell>> oPage = new List<List<cell>>();
                    m_oXlBookData.cells.Add(oPage);
                    sheet sheet = m_oXlBookData.sheets[pageIndex];
                    // The loop counts from 1 only to reach the count; the lists themselves are
                    // zero-based.
                    for (int r = 1; r <= sheet.rows; r++)
                    {
                        List<cell> row = new List<cell>();
                        oPage.Add(row);
                        for (int c = 1; c <= sheet.cols; c++)
                        {
                            cell oCell = new cell();
                            oCell.v = "";
                            oCell.txt = "";
                            row.Add(oCell);
                        }
                    }
                }
            }
            catch (XmlException Xe)
            {
                throw Xe;
            }

        }

        /// <summary>
        /// 生成数据
        /// </summary>
        private void Update(Dictionary<int, string> hFldsCss, string ChangedFlds)
        {
            // The order matters: table cells, then cs cells, then case data, then formulas, and
            // only for visible books validation, conditional formats, formula locking and auto
            // values.
            if (thisBook.Visible)
            {
                ProcCellInTab_(hFldsCss);
            }

            ProcCellInCs_();

            if (!thisBook.IsReadOnly)
            {
                // For an editable book, rows in case_dd for this kk that have waiting=1 are set to
                // 0.
                string Sql = "update case_dd set waiting=0 where kk=? and waiting=1";
                CLDBCommon.cESParams op = new CLDBCommon.cESParams();
                op.SetText(0, "kk", thisBook.kk, false, false, "=");
                m_oLocalDba.ExecSql(ref Sql, op, "", false);
            }
            // A new case fills only the changed fields, when there are any. An existing case loads
            // all its saved data. A new case with no changed fields loads neither.
            if (thisBook.IsNew && ChangedFlds.Length > 0)
            {
                showDataOnFlds(ChangedFlds, false);
            }
            else if (!thisBook.IsNew)//案件非新增，则先填充案件单元格的数据
            {
                showDataOnOpenCase_(true);
            }
            //这句代码必须放在showDataOnOpenCase_之后
            calFomulasOnPageLoad(false);
            // Validation, conditional formats, formula locking and auto values are skipped for
            // books that are not visible.
            if (thisBook.Visible)
            {
                //先设置cell值，再设置validation，因为validation可能是需要取cell值
                ProcCellDataValidation();

                calFormatConditions_All();
                // Formulas are locked only for editable books whose LockFormula is set.
                if (!thisBook.IsReadOnly && thisBook.LockFormula)
                {
                    case_LockFormula();
                }
                AppendAuto2ArrV();
            }
        }


        /// <summary>
        /// 在界面信息改变时更新相应的数据
        /// </summary>
        internal void showDataOnFlds(string flds, bool CallByOpenCase = true, bool withmark = false, bool callForShowAutoId = false, bool callForEncode = false, bool callForDecode = false)
        {
            // flds holds "table:ids" pairs split by ";", e.g. "T1:3,4;T2:7"; empty parts are
            // dropped. A pair without a colon, or a table name not found, throws.
            string[] arr = flds.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            XlTable oTab;
            string sqlIds;
            Rules oRule = new Rules(this, m_conn);
            for (int i = 0; i < arr.Length; i++)
            {
                oTab = m_oTabs.GetByName(arr[i].Split(':')[0]);
                sqlIds = arr[i].Split(':')[1];
                // S_1_ tables use their own display method; marked requests use match display;
                // Sn_M_ and Sn_ tables use the n display; all others use match display.
                if (oTab.Style == CESEnum_TabStyle.S_1_)
                {
                    showData_1_(oTab, CallByOpenCase, sqlIds, "", "", callForDecode, false);
                }
                else
                {
                    if (withmark == true)
                    {
                        showData_match(oTab, CallByOpenCase, sqlIds, true, "", "", false, false);
                    }
                    else
                    {
                        if (oTab.Style == (CESEnum_TabStyle.Sn_M_) | oTab.Style == (CESEnum_TabStyle.Sn_)) //如果用户手工录入了表样的话，则不能显示localdb里的记录表样一对多表样了，所以必须是只有标题的情况下才Y能去显示表样数据
                        {
                            showData_n_(oTab, CallByOpenCase, sqlIds, "", 1, "", "", false, false);
                        }
                        else
                        {
                            showData_match(oTab, CallByOpenCase, sqlIds, false, "", "", false, false);
                        }
                    }
                }
                //导入的时候已经执行过规则，则不需要再执行规则
                if (callForShowAutoId && callForEncode) continue;

                // Rules are run for every pair unless the call is for both showing auto ids and
                // encoding.
                oRule.Rule_TriggerRule(sqlIds, oTab);
            }
            // Rule triggers gather entries as table.field. Both lists are joined once after the
            // loop, e.g. "5.12", "5.13" and "7.2" give "5.12,5.13,7.2" and tables "5,7".
            if (oRule.TriggerList.AutoIds.Count > 0)
            {
                var autoIds = String.Join(",", oRule.TriggerList.AutoIds);
                var tabIds = string.Join(",", oRule.TriggerList.AutoIds.Select(t => t.Split('.')[0]).Distinct());
                MakeAutoIdOnFldChged(autoIds, tabIds, false);
            }
            // Barcode fields follow the same pattern, with their distinct table ids taken from the
            // part before the dot.
            if (oRule.TriggerList.Brcodes.Count > 0)
            {
                string fldId_brcodes = String.Join(",", oRule.TriggerList.Brcodes);
                string tabIds = String.Join(",", oRule.TriggerList.Brcodes.Select(t => t.Split('.')[0]).Distinct());
                EncodeOnFldChged(fldId_brcodes, tabIds);
            }
        }
        #endregion
    }
}
