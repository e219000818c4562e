/*
 * Handles cell-level file operations for a case sheet. FileUpload reads the operation type and a
 * packed ExtraParas string from the request, then dispatches to the insert, delete or link
 * helpers. An insert first passes CheckFileLimit, which applies the RT field's extension and size
 * rules. It then saves the upload into the login's work directory, can decode barcode text into
 * values for bound cells, and replaces any existing case_pic or case_link row for the same case,
 * sheet, row, column and field. A delete removes that row and the saved file, while a link only
 * adds a case_link row typed @URL.
 */
using CLDBCommon;
using EsWeb.Utility;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml.Linq;

namespace EsWeb.Controllers
{
    /// <summary>
    /// Every action requires the Auth attribute; st, thisConn, mRm, Request and the Api result
    /// helpers are inherited members used throughout.
    /// </summary>
    [Auth]
    public class RepFileController : BaseApiController
    {
        /// <summary>
        /// 检测是否满足RTFIELD同步到KB中的数据或图片  文件大小和文件后缀名限制
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="sFldId"></param>
        /// <param name="file"></param>
        /// <param name="msOpType"></param>
        /// <param name="lBt"></param>
        /// <returns></returns>
        private bool CheckFileLimit(ref string msg, int sFldId, IFormFile file, string msOpType, int lBt)
        {
            ESRtFieldRepo roRtfRep = new ESRtFieldRepo();
            roRtfRep.Connect(st, "");
            ESRtField roRtf = (ESRtField)roRtfRep.GetOne(sFldId);
            // If the RT field cannot be loaded, no extension or size limit applies and the file is
            // accepted.
            if (roRtf == null) return true;

            if (!string.IsNullOrWhiteSpace(roRtf.FileExt))
            {
                string ext = Pubfunc.GetFileExtend(file.FileName);
                // FileExt is a comma-delimited list of allowed extensions. When a list is present,
                // an upload with no extension is rejected, and the R84199 message is formatted
                // with the list.
                if (string.IsNullOrWhiteSpace(ext) || !Pubfunc.f_itemExists(ext, roRtf.FileExt, ","))
                {
                    msg = Util.RmFunc(mRm.GetString("R84199"), roRtf.FileExt);
                    return false;
                }
            }
            ESHomeRepo oHome1 = new ESHomeRepo();
            oHome1.Connect(st);
            ESHome oHome = oHome1.GetOne(true, false);
            if (oHome != null)
            {
                // The size category is "Link" only for InsertFile with lBt 7, otherwise "pic". The
                // field's own FileSizeLimit is passed along. If no home record loads, size is not
                // checked at all.
                if (!oHome.CheckFileLimit((int)EsWeb.Utility.Extensions.Length(file), msOpType == "InsertFile" && lBt == 7 ? "Link" : "pic", roRtf.FileSizeLimit))//检查文件大小
                {
                    msg = oHome.ErrDescription;
                    return false;
                }

            }
            return true;
        }
        /// <summary>
        /// 表格中插入图片，附件。
        /// </summary>
        /// <param name="sheetNo">表格sheet序号</param>
        /// <param name="r">行号</param>
        /// <param name="c">列 号</param>
        /// <param name="fldId">RT字段ID</param>
        /// <param name="msOpType">操作标签。插入图片InsertImage,删除图片DeleteImage,插入附件InsertFile,删除附件DeleteFile</param>
        /// <param name="kk">caseID</param>
        private void RemovePicFromXMl(int sheetNo, int r, int c, int fldId, string msOpType, string kk)
        {
            // Image operations map to case_pic; every other op type, including InsertFile,
            // DeleteFile and DeleteLink, maps to case_link.
            string sTable = msOpType == "InsertImage" || msOpType == "DeleteImage" ? "case_pic" : "case_link";
            //移除旧数据
            cESParams oParams = new cESParams();
            // Case key, sheet, row, column and RT field id together identify the cell slot whose
            // old row is removed.
            oParams.SetText(0, "kk", kk);
            oParams.SetInt(1, "sh", sheetNo);
            oParams.SetInt(2, "r", r);
            oParams.SetInt(3, "c", c);
            oParams.SetInt(4, "rtfId", fldId);
            thisConn.localDba.DeleteTable(sTable, oParams);
        }

