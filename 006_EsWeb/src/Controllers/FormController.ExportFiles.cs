/*
 * Builds export output for forms and custom queries: one file per form record made from its
 * template, Excel workbooks of query results, zip archives of pictures and attachments, and single
 * picture or attachment downloads. Data is read through repository objects connected with the
 * session state st, turned into DataTables, and stripped of hidden columns. Picture and file
 * columns can be swapped for LinkVal entries that point at copies placed in a temporary directory.
 * Each export works in a directory named from DateTime.Now.Ticks and removes it once its contents
 * are zipped. Export actions are written to the action log with log type QEX.
 */
using VeltaTra;
using EsWeb.Utility;
using EsWeb.Utility.ESWebCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Spire.Xls;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;

namespace EsWeb.Controllers
{
    public partial class FormController : BaseApiController
    {
        /// <summary>
        /// Rewrites the picture and file columns of dt in place. A column counts as a picture or
        /// file column when a field of that BaseType has an alias, or its name when the alias is
        /// empty, equal to the column name. All non-empty cell values are gathered first, and each
        /// kind is resolved with one call. With fileNameOnly, cells become plain file names and
        /// nothing is written to disk. Otherwise the files are copied into dir and cells become
        /// LinkVal objects. Cells whose value the lookup does not return are left unchanged.
        /// </summary>
        private void DealPicLinkFldForExport(DataTable dt, ESRtFields flds, string dir, bool fileNameOnly)
        {
            //处理导出图片、附件
            var picColNames = dt.Columns.Cast<DataColumn>().Where(c => { return flds.Exists(fld => { return fld.BaseType == CESEnum_BaseType.Pic && (string.IsNullOrEmpty(fld.Alias) ? fld.Name : fld.Alias) == c.ColumnName; }); }).Select(c => { return c.ColumnName; });
            var picDatas = new List<string>();
            if (picColNames.Count() > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    foreach (var colName in picColNames)
                    {
                        // A DBNull cell turns into an empty string here, so null and empty cells
                        // are both left out of the lookup list.
                        if (!string.IsNullOrEmpty(row[colName].ToString()))
                            picDatas.Add(row[colName].ToString());
                    }
                }
            }
            var linkColNames = dt.Columns.Cast<DataColumn>().Where(c => { return flds.Exists(fld => { return fld.BaseType == CESEnum_BaseType.File && (string.IsNullOrEmpty(fld.Alias) ? fld.Name : fld.Alias) == c.ColumnName; }); }).Select(c => { return c.ColumnName; });
            var linkDatas = new List<string>();
            if (linkColNames.Count() > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    foreach (var colName in linkColNames)
                    {
                        if (!string.IsNullOrEmpty(row[colName].ToString()))
                            linkDatas.Add(row[colName].ToString());
                    }
                }
            }

