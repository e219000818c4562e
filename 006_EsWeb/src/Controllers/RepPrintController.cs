/*
 * Renders a case or report book into page images for preview and printing, and reads and writes
 * the per-sheet print properties those images depend on. Each entry point first loads a
 * WebBookRepo, usually into the shared oWebBook field. It then builds template, record (rc) and
 * shape XML, merges per-sheet properties from the request or from the m_t_Prop table, and applies
 * watermark rules and placeholder text. Everything is handed to ESCasePrint, whose bitmaps come
 * back as base64 PreviewImage lists. m_t_Prop must be created by GetPropTable and filled by
 * SaveConfig or SetSheetPrtProp before _Print reads it. MakeShapeXML reuses m_oXml as a scratch
 * document, so shape building and printing for one request must not interleave with another on the
 * same controller instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using System.Data;
using System.Xml;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using System.IO;
using CLDBCommon;


using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using Microsoft.AspNetCore.Http.Features;
using System.Threading;
using Newtonsoft.Json;
using Microsoft.Extensions.Hosting.Internal;
using System.Drawing;
using System.Drawing.Imaging;
using EsWeb.Controllers;
using ESBasic;
using EsWeb.Models;
using EsWeb.Utility;
using ESBasePrint;
using EsWeb.Utility.ESWebCore;
using System.Text;
using Newtonsoft.Json.Linq;
using static EsWeb.Utility.Extensions;
using Microsoft.Extensions.Hosting;
using System.Drawing.Printing;
using static DBHelper;
using PaperSize = System.Drawing.Printing.PaperSize;
using CellValue = EsWeb.Models.CellValue;

namespace EsWeb.Controllers
{
    /// <summary>
    /// 表单页面接口
    /// </summary>
    [AuthAttribute()]
    public class RepPrintController : BaseApiController
    {
        bool mbHasError = false;
        /// <summary>
        /// Book being printed in the current request. RepPrint, CheckPrintTimes and MbRepPrint set
        /// it. GetPicOnTmp reads it for the RtId, and _Print, AddSheetProp and the watermark
        /// substitution read it too. The WPS methods that take a book parameter or a local variable
        /// shadow it instead of setting it.
        /// </summary>
        EsWeb.Utility.ESWebCore.WebBookRepo oWebBook;
        /// <summary>
        /// Scratch document that owns every shape element built by MakeShapeXML and EsShape2Xml.
        /// MakeShapeXML reloads it with the rc XML on each call, so its content is replaced.
        /// Elements created from it before the reload stay detached but keep this document as
        /// owner.
        /// </summary>
        XmlDocument m_oXml = new XmlDocument();
        /// <summary>
        /// In-memory per-sheet print property rows with the columns defined by GetPropTable.
        /// AddSheetProp writes them at explicit row indexes, and _Print reads them to override the
        /// stored property XML. Each print request creates it fresh.
        /// </summary>
        BOTable m_t_Prop;
        /// <summary>
        /// Builds a detached ShapeAttribute element with one shape child per picture and returns
        /// its OuterXml. Pictures are added in a fixed order: template pictures from GetPicOnTmp,
        /// then rc cells with bt='6' whose image is fitted into the merged cell area, then chart
        /// images. Sheet sizes are read from the bk node under tpRoot's first child, so that child
        /// must be the one carrying the sheet layout.
        /// </summary>
        string MakeShapeXML(XmlElement tpRoot, string rcXML)
        {
            XmlElement rows;
            XmlElement cols;
            XmlElement shapeAttributeRoot = m_oXml.CreateElement("ShapeAttribute");
            XmlElement picRoot = (XmlElement)tpRoot.SelectSingleNode("WebContent/pics");
            // bk holds, per sheet, an att/standard node with the default row height and column
            // width, plus att/rows and att/cols groups listing explicit sizes for row and column
            // ranges.
            XmlElement bkMap = (XmlElement)tpRoot.FirstChild.SelectSingleNode("bk");

            //1、在获取图片之前先判断是否不存在某张图片，是的话重新获取
            if (picRoot != null && picRoot.HasChildNodes)
            {
                GetPicOnTmp(shapeAttributeRoot, picRoot);
            }
            //rcxml必须进行处理才能使用多次打印的扫齐二维校验码
            m_oXml.LoadXml(rcXML);
            XmlElement rcRoot = m_oXml.DocumentElement;
            // Caches the standard and att nodes per sheet id so the XPath lookups for a sheet run
            // once. Both dictionaries are always filled together, so a key present in one is
            // present in the other.
            Dictionary<string, XmlElement> sheetStandard = new Dictionary<string, XmlElement>();
            Dictionary<string, XmlElement> sheetAtt = new Dictionary<string, XmlElement>();
            // Each matching f node carries a sheet id in sh and an inclusive cell span r1..r2 by
            // c1..c2. Cells with an empty src are excluded by the XPath, so every iteration has an
            // image file to load.
            foreach (XmlElement f in rcRoot.SelectNodes("t/r/f[@bt='6' and @src!='']"))
            {

                string sheetId = f.GetAttribute("sh");
                int r1 = ConvertHelper.ToInt32(f.GetAttribute("r1"));
                int r2 = ConvertHelper.ToInt32(f.GetAttribute("r2"));
                int c1 = ConvertHelper.ToInt32(f.GetAttribute("c1"));
                int c2 = ConvertHelper.ToInt32(f.GetAttribute("c2"));
                if (!sheetStandard.ContainsKey(sheetId))
                {
                    // The sheet id is inserted directly into the XPath predicate, so it must be
                    // numeric. If a sheet has no standard node, rows is null and reading its
                    // height attribute fails.
                    rows = (XmlElement)bkMap.SelectSingleNode("sh/att/standard[../../@i=" + sheetId + "]");//获取页签的默认行高列宽
                    cols = (XmlElement)bkMap.SelectSingleNode("sh/att[../@i=" + sheetId + "]");//获取页签的特殊行高列宽

                    sheetStandard.Add(sheetId, rows);
                    sheetAtt.Add(sheetId, cols);
                }
                else
                {
                    rows = sheetStandard[sheetId];
                    cols = sheetAtt[sheetId];
                }

                var defaultRowHeight = rows.Attributes["height"].Value;//默认行高
                var defaultColWidth = rows.Attributes["width"].Value;//默认列宽
                int cellHeight = 0;//指定行高
                int cellWidth = 0;//指定列宽
                // Sums row heights over the span, taking a row's height from the rowheight parent
                // of the first row range covering it, else the default. Example: r1=2, r2=3, row 2
                // listed under height 20, row 3 unlisted with default 15, giving cellHeight 35.
                for (int i = r1; i <= r2; i++)
                {
                    var node = cols.SelectSingleNode("rows/rowheight/row[" + i + ">= @r1 and " + i + " <= @r2]");
                    cellHeight += ConvertHelper.ToInt32(node != null ? node.ParentNode.Attributes["height"].Value : defaultRowHeight);//获取当前行指定的行高，没有被指定则使用默认行高
                }
                // Column widths are summed the same way from colwidth groups whose col ranges
                // cover each column, falling back to the sheet's default width.
                for (int i = c1; i <= c2; i++)
                {
                    var node = cols.SelectSingleNode("cols/colwidth/col[" + i + ">= @c1 and " + i + " <= @c2]");
                    cellWidth += ConvertHelper.ToInt32(node != null ? node.ParentNode.Attributes["width"].Value : defaultColWidth);//获取当前列指定的列宽，没有被指定则使用默认列宽
                }
                string src = "";
                // The src attribute is a path relative to the application root, resolved through
                // Util.MapPath on "~/".
                string loadPath = Util.MapPath("~/" + f.GetAttribute("src"));
                //选项框图片原宽高不一样，等比缩放后图片太小，遂单独设置
                float originalW_H = 0;
                float originalWidth = 0;
                float originalHeight = 0;
                // Whatever its source format, the image is re-encoded as PNG before being
                // base64-encoded, so every shape's src holds PNG data.
                using (Image image = Image.FromFile(loadPath))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {

                        //1、先获取原图
                        image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        src = Convert.ToBase64String(ms.ToArray());
                        // Width-to-height ratio of the source image; for example a 200 by 100
                        // image gives 2.
                        originalW_H = (float)image.Width / ((float)image.Height * 1);
                        originalWidth = image.Width;
                        originalHeight = image.Height;
                        //2、图片太大则需等比缩放
                        if (originalWidth > cellWidth || originalHeight > cellHeight)
                        {
                            if (((float)cellWidth * 1 / cellHeight) > originalW_H)
                            {
                                //高填充满，压缩宽
                                originalHeight = cellHeight;
                                originalWidth = originalHeight * originalW_H;
                            }
                            else
                            {
                                //宽填充满，压缩高
                                originalWidth = cellWidth;
                                originalHeight = cellWidth / originalW_H;
                            }
                        }
                        else
                        {
                            // When the image is no larger than the cell in either direction, it is
                            // still set to the cell width with its height from the ratio. For
                            // example, 20x10 in a 100x80 cell becomes 100x50.
                            originalHeight = cellWidth / originalW_H;
                            originalWidth = cellWidth;
                        }
                    }

                }


                // Centres the picture in the cell span, then shrinks it by 2 to leave one unit of
                // border on each side. Cell 100x40 with picture 80x40 gives Left 11, Top 1, Width
                // 78, Height 38. Only the bottom-right row is set, not the bottom-right column.
                EsShape shape = new EsShape()
                {
                    Sheet = sheetId,
                    TopLeftCellRow = r1,
                    TopLeftCellCol = c1,
                    BottomRightCellRow = r2,
                    Top = (cellHeight - originalHeight) / 2 + 1,
                    Left = (cellWidth - originalWidth) / 2 + 1,
                    Width = originalWidth - 2,//距离左上右下需要留出边框位置上1下1左1右1，此坐标为相对值，不需要判断单元格边框
                    Height = originalHeight - 2,//距离左上右下需要留出边框位置上1下1左1右1，此坐标为相对值，不需要判断单元格边框
                    src = src
                };
                EsShape2Xml(shape, shapeAttributeRoot);

            }

            //image(1)图片
            XmlNode images = tpRoot.SelectSingleNode("WebContent/charts");
            if (images != null)
            {
                foreach (XmlNode image in images.ChildNodes)
                {
                    int sheet = int.Parse(Util.GetAttribute(image, "sheet")) + 1;
                    // Default position used when the chart node has no left attribute. The top
                    // attribute is only read when left is present, so a chart with only top keeps
                    // 350.
                    double left = 100d;
                    double top = 350d;
                    double width = Util.ParseDftDouble(Util.GetAttribute(image, "width"), 0);
                    double height = Util.ParseDftDouble(Util.GetAttribute(image, "height"), 0);
                    string filePath = Util.GetAttribute(image, "fileName");
                    if (System.IO.File.Exists(filePath))
                    {
                        string src = "";
                        using (Image shapeImage = Image.FromFile(filePath))
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                shapeImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                src = Convert.ToBase64String(ms.ToArray());
                            }
                        }

                        if (image.Attributes["left"] != null)
                        {
                            left = Util.ParseDftDouble(Util.GetAttribute(image, "left"), 0);
                            top = Util.ParseDftDouble(Util.GetAttribute(image, "top"), 0);
                        }
                        // Chart shapes are anchored at row 1, column 1, with Top and Left as
                        // absolute offsets rather than centred in a cell.
                        EsShape shape = new EsShape()
                        {
                            Sheet = sheet.ToString(),
                            TopLeftCellRow = 1,
                            TopLeftCellCol = 1,
                            BottomRightCellRow = 1,
                            Top = top,
                            Left = left,
                            Width = width,
                            Height = height,
                            src = src
                        };
                        EsShape2Xml(shape, shapeAttributeRoot);
                    }
                }
            }
            return shapeAttributeRoot.OuterXml;
        }

        /// <summary>
        /// Adds a shape for each pics child with utype "1", loading the image from the login work
        /// directory. When a file is missing, cTmpRepo.GetCss is called for the book's RtId once
        /// per call (tracked by repGot), then the file is checked again. Pictures still missing,
        /// and any missing under a CASE login, are skipped.
        /// </summary>
        public void GetPicOnTmp(XmlElement shapesRoot, XmlElement picsRoot)
        {
            bool repGot = false;
            foreach (XmlElement node in picsRoot.ChildNodes)
            {

                if (node.GetAttribute("utype") != "1") continue;
                string filePath = st.loginInfo.workDir + Path.DirectorySeparatorChar + node.GetAttribute("path");
                bool exist = System.IO.File.Exists(filePath);
                if (!exist)
                {
                    // A CASE login never triggers the refetch. After one refetch, later missing
                    // files are skipped without another call, since the refetch has already run.
                    if (st.loginInfo.loginType == CESEnum_LoginType.CASE || repGot)
                    {
                        continue;
                    }
                    else
                    {
                        //从tmp重新获取
                        cTmpRepo cTmp = new cTmpRepo();
                        cTmp.Connect(st, "", "");
                        cTmp.GetCss(oWebBook.thisBook.RtId, true);
                        repGot = true;
                    }
                    //从tmp重新获取后再看图片有没有
                    exist = System.IO.File.Exists(filePath);
                    if (!exist) continue;
                }
                //需要base64Str、oShape属性
                EsShape shape;
                string stringstream = "";
                using (Image shapeImage = Image.FromFile(filePath))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        shapeImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        stringstream = Convert.ToBase64String(ms.ToArray());
                    }
                }
                //如果css文档里面存的是绝对位置的话
                shape = new EsShape()
                {
                    Sheet = node.GetAttribute("sh"),
                    Left = Util.ParseDftDouble(node.GetAttribute(node.HasAttribute("l_rela") ? "l_rela" : "l"), 0),
                    Top = Util.ParseDftDouble(node.GetAttribute(node.HasAttribute("t_rela") ? "t_rela" : "t"), 0),
                    Height = Util.ParseDftDouble(node.GetAttribute("h"), 0),
                    Width = Util.ParseDftDouble(node.GetAttribute("w"), 0),
                    TopLeftCellRow = ConvertHelper.ToInt32(node.GetAttribute("r")),
                    TopLeftCellCol = ConvertHelper.ToInt32(node.GetAttribute("c")),
                    BottomRightCellRow = ConvertHelper.ToInt32(node.GetAttribute(node.HasAttribute("r2") ? "r2" : "r")),//默认不跨行
                    src = stringstream
                };
                EsShape2Xml(shape, shapesRoot);

            }
        }

        /// <summary>
        /// Serialises an EsShape into a shape element under shapeRoot. The element is created from
        /// m_oXml, so shapeRoot must belong to that same document; both callers pass roots created
        /// from it. Zorder, HANDLE and type are fixed, and numbers are formatted by
        /// Util.DftDoubleString.
        /// </summary>
        private void EsShape2Xml(EsShape shape, XmlElement shapeRoot)
        {
            XmlElement shapeElement = m_oXml.CreateElement("shape");
            shapeRoot.AppendChild(shapeElement);
            shapeElement.SetAttribute("Sheet", shape.Sheet);
            shapeElement.SetAttribute("TopLeftCellRow", shape.TopLeftCellRow.ToString());
            shapeElement.SetAttribute("TopLeftCellCol", shape.TopLeftCellCol.ToString());
            shapeElement.SetAttribute("BottomRightCellRow", shape.BottomRightCellRow.ToString());
            shapeElement.SetAttribute("Top", Util.DftDoubleString(shape.Top));
            shapeElement.SetAttribute("Left", Util.DftDoubleString(shape.Left));
            shapeElement.SetAttribute("Width", Util.DftDoubleString(shape.Width));
            shapeElement.SetAttribute("Height", Util.DftDoubleString(shape.Height));
            shapeElement.SetAttribute("Zorder", "1");
            shapeElement.SetAttribute("HANDLE", "-1");
            shapeElement.SetAttribute("src", shape.src);
            shapeElement.SetAttribute("type", "0");
        }

        /// <summary>
        /// 将传入数据打印
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private ApiResult Print(string data)
        {
            //图片质量
            int dpi = 600;
            // Bitmaps are rendered at this dpi, and the preview size is reported back at 96 units
            // per inch below.
            List<Bitmap> bitmaps = _Print(data, -1, dpi);
            List<PreviewImage> imgs = new List<PreviewImage>();
            for (int i = 0; i < bitmaps.Count; i++)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    var rep = new PreviewImage();
                    // Converts pixel size at the render dpi to 96-based units with integer
                    // division. For example, 4960 px at 600 dpi gives 4960*96/600 = 793. Each
                    // bitmap is disposed right after its PNG bytes are captured.
                    rep.Height = (bitmaps[i].Height * 96 / dpi);
                    rep.Width = (bitmaps[i].Width * 96 / dpi);
                    bitmaps[i].Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    bitmaps[i].Dispose();
                    rep.src = Convert.ToBase64String(ms.ToArray());
                    imgs.Add(rep);
                }
            }
            return Api(imgs);
        }

        /// <summary>
        /// Core render pipeline shared by RepPrint's print option and MbRepPrint. It merges posted
        /// data into the book, builds rc, template and shape XML, and overrides stored properties
        /// with the m_t_Prop rows. It then rewrites row and column sizes for flagged sheets,
        /// applies watermarks and placeholders, and returns ESCasePrint's bitmaps. The caller owns
        /// and must dispose the returned bitmaps.
        /// </summary>
        private List<Bitmap> _Print(string data, int activeSheet = -1, int dpi = 96)
        {
            string options = ConvertHelper.ToString(Request["options"]);
            // Only the part before the first '|' is kept. IndexOf greater than zero means an
            // options string starting with '|' is left whole.
            if (options.IndexOf('|') > 0)
            {
                options = options.Split('|')[0];//部分打印的options中会加上|SheetId，目前用不到
            }
            if (string.IsNullOrEmpty(options))
            {
                options = "1,0,1";
            }
            int activeSheetId = -1;
            bool printAll = true;
            // The third comma field of the options decides whether only the active sheet from the
            // request is printed. With the default "1,0,1" it is, so an empty options value always
            // reads activesheet.
            if (options.Split(',')[2] == "1")
            {
                activeSheetId = ConvertHelper.ToInt32(Request["activesheet"]);
            }
            //silverlight传入的activeSheet从0开始，通过sheets函数获取到的从1开始
            if (activeSheetId == 0)
            {
                // A request value of 0 maps to the activeSheet argument, or to sheet 1 when the
                // caller passed -1. MbRepPrint relies on this to print its chosen sheet.
                activeSheetId = activeSheet == -1 ? 1 : activeSheet;
            }
            Dictionary<int, bool> prtslave = new Dictionary<int, bool>();
            // Posted data is joined into the book's cells before the rc XML is built, so the
            // record reflects what the client submitted. MbRepPrint passes an empty string here.
            oWebBook.m_oXlBookData.cells = Util.JoinClnArrvToSession(data, oWebBook, false, false);
            // makeRcXml works on a clone so the book's template stays intact. tpXml is captured
            // after the call, so the template sent to the printer includes whatever makeRcXml
            // changed. MakeShapeXML still reads the original moTpRoot.
            XmlElement tpRoot = (XmlElement)oWebBook.moTpRoot.Clone();
            string rcXML = oWebBook.makeRcXml(tpRoot, false, printAll, activeSheetId);
            string tpXml = tpRoot.OuterXml;
            //MESD-25720单据打印支持批量打印
            string shapeXml = MakeShapeXML(oWebBook.moTpRoot, rcXML);
            string propXml = oWebBook.thisBook.PrintProp;
            //打印时属性从数据库中重新获取是为了避免真正的打印属性被打印控制操纵数据时临时修改的数据。
            propXml = PrintHelper.Print_getCasePrintProp(propXml);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(propXml);
            
                //重新从表中获取打印属性
                int sheetNumber = xmlDoc.DocumentElement.SelectNodes(string.Format("RT[@RtId='{0}']/Sheet", oWebBook.thisBook.RtId)).Count;
                for (int i = 1; i <= sheetNumber; i++)
                {
                    XmlNode sheetNode = xmlDoc.DocumentElement.SelectSingleNode(string.Format("RT[@RtId='{0}']/Sheet[@sh='{1}']", oWebBook.thisBook.RtId, i.ToString()));
                    // Every m_t_Prop row for sheet i overrides PropValue1 of the Prop with the
                    // same name, or appends a new Prop with PropType 0 when none exists. Only the
                    // ten names in the chain are looked up, so rows with other names are always
                    // appended. An empty m_t_Prop leaves the stored properties unchanged.
                    for (int j = 0; j < m_t_Prop.RecordNum; j++)
                    {
                        string propName = m_t_Prop.GetFldValue<string>("PropName", j);
                        if (m_t_Prop.GetFldValue<int>("SheetId", j) == i)
                        {
                            XmlNode targetPropNode = null;
                            if (propName.Equals("Orientation"))
                            {
                                targetPropNode = sheetNode.SelectSingleNode("Prop[@PropName='Orientation']");
                            }
                            else if (propName.Equals("Margin"))
                            {
                                targetPropNode = sheetNode.SelectSingleNode("Prop[@PropName='Margin']");
                            }
                            else if (propName.Equals("IgnoreColor"))
                            {
                                targetPropNode = sheetNode.SelectSingleNode("Prop[@PropName='IgnoreColor']");
                            }
                            else if (propName.Equals("PaperName"))
                            {
                                targetPropNode = sheetNode.SelectSingleNode("Prop[@PropName='PaperName']");
                            }
                            else if (propName.Equals("PaperHeight"))
                            {
                                targetPropNode = sheetNode.SelectSingleNode("Prop[@PropName='PaperHeight']");
                            }
                            else if (propName.Equals("PaperWidth"))
                            {
                                targetPropNode = sheetNode.SelectSingleNode("Prop[@PropName='PaperWidth']");
                            }
                            else if (propName.Equals("Zoom"))
                            {
                                targetPropNode = sheetNode.SelectSingleNode("Prop[@PropName='Zoom']");
                            }
                            else if (propName.Equals("FitToPagesWide"))
                            {
                                targetPropNode = sheetNode.SelectSingleNode("Prop[@PropName='FitToPagesWide']");
                            }
                            else if (propName.Equals("FitToPagesTall"))
                            {
                                targetPropNode = sheetNode.SelectSingleNode("Prop[@PropName='FitToPagesTall']");
                            }
                            else if (propName.Equals("PaperSize"))
                            {
                                targetPropNode = sheetNode.SelectSingleNode("Prop[@PropName='PaperSize']");
                            }

                            if (targetPropNode != null)
                            {
                                targetPropNode.Attributes.GetNamedItem("PropValue1").InnerText = m_t_Prop.GetFldValue<string>("PropValue1", j);
                            }
                            else
                            {
                                XmlElement pNode = sheetNode.OwnerDocument.CreateElement("Prop");
                                pNode.SetAttribute("PropType", "0");
                                pNode.SetAttribute("PropName", propName);
                                pNode.SetAttribute("PropValue1", m_t_Prop.GetFldValue<string>("PropValue1", j));
                                pNode.SetAttribute("PropValue2", "");
                                pNode.SetAttribute("DisplayValue", "");
                                sheetNode.AppendChild(pNode);
                            }

                        }
                    }
                    // A RefreshHeight Prop with PropValue1 equal to 1 marks the sheet for the row
                    // and column rewrite below. Sheets without that Prop are absent from prtslave
                    // and so are never rewritten.
                    XmlNode rpSheetNode = sheetNode.SelectSingleNode("Prop[@PropName='RefreshHeight']");
                    if (rpSheetNode != null)
                    {
                        //只有跟页签打印才做处理(在这里需要给出处理标志)
                        bool isNeedPrtSlave = Util.GetAttributeInt(rpSheetNode, "PropValue1", 0) == 1;
                        prtslave.Add(i, isNeedPrtSlave);
                    }
                }
            propXml = xmlDoc.DocumentElement.OuterXml;
            //处理用户在打印预览设置的纸型参数
            string sheetsSizeJsonStr = Request["sheetsSizeJsonStr"];
            if (string.IsNullOrEmpty(sheetsSizeJsonStr))
            {
                sheetsSizeJsonStr = "[]";
            }
            List<SheetSize> sheetsSize = ConvertHelper.ToJsonObj<List<SheetSize>>(sheetsSizeJsonStr);
            // xmlDoc is reused: the property XML has already been saved to propXml, and from here
            // on the document holds the template that becomes printer.TpXml.
            xmlDoc.LoadXml(tpXml);
            //对于没有找到默认规格数据的有指定规格行列数据的，把指定行列数据添加到rctp中
            Dictionary<double, List<SheetRow>> rchs = new Dictionary<double, List<SheetRow>>();
            Dictionary<double, List<SheetCol>> cwts = new Dictionary<double, List<SheetCol>>();
            for (int i = 0; i < sheetsSize.Count; i++)
            {
                // Only sheets flagged by RefreshHeight that also have an att/standard node get
                // their explicit row and column sizes replaced by the client's sizes. The
                // dictionaries are cleared per sheet, so groups never carry over between sheets.
                if (prtslave.ContainsKey(i + 1) && prtslave[i + 1])
                {
                    XmlNode node = xmlDoc.DocumentElement.SelectSingleNode("./WebContent/bk/sh[@i=" + (i + 1).ToString() + "]/att/standard");
                    if (node != null)
                    {
                        double h = Util.ParseDftDouble(Util.GetAttribute(node, "height"), 0);
                        double w = Util.ParseDftDouble(Util.GetAttribute(node, "width"), 0);
                        SheetSize oSheetSize = sheetsSize[i];
                        rchs.Clear();
                        cwts.Clear();
                        for (int j = 1; j < oSheetSize.Rows.Count; j++)
                        {//从第一行开始的，角标0的字典是第一行            
                            // The client row height is scaled by 0.75 and rounded to two decimals
                            // before being compared with the default. For example, 20 becomes
                            // 15.00 and is skipped when the default height is 15; 24 becomes 18.00
                            // and is grouped under 18.
                            double rowHr = ConvertHelper.ToDouble((oSheetSize.Rows[j].rowHeight * 0.75).ToString("0.00"));
                            if (rowHr != h)
                            {
                                if (!rchs.ContainsKey(rowHr))
                                {
                                    rchs.Add(rowHr, new List<SheetRow>());
                                }
                                rchs[rowHr].Add(oSheetSize.Rows[j]);
                            }
                        }
                        for (int j = 1; j < oSheetSize.Columns.Count; j++)
                        {
                            double colHr = ConvertHelper.ToDouble((oSheetSize.Columns[j].colHeight * 0.75).ToString("0.00"));
                            if (oSheetSize.Columns[j].colHeight != w)
                            {
                                if (!cwts.ContainsKey(colHr))
                                {
                                    cwts.Add(colHr, new List<SheetCol>());
                                }
                                cwts[colHr].Add(oSheetSize.Columns[j]);
                            }
                        }
                        // The rows element is cleared, attributes included, and rebuilt with one
                        // rowheight per distinct height. Consecutive row indexes merge into one
                        // range: rows 3, 4, 5 and 8 at 18 give ranges 3-5 and 8-8. This depends on
                        // Rows being in ascending index order.
                        XmlNode rowNode = xmlDoc.DocumentElement.SelectSingleNode("./WebContent/bk/sh[@i=" + (i + 1).ToString() + "]/att/rows");
                        rowNode.RemoveAll();
                        foreach (var item in rchs)
                        {
                            XmlElement rhnode = xmlDoc.CreateElement("rowheight");
                            rhnode.SetAttribute("height", Util.DftDoubleString(item.Key));
                            XmlElement rownode = xmlDoc.CreateElement("row");
                            rownode.SetAttribute("r1", item.Value[0].rowIndex.ToString());
                            rownode.SetAttribute("r2", item.Value[0].rowIndex.ToString());
                            rhnode.AppendChild(rownode);
                            for (int j = 1; j < item.Value.Count; j++)
                            {
                                if (item.Value[j - 1].rowIndex + 1 == item.Value[j].rowIndex)
                                {
                                    rownode.SetAttribute("r2", item.Value[j].rowIndex.ToString());
                                }
                                else
                                {
                                    rownode = xmlDoc.CreateElement("row");
                                    rownode.SetAttribute("r1", item.Value[j].rowIndex.ToString());
                                    rownode.SetAttribute("r2", item.Value[j].rowIndex.ToString());
                                    rhnode.AppendChild(rownode);
                                }
                            }
                            rowNode.AppendChild(rhnode);
                        }
                        // Columns are rebuilt the same way under cols, grouped by their scaled
                        // width, with consecutive column indexes merged into c1..c2 ranges.
                        XmlNode colNode = xmlDoc.DocumentElement.SelectSingleNode("./WebContent/bk/sh[@i=" + (i + 1).ToString() + "]/att/cols");
                        colNode.RemoveAll();
                        foreach (var item in cwts)
                        {
                            XmlElement wtnode = xmlDoc.CreateElement("colwidth");
                            wtnode.SetAttribute("width", Util.DftDoubleString(item.Key));
                            XmlElement colnode = xmlDoc.CreateElement("col");
                            colnode.SetAttribute("c1", item.Value[0].colIndex.ToString());
                            colnode.SetAttribute("c2", item.Value[0].colIndex.ToString());
                            wtnode.AppendChild(colnode);
                            for (int j = 1; j < item.Value.Count; j++)
                            {
                                if (item.Value[j - 1].colIndex + 1 == item.Value[j].colIndex)
                                {
                                    colnode.SetAttribute("c2", item.Value[j].colIndex.ToString());
                                }
                                else
                                {
                                    colnode = xmlDoc.CreateElement("col");
                                    colnode.SetAttribute("c1", item.Value[j].colIndex.ToString());
                                    colnode.SetAttribute("c2", item.Value[j].colIndex.ToString());
                                    wtnode.AppendChild(colnode);
                                }
                            }
                            colNode.AppendChild(wtnode);
                        }
                    }
                }
            }
            //处理水印：1优先设计器的配置，未配置的将web.config中配置的应用到所有页签
            //1、处理水印的开关，以及水印内容：
            XmlDocument propDoc = new XmlDocument();
            propDoc.LoadXml(propXml);
            XmlDocument m_xmlCss = new XmlDocument();
            //添加web.config中配置的水印
            ESWaterMarking mark = GetWaterMarking("", 0);
            XmlNodeList l = propDoc.DocumentElement.SelectNodes("RT/Sheet");
            for (int i = 0; i < l.Count; i++)
            {
                XmlNode sh = l.Item(i);
                XmlNode waterMarkingEnabledNode = sh.SelectSingleNode("Prop[@PropName='watermarkingenabled']");
                // Per sheet, watermarkingenabled "0" removes any WaterMarking node. "2" appends
                // the system watermark when the sheet has none and one is configured. Other values
                // keep the sheet's own node, and a sheet with no such Prop loses its node. The
                // continue statements move on to the next sheet.
                if (waterMarkingEnabledNode != null)
                {
                    XmlNode waterMarkingNode1 = sh.SelectSingleNode("WaterMarking");
                    switch (waterMarkingEnabledNode.Attributes.GetNamedItem("PropValue1").InnerText)
                    {
                        case "0":
                            if (waterMarkingNode1 == null)
                                continue;
                            sh.RemoveChild(waterMarkingNode1);
                            break;
                        case "2":
                            if (waterMarkingNode1 != null)
                                continue;
                            if (mark != null)
                            {
                                m_xmlCss.LoadXml(mark.ToXml(false));
                                sh.AppendChild(sh.OwnerDocument.ImportNode(m_xmlCss.DocumentElement, true));
                            }
                            break;
                    }
                }
                else
                {
                    XmlNode waterMarkingNode1 = sh.SelectSingleNode("WaterMarking");
                    if (waterMarkingNode1 != null)
                        sh.RemoveChild(waterMarkingNode1);
                }
            }
            //替换水印标记
            Dictionary<string, object> reservedVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // User info for the logged-in user fills reservedVal, whose keys become <key>
            // placeholders in the watermark text. The dictionary ignores case for lookups, but the
            // Replace calls match the placeholder text exactly.
            cESM oESM = new cESM();
            oESM.Connect(st, "", "");
            oESM.getUserInfo(ref reservedVal, st.loginInfo.userId);
            XmlDocument rcDoc = new XmlDocument();
            rcDoc.LoadXml(rcXML);
            l = propDoc.DocumentElement.SelectNodes("RT/Sheet");
            for (int i = 0; i < l.Count; i++)
            {
                XmlNode waterMarkingNode = l.Item(i).SelectSingleNode("WaterMarking");
                if (waterMarkingNode != null)
                {
                    string strWord = Pubfunc.getNodeAttr(waterMarkingNode, "word", "");
                    if (!string.IsNullOrEmpty(strWord))
                    {
                        //外部参考变量的处理:针对多张列表建卡负责人的处理
                        foreach (string k in reservedVal.Keys)
                        {
                            strWord = strWord.Replace("<" + k + ">", reservedVal[k].ToString());
                        }


                        if (oWebBook != null)
                        {
                            // Placeholders of the form <T{TabId}.F{fldId}> are replaced with the
                            // txt attribute of the matching field in the rc XML, for Table-style
                            // tabs only. For example, <T2.F5> becomes the txt of
                            // t[@i='2']/r/f[@i='5']. Fields with no rc node leave their
                            // placeholder untouched.
                            for (int j = 0; j < oWebBook.Tabs.Count; j++)
                            {
                                XlTable t = oWebBook.Tabs.Item(j);
                                if (t.Style == CESEnum_TabStyle.Table)
                                {
                                    for (int k = 0; k < t.Flds.Count; k++)
                                    {
                                        XlField f = t.Flds[k];
                                        string fid = "T" + t.TabId + ".F" + f.fldId;
                                        fid = "<" + fid + ">";
                                        XmlElement tfe = (XmlElement)rcDoc.DocumentElement.SelectSingleNode("t[@i='" + t.TabId + "']/r/f[@i='" + f.fldId + "']");
                                        if (tfe != null)
                                        {
                                            strWord = strWord.Replace(fid, Pubfunc.getNodeAttr(tfe, "txt", ""));
                                        }
                                    }
                                }
                            }
                        }
                        Util.SetAttribute(waterMarkingNode, "word", strWord);
                    }
                }

            }
            propXml = propDoc.DocumentElement.OuterXml;
            //20180705：修复传入DataTable打印时，日期格式无法被处理的问题。
            System.Globalization.NumberFormatInfo applogNumberFormat = Util.ChgDftNumberFormats(null);
            //打印
            ESCasePrint printer = new ESCasePrint();
            // The printer attaches to the same local store name, built from the session id, that
            // RepPrint and MbRepPrint open with CreateDba2Local. KickOff must run after all XML
            // inputs are set and before PrintPage. The "|1" suffix is appended to whatever options
            // remain.
            printer.ConnectLocal("ESPrint_" + thisConn.m_stateForBradeTix.loginInfo.sesId);
            printer.App = 2;
            printer.Dpi = dpi;
            printer.TpXml = xmlDoc.DocumentElement.OuterXml;
            printer.RcXml = rcXML;
            printer.PropXml = propXml;
            printer.Options = options + "|1";
            printer.ShapeXml = shapeXml;
            printer.KickOff();
            List<Bitmap> imgs = printer.PrintPage();
            Util.ChgDftNumberFormats(applogNumberFormat);
           
            return imgs;

        }

        /// <summary>
        /// Reads a watermark through ESSheetPropRepo. A repository error is reported with
        /// EchoError, but the method still returns whatever mark the repo produced, so callers must
        /// check it for null.
        /// </summary>
        ESWaterMarking GetWaterMarking(string rtId, int sheetId)
        {
            ESSheetPropRepo repo = new ESSheetPropRepo();
            repo.Connect(st, "", "");
            ESWaterMarking mark = repo.GetWaterMarking(rtId, sheetId);
            if (!string.IsNullOrEmpty(repo.ErrDescription))
            {
                EchoError(repo);
            }
            return mark;
        }

        /// <summary>
        /// 方法描述：为页面配置打印参数
        /// 备注：获取属性顺序有影响
        /// </summary>
        private ApiResult GetPrinterProp(EsWeb.Utility.ESWebCore.WebBookRepo oWebBook)
        {
            // Uses the print property XML stored on the loaded book.
            return GetPrinterProp(oWebBook.thisBook.PrintProp);
        }

        /// <summary>
        /// Flattens each sheet's print properties into keys such as orientation_1 and paperName_2.
        /// It then lists every paper as papers_{j}_name/_no/_width/_height, with paperCount and
        /// sheetCount. Repeated sh ids would make Dictionary.Add throw.
        /// </summary>
        private ApiResult GetPrinterProp(string prtXml)
        {
            XmlDocument xmlDoc = new XmlDocument();

            Dictionary<string, string> printerProp = new Dictionary<string, string>();
            List<PaperSize> customPapers = new List<PaperSize>();
            xmlDoc.LoadXml(prtXml);
            XmlNodeList l = xmlDoc.DocumentElement.SelectNodes("RT/Sheet");
            for (int i = 0; i < l.Count; i++)
            {
                XmlNode sh = l.Item(i);
                string sheetId = sh.Attributes.GetNamedItem("sh").InnerText;

                XmlNode att;
                att = sh.SelectSingleNode("./Prop[@PropName='Orientation']");
                if (att != null)
                {
                    // Each property is optional: a sheet without the Prop simply lacks the key,
                    // and the client must fall back to its own default.
                    printerProp.Add("orientation_" + sheetId, att.Attributes.GetNamedItem("PropValue1").InnerText);
                }
                att = sh.SelectSingleNode("./Prop[@PropName='Margin']");
                if (att != null)
                {
                    printerProp.Add("margin_" + sheetId, att.Attributes.GetNamedItem("PropValue1").InnerText);
                }
                att = sh.SelectSingleNode("./Prop[@PropName='IgnoreColor']");
                if (att != null)
                {
                    printerProp.Add("ignoreColor_" + sheetId, att.Attributes.GetNamedItem("PropValue1").InnerText);
                }
                att = sh.SelectSingleNode("./Prop[@PropName='PaperName']");
                if (att != null)
                {
                    // A PaperName Prop also yields a custom PaperSize. Its height and width come
                    // from the PaperHeight and PaperWidth Props when present, parsed with
                    // Int32.Parse, which throws on non-numeric text. Both are only read inside
                    // this branch.
                    PaperSize paper = new PaperSize();
                    printerProp.Add("paperName_" + sheetId, att.Attributes.GetNamedItem("PropValue1").InnerText);
                    paper.PaperName = att.Attributes.GetNamedItem("PropValue1").InnerText;

                    att = sh.SelectSingleNode("./Prop[@PropName='PaperHeight']");
                    if (att != null)
                    {
                        printerProp.Add("paperHeight_" + sheetId, att.Attributes.GetNamedItem("PropValue1").InnerText);
                        paper.Height = Int32.Parse(att.Attributes.GetNamedItem("PropValue1").InnerText);
                    }
                    att = sh.SelectSingleNode("./Prop[@PropName='PaperWidth']");
                    if (att != null)
                    {
                        printerProp.Add("paperWidth_" + sheetId, att.Attributes.GetNamedItem("PropValue1").InnerText);
                        paper.Width = Int32.Parse(att.Attributes.GetNamedItem("PropValue1").InnerText);
                    }
                    att = sh.SelectSingleNode("./Prop[@PropName='PaperSize']");
                    if (att != null)
                    {
                        // The PaperSize Prop is exposed under paperNo_, the same key SaveConfig
                        // and WpsPrint read back when storing it as PaperSize.
                        printerProp.Add("paperNo_" + sheetId, att.Attributes.GetNamedItem("PropValue1").InnerText);
                    }

                    // Custom papers are kept once per name, so two sheets using the same paper add
                    // it only once.
                    if (!customPapers.Exists(t => t.PaperName == paper.PaperName))
                    {
                        customPapers.Add(paper);
                    }
                }

                att = sh.SelectSingleNode("./Prop[@PropName='Zoom']");
                if (att != null)
                {
                    printerProp.Add("zoom_" + sheetId, att.Attributes.GetNamedItem("PropValue1").InnerText);
                }
                att = sh.SelectSingleNode("./Prop[@PropName='FitToPagesWide']");
                if (att != null)
                {
                    printerProp.Add("fitToPagesWide_" + sheetId, att.Attributes.GetNamedItem("PropValue1").InnerText);
                }
                att = sh.SelectSingleNode("./Prop[@PropName='FitToPagesTall']");
                if (att != null)
                {
                    printerProp.Add("fitToPagesTall_" + sheetId, att.Attributes.GetNamedItem("PropValue1").InnerText);
                }
            }
            printerProp.Add("sheetCount", (l.Count).ToString());

            //纸型信息
            List<PaperSize> list = Util.GetPaperSize();

            //把自定义的纸型，添加到List的最前面,来自css
            if (customPapers.Count > 0)
            {
                foreach (var item in customPapers)
                {
                    // Custom papers not already in the system list are inserted at the front one
                    // by one, which reverses their order. Customs A then B end up as B, A,
                    // followed by the system papers.
                    if (!list.Exists(t => { return t.PaperName == item.PaperName; }))
                    {
                        list.Insert(0, item);
                    }
                }
            }

            for (int j = 0; j < list.Count; j++)
            {
                printerProp.Add("papers_" + j + "_name", list[j].PaperName);
                printerProp.Add("papers_" + j + "_no", list[j].RawKind.ToString());
                printerProp.Add("papers_" + j + "_width", list[j].Width.ToString());
                printerProp.Add("papers_" + j + "_height", list[j].Height.ToString());
            }
            printerProp.Add("paperCount", list.Count.ToString());
            return Api(printerProp);
        }
        /// <summary>
        /// Builds the empty schema for m_t_Prop. The columns mirror a Prop node's attributes, plus
        /// AppName, RtId and SheetId to key each row.
        /// </summary>
        private BOTable GetPropTable()
        {
            BOTable table = new BOTable();
            table.SetTableName("_prop", "", "", "", "");
            table.AddField("AppName", ESDataTypes.TextType);
            table.AddField("RtId", ESDataTypes.TextType);
            table.AddField("SheetId", ESDataTypes.IntType);
            table.AddField("PropType", ESDataTypes.IntType);
            table.AddField("PropName", ESDataTypes.TextType);
            table.AddField("PropValue1", ESDataTypes.TextType);
            table.AddField("PropValue2", ESDataTypes.TextType);
            table.AddField("DisplayValue", ESDataTypes.TextType);
            return table;
        }
        /// <summary>
        /// Writes one property row at the index the caller supplies; callers number rows
        /// consecutively from 0. PropType, PropValue2 and DisplayValue are left unset, and _Print
        /// only reads PropName, SheetId and PropValue1.
        /// </summary>
        private void AddSheetProp(int sheetId, string propName, string propValue, int rowIndex)
        {
            m_t_Prop.SetFldValue("AppName", thisConn.m_stateForBradeTix.db, rowIndex);
            m_t_Prop.SetFldValue("RtId", oWebBook.thisBook.RtId, rowIndex);
            m_t_Prop.SetFldValue("SheetId", sheetId, rowIndex);
            m_t_Prop.SetFldValue("PropName", propName, rowIndex);
            m_t_Prop.SetFldValue("PropValue1", propValue, rowIndex);
        }
        /// <summary>
        /// 保存配置
        /// </summary>
        private void SaveConfig()
        {
            // Rows are written sheet by sheet, ten per sheet: sheet 1 uses rows 0-9 and sheet 2
            // rows 10-19. A missing or zero sheetCount returns at once, leaving m_t_Prop empty so
            // the stored properties print unchanged.
            int rowIndex = 0;
            int sheetCount = ConvertHelper.ToInt32(Request["sheetCount"]);
            if (sheetCount == 0)
                return;
            // Each property falls back to a fixed default when the request value is blank. Any
            // exception is swallowed, so m_t_Prop may be only partly filled and printing still
            // goes ahead.
            try
            {
                for (int i = 1; i <= sheetCount; i++)
                {
                    string orientation = ConvertHelper.ToString(Request["orientation_" + i.ToString()]);
                    if (string.IsNullOrWhiteSpace(orientation))
                        orientation = "1";
                    AddSheetProp(i, "Orientation", orientation, rowIndex);
                    rowIndex++;

                    string margin = ConvertHelper.ToString(Request["margin_" + i.ToString()]);
                    if (string.IsNullOrWhiteSpace(margin))
                        margin = "0|0|0|0";
                    AddSheetProp(i, "Margin", margin, rowIndex);
                    rowIndex++;


                    string ignoreColor = ConvertHelper.ToString(Request["ignoreColor_" + i.ToString()]);
                    if (string.IsNullOrWhiteSpace(ignoreColor))
                        ignoreColor = "0";
                    AddSheetProp(i, "IgnoreColor", ignoreColor, rowIndex);
                    rowIndex++;

                    string paperName = ConvertHelper.ToString(Request["paperName_" + i.ToString()]);
                    if (string.IsNullOrWhiteSpace(paperName))
                        paperName = "A4";
                    AddSheetProp(i, "PaperName", paperName, rowIndex);
                    rowIndex++;

                    // The default paper is named A4 with width 2100 and height 2970. These are in
                    // the same unit as LoadPrinterProp, which stores w*10 for a w given in
                    // millimetres.
                    string paperWidth = ConvertHelper.ToString(Request["paperWidth_" + i.ToString()]);
                    if (string.IsNullOrWhiteSpace(paperWidth))
                        paperWidth = "2100";
                    AddSheetProp(i, "PaperWidth", paperWidth, rowIndex);
                    rowIndex++;

                    string paperHeight = ConvertHelper.ToString(Request["paperHeight_" + i.ToString()]);
                    if (string.IsNullOrWhiteSpace(paperHeight))
                        paperHeight = "2970";
                    AddSheetProp(i, "PaperHeight", paperHeight, rowIndex);
                    rowIndex++;

                    string zoom = ConvertHelper.ToString(Request["zoom_" + i.ToString()]);
                    if (string.IsNullOrWhiteSpace(zoom))
                        zoom = "100";
                    AddSheetProp(i, "Zoom", zoom, rowIndex);
                    rowIndex++;

                    string fitToPagesWide = ConvertHelper.ToString(Request["fitToPagesWide_" + i.ToString()]);
                    if (string.IsNullOrWhiteSpace(fitToPagesWide))
                        fitToPagesWide = "0";
                    AddSheetProp(i, "FitToPagesWide", fitToPagesWide, rowIndex);
                    rowIndex++;

                    string fitToPagesTall = ConvertHelper.ToString(Request["fitToPagesTall_" + i.ToString()]);
                    if (string.IsNullOrWhiteSpace(fitToPagesTall))
                        fitToPagesTall = "0";
                    AddSheetProp(i, "FitToPagesTall", fitToPagesTall, rowIndex);
                    rowIndex++;

                    string paperNo = ConvertHelper.ToString(Request["paperNo_" + i.ToString()]);

                    if (string.IsNullOrWhiteSpace(paperNo))
                        paperNo = "9";
                    AddSheetProp(i, "PaperSize", paperNo, rowIndex);
                    rowIndex++;


                }

            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 打印日志记录
        /// </summary>
        public ApiResult PrtLog(string rcId, int tId, string wiId)
        {
            // Records a print through cRepCaseRepo.setPrintTime. A failure is reported with
            // EchoError, but the method still returns a plain Api result.
            cRepCaseRepo repo = new cRepCaseRepo();
            repo.Connect(st, "", "");
            bool success = repo.setPrintTime(rcId, tId, wiId);
            if (!success)
            {
                EchoError(repo);
            }
            return Api();
        }
        //------------------------------------------报告单打印方法---------------------

        public ApiResult CheckPrintTimes(string kk)
        {
            // Loads the book into the oWebBook field and asks the repository whether it can still
            // be printed, passing its RtId, RcId and wftId. The boolean result is returned as is.
            oWebBook = LoadCase(kk);
            cRepCaseRepo repo = new cRepCaseRepo();
            repo.Connect(st, "", "");
            bool result = repo.CheckPrintTimes(oWebBook.thisBook.RtId, oWebBook.thisBook.RcId, oWebBook.thisBook.wftId);
            return Api(result);
        }
        //报告单打印也需要打印文本select的属性所以和表单打印使用同一个方法
        /// <summary>
        /// 报告单打印接口
        /// </summary>
        /// <param name="data">需要打印的数据</param>
        /// <returns></returns>
        public ApiResult RepPrint(string data)
        {
            // Without a connection the request fails with message R84032 before any book is
            // loaded.
            if (thisConn == null)
            {
                return Api(-1, mRm.GetString("R84032"));
            }
            //MESD-66956报告单中的设计器预览页面点打印报错：未在本地计算机上注册“OWC10.Spreadsheet.11”打印 
            bool design = ConvertHelper.ToString(Request["design"]) == "1";
            // design=1 builds a fresh preview book from the rtId in the request. Otherwise the
            // book is rebuilt from the session's ESRepcases dictionary entry keyed by kk, and a
            // missing entry gives the same R84032 error.
            if (design)
            {
                oWebBook = new WebBookRepo(st);
                string rtId = ConvertHelper.ToString(Request["rtId"]);
                bool result = oWebBook.NewBookForPreview(rtId);
                if (!result)
                {
                    return Api(oWebBook.ErrNumber, oWebBook.ErrDescription);
                }
            }
            else
            {
                string reppickno = ConvertHelper.ToString(Request["kk"]);

                Dictionary<string, EsWeb.Utility.ESWebCore.SessionCaseBook> esRepCases = Session.Get<Dictionary<string, EsWeb.Utility.ESWebCore.SessionCaseBook>>("ESRepcases");
                esRepCases.TryGetValue(reppickno, out EsWeb.Utility.ESWebCore.SessionCaseBook sessionCase);
                if (sessionCase == null)
                {
                    return Api(-1, mRm.GetString("R84032"));
                }
                oWebBook = new WebBookRepo(st, sessionCase, true);
            }

            // The local store opened here shares its name with the one ESCasePrint connects to in
            // _Print. It is closed in finally whichever option runs, and m_t_Prop is recreated
            // empty for each request.
            IDBAccessor db = CreateDba2Local("ESPrint_" + thisConn.m_stateForBradeTix.loginInfo.sesId);
            m_t_Prop = GetPropTable();
            try
            {
                // Dispatches on the lowercased option: printerprop, print or log. Any other value
                // falls through to the plain Api result at the end.
                string option = ConvertHelper.ToString(Request["option"]).ToLower();
                if (option.Equals("printerprop")) //这个貌似也不会被走到，应该在加载的时候就已经调用接口了
                {
                    // Printer properties are merged with the book's sheet list so the client gets
                    // both in one object.
                    var ret = Util.Mixin(GetPrinterProp(oWebBook).data, new object[] { new { sheets = oWebBook.m_oXlBookData.sheets } });
                    return Api(ret);
                }
                else if (option.Equals("print"))
                {
                    //没有设计器的报告单不需要系统配置，用户可以直接缩放打印，或者选择规格直接打印。
                    SaveConfig();
                    return Print(data);
                }
                else if (option.Equals("log"))
                {
                    //如果为设计器预览，不执行打印后规则
                    if (!design)
                    {
                        //在报告单打印输出时执行的规则：报告单打印时将原有的报告单版面视为原输出，此处还是跟建卡的预览时保持一致，执行url中已经传入的rules
                        //旧的报告单已经和预览时的规则不一样了，预览的是所有传入的规则，实际点了打印后执行的是根据openby判断出url中
                        if (oWebBook.thisBook.RulesAll != null && oWebBook.thisBook.RulesAll.Count > 0)
                        {
                            // Collects the ids of rules whose comma-separated Op list contains the
                            // AfterPrint operation, joined with commas. They run through
                            // Rule_Apply as a manual apply. The same wfGO and hideId variables
                            // fill two ref slots each, so their returned values are not kept
                            // separately.
                            string wfRuleIds = string.Join(",", oWebBook.thisBook.RulesAll.FindAll(o =>
                            Pubfunc.f_itemExists(((int)ESEnum_Op.AfterPrint).ToString(), o.Op, ",")).Select(o => o.Id));
                            if (!string.IsNullOrEmpty(wfRuleIds))
                            {
                                Rules rulesobj = new Rules(oWebBook, st);
                                //vNextIds, backList,  note, runningWfId, aimWiId, backType, ref wfgo, nodes
                                string hideId = "";
                                bool wfGO = false;
                                rulesobj.Rule_Apply("manualApply", Util.ToList<string>(wfRuleIds, ','), null, ref wfGO, ref wfGO, ref hideId, ref hideId, false);
                            }
                        }
                    }
                    //记录操作的为到达式
                    return PrtLog(oWebBook.thisBook.RcId, oWebBook.thisBook.wftId, string.IsNullOrEmpty(oWebBook.thisBook.WiId) ? oWebBook.thisBook.OpenWiId : oWebBook.thisBook.WiId);
                }
            }
            catch (ThreadAbortException)
            {
                //不需要处理
            }
            catch (Exception e)
            {
                return Api(-1, e.ToString());
            }
            finally
            {
                db.CloseConn();
            }
            return Api();
        }
        //---------------------------------------------------报告单打印 wps -----------------------
        ApiResult WpsPrint(EsWeb.Utility.ESWebCore.WebBookRepo oWebBook, int activesheet, string sOptions)
        {
            if (sOptions.IndexOf('|') > 0)
            {
                sOptions = sOptions.Split('|')[0];//部分打印的options中会加上|SheetId，目前用不到
            }
            int activeSheetId = -1;
            if (sOptions.Split(',')[2] == "1")
            {
                activeSheetId = activesheet;
            }
            string sProp = oWebBook.thisBook.PrintProp;
            XmlElement tpRoot = oWebBook.WpsMakeTpRoot(ref sProp);
            string sRc = oWebBook.makeRcXml(tpRoot, false, true, activeSheetId);

            return WpsPrint(tpRoot, sProp, sRc, sOptions);
        }
        /// <summary>
        /// Prints from ready-made template, property and rc XML. Per-sheet properties come straight
        /// from the form fields rather than from m_t_Prop; watermarks and placeholders are then
        /// handled as in _Print. Pages are returned as BMP base64 images at their pixel size. This
        /// overload has no book parameter, so GetPicOnTmp and the placeholder loop use the oWebBook
        /// field.
        /// </summary>
        ApiResult WpsPrint(XmlElement tpRoot, string sProp, string sRc, string sOptions)
        {
            string shapeXml = MakeShapeXML(tpRoot, sRc);

            sProp = PrintHelper.Print_getCasePrintProp(sProp);

            
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sProp);
            int sheetNumber = doc.DocumentElement.SelectNodes("RT/Sheet").Count;

            // Sets one Prop on a sheet: an empty form value is replaced by the default, then
            // PropValue1 of an existing Prop is updated or a new Prop with PropType 0 is appended.
            Action<XmlNode, string, string, string> fun = (sh, prop, val, _default) =>
            {
                if(string.IsNullOrEmpty(val)){
                    val = _default;
                }
                XmlNode nn = sh.SelectSingleNode(string.Format("Prop[@PropName='{0}']", prop));
                if (nn != null)
                {
                    nn.Attributes.GetNamedItem("PropValue1").InnerText = val;
                }
                else
                {
                    XmlElement pNode = sh.OwnerDocument.CreateElement("Prop");
                    pNode.SetAttribute("PropType", "0");
                    pNode.SetAttribute("PropName", prop);
                    pNode.SetAttribute("PropValue1", val);
                    pNode.SetAttribute("PropValue2", "");
                    pNode.SetAttribute("DisplayValue", "");
                    sh.AppendChild(pNode);
                }
            };

            for (int i = 1; i <= sheetNumber; i++)
            {
                // Sheets are again looked up by sh = 1..n, so the property XML must number them
                // consecutively from 1.
                XmlNode sheetNode = doc.DocumentElement.SelectSingleNode(string.Format("RT/Sheet[@sh='{0}']", i.ToString()));
                fun(sheetNode, "Orientation", Request.Form["orientation_" + i.ToString()], "1");
                fun(sheetNode, "Margin", Request.Form["margin_" + i.ToString()], "0|0|0|0");
                fun(sheetNode, "IgnoreColor", Request.Form["ignoreColor_" + i.ToString()], "0");
                fun(sheetNode, "PaperName", Request.Form["paperName_" + i.ToString()], "A4");
                fun(sheetNode, "PaperWidth", Request.Form["paperWidth_" + i.ToString()], "2100");
                fun(sheetNode, "PaperHeight", Request.Form["paperHeight_" + i.ToString()], "2970");
                fun(sheetNode, "Zoom", Request.Form["zoom_" + i.ToString()], "100");
                fun(sheetNode, "FitToPagesWide", Request.Form["fitToPagesWide_" + i.ToString()], "0");
                fun(sheetNode, "FitToPagesTall", Request.Form["fitToPagesTall_" + i.ToString()], "0");
                fun(sheetNode, "PaperSize", Request.Form["paperNo_" + i.ToString()], "9");
            }
            sProp = doc.DocumentElement.OuterXml;
            //处理水印
            //1、处理水印的开关，以及水印内容：
            XmlDocument propDoc = new XmlDocument();
            propDoc.LoadXml(sProp);
            XmlDocument m_xmlCss = new XmlDocument();
            //添加web.config中配置的水印
            ESWaterMarking mark = GetWaterMarking("", 0);
            XmlNodeList l = propDoc.DocumentElement.SelectNodes("RT/Sheet");
            for (int i = 0; i < l.Count; i++)
            {
                XmlNode sh = l.Item(i);
                XmlNode waterMarkingEnabledNode = sh.SelectSingleNode("Prop[@PropName='watermarkingenabled']");
                if (waterMarkingEnabledNode != null)
                {
                    XmlNode waterMarkingNode1 = sh.SelectSingleNode("WaterMarking");
                    switch (waterMarkingEnabledNode.Attributes.GetNamedItem("PropValue1").InnerText)
                    {
                        case "0":
                            if (waterMarkingNode1 == null)
                                continue;
                            sh.RemoveChild(waterMarkingNode1);
                            break;
                        case "2":
                            if (waterMarkingNode1 != null)
                                continue;
                            if (mark != null)
                            {
                                m_xmlCss.LoadXml(mark.ToXml(false));
                                sh.AppendChild(sh.OwnerDocument.ImportNode(m_xmlCss.DocumentElement, true));
                            }
                            break;
                    }
                }
                else
                {
                    XmlNode waterMarkingNode1 = sh.SelectSingleNode("WaterMarking");
                    if (waterMarkingNode1 != null)
                        sh.RemoveChild(waterMarkingNode1);
                }
            }

            //替换水印标记
            Dictionary<string, object> reservedVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            cESM oESM = new cESM();
            oESM.Connect(st, "", "");
            oESM.getUserInfo(ref reservedVal, st.loginInfo.userId);
            XmlDocument rcDoc = new XmlDocument();
            rcDoc.LoadXml(sRc);
            l = propDoc.DocumentElement.SelectNodes("RT/Sheet");
            for (int i = 0; i < l.Count; i++)
            {
                XmlNode waterMarkingNode = l.Item(i).SelectSingleNode("WaterMarking");
                if (waterMarkingNode != null)
                {
                    string strWord = Pubfunc.getNodeAttr(waterMarkingNode, "word", "");
                    if (!string.IsNullOrEmpty(strWord))
                    {
                        //外部参考变量的处理:针对多张列表建卡负责人的处理
                        foreach (string k in reservedVal.Keys)
                        {
                            strWord = strWord.Replace("<" + k + ">", reservedVal[k].ToString());
                        }


                        // This refers to the controller field. When a WPS entry point never set
                        // it, the field placeholders stay in the text and only the user-info
                        // placeholders are replaced.
                        if (oWebBook != null)
                        {
                            for (int j = 0; j < oWebBook.Tabs.Count; j++)
                            {
                                XlTable t = oWebBook.Tabs.Item(j);
                                if (t.Style == CESEnum_TabStyle.Table)
                                {
                                    for (int k = 0; k < t.Flds.Count; k++)
                                    {
                                        XlField f = t.Flds[k];
                                        string fid = "T" + t.TabId + ".F" + f.fldId;
                                        fid = "<" + fid + ">";
                                        XmlElement tfe = (XmlElement)rcDoc.DocumentElement.SelectSingleNode("t[@i='" + t.TabId + "']/r/f[@i='" + f.fldId + "']");
                                        if (tfe != null)
                                        {
                                            strWord = strWord.Replace(fid, Pubfunc.getNodeAttr(tfe, "txt", ""));
                                        }
                                    }
                                }
                            }
                        }
                        Util.SetAttribute(waterMarkingNode, "word", strWord);
                    }
                }

            }
            sProp = propDoc.DocumentElement.OuterXml;


            //打印
            ESCasePrint printer = new ESCasePrint();
            printer.ConnectLocal("ESPrint_" + thisConn.m_stateForBradeTix.loginInfo.sesId);
            // Dpi is not set here, so rendering uses ESCasePrint's own default. That is why Width
            // and Height below are passed on unscaled.
            printer.App = 2;
            printer.TpXml = tpRoot.OuterXml;
            printer.RcXml = sRc;
            printer.PropXml = sProp;
            printer.Options = sOptions + "|1";
            printer.ShapeXml = shapeXml;
            printer.KickOff();
            List<Bitmap> imgs = printer.PrintPage();
            List<PreviewImage> rets = new List<PreviewImage>();
            for (int i = 0; i < imgs.Count; i++)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    var rep = new PreviewImage();
                    rep.Height = imgs[i].Height;
                    rep.Width = imgs[i].Width;
                    // Pages are encoded as BMP, unlike the PNG used by Print and MbRepPrint. Each
                    // bitmap is disposed once its bytes are captured.
                    imgs[i].Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    imgs[i].Dispose();
                    rep.src = Convert.ToBase64String(ms.ToArray());
                    rets.Add(rep);
                }
            }
            return Api(rets);
        }


        /// <summary>
        /// Builds a preview from a css string, a property XML and a template id, without a stored
        /// case. The css root becomes tpRoot's first child and the RT table XML its second. This
        /// order matters, because MakeShapeXML reads the sheet layout from tpRoot's first child.
        /// </summary>
        public ApiResult WpsPreView(string rtId, string css, string prt, string options = "")
        {
            //1.WebBookRepo 的 moTpRoot 其实是一个tpXml，这里手动打印时要先手动构造出css将它拼接；因为以前在treport.aspx这个页面本来就有模板，它构造出了js， 多了一层js阶段。
            XmlDocument cssDoc = new XmlDocument();
            cssDoc.LoadXml(css);
            XmlElement cssTp = cssDoc.DocumentElement;
            // tpRoot is created by cssDoc but never attached to it, so reloading cssDoc below
            // leaves tpRoot and the moved css node intact. The next document element can then be
            // moved in too.
            XmlElement tpRoot = cssDoc.CreateElement("tp");
            tpRoot.AppendChild(cssTp);
            //2.再拼接模板
            ESRtTableRepo repo = new ESRtTableRepo();
            repo.Connect(st, "", "");
            string rts = repo.GetAll(rtId, true, false, false, false).GenerateXML(false,"", "",null);
            cssDoc.LoadXml(rts);
            tpRoot.AppendChild(cssDoc.DocumentElement);
            // A blank rc XML is produced for the whole template, with -1 meaning no single active
            // sheet.
            string sRc = new EsWeb.Utility.ESWebCore.WebBookRepo(st).WpsMakeRcXmlForPreview(tpRoot,true, -1);           
            string sProp = prt;

            return WpsPrint(tpRoot, sProp, sRc, options);
        }

        /// <summary>
        /// Returns printer properties for a property XML supplied by the caller instead of one
        /// stored on a book.
        /// </summary>
        public ApiResult WpsPreViewPrtProp(string prt)
        {
            return GetPrinterProp(prt);
        }
        public ApiResult WpsGetPrinterProp(string kk)
        {
            WebBookRepo oWebBook = LoadCase(kk);
            return GetPrinterProp(oWebBook);
        }
        /// <summary>
        /// Initialises the book's print properties, then computes the default for overlap printing.
        /// It is true only when at least one Overprint Prop exists and none has PropValue1 "0".
        /// Sheets with 1 and 1 give true, sheets with 1 and 0 give false, and no Overprint Props
        /// give false.
        /// </summary>
        public ApiResult WpsInitPrt(string kk)
        {
            var oWebBook = LoadCase(kk);
            oWebBook.WpsInitPrintProp();
            CaseBookInfo xlBookInfo = oWebBook.thisBook;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xlBookInfo.PrintProp);

            XmlElement root = doc.DocumentElement;
            //计算重叠打印的默认选项
            bool dft = false;
            XmlNodeList nl = root.SelectNodes("RT/Sheet/Prop[@PropName='Overprint']");
            if (nl.Count > 0)
            {
                dft = true;
                foreach (var item in nl)
                {
                    if (((XmlElement)item).GetAttribute("PropValue1") == "0")
                    {
                        dft = false;
                        break;
                    }
                }
            }
            //将值返回给前端
            return Api(new { isOverlap = dft });
        }
        public ApiResult WpsPrtLog(string kk)
        {

            // Logs the print for the book loaded from kk, using WiId or falling back to OpenWiId
            // as RepPrint does.
            CaseBookInfo xlBookInfo = LoadCase(kk).thisBook;
            //记录操作的为到达式
            return PrtLog(xlBookInfo.RcId, xlBookInfo.wftId, string.IsNullOrEmpty(xlBookInfo.WiId) ? xlBookInfo.OpenWiId : xlBookInfo.WiId);
        }

        //最复杂的入口
        public ApiResult WpsRepPrint(string kk, int activesheet = 0, string options = "", string data = "", string vals = "")
        {
            //为了要计算打印属性，需要解析被界面操作的数据
            WebBookRepo oWebBook = LoadCase(kk);
            // data is a JSON list of FldVal values set into the book, and vals a list of CellValue
            // print values. Both are applied before the print properties are computed.
            // Deserialisation runs outside the try, so malformed JSON is not turned into a -1
            // result here.
            if (!string.IsNullOrEmpty(data)) //insert data to book
            {
                var jsObj = Newtonsoft.Json.JsonConvert.DeserializeObject<List<FldVal>>(data);
                oWebBook.JsCaseBook.SetVals(jsObj);
            }
            if (!string.IsNullOrEmpty(vals))
            {
                var jsObj = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CellValue>>(vals);
                oWebBook.JsCaseBook.SetPrtVals(jsObj);
            }
            try
            {
                // The book here is a local variable passed to WpsPrint and does not replace the
                // oWebBook field.
                return WpsPrint(oWebBook, activesheet, options);
            }
            catch (ThreadAbortException)
            {
                //不需要处理
            }
            catch (Exception e)
            {
                return Api(-1, e.ToString());
            }
            return Api();
        }

        //------------------微站相关打印方法---------------------------------,与WpsRepPrint 代码是复制的。

        /// <summary>
        /// 获取模板中打印单元信息（页签号、页签名）
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        public ApiResult MbPrintSheets(string rtId)
        {
            // Lists the template's visible sheets with their paper name and size. GetCss returning
            // an empty string or the literal "a" maps to errors R84216 and R84217. A template that
            // fails to parse returns R84218 followed by the parser message.
            cTmpRepo oTmpRepo = new cTmpRepo();
            oTmpRepo.Connect(st, "", "");
            string tpStr = oTmpRepo.GetCss(rtId, false);
            if (string.IsNullOrEmpty(tpStr))
            {
                return Api(-1, mRm.GetString("R84216"));
            }
            if (tpStr == "a")
            {
                return Api(-1, mRm.GetString("R84217"));
            }
            XmlDocument tpXmlDoc = new XmlDocument();
            try
            {
                tpXmlDoc.LoadXml(tpStr);
            }
            catch (Exception ex)
            {
                return Api(-1, mRm.GetString("R84218") + ex.Message);
            }
            XmlElement root = (XmlElement)tpXmlDoc.SelectSingleNode("//bk");
            Dictionary<string, string> names = new Dictionary<string, string>();
            // Walks the first bk element's children. Sheets with hide="1" are left out, and the
            // rest map sheet name to sheet id, so two visible sheets with the same name make Add
            // throw.
            foreach (XmlElement sheet in root.ChildNodes)
            {
                if (!sheet.HasAttribute("hide") || sheet.GetAttribute("hide") != "1")
                {
                    string sheetName = sheet.GetAttribute("n");
                    string sheetId = sheet.GetAttribute("i");
                    names.Add(sheetName, sheetId);
                }
            }
            var repo = new ESSheetPropRepo();
            repo.Connect(st, "", "");
            repo.Init(rtId,0);
            repo.Load(false);
            // Stored properties are loaded without the device overrides, keyed by the property
            // XML's own sheet ids.
            var props = LoadPrinterProp(repo.Prop(), false);
            var sheets = new Dictionary<string, Dictionary<string, string>>();
            foreach (var item in props.Keys)
            {
                var sheet = new Dictionary<string, string>();
                string paperName = props[item].ContainsKey("PaperName")? props[item]["PaperName"] : "";
                sheet.Add("name", paperName);
                if (!string.IsNullOrEmpty(paperName))
                {
                    // The size label divides width and height by 100 with integer division. For
                    // example, 2100 and 2970 give "21cm*29cm". A sheet with PaperName but no
                    // PaperWidth or PaperHeight makes int.Parse fail.
                    string size = $"{int.Parse(props[item]["PaperWidth"])/100 }cm*{ int.Parse(props[item]["PaperHeight"])/100 }cm";
                    sheet.Add("size", size);
                }
                sheets.Add(item, sheet);
            }
            // Each visible sheet is returned with its name, id and paper info. Sheets with no
            // matching property entry get a null sheet.
            return Api(names.Select(t => new
            {
                name=t.Key,
                id=t.Value,
                sheet= sheets.ContainsKey(t.Value) ? sheets[t.Value] : null
            }));
        }

        /// <summary>
        /// MbRepPrint:微站端报告单打印(后端渲染图片给前台显示即可)
        /// 介紹：該方法用於"微站端"reppickno表示當前報告單編號、sheetId需要打印的sheet、w & h 為設備尺寸(单位： 厘米)，未传递时默认为0
        /// </summary>
        public ApiResult MbRepPrint(string kk, int sheetId = -1, int dpi = 96, int w = 0, int h = 0)
        {
            // Gets the current mobile form for kk and makes its book the oWebBook field, which
            // _Print then reads.
            EsWeb.Models.MbForm mbf = EsWeb.Models.MbFormHelper._GetCurrentFm(kk, HttpContext, Session);
            oWebBook = mbf.WebBook;
            IDBAccessor db = CreateDba2Local("ESPrint_" + thisConn.m_stateForBradeTix.loginInfo.sesId);
            m_t_Prop = GetPropTable();
            try
            {
                // Properties are loaded with the device width and height applied. A sheetId of -1,
                // or one with no properties, falls back to the first property key. With no keys,
                // int.Parse(null) throws, and the catch returns it as an error.
                var props = LoadPrinterProp(oWebBook.thisBook.PrintProp, true, w, h);
                if (sheetId == -1 || !props.ContainsKey(sheetId.ToString()))
                {
                    sheetId = int.Parse(props.Keys.FirstOrDefault());
                }
                // The chosen sheet's properties are written into m_t_Prop so _Print overrides the
                // stored values with them. Only that sheet gets rows.
                SetSheetPrtProp(sheetId, props[sheetId.ToString()]);
                // Select is deferred, so each bitmap is PNG-encoded only when the result is
                // enumerated. Margin and Orientation fall back to "0|0|0|0" and "1" when the sheet
                // lacks them.
                var ret = _Print("", sheetId, dpi).Select(t => new PreviewImage
                {
                    Height = t.Height,
                    Width = t.Width,
                    Margin = props[sheetId.ToString()].ContainsKey("Margin") ? props[sheetId.ToString()]["Margin"] : "0|0|0|0",
                    Orientation = props[sheetId.ToString()].ContainsKey("Orientation") ? props[sheetId.ToString()]["Orientation"] : "1",
                    src = new Func<Bitmap, string>(bitmap =>
                    {
                        using var ms = new MemoryStream();
                        bitmap.Save(ms, ImageFormat.Png);
                        var base64 = Convert.ToBase64String(ms.ToArray());
                        ms.Close();
                        return base64;
                    }).Invoke(t)
                });
                return Api(new { imgs = ret });
            }
            catch (ThreadAbortException)
            {
                //不需要处理
            }
            catch (Exception e)
            {
                return Api(-1, e.ToString());
            }
            finally
            {
                db.CloseConn();
            }
            return Api();
        }

        /// <summary>
        /// 加载打印机配置(注意cssFormat的页签与RT的页签是两套单独的id，不能混用)
        /// </summary>
        /// <param name="printPropXml"></param>
        /// <param name="forTp"></param>
        /// <param name="w"></param>
        /// <param name="h"></param>
        /// <returns></returns>
        Dictionary<string, Dictionary<string,string>> LoadPrinterProp(string printPropXml, bool forTp = false, int w = 0, int h = 0)
        {
            // Returns, per sh attribute, a dictionary of whichever of the ten print properties the
            // sheet defines, each mapped to its PropValue1. Repeated sh ids make Add throw.
            XmlDocument propXmlDoc = new XmlDocument();
            Dictionary<string, Dictionary<string, string>> printerProp = new Dictionary<string, Dictionary<string, string>>();
            propXmlDoc.LoadXml(printPropXml);
            XmlNodeList l = propXmlDoc.DocumentElement.SelectNodes("RT/Sheet");
            for (int i = 0; i < l.Count; i++)
            {
                string[] props = new string[] { "Orientation", "Margin", "IgnoreColor", "PaperName", "PaperHeight", "PaperWidth", "PaperSize", "Zoom", "FitToPagesWide", "FitToPagesTall" };
                var item = new Dictionary<string, string>();
                XmlNode sh = l.Item(i);
                string sheetId = sh.Attributes.GetNamedItem("sh").InnerText;
                foreach (var att in props)
                {

                    XmlNode node = sh.SelectSingleNode($"./Prop[@PropName='{att}']");
                    if (node != null)
                    {
                        item.Add(att, node.Attributes.GetNamedItem("PropValue1").InnerText);
                    }
                }
                //PaperName: "A4", FitToPagesTall: "0", FitToPagesWide: "0", IgnoreColor: "1", Margin: "10|10|10|10"
                //Orientation: "1", PaperHeight: "2970", PaperSize: "9", PaperWidth: "2100", Zoom: "110"

                if (forTp)
                {
                    if (item.ContainsKey("IgnoreColor"))
                    {
                        item["IgnoreColor"] = "1";
                    }
                    else
                    {
                        item.Add("IgnoreColor", "1");
                    }

                    if (item.ContainsKey("PaperName"))
                    {
                        item["PaperName"] = $"{w}mm*{(h == 0 ? "-" : h.ToString())}mm";
                    }
                    else
                    {
                        item.Add("PaperName", $"{w}mm*{(h == 0 ? "-" : h.ToString())}mm");
                    }

                    if (item.ContainsKey("PaperWidth"))
                    {
                        item["PaperWidth"] = (w * 10).ToString();
                    }
                    else
                    {
                        item.Add("PaperWidth", (w * 10).ToString());
                    }

                    if (h != 0)
                    {
                        if (item.ContainsKey("PaperHeight"))
                        {
                            item["PaperHeight"] = (h * 10).ToString();
                        }
                        else
                        {
                            item.Add("PaperHeight", (h * 10).ToString());
                        }
                    }
                }
                printerProp.Add(sheetId, item);
            }
            return printerProp;
        }

        /// <summary>
        /// Copies one sheet's properties into m_t_Prop rows 0, 1, 2 and on, in dictionary
        /// enumeration order. Exceptions are swallowed, so a failure leaves the table partly filled
        /// and printing still goes ahead.
        /// </summary>
        private void SetSheetPrtProp(int sheetId, Dictionary<string, string> prop)
        {
            try
            {
                int rowIndex = 0;
                foreach (var item in prop.Keys)
                {
                    AddSheetProp(sheetId, item, prop[item], rowIndex);
                    rowIndex++;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
