/*
 * Field-level work on an open case workbook: barcode encode and decode, auto-id generation,
 * formula recalculation, merge bookkeeping when rows or columns are added, picture and link cells,
 * signature checks, and the rc XML of record data. Encode and auto-id share one path:
 * moBaseBook.xl_2_localDb runs first, the grouped field list goes to cESM, and showDataOnFlds
 * writes the produced values back to the sheet. Formula work shares m_hFormulaCells as a pending
 * set. The GetNeedCal* methods and calFormulasOnExpened add to it, and CalFormulas computes it
 * into mhResult and then empties it. makeRcXml reads each field cell through getValForXml, which
 * serves WPS books from JsBookData and others from the m_oXlBookData cell grid, then trims the
 * template with print_cutSheet.
 */
using CLDBCommon;
using EsWeb.Models;
using EsWeb.Utility.ESWebCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using NPOI.SS.Formula;
using System.Collections.Concurrent;
using System.Drawing;
using System.Resources;
using System.Text;

namespace EsWeb.Utility.ESWebCore
{
    public partial class WebBookRepo : ESBaseObj
    {
        /// <summary>
        /// Returns "fld|width\height" for one field token such as "F12". The size is that of the
        /// field's cell area, taken from GetCellSize, minus 2 on each side. When the token has no
        /// number after its leading F, or no such field exists, the given w and h are used instead.
        /// With GetFldSize's 300 that gives "F12|298\298".
        /// </summary>
        private string _GetFldSize(string fld, int w, int h)
        {
            Size newSize = new Size(w, h);
            int nt = 0;
            // TrimStart strips every leading 'F', so the rest must parse as an integer field id or
            // the fallback size is returned.
            if (int.TryParse(fld.TrimStart('F'), out nt) == false) { return fld + "|" + (newSize.Width - 2).ToString() + "\\" + (newSize.Height - 2).ToString(); }
            XlField oFld = xlTables.GetFld(nt);
            if (oFld == null) { return fld + "|" + (newSize.Width - 2).ToString() + "\\" + (newSize.Height - 2).ToString(); }
            newSize = new Size(w, h);
            // Which cells are measured depends on the table style. OneRecTall uses the whole
            // range, OneRecWide the first row across all columns, and OneRecWideTransPose the
            // first column down all rows. Any other style uses only the top-left cell.
            if (oFld.Parent.Style == CESEnum_TabStyle.OneRecTall) { newSize = GetCellSize(oFld.sheetId, oFld.Rng.r1, oFld.Rng.c1, oFld.Rng.r2, oFld.Rng.c2); } else if (oFld.Parent.Style == CESEnum_TabStyle.OneRecWide) { newSize = GetCellSize(oFld.sheetId, oFld.Rng.r1, oFld.Rng.c1, oFld.Rng.r1, oFld.Rng.c2); } else if (oFld.Parent.Style == CESEnum_TabStyle.OneRecWideTransPose) { newSize = GetCellSize(oFld.sheetId, oFld.Rng.r1, oFld.Rng.c1, oFld.Rng.r2, oFld.Rng.c1); }
            else { newSize = GetCellSize(oFld.sheetId, oFld.Rng.r1, oFld.Rng.c1, oFld.Rng.r1, oFld.Rng.c1); }
            // The 2 subtracted from each dimension also applies to the fallback returns above, so
            // every result is 2 smaller than the measured or given size.
            return fld + "|" + (newSize.Width - 2).ToString() + "\\" + (newSize.Height - 2).ToString();
        }

        /// <summary>
        /// Takes groups of the form "idx:F1,F2;idx2:F3" and replaces each token with its
        /// _GetFldSize result, keeping the grouping. For example, "5:F10,F11" becomes
        /// "5:F10|w\h,F11|w\h". The groups are rejoined key-first through joinHash.
        /// </summary>
        private string GetFldSize(string flds)
        {
            int w = 300;
            int h = 300;
            string idx = "";
            string strSizes = "";
            string strRtids = "";
            string[] arrRtids;
            int rtfLen = 0;
            string[] itemArr = flds.Split(';');
            int itemArrLen = itemArr.Length;
            Dictionary<string, string> sizeDics = new Dictionary<string, string>();
            for (int i = 0; i < itemArrLen; i++)
            {
                // Each group must contain ':'. Without one, the [1] index throws.
                idx = itemArr[i].Split(':')[0];
                strRtids = itemArr[i].Split(':')[1];
                arrRtids = strRtids.Split(',');
                rtfLen = arrRtids.Length;
                strSizes = "";
                for (int j = 0; j < rtfLen; j++)
                {
                    Pubfunc.f_appItemToList(_GetFldSize(arrRtids[j], w, h), ref strSizes, ",");
                }
                // A repeated idx makes Dictionary.Add throw, so the caller must send each group
                // key once. The encode path guarantees this by grouping first.
                sizeDics.Add(idx, strSizes);
            }
            if (sizeDics.Count > 0)
            {
                flds = joinHash(ref sizeDics, ";", ":", true);
            }
            else
            {
                flds = "";
            }
            return flds;
        }
        /// <summary>
        /// Concatenates the entries in the dictionary's enumeration order, with itemSpe between
        /// them. Each entry is "key+sep+val" when keyIsFirst is true, otherwise "val+sep+key". An
        /// empty dictionary yields "". For example, {"5":"a","6":""} with ";", ":" and true gives
        /// "5:a;6".
        /// </summary>
        public string joinHash(ref Dictionary<string, string> objHash, string itemSpe = "", string keyValSpe = "", bool keyIsFirst = false)
        {
            string addHashedItemMiaStr = "";
            int count = 0;
            string hashedItem = "";
            foreach (string key in objHash.Keys)
            {
                string val = objHash[key];
                // The key alone is written when the value is empty, when no key/value separator is
                // given, or when key and value are equal.
                if (val.Length > 0 && keyValSpe.Length > 0 && key != val)
                {
                    if (keyIsFirst == false)
                    {
                        hashedItem = val + keyValSpe + key;
                    }
                    else
                    {
                        hashedItem = key + keyValSpe + val;
                    }
                }
                else
                {
                    hashedItem = key;
                }
                // The separator is added before every item except the first, so the result has no
                // leading or trailing itemSpe.
                if (count > 0)
                {
                    addHashedItemMiaStr = addHashedItemMiaStr + itemSpe;
                }
                addHashedItemMiaStr = addHashedItemMiaStr + hashedItem;
                count++;
            }
            return addHashedItemMiaStr;

        }

