/*
 * Adds OCR write-back, sign recording, workflow actions, sheet image preview, merge and attachment
 * helpers to WebBookRepo. SetOCRInfo writes OCR output into the local tables of the current book
 * (thisBook.kk, localDba). It then redisplays the touched fields, recalculates and runs the
 * "first" rules. GetSheetImage calls NewBookForPreview first, which replaces thisBook,
 * m_oXlBookData, m_oTabs and the XML roots with a fresh read-only book. Drawing then reads only
 * that rebuilt state. The workflow methods hand their work to cESM and copy its error into this
 * object on failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using CLDBCommon;
using VeltaTra;
using EsWeb.Controllers;
using EsWeb.Models;
using Newtonsoft.Json;

namespace EsWeb.Utility.ESWebCore
{
    public partial class WebBookRepo : ESBaseObj
    {
        #region 工单

        /// <summary>
        /// Each entry in the field's m_oFldIdBinds maps one OCR result part to a target field.
        /// Book-field parts update the table row at the clicked cell (r, c), and list-field parts
        /// add one row per OCR item. Returns false only when rule application fails; bHasOps and
        /// bExpanded are passed through to Rule_Apply.
        /// </summary>
        internal bool SetOCRInfo(int rtfId, int r, int c, OCRInfo oInfo, ref bool bHasOps, ref bool bExpanded)
        {
            // baseFld is the field that received the OCR result. Its binding list drives both the
            // book-field pass and the list-table pass below.
            var baseFld = m_oTabs.GetFld(rtfId);
            var baseTab = baseFld.Parent;

            XlTable targetTab = null; //Excel表
            var sh = ""; //目标表名
            var strRuleFields = ""; //规则字段
            // For each target table name, collects its bound field names joined by commas. This is
            // used as the column list in the existence check and later to build the refresh
            // string.
            var dic = new Dictionary<string, string>(); //选择字段 <表名，字段名>
            var whr = new cESParams();
            var strRefreshFields = "";
            var lstListTabs = new List<XlTable>(); //列表字段所在表

            whr.SetText(0, "kk", thisBook.kk);

            // The standard OCR definition is looked up by the field's stdName. Its ResultParts are
            // indexed in step with the binding list when list rows are filled.
            var oESOcrRepo = new ESStdOCRRepo();
            var oStdOcr = new ESStdOCR();
            oESOcrRepo.Connect(m_conn);
            oStdOcr = oESOcrRepo.GetOne(baseFld.stdName);

            foreach (var oBind in baseFld.m_oFldIdBinds)
            {
                // whr is rebuilt for each binding. For a SingleTab it keeps only kk; for HTab and
                // VTab it gains the rn or cn filter below.
                whr = new cESParams();
                whr.SetText(0, "kk", thisBook.kk);
                var iRtfId = oBind.BindRtfId;
                // A binding with no target field contributes nothing.
                if (iRtfId == 0) continue;
                var oTargetFld = m_oTabs.GetFld(iRtfId);
                targetTab = oTargetFld.Parent;

                sh = targetTab.LocalName;
                if (dic.ContainsKey(sh)) dic[sh] = dic[sh] + "," + oTargetFld.LocalName;
                else dic.Add(sh, oTargetFld.LocalName);

                //创建指标首行,如果该字段--是横表或者竖表中的单个字段
                if (oBind.OCRPartType == OCRPartType.OCRBookField &&
                    targetTab.Style != CESEnum_TabStyle.SingleTab)
                {
                    if (targetTab.Style == CESEnum_TabStyle.CrossTab)
                        throw new Exception("交叉表暂未实现。");
                    // 1-based position of the clicked cell inside the field's range: a row offset
                    // for HTab, a column offset otherwise. Example: HTab, field range starting at
                    // row 5, r = 7 gives rc = 3, so the row with rn = 3 is used.
                    var rc = targetTab.Style == CESEnum_TabStyle.HTab ? r - oTargetFld.Rng.r1 + 1 : c - oTargetFld.Rng.c1 + 1;
                    whr.SetInt(1, targetTab.Style == CESEnum_TabStyle.HTab ? "rn" : "cn", rc);
                    // When no record exists at that position, a row holding only kk, mark = 1 and
                    // rn or cn is inserted, so the UpdateTable below has a row to write into.
                    if (localDba.SelectTable(sh, dic[sh], whr).rowCount == 0)
                    {
                        var pp = new cESParams();
                        pp.SetText(0, "kk", thisBook.kk);
                        pp.SetInt(1, "mark", 1);
                        if (targetTab.Style == CESEnum_TabStyle.HTab)
                            pp.SetInt(pp.count, "rn", rc);
                        else if (targetTab.Style == CESEnum_TabStyle.VTab)
                            pp.SetInt(pp.count, "cn", rc);
                        else throw new Exception("交叉表暂未实现。");
                        localDba.InsertTable(sh, pp);
                    }
                }

                //回写字段值
                if (oBind.BindRtfId != 0)
                {
                    if (oBind.OCRPartType == OCRPartType.OCRBookField)
                    {
                        var pps = new cESParams();
                        switch (dbType_(oTargetFld.BaseType))
                        {
                            // OCR text that does not parse as a date or number is written as null,
                            // as in the list rows below. Integer fields are stored as doubles. For
                            // any other field type pps stays empty.
                            case ESDataTypes.adDate:
                                var dateChange = DateTime.TryParse(oInfo.Infos[oBind.Content], out var dateValue) == false;
                                pps.SetDate(0, oTargetFld.LocalName, dateValue, dateChange); break;
                            case ESDataTypes.adInteger:
                                var intChange = double.TryParse(oInfo.Infos[oBind.Content], out var intValue) == false;
                                pps.SetDouble(0, oTargetFld.LocalName, intValue, intChange); break;
                            case ESDataTypes.adChar: pps.SetText(0, oTargetFld.LocalName, oInfo.Infos[oBind.Content]); break;
                        }

                        // For a SingleTab, whr filters on kk alone, so every row of that table
                        // with this kk is updated.
                        localDba.UpdateTable(sh, pps, whr);
                    }
                    else if (oBind.OCRPartType == OCRPartType.OCRListField)
                    {
                        // List tables are gathered once each by TabId. Their rows are written only
                        // after all bindings have been seen.
                        if (lstListTabs.FirstOrDefault(o => o.TabId == targetTab.TabId) == null)
                            lstListTabs.Add(targetTab);
                    }
                }
            }

            // Each OCR item becomes one new row, numbered from 1 in rn (HTab) or cn (VTab).
            // Example: three items into an HTab insert rows rn = 1, 2, 3.
            foreach (var listTab in lstListTabs)
            {
                for (var iIndex = 0; iIndex < oInfo.Items.Count; iIndex++)
                {
                    var itemValue = oInfo.Items[iIndex];
                    var pp = new cESParams();
                    pp.SetText(0, "kk", thisBook.kk);
                    pp.SetInt(1, "mark", 1);
                    if (listTab.Style == CESEnum_TabStyle.HTab)
                        pp.SetInt(pp.count, "rn", iIndex + 1);
                    else if (listTab.Style == CESEnum_TabStyle.VTab)
                        pp.SetInt(pp.count, "cn", iIndex + 1);
                    else throw new Exception("交叉表暂未实现。");
                    // The bindings are walked by index because iBind also selects the matching
                    // entry in oStdOcr.ResultParts. Only list-field bindings whose target lies in
                    // this table add a column.
                    for (var iBind = 0; iBind < baseFld.m_oFldIdBinds.Count; iBind++)
                    {
                        var oB = baseFld.m_oFldIdBinds.Item(iBind);
                        if (oB.BindRtfId == 0) continue;
                        var oFld = m_oTabs.GetFld(oB.BindRtfId);
                        if (listTab.TabId != oFld.Parent.TabId)
                            continue;
                        if (oB.BindRtfId == 0) continue;
                        var fldSh = oFld.LocalName;
                        if (oB.OCRPartType != OCRPartType.OCRListField) continue;
                        var strPartName = oStdOcr.ResultParts[iBind].PartName;
                        // The item's property whose name equals the OCR part name supplies the
                        // value, read through reflection and turned into text.
                        var propValue = itemValue.GetType().GetProperty(strPartName).GetValue(itemValue, null)
                            .ToString();
                        switch (dbType_(oFld.BaseType))
                        {
                            case ESDataTypes.adDate:
                                var dateChange = DateTime.TryParse(propValue, out var dateValue) == false;
                                // pp.count appends each column after kk, mark and rn/cn. A parse
                                // failure sets the flag, as for book fields.
                                pp.SetDate(pp.count, oFld.LocalName, dateValue, dateChange);
                                break;
                            case ESDataTypes.adInteger:
                                var intChange = Double.TryParse(propValue, out var intValue) == false;
                                pp.SetDouble(pp.count, oFld.LocalName, intValue, intChange); break;
                            case ESDataTypes.adChar:
                                pp.SetText(pp.count, oFld.LocalName, propValue); break;
                        }
                    }

                    localDba.InsertTable(listTab.LocalName, pp);
                }
            }

            // Builds "table:f1,f2;table2:f3" from dic, one "name:fields" group per table separated
            // by semicolons.
            foreach (var item in dic.Keys)
            {
                if (strRefreshFields == "")
                    strRefreshFields = item + ":" + dic[item];
                else
                    strRefreshFields = strRefreshFields + ";" + item + ":" + dic[item];
            }

            // Fields are redisplayed before formulas run, and formulas run before rules, so rules
            // see the recalculated values.
            showDataOnFlds(strRefreshFields);

            if (NeedCalFormulas)
                CalFormulas();

            // GetRules fills strRuleFields from the refreshed fields and the "ts" rule node. When
            // it stays empty, no rule is applied.
            var moRootRule = (XmlElement)moTpRoot.SelectSingleNode("ts");
            Rules.GetRules(ref strRuleFields, strRefreshFields, moRootRule);

            if (!string.IsNullOrEmpty(strRuleFields))
            {
                var oDataRule = new Rules(this, m_conn);
                string strNewSel = "", strNewVal = "";
                // "first" rules run at the OCR cell's sheet and position. A false result from
                // Rule_Apply is returned to the caller as is.
                if (oDataRule.Rule_Apply("first", strRuleFields.Split(',').ToList(), null, ref bHasOps,
                        ref bExpanded, ref strNewSel, ref strNewVal, false, baseFld.sheetId, r, c, -1, -1, true) == false)
                    return false;
            }

            return true;
        }

        #endregion 工单

        #region 签章书上使用

        /// <summary>
        /// Appends a SignInfo that ties the field, the current template (thisBook.RtId), the
        /// field's table and the signature id. It then flags the field's sign record as changed.
        /// Always returns true.
        /// </summary>
        public bool SetSignContent(int fId, int SignId)
        {
            var rtId = rtTables.FindFld(fId).RttId;
            // The signs list is created on first use.
            if (m_oXlBookData.signs == null)
                m_oXlBookData.signs = new List<SignInfo>();
            m_oXlBookData.signs.Add(new SignInfo
            {
                rtfId = fId,
                rtId = thisBook.RtId,
                rttId = rtId,
                signId = SignId
            });
            // Only the first sign record whose RtfId matches is marked changed.
            if (m_oSignRcs != null)
            {
                var rc = m_oSignRcs.FirstOrDefault(o => o.RtfId == fId);
                if (rc != null) rc.changed = true;
            }
            return true;
        }

        #endregion

        #region 流程处理

        /// <summary>
        /// Each case id is first opened with MarkOpen and then deleted. The loop stops at the first
        /// failure and copies cESM's error info. Cases deleted before that failure stay deleted.
        /// </summary>
        public bool Delete(List<string> rcIds, string rtId)
        {
            var am = new cESM();
            am.Connect(m_conn);
            var ret = false;
            var rr = new cSaveResult();
            foreach (var rcId in rcIds)
            {
                if (am.MarkOpen(rcId, "", false, ref ret) == false)
                {
                    SetErr(am.ErrInfo);
                    return false;
                }
                if (am.CaseDelete(rcId, rtId, ref rr, false) == false)
                {
                    SetErr(am.ErrInfo);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// isBack selects BatchBackWorkItem, which returns the work items, instead of DealWis. The
        /// message and save result from the return call are not used further.
        /// </summary>
        public bool DealWis(string rtId, string rcIds, string wiIds, string xml, bool isBack = false)
        {
            var am = new cESM();
            am.Connect(m_conn);
            if (isBack) //退回
            {
                var smsg = "";
                var rr = new cSaveResult();
                if (am.BatchBackWorkItem(rtId, wiIds, xml, rcIds, ref smsg, ref rr) == false)
                {
                    SetErr(am.ErrInfo);
                    return false;
                }
            }
            else
            {
                if (am.DealWis(rtId, wiIds, xml, rcIds) == false)
                {
                    SetErr(am.ErrInfo);
                    return false;
                }
            }
            return true;
        }

        public bool Undo(string rcId, string wiId)
        {
            var am = new cESM();
            am.Connect(m_conn);
            var hasAdjusted = false;
            // Only process admins and admins have NextStepsHasCom evaluated. For other users
            // hasAdjusted stays false when passed to Undo.
            if (m_conn.loginInfo.isProcessAdmin || m_conn.loginInfo.isAdmin) hasAdjusted = am.NextStepsHasCom(wiId);
            string sRcIds = "", sMsg = "";
            var rr = new cSaveResult();
            if (am.Undo(wiId, ref sRcIds, ref sMsg, ref rr, hasAdjusted) == false)
            {
                // When cESM reports failure without an error number, the message says the next
                // step was already handled and cannot be withdrawn.
                if (am.ErrNumber != 0) SetErr(am.ErrInfo);
                else SetErr(-1, VBFuncs.GetString(mRm, "R84281", "本工作项目下一步已处理，不能撤回。"));
                return false;
            }
            // A refresh-menu message is sent only when Undo returned affected case ids.
            if (!string.IsNullOrWhiteSpace(sRcIds))
                Util.SendESMsg(m_conn, CESEnum_IMesop.CESEnum_IM_REFRESH_MENU, sRcIds);
            return true;
        }
        #endregion

        #region 图片预览

        /// <summary>
        /// Draws one sheet of the template into a bitmap. Trailing empty rows and columns are
        /// dropped, cells are painted at their summed row and column offsets, and the result is
        /// cropped to the painted area plus a 20 px white margin. Returns null when the preview
        /// book cannot be built.
        /// </summary>
        public Image GetSheetImage(string rtId, int sheet = -1)
        {
            if (NewBookForPreview(rtId) == false)
                return null;
            if (sheet == -1)
            {
                // activeSh is 1-based, with a default of 1, which gives sheet index 0.
                sheet = Pubfunc.getNodeAttr(BkRoot, "activeSh", 1) - 1;
            }
            // An index out of range falls back to the first sheet.
            if (sheet < 0 || sheet >= m_oXlBookData.sheets.Count)
            {
                sheet = 0;
            }
            var tSheet = m_oXlBookData.sheets[sheet < m_oXlBookData.sheets.Count ? sheet : 0];
            var cells = m_oXlBookData.cells[sheet];
            var maxR = tSheet.rows;
            var maxC = tSheet.cols;
            bool found = false;
            {
                #region 获取最大行列
                // Scans from the last row upward for a cell with text or css. maxR ends one row
                // past that row, leaving one blank row, but never exceeds tSheet.rows. Example:
                // rows = 50 with the last content in row index 9 gives maxR = 11. Row 0 is never
                // scanned, so an empty sheet with several rows ends with maxR = 2.
                for (var r = tSheet.rows - 1; r > 0; r--)
                {
                    maxR = r + 1;
                    for (var c = 0; c < maxC; c++)
                    {
                        var cell = cells[r][c];
                        if (!string.IsNullOrEmpty(cell.txt) || !string.IsNullOrEmpty(cell.css))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found)
                    {
                        if (maxR >= tSheet.rows)
                            break;
                        maxR++;
                        break;
                    }
                }

                found = false;
                // Same trimming for columns, checking only the rows kept above.
                for (var c = tSheet.cols - 1; c > 0; c--)
                {
                    maxC = c + 1;
                    for (var r = 0; r < maxR; r++)
                    {
                        var cell = cells[r][c];
                        if (!string.IsNullOrEmpty(cell.txt) || !string.IsNullOrEmpty(cell.css))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found)
                    {
                        if (maxC >= tSheet.cols)
                            break;
                        maxC++;
                        break;
                    }
                }

                #endregion
            }
            var rowHeights = new Dictionary<int, int>();
            var colWidths = new Dictionary<int, int>();
            #region 获取行列大小
            {
                // A row takes its height from the first rowsHeight range that covers it, otherwise
                // the sheet default, rounded up to whole pixels. Column widths below follow the
                // same rule.
                for (int i = 0; i < maxR; i++)
                {
                    var rh = tSheet.rowsHeight.Find(t => t.r1 <= i && t.r2 >= i);
                    rowHeights.Add(i, rh == null ? (int)Math.Ceiling(tSheet.rowHeight) : (int)Math.Ceiling(rh.height));
                }

                for (int i = 0; i < maxC; i++)
                {
                    var rh = tSheet.colsWidth.Find(t => t.c1 <= i && t.c2 >= i);
                    colWidths.Add(i, rh == null ? (int)Math.Ceiling(tSheet.colWidth) : (int)Math.Ceiling(rh.width));
                }
            }
            #endregion
            var sumW = colWidths.Values.Sum();
            var sumH = rowHeights.Values.Sum();
            // The canvas covers the whole kept area. left, top, right and bottom start inverted,
            // so the first drawn shape sets the real bounds used for cropping.
            var bmp = new Bitmap(sumW, sumH);
            var left = sumW;
            var right = 0;
            var top = sumH;
            var bottom = 0;
            var g = Graphics.FromImage(bmp);
            g.FillRectangle(Brushes.White, 0, 0, sumW, sumH);
            #region 方法
            // Widens the bounding box to include each rectangle or line drawn.
            var updSize = new Action<int, int, int, int>((x, y, w, h) =>
             {
                 left = Math.Min(left, x);
                 top = Math.Min(top, y);
                 right = Math.Max(right, x + w);
                 bottom = Math.Max(bottom, y + h);
             });

            // Text starts black in the system default font. A fontid replaces the name, colour and
            // size from cssFonts; a size such as "12px" becomes 12, while an empty size or "0px"
            // keeps the default. align is read as "horizontal,vertical,flag" with three comma
            // parts; "1" in the third part sets vertical text direction.
            var g_DrawString = new Action<string, int, int, int, int, string, string, bool, bool>((txt, x, y, w, h, align, fontid, shrinkToFit, wrapText) =>
            {
                updSize(x, y, w, h);
                var clr = Color.Black;
                var font = SystemFonts.DefaultFont;
                if (!string.IsNullOrEmpty(fontid))
                {
                    var cf = m_oXlBookData.cssFonts[fontid];
                    if (!string.IsNullOrEmpty(cf.color))
                        clr = ColorTranslator.FromHtml(cf.color);
                    font = new Font(string.IsNullOrEmpty(cf.name) ? font.Name : cf.name,
                        string.IsNullOrEmpty(cf.size) || cf.size == "0px"
                            ? font.Size
                            : int.Parse(cf.size.Replace("px", "")));
                }
                var b = new SolidBrush(clr);
                var sf = new StringFormat();
                sf.Alignment = StringAlignment.Near;
                sf.LineAlignment = StringAlignment.Center;
                if (!string.IsNullOrEmpty(align))
                {
                    var aligns = align.Split(',');
                    if (aligns[0] == "center") sf.Alignment = StringAlignment.Center;
                    if (aligns[0] == "left") sf.Alignment = StringAlignment.Near;
                    if (aligns[0] == "right") sf.Alignment = StringAlignment.Far;
                    if (aligns[1] == "center") sf.LineAlignment = StringAlignment.Center;
                    if (aligns[1] == "top") sf.LineAlignment = StringAlignment.Near;
                    if (aligns[1] == "bottom") sf.LineAlignment = StringAlignment.Far;
                    if (aligns[2] == "1") sf.FormatFlags |= StringFormatFlags.DirectionVertical;
                }

                // Wrapped text keeps its size. Unwrapped text stays on one line, and with
                // shrinkToFit the font is scaled by box width over measured width. Example: text
                // measuring 200 px in a 100 px box at size 12 is drawn at size 6.
                if (wrapText)
                {
                    sf.FormatFlags |= StringFormatFlags.FitBlackBox;
                }
                else
                {
                    sf.FormatFlags |= StringFormatFlags.NoWrap;
                    if (shrinkToFit)
                    {
                        var sz = g.MeasureString(txt, font);
                        if (sz.Width > w)
                            font = new Font(font.Name, font.Size * w / sz.Width);
                    }
                }
                g.DrawString(txt, font, b, new Rectangle(x, y, w, h), sf);
            });

            // The fill colour is an HTML colour string.
            var g_FillRectangle = new Action<string, int, int, int, int>((c, x, y, w, h) =>
            {
                updSize(x, y, w, h);
                var b = new SolidBrush(ColorTranslator.FromHtml(c));
                g.FillRectangle(b, x, y, w, h);
            });

            // Border id "0" means no border, and it also leaves the bounds unchanged. Weight code
            // -4138 draws 2 px wide and code 4 draws 3 px; anything else is 1 px.
            var g_DrawLine = new Action<string, int, int, int, int>((b, x, y, x2, y2) =>
            {
                if (b == "0")
                    return;
                updSize(x, y, x2 - x, y2 - y);

                var border = m_oXlBookData.cssBorders[b];
                int weight = 1;
                if (border.weight == -4138)
                    weight = 2;
                else if (border.weight == 4)
                    weight = 3;
                Color clr = Color.Black;
                if (!string.IsNullOrEmpty(border.color))
                    clr = ColorTranslator.FromHtml(border.color);

                Pen p = new Pen(new SolidBrush(clr), weight);
                // Some style codes give dashes and -4118 gives dots. Style 1 is dotted only when
                // the weight code is 1; all others stay solid.
                switch (border.style)
                {
                    case -4115:
                    case 4:
                    case 5:
                    case 13:
                        p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                        break;
                    case -4118:
                        p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                        break;
                    case -4119:
                    case -4117:
                    case -4116:
                        break;
                    case 1:
                        if (border.weight == 1) p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                        break;
                    default:
                        break;
                }

                g.DrawLine(p, x, y, x2, y2);
            });

            // Returns the cell's drawn size, including spanned columns and rows. Example: colSpan
            // "3" at column 2 adds the widths of columns 2, 3 and 4.
            var g_FillCell = new Func<cell, int, int, Size>((cell, r, c) =>
            {
                var w = colWidths[c];
                var h = rowHeights[r];
                if (!string.IsNullOrEmpty(cell.colSpan))
                    for (int i = 1; i < int.Parse(cell.colSpan); i++)
                        w += colWidths[c + i];
                if (!string.IsNullOrEmpty(cell.rowSpan))
                    for (int i = 1; i < int.Parse(cell.rowSpan); i++)
                        h += rowHeights[r + i];
                return new Size(w, h);
            });

            #endregion
            // curX and curY are advanced by the previous column's width and row's height before
            // each cell. Skipped cells therefore still take up their space.
            var curX = 0;
            var curY = 0;
            for (var r = 0; r < maxR; r++)
            {
                if (r != 0)
                    curY += rowHeights[r - 1];
                curX = 0;
                for (var c = 0; c < maxC; c++)
                {
                    if (c != 0)
                        curX += colWidths[c - 1];
                    var cell = cells[r][c];
                    // Cells whose s is "-5" are not painted.
                    if (cell.s == "-5")
                        continue;
                    var size = g_FillCell(cell, r, c);
                    // A span adding up to zero width or height draws nothing.
                    if (size.Height == 0 || size.Width == 0) continue;

                    var txt = cell.txt;
                    var cssName = cell.css;

                    {
                        var align = "";
                        var fontId = "";
                        var shrinkToFit = false;
                        var wrapText = false;
                        // Background, then the four borders (top, bottom, left, right), then
                        // optional diagonals, then text. This order keeps the text above the fill
                        // and lines.
                        if (!string.IsNullOrEmpty(cssName) && m_oXlBookData.cssLst.ContainsKey(cssName))
                        {
                            var csXl = m_oXlBookData.cssLst[cssName];
                            var color = csXl.color;
                            if (!string.IsNullOrEmpty(color))
                                g_FillRectangle(color, curX, curY, size.Width, size.Height);
                            var border = csXl.border;
                            if (!string.IsNullOrEmpty(border))
                            {
                                var borders = border.Split(' ');
                                // A border string of four ids draws the edges only; six ids add
                                // the two diagonals. Any other count draws no border.
                                if (borders.Length == 4 || borders.Length == 6)
                                {
                                    g_DrawLine(borders[0], curX, curY, curX + size.Width, curY);
                                    g_DrawLine(borders[1], curX, curY + size.Height, curX + size.Width, curY + size.Height);
                                    g_DrawLine(borders[2], curX, curY, curX, curY + size.Height);
                                    g_DrawLine(borders[3], curX + size.Width, curY, curX + size.Width, curY + size.Height);
                                    if (borders.Length == 6)
                                    {
                                        g_DrawLine(borders[4], curX, curY, curX + size.Width, curY + size.Height);
                                        g_DrawLine(borders[5], curX, curY + size.Height, curX + size.Width, curY);
                                    }
                                }
                            }

                            // Alignment, font, shrink and wrap settings come from the css only for
                            // cells that have text. Text without a known css uses the defaults:
                            // default font, near and centred.
                            if (!string.IsNullOrEmpty(txt))
                            {
                                align = csXl.align;
                                fontId = csXl.fontid;
                                shrinkToFit = csXl.shrinkToFit == 1;
                                wrapText = csXl.wrapText == 1;
                            }
                        }

                        if (!string.IsNullOrEmpty(txt))
                            g_DrawString(txt, curX + 3, curY, size.Width - 6, size.Height, align, fontId, shrinkToFit, wrapText);
                    }
                }
            }
            // The first Graphics is released before the second one, for the cropped bitmap, is
            // created.
            g.Flush();
            g.Dispose();

            #region 调整大小
            {
                // The bounds are inclusive, hence the +1. The painted area is copied to offset
                // (20, 20) on a canvas 40 px larger in each direction, and the full-size bitmap is
                // then disposed.
                sumW = right - left + 1;
                sumH = bottom - top + 1;
                var tb = new Bitmap(sumW + 40, sumH + 40);
                g = Graphics.FromImage(tb);
                g.FillRectangle(Brushes.White, 0, 0, tb.Width, tb.Height);
                g.DrawImage(bmp, new Rectangle(20, 20, sumW, sumH), left, top, sumW, sumH, GraphicsUnit.Pixel);
                g.Flush();
                g.Dispose();
                bmp.Dispose();
                return tb;
            }
            #endregion
        }

        /// <summary>
        /// Builds a read-only book under a new random kk. It loads the template's tables and its
        /// XML, wraps the template root and the generated table XML under one "tp" element, and
        /// loads that content into the local store. It then sets up formats, formulas, the
        /// calculator, css, the view and the XlTable list. Returns false with an error for an empty
        /// template, for the value "a", or for XML that fails to parse.
        /// </summary>
        public bool NewBookForPreview(string rtId)
        {
            // The random kk keys every local record this preview book creates.
            var kk = Pubfunc.GetRndName();
            thisBook = new CaseBookInfo
            {
                RtId = rtId,
                IsReadOnly = true,
                kk = kk
            };
            var oESOt = new ESRtTableRepo();
            oESOt.Connect(m_conn);
            m_oESTabs = oESOt.GetAll(rtId);
            m_oXlBookData = new XlBookData
            {
                kk = kk,
                cells = new List<List<List<cell>>>(),
                sheets = new List<sheet>(),
                cssLst = new Dictionary<string, cssXl>(),
                cssFonts = new Dictionary<string, cssfont>(),
                cssBorders = new Dictionary<string, cssborder>()
            };

            var tmp_cs = new Dictionary<int, string>();
            var tmp = new cTmp();
            var tRepo = new cTmpRepo();
            tRepo.Connect(m_conn);
            var tXml = tRepo.GetCss(thisBook.RtId);

            if (string.IsNullOrEmpty(tXml))
            {
                m_err.SetError(-1, mRm.GetString("R84216"));
                return false;
            }

            if (tXml == "a")
            {
                m_err.SetError(-1, mRm.GetString("R84217"));
                return false;
            }

            var xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.LoadXml(tXml);
            }
            catch (Exception e)
            {
                m_err.SetError(-1, mRm.GetString("R84218") + e.Message);
                return false;
            }

            var moRoot = xmlDoc.DocumentElement;
            // The template root moves under a new "tp" element. The node roots below are taken
            // from the template root.
            moTpRoot = xmlDoc.CreateElement("tp");
            moTpRoot.AppendChild(moRoot);

            moWebContentRoot = moRoot;
            moCsRoot = (XmlElement)moRoot.SelectSingleNode("cs");
            moBkRoot = (XmlElement)moRoot.SelectSingleNode("bk");
            moCssRoot = (XmlElement)moRoot.SelectSingleNode("css");
            moOptions = (XmlElement)moRoot.SelectSingleNode("options");
            moChartsRoot = (XmlElement)moRoot.SelectSingleNode("charts");
            moStsRoot = (XmlElement)moRoot.SelectSingleNode("sts");
            moFormat = new ESFormat(moStsRoot);

            var strXml = m_oESTabs.GenerateXML(true);
            // xmlDoc is reused: loading replaces its content, while moTpRoot, created from this
            // document, keeps the template root. It receives the generated table XML as a further
            // child.
            xmlDoc.LoadXml(strXml);
            var moNew = xmlDoc.DocumentElement;
            moTpRoot.AppendChild(moNew);
            moTsNode = moNew;
            var hasTp = false;
            m_oWebContentHelper.LoadWebContent2DB(ref moTpRoot, thisBook.kk, ref hasTp);

            using (IESRecordset ifst = m_oWebContentHelper.GetIfsts(thisBook.kk))
            {
                moIfFormat = new ESFormat(ifst);
            }

            m_hAllFormula = m_oWebContentHelper.GetAllFormula(thisBook.kk);
            MakeSheetInfo();
            // The calculator receives the cell grid, formats and formula table built above. Its
            // final flag is true only for the three listed login types.
            moCalculator = new ESCalculator(ref moTpRoot, ref m_oXlBookData.cells, ref moFormat, ref moIfFormat, m_oXlBookData.sheets, m_oPushResult, m_hAllFormula,
                m_conn.loginInfo.loginType == CESEnum_LoginType.CESEnum_Login_EntNorm ||
                m_conn.loginInfo.loginType == CESEnum_LoginType.CESEnum_Login_Normal ||
                m_conn.loginInfo.loginType == CESEnum_LoginType.CESEnum_Login_Super);
            // The same tmp_cs dictionary is passed to MakeCssInfo here and to MakeArrv at the end.
            MakeCssInfo(tmp_cs);

            m_oRuleQrys = new cRuleQrys();
            XmlElement moFirstSt = null;
            ProcView_(ref moFirstSt, false, "", "");
            moTpRoot_old = moTpRoot;

            {
                thisBook.TpXml = TpXml;
                thisBook.TpXml_old = TpXml_old;
                // Json.NET prefixes attribute names with "@"; removing it makes attributes plain
                // JSON keys.
                thisBook.StsXmlToJson = JsonConvert.SerializeXmlNode(moStsRoot).Replace("\"@", "\"");
            }

            m_oTabs = new XlTables();

            // Each non-cross table becomes one XlTable. A cross table becomes three, built with
            // the part codes 1, 2 and 0 in that order.
            for (var i = 0; i < m_oESTabs.Count; i++)
            {
                var oTab = m_oESTabs[i];
                if (oTab.Style != CESEnum_TabStyle.CrossTab)
                {
                    var t = new XlTable();
                    initTables_1Tab_(ref t, ref oTab);
                    m_oTabs.Add(t);
                }
                else
                {
                    var ss = "1,2,0".Split(',');
                    for (var ii = 0; ii < ss.Length; ii++)
                    {
                        var t = new XlTable();
                        initTables_1Tab_(ref t, ref oTab, "", System.Convert.ToInt32(ss[ii]));
                        m_oTabs.Add(t);
                    }
                }
            }

            // Ranges are adjusted only after every XlTable exists, and the finished list is then
            // given to the calculator.
            AdjustXlDtRngFromXml();
            moCalculator.SetXlTables(m_oTabs);
            MakeArrv(tmp_cs);

            return true;
        }
        #endregion
    }

    public partial class WebBookRepo
    {
        #region 绑定目标活动文档

        /// <summary>
        /// For every visible merged field in every table, calls xl_setMerge with the field's range.
        /// When the field depends on another field found in the same table, that field's range is
        /// passed too and singleFld is true.
        /// </summary>
        internal void mergeAll()
        {
            foreach (var t in Tabs.Tables)
            {
                foreach (var fld in t.Flds)
                {
                    if (fld.isHidden) continue;
                    if (!fld.IsMerge) continue;
                    XlRng rng = null;
                    XlField fldRow = null;
                    var singleFld = false;
                    var oRng = fld.Rng;
                    if (fld != null && fld.IsMerge)
                    {
                        var depends = fld.MergeDependFld;
                        // A dependency of 0 means none. Otherwise the field is looked up by "F"
                        // followed by the id.
                        if (depends != 0) fldRow = t.Fld("F" + depends);
                        if (fldRow != null)
                        {
                            singleFld = true;
                            rng = GetXlRngOnFld_(ref fldRow, t.Style);
                        }

                        xl_setMerge(oRng, t.Style, singleFld, rng);
                    }
                }
            }
        }

        #endregion

        #region 附件
        private string GetPicOrLinkFile(string no, CESEnum_PicOrLink type)
        {
            // The first file in workDir whose name starts with no, not followed by another digit,
            // is taken, so "12" does not match "123…". When none is found the file is fetched, and ""
            // is returned if that also fails.
            var path = Directory.GetFiles(m_conn.loginInfo.workDir).Where(t => Path.GetFileName(t).StartsWith(no)
                    && (Path.GetFileName(t).Length == no.Length || !char.IsDigit(Path.GetFileName(t)[no.Length])))
                .FirstOrDefault();
            if (string.IsNullOrEmpty(path))
            {
                var oM = new cESM();
                oM.Connect(m_conn);
                path = oM.picToLocal(no, (int)type);
                if (string.IsNullOrEmpty(path)) return "";
            }

            // A match such as "15_report.pdf" found for a link drops everything up to the first
            // underscore, giving "report.pdf". A name with no underscore is kept whole, since
            // IndexOf returns -1.
            var is_pic =
                Regex.IsMatch(path, "(bmp|jpg|jpeg|png|gif)$", RegexOptions.IgnoreCase);
            var fileName = Path.GetFileName(path);
            if (type == CESEnum_PicOrLink.CESEnum_PicOrLink_Link)
                fileName = fileName.Substring(fileName.IndexOf("_") + 1);
            // The tick count prefix keeps repeated copies of the same file apart within workDir.
            var suffixName = DateTime.Now.Ticks + "_" + fileName;
            var newFile = m_conn.loginInfo.workDir + Path.DirectorySeparatorChar + suffixName;
            File.Copy(path, newFile);
            return newFile;
        }

        /// <summary>
        /// Records a local attachment under kk, with an empty "no", state 1, the display name, the
        /// extension, the path and the owning field and cell. Pictures go to case_pic; links go to
        /// case_link with a display text and the bare file name added.
        /// </summary>
        private void CopyFile(CESEnum_PicOrLink type, string path, string kk, string name, int fldId, int sh, int r, int c, string disp = "")
        {
            var p = new cESParams();
            p.SetText(0, "kk", kk);
            p.SetText(1, "no", "");
            p.SetInt(2, "state", 1);
            p.SetText(3, "name", name);
            p.SetText(4, "type", Path.GetExtension(path));
            p.SetText(5, "path", path);
            p.SetInt(6, "rtfId", fldId);
            p.SetInt(7, "sh", sh);
            p.SetInt(8, "r", r);
            p.SetInt(9, "c", c);
            if (type == CESEnum_PicOrLink.CESEnum_PicOrLink_Pic)
                m_oLocalDba.InsertTable("case_pic", p);
            else
            {
                p.SetText(10, "display", disp);
                p.SetText(11, "fileName", Path.GetFileName(path));
                m_oLocalDba.InsertTable("case_link", p);
            }
        }
        #endregion

        #region 绑定目标活动文档

        /// <summary>
        /// 获取合并单元格主格对象
        /// </summary>
        /// <param name="tab"></param>
        /// <param name="r"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        private cell GetMergeCell(cell cell, List<List<cell>> tab, int r, int c)
        {
            // mergedR and mergedC are offsets back to the master cell, and an empty value means 0.
            // r and c are 1-based here. Example: r = 5, c = 3, mergedR "2", mergedC "1" gives
            // tab[2][1].
            var mergedR = string.IsNullOrEmpty(cell.mergedR) ? 0 : int.Parse(cell.mergedR);
            var mergedC = string.IsNullOrEmpty(cell.mergedC) ? 0 : int.Parse(cell.mergedC);
            return tab[r - 1 - mergedR][c - 1 - mergedC];
        }

        #endregion
    }
}