        /// <summary>
        /// 解析二维码文件得到文本信息
        /// </summary>
        /// <returns></returns>
        private ArrayList DecodeBarcode(string path, int sFldId, string kk, int r = 0, int c = 0)
        {
            // Below feature level 2 this returns null, the same as a decode failure, so the caller
            // gets no barcode info.
            if (st.loginInfo.feature < 2) return null;

            ESStd2dBarCode oStdBarCode = new ESStd2dBarCode();
            string sTxt = "";
            ArrayList arrInfo = new ArrayList();
            try
            {
                sTxt = new DorveLor.BarcodeHelper().DecodeFile(path);
                // Trailing NUL characters left by the decoder are stripped. Any decoding exception
                // returns null, unlike blank content, which returns an empty list.
                sTxt = sTxt.TrimEnd('\0');
            }
            catch(Exception) { return null; }

            if (sTxt.Length == 0) return arrInfo;//识别成功且是空白格，返回空
            EsWeb.Utility.ESWebCore.WebBookRepo oBook = LoadCase(kk, true);
            EsWeb.Utility.ESWebCore.XlField oBarCodeFld = oBook.xlTables.GetFld(sFldId);
            // The offset measures how far the uploaded cell lies inside the barcode field's range:
            // rows for en_VerticalTableByCol, columns for en_VerticalTableByRol, otherwise 0.
            // Example: a range starting at row 5 and an upload at row 8 give offset 3. A position
            // before the range clamps to 0.
            int offset = 0;
            //合并区域的行列偏移量
            if (oBarCodeFld.Parent.Style == CESEnum_TabStyle.en_VerticalTableByCol) offset = Math.Max(r - oBarCodeFld.Rng.r1, 0);
            else if (oBarCodeFld.Parent.Style == CESEnum_TabStyle.en_VerticalTableByRol) offset = Math.Max(c - oBarCodeFld.Rng.c1, 0);
         
            ESRtField oRtFld = oBook.rtTables.FindFld(sFldId);
            ESStd2dBarCodeRepo oStd2dBarCodeRepo = new ESStd2dBarCodeRepo();
            oStd2dBarCodeRepo.Connect(st);
            oStdBarCode = (ESStd2dBarCode)oStd2dBarCodeRepo.GetOne(oRtFld.StdId);
            // The barcode standard bound to the field supplies the separator; a repository error
            // aborts with null.
            if (oStd2dBarCodeRepo.ErrNumber != 0) return null;
            // StringSplitOptions.None keeps empty parts, so part i always goes to bind i. For
            // example, "A||C" split on "|" gives three parts, the second empty.
            string[] partArr = sTxt.Split(new string[] { oStdBarCode.SplitChars }, StringSplitOptions.None);//根据分割符分割
            var arrCount = oRtFld.FldIdBinds.Count;
            var txtCount = partArr.Length;
            if (arrCount != 0)
            {
                // A bind whose target field is not found is skipped but still uses up its part
                // index. Binds beyond the number of parts receive an empty value.
                for (int i = 0; i < arrCount; i++)
                {
                    EsWeb.Utility.ESWebCore.XlField targetOfBarcodeFld = oBook.xlTables.GetFld(oRtFld.FldIdBinds[i].BindRtfId);
                    if (targetOfBarcodeFld != null)
                    {
                        Dictionary<string, object> hsRec = new Dictionary<string, object>();
                        // t is the zero-based sheet index (sheetId minus 1). r and c are the
                        // target's top-left cell, shifted by offset along the same axis as the
                        // source table.
                        hsRec.Add("t", targetOfBarcodeFld.sheetId - 1);
                        hsRec.Add("r", targetOfBarcodeFld.Parent.Style == CESEnum_TabStyle.en_VerticalTableByCol ? targetOfBarcodeFld.Rng.r1 + offset : targetOfBarcodeFld.Rng.r1);
                        hsRec.Add("c", targetOfBarcodeFld.Parent.Style == CESEnum_TabStyle.en_VerticalTableByRol ? targetOfBarcodeFld.Rng.c1 + offset : targetOfBarcodeFld.Rng.c1);
                        if (i >= txtCount) hsRec.Add("v", "");
                        else hsRec.Add("v", partArr[i]);
                        arrInfo.Add(hsRec);
                    }
                }
            }
            return arrInfo;
        }
        /// <summary>
        /// 在表格中插入图片。
        /// </summary>
        /// <param name="sSheetNo">表格sheet序号</param>
        /// <param name="lR">行号</param>
        /// <param name="lC">列 号</param>
        /// <param name="fldId">RT字段ID</param>
        /// <param name="msOpType">"InsertImage"=插入图片/"InsertFile"=插入附件</param>
        /// <returns></returns>
        private ApiResult InsertFile(IFormFile file, string sRandomFileName, string msOpType, int lBt, int sSheetNo, int lR, int lC, int fldId, string kk, DateTime lastWriteTime)
        {
            string fileFullPath = "";
            string ExtName = "";
            string FileName = "";
            string sQueryFileName = "";
            ApiResult oApiResult = Api();
            // A missing or zero-length upload returns R84031 before anything is written.
            if (file != null && EsWeb.Utility.Extensions.Length(file) > 0)
            {
                try
                {
                    if (Util.IsForbiddonUploadFile(file.FileName))
                    {
                        return Api(-1, "forbidden 403", null, (int)HttpStatusCode.Forbidden);
                    }
                    // Path.GetFileName drops any directory part the client sent with the name.
                    FileName = Path.GetFileName(file.FileName);
                    if (msOpType == "InsertImage" && lBt == 6)/* 二维码*/ { FileName = FileName.Replace('%', '_'); }//url转码解析后，目录"%"找不到相应文件，404
                    ExtName = Path.GetExtension(FileName);
                    // The stored name joins the random name's last segment and the original name
                    // with "_". For example, "abc" and "photo.png" give "abc_photo.png", which is
                    // both the file on disk and the returned u value.
                    sQueryFileName = Path.GetFileName(sRandomFileName) + "_" + FileName;
                    fileFullPath = st.loginInfo.workDir + System.IO.Path.DirectorySeparatorChar + sQueryFileName;
                    EsWeb.Utility.Extensions.SaveAs(file, fileFullPath);
                    FileInfo fileInfo = new FileInfo(fileFullPath);
                    // The write time must be set after SaveAs, because it stamps the file just
                    // written.
                    fileInfo.LastWriteTime = lastWriteTime;//修改文件的最近修改时间作为标识文件附件是否发生变化，准备削减服务器的资源消耗
                    if (System.IO.File.Exists(fileFullPath))
                    {
                        ArrayList infoArr = null;
                        // Only lBt 22 or 23 triggers decoding. Otherwise infoArr stays null, and a
                        // null from DecodeBarcode is passed on unchanged.
                        if (lBt == 22 || lBt == 23)//二维码or条形码
                        {
                            infoArr = DecodeBarcode(fileFullPath, fldId, kk, lR, lC);
                        }
                        // When LinkURLEncode is empty, unset, or "1", u is returned
                        // URL-path-encoded; any other setting returns the raw name.
                        if (Util.GetSetting("LinkURLEncode", "") == "" || Util.GetSetting("LinkURLEncode", "") == "1")
                        {
                            if (!string.IsNullOrEmpty(fileFullPath)) oApiResult = Api(new { u = System.Web.HttpUtility.UrlPathEncode(sQueryFileName), opT = msOpType, name = FileName, pth = Util.MakeRelative(fileFullPath), _1BarCodeInfoArr = infoArr });//含空格时上传的图片不显示
                        }
                        else
                        {
                            oApiResult = Api(new { u = sQueryFileName, opT = msOpType, name = FileName, pth = Util.MakeRelative(fileFullPath), _1BarCodeInfoArr = infoArr });
                        }
                       
                    }
                    else
                    {
                        return Api(-1, mRm.GetString("R84031"));
                    }
                }
                catch (Exception) { return Api(-1, mRm.GetString("R84031")); }
            }
            else
            {
                return Api(-1, mRm.GetString("R84031"));
            }


            // This runs only after a successful save, so re-uploading to the same cell replaces
            // the slot's old row rather than adding a second one.
            RemovePicFromXMl(sSheetNo, lR, lC, fldId, msOpType, kk);//移除旧数据
            //插入到数据库
            if (msOpType == "InsertImage" || msOpType == "InsertFile")
            {
                cESParams oParams = new cESParams();
                oParams.SetText(0, "kk", kk);
                oParams.SetText(1, "no", "");
                oParams.SetInt(2, "state", 1);
                // name stores the random name as passed. path stores the absolute saved path, and
                // type stores the extension including its leading dot.
                oParams.SetText(3, "name", sRandomFileName);
                oParams.SetText(4, "type", ExtName);
                oParams.SetText(5, "path", fileFullPath);
                oParams.SetInt(6, "rtfId", fldId);
                oParams.SetInt(7, "sh", sSheetNo);
                oParams.SetInt(8, "r", lR);
                oParams.SetInt(9, "c", lC);
                if (msOpType == "InsertImage") thisConn.localDba.InsertTable("case_pic", oParams);
                else
                {
                    // Only case_link rows carry display and fileName, both set to the original
                    // file name.
                    oParams.SetText(10, "display", FileName);
                    oParams.SetText(11, "fileName", FileName);//fileName.png,galleray中png不显示
                    thisConn.localDba.InsertTable("case_link", oParams);
                }

            }

            return oApiResult;
        }
        /// <summary>
        /// 在表格中删除图片，文件
        /// </summary>
        /// <param name="sSheetNo"></param>
        /// <param name="lR"></param>
        /// <param name="lC"></param>
        /// <param name="fldId"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private ApiResult DeleteFile(string msOpType, int sSheetNo, int lR, int lC, int fldId, string kk, string fileName)
        {
            RemovePicFromXMl(sSheetNo, lR, lC, fldId, msOpType, kk);//移除旧数据
            // The path is rebuilt from the work directory plus only the last segment of fileName,
            // so any directories in the request are ignored.
            string fileFullPath = st.loginInfo.workDir + System.IO.Path.DirectorySeparatorChar + Path.GetFileName(fileName);
            // NOTE: 删除文件异常也不影响作业
            try
            {
                // File.Delete does not throw for a missing file. Other failures are swallowed, and
                // success is returned anyway.
                System.IO.File.Delete(fileFullPath);
            }
            catch (Exception) { }
            return Api();
        }
        /// <summary>
        /// 插入超链接
        /// </summary>
        /// <param name="sSheetNo"></param>
        /// <param name="lR"></param>
        /// <param name="lC"></param>
        /// <param name="fldId"></param>
        /// <param name="kk"></param>
        /// <param name="sRandomFileName"></param>
        /// <param name="hidUrl"></param>
        /// <returns></returns>
        private ApiResult InsertLink(string msOpType, int sSheetNo, int lR, int lC, int fldId, string kk, string sRandomFileName, string hidUrl)
        {
            // Unlike InsertFile, no old row is removed and nothing is written to disk. The row's
            // type "@URL" and empty path mark it as a link, and the URL fills both display and
            // fileName.
            string url = hidUrl;
            cESParams oParams = new cESParams();
            oParams.SetText(0, "kk", kk);
            oParams.SetText(1, "no", "");
            oParams.SetInt(2, "state", 1);
            oParams.SetText(3, "name", sRandomFileName);
            oParams.SetText(4, "type", "@URL");
            oParams.SetText(5, "path", "");
            oParams.SetInt(6, "rtfId", fldId);
            oParams.SetInt(7, "sh", sSheetNo);
            oParams.SetInt(8, "r", lR);
            oParams.SetInt(9, "c", lC);
            oParams.SetText(10, "display", url);
            oParams.SetText(11, "fileName", url);
            thisConn.localDba.InsertTable("case_link", oParams);
            return Api(new { u = sRandomFileName, opT = msOpType, pth = url });
        }
        /// <summary>
        /// 文件上传
        /// </summary>
        /// <returns></returns>
        public ApiResult FileUpload(IFormFile file)
        {
            if (thisConn == null)
            {
                // Every handler writes through thisConn.localDba, so a missing connection ends the
                // request with R84032.
                return Api(-1, mRm.GetString("R84032"));
            }
            string sOpType = Request["OpType"];//操作类型 插入图片InsertImage,删除图片DeleteImage,插入附件InsertFile,删除附件DeleteFile

            if (string.IsNullOrWhiteSpace(sOpType))
            {
                return Api(-1, "Wrong OpType");
            }

            // This forbidden-name check runs for every op type that carries a file, before any
            // parsing; InsertFile repeats it.
            if (file != null && Util.IsForbiddonUploadFile(file.FileName))
            {
                return Api(-1, "forbidden 403", null, (int)HttpStatusCode.Forbidden);
            }

            string lostFileName = Request["fileName"];
            var eps = Request["ExtraParas"];
            // ExtraParas has the form "random|sheet-row-col[-bt]". For example, "abc|2-4-1-22"
            // gives random "abc", sheet 2, row 5, column 2 and lBt 22. Row and column arrive
            // zero-based and become one-based here, and a missing fourth part gives lBt 0.
            string sRandomFileName = eps.Split('|')[0];
            string[] sheetInfoArr = eps.Split('|')[1].Split('-');
            var sSheetNo = ConvertHelper.ToInt32(sheetInfoArr[0]);
            var lR = ConvertHelper.ToInt32(sheetInfoArr[1]) + 1;
            var lC = ConvertHelper.ToInt32(sheetInfoArr[2]) + 1;
            var lBt = sheetInfoArr.Length > 3 ? ConvertHelper.ToInt32(sheetInfoArr[3]) : 0;
            int fldId = ConvertHelper.ToInt32(Request["fldId"]);//字段ID
            string hidUrl = Request["hidUrl"];
            string casekk = Request["kk"];
            long lastModified = ConvertHelper.ToLong(Request["lastModified"]);
            // lastModified is in milliseconds since the Unix epoch. A value of 0 falls back to the
            // current time; otherwise it is added to the epoch as converted by the local time
            // zone.
            DateTime lastWriteTime = lastModified == 0 ? DateTime.Now : System.TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1)).AddMilliseconds(lastModified);

            //判断完成
            if (sOpType == "InsertFile" || sOpType == "InsertImage")
            {
                string msg = "";
                // Only the two insert types run CheckFileLimit, and its message becomes the error
                // result.
                if (!CheckFileLimit(ref msg, fldId, file, sOpType, lBt)) return Api(-1, msg);

                return InsertFile(file, sRandomFileName, sOpType, lBt, sSheetNo, lR, lC, fldId, casekk, lastWriteTime);
            }
            else if (sOpType == "DeleteFile" || sOpType == "DeleteImage" || sOpType == "DeleteLink") return DeleteFile(sOpType, sSheetNo, lR, lC, fldId, casekk, lostFileName);
            else if (sOpType == "InsertLink")
            {
                return InsertLink(sOpType, sSheetNo, lR, lC, fldId, casekk, sRandomFileName, hidUrl);
            }
            // An unrecognised OpType does nothing and returns a plain Api() result.
            return Api();
        }
    }
}
