/*
 * Turns a workbook description into paged print rows, cells and shapes inside a local SQL
 * database. Work creates the local tables and opens a transaction. It then runs Load, which parses
 * the template, record, property and shape XML into tables and reads per-sheet properties into
 * m_oMain.ghSheets. Next comes ProcProp, which applies per-sheet colour, border and print-area
 * rules. Last is MakeBook, which trims cells, lays out rows and columns, breaks pages, places
 * cells and shapes, fills page expressions and copies the result to cell_all; the transaction
 * commits only after all three. The ghSheets dictionary built by Load_SheetProp is the per-sheet
 * property store that later steps read and, for zoom, write back. Connect and the XML properties
 * must be set before Work is called.
 */
using CLDBCommon;
using ESBasePrint20;
using ESBasePrint20.ESPrintObj;
using ESBasePrint20.ESUtils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Xml;

namespace ESBasePrint
{
    /// <summary>
    /// Reset runs only from the constructor, so PagesNum, Finished and the error fields describe
    /// the most recent Work run on this instance.
    /// </summary>
    class PrinterBook
    {
        /// <summary>
        /// Accessor supplied by Connect and also handed to LocalDB; every query, update and the
        /// transaction in Work goes through it, so Connect must come before Work.
        /// </summary>
        private IDBAccessor m_oDba { get; set; }
        private LocalDB m_oLocalDB { get; set; }
        private int m_iErrNumber;
        private int m_iApp;
        private string m_sTpXml;
        private string m_sRcXml;
        private string m_sPropXml;
        private string m_sOpStackXml;
        private string m_sOptions;
        private string m_sShapeXml;
        /// <summary>
        /// One document is reused: GetNode loads the template, record, property and shape XML into
        /// it in turn, keeping the root or child elements of each load in the fields below.
        /// </summary>
        private XmlDocument m_oDoc = new XmlDocument();
        private string m_sErrDesc = "";
        private XmlElement m_oShapeRoot;
        private XmlElement m_oTpRoot;//tp的根节点
        private XmlElement m_oTsNode;//tp的ts节点
        private XmlElement m_oBkNode;//tp的bk节点
        private XmlElement m_oCssNode;//tp的css节点
        private XmlElement m_oDNode;//rc的d节点
        private XmlElement m_oCsNode;//tp的cs节点
        private XmlElement m_oPropRoot;//prop的根节点
        /// <summary>
        /// Holds the page count and the finished flag; MakeBook_BreakPage sets the page count,
        /// MakeBook sets Finished as its last step, and Reset clears both.
        /// </summary>
        private tBook thisBook = new tBook();
        internal int ErrNumber
        {
            get { return m_iErrNumber; }
        }
        internal string ErrDesc
        {
            get { return m_sErrDesc; }
        }
        internal int App
        {
            get { return m_iApp; }
            set { m_iApp = value; }
        }
        internal string TpXml
        {
            get { return m_sTpXml; }
            set { m_sTpXml = value; }
        }
        internal string RcXml
        {
            get { return m_sRcXml; }
            set { m_sRcXml = value; }
        }
        internal string PropXml
        {
            get { return m_sPropXml; }
            set { m_sPropXml = value; }
        }
        internal string OpStackXml
        {
            get { return m_sOpStackXml; }
            set { m_sOpStackXml = value; }
        }
        internal string Options
        {
            get { return m_sOptions; }
            set { m_sOptions = value; }
        }
        internal string ShapeXml
        {
            get { return m_sShapeXml; }
            set { m_sShapeXml = value; }
        }
        private ESPrinterMain m_oMain { get; set; }
        internal bool Finished
        {
            get { return thisBook.Finished; }
        }
        /// <summary>
        /// Meaningful only after Work has succeeded; before that it is the 0 set by Reset.
        /// </summary>
        internal int PagesNum()
        {
            return thisBook.PagesNum;
        }

        /// <summary>
        /// PaperSize reports hundredths of an inch, so the value is divided by 100 to get inches
        /// before conversion to points; landscape swaps the sides. Example: a size of 850 by 1100
        /// gives 11 inches of height in portrait and 8.5 inches in landscape.
        /// </summary>
        double PageHeight(int sheetId)
        {
            PaperSize pSize = m_oMain.GetPageSize(sheetId);
            return ESPrinterMain.InchesToPoint(
                    (m_oMain.GetPaperLandscape(sheetId) ? pSize.Width : pSize.Height) / 100.0);
        }
        /// <summary>
        /// Mirror of PageHeight: in landscape the paper's height becomes the printable width.
        /// </summary>
        double PageWidth(int sheetId)
        {
            PaperSize pSize = m_oMain.GetPageSize(sheetId);
            return ESPrinterMain.InchesToPoint(
                    (m_oMain.GetPaperLandscape(sheetId) ? pSize.Height : pSize.Width) / 100.0);
        }
        /// <summary>
        /// The main object supplies paper size, orientation, the shared sheet dictionary and the
        /// font name used throughout the build.
        /// </summary>
        internal PrinterBook(ESPrinterMain main)
        {
            m_oMain = main;
            Reset();
        }
        private void Reset()
        {
            m_iErrNumber = 0;
            m_sErrDesc = "";
            thisBook.PagesNum = 0;
            thisBook.Finished = false;
        }
        internal void Connect(IDBAccessor dba)
        {
            m_oDba = dba;
        }

