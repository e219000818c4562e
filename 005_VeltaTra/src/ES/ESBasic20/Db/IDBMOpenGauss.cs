/*
 * Manages openGauss storage for the application: the "main database" is a real openGauss database,
 * and each application "database" is a schema inside it. Schema operations build DDL text from
 * names that CheckIdentifier has accepted, run it through the shared m_oDba accessor between
 * BeginTrans/CommitTrans and an EndTrans in finally, and report failure by returning false with a
 * message left through SetErr. Backup and restore run the pg_dump and pg_restore executables with
 * connection arguments from DumpConnArg. RestoreDB then chains DropDB, CheckDbExists and
 * ModifySchemaName so that the restored schema ends up under the requested name.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using CLDBCommon;

namespace ES.ESBasic20.Db
{
    public class IDBMOpenGauss : IDBM20
    {
        #region 构造析构函数
        /// <summary>
        /// Init_ is overridden below with an empty body, so construction does nothing beyond the
        /// base constructor.
        /// </summary>
        public IDBMOpenGauss()
            : base()
        {
            this.Init_();
        }
        #endregion 构造析构函数

        #region 初始化
        protected override void Init_()
        { }
        #endregion 初始化

        #region 标识符校验
        /// <summary>
        /// 检查数据库/Schema名称是否为合法标识符
        /// </summary>
        private bool CheckIdentifier(string name)
        {
            // The name must start with a letter or underscore, followed only by letters, digits,
            // '_' or '$'. For example "sales_2" passes, while "2sales", "my-db" and null fail.
            // Passing this check is what lets callers splice the name unquoted into SQL text.
            if (name != null && Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_$]*$"))
            {
                return true;
            }
            SetErr("Invalid database name:" + name);
            return false;
        }
        #endregion 标识符校验

        #region 数据库操作
        /// <summary>
        /// 移除数据库
        /// </summary>
        /// <param name="db"></param>
        public override bool DropMainDB(string db)
        {
            this.ClearErr();
            try
            {
                //先关闭已有的连接
                m_oDba.CloseConn();
                // The name is lower-cased, any embedded double quote is doubled, and the result is
                // wrapped in double quotes, so My"Db becomes "my""db". This method does not call
                // CheckIdentifier.
                String sSQL = string.Format("drop database if exists \"{0}\" ", db.ToLower().Replace("\"", "\"\""));
                m_oDba.ExecSql(ref sSQL, null);
                m_oDba.CommitTrans();
                // The error number is read only after the commit, so a failure reported by either
                // the statement or the commit leads to the false result.
                if (m_oDba.errNumber != 0)
                {
                    SetErr(m_oDba.errDescription, m_oDba.errNumber);
                    return false;
                }
                return true;
            }
            catch (System.Exception err)
            {
                this.SetErr("Error in IDBMOpenGauss.DropMainDB:" + err.Message);
                return false;
            }
        }

        /// <summary>
        ///创建数据库
        /// </summary>
        public override bool CreateMainDB(string db)
        {
            this.ClearErr();
            if (!CheckIdentifier(db))
            {
                return false;
            }
            try
            {
                // The database is created with dbcompatibility='B' and committed before any alter
                // runs. An early return on error means the settings below are applied only to a
                // database that was created.
                String sSQL = "create database " + db + " dbcompatibility='B';";
                m_oDba.ExecSql(ref sSQL, null);
                m_oDba.CommitTrans();
                if (m_oDba.errNumber != 0)
                {
                    SetErr(m_oDba.errDescription, m_oDba.errNumber);
                    return false;
                }
                // Setting the option on the database covers sessions opened later. The plain SET
                // on the next statement covers the session that is already open.
                sSQL = "alter database " + db + " set enable_ignore_case_in_dquotes to on;";
                m_oDba.ExecSql(ref sSQL, null);
                sSQL = "set enable_ignore_case_in_dquotes=on;";
                m_oDba.ExecSql(ref sSQL, null);
                m_oDba.CommitTrans();
                return true;
            }
            catch (System.Exception err)
            {
                this.SetErr("Error in IDBMOpenGauss.CreateMainDB:" + err.Message);
                return false;
            }
        }

        /// <summary>
        /// 检查主数据库是否存在
        /// </summary>
        public override bool CheckMainDBExists(string db)
        {
            this.ClearErr();
            try
            {
                cESParams oParams = new cESParams();
                // The lookup lower-cases the name and compares it to datname with '=', so
                // "ESMasterDB" is searched as "esmasterdb".
                oParams.SetText(0, "datname", db.ToLower(), false, false, "=");
                IESRecordset par = m_oDba.SelectTable("pg_catalog.pg_database", "datname", oParams, "", "", "", false);
                if (m_oDba.errNumber != 0)
                {
                    SetErr(m_oDba.errDescription);
                    return false;
                }
                // False covers both "not found" and a query error. Callers tell the two apart
                // through the error state.
                if (par.rowCount == 0)
                {
                    return false;
                }
                return true;
            }
            catch (System.Exception err)
            {
                SetErr("Error in IDBMOpenGauss.CheckMasterDBExists:" + err.Message);
                return false;
            }
        }

        /// <summary>
        ///检查Schema是否存在
        /// </summary>
        public override bool CheckDbExists(string dbName)
        {
            ClearErr();
            try
            {
                cESParams oParams = new cESParams();
                // information_schema lists the schemas of the main database the accessor is connected to.
                oParams.SetText(0, "schema_name", dbName.ToLower(), false, false, "=");
                IESRecordset par = m_oDba.SelectTable("information_schema.schemata", "schema_name", oParams, "", "", "", false);
                if (m_oDba.errNumber != 0)
                {
                    SetErr(m_oDba.errDescription);
                    return false;
                }
                // No matching row means the schema is absent. The error state is left clear in
                // that case.
                if (par.rowCount == 0)
                {
                    return false;
                }
                return true;
            }
            catch (System.Exception err)
            {
                SetErr("Error in IDBMOpenGauss.CheckDbExists:" + err.Message);
                return false;
            }
        }
        /// <summary>
        /// 恢复数据库
        /// </summary>
        /// <param name="bkPath">备份文件存储路径</param>
        /// <param name="bkFileName">备份的路径类型</param>
        /// <param name="st"> 还原恢复时信息的回复的类型</param>
        /// <param name="withLog">为false为完全覆盖还原</param>
        /// <param name="manageTool"> 备份工具， gs_backup、gs_restore</param>
        public override bool RestoreDB(String db, String bkPath, String bkFileName, CESTypeConnState st, string manageTool, bool withLog = true)
        {
            this.ClearErr();
            try
            {
                // The schema name sits between "ESDBBak_<digits>_" and "_<d>.<d>.<d>". Because the
                // capture is lazy, "ESDBBak_7_my_app_1.2.3" yields "my_app". The pattern is not
                // anchored, so it can match anywhere in the file name.
                Match m = Regex.Match(bkFileName, @"ESDBBak_\d+_(.*?)_\d+\.\d+\.\d+");
                if (!m.Success)
                {
                    SetErr(ResourceExternal.LoadResString("40816", @"您选择的还原文件不正确，请检查。"));
                    return false;
                }
                string oldSchema = m.Groups[1].Value;
                // The dumped schema's name is validated before anything is dropped. The target
                // schema db is then removed completely, and DropDB validates db itself.
                if (!CheckIdentifier(oldSchema) || !DropDB(db))
                {
                    return false;
                }
                // pg_restore puts the schema back under the name it was dumped from (it has no rename, as
                // sys_restore's -g/-G): a schema of that name steps aside meanwhile, the restored one is renamed to db.
                bool aside = oldSchema.ToLower() != db.ToLower() && CheckDbExists(oldSchema);
                if (aside && !ModifySchemaName(oldSchema, oldSchema + "_restore"))
                {
                    return false;
                }
                string info = "";
                // A null manageTool makes Path.Combine yield a bare "pg_restore", which is
                // resolved from PATH. The tool's outcome is not read from info; success is judged
                // afterwards by whether the dumped schema exists.
                Pubfunc.runCmd(Path.Combine(manageTool ?? "", "pg_restore"), string.Format("{0} \"{1}\"", DumpConnArg(st), bkPath + Path.DirectorySeparatorChar + bkFileName), ref info, true);
                // When oldSchema equals db case-insensitively, ModifySchemaName returns true
                // without running any SQL.
                bool restored = CheckDbExists(oldSchema) && ModifySchemaName(oldSchema, db);
                // The set-aside schema is renamed back before restored is tested, because the left
                // operand of && is evaluated first. This means it is put back even when the
                // restore failed.
                return (!aside || ModifySchemaName(oldSchema + "_restore", oldSchema)) && restored;
            }
            catch (System.Exception err)
            {
                SetErr("Error in IDBM.RestoreDB:" + err.Message);
                return false;
            }
        }

        /// <summary>
        /// pg_dump/pg_restore的连接参数：st的服务器、用户和密码，主库（本连接所在的库，安装时为esmasterdb）
        /// </summary>
        private string DumpConnArg(CESTypeConnState st)
        {
            // When pwdPlain is 0, the stored password goes through DecryptDbPwd_. Otherwise it is
            // used exactly as stored.
            string pwd = st.pwdPlain == 0 ? DBHelper.DecryptDbPwd_(st.pwd) : st.pwd;
            // The dbname comes from current_database() on this accessor's connection, not from st.
            // This makes pg_dump and pg_restore target the same database this object works in.
            string mainDb = m_oDba.ExecQuery("select current_database()", new cESParams()).get_fieldsText(0);
            // The whole connection string is passed as one quoted -d argument. Inside the
            // single-quoted password, backslashes are escaped first and then quotes, so o'k\
            // becomes 'o\'k\\'.
            return string.Format("-d \"host={0} port={1} user={2} password='{3}' dbname={4}\"", st.dbServer, st.dbPort, st.uid, pwd.Replace("\\", "\\\\").Replace("'", "\\'"), mainDb);
        }
        #endregion 数据库操作

        #region 压缩日志文件
        /// <summary>
        /// 压缩日志文件
        /// </summary>
        /// <param name="dbName">数据库名称</param>
        public override void ShrinkDataBase(string dbName)
        {
            throw new Exception("未实现");
        }
        #endregion 压缩日志文件

        #region 设置空字符串是否为NULL
        /// <summary>
        /// 设置空字符串是否为NULL
        /// </summary>
        public override bool EmptystrIsNull()
        {
            throw new Exception("未实现");
        }
        #endregion 设置空字符串是否为NULL

        #region 检查数据库的大小写敏感
        /// <summary>
        /// 检查数据库的大小写敏感
        /// </summary>
        public override bool CheckCaseSensitive()
        {
            this.ClearErr();
            Boolean hasBeginTrans = false;
            try
            {
                // The check and any change run inside a transaction that the finally block always
                // ends, including on the early returns.
                this.BeginTrans(ref hasBeginTrans);

                cESParams oParams = new cESParams();
                String sSQL = "show enable_ignore_case_in_dquotes";
                IESRecordset dr = m_oDba.ExecQuery(sSQL, oParams);
                // This reads the setting for the current session only. Any value other than the
                // exact text "on" triggers the change.
                if (dr.get_fieldsText(0) != "on")
                {
                    // The database-level change targets the database named ESMasterDB. The
                    // following SET applies the option to the current session.
                    sSQL = "alter database ESMasterDB set enable_ignore_case_in_dquotes to on;";
                    m_oDba.ExecSql(ref sSQL, null);
                    sSQL = "set enable_ignore_case_in_dquotes=on;";
                    m_oDba.ExecSql(ref sSQL, null);
                    m_oDba.CommitTrans();
                    // The error number is checked after the commit, so a failure in either alter
                    // or the commit is reported.
                    if (m_oDba.errNumber != 0)
                    {
                        SetErr("Error in IDBM.CheckCaseSensitive:" + m_oDba.errDescription);
                        return false;
                    }
                }
                return true;
            }
            catch (System.Exception err)
            {
                SetErr("Error in IDBM.CheckCaseSensitive:" + err.Message);
                return false;
            }
            finally
            {
                this.EndTrans(hasBeginTrans);

            }
        }
        #endregion 检查数据库的大小写敏感

        #region 删除数据库
        public override Boolean DropDB(string dbName)
        {
            this.ClearErr();
            if (!CheckIdentifier(dbName))
            {
                return false;
            }
            Boolean hasBeginTrans = false;
            try
            {
                this.BeginTrans(ref hasBeginTrans);

                cESParams oParams = new cESParams();
                // "if exists" makes dropping a missing schema a success. "cascade" removes every
                // object inside the schema along with it.
                String sSQL = "drop schema if exists " + dbName + " cascade ";
                if (!m_oDba.ExecSql(ref sSQL, oParams))
                {
                    SetErr(m_oDba.errDescription, m_oDba.errNumber);
                    return false;
                }
                // The commit result becomes the return value. EndTrans in finally still runs
                // afterwards with the flag as the commit left it.
                return this.CommitTrans(ref hasBeginTrans);
            }
            catch (System.Exception err)
            {
                SetErr("Error in IDBM.DropDB:" + err.Message);
                return false;
            }
            finally
            {
                this.EndTrans(hasBeginTrans);
            }
        }
        #endregion 删除数据库

        #region CreateDB
        /// <summary>
        /// 创建数据库
        /// </summary>
        /// <param name="db"></param>
        public override bool CreateDB(string db, string dbPath)
        {
            // The counter is declared outside the loop so that it survives each retry.
            int retry_time = 0;
            while (true)
            {
                this.ClearErr();
                if (!CheckIdentifier(db))
                {
                    return false;
                }
                Boolean hasBeginTrans = false;
                try
                {
                    this.BeginTrans(ref hasBeginTrans);

                    cESParams oParams = new cESParams();
                    //并创建默认的Schema
                    String sSQL = "create schema if not exists " + db;
                    bool exec_result = m_oDba.ExecSql(ref sSQL, oParams);
                    if (!exec_result)
                    {
                        SetErr(m_oDba.errDescription, m_oDba.errNumber);
                        return false;
                    }
                    // The counter rises only once the create statement has succeeded, so it counts
                    // commit attempts. Attempts 1 to 10 may retry, giving at most 11 commits and
                    // 10 waits of 5 s (50 s in total).
                    retry_time++;
                    exec_result = this.CommitTrans(ref hasBeginTrans);
                    if (exec_result == false &&
                        m_oDba.errDescription.Contains("to load extension dolphin") &&
                        retry_time <= 10)
                    {
                        //数据库启动需要时间，当进程启动完成但是数据库尚未启动完全
                        //此时ES使用客户端连接可能会报错，需要进行重试，否则多重库关系数据库会创建多次ESMasterDB后闪退
                        System.Threading.Thread.Sleep(5000);
                        // On continue, the finally block still calls EndTrans, so each iteration
                        // starts a fresh transaction.
                        continue;
                    }
                    return exec_result;
                }
                catch (System.Exception err)
                {
                    SetErr("Error in IDBM.CreateDB:" + err.Message);
                    return false;
                }
                finally
                {
                    this.EndTrans(hasBeginTrans);
                }
            }
        }
        #endregion CreateDB

        #region 备份数据库
        /// <summary>
        ///备份数据库，继承后各数据库自己实现
        /// </summary>
        public override bool BackupDB(String db, String bkPath, String bkFileName, CESTypeConnState st, string manageTool, bool withLog = true)
        {
            this.ClearErr();
            if (!CheckIdentifier(db))
            {
                return false;
            }
            // The target is bkPath and bkFileName joined with the platform separator. RestoreDB
            // builds the same path the same way.
            string sqlPath = bkPath + Path.DirectorySeparatorChar + bkFileName;
            try
            {
                if (File.Exists(sqlPath))
                {
                    // Removing an old file first means the check after pg_dump can only see output
                    // from this run.
                    File.Delete(sqlPath);
                }
                // 管理工具目录中的pg_dump，未设置时取PATH中的
                string info = "";
                // "-n db" limits the dump to that one schema. "-Fc" writes pg_dump's custom
                // archive format, which is the format pg_restore reads in RestoreDB.
                Pubfunc.runCmd(Path.Combine(manageTool ?? "", "pg_dump"), string.Format("{0} -n {1} -Fc -f \"{2}\"", DumpConnArg(st), db, sqlPath), ref info, true);
                // pg_dump's exit status is not read. A missing or zero-length file is the only
                // failure signal.
                if (!File.Exists(sqlPath) || new FileInfo(sqlPath).Length == 0)
                {
                    SetErr(ResourceExternal.LoadResString("40819", @"备份失败。"));
                    return false;
                }
                return true;
            }
            catch (System.Exception err)
            {
                SetErr("Error in IDBM.BackupDB:" + err.Message);
                return false;
            }
        }
        #endregion 备份数据库

        #region 判断链接服务器是否存在
        /// <summary>
        /// 判断链接服务器是否存在
        /// </summary>
        /// <param name="name">链接服务器名</param>
        public override Boolean CheckLinkSvrExists(string name, ref DBMSTypes dbmsType, ref string dataSrc, ref int port, ref string catalog)
        {
            throw new Exception("未实现");
        }
        #endregion 判断链接服务器是否存在

        #region 删除链接服务或远程服务
        /// <summary>
        ///删除链接服务
        /// </summary>
        /// <param name="name">链接服务器名</param>
        public override Boolean RemoveLinkSvr(String name)
        {
            throw new Exception("未实现");
        }
        #endregion 删除链接服务或远程服务

        #region 添加到链接服务器
        /// <summary>
        /// 添加到链接服务器
        /// </summary>
        /// <param name="name">链接服务器名</param>
        /// <param name="dbmsType">链接服务类型</param>
        public override Boolean AddLinkSrv(String name, DBMSTypes dbmsType, String dataSrc, int port = 0, String db = "", String uid = "", String pwd = "")
        {
            throw new Exception("未实现");
        }
        #endregion 添加到链接服务器

        #region 获取兼容度
        /// <summary>
        /// 获取兼容度
        /// </summary>
        public override int GetDbCompatibilityLevel(String dbName)
        {
            // Returns 90 for any dbName without querying the server.
            return 90;
        }
        #endregion 获取兼容度

        #region GetVersion
        /// <summary>
        ///  获取数据库版本
        /// </summary>
        public override bool GetVersion(ref string vers, ref long ver)
        {
            throw new Exception("未实现");
        }
        #endregion GetVersion

        #region 执行脚本
        /// <summary>
        ///执行脚本文件
        /// </summary>
        public override void ExecScriptFile(String dbName, String scriptFile, String uid, String pwd)
        {
            // Delegates to the inherited five-argument overload, adding ";" as its last argument.
            this.ExecScriptFile(dbName, scriptFile, uid, pwd, ";");
        }
        #endregion 执行脚本

        #region 获取数据库列表
        /// <summary>
        ///  获取数据库列表
        /// </summary>
        /// <param name="exceptDBs">排除名称</param>
        /// <param name="exceptSysDB">排除数据库</param>
        public override Boolean GetDBList(ref string dbInfos, String exceptDBs = "", Boolean exceptSysDB = true)
        {
            this.ClearErr();
            dbInfos = "";
            try
            {
                String sSQL = @"SELECT schema_name FROM information_schema.schemata s ";
                if (exceptSysDB)
                {
                    // Built-in schema names are appended to the caller's comma-separated exclusion
                    // list, so both lists apply together.
                    Pubfunc.f_appItemToList(
                        "pg_toast,cstore,pkg_service,dbe_perf,snapshot,blockchain,coverage,xmltype," +
                        "pg_catalog,public,sqladvisor,dbe_pldebugger,dbe_pldeveloper," +
                        "dbe_sql_util,information_schema,db4ai,dolphin_catalog,performance_schema", ref exceptDBs);
                }
                if (!String.IsNullOrEmpty(exceptDBs))
                {
                    // Quotes are doubled and each comma becomes a quote-comma-quote, so "a,b"
                    // turns into 'a','b' for the NOT IN list. An empty list leaves the query
                    // without any WHERE clause.
                    exceptDBs = "'" + exceptDBs.Replace("'", "''").Replace(",", "','") + "'";
                    sSQL += String.Format("WHERE schema_name NOT IN ({0})", exceptDBs);
                }

                IESRecordset rs = m_oDba.CommitQuery(sSQL);
                if (m_oDba.errNumber != 0)
                {
                    SetErr(m_oDba.errDescription);
                    return false;
                }
                for (; !rs.eof; rs.MoveNext())
                {
                    // Each schema name gets a trailing "|" before being added to dbInfos through
                    // f_appItemToList. dbInfos is reset to "" at the start, so results never
                    // accumulate across calls.
                    Pubfunc.f_appItemToList(rs.get_fieldsText(0) + "|", ref dbInfos);
                }
                return true;
            }
            catch (System.Exception err)
            {
                SetErr("Error in IDBM.GetDBList:" + err.Message);
                return false;
            }
        }
        #endregion 获取数据库列表

        #region 判断是否windows系统下的数据库
        /// <summary>
        /// 判断是否windows系统下的数据库
        /// </summary>
        public override bool DBOnWindows(bool checkIsOdbc = false)
        {
            throw new Exception("未实现");
        }
        #endregion 判断是否windows系统下的数据库

        #region GetDBCompMode
        public override CesEnum_DBCompatibilityMode GetDBCompMode()
        {
            // The compatibility mode is read through this object's accessor, m_oDba.
            return DBHelper.GetDBCompMode(m_oDba);
        }
        #endregion GetDBCompMode

        #region 修改Audit日志中的SchemaName
        public override Boolean ModifySchemaName(String oldName, String newName)
        {
            this.ClearErr();
            // Names equal apart from case are treated as already done, and no SQL runs. RestoreDB
            // relies on this when the target name matches the dumped one.
            if (oldName.ToLower() == newName.ToLower())
            {
                return true;
            }
            if (!CheckIdentifier(oldName) || !CheckIdentifier(newName))
            {
                return false;
            }
            Boolean hasBeginTrans = false;
            try
            {
                this.BeginTrans(ref hasBeginTrans);
                // Both names have passed CheckIdentifier, so they are spliced unquoted. A failure
                // such as a missing old schema or an existing new one comes back through ExecSql's
                // result.
                String sSQL = "alter schema " + oldName + " rename to " + newName;
                if (!m_oDba.ExecSql(ref sSQL, new cESParams()))
                {
                    SetErr(m_oDba.errDescription, m_oDba.errNumber);
                    return false;
                }
                return this.CommitTrans(ref hasBeginTrans);
            }
            catch (System.Exception err)
            {
                SetErr("Error in IDBM.ModifySchemaName:" + err.Message);
                return false;
            }
            finally
            {
                this.EndTrans(hasBeginTrans);
            }
        }
        #endregion 修改Audit日志中的SchemaName
    }
}
