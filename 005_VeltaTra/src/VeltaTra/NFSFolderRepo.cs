/*
 * Maps NFS folder rows onto cNFSFolder objects through a BOSet base, which holds the main table,
 * the named sub tables and the transaction state. It also manages each folder's access entries,
 * deletion, uniqueness checks and path-overlap checks. Init_ declares the whole schema once at
 * construction. Most public methods then clear or set filters on MainTable or a SubTable, run one
 * or more queries or writes, and copy rows to or from objects with _GetBO, _SetBO or
 * _SetBO_NFSAuth. Writing methods bracket their work with BeginTrans, CommitTrans and EndTrans
 * through a local flag, and most failures come back as false, null or an empty string with the
 * error stored by SetErr.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Principal;
using System.Xml;

using CLDBCommon;
using VeltaTra;

namespace VeltaTra
{
    /// <summary>
    /// Repository for NFS folders, their servers and their access lists. Filters and loaded rows
    /// live on the shared BOSet tables between calls, so one call's leftover state is visible to
    /// the next unless it is cleared.
    /// </summary>
    public class NFSFolderRepo:BOSet
    {
        /// <summary>
        /// Second repository, which Connect attaches to the ESSystem database.
        /// CheckNFSFolderPathCross reads the application list from it and then visits each
        /// application database in turn.
        /// </summary>
        ESApplicationRepo m_oEsAppRepo = new ESApplicationRepo();

        /// <summary>
        /// Runs Init_ at construction, so every table and field is declared before Connect or any
        /// query.
        /// </summary>
        public NFSFolderRepo()
        {
            Init_();
        }

        /// <summary>
        /// Declares the main table and seven sub tables that the methods below read and write. Each
        /// AddFldInMain or AddFldInSub call names a column, its type, a display name and a length,
        /// with 0 given for non-text columns.
        /// </summary>
        protected override void Init_()
        {
            // ES_NFSFolder is the table name and ES_v_NFSFolder the view name given for the main
            // table. ServerName, Ip, Port, WinUser and WinUserPwd are read from the main table by
            // _GetBO but are never written by _SetBO.
            SetMainTable("ES_NFSFolder", "ES_v_NFSFolder", "", "", "", "");

            // The final true argument is passed only for id columns: FolderId here, and AppId,
            // AuthId, DeptId and ServerId in the sub tables below.
            AddFldInMain("FolderId", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                0, true);
            AddFldInMain("AppId", ESDataTypes.eInt,
              GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInMain("IsHostDir", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                0, false);
            AddFldInMain("ServerId", ESDataTypes.eInt,
              GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInMain("FolderName", ESDataTypes.eText,
              GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInMain("FolderDesc", ESDataTypes.eText,
             GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
            AddFldInMain("Path", ESDataTypes.eText,
              GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 420, false);
            AddFldInMain("UseFor", ESDataTypes.eInt,
               GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInMain("DftAttSpace", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInMain("HostDirId", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            // ServerName through UpdTime use the long overload, whose extra arguments are
            // identical on all six; of these columns, only UpdTime passes false in place of true
            // right after CESEnum_SysId.none.
            AddFldInMain("ServerName", ESDataTypes.eText,
                 GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("Ip", ESDataTypes.eText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                100, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("Port", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("WinUser", ESDataTypes.eText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                50, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("WinUserPwd", ESDataTypes.eText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                50, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UpdTime", ESDataTypes.eDateTime,
                 GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            // Declares ServerId plus Path as a key pair on the main table. CheckUnique in path
            // mode tests the same pair.
            MainTable.AddAk("ServerId,Path", 0);

            // Application rows, given the ESSystem argument. CheckSystemFiles reads one
            // application's Db column from this table.
            AddSubTable("ES_Application", "", "", "", false,
               Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");
            AddFldInSub("ES_Application", "AppId", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_Application", "AppName", ESDataTypes.eText,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false);
            AddFldInSub("ES_Application", "Alias", ESDataTypes.eText,
                    GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false);
            AddFldInSub("ES_Application", "Db", ESDataTypes.eText,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false);
            AddFldInSub("ES_Application", "DbPath", ESDataTypes.eText,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false);
            AddFldInSub("ES_Application", "CreTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_Application", "NFSEnable", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_Application", "NFSMenuEnable", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_Application", "SaveFileInNFS", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_Application", "MultiPwd", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_Application", "MaxUn", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);

            // Rows that point at an NFS folder through NFSFolderId. CanDelete counts them, and
            // CheckSystemFiles uses their RelaFolder and PhyFileName values to find files on disk.
            AddSubTable("ES_v_CaseLink_CasePic_RcAdd", "", "", "", false,
             Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_v_CaseLink_CasePic_RcAdd", "RcId", ESDataTypes.eText,
                "", "", 50, false);
            AddFldInSub("ES_v_CaseLink_CasePic_RcAdd", "NFSFolderId", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_CaseLink_CasePic_RcAdd", "RelaFolder", ESDataTypes.eText,
                "", "", 100, false);
            AddFldInSub("ES_v_CaseLink_CasePic_RcAdd", "PhyFileName", ESDataTypes.eText,
                "", "", 256, false);

            // Stored access entries, one row per grant on a folder, with the view ES_v_NfsAuth
            // named alongside. SetAcl writes these rows, and GetAcl reads them when no userId is
            // given.
            AddSubTable("ES_NfsAuth", "ES_v_NfsAuth", "", "", false,
                    Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_NfsAuth", "AuthId", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_NfsAuth", "AuthType", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NfsAuth", "UserId", ESDataTypes.eInt,
               GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NfsAuth", "RoleId", ESDataTypes.eInt,
               GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NfsAuth", "DeptScope", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NfsAuth", "DeptIds", ESDataTypes.eText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false);
            AddFldInSub("ES_NfsAuth", "FolderId", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NfsAuth", "CreDir", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NfsAuth", "DelDir", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NfsAuth", "RenameDir", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NfsAuth", "CreFile", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NfsAuth", "UpdFile", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NfsAuth", "DeleteFile", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NfsAuth", "DownloadFile", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NfsAuth", "ListSub", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            // RoleName and UserName take the extra trailing argument and are only read into
            // entries; _SetBO_NFSAuth never writes them.
            AddFldInSub("ES_NfsAuth", "RoleName", ESDataTypes.eText, "", "", 50, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_NfsAuth", "UserName", ESDataTypes.eText, "", "", 300, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_NfsAuth", "UpdTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            // Links ES_NfsAuth.FolderId to the folder's FolderId, with cascade given as the first
            // delete action.
            AddFk("ES_NfsAuth", "FolderId", "FolderId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Per-user folder rows carrying connection details, permission flags and
            // Readable/Writeable columns. NFS_listRemoteDir and CheckAcl query it by flag and
            // folder name.
            AddSubTable("ES_v_NfsUserAuth", "", "", "", false,
                    Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_v_NfsUserAuth", "ServerId", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth", "FolderId", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth", "Path", ESDataTypes.eText,
               "", "", 420, false);
            AddFldInSub("ES_v_NfsUserAuth", "FolderName", ESDataTypes.eText,
               "", "", 50, false);
            AddFldInSub("ES_v_NfsUserAuth", "Ip", ESDataTypes.eText,
               "", "", 100, false);
            AddFldInSub("ES_v_NfsUserAuth", "Port", ESDataTypes.eInt,
               "", "", 0, false);

            AddFldInSub("ES_v_NfsUserAuth", "WinUser", ESDataTypes.eText,
               "", "", 50, false);
            AddFldInSub("ES_v_NfsUserAuth", "WinUserPwd", ESDataTypes.eText,
               "", "", 50, false);
            AddFldInSub("ES_v_NfsUserAuth", "UserId", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth", "CreDir", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth", "DelDir", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth", "RenameDir", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth", "CreFile", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth", "UpdFile", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth", "DeleteFile", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth", "ListSub", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth", "Readable", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth", "Writeable", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth", "DownLoadFile", ESDataTypes.eInt,
                "", "", 0, false);

            // Per-user access entries with user and role names. GetAcl reads it for a given userId
            // and FolderId, using the same column names as ES_NfsAuth.
            AddSubTable("ES_v_NfsUserAuth_Max", "", "", "", false,
                    Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_v_NfsUserAuth_Max", "AuthId", ESDataTypes.eInt,
               "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "FolderId", ESDataTypes.eInt,
               "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "AuthType", ESDataTypes.eInt,
               "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "UserId", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "UserName", ESDataTypes.eText,
                "", "", 300, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "RoleId", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "RoleName", ESDataTypes.eText,
                "", "", 50, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "DeptScope", ESDataTypes.eInt, "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "DeptIds", ESDataTypes.eText, "", "", 200, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "CreDir", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "DelDir", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "RenameDir", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "CreFile", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "UpdFile", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "DeleteFile", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "DownLoadFile", ESDataTypes.eInt,
                "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max", "ListSub", ESDataTypes.eInt,
                "", "", 0, false);

            // Per-user folder rows with connection details. GetUserFolderAci merges their flags by
            // folder name, and GetUserFolder exports them as XML.
            AddSubTable("ES_v_NfsUserAuth_Max_0", "", "", "", false,
                    Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "FolderName", ESDataTypes.eText, "", "", 50, false);
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "UserId", ESDataTypes.eInt, "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "Ip", ESDataTypes.eText, "", "", 100, false);
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "Port", ESDataTypes.eInt, "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "Path", ESDataTypes.eText, "", "", 420, false);
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "WinUser", ESDataTypes.eText, "", "", 50, false);
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "WinUserPwd", ESDataTypes.eText, "", "", 50, false);
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "CreDir", ESDataTypes.eInt, "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "DelDir", ESDataTypes.eInt, "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "RenameDir", ESDataTypes.eInt, "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "CreFile", ESDataTypes.eInt, "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "UpdFile", ESDataTypes.eInt, "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "DeleteFile", ESDataTypes.eInt, "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "DownloadFile", ESDataTypes.eInt, "", "", 0, false);
            AddFldInSub("ES_v_NfsUserAuth_Max_0", "ListSub", ESDataTypes.eInt, "", "", 0, false);

            // Department lookup that GetAcl uses to turn an entry's DeptIds into DeptNames.
            AddSubTable("ES_Dept", "", "", "", false,
              Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_Dept", "DeptId", ESDataTypes.eInt, "", "", 0, true);
            AddFldInSub("ES_Dept", "DeptName", ESDataTypes.eText, GetDisplayName(Enum_DispName.dept_name), "", 50, false);

            // Server rows, removed by DeleteNFSServerByLastFolder once the last folder on a server
            // is gone.
            AddSubTable("ES_NFSServer", "", "", "", false,
               Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_NFSServer", "ServerId", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_NFSServer", "ServerName", ESDataTypes.eText,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInSub("ES_NFSServer", "Ip", ESDataTypes.eText,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false);
            AddFldInSub("ES_NFSServer", "Port", ESDataTypes.eInt,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NFSServer", "ServerDesc", ESDataTypes.eText,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
            AddFldInSub("ES_NFSServer", "CreTime", ESDataTypes.eDateTime,
               GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_NFSServer", "WinUser", ESDataTypes.eText,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInSub("ES_NFSServer", "WinUserPwd", ESDataTypes.eText,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInSub("ES_NFSServer", "UpdTime", ESDataTypes.eDateTime,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        }

        /// <summary>
        /// Builds a cNFSFolder from row index of MainTable and marks it ExistsInDB, so Save and
        /// SetAcl treat it as an existing row. FolderId, ServerId and Path are also copied into
        /// their _0 twins, which _SetBO later passes beside the current values. IsHostDir and
        /// DftAttSpace are stored as integers: any nonzero value reads as true.
        /// </summary>
        private cNFSFolder _GetBO(int index = 0)
        {
            cNFSFolder nfsFolder;
            nfsFolder = new cNFSFolder();
            nfsFolder.ExistsInDB = true;
            nfsFolder.FolderId = MainTable.GetFldValue<int>("FolderId", index, false);
            // Save and SetAcl test FolderId_0 for 0 to decide whether a folder is new, so a loaded
            // folder must carry its real id here.
            nfsFolder.FolderId_0 = nfsFolder.FolderId;
            nfsFolder.IsHostDir = MainTable.GetFldValue<int>("IsHostDir", index, false) != 0;
            nfsFolder.ServerId = MainTable.GetFldValue<int>("ServerId", index, false);
            nfsFolder.ServerId_0 = nfsFolder.ServerId;
            nfsFolder.FolderName = MainTable.GetFldValue<string>("FolderName", index, false);
            nfsFolder.Path = MainTable.GetFldValue<string>("Path", index, false);
            nfsFolder.Path_0 = nfsFolder.Path;
            nfsFolder.AppId = MainTable.GetFldValue<int>("AppId", index, false);
            nfsFolder.UseFor = MainTable.GetFldValue<int>("UseFor", index, false);
            nfsFolder.DftAttSpace = MainTable.GetFldValue<int>("DftAttSpace", index, false) != 0;
            nfsFolder.Desc = MainTable.GetFldValue<string>("FolderDesc", index, false);
            // Server details filled on read only; changing them on the object has no effect when
            // the folder is saved.
            nfsFolder.ServerName = MainTable.GetFldValue<string>("ServerName", index, false);
            nfsFolder.Ip = MainTable.GetFldValue<string>("Ip", index, false);
            nfsFolder.Port = MainTable.GetFldValue<int>("Port", index, false);
            nfsFolder.HostDirId = MainTable.GetFldValue<int>("HostDirId", index, false);
            nfsFolder.WinUser = MainTable.GetFldValue<string>("WinUser", index, false);
            nfsFolder.WinUserPwd = MainTable.GetFldValue<string>("WinUserPwd", index, false);
            return nfsFolder;
        }

        /// <summary>
        /// Writes only the folder's own columns. Server columns such as ServerName, Ip and WinUser
        /// are never written here.
        /// </summary>
        private void _SetBO(cNFSFolder x, int index = 0)
        {
            // The three columns of the key pair and the id are written with both the current and
            // the _0 value; the other columns take only the current value.
            MainTable.SetFldValue("FolderId", x.FolderId, x.FolderId_0, index);
            // Booleans are stored as 1 or 0, the inverse of the nonzero test in _GetBO.
            MainTable.SetFldValue("IsHostDir", x.IsHostDir ? 1 : 0, index);
            MainTable.SetFldValue("ServerId", x.ServerId, x.ServerId_0, index);
            MainTable.SetFldValue("FolderName", x.FolderName, index);
            MainTable.SetFldValue("FolderDesc", x.Desc, index);
            MainTable.SetFldValue("Path", x.Path, x.Path_0, index);
            MainTable.SetFldValue("AppId", x.AppId, index);
            MainTable.SetFldValue("UseFor", x.UseFor, index);
            MainTable.SetFldValue("DftAttSpace", x.DftAttSpace ? 1 : 0, index);
            MainTable.SetFldValue("HostDirId", x.HostDirId, index);
        }

        /// <summary>
        /// Writes one access entry into row index of the ES_NfsAuth sub table, storing each
        /// permission as 1 or 0. DelFile goes to the DeleteFile column. UserName, RoleName and
        /// DeptNames are not written.
        /// </summary>
        private void _SetBO_NFSAuth(cNFSFolderAci aci, int index)
        {
            BOTable aclTable = SubTable("ES_NfsAuth");
            aclTable.SetFldValue("AuthId", aci.AuthId, index);
            aclTable.SetFldValue("AuthType", aci.AuthType, index);

            aclTable.SetFldValue("DeptScope", aci.DeptScope, index);
            aclTable.SetFldValue("DeptIds", aci.DeptIds, index);

            aclTable.SetFldValue("FolderId", aci.FolderId, index);
            aclTable.SetFldValue("UserId", aci.UserId, index);
            aclTable.SetFldValue("RoleId", aci.RoleId, index);
            aclTable.SetFldValue("CreDir", aci.CreDir ? 1 : 0, index);
            aclTable.SetFldValue("DelDir", aci.DelDir ? 1 : 0, index);
            aclTable.SetFldValue("RenameDir", aci.RenameDir ? 1 : 0, index);
            aclTable.SetFldValue("CreFile", aci.CreFile ? 1 : 0, index);
            aclTable.SetFldValue("UpdFile", aci.UpdFile ? 1 : 0, index);
            aclTable.SetFldValue("DeleteFile", aci.DelFile ? 1 : 0, index);
            aclTable.SetFldValue("DownLoadFile", aci.DownLoadFile ? 1 : 0, index);
            aclTable.SetFldValue("ListSub", aci.ListSub ? 1 : 0, index);
        }

        /// <summary>
        /// Connects this set using the given state and optional database. It then always connects
        /// the application repo to ESSystem, whatever otherDB holds. localDbKey is accepted but not
        /// used.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, otherDB);
            m_oEsAppRepo.Connect(st, "ESSystem");
        }

        /// <summary>
        /// Returns the folders that match the filter, or null with the error set when the query
        /// fails or throws. A null filter becomes a new, empty one. Each option adds a condition
        /// only when it is set: a nonzero id, a non-empty string or a true flag. Both NoUse and a
        /// nonzero AppId put a filter on the AppId column.
        /// </summary>
        public cNFSFolders GetAll(CESType_FolderFilter filter)
        {
            try
            {
                if (filter == null)
                {
                    filter = new CESType_FolderFilter();
                }
                // Drops values and filters left on the tables by earlier calls, so only this
                // filter's conditions apply.
                ClearValuesAndFilter();
                if (!string.IsNullOrEmpty(filter.ServerName))
                {
                    MainTable.SetFilter("ServerName", filter.ServerName);
                }
                if (filter.ServerId != 0)
                {
                    MainTable.SetFilter("ServerId", filter.ServerId);
                }
                if (filter.NoUse)
                {
                    MainTable.SetFilter("AppId", 0);
                }
                // Only true adds a condition. A false IsHostDir leaves host directories and
                // ordinary folders both in the result.
                if (filter.IsHostDir)
                {
                    MainTable.SetFilter("IsHostDir", filter.IsHostDir);
                }
                if (filter.AppId != 0)
                {
                    MainTable.SetFilter("AppId", filter.AppId);
                }
                // ExceptNames is passed as one string with the "not in" operator, to exclude those
                // folder names.
                if (!string.IsNullOrEmpty(filter.ExceptNames))
                {
                    MainTable.SetFilter("FolderName", filter.ExceptNames, "not in");
                }
                if (!MainTable.GetList(false))
                {
                    SetErr(MainTable.ErrInfo);
                    return null;
                }
                cNFSFolders folders;
                cNFSFolder folder;
                folders = new cNFSFolders();
                // One object per loaded row, in the order the query returned them; an empty result
                // gives an empty collection rather than null.
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    folder = _GetBO(i);
                    folders.Add(folder);
                }
                return folders;
            }
            catch (Exception ex)
            {
                SetErr("Error in NFSFolderRepo.GetAll:" + ex.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
        }

        /// <summary>
        /// Loads the first folder that matches the arguments given; a zero id or serverId, an empty
        /// string or a false dft adds no condition. It returns null both when the query fails and
        /// when no row matches, and only the failure sets an error, so callers tell the two apart
        /// through ErrNumber. It adds its filters to whatever is already on MainTable without
        /// clearing first, as GetAcl does before calling it. With dft true it finds the folder
        /// flagged DftAttSpace = 1, which Save keeps unique.
        /// </summary>
        public cNFSFolder GetOne(int id = 0, int serverId = 0, string path = "", string folderName = "", bool dft = false)
        {
            try
            {
                if (id != 0)
                {
                    MainTable.SetFilter("FolderId", id);
                }
                if (serverId != 0)
                {
                    MainTable.SetFilter("ServerId", serverId);
                }
                if (!string.IsNullOrEmpty(path))
                {
                    MainTable.SetFilter("Path", path);
                }
                if (!string.IsNullOrEmpty(folderName))
                {
                    MainTable.SetFilter("FolderName", folderName);
                }
                if (dft)
                {
                    MainTable.SetFilter("DftAttSpace", 1);
                }
                if (!MainTable.GetOne())
                {
                    SetErr(MainTable.ErrInfo);
                    return null;
                }
                // A successful query can return no rows; that case yields null without setting an
                // error.
                if (MainTable.RecordNum == 0)
                {
                    return null;
                }
                // Uses row 0, the only row GetOne is expected to load.
                return _GetBO();
            }
            catch (Exception ex)
            {
                SetErr("Error in NFSFolderRepo.GetOne:" + ex.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
        }

        /// <summary>
        /// Inserts or updates one folder inside a transaction, and returns the commit result or
        /// false with the error set. A folder with FolderId_0 of 0, or with ExistsInDB false, gets
        /// a new id from the system id generator and is inserted; any other folder has its row
        /// updated. BeginTrans fills bInnerTrans, which CommitTrans and EndTrans then receive, and
        /// EndTrans runs in finally on every exit, including the early false returns. SetAcl calls
        /// this method while its own transaction is open.
        /// </summary>
        public bool Save(cNFSFolder nfsFolder)
        {
            bool bInnerTrans;

            bInnerTrans = false;
            try
            {
                ClearValuesAndFilter();
                BeginTrans(ref bInnerTrans);
                // When this folder is to become the default attachment space, every row currently
                // flagged DftAttSpace = 1 is reset to 0 first. After the save, only this folder
                // carries the flag. Example: if folder 4 is the default and folder 9 is saved with
                // DftAttSpace true, folder 4 drops to 0 and folder 9 is written with 1.
                if (nfsFolder.DftAttSpace)
                {
                    MainTable.SetFilter("DftAttSpace", 1);
                    MainTable.SetFldValue("DftAttSpace", 0);
                    // UpdateByFilter writes only the DftAttSpace column, on the rows matched by
                    // the filter above.
                    if (!MainTable.UpdateByFilter("DftAttSpace"))
                    {
                        SetErr(MainTable.ErrInfo);
                        return false;
                    }
                }
                if (nfsFolder.FolderId_0 == 0 || !nfsFolder.ExistsInDB)
                {
                    // The new id is written back into the caller's object, and FolderId_0 gets the
                    // same value, so _SetBO passes matching current and previous ids for a new
                    // row.
                    nfsFolder.FolderId = DBHelper.GetSysId(st, CESEnum_SysId.SysIdNFSFolderId);
                    nfsFolder.FolderId_0 = nfsFolder.FolderId;
                    _SetBO(nfsFolder);
                    if (!MainTable.Add2DB(-1, "", true))
                    {
                        SetErr(MainTable.ErrInfo);
                        return false;
                    }
                }
                else
                {
                    // Existing folder: _SetBO fills row 0 with the current values, and the _0
                    // twins carry the values that were loaded.
                    _SetBO(nfsFolder);
                    if (!MainTable.Update2DB())
                    {
                        SetErr(MainTable.ErrInfo);
                        return false;
                    }
                }
                // The return value is the commit result, so a failed commit makes Save return
                // false even though every write succeeded.
                return CommitTrans(ref bInnerTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in NFSFolderRepo.Save:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(bInnerTrans);
            }
        }

        /// <summary>
        /// Reports whether a folder can be deleted, meaning no row in the case-link view refers to
        /// it. An id of 0 returns true without a query. If rows refer to the folder, a numbered
        /// error is set and false is returned; a failed query or an exception also returns false
        /// with its error set. Delete does not call this check itself.
        /// </summary>
        public bool CanDelete(int id)
        {
            if (id == 0)
            {
                return true;
            }
            try
            {
                BOTable table = SubTable("ES_v_CaseLink_CasePic_RcAdd");
                table.SetFilter("NFSFolderId", id);
                if (!table.GetList(false))
                {
                    SetErr(table.ErrInfo);
                    return false;
                }
                if (table.RecordNum > 0)
                {
                    SetErr(42210);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in NFSFolderRepo.CanDelete:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// Deletes a folder and every folder whose HostDirId points to it, in one transaction.
        /// After the commit it removes the folder's server if no folder row is left on it. The
        /// folder is read first only to capture its ServerId, which the server cleanup needs once
        /// the row is gone. Example: deleting folder 7 on server 3 removes row 7 and every row with
        /// HostDirId 7; if no row with ServerId 3 remains, server 3 is deleted.
        /// </summary>
        public bool Delete(int id)
        {
            bool bInnerTrans;

            bInnerTrans = false;
            try
            {
                ClearValuesAndFilter();
                BeginTrans(ref bInnerTrans);
                MainTable.SetFilter("FolderId", id);
                // Reads only the ServerId column of the folder selected by id.
                if (!MainTable.GetOne("ServerId"))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                int serverId;

                serverId = MainTable.GetFldValue<int>("ServerId");
                if (!MainTable.Delete())
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                // Clears the FolderId filter before the second delete, so that delete is not also
                // limited to FolderId = id and reaches the child rows.
                ClearValuesAndFilter();
                MainTable.SetFilter("HostDirId", id);
                if (!MainTable.Delete())
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                // Server cleanup runs after this commit. Any error it records goes through SetErr,
                // but the returned value is still bResult.
                bool bResult = CommitTrans(ref bInnerTrans);
                DeleteNFSServerByLastFolder(serverId);

                return bResult;
            }
            catch (Exception ex)
            {
                SetErr("Error in NFSFolderRepo.Delete:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(bInnerTrans);
            }
        }

        /// <summary>
        /// Returns true when no folder clashes, false otherwise. With checkName true it looks for
        /// the same FolderName on any server; with checkName false it looks for the same Path on
        /// serverId, matching the ServerId,Path key declared in Init_. A clash sets one of two
        /// numbered errors, one per mode, and a failed query sets the table's error. Only FolderId
        /// is read, since the row count is all that matters. Earlier filters are not cleared first.
        /// </summary>
        public bool CheckUnique(string name, int serverId, bool checkName = true)
        {
            if (checkName)
            {
                MainTable.SetFilter("FolderName", name);
            }
            else
            {
                MainTable.SetFilter("Path", name);
                MainTable.SetFilter("ServerId", serverId);
            }
            if (!MainTable.GetList(false, "FolderId"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            if (MainTable.RecordNum > 0)
            {
                if (checkName)
                {
                    SetErr(42200);
                    return false;
                }
                SetErr(42209);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Looks up the folder by serverId, path and folderName through GetOne, returns it through
        /// nfsFolder, and returns its access entries. With userId 0 the entries are the stored
        /// ES_NfsAuth rows for the folder; otherwise they are the ES_v_NfsUserAuth_Max rows for
        /// that user and folder. A missing folder or a failed lookup returns an empty list, and
        /// nfsFolder can then be null. A failed entry or department query returns null. The
        /// returned list is the object attached to nfsFolder.Acl.
        /// </summary>
        public cNFSFolderAcl GetAcl(string path, int serverId, string folderName,
            int userId, ref cNFSFolder nfsFolder)
        {
            ClearValuesAndFilter();
            BOTable table;
            string depts = "";
            cNFSFolderAcl acl = new cNFSFolderAcl();
            BOTable deptTable = SubTable("ES_Dept");
            cNFSFolderAci aci;
            bool bRetVal = false;
            // Passes id 0 and dft false, so only serverId, path and folderName narrow the lookup.
            nfsFolder = GetOne(0, serverId, path, folderName);
            // ErrNumber is checked as well as null, because GetOne returns null both for a missing
            // row and for a failed query.
            if (ErrNumber != 0 || nfsFolder == null)
            {
                return acl;
            }
            // The list is attached before it is filled, so entries added in the loop show up on
            // the folder.
            nfsFolder.Acl = acl;
            // A folder whose FolderId is 0 keeps the empty list.
            if (nfsFolder.FolderId != 0)
            {
                if (userId == 0)
                {
                    table = SubTable("ES_NfsAuth");
                    table.SetFilter("FolderId", nfsFolder.FolderId);
                    bRetVal = table.GetList(false);
                }
                else
                {
                    table = SubTable("ES_v_NfsUserAuth_Max");
                    table.SetFilter("UserId", userId);
                    table.SetFilter("FolderId", nfsFolder.FolderId);
                    bRetVal = table.GetList(false);
                }
                if (!bRetVal)
                {
                    SetErr(table.ErrInfo);
                    return null;
                }
                if (table.RecordNum > 0)
                {
                    // Copies each row into an entry. Permission columns are integers, and any
                    // nonzero value reads as true.
                    for (int i = 0; i < table.RecordNum; i++)
                    {
                        aci = new cNFSFolderAci();
                        aci.AuthId = table.GetFldValue<int>("AuthId", i);
                        aci.FolderId = table.GetFldValue<int>("FolderId", i);
                        aci.AuthType = table.GetFldValue<int>("AuthType", i);
                        aci.UserId = table.GetFldValue<int>("UserId", i);
                        aci.UserName = table.GetFldValue<string>("UserName", i);
                        aci.RoleId = table.GetFldValue<int>("RoleId", i);
                        aci.RoleName = table.GetFldValue<string>("RoleName", i);
                        aci.DeptScope = table.GetFldValue<int>("DeptScope", i);
                        aci.DeptIds = table.GetFldValue<string>("DeptIds", i);
                        aci.CreDir = table.GetFldValue<int>("CreDir", i) != 0;
                        aci.CreFile = table.GetFldValue<int>("CreFile", i) != 0;
                        aci.DelDir = table.GetFldValue<int>("DelDir", i) != 0;
                        aci.DelFile = table.GetFldValue<int>("DeleteFile", i) != 0;
                        aci.DownLoadFile = table.GetFldValue<int>("DownloadFile", i) != 0;
                        aci.RenameDir = table.GetFldValue<int>("RenameDir", i) != 0;
                        aci.UpdFile = table.GetFldValue<int>("UpdFile", i) != 0;
                        aci.ListSub = table.GetFldValue<int>("ListSub", i) != 0;
                        // Entries with a nonzero DeptScope and a non-empty DeptIds get readable
                        // department names. The ids go to SetFilterIn, and each DeptName returned
                        // is appended to one string by Pubfunc.f_appItemToList.
                        if (aci.DeptScope != 0 && !string.IsNullOrEmpty(aci.DeptIds))
                        {
                            deptTable.SetFilterIn("DeptId", aci.DeptIds);
                            bRetVal = deptTable.GetList(false, "DeptName");
                            if (!bRetVal)
                            {
                                SetErr(deptTable.ErrInfo);
                                return null;
                            }

                            // depts is reset for each entry, so one entry's department names never
                            // carry over to the next.
                            depts = "";
                            for (int j = 0; j < deptTable.RecordNum; j++)
                            {
                                Pubfunc.f_appItemToList(deptTable.GetFldValue<string>("DeptName", j), ref depts);
                            }
                            aci.DeptNames = depts;
                        }
                        acl.Add(aci);
                    }
                }
            }
            return acl;
        }

        /// <summary>
        /// Replaces a folder's whole access list and returns the commit result. A folder already in
        /// the database has all its ES_NfsAuth rows deleted; a new folder is saved first so that it
        /// has a FolderId. Every entry in folder.Acl is then written to one sub-table row, where
        /// entry i goes to row i, and all rows are added with one Add2DB call. With an empty Acl,
        /// the old rows are still deleted.
        /// </summary>
        public bool SetAcl(cNFSFolder folder)
        {
            bool bInnerTrans = false;
            try
            {
                ClearValuesAndFilter();
                BeginTrans(ref bInnerTrans);
                BOTable table = SubTable("ES_NfsAuth");
                // Uses the same new-folder test as Save. The new id that Save assigns is on the
                // folder before the entries below copy it.
                if (folder.FolderId_0 == 0 || !folder.ExistsInDB)
                {
                    if (!Save(folder))
                    {
                        return false;
                    }
                }
                else
                {
                    table.SetFilter("FolderId", folder.FolderId);
                    if (!table.Delete())
                    {
                        SetErr(table.ErrInfo);
                        return false;
                    }
                }
                cNFSFolderAci aci;
                for (int i = 0; i < folder.Acl.Count; i++)
                {
                    aci = folder.Acl[i];
                    if (aci.AuthId == 0)
                    {
                        // Entries with AuthId 0 get a fresh id from the system id generator. The
                        // id is written back into the caller's entry, so the same entry keeps its
                        // id on a later call.
                        aci.AuthId = DBHelper.GetSysId(st, CESEnum_SysId.SysIdNFSAuthId);
                    }
                    // Every entry is stamped with this folder's id, overriding any FolderId it
                    // carried.
                    aci.FolderId = folder.FolderId;
                    _SetBO_NFSAuth(aci, i);
                }
                if (!table.Add2DB(-1, "", false))
                {
                    SetErr(table.ErrInfo);
                    return false;
                }
                return CommitTrans(ref bInnerTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in NFSFolderRepo.SetAcl:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(bInnerTrans);
            }
        }

        /// <summary>
        /// Computes one merged permission set for userId on folderName. Each ES_v_NfsUserAuth_Max_0
        /// row for the user is keyed by its FolderName, and its flags turn from nonzero integers
        /// into booleans. Returns null with the error set when the query fails, and an all-false
        /// set when no row matches. Two rows with the same FolderName make Dictionary.Add throw an
        /// ArgumentException, which reaches the caller.
        /// </summary>
        public cNFSAci GetUserFolderAci(int userId, string folderName)
        {
            Dictionary<string, cNFSAci> dict = new Dictionary<string, cNFSAci>();
            BOTable table = SubTable("ES_v_NfsUserAuth_Max_0");
            table.SetFilter("UserId", userId);
            if (!table.GetList(false))
            {
                SetErr(table.ErrInfo);
                return null;
            }

            for (int i = 0; i < table.RecordNum; i++)
            {
                cNFSAci aci = new cNFSAci();
                aci.CreDir = table.GetFldValue<int>("CreDir", i) != 0;
                aci.CreFile = table.GetFldValue<int>("CreFile", i) != 0;
                aci.DelDir = table.GetFldValue<int>("DelDir", i) != 0;
                aci.DelFile = table.GetFldValue<int>("DeleteFile", i) != 0;
                aci.DownLoadFile = table.GetFldValue<int>("DownloadFile", i) != 0;
                aci.RenameDir = table.GetFldValue<int>("RenameDir", i) != 0;
                aci.UpdFile = table.GetFldValue<int>("UpdFile", i) != 0;
                aci.ListSub = table.GetFldValue<int>("ListSub", i) != 0;
                string name = table.GetFldValue<string>("FolderName", i);
                dict.Add(name, aci);
            }

            cNFSAci acl = new cNFSAci();

            foreach (string key in dict.Keys)
            {
                // A row applies when its name equals folderName, or when folderName starts with
                // the name plus the directory separator. Each flag is then ORed across all
                // applying rows. Example with backslash: rows A granting CreDir and A\B granting
                // DelFile give A\B\C both flags, while AB gets neither, since the separator is
                // required.
                if (key == folderName || folderName.StartsWith(key + Path.DirectorySeparatorChar))
                {
                    acl.CreDir = acl.CreDir || dict[key].CreDir;
                    acl.CreFile = acl.CreFile || dict[key].CreFile;
                    acl.DelDir = acl.DelDir || dict[key].DelDir;
                    acl.DelFile = acl.DelFile || dict[key].DelFile;
                    acl.DownLoadFile = acl.DownLoadFile || dict[key].DownLoadFile;
                    acl.RenameDir = acl.RenameDir || dict[key].RenameDir;
                    acl.UpdFile = acl.UpdFile || dict[key].UpdFile;
                    acl.ListSub = acl.ListSub || dict[key].ListSub;
                }
            }
            return acl;
        }

        /// <summary>
        /// Returns the user's ES_v_NfsUserAuth_Max_0 rows as XML text: one folder element per row
        /// inside a folders element. Each element carries name, path, server taken from Ip, port,
        /// winUser, winUserPwd, and each permission flag as its integer text. An empty string comes
        /// back when the user has no rows, and also on a failed query or an exception, with the
        /// error set in those cases. The folders element is never appended to doc; only its
        /// OuterXml text is used.
        /// </summary>
        public string GetUserFolder(int userId)
        {
            XmlDocument doc = new XmlDocument();

            try
            {
                XmlElement nfsFolders,nfsFolder;
                BOTable table = SubTable("ES_v_NfsUserAuth_Max_0");
                table.SetFilter("UserId", userId);
                if (!table.GetList(false))
                {
                    SetErr(table.ErrInfo);
                    return "";
                }
                nfsFolders = doc.CreateElement("folders");
                for (int i = 0; i < table.RecordNum; i++)
                {
                    nfsFolder = doc.CreateElement("folder");
                    nfsFolders.AppendChild(nfsFolder);
                    nfsFolder.SetAttribute("name", table.GetFldValue<string>("FolderName", i));
                    nfsFolder.SetAttribute("path", table.GetFldValue<string>("Path", i));
                    nfsFolder.SetAttribute("server", table.GetFldValue<string>("Ip", i));
                    nfsFolder.SetAttribute("port", table.GetFldValue<int>("Port", i).ToString());
                    nfsFolder.SetAttribute("winUser", table.GetFldValue<string>("WinUser", i));
                    nfsFolder.SetAttribute("winUserPwd", table.GetFldValue<string>("WinUserPwd", i));
                    nfsFolder.SetAttribute("creDir", table.GetFldValue<int>("CreDir", i).ToString());
                    nfsFolder.SetAttribute("delDir", table.GetFldValue<int>("DelDir", i).ToString());
                    nfsFolder.SetAttribute("renameDir", table.GetFldValue<int>("RenameDir", i).ToString());
                    nfsFolder.SetAttribute("creFile", table.GetFldValue<int>("CreFile", i).ToString());
                    nfsFolder.SetAttribute("updFile", table.GetFldValue<int>("UpdFile", i).ToString());
                    nfsFolder.SetAttribute("deleteFile", table.GetFldValue<int>("DeleteFile", i).ToString());
                    nfsFolder.SetAttribute("downloadFile", table.GetFldValue<int>("DownloadFile", i).ToString());
                    nfsFolder.SetAttribute("listSub", table.GetFldValue<int>("ListSub", i).ToString());
                }
                // No rows means no children, which is reported as an empty string rather than an
                // empty folders element.
                if (nfsFolders.HasChildNodes)
                {
                    return nfsFolders.OuterXml;
                }
                return "";
            }
            catch (Exception ex)
            {
                SetErr("Error in NFSFolderRepo.GetUserFolder:" + ex.Message, CESEnum_ErrType.Customed, "");
                return "";
            }
        }

        /// <summary>
        /// Fills folders with FolderName values from ES_v_NfsUserAuth, each appended by
        /// Pubfunc.f_appItemToList, and returns true. With readable and writeable both false it
        /// returns false, with an empty list and no error. Readable alone queries Readable = 1 and
        /// Writeable = 0. Writeable queries Readable = 0 and Writeable = 1, passing an extra true
        /// argument to GetList. Both together then run a third query with both set to 1. The list
        /// is built from whatever rows the table holds after the last query that ran.
        /// </summary>
        public bool NFS_listRemoteDir(int userId, bool readable, bool writeable, ref string folders)
        {
            try
            {
                // Cleared at the start, so the caller's string is reset on every return path,
                // including the early false.
                folders = "";
                if (!readable && !writeable)
                {
                    return false;
                }
                ClearValuesAndFilter();
                BOTable table = SubTable("ES_v_NfsUserAuth");
                if (readable)
                {
                    table.SetFilter("Readable", 1);
                    table.SetFilter("Writeable", 0);
                    if (!table.GetList(false))
                    {
                        SetErr(table.ErrInfo);
                        return false;
                    }
                }

                if (writeable)
                {
                    table.SetFilter("Readable", 0);
                    table.SetFilter("Writeable", 1);
                    if (!table.GetList(false, "", "", true))
                    {
                        SetErr(table.ErrInfo);
                        return false;
                    }
                }

                if (readable && writeable)
                {
                    table.SetFilter("Readable", 1);
                    table.SetFilter("Writeable", 1);
                    if (!table.GetList(false, "", "", true))
                    {
                        SetErr(table.ErrInfo);
                        return false;
                    }
                }

                folders = "";
                for (int i = 0; i < table.RecordNum; i++)
                {
                    Pubfunc.f_appItemToList(table.GetFldValue<string>("FolderName", i), ref folders);
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in NFSFolderRepo.NFS_listRemoteDir:" + ex.Message, CESEnum_ErrType.Customed, "");
                folders = "";
                return false;
            }
        }

        /// <summary>
        /// Checks that the user holds the permission for aclType on remoteSpec or one of its
        /// ancestor folders, looking from the deepest level upward. On the first level found,
        /// hostDir gets that folder name and path gets its Path, but only if hostDir arrives empty.
        /// It returns true even when no level matches, and hostDir is then left as passed in. False
        /// means a query failed or threw, or a GetAcl error was recorded.
        /// </summary>
        public bool CheckAcl(string remoteSpec, int userId, CESEnum_AclType aclType, ref string hostDir, ref string path)
        {
            string child = "";
            string parent = "";
            int count;
            bool createSub = false;
            int umkDirId = 0;
            string orgServerDir = "";
            // Normalizes the spec. Example with backslash: "  A\\B\ " becomes "A\B" after trimming
            // spaces, collapsing the doubled separator and removing the trailing one.
            remoteSpec = remoteSpec.Trim();
            remoteSpec = remoteSpec.Replace(Path.DirectorySeparatorChar + "" + Path.DirectorySeparatorChar, Path.DirectorySeparatorChar + "");
            if (remoteSpec.EndsWith(Path.DirectorySeparatorChar + ""))
            {
                remoteSpec = remoteSpec.TrimEnd(Path.DirectorySeparatorChar);
            }
            try
            {
                BOTable table = SubTable("ES_v_NfsUserAuth");
                // Each aclType adds its required permission columns as filters. Any other aclType
                // adds none, so only the UserId and FolderName filters apply.
                switch (aclType)
                {
                    case CESEnum_AclType.CreDir:
                        table.SetFilter("CreDir", 1);
                        break;
                    // Downloading a file and downloading a folder both require the DownLoadFile
                    // flag.
                    case CESEnum_AclType.DownLoadFile:
                    case CESEnum_AclType.DownLoadFolder:
                        table.SetFilter("DownLoadFile", 1);
                        break;
                    case CESEnum_AclType.UpLoadFile:
                        table.SetFilter("CreFile", 1);
                        table.SetFilter("UpdFile", 1);
                        break;
                    case CESEnum_AclType.UpLoadFolder:
                        table.SetFilter("CreDir", 1);
                        table.SetFilter("CreFile", 1);
                        table.SetFilter("UpdFile", 1);
                        break;
                }

                table.SetFilter("UserId", userId);
                string[] preSpec = remoteSpec.Split(Path.DirectorySeparatorChar);

                count = preSpec.Length;
                // Only DownLoadFile treats the last segment as a file name and skips it as a
                // level. DownLoadFolder checks the whole spec as a folder. Example: "A\B\f.txt"
                // gives child "f.txt" and count 2, so the first query is for "A\B".
                if (aclType == CESEnum_AclType.DownLoadFile)
                {
                    child = preSpec[preSpec.Length - 1];
                    count--;
                }
                parent = remoteSpec;
                // Walks from the deepest folder level up to the first segment. Example for CreDir
                // on "A\B\C": "A\B\C" is queried first; if no row comes back, child becomes "C"
                // and the next pass queries "A\B".
                for (int i = count - 1; i > -1; i--)
                {
                    // Removes the last checked segment and its separator from parent. Example:
                    // "A\B\C" minus "C" gives "A\B".
                    if (!string.IsNullOrEmpty(child))
                        parent = parent.Substring(0, parent.Length - child.Length - 1);

                    table.SetFilter("FolderName", parent);
                    if (!table.GetList(false, "Path,ServerId,FolderId"))
                    {
                        SetErr(table.ErrInfo);
                        return false;
                    }
                    // No permitted row at this level, so the walk moves up a level.
                    if (table.RecordNum == 0)
                    {
                        // For UpLoadFile, after the first level that does not end the walk, CreDir
                        // is also required on the levels above.
                        if (!createSub && aclType == CESEnum_AclType.UpLoadFile)
                        {
                            createSub = true;
                            table.SetFilter("CreDir", 1);
                        }
                        child = preSpec[i];
                        continue;
                    }

                    // The deepest level found sets hostDir and path. A hostDir the caller already
                    // filled is kept.
                    if (string.IsNullOrEmpty(hostDir))
                    {
                        hostDir = parent;
                        path = table.GetFldValue<string>("Path", 0);
                    }

                    // A row with a positive FolderId stops the walk and records that folder's
                    // ServerId and Path for the GetAcl call below.
                    if (table.GetFldValue<int>("FolderId", 0) > 0)
                    {
                        umkDirId = table.GetFldValue<int>("ServerId", 0);
                        orgServerDir = table.GetFldValue<string>("Path", 0);
                        break;
                    }

                    if (!createSub && aclType == CESEnum_AclType.UpLoadFile)
                    {
                        createSub = true;
                        table.SetFilter("CreDir", 1);
                    }

                    child = preSpec[i];
                }
                if (umkDirId != 0)
                {
                    cNFSFolder nfsFolder = null;
                    // Only the error state of this call is used. The returned list and nfsFolder
                    // are discarded.
                    GetAcl(orgServerDir, umkDirId, "", userId, ref nfsFolder);
                    if (ErrNumber != 0)
                    {
                        return false;
                    }
                    // Falls back to the last parent queried when no level set hostDir during the
                    // walk.
                    if (string.IsNullOrEmpty(hostDir))
                    {
                        hostDir = parent;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in NFSFolderRepo.CheckAcl:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// Checks the files recorded for folderId in the case-link view against listings taken from
        /// the given server. Each RelaFolder under newFolderPath is listed through NFSCmd.ListFile,
        /// and all listed names go into one set. Every recorded PhyFileName is then looked up in
        /// that set, so a name counts as present if any listed subfolder holds it. A missing name
        /// sets a numbered error naming RelaFolder and PhyFileName, but the method still returns
        /// true. An empty or unparsable listing returns false with no error set.
        /// </summary>
        public bool CheckSystemFiles(string newServerIp, int newServerPort, string winUser, string winUserPwd, string newFolderPath, int appId, int folderId)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root;
                int i, j;
                Dictionary<string, string> existingFiles = new Dictionary<string, string>();
                // Obtains the shared NFSCmd instance through GetNFSCmd when g_oNFSCmd is null; the
                // ListFile calls below use g_oNFSCmd.
                if (NFSCmd.g_oNFSCmd == null)
                {
                    NFSCmd.GetNFSCmd(st);
                }
                if (appId > 0)
                {
                    // When appId is positive, that application's Db value is read and stored in
                    // m_oConnState.db before the view is queried.
                    BOTable applicationTable = SubTable("ES_Application");
                    applicationTable.SetFilter("AppId", appId);
                    if (!applicationTable.GetOne("Db"))
                    {
                        SetErr(applicationTable.ErrInfo);
                        return false;
                    }
                    m_oConnState.db = applicationTable.GetFldValue<string>("Db");
                }
                BOTable table = SubTable("ES_v_CaseLink_CasePic_RcAdd");
                table.SetFilter("NFSFolderId", folderId);
                if (!table.GetList(true, "RelaFolder"))
                {
                    SetErr(table.ErrInfo);
                    return false;
                }
                // No recorded files for this folder means there is nothing to compare, so the
                // check passes.
                if (table.RecordNum == 0)
                {
                    return true;
                }

                string folderName;
                string fileXmlStr;
                for (i = 0; i < table.RecordNum; i++)
                {
                    fileXmlStr = "";
                    folderName = table.GetFldValue<string>("RelaFolder", i);
                    // Lists newFolderPath, then the separator, then the RelaFolder value on the
                    // new server using the given Windows account.
                    fileXmlStr = NFSCmd.g_oNFSCmd.ListFile(newServerIp, newServerPort, 
                        winUser, winUserPwd, 
                        newFolderPath + Path.DirectorySeparatorChar + folderName);
                    if (string.IsNullOrEmpty(fileXmlStr))
                    {
                        return false;
                    }

                    try
                    {
                        // Each listing replaces doc's previous content, so names are collected
                        // into existingFiles before the next pass.
                        doc.LoadXml(fileXmlStr);
                    }
                    catch (Exception ex)
                    {
                        // A listing that is not valid XML ends the check with false and records no
                        // error.
                        ex.Source = "";
                        return false;
                    }
                    root = doc.DocumentElement;
                    if (root == null)
                    {
                        return false;
                    }
                    // Every child of the listing root is cast to XmlElement to read its name
                    // attribute. A name already in the set is skipped.
                    for (j = 0; j < root.ChildNodes.Count; j++)
                    {
                        string fileName = ((XmlElement)root.ChildNodes[j]).GetAttribute("name");
                        if (!existingFiles.ContainsKey(fileName))
                        {
                            existingFiles.Add(fileName, "");
                        }
                    }
                }
                table.ClearValues();
                // Second pass over the same view, this time reading each recorded file name
                // together with its RelaFolder.
                if (!table.GetList(false, "PhyFileName,RelaFolder"))
                {
                    SetErr(table.ErrInfo);
                    return false;
                }

                for (i = 0; i < table.RecordNum; i++)
                {
                    if (!existingFiles.ContainsKey(table.GetFldValue<string>("PhyFileName", i)))
                    {
                        SetErr(42211, "NFSFolder.CheckSysFiles",
                            table.GetFldValue<string>("RelaFolder", i) + Path.DirectorySeparatorChar
                            + table.GetFldValue<string>("PhyFileName", i));
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in NFSFolderRepo.CheckSystemFiles:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// Returns false when the new location overlaps an existing folder in any application
        /// database, and true when none does. It also returns false for empty newIPs or newPath, or
        /// after an error. newIPs and each folder's Ip are comma-separated lists. Folders that
        /// share at least one exact address are compared by path, and either path containing the
        /// other counts as an overlap. A nonzero folderId skips the folder whose ip, path and appId
        /// all match, so a folder being edited does not clash with itself.
        /// </summary>
        public bool CheckNFSFolderPathCross(string newIPs, string newPath, int folderId = 0, string ip = "", string path = "", int appId = 0)
        {
            try
            {
                ClearValuesAndFilter();
                string[] arrNewIps;
                string[] arrIps;
                if (string.IsNullOrEmpty(newIPs) || string.IsNullOrEmpty(newPath))
                {
                    return false;
                }
                int i, j, k;
                // Loads every application from ESSystem. Each application's Db decides which
                // database MainTable reads next.
                cESApplications apps = m_oEsAppRepo.GetAll();
                if (m_oEsAppRepo.ErrNumber != 0)
                {
                    ThrowError(m_oEsAppRepo.ErrInfo);
                }
                string db = "";

                cNFSFolder folder;
                cNFSFolders folders = new cNFSFolders();
                for (i = 0; i < apps.Count; i++)
                {
                    // MainTable is reconnected to each application's Db in turn. After the loop it
                    // stays connected to the last application's database.
                    MainTable.ClearValuesAndFilter();
                    db = apps[i].Db;
                    MainTable.Connect(st, db);
                    if (!MainTable.GetList(false))
                    {
                        ThrowError(MainTable.ErrInfo);
                    }
                    // Collects only Ip, Path and AppId from each folder, which is all the overlap
                    // test uses.
                    for (j = 0; j < MainTable.RecordNum; j++)
                    {
                        folder = new cNFSFolder();
                        folder.Ip = MainTable.GetFldValue<string>("Ip", j);
                        folder.Path = MainTable.GetFldValue<string>("Path", j);
                        folder.AppId = MainTable.GetFldValue<int>("AppId", j);
                        folders.Add(folder);
                    }
                }
                arrNewIps = newIPs.Split(',');
                for (i = 0; i < folders.Count; i++)
                {
                    folder = folders[i];
                    // With folderId 0 every folder is compared. Otherwise the folder matching ip,
                    // path and appId exactly is skipped.
                    if (folderId == 0 || folder.Ip != ip || folder.Path != path || folder.AppId != appId)
                    {
                        arrIps = folder.Ip.Split(',');
                        for (j = 0; j < arrNewIps.Length; j++)
                        {
                            for (k = 0; k < arrIps.Length; k++)
                            {
                                // Addresses must match exactly as strings after the comma split;
                                // no spaces are trimmed.
                                if (arrNewIps[j] == arrIps[k])
                                {
                                    // Both paths are lower-cased and end with a separator, so only
                                    // whole segments match. Example: "D:\Share\A" against
                                    // "d:\share" gives "d:\share\a\", which contains "d:\share\",
                                    // so it overlaps. "D:\ShareX" gives "d:\sharex\", which does
                                    // not contain "d:\share\", so it does not.
                                    string newPath2 = newPath.ToLower() + Path.DirectorySeparatorChar;
                                    string orgPath = folder.Path.ToLower() + Path.DirectorySeparatorChar;
                                    if (newPath2.IndexOf(orgPath) > -1 || orgPath.IndexOf(newPath2) > -1)
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in NFSFolderRepo.CheckNFSFolderPathCross:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// Deletes the ES_NFSServer row for serverId, but only once no folder row refers to that
        /// server; if any folder remains, it returns without a change. Delete calls it after
        /// committing a folder deletion. Errors go through SetErr, and since nothing is returned,
        /// Delete's result does not reflect them.
        /// </summary>
        private void DeleteNFSServerByLastFolder(int serverId)
        {
            ClearValuesAndFilter();

            bool bInnerTrans = false;
            try
            {
                BeginTrans(ref bInnerTrans);

                MainTable.SetFilter("ServerId", serverId);
                if (!MainTable.GetList(false, "FolderId"))
                {
                    ThrowError(MainTable.ErrInfo);
                }
                // Folders still use this server, so the method returns early; EndTrans in finally
                // still runs.
                if (MainTable.RecordNum > 0)
                {
                    return;
                }
                BOTable table = SubTable("ES_NFSServer");
                table.SetFilter("ServerId", serverId);
                if (!table.GetOne("ServerId"))
                {
                    ThrowError(table.ErrInfo);
                }
                if (!table.Delete())
                {
                    ThrowError(table.ErrInfo);
                }
                CommitTrans(ref bInnerTrans);
                return;
            }
            catch (Exception ex)
            {
                SetErr("Error in NFSFolderRepo.DeleteNFSServerByLastFolder:" + ex.Message, CESEnum_ErrType.Customed, "");
                return;
            }
            finally
            {
                EndTrans(bInnerTrans);
            }
        }

        /// <summary>
        /// Moves the Path of every folder with UseFor = 1 under folderPath, then writes all rows
        /// back in one Update2DB call inside a transaction. FolderId and Path are passed to
        /// Update2DB. Returns the commit result, or false with the error set.
        /// </summary>
        public bool UpdateSysNFSFolderPath(string folderPath)
        {
            bool bInnerTrans = false;
            try
            {
                BeginTrans(ref bInnerTrans);
                ClearValuesAndFilter();
                // Only folders whose UseFor is 1 are moved; rows with any other value keep their
                // paths.
                MainTable.SetFilter("UseFor", 1);
                if (!MainTable.GetList(false, "FolderId,ServerName,Path"))
                {
                    ThrowError(MainTable.ErrInfo);
                }
                string currPath;
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    currPath = MainTable.GetFldValue<string>("Path", i);
                    // New path: folderPath, a separator, the row's ServerName, then the old path's
                    // last segment with its leading separator. Example with backslash: folderPath
                    // "D:\Sys", ServerName "S1" and old Path "E:\old\Att" give "D:\Sys\S1\Att". An
                    // old path with no separator makes Substring throw, and the catch below then
                    // returns false.
                    currPath = folderPath + Path.DirectorySeparatorChar +
                        MainTable.GetFldValue<string>("ServerName", i)
                        + currPath.Substring(currPath.LastIndexOf(Path.DirectorySeparatorChar));
                    MainTable.SetFldValue("Path", currPath, i);
                }
                if (!MainTable.Update2DB(-1, "FolderId", "Path"))
                {
                    ThrowError(MainTable.ErrInfo);
                }
                return CommitTrans(ref bInnerTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in NFSFolderRepo.UpdateRootPath:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(bInnerTrans);
            }
        }
    }
}
