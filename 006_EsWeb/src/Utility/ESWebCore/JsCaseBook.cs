/*
 * Moves a case book's data between its local database tables and a client-side model of
 * spreadsheet tables, and collects what goes back to the client in m_oDataToCln. For display,
 * ShowData first grows single-row and single-column tables to fit the stored record count
 * (InsRCOnOpenCase_, then InsertRow, AdjustDtRng and AdjustRng_, which shift field ranges and
 * stored picture/link positions). It then emits main-table cells, detail-table row arrays and
 * picture/link entries. For saving, client values arrive through SetVals into JsBookData, and
 * xl_2_localDb writes every table in one transaction on m_oDba after normalising values with
 * xl_getV and F_NumToDate. SavePicLink2LocalDb and ClearRngVal keep case_pic and case_link in step
 * with file cells, and MakeResult packages changed values and queued row inserts; ranges in
 * m_oXlTabs are changed in place, so the order of insertions affects every later range lookup.
 */
using CLDBCommon;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Resources;
using static EsWeb.Models.JsCaseBookDataToCln;


namespace EsWeb.Utility.ESWebCore
{
    public class JsCaseBook : ESBaseObj
    {
        /// <summary>
        /// Book whose kk filters every query and write below; IsNew picks the display path in
        /// ShowData, and RtId selects the file fields checked after a full save.
        /// </summary>
        public CaseBookInfo thisBook;

        /// <summary>
        /// Backing field for the lazily created JsBookData. xl_2_localDb_1, xl_2_localDb_x,
        /// xl_2_localDb_n and ClearRngVal read it directly, so the JsBookData property (for example
        /// through SetVals) must have run before them.
        /// </summary>
        private JsBookData m_oJsBookData;

        /// <summary>
        /// Table layout used by the display, row-insertion and picture/link methods; AdjustRng_
        /// changes its field and table ranges in place.
        /// </summary>
        public XlTables m_oXlTabs;

        /// <summary>
        /// Connection used by those methods for case_pic, case_link and the detail-table reads.
        /// </summary>
        public CLDBCommon.IDBAccessor m_oDbaLocal;

        /// <summary>
        /// Only its sesId is read here, mixed into the tk value of link entries that have no path.
        /// </summary>
        internal CESTypeConnState_LoginInfo m_oLogin;

        /// <summary>
        /// Table layout walked by the save path, xl_2_localDb and case_clearObject.
        /// </summary>
        public XlTables m_oTabs;

        /// <summary>
        /// Connection used by the save path, including the transaction xl_2_localDb opens around
        /// all table writes.
        /// </summary>
        public CLDBCommon.IDBAccessor m_oDba;

        /// <summary>
        /// Accumulates what is sent back for one request: lock and hide lists, cell values, table
        /// arrays, file entries and queued row inserts. Only files is cleared here (by
        /// AppendPicLink); MakeResult reads insertRows back.
        /// </summary>
        public EsWeb.Models.JsCaseBookDataToCln m_oDataToCln = new();

        /// <summary>
        /// Source of the localized message thrown by xl_2_localDb_nx when a field id does not
        /// resolve.
        /// </summary>
        private ResourceManager mRm = Resources.res.ResourceManager;

        private XlOperator m_oOperator = new XlOperator();


        /// <summary>
        /// Created on first access so callers of the property never see null; later calls return
        /// the same instance.
        /// </summary>
        public JsBookData JsBookData
        {
            get
            {
                if (m_oJsBookData == null)
                {
                    m_oJsBookData = new JsBookData();
                }
                return m_oJsBookData;
            }
        }

        public override CLDBCommon.DBMSTypes DBMSType2 { get; set; }


        /// <summary>
        /// A new book shows only the fields listed in changedFlds; an existing book, or any call
        /// with fromRcId, gets the full open-case display instead. The two branches never both run,
        /// and a new book with empty changedFlds and no fromRcId shows nothing. Always returns
        /// true.
        /// </summary>
        internal bool ShowData(string lockFlds, string hideFlds, string changedFlds, bool fromRcId = false)
        {
            m_oDataToCln.lockFlds = lockFlds;
            m_oDataToCln.hideFlds = hideFlds;
            if ((!string.IsNullOrEmpty(changedFlds) && thisBook.IsNew) && !fromRcId)
            {
                ShowDataOnFlds(changedFlds);
            }

            if ((!thisBook.IsNew) | fromRcId)
                ShowDataOnOpenCase_();


            return true;
        }

        /// <summary>
        /// Row insertion has to come first: it widens table and field ranges so the values emitted
        /// next cover the grown area. TbMulti tables are not sent from here, and file entries are
        /// appended last.
        /// </summary>
        private void ShowDataOnOpenCase_()
        {
            InsRCOnOpenCase_();

            for (int i = 0, loopTo = m_oXlTabs.Count - 1; i <= loopTo; i++)
            {
                var t = m_oXlTabs.Item(i);
                if (t.Style == CESEnum_TabStyle.TbMain)
                    ShowData_1_(t, true);
                else if (t.Style != CESEnum_TabStyle.TbMulti)
                    ShowData_n_(t, true);
            }

            AppendPicLink();

        }

        private void AppendPicLink()
        {

            // Rebuilt from scratch on each call, so repeated calls do not duplicate entries.
            m_oDataToCln.files.Clear();

            CLDBCommon.cESParams c = new();
            // kk is the only filter, so every picture of the book is listed regardless of field;
            // the rtfid column links each row back to its field.
            c.SetText(0, "kk", thisBook.kk);
            using (var rs = m_oDbaLocal.SelectTable("case_pic", "rtfid,path,name", c))
            {


                while (!rs.eof)
                {
                    string picPath = rs.get_fields("path", "").ToString();
                    int rtfId = rs.get_fieldsInt("rtfid", 0);
                    // The hash is taken from the stored path before it is made relative, and only
                    // for fields whose IsMerge is set; other pictures carry a null hash.
                    string h = m_oXlTabs.GetFld(rtfId).IsMerge ? Util.ComputeMd5(picPath) : null;

                    if (!string.IsNullOrEmpty(picPath))
                    {
                        picPath = Util.MakeRelative(picPath);
                    }
                    var name = rs.get_fields("name", "").ToString();
                    m_oDataToCln.files.Add(new EsWeb.Models.CellFile() { src = picPath, no = name, type = "pic", hash = h });
                    rs.MoveNext();
                }
            }

            using (var rs = m_oDbaLocal.SelectTable("case_link", "rtfid,path,name,type,display", c))
            {


                while (!rs.eof)
                {
                    var linkPath = rs.get_fields("path", "").ToString();
                    var oname = rs.get_fields("name", "").ToString();
                    // Paths containing http:, rows typed @URL and empty paths are sent as stored;
                    // every other path goes through Util.MakeRelative.
                    if (!linkPath.ToLower().Contains("http:") & rs.get_fields("type", "").ToString() != "@URL" & !string.IsNullOrEmpty(linkPath))
                    {
                        linkPath = Util.MakeRelative(linkPath);
                    }

                    var dispStr = rs.get_fields("display", "").ToString();
                    if (string.IsNullOrEmpty(dispStr))
                    {
                        // When no display text is stored, the path (possibly already made
                        // relative) is shown instead.
                        dispStr = linkPath;
                    }

                    // Entries without a path get a tk computed from the name plus the login's
                    // session id; entries with a path get an empty tk.
                    var tkStr = string.IsNullOrEmpty(linkPath) ? Util.Md5(oname + m_oLogin.sesId) : "";

                    m_oDataToCln.files.Add(new EsWeb.Models.CellFile() { src = linkPath, no = oname, disp = dispStr, type = "link", tk = tkStr });

                    rs.MoveNext();
                }
            }
        }


