
/*
 * Exports an opened report case to an Excel file through the RenreLix client, optionally
 * converting it to PDF or queuing that conversion, and stamping a watermark. A text watermark has
 * its placeholders filled from the logged-in user's info and from field values in the case XML
 * before it is rendered to a PNG. After export, files in the output folder named like P<digits>_1
 * are deleted, and any rules marked for after-report checking are applied to the same book.
 * Smaller helpers build an xlsx from a DataSet, zip named memory streams, and load a file into
 * memory. The import classes only carry data.
 */
using RenreLix;
using Pubfunc = Aldetra.EasyShare.PublicFunctions.Pubfunc;
using Fleck;
using ICSharpCode.SharpZipLib.Zip;
using LdapForNet;
using Microsoft.AspNetCore.Http;
using Microsoft.CodeAnalysis;
using Microsoft.Extensions.Primitives;
using NPOI.HPSF;
using NPOI.HSSF.UserModel;
using NPOI.OpenXmlFormats.Dml;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Org.BouncyCastle.Ocsp;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Linq;
using RenreLix;
using EsWeb.Utility.ESWebCore;
using VeltaTra;
using System.Xml;
using Microsoft.Extensions.Caching.Distributed;
using EsWeb.Controllers;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Ocsp;
using NPOI.SS.Formula.Functions;

namespace EsWeb.Utility
{
    /// <summary>
    /// 报表转换utility
    /// </summary>
    public class ExportUtil
    {
        /// <summary>
        /// The case is opened with the attachment path only when attach is true. Its case XML and
        /// template XML feed both the watermark text and the Excel client.
        /// </summary>
        public static void Export(CESTypeConnState st, CLDBCommon.IDBAccessor localDba, string rtId, string rcId, string path, string name, string tmpFile, CESEnum_ExportFileType type, string pwd, bool selLockedCell,bool attach = false, ESWaterMarking waterMark = null, ESRtTables rtts = null, Dictionary<string, string>? pdfFiles = null)
        {
            ESWebCore.WebBookRepo book = new ESWebCore.WebBookRepo(st);
            book.CaseOpen(rcId, "", false, "", null, true, false, false, attach, attach ? path : "");
            string rcXml = book.makeRcXml(null,true);
            string tcXml = book.TpXml_old;
            string wmf = "";
            if (waterMark != null)
            {
                // Type 1 uses an existing image path as-is; any other type renders the text in
                // Word to a new PNG.
                if (waterMark.WaterMarking.Type == 1)
                {
                    wmf = waterMark.WaterMarking.ImagePath;
                }
                else
                {
                    // A random 10-character name under the user's work directory keeps concurrent
                    // exports from overwriting each other's watermark image.
                    wmf = st.loginInfo.workDir + Path.DirectorySeparatorChar + RandomHelper.RandCode(10) + ".png";
                    Dictionary<string, object> User = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    cESM cESM = new cESM();
                    cESM.Connect(st);
                    cESM.getUserInfo(ref User, st.loginInfo.userId, true);
                    string replace = waterMark.WaterMarking.Word;
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(rcXml);
                    foreach (string key in User.Keys)
                    {
                        // User keys are matched case-insensitively when looked up, but each
                        // placeholder is replaced using the key's stored spelling, as in <key>.
                        replace = replace.Replace("<" + key + ">", User[key].ToString());
                    }
                    // For text watermarks rtts must be non-null, since its Count is read directly.
                    // Only normal-style tables are searched.
                    for (int i = 0; i < rtts.Count; i++)
                    {
                        ESRtTable rtt = rtts[i];
                        if (rtt.Style == CESEnum_TabStyle.normal)
                        {
                            for (int j = 0; j < rtt.Fields.Count; j++)
                            {
                                ESRtField rtf = rtt.Fields[j];
                                // For table 3, field 5 this yields the placeholder <T3.F5>.
                                string key = "T" + rtt.Id + ".F" + rtf.Id;
                                key = "<" + key + ">";
                                // The XPath looks up the f node of the table's r row in the case
                                // XML. When no node matches, the placeholder is left in the text.
                                XmlElement formulaOne = (XmlElement)doc.DocumentElement.SelectSingleNode("d/t[@i='" + rtt.Id + "']/r/f[@i='" + rtf.Id + "']");
                                if (formulaOne != null)
                                {
                                    replace = replace.Replace(key, Pubfunc.getNodeAttr(formulaOne, "v", ""));
                                }
                            }
                        }
                    }
                    waterMark.WaterMarking.Word = replace;
                    waterMark.WaterMarking.CreatePic(ref wmf);
                }
            }
            RenreLix.ESWebCln client = new RenreLix.ESWebCln();
            // Creates the Excel file as path/name plus tmpFile's extension, embedding the
            // watermark file when wmf is not empty. A nonzero ErrNumber is raised as an exception
            // with ErrDesc.
            client.ExcelOption(tmpFile,  path, name, tcXml, rcXml, pwd, selLockedCell, wmf);
            if (client.ErrNumber != 0) throw new Exception(client.ErrDesc);
            // When a pdfFiles map is supplied, conversion is deferred. The source-to-PDF pair is
            // recorded for the caller, and the Excel file is kept.
            if (pdfFiles != null)
            {
                if (type == CESEnum_ExportFileType.excel_pdf || type == CESEnum_ExportFileType.pdf)
                {
                    // With name "R1" and tmpFile "t.xlsx", the source is path/R1.xlsx and the
                    // target is path/R1.pdf. Adding the same source twice throws, because
                    // Dictionary.Add rejects duplicates.
                    string desFile = path + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(name) + ".pdf";
                    pdfFiles.Add(path + Path.DirectorySeparatorChar + name + Path.GetExtension(tmpFile), desFile);
                }
            }
            else
            {
                if (type == CESEnum_ExportFileType.excel_pdf || type == CESEnum_ExportFileType.pdf)
                {

                    string desFile = path + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(name) + ".pdf";
                    PdfOperator.Excel2PDF(path + Path.DirectorySeparatorChar + name + Path.GetExtension(tmpFile), desFile);
                }

                if (type == CESEnum_ExportFileType.pdf)
                {
                    // For PDF-only output the intermediate Excel file is removed after conversion.
                    // For excel_pdf both files are kept.
                    File.Delete(path + Path.DirectorySeparatorChar + name + Path.GetExtension(tmpFile));
                }
            }
            string[] fileList = Directory.GetFiles(path);
            foreach (string item in fileList)
            {
                // Matches names such as P12_1.png but not P12_10 or P_1.
                if (System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileNameWithoutExtension(item), @"^P\d+_1$"))
                {
                    File.Delete(item);
                }
            }
                
