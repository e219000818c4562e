/*
 * Manages business databases as schemas and main databases as whole databases on one server.
 * Lookups use pg_catalog.pg_database and information_schema views. DDL runs either through m_oDba
 * with null parameters and an explicit commit, or inside a BeginTrans/EndTrans transaction. Backup
 * and restore run sys_dump and sys_restore from a directory given by manageTool or derived by
 * GetDumpExePath from the server's own configuration. BackupDB may rename a mixed-case schema to
 * lowercase through ModifySchemaName and rename it back in its finally block. RestoreDB drops,
 * recreates and restores the schema, then checks that tables exist.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using NPOI.HPSF;
using ESBasic.Loggers;
using System.Diagnostics.Metrics;
using static NPOI.HSSF.Util.HSSFColor;
using System.Net.NetworkInformation;
using System.Linq.Expressions;

using CLDBCommon;
using ESBasic;

namespace ESReport.SubSystem
{
    /// <summary>
    /// Overrides of the base database-management class for this server. Failures are reported
    /// through the error state that ClearErr/SetErr manage, and the methods return false.
    /// </summary>
    public class IDBMKingbaseES : IDBM20
    {
        public IDBMKingbaseES() : base()
        {
            Init_();
        }
        /// <summary>
        /// Empty override, so construction adds nothing beyond the base.
        /// </summary>
        protected override void Init_()
        {
        }

        #region =============== 系统数据库 ================

        #region M2 函数


        /// <summary>
        /// 删除数据库
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public override bool DropMainDB(string db)
        {
            // The current connection is closed before the drop statement runs. The return value of
            // ExecSql is not read; failure shows up in errNumber, which is checked after the
            // commit.
            ClearErr();

            try
            {
                //先关闭当前连接
                m_oDba.CloseConn();
                var sql = string.Format("drop database if exists \"{0}\" ", db);
                m_oDba.ExecSql(ref sql, null);//必须是null而不是new cESParams(); ///https://kf.kingbase.com.cn/kf/web/search.html?key=%E4%B8%8D%E8%83%BD%E5%9C%A8%E4%BA%8B%E5%8A%A1%E5%9D%97%E5%86%85%E9%83%A8%E6%89%A7%E8%A1%8C&docType=faq&productType=0
                m_oDba.CommitTrans();
                if (m_oDba.errNumber != 0)
                {
                    SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                    return false;
                }

                return true;
            }
            catch (Exception er)
            {
                SetErr("Error in IDBMKingbaseES.CreateMainDB:" + er.Message, CESEnum_ErrType.Customed, "");
            }
            return false;
        }
        /// <summary>
        /// 创建数据库
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public override bool CreateMainDB(string db)
        {
            ClearErr();

            try
            {
                // The name is double-quoted with inner quotes doubled, e.g. a"b becomes "a""b".
                // The database is created with owner "system" from template0.
                var sql = "create database \"" + db.Replace("\"", "\"\"") + @""" with owner = ""system"" template template0;";
                m_oDba.ExecSql(ref sql, null);//必须是null而不是new cESParams(); ///https://kf.kingbase.com.cn/kf/web/search.html?key=%E4%B8%8D%E8%83%BD%E5%9C%A8%E4%BA%8B%E5%8A%A1%E5%9D%97%E5%86%85%E9%83%A8%E6%89%A7%E8%A1%8C&docType=faq&productType=0
                // As in DropMainDB, the commit is issued first and errors are detected only
                // through errNumber afterwards.
                m_oDba.CommitTrans();
                if (m_oDba.errNumber != 0)
                {
                    SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                    return false;
                }

                return true;
            }
            catch (Exception er)
            {
                SetErr("Error in IDBMKingbaseES.CreateMainDB:" + er.Message, CESEnum_ErrType.Customed, "");
            }
            return false;
        }

        /// <summary>
        /// 检查master数据库是否存在。
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public override bool CheckMainDBExists(string db)
        {
            ClearErr();

            try
            {
                var ps = new cESParams();
                // Any row in pg_database whose datname equals db makes the result true.
                ps.SetText(0, "datname", db, false, false, "=");
                var rs = m_oDba.SelectTable("pg_catalog.pg_database", "datname", ps, "", "", "", false);
                if (m_oDba.errNumber != 0)
                {
                    SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed, "");
                    return false;
                }

                if (rs.rowCount == 0)
                    return false;

                return true;

            }
            catch (Exception er)
            {
                SetErr("Error in IDBMKingbaseES.CheckMasterDBExists:" + er.Message, CESEnum_ErrType.Customed, "");
            }
            return false;
        }
        #endregion

        #endregion

        #region =============== 业务数据库 ===============

        #region 函数

        /// <summary>
        /// 指定的数据库是否存在。
        /// </summary>
        /// <returns></returns>
        public override bool CheckDbExists(string dbName)
        {
            ClearErr();

            try
            {
                var ps = new cESParams();
                // A business database counts as existing when information_schema.schemata has a
                // schema with this exact name.
                ps.SetText(0, "schema_name", dbName, false, false, "=");
                var rs = m_oDba.SelectTable("information_schema.schemata", "schema_name", ps, "", "", "", false);
                if (m_oDba.errNumber != 0)
                {
                    SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed, "");
                    return false;
                }

                if (rs.rowCount == 0)
                    return false;

                return true;

            }
            catch (Exception er)
            {
                SetErr("Error in IDBMKingbaseES.CheckDbExists:" + er.Message, CESEnum_ErrType.Customed, "");
            }
            return false;

        }

        /// <summary>
        /// 恢复数据库备份
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bkPath"></param>
        /// <param name="bkFileName"></param>
        /// <returns></returns>
        public override bool RestoreDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool, bool withLog = true)
        {
            //本模块仅适用与本应用
            //先删除目标库，然后创建，再导入


            string sqlPath = bkPath + Path.DirectorySeparatorChar + bkFileName;
            // sqlPath joins bkPath and bkFileName with the platform separator, and that full path
            // is passed to sys_restore.
            try
            {
                var pwd_ = st.pwd;
                if (st.pwdPlain == 0)
                {
                    pwd_ = DBHelper.DecryptDbPwd_(st.pwd);
                }
                // The password is decrypted when pwdPlain is 0, and each double quote becomes
                // four, e.g. a"b becomes a""""b.
                pwd_ = pwd_.Replace("\"", "\"\"\"\"");

                string oldSchemaString = "";
                System.Text.RegularExpressions.Regex rx1 = new System.Text.RegularExpressions.Regex(@"ESDBBak_\d+_(.*?)_\d+\.\d+\.\d+");
                // Same name pattern as elsewhere. Only the old schema name is kept here, and
                // sys_restore receives it alongside the target name.
                if (rx1.IsMatch(bkFileName))
                {
                    oldSchemaString = rx1.Matches(bkFileName)[0].Groups[1].Value;
                }
                else
                {
                    SetErr(ResourceExternal.LoadResString("40816", @"您选择的还原文件不正确，请检查。"), CESEnum_ErrType.Customed, "");
                    return false;
                }
                // manageTool, when given, is used as the tool directory. Otherwise GetDumpExePath
                // derives it, and an empty result stops the restore before anything is dropped.
                string sql_exe_string = manageTool;
                if (string.IsNullOrEmpty(sql_exe_string))
                {
                    sql_exe_string = GetDumpExePath();
                }
                if (sql_exe_string == "")
                {
                    SetErr("Not Found manageTool.", CESEnum_ErrType.Customed, "");
                    return false;
                }
                // The schema is dropped and then recreated empty, so the restore always writes
                // into a fresh schema.
                if (!DropDB(db))
                {
                    return false;
                }
                if (!CreateDB(db, ""))
                {
                    return false;
                }

                string info = "";
                // -d names ESMasterDB as the connection database. The old schema name from the
                // file goes with -g, the target db with -G, and the dump path with -e.
                var argv = string.Format(@"-U{0} -9{1} -h{2} -p{3} -dESMasterDB -g""{4}"" -G""{5}"" -e ""{6}""",
                     st.uid, pwd_, st.dbServer, st.dbPort, oldSchemaString, db, sqlPath);

                // The text in info is not inspected. Success is decided by the table check that
                // follows.
                Pubfunc.runCmd(Path.Combine( sql_exe_string, "sys_restore"), argv, ref info, true);

                //还原后目标库中没有表，则还原失败
                var ps = new cESParams();
                // Counts tables in the target schema. Zero tables is treated as failure, so a
                // backup of a schema that had no tables also reports failure.
                ps.SetText(0, "table_schema", db, false, false, "=");
                if (m_oDba.SelectTable("information_schema.tables", "table_name", ps, "", "", "", false).rowCount == 0)
                {
                    SetErr(ResourceExternal.LoadResString("40817", @"还原失败，详细请查看备份目录下的日志。"), CESEnum_ErrType.Customed, "");
                    return false;
                }
                return true;
            }
            catch (Exception er)
            {
                SetErr("Error in IDBM.RestoreDB:" + er.Message, CESEnum_ErrType.Customed, "");
            }
            return false;

        }

        /// <summary>
        /// 压缩数据库
        /// </summary>
        /// <param name="db"></param>
        public override void ShrinkDataBase(string dbName)
        {
            // Not supported for this server; any call throws.
            throw new Exception("未实现");
        }
        #endregion

        #region LOGIN$ 函数

        /// <summary>
        /// Returns true when ora_input_emptystr_isnull is "off" or when no row comes back. It
        /// returns false on an exception. The transaction flag is handled as in the other
        /// BeginTrans/EndTrans methods.
        /// </summary>
        public override bool EmptystrIsNull()
        {
            ClearErr();
            bool blnOpened = false;

            try
            {
                BeginTrans(ref blnOpened);

                cESParams ps = new cESParams();
                var sSql_ = "SELECT setting FROM sys_settings WHERE name='ora_input_emptystr_isnull';";
                var rs = m_oDba.ExecQuery(sSql_, ps, "", 0, 0, 0);

                if (!rs.eof)
                    return rs.get_fieldsText(0) == "off";
                else
                    return true;

            }
            catch (Exception er)
            {
                SetErr("Error in IDBM.EmptystrIsNull:" + er.Message, CESEnum_ErrType.Customed, "");
            }
            finally
            {
                EndTrans(blnOpened);
            }
            return false;
        }

        /// <summary>
        /// Returns true when SHOW enable_ci gives "on" or no row. It returns false on an exception.
        /// </summary>
        public override bool CheckCaseSensitive()
        {
            ClearErr();
            bool blnOpened = false;

            try
            {
                BeginTrans(ref blnOpened);

                cESParams ps = new cESParams();
                var sSql_ = "SHOW enable_ci";
                var rs = m_oDba.ExecQuery(sSql_, ps, "", 0, 0, 0);

                if (!rs.eof)
                    return rs.get_fieldsText(0) == "on";
                else
                    return true;

            }
            catch (Exception er)
            {
                SetErr("Error in IDBM.CheckCaseSensitive:" + er.Message, CESEnum_ErrType.Customed, "");
            }
            finally
            {
                EndTrans(blnOpened);
            }
            return false;
        }

        /// <summary>
        /// 删除数据库
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public override bool DropDB(string dbName)
        {
            ClearErr();
            bool blnOpened = false;

            try
            {
                BeginTrans(ref blnOpened);

                cESParams ps = new cESParams();
                // The quoted name has inner quotes doubled. "if exists" lets a missing schema
                // pass, and "cascade" drops the objects inside it.
                var sql = string.Format("drop schema if exists \"{0}\" cascade ", dbName.Replace("\"", "\"\""));
                if (!m_oDba.ExecSql(ref sql, ps, "", false, 1, 0))
                {
                    SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                    return false;
                }

                // The commit's own result is returned. If ExecSql fails, the transaction is left
                // to EndTrans in finally.
                return CommitTrans(ref blnOpened);
            }
            catch (Exception er)
            {
                SetErr("Error in IDBM.DropDB:" + er.Message, CESEnum_ErrType.Customed, "");
            }
            finally
            {
                EndTrans(blnOpened);
            }
            return false;
        }

        /// <summary>
        /// 初始化新库。
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dbPath"></param>
        /// <returns></returns>
        public override bool CreateDB(string db, string dbPath)
        {
            ClearErr();
            bool blnOpened = false;

            try
            {
                BeginTrans(ref blnOpened);

                cESParams ps = new cESParams();
                // "if not exists" makes an existing schema a success, unlike a plain create.
                var sql = string.Format("create schema if not exists \"{0}\"", db.Replace("\"", "\"\""));
                if (!m_oDba.ExecSql(ref sql, ps, "", false, 1, 0))
                {
                    SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                    return false;
                }

                return CommitTrans(ref blnOpened);
            }
            catch (Exception er)
            {
                SetErr("Error in IDBM.CreateDB:" + er.Message, CESEnum_ErrType.Customed, "");
            }
            finally
            {
                EndTrans(blnOpened);
            }
            return false;
        }

        /// <summary>
        /// 备份数据库
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bkPath"></param>
        /// <param name="bkFileName"></param>
        /// <returns></returns>
        public override bool BackupDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool, bool withLog = true)
        {
            // real_schema_name is the name passed to sys_dump. old_MixName records whether a
            // temporary rename must be undone in finally.
            string real_schema_name = db;
            var old_MixName = false;

            string sqlPath = bkPath + Path.DirectorySeparatorChar + bkFileName;

            try
            {
                //因为backupDB工具只支持小写，所以如果当前schema不是小写则需要转为小写，备份后再转回原来大小写
                if (db.ToLower() != db && DBHelper.GetDBCompMode(m_oDba) == CesEnum_DBCompatibilityMode.MySql ) //入世部分版本的KB的MySql模式可能toupper无效
                {
                    // If the rename fails, old_MixName is still false, so finally does not try to
                    // rename back.
                    if (!ModifySchemaName(db, db.ToLower()))
                    {
                        return false;
                    }
                    real_schema_name = db.ToLower();

                    old_MixName = true;
                }

                var pwd_ = st.pwd;
                if (st.pwdPlain == 0)
                {
                    pwd_ = DBHelper.DecryptDbPwd_(st.pwd);
                }
                pwd_ = pwd_.Replace("\"", "\"\"\"\"");

                //查找sys_dump程序位置
                string sql_exe_string = manageTool;
                // manageTool, when given, is the tool directory. Otherwise GetDumpExePath derives
                // it. GetDumpExePath returns "" on failure, which ends the backup here.
                if (string.IsNullOrEmpty(sql_exe_string))
                {
                    sql_exe_string = GetDumpExePath();
                }
                if (sql_exe_string == "")
                {
                    SetErr("Not Found manageTool.", CESEnum_ErrType.Customed, "");
                    return false;
                }

                // A file left from an earlier run is removed first, so the existence and size
                // checks below only see output from this run.
                if (System.IO.File.Exists(sqlPath))
                {
                    System.IO.File.Delete(sqlPath);
                }

                string info = "";
                // -n selects the single schema to dump, -Fc is passed as the format option, and -f
                // gives the target file. The password receives the same quote expansion as in
                // RestoreDB.
                var argv = string.Format("-U{0} -9{1} -h{2} -p{3} -dESMasterDB -n\"{4}\" -Fc -f \"{5}\"",
                     st.uid, pwd_, st.dbServer, st.dbPort, real_schema_name, sqlPath);
                //执行导出程序
                Pubfunc.runCmd(Path.Combine(sql_exe_string, "sys_dump"), argv, ref info, true);

                // Success is judged from the dump file alone: it must exist and be non-empty. The
                // tool output in info is not read.
                if (!File.Exists(sqlPath))
                {
                    SetErr(ResourceExternal.LoadResString("40819", @"备份失败。"), CESEnum_ErrType.Customed, "");
                    return false;
                }

                FileInfo file = new FileInfo(sqlPath);
                // An empty file is deleted so it cannot later be picked as a restore source.
                if (file.Length == 0)
                {
                    file.Delete();
                    SetErr(ResourceExternal.LoadResString("40819", @"备份失败。"), CESEnum_ErrType.Customed, "");
                    return false;
                }

                return true;
            }
            catch (Exception er)
            {
                SetErr("Error in IDBM.BackupDB:" + er.Message, CESEnum_ErrType.Customed, "");
            }
            finally
            {
                // Runs on success, on failure and on exceptions after a temporary rename. Its
                // return value is ignored.
                if (old_MixName)
                {
                    ModifySchemaName(db.ToLower(), db);
                }
            }
            return false;
        }

        /// <summary>
        /// 获取dump执行程序所在的路径
        /// </summary>
        /// <returns></returns>
        private string GetDumpExePath()
        {
            // Finds the configuration file the server loaded, then reads the tool directory from
            // kingbase.opts in the location that Pubfunc.GetFullPath derives from it. The caller
            // uses the result directly as the directory for sys_dump and sys_restore.
            var sqll = "SELECT TOP 1 sourcefile FROM sys_settings WHERE SOURCE='configuration file'";
            var rss = dba.ExecQuery(sqll, null);
            using (rss)
            {
                // No matching setting row means no path can be derived, so an error is set and ""
                // is returned.
                if (rss.eof)
                {
                    SetErr("Error in IDBM.BackupDB: not found install path.", CESEnum_ErrType.Customed, "");//查不到安装路径
                    return "";
                }

                string kingbaseOptionFilePath = Pubfunc.FileSpec(Pubfunc.GetFullPath(rss.get_fieldsText(0)), "kingbase.opts");
                try
                {
                    using (StreamReader sr = new StreamReader(kingbaseOptionFilePath))
                    {
                        string s = sr.ReadLine();
                        // Keeps the text before the first "kingbase " and converts '/' to the
                        // platform separator. Example: "/opt/k/bin/kingbase -D data" gives
                        // "/opt/k/bin/". A line without "kingbase " makes IndexOf return -1 and
                        // Substring throw. An empty file makes ReadLine return null. Both end in
                        // the catch below.
                        return s.Substring(0, s.IndexOf("kingbase ")).Replace('/', System.IO.Path.DirectorySeparatorChar); //不能是：Path.AltDirectorySeparatorChar
                    }
                }
                catch (Exception ex)
                {
                    SetErr("Error in IDBM.GetDumpExePath: " + ex.Message, CESEnum_ErrType.Customed, "");//查不到安装路径
                    return "";
                }
            }
        }


        #endregion

        #region 服务器链接。


        /// <summary>
        /// Linked servers are not supported; this method and the two below throw.
        /// </summary>
        public override bool CheckLinkSvrExists(string name, ref CLDBCommon.DBMSTypes dbmsType, ref string dataSrc, ref int port, ref string catalog)
        {
            throw new Exception("未实现");
        }

        public override bool RemoveLinkSvr(string name)
        {
            throw new Exception("未实现");
        }

        #endregion

        /// <summary>
        /// 添加链接服务器。
        /// </summary>
        /// <param name="name"></param>
        /// <param name="dataSrc"></param>
        /// <param name="dbType"></param>
        /// <param name="driver"></param>
        /// <returns></returns>

        public override bool AddLinkSrv(string name, CLDBCommon.DBMSTypes dbmsType, string dataSrc, int port = 0, string db = "", string uid = "", string pwd = "")
        {
            throw new Exception("未实现");
        }

        #region 函数

        /// <summary>
        /// 获取库的版本。
        /// </summary>
        /// <param name="dbName"></param>
        /// <returns></returns>
        public override int GetDbCompatibilityLevel(string dbName)
        {
            // Fixed value for any dbName; no query is made.
            return 90;
        }

        /// <summary>
        /// 返回数据的版本信息。
        /// </summary>
        /// <param name="vers"></param>
        /// <param name="ver"></param>
        /// <returns></returns>
        public override bool GetVersion(ref string vers, ref long ver)
        {
            throw new Exception("未实现");
        }

        #endregion

        #region 脚本

        /// <summary>
        /// 执行脚本文件。在安装产品、增加模块时需要执行脚本文件。
        /// </summary>
        /// <param name="dbName"></param>
        /// <param name="scriptFile"></param>
        /// <param name="uid"></param>
        /// <param name="pwd"></param>
        /// <param name="dbServer"></param>
        public override void ExecScriptFile(string dbName, string scriptFile, string uid, string pwd)
        {
            // Delegates to the five-argument overload, passing ";" as the last argument.
            ExecScriptFile(dbName, scriptFile, uid, pwd, ";");
        }

        /// <summary>
        /// 返回数据库的列表。
        /// </summary>
        /// <param name="dbInfos">库之间用“|”分割。返回的格式：库名|作者|备注|是否为系统库(2000)等。</param>
        /// <param name="exceptDBs">除开这些数据库</param>
        /// <param name="exceptSysDB">是否除开系统库。</param>
        /// <returns></returns>
        public override bool GetDBList(ref string dbInfos, string exceptDBs = "", bool exceptSysDB = true)
        {
            ClearErr();
            dbInfos = "";
            try
            {
                var sqlCommon = $" SELECT schema_name FROM information_schema.schemata s ";
                if (exceptSysDB)
                {
                    // With exceptSysDB, the built-in schema names are appended to the caller's
                    // exclusion list with "," as separator, so both sets are filtered by one NOT
                    // IN clause.
                    Pubfunc.f_appItemToList(@"pg_toast,pg_bitmapindex,pg_temp_1,pg_toast_temp_1,pg_catalog,public,information_schema,sysaudit,src_restrict,sysmac,anon,SYS_HM,sys_catalog,sys,dbms_sql,wmsys,perf,xlog_record_read", ref exceptDBs, ",");
                }
                if (!string.IsNullOrEmpty(exceptDBs))
                {
                    // Each comma-separated entry becomes a quoted literal, with single quotes
                    // doubled first, e.g. A,B'x becomes 'A','B''x'. A name that itself contains a
                    // comma is split into two entries.
                    exceptDBs = "'" + exceptDBs.Replace("'", "''").Replace(",", @"','") + "'";
                    sqlCommon += $"WHERE schema_name NOT IN ({exceptDBs})";
                }
                // The query runs with null parameters, and errors are read from errNumber, not
                // from an exception.
                var rs = m_oDba.CommitQuery(sqlCommon, null);
                if (m_oDba.errNumber != 0)
                {
                    SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed, "");
                    return false;
                }

                while (!rs.eof)
                {
                    string name = rs.get_fieldsText(0, "");
                    // Each schema name is passed with a trailing "|" to Pubfunc.f_appItemToList,
                    // which builds dbInfos.
                    Pubfunc.f_appItemToList(name + "|", ref dbInfos);
                    rs.MoveNext();
                }
                return true;

            }
            catch (Exception er)
            {
                SetErr("Error in IDBM.GetDBList:" + er.Message, CESEnum_ErrType.Customed, "");
            }
            return false;
        }

        /// <summary>
        /// 判断是否为Windows上人大金仓。
        /// </summary>
        /// <returns></returns>
        public override bool DBOnWindows(bool checkIsOdbc = false)
        {
            // Not supported for this server; any call throws.
            throw new Exception("未实现");
        }

        /// <summary>
        /// 获取当前库的兼容模式。
        /// </summary>
        /// <returns></returns>
        public override CesEnum_DBCompatibilityMode GetDBCompMode()
        {
            // Delegates to DBHelper using this instance's connection.
            return DBHelper.GetDBCompMode(m_oDba);
        }

        /// <summary>
        /// 修改物理模式名称
        /// </summary>
        /// <param name="oldName"></param>
        /// <param name="newName"></param>
        /// <returns></returns>
        public override bool ModifySchemaName(string oldName, string newName)
        {
            ClearErr();
            bool blnOpened = false;

            try
            {
                // Identical names return true before any transaction is opened.
                if (oldName == newName)
                {
                    return true;
                }

                BeginTrans(ref blnOpened);
                var alter_name_sql = @"ALTER SCHEMA ""{0}"" RENAME TO ""{1}""";
                cESParams ps = new cESParams();
                //大小写不敏感连续两次重命名会失败
                if (oldName.ToLower() == newName.ToLower())
                {
                    var tempSql = string.Format(alter_name_sql, oldName, oldName + "123456");
                    if (!m_oDba.ExecSql(ref tempSql, ps, "", false, 1, 0))
                    {
                        SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                        return false;
                    }
                    oldName = oldName + "123456";
                }

                var sql = string.Format(alter_name_sql, oldName, newName);
                if (!m_oDba.ExecSql(ref sql, ps, "", false, 1, 0))
                {
                    SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                    return false;
                }

                // Both renames become permanent only if this commit succeeds. Otherwise EndTrans
                // in finally closes the transaction.
                return CommitTrans(ref blnOpened);
            }
            catch (Exception er)
            {
                SetErr("Error in IDBM.ModifySchemaName:" + er.Message, CESEnum_ErrType.Customed, "");
            }
            finally
            {
                EndTrans(blnOpened);
            }
            return false;
        }

        #endregion

        #endregion
    }
}
