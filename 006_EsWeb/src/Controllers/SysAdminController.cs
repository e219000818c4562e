/*
 * Serves the system administrator's pages: password change, file browsing, database and
 * network-disk backup and restore, application records, data-sync setup, service control and
 * stored settings. Most actions connect a repository with the state st or
 * thisConn.m_stateForBradeTix, read or write one object, report failure through EchoError or
 * Api(-1, ...), and return an Api payload. Long work goes through AsyncCall, which runs it on its
 * own thread, keeps progress in Cache under a token and answers within two seconds. Restore
 * actions share one naming scheme: "_ESSystem_" in a system backup name is swapped for each
 * application's database name, and "ESDBBak_" for "nfs_" to find the network-disk folder.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.OpenXmlFormats.Vml;
using NPOI.OpenXmlFormats.Vml.Office;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using VeltaTra;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.AspNetCore.Hosting.Server.Features;
using EsWeb.Models;
using DorreRen.Public;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Net.Http;
using EsWeb.Utility;
using CLDBCommon;
using Microsoft.AspNetCore.Http;
using Task = System.Threading.Tasks.Task;

namespace EsWeb.Controllers
{
    /// <summary>
    /// 系统设置
    /// </summary>
    [Auth(Roles = "SysAdmin")]
    public class SysAdminController : SysManageController
    {
        /// <summary>
        /// Changes the system account password from the form fields oldpw, newpw and newpw2. The
        /// two new values are trimmed and validated before any database work, so a blank or
        /// mismatched pair is rejected without a connection. Judging the old password is left to
        /// ESSysSettingRepo.SetPwd, which both verifies it and stores the new one. A failed SetPwd
        /// comes back as "number:description", and only a successful change reaches
        /// Global.LogSysPwd.
        /// </summary>
        public ApiResult ChangePwd()
        {
            var oldPwd = Request["oldpw"].Trim();
            var newPwd = Request["newpw"].Trim();
            var newPwd2 = Request["newpw2"].Trim();
            // Only the new password fields are tested for blanks. After trimming, "abc " and "abc"
            // count as equal, while an empty old password still goes on to SetPwd to be judged.
            if (string.IsNullOrWhiteSpace(newPwd) || string.IsNullOrWhiteSpace(newPwd2)) return Api(-1, mRm.GetString("R84136"));
            if (newPwd != newPwd2) return Api(-1, mRm.GetString("R84135"));

            var oSetRepo = new ESSysSettingRepo();
            oSetRepo.Connect(st, "", "");
            if (!oSetRepo.SetPwd(oldPwd, newPwd))
            {
                // The repository is cast to ESBaseObj to read its error pair, so error number 5
                // with description D reaches the client as "5:D" under code -1.
                return Api(-1, ((ESBaseObj)oSetRepo).ErrNumber.ToString() + ":" + ((ESBaseObj)oSetRepo).ErrDescription);
            }
            Global.LogSysPwd(newPwd);
            return Api();
        }

        /// <summary>
        /// 获取文件系统磁盘或目录列表
        /// </summary>
        /// <param name="path"></param>
        /// <param name="withFile">带文件</param>
        /// <param name="type">0 db,1 nfs,2 cer,3 key,4 sysdb</param>
        /// <returns></returns>
        public ApiResult GetFsDir(string path, bool withFile = false,int type=0)
        {
            // An empty path is the root request. It lists only fixed and removable drives, sorted
            // by name, with each drive's name used as both path and display name, so network and
            // optical drives never appear.
            if (path == "")
            {
                var drivers = DriveInfo.GetDrives().Where(o => o.DriveType == DriveType.Fixed || o.DriveType == DriveType.Removable).Select(t => new { path = t.Name, name = t.Name }).OrderBy(t => t.path);
                return Api(new { files = drivers });
            }
            // For any other path, the immediate subfolders are listed without hidden or system
            // ones and sorted by full path. Both the folder-only branch and the file branch reuse
            // this query, and DirectoryInfo throws if the path does not exist.
            var directories = new DirectoryInfo(path).GetDirectories()
                    .Where(t =>
                        (t.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden
                        && (t.Attributes & FileAttributes.System) != FileAttributes.System
                        )
                    .Select(t => new { path = t.FullName, name = t.Name }).OrderBy(t => t.path);
            // The response shape depends on the mode. Folder-only results come under "files". The
            // file mode puts folders under "folders" and matching files under "files", so callers
            // must read the keys that match withFile.
            if (!withFile)
            {
                return Api(new { files = directories });
            }
            else
            {
                var subFiles = new List<string>();
                // Backup files carry "bak" on SQL Server and "dmp" on every other DBMS type. Both
                // backup patterns below use this extension.
                var dbExt = st.dbmsType == DBMSTypes.SQLServer ? "bak" : "dmp";
                // type picks the search patterns: 0 is any database backup "ESDBBak_*.ext", 1 the
                // network-disk manifest "NFSInfo.xml", 2 certificates "*.cer" and "*.crt", 3 key
                // files "*.key", and 4 only system-database backups "ESDBBak_*_ESSystem_*.ext".
                // Any other type leaves the list empty, so no files are returned and subFiles is
                // "".
                if (type == 0)
                {
                    subFiles.Add($"ESDBBak_*.{dbExt}");
                }
                else if (type == 1)
                {
                    subFiles.Add($"NFSInfo.xml");
                }
                else if (type == 2)
                {
                    subFiles.AddRange(new string[] { "*.cer", "*.crt" });
                }
                else if (type == 3)
                {
                    subFiles.Add($"*.key");
                }
                else if (type == 4)
                {
                    subFiles.Add($"ESDBBak_*_ESSystem_*.{dbExt}");
                }
                var fileInfos = new List<FileInfo>();
                //文件
                //*.cer 证书;
                //*.key 证书附件文件，存另外的文件夹中;
                foreach (var var in subFiles)
                {
                    // Each pattern is searched on its own in the same folder, without recursion,
                    // using the same hidden and system filter as the folders. The matches are
                    // appended in pattern order and sorted afterwards.
                    fileInfos.AddRange(new DirectoryInfo(path).GetFiles(var).Where(t =>
                                                (t.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden
                                                && (t.Attributes & FileAttributes.System) != FileAttributes.System
                                                ));
                }

                var files = fileInfos.Select(t => new { path = t.FullName, name = t.Name }).OrderBy(t => t.path);

                // subFiles is sent back comma-joined, for example "*.cer,*.crt" for type 2, so the
                // reply states which patterns produced the listing.
                return Api(new { folders = directories, files = files, subFiles = string.Join(",", subFiles) });
            }

        }

        /// <summary>
        /// 创建路径
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public ApiResult CreatePath(string path)
        {
            // Creates the folder only when it is missing. CreateDirectory also creates any missing
            // parents, and an existing folder still yields a success result.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return Api();
        }

        /// <summary>
        /// 改名指定目录
        /// </summary>
        /// <param name="oldPath"></param>
        /// <param name="newPath"></param>
        /// <returns></returns>
        public ApiResult RenamePath(string oldPath, string newPath)
        {
            // Refuses with "path exist" when the target already exists. Otherwise Directory.Move
            // renames the folder, and it throws when oldPath is missing or the move crosses
            // volumes.
            if (Directory.Exists(newPath))
            {
                return Api(-1, "path exist");
            }
            Directory.Move(oldPath, newPath);
            return Api();
        }


        /// <summary>
        /// 数据库备份
        /// </summary>
        /// <returns></returns>
        [ActionName("BackupAsync")]
        public ApiResult BackupAsync(List<int> ids, string path, string filePath, int type = 0)
        {
            // Starts a backup through AsyncCall, so the request returns within two seconds with
            // progress tied to a token. The first BackupApps argument is 1 when more than one
            // application is chosen or type is 1, and 0 otherwise. For example, ids [3] with type
            // 0 give 0, ids [3, 5] give 1, and the ids go in as "3,5".
            return AsyncCall(tk =>
            {
                var oBakRepo = new ESBackUpRepo();
                oBakRepo.Connect(st, "", "");
                var oSystemDBPath = "";

                if (
                        !oBakRepo.BackupApps(ids.Count > 1 || type == 1 ? 1 : 0, string.Join(",", ids), path, ref oSystemDBPath, filePath)
                    )
                {
                    EchoError(oBakRepo);
                }
            });
        }
        #region 还原应用
        /// <summary>
        /// 获取还原应用列表
        /// </summary>
        /// <returns></returns>
        public ApiResult GetRestoreApps(string path)
        {
            // Lists every registered application together with the backup file it would restore
            // from, derived from the chosen system backup path. A repository error goes to
            // EchoError. An empty application list returns -1 with the message that the system has
            // no applications to restore.
            var appRepo = new ESApplicationRepo();
            appRepo.Connect(st, "", "");
            var all = appRepo.GetAll();
            if (appRepo.ErrNumber != 0) EchoError(appRepo);
            if (all.Count <= 0) return Api(-1, Util.GetString(mRm, "R38544", "该系统无可还原应用"));
            // The per-application file name puts a "{0}" slot where "_ESSystem_" stood. From
            // "D:\bak\ESDBBak_A_ESSystem_B.dmp", the application with database Sales maps to
            // "D:\bak\ESDBBak_A_Sales_B.dmp". A name without "_ESSystem_" leaves every application
            // pointing at the same file.
            var sBakPath = Path.GetDirectoryName(path);
            var sFileName = Path.GetFileName(path).Replace("_ESSystem_", "_{0}_");
            // The IDBM object for the configured DBMS type answers, per application, whether its
            // database already exists; the answer is reported as exists.
            var oIDBM = IDBMFactory.CreateIDBM(st.dbmsType, st);
            cESRestore oRestore = new cESRestore();
            oRestore.Connect(st, "", "");
            // The path sent back is the one cESRestore reports for the system database dump, not
            // the path that was passed in.
            string sPath2SystemDmpFile = oRestore.GetESSystemDBPath();
            // The Select is deferred, so CheckDbExists and File.Exists run per application only
            // when the result is enumerated for the response. bkFile and bkFileExists compute the
            // same combined path.
            var apps = all.Select(t => new
            {
                appId = t.AppId,
                alias = t.Db,
                appName = t.AppName,
                exists = oIDBM.CheckDbExists(t.Db),
                bkFile = Path.Combine(sBakPath, string.Format(sFileName, t.Db)),
                bkFileExists = System.IO.File.Exists(Path.Combine(sBakPath, string.Format(sFileName, t.Db)))
            });
            return Api(new
            {
                apps = apps,
                path = sPath2SystemDmpFile
            });
        }

        /// <summary>
        /// 异步方法统一调用方式
        /// 将方法封装在act中
        /// </summary>
        /// <param name="act"></param>
        /// <returns></returns>
        ApiResult AsyncCall(Action<string> act)
        {
            // The token joins the session id, the current tick count and a random number below
            // 1000, with no separator between the last two. For example, session "s1", ticks 6380
            // and random 42 give "s1_638042". The session prefix keeps the tokens of different
            // sessions apart.
            var tk = st.loginInfo.sesId + "_" + DateTime.Now.Ticks + new Random().Next(1000);
            // Progress 0 is stored under the token before the thread starts, so a status query
            // made at once already finds an entry.
            Util.SaveFile(Cache, null, "", "", tk, 0, "", "", "");
            // The event is set only after act returns normally and progress 100 has been stored,
            // so it marks successful completion.
            var wait = new ManualResetEvent(false);
            // A dedicated thread, not a pool task, runs the action. Any exception thrown by act is
            // caught here and stored under the token as progress -1 with the exception message.
            var thread = new Thread(new ParameterizedThreadStart(obj =>
            {
                try
                {
                    act(tk);
                    Util.SaveFile(Cache, null, "", "", tk, 100, "", "", "");
                    wait.Set();
                }
                catch (Exception e)
                {
                    Util.SaveFile(Cache, null, "", "", tk, -1, "", e.Message, "");
                }
            }));
            thread.Start();
            wait.WaitOne(2000);//此处最长等待2秒钟，也就是说执行完成文件不会大于2秒
            // Whatever state Cache holds at this moment goes back: 100 when the action finished
            // within the wait, -1 when it failed, or 0 while it is still running on the thread.
            return Api(Util.FileResult(Cache, tk));//返回已生成的（或未生成的）文件

        }

        /// <summary>
        /// 校验当前系统账号的密码
        /// 若错误，直接返回api
        /// </summary>
        /// <param name="pwd"></param>
        void CheckSysPwd(string pwd)
        {
            // Called first by the destructive async actions, inside their worker thread, so its
            // EchoError comes ahead of any restore, drop or delete step.
            var oSetRepo = new ESSysSettingRepo();
            oSetRepo.Connect(st, "", "");
            if (!oSetRepo.CheckPwd(pwd))
            {
                EchoError(oSetRepo);
            }
        }

        /// <summary>
        /// 系统库还原
        /// </summary>
        /// <param name="pwd"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        [ActionName("RestoreSysAsync")]
        public ApiResult RestoreSysAsync(string pwd, string path)
        {
            return AsyncCall((tk) =>
            {
                // The system password is checked first, inside the worker. RestoreSystemDB then
                // restores the system database from path, and a failure goes to EchoError with the
                // restore object's error.
                CheckSysPwd(pwd);
                var oRestore = new cESRestore();
                oRestore.Connect(st, "", "");

                if (!oRestore.RestoreSystemDB(path))
                {
                    EchoError(oRestore);
                }
            });
        }



        /// <summary>
        /// 清理非绑定应用
        /// </summary>
        /// <param name="pwd"></param>
        /// <param name="dbs"></param>
        /// <returns></returns>
        [ActionName("ClrUnuseAppAsync")]
        public ApiResult ClrUnuseAppAsync(string pwd, List<string> dbs)
        {
            // Drops only databases that no registered application claims. Each name is looked up,
            // and a result with AppId 0 means no application uses it, so IDBM.DropDB runs. For dbs
            // ["A", "B"] where B belongs to an application, only A is dropped. Repository errors
            // are passed to EchoError name by name.
            return AsyncCall((tk) =>
            {
                CheckSysPwd(pwd);
                var oAppRepo = new ESApplicationRepo();
                oAppRepo.Connect(st, "", "");
                var IDBM = IDBMFactory.CreateIDBM(st.dbmsType, st);
                foreach (var db in dbs)
                {
                    var app = oAppRepo.GetOne(db);
                    if (oAppRepo.ErrNumber != 0)
                    {
                        EchoError(oAppRepo);
                    }

                    if (app.AppId == 0)
                    {
                        IDBM.DropDB(db);
                    }
                }
            });
        }



        /// <summary>
        /// 删除应用
        /// </summary>
        /// <param name="pwd"></param>
        /// <param name="appId"></param>
        /// <returns></returns>
        [ActionName("DelAppAsync")]
        public ApiResult DelAppAsync(string pwd, int appId)
        {
            // Deletes the application record by appId after the password check. Unlike DelApp,
            // this path requires the system password and runs under AsyncCall.
            return AsyncCall((tk) =>
            {
                CheckSysPwd(pwd);
                var oAppRepo = new ESApplicationRepo();
                oAppRepo.Connect(st, "", "");
                oAppRepo.Delete(appId);
            });
        }
        [ActionName("CreateAppAsync")]
        public ApiResult CreateAppAsync(string appName, string dbName, string dbPath)
        {
            // Creates an application whose alias and database name are both dbName, without a
            // password check. CheckUnique fills msg with the conflict, which replaces the "@" in
            // the creation-failed message. Create is then called with true, and its failure goes
            // to EchoError.
            return AsyncCall((tk) =>
            {
                var oAppRepo = new ESApplicationRepo();
                oAppRepo.Connect(st, "", "");
                var msg = "";
                var app = new cESApplication() { AppName = appName, Alias = dbName, Db = dbName, DbPath = dbPath };
                if (!oAppRepo.CheckUnique(ref msg, app))
                {
                    EchoError(-1, ResourceExternal.ErrMsg(Util.GetString(mRm, "R52623", "新建应用系统失败，@"), msg));
                }

                if (!oAppRepo.Create(app, true))
                {
                    EchoError(oAppRepo);
                }
            });
        }



        /// <summary>
        ///  还原应用数据库
        /// </summary>
        /// <returns></returns>
        [ActionName("RestoreAsync")]
        public ApiResult RestoreAsync(int appId, string pwd, string path)
        {
            // Restores one application's database. The password check is written out inline here;
            // RestoreDB then loads path into application appId, and ConsolidatedAccount finally
            // runs with its default empty database name.
            return AsyncCall((tk) =>
            {
                var oSetRepo = new ESSysSettingRepo();
                oSetRepo.Connect(st, "", "");
                if (!oSetRepo.CheckPwd(pwd))
                {
                    EchoError(oSetRepo);
                }
                cESRestore oRestore = new cESRestore();
                oRestore.Connect(st, "", "");
                if (!oRestore.RestoreDB(appId, path))
                {
                    EchoError(oRestore);
                }
                ConsolidatedAccount();

            });
        }

        void ConsolidatedAccount(string db = "")
        {
            // Copies users to the other databases only when the system option ConsolidatedAccount
            // is on; a missing option or a switched-off flag returns quietly. Every failure,
            // including the exception thrown for a failed SynchronousUserToOtherdb, ends in the
            // empty catch, so callers never learn whether the sync happened.
            try
            {

                var settingRepo = new ESSysSettingRepo();
                settingRepo.Connect(st, "", "");
                var systemSetting = settingRepo.GetOption(false);
                if (systemSetting == null)
                {
                    return;
                }
                if (!systemSetting.ConsolidatedAccount)
                {
                    return;
                }
                var oUsrRepo = new ESUserRepo();
                oUsrRepo.Connect(st, "", "");
                if (!oUsrRepo.SynchronousUserToOtherdb(db))
                {
                    throw new Exception(oUsrRepo.ErrDescription);
                }
            }
            catch (Exception)
            {
            }
        }



        /// <summary>
        /// 获取备份文件包中的网盘列表
        /// </summary>
        /// <param name="appId">为0时还原所有应用的网盘</param>
        /// <returns></returns>
        public ApiResult GetRestoreNfs(int appId, string path)
        {
            // Lists the applications whose backup includes network-disk servers, and where each
            // one's NFSInfo.xml would be. appId 0 covers every application; any other value
            // considers only the matching one. FindNFSServer leaves out applications without
            // network-disk storage.
            var appRepo = new ESApplicationRepo();
            appRepo.Connect(st, "", "");
            var all = appRepo.GetAll();
            ESBackUpRepo oBakRepo = new ESBackUpRepo();
            oBakRepo.Connect(st, "", "");

            var subServers = new List<dynamic>();
            foreach (var item in all)
            {
                if (item.AppId == appId || appId == 0)
                {
                    if (oBakRepo.FindNFSServer(item.AppId))
                    {
                        string bakPath = path;
                        string sRootPath = Path.GetDirectoryName(path);
                        if (appId == 0)
                        {
                            // With appId 0, path is a system backup, so the folder name is built
                            // per application. "D:\bak\ESDBBak_A_ESSystem_B.dmp" with database
                            // Sales gives "D:\bak\nfs_A_Sales_B\NFSInfo.xml".
                            string sFolderName = Path.GetFileNameWithoutExtension(path).Replace("_ESSystem_", "_{0}_").Replace("ESDBBak_", "nfs_");
                            bakPath = Path.Combine(sRootPath, string.Format(sFolderName, item.Db), "NFSInfo.xml");
                        }
                        else
                        {
                            // For a single application the backup name already holds its database,
                            // so "D:\bak\ESDBBak_A_Sales_B.dmp" gives
                            // "D:\bak\nfs_A_Sales_B\NFSInfo.xml".
                            string sFolderName = Path.GetFileNameWithoutExtension(path).Replace("ESDBBak_", "nfs_");
                            bakPath = Path.Combine(sRootPath, sFolderName, "NFSInfo.xml");
                        }
                        // bkFile is left empty when the manifest is absent, which marks the
                        // applications that have no network-disk backup at that location.
                        subServers.Add(new
                        {
                            appId = item.AppId,
                            appName = item.AppName,
                            alias = item.Db,
                            bkFile = System.IO.File.Exists(bakPath) ? bakPath : ""
                        });
                    }
                }
            }
            return Api(new { subServers = subServers });
        }

        /// <summary>
        /// 还原网盘配置信息
        /// 若不是本机，且存储方式为网盘时，追加IP映射路径
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="db"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public ApiResult RestoreNfsCfg(int appId, string db, string path)
        {
            // Accepts either the backup folder or the NFSInfo.xml inside it. The file name is
            // stripped, so the comparison below always gets the folder.
            if (path.EndsWith("NFSInfo.xml"))
            {
                path = Path.GetDirectoryName(path);
            }
            ESApplicationRepo oAppRepo = new ESApplicationRepo();
            oAppRepo.Connect(st, "", "");
            var apps = oAppRepo.GetAll();
            // For each matching application, CompareDBwithXML fills notExists with the shares
            // registered in the database but absent from the backup folder. A non-empty list, or
            // any error description left on the restore object, is reported through EchoError.
            foreach (var app in apps)
            {
                if (app.AppId == appId || appId == 0)
                {
                    cESRestore oRestore = new cESRestore();
                    oRestore.Connect(st, "", "");
                    var notExists = "";
                    if (oRestore.CompareDBwithXML(appId, path, ref notExists))
                    {
                        if (!string.IsNullOrEmpty(notExists))
                            EchoError(-1, ResourceExternal.ErrMsg(Util.GetString(mRm, "R44480", "数据库中登记了系统网盘 @ ，在指定的网盘备份目录中不存在，请检查是否选错了目录"), notExists));
                        if (!string.IsNullOrEmpty(oRestore.ErrDescription)) EchoError(oRestore);
                    }

                }
            }
            // Without a database name only the comparison runs. With one, the folder records of
            // that database are returned so the caller can fill in the target credentials.
            if (string.IsNullOrEmpty(db)) return Api();


            NFSFolderRepo oFolderRepo = new NFSFolderRepo();
            oFolderRepo.Connect(st, db, "");
            // Each folder is keyed "ServerName\FolderName", and RestoreNfsCheck and
            // RestoreNfsAsync look folders up by this exact key. pwd is always sent empty, leaving
            // the caller to supply the password.
            var folders = oFolderRepo.GetAll(new CESType_FolderFilter()).Select(t => new
            {
                name = t.ServerName + @"\" + t.FolderName,
                ip = t.Ip,
                winUser = t.WinUser,
                path = t.Path,
                appId = t.AppId,
                serverId = t.ServerId,
                port = t.Port,
                folderName = t.FolderName,
                serverName = t.ServerName,
                pwd = ""
            });

            return Api(new { val = folders });
        }

        /// <summary>
        /// 获取数据库中nfs配置信息
        /// 存到另一个数据库时读取使用
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        IEnumerable<object> GetNfsCfg(string db)
        {
            // Builds the same folder projection as RestoreNfsCfg for the given database, including
            // the "ServerName\FolderName" key and the blank pwd.
            NFSFolderRepo oFolderRepo = new NFSFolderRepo();
            oFolderRepo.Connect(st, db, "");
            return oFolderRepo.GetAll(new CESType_FolderFilter()).Select(t => new
            {
                name = t.ServerName + "\\" + t.FolderName,
                ip = t.Ip,
                winUser = t.WinUser,
                path = t.Path,
                appId = t.AppId,
                serverId = t.ServerId,
                port = t.Port,
                folderName = t.FolderName,
                serverName = t.ServerName,
                pwd = ""
            });

        }
        long GetDirectorySize(string path)
        {
            // Sums the byte lengths of every file under path, recursing into all subfolders with
            // no attribute filter. For example, files of 100 and 50 bytes plus a subfolder holding
            // 25 bytes give 175. A missing or unreadable folder throws.
            long size = 0;
            string[] files = Directory.GetFiles(path);
            foreach (string file in files)
            {
                FileInfo info = new FileInfo(file);
                size += info.Length;
            }
            string[] dirs = Directory.GetDirectories(path);
            foreach (string dir in dirs)
            {
                size += GetDirectorySize(dir);
            }
            return size;
        }

        /// <summary>
        /// 系统网盘还原前检查是否可以创建、检查存储空间是否够用
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="db"></param>
        /// <param name="path"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public ApiResult RestoreNfsCheck(int appId, string db, string path, List<RestoreNfsModel> list)
        {
            // Runs in two phases before a single-application network-disk restore. First, every
            // target in list is checked with CheckFolders, and its message is collected under the
            // folder key. If any check fails, the messages for all targets are returned and no
            // space check is done. Otherwise, the space each backup folder needs is summed per
            // target server and disk, then compared with the free space those servers report.
            NFSFolderRepo oFolderRepo = new NFSFolderRepo();
            oFolderRepo.Connect(st, db, "");
            var folders = oFolderRepo.GetAll(new CESType_FolderFilter());
            cESRestore oRestore = new cESRestore();
            oRestore.Connect(st, "", "");
            var collectMsg = new Dictionary<string, string>();
            int checkFailed = 0;
            foreach (var it in list)
            {
                // Each posted name is matched against "ServerName\FolderName" of the database's
                // folder records, the same key RestoreNfsCfg sent out.
                var folder = folders.Where(t => t.ServerName + "\\" + t.FolderName == it.Name).FirstOrDefault();
                // A supplied password is encrypted in place on the list item, so CheckFolders and
                // the second loop both work with the encrypted form.
                if (!string.IsNullOrEmpty(it.Pwd))
                {
                    var oServer = new cNFSServer();
                    it.Pwd = oServer.EncrpytWinUserPwd(it.Pwd);
                }
                var msg = "";
                if (!oRestore.CheckFolders(appId, it.Ip, it.Port, it.WinUser, it.Pwd, folder.FolderName, it.Path, ref msg))
                {
                    checkFailed = 1;
                }
                collectMsg.Add(it.Name, msg);
            }
            // On failure the response carries only the collected map, with each target's message,
            // so all results can be shown together.
            if (checkFailed == 1) { return Api(new { collect = collectMsg }); }

            XmlDocument xmlNFSInfo = new XmlDocument();
            // Here path must be the NFSInfo.xml file itself. It is loaded as XML, and its folder
            // is used to locate the backed-up share folders.
            xmlNFSInfo.Load(path);
            // Initialises NFSCmd.g_oNFSCmd, which the free-space query below relies on.
            NFSCmd.GetNFSCmd(st);
            XmlDocument NFSServerInfo = new XmlDocument();
            // NFSServerInfo collects what the restore needs. It holds one server element per
            // target ip with its credentials, and each server holds disk elements whose space
            // attribute is the total size headed for that disk.
            XmlElement root = NFSServerInfo.CreateElement("root");
            NFSServerInfo.AppendChild(root);
            //声明需要上传备份文件：list指定
            long size = 0;
            foreach (var it in list)
            {
                var folder = folders.Where(t => t.ServerName + "\\" + t.FolderName == it.Name).FirstOrDefault();
                var ip = it.Ip;
                var winUser = it.WinUser;
                var winUserPwd = it.Pwd;
                var port = it.Port;
                var itemPath = it.Path;
                var folderName = folder.FolderName;
                var folderIp = folder.Ip;
                var serverName = folder.ServerName;

                // The backed-up share is found by the folder's recorded ip and name, to read its
                // phyPath, the physical folder it had on its server. No matching node goes to
                // EchoError.
                var folderNode = xmlNFSInfo.SelectSingleNode(string.Format("root/server[@ip='{0}']/folder[@name='{1}']", folderIp, folderName));
                if (folderNode == null)
                {
                    EchoError(-1, Util.GetString(mRm, "R6607", "还原应用数据库失败，@"));
                }
                // The backup copy lives beside NFSInfo.xml, in a folder named by the server name
                // plus the last segment of phyPath. With path "D:\bak\nfs_A\NFSInfo.xml", server
                // S1 and phyPath "E:\share\docs", the size is taken from "D:\bak\nfs_A\S1\docs".
                // size holds this one folder's total, not a running sum.
                var physicalFolder = Util.GetAttribute(folderNode, "phyPath");
                //计算还原要占用的空间
                size = GetDirectorySize(Path.Combine(System.IO.Path.GetDirectoryName(path), serverName + physicalFolder.Substring(physicalFolder.LastIndexOf(Path.DirectorySeparatorChar))));

                //如果是本机且restore路径相同，则略过
                var subPath = physicalFolder.Substring(physicalFolder.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                // Targets on the local host whose restore path already matches the backup location
                // are left out of the space tally. Remote targets, and local targets with a
                // different path, are counted.
                if (!ComputerHelper.IsLocalHost(ip) || itemPath != Path.Combine(Path.GetDirectoryName(path), serverName + subPath))
                {
                    XmlElement outerXE;
                    XmlElement subXE;

                    // Server elements are keyed by target ip. Several folders bound for one server
                    // share a single element, which keeps the credentials of the first one seen.
                    folderNode = NFSServerInfo.SelectSingleNode(string.Format("root/server[@ip='{0}']", ip));
                    if (folderNode == null)
                    {
                        outerXE = NFSServerInfo.CreateElement("server");
                        root.AppendChild(outerXE);
                        root.AppendChild(outerXE);
                        outerXE.SetAttribute("ip", ip);
                        outerXE.SetAttribute("winUser", winUser);
                        outerXE.SetAttribute("winUserPwd", winUserPwd);
                        outerXE.SetAttribute("port", port);
                    }
                    else
                    {
                        outerXE = (XmlElement)folderNode;
                    }
                    // The disk name is found by walking itemPath upward with ParentPath while it
                    // contains "/", stopping at a logical drive or at "/". A path with no "/",
                    // such as one using only backslashes, is used unchanged as the disk name.
                    string[] drives = System.IO.Directory.GetLogicalDrives();
                    //UOS下根目录处理
                    var diskRoot = itemPath;
                    while (diskRoot.Contains("/"))
                    {
                        if (drives.Contains(diskRoot) || diskRoot == "/")
                        {
                            break;
                        }
                        else
                        {
                            diskRoot = diskRoot.ParentPath();
                        }
                    }

                    // Space adds up per disk under each server: two folders of 100 and 50 bytes on
                    // the same disk give a space of 150. The value is stored as text and parsed
                    // back as a double on each addition.
                    folderNode = outerXE.SelectSingleNode(string.Format("disk[@name='{0}']", diskRoot));
                    if (folderNode == null)
                    {
                        subXE = NFSServerInfo.CreateElement("disk");
                        outerXE.AppendChild(subXE);
                        subXE.SetAttribute("name", diskRoot);
                        subXE.SetAttribute("space", size.ToString());
                    }
                    else
                    {
                        Util.SetAttribute(folderNode, "space", (double.Parse(Util.GetAttribute(folderNode, "space")) + size).ToString());
                    }
                }

            }

            // Each server is asked once for its disk list, using the credentials stored on its
            // element; an empty reply reports the NFS command's error. Every recorded disk must
            // appear in the reply by name. A disk whose freeSpace is below the recorded space
            // fails with the insufficient-space message.
            XmlDocument xmlListDisk = new XmlDocument();
            foreach (XmlElement outerXE in NFSServerInfo.SelectNodes("root/server"))
            {
                var ListDiskXml = NFSCmd.g_oNFSCmd.ListDisk(outerXE.GetAttribute("ip"), int.Parse(outerXE.GetAttribute("port")), outerXE.GetAttribute("winUser"), outerXE.GetAttribute("winUserPwd"));
                if (string.IsNullOrEmpty(ListDiskXml))
                {
                    EchoError(-1, NFSCmd.g_oNFSCmd.ErrDesc);
                }
                xmlListDisk.LoadXml(ListDiskXml);
                foreach (XmlElement subXE in outerXE.ChildNodes)
                {
                    var node = xmlListDisk.SelectSingleNode(string.Format("DiskInfoList/disk[@name='{0}']", subXE.GetAttribute("name")));
                    if (node == null)
                    {
                        EchoError(-1, "loading ListDiskXml error!");
                    }
                    // For example, freeSpace 120 against a required 150 fails, while 150 against
                    // 150 passes, because only a strictly smaller free space is rejected.
                    if (double.Parse(Util.GetAttribute(node, "freeSpace")) < double.Parse(subXE.GetAttribute("space")))
                    {
                        EchoError(-1, Util.GetString(mRm, "R44478", "服务器空间不足！"));
                    }
                }
            }
            // Reaching this point means every check passed, and the empty success result signals
            // that.
            return Api();
        }
        #region 还原应用网盘

        /// <summary>
        /// Checks one restore target: the size of the local folder filePath must not exceed the
        /// free space of the remote disk that holds restorePath. RestoreNfsAllAsync calls it before
        /// each upload, so its EchoError comes ahead of any transfer for that item.
        /// </summary>
        void CheckSpaceOnServer(string filePath, string ip, string port, string winUser, string winUserPwd, string restorePath)
        {
            //计算还原要占用的空间
            long size = GetDirectorySize(filePath);
            var ListDiskXml = "";
            XmlDocument xmlListDisk = new XmlDocument();
            // g_oNFSCmd is created on first use, so this check works even when no earlier action
            // has initialised it.
            if (NFSCmd.g_oNFSCmd == null)
            {
                NFSCmd.GetNFSCmd(st);
            }
            ListDiskXml = NFSCmd.g_oNFSCmd.ListDisk(ip, int.Parse(port), winUser, winUserPwd);
            if (string.IsNullOrEmpty(ListDiskXml))
            {
                EchoError(NFSCmd.g_oNFSCmd.ErrNumber, NFSCmd.g_oNFSCmd.ErrDesc);
            }
            xmlListDisk.LoadXml(ListDiskXml);
            long freesize = 0;
            var collect = new Dictionary<string, long>();
            // Free space is indexed by disk name. If ListDisk returns the same name twice, the
            // first value is kept.
            foreach (XmlElement xnodeDisk in xmlListDisk.SelectNodes(@"DiskInfoList/disk"))
            {
                if (!collect.ContainsKey(xnodeDisk.GetAttribute("name")))
                {
                    collect.Add(xnodeDisk.GetAttribute("name"), long.Parse(xnodeDisk.GetAttribute("freeSpace")));
                }
            }
            var path = restorePath;

            // restorePath is walked upward with ParentPath until a listed disk name matches.
            // Reaching "/", or a path without "/", ends the walk with freesize still 0, so any
            // backup folder that holds data then fails the check.
            while (path.Contains("/"))
            {
                if (collect.ContainsKey(path))
                {
                    freesize = collect[path];
                    break;
                }
                else if (path == "/")
                {
                    break;
                }
                else
                {
                    path = path.ParentPath();
                }
            }

            if (freesize < size)
            {
                EchoError(-1, Util.GetString(mRm, "R44478", "服务器空间不足"));
            }
        }


        /// <summary>
        /// 还原应用网盘
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        [ActionName("RestoreNfsAllAsync")]
        public ApiResult RestoreNfsAllAsync(List<RestoreNfsAllModel> list)
        {
            // Restores the network disks of every listed application, one item at a time. An item
            // is skipped when its target is the local host and the parent of its backup folder
            // equals item.Path. Otherwise the space is checked, the backup folder is uploaded, and
            // the database is pointed at the new location.
            return AsyncCall(tk =>
            {
                //多个网盘文件夹，需要上传的路径需要重新赋值
                foreach (var item in list)
                {
                    // BkPath may name the manifest file or its folder. After this step it is
                    // always the folder, which is what gets measured and uploaded.
                    if (item.BkPath.EndsWith("NFSInfo.xml"))
                    {
                        item.BkPath = Path.GetDirectoryName(item.BkPath);
                    }
                    // The comparison ignores case. For BkPath "D:\bak\nfs_A" it compares "D:\bak"
                    // with item.Path, so a local target of "d:\BAK" is skipped while "D:\restore"
                    // is not.
                    if (!ComputerHelper.IsLocalHost(item.Ip) || Path.GetDirectoryName(item.BkPath).ToUpper() != item.Path.ToUpper())
                    {
                        CheckSpaceOnServer(item.BkPath, item.Ip, item.Port, item.WinUser, item.Pwd, item.Path);
                        if (NFSCmd.g_oNFSCmd == null)
                        {
                            NFSCmd.GetNFSCmd(st);
                        }
                        var ret = 0;
                        if (!NFSCmd.g_oNFSCmd.UploadFolder(item.Ip, int.Parse(item.Port), item.WinUser, item.Pwd, item.BkPath, item.Path, false, 0, ref ret))
                        {
                            EchoError(NFSCmd.g_oNFSCmd.ErrNumber, NFSCmd.g_oNFSCmd.ErrDesc);
                        }
                        cESRestore oRestore = new cESRestore();
                        oRestore.Connect(st, "", "");

                        // The database is given the new location as item.Path plus the backup
                        // folder's own name. Uploading "D:\bak\nfs_A" into "E:\restore" records
                        // "E:\restore\nfs_A".
                        if (!oRestore.ChangeDBAfterRestoreSystemNFS(item.AppId, item.Ip, item.Port, item.WinUser, item.Pwd, Path.Combine(item.Path, Path.GetFileName(item.BkPath))))
                        {
                            EchoError(oRestore);
                        }
                    }
                }
            });
        }


        /// <summary>
        /// 还原指定应用的网盘
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="db"></param>
        /// <param name="path"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        [ActionName("RestoreNfsAsync")]
        public ApiResult RestoreNfsAsync(int appId, string db, string path, List<RestoreNfsModel> list)
        {
            // Restores the shares of one application folder by folder. For each posted target the
            // password is encrypted and the backup copy of the share is located beside path.
            // Unless the target is local and already points at that copy, every subfolder of the
            // copy is uploaded to the target path. The database record is then updated with the
            // target server, credentials and path, whether or not an upload happened.
            return AsyncCall(tk =>
            {
                NFSFolderRepo oFolderRepo = new NFSFolderRepo();
                oFolderRepo.Connect(st, db, "");
                var folders = oFolderRepo.GetAll(new CESType_FolderFilter());
                cESRestore oRestore = new cESRestore();
                oRestore.Connect(st, "", "");
                foreach (var it in list)
                {
                    var folder = folders.Where(t => t.ServerName + @"\" + t.FolderName == it.Name).FirstOrDefault();
                    if (!string.IsNullOrEmpty(it.Pwd))
                    {
                        var oServer = new cNFSServer();
                        it.Pwd = oServer.EncrpytWinUserPwd(it.Pwd);
                    }
                    var ip = it.Ip;
                    var winUser = it.WinUser;
                    var winUserPwd = it.Pwd;
                    var port = it.Port;
                    var itemPath = it.Path;
                    var folderName = folder.FolderName;
                    var folderIp = folder.Ip;
                    var serverName = folder.ServerName;
                    var physicalPath = folder.Path;
                    // physicalFolder keeps its leading separator: folder.Path "E:\share\docs"
                    // gives "\docs". With path "D:\bak\nfs_A\NFSInfo.xml" and server S1, the copy
                    // is "D:\bak\nfs_A\S1\docs". The share path comes from the database record
                    // here, whereas RestoreNfsCheck reads it from the manifest.
                    var physicalFolder = physicalPath.Substring(physicalPath.LastIndexOf(Path.DirectorySeparatorChar));
                    //如果是本机且restore路径相同，则略过
                    if (!ComputerHelper.IsLocalHost(ip) || itemPath != Path.Combine(Path.GetDirectoryName(path), serverName + physicalFolder))
                    {
                        //声明需要上传备份文件
                        string physicalFolderPath = Path.Combine(Path.GetDirectoryName(path), serverName + physicalFolder);
                        // Only the subfolders of the copy are uploaded, each one on its own into
                        // itemPath. Files lying directly in the copy are not part of this loop.
                        var allFileDir = Directory.GetDirectories(physicalFolderPath);
                        for (int i = 0; i < allFileDir.Length; i++)
                        {
                            // g_oNFSCmd is created on first use inside the loop, so it exists
                            // before the first upload even if no earlier action set it up.
                            if (NFSCmd.g_oNFSCmd == null)
                            {
                                NFSCmd.GetNFSCmd(st);
                            }
                            var ret = 0;
                            if (!NFSCmd.g_oNFSCmd.UploadFolder(ip, int.Parse(port), winUser, winUserPwd, allFileDir[i], itemPath, false, 0, ref ret))
                            {
                                EchoError(NFSCmd.g_oNFSCmd.ErrNumber, NFSCmd.g_oNFSCmd.ErrDesc);
                            }
                        }
                    }
                    // Runs for every target, including skipped local ones, so the folder record
                    // always ends up with the posted server, credentials and path.
                    if (!oRestore.ChangeDBAfterRestoreNFSFiles(appId, serverName, ip, winUser, winUserPwd, folderName, itemPath))
                    {
                        EchoError(oRestore);
                    }

                }

            });
        }
        #endregion
        #endregion

        /// <summary>
        /// 检查数据库是否能正常使用
        /// </summary>
        /// <returns></returns>
        public ApiResult CheckDb(string db, bool repair = false, bool resave = false)
        {
            // Checks an application database and can also repair it. DBCheck returns a table and a
            // comma list of 1-based column numbers, which are turned into names, so "2,5" becomes
            // the names of the columns at indexes 1 and 4. A null table goes to EchoError. With
            // repair, DBRepair may replace the table through its ref argument, with resave passed
            // through. The page returned always holds every row on page 1.
            IDBM20 IDBM = IDBMFactory.CreateIDBM(st.dbmsType, st);
            var invalidColumns = "";
            var result = IDBM.DBCheck(db, ref invalidColumns);
            if (result != null && !string.IsNullOrEmpty(invalidColumns))
            {
                var columns = new List<string>();
                foreach (var col in invalidColumns.Split(','))
                {
                    columns.Add(result.Columns[int.Parse(col) - 1].ColumnName);
                }
                invalidColumns = string.Join(",", columns);
            }
            if (result == null)
            {
                EchoError(IDBM);
            }
            if (!repair)
            {
                return Api(Util.MakeDataPage(result, 1, result.Rows.Count, result.Rows.Count, invalidColumns));
            }
            else
            {
                if (!IDBM.DBRepair(db, ref result, resave))
                {
                    EchoError(IDBM);
                }
                return Api(Util.MakeDataPage(result, 1, result.Rows.Count, result.Rows.Count, invalidColumns));
            }
        }


        public ApiResult GetLoginRule()
        {
            // Returns the global login rule together with two fields from the home settings,
            // MaintainUser and UseSms.
            var sfRepo = new ESGlobalSafeRepo();
            sfRepo.Connect(st, "", "");
            var loginRule = sfRepo.GetLoginRule();
            if (loginRule == null)
            {
                EchoError(sfRepo);
            }
            var homeRepo = new ESHomeRepo();
            homeRepo.Connect(st, "", "");
            var home = homeRepo.GetOne();
            var data = new
            {
                pwdMinLen = loginRule.PwdMinLen,
                pwdMaxDay = loginRule.PwdMaxDay,
                pwdCaseMixed = loginRule.PwdCaseMixed,
                pwdNumCharMixed = loginRule.PwdNumCharMixed,
                pwdHasSpecialChar = loginRule.PwdHasSpecialChar,
                pwdCycle = loginRule.PwdCycle,
                chgPwdAtFstLogin = loginRule.ChgPwdAtFstLogin,
                resetPwdBySMS = loginRule.ResetPwdBySMS,
                errTimesAllowed = loginRule.ErrTimesAllowed,
                pwdExpNotLogin = loginRule.PwdExpNotLogin,
                awakeAutomatically = loginRule.AwakeAutomatically,
                sleepMinutes = loginRule.SleepMinutes,

                maintainUser = home.MaintainUser,
                useSms = home.UseSms,
            };
            return Api(data);
        }

        public ApiResult SaveLoginRule(int pwdMinLen, int pwdMaxDay, bool pwdCaseMixed, bool pwdNumCharMixed, bool pwdHasSpecialChar, int pwdCycle, bool chgPwdAtFstLogin, bool resetPwdBySMS, int errTimesAllowed, bool pwdExpNotLogin, bool awakeAutomatically, int sleepMinutes)
        {

            // Loads the current rule first, so that fields not sent by this form keep their stored
            // values. The posted fields are then overwritten and the rule is saved.
            var sfRepo = new ESGlobalSafeRepo();
            sfRepo.Connect(st, "", "");
            //init global safe
            var loginRule = sfRepo.GetLoginRule();
            if (loginRule == null)
            {
                EchoError(sfRepo);
            }
            //assign form-elements
            loginRule.PwdMinLen = pwdMinLen;
            loginRule.PwdMaxDay = pwdMaxDay;
            loginRule.PwdCaseMixed = pwdCaseMixed;
            loginRule.PwdNumCharMixed = pwdNumCharMixed;
            loginRule.PwdHasSpecialChar = pwdHasSpecialChar;
            loginRule.PwdCycle = pwdCycle;
            loginRule.ChgPwdAtFstLogin = chgPwdAtFstLogin;
            loginRule.ResetPwdBySMS = resetPwdBySMS;
            loginRule.ErrTimesAllowed = errTimesAllowed;
            // Two derived rules keep the settings consistent. Blocking login on password expiry
            // applies only when passwords expire, so pwdMaxDay 0 forces PwdExpNotLogin to false.
            // With errTimesAllowed 0 there is no lockout, so automatic wake-up is off and sleep
            // minutes are 0; for example, sleepMinutes 30 is stored as 0.
            loginRule.PwdExpNotLogin = loginRule.PwdMaxDay > 0 && pwdExpNotLogin;
            loginRule.AwakeAutomatically = errTimesAllowed == 0 ? false : awakeAutomatically;
            loginRule.SleepMinutes = errTimesAllowed == 0 ? 0 : sleepMinutes;

            if (!sfRepo.SetLoginRule(loginRule))
            {
                EchoError(sfRepo);
            }

            return Api();
        }

        /// <summary>
        /// Returns every user in the system database. The GetOne call for the current UserId runs
        /// first, and its result is discarded.
        /// </summary>
        private ESUsers _GetAll()
        {
            var userRepo = new ESUserRepo();
            userRepo.Connect(st, "", "");
            userRepo.GetOne(UserId);
            return userRepo.GetAll();
        }
        /// <summary>
        /// Returns the access-control rule plus the display names of the users in its three
        /// designer id lists. The connection here uses thisConn.m_stateForBradeTix rather than st.
        /// </summary>
        public ApiResult GetAclRule(int global = 0)
        {
            var sfRepo = new ESGlobalSafeRepo();
            sfRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            var acl = sfRepo.GetAclRule();
            if (acl == null)
            {
                EchoError(sfRepo);
            }
            var designUserOpt = "";
            var designViewUserOpt = "";
            var designApiUserOpt = "";
            var all = _GetAll();
            foreach (var usr in all)
            {
                // Each user's id is tested against the comma-separated id lists with
                // Pubfunc.f_itemExists, and the name is appended with Pubfunc.f_appItemToList. The
                // name lists therefore follow the order in which GetAll returns users, not the
                // order of the stored ids.
                if (Pubfunc.f_itemExists(usr.Id.ToString(), acl.DesignAllUserIds, ","))
                {
                    Pubfunc.f_appItemToList(usr.Name, ref designUserOpt, ",");
                }
                if (Pubfunc.f_itemExists(usr.Id.ToString(), acl.DesignAllViewUserIds, ","))
                {
                    Pubfunc.f_appItemToList(usr.Name, ref designViewUserOpt, ",");
                }
                if (Pubfunc.f_itemExists(usr.Id.ToString(), acl.DesignAllApiUserIds, ","))
                {
                    Pubfunc.f_appItemToList(usr.Name, ref designApiUserOpt, ",");
                }
            }
            // RWRoleSet is stored as an integer and exposed as a boolean that is true only for 1.
            // SaveAclRule writes it back as 1 or 0.
            var data = new
            {
                rwScope = acl.RWScope,
                rwDeptSet = acl.RWDeptSet,
                rwRoleSet = acl.RWRoleSet == 1,
                dgnScope = acl.DgnScope,
                dgnDeptSet = acl.DgnDeptSet,
                excludeAdmin = acl.ExcludeAdmin,
                rwHasDesignAuth = acl.RWHasDesignAuth,
                designAllUserIds = acl.DesignAllUserIds,
                designAllViewUserIds = acl.DesignAllViewUserIds,
                designAllApiUserIds = acl.DesignAllApiUserIds,

                designUserOpt = designUserOpt,
                designViewUserOpt = designViewUserOpt,
                designApiUserOpt = designApiUserOpt,
                users = all.Select(t => new { id = t.Id, name = t.Name })
            };
            return Api(data);
        }

        public ApiResult SaveAclRule(int global = 0)
        {
            // Overwrites the rule from raw request fields named exactly like its properties. The
            // three designer lists are stored as posted, so they must arrive as comma-separated
            // user ids in the form GetAclRule read.
            var sfRepo = new ESGlobalSafeRepo();
            sfRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            //init global safe
            var acl = sfRepo.GetAclRule();
            //assign form-elements
            acl.RWScope = ConvertHelper.ToInt32(Request["RWScope"]);
            acl.RWDeptSet = ConvertHelper.ToInt32(Request["RWDeptSet"]);
            acl.RWRoleSet = ConvertHelper.ToBoolean(Request["RWRoleSet"]) ? 1 : 0;
            acl.DgnScope = ConvertHelper.ToInt32(Request["DgnScope"]);
            acl.DgnDeptSet = ConvertHelper.ToInt32(Request["DgnDeptSet"]);
            acl.ExcludeAdmin = ConvertHelper.ToBoolean(Request["ExcludeAdmin"]);
            acl.RWHasDesignAuth = ConvertHelper.ToBoolean(Request["RWHasDesignAuth"]);
            acl.DesignAllUserIds = Request["DesignAllUserIds"];
            acl.DesignAllViewUserIds = Request["DesignAllViewUserIds"];
            acl.DesignAllApiUserIds = Request["DesignAllApiUserIds"];

            if (!sfRepo.SetAclRule(acl))
            {
                EchoError(sfRepo);
            }

            return Api();
        }

        #region 临时数据库
        public ApiResult GetTmpSafe()
        {
            // Returns the protection options for temporary data, including the stored deletion
            // password and its type. A null result goes to EchoError.
            var repo = new ESTmpSafeRepo();
            repo.Connect(thisConn.m_stateForBradeTix, "", "");
            var opt = repo.GetOne();
            if (opt == null)
            {
                EchoError(repo);
            }
            var data = new
            {
                delTmpNeedPwd = opt.DelTmpNeedPwd,
                delTmpDataNeedPwd = opt.DelTmpDataNeedPwd,
                allowUnprotect = opt.AllowUnprotect,
                delPwd = opt.DelPwd,
                delPwdType = opt.DelPwdType
            };
            return Api(data);
        }

        public ApiResult SaveTmpSafe()
        {
            var repo = new ESTmpSafeRepo();
            repo.Connect(thisConn.m_stateForBradeTix, "", "");
            var txtNew = Request["txtNew"];
            var option = ConvertHelper.ToInt32(Request["option"]);
            var delTmpNeedPwd = ConvertHelper.ToBoolean(Request["delTmpNeedPwd"]);
            var delTmpDataNeedPwd = ConvertHelper.ToBoolean(Request["delTmpDataNeedPwd"]);
            // The deletion password is upper-cased before it is saved.
            var delPwd = Request["delPwd"].ToUpper();
            var allowUnprotect = ConvertHelper.ToBoolean(Request["allowUnprotect"]);
            var delType = ConvertHelper.ToInt32(Request["delTmpType"]);
            // The third argument is always false. The last is true only when the current database
            // is not "ESSystem" and option is 0: st.db "Sales" with option 0 gives true, while
            // option 1, or st.db "ESSystem", gives false.
            if (!repo.Save(delTmpNeedPwd, delTmpDataNeedPwd, false, allowUnprotect, txtNew, (CESEnum_PwdType)delType, delPwd, st.db != "ESSystem" && option == 0))
            {
                EchoError(repo);
            }
            return Api();
        }
        #endregion

        #region 应用列表
        public ApiResult GetApp(int appId)
        {
            // appId 0 or less yields a blank application with no departments, for the create form.
            // A positive id loads the record and the ids of the departments linked to it.
            var app = new cESApplication();
            var appDeptIds = new List<int>();
            var repo = new ESApplicationRepo();
            repo.Connect(st, "", "");
            if (appId > 0)
            {
                app = repo.GetOne(appId);
                var deptRepo = new ESDeptRepo();
                deptRepo.Connect(thisConn.m_stateForBradeTix, "", "");
                // Department links are read through thisConn.m_stateForBradeTix, while the
                // application itself comes through st.
                appDeptIds = deptRepo.GetDeptAppList(appId);
            }
            // A blank icon falls back to built-in icon 0 under the host URL. A stored icon is
            // turned into a dynamic image path for display.
            app.Icon = string.IsNullOrWhiteSpace(app.Icon) ? GetHostUrl() + "/Images/AppIcon/0.png" : Util.DynamicImgPath(app.Icon);
            var extAppIcons = new List<dynamic>();
            var hostUrl = GetHostUrl();
            // Offers the eight built-in icons, 0.png to 7.png, as choices.
            for (int i = 0; i < 8; i++)
            {
                extAppIcons.Add(new
                {
                    id = i,
                    path = hostUrl + "/Images/AppIcon/" + i + ".png"
                });
            }
            var deptList = GetDeptList("");
            var appDeptList = new List<dynamic>();
            // Of all departments, only those linked to the application are sent back, with id and
            // name, in department-list order.
            foreach (var item in deptList)
            {
                if (appDeptIds.Contains(item.Id))
                {
                    appDeptList.Add(new
                    {
                        id = item.Id,
                        name = item.Name
                    });
                }
            }
            var syncRepo = new ESSyncSettingRepo();
            syncRepo.Connect(st, "", "");
            // syncSetting in the reply is true when a sync record exists for the application's
            // database.
            var setting = syncRepo.GetOne(app.Db);
            var dbList = new List<dynamic>();
            // The application databases, plus ESSystem, ESModel and ESUpg, form the name list
            // passed to GetDBList along with dbNames.
            var dbs = repo.GetAllAppDb();
            Pubfunc.f_appItemToList("ESSystem,ESModel,ESUpg", ref dbs);
            var dbNames = "";
            var IDBM = IDBMFactory.CreateIDBM(st.dbmsType, st);
            if (!IDBM.GetDBList(ref dbNames, dbs))
            {
                return Api(IDBM.ErrNumber, IDBM.ErrDescription);
            }
            if (!string.IsNullOrEmpty(dbNames))
            {
                // dbNames comes back as comma-separated "id|name" pairs: "d1|Sales,d2|HR" gives
                // two entries, id d1 with name Sales and id d2 with name HR. An empty string
                // yields an empty list.
                foreach (var it in dbNames.Split(','))
                {
                    var db = it.Split('|');
                    dbList.Add(
                        new
                        {
                            id = db[0],
                            name = db[1]
                        }
                    );
                }
            }

            var data = new
            {
                app,
                appDeptIds,
                extAppIcons,
                appDeptList,
                syncSetting = setting != null,
                dbs = dbList
            };
            return Api(data);
        }

        public ApiResult UploadAppIcon(IFormFile file, bool keepExt = false)
        {
            // Stores an uploaded application icon. A missing file is refused, and a forbidden file
            // type is refused with HTTP status 403.
            if (file == null)
            {
                return Api(-1, mRm.GetString("R84273"));
            }
            if (Util.IsForbiddonUploadFile(file.FileName))
            {
                return Api(-1, "forbidden 403", null, 403);
            }
            // Unless keepExt is set, the file is saved with ".png" whatever its real type. The
            // name is "app_" followed by ten random digits.
            var extension = keepExt ? Path.GetExtension(file.FileName) : ".png";
            var fileName = "app_" + RandomHelper.RandCode(10, RandomType.Numbers) + extension;
            //确保文件夹存在，创建文件夹
            var folder = Path.Combine(st.loginInfo.workDir, "AppIcon");
            // Icons go into an AppIcon folder under the session work directory, which is created
            // on first use. The response holds a site-relative path to the saved file.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            var filePath = Path.Combine(folder, fileName);
            file.SaveAs(filePath);
            return Api(new { icon = Util.MakeRelative(filePath) });
        }

        [ActionName("SaveAppAsync")]
        public ApiResult SaveAppAsync(int appId, string appName, string db, string dbPath, string icon, string appDeptIds, bool withDB, bool sync)
        {
            // Creates or updates an application on the worker thread. An existing record is loaded
            // first, so fields not set here survive. Name, alias, database, path and CreTime are
            // then overwritten, and CreTime is set to now on updates too.
            return AsyncCall(tk =>
            {
                var oAppRepo = new ESApplicationRepo();
                oAppRepo.Connect(st, "", "");
                var app = new cESApplication();
                app.AppId = appId;
                if (app.AppId > 0)
                {
                    app = oAppRepo.GetOne(app.AppId);
                }
                app.AppName = appName;
                app.Alias = db;
                app.Db = db;
                app.DbPath = dbPath;
                app.CreTime = DateTime.Now;
                // Icons picked from dynamic images are turned back into a file path by
                // DeDynamicImgPath. Any other icon URL has the host URL removed and is mapped to a
                // physical path under the site root.
                if (icon.StartsWith("imgs/dynamic/"))
                {
                    app.Icon = Util.DeDynamicImgPath(icon.TrimStart('/'));
                }
                else
                {
                    app.Icon = Util.MapPath("~/" + icon.Replace(GetHostUrl(), ""));
                }
                var deptRepo = new ESDeptRepo();
                deptRepo.Connect(st, "", "");
                // Existing applications are updated. New ones are created with a fresh database
                // when withDB is set, and otherwise as a record only, through Create(app, true).
                var result = app.AppId > 0 ? oAppRepo.Update(app) : (withDB ? oAppRepo.CreateWithDB(app) : oAppRepo.Create(app, true));
                if (!result)
                {
                    EchoError(oAppRepo);
                }

                // Department links are rebuilt: an existing application loses its old links, and
                // every id in the comma list is linked again. A non-numeric id makes
                // Convert.ToInt32 throw.
                if (app.AppId > 0)
                {
                    deptRepo.DelDeptApp(app.AppId);
                }
                if (!string.IsNullOrWhiteSpace(appDeptIds))
                {
                    foreach (var deptId in appDeptIds.Split(','))
                    {
                        deptRepo.SaveDeptApp(Convert.ToInt32(deptId), app.AppId);
                    }
                }

                // With sync set, the global home settings are copied into the application
                // database. The listed departments and their users are synced to it whenever any
                // are given.
                if (sync)
                {
                    var globalRepo = new ESHomeRepo();
                    globalRepo.Connect(st, "", "");
                    var global = globalRepo.GetOne(true);
                    globalRepo.SyncGlobalToApp(global, app.Db);
                }
                if (!string.IsNullOrWhiteSpace(appDeptIds))
                {
                    deptRepo.SyncGlobalDeptAndUser(appDeptIds, app.Db);
                }
                // The cached application list is dropped, so the next read sees this change.
                WebCache.Remove<cESApplications>("");
            });


        }

        public ApiResult DelApp(int appId)
        {
            // Deletes the application synchronously and without a password check, then drops the
            // cached application list. DelAppAsync is the password-checked variant.
            var oAppRepo = new ESApplicationRepo();
            oAppRepo.Connect(st, "", "");
            if (!oAppRepo.Delete(appId))
            {
                EchoError(oAppRepo);
            }
            WebCache.Remove<cESApplications>("");
            return Api();
        }


        /// <summary>
        /// 获取同步设置
        /// </summary>
        /// <returns></returns>
        public ApiResult GetSyncSetting()
        {
            // Loads the sync configuration for the application given by AppId. When none is
            // stored, a fresh one bound to the application's database is used.
            int appId = ConvertHelper.ToInt32(Request["AppId"]);
            ESApplicationRepo oAppRepo = new ESApplicationRepo();
            oAppRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            cESApplication oApp = oAppRepo.GetOne(appId);

            ESSyncSettingRepo syncRepo = new ESSyncSettingRepo();
            syncRepo.Connect(st, "", "");
            ESSyncSetting syncSetting = syncRepo.GetOne(oApp.Db);

            if (syncSetting == null)
            {
                syncSetting = new ESSyncSetting();
                syncSetting.DB = oApp.Db;
            }
            // On the main server, a refresh of sync information starts on a background thread. The
            // reply does not wait for it, so it may show data from before that refresh.
            if (syncSetting.SyncRole == CESEnum_SyncRole.MainSvr)
            {
                new Thread((ThreadStart)delegate ()
                {
                    syncRepo.RefreshSyncInfo();
                })
                { IsBackground = true }.Start();
            }
            cNFSServer oServer = new cNFSServer();
            // The distribution server's Windows password is stored encrypted and is decrypted here
            // for the form; an empty one stays empty. SaveDistServer encrypts whatever comes back.
            syncSetting.DistServer.WinPwd = string.IsNullOrWhiteSpace(syncSetting.DistServer.WinPwd) ? "" : oServer.DecrpytWinUserPwd(syncSetting.DistServer.WinPwd);
            var subServers = new List<dynamic>();
            // Each subserver row gets the names of its table scope from Scopes, keyed by subserver
            // id. A missing or null entry gives an empty name list.
            foreach (var item in syncSetting.SubServers)
            {
                string subScopeNames = "";
                if (syncSetting.Scopes.ContainsKey(item.SubServerId) && syncSetting.Scopes[item.SubServerId] != null)
                {
                    subScopeNames = syncSetting.Scopes[item.SubServerId].RtNames();
                }

                subServers.Add(new
                {
                    subServerId = item.SubServerId,
                    subServerNo = item.SubServerNo,
                    subServerName = item.SubServerName,
                    subServerScope = subScopeNames
                });
            }
            // Scope key 0 holds the scope shared by all subservers. When it is absent, an empty
            // set is sent.
            var allScope = new ESSubscribeScopes();
            if (syncSetting.Scopes.ContainsKey(0) && syncSetting.Scopes[0] != null)
            {
                allScope = syncSetting.Scopes[0];
            }

            // The reply lists the setting's properties one by one. Schedule is merged with a
            // readable Description only when its Cycle is above 0; otherwise Description is empty.
            var data = new
            {
                syncSetting = new
                {
                    syncSetting.DB,
                    syncSetting.DistServer,
                    syncSetting.DistServerId,
                    syncSetting.DistServers,
                    syncSetting.ExistsInDB,
                    syncSetting.ListenPort,
                    syncSetting.MainServerIp,
                    syncSetting.MainServerPort,
                    Schedule = Util.Mixin(syncSetting.Schedule, new { Description = (int)syncSetting.Schedule.Cycle > 0 ? syncSetting.Schedule.Description() : "" }),
                    syncSetting.Scopes,
                    syncSetting.SubServerName,
                    syncSetting.SubServerNo,
                    syncSetting.SubServers,
                    syncSetting.SyncId,
                    syncSetting.SyncRole,
                    syncSetting.UseSync
                },

                subServers,
                allScope
            };
            return Api(data);
        }

        /// <summary>
        /// 同步开关
        /// </summary>
        /// <returns></returns>
        public ApiResult UserSync()
        {
            // Switches sync on or off and nothing else. The posted object supplies SyncId and
            // UseSync, the stored record is loaded, and only UseSync changes. SyncId 0 or an
            // absent record ends in success with nothing saved.
            ESSyncSetting editSetting = ConvertHelper.ToJsonObj<ESSyncSetting>(Request["postJson"]);
            ESSyncSettingRepo syncRepo = new ESSyncSettingRepo();
            ESSyncSetting syncSetting = new ESSyncSetting();
            syncRepo.Connect(st, "", "");
            if (editSetting.SyncId > 0)
            {
                syncSetting = syncRepo.GetOne(editSetting.SyncId);
                if (syncSetting != null)
                {
                    syncSetting.UseSync = editSetting.UseSync;
                    if (!syncRepo.Save(syncSetting))
                    {
                        return Api(-1, syncRepo.ErrNumber.ToString() + ":" + syncRepo.ErrDescription);
                    }
                }
            }
            return Api();


        }

        /// <summary>
        /// 同步角色
        /// </summary>
        /// <returns></returns>
        public ApiResult ChangeSyncRole()
        {
            // Changing the role replaces the record. Any stored setting for the application's
            // database is deleted, and a new one is saved with sync enabled, the posted schedule
            // starting now with interval 1, and, for role 1, an empty distribution server. No
            // field of the old record except the database name carries over.
            ESSyncSetting editSetting = ConvertHelper.ToJsonObj<ESSyncSetting>(Request["postJson"]);
            var appId = ConvertHelper.ToInt32(Request["AppId"]);
            var newRole = ConvertHelper.ToInt32(Request["SyncRole"]);

            ESApplicationRepo oAppRepo = new ESApplicationRepo();
            oAppRepo.Connect(st, "", "");
            cESApplication oApp = oAppRepo.GetOne(appId);
            ESSyncSettingRepo syncRepo = new ESSyncSettingRepo();
            syncRepo.Connect(st, "", "");
            ESSyncSetting syncSetting = syncRepo.GetOne(oApp.Db);
            if (syncSetting != null)
            {
                if (!syncRepo.Delete(syncSetting.SyncId))
                {
                    return Api(-1, syncRepo.ErrNumber.ToString() + ":" + syncRepo.ErrDescription);
                }
            }
            syncSetting = new ESSyncSetting();
            syncSetting.DB = oApp.Db;
            syncSetting.UseSync = true;//同步设置成功，则启用
            syncSetting.SyncRole = (CESEnum_SyncRole)newRole;
            syncSetting.Schedule = editSetting.Schedule;
            syncSetting.Schedule.StartTime = DateTime.Now;
            syncSetting.Schedule.Interval = 1;
            if (newRole == 1)
            {
                syncSetting.DistServer = new ESDistServer();
            }
            if (!syncRepo.Save(syncSetting))
            {
                return Api(-1, syncRepo.ErrNumber.ToString() + ":" + syncRepo.ErrDescription);
            }
            return Api();


        }

        /// <summary>
        /// 保存分发服务器设置
        /// </summary>
        /// <param name="schedule"></param>
        /// <returns></returns>
        public ApiResult SaveDistServer(ESSchedule schedule = null)
        {
            // Saves the distribution-server settings. The sync service has to reload when its
            // listen port changes, so restartService is true for a changed ListenPort or for a
            // record not yet stored.
            ESSyncSetting editSetting = ConvertHelper.ToJsonObj<ESSyncSetting>(Request["postJson"]);
            ESSyncSettingRepo syncRepo = new ESSyncSettingRepo();
            ESSyncSetting syncSetting = new ESSyncSetting();
            bool restartService = false;
            syncRepo.Connect(st, "", "");
            if (editSetting.SyncId > 0)
            {
                syncSetting = syncRepo.GetOne(editSetting.SyncId);
                restartService = syncSetting.ListenPort != editSetting.ListenPort;
            }
            else
            {
                restartService = true;
            }
            syncSetting.UseSync = editSetting.UseSync;
            syncSetting.SyncRole = editSetting.SyncRole;
            syncSetting.DB = editSetting.DB;
            syncSetting.ListenPort = editSetting.ListenPort;
            var oldDist = syncSetting.DistServer;
            syncSetting.DistServer = editSetting.DistServer;
            // The schedule is normalised before saving. Week days become "0000000" unless the
            // cycle is weekly, months are cleared unless it is monthly, and a single daily run
            // forces interval 1 with unit 0. SaveBakPlan and SaveLogBakPlan apply the same rules.
            if (schedule.Cycle != CESEnum_TimeUnit.Week)
            {
                schedule.Wks = "0000000";
            }
            if (schedule.Cycle != CESEnum_TimeUnit.Month)
            {
                schedule.Months = "";
            }
            if (schedule.TimesOneDay == 1)
            {
                //每天时间点为单次执行，间隔为1，单位为天
                schedule.Interval = 1;
                schedule.ValUnit = 0;
            }
            syncSetting.Schedule = schedule;
            cNFSServer oServer = new cNFSServer();
            // The posted Windows password arrives decrypted, as GetSyncSetting sent it, and is
            // encrypted again before storage.
            syncSetting.DistServer.WinPwd = oServer.EncrpytWinUserPwd(syncSetting.DistServer.WinPwd);
            if (!syncRepo.Save(syncSetting))
            {
                return Api(-1, syncRepo.ErrNumber.ToString() + ":" + syncRepo.ErrDescription);
            }
            // CreateSyncInfo receives the saved setting and the previous distribution server. The
            // record is then reloaded by database name, so the reply reflects what was stored.
            syncRepo.CreateSyncInfo(syncSetting, oldDist);
            syncSetting = syncRepo.GetOne(editSetting.DB);

            //let sys service to refresh config
            if (restartService)
            {
                // The service restart runs on a task, so the reply does not wait for it.
                Task.Factory.StartNew(() =>
                {
                    DorreRen.Public.Service.Restart("ES_Sync_Server");
                });
            }

            return Api(syncSetting);
        }

        /// <summary>
        /// 子服务器注册
        /// </summary>
        /// <returns></returns>
        public ApiResult RegSubServer()
        {
            // Registers this server as a subserver with the main server, or updates an existing
            // registration. Role, switch, main server address and port, subserver name and
            // schedule come from the request, and the schedule starts now with interval 1.
            ESSyncSetting editSetting = ConvertHelper.ToJsonObj<ESSyncSetting>(Request["postJson"]);
            int appId = ConvertHelper.ToInt32(Request["AppId"]);
            ESApplicationRepo oAppRepo = new ESApplicationRepo();
            oAppRepo.Connect(st, "", "");
            cESApplication oApp = oAppRepo.GetOne(appId);

            ESSyncSettingRepo syncRepo = new ESSyncSettingRepo();
            syncRepo.Connect(st, "", "");
            ESSyncSetting syncSetting = syncRepo.GetOne(oApp.Db);
            int syncId = 0;
            if (syncSetting == null)
            {
                syncSetting = new ESSyncSetting();
            }
            else
            {
                syncId = syncSetting.SyncId;
            }
            syncSetting.DB = oApp.Db;
            syncSetting.SyncRole = (CESEnum_SyncRole)ConvertHelper.ToInt32(Request["SyncRole"]);
            syncSetting.UseSync = ConvertHelper.ToBoolean(Request["UseSync"]);
            syncSetting.MainServerIp = ConvertHelper.ToString(Request["mainServerIp"]);//这个是本服务器填写的主服务器地址
            syncSetting.MainServerPort = ConvertHelper.ToInt32(Request["mainServerPort"]);//这个是本服务器填写的主服务器端口
            syncSetting.SubServerName = ConvertHelper.ToString(Request["subServerName"]);//这个是本子服务器的名
            syncSetting.Schedule = editSetting.Schedule;
            syncSetting.Schedule.StartTime = DateTime.Now;
            syncSetting.Schedule.Interval = 1;



            SyncHelper oHelper = new SyncHelper(syncRepo);
            SyncMsg syncMsg = new SyncMsg();
            // A record not yet stored sends RegSubServer. An existing one sends UpdSubServer with
            // its known SubServerNo.
            if (syncId == 0)
            {
                syncMsg.Op = CESEnum_Syncop.RegSubServer;
            }
            else
            {
                syncMsg.Op = CESEnum_Syncop.UpdSubServer;
                syncMsg.SubServerNo = syncSetting.SubServerNo;
            }
            syncMsg.Db = syncSetting.DB;

            syncMsg.SubServerName = syncSetting.SubServerName;

            // The main server's reply comes before anything is stored. A non-empty ErrMsg returns
            // the error and leaves the local record unchanged, and a reply object supplies the
            // distribution server to keep.
            var ret = oHelper.NotifyMainServer(syncSetting.MainServerIp, syncSetting.MainServerPort, syncMsg.ToXml());
            if (!string.IsNullOrWhiteSpace(oHelper.ErrMsg))
            {
                return Api(-1, oHelper.ErrMsg);
            }
            if (ret != null)
            {
                syncSetting.DistServer = ret.DistServer;
            }
            // The record is saved only after the main server accepted the message.
            if (!syncRepo.Save(syncSetting))
            {
                return Api(-1, syncRepo.ErrNumber.ToString() + ":" + syncRepo.ErrDescription);
            }
            return Api();


        }

        /// <summary>
        /// 删除子服务器
        /// </summary>
        /// <returns></returns>
        public ApiResult DelSubServer()
        {
            // The subservers to delete come from the posted list, joined into comma-separated ids
            // such as "4,7". An empty or absent list does nothing and still succeeds.
            string subServerId = ConvertHelper.ToString(Request["subServerId"]);
            ESSyncSettingRepo syncRepo = new ESSyncSettingRepo();
            syncRepo.Connect(st, "", "");
            var subServers = ConvertHelper.ToJsonObj<List<ESSyncSubServer>>(Request["postJson"]);
            if (subServers != null && subServers.Count > 0)
            {
                var ids = string.Join(",", subServers.Select(o => o.SubServerId));
                if (!string.IsNullOrWhiteSpace(ids))
                {
                    syncRepo.DeleteSubServer(ids);
                }
            }
            return Api();


        }

        /// <summary>
        /// 获取指定子服务器同步范围
        /// </summary>
        /// <returns></returns>
        public ApiResult GetSyncScope()
        {
            // Returns the sync setting, with SubServerNo set from the chosen subserver when it is
            // found, together with that subserver's table scope, which is empty when none is
            // stored.
            int appId = ConvertHelper.ToInt32(Request["AppId"]);
            int subServerId = ConvertHelper.ToInt32(Request["SubServerId"]);
            ESApplicationRepo oAppRepo = new ESApplicationRepo();
            oAppRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            cESApplication oApp = oAppRepo.GetOne(appId);

            ESSyncSettingRepo syncRepo = new ESSyncSettingRepo();
            syncRepo.Connect(st, "", "");
            ESSyncSetting syncSetting = syncRepo.GetOne(oApp.Db);
            if (syncSetting == null)
            {
                syncSetting = new ESSyncSetting();
                syncSetting.DB = oApp.Db;
            }
            var curServer = syncSetting.SubServers.Where(o => o.SubServerId == subServerId).FirstOrDefault();
            if (curServer != null)
            {
                syncSetting.SubServerNo = curServer.SubServerNo;
            }
            var rts = new List<dynamic>();
            var subScope = new ESSubscribeScopes();
            if (syncSetting.Scopes.ContainsKey(subServerId) && syncSetting.Scopes[subServerId] != null)
            {
                subScope = syncSetting.Scopes[subServerId];
            }

            return Api(new { syncSetting, subScope });
        }



        /// <summary>
        /// 清除指定子服务器指定表单范围
        /// </summary>
        /// <returns></returns>
        public ApiResult DelTmpScope()
        {
            //选中的要清除的表单范围列表
            var newScopes = ConvertHelper.ToJsonObj<ESSubscribeScopes>(Request["postJson"]);
            // The posted scopes are the ones to remove. An old scope stays only when no posted
            // scope has its SsId, so old SsIds 1, 2 and 3 with 2 posted leave 1 and 3. The
            // remaining set is saved, sync information is rebuilt, and the set is returned.
            int appId = ConvertHelper.ToInt32(Request["AppId"]);
            int subServerId = ConvertHelper.ToInt32(Request["SubServerId"]);

            ESApplicationRepo oAppRepo = new ESApplicationRepo();
            oAppRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            cESApplication oApp = oAppRepo.GetOne(appId);

            ESSyncSettingRepo syncRepo = new ESSyncSettingRepo();
            syncRepo.Connect(st, "", "");
            ESSyncSetting syncSetting = syncRepo.GetOne(oApp.Db);
            //原来选中的表单范围列表
            var oldScopes = new ESSubscribeScopes();
            if (syncSetting.Scopes.ContainsKey(subServerId) && syncSetting.Scopes[subServerId] != null)
            {
                oldScopes = syncSetting.Scopes[subServerId];
            }
            var curScopes = new ESSubscribeScopes();
            foreach (var scope in oldScopes)
            {
                if (newScopes.FirstOrDefault(o => o.SsId == scope.SsId) == null)
                {
                    curScopes.Add(scope);
                }
            }
            syncSetting.Scopes[subServerId] = curScopes;
            if (!syncRepo.Save(syncSetting))
            {
                return Api(-1, syncRepo.ErrNumber.ToString() + ":" + syncRepo.ErrDescription);
            }

            //display、sync定义时是分开的，导致分发后最终结果是一致的，通过此步进行排除
            syncRepo.CreateSyncInfo(syncSetting);

            return Api(new { curScopes });


        }


        /// <summary>
        /// 保存指定子服务器同步范围
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveTmpScope()
        {
            // Updates a subserver's number and table scope. The scope is replaced only when an
            // entry for the subserver already exists: SubAll stores an empty set, otherwise the
            // posted scopes are stored. Without an entry, only the number change is saved.
            ESSubscribeScopes newScopes = ConvertHelper.ToJsonObj<ESSubscribeScopes>(Request["postJson"]);
            int appId = ConvertHelper.ToInt32(Request["AppId"]);
            int subServerId = ConvertHelper.ToInt32(Request["SubServerId"]);
            bool subAll = ConvertHelper.ToBoolean(Request["SubAll"]);
            var subServerNo = ConvertHelper.ToString(Request["SubServerNo"]);
            ESApplicationRepo oAppRepo = new ESApplicationRepo();
            oAppRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            cESApplication oApp = oAppRepo.GetOne(appId);

            ESSyncSettingRepo syncRepo = new ESSyncSettingRepo();
            syncRepo.Connect(st, "", "");
            ESSyncSetting syncSetting = syncRepo.GetOne(oApp.Db);
            var curServer = syncSetting.SubServers.Where(o => o.SubServerId == subServerId).FirstOrDefault();
            if (curServer != null)
            {
                curServer.SubServerNo = subServerNo;
            }

            var oldScopes = new ESSubscribeScopes();
            if (syncSetting.Scopes.ContainsKey(subServerId) && syncSetting.Scopes[subServerId] != null)
            {
                if (subAll)
                {
                    syncSetting.Scopes[subServerId] = new ESSubscribeScopes();
                }
                else
                {
                    syncSetting.Scopes[subServerId] = newScopes;
                }
            }

            if (!syncRepo.Save(syncSetting))
            {
                return Api(-1, syncRepo.ErrNumber.ToString() + ":" + syncRepo.ErrDescription);
            }

            //display、sync定义时是分开的，导致分发后最终结果是一致的，通过此步进行排除
            syncRepo.CreateSyncInfo(syncSetting);

            return Api();
        }


        public ApiResult GetTmpClass()
        {
            int appId = ConvertHelper.ToInt32(Request["AppId"]);
            ESApplicationRepo oAppRepo = new ESApplicationRepo();
            oAppRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            cESApplication oApp = oAppRepo.GetOne(appId);

            ESTmpClassRepo tmpRepo = new ESTmpClassRepo();
            tmpRepo.Connect(thisConn.m_stateForBradeTix, oApp.Db, "");

            // Template classes are read from the application's own database, chosen by AppId. A
            // repository error returns "number:description".
            var classes = tmpRepo.GetAll(0);
            if (tmpRepo.ErrNumber != 0)
            {
                return Api(-1, tmpRepo.ErrNumber.ToString() + ":" + tmpRepo.ErrDescription);
            }
            return Api(classes);
        }

        public ApiResult GetTmpList()
        {
            int appId = ConvertHelper.ToInt32(Request["AppId"]);
            ESApplicationRepo oAppRepo = new ESApplicationRepo();
            oAppRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            cESApplication oApp = oAppRepo.GetOne(appId);

            int cid = ConvertHelper.ToInt32(Request["cid"]);
            int pageId = ConvertHelper.ToInt32(Request["pageId"]);
            // Only table-type templates of class cid are offered, read from the application's
            // database.
            cTmpRepo tmpRepo = new cTmpRepo();
            tmpRepo.Connect(thisConn.m_stateForBradeTix, oApp.Db, "");
            //不支持统计，弹出的选择列表中不包括stat。目前不支持跨库关联select where in (select id from Z) where user.id<>'xx'
            var tmps = tmpRepo.GetAll("", cid, "", true).ToList().Where(o => o.ObjType == CESEnum_objType.Table).ToList();
            return Api(new { tables = tmps });
        }


        /// <summary>
        /// 保存选择的表单范围到设置
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveTmpToScope()
        {
            // Saves the tables picked for a subserver's scope. An empty pick clears an existing
            // scope. Otherwise, with an existing scope, the list is rebuilt in pick order: a table
            // already in scope keeps its stored scope object, a new one gets a Display scope, and
            // tables not picked drop out. For example, existing A and B with B and C picked leave
            // B as stored plus a new C.
            cTmps tmps = ConvertHelper.ToJsonObj<cTmps>(Request["postJson"]);
            int appId = ConvertHelper.ToInt32(Request["AppId"]);
            int syncId = ConvertHelper.ToInt32(Request["SyncId"]);
            int subServerId = ConvertHelper.ToInt32(Request["subServerId"]);
            ESApplicationRepo oAppRepo = new ESApplicationRepo();
            oAppRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            cESApplication oApp = oAppRepo.GetOne(appId);

            ESSyncSettingRepo syncRepo = new ESSyncSettingRepo();
            syncRepo.Connect(st, "", "");
            ESSyncSetting syncSetting = syncRepo.GetOne(oApp.Db);
            ESSubscribeScopes scopes = new ESSubscribeScopes();
            if (tmps.Count == 0)
            {
                if (syncSetting.Scopes.ContainsKey(subServerId) && syncSetting.Scopes[subServerId] != null)
                {
                    syncSetting.Scopes[subServerId] = scopes;
                }

            }
            else
            {
                if (syncSetting.Scopes.ContainsKey(subServerId) && syncSetting.Scopes[subServerId] != null)
                {
                    scopes = syncSetting.Scopes[subServerId];
                    var subScopes = new ESSubscribeScopes();
                    foreach (var tmp in tmps)
                    {
                        var subScope = scopes.FirstOrDefault(o => o.RtId == tmp.RtId);
                        if (subScope == null)
                        {
                            subScopes.Add(new ESSubscribeScope()
                            {
                                RtId = tmp.RtId,

                                SubServerId = subServerId,
                                SyncId = syncId,
                                Direction = CESEnum_SyncDirection.Display
                            });
                        }
                        else
                        {
                            subScopes.Add(subScope);
                        }
                    }
                    syncSetting.Scopes[subServerId] = subScopes;
                }
                else
                {
                    foreach (var tmp in tmps)
                    {
                        scopes.Add(new ESSubscribeScope()
                        {
                            RtId = tmp.RtId,

                            SubServerId = subServerId,
                            SyncId = syncId,
                            Direction = CESEnum_SyncDirection.Display
                        });
                    }
                    // The key may exist with a null value, so it is overwritten rather than added;
                    // adding an existing key would throw.
                    if (syncSetting.Scopes.ContainsKey(subServerId))
                    {
                        syncSetting.Scopes[subServerId] = scopes;
                    }
                    else
                    {
                        syncSetting.Scopes.Add(subServerId, scopes);
                    }

                }
            }
            if (!syncRepo.Save(syncSetting))
            {
                return Api(-1, syncRepo.ErrNumber.ToString() + ":" + syncRepo.ErrDescription);
            }
            return Api();

        }

        /// <summary>
        /// 获取指定表的子表表名列表
        /// </summary>
        /// <returns></returns>
        public ApiResult GetTmpDtNames()
        {
            // Returns the detail-table names of template RtId as a comma list, together with the
            // database they live in.
            string RtId = ConvertHelper.ToString(Request["RtId"]);
            int appId = ConvertHelper.ToInt32(Request["AppId"]);
            ESApplicationRepo oAppRepo = new ESApplicationRepo();
            oAppRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            cESApplication oApp = oAppRepo.GetOne(appId);

            ESRtTableRepo RtRepo = new ESRtTableRepo();
            RtRepo.Connect(thisConn.m_stateForBradeTix, oApp.Db, "");
            var RTTables = RtRepo.GetAll(new CESType_FilterRtTable() { RtId = RtId }, true, false, false, false);
            var dtNames = string.Join(",", RTTables.Select(o => o.Name));
            return Api(new { dtNames = dtNames, dbName = oApp.Db });
        }
        #endregion
        /// <summary>
        /// 管理员进入应用系统
        /// </summary>
        /// <returns></returns>
        public ApiResult AdminEnterApp()
        {
            // Opens an application as its administrator. The shared connection state is switched
            // to the application's database and given user 1, "admin", with every admin and
            // designer flag set and no charged department.
            int appId = ConvertHelper.ToInt32(Request["AppId"]);
            ESApplicationRepo oAppRepo = new ESApplicationRepo();
            oAppRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            cESApplication oApp = oAppRepo.GetOne(appId);

            thisConn.m_stateForBradeTix.db = oApp.Db;//转变了
                                                    //以管理员登录系统
            thisConn.m_stateForBradeTix.loginInfo.userId = 1;
            thisConn.m_stateForBradeTix.loginInfo.userName = "admin";
            thisConn.m_stateForBradeTix.loginInfo.isAdmin = true;
            thisConn.m_stateForBradeTix.loginInfo.isDeptAdmin = true;
            thisConn.m_stateForBradeTix.loginInfo.isProcessAdmin = true;
            thisConn.m_stateForBradeTix.loginInfo.isAuthAdmin = true;
            thisConn.m_stateForBradeTix.loginInfo.isDesigner = true;
            thisConn.m_stateForBradeTix.loginInfo.chargeDeptId = "";//由后继处理添加过来的用户所属的机构ID，属性给这个admin账号

            var clientIp = "";
            // The session is recorded in ESSystem with a fresh GUID token that is valid for four
            // hours. An empty id from BeginOne returns the repository's error.
            CESType_Session tSession = new CESType_Session
            {
                Computer = thisConn.m_stateForBradeTix.dtcHost,
                Ip = Request.GetIp(ref clientIp),
                Db = thisConn.m_stateForBradeTix.db,
                UserId = thisConn.m_stateForBradeTix.loginInfo.userId,
                UserLogin = thisConn.m_stateForBradeTix.loginInfo.userLogin,
                UserName = thisConn.m_stateForBradeTix.loginInfo.userName,
                LoginType = CESEnum_LoginType.Web,//admin的登陆类型是这个
                OpenId = thisConn.m_stateForBradeTix.loginInfo.openId,
                AuthToken = Guid.NewGuid().ToString(),
                AuthTokenExpire = DateTime.Now.AddHours(4),
                ServerName = ""
            };
            ESSessionRepo oSesRepo = new ESSessionRepo();
            oSesRepo.Connect(thisConn.m_stateForBradeTix, "ESSystem", "");//oSesRepo 只认ESSystem
            var sSesId = oSesRepo.BeginOne(tSession);//sSesId中没有esweb账户中的intervm和lastvm

            if (sSesId == "")
            {
                return Api(-1, oSesRepo.ErrDescription);
            }
            // The new session id is set before MakeJWT runs and before the work directory is
            // built. That directory is the chart folder plus this session id, and it is created if
            // absent.
            thisConn.m_stateForBradeTix.loginInfo.sesId = sSesId;
            MakeJWT();
            thisConn.m_stateForBradeTix.loginInfo.workDir = Util.MapPath("~/chart") + @"\" + thisConn.m_stateForBradeTix.loginInfo.sesId;
            if (!Directory.Exists(thisConn.m_stateForBradeTix.loginInfo.workDir))
                Directory.CreateDirectory(thisConn.m_stateForBradeTix.loginInfo.workDir);





            // localDBKey joins session and database with a space, for example "s1 Sales". A fresh
            // local database object is then made from st.
            thisConn.localDBKey = thisConn.SesId + " " + thisConn.m_stateForBradeTix.db;
            thisConn.localDba = EsWeb.Utility.ESWebCore.localDB.NewDB(st);



            //获取选项和部门
            var oUserRepo = new ESUserRepo();
            oUserRepo.Connect(st, "", "");
            // The user's options are loaded for the user id in st. DftRtId takes the option's
            // default template, or "" when there is none.
            thisConn.m_oUserOption = oUserRepo.GetOption(st.loginInfo.userId);
            thisConn.DftRtId = thisConn.m_oUserOption != null ? thisConn.m_oUserOption.DftRtId : "";



            return Api();
        }

        #region 系统设置==服务初始化
        /// <summary>
        /// 系统设置将sqlserver改为达梦后，必须重启ESWeb服务
        /// </summary>
        /// <returns></returns>
        public ApiResult GetServiceInit()
        {
            // Builds the data for the service-initialisation page: installed ODBC drivers grouped
            // by DBMS type, the current server configuration, and local host details.
            var odbcObj = new Dictionary<int, List<string>>();
            var driverList = new DBAgent().GetOdbcDriversLinux();
            Dictionary<string, int> optionbtn = new Dictionary<string, int>();

            Dictionary<string, DBMSTypes> dbmsTypeKeywords = new Dictionary<string, DBMSTypes>
            {
                { "sql server",DBMSTypes.SQLServer },
                { "kingbase",DBMSTypes.KingBase },
                { "dm",DBMSTypes.DaMeng },
                { "postgresql",DBMSTypes.PostgreSQL}

            };



            // A driver goes to the first DBMS whose keyword its name contains, ignoring case; for
            // example, "PostgreSQL Unicode" goes to PostgreSQL. Drivers matching no keyword are
            // left out. The keyword "dm" is short, so any driver name containing those two letters
            // lands in that group.
            foreach (var driver in driverList)
            {
                int dbmsType = -1;
                foreach (var keyword in dbmsTypeKeywords)
                {
                    if (driver.Contains(keyword.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        dbmsType = (int)keyword.Value;
                        break;
                    }
                }

                if (dbmsType != -1)
                {
                    if (!odbcObj.ContainsKey(dbmsType))
                    {
                        odbcObj.Add(dbmsType, new List<string>());
                    }
                    odbcObj[dbmsType].Add(driver);
                }
            }
            var server = new ServerIni();
            server.Read(Util.GetServerIniPath());

            var oRepo = new ESSysSettingRepo();
            oRepo.Connect(st, "", "");

            var manageTool = oRepo.GetDBManageTool();


            // optionalDBDumps maps each of the four DBMS types, as an integer, to its dump program
            // name.
            var optionalDBDumps = dbmsTypeKeywords.Values.Select(t => new { key = t, value = DBHelper.GetDumpexeName(t) }).ToDictionary(t => (int)t.key, t => t.value);



            // When running on the server with no server name in the ini file, the computer name is
            // shown instead. The stored password is replaced by one "*" per character, so 24
            // characters become 24 stars. DbTest and SaveServiceInit read an unchanged mask as
            // "keep the stored password".
            var serverCfg = new
            {
                driverName = server.driverName,
                dbmsType = server.dbmsType,
                server = Global.g_bOnServer && string.IsNullOrEmpty(server.server.Trim()) ? ComputerHelper.GetComputerName() : server.server,
                serverPort = server.port,
                dbServer = server.dbServer,
                dbUid = server.dbUid,
                dbPwd = new string('*', server.dbPwd.Length),
                dbPort = server.dbPort,
                db = server.db,

                manageTool = manageTool
            };
            var data = new
            {
                cfg = serverCfg,

                systemModel = st.isLocal,

                supported = odbcObj,

                optionalDBDumps = optionalDBDumps,

                isLocal = ComputerHelper.IsLocalHost(server.dbServer),

                ipList = ComputerHelper.GetLocalIp(),
            };





            return Api(data);
        }

        /// <summary>
        /// 测试数据库连接
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pwd"></param>
        /// <param name="dbServer"></param>
        /// <param name="dbPort"></param>
        /// <param name="uid"></param>
        /// <param name="dbmsType"></param>
        /// <param name="driverName"></param>
        /// <returns></returns>
        public ApiResult DbTest(string db, string pwd, string dbServer, int dbPort, string uid, DBMSTypes dbmsType, string driverName)
        {
            // Tests a connection with the posted values without saving anything.
            var server = new ServerIni();
            server.Read(Util.GetServerIniPath());
            // A password equal to the mask means the stored one, which is already encrypted. Only
            // a newly typed password goes through EncryPwd.
            pwd = pwd == new string('*', server.dbPwd.Length) ? server.dbPwd : server.EncryPwd(pwd);
            DBAgent xDBAgent = new DBAgent();
            // The test always targets the ESSystem database. SQL Server uses OLEDB and the others
            // use ODBC. The last argument is "postgres" for PostgreSQL and "security" for the
            // rest.
            if (!xDBAgent.CanConnect(dbmsType, dbServer, dbPort, "ESSystem", uid, pwd, true, dbmsType == DBMSTypes.SQLServer ? EnumDriverType.OLEDB : EnumDriverType.ODBC, driverName, "", "", dbmsType == DBMSTypes.PostgreSQL ? "postgres" : "security"))
            {
                return Api(-1, mRm.GetString("R84105") + xDBAgent.ErrDesc);
            }

            // Success is reported as code 0 with a message, not as a bare success result.
            return Api(0, mRm.GetString("R84104"));
        }

        /// <summary>
        /// 保存数据库连接
        /// 改变odbc类型会执行sql文件，改变port则直接重启服务
        /// 更改db时数据库不会还原
        /// 改server、server port需要重启全服务，知会服务刷新ESServer配置文件
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pwd"></param>
        /// <param name="dbServer"></param>
        /// <param name="dbPort"></param>
        /// <param name="uid"></param>
        /// <param name="dbmsType"></param>
        /// <param name="driverName"></param>
        /// <returns></returns>
        public ApiResult SaveServiceInit(string db, string pwd, string dbServer, int dbPort, string uid, DBMSTypes dbmsType, string driverName, string server, int port, string manageTool)
        {
            // Every step is inside one try, so any exception, such as an unreadable ini file,
            // comes back as -1 with its message.
            try
            {
                var oServer = new ServerIni();
                oServer.Read(Util.GetServerIniPath());

                // For the two DBMS types tested here, a remote database server requires a
                // management tool folder that contains the dump program. No folder returns {
                // Removed = true }, and a folder without the program returns { NotFound = true }.
                // Both are successful results that carry a flag for the page.
                if (dbmsType == DBMSTypes.DaMeng || dbmsType == DBMSTypes.KingBase)
                {
                    if (!ComputerHelper.IsLocalHost(dbServer))
                    {
                        if (string.IsNullOrEmpty(manageTool))
                        {
                            return Api(new { Removed = true });
                        }
                        else if (!System.IO.File.Exists(Path.Combine(manageTool, DBHelper.GetDumpexeName(dbmsType))))
                        {
                            return Api(new { NotFound = true });
                        }
                    }

                }

                // Same mask rule as in DbTest.
                pwd = pwd == new string('*', oServer.dbPwd.Length) ? oServer.dbPwd : oServer.EncryPwd(pwd);




                DBAgent xDBAgent = new DBAgent();


                // The new settings are tested before anything is written, so a failed connection
                // leaves the ini file untouched.
                if (!xDBAgent.CanConnect(dbmsType, dbServer, dbPort, "ESSystem", uid, pwd, true, dbmsType == DBMSTypes.SQLServer ? EnumDriverType.OLEDB : EnumDriverType.ODBC, driverName, "", "", dbmsType == DBMSTypes.PostgreSQL ? "postgres" : "security"))
                {
                    return Api(-1, mRm.GetString("R84105") + xDBAgent.ErrDesc);
                }



                // The ini file is rewritten only when some value differs. The rewrite also sets
                // the driver type from the DBMS, copies the password to dbPwd2, clears the
                // connection template, uses GBK encoding for types other than SQL Server, and
                // fixes the main database to "esmasterdb".
                if (
                    oServer.dbmsType != dbmsType
                        || oServer.driverName != driverName
                        || oServer.server != server
                        || oServer.port != port
                        || oServer.db != db
                        || oServer.dbPwd != pwd
                        || oServer.dbServer != dbServer
                        || oServer.dbPort != dbPort || oServer.dbUid != uid
                    )
                {
                    //此方法涉及到sql中不存在ESMasterDB的情形
                    oServer.dbmsType = dbmsType;
                    oServer.driverName = driverName;

                    oServer.driverType = dbmsType == DBMSTypes.SQLServer ? EnumDriverType.OLEDB : EnumDriverType.ODBC;
                    oServer.server = server;
                    oServer.port = port;
                    oServer.db = db;
                    oServer.dbPwd = pwd;
                    oServer.dbPwd2 = pwd;
                    oServer.dbServer = dbServer;
                    oServer.dbPort = dbPort;
                    oServer.dbUid = uid;
                    oServer.connStrTemplate = "";
                    oServer.encoding = dbmsType == DBMSTypes.SQLServer ? "" : "GBK";
                    oServer.mainDatabase = "ESMasterDB".ToLower();
                    oServer.Write(Util.GetServerIniPath());
                }


                //由于数据库不同了，服务需要重启，从而释放所有的连接
                StateManager.GetStaticConn();
                // The static connection is fetched again and cached SQL Server connections are
                // cleared, so later work uses the new settings. Whether the database server is
                // local is then recomputed.
                new cDBAccessorCreator().ClearSqlServerConns();

                Global.g_bOnDBServer = ComputerHelper.IsLocalHost(oServer.dbServer);

                // The management tool folder is saved through the static connection. The services
                // then restart in order: ES_Server first, then ESWeb.
                var oSetRepo = new ESSysSettingRepo();
                oSetRepo.Connect(StateManager.StaticConn, "", "");
                oSetRepo.SetManageTool(manageTool);

                DorreRen.Public.Service.Restart("ES_Server");
                DorreRen.Public.Service.Restart("ESWeb");
            }
            catch (Exception e)
            {
                return Api(-1, e.Message);
            }


            return Api();
        }
        #endregion


        #region 系统设置==服务
        /// <summary>
        /// 获取系统服务状态
        /// </summary>
        /// <returns></returns>
        public ApiResult GetStatus()
        {
            // Reports service states as a name-to-boolean map. A key is added only when its
            // service exists, and for the SMS, mail, network-disk and AI groups only when feature
            // is above 0. A missing key therefore means not installed or not enabled by feature,
            // rather than stopped.
            var setting = new ESSysSettingRepo();
            setting.Connect(st, "", "");
            if (setting.GetOption(false) == null)
            {
                EchoError(setting);
            }


            var servers = new string[5] { "", "", "", "", "" };//system,nfs,sms,im
            Dictionary<string, bool> data = new Dictionary<string, bool>();
            data.Add("sys", DorreRen.Public.Service.CheckServiceRunning("ES_Server"));

            if (st.loginInfo.feature > 0) //sms
            {
                var oSmsRepo = new RenteRelSettingRepo();
                oSmsRepo.Connect(st, "", "");
                var oSmsSetting = oSmsRepo.GetOne();
                // The *_enable keys report whether a feature is switched on in settings,
                // separately from whether its service runs.
                data.Add("sms", DorreRen.Public.Service.CheckServiceRunning("ES_SMCServer"));
                data.Add("sms_enable", oSmsSetting.IfUse);//短信设置启用
                var oSmtpSetting = setting.GetSmtp();
                data.Add("smtp_enable", oSmtpSetting.UseSmtp);//Smtp设置使用



                //nfs
                if (DorreRen.Public.Service.CheckServiceExists("ES_NFS_Server"))
                {
                    data.Add("nfs", DorreRen.Public.Service.CheckServiceRunning("ES_NFS_Server"));
                }
            }

            if (DorreRen.Public.Service.CheckServiceExists("ES_Im_Server"))//im
            {
                data.Add("im", DorreRen.Public.Service.CheckServiceRunning("ES_Im_Server"));

                //im
                var oImSetting = setting.GetIm();
                data.Add("im_enable", oImSetting.UseIm);//Im设置使用
            }


            if (DorreRen.Public.Service.CheckServiceExists("ES_ShareDoc_Server"))//sharedoc
            {
                data.Add("sharedoc", DorreRen.Public.Service.CheckServiceRunning("ES_ShareDoc_Server"));

                var oShareDocSetting = setting.GetShareDocSetting();
                data.Add("sharedoc_enable", oShareDocSetting.UseShareDoc);//ShareDoc设置使用
            }

            if (st.loginInfo.feature > 0
                &&
                    DorreRen.Public.Service.CheckServiceExists("ES_AIServer")
                    && DorreRen.Public.Service.CheckServiceExists("ES_AIMsgServer")
                    && DorreRen.Public.Service.CheckServiceExists("ES_nginx")
                )//AI
            {
                // "ai" is true only when all three AI services are running.
                data.Add("ai", DorreRen.Public.Service.CheckServiceRunning("ES_AIServer")
                    && DorreRen.Public.Service.CheckServiceRunning("ES_AIMsgServer")
                    && DorreRen.Public.Service.CheckServiceRunning("ES_nginx"));

                //Ai
                var oAiSetting = setting.GetAiSetting();
                data.Add("ai_enable", oAiSetting.UseAi);//Ai设置使用
            }
            if (DorreRen.Public.Service.CheckServiceExists("ESWeb"))//ESWeb
            {
                data.Add("esweb", DorreRen.Public.Service.CheckServiceRunning("ESWeb"));
            }
            if (DorreRen.Public.Service.CheckServiceExists("ESBI"))//ESBI
            {
                data.Add("esbi", DorreRen.Public.Service.CheckServiceRunning("ESBI"));
            }

            return Api(new { status = data });
        }

        /// <summary>
        /// 启动、停止或重启指定的系统服务
        /// </summary>
        /// <returns></returns>
        public ApiResult CtlService(string prop, string cmd)
        {
            // cmd must be "start", "stop" or "restart". Any other value runs nothing for every
            // service and still returns success.
            Action<string> ctl = (service) =>
            {
                if (cmd == "start")
                {
                    DorreRen.Public.Service.Start(service);
                }
                else if(cmd=="stop"){
                    DorreRen.Public.Service.Stop(service);
                }else if (cmd=="restart")
                {
                    DorreRen.Public.Service.Restart(service);
                }
            };

            // "sys" covers ES_Server and ES_Sync_Server, plus the IM service when IM is enabled in
            // settings. An unknown prop does nothing and still succeeds.
            if (prop == "sys")
            {
                ctl("ES_Server");
                ctl("ES_Sync_Server");

                var setting = new ESSysSettingRepo();
                setting.Connect(st, "", "");
                if (setting.GetIm().UseIm)
                {
                    ctl("ES_Im_Server");
                }
            }
            else if (prop == "sms")
            {
                ctl("ES_SMCServer");
            }
            else if (prop == "nfs")
            {
                ctl("ES_NFS_Server");
            }
            else if (prop == "im")
            {
                ctl("ES_Im_Server");
            }
            else if (prop == "sharedoc")
            {
                ctl("ES_ShareDoc_Server");
            }
            else if (prop == "ai")
            {
                ctl("ES_AIServer");
                ctl("ES_AIMsgServer");
                ctl("ES_nginx");
            }
            else if (prop == "esweb")
            {
                ctl("ESWeb");
            }
            else if (prop == "esbi")
            {
                ctl("ESBI");
            }
            return Api();
        }

        /// <summary>
        /// 获取系统服务日志
        /// </summary>
        /// <param name="prop"></param>
        /// <returns></returns>
        public ApiResult GetServiceLog(string prop)
        {
            // Log files are read as UTF-8 from the folder that holds the server ini file. A
            // missing file throws.
            Func<string, string> ReadLog = (name) =>
                {
                    string fileName = Path.Combine(Path.GetDirectoryName(Util.GetServerIniPath()), name);
                    string content = "";
                    using (TextReader reader = new StreamReader(fileName, Encoding.UTF8))
                    {
                        content = reader.ReadToEnd();
                        reader.Close();
                    }
                    return content;
                };

            var logFile = "";
            // Only sys, sms, nfs, im, sharedoc and ai have log files. Any other prop, including
            // esweb and esbi, returns an empty success.
            if (prop == "sys")
            {
                logFile = "ES_Server.log";

            }
            else if (prop == "sms")
            {
                logFile = "ES_SMCServer.log";
            }
            else if (prop == "nfs")
            {
                logFile = "NFS_Service.log";
            }
            else if (prop == "im")
            {
                logFile = "ES_Im_Server.log";
            }
            else if (prop == "sharedoc")
            {
                logFile = "ES_ShareDoc.log";

            }
            else if (prop == "ai")
            {
                logFile = Path.Combine("ais","logs","app.log");
            }

            if (string.IsNullOrEmpty(logFile))
            {
                return Api();
            }
            var data = new
            {
                logName = logFile,
                content = ReadLog(logFile)
            };
            return Api(data);
        }
        #endregion

        /// <summary>
        /// 获取某些用户超时免退出的数据
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public ApiResult GetTimeOutExceptionUsers(List<TimeOutExceptionUsersParam> list)
        {
            // Returns one row per application plus a leading global address book row with AppId 0
            // on ESSystem. Each row carries the timeout-exempt user ids posted for it and the
            // matching user names.
            var repo = new ESApplicationRepo();
            repo.Connect(st, "", "");
            var apps = repo.GetAll();
            if (apps == null)
            {
                EchoError(repo);
            }
            cESApplication global = new cESApplication();
            global.AppId = 0;
            global.AppName = Util.GetString(mRm, "R80872", "全局通讯录");
            global.Db = "ESSystem";
            apps.Insert(0, global);
            // A null list is treated as empty, so every row comes back with blank ids and names.
            if (list == null)
            {
                list = new List<TimeOutExceptionUsersParam>();
            }

            var data = new List<dynamic>();
            foreach (cESApplication app in apps)
            {
                var userIds = "";
                var userNames = "";
                var exUserItem = list.FirstOrDefault(o => o.AppId == app.AppId);
                if (exUserItem != null)
                {
                    userIds = exUserItem.UserIds;
                    userNames = GetUserNamesByIds(app.Db, userIds);
                }
                data.Add(new { appId = app.AppId, appName = app.AppName, db = app.Db, userIds = userIds, userNames = userNames });
            }
            return Api(data);
        }

        private string GetUserNamesByIds(string db, string inUserIds)
        {
            // Resolves a comma list of user ids to names within one database; an empty list
            // returns "". A null result or an error code throws with the repository's description.
            if (string.IsNullOrEmpty(inUserIds))
            {
                return "";
            }
            var oUserRepo = new ESUserRepo();
            oUserRepo.Connect(st, db, "");
            ESUsers oUsers = oUserRepo.GetList("", 0, -1, "", false, inUserIds);
            if (oUsers == null)
            {
                throw new Exception(oUserRepo.ErrDescription);
            }
            if (oUserRepo.ErrNumber != 0)
            {
                throw new Exception(oUserRepo.ErrDescription);
            }
            var userNames = "";
            foreach (var com in oUsers)
            {
                Pubfunc.f_appItemToList(com.Name, ref userNames);
            }
            return userNames;
        }

        #region 系统设置==选项
        /// <summary>
        /// 获取系统选项
        /// </summary>
        /// <returns></returns>
        public ApiResult GetSysOpt()
        {
            // Collects the system options, the application list, and each application's DirectSql
            // flag, read from that application's own home settings and keyed by database name.
            var repo = new ESSysSettingRepo();
            repo.Connect(st, "", "");
            var settings = repo.GetOption(false);
            if (settings == null)
            {
                EchoError(repo);
            }

            var appRepo = new ESApplicationRepo();
            appRepo.Connect(st, "", "");
            var apps = appRepo.GetList("");
            if (apps == null)
            {
                EchoError(appRepo);
            }


            var directSqlOpt = new Dictionary<string, bool>();
            foreach (var app in apps)
            {
                var appHomeRepo = new ESHomeRepo();
                appHomeRepo.Connect(st, app.Db, "");
                var appHome = appHomeRepo.GetOne(true);
                if (appHome == null)
                {
                    EchoError(appHomeRepo);
                }
                directSqlOpt.Add(app.Db, appHome.DirectSql);
            }
            // Only name and database of each application are sent, as the choices for the
            // consolidated-account target.
            var appConsolidatedAccount = apps.Select(t => new { appName = t.AppName, alias = t.Db });

            // Timeout exceptions are stored as XML and parsed back into a list for the reply.
            var data = new
            {
                settings = new
                {
                    timeOut = settings.TimeOut,
                    savePwdAllowed = settings.SavePwdAllowed,
                    showAutoLogin = settings.ShowAutoLogin,
                    regUserEnabled = settings.RegUserEnabled,
                    regEmailRequired = settings.RegEmailRequired,
                    regEmailNotify = settings.RegEmailNotify,
                    adminCantViewLog = settings.AdminCantViewLog,
                    adminCantDelLog = settings.AdminCantDelLog,
                    consolidatedAccount = settings.ConsolidatedAccount,
                    maintainUser = settings.MaintainUser
                },

                apps = appConsolidatedAccount,

                timeOutExceptionUsers = TimeOutExceptionUsersParam.FromXml(settings.TimeOutExceptionUsers),

                directSqlOpt = directSqlOpt
            };
            return Api(data);
        }

        /// <summary>
        /// 保存系统选项
        /// </summary>
        /// <param name="timeOut"></param>
        /// <param name="savePwdAllowed"></param>
        /// <param name="showAutoLogin"></param>
        /// <param name="regUserEnabled"></param>
        /// <param name="regEmailRequired"></param>
        /// <param name="regEmailNotify"></param>
        /// <param name="adminCantViewLog"></param>
        /// <param name="adminCantDelLog"></param>
        /// <param name="consolidatedAccount"></param>
        /// <param name="consolidatedAccountDb">与合并的数据库名</param>
        /// <param name="timeOutExceptionUsers"></param>
        /// <param name="directSql"></param>
        /// <returns></returns>
        public ApiResult SaveSysOpt(int timeOut, bool savePwdAllowed, bool showAutoLogin, bool regUserEnabled, bool regEmailRequired, bool regEmailNotify, bool adminCantViewLog, bool adminCantDelLog, bool consolidatedAccount, string consolidatedAccountDb, List<TimeOutExceptionUsersParam> timeOutExceptionUsers, [Bind(Prefix = "directSql")] Dictionary<string, bool> directSql)
        {
            var repo = new ESSysSettingRepo();
            repo.Connect(st, "", "");
            var setting = repo.GetOption(false);
            if (setting == null)
            {
                EchoError(repo);
            }

            // bTimeOutChg keeps the old timeout value for the comparison after saving.
            var bTimeOutChg = setting.TimeOut;
            setting.TimeOut = timeOut;

            // A timeout of 0 clears the exempt users, since there is no timeout to be exempt from.
            // Otherwise the posted list is stored as XML.
            if (setting.TimeOut == 0)
            {
                setting.TimeOutExceptionUsers = "";
            }
            else
            {
                setting.TimeOutExceptionUsers = TimeOutExceptionUsersParam.ToXml(timeOutExceptionUsers);
            }

            setting.SavePwdAllowed = savePwdAllowed;
            setting.ShowAutoLogin = showAutoLogin;
            // Registration and consolidated accounts depend on MaintainUser: with MaintainUser
            // false, regUserEnabled true is still stored as false.
            setting.RegUserEnabled = setting.MaintainUser && regUserEnabled;
            setting.RegEmailRequired = regEmailRequired;
            setting.RegEmailNotify = regEmailNotify;
            setting.AdminCantViewLog = adminCantViewLog;
            setting.AdminCantDelLog = adminCantDelLog;
            setting.ConsolidatedAccount = setting.MaintainUser && consolidatedAccount;

            if (!repo.SetOption(setting))
            {
                EchoError(repo);
            }

            // Other processes are told to refresh system settings only when the timeout actually
            // changed.
            if (bTimeOutChg != setting.TimeOut)
            {
                Util.SendESMsg(st, CESEnum_IMesop.RefreshSysSet);
            }
            // When consolidated accounts are on, users are synced at once to the chosen database.
            // Failures are swallowed inside ConsolidatedAccount.
            if (setting.MaintainUser && consolidatedAccount)
            {

                ConsolidatedAccount(consolidatedAccountDb);

            }
            // Each application's DirectSql flag is saved to its own database only when it differs
            // from the stored value.
            foreach (var key in directSql.Keys)
            {
                var appHomeRepo = new ESHomeRepo();
                appHomeRepo.Connect(st, key, "");
                var appHome = appHomeRepo.GetOne(true);
                if (appHome == null)
                {
                    EchoError(appHomeRepo);
                }
                if (appHome.DirectSql != directSql[key])
                {
                    appHome.DirectSql = directSql[key];
                    if (!appHomeRepo.Save(appHome))
                    {
                        EchoError(appHomeRepo);
                    }
                }
            }

            return Api();
        }

        /// <summary>
        /// 获取各操作时间间隔选项
        /// </summary>
        /// <returns></returns>
        public ApiResult GetOpInterval()
        {
            var os = new ESSysSettingRepo();
            os.Connect(st, "", "");
            // Without feature, the intervals for task records, automatic tasks and automatic sync
            // are hidden. feature itself is returned too.
            var ret = os.GetSysOpInteval();
            if (os.ErrNumber != 0)
            {
                EchoError(os);
            }
            var di = ret.Where(t =>
                st.loginInfo.feature > 0
                || (t.Key != CESEnum_SysOpInterval.GetTaskRecord
                && t.Key != CESEnum_SysOpInterval.AutoTask
                && t.Key != CESEnum_SysOpInterval.SyncAuto));
            var data = new
            {
                intervalOption = di,
                feature = st.loginInfo.feature
            };
            return Api(data);
        }

        /// <summary>
        /// 保存各操作时间间隔选项
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public ApiResult SaveOpInterval(Dictionary<int, int> list)
        {
            var os = new ESSysSettingRepo();
            os.Connect(st, "", "");
            if (!os.SaveSysOpInteval(list))
            {
                EchoError(os);
            }
            // After the intervals are saved, other processes are told to refresh system settings.
            Util.SendESMsg(st, CESEnum_IMesop.RefreshSysSet);
            return Api();
        }
        #endregion

        #region 系统设置==短信
        public ApiResult GetSmsSetting()
        {
            var repo = new RenteRelSettingRepo();
            repo.Connect(st, "", "");
            var opt = repo.GetOne();
            if (opt == null)
            {
                EchoError(repo);
            }

            Dictionary<string, string> platformInfoData = null;

            // PlatformInfo is stored as one root element whose attributes are the key-value pairs.
            // Here they are unpacked into a dictionary, which stays null when nothing is stored.
            if (!string.IsNullOrEmpty(opt.PlatformInfo))
            {
                platformInfoData = new Dictionary<string, string>();
                var xdPlatformInfo = new XmlDocument();
                xdPlatformInfo.LoadXml(opt.PlatformInfo);
                foreach (XmlAttribute item in (xdPlatformInfo.SelectSingleNode("root") as XmlElement).Attributes)
                {
                    platformInfoData.Add(item.Name, item.Value);
                }
            }

            var data = new
            {
                ifUse = opt.IfUse,
                smsSenderType = opt.SmsSenderType,

                sendSmsToUrl = opt.SendSmsToUrl,
                encodeUrl = opt.EncodeUrl,
                successFlag = opt.SuccessFlag,
                platformInfo = platformInfoData,


                regionCode = opt.RegionCode,
                commPort = opt.CommPort,
                modemType = opt.ModemType,
                settings = opt.Settings,
                handShaking = opt.HandShaking,
                smsCCode = opt.SmsCCode,


                keepTime = opt.KeepTime,
                keepTimeUnit = opt.KeepTimeUnit,
                maxNum = opt.MaxNum,
                timeSpace = opt.TimeSpace,

                smsLogin = opt.SmsLogin
            };
            return Api(data);
        }

        public ApiResult SaveSmsSetting(bool ifUse = false, int smsSenderType = 1, string sendSmsToUrl = "", bool encodeUrl = false, string successFlag = "", [Bind(Prefix = "platformInfo")] Dictionary<string, string> platformInfo = null, CESEnum_ModemType modemType = CESEnum_ModemType.Siemens, string smsCCode = "", int commPort = 0, string settings = "9600,N,8,1", int handShaking = 0, string regionCode = "", int keepTime = 0, int keepTimeUnit = 0, int maxNum = 0, int timeSpace = 0, bool smsLogin = false)
        {
            var repo = new RenteRelSettingRepo();
            repo.Connect(st, "", "");
            var opt = repo.GetOne();
            opt.IfUse = ifUse;
            opt.SmsSenderType = smsSenderType;
            // Sender type 1 is the HTTP platform and saves only its own fields. Any other type is
            // the modem, which saves modem fields with MaxLen 70. Fields of the type not chosen
            // keep their stored values.
            if (opt.SmsSenderType == 1)
            {
                opt.SendSmsToUrl = sendSmsToUrl;
                opt.SuccessFlag = successFlag;
                opt.EncodeUrl = encodeUrl;
                opt.PlatformInfo = ToPlatformInfoXml(platformInfo);
            }
            else
            {
                opt.ModemType = modemType;
                opt.SmsCCode = smsCCode;
                opt.CommPort = commPort;
                opt.Settings = settings;
                opt.HandShaking = handShaking;
                opt.RegionCode = regionCode;
                opt.MaxLen = 70;
            }
            opt.KeepTime = keepTime;
            opt.KeepTimeUnit = keepTimeUnit;
            opt.MaxNum = maxNum;
            opt.TimeSpace = timeSpace;
            opt.SmsLogin = smsLogin;
            if (!repo.Save(opt))
            {
                EchoError(repo);
            }


            return Api();
        }

        /// <summary>
        /// Packs key-value pairs as attributes of one root element, so {user: a, sign: b} becomes
        /// &lt;root user="a" sign="b" /&gt;. Null or empty input gives "". Keys must be valid XML
        /// names, or SetAttribute throws.
        /// </summary>
        string ToPlatformInfoXml(Dictionary<string, string> platformInfo)
        {
            if (platformInfo == null || platformInfo.Count == 0)
            {
                return "";
            }

            var doc = new XmlDocument();
            var root = doc.CreateElement("root");
            doc.AppendChild(root);
            foreach (var key in platformInfo.Keys)
            {
                root.SetAttribute(key, platformInfo[key]);
            }

            return root.OuterXml;
        }

        /// <summary>
        /// 测试短信
        /// </summary>
        /// <param name="smsSenderType"></param>
        /// <param name="sendSmsToUrl"></param>
        /// <param name="encodeUrl"></param>
        /// <param name="successFlag"></param>
        /// <param name="platformInfo"></param>
        /// <param name="mobile"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public ApiResult TestSmsPlatform(int smsSenderType = 1, string sendSmsToUrl = "", bool encodeUrl = false, string successFlag = "", [Bind(Prefix = "platformInfo")] Dictionary<string, string> platformInfo = null, string mobile = "", string content = "")
        {
            // Sends one message using the posted settings without saving them, so they can be
            // tried first.
            var httpSender = new RenteRelHttpSender();
            httpSender.SendSmsToUrl = sendSmsToUrl;
            httpSender.SuccessFlag = successFlag;
            httpSender.EncodeUrl = encodeUrl;
            httpSender.PlatformInfo = ToPlatformInfoXml(platformInfo);
            if (!httpSender.SendOneMsg(mobile, content))
            {
                EchoError(httpSender);
            }
            return Api();
        }

        public ApiResult TestSmsModem(CESEnum_ModemType modemType = CESEnum_ModemType.Siemens, string smsCCode = "", int commPort = 0, string settings = "9600,N,8,1", int handShaking = 0, string regionCode = "", bool send = false, string mobile = "", string content = "", bool recv = false)
        {
            var modem = new RenteRel.RenteRel();
            try
            {
                // The modem test refuses with -41326 while ES_SMCServer is running.
                if (DorreRen.Public.Service.CheckServiceRunning("ES_SMCServer"))
                {
                    return Api(-41326, mRm.GetString("R84138"));
                }
                modem.ModemType = (RenteRel.CESEnum_ModemType)modemType;
                modem.SMSCCode = smsCCode;
                modem.CommPort = commPort;
                modem.Settings = settings;
                modem.Handshaking = handShaking;
                modem.RegionCode = regionCode;
                modem.MaxLen = 70;
                // Init opens the modem with the posted settings. Sending and receiving are each
                // optional, and received messages come back in msgs, which stays empty when recv
                // is false.
                if (!modem.Init())
                {
                    return Api(-1, modem.ErrNumber.ToString() + "：" + modem.ErrDesc);
                }
                if (send)
                {
                    if (!modem.SendMsgToCom(mobile, content))
                    {
                        return Api(-1, modem.ErrNumber.ToString() + "：" + modem.ErrDesc);
                    }
                }

                var msgs = "";
                if (recv)
                {
                    if (!modem.RecvMsg(ref msgs))
                    {
                        return Api(-1, modem.ErrNumber.ToString() + "：" + modem.ErrDesc);
                    }
                }
                modem.Terminate();
                return Api(new { msgs });
            }
            catch (Exception e)
            {
                return Api(-1, e.Message + "：" + e.Source);
            }
        }
        #endregion

        #region 系统设置==邮箱
        public ApiResult GetMailSetting()
        {
            var repo = new ESSysSettingRepo();
            repo.Connect(st, "", "");
            var opt = repo.GetSmtp();
            if (opt == null)
            {
                EchoError(repo);
            }

            var data = new
            {
                smtpSetting = opt
            };
            return Api(data);
        }

        /// <summary>
        /// 保存邮箱
        /// </summary>
        /// <param name="smtpServer"></param>
        /// <param name="smtpPort"></param>
        /// <param name="emailAccount"></param>
        /// <param name="emailAddress"></param>
        /// <param name="emailPassword"></param>
        /// <param name="nickName"></param>
        /// <param name="smtpAuth"></param>
        /// <param name="useSSL"></param>
        /// <returns></returns>
        public ApiResult SaveMailSetting(string smtpServer, int smtpPort, string emailAccount, string emailAddress, string emailPassword, string nickName, int smtpAuth, bool useSSL, int smtpMaxNum = 0)
        {
            // The mail settings are tested with a live connection first, and nothing is saved when
            // the test fails.
            var opt = new ESSmtpSetting();
            opt.SmtpServer = smtpServer;
            opt.SmtpPort = smtpPort;
            opt.EmailAccount = emailAccount;
            opt.EmailPassword = emailPassword;
            opt.EmailAddress = emailAddress;
            opt.NickName = nickName;
            opt.SmtpAuth = smtpAuth;
            opt.UseSSL = useSSL;
            opt.SmtpMaxNum = smtpMaxNum;
            var msg = "";
            try
            {
                if (!MailTestConnect(opt, ref msg))
                {
                    return Api(-1, msg);
                }

                var repo = new ESSysSettingRepo();
                repo.Connect(st, "", "");
                opt.UseSmtp = repo.GetSmtp().UseSmtp; // the mail switch is saved with the settings, as they stand
                if (!repo.SetSmtp(opt))
                {
                    EchoError(repo);
                }
                //smtp_max_num修改需要重启es_server
                DorreRen.Public.Service.Restart("ES_Server");
            }
            catch (Exception e)
            {
                return Api(-1, e.Message);
            }

            return Api();
        }


        /// <summary>
        /// On failure, the text is the repository's description prefixed with "test-fail:".
        /// </summary>
        bool MailTestConnect(ESSmtpSetting smtp, ref string errMsg)
        {
            var repo = new ESMailQ();
            repo.Connect(st, "", "");
            if (!repo.TestConnect(smtp))
            {
                errMsg = "test-fail:" + repo.ErrDescription;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only tests the connection: SmtpMaxNum is not set and nothing is saved.
        /// </summary>
        public ApiResult MailTest(string smtpServer, int smtpPort, string emailAccount, string emailAddress, string emailPassword, string nickName, int smtpAuth, bool useSSL)
        {
            var opt = new ESSmtpSetting();
            opt.SmtpServer = smtpServer;
            opt.SmtpPort = smtpPort;
            opt.EmailAccount = emailAccount;
            opt.EmailPassword = emailPassword;
            opt.EmailAddress = emailAddress;
            opt.NickName = nickName;
            opt.SmtpAuth = smtpAuth;
            opt.UseSSL = useSSL;
            var msg = "";
            if (!MailTestConnect(opt, ref msg))
            {
                return Api(-1, msg);
            }
            return Api();
        }
        #endregion

        #region 系统设置==NFS
        public ApiResult GetNfsSetting()
        {
            // Network-disk service settings are read from and written to NFSServer.ini, not the
            // database.
            var item = new NFSServerIni();
            item.Read(ServerIni._GetIniFile("NFSServer.ini"));
            var data = new
            {
                cmdPort = item.CmdPort,
                dataPort = item.DataPort,
                esServerFixed = item.EsServerFixed,
                fixedEsServerIP = item.FixedEsServerIP,
                fixedEsServerPort = item.FixedEsServerPort,
                safeEsServerList = item.SafeEsServerList,
                useWindowsAuthentication = item.UseWindowsAuthentication,
                ipTransList = item.IpTransList
            };
            return Api(data);
        }

        public ApiResult SaveNfsSetting(int cmdPort, int dataPort, bool esServerFixed, string fixedEsServerIP, string safeEsServerList, bool useWindowsAuthentication, string ipTransList)
        {
            var item = new NFSServerIni()
            {
                CmdPort = cmdPort,
                DataPort = dataPort,
                EsServerFixed = esServerFixed,
                FixedEsServerIP = fixedEsServerIP,
                SafeEsServerList = safeEsServerList,
                UseWindowsAuthentication = useWindowsAuthentication,
                IpTransList = ipTransList
            };
            // The ini file is written from a new object holding only the posted fields.
            item.Write(ServerIni._GetIniFile("NFSServer.ini"));

            return Api();
        }
        #endregion

        #region 系统设置==Im
        public ApiResult GetImSetting()
        {
            var setting = new ESSysSettingRepo();
            setting.Connect(st, "", "");
            var opt = setting.GetIm();
            if (opt == null)
            {
                EchoError(setting);
            }
            // The four IM target flags are decoded from imTargetEnable in the ini file.
            // remainingMsgAction is true when the ini value is 1.
            var data = Util.Mixin(opt, new
            {
                client = Pubfunc.CheckImTargetEnable(Global.g_oIni.imTargetEnable, CESEnum_ImQTargetEnable.Client),
                wx = Pubfunc.CheckImTargetEnable(Global.g_oIni.imTargetEnable, CESEnum_ImQTargetEnable.WxWork),
                ding = Pubfunc.CheckImTargetEnable(Global.g_oIni.imTargetEnable, CESEnum_ImQTargetEnable.DingTalk),
                fs = Pubfunc.CheckImTargetEnable(Global.g_oIni.imTargetEnable, CESEnum_ImQTargetEnable.FeiShu),

                remainingMsgAction = Global.g_oIni.imRemainingAction == 1
            });

            return Api(new { smtpSetting = data });
        }

        public ApiResult SaveImSetting(bool useIm, int imListenPort, string imConnIpPort, bool enableETalk, bool imScreenShot, bool imFileSend, bool client, bool wx, bool ding, bool fs, bool remainingMsgAction)
        {
            var setting = new ESImSetting
            {
                UseIm = useIm,
                ImListenPort = imListenPort,
                ImConnIpPort = imConnIpPort,
                EnableETalk = enableETalk,
                ImScreenShot = imScreenShot,
                ImFileSend = imFileSend
            };
            var repo = new ESSysSettingRepo();
            repo.Connect(st, "", "");
            if (!repo.SetIm(setting))
            {
                EchoError(repo);
            }

            // The targets are packed as a sum of flags. No target gives -1, all four give 0, and
            // any other mix gives the plain sum, so 0 and -1 are the special codes for all and
            // none.
            var client2IMQ = 0;
            if (client)
            {
                client2IMQ += (int)CESEnum_ImQTargetEnable.Client;
            }
            if (wx)
            {
                client2IMQ += (int)CESEnum_ImQTargetEnable.WxWork;
            }
            if (ding)
            {
                client2IMQ += (int)CESEnum_ImQTargetEnable.DingTalk;
            }
            if (fs)
            {
                client2IMQ += (int)CESEnum_ImQTargetEnable.FeiShu;
            }
            if (client2IMQ == 0)
            {
                client2IMQ = -1;
            }

            if (client && wx && ding && fs)
            {
                client2IMQ = 0;
            }

            // The ini file is written only when the value changed, and the in-memory copy is
            // updated with it.
            if (Global.g_oIni.imTargetEnable != client2IMQ)
            {
                Global.g_oIni.imTargetEnable = client2IMQ;
                Global.g_oIni.IniWrite("IM", "IMTARGETENABLE", client2IMQ.ToString());
            }

            var remainingimmsgaction = remainingMsgAction ? 1 : 0;
            if (Global.g_oIni.imRemainingAction != remainingimmsgaction)
            {
                Global.g_oIni.imRemainingAction = remainingimmsgaction;
                Global.g_oIni.IniWrite("IM", "REMAININGACTION", Global.g_oIni.imRemainingAction.ToString());
            }
            // Turning IM off stops its service. Turning it on restarts the service so the new
            // settings load.
            if (!useIm)
            {
                DorreRen.Public.Service.Stop("ES_Im_Server");
            }
            else
            {
                DorreRen.Public.Service.Restart("ES_Im_Server");
            }
            return Api();
        }
        #endregion

        #region 系统设置==文档分享
        public ApiResult GetShareDocSetting()
        {
            var setting = new ESSysSettingRepo();
            setting.Connect(st, "", "");
            var opt = setting.GetShareDocSetting();
            if (opt == null)
            {
                EchoError(setting);
            }
            // The setting is returned under the key smtpSetting, the same key the mail and IM
            // readers use.
            return Api(new { smtpSetting = opt });
        }

        public ApiResult SaveShareDocSetting(bool useShareDoc, int shareDocSvrListenPort, string shareDocSvrIpPort, bool shareDocUseSSL, int shareDocSvrSSLPort, string shareDocSvrSSLCertFile, string shareDocSvrSSLKeyFile, string shareDocSvrSSLIpPort)
        {
            // With SSL on, both the certificate file and the key file must exist on this server
            // before the setting is saved.
            if (shareDocUseSSL)
            {
                if (!System.IO.File.Exists(shareDocSvrSSLCertFile))
                {
                    EchoError(-1, Util.GetString(mRm, "R29129", "cert 文件不存在，请重新输入"));
                }
                if (!System.IO.File.Exists(shareDocSvrSSLKeyFile))
                {
                    EchoError(-1, Util.GetString(mRm, "R29131", "key 文件不存在，请重新输入"));
                }
            }

            var setting = new ESShareDocSetting
            {
                UseShareDoc = useShareDoc,
                ShareDocSvrListenPort = shareDocSvrListenPort,
                ShareDocSvrIpPort = shareDocSvrIpPort,
                ShareDocUseSSL = shareDocUseSSL,
                ShareDocSvrSSLPort = shareDocSvrSSLPort,
                ShareDocSvrSSLCertFile = shareDocSvrSSLCertFile,
                ShareDocSvrSSLKeyFile = shareDocSvrSSLKeyFile,
                ShareDocSvrSSLIpPort = shareDocSvrSSLIpPort
            };
            var repo = new ESSysSettingRepo();
            repo.Connect(st, "", "");
            if (!repo.SetShareDoc(setting))
            {
                EchoError(repo);
            }
            // Switching document sharing off stops its service, and switching it on starts the
            // service.
            if (!useShareDoc)
            {
                DorreRen.Public.Service.Stop("ES_ShareDoc_Server");
            }
            else
            {
                DorreRen.Public.Service.Start("ES_ShareDoc_Server");
            }
            return Api();
        }
        #endregion

        #region 系统设置==AI 人工智能服务
        /// <summary>
        /// 获取AI设置项
        /// </summary>
        /// <returns></returns>
        public ApiResult GetAISetting()
        {
            var oSettingsRepo = new ESSysSettingRepo();
            oSettingsRepo.Connect(st, "", "");
            var oAiSetting = oSettingsRepo.GetAiSetting();
            if (oAiSetting == null)
            {
                EchoError(oSettingsRepo);
            }
            // All AI files sit beside the server ini file: esweb/aic/config.json, the .env files
            // of ais and aim, and the proxy's conf folder.
            string sDir = Path.GetDirectoryName(ServerIni._GetIniFile(Util.GetServerIniPath()));
            string sPath = Path.Combine(sDir, "esweb", "aic", "config.json");
            string sEnvPath = Path.Combine(sDir, "ais", ".env");
            string sMEnvPath = Path.Combine(sDir, "aim", ".env");
            string sConfPath = Path.Combine(sDir, "nginx", "conf", "nginx.conf");
            string sConfText = "";

            if (System.IO.File.Exists(sPath))
            {
                using (TextReader reader = new StreamReader(sPath, Encoding.UTF8))
                {
                    sConfText = reader.ReadToEnd();
                    reader.Close();
                }
            }
            // A missing or empty config.json falls back to ports 5010 and 5011.
            if (string.IsNullOrEmpty(sConfText))
            {
                sConfText = "{ \"port\":5010, \"port_ssl\":5011 }";
            }
            var oData = new Dictionary<string, dynamic>();
            oData.Add("useAi", oAiSetting.UseAi);
            var oConfStr = Newtonsoft.Json.JsonConvert.DeserializeObject<AiCfg>(sConfText);//结构数据

            var oAIEnv = new TextCfgFile(sEnvPath);
            // The internal AI ports and the upload size limit are read from the two .env files.
            oData.Add("aisPort", oAIEnv["PORT"]);
            oData.Add("fileLimit", oAIEnv["MAX_FILE_SIZE"]);

            oAIEnv = new TextCfgFile(sMEnvPath);
            oData.Add("aimPort", oAIEnv["PORT"]);

            // AiUrl may hold a JSON list or a single plain value. Empty becomes one blank entry,
            // and a plain value U becomes a one-entry list with url U and an empty server.
            string sAiServerUrl = oAiSetting.AiUrl;
            if (string.IsNullOrEmpty(sAiServerUrl))
            {
                sAiServerUrl = "[{\"server\":\"\",\"url\":\"\" }]";
            }
            else if (!sAiServerUrl.StartsWith("["))
            {
                sAiServerUrl = "[{\"server\":\"\",\"url\":\"" + sAiServerUrl + "\" }]";
            }
            var aiServerUrls = Newtonsoft.Json.JsonConvert.DeserializeObject<List<AiUrl>>(sAiServerUrl);

            //nginx.conf
            TextCfgFile oTempFile = new TextCfgFile(sConfPath);
            // SSL counts as on when the main conf contains an include line for calbeza_https.conf
            // that matches the pattern.
            oData.Add("useSSL", oTempFile.Contains(@"^(\s*)include\s+calbeza_https\.conf;"));
            oTempFile = new TextCfgFile(Path.Combine(Path.GetDirectoryName(sConfPath), "calbeza_http.conf"));



            // External ports come from the listen lines of the http and https confs, defaulting to
            // "5010" and "5011 ssl". " ssl" is removed, so "5011 ssl" shows as 5011.
            var portOut = oTempFile.GetConf("server", "listen");
            if (string.IsNullOrEmpty(portOut))
            {
                portOut = "5010";
            }

            oData.Add("portOut", portOut);
            oTempFile = new TextCfgFile(Path.Combine(Path.GetDirectoryName(sConfPath), "calbeza_https.conf"));
            var portOutSSL = oTempFile.GetConf("server", "listen");
            if (string.IsNullOrEmpty(portOutSSL))
            {
                portOutSSL = "5011 ssl";
            }
            oData.Add("portOutSSL", portOutSSL.Replace(" ssl", "").Trim());

            var keyFile = oTempFile.GetConf("server", "ssl_certificate_key");
            if (string.IsNullOrEmpty(keyFile))
            {
                keyFile = "";
            }
            // Certificate and key paths lose their quotes and get backslashes for display.
            // SaveAISetting turns them back into quoted paths with forward slashes.
            oData.Add("keyFile", keyFile.Trim('"').Replace("/", "\\"));

            var certFile = oTempFile.GetConf("server", "ssl_certificate");
            if (string.IsNullOrEmpty(certFile))
            {
                certFile = "";
            }
            oData.Add("certFile", certFile.Trim('"').Replace("/", "\\"));
            return Api(new { settings = oData, ArrAiSvrUrls = aiServerUrls });

        }



        /// <summary>
        /// 保存AI配置信息，并重启AI服务
        /// </summary>
        /// <param name="useAi"></param>
        /// <param name="aimPort"></param>
        /// <param name="aisPort"></param>
        /// <param name="aiUrl"></param>
        /// <param name="portOut"></param>
        /// <param name="useSSL"></param>
        /// <param name="portOutSSL"></param>
        /// <param name="certFile"></param>
        /// <param name="keyFile"></param>
        /// <param name="fileLimit"></param>
        /// <returns></returns>
        public ApiResult SaveAISetting(bool useAi, int aimPort, int aisPort, string aiUrl, int portOut, bool useSSL, int portOutSSL, string certFile, string keyFile, int fileLimit)
        {
            var oSettingsRepo = new ESSysSettingRepo();
            oSettingsRepo.Connect(st, "", "");
            var oAiSetting = oSettingsRepo.GetAiSetting();
            // UseAi is always saved. Ports and URL change only when AI is on; AimPort takes the
            // external port portOut and AimPortSSL takes portOutSSL.
            oAiSetting.UseAi = useAi;
            if (useAi)
            {
                oAiSetting.AimPort = portOut;
                oAiSetting.AiUrl = aiUrl;
                oAiSetting.AimPortSSL = portOutSSL;
            }
            if (!oSettingsRepo.SetAiSetting(oAiSetting))
            {
                EchoError(oSettingsRepo);
            }

            string sDir = Path.GetDirectoryName(ServerIni._GetIniFile(Util.GetServerIniPath()));
            string sPath = Path.Combine(sDir, "esweb", "aic", "config.json");
            string sEnvPath = Path.Combine(sDir, "ais", ".env");
            string sMEnvPath = Path.Combine(sDir, "aim", ".env");
            string sConfPath = Path.Combine(sDir, "nginx", "conf", "nginx.conf");
            // bChg records whether any file changed, which decides below between restarting the
            // services and just starting them.
            bool bChg = false;

            //修改文件信息
            if (useAi)
            {
                //Api
                if (!Directory.Exists(Path.GetDirectoryName(sPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(sPath));
                }
                // config.json is read and edited through one stream. In parsed JSON, port and
                // port_ssl are replaced when missing, non-scalar, null or different; for example,
                // port 5010 with portOut 6000 becomes 6000. Unparsable or empty content is
                // replaced by a new document holding both ports.
                using (FileStream fileStream = new FileStream(sPath, FileMode.OpenOrCreate))
                {
                    string sText = null;
                    byte[] byData = null;
                    if (fileStream.Length > 0)
                    {
                        JToken jConf = null;
                        //如果文件有内容，则读取文件信息
                        byData = new byte[fileStream.Length];
                        fileStream.Read(byData, 0, (int)fileStream.Length);
                        sText = System.Text.Encoding.UTF8.GetString(byData);
                        try
                        {
                            jConf = Newtonsoft.Json.JsonConvert.DeserializeObject<JToken>(sText);
                        }
                        catch
                        {
                            bChg = true;
                        }
                        sText = null;
                        if (jConf != null)
                        {
                            if (!(jConf["port"] is JValue) || ((JValue)jConf["port"]).Value == null || ((JValue)jConf["port"]).Value.ToString() != portOut.ToString())
                            {
                                jConf["port"] = portOut;
                                bChg = true;
                            }
                            if (!(jConf["port_ssl"] is JValue) || ((JValue)jConf["port_ssl"]).Value == null || ((JValue)jConf["port_ssl"]).Value.ToString() != portOutSSL.ToString())
                            {
                                jConf["port_ssl"] = portOutSSL;
                                bChg = true;
                            }
                            sText = Newtonsoft.Json.JsonConvert.SerializeObject(jConf);
                        }
                    }
                    else
                    {
                        bChg = true;
                    }

                    if (bChg)
                    {
                        if (string.IsNullOrEmpty(sText))
                        {
                            sText = Newtonsoft.Json.JsonConvert.SerializeObject(new AiCfg() { port = portOut, port_ssl = portOutSSL });
                        }
                        byData = System.Text.Encoding.UTF8.GetBytes(sText);
                        // The stream is cut to length 0 before writing, so shorter new content
                        // leaves none of the old bytes behind.
                        fileStream.SetLength(0);
                        fileStream.Write(byData, 0, byData.Length);
                    }
                    fileStream.Close();
                }
                //ais
                TextCfgFile oTempFile = new TextCfgFile(sEnvPath);
                oTempFile["PORT"] = aisPort.ToString();
                oTempFile["MAX_FILE_SIZE"] = fileLimit.ToString();
                // Each .env edit sets Chg only when a value differs, and only then is the file
                // saved.
                bChg = bChg || oTempFile.Chg;
                if (oTempFile.Chg)
                    oTempFile.Save();

                oTempFile = new TextCfgFile(sMEnvPath);
                oTempFile["PORT"] = aimPort.ToString();
                bChg = bChg || oTempFile.Chg;
                if (oTempFile.Chg)
                    oTempFile.Save();

                oTempFile = new TextCfgFile(sConfPath);
                // The include line for the https conf is added to or removed from the http block
                // according to useSSL.
                oTempFile.SetConf(useSSL, "http", "include calbeza_https.conf");
                bChg = bChg || oTempFile.Chg;
                if (oTempFile.Chg)
                    oTempFile.Save(false);

                oTempFile = new TextCfgFile(Path.Combine(Path.GetDirectoryName(sConfPath), "calbeza_http.conf"));

                // The http conf gets the upload limit, so fileLimit 50 becomes "50M", and the
                // external listen port.
                oTempFile.SetConf(fileLimit + "M", "server", "client_max_body_size");
                oTempFile.SetConf(portOut.ToString(), "server", "listen");

                // Every ":digits" in each proxy_pass value is replaced with the new internal port;
                // with aisPort 8001, a value ending in ":3000/" ends in ":8001/". The /ais route
                // takes the ais port, and both /aim routes take the aim port.
                string sServerUrl = oTempFile.GetConf("server", "location ^~ /ais", "proxy_pass");
                oTempFile.SetConf(Regex.Replace(sServerUrl, ":\\d+", ":" + aisPort.ToString()), "server", "location ^~ /ais", "proxy_pass");
                sServerUrl = oTempFile.GetConf("server", "location ^~ /aim/socket.io/", "proxy_pass");
                oTempFile.SetConf(Regex.Replace(sServerUrl, ":\\d+", ":" + aimPort.ToString()), "server", "location ^~ /aim/socket.io/", "proxy_pass");
                sServerUrl = oTempFile.GetConf("server", "location ^~ /aim/", "proxy_pass");
                oTempFile.SetConf(Regex.Replace(sServerUrl, ":\\d+", ":" + aimPort.ToString()), "server", "location ^~ /aim/", "proxy_pass");

                bChg = bChg || oTempFile.Chg;
                if (oTempFile.Chg)
                    oTempFile.Save(false);

                if (useSSL)
                {
                    oTempFile = new TextCfgFile(Path.Combine(Path.GetDirectoryName(sConfPath), "calbeza_https.conf"));
                    oTempFile.SetConf(fileLimit + "M", "server", "client_max_body_size");
                    oTempFile.SetConf(portOutSSL + " ssl", "server", "listen");
                    // Paths are written quoted and with forward slashes, so C:\cert\a.crt becomes
                    // "C:/cert/a.crt".
                    oTempFile.SetConf("\"" + certFile.Trim().Replace("\\", "/") + "\"", "server", "ssl_certificate");
                    oTempFile.SetConf("\"" + keyFile.Trim().Replace("\\", "/") + "\"", "server", "ssl_certificate_key");

                    sServerUrl = oTempFile.GetConf("server", "location /ais/", "proxy_pass");
                    oTempFile.SetConf(Regex.Replace(sServerUrl, ":\\d+", ":" + aisPort.ToString()), "server", "location /ais/", "proxy_pass");
                    sServerUrl = oTempFile.GetConf("server", "location /aim/", "proxy_pass");
                    oTempFile.SetConf(Regex.Replace(sServerUrl, ":\\d+", ":" + aimPort.ToString()), "server", "location /aim/", "proxy_pass");

                    bChg = bChg || oTempFile.Chg;
                    if (oTempFile.Chg)
                        oTempFile.Save(false);
                }
            }
            // With AI off, the three AI services are stopped. With AI on, any change restarts all
            // three; with no change, they are only started, and only when not all of them are
            // running.
            if (!useAi)
            {
                DorreRen.Public.Service.Stop("ES_AIServer");
                DorreRen.Public.Service.Stop("ES_AIMsgServer");
                DorreRen.Public.Service.Stop("ES_nginx");
            }
            else
            {
                //判断服务状态
                bool bStatus = DorreRen.Public.Service.CheckServiceRunning("ES_AIServer")
                    && DorreRen.Public.Service.CheckServiceRunning("ES_AIMsgServer")
                    && DorreRen.Public.Service.CheckServiceRunning("ES_nginx");
                if (bChg)
                {
                    DorreRen.Public.Service.Restart("ES_AIServer");
                    DorreRen.Public.Service.Restart("ES_AIMsgServer");
                    DorreRen.Public.Service.Restart("ES_nginx");
                }
                else if (!bStatus)
                {
                    DorreRen.Public.Service.Start("ES_AIServer");
                    DorreRen.Public.Service.Start("ES_AIMsgServer");
                    DorreRen.Public.Service.Start("ES_nginx");
                }
            }
            return Api();
        }
        #endregion

        #region 系统设置==数据库备份计划、计划执行进展
        /// <summary>
        /// 获取计划执行进展
        /// </summary>
        /// <param name="page"></param>
        /// <param name="size"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public ApiResult GetTaskSche(int page = 1, int size = 50, int type = 0)
        {
            //type:0-9
            //all0,completed1,uncompleted2
            var oRepo = new ESAutoTaskRepo();
            // type 0 shows all states, 1 completed tasks and 2 pending ones; any other type keeps
            // the filter's default state. Dates are unset and the task type is None.
            oRepo.Connect(st, "", "");
            var filter = new CESType_FilterTaskSche() { StartDate = DateTime.MinValue, EndDate = DateTime.MinValue, TaskType = CESEnum_AutoTaskType.None };
            switch (type)
            {
                case 0:
                    filter.State = -1;
                    break;
                case 1:
                    filter.State = 1;
                    break;
                case 2:
                    filter.State = 0;
                    break;
            }
            var total = 0;
            var ret = oRepo.GetTaskScheLog(page, size, ref total, filter);
            // States 1 and 0 get localised text, and the internal names of template jobs are
            // replaced with readable labels such as "template: cleanup task".
            foreach (var item in ret)
            {
                if (item.State == 1)
                {
                    item.Msg = Util.GetString(mRm, "R52871", "执行完毕");
                }
                if (item.State == 0)
                {
                    item.Msg = Util.GetString(mRm, "R52872", "待执行");
                }
                item.TaskName = item.TaskName.Replace("tmp_dgn_deltask", Util.GetString(mRm, "R80071", "模板") + ":" + Util.GetString(mRm, "R80457", "清理任务"));
                item.TaskName = item.TaskName.Replace("tmp_dgn_fill", Util.GetString(mRm, "R80071", "模板") + ":" + Util.GetString(mRm, "R80294", "定时填报"));
                item.TaskName = item.TaskName.Replace("tmp_dgn_resavetask", Util.GetString(mRm, "R80071", "模板") + ":" + Util.GetString(mRm, "R83465", "重存表单"));
                item.TaskName = item.TaskName.Replace("tmp_dgn_initdatatask", Util.GetString(mRm, "R80071", "模板") + ":" + Util.GetString(mRm, "R80697", "初始化数据"));

            }
            return Api(new { val = ret, total = total });
        }

        #region 数据库备份计划

        /// <summary>
        /// 获取所有备份计划
        /// </summary>
        /// <returns></returns>
        public ApiResult GetBakPlanList()
        {
            var oRepo = new ESBKPlanRepo();
            oRepo.Connect(st, "", "");
            var oBackupPlans = oRepo.GetAll();

            // Plans are listed with their schedules turned into readable text.
            var data = oBackupPlans.Select(t => new
            {
                taskId = t.TaskId,
                taskName = t.TaskName,
                enable = t.Enable,
                schedule = t.Schedule.Description(),
                lastTime = t.LastTime
            });

            return Api(data);
        }

        /// <summary>
        /// 获取指定备份计划
        /// </summary>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public ApiResult GetBakPlan(int taskId)
        {
            var oRepo = new ESBKPlanRepo();
            oRepo.Connect(st, "", "");
            var oBackupPlan = oRepo.GetOne(taskId);
            var data = new
            {
                taskId = oBackupPlan.TaskId,
                taskName = oBackupPlan.TaskName,
                enable = oBackupPlan.Enable,
                appIds = oBackupPlan.AppIds,
                bkNFSFile = oBackupPlan.BkNFSFile,
                delNum = oBackupPlan.DelNum,
                delOld = oBackupPlan.DelOld,
                delUnit = oBackupPlan.DelUnit,
                path = oBackupPlan.Path,
                filePath = oBackupPlan.FilePath,
                schedule = Util.ToJsonObj(oBackupPlan.Schedule)
            };

            // The plan is merged with the application list, which carries network-disk flags.
            return Api(Util.Mixin(new { data = data }, _GetApps(true)));
        }

        /// <summary>
        /// 返回带与nfs存储的标识
        /// </summary>
        /// <returns></returns>
        object _GetApps(bool checkNfs = true)
        {

            // Without checkNfs, only the id, name and database of each application are returned.
            var appRepo = new ESApplicationRepo();
            appRepo.Connect(st, "", "");
            var all = appRepo.GetAll();
            if (!checkNfs)
            {
                return new { apps = all.Select(t => new { appId = t.AppId, appName = t.AppName, db = t.Db }) };
            }

            var sIniPath = new ServerIni();
            sIniPath.Read(Util.GetServerIniPath());
            var isDbLocal = ComputerHelper.IsLocalHost(sIniPath.dbServer);
            var isSvrLocal = ComputerHelper.IsLocalHost(sIniPath.server);
            // Backups count as local when the application server is this host and either the
            // database server is too, or the DBMS is one of the two types listed. A local server
            // with a remote SQL Server database gives false.
            var isLocal = isSvrLocal && (isDbLocal || st.dbmsType == DBMSTypes.KingBase || st.dbmsType == DBMSTypes.DaMeng);
            List<string> oNfsList = new List<string>();
            ESBackUpRepo backupRepo = new ESBackUpRepo();
            backupRepo.Connect(st, "", "");
            foreach (var app in all)
            {
                // An application is flagged nfs when a network-disk server is found for its
                // database.
                if (backupRepo.FindNFSServer(app.Db))
                {
                    oNfsList.Add(app.Db);
                }
            }

            var data = new
            {
                apps = all.Select(t => new { appId = t.AppId, appName = t.AppName, db = t.Db, nfs = oNfsList.Contains(t.Db) }),
                isLocal = isLocal,
                isSvrLocal = isSvrLocal,
            };
            return data;
        }

        /// <summary>
        /// 获取系统中应用
        /// </summary>
        /// <returns></returns>
        public ApiResult GetApps()
        {
            return Api(_GetApps());

        }


        /// <summary>
        /// 保存数据备份计划
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="taskName"></param>
        /// <param name="appIds"></param>
        /// <param name="path"></param>
        /// <param name="bkNFSFile"></param>
        /// <param name="filePath"></param>
        /// <param name="delNum"></param>
        /// <param name="delOld"></param>
        /// <param name="delUnit"></param>
        /// <param name="schedule"></param>
        /// <returns></returns>
        public ApiResult SaveBakPlan(int taskId, string taskName, string appIds, string path, bool bkNFSFile, string filePath, int delNum, bool delOld, int delUnit, ESSchedule schedule = null)
        {

            //执行保存操作
            var oRepo = new ESBKPlanRepo();
            oRepo.Connect(st, "", "");

            // taskId 0 starts a new plan; any other id edits the stored one.
            var oPlan = taskId == 0 ? new cESBKPlan() : oRepo.GetOne(taskId);

            oPlan.TaskName = taskName;
            oPlan.AppIds = appIds;
            oPlan.Path = path;
            oPlan.BkNFSFile = bkNFSFile;
            oPlan.FilePath = filePath;


            oPlan.DelNum = delNum;
            oPlan.DelOld = delOld;
            oPlan.DelUnit = delUnit;

            //schedule

            if (schedule.Cycle != CESEnum_TimeUnit.Week)
            {
                schedule.Wks = "0000000";
            }

            if (schedule.Cycle != CESEnum_TimeUnit.Month)
            {
                schedule.Months = "";
            }

            if (schedule.TimesOneDay == 1)
            {
                //每天时间点为单次执行，间隔为1，单位为天
                schedule.Interval = 1;
                schedule.ValUnit = 0;
            }

            oPlan.Schedule = schedule;
            // The plan is saved, and a message then tells the server to reload backup plans.
            if (!oRepo.Save(ref oPlan))
            {
                EchoError(oRepo);
            }

            //let server refresh config
            Util.SendESMsg(st, CESEnum_IMesop.ESDB_BKFresh);
            return Api();
        }

        /// <summary>
        /// 删除备份计划
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public ApiResult DelBakPlan(List<int> ids)
        {
            ESBKPlanRepo oRepo = new ESBKPlanRepo();
            oRepo.Connect(st, "", "");
            // Plans that no longer exist are skipped. The first failed delete returns an error at
            // once, so later ids are not processed and no reload message is sent.
            foreach (var id in ids)
            {
                var plan = oRepo.GetOne(id);
                if (plan != null)
                {
                    if (!oRepo.Delete(plan))
                    {
                        return Api(-1, oRepo.ErrNumber.ToString() + ":" + oRepo.ErrDescription);
                    }
                }
            }
            //let server refresh config
            Util.SendESMsg(st, CESEnum_IMesop.ESDB_BKFresh);
            return Api();
        }

        /// <summary>
        /// 获取备份计划执行历史
        /// </summary>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public ApiResult GetBakHistory(int taskId)
        {
            var oPlanRepo = new ESBKPlanRepo();
            oPlanRepo.Connect(st, "", "");
            var oPlan = oPlanRepo.GetOne(taskId);
            if (oPlan == null)
            {
                EchoError(oPlanRepo);
            }

            var oRepo = new ESSysLogRepo();
            oRepo.Connect(st, "", "");
            // The history comes from the system log for this task and is sent as a table together
            // with the plan's name.
            var rs = oRepo.GetTaskHis(taskId, false);
            if (rs == null)
            {
                EchoError(oRepo);
            }
            var dt = Util.ToDataTable(rs);
            return Api(new { records = dt, taskName = oPlan.TaskName });
        }
        #endregion

        /// <summary>
        /// 日志备份
        /// </summary>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public ApiResult GetLogBakPlan(int taskId)
        {
            // Log backup plans connect with st alone. The reply adds whether the application
            // server is this host, and the application list without network-disk flags.
            var iRepo = new ESLogBKPlanRepo();
            iRepo.Connect(st);
            var oBackupPlan = iRepo.GetOne(taskId);
            var data = new
            {
                taskId = oBackupPlan.TaskId,
                taskName = oBackupPlan.TaskName,
                enable = oBackupPlan.Enable,
                appIds = oBackupPlan.AppIds,
                delNum = oBackupPlan.DelNum,
                delOld = oBackupPlan.DelOld,
                delUnit = oBackupPlan.DelUnit,
                path = oBackupPlan.Path,
                clearLog = oBackupPlan.ClearLog,
                scope = oBackupPlan.LogScope,
                schedule = Util.ToJsonObj(oBackupPlan.Schedule)
            };
            var sIniPath = new ServerIni();
            sIniPath.Read(Util.GetServerIniPath());
            var localPath = ComputerHelper.IsLocalHost(sIniPath.server);
            return Api(Util.Mixin(new { data = data, localPath = localPath }, _GetApps(false)));
        }

        /// <summary>
        /// 保存日志备份计划
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="appIds"></param>
        /// <param name="path"></param>
        /// <param name="clearLog"></param>
        /// <param name="scope"></param>
        /// <param name="delNum"></param>
        /// <param name="delOld"></param>
        /// <param name="delUnit"></param>
        /// <param name="schedule"></param>
        /// <returns></returns>
        public ApiResult SaveLogBakPlan(int taskId, string taskName, string appIds, string path, bool clearLog, int scope, int delNum, bool delOld, int delUnit, ESSchedule schedule = null)
        {
            var oRepo = new ESLogBKPlanRepo();
            oRepo.Connect(st);
            oRepo.GetOne(taskId);
            // taskId 0 starts a new plan. The schedule follows the same normalisation as in
            // SaveBakPlan.
            var oPlan = taskId == 0 ? new ESLogBKPlan() : oRepo.GetOne(taskId);
            oPlan.TaskName = taskName;
            oPlan.AppIds = appIds;
            oPlan.Path = path;
            oPlan.ClearLog = clearLog;
            oPlan.LogScope = scope;
            oPlan.DelNum = delNum;
            oPlan.DelOld = delOld;
            oPlan.DelUnit = delUnit;
            //schedule

            if (schedule.Cycle != CESEnum_TimeUnit.Week)
            {
                schedule.Wks = "0000000";
            }

            if (schedule.Cycle != CESEnum_TimeUnit.Month)
            {
                schedule.Months = "";
            }

            if (schedule.TimesOneDay == 1)
            {
                //每天时间点为单次执行，间隔为1，单位为天
                schedule.Interval = 1;
                schedule.ValUnit = 0;
            }
            oPlan.Schedule = schedule;
            if (!oRepo.Save(ref oPlan))
            {
                EchoError(oRepo);
            }
            //let server refresh config
            Util.SendESMsg(st, CESEnum_IMesop.ESDB_BKFresh);
            return Api();
        }



        /// <summary>
        /// 执行日志备份计划
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="appIds"></param>
        /// <param name="path"></param>
        /// <param name="clearLog"></param>
        /// <param name="scope"></param>
        /// <param name="delNum"></param>
        /// <param name="delOld"></param>
        /// <param name="delUnit"></param>
        /// <param name="schedule"></param>
        /// <returns></returns>
        public ApiResult ExecLogBakPlan(int taskId, string taskName, string appIds, string path, bool clearLog, int scope, int delNum, bool delOld, int delUnit, ESSchedule schedule = null)
        {
            // Runs a log backup at once with the posted values applied to a new or stored plan,
            // without saving the plan.
            var oRepo = new ESLogBKPlanRepo();
            oRepo.Connect(st);
            var oPlan = taskId == 0 ? new ESLogBKPlan() : oRepo.GetOne(taskId);
            oPlan.TaskName = taskName;
            oPlan.AppIds = appIds;
            oPlan.Path = path;
            oPlan.ClearLog = clearLog;
            oPlan.LogScope = scope;
            oPlan.DelNum = delNum;
            oPlan.DelOld = delOld;
            oPlan.DelUnit = delUnit;
            if (!oRepo.Exec(oPlan))
            {
                EchoError(oRepo);
            }
            return Api();
        }
        public ApiResult DelLogBakPlan(List<int> ids)
        {
            var oRepo = new ESLogBKPlanRepo();
            oRepo.Connect(st);
            // Plans that no longer exist are skipped, and a failed delete goes to EchoError.
            foreach (var id in ids)
            {
                var oPlan = oRepo.GetOne(id);
                if (oPlan != null)
                {
                    if (!oRepo.Delete(oPlan))
                    {
                        EchoError(oRepo);
                    }
                }
            }
            //let server refresh config
            Util.SendESMsg(st, CESEnum_IMesop.ESDB_BKFresh);
            return Api();
        }



        /// <summary>
        /// 获取所有备份计划
        /// </summary>
        /// <returns></returns>
        public ApiResult GetLogBakPlanList()
        {
            var oRepo = new ESLogBKPlanRepo();
            oRepo.Connect(st);
            var oBackupPlans = oRepo.GetAll();
            if (oRepo.ErrNumber != 0)
            {
                EchoError(oRepo);
            }
            var data = oBackupPlans.Select(t => new
            {
                taskId = t.TaskId,
                taskName = t.TaskName,
                enable = t.Enable,
                schedule = t.Schedule.Description(),
                lastTime = t.LastTime
            });

            return Api(data);
        }
        #endregion
        #region 系统设置==IP安全策略

        /// <summary>
        /// 获取IP安全策略
        /// </summary>
        /// <returns></returns>
        public ApiResult GetSafe()
        {
            var repo = new ESSysSettingRepo();
            repo.Connect(st, "", "");
            // The IP list is read from the system options.
            var opt = repo.GetOption(false);
            if (opt == null)
            {
                EchoError(repo);
            }
            var data = new
            {
                ipList = opt.IpList
            };
            return Api(data);
        }

        /// <summary>
        /// 保存IP安全策略
        /// </summary>
        /// <param name="ipList"></param>
        /// <returns></returns>
        public ApiResult SaveSafe(string ipList)
        {
            cESSysSetting oSysSetting = Global.m_oSysSetting;
            var repo = new ESSysSettingRepo();
            repo.Connect(st, "", "");
            var opt = repo.GetOption(false);
            if (opt == null)
            {
                EchoError(repo);
            }
            // Only IpList changes; the other options are written back as they were read.
            opt.IpList = ipList;
            repo.SetOption(opt);
            return Api();
        }
        #endregion
        #region 系统设置==显示方式

        /// <summary>
        /// 获取显示方式
        /// </summary> 
        /// <returns></returns>
        public ApiResult GetDisplay()
        {
            // Refreshes the shared Global.m_oSysSetting from the database before the reply is
            // built, so code reading that global sees the latest options.
            var repo = new ESSysSettingRepo();
            repo.Connect(st, "", "");
            Global.m_oSysSetting = repo.GetOption(false);
            if (Global.m_oSysSetting == null)
            {
                return Api(-1, repo.ErrNumber.ToString() + ":" + repo.ErrDescription);
            }
            var originImg = "";
            string sRealPath = "";
            // A stored login image at another path is moved into this session's work directory as
            // LoginImage.png, replacing any copy there. The reply gets the absolute path and a
            // site-relative one with a random query, so browsers fetch the new file.
            if (!string.IsNullOrWhiteSpace(Global.m_oSysSetting.LoginImage))
            {
                originImg = st.loginInfo.workDir + Path.DirectorySeparatorChar + "LoginImage.png";
                if (System.IO.File.Exists(Global.m_oSysSetting.LoginImage) && Global.m_oSysSetting.LoginImage != originImg)
                {
                    System.IO.File.Delete(originImg);
                    System.IO.File.Copy(Global.m_oSysSetting.LoginImage, originImg);
                    System.IO.File.Delete(Global.m_oSysSetting.LoginImage);
                }
                sRealPath = Util.MakeRelative(originImg);
            }
            // Ads are stored as a JSON list, and empty storage reads as an empty list.
            var ads = JsonConvert.DeserializeObject<List<Ad>>(string.IsNullOrEmpty(Global.m_oSysSetting.Ads) ? "[]" : Global.m_oSysSetting.Ads);

            var data = new
            {
                loginTitle = Global.m_oSysSetting.LoginTitle,
                loginWindowCaption = Global.m_oSysSetting.LoginWindowCaption,
                loginNewsUrl = Global.m_oSysSetting.LoginNewsUrl,
                loginImage = originImg,
                realPath = string.IsNullOrWhiteSpace(sRealPath) ? "" : sRealPath + "?r=" + RandomHelper.RandCode(8),

                ads = ads
            };
            return Api(data);
        }

        /// <summary>
        /// 保存显示方式
        /// </summary> 
        /// <returns></returns>
        public ApiResult SaveDisplay(IFormFile file)
        {
            // Rebuilds the display options from the form. showTypes is a comma list in which "1"
            // keeps an uploaded image, "2" the news URL and "3" the ads, and anything not chosen
            // is cleared. For example, "1,3" with a file keeps the image and ads and clears the
            // URL.
            var repo = new ESSysSettingRepo();
            repo.Connect(st, "", "");
            Global.m_oSysSetting = repo.GetOption(false);
            if (Global.m_oSysSetting == null)
            {
                return Api(-1, repo.ErrNumber.ToString() + ":" + repo.ErrDescription);
            }

            Global.m_oSysSetting.LoginImage = "";
            Global.m_oSysSetting.LoginNewsUrl = "";

            var showTypes = Request["showTypes"].Split(',');
            string imgFile = "";
            if (file != null && showTypes.Contains("1"))
            {
                if (Util.IsForbiddonUploadFile(file.FileName))
                {
                    return Api(-1, "forbidden 403", null, 403);
                }
                // The image always overwrites LoginImage.png in the session work directory.
                imgFile = st.loginInfo.workDir + Path.DirectorySeparatorChar + "LoginImage.png";
                if (System.IO.File.Exists(imgFile))
                {
                    System.IO.File.Delete(imgFile);
                }
                file.SaveAs(imgFile);
            }
            Global.m_oSysSetting.LoginNewsUrl = "";
            if (showTypes.Contains("2"))
            {
                Global.m_oSysSetting.LoginNewsUrl = Request["LoginNewsUrl"];
            }
            Global.m_oSysSetting.LoginImage = imgFile;
            Global.m_oSysSetting.LoginTitle = Request["LoginTitle"];
            Global.m_oSysSetting.LoginWindowCaption = Request["LoginWindowCaption"];
            // HasLoginTitle is derived, and is true only for a non-blank title.
            Global.m_oSysSetting.HasLoginTitle = !string.IsNullOrWhiteSpace(Global.m_oSysSetting.LoginTitle);

            Global.m_oSysSetting.Ads = "";
            if (showTypes.Contains("3"))
            {
                Global.m_oSysSetting.Ads = Request["Ads"];
            }
            repo.SetOption(Global.m_oSysSetting);
            return Api();
        }
        #endregion
        #region 系统设置==任务异常提醒设置

        /// <summary>
        /// 获取任务异常提醒设置
        /// </summary> 
        /// <returns></returns>
        public ApiResult GetTaskErrRemind()
        {
            // Builds one reminder row per task type from ExpData to PublishReport, skipping
            // ClearRecycle, and takes values from the stored XML where present.
            var repo = new ESSysSettingRepo();
            repo.Connect(st, "", "");
            Global.m_oSysSetting = repo.GetOption(false);
            if (Global.m_oSysSetting == null)
            {
                return Api(-1, repo.ErrNumber.ToString() + ":" + repo.ErrDescription);
            }
            XmlElement taskTypes = null;
            if (!string.IsNullOrEmpty(Global.m_oSysSetting.TaskErrRemind))
            {
                XmlDocument oDoc = new XmlDocument();
                oDoc.LoadXml(Global.m_oSysSetting.TaskErrRemind);
                taskTypes = (XmlElement)oDoc.SelectSingleNode("taskTypes");
            }

            var list = new List<ESTaskErrRemind>();

            for (int i = (int)CESEnum_AutoTaskType.ExpData; i <= (int)CESEnum_AutoTaskType.PublishReport; i++)
            {
                if (i == (int)CESEnum_AutoTaskType.ClearRecycle) continue; //清理回收站项不要
                var news = false;
                var email = false;
                var sms = false;
                var sendToAdmin = true;//默认true
                var sendToCreator = false;
                var sendToOtherAdmin = false;
                // A type with no stored entry keeps the defaults, with only sendToAdmin on. A
                // stored attribute of 1 means on, and anything else means off.
                if (taskTypes != null)
                {
                    XmlNode node = taskTypes.SelectSingleNode(string.Format(@"item[@taskType='{0}']", i));
                    if (node != null)
                    {

                        news = Pubfunc.getNodeAttr(node, "news", 0) == 1;
                        email = Pubfunc.getNodeAttr(node, "email", 0) == 1;
                        sms = Pubfunc.getNodeAttr(node, "sms", 0) == 1;
                        sendToAdmin = Pubfunc.getNodeAttr(node, "sendToAdmin", 0) == 1;
                        sendToCreator = Pubfunc.getNodeAttr(node, "sendToCreator", 0) == 1;
                        sendToOtherAdmin = Pubfunc.getNodeAttr(node, "sendToOtherAdmin", 0) == 1;
                    }
                }
                list.Add(new ESTaskErrRemind()
                {
                    TaskTypeName = ESAutoTask.GetTaskTypeName((CESEnum_AutoTaskType)i),
                    TaskType = (CESEnum_AutoTaskType)i,
                    News = news,
                    Email = email,
                    Sms = sms,
                    SendToAdmin = sendToAdmin,
                    SendToCreator = sendToCreator,
                    SendToOtherAdmin = sendToOtherAdmin,
                });
            }

            return Api(new { list = list });
        }

        /// <summary>
        /// 保存任务异常提醒设置
        /// </summary> 
        /// <returns></returns>
        public ApiResult SaveTaskErrRemind()
        {
            List<ESTaskErrRemind> list = ConvertHelper.ToJsonObj<List<ESTaskErrRemind>>(Request["list"]);
            var repo = new ESSysSettingRepo();
            repo.Connect(st, "", "");
            Global.m_oSysSetting = repo.GetOption(false);
            if (Global.m_oSysSetting == null)
            {
                return Api(-1, repo.ErrNumber.ToString() + ":" + repo.ErrDescription);
            }

            // The whole reminder list replaces the stored XML.
            Global.m_oSysSetting.TaskErrRemind = CreateTaskErrRemindXml(list);

            repo.SetOption(Global.m_oSysSetting);
            return Api();
        }

        /// <summary>
        /// 创建xml字符串
        /// </summary>
        /// <param name="list">任务类型列表</param>
        /// <returns></returns>
        string CreateTaskErrRemindXml(List<ESTaskErrRemind> list)
        {
            // Writes one item per reminder, with the task type as a number and each switch as "1"
            // or "0", such as <item taskType="3" news="1" email="0" .../>. This is the format
            // GetTaskErrRemind reads.
            XmlDocument xdTaskRemind = new XmlDocument();
            XmlElement taskTypes = xdTaskRemind.CreateElement("taskTypes");
            xdTaskRemind.AppendChild(taskTypes);
            {
                XmlElement item;
                for (int i = 0; i < list.Count; i++)
                {
                    item = xdTaskRemind.CreateElement("item");
                    taskTypes.AppendChild(item);
                    ESTaskErrRemind remind = list[i];
                    item.SetAttribute("taskType", ((int)remind.TaskType).ToString());
                    item.SetAttribute("news", remind.News ? "1" : "0");
                    item.SetAttribute("email", remind.Email ? "1" : "0");
                    item.SetAttribute("sms", remind.Sms ? "1" : "0");
                    item.SetAttribute("sendToAdmin", remind.SendToAdmin ? "1" : "0");
                    item.SetAttribute("sendToCreator", remind.SendToCreator ? "1" : "0");
                    item.SetAttribute("sendToOtherAdmin", remind.SendToOtherAdmin ? "1" : "0");
                }
            }

            return taskTypes.OuterXml;
        }

        #endregion

        #region 系统设置==日志
        /// <summary>
        /// 获取系统日志
        /// </summary>
        /// <param name="page"></param>
        /// <param name="size"></param>
        /// <param name="sort"></param>
        /// <param name="order"></param>
        /// <param name="type">all,today,week,month</param>
        /// <param name="start">start=2021-04-04</param>
        /// <param name="end"></param>
        /// <param name="kw"></param>
        /// <returns></returns>
        public ApiResult GetSysLog(int page = 1, int size = 0, string sort = "", int order = 0, string type = "", string start = "", string end = "", string kw = "")
        {
            // Start defaults to the earliest date and end to now, so an unknown type lists
            // everything. today, week and month set start to midnight of today, of seven days back
            // or of one month back, and set end to today's midnight.
            var filter = new CESType_FilterSysLog() { StartDate = DateTime.MinValue, EndDate = DateTime.Now, Desc = "" };

            switch (type)
            {
                case "today":
                    filter.StartDate = DateTime.Now.Date;
                    filter.EndDate = DateTime.Now.Date;
                    break;
                case "week":
                    filter.StartDate = DateTime.Now.AddDays(-7).Date;
                    filter.EndDate = DateTime.Now.Date;
                    break;
                case "month":
                    filter.StartDate = DateTime.Now.AddMonths(-1).Date;
                    filter.EndDate = DateTime.Now.Date;
                    break;
                // "find" takes both dates and the keyword from the request.
                case "find":
                    filter.StartDate = ConvertHelper.ToDateTime(start);
                    filter.EndDate = ConvertHelper.ToDateTime(end);
                    filter.Desc = kw;
                    break;
            }


            var oSysRepo = new ESSysLogRepo();
            oSysRepo.Connect(st, "", "");
            var total = 0;
            var orderStr = "OpTime desc";
            // A sort column is accepted only when it looks like a plain identifier; "UserName"
            // with Asc gives "UserName asc". Anything else, or an order that is neither Asc nor
            // Desc, keeps "OpTime desc".
            if (!string.IsNullOrEmpty(sort) && Regex.IsMatch(sort, @"^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                switch ((CESEnum_OrdType)order)
                {
                    case CESEnum_OrdType.Desc:
                        orderStr = $"{sort} desc";
                        break;
                    case CESEnum_OrdType.Asc:
                        orderStr = $"{sort} asc";
                        break;
                    default:
                        break;
                }
            }
            // GetAll fills total with the full count for paging, and page and size pass straight
            // through.
            var rs = oSysRepo.GetAll(filter, ref total, size, page, orderStr);
            if (rs == null)
            {
                EchoError(oSysRepo);
            }
            var dt = Util.ToDataTable(rs);
            return Api(Util.MakeDataPage(dt, page, size, total));
        }

        /// <summary>
        /// 清理系统日志
        /// </summary>
        /// <returns></returns>
        public ApiResult ClearSysLog()
        {
            var oSysRepo = new ESSysLogRepo();
            oSysRepo.Connect(st, "", "");
            if (!oSysRepo.ClearSysLog())
            {
                EchoError(oSysRepo);
            }
            return Api();
        }

        /// <summary>
        /// 保存系统日志
        /// </summary>
        /// <returns></returns>
        public ActionResult SaveSysLog()
        {
            // Any old file is deleted first, so the existence check after SaveSysLog proves this
            // call wrote the file.
            var file = st.loginInfo.workDir + Path.DirectorySeparatorChar + "syslog.txt";
            if (System.IO.File.Exists(file))
            {
                System.IO.File.Delete(file);
            }

            var oSysRepo = new ESSysLogRepo();
            oSysRepo.Connect(st, "", "");
            if (!oSysRepo.SaveSysLog(file))
            {
                EchoError(oSysRepo);
            }
            if (!System.IO.File.Exists(file))
            {
                return Api(-1, "save-syslog fail");
            }
            // The file is sent as a plain-text download.
            return _File(file, "text/plain", Path.GetFileName(file));
        }
        #endregion
        #region 统计信息
        /// <summary>
        /// 获取登录统计记录
        /// </summary>
        /// <returns></returns>
        public ApiResult GetLoginStats()
        {
            var oParams = Request;
            // Returns the records for the application and date, plus its login count.
            int appId = ConvertHelper.ToInt32(Request["appId"]);
            DateTime date = ConvertHelper.ToDateTime(Request["date"]);
            var oLSRepo = new ESLoginStatsRepo();
            oLSRepo.Connect(st, "", "");
            var records = oLSRepo.GetList(appId, date);
            var oLSs2Repo = new ESLoginStatsRepo();
            oLSs2Repo.Connect(st, "", "");
            int loginNumber = oLSRepo.GetLoginNumber(appId);
            return Api(new { records = records, loginNumber = loginNumber });
        }
        /// <summary>
        /// 获取登录日志
        /// </summary>
        /// <returns></returns>
        public ApiResult GetLoginLog()
        {
            var oParams = Request;
            int pageId = ConvertHelper.ToInt32(Request["pageId"]);
            int pageSize = ConvertHelper.ToInt32(oParams["pageSize"]);
            var dateType = oParams["dateType"];
            var sort = oParams["sort"];
            var order = ConvertHelper.ToInt32(oParams["order"]);
            var searchKey = oParams["search"];
            var startDate = ConvertHelper.ToDateTime(oParams["startDate"]);
            var endDate = ConvertHelper.ToDateTime(oParams["endDate"]);
            var db = oParams["db"];
            // Year 1 marks a date that was absent or could not be parsed. With both dates absent,
            // dateType picks the range. With one absent, start defaults to 1900-01-01 and end to
            // now.
            if (startDate.Year == 1 && endDate.Year == 1)
            {
                startDate = DateTime.Now;
                switch (dateType)
                {
                    case "today":
                        // The round trip through "yyyy-MM-dd" drops the time of day.
                        startDate = ConvertHelper.ToDateTime(startDate.ToString("yyyy-MM-dd"));
                        endDate = startDate;
                        break;
                    case "yesterday":
                        startDate = startDate.AddDays(-1);
                        startDate = ConvertHelper.ToDateTime(startDate.ToString("yyyy-MM-dd"));
                        endDate = startDate;
                        break;
                    case "week":
                        // Weeks run Monday to Sunday, with Sunday treated as day 7. On a Wednesday
                        // (day 3) start moves back 2 days, and on a Sunday back 6.
                        int weekDay = ConvertHelper.ToInt32(startDate.DayOfWeek.ToString("d"));
                        startDate = startDate.AddDays(1 - (weekDay == 0 ? 7 : weekDay));
                        startDate = ConvertHelper.ToDateTime(startDate.ToString("yyyy-MM-dd"));
                        endDate = startDate.AddDays(6);
                        endDate = ConvertHelper.ToDateTime(endDate.ToString("yyyy-MM-dd"));
                        break;
                    case "month":
                        // For month, start is the first of this month and end is the day before
                        // the first of next month, so a 30-day month gives 1 to 30.
                        startDate = startDate.AddDays(1 - startDate.Day);
                        startDate = ConvertHelper.ToDateTime(startDate.ToString("yyyy-MM-dd"));
                        endDate = startDate.AddMonths(1).AddDays(-1);
                        endDate = ConvertHelper.ToDateTime(endDate.ToString("yyyy-MM-dd"));
                        break;
                    case "all":
                        startDate = new DateTime(1900, 1, 1);
                        endDate = DateTime.Now;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                if (startDate.Year == 1)
                    startDate = new DateTime(1900, 1, 1);
                if (endDate.Year == 1)
                    endDate = DateTime.Now;
            }
            int total = 0;
            var oLLRepo = new ESLoginLogRepo();
            // Login logs are read from the database named in the db field, filtered by date range
            // and search text with no department limit.
            oLLRepo.Connect(st, db, "");
            IESRecordset rs = oLLRepo.GetAll(new CESType_FilterLoginLog() { startDate = startDate, endDate = endDate, likeStr = searchKey, deptIds = "" }, ref total, pageSize, pageId, sort, (CESEnum_OrdType)order);
            if (oLLRepo.ErrNumber != 0)
            {
                EchoError(oLLRepo);
            }
            var dt = Util.ToDataTable(rs);
            return Api(Util.MakeDataPage(dt, pageId, pageSize, total));
        }
        /// <summary>
        /// 清理登录日志
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public ApiResult ClearLoginLog(string db)
        {
            var oLLRepo = new ESLoginLogRepo();
            oLLRepo.Connect(st, db, "");
            if (!oLLRepo.ClearLog())
            {
                EchoError(oLLRepo);
            }
            return Api();
        }

        /// <summary>
        /// 保存应用的登录日志
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public ActionResult SaveLoginLog(string db)
        {
            // Same delete-then-check pattern as SaveSysLog, applied to the given application's
            // login log.
            var file = st.loginInfo.workDir + Path.DirectorySeparatorChar + "loginLog.txt";
            if (System.IO.File.Exists(file))
            {
                System.IO.File.Delete(file);
            }

            var oLLRepo = new ESLoginLogRepo();
            oLLRepo.Connect(st, db, "");
            if (!oLLRepo.SaveLog(file))
            {
                EchoError(oLLRepo);
            }
            if (!System.IO.File.Exists(file))
            {
                return Api(-1, "save-loginLog fail");
            }

            return _File(file, "text/plain", Path.GetFileName(file));
        }
        #endregion

        public ApiResult GetWsSetting()
        {
            // The password is never sent; a stored one shows as "******".
            var cfg = WebSocketSetting.FromXmlFile(Util.MapPath("~/ws.config"));
            var data = new
            {
                ssl = cfg.Ssl,
                name = cfg.Name,
                pw = string.IsNullOrEmpty(cfg.Pw) ? "" : "******"
            };
            return Api(data);
        }

        public ApiResult SaveWsSetting(IFormFile file, string name, string pw, bool ssl = false)
        {
            var cfg = WebSocketSetting.FromXmlFile(Util.MapPath("~/ws.config"));
            // The file is rewritten only when something changed: an upload, a new name, a password
            // other than the mask that differs from the stored one, or a new SSL flag.
            if (file != null || cfg.Name != name || ((pw != "******" && cfg.Pw != pw) || cfg.Ssl != ssl))
            {
                if (file != null)
                {
                    // The certificate is read whole into memory and stored as bytes.
                    MemoryStream ms = new MemoryStream();
                    file.CopyTo(ms);
                    cfg.Cert = ms.ToArray();
                    ms.Close();
                }
                cfg.Name = name;
                // Posting the mask "******" leaves a stored password as it is.
                if (pw != "******" || string.IsNullOrEmpty(cfg.Pw))
                {
                    cfg.Pw = pw;
                }
                cfg.Ssl = ssl;
                cfg.ToXmlFile(Util.MapPath("~/ws.config"));
            }
            return Api();
        }

        public ApiResult GetAiModel()
        {
            var oParamsRepo = new ESAiModelParamRepo();
            oParamsRepo.Connect(st, "", "");
            var oParams = oParamsRepo.GetList(false);
            if (oParams == null)
            {
                EchoError(oParamsRepo);
            }
            // Each model row is sent with its id, name, endpoint, key and default flag for the
            // list.
            var data = oParams.Select(t => new
            {
                is_default = t.is_default,
                api_id = t.api_id,
                api_key = t.api_key,
                base_url = t.base_url,
                builtin_id = t.builtin_id,
                model_name = t.model_name,
                name = t.name,
                id = t.id
            });
            return Api(new { val = data });


        }
        public ApiResult DelAiModel(List<string> ids)
        {
            var oParamsRepo = new ESAiModelParamRepo();
            oParamsRepo.Connect(st, "", "");
            // Deletes the ids in order, and a failure goes to EchoError.
            foreach (var id in ids)
            {

                if (!oParamsRepo.Delete(id))
                {
                    EchoError(oParamsRepo);
                }

            }
            return Api();
        }

        public ApiResult GetAiCoze()
        {
            var oParamsRepo = new ESAiCozeParamRepo();
            oParamsRepo.Connect(st, "", "");
            var oParams = oParamsRepo.GetList();
            if (oParams == null)
            {
                EchoError(oParamsRepo);
            }
            var data = oParams.Select(t => new
            {
                bot_id = t.bot_id,
                pat = t.pat,
                name = t.name,
            });
            return Api(new { val = data });


        }



        /// <summary>
        /// 读取kestrel port
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        string ReadKestrelPort(string path)
        {
            // Returns the port of $.Kestrel.Endpoints.Http.Url in a JSON file: the digits after
            // the first colon that is followed by digits, so a value ending in ":5000" gives
            // "5000". A missing file, an absent token or bad JSON gives "".
            if (!System.IO.File.Exists(path))
            {
                return "";
            }
            string confText = "";
            using (TextReader reader = new StreamReader(path, Encoding.UTF8))
            {
                confText = reader.ReadToEnd();
                reader.Close();
            }
            try
            {

                var jConf = Newtonsoft.Json.JsonConvert.DeserializeObject<JToken>(confText);
                var reg = Regex.Match(((JValue)jConf.SelectToken("$.Kestrel.Endpoints.Http.Url")).Value.ToString(), @":(?<val>\d+)");
                if (reg.Success)
                {
                    return reg.Result("${val}");
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 设置kestrel port
        /// </summary>
        /// <param name="path"></param>
        /// <param name="port"></param>
        void WriteKestrelPort(string path, string port)
        {
            // Replaces every ":digits" in that URL with the new port and saves the file as
            // indented UTF-8 JSON. A missing file is left alone, while bad JSON or an absent token
            // throws.
            if (!System.IO.File.Exists(path))
            {
                return;
            }
            string confText = "";
            using (TextReader reader = new StreamReader(path, Encoding.UTF8))
            {
                confText = reader.ReadToEnd();
                reader.Close();
            }

            var jConf = Newtonsoft.Json.JsonConvert.DeserializeObject<JToken>(confText);
            JValue url = (JValue)jConf.SelectToken("$.Kestrel.Endpoints.Http.Url");
            if (Regex.Match(((JValue)url).Value.ToString(), @":(?<val>\d+)").Success)
            {
                url.Value = Regex.Replace(((JValue)url).Value.ToString(), @":(?<val>\d+)", ":" + port);
            }
            confText = jConf.ToString();

            using (TextWriter writer = new StreamWriter(path, false, Encoding.UTF8))
            {
                writer.Write(confText);
                writer.Close();
            }
        }

        /// <summary>
        /// 获取 ESWeb配置
        /// </summary>
        public ApiResult GetESWebSetting()
        {
            // ESWeb's settings live in ESWeb/appsettings.json beside the server ini file, and ESBI
            // uses the same layout under ESBI.
            string sPath = Path.Combine(Path.GetDirectoryName(Util.GetServerIniPath()), "ESWeb", "appsettings.json");
            return Api(new { port = ReadKestrelPort(sPath) });
        }


        /// <summary>
        /// 保存 ESWeb配置
        /// </summary>
        public ApiResult SaveESWebSetting(int port)
        {
            // The port is only written to the file; no service is restarted here.
            string sPath = Path.Combine(Path.GetDirectoryName(Util.GetServerIniPath()), "ESWeb", "appsettings.json");
            WriteKestrelPort(sPath, port.ToString());
            return Api();
        }

        /// <summary>
        /// 获取 ESBI配置
        /// </summary>
        public ApiResult GetESBISetting()
        {
            string sPath = Path.Combine(Path.GetDirectoryName(Util.GetServerIniPath()), "ESBI", "appsettings.json");
            return Api(new { port = ReadKestrelPort(sPath) });
        }


        /// <summary>
        /// 保存 ESBI配置
        /// </summary>
        public ApiResult SaveESBISetting(int port)
        {
            string sPath = Path.Combine(Path.GetDirectoryName(Util.GetServerIniPath()), "ESBI", "appsettings.json");
            WriteKestrelPort(sPath, port.ToString());
            return Api();
        }
    }
}
