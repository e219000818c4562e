/*
 * Loads a table's stored records from the local database into the in-memory sheet cells, then
 * rebuilds merges over repeated values and registers any cell values marked as formulas.
 * showData_getRs runs the query. showData_n_ lays the records out in order from a start slot,
 * growing or shrinking the table first, while showData_match puts each record at the slot named by
 * its stored rn (and cn for matrix tables). Both write cells through ProcOneCell_, collect formula
 * cells into a key-to-text map for InsertFormula, and, for merged fields while the book is
 * visible, call xl_UnMerge before writing and xl_setMerge after. These two edit
 * m_oXlBookData.cells and, when mhResult is set, record span changes there through PushMerge.
 * GetXlRngOnFld_ turns a field's range plus offsets into the target block, and GetCellSize sums
 * row heights and column widths over a block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using CLDBCommon;
using EsWeb.Models;
using Newtonsoft.Json;
using System.Data;

namespace EsWeb.Utility.ESWebCore
{
    public partial class WebBookRepo : ESBaseObj
    {
        #region 装载绑定数据
        /// <summary>
        /// Builds and runs the select for table t, filtered on kk and, when withmark is set, also
        /// on mark = 1. For matrix tables with rows found and getRn set, it also fills minCn and
        /// maxCn. Returns null if that second aggregate query yields no row.
        /// </summary>
        internal IESRecordset showData_getRs(ref XlTable t, string flds, bool withmark, bool getRn, ref int minCn, ref int maxCn, string orderBy)
        {
            cESParams dbParams = new cESParams();
            // Parameter slot 0 is kk and slot 1 is mark. The aggregate SQL below uses positional
            // "?" placeholders in the same order, so it can reuse this parameter set unchanged.
            dbParams.SetText(0, "kk", thisBook.kk, false, false, "=");
            if (withmark)
            {
                dbParams.SetInt(1, "mark", 1, false, "=");
            }

            string mflds = "";
            if (flds.Length == 0)
            {
                mflds = t.FldsList;
            }
            else
            {
                mflds = flds;
            }

            // Example: a non-matrix table with flds "F1,F2" and getRn set selects "rn,F1,F2"
            // sorted by rn. A matrix table selects "rn,cn,F1,F2" sorted by "rn,cn". Without getRn
            // the key columns are not selected, but the sort order still uses them.
            string sortOrderBy = "";
            if (t.Style != CESEnum_TabStyle.Matrix)
            {
                if (getRn)
                {
                    mflds = "rn," + mflds;
                }
                sortOrderBy = "rn";
            }
            else
            {
                if (getRn)
                {
                    mflds = "rn,cn," + mflds;
                }
                sortOrderBy = "rn,cn";
            }
            // A non-empty orderBy replaces the default rn / rn,cn sort completely.
            if (orderBy.Length > 0)
            {
                sortOrderBy = orderBy;
            }
            IESRecordset rs = m_oLocalDba.SelectTable(t.LocalName, mflds, dbParams, sortOrderBy, "", "", false);

            // 处理矩阵中的 rs最小最大值

            if (getRn && t.Style == CESEnum_TabStyle.Matrix && !rs.eof)
            {
                // The range of cn across the matching records is read in a separate query, because
                // the main recordset is sorted by rn first and its first and last rows do not give
                // the column extremes.
                string sql = "select min(cn) as c1,max(cn) as c2 from " + t.LocalName + " where kk=? ";
                if (withmark)
                {
                    sql = sql + " and mark=? ";
                }
                // The " and mark=? " clause is appended only when withmark added the second
                // parameter, so the placeholder count always matches dbParams.
                using (IESRecordset rs2 = m_oLocalDba.ExecQuery(sql, dbParams, "", 0, 0, 0))
                {
                    if (rs2.eof)
                    {
                        return null;
                    }
                    // Both aggregates are converted with Convert.ToInt32 and written back through
                    // the ref parameters for the caller's matrix column span.
                    minCn = System.Convert.ToInt32(rs2.get_fields(0, 0));
                    maxCn = System.Convert.ToInt32(rs2.get_fields(1, 0));
                }
            }
            return rs;
        }

        // 计算清单放在一行时，/startRn 特指开始的第一列，对应的列；示例：今年3月1日起累计（元） 3月1日起登记（㎡）产权证发证（㎡）在建工程转为（㎡）自持总建筑面积（㎡）
        // endRn：           Material     GFA，        实际竣工面积       实际转固定资产建筑面积 竣工自持建筑面积（本年累计）
        // startCn=3.       Material       GFA           GFA2                 GFA3
        // 返回该区域对应的单元格区域
        private XlRng GetXlRngOnFld_(ref XlField f, CESEnum_TabStyle style, int RnNum = 0, int startRn = 1, int CnNum = 0, int startCn = 1)
        {
            // RnNum and CnNum of 0 give an end one before the start (r2 = r1 - 1), so the defaults
            // yield an empty extent along that axis.
            XlRng r = new XlRng();
            int r1, cn1, r2, cn2;
            if (style == CESEnum_TabStyle.byRow)
            {
                // startRn shifts the start along the record direction and RnNum is the count.
                // Example: Rng.r1 5, startRn 3 and RnNum 4 give rows 7..10. For byCol the same
                // arithmetic runs across columns.
                r1 = f.Rng.r1 + startRn - 1;
                r2 = r1 + RnNum - 1;
                cn1 = f.Rng.c1;
                cn2 = f.Rng.c2;
            }
            else if (style == CESEnum_TabStyle.byCol)
            {
                cn1 = f.Rng.c1 + startRn - 1;
                cn2 = cn1 + RnNum - 1;
                r1 = f.Rng.r1;
                r2 = f.Rng.r2;
            }
            else
            {
                // Matrix tables offset both axes. Example: Rng.r1 5, Rng.c1 2, startRn 3, RnNum 2,
                // startCn 4 and CnNum 3 give rows 7..8 and columns 5..7.
                r1 = f.Rng.r1 + startRn - 1;
                r2 = r1 + RnNum - 1;
                cn1 = f.Rng.c1 + startCn - 1;
                cn2 = cn1 + CnNum - 1;
            }
            // The result keeps the field's sheetId, so later GetRngInfo calls on it give the same
            // sheet.
            r.SetRng(r1, cn1, r2, cn2, f.sheetId);
            return r;
        }

        /// <summary>
        /// Writes the table's records in order, starting at slot startRn, and returns the record
        /// count, or 0 when the query finds nothing. rn and cn are not selected, so stored
        /// positions are ignored and record k goes to slot startRn + k. The steps run in this
        /// order: unmerge, resize the table, write cells, blank the leftover slots, register
        /// formulas, then re-merge.
        /// </summary>
        public int showData_n_(XlTable t, bool CallOnOpenCase = false, string flds = "", string formulaFlds = "", int startRn = 1, string lockFlds = "", string orderBy = "", bool delBlankRows = false, bool isNullLock = false, bool isUnLock = false, bool appendUpdStack = false)
        {
            int r1 = 0;
            int cn1 = 0;
            XlField oXlField = null;
            string fName = "";
            CESEnum_TabStyle Style;
            XlRng rng;
            int minCn = 0;
            int maxCn = 0;
            int recNum = 0;
            // getRn is false, so every selected column is a data field. Column index r1 lines up
            // directly with the first index of the values array.
            using (var rs = showData_getRs(ref t, flds, false, false, ref minCn, ref maxCn, orderBy))
            {
                if (rs.eof)
                {
                    return 0;
                }
                // In this method r1 runs over field column indexes and cn1 holds the field count;
                // neither is a row or column of the sheet.
                recNum = rs.rowCount;

                cn1 = rs.fieldCount;
                Style = t.Style;

                // MaxRn only grows. Example: startRn 4 and 10 records need slot 13, so a MaxRn
                // below 13 is raised to 13.
                if (t.MaxRn < (startRn + recNum - 1))
                {
                    t.MaxRn = startRn + recNum - 1;
                }
                // Merged fields are split before writing, so each record's own cell is written
                // rather than one shared block. Merges are rebuilt at the end.
                if (thisBook.Visible)
                {
                    for (r1 = 0; r1 < cn1; r1++)
                    {
                        fName = rs.get_fieldName(r1);
                        oXlField = t.Fld(fName);
                        if (oXlField != null)
                        {
                            if (oXlField.IsMerge)
                            {
                                rng = oXlField.Rng;
                                xl_UnMerge(rng, Style);
                            }
                        }
                    }
                }
                // Example: startRn 1, 12 records and t.RecNum 10 give RecsOffSet 2, so two rows
                // (byRow) or columns (otherwise) are added. Values of 0 or below leave the table
                // size alone unless delBlankRows is set.
                var RecsOffSet = (startRn + recNum - 1) - t.RecNum; // 多出的行数
                if (RecsOffSet > 0)
                {
                    int tr2 = 0;
                    // The insertion anchor is the table range's last row for byRow and its last
                    // column otherwise. It moves back by one when writing starts before the last
                    // slot and the table has more than two slots.
                    tr2 = (Style == CESEnum_TabStyle.byRow) ? t.Rng.r2 : t.Rng.c2; // 在第一行时
                    if (startRn < t.RecNum && t.RecNum > 2)
                    {
                        tr2--;
                    }

                    // The table's XML node is looked up by TabId in moTsNode and passed to
                    // ExpandForm together with the anchor and the count.
                    System.Xml.XmlElement oXN = moTsNode.SelectSingleNode("t[@i='" + t.TabId + "']") as System.Xml.XmlElement;
                    ExpandForm(Style == CESEnum_TabStyle.byRow ? "r" : "c", RecsOffSet, tr2, oXN, true, false, true);
                }
                else if (delBlankRows && RecsOffSet < 0)
                {
                    // Removes the surplus slots at the end of the first field's range. Example:
                    // that range ends at row 20 and RecsOffSet is -3, so 3 rows are deleted
                    // starting at 20 - 3 + 1 = 18, that is rows 18..20.
                    DelRC(Style == CESEnum_TabStyle.byRow ? "r" : "c", RecsOffSet * -1, (t.Style == CESEnum_TabStyle.byRow ? t.Fld(0).Rng.r2 : t.Fld(0).Rng.c2) + RecsOffSet + 1, t.Fld(0).fldId, 0, 0, 0, true);
                }

                // values is indexed [field, record], so GetValue(r1, rsIdx) reads field r1 of
                // record rsIdx.
                Array values = (Array)rs.GetRows(-1, -1, false);

                bool isFormula = false;
                bool isLock = false;
                bool bSucc = false;
                string curStrV = "";

                int shIdx = t.SheetId - 1;
                int RowIdx = 0, ColIdx = 0;
                int rwspan = 0, cnspan = 0;// merge
                // oTab is the live cell grid of the sheet, at zero-based index SheetId - 1. Cells
                // fetched from it are changed in place by ProcOneCell_.
                List<List<Models.cell>> oTab = m_oXlBookData.cells[shIdx];
                // Keys take the form "sheetId-row-col". InsertFormula splits them on '-', so the
                // format must stay in step with that method. The first value for a key is kept.
                Dictionary<string, string> insertFormulas = new Dictionary<string, string>();
                for (r1 = 0; r1 < cn1; r1++)
                {
                    // The column name is normalised with SqlHelper.GetSysFldNameIgnoreCase before
                    // the field lookup. Columns with no matching field are skipped entirely.
                    fName = SqlHelper.GetSysFldNameIgnoreCase(rs.get_fieldName(r1));
                    oXlField = t.Fld(fName);
                    if (oXlField == null)
                    {
                        continue;
                    }
                    // A field counts as a formula field only when its name is in the comma list
                    // formulaFlds. Only its non-empty values are queued as formulas.
                    isFormula = Util.ItemExists(formulaFlds, fName, ",");
                    if (lockFlds.Length > 0)
                    {
                        isLock = Pubfunc.f_itemExists(fName, lockFlds, ",");
                    }
                    else
                    {
                        isLock = false;
                    }
                    // tisUnLock is passed on only for fields that lockFlds does not lock. It is
                    // computed before the login-type rule below, so a lock forced by 填报 does not
                    // clear it.
                    bool tisUnLock = isUnLock && !isLock;
                    // Under the 填报 login type, every field whose LocType is not 泛型 is written
                    // locked.
                    if (oXlField.LocType != E_LocalType.泛型)
                    {
                        if (m_conn.loginInfo.loginType == CESEnum_LoginType.填报)
                        {
                            isLock = true;
                        }
                    }

                    // The target block starts startRn - 1 slots into the field's range and is
                    // recNum slots long, so it lines up one record per slot.
                    rng = GetXlRngOnFld_(ref oXlField, Style, RnNum: recNum, startRn: startRn, CnNum: 0, startCn: 1);
                    int rsIdx = -1;
                    // RowIdx and ColIdx receive the block's start, and rwspan and cnspan receive
                    // the bound checked in the loops below. The loop counts up RowIdx (byRow) or
                    // ColIdx (otherwise) while rsIdx keeps the matching record.
                    rng.GetRngInfo(ref RowIdx, ref ColIdx, ref rwspan, ref cnspan); // Models.cell 的 行列索引从 0 开始
                    if (t.Style == CESEnum_TabStyle.byRow)
                    {
                        for (; RowIdx <= rwspan; RowIdx++)
                        {
                            // rsIdx goes up before each cell is handled, so covered merge cells
                            // that are skipped below still use up their record.
                            rsIdx++;

                            // Date columns are turned into a fixed text form. A non-DateTime value
                            // is first parsed as text and, if that fails, read again through
                            // Util.getVal. A null value becomes an empty string.
                            if (rs.get_fieldType(r1) == CLDBCommon.ESDataTypes.adDate)
                            {
                                var datetemp = values.GetValue(r1, rsIdx);
                                if (datetemp != null && datetemp.GetType() != typeof(System.DateTime))
                                {
                                    if (DateTime.TryParse(datetemp.ToString(), out DateTime temp))
                                    {
                                        datetemp = temp;
                                    }
                                    else
                                    {
                                        datetemp = Util.getVal(rs, rsIdx, r1);
                                    }
                                }
                                if (datetemp == null)
                                {
                                    curStrV = "";
                                }
                                else
                                {
                                    // All dates are written as "yyyy/MM/dd HH:mm:ss" whatever
                                    // their source type.
                                    curStrV = ((DateTime)datetemp).ToString("yyyy/MM/dd HH:mm:ss");
                                }
                            }
                            else
                            {
                                curStrV = ConvertHelper.ToString(values.GetValue(r1, rsIdx));
                            }
                            // The formula key uses t.SheetId, not the zero-based shIdx, because
                            // InsertFormula passes the first key part on as the sheet number.
                            Models.cell c = Util.GetCell(oTab, RowIdx, ColIdx);
                            if (isFormula && !string.IsNullOrEmpty(curStrV))
                            {
                                if (!insertFormulas.ContainsKey(t.SheetId + "-" + RowIdx + "-" + ColIdx))
                                {
                                    insertFormulas.Add(t.SheetId + "-" + RowIdx + "-" + ColIdx, curStrV);
                                }
                            }
                            // Cells whose mergedR or mergedC is filled are not written. Only cells
                            // that are not covered by a merge get the value.
                            if (string.IsNullOrWhiteSpace(c.mergedR) && string.IsNullOrWhiteSpace(c.mergedC))
                            {
                                ProcOneCell_(ref bSucc, c, curStrV, oXlField, CallOnOpenCase, shIdx, RowIdx, ColIdx, isLock, false, "", 0, false, false, false, true, tisUnLock, appendUpdStack, false);
                            }
                        }
                    }
                    else
                    {
                        // Non-byRow tables, matrix included, run along columns from ColIdx, in the
                        // same way as the byRow loop runs along rows.
                        for (; ColIdx <= cnspan; ColIdx++)
                        {
                            rsIdx++;
                            if (rs.get_fieldType(r1) == CLDBCommon.ESDataTypes.adDate)
                            {
                                var datetemp = values.GetValue(r1, rsIdx);
                                if (datetemp != null && datetemp.GetType() != typeof(System.DateTime))
                                {
                                    if (DateTime.TryParse(datetemp.ToString(), out DateTime temp))
                                    {
                                        datetemp = temp;
                                    }
                                    else
                                    {
                                        datetemp = Util.getVal(rs, rsIdx, r1);
                                    }
                                }
                                if (datetemp == null)
                                {
                                    curStrV = "";
                                }
                                else
                                {
                                    curStrV = ((DateTime)datetemp).ToString("yyyy/MM/dd HH:mm:ss");
                                }
                            }
                            else
                            {
                                curStrV = ConvertHelper.ToString(values.GetValue(r1, rsIdx));
                            }
                            Models.cell c = Util.GetCell(oTab, RowIdx, ColIdx);
                            if (isFormula && !string.IsNullOrEmpty(curStrV))
                            {
                                if (!insertFormulas.ContainsKey(t.SheetId + "-" + RowIdx + "-" + ColIdx))
                                {
                                    insertFormulas.Add(t.SheetId + "-" + RowIdx + "-" + ColIdx, curStrV);
                                }
                            }
                            if (string.IsNullOrWhiteSpace(c.mergedR) && string.IsNullOrWhiteSpace(c.mergedC))
                            {
                                ProcOneCell_(ref bSucc, c, curStrV, oXlField, CallOnOpenCase, shIdx, RowIdx, ColIdx, isLock, false, "", 0, false, false, false, true, tisUnLock, appendUpdStack, false);
                            }
                        }
                    }
                    // The field's slots after the records are blanked, so the table shows the records and no more.
                    XlRng rest = oXlField.Rng.Clone();
                    // For byRow the leftover block starts on the row after the last record;
                    // otherwise it starts on the column after. Example: a field range of rows
                    // 5..20 with records written to rows 5..12 clears rows 13..20.
                    if (t.Style == CESEnum_TabStyle.byRow) rest.r1 = rng.r2 + 1; else rest.c1 = rng.c2 + 1;
                    ClearRngVal(oXlField, rest);
                }// 每个字段
                // Formulas are registered before getAutoChgByFormulors runs and before the formula
                // depth is saved, so both work on the formula map that already includes the new
                // cells.
                if (insertFormulas.Count > 0)
                {
                    InsertFormula(insertFormulas);
                    getAutoChgByFormulors(true);
                    m_oWebContentHelper.UpdFsDeepth(thisBook.kk, m_hAllFormula);
                }

                // The list of all field names of the table is used to find fields whose merging
                // depends on the one just merged.
                string[] arrFld = t.FldsList.Split(',');
                if (thisBook.Visible)
                {
                    for (r1 = 0; r1 < cn1; r1++)
                    {
                        XlRng rng2 = null;
                        XlField oXlField2 = null;
                        bool bMergeDepend = false;
                        XlField oXlField3 = null;
                        fName = rs.get_fieldName(r1);
                        oXlField = t.Fld(fName);
                        if (oXlField != null)
                        {
                            if (oXlField.IsMerge)
                            {
                                // MergeDependFld holds a number: 0 means no dependency, and any
                                // other value n names field "Fn". When that field exists, its
                                // block over the same records is passed on, so a run is also split
                                // where that field's value changes.
                                int nMergeFld = oXlField.MergeDependFld;
                                if (nMergeFld != 0)
                                {
                                    oXlField2 = t.Fld("F" + nMergeFld);
                                }
                                if (oXlField2 != null)
                                {
                                    bMergeDepend = true;
                                    rng2 = GetXlRngOnFld_(ref oXlField2, t.Style, RnNum: recNum, startRn: startRn, CnNum: 0, startCn: 1);
                                }
                                rng = oXlField.Rng;
                                xl_setMerge(rng, Style, hasMergeDepend: bMergeDepend, xlRngMerge: rng2);
                            }

                            // Each field whose MergeDependFld equals this field's fldId is
                            // unmerged and merged again against this field's full range, so its
                            // runs never cross a boundary of this field.
                            for (int i = 0; i < arrFld.Length; i++)
                            {
                                oXlField3 = t.Fld(arrFld[i]);
                                if (oXlField3.MergeDependFld == oXlField.fldId)
                                {
                                    XlRng rng3 = oXlField3.Rng;
                                    xl_UnMerge(rng3, Style);
                                    xl_setMerge(oXlField3.Rng, Style, hasMergeDepend: true, oXlField.Rng);
                                }
                            }
                        }
                    }
                }
                // The count is the number of records read, not the number of cells written,
                // because fields with no match still use up record positions.
                return recNum;
            }
        }

        /// <summary>
        /// 非矩阵模式下，拿掉横向的合并信息
        /// </summary>
        private void xl_UnMerge(XlRng xlRng, CESEnum_TabStyle flag)
        {
            // For these login types the method returns at once and leaves every existing span as
            // it is.
            if (m_conn.loginInfo.loginType == CESEnum_LoginType.文档 ||
                m_conn.loginInfo.loginType == CESEnum_LoginType.审批编辑 ||
                m_conn.loginInfo.loginType == CESEnum_LoginType.发布预览 ||
                m_conn.loginInfo.loginType == CESEnum_LoginType.定稿表 ||
                m_conn.loginInfo.loginType == CESEnum_LoginType.存档表 ||
                m_conn.loginInfo.loginType == CESEnum_LoginType.存档预览 ||
                m_conn.loginInfo.loginType == CESEnum_LoginType.绩效考核编辑预览)
            {
                // 此时没有复杂的合并，而是随着数据结构定义在，可能出现的合并
                return;
            }

            int r1 = 0, r2 = 0, c1 = 0, c2 = 0;
            // The sheet index comes from the range's sheetIdx minus one. GetRngInfo then fills sh
            // again from the range, and that value is what xl_UnMerge_Cell receives.
            int sh = xlRng.sheetIdx - 1;
            Models.cell oCell;
            List<List<Models.cell>> tab = m_oXlBookData.cells[sh];
            xlRng.GetRngInfo(ref r1, ref c1, ref r2, ref c2, ref sh);
            if (flag == CESEnum_TabStyle.byRow)
            {
                int r = r1;
                int tempR = r1;

                // byRow looks only at the range's first column. Each rowSpan anchor found there is
                // split, and the walk jumps past its whole block. Example: r1 5, r2 8, and a
                // rowSpan of 4 at row 7 gives tempR 10, so r becomes 11.
                while (r <= r2)
                {
                    if (r >= tab.Count)
                    {
                        break;
                    }

                    oCell = Util.GetCell(tab, r, c1);
                    // rowSpan is text parsed with Convert.ToInt32. A non-numeric span throws here.
                    if (!string.IsNullOrEmpty(oCell.rowSpan))
                    {
                        tempR = r + System.Convert.ToInt32(oCell.rowSpan) - 1;
                        xl_UnMerge_Cell(ref oCell, flag, sh, r, c1, ref tab);
                        r = tempR + 1;
                    }
                    else
                    {
                        r++;
                    }
                }
                // If the last split block ran past r2, the range's end is widened to tempR. In the
                // example above r2 becomes 10.
                if (tempR > r2)
                {
                    xlRng.r2 = tempR;
                }
            }
            else if (flag == CESEnum_TabStyle.byCol)
            {
                // byCol is the mirror case: it scans the first row across columns, bounded by that
                // row's length.
                int c = c1;
                int tempC = c1;
                while (c <= c2)
                {
                    if (c >= tab[r1].Count)
                    {
                        break;
                    }
                    oCell = Util.GetCell(tab, r1, c);
                    if (!string.IsNullOrEmpty(oCell.colSpan))
                    {
                        tempC = c + System.Convert.ToInt32(oCell.colSpan) - 1;
                        xl_UnMerge_Cell(ref oCell, flag, sh, r1, c, ref tab);
                        c = tempC + 1;
                    }
                    else
                    {
                        c++;
                    }
                }
                // The column end is widened in the same way when the last colSpan block reaches
                // past c2.
                if (tempC > c2)
                {
                    xlRng.c2 = tempC;
                }
            }
        }
        #endregion
        /// <summary>
        /// Gets or creates the change entry for a cell in h. A new entry is seeded with "t", "r"
        /// and "c", so repeated pushes for the same cell add to one dictionary.
        /// </summary>
        public static Dictionary<string, object> PushIn(ref Dictionary<string, Dictionary<string, object>> h, int sh, int r, int c)
        {
            // The key comes from ESCalculator.joinId, so every caller that addresses the same
            // sheet, row and column reaches the same entry.
            string k = ESCalculator.joinId(sh, r, c);
            Dictionary<string, object> h_s;
            if (h.ContainsKey(k))
            {
                h_s = h[k];
            }
            else
            {
                h_s = new Dictionary<string, object>();
                h_s.Add("t", sh);
                h_s.Add("r", r);
                h_s.Add("c", c);
                h.Add(k, h_s);
            }
            return h_s;
        }

        /// <summary>
        /// Makes a deep copy of obj as its own runtime type by writing it to JSON and reading it
        /// back with Newtonsoft.Json. Only members that the serializer handles are carried over. A
        /// null input returns null.
        /// </summary>
        public object CloneObject(object obj, int copynum = 1)
        {
            if (obj == null)
            {
                return null;
            }
            string json = JsonConvert.SerializeObject(obj);
            return JsonConvert.DeserializeObject(json, obj.GetType());
        }

        /// <summary>
        /// Records a cell's value, text and span changes in h. A span of -1 means "not written",
        /// and a span of 1 is stored as 0.
        /// </summary>
        public void PushMerge(ref Dictionary<string, Dictionary<string, object>> h, int sh, int r, int c, string v, string txt, string s = "", int rowSpan = -1, int colSpan = -1, string css = "", string mergedR = "", string mergedC = "")
        {
            Dictionary<string, object> oresult = PushIn(ref h, sh, r, c);
            // Example: rowSpan 1 is written as rowSpan 0, rowSpan -1 is not written at all, and
            // rowSpan 3 is written as 3.
            if (rowSpan == 1)
            {
                rowSpan = 0;
            }
            if (colSpan == 1)
            {
                colSpan = 0;
            }
            // v and txt are always written. s, css (stored under "xl"), mergedR and mergedC are
            // written only when not empty.
            Util.AppendProp(oresult, "v", v);
            Util.AppendProp(oresult, "txt", txt);
            if (s.Length > 0)
            {
                Util.AppendProp(oresult, "s", s);
            }

            if (rowSpan >= 0)
            {
                Util.AppendProp(oresult, "rowSpan", rowSpan);
            }
            if (colSpan >= 0)
            {
                Util.AppendProp(oresult, "colSpan", colSpan);
            }

            if (css.Length > 0)
            {
                Util.AppendProp(oresult, "xl", css);
            }
            if (!string.IsNullOrEmpty(mergedR))
            {
                Util.AppendProp(oresult, "mergedR", mergedR);
            }
            if (!string.IsNullOrEmpty(mergedC))
            {
                Util.AppendProp(oresult, "mergedC", mergedC);
            }
        }


        // 关键是调整合并信息
        private void xl_UnMerge_Cell(ref Models.cell oCellTopLeft, CESEnum_TabStyle flag, int sh, int r1, int c1, ref List<List<Models.cell>> arrTab)
        {
            // Splits one merged block along a single direction. byRow removes the vertical span
            // and gives each row its own copy of the top-left cell. byCol removes the horizontal
            // span and gives each column its own copy.
            Models.cell oCell;
            int i, j;
            // Util.IntVal is given 1 as its fallback, so a cell with no span is treated as a
            // single row or column.
            int iRwSpan = Util.IntVal(oCellTopLeft.rowSpan, 1);
            int iColSpan = Util.IntVal(oCellTopLeft.colSpan, 1);

            // The span is cleared on the anchor before cloning, so the clones made below carry no
            // span along the split direction but keep the other span.
            if (flag == CESEnum_TabStyle.byRow)
            {
                // rowSpan改造
                oCellTopLeft.rowSpan = "";
            }
            else
            {
                oCellTopLeft.colSpan = "";
            }

            // The anchor's value, text, style key and css are taken once, so every change pushed
            // for this block reports the same content.
            string v = oCellTopLeft.v;
            string txt = oCellTopLeft.txt;
            string s = oCellTopLeft.s;
            string css = oCellTopLeft.css;
            // The anchor is reported with span 0 along the split direction and -1 (not written)
            // along the other.
            if (mhResult!=null)
            {
                // css 不用改变：基本单元格的css 才对
                PushMerge(ref mhResult, sh, r1, c1, v, txt, "", flag == CESEnum_TabStyle.byRow ? 0 : -1, flag == CESEnum_TabStyle.byCol ? 0 : -1);
            }

            // For byRow the anchor row is skipped (i starts at 1), and for byCol the anchor column is
            // skipped (j starts at 1). Only the first column (byRow) or first row (byCol) of the old
            // block gets clones; the other cells only have their span and merged marks cleared.
            for (i = (flag == CESEnum_TabStyle.byRow ? 1 : 0); i < iRwSpan; i++)
            {
                // Example for byRow with rowSpan 3 and colSpan 2 at (10, 4): rows 11 and 12 of
                // column 4 get clones, each reported with colSpan 2. Every visited cell in rows
                // 11..12 and columns 4..5 has its rowSpan and mergedR cleared.
                for (j = (flag == CESEnum_TabStyle.byCol ? 1 : 0); j < iColSpan; j++)
                {
                    oCell = Util.GetCell(arrTab, r1 + i, c1 + j);
                    if (!(i == 0 && j == 0)) // 非左上角
                    {
                        if (j == 0 && flag == CESEnum_TabStyle.byRow || i == 0 && flag == CESEnum_TabStyle.byCol)
                        {
                            // Each new row or column gets its own copy through CloneObject.
                            // Sharing the anchor object would make later edits to one cell change
                            // all of them.
                            Models.cell tempCell = (Models.cell)CloneObject(oCellTopLeft);
                            Util.SetCell(arrTab, r1 + i, c1 + j, tempCell);
                            if (mhResult!=null)
                            {
                                // The span kept along the other direction is reported: colSpan for
                                // byRow and rowSpan for byCol.
                                PushMerge(ref mhResult, sh, r1 + i, c1 + j, v, txt, s, flag == CESEnum_TabStyle.byCol ? iRwSpan : -1, flag == CESEnum_TabStyle.byRow ? iColSpan : -1, css);
                            }
                        }
                    }

                    // 去除合并
                    if (flag == CESEnum_TabStyle.byRow)
                    {
                        // mergedR and mergedC mark cells covered by a merge. Clearing them lets
                        // showData_n_ write these cells again and lets xl_setMerge read their
                        // values.
                        oCell.rowSpan = "";
                        oCell.mergedR = "";
                    }
                    else
                    {
                        oCell.colSpan = "";
                        oCell.mergedC = "";
                    }
                }
            }
        }

        // 依赖关系的合并：非矩阵方式时
        public void xl_setMerge(XlRng xlRng, CESEnum_TabStyle flag, bool hasMergeDepend = false, XlRng xlRngMerge = null)
        {
            if (m_conn.loginInfo.loginType == CESEnum_LoginType.文档 ||
                m_conn.loginInfo.loginType == CESEnum_LoginType.审批编辑 ||
                m_conn.loginInfo.loginType == CESEnum_LoginType.发布预览 ||
                m_conn.loginInfo.loginType == CESEnum_LoginType.定稿表 ||
                m_conn.loginInfo.loginType == CESEnum_LoginType.存档表 ||
                m_conn.loginInfo.loginType == CESEnum_LoginType.存档预览 ||
                m_conn.loginInfo.loginType == CESEnum_LoginType.绩效考核编辑预览)
            {
                // 此时没有复杂的合并，而是随着数据结构定义在，可能出现的合并
                return;
            }

            // Finds runs of equal adjacent values along one column (byRow) or one row (byCol) and
            // merges each run of two or more with setMerge. With hasMergeDepend set, a run also
            // ends where the value in the depend range changes.
            string vBegin = "";
            string vCompare = "";
            int idxBegin, idxLast, i;
            int r1 = 0;
            int r2 = 0;
            int cn1 = 0;
            int cn2 = 0;
            // The merge block spans the range's columns cn1..cn2 for byRow, or its rows r1..r2 for
            // byCol, while runs are found only along the first column or row.
            int sh = xlRng.sheetIdx - 1;
            List<List<Models.cell>> tab = m_oXlBookData.cells[sh];
            xlRng.GetRngInfo(ref r1, ref cn1, ref r2, ref cn2, ref sh);

            string mergeV = "";
            string mergeVCompare = "";
            int mergeR1 = 0, mergeR2 = 0, mergeC1 = 0, mergeC2 = 0;

            // Only the start row and start column of the depend range are used. GetRngInfo also
            // refills sh here from the depend range.
            if (xlRngMerge != null)
            {
                xlRngMerge.GetRngInfo(ref mergeR1, ref mergeC1, ref mergeR2, ref mergeC2, ref sh);
            }

            // Example with values A, A, B, B, B on rows 10..14: row 10 opens a run without merging
            // because vBegin is still "", row 12 closes it and merges 10..11, and after the loop
            // 12..14 is merged.
            if (flag == CESEnum_TabStyle.byRow)
            {
                vBegin = "";
                vCompare = "";
                idxBegin = r1;
                idxLast = r1;
                for (i = r1; i <= r2; i++)
                {
                    if (i >= tab.Count)
                    {
                        break;
                    }

                    Models.cell oCell = Util.GetCell(tab, i, cn1);
                    // A covered cell (mergedR filled) keeps the previous vCompare, so it counts as
                    // a repeat of the value above.
                    int iMergedRowCnt = string.IsNullOrEmpty(oCell.mergedR) ? -1 : Convert.ToInt32(oCell.mergedR);
                    if (iMergedRowCnt < 0)
                    {
                        vCompare = oCell.v;
                    }

                    if (hasMergeDepend)
                    {
                        // The depend value is read in the same row, from the depend range's first
                        // column. In byCol it comes from the same column, in the depend
                        // range's first row.
                        Models.cell oCell2 = Util.GetCell(tab, i, mergeC1);
                        int iMergeDependRowCnt = string.IsNullOrEmpty(oCell2.mergedR) ? -1 : Convert.ToInt32(oCell2.mergedR);
                        if (iMergeDependRowCnt < 0)
                        {
                            mergeVCompare = oCell2.v;
                        }
                    }

                    // With a depend field, runs split where it changes. Example: B, B, B beside
                    // depend values X, Y, Y merge only the last two rows.
                    if (vCompare == vBegin && (!hasMergeDepend || (hasMergeDepend && mergeVCompare == mergeV)))
                    {
                        idxLast = i;
                    }
                    else
                    {
                        // A run is merged only when it covers at least two slots and its value is
                        // not empty, so empty blocks and single cells are never merged.
                        if (idxLast > idxBegin && !string.IsNullOrEmpty(vBegin))
                        {
                            setMergeCell(sh, idxBegin, cn1, idxLast, cn2);
                        }
                        vBegin = vCompare;
                        mergeV = mergeVCompare;
                        idxBegin = i;
                        idxLast = i;
                    }
                }
                // The last open run is merged after the loop, because no value change comes after
                // it to close it.
                if (idxLast > idxBegin && !string.IsNullOrEmpty(vCompare))
                {
                    setMergeCell(sh, idxBegin, cn1, idxLast, cn2);
                }
            }
            else if (flag == CESEnum_TabStyle.byCol)
            {
                // The byCol pass works in the same way along row r1, bounded by that row's length.
                // The depend value is read in the same column from the depend range's first row.
                vBegin = "";
                vCompare = "";
                idxBegin = cn1;
                idxLast = cn1;
                for (i = cn1; i <= cn2; i++)
                {
                    if (i >= tab[r1].Count)
                    {
                        break;
                    }

                    Models.cell oCell = Util.GetCell(tab, r1, i);
                    int iMergedColCnt = string.IsNullOrEmpty(oCell.mergedC) ? -1 : Convert.ToInt32(oCell.mergedC);
                    if (iMergedColCnt < 0)
                    {
                        vCompare = oCell.v;
                    }
                    if (hasMergeDepend)
                    {
                        Models.cell oCell2 = Util.GetCell(tab, mergeR1, i);
                        int iMergeDependColCnt = string.IsNullOrEmpty(oCell2.mergedC) ? -1 : Convert.ToInt32(oCell2.mergedC);
                        if (iMergeDependColCnt < 0)
                        {
                            mergeVCompare = oCell2.v;
                        }
                    }

                    // Matching here uses string.Compare on values and on depend values, and a
                    // result of 0 continues the run.
                    if (string.Compare(vCompare, vBegin) == 0 && (!hasMergeDepend || (hasMergeDepend && string.Compare(mergeVCompare, mergeV) == 0)))
                    {
                        idxLast = i;
                    }
                    else
                    {
                        if (idxLast > idxBegin && !string.IsNullOrEmpty(vBegin))
                        {
                            setMergeCell(sh, r1, idxBegin, r2, idxLast);
                        }
                        vBegin = vCompare;
                        mergeV = mergeVCompare;
                        idxBegin = i;
                        idxLast = i;
                    }
                }
                // The trailing run is merged over rows r1..r2 from idxBegin to idxLast, under the
                // same two-slot and non-empty rules.
                if (idxLast > idxBegin && !string.IsNullOrEmpty(vCompare))
                {
                    setMergeCell(sh, r1, idxBegin, r2, idxLast);
                }
            }
        }
        #region 处理文档打开时，装载数据行为

        // 虽然是行不一样的情况，但是所处的列不可能只是一个列
        // 简化起见：假如一列中有多个单元格数据，要求是所有单元格都是 唯一主键行或者 都是非唯一主键行 ；
        // 需要注意的当然还可以同一行，对应多个单元格，那就必须应用范围（A1：C1）
        public void showData_match(XlTable t, bool CallOnOpenCase = false, string flds = "", bool withmark = false, string formulaFlds = "", string lockFlds = "", bool isCleared = false, bool isNullLock = false, bool isUnLock = false, bool appendUpdStack = false)
        {
            // Places each record at the slot given by its stored rn (and cn for matrix tables)
            // instead of in order. Records can leave gaps. Unlike showData_n_, the table is not
            // resized, leftover slots are not blanked, and covered merge cells are not skipped.
            int minCn = 0;
            int maxCn = 0;
            string fName = "";
            // getRn is true and orderBy is empty, so rows come sorted by rn (then cn), with rn at
            // column 0 and, for matrix tables, cn at column 1.
            using (IESRecordset rs = showData_getRs(ref t, flds, withmark, true, ref minCn, ref maxCn, ""))
            {
                if (rs.eof)
                {
                    return;
                }

                // fldFrom skips the key columns: 1 (rn) normally, or 2 (rn and cn) for matrix
                // tables.
                int fldFrom = (t.Style == CESEnum_TabStyle.Matrix) ? 2 : 1; // 第一个字段是否从第3个字段开始
                Array values = (Array)rs.GetRows(-1, -1, false);

                XlRng rng;
                CESEnum_TabStyle Style = t.Style;
                int r1 = 0;
                int r2 = 0;
                int RecordCounter = 0;
                int CurrentDbRecStart = 0;
                int i = 0;
                RecordCounter = rs.rowCount;
                // The first rn sets the start slot, and an rn of 0 is treated as 1.
                r1 = Convert.ToInt32(values.GetValue(0, 0));
                if (r1 == 0)
                {
                    r1 = 1;
                }
                // r2 holds the slot count from the first rn to the last. Example: rn values 3, 5
                // and 9 give r1 3 and r2 9 - 3 + 1 = 7.
                r2 = Convert.ToInt32(values.GetValue(0, RecordCounter - 1)) - Convert.ToInt32(values.GetValue(0, 0)) + 1;
                // For matrix tables the column extent comes from showData_getRs: the start is
                // minCn and the count is maxCn - minCn + 1 (held in CurrentDbRecStart). Example:
                // cn 2..6 gives 5 columns from column 2.
                if (Style == CESEnum_TabStyle.Matrix)
                {
                    i = minCn;
                    CurrentDbRecStart = maxCn - minCn + 1;
                }
                else
                {
                    CurrentDbRecStart = 1;
                }
                int rr = 0;
                int cc = 0;

                int shIdx = t.SheetId - 1;
                List<List<Models.cell>> oTab = m_oXlBookData.cells[shIdx];
                Models.cell c;
                // dim is the number of records, because the second dimension of values indexes
                // records.
                int dim = values.GetLength(1);
                bool bSucc = false;
                Dictionary<string, string> insertFormulas = new Dictionary<string, string>();
                for (int j = fldFrom; j < rs.fieldCount; j++)
                {
                    fName = SqlHelper.GetSysFldNameIgnoreCase(rs.get_fieldName(j));
                    XlField tp_fld = t.Fld(fName);
                    if (tp_fld == null)
                    {
                        continue;
                    }
                    bool IsFormul = Pubfunc.f_itemExists(fName, formulaFlds, ",");
                    bool isLock = false;
                    if (lockFlds.Length > 0)
                    {
                        isLock = Pubfunc.f_itemExists(fName, lockFlds, ",");
                    }
                    else
                    {
                        isLock = false;
                    }

                    bool tisUnLock = isUnLock && !isLock;

                    // This block covers the slots from the first rn to the last. It is used only
                    // for unmerging and merging; each cell is written at its own computed
                    // position.
                    rng = GetXlRngOnFld_(ref tp_fld, Style, RnNum: r2, startRn: r1, CnNum: CurrentDbRecStart, startCn: i);
                    if (tp_fld.IsMerge && thisBook.Visible)
                    {
                        xl_UnMerge(rng, Style);
                    }
                    // Every record is written, including empty values, which become empty strings.
                    for (int reccount = 0; reccount < dim; reccount++)
                    {
                        object objV = values.GetValue(j, reccount);
                        string strV = objV == null ? string.Empty : objV.ToString();
                        // compute rr,cc for this recording
                        if (Style == CESEnum_TabStyle.byRow)
                        {
                            // An rn of 1 maps to the field's first row. Example: Rng.r1 10 and rn
                            // 4 give row 13.
                            rr = Convert.ToInt32(values.GetValue(0, reccount)) + tp_fld.Rng.r1 - 1;
                            cc = tp_fld.Rng.c1;
                        }
                        else if (Style == CESEnum_TabStyle.byCol)
                        {
                            // byCol maps rn onto columns in the same way: column = rn + Rng.c1 -
                            // 1.
                            rr = tp_fld.Rng.r1;
                            cc = Convert.ToInt32(values.GetValue(0, reccount)) + tp_fld.Rng.c1 - 1;
                        }
                        else
                        {
                            // Matrix tables use both keys. Example: Rng.r1 10, Rng.c1 3, rn 4 and
                            // cn 2 give row 13, column 4.
                            rr = Convert.ToInt32(values.GetValue(0, reccount)) + tp_fld.Rng.r1 - 1;
                            cc = Convert.ToInt32(values.GetValue(1, reccount)) + tp_fld.Rng.c1 - 1;
                        }
                        // Cells are fetched from the live sheet grid and written whether or not
                        // they are covered by a merge.
                        c = Util.GetCell(oTab, rr, cc);

                        // As in showData_n_, formula keys use t.SheetId, and only the first
                        // non-empty value for a cell is kept.
                        if (IsFormul && !string.IsNullOrEmpty(strV))
                        {
                            if (!insertFormulas.ContainsKey(t.SheetId + "-" + rr + "-" + cc))
                            {
                                insertFormulas.Add(t.SheetId + "-" + rr + "-" + cc, strV);
                            }
                        }

                        ProcOneCell_(ref bSucc, c, strV, tp_fld, CallOnOpenCase, shIdx, rr, cc, isLock, false, "", 0, false, false, false, true, tisUnLock, appendUpdStack, false);
                    }
                    // 创建时 appendUpdStack = false, 否则栈会出现 gl|F17|_|188|P2  数据被改变的情况
                    if (tp_fld.IsMerge && thisBook.Visible)
                    {
                        // The depend field "Fn" is looked up from MergeDependFld only when that
                        // number is not 0.
                        bool bMergeDepend = false; //有依赖性的情况
                        XlField tp_fld2 = null;
                        XlRng rng2 = null;
                        int nMergeFld = tp_fld.MergeDependFld;
                        if (nMergeFld != 0)
                        {
                            tp_fld2 = t.Fld("F" + nMergeFld);
                        }
                        if (tp_fld2 != null)
                        {
                            bMergeDepend = true;
                            // The depend field's block is built with the default offsets;
                            // xl_setMerge uses only its start row and start column.
                            rng2 = GetXlRngOnFld_(ref tp_fld2, t.Style);
                        }
                        // Runs are merged over the rn span unmerged above, so they match the
                        // records just written.
                        xl_setMerge(rng, Style, bMergeDepend, rng2);
                        // 该各字段的依赖性处理
                        foreach (XlField tp_fld3 in t.Flds)
                        {
                            // Hidden fields are skipped. Each visible field that depends on this
                            // one is unmerged and merged again against this field's full range.
                            if (!tp_fld3.isHidden && tp_fld.IsMerge && tp_fld3.MergeDependFld == tp_fld.fldId)
                            {
                                XlRng rng3 = tp_fld3.Rng;
                                xl_UnMerge(rng3, Style);
                                xl_setMerge(tp_fld3.Rng, Style, true, tp_fld.Rng);//对于依赖增加一个参数，依赖列的定位信息
                            }
                        }
                    }
                }

                // As in showData_n_, formulas are registered before dependent cells are worked out
                // and before the depth is saved.
                if (insertFormulas.Count > 0)
                {
                    InsertFormula(insertFormulas);
                    getAutoChgByFormulors(true);
                    m_oWebContentHelper.UpdFsDeepth(thisBook.kk, m_hAllFormula);
                }
            }
        }
        #endregion

        #region 生成公式定义
        /// <summary>
        /// 插入公式
        /// </summary>
        // insertFormulas 插入的公式单元格key，公式内容
        private void InsertFormula(Dictionary<string, string> insertFormulas)
        {
            // Each key is parsed into sheet, row and column. A malformed key makes int.Parse
            // throw. Cells for which moCalculator.InsertFormula returns null are left out.
            List<ESWebFormula> insertFormulaList = new List<ESWebFormula>();
            foreach (var k in insertFormulas.Keys)
            {
                var keys = k.Split('-');
                var item = moCalculator.InsertFormula(insertFormulas[k], int.Parse(keys[0]), int.Parse(keys[1]), int.Parse(keys[2]));
                if (item != null)
                {
                    insertFormulaList.Add(item);
                }
            }
            if (insertFormulaList.Count > 0)
            {
                // New formulas are stored through m_oWebContentHelper before the in-memory maps
                // are updated.
                m_oWebContentHelper.InsertFormula(thisBook.kk, insertFormulaList);
                foreach (var it in insertFormulaList)
                {
                    // Both maps are upserted by formula id, so an existing entry for the same id
                    // is replaced and not duplicated.
                    if (m_hAllFormula.ContainsKey(it.id))
                    {
                        m_hAllFormula[it.id] = it;
                    }
                    else
                    {
                        m_hAllFormula.Add(it.id, it);
                    }

                    if (m_hFormulaCells.ContainsKey(it.id))
                    {
                        m_hFormulaCells[it.id] = it;
                    }
                    else
                    {
                        m_hFormulaCells.Add(it.id, it);
                    }
                }

                // Dependent cells are found only after every new formula is in m_hAllFormula, so
                // dependencies between the new formulas themselves are seen.
                foreach (var it in insertFormulaList)
                {
                    moCalculator.getNeedCalCellsByParam(it.sh, it.r, it.c, m_hAllFormula, ref m_hFormulaCells);
                }

                // The current TpXml is copied onto moBaseBook's book, so it reflects the formula
                // changes made here.
                moBaseBook.thisBook.TpXml = TpXml;
            }
        }
        #endregion

        /// <summary>
        /// 获取单元格区域尺寸
        /// </summary>
        private Size GetCellSize(int sh, int r1, int c1, int r2 = 0, int c2 = 0)
        {
            // An end of 0 means a single cell. Example: r1 3 with r2 0 measures only row 3.
            if (r2 == 0)
            {
                r2 = r1;
            }
            if (c2 == 0)
            {
                c2 = c1;
            }

            // 如果要计算r1.c1,r2.c2形成的区域的尺寸，那么考虑所有该区域内的单元格定义的行高、列宽 sh-1索引
            sheet currSheet = m_oXlBookData.sheets[sh - 1];

            // Rows and columns are one-based here, while the height and width entries use
            // zero-based bounds, hence i - 1 and j - 1. Example: rows 3..4 add the heights for
            // indexes 2 and 3.
            double w = 0, h = 0;
            for (int i = r1; i <= r2; i++)
            {
                // 第几行
                RowHeight oRowH = currSheet.rowsHeight.Where(it => it.r1 <= i - 1 && it.r2 >= i - 1).FirstOrDefault();
                // A row not covered by any entry adds the sheet's default rowHeight. Only the
                // first matching entry counts.
                if (oRowH == null)
                {
                    h += currSheet.rowHeight;
                }
                else
                {
                    h += oRowH.height;
                }
            }
            // Column widths are summed in the same way, with the sheet's default colWidth for
            // columns not covered by any entry.
            for (int j = c1; j <= c2; j++)
            {
                // 第几列
                ColWidth oColW = currSheet.colsWidth.Where(it => it.c1 <= j - 1 && it.c2 >= j - 1).FirstOrDefault();
                if (oColW == null)
                {
                    w += currSheet.colWidth;
                }
                else
                {
                    w += oColW.width;
                }
            }

            // The sums are cut down to whole numbers by the int cast when the Size is built.
            return new Size { Width = (int)w, Height = (int)h };
        }

    }
}
