/*
 * Handles dashboard export and a few per-user actions for the api area. Both export paths read
 * filters and an optional chart snapshot from the request, build a DataSet, and hand it to
 * GetResponse. GetResponse writes an xls or pdf file under ~/UpFiles, or produces a watermarked
 * picture for any other extension, then returns the bytes as a download. Access checks run in the
 * POST actions before any export starts. Each generated file is deleted in the background shortly
 * after it is read into memory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using MiviBex.BLL;
using MiviBex.Common;
using MiviBex.Model;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using System.Text;

namespace MiviBex.Web.Controllers.Api
{
    [Area("api")]
    public class HomeController : BaseApiController
    {
        #region 导出
        [NonAction]
        public IActionResult GetResponse(DataSet ds, String fileName, Int32 pos, Byte[] picArr)
        {
            try
            {
                // > 检查文件名
                fileName = fileName.FilterInvalidChar();
                // The cleaned name is mapped under ~/UpFiles, so every temporary file stays inside
                // that folder.
                fileName = base.GetHttpContext().ServerMapPath("~/UpFiles/" + fileName);
                var fileReady = false;
                // The snapshot is written next to the export as "<name>.jpg", for example
                // "Sales-12-yyyyMMdd.xls.jpg".
                String tmpFileName = String.Empty, tmpPicName = fileName + ".jpg";
                Int32 width = 0, height = 0;
                // Watermarking happens only when a snapshot was posted and it could be saved;
                // otherwise tmpFileName stays empty.
                if (picArr != null && ImageHelper.SaveFile(picArr, tmpPicName))
                {
                    ES_BIWaterMarkModel watermark = ES_BIWaterMarkBLL.Get(new ES_BIWaterMarkModel { Id = 1 });
                    // Colors containing "rgba" go through ColorToRgba; anything else must be an
                    // HTML color such as "#ff0000" or a named color that ColorTranslator accepts.
                    Color drawColor = watermark.Color.ToLower().Contains("rgba") ? watermark.Color.ToLower().ColorToRgba() : ColorTranslator.FromHtml(watermark.Color);
                    // DrawWords writes a new image and reports its size through width and height.
                    // The pdf writer needs that size later.
                    tmpFileName = WaterImageHelper.DrawWords(tmpPicName, drawColor, ref width, ref height, watermark.WaterWord, (FontFamilys)watermark.FontFamily, (FontStyle)watermark.FontStyle, (ImagePosition)watermark.Position, (Int32)watermark.FontSize);
                    // The raw snapshot is no longer needed once the watermarked copy exists.
                    if (System.IO.File.Exists(tmpPicName)) System.IO.File.Delete(tmpPicName);
                }
                // The extension decides the output. For "xls" and "pdf", the data goes into a
                // document. Any other type sends the watermarked picture itself.
                if (fileName.ToLower().EndsWith("xls") || fileName.ToLower().EndsWith("pdf"))
                {
                    if (string.IsNullOrWhiteSpace(tmpFileName))
                    {
                        fileReady = fileName.ToLower().EndsWith("xls") ?
                                        ExcelHelper.WriteExcel(ds, fileName) :
                                        PDFHelper.WritePDF(ds, fileName);
                    }
                    else
                    {
                        // The watermarked image is read fully into a buffer so the writer can
                        // embed it. The image file is deleted after the stream closes.
                        using (FileStream stream = new FileStream(tmpFileName, FileMode.Open, FileAccess.Read))
                        {
                            Byte[] buffer = new Byte[stream.Length];
                            stream.Read(buffer, 0, buffer.Length);
                            fileReady = fileName.ToLower().EndsWith("xls") ?
                                        ExcelHelper.WriteExcel(ds, fileName, buffer) :
                                        PDFHelper.WritePDF(ds, fileName, buffer, width, height);
                        }
                        if (System.IO.File.Exists(tmpFileName)) System.IO.File.Delete(tmpFileName);
                    }

                }
                else
                {
                    // For picture exports the download becomes the watermarked image. If no
                    // snapshot was posted, this is empty and the existence check below leaves the
                    // not-found result.
                    fileName = tmpFileName;
                    fileReady = true;
                }
                // Not-found is the default result, returned whenever no readable file was
                // produced.
                var res = new RetInfo(ErrCode.Invalid, LangHelper.GetString("R65571")).ToResMsg(System.Net.HttpStatusCode.NotFound);
                if (fileReady)
                {
                    String filedisplayname = Path.GetFileName(fileName);
                    if (!string.IsNullOrWhiteSpace(fileName) && System.IO.File.Exists(fileName))
                    {
                        var ms = new MemoryStream();
                        // The file is copied in 10 KB chunks into memory, so it can be deleted
                        // while the response is still being sent.
                        using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            int bytesRead = 0;
                            var bytes = new byte[1024 * 10];
                            while ((bytesRead = fs.Read(bytes, 0, bytes.Length)) > 0)
                            {
                                ms.Write(bytes, 0, bytesRead);
                            }
                            fs.Close();
                            ms.Position = 0;
                        }
                        res = base.File(ms.ToArray(), "application/octet-stream", filedisplayname);
                        ms.Dispose();

                    }
                }
                // The background task removes the generated file after a short delay. The response
                // already holds its bytes.
                Task t = Task.Factory.StartNew(() =>
                {
                    if (!System.IO.File.Exists(fileName)) return;
                    Thread.Sleep(500);
                    System.IO.File.Delete(fileName);
                });

                return res;
            }
            catch (Exception ex)
            {
                // Any failure, including an invalid base64 snapshot, becomes a 404 response
                // carrying the exception message.
                throw new HttpResponseException(new RetInfo(ErrCode.Invalid, ex.Message).ToResMsg(System.Net.HttpStatusCode.NotFound));
            }
        }
        /// <summary>
        /// 获取下载流
        /// </summary>
        /// <exception cref="HttpResponseException"></exception>
        private IActionResult GetDownLoadStream(ES_BIComponentModel c)
        {
            // The file name is built as "Title-CId-yyyyMMdd.xls", or "CId-yyyyMMdd.xls" when the
            // title is blank.
            String fileName = (string.IsNullOrWhiteSpace(c.Title) ? "" : c.Title + "-")
                                    + c.CId.ToString() + "-"
                                + DateTime.Now.ToString("yyyyMMdd") + ".xls";
            var request = base.GetRequest();
            String base64Info = request["base64Info"];
            Byte[] picArr = null;
            if (!string.IsNullOrWhiteSpace(base64Info))
            {
                // A data URL such as "data:image/png;base64,XXXX" keeps only the part after
                // "base64,".
                picArr = Convert.FromBase64String(base64Info.Split(new string[] { "base64," }, StringSplitOptions.RemoveEmptyEntries)[1]);
            }
            ES_BIComponentBLL.GetDynamicFilter(c, request["filterWhere"]);
            // A missing drillSkip becomes -1, which skips nothing. reset=true forces 0.
            var drillSkip = (request["drillSkip"] ?? "-1").ToInt32();
            if (request["reset"].ToBoolean()) drillSkip = 0;
            if (drillSkip > -1)
            {
                ES_BIComponentBLL.SkipDrillFilter(c, drillSkip);
            }
            // Filters are applied to the component in this order: dynamic, drill skip, drill,
            // linkage. The table query below uses all of them.
            ES_BIComponentBLL.GetDrillFilter(c, request["drillData"]);
            ES_BIComponentBLL.GetLinkageFilter(c, request["linkageData"]);

            // The export is refused with 404 unless the lower-cased request URI contains
            // "/api/home".
            var pos = Request.RequestUri.ToString().ToLower().IndexOf("/api/home");

            if (pos < 0) throw new HttpResponseException(new RetInfo(ErrCode.Invalid, LangHelper.GetString("R65571")).ToResMsg(System.Net.HttpStatusCode.NotFound));
            DataSet ds = new DataSet();
            if (c.ChartType == 2)//数轴表直接用输出表格的内容
            {
                // A pivot table (ChartType 2) is rebuilt from the HTML table the page posted under
                // "htmlTable"+CId, not re-queried.
                var pivotTable = request["htmlTable" + c.CId.ToString()].String2HtmlTable().HtmlTable2DataTable();
                pivotTable.TableName = (string.IsNullOrWhiteSpace(c.Title) ? c.CId.ToString() : c.Title) + "_pivotTable";
                ds.Tables.Add(pivotTable);
            }
            else
            {
                var lastSql = string.Empty;
                ds.Tables.Add(ES_BIComponentBLL.GetTable(c, BaseInfo.UserModel, ref lastSql));
            }

            return this.GetResponse(ds, fileName, pos, picArr);
        }
        private IActionResult GetDownLoadStream(ES_BIDashBoardModel model, String type = "xls")
        {
            String fileName = model.BoardName + "-"
                                + model.ObjId.ToString() + "-"
                                + DateTime.Now.ToString("yyyyMMdd") + "." + type;
            var request = base.GetRequest();
            String base64Info = request["base64Info"];
            Byte[] picArr = null;
            if (!string.IsNullOrWhiteSpace(base64Info))
            {
                picArr = Convert.FromBase64String(base64Info.Split(new string[] { "base64," }, StringSplitOptions.RemoveEmptyEntries)[1]);
            }
            var pos = Request.RequestUri.ToString().ToLower().IndexOf("/api/home");
            if (pos < 0) throw new HttpResponseException(new RetInfo(ErrCode.Invalid, LangHelper.GetString("R65571")).ToResMsg(System.Net.HttpStatusCode.NotFound));
            // Only components of Type 3 on the board contribute tables. Each one becomes one table
            // in the DataSet.
            List<ES_BIComponentModel> list = ES_BIComponentBLL.GetList(new ES_BIComponentModel { ObjId = model.ObjId }, false);
            DataSet ds = new DataSet();
            foreach (var c in list.Where(o => o.Type == 3))
            {
                DataTable dt = null;
                if (c.ChartType == 2)//数轴表直接用输出表格的内容
                {
                    dt = request["htmlTable" + c.CId.ToString()].String2HtmlTable().HtmlTable2DataTable();
                    dt.TableName = c.Title + "_pivotTable";
                }
                else
                {
                    // Each component is reloaded by CId, and the same request-wide filters are
                    // applied to that fresh copy.
                    var tmpModel = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = c.CId });

                    ES_BIComponentBLL.GetDynamicFilter(tmpModel, request["filterWhere"]);
                    var drillSkip = (request["drillSkip"] ?? "-1").ToInt32();
                    if (request["reset"].ToBoolean()) drillSkip = 0;
                    if (drillSkip > -1)
                    {
                        ES_BIComponentBLL.SkipDrillFilter(tmpModel, drillSkip);
                    }
                    ES_BIComponentBLL.GetDrillFilter(tmpModel, request["drillData"]);
                    ES_BIComponentBLL.GetLinkageFilter(tmpModel, request["linkageData"]);
                    var lastSql = string.Empty;
                    dt = ES_BIComponentBLL.GetTable(tmpModel, BaseInfo.UserModel, ref lastSql);
                }
                // A component whose query returns null is left out, so the DataSet may be empty.
                if (dt != null) ds.Tables.Add(dt);
            }
            return this.GetResponse(ds, fileName, pos, picArr);
        }
        #endregion

        /// <summary>
        /// 是否有指定仪表盘访问权限
        /// </summary>
        private Boolean CheckRights(ES_BIDashBoardModel board)
        {
            // Admins always pass. Other users need CheckDashBoardRights to return Successful for
            // the board.
            if (!ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel) && ES_SesLogBLL.CheckDashBoardRights(BaseInfo.UserModel, board.ObjId) != ErrCode.Successful) return false;
            return true;
        }
        #region POST
        [HttpPost]
        public Object ExportComponent(Int32 cid)
        {
            // Rights are checked against the board that owns the component, using the component's
            // ObjId.
            ES_BIComponentModel model = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            if (CheckRights(new ES_BIDashBoardModel { ObjId = model.ObjId }))
                return GetDownLoadStream(model);
            else
                throw new HttpResponseException(new RetInfo(ErrCode.Invalid, LangHelper.GetString("R65571")).ToResMsg(System.Net.HttpStatusCode.Forbidden));
        }
        [HttpPost]
        public Object ExportBoard(Int32 objId, String type = "xls")
        {
            ES_BIDashBoardModel model = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = objId });
            if (CheckRights(model))
                return GetDownLoadStream(model, type);
            else
                throw new HttpResponseException(new RetInfo(ErrCode.Invalid, LangHelper.GetString("R65571")).ToResMsg(System.Net.HttpStatusCode.Forbidden));
        }
        /// <summary>
        /// 不再提示查看新手指南
        /// </summary>
        [HttpPost]
        public Object ShowGuide()
        {
            var value = GetRequest()["ShowGuide"].ToBoolean();
            var model = ES_BIGuideBLL.Get(new ES_BIGuideModel { UserId = BaseInfo.UID });
            // Only an existing guide record is updated. Users without one get success and nothing
            // is stored.
            if (model != null)
            {
                model.ShowGuide = value;
                ES_BIGuideBLL.Update(model);
            }
            return true.ToResMsg();
        }
        [HttpPost]
        public Object ResetTokenExpire()
        {
            ES_SesLogBLL.ResetTokenExpire();
            return true.ToResMsg();
        }
        #endregion
    }
}