        /// <summary>
        /// Generates barcodes for the fields named in fldsHasEncode and then redisplays those
        /// fields. The input is a comma list of "a.b" pairs. It is regrouped by the part before the
        /// dot, so "3.F1,3.F2,4.F5" becomes "3:F1,F2;4:F5". Sizes are then attached by GetFldSize
        /// before the list goes to cESM.CreBarcode.
        /// </summary>
        public void EncodeOnFldChged(string fldsHasEncode, string bindTabs, XlRng? rngLimit = null, bool hasMatchRng = false)
        {
            string strBcFields = "";
            Dictionary<string, string> idAndflds = new Dictionary<string, string>();
            // This runs before parsing and before CreBarcode, with the same range limit, tables
            // and match flag that the caller passed in.
            moBaseBook.xl_2_localDb(rngLimit, bindTabs, hasMatchRng);
            foreach (string kAndfield in fldsHasEncode.Split(','))
            {
                // Only the first two dot-separated parts are used. An item without a dot throws on
                // the [1] index.
                string[] fIdAndfId = kAndfield.Split('.');
                if (idAndflds.ContainsKey(fIdAndfId[0]))
                {
                    idAndflds[fIdAndfId[0]] = idAndflds[fIdAndfId[0]] + "," + fIdAndfId[1];
                }
                else
                {
                    idAndflds.Add(fIdAndfId[0], fIdAndfId[1]);
                }
            }
            foreach (string idAndf in idAndflds.Keys)
            {
                //分区id:r.c,r.c,r.c
                Pubfunc.f_appItemToList(idAndf + ":" + idAndflds[idAndf], ref strBcFields, ";");
            }
            // The grouped list without sizes is kept here for redisplay, while barcodeFlds carries
            // the sizes that CreBarcode needs.
            string HasEncodeFlds = strBcFields;
            string barcodeFlds = GetFldSize(strBcFields);
            cESM oEm = new cESM();
            oEm.Connect(m_conn, "", Util.localDbKey(m_conn));//set m_conn之类
            // On failure, cESM's error text is thrown and no field is redisplayed.
            if (!oEm.CreBarcode(thisBook.kk, thisBook.RtId, thisBook.wftId, thisBook.RcId, barcodeFlds))
            {
                throw new Exception(oEm.ErrDescription);
            }
            if (!string.IsNullOrEmpty(HasEncodeFlds))
            {
                // The flag pattern differs from the one in MakeAutoIdOnFldChged, which passes
                // true, false in the last two positions instead of false, true.
                showDataOnFlds(HasEncodeFlds, false, true, false, true);
            }
        }
        /// <summary>
        /// Shows every table of the opened case and collects barcode triggers along the way.
        /// Encoding then runs once for all of them at the end. InsRCOnOpenCase_ runs before any
        /// table is shown.
        /// </summary>
        public void showDataOnOpenCase_(bool CallOnOpenCase = false, bool callForShowAutoId = false, bool callForEncode = false, bool callForDecode = false)
        {
            InsRCOnOpenCase_();
            string bcTabs = "";
            string TriggerBrcode = "";
            string TriggerTabs = "";
            for (int i = 0; i < m_oTabs.Count; i++)
            {
                XlTable oTab = m_oTabs.Item(i);
                // m_hBarcodeTabs is keyed "T" plus the TabId. A table without an entry leaves
                // bcTabs empty and triggers no rule.
                if (m_hBarcodeTabs.ContainsKey("T" + oTab.TabId.ToString()))
                {
                    bcTabs = m_hBarcodeTabs["T" + oTab.TabId.ToString()];
                }
                // OneRecTall tables and match-range tables have their own display routines. Every
                // other style goes through showData_n_.
                if (oTab.Style == CESEnum_TabStyle.OneRecTall)
                {
                    showData_1_(oTab, CallOnOpenCase);
                }
                else if (oTab.Style == CESEnum_TabStyle.Matchrng)
                {
                    showData_match(oTab, CallOnOpenCase);
                }
                else
                {
                    showData_n_(oTab, CallOnOpenCase);
                }

                // The trigger rule is evaluated after the table's data has been shown, so it sees
                // the displayed values.
                if (!string.IsNullOrEmpty(bcTabs))
                {
                    Rules rules = new Rules(this, m_conn);
                    rules.Rule_TriggerRule(bcTabs, oTab);
                    // Clearing bcTabs stops the next table, which may have no entry, from reusing
                    // this table's trigger list.
                    bcTabs = "";
                    if (rules.TriggerList.Brcodes.Count > 0)
                    {
                        TriggerBrcode += (!string.IsNullOrEmpty(TriggerBrcode) ? "," : "") + string.Join(",", rules.TriggerList.Brcodes);
                        // The table part is the text before the first dot of each barcode entry.
                        // Distinct works within one table only. For example,
                        // ["3.F10","3.F11","4.F2"] adds "3,4".
                        TriggerTabs += (!string.IsNullOrEmpty(TriggerTabs) ? "," : "") + string.Join(",", rules.TriggerList.Brcodes.Select(it => it.Split('.')[0]).Distinct());
                    }
                }

            }
            // All triggered barcodes are encoded in a single EncodeOnFldChged call, with a newly
            // constructed XlRng as the range limit.
            if (!string.IsNullOrEmpty(TriggerBrcode))
            {
                XlRng rngLimit = new XlRng();
                EncodeOnFldChged(TriggerBrcode, TriggerTabs, rngLimit);
            }
        }



        /// <summary>
        /// Gathers the formula cells for the loaded page, then runs the calculation only when that
        /// left the pending set non-empty.
        /// </summary>
        private void calFomulasOnPageLoad(bool expandedForm = false)
        {
            getFomulaCellsOnPageLoad();
            if (NeedCalFormulas)
            {
                CalFormulas();
            }
        }

        /// <summary>
        /// Computes every pending formula cell into mhResult, then empties the set. A second call
        /// with nothing pending returns at once.
        /// </summary>
        public void CalFormulas()
        {
            if (m_hFormulaCells.Count == 0)
            {
                return;
            }
            moCalculator.doCalculate(m_hFormulaCells, ref mhResult);
            // Clearing after each calculation means each batch of changes is computed once. Later
            // GetNeedCal* calls start from an empty set.
            m_hFormulaCells.Clear();
        }

        /// <summary>
        /// True while m_hFormulaCells holds at least one cell not yet calculated.
        /// </summary>
        public bool NeedCalFormulas { get { return m_hFormulaCells.Count > 0; } }

        

        /// <summary>
        /// Copies data-validation settings from the book's validation records onto the matching
        /// cells of m_oXlBookData.
        /// </summary>
        private void ProcCellDataValidation()
        {
            using (IESRecordset rs = m_oWebContentHelper.GetAllDvsRs(thisBook.kk))
            {
                while (rs.eof == false)
                {
                    // The id is "sheet-row-col"; "1-5-3" reads sheet 1, row 5, column 3. A part
                    // that is not an integer makes int.Parse throw.
                    string[] arrFld = rs.get_fieldsText("id").Split('-');
                    int nSheetNo = int.Parse(arrFld[0]);
                    int r = int.Parse(arrFld[1]);
                    int c = int.Parse(arrFld[2]);
                    int dvt = rs.get_fieldsInt("t");
                    cell oCell = Util.GetCell(m_oXlBookData.cells, nSheetNo, r, c);
                    // A type of 0 or less leaves the cell's validation fields unchanged.
                    if (dvt > 0)
                    {
                        oCell.dvt = dvt.ToString();
                        string si = rs.get_fieldsText("si");
                        // The si, it and im values are copied only when si is exactly the text
                        // "True". ime is copied for any positive type.
                        if (si == "True")
                        {
                            string it = rs.get_fieldsText("it");
                            string im = rs.get_fieldsText("im");
                            oCell.dvsi = si;
                            oCell.dvit = it;
                            oCell.dvim = im;
                        }
                        oCell.ime = rs.get_fieldsText("ime");
                    }
                    rs.MoveNext();
                }
            }
        }

