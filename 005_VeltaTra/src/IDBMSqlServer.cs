/*
 * Manages SQL Server databases and linked servers. It maps master's sysservers table as the main
 * table for linked-server lookups and issues T-SQL to create, drop, back up, restore, shrink,
 * inspect and list databases. Most methods catch exceptions, record the text with SetErr and
 * return false; GetVersion and DBOnWindows rethrow instead. State-changing methods wrap their
 * statements in BeginTrans, CommitTrans and EndTrans, passing an adoGoOn flag by reference.
 * Identifiers spliced into SQL are bracket-quoted by QuoteName and literals have quotes doubled by
 * QuoteLiteral, while other values travel as positional cESParams parameters bound to '?' markers.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Web.Services.Description;
using System.Xml.XPath;
using System.Data.Common;
using CLDBCommon;

/// <summary>
/// Derives from IDBM20; the constructor runs Init_ so the main-table field layout exists before any
/// linked-server lookup runs.
/// </summary>
public class IDBMSqlServer : IDBM20
{
    #region Constructor
    /// <summary>
    /// MSSQL的Server数据库，存储Linked Server连接（用于数据转储）。
    /// </summary>
    public IDBMSqlServer()
    {
        // Must run first: CheckLinkSvrExists filters and reads MainTable columns that are only
        // defined inside Init_.
        this.Init_();
        return;
    }
    #endregion

    #region Methods

    /// <summary>
    /// Points the main table at sysservers in the master database and registers the six columns
    /// CheckLinkSvrExists reads back.
    /// </summary>
    protected override void Init_()
    {
        this.SetMainTable("sysservers", "", "", "", "", "master");
        this.AddFldInMain("srvid", ESDataTypes.dtInt32, "", "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        this.AddFldInMain("srvname", ESDataTypes.dtString, "", "", 128, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        this.AddFldInMain("srvproduct", ESDataTypes.dtString, "", "", 128, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        this.AddFldInMain("providername", ESDataTypes.dtString, "", "", 128, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        // Given length 4000 because CheckLinkSvrExists splits this column on a comma into a host
        // part and an optional port part.
        this.AddFldInMain("datasource", ESDataTypes.dtString, "", "", 4000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        this.AddFldInMain("catalog", ESDataTypes.dtString, "", "", 128, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        return;
    }

    /// <summary>
    /// 检查数据库是否存在
    /// </summary>
    /// <param name="db"></param>
    /// <returns></returns>
    public override bool CheckMainDBExists(string db)
    {
        // Returns true for any db without querying the server.
        return true;
    }

    /// <summary>
    /// This override and the three that follow throw NotImplementedException on every call.
    /// </summary>
    public override bool CreateMainDB(string db)
    {
        throw new NotImplementedException();
    }

    public override bool DropMainDB(string db)
    {
        throw new NotImplementedException();
    }

    public override bool EmptystrIsNull()
    {
        throw new NotImplementedException();
    }

    public override bool CheckCaseSensitive()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// 检查数据库是否存在
    /// </summary>
    /// <param name="dbName"></param>
    /// <returns></returns>
    public override bool CheckDbExists(string dbName)
    {
        // Looks the name up in master's sysdatabases with an equality parameter; true only when at
        // least one row returns, false on no row, on an accessor error copied via errNumber, or on
        // an exception.
        ClearErr();
        bool adoGoOn = false;
        try
        {
            cESParams oParam = new cESParams();
            oParam.SetText(0,"name",dbName,false,false,"=");
            var rs = m_oDba.SelectTable("sysdatabases","dbid",oParam,"","master","",false);
            if (m_oDba.errNumber != 0)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed,"");
                return false;
            }
            if(rs.rowCount == 0) 
                return false;
            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in IDBM.CheckDbExists:" + e.Message,CESEnum_ErrType.Customed,"");
            return false;
        }
        finally
        {
            EndTrans(adoGoOn);
        }
    }

    /// <summary>
    /// 恢复数据库
    /// </summary>
    /// <param name="db">数据库名称</param>
    /// <param name="bkPath">数据库备份路径</param>
    /// <param name="bkFileName">备份文件名称</param>
    /// <param name="st">连接信息</param>
    /// <param name="manageTool">管理工具</param>
    /// <param name="withLog"></param>
    /// <returns></returns>
    public override bool RestoreDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool, bool withLog = true)
    { 
        // winSvr picks the path separator used both to build the backup file spec and to cut
        // server-side file paths below.
        bool winSvr = this.DBOnWindows();
        string fileSpace = Pubfunc.DirectorySeparatorChar(winSvr);

        string bkFile = Pubfunc.FileSpec(bkPath, bkFileName, winSvr);
        string newDbName = db;
        ClearErr(); 
        string stSql = "";
        string stSql1 = "";
        cESParams oParam = new cESParams();
        int p, i;   
        string newDataFileName = "";
        string newLogFileName = "";
        string oldDataFileName = "";
        string oldLogFileName = "";
        string newFileName = "";
        string PhysicalName = "";
        string LogicalName = "";
        try 
        {
            // A separate accessor is built from the connection info st; every step below runs on
            // dba except ShrinkDataBase, which uses m_oDba.
            var dba = DBHelper.CreateDba(st);
            // The target database must already exist because its sysFiles rows supply the
            // destination paths; otherwise error 40800 with the name is recorded and false
            // returned.
            if (!this.CheckDbExists(newDbName))
            {
                SetErr(40800,new string[] { newDbName});
                return false;
            }
            // 是否单文件还原
            stSql = string.Format("restore filelistonly from disk = '{0}'", QuoteLiteral(bkFile));
            // RESTORE FILELISTONLY returns one row per file held in the backup, and its row count
            // helps choose the branch below.
            var restoreFileFiles = dba.ExecQuery(stSql,oParam);
            int dbFileCount = restoreFileFiles.rowCount;
            // Reads fileId and fileName from sysFiles inside the existing target database, passed
            // as the database argument.
            var rs1 = dba.SelectTable("sysFiles", "fileId,fileName", 
                oParam, null, newDbName, "");
            // Taken only when the backup and the current database each have exactly two files;
            // both backup files are moved onto the current database's own file paths, so existing
            // locations are kept.
            if (dbFileCount == 2 && rs1.rowCount == 2) // 多文件还原
            {               
                while (!rs1.eof)
                {
                    // Row with fileId 1 supplies the data file path; the other of the two rows is
                    // taken as the log file path.
                    if (rs1.get_fieldsInt("fileId") == 1) // 1 是主数据文件，2 是日志文件
                        oldDataFileName = rs1.get_fieldsText("fileName").Trim();
                    else
                        oldLogFileName = rs1.get_fieldsText("fileName").Trim();
                    rs1.MoveNext(); 
                }
                while (!restoreFileFiles.eof)
                {
                    // The 'D' row gives the data file's logical name; the other row's logical name
                    // is kept in PhysicalName and is used as the log's logical name in the MOVE
                    // clause.
                    if (restoreFileFiles.get_fieldsText("type") == "D")
                        LogicalName = restoreFileFiles.get_fieldsText("LogicalName").Trim();
                    else
                        PhysicalName = restoreFileFiles.get_fieldsText("LogicalName").Trim();
                    restoreFileFiles.MoveNext();
                }
                // REPLACE lets the restore overwrite the existing database whose file paths are
                // named in the two MOVE clauses.
                stSql = string.Format("restore database {0} from disk = '{1}' with move '{2}' to '{3}' ,move '{4}' to '{5}' ,replace",
                    QuoteName(newDbName), QuoteLiteral(bkFile),
                    QuoteLiteral(LogicalName), QuoteLiteral(oldDataFileName),
                    QuoteLiteral(PhysicalName), QuoteLiteral(oldLogFileName));
            }

            else // 单文件还原
            {
                // 当前数据库的主文件路径
                newFileName = (string)(rs1.get_fieldsText("fileName"));
                // Keeps the directory of the first sysFiles row with its trailing separator, e.g.
                // "D:\Data\app.mdf" gives p=7 and Remove(8) leaves "D:\Data\"; with no separator p
                // is -1 and the result is empty.
                p = newFileName.LastIndexOf(fileSpace);                 
                newFileName = newFileName.Remove((p + 1));

                i = 0;
                // Each backup file adds "move logical to directory+original file name," and every
                // clause ends in a comma, so the closing " replace " completes the WITH list.
                stSql = string.Format("restore database {0} from disk = '{1}' with ", QuoteName(newDbName), QuoteLiteral(bkFile));
                while (!restoreFileFiles.eof)
                {         
                    i++;
                    PhysicalName = restoreFileFiles.get_fieldsText("PhysicalName").Trim();
                    LogicalName = restoreFileFiles.get_fieldsText("LogicalName").Trim();    
                    p = PhysicalName.LastIndexOf(fileSpace);                
                    // Example: backup file ".../app_log.ldf" with logical name app_log becomes
                    // move 'app_log' to 'D:\Data\app_log.ldf'.
                    PhysicalName = newFileName + PhysicalName.Substring((p + 1));
                    stSql += string.Format(" move '{0}' to '{1}', ", QuoteLiteral(LogicalName), QuoteLiteral(PhysicalName));
                    restoreFileFiles.MoveNext(); 
                }
                stSql += " replace ";
            }
            // 将windows的字符转换为linux兼容的
            if (DBOnWindows(true))
            {
                stSql = SqlHelper.ExecSqlCmd(SqlHelper._insteadQuotes(stSql));
            }

            // sp_who lists sessions; each one on the target database that has a host name and is
            // not running CHECKPOINT is killed so it cannot hold the database during the restore.
            var rs = dba.ExecQuery("sp_who",oParam);
            while (!rs.eof)
            {
                if (rs.get_fieldsText("dbName","") == newDbName &&
                    !string.IsNullOrEmpty(rs.get_fieldsText("hostName","")) &&
                    rs.get_fieldsText("cmd","").ToUpper().Trim() != "CHECKPOINT")
                {
                    //修改时如果不关闭连接会报被其他进程使用
                    stSql1 = " kill " + (rs.get_fieldsInt("spId")).ToString();
                    dba.ExecSql(ref stSql1,oParam);
                }
                rs.MoveNext();
            }
            // Commits and closes before the restore, since RESTORE DATABASE is not allowed inside
            // a user transaction.
            dba.CommitTrans();
            dba.CloseConn();

            // Success of the restore is judged from dba.errNumber after the commit, not from
            // ExecSql's return value.
            dba.ExecSql(ref stSql,oParam);
            dba.CommitTrans();

            if (dba.errNumber != 0)
            {
                SetErr(dba.errDescription,CESEnum_ErrType.Customed,"");
                return false;
            }
            dba.CloseConn();
            //-----保证还原的数据库不会太大-----------------------------------
            this.ShrinkDataBase(newDbName);
            dba.CommitTrans();
            dba.CloseConn();
            //-----设置还原后的数据库，选项（AUTO_CLOSE,AUTO_SHRINK）不会自动关闭-----
            stSql = string.Format("ALTER DATABASE {0} SET AUTO_CLOSE OFF,AUTO_SHRINK OFF", QuoteName(newDbName));
            dba.ExecSql(ref stSql);
            dba.CommitTrans();

            //还原目标库时可能会遇到用户未登录错误，给赋予登录权限
            try
            {
                oParam.Clear();
                oParam.SetText(0,"name",db,false,false,"=");
                rs = dba.ExecQuery("SELECT SUSER_SNAME(owner_sid) AS Current_Owner_Login FROM sys.databases WHERE name = ?",oParam);
                if (!rs.eof)
                {               
                    var owner = rs.get_fieldsText(0, "");
                    // Only when the owner login is not sa and no SQL user, Windows user or Windows
                    // group of that name exists in the restored database is ownership moved to sa.
                    if (string.CompareOrdinal(owner, "sa") != 0)
                    {
                        stSql = string.Format("SELECT name, type_desc FROM {0}.sys.database_principals WHERE type_desc IN ('SQL_USER','WINDOWS_USER','WINDOWS_GROUP') and name =?",QuoteName(db));
                        oParam.Clear();
                        oParam.SetText(0,"name",owner,false,false,"=");
                        rs = dba.ExecQuery(stSql, oParam);
                        if (rs.eof)
                        {
                            // USE runs as its own statement and is committed before ALTER
                            // AUTHORIZATION is sent.
                            stSql = string.Format("USE {0};", QuoteName(db));
                            dba.ExecSql(ref stSql);
                            dba.CommitTrans();

                            stSql = string.Format("ALTER AUTHORIZATION ON DATABASE::{0} TO {1};", QuoteName(db), QuoteName("sa"));
                            dba.ExecSql(ref stSql);
                            dba.CommitTrans();
                        }
                    }                
                }
            }
            catch {}

            return true;
        }
        catch (Exception e) 
        {
            SetErr("Error in IDBM.Restore:" + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    private static string QuoteName(string name)
    {
        // Doubles every ']' so a name cannot end the bracketed identifier early, e.g. "a]b"
        // becomes "[a]]b]"; null becomes "[]".
        return "[" + name?.Replace("]", "]]") + "]";
    }

    private static string QuoteLiteral(string value)
    {
        // Doubles single quotes for use inside '...' literals, e.g. "a'b" becomes "a''b"; null
        // stays null, which string.Format renders as empty text.
        return value?.Replace("'", "''");
    }

    /// <summary>
    /// Records the given error text and returns false.
    /// </summary>
    private bool FailWith(string errDescription)
    {
        SetErr(errDescription, CESEnum_ErrType.Customed, "");
        return false;
    }

    /// <summary>
    /// 压缩数据库
    /// </summary>
    /// <param name="dbName">数据库名称</param>
    public override void ShrinkDataBase(string dbName)
    {
        // Runs directly on m_oDba with no transaction or catch, so any exception propagates to the
        // caller; target percent 0 is ignored by the server when TRUNCATEONLY is given.
        string stSql = " DBCC SHRINKDATABASE(["+dbName?.Replace("]", "]]")+"],0,TRUNCATEONLY)";
        cESParams oParam = new cESParams();
        m_oDba.ExecSql(ref stSql, oParam);
        return;
    }

    /// <summary>
    /// 删除数据库
    /// </summary>
    /// <param name="dbName">数据库名</param>
    /// <returns></returns>
    public override bool DropDB(string dbName)
    {
        ClearErr();
        bool adoGoOn = false;
        try
        {
            BeginTrans(ref adoGoOn);
            cESParams oParam = new cESParams();
            string stSql="";
            // The whole drop is one batch guarded by IF EXISTS, so a missing database does
            // nothing, still commits and returns true.
            stSql = "if exists(select * from master..sysdatabases where name= ?) begin ";
            oParam.SetText(0,"name",dbName,false,false,"=");
            // SINGLE_USER WITH ROLLBACK IMMEDIATE disconnects other sessions and rolls back their
            // work so DROP DATABASE is not blocked.
            stSql += String.Format(" alter database [{0}] set single_user with Rollback immediate ",dbName?.Replace("]", "]]"));
            stSql += " drop database ["+dbName?.Replace("]", "]]")+"] end ";
            if (!m_oDba.ExecSql(ref stSql,oParam))
            {
                SetErr(m_oDba.errDescription,CESEnum_ErrType.Customed,"");
                return false;
            }
            return CommitTrans(ref adoGoOn);
        }
        catch (System.Exception e)
        {
            SetErr("Error in IDBM.DropDB:" + e.Message,CESEnum_ErrType.Customed,"");           
            return false;
        }
        finally
        {
            EndTrans(adoGoOn);
        }
    }

    /// <summary>
    /// 创建数据库
    /// </summary>
    /// <param name="db"></param>
    /// <param name="dbPath"></param>
    /// <returns></returns>
    public override bool CreateDB(string db, string dbPath)
    {
        ClearErr();
        bool adoGoOn = false;
        try
        {
            BeginTrans(ref adoGoOn);
            var winSvr =  DBOnWindows();
            var fileSpace = Pubfunc.DirectorySeparatorChar(winSvr);
            // Data file is dbPath+separator+db+"_data.mdf" at 10MB growing by 5MB, log is
            // db+"_log.ldf" at 5MB growing by 5MB; the collation name comes from resource entry
            // 40814.
            string stSql = string.Format(@"CREATE DATABASE {0} ON(Name = {1},FileName = '{2}',Size = 10MB,FILEGROWTH =5MB) LOG ON(NAME = {3},FILENAME = '{4}',SIZE =5MB,FILEGROWTH=5MB) COLLATE " + ResourceExternal.Name(40814), 
                QuoteName(db), QuoteName(db+"_data"), QuoteLiteral(dbPath+fileSpace+db+"_data.mdf"), QuoteName(db+"_log"), QuoteLiteral(dbPath+fileSpace+db+"_log.ldf"));

            if (!m_oDba.ExecSql(ref stSql))
            {
                SetErr(m_oDba.errDescription,  CESEnum_ErrType.Customed, "");
                return false;
            }
            
            if (!CommitTrans(ref adoGoOn)) /*该句是必不可少的否则下一句设置数据库选项会失败*/
                return false;

            // adoGoOn is reset so the second BeginTrans and CommitTrans pair starts from the same
            // state as the first.
            adoGoOn = false;

            BeginTrans(ref adoGoOn);

            //设置创建完成的数据库，选项（AUTO_CLOSE,AUTO_SHRINK）不会自动关闭（使用该选项可能使第一次连接数据库时感到速度较慢）
            //该方法应该在启用还原功能时将其关闭，变为使用主动关闭，否则还原功能会失败（还原时需要将数据库设置单人使，而此时因AUTO_CLOSE,AUTO_SHRINK只能是共享模式导致还原失败）

            stSql = string.Format("ALTER DATABASE {0} SET AUTO_CLOSE OFF,AUTO_SHRINK OFF", QuoteName(db));
            if (!m_oDba.ExecSql(ref stSql))
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed, "");
                return false;
            }
            return CommitTrans(ref adoGoOn);
        }
        catch (System.Exception e)
        {
            SetErr("Error in IDBM.CreateDB:" + e.Message, CESEnum_ErrType.Customed, "");           
            return false;
        }
        finally
        {
            EndTrans(adoGoOn);
        }
    }


    /// <summary>
    /// 备份数据库
    /// </summary>
    /// <param name="db">数据库名</param>
    /// <param name="bkPath">备份路径</param>
    /// <param name="bkFileName">文件名</param>
    /// <param name="st">连接信息</param>
    /// <param name="manageTool">数据库管理工具</param>
    /// <param name="withLog"></param>
    /// <returns></returns>
    public override bool BackupDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool, bool withLog = true)
    {
        bool winSvr = this.DBOnWindows();
        var bkFile = Pubfunc.FileSpec(bkPath, bkFileName, winSvr);
        bool adoGoOn = false;
        try
        {
            BeginTrans(ref adoGoOn);
            // WITH INIT overwrites any backup sets already in the file instead of appending a new
            // one.
            string stSql = string.Format(" BACKUP DATABASE {0} TO DISK = '{1}' with init " , QuoteName(db) , QuoteLiteral(bkFile));
            //将windows字符转换为linux兼容的
            if (DBOnWindows(true))
            {
                stSql = SqlHelper.ExecSqlCmd(SqlHelper._insteadQuotes(stSql));
            }
            if (!m_oDba.ExecSql(ref stSql)) {
                this.SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }
            if (!CommitTrans(ref adoGoOn))
                return false;
            // 在备份之后加上verifyonly重读备份文件，避免备份的文件不完整
            BeginTrans(ref adoGoOn);
            stSql = string.Format("restore verifyonly from disk = '{0}'", QuoteLiteral(bkFile));
            // A verification failure returns false with the server's message even though the
            // BACKUP statement itself was already committed.
            if (!m_oDba.ExecSql(ref stSql)) return FailWith(m_oDba.errDescription);
            return CommitTrans(ref adoGoOn);
        }
        catch (System.Exception e)
        {
            SetErr("Error in IDBM.BackupDB:" + e.Message, CESEnum_ErrType.Customed, "");  
            return false;
        }
        finally
        {
            EndTrans(adoGoOn);
        }
    }


    /// <summary>
    /// 检查LinkSvr是否存在
    /// </summary>
    /// <param name="name">名称</param>
    /// <param name="dbmsType">DBMS类型</param>
    /// <param name="dataSrc">IP地址</param>
    /// <param name="port">端口号</param>
    /// <param name="catalog">数据库</param>
    /// <returns></returns>
    public override bool CheckLinkSvrExists(string name, ref DBMSTypes dbmsType, ref string dataSrc, ref int port, ref string catalog)
    {
        try
        {
            // Filters sysservers by srvname; if GetOne fails ThrowError gets the table's error
            // info, and any exception ends in the catch returning false.
            this.MainTable.SetFilter("srvname", name, "=");
            if (!this.MainTable.GetOne("",false))
            {
                ThrowError(this.MainTable.ErrInfo);
            }
            bool goOn = false;
            goOn = this.MainTable.RecordNum > 0;
            if (goOn)
            {
                catalog = this.MainTable.GetFldValue<string>("catalog", 0, false);
                // Example: "dbhost,1433" yields dataSrc "dbhost" and port 1433; with no comma, or
                // more than one, port keeps its incoming value, and a non-numeric port throws and
                // returns false.
                string[] s = this.MainTable.GetFldValue<string>("datasource", 0, false).Split(',');
                dataSrc = s[0];
                if (s.Length == 2)
                {
                    port = int.Parse(s[1]);
                }

                // Maps provider names back to the types AddLinkSrv uses; MSDASQL always reads back
                // as ODBC, and an unknown provider leaves dbmsType unchanged while still returning
                // true.
                switch (this.MainTable.GetFldValue<string>("providername", 0, false))
                {
                    case "SQLOLEDB":
                        dbmsType = DBMSTypes.MSSqlServer;
                        break;
                    case "Microsoft.ACE.OLEDB.12.0":
                    case "Microsoft.Jet.OLEDB.4.0":
                        dbmsType = DBMSTypes.MSAccess;
                        break;
                    case "MSDAORA":
                        dbmsType = DBMSTypes.Oracle;
                        break;
                    case "ORAOLEDB.Oracle":
                        dbmsType = DBMSTypes.Oracle10;
                        break;
                    case "Sybase.ASEOLEDBProvider":
                        dbmsType = DBMSTypes.Sybase;
                        break;
                    case "MSDASQL":
                        dbmsType = DBMSTypes.ODBC;
                        break;
                    case "ASAProv.90":
                        dbmsType = DBMSTypes.SQLAnywhere;
                        break;
                    default:
                        break;
                }
            }
            return goOn;
        }
        catch (System.Exception e)
        {
            SetErr("Error in IDBM.CheckLinkSvrExists:" + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    /// <summary>
    /// 删除LinkSvr
    /// </summary>
    /// <param name="name">名称</param>
    /// <returns></returns>
    public override bool RemoveLinkSvr(string name)
    {
        try
        {
            cESParams vProvStr = new cESParams();
            DBMSTypes timDbmsType = 0;
            string timDataSrc="";
            int port=0;
            string timCatalog="";
            // A linked server that is not found counts as already removed and returns true.
            if(!CheckLinkSvrExists(name,ref timDbmsType,ref timDataSrc,ref port,ref timCatalog))
            {
                return true;
            }

            // 'droplogins' also removes the server's login mappings, without which sp_dropserver
            // fails when mappings exist.
            string stSql = "sp_dropserver ? , 'droplogins'";
            vProvStr.SetText(0, "server", name, false, false, "=");

            if (!m_oDba.ExecSql(ref stSql, vProvStr)) return FailWith(m_oDba.errDescription);
            return m_oDba.CommitTrans();
        }
        catch (System.Exception e)
        {
            SetErr("Error in IDBM.RemoveLinkSvr:" + e.Message, CESEnum_ErrType.Customed,"");
            return false;
        }
    }

    /// <summary>
    /// 添加LinkSrv
    /// </summary>
    /// <param name="name">名称</param>
    /// <param name="dbmsType">DBMS类型</param>
    /// <param name="dataSrc">IP地址</param>
    /// <param name="port">端口号</param>
    /// <param name="db">数据库名称</param>
    /// <param name="uid">用户名</param>
    /// <param name="pwd">密码</param>
    /// <returns></returns>
    public override bool AddLinkSrv(string name, DBMSTypes dbmsType, string dataSrc, int port = 0, 
        string db = "", string uid = "", string pwd = "")
    {
        try
        {
            string stSql = "";
            var vProvStr = new cESParams();

            // Each type gets its own sp_addlinkedserver call; a type with no case adds nothing,
            // yet the login mapping and commit below still run.
            switch (dbmsType)
            {
                case DBMSTypes.MSSqlServer:
                    //MS-SQL Server
                    stSql = "sp_addlinkedserver @server=?,@srvproduct='',@provider='SQLOLEDB',@datasrc=?,@catalog=?";
                    vProvStr.SetText(0, "server", name, false, false, "=");
                    vProvStr.SetText(1, "datasrc", dataSrc, false, false, "=");
                    vProvStr.SetText(2, "catalog", db, false, false, "=");
                    if (!m_oDba.ExecSql(ref stSql, vProvStr)) return FailWith(m_oDba.errDescription);
                    break;
                case DBMSTypes.MSAccess:
                {
                    string provider = "";
                    // Case-sensitive test: ".accdb" picks the ACE provider, while any other name,
                    // ".ACCDB" included, uses Jet 4.0.
                    if (dataSrc.EndsWith(".accdb"))
                    {
                        provider = "Microsoft.ACE.OLEDB.12.0";
                    }
                    else
                    {
                        provider = "Microsoft.Jet.OLEDB.4.0";
                    }

                    stSql = "sp_addlinkedserver @server = ?,"+
                    @"@srvproduct='OLE DB Provider for Jet',@provider='" + provider +  @"',@datasrc=?,@catalog=?";
                    vProvStr.SetText(0, "name", name, false, false, "=");
                    vProvStr.SetText(1, "dataSrc", dataSrc, false, false, "=");
                    vProvStr.SetText(2, "catalog", db, false, false, "=");

                    if (!string.IsNullOrEmpty(pwd))
                    {
                        stSql += ",@provstr = ? ";
                        // The password goes through @provstr as a fourth parameter, appended only
                        // when pwd is non-empty.
                        vProvStr.SetText(3, "provstr", ":pwd = " + pwd, false, false, "=");
                    }
                
                    if (!m_oDba.ExecSql(ref stSql, vProvStr)) return FailWith(m_oDba.errDescription);
                    break;
                }
                case DBMSTypes.Oracle:
                    //MS Oracle     
                    stSql = "sp_addlinkedserver @server=?,@srvproduct='Oracle',@provider='MSDAORA',@datasrc=?,@catalog=?";
                    vProvStr.SetText(0, "name", name, false, false, "=");
                    vProvStr.SetText(1, "dataSrc", dataSrc, false, false, "=");
                    vProvStr.SetText(2, "cataLog", db, false, false, "=");
                    if (!m_oDba.ExecSql(ref stSql, vProvStr)) return FailWith(m_oDba.errDescription);
                    break;
                case DBMSTypes.Oracle10: 
                    //MS Oracle
                    stSql = "sp_MSset_oledb_prop 'ORAOLEDB.Oracle', N'AllowInProcess', 1 ";
                    m_oDba.ExecSql(ref stSql, vProvStr);
                    stSql = "sp_MSset_oledb_prop 'ORAOLEDB.Oracle', N'DynamicParameters', 1 ";
                    m_oDba.ExecSql(ref stSql, vProvStr);
                    m_oDba.CommitTrans();   

                    stSql = "sp_addlinkedserver @server=?,@srvproduct='Oracle',@provider='ORAOLEDB.Oracle',@datasrc=?,@catalog=?,@location=N'FetchSize=2000'";
                    vProvStr.SetText(0, "name", name, false, false, "=");
                    vProvStr.SetText(1, "dataSrc", dataSrc, false, false, "=");
                    vProvStr.SetText(2, "catalog", db, false, false, "=");
                    if (!m_oDba.ExecSql(ref stSql, vProvStr)) return FailWith(m_oDba.errDescription);
                    stSql = "sp_serveroption @server=?, @optname=N'rpc out', @optvalue=N'true'";//允许执行存储过程，执行事物回滚
                    // Cleared because sp_serveroption needs only the server name as its single
                    // parameter.
                    vProvStr.Clear();
                    vProvStr.SetText(0, "name", name, false, false, "=");
                    if (!m_oDba.ExecSql(ref stSql, vProvStr)) return FailWith(m_oDba.errDescription);
                    break;
                case DBMSTypes.Sybase:
                    //MS Sybase
                    int sybasePort = 0;
                    // Port 0 means the default 5000; without uid the provider string uses User ID
                    // sa with an empty password, while a given uid also triggers the login mapping
                    // below.
                    sybasePort = port==0?5000:port;
                    string stProc = "Provider=Sybase.ASEOLEDBProvider;";
                    if (!string.IsNullOrEmpty(uid))
                        stProc += " User ID = " + uid + ";pwd = " + pwd + ";";
                    else
                        stProc += "User ID = sa;pwd=;";
                    stProc += "Persist Security Info=False;";
                    stProc += "Server Name = " + dataSrc + ";";
                    stProc += "Server Port Address = " + sybasePort.ToString();
                    stSql = "sp_addlinkedserver @server=?,@srvproduct='',";
                    stSql += "@provider='Sybase.ASEOLEDBProvider',";
                    stSql += "@datasrc=null,@location=null,";
                    stSql += "@provstr=?,@catalog=?";
                    vProvStr.SetText(0, "name", name, false, false, "=");
                    vProvStr.SetText(1, "provstr", stProc, false, false, "=");
                    vProvStr.SetText(2, "cataLog", db, false, false, "=");
                    if (!m_oDba.ExecSql(ref stSql, vProvStr)) return FailWith(m_oDba.errDescription);
                    break;
                case DBMSTypes.Informix:
                case DBMSTypes.MySql:
                case DBMSTypes.Firebird:
                case DBMSTypes.ODBC:
                case DBMSTypes.Teradata:
                
                    stSql = "sp_addlinkedserver @server=?,@srvproduct='',@provider=MSDASQL,@datasrc=?,@catalog=?";
                    vProvStr.SetText(0, "name", name, false, false, "=");
                    vProvStr.SetText(1, "dataSrc", dataSrc, false, false, "=");
                    // ODBC and Teradata pass an empty catalog; Informix, MySql and Firebird pass
                    // db, all through the MSDASQL provider.
                    vProvStr.SetText(2, "catalog", ((dbmsType == DBMSTypes.ODBC) || (dbmsType == DBMSTypes.Teradata)) ? "" : db, false, false, "=");
                    if (!m_oDba.ExecSql(ref stSql, vProvStr)) return FailWith(m_oDba.errDescription);
                    break;
                case DBMSTypes.SQLAnywhere:
                    stSql = "sp_addlinkedserver @server=?,@srvproduct='',@provider='ASAProv.90',@datasrc=?";
                    vProvStr.SetText(0, "name", name, false, false, "=");
                    vProvStr.SetText(1, "dataSrc", dataSrc, false, false, "=");
                    // SQL Anywhere sends no catalog and runs on dba rather than m_oDba.
                    if (!dba.ExecSql(ref stSql, vProvStr)) return FailWith(dba.errDescription);
                    break;
            }
    
            if (!string.IsNullOrEmpty(uid))
            {
                // Maps every local login (@locallogin NULL, @useself False) to the given remote
                // uid and pwd.
                stSql = "sp_addlinkedsrvlogin @rmtsrvname = ?, @useself = 'False', @locallogin = NULL, @rmtuser = ?, @rmtpassword = ?";
                vProvStr.Clear();
                vProvStr.SetText(0, "name", name, false, false, "=");
                vProvStr.SetText(1, "uid", uid, false, false, "=");
                vProvStr.SetText(2, "pwd", pwd, false, false, "=");
                if (!m_oDba.ExecSql(ref stSql, vProvStr)) return FailWith(m_oDba.errDescription);
            }       
            // All work of this method is committed by one CommitTrans on m_oDba, whose result is
            // returned.
            return m_oDba.CommitTrans();
        }
        catch (System.Exception e)
        {
            SetErr("Error in IDBM.AddLinkSrv:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// 获取数据库兼容级别
    /// </summary>
    /// <param name="dbName">数据库名称</param>
    /// <returns></returns>
    public override int GetDbCompatibilityLevel(string dbName)
    {
        ClearErr();
        try
        {
            cESParams para = new cESParams();
            para.SetText(0, "name", dbName, false, false, "=");
            string sql = @"select compatibility_level from sys.databases where name=?";
            var rs = m_oDba.ExecQuery(sql,para);
            // Returns the first row's level, e.g. 150 as 150; 0 when no row matches or an
            // exception was recorded.
            if (rs.rowCount > 0)
            {
                return rs.get_fieldsInt("compatibility_level");
            }
        }
        catch (System.Exception e)
        {
            SetErr("Error in IDBM.GetDbCompatibilityLevel:" + e.Message, CESEnum_ErrType.Customed);
        }

        return 0;
    }

    /// <summary>
    /// 取得数据库版本
    /// </summary>
    /// <param name="vers"></param>
    /// <param name="ver"></param>
    /// <returns></returns>
    public override bool GetVersion(ref string vers, ref long ver)
    {
        try
        {
            var para = new cESParams();
            // Example: productversion "15.0.2000.5" sets vers to that text, p=2, head "15", ver
            // 15; a non-numeric head leaves ver unchanged.
            var rs = dba.ExecQuery("select cast(serverproperty('productversion') as nvarchar)", para);
            vers = rs.get_fieldsText(0, "");
            int p = vers.IndexOf('.'); 
            if (p >= -1)
            {
                var versionHead = vers.Substring(0, p);
                if (Pubfunc.IsNumeric(versionHead))
                    ver = long.Parse(versionHead);
            }
            // The empty using block only disposes rs.
            using (rs)
            {
            }
            return true;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// 执行sql脚本文件,默认go
    /// </summary>
    /// <param name="dbName">数据库名</param>
    /// <param name="scriptFile">脚本路径</param>
    /// <param name="uid"></param>
    /// <param name="pwd"></param>
    public override void ExecScriptFile(string dbName, string scriptFile, string uid, string pwd)
    {
        // Delegates to the overload with "go" as the batch separator.
        ExecScriptFile(dbName, scriptFile, uid, pwd,"go");
    }
        
    /// <summary>
    /// 获取所有用户数据库
    /// </summary>
    /// <param name="dbInfos">所有数据库名</param>
    /// <param name="exceptDBs">不取的库</param>
    /// <param name="exceptSysDB"></param>
    /// <returns></returns>
    public override bool GetDBList(ref string dbInfos, string exceptDBs = "", bool exceptSysDB = true)
    {
        ClearErr();
        dbInfos = "";
        try
        {
            int i = 0;
            cESParams oParam = new cESParams();
            if (exceptSysDB)
            {
                // dbid above 4 skips the system databases master, tempdb, model and msdb, which
                // hold ids 1 to 4.
                oParam.SetInt(i,"dbid",4,false,">");
                i++;
            }
            if (!string.IsNullOrEmpty(exceptDBs)) 
            {
                foreach (var s in exceptDBs.Split(','))
                {
                    // Each comma-separated name adds one "<>" condition; e.g. "a,b" with
                    // exceptSysDB gives dbid>4, name<>a, name<>b, then filename<>"" at index 3.
                    oParam.SetText(i,"name",s,false,false,"<>");
                    i++;
                }
            }
            oParam.SetText(i,"filename","",false,false,"<>");
            i++;
            var rs = m_oDba.SelectTable("sysdatabases","name,filename",oParam,"","master","",false);
            if (m_oDba.errNumber != 0)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed,"");
                return false;
            }
            bool winSvr =  DBOnWindows();
            while (!rs.eof)
            {
                // Each row is appended to dbInfos as "name|path", the path being the file name
                // reduced by GetPureFilePath.
                var fileName =  Pubfunc.GetPureFilePath(rs.get_fieldsText(1,""), winSvr);
                Pubfunc.f_appItemToList(rs.get_fieldsText(0,"") + "|" + fileName,
                    ref dbInfos);
                rs.MoveNext();
            }
            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in IDBM.GetDBList:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// 检查数据库是否安装于Windows操作系统上
    /// </summary>
    /// <returns></returns>
    public override bool DBOnWindows(bool checkIsOdbc = false)
    {
       
        try
        {
            string stSql = "select @@version as version";
            cESParams para = new cESParams();
            var rs = dba.ExecQuery(stSql, para);
            using (rs)
            {
                // Lowercases @@version and looks for "on windows"; with checkIsOdbc the connection
                // driver must also be ODBC. Each call runs a query, so RestoreDB and BackupDB
                // query twice.
                return rs.get_fieldsText(0, "").ToLower().IndexOf("on windows") > -1
                       && (!checkIsOdbc 
                           || m_oConnState.dbDriverType == EnumDriverType.ODBC);
            }
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// 获得数据库兼容模式
    /// </summary>
    /// <returns></returns>
    public override CesEnum_DBCompatibilityMode GetDBCompMode()
    {
        // Delegates to DBHelper using this object's m_oDba.
        return DBHelper.GetDBCompMode(this.m_oDba);
    }

    /// <summary>
    /// 修改架构名称
    /// </summary>
    /// <param name="oldName"></param>
    /// <param name="newName"></param>
    /// <returns></returns>
    public override bool ModifySchemaName(string oldName, string newName)
    {
        // Every call throws.
        throw new Exception("未实现");
    }

    #endregion
}
