/*
 * Wraps one logged-in GaldeNix.NFS_Cmd session and a list of shared-folder entries, and runs
 * listing, search and file operations on paths written as "name|relative". InitServerList must run
 * before any path-based call. GetServer then splits the path, finds the entry by name, and passes
 * the relative part back through ref. Each operation checks that entry's "1" permission flags and
 * calls the command with the entry's server, port, winUser, winUserPwd and its root path joined to
 * the relative part. Results come back as XmlDict lists with paths rewritten to the "name|" form.
 */
using GaldeNix;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EsWeb.Utility
{
    public class NfsHelper
    {
        /// <summary>
        /// Created and logged in by Init. Every remote call goes through it, and GetLastError reads
        /// its error state.
        /// </summary>
        GaldeNix.NFS_Cmd m_oCmd;
        /// <summary>
        /// Stays null until InitServerList runs. While null, GetServer returns null, so path-based
        /// operations return null or false.
        /// </summary>
        List<XmlDict> m_arrServerList;

        /// <summary>
        /// Logs in with the state's server, port and proxy info and the session id from its login
        /// info; both trailing credentials are passed as empty strings.
        /// </summary>
        private void Init(CESTypeConnState state)
        {
            m_oCmd = new GaldeNix.NFS_Cmd();

            //已获取权限时，用户信息可以为空
            m_oCmd.LogIn(state.server, state.port, state.getProxyInfo(), state.loginInfo.sesId, "", "");
        }

        public NfsHelper(CESTypeConnState oState)
        {
            Init(oState);
        }

        /// <summary>
        /// Replaces any earlier list with one entry per "folders/folder" node, in document order.
        /// Blank XML leaves an empty list.
        /// </summary>
        public void InitServerList(string xml)
        {
            m_arrServerList = new List<XmlDict>();
            foreach (XmlDict dictFolderList in EsWeb.Utility.XmlDict.ToListNode(xml, "folders/folder"))
            {
                m_arrServerList.Add(dictFolderList);
            }
        }
         public List<XmlDict> ServerList
        {
            get { return m_arrServerList; }
        }

        /// <summary>
        /// A path that already holds "|" is returned as is. Otherwise the user's folder list is
        /// fetched and the longest matching folder-name prefix is turned into the "name|" form. If
        /// no name matches, the path comes back unchanged.
        /// </summary>
        public static string GetLinkPath(CESTypeConnState st, string path)
        {
            if (path.IndexOf("|") > -1)
                return path;

            NFSFolderRepo repo = new NFSFolderRepo();
            repo.Connect(st, "", "");
            var indexUser = repo.GetUserFolder(st.loginInfo.userId);
            if (repo.ErrNumber != 0)
                throw new Exception(repo.ErrDescription);  

            if (string.IsNullOrWhiteSpace(indexUser))
                throw new Exception(ResourceExternal.LoadResString("R84053", "权限不足"));

            var arr = new List<XmlDict>();
            foreach (var t in XmlDict.ToListNode(indexUser, "folders/folder"))
                arr.Add(t);

            // Descending order puts a longer name before a shorter one it starts with. With
            // folders "ab" and "abc", the path "abcd/x" matches "abc" first and becomes "abc|d/x".
            XmlDict sf = arr.OrderByDescending(t => t["name"])
                    .FirstOrDefault(t => path.StartsWith(t["name"]));
            if (sf != null)
            {
                path = sf["name"] + "|" + path.Substring(sf["name"].Length);
            }

            return path;
        }

        /// <summary>
        /// Splits at the first "|" only when it is not the first character. "docs|a/b.txt" gives
        /// name "docs" and path "a/b.txt". A path without "|" is taken whole as the name, with an
        /// empty relative part. Returns null on a missing list, a ".." segment or an unknown name.
        /// </summary>
        XmlDict GetServer(ref string path)
        {
            if (m_arrServerList == null)
                return null;

            var sName = path;
            var sPath = "";
            if (path.IndexOf("|") > 0)
            {
                sName = path.Substring(0, path.IndexOf("|"));
                sPath = path.Substring(path.IndexOf("|")+1);
            }
            path = sPath;
            if (HasParentSegment(sPath))
                return null;
            return ServerList.Find(m => m["name"] == sName);
        }

        /// <summary>
        /// Splits on both slash kinds and trims each segment, so "a/ ../b" counts as going up. Null
        /// or empty input is false.
        /// </summary>
        private static bool HasParentSegment(string p)
        {
            if (string.IsNullOrEmpty(p))
                return false;
            return p.Split('/', '\\').Any(s => s.Trim() == "..");
        }

        /// <summary>
        /// Both an unknown entry and a root path without "/" give a backslash.
        /// </summary>
        public string GetRemoteSep(string path)
        {
            XmlDict server = GetServer(ref path);
            if (server == null)
                return "\\";
            if (server["path"].IndexOf("/") == -1)
                return "\\";
            return "/";
        }

        /// <summary>
        /// When there is no error, desc is left untouched and 0 is returned.
        /// </summary>
        public int GetLastError(ref string desc)
        {
            if (m_oCmd.ErrNumber == 0)
                return m_oCmd.ErrNumber;

            desc = m_oCmd.ErrDesc;
            return m_oCmd.ErrNumber;
        }

        /// <summary>
        /// Walks depth-first with an explicit stack. Only folders are pushed, and only when isSub
        /// is set. A single failed listing abandons the whole search with null. isCap picks
        /// case-sensitive matching.
        /// </summary>
        public List<XmlDict> Search(string path, string kw, bool isSub, bool isCap, XmlDict auth = null)
        {
            var filePath = path;
            XmlDict server = GetServer(ref filePath);
            if (server == null)
                return null;

            //返回权限
            if (auth != null)
            {
                // Copies every permission key to the caller but leaves out the host, root path and
                // Windows credentials.
                auth.Clear();
                foreach (var ky in server.Keys)
                    if (!(ky == "server" || ky == "path" || ky == "winUserPwd" || ky == "winUser"))
                    auth.Add(ky, server[ky]);
            }

            if (server["listSub"] != "1")//不允许查询子目录，则无法支持搜索
                return null;

            var stack = new Stack<string>();
            var arrList = new List<XmlDict>();
            // The root and the relative path are joined directly, with no separator added.
            stack.Push(server["path"] + filePath);
            while (stack.Count > 0)
            {
                filePath = stack.Pop();
                var dirRes = m_oCmd.Dir(server["server"], ConvertHelper.ToInt32(server["port"]), server["winUser"], server["winUserPwd"], filePath);
                if (dirRes == null)
                    return null;

                var fileRes = m_oCmd.ListFile(server["server"], ConvertHelper.ToInt32(server["port"]), server["winUser"], server["winUserPwd"], filePath);
                if (fileRes == null)
                    return null;

                //item["type"] 0:目录式 1:文件
                var arr = XmlDict.ToListNode(dirRes, "directory_list/folder");
                arr.AddRange(XmlDict.ToListNode(fileRes, "directory_list/file"));
                foreach (var item in arr)
                {
                    if (isSub && item["type"] == "0")
                        stack.Push(item["path"]);

                    if (!isCap)
                    {
                        if (item["name"].ToLower().Contains(kw.ToLower()))
                            arrList.Add(item);
                    }
                    else if (item["name"].Contains(kw))
                        arrList.Add(item);
                }
            }
            // Prefixing the type puts folders ("0…") before files ("1…"), and each group is then
            // ordered by name; "0zeta" sorts before "1alpha".
            arrList.Sort((m1, m2) => (m1["type"] + m1["name"]).CompareTo(m2["type"] + m2["name"]));

            ConvertTimeAndPath(arrList, server["path"], server["name"]);

            return arrList;
        }

        /// <summary>
        /// A path that starts with the root, compared ordinally, has the root swapped for "name|".
        /// With root "D:\share\" and name "docs", "D:\share\a.txt" becomes "docs|a.txt". Non-blank
        /// times are read as OLE Automation day counts and rewritten as DateTime strings in the
        /// current culture.
        /// </summary>
        void ConvertTimeAndPath(List<XmlDict> list,string path,string name)
        {
            foreach (var t in list)
            {
                if (t["path"].StartsWith(path, StringComparison.Ordinal))
                    t["path"] = name + "|" + t["path"].Substring(path.Length);
                if (!string.IsNullOrWhiteSpace(t["ctime"]))
                    t["ctime"] = DateTime.FromOADate(ConvertHelper.ToDouble(t["ctime"])).ToString();
                if (!string.IsNullOrWhiteSpace(t["mtime"]))
                    t["mtime"] = DateTime.FromOADate(ConvertHelper.ToDouble(t["mtime"])).ToString();
                if (!string.IsNullOrWhiteSpace(t["atime"]))
                    t["atime"] = DateTime.FromOADate(ConvertHelper.ToDouble(t["atime"])).ToString();
            }
        }

        /// <summary>
        /// Lists a single level only, folders followed by files, in the order the server returns
        /// them and unsorted. Unlike Search, an empty or whitespace reply counts as failure.
        /// </summary>
        public List<XmlDict> List(string path, XmlDict auth = null)
        {
            var filePath = path;
            XmlDict server = GetServer(ref filePath);
            if (server == null)
                return null;

            //返回权限
            if (auth != null)
            {
                auth.Clear();
                foreach (var ky in server.Keys)
                    if (!(ky == "server" || ky == "path" || ky == "winUserPwd" || ky == "winUser"))
                        auth.Add(ky, server[ky]);
            }

            if (server["listSub"] != "1")
                return null;

            var dirRes = m_oCmd.Dir(server["server"], ConvertHelper.ToInt32(server["port"]), server["winUser"], server["winUserPwd"], server["path"] + filePath);
            if (string.IsNullOrWhiteSpace(dirRes))
                return null;

            var fileRes = m_oCmd.ListFile(server["server"], ConvertHelper.ToInt32(server["port"]), server["winUser"], server["winUserPwd"], server["path"] + filePath);
            if (string.IsNullOrWhiteSpace(fileRes))
                return null;

            //item["type"] 0:目录式 1:文件
            var arr = XmlDict.ToListNode(dirRes, "directory_list/folder");
            arr.AddRange(XmlDict.ToListNode(fileRes, "directory_list/file"));

            ConvertTimeAndPath(arr, server["path"], server["name"]);

            return arr;
        }

        /// <summary>
        /// Needs the creDir flag and passes false as Mk's final argument. Returns true only when Mk
        /// reports success.
        /// </summary>
        public bool CreateFolder(string path)
        {
            var filePath = path;
            XmlDict server = GetServer(ref filePath);
            if (server == null )
                return false;

            if (server["creDir"] != "1")//是否允许创建目录
                return false;

            if (m_oCmd.Mk(server["server"], ConvertHelper.ToInt32(server["port"]), server["winUser"], server["winUserPwd"], server["path"] + filePath, false))
                return true;
            return false;
        }

        /// <summary>
        /// Looks the entry up by bare name, without parsing "|". An unknown name gives "/", unlike
        /// GetRemoteSep. InitServerList must already have run.
        /// </summary>
        public string GetNfsSep(string name)
        {
            var server = ServerList.Find(m => m["name"] == name);
            if (server == null)
                return "/";

            if (server["path"].IndexOf("/") == -1)
                return "\\";
            return "/";
        }

        /// <summary>
        /// remotePath names the target folder as "name|relative". The file name gets its own ".."
        /// check, because only remotePath passes through GetServer. The ref counter oper is filled
        /// by the call but discarded.
        /// </summary>
        public bool Upload(string localPath, string remotePath, string filename)
        {
            var tmpPath = remotePath;
            XmlDict server = GetServer(ref tmpPath);
            if (server == null)
                return false;

            if (server["creFile"] != "1")//不允许创建文件，则无法上传
                return false;

            if (HasParentSegment(filename))
                return false;

            int oper = 0;
            if (m_oCmd.Upload(server["server"], ConvertHelper.ToInt32(server["port"]), server["winUser"], server["winUserPwd"], localPath, global::Extensions.PathCombine(server["path"], tmpPath, filename), false, ref oper))
                return true;

            return false;
        }

        /// <summary>
        /// The new path is the parent of the full old path plus newName, so the item stays in its
        /// folder. The separator follows the root path's style, as in GetRemoteSep.
        /// </summary>
        public bool Rename(string path, string newName, bool isFolder = false)
        {
            var oldPath = path;
            XmlDict server = GetServer(ref oldPath);
            if (server == null)
                return false;

            if (HasParentSegment(newName))
                return false;

            var sep = "\\";
            if (server["path"].IndexOf("/") != -1)
                sep = "/";

            var newPath = global::Extensions.ParentPath(server["path"] + oldPath) + sep + newName;

            if (isFolder)
            {
                // Folders need renameDir, while files need updFile, checked below.
                if (server["renameDir"] != "1")//是否允许更改目录名称
                    return false;

                if (m_oCmd.RenameFolder(server["server"], ConvertHelper.ToInt32(server["port"]), server["winUser"], server["winUserPwd"], server["path"] + oldPath, newPath))
                    return true;

            }
            else
            {
                if (server["updFile"] != "1")//是否允许更改文件名称
                    return false;

                if (m_oCmd.RenameFile(server["server"], ConvertHelper.ToInt32(server["port"]), server["winUser"], server["winUserPwd"], server["path"] + oldPath, newPath))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Folders need delDir and use Rm. Files need deleteFile and use DelFile.
        /// </summary>
        public bool Delete(string path, bool isFolder = false)
        {
            var filePath = path;
            XmlDict server = GetServer(ref filePath);
            if (server == null)
                return false;

            if (isFolder)
            {
                if (server["delDir"] != "1")//是否允许删除目录
                    return false;

                if (m_oCmd.Rm(server["server"], ConvertHelper.ToInt32(server["port"]), server["winUser"], server["winUserPwd"], server["path"] + filePath))
                    return true;
            }
            else
            {
                if (server["deleteFile"] != "1")//是否允许删除文件
                    return false;

                if (m_oCmd.DelFile(server["server"], ConvertHelper.ToInt32(server["port"]), server["winUser"], server["winUserPwd"], server["path"] + filePath))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Without a target, GetTempFileName creates an empty local file whose directory and name
        /// are passed separately to Download. The caller gets that local path on success and null
        /// otherwise.
        /// </summary>
        public string Download(string path, string target = "")
        {
            var filePath = path;
            XmlDict server = GetServer(ref filePath);
            if (server == null)
                return null;

            if (server["downloadFile"] != "1")//是否允许下载文件
                return null;

            var tmpFile = string.IsNullOrEmpty(target) ? System.IO.Path.GetTempFileName() : target;
            int oper = 0;
            if (m_oCmd.Download(server["server"], ConvertHelper.ToInt32(server["port"]), server["winUser"], server["winUserPwd"], server["path"] + filePath, System.IO.Path.GetDirectoryName(tmpFile), System.IO.Path.GetFileName(tmpFile), false, ref oper))
                return tmpFile;
            
            return null;
        }
    }
}
