/*
 * Manages KingbaseES databases and schemas for an IDBM20 caller, with most operations being SQL
 * statements run through m_oDba and reported through ClearErr/SetErr. A method first clears the
 * error state, then on failure copies m_oDba's error or the caught exception into it and returns
 * false. Here "DB" in CreateDB, DropDB, CheckDbExists and GetDBList means a schema inside the
 * connected database, while the MainDB methods act on whole databases. BackupDB and RestoreDB
 * shell out to the sys_dump and sys_restore tools. They find those tools through GetDumpExePath
 * when no tool folder is given, and they use IsQuotableArg to check values before putting them
 * between quotes.
 */
using CLDBCommon;
using System;
using System.IO;
using System.Text.RegularExpressions;

public class IDBMKingbaseES : IDBM20
{
    public IDBMKingbaseES()
    {
        Init_();
    }

    protected override void Init_()
    {

    }

    /// <summary>
    /// Closes the current connection, then issues a quoted DROP DATABASE IF EXISTS. Success is
    /// judged by m_oDba.errNumber after the commit rather than by ExecSql's return value.
    /// </summary>
    public override bool DropMainDB(string db)
    {
        ClearErr();
        try
        {
            m_oDba.CloseConn();
            string strSql = string.Format("drop database if exists \"{0}\" ", db);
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
            SetErr("Error in IDBMKingbaseES.CreateMainDB:" + ex.Message, CESEnum_ErrType.Customed);
        }

        return false;
    }

    /// <summary>
    /// The database name is wrapped in double quotes, so its letter case is kept as given. The new
    /// database is owned by "system" and copied from template0.
    /// </summary>
    public override bool CreateMainDB(string db)
    {
        ClearErr();
        try
        {
            string sql = "create database \"" + db + "\" with owner = \"system\" template template0;";
            m_oDba.ExecSql(ref sql);
            m_oDba.CommitTrans();
            if (m_oDba.errNumber != 0)
            {
                SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                return false;
            }
            else
            {
                return true;
            }

        }
        catch (Exception ex)
        {
            SetErr("Error in IDBMKingbaseES.CreateMainDB:" + ex.Message, CESEnum_ErrType.Customed);
        }

        return false;
    }

