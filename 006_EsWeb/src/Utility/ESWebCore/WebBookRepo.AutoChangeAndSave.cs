/*
 * Marks workbook cells as "auto-changing" by OR-ing bit flags into each cell's auto string: 2 for
 * rule sources, 4 for chart data, 8 for conditional-format cells, 128 for 2D barcode fill and 256
 * for watermark fill. Each marking pass walks a different definition source (field ranges, XML
 * rule and chart nodes, conditional formats) and funnels every cell through pushInHashTable. The
 * save path checks required fields against the book's rows in the local database, filtered by the
 * book key kk, and collects one error dictionary per empty cell. It also requests auto-number
 * backfill from the server, saves signature records and builds record files from mail rules.
 * CheckInBook releases the book's locks and deletes its kk rows from the local tables inside one
 * transaction.
 */
namespace EsWeb.Utility.ESWebCore
{
    using VeltaTra;
    using Microsoft.AspNetCore.Http;
    using Microsoft.VisualBasic;
    using Newtonsoft.Json;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Xml;

    public partial class WebBookRepo : ESBaseObj
    {
        /// <summary>
        /// 取自动变化的数据项
        /// </summary>
        private void GetAutoChgByDecode()
        {
            //如果是空，直接返回
            if (xlTables == null)
            {
                return;
            }
            // Every table is scanned; only fields that are 2D barcodes and whose first standard
            // entry has BarcodeMia set get flagged. The Count check runs before index 0 is read,
            // so an empty standard list is simply skipped.
            foreach (XlTable pobjTab in xlTables)
            {
                int sSheet = pobjTab.SheetId;
                foreach (XlField pf in pobjTab.Flds)
                {
                    if (pf.Is2dBarcode && pf.m_oFldStdList.Count > 0 && pf.m_oFldStdList[0].BarcodeMia)
                    {
                        // Field ranges are inclusive on both ends: r1=3, r2=5, c1=c2=2 marks the
                        // three cells (3,2), (4,2) and (5,2).
                        for (int i = pf.Rng.r1; i <= pf.Rng.r2; i++)
                        {
                            for (int j = pf.Rng.c1; j <= pf.Rng.c2; j++)
                            {
                                //压入"二维码解析填充"标志
                                this.pushInHashTable(sSheet, i, j, 128, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flags with 256 the cells of every field whose placeholder appears in the watermark text,
        /// but only when all five gates below pass; any failed gate leaves every cell untouched.
        /// </summary>
        public void GetAutoChgByWaterMarking(MbFuncInfo mbfunc)
        {
            if (!this.thisBook.Visible)
            {
                return;
            }
            if (mbfunc.WaterMarkingUseType != CESEnum_WaterMarkingUseType.WaterMarkingSelect)
            {
                return;
            }
            if (mbfunc.ESWaterMarking == null)
            {
                return;
            }
            if (mbfunc.ESWaterMarking.UseFor != CESEnum_WaterMarkingUseFor.FillType)
            {
                return;
            }
            // IndexOf matches the character "2" anywhere in the range string, so "1,2" passes and
            // "12" would pass as well.
            if (mbfunc.WaterMarkingUseRange.IndexOf("2") < 0)
            {
                return;
            }
            string spec = mbfunc.ESWaterMarking.WaterMarking.Word;
            //如果是空，直接返回
            if (xlTables == null)
            {
                return;
            }
            foreach (XlTable pobjTab in xlTables)
            {
                int sSheet = pobjTab.SheetId;
                foreach (XlField pf in pobjTab.Flds)
                {
                    // The placeholder is the table and field local names joined by a dot inside
                    // angle brackets: table T5 with field F3 matches "<T5.F3>" in the watermark
                    // word.
                    if (spec.Contains("<" + pobjTab.LocalName + "." + pf.LocalName + ">"))
                    {
                        for (int i = pf.Rng.r1; i <= pf.Rng.r2; i++)
                        {
                            for (int j = pf.Rng.c1; j <= pf.Rng.c2; j++)
                            {
                                //压入水印填充标志
                                this.pushInHashTable(sSheet, i, j, 256, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Locks every formula cell by setting its style string s to "-1". Cells whose s is empty,
        /// or converts to 0 or more, are overwritten; a cell whose s is already negative, such as
        /// "-2", keeps its value.
        /// </summary>
        private void case_LockFormula()
        {
            //没有公式计算设置，或者空，直接退出
            if (m_hAllFormula.Count == 0)
            {
                return;
            }
            bool bLock = false;
            int cSheet = 0;
            int r = 0;
            int c = 0;
            foreach (string fXlUri in m_hAllFormula.Keys)
            {
                ESWebFormula Ff = m_hAllFormula[fXlUri];
                // Formula positions are 1-based while cells is indexed from 0, so a formula at
                // sheet 1, row 3, column 2 writes cells[0][2][1].
                cSheet = Ff.sh - 1;
                r = Ff.r - 1;
                c = Ff.c - 1;
                // bLock is reset for each formula so a lock decision never carries over to the
                // next key.
                bLock = false;
                if (!String.IsNullOrEmpty(m_oXlBookData.cells[cSheet][r][c].s))
                {
                    if (ConvertHelper.ToInt32(m_oXlBookData.cells[cSheet][r][c].s) > -1)
                    {
                        bLock = true;
                    }
                }
                else
                {
                    bLock = true;
                }
                if (bLock)
                {
                    m_oXlBookData.cells[cSheet][r][c].s = (-1).ToString();
                }
            }
        }

        /// <summary>
        /// Adds the boundType flag bits to the cell's auto string. Sheet, row and column are
        /// 1-based and are checked only against the upper list counts; positions past the end are
        /// ignored silently. An empty or non-numeric auto reads as 0 because TryParse writes 0 on
        /// failure.
        /// </summary>
        private void pushInHashTable(int sSheet, int r, int c, int boundType = 1, bool upd = false)
        {
            if (sSheet <= this.m_oXlBookData.cells.Count && r <= this.m_oXlBookData.cells[sSheet - 1].Count && c <= this.m_oXlBookData.cells[sSheet - 1][r - 1].Count)
            {
                EsWeb.Models.cell pCell = EsWeb.Util.GetCell(m_oXlBookData.cells, sSheet, r, c);
                int oldBoundType = 0;
                int.TryParse(pCell.auto, out oldBoundType);

                // The update is needed only when the flag adds a bit that was not already set.
                // With auto "2" and boundType 8, the OR gives 10, so the string becomes "10" and
                // bNeedUpdate is true. Pushing 8 again leaves 10 and skips the update.
                bool bNeedUpdate = ((oldBoundType | boundType) != oldBoundType);
                oldBoundType |= boundType;
                pCell.auto = oldBoundType.ToString();
                //如果原来没有设置，且要求 "更新"
                if (bNeedUpdate && upd)
                {
                    // Only callers passing upd=true reach this; every call in this file passes
                    // false, so these marking passes change only the stored auto strings.
                    this.UpdAutoChg(sSheet, r, c, oldBoundType);
                }
            }
        }

        /// <summary>
        /// Sends one cell, together with its new auto value, to the result set through PushCell,
        /// which receives the sheet as a 0-based index and the row and column unchanged. Nothing is
        /// pushed when there is no result dictionary, when the sheet is hidden, or when the cell
        /// has no fid.
        /// </summary>
        private void UpdAutoChg(int sSheet, int r, int c, int auto)
        {
            //如果返回结果是空，直接返回
            if (this.mhResult == null)
                return;
            //工作表隐藏，小计不输出，直接返回
            if (this.m_oXlBookData.sheets[sSheet - 1].isHide)
            {
                return;
            }

            EsWeb.Models.cell pCell = EsWeb.Util.GetCell(m_oXlBookData.cells, sSheet, r, c);
            //fid 为空时不压入取数项
            if (string.IsNullOrEmpty(pCell.fid)){
                return;
            }
            // bt and fid are parsed with int.Parse, so both must hold integer text once fid has
            // passed the empty check.
            this.m_oPushResult.PushCell(ref this.mhResult, sSheet - 1, r, c, int.Parse(pCell.bt), int.Parse(pCell.fid), pCell.v, pCell.txt, false, "", "", 0, "", auto.ToString(), false);
        }

        /// <summary>
        /// 使用不规范的"自动规则"，
        /// </summary>
        private void getAutoChgByRule()
        {
            // Reads every f node under t that has a non-empty rules attribute and flags its cells
            // with 2. The parent t node's s attribute gives the table style, which decides whether
            // the range spreads across rows, across columns, or both.
            if (moTsNode == null || moTsNode.ChildNodes.Count == 0)
            {
                return;
            }
            //获取所有的 f/rules
            foreach (XmlNode pNode in moTsNode.SelectNodes("t/f[@rules!='']"))
            {
                int sSheet = EsWeb.Util.GetAttributeInt(pNode, "sh", 0);
                string rules = EsWeb.Util.GetAttribute(pNode, "rules");
                int r1 = EsWeb.Util.GetAttributeInt(pNode, "r1", 0);
                int c1 = EsWeb.Util.GetAttributeInt(pNode, "c1", 0);

                // The range starts as the single source cell; only the style branches below widen
                // it. Sheet-style tables and unknown styles keep one cell.
                int r2 = r1;
                int c2 = c1;
                CESEnum_TabStyle tabStyle = (CESEnum_TabStyle)EsWeb.Util.GetAttributeInt(pNode.ParentNode, "s", 0);
                switch (tabStyle)
                {
                    case CESEnum_TabStyle.TabRow:
                        // Missing attributes read as 0, so a row table with r1=4 and no r2 gets
                        // r2=0 and the loop below marks nothing. With r1=4, c1=2 and r2=6 it marks
                        // (4,2), (5,2) and (6,2).
                        r2 = EsWeb.Util.GetAttributeInt(pNode, "r2", 0);
                        break;
                    case CESEnum_TabStyle.TabCol:
                        c2 = EsWeb.Util.GetAttributeInt(pNode, "c2", 0);
                        break;
                    case CESEnum_TabStyle.TabGird:
                        // 对于二维，表首为行
                        int head = EsWeb.Util.GetAttributeInt(pNode, "hm", 0);
                        // For grids the hm attribute picks the direction: 0 widens both rows and
                        // columns, 1 rows only, 2 columns only, and any other value keeps one
                        // cell.
                        switch (head)
                        {
                            case 0:
                                r2 = EsWeb.Util.GetAttributeInt(pNode, "r2", 0);
                                c2 = EsWeb.Util.GetAttributeInt(pNode, "c2", 0);
                                break;
                            case 1:
                                r2 = EsWeb.Util.GetAttributeInt(pNode, "r2", 0);
                                break;
                            case 2:
                                c2 = EsWeb.Util.GetAttributeInt(pNode, "c2", 0);
                                break;
                            default:
                                break;
                        }
                        break;
                    case CESEnum_TabStyle.TabSheet:
                        break;
                    default:
                        break;
                }
                //在自动变化触发项压入"仅"源格
                for (int i = r1; i <= r2; i++)
                {
                    for (int j = c1; j <= c2; j++)
                    {
                        //压入"规则"获取数据
                        this.pushInHashTable(sSheet, i, j, 2, false);
                    }
                }
            }
        }

        /// <summary>
        /// Flags with 4 the cells that feed charts: a single cell for each type-0 series caption,
        /// and an inclusive r1..r2 by c1..c2 block for each type-0 item found at any depth under
        /// the chart root.
        /// </summary>
        private void getAutoChgByChart()
        {
            if (moChartsRoot == null || moChartsRoot.ChildNodes.Count == 0)
            {
                return;
            }
            //新模式："动态数据"部分，对应的定义
            foreach (XmlNode pXMLChartNode in moChartsRoot.SelectNodes("chart/datasource/series/caption[@type=0]"))
            {
                int sSheet = EsWeb.Util.GetAttributeInt(pXMLChartNode, "sheet", 0);
                int r = EsWeb.Util.GetAttributeInt(pXMLChartNode, "r1", 0);
                int c = EsWeb.Util.GetAttributeInt(pXMLChartNode, "c1", 0);
                this.pushInHashTable(sSheet, r, c, 4, false);
            }
            // ".//item" searches all descendants of the chart root, so items are found whatever
            // element they are nested under.
            foreach (XmlNode pXMLChartNode in moChartsRoot.SelectNodes(".//item[@type=0]"))
            {
                int sSheet1 = EsWeb.Util.GetAttributeInt(pXMLChartNode, "sheet", 0);
                int r3 = EsWeb.Util.GetAttributeInt(pXMLChartNode, "r1", 0);
                int c3 = EsWeb.Util.GetAttributeInt(pXMLChartNode, "c1", 0);
                int r4 = EsWeb.Util.GetAttributeInt(pXMLChartNode, "r2", 0);
                int c4 = EsWeb.Util.GetAttributeInt(pXMLChartNode, "c2", 0);
                for (int k = r3; k <= r4; k++)
                {
                    for (int j = c3; j <= c4; j++)
                    {
                        this.pushInHashTable(sSheet1, k, j, 4, false);
                    }
                }
            }
        }

        /// <summary>
        /// Flags with 8 each conditional-format target cell and every cell range that its first or
        /// second formula reads. sSheet is reassigned from each formula parameter, so referenced
        /// ranges can lie on other sheets.
        /// </summary>
        private void getAutoChgByFmtCondition()
        {
            Dictionary<string, ESWebFmtCond> hashFCs = new Dictionary<string, ESWebFmtCond>();
            hashFCs = this.m_oWebContentHelper.GetAllFcs(thisBook.kk);
            if (hashFCs != null && hashFCs.Count > 0)
            {
                foreach (string Id in hashFCs.Keys)
                {
                    ESWebFmtCond f = hashFCs[Id];
                    int sSheet = f.sh;
                    int r = f.r;
                    int c = f.c;
                    //压入结果条件
                    this.pushInHashTable(sSheet, r, c, 8, false);
                    foreach (ESWebFmtCondItem fcItem in f.fcs)
                    {
                        //条件格式项序号
                        if (fcItem.fm1 != null)
                        {
                            foreach (ESWebFormulaPa pFmPa in fcItem.fm1.pas)
                            {
                                // The *_pc coordinates bound the referenced block inclusively; a
                                // parameter covering rows 2..3 and columns 1..2 flags four cells.
                                int r1 = pFmPa.r1_pc;
                                int c1 = pFmPa.c1_pc;
                                int r2 = pFmPa.r2_pc;
                                int c2 = pFmPa.c2_pc;
                                sSheet = pFmPa.sh;
                                for (int i = r1; i <= r2; i++)
                                {
                                    for (int j = c1; j <= c2; j++)
                                    {
                                        this.pushInHashTable(sSheet, i, j, 8, false);
                                    }
                                }
                            }
                        }
                        if (fcItem.fm2 != null)
                        {
                            foreach (ESWebFormulaPa pFmPa in fcItem.fm2.pas)
                            {
                                int r1 = pFmPa.r1_pc;
                                int c1 = pFmPa.c1_pc;
                                int r2 = pFmPa.r2_pc;
                                int c2 = pFmPa.c2_pc;
                                sSheet = pFmPa.sh;
                                for (int i = r1; i <= r2; i++)
                                {
                                    for (int j = c1; j <= c2; j++)
                                    {
                                        this.pushInHashTable(sSheet, i, j, 8, false);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 登记"数据有效性"
        /// </summary>
        /// <param name="sh">工作表序号，1开始</param>
        /// <param name="r">行号，1开始</param>
        /// <param name="c">列号，1开始</param>
        /// <param name="it">输入类型0-任意值;1-整数;2-十进制小数;3-序列;4-日期;5-时间;6-文本长度;7-自定义;</param>
        /// <param name="im">和"it"配合，含义会不一样，</param>
        /// <param name="alertStyle">0,1,2</param>
        /// <param name="et">错误类型；</param>
        /// <param name="em">错误消息</param>
        /// <param name="ime"> IM-INPUT METHOD 因为有数据库和客户端都会保存数据验证信息，所以要有值来区分是 客户端还是数据库</param>
        /// <param name="re">是否重新计算</param>
        public static void PushDv(ref Dictionary<String, Dictionary<string, object>> h,
           int sh, int r, int c, string it, string im, byte alertStyle, string et, string em, bool ib, bool si, bool se,
           byte ime = (byte)CESEnum_DataValidation.xlDv_SaveToClient, bool re = false)
        {
            // PushIn returns the property dictionary for this cell in h, and every property below
            // is appended to it. AppDataValidation later reads the "re" key and drops entries
            // where it is true.
            Dictionary<string, object> pcell = PushIn(ref h, sh, r, c);
            Util.AppendProp(pcell, "it", it); //使用
            Util.AppendProp(pcell, "im", im);//使用
            Util.AppendProp(pcell, "as", alertStyle);

            Util.AppendProp(pcell, "et", et);//使用
            Util.AppendProp(pcell, "em", em);//使用
            Util.AppendProp(pcell, "ib", ib);
            Util.AppendProp(pcell, "si", si);
            Util.AppendProp(pcell, "se", se);
            Util.AppendProp(pcell, "ime", ime);
            Util.AppendProp(pcell, "re", re);
        }

        /// <summary>
        /// 检测不能为空
        /// </summary>
        /// <param name="bIsValid"></param>
        /// <param name="SheetNo">基于0的sheetId</param>
        /// <param name="errSpec"></param>
        /// <returns></returns>
        public bool ValidNotNull(ref bool bIsValid, ref int SheetNo, ref ArrayList errSpec)
        {
            // Runs the required-field checks for every table and returns the outcome through
            // bIsValid, SheetNo and errSpec. The return value itself is true whenever the method
            // completes. SheetNo is set by the first failing field, since the bIsValid guard
            // blocks later overwrites; a failing required table overwrites SheetNo every time it
            // fails.
            string v = "";
            cRuleAgent ca = null;
            bIsValid = true;
            string rnrng;
            string cnrng;
            CLDBCommon.IESRecordset rs;
            for (int i = 0; i < m_oTabs.Count; i++)
            {
                XlTable t = m_oTabs.Item(i);
                //基于0的sheetId
                int tsh = t.SheetId - 1;
                //表级必填：明细表至少要有一行记录
                if (t.Required && !this.ValidNotNull_DetailTable(t, this.thisBook.kk, ref errSpec))
                {
                    bIsValid = false; SheetNo = tsh;
                }
                else
                {
                    for (int j = 0, count = t.FieldNum; j < count; j++)
                    {
                        XlField F = t.Fld(j);
                        // Fields with SpecialBaseType 11 (annotations) are never required. "*"
                        // means "all rows" and "all columns" unless a condition narrows them.
                        if (F.NotNull && F.SpecialBaseType != 11) //批注类型不作必输判断
                        {
                            rnrng = "*"; cnrng = "*";
                            if (!string.IsNullOrEmpty(F.notNullCondSpec))
                            {
                                // The rule agent is created and initialized once, on the first
                                // conditional field, and then reused for every later field in this
                                // call.
                                if (ca == null)
                                {

                                    ca = new cRuleAgent();
                                    ca.Connect(this.m_conn, "", Util.localDbKey(this.m_conn));
                                    ca.InitForApp(this.thisBook.RtId, this.m_conn.loginInfo.userId, this.thisBook.RcId, this.thisBook.kk, this.thisBook.wftName, this.m_oESTabs, null, true);
                                }
                                rs = ca.ApplySimple(F.notNullCondSpec, 0, 1, "", "", this.thisBook.RtId, this.thisBook.kk, null, F.notNullCondDistinct);
                                // The first column name decides how the condition result is read.
                                // When it is "rn", the result lists the rows (and, in the second
                                // column, the columns) where the field is required. Otherwise the
                                // first value is a flag, and 0 means the condition is off.
                                string txt3 = rs.get_fieldName(0);
                                using ((rs))
                                {
                                    if (txt3 == "rn")
                                    {
                                        if (!(rs.eof))
                                        {
                                            // Column 0 and, after rewinding to the first row,
                                            // column 1 are each joined with commas into rnrng and
                                            // cnrng, which then limit the SQL in ValidNotNull_n.
                                            rnrng = DBHelper.LinkFldValue(rs, 0, ",");
                                            rs.MoveFirst();
                                            cnrng = DBHelper.LinkFldValue(rs, 1, ",");
                                        }
                                        else
                                        {
                                            // An empty row list means the field is required
                                            // nowhere, so the loop moves to the next field. The
                                            // using block still disposes the recordset on the way
                                            // out.
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        if (rs.get_fieldsInt(0) == 0)
                                        {
                                            continue;
                                        }
                                    }
                                }
                            }
                            if (t.Style != CESEnum_TabStyle.TabSheet)
                            {
                                // Row, column and grid tables are checked record by record;
                                // sheet-style tables go to ValidNotNull_1, which checks the single
                                // record.
                                if (!this.ValidNotNull_n(ref t, ref F, ref v, ref errSpec, rnrng, cnrng))
                                {
                                    if (bIsValid) { SheetNo = tsh; bIsValid = false; }
                                }
                            }
                            else if (t.Style == CESEnum_TabStyle.TabSheet)
                            {
                                if (!this.ValidNotNull_1(ref t, ref F, ref v, ref errSpec))
                                {
                                    if (bIsValid) { SheetNo = tsh; bIsValid = false; }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 检测本地库中的明细表内是否最少有一行记录，
        /// 应用于新建，或强制修改时的"保存"，
        /// </summary>
        /// <param name="errSpec"></param>
        /// <returns></returns>
        private bool ValidNotNull_DetailTable(XlTable t, string kk, ref ArrayList errSpec)
        {
            // Counts the table's local rows for this kk. An empty recordset is treated the same as
            // a count of 0. The error entry points at the first field's top-left cell, so the
            // table must have at least one field.
            CLDBCommon.cESParams pParams = new CLDBCommon.cESParams();
            pParams.SetText(0, "kk", kk, false, false, "=");
            CLDBCommon.IESRecordset prs = this.m_oLocalDba.SelectTable(t.LocalName, "count(*)", pParams, "", "", "", false);
            using ((prs))
            {
                if (prs.eof || prs.get_fieldsInt(0) == 0)
                {
                    Dictionary<string, object> pError = new Dictionary<string, object>();
                    pError.Add("t", t.SheetId - 1);
                    pError.Add("tId", t.TabId);
                    // trequired=1 tells the application layer that the whole detail table is
                    // empty, not one particular cell.
                    pError.Add("trequired", 1);//特殊，标志明细表没有任何记录，应用层解释。
                    pError.Add("rng", t.Rng.Address(false));
                    pError.Add("r", t.Fld(0).Rng.r1);
                    pError.Add("c", t.Fld(0).Rng.c1);
                    pError.Add("err", "*");
                    errSpec.Add(pError);
                    return false;
                }
            }
            return true;
        }

        private static string SqlStr(string value)
        {
            // Doubles single quotes so the value can sit inside a quoted SQL literal: a'b becomes
            // a''b. Null stays null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Finds the records whose field column is null, empty or a single tab character. It adds
        /// one error per record at that record's sheet cell and returns true only when no record is
        /// found. Its ref pp receives the field's not-null prompt when errors are produced.
        /// </summary>
        private bool ValidNotNull_n(ref XlTable t, ref XlField fld, ref string pp, ref ArrayList errSpec, string rnrng = "*", string cnrng = "*")
        {
            string sql = "";
            CLDBCommon.cESParams pParams = new CLDBCommon.cESParams();
            if (t.Style != CESEnum_TabStyle.TabGird)
            {
                sql = "select rn from " + t.LocalName + " where " + "kk='" + SqlStr(this.thisBook.kk) + "' and ";
                if (rnrng != "*")
                {
                    sql += "rn in (" + rnrng + ") and ";
                }
                sql += " (@fld is null or @fld='' or @fld='" + Strings.Chr(9) + "') order by rn ";
            }
            else
            {
                sql = "select rn,cn from " + t.LocalName + " where kk='" + SqlStr(this.thisBook.kk) + "' and ";
                // Grids are narrowed only when both the row and column lists are given; if either
                // is "*" every grid record is checked.
                if (rnrng != "*" && cnrng != "*")
                {
                    sql += "rn in (" + rnrng + ") and cn in (" + cnrng.ToString() + ") and ";
                }
                sql += " (@fld is null or @fld='' or @fld='" + Strings.Chr(9) + "') order by rn,cn ";
            }
            sql = sql.Replace("@fld", fld.LocalName);
            CLDBCommon.IESRecordset prs = this.m_oLocalDba.ExecQuery(sql, pParams, "", 0, 0, 0);
            if (prs.rowCount == 0)
            {
                // When every column value is filled, picture and link-file fields still need a
                // real attachment. The second query returns the records that have no case_pic or
                // case_link row with a path, source or number for this field at the matching cell.
                if (fld.BaseType == CESEnum_BaseType.Pic || fld.BaseType == CESEnum_BaseType.LinkFile)
                {
                    //特殊：明细表 专门判断  图片 和 关联文件
                    using ((prs))
                    {
                        //单元格行列值
                        string select = t.Style != CESEnum_TabStyle.TabGird ? "rn" : "rn,cn";
                        //附件类型（看看是图作还是文件）
                        string pTab = fld.BaseType == CESEnum_BaseType.Pic ? "case_pic" : "case_link";
                        //附件类型（看看是图作还是文件）
                        string pCond1 = fld.BaseType == CESEnum_BaseType.Pic ? "(path<>'' or fromNo<>'')" : "(path<>'' or fromNo<>'' or no<>'')";
                        //偏移量
                        int pOffSetX = fld.Rng.r1 - 1;
                        int pOffSetY = fld.Rng.c1 - 1;
                        if (t.Style == CESEnum_TabStyle.TabCol)
                        {
                            pOffSetX = fld.Rng.c1 - 1;
                        }
                        sql = "select " + select + " from " + t.LocalName + " where kk='" + SqlStr(this.thisBook.kk) + "' ";
                        if (rnrng != "*")
                        {
                            sql += " and rn in (" + rnrng + ") ";
                        }
                        sql += " and not exists (select 1 from " + pTab + " where kk='" + SqlStr(this.thisBook.kk) + "' and " + pCond1 + " and r=" + t.LocalName + ".rn + " + pOffSetX.ToString();
                        if (t.Style == CESEnum_TabStyle.TabGird)
                        {
                            sql += " and c=" + t.LocalName + ".cn + " + pOffSetY.ToString();
                        }
                        sql += " and rtfId=" + fld.fldId.ToString() + ") ";
                        sql += " order by " + select;
                        // prs is replaced here; the using block that encloses this query disposes
                        // the recordset from the first query.
                        prs = this.m_oLocalDba.ExecQuery(sql, pParams, "", 0, 0, 0);
                    }
                }
            }
            using ((prs))
            {
                if (prs.rowCount == 0) return true;
                pp = fld.notNullPrompt;
                int r = 0;
                int c = 0;
                int sheetNO = t.SheetId - 1;
                //如果是表表，列不变，行和"磁盘"对应（外扩时）
                r = fld.Rng.r1; c = fld.Rng.c1;
                while (!prs.eof)
                {
                    // Worked case: a row table field at r1=5 and a record with rn=3 gives offSet 2
                    // and reports row 7. In a grid, rn=2 and cn=4 with the field at (5,3) gives
                    // (6,6).
                    int offSet = Convert.ToInt32(prs.get_fields(0, 1)) - 1;
                    //如果是格表，和"磁盘"对应
                    if (t.Style == CESEnum_TabStyle.TabGird)
                    {
                        offSet = Convert.ToInt32(prs.get_fields(0, 1)) - 1;           //取得偏移量"rn"
                    }
                    if (t.Style == CESEnum_TabStyle.TabRow)
                    {
                        r = fld.Rng.r1 + offSet;
                    }
                    else if (t.Style == CESEnum_TabStyle.TabCol)
                    {
                        c = fld.Rng.c1 + offSet;
                    }
                    else //格表
                    {
                        r = fld.Rng.r1 + offSet;
                        c = fld.Rng.c1 + Convert.ToInt32(prs.get_fields(1, 1)) - 1;
                    }

                    Dictionary<string, object> pError = new Dictionary<string, object>();
                    pError.Add("t", sheetNO);
                    pError.Add("tId", t.TabId);
                    pError.Add("fId", fld.fldId);
                    pError.Add("r", r);
                    pError.Add("c", c);
                    pError.Add("err", "*");
                    // A non-empty custom prompt goes out as "pp"; otherwise the field name goes
                    // out as "f" so the client can build its own message.
                    if (pp != "")
                    {
                        pError.Add("pp", pp);
                    }
                    else
                    {
                        pError.Add("f", fld.FldName);
                    }
                    errSpec.Add(pError);
                    prs.MoveNext();
                }
            }
            return false;
        }

        /// <summary>
        /// Checks the single record of a sheet-style table. has becomes true when no row of this kk
        /// has the column null, empty or a tab; picture and link-file fields are then re-tested
        /// against their attachment table. On failure one error is added at the field's top-left
        /// cell.
        /// </summary>
        private bool ValidNotNull_1(ref XlTable t, ref XlField fld, ref string pp, ref ArrayList errSpec)
        {
            CLDBCommon.cESParams pParams = new CLDBCommon.cESParams();
            string sql = "select count(*) from " + t.LocalName + " where " + "kk='" + SqlStr(this.thisBook.kk) + "' and ";
            sql += " (@fld is null or @fld='' or @fld='" + Strings.Chr(9) + "') ";
            sql = sql.Replace("@fld", fld.LocalName);
            bool has = false;
            using (CLDBCommon.IESRecordset prs = this.m_oLocalDba.ExecQuery(sql, pParams, "", 0, 0, 0))
            {
                // get_fieldsInt(0, 0) reads the count; a count of 0 empty rows means the field is
                // filled.
                has = prs.get_fieldsInt(0, 0) == 0;
            }
            if (has)
            {
                if (fld.BaseType == CESEnum_BaseType.Pic || fld.BaseType == CESEnum_BaseType.LinkFile)
                {
                    string pTab = fld.BaseType == CESEnum_BaseType.Pic ? "case_pic" : "case_link";
                    //特殊：明细表 专门判断  图片 和 关联文件
                    sql = "select count(*) from " + pTab + " where " + "kk='" + SqlStr(this.thisBook.kk) + "' and " + "rtfId=" + fld.fldId.ToString();
                    if (fld.BaseType == CESEnum_BaseType.Pic)
                    {
                        sql += " and (path<>'' or fromNo<>'') ";
                    }
                    else
                    {
                        sql += " and (path<>'' or fromNo<>'' or no<>'') ";
                    }
                    using (CLDBCommon.IESRecordset prs = this.m_oLocalDba.ExecQuery(sql, pParams, "", 0, 0, 0))
                    {
                        // Here the column is already non-empty. For pictures and linked files the
                        // field counts as filled only when at least one attachment row with a path,
                        // source or number exists.
                        has = prs.get_fieldsInt(0, 0) > 0;
                    }
                }
            }
            if (has) { return true; }
            pp = fld.notNullPrompt;
            Dictionary<string, object> pError = new Dictionary<string, object>();
            pError.Add("t", t.SheetId - 1);
            pError.Add("tId", t.TabId);
            pError.Add("fId", fld.fldId);
            pError.Add("r", fld.Rng.r1);
            pError.Add("c", fld.Rng.c1);
            pError.Add("err", "*");
            if (pp != "")
            {
                pError.Add("pp", pp);
            }
            else
            {
                pError.Add("f", fld.FldName);
            }
            errSpec.Add(pError);
            return false;
        }

        /// <summary>
        /// 将"当前工作表名称"对应的记录，属性IIRtInfo.AutoIdFill值设置到
        /// m_oFillProp中，
        /// 作为应用自动回填的前提
        /// </summary>
        private void Case_FillPropFromLocal1()
        {
            // Loads the first Rt_FillProp row for this template and workflow into m_oFillProp,
            // reading the first five columns by position and TId by name. If no row exists the
            // method returns early and m_oFillProp keeps whatever it held before.
            CLDBCommon.cESParams pParams = new CLDBCommon.cESParams();
            pParams.SetText(0, "rtId", this.thisBook.RtId);
            pParams.SetInt(1, "TId", this.thisBook.wftId);
            using (CLDBCommon.IESRecordset prs = this.m_oLocalDba.SelectTable("Rt_FillProp", "*", pParams, "", "", "", false))
            {
                if (prs.eof) { return; }
                m_oFillProp = new CESType_FillProp();
                m_oFillProp.rtId = prs.get_fieldsText(0);
                m_oFillProp.fldsHasAuth = prs.get_fieldsText(1);
                m_oFillProp.fldsHasAutoIdBefsave = prs.get_fieldsText(2);
                m_oFillProp.IndexSpec = prs.get_fieldsText(3);
                m_oFillProp.fldIdsHasAutoIdBeforeSave = prs.get_fieldsText(4);
                m_oFillProp.tId = prs.get_fieldsInt("TId", 0);
            }
        }

        /// <summary>
        /// 保存时，检测是否有：自动编号回填字段（分布在工作表），有的话，请求服务器进行回填
        /// </summary>
        /// <param name="resArrV"></param>
        public void CalFormulasOnAutoIdsBeforeSave(System.Collections.ArrayList resArrV)
        {
            // Read-only books never trigger backfill. The steps run in order: load fill
            // properties, mark the formulas depending on the backfill fields, copy detail tables
            // to the local database, ask the server to generate numbers, then display them and
            // recompute formulas.
            if (this.thisBook.IsReadOnly)
                return;
            this.Case_FillPropFromLocal1();
            // m_oFillProp is read directly here, so it must already hold an instance even when
            // Case_FillPropFromLocal1 found no row.
            if (string.IsNullOrWhiteSpace(this.m_oFillProp.fldIdsHasAutoIdBeforeSave))
            {
                //没有需要回填的字段
                return;
            }
            // Collects into m_hFormulaCells the formula cells that depend on the comma-separated
            // backfill field ids, so they can be recalculated once the numbers arrive.
            this.moCalculator.getNeedCalCellsByFlds(this.m_oFillProp.fldIdsHasAutoIdBeforeSave,
                                            this.m_hAllFormula, ref this.m_hFormulaCells);
            string tbls = "";
            // Only detail tables (not sheet-style) that own a backfill field are gathered into
            // tbls; unknown field ids are skipped.
            string[] items = this.m_oFillProp.fldIdsHasAutoIdBeforeSave.Split(',');
            for (int i = 0; i < items.Length; ++i)
            {
                XlField fld = this.m_oTabs.GetFld(items[i]);
                if (fld != null)
                {
                    XlTable t = fld.Parent;
                    //明细表需要检测
                    if (t.Style != CESEnum_TabStyle.TabSheet)
                    {
                        Pubfunc.f_appItemToList(t.LocalName, ref tbls, ",", false);
                    }
                }
            }
            XlRng poRng;
            poRng = null;
            //数据库中没有数据记录时，本地库获取数据，为"自动编号回填"做准备。
            this.moBaseBook.xl_2_localDb(poRng, tbls, false);
            string rcQ = "";
            cESM p = new cESM();
            p.Connect(this.m_conn, "", Util.localDbKey(this.m_conn));
            // On failure the error from the server call is reported and nothing is shown or
            // recalculated.
            if (!p.CreAutoIdBeforeSave(this.thisBook.kk, this.thisBook.RtId, this.thisBook.wftId, this.thisBook.RcId, this.thisBook.WiId, ref rcQ, "", 0))
            {
                this.EchoErr(p);
                return;
            }
            //返回值为空，没有回填数据，退出
            if (string.IsNullOrEmpty(rcQ))
            {
                return;
            }
            // rcQ carries the backfilled values; they are written into the fields before formulas
            // are recalculated. After that, every result collected in mhResult is appended to
            // resArrV.
            showDataOnFlds(rcQ, false, true, true);
            if (this.NeedCalFormulas)
            {
                this.CalFormulas();
            }
            if (mhResult.Values.Count > 0)
            {
                resArrV.AddRange(mhResult.Values);
            }
        }

        /// <summary>
        /// 数据有效性计算
        /// </summary>
        public void AppDataValidation(ref Dictionary<string, Dictionary<string, object>> arrResult)
        {
            // Evaluates every data validation of the book into arrResult. Entries whose "re" value
            // converts to true are removed again, so only settled results reach the caller.
            Dictionary<string, ESWebDv> hashDvs = this.m_oWebContentHelper.GetAllDvs(this.thisBook.kk);
            foreach (string Id in hashDvs.Keys)
            {
                ESWebDv d = hashDvs[Id];
                this.moCalculator.calDataValidation(d, ref arrResult, null);
                //需要重新计算的，从结果中移除
                Dictionary<string, object> dvR = arrResult[ESCalculator.joinId(d.sh - 1, d.r, d.c)];
                if (dvR != null && Convert.ToBoolean(dvR["re"]))
                {
                    arrResult.Remove(ESCalculator.joinId(d.sh - 1, d.r, d.c));
                }


            }
        }

        /// <summary>
        /// 最后一个参数，是XmlCaseBook方法重载时带有参数，
        /// </summary>
        /// <param name="arrResult"></param>
        /// <param name="sh"></param>
        /// <param name="r"></param>
        /// <param name="c"></param>
        /// <param name="newVal"></param>
        public void CalDataValidation(ref Dictionary<string, Dictionary<string, object>> arrResult, int sh, int r, int c, string? newVal = null)
        {
            // Evaluates one cell's data validation, if it has one. newVal is passed on unchanged,
            // with null as the default.
            ESWebDv dv = this.m_oWebContentHelper.GetOneDvs(this.thisBook.kk, sh, r, c);
            if (dv == null)
            {
                return;
            }
            this.moCalculator.calDataValidation(dv, ref arrResult, newVal);
        }

        /// <summary>
        /// Merges this book's signatures into the cached sign records, keyed "F" plus the field id.
        /// Each record marked changed is then saved together with the values of the fields it
        /// protects. Returns false on the first failed save.
        /// </summary>
        public bool SaveSign()
        {
            // The cache is loaded from the repository only once per instance; later calls reuse
            // it.
            if (this.m_oSignRcs == null)
            {
                ESSignRcRepo parg = new ESSignRcRepo();
                parg.Connect(this.m_conn, "", "");
                this.m_oSignRcs = parg.GetListByRcId(this.thisBook.RcId);
            }
            if (this.m_oXlBookData.signs != null && this.m_oXlBookData.signs.Count > 0)
            {
                for (int i = 0; i < this.m_oXlBookData.signs.Count; i++)
                {
                    EsWeb.Models.SignInfo signInfo = this.m_oXlBookData.signs[i];
                    if (m_oSignRcs == null) m_oSignRcs = new ESSignRcInfos();
                    ESSignRcInfo sRcInfo = new ESSignRcInfo();
                    sRcInfo.RtfId = signInfo.rtfId;
                    sRcInfo.RtId = signInfo.rtId;
                    sRcInfo.RttId = signInfo.rttId;
                    sRcInfo.SignId = signInfo.signId;
                    sRcInfo.changed = true;
                    // Removing before adding keeps one record per field id, so a new signature
                    // replaces an earlier one for the same field.
                    if (this.m_oSignRcs.ContainsKey("F" + sRcInfo.RtfId.ToString()))
                    {
                        this.m_oSignRcs.Remove("F" + sRcInfo.RtfId.ToString());
                    }
                    this.m_oSignRcs.Add("F" + sRcInfo.RtfId.ToString(), sRcInfo, 0);
                }
            }
            if (this.m_oSignRcs.Count > 0)
            {
                cESM pcESM = new cESM();
                ESSignRcRepo signRcRepo = new ESSignRcRepo();
                signRcRepo.Connect(this.m_conn, "", "");
                foreach (ESSignRcInfo item in this.m_oSignRcs)
                {
                    item.RcId = this.thisBook.RcId;
                    if (item.changed)
                    {
                        // The protected field ids come from the first standard entry of the
                        // signature field in the template tables, looked up by "T" plus table id
                        // and "F" plus field id.
                        string bindRtfIds = this.m_oESTabs.Item("T" + item.RttId.ToString()).Fields.Item("F" + item.RtfId.ToString()).FldStdList[0].FldSign.BindRtfIds;
                        pcESM.Connect(this.m_conn, "", Util.localDbKey(this.m_conn));
                        item.ProtectContent = pcESM.GetSignFldsValues(this.thisBook.kk, this.thisBook.RtId, bindRtfIds);
                        item.BindRtfIds = bindRtfIds;
                        if (!signRcRepo.Save(item))
                        {
                            return false;
                        }
                        // Cleared only after a successful save. If a save fails, that record and
                        // the ones not yet reached keep changed=true, so a later call saves them
                        // again.
                        item.changed = false;
                    }
                }
            }
            return true;
        }

        public cRuleInsDTs GetRulesMail(CESType_FilterRule filter)
        {
            cRuleInsDTs mails;
            cRuleInsDTRepo rep = new cRuleInsDTRepo();
            rep.Connect(m_conn, "", "");
            // A null list means the repository call failed; the error is reported and null goes
            // back to the caller.
            mails = rep.GetList(filter);
            if (mails == null)
            {
                EchoErr(rep);
            }
            return mails;
        }

        /// <summary>
        /// 创建了包含封面在内的复合一体了的文件
        /// </summary>
        /// <param name="moTpRootOld"></param>
        /// <param name="rootPath"></param>
        /// <param name="saveCase"></param>
        /// <param name="err"></param>
        /// <param name="ruleIds"></param>
        /// <param name="cTmp"></param>
        /// <param name="returnWi"></param>
        /// <returns></returns>
        public string CreateRcFile(System.Xml.XmlElement moTpRootOld, string rootPath, bool saveCase, ref string err,
            string ruleIds, cTmp cTmp = null, bool returnWi = false
            )
        {
            // Builds one file per attachment-form mail rule. The rule with no field filter is the
            // root file; when saving the case and no rule produced a root, one is built from the
            // template name. Returns "" when the template does not save files, when the temp file
            // cannot be prepared, or when any file build fails.
            cTmpRepo pRepo = new cTmpRepo();
            pRepo.Connect(m_conn, "", "");
            // When no template is passed in, it is loaded from the local database together with
            // its properties.
            if (cTmp == null)
            {
                cTmp = pRepo.GetOne_Local(this.thisBook.RtId, Util.localDbKey(m_conn));
                pRepo.GetProp_Local(Util.localDbKey(m_conn), ref cTmp);
            }

            if (!cTmp.Prop.SaveFile)
            {
                return "";
            }
            string tmpNewName = "";
            float fRnd = ((float)new Random().NextDouble());
            // The folder name is the seconds since midnight plus a random fraction; 37200.5 plus
            // 0.25 gives the folder "37200.75" under rootPath.
            string tmpFolder = rootPath + Path.DirectorySeparatorChar + (DateTime.Now.TimeOfDay.TotalSeconds + fRnd).ToString();
            if (!pRepo.GetTmpFile(thisBook.RtId, ref tmpFolder, ref tmpNewName, (CESEnum_fileFormat)cTmp.FileFormat, true))
            {
                return "";
            }
            string rootFileName = "";
            string ruleFileName = "";
            cRuleInsDTs list;
            CESType_FilterRule filter;
            filter = new CESType_FilterRule();
            filter.rtIds = this.thisBook.RtId;
            filter.Ids = ruleIds;
            // The filter selects rule type 6 for this template. Op is "4" when not saving the case
            // and "0,1" when saving; returnWi overrides both with "8". The workflow id is set only
            // when it is positive.
            filter.RuleType = (6).ToString();
            if (!saveCase)
            {
                filter.Op = (4).ToString();
            }
            else
            {
                filter.Op = (0 + "," + 1);
            }
            if (returnWi) filter.Op = (8).ToString();
            if (thisBook.wftId > 0) filter.wftId = thisBook.wftId;
            list = this.GetRulesMail(filter);
            if (list == null)
            {
                return "";
            }

            ESCasePic pPresPic = new ESCasePic();
            pPresPic.Connect(m_conn, "", "");

            foreach (cRuleInsDT rule in list)
            {
                if (rule.AttForm)
                {
                    ruleFileName = rule.RuleName;
                    // Any rule whose file cannot be built aborts the whole call with "", even if
                    // earlier files were created.
                    ruleFileName = _CreateRepCase(moTpRootOld, rootPath, tmpFolder, rule.AttShowRtfIds, ruleFileName);
                    if (string.IsNullOrWhiteSpace(ruleFileName))
                    {
                        return "";
                    }
                    if (string.IsNullOrEmpty(rule.AttShowRtfIds))
                    {

                        // When not saving the case, the root file is also stored as the record's
                        // file through SaveRcFile_.
                        rootFileName = ruleFileName;
                        if (!saveCase)
                        {
                            pPresPic.SaveRcFile_(thisBook.RtId, thisBook.RcId, rootFileName);
                        }
                    }
                }
            }
            if (!saveCase)
            {
                // Without saveCase the caller gets the last attachment file built, or "" when no
                // rule had AttForm set.
                return ruleFileName;
            }

            if (string.IsNullOrEmpty(rootFileName))
            {
                // No rule produced a root file, so one is built from the template name with no
                // field filter.
                rootFileName = cTmp.Name;

                rootFileName = _CreateRepCase(moTpRootOld, rootPath, tmpFolder, "", rootFileName);
                if (string.IsNullOrWhiteSpace(rootFileName))
                {
                    return "";
                }
            }
            return rootFileName;
        }

        public void DeleteRcFile(string rootPath)
        {
            // Deletes the whole directory tree recursively, so passing the rootPath given to
            // CreateRcFile removes every temp folder created beneath it.
            if (Directory.Exists(rootPath))
            {
                Directory.Delete(rootPath, true);
            }
        }

        public static void CheckInBook(EsWeb.Models.ConnInfo thisConn, CaseBookInfo thisBook, bool removeBookFromSession = true)
        {
            // Uses the connection's state and its local database accessor.
            CheckInBook(thisConn.m_stateForBradeTix, thisBook, removeBookFromSession, thisConn.localDba);
        }

        public static void CheckInBook(CESTypeConnState st, CaseBookInfo thisBook, bool removeBookFromSession = true,
            CLDBCommon.IDBAccessor localDba = null)
        {

            try
            {
                string wiId = "";
                string rcId = "";
                // Read-only books keep both ids empty, so lock release and auto-id freeing are
                // skipped for them.
                if (!thisBook.IsReadOnly)
                {
                    wiId = thisBook.WiId;
                    rcId = thisBook.RcId;
                    if (string.IsNullOrWhiteSpace(wiId)) { wiId = ""; }
                    if (string.IsNullOrWhiteSpace(rcId)) { rcId = ""; }
                }

                if (wiId.Length > 0 || rcId.Length > 0)
                {
                    //判边"打开工作时"产生的锁
                    //判边"打开工作或病历"产生的锁
                    cESM pM = new cESM();
                    pM.Connect(st, "", Util.localDbKey(st));

                    // A failed check-in throws, which skips FreeOrdered. The empty catch below
                    // swallows this and any other error, so local cleanup still runs.
                    if (!pM.CheckIn(rcId, wiId, false, true))
                    {
                        throw new Exception(pM.ErrDescription);
                    }
                    ESStdAutoIdRepo rep = new ESStdAutoIdRepo();
                    rep.Connect(st, "", "");
                    // Frees the auto numbers reserved by this session for the record and work
                    // item.
                    rep.FreeOrdered(rcId, wiId, st.loginInfo.sesId);
                }
            }
            catch (Exception)
            {
            }

            if (!removeBookFromSession)
            {
                return;
            }
            // All deletions share one transaction: an exception rolls it back and sets rolledBack,
            // so the finally block commits only when no exception occurred.
            bool rolledBack = false;
            try
            {
                if (localDba == null)
                {
                    localDba = DBHelper.CreateDba2Local(Util.localDbKey(st), "");
                }
                localDba.BeginTrans();

                // The fixed case tables are always cleared. Each template table adds its own local
                // table: grid tables have three, so table 12 adds T12_0, T12_1 and T12_2, while
                // other tables add just T12.
                string tabs = "case_dd,case_dd_rf,case_dd_v,case_pic,case_link";
                {
                    ESRtTables m_tTbs = new ESRtTables();
                    m_tTbs = new ESRtTableRepo().GetAll_Local(thisBook.RtId, localDba);
                    for (int j = 0; j < m_tTbs.Count; j++)
                    {
                        if (m_tTbs[j].Style == CESEnum_TabStyle.TabGird)
                        {
                            tabs += ",T" + m_tTbs[j].Id.ToString() + "_0";
                            tabs += ",T" + m_tTbs[j].Id.ToString() + "_1";
                            tabs += ",T" + m_tTbs[j].Id.ToString() + "_2";
                        }
                        else
                        {
                            tabs += ",T" + m_tTbs[j].Id.ToString();
                        }

                    }

                    f_delLocalTabBykk(tabs, thisBook.kk, localDba);
                }
            }

            catch (Exception)
            {
                localDba.RollbackTrans();
                rolledBack = true;
            }
            finally
            {
                if (!rolledBack)
                {
                    localDba.CommitTrans();
                }
            }
        }

        /// <summary>
        /// Runs one DELETE per comma-separated table name, removing the rows of the given kk. The
        /// table names are inserted into the SQL as they are; only kk is quoted through SqlStr.
        /// </summary>
        private static void f_delLocalTabBykk(string tabNames, string kk, CLDBCommon.IDBAccessor conn)
        {
            int i;
            string sql;
            string[] items;
            // Splitting an empty string would still yield one empty name and an invalid DELETE, so
            // an empty list returns first.
            if (tabNames.Length == 0) { return; }
            items = tabNames.Split(',');
            for (i = 0; i < items.Length; ++i)
            {
                sql = "delete from " + items[i] + " where kk='" + SqlStr(kk) + "'";
                conn.ExecSql(ref sql);
            }
        }


    }
}
