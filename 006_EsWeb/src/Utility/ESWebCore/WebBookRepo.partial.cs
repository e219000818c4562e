/*
 * Loads a book's stored field values into the in-memory cell grid (m_oXlBookData.cells, indexed
 * sheet, then row, then column, all 0-based) and decorates those cells with style, merge and field
 * metadata taken from the table-definition XML. showData_1_ reads one record and hands each field
 * to ProcOneCell_, which stores the value through ProcOneCell_SetV_, then adjusts lock or dropdown
 * style and display text, and reports the change into mhResult when that result set exists.
 * ProcCellInTab_ and ProcCellInCs_ walk the definition XML and call ProcCellInTab_setAtt_ and
 * setMergeCell to prepare cells before values are shown. ExpandRowCol, CanDelRC and ExpandForm
 * insert or delete table rows or columns by rewriting the template XML, reloading it and copying
 * cell contents into the new positions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using CLDBCommon;
using EsWeb.Models;
using VeltaTra;
using StackExchange.Redis;
using System.Linq.Expressions;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
using System.Diagnostics.Metrics;
using Microsoft.AspNetCore.Http.Features;

namespace EsWeb.Utility.ESWebCore
{
    public partial class WebBookRepo : ESBaseObj
    {
        /// <summary>
        /// Shows the record that the recordset is positioned on for table t. Fields are read
        /// without advancing the recordset, and each field is mapped to the top-left cell of its
        /// range. flds, when non-empty, replaces t.FldsList as the column list. formulaFlds and
        /// lockFlds are comma-separated field names.
        /// </summary>
        internal void showData_1_(XlTable t, bool CallOnOpenCase = false, string flds = "",string formulaFlds="", string lockFlds="",bool callForDecode = false,bool isNullLock=false,bool isUnLock=false
            ,bool appendUpdStack=false)
        {
            int i;

            cESParams oParam = new cESParams();
            // The only filter is kk equal to the current book's kk.
            oParam.SetText(0, "kk", thisBook.kk, false, false, "=");
            // The table name is "T" followed by the table id, so TabId 12 reads table "T12".
            IESRecordset oRs = m_oLocalDba.SelectTable("T" + t.TabId, !string.IsNullOrEmpty(flds)?flds:t.FldsList, oParam, "", "", "", false);
            using (oRs)
            {
                // With no row for this book nothing is changed, and no formulas are inserted.
                if (oRs.eof) return;
                string f; bool doLock; bool doUnlock;
                XlField fld; string v;
                // SheetId is 1-based while the cells list is 0-based, so SheetId 1 selects
                // cells[0].
                int sh = t.SheetId - 1;
                List<List<cell>> SheetRows = this.m_oXlBookData.cells[sh];
                cell oCell;
                bool valChged = false;

                // Collects non-empty formula-field values keyed "sheet-row-col", for example
                // "2-5-3" for sheet 2, row 5, column 3.
                Dictionary<string, string> hFms = new Dictionary<string, string>();
                for (i = 0; i < oRs.fieldCount; i++)
                {
                    f = oRs.get_fieldName(i);
                    fld = t.Fld(f);
                    // Recordset columns that are not defined as fields of t are ignored.
                    if (fld == null) continue;
                    bool fIsFormula = Util.ItemExists(formulaFlds, f, ",");
                    doLock = false;
                    if (!string.IsNullOrEmpty(lockFlds))
                    {
                        doLock = Util.ItemExists(lockFlds, f, ",");
                    }
                    // The unlock decision is taken before the LocType check below, so a field that
                    // is not Loc_R can end up with both doLock and doUnlock set.
                    doUnlock = isUnLock &&!doLock;
                    // Every field whose LocType differs from Loc_R is locked, whatever lockFlds
                    // says.
                    if (fld.LocType != (int)Enum_LocType.Loc_R)
                    {
                        doLock = true;
                    }

                    // A database null becomes "", which ProcOneCell_ treats as an empty value.
                    if (oRs.get_fieldIsNull(i))
                    {
                        v = "";
                    }
                    else
                    {
                        if (oRs.get_fieldType(i) == CLDBCommon.ESDataTypes.ES_DATE_TIME)
                        {
                            // Date-times are rendered with a fixed four-digit-year,
                            // slash-separated pattern with 24-hour time, so the text does not
                            // depend on the current culture.
                            v = ((DateTime)oRs.get_fields(i)).ToString("yyyy/MM/dd HH:mm:ss");
                        }
                        else
                        {
                            v = oRs.get_fields(i).ToString();
                        }
                    }
                    // Rng.r1 and Rng.c1 are 1-based, so they are reduced by one to index the grid.
                    oCell = SheetRows[fld.Rng.r1 - 1][fld.Rng.c1 - 1];

                    // 收集后面用的公式数据
                    if (fIsFormula && !string.IsNullOrEmpty(v))
                    {
                        // When two fields map to the same cell, only the first value is kept.
                        if (!hFms.ContainsKey(t.SheetId+"-"+ fld.Rng.r1+"-"+ fld.Rng.c1))
                        {
                            hFms.Add(t.SheetId + "-"+ fld.Rng.r1 + "-"+ fld.Rng.c1, v);
                        }
                    }

                    // No dropdown is created here: createdropdown is false, sn is empty and mia is
                    // 0, so the option checks in ProcOneCell_SetV_ are skipped.
                    ProcOneCell_(ref valChged, oCell, v, fld, CallOnOpenCase, sh, fld.Rng.r1, fld.Rng.c1, doLock, false, "", 0,
                        doUnlock,false,callForDecode:callForDecode,nullLock:isNullLock,unLock:isUnLock,appendUpdStack:appendUpdStack);
                }
                // Formula handling runs only when at least one formula field had a non-empty
                // value. It inserts the collected formulas, evaluates automatic changes, and then
                // stores formula depth for this kk.
                if (hFms.Count>0)
                {
                    InsertFormula(hFms);
                    getAutoChgByFormulors(true);
                    m_oWebContentHelper.UpdFsDeepth(thisBook.kk,m_hAllFormula);
                }
            }
        }

        /// <summary>
        /// Processes one cell: it stores the value, then applies at most one style change (create
        /// dropdown, lock, clear dropdown, or restore the saved style), optionally forces an
        /// unlock, rebuilds the display text, and finally pushes value and style to mhResult. On
        /// return, valChged is true only if the stored value really changed; callForDecode forces a
        /// push without affecting it.
        /// </summary>
        private void ProcOneCell_(ref bool valChged, cell oCell, string v, XlField f, bool CallOnOpenCase, int sh, int r, int c, bool doLock = false,
            bool createdropdown = false, string sn = "", int mia = 0, bool doUnlock = false, bool clearDD = false,
            bool callForDecode = false,bool nullLock=false,bool unLock=false,bool appendUpdStack=false,bool fillFirstOp=false)
        {
            valChged = false;
            // Cells covered by a merge (mergedR or mergedC set by setMergeCell) are skipped
            // entirely, and valChged stays false.
            if ((!string.IsNullOrEmpty(oCell.mergedR)) || (!string.IsNullOrEmpty(oCell.mergedC))) return;

            bool bToPush = false;
            bool bStyleChged = false;

            if (v != "")
            {
                // A signature value that fails validSign is replaced by the text of resource
                // R84051 before it is stored.
                if (f.IsSignature)
                {
                    if (!this.validSign(f))
                    {
                        // 签名数据被篡改
                        v = this.mRm.GetString("R84051");
                    }
                }
            }
            ProcOneCell_SetV_(ref v, ref bToPush, oCell, f, CallOnOpenCase, sh, r, c,createdropdown,mia,sn,fillFirstOp);
            // valChged is captured before callForDecode forces bToPush, so the caller still learns
            // whether the value changed.
            valChged = bToPush;
            if (callForDecode)
            {
                bToPush = true;
            }
            // For a book that is not visible, only the value is stored; style, display text and
            // push are skipped.
            if (!this.thisBook.Visible) return;

            string st = oCell.s;
            int stNo = 0;
            bool isInvisible = false;
            if (!string.IsNullOrWhiteSpace(st))
            {
                
                // A style text that is not numeric leaves stNo at 0.
                if (int.TryParse(st, out stNo))
                {
                    // Style numbers of -3 or lower mark the cell as invisible. Such a cell gets no
                    // style change, and its text is blanked further down.
                    if (stNo <= -3)
                    {
                        isInvisible = true;
                    }
                }
            }
            if (!isInvisible)
            {
                // These branches are exclusive and checked in this order, so a dropdown request
                // wins over doLock, and doLock wins over either unlock path.
                if (createdropdown && sn.Length > 0)
                {
                    stNo = (int)editStyle.dropdown;
                    bStyleChged = true;
                    oCell.sn = sn;
                    oCell.mia = mia.ToString();
                }
                else if (doLock)
                {
                    // Locks only when the cell has a value or nullLock is set, and its current
                    // style number is above cantEdit. For example, a style of cantEdit or less is
                    // left unchanged.
                    if ((!string.IsNullOrEmpty(v) | nullLock) && stNo > (int)editStyle.cantEdit)
                    {
                        // 算出有数据了，这个特殊处理,直接锁住;强行锁定
                        stNo = (int)editStyle.cantEdit;
                        bStyleChged = true;
                    }
                }
                else if (clearDD && doUnlock)
                {
                    // Clearing a dropdown applies only to cells currently shown as dropdowns. A
                    // dropdownList field falls back to a textbox, and any other field falls back
                    // to its own EditStyle.
                    if (stNo == (int)editStyle.dropdown)
                    {
                        if (f.StdType == CESEnum_StdType.std_dropdownList)
                        {
                            // 下拉框公式解锁
                            stNo = (int)editStyle.textbox;
                        }
                        else
                        {
                            // 普通数据输入解锁
                            stNo = (int)f.EditStyle;
                        }
                        bStyleChged = true;
                    }
                }
                else if (doUnlock && !string.IsNullOrEmpty(oCell.sOld))
                {
                    // Restores the style saved in sOld. A value that cannot be parsed restores 0.
                    // sOld is cleared even when the style already matched.
                    int sOld=0;
                    int.TryParse(oCell.sOld,out sOld);
                    if(stNo!=sOld)
                    {
                        stNo= sOld;
                        if (stNo == (int)editStyle.dropdown)
                        {
                            // When the restored style is a dropdown, createdropdown and the cell's
                            // sn are reused so the push recreates the dropdown.
                            createdropdown = true;
                            sn = oCell.sn;
                        }
                        bStyleChged = true;
                    }
                    oCell.sOld = null;
                }


                if (bStyleChged)
                {
                    // Before a lock overwrites the style, the current style is saved once in sOld
                    // so a later unlock can restore it. An existing sOld is never overwritten, and
                    // unlock paths do not save.
                    if (!doUnlock && string.IsNullOrEmpty(oCell.sOld))
                    {
                        if (!string.IsNullOrEmpty(oCell.s))
                        {
                            oCell.sOld = oCell.s;
                        }
                    }

                    oCell.s = stNo.ToString();
                }
                // 强制使用s=-1解锁
                if (unLock)
                {
                    if (oCell.s == ((int)editStyle.cantEdit).ToString())
                    {
                        stNo = (int)stdType2TdStyleNew(f);
                        // At this point oCell.s holds the cantEdit number, so that is the value
                        // recorded in sOld when none was saved.
                        if (string.IsNullOrEmpty(oCell.sOld)&&!string.IsNullOrEmpty(oCell.s))
                        {
                            oCell.sOld = oCell.s;
                        }
                        bStyleChged = true;
                        oCell.s = stNo.ToString();
                    }
                }
            }

            string vAtt = v;
            // When something is pushed, the display text starts from the new value; otherwise the
            // existing text is kept.
            string txt = bToPush ? vAtt : oCell.txt;
            int fld_id = f.fldId;
            Enum_baseType bt = f.BaseType;
            string ossrc = "";
         
            // Display text is rebuilt only when a book is opened or when there is something to
            // push.
            if (CallOnOpenCase || bToPush)
            {
                if (isInvisible)
                {
                    // 不可见 或显示其他单位的数据
                    txt = "";
                }
                else
                {
                    // Lob and Link values skip the formatter. For other types, getValByStyle may
                    // rewrite vAtt, txt and the cell's dyns together.
                    if (vAtt != null && vAtt.Length > 0 && bt != Enum_baseType.esTypeLob && bt != Enum_baseType.esTypeLink)
                    {
                        try
                        {
                            moFormat.getValByStyle(fld_id.ToString(), ref vAtt, ref txt, ref oCell.dyns);
                        }
                        catch (Exception e)
                        {
                            // Formatter failures are rethrown with resource message R84677, naming
                            // the field.
                            throw new Exception(m_err.GetErrMsg(VBFuncs.GetString(mRm, "R84677", "对字段 @ 格式化显示值时出错")+ ":"+e.Message, f.FldName));
                        }
                    }
                    oCell.v = vAtt;
                    // With DontDisplayZeros, only a value that is exactly "0" shows as empty text.
                    // "0.00" is numeric, but it keeps its formatted text.
                    if (this.moCalculator.DontDisplayZeros)
                    {
                        if (Util.IsNumeric(v))
                        {
                            txt = (v == "0") ? "" : txt;
                        }
                    }

                }

                oCell.txt = txt;
                // Invisible cells stop here unless the login type is one of the three print types,
                // so only printing pushes them.
                if (isInvisible)
                {
                    // 不可见单元格仅在打印时继续处理
                    if (this.m_conn.loginInfo.loginType != CESEnum_LoginType.Type_print1
                        && this.m_conn.loginInfo.loginType != CESEnum_LoginType.Type_print2
                        && this.m_conn.loginInfo.loginType != CESEnum_LoginType.Type_print3)
                    {
                        return;
                    }
                }
                else if (bt == Enum_baseType.esTypeLob)
                {
                    // Non-empty Lob values are turned into a picture source by ProcOneCell_pic_.
                    // An empty value clears src.
                    if (vAtt != "")
                    {
                        ProcOneCell_pic_(ref oCell, vAtt, r, c);
                    }
                    else
                    {
                        oCell.src = "";
                    }
                    ossrc = oCell.src;

                }
                else if (bt == Enum_baseType.esTypeLink)
                {
                    if (vAtt != "")
                    {
                        // ProcOneCell_link_ may replace the cell text, so txt is refreshed from
                        // the cell before the push.
                        ProcOneCell_link_(ref oCell, vAtt, r, c);
                        txt = oCell.txt;
                    }

                    ossrc = oCell.src;
                }

            }

            // Pushes only when a result set exists, the sheet is not hidden, and the value or
            // style changed. A style number is sent only when the style changed, and an empty
            // string otherwise.
            if (mhResult != null)
            {
                if (!this.m_oXlBookData.sheets[sh].isHide)
                {
                    if (bToPush || bStyleChged)
                    {
                        m_oPushResult.PushCell(ref mhResult, sh, r, c, (int)bt, fld_id, vAtt, txt, createdropdown, bStyleChged ? stNo.ToString() : "", sn, mia, ossrc, "", 
                            appendUpdStack:appendUpdStack);

                        if (bt == Enum_baseType.esTypeLink)
                        {
                            if (vAtt != null && vAtt.Length > 0)
                            {
                                // Link values that begin with "L" get an extra "tk" property on
                                // the pushed entry: an MD5 of the value followed by the session
                                // id.
                                if(vAtt.StartsWith("L"))
                                {
                                    string tk = Util.Md5(vAtt+this.m_conn.loginInfo.sesId);
                                    Util.AppendProp(PushIn(ref this.mhResult, sh, r, c), "tk", tk);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Normalizes v, stores it in oCell.v, and reports through valChged whether the stored
        /// value changed. On a change, the formula cells that depend on this cell are queued in
        /// m_hFormulaCells. sh is 0-based and r and c are 1-based.
        /// </summary>
        private void ProcOneCell_SetV_(ref string v, ref bool valChged, cell oCell, XlField f, bool CallOnOpenCase, int sh, int r, int c,bool createDropdown=false,int mia=0,string sn="",
            bool fillFirstOp=false)
        {
            //若CallOnOpenCase则byRef pCell.v为基准,write加载正常数据时CallOnOpenCase=False
            //v=''视为根据byRef pCell.v计算写入,byRef pCell.v在调用处被赋值

            if ((!string.IsNullOrEmpty(oCell.mergedR)) || (!string.IsNullOrEmpty(oCell.mergedC))) return; //选中的是被合并的单元格就不往下走

            // A null v is treated as "", the same as an empty input.
            if (v == null) v = "";

            valChged = false;
            // When a new or transferred book is opened and no value is supplied, the cell's
            // existing value is taken as the initial value and counted as a change.
            if (CallOnOpenCase && thisBookIsNewOrTransWi_() && v == "" && !string.IsNullOrEmpty(oCell.v))
            {
                //初始化带入
                v = oCell.v; valChged = true;
            }
            else if (v != oCell.v) valChged = true;

            // 如果是下拉框,且需要取第一个选项
            if (!CallOnOpenCase && fillFirstOp&& createDropdown && string.IsNullOrEmpty(v))
            {
                // When not opening, if fillFirstOp is set for a dropdown with no value, the first
                // non-empty option stored in case_dd_v for this book and combo name sn is taken.
                // Quotes in kk and sn are doubled before being embedded in the SQL text.
                cESParams oParamTmp = new cESParams();
                string sql = "";
               
                sql = "select v ";
                sql += " from case_dd_v ";
                sql += " where kk='" + (this.thisBook.kk ?? "").Replace("'", "''") + "' and cboName='" + (sn ?? "").Replace("'", "''") + "' and v<>'' and v is not null limit 1";
              
                IESRecordset tmpRs = this.m_oLocalDba.ExecQuery(sql, oParamTmp);
                using (tmpRs)
                { 
                    if (!tmpRs.eof)
                    {
                        v = tmpRs.get_fields(0).ToString();
                        valChged = true;
                    }
                }
            }

            // 如果是下拉框,且不允许新增,手动录入,检查是否在备选值列表中
            if (createDropdown && mia == 0 && !string.IsNullOrEmpty(v))
            {
                // mia 0 means entries outside the option list are not allowed. If case_dd_v has no
                // row matching this book, combo and value, the value is cleared; for example, v
                // "X" with a count of 0 becomes "" and counts as changed.
                cESParams oParamTmp = new cESParams();
                string sql = "";
                sql = "select count(1) ";
                sql += " from case_dd_v ";
                sql += " where kk='" + (this.thisBook.kk ?? "").Replace("'", "''") + "' and cboName='" + (sn ?? "").Replace("'", "''") + "' and v='" + v.Replace("'", "''") + "'";
                IESRecordset oRs = this.m_oLocalDba.ExecQuery(sql, oParamTmp);
                using (oRs)
                { 
                    if (!oRs.eof)
                    {
                        if (oRs.get_fieldsInt(0) == 0)
                        {
                            v = "";
                            valChged = true;
                        }
                    }
                }
            }

            if (valChged)
            {
                // When opening, dependent cells are queued only if calAllFormulas_ allows it. The
                // sheet is passed 1-based, as sh + 1.
                if (!CallOnOpenCase || this.calAllFormulas_())
                {
                    this.moCalculator.getNeedCalCellsByParam(sh + 1, r, c, this.m_hAllFormula, ref this.m_hFormulaCells);
                }
            }

            string vAtt = v;
            Enum_baseType bt = f.BaseType;

            if (!string.IsNullOrEmpty(vAtt) && bt != Enum_baseType.esTypeLob && bt != Enum_baseType.esTypeLink)
            {
                // Lob and Link values are stored unchanged. Date-time and double values are
                // normalized below before the comparison with the old value.
                if (bt == Enum_baseType.esTypeDateTime)
                {
                    //"把00:00:00去掉"格式化
                    if (vAtt.IndexOf("00:00:00") != -1)
                    {
                        // Every occurrence of "00:00:00" is removed, so a value ending in "
                        // 00:00:00" keeps only its date part plus a trailing space.
                        vAtt = vAtt.Replace("00:00:00", "");
                    }
                    if (vAtt.IndexOf(" 0:00:00") != -1)
                    {
                        vAtt = vAtt.Replace(" 0:00:00", "");
                    }
                    DateTime dtTmp;
                    // Fields whose special type is time keep only the time, rendered with
                    // ToLongTimeString in the current culture. Date-only fields below keep only
                    // the short date.
                    if (bt == Enum_baseType.esTypeDateTime && f.SpecialBaseType == (int)Enum_SpecialBaseType.base_time && DateTime.TryParse(vAtt, out dtTmp))
                    {
                        vAtt = dtTmp.ToLongTimeString();
                    }

                    if (bt == Enum_baseType.esTypeDateTime && f.SpecialBaseType == (int)Enum_SpecialBaseType.base_date && DateTime.TryParse(vAtt, out dtTmp))
                    {
                        vAtt = dtTmp.ToShortDateString();
                    }
                    // 转换oa
                    if (bt == Enum_baseType.esTypeDateTime)
                    {
                        double dValue = 0;
                        // A plain number is read as an OLE Automation date serial; for example,
                        // 45000.5 becomes that day at noon through DateTime.FromOADate.
                        if (double.TryParse(vAtt, out dValue))
                        {
                            vAtt = DateTime.FromOADate(dValue).ToString();
                        }
                    }

                }
                else if (bt == Enum_baseType.esTypeDouble)
                {
                    //转换科学计数法
                    double dValue = 0;
                    // Round-trips doubles so that scientific notation is expanded; for example,
                    // "1E3" becomes "1000".
                    if (double.TryParse(vAtt, out dValue))
                    {
                        vAtt = dValue.ToString();
                    }
                }
            }

            // The final test compares the normalized value, so an input that normalizes to the
            // stored value reports no change. In the initialisation path above, v equals oCell.v,
            // so it usually reports false here even though dependent cells were already queued.
            if (oCell.v == vAtt)
            {
                valChged = false;
            }
            oCell.v = vAtt;
            v = vAtt;
        }

        /// <summary>
        /// 判断当前账本是否新开账本，或者从工作方案转开的账本，这些账本要求重新初始化带入数据
        /// </summary>
        /// <returns></returns>
        private bool thisBookIsNewOrTransWi_()
        {
            // A book qualifies when it is new, or when it has a non-empty WiId, a non-zero
            // isFirst, and IsNewWi set.
            return this.thisBook.IsNew || ((this.thisBook.WiId != "") && (this.thisBook.isFirst != 0) && this.thisBook.IsNewWi);
        }
        /// <summary>
        /// Walks each t node of moTsNode and each of its field child nodes. It first makes sure
        /// every field node carries an s attribute (cantEdit for read-only books when s is missing
        /// or 0 and above), then lays attributes onto the covered cells according to the table
        /// style and hm. Table styles or hm values not listed in the switches leave the cells
        /// untouched.
        /// </summary>
        private void ProcCellInTab_(Dictionary<int, string> hFldsCss)
        {
            int i, j;
            bool mergeCell;
            string ss = "";
            foreach (XmlElement tNode in moTsNode.GetElementsByTagName("t")) // t
            {
                // The sh attribute is 1-based; it is converted here to the 0-based sheet index.
                int sh = Convert.ToInt32(tNode.GetAttribute("sh")) - 1;
                CESEnum_TabStyle ts = (CESEnum_TabStyle)Convert.ToInt32(tNode.GetAttribute("s"));
                string ev = tNode.GetAttribute("ev");
                string eh = tNode.GetAttribute("eh");
                // expandRC joins the ev and eh flags, for example "1" and "0" give "10".
                // ProcCellInTab_setAtt_ stores it only when it differs from "00".
                string expandRC = ev + eh;
                foreach (XmlElement FNode in tNode.ChildNodes)
                {
                    int r1 = Convert.ToInt32(FNode.GetAttribute("r1"));
                    int c1 = Convert.ToInt32(FNode.GetAttribute("c1"));
                    int r2 = Convert.ToInt32(FNode.GetAttribute("r2"));
                    int c2 = Convert.ToInt32(FNode.GetAttribute("c2"));
                    int hm = Convert.ToInt32(FNode.GetAttribute("hm"));
                    editStyle s = thisBook.IsReadOnly ? editStyle.cantEdit : editStyle.textbox;
                    if (FNode.Attributes.GetNamedItem("s") != null && FNode.GetAttribute("s") != "")
                    {
                        s = (editStyle)Convert.ToInt32(FNode.GetAttribute("s"));
                        // In read-only books, any non-negative style becomes cantEdit and is
                        // written back to the XML. Negative styles are kept.
                        if(this.thisBook.IsReadOnly&&s>=0)
                        {
                            s = editStyle.cantEdit;
                            Util.SetAttribute(FNode, "s", (int)s);
                        }
                    }
                    else // 暗含了默认文本框
                    {
                        Util.SetAttribute(FNode, "s", (int)s);
                    }

                    switch (ts)
                    {
                        // Single-unit table: only the top-left cell gets attributes, with no
                        // expansion flags, and the whole range is merged into it.
                        case CESEnum_TabStyle.ts_28Unit:
                            mergeCell = (r2 > r1) | (c2 > c1);
                            ProcCellInTab_setAtt_(sh, r1, c1, FNode, "00", ss);
                            if (mergeCell)
                            {
                                setMergeCell(sh, r1, c1, r2, c2);
                            }

                            break;

                        // Row-repeating table: each row r1..r2 gets attributes at column c1, with
                        // columns c1..c2 merged on that row. Only row r1 counts as the first row,
                        // so only it receives the fp rule.
                        case CESEnum_TabStyle.byRow:
                            mergeCell = c2 > c1;
                            for (i = r1; i <= r2; i++)
                            {
                                ProcCellInTab_setAtt_(sh, i, c1, FNode, expandRC, ss, i == r1);
                                if (mergeCell)
                                {
                                    setMergeCell(sh, i, c1, i, c2);
                                }
                            }

                            break;

                        // Column-repeating table: the same scheme as byRow with rows and columns
                        // swapped. Only column c1 receives fp.
                        case CESEnum_TabStyle.byCol:
                            mergeCell = r2 > r1;
                            for (j = c1; j <= c2; j++)
                            {
                                ProcCellInTab_setAtt_(sh, r1, j, FNode, expandRC, ss, j == c1);
                                if (mergeCell)
                                {
                                    setMergeCell(sh, r1, j, r2, j);

                                }
                            }
                            break;

                        case CESEnum_TabStyle.ts_Free:
                            switch (hm)
                            {
                                // Without header merging, every cell of the range gets attributes
                                // and nothing is merged. Only the top-left cell is the first row
                                // for fp.
                                case (int)Enum_Hm.Hm_None:
                                    mergeCell = false;
                                    expandRC = ev + eh;
                                    for (i = r1; i <= r2; i++)
                                    {
                                        for (j = c1; j <= c2; j++)
                                        {
                                            ProcCellInTab_setAtt_(sh, i, j, FNode, expandRC, ss, i == r1 && j == c1);
                                        }
                                    }


                                    break;

                                // Left-loop ranges expand only vertically, because eh is replaced
                                // with "0". Each row is merged across c1..c2.
                                case (int)Enum_Hm.Hm_LeftLoop:
                                    mergeCell = c2 > c1;
                                    expandRC = ev + "0";
                                    for (i = r1; i <= r2; i++)
                                    {
                                        ProcCellInTab_setAtt_(sh, i, c1, FNode, expandRC, ss, i == r1);
                                        if (mergeCell)
                                        {
                                            setMergeCell(sh, i, c1, i, c2);

                                        }
                                    }


                                    break;

                                // Top-loop ranges expand only horizontally, because ev is replaced
                                // with "0". Each column is merged down r1..r2.
                                case (int)Enum_Hm.Hm_TopLoop:
                                    mergeCell = r2 > r1;
                                    expandRC = "0" + eh;
                                    for (j = c1; j <= c2; j++)
                                    {
                                        ProcCellInTab_setAtt_(sh, r1, j, FNode, expandRC, ss, j == c1);
                                        if (mergeCell)
                                        {
                                            setMergeCell(sh, r1, j, r2, j);

                                        }
                                    }


                                    break;
                            }

                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the field's metadata from node FNode onto the cell at 1-based position r, c: css,
        /// table style, base types, binding flag, ignore characters, fp rule, dropdown mode, link,
        /// edit style, field id and dropdown settings. Cells whose style is below -1 keep their
        /// style and receive no field id. Cells at -1 or below skip the expansion, sn and mia
        /// settings.
        /// </summary>
        private void ProcCellInTab_setAtt_(int sh, int r, int c, XmlElement FNode, string expandRC = "00", string cssName = "", bool firstRow = true)
        {
            cell oCell = this.m_oXlBookData.cells[sh][r - 1][c - 1];
            string fldId = FNode.GetAttribute("i");
            // 解决表格明细情况下单元格的css属性没有体现在界面上的问题
            string xl = FNode.GetAttribute("xl");
            if (!string.IsNullOrEmpty(xl))
            {
                oCell.css = xl;
            }
            Enum_baseType bt = Enum_baseType.esTypeNone;
            // The field is looked up by the numeric i attribute. The field's parent table supplies
            // the ts style.
            XlField f = m_oTabs.GetFld(Convert.ToInt32(fldId));

            oCell.ts = ((int)f.Parent.Style).ToString();
            bt = f.BaseType;
            oCell.bt = ((int)bt).ToString();
            oCell.sbt = f.SpecialBaseType.ToString();
            // 字段属性绑定,指示字段属性是否已经绑定
            oCell.fpb = f.PropBinds == null ? null : ((f.PropBinds.Count > 0) ? "1" : null);

            //处理字符串忽略字符
            if (bt == Enum_baseType.esTypeString)
            {
                
                if (!string.IsNullOrEmpty(FNode.GetAttribute("ignoreChar")))
                {
                    oCell.igc = FNode.GetAttribute("ignoreChar");
                }
            }


            //将字段的校验规则添加到cell
            // 加上行->及起始行判断,只有从具有字段校验规则的每行的起始行开始才能带出下拉定义
            if (FNode.HasAttribute("fp") & firstRow)
            {
                oCell.fp = FNode.GetAttribute("fp");
            }
            else
            {
                oCell.fp = "";
            }
           
            //取字段的下拉用方式， 参与制作模式 = ""    履历制作模式 = 1, 履历使用模式 = 2
            oCell.ddm = f.DropdownMode ? "1" : null;

            editStyle s = editStyle.cantEdit;

            // The base type sent to the page is overridden for URL fields, fingerprint fields and
            // 2D-barcode fields. A 2D barcode becomes a render type or an encode type according to
            // its standard entries.
            if (f.isUrl) //自主格式超链接字段
            {
                oCell.bt = ((int)Enum_baseType.esTypeLink).ToString();
            }
            else if (f.InputFingerPrint)//指纹单元格
            {
                oCell.bt = ((int)Enum_baseType.esTypeFingerPrint).ToString();
            }
            else if (f.Is2dBarcode)
            {                
                ESStd2dBarCode objStd2d = new ESStd2dBarCode();
                ESStd2dBarCodeRepo oStd2dRepo = new ESStd2dBarCodeRepo();
                // Reads the barcode standard through its own repository connection. A missing
                // standard is reported with the repository's ErrInfo through ThrowError.
                oStd2dRepo.Connect(m_conn, "", Util.localDbKey(m_conn));
                objStd2d = oStd2dRepo.GetOne(f.StdId);
                if (objStd2d == null)
                {
                    base.ThrowError(oStd2dRepo.ErrInfo);
                }
                oCell.fld2dBarCodeType = ((int)objStd2d.CodeType).ToString();
                foreach (ESRtFldStd item in f.m_oFldStdList)
                {
                    if (item.StdType == CESEnum_StdType.std_2dBarcode)
                    {
                        if (item.UseTypeOf2dBarcode == CesEnum_UseTypeOf2dBarcode.k2dRender)
                        {
                            oCell.bt = ((int)Enum_baseType.esType2dBarcode).ToString();
                            oCell.barcodeMia = item.BarcodeMia ? "1" : "0";
                        }
                        else if (item.UseTypeOf2dBarcode == CesEnum_UseTypeOf2dBarcode.kEncode)
                        {
                            oCell.bt = ((int)Enum_baseType.esTypeEncode).ToString();
                        }
                    }
                }
            }

            // 关联单元格定义
            if (thisBook.LinkFlds != "" && Util.ItemExists(thisBook.LinkFlds, fldId, ","))
            {
                // Cells of fields listed in the book's LinkFlds carry their field id in link.
                oCell.link = fldId;
            }
            // A null style text converts to 0 here. The following test then replaces it with the
            // XML style, or with the field-type style.
            s = (editStyle)Convert.ToInt32(oCell.s);
            // Styles below -1 stop processing immediately, so such cells receive no fid, autos,
            // multi or st.
            if ((int)s < -1) return;
            else if (string.IsNullOrWhiteSpace(oCell.s))
            {
                s = (editStyle)Convert.ToInt32(FNode.GetAttribute("s"));
                // A non-negative XML style is replaced by the style derived from the field's
                // StdType. A style of -1 is kept as it stands.
                if ((int)s > -1)
                {
                    // 根据字段类型判断样式
                    s = stdType2TdStyleNew(f);
                }
                oCell.s = ((int)s).ToString();
            }
            oCell.fid = fldId;

            oCell.autos = moFormat.HasAutos(fldId) ? "1" : "0";
            if (FNode.Attributes.GetNamedItem("multi") != null && FNode.GetAttribute("multi") != "")
            {
                oCell.multi = FNode.GetAttribute("multi");
            }
            if (FNode.Attributes.GetNamedItem("st") != null && FNode.GetAttribute("st") != "")
            {
                oCell.st = FNode.GetAttribute("st");
            }
            // A style of -1 or less ends processing after the common attributes. Expansion flags,
            // sn and mia apply only to editable styles.
            if ((int)s <= -1) { return; }

            if (expandRC != "00") { oCell.e = expandRC; }
            if (FNode.Attributes.GetNamedItem("sn") != null && FNode.GetAttribute("sn") != "")
            {
                // sn is built as StdId followed by "_" and the special base type, for example
                // "15_2" for StdId 15 and special type 2.
                oCell.sn = f.StdId.ToString() + '_' + ((int)f.SpecialBaseType).ToString();
            }
            if (s == editStyle.dropdown || s == editStyle.tree || s == editStyle.list)
            {
                // mia is stored only when it is "1"; otherwise the cell has no mia value.
                if (FNode.Attributes.GetNamedItem("mia") != null && FNode.GetAttribute("mia") == "1") { oCell.mia = FNode.GetAttribute("mia"); }  //高级录入属性,默认关闭
            }



            // Trees and lists override sn as StdId followed by ",1_" and the field id, for example
            // "15,1_301".
            if (s == editStyle.tree || s == editStyle.list)
            {
                // 记录是什么选项树或选项列表在使用,fldId作为树的限制规则编号，可以为空,用于减少下拉框选项数量
                oCell.sn = f.StdId + ",1_" + fldId;
            }
        }

        //根据字段类型决定显示样式
        internal editStyle stdType2TdStyleNew(XlField f)
        {
            editStyle style = editStyle.textbox;
            switch (f.StdType)
            {
                case CESEnum_StdType.std_dropdownList: // 下拉框
                    style = editStyle.dropdown;
                    break;
                case CESEnum_StdType.std_tree: // 树
                    style = editStyle.tree;
                    break;
                case CESEnum_StdType.std_list: // 选项列表
                    style = editStyle.list;
                    break;
                case CESEnum_StdType.std_formula: // 计算单元格
                    style = editStyle.dynamic;
                    break;
                case CESEnum_StdType.std_2dBarcode: // 2维码
                    style = editStyle.k2dBarcodeUseTypeDecode;
                    if (f.m_oFldStdList != null)
                    {
                        if (f.m_oFldStdList.Item(0).UseTypeOf2dBarcode == CesEnum_UseTypeOf2dBarcode.kEncode)
                        {
                            style = editStyle.k2dBarcodeUseTypeEncode;
                        }
                    }

                    break;
                case CESEnum_StdType.std_Signature://签名单元格
                    style = editStyle.sign;
                    break;
                case CESEnum_StdType.std_infoCollection://信息采集单元格
                    style = editStyle.infoCollection;
                    break;
                case CESEnum_StdType.std_formControl://窗体控件
                    style = editStyle.formControl;
                    break;
                default:
                    if (f.StdType > 0) // 普通数字录入字段
                    {
                        style = editStyle.textbox;
                    }

                    break;
            }

            return style;
        }

        /// <summary>
        /// Applies the cell settings stored under moCsRoot. Each child node names a 1-based sheet
        /// in i, and each of its children gives a 1-based r1, c1 with an optional val element, xl
        /// css and merge extent. Cells are written directly, without pushing values; merges of more
        /// than one cell go through setMergeCell.
        /// </summary>
        private void ProcCellInCs_()
        {

            XmlElement curroot = this.moCsRoot;
            if (curroot == null) return;

            int iSh;
            int r1, c1, r2, c2;
            string tmpS;

            foreach (XmlElement node in curroot.ChildNodes)
            {
                int.TryParse(node.GetAttribute("i"), out iSh);

                iSh--;
                foreach (XmlElement cns in node.ChildNodes)
                {
                    tmpS = "";

                    int.TryParse(cns.GetAttribute("r1"), out r1);
                    int.TryParse(cns.GetAttribute("c1"), out c1);
                    cell oCell = this.m_oXlBookData.cells[iSh][r1 - 1][c1 - 1];

                    XmlElement valNode = (XmlElement)cns.SelectSingleNode("val");
                    if (valNode != null)
                    {
                        tmpS = valNode.GetAttribute("v");
                        oCell.v = tmpS;
                        string txt = valNode.InnerText;
                        // An empty inner text falls back to the v attribute, so the value itself
                        // is displayed.
                        if (txt == "")
                        {
                            txt = tmpS;
                        }
                        if (this.moCalculator.DontDisplayZeros)
                        {
                            if (Util.IsNumeric(tmpS))
                            {
                                // With DontDisplayZeros, only exactly "0" is hidden, matching
                                // ProcOneCell_.
                                txt = (tmpS == "0") ? "" : txt;
                            }
                        }
                        oCell.txt = txt;
                    }

                    tmpS = cns.GetAttribute("xl");
                    if (tmpS.Length > 0)
                    {
                        oCell.css = tmpS;
                    }
                    // A missing r2 or c2 means the range ends at r1 or c1, so a single cell is
                    // never merged.
                    if (cns.HasAttribute("r2"))
                    {
                        int.TryParse(cns.GetAttribute("r2"), out r2);
                    }
                    else
                    {
                        r2 = r1;
                    }
                    if (cns.HasAttribute("c2"))
                    {
                        int.TryParse(cns.GetAttribute("c2"), out c2);
                    }
                    else
                    {
                        c2 = c1;
                    }
                    if ((r2 > r1) | (c2 > c1))
                    {
                        this.setMergeCell(iSh, r1, c1, r2, c2);
                    }
                }
            }

        }

        /// <summary>
        /// Merges a 1-based rectangle: the top-left cell receives rowSpan and colSpan, and every
        /// other covered cell is set to notInTable. Those cells are emptied and marked with their
        /// row and column offsets, and each change is pushed when mhResult exists. A top-left cell
        /// whose style is "-4" is left unmerged.
        /// </summary>
        private void setMergeCell(int sheetNo, int r1, int c1, int r2, int c2)
        {
            int r, c;
            int i, j;
            List<List<cell>> cells = this.m_oXlBookData.cells[sheetNo];
            cell oCell = Util.GetCell(cells, r1, c1);
            if (!string.IsNullOrEmpty(oCell.s)) {
                if (oCell.s == "-4") { return; }
            }
                

            // Spans count cells, for example r1 3 and r2 5 give rowSpan "3". A single-row or
            // single-column span leaves that attribute unset.
            if (r2 > r1) { oCell.rowSpan = (r2 - r1 + 1).ToString(); }
            if (c2 > c1) { oCell.colSpan = (c2 - c1 + 1).ToString(); }

            if (mhResult!= null)
            {
                this.PushMerge(ref mhResult, sheetNo, r1, c1, oCell.v, oCell.txt, "", r2 - r1 + 1, c2 - c1 + 1, oCell.css, "", "");
            }
             
            for (i = 0; i <= r2 - r1; i++)
            {
                r = r1 + i;
                List<cell> rowXl;
                // Rows beyond the grid end the merge loop, and columns beyond a row's length end
                // that row, so out-of-range parts are ignored.
                if (r > cells.Count) break;
                rowXl = cells[r - 1];
                for (j = 0; j <= c2 - c1; j++)
                {
                    if (i != 0 || j != 0)
                    {
                        c = c1 + j;
                        if (c > rowXl.Count()) break;
                        cell oCellM = Util.GetCell(cells,r,c);
                        oCellM.s = ((int)editStyle.notInTable).ToString();
                        oCellM.v = null;
                        oCellM.txt = null;
                        oCellM.rowSpan = null;
                        oCellM.colSpan = null;
                        // Offsets record the distance from the top-left cell, for example i 1 and
                        // j 2 give mergedR "1" and mergedC "2". ProcOneCell_ and ProcOneCell_SetV_
                        // skip any cell carrying them.
                        if(i>0) { oCellM.mergedR = i.ToString(); }
                        if(j>0) { oCellM.mergedC = j.ToString(); }

                        if (mhResult != null)
                        {

                            if (i != 0 || j != 0)
                            {
                                this.PushMerge(ref mhResult,sheetNo,r,c,"","", ((int)editStyle.notInTable).ToString(), 0, 0,"",oCellM.mergedR,oCellM.mergedC);
                            }
                        }

                    }
                }
            }

        }

        #region  单元格、格式 匹配文件中样式的定义

        /// <summary>
        /// pt 转换为 px
        /// pt=72/72dpi = 1英寸   px=96/96dpi=1英寸 √
        /// </summary>
        /// <param name="v">点</param>
        /// <returns>像素</returns>
        private double Pt2Px(double v)
        {
            // Converts at 72 points and 96 pixels per inch, so 12pt becomes 16px.
            return (v / 72) * 96;
        }

        #endregion
        /// <summary>
        /// Entry point for "addrow", "addcol", "delrow" and "delcol": any other type counts as a
        /// column operation. sh, r and c are 0-based, and rOc becomes the 1-based row or column
        /// being acted on.
        /// </summary>
        public void ExpandRowCol(string type, int val, int sh, int r, int c,bool atFstRowBottom=true)
        {
            string insertFlag = type == "delrow" || type == "addrow" ? "r" : "c";
            //从前端位置定位到表头表体 
            int rOc = insertFlag == "r" ? r : c;
            rOc++;
            if (type == "delrow" || type == "delcol")
            {
                this.DelRC(insertFlag, val, rOc, 0, sh, r, c);
                return;
            }
            //针对表体同一张表不同剖面/选区的扩展
            string strXPath = string.Format("t/f[@sh='{0}' and @r1<={1} and  {1}<=@r2 and @c1<={2} and {2}<=@c2]"
                , sh + 1, r + 1, c + 1);
            // Finds the field node whose range contains the 1-based position, then uses its parent
            // t node as the table to expand.
            XmlNode parentNode = this.moTsNode.SelectSingleNode(strXPath);
            XmlElement tNode = parentNode.ParentNode as XmlElement;
            // Inside a field range, the insertion copies from one position earlier. For example, r
            // 5 gives rOc 6, and with field rows 3..10 that becomes 5; at row 3 or row 10 it stays
            // 6.
            if (rOc > Util.GetAttributeInt(parentNode, insertFlag + "1", 0) && rOc < Util.GetAttributeInt(parentNode, insertFlag + "2", 0))
            {
                rOc--;
            }
            ExpandForm(insertFlag, val, rOc, tNode, true,false,atFstRowBottom:atFstRowBottom);
        }

        /// <summary>判断是否可以进行删除行列操作，a.删除后列按行扩展但删除范围包含按列扩展的字段或b.删除后行按列扩展但删除范围包含按行扩展的字段则不可删除
        /// </summary>
        /// <param name="sh"></param>
        /// <param name="insertAt"></param>
        /// <param name="baseRC"></param>
        /// <param name="delNum"></param>
        public bool CanDelRC(int sh, string insertAt,int baseRC,int delNum,ref string errMsg)
        {
            int opRC = baseRC;//起始行 
            int opEndRC = baseRC + delNum - 1;//结束列           
            string strXPath = string.Format("t[@sh={0} and @s={1} and ((@{2}1<={3} and {3}<=@{2}2) or (@{2}1<={4} and {4}<=@{2}2)) ]", sh + 1, insertAt == "r" ? 3 : 2, insertAt, opRC, opEndRC);
            XmlNode node = this.moTsNode.SelectSingleNode(strXPath);
            if (node != null)
            {
                string strErr = insertAt == "r" ? VBFuncs.GetString(this.mRm, "R84302", "删除范围中包含了按列循环的数据表 @ 的字段,不能删除。") : VBFuncs.GetString(this.mRm, "R84303", "删除范围中包含了按行循环的数据表 @ 的字段,不能删除");
                // The message names the blocking table through its n attribute.
                errMsg = m_err.GetErrMsg(strErr, Util.GetAttribute(node, "n"));
                return false;
            }
            return true;
        }

        /// <summary>XML字段属性扩展 
        /// </summary>
        /// <param name="insertFlag"></param>
        /// <param name="insFillRowNum">表体扩展的自动填充行数 - insertFlag:r扩展表体行数、c扩展表体列数 </param>
        /// <param name="CopyFromRc">拷贝行号 - insertFlag:r扩展表体行、c扩展表体列 </param>
        /// <param name="tNode">经处理后的的表体xml节点信息</param>
        /// <param name="insertBlankRow">是否对刚插入的行/列的数据进行初始化，调用入口涂涂改 - insertFlag:r扩展表体行、c扩展表体列 </param>
        public void ExpandForm(string insertFlag, int insertRowNum, int CopyFromRc, XmlNode tNode, bool insertBlankRow = true,
            bool CallOnOpenCase = false, 
            bool atFstRowBottom = true)
        {
            // The table's sh is 1-based, so sh here is the 0-based sheet index.
            int sh = Util.GetAttributeInt(tNode, "sh", 0) - 1;
            int tabId = Util.GetAttributeInt(tNode,"i",0);
            bool needRecalculateAll = false;//计算原始数据所在行/列号
            int jsHmRc;
            //结构定义里r1-r2是实际数据可用范围，不是全部表头+数据范围
            if (Util.GetAttribute(tNode, "s") == "1" || Util.GetAttribute(tNode, "s") == "1")
            {
                // For tables with s "1", the boundary is the table's own r2 or c2. Otherwise it is
                // the end of the field node with hm 0, which is the summary row or column.
                jsHmRc = Util.GetAttributeInt(tNode, insertFlag + "2", 0);
            }
            else
            {
                jsHmRc = Util.GetAttributeInt(tNode.SelectSingleNode("f[@hm=0]"), insertFlag + "2", 0); //计算汇总行
            }
            //CopyFromRc 按行扩展 插入行/列的行/列号 按列扩展 插入行/列的行/列号
            //addrow addcol 复制插入行/列的行/列号=当前行/列；
            //expandRow expandCol 复制插入行/列的行/列号=表体最后非汇总的行列；
            if (CopyFromRc == 0)
            {
                // Without an explicit source, the row or column just before the summary is copied;
                // for example, jsHmRc 20 gives 19.
                CopyFromRc = jsHmRc - 1;
            }
            if (CopyFromRc == jsHmRc) //插入汇总行/列的情况
            {
                // Copying from the summary row or column itself asks the helper to recalculate
                // everything.
                needRecalculateAll = true;
            }

            int rcToInsert = CopyFromRc;//插入新行/列行/列号
            // New rows go after the copy source unless the source is the summary position. For
            // example, with jsHmRc 20, a source of 19 inserts at 20, and a source of 20 also
            // inserts at 20.
            if (rcToInsert < jsHmRc)
            {
                rcToInsert++;
            }

            bool needReplyLocMergedFlds = false;

            // Fields merged across the insertion position are unmerged first.
            // needReplyLocMergedFlds records whether they must be merged again after the
            // expansion.
            string mergedFlds=this.m_oTabs.GetIsMergeFldsOnRC(insertFlag, rcToInsert);

            if (!string.IsNullOrEmpty(mergedFlds))
            {
                needReplyLocMergedFlds = this.UnmergeOrMergeFlds(mergedFlds, true);                
            }


            var strXmlDef = moTpRoot.OuterXml;
            string arr = ""; //扩展后表体真正的插入行、列范围的单元格数据集合

            // The helper rewrites the full template XML and the print properties in place, may
            // move rcToInsert, and returns the inserted range's cell data in arr.
            m_oWebContentHelper.ExpandTableForWeb(this.thisBook.kk, ref strXmlDef, tabId, ref arr, ref thisBook.PrintProp,insertRowNum, insertFlag,
                ref rcToInsert, rcToInsert, needRecalculateAll);


            // Sheet sizes are read before LoadTpRoot rebuilds the grid from the new XML, so the
            // actual growth can be measured afterwards.
            int r1RcBefore = this.m_oXlBookData.sheets[sh].rows;//表体开始行数
            int c1RcBefore = this.m_oXlBookData.sheets[sh].cols;//表体开始列数
            this.LoadTpRoot(strXmlDef);//释放单元格对象，还原为原始XML数据
            m_oWebContentHelper.UpdFsDeepth(thisBook.kk, m_hAllFormula);
            int r1RcNow = this.m_oXlBookData.sheets[sh].rows;//扩展后表体开始行数
            int c1RcNow = this.m_oXlBookData.sheets[sh].cols;//扩展后表体开始列数

            // The sheet may grow by more than requested. For example, a request for 2 rows with
            // growth of 5 fills the extra 3 rows, starting at the old row count plus 2, as blank
            // rows.
            int insertRowPoMoreRc1Rc = r1RcNow - r1RcBefore;
            int insertColPoMoreCfc1Cf = c1RcNow - c1RcBefore;
            //插入行时复制公式某行后面的内容
            if (insertFlag == "r")
            {
                expandArrV0_R(this.m_oXlBookData.cells[sh], CopyFromRc, insertRowNum, insertBlankRow);
                if (insertRowPoMoreRc1Rc > insertRowNum)
                {
                    expandArrV0_R(this.m_oXlBookData.cells[sh], r1RcBefore + insertRowNum, insertRowPoMoreRc1Rc - insertRowNum, true);
                }
            }
            //插入列时复制公式某列直接的内容
            else
            {
                expandArrV0_C(this.m_oXlBookData.cells[sh], CopyFromRc, insertRowNum, insertBlankRow);
                if (insertColPoMoreCfc1Cf > insertRowNum)
                {
                    expandArrV0_C(this.m_oXlBookData.cells[sh], c1RcBefore + insertRowNum, insertColPoMoreCfc1Cf - insertRowNum, true);
                }
            };
            if (needReplyLocMergedFlds)
            {
                UnmergeOrMergeFlds(mergedFlds, false);
            }
            // Formula recalculation starts right after the copy source, covering insertRowNum
            // positions. When the source was the summary position it starts at that position and
            // covers one more; for example, source 19 with jsHmRc 20 and 2 inserted gives start 20
            // and count 2, while source 20 gives start 20 and count 3.
            if (!CallOnOpenCase) { calFormulasOnExpened(true, insertFlag, CopyFromRc < jsHmRc ? CopyFromRc + 1 : CopyFromRc, CopyFromRc < jsHmRc ? insertRowNum : insertRowNum + 1, sh + 1); calFormatConditions_All(); };

            //调整插入位置 -暂只支持向下，向右扩展
            if (!atFstRowBottom)
            {
                // When the inserted block should not stay below the source, MoveArrV0_R is given
                // the source position and the position insertRowNum further on.
                this.MoveArrV0_R(this.m_oXlBookData.cells[sh], CopyFromRc, CopyFromRc + insertRowNum);
            }
        }
    }
}