            // If no picture or file cell has a value, no repository is connected and no directory
            // is created.
            if (picDatas.Count > 0 || linkDatas.Count > 0)
            {
                // In fileNameOnly mode only names are looked up, so dir is neither needed nor
                // created.
                if (!fileNameOnly && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var esf = new ESCasePic();
                esf.Connect(st);

                //处理图片
                if (picDatas.Count > 0)
                {
                    var picNames = new Dictionary<string, string>();
                    if (fileNameOnly)
                        picNames = esf.GetPicLinkFileName(CESEnum_PicOrLink.Pic, string.Join(",", picDatas.Distinct()));
                    else
                        picNames = esf.GetPicsToLocal(string.Join(",", picDatas.Distinct()), dir, false);

                    foreach (DataRow row in dt.Rows)
                    {
                        foreach (var colName in picColNames)
                        {
                            var picNo = row[colName].ToString();
                            if (!string.IsNullOrEmpty(picNo) && picNames.ContainsKey(picNo))
                            {
                                if (fileNameOnly)
                                    row[colName] = picNames[picNo];
                                else
                                    row[colName] = new LinkVal { No = picNo, Disp = picNo, Path = Path.GetFileName(picNames[picNo]) };
                            }
                        }
                    }
                }

                //处理附件
                if (linkDatas.Count > 0)
                {
                    var linkDisps = new Dictionary<string, string>();
                    var linkNames = new Dictionary<string, string>();

                    if (fileNameOnly)
                        linkNames = esf.GetPicLinkFileName(CESEnum_PicOrLink.Link, string.Join(",", linkDatas.Distinct()));
                    else
                        linkNames = esf.GetLinksToLocal(string.Join(",", linkDatas.Distinct()), dir, linkDisps);

                    foreach (DataRow row in dt.Rows)
                    {
                        foreach (var colName in linkColNames)
                        {
                            var linkNo = row[colName].ToString();
                            if (fileNameOnly)
                            {
                                if (!string.IsNullOrEmpty(linkNo) && linkNames.ContainsKey(linkNo))
                                    row[colName] = linkNames[linkNo];
                            }
                            else
                            {
                                // In file mode a cell is rewritten only when a display name exists
                                // for its number. The stored path is then read from linkNames for
                                // the same number.
                                if (!string.IsNullOrEmpty(linkNo) && linkDisps.ContainsKey(linkNo))
                                    row[colName] = new LinkVal { No = linkNo, Disp = linkDisps[linkNo], Path = Path.GetFileName(linkNames[linkNo]) };

                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Query-field version of the routine above. Column names are matched on FldName or Alias,
        /// and files are always copied into dir, because there is no file-name-only mode.
        /// </summary>
        private void DealQryPicLinkFldForExport(DataTable dt, cESQryFlds flds, string dir)
        {
            var picColNames = dt.Columns.Cast<DataColumn>().Where(c => { return flds.Exists(fld => { return fld.BaseType == CESEnum_BaseType.Pic && (string.IsNullOrEmpty(fld.Alias) ? fld.FldName : fld.Alias) == c.ColumnName; }); }).Select(c => { return c.ColumnName; });
            var picDatas = new List<string>();
            if (picColNames.Count() > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    foreach (var colName in picColNames)
                    {
                        if (!string.IsNullOrEmpty(row[colName].ToString()))
                            picDatas.Add(row[colName].ToString());
                    }
                }
            }
            var linkColNames = dt.Columns.Cast<DataColumn>().Where(c => { return flds.Exists(fld => { return fld.BaseType == CESEnum_BaseType.File && (string.IsNullOrEmpty(fld.Alias) ? fld.FldName : fld.Alias) == c.ColumnName; }); }).Select(c => { return c.ColumnName; });
            var linkDatas = new List<string>();
            if (linkColNames.Count() > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    foreach (var colName in linkColNames)
                    {
                        if (!string.IsNullOrEmpty(row[colName].ToString()))
                            linkDatas.Add(row[colName].ToString());
                    }
                }
            }

            if (picDatas.Count > 0 || linkDatas.Count > 0)
            {
                // The directory is created only when at least one picture or file value exists, so
                // a query export without such values never creates it.
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var esf = new ESCasePic();
                esf.Connect(st);

                //处理图片
                if (picDatas.Count > 0)
                {
                    var picNames = esf.GetPicsToLocal(string.Join(",", picDatas.Distinct()), dir, false);

                    foreach (DataRow row in dt.Rows)
                    {
                        foreach (var colName in picColNames)
                        {
                            var picNo = row[colName].ToString();
                            if (!string.IsNullOrEmpty(picNo) && picNames.ContainsKey(picNo))
                            {
                                    row[colName] = new LinkVal { No = picNo, Disp = picNo, Path = Path.GetFileName(picNames[picNo]) };
                            }
                        }
                    }
                }

                //处理附件
                if (linkDatas.Count > 0)
                {
                    var linkDisps = new Dictionary<string, string>();
                    var linkNames = esf.GetLinksToLocal(string.Join(",", linkDatas.Distinct()), dir, linkDisps);

                    foreach (DataRow row in dt.Rows)
                    {
                        foreach (var colName in linkColNames)
                        {
                            var linkNo = row[colName].ToString();

                            if (!string.IsNullOrEmpty(linkNo) && linkDisps.ContainsKey(linkNo))
                                row[colName] = new LinkVal { No = linkNo, Disp = linkDisps[linkNo], Path = Path.GetFileName(linkNames[linkNo]) };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 全部业务表单的处理
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="ids"></param>
        /// <param name="dic"></param>
        /// <returns></returns>
        private MemoryStream CreatePicLinkFileForExport(string rtId, List<string> ids, Dictionary<int, string> dic, bool unzip = false)
        {
            // Copies the pictures and attachments of the given records into a fresh session work
            // directory. It then logs the action, zips every file with its path relative to that
            // directory, deletes the directory and returns the zip stream.
            ESRtTables rts = GetTmpTables(rtId, 0);

            // The tick count gives each call its own folder. GetFullPath normalises dir, so the
            // paths returned by GetFiles start with exactly this string and Substring can cut it
            // off.
            string dir = Util.SesWorkDir(st) + Path.DirectorySeparatorChar + "t" + DateTime.Now.Ticks;
            dir = Path.GetFullPath(dir);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            cESM escalcmd01 = new cESM();
            escalcmd01.Connect(st);

            // Record ids are passed as one comma-separated string; dic and unzip are passed on
            // unchanged.
            escalcmd01.PicLinkToLocal(rts, string.Join(",", ids), dic, dir, unzip);

            DBHelper.LogAction(st, Util.GetString(mRm, "R84659", "导出图片/附件"), Util.GetString(mRm, "R84659", "导出图片/附件"), rtId, string.Empty, string.Empty, CESEnum_LogType.QEX);

            var files = new Dictionary<string, MemoryStream>();

            if (Directory.Exists(dir))
            {
                foreach (var path in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // The entry name keeps the leading separator and any subfolders. For example,
                    // dir C:\w\t5 and file C:\w\t5\a\b.png give the entry \a\b.png.
                    files.Add(path.Substring(dir.Length), ExportUtil.GetMemoryStream(path));
                }
            }
            // All streams are collected before the directory is deleted below.
            var memoryStream = ExportUtil.Zip(files);

            //导出后删除
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);

            return memoryStream;
        }

        /// <summary>
        /// 自定义查询清单导出处理
        /// </summary>
        /// <param name="name"></param>
        private MemoryStream CreateListFileForExportQry(int qryId, bool isAll = false, bool withFile = false, string name = "", string sort = "", int order = 0, string grp = "", string filter = "", string kw = "", int page = 0, int size = 0, bool withSub = false, string globalFilter = "")
        {
            // dir is only named here. DealQryPicLinkFldForExport creates it when there are files
            // to copy.
            var dir = Util.SesWorkDir(st) + Path.DirectorySeparatorChar + "t" + DateTime.Now.Ticks;
            dir = Path.GetFullPath(dir);

            var ds = new DataSet();
            var qrepo = new ESQryRepo();
            qrepo.Connect(st);

            //取主表数据
            var qry = qrepo.GetOne(qryId, true, UserId, false);
            if (qry == null)
                EchoError(qrepo);

            // The query must allow export (bExport) for the current user, otherwise an error is
            // reported through EchoError.
            if (!qry.bExport) EchoError(-1, Util.GetString(mRm, "R84061", "您没有此操作权限"));

            if (!string.IsNullOrEmpty(filter))
                filter = GetFilter(filter);

            if (!string.IsNullOrEmpty(globalFilter))
            {
                // Global filter conditions for this query's name are merged into the request
                // filter that GetFilter has already converted.
                var dic = GetGlobalFilter(qry.Name, globalFilter);
                filter = qry.AppendFilterConds(filter, dic);
            }

            int recordsTotal = 0; string hideFlds = "";
            // isAll sets size to 0 and page to 1 in place of the caller's paging values.
            if (isAll)
            {
                size = 0;
                page = 1;
            }

            // rs is kept after it is converted, because SetMainFldCondData walks it again to
            // collect link values for sub tables.
            var rs = qrepo.GetData(qry, ref recordsTotal, ref hideFlds, size, page, filter, Util.ToGroupFilter(grp), false, sort, (CESEnum_OrdType)order, Util.ToKeywordFilter(kw), 0, 0, "", "", null, false);
            var mainDt = Util.ToDataTable(rs, Util.GetLinkFldNames(qry.Flds));

            if (qrepo.ErrNumber != 0)
                EchoError(qrepo);

            //获取主表的关联字段的值
            var mainDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // mainDic gets one key for each main-table field that links to any sub tab, plus
            // _rcId, and then the values from every main row. Keys ignore case, so _rcid and _rcId
            // are the same key.
            if (withSub)
            {
                foreach (var subTab in qry.SubTabs)
                {
                    foreach (var fld in qry.GetMainTabConfFld(subTab.DtId))
                    {
                        var fldName = string.IsNullOrEmpty(fld.Alias) ? fld.FldName : fld.Alias;
                        if (!mainDic.ContainsKey(fldName))
                            mainDic.Add(fldName, "");
                    }
                }
                mainDic.Add("_rcId", "");
                SetMainFldCondData(rs, ref mainDic);
            }

            // hideFlds is a comma-separated list. Columns are matched with IsSameFldNo, and the
            // names are copied with ToList first because removing columns while enumerating
            // Columns would fail.
            var hidenCols = hideFlds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            mainDt.Columns.Cast<DataColumn>().Where(c =>
            {
                return hidenCols.FirstOrDefault(hc => { return Pubfunc.IsSameFldNo(hc, c.ColumnName); }) != null;
            }).Select(c => c.ColumnName).ToList().ForEach(c =>
            {
                mainDt.Columns.Remove(c);
            });

            // dt1 first holds the main table and is then reused for each sub table. Every table
            // added to ds becomes part of the workbook.
            DataTable dt1 = mainDt;
            if (withFile)
            {
                //处理导出图片、附件
                DealQryPicLinkFldForExport(mainDt, qry.Flds, dir);
            }
            // Invalid characters are removed from the query name before it is used as the table
            // name.
            dt1.TableName = StringExtensions.FilterInvalidChar(qry.Name);
            ds.Tables.Add(dt1);

            //处理带子表
            if (withSub)
            {
                foreach (var subTab in qry.SubTabs)
                {
                    var mainFields = qry.GetMainTabConfFld(subTab.DtId);

                    // reidValue is the comma-separated list of all main record ids collected
                    // above.
                    var reidValue = mainDic.ContainsKey("_rcId") ? mainDic["_rcId"] : "";
                    // The sub-table filter is built from the collected main link values. The same
                    // group, sort and keyword settings are applied, with size 0 and page 1.
                    var filter1 = Util.ToQryCond(mainDic, mainFields);

                    hideFlds = "";
                    var dt2 = qrepo.GetData(qry, ref recordsTotal, ref hideFlds, 0, 1, filter1, Util.ToGroupFilter(grp), false, sort, (CESEnum_OrdType)order, Util.ToKeywordFilter(kw), 0, subTab.DtId, "", reidValue, null, false);

                    dt1 = Util.ToDataTable(dt2, Util.GetLinkFldNames(subTab.Flds));
                    if (qrepo.ErrNumber != 0)
                        EchoError(qrepo);

                    //处理导出图片、附件
                    if (withFile)
                        DealQryPicLinkFldForExport(dt1, subTab.Flds, dir);
                    dt1.TableName = subTab.DtName;
                    ds.Tables.Add(dt1);
                }
            }
            // The whole DataSet, holding the main table and any sub tables, is written into one
            // Excel stream.
            var ms2 = ExportUtil.Export2Excel(ds);

            if (withFile)
            {
                //关联图片等的zip文件
                var picFiles = new Dictionary<string, MemoryStream>();

                if (Directory.Exists(dir))
                {
                    foreach (var path in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        // Copied pictures and attachments keep their paths relative to dir inside
                        // the zip.
                        picFiles.Add(path.Substring(dir.Length), ExportUtil.GetMemoryStream(path));
                    }
                }

                //表格
                picFiles.Add(name + ".xlsx", ms2);

                // With withFile, the returned stream is the zip holding the workbook (named name +
                // ".xlsx") next to the copied files. Without it, the bare workbook is returned.
                ms2 = ExportUtil.Zip(picFiles);

                //导出后删除
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }

            DBHelper.LogAction(st, Util.GetString(mRm, "R83281", "导出数据清单"), Util.GetString(mRm, "R81309", "自定义查询") + ":" + qry.Name, "", "", "", CESEnum_LogType.QEX);

            return ms2;
        }

        /// <summary>
        /// Walks every row of rs. For each field whose name is a key of mainFldCond, it appends the
        /// row's value to that key's list with Pubfunc.f_appItemToList, using an explicit ","
        /// separator for _rcid. It rewinds rs before and after, so the caller gets the recordset
        /// back at its first row. Key lookups follow the comparer of the dictionary passed in.
        /// </summary>
        private void SetMainFldCondData(CLDBCommon.IESRecordset rs, ref Dictionary<string, string> mainFldCond)
        {
            rs.MoveFirst();
            while (!rs.eof)
            {
                for (var i = 0; i < rs.fieldCount; i++)
                {
                    var fName = rs.get_fieldName(i);
                    if (mainFldCond.ContainsKey(fName))
                    {
                        var fc = mainFldCond[fName];
                        if (fName.ToLower() == "_rcid")
                            Pubfunc.f_appItemToList(rs.get_fields(fName).ToString(), ref fc, ",");
                        else
                            Pubfunc.f_appItemToList(rs.get_fields(fName).ToString(), ref fc);

                        mainFldCond[fName] = fc;
                    }
                }
                rs.MoveNext();
            }
            rs.MoveFirst();
        }

        /// <summary>
        /// 空间表子表明细加载处理
        /// </summary>
        /// <param name="tab"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        private DataTable GetSubForExport(ESRtTable tab, List<string> ids, bool sysCol = false, bool attach = true)
        {
            int recordsTotal = 0; string hideFlds = "";

            var ret = new cGetData();
            ret.Connect(st);

            // Records are requested by their ids as a comma-separated list. Link field names are
            // passed only when attach is true; otherwise null is passed.
            var dt = Util.ToDataTable(ret.GetData(tab, ref recordsTotal, ref hideFlds, string.Join(",", ids), "", 0, 0, "", CESEnum_OrdType.Asc, "", "", ""), attach ? Util.GetLinkFldNames(tab.Fields) : null);

            var exportSysCol = new List<string>();
            // With sysCol, _rcid is always removed, _rn for any style other than Single, and _cn
            // only for Matrix. So a Matrix table loses all three and a Single table loses only
            // _rcid.
            if (sysCol)
            {
                //排除id的情况，有导出的时候需要
                exportSysCol.Add("_rcid");
                if (tab.Style != CESEnum_TabStyle.Single)
                    exportSysCol.Add("_rn");
                if (tab.Style == CESEnum_TabStyle.Matrix)
                    exportSysCol.Add("_cn");
            }

            var hidenCols = hideFlds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            dt.Columns.Cast<DataColumn>().Where(c =>
            {
                // Column names are lowercased before the system-column check, so a column named
                // _rcId also matches _rcid.
                return exportSysCol.Contains(c.ColumnName.ToLower()) || hidenCols.FirstOrDefault(hc => { return Pubfunc.IsSameFldNo(hc, c.ColumnName); }) != null;
            }).Select(c => c.ColumnName).ToList().ForEach(c =>
            {
                dt.Columns.Remove(c);
            });
            return dt;
        }

        /// <summary>
        /// Loads the records of a form for export. It uses the to-do query when isTodo is set, else
        /// the done query when isDone is set, else the normal query, each with 0 for both paging
        /// arguments. An error is reported when no recordset comes back, and the result is
        /// converted with the given link columns.
        /// </summary>
        private DataTable GetRcForExport(string rtId, ref string hidFlds, string sort = "", int order = 0, string grp = "", string filter = "", string kw = "", string rcIds = "", List<string> links = null, bool isTodo = false, bool isDone = false, int wftId = 0, bool seachAllDetall = false, string globalFilter = "")
        {
            var rts = GetTmpTables(rtId, 0);
            int recordsTotal = 0;
            if (!string.IsNullOrEmpty(filter))
                filter = GetFilter(filter);

            if (!string.IsNullOrEmpty(globalFilter))
            {
                // Global filter conditions are looked up by the name of the first table and merged
                // into the converted filter.
                var dic = GetGlobalFilter(rts[0].RtName, globalFilter);
                filter = rts.AppendFilterConds(filter, dic);
            }

            var ret = new cGetData();
            ret.Connect(st);

            // The shown fields come from the user's "export" field option.
            var fldShow = Util.GetShowField(thisConn.m_oUserOption, "export");

            CLDBCommon.IESRecordset rs;
            if (isTodo)
                rs = ret.GetData_todo(rtId, rts, rts[0].Name, wftId, ref recordsTotal, ref hidFlds, thisConn.m_oUserOption, 0, 0, st.loginInfo.userId, Util.ToGroupFilter(grp), filter, fldShow, Util.ToKeywordFilter(kw), sort, (CESEnum_OrdType)order, "", rcIds, !seachAllDetall);
            else if (isDone)
                rs = ret.GetData_done(rtId, rts, rts[0].Name, wftId, ref recordsTotal, ref hidFlds, thisConn.m_oUserOption, 0, 0, st.loginInfo.userId, Util.ToGroupFilter(grp), filter, fldShow, Util.ToKeywordFilter(kw), sort, (CESEnum_OrdType)order, "", false, rcIds);
            else
                rs = ret.GetData(rtId, rts, rts[0].Name, ref recordsTotal, ref hidFlds, thisConn.m_oUserOption, 0, 0, st.loginInfo.userId, Util.ToGroupFilter(grp), filter, fldShow, Util.ToKeywordFilter(kw), sort, (CESEnum_OrdType)order, "", rcIds, null, false, true, false, false, false);

            if (rs == null)
                EchoError(ret);

            return Util.ToDataTable(rs, links);
        }

        /// <summary>
        /// 全部业务表单的处理
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        private string CreateRcFileForExport(string rtId, List<string> names, bool isAll = false, string sort = "", int order = 0, string grp = "", string filter = "", string kw = "", List<string> ids = null, Action<int> proc = null, bool protect = false, bool subdir = false, bool attach = false, CESEnum_ExportFileType exportFileType = CESEnum_ExportFileType.Auto, string globalFilter = "")
        {
            // Writes one template-based file for each record into a ticks-named folder under the
            // session work directory. It returns the path of that single file, or of a zip when
            // more than one file was written. proc reports progress from 3 up to about 95.
            var dir = st.loginInfo.workDir + Path.DirectorySeparatorChar + DateTime.Now.Ticks;
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            //外部名称需要改为名称
            var usedDir = names.Exists(t => Regex.IsMatch(t, @"^\d+$"));

            //处理名称
            var dic = new Dictionary<string, string>();
            // A name part made only of digits is a field id. When any such part exists, dic maps
            // each field id of the first table to its column name, which is the alias or else the
            // name.
            var rts = GetRtTables(rtId);
            if (usedDir)
            {
                foreach (var fld in rts[0].Fields)
                    dic.Add(fld.Id.ToString(), string.IsNullOrEmpty(fld.Alias) ? fld.Name : fld.Alias);
            }

            //数据
            DataTable dt = null;
            // Records are read from the database only when all rows are exported or field values
            // are needed for file names. Otherwise a one-column table of the given ids is enough.
            if (isAll || usedDir)
            {
                var v = "";
                dt = GetRcForExport(rtId, ref v, sort, order, grp, filter, kw, string.Join(",", ids), null, false, false, 0, false, globalFilter);

                // For a full export, ids is replaced by the _rcId of every row returned.
                if (isAll)
                    ids = dt.Rows.Cast<DataRow>().Select(t => t["_rcId"].ToString()).ToList();
            }
            else
            {
                dt = new DataTable();
                dt.Columns.Add("_rcId");
                foreach (var id in ids)
                {
                    dt.Rows.Add(new[] { id });
                }
            }
            if (proc != null)
                proc(3);

            //模板
            var repo = new cTmpRepo();
            repo.Connect(st);
            var tmp = repo.GetOne(rtId, CESEnum_KeyName.Id);
            var path = "";
            var ext = "";
            // GetTmpFile returns the template file path and extension. ext is later used to build
            // output names and to check for name clashes.
            if (!repo.GetTmpFile(rtId, ref path, ref ext, (CESEnum_fileFormat)tmp.FileFormat, true))
                throw (new Exception(repo.ErrDescription));

            // An export type set on the template overrides the caller's type unless the template's
            // type is Auto.
            if (tmp.Prop.ExportFileType != CESEnum_ExportFileType.Auto)
                exportFileType = tmp.Prop.ExportFileType;

            var pwd = "";
            var picPath = "";
            // With protect, the template's password is used. If it is empty, a password is fetched
            // for the session id, through the ESSystem connection when userLinkId is greater than
            // 0.
            if (protect)
            {
                pwd = tmp.Prop.ProtectPwd;
                if (string.IsNullOrEmpty(pwd))
                {
                    var tpwd = "";
                    var cmd = new ESTmpSafeRepo();
                    if (st.loginInfo.userLinkId > 0)
                        cmd.Connect(st, "ESSystem");
                    else
                        cmd.Connect(st);

                    if (!cmd.GetPwd(st.loginInfo.sesId, ref tpwd))
                        throw (new Exception(cmd.ErrDescription));
                    pwd = tpwd;
                }

                //3.处理水印
                if (tmp.Prop.ESWaterMarking != null && tmp.Prop.ESWaterMarking.WaterMarking.Type == 1)
                {
                    picPath = st.loginInfo.workDir + Path.DirectorySeparatorChar + RandomHelper.RandCode() + tmp.Prop.ESWaterMarking.WaterMarking.ImageFormat;
                    tmp.Prop.ESWaterMarking.WaterMarking.CreatePic(ref picPath);
                    tmp.Prop.ESWaterMarking.WaterMarking.ImagePath = picPath; //带分隔符"\"的路径
                }
            }
            if (proc != null)
                proc(5);

            var oDicPdf = new Dictionary<string, string>();

            //处理名称
            var no = 0;
            foreach (DataRow row in dt.Rows)
            {
                no++;
                var caseId = row["_rcId"].ToString();
                var fileName = "";

                // The file name is built from the name parts in order: tmp adds the template name,
                // no adds the 1-based row number, and a field id adds that row's value. For
                // example, tmp and no with template name Order give "_Order_2" for the second row,
                // and Substring(1) turns that into "Order_2".
                foreach (var file in names)
                {
                    if (file == "tmp")
                        fileName += "_" + tmp.RtName;
                    if (file == "no")
                        fileName += "_" + no;
                    if (Regex.IsMatch(file, @"^\d+$") && dic.ContainsKey(file))
                        fileName += "_" + row[dic[file]];
                }
                fileName = fileName.Substring(1);

                //避免重名
                if (System.IO.File.Exists(dir + Path.DirectorySeparatorChar + fileName + ext))
                {
                    // The counter stops at the first free suffix. If Order_2 and Order_2(1)
                    // already exist, the name becomes Order_2(2).
                    var i = 1;
                    for (; System.IO.File.Exists(dir + Path.DirectorySeparatorChar + fileName + "(" + i + ")" + ext); i++) { }
                    fileName = fileName + "(" + i + ")";
                }


                // With subdir, each record's output goes into its own folder named after the file.
                var d1 = subdir ? dir + Path.DirectorySeparatorChar + fileName : dir;
                if (!Directory.Exists(d1))
                    Directory.CreateDirectory(d1);

                // Export writes the record's file into d1 and may add entries to oDicPdf for PDF
                // conversion after the loop.
                EsWeb.Utility.ExportUtil.Export(st, thisConn.localDba, rtId, caseId, d1, fileName, path, exportFileType, pwd, tmp.Prop.SelLockedCell, attach, protect ? tmp.Prop.ESWaterMarking : null, rts, oDicPdf);

                // Every exported record is logged with its own description, template id and work
                // item.
                var crrepo = new cRepCaseRepo();
                crrepo.Connect(st);
                var rc = crrepo.GetOne(caseId);
                var act = Util.GetString(mRm, "R84309", "导出表单");
                var desc = act + ", " + rc.Desc;
                DBHelper.LogAction(st, act, desc, rc.RtId, caseId, rc.WiId, CESEnum_LogType.QEX);

                // The record loop covers progress 5 to 95, or 5 to 59 when PDFs are waiting. With
                // 10 rows and no = 5: 5*90/10 = 45, which gives 50, or 45*0.6 = 27 plus 5 = 32.
                if (proc != null)
                    proc((int)(no * 90 / dt.Rows.Count * (oDicPdf.Count > 0 ? 0.6 : 1)) + 5);
            }
            if (oDicPdf.Count > 0)
            {
                // Conversion progress runs from 59 to 95: the callback count a gives 59 +
                // 36*a/count in integer arithmetic.
                PdfOperator.Excel2PDF(oDicPdf, a =>
                {
                    if (proc != null)
                        proc(59 + 36 * a / oDicPdf.Count);
                });
                // For the Excel export type, the files named by the keys of oDicPdf are deleted
                // once conversion has finished.
                if (exportFileType == CESEnum_ExportFileType.Excel)
                {
                    foreach (var p in oDicPdf.Keys)
                    {
                        System.IO.File.Delete(p);
                    }
                }
            }

            // A single file is returned as it is and its folder is kept. Several files are zipped
            // to dir + ".zip", with entry names relative to dir without the leading separator, and
            // the folder is then deleted with any error ignored.
            var paths = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            var retPath = paths[0];
            if (paths.Length > 1)
            {
                retPath = dir + ".zip";
                ICSharpCode.SharpZipLib.Zip.ZipFile zip = ICSharpCode.SharpZipLib.Zip.ZipFile.Create(retPath);
                zip.BeginUpdate();
                foreach (var path1 in paths)
                {
                    zip.Add(path1, path1.Substring(dir.Length + 1));
                }
                zip.CommitUpdate();
                zip.Close();
                try
                {
                    Directory.Delete(dir, true);
                }
                catch { }
            }
            return retPath;
        }

        /// <summary>
        /// Returns a picture or attachment by its number. tk must equal the MD5 of the number plus
        /// the session id, so a link only works in the session that made it, and a mismatch raises
        /// FileNotFoundException.
        /// </summary>
        public ActionResult GetPicLink(string tk, string no, CESEnum_PicOrLink type)
        {
            if (tk != Util.Md5(no + st.loginInfo.sesId))
            {
                throw new FileNotFoundException();
            }
            // A file already in the work directory whose name starts with the number is reused.
            // Ordinal ordering makes the choice stable, and a new copy is fetched only when none
            // is found.
            var pfile = Directory.GetFiles(st.loginInfo.workDir).Where(t => Path.GetFileName(t).StartsWith(no)).OrderBy(t => t, StringComparer.Ordinal).FirstOrDefault();
            if (string.IsNullOrEmpty(pfile))
            {
                var cmd = new cESM();
                cmd.Connect(st);
                pfile = cmd.picToLocal(no, (int)type);
                if (string.IsNullOrEmpty(pfile))
                    EchoError(cmd);
            }
            // Picture extensions get the type prefix "images" and anything else gets
            // "application", followed by the file extension.
            var isPic = Regex.IsMatch(pfile, @"(bmp|jpg|jpeg|png|gif)$", RegexOptions.IgnoreCase);
            var fileName = Path.GetFileName(pfile);
            if (type == CESEnum_PicOrLink.Link)
            {
                // For attachments, everything up to and including the first underscore is dropped,
                // so L12_report.pdf downloads as report.pdf. A name without an underscore is kept
                // whole because IndexOf returns -1.
                fileName = fileName.Substring(fileName.IndexOf("_") + 1);
            }
            return _File(pfile, (isPic ? "images" : "application") + "/" + Path.GetExtension(pfile).TrimStart('.'), fileName);
        }
    }
}