        /// <summary>
        /// Grows each single-row or single-column table whose stored record count exceeds what its
        /// range holds. Example: t.RecNum is 3 and the count query returns 5, so diff is 2 and two
        /// lines are inserted at Rng.r2 for a single-column table or Rng.c2 for a single-row one.
        /// Stops at the first insertion that reports failure.
        /// </summary>
        private void InsRCOnOpenCase_()
        {
            int i, loopTo = m_oXlTabs.Count;

            XlTable t;
            CLDBCommon.cESParams c = new();
            c.SetText(0, "kk", thisBook.kk);
            int recNum;
            string sql;
            CLDBCommon.IESRecordset rs = null;
            for (i = 0; i < loopTo; i += 1)
            {
                t = m_oXlTabs.Item(i);
                if (t.Style == CESEnum_TabStyle.TbSingleCol | t.Style == CESEnum_TabStyle.TbSingleRow)
                {
                    sql = "select count(*) as num from " + t.LocalName + " where kk=? ";
                    rs = m_oDbaLocal.ExecQuery(sql, c);
                    using (rs)
                    {
                        recNum = rs.get_fieldsInt(0);
                    }

                    var diff = recNum - t.RecNum;
                    if (diff > 0)
                    {
                        // Inserting at the last position with callOnOpenCase true keeps baseStick
                        // false in InsertRow and keeps stored file positions unchanged in
                        // AdjustRng_.
                        int @base = t.Style == CESEnum_TabStyle.TbSingleCol ? t.Rng.r2 : t.Rng.c2;
                        if (!InsertRow(t.Style, t.SheetId, @base, diff, t, 0, true))
                        {
                            return;
                        }
                    }
                }
            }
        }

        public bool InsertRow(CESEnum_TabStyle rcFlag, int sheetId, int @base, int num, XlTable t, int baseCopyToInsRng = 0, bool callOnOpenCase = false, bool isInBatch = false, bool manualOp = false)
        {
            int op1 = 0;
            int op2 = 0;
            RcInfo(rcFlag, t.SheetId, @base, ref op1, ref op2);
            // A base on the table's first position moves one further, so new lines go after the
            // first one: base 4 with Rng.r1 4 becomes 5.
            if (rcFlag == CESEnum_TabStyle.TbSingleCol && @base == t.Rng.r1 || rcFlag == CESEnum_TabStyle.TbSingleRow && @base == t.Rng.c1)
            {
                @base += 1;
            }

            // baseStick marks an insert at the table's last position, tested after the adjustment
            // above; open-case growth never sets it.
            bool baseStick = false;
            if (!callOnOpenCase)
            {
                if (rcFlag == CESEnum_TabStyle.TbSingleCol)
                {
                    baseStick = @base == t.Rng.r2;
                }
                else if (rcFlag == CESEnum_TabStyle.TbSingleRow)
                {
                    baseStick = @base == t.Rng.c2;
                }
            }

            var insRow = new EsWeb.Models.InsertRowInfo()
            {
                rcFlag = (int)rcFlag,
                sheetId = sheetId,
                @base = @base,
                num = num,
                baseStick = baseStick,
                baseCopyToInsRng = baseCopyToInsRng,
                isInBatch = isInBatch,
            };
            m_oDataToCln.insertRows.Add(insRow);
            // Ranges are shifted after the client operation is queued; callOnOpenCase is passed on
            // so open-case growth leaves stored picture and link positions alone.
            AdjustDtRng(rcFlag, sheetId, @base, num, callOnOpenCase);
            return true;
        }

        internal void AdjustDtRng(CESEnum_TabStyle rcFlag, int sheetId, int @base, int num, bool callOnOpenCase)
        {
            var loopTo = m_oXlTabs.Count;

            for (var i = 0; i < loopTo; i++)
            {
                var t = m_oXlTabs.Item(i);
                if (t.SheetId == sheetId)
                {
                    AdjustRng_(t, rcFlag, @base, num, callOnOpenCase);
                }
            }
        }

        /// <summary>
        /// Shifts each field range of t by shift in the insert direction and, for real insertions,
        /// the stored case_pic and case_link positions of its file fields. Example for TbSingleCol
        /// with startRc 8 and shift 2: a field spanning 5 to 8 grows to 5 to 10, one spanning 10 to
        /// 12 moves to 12 to 14, and one ending at 7 stays.
        /// </summary>
        private void AdjustRng_(XlTable t, CESEnum_TabStyle flag, int startRc, int shift, bool callOnOpenCase)
        {
            int i, loopTo = t.FieldNum;
            string sClause = "";
            string upSql = "";
            string whereSql = "";
            bool baseStick;
            bool isCallByInsert = false;
            // Stored file positions move only for positive shifts outside open-case growth.
            if (!callOnOpenCase && shift > 0)
            {
                isCallByInsert = true;
            }

            // baseStick is read from the table's range before any field moves. When set, stored
            // rows exactly at startRc stay put (r > startRc); otherwise they move too (r >=
            // startRc).
            if (flag == CESEnum_TabStyle.TbSingleCol)
            {
                baseStick = t.Rng.r2 == startRc;
            }
            else
            {
                baseStick = t.Rng.c2 == startRc;
            }

            for (i = 0; i < loopTo; i++)
            {
                var f = t.Fld(i);
                if (flag == CESEnum_TabStyle.TbSingleCol)
                {
                    if (f.Rng.r1 > startRc)
                    {
                        f.Rng.r1 += shift;
                    }

                    if (f.Rng.r2 >= startRc)
                    {
                        f.Rng.r2 += shift;
                    }

                    if (isCallByInsert && (f.BaseType == CESEnum_BaseType.picFile || f.BaseType == CESEnum_BaseType.linkFile))
                    {
                        sClause = ("r = r + " + shift);
                        whereSql = ("rtfId = " + f.fldId);
                        whereSql += (" and r >" + (baseStick ? " " : "= ") + startRc);
                    }
                }
                else if (flag == CESEnum_TabStyle.TbSingleRow)
                {
                    if (f.Rng.c1 > startRc)
                    {
                        f.Rng.c1 += shift;
                    }

                    if (f.Rng.c2 >= startRc)
                    {
                        f.Rng.c2 += shift;
                    }

                    if (f.BaseType == CESEnum_BaseType.picFile || f.BaseType == CESEnum_BaseType.linkFile)
                    {
                        sClause = ("c = c + " + shift);
                        whereSql = ("rtfId = " + f.fldId);
                        whereSql += (" and c >" + (baseStick ? " " : "= ") + startRc);
                    }
                }

                if (isCallByInsert)
                {
                    if (f.BaseType == CESEnum_BaseType.picFile || f.BaseType == CESEnum_BaseType.linkFile)
                    {
                        upSql = "";
                        if (f.BaseType == CESEnum_BaseType.picFile)
                        {
                            upSql = "update case_pic";
                        }
                        else if (f.BaseType == CESEnum_BaseType.linkFile)
                        {
                            upSql = "update case_link";
                        }

                        // Example: picture field 12, shift 2, startRc 8, baseStick false gives
                        // "update case_pic set r = r + 2 where kk = ? and rtfId = 12 and r >= 8".
                        upSql = upSql + " set " + sClause + " where kk = ? and " + whereSql;
                        CLDBCommon.cESParams c = new();
                        c.SetText(0, "kk", thisBook.kk);
                        m_oDbaLocal.ExecSql(ref upSql, c);
                    }
                }
            }

            // The table's own range follows its first field, so Fld(0) must span the table's full
            // extent in the insert direction. TbMain tables keep their range here while their
            // fields still move.
            if (flag == CESEnum_TabStyle.TbSingleCol && (t.Style == CESEnum_TabStyle.TbSingleCol || t.Style == CESEnum_TabStyle.TbMulti))
            {
                t.Rng.r1 = t.Fld(0).Rng.r1;
                t.Rng.r2 = t.Fld(0).Rng.r2;
            }
            else if (flag == CESEnum_TabStyle.TbSingleRow && (t.Style == CESEnum_TabStyle.TbSingleRow || t.Style == CESEnum_TabStyle.TbMulti))
            {
                t.Rng.c1 = t.Fld(0).Rng.c1;
                t.Rng.c2 = t.Fld(0).Rng.c2;
            }

            // RecNum is recounted from the new range; InsRCOnOpenCase_ compares the stored record
            // count against it.
            if (t.Style == CESEnum_TabStyle.TbSingleCol)
            {
                t.RecNum = t.Rng.r2 - t.Rng.r1 + 1;
            }
            else if (t.Style == CESEnum_TabStyle.TbSingleRow)
            {
                t.RecNum = t.Rng.c2 - t.Rng.c1 + 1;
            }
        }