        /// <summary>
        /// 如果是新创建、第一步流转或未保存时
        /// </summary>
        /// <returns></returns>
        private bool calAllFormulas_()
        {
            // || binds looser than &&, so a new book alone makes this true. Otherwise it needs a
            // non-empty WiId, a non-zero isFirst and IsNewWi together.
            return thisBook.IsNew || (thisBook.WiId != "" && thisBook.isFirst != 0 && thisBook.IsNewWi);
        }
        /// <summary>
        /// Resolves a picture cell by the name v in case_pic for this book. When a row is found,
        /// its relative path goes into oCell.src and the row's r and c are set to this cell's
        /// position.
        /// </summary>
        private void ProcOneCell_pic_(ref EsWeb.Models.cell oCell, string v, int r, int c)
        {
            cESParams oPars = new cESParams();
            oPars.SetText(0, "kk", thisBook.kk, false, false, "=");
            oPars.SetText(1, "name", v, false, false, "=");

            using (IESRecordset rs = m_oLocalDba.SelectTable("case_pic", "path", oPars))
            {

                // When no row exists, src is cleared and the table is not updated.
                if (rs.eof)
                {
                    oCell.src = "";
                    return;
                }
                string path = rs.get_fields("path", "")?.ToString();
                oCell.src = Util.MakeRelative(path);
            }
            // oPars, the kk and name filter used for the select, is reused as the WHERE parameters
            // of the update.
            cESParams pars = new cESParams();
            pars.SetInt(0, "r", r, false, "=");
            pars.SetInt(1, "c", c, false, "=");
            m_oLocalDba.UpdateTable("case_pic", pars, oPars);

        }


        /// <summary>
        /// Resolves a link cell by the name v in case_link, filling src and txt on the cell and
        /// recording the cell's r and c on the matching row. When no row exists, the cell is left
        /// as it was.
        /// </summary>
        private void ProcOneCell_link_(ref EsWeb.Models.cell oCell, string v, int r, int c)
        {
            cESParams oPars = new cESParams();
            oPars.SetText(0, "kk", thisBook.kk, false, false, "=");
            oPars.SetText(1, "name", v, false, false, "=");
            string path = "";
            string sTxt = "";
            using (IESRecordset rs = m_oLocalDba.SelectTable("case_link", "path,type,display", oPars))
            {
                if (rs.eof)
                {
                    return;
                }
                path = rs.get_fields("path", "")?.ToString();
                // The path is made relative only when it is non-empty, does not contain "http:" in
                // any letter case, and the row's type is not "@URL".
                if (path.ToLower().Contains("http:") == false && rs.get_fields("type", "")?.ToString() != "@URL" && !string.IsNullOrEmpty(path))
                {
                    path = Util.MakeRelative(path);
                }
                sTxt = rs.get_fields("display", "")?.ToString();
                // A link row with no path gives the cell a token tk instead: the MD5 of the name
                // joined with the login session id.
                if (string.IsNullOrEmpty(path))
                {
                    oCell.tk = Util.Md5(v + m_conn.loginInfo.sesId);
                }
            }
            // The display text wins; when it is empty, the path itself is shown.
            string newTxt = sTxt == "" ? path : sTxt;
            oCell.src = path;
            oCell.txt = newTxt;
            cESParams pars = new cESParams();
            pars.SetInt(0, "r", r, false, "=");
            pars.SetInt(1, "c", c, false, "=");
            m_oLocalDba.UpdateTable("case_link", pars, oPars);
        }
        /// <summary>
        /// Checks a signature field. It rebuilds the text of the fields the signature covers and
        /// compares it with the content stored when the signature was made. A field with no sign
        /// record fails.
        /// </summary>
        private bool validSign(XlField f)
        {
            // The sign records for this RcId are loaded once and cached in m_oSignRcs for later
            // calls.
            if (m_oSignRcs == null)
            {
                ESSignRcRepo oSignRcRepo = new ESSignRcRepo();
                oSignRcRepo.Connect(m_conn, "", "");
                m_oSignRcs = oSignRcRepo.GetListByRcId(thisBook.RcId);
            }
            ESSignRcInfo oSrc = m_oSignRcs.Item(f.LocalName);
            if (oSrc == null)
            {
                return false;
            }
            cESM oEm = new cESM();
            {
                oEm.Connect(m_conn, "", Util.localDbKey(m_conn));
                string sFsv = "";
                // The covered fields come from the sign record's BindRtfIds. When that is empty
                // but protected content exists, they come from the first standard of the field's
                // ESRtField definition instead.
                if (oSrc.BindRtfIds != "")
                {
                    sFsv = oEm.GetSignFldsValues(thisBook.kk, thisBook.RtId, oSrc.BindRtfIds);

                }
                else if (oSrc.ProtectContent != "")
                {
                    XlTable xlTab = f.Parent;
                    ESRtField oFld = m_oESTabs.Item("T" + xlTab.TabId.ToString()).Fields.Item(f.LocalName);
                    sFsv = oEm.GetSignFldsValues(thisBook.kk, thisBook.RtId, oFld.FldStdList[0].FldSign.BindRtfIds);
                }
                // When both BindRtfIds and ProtectContent are empty, sFsv stays "" and equals "",
                // so the result is true.
                return sFsv.Equals(oSrc.ProtectContent);
            }
        }

