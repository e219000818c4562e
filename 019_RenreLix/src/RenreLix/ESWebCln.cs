/*
 * Fills an Excel template with dataset values described by two XML specifications and saves the
 * result under a server directory. ExcelOption loads the template as an HSSF or XSSF workbook and
 * keeps the record spec (rc/d, values) and template spec (tp/ts, cell positions) in shared fields.
 * ExpandTables then inserts rows or columns for every row-wise, column-wise and cross table, and
 * FlushTableRange rewrites the coordinates in m_oTs so later lookups see the shifted positions.
 * SetData runs twice, first writing values and merging cells, then with m_bDealPic set, only
 * placing pictures. Last come an optional sheet background picture and protection, and Save writes
 * the file, patching styles.xml when needed.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using NPOI.HSSF.Model;
using NPOI.HSSF.Record;
using NPOI.HSSF.UserModel;
using NPOI.OpenXmlFormats.Dml;
using NPOI.OpenXmlFormats.Dml.Diagram;
using NPOI.OpenXmlFormats.Spreadsheet;
using NPOI.POIFS.FileSystem;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using ICSharpCode.SharpZipLib.Zip;
using RenreLix.Public;
using System.Collections.Generic;
using System.Linq;
using NPOI.HSSF.Util;
using NPOI.XWPF.UserModel;
using System.Drawing;
using NPOI.OpenXmlFormats;
using System.Text.RegularExpressions;
using NPOI.HPSF;
using System.Reflection;
using NPOI.OpenXml4Net.OPC;

namespace RenreLix
{
    public class ESWebCln : Base
    {
        /// <summary>
        /// Sheet size limits per file format; CanInsertRC picks the 2003 pair when the template
        /// extension is an Excel 2003 one and the 2007 pair otherwise, and refuses an insertion
        /// that would push the used rows or columns past them.
        /// </summary>
        const int cstMaxRow2003 = 65536;
        const int cstMaxCol2003 = 256;
        const int cstMaxRow2007 = 1048576;
        const int cstMaxCol2007 = 16384;
        /// <summary>
        /// Workbook opened by ExcelOption and used by every method here; it is closed in
        /// ExcelOption's finally block, so no method may use it after ExcelOption returns.
        /// </summary>
        NPOI.SS.UserModel.IWorkbook m_oBook;
        /// <summary>
        /// The rc/d element of the record spec: one t child per dataset, with an i attribute,
        /// record counts (rn, or rn1 and rn2 for cross tables) and r children holding f fields with
        /// i, v and txt attributes.
        /// </summary>
        private XmlElement m_oDs;
        /// <summary>
        /// m_oTs is the tp/ts element of the template spec: one t per table with s, sh, r1, c1, r2,
        /// c2 and f children per field, all 1-based; FlushTableRange edits these attributes in
        /// place after each insertion. m_oSTS holds tp/WebContent/sts.
        /// </summary>
        private XmlElement m_oTs, m_oSTS;
        private string m_sExt;    // m_sPath 的扩展名
        private string m_sPath;   // 服务端的路径
        /// <summary>
        /// False during the first SetData pass and true during the second; ProcOneCell_ uses it to
        /// write only non-picture cells or only picture cells, and SetData_n and SetData_nx skip
        /// merging while it is true.
        /// </summary>
        private bool m_bDealPic;  // 是否处理图片

        /// <summary>
        /// Entry point: loads the template tmpFile, fills it from rcSpec and tpSpec, optionally
        /// protects each sheet with pwd and adds waterMarkPic as a sheet background, then saves it
        /// as fileName plus the template's extension under path. It returns nothing; failures are
        /// reported through SetErr, either by code from the called methods or from the exception
        /// caught at the end.
        /// </summary>
        public void ExcelOption(string tmpFile, string path, string fileName, string tpSpec, string rcSpec, string pwd = "", bool selLockedCell = false, string waterMarkPic = "")
        {
            try
            {
                this.m_sPath = path;
                string rcspec = rcSpec;
                string tpspec = tpSpec;
                // An empty template spec reports error code 1 and returns before any file is
                // opened, so m_oBook stays null and the finally block has nothing to close.
                if (String.IsNullOrEmpty(tpspec))
                {
                    this.SetErr(1, ResourceExternal1.LoadResString(1, "请检查服务端和客户端的 capicom.dll 文件版本是否正确，该文件需为 2.1.0.0 及以上。"));
                    return;
                }
                // The extension is kept in m_sExt because Save appends it to the output name and
                // the format checks in CanInsertRC and ProcOneCell_Url rely on it.
                this.m_sExt = Pubfunc.GetFileExt(tmpFile);
                FileStream fsr = new FileStream(tmpFile, FileMode.Open, FileAccess.Read);
                // A 2003 extension is tried as HSSF first; if that parse throws, the file is
                // opened again and read as XSSF, so an .xls-named file with OOXML content still
                // loads.
                if (Pubfunc.IsExcel2003(m_sExt))
                {
                    try
                    {
                        this.m_oBook = new HSSFWorkbook(fsr);
                    }
                    catch
                    {
                        // A fresh stream is opened because the failed HSSF attempt has already
                        // read from the first one.
                        fsr = new FileStream(tmpFile, FileMode.Open, FileAccess.Read);
                        this.m_oBook = new XSSFWorkbook(fsr, false);
                    }
                }
                else
                {
                    this.m_oBook = new XSSFWorkbook(fsr, false);
                }
                fsr.Close();
                #region 解析rcspec
                // One XmlDocument serves both specs; m_oDs is taken before the second LoadXml, and
                // the element keeps its own child nodes, which is all the later XPath queries on
                // it use.
                XmlDocument odoc = new XmlDocument();
                odoc.LoadXml(rcspec);
                this.m_oDs = (XmlElement)odoc.SelectSingleNode("rc/d");
                #endregion
                #region 解析tpSpec
                odoc.LoadXml(tpspec);
                this.m_oTs = (XmlElement)odoc.SelectSingleNode("tp/ts");
                this.m_oSTS = (XmlElement)odoc.SelectSingleNode("tp/WebContent/sts");
                #endregion
                // Expansion must finish before any value is written, because inserting rows or
                // columns moves cells and FlushTableRange changes the coordinates that the SetData
                // passes read from m_oTs.
                ExpandTables();
                m_bDealPic = false;
                // A false result ends ExcelOption without saving; the error has already been set
                // by the failing step.
                if (!this.SetData(rcspec, tpspec))
                {
                    return;
                }
                #region 处理图片
                // Second pass for pictures only. For row-wise and column-wise tables, ExpandTables
                // already widened r2 or c2 in m_oTs, so the insert count recomputed in SetData_n
                // is no longer positive and nothing is inserted twice.
                m_bDealPic = true;
                if (!this.SetData(rcspec, tpspec))
                {
                    return;
                }
                #endregion
                // The background picture is applied only to XSSF workbooks and only when the given
                // file exists; its bytes are added once to the workbook as a PNG picture and
                // shared by all sheets.
                if (this.m_oBook is NPOI.XSSF.UserModel.XSSFWorkbook && File.Exists(waterMarkPic))
                {
                    byte[] bytes;
                    int idx;
                    using (System.IO.FileStream f = new FileStream(waterMarkPic, FileMode.Open))
                    {
                        bytes = new byte[f.Length];
                        f.Read(bytes, 0, bytes.Length);
                        f.Close();
                    }
                    idx = m_oBook.AddPicture(bytes, NPOI.SS.UserModel.PictureType.PNG);
                    XSSFPictureData pptd = (XSSFPictureData)m_oBook.GetAllPictures()[idx];
                    XSSFSheet it;
                    string relId = "";
                    for (int i = 0; i < this.m_oBook.NumberOfSheets; i++)
                    {
                        it = (XSSFSheet)m_oBook.GetSheetAt(i);
                        // Each sheet needs its own relationship to the shared picture part, using
                        // the standard OOXML image relationship type; the returned Id is what
                        // AddWaterMarking writes into the sheet's background picture element.
                        relId = it.GetPackagePart().AddRelationship(pptd.GetPackagePart().PartName, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image").Id;
                        AddWaterMarking(it, relId);
                    }
                }

                for (int i = 0; i < m_oBook.NumberOfSheets; i++)
                {
                    NPOI.SS.UserModel.ISheet sh = m_oBook.GetSheetAt(i);
                    // The flag ends up true on every sheet, so spreadsheet applications
                    // recalculate formulas on open, including those whose references were moved
                    // during row and column insertion.
                    sh.ForceFormulaRecalculation = false;
                    sh.ForceFormulaRecalculation = true;
                    if (!String.IsNullOrEmpty(pwd))
                    {
                        // Protection is applied only for a non-empty password; an empty pwd leaves
                        // each sheet's protection as the template had it.
                        sh.ProtectSheet(pwd);
                    }
                    // With selLockedCell false, protected XSSF sheets get selectLockedCells set to
                    // true, which in the OOXML schema forbids selecting locked cells; HSSF sheets
                    // are not changed here.
                    if (!selLockedCell && sh.Protect && sh is NPOI.XSSF.UserModel.XSSFSheet)
                    {
                        setSelLockedCell((XSSFSheet)sh);
                    }
                }
                // Save does nothing when path or fileName is empty, so the method can fill the
                // workbook without writing a file.
                this.Save(fileName);
            }
            catch (Exception ex)
            {
                // Every exception from loading, filling or saving ends here and is handed to
                // SetErr; nothing is rethrown to the caller.
                SetErr(ex);
            }
            finally
            {
                if (this.m_oBook != null)
                {
                    this.m_oBook.Close();
                }
            }
        }

        /// <summary>
        /// Sets the sheet background picture of an XSSF sheet to the image relationship relaId. It
        /// reaches the underlying CT_Worksheet through the non-public GetCTWorksheet method by
        /// reflection; if that method is absent or any step throws, the exception is swallowed and
        /// the sheet simply gets no background.
        /// </summary>
        private void AddWaterMarking(XSSFSheet sheet, string relaId)
        {
            try
            {
                var m = sheet.GetType().GetMethod("GetCTWorksheet", BindingFlags.Instance | BindingFlags.NonPublic);
                var ws = (CT_Worksheet)m.Invoke(sheet, null);
                CT_SheetBackgroundPicture pic = new CT_SheetBackgroundPicture();
                pic.id = relaId;
                ws.picture = pic;
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Sets selectLockedCells on the sheet protection element of an XSSF sheet, again reaching
        /// CT_Worksheet by reflection. ExcelOption calls it only for sheets whose Protect flag is
        /// true; any exception, such as a missing method or protection element, is swallowed and
        /// the sheet is left as it was.
        /// </summary>
        public void setSelLockedCell(XSSFSheet sheet)
        {
            try
            {
                var m = sheet.GetType().GetMethod("GetCTWorksheet", BindingFlags.Instance | BindingFlags.NonPublic);
                var ws = (CT_Worksheet)m.Invoke(sheet, null);
                ws.sheetProtection.selectLockedCells = true;
            }
            catch (System.Exception)
            {

            }
        }
        /// <summary>
        /// Writes m_oBook to m_sPath as fileName plus m_sExt. The workbook is first written to
        /// memory so that, for XSSF books with a font whose Charset is 0, the styles.xml entry
        /// inside the zip can be rewritten by RepairXml before the bytes go to disk. An existing
        /// file with the same name is deleted first.
        /// </summary>
        private void Save(string fileName)
        {
            // 如果路径或文件名为空，就不写文件
            if (string.IsNullOrEmpty(this.m_sPath) || string.IsNullOrEmpty(fileName))
            {
                return;
            }
            // Characters listed in the filter are removed from the name, so for example a name
            // "a/b:c" becomes "abc" before the length check.
            fileName = Pubfunc.pureString(fileName, "\\/:*?\"\"<>|[]"); //去除名称中不合法字符
            if (fileName.Length > 210) //因为在Linux上编辑处理会生成其它文件名，如 test~123456
                fileName = fileName.Substring(0, 210); //避免超长导致写文件不成功
            // The extension comes from the template file, so the output keeps its format even if
            // ExcelOption fell back to XSSF for an .xls name.
            string filePath = Pubfunc.FileSpec(this.m_sPath, fileName + this.m_sExt);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            // Only XSSF workbooks are scanned; the first font with Charset 0 is enough to trigger
            // the styles.xml rewrite.
            bool hasChineseFont = false;
            if (this.m_oBook is NPOI.XSSF.UserModel.XSSFWorkbook)
            {
                for (short i = 0; i < this.m_oBook.NumberOfFonts; i++)
                {
                    if (this.m_oBook.GetFontAt(i).Charset == 0)
                    {
                        hasChineseFont = true;
                        break;
                    }
                }
            }

            MemoryStream mem = new MemoryStream();
            // The true argument keeps mem open after writing so its bytes can still be read and
            // patched below.
            m_oBook.Write(mem, true);
            if (hasChineseFont)
            {
                // The in-memory package is edited as a zip: the old styles.xml entry is deleted
                // and a new one with the repaired XML is added in one BeginUpdate/CommitUpdate
                // pair, and the bytes written to the file are taken from mem after this update.
                ZipFile zf = new ZipFile(mem);
                ZipEntry ze = zf.GetEntry("xl/styles.xml");
                string stylesXml = RepairXml(zf, ze);
                zf.BeginUpdate();
                zf.Delete(ze);
                zf.Add(new StringDataSource(stylesXml), "xl/styles.xml");
                zf.CommitUpdate();
                zf.Close();
            }
            // 保存WorkBook
            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                // ToArray returns the full content regardless of the stream position, so no seek
                // back to the start is needed.
                byte[] bytes = mem.ToArray();
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush();
                fs.Close();
            }

            mem.Close();
            mem.Dispose();
        }

        /// <summary>
        /// Reads one zip entry as UTF-8 XML and returns it with every font's charset element
        /// carrying a val attribute. The default namespace is bound to the prefix d because XPath
        /// 1.0 cannot match elements in a default namespace without a prefix. A charset element
        /// without val gets val="0"; for example &lt;charset/&gt; becomes &lt;charset val="0"/&gt;,
        /// while existing values are left unchanged.
        /// </summary>
        private static string RepairXml(ZipFile zip, ZipEntry ze)
        {
            Stream stream = zip.GetInputStream(ze);
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            string xmlStr = reader.ReadToEnd();
            reader.Close();
            stream.Close();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlStr);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("d", xmlDoc.DocumentElement.NamespaceURI);
            foreach (XmlElement it in xmlDoc.SelectNodes("d:styleSheet/d:fonts/d:font/d:charset", nsmgr))
            {
                if (!it.HasAttribute("val"))
                {
                    it.SetAttribute("val", "0");
                }
            }
            return xmlDoc.OuterXml;
        }
        /// <summary>
        /// 扩展表格
        /// </summary>
        private void ExpandTables()
        {
            // 遍历所有数据集
            int fullStyle, dtId, rn, cn, shIdx, r1, c1, r2, c2;
            // Each dataset in the record spec is matched to its table by its i attribute; datasets
            // with no table in m_oTs are skipped because GetTableDefined returns false.
            dtId = fullStyle = rn = cn = shIdx = r1 = c1 = r2 = c2 = 0;
            foreach (XmlElement node in m_oDs.SelectNodes("t"))
            {
                dtId = int.Parse(node.GetAttribute("i"));
                if (this.GetTableDefined(dtId, out fullStyle, out rn, out cn, out shIdx, out r1, out c1, out r2, out c2))
                {
                    // Simple tables never grow; row-wise and column-wise tables go to SetData_n
                    // and cross tables to SetData_nx with onlyExpand true, so these calls insert
                    // rows or columns and update m_oTs without writing values.
                    switch ((CESEnum_TabStyle)fullStyle)
                    {
                        case CESEnum_TabStyle.simple:
                            break;
                        case CESEnum_TabStyle.byRow:
                        case CESEnum_TabStyle.byCol:
                            SetData_n(dtId, true);
                            break;
                        case CESEnum_TabStyle.cross:
                            SetData_nx(dtId, true);
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// 将数据集的数据写到sheet
        /// </summary>
        /// <returns></returns>
        private bool SetData(string rcSpec, string tpSpec)
        {
            // 遍历所有数据集
            int fullStyle, dtId, rn, cn, shIdx, r1, c1, r2, c2;
            // Same dataset loop as ExpandTables, but this time values are written; the rcSpec and
            // tpSpec parameters are not read, the data comes from m_oDs and m_oTs.
            dtId = fullStyle = rn = cn = shIdx = r1 = c1 = r2 = c2 = 0;
            foreach (XmlElement node in m_oDs.SelectNodes("t"))
            {
                dtId = int.Parse(node.GetAttribute("i"));
                if (this.GetTableDefined(dtId, out fullStyle, out rn, out cn, out shIdx, out r1, out c1, out r2, out c2))
                {
                    switch ((CESEnum_TabStyle)fullStyle)
                    {
                        case CESEnum_TabStyle.simple:
                            // The first dataset that fails stops the loop and makes SetData return
                            // false, so later datasets are not written and ExcelOption skips
                            // saving.
                            if (!this.SetData_1(dtId))
                            {
                                return false;
                            }
                            break;
                        case CESEnum_TabStyle.byRow:
                        case CESEnum_TabStyle.byCol:
                            if (!this.SetData_n(dtId, false))
                            {
                                return false;
                            }
                            break;
                        case CESEnum_TabStyle.cross:
                            if (!this.SetData_nx(dtId))
                            {
                                return false;
                            }
                            break;
                    }
                }
            }
            return true;
        }
        #region 数据集处理（单列表格）
        /// <summary>
        /// 将单列表格数据集的数据写到sheet
        /// </summary>
        /// <param name="dtId">数据集ID</param>
        private bool SetData_1(int dtId)
        {
            // 获取数据集各字段的值
            XmlNodeList valNodes = m_oDs.SelectNodes(string.Format("t[./@i={0}]/r/f", dtId.ToString()));
            XmlElement node;
            Int32 fldId;
            string val = "";
            string txt = "";
            // 获取数据集所放置的表格ID
            int shId = int.Parse(((XmlElement)m_oTs.SelectSingleNode(string.Format("t[./@i={0}]", dtId.ToString()))).GetAttribute("sh"));
            int sr, sc;
            CESEnum_BaseType bt;
            // The sh attribute is 1-based while GetSheetAt is 0-based, so sh="1" means the first
            // sheet.
            NPOI.SS.UserModel.ISheet sh = m_oBook.GetSheetAt(shId - 1);
            bool isUrl = false;
            // A simple table takes every f under the dataset's r records; empty values are
            // skipped, so the template content of that cell stays.
            foreach (XmlElement it in valNodes)
            {
                fldId = int.Parse(it.GetAttribute("i"));
                val = it.GetAttribute("v");
                // 如果内容为空，则跳过
                if (string.IsNullOrEmpty(val))
                {
                    continue;
                }
                // The field's position is looked up across all tables by field id, so the first
                // t/f with that id in m_oTs decides where the value goes.
                node = (XmlElement)m_oTs.SelectSingleNode(string.Format("t/f[./@i={0}]", fldId.ToString()));
                if (node == null)
                {
                    continue;
                }
                // r2 and c2 are parsed but not used; the parse still throws if either attribute is
                // missing or not numeric, ending the whole ExcelOption call.
                sr = int.Parse(node.GetAttribute("r1"));
                sc = int.Parse(node.GetAttribute("c1"));
                int.Parse(node.GetAttribute("r2"));
                int.Parse(node.GetAttribute("c2"));
                bt = (CESEnum_BaseType)int.Parse(node.GetAttribute("bt"));
                isUrl = int.Parse(node.GetAttribute("isUrl")) == 1;
                txt = it.GetAttribute("txt");
                // Positions in the spec are 1-based and NPOI indexes are 0-based; r1=3, c1=2
                // becomes row index 2, column index 1, which is cell B3.
                ProcOneCell_(sh, sr - 1, sc - 1, val, bt, fldId, isUrl, txt);
            }
            return true;
        }
        #endregion

        #region 数据集处理(多列表格)
        /// <summary>
        /// 将数据集的数据写到sheet
        /// </summary>
        /// <param name="dtId"></param>
        private bool SetData_n(int dtId, bool onlyExpand = false)
        {
            int fullStyle, rn, cn, shIdx, r1, c1, r2, c2;
            fullStyle = rn = cn = shIdx = r1 = c1 = r2 = c2 = 0;
            // A dataset with no table definition makes SetData_n return false, which stops
            // SetData.
            if (this.GetTableDefined(dtId, out fullStyle, out rn, out cn, out shIdx, out r1, out c1, out r2, out c2) == false)
            {
                return false;
            }
            NPOI.SS.UserModel.ISheet sh = m_oBook.GetSheetAt(shIdx - 1);
            XmlElement dNode = (XmlElement)m_oDs.SelectSingleNode(string.Format("t[./@i={0}]", dtId.ToString()));
            //插入数据大小
            int insert = 0;
            //数据集中数据条数
            int recordCount = int.Parse(dNode.GetAttribute("rn"));
            // With no records, nothing is inserted or written and the template rows or columns of
            // the table stay as they are.
            if (recordCount == 0)
            {
                return true;
            }
            int oldNum = 0;
            int start = 0;
            #region 插入行（列）
            // For a row-wise table, oldNum is the template row count and start is the 0-based
            // index of the first table row; InsertRC adds rows after it. Example: r1=5, r2=5,
            // recordCount=4 gives oldNum=1, insert=3, start=4, so rows 6 to 8 (1-based) are added
            // as copies of row 5.
            if (fullStyle == (int)CESEnum_TabStyle.byRow)
            {
                oldNum = r2 - r1 + 1;
                start = r1 - 1;
            }
            else if (fullStyle == (int)CESEnum_TabStyle.byCol)
            {
                oldNum = c2 - c1 + 1;
                start = c2 - 1;
            }
            // When the records fit into the template range, insert is zero or negative and no
            // insertion happens; surplus template rows or columns are left unchanged.
            insert = recordCount - oldNum;
            if (insert > 0) //插入行（列）
            {
                if (!this.InsertRC(dtId, (CESEnum_TabStyle)fullStyle, shIdx - 1, start, insert, r1 - 1, r2 - 1, c1 - 1, c2 - 1))
                {
                    return false;
                }
                // 表格在列方向扩展时，记录公式中的引用也要扩展
                if (fullStyle == (int)CESEnum_TabStyle.byCol)
                {
                    // 遍历所有字段
                    foreach (XmlElement fldNode in m_oTs.SelectSingleNode(String.Format("t[./@i={0}]", dtId.ToString())).ChildNodes)
                    {
                        // Each field of a column-wise table must have a workbook name "_ESF" plus
                        // its id; the trailing absolute reference of that name is moved right by
                        // insert columns, so $A$1:$C$1 with insert=2 becomes $A$1:$E$1.
                        string fid = fldNode.GetAttribute("i");
                        if (!string.IsNullOrEmpty(fid))
                        {
                            var nameStr = "_ESF" + fid;
                            var nm = m_oBook.GetName(nameStr);
                            nm.RefersToFormula = ExpandColRefers(nm.RefersToFormula, insert);
                        }
                    }
                }
            }
            #endregion
            // ExpandTables stops here, after insertion and the m_oTs update; the write passes
            // continue below.
            if (onlyExpand)
            {
                return true;
            }
            int fldId = 0;
            string val = "";
            string txt = "";
            bool isUrl = false;
            XmlElement node = (XmlElement)m_oTs.SelectSingleNode(string.Format("t[./@i={0}]", dtId.ToString()));
            // Values are indexed by "recordNumber_fieldId", using the record's n attribute as
            // written; when the same key appears twice, the first occurrence is kept.
            Dictionary<string, cellV> dVals = new Dictionary<string, cellV>();
            // 这里做升级前兼容计算
            foreach (XmlElement it in dNode.ChildNodes)
            {
                if (it.Name != "r")
                {
                    continue;
                }
                string idx = it.GetAttribute("n");
                foreach (XmlElement fld in it.ChildNodes)
                {
                    if (fld.Name != "f")
                    {
                        continue;
                    }
                    string fi = fld.GetAttribute("i");
                    string key = idx + "_" + fi;
                    cellV v;
                    if (!dVals.ContainsKey(key))
                    {
                        v = new cellV();
                        v.txt = fld.GetAttribute("txt");
                        v.v = fld.GetAttribute("v");
                        dVals.Add(key, v);
                    }
                }
            }
            // Each field element of the table is read with its own r1, c1, r2, c2, bt and isUrl;
            // from here on r1 to c2 hold the field's range rather than the table's.
            foreach (XmlElement it in node)
            {
                fldId = int.Parse(it.GetAttribute("i"));
                r1 = int.Parse(it.GetAttribute("r1"));
                c1 = int.Parse(it.GetAttribute("c1"));
                r2 = int.Parse(it.GetAttribute("r2"));
                c2 = int.Parse(it.GetAttribute("c2"));
                CESEnum_BaseType bt = (CESEnum_BaseType)int.Parse(it.GetAttribute("bt"));
                isUrl = int.Parse(it.GetAttribute("isUrl")) == 1;
                if (fullStyle == (int)CESEnum_TabStyle.byRow)
                {
                    // For row-wise tables the key number is r - start, where start is the table's
                    // first row minus one. Example: table r1=5 gives start=4, so a field at r1=5
                    // reads keys 1_fid to 4_fid for rows 5 to 8 when there are four records.
                    for (int r = r1; r < r1 + recordCount; r++)
                    {
                        string key = string.Format("{0}_{1}", (r - start), fldId);
                        cellV v;
                        if (dVals.TryGetValue(key, out v))
                        {
                            val = v.v;
                            txt = v.txt;
                            if (!string.IsNullOrEmpty(val))
                            {
                                ProcOneCell_(sh, r - 1, c1 - 1, val, bt, fldId, isUrl, txt);
                            }
                        }
                    }
                }
                else if (fullStyle == (int)CESEnum_TabStyle.byCol)
                {
                    // For column-wise tables the key number is counted from the field's own first
                    // column: c1=3 gives key 1 for column C, 2 for column D and so on.
                    for (int c = c1; c < c1 + recordCount; c++)
                    {
                        string key = string.Format("{0}_{1}", (c - c1 + 1), fldId);
                        cellV v;
                        if (dVals.TryGetValue(key, out v))
                        {
                            val = v.v;
                            txt = v.txt;
                            if (!string.IsNullOrEmpty(val))
                            {
                                ProcOneCell_(sh, r1 - 1, c - 1, val, bt, fldId, isUrl, txt);
                            }
                        }
                    }
                }
            }
            // Merging is done on the first pass only, so regions are not added again during the
            // picture pass.
            if (m_bDealPic)  //单独处理图片
            {
                return true;
            }
            // For each field marked merge=1, runs of equal adjacent values in its range are merged
            // by MergeCell; the range comes from GetFldRng and so includes rows or columns added
            // by FlushTableRange.
            int hm = 0, tr1 = 0, tc1 = 0, tr2 = 0, tc2 = 0;
            foreach (XmlElement it in node)
            {
                fldId = int.Parse(it.GetAttribute("i"));
                if (int.Parse(it.GetAttribute("merge")) == 1)
                {
                    if (!this.GetFldRng(fldId, out shIdx, out r1, out c1, out r2, out c2, out hm))
                    {
                        return false;
                    }
                    // A non-zero mergeDependFld names a second field whose values must also be
                    // equal for cells to merge; with zero, tr1 to tc2 stay 0 and are ignored by
                    // MergeCell.
                    int mdFldId = int.Parse(it.GetAttribute("mergeDependFld"));
                    if (mdFldId != 0)
                    {
                        if (!this.GetFldRng(mdFldId, out shIdx, out tr1, out tc1, out tr2, out tc2, out hm))
                        {
                            return false;
                        }
                    }
                    MergeCell(sh, r1, c1, r2, c2, (CESEnum_TabStyle)fullStyle, mdFldId != 0, tr1, tc1, tr2, tc2);
                }
            }
            return true;
        }

        /// <summary>
        /// Moves the absolute reference at the end of formula right by num columns and returns the
        /// new text; a formula not ending in $LETTERS$DIGITS is returned unchanged. Letters become
        /// a number A=1 to Z=26, AA=27, the offset is added, and the number is turned back into
        /// letters. Example: "Sheet1!$A$1:$C$1" with num=2 yields "Sheet1!$A$1:$E$1".
        /// </summary>
        private string ExpandColRefers(String formula, int num)
        {
            var m = System.Text.RegularExpressions.Regex.Match(formula, @"\$(?<col>[A-Z]*)\$(?<row>\d+)$");
            if (m.Success)
            {
                var col = m.Result("${col}");
                var row = m.Result("${row}");

                var letter = col;
                int digitValue = 0;
                // baseValue is the code just below 'A', so 'A' - baseValue is 1 and 'Z' -
                // baseValue is 26.
                int baseValue = 'A' - 1;
                for (int i = 0; i < letter.Length; i++)
                {
                    digitValue = digitValue * 26 + (letter[i] - baseValue);
                }
                digitValue = digitValue + num;
                letter = "";
                int nextBaseValue = digitValue;
                while (nextBaseValue > 26)
                {
                    // There is no zero digit in column letters, so a remainder of 0 stands for Z:
                    // 52 gives remainder 26 ('Z'), then (52-26)/26=1 ('A'), producing "AZ"; 27
                    // gives remainder 1 ('A') and then 1 ('A'), producing "AA".
                    int reminder = nextBaseValue % 26;
                    if (reminder == 0)
                    {
                        reminder = 26;
                    }
                    nextBaseValue = (nextBaseValue - reminder) / 26;
                    letter = (char)(baseValue + reminder) + letter;
                }

                letter = (char)(baseValue + nextBaseValue) + letter;

                // Every occurrence of the old trailing reference in the formula is replaced, not
                // only the final one.
                return formula.Replace("$" + col + "$" + row, "$" + letter + "$" + row);
            }
            return formula;
        }
        #endregion
        #region 数据集处理(交叉表)

        /// <summary>
        /// Expands and fills a cross table. rn1 and rn2 in the dataset are the needed row and
        /// column counts, compared with the body range of the table's hm=0 field that
        /// GetTableDefined returns. Columns are inserted first and rows second, then values are
        /// written per field by its hm attribute: 1 fills down rows, 2 fills across columns, and 0
        /// places each record at its own x and y.
        /// </summary>
        private bool SetData_nx(int dtId, bool onlyExpand = false)
        {
            int fullStyle, rn, cn, shIdx, r1, c1, r2, c2;
            fullStyle = rn = cn = shIdx = r1 = c1 = r2 = c2 = 0;
            if (this.GetTableDefined(dtId, out fullStyle, out rn, out cn, out shIdx, out r1, out c1, out r2, out c2) == false)
            {
                return false;
            }
            int num_r = 0;
            int num_c = 0;
            int insert_r = 0;
            int insert_c = 0;
            XmlElement dNode = (XmlElement)m_oDs.SelectSingleNode(string.Format("t[./@i={0}]", dtId.ToString()));
            num_r = int.Parse(dNode.GetAttribute("rn1"));
            num_c = int.Parse(dNode.GetAttribute("rn2"));
            // Only when both counts are zero is the table left as is; a zero in one direction
            // still lets the other one grow.
            if (num_r == 0 && num_c == 0)
            {
                return true;
            }
            //行和列插入数据大小
            insert_r = num_r - rn;
            insert_c = num_c - cn;
            int start;
            int tr1, tc1, tr2, tc2, tsh;
            // This overload returns the table element's own range, not the body range, so tr1 to
            // tr2 cover all rows of the table whose cells must get the new columns.
            this.GetTableDefined(dtId, out tsh, out tr1, out tc1, out tr2, out tc2);
            // Because columns are added before rows, the template row copied by the row insertion
            // already contains the new columns, so the new rows get them too.
            if (insert_c > 0) //先插列
            {
                start = c2 - 1;
                if (!this.InsertRC(dtId, CESEnum_TabStyle.byCol, shIdx - 1, start, insert_c, tr1 - 1, tr2 - 1, c1 - 1, c2 - 1))
                {
                    return false;
                }
            }
            if (insert_r > 0) //再插行
            {
                start = r1 - 1;
                // Row insertion copies the first body row (r1-1); the column bounds are unused for
                // this style and passed as 0.
                if (!this.InsertRC(dtId, CESEnum_TabStyle.byRow, shIdx - 1, start, insert_r, r1 - 1, r2 - 1, 0, 0))
                {
                    return false;
                }
            }
            if (onlyExpand)
            {
                return true;
            }
            int fldId = 0;
            string val = "";
            string txt = "";
            int hm, x, y = 0;
            int fr1, fc1;
            CESEnum_BaseType bt;
            NPOI.SS.UserModel.ISheet sh = m_oBook.GetSheetAt(shIdx - 1);
            bool isUrl = false;
            XmlElement node = (XmlElement)m_oTs.SelectSingleNode(string.Format("t[./@i={0}]", dtId.ToString()));
            // Maps each field id to its hm value as a string; a duplicate field id in one table
            // makes Add throw.
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (XmlElement it in node)
            {
                dict.Add(it.GetAttribute("i"), it.GetAttribute("hm"));
            }
            // The value key depends on the field's hm: 1 uses "x_fid", 2 uses "y_fid", 0 uses
            // "x_y_fid". A record x=6, y=3 for field 10 with hm 0 gives "6_3_10". A field missing
            // from the table template makes dict[fid] throw.
            Dictionary<string, cellV> dVals = new Dictionary<string, cellV>();
            // 这里做升级前兼容计算
            foreach (XmlElement it in dNode.ChildNodes)
            {
                if (it.Name != "r")
                {
                    continue;
                }
                string x1 = it.GetAttribute("x");
                string y1 = it.GetAttribute("y");
                foreach (XmlElement fld in it.ChildNodes)
                {
                    if (fld.Name != "f")
                    {
                        continue;
                    }
                    string fid = fld.GetAttribute("i");
                    string key = x1 + "_" + y1 + "_" + fid;
                    if (dict[fid] == "1")
                    {
                        key = x1 + "_" + fid;
                    }
                    if (dict[fid] == "2")
                    {
                        key = y1 + "_" + fid;
                    }
                    cellV v;
                    if (!dVals.ContainsKey(key))
                    {
                        v = new cellV();
                        v.txt = fld.GetAttribute("txt"); ;
                        v.v = fld.GetAttribute("v");
                        dVals.Add(key, v);
                    }
                }
            }
            foreach (XmlElement it in node)
            {
                hm = int.Parse(it.GetAttribute("hm"));
                fldId = int.Parse(it.GetAttribute("i"));
                bt = (CESEnum_BaseType)int.Parse(it.GetAttribute("bt"));
                isUrl = int.Parse(it.GetAttribute("isUrl")) == 1;
                switch (hm)
                {
                    // Fields with hm 1 are filled down num_r rows from the body's first row in the
                    // field's own column; keys use the absolute row number, so r1=5 and num_r=3
                    // read keys 5_fid, 6_fid and 7_fid.
                    case 1:
                        fc1 = int.Parse(it.GetAttribute("c1"));
                        for (int r = r1; r < r1 + num_r; r++)
                        {
                            string key = string.Format("{0}_{1}", r, fldId);
                            cellV v;
                            if (dVals.TryGetValue(key, out v))
                            {
                                val = v.v;
                                txt = v.txt;
                                if (!string.IsNullOrEmpty(val))
                                {
                                    ProcOneCell_(sh, r - 1, fc1 - 1, val, bt, fldId, isUrl, txt);
                                }
                            }
                        }
                        break;
                    // Fields with hm 2 are filled across num_c columns from the body's first
                    // column in the field's own row, keyed by the absolute column number.
                    case 2:
                        fr1 = int.Parse(it.GetAttribute("r1"));
                        for (int c = c1; c < c1 + num_c; c++)
                        {
                            string key = string.Format("{0}_{1}", c, fldId);
                            cellV v;
                            if (dVals.TryGetValue(key, out v))
                            {
                                val = v.v;
                                txt = v.txt;
                                if (!string.IsNullOrEmpty(val))
                                {
                                    ProcOneCell_(sh, fr1 - 1, c - 1, val, bt, fldId, isUrl, txt);
                                }
                            }
                        }
                        break;
                    // Fields with hm 0 take x and y of each record as the 1-based sheet row and
                    // column; x=6, y=3 writes cell C6.
                    case 0:
                        foreach (XmlElement rit in dNode.ChildNodes)
                        {
                            x = int.Parse(rit.GetAttribute("x"));
                            y = int.Parse(rit.GetAttribute("y"));
                            string key = string.Format("{0}_{1}_{2}", x, y, fldId);
                            cellV v;
                            if (dVals.TryGetValue(key, out v))
                            {
                                val = v.v;
                                txt = v.txt;
                                if (!string.IsNullOrEmpty(val))
                                {
                                    ProcOneCell_(sh, x - 1, y - 1, val, bt, fldId, isUrl, txt);
                                }
                            }
                        }
                        break;
                }
            }

            if (m_bDealPic)  //单独处理图片
            {
                return true;
            }
            // Each merge=1 field is merged along one direction: byRow when hm2 is 1, byCol
            // otherwise. hm2 comes from the last GetFldRng call, which is the dependency field's
            // when mergeDependFld is set.
            int mergeFld = 0;
            int mr1 = 0, mc1 = 0, mr2 = 0, mc2 = 0, hm2 = 0;
            foreach (XmlElement it in node)
            {
                fldId = int.Parse(it.GetAttribute("i"));
                if (int.Parse(it.GetAttribute("merge")) == 1)
                {
                    if (!this.GetFldRng(fldId, out shIdx, out r1, out c1, out r2, out c2, out hm2))
                    {
                        return false;
                    }
                    mergeFld = int.Parse(it.GetAttribute("mergeDependFld"));
                    if (mergeFld != 0)
                    {
                        if (!this.GetFldRng(mergeFld, out shIdx, out mr1, out mc1, out mr2, out mc2, out hm2))
                        {
                            return false;
                        }
                    }
                    MergeCell(sh, r1, c1, r2, c2, hm2 == 1 ? CESEnum_TabStyle.byRow : CESEnum_TabStyle.byCol, mergeFld != 0, mr1, mc1, mr2, mc2);
                }
            }
            return true;
        }
        #endregion
        #region 表格插入行（列）
        /// <summary>
        /// Inserts addNum rows or columns after the 0-based row or column start on 0-based sheet
        /// sh, copying the template row or column into the new space, then updates m_oTs through
        /// FlushTableRange. r1 to c2 are the table's 0-based bounds. It returns false with error
        /// code 2 when the sheet would exceed the format's size limit, or false after SetErr when
        /// re-adding merged regions fails.
        /// </summary>
        private bool InsertRC(int dtId, CESEnum_TabStyle style, int sh, int start, int addNum, int r1 = 0, int r2 = 0, int c1 = 0, int c2 = 0)
        {
            NPOI.SS.UserModel.ISheet oSh = m_oBook.GetSheetAt(sh);
            NPOI.SS.UserModel.IRow oRow;
            NPOI.SS.UserModel.ICell orgCell = null;
            NPOI.SS.UserModel.ICell cell = null;
            if (!this.CanInsertRC(oSh, addNum, style, start))
            {
                this.SetErr(2, ResourceExternal1.LoadResString(2, "插入行(列)后超过Excel的最大允许行(列)数。"));
                return false;
            }
            if (style == CESEnum_TabStyle.byRow)
            {
                // The template row is created if absent so its FirstCellNum can be checked when
                // copying.
                NPOI.SS.UserModel.IRow orgRow = oSh.GetRow(start);
                if (orgRow == null) orgRow = oSh.CreateRow(start);
                int mergeCellCount = oSh.NumMergedRegions;
                var mergecells = new List<NPOI.SS.Util.CellRangeAddress>();
                // All merged regions are taken off the sheet before shifting, from the highest
                // index down so each removal leaves the lower indices valid; they are re-added
                // with adjusted rows afterwards.
                for (int idx = mergeCellCount - 1; idx >= 0; idx--)
                {
                    mergecells.Add(oSh.GetMergedRegion(idx));
                    oSh.RemoveMergedRegion(idx);
                }
                // When start+1 lies beyond the last row, the last row is shifted by
                // start+1-LastRowNum so the next ShiftRows call starts at or below LastRowNum;
                // with LastRowNum=4 and start=4 it moves by 1.
                if (start + 1 > oSh.LastRowNum)
                    oSh.ShiftRows(oSh.LastRowNum, oSh.LastRowNum, start + 1 - oSh.LastRowNum, true, false);
                try
                {
                    // Rows from start+1 to the end move down by addNum, keeping row heights, which
                    // leaves addNum empty rows right after the template row.
                    oSh.ShiftRows(start + 1, oSh.LastRowNum, addNum, true, false); ;
                }
                catch
                {
                }
                // Regions starting below the template row move with the shifted rows: with start=4
                // and addNum=3, a region on 0-based rows 6 to 7 is re-added on rows 9 to 10;
                // others are re-added unchanged.
                foreach (var rng in mergecells)
                {
                    if (rng.FirstRow >= start + 1)
                    {
                        rng.FirstRow += addNum;
                        rng.LastRow += addNum;
                    }
                    oSh.AddMergedRegion(rng);
                }

                NPOI.SS.UserModel.IRow newRow = null;
                for (int i = start + 1; i < (start + 1 + addNum); i++)
                {
                    newRow = oSh.GetRow(i);
                    if (oSh.GetRow(i) == null) { oSh.CreateRow(i); newRow = oSh.GetRow(i); }
                    // FirstCellNum is -1 for a row without cells; then no cells or heights are
                    // copied into the new rows.
                    if (newRow != null && orgRow.FirstCellNum != -1)
                    {
                        // The row height is copied only when the template row's first cell does
                        // not wrap text.
                        if (!orgRow.GetCell(orgRow.FirstCellNum).CellStyle.WrapText)
                        {
                            newRow.Height = orgRow.Height; //复制它的行高
                        }
                        for (int j = orgRow.FirstCellNum; j < orgRow.LastCellNum; j++)
                        {
                            orgCell = orgRow.GetCell(j);
                            if (orgCell != null)
                            {
                                cell = newRow.GetCell(j);
                                if (cell == null) cell = newRow.CreateCell(j);
                                // The new cell shares the template cell's style object rather than
                                // getting a copy.
                                cell.CellStyle = orgCell.CellStyle;
                                cell.SetCellType(orgCell.CellType);
                                if (cell.CellType == CellType.Formula)
                                {
                                    // Formulas are copied with their relative row numbers moved by
                                    // the distance from the template row: template index 4 with
                                    // "A5*B5" gives "A7*B7" in new row index 6, while $-prefixed
                                    // parts stay.
                                    cell.SetCellFormula(ExpandFormula(orgCell.CellFormula, i - start, 0));
                                }
                            }
                        }
                    }
                    try
                    {
                        /*
                         * 如果原来的行存在合并的单元格，则复制它的合并单元格到新的一行
                         * 那么 oCell.IsMergedCell() => true 同时 orgRow.GetCell(j) == null
                         */
                        foreach (CellRangeAddress crgA in mergecells)
                        {
                            // Merged regions confined to the template row are repeated on each new
                            // row, covering the same columns.
                            if (crgA.FirstRow == start && crgA.LastRow == start)
                            {
                                oSh.AddMergedRegion(new CellRangeAddress(i, i, crgA.FirstColumn, crgA.LastColumn));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.SetErr(ex);
                        return false;
                    }
                }
                // The table's remaining template rows, now placed after the inserted block, get
                // the template row's height unless the template's first cell wraps text.
                if (orgRow.FirstCellNum == -1 || !orgRow.GetCell(orgRow.FirstCellNum).CellStyle.WrapText)
                {
                    for (int i = start + 1 + addNum; i < (start + 1 + addNum) + (r2 - r1); i++)
                    {
                        newRow = oSh.GetRow(i);
                        if (newRow != null)
                        {
                            newRow.Height = orgRow.Height; //复制它的行高
                        }
                    }
                }
            }
            else if (style == CESEnum_TabStyle.byCol)
            {

                int mergeCellCount = oSh.NumMergedRegions;
                var mergecells = new List<NPOI.SS.Util.CellRangeAddress>();
                for (int idx = mergeCellCount - 1; idx >= 0; idx--)
                {
                    mergecells.Add(oSh.GetMergedRegion(idx));
                    oSh.RemoveMergedRegion(idx);
                }

                int LastCell, MaxLastCell;
                MaxLastCell = 0;
                // In every row, cells right of the table's last column c2 are copied addNum
                // columns to the right, working from the rightmost cell leftwards so no source is
                // overwritten before it is copied, and each vacated cell is recreated empty.
                // Example: c2=3, last cell 6, addNum=2 copies 6 to 8, 5 to 7, 4 to 6.
                for (int rowIndex = oSh.FirstRowNum; rowIndex <= oSh.LastRowNum; ++rowIndex)
                {
                    oRow = oSh.GetRow(rowIndex);
                    // Missing rows are created here, which also ensures ExpandColFormula finds no
                    // null rows in this range.
                    if (oRow == null) oRow = oSh.CreateRow(rowIndex);
                    LastCell = oRow.LastCellNum - 1;
                    MaxLastCell = Math.Max(MaxLastCell, LastCell);
                    for (int i = LastCell; i > c2; i--)
                    {
                        oRow.CopyCell(i, i + addNum);
                        oRow.CreateCell(i);
                    }
                }

                // Merged regions starting right of the template column move right by addNum;
                // others are re-added as they were.
                foreach (var rng in mergecells)
                {
                    if (rng.FirstColumn >= start + 1)
                    {
                        rng.FirstColumn += addNum;
                        rng.LastColumn += addNum;
                    }
                    oSh.AddMergedRegion(rng);
                }
                // Column widths and hidden flags are moved with the cells: a hidden source column
                // is shown again and its target column hidden, otherwise the target takes the
                // source's width.
                for (int i = MaxLastCell; i > c2; i--)
                {
                    if (oSh.IsColumnHidden(i))
                    {
                        oSh.SetColumnHidden(i, false);
                        oSh.SetColumnHidden(i + addNum, true);
                    }
                    else
                    {
                        oSh.SetColumnWidth(i + addNum, oSh.GetColumnWidth(i));
                    }
                }

                // col is start+1 and FormulaCell compares it with 1-based column numbers, so
                // references to the template column itself and every column to its right are moved
                // by addNum.
                ExpandColFormula(oSh, start + 1, addNum);
                // Within the table rows, column start is copied step by step into start+1, start+2
                // and so on with its width; each new formula is shifted one column from the
                // previous one, so with start=3 a formula "D2" becomes "E2" then "F2".
                for (int i = r1; i <= r2; i++)
                {
                    oRow = oSh.GetRow(i);
                    for (int j = 0; j < addNum; j++)
                    {
                        oRow.CopyCell(start + j, start + j + 1);
                        oSh.SetColumnWidth(start + j + 1, oSh.GetColumnWidth(start + j));
                        cell = oRow.GetCell(start + j);
                        if (cell == null) cell = oRow.CreateCell(start + j);
                        orgCell = oRow.GetCell(start + j + 1);
                        if (orgCell == null) orgCell = oRow.CreateCell(start + j + 1);
                        if (orgCell.CellType == CellType.Formula)
                        {
                            orgCell.SetCellFormula(ExpandFormula(cell.CellFormula, 0, 1));

                        }
                    }

                }
            }
            // FlushTableRange takes the sheet and the position as 1-based numbers, so the template
            // row or column is passed as start+1.
            this.FlushTableRange(dtId, style, sh + 1, start + 1, addNum);
            return true;

        }

        /// <summary>
        /// Moves the relative parts of every cell address in formula by offsetX rows and offsetY
        /// columns. Empty input gives an empty string and zero offsets return the text unchanged.
        /// Distinct addresses are mapped first and then replaced in one regex pass, so an address
        /// created by one replacement is not shifted again (A1 becoming A2 is not then moved by a
        /// rule for A2).
        /// </summary>
        private string ExpandFormula(string formula, int offsetX, int offsetY)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return "";
            }
            if (offsetX == 0 && offsetY == 0)
            {
                return formula;
            }
            try
            {
                string[] adresses = this.ExcelAdress(formula);
                if (adresses.Length == 0)
                {
                    return formula;
                }
                string newAdress, cn, rn, num;
                Dictionary<string, string> adressList = new Dictionary<string, string>();
                foreach (string adress in adresses)
                {
                    if (!adressList.ContainsKey(adress))
                    {
                        newAdress = "";
                        cn = "";
                        rn = "";
                        num = "";
                        // Each part keeps its leading $, so an absolute row or column is
                        // recognized by StartsWith("$") and left unchanged; "$A$5" stays "$A$5"
                        // for any offsets.
                        if (m_oRegexLetter.IsMatch(adress))
                        {
                            cn = m_oRegexLetter.Matches(adress)[0].Value;
                        }
                        if (m_oRegexNum.IsMatch(adress))
                        {
                            rn = m_oRegexNum.Matches(adress)[0].Value;
                        }
                        if (!String.IsNullOrEmpty(cn) && !cn.StartsWith("$") && offsetY != 0)
                        {
                            // Column letters are converted through 0-based indexes; "B" with
                            // offsetY=1 becomes "C".
                            cn = NPOI.SS.Util.CellReference.ConvertNumToColString(NPOI.SS.Util.CellReference.ConvertColStringToIndex(cn) + offsetY);
                        }
                        newAdress = cn;
                        if (!String.IsNullOrEmpty(rn) && !rn.StartsWith("$") && offsetX != 0)
                        {
                            rn = (int.Parse(rn) + offsetX).ToString();
                        }
                        newAdress += rn;
                        adressList.Add(adress, newAdress);
                    }
                }
                formula = m_oRegexExcelAddress.Replace(formula, mt => adressList.ContainsKey(mt.Value) ? adressList[mt.Value] : mt.Value);
                return formula;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// The optional $ signs let the address regex match relative, absolute and mixed
        /// references; m_oRegexLetter and m_oRegexNum then split one match into its column and row
        /// parts.
        /// </summary>
        private Regex m_oRegexExcelAddress = new Regex(@"\$?[a-zA-Z]+\$?\d+");
        private Regex m_oRegexLetter = new Regex(@"\$?[a-zA-Z]+");
        private Regex m_oRegexNum = new Regex(@"\$?\d+");
        /// <summary>
        /// Returns every address-like match in formula order, duplicates included, skipping matches
        /// that start with ESF or EST; a defined name such as _ESF12 matches as ESF12 and is
        /// therefore not treated as a cell address.
        /// </summary>
        private string[] ExcelAdress(string str)
        {
            List<string> addresses = new List<string>();
            if (m_oRegexExcelAddress.IsMatch(str))
            {
                foreach (Match res in m_oRegexExcelAddress.Matches(str))
                {
                    if (!res.Value.StartsWith("ESF") && !res.Value.StartsWith("EST"))
                    {
                        addresses.Add(res.Value);
                    }
                }
            }
            return addresses.ToArray();
        }
        /// <summary>
        /// 判断指定的表格是否能插入行（列）
        /// </summary>
        /// <param name="sh">sheet对象</param>
        /// <param name="addNum">插入总数</param>
        /// <param name="style">行式还是列式</param>
        /// <returns>是否能插入</returns>
        private bool CanInsertRC(NPOI.SS.UserModel.ISheet sh, int addNum, CESEnum_TabStyle style, int start)
        {
            // maxRow counts the rows in use; maxCol adds one to LastCellNum of the row at start.
            // For an .xls sheet with LastRowNum=65530, maxRow is 65531, so adding 5 rows is
            // allowed and adding 6 is refused.
            int maxRow = sh.LastRowNum + 1;
            NPOI.SS.UserModel.IRow row = sh.GetRow(start);
            // The row at start is created if missing, so this check may add an empty row to the
            // sheet.
            if (row == null) row = sh.CreateRow(start);
            int maxCol = row.LastCellNum + 1;

            if (Pubfunc.IsExcel2003(m_sExt))
            {
                if (style == CESEnum_TabStyle.byRow)
                {
                    return ((ESWebCln.cstMaxRow2003 >= (maxRow + (int)addNum)) ? true : false);
                }
                else if (style == CESEnum_TabStyle.byCol)
                {
                    return ((ESWebCln.cstMaxCol2003 >= (maxCol + (int)addNum)) ? true : false);
                }
            }
            else
            {
                if (style == CESEnum_TabStyle.byRow)
                {
                    return ((ESWebCln.cstMaxRow2007 >= (maxRow + (int)addNum)) ? true : false);
                }
                else if (style == CESEnum_TabStyle.byCol)
                {
                    return ((ESWebCln.cstMaxCol2007 >= (maxCol + (int)addNum)) ? true : false);
                }
            }
            // Styles other than byRow and byCol are never allowed to insert.
            return false;
        }
        /// <summary>
        /// 修改表格占有的区域
        /// </summary>
        /// <param name="dtID">记录集ID</param>
        /// <param name="style">记录集样式</param>
        /// <param name="shIdx">记录集所在sheet序号</param>
        /// <param name="num">插入的总单元格数</param>
        private void FlushTableRange(int dtId, CESEnum_TabStyle style, int shIdx, int p, int addNum)
        {
            int sR, eR, sC, eC;
            // For row insertion at 1-based row p: if p lies in the table's own rows, its r2 and
            // the r2 of each field except hm 2 fields grow by addNum. Example: r1=5, r2=5, p=5,
            // addNum=3 sets r2 to 8.
            if (style == CESEnum_TabStyle.byRow)
            {
                XmlElement n = (XmlElement)m_oTs.SelectSingleNode(String.Format("t[./@i={0}]", dtId.ToString()));
                if (n != null)
                {
                    eR = int.Parse(n.GetAttribute("r2"));
                    sR = int.Parse(n.GetAttribute("r1"));
                    if (p >= sR && p <= eR)
                    {

                        n.SetAttribute("r2", (eR + addNum).ToString());
                        foreach (XmlElement it in n.ChildNodes)
                        {
                            if (int.Parse(it.GetAttribute("hm")) == 2)
                            {
                                continue;
                            }
                            it.SetAttribute("r2", (eR + addNum).ToString());
                        }
                    }
                }
                #region 刷新所有表格中的行
                // Other tables on the same sheet that span row p grow at their bottom; their
                // fields starting below p move down entirely and fields spanning p grow.
                foreach (XmlElement it in m_oTs.SelectNodes(string.Format("t[@sh='{0}' and ./@i!={1} and @r1<={2} and @r2>={3}]", shIdx.ToString(), dtId.ToString(), p, p)))
                {
                    it.SetAttribute("r2", (int.Parse(it.GetAttribute("r2")) + addNum).ToString());
                    foreach (XmlElement it2 in it.ChildNodes)
                    {
                        if (int.Parse(it2.GetAttribute("r1")) > p)
                        {
                            it2.SetAttribute("r1", (int.Parse(it2.GetAttribute("r1")) + addNum).ToString());
                            it2.SetAttribute("r2", (int.Parse(it2.GetAttribute("r2")) + addNum).ToString());
                        }
                        else if (int.Parse(it2.GetAttribute("r2")) >= p)
                        {
                            it2.SetAttribute("r2", (int.Parse(it2.GetAttribute("r2")) + addNum).ToString());
                        }
                    }
                }
                // Tables on the same sheet starting below row p move down by addNum together with
                // all their fields.
                foreach (XmlElement it in m_oTs.SelectNodes(string.Format("t[@sh='{0}' and ./@i!={1} and @r1>{2}]", shIdx.ToString(), dtId.ToString(), p)))
                {
                    it.SetAttribute("r1", (int.Parse(it.GetAttribute("r1")) + addNum).ToString());
                    it.SetAttribute("r2", (int.Parse(it.GetAttribute("r2")) + addNum).ToString());
                    foreach (XmlElement it2 in it.ChildNodes)
                    {
                        it2.SetAttribute("r1", (int.Parse(it2.GetAttribute("r1")) + addNum).ToString());
                        it2.SetAttribute("r2", (int.Parse(it2.GetAttribute("r2")) + addNum).ToString());
                    }
                }
                #endregion
            }
            else if (style == CESEnum_TabStyle.byCol)
            {
                // For column insertion at 1-based column p, hm 1 fields of the table starting
                // right of p move right, and every other field's c2 is set to the table's new c2.
                XmlElement n = (XmlElement)m_oTs.SelectSingleNode(String.Format("t[./@i={0}]", dtId.ToString()));
                if (n != null)
                {
                    eC = int.Parse(n.GetAttribute("c2"));
                    sC = int.Parse(n.GetAttribute("c1"));
                    if (p >= sC && p <= eC)
                    {
                        n.SetAttribute("c2", (eC + addNum).ToString());
                        foreach (XmlElement it in n.ChildNodes)
                        {
                            //防止待插入之前的 行单元格 被纵向拉长
                            if (int.Parse(it.GetAttribute("hm")) == 1)
                            {
                                if (int.Parse(it.GetAttribute("c1")) > p)
                                {
                                    it.SetAttribute("c1", (int.Parse(it.GetAttribute("c1")) + addNum).ToString());
                                    it.SetAttribute("c2", (int.Parse(it.GetAttribute("c2")) + addNum).ToString());
                                }
                            }
                            if (int.Parse(it.GetAttribute("hm")) == 1)
                            {
                                continue;
                            }
                            it.SetAttribute("c2", (eC + addNum).ToString());
                        }
                    }
                }
                #region 刷新所有表格中的列
                // Other tables spanning column p, with c1 strictly less than p, grow to the right;
                // their fields at or right of p move and fields spanning p grow.
                foreach (XmlElement it in m_oTs.SelectNodes(string.Format("t[@sh='{0}' and ./@i!={1} and @c1<{2} and @c2>={3}]", shIdx.ToString(), dtId.ToString(), p, p)))
                {
                    it.SetAttribute("c2", (int.Parse(it.GetAttribute("c2")) + addNum).ToString());
                    foreach (XmlElement it2 in it.ChildNodes)
                    {
                        if (int.Parse(it2.GetAttribute("c1")) >= p)
                        {
                            it2.SetAttribute("c1", (int.Parse(it2.GetAttribute("c1")) + addNum).ToString());
                            it2.SetAttribute("c2", (int.Parse(it2.GetAttribute("c2")) + addNum).ToString());
                        }
                        else if (int.Parse(it2.GetAttribute("c2")) >= p)
                        {
                            it2.SetAttribute("c2", (int.Parse(it2.GetAttribute("c2")) + addNum).ToString());
                        }
                    }
                }
                // Tables whose first column is at or right of p move right by addNum together with
                // all their fields.
                foreach (XmlElement it in m_oTs.SelectNodes(string.Format("t[@sh='{0}' and ./@i!={1} and @c1>={2}]", shIdx.ToString(), dtId.ToString(), p)))
                {
                    it.SetAttribute("c1", (int.Parse(it.GetAttribute("c1")) + addNum).ToString());
                    it.SetAttribute("c2", (int.Parse(it.GetAttribute("c2")) + addNum).ToString());
                    foreach (XmlElement it2 in it.ChildNodes)
                    {
                        it2.SetAttribute("c1", (int.Parse(it2.GetAttribute("c1")) + addNum).ToString());
                        it2.SetAttribute("c2", (int.Parse(it2.GetAttribute("c2")) + addNum).ToString());
                    }
                }
                #endregion
            }
        }
        #endregion

        #region 相关子函理
        /// <summary>
        /// 获取数据集的定义信息
        /// </summary>
        /// <param name="dtId">数据集ID</param>
        /// <param name="style">样式</param>
        /// <param name="rn">行数</param>
        /// <param name="cn">列数</param>
        /// <param name="shIdx">Sheet的下标</param>
        /// <param name="r1">数据集起始行号</param>
        /// <param name="c1">数据集起始列号</param>
        /// <param name="r2">数据集结束行号</param>
        /// <param name="c2">数据集结束列号</param>
        /// <returns></returns>
        private bool GetTableDefined(int dtId, out int style, out int rn, out int cn, out int shIdx,
                                     out int r1, out int c1, out int r2, out int c2)
        {
            // All outputs are zeroed first, so a false result (no m_oTs or no such table) leaves
            // them at 0.
            XmlElement doc = this.m_oTs;
            style = rn = cn = shIdx = r1 = c1 = r2 = c2 = 0;
            if (doc == null)
            {
                return false;
            }
            XmlElement node = (XmlElement)doc.SelectSingleNode(String.Format("t[./@i={0}]", dtId.ToString()));
            if (node == null)
            {
                return false;
            }
            style = int.Parse(node.GetAttribute("s"));
            r1 = int.Parse(node.GetAttribute("r1"));
            c1 = int.Parse(node.GetAttribute("c1"));
            r2 = int.Parse(node.GetAttribute("r2"));
            c2 = int.Parse(node.GetAttribute("c2"));
            shIdx = int.Parse(node.GetAttribute("sh"));
            // rn and cn count template rows and columns only in the direction the table grows:
            // byRow with r1=5, r2=8 gives rn=4 and cn=0, byCol gives only cn, and simple gives 1
            // and 1.
            if ((CESEnum_TabStyle)style == CESEnum_TabStyle.simple)
            {
                rn = 1;
                cn = 1;
            }
            else if ((CESEnum_TabStyle)style == CESEnum_TabStyle.byRow)
            {
                rn = r2 - r1 + 1;
            }
            else if ((CESEnum_TabStyle)style == CESEnum_TabStyle.byCol)
            {
                cn = c2 - c1 + 1;
            }
            else if ((CESEnum_TabStyle)style == CESEnum_TabStyle.cross)
            {
                // For cross tables the range is replaced by the hm=0 field's range, the body that
                // SetData_nx compares with the record counts; without such a field the table range
                // is kept.
                XmlElement tNode = (XmlElement)doc.SelectSingleNode(string.Format("t[./@i={0}]/f[./@hm=0]", dtId.ToString()));
                if (tNode != null)
                {
                    r1 = int.Parse(tNode.GetAttribute("r1"));
                    c1 = int.Parse(tNode.GetAttribute("c1"));
                    r2 = int.Parse(tNode.GetAttribute("r2"));
                    c2 = int.Parse(tNode.GetAttribute("c2"));
                }
                rn = r2 - r1 + 1;
                cn = c2 - c1 + 1;
            }
            else
            {
                rn = 0;
                cn = 0;
            }
            return true;
        }

        /// <summary>
        /// 获取数据集的定义信息
        /// </summary>
        /// <param name="dtId">数据集ID</param>
        /// <param name="shIdx">Sheet的下标</param>
        /// <param name="r1">数据集起始行号</param>
        /// <param name="c1">数据集起始列号</param>
        /// <param name="r2">数据集结束行号</param>
        /// <param name="c2">数据集结束列号</param>
        /// <returns></returns>
        private bool GetTableDefined(int dtId, out int shIdx, out int r1, out int c1, out int r2, out int c2)
        {
            // Unlike the other overload, this returns the table element's own range even for cross
            // tables and reads no style or counts.
            XmlElement doc = this.m_oTs;
            shIdx = r1 = c1 = r2 = c2 = 0;
            if (doc == null)
            {
                return false;
            }
            XmlElement node = (XmlElement)doc.SelectSingleNode(String.Format("t[./@i={0}]", dtId.ToString()));
            if (node == null)
            {
                return false;
            }
            r1 = int.Parse(node.GetAttribute("r1"));
            c1 = int.Parse(node.GetAttribute("c1"));
            r2 = int.Parse(node.GetAttribute("r2"));
            c2 = int.Parse(node.GetAttribute("c2"));
            shIdx = int.Parse(node.GetAttribute("sh"));
            return true;
        }
        /// <summary>
        /// 获取字段所占有的范围
        /// </summary>
        /// <param name="fldId"></param>
        /// <param name="r1"></param>
        /// <param name="c1"></param>
        /// <param name="r2"></param>
        /// <param name="c2"></param>
        /// <param name="shIdx"></param>
        /// <param name="hm"></param>
        /// <returns></returns>
        private bool GetFldRng(int fldId, out int shIdx, out int r1, out int c1,
                                out int r2, out int c2, out int hm)
        {
            // Field ids are searched across all tables, so the first t/f with that id decides the
            // range; shIdx is only zeroed here and is returned as 0.
            XmlElement doc = this.m_oTs;
            shIdx = r2 = c2 = r1 = c1 = hm = 0;
            if (doc == null)
            {
                return false;
            }
            XmlElement node = (XmlElement)doc.SelectSingleNode(String.Format("t/f[./@i={0}]", fldId.ToString()));
            if (node == null)
            {
                return false;
            }
            r1 = int.Parse(node.GetAttribute("r1"));
            c1 = int.Parse(node.GetAttribute("c1"));
            r2 = int.Parse(node.GetAttribute("r2"));
            c2 = int.Parse(node.GetAttribute("c2"));
            hm = int.Parse(node.GetAttribute("hm"));
            return true;
        }
        /// <summary>
        /// 单元格值写到sheet
        /// </summary>
        /// <param name="sh">Sheet对象</param>
        /// <param name="r">行号</param>
        /// <param name="c">列号</param>
        /// <param name="v">值</param>
        /// <param name="bt">数据类型</param>
        private void ProcOneCell_(NPOI.SS.UserModel.ISheet sh, int r, int c, string v,
                                  CESEnum_BaseType bt, Int32 fldId, bool isUrl, string txt)
        {
            // Empty values leave the cell as in the template; whitespace-only values are skipped
            // for numbers and dates because double.Parse would throw on them.
            if (string.IsNullOrEmpty(v))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(v))
            {
                if (bt == CESEnum_BaseType.esBaseTypeNum || bt == CESEnum_BaseType.esBaseTypeDate)
                {
                    return;
                }
            }
            // During the picture pass every non-picture field is skipped, so values written by the
            // first pass are not touched again.
            if (m_bDealPic && bt != CESEnum_BaseType.esBaseTypePic)
            {
                return;
            }
            NPOI.SS.UserModel.IRow row = sh.GetRow(r);
            if (row == null) row = sh.CreateRow(r);
            NPOI.SS.UserModel.ICell cell = row.GetCell(c);
            if (cell == null) cell = row.CreateCell(c);
            // In the first pass a picture field gets its value as plain text; the second pass
            // clears that text and inserts the image instead.
            if (!m_bDealPic && bt == CESEnum_BaseType.esBaseTypePic)
            {
                cell.SetCellValue(v);
                return;
            }
            if (m_bDealPic && bt == CESEnum_BaseType.esBaseTypePic)
            {
                cell.SetCellValue("");
            }
            // Formula cells from the template keep their formula and are not overwritten by data.
            if (cell.CellType == CellType.Formula)
            {
                return;
            }
            switch (bt)
            {
                // Pictures return early so no value is written into the cell after the image is
                // placed.
                case CESEnum_BaseType.esBaseTypePic:
                    ProcOneCell_Pic(sh, r, c, v);
                    return;
                case CESEnum_BaseType.esBaseTypeLink:
                    ProcOneCell_Link(cell, v, txt);
                    break;
                case CESEnum_BaseType.esBaseTypeString:
                case CESEnum_BaseType.esBaseTypeNText:
                    if (isUrl)
                    {
                        ProcOneCell_Url(cell, v);
                    }
                    break;
            }
            // Numbers and dates are written as plain doubles parsed with the current culture, so a
            // date must arrive as a numeric value and is shown through the cell's existing style.
            if (bt == CESEnum_BaseType.esBaseTypeNum)
            {
                cell.SetCellValue(double.Parse(v));
            }
            else if (bt == CESEnum_BaseType.esBaseTypeDate)
            {
                cell.SetCellValue(double.Parse(v));
            }
            else
            {
                cell.SetCellValue(v);
            }
        }

        /// <summary>
        /// Looks for a file named after the cell value with any extension, first in m_sPath, then
        /// in its parent directory, then in a "chart" folder under the application base directory,
        /// and inserts the first file returned; value img01 can match img01.png. When nothing is
        /// found the cell stays empty.
        /// </summary>
        private void ProcOneCell_Pic(NPOI.SS.UserModel.ISheet sh, int r, int c, string v)
        {
            //获取当前文件的所有文件名
            string[] fileFilter = GetFilesInDir(this.m_sPath, v + ".*");
            if (fileFilter.Length == 0)
            {
                fileFilter = GetFilesInDir(System.IO.Path.GetDirectoryName(this.m_sPath), v + ".*");
            }
            if (fileFilter.Length == 0)
            {
                string defaultPath = AppDomain.CurrentDomain.BaseDirectory + "chart";
                if (!System.IO.Directory.Exists(defaultPath))
                {
                    return;
                }
                fileFilter = GetFilesInDir(defaultPath, v + ".*");
                if (fileFilter.Length == 0)
                {
                    return;
                }
            }
            AddPic(sh, r, c, fileFilter[0]);
        }

        /// <summary>
        /// 在指定目录中查找文件，只返回位于该目录内的文件
        /// </summary>
        private static string[] GetFilesInDir(string dir, string pattern)
        {
            // Keeps only files whose full path lies under the full path of dir plus a separator,
            // compared ordinally; a pattern whose directory parts lead outside dir yields no file.
            // Directory.GetFiles throws when dir does not exist.
            string[] files = System.IO.Directory.GetFiles(dir, pattern);
            string baseDir = System.IO.Path.GetFullPath(dir);
            if (!baseDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += System.IO.Path.DirectorySeparatorChar;
            }
            return files.Where(f => System.IO.Path.GetFullPath(f).StartsWith(baseDir, StringComparison.Ordinal)).ToArray();
        }

        private void ProcOneCell_Link(NPOI.SS.UserModel.ICell cell, string v, string txt)
        {
            string[] pathF = null;
            // The link target is any file whose name starts with the value; the first file
            // returned is used.
            pathF = GetFilesInDir(this.m_sPath, v + "*.*");
            if (pathF == null || pathF.Length == 0)
            {
                return;
            }
            string name = System.IO.Path.GetFileName(pathF[0]);
            name = "./" + name;
            // 加上链接
            cell.SetCellFormula("HYPERLINK(\"" + name + "\",\"" + (txt ?? "").Replace("\"", "\"\"") + "\")");
            // Each link cell gets a new style and a new font copied from its current ones, because
            // changing the shared font in place would make every other cell using it blue and
            // underlined.
            ICellStyle cs = cell.Sheet.Workbook.CreateCellStyle();
            cs.CloneStyleFrom(cell.CellStyle); // 使用原来单元格样式，不用新创建样式
            IFont f = cs.GetFont(cell.Sheet.Workbook);
            IFont f1 = this.CopyFont(f);
            // 超链接样式
            f1.Color = IndexedColors.Blue.Index;
            f1.Underline = FontUnderlineType.Single;
            cs.SetFont(f1);
            cell.CellStyle = cs;
        }

        private void ProcOneCell_Url(NPOI.SS.UserModel.ICell cell, string v)
        {
            // 加上链接
            if (Pubfunc.IsExcel2003(m_sExt))
            {
                HSSFHyperlink link = new HSSFHyperlink(NPOI.SS.UserModel.HyperlinkType.Url);
                link.Address = v;
                cell.Hyperlink = link;
            }
            else
            {
                cell.Hyperlink = new XSSFHyperlink(NPOI.SS.UserModel.HyperlinkType.Url) { Address = v };
            }
            // 单独改变字样式
            NPOI.SS.UserModel.ICellStyle cs = this.m_oBook.CreateCellStyle(); //以原来的样式为基础新建样式
            cs.CloneStyleFrom(cell.CellStyle);
            NPOI.SS.UserModel.IFont f = cs.GetFont(this.m_oBook);
            NPOI.SS.UserModel.IFont f1 = this.CopyFont(f);
            // 超链接样式
            f1.Color = NPOI.SS.UserModel.IndexedColors.Blue.Index;
            f1.Underline = NPOI.SS.UserModel.FontUnderlineType.Single;
            // 设置 Cell 的字体
            cs.SetFont(f1);
            // 设置 Cell 样式
            cell.CellStyle = cs;
        }

        /// <summary>
        /// 在单元格中插入图片
        /// </summary>
        /// <param name="sh">Sheet对象</param>
        /// <param name="r">行号</param>
        /// <param name="c">列号</param>
        /// <param name="filePath">图片文件路径</param>
        private void AddPic(NPOI.SS.UserModel.ISheet sh, int r, int c, string filePath)
        {
            // Places the image at cell (r, c), or across a merged range when the cell is its
            // top-left corner, scaling it to fit while keeping its aspect ratio. Small images keep
            // their natural size; larger ones are reduced by factors computed from the cell and
            // image dimensions. HSSF and XSSF use different anchor offsets, computed by coordinate
            // or directly below.
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }
            if (!System.IO.File.Exists(filePath))
            {
                return;
            }
            double scaleX = 0d;
            double scaleY = 0d;
            int dx1 = 0;
            int dy1 = 0;
            bool fitCell = false;
            int rowSpan = 1;
            int colSpan = 1;
            NPOI.SS.Util.CellRangeAddress range = null;
            double cellWidth = GetColumnWidth(sh, c);
            // The row is expected to exist, since ProcOneCell_ creates it before calling the
            // picture code.
            double cellHeight = sh.GetRow(r).Height;
            // Cells inside a merged range other than its top-left one get no picture, so a merged
            // area receives one image; the size is the sum of its columns and rows.
            if (IsMergeCell(sh, r, c, ref range) && range != null)
            {
                // 只在合并区域的左上角单元格插入
                if (r != range.FirstRow || c != range.FirstColumn)
                {
                    return;
                }
                cellWidth = 0d;
                for (int i = range.FirstColumn; i <= range.LastColumn; i++)
                {
                    cellWidth += GetColumnWidth(sh, i);
                }
                cellHeight = 0d;
                for (int i = range.FirstRow; i <= range.LastRow; i++)
                {
                    cellHeight += sh.GetRow(i).Height;
                }
                rowSpan = range.LastRow - range.FirstRow + 1;
                colSpan = range.LastColumn - range.FirstColumn + 1;
            }
            // Column width is stored in 1/256 of a character and row height in twips, and both are
            // converted by the fixed factors here before being compared with image pixels; width
            // 2560 becomes 85 and height 300 becomes 19.95.
            cellWidth = cellWidth / 256d * 8.5;
            cellHeight = cellHeight / 20d * 1.33;
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(filePath);
            int imgWidth = bmp.Width;
            int imgHeight = bmp.Height;
            bmp.Dispose();
            double imgScalW = 0d;
            double imgScalH = 0d;
            // An image no larger than the cell is not scaled and is later sized with Resize().
            if (cellWidth >= imgWidth && cellHeight >= imgHeight)
            {
                // 图片比单元格小，不缩放
                imgScalW = imgWidth;
                imgScalH = imgHeight;
                fitCell = true;
            }
            else
            {
                fitCell = false;
                // When the image is larger in both directions, the side with the larger ratio to
                // the cell gets factor 1 and the other side is scaled to keep the aspect ratio.
                if (imgWidth > cellWidth && imgHeight > cellHeight)
                {
                    double ratioW = imgWidth / cellWidth;
                    double ratioH = imgHeight / cellHeight;
                    if (ratioW > ratioH)
                    {
                        scaleX = 1d;
                        scaleY = cellWidth / imgWidth * imgHeight / cellHeight;
                    }
                    else
                    {
                        scaleX = cellHeight / imgHeight * imgWidth / cellWidth;
                        scaleY = 1d;
                    }
                }
                else if (imgWidth > cellWidth && imgHeight <= cellHeight)
                {
                    // Example: cell 85 by 19.95 and image 170 by 10 gives scaleX=1 and
                    // scaleY=85/170*10/19.95≈0.25, so the image becomes 85 by about 5 and keeps
                    // its 17:1 shape.
                    scaleX = 1d;
                    scaleY = cellWidth / imgWidth * imgHeight / cellHeight;
                }
                else if (imgWidth <= cellWidth && imgHeight > cellHeight)
                {
                    scaleX = cellHeight / imgHeight * imgWidth / cellWidth;
                    scaleY = 1d;
                }
                imgScalW = scaleX * cellWidth;
                imgScalH = scaleY * cellHeight;
            }
            int offsetR = 0;
            int offsetC = 0;
            coordinate(sh, r, c, ref dx1, ref dy1, cellWidth, cellHeight, imgScalW, imgScalH, colSpan, rowSpan, ref offsetR, ref offsetC);
            int dx2 = 0;
            int dy2 = 0;
            // For XSSF, a scaled image is recomputed to leave two units of margin, and dx1, dy1
            // centre it in EMU at 9525 per pixel; with cellWidth 85 and imgScalW 81, dx1 = 2*9525
            // = 19050.
            if (this.m_oBook is NPOI.XSSF.UserModel.XSSFWorkbook)
            {
                if (!fitCell)
                {
                    scaleX = Math.Min((cellWidth - 2d) / imgWidth, (cellHeight - 2d) / imgHeight);
                    scaleY = scaleX * imgHeight / cellHeight;
                    scaleX = scaleX * imgWidth / cellWidth;
                    imgScalW = scaleX * cellWidth;
                    imgScalH = scaleY * cellHeight;
                }
                dx1 = (int)((cellWidth - imgScalW) / 2d * 9525d);
                dy1 = (int)((cellHeight - imgScalH) / 2d * 9525d);
                dx2 = dx1;
                dy2 = dy1;
            }
            byte[] bytes = System.IO.File.ReadAllBytes(filePath);
            // The picture is registered with the JPEG type whatever the file's own format.
            int picIdx = m_oBook.AddPicture(bytes, NPOI.SS.UserModel.PictureType.JPEG);
            NPOI.SS.UserModel.IDrawing patriarch = sh.CreateDrawingPatriarch();
            // The anchor runs from the computed start cell to the end of the cell or merged range.
            NPOI.SS.UserModel.IClientAnchor anchor = patriarch.CreateAnchor(dx1, dy1, dx2, dy2, c + offsetC, r + offsetR, c + colSpan, r + rowSpan);
            NPOI.SS.UserModel.IPicture pic = patriarch.CreatePicture(anchor, picIdx);
            if (fitCell)
            {
                pic.Resize();
                return;
            }
            pic.Resize(scaleX, scaleY);
        }

        /// <summary>
        /// 获取指定列的宽
        /// </summary>
        /// <param name="sh"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        private int GetColumnWidth(NPOI.SS.UserModel.ISheet sh, int c)
        {
            // A zero width is replaced by 2145, so the size ratios in AddPic and the divisions in
            // coordinate never divide by zero; 2145/35 in coordinate is 61 by integer division.
            double width = sh.GetColumnWidth(c);
            if (width == 0) //当width=0时，getcolumnWidth不一定为0
                return 2145;
            return (int)width;
        }
        /// <summary>
        /// 设置CreateAnchor第5,6参数
        /// </summary>
        /// <param name="sh"></param>
        /// <param name="r">设置的单元格</param>
        /// <param name="c"></param>
        /// <param name="dx1"></param>
        /// <param name="dy1"></param>
        /// <param name="cellWidth">单元格宽度</param>
        /// <param name="cellHeight">单元格长度</param>
        /// <param name="imgScalW">图片伸缩后的宽度</param>
        /// <param name="imgScalH">图片伸缩后的长度</param>
        /// <param name="colSpan">跨列数</param>
        /// <param name="rowSpan">跨行数</param>
        private void coordinate(NPOI.SS.UserModel.ISheet sh, int r, int c, ref int dx1, ref int dy1,
            double cellWidth, double cellHeight, double imgScalW, double imgScalH, int colSpan, int rowSpan
            , ref int offsetR, ref int offsetC)
        {
            #region 设置offset 第6个参数
            // Fills dx1, dy1, offsetC and offsetR for the HSSF anchor so the scaled image sits
            // centred; HSSF anchors measure dx within a cell as 0 to 1023 and dy as 0 to 255.
            double offset, everyColumn;
            int i;
            // In a single column the left margin is half the spare width as a share of 1023:
            // cellWidth 85 and imgScalW 45 give (40/85*1023)/2 ≈ 240.7, rounded to 241.
            if (colSpan == 1)
            {
                //不跨越单元格时
                dx1 = Convert.ToInt32((((cellWidth - imgScalW) / cellWidth) * 1023) / 2);
            }
            else
            {
                //跨越单元格时
                offset = (cellWidth - imgScalW) / 2;
                everyColumn = 0;
                for (i = 0; i < colSpan; i++)
                {
                    // Across several columns, half the spare width is walked through the columns,
                    // each worth its width/35 with integer division; offsetC counts the columns
                    // fully skipped and dx1 is the remainder's share of the column where the walk
                    // stops.
                    everyColumn = GetColumnWidth(sh, c + i) / 35;
                    if (offset <= everyColumn)
                    {
                        break;
                    }
                    offset -= everyColumn;
                    offsetC++;
                }
                dx1 = Convert.ToInt32((1023 * offset) / everyColumn);
            }
            #endregion
            #region 设置offset  第6个参数
            if (rowSpan == 1)
            {
                //单元格之内
                dy1 = Convert.ToInt32((((cellHeight - imgScalH) / cellHeight) * 256) / 2);
            }
            else
            {
                //跨多个单元格
                offset = (cellHeight - imgScalH) / 2;
                everyColumn = 0;
                for (i = 0; i < rowSpan; i++)
                {
                    // Across several rows the same walk is done with row heights divided by 35,
                    // counting skipped rows in offsetR.
                    everyColumn = sh.GetRow(r + i).Height / 35;
                    if (offset <= everyColumn)
                    {
                        break;
                    }
                    offset -= everyColumn;
                    offsetR++;
                }
                dy1 = Convert.ToInt32((256 * offset) / everyColumn);
            }
            #endregion
        }
        /// <summary>
        /// 是否是合并(查找)
        /// </summary>
        /// <param name="r">行号</param>
        /// <param name="c">列号</param>
        /// <param name="range">合并的区域</param>
        /// <returns></returns>
        private bool IsMergeCell(NPOI.SS.UserModel.ISheet sh, int r, int c, ref NPOI.SS.Util.CellRangeAddress range)
        {
            // Negative positions are never inside a region; otherwise the first merged region
            // containing (r, c) is copied into range.
            if (r < 0 || c < 0)
            {
                return false;
            }
            int count = sh.NumMergedRegions;
            for (int i = 0; i < count; i++)
            {
                NPOI.SS.Util.CellRangeAddress tm = sh.GetMergedRegion(i);
                if (r >= tm.FirstRow && r <= tm.LastRow && c >= tm.FirstColumn && c <= tm.LastColumn)
                {
                    range = tm.Copy();
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 拷贝字体
        /// </summary>
        /// <param name="font"></param>
        /// <returns></returns>
        private NPOI.SS.UserModel.IFont CopyFont(NPOI.SS.UserModel.IFont font)
        {
            // Creates a new workbook font with the same attributes as font, so callers can
            // recolour or underline it without changing the shared original.
            NPOI.SS.UserModel.IFont f1 = this.m_oBook.CreateFont();
            f1.Boldweight = font.Boldweight;
            f1.Charset = font.Charset;
            f1.Color = font.Color;
            f1.FontHeight = font.FontHeight;
            f1.FontHeightInPoints = font.FontHeightInPoints;
            f1.FontName = font.FontName;
            f1.IsBold = font.IsBold;
            f1.IsItalic = font.IsItalic;
            f1.IsStrikeout = font.IsStrikeout;
            f1.TypeOffset = font.TypeOffset;
            f1.Underline = font.Underline;
            return f1;
        }
        /// <summary>
        /// 合并单元格，相同的值合并
        /// </summary>
        /// <param name="sh">sheet对象</param>
        /// <param name="r1">起始行</param>
        /// <param name="c1">起始列</param>
        /// <param name="r2">结束行</param>
        /// <param name="c2">结束列</param>
        /// <param name="style">数据集样式</param>
        /// <param name="hasMD">是否有同时合并依赖的字段</param>
        /// <param name="mdr1">合并依赖-起始行</param>
        /// <param name="mdc1">合并依赖-起始列</param>
        /// <param name="mdr2">合并依赖-结束行</param>
        /// <param name="mdc2">合并依赖-结束列</param>
        private void MergeCell(NPOI.SS.UserModel.ISheet sh, int r1, int c1, int r2, int c2, CESEnum_TabStyle style,
                                bool hasMD = false, int mdr1 = 0, int mdc1 = 0, int mdr2 = 0, int mdc2 = 0)
        {
            // Merges runs of equal adjacent values in a field's 1-based range, optionally
            // requiring equal values in a dependency field too. byRow compares column c1 row by
            // row and merges each run across c1 to c2; byCol compares row r1 column by column and
            // merges across r1 to r2. Regions already inside a run's bounds are removed first and
            // the run's first cell is centred.
            NPOI.SS.UserModel.ICell cell;
            string curVal = "", preVal = "", curMDVal = "", preMDVal = "";
            int curR1, curR2;
            if (style == CESEnum_TabStyle.byRow)
            {
                // curR1 and curR2 mark the current run; preVal starts empty, so empty leading
                // cells form a run of their own.
                curR1 = r1;
                curR2 = r1;

                // 开始按行遍历查找所有需要合并的行
                for (int i = r1; i <= r2; i++)
                {
                    curVal = this.GtCellValue(sh, i - 1, c1 - 1, 0);
                    if (hasMD)
                    {
                        curMDVal = this.GtCellValue(sh, i - 1, mdc1 - 1, 0);
                    }

                    // Example: values A, A, B, B, B in rows 5 to 9 merge rows 5 to 6 and rows 7 to
                    // 9; a dependency column with X, Y next to the two A values prevents the first
                    // merge.
                    if (curVal.Equals(preVal))
                    {
                        if (!hasMD || (hasMD && curMDVal.Equals(preMDVal)))
                        {
                            curR2 = i;
                            continue;
                        }
                    }

                    // A run of length one is never merged; longer runs become a 0-based
                    // CellRangeAddress, such as (4, 5, c1-1, c2-1) for rows 5 to 6.
                    if (curR2 > curR1)
                    {
                        this.UnMerge(sh, curR1 - 1, curR2 - 1, c1 - 1, c2 - 1);
                        sh.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(curR1 - 1, curR2 - 1, c1 - 1, c2 - 1));
                        cell = sh.GetRow(curR1 - 1).GetCell(c1 - 1);
                        this.SetCellCenter(cell);
                    }
                    preVal = curVal;
                    preMDVal = curMDVal;
                    curR1 = i;
                    curR2 = i;
                }
                // 如果内存中合并单元格，没有遍历到最后一行，则此处处理合并单元格
                if (curR2 > curR1)
                {
                    this.UnMerge(sh, curR1 - 1, curR2 - 1, c1 - 1, c2 - 1);
                    sh.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(curR1 - 1, curR2 - 1, c1 - 1, c2 - 1));
                    cell = sh.GetRow(curR1 - 1).GetCell(c1 - 1);
                    this.SetCellCenter(cell);
                }
            }
            else if (style == CESEnum_TabStyle.byCol)
            {
                // In column mode curR1 and curR2 hold column numbers rather than rows.
                curR1 = c1;
                curR2 = c1;

                // 开始按列遍历查找所有需要合并的列
                for (int i = c1; i <= c2; i++)
                {
                    curVal = this.GtCellValue(sh, r1 - 1, i - 1, 0);
                    if (hasMD)
                    {
                        curMDVal = this.GtCellValue(sh, mdr1 - 1, i - 1, 0);
                    }

                    if (curVal.Equals(preVal))
                    {
                        if (!hasMD || (hasMD && curMDVal.Equals(preMDVal)))
                        {
                            curR2 = i;
                            continue;
                        }
                    }

                    if (curR2 > curR1)
                    {
                        this.UnMerge(sh, r1 - 1, r2 - 1, curR1 - 1, curR2 - 1);
                        sh.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(r1 - 1, r2 - 1, curR1 - 1, curR2 - 1));
                        cell = sh.GetRow(r1 - 1).GetCell(curR1 - 1);
                        this.SetCellCenter(cell);
                    }
                    preVal = curVal;
                    preMDVal = curMDVal;
                    curR1 = i;
                    curR2 = i;
                }
                // 如果内存中合并单元格，没有遍历到最后一行，则此处处理合并单元格
                if (curR2 > curR1)
                {
                    this.UnMerge(sh, r1 - 1, r2 - 1, curR1 - 1, curR2 - 1);
                    sh.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(r1 - 1, r2 - 1, curR1 - 1, curR2 - 1));
                    cell = sh.GetRow(r1 - 1).GetCell(curR1 - 1);
                    this.SetCellCenter(cell);
                }
            }
        }

        /// <summary>
        /// Removes every merged region lying wholly inside the 0-based bounds; indexes run downward
        /// because removing a region shifts the indexes of those after it.
        /// </summary>
        private void UnMerge(NPOI.SS.UserModel.ISheet sh, int r1, int r2, int c1, int c2)
        {
            int mergedRegionCount = sh.NumMergedRegions;
            NPOI.SS.Util.CellRangeAddress range;
            for (int i = mergedRegionCount - 1; i >= 0; i--)
            {
                range = sh.GetMergedRegion(i);
                if (range.FirstRow >= r1 && range.LastRow <= r2 && range.FirstColumn >= c1 && range.LastColumn <= c2)
                {
                    sh.RemoveMergedRegion(i);
                }
            }
        }
        /// <summary>
        /// 将文本单元格内容设置成居中
        /// </summary>
        /// <param name="cell"></param>
        private void SetCellCenter(NPOI.SS.UserModel.ICell cell)
        {
            // The cell's existing style object is changed in place, so every other cell sharing
            // that style is centred as well.
            if (cell == null)
            {
                return;
            }
            NPOI.SS.UserModel.ICellStyle style = cell.CellStyle;
            style.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center; //横向居中加载数字，文本处理
            style.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Center;//垂直居中
            cell.CellStyle = style;
        }

        /// <summary>
        /// One value and its display text for a dataset field occurrence, as collected into the
        /// lookup dictionaries of SetData_n and SetData_nx.
        /// </summary>
        private class cellV
        {
            public string txt { get; set; }
            public string v { get; set; }
        }

        /// <summary>
        /// A formula cell at 0-based row r and column c, with the references parsed from its text;
        /// ExpandColFormula uses it to decide whether the formula needs rewriting and to move
        /// column references.
        /// </summary>
        private class FormulaCell
        {
            public int r;   // 原始的行
            public int c;   // 原始的列
            public string text;  // 原始的文本 「SUM(E1:H3)+A3」
            public List<Addr> addrs;   // 引用的单元格
            public FormulaCell(int r, int c, string text)
            {
                this.r = r;
                this.c = c;
                this.text = text;
                init();
            }
            private void init()
            {
                addrs = new List<Addr>();
                // Unlike ExcelAdress, this pattern does not skip names beginning with ESF or EST;
                // each match becomes an Addr with a 1-based column number.
                var m = System.Text.RegularExpressions.Regex.Matches(text, @"\$?(?<c>[a-zA-Z]+)\$?(?<r>\d+)");

                foreach (System.Text.RegularExpressions.Match mi in m)
                {
                    var ra = new Addr(int.Parse(mi.Result("${r}")), mi.Result("${c}"));
                    addrs.Add(ra);
                }
            }

            /// <summary>
            /// Rewrites text so that every reference at or right of 1-based column c moves num
            /// columns right: "SUM(D2:E2)" with c=4 and num=2 becomes "SUM(F2:G2)". A match
            /// containing any $ is written back with $ before both column and row. addrs is not
            /// refreshed afterwards.
            /// </summary>
            public void ExpandCol(int c, int num)
            {
                // 从最后一个开始替换，以便和引用记录(this.addrs) 对应
                List<ReplaceItem> olds = new List<ReplaceItem>();
                var m = System.Text.RegularExpressions.Regex.Matches(text, @"\$?(?<c>[a-zA-Z]+)\$?(?<r>\d+)");
                foreach (System.Text.RegularExpressions.Match mi in m)
                {
                    var ra = new Addr(int.Parse(mi.Result("${r}")), mi.Result("${c}"));
                    if (ra.c >= c)
                    {
                        ra.c += num;
                    }
                    var old = new ReplaceItem(mi.Index, mi.Length, ra.ToString(mi.Value.IndexOf("$") >= 0));
                    olds.Add(old);
                }

                // Replacing from the last match to the first keeps the earlier start indexes valid
                // even when a replacement changes the text length.
                foreach (var old in olds.OrderByDescending(t => t.start))
                {
                    text = text.Substring(0, old.start) + old.text + text.Substring(old.start + old.len);
                }
            }

            public bool NeedUpd(int c)
            {
                // Example: a formula in 0-based column 3 checked with c=4 has this.c+1 equal to c,
                // so it returns false whatever its references are.
                return addrs.Exists(it => it.c >= c && this.c + 1 != c); // ignore if at new column
            }

            /// <summary>
            /// A reference split into row and 1-based column number, with txt holding the original
            /// letters and row.
            /// </summary>
            public class Addr
            {
                public int r;
                public int c;
                public string txt;
                public Addr(int r, string c)
                {
                    this.r = r;
                    this.c = 0;
                    this.txt = c + r.ToString();

                    // Letters are read case-insensitively as base-26 digits with no zero: A=1,
                    // Z=26, AA=27.
                    foreach (var ch in c.ToUpper().ToCharArray())
                    {
                        this.c = this.c * 26 + (ch - 'A' + 1);
                    }
                }

                public string ToString(bool pre = false)
                {
                    var n = "";
                    var i = c;
                    while (i > 0)
                    {
                        // Converts back by taking (i-1)%26 each step: 28 gives mod 1 ('B'), then
                        // i=1 gives mod 0 ('A'), so "AB".
                        var mod = (i - 1) % 26;
                        i = (i - 1) / 26;
                        n = ((char)('A' + mod)).ToString() + n;
                    }
                    return String.Format("{0}{1}{2}{3}", pre ? "$" : "", n, pre ? "$" : "", r);
                }
            }

            /// <summary>
            /// One pending text replacement: start index and length of the matched reference and
            /// the text that replaces it.
            /// </summary>
            public class ReplaceItem
            {
                public int start;
                public int len;
                public string text;

                public ReplaceItem(int start, int len, string text)
                {
                    this.start = start;
                    this.len = len;
                    this.text = text;
                }
            }
        }
        //for file Stream：ICSharpCode.SharpZipLib
        private class StringDataSource : ICSharpCode.SharpZipLib.Zip.IStaticDataSource
        {
            /// <summary>
            /// The XML is encoded as UTF-8 into a memory stream positioned at its start;
            /// SharpZipLib reads it through GetSource when CommitUpdate writes the new entry, and
            /// the same stream is returned on every call.
            /// </summary>
            private System.IO.Stream Stream { get; set; }
            public StringDataSource(string text)
            {
                Stream = new MemoryStream(Encoding.UTF8.GetBytes(text));
            }
            public Stream GetSource()
            {
                return Stream;
            }
        }

        //高级处理公式引用
        private void ExpandColFormula(NPOI.SS.UserModel.ISheet oSh, int col, int num)
        {
            // Collects every formula cell in the sheet with its 0-based position; InsertRC has
            // created all rows in this range before calling, so GetRow does not return null here.
            var cells = new List<FormulaCell>();
            for (int i = oSh.FirstRowNum; i < oSh.LastRowNum + 1; i++)
            {
                NPOI.SS.UserModel.IRow row = oSh.GetRow(i);
                // For a row without cells FirstCellNum and LastCellNum are -1, so the loop runs
                // once with j=-1 and the j != -1 check skips it.
                for (int j = row.FirstCellNum; j < row.LastCellNum + 1; j++)
                {
                    if (j != -1)
                    {
                        NPOI.SS.UserModel.ICell cell = row.GetCell(j);
                        if (cell != null && cell.CellType == CellType.Formula && !string.IsNullOrEmpty(cell.CellFormula))
                        {
                            cells.Add(new FormulaCell(i, j, cell.CellFormula));
                        }
                    }
                }
            }

            // Only formulas that NeedUpd accepts are rewritten, and each goes back to the same
            // 0-based cell it was read from.
            foreach (var cell in cells)
            {
                if (cell.NeedUpd(col))
                {
                    cell.ExpandCol(col, num);
                    oSh.GetRow(cell.r).GetCell(cell.c).SetCellFormula(cell.text);
                }
            }
        }
        #endregion
    }
}
