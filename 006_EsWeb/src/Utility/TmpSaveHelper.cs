/*
 * Extracts every picture frame of an Excel workbook as a bitmap into a temporary folder, records
 * each in ES_TmpPic under a newly allocated picture number, and renames the pictures in the loaded
 * workbook to that number. TmpSave_TmpPic loads the workbook into the thread-static m_oXl, clears
 * earlier rows for the run id, and calls GetTmpPics to save images and collect position records.
 * It then inserts one row per record, renames each file, and passes a "sheet_row_col_name:number"
 * list to ChangePicNames. TmpCreateWebContent later hands that same renamed workbook to
 * ModGetWebContent to build web content.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using CLDBCommon;
using System.IO;
using SoapCore;
using System.Collections;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using ESBase;
using Newtonsoft.Json;
using System.Net.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Spire.Xls;





namespace EsWeb.Utility
{
    /// <summary>
    /// Pictures are read from the workbook m_oXl of the calling thread, which only TmpSave_TmpPic
    /// loads, so TmpSave_TmpPic must run on that thread before GetTmpPics, ChangePicNames or
    /// TmpCreateWebContent use it.
    /// </summary>
    public class TmpSaveHelper
    {
        /// <summary>
        /// One workbook per thread; it stays null until TmpSave_TmpPic assigns it, so the other
        /// methods throw NullReferenceException if called first on that thread.
        /// </summary>
        [ThreadStatic]
        static Spire.Xls.Workbook m_oXl;
        /// <summary>
        /// Positions inside each 8-element picture record: 1-based sheet number, top row, left
        /// column, then left, top, height and width in points, then picture name. TmpSave_TmpPic
        /// reads the records with literal indexes in this same order.
        /// </summary>
        private const int idx_sh = 0, idx_r = 1, idx_c = 2,
                    idx_left = 3, idx_top = 4, idx_height = 5,
                    idx_width = 6, idx_name = 7;
        /// <summary>
        /// TmpSave_TmpPic also spells ".bmp" literally when copying, so both places must agree.
        /// </summary>
        private const string sPicExt = ".bmp";

        /// <summary>
        /// Sets num to the index of the last record, so -1 means no pictures and the count is num +
        /// 1. sFilePath and picList are not read here.
        /// </summary>
        public static void GetTmpPics(string path, ref List<List<object>> arrPic,
           ref int num, string sFilePath, List<Spire.Xls.ExcelPicture> picList)
        {
            int iPicNum = -1;

            string picFile = "";
            string picFilename = "";
            // Only the keys matter. Two frames anchored at the same cell of the same sheet get the
            // same file name, so only the first is saved and recorded.
            Dictionary<string, int> dicExcelPic = new Dictionary<string, int>();

            int cntPic = 0;
            foreach (Spire.Xls.Worksheet sheet in m_oXl.Worksheets)
            {
                Spire.Xls.Collections.PicturesCollection pics = sheet.Pictures;
                if (pics.Count > 0)
                {
                    foreach (Spire.Xls.ExcelPicture pic in pics)
                    {
                        #region 提取临时文件夹
                        if (pic.ShapeType == Spire.Xls.ExcelShapeType.PictureFrame)
                        {
                            // Example: a frame on the first sheet (Index 0) anchored at row 3,
                            // column 2 gives "pic_1_3_2.bmp".
                            picFilename = "pic_" + (sheet.Index + 1).ToString() + "_" + pic.TopRow.ToString() + "_" + pic.LeftColumn.ToString() + sPicExt;
                            if (!dicExcelPic.ContainsKey(picFilename))
                            {


                                dicExcelPic.Add(picFilename, 0);
                                iPicNum++;
                                object[] aPic = new object[8] { sheet.Index + 1, pic.TopRow, pic.LeftColumn,
                        Px2Pt(pic.Left), Px2Pt(pic.Top), Px2Pt(pic.Height), Px2Pt(pic.Width), pic.Name };
                                picFile = Path.Combine(path, picFilename);
                                pic.SaveToImage(picFile);
                                arrPic.Add(new List<object>(aPic));

                                cntPic++;
                            }


                        }
                        #endregion
                    }
                }

            }

            num = iPicNum;

        }

        /// <summary>
        /// Converts at 96 px per inch to 72 pt per inch, e.g. 96 px gives 72 pt and 200 px gives
        /// 150 pt.
        /// </summary>
        private static double Px2Pt(double v)
        {
            return v * 72.0 / 96.0;// 1px = 3/4 pt
        }
        /// <summary>
        /// Expects "key:value" pairs separated by ';'. A token without ':' throws
        /// IndexOutOfRangeException, and a repeated key makes Hashtable.Add throw
        /// ArgumentException.
        /// </summary>
        public static void ChangePicNames(string picChangedNames)
        {
            if (string.IsNullOrEmpty(picChangedNames)) return;
            string[] tok = picChangedNames.Split(new char[] { ';' });
            Hashtable ht = new Hashtable();
            foreach (string s in tok)
            {
                string[] ky = s.Split(new char[] { ':' });
                ht.Add(ky[0], ky[1]);
            }
            string key = "";
            foreach (Spire.Xls.Worksheet sheet in m_oXl.Worksheets)
            {
                Spire.Xls.Collections.PicturesCollection pics = sheet.Pictures;
                int sh = sheet.Index + 1;
                if (pics.Count > 0)
                {
                    foreach (Spire.Xls.ExcelPicture pic in pics)
                    {
                        #region 提取临时文件夹
                        if (pic.ShapeType == Spire.Xls.ExcelShapeType.PictureFrame)
                        {
                            // The key uses the picture's current name, so it matches only while
                            // the name is still the one GetTmpPics recorded.
                            key = sh.ToString() + "_" + pic.TopRow + "_"
                                    + pic.LeftColumn + "_" + pic.Name;
                            if (ht.ContainsKey(key))
                            {
                                pic.Name = ht[key].ToString();
                            }
                        }
                        #endregion
                    }
                }

            }


        }



        /// <summary>
        /// rtId scopes the ES_TmpPic rows, tmpPath receives the bitmaps, and sFilePath is the
        /// workbook to read.
        /// </summary>
        public static void TmpSave_TmpPic(string rtId, string tmpPath, CESTypeConnState st, string sFilePath)
        {
            List<Spire.Xls.ExcelPicture> picList = new List<Spire.Xls.ExcelPicture>();
            // Replaces any workbook loaded earlier on this thread.
            m_oXl = new Spire.Xls.Workbook();



            using (FileStream fs = new FileStream(sFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {

                try
                {
                    // Reads the whole file into memory and loads from that. If this throws, the
                    // catch loads the workbook again by path.
                    byte[] bt = new byte[fs.Length];
                    fs.Read(bt, 0, bt.Length);
                    MemoryStream ms = new MemoryStream(bt);
                    m_oXl.LoadFromStream(ms);
                }
                catch (Exception ex)
                {
                    m_oXl.LoadFromFile(sFilePath);
                }

            }






            
            List<List<object>> arrPic = new List<List<object>>();

            int num = -1;
            cESParams par = new cESParams();
            cESParams par2 = new cESParams();
            string sNsName = "";
            int ns_len = 0;
            // dba allocates picture numbers, while dba2 uses the local connection of cESM and
            // handles the ES_TmpPic rows.
            IDBAccessor dba = DBHelper.CreateDba(st, "");

            cESM m = new cESM();
            m.Connect(st, "", "");
            IDBAccessor dba2 = DBHelper.CreateDba2Local(m.localConn, "");


            DBHelper.SetCol(ref par2, "RtId", rtId, ESDataTypes.ES_STRING);
            // Removes the rows of a previous run for the same rtId before new ones are inserted.
            string sSql = "delete from ES_TmpPic where RtId=?";
            dba2.ExecSql(ref sSql, par2, "", false);
            try
            {
                GetTmpPics(tmpPath, ref arrPic, ref num, sFilePath, picList);
            }
            catch(Exception e1)
            {

            }
            
            // Returns here when no picture frame was found, or when extraction threw before num
            // was set. The rows deleted above stay deleted.
            if (num < 0) return;
            string picChangedNames = "";
            // The code treats the return value as the first of num + 1 reserved numbers, and the
            // pre-increment in the loop restores it. Example: a return of 500 with num = 2 gives
            // picNo 499, then 500, 501 and 502.
            int picNo = DBHelper.GetSysId_ns(dba, CESEnum_SysId.PicTmp_No, num + 1, ref sNsName, ref ns_len) - 1;
            for (int i = 0; i <= num; ++i)
            {
                // The number is zero-padded to ns_len digits after the prefix, e.g. prefix "P"
                // with width 6 turns 500 into "P000500".
                string sNo = sNsName + string.Format("{0:D" + ns_len.ToString() + "}", ++picNo);
                par.Clear();
                DBHelper.SetCol(ref par, "PicNo", sNo, ESDataTypes.ES_STRING);
                DBHelper.SetCol(ref par, "RtId", rtId, ESDataTypes.ES_STRING);
                DBHelper.SetCol(ref par, "filetype", ".bmp", ESDataTypes.ES_STRING);
                DBHelper.SetCol(ref par, "h", ConvertHelper.ToDouble(arrPic[i][5]), ESDataTypes.ES_DECIMAL);
                DBHelper.SetCol(ref par, "w", ConvertHelper.ToDouble(arrPic[i][6]), ESDataTypes.ES_DECIMAL);
                DBHelper.SetCol(ref par, "l", ConvertHelper.ToDouble(arrPic[i][3]), ESDataTypes.ES_DECIMAL);
                DBHelper.SetCol(ref par, "t", ConvertHelper.ToDouble(arrPic[i][4]), ESDataTypes.ES_DECIMAL);
                DBHelper.SetCol(ref par, "sh", ConvertHelper.ToInt32(arrPic[i][0]), ESDataTypes.ES_INT);
                DBHelper.SetCol(ref par, "r", ConvertHelper.ToInt32(arrPic[i][1]), ESDataTypes.ES_INT);
                DBHelper.SetCol(ref par, "c", ConvertHelper.ToInt32(arrPic[i][2]), ESDataTypes.ES_INT);
                DBHelper.SetCol(ref par, "isNew", 0, ESDataTypes.ES_INT);
                DBHelper.SetCol(ref par, "useType", 1, ESDataTypes.ES_INT);
                dba2.InsertTable("ES_TmpPic", par);
                // Renames the extracted bitmap to the picture number. The source name must match
                // the one built in GetTmpPics from the same record's sheet, row and column.
                File.Copy(tmpPath + "/pic_" + arrPic[i][0] + "_" + arrPic[i][1] + "_" + arrPic[i][2] + ".bmp", tmpPath + "/" + sNo + ".bmp");
                File.Delete(tmpPath + "/pic_" + arrPic[i][0] + "_" + arrPic[i][1] + "_" + arrPic[i][2] + ".bmp");
                // Builds the ';'-separated "sheet_row_col_name:number" list in the format
                // ChangePicNames parses.
                Pubfunc.f_appItemToList(arrPic[i][0] + "_" + arrPic[i][1] + "_" + arrPic[i][2] + "_" + arrPic[i][7] + ":" + sNo, ref picChangedNames, ";", false);
            }
            // Renames pictures only in the in-memory workbook, which TmpCreateWebContent then
            // uses. Nothing is written back to sFilePath here.
            ChangePicNames(picChangedNames);
            
        }


        /// <summary>
        /// excel转网页并缓存
        /// 在ImportXlsx()或SaveAsTemplate()调用前必须执行TmpSave_TmpPic，
        /// 保存临时图片到临时表
        /// 对于空表和auto表，生成网页时需要，解决了修改模板后，空表或auto表上的页面不是最新的BUG。
        /// </summary>
        public static bool TmpCreateWebContent(string sFilePath, ref string sCss,
            string shXml, string sXml, string workDir, ref string sErr)
        {
            try
            {
                ModGetWebContent ett = new ModGetWebContent();
                // This passes the workbook loaded by the last TmpSave_TmpPic call on this thread,
                // not one loaded from sFilePath.
                bool b = ett.tmp_createWebContent(
                    ref sCss, shXml, sXml, sFilePath, ref sErr, m_oXl);
                // Returns true only when tmp_createWebContent reports success. On false, sErr
                // holds whatever that call set, and an exception's message replaces it below.
                if (!b) return false;
            
                return true;
            }
            catch (Exception e)
            {
                sErr = e.Message;
                return false;
            }
        }

        private static void NAR(object o)
        {
            try
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(o);
            }
            finally
            {
                o = null;
            }
        }

    }
}
