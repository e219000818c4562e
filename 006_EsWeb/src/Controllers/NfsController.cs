/*
 * Exposes the logged-in user's NFS folders over HTTP: listing servers and folders, search, upload,
 * folder creation, rename, download and delete. Every action goes through one NfsHelper built from
 * the user's folder setting. The helper is kept in a field for the request and in WebCache under a
 * per-session key, with a lifetime argument of 5. Paths use "|" between a server name and the path
 * inside it. Failed helper calls are reported through JsonError, which reads the helper's last
 * error.
 */
using EsWeb.Utility;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace EsWeb.Controllers
{
    [Auth]
    public class NfsController : BaseApiController
    {
        NfsHelper m_oNfs = null;
        /// <summary>
        /// Lookup order is the instance field, then the session cache, then a fresh build that is
        /// stored back into the cache.
        /// </summary>
        public NfsHelper Nfs
        {
            get
            {
                if (m_oNfs != null)
                    return m_oNfs;
                
                string cacheKey = "nfswrapper_" + st.loginInfo.sesId;
                m_oNfs = WebCache.Get<NfsHelper>(cacheKey);
                if (m_oNfs == null)
                {
                    m_oNfs = InitNfsFolders();

                    WebCache.Set(cacheKey, m_oNfs, 5d);
                }
                return m_oNfs;
            }
        }

        /// <summary>
        /// A repository error goes to EchoError. A blank folder setting raises ApiException with
        /// resource R84053 before any helper is built.
        /// </summary>
        NfsHelper InitNfsFolders()
        {
            NFSFolderRepo repo = new NFSFolderRepo();
            repo.Connect(st, "", "");

            string folder = repo.GetUserFolder(st.loginInfo.userId);
            if (repo.ErrNumber != 0)
                EchoError(repo);
            if (string.IsNullOrWhiteSpace(folder))
                throw new ApiException(-1, mRm.GetString("R84053"));

            NfsHelper nh = new NfsHelper(st);
            nh.InitServerList(folder);

            return nh;
        }

        public ApiResult GetServers()
        {
            List<object> ls = new List<object>();
            if (Nfs != null)
            {
                // Projects each server's XmlDict to its name and the keys listed below.
                foreach (XmlDict d in Nfs.ServerList)
                {
                    ls.Add(new
                    {
                        name = d["name"],
                        creDir = d["creDir"],
                        delDir = d["delDir"],
                        renameDir = d["renameDir"],
                        creFile = d["creFile"],
                        updFile = d["updFile"],
                        deleteFile = d["deleteFile"],
                        downloadFile = d["downloadFile"],
                        listSub = d["listSub"]
                    });
                }
            }
            return Api(ls);
        }
        /// <summary>
        /// A zero error code falls back to the generic R84053 text. Otherwise it reports code and
        /// server text, e.g. 5 and "denied" become "5, denied".
        /// </summary>
        ApiResult JsonError()
        {
            string srvResult = "";
            int ierr = Nfs.GetLastError(ref srvResult);
            if (ierr == 0)
                return Api(-1, mRm.GetString("R84053"));

            return Api(-1, ierr.ToString() + ", " + srvResult);
        }
        public ApiResult Search(string path, string keyword, bool sub, bool cap)
        {
            // A blank keyword returns an empty success without contacting any server.
            if (string.IsNullOrWhiteSpace(keyword))
                return Api();

            XmlDict clsid = new XmlDict();
            var ls = Nfs.Search(path, keyword, sub, cap, clsid);
            if (ls == null)
                return JsonError();

            // clsid is filled by Nfs.Search and returned as FolderType.
            return Api(new { CurrentPath = path, Keyword = keyword, Sub = sub, Cap = cap, List = ls, FolderType = clsid });
        }

        /// <summary>
        /// 接收上传文件,并上传到nfs服务器。
        /// </summary>
        /// <param name="file">只能是一个文件,src-upload会循环调用该方法</param>
        /// <param name="path">文件的存储目录</param>
        public ApiResult Upload(IFormFile file, string path)
        {
            if (file == null)
                return Api(-1, "no file upload");
            if (Util.IsForbiddonUploadFile(file.FileName))
                return Api(-1, "forbidden 403", null, 403); // 403 禁用

            // The upload is staged through a local temp file, which the finally block deletes even
            // when saving or uploading throws.
            string tmp = Path.GetTempFileName();
            bool uploaded;
            try
            {
                file.SaveAs(tmp);

                // Path.GetFileName keeps only the last segment of the client-supplied name.
                uploaded = Nfs.Upload(tmp, path, Path.GetFileName(file.FileName));
            }
            finally
            {
                System.IO.File.Delete(tmp);
            }
            if (!uploaded)
                return JsonError();

            return Api(new
            {
                fileName = file.FileName,
                size = file.Length,
                type = file.ContentType,
                lmt = DateTime.Now,
                path = Nfs.GetRemoteSep(path)
            });
        }

        public ApiResult Create(string path, string folderName)
        {
            // A server root such as "srv|" first gets that server's separator from GetNfsSep
            // before the folder name is combined.
            if (path.EndsWith("|"))
                path += Nfs.GetNfsSep(path.TrimEnd('|'));
            if (!Nfs.CreateFolder(Extensions.PathCombine(path, folderName)))
                return JsonError();
            return Api(new { created = path, lmt = DateTime.Now });
        }

        public ApiResult Rename(string path, string rename)
        {
            // A trailing ":0" or ":1" is stripped before the call. The flag passed is true only
            // for ":0", e.g. "srv|a\b:0" renames "srv|a\b" with true.
            if (!Nfs.Rename(Regex.Replace(path, ":(0|1)$", ""), rename, path.EndsWith(":0")))
                return JsonError();
            return Api();
        }

        /// <summary>
        /// 打开一个 服务器上的文件.
        /// </summary>
        public FileResult Open(string path, string type)
        {
            // A "link" path is given with a server name in front, e.g. "srv/docs/a.txt". It is
            // turned into "srv|\docs\a.txt" on Windows, then checked by listing its parent.
            if (type == "link")
            {
                bool ok = false;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    path = path.Replace('/', Path.DirectorySeparatorChar).Trim(Path.DirectorySeparatorChar);

                    // 找到服务器文件
                    foreach (var s in Nfs.ServerList)
                    {
                        string sName = s["name"];
                        if (path.StartsWith(sName))
                            if (path.Length == sName.Length || path.Substring(sName.Length, 1) == Path.DirectorySeparatorChar.ToString())
                            {
                                path = sName + "|" + path.Substring(sName.Length);
                                if (path.Contains(Path.DirectorySeparatorChar))
                                {
                                    string dir = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar)); // 目录
                                    string name = path.Substring(path.LastIndexOf(Path.DirectorySeparatorChar) + 1); // 文件
                                    var ls = Nfs.List(dir, null);
                                    if (ls != null)
                                    {
                                        var x = ls.Find(m => m["name"] == name);
                                        if (x != null)
                                        {
                                            // When the entry is a folder, the parent directory is
                                            // downloaded instead of the entry.
                                            if (x["type"] == "0") // 是文件夹
                                                path = dir;
                                            ok = true;
                                        }
                                    }
                                }
                            }
                    }
                }
                if (!ok)
                {
                    // Resource R84080 receives the request's "name" value in place of @.
                    string msg = mRm.GetString("R84080").Replace("@", Request["name"]);
                    EchoError(-1, msg);
                }
            }

            // An empty path defaults to the first server's root, e.g. "srv|".
            if (string.IsNullOrWhiteSpace(path))
            {
                if (Nfs.ServerList.Count > 0)
                    path = Nfs.ServerList[0]["name"] + "|";
                else
                    path = "";
            }
            // Downloads into a randomly named file under the session work directory. A null result
            // is reported through EchoError with the same text JsonError would give.
            string file = Nfs.Download(path, Util.SesWorkDir(st) + Path.DirectorySeparatorChar + Path.GetRandomFileName());
            if (file == null)
            {
                string srvResult = "";
                int ierr = Nfs.GetLastError(ref srvResult);
                EchoError(-1, ierr == 0 ? mRm.GetString("R84053") : ierr.ToString() + ", " + srvResult);
            }

            // The download name is the last segment after "|", e.g. "srv|\docs\a.txt" is sent as
            // "a.txt".
            return PhysicalFile(file, "application/octet-stream", Path.GetFileName(path.Split('|')[1]));
        }

        /// <summary>
        /// 前端传入路径用星号(*)分隔可以删除多个
        /// </summary>
        public ApiResult Delete(string path)
        {
            // Empty pieces are dropped, so "srv|a:0**srv|b.txt:1" gives two entries. Each
            // ":0"/":1" suffix is handled as in Rename. The first failure stops the loop, and
            // earlier deletions remain.
            string[] paths = path.Split(new string[] { "*" }, StringSplitOptions.RemoveEmptyEntries);
            if (paths.Length == 0)
                return Api();

            foreach (string p in paths)
            {
                if (!Nfs.Delete(Regex.Replace(p, ":(0|1)$", ""), p.EndsWith(":0")))
                    return JsonError();
            }
            return Api();
        }

        /// <param name="path">根目录为' '(空字符)</param>
        public ApiResult List(string path)
        {
            XmlDict clsid = new XmlDict();
            // clsid is filled by Nfs.List and returned alongside the entries. A null list means
            // the server call failed.
            List<XmlDict> d = Nfs.List(path, clsid);
            if (d == null)
                return JsonError();

            return Api(new { path, list = d, clsid });
        }
    }
}
