/*
 * Administers SQL Server databases and linked servers. It checks whether a database exists, and
 * creates, drops, backs up, restores and shrinks databases. It also runs script files batch by
 * batch, lists user databases and registers or removes linked servers. The class is a BOSet whose
 * main table is sysservers in master, which only CheckLinkSvrExists reads through MainTable; the
 * other methods send SQL text through m_oDba or through a separate accessor from
 * DBHelper.CreateDba. Names placed in SQL text pass through QuoteIdentifier and values through
 * QuoteLiteral, while AddLinkSrv and the existence queries bind values as parameters. Most
 * failures are recorded with SetErr and reported as false, but GetVersion and ExecScriptFile throw
 * to the caller.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// The constructor calls Init_ so the main table and its fields are registered before MainTable is
/// filtered or read.
/// </summary>
public class cIDBM : BOSet {

    public cIDBM() {
        Init_();
    }

    protected override void Init_() {
        SetMainTable("sysservers", "", "", "", "", "master");
        AddFldInMain("srvid", ESDataTypes.Double, "", "", 0, true);
        AddFldInMain("srvname", ESDataTypes.Text, "", "", 128);
        AddFldInMain("srvproduct", ESDataTypes.Text, "", "", 128);
        AddFldInMain("providername", ESDataTypes.Text, "", "", 128);
        // Holds the linked server's data source, which CheckLinkSvrExists splits on a comma into
        // host and port.
        AddFldInMain("datasource", ESDataTypes.Text, "", "", 4000);
        AddFldInMain("catalog", ESDataTypes.Text, "", "", 128);
    }

    protected override void GetBO_() {
    }

    protected override void SetBO_() {
    }

    private static string QuoteIdentifier(string name) {
        // Wraps a name in square brackets and doubles any closing bracket inside it, so "a]b"
        // becomes "[a]]b]"; null gives "[]".
        return "[" + (name ?? "").Replace("]", "]]") + "]";
    }

    private static string QuoteLiteral(string value) {
        // Only doubles single quotes ("O'Neil" becomes "O''Neil") and adds no surrounding quotes,
        // so callers must place the result inside '...' themselves; null gives an empty string.
        return (value ?? "").Replace("'", "''");
    }

    /// <summary>
    /// 检查数据库是否存在
    /// </summary>
    /// <param name="dbName"></param>
    /// <returns></returns>
    public bool CheckDbExists(string dbName) {
        ClearErr();
        bool blnRtn = false;
        try {
            cESParams oPara = new cESParams();
            oPara.SetText(0, "name", dbName, false, false, "=");
            // Looks up the name in master's sysdatabases with the value bound as a parameter, so
            // the result is true only when at least one row matches.
            IESRecordset rstT = m_oDba.SelectTable("sysdatabases", "dbid", oPara, "", "master");
            if (m_oDba.errNumber != 0) {
                // An accessor error is reported as false, the same as a missing database, so
                // callers must read the error state to tell the two apart.
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }
            if (rstT.rowCount == 0) {
                return false;
            }
            return true;
        } catch (Exception ex) {
            SetErr("Error in IDBM.CheckDbExists:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        } finally {
            EndTrans(blnRtn);
        }
    }

    /// <summary>
    /// 重置数据库
    /// </summary>
    /// <param name="dbName">要重置的数据名</param>
    /// <param name="bkFile">备份文件</param>
    /// <returns></returns>
    public bool RestoreDB(string dbName, string bkFile) {
        ClearErr();

        string sql = "";
        string sql2 = "";
        cESParams oPara = new cESParams();
        int l, i;
        string strFileName = "";
        string strLogName = "";
        string strFileLogicName = "";
        string strLogLogicName = "";
        string strExistedFilePath = "";
        string strFileLogicalName = "";
        string strPhysicalName = "";//数据文件名称
        try {
            // Restore work runs on its own accessor, which is committed and closed between the
            // kill, restore and option steps.
            IDBAccessor oDba = DBHelper.CreateDba(st, "");

            #region 判断数据库是否存在
            // Restoring is only allowed over an existing database, because its current file
            // locations are used as move targets; a missing one gives error 40800 with the name.
            if (!CheckDbExists(dbName)) {
                SetErr(40800, new string[] { dbName });
                return false;
            }
            #endregion

            // RESTORE FILELISTONLY returns one row per file in the backup, with its LogicalName,
            // PhysicalName and Type.
            sql = string.Format("restore filelistonly from disk = '{0}'", QuoteLiteral(bkFile));
            IESRecordset rstT = oDba.ExecQuery(sql, oPara);
            int recordNum = rstT.rowCount;
            //找到现有数据库的数据库文件及日志文件的路径
            IESRecordset rstExistedFilePath = oDba.SelectTable("sysFiles", "fileId,fileName", oPara, null, dbName);
            // Simple case: backup and target each have exactly one data and one log file, so each
            // backup file can be moved onto the matching existing file.
            if (recordNum == 2 && rstExistedFilePath.rowCount == 2) {//若被备份的数据库只有两个文件,数据文件与日志文件都是一个
                while (!rstExistedFilePath.eof) {
                    // fileId 1 is taken as the data file and any other id as the log file.
                    if (rstExistedFilePath.get_fieldsInt("fileId") == 1) {
                        strFileName = rstExistedFilePath.get_fieldsText("fileName").Trim();
                    } else {
                        strLogName = rstExistedFilePath.get_fieldsText("fileName").Trim();
                    }
                    rstExistedFilePath.MoveNext();
                }
                //修改
                while (!rstT.eof) {
                    // Type "D" marks a data file; every other type is taken as the log.
                    if (rstT.get_fieldsText("type") == "D") {
                        strFileLogicName = rstT.get_fieldsText("LogicalName").Trim();
                    } else {
                        strLogLogicName = rstT.get_fieldsText("LogicalName").Trim();
                    }
                    rstT.MoveNext();
                }
                // Example: backup logical names Shop_data and Shop_log with current files
                // D:\Data\X.mdf and D:\Data\X_log.ldf give move 'Shop_data' to 'D:\Data\X.mdf',
                // move 'Shop_log' to 'D:\Data\X_log.ldf', replace.
                sql = string.Format("restore database {0} from disk = '{1}' with move '{2}' to '{3}' ,move '{4}' to '{5}' ,replace", QuoteIdentifier(dbName), QuoteLiteral(bkFile), QuoteLiteral(strFileLogicName), QuoteLiteral(strFileName), QuoteLiteral(strLogLogicName), QuoteLiteral(strLogName));

            } else {
                // Otherwise the directory of the first current file row becomes the target folder
                // for every backup file; "D:\Data\X.mdf" keeps "D:\Data\". With no backslash,
                // LastIndexOf gives -1 and Remove(0) leaves an empty prefix.
                strExistedFilePath = rstExistedFilePath.get_fieldsText("fileName");
                l = strExistedFilePath.LastIndexOf("\\");
                strExistedFilePath = strExistedFilePath.Remove(l + 1);
                i = 0;
                sql = string.Format("restore database {0} from disk = '{1}' with ", QuoteIdentifier(dbName), QuoteLiteral(bkFile));

                while (!rstT.eof) {
                    i++;
                    strFileLogicalName = rstT.get_fieldsText("LogicalName").Trim();
                    strPhysicalName = rstT.get_fieldsText("PhysicalName").Trim();
                    l = strPhysicalName.LastIndexOf("\\");
                    // Each backup file keeps its own file name but moves into that folder, so
                    // "E:\Old\Shop_2.ndf" becomes "D:\Data\Shop_2.ndf".
                    strPhysicalName = strExistedFilePath + strPhysicalName.Substring(l + 1);
                    sql += string.Format(" move '{0}' to '{1}', ", QuoteLiteral(strFileLogicalName), QuoteLiteral(strPhysicalName));
                    rstT.MoveNext();
                }

                // Every move clause ends with ", ", so appending replace completes the WITH list.
                sql += " replace ";
            }

            #region kill进程
            // sp_who lists sessions; those using the target database that have a host name and are
            // not running CHECKPOINT are killed so the restore can get exclusive use. Sessions
            // with an empty host name are left alone.
            IESRecordset oTab = oDba.ExecQuery("sp_who", oPara);
            while (!oTab.eof) {
                if (oTab.get_fieldsText("dbName", "") == dbName && !string.IsNullOrEmpty(oTab.get_fieldsText("hostName", "")) && oTab.get_fieldsText("cmd", "").ToUpper().Trim() != "CHECKPOINT") {
                    sql2 = " kill " + oTab.get_fieldsInt("spId", 0);
                    oDba.ExecSql(ref sql2, oPara);
                }
                oTab.MoveNext();
            }
            // Commits and closes before the RESTORE so nothing opened by the kill statements is
            // still pending on the connection.
            oDba.CommitTrans();
            oDba.CloseConn();
            #endregion


            oDba.ExecSql(ref sql, oPara);
            oDba.CommitTrans();
            if (oDba.errNumber != 0) {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }
            oDba.CloseConn();

            // The shrink runs through the class's m_oDba, not the oDba used for the restore.
            ShrinkDataBase(dbName);
            oDba.CommitTrans();
            oDba.CloseConn();

            //设置数据库属性
            sql = string.Format("ALTER DATABASE {0} SET AUTO_CLOSE OFF,AUTO_SHRINK OFF", QuoteIdentifier(dbName));
            oDba.ExecSql(ref sql);
            oDba.CommitTrans();

            return true;
        } catch (Exception ex) {
            SetErr("Error in IDBM.Restore:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    /// <summary>
    /// 压缩数据库
    /// </summary>
    /// <param name="dbName"></param>
    public void ShrinkDataBase(string dbName) {
        // With TRUNCATEONLY, SQL Server only releases free space at the end of the files and moves
        // no pages, so the target percentage 0 has no effect. The result is not checked or
        // returned.
        string sql = " DBCC SHRINKDATABASE(" + QuoteIdentifier(dbName) + ",0,TRUNCATEONLY)";
        cESParams oPara = new cESParams();
        m_oDba.ExecSql(ref sql, oPara);
    }

    /// <summary>
    /// 删除数据库
    /// </summary>
    /// <param name="dbName"></param>
    /// <returns></returns>
    public bool DropDB(string dbName) {
        ClearErr();
        bool blnRtn = false;
        try {
            BeginTrans(ref blnRtn);
            cESParams oPara = new cESParams();
            string sql = "";
            // The existence guard makes dropping a missing database a successful no-op. The name
            // is used once as a quoted literal and once as a bracketed identifier.
            sql = string.Format("if exists(select * from master..sysdatabases where name= '{0}') begin ", QuoteLiteral(dbName));
            // SINGLE_USER WITH ROLLBACK IMMEDIATE disconnects other sessions and rolls back their
            // work, so the drop is not blocked by open connections.
            sql += string.Format(" alter database {0} set single_user with Rollback immediate ", QuoteIdentifier(dbName));
            sql += " drop database " + QuoteIdentifier(dbName) + " end ";
            if (!m_oDba.ExecSql(ref sql, oPara)) {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }
            return CommitTrans(ref blnRtn);
        } catch (Exception ex) {
            SetErr("Error in IDBM.DropDB:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        } finally {
            EndTrans(blnRtn);
        }
    }

    /// <summary>
    /// 创建数据
    /// </summary>
    /// <param name="db"></param>
    /// <param name="dbPath"></param>
    /// <returns></returns>
    public bool CreateDB(string db, string dbPath) {
        ClearErr();
        bool blnRtn = false;
        try {
            BeginTrans(ref blnRtn);

            // Example: db "Shop" and dbPath "D:\Data" give data file D:\Data\Shop_data.mdf (10 MB,
            // grows 5 MB) with logical name [Shop_data], and log D:\Data\Shop_log.ldf (5 MB, grows
            // 5 MB). The collation name comes from resource 40814.
            string sql = string.Format("CREATE DATABASE {0} ON" +
                "(Name = {1},FileName = '{2}',Size = 10MB,FILEGROWTH =5MB) " +
                "LOG ON" +
                "(NAME = {3},FILENAME = '{4}',SIZE =5MB,FILEGROWTH=5MB) " +
                "COLLATE " + ResourceExternal.Name(40814), QuoteIdentifier(db), QuoteIdentifier(db + "_data"), QuoteLiteral(dbPath + "\\" + db + "_data.mdf"), QuoteIdentifier(db + "_log"), QuoteLiteral(dbPath + "\\" + db + "_log.ldf"));
            if (!m_oDba.ExecSql(ref sql)) {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            //设置数据库属性
            sql = string.Format("ALTER DATABASE {0} SET AUTO_CLOSE OFF,AUTO_SHRINK OFF", QuoteIdentifier(db));
            if (!m_oDba.ExecSql(ref sql)) {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            return CommitTrans(ref blnRtn);
        } catch (Exception ex) {
            SetErr("Error in IDBM.CreateDB:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        } finally {
            EndTrans(blnRtn);
        }
    }

    public bool BackupDB(string db, string bkFile) {
        //备份
        bool blnRtn = false;
        try {
            BeginTrans(ref blnRtn);
            // WITH INIT overwrites any backup sets already in the file, so it holds only this
            // backup.
            string sql = string.Format(" BACKUP DATABASE {0} TO DISK = '{1}' with init ", QuoteIdentifier(db), QuoteLiteral(bkFile));
            if (!m_oDba.ExecSql(ref sql)) {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }
            // The backup is committed in its own transaction before a second one is opened for the
            // check.
            if (!CommitTrans(ref blnRtn)) {
                return false;
            }
            BeginTrans(ref blnRtn);
            //检查
            sql = string.Format("restore verifyonly from disk = '{0}'", QuoteLiteral(bkFile));
            m_oDba.ExecSql(ref sql);
            return CommitTrans(ref blnRtn);
        } catch (Exception ex) {
            SetErr("Error in IDBM.InitDB:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        } finally {
            EndTrans(blnRtn);
        }
    }

    /// <summary>
    /// 检查链接服务器是否存在
    /// </summary>
    /// <param name="name"></param>
    /// <param name="dbmsType"></param>
    /// <param name="dataSrc"></param>
    /// <param name="port"></param>
    /// <param name="catalog"></param>
    /// <returns></returns>
    public bool CheckLinkSvrExists(string name, ref DBMSTypes dbmsType, ref string dataSrc, ref int port, ref string catalog) {
        try {
            // Filters sysservers on srvname. A failed read is turned into an exception by
            // ThrowError and reported as false by the catch below.
            MainTable.SetFilter("srvname", name);
            if (!MainTable.GetOne("")) {
                ThrowError(MainTable.ErrInfo);
            }

            bool blnHas = false;
            blnHas = MainTable.RecordNum > 0;
            if (blnHas) {
                // The ref arguments are only written when a row is found; otherwise they keep the
                // caller's values.
                catalog = MainTable.GetFldValue<string>("catalog");

                // Example: "srv01,1433" gives dataSrc "srv01" and port 1433. Without a comma the
                // port is left unchanged. A non-numeric port makes int.Parse throw, which returns
                // false.
                string[] vArray = MainTable.GetFldValue<string>("datasource").Split(',');
                dataSrc = vArray[0];
                if (vArray.Length == 2) {
                    port = int.Parse(vArray[1]);
                }
                // Maps the stored provider back to a DBMSTypes value, mirroring the providers
                // AddLinkSrv registers. An unlisted provider leaves dbmsType unchanged, and all
                // MSDASQL registrations come back as GeneralODBC.
                switch (MainTable.GetFldValue<string>("providername")) {
                    case "SQLOLEDB":
                        dbmsType = DBMSTypes.MSSQL;
                        break;
                    case "Microsoft.ACE.OLEDB.12.0":
                    case "Microsoft.Jet.OLEDB.4.0":
                        dbmsType = DBMSTypes.Access;
                        break;
                    case "MSDAORA":
                        dbmsType = DBMSTypes.Oracle;
                        break;
                    case "ORAOLEDB.Oracle":
                        dbmsType = DBMSTypes.OracleOLEDB;
                        break;
                    case "Sybase.ASEOLEDBProvider":
                        dbmsType = DBMSTypes.SAP;
                        break;
                    case "MSDASQL":
                        dbmsType = DBMSTypes.GeneralODBC;
                        break;
                    case "ASAProv.90":
                        dbmsType = DBMSTypes.SQLAnyWhere;
                        break;
                }
            }
            return blnHas;
        } catch (Exception ex) {
            SetErr("Error in IDBM.CheckLinkSvrExists:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    public bool FdsIsODBC(DBMSTypes dbmsType) {
        // Returns true for General, DB2, MySQL and ODBC only; Informix and GeneralODBC give false.
        if ((dbmsType == DBMSTypes.General)
            || (dbmsType == DBMSTypes.DB2)
            || (dbmsType == DBMSTypes.MySQL)
            || (dbmsType == DBMSTypes.ODBC)
            ) {
            return true;
        } else {
            return false;
        }
    }

    public bool RemoveLinkSvr(string name) {
        try {
            cESParams prams = new cESParams();
            DBMSTypes dbmsType = DBMSTypes.MSSQL;
            string dataSrc = "";
            int port = 0;
            string catalog = "";
            // A server that is not registered counts as already removed and returns true.
            if (!CheckLinkSvrExists(name, ref dbmsType, ref dataSrc, ref port, ref catalog)) {
                return true;
            }
            // 'droplogins' also removes the server's login mappings, without which sp_dropserver
            // refuses to drop a server that still has them.
            string sql = "sp_dropserver '" + QuoteLiteral(name) + "' , 'droplogins'";
            m_oDba.ExecSql(ref sql, prams);
            return m_oDba.CommitTrans();
        } catch (Exception ex) {
            SetErr("Error in IDBM.RemoveLinkSvr:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    public bool AddLinkSrv(string name, DBMSTypes dbmsType, string dataSrc,
        int port = 0, string db = "", string uid = "", string pwd = "") {
        try {
            string sql = "";
            cESParams prams = new cESParams();
            // Each step's result is ANDed in, so one failure is remembered while the later steps
            // still run.
            bool blnOk = true;
            if (dbmsType == DBMSTypes.MSSQL) {
                sql = "sp_addlinkedserver @server=?,@srvproduct='',@provider='SQLOLEDB',@datasrc=?,@catalog=?";
                // Parameter indices 0, 1 and 2 line up with the ? marks in order; the names differ
                // between branches.
                prams.SetText(0, "server", name, false, false, "=");
                prams.SetText(1, "datasrc", dataSrc, false, false, "=");
                prams.SetText(2, "catalog", db, false, false, "=");
                blnOk &= m_oDba.ExecSql(ref sql, prams);
            } else if (dbmsType == DBMSTypes.Access) {
                string strProvidor = "";
                // .accdb files get the ACE provider; any other data source gets Jet.
                if (dataSrc.EndsWith(".accdb")) {
                    strProvidor = "Microsoft.ACE.OLEDB.12.0";
                } else {
                    strProvidor = "Microsoft.Jet.OLEDB.4.0";
                }
                sql = "sp_addlinkedserver @server = ?,@srvproduct='OLE DB Provider for Jet',@provider='" + strProvidor + "',@datasrc=?,@catalog=?";
                prams.SetText(0, "name", name, false, false, "=");
                prams.SetText(1, "dataSrc", dataSrc, false, false, "=");
                prams.SetText(2, "catalog", db, false, false, "=");
                if (!string.IsNullOrEmpty(pwd)) {
                    sql += ",@provstr = ? ";
                    // The password is bound as a fourth parameter, and @provstr is added only when
                    // a password is given.
                    prams.SetText(3, "provstr", ":pwd = " + pwd, false, false, "=");
                }
                blnOk &= m_oDba.ExecSql(ref sql, prams);

            } else if (dbmsType == DBMSTypes.Oracle) {
                sql = "sp_addlinkedserver @server=?,@srvproduct='Oracle',@provider='MSDAORA',@datasrc=?,@catalog=?";
                prams.SetText(0, "name", name, false, false, "=");
                prams.SetText(1, "dataSrc", dataSrc, false, false, "=");
                prams.SetText(2, "cataLog", db, false, false, "=");
                blnOk &= m_oDba.ExecSql(ref sql, prams);
            } else if (dbmsType == DBMSTypes.OracleOLEDB) {
                // Sets two options on the ORAOLEDB.Oracle provider and commits them before the
                // server is added; their results are not ANDed into blnOk.
                sql = "sp_MSset_oledb_prop 'ORAOLEDB.Oracle', N'AllowInProcess', 1 ";
                m_oDba.ExecSql(ref sql, prams);
                sql = "sp_MSset_oledb_prop 'ORAOLEDB.Oracle', N'DynamicParameters', 1 ";
                m_oDba.ExecSql(ref sql, prams);
                m_oDba.CommitTrans();
                // @location passes FetchSize=2000 to the provider.
                sql = "sp_addlinkedserver @server=?,@srvproduct='Oracle',@provider='ORAOLEDB.Oracle',@datasrc=?,@catalog=?,@location=N'FetchSize=2000'";
                prams.SetText(0, "name", name, false, false, "=");
                prams.SetText(1, "dataSrc", dataSrc, false, false, "=");
                prams.SetText(2, "catalog", db, false, false, "=");

                blnOk &= m_oDba.ExecSql(ref sql, prams);
                // Turns on rpc out so remote procedures can be called through the link; prams is
                // cleared so only the name is bound.
                sql = "sp_serveroption @server=?, @optname=N'rpc out', @optvalue=N'true'";
                prams.Clear();
                prams.SetText(0, "name", name, false, false, "=");
                blnOk &= m_oDba.ExecSql(ref sql, prams);
            } else if (dbmsType == DBMSTypes.SAP) {
                int I_Port = 0;
                // A port of 0 means the default 5000.
                I_Port = port == 0 ? 5000 : port;
                string I_PrvStr = "Provider=Sybase.ASEOLEDBProvider;";
                if (!string.IsNullOrEmpty(uid)) {
                    // With a user id, it and the password go into the provider string; without
                    // one, sa with an empty password is used.
                    I_PrvStr += " User ID = " + uid + ";pwd = " + pwd + ";";
                } else {
                    I_PrvStr += "User ID = sa;pwd=;";
                }
                I_PrvStr += "Persist Security Info=False;";
                I_PrvStr += "Server Name = " + dataSrc + ";";
                I_PrvStr += "Server Port Address = " + I_Port;
                sql = "sp_addlinkedserver @server=?,@srvproduct='',";
                sql += "@provider='Sybase.ASEOLEDBProvider',";
                // datasrc and location are null because server name and port travel in the
                // provider string.
                sql += "@datasrc=null,@location=null,";
                sql += "@provstr=?,@catalog=?";
                prams.SetText(0, "name", name, false, false, "=");
                prams.SetText(1, "provstr", I_PrvStr, false, false, "=");
                prams.SetText(2, "cataLog", db, false, false, "=");
                blnOk &= m_oDba.ExecSql(ref sql, prams);
            } else if ((dbmsType == DBMSTypes.General) || (dbmsType == DBMSTypes.DB2) || (dbmsType == DBMSTypes.MySQL) || (dbmsType == DBMSTypes.ODBC) || (dbmsType == DBMSTypes.Informix)) {
                sql = "sp_addlinkedserver @server=?,@srvproduct='',@provider=MSDASQL,@datasrc=?,@catalog=?";
                prams.SetText(0, "name", name, false, false, "=");
                prams.SetText(1, "dataSrc", dataSrc, false, false, "=");
                // General and MySQL get an empty catalog; DB2, ODBC and Informix get db.
                prams.SetText(2, "catalog", dbmsType == DBMSTypes.General || dbmsType == DBMSTypes.MySQL ? "" : db, false, false, "=");
                blnOk &= m_oDba.ExecSql(ref sql, prams);
            } else if (dbmsType == DBMSTypes.SQLAnyWhere) {
                // SQL Anywhere is registered with no catalog.
                sql = "sp_addlinkedserver @server=?,@srvproduct='',@provider='ASAProv.90',@datasrc=?";
                prams.SetText(0, "name", name, false, false, "=");
                prams.SetText(1, "dataSrc", dataSrc, false, false, "=");
                blnOk &= dba.ExecSql(ref sql, prams);
            }
            // A remote login is mapped only when a user id is given; user and password are bound
            // for every type.
            if (!string.IsNullOrEmpty(uid)) {
                // @useself False with @locallogin NULL maps every local login to the given remote
                // user and password.
                sql = "sp_addlinkedsrvlogin @rmtsrvname = ?, @useself = 'False', @locallogin = NULL, @rmtuser = ?, @rmtpassword = ?";
                prams.Clear();
                prams.SetText(0, "name", name, false, false, "=");
                prams.SetText(1, "uid", uid, false, false, "=");
                prams.SetText(2, "pwd", pwd, false, false, "=");
                blnOk &= m_oDba.ExecSql(ref sql, prams);
            }
            if (!blnOk) {
                // Reports the accessor's last error description for any failed step; nothing is
                // committed in that case.
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }
            return m_oDba.CommitTrans();
        } catch (Exception ex) {
            SetErr("Error in IDBM.AddLinkSrv:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    /// <summary>
    /// 获取数据库兼容性
    /// </summary>
    /// <param name="dbName"></param>
    /// <returns></returns>
    public int GetDbCompatibilityLevel(string dbName) {
        ClearErr();
        try {
            cESParams oPara = new cESParams();
            oPara.SetText(0, "name", dbName, false, false, "=");
            // Looks up sys.databases by name with the value bound as a parameter, so a name with
            // quotes needs no escaping.
            string sql = "select compatibility_level from sys.databases where name=?";
            IESRecordset rst1 = m_oDba.ExecQuery(sql, oPara);
            if (rst1.rowCount > 0) {
                return rst1.get_fieldsInt("compatibility_level");
            }
        } catch (Exception ex) {
            SetErr("Error in IDBM.GetDbCompatibilityLevel:" + ex.Message, CESEnum_ErrType.Customed, "");
        }
        // 0 is returned both for an unknown database and after an error, since no real
        // compatibility level is 0.
        return 0;
    }

    /// <summary>
    /// 取得数据库版本
    /// </summary>
    /// <param name="vers"></param>
    /// <param name="ver"></param>
    /// <returns></returns>
    public bool GetVersion(ref string vers, ref long ver) {
        try {
            cESParams oPara = new cESParams();
            // productversion yields text such as "15.0.2000.5"; vers gets the whole string.
            IESRecordset rstD = dba.ExecQuery("select cast(serverproperty('productversion') as nvarchar)", oPara);
            vers = rstD.get_fieldsText(0, "");
            int i = vers.IndexOf('.');
            if (i >= -1) {
                // Only the part before the first dot is parsed, so "15.0.2000.5" sets ver to 15;
                // non-numeric text leaves ver unchanged.
                string sVer = vers.Substring(0, i);
                if (Pubfunc.IsNumeric(sVer)) {
                    ver = long.Parse(sVer);
                }
            }
            // The empty using block only disposes the recordset.
            using (rstD) { }
            return true;
        } catch (Exception ex) {
            // Errors are passed to the caller rather than recorded with SetErr.
            throw ex;
        }
    }

    /// <summary>
    /// 执行脚本文件
    /// </summary>
    /// <param name="dbName"></param>
    /// <param name="scriptFile"></param>
    /// <param name="uid"></param>
    /// <param name="pwd"></param>
    public void ExecScriptFile(string dbName, string scriptFile, string uid, string pwd) {
        ClearErr();
        FileStream fs = null;
        StreamReader reader = null;
        string listErr = "";
        try {
            if (!File.Exists(scriptFile)) {
                throw new Exception(ResourceExternal.ErrMsg(40813, new string[] { scriptFile }));
            }
            // Takes the class's connection settings and replaces the database, user and password
            // for the script run, with pwdPlain set to 1.
            CESTypeConnState conState = m_oConnState;
            conState.db = dbName;
            conState.uid = uid;
            conState.pwd = pwd;
            conState.pwdPlain = 1;
            IDBAccessor oDba = DBHelper.CreateDba(conState);

            bool blnComment = false;
            string txt;
            string sql = "";
            fs = new FileStream(scriptFile, FileMode.Open);
            reader = new StreamReader(fs, Encoding.Default);

            while (!reader.EndOfStream) {
                // Lines are trimmed and blank lines are dropped before any other test.
                txt = reader.ReadLine().Trim();
                if (string.IsNullOrEmpty(txt)) {
                    continue;
                }

                //单行注释
                if (txt.StartsWith("/*") && txt.EndsWith("*/")) {
                    continue;
                }

                //多行开始
                if (txt.StartsWith("/*")) {
                    blnComment = true;
                    continue;
                }

                //多行结束
                if (blnComment && txt.EndsWith("*/")) {
                    blnComment = false;
                    continue;
                }

                if (blnComment) {
                    continue;
                }

                //Go
                if (txt.ToLower().Trim() == "go") {
                    if (!string.IsNullOrEmpty(sql.Trim())) {
                        try {
                            oDba.ExecSql(ref sql);
                            oDba.CommitTrans();
                        } catch (Exception fex) {
                            // A failed batch is logged with its text and the run continues with
                            // the next batch; sql is reset either way.
                            if (!string.IsNullOrEmpty(listErr)) {
                                listErr += Environment.NewLine;
                            }
                            listErr += ResourceExternal.ErrMsg(40812, new string[] { scriptFile, fex.Message }) + " -- " + sql;
                        }

                        sql = "";
                    }
                    continue;
                }

                // Lines are joined with newlines, so the collected batch always starts with a
                // newline.
                sql += Environment.NewLine + txt;
            }

            //最终是一条SQL的话，这里补充执行=========
            if (!string.IsNullOrEmpty(sql.Trim())) {
                try {
                    oDba.ExecSql(ref sql);
                    oDba.CommitTrans();
                } catch (Exception fex) {
                    if (!string.IsNullOrEmpty(listErr)) {
                        listErr += Environment.NewLine;
                    }
                    listErr += ResourceExternal.ErrMsg(40812, new string[] { scriptFile, fex.Message }) + " -- " + sql;
                }
                sql = "";
            }
        } catch (Exception ex) {
            if (!string.IsNullOrEmpty(listErr)) {
                listErr += Environment.NewLine;
            }
            // A missing file or a failure outside the batches adds its message to the same list.
            listErr += ResourceExternal.ErrMsg(40812, new string[] { scriptFile, ex.Message });
        } finally {
            if (reader != null) {
                reader.Close();
                reader = null;
            }

            if (fs != null) {
                fs.Close();
                fs = null;
            }
        }

        // The streams are already closed here; all collected errors are raised as one exception,
        // after every batch has been tried.
        if (!string.IsNullOrEmpty(listErr)) {
            throw new Exception(listErr);
        }

    }

    /// <summary>
    /// 取得数据库列表，dbInfos结果见格式：名称|目录,名称|目录
    /// </summary>
    /// <param name="dbInfos"></param>
    /// <param name="exceptDBs"></param>
    /// <param name="exceptSysDB"></param>
    /// <returns></returns>
    public bool GetDBList(ref string dbInfos, string exceptDBs = "", bool exceptSysDB = true) {
        ClearErr();
        dbInfos = "";
        try {
            int I_i = 0;
            cESParams prams = new cESParams();
            //排除系统数据库
            if (exceptSysDB) {
                // dbid above 4 leaves out master, tempdb, model and msdb, which hold ids 1 to 4.
                prams.SetInt(I_i, "dbid", 4, false, ">");
                I_i++;
            }

            if (!string.IsNullOrEmpty(exceptDBs)) {
                // Each comma-separated name in exceptDBs adds its own name <> condition.
                string[] dbNames = exceptDBs.Split(',');
                foreach (string db in dbNames) {
                    prams.SetText(I_i, "name", db, false, false, "<>");
                    I_i++;
                }
            }

            //不存在物理文件
            prams.SetText(I_i, "filename", "", false, false, "<>");
            I_i++;
            IESRecordset rstT = m_oDba.SelectTable("sysdatabases", "name,filename", prams, "", "master");

            if (m_oDba.errNumber != 0) {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            while (!rstT.eof) {
                // Appends "name|directory" items joined by commas, for example
                // "Shop|D:\Data,Test|E:\Db".
                Pubfunc.f_appItemToList(rstT.get_fieldsText(0, "") + "|"
                    + Path.GetDirectoryName(rstT.get_fieldsText(1, "")), ref dbInfos, ",");
                rstT.MoveNext();
            }

            return true;
        } catch (Exception ex) {
            SetErr("Error in IDBM.GetDBList:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    /// <summary>
    /// 检查是否存在空库
    /// </summary>
    /// <param name="db"></param>
    /// <returns></returns>
    public bool ExistsNullDB(string db) {
        // Delegates the check to DBHelper using this class's accessor.
        return DBHelper.ExistsNullDB(m_oDba, db);
    }
}
