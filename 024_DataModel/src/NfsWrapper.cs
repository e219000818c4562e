using System;
using System.IO;
using CLDBCommon;
using GaldeNix;

namespace ESNfsWrapper
{
    /// <summary>
    /// The document store's way to the file server
    /// over 015's NFS_Cmd. Connect logs in with the session;
    /// the calls that name a repository take its server, port, Windows user and password and its
    /// physical path from ES_DMREPOSITORY, and a document's relative path (which begins with a
    /// separator) is appended to that path. A repository folder holds trunk, baseline and history.
    /// Every call returns false on failure, with the file server's error in ErrInfo.
    /// </summary>
    public class NfsWrapper : ESBaseObj
    {
        public override DBMSTypes DBMSType2 { get; set; }
        private NFS_Cmd m_oCmd;
        private CESTypeConnState m_oState;

        /// <summary>The file server's data port, 0 before Connect.</summary>
        public int dataPort
        {
            get { return m_oCmd == null ? 0 : m_oCmd.GetDataPort(); }
        }

        public void Connect(CESTypeConnState st)
        {
            m_oState = st;
            m_oCmd = new NFS_Cmd();
            m_oCmd.LogIn(st.server, st.port, st.getProxyInfo(), st.loginInfo.sesId, "", "");
        }

        private ESDm Repository(int repositoryId)
        {
            ESDmRepository repo = new ESDmRepository(m_oState);
            ESDm x = repo.GetOne(repositoryId);
            if (x == null)
                throw new Exception(repo.ErrDescription);
            return x;
        }

        /// <summary>Runs one file-server call; a false result or an exception sets the error code given.</summary>
        private bool Run(CESEnum_DM_Err err, Func<bool> call)
        {
            ClearErr();
            if (m_oCmd == null)
            {
                SetErr("", (int)CESEnum_DM_Err.kCesErrNfsWrapperFnConnect);
                return false;
            }
            try
            {
                if (call())
                    return true;
                SetErr(m_oCmd.ErrDesc, (int)err);
            }
            catch (Exception ex)
            {
                SetErr(ex.Message, (int)err);
            }
            return false;
        }

        public bool Mk(string server, int port, string winUser, string winUserPwd, string phypath, string subFolder)
        {
            string path = string.IsNullOrEmpty(subFolder) ? phypath : phypath.PathCombine(subFolder);
            return Run(CESEnum_DM_Err.kCesErrNfsWrapperFnMk, () => m_oCmd.Mk(server, port, winUser, winUserPwd, path, true));
        }

        /// <summary>The server's disks as DiskInfoList/disk[@name, @freeSpace].</summary>
        public bool getSpace(string server, int port, string winUser, string winUserPwd, ref string result)
        {
            string disks = "";
            bool ok = Run(CESEnum_DM_Err.kCesErrNfsWrapperServerPort, () =>
            {
                disks = m_oCmd.ListDisk(server, port, winUser, winUserPwd);
                return m_oCmd.ErrNumber == 0;
            });
            result = disks;
            return ok;
        }

        /// <summary>Moves a repository's folder (its own path when oldPath is empty) to newPath.</summary>
        public bool RenameFolder(int repositoryId, string oldPath, string newPath)
        {
            return Run(CESEnum_DM_Err.kCesErrNfsWrapperFnRenameFolder, () =>
            {
                ESDm x = Repository(repositoryId);
                return m_oCmd.RenameFolder(x.Server, x.Port, x.WinUser, x.WinUserPwd, string.IsNullOrEmpty(oldPath) ? x.Phypath : oldPath, newPath);
            });
        }

        public bool UploadFile(int repositoryId, string localPath, string relativePhyPath)
        {
            return Run(CESEnum_DM_Err.kCesErrNfsWrapperFnUploadFile, () =>
            {
                ESDm x = Repository(repositoryId);
                int index = 0;
                return m_oCmd.Upload(x.Server, x.Port, x.WinUser, x.WinUserPwd, localPath, x.Phypath + relativePhyPath, false, ref index);
            });
        }

        public bool DownFile(int repositoryId, string localFolder, string localFileName, string relativePhyPath)
        {
            return Run(CESEnum_DM_Err.kCesErrNfsWrapperFnDownFile, () =>
            {
                ESDm x = Repository(repositoryId);
                int index = 0;
                return m_oCmd.Download(x.Server, x.Port, x.WinUser, x.WinUserPwd, x.Phypath + relativePhyPath, localFolder, localFileName, false, ref index);
            });
        }