        private void RcInfo(CESEnum_TabStyle rcFlag, int sheetId, int @base, ref int rc1, ref int rc2)
        {
            int i, loopTo;
            bool coversBase;
            int minRc = 0;
            int maxRc = 0;
            loopTo = m_oXlTabs.Count;
            for (i = 0; i < loopTo; i++)
            {
                coversBase = false;
                var t = m_oXlTabs.Item(i);
                if (t.SheetId == sheetId)
                {
                    if (t.Style == rcFlag || t.Style == CESEnum_TabStyle.TbMulti)
                    {
                        if (rcFlag == CESEnum_TabStyle.TbSingleCol)
                        {
                            if (t.Rng.r1 <= @base && t.Rng.r2 >= @base)
                            {
                                coversBase = true;
                            }
                        }
                        else if (t.Rng.c1 <= @base && t.Rng.c2 >= @base)
                        {
                            coversBase = true;
                        }
                    }
                }

                if (coversBase)
                {
                    if (t.Style == CESEnum_TabStyle.TbSingleCol)
                    {
                        minRc = t.Rng.r1;
                        maxRc = t.Rng.r2;
                    }
                    else if (t.Style == CESEnum_TabStyle.TbSingleRow)
                    {
                        minRc = t.Rng.c1;
                        maxRc = t.Rng.c2;
                    }
                    else if (rcFlag == CESEnum_TabStyle.TbSingleCol)
                    {
                        minRc = t.Rng.r1;
                        maxRc = t.Rng.r2;
                    }
                    else
                    {
                        minRc = t.Rng.c1;
                        maxRc = t.Rng.c2;
                    }
                }

                if (rc1 == 0 || rc1 < minRc)
                {
                    rc1 = minRc;
                }

                if (rc2 == 0 || rc2 > maxRc)
                {
                    rc2 = maxRc;
                }
            }
        }