    /// <summary>
    /// Looks up pg_catalog.pg_database for a row whose datname is db. It returns true only when at
    /// least one row comes back and no driver error is set.
    /// </summary>
    public override bool CheckMainDBExists(string db)
    {
        ClearErr();
        try
        {
            cESParams _params = new cESParams();
            _params.SetText(0, "datname", db);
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
            SetErr("Error in IDBMKingbaseES.CheckMasterDBExists:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Checks for a schema, not a database: it looks up information_schema.schemata by schema_name,
    /// so the match depends on the exact stored case of the name.
    /// </summary>
    public override bool CheckDbExists(string dbName)
    {
        ClearErr();
        try
        {
            cESParams _params = new cESParams();
            _params.SetText(0, "schema_name", dbName);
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
            SetErr("Error in IDBMKingbaseES.CheckDbExists:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Restores a schema in four steps: validate the file name, drop and recreate the target
    /// schema, run sys_restore, then confirm that tables exist. The validation happens before
    /// DropDB, so a bad file name or argument is rejected without touching the existing schema.
    /// </summary>
    public override bool RestoreDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool, bool withLog = true)
    {
        string bkFile = bkPath + Path.DirectorySeparatorChar + bkFileName;
        try
        {
            var pwd = st.pwd;
            if (st.pwdPlain == 0)
                pwd = DBHelper.DecryptDbPwd_(st.pwd);
            // Each double quote in the password becomes four double quotes before the password is
            // placed in the command line.
            pwd = pwd.Replace("\"", "\"\"\"\"");
            string xPowerFullSchema;
            // The source schema name comes from the file name. For "ESDBBak_12_A_B_3.4.5", the
            // lazy group first tries "A", finds that "_B" cannot satisfy _\d+, and so widens to
            // "A_B". The pattern is not anchored, so extra text around the match is allowed.
            Regex regexDBFullSchema = new Regex(@"ESDBBak_\d+_(.*?)_\d+\.\d+\.\d+");
            if (regexDBFullSchema.IsMatch(bkFileName))
            {
                xPowerFullSchema = regexDBFullSchema.Matches(bkFileName)[0].Groups[1].Value;
            }
            else
            {
                SetErr(ResourceExternal.LoadResString("40816", "您选择的还原文件不正确，请检查。"), CESEnum_ErrType.Customed);
                return false;
            }
            // Every value that is later wrapped in quotes in the sys_restore arguments must pass
            // IsQuotableArg.
            if (!IsQuotableArg(xPowerFullSchema) || !IsQuotableArg(db) || !IsQuotableArg(bkFile))
            {
                SetErr(ResourceExternal.LoadResString("40816", "您选择的还原文件不正确，请检查。"), CESEnum_ErrType.Customed);
                return false;
            }
            var t = manageTool;
            if (string.IsNullOrEmpty(t)) t = GetDumpExePath();
            if (t == "")
            {
                SetErr("Not Found manageTool.", CESEnum_ErrType.Customed);
                return false;
            }
            // 删除旧数据库
            if (!DropDB(db)) return false;
            // 创建数据库
            if (!CreateDB(db, ""))
                return false;
            // 使用sys_restore命令还原数据库

            string output = "";
            // -g names the schema stored in the backup and -G names the schema to restore into,
            // which lets a backup be restored under a different schema name. The connection always
            // targets ESMasterDB.
            String strParm = string.Format("-U{0} -9{1} -h{2} -p{3} -dESMasterDB -g\"{4}\" -G\"{5}\" -e \"{6}\"",
                   st.uid, pwd, st.dbServer, st.dbPort, xPowerFullSchema, db, bkFile);
            Pubfunc.runCmd(Path.Combine(t, "sys_restore"), strParm, ref output);
            // 还原后目标库中没有表，则还原失败
            cESParams _params = new cESParams();
            _params.SetText(0, "table_schema", db);
            // The tool's output and exit status are not examined here. Restore success is judged
            // only by whether the target schema now has at least one table.
            if (m_oDba.SelectTable("information_schema.tables", "table_name", _params).rowCount == 0)
            {
                SetErr(ResourceExternal.LoadResString("40817", "还原失败，详细请查看备份目录下的日志。"), CESEnum_ErrType.Customed);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBM.RestoreDB:" + ex.Message, CESEnum_ErrType.Customed);
        }
        finally
        {
        }
        return false;
    }

    public override void ShrinkDataBase(string dbName)
    {
        throw new Exception("未实现");
    }

    /// <summary>
    /// Reads the ora_input_emptystr_isnull setting and returns true when it is "off" or when no row
    /// comes back. Any other value gives false, and so does an exception, which also records an
    /// error.
    /// </summary>
    public override bool EmptystrIsNull()
    {
        ClearErr();
        bool blnBeginTrans = false;
        try
        {
            BeginTrans(ref blnBeginTrans);
            cESParams _params = new cESParams();
            string strSql = "SELECT setting FROM sys_settings WHERE name='ora_input_emptystr_isnull';";
            IESRecordset rs = m_oDba.ExecQuery(strSql, _params);
            if (!rs.eof)
            {
                return rs.get_fieldsText(0) == "off";
            }

            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in IDBM.EmptystrIsNull:" + e.Message, CESEnum_ErrType.Customed);
        }
        finally
        {
            EndTrans(blnBeginTrans);
        }
        return false;
    }

    /// <summary>
    /// Runs SHOW enable_ci and returns true when it is "on" or when nothing comes back. Any other
    /// value or an exception gives false.
    /// </summary>
    public override bool CheckCaseSensitive()
    {
        ClearErr();
        bool blnBeginTrans = false;
        try
        {
            BeginTrans(ref blnBeginTrans);
            cESParams _params = new cESParams();
            string strSql = "SHOW enable_ci";
            IESRecordset rs = m_oDba.ExecQuery(strSql, _params);
            if (!rs.eof)
            {
                return rs.get_fieldsText(0) == "on";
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
    /// <summary>
    /// blnBeginTrans records whether BeginTrans opened a transaction for this call. EndTrans in the
    /// finally block receives that flag on every exit path, including the early return after a
    /// failed ExecSql.
    /// </summary>
    public override bool DropDB(string dbName)
    {
        ClearErr();
        bool blnBeginTrans = false;
        try
        {
            BeginTrans(ref blnBeginTrans);

            cESParams _params = new cESParams();
            // The schema name is inserted without quotes, so the server folds its case. CASCADE
            // also removes every object inside the schema.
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

    public override bool CreateDB(string db, string dbPath)
    {
        ClearErr();
        bool blnBeginTrans = false;
        try
        {
            BeginTrans(ref blnBeginTrans);

            cESParams _params = new cESParams();
            // Uses IF NOT EXISTS, so calling this on an existing schema succeeds and leaves the
            // schema unchanged. RestoreDB relies on this after DropDB.
            string strSql = "create schema if not exists " + db;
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
            SetErr("Error in IDBM.CreateDB:" + e.Message, CESEnum_ErrType.Customed);
        }
        finally
        {
            EndTrans(blnBeginTrans);
        }
        return false;
    }

    /// <summary>
    /// Dumps one schema in custom format (-Fc) to bkPath joined with bkFileName. It may temporarily
    /// rename the schema to lower case, and the finally block renames it back.
    /// </summary>
    public override bool BackupDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool, bool withLog = true)
    {
        // 在sys_dump中，schema名称必须大小写与创建时一致，故此特殊处理
        string bakSchema = db;
        // modifyFlag is set only after the lower-case rename has succeeded, so the finally block
        // never tries to undo a rename that did not happen.
        bool modifyFlag = false;
        string bkFile = bkPath + Path.DirectorySeparatorChar + bkFileName;
        try
        {
            if (!IsQuotableArg(db) || !IsQuotableArg(bkFile))
            {
                SetErr(ResourceExternal.LoadResString("40819", "备份失败。"), CESEnum_ErrType.Customed);
                return false;
            }
            // 若为MySql兼容库，且库名有大写字母时，转换成小写
            if (db.ToLower() != db)  // 含大写字母时，在sys_dump中会不一致
            {
                CesEnum_DBCompatibilityMode compMode = DBHelper.GetDBCompMode(this.m_oDba);
                if (compMode == CesEnum_DBCompatibilityMode.MySql)
                {
                    if (!ModifySchemaName(db, db.ToLower())) return false;
                    bakSchema = db.ToLower();
                    modifyFlag = true;
                }
            }

            var pwd = st.pwd;
            if (st.pwdPlain == 0)
                pwd = DBHelper.DecryptDbPwd_(st.pwd);
            pwd = pwd.Replace("\"", "\"\"\"\"");

            var t = manageTool;
            if (string.IsNullOrEmpty(t)) t = GetDumpExePath();
            if (t == "")
            {
                SetErr("Not Found manageTool.", CESEnum_ErrType.Customed);
                return false;
            }
            // A leftover file from an earlier run is removed first, so the existence check after
            // sys_dump reflects only this run.
            if (File.Exists(bkFile))
                File.Delete(bkFile);
            string output = "";
            string strParm = string.Format("-U{0} -9{1} -h{2} -p{3} -dESMasterDB -n\"{4}\" -Fc -f \"{5}\"",
                           st.uid, pwd, st.dbServer, st.dbPort, bakSchema, bkFile);
            Pubfunc.runCmd(Path.Combine(t, "sys_dump"), strParm, ref output);

            if (!File.Exists(bkFile))
            {
                SetErr(ResourceExternal.LoadResString("40819", "备份失败。"), CESEnum_ErrType.Customed);
                return false;
            }
            FileInfo fileInfo = new FileInfo(bkFile);
            // An empty file counts as a failed dump. It is deleted so that it cannot later be
            // mistaken for a backup.
            if (fileInfo.Length == 0)
            {
                fileInfo.Delete();
                SetErr(ResourceExternal.LoadResString("40819", "备份失败。"), CESEnum_ErrType.Customed);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in IDBM.BackupDB:" + ex.Message, CESEnum_ErrType.Customed);
        }
        finally
        {
            if (modifyFlag)
            {
                ModifySchemaName(db.ToLower(), db);
            }
        }
        return false;
    }

    /// <summary>
    /// Accepts a value only if it can sit between double quotes in a command line: it must be
    /// non-null, contain no double quote, and not end in a backslash. For example, "C:\bak\" is
    /// rejected because its trailing backslash would come just before the closing quote.
    /// </summary>
    private static bool IsQuotableArg(string value)
    {
        return value != null && value.IndexOf('"') < 0 && !value.EndsWith("\\");
    }

    /// <summary>
    /// Finds the folder of the Kingbase tools by taking the directory of the configuration file
    /// reported by sys_settings and reading the first line of kingbase.opts there. It returns ""
    /// and records an error when any step fails.
    /// </summary>
    private string GetDumpExePath()
    {
        string strSql = "SELECT TOP 1 sourcefile FROM sys_settings WHERE SOURCE='configuration file'";
        IESRecordset rs = this.dba.ExecQuery(strSql);
        using (rs)
        {
            if (rs.eof)
            {
                SetErr("Error in IDBM.BackupDB: not found install path.", CESEnum_ErrType.Customed);
                return "";
            }
            var path = Path.GetDirectoryName(rs.get_fieldsText(0));
            var file = Pubfunc.FileSpec(path, "kingbase.opts");
            try
            {
                using (StreamReader sr = new StreamReader(file))
                {
                    var line = sr.ReadLine();
                    // Keeps the text before "kingbase " and converts '/' to the platform
                    // separator. For example, "/opt/kb/bin/kingbase -D x" becomes "/opt/kb/bin/".
                    // If the marker is missing or the file is empty, the exception is caught below
                    // and "" is returned.
                    return line.Substring(0, line.IndexOf("kingbase ")).Replace('/', Path.DirectorySeparatorChar);
                }
            }
            catch (Exception e)
            {
                SetErr("Error in IDBM.GetDumpExePath: " + e.Message, CESEnum_ErrType.Customed);
                return "";
            }
        }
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
        // Runs the script with ";" as the statement separator.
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

            string systemSchemaNames = "pg_toast,pg_bitmapindex,pg_temp_1,pg_toast_temp_1,pg_catalog,public,information_schema,sysaudit,src_restrict,sysmac,anon,SYS_HM,sys_catalog,sys,dbms_sql,wmsys,perf,xlog_record_read";
            if (exceptSysDB)
            {
                // When exceptSysDB is true, the built-in schema names are merged into the caller's
                // exclusion list.
                Pubfunc.f_appItemToList(systemSchemaNames, ref exceptDBs, ",", false);
            }
            if (!string.IsNullOrEmpty(exceptDBs))
            {
                // Turns the comma list into a SQL string list, doubling single quotes first. For
                // example, a,b'c becomes 'a','b''c'. An empty list adds no WHERE clause, so every
                // schema is returned.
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

    /// <summary>
    /// Renames a schema in one transaction. Equal names return true at once, without opening a
    /// transaction.
    /// </summary>
    public override bool ModifySchemaName(string oldName, string newName)
    {
        ClearErr();
        bool blnBeginTrans = false;
        try
        {
            if (oldName == newName) return true;
            BeginTrans(ref blnBeginTrans);
            string strSql = "ALTER SCHEMA \"{0}\" RENAME TO \"{1}\"";
            // For example, "Sales" to "sales" runs two renames: "Sales" to "Sales123456", then
            // "Sales123456" to "sales". If the second rename fails, the method returns false
            // without committing.
            if (oldName.ToLower() == newName.ToLower())  // 仅大小写不同时，先改名为别的名称再还原
            {
                string strTmpSql = string.Format(strSql, oldName, oldName + "123456");
                cESParams _tmpParam = new cESParams();
                bool bRes = m_oDba.ExecSql(ref strTmpSql, _tmpParam);
                if (!bRes)
                {
                    SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                    return false;
                }
                oldName += "123456";
            }
            strSql = string.Format(strSql, oldName, newName);
            cESParams _params = new cESParams();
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
            SetErr("Error in IDBM.ModifySchemaName:" + e.Message, CESEnum_ErrType.Customed);
        }
        finally
        {
            EndTrans(blnBeginTrans);
        }
        return false;
    }
}