        /// <summary>
        /// Extends a vertical merge at column c by insNum inserted rows. It grows the root cell's
        /// rowSpan and shifts the mergedR offsets of the merged cells below. sC lists the columns
        /// already handled in this pass.
        /// </summary>
        private void expandArrV0_setMergeR(EsWeb.Models.cell oCell, List<List<cell>> arrTab, List<cell> arrTrOld, List<cell> arrTrBase, ref string sC, int r, int c, int insNum)
        {
            // A column already in sC has had its root adjusted during this pass, so it is skipped
            // to avoid growing the span twice.
            if (Pubfunc.f_itemExists(c.ToString(), sC, ","))
            {
                return;
            }

            cell rootCell;

            // A cell carrying its own rowSpan is a root. The root is then taken from arrTrOld at
            // c, and this cell loses its span and gets s = "-5". Otherwise the root lies mergedR
            // rows above r.
            if (!string.IsNullOrWhiteSpace(oCell.rowSpan))
            {
                rootCell = arrTrOld[c];
                oCell.rowSpan = "";
                oCell.s = "-5";
            }
            else
            {
                rootCell = Util.GetCell(arrTab, r - Convert.ToInt32(oCell.mergedR), c);
            }

            // An empty rowSpan converts to 0 here before insNum is added.
            rootCell.rowSpan = (Convert.ToInt32(rootCell.rowSpan) + insNum).ToString();

            int x, y, z;

            // This is the count of extra columns the root covers: an empty colSpan gives 0, and
            // "3" gives 2.
            int colSpan = (string.IsNullOrWhiteSpace(rootCell.colSpan) ? 1 : Convert.ToInt32(rootCell.colSpan)) - 1;
            //主体新的一行第二列开始初始化mergeR 为0， 不会出现null值的情况
            for (z = 0; z <= colSpan; z++)
            {
                // Every column the root covers in the base row gets mergedR "0" when it has none,
                // so later arithmetic on it has a number.
                if (string.IsNullOrEmpty(Util.GetCell(arrTrBase, c + z).mergedR))
                    Util.GetCell(arrTrBase, c + z).mergedR = "0";
            }

            // All covered columns c through c+colSpan are recorded, so the other columns of the
            // same merge are skipped when they are reached.
            if (sC.Length > 0)
            {
                sC += ",";
            }
            sC += c;

            for (z = 1; z <= colSpan; z++)
            {
                sC += "," + (c + z);
            }

            // This is the number of merged rows below r still to shift. For example, a rowSpan
            // grown from 3 to 5 with insNum 2 and mergedR 1 gives 5-1-1-2 = 1 row, whose mergedR
            // rises by 2.
            for (y = Convert.ToInt32(rootCell.rowSpan) - Convert.ToInt32(oCell.mergedR) - 1 - insNum, x = 1; x <= y; x++)
            {
                for (z = 0; z <= colSpan; z++)
                {
                    // Rows beyond the end of arrTab are not touched. Cells with an empty mergedR
                    // are left unchanged.
                    if (arrTab.Count >= r + x)
                    {
                        cell oCell2 = Util.GetCell(arrTab, r + x, c + z);
                        if (!string.IsNullOrEmpty(oCell2.mergedR))
                        {
                            oCell2.mergedR = (Convert.ToInt32(oCell2.mergedR) + insNum).ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extends a horizontal merge by insNum inserted columns. It grows the root's colSpan once
        /// per root row and shifts the mergedC of the merged cells to the right. It returns false
        /// when the cell belongs to no horizontal merge.
        /// </summary>
        private bool expandArrV0_setMergeC(EsWeb.Models.cell oCell, List<List<cell>> arrTab, List<cell> arrTrOld, ref string sR, int r, int c, int insNum)
        {
            cell rootCell;
            int rootR = r;
            // A cell with its own colSpan is a root. The root is then taken from arrTrOld at c,
            // and this cell is cleared and marked s = "-5".
            if (!string.IsNullOrWhiteSpace(oCell.colSpan))
            {
                //下方是被向下坍塌的
                rootCell = Util.GetCell(arrTrOld, c);
                oCell.colSpan = "";
                oCell.s = "-5";
            }
            else
            {
                // Otherwise the root sits mergedR rows up and mergedC columns left of this cell.
                rootR = r - ConvertHelper.ToInt32(oCell.mergedR);
                rootCell = arrTab[rootR][c - ConvertHelper.ToInt32(oCell.mergedC)];
                // A root without colSpan means the merge is only vertical, so nothing changes
                // here.
                if (string.IsNullOrWhiteSpace(rootCell.colSpan))
                {
                    return false;
                }
            }
            // sR holds the root rows already widened, so a root met again through another inserted
            // cell is not widened twice.
            if (!Pubfunc.f_itemExists(rootR.ToString(), sR, ","))
            {
                rootCell.colSpan = (ConvertHelper.ToInt32(rootCell.colSpan) + insNum).ToString();
                if (sR.Length > 0)
                {
                    sR += ",";
                }
                sR += rootR;
            }
            if (string.IsNullOrWhiteSpace(oCell.mergedC))
            {
                oCell.mergedC = "0";
            }
            {
                // For example, colSpan grown from 4 to 6 with insNum 2 and mergedC 1 gives 6-1-1-2
                // = 2, so the cells at c+1 and c+2 get mergedC plus 2.
                int x = Convert.ToInt32(rootCell.colSpan) - Convert.ToInt32(oCell.mergedC) - 1 - insNum;
                //不包括结束列，首列已经插入完毕
                for (int i = 1; i <= x; i++)
                {
                    cell oCell2 = Util.GetCell(arrTrOld, c + i);
                    oCell2.mergedC = (Convert.ToInt32(oCell2.mergedC) + insNum).ToString();
                }
            }
            return true;
        }

        /// <summary>
        /// Adds every formula whose row (flag "r") or column (any other flag) falls in rng1..rng2
        /// to m_hFormulaCells, together with the formulas that depend on it.
        /// </summary>
        private void GetNeedCalOnRng(string flag, int iSheetNo, int rng1, int rng2)
        {
            if (m_hAllFormula.Count == 0)
            {
                return;
            }
            foreach (string key in m_hAllFormula.Keys)
            {
                ESWebFormula oFulInfo = m_hAllFormula[key];
                // The bounds are inclusive. A single inserted row has rng1 equal to rng2.
                if (flag == "r")
                {
                    if (oFulInfo.r < rng1 || oFulInfo.r > rng2)
                    {
                        continue;//重下往上，rng1=rng2
                    }
                }
                else
                {
                    if (oFulInfo.c < rng1 || oFulInfo.c > rng2)
                    {
                        continue;//可能是一次插入多个，被处理过
                    }
                }
                // Keys come from ESCalculator.joinId of sheet, row and column. A formula already
                // pending is skipped, so its dependents are not searched again.
                string key2 = ESCalculator.joinId(oFulInfo.sh, oFulInfo.r, oFulInfo.c);
                if (!m_hFormulaCells.ContainsKey(key2))
                {
                    m_hFormulaCells.Add(key2, oFulInfo);
                    moCalculator.getNeedCalCellsByParam(oFulInfo.sh, oFulInfo.r, oFulInfo.c, m_hAllFormula, ref m_hFormulaCells);
                }

            }
        }

        /// <summary>
        /// For each cell of the inclusive rectangle on this sheet that is not already pending, asks
        /// the calculator to add the formulas that take that cell as a parameter. The cell itself
        /// is not added.
        /// </summary>
        private void GetNeedCalParamOnRng(int iSheetNo, int r1, int c1, int r2, int c2)
        {
            for (int r = r1; r <= r2; r++)
            {
                for (int c = c1; c <= c2; c++)
                {
                    string key = ESCalculator.joinId(iSheetNo, r, c);
                    if (!m_hFormulaCells.ContainsKey(key))
                    {
                        moCalculator.getNeedCalCellsByParam(iSheetNo, r, c, m_hAllFormula, ref m_hFormulaCells);
                    }
                }
            }
        }

        /// <summary>
        /// Recalculates after lNum rows or columns were added at insertIdx (1-based) on sheet
        /// iSheetNo. It gathers formulas inside the new band, cells that read that band when
        /// isInsert is false, and every ROW()/COLUMN() formula, then calculates once.
        /// </summary>
        private void calFormulasOnExpened(bool isInsert, string insertFlag, int insertIdx, int lNum, int iSheetNo)
        {
            if (m_hAllFormula.Count == 0)
            {
                return;
            }
            // The band is insertIdx through insertIdx+lNum-1. For insertIdx 5 and lNum 2, that is
            // rows or columns 5 to 6.
            GetNeedCalOnRng(insertFlag, iSheetNo, insertIdx, insertIdx + lNum - 1);
            if (!isInsert)
            {
                int r1;
                int r2;
                int c1;
                int c2;
                // For rows, the band is crossed with the sheet's parameter column range
                // rngPramsC1..C2. For columns, it is crossed with rngPramsR1..R2.
                if (insertFlag == "r")
                {
                    r1 = insertIdx;
                    r2 = insertIdx + lNum - 1;
                    c1 = m_oXlBookData.sheets[iSheetNo - 1].rngPramsC1;
                    c2 = m_oXlBookData.sheets[iSheetNo - 1].rngPramsC2;
                }
                else
                {
                    r1 = m_oXlBookData.sheets[iSheetNo - 1].rngPramsR1;
                    r2 = m_oXlBookData.sheets[iSheetNo - 1].rngPramsR2;
                    c1 = insertIdx;
                    c2 = insertIdx + lNum - 1;
                }
                // Any non-positive bound skips the parameter scan.
                if (r1 > 0 && r2 > 0 && c1 > 0 && c2 > 0)
                {
                    // The scan starts one row above, or one column left of, the band. For rows
                    // 5–6, it covers rows 4 to 6.
                    GetNeedCalParamOnRng(iSheetNo, insertFlag == "r" ? r1 - 1 : r1, insertFlag != "r" ? c1 - 1 : c1, r2, c2);
                }
            }
            // Formulas using ROW() or COLUMN() are re-queued whatever their position, matching the
            // direction of the change.
            string cIdxFun = insertFlag == "r" ? "ROW()" : "COLUMN()";
            Dictionary<string, ESWebFormula> h = m_oWebContentHelper.GetFsByFunc(thisBook.kk, cIdxFun);
            foreach (string key in h.Keys)
            {
                ESWebFormula oFulInfo = h[key];
                GetNeedCalOnRCNode(oFulInfo.sh, oFulInfo.r, oFulInfo.c, false);
            }
            if (NeedCalFormulas)
            {
                CalFormulas();
            }
        }

        /// <summary>
        /// Unmerges or re-merges the merged fields named in a comma list. Returns true when at
        /// least one field was handled, and false for a hidden book or an empty list.
        /// </summary>
        private bool UnmergeOrMergeFlds(string fldLocalNames, bool unmerge)
        {
            bool UnmergeOrMergedAnyRng = false;
            if (!thisBook.Visible)//防止发送XL
            {
                return UnmergeOrMergedAnyRng;
            }
            if (string.IsNullOrEmpty(fldLocalNames))
            {
                return UnmergeOrMergedAnyRng;
            }
            foreach (string localName in fldLocalNames.Split(','))
            {
                XlField fld = m_oTabs.GetFld(localName);
                // Unknown names and fields that are not merged are passed over.
                if (fld != null && fld.IsMerge)
                {
                    if (unmerge)
                    {
                        // The field's range is passed to xl_UnMerge and then stored back on the
                        // field.
                        XlRng oRng = fld.Rng;
                        xl_UnMerge(oRng, fld.Parent.Style);
                        fld.Rng = oRng;
                    }
                    else
                    {
                        xl_setMergeByMergeDepend(fld);
                    }
                    UnmergeOrMergedAnyRng = true;
                }
            }
            return UnmergeOrMergedAnyRng;
        }
        /// <summary>
        /// Merges a field's range. When the field's template node names a non-zero mergeDependFld,
        /// that field's r1, c1, r2, c2 from the template are passed as a depend range on this
        /// field's sheet.
        /// </summary>
        private void xl_setMergeByMergeDepend(XlField fld)
        {
            XlRng? oDependRng = null;
            bool dependHasEffect = false;
            // The template node is found by its i attribute. When none exists, the merge runs with
            // no depend range.
            System.Xml.XmlNode node = moTsNode.SelectSingleNode("t/f[@i='" + fld.fldId.ToString() + "']");
            if (node != null)
            {
                int mergeDependFld = Convert.ToInt32(Util.GetAttribute(node, "mergeDependFld"));
                if (mergeDependFld != 0)
                {
                    System.Xml.XmlNode parentNode = moTsNode.SelectSingleNode("t/f[@i='" + mergeDependFld.ToString() + "']");
                    int r1 = Convert.ToInt32(Util.GetAttribute(parentNode, "r1"));
                    int c1 = Convert.ToInt32(Util.GetAttribute(parentNode, "c1"));
                    int r2 = Convert.ToInt32(Util.GetAttribute(parentNode, "r2"));
                    int c2 = Convert.ToInt32(Util.GetAttribute(parentNode, "c2"));
                    oDependRng = new XlRng();
                    oDependRng.SetRng(r1, c1, r2, c2, fld.Rng.sheetIdx);
                    dependHasEffect = true;
                }
            }
            xl_setMerge(fld.Rng, fld.Parent.Style, dependHasEffect, oDependRng);
        }

        /// <summary>
        /// Maps Int to ESNumber and Float to ESFloat. Every other base type is stored as ESVarChar.
        /// </summary>
        private ESDataTypes dbType_(CESEnum_BaseType bt)
        {
            if (bt == CESEnum_BaseType.Int)
            {
                return ESDataTypes.ESNumber;
            }
            else if (bt == CESEnum_BaseType.Float)
            {
                return ESDataTypes.ESFloat;
            }
            else
            {
                return ESDataTypes.ESVarChar;
            }
        }
        /// <summary>
        /// 根据位置获取域对象
        /// </summary>
        /// <param name="sh"></param>
        /// <param name="r"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        public XlField GetFldWithPosition(int sh, int r, int c)
        {
            XlField oFld = null;
            // Finds the first template field on sheet sh whose r1..r2 and c1..c2 contain the
            // position. For sh=1, r=5, c=3 the filter is "@sh='1' and @r1<=5 and @r2>=5 and @c1<=3
            // and @c2>=3".
            System.Xml.XmlNode fldNode = moTsNode.SelectSingleNode("t/f[@sh='" + sh.ToString() + "' and @r1<=" + r.ToString() + " and @r2>=" + r.ToString() + " and @c1<=" + c.ToString() + " and @c2>=" + c.ToString() + "]");
            if (fldNode != null)
            {
                int fldId = Convert.ToInt32(Util.GetAttribute(fldNode, "i"));
                oFld = m_oTabs.GetFld(fldId);
            }
            // When no node matches, or its id is not in m_oTabs, the method throws with resource
            // R84052 formatted with sh, r and c. It never returns null.
            if (oFld == null)
            {
                throw new Exception(Util.RmFunc(mRm.GetString("R84052"), new string[] { sh.ToString(), r.ToString(), c.ToString() }));
            }
            return oFld;
        }
        /// <param name="fldsHasAutoId">eg:11024.-4,11026.-3,11027:-2,11028.0,11029.2,11031.3,11032.4,11033.-5,11034.5,11035.6</param>
        /// <param name="bindTabs"></param>
        /// <param name="hasMatchRng"></param>
        /// <param name="rngLimit"></param>
        /// <exception cref="Exception"></exception>
        public void MakeAutoIdOnFldChged(string fldsHasAutoId, string bindTabs, bool hasMatchRng = false, XlRng? rngLimit = null)
        {
            // Generates auto ids for the listed fields. The book data is written to the local
            // database before the list is parsed or cESM is called.
            moBaseBook.xl_2_localDb(rngLimit, bindTabs, hasMatchRng);
            string strAutoidFields = "";
            Dictionary<string, string> idAndflds = new Dictionary<string, string>();
            // Pairs are grouped by the part before the dot as in EncodeOnFldChged. For example,
            // "11024.-4,11024.-3,11026.0" becomes "11024:-4,-3;11026:0".
            foreach (string kAndfield in fldsHasAutoId.Split(','))
            {
                string[] fIdAndfId = kAndfield.Split('.');
                if (idAndflds.ContainsKey(fIdAndfId[0]))
                {
                    idAndflds[fIdAndfId[0]] = idAndflds[fIdAndfId[0]] + "," + fIdAndfId[1];
                }
                else
                {
                    idAndflds.Add(fIdAndfId[0], fIdAndfId[1]);
                }
            }

            foreach (string idAndf in idAndflds.Keys)
            {
                //分区id:r.c,r.c,r.c
                Pubfunc.f_appItemToList(idAndf + ":" + idAndflds[idAndf], ref strAutoidFields, ";");
            }
            cESM oEm = new cESM();
            oEm.Connect(m_conn, "", Util.localDbKey(m_conn));
            String sValsOut = "";
            // Failure throws cESM's error text. On success, sValsOut holds the generated values.
            if (!oEm.CreAutoIdBeforeSave(thisBook.kk, thisBook.RtId, thisBook.wftId, thisBook.RcId, thisBook.WiId, ref sValsOut, strAutoidFields))
            {
                throw new Exception(oEm.ErrDescription);
            }
            // The values returned by cESM, not the input list, are passed to showDataOnFlds for
            // display.
            if (!string.IsNullOrEmpty(sValsOut))
            {
                showDataOnFlds(sValsOut, false, true, true, false);
            }
        }

        public void MakeAutoIdByPosition(int sheetId, int r1, int c1)
        {
            // Throws when no field covers the position.
            XlField fld = GetFldWithPosition(sheetId, r1, c1);
            if (fld == null)
            {
                return;
            }
            XlRng oInsUpdRng = new XlRng();
            // Only the start cell is set; r2 and c2 are -1. With hasMatchRng true, this limits the
            // local-database write around the clicked cell.
            oInsUpdRng.SetRng(r1, c1, -1, -1, sheetId);
            MakeAutoIdOnFldChged(fld.TriggerAutoId, fld.Parent.LocalName, true, oInsUpdRng);
        }
        /// <summary>
        /// 按照位置有可能无域，需要前端判断是否BarcodeMia
        /// </summary>
        /// <param name="sheetId"></param>
        /// <param name="r1"></param>
        /// <param name="c1"></param>
        /// <exception cref="Exception"></exception>
        public void EncodeByPosition(int sheetId, int r1, int c1)
        {
            XlField fld = GetFldWithPosition(sheetId, r1, c1);
            if (fld == null)
            {
                return;
            }
            XlRng oInsUpdRng = new XlRng();
            oInsUpdRng.SetRng(r1, c1, -1, -1, sheetId);
            // Encodes the fields listed in the covering field's TriggerEncode, binding the field's
            // own table.
            EncodeOnFldChged(fld.TriggerEncode, fld.Parent.LocalName, oInsUpdRng, true);
        }

        /// <summary>
        /// Splits the barcode text in the field's top-left cell and writes the pieces into the
        /// fields it binds. Nothing happens unless the field's first standard is marked BarcodeMia
        /// and the cell holds text.
        /// </summary>
        public void DecodeByPosition(int sheetId, int r1, int c1)
        {
            XlField fld = GetFldWithPosition(sheetId, r1, c1);
            if (fld == null)
            {
                return;
            }
            // The cell grid is 0-based, while sheet ids and field ranges are 1-based, hence the -1
            // on each index.
            cell oCell = m_oXlBookData.cells[sheetId - 1][fld.Rng.r1 - 1][fld.Rng.c1 - 1];
            if (fld.m_oFldStdList[0].BarcodeMia == false)
            {
                return;
            }
            string oldV = oCell.v;
            if (oldV.Length != 0)
            {
                ESStd2dBarCodeRepo oStd2db = new ESStd2dBarCodeRepo();
                oStd2db.Connect(m_conn);
                ESStd2dBarCode oCodeStd = oStd2db.GetOne(fld.StdId);
                if (oStd2db.ErrNumber != 0)
                {
                    throw new Exception(oStd2db.ErrDescription);
                }
                //异析
                string[] vals = oldV.Split(new string[] { oCodeStd.SplitChars }, StringSplitOptions.RemoveEmptyEntries);
                // The split uses the barcode standard's SplitChars and drops empty pieces. For
                // example, "A||B" yields two pieces, so B goes to the second bound field.
                int depenLen = fld.m_oFldIdBinds.Count;
                int bc = vals.Length;
                if (depenLen > 0)
                {
                    for (int i = 0; i < depenLen; i++)
                    {
                        int iCFId = fld.m_oFldIdBinds[i].BindRtfId;
                        var dependFld = m_oTabs.GetFld(iCFId);
                        if (dependFld != null)
                        {
                            cell fromOCell = m_oXlBookData.cells[dependFld.sheetId - 1][dependFld.Rng.r1 - 1][dependFld.Rng.c1 - 1];
                            // Bound fields beyond the number of pieces are cleared. For example,
                            // "A|B" with three binds clears the third.
                            if (i >= bc)
                            {
                                fromOCell.v = "";
                                fromOCell.txt = "";
                                fromOCell.dyns = "";
                            }
                            else
                            {
                                // A bound field missing from m_oTabs is skipped, but its index
                                // still advances, so its piece is dropped rather than passed on.
                                fromOCell.v = vals[i];

                                // The raw piece is reformatted by the target cell's style, which
                                // sets v, txt and dyns.
                                moFormat.getValByStyle(fromOCell.fid, ref fromOCell.v, ref fromOCell.txt, ref fromOCell.dyns);
                            }
                            // Each changed cell is pushed to mhResult, so the client receives the
                            // new value and text.
                            m_oPushResult.PushV(ref mhResult, dependFld.sheetId - 1, dependFld.Rng.r1, dependFld.Rng.c1, fromOCell.v, fromOCell.txt, dependFld.fldId);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns a cell's value and sets txt, from 0-based sheet, row and column indexes. WPS
        /// books read the field record from JsBookData; other books read m_oXlBookData directly.
        /// </summary>
        private string getValForXml(int sheetNo, int r, int c, ref string txt)
        {
            if (thisBook.isWps)
            {
                // JsBookData is addressed through fields, whose ranges are 1-based, so each index
                // is raised by one.
                sheetNo++; r++; c++;
                var fld = xlTables.FindFldByPos(sheetNo, r, c);
                // A position outside every field returns "" and leaves txt unchanged.
                if (fld == null) return "";
                int ri = 0, ci = 0;
                // Record offsets depend on the table style. Match ranges offset by both row and
                // column, OneRecWide by row, and the transposed form by column. Other styles use
                // record 0. For example, a OneRecWide field at r1=4 read at row 6 gives ri=2.
                if (fld.Parent.Style == CESEnum_TabStyle.Matchrng)
                {
                    ri = r - fld.Rng.r1;
                    ci = c - fld.Rng.c1;
                }
                else if (fld.Parent.Style == CESEnum_TabStyle.OneRecWide)
                {
                    ri = r - fld.Rng.r1;
                }
                else if (fld.Parent.Style == CESEnum_TabStyle.OneRecWideTransPose)
                {
                    ri = c - fld.Rng.c1;
                }
                var fldVal = this.JsCaseBook.JsBookData.GetFld(fld, ri, ci);
                txt = fldVal.txt;
                return fldVal.v;
            }
            else
            {
                cell cell = m_oXlBookData.cells[sheetNo][r][c];
                txt = cell.txt;
                return cell.v;
            }
        }
        /// <summary>
        /// Removes from the template and from the d record node every sheet that should not print.
        /// A non-negative sh removes all other sheets, and sheets marked hide=1 are removed as
        /// well.
        /// </summary>
        private void print_cutSheet(ref System.Xml.XmlElement tpRoot, ref System.Xml.XmlElement DNode, int sh)
        {
            System.Xml.XmlNodeList nodeSheets;
            string hideSheets = "";

            if (sh > -1)
            {
                nodeSheets = tpRoot.SelectNodes("WebContent/bk/sh[@i!=" + sh.ToString() + "]");
                if (nodeSheets.Count > 0)
                {
                    foreach (System.Xml.XmlElement CurrSheet in nodeSheets)
                    {
                        Pubfunc.f_appItemToList(CurrSheet.GetAttribute("i"), ref hideSheets, ",");
                    }
                }
            }

            nodeSheets = tpRoot.SelectNodes("WebContent/bk/sh[@hide=1]");
            if (nodeSheets.Count > 0)
            {
                foreach (System.Xml.XmlElement CurrSheet in nodeSheets)
                {
                    Pubfunc.f_appItemToList(CurrSheet.GetAttribute("i"), ref hideSheets, ",");
                }
            }

            if (hideSheets != "")
            {
                // The list is wrapped in commas and compared against ",id,". For example, ",2,11,"
                // matches sheet 2 but not sheet 1.
                string filter = "[contains('," + hideSheets + ",',concat(',',@sh,','))]";
                nodeSheets = tpRoot.SelectNodes("ts/t" + filter);
                foreach (System.Xml.XmlElement CurrSheet in nodeSheets)
                {
                    CurrSheet.ParentNode.RemoveChild(CurrSheet);
                    // Each removed template table also loses its record node in d, matched by the
                    // table's i attribute.
                    System.Xml.XmlNode XInputTab = DNode.SelectSingleNode("t[@i=" + CurrSheet.GetAttribute("i") + "]");
                    if (XInputTab != null)
                    {
                        XInputTab.ParentNode.RemoveChild(XInputTab);
                    }
                }

                // The same sheet-id filter, now on @i, removes both the sheet nodes under bk and
                // their style nodes under cs.
                filter = "[contains('," + hideSheets + ",',concat(',',@i,','))]";
                nodeSheets = tpRoot.SelectNodes("WebContent/bk/sh" + filter);
                foreach (System.Xml.XmlElement CurrSheet in nodeSheets)
                {
                    CurrSheet.ParentNode.RemoveChild(CurrSheet);
                }

                nodeSheets = tpRoot.SelectNodes("WebContent/cs/cssh" + filter);
                foreach (System.Xml.XmlElement CurrSheet in nodeSheets)
                {
                    CurrSheet.ParentNode.RemoveChild(CurrSheet);
                }
            }
        }

        /// <summary>
        /// The record data of the open case as rc xml, read by the export (ESWebCln), the print and
        /// the offline upload: d/t[@i] per table, with rn (record count; rn1/rn2 rows and columns
        /// of a cross table) and r[@n] per record (cross: @x/@y sheet row and column, @nu 1 when
        /// empty) holding f[@i,@bt,@v,@txt]; picture fields add src, sh, r1, c1, r2, c2. printAll
        /// false leaves empty records out. Sheets other than sh (when sh &gt; -1) and hidden ones are
        /// cut from tpRoot and d, and tpRoot's cells outside fields get their values.
        /// </summary>
        public string makeRcXml(System.Xml.XmlElement tpRoot = null, bool topTagIsRc = true, bool printAll = true, int sh = -1)
        {
            // The default is moTpRoot itself, so the sheet cutting and value filling below change
            // the book's own template in place.
            if (tpRoot == null)
            {
                tpRoot = moTpRoot;
            }
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement d = doc.CreateElement("d");
            HashSet<int> done = new HashSet<int>();
            foreach (XlTable t in xlTables)
            {
                // A cross table stands as its three parts (1, 2, 0), each with all its fields.
                if (!done.Add(t.TabId)) continue;
                System.Xml.XmlElement tNode = doc.CreateElement("t");
                tNode.SetAttribute("i", t.TabId.ToString());
                d.AppendChild(tNode);
                // A table without fields still gets an empty t node, so every table id appears in
                // d.
                if (t.FieldNum == 0) continue;
                if (t.Style == CESEnum_TabStyle.cross)
                {
                    // The row head (headMark 1), column head (2) and body (0, or the first field)
                    // give the record grid. A missing head takes its rows or columns from the
                    // body.
                    XlField rowHead = t.Flds.Find(f => f.headMark == 1);
                    XlField colHead = t.Flds.Find(f => f.headMark == 2);
                    XlField body = t.Flds.Find(f => f.headMark == 0) ?? t.Fld(0);
                    XlRng rows = (rowHead ?? body).Rng, cols = (colHead ?? body).Rng;
                    // For example, a row head on rows 5–7 and a column head on columns 3–4 give
                    // rn1=3 and rn2=2, for six records with x 5..7 and y 3..4.
                    tNode.SetAttribute("rn1", (rows.r2 - rows.r1 + 1).ToString());
                    tNode.SetAttribute("rn2", (cols.c2 - cols.c1 + 1).ToString());
                    for (int x = rows.r1; x <= rows.r2; x++)
                    {
                        for (int y = cols.c1; y <= cols.c2; y++)
                        {
                            System.Xml.XmlElement rNode = makeRcXml_rec(doc, t, x, y);
                            rNode.SetAttribute("x", x.ToString());
                            rNode.SetAttribute("y", y.ToString());
                            // When printAll is false, only records with at least one non-empty
                            // value are kept.
                            if (printAll || rNode.GetAttribute("nu") == "0") tNode.AppendChild(rNode);
                        }
                    }
                    continue;
                }
                XlRng rng = t.Fld(0).Rng;
                // The record count comes from the first field. A byRow range on rows 10–14 gives 5
                // records, byCol counts columns, and every other style has 1.
                int recNum = t.Style == CESEnum_TabStyle.byRow ? rng.r2 - rng.r1 + 1 : t.Style == CESEnum_TabStyle.byCol ? rng.c2 - rng.c1 + 1 : 1;
                tNode.SetAttribute("rn", recNum.ToString());
                for (int n = 1; n <= recNum; n++)
                {
                    System.Xml.XmlElement rNode = makeRcXml_rec(doc, t, n, 0);
                    if (printAll || rNode.GetAttribute("nu") == "0") tNode.AppendChild(rNode);
                }
            }

            // Cutting runs after every table node has been built, so records of removed sheets are
            // first created in d and then removed.
            print_cutSheet(ref tpRoot, ref d, sh);
            // The cell styles are read from the cs node under tpRoot's first child, after hidden
            // sheets have been cut.
            makeRcXml_getCellNotInFld((System.Xml.XmlElement)tpRoot.FirstChild.SelectSingleNode("cs"), sh);

            // When topTagIsRc is false, the bare d element is returned without the rc wrapper.
            if (!topTagIsRc)
            {
                return d.OuterXml;
            }
            System.Xml.XmlElement rc = doc.CreateElement("rc");
            rc.AppendChild(d);
            return rc.OuterXml;
        }

        /// <summary>
        /// One record r of table t: record n (1-based) of a simple, by-row or by-column table, or
        /// the cell at sheet row n, column y of a cross table (header fields read their own column
        /// or row).
        /// </summary>
        private System.Xml.XmlElement makeRcXml_rec(System.Xml.XmlDocument doc, XlTable t, int n, int y)
        {
            System.Xml.XmlElement rNode = doc.CreateElement("r");
            bool empty = true;
            foreach (XlField f in t.Flds)
            {
                // Positions are 1-based field cells. byRow moves down and byCol moves right by n-1
                // from the field's top-left cell.
                int r = f.Rng.r1, c = f.Rng.c1;
                if (t.Style == CESEnum_TabStyle.byRow) r += n - 1;
                else if (t.Style == CESEnum_TabStyle.byCol) c += n - 1;
                else if (t.Style == CESEnum_TabStyle.cross)
                {
                    // In a cross table, the row head reads row n in its own column, the column
                    // head reads column y in its own row, and the body reads (n, y).
                    if (f.headMark != 2) r = n;
                    if (f.headMark != 1) c = y;
                }
                string txt = "";
                // getValForXml takes 0-based indexes, hence the -1 on sheet, row and column.
                string v = getValForXml(f.sheetId - 1, r - 1, c - 1, ref txt);
                System.Xml.XmlElement fNode = doc.CreateElement("f");
                fNode.SetAttribute("i", f.fldId.ToString());
                fNode.SetAttribute("bt", ((int)f.BaseType).ToString());
                fNode.SetAttribute("v", v);
                fNode.SetAttribute("txt", txt);
                // Picture placement is added only for non-WPS books, with the 1-based row and
                // column.
                if (f.BaseType == CESEnum_BaseType.Pic && !thisBook.isWps)
                {
                    SetShapeInfoForPrint(fNode, f.sheetId - 1, r, c);
                }
                rNode.AppendChild(fNode);
                // A record counts as empty only when every field's value is empty. Display text is
                // not checked.
                if (!string.IsNullOrEmpty(v)) empty = false;
            }
            // Cross records carry x and y instead of n.
            if (t.Style != CESEnum_TabStyle.cross) rNode.SetAttribute("n", n.ToString());
            rNode.SetAttribute("nu", empty ? "1" : "0");
            return rNode;
        }

        /// <summary>
        /// 处理不在域修改范围内的单元格
        /// </summary>
        /// <param name="csRoot"></param>
        /// <param name="sh"></param>
        private void makeRcXml_getCellNotInFld(System.Xml.XmlElement csRoot, int sh)
        {


            // Picks the template style cells that are not inside a field (inf missing or 0) and
            // have fs=1.
            System.Xml.XmlNodeList ll = csRoot.SelectNodes("cssh/c[(not(@inf) or @inf=0) and @fs=1 ]");

            foreach (System.Xml.XmlElement curRow in ll)
            {
                // The parent cssh's i is 1-based, so 1 is subtracted for the 0-based sheet index.
                // The c node's r1 and c1 stay 1-based.
                int iShIdx = Convert.ToInt32(curRow.ParentNode.Attributes.GetNamedItem("i").InnerText) - 1;
                int lr1 = Convert.ToInt32(curRow.GetAttribute("r1"));
                int lc1 = Convert.ToInt32(curRow.GetAttribute("c1"));
                // WPS books take the value from prtVals, matched on the 0-based sheet and 1-based
                // row and column. When there is no match, the node is left as it was.
                if (thisBook.isWps)
                {
                    var val = this.JsCaseBook.JsBookData.prtVals.FirstOrDefault(t => t.sh == iShIdx && t.r == lr1 && t.c == lc1);
                    if (val != null)
                    {
                        curRow.SetAttribute("v", val.v);
                        curRow.SetAttribute("txt", val.txt);
                    }
                }
                else
                {
                    // The grid is 0-based, so the 1-based r1 and c1 are each reduced by one.
                    string sValOfCell = m_oXlBookData.cells[iShIdx][lr1 - 1][lc1 - 1].v;
                    string sTxtOfCell = m_oXlBookData.cells[iShIdx][lr1 - 1][lc1 - 1].txt;
                    curRow.SetAttribute("v", sValOfCell);
                    curRow.SetAttribute("txt", sTxtOfCell);
                }
            }
        }
        /// <summary>
        /// 设置图片信息
        /// </summary>
        /// <param name="vNode">XML节点</param>
        /// <param name="sh"></param>
        /// <param name="r"></param>
        /// <param name="c"></param>
        private void SetShapeInfoForPrint(System.Xml.XmlNode vNode, int sh, int r, int c)
        {
            // Writes a picture cell's src and its 1-based sheet and cell range onto the print
            // node. sh is 0-based, while r and c are 1-based.
            cell oCell = m_oXlBookData.cells[sh][r - 1][c - 1];
            // Cells with a style number below -1, such as the "-5" given to merge-covered cells
            // above, get no shape data.
            if (Convert.ToInt16(oCell.s) < -1)
            {
                return;
            }
            Util.SetAttribute(vNode, "src", oCell.src);
            Util.SetAttribute(vNode, "sh", sh + 1);
            Util.SetAttribute(vNode, "r1", r);
            Util.SetAttribute(vNode, "c1", c);

            if (string.IsNullOrWhiteSpace(oCell.rowSpan))
            {
                Util.SetAttribute(vNode, "r2", r);
            }
            else
            {
                // The range end is start plus span minus one. For example, rowSpan "3" at row 4
                // gives r2=6, and an empty span leaves the end equal to the start.
                Util.SetAttribute(vNode, "r2", r + Convert.ToInt32(oCell.rowSpan) - 1);
            }

            if (string.IsNullOrWhiteSpace(oCell.colSpan))
            {
                Util.SetAttribute(vNode, "c2", c);
            }
            else
            {
                Util.SetAttribute(vNode, "c2", c + Convert.ToInt32(oCell.colSpan) - 1);
            }
        }
    }
}
