/*
 * Manages SQL Server databases and linked servers for the IDBM20 layer, mostly by building T-SQL
 * and system stored procedure calls and running them through the inherited accessor. It can
 * create, drop, back up, restore and shrink databases, list them, and read version, platform and
 * compatibility details. The main table is bound to master's sysservers, so linked-server lookups
 * go through MainTable filtering instead of hand-written SQL. Most methods call ClearErr, wrap
 * work in BeginTrans/CommitTrans with a bNeedExit flag that EndTrans receives in finally, and
 * report failure through SetErr and a false return. Names embedded in SQL pass through
 * QuoteIdentifier and text through QuoteLiteral, while other values travel as positional
 * cESParams.
 */
using CLDBCommon;
using System;
using static CLDBCommon.CLDBCommon;

/// <summary>
/// sqlserver数据源
/// 此数据源判断Db是否已存在需要连接master数据库,
/// 特此说明
/// </summary>
// ReSharper disable once InconsistentNaming
public class IDBMSqlServer : IDBM20
{
    /// <summary>
    /// Init_ runs here so that the sysservers mapping exists before CheckLinkSvrExists or
    /// RemoveLinkSvr touch MainTable.
    /// </summary>
    public IDBMSqlServer()
    {
        Init_();
    }

    /// <summary>
    /// Binds the main table to sysservers in master and declares the columns read later: srvname is
    /// the filter key, and providername, datasource and catalog feed the out parameters of
    /// CheckLinkSvrExists.
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("sysservers", "", "", "", "", "master");
        AddFldInMain("srvid", ESDataTypes.dbInteger, "", "");
        AddFldInMain("srvname", ESDataTypes.dbTChar, "", "", 128);
        AddFldInMain("srvproduct", ESDataTypes.dbTChar, "", "", 128);
        AddFldInMain("providername", ESDataTypes.dbTChar, "", "", 128);
        AddFldInMain("datasource", ESDataTypes.dbTChar, "", "", 4000);
        AddFldInMain("catalog", ESDataTypes.dbTChar, "", "", 128);
    }

    /// <summary>
    /// Returns true without querying anything, whatever name is passed.
    /// </summary>
    public override bool CheckMainDBExists(string db)
    {
        return true;
    }

    /// <summary>
    /// Looks the name up in master's sysdatabases and returns true only when at least one row comes
    /// back. A query error also returns false, but with the accessor's message recorded, so callers
    /// must check the error state to tell "absent" from "failed". No transaction is started, so
    /// bNeedExit stays false for EndTrans.
    /// </summary>
    public override bool CheckDbExists(string dbName)
    {
        ClearErr();
        var bNeedExit = false;
        try
        {
            var oParams = new cESParams();
            oParams.SetText(0, "name", dbName);
            var rs = m_oDba.SelectTable("sysdatabases", "dbid", oParams, "", "master");
            if (m_oDba.errNumber != 0)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            if (rs.rowCount == 0)
                return false;
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBM.CheckDbExists:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bNeedExit);
        }
    }

    /// <summary>
    /// Restores over an existing database and reuses its current file locations as the move
    /// targets. It fails with error 40800 when the target is absent. Once the RESTORE succeeds it
    /// shrinks the database, turns off auto close and auto shrink, and may reassign ownership to
    /// sa.
    /// </summary>
    public override bool RestoreDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool,
        bool withLog = true)
    {
        // The backup path and separator follow the server's operating system, because RESTORE
        // reads and writes paths on the server, not on this client.
        var onWindows = DBOnWindows(false);
        var sSpe = Pubfunc.DirectorySeparatorChar(onWindows);
        var sBkFilePath = Pubfunc.FileSpec(bkPath, bkFileName, onWindows);
        var sDbName = db;

        #region SQL移动到指定目录

        ClearErr();
        string sSql = "";
        string sSql2 = "";
        var pars = new cESParams();
        int iRows, iPos, iRow;
        var bIsSameDisk = false;
        string dataPath = "";
        string dataLocalPath = "";
        string dataLocalName = "";
        string logPath = "";
        string logLocalName = "";
        string newPath = "";
        try
        {
            // This accessor, built from st, runs the restore steps, while CheckDbExists and
            // ShrinkDataBase go through m_oDba.
            IDBAccessor dba = DBHelper.CreateDba(st, "");
            if (!CheckDbExists(sDbName))
            {
                SetErr(40800, new[] { sDbName });
                return false;
            }

            // RESTORE FILELISTONLY returns one row per file in the backup, with LogicalName,
            // PhysicalName and Type columns that the WITH MOVE clauses are built from.
            sSql = $"restore filelistonly from disk = '{QuoteLiteral(sBkFilePath)}'";
            IESRecordset rsRestore = dba.ExecQuery(sSql, pars);
            iRows = rsRestore.rowCount;
            // sysFiles of the target database supplies its current physical file names, which
            // become the destinations of the restored files.
            IESRecordset rsSysFile = dba.SelectTable("sysFiles", "fileId,fileName", pars, null, sDbName);
            // The simple branch is taken only when both the backup and the live database have
            // exactly two files. For example, one data file and one log file on each side gives
            // true, while a backup with three files gives false.
            bIsSameDisk = iRows == 2 && rsSysFile.rowCount == 2;
            if (bIsSameDisk)
            {
                while (!rsSysFile.eof)
                {
                    // fileId 1 is the primary data file, so its path receives the backup's data
                    // file, and the other row's path receives the log.
                    if (rsSysFile.get_fieldsInt("fileId") == 1)
                    {
                        dataLocalPath = rsSysFile.get_fieldsText("fileName").Trim();
                    }
                    else
                    {
                        logLocalName = rsSysFile.get_fieldsText("fileName").Trim();
                    }

                    rsSysFile.MoveNext();
                }

                while (!rsRestore.eof)//修改此处逻辑适应某些特殊库中多个数据文件。
                {
                    // With exactly two rows, the row of type D gives the data logical name and the
                    // other row gives the log logical name.
                    if (rsRestore.get_fieldsText("type") == "D")
                    {
                        dataPath = rsRestore.get_fieldsText("LogicalName").Trim();
                    }
                    else
                    {
                        logPath = rsRestore.get_fieldsText("LogicalName").Trim();
                    }

                    rsRestore.MoveNext();
                }

                //可以直接读取补丁包中的逻辑名，不必读取系统逻辑名
                sSql = $"restore database {QuoteIdentifier(sDbName)} from disk = '{QuoteLiteral(sBkFilePath)}'" +
                       $" with move '{QuoteLiteral(dataPath)}' to '{QuoteLiteral(dataLocalPath)}' ," +
                       $"move '{QuoteLiteral(logPath)}' to '{QuoteLiteral(logLocalName)}' ,replace";
            }
            else
            {
                // The recordset still sits on its first row, so this directory is taken from the
                // first sysFiles entry. Remove keeps everything up to and including the last
                // separator, for example "D:\Data\app.mdf" becomes "D:\Data\". With no separator,
                // LastIndexOf gives -1 and the prefix becomes empty.
                dataLocalName = rsSysFile.get_fieldsText("fileName");
                iPos = dataLocalName.LastIndexOf(sSpe);
                dataLocalName = dataLocalName.Remove(iPos + 1);
                iRow = 0;
                sSql = $"restore database {QuoteIdentifier(sDbName)} from disk = '{QuoteLiteral(sBkFilePath)}' with ";
                while (!rsRestore.eof)
                {
                    iRow++;
                    logLocalName = rsRestore.get_fieldsText("LogicalName").Trim();
                    logPath = rsRestore.get_fieldsText("PhysicalName").Trim();
                    iPos = logPath.LastIndexOf(sSpe);
                    // Each backup file keeps its own file name but moves into the target
                    // directory. For example, PhysicalName "E:\old\app_log.ldf" becomes
                    // "D:\Data\app_log.ldf".
                    newPath = dataLocalName + logPath.Substring(iPos + 1);
                    sSql += $" move '{QuoteLiteral(logLocalName)}' to '{QuoteLiteral(newPath)}', ";
                    rsRestore.MoveNext();
                }

                // Every MOVE clause ends with a comma, and REPLACE closes the WITH list. REPLACE
                // lets the restore overwrite the existing database.
                sSql += " replace ";
            }

            // Only for a Windows server reached through ODBC is the text passed through
            // SqlHelper's quote replacement and ExecSqlCmd before it runs.
            if (DBOnWindows(true))
                sSql = SqlHelper.ExecSqlCmd(SqlHelper._insteadQuotes(sSql));

            // RESTORE cannot proceed while other sessions use the database. Sessions on the target
            // that have a host name and are not running CHECKPOINT are therefore killed by spid.
            IESRecordset who = dba.ExecQuery("sp_who");
            while (!who.eof)
            {
                if (who.get_fieldsText("dbName", "") == sDbName)
                {
                    if (!string.IsNullOrEmpty(who.get_fieldsText("hostName", "")) &&
                        who.get_fieldsText("cmd", "").ToUpper().Trim() != "CHECKPOINT")
                    {
                        sSql2 = " kill " + who.get_fieldsInt("spId", 0);
                        dba.ExecSql(ref sSql2, pars, "");
                    }
                }

                who.MoveNext();
            }

            dba.CommitTrans();
            //执行alter之前必须关闭当前连接。否则无法真正实施alter否则假设目标db中有触发器也会失败
            dba.CloseConn();
            dba.ExecSql(ref sSql, pars, "");

            dba.CommitTrans();
            // A failed restore stops here, before the shrink, the option change and the ownership
            // repair.
            if (dba.errNumber != 0)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            dba.CloseConn();
            // The shrink runs on m_oDba and returns no status, so it cannot fail this method.
            ShrinkDataBase(sDbName);
            dba.CommitTrans();
            //修改数据库属性
            dba.CloseConn();
            // These are the same options CreateDB sets, so a restored database behaves like a
            // freshly created one.
            sSql = $"ALTER DATABASE {QuoteIdentifier(sDbName)} SET AUTO_CLOSE OFF,AUTO_SHRINK OFF";

            dba.ExecSql(ref sSql, null);

            dba.CommitTrans();

            //还原目标库可能事先不存在相同名称但原来已经失效的登录账号。并且该登录账号与该恢复的目标库存在
            //所有关系。那么还原会导致该登录账号也被还原。但该登录账号误称可能会与当前sa账号误称相同，从而
            //导致目标库无法访问。为了解决该问题。如果目标库访问账号与越西账号相同。需要检查该登录账号在
            //系统中是否存在。如不存在就需要再通过sql进行一次修复，通过ddl语句改变目标库的拥有老来解决该问题。
            try
            {
                // Any exception in the ownership repair is swallowed, so the restore still returns
                // true.
                pars.Clear();
                pars.SetText(0, "name", db);
                who = dba.ExecQuery(@"SELECT SUSER_SNAME(owner_sid) AS Current_Owner_Login FROM sys.databases WHERE name = ?",pars);
                if (!who.eof)
                {
                    var ss = who.get_fieldsText(0);
                    //判断目标库拥有者账号是否为sa。
                    if (string.CompareOrdinal(ss,"sa")!=0)
                    {
                        // The database name is bracket-quoted into a three-part name. The owner
                        // login name is bound as a parameter and matched against SQL users,
                        // Windows users and Windows groups.
                        sSql = $"SELECT name, type_desc FROM {QuoteIdentifier(db)}.sys.database_principals WHERE type_desc IN ('SQL_USER','WINDOWS_USER','WINDOWS_GROUP') and name =?";
                        pars.Clear();
                        pars.SetText(0, "name", ss);
                        who = dba.ExecQuery(sSql, pars);
                        // When the owner name has no matching user in the restored database,
                        // ownership is reassigned to sa.
                        if (who.eof)
                        {
                            //不存在则通过sql修复
                            sSql = $"USE {QuoteIdentifier(db)};";
                            dba.ExecSql(ref sSql, null);
                            dba.CommitTrans(); // 切换到数据库
                            sSql = $"ALTER AUTHORIZATION ON DATABASE::{QuoteIdentifier(db)} TO {QuoteIdentifier("sa")};";
                            dba.ExecSql(ref sSql, null);
                            dba.CommitTrans(); // 修改数据库所有权
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBM.Restore:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    #endregion

    /// <summary>
    /// DBCC SHRINKDATABASE with TRUNCATEONLY releases free space at the end of the files to the
    /// operating system without moving pages, so the target percent of 0 has no effect.
    /// </summary>
    public override void ShrinkDataBase(string dbName)
    {
        var insql = " DBCC SHRINKDATABASE(" + QuoteIdentifier(dbName) + ",0,TRUNCATEONLY)";
        var pars = new cESParams();
        m_oDba.ExecSql(ref insql, pars);
    }

    /// <summary>
    /// The drop runs as one batch guarded by IF EXISTS, so a missing database counts as success as
    /// long as the commit succeeds. SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back and disconnects
    /// other sessions so that DROP DATABASE is not blocked by open connections.
    /// </summary>
    public override bool DropDB(string dbName)
    {
        ClearErr();
        var bNeedExit = false;
        try
        {
            BeginTrans(ref bNeedExit);
            var pars = new cESParams();
            string sCheckExists = "";
            string insql = "";
            // The N prefix keeps a Unicode database name intact in the comparison against
            // sysdatabases.
            sCheckExists = $"if exists(select * from master..sysdatabases where name= N'{QuoteLiteral(dbName)}') begin ";
            insql = sCheckExists + $" alter database {QuoteIdentifier(dbName)} set single_user with Rollback immediate ";
            insql = insql + " drop database " + QuoteIdentifier(dbName) + " end ";
            var bExec = m_oDba.ExecSql(ref insql, pars);
            if (!bExec)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            return CommitTrans(ref bNeedExit);
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBM.DropDB:" + ex.Message,
                CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bNeedExit);
        }
    }

    /// <summary>
    /// Creates the data and log files in dbPath, named after the database. For example, dbPath
    /// "D:\Data" and db "Sales" give D:\Data\Sales_data.mdf and D:\Data\Sales_log.ldf, with logical
    /// names Sales_data and Sales_log. The collation text comes from resource 40814.
    /// </summary>
    public override bool CreateDB(string db, string dbPath)
    {
        ClearErr();
        var bNeedExit = false;
        try
        {
            BeginTrans(ref bNeedExit);
            string path = Pubfunc.DirectorySeparatorChar(DBOnWindows(false));
            var insql =
                $"CREATE DATABASE {QuoteIdentifier(db)} ON" +
                $"(Name = {QuoteIdentifier(db + "_data")},FileName = '{QuoteLiteral(dbPath + path + db)}_data.mdf',Size = 10MB,FILEGROWTH =5MB) " +
                $"LOG ON(NAME = {QuoteIdentifier(db + "_log")},FILENAME = '{QuoteLiteral(dbPath + path + db)}_log.ldf',SIZE =5MB,FILEGROWTH=5MB) " +
                $"COLLATE {ResourceExternal.Name(40814)}";
            var bExec = m_oDba.ExecSql(ref insql);
            if (!bExec)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            // The CREATE is committed on its own before the options change. If the later ALTER
            // fails, the database still exists and false is returned.
            if (!CommitTrans(ref bNeedExit))
                return false;
            // bNeedExit is reset so that the second BeginTrans opens a fresh transaction and
            // EndTrans reflects only that one.
            bNeedExit = false;
            BeginTrans(ref bNeedExit);
            insql = $"ALTER DATABASE {QuoteIdentifier(db)} SET AUTO_CLOSE OFF,AUTO_SHRINK OFF";
            bExec = m_oDba.ExecSql(ref insql);
            if (!bExec)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            return CommitTrans(ref bNeedExit);
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBM.CreateDB:" + ex.Message,
                CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bNeedExit);
        }
    }

    /// <summary>
    /// Backs up with WITH INIT, which overwrites any backup sets already in the file, then runs
    /// RESTORE VERIFYONLY against the same file. The verify statement's own return value is not
    /// read; the result comes from the second commit.
    /// </summary>
    public override bool BackupDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool,
        bool withLog = true)
    {
        var onWindows = DBOnWindows(false);
        var sBkFilePath = Pubfunc.FileSpec(bkPath, bkFileName, onWindows);
        var bNeedExit = false;
        try
        {
            BeginTrans(ref bNeedExit);
            var insql = $" BACKUP DATABASE {QuoteIdentifier(db)} TO DISK = '{QuoteLiteral(sBkFilePath)}' with init ";
            // This is the same ODBC-on-Windows rewrite that RestoreDB applies to its RESTORE
            // statement.
            if (DBOnWindows(true))
                insql = SqlHelper.ExecSqlCmd(SqlHelper._insteadQuotes(insql));
            var bExec = m_oDba.ExecSql(ref insql);
            if (!bExec)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            bExec = CommitTrans(ref bNeedExit);
            if (!bExec)
                return false;
            BeginTrans(ref bNeedExit);
            insql = $"restore verifyonly from disk = '{QuoteLiteral(sBkFilePath)}'";
            m_oDba.ExecSql(ref insql);
            bExec = CommitTrans(ref bNeedExit);
            return bExec;
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBM.BackupDB:" + ex.Message,
                CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bNeedExit);
        }
    }

    /// <summary>
    /// Fills the ref parameters from the sysservers row whose srvname equals name, and returns
    /// whether such a row exists. Exceptions, including a GetOne failure raised through ThrowError
    /// and a non-numeric port, become SetErr and false.
    /// </summary>
    public override bool CheckLinkSvrExists(string name, ref DBMSTypes dbmsType, ref string dataSrc, ref int port,
        ref string catalog)
    {
        try
        {
            MainTable.SetFilter("srvname", name);
            bool isSuccess = MainTable.GetOne();
            if (!isSuccess) ThrowError(MainTable.ErrInfo);
            bool iRet = false;
            iRet = MainTable.RecordNum > 0;
            if (iRet)
            {
                catalog = MainTable.GetFldValue<string>("catalog", 0);
                // The datasource column may hold "host,port". For example, "db01,1433" sets
                // dataSrc to db01 and port to 1433, while a value with no comma leaves port
                // unchanged.
                var temp = MainTable.GetFldValue<string>("datasource", 0).Split(',');
                dataSrc = temp[0];
                if (temp.Length == 2)
                {
                    port = int.Parse(temp[1]);
                }

                // Maps the provider name back to the type that AddLinkSrv registers it under. An
                // unlisted provider leaves dbmsType as the caller passed it.
                switch (MainTable.GetFldValue<string>("providername", 0))
                {
                    case "SQLOLEDB":
                        dbmsType = DBMSTypes.msSqlEmb;
                        break;
                    case "Microsoft.ACE.OLEDB.12.0":
                    case "Microsoft.Jet.OLEDB.4.0":
                        dbmsType = DBMSTypes.msAccess;
                        break;
                    case "MSDAORA":
                        dbmsType = DBMSTypes.oracleDBMS;
                        break;
                    case "ORAOLEDB.Oracle":
                        dbmsType = DBMSTypes.oracle12;
                        break;
                    case "Sybase.ASEOLEDBProvider":
                        dbmsType = DBMSTypes.sybaseASE;
                        break;
                    case "MSDASQL":
                        dbmsType = DBMSTypes.OdbcWithDsn;
                        break;
                    case "ASAProv.90":
                        dbmsType = DBMSTypes.sybaseASA;
                        break;
                }
            }

            return iRet;
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBM.CheckLinkSvrExists:" + ex.Message,
                CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Returns true when the linked server is not found, so removing a server that was never added
    /// reports success. sp_dropserver with droplogins also removes the server's login mappings.
    /// </summary>
    public override bool RemoveLinkSvr(string name)
    {
        try
        {
            var pars = new cESParams();
            DBMSTypes dbmsType = DBMSTypes.msSqlEmb;
            string dataSrc = "";
            int prot = 0;
            string catalog = "";
            if (!CheckLinkSvrExists(name, ref dbmsType, ref dataSrc, ref prot, ref catalog))
            {
                return true;
            }

            var insql = "sp_dropserver @server=?, @droplogins='droplogins'";
            pars.SetText(0, "server", name);
            var bExec = m_oDba.ExecSql(ref insql, pars);
            if (!bExec)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            return m_oDba.CommitTrans();
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBM.RemoveLinkSvr:" + ex.Message,
                CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Registers a linked server with sp_addlinkedserver using a provider chosen by dbmsType, then
    /// maps logins when uid is given. bOk is combined with &amp;=, so any counted call that fails
    /// makes the result false, but the later calls still run. A type that matches no branch adds no
    /// server, yet it can still reach the login mapping.
    /// </summary>
    public override bool AddLinkSrv(string name, DBMSTypes dbmsType, string dataSrc, int port = 0, string db = "",
        string uid = "", string pwd = "")
    {
        try
        {
            var insql = "";
            var pars = new cESParams();
            var bOk = true;
            //SQLServer
            if (dbmsType == DBMSTypes.msSqlEmb)
            {
                insql =
                    $"sp_addlinkedserver @server=?,@srvproduct='',@provider='SQLOLEDB',@datasrc=?,@catalog=?";
                pars.SetText(0, "server", name);
                pars.SetText(1, "datasrc", dataSrc);
                pars.SetText(2, "catalog", db);
                bOk &= m_oDba.ExecSql(ref insql, pars);
            }
            //Access
            else if (dbmsType == DBMSTypes.msAccess)
            {
                string accessDriver = "";
                // A .accdb file needs the ACE 12.0 provider, and any other Access file gets Jet
                // 4.0.
                if (dataSrc.EndsWith(".accdb"))
                {
                    accessDriver = "Microsoft.ACE.OLEDB.12.0";
                }
                else
                {
                    accessDriver = "Microsoft.Jet.OLEDB.4.0";
                }

                insql = $"sp_addlinkedserver @server = ?,@srvproduct='OLE DB Provider for Jet',@provider='{accessDriver}',@datasrc=?,@catalog=?";
                pars.SetText(0, "name", name);
                pars.SetText(1, "dataSrc", dataSrc);
                pars.SetText(2, "catalog", db);
                // The Access password travels in the provider string as a fourth parameter, and
                // only when it is non-empty.
                if (!string.IsNullOrEmpty(pwd))
                {
                    insql += $",@provstr = ? ";
                    pars.SetText(3, "provstr", ":pwd = " + pwd);
                }

                bOk &= m_oDba.ExecSql(ref insql, pars);
            }
            else if (dbmsType == DBMSTypes.oracleDBMS)
            {
                insql =
                    "sp_addlinkedserver @server=?,@srvproduct='Oracle',@provider='MSDAORA',@datasrc=?,@catalog=?";
                pars.SetText(0, "name", name);
                pars.SetText(1, "dataSrc", dataSrc);
                pars.SetText(2, "cataLog", db);
                bOk &= m_oDba.ExecSql(ref insql, pars);
            }
            //Oracle12
            else if (dbmsType == DBMSTypes.oracle12)
            {
                // The two ORAOLEDB provider options are set and committed before the server is
                // added. Their results are not folded into bOk, and neither is the rpc out option
                // set afterwards.
                insql = "sp_MSset_oledb_prop 'ORAOLEDB.Oracle', N'AllowInProcess', 1 ";
                m_oDba.ExecSql(ref insql, pars);
                insql = "sp_MSset_oledb_prop 'ORAOLEDB.Oracle', N'DynamicParameters', 1 ";
                m_oDba.ExecSql(ref insql, pars);
                m_oDba.CommitTrans();
                insql =
                    "sp_addlinkedserver @server=?,@srvproduct='Oracle',@provider='ORAOLEDB.Oracle',@datasrc=?,@catalog=?,@location=N'FetchSize=2000'";
                pars.SetText(0, "name", name);
                pars.SetText(1, "dataSrc", dataSrc);
                pars.SetText(2, "catalog", db);
                bOk &= m_oDba.ExecSql(ref insql, pars);
                insql = "sp_serveroption @server=?, @optname=N'rpc out', @optvalue=N'true'";
                // pars is cleared because sp_serveroption takes only the server name, while three
                // parameters were set for the previous call.
                pars.Clear();
                pars.SetText(0, "name", name);
                m_oDba.ExecSql(ref insql, pars);
            }
            else if (dbmsType == DBMSTypes.sybaseASE)
            {
                int iPort = 0;
                // Port 0 means "use 5000". For example, dataSrc "syb1" with port 0 ends the string
                // with "Server Name = syb1;Server Port Address = 5000".
                iPort = port == 0 ? 5000 : port;
                string sConStr = "Provider=Sybase.ASEOLEDBProvider;";
                // Without a uid, the provider string falls back to the sa user.
                if (!string.IsNullOrEmpty(uid))
                {
                    sConStr += $@" User ID = {uid};pwd = {pwd};";
                }
                else
                {
                    sConStr += @"User ID = sa;pwd=;";
                }

                sConStr += "Persist Security Info=False;";
                sConStr += $@"Server Name = {dataSrc};";
                sConStr += $@"Server Port Address = {iPort}";
                insql = "sp_addlinkedserver @server=?,@srvproduct='',";
                insql += "@provider='Sybase.ASEOLEDBProvider',";
                insql += "@datasrc=null,@location=null,";
                insql += "@provstr=?,@catalog=?";
                pars.SetText(0, "name", name);
                pars.SetText(1, "provstr", sConStr);
                pars.SetText(2, "cataLog", db);
                bOk &= m_oDba.ExecSql(ref insql, pars);
            }
            else if (dbmsType == DBMSTypes.odbc || dbmsType == DBMSTypes.dmDbms ||
                     dbmsType == DBMSTypes.informix || dbmsType == DBMSTypes.oscarDbms ||
                     dbmsType == DBMSTypes.kingbaseDbms)
            {
                insql =
                    "sp_addlinkedserver @server=?,@srvproduct='',@provider=MSDASQL,@datasrc=?," +
                    "@catalog=?";
                pars.SetText(0, "name", name);
                pars.SetText(1, "dataSrc", dataSrc);
                // Informix and plain ODBC sources get an empty catalog, while the other ODBC-based
                // types pass db through.
                pars.SetText(2, "catalog", dbmsType == DBMSTypes.informix || dbmsType == DBMSTypes.odbc
                    ? ""
                    : db);
                bOk &= m_oDba.ExecSql(ref insql, pars);
            }
            else if (dbmsType == DBMSTypes.sybaseASA)
            {
                insql =
                    "sp_addlinkedserver @server=?,@srvproduct='',@provider='ASAProv.90',@datasrc=?";
                pars.SetText(0, "name", name);
                pars.SetText(1, "dataSrc", dataSrc);
                bOk &= dba.ExecSql(ref insql, pars);
            }

            // The login mapping uses a cleared pars holding the server name, remote user and password.
            if (!string.IsNullOrEmpty(uid))
            {
                insql = "sp_addlinkedsrvlogin @rmtsrvname = ?, @useself = 'False', @locallogin = NULL, @rmtuser = ?, @rmtpassword = ?";
                pars.Clear();
                pars.SetText(0, "name", name);
                pars.SetText(1, "uid", uid);
                pars.SetText(2, "pwd", pwd);

                bOk &= m_oDba.ExecSql(ref insql, pars);
            }

            if (!bOk)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            m_oDba.CommitTrans();
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBM.AddLinkSrv:" + ex.Message,
                CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Returns the compatibility_level of the named database. It returns 0 when no row matches or
    /// when the query throws, and only the exception case records an error.
    /// </summary>
    public override int GetDbCompatibilityLevel(string dbName)
    {
        ClearErr();
        try
        {
            var pars = new cESParams();
            pars.SetText(0, "name", dbName);
            var sSql = "select compatibility_level from sys.databases where name=?";
            IESRecordset rs = m_oDba.ExecQuery(sSql, pars);
            if (rs.rowCount > 0)
            {
                return rs.get_fieldsInt("compatibility_level");
            }
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBM.GetDbCompatibilityLevel:" + ex.Message,
                CESEnum_ErrType.Customed);
        }

        return 0;
    }

    /// <summary>
    /// Returns the full productversion text in vers and its leading number in ver. For example,
    /// "15.0.2000.5" gives ver 15. Exceptions are rethrown instead of recorded.
    /// </summary>
    public override bool GetVersion(ref string vers, ref long ver)
    {
        try
        {
            var pars = new cESParams();
            var rs = dba.ExecQuery("select cast(serverproperty('productversion') as nvarchar)", pars);
            vers = rs.get_fieldsText(0);
            int dotPos = vers.IndexOf('.');
            if (dotPos >= -1)
            {
                string ver1 = vers.Substring(0, dotPos);
                if (Pubfunc.IsNumeric(ver1))
                {
                    ver = long.Parse(ver1);
                }
            }

            // The empty using block only disposes the recordset after its value has been read.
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

    public override void ExecScriptFile(string dbName, string scriptFile, string uid, string pwd)
    {
        // Uses "go" as the batch separator, matching SQL Server script convention.
        ExecScriptFile(dbName, scriptFile, uid, pwd, "go");
    }

    /// <summary>
    /// 获取DB实例下面的数据库列表
    /// </summary>
    /// <param name="dbInfos">dbname+|+filepath</param>
    /// <param name="exceptDBs">except Dbs</param>
    /// <param name="exceptSysDB">Except sys dbs(Database-4 of sql)</param>
    /// <returns>bool</returns>
    public override bool GetDBList(ref string dbInfos, string exceptDBs = "", bool exceptSysDB = true)
    {
        ClearErr();
        dbInfos = "";
        try
        {
            var piCnt = 0;
            var pars = new cESParams();
            // dbid greater than 4 skips the four system databases master, tempdb, model and msdb.
            if (exceptSysDB)
            {
                pars.SetInt(piCnt, "dbid", 4, false, ">");
                piCnt++;
            }

            if (!string.IsNullOrEmpty(exceptDBs))
            {
                // Each comma-separated name adds one <> condition. For example, "a,b" adds name <>
                // 'a' and name <> 'b'.
                var dbList = exceptDBs.Split(',');
                foreach (var s1 in dbList)
                {
                    pars.SetText(piCnt, "name", s1, false, false, "<>");
                    piCnt++;
                }
            }

            // The filename <> '' condition skips entries with an empty file name.
            pars.SetText(piCnt, "filename", "", false, false, "<>");
            piCnt++;

            IESRecordset rs = m_oDba.SelectTable("sysdatabases", "name,filename", pars, "", "master");
            if (m_oDba.errNumber != 0)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            var onWindows = DBOnWindows();
            while (!rs.eof)
            {
                // GetPureFilePath is given the server platform so that the path in the file column
                // is split with the right separator.
                Pubfunc.f_appItemToList($"{rs.get_fieldsText(0)}|{Pubfunc.GetPureFilePath(rs.get_fieldsText(1), onWindows)}",
                    ref dbInfos);
                rs.MoveNext();
            }

            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in IDBM.GetDBList:" + e.Message,
                CESEnum_ErrType.Customed);
            return false;
        }
    }

    public override bool DBOnWindows(bool checkIsOdbc = false)
    {
        try
        {
            var sql = "select @@version as version";
            var pars = new cESParams();
            var rs = dba.ExecQuery(sql, pars);
            using (rs)
            {
                return rs.get_fieldsText(0).ToLower().IndexOf("on windows", StringComparison.Ordinal) > -1 &&
                       (!checkIsOdbc || m_oConnState.dbDriverType == EnumDriverType.enmOdbc);
            }
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    public override CesEnum_DBCompatibilityMode GetDBCompMode()
    {
        return DBHelper.GetDBCompMode(m_oDba);
    }

    public override bool ModifySchemaName(string oldName, string newName)
    {
        // Throws on every call, so callers cannot rename schemas through this data source.
        throw new Exception("未实现");
    }

    /// <summary>
    /// Brackets the name and doubles any closing bracket inside it, so "a]b" becomes "[a]]b]". Null
    /// becomes "[]".
    /// </summary>
    private static string QuoteIdentifier(string name)
    {
        return "[" + (name ?? "").Replace("]", "]]") + "]";
    }

    /// <summary>
    /// Doubles single quotes so that the value can sit inside a quoted SQL literal, for example
    /// O'Brien becomes O''Brien. Callers add the surrounding quotes, and null becomes an empty
    /// string.
    /// </summary>
    private static string QuoteLiteral(string value)
    {
        return (value ?? "").Replace("'", "''");
    }
}
