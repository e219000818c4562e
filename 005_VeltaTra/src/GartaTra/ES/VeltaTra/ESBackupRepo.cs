/*
 * Backs up application databases and, when asked, the files an application keeps on NFS servers.
 * Connect links the repository to the ESSystem database and its helper repositories. BackupApps
 * then turns application ids into database names, dumps each database through the backup object
 * for the current DBMS, and writes a log entry. When a file path is given and the application's
 * ES_HomeInfo flags allow it, it also downloads the backup folders and writes an NFSInfo.xml that
 * describes them. Backup file names combine the local time, database name, ES version and a tag
 * built from the database server's version text.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using CLDBCommon;
namespace GartaTra.ES.VeltaTra
{
	public class ESBackUpRepo : BOSet
	{
        #region 变量定义
        /// <summary>
        /// Created only in Connect, so Connect must run before FindNFSServer(int) or BackupApps;
        /// both use it to turn application ids into database names.
        /// </summary>
        ESApplicationRepo m_oEsAppRepo;/**< 实例资讯 */
        ESSysLogRepo m_oESSysRepo = new ESSysLogRepo();/**<系统日志 */
        /// <summary>
        /// Supplies the stored ES version and the database management tool passed to every dump in
        /// BackupApps.
        /// </summary>
        ESSysSettingRepo m_oESSysSettingRepo = new ESSysSettingRepo();
        

        #endregion

        #region  构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        public ESBackUpRepo()
            : base()
        {
            
            Init_();
        }
        #endregion
        /// <summary>
        /// 初始化
        /// </summary>
        protected override void Init_()
        {
            // ES_HomeInfo is read from each application database, not only from ESSystem.
            // FindNFSServer reconnects MainTable to the target db before it reads UseNfs and
            // SaveFileInNfs.
            this.SetMainTable("ES_HomeInfo", "", "", "", "", "");
            AddFldInMain("Id", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
                    true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UseNfs", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
                false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("SaveFileInNfs", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
                false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            // ES_Application lists the applications, and its Db column gives the database names
            // that FindNFSServer() walks through.
            AddSubTable("ES_Application", "", "", "", false, Enum_SaveAction.none,
                Enum_RelaType.One2Many, "ESSystem", "");
            AddFldInSub("ES_Application", "AppId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true,
                       CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Application", "Db", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false,
                            CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        }
        
        /// <summary>
        /// 从数据库中取基本信息
        /// </summary>
        protected override void GetBO_()
        {
        }
        /// <summary>
        /// 向数据库中存基本信息
        /// </summary>
        protected override void SetBO_()
        {
        }
        #region 功能函数

        #region 连接数据

        /// <summary>
        /// 连接数据库
        /// </summary>
        /// <param name="st">连接状态信息</param>
        /// <param name="localDbKey">本地文件路径</param>
        /// <param name="otherDB">他套db名=‘’则用esSystem</param>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
		{
			//esSystem
			base.Connect(st, "ESSystem","");
            // A new application repository replaces any earlier one on each Connect. The helper
            // repositories below reuse the same connection state.
            this.m_oEsAppRepo = new ESApplicationRepo();
            m_oEsAppRepo.Connect(st, "", "");
            m_oESSysRepo.Connect(st, "", "");
            m_oESSysSettingRepo.Connect(st, "", "");
		}
        #endregion

        #region 辅助函数

        /// <summary>
        /// Progress callback, used only when all applications are backed up. BackupApps passes 1
        /// with ESSystem, then i + 2 with each application database, just before that database is
        /// dumped.
        /// </summary>
        public delegate void SendDBName(int index,string db);

        public SendDBName m_oSendName { get; set; }
        #endregion
        /// <summary>
        /// 判断应用是否使用nfs上传
        /// </summary>
        /// <param name="appId">1-系统管理</param>
        /// <returns>成功返回true,失败返回false</returns>
        public bool FindNFSServer(int appId)
        {
            try
            {
                // Zero is rejected as a missing id before any lookup is made.
                if (appId == 0)
                {
                    SetErr("parameter is null", CESEnum_ErrType.Customed, "ESBackup.FindNFSServer");
                    return false;
                }
                // An empty database name falls through to the string overload, which returns
                // false.
                string db = m_oEsAppRepo.GetDBNameByAppId(appId);
                return FindNFSServer(db);

            }
            catch (Exception e)
            {
                SetErr("Error in ESBackUp.FindNFSServer:" + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        public bool FindNFSServer(string db)
        {
            try
            {
                if(string.IsNullOrEmpty(db))
                {
                    return false;
                }
                MainTable.Connect(st,db,"","");
                // Only the row with Id 1 is read. When that row is missing, RecordNum is 0 and the
                // result is false, not an error.
                MainTable.SetFilter("Id",1);
                if (MainTable.GetOne("UseNfs,SaveFileInNfs") == false)
                    ThrowError(MainTable.ErrInfo);
                if (MainTable.RecordNum == 0)
                    return false;
                // Both flags must be nonzero, so UseNfs 1 with SaveFileInNfs 0 gives false.
                return MainTable.GetFldValue<int>("UseNfs") != 0 && MainTable.GetFldValue<int>("SaveFileInNfs") != 0;
             
                

            }
            catch (Exception e)
            {
                SetErr("Error in ESBackUp.FindNFSServer:" + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// 判断所有应用是否使用nfs上传
        /// </summary>
        /// <returns>成功返回true,失败返回false</returns>
        public bool FindNFSServer()
        {
            try
            {
                bool b = false;
                BOTable appTable = SubTable("ES_Application");
                if ( appTable.GetList(false, "", "", false, 0, false) == false)
                    ThrowError(appTable.ErrInfo);
                // Stops at the first application whose ES_HomeInfo has both flags set. With no
                // rows, or no application with both flags set, the result stays false.
                for (int i = 0; i < appTable.RecordNum; i++)
                {
                    MainTable.Connect(st,appTable.GetFldValue<string>("Db", i),"","");
                    if (MainTable.GetOne("UseNfs,SaveFileInNfs") == false)
                        ThrowError(MainTable.ErrInfo);
                    b = MainTable.GetFldValue<int>("UseNfs") != 0 && MainTable.GetFldValue<int>("SaveFileInNfs") != 0;
                    if (b == true)
                        return b;
                }
                return b;

            }
            catch (Exception e)
            {
                SetErr("Error in ESBackUpRepo.FindNFSServer:" + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }
        
        /// <summary>
        /// 备份多个应用数据库和文件
        /// </summary>
        /// <param name="ids">应用系统的ids</param>
        public bool BackupApps(int backupType, string ids, string dbPath, ref string indexList, string filePath = "")
        {
            string dbName = "";
            string fileName = "";
            DateTime dtServer = DateTime.MinValue;
            DateTime dtLocal = DateTime.MinValue;
            // Only dtLocal is used below. Every file name in one call shares the same timestamp.
            DBHelper.GetSysDate(m_oDba, ref dtServer, ref dtLocal);
            string esVersion = "";
            var model = m_oESSysSettingRepo.GetOne();
            if (model == null)
            {
                this.SetErr(m_oESSysSettingRepo.ErrInfo);
                return false;
            }
           esVersion  = model.Version;
            // The version stored in system settings takes priority. Pubfunc.GetESVersion is used
            // only when that stored value is empty.
            if(string.IsNullOrEmpty(esVersion))
                esVersion =Pubfunc.GetESVersion();
            
            #region 取数据库管理工具
            string dbManageTool =m_oESSysSettingRepo.GetDBManageTool();
            #endregion
            // backupType 0 backs up one application and 1 backs up ESSystem followed by each
            // listed application. Any other value backs up nothing and still returns true.
            if (backupType == 0)
            {
                #region 单个应用备份

                // ids must hold exactly one id here. For example "3,5" splits into two parts and
                // fails with error 6606.
                if (ids.Split(',').Length > 1)
                {
                    this.SetErr(6606,"ids is not single");
                    return false;
                }
                int appId = int.Parse(ids);
                dbName = m_oEsAppRepo.GetDBNameByAppId(appId);
                if (string.IsNullOrEmpty(dbName))
                    this.ThrowError(m_oEsAppRepo.ErrInfo);

                // For database AppDb and version V this gives "<yyyyMMddHHmmss>_AppDb_V". BackupDB
                // and BackUpNFSFile then add their own prefixes and the server tag.
                fileName = GetBackupFileName(dbName, dtLocal) + "_" + esVersion;
                if (this.BackupDB(dbName, fileName, dbPath, dbManageTool) == false)
                    return false;
                // Files are copied only when a target folder is given and FindNFSServer confirms
                // both flags for this application. Otherwise only the database is dumped.
                if (!string.IsNullOrEmpty(filePath))
                {
                    if (FindNFSServer(appId) == true)
                    {
                        if(BackUpNFSFile(dbName, fileName, filePath,ref indexList) == false)
                            return false;
                    }
                }
                #endregion
            }
            else if (backupType == 1)
            {
                #region 备份所有应用
                if (this.m_oSendName != null)
                {
                    this.m_oSendName(1, "ESSystem");
                }
                string[] arrId = ids.Split(',');
                fileName = GetBackupFileName("ESSystem", dtLocal) + "_" + esVersion;
                // ESSystem is dumped first, so a failure there stops the run before any
                // application database is touched.
                if (this.BackupDB("ESSystem", fileName, dbPath, dbManageTool) == false)
                    return false;
                string db = "";
                for (int i = 0; i < arrId.Length; i++)
                {
                    db = m_oEsAppRepo.GetDBNameByAppId(int.Parse(arrId[i]));
                    fileName = GetBackupFileName(db, dtLocal) + "_" + esVersion;
                    if (this.m_oSendName != null)
                    {
                        this.m_oSendName(i + 2, db);
                    }
                    // The first failing database or download ends the loop with false. Dumps and
                    // downloads already made stay in place.
                    if (this.BackupDB(db, fileName, dbPath, dbManageTool) == false)
                        return false;
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        if (FindNFSServer(int.Parse(arrId[i])) == true)
                        {
                            if (BackUpNFSFile(db, fileName, filePath, ref indexList) == false)
                                return false;
                        }
                    }
                }
                #endregion
            }
            return true;
        }
        /// <summary>
        /// 构造备份文件名：备份时间_应用db
        /// </summary>
        /// <param name="dbName"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        private string GetBackupFileName(string dbName, DateTime time)
        {
            // A fourteen-digit, 24-hour timestamp comes first, so names of the same database sort
            // by time.
            return time.ToString("yyyyMMddHHmmss") + "_" + dbName;
        }

        /// <summary>
        /// 备份单个数据库
        /// </summary>
        /// <param name="db">应用数据库</param>
        /// <param name="path">存储路径</param>
        /// <param name="manageTool">数据库备份工具,postgresql专用</param>
        private bool BackupDB(string db, string fileName,string path, string manageTool)
        {
            // No folder means the database is not backed up, only the files.
            if (string.IsNullOrEmpty(path)) return true;
            // An empty path returns before this block, so only the file download in BackupApps can
            // still run for that database.
            try
            {
                // The backup implementation is chosen by the connection's DBMS type.
                IDBM20 idbm = IDBMFactory.CreateIDBM(st.dbmsType, st);
 
                // The final name is ESDBBak_<fileName>_<server tag>, ending in .bak for mssql2012
                // and .dmp for every other DBMS type. Building the server tag runs one or two
                // extra queries per database.
                if (idbm.BackupDB(db, path, "ESDBBak_" + fileName + "_" + GetSqlServerInfo() + (st.dbmsType == DBMSTypes.mssql2012 ? ".bak" : ".dmp"), st, manageTool, true)== false)
                    ThrowError(idbm.ErrInfo);
                #region 写备份日志
                // The user-operation log entry is written only after the dump succeeds.
                ESLogItem esLogItem = new ESLogItem(ResourceExternal.Name(6615),
                ResourceExternal.ErrMsg(6616,db), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                m_oESSysRepo.Add(esLogItem);
                #endregion
                
                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESBackUpRepo.BackupDB:" + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }
        
        private bool BackUpNFSFile(string db, string fileName, string path,ref string indexList)
        {
            // Downloads go under <path>/nfs_<fileName>_<server tag>, with one subfolder per NFS
            // server name.
            var localPath = Pubfunc.FileSpec(path, "nfs_" + fileName + "_" + GetSqlServerInfo());
            // GetNFSCmd prepares the shared NFSCmd.g_oNFSCmd. A non-empty ErrDesc afterwards is
            // treated as failure before any download starts.
            NFSCmd.GetNFSCmd(m_oConnState);
            if (!string.IsNullOrEmpty(NFSCmd.g_oNFSCmd.ErrDesc))
            {
                SetErr(NFSCmd.g_oNFSCmd.ErrDesc, NFSCmd.g_oNFSCmd.ErrNumber, CESEnum_ErrType.Customed);
                return false;
            }
            // Folders are downloaded before the XML is written, so NFSInfo.xml is produced only
            // when every download call succeeded.
            if (SaveNSFiles(db, localPath, ref indexList) == false)
                return false;
            if (MakeXml(db, localPath) == false)
                return false;
            return true;

        }
        /// <summary>
        /// 生成XML文件，用来恢复使用nfs上传文件的应用
        /// </summary>
        /// <param name="db">应用db名称</param>
        /// <param name="localPath">本地路径,如果路径为null则存储在home路径下</param>
        /// <returns></returns>
        private bool MakeXml(string db, string localPath)
        {
            var filter = new CESType_FolderFilter();
            CESTypeConnState st = m_oConnState;
            // The connection state is pointed at the application database, so the folder list
            // comes from that application.
            st.db = db;
            NFSFolderRepo folderDal = new NFSFolderRepo();
            folderDal.Connect(st, "", "");
            var model = folderDal.GetAll(filter);
            if (folderDal.ErrNumber != 0)
            {
                SetErr(folderDal.ErrInfo);
                return false;
            }
            // An empty folder list writes no NFSInfo.xml, yet the call still succeeds.
            if (model.Count <= 0)
            {
                return true;
            }
            cNFSFolder item;
            //构造xml
            //xmlParams
            //<root>
            //<server name="nfs_server" ip="10.4.201.113">
            //<folder name="nfs1" phyPath="d:\\newui\\doc"/>
            //</server>
            //</root>
            XmlElement xmlItem;
            XmlElement xmlItemSrv;
            XmlElement xmlItemFolder;
            
            XmlDocument deDoc = new XmlDocument();
            xmlItem = deDoc.CreateElement("root");
            deDoc.AppendChild(xmlItem);
            //目录信息
            for (int i = 0; i < model.Count; i++)
            {
                item = model[i];
                // Only folders with UseFor 1 are written, the same set SaveNSFiles downloads.
                if (item.UseFor != 1)//不是用于备份的目录
                {
                    continue;
                }
                xmlItemSrv = null;
                // There is one server element per ServerName. A later folder on the same server
                // goes under the existing element, so only the first folder's Ip is kept. A null
                // ServerName is compared as empty.
                foreach (XmlElement srv in xmlItem.ChildNodes)
                {
                    if (srv.GetAttribute("name") == (item.ServerName ?? ""))
                    {
                        xmlItemSrv = srv;
                        break;
                    }
                }
                if (xmlItemSrv == null)
                {
                    xmlItemSrv = deDoc.CreateElement("server");
                    xmlItemSrv.SetAttribute("name", item.ServerName);
                    xmlItemSrv.SetAttribute("ip", item.Ip);
                    xmlItem.AppendChild(xmlItemSrv);
                }
                xmlItemFolder = deDoc.CreateElement("folder");
                xmlItemFolder.SetAttribute("name", item.FolderName);
                xmlItemFolder.SetAttribute("phyPath", item.Path);
                xmlItemSrv.AppendChild(xmlItemFolder);
            }
            if(string.IsNullOrEmpty(localPath))
            {
                // An empty path falls back to /home/<current user name>.
                localPath=@"/home/"+Environment.UserName;
            }
            var fullPath=Path.Combine(localPath, "NFSInfo.xml");
            // The directory is created when missing so that Save can write into a path that does
            // not exist yet.
            if(!Directory.Exists(localPath))
            {
                Directory.CreateDirectory(localPath);
            }
            deDoc.Save(fullPath);
            return true;
        }
        /// <summary>
        /// 保存NFS文件
        /// </summary>
        /// <param name="db"></param>
        /// <param name="localPath">本地路径</param>
        private bool SaveNSFiles(string db, string localPath,ref string indexList)
        {
            cNFSFolder item;
            NFSFolderRepo folderDal = new NFSFolderRepo();
            CESTypeConnState st = m_oConnState;
            // The folder list is read from the application database, as in MakeXml.
            st.db = db;
            folderDal.Connect(st, "", "");
            CESType_FolderFilter filter = new CESType_FolderFilter();
            var model = folderDal.GetAll(filter);
            if (folderDal.ErrNumber != 0)
            {
                this.ThrowError(folderDal.ErrInfo);
            }
            int index;
            for (int i = 0; i < model.Count; i++)
            {
                item = model[i];
                if (item.UseFor != 1)//不是用于备份的目录
                    continue;
                index = 0;
                // Each folder's remote Path is copied into localPath/ServerName, using that
                // folder's own host, port and credentials. The call sets index for this download.
                if (NFSCmd.g_oNFSCmd.DownloadFolder(
                        item.Ip, item.Port,
                        item.WinUser, item.WinUserPwd,
                        item.Path, Path.Combine(localPath, item.ServerName), true, 0, ref index) == false)
                {
                    SetErr(NFSCmd.g_oNFSCmd.ErrDesc, NFSCmd.g_oNFSCmd.ErrNumber, CESEnum_ErrType.Customed);
                    return false;
                }
                // The index of each download is appended to indexList with "," as the separator.
                // indexList is shared across all databases of one BackupApps call.
                Pubfunc.f_appItemToList(index.ToString(), ref indexList, ",", false);
            }
            return true;
        }

        /// <summary>
        /// 获得当前下载状态
        /// <para>progress:进度， 总长度 已下载 文件数 已下载</para>
        /// </summary>
        public GaldeNix.ClCLSS GetDownloadState(int index)
        {
            // GetDownloadState prepares the NFS command object itself, so it does not depend on a
            // backup having run in this instance. An error is recorded, but the result is still
            // returned.
            NFSCmd.GetNFSCmd(m_oConnState);
            var result = NFSCmd.g_oNFSCmd.GetLoadState(index);
            if (!string.IsNullOrEmpty(NFSCmd.g_oNFSCmd.ErrDesc))
            {
                SetErr(NFSCmd.g_oNFSCmd.ErrDesc, NFSCmd.g_oNFSCmd.ErrNumber, CESEnum_ErrType.Customed);
            }
            return result;
        }
		/// <summary>
		/// 获取数据库cpu、版本、位数等信息
		/// </summary>
		/// <returns>成功返回数据库cpu、版本、位数等信息,失败返回空字符串</returns>
		public string GetSqlServerInfo()
		{
            // Builds a short server tag for file names from the version text of the current
            // connection, with one branch per DBMS family.
            if (m_oConnState.dbmsType == DBMSTypes.dm8_test_version)
            {
                #region 达梦数据库
                string sql = "select SVR_VERSION from v$instance";
                CLDBCommon.cESParams parameters = new CLDBCommon.cESParams();
                using (CLDBCommon.IESRecordset rs = dba.ExecQuery(sql, parameters, "", 0, 0, 0))
                {

                    
                    string[] arr = rs.get_fieldsText(0).Split(' ');
                    // For DM, the tag is the last space-separated word of SVR_VERSION, with
                    // newlines trimmed, prefixed by "DM".
                    string s = "DM" + arr[arr.Length - 1].Trim('\n');
                    string s86_64 = "";
                    // Any version text containing x86 gives the suffix 86. Anything else gives 64.
                    if (rs.get_fieldsText(0).ToLower().IndexOf("x86") > -1)
                    {
                        s86_64 = "86";
                    }
                    else
                    {
                        s86_64 = "64";
                    }

                    
                    return s + "_" + s86_64;


                }
               
                #endregion
            }
            else if (m_oConnState.dbmsType == DBMSTypes.Postgre || m_oConnState.dbmsType == DBMSTypes.OpenGauss)
            {
                #region postgreSql
                string sql = "SELECT version()";
                CLDBCommon.cESParams parameters = new CLDBCommon.cESParams();
                using (CLDBCommon.IESRecordset rs = dba.ExecQuery(sql, parameters, "", 0, 0, 0))
                {

                    string s = rs.get_fieldsText(0);
                    string s86_64 = "";
                    if (s.ToLower().IndexOf("x86") > -1)
                    {
                        s86_64 = "86";
                    }
                    else
                    {
                        s86_64 = "64";
                    }
                    string[] arr = s.Split(' ');
                    // The tag uses the second word of version(). For example "PostgreSQL 12.3 on
                    // x86_64-pc-linux-gnu" gives "KB12.3_86".
                    s = "KB" + arr[1] + "_" + s86_64;
                    return s;
                }
                #endregion
            }
            else
            {
                #region Mssql

                string sql = "select @@version as version";
                CLDBCommon.cESParams parameters = new CLDBCommon.cESParams();
                var rs = dba.ExecQuery(sql, parameters, "", 0, 0, 0);

                //version
                string[] arr = rs.get_fieldsText(0).Split(' ');
                // The tag uses the fourth word of @@version. For example "Microsoft SQL Server
                // 2012 ..." gives "sql2012".
                string s = "sql" + arr[3];
                string s86_64 = rs.get_fieldsText(0).Substring(0, rs.get_fieldsText(0).IndexOf("Copyright") - 1);
                if (s86_64.ToLower().IndexOf("x86") > -1)
                {
                    s86_64 = "86";
                }
                else
                {
                    s86_64 = "64";
                }
                #region serverProductLevel
                rs = dba.ExecQuery("select CAST(serverproperty('productversion') AS NVARCHAR) As productversion,CAST(serverproperty('productlevel') AS NVARCHAR) As productlevel,CAST(serverproperty('edition') AS NVARCHAR) as edition", parameters, "", 0, 0, 0);
                #endregion
                // Field 1 of the second query is productlevel. A server tagged "sql2012" with
                // 64-bit text at SP1 therefore yields "sql2012_64_SP1".
                return s + "_" + s86_64 + "_" + rs.get_fieldsText(1);
                #endregion
            }
            
		}

        #endregion
	}
}