        /// <summary>
        /// The stages run in this order because each one reads what the previous one wrote to the
        /// local tables. Any exception rolls the transaction back and is rethrown as
        /// ArgumentException. Its message is a resource text followed by the original message, so
        /// the original exception type is not kept.
        /// </summary>
        internal bool Work(int app)
        {
            try
            {
                m_oLocalDB = new LocalDB(m_oMain);
                m_oLocalDB.Connect(m_oDba);
                m_oLocalDB.CreateTab();
                m_oDba.BeginTrans();
                if (!Load(app)) return false;
                if (!ProcProp()) return false;
                if (!MakeBook()) return false;
                m_oDba.CommitTrans();
                return true;
            }
            catch (Exception e)
            {
                m_oDba.RollbackTrans();
                throw new ArgumentException(ResourceExternal.Name(22616) + e.Message);
            }
        }
        /// <summary>
        /// Order matters here. GetNode must set the node fields first. Sheet properties must be in
        /// ghSheets before the list of fields not to print is built. Cells must exist in _cell
        /// before merged values are processed.
        /// </summary>
        private bool Load(int iApp)
        {
            if (!GetNode()) return false;
            m_oLocalDB.Load_PrintProp(m_oPropRoot);
            m_oLocalDB.Load_WaterMarking(m_oPropRoot);
            if (!Load_SheetProp()) return false;
            string sRmFlds = "";
            bool bPrint;
            // Collects field ids to leave out. For a sheet whose gaPropName[18] is not "1" and
            // whose gaPropName[20] equals "0", the value of gaPropName[21] is merged into sRmFlds
            // with ',' as separator. A sheet lacking gaPropName[18] counts as not "1"; a sheet
            // lacking gaPropName[20] or [21] adds nothing.
            foreach (KeyValuePair<int, Dictionary<string, string>> item in m_oMain.ghSheets)
            {
                Dictionary<string, string> dicShProp = item.Value;
                if (dicShProp.ContainsKey(ESPrinterMain.gaPropName[18]))
                    bPrint = dicShProp[ESPrinterMain.gaPropName[18]] == "1";
                else
                    bPrint = false;
                if (!bPrint)
                    if (dicShProp.ContainsKey(ESPrinterMain.gaPropName[20]))
                        if (dicShProp[ESPrinterMain.gaPropName[20]] == 0.ToString())
                            if (dicShProp.ContainsKey(ESPrinterMain.gaPropName[21]))
                            {
                                Pubfunc.f_mergeSet(dicShProp[ESPrinterMain.gaPropName[21]], ref sRmFlds, ',');
                            }
            }
            // Set before the template tables are loaded so LocalDB can use it.
            // Load_ProcMergedValFlds later splices the same string into an SQL "not in" list, so
            // it must stay a comma-separated list of ids.
            m_oLocalDB.FldsNotPrint = sRmFlds;
            m_oLocalDB.Load_Sheet(m_oBkNode);
            m_oLocalDB.Load_t(m_oTsNode);
            m_oLocalDB.Load_f(m_oTsNode);
            m_oLocalDB.Load_delFldsNotInOverprintFlds();
            //载入特殊的大小
            m_oLocalDB.Load_specialSize(m_oBkNode);
            XmlElement borders;
            //载入式样表
            if (m_oCssNode.SelectSingleNode("borders") != null)
            {
                borders = (XmlElement)m_oCssNode.SelectSingleNode("borders");
                if (borders.ChildNodes.Count > 0)
                    m_oLocalDB.Load_Border(borders);
            }
            XmlElement fonts;
            if (m_oCssNode.SelectSingleNode("fonts") != null)
            {               
                fonts = (XmlElement)m_oCssNode.SelectSingleNode("fonts");
                if (fonts.ChildNodes.Count > 0)
                    m_oLocalDB.Load_Font(fonts);
            }
            m_oLocalDB.Load_Style(m_oCssNode);
            m_oLocalDB.Load_CellInTs();
            // m_oDNode is the root of the record XML, so cell values come from the record document
            // while cell positions come from the template ts node.
            m_oLocalDB.Load_SetCellValInTs(m_oDNode);

            m_oLocalDB.Load_CellInCs(m_oCsNode);
            // Runs after cell values are loaded because it reads and updates _cell rows.
            Load_ProcMergedValFlds();
            m_oLocalDB.LoadShapeData(m_oShapeRoot);
            return true;
        }
        /// <summary>
        /// Loads the four XML strings one after another into m_oDoc. A malformed string or an
        /// absent node ends in an exception, which Work turns into a rollback. A null from
        /// SelectSingleNode surfaces as a NullReferenceException at its next use.
        /// </summary>
        private bool GetNode()
        {
            try
            {
                m_oDoc.LoadXml(m_sTpXml);
                m_oTpRoot = m_oDoc.DocumentElement;
                m_oTsNode = (XmlElement)m_oTpRoot.SelectSingleNode("ts");
                m_oBkNode = (XmlElement)m_oTpRoot.SelectSingleNode("WebContent/bk");
                m_oCssNode = (XmlElement)m_oTpRoot.SelectSingleNode("WebContent/css");
                // The // path searches the whole template document from its root, not only below
                // bk; the first att/standard element in document order supplies the font name.
                XmlElement xmlNodeFontStyle = (XmlElement)m_oBkNode.SelectSingleNode("//att/standard");
                m_oMain.FontName = xmlNodeFontStyle.GetAttribute("fontname");
                m_oCsNode = (XmlElement)m_oTpRoot.SelectSingleNode("WebContent/cs");
                // Reloading replaces the document's contents; the template elements already stored
                // in the fields above are reached only through those references.
                m_oDoc.LoadXml(m_sRcXml);
                m_oDNode = m_oDoc.DocumentElement;
                m_oDoc.LoadXml(m_sPropXml);
                m_oPropRoot = m_oDoc.DocumentElement;
                m_oDoc.LoadXml(m_sShapeXml);
                m_oShapeRoot = m_oDoc.DocumentElement;
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Rebuilds m_oMain.ghSheets from the _prop rows whose propType is not 1. Each sheet gets
        /// one dictionary keyed by propName, with propValue1 as the value. The method throws when
        /// there are no such rows, and a repeated propName within one sheet makes Dictionary.Add
        /// throw.
        /// </summary>
        internal bool Load_SheetProp()
        {
            m_oMain.ghSheets.Clear();
            string sSQL = "select * from _prop where propType <> 1 order by sh,propName";
            using (IESRecordset rds = m_oDba.ExecQuery(sSQL))
            {
                if (rds.eof)
                    throw new Exception(ResourceExternal.Name(22603));
                int iSh;
                int iOldSh = 0;
                Dictionary<string, string> dic = null;
                while (!rds.eof)
                {
                    iSh = rds.get_fieldsInt("sh");
                    // Rows arrive sorted by sh, so a change of sh starts a new dictionary and all
                    // rows of one sheet land in the same one.
                    if (iSh != iOldSh)
                    {
                        dic = new Dictionary<string, string>();
                        m_oMain.ghSheets.Add(iSh, dic);
                    }
                    dic.Add(rds.get_fieldsText("propName"), rds.get_fieldsText("propValue1"));
                    iOldSh = iSh;
                    rds.MoveNext();
                }
                return true;
            }
        }
        private void Load_ProcMergedValFlds()
        {
            // Picks every field marked merge = 1, with flag taken from the style of its _t row and
            // ids in FldsNotPrint left out. Each row is passed to Load_ProcMergedValFld with its
            // rectangle and dependent field.
            string sSQL = " select *,(select style from _t where _t.id = _f.tId) as flag from _f where merge = 1 ";
            if (!string.IsNullOrEmpty(m_oLocalDB.FldsNotPrint))
                sSQL += " and id not in (" + m_oLocalDB.FldsNotPrint + ") ";
            using (IESRecordset rds = m_oDba.ExecQuery(sSQL))
            {
                while (!rds.eof)
                {
                    Load_ProcMergedValFld(rds.get_fieldsInt("flag"), rds.get_fieldsInt("id"), rds.get_fieldsInt("r1"),
                        rds.get_fieldsInt("c1"), rds.get_fieldsInt("r2"), rds.get_fieldsInt("c2"), rds.get_fieldsInt("mergeDependFld"));
                    rds.MoveNext();
                }
            }
        }
        /// <summary>
        /// Merges runs of equal values down a column (flag 2) or along a row (flag 3) within a
        /// field's rectangle. The guard lets the method continue only in two cases: flag 2 with a
        /// rectangle spanning at least two rows, or flag 3 with at least two columns.
        /// </summary>
        private void Load_ProcMergedValFld(int flag, int fId, int r1, int c1, int r2, int c2, int mergeDependFld)
        {
            if (r2 - r1 < 1 || flag != 2)
                if (c2 - c1 < 1 || flag != 3)
                    return;
            string sSQL = string.Format(" select * from _cell where fId = '{0}' and r1>= '{1}' and c1>= '{2}' and r2 <= '{3}' and c2 <= '{4}' ", fId, r1, c1, r2, c2);
            string sOrderKeyValueSQL = "";
            // Reads the dependent field's own rectangle and builds a query for its cells. A cell
            // then joins a run only when the dependent field's cell at the same step also repeats
            // its value.
            using (IESRecordset rds = m_oDba.ExecQuery(string.Format(" select * from _f where Id = '{0}' ", mergeDependFld)))
                sOrderKeyValueSQL = string.Format(" select * from _cell where fId = '{0}' and r1 >= '{1}' and c1 >= '{2}' and r2 <= '{3}' and c2 <='{4}' ", mergeDependFld, rds.get_fieldsInt("r1"), rds.get_fieldsInt("c1"), rds.get_fieldsInt("r2"), rds.get_fieldsInt("c2"));
            using (IESRecordset rds = m_oDba.ExecQuery(sSQL))
            {
                if (rds.eof)
                    return;
                using (IESRecordset rdsOrderKeyValue = m_oDba.ExecQuery(sOrderKeyValueSQL))
                {
                    string sOldValue = "", sNewValue = "", sOldKeyValue = "", sNewKeyValue = "";
                    bool bDelete;
                    // For flag 2 the walk goes down rows: r1 is matched, r2 is stretched and c1 is
                    // fixed at the field's c1. For flag 3 the same roles apply to columns, with r1
                    // fixed.
                    string sRowOrCol = flag == 2 ? "r1" : "c1";
                    string sRowOrColLater = flag == 2 ? "r2" : "c2";
                    string sRowColOrther = flag == 2 ? "c1" : "r1";
                    int iRowOrCol = flag == 2 ? c1 : r1;
                    int iFrom = flag == 2 ? r1 : c1, iTo = iFrom, iLast = flag == 2 ? r2 : c2;
                    int iLFrom = 0, iLTo = 0;
                    // Example, flag 2, rows 3 to 7, values A, A, A, B, B. At n = 6 the value
                    // changes, so run 3..5 closes and the cell at r1 = 3 gets r2 = 5 and merged =
                    // 1. At n = 7 the last-row branch closes run 6..7, giving the cell at r1 = 6
                    // an r2 of 7. Runs of one cell, or of empty values, are never merged.
                    for (int n = iFrom; n <= iLast; n++)
                    {
                        bDelete = false;
                        sNewValue = rds.get_fieldsText("v");
                        // With no dependent cells the key stays empty, so only the field's own
                        // values decide the runs.
                        if (rdsOrderKeyValue.rowCount == 0)
                            sNewKeyValue = "";
                        else
                            sNewKeyValue = rdsOrderKeyValue.get_fieldsText("v");
                        if (string.IsNullOrEmpty("v"))
                        {
                            sNewValue = "";
                        }
                        if (string.IsNullOrEmpty(sNewKeyValue))
                            sNewKeyValue = "";
                        // Consecutive cells with equal value and equal dependent-key value extend
                        // the current run. A run of two or more non-empty cells is merged into its
                        // first cell, whose r2 or c2 is stretched to the end of the run. A run
                        // still open at the last row or column is closed in the n == iLast branch.
                        if (sNewValue == sOldValue && sNewKeyValue == sOldKeyValue)
                        {
                            iTo = n;
                            if (n == iLast && iTo > iFrom && sOldValue.Length > 0)
                            {
                                bDelete = true;
                                iLFrom = iFrom;
                                iLTo = iTo;
                            }
                        }
                        else
                        {
                            if (iTo > iFrom && sOldValue.Length > 0)
                            {
                                bDelete = true;
                                iLFrom = iFrom;
                                iLTo = iTo;
                            }
                            sOldValue = sNewValue;
                            sOldKeyValue = sNewKeyValue;
                            iFrom = n;
                            iTo = n;
                        }
                        if (bDelete)
                        {
                            sSQL = string.Format(" update _cell set merged = 1,{0}='{1}' where fId = '{2}' and {3} = '{4}' and {5} = '{6}'", sRowOrColLater, iLTo, fId, sRowOrCol, iLFrom, sRowColOrther, iRowOrCol);
                            m_oDba.ExecSql(ref sSQL);
                        }
                        // Both recordsets advance once per step, so the n-th cell of the field is
                        // paired with the n-th cell of the dependent field.
                        rds.MoveNext();
                        if (rdsOrderKeyValue.rowCount > 0)
                            rdsOrderKeyValue.MoveNext();
                    }
                }
            }
        }
        /// <summary>
        /// Applies per-sheet print properties from ghSheets to the loaded tables before layout.
        /// Sheets are handled one at a time, and one parameter object is reused and cleared before
        /// each statement.
        /// </summary>
        private bool ProcProp()
        {
            int iSheetID;
            Dictionary<string, string> dic;
            string sParams;
            cESParams oParams = new cESParams();
            foreach (KeyValuePair<int, Dictionary<string, string>> item in m_oMain.ghSheets)
            {
                iSheetID = item.Key;
                dic = item.Value;
                //处理每张工作表
                //套用黑白样式
                if (dic.ContainsKey(ESPrinterMain.gaPropName[7]) && dic[ESPrinterMain.gaPropName[7]] == "1")
                {
                    // When gaPropName[7] is "1", every style's background becomes 0 and every
                    // non-black text and border colour becomes black. These updates carry no sheet
                    // filter, so they change the shared style and border rows for all sheets.
                    oParams.Clear();
                    sParams = "update style set bgColor = ? ";
                    oParams.SetInt(0, "", 0);
                    m_oDba.ExecSql(ref sParams, oParams);
                    oParams.Clear();
                    sParams = "update style set txtColor = ? where txtColor <> ? ";
                    oParams.SetInt(0, "", ESPrinterMain.ParseRGB(System.Drawing.Color.Black));
                    oParams.SetInt(1, "", ESPrinterMain.ParseRGB(System.Drawing.Color.Black));
                    m_oDba.ExecSql(ref sParams, oParams);
                    oParams.Clear();
                    sParams = " update border set Color = ? where Color <> ? ";
                    oParams.SetInt(0, "", ESPrinterMain.ParseRGB(System.Drawing.Color.Black));
                    oParams.SetInt(1, "", ESPrinterMain.ParseRGB(System.Drawing.Color.Black));
                    m_oDba.ExecSql(ref sParams, oParams);
                }
                //处理打印边线
                if (dic.ContainsKey(ESPrinterMain.gaPropName[18]) && dic[ESPrinterMain.gaPropName[18]] == "1")
                {
                    // When gaPropName[18] is "1", every style used by any cell of this sheet loses
                    // its borders.
                    oParams.Clear();
                    sParams = "update style set borders = '' where id in (select styleId from _cell c where c.sh = ?) ";
                    oParams.SetInt(0, "", iSheetID);
                    m_oDba.ExecSql(ref sParams, oParams);
                }
                string sSection = "";
                // When present, propValue2 of the gaPropName[9] property holds one or more ranges
                // separated by ';', each written as r1,c1,r2,c2. An empty value means the range in
                // the property row's own r1, c1, r2 and c2 columns is used instead.
                string sSQL = string.Format("select ifnull(propValue2,'') from _prop where sh = '{0}' and propName='{1}'", iSheetID, ESPrinterMain.gaPropName[9]);
                IESRecordset tmpRds = m_oDba.ExecQuery(sSQL);
                if (tmpRds.rowCount > 0)
                {
                    //标准打印剔除样式中已经设置了打印范围
                    sSection = tmpRds.get_fieldsText(0);
                }
                List<string> lstRngValues;
                //处理打印区域
                if (dic.ContainsKey(ESPrinterMain.gaPropName[9]))
                {
                    //标准打印
                    oParams.Clear();
                    // Deletes this sheet's cells whose top-left corner lies outside the print
                    // range. Each listed range adds one more and-ed condition, so a cell is
                    // deleted only when it lies outside every range. Example: "2,1,10,5" adds r1 <
                    // 2 or r1 > 10 or c1 < 1 or c1 > 5.
                    lstRngValues = new List<string>();
                    sParams = " delete from _cell where sh = ? and exists (select * from _prop p where p.sh = ? and p.propName = ? and _cell.sh = p.sh  ";
                    if (string.IsNullOrEmpty(sSection))
                    {
                        sParams += " and (_cell.r1 <p.r1 or _cell.r1 > p.r2 or _cell.c1 < p.c1 or _cell.c1 > p.c2)) ";
                    }
                    else
                    {
                        foreach (string sRng in sSection.Split(';'))
                        {
                            string[] sITems = sRng.Split(',');
                            sParams += " and (_cell.r1 < ? or _cell.r1 > ? or _cell.c1 < ? or _cell.c1 > ?) ";
                            // Values are added in placeholder order: low row, high row, low
                            // column, high column. That is items 0, 2, 1 and 3 of the r1,c1,r2,c2
                            // text.
                            lstRngValues.AddRange(new string[] { sITems[0], sITems[2], sITems[1], sITems[3] });
                        }
                        sParams += ")";
                    }
                    oParams.SetInt(0, "", iSheetID);
                    oParams.SetInt(1, "", iSheetID);
                    oParams.SetText(2, "", ESPrinterMain.gaPropName[9]);
                    // Range values start at parameter 3, after the two sheet ids and the property
                    // name.
                    for (int i = 0; i < lstRngValues.Count; i++)
                        oParams.SetText(3 + i, "", lstRngValues[i]);
                    m_oDba.ExecSql(ref sParams, oParams);
                }
                if (dic.ContainsKey(ESPrinterMain.gaPropName[9]))
                {
                    //接着要处理shape
                    oParams.Clear();
                    // The same range rule applies to shapes, tested on their top-left cell; a
                    // shape that starts inside the range stays even if it reaches past it.
                    lstRngValues = new List<string>();
                    sParams = " delete from _shape where sheet = ? and exists ";
                    sParams += " ( select * from _prop p where p.sh = ? and p.propName = ? and _shape.sheet = p.sh  ";
                    if (string.IsNullOrEmpty(sSection))
                    {
                        sParams += " and ( _shape.topleftcellrow <p.r1 or _shape.topleftcellrow > p.r2 or _shape.topleftcellcol < p.c1 or _shape.topleftcellcol > p.c2 ) )";
                    }
                    else
                    {
                        foreach (string sRng in sSection.Split(';'))
                        {
                            string[] sITems = sRng.Split(',');
                            sParams += " and ( _shape.topleftcellrow < ? or _shape.topleftcellrow > ? or _shape.topleftcellcol < ? or _shape.topleftcellcol > ? ) ";
                            lstRngValues.AddRange(new string[] { sITems[0], sITems[2], sITems[1], sITems[3] });
                        }
                        sParams += ")";
                    }
                    oParams.SetInt(0, "", iSheetID);
                    oParams.SetInt(1, "", iSheetID);
                    oParams.SetText(2, "", ESPrinterMain.gaPropName[9]);
                    for (int i = 0; i < lstRngValues.Count; i++)
                        oParams.SetText(3 + i, "", lstRngValues[i]);
                    m_oDba.ExecSql(ref sParams, oParams);
                }
            }
            return true;
        }
        //生成数据报表
        private bool MakeBook()
        {
            // The order of steps is fixed because each one reads the tables left by the one
            // before. Cells are pruned before expression cells are added, and sheet extents are
            // taken before rows and columns are built. Page numbers exist only after breaking
            // pages, and the expression step needs them for [TotalPage].
            string sParams = "";
            //1.剔除一些没用的	
            if (!MakeBook_RemoveCells()) return false;
            //2。插入单元格以表达页眉页脚            
            if (!MakeBook_InsertCellInPrintProp()) return false;
            //3。针对工作表
            if (!MakeBook_RefreshSheetRng()) return false;
            //4。对于每个sheet
            if (!MakeBook_FillRC()) return false;
            //5。分页
            if (!MakeBook_BreakPage()) return false;
            //6。计算表达式。
            if (!MakeBook_CalExp()) return false;
            // rInPage becomes the output row number, so cell_all rows are numbered within each
            // page rather than within each sheet.
            sParams = "insert into cell_all (p,sh,r,c,top,left,height,width,txt,styleId)"
            + "select p,sh,rInPage,c,top,left,height,width,txt,styleId from __cell";
            m_oDba.ExecSql(ref sParams);
            thisBook.Finished = true;
            return true;
        }
        //去掉隐藏的网格如行列
        private bool MakeBook_RemoveCells()
        {
            // Removes cells lying wholly inside a row range of height 0 or a column range of width
            // 0.
            string sParams = "";
            StringBuilder sb = new StringBuilder();
            sb.Append("delete from _cell where exists (");
            sb.Append(" select * from _rowheight as r where r.height = 0 and r.r1 <= _cell.r1 and _cell.r2 <= r.r2 and _cell.sh=r.sh )");
            sParams = sb.ToString();
            m_oDba.ExecSql(ref sParams);
            sb.Length = 0;
            sb.Append("delete from _cell where exists ( ");
            sb.Append(" select * from _colwidth as c where c.width =0 and c.c1 <=_cell.c1 and _cell.c2 <= c.c2 and _cell.sh = c.sh )");

            sParams = sb.ToString();
            m_oDba.ExecSql(ref sParams);
            sb.Length = 0;
            //删除被合并的单元
            sb.Append(" delete from _cell where sh || '_' || r1 || '_' || c1 in ( ");
            sb.Append(" select sh || '_' || r1 || '_' || c1 from ( ");
            sb.Append(" select cell2.* from _cell as cell1,_cell as cell2 where cell1.merged =1 and cell1.sh = cell2.sh and ");
            sb.Append(" ((cell1.r1<=cell2.r1 and cell2.r2<=cell1.r2 and cell1.c1< cell2.c1 and cell2.c2<=cell1.c2) ");
            sb.Append(" or (cell1.r1< cell2.r1 and cell2.r2<=cell1.r2 and cell1.c1<=cell2.c1 and cell2.c2<=cell1.c2)) ");
            sb.Append("  ) as del ");
            sb.Append(" ) ");
            sParams = sb.ToString();
            m_oDba.ExecSql(ref sParams);
            sb.Length = 0;
            //取出对应的边线，颜色。
            sb.Append(" update _cell set ");
            sb.Append(" borders =(select borders from style as x1 where _cell.styleId = x1.Id) ");
            sb.Append(" ,bgColor = (select bgColor from style as x1 where _cell.styleId = x1.Id) ");
            sb.Append(" where styleId not null ");
            sParams = sb.ToString();
            m_oDba.ExecSql(ref sParams);
            //如果零不打印，则把零赋成null.
            sb.Length = 0;
            // On sheets with zero = 0, a value of '0' is blanked unless its display text is itself
            // '0'.
            sb.Append(" update _cell set v = null,txt =null ");
            sb.Append(" where v = '0' and txt <> '0'");
            sb.Append(" and exists (select * from _sheet as sh where sh.zero = 0 and sh.sh = _cell.sh) ");
            sParams = sb.ToString();
            m_oDba.ExecSql(ref sParams);
            //真正的去掉这些没有数值没有边线背景色没有表达式的空单元  
            sb.Length = 0;
            // A cell survives only if it has text, borders, a non-zero background or a print
            // expression.
            sb.Append(" delete from _cell where txt is null and borders is null and (bgColor is null or bgColor = 0) and printExp is null ");
            sParams = sb.ToString();
            m_oDba.ExecSql(ref sParams);
            //去掉这些没有数据的工作表
            sb.Length = 0;
            // Sheets left without cells are dropped; MakeBook_RefreshSheetRng throws if none
            // remain.
            sb.Append(" delete from _sheet where sh not in (select sh from _cell) ");
            sParams = sb.ToString();
            m_oDba.ExecSql(ref sParams);
            return true;
        }
        //处理页眉页脚。
        private bool MakeBook_InsertCellInPrintProp()
        {
            // Places each propType 1 property as a one-cell cell carrying printExp at its r1, c1
            // position. When the insert is ignored, affectedRows is 0, and then only the existing
            // cell's printExp is overwritten; its value and style are kept.
            string sSQL = "";
            string sValue;
            int iSh, iR, iC;
            cESParams oParams = new cESParams();
            sSQL = "select * from _prop where propType = 1";
            using (IESRecordset rdsExp = m_oDba.ExecQuery(sSQL))
            {
                while (!rdsExp.eof)
                {
                    sValue = rdsExp.get_fieldsText("propValue1");
                    iSh = rdsExp.get_fieldsInt("sh");
                    iR = rdsExp.get_fieldsInt("r1");
                    iC = rdsExp.get_fieldsInt("c1");
                    sSQL = "insert or ignore into _cell(sh,r1,c1,r2,c2,printExp)values(?,?,?,?,?,?)";
                    oParams.Clear();
                    oParams.SetInt(0, "", iSh);
                    oParams.SetInt(1, "", iR);
                    oParams.SetInt(2, "", iC);
                    oParams.SetInt(3, "", iR);
                    oParams.SetInt(4, "", iC);
                    oParams.SetText(5, "", sValue);
                    m_oDba.ExecSql(ref sSQL, oParams);
                    if (m_oDba.affectedRows == 0)
                    {
                        sSQL = "update _cell set printExp = ? where sh = ? and r1 = ? and c1 = ? ";
                        oParams.Clear();
                        oParams.SetText(0, "", sValue);
                        oParams.SetInt(1, "", iSh);
                        oParams.SetInt(2, "", iR);
                        oParams.SetInt(3, "", iC);
                        m_oDba.ExecSql(ref sSQL, oParams);
                    }
                    rdsExp.MoveNext();
                }
                //都没有添加页尾
                sSQL = " select p.sh,p.r2 from _prop p,_cell c where p.propName = ? and p.sh=c.sh group by p.sh,p.r2,c.sh having p.r2 > max(c.r2) ";
                oParams.Clear();
                oParams.SetText(0, "", ESPrinterMain.gaPropName[1]);
                using (IESRecordset rds = m_oDba.ExecQuery(sSQL, oParams))
                {
                    while (!rds.eof)
                    {
                        iSh = rds.get_fieldsInt(0);
                        iR = rds.get_fieldsInt(1);
                        iC = 1;
                        sSQL = "insert or ignore into _cell(sh,r1,c1,r2,c2)values(?,?,?,?,?)";
                        oParams.Clear();
                        oParams.SetInt(0, "", iSh);
                        oParams.SetInt(1, "", iR);
                        oParams.SetInt(2, "", iC);
                        oParams.SetInt(3, "", iR);
                        oParams.SetInt(4, "", iC);
                        m_oDba.ExecSql(ref sSQL, oParams);
                        rds.MoveNext();
                    }
                    return true;
                }
            }
        }
        /// <summary>
        /// Throws when no sheet is left. Sets r2 and c2 to the largest cell edges. Then, where they
        /// are larger, it raises r2 to the largest shape bottom row and c2 to the largest shape
        /// top-left column.
        /// </summary>
        private bool MakeBook_RefreshSheetRng()
        {
            using (IESRecordset rds = m_oDba.ExecQuery(" select sh from _sheet "))
            {
                if (rds.eof)
                    throw new Exception(ResourceExternal.Name(22610));
            }
            string sParams = " update _sheet set r2 = (select max(_cell.r2) from _cell where _cell.sh = _sheet.sh group by _cell.sh), ";
            sParams += " c2=  (select max(_cell.c2) from _cell where _cell.sh=  _sheet.sh group by _cell.sh) ";
            m_oDba.ExecSql(ref sParams);
            //如果shape区域超出了原有网格的区域，则扩充报表的工作表范围
            sParams = " update _sheet set r2 = (select max(_shape.bottomrightcellrow) from _shape where _shape.sheet = _sheet.sh group by _shape.sheet) ";
            sParams += " where r2 < (select max(_shape.bottomrightcellrow) from _shape where _shape.sheet = _sheet.sh group by _shape.sheet) ";
            m_oDba.ExecSql(ref sParams);
            sParams = " update _sheet set c2 = (select max(_shape.topleftcellcol) from _shape where _shape.sheet = _sheet.sh group by _shape.sheet) ";
            sParams += " where c2 < (select max(_shape.topleftcellcol) from _shape where _shape.sheet = _sheet.sh group by _shape.sheet) ";
            m_oDba.ExecSql(ref sParams);
            return true;
        }
        /// <summary>
        /// Builds one _row per row and one _col per column up to each sheet's extent. It then
        /// positions the columns and sorts rows into the sections that page breaking relies on.
        /// </summary>
        private bool MakeBook_FillRC()
        {
            string sSQL;
            int iSh, iR2, iC2;
            double iDefaultRowHeight, iDefaultColWidth, iWidth;
            cESParams oParams = new cESParams();
            using (IESRecordset rds = m_oDba.ExecQuery("select * from _sheet "))
            {
                while (!rds.eof)
                {
                    iSh = rds.get_fieldsInt("sh");
                    iR2 = rds.get_fieldsInt("r2");
                    iC2 = rds.get_fieldsInt("c2");
                    iDefaultRowHeight = rds.get_fieldsDouble("stdHeight");
                    iDefaultColWidth = rds.get_fieldsDouble("stdWidth");
                    // The print area's first row and column come from the gaPropName[9] property;
                    // without one both are 0, so no column is hidden.
                    sSQL = "select * from _prop where sh = ? and propName = ? ";
                    oParams.Clear();
                    oParams.SetInt(0, "", iSh);
                    oParams.SetText(1, "", ESPrinterMain.gaPropName[9]);
                    int iPrintR1, iPrintC1;
                    using (IESRecordset rds1 = m_oDba.ExecQuery(sSQL, oParams))
                    {
                        if (!rds1.eof)
                        {
                            iPrintR1 = rds1.get_fieldsInt("r1");
                            iPrintC1 = rds1.get_fieldsInt("c1");
                        }
                        else
                        {
                            iPrintR1 = 0;
                            iPrintC1 = 0;
                        }
                    }
                    for (int r = 1; r <= iR2; r++)
                    {
                        sSQL = " insert into _row (r,sh,height)values(?,?,?)";
                        oParams.Clear();
                        oParams.SetInt(0, "", r);
                        oParams.SetInt(1, "", iSh);
                        oParams.SetDouble(2, "", iDefaultRowHeight);
                        m_oDba.ExecSql(ref sSQL, oParams);

                    }
                    for (int c = 1; c <= iC2; c++)
                    {
                        // Columns left of the print area get width 0, so they take no space and
                        // the left positions below skip them.
                        if (c < iPrintC1)
                            iWidth = 0;
                        else
                            iWidth = iDefaultColWidth;
                        sSQL = " insert into _col(c,sh,width)values(?,?,?) ";
                        oParams.Clear();
                        oParams.SetInt(0, "", c);
                        oParams.SetInt(1, "", iSh);
                        oParams.SetDouble(2, "", iWidth);
                        m_oDba.ExecSql(ref sSQL, oParams);
                    }
                    rds.MoveNext();
                }
            }
            // Explicit heights from _RowHeight replace the default only for rows whose current
            // height is above 0. Widths follow the same rule, so columns zeroed above stay hidden.
            sSQL = " update _row set height=(select r.height from _RowHeight as r where _row.sh=r.sh and r.r1<=_row.r and _row.r<=r.r2) ";
            sSQL += " where height>0 and exists ( select * from _RowHeight as r where _row.sh=r.sh and r.r1<=_row.r and _row.r<=r.r2) ";
            m_oDba.ExecSql(ref sSQL);
            sSQL = "update _col ";
            sSQL += " set width=(select c.width from _ColWidth as c where _col.sh=c.sh and c.c1<=_col.c and _col.c<=c.c2)";
            sSQL += "   where width>0 and exists ( select * from _ColWidth as c where _col.sh=c.sh and c.c1<=_col.c and _col.c<=c.c2)";
            m_oDba.ExecSql(ref sSQL);
            // Each column's left is the gaPropName[10] value plus the widths of earlier columns.
            // For column 1 the aggregate sees no rows and yields null, so the next statement sets
            // it to that value alone. Example: a value of 36 with widths 50 and 60 gives lefts of
            // 36, 86 and 146.
            sSQL = "update _col set left = (select p.propValue1+ifnull(sum(width), 0) from _col c,_prop p where c.sh=p.sh"
                + " and p.propName='" + ESPrinterMain.gaPropName[10] + "' and c.sh = _col.sh and c.c < _col.c)";
            m_oDba.ExecSql(ref sSQL);
            sSQL = "update _col set left = (select p.propValue1 from _prop p where _col.sh=p.sh"
                + " and p.propName='" + ESPrinterMain.gaPropName[10] + "' and _col.c=1)";
            sSQL += " where c=1 ";
            m_oDba.ExecSql(ref sSQL);
            //Value=1 header,0=print area,-1=footer
            sSQL = "update _row set section=2 where r<(select r1 from _prop p where p.propName='";
            sSQL += ESPrinterMain.gaPropName[0] + "' and p.sh=_row.sh)";
            m_oDba.ExecSql(ref sSQL);
            sSQL = "update _row set section= 1";
            sSQL += " where r>=(select r1 from _prop p where p.propName='" + ESPrinterMain.gaPropName[0] + "' and p.sh=_row.sh) ";
            sSQL += "   and r<=(select r2 from _prop p where p.propName='" + ESPrinterMain.gaPropName[0] + "' and p.sh=_row.sh) ";
            m_oDba.ExecSql(ref sSQL);
            sSQL = "update _row set section=-2"
                + " where r>(select r2 from _prop p where p.propName='" + ESPrinterMain.gaPropName[1] + "' and p.sh=_row.sh) ";
            m_oDba.ExecSql(ref sSQL);
            sSQL = "update _row set section=-1";
            sSQL += " where r>=(select r1 from _prop p where p.propName='" + ESPrinterMain.gaPropName[1] + "' and p.sh=_row.sh) ";
            sSQL += "   and r<=(select r2 from _prop p where p.propName='" + ESPrinterMain.gaPropName[1] + "' and p.sh=_row.sh) ";
            m_oDba.ExecSql(ref sSQL);
            return true;
        }
        private bool MakeBook_BreakPage()
        {
            // p runs on across sheets, so each sheet's first page follows the previous sheet's
            // last page; its final value becomes PagesNum.
            int p = 0;       //代表页的编号
            int iSh;             //代表工作表的编号
            bool bInsertPageSection = false;
            double marginTop = 0;        //页边距上
            double marginBottom = 0;        //页边距下
            double marginLeft = 0;          //页边距左
            double marginRight = 0;          //页边距右
            Dictionary<string, string> dicShProp;
            bool bAutoFitPage;
            bool bFooterFixed, bReportFooterFixed;
            int iZoomByFitTo = 0;
            string sFitPageTall = "";
            string sFitPageWidth = "";
            string sSQL = " select sh from _sheet ";
            using (IESRecordset rds = m_oDba.ExecQuery(sSQL))
            {
                if (rds.eof)
                    throw new Exception(ResourceExternal.Name(22610));
                while (!rds.eof)
                {
                    // bInsertPageSection is passed by value, so every page of every sheet is
                    // filled with the header and page-footer sections. The assignment inside
                    // MakeBook_PopulatePage stays local to that call.
                    bInsertPageSection = true;

                    iSh = rds.get_fieldsInt(0);
                    dicShProp = m_oMain.ghSheets[iSh];
                    // Margins are parsed from ghSheets. A sheet without a margin entry throws
                    // KeyNotFoundException, and non-numeric text throws FormatException.
                    marginTop = Double.Parse(dicShProp[ESPrinterMain.gaPropName[11]]);
                    marginBottom = Double.Parse(dicShProp[ESPrinterMain.gaPropName[13]]);
                    bFooterFixed = false;
                    if (dicShProp.ContainsKey(ESPrinterMain.gaPropName[24]) && dicShProp[ESPrinterMain.gaPropName[24]] == "1")
                        bFooterFixed = true;
                    bReportFooterFixed = false;
                    if (dicShProp.ContainsKey(ESPrinterMain.gaPropName[25]) && dicShProp[ESPrinterMain.gaPropName[25]] == "1")
                        bReportFooterFixed = true;
                    bAutoFitPage = false;
                    // A non-empty gaPropName[1] value turns on the page-footer handling, passed on
                    // as hasPageFooter.
                    if (dicShProp.ContainsKey(ESPrinterMain.gaPropName[1]) && dicShProp[ESPrinterMain.gaPropName[1]] != "")
                        bAutoFitPage = true;
                    if (dicShProp.ContainsKey(ESPrinterMain.gaPropName[4]))
                        iZoomByFitTo = int.Parse(dicShProp[ESPrinterMain.gaPropName[4]]);
                    marginLeft = Double.Parse(dicShProp[ESPrinterMain.gaPropName[10]]);
                    marginRight = Double.Parse(dicShProp[ESPrinterMain.gaPropName[12]]);
                    // A zoom of 0 means fit to pages. The page counts from gaPropName[27] and [28]
                    // default to 0 when absent or not numeric. The computed zoom is written back
                    // into ghSheets so later readers see it.
                    if (iZoomByFitTo == 0)
                    {
                        if (dicShProp.ContainsKey(ESPrinterMain.gaPropName[28]))
                            sFitPageTall = dicShProp[ESPrinterMain.gaPropName[28]];
                        if (dicShProp.ContainsKey(ESPrinterMain.gaPropName[27]))
                            sFitPageWidth = dicShProp[ESPrinterMain.gaPropName[27]];
                        if (!Pubfunc.isNumeric(sFitPageWidth)) sFitPageWidth = "0";
                        if (!Pubfunc.isNumeric(sFitPageTall)) sFitPageTall = "0";
                        iZoomByFitTo = GetZoomByFitToPages(iSh, int.Parse(sFitPageWidth), int.Parse(sFitPageTall), marginTop, marginBottom, marginLeft, marginRight);
                        dicShProp[ESPrinterMain.gaPropName[4]] = iZoomByFitTo.ToString();
                    }
                    // The loop body is empty because each call fills one page and returns true
                    // while rows remain cut off.
                    do
                    {
                    } while (MakeBook_PopulatePage(iSh, ref p, bInsertPageSection, marginTop, marginBottom, bAutoFitPage, bFooterFixed, bReportFooterFixed, iZoomByFitTo));
                    rds.MoveNext();
                }
            }
            // Shapes are placed only after all pages exist, because their position comes from each
            // row's page and top.
            ComputePrinterShape();
            thisBook.PagesNum = p;
            return true;
        }
        /// <summary>
        /// Returns at once when there are no propType 1 properties. Otherwise, in every expression
        /// cell, it replaces [PageNumber] with the cell's page, [TotalPage] with the page count and
        /// [PrintTime] with the current local time.
        /// </summary>
        private bool MakeBook_CalExp()
        {
            string sSQL;
            using (IESRecordset rds = m_oDba.ExecQuery(" select count(*) from _prop where propType = 1 "))
            {
                if (rds.get_fieldsInt(0) == 0) return true;
            }
            //替换总页数
            sSQL = "update __cell set txt = ( select ";
            sSQL += " replace(replace(replace(displayValue,'[PageNumber]',__cell.p),'[TotalPage]'," + thisBook.PagesNum + "),'[PrintTime]','" + DateTime.Now.ToString() + "')";
            sSQL += " from _prop p where p.propType = 1 and p.sh = __cell.sh and p.r1 = __cell.r and p.c1 = __cell.c) ";
            sSQL += " where exists(select * from _prop p where p.propType = 1 and p.sh = __cell.sh and p.r1 = __cell.r and p.c1 = __cell.c) ";
            m_oDba.ExecSql(ref sSQL);
            string sExp, sSumInPage;
            int iPos, iFID;
            // Then handles [SumInPage(n)]. Each distinct n is processed once, and the token is
            // replaced by the sum of v over cells of field n on the same sheet and page, with null
            // counting as 0. Only the first such token in each displayValue is parsed. Example:
            // "[SumInPage(12)]" gives iFID 12.
            sSQL = "select displayValue from _prop p where p.propType = 1 and displayValue like '%SumInPage(%' group by displayValue";

            using (IESRecordset rds = m_oDba.ExecQuery(sSQL))
            {
                Dictionary<int, string> dicFID = new Dictionary<int, string>();
                while (!rds.eof)
                {
                    sExp = rds.get_fieldsText(0);
                    iPos = sExp.IndexOf("[SumInPage(");
                    if (iPos != -1)
                    {
                        sExp = sExp.Substring(iPos + "[SumInPage(".Length);
                        iPos = sExp.IndexOf(")");
                        iFID = Int32.Parse(sExp.Substring(0, iPos));
                        if (!dicFID.ContainsKey(iFID))
                        {
                            dicFID.Add(iFID, "");
                            sSumInPage = "SumInPage(" + iFID + ")";

                            sSQL = " update __cell set txt = (select ";
                            // The other tokens are replaced again here because this statement
                            // rebuilds txt from displayValue, overwriting the first pass for these
                            // cells.
                            sSQL += " replace(replace(replace(replace(displayValue,'[PageNumber]',__cell.p),'[TotalPage]', " + thisBook.PagesNum + "),'[PrintTime]','" + DateTime.Now.ToString() + "'),'[" + sSumInPage + "]', sum(ifnull(c.v,0)) )";
                            sSQL += "      from _prop p,__cell c where p.propType=1 and displayValue like '%" + sSumInPage + "%' and p.sh=__cell.sh and p.r1=__cell.r and p.c1=__cell.c and c.fId='" + iFID + "' and c.sh=__cell.sh and c.p=__cell.p )";
                            sSQL += " where exists (select * from _prop p where p.propType=1 and displayValue like '%" + sSumInPage + "%' and p.sh=__cell.sh and p.r1=__cell.r and p.c1=__cell.c )";
                            m_oDba.ExecSql(ref sSQL);
                        }
                    }
                    rds.MoveNext();
                }
                return true;
            }
        }

        /// <summary>
        /// Returns a zoom percent that fits the sheet into the requested pages, between 10 and 100.
        /// It takes the smaller of the width and height results, and a page count of 0 leaves that
        /// direction at 100.
        /// </summary>
        private int GetZoomByFitToPages(int sh, int fitToPagesWide, int fitToPagesTall, double marginTop, double marginBottom, double marginLeft, double marginRight)
        {
            int zoomw, zoomh;
            double h, w, printerHeight = 0, printerWidth = 0;
            string sSQL;
            // Printable area in points: page size less margins.
            h = PageHeight(sh) - marginTop - marginBottom;
            w = PageWidth(sh) - marginLeft - marginRight;
            zoomw = 100;
            zoomh = 100;
            if (fitToPagesWide != 0)
            {
                sSQL = "select sum(width) from _col where sh = " + sh;
                using (IESRecordset tmpRds = m_oDba.ExecQuery(sSQL))
                    printerWidth = tmpRds.get_fieldsDouble(0);
                if (printerWidth != 0)
                    if (w * fitToPagesWide > printerWidth)
                    {
                        zoomw = 100;
                    }
                    else
                    {
                        // Example: a printable width of 500, one page wide, and columns totalling
                        // 800 give 500 / 800 * 100 = 62.5, truncated to 62.
                        zoomw = (int)(w * fitToPagesWide * 1.0 / printerWidth * 100);
                        if (zoomw < 10) zoomw = 10;
                    }
            }

            if (fitToPagesTall != 0)
            {
                // Rows in sections 2, 0 and -2 print once, while header and page-footer rows (1
                // and -1) repeat on every page, so they are counted once per page.
                sSQL = string.Format("select sum(height) from _row where sh = '{0}' and (section in ('{1}','{2}','{3}'))", sh, 2, 0, -2);
                using (IESRecordset tmpRds = m_oDba.ExecQuery(sSQL))
                    printerHeight = tmpRds.get_fieldsDouble(0);
                sSQL = "select sum(height) from _row where sh=" + sh + " and (section in(1,-1))";
                using (IESRecordset rds = m_oDba.ExecQuery(sSQL))
                    printerHeight += rds.get_fieldsDouble(0) * fitToPagesTall;
                if (printerHeight != 0)
                    if (h * fitToPagesTall > printerHeight)
                    {
                        zoomh = 100;
                    }
                    else
                    {
                        zoomh = (int)(h * fitToPagesTall * 1.0 / printerHeight * 100);
                        if (zoomh < 10) zoomh = 10;
                    }
            }
            if (zoomh > zoomw)
                return zoomw;
            else
                return zoomh;
        }
        /// <summary>
        /// Fills one page of sheet sh. It increments p and lays into __row the header rows, as many
        /// body rows as fit, the page-footer rows and, once the body is used up, the report-footer
        /// rows. It then positions those rows and copies their cells into __cell, returning true
        /// when another page is needed.
        /// </summary>
        private bool MakeBook_PopulatePage(int sh, ref int p, bool bInsertPageSection, double marginTop, double marginBottom, bool hasPageFooter, bool footerFixed, bool rptFooterFiexed, int zoom)
        {
            string sSQL = "";
            double usedHeight = 0;        //已经使用掉的高度
            int iLastRows;
            int iPageHeightR = 0;
            cESParams oParams = new cESParams();
            p++;
            //get the last page filling row
            using (IESRecordset ds = m_oDba.ExecQuery("select count(*) from __row"))
                iLastRows = ds.get_fieldsInt(0);
            // usedHeight starts as the space available for rows, in unscaled points: page height
            // enlarged by 100 / zoom, less margins. It shrinks as rows are reserved. Example: 792
            // points at zoom 50 with margins of 36 and 36 gives 1512.
            usedHeight = PageHeight(sh) * 100.0 / zoom - marginTop - marginBottom;
            if (usedHeight < 0)
                return false;
            //如果不是首页自动加入三区。
            if (bInsertPageSection)
            {
                oParams.Clear();
                // The first page also reserves room for section 2 rows; every page reserves header
                // and page-footer rows.
                if (p == 1)
                {
                    sSQL = "select sum(height) from _row where sh = ? and (section in (?,?,?))";
                    oParams.SetInt(0, "", sh);
                    oParams.SetInt(1, "", 2);
                    oParams.SetInt(2, "", 1);
                    oParams.SetInt(3, "", -1);
                }
                else
                {
                    sSQL = "select sum(height) from _row where sh = ? and (section in (?,?))";
                    oParams.SetInt(0, "", sh);
                    oParams.SetInt(1, "", 1);
                    oParams.SetInt(2, "", -1);
                }
                using (IESRecordset rds = m_oDba.ExecQuery(sSQL, oParams))
                    usedHeight -= rds.get_fieldsInt(0);
            }
            //如果是首页，就添加表头
            if (p == 1)
            {
                oParams.Clear();
                // Section 2 rows appear only on the first page.
                sSQL = "insert into __row (p,r,sh,height,rInPage)select ?,r,sh,height,? from _row where sh = ? and section = ?";
                oParams.SetInt(0, "", p);
                oParams.SetInt(1, "", iLastRows);
                oParams.SetInt(2, "", sh);
                oParams.SetInt(3, "", 2);
                m_oDba.ExecSql(ref sSQL, oParams);
            }
            //是否是自动分页
            if (bInsertPageSection)
            {
                //添加现页
                oParams.Clear();
                sSQL = " insert into __row(p,r,sh,height,rInPage)select ?,r,sh,height,? from _row where sh= ? and section = ? ";
                oParams.SetInt(0, "", p);
                oParams.SetInt(1, "", iLastRows);
                oParams.SetInt(2, "", sh);
                oParams.SetInt(3, "", 1);
                m_oDba.ExecSql(ref sSQL, oParams);
                //(代表现页所使用的高度）
                oParams.Clear();
                // Stores in _height the running total of unplaced body rows up to each row. The
                // first row whose total exceeds the remaining space marks where this page ends.
                sSQL = "update _row set _height =(select ifnull(sum(height),0) from _row r where r._p is null and r.sh = _row.sh and r.r <= _row.r and r.section = ?)";
                sSQL += " where _p is null and sh = ? and section = ? ";
                oParams.SetInt(0, "", 0);
                oParams.SetInt(1, "", sh);
                oParams.SetInt(2, "", 0);
                m_oDba.ExecSql(ref sSQL, oParams);
                //将溢出的行假如到页中。
                oParams.Clear();
                sSQL = " insert into __row(p,r,sh,height,rInPage)select ?,r,sh,height,? from _row where _p is null and sh = ? and section = ? ";
                oParams.SetInt(0, "", p);
                oParams.SetInt(1, "", iLastRows);
                oParams.SetInt(2, "", sh);
                oParams.SetInt(3, "", 0);
                // When such a row exists, the insert gains one more condition, r < that row, as
                // parameter 4. Otherwise all remaining body rows fit on this page and iPageHeightR
                // stays 0.
                using (IESRecordset rds = m_oDba.ExecQuery("select * from _row where sh = '" + sh + "' and _p is null and section = 0 and _height > " + usedHeight + " limit 1 "))
                {
                    if (!rds.eof)
                    {
                        iPageHeightR = rds.get_fieldsInt("r");
                        sSQL += " and r < ? ";
                        oParams.SetInt(4, "", iPageHeightR);
                    }
                    m_oDba.ExecSql(ref sSQL, oParams);
                }
                // With a fixed page footer, a filler row is inserted before the footer to push it
                // to the bottom. Report-footer space is also reserved when the body ended on this
                // page and the report footer is fixed.
                if (hasPageFooter & footerFixed)//去了第一页有页脚。页脚固定
                {
                    MakeBook_fixedFooter_(sh, p, usedHeight, iLastRows, rptFooterFiexed && iPageHeightR == 0, esPageSection.PageFooter);
                }
                //添加页尾
                oParams.Clear();
                sSQL = " insert into __row(p,r,sh,height,rInPage)select ?,r,sh,height,? from _row where sh = ? and section = ? ";
                oParams.SetInt(0, "", p);
                oParams.SetInt(1, "", iLastRows);
                oParams.SetInt(2, "", sh);
                oParams.SetInt(3, "", -1);
                m_oDba.ExecSql(ref sSQL, oParams);
            }
            // An iPageHeightR of 0 means the body ended on this page, so the report footer
            // (section -2) is placed now, as far as it fits.
            if (iPageHeightR == 0)
            {


                //如果不是自动分页的
                if (bInsertPageSection)
                {
                    oParams.Clear();
                    // The sum covers body rows not yet marked, which in this branch are exactly
                    // those placed on this page, since rows are marked only after this block.
                    sSQL = " select sum(height) from _row where sh = ? and section = ? and _p is null ";
                    oParams.SetInt(0, "", sh);
                    oParams.SetInt(1, "", 0);
                    using (IESRecordset rds = m_oDba.ExecQuery(sSQL, oParams))
                        usedHeight -= rds.get_fieldsDouble(0);
                }
                // A fixed report footer gets its filler here unless the page-footer filler call
                // above already counted that space.
                if (hasPageFooter & rptFooterFiexed)
                {
                    // !(footerFixed && bInsertPageSection) 如果没设置页脚固定 
                    if (!footerFixed || !bInsertPageSection)
                    {
                        MakeBook_fixedFooter_(sh, p, usedHeight, iLastRows, rptFooterFiexed, esPageSection.ReportFooter);
                    }
                }
                //添加表尾
                bInsertPageSection = false;
                oParams.Clear();
                sSQL = "update _row set _height = ( select ifnull(sum(height),0) from _row r where r._p is null and r.sh = ? and r.r <= _row.r and r.section = ?)";
                sSQL += " where _p is null and sh = ? and section = ? ";
                oParams.SetInt(0, "", sh);
                oParams.SetInt(1, "", -2);
                oParams.SetInt(2, "", sh);
                oParams.SetInt(3, "", -2);
                m_oDba.ExecSql(ref sSQL, oParams);
                //如果不是自动分页的。
                oParams.Clear();
                sSQL = " insert into __row(p,r,sh,height,rInPage)select ?,r,sh,height,? from _row where _p is null and sh = ? and section = ?";
                oParams.SetInt(0, "", p);
                oParams.SetInt(1, "", iLastRows);
                oParams.SetInt(2, "", sh);
                oParams.SetInt(3, "", -2);
                // Same cut as for the body: report-footer rows whose running height exceeds the
                // remaining space wait for the next page. iPageHeightR then becomes that row,
                // which makes the method return true.
                using (IESRecordset rds = m_oDba.ExecQuery("select * from _row where _p is null and sh = '" + sh + "' and section = '-2' and _height > '" + usedHeight + "' limit 1"))
                {
                    if (!rds.eof)
                    {
                        iPageHeightR = rds.get_fieldsInt("r");
                        sSQL += " and r < " + iPageHeightR;
                    }
                }
                m_oDba.ExecSql(ref sSQL, oParams);
            }
            // Row tops must exist before cells are copied, because each cell's top is taken from
            // its __row.
            if (!MakeBook_SetTop(p, marginTop, sh)) return false;

            oParams.Clear();
            //把被使用掉的行标注一下
            sSQL = " update _row set _p = ? where _p is null and exists(select * from __row r where r.sh = _row.sh and r.r = _row.r) ";
            oParams.SetInt(0, "", p);
            m_oDba.ExecSql(ref sSQL, oParams);

            oParams.Clear();
            int iCellFirstR = 0, iCellLastR = 0;
            // The first row on the page is needed to find cells that start on an earlier page and
            // continue onto this one.
            sSQL = "select min(r.r),max(r.r) from _row r where r._p = ? and r.sh = ?";
            oParams.SetInt(0, "", p);
            oParams.SetInt(1, "", sh);
            using (IESRecordset rds = m_oDba.ExecQuery(sSQL, oParams))
            {
                if (!rds.eof)
                {
                    iCellFirstR = rds.get_fieldsInt(0);
                    iCellLastR = rds.get_fieldsInt(1);
                }
            }
            oParams.Clear();
            // Copies every cell whose top-left row is on this page. Its top comes from the row and
            // its left from the column. Its height is summed over its rows on this page only, and
            // its width over its columns.
            sSQL = "insert into __cell(p,sh,r,c,rInPage,v,txt,fId,merged,styleId,printExp,top,left,height,width)select ?,?,r.r,col.c,r.rInPage,c.v, ";
            sSQL += " c.txt,c.fId,c.merged,c.styleId,c.printExp,r.top,col.left,(select sum(height) from __row h where h.p = ? and c.sh=h.sh and c.r1 <= h.r and h.r <= c.r2) ";
            sSQL += " ,(select sum(width) from _col w where w.sh = ? and c.sh = w.sh and c.c1 <= w.c and w.c <= c.c2) ";
            sSQL += " from _cell c ,__row r,_col col where c.sh = r.sh and c.r1 = r.r and r.p = ? and c.sh = col.sh and c.c1 = col.c and col.sh = ? ";
            oParams.SetInt(0, "", p);
            oParams.SetInt(1, "", sh);
            oParams.SetInt(2, "", p);
            oParams.SetInt(3, "", sh);
            oParams.SetInt(4, "", p);
            oParams.SetInt(5, "", sh);
            m_oDba.ExecSql(ref sSQL, oParams);

            //添加不完整的部分
            oParams.Clear();
            // Cells that began above this page's first row but reach into it are copied again at
            // that first row with isCopy = 1. Their heightAll holds the full height across all
            // pages. insert or ignore leaves out rows that the table's constraints reject.
            sSQL = "insert or ignore into __cell (p,sh,r,c,rInPage,v,txt,fId,merged,styleId,printExp,top,left,height,width,isCopy,heightAll)select ?,?,r1.r,col.c,r1.rInPage,c.v,c.txt,";
            sSQL += "c.fId,c.merged,c.styleId,c.printExp,r1.top,col.left,(select sum(height) from __row h where h.p = ? and c.sh = h.sh and c.r1 <= h.r and h.r<=c.r2),";
            sSQL += " (select sum(width) from _col w where w.sh = ? and c.sh = w.sh and c.c1 <= w.c and w.c <= c.c2 ),";
            sSQL += "1,(select sum(height) from __row h where h.sh = ? and c.sh = h.sh and c.r1 <= h.r and h.r <= c.r2) ";
            sSQL += " from _cell c,__row r1,_col col where c.sh = r1.sh and c.r1 < ? and ? <=c.r2 and r1.r = ? ";
            sSQL += " and c.sh = col.sh and c.c1 = col.c and col.sh = ? ";
            oParams.SetInt(0, "", p);
            oParams.SetInt(1, "", sh);
            oParams.SetInt(2, "", p);
            oParams.SetInt(3, "", sh);
            oParams.SetInt(4, "", sh);
            oParams.SetInt(5, "", iCellFirstR);
            oParams.SetInt(6, "", iCellFirstR);
            oParams.SetInt(7, "", iCellFirstR);
            oParams.SetInt(8, "", sh);


            m_oDba.ExecSql(ref sSQL, oParams);

            // When no unplaced body or report footer row remains, the sheet is finished regardless of the cut.
            int iCount = 0;
            oParams.Clear();
            sSQL = "select count(*) from _row where sh = ? and _p is null and section in (?,?)";
            oParams.SetInt(0, "", sh);
            oParams.SetInt(1, "", 0);
            oParams.SetInt(2, "", -2);
            using (IESRecordset rds = m_oDba.ExecQuery(sSQL, oParams))
                iCount = rds.get_fieldsInt(0);
            if (iCount == 0)
                return false;
            // A true return tells the caller loop to fill another page. That only happens when the
            // body or report footer was cut at iPageHeightR and unused body or report footer rows remain.
            if (iPageHeightR > 0)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Inserts one filler row before the section given by insertBefore, so that section sits at
        /// the bottom of the page. The filler height is the remaining space, less body rows already
        /// on the page for the page footer, and less the whole report footer when rptFooterFixed is
        /// true. Nothing is added when that report footer is empty or no space is left.
        /// </summary>
        private void MakeBook_fixedFooter_(int sh, int p, double fUsedHeight, int iLastRows, bool rptFooterFixed, esPageSection insertBefore)
        {
            string sSQL = "";
            double dTmp = 0;
            double dMixRow = 0;
            cESParams oParams = new cESParams();

            dTmp = fUsedHeight;

            if (insertBefore == esPageSection.PageFooter)
            {
                sSQL = " select sum(r1.height) from __row r1,_row r0 where r1.sh = ? and r1.p = ? and r1.sh=r0.sh and r1.r = r0.r and r0.section = ? ";
                oParams.SetInt(0, "", sh);
                oParams.SetInt(1, "", p);
                oParams.SetInt(2, "", 0);
                using (IESRecordset rds = m_oDba.ExecQuery(sSQL, oParams))
                    dTmp -= rds.get_fieldsDouble(0);
            }
            //比如报表此时在填报表的是
            if (rptFooterFixed)
            {
                oParams.Clear();
                sSQL = "select ifnull(sum(r0.height),0) from _row r0 where r0.sh = ? and section = ? ";
                oParams.SetInt(0, "", sh);
                oParams.SetInt(1, "", -2);
                using (IESRecordset rds = m_oDba.ExecQuery(sSQL, oParams))
                {
                    if (rds.get_fieldsInt(0) == 0)
                        return;
                    else
                        dTmp -= rds.get_fieldsInt(0);
                }
            }
            if (dTmp <= 0)
                return;
            oParams.Clear();
            // The filler's row number is the section's first row less 0.01 per page number, so it
            // sorts just before the section and differs on each page. Example: a section starting
            // at row 40 on page 3 gives 39.97. The enum's integer value is used as the section
            // number.
            sSQL = " select r - 0.01 * ? from _row where sh = ? and section = ? limit 1 ";
            oParams.SetInt(0, "", p);
            oParams.SetInt(1, "", sh);
            oParams.SetInt(2, "", (int)insertBefore);
            using (IESRecordset rds = m_oDba.ExecQuery(sSQL, oParams))
                dMixRow = rds.get_fieldsDouble(0);
            //内存表和数据表都要添加一行
            oParams.Clear();
            // The filler also goes into _row, so the marking step in MakeBook_PopulatePage assigns
            // it to this page like any other row.
            sSQL = " insert into _row(r,sh,height)values(?,?,?) ";
            oParams.SetDouble(0, "", dMixRow);
            oParams.SetInt(1, "", sh);
            oParams.SetDouble(2, "", dTmp);
            m_oDba.ExecSql(ref sSQL, oParams);
            oParams.Clear();
            sSQL = "insert into __row ( p,r,sh,height,rInPage)values(?,?,?,?,?)";
            oParams.SetInt(0, "", p);
            oParams.SetDouble(1, "", dMixRow);
            oParams.SetInt(2, "", sh);
            oParams.SetDouble(3, "", dTmp);
            oParams.SetInt(4, "", iLastRows);
            m_oDba.ExecSql(ref sSQL, oParams);
        }

        /// <summary>
        /// Turns the stored row count into the row's position within the page; with ids numbered
        /// consecutively, the first row of the page gets 1. Each row's top is then the top margin
        /// plus the heights of the rows before it on the same page.
        /// </summary>
        private bool MakeBook_SetTop(int p, double marginTop, int sh)
        {
            cESParams oParams = new cESParams();
            string sSQL = "update __row set rInPage = id - rInPage where p = ? and sh = ? ";
            oParams.SetInt(0, "", p);
            oParams.SetInt(1, "", sh);
            m_oDba.ExecSql(ref sSQL, oParams);

            sSQL = "update __row set top = (select ? + ifnull(sum(height),0) from __row r where r.sh = ? and r.p = ? and r.rInPage <__row.rInPage)";
            sSQL += " where __row.p = ? and __row.sh = ? ";
            oParams.Clear();
            oParams.SetDouble(0, "", marginTop);
            oParams.SetInt(1, "", sh);
            oParams.SetInt(2, "", p);
            oParams.SetInt(3, "", p);
            oParams.SetInt(4, "", sh);
            m_oDba.ExecSql(ref sSQL, oParams);
            return true;
        }

        /// <summary>
        /// Places shapes on pages. A shape whose top and bottom rows fall on the same page is
        /// inserted once, offset by that row's top and its column's left. A shape spanning exactly
        /// two consecutive pages is cut into two image pieces. Shapes spanning more pages, or whose
        /// rows were not placed, are not inserted.
        /// </summary>
        private void ComputePrinterShape()
        {
            string sSQL = "";
            int iP1, iP2, iR2;
            double dWidth = 0, dHeight1 = 0, dHeight2 = 0, dTop1 = 0;
            cESParams oParams = new cESParams();
            StringBuilder sb = new StringBuilder();

            //会跨页的shape，会分页

            sb.Append(" insert into __shape(page,top,left,width,height,zorder,src) ");
            sb.Append(" select r1.p,r1.top + _shape.Top,_col.left + _shape.left,_shape.width,_shape.height,_shape.zorder,_shape.src ");
            sb.Append(" from _shape,__row r1,__row r2,_col where ");
            sb.Append(" _shape.sheet = r1.sh and _shape.topleftcellrow = r1.r and ");
            sb.Append(" _shape.sheet = r2.sh and _shape.bottomrightcellrow = r2.r and ");
            sb.Append(" r1.p = r2.p and ");
            sb.Append(" _shape.sheet = _col.sh and _shape.topleftcellcol = _col.c ");
            sSQL = sb.ToString();
            m_oDba.ExecSql(ref sSQL);
            sb.Length = 0;
            sb.Append(" SELECT _Shape.Sheet,_Shape.TopLeftCellRow,_Shape.TopLeftCellCol,_Shape.BottomRightCellRow,_Shape.Top as sTop,_Shape.Left as sLeft,_Shape.Width,_Shape.Height,_Shape.Zorder ,_Shape.src, ");
            sb.Append(" r1.Top as rTop ,r1.p as pTop,r2.p as pBottom , ");
            sb.Append(" _col.left as cleft ");
            sb.Append(" FROM _Shape,__row r1,__row r2 ,_col WHERE  ");
            sb.Append(" _Shape.Sheet = r1.sh and _Shape.TopLeftCellRow = r1.r and ");
            sb.Append(" _Shape.Sheet = r2.sh and _Shape.BottomRightCellRow = r2.r and ");
            sb.Append(" r1.p <> r2.p and  ");
            sb.Append(" _Shape.Sheet = _col.sh and _Shape.TopLeftCellCol= _col.c ");

            sSQL = sb.ToString();
            using (IESRecordset rds = m_oDba.ExecQuery(sSQL))
                while (!rds.eof)
                {
                    iP1 = rds.get_fieldsInt("pTop");
                    iP2 = rds.get_fieldsInt("pBottom");
                    if (iP1 + 1 != iP2)
                    //就是本身就小于一页的shape
                    {
                        rds.MoveNext();
                        continue;
                    }
                    //需要将此shape拆到两页上去
                    sSQL = " select * from __row  where sh = ? and p = ? order by rInpage desc limit 1 ";
                    oParams.Clear();
                    oParams.SetInt(0, "", rds.get_fieldsInt("sheet"));
                    oParams.SetInt(1, "", iP1);
                    using (IESRecordset rds1 = m_oDba.ExecQuery(sSQL, oParams))
                    {
                        iR2 = rds1.get_fieldsInt("r");
                        if ((rds.get_fieldsInt("topleftcellrow") >= iR2) || (iR2 >= rds.get_fieldsInt("bottomrightcellrow")))
                        //此页的最后一行在shape之外
                        {
                            rds.MoveNext();
                            continue;
                        }
                        dWidth = rds.get_fieldsDouble("Width");
                        dHeight1 = rds.get_fieldsDouble("Height");
                        // dHeight2 is the part on the upper page, from the shape's top on that
                        // page to the bottom of its last row; dHeight1 is the remainder. Example:
                        // a height of 200, a shape top at 500 and a last row ending at 580 give 80
                        // and 120.
                        dHeight2 = (rds1.get_fieldsDouble("top") + rds1.get_fieldsDouble("height")) - (rds.get_fieldsDouble("sTop") + rds.get_fieldsDouble("rTop"));
                        dHeight1 = dHeight1 - dHeight2;
                        dTop1 = rds1.get_fieldsDouble("top");
                    }
                    string sTop = "";
                    string sBottom = "";
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The stored image is base64. Each piece is cut in proportion to the two
                        // heights and encoded again as base64 PNG. A shape without src still gets
                        // its pieces inserted, with empty src.
                        string sSource = rds.get_fieldsText("src");
                        if (!string.IsNullOrEmpty(sSource))
                        {
                            byte[] bitsArray = Convert.FromBase64String(sSource);
                            ms.Write(bitsArray, 0, bitsArray.Length);
                            using (System.Drawing.Bitmap bp = new System.Drawing.Bitmap(ms))
                            {
                                if (dHeight2 > 0)
                                    sTop = CreateNewEmfShape(bp, 0, 0, dWidth, dHeight2, dWidth, dHeight1 + dHeight2);
                                if (dHeight1 > 0)
                                    sBottom = CreateNewEmfShape(bp, 0, dHeight2, dWidth, dHeight1, dWidth, dHeight1 + dHeight2);
                            }
                        }

                    }

                    sSQL = " insert into __Shape(Page,Top,Left,Height,Width,Zorder,src)values(?,?,?,?,?,?,?) ";
                    if (dHeight2 > 0)
                    {
                        oParams.Clear();
                        oParams.SetInt(0, "", iP1);
                        oParams.SetDouble(1, "", rds.get_fieldsDouble("sTop") + rds.get_fieldsDouble("rTop"));
                        oParams.SetDouble(2, "", rds.get_fieldsDouble("sLeft") + rds.get_fieldsDouble("cLeft"));
                        oParams.SetDouble(3, "", dHeight2);
                        oParams.SetDouble(4, "", dWidth);
                        oParams.SetInt(5, "", rds.get_fieldsInt("Zorder"));
                        oParams.SetText(6, "", sTop);
                        m_oDba.ExecSql(ref sSQL, oParams);

                    }
                    // The lower piece goes on the next page, at the top value of the upper page's
                    // last row.
                    if (dHeight1 > 0)
                    {
                        oParams.Clear();
                        oParams.SetInt(0, "", iP2);
                        oParams.SetDouble(1, "", dTop1);
                        oParams.SetDouble(2, "", rds.get_fieldsDouble("sLeft") + rds.get_fieldsDouble("cLeft"));
                        oParams.SetDouble(3, "", dHeight1);
                        oParams.SetDouble(4, "", dWidth);
                        oParams.SetInt(5, "", rds.get_fieldsInt("Zorder"));
                        oParams.SetText(6, "", sBottom);
                        m_oDba.ExecSql(ref sSQL, oParams);
                    }
                    rds.MoveNext();
                }
        }
        /// <summary>
        /// 切割图形并创建新的图元文件的图形
        /// </summary>
        /// <param name="hSourceBitmap"></param>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        private int CreateNewEmfShape(int hSourceBitmap, double left, double top, double width, double height, double sourceW, double sourceH)
        {

            double h = height / sourceH;
            double t = top / sourceH;
            double w = width / sourceW;
            double l = left / sourceW;
            Bitmap backgroundImage = Bitmap.FromHbitmap(new IntPtr(hSourceBitmap));
            RectangleF rect = new RectangleF(new PointF((float)(l * backgroundImage.Width), (float)(t * backgroundImage.Height)), new SizeF((float)(w * backgroundImage.Width), (float)(h * backgroundImage.Height)));
            Metafile mf = new Metafile(new IntPtr(hSourceBitmap), rect, MetafileFrameUnit.GdiCompatible);
            return ((Metafile)mf.Clone()).GetHenhmetafile().ToInt32();
        }
        /// <summary>
        /// 切割图形并创建新的图元文件的图形
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        private string CreateNewEmfShape(Bitmap bitmap, double left, double top, double width, double height, double sourceW, double sourceH)
        {

            // Crops a region given in shape units into a new bitmap by scaling the fractions to
            // the image's pixel size, then returns it as base64 PNG. Example: a 400-pixel-high
            // image with sourceH 200, top 80 and height 120 gives t 0.4 and h 0.6. That yields a
            // 240-pixel bitmap with the source drawn 160 pixels up.
            double h = height / sourceH;
            double t = top / sourceH;
            double w = width / sourceW;
            double l = left / sourceW;
            using (Bitmap bmp = new Bitmap((int)(w * bitmap.Width), (int)(h * bitmap.Height)))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.DrawImage(bitmap, -(float)(l * bitmap.Width), -(float)(t * bitmap.Height), bitmap.Width, bitmap.Height);
                g.Flush();
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }
    }
}
