/*
 * Edits the in-memory cell arrays of a web workbook and the matching table template when
 * data-table records are added, moved or deleted, and builds the book's rule lists. Row and column
 * expansion clone a base line and renumber its merge offsets. DelRC bounds a deletion to the
 * table, removes the records from the template XML first, then from the cell arrays through
 * delRowInArrV or delColInArrV. It then blanks any kept edge records, restores merges and
 * recalculates dependent formulas. ClearRngVal clears field cells and removes picture or file rows
 * from the local database, and UpdateArrV writes posted cell values back into the arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESBase;
using System.Xml;
using VeltaTra;
using CLDBCommon;
using System.Xml.Linq;
using System.IO;
using EsWeb.Models;
using System.Text.RegularExpressions;


namespace EsWeb.Utility.ESWebCore
{
    // <Summary>
    // 扩展应用程序类ESXlApplicationExt之「WebBook数据访问」
    // </Summary>
    public partial class WebBookRepo : ESBaseObj
    {
        /// <summary>
        /// Rule operation codes, matched as tokens against a rule's comma-separated Op string
        /// through Util.HasIntersection. Some codes share a value: 0 for manual query and
        /// after-created, and 4 for read-only-opened and manual update.
        /// </summary>
        private const int RuleOpQryManual = 0;
        private const int RuleOpAfterCreated = 0;
        private const int RuleOpBeforeSave = 1;
        private const int RuleOpBeforeInit = 2;
        private const int RuleOpAfterOpened = 3;
        private const int RuleOpReadOnlyOpened = 4;
        private const int RuleOpUpdManual = 4;
        private const int RuleOpPreSaveNew = 5;
        private const int RuleOpWiTempSaved = 6;
        private const int RuleOpPreSave = 7;
        private const int RuleOpInterval = 8;

        /// <summary>
        /// 数据表进行行扩展
        /// </summary>
        /// <param name="arrTab">数组表</param>
        /// <param name="baseRC">起始行</param>
        /// <param name="insertNum">追加行</param>
        /// <param name="insertBlankRow">是否插入空白行</param>
        private void expandArrV0_R(List<List<cell>> arrTab, int baseRC, int insertNum, bool insertBlankRow = true)
        {
            //获得起始行
            var oXlRow = Util.GetRow(arrTab, baseRC);

            // Merge fixes and blanking below are applied to oSrcRow, which is then cloned once for
            // each inserted row.
            var oSrcRow = Util.Clone(oXlRow);

            //处理起始行的合并格
            string processedCols = "";
            // Columns are numbered from 1 here. processedCols is passed by ref to
            // expandArrV0_setMergeR, and a column already listed in it is not handed over again.
            for (int c = 1; c <= oSrcRow.Count; c++)
            {
                var src = Util.GetCell(oSrcRow, c);
                if (!Pubfunc.f_itemExists(c.ToString(), processedCols, ","))
                {
                    // Only cells that start a vertical merge (rowSpan) or lie inside one (mergedR)
                    // need merge handling.
                    if (!string.IsNullOrEmpty(src.rowSpan) || !string.IsNullOrEmpty(src.mergedR))
                    {
                        expandArrV0_setMergeR(src, arrTab, oXlRow, oSrcRow, ref processedCols, baseRC, c, insertNum);
                    }
                }
                //新增行除了格式和规则保留以外，其他的都默认清空
                if (insertBlankRow)
                {
                    // Blanking runs for every column, merged or not, so new rows keep format and
                    // rules but carry no value, text, source or format pattern.
                    if (!string.IsNullOrEmpty(src.v)) src.v = "";
                    if (!string.IsNullOrEmpty(src.txt)) src.txt = "";
                    src.src = null;
                    // A cell locked to cantEdit gets back the style saved in sOld, which
                    // UpdateArrV stores when a post lowers a style, so new rows are editable
                    // again.
                    if (!string.IsNullOrEmpty(src.sOld) && src.s == Util.Val(editStyle.cantEdit)) { src.s = src.sOld; }
                    src.fp = "";
                }
            }
            //插入新行
            int at = baseRC;
            // New rows go directly below the base row.
            at++;

            // Each copy is inserted at the same position, counting down, so the copy made with i
            // ends up i rows below the base. With insertNum 3, i=3 goes in first and is pushed
            // down by i=2 and then i=1.
            for (int i = insertNum; i > 0; i--)
            {
                var newRow = Util.Clone(oSrcRow);
                foreach (var cc in processedCols.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(it => Util.GetCell(newRow, int.Parse(it))))
                {
                    // For each column listed in processedCols, the copy's merge offset grows with
                    // its distance from the base row. If the template holds mergedR "2", the three
                    // new rows get 3, 4 and 5. The value must parse as an integer.
                    cc.mergedR = (int.Parse(cc.mergedR) + i).ToString();
                }
                Util.InsertRow(arrTab, at, newRow);
            }
        }

        /// <summary>
        /// Column counterpart of expandArrV0_R: in every row the cell at baseRC is cloned and
        /// insertNum copies are inserted right after it.
        /// </summary>
        private void expandArrV0_C(List<List<cell>> arrTab, int baseRC, int insertNum, bool insertBlankRow = true)
        {
            //插入列
            int at = baseRC;
            at++;

            string procrssedRows = "";
            // rc is the 0-based index of the current row, handed to expandArrV0_setMergeC.
            int rc = 0;
            bool isTabC = false;
            foreach (var row in arrTab)
            {
                isTabC = false;
                var src = Util.Clone(Util.GetCell(row, baseRC));
                if (!string.IsNullOrEmpty(src.colSpan) || !string.IsNullOrEmpty(src.mergedC) || !string.IsNullOrEmpty(src.mergedR))
                {
                    // Only when expandArrV0_setMergeC returns true do the copies in this row get
                    // their mergedC offsets increased.
                    isTabC = expandArrV0_setMergeC(src, arrTab, row, ref procrssedRows, rc, baseRC, insertNum);
                }
                if (insertBlankRow)
                {
                    src.v = "";
                    src.txt = "";
                    src.src = null;
                    // Unlike the row version, sOld is tested only for null here.
                    if (src.sOld != null && src.s == Util.Val(editStyle.cantEdit)) { src.s = src.sOld; }
                    src.fp = "";
                }

                // The same countdown as in row expansion: the copy made with i lands i columns
                // after baseRC, and its mergedC is the template's offset (0 if empty) plus i.
                for (int i = insertNum; i >= 1; i--)
                {
                    var col = Util.Clone(src);
                    if (isTabC)
                    {
                        col.mergedC = (Util.IntVal(col.mergedC, 0) + i).ToString();
                    }

                    Util.InsertCell(row, at, col);
                }
                rc++;
            }//end foreach
        }

        /// <summary>
        /// from and to are 1-based. A copy of row from is inserted after row to, and then the entry
        /// at 0-based index from-1 is removed.
        /// </summary>
        private void MoveArrV0_R(List<List<cell>> arrTab, int from, int to)
        {
            var row = Util.Clone(Util.GetRow(arrTab, from));
            Util.InsertRow(arrTab, to + 1, row);
            arrTab.RemoveAt(from - 1);

        }


        //
        // 摘要:
        //     数据表行删除处理
        public void DelRC(string insertFlag, int delNum, int baseRc = 0, int fldId = 0, int sh = 0, int r = 0, int c = 0, bool unMergeDone = false)
        {
            XmlElement el;
            XlTable Parent;
            int attributeInt4;
            int tpDelNum;
            bool unMergeRow;
            // With no field id, the field is found from the clicked cell: sh, r and c are 0-based
            // and are turned into 1-based XPath values. In the other branch sh is derived back to
            // 0-based from the table element.
            if (fldId == 0)
            {
                var xpath = string.Format("t/f[@sh='{0}' and @r1<={1} and {1}<=@r2 and @c1<={2} and {2}<=@c2 ]", sh + 1, r + 1, c + 1);
                XmlNode node = moTsNode.SelectSingleNode(xpath);
                el = (XmlElement)node.ParentNode;
                fldId = Util.GetAttributeInt(node, "i");
            }
            else
            {
                var xpath = "t/f[@i=" + fldId.ToString() + "]";
                XmlNode node = moTsNode.SelectSingleNode(xpath);
                el = (XmlElement)node.ParentNode;
                sh = Util.GetAttributeInt(el, "sh") - 1;
            }


            Parent = m_oTabs.GetFld(fldId).Parent;
            // insertFlag is "r" or "c" and picks the r1/r2 or c1/c2 bounds of the table element,
            // so the same code deletes rows or columns.
            int attributeInt = Util.GetAttributeInt(el, insertFlag + "1");
            int attributeInt2 = Util.GetAttributeInt(el, insertFlag + "2");
            // Vertical tables take their record bounds from their field marked hm=0, not from the
            // table element.
            if (el.GetAttribute("s") == Util.Val(CESEnum_TabStyle.Vertical))
            {
                int attributeInt3 = Util.GetAttributeInt(el.SelectSingleNode("f[@hm=0]"), insertFlag + "1");
                attributeInt4 = Util.GetAttributeInt(el.SelectSingleNode("f[@hm=0]"), insertFlag + "2");
                attributeInt = attributeInt3;
                attributeInt2 = attributeInt4;
            }

            // The start is raised to the first record, and the count is cut so the deletion ends
            // at the last record.
            if (baseRc < attributeInt)
            {
                baseRc = attributeInt;
            }

            if (attributeInt2 - baseRc + 1 < delNum)
            {
                delNum = attributeInt2 - baseRc + 1;
            }

            unMergeRow = false;
            // A table spanning exactly two records skips the template change and the unmerge; arrDelNum
            // is then 0, so its rows are only blanked.
            if (attributeInt2 - attributeInt + 1 != 2)
            {
                // attributeInt4 is the start position used for the template change. Because the
                // first record is kept in the template, a start on it moves to the second record
                // and trims the count. Example: r1=5, r2=10, baseRc=5, delNum=6 gives start 6 and
                // count 5.
                attributeInt4 = baseRc;
                tpDelNum = delNum;
                if (attributeInt4 == attributeInt)
                {
                    attributeInt4++;
                    if (attributeInt2 - attributeInt4 + 1 < tpDelNum)
                    {
                        tpDelNum = attributeInt2 - attributeInt4 + 1;
                    }
                }

                // When the range reaches the last record, a start on the second record drops one
                // from the count, and any other start moves back one line. In the example the
                // count becomes 4, matching arrDelNum. With baseRc=8 and delNum=3 the start
                // becomes 7 and the count stays 3.
                if (attributeInt2 - attributeInt4 + 1 == tpDelNum)
                {
                    if (attributeInt4 == attributeInt + 1)
                    {
                        tpDelNum--;
                    }
                    else
                    {
                        attributeInt4--;
                    }
                }

                // A caller that has already unmerged passes unMergeDone to skip this block. For a
                // cross table, the row or column part is looked up by name, with suffix 1 for rows
                // and 2 for columns.
                if (!unMergeDone)
                {
                    if (Parent.IsCross)
                    {
                        Parent = m_oTabs.GetByName("T" + el.GetAttribute("i") + "_" + (((insertFlag == "r")) ? "1" : "2"));
                    }

                    if (Parent == null)
                    {
                        throw new Exception("数据表T" + el.GetAttribute("i") + "不存在");
                    }

                    // Every merged field of the table is unmerged before records are removed.
                    // unMergeRow records this so the merges are rebuilt after the cell arrays
                    // change.
                    foreach (XlField item in Parent.Flds.Where((it) => it.IsMerge))
                    {
                        xl_UnMerge(item.Rng, Parent.Style);
                        unMergeRow = true;
                    }
                }

                string alertInfo = "";
                // The template XML is changed on a copy with a negative count, then reloaded as
                // the template root, and formula depths are updated for the new layout.
                var xmlTextAfterExpend = TpXml;
                //部分还原
                m_oWebContentHelper.ExpandTableForWeb(thisBook.kk, ref xmlTextAfterExpend, Parent.TabId, ref alertInfo, ref thisBook.PrintProp, -tpDelNum, insertFlag, ref attributeInt4, baseRc, belowLastRow: false);
                LoadTpRoot(xmlTextAfterExpend);
                m_oWebContentHelper.UpdFsDeepth(thisBook.kk, m_hAllFormula);
            }

            int delStart = baseRc;
            // At most all but two records are removed from the cell arrays, so a table always
            // keeps two lines. Example: r1=5, r2=10, baseRc=5, delNum=6 gives arrDelNum=4; rows 5 to 8
            // go, and old rows 9 and 10 move up to 5 and 6.
            int arrDelNum = Math.Min(delNum, attributeInt2 - attributeInt + 1 - 2);
            int firstBlankRc = 0;
            int lastBlankRc = 0;
            // When the request starts at the first record and was cut short by the two-line floor,
            // the first record is blanked instead of removed. In the example above, firstBlankRc=5.
            if (delStart == attributeInt && arrDelNum < delNum)
            {
                firstBlankRc = attributeInt;
            }

            // When the request reaches the last record and starts on the first or second line, the
            // record left last after deletion is blanked too. In the example, lastBlankRc=10-4=6, so both
            // surviving lines end up empty.
            if (baseRc + delNum - 1 >= attributeInt2 && delStart <= attributeInt + 1)
            {
                lastBlankRc = attributeInt2 - arrDelNum;
            }

            try
            {
                if (insertFlag == "r")
                {
                    // sh is 0-based and indexes the cell arrays. delStart is the 1-based first
                    // record, and the array methods remove from index delStart-1.
                    delRowInArrV(sh, delStart, arrDelNum);
                }
                else
                {
                    delColInArrV(sh, delStart, arrDelNum);
                }

                if (firstBlankRc > 0 || lastBlankRc > 0)
                {
                    List<int> list = new List<int>();
                    if (firstBlankRc > 0)
                    {
                        list.Add(firstBlankRc);
                    }

                    if (lastBlankRc > 0)
                    {
                        list.Add(lastBlankRc);
                    }

                    // The surviving edge records selected above are emptied field by field.
                    clearRow(Parent, list);
                }

                if (unMergeRow)
                {
                    foreach (XlField item2 in Parent.Flds)
                    {
                        if (item2.IsMerge)
                        {
                            // Merges are rebuilt only for merged fields, and only when the unmerge
                            // above ran.
                            xl_setMergeByMergeDepend(item2);
                        }
                    }

                    unMergeRow = false;
                }

                //触发计算关联公式
                int sheetId = Util.GetAttributeInt(el, "sh");
                calFormulasOnExpened(isInsert: false, insertFlag, delStart, arrDelNum, sheetId);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }



        /// <summary>
        /// Reads a field's bounds from the table-set node. The sheet index comes from the parent
        /// table element and is 1-based, as ClearRngVal expects.
        /// </summary>
        public XlRng GetFldRng(int fldId)
        {
            XmlNode node = moTsNode.SelectSingleNode("t/f[@i=" + fldId.ToString() + "]");


            return new XlRng
            {
                r1 = Util.GetAttributeInt(node, "r1"),
                c1 = Util.GetAttributeInt(node, "c1"),
                r2 = Util.GetAttributeInt(node, "r2"),
                c2 = Util.GetAttributeInt(node, "c2"),
                sheetIdx = Util.GetAttributeInt(node.ParentNode, "sh")
            };


        }

        /// <summary>
        /// Reads a whole table's bounds from the template root. Here the sheet index is the table
        /// element's own sh attribute.
        /// </summary>
        public XlRng GetTabRng(int tabId)
        {
            XmlNode node = moTpRoot.SelectSingleNode("ts/t[@i=" + tabId.ToString() + "]");


            return new XlRng
            {
                r1 = Util.GetAttributeInt(node, "r1"),
                c1 = Util.GetAttributeInt(node, "c1"),
                r2 = Util.GetAttributeInt(node, "r2"),
                c2 = Util.GetAttributeInt(node, "c2"),
                sheetIdx = Util.GetAttributeInt(node, "sh")
            };


        }



        /// <summary>
        /// </summary>
        /// <param name="tab">数据表</param>
        /// <param name="rowLst">行号集合</param>
        private void clearRow(XlTable tab, List<int> rowLst)
        {
            // Each field's range is copied and collapsed to one line per listed number: a row for
            // horizontal tables, otherwise a column. So the list holds column numbers for tables
            // that are not horizontal.
            foreach (XlField fld in tab.Flds)
            {
                XlRng rng = fld.Rng.Clone();
                //遍历删除行
                foreach (int row in rowLst)
                {
                    if (tab.Style == CESEnum_TabStyle.Horizontal)
                    {
                        rng.r1 = row;
                        rng.r2 = row;
                    }
                    else
                    {
                        rng.c1 = row;
                        rng.c2 = row;
                    }

                    ClearRngVal(fld, rng);

                }
            }

        }

        /// <summary>
        /// </summary>
        /// <param name="clearVal">是否清除值</param>
        /// <param name="clearDD">是否清除数据日期</param>
        public bool ClearRngVal(XlField f, XlRng xlRng, bool unlockRng = false, bool clearVal = true, bool clearDD = false)
        {
            bool clr = false;

            CESEnum_BaseType bt = f.BaseType;

            var oPics = new List<Tuple<string, int, int>>(); //被清除的图片

            // xlRng uses 1-based sheet, row and column numbers. They are shifted to the 0-based
            // cell arrays here and at the cell lookup.
            int sheetId = xlRng.sheetIdx - 1;

            var cells = m_oXlBookData.cells[sheetId];

            for (int r = xlRng.r1; r <= xlRng.r2; r++)
            {
                for (int c = xlRng.c1; c <= xlRng.c2; c++)
                {
                    var cell = cells[r - 1][c - 1];
                    // Cells that lie inside a merge (mergedR or mergedC set) are skipped, so only
                    // merge origins and plain cells are changed.
                    if (string.IsNullOrEmpty(cell.mergedR) && string.IsNullOrEmpty(cell.mergedC))
                    {
                        string cellValue = cell.v;
                        // ProcOneCell_ is called only when there is a value to clear, a range to
                        // unlock or a data date to clear. Cells that are already empty are left
                        // alone when only clearVal is set.
                        if ((clearVal && !string.IsNullOrEmpty(cellValue)) || unlockRng || clearDD)
                        {
                            if (clearVal && !string.IsNullOrEmpty(cellValue))
                            {
                                clr = true;
                                if (bt == CESEnum_BaseType.Pic || bt == CESEnum_BaseType.File)
                                {
                                    // For picture and file fields, the cell value and its position
                                    // are kept so the stored record can be removed after the loop.
                                    oPics.Add(new Tuple<string, int, int>(cellValue, r, c));
                                }
                                cellValue = "";
                                if (!string.IsNullOrEmpty(cell.src)) cell.src = null;
                            }

                            ProcOneCell_(
                                ref clr, cell, cellValue, f,
                                false, sheetId, r, c, false, false, "", 0,
                                unlockRng, clearDD
                                );
                        }
                    }
                }
            }

            if (bt == CESEnum_BaseType.Pic || bt == CESEnum_BaseType.File)
            {
                if (oPics.Count > 0)
                {
                    // Picture records live in case_pic and file records in case_link. Each row is
                    // deleted by book key, name, row and column, and the parameter object is
                    // cleared so it can be reused for the next one.
                    string tbl = bt == CESEnum_BaseType.Pic ? "case_pic" : "case_link";
                    var oPrams = new CLDBCommon.cESParams();
                    foreach (var pic in oPics)
                    {
                        oPrams.SetText(0, "kk", thisBook.kk);
                        oPrams.SetText(1, "name", pic.Item1);
                        oPrams.SetInt(2, "r", pic.Item2);
                        oPrams.SetInt(3, "c", pic.Item3);

                        m_oLocalDba.DeleteTable(tbl, oPrams);
                        oPrams.Clear();
                    }
                }
            }
            return clr;

        }


        /// <summary>
        /// 从XML数据表删除指定行。
        /// because在分析关联影响实体时，要求在XML内的数据表删除相应的行，这样会引起显示内容的改变。
        /// </summary>
        /// <param name="sh">工作表号</param>
        /// <param name="baseRC">起始行号</param>
        /// <param name="delNum">删除的行数</param>
        private void delRowInArrV(int sh, int baseRC, int delNum)
        {
            // sh is 0-based and baseRC is the 1-based first deleted row, so baseRC-1 is the array
            // index of the first deleted row.
            var sheetCellsArr = m_oXlBookData.cells[sh];

            // A positive rngMergedRowMinC1 gates both scans. The column bounds are used directly
            // as list indexes.
            int sheetMergedRowMinC1 = m_oXlBookData.sheets[sh].rngMergedRowMinC1;
            int sheetMergedRowMaxC2 = m_oXlBookData.sheets[sh].rngMergedRowMaxC2;
            cell srcCell;

            //1、获得删除行，在区域上边界上纵向与删除行交界的合并单元格
            List<int> skipCols = new List<int>();
            List<int> bottomSkipCols = new List<int>();
            // Step one checks cells of the first deleted row that start a vertical merge or lie
            // inside one. For a cell inside a merge, the origin is found mergedR rows above, and
            // the cell is skipped when that merge ends before index baseRC.
            if (baseRC - 1 >= 0 && sheetMergedRowMinC1 > 0)
            {
                var rowBefore = sheetCellsArr[baseRC - 1];
                for (int i = sheetMergedRowMinC1; i <= sheetMergedRowMaxC2; i++)
                {
                    if (skipCols.Contains(i)) continue;
                    var cell = rowBefore[i];
                    if (!string.IsNullOrEmpty(cell.rowSpan) || !string.IsNullOrEmpty(cell.mergedR))
                    {
                        if (cell.rowSpan != null)
                            srcCell = cell;
                        else
                        {
                            srcCell = sheetCellsArr[baseRC - 1 - int.Parse(cell.mergedR)][i];
                            if (baseRC - 1 - int.Parse(cell.mergedR) + int.Parse(string.IsNullOrEmpty(srcCell.rowSpan) ? "1" : srcCell.rowSpan) - 1 < baseRC) continue;

                        }
                        // Every column covered by the origin's colSpan goes into skipCols, so a
                        // wide merge is handled once.
                        int colSkipNum = (srcCell.colSpan == null ? 1 : int.Parse(srcCell.colSpan)) - 1;
                        for (int n = 0; n <= colSkipNum; n++)
                        {
                            skipCols.Add(i + n);
                        }


                        // The origin's span shrinks by the deleted count and is dropped when it
                        // reaches 1 or less. Example: rowSpan 5 with delNum 2 becomes 3, and
                        // rowSpan 3 becomes null.
                        int rs = Util.IntVal(srcCell.rowSpan, 0);
                        int maxRs = rs - Util.IntVal(cell.mergedR, 0) - delNum - 1;
                        rs -= delNum;
                        srcCell.rowSpan = rs > 1 ? rs.ToString() : null;
                        // If the merge reaches past the deleted block, the offsets of the maxRs
                        // rows after it are reduced by delNum. Those columns go into
                        // bottomSkipCols so step two leaves them alone.
                        if (maxRs > 0)
                        {
                            for (int n = 0; n <= colSkipNum; n++)
                            {
                                bottomSkipCols.Add(i + n);
                            }
                            for (int n = 0; n <= maxRs - 1; n++)
                            {
                                for (int m = 0; m <= colSkipNum; m++)
                                {
                                    sheetCellsArr[baseRC + delNum + n][i + m].mergedR = (Util.IntVal(sheetCellsArr[baseRC + delNum + n][i + m].mergedR, 0) - delNum).ToString();

                                }
                            }
                        }
                    }
                }
            }
            //2、获得删除行，在区域下边界上纵向与删除行交界的合并单元格
            if (baseRC + delNum <= sheetCellsArr.Count - 1 && sheetMergedRowMinC1 > 0)
            {
                var rowAfter = sheetCellsArr[baseRC + delNum];
                for (int i = sheetMergedRowMinC1; i <= sheetMergedRowMaxC2; i++)
                {
                    if (bottomSkipCols.Contains(i)) continue;
                    var cell = rowAfter[i];
                    if (!string.IsNullOrEmpty(cell.mergedR))
                    {
                        srcCell = sheetCellsArr[baseRC + delNum - Util.IntVal(cell.mergedR, 0)][i];
                        int colSkipNum = Util.IntVal(srcCell.colSpan, 1) - 1;
                        for (int n = 0; n <= colSkipNum; n++)
                        {
                            bottomSkipCols.Add(i + n);
                        }
                        int rs = Util.IntVal(srcCell.rowSpan, 0);
                        // The origin keeps only the mergedR rows above the split, and newAddRs is
                        // the number of rows left below it.
                        int newAddRs = rs - Util.IntVal(cell.mergedR, 0);
                        rs -= Util.IntVal(cell.mergedR, 0);
                        srcCell.rowSpan = rs > 1 ? rs.ToString() : null;

                        // The cell inside the merge is replaced by a blank clone of the origin, so
                        // this row starts a new merge. The rows below get offsets renumbered from
                        // null, then 1, 2 and so on.
                        rowAfter.Remove(cell);

                        cell = Util.Clone(srcCell);
                        cell.v = "";
                        cell.txt = "";
                        cell.src = null;
                        rowAfter.Insert(i, cell);
                        for (int n = 0; n <= newAddRs - 1; n++)
                        {
                            for (int m = 0; m <= colSkipNum; m++)
                            {
                                sheetCellsArr[baseRC + delNum + n][i + m].mergedR = (n == 0) ? null : n.ToString();
                            }
                        }
                    }
                }
            }
            // The rows are removed last, after all merge data is fixed up.
            sheetCellsArr.RemoveRange(baseRC - 1, delNum);

        }


        /// <summary>
        /// Column counterpart of delRowInArrV: rngMergedColMinR1 to rngMergedColMaxR2 are the rows
        /// to scan, and baseRC is the 1-based first deleted column.
        /// </summary>
        private void delColInArrV(int sh, int baseRC, int delNum)
        {
            var sheetCellsArr = m_oXlBookData.cells[sh];
            int sheetMergedColMinR1 = m_oXlBookData.sheets[sh].rngMergedColMinR1;
            int sheetMergedColMaxR2 = m_oXlBookData.sheets[sh].rngMergedColMaxR2;

            List<int> skipRows = new List<int>();
            List<int> rightSkipRows = new List<int>();

            cell srcCell;
            //1、获得删除列，在区域左边界上横向与删除列交界的合并单元格
            if (baseRC - 1 >= 0 && sheetMergedColMinR1 > 0)
            {
                for (int i = sheetMergedColMinR1; i <= sheetMergedColMaxR2; i++)
                {
                    if (skipRows.Contains(i)) continue;
                    var cell = sheetCellsArr[i][baseRC - 1];
                    if (!string.IsNullOrEmpty(cell.colSpan) || !string.IsNullOrEmpty(cell.mergedC))
                    {
                        if (!string.IsNullOrEmpty(cell.colSpan))
                            srcCell = cell;
                        else
                        {
                            srcCell = sheetCellsArr[i][baseRC - 1 - Util.IntVal(cell.mergedC, 0)];
                            if (baseRC - 1 - Util.IntVal(cell.mergedC, 0) + Util.IntVal(srcCell.colSpan, 0) - 1 < baseRC) continue;

                        }
                        // Every row covered by the origin's rowSpan goes into skipRows, so a tall
                        // merge is handled once.
                        int rowSpan = Util.IntVal(srcCell.rowSpan, 1) - 1;
                        for (int n = 0; n <= rowSpan; n++)
                        {
                            skipRows.Add(i + n);
                        }


                        int cs = Util.IntVal(srcCell.colSpan, 0);
                        int maxCs = cs - Util.IntVal(cell.mergedC, 0) - delNum - 1;
                        cs -= delNum;

                        srcCell.colSpan = cs > 1 ? cs.ToString() : null;
                        if (maxCs > 0)
                        {
                            for (int n = 0; n <= rowSpan; n++)
                            {
                                rightSkipRows.Add(i + n);
                            }
                            for (int m = 0; m <= rowSpan; m++)
                            {
                                for (int n = 0; n < maxCs; n++)
                                {
                                    cell = sheetCellsArr[i + m][baseRC + delNum + n];
                                    cell.mergedC = (Util.IntVal(cell.mergedC, 0) - delNum).ToString();

                                }
                            }
                        }
                    }
                }
            }

            //2、获得删除列，在区域右边界上横向与删除列交界的合并单元格
            if (baseRC + delNum <= sheetCellsArr[sheetMergedColMinR1].Count - 1 && sheetMergedColMinR1 > 0)
            {
                for (int i = sheetMergedColMinR1; i <= sheetMergedColMaxR2; i++)
                {
                    if (rightSkipRows.Contains(i)) continue;
                    var col = sheetCellsArr[i];
                    var cell = sheetCellsArr[i][baseRC + delNum];
                    if (!string.IsNullOrEmpty(cell.mergedC))
                    {
                        srcCell = col[baseRC + delNum - Util.IntVal(cell.mergedC, 0)];
                        int rowSpan = Util.IntVal(srcCell.rowSpan, 1) - 1;
                        for (int n = 0; n <= rowSpan; n++)
                        {
                            rightSkipRows.Add(i + n);
                        }
                        int cs = Util.IntVal(srcCell.colSpan, 0);
                        int newAddCs = cs - Util.IntVal(cell.mergedC, 0);
                        cs -= Util.IntVal(cell.mergedC, 0);
                        srcCell.colSpan = cs > 1 ? cs.ToString() : null;

                        // The cell inside the merge becomes a blank clone of the origin, placed at
                        // the same index, and the cells to its right are renumbered from null, 1,
                        // 2 and so on.
                        col.Remove(cell);

                        cell = Util.Clone(srcCell);
                        cell.v = "";
                        cell.txt = "";
                        cell.src = null;
                        col.Insert(baseRC + delNum, cell);
                        for (int m = 0; m <= rowSpan; m++)
                        {
                            var col2 = sheetCellsArr[i + m];
                            for (int n = 0; n < newAddCs; n++)
                            {
                                cell = col2[baseRC + delNum + n];
                                cell.mergedC = (n == 0) ? null : n.ToString();
                            }
                        }
                    }
                }
            }

            // The columns are removed from every row of the sheet, not only from rows inside a
            // merge.
            int rowNum = sheetCellsArr.Count;
            for (int i = 0; i < rowNum; i++)
            {
                sheetCellsArr[i].RemoveRange(baseRC - 1, delNum);
            }
        }




        /// <summary>
        /// 对规则的应用，会把本地数据库对应表里的数据清除。
        /// 这取决于前端至少每次都提交整个数据表数据。如果输入方式是只更新脏数据，将可能导致本地数据库丢失数据。
        /// </summary>
        internal void Rule_delMarkedInLocalDB(XlTable t)
        {
            // Deletes the rows flagged mark=1 for this book from the table's local storage. The
            // book key is bound as a parameter.
            var p = new CLDBCommon.cESParams();
            p.SetText(0, "kk", thisBook.kk);
            string ls_sql = "delete from " + t.LocalName + " where kk=? and mark=1 ";
            m_oLocalDba.ExecSql(ref ls_sql, p);
        }

        /// <summary>
        /// Raises the error description of another object as an exception.
        /// </summary>
        private void EchoErr(ESBaseObj obj)
        {
            throw new Exception(obj.ErrDescription);
        }

        /// <summary>
        /// Finds the first field of the given sheet, and of table t if one is passed, whose range
        /// overlaps the rectangle r1,c1 to r2,c2. If none overlaps, it returns false, leaves f, t
        /// and style unchanged and sets singleFld to true.
        /// </summary>
        internal bool CheckCellInFld(int sheetId, int r1, int c1, int r2, int c2, ref XlField f, ref CESEnum_TabStyle style, ref XlTable t,
            ref bool singleFld)
        {
            //遍历数据表集合
            bool inFld = false;
            singleFld = true;
            foreach (XlTable tab in xlTables)
            {
                if (tab.SheetId != sheetId) continue;
                if (t != null && t.TabId != tab.TabId) continue;
                //遍历数据字段集合
                foreach (XlField field in tab.Flds)
                {
                    XlRng rng = field.Rng;
                    if (r1 <= rng.r2 && c1 <= rng.c2 && r2 >= rng.r1 && c2 >= rng.c1)
                    {
                        inFld = true;
                        //判断是否为特殊表
                        if (tab.Style == CESEnum_TabStyle.Vertical)
                        {
                            if (field.headMark == 1) style = CESEnum_TabStyle.Horizontal;
                            else if (field.headMark == 2) style = CESEnum_TabStyle.ColHorizontal;
                            else style = CESEnum_TabStyle.Vertical;
                        }
                        else
                        {
                            style = tab.Style;
                        }
                        f = field;
                        t = tab;
                        // singleFld is true only when the rectangle lies wholly inside the field's
                        // range.
                        singleFld = r1 >= rng.r1 && c1 >= rng.c1 && r2 <= rng.r2 && !(c2 > rng.c2);
                        return inFld;
                    }
                }
            }
            return inFld;
        }





        /// <summary>
        /// 插入数据区域的数据记录集
        /// 
        /// </summary>
        /// <param name="t">数据表</param>
        /// <param name="insBatch">插入批信息</param>
        internal int Rule_insBatch(XlTable t, string insBatch)
        {
            // insBatch is a comma-separated list of position:count pairs, such as "3:2,7:1". Each
            // pair expands the table by the count at that record position.
            List<KeyValuePair<string, string>> insData = Util.ToKeyValuePair(insBatch, ",", ":");
            XmlNode nodeTab = moTsNode.SelectSingleNode("t[@i='" + t.TabId.ToString() + "']");
            int totoalRec = 0;
            foreach (KeyValuePair<string, string> pair in insData)
            {
                int baseRc = int.Parse(pair.Key);
                int ExpandNum = int.Parse(pair.Value);
                // The record position is turned into a sheet row or column number. Example: a
                // horizontal table starting at r1=5 with key 3 expands at row 7.
                int r2 = (t.Style == CESEnum_TabStyle.Horizontal ? t.Rng.r1 : t.Rng.c1) + baseRc - 1;

                ExpandForm((t.Style == CESEnum_TabStyle.Horizontal ? "r" : "c"), ExpandNum, r2, nodeTab, false, false, true);
                totoalRec += ExpandNum;
            }
            // When every count is zero, MaxRn is left unchanged.
            if (totoalRec == 0) return totoalRec;
            //记录下全表的记录条数
            t.MaxRn = t.MaxRn + totoalRec;
            return totoalRec;
        }

        /// <summary>
        /// 根据类型扩展范围。更新内存的数据表范围信息
        /// </summary>
        /// <param name="rng">扩展之前的范围</param>
        /// <param name="style">数据表的类型</param>
        /// <param name="recordNum">扩展行数</param>
        internal void ExpandRng(XlRng rng, CESEnum_TabStyle style, int recordNum)
        {
            // Only horizontal tables grow downward and column-horizontal tables grow rightward.
            // For any other style the range is left as it is.
            switch (style)
            {
                case CESEnum_TabStyle.Horizontal:
                    rng.r2 = rng.r2 + recordNum;
                    break;
                case CESEnum_TabStyle.ColHorizontal:
                    rng.c2 = rng.c2 + recordNum;
                    break;
            }

        }

        private List<int> GetSpecPara(string spec)
        {
            List<int> flds = new List<int>();


            //单语句公式参数
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(spec);
            // Parameters with paramsymbol 7 give their field id as the first run of digits in
            // paramname, such as 12 from "F12", or 0 when there is none.
            foreach (XmlNode n in xml.SelectNodes("//params/param[@paramsymbol=7]"))
            {
                flds.Add(Util.IntVal(System.Text.RegularExpressions.Regex.Match(Util.GetAttribute(n, "paramname"), @"\d+").Value, 0));
            }

            // Every field listed under rtts is added by its id attribute (0 if missing). Ids from
            // both sources are kept, duplicates included.
            foreach (XmlNode n in xml.SelectNodes("//rtts/t/f"))
            {
                flds.Add(Util.GetAttributeInt(n, "id", 0));
            }



            return flds;
        }


        internal List<int> GetTriggerFlds(string op, string ruleSpec)
        {

            // Only rules whose Op includes the before-save code have trigger fields. Any other
            // rule returns null, not an empty list.
            if (!Util.HasIntersection(op, RuleOpBeforeSave.ToString(), ","))
            {
                return null;
            }
            return GetSpecPara(ruleSpec);



        }


        private void InitRules_()
        {
            // Each list is copied into a new List at once, so the LINQ queries, including any
            // ExecStartCond calls, run here.
            thisBook.RulesParam = Rules.GetInputParaInRules(m_oRuleQrys);

            // Query rules carry the destination field ids of their fill settings, and update rules
            // have none.
            var rulesAll = m_oRuleQrys.Select(r => new CaseBookRule
            {
                Id = r.RuleId,
                Name = r.RuleName,
                Type = r.RuleType,
                Op = r.Op,
                FillFlds = r.FillManner.Select(f => f.RtfIdDest).ToList()
            }).Union(m_oRuleUpds.Select(r => new CaseBookRule
            {
                Id = r.RuleId,
                Name = r.RuleName,
                Type = r.RuleType,
                Op = r.Op
            }));
            thisBook.RulesAll = new List<CaseBookRule>(rulesAll);

            // Manual rules are query rules with code 0 that are not AppVBA, plus update rules with
            // code 4, ordered by AppOrder. Hidden rules get an empty description.
            var rulesManul = m_oRuleQrys
                .Where(r => Util.HasIntersection(r.Op, RuleOpQryManual.ToString(), ",") && !r.AppVBA)
                .Union<cRuleBase>(m_oRuleUpds.Where(r => Util.HasIntersection(r.Op, RuleOpUpdManual.ToString(), ",")))
                .OrderBy(r => r.AppOrder)
                .Select(r => new CaseBookRuleManul
                {
                    Id = r.RuleId,
                    Name = r.RuleName,
                    Hide = r.AppHide,
                    Menu = r.AppMenu,
                    Type = r.RuleType,
                    Desc = r.AppHide ? "" : Util.ToJsonNode(r.RuleDesc)
                });
            thisBook.RulesManul = new List<CaseBookRuleManul>(rulesManul);

            var rulesInterval = m_oRuleQrys
                .Where(r => Util.HasIntersection(r.Op, RuleOpInterval.ToString(), ","))
                .Select(r => new CaseBookRuleInterval
                {
                    Id = r.RuleId,
                    Name = r.RuleName,
                    Sec = r.IntervalUnit == CESEnum_TimeUnit.Minute ? r.HInterval * 60 : r.HInterval,
                    HasStopCond = !string.IsNullOrEmpty(r.StopCondText),
                    CanStart = string.IsNullOrEmpty(r.StartCondText) || ExecStartCond(r.RuleId)
                });
            thisBook.RulesInterval = new List<CaseBookRuleInterval>(rulesInterval);

            var rulesPreSave = m_oRuleQrys
                .Where(r => Util.HasIntersection(r.Op, (thisBook.IsNew ? RuleOpPreSaveNew : RuleOpPreSave).ToString(), ","))
                .Select(r => new CaseBookRule { Id = r.RuleId, Name = r.RuleName });
            thisBook.RulesPreSave = new List<CaseBookRule>(rulesPreSave);

            if (thisBook.isWps)
            {
                // Open rules use code 3, plus 6 when the book was temp-saved. A new book uses 2
                // instead, and a read-only book uses 4, which is checked last and so overrides the
                // new-book case.
                string op = RuleOpAfterOpened.ToString() + (thisBook.WiIsTempSaved ? "," + RuleOpWiTempSaved.ToString() : "");
                if (thisBook.IsNew) op = RuleOpBeforeInit.ToString();
                if (thisBook.IsReadOnly) op = RuleOpReadOnlyOpened.ToString();

                var rulesOnOpen = m_oRuleQrys
                    .Where(r => Util.HasIntersection(r.Op, op, ","))
                    .Select(r => new CaseBookRule { Id = r.RuleId, Name = r.RuleName, Type = r.RuleType });
                thisBook.RulesOnOpen = new List<CaseBookRule>(rulesOnOpen);

                if (!thisBook.IsReadOnly)
                {
                    // Mail rules run at save, with code 1, and a new book also matches code 0.
                    // They are built only for books that are not read-only.
                    string op2 = RuleOpBeforeSave.ToString();
                    if (thisBook.IsNew) op2 = op2 + "," + RuleOpAfterCreated.ToString();
                    var mailRules = m_oRuleUpds
                        .Where(r => Util.HasIntersection(r.Op, op2, ",") && r.RuleType == Enum_RuleType.MailRule)
                        .Select(r => new CaseBookRule { Id = r.RuleId, Name = r.RuleName, Type = r.RuleType });
                    thisBook.MailRulesOnSave = new List<CaseBookRule>(mailRules);
                }
            }
        }

        public void UpdateArrV(List<PostCell> ps, bool getTxt = false)
        {
            string strTxt = "";
            foreach (var p in ps)
            {
                // t, r and c index the sheet, row and column cell arrays directly, from 0.
                int t = p.t;
                int r = p.r;
                int c = p.c;
                string v = p.v;
                var cell = m_oXlBookData.cells[t][r][c];
                cell.v = v;
                // Posted text wins. Otherwise, when getTxt is set, the text is formatted from the
                // value by the cell's format id, and that call may also update the cell's dyns.
                if (p.txt != "")
                {
                    cell.txt = p.txt;
                }
                else if (getTxt)
                {

                    strTxt = "";
                    moFormat.getValByStyle(cell.fid, ref v, ref strTxt, ref cell.dyns);
                    cell.txt = strTxt;
                }

                // A blank posted source leaves the current source in place.
                if (!string.IsNullOrWhiteSpace(p.src))
                {
                    cell.src = p.src;
                }

                // A posted style is applied only when it is numerically lower than the current
                // style. The old style is kept in sOld so row and column expansion can restore it.
                // Both values must parse as integers.
                if (!string.IsNullOrWhiteSpace(p.s) && Convert.ToInt32(p.s) < Convert.ToInt32(cell.s))
                {
                    cell.sOld = cell.s;
                    cell.s = p.s;
                }
            }
        }
    }
}
