/*
 * Serves, stores and packages files for the web client, mostly inside the signed-in session's work
 * directory (st.loginInfo.workDir) and the shared Cache/WebCache. Uploads go either into the cache
 * as bytes or onto disk under a generated key. Multi-file groups are directories named by a key
 * whose files carry a trailing "_". UploadMultiFile creates or extends a group, SaveMultiFiles
 * zips it, GetMultiFiles unpacks an archive or copies a single file into a group, and
 * DownloadMultiFile streams one member back. Direct downloads are confined to the "~/chart" folder
 * by IsInDirectory, and the cache-backed endpoints hand out files previously stored under a token.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Caching.Distributed;
using EsWeb.Models;
using EsWeb.Utility;
using ES;
using ESBase;
using ICSharpCode.SharpZipLib.Zip;
using System.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace EsWeb.Controllers
{
    [Auth]
    public class FileController : BaseApiController
    {
        /// <summary>
        /// Fallback MIME type used whenever a caller or a cached file supplies none.
        /// </summary>
        private const string FileContentType = "application/octet-stream";
        public ActionResult Index()
        {
            return View();
        }
        [AllowAnonymous, HttpGet]
        public FileResult Img(string dir, string name)
        {
            // Only the "dynamic" directory is served from disk; every other dir value gets the
            // placeholder 404 image.
            if (dir == "dynamic")
            {
                var path = Util.DeDynamicImgPath(name);
                if (path.IndexOf("MapNode_") > -1)//图片必须保存地址为原图片格式，否则在浏览器会直接下载原图片。只有节点图动态图片需要特殊处理！
                {
                    var imgExt = Util.ReadImageExt(path);
                    // When the detected extension is empty or not found in the allowed list, the
                    // image is decoded through a Bitmap and saved back over the same path before
                    // it is served.
                    if (string.IsNullOrEmpty(imgExt) || "jpg|gif|png|bmp".IndexOf(imgExt) == -1)
                    {
                        // Any exception while re-encoding is swallowed, so the file is then served
                        // in whatever form it already had.
                        var ms = ExportUtil.GetMemoryStream(path);
                        try
                        {
                            //根据流获取图片
                            var stream = new Bitmap(ms);
                            //获取画布信息
                            var graphics = Graphics.FromImage(stream);
                            //绘制图片
                            graphics.DrawImage(stream, 0, 0, stream.Width, stream.Height);
                            stream.Save(path);
                            //释放资源
                            stream.Dispose();
                        }
                        catch (Exception)
                        {
                        }
                        ms.Dispose();
                    }
                }

                // The path decoded by Util.DeDynamicImgPath is returned as a physical file with a
                // generic image type and its own file name as the download name.
                return PhysicalFile(path, "image/*", Path.GetFileName(path));
            }

            return File(Util.MapPath("~/Images/404.png"), "image/*");
        }

        public ActionResult Download(string path, string name = "", string contentType = "")
        {
            // Leading slashes are stripped so both "/chart/x" and "chart/x" reach the same check.
            path = path.TrimStart('/');
            // The prefix test alone is not enough: "chart/../web.config" starts with "chart/" but
            // resolves outside ~/chart, so IsInDirectory rejects it.
            if (path.StartsWith("chart/") && IsInDirectory(Util.MapPath("~/chart"), Util.MapPath("~/" + path)))
            {
                var fi = Util.MapPath("~/" + path);
                if (!System.IO.File.Exists(fi))
                {
                    throw new FileNotFoundException();
                }
                if (string.IsNullOrEmpty(name))
                {
                    name = Path.GetFileName(fi);
                }
                if (string.IsNullOrEmpty(contentType))
                {
                    contentType = FileContentType;
                }

                // Name defaults to the physical file name and the type defaults to octet-stream
                // before the file is handed to _File.
                return _File(fi, contentType, name);
            }
            // Anything outside the chart folder is reported as not found rather than forbidden.
            throw new FileNotFoundException();
        }
        /// <summary>
        /// Returns the generated key and the client file name; callers use the key to find the
        /// content again in the cache or the work directory.
        /// </summary>
        public ApiResult Upload(IFormFile file, bool unzip = false, bool cache = true, bool rename = true)
        {
            if (file == null)
            {
                return Api(-1, mRm.GetString("R84273"));
            }
            if (Util.IsForbiddonUploadFile(file.FileName))
            {
                return Api(-1, "forbidden 403", null, 403);
            }
            // Cached uploads get a bare tick key such as "t638000000000000000"; disk uploads add
            // "." plus Path.GetExtension (which already includes its dot) and a trailing "_".
            var key = cache ? "t" + DateTime.Now.Ticks : "t" + DateTime.Now.Ticks + "." + Path.GetExtension(file.FileName) + "_";
            // With rename off, the client's own file name plus "_" becomes the key in both modes,
            // so a repeat upload of the same name reuses that key.
            if (!rename)
            {
                key = Path.GetFileName(file.FileName) + "_";
            }
            
            if (cache)
            {
                var ms = new MemoryStream();
                file.CopyTo(ms);
                if (!unzip)
                {
                    // The cache entry holds the whole upload as a byte array; with unzip set it
                    // holds whatever Util.UnZipFile returns for the stream instead.
                    Cache.Set(key, ms.ToArray());
                }
                else
                {
                    Cache.Set(key, Util.UnZipFile(ms));
                }
                ms.Close();
            }
            else
            {
                // In disk mode the key is the file name inside the session work directory.
                file.SaveAs(st.loginInfo.workDir + Path.DirectorySeparatorChar + key);
            }
            return Api(new
            {
                key,
                name = file.FileName,
            });
        }

        #region icon
        public ApiResult GetIcon(string type = "")
        {
            // Only word characters are accepted, so the value cannot add path separators or ".."
            // to the icon folder; anything else falls back to "default".
            if (!Regex.IsMatch(type, @"^\w+$"))
            {
                type = "default";
            }
            var fpath = "Images/Icon/" + type + "/";
            // The folder is created on first use so Directory.GetFiles does not throw and an empty
            // list is returned.
            if (!Directory.Exists(Util.MapPath("~/" + fpath)))
            {
                Directory.CreateDirectory(Util.MapPath("~/" + fpath));
            }
            // Paths are returned relative to the web root, such as "Images/Icon/default/123.png".
            var files = Directory.GetFiles(Util.MapPath("~/" + fpath)).Select(t => fpath + Path.GetFileName(t));
            return Api(files);
        }
        #endregion

        #region file
        /// <summary>
        /// Returns (size limit in bytes, allowed extension list as configured, AutoCompress flag)
        /// for one field of a record type; a limit of 0 means none could be parsed.
        /// </summary>
        private Tuple<int, string, bool> GetFileLimit(string rtId, int rtfId)
        {
            var tOld = GetRtTablesFromLocalDB(rtId);
            var rtFld = tOld.FindFld(rtfId);
            string filelimit = rtFld.FileSizeLimit;
            string filext = rtFld.FileExt;
            bool AutoCompress = rtFld.AutoCompress;
            // Non-picture fields without their own limit inherit the global attachment limit;
            // picture fields with no limit keep 0.
            if (string.IsNullOrEmpty(filelimit) && rtFld.BaseType != CESEnum_BaseType.BT_PICTURE)
            {
                filelimit = CacheHelper.GetESHome(st, false).AttLimit;
            }
            int ret = 0;
            if (!string.IsNullOrEmpty(filelimit))
            {
                // The pattern captures the leading digits and whatever follows as the unit; for
                // "10M" the value is 10 and the unit "M", giving 10485760.
                Match m = Regex.Match(filelimit, @"(?<v>\d+)(?<u>.*?)$");
                if (m.Success)
                {
                    ret = int.Parse(m.Result("${v}"));
                    // An unrecognized unit, including an empty one or " M" with a space, leaves
                    // the number unscaled, so it is taken as bytes.
                    switch (m.Result("${u}").ToUpper())
                    {
                        case "K": ret = ret * 1024;
                            break;
                        case "M": ret = ret * 1024 * 1024;
                            break;
                        case "G": ret = ret * 1024 * 1024 * 1024;
                            break;
                        case "T": ret = ret * 1024 * 1024 * 1024 * 1024;
                            break;
                    }
                }
            }

            return new Tuple<int, string, bool>(ret, filext, AutoCompress);
        }
        /// <summary>
        /// Extracts one zip entry to path, creating the parent directory first.
        /// </summary>
        private void SaveEntry(ZipFile zip, ZipEntry ze, string path)
        {
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }
            // OpenOrCreate does not truncate an existing file; GetMultiFiles only calls this when
            // the target does not exist yet.
            using (var outputStream = new FileStream(path, FileMode.OpenOrCreate))
            {

                byte[] buff = new byte[12040];
                var inputStream = zip.GetInputStream(ze);
                int r = 0;
                while ((r = inputStream.Read(buff, 0, buff.Length)) > 0)
                {
                    outputStream.Write(buff, 0, r);
                }

                inputStream.Close();
                outputStream.Close();
            }

        }

        #region multi file
        /// <summary>
        /// Packs the listed members of group key into "&lt;key&gt;.zip" beside the group directory
        /// and returns its relative path with a display name.
        /// </summary>
        public ApiResult SaveMultiFiles(string key, List<string> list)
        {
            // The group directory must already exist, normally created by UploadMultiFile.
            if (string.IsNullOrEmpty(key) || !Directory.Exists(st.loginInfo.workDir + Path.DirectorySeparatorChar + key))
            {
                throw new FileNotFoundException();
            }
            string path = st.loginInfo.workDir + Path.DirectorySeparatorChar + key + ".zip";

            ZipFile zip = ZipFile.Create(path);
            zip.BeginUpdate();
            foreach (string name in list)
            {
                // Members live on disk with a trailing "_"; the zip entry is given the plain name.
                string rpath = Path.Combine(st.loginInfo.workDir, key, name + "_");
                if (System.IO.File.Exists(rpath))
                {
                    // Entries are stored uncompressed and flagged as Unicode names, which
                    // FixZipEncode later checks for when the archive is read back; listed names
                    // with no file are skipped silently.
                    zip.Add(new MSDataSource(new FileStream(rpath, FileMode.Open)), name, ICSharpCode.SharpZipLib.Zip.CompressionMethod.Stored, true);
                }
            }
            zip.CommitUpdate();
            zip.Close();

            var fn = "";
            foreach (var n in list)
            {
                // The display name is built from the listed names without extensions, joined
                // through Pubfunc.f_appItemToList with a comma separator.
                Pubfunc.f_appItemToList(Path.GetFileNameWithoutExtension(n), ref fn, ",", true);
            }
            var suffix = $" ({list.Count}).zip";
            // Long names are cut so that name plus suffix totals 100 characters; with 3 files the
            // suffix " (3).zip" is 8 long, so 89 characters plus "..." plus the suffix give 100.
            if (fn.Length > 100)
            {
                fn = fn.Substring(0, 100 - suffix.Length - 3) + "...";
            }
            return Api(new
            {
                key = Util.MakeRelative(path),
                name = Path.GetFileName(fn + suffix)
            });
        }
        /// <summary>
        /// Streams one member of a group back under its plain name; the stored file is name plus
        /// "_".
        /// </summary>
        public ActionResult DownloadMultiFile(string key, string name)
        {
            string path = Path.Combine(st.loginInfo.workDir, key, name + "_");
            if (!System.IO.File.Exists(path))
            {
                throw new FileNotFoundException();
            }
            return _File(path, FileContentType, name);
        }
        /// <summary>
        /// Adds one file to a group; a missing key starts a new group named from the current ticks.
        /// </summary>
        public ApiResult UploadMultiFile(IFormFile file, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                key = "t" + DateTime.Now.Ticks;
            }
            // The group directory is created before the file is checked, so a request without a
            // file still leaves the directory behind.
            if (!Directory.Exists(st.loginInfo.workDir + Path.DirectorySeparatorChar + key))
            {
                Directory.CreateDirectory(st.loginInfo.workDir + Path.DirectorySeparatorChar + key);
            }
            if (file == null)
            {
                return Api(-1, mRm.GetString("R84273"));
            }
            if (Util.IsForbiddonUploadFile(file.FileName))
            {
                return Api(-1, "forbidden 403", null, 403);
            }
            var fileName = Path.GetFileName(file.FileName);
            // Only the file-name part of the client name is kept, and "_" is appended to match the
            // naming read by DownloadMultiFile and SaveMultiFiles.
            file.SaveAs(Path.Combine(st.loginInfo.workDir, key, fileName + "_"));

            // The client passes the returned group back as key on later uploads so all files land
            // in one directory.
            return Api(new
            {
                group = key,
                size = file.Length,
                name = fileName
            });
        }
        #endregion
        public ApiResult GetLimit(string rtId, int rtfId)
        {
            Tuple<int, string, bool> d = GetFileLimit(rtId, rtfId);
            // Extensions are normalized to lower case with one leading dot, so "JPG, .png,,"
            // becomes ".jpg" and ".png" and empty items are dropped.
            var ret = d.Item2.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                  .Select(t => "." + t.Trim().TrimStart('.').ToLower());
            return Api(new
            {
                filelimit = d.Item1,
                filext = ret,
                newfilename = d.Item3
            });
        }
        /// <summary>
        /// Resolves a request to a local file either by number no (with token tk) or by a
        /// chart-relative src, throwing FileNotFoundException when nothing resolves.
        /// </summary>
        private string GetFile(string src, string no, string tk)
        {
            string path = "";
            if (!string.IsNullOrEmpty(no))
            {
                // The token must equal Util.Md5 of no plus the session id, which ties it to this
                // session.
                if (tk != Util.Md5(no + st.loginInfo.sesId))
                {
                    throw new FileNotFoundException();
                }
                // A file already in the work directory whose name starts with no is reused; with
                // several, the first in ordinal order wins.
                var s = Directory.GetFiles(st.loginInfo.workDir).Where(t => Path.GetFileName(t).StartsWith(no)).OrderBy(t => t, StringComparer.Ordinal).FirstOrDefault();
                if (string.IsNullOrEmpty(s))
                {
                    var cl = new cESM();
                    cl.Connect(st, "", "");
                    // Otherwise the file is fetched through cESM.picToLocal, and EchoError is
                    // called when that yields nothing.
                    s = cl.picToLocal(no, 2);
                    if (string.IsNullOrEmpty(s))
                    {
                        EchoError(cl);
                    }
                }

                path = s;
            }
            else if (!string.IsNullOrEmpty(src))
            {
                // The src value arrives URL-encoded and is decoded before the same chart-folder
                // containment check used by Download.
                src = HttpUtility.UrlDecode(src.TrimStart('/'));
                if (src.StartsWith("chart/") && IsInDirectory(Util.MapPath("~/chart"), Util.MapPath("~/" + src.TrimStart('/'))))
                {
                    path = Util.MapPath("~/" + src.TrimStart('/'));
                }
                else
                {
                    throw new FileNotFoundException();
                }
            }
            // When neither no nor src is given, path stays empty and this check reports not found.
            if (!System.IO.File.Exists(path))
            {
                throw new FileNotFoundException();
            }

            return path;
        }
        /// <summary>
        /// Unpacks an archive, or copies a single file, into a group directory and returns the
        /// group with its members, so they can be downloaded again through DownloadMultiFile.
        /// </summary>
        public ApiResult GetMultiFiles(string src, string no, string tk)
        {
            // A numbered file reuses no as its group, so repeated calls reuse one directory; a src
            // request always gets a fresh tick-based group.
            var group = string.IsNullOrEmpty(no) ? "t" + DateTime.Now.Ticks : no;
            var fipath = GetFile(src, no, tk);
            // A file counts as an archive if its path ends in "(digits)" or "(digits).zip", as in
            // "report (3).zip", or its name is digits, optionally led by L or t, plus ".zip", as
            // in "t638000.zip".
            if (Regex.IsMatch(fipath, @"\(\d+\)(\.zip)?$") || Regex.IsMatch(Path.GetFileName(fipath), @"^(L|t)?\d+\.zip$"))
            {
                var fastZip = new FastZip();
                var zip = new ZipFile(fipath);
                // May replace zip with an instance reopened in UTF-8 when the entry names look
                // misdecoded.
                FixZipEncode(ref zip, fipath);
                var lst = new List<object>();
                var groupDir = Path.Combine(st.loginInfo.workDir, group);
                foreach (ZipEntry item in zip)
                {
                    if (item.IsFile)
                    {
                        // Entries whose names would resolve outside the group directory, such as
                        // "../x", are skipped entirely.
                        if (!IsInDirectory(groupDir, Path.Combine(groupDir, item.Name + "_")))
                        {
                            continue;
                        }
                        lst.Add(new
                        {
                            name = item.Name,
                            size = item.Size
                        });
                        var fn = Path.Combine(st.loginInfo.workDir, group, item.Name + "_");
                        // Members already extracted are not rewritten but are still listed.
                        if (!System.IO.File.Exists(fn))
                        {
                            SaveEntry(zip, item, fn);
                        }
                    }
                }
                zip.Close();
                return Api(new
                {
                    group,
                    list = lst
                });
            }
            else
            {
                var fn = Path.GetFileName(fipath);
                // A leading "L<digits>_" is removed from single files, so "L42_plan.docx" is
                // stored and listed as "plan.docx".
                if (Regex.IsMatch(fn, @"^L\d+_"))
                {
                    fn = Regex.Replace(fn, @"^L\d+_", "");
                }
                var tpath = Path.Combine(st.loginInfo.workDir, group, fn + "_");
                if (!Directory.Exists(Path.GetDirectoryName(tpath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(tpath));
                }
                // The copy overwrites an earlier member with the same name in the group.
                System.IO.File.Copy(fipath, tpath, true);
                return Api(new
                {
                    group,
                    list = new List<object>()
                    {
                        new
                        {
                            name=fn,
                            size=new FileInfo(tpath).Length
                        }
                    }
                });
            }
        }
        /// <summary>
        /// True when path resolves inside baseDir; both are made absolute first, which collapses
        /// "..".
        /// </summary>
        private static bool IsInDirectory(string baseDir, string path)
        {
            // A separator is appended to the base so that a sibling such as "chart2" does not pass
            // as being inside "chart"; the ordinal comparison is case-sensitive.
            var basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.Ordinal);
        }
        /// <summary>
        /// Reopens the archive with codePage (UTF-8 by default) when its entry names look
        /// misdecoded; zip is passed by ref so the caller receives the new instance.
        /// </summary>
        private void FixZipEncode(ref ZipFile zip, string path, int codePage = 65001)
        {
            bool exists = false;
            foreach (ZipEntry item in zip)
            {
                if (item.IsFile)
                {
                    // A file entry with the Unicode flag, as written by SaveMultiFiles, means the
                    // names are already decoded correctly, and the method stops at that entry.
                    if (item.IsUnicodeText)
                    {
                        return;//已经编码
                    }
                    foreach (var c in Path.GetInvalidFileNameChars())
                    {
                        // A name containing characters invalid in file names is taken as
                        // misdecoded.
                        if (item.Name.Contains(c.ToString()))
                        {
                            exists = true;
                            break;
                        }
                    }
                }
            }
            // For archives named "L<digits>_<name>.zip", the name is rebuilt from the entries the
            // way SaveMultiFiles builds it and compared with the archive's own name.
            if (!exists&&Regex.IsMatch(Path.GetFileName(path),@"L\d+_(.*?)\.zip$"))
            {
                var fn = Regex.Replace(Path.GetFileNameWithoutExtension(path), @"L\d+_", "");
                var fn2 = "";
                foreach (ZipEntry item in zip)
                {
                    if (item.IsFile)
                    {
                        Pubfunc.f_appItemToList(Path.GetFileNameWithoutExtension(item.Name), ref fn2, ",", true);
                    }
                }
                // The suffix here uses zip.Count and omits ".zip", because fn already had its
                // extension removed, so "L7_a,b (2).zip" is compared as "a,b (2)".
                var suffix = $" ({zip.Count})";
                if (fn2.Length > 100)
                {
                    fn2 = fn2.Substring(0, 100 - suffix.Length - 3) + "...";
                }
                fn2 = fn2 + suffix;
                if(fn != fn2)
                {
                    exists = true;
                }

            }
            if (exists)
            {
                try
                {
                    // If reopening fails, the original instance is kept unchanged.
                    zip = new ZipFile(path, StringCodec.FromCodePage(codePage));
                    return;
                }
                catch (Exception)
                {

                }
            }
        }
        #endregion
        /// <summary>
        /// Restricted to the Admin and DeptAdmin roles, and also requires the same session-bound
        /// token as GetFile.
        /// </summary>
        [Auth(Roles = "Admin,DeptAdmin")]
        public ApiResult GetPic(string no, string tk)
        {
            if (tk != Util.Md5(no + st.loginInfo.sesId))
            {
                throw new FileNotFoundException();
            }
            // The cache file name combines the database and session id, so each session gets its
            // own cached picture file.
            var file = st.db + "_" + st.loginInfo.sesId + "_pic1_";
            var ret = Util.MakeRelative(CacheHelper.GetPic(st, no, file));
            return Api(new
            {
                no,
                path = ret
            });
        }
        /// <summary>
        /// Saves an uploaded image under Images/Upload with a tick-based name plus the lowercased
        /// original extension, resizing it only when both w and h are non-zero.
        /// </summary>
        public ApiResult UploadImg(IFormFile file, int w = 0, int h = 0)
        {
            if (file == null)
            {
                return Api(-1, mRm.GetString("R84273"));
            }
            if (Util.IsForbiddonUploadFile(file.FileName))
            {
                return Api(-1, "forbidden 403", null, 403);
            }

            var path = "Images/Upload/";
            if (!Directory.Exists(Util.MapPath("~/" + path)))
            {
                Directory.CreateDirectory(Util.MapPath("~/" + path));
            }
            path = path + DateTime.Now.Ticks + Path.GetExtension(file.FileName).ToLower();
            if (w == 0 || h == 0)
            {
                file.SaveAs(Util.MapPath("~/" + path));
            }
            else
            {
                var ms = new MemoryStream();
                file.CopyTo(ms);
                // CopyTo leaves the stream at its end; rewinding lets Image.FromStream read from
                // the first byte.
                ms.Position = 0;
                var bmp = Util.Resize(Image.FromStream(ms), w, h);
                bmp.Save(Util.MapPath("~/" + path));
                bmp.Dispose();
                ms.Close();
                ms.Dispose();
            }
            return Api(new
            {
                path = path
            });
        }
        /// <summary>
        /// Works like UploadImg but into the icon folder of type, resizing to a size-by-size square
        /// when size is non-zero; type is validated the same way as in GetIcon so uploads appear in
        /// its listing.
        /// </summary>
        public ApiResult UploadIcon(IFormFile file, int size = 0, string type = "")
        {
            if (!Regex.IsMatch(type, @"^\w+$"))
            {
                type = "default";
            }
            if (file == null)
            {
                return Api(-1, mRm.GetString("R84273"));
            }
            if (Util.IsForbiddonUploadFile(file.FileName))
            {
                return Api(-1, "forbidden 403", null, 403);
            }
            var path = "Images/Icon/" + type + "/";
            if (!Directory.Exists(Util.MapPath("~/" + path)))
            {
                Directory.CreateDirectory(Util.MapPath("~/" + path));
            }
            path = path + DateTime.Now.Ticks + Path.GetExtension(file.FileName).ToLower();
            if (size == 0)
            {
                file.SaveAs(Util.MapPath("~/" + path));
            }
            else
            {
                var ms = new MemoryStream();
                file.CopyTo(ms);
                ms.Position = 0;
                var bmp = Util.Resize(Image.FromStream(ms), size, size);
                bmp.Save(Util.MapPath("~/" + path));
                bmp.Dispose();
                ms.Close();
                ms.Dispose();
            }
            return Api(new
            {
                path = path
            });

        }
        public ApiResult ExportResult(string tk)
        {
            return Api(Util.FileResult(Cache, tk));
        }

        /// <summary>
        /// Looks up the raw key in WebCache; an entry holding only a path is streamed from disk,
        /// otherwise its byte content is returned.
        /// </summary>
        [AllowAnonymous, HttpGet]
        public ActionResult MbDownloadFile(string key)
        {
            var file = WebCache.Get<CacheFile>(key);
            if (file == null)
            {
                return NotFound();
            }
            if (string.IsNullOrEmpty(file.ContentType))
            {
                file.ContentType = FileContentType;
            }
            if (file.Content == null && !string.IsNullOrEmpty(file.Path))
            {
                return PhysicalFile(file.Path, file.ContentType, file.Name);
            }
            return File(file.Content, file.ContentType, file.Name);
        }
        /// <summary>
        /// Serves a case picture or link by an encrypted key, loading it into the cache on the
        /// first request and reading it from the cache afterwards.
        /// </summary>
        [AllowAnonymous, HttpGet]
        public ActionResult CasePicLinkDownload(string key)
        {
            try
            {
                if (string.IsNullOrEmpty(key))
                {
                    return NotFound();
                }
                // Cached entries are stored under Cache.Pre plus the key, the same name
                // Util.SaveFile is given below.
                var file = WebCache.Get<CacheFile>(Cache.Pre + key);
                if (file == null)
                {
                    var data = DBHelper.DecryptSM4_2(key, "");
                    if (string.IsNullOrEmpty(data))
                    {
                        return NotFound();
                    }
                    // The decrypted text must hold at least three "name=value" pairs joined by
                    // "&", read by position as blId, no and an MD5 of a record id; a shorter form
                    // throws and ends in the catch below.
                    var arr = data.Split('&');
                    string blId,no;
                    var t12 = arr[0].Split('=');
                    var t22 = arr[1].Split('=');
                    var t32 = arr[2].Split('=');
                    blId = t12[1];
                    no = t22[1];
                    string rcIdMd5 = t32[1];
                    var dir = Util.MapPath("~/chart/");
                    // The first letter of no chooses the kind: "p" for pictures, "l" for links,
                    // anything else is not found.
                    var type = no.ToLower().StartsWith("p") ? CESEnum_PicOrLink.PIC_OR_LINK_PIC : no.ToLower().StartsWith("l") ? CESEnum_PicOrLink.PIC_OR_LINK_LINK : CESEnum_PicOrLink.PIC_OR_LINK_ERR;
                    if(type == CESEnum_PicOrLink.PIC_OR_LINK_ERR)
                    {
                        return NotFound();
                    }
                    var lstLocalPath = new Dictionary<string, string>();
                    var cst = GetConnBeforeLogin("", 0, blId);
                    var da = new ESCasePic();
                    da.Connect(cst, "", "");
                    var rcIds = da.GetRcIdsByNo(type, no);
                    if(rcIds.Count == 0)
                    {
                        return NotFound();
                    }
                    // The key is honored only if one of the record ids owning no hashes to the MD5
                    // carried in the key.
                    if(rcIds.Find(t => Pubfunc.MD5_Str(t) == rcIdMd5) == null)
                    {
                        return NotFound();
                    }
                    if(type == CESEnum_PicOrLink.PIC_OR_LINK_PIC)
                    {
                        lstLocalPath = da.GetPicsToLocal(no, dir, false);
                    }
                    else
                    {
                        lstLocalPath = da.GetLinksToLocal(no, dir);
                    }
                    if (!lstLocalPath.ContainsKey(no))
                    {
                        return NotFound();
                    }
                    var lp = lstLocalPath[no];
                    // The fetched local file is stored in the cache under key, then read back
                    // under the prefixed name so the shared download code below can serve it.
                    Util.SaveFile(this.Cache,null,Path.GetFileName(lp),"",key,-1,"","", lp);
                    file = WebCache.Get<CacheFile>(Cache.Pre + key);
                    if (file == null)
                    {
                        return NotFound();
                    }
                }
                if (string.IsNullOrEmpty(file.ContentType))
                {
                    file.ContentType = FileContentType;
                }
                if (file.Content == null && !string.IsNullOrEmpty(file.Path))
                {
                    return PhysicalFile(file.Path, file.ContentType, file.Name);
                }
                return File(file.Content, file.ContentType, file.Name);
            }
            catch(Exception ex)
            {
                // Failures are reported as an API error message, not as 404.
                return Api(-1, ex.Message);
            }
        }
        /// <summary>
        /// The entry is removed as soon as it is read, so each token downloads only once.
        /// </summary>
        public FileResult DownloadFile(string tk)
        {
            var file = Cache.Get<CacheFile>(tk);
            Cache.Remove<CacheFile>(tk);
            if (string.IsNullOrEmpty(file.ContentType))
            {
                file.ContentType = FileContentType;
            }
            if (file.Content == null && !string.IsNullOrEmpty(file.Path))
            {
                return PhysicalFile(file.Path, file.ContentType, file.Name);
            }
            return File(file.Content, file.ContentType, file.Name);

        }

        #region resource
        /// <summary>
        /// Responses are cached for an hour, varied by the Accept-Language and lang headers.
        /// </summary>
        [AllowAnonymous, HttpGet, ResponseCache(Duration = 3600, VaryByHeader = "Accept-Language,lang")]
        public ApiResult Res()
        {

            var rm = Resources.res.ResourceManager;
            var ret = new Dictionary<string, object>();
            var lang = System.Globalization.CultureInfo.CurrentCulture.Name.ToLower();
            // An unsupported regional culture falls back to its language, so "zh-cn" becomes "zh"
            // when only "zh" is supported.
            if (!supports_langs.ContainsKey(lang) && lang.Contains("-") && supports_langs.ContainsKey(lang.Split('-')[0]))
            {
                lang = (lang.Split('-')[0]);
            }

            var culture = new System.Globalization.CultureInfo(lang);
            // Passing true for tryParents falls back to parent or neutral resources when the
            // culture has no set of its own.
            var resourceSet = rm.GetResourceSet(culture, true, true);
            var rett = new Dictionary<string, string>();
            foreach (System.Collections.DictionaryEntry entry in resourceSet)
            {
                rett.Add(entry.Key.ToString(), entry.Value.ToString());
            }
            // The date pattern follows the current culture, while the time pattern is fixed to
            // 24-hour format.
            rett.Add("datefmt", System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
            rett.Add("timefmt", "HH:mm:ss");
            // The result maps the language code to its strings and adds "lang" and "supports" keys
            // next to it.
            ret.Add(lang, rett);
            ret.Add("lang", lang);
            ret.Add("supports", supports_langs);
            return Api(ret);
        }
        #endregion
    }
}