            if (book.thisBook.RulesAll != null)
            {
                if (book.thisBook.RulesAll.Count > 0)
                {
                    // Collects the Ids of rules whose comma-separated Op contains the
                    // checkAfterReport value, joined as "a,b,c".
                    string rules = string.Join(",", book.thisBook.RulesAll.FindAll(o => Pubfunc.f_itemExists(((int)CESEnum_ruleOp.checkAfterReport).ToString(), o.Op, ",")).Select(o => o.Id));
                    if (!string.IsNullOrEmpty(rules))
                    {
                        Rules rule = new Rules(book,st);
                        string detail = "";
                        bool isStop = false;
                        // The same isStop and detail variables are passed for both pairs of ref
                        // outputs, and their results are discarded.
                        rule.Rule_Apply("manualApply", Util.ToList<string>(rules, ','), null, ref isStop, ref isStop, ref detail, ref detail, false);
                    }
                }
            }
        }
        /// <summary>
        /// Each DataTable becomes one sheet named after the table, filled from cell (0,0) with the
        /// header flag set to true.
        /// </summary>
        public static MemoryStream Export2Excel(DataSet ds)
        {
            XSSFWorkbook wb = new XSSFWorkbook();
             
            foreach (DataTable dt in ds.Tables)
            {
                ISheet sheet = wb.CreateSheet(dt.TableName);
                Util.Fill(sheet, 0, 0, true, dt);
            }

            MemoryStream ms = new MemoryStream();
            ZipOutputStream outZipStream = new ZipOutputStream(ms);
            // IsStreamOwner is false, so ms stays open after the workbook writes through the zip
            // stream. The stream is returned without rewinding.
            outZipStream.IsStreamOwner = false;
            wb.Write(outZipStream, false);
            wb.Close();
            return ms;
        }
        /// <summary>
        /// Builds a zip in memory with one deflated entry per non-null stream, named by its
        /// dictionary key. Null values are skipped.
        /// </summary>
        public static MemoryStream Zip(Dictionary<string,MemoryStream> files)
        {
            MemoryStream ms = new MemoryStream();
            ZipFile zip = ZipFile.Create(ms).UseUnicodeText();
            zip.BeginUpdate();
            foreach(string key in files.Keys)
            {
                if (files[key] != null)
                {
                    // Each source is rewound so its whole content is added, whatever its position
                    // was when passed in.
                    files[key].Position = 0;
                    zip.Add(new MSDataSource(files[key]), key, CompressionMethod.Deflated, true);
                }
            }
            zip.CommitUpdate();
            zip.Close();

            ms.Position = 0;
            return ms;
        }
        /// <summary>
        /// Copies the file in 10 KB chunks into a new MemoryStream. The stream is returned
        /// positioned at its end, so readers must rewind it.
        /// </summary>
        public static MemoryStream GetMemoryStream(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open))
            {

                MemoryStream _stream = new MemoryStream();
                byte[] bytes = new byte[1024 * 10];
                int n = 0;
                while ((n = fs.Read(bytes, 0, bytes.Length)) > 0)
                {
                    _stream.Write(bytes, 0, n);
                }
                fs.Close();
                return _stream;
            }
        }
    }
    /// <summary>
    /// 导入信息类
    /// </summary>
    public class ImportItemInfo
    {
        /// <summary>
        /// 依赖报表编号
        /// </summary>
        public string RtNo;
        /// <summary>
        /// 依赖报表名称
        /// </summary>
        public string RtName;
        /// <summary>
        /// 对象类型
        /// </summary>
        public CESEnum_objType Type;
    }
    /// <summary>
    /// Describes one imported file: the report system it belongs to, its object type, whether data
    /// is included, and the reports it depends on. Depends starts as an empty list, never null.
    /// </summary>
    public class ImportInfo
    {
        /// <summary>
        /// 文件ID
        /// </summary>
        public string FileId;
        /// <summary>
        /// 报表所属的报表体系编号
        /// </summary>
        public string RtNo;
        /// <summary>
        /// 报表所属报表体系名称
        /// </summary>
        public string RtName;
        /// <summary>
        /// 对象类型
        /// </summary>
        public CESEnum_objType Type;

        /// <summary>
        /// 是否包含数据
        /// </summary>
        public bool WithData;

        /// <summary>
        /// 被依赖的报表
        /// </summary>
        public List<ImportItemInfo> Depends = new List<ImportItemInfo>();

        
    }
}
