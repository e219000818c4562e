/*
 * Supports offline report work with Excel. GetDownUrl writes a template file into the chart folder
 * and returns its relative path. UploadExcel stores a workbook in the login's "_u" folder, and
 * NewCaseByXl later reads the file of that name from the same folder. NewCaseByXl creates a case
 * from the template, merges the workbook's values into its XML, writes the result to the local
 * database, then runs pre-save verify and pickup rules. It deletes the workbook afterwards, and
 * removes the folder too once it is empty.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using Microsoft.AspNetCore.Http;
using System.Xml.Linq;
using System.Xml.XPath;

using EsWeb.Utility;
using System.IO;
using EsWeb.Utility.ESWebCore;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.FileProviders;
using System.Xml;

namespace EsWeb.Controllers
{
    [AuthAttribute]
    public class RepOffLineController : BaseApiController
    {
        /// <summary>
        /// 导报，填报界面，点击导出报表。取得模板文件等待用户下载。
        /// </summary>
        /// <param name="tmpId">模板ID</param>
        /// <param name="tmpName">模板名称</param>
        /// <returns></returns>
        public ApiResult GetDownUrl(string tmpId, string tmpName)
        {
            if (string.IsNullOrWhiteSpace(tmpId)) return Api(-1, "tmpId is null");

            // The name combines the template name, seconds since midnight and ten random
            // characters, and Util.ReplaceFileName then replaces unsafe characters with "_".
            string targetFileName = tmpName + "_" + DateTime.Now.TimeOfDay.TotalSeconds.ToString() + RandomHelper.RandCode(10);
            targetFileName = Util.ReplaceFileName(targetFileName, "_");
            string fileFullPath = "";
            string exetFormat = "";
            //目标文件
            fileFullPath = Util.MapPath("~/chart") + System.IO.Path.DirectorySeparatorChar + targetFileName;

            cTmpRepo oTmpRepD = new cTmpRepo();
            oTmpRepD.Connect(thisConn.m_stateForBradeTix);
            cTmp oTemplete = oTmpRepD.GetOne(tmpId, CESEnum_KeyName.en_TmpId, false, false);
            if (oTmpRepD.ErrNumber != 0) EchoError(oTmpRepD);
            // The template's FileFormat selects the output format. fileFullPath is passed by ref,
            // so the returned relative path is whatever it holds after GetTmpFile.
            if(!oTmpRepD.GetTmpFile(tmpId, ref fileFullPath,ref exetFormat,(CESEnum_fileFormat)oTemplete.FileFormat))
                EchoError(oTmpRepD);
            return Api(Util.MakeRelative(fileFullPath));
        }

        /// <summary>
        /// 将报表附件上传到WebServer
        /// </summary>
        /// <returns></returns>
        public ApiResult UploadExcel(IFormFile file)
        {
            try
            {
                        //判断目录是否存在，不存在则创建目录
                string sFilePath = st.loginInfo.workDir + "_u";

                if (!System.IO.Directory.Exists(sFilePath))
                {
                    System.IO.Directory.CreateDirectory(sFilePath);
                }

                if (Util.IsForbiddonUploadFile(file.FileName))
                {
                    return Api(-1, "forbidden 403", null, 403);
                }

                //设置文件名称并保存文件
                string m_szBkPathFileName = sFilePath + Path.DirectorySeparatorChar + Path.GetFileName(file.FileName);
                // The extension checks are case-insensitive. ".xlsb" gets its own message, and any
                // other name not ending in .xls, .xlsx or .xlsm gets R84024.
                if (m_szBkPathFileName.ToLower().EndsWith(".xlsb")) return Api(-1, Util.GetString(mRm, "R84198", "暂不支持xlsb格式"));
                if (!m_szBkPathFileName.ToLower().EndsWith(".xls") && !m_szBkPathFileName.ToLower().EndsWith(".xlsx") && !m_szBkPathFileName.ToLower().EndsWith(".xlsm")) return Api(-1, mRm.GetString("R84024"));

                // An earlier upload with the same name is deleted first, so the latest upload
                // wins. Only the bare file name is returned, and NewCaseByXl expects exactly that
                // as FileName.
                if (System.IO.File.Exists(m_szBkPathFileName))
                    System.IO.File.Delete(m_szBkPathFileName);
                EsWeb.Utility.Extensions.SaveAs(file, m_szBkPathFileName);
                return Api(System.IO.Path.GetFileName(m_szBkPathFileName));
            }
            catch(Exception ex) { return Api(-1, ex.Message); }
        }

        public ApiResult NewCaseByXl(string TmpID, string FileName)
        {
            // The template id serves directly as the key passed to CaseNew.
            string kk = TmpID;
            EsWeb.Utility.ESWebCore.WebBookRepo oWebBook = new EsWeb.Utility.ESWebCore.WebBookRepo(st);
            bool excuteResult = oWebBook.CaseNew(kk);
            if (!excuteResult) EchoError(oWebBook);

        //---show xml data-----
            XmlElement rcRoot = (XmlElement)oWebBook.GetTpRoot().SelectSingleNode("ts");
        //导入excel,公式清除标记
            foreach (XmlElement xe in rcRoot.SelectNodes("./t/f[@nn=1]"))
            {
                // Only t/f elements with nn=1 and s equal to "1" or "2" have nn reset to 0; all
                // others keep their mark.
                if (xe.GetAttribute("s") == "1" || xe.GetAttribute("s") == "2") Util.SetAttribute(xe, "nn", 0);
            }
            SessionCaseBook oBook = new SessionCaseBook();//临时case要放到session中，因为报表计算会使用这个session中的数据
            oBook.bookInfo = oWebBook.thisBook;
            oBook.xlBookData = oWebBook.m_oXlBookData;
            // The book is registered under the new case's kk before the data load and rule steps
            // below.
            Session.SetCaseBook(oWebBook.thisBook.kk, oBook, true);


            string tsXml = rcRoot.OuterXml;
            string allXml = oWebBook.makeRcXml(null, true, false, -1);
            string sFileName = Path.GetFileName(FileName);
            string sFullPath = st.loginInfo.workDir + "_u" + Path.DirectorySeparatorChar + sFileName;
            List<string> verTabIds = new List<string>();
            foreach (EsWeb.Utility.ESWebCore.XlTable tb in oWebBook.xlTables)
            {
                // Only non-cross tables with style en_VerticalTableByCol are examined. A table's
                // id is added to verTabIds only when the cell one row below the range is empty for
                // every field; GetXmls receives that list.
                if (tb.Style != CESEnum_TabStyle.en_VerticalTableByCol || tb.IsCross == true) continue;
                bool is1stNullMaybeAddRow = true;
                foreach (var fld in tb.Flds)
                {
                    // Row r2 + 1 is the first row past the field's defined range, and a value
                    // there in any field ends the scan for that table.
                    string sTxt = Util.GetCell(oWebBook.m_oXlBookData.cells, fld.sheetId, fld.Rng.r2 + 1, fld.Rng.c1).v;
                    if (!string.IsNullOrEmpty(sTxt))
                    {
                        is1stNullMaybeAddRow = false;
                        break;
                    }
                }

                if (is1stNullMaybeAddRow) verTabIds.Add(tb.TabId.ToString());
            }
            RenreLix.SaveByXl oSaveByXl = new RenreLix.SaveByXl();
            allXml = oSaveByXl.GetXmls(tsXml, sFullPath, verTabIds);
            // A merge error returns before the uploaded workbook is deleted.
            if (oSaveByXl.ErrNumber != 0) return Api(-1, oSaveByXl.ErrDesc);

            //清除临时附件文件目录
            if (System.IO.File.Exists(sFullPath)) System.IO.File.Delete(sFullPath);
            // The folder is removed only when no files remain, so other pending uploads survive.
            if (System.IO.Directory.GetFiles(Path.GetDirectoryName(sFullPath)).Length == 0) System.IO.Directory.Delete(Path.GetDirectoryName(sFullPath));

            XmlDocument oXmlDoc = new XmlDocument();
            oXmlDoc.LoadXml(allXml);
            XmlElement oRcRoot = oXmlDoc.DocumentElement;
            try
            { //写XML数据到数据库
                IDBAccessor thisDba = thisConn.localDba;
                // The merged XML is loaded into the local database under this case's RT id and kk.
                // An exception returns its message, and the rules step is skipped.
                EsWeb.Utility.ESWebCore.localDB.RcXml2LocalDB(oRcRoot, oWebBook.thisBook.RtId, oWebBook.thisBook.kk, thisDba, thisConn.localDBKey, true, true);
            }
            catch (Exception ex) {return Api(-1, ex.Message); }

            ApplyRulesAtPreSave(oWebBook);
            return Api(new {kk = oWebBook.thisBook.kk, popBackMask = oWebBook.thisBook.PopWinOnSave });
        }

        private void ApplyRulesAtPreSave(EsWeb.Utility.ESWebCore.WebBookRepo oWebBook)
        {
            cRuleQrys oQrys = new cRuleQrys();
            cRuleQryRepo oRepQry = new cRuleQryRepo();
            string selectedRules = "";
            oRepQry.Connect(thisConn.m_stateForBradeTix);
            // The filter selects verify and pickup rules for the case's RT id, its workflow id (or
            // 0), and the case-save operation for new cases or case-begin otherwise.
            CESType_FilterRule oFilterRule = new CESType_FilterRule()
            {
                rtIds = oWebBook.thisBook.RtId,
                RuleType = ((int)CESEnum_RuleType.en_RT_verify).ToString() + "," + ((int)CESEnum_RuleType.en_RT_pickup).ToString(),
                wftId = oWebBook.thisBook.wftId > 0 ? oWebBook.thisBook.wftId : 0,
                Op = (oWebBook.thisBook.IsNew ? (int)CESEnum_definedOpType.en_defOp_case_save : (int)CESEnum_definedOpType.en_defOp_case_begin).ToString()
            };
            oQrys = oRepQry.GetAll(oFilterRule);
            if (oRepQry.ErrNumber == 0)
            {
                // The matched rule ids are gathered into one comma-separated string, which is
                // split again for Rule_Apply.
                for (int i = 0; i < oQrys.Count; i++)Pubfunc.f_appItemToList(oQrys.Item(i).RuleId, ref selectedRules);
            }

            // showDataOnOpenCase_ runs even when no rules match, because it comes before the early
            // return.
            oWebBook.showDataOnOpenCase_();
            if (selectedRules.Length == 0) return;

            EsWeb.Utility.Rules oRules = new EsWeb.Utility.Rules(oWebBook, st);
            bool blCal = false;
            bool blFillTable = false;
            bool is1stAlert = true;
            string runedHintMsg = "";
            string runedRuleIds = "";
            // All selected rules are applied together as "manualApply", with -1 for the positional
            // arguments; the KB sync on the next line follows.
            oRules.Rule_Apply("manualApply", new List<string>(selectedRules.Split(',')), null, ref blCal, ref blFillTable, ref runedHintMsg, ref runedRuleIds, is1stAlert, -1, -1, -1, -1, -1, true);

            //同步数据到KB
            oWebBook.moBaseBook.xl_2_localDb(null,"");
        }
    }
}
