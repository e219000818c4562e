/*
 * Copies cell values from a loaded workbook snapshot into per-case local database tables, one
 * table per XlTable, with every row keyed by the case's kk. xl_2_localDb walks m_oTabs inside one
 * transaction. Single-record tables go to xl_2_localDb_1. The other tables go to xl_2_localDb_nx,
 * which deletes the old rows and rebuilds them through xl_2_localDb_n for horizontal or vertical
 * lists, or xl_2_localDb_x for grids. Every cell value passes through xl_getV, which normalizes it
 * and decides whether it counts as filled, and dbType_ picks the column type. XlField, XlRng,
 * XlTable and XlTables describe the layout through one-based ranges and name lookups, and
 * thisBook, m_oTabs, m_oXlBookData, m_oDba and (for lists) moCalculator must all be set before
 * converting.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;
using ESCore;
using System.Linq;
using System.Collections;
using EsWeb.Models;

namespace EsWeb.Utility.ESWebCore
{
    public class XlCaseBook : ESBaseObj
    {
        /// <summary>
        /// Supplies kk, which keys every row read or written here, and RtId, which selects the
        /// file-type fields during cleanup.
        /// </summary>
        public CaseBookInfo thisBook;
        /// <summary>
        /// Cell snapshot indexed as cells[sheetId - 1][row - 1][col - 1], each cell exposing its
        /// value in v.
        /// </summary>
        public XlBookData m_oXlBookData;
        /// <summary>
        /// Used only by list import, to ask whether a zero-valued cell holds a formula.
        /// </summary>
        public ESCalculator moCalculator;
        public XlTables m_oTabs;
        /// <summary>
        /// Every query, write and the transaction in xl_2_localDb go through this accessor.
        /// </summary>
        public IDBAccessor m_oDba;
        private System.Resources.ResourceManager mRm = Resources.res.ResourceManager;

        public override DBMSTypes DBMSType2 { get; set; }

        /// <summary>
        /// Leaves m_oDba null, so the accessor must be assigned before any conversion method runs.
        /// </summary>
        public XlCaseBook()
        {
        }
        public XlCaseBook(IDBAccessor localDba)
        {
            m_oDba = localDba;
        }
        public XlCaseBook(string localDbkey)
        {
            m_oDba = DBHelper.CreateDba2Local(localDbkey, "");
        }
        /// <summary>
        /// Returns true when every table was written, false after rolling back on the first
        /// failure. Single-record tables are written on every call. Lists and grids are written
        /// only when detailTabs is empty or names their LocalName in a comma list, e.g. "T12,T15".
        /// rngLimit and hasMatchRng reach only the multi-record path.
        /// </summary>
        public bool xl_2_localDb(XlRng rngLimit = null, string detailTabs = "", bool hasMatchRng = false)
        {
            //Excel->local db

            try
            {
                int rCount = m_oTabs.Count;
                // With no tables, nothing is opened or written and the call counts as success.
                if (rCount == 0) return true;

                // All table writes share this transaction, so a failure in any later table also
                // undoes the earlier ones.
                m_oDba.BeginTrans();

                XlTable t;
                for (int r = 0; r < rCount; r++)
                {
                    t = m_oTabs.Item(r);
                    if (t.Style == CESEnum_TabStyle.eTabStyle_Single)
                    {
                        if (!xl_2_localDb_1(t, "")) { m_oDba.RollbackTrans(); return false; }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(detailTabs) || Util.ItemExists(detailTabs, t.LocalName, ","))
                            if (!xl_2_localDb_nx(t, "", hasMatchRng, rngLimit)) { m_oDba.RollbackTrans(); return false; }
                    }
                }
                m_oDba.CommitTrans();

                // Orphan cleanup runs only after a full save (no match range, no table filter),
                // and only after the commit, so its deletes are outside the transaction.
                if (!hasMatchRng && string.IsNullOrEmpty(detailTabs)) case_clearObject();
                return true;
            }
            catch (Exception ex)
            {
                // The exception can come before BeginTrans (for example from m_oTabs.Count), so
                // rollback is attempted only when a transaction is actually open.
                if (m_oDba.inTrans) m_oDba.RollbackTrans();
                SetErr("Error in xl_2_localDb: " + ex.Message, CESEnum_ErrType.eErrType_Internal);
                return false;
            }
        }
        /// <summary>
        /// Doubles single quotes so the value can sit inside a single-quoted SQL literal, e.g.
        /// O'Neil becomes O''Neil; null stays null.
        /// </summary>
        private static string SqlStr(string s)
        {
            return s?.Replace("'", "''");
        }
        /// <summary>
        /// For each field of this template whose base type is file or calc-to-file, deletes this
        /// case's rows in case_pic (file fields) or case_link (the other type) whose name no longer
        /// appears in that field's column of its table. Each rtfid found must resolve through
        /// m_oTabs.GetFld, and the field and table local names are placed in the SQL as
        /// identifiers.
        /// </summary>
        private void case_clearObject()
        {
            string sql = "select rtfid from es_v_rtfs where rtid='" + SqlStr(thisBook.RtId) + "' and (basetype=" + ((int)CESEnum_BaseType.eBT_FILE).ToString() + " or baseType=" + ((int)CESEnum_BaseType.eBT_CalcToFile).ToString() + " )";
            cESParams ps = new cESParams();
            using (IESRecordset rs = m_oDba.ExecQuery(sql, ps))
            {
                while (!rs.eof)
                {
                    int rtfId = Convert.ToInt32(rs.fields[0]);
                    XlField x = m_oTabs.GetFld(rtfId);
                    XlTable xt = x.Parent;
                    string tableName = x.BaseType == CESEnum_BaseType.eBT_FILE ? "case_pic" : "case_link";
                    sql = "delete from " + tableName + " where kk='" + SqlStr(thisBook.kk) + "' and rtfId='" + x.fldId.ToString() + "' and name not in (select " + x.LocalName + " from " + xt.LocalName + " where kk='" + SqlStr(thisBook.kk) + "') ";
                    m_oDba.ExecSql(ref sql, ps);
                    rs.MoveNext();
                }
            }
        }

        /// <summary>
        /// Writes a single-record table by reading the top-left cell of each field (or only the
        /// comma-listed local names in fldIds) and updating the row of T+TabId whose kk matches.
        /// The table name is built from TabId, not from LocalName.
        /// </summary>
        internal bool xl_2_localDb_1(XlTable t, string fldIds = "")
        {
            //tabStyle=1
            int k;
            int kCount = t.FieldNum;
            bool b1 = true;
            string[] vFldIds = null;
            if (!string.IsNullOrEmpty(fldIds))
            {
                b1 = false;
                vFldIds = fldIds.Split(',');
                kCount = vFldIds.Length;
            }

            object v = null;
            cESParams ps = new cESParams();
            // SheetId is one-based while the cell snapshot is zero-based.
            int idx = t.SheetId - 1;
            for (k = 0; k < kCount; k++)
            {
                XlField x;
                if (b1)
                    x = t.Fld(k);
                else
                    x = t.Fld(vFldIds[k]);
                // Only the field's top-left cell is read, even when its range spans more cells.
                int r = x.Rng.r1 - 1;
                int c = x.Rng.c1 - 1;
                v = m_oXlBookData.cells[idx][r][c].v;
                bool isNull = true;
                // zeroIsNull is false here, so a numeric 0 is stored as 0 rather than as null.
                xl_getV(ref v, x.BaseType, ref isNull, false, x.TimeFmt);
                DBHelper.SetColObject(ref ps, x.LocalName, v, dbType_(x.BaseType), isNull);//默认null
            }
            string TableName = "T" + t.TabId.ToString();
            cESParams cond = new cESParams();
            cond.SetText(0, "kk", thisBook.kk);
            m_oDba.UpdateTable(TableName, ps, cond);
            return true;
        }

        /// <summary>
        /// Rebuilds a list or grid table for this case. It deletes all kk rows (under a matched
        /// range only those inside it), rebuilds them from the cells, inserts them, then raises
        /// MaxRn. When ruleExecCon is true, a table with no filled record still gets one row
        /// carrying kk (plus rn and cn for grids). Errors go to SetErr and the method returns
        /// false; nothing is rethrown.
        /// </summary>
        internal bool xl_2_localDb_nx(XlTable t, string fldIds = "", bool hasMatchRng = false, XlRng rngLimit = null, bool ruleExecCon = false)
        {
            //导入Excle中的XlTable到localdb.T*中
            //ruleExecCon=true : 规则执行 而不是 整表保存。


            try
            {
                bool b1 = true;
                int k;
                int kCount = t.FieldNum;
                string[] vFldIds = null;
                if (!string.IsNullOrEmpty(fldIds))
                {
                    b1 = false;
                    vFldIds = fldIds.Split(',');
                    kCount = vFldIds.Length;
                }

                XlField x;
                // Every requested field is resolved before anything is deleted, so an unknown name
                // fails with the resource message while the old rows are still in place.
                for (k = 0; k < kCount; k++)
                {
                    if (b1)
                        x = t.Fld(k);
                    else
                        x = t.Fld(vFldIds[k]);
                    if (x == null)
                        throw new Exception(VBFuncs.GetString(mRm, "R82803", "字段不存在。"));
                }

                //删除旧纪录
                string TableName = t.LocalName;
                cESParams cond = new cESParams();
                cond.SetText(0, "kk", thisBook.kk);
                // Grids always lose all their kk rows, because xl_2_localDb_x rebuilds the whole
                // grid range regardless of the limit.
                if (hasMatchRng && t.Style != CESEnum_TabStyle.eTabStyle_Grid)
                {
                    // Only the records inside the limit are rebuilt, so only their rn values are removed.
                    XlRng lim = getFinalRng(t, t.Fld(0), true, rngLimit);
                    bool isHorizon = t.Style == CESEnum_TabStyle.eTabStyle_Horizon;
                    // rn counts records from the first field's start. Example: a horizontal table
                    // with Fld(0) starting at row 5 and a limit of rows 8..10 gives rnFrom 4, an
                    // upper bound of 6, and deletes rn 4..6. rngLimit must be non-null on this
                    // path. If the ranges do not overlap, the upper bound falls below rnFrom and
                    // nothing is deleted.
                    int rnFrom = isHorizon ? lim.r1 - t.Fld(0).Rng.r1 + 1 : lim.c1 - t.Fld(0).Rng.c1 + 1;
                    cond.SetInt(1, "rn", rnFrom);
                    cond.SetInt(2, "rn", rnFrom + (isHorizon ? lim.r2 - lim.r1 : lim.c2 - lim.c1));
                    string delSql = "delete from " + TableName + " where kk=? and rn>=? and rn<=?";
                    m_oDba.ExecSql(ref delSql, cond);
                }
                else
                    m_oDba.DeleteTable(TableName, cond);

                cESParams oCols = null;
                int realRecNum = 0;
                if (t.Style != CESEnum_TabStyle.eTabStyle_Grid)
                    xl_2_localDb_n(t, fldIds, ref oCols, ref realRecNum, hasMatchRng, rngLimit, ruleExecCon);
                else
                    xl_2_localDb_x(ref oCols, t, t.Fld(0), ref realRecNum, ruleExecCon);

                // realRecNum counts the rows the helper put into oCols. At zero, nothing is
                // inserted and the table keeps no rows for this kk.
                if (realRecNum > 0)
                    m_oDba.InsertTable(TableName, oCols);

                // MaxRn is only ever raised here, so deleting rows never lowers the value tracked
                // on the table; the query yields 0 when no rows remain.
                string sql = "select ifnull(max(rn),0) as maxRn from " + TableName + " where kk='" + SqlStr(thisBook.kk) + "' ";
                using (IESRecordset rs = m_oDba.ExecQuery(sql))
                {
                    if (rs.get_fieldsInt(0) > t.MaxRn) t.MaxRn = rs.get_fieldsInt(0);
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in xl_2_localdb_nx: " + ex.Message, CESEnum_ErrType.eErrType_Internal);
                return false;
            }
        }

        /// <summary>
        /// Grid import reads every cell of the first field's full range (rngLimit is not applied).
        /// Each filled cell becomes a row with rn and cn as one-based offsets inside that range.
        /// Example: a range of rows 3..4 and columns 2..4 gives 6 cells, and the cell at sheet row
        /// 4, column 3 gets rn 2, cn 2.
        /// </summary>
        private void xl_2_localDb_x(ref cESParams oCols, XlTable t, XlField f, ref int recNum, bool ruleExecCon = false)
        {
            //tabStyle=4
            // TabStyle 4: Grid

            oCols = new cESParams();
            XlRng fldScope = f.Rng.Clone();
            int i, j;
            int k;
            CESEnum_BaseType bt = f.BaseType;
            ESDataTypes dt = dbType_(f.BaseType);

            int rCount = fldScope.r2 - fldScope.r1 + 1;
            int cCount = fldScope.c2 - fldScope.c1 + 1;

            k = 1;
            object v;
            int idx = f.sheetId - 1;
            List<List<cell>> arrTab = m_oXlBookData.cells[idx];
            List<cell> arrTr = null;
            for (i = 1; i <= rCount; i++)
            {
                arrTr = Util.GetRow(arrTab, fldScope.r1 + i - 1);
                for (j = 1; j <= cCount; j++)
                {
                    bool b = true;
                    v = Util.GetCell(arrTr, fldScope.c1 + j - 1).v;

                    // zeroIsNull is false, so a zero cell still produces a row.
                    xl_getV(ref v, bt, ref b, false, f.TimeFmt);
                    if (!b)
                    {
                        oCols.SetText(0, "kk", thisBook.kk);
                        oCols.SetInt(1, "rn", i);
                        oCols.SetInt(2, "cn", j);
                        // Slot 3 follows kk, rn and cn in slots 0..2.
                        DBHelper.SetColObject(ref oCols, f.LocalName, v, dt, false, null, false, 3);
                        k += 1;
                    }
                }
            }
            // In rule execution, an empty grid still yields one row carrying only kk with rn 1, cn
            // 1.
            if (k == 1 & ruleExecCon)
            {
                oCols.SetText(0, "kk", thisBook.kk);
                oCols.SetInt(1, "rn", 1);
                oCols.SetInt(2, "cn", 1);
                k += 1;
            }
            // k started at 1, so k - 1 is the number of rows added.
            recNum = k - 1;
        }
        /// <summary>
        /// Normalizes v in place and clears bIsNull when the value counts as present. Callers pass
        /// bIsNull as true; if it arrives false, only the normalization step runs. A value judged
        /// absent is left as null (dates) or in its normalized form (text and numbers).
        /// </summary>
        internal void xl_getV(ref object v, CESEnum_BaseType bt, ref bool bIsNull, bool zeroIsNull = true, CESEnum_TimeFmt timeFmt = CESEnum_TimeFmt.eTimeFmt_DateTime)
        {
            if (v == null) v = "";

            double d;
            //标准化
            try
            {
                // A lone tab, or the other single character tested on the next line, is treated as
                // an empty cell.
                if (v.ToString() == ((char)9).ToString()) v = "";
                if (v.ToString() == ((char)41377).ToString()) v = "";
                // Percent text on a number field becomes a fraction, e.g. "12.5%" becomes 0.125;
                // non-numeric text keeps the % removed.
                if (bt == CESEnum_BaseType.eBT_NUMBER && v != null && v.ToString().EndsWith("%"))
                {
                    v = v.ToString().Replace("%", "");
                    if (Util.IsNumeric(v.ToString()))
                    {
                        double.TryParse(v.ToString(), out d);
                        v = d / 100;
                    }
                }
            }
            catch (Exception ex)
            {
                //数字当文本处理 microsoft.jet要求
            }

            if (bIsNull & v != null)
            {
                if (bt == CESEnum_BaseType.eBT_NUMBER)
                {
                    // A number counts when it is non-zero. Zero counts only when zeroIsNull is
                    // false. Non-numeric text on a number field leaves bIsNull true.
                    if (Util.IsNumeric(v.ToString()))
                    {
                        double.TryParse(v.ToString(), out d);
                        if (d != 0)
                        {
                            bIsNull = false;
                        }
                        else
                        {
                            if (zeroIsNull == false)
                            {
                                bIsNull = false;
                            }
                        }
                    }
                }
                else if (bt == CESEnum_BaseType.eBT_DATETIME)
                {
                    bool bDate;
                    if (v.ToString().Trim() == "" || v.ToString().Trim() == "0")
                    {
                        bDate = false;
                    }
                    else if (Util.IsDate(v.ToString()))
                    {
                        DateTime.TryParse(v.ToString(), out DateTime date);
                        // A failed parse leaves DateTime.MinValue, whose OA value is 0, so
                        // unparseable text and dates at or before 1899-12-30 are both rejected.
                        if (date.ToOADate() <= 0)
                        {
                            bDate = false;
                        }
                        else
                        {
                            bDate = true;
                        }
                        // A time-only value is pinned to the OA base day. For example "8:30:00"
                        // under the DateTime format becomes "1899-12-30 08:30:00", and the same
                        // happens to any date under TimeNoDate.
                        if (bDate && (timeFmt == CESEnum_TimeFmt.eTimeFmt_TimeNoDate || (timeFmt == CESEnum_TimeFmt.eTimeFmt_DateTime && System.Text.RegularExpressions.Regex.IsMatch(v.ToString(), "^\\d+:\\d+:\\d+$"))))
                        {
                        	v = "1899-12-30 " + string.Format("{0:HH:mm:ss}", date);
                        }
                    }
                    else
                    {
                        if (Util.IsNumeric(v.ToString()))
                        {
                            // A numeric value is read as an OA serial, e.g. 1.5 becomes
                            // "1899-12-31 12:00:00 " under the DateTime format.
                            v = F_NumToDate(Convert.ToDouble(v), 0, timeFmt);
                            if (v != null && ((string)v).Length > 0)
                            {
                                if (Util.IsDate(v.ToString()))
                                {
                                    v = v.ToString();
                                    bDate = true;
                                }
                                else
                                {
                                    bDate = false;
                                }
                            }
                            else
                            {
                                bDate = false;
                            }
                        }
                        else
                        {
                            bDate = false;
                        }
                    }
                    if (bDate == true)
                    {
                        bIsNull = false;
                    }
                    else
                    {
                        // Anything not accepted as a date is cleared, so a bad date is stored as
                        // null rather than as its text.
                        v = null;
                        bIsNull = true;
                    }
                }
                else
                {
                    //文本
                    if (v != null && !string.IsNullOrEmpty(v.ToString()))
                    {
                        bIsNull = false;
                    }
                }
            }
        }


        /// <summary>
        /// Converts an OA serial to text. Negative input, or a serial DateTime.FromOADate rejects,
        /// returns "". The DateTime format gives "yyyy-MM-dd HH:mm:ss " with a trailing space.
        /// DateNoTime gives "yyyy-MM-dd 0:0:0". TimeNoDate gives "1899-12-30 HH:mm:ss"; e.g. 2.25
        /// gives "1899-12-30 06:00:00".
        /// </summary>
        public static string F_NumToDate(double x, int fmt = 0, CESEnum_TimeFmt timeFmt = CESEnum_TimeFmt.eTimeFmt_DateTime)
        {
            //num->date 函数
            //参数：Num数值，fmt模式

            if (x < 0) return "";
            try
            {
                var wDate = DateTime.FromOADate(x);
                //excel误把1900年当成闰年了，我们程序未与openxml一致
                //所以1900前的时间是错的，但目前也无很好修正方法

                string wDateStr = wDate.ToString("yyyy-MM-dd HH:mm:ss");
                string TimeHMS = "";
                if (timeFmt == CESEnum_TimeFmt.eTimeFmt_DateNoTime)
                {
                    wDateStr = wDate.ToString("yyyy-MM-dd");
                    TimeHMS = "0:0:0";
                }

                if (timeFmt == CESEnum_TimeFmt.eTimeFmt_TimeNoDate)
                {
                    wDateStr = "1899-12-30";
                    TimeHMS = wDate.ToString("HH:mm:ss");
                }

                return wDateStr + " " + TimeHMS;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Imports a horizontal table (one record per row) or a vertical one (one record per
        /// column). The record count comes from the first field's range, clipped by getFinalRng.
        /// Each other field is read at its own column (horizontal) or row (vertical) on the same
        /// record line. When fldIds is empty, t.FldsList supplies the field order and must be set.
        /// </summary>
        private void xl_2_localDb_n(XlTable t, string fldIds, ref cESParams oCols, ref int recNum, bool hasMatchRng = false, XlRng rngLimit = null, bool ruleExecCon = false)
        {
            //tabStyle=2 水平表，tabStyle=3 垂直表
            oCols = new cESParams();

            XlRng fldScope = getFinalRng(t, t.Fld(0), hasMatchRng, rngLimit);

            int h;
            int hCount = t.FieldNum;
            string[] vFields;
            if (!string.IsNullOrEmpty(fldIds))
                vFields = fldIds.Split(',');
            else
                vFields = t.FldsList.Split(',');
            hCount = vFields.Length;

            //xField2Fld转化
            string[] widths, rs, cs, locNames, bts, timeFmts;
            string xField, xRs, xCs, xLocNames, xbts, xTimeFmts;
            xField = xRs = xCs = xLocNames = xbts = xTimeFmts = "";

            // Collects each field's base type, start row, start column, local name, column type
            // and time format into comma lists, then splits them into parallel arrays indexed like
            // vFields.
            h = 0;
            for (; h < hCount; h++)
            {
                XlField x = t.Fld(vFields[h]);
                if (h > 0)
                {
                    xField += ",";
                    xRs += ",";
                    xCs += ",";
                    xLocNames += ",";
                    xbts += ",";
                    xTimeFmts += ",";
                }
                xField += ((int)x.BaseType).ToString();
                xRs += x.Rng.r1.ToString();
                xCs += x.Rng.c1.ToString();
                xLocNames += x.LocalName;
                xbts += ((int)dbType_(x.BaseType)).ToString();
                xTimeFmts += ((int)x.TimeFmt).ToString();
            }

            widths = xField.Split(',');
            rs = xRs.Split(',');
            cs = xCs.Split(',');
            locNames = xLocNames.Split(',');
            bts = xbts.Split(',');
            timeFmts = xTimeFmts.Split(',');
            XlField f = t.Fld(0);
            int firstBlankNum = 0;
            // With a match range, rn is offset so it keeps its position in the full table.
            // Example: first field on rows 5..14 and a limit of rows 8..10 give firstBlankNum 3
            // and recNum2 3, so rn runs 4..6, matching the rows xl_2_localDb_nx deleted.
            if (hasMatchRng)
                firstBlankNum = t.Style == CESEnum_TabStyle.eTabStyle_Horizon ? fldScope.r1 - f.Rng.r1 : fldScope.c1 - f.Rng.c1;

            int width;
            int recNum2 = t.Style == CESEnum_TabStyle.eTabStyle_Horizon ? fldScope.r2 - fldScope.r1 + 1 : fldScope.c2 - fldScope.c1 + 1;
            int j, k;
            object v;
            bool bIsNull1;

            //考虑零值不用检查的情形
            //比如有个1043+计算求和+零值

            int idx = t.SheetId - 1;
            List<List<cell>> arrTab = m_oXlBookData.cells[idx];
            List<cell> arrTr = null;
            // altIndex is the one-based sheet row (horizontal) or column (vertical) of the current
            // record; it starts one before the first and is advanced at the top of each pass.
            int altIndex = t.Style == CESEnum_TabStyle.eTabStyle_Horizon ? fldScope.r1 : fldScope.c1;
            altIndex = altIndex - 1;
            int vAltIndex = 0;
            int altIndexTr = 0;
            bool bNullCal;
            object[] values = new object[hCount];
            double db0;
            string txt = "";

            k = 1;
            j = 1;
            for (; j <= recNum2; j++)
            {
                bIsNull1 = true;
                altIndex += 1;
                if (t.Style == CESEnum_TabStyle.eTabStyle_Horizon)
                {
                    arrTr = arrTab[altIndex - 1];
                    vAltIndex = altIndex;
                }
                else
                    altIndexTr = altIndex;

                for (int i = 0; i < hCount; i++)
                {
                    int.TryParse(widths[i], out width);
                    if (t.Style == CESEnum_TabStyle.eTabStyle_Horizon)
                        int.TryParse(cs[i], out altIndexTr);
                    else
                    {
                        int.TryParse(rs[i], out vAltIndex);
                        // Vertical records take their row from each field's own start row.
                        arrTr = arrTab[vAltIndex - 1];
                    }

                    v = getValFmArrv(ref txt, arrTr, arrTab, vAltIndex - 1, altIndexTr - 1);

                    bNullCal = false;
                    // For base-type code 1, a numeric zero produced by a formula is passed with
                    // zeroIsNull true, so a computed zero alone does not make the record present.
                    if (v != null && width == 1 && Util.IsNumeric(v.ToString()) && double.TryParse(v.ToString(), out db0) && db0 == 0 && moCalculator.cellHasFormula(t.SheetId, vAltIndex, altIndexTr) != false)
                    {
                        bNullCal = true;
                    }
                    bool b = true;
                    xl_getV(ref v, (CESEnum_BaseType)width, ref b, bNullCal, (CESEnum_TimeFmt)int.Parse(timeFmts[i]));

                    // A record is kept when at least one of its fields is present.
                    bIsNull1 = bIsNull1 & b;
                    values[i] = v;
                }

                if (bIsNull1 == false)
                {
                    oCols.SetText(0, "kk", thisBook.kk);
                    oCols.SetInt(1, "rn", firstBlankNum + j);

                    for (int i = 0; i < hCount; i++)
                    {
                        int.TryParse(bts[i], out int fieldType);
                        // Field values start at slot 2, after kk and rn.
                        DBHelper.SetColObject(ref oCols, locNames[i], values[i], (ESDataTypes)fieldType, false, null, false, 2 + i);
                    }
                    k += 1;
                }
            }

            // In rule execution, an empty list still yields one row carrying only kk.
            if (k == 1 & ruleExecCon)
            {
                oCols.SetText(0, "kk", thisBook.kk);
                k += 1;
            }
            recNum = k - 1;
        }
        /// <summary>
        /// Reads the cell at zero-based row r and column c, following merge offsets back to the
        /// merge's origin. For example, mergedR "2" at r 5 reads row 3. The display text goes out
        /// through txt. A number-typed cell whose value ends in % returns a double, e.g. "50%"
        /// gives 0.5, and unparseable text gives 0. Any other value is returned as its string.
        /// </summary>
        public static object getValFmArrv(ref string txt, List<cell> arrTr, List<List<cell>> arrTab, int r, int c)
        {
            cell cell = arrTr[c];
            bool useOrg = false;
            if (!string.IsNullOrEmpty(cell.mergedR))
            {
                useOrg = true;
                int.TryParse(cell.mergedR, out int mr);
                arrTr = arrTab[r - mr];
            }
            if (!string.IsNullOrEmpty(cell.mergedC))
            {
                useOrg = true;
                int.TryParse(cell.mergedC, out int mc);
                c = c - mc;
            }
            if (useOrg)
                cell = arrTr[c];

            string v = cell.v;
            if (!string.IsNullOrEmpty(cell.txt))
                txt = cell.txt;
            else
                txt = "";

            if (!string.IsNullOrEmpty(v) && !string.IsNullOrEmpty(cell.bt))
            {
                int.TryParse(cell.bt, out int bt);
                if (bt == (int)CESEnum_BaseType.eBT_NUMBER && v.EndsWith("%"))
                {
                    v = v.ToString().Substring(0, v.Length - 1);
                    double.TryParse(v, out double x);
                    return x / 100;
                }
            }
            return v;
        }

        /// <summary>
        /// Maps number fields to double columns, datetime fields to date columns, and every other
        /// base type to varchar.
        /// </summary>
        private ESDataTypes dbType_(CESEnum_BaseType bt)
        {
            if (bt == CESEnum_BaseType.eBT_NUMBER)
                return ESDataTypes.ADDouble;
            else if (bt == CESEnum_BaseType.eBT_DATETIME)
                return ESDataTypes.ADDate;
            else
                return ESDataTypes.ADVarChar;
        }

        /// <summary>
        /// Returns a copy of the field's range, so the field's own Rng is never changed. With a
        /// match range, the copy is clipped to rngLimit on the record axis: rows for horizontal,
        /// columns for vertical, both for grid. Other styles are returned unclipped. A
        /// non-overlapping limit leaves the start past the end, which gives callers zero or
        /// negative record counts.
        /// </summary>
        public static XlRng getFinalRng(XlTable t, XlField f, bool hasMatchRng, XlRng rngLimit)
        {
            XlRng fldScope = f.Rng.Clone();
            CESEnum_TabStyle style = t.Style;

            if (hasMatchRng == false) return fldScope;
            if (style == CESEnum_TabStyle.eTabStyle_Horizon)
            {
                fldScope.r1 = Math.Max(fldScope.r1, rngLimit.r1);
                fldScope.r2 = Math.Min(fldScope.r2, rngLimit.r2);
            }
            else if (style == CESEnum_TabStyle.eTabStyle_Vertical)
            {
                fldScope.c1 = Math.Max(fldScope.c1, rngLimit.c1);
                fldScope.c2 = Math.Min(fldScope.c2, rngLimit.c2);
            }
            else if (style == CESEnum_TabStyle.eTabStyle_Grid)
            {
                fldScope.r1 = Math.Max(fldScope.r1, rngLimit.r1);
                fldScope.r2 = Math.Min(fldScope.r2, rngLimit.r2);
                fldScope.c1 = Math.Max(fldScope.c1, rngLimit.c1);
                fldScope.c2 = Math.Min(fldScope.c2, rngLimit.c2);
            }

            return fldScope;
        }

    }



    /// <summary>
    /// Holds one field's layout and behavior settings. Rng is the cell range the import methods
    /// read, and LocalName is the key its table and XlTables look it up by.
    /// </summary>
    public class XlField
    {
        public int fldId;
        public string FldName;//fldnam100
        public string LocalName; //lnam50 Fxxxxxx
        public CESEnum_BaseType BaseType;//anum
        public CESEnum_TimeFmt TimeFmt = CESEnum_TimeFmt.eTimeFmt_DateTime;//日期格式
        public int LocType;//locType

        //xlSheet
        public int sheetId;//1,2,...

        //从xlCell 解析而来
        private XlRng m_rng0 = new XlRng();
        private XlRng m_rng = new XlRng();
        
        public int headMark;//fixXys
        public string stdName;//fixXys
        public bool hasFormula;//fixXys
        public bool NotNull; //bIsNull
        public string notNullPrompt; //bNullPrompt
        public string notNullCondSpec; //nullCondSpec
        public bool notNullCondDistinct; //bNullCondSpecDistinct as Integer
        public int l; //length
        public bool isLock;//isLock '保护
        public bool isHidden;//isHide '保护
        public Enum_LinkType linkType;//linkType '32,64,128
        public string linkRtId;
        public string linkRtName;//关连其他jlv对象
        public string linkUrl;//rulexxxx_flags 前四位 0000
        public string linkPara;
        public int linkEditMode;
        public string triggerRule;
        public string linkRtSql;//关联查询
        public int linkRtAciU;
        public object stdObject;
        /// <summary>
        /// Leaves the back-reference to the owning table out of JSON output.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public XlTable Parent;
        public XlRng Rng0
        {
            get { return m_rng0; }
            set { m_rng0 = value; }
        }
        public XlRng Rng
        {
            get { return m_rng; }
            set { m_rng = value; }
        }
        public EsWeb.Models.editStyle EditStyle;


        //编码数据填充
        public ESRtFldStds m_oFldStdList;
        public string opCondSpec;
        //需要填的值
        public ESRtFldStdBindList m_oFldIdBinds;

        /***************** 转化so类载入Excel 某些字段作用添加***********************/
        public bool isUrl;
        public bool Is2dBarcode;              //2D码
        public bool IsSignature;              //手写签名
        public bool ShowFillDate = true;      //是否在编辑签名时需要显示填写时间（默认为true，在签名模式为cleared模式时，如果该属性不显示则置为false）
        public bool InputFingerPrint;         //是否录入ios指纹
        public CESEnum_RtnTypeOnFpMatched RtnTypeOnFpMatched;//指纹匹配后回写类型 0:无 1。本人姓名 2。匹配指纹的位置描述"张三-右手-食指"
        public string RtnOnFpMatched;         //指纹匹配后回写的内容
        public string RtnOnFpMatchFail;       //指纹匹配失败后回写的内容
        public CESEnum_ScopeOfFpMatch ScopeOfFpMatch = 0;   //指纹匹配的范围 0：本附件1:所有附件中有指定字段的任一附件(see RtfIdForFpMatch)
        public int RtfIdForFpMatch;           //当ScopeOfFpMatch=1时，该字段有意义，所有附件中有指定字段的任一附件
        public CESEnum_FldMeanForFpMatch FldMeanForFpMatch = 0;//指纹匹配时字段的含义 0：指纹数据存储字段，1：姓名，2：手指位置描述
        public string TriggerAutoId;          //ESS2.0中根据模板RTID_FLDID选择录入触发源字段标识

        public string TriggerEncode;          //ESS2.0中根据字段条件设置录入触发源字段条件（根据字段值）
        public int SpecialBaseType;           //ESS2.0中用于标识特殊录入字段类型，0表示手输文本1表示图片2表示录音3表示文件
        public string IgnoreChar;             //ESS2.0中录入字段中忽略的特殊字符

        //ESS2.0中字段联动
        public ESRtFldPropBinds PropBinds;

        /// <summary>
        /// Builds the F-prefixed name that XlTables.GetFld(int) searches for.
        /// </summary>
        public static string MakeLocalName(int rtfId)
        {
            return "F" + rtfId.ToString();
        }
        //默认向后填充方式
        public string FillPrompt;
        //默认是否启用选择列表模式
        public bool DropdownMode;
        //unit表新增字段
        public CESEnum_StdType StdType;
        //树形数据分开填充方式 0:按照字段设置分开填充 1:统一填充代码全文
        public bool TreeSeparateFill;
        //标识为单位类型
        public int StdId;
        //Mult字段可引用多级代码
        public string ListFill;
        //清除不填充（列表多级树形防止级联清空）
        public bool NoClear;

        //标识是关联逻辑从表的不清除规则
        public bool IsMerge;

        //是否启用多级代码联动列表从表
        public int MergeDependFld;

        //（是否启用新版多选模块）
        public CESxlEnum_ctlType CtlType;
        //开启多选列表
        public bool multiSelList;
        //指定多级代码从表过滤条件解析后的内容
        public string StdFilterSpec;
        //多级代码的过滤条件
        public string StdFilter;
        //标识符
        public int StdMia;
        // 是否有多级联动列表
        public bool HasDD;

    }

    /// <summary>
    /// One-based cell range on a sheet; r1/c1 is the top-left corner and r2/c2 the bottom-right.
    /// </summary>
    [Serializable]
    public class XlRng
    {
        //row&col 1 base
        public int r1;
        public int c1;
        public int r2;
        public int c2;
        public int sheetIdx;
        public int wpsSheetId;

        /// <summary>
        /// Overwrites r1 and c1 only when the argument is positive. A negative r2_ or c2_ collapses
        /// the range to a single cell, e.g. SetRng(3, 2) gives rows 3..3 and columns 2..2. sheetIdx
        /// changes only for a positive value.
        /// </summary>
        public void SetRng(int r1_, int c1_, int r2_ = -1, int c2_ = -1, int sheetIdx_ = -1)
        {
            if (r1_ > 0) r1 = r1_;
            if (c1_ > 0) c1 = c1_;
            if (r2_ < 0)
                r2 = r1;
            else
                r2 = r2_;
            if (c2_ < 0)
                c2 = c1;
            else
                c2 = c2_;

            if (sheetIdx_ > 0) sheetIdx = sheetIdx_;
        }
        public void GetRngInfo(ref int r1_, ref int c1_, ref int r2_, ref int c2_)
        {
            r1_ = r1;
            c1_ = c1;
            r2_ = r2;
            c2_ = c2;
        }
        public void GetRngInfo(ref int r1_, ref int c1_, ref int r2_, ref int c2_, ref int sheetIdx_)
        {
            r1_ = r1;
            c1_ = c1;
            r2_ = r2;
            c2_ = c2;
            sheetIdx_ = sheetIdx;
        }
        public string Address(bool onlyLeftTopCell = false)
        {
            if (onlyLeftTopCell)
                return xlFunc.CellCombiner(r1, c1);
            else
                return xlFunc.RngAddress(r1, c1, r2, c2);
        }
        /// <summary>
        /// Copies the corners and sheetIdx through SetRng; wpsSheetId is not carried over and stays
        /// 0 in the copy.
        /// </summary>
        public XlRng Clone()
        {
            XlRng rg = new XlRng();
            rg.SetRng(r1, c1, r2, c2, sheetIdx);
            return rg;
        }
    }

    /// <summary>
    /// Describes one target table: its style, ranges, record counts and ordered fields, with a name
    /// index for field lookup.
    /// </summary>
    public class XlTable
    {
        private int m_iTabId;
        private string m_sTabName;
        private string m_sLocalName;//Txxxxxx
        private CESEnum_TabStyle m_iStyle;//tabstyl
        private XlRng m_oRng0 = new XlRng();
        private XlRng m_oRng = new XlRng();
        private int m_iRecNum0;
        private int m_iRecNum;
        private int m_iStep; //tabstep
        private List<XlField> m_oCFlds = new List<XlField>();
        /// <summary>
        /// Case-insensitive map from field LocalName to its index in m_oCFlds.
        /// </summary>
        private Dictionary<string, int> m_hFldIdx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);  //ColKey,position in oFlds

        //needed by templateXl
        private int m_iSheetId;
        private bool m_bIsCross;
        private int m_iExtendable;
        private int m_iExtendable1;
        private bool m_bStatus = true;
        private string m_sFlds; //fieldsListToFill
        private int m_iMaxRn;
        private bool m_bCreated;
        private int m_iFldCount;
        private bool m_bRequired; //隐藏 是必填
        public bool Required
        {
            get { return m_bRequired; }
            set { m_bRequired = value; }
        }
        public bool Created
        {
            get { return m_bCreated; }
            set { m_bCreated = value; }
        }
        public int TabId
        {
            get { return m_iTabId; }
            // Setting TabId also resets LocalName to T plus the id, so a custom LocalName must be
            // assigned after TabId.
            set { m_iTabId = value; m_sLocalName = "T" + value.ToString(); }
        }
        public string TabName
        {
            get { return m_sTabName; }
            set { m_sTabName = value; }
        }

        public string LocalName
        {
            get { return m_sLocalName; }
            set { m_sLocalName = value; }
        }

        public CESEnum_TabStyle Style
        {
            get { return m_iStyle; }
            set { m_iStyle = value; }
        }
        public int SheetId
        {
            get { return m_iSheetId; }
            set { m_iSheetId = value; }
        }

        public XlRng Rng0
        {
            get { return m_oRng0; }
            set { m_oRng0 = value; }
        }
        public XlRng Rng
        {
            get { return m_oRng; }
            set { m_oRng = value; }
        }

        public int RecNum0
        {
            get { return m_iRecNum0; }
            set { m_iRecNum0 = value; }
        }
        public int RecNum
        {
            get { return m_iRecNum; }
            set { m_iRecNum = value; }
        }
        internal int Step_Renamed
        {
            get { return m_iStep; }
            set { m_iStep = value; }
        }

        public int FieldNum
        {
            get { return m_oCFlds.Count(); }
        }
        /// <summary>
        /// Returns the explicit count when one was set; when none was set and Status is true, it
        /// returns the actual number of fields.
        /// </summary>
        public int FieldCount
        {
            get
            {
                if (m_iFldCount == 0 & m_bStatus)
                    return m_oCFlds.Count();
                else
                    return m_iFldCount;
            }
            set
            {
                m_iFldCount = value;
            }
        }

        public XlField Fld(int index)
        {
            return m_oCFlds[index];
        }

        public List<XlField> Flds
        {
            get { return m_oCFlds; }
        }

        /// <summary>
        /// Case-insensitive lookup by local name that returns null for an unknown name.
        /// </summary>
        public XlField Fld(string name)
        {
            if (!m_hFldIdx.ContainsKey(name)) return null;
            int position = m_hFldIdx[name];
            return m_oCFlds[position];
        }
        /// <summary>
        /// The field is appended to the list before the index entry is added, so a duplicate local
        /// name (ignoring case) makes Dictionary.Add throw with the list already holding the field.
        /// </summary>
        public void AddFld(XlField itm)
        {
            m_oCFlds.Add(itm);
            //position
            m_hFldIdx.Add(itm.LocalName, m_oCFlds.Count - 1);
        }

        public bool IsCross
        {
            get { return m_bIsCross; }
            set { m_bIsCross = value; }
        }

        public bool ExtDownward
        {
            get { return m_iExtendable == 1; }
            set { m_iExtendable = value ? 1 : 0; }
        }

        public bool ExtRightward
        {
            get { return m_iExtendable1 == 1; }
            set { m_iExtendable1 = value ? 1 : 0; }
        }

        public int MaxRn
        {
            get { return m_iMaxRn; }
            set { m_iMaxRn = value; }
        }
        public string FldsList
        {
            get { return m_sFlds; }
            set { m_sFlds = value; }
        }

        public bool Status //='flse,保证*FldById(0) 有效
        {
            get { return m_bStatus; }
            set { m_bStatus = value; }
        }

        /// <summary>
        /// Sets both ranges and derives the initial record count from the style, e.g. a horizontal
        /// table over rows 5..14 gets 10 records. For a grid, the previous RecNum0 is kept.
        /// </summary>
        public void InitRng(int r1_, int c1_, int r2_, int c2_)
        {
            m_oRng0.SetRng(r1_, c1_, r2_, c2_, m_iSheetId);
            m_oRng.SetRng(r1_, c1_, r2_, c2_, m_iSheetId);

            if (m_iStyle == CESEnum_TabStyle.eTabStyle_Single)
                m_iRecNum0 = 1;
            else if (m_iStyle == CESEnum_TabStyle.eTabStyle_Horizon)
                m_iRecNum0 = r2_ - r1_ + 1;
            else if (m_iStyle == CESEnum_TabStyle.eTabStyle_Vertical)
                m_iRecNum0 = c2_ - c1_ + 1;

            m_iRecNum = m_iRecNum0;
        }

        internal static string MakeLocalName(int rttId)
        {
            return "T" + rttId.ToString();
        }
        
        /// <summary>
        /// Returns the first field, in insertion order, whose range contains the one-based cell, or
        /// null.
        /// </summary>
        public XlField FindFldByPos(int r, int c)
        {
            foreach (var x in m_oCFlds)
            {
                if (x.Rng.r1 <= r && r <= x.Rng.r2 && x.Rng.c1 <= c && c <= x.Rng.c2)
                {
                    return x;
                }
            }
            return default(XlField);
        }
    }

    /// <summary>
    /// Ordered set of tables, with lookup by position, id, local name and field.
    /// </summary>
    public class XlTables : IEnumerable
    {
        private List<XlTable> m_oSet = new List<XlTable>();
        /// <summary>
        /// Only the keys of this map are read, by Exists.
        /// </summary>
        private Dictionary<string, int> m_hTabIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);  //ColKey,position in oFlds

        public List<XlTable> Tables
        {
            get { return m_oSet; }
        }
        /// <summary>
        /// Unlike Exists, this comparison is case-sensitive; it returns the first match or null.
        /// </summary>
        public XlTable GetByName(string localName)
        {
            XlTable[] arrT = m_oSet.Where(t => t.LocalName == localName).ToArray();
            if (arrT.Length == 0) arrT = null;
            return arrT != null ? arrT[0] : null;
        }

        public int Count
        {
            get { return m_oSet.Count(); }
        }


        public bool Exists(string index)
        {
            return m_hTabIndex.ContainsKey(index);

        }

        public XlTable Item(int index)
        {
            return m_oSet[index];
        }

        public XlTable ItemById(int tabId)
        {
            foreach (var t in m_oSet)
            {
                if (t.TabId == tabId) return t;
            }
            return null;
        }
        /// <summary>
        /// Drops the first character before converting, e.g. "T12" looks up table id 12.
        /// </summary>
        public XlTable ItemById(string localTName)
        {
            string s = localTName.Substring(1);
            return ItemById(ConvertHelper.ToInt32(s));
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return m_oSet.GetEnumerator();
        }

        /// <summary>
        /// As with fields, a duplicate local name throws from Dictionary.Add after the table is
        /// already in the list.
        /// </summary>
        public void Add(XlTable itm)
        {
            m_oSet.Add(itm);
            //position
            m_hTabIndex.Add(itm.LocalName, m_oSet.Count);
        }

        public void Clear()
        {
            m_oSet.Clear();
            m_hTabIndex.Clear();
        }

        /// <summary>
        /// Searches the tables in order for the field named F plus the id and returns the first
        /// hit, or null.
        /// </summary>
        public XlField GetFld(int rtfId)
        {
            XlField fld = null;
            for (int i = 0; i < m_oSet.Count(); i++)
            {
                fld = m_oSet[i].Fld("F" + rtfId.ToString());
                if (fld != null)
                {
                    return fld;
                }
            }
            return null;
        }

        /// <summary>
        /// A numeric string is treated as a field id; any other string as a local name.
        /// </summary>
        public XlField GetFld(string localName)
        {
            if (Pubfunc.IsNumeric(localName))
                return GetFld(Convert.ToInt32(localName));
            else
            {
                for (int i = 0; i < m_oSet.Count(); i++)
                {
                    XlField fld = m_oSet[i].Fld(localName);
                    if (fld != null)
                    {
                        return fld;
                    }
                }
            }
            return null;
        }

        //API
        public bool HasNoClearFlds { get; set; }
        
        /// <summary>
        /// Collects the comma-separated local names of IsMerge fields that cover a given row or
        /// column. flag "r" checks horizontal tables against row ROrC, and "c" checks vertical
        /// tables against column ROrC. For example, "r" with 7 picks an IsMerge field spanning rows
        /// 5..9.
        /// </summary>
        public string GetIsMergeFldsOnRC(string flag, int ROrC)
        {
            string flds = "";
            bool b = false;
            foreach (XlTable t in m_oSet)
            {
                if ((t.Style == CESEnum_TabStyle.eTabStyle_Horizon && flag == "r") || (t.Style == CESEnum_TabStyle.eTabStyle_Vertical && flag == "c"))
                {
                    for (int i = 0; i < t.FieldNum; i++)
                    {
                        XlField f = t.Fld(i);
                        if (f.IsMerge)     // '清除不影响关联计算的字段清空
                        {
                            if (flag == "r")
                                b = f.Rng.r1 <= ROrC && !(f.Rng.r2 < ROrC);
                            else
                                b = f.Rng.c1 <= ROrC && !(f.Rng.c2 < ROrC);
                            if (b)
                                Pubfunc.f_appItemToList(f.LocalName, ref flds, ",", false);
                        }
                    }
                }
            }
            return flds;
        }
        /// <summary>
        /// Returns the first field on the given sheet whose range contains the cell, or null.
        /// </summary>
        public XlField FindFldByPos(int sheet, int r, int c)
        {
            XlField fld;
            foreach (var t in m_oSet)
            {
                if (t.SheetId == sheet)
                {
                    fld = t.FindFldByPos(r, c);
                    if (fld != null)
                    {
                        return fld;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Plain holder whose integers start at zero and strings start empty.
    /// </summary>
    internal class ESFormatProp
    {
        public int t = 0;
        public int d = 0;
        public int c = 0;
        public string nf = "";
        public string nfl = "";
        public string m = "";
        public string s = "";
    }
}
