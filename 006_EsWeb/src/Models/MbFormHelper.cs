/*
 * Static helpers for handling form requests. They check whether a function id exists or is granted
 * to the logged-in user, fetch a form from session state and rebind it to the current HTTP
 * context, and copy posted values into the form's fields. They also pack a multi-file field into a
 * single zip and read an integer parameter from a post. Posted values are matched to fields by the
 * key "F" plus the field id, optionally followed by "-" and a row index for multi-record tables.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using static EsWeb.Utility.Extensions;

namespace EsWeb.Models
{
    internal class MbFormHelper
    {
        #region Utility Method
        /// <summary>
        /// Returns false for a null or empty id without touching the repository; otherwise asks a
        /// repository built on the connection state whether st.loginInfo.userId holds that
        /// function.
        /// </summary>
        public static Boolean HasFunc(String rtId, CESTypeConnState st)
        {
            if (rtId == null || rtId == "") return false;
            return new MbFuncInfoRepository(st).UserHasHunc(rtId, st.loginInfo.userId);           
        }
        /// <summary>
        /// Like HasFunc but ignores the user: true whenever a function record is found for the link
        /// id, with false passed as the second lookup argument.
        /// </summary>
        public static Boolean HasFuncNotWithUser(String rtId, CESTypeConnState st)
        {
            if (rtId == null || rtId == "") return false;
            return new MbFuncInfoRepository(st).GetFuncInfoByLinkId(rtId, false) != null;
        }

        /// <summary>
        /// Looks up the form stored under kk in the session. With throwErr false a missing form
        /// yields null; otherwise the miss is logged with the session id and raised as
        /// ESProgException. A found form and its inner book are rebound to ctx, and the book's
        /// error state is reset so errors from an earlier request do not carry over.
        /// </summary>
        public static MbForm _GetCurrentFm(String kk, HttpContext ctx, ISession ses, Boolean throwErr = true)
        {
            MbForm  fm = StateManager.Forms(kk, ses);
            if (fm == null && !throwErr) return null;
            if (fm == null)
            {
                StateManager.log.log("_GetCurentFm Error: 标识为" + kk + "的表单不存在。SesId: " + ses.Id);
                throw new ESProgException(string.Format("标识为 {0} 的表单不存在。", kk));
            }
            fm.BindContext(ctx);
            fm.innerBook.BindCtx(ctx);
            fm.innerBook.err().Reset();
            return fm;
        }

        /// <summary>
        /// Converts the posted collection to a NameValueCollection and delegates to the overload
        /// below with the same options.
        /// </summary>
        public static void _SetFldValueWithFormValue(IFormCollection form, MbForm fm, int rttId = 0, int rowIndex = -1, int excepRtfId = 0)
        {
            _SetFldValueWithFormValue(form.ToNameValueCollection(),fm, rttId, rowIndex, excepRtfId);
        }
        /// <summary>
        /// With rttId 0 every single-record table is filled. Any other rttId targets tables with
        /// that id, writing into rowIndex, or into a freshly added row per table when rowIndex is
        /// -1. Field excepRtfId is skipped, 多附件 and 图像 fields are never set here, and a field whose
        /// key is absent from the post keeps its value.
        /// </summary>
        public static void _SetFldValueWithFormValue(NameValueCollection form, MbForm fm, int rttId = 0, int rowIndex = -1, int excepRtfId = 0)
        {
            String id = "", v = "";
            if (rttId == 0)
            {
                foreach (IESFormTable tb in fm.Tables.Values.Where(x => !x.MultiRecords))
                {
                    foreach (RtFld fld in tb.Flds().Where(x=>x.RtfId != excepRtfId))
                    {
                        id = "F" + fld.RtfId.ToString();
                        if (fld.SpecialBaseType != CESEnum_SpecialBaseType.多附件 && fld.BaseType != CESEnum_BaseType.图像 && form.AllKeys.Contains(id))
                        {
                            v = form[id];
                            tb.SetFldValue(v, fld.RtfId);
                        }
                    }
                }
            }
            else
            {
                int rwIndex = rowIndex;
                foreach (IESFormTable tb in fm.Tables.Values.Where(x => x.RttId == rttId))
                {
                    if (rowIndex == -1) rwIndex = tb.AddRow();
                    foreach (RtFld fld in tb.Flds().Where(x => x.RtfId != excepRtfId))
                    {
                        id = "F" + fld.RtfId.ToString();
                        if (fld.SpecialBaseType != CESEnum_SpecialBaseType.多附件 && fld.BaseType != CESEnum_BaseType.图像)
                        {
                            // The plain key wins; when it is missing the row-suffixed key is
                            // tried, e.g. field 12 written to row 3 falls back from "F12" to
                            // "F12-3".
                            if (!form.AllKeys.Contains(id)) id = string.Format("{0}-{1}", id, rwIndex);
                            if (form.AllKeys.Contains(id))
                            {
                                v = form[id];
                                tb.SetFldValue(v, fld.RtfId, rwIndex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies a JSON object {changed, list, path, type}. Empty json or changed false does
        /// nothing, and an empty list clears the field. Otherwise the listed files are zipped into
        /// a new file under WorkDir/kk_rtfId_index/, sPath receives its path, and the field is
        /// pointed at the zip with a display name.
        /// </summary>
        public static void _UpdateMultiFileFld(MbForm fm, int rtfId, int index, string json, string kk, ref string sPath)
        {
            if (string.IsNullOrEmpty(json)) return;
            // The anonymous object only gives the deserializer its shape; the result replaces it.
            var tmp = new { changed = false, list = new List<string>(), path = "", type = "" };
            tmp = JsonConvert.DeserializeAnonymousType(json, tmp);
            if (tmp.changed)
            {
                if (tmp.list.Count == 0)
                {
                    fm.SetFldValue("", rtfId, index);
                    return;
                }

                string targetDir = string.Concat(fm.WorkDir, "/", kk, "_", rtfId, "_", index, "/");
                if (!System.IO.Directory.Exists(targetDir)) System.IO.Directory.CreateDirectory(targetDir);
                // tmp.path is resolved under the app root, and tempDirInRoot records whether it
                // really stays inside that root after ".." segments are resolved.
                string tempDir = string.Concat(Util.MapPath("~/" + tmp.path), System.IO.Path.DirectorySeparatorChar);
                bool tempDirInRoot = IsInsideDir(Util.MapPath("~/"), tempDir);
                var item = "";
                foreach (var s in tmp.list) { Pubfunc.f_appItemToList(System.IO.Path.GetFileNameWithoutExtension(s), ref item); }

                // Display name is the joined names plus a count suffix. With 3 files the tail "
                // (3).zip" has 8 characters, so a longer-than-100 name is cut to 89 characters
                // plus "...", giving 100 in total.
                var tail = string.Format(" ({0}).zip", tmp.list.Count);
                if (item.Length > 100) item = item.Substring(0, 100 - tail.Length - 3) + "...";

                // The tick count names the zip and is also passed to SetFile2Fld.
                string des = DateTime.Now.Ticks.ToString();
                sPath = string.Concat(targetDir, des, ".zip");
                ZipFile zipFile = ZipFile.Create(sPath);
                zipFile.BeginUpdate();
                // Each name is taken first from the target folder and otherwise from the temp
                // folder; a name that resolves outside its folder or does not exist is skipped.
                for (var i = 0; i < tmp.list.Count; i++)
                {
                    string targetFile = string.Concat(targetDir, tmp.list[i]);
                    string tempFile = string.Concat(tempDir, tmp.list[i]);
                    if(IsInsideDir(targetDir, targetFile) && System.IO.File.Exists(targetFile))
                    {
                        zipFile.Add(new StaticDiskDataSource(targetFile), tmp.list[i], CompressionMethod.Deflated, true);
                    }
                    else if(tempDirInRoot && IsInsideDir(tempDir, tempFile) && System.IO.File.Exists(tempFile))
                    {
                        zipFile.Add(new StaticDiskDataSource(tempFile), tmp.list[i], CompressionMethod.Deflated, true);
                    }
                }
                // CommitUpdate writes the added entries, and Close releases the file before its
                // path is stored on the field.
                zipFile.CommitUpdate();
                zipFile.Close();
               

                fm.SetFile2Fld(sPath, rtfId, index, des, item + tail);
            }
        }

        /// <summary>
        /// True when path resolves to baseDir itself or anywhere beneath it. Both are made absolute
        /// first, so "." and ".." are resolved before the ordinal prefix test; the separator
        /// appended to root stops "/data/up" from matching "/data/upload".
        /// </summary>
        private static bool IsInsideDir(string baseDir, string path)
        {
            string root = System.IO.Path.GetFullPath(baseDir);
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) root += System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.Ordinal) || string.Equals(full + System.IO.Path.DirectorySeparatorChar, root, StringComparison.Ordinal);
        }

        
        #endregion

        /// <summary>
        /// Reads a posted integer, removing a trailing "-txt" first, e.g. "42-txt" gives 42. A
        /// missing or non-numeric value throws ESProgException naming the parameter.
        /// </summary>
        public static int _GetIntParaFromPost(IFormCollection requestForm, string paraName)
        {
            string raw = requestForm[paraName];

            // (watch for old version compatible)
            if (raw != null && raw.EndsWith("-txt"))
            {
                raw = raw.Replace("-txt", "");
            }

            int val = -1;
            if (!int.TryParse(raw, out val))
            {
                throw new ESProgException(String.Format("The parameter {0} is not provided", paraName));
            }
            return val;
        }
    }
}
