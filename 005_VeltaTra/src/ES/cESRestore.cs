/*
 * Restores application and system databases from backup folders, checks that restored file-server
 * folder data is consistent, and then rewrites server and folder records so they point at new
 * locations. cESRestore is a BOSet whose main table reads SysFiles rows by Name and FileName to
 * locate database files. It declares sub tables for applications, NFS servers and NFS folders.
 * Restore calls and every app-id-to-database lookup go through the ESApplicationRepo field. Most
 * methods resolve an app id to a database name, then connect repositories or sub tables to that
 * database. Each public method returns a bool or string, records failures with SetErr, and turns
 * repository errors into exceptions that its own catch converts back into SetErr.
 */
using ES;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ES
{
    public class cESRestore : BOSet
    {
        /// <summary>
        /// Connected in Connect alongside the base object. Every restore call and every
        /// GetDBNameByAppId lookup below uses it, so Connect must run before any of them.
        /// </summary>
        private ESApplicationRepo m_oEsAppRepo = new ESApplicationRepo();

        public cESRestore()
        {
            // Declares the table and field layout once, so the schema exists before Connect or any
            // query.
            Init_();
        }

        /// <summary>
        /// otherDb and localDbKey are ignored. The base is always bound to the ESSystem database
        /// and the repository is connected with empty names, so this object's own queries always
        /// run against ESSystem unless a method switches them.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDb = "", string localDbKey = "")
        {
            base.Connect(st, "ESSystem", "");
            m_oEsAppRepo.Connect(st, "", "");
        }

        /// <summary>
        /// Builds the schema used by the methods below. CheckDBExists and GetESSystemDBPath read
        /// SysFiles by Name and take FileName from it. ChangeDBAfterRestoreNFSFiles writes through
        /// the ES_NFSServer and ES_NFSFolder sub tables. ES_Application is declared here but not
        /// read by any method in this class.
        /// </summary>
        protected override void Init_()
        {
            SetMainTable("SysFiles", "", "", "", "", "");
            AddFldInMain("Name", CLDBCommon.ESDataTypes.CHAR, "", "", 128, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("FileName", CLDBCommon.ESDataTypes.CHAR, "", "", 260, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            
            AddSubTable("ES_Application", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");
            AddFldInSub("ES_Application", "AppId", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_Application", "AppName", CLDBCommon.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            AddFldInSub("ES_Application", "Alias", CLDBCommon.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            AddFldInSub("ES_Application", "Db", CLDBCommon.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            AddFldInSub("ES_Application", "DbPath", CLDBCommon.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            AddFldInSub("ES_Application", "CreTime", CLDBCommon.ESDataTypes.DATETIME, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_Application", "NFSEnable", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_Application", "NFSMenuEnable", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_Application", "SaveFileInNFS", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_Application", "MultiPwd", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_Application", "MaxUn", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");

            AddSubTable("ES_NFSServer", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_NFSServer", "ServerId", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_NFSServer", "ServerName", CLDBCommon.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInSub("ES_NFSServer", "Ip", CLDBCommon.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
            AddFldInSub("ES_NFSServer", "Port", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_NFSServer", "ServerDesc", CLDBCommon.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInSub("ES_NFSServer", "CreTime", CLDBCommon.ESDataTypes.DATETIME, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_NFSServer", "WinUser", CLDBCommon.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInSub("ES_NFSServer", "WinUserPwd", CLDBCommon.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInSub("ES_NFSServer", "UpdTime", CLDBCommon.ESDataTypes.DATETIME, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");

            // Unlike the other sub tables, ES_NFSFolder is given ES_v_NFSFolder as a second name.
            // The server columns at the end are declared without display names and with an extra
            // true argument, unlike the folder's own columns.
            AddSubTable("ES_NFSFolder", "ES_v_NFSFolder", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_NFSFolder", "FolderId", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_NFSFolder", "AppId", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NFSFolder", "IsHostDir", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NFSFolder", "ServerId", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NFSFolder", "FolderName", CLDBCommon.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInSub("ES_NFSFolder", "FolderDesc", CLDBCommon.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
            AddFldInSub("ES_NFSFolder", "Path", CLDBCommon.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 420, false);
            AddFldInSub("ES_NFSFolder", "UseFor", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_NFSFolder", "DftAttSpace", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NFSFolder", "HostDirId", CLDBCommon.ESDataTypes.INTEGER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NFSFolder", "ServerName", CLDBCommon.ESDataTypes.CHAR, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_NFSFolder", "Ip", CLDBCommon.ESDataTypes.CHAR, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_NFSFolder", "WinUser", CLDBCommon.ESDataTypes.CHAR, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_NFSFolder", "WinUserPwd", CLDBCommon.ESDataTypes.CHAR, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_NFSFolder", "UpdTime", CLDBCommon.ESDataTypes.DATETIME, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        }

        /// <summary>
        /// 还原之前需要对比数据库名称
        /// </summary>
        /// <param name="db">数据库名称</param>
        /// <returns></returns>
        public bool CheckDBExists(string db)
        {
            try
            {
                // Filters left from an earlier call would otherwise be combined with the Name
                // filter below.
                ClearValuesAndFilter();
                // Connects the main table to the database being checked. It is switched back to
                // this object's database in finally.
                MainTable.Connect(st, db);
                // SysFiles rows are keyed by a logical name with a "_data" suffix, so db "Sales"
                // is looked up as "Sales_data".
                MainTable.SetFilter("Name", db + "_data");
                if (!MainTable.GetOne("", false))
                {
                    // A failed read is thrown so the catch records it. Callers therefore get false
                    // both when the row is absent and on an error, and must check the error state
                    // to tell the two apart.
                    ThrowError(MainTable.ErrInfo);
                }
                if (MainTable.RecordNum == 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                SetErr("Error in ESRestore.CheckDBExists:" + e.Message);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns, so later queries on MainTable
                // go back to this object's database instead of the one just checked.
                MainTable.Connect(st, m_oConnState.db);
            }
        }

        /// <summary>
        /// 还原数据库
        /// </summary>
        /// <param name="id">appid</param>
        /// <param name="path">备份文件夹路径名</param>
        /// <returns></returns>
        public bool RestoreDB(int id, string path)
        {
            try
            {
                //还原数据库
                bool bResult = m_oEsAppRepo.Restore(id, path);
                // The repository's error number is checked separately from its result. Any
                // recorded error becomes an exception, so this method returns false even if
                // Restore itself returned true.
                if(m_oEsAppRepo.ErrNumber != 0)
                {
                    ThrowError(m_oEsAppRepo.ErrInfo);
                }
                return bResult;
            }
            catch(Exception e)
            {
                SetErr("Error in ESRestore.Restore:" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the same error check as RestoreDB but has no try/catch, so an error from the
        /// repository reaches the caller as an exception instead of a false return.
        /// </summary>
        public bool RestoreSystemDB(string path)
        {
            bool bResult = m_oEsAppRepo.RestoreSystemDB(path);
            if (m_oEsAppRepo.ErrNumber != 0)
            {
                ThrowError(m_oEsAppRepo.ErrInfo);
            }
            return bResult;
        }

        /// <summary>
        /// 比较数据库NFSFolder中的数据与backup文件夹下的NFSInfo.xml中数据是否相同
        /// </summary>
        /// <param name="appId">数据库应用Id</param>
        /// <param name="path">T:/APPNAME_时间/BACKUP路径</param>
        /// <param name="diffInfo">出错的具体文件路径</param>
        /// <returns>比较结果是否相同</returns>
        public bool CompareDBwithXML(int appId, string path, ref string diffInfo)
        {
            try
            {
                XmlDocument xd = new XmlDocument();
                // An unknown app id yields an empty name. The method then returns false without
                // setting diffInfo or recording an error here.
                string dbName = m_oEsAppRepo.GetDBNameByAppId(appId);
                if (string.IsNullOrEmpty(dbName))
                {
                    return false;
                }
                NFSFolderRepo nfsFolderRepoArchiver = new NFSFolderRepo();
                nfsFolderRepoArchiver.Connect(st, dbName);
                CESType_FolderFilter filter = new CESType_FolderFilter();
                // An empty filter is passed, so every folder row in the application's database is
                // fetched for comparison.
                cNFSFolders nfsFolders = nfsFolderRepoArchiver.GetAll(filter);
                if (nfsFolderRepoArchiver.ErrNumber != 0)
                {
                    ThrowError(nfsFolderRepoArchiver.ErrInfo);
                }
                XmlElement DiskInfoListXml;
                try
                {
                    // The backup folder must contain NFSInfo.xml directly. Any load or parse
                    // failure is reported as error 43913 instead of the exception text.
                    xd.Load(path + Path.DirectorySeparatorChar + "NFSInfo.xml");
                    DiskInfoListXml = xd.DocumentElement;
                }
                catch (Exception)
                {
                    SetErr(43913);
                    return false;
                }
                // Only folders with UseFor equal to 1 are checked. Each must appear in the XML as
                // a folder with the same name under a server with the same ip. Entries present
                // only in the XML are not reported.
                for (int i = 0; i < nfsFolders.Count; i++)
                {
                    if (nfsFolders[i].UseFor == 1 && (DiskInfoListXml.SelectSingleNode(string.Format("/root/server[@ip='{0}']/folder[@name='{1}']", nfsFolders[i].Ip, nfsFolders[i].FolderName)) == null))
                    {
                        // Stops at the first missing folder and reports it as
                        // ServerName/FolderName, for example "srv1/Docs". Folders after it are not
                        // checked.
                        diffInfo = nfsFolders[i].ServerName + '/' + nfsFolders[i].FolderName;
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRestore.CompareDBwithXML:" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// 还原数据库成功后修改省用文件夹信息
        /// </summary>
        public bool ChangeDBAfterRestoreNFSFiles(int appId, string serverName, string serverIp, string winUser, string winUserPwd, string folderName, string folderPath)
        {
            // m_oConnState.db is switched to the application's database below. The original value
            // is saved so the finally block can restore it.
            string oldDb = m_oConnState.db;
            bool bExistInOwnTrans = false;
            try
            {
                ClearValuesAndFilter();
                // bExistInOwnTrans records whether this call opened the transaction, and EndTrans
                // in finally uses it. The transaction is opened before the database lookup, so
                // even the early return at 213 passes through EndTrans.
                BeginTrans(ref bExistInOwnTrans);
                string dbName = m_oEsAppRepo.GetDBNameByAppId(appId);
                if (string.IsNullOrEmpty(dbName))
                {
                    return false;
                }
                // Both sub tables connect using m_oConnState, so changing db first makes their
                // updates go to the application's database instead of ESSystem.
                m_oConnState.db = dbName;
                BOTable yNFSServer = SubTable("ES_NFSServer");
                yNFSServer.Connect(m_oConnState);
                yNFSServer.SetFldValue("ServerName", serverName, serverName, 0);
                yNFSServer.SetFldValue("Ip", serverIp, 0, false, null, Enum_FldValueState.normal);
                yNFSServer.SetFldValue("WinUser", winUser, 0, false, null, Enum_FldValueState.normal);
                yNFSServer.SetFldValue("WinUserPwd", winUserPwd, 0, false, null, Enum_FldValueState.normal);
                // ServerName is passed as the matching column and Ip, WinUser and WinUserPwd as
                // the columns to write. The server record is therefore found by name, and its
                // address and credentials are replaced.
                if(!yNFSServer.Update2DB(-1, "ServerName", "Ip,WinUser,WinUserPwd"))
                {
                    SetErr(yNFSServer.ErrInfo);
                    return false;
                }
                BOTable oNFSFolder = SubTable("ES_NFSFolder");
                oNFSFolder.Connect(m_oConnState);
                oNFSFolder.SetFldValue("FolderName", folderName, folderName, 0);
                oNFSFolder.SetFldValue("AppId", appId, 0, false, null, Enum_FldValueState.normal);
                oNFSFolder.SetFldValue("Path", folderPath, 0, false, null, Enum_FldValueState.normal);
                // Matches the folder by FolderName and writes AppId and Path. This runs only after
                // the server update succeeded.
                if (!oNFSFolder.Update2DB(-1, "FolderName", "AppId,Path"))
                {
                    SetErr(oNFSFolder.ErrInfo);
                    return false;
                }
                // The commit is reached only when both updates succeed. Every earlier return
                // leaves the transaction for EndTrans in finally.
                return CommitTrans(ref bExistInOwnTrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESRestore.ChangeDBAfterRestoreNFSFiles:" + e.Message);
                return false;
            }
            finally
            {
                // The saved database name is restored before EndTrans, so this object's later
                // queries go to ESSystem again.
                m_oConnState.db = oldDb;
                EndTrans(bExistInOwnTrans);
            }
        }

        /// <summary>
        /// 还原NFSInfo.xml文件后检查NFSFolder数据表与文件目录系统中是否一致
        /// </summary>
        /// <param name="ip">目标检查ip地址</param>
        /// <param name="port">目标检查端口</param>
        /// <param name="winUser">winuser</param>
        /// <param name="winUserPwd">winUserPwd</param>
        /// <param name="path">目标路径</param>
        /// <param name="folderName">目标文件夹名称</param>
        /// <returns></returns>
        public bool CheckFolders(int appId, string ip, string port, string winUser, string winUserPwd, string folderName, string path, ref string errMsg)
        {
            XmlDocument xd = new XmlDocument();
            try
            {
                // Obtains the shared command object used for remote disk listing and folder
                // creation. If none is available, the method returns false without setting errMsg.
                NFSCmd.GetNFSCmd(st);
                if (NFSCmd.g_oNFSCmd == null)
                {
                    return false;
                }
                if (ip.IndexOf("127.0.0.1") > -1)
                {
                    errMsg = ResourceExternal.Name(43914);
                    SetErr(ResourceExternal.Name(43914));
                    return false;
                }
                string strDrive = "";
                // The port string is converted with Convert.ToInt32. A non-numeric port throws and
                // ends in the outer catch. An empty listing is treated as failure to reach the
                // server.
                strDrive = NFSCmd.g_oNFSCmd.ListDisk(ip, Convert.ToInt32(port), winUser, winUserPwd);
                if (string.IsNullOrEmpty(strDrive))
                {
                    errMsg = ResourceExternal.ErrMsg(43915, new string[] { ip }) + " " + NFSCmd.g_oNFSCmd.ErrDesc;
                    SetErr(ResourceExternal.ErrMsg(43915, new string[] { ip }) + " " + NFSCmd.g_oNFSCmd.ErrDesc);
                    return false;
                }
                XmlElement DiskInfoListXml;
                try
                {
                    xd.LoadXml(strDrive);
                    DiskInfoListXml = xd.DocumentElement;
                }
                catch (Exception)
                {
                    // The message uses the first two characters of the target path, for example
                    // "D:" from "D:/Data/App".
                    errMsg = ResourceExternal.ErrMsg(43916, new string[] { path.Substring(0, 2) });
                    SetErr(43916, new string[] { path.Substring(0, 2) });
                    return false;
                }
                List<string> sysDrives = new List<string>();
                // Collects each distinct disk name reported by the server, for matching against
                // the target path below.
                foreach (XmlElement disk in DiskInfoListXml.SelectNodes("/DiskInfoList/disk"))
                {
                    if (!sysDrives.Contains(disk.GetAttribute("name")))
                    {
                        sysDrives.Add(disk.GetAttribute("name"));
                    }
                }
                string sDisk = path;
                // Walks up from the target path using ParentPath. It stops when the current value
                // is a listed disk, is "/", or no longer contains "/". What remains is taken as
                // the disk the path lives on.
                while (sDisk.Contains("/"))
                {
                    if (sysDrives.Contains(sDisk) || sDisk == "/")
                    {
                        break;
                    }
                    sDisk = sDisk.ParentPath();
                }
                // The value left by the walk must match a reported disk name, otherwise the target
                // path is treated as not being on any disk of that server.
                if (DiskInfoListXml.SelectSingleNode("/DiskInfoList/disk[@name='" + sDisk + "']") == null)
                {
                    errMsg = ResourceExternal.Name(43917) + " " + NFSCmd.g_oNFSCmd.ErrDesc;
                    SetErr(ResourceExternal.Name(43917) + " " + NFSCmd.g_oNFSCmd.ErrDesc);
                    return false;
                }
                // Even when the disk exists, the Mk call on the full target path must succeed
                // before any database check is made. Its failure uses the same message 43917.
                if (!NFSCmd.g_oNFSCmd.Mk(ip, Convert.ToInt32(port), winUser, winUserPwd, path, false))
                {
                    errMsg = ResourceExternal.Name(43917) + " " + NFSCmd.g_oNFSCmd.ErrDesc;
                    SetErr(ResourceExternal.Name(43917) + " " + NFSCmd.g_oNFSCmd.ErrDesc);
                    return false;
                }
                // The application's database is resolved only after the remote checks pass. An
                // unknown app id returns false without setting errMsg.
                string dbName = m_oEsAppRepo.GetDBNameByAppId(appId);
                if (string.IsNullOrEmpty(dbName))
                {
                    return false;
                }
                NFSFolderRepo nfsFolderRepo = new NFSFolderRepo();
                nfsFolderRepo.Connect(st, dbName);
                // Loads the folder with the given name into the repository, so the overlap check
                // below runs against that record.
                nfsFolderRepo.GetOne(0, 0, "", folderName);
                if (nfsFolderRepo.ErrNumber != 0)
                {
                    ThrowError(nfsFolderRepo.ErrInfo);
                }
                // Fails with message 43918 when CheckNFSFolderPathCross returns false for this ip
                // and path.
                if (!nfsFolderRepo.CheckNFSFolderPathCross(ip, path))
                {
                    errMsg = ResourceExternal.Name(43918);
                    SetErr(43918);
                    return false;
                }
                // On success errMsg is also filled, with message 43919, so callers can show a
                // result text on both outcomes.
                errMsg = ResourceExternal.Name(43919);
                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRestore.CheckFolders:" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// 获取ESSystem数据库路径
        /// </summary>
        /// <returns></returns>
        public string GetESSystemDBPath()
        {
            try
            {
                // This query is not reconnected, so it reads SysFiles through the ESSystem
                // connection set up in Connect.
                ClearValuesAndFilter();
                MainTable.SetFilter("Name", "ESSystem_data");
                if (!MainTable.GetOne("", false))
                {
                    ThrowError(MainTable.ErrInfo);
                }
                // Returns only the directory part of the stored file name, for example "C:\Data"
                // from "C:\Data\ESSystem.mdf". Any failure returns an empty string with the error
                // recorded.
                FileInfo fi = new FileInfo(MainTable.GetFldValue<string>("FileName", 0));
                return fi.DirectoryName;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRestore.GetESSystemDBPath:" + e.Message);
                return "";
            }
        }

        /// <summary>
        /// 还原ESSystem.DB文件后修改指定数据库ESSystem_NFSServer和ES_NFSFolder数据表中与系统文件夹相关的数据
        /// </summary>
        public bool ChangeDBAfterRestoreSystemNFS(int appId, string serverIp, string serverPort, string winUser, string winUserPwd, string folderPath)
        {
            bool bExistInOwnTrans = false;
            try
            {
                // Unlike ChangeDBAfterRestoreNFSFiles, this method does not switch
                // m_oConnState.db. The two repositories are connected directly to the
                // application's database instead.
                BeginTrans(ref bExistInOwnTrans);
                ClearValuesAndFilter();
                string dbName = m_oEsAppRepo.GetDBNameByAppId(appId);
                if (string.IsNullOrEmpty(dbName))
                {
                    return false;
                }
                NFSServerRepo nfsServerRepo = new NFSServerRepo();
                nfsServerRepo.Connect(st, dbName);
                // The server's host information is replaced first. A failure is thrown so the
                // catch records it and the folder update is skipped.
                if(!nfsServerRepo.UpdateHostInfo(serverIp, serverPort, winUser, winUserPwd))
                {
                    ThrowError(nfsServerRepo.ErrInfo);
                }
                NFSFolderRepo nfsFolderRepo = new NFSFolderRepo();
                nfsFolderRepo.Connect(st, dbName);
                // Rewrites the system folder path in the application's database. The commit below
                // is reached only when both repository updates succeed.
                if(!nfsFolderRepo.UpdateSysNFSFolderPath(folderPath))
                {
                    ThrowError(nfsFolderRepo.ErrInfo);
                }
                return CommitTrans(ref bExistInOwnTrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESRestore.ChangeDBAfterRestoreSystemNFS:" + e.Message);
                return false;
            }
            finally
            {
                // Always ends the transaction this call may have opened, including after the early
                // return for an unknown app id.
                EndTrans(bExistInOwnTrans);
            }
        }

    }
}