        /// <summary>Downloads the file at a full physical path of the server named.</summary>
        public bool DownFile(string server, int port, string winUser, string winUserPwd, string phyPath, string localFolder, string localFileName)
        {
            int index = 0;
            return Run(CESEnum_DM_Err.kCesErrNfsWrapperFnDownFile, () => m_oCmd.Download(server, port, winUser, winUserPwd, phyPath, localFolder, localFileName, false, ref index));
        }

        public bool DeleteFile(int repositoryId, string relativePhyPath)
        {
            return Run(CESEnum_DM_Err.kCesErrNfsWrapperFnDeleteFile, () =>
            {
                ESDm x = Repository(repositoryId);
                return m_oCmd.DelFile(x.Server, x.Port, x.WinUser, x.WinUserPwd, x.Phypath + relativePhyPath);
            });
        }

        public bool CopyFileTo(int repositoryId, string fromRelativePhyPath, string toRelativePhyPath)
        {
            return Run(CESEnum_DM_Err.kCesErrNfsWrapperFnCopyFileTo, () =>
            {
                ESDm x = Repository(repositoryId);
                return m_oCmd.Copy(x.Server, x.Port, x.WinUser, x.WinUserPwd, x.Phypath + fromRelativePhyPath, x.Phypath + toRelativePhyPath);
            });
        }

        private static string[] Folders(bool withHis)
        {
            return withHis ? new string[] { "trunk", "baseline", "history" } : new string[] { "trunk", "baseline" };
        }

        /// <summary>Copies the repository's folders (history too when withHis) to dir on its own server.</summary>
        public bool backRepository(int repositoryId, string dir, bool withHis)
        {
            return copyOnRepository(repositoryId, dir, withHis);
        }

        public bool copyOnRepository(int repositoryId, string dir, bool withHis)
        {
            return Run(CESEnum_DM_Err.kCesErrNfsWrapperFnCopyFileTo, () =>
            {
                ESDm x = Repository(repositoryId);
                foreach (string sub in Folders(withHis))
                    if (!m_oCmd.CopyFolder(x.Server, x.Port, x.WinUser, x.WinUserPwd, x.Phypath.PathCombine(sub), dir.PathCombine(sub)))
                        return false;
                return true;
            });
        }

        /// <summary>Downloads the repository's folders into the local folder dir.</summary>
        public bool copyToRepository(int repositoryId, string dir, bool withHis)
        {
            return Run(CESEnum_DM_Err.kCesErrNfsWrapperDownLoad, () =>
            {
                ESDm x = Repository(repositoryId);
                foreach (string sub in Folders(withHis))
                {
                    int index = 0;
                    if (!m_oCmd.DownloadFolder(x.Server, x.Port, x.WinUser, x.WinUserPwd, x.Phypath.PathCombine(sub), Path.Combine(dir, sub), false, 0, ref index))
                        return false;
                }
                return true;
            });
        }

        /// <summary>Copies the repository's folders to dir on another server, through a local temporary folder.</summary>
        public bool UploadRepository(int repositoryId, string server, int port, string winUser, string winUserPwd, string dir, bool withHis)
        {
            string tmp = Path.Combine(Path.GetTempPath(), "ESDm_" + Guid.NewGuid().ToString("N"));
            try
            {
                if (!copyToRepository(repositoryId, tmp, withHis))
                    return false;
                return Run(CESEnum_DM_Err.kCesErrNfsWrapperFnUploadFile, () =>
                {
                    foreach (string sub in Folders(withHis))
                    {
                        int index = 0;
                        if (!m_oCmd.UploadFolder(server, port, winUser, winUserPwd, Path.Combine(tmp, sub), dir.PathCombine(sub), false, 0, ref index))
                            return false;
                    }
                    return true;
                });
            }
            finally
            {
                if (Directory.Exists(tmp))
                    Directory.Delete(tmp, true);
            }
        }
    }

    public static class NfsEX
    {
        /// <summary>A local path below path; sub may use either separator.</summary>
        public static string PathCombine(string path, string sub)
        {
            return Path.Combine(path, (sub ?? "").Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
