/*
 * Manages databases and schemas on a server where the master database is created in compatibility
 * mode 'B' and schemas serve as application databases. Names are lowercased before catalog lookups
 * and before database drops. The enable_ignore_case_in_dquotes setting is switched on when the
 * master database is created, and again by CheckCaseSensitive whenever it is found off. Schema
 * create and drop use the BeginTrans, CommitTrans and EndTrans pattern, and CreateDB retries its
 * commit on one extension-loading error. Restore, backup, schema rename and several other
 * operations throw instead of running.
 */
using CLDBCommon;
using System;
using System.Linq;

public class IDBMOpenGauss : IDBM20
{
    public IDBMOpenGauss()
    {
        Init_();
    }

    protected override void Init_()
    {

    }

    /// <summary>
    /// The name is lowercased before it is quoted, so ESMasterDB targets the database stored as
    /// esmasterdb. The quoted mixed-case form would not match that stored name. Success is judged
    /// by errNumber after the commit.
    /// </summary>
    public override bool DropMainDB(string db)
    {
        ClearErr();
        try
        {
            m_oDba.CloseConn();
            string strSql = string.Format("drop database if exists \"{0}\" ", db.ToLower());
            m_oDba.ExecSql(ref strSql);
            m_oDba.CommitTrans();
            if (m_oDba.errNumber != 0)
            {
                SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBMOpenGauss.CreateMainDB:" + ex.Message, CESEnum_ErrType.Customed);
        }

        return false;
    }

    public override bool CreateMainDB(string db)
    {
        ClearErr();
        try
        {
            // The name is not quoted here, so the server's case folding applies. This fits the
            // lowercased lookups in CheckMainDBExists and DropMainDB.
            string sql = "create database " + db + " dbcompatibility='B';";
            m_oDba.ExecSql(ref sql);
            m_oDba.CommitTrans();
            if (m_oDba.errNumber != 0)
            {
                SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                return false;
            }
            else
            {
                // Runs only after the create succeeded. It switches the case setting on for the
                // new database and for the current session, then commits. Errors from these
                // statements are not checked before true is returned.
                sql = "alter database " + db + " set enable_ignore_case_in_dquotes to on;";
                m_oDba.ExecSql(ref sql);
                sql = "set enable_ignore_case_in_dquotes=on;";
                m_oDba.ExecSql(ref sql);
                m_oDba.CommitTrans();
                return true;
            }

        }
        catch (Exception ex)
        {
            SetErr("Error in IDBMOpenGauss.CreateMainDB:" + ex.Message, CESEnum_ErrType.Customed);
        }

        return false;
    }

    public override bool CheckMainDBExists(string db)
    {
        ClearErr();
        try
        {
            cESParams _params = new cESParams();
            // Lowercased so that it matches the name the server stores for an unquoted CREATE
            // DATABASE.
            _params.SetText(0, "datname", db.ToLower());
            var _rs = m_oDba.SelectTable("pg_catalog.pg_database", "datname", _params);
            if (m_oDba.errNumber != 0)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }
            if (_rs.rowCount == 0)
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBMOpenGauss.CheckMasterDBExists:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    public override bool CheckDbExists(string dbName)
    {
        ClearErr();
        try
        {
            cESParams _params = new cESParams();
            _params.SetText(0, "schema_name", dbName.ToLower());
            // The catalog_name parameter narrows the lookup to schemata rows of esmasterdb, and
            // the schema name is lowercased like the database name.
            _params.SetText(1, "catalog_name", "esmasterdb");
            var _rs = m_oDba.SelectTable("information_schema.schemata", "schema_name", _params);
            if (m_oDba.errNumber != 0)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }
            if (_rs.rowCount == 0)
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBMOpenGauss.CheckDbExists:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    public override bool RestoreDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool, bool withLog = true)
    {
        throw new Exception("未实现");
    }

    public override void ShrinkDataBase(string dbName)
    {
        throw new Exception("未实现");
    }

    public override bool EmptystrIsNull()
    {
        throw new Exception("未实现");
    }

    /// <summary>
    /// Returns true when enable_ignore_case_in_dquotes is already "on". Otherwise it turns the
    /// setting on for ESMasterDB and for the session, commits, and returns true unless errNumber is
    /// set. An exception gives false.
    /// </summary>
    public override bool CheckCaseSensitive()
    {
        ClearErr();
        bool blnBeginTrans = false;
        try
        {
            BeginTrans(ref blnBeginTrans);
            cESParams _params = new cESParams();
            string strSql = "show enable_ignore_case_in_dquotes";
            IESRecordset rs = m_oDba.ExecQuery(strSql, _params);
            bool result = rs.get_fieldsText(0) == "on";
            if (!result)
            {
                strSql = "alter database ESMasterDB set enable_ignore_case_in_dquotes to on;";
                m_oDba.ExecSql(ref strSql);
                strSql = "set enable_ignore_case_in_dquotes=on;";
                m_oDba.ExecSql(ref strSql);
                m_oDba.CommitTrans();
                if (m_oDba.errNumber != 0)
                {
                    SetErr("Error in IDBM.CheckCaseSensitive:" + m_oDba.errDescription, CESEnum_ErrType.Customed);
                    return false;
                }
            }

            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in IDBM.CheckCaseSensitive:" + e.Message, CESEnum_ErrType.Customed);
        }
        finally
        {
            EndTrans(blnBeginTrans);
        }
        return false;
    }
    public override bool DropDB(string dbName)
    {
        ClearErr();
        bool blnBeginTrans = false;
        try
        {
            BeginTrans(ref blnBeginTrans);

            cESParams _params = new cESParams();
            // The schema is dropped with cascade, and a missing schema counts as success. The name
            // is not quoted.
            string strSql = "drop schema if exists " + dbName + " cascade ";
            bool success = m_oDba.ExecSql(ref strSql, _params);
            if (!success)
            {
                SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                return false;
            }

            return CommitTrans(ref blnBeginTrans);
        }
        catch (Exception e)
        {
            SetErr("Error in IDBM.DropDB:" + e.Message, CESEnum_ErrType.Customed);
        }
        finally
        {
            EndTrans(blnBeginTrans);
        }
        return false;
    }

    /// <summary>
    /// Creates the schema, but retries the commit when it fails with an error about loading the
    /// dolphin extension. tryCount rises only after the create statement has succeeded. The first
    /// commit makes it 1, and a retry follows while it is at most 10. That allows up to 11 commits
    /// with a 5-second pause between them, about 50 seconds in all. Any other failure returns at
    /// once.
    /// </summary>
    public override bool CreateDB(string db, string dbPath)
    {
        for (int tryCount = 0; ;)
        {
            ClearErr();
            bool blnBeginTrans = false;
            try
            {
                BeginTrans(ref blnBeginTrans);

                cESParams _params = new cESParams();
                string strSql = "create schema if not exists " + db;
                bool success = m_oDba.ExecSql(ref strSql, _params);
                if (!success)
                {
                    SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                    return false;
                }
                tryCount++;
                success = CommitTrans(ref blnBeginTrans);
                if (!success && m_oDba.errDescription.Contains("to load extension dolphin"))
                {
                    if (tryCount <= 10)
                    {
                        System.Threading.Thread.Sleep(5000);
                        // continue leaves the try block, so finally runs EndTrans before the next
                        // pass calls ClearErr and opens a new transaction with a fresh
                        // blnBeginTrans.
                        continue;
                    }
                }
                return success;
            }
            catch (Exception e)
            {
                SetErr("Error in IDBM.CreateDB:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(blnBeginTrans);
            }
        }
    }

    public override bool BackupDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool, bool withLog = true)
    {
        throw new Exception("未实现");
    }

    public override bool CheckLinkSvrExists(string name, ref CLDBCommon.DBMSTypes dbmsType, ref string dataSrc, ref int port, ref string catalog)
    {
        throw new Exception("未实现");
    }

    public override bool RemoveLinkSvr(string name)
    {
        throw new Exception("未实现");
    }

    public override bool AddLinkSrv(string name, CLDBCommon.DBMSTypes dbmsType, string dataSrc, int port = 0, string db = "", string uid = "", string pwd = "")
    {
        throw new Exception("未实现");
    }

    public override int GetDbCompatibilityLevel(string dbName)
    {
        return 90;
    }

    public override bool GetVersion(ref string vers, ref long ver)
    {
        throw new Exception("未实现");
    }

    public override void ExecScriptFile(string dbName, string scriptFile, string uid, string pwd)
    {
        ExecScriptFile(dbName, scriptFile, uid, pwd, ";");
    }

    //根据条件获取对应的数据库信息集
    public override bool GetDBList(ref string dbInfos, string exceptDBs = "", bool exceptSysDB = true)
    {
        ClearErr();
        dbInfos = "";
        try
        {
            string strSQL = @"SELECT schema_name FROM information_schema.schemata s ";

            // These system schema names are merged into exceptDBs through f_appItemToList when
            // exceptSysDB is true.
            string systemSchemaNames = "pg_toast,cstore,pkg_service,dbe_perf,snapshot,blockchain,coverage,xmltype,pg_catalog,public,sqladvisor,dbe_pldebugger,dbe_pldeveloper,dbe_sql_util,information_schema,db4ai,dolphin_catalog,performance_schema";
            if (exceptSysDB)
            {
                Pubfunc.f_appItemToList(systemSchemaNames, ref exceptDBs, ",", false);
            }
            if (!string.IsNullOrEmpty(exceptDBs))
            {
                // Single quotes are doubled and each comma becomes a literal separator, so x,y
                // becomes 'x','y'. An empty list leaves the query without a WHERE clause.
                exceptDBs = "'" + exceptDBs.Replace("'", "''").Replace(",", "','") + "'";
                strSQL += string.Format("WHERE schema_name NOT IN ({0})", exceptDBs);
            }

            var _rs = m_oDba.CommitQuery(strSQL, null, "", false, true);
            if (m_oDba.errNumber != 0)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }
            while (!_rs.eof)
            {
                // Each schema name gets a trailing "|" before f_appItemToList adds it to dbInfos.
                Pubfunc.f_appItemToList(_rs.get_fieldsText(0, "") + "|", ref dbInfos);
                _rs.MoveNext();
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBM.GetDBList:" + ex.Message, CESEnum_ErrType.Customed);
        }

        return false;
    }

    public override bool DBOnWindows(bool checkIsOdbc = false)
    {
        throw new Exception("未实现");
    }

    public override CesEnum_DBCompatibilityMode GetDBCompMode()
    {
        return DBHelper.GetDBCompMode(m_oDba);
    }

    public override bool ModifySchemaName(string oldName, string newName)
    {
        throw new Exception("未实现");
    }
}