        /// <summary>
        /// flds is a semicolon list of id:name pairs. An id naming no table is retried as id_0,
        /// then id_1 while the name is missing from that table's FldsList, and finally id_2 without
        /// a check. Example: "5:amt" with no table 5 and amt only in 5_1 uses 5_1. Main tables send
        /// just that field; with withmark false, single-row and single-column tables resend that
        /// field for all rows, and other styles send nothing.
        /// </summary>
        private void ShowDataOnFlds(string flds, bool callByOpenCase = true, bool withmark = false)
        {
            string[] flds_ = flds.Split(';');
            XlTable t = null;
            string fldId;
            for (var i = 0; i < flds_.Length; i++)
            {
                fldId = flds_[i].Split(':')[0];
                t = m_oXlTabs.ItemById(fldId);
                string fldName = flds_[i].Split(':')[1];
                if (t == null)
                {
                    t = m_oXlTabs.ItemById(fldId + "_0");
                    if (!Pubfunc.f_itemExists(fldName, t.FldsList))
                    {
                        t = m_oXlTabs.ItemById(fldId + "_1");
                        if (!Pubfunc.f_itemExists(fldName, t.FldsList))
                        {
                            t = m_oXlTabs.ItemById(fldId + "_2");
                        }
                    }
                }

                if (t.Style == CESEnum_TabStyle.TbMain)
                {
                    ShowData_1_(t, callByOpenCase, fldName);
                }
                else
                {
                    if (withmark == false)
                    {
                        if (t.Style == CESEnum_TabStyle.TbSingleRow || t.Style == CESEnum_TabStyle.TbSingleCol)
                        {
                            ShowData_n_(t, callByOpenCase, fldName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the book's record from table "T" plus TabId, using only the first row, and adds
        /// one cell value per selected field at its r1, c1. With fillFldsIsAllSetFormula set, only
        /// fields listed in formulaFlds are sent. On open case null columns are not sent; otherwise
        /// a null goes out as an empty string.
        /// </summary>
        private void ShowData_1_(XlTable t, bool callOnOpenCase = false, string flds = "", string formulaFlds = "", string lockFlds = "", bool fillFldsIsAllSetFormula = false, bool isNullLock = false, bool isUnLock = false)
        {
            int i;
            CLDBCommon.cESParams c = new();
            c.SetText(0, "kk", thisBook.kk);
            CLDBCommon.IESRecordset rs = m_oDbaLocal.SelectTable("T" + t.TabId, !string.IsNullOrEmpty(flds) ? flds : t.FldsList, c);
            using (rs)
            {
                if (rs.eof)
                {
                    return;
                }

                string cellText;
                for (i = 0; i <= rs.fieldCount - 1; i++)
                {
                    // Column names are mapped back to their system spelling before lookup; columns
                    // with no matching field are skipped.
                    var fn = SqlHelper.GetSysFldNameIgnoreCase(rs.get_fieldName(i));
                    var f = t.Fld(fn);
                    if (f != null && !(!Pubfunc.f_itemExists(fn, formulaFlds) & fillFldsIsAllSetFormula))
                    {
                        var isNull = rs.get_fieldIsNull(i);
                        cellText = isNull ? "" : rs.get_fields(i, null)?.ToString();
                        if (!isNull || !callOnOpenCase)
                        {
                            m_oDataToCln.cellValues.Add(new EsWeb.Models.CellValue() { sh = t.SheetId, r = f.Rng.r1, c = f.Rng.c1, v = cellText });

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the table's rows as one TableValue: arrVals holds GetRows' two-dimensional result
        /// and rsFldNames the comma-joined normalised column names in the same order. An empty
        /// result, or any exception while reading, adds nothing.
        /// </summary>
        private void ShowData_n_(XlTable t, bool callOnOpenCase = false, string flds = "", string formulaFlds = "", string lockFlds = "", string orderBy = "", bool delBlankRows = false, bool clearFlds = false, bool isNullLock = false, bool isUnLock = false, bool baseIsLast = false, bool setFormulaVal = false)
        {
            CLDBCommon.IESRecordset rs = null;
            try
            {
                rs = ShowData_getRs(t, flds, orderBy: orderBy);
                if (rs.eof)
                {
                    return;
                }

                int fieldCount = rs.fieldCount;
                string rsFldNames = "";
                object[,] arrVals = rs.GetRows();
                for (int i = 0, loopTo = fieldCount - 1; i <= loopTo; i++)
                {
                    Pubfunc.f_appItemToList(SqlHelper.GetSysFldNameIgnoreCase(rs.get_fieldName(i)), ref rsFldNames, ",", false);
                }

                m_oDataToCln.tableValues.Add(new EsWeb.Models.TableValue() { tId = t.TabId, rsFldNames = rsFldNames, rsFldCount = rs.fieldCount, arrVals = arrVals });

            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                // A using block on a null reference disposes nothing, so this also works when
                // ShowData_getRs threw before rs was set.
                using (rs)
                {
                }
            }
        }

        /// <summary>
        /// Selects the book's rows from t.LocalName, ordered by rn (rn,cn for TbMulti) unless
        /// orderBy is given. getRn puts those key columns in front of the field list, and withmark
        /// adds a mark parameter of 1 after kk. Example: flds empty and getRn true on a TbMulti
        /// table select "rn,cn," followed by t.FldsList.
        /// </summary>
        private CLDBCommon.IESRecordset ShowData_getRs(XlTable t, string flds = "", bool withmark = false, bool getRn = false, string orderBy = "")
        {
            CLDBCommon.IESRecordset rs;
            CLDBCommon.cESParams c = new();
            c.SetText(0, "kk", thisBook.kk);
            if (withmark)
            {
                c.SetInt(1, "mark", 1);
            }

            string sqlFldNames;
            if (string.IsNullOrEmpty(flds))
            {
                sqlFldNames = t.FldsList;
            }
            else
            {
                sqlFldNames = flds;
            }

            string orderBy_;
            if (t.Style != CESEnum_TabStyle.TbMulti)
            {
                if (getRn)
                {
                    sqlFldNames = "rn," + sqlFldNames;
                }

                orderBy_ = "rn";
            }
            else
            {
                if (getRn)
                {
                    sqlFldNames = "rn,cn," + sqlFldNames;
                }

                orderBy_ = "rn,cn";
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                orderBy_ = orderBy;
            }

            rs = m_oDbaLocal.SelectTable(t.LocalName, sqlFldNames, c, orderBy_);

            return rs;
        }

        /// <summary>
        /// Writes every table of m_oTabs in one transaction: main tables always, others only when
        /// detailTabs is empty or lists their LocalName, comma-separated. The first failing table
        /// rolls the whole save back. After the commit, only a full save (no matched range, no
        /// detail filter) removes orphaned picture and link rows. With no tables nothing is written
        /// and true is returned.
        /// </summary>
        public bool xl_2_localDb(XlRng rngLimit = null, string detailTabs = "", bool hasMatchRng = false)
        {
            try
            {
                int i;
                XlTable t;
                int count = m_oTabs.Count;
                if (count > 0)
                {
                    m_oDba.BeginTrans();
                    for (i = 0; i < count; i++)
                    {
                        t = m_oTabs.Item(i);

                        if (t.Style == CESEnum_TabStyle.TbMain)
                        {
                            if (xl_2_localDb_1(t) == false)
                            {
                                m_oDba.RollbackTrans();
                                return false;
                            }
                        }
                        else if (string.IsNullOrEmpty(detailTabs) || Util.ItemExists(detailTabs, t.LocalName, ","))
                        {
                            // The named arguments stay in positional order, so the trailing false
                            // is ruleExecCon.
                            if (xl_2_localDb_nx(t, "", hasMatchRng:hasMatchRng, rngLimit:rngLimit, false) == false)
                            {
                                m_oDba.RollbackTrans();
                                return false;
                            }
                        }
                    }

                    m_oDba.CommitTrans();
                    if (!hasMatchRng && string.IsNullOrEmpty(detailTabs))
                    {
                        case_clearObject();
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                if (m_oDba.inTrans)
                {
                    m_oDba.RollbackTrans();
                }

                base.SetErr("Error in xl_2_localDb: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// For each picture or link field of the book's template (es_v_rtfs by RtId), deletes its
        /// case_pic or case_link rows whose name no longer appears in that field's column of the
        /// owning table. It relies on the tables having just been rewritten by xl_2_localDb.
        /// </summary>
        private void case_clearObject()
        {
            string sql;
            sql = "select rtfid from es_v_rtfs where rtid=? and (basetype=" + (int)CESEnum_BaseType.picFile + " or baseType=" + (int)CESEnum_BaseType.linkFile + " )";
            CLDBCommon.cESParams c = new();
            c.SetText(0, "rtid", thisBook.RtId);
            CLDBCommon.cESParams c2 = new();
            c2.SetText(0, "kk", thisBook.kk);
            // The statement has two placeholders, one in the outer delete and one in the subquery,
            // so kk is bound twice.
            c2.SetText(1, "kk_", thisBook.kk);
            CLDBCommon.IESRecordset rs;
            rs = m_oDba.ExecQuery(sql, c);
            using (rs)
            {
                while (!rs.eof)
                {
                    int rtfId = Convert.ToInt32(rs.get_fields(0, null));
                    // Each returned rtfid must resolve in m_oTabs, since the field's Parent
                    // supplies the table and LocalName the column named in the subquery.
                    var fld = m_oTabs.GetFld(rtfId);
                    var t = fld.Parent;
                    string tn = fld.BaseType == CESEnum_BaseType.picFile ? "case_pic" : "case_link";
                    sql = "delete from " + tn + " where kk=? and rtfId='" + fld.fldId + "' and name not in (select " + fld.LocalName + " from " + t.LocalName + " where kk=?) ";
                    m_oDba.ExecSql(ref sql, c2);
                    rs.MoveNext();
                }
            }
        }

        /// <summary>
        /// Updates the book's row in "T" plus TabId with every field of t, or only the
        /// comma-separated ids in fldIds. Values come from the backing m_oJsBookData and are
        /// normalised with zeroIsNull false, so a numeric 0 is stored instead of nulled. Only an
        /// update is issued, so the row must already exist for kk. Exceptions propagate to the
        /// caller; otherwise the result is true.
        /// </summary>
        internal bool xl_2_localDb_1(XlTable t, string fldIds = "")
        {
            int i, loopTo;
            string tn;
            int fc = t.FieldNum;
            bool callNormal = true;
            string[] fldIdList = null;
            if (!string.IsNullOrEmpty(fldIds))
            {
                callNormal = false;
                fldIdList = fldIds.Split(',');
                fc = fldIdList.Length;
            }

            object fv = null;
            CLDBCommon.cESParams c = new();
            bool bIsNull;
            XlField f;
            for (i = 0, loopTo = fc - 1; i <= loopTo; i += 1)
            {
                if (callNormal)
                {
                    f = t.Fld(i);
                }
                else
                {
                    f = t.Fld(fldIdList[i]);
                }

                fv = m_oJsBookData.GetFldVal(f);
                bIsNull = true;
                xl_getV(ref fv, f.BaseType, ref bIsNull, false, f.TimeFmt);
                DBHelper.SetColObject(ref c, f.LocalName, fv, dbType_(f.BaseType), bIsNull);
            }

            tn = "T" + t.TabId;
            CLDBCommon.cESParams c1 = new();
            c1.SetText(0, "kk", thisBook.kk);
            m_oDba.UpdateTable(tn, c, c1);
            return true;
        }


        /// <summary>
        /// Replaces the book's rows in a detail table with the current values. Every requested
        /// field id is checked first, so an unknown id fails before anything is deleted. Single-row
        /// and single-column tables are built by xl_2_localDb_n, TbMulti by xl_2_localDb_x from the
        /// first field only. Errors are recorded with SetErr and returned as false, which makes
        /// xl_2_localDb roll back.
        /// </summary>
        internal bool xl_2_localDb_nx(XlTable t, string fldIds = "", bool hasMatchRng = false, XlRng rngLimit = null, bool ruleExecCon = false)
        {
            try
            {
                int i, loopTo;
                bool callNormal = true;
                int fc = t.FieldNum;
                string[] fldIdList = null;
                if (!string.IsNullOrEmpty(fldIds))
                {
                    callNormal = false;
                    fldIdList = fldIds.Split(',');
                    fc = fldIdList.Length;
                }

                for (i = 0, loopTo = fc - 1; i <= loopTo; i += 1)
                {
                    XlField f;
                    if (callNormal)
                    {
                        f = t.Fld(i);
                    }
                    else
                    {
                        f = t.Fld(fldIdList[i]);
                    }

                    if (f == null)
                    {
                        throw new Exception(VBFuncs.GetString(mRm, "R82803", "字段不存在。"));
                    }
                }

                string tn;
                int recNum;
                tn = t.LocalName;
                CLDBCommon.cESParams c = new();
                c.SetText(0, "kk", thisBook.kk);
                // The table is rewritten for this kk: every old row is deleted, then the rows
                // built from the current values are inserted. A matched range rebuilds only its
                // own records, so only their rn values are deleted.
                if (hasMatchRng && t.Style != CESEnum_TabStyle.TbMulti)
                {
                    // Example: the first field starts at r1 3 and the matched range covers rows 5
                    // to 9, so skipRc is 2 and rn 3 through 7 are deleted, the same values
                    // xl_2_localDb_n writes back.
                    var rng = getFinalRng(t, t.Fld(0), hasMatchRng, rngLimit);
                    int skipRc = t.Style == CESEnum_TabStyle.TbSingleCol ? rng.r1 - t.Fld(0).Rng.r1 : rng.c1 - t.Fld(0).Rng.c1;
                    CLDBCommon.cESParams cRn = new();
                    cRn.SetText(0, "kk", thisBook.kk);
                    cRn.SetInt(1, "rn", skipRc + 1);
                    cRn.SetInt(2, "rn", skipRc + (t.Style == CESEnum_TabStyle.TbSingleCol ? rng.r2 - rng.r1 + 1 : rng.c2 - rng.c1 + 1));
                    string delSql = "delete from " + tn + " where kk=? and rn>=? and rn<=?";
                    m_oDba.ExecSql(ref delSql, cRn);
                }
                else
                {
                    m_oDba.DeleteTable(tn, c);
                }
                CLDBCommon.cESParams oCols = null;
                recNum = 0;
                if (t.Style != CESEnum_TabStyle.TbMulti)
                {
                    xl_2_localDb_n(t, fldIds, ref oCols, ref recNum, hasMatchRng, rngLimit, ruleExecCon);
                }
                else
                {
                    xl_2_localDb_x(ref oCols, t, t.Fld(0), ref recNum, ruleExecCon);
                }

                // The insert runs only when at least one record was built; otherwise the table
                // stays empty for this kk.
                if (recNum > 0)
                {
                    m_oDba.InsertTable(tn, oCols);
                }

                string sql;
                // MaxRn only ever rises: it is raised to the highest stored rn but never lowered
                // when rows disappear.
                sql = "select ifnull(max(rn),0) as maxRn from " + tn + " where kk=? ";
                CLDBCommon.IESRecordset rs;
                rs = m_oDba.ExecQuery(sql, c);
                using (rs)
                {
                    if (rs.get_fieldsInt(0) > t.MaxRn)
                    {
                        t.MaxRn = rs.get_fieldsInt(0);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                base.SetErr("Error in xl_2_localdb_nx: " + e.Message);
                return false;
            }
        }


        /// <summary>
        /// Walks every cell of the field's whole range row by row, setting kk, rn, cn and the value
        /// for each non-empty cell and counting them in recNum. Example: 2 rows by 3 columns visits
        /// six cells, with rn 1 to 2 and cn 1 to 3 counted from the range's corner. Matched ranges
        /// do not narrow this range.
        /// </summary>
        private void xl_2_localDb_x(ref CLDBCommon.cESParams oCols, XlTable t, XlField f, ref int recNum, bool ruleExecCon = false)
        {
            oCols = new CLDBCommon.cESParams();
            var rng = f.Rng.Clone();
            int i, j, rowNum, colNum;
            CESEnum_BaseType baseType = f.BaseType;
            CLDBCommon.ESDataTypes dbType = dbType_(f.BaseType);
            object fv;
            bool bIsNull;
            rowNum = rng.r2 - rng.r1 + 1;
            colNum = rng.c2 - rng.c1 + 1;
            j = 1;
            for (i = 1; i <= rowNum; i++)
            {
                for (var j2 = 1; j2 <= colNum; j2++)
                {
                    bIsNull = true;
                    fv = m_oJsBookData.GetFldVal(f, i - 1, j2 - 1);
                    // zeroIsNull is false here, so a cell holding 0 still counts as a value.
                    xl_getV(ref fv, baseType, ref bIsNull, false, f.TimeFmt);
                    if (bIsNull == false)
                    {
                        oCols.SetText(0, "kk", thisBook.kk);
                        oCols.SetInt(1, "rn", i);
                        oCols.SetInt(2, "cn", j2);
                        DBHelper.SetColObject(ref oCols, f.LocalName, fv, dbType, bIsNull, null, false, 3);
                        j += 1;
                    }
                }
            }

            // With no value at all and ruleExecCon set, one key-only record (rn 1, cn 1) is still
            // produced, so recNum becomes 1.
            if (j == 1 & ruleExecCon)
            {
                oCols.SetText(0, "kk", thisBook.kk);
                oCols.SetInt(1, "rn", 1);
                oCols.SetInt(2, "cn", 1);
                j += 1;
            }

            recNum = j - 1;
        }


        /// <summary>
        /// Normalises a raw cell value in place and clears bIsNull when the value counts as
        /// present. A tab, or the single character compared below, becomes empty; for decimal
        /// fields a trailing % is stripped and a numeric rest divided by 100, so "12.5%" becomes
        /// 0.125. The type checks further down run only when bIsNull is true on entry; a false flag
        /// is left as is and no date conversion happens.
        /// </summary>
        internal void xl_getV(ref object v, CESEnum_BaseType bt, ref bool bIsNull, bool zeroIsNull = true, CESEnum_TimeFmt timeFmt = CESEnum_TimeFmt.tCombine)
        {
            if (v == null)
            {
                v = "";
            }
            try
            {
                if (v.ToString() == '\t'.ToString())
                {
                    v = "";
                }
                if (v.ToString() == 'ꆡ'.ToString())
                {
                    v = "";
                }
                if (bt == CESEnum_BaseType.decBase && v != null && v.ToString().EndsWith("%"))
                {
                    v = v.ToString().Replace("%", "");
                    if (Util.IsNumeric(v.ToString()))
                    {
                        double.TryParse(v.ToString(), out double v_);
                        v = v_ / 100;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Decimals count when numeric and non-zero, or numeric zero with zeroIsNull false;
            // non-numeric text leaves bIsNull true and v unchanged.
            if (bIsNull & v != null)
            {
                if (bt == CESEnum_BaseType.decBase)
                {
                    if (Util.IsNumeric(v.ToString()))
                    {
                        double.TryParse(v.ToString(), out double v_);
                        if (v_ != 0)
                        {
                            bIsNull = false;
                            return;
                        }

                        if (zeroIsNull == false)
                        {
                            bIsNull = false;
                            return;
                        }
                    }
                }
                else if (bt == CESEnum_BaseType.dateBase)
                {
                    // Blank or "0" is never a date. Parsable text counts when its OLE date is
                    // above zero; a time-only entry such as "8:30:00" under tCombine, or any entry
                    // under tNoDateOnlyTime, is rewritten onto the base date as "1899-12-30
                    // 08:30:00". Numbers go through F_NumToDate. Anything else ends as null with
                    // bIsNull true.
                    bool isDate;
                    if (v.ToString().Trim() == "" || v.ToString().Trim() == "0")
                        isDate = false;
                    else if (Util.IsDate(v.ToString()))
                    {
                        DateTime.TryParse(v.ToString(), out DateTime parsedDate);
                        if (parsedDate.ToOADate() <= 0)
                            isDate = false;
                        else
                            isDate = true;
                        if (isDate && (timeFmt == CESEnum_TimeFmt.tNoDateOnlyTime || (timeFmt == CESEnum_TimeFmt.tCombine && System.Text.RegularExpressions.Regex.IsMatch(v.ToString(), @"^\d+:\d+:\d+$"))))
                            v = "1899-12-30 " + string.Format("{0:HH:mm:ss}", parsedDate);
                    }
                    else if (Util.IsNumeric(v.ToString()))
                    {
                        v = F_NumToDate(Convert.ToDouble(v), 0, timeFmt);
                        if (v != null && v.ToString().Length > 0 && Util.IsDate(v.ToString()))
                        {
                            isDate = true;
                        }
                        else
                        {
                            isDate = false;
                        }
                    }
                    else
                    {
                        isDate = false;
                    }

                    if (isDate)
                    {
                        bIsNull = false;
                        return;
                    }
                    else
                    {
                        v = null;
                        bIsNull = true;
                        return;
                    }
                }
                else
                {
                    // Every other base type counts when its text is non-empty.
                    if (v != null && !string.IsNullOrEmpty(v.ToString()))
                    {
                        bIsNull = false;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Turns a serial day number into "yyyy-MM-dd H:m:s" text with unpadded time parts. Day 0
        /// gives 1899-12-30 and day 1 gives 1900-01-01; serials above 59 are reduced by one first,
        /// so 61.5 gives "1900-03-01 12:0:0" and both 59 and 60 give 1900-02-28. Negative input
        /// returns an empty string. tNoTime forces the time to 0:0:0 and tNoDateOnlyTime forces the
        /// date to 1899-12-30.
        /// </summary>
        public static string F_NumToDate(double x, int fmt = 0, CESEnum_TimeFmt timeFmt = CESEnum_TimeFmt.tCombine)
        {
            // 说明： 原理 数值型表达式 表示从1899/12/30开始的天数
            int hour, minute, second;
            int secondMsec = 1000;
            int minuteMsec = 60 * secondMsec;
            int hourMsec = 60 * minuteMsec;
            int dayMsec = 24 * hourMsec;
            if (x < 0)
            {
                return "";
            }
            else
            {
                int i2008 = (int)x;
                double n = x - i2008;
                if (i2008 == 0)
                {
                    i2008 = -1;
                }

                if (i2008 > 59)
                {
                    i2008 -= 1;
                }

                string datestr, dtstr;
                var d2008 = new DateTime(1900, 1, 1, 0, 0, 0);
                d2008 = d2008.AddDays((i2008 - 1));
                datestr = string.Format("{0:yyyy-MM-dd}", d2008);
                // Hours, minutes and seconds are cut from the fraction in milliseconds, truncating
                // each; 0.75 gives 18:0:0. An hour of 24 is folded to 0 without changing the date.
                hour = (int)(n * dayMsec / hourMsec);
                minute = (int)((n * dayMsec - (hour * hourMsec)) / minuteMsec);
                second = (int)((n * dayMsec - (hour * hourMsec) - (minute * minuteMsec)) / secondMsec);
                if (hour == 24)
                {
                    hour = 0;
                }

                dtstr = hour + ":" + minute + ":" + second;
                if (timeFmt == CESEnum_TimeFmt.tNoTime)
                {
                    dtstr = "0:0:0";
                }

                if (timeFmt == CESEnum_TimeFmt.tNoDateOnlyTime)
                    datestr = "1899-12-30";
                return datestr + " " + dtstr;
            }
        }

        /// <summary>
        /// Builds one record per row (single column) or column (single row) of the first field's
        /// range, narrowed by getFinalRng when a matched range is given. Each record holds kk, rn
        /// and one column per field, in fldIds or FldsList order. Example: first field at r1 3 and
        /// matched rows 5 to 9 give skipRc 2 and rc 5, so values are read at offsets 2 to 6 and
        /// written with rn 3 to 7. recNum ends as the record count, or 1 for a kk-only record when
        /// none was built and ruleExecCon is set.
        /// </summary>
        private void xl_2_localDb_n(XlTable t, string fldIds, ref CLDBCommon.cESParams oCols, ref int recNum, bool hasMatchRng = false, XlRng rngLimit = null, bool ruleExecCon = false)
        {
            oCols = new CLDBCommon.cESParams();
            var rng = getFinalRng(t, t.Fld(0), hasMatchRng, rngLimit);
            int i, j, bt;
            int fc = t.FieldNum;
            int colDataType;
            string[] fldIdList;
            if (!string.IsNullOrEmpty(fldIds))
            {
                fldIdList = fldIds.Split(',');
            }
            else
            {
                fldIdList = t.FldsList.Split(',');
            }

            fc = fldIdList.Length;
            string rCell_fld_bt;
            string rCell_fld_name;
            string rCell_fld_dt;
            rCell_fld_bt = "";
            rCell_fld_name = "";
            rCell_fld_dt = "";
            // Base type, column name and database type are gathered as comma strings and split
            // again below, one entry per field at the same index j.
            for (i = 0; i < fc; i++)
            {
                var f = t.Fld(fldIdList[i]);
                if (i > 0)
                {
                    rCell_fld_bt = rCell_fld_bt + ',';
                    rCell_fld_name += ',';
                    rCell_fld_dt += ',';
                }

                rCell_fld_bt += ((int)(f.BaseType));
                rCell_fld_name += f.LocalName;
                rCell_fld_dt += ((int)dbType_(f.BaseType));
            }

            string[] rCellFldType = rCell_fld_bt.Split(',');
            string[] rCellFldNm = rCell_fld_name.Split(',');
            string[] rCellFldDt = rCell_fld_dt.Split(',');
            var f1 = t.Fld(0);
            int skipRc;
            if (hasMatchRng)
            {
                skipRc = t.Style == CESEnum_TabStyle.TbSingleCol ? rng.r1 - f1.Rng.r1 : rng.c1 - f1.Rng.c1;
            }
            else
            {
                skipRc = 0;
            }

            int rc = t.Style == CESEnum_TabStyle.TbSingleCol ? rng.r2 - rng.r1 + 1 : rng.c2 - rng.c1 + 1;
            int i2;
            object fldValue;
            bool bIsNull;
            object[] arrVal = new object[fc];
            recNum = 1;
            for (i = 1; i <= (rc); i++)
            {
                // bIsNull starts true for each row and is shared by all its fields: the row is
                // written once any field has a value, and after that the later fields of the row
                // skip xl_getV's type checks.
                bIsNull = true;
                for (j = 0; j < fc; j++)
                {
                    int.TryParse(rCellFldType[j], out bt);
                    i2 = i;
                    f1 = t.Fld(fldIdList[j]);
                    fldValue = m_oJsBookData.GetFldVal(f1, skipRc + i2 - 1);
                    xl_getV(ref fldValue, (CESEnum_BaseType)bt, ref bIsNull);
                    arrVal[j] = fldValue;
                }

                if (!bIsNull)
                {
                    oCols.SetText(0, "kk", thisBook.kk);
                    oCols.SetInt(1, "rn", skipRc + i);
                    for (j = 0; j < fc; j++)
                    {
                        int.TryParse(rCellFldDt[j], out colDataType);
                        // Field columns take parameter slots 2 upward, after kk and rn.
                        DBHelper.SetColObject(ref oCols, rCellFldNm[j], arrVal[j], (CLDBCommon.ESDataTypes)colDataType, bIsNull, null, false, 2 + j);
                    }

                    recNum += 1;
                }
            }

            if (recNum == 1 & ruleExecCon)
            {
                oCols.SetText(0, "kk", thisBook.kk);
                recNum += 1;
            }

            recNum -= 1;
        }

        /// <summary>
        /// Decimal fields are stored as doubles, dates as time values and every other base type as
        /// text.
        /// </summary>
        private CLDBCommon.ESDataTypes dbType_(CESEnum_BaseType bt)
        {
            if (bt == CESEnum_BaseType.decBase)
            {
                return CLDBCommon.ESDataTypes.cTypeDouble;
            }
            else if (bt == CESEnum_BaseType.dateBase)
            {
                return CLDBCommon.ESDataTypes.cTypeTime;
            }
            else
            {
                return CLDBCommon.ESDataTypes.cTypeText;
            }
        }


        /// <summary>
        /// Returns a copy of the field's range, clipped to rngLimit when hasMatchRng is set: rows
        /// for TbSingleCol, columns for TbSingleRow, both for TbMulti; other styles come back
        /// unclipped. Example: rows 3 to 20 with a limit of 5 to 9 give 5 to 9. rngLimit must not
        /// be null when hasMatchRng is true, and when the ranges do not overlap the start ends
        /// above the end, so callers find no lines.
        /// </summary>
        public static XlRng getFinalRng(XlTable t, XlField f, bool hasMatchRng, XlRng rngLimit)
        {
            XlRng rng = f.Rng.Clone();
            CESEnum_TabStyle style = t.Style;
            if (hasMatchRng == false)
            {
                return rng;
            }

            if (style == CESEnum_TabStyle.TbSingleCol)
            {
                rng.r1 = Math.Max(rng.r1, rngLimit.r1);
                rng.r2 = Math.Min(rng.r2, rngLimit.r2);
            }
            else if (style == CESEnum_TabStyle.TbSingleRow)
            {
                rng.c1 = Math.Max(rng.c1, rngLimit.c1);
                rng.c2 = Math.Min(rng.c2, rngLimit.c2);
            }
            else if (style == CESEnum_TabStyle.TbMulti)
            {
                rng.r1 = Math.Max(rng.r1, rngLimit.r1);
                rng.r2 = Math.Min(rng.r2, rngLimit.r2);
                rng.c1 = Math.Max(rng.c1, rngLimit.c1);
                rng.c2 = Math.Min(rng.c2, rngLimit.c2);
            }

            return rng;
        }

        /// <summary>
        /// Clears every cell of xlRng belonging to f in the book data, optionally passing the
        /// unlock and clrDD flags to SetFld, and returns whether any non-empty value was cleared.
        /// For picture and link fields each cleared name is remembered with its r and c, and the
        /// case_pic or case_link row matching kk, name, r and c is then deleted. Empty cells only
        /// receive the unlock and clrDD changes.
        /// </summary>
        public bool ClearRngVal(XlField f, XlRng xlRng, bool unlockRng = false, bool clearVal = true, bool clearDD = false)
        {
            bool clearedVal = false;

            CESEnum_BaseType bt = f.BaseType;
            List<Tuple<string, int, int>> ls = new();
            for (var r = xlRng.r1; r <= xlRng.r2; r++)
            {
                for (var c = xlRng.c1; c <= xlRng.c2; c++)
                {
                    var vItem = m_oJsBookData.GetFldByRC(f, r, c);
                    string cellValue;
                    cellValue = vItem?.v;
                    if ((clearVal && !string.IsNullOrEmpty(cellValue)) | unlockRng | clearDD)
                    {
                        if (clearVal && !string.IsNullOrEmpty(cellValue))
                        {
                            clearedVal = true;
                            if (bt == CESEnum_BaseType.picFile || bt == CESEnum_BaseType.linkFile)
                                ls.Add(new(cellValue, r, c));
                            cellValue = "";
                            if (vItem != null)
                                m_oJsBookData.SetFld(vItem, "", false, unlockRng, clearDD);
                        }
                        else if (unlockRng | clearDD)
                        {
                            m_oJsBookData.SetFld(vItem, unlock: unlockRng, clrDD: clearDD);
                        }
                    }
                }
            }

            if (bt == CESEnum_BaseType.picFile || bt == CESEnum_BaseType.linkFile)
            {
                if (ls.Count > 0)
                {
                    var tn = bt == CESEnum_BaseType.picFile ? "case_pic" : "case_link";
                    var c = new CLDBCommon.cESParams();
                    foreach (var clearedFile in ls)
                    {
                        c.SetText(0, "kk", thisBook.kk);
                        c.SetText(1, "name", clearedFile.Item1);
                        c.SetInt(2, "r", clearedFile.Item2);
                        c.SetInt(3, "c", clearedFile.Item3);
                        m_oDbaLocal.DeleteTable(tn, c);
                        // The parameter set is reused, so it is emptied after each delete.
                        c.Clear();
                    }
                }
            }

            return clearedVal;
        }

        /// <summary>
        /// Null or empty JSON is ignored; otherwise the FldVal list is handed to JsBookData, which
        /// creates the data object if needed.
        /// </summary>
        public void SetVals(string json)
        {
            if (string.IsNullOrEmpty(json))
                return;
            var vs = JsonConvert.DeserializeObject<List<FldVal>>(json);
            this.SetVals(vs);
        }

        public void SetPrtVals(List<EsWeb.Models.CellValue> vals)
        {
            JsBookData.SetPrtVals(vals);
        }

        public void SetVals(List<FldVal> vals)
        {
            JsBookData.SetVals(vals);
        }

        /// <summary>
        /// Rebuilds the case_pic and case_link rows of every file field from the current book
        /// values: stored rows are read, all rows of the field are deleted, and one row is inserted
        /// per value with a non-empty src. Old no values survive by exact path match: the first
        /// non-empty no stored for each path is reused when a value resolves to the same path
        /// string.
        /// </summary>
        public void SavePicLink2LocalDb()
        {
            foreach (XlTable t in m_oXlTabs.Tables)
            {
                foreach (XlField f in t.Flds)
                {
                    if (f.BaseType == CESEnum_BaseType.linkFile || f.BaseType == CESEnum_BaseType.picFile)
                    {
                        var tn = f.BaseType == CESEnum_BaseType.picFile ? "case_pic" : "case_link";
                        var c = new CLDBCommon.cESParams();
                        c.SetText(0, "kk", thisBook.kk);
                        c.SetInt(1, "rtfId", f.fldId);
                        var aa = new Dictionary<string,string>();
                        using (var rs = m_oDbaLocal.SelectTable(tn, "no,path", c))
                        {
                            while (!rs.eof)
                            {
                                var no = rs.get_fieldsText("no");
                                if (!string.IsNullOrEmpty(no))
                                {
                                    var path = rs.get_fieldsText("path");
                                    if (!aa.ContainsKey(path))
                                    {
                                        aa.Add(path, no);
                                    }
                                }
                                rs.MoveNext();
                            }
                        }

                            // All stored rows of this field are removed before re-inserting, so a
                            // value skipped below leaves no row behind.
                            m_oDbaLocal.DeleteTable(tn, c);
                        foreach (var fileVal in JsBookData.vals.Where(v => v.id == f.fldId && !string.IsNullOrEmpty(v.src)))
                        {
                            // src is resolved under the web root with Util.MapPath; a result
                            // outside the root is skipped.
                            var fn = string.IsNullOrEmpty(fileVal.src) ? "" : Util.MapPath("~/" + fileVal.src);
                            if (!string.IsNullOrEmpty(fn) && !IsUnderWebRoot(fn))
                            {
                                continue;
                            }
                            string no_ = "";
                            if (!string.IsNullOrEmpty(fn))
                            {
                                if (aa.ContainsKey(fn)) {
                                    no_ = aa[fn];
                                }

                            }
                            else
                            {
                                // With no resolved path the value text itself is used as no.
                                no_ = fileVal.v;
                            }
                            var name = fileVal.v;
                            var displayName = name;
                            // 还是使用最终的文件扩展名
                            var ext = Path.GetExtension(name);
                            // The extension comes from the value's name, so "report.pdf" gives
                            // ".pdf"; one longer than ten characters, dot included, or none at all
                            // falls back to the extension of the resolved path.
                            if (ext.Length > 10)
                            {
                                ext = "";
                            }

                            if (string.IsNullOrEmpty(ext))
                            {
                                ext = Path.GetExtension(fn);
                            }

                            c.Clear();
                            c.SetText(0, "kk", thisBook.kk);
                            c.SetInt(1, "rtfId", f.fldId);
                            c.SetText(2, "no", no_);
                            c.SetInt(3, "state", 1);
                            c.SetText(4, "name", name);
                            c.SetText(5, "type", ext);
                            c.SetText(6, "path", fn);
                            c.SetInt(7, "sh", f.sheetId);
                            // Stored positions are the field's top-left cell plus the value's ind
                            // and ind2 offsets, the same absolute r and c that ClearRngVal matches
                            // on and AdjustRng_ shifts.
                            c.SetInt(8, "r", f.Rng.r1 + fileVal.ind);
                            c.SetInt(9, "c", f.Rng.c1 + fileVal.ind2);
                            if (tn == "case_link")
                            {
                                c.SetText(10, "display", displayName);
                                c.SetText(11, "fileName", name);
                            }

                            m_oDbaLocal.InsertTable(tn, c);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Both paths are made absolute, which resolves . and .. segments, and the root gets a
        /// trailing separator so a sibling folder sharing its prefix does not match. Example: with
        /// root /srv/app/, /srv/app/img/a.png passes, while /srv/app/../etc/x becomes /srv/etc/x
        /// and fails, as does /srv/app2/x. Case is ignored only on Windows.
        /// </summary>
        private static bool IsUnderWebRoot(string fn)
        {
            var root = Path.GetFullPath(Util.MapPath("~/"));
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            var full = Path.GetFullPath(fn);
            var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return full.StartsWith(root, cmp);
        }

        /// <summary>
        /// Builds the response: ops and openIds always, vals only when some values carry _upd, and
        /// insertRows only when rows were queued, each optional part merged in with Util.Mixin.
        /// </summary>
        public object MakeResult()
        {
            var jsBookData = JsBookData;
            object result = new { ops = jsBookData.ops, openIds = jsBookData.openIds };
            var chgedVals =
            jsBookData.vals.Where(it => it._upd).ToList();
            if (chgedVals.Count > 0)
            {
                result = Util.Mixin(result, new { vals = chgedVals });
            }
            if (this.m_oDataToCln.insertRows.Count > 0)
            {
                result = Util.Mixin(result, new { insertRows = this.m_oDataToCln.insertRows });
            }
            return result;
        }
    }
}
