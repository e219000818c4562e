/*
 * Carries out schema-level database operations through m_oDba, where each "database" is a schema
 * that appears in SYSOBJECTS with TYPE$ = SCH. Create and drop validate the name with
 * IsValidSchemaName, run DDL inside a transaction opened by BeginTrans, and always reach EndTrans
 * in finally. Backup and restore run the external dexp and dimp tools. The folder holding them
 * comes from the manageTool argument or from the folder of a running server process. Success is
 * judged from the tools' console output. Methods that can fail report it by returning false after
 * SetErr instead of throwing.
 */
using CLDBCommon;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace createdb20
{
    public class IDBMDM : IDBM20
    {
        public IDBMDM() { Init_(); }

        protected override void Init_()
        {

        }
        protected override void GetBO_()
        {
            throw new NotImplementedException();
        }

        protected override void SetBO_()
        {
            throw new NotImplementedException();
        }

        public override bool CreateMainDB(string db)
        {
            throw new NotImplementedException();
        }

        public override bool DropMainDB(string db)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns true for any name without querying the database.
        /// </summary>
        public override bool CheckMainDBExists(string db)
        {

            return true;

        }

        /// <summary>
        /// Matches only SYSOBJECTS rows whose name equals dbName and whose TYPE$ is SCH, so another
        /// object type with the same name does not count. A false result means either no such
        /// schema or a query failure; only the error state set by SetErr tells the two apart.
        /// </summary>
        public override bool CheckDbExists(string dbName)
        {
            ClearErr();
            try
            {
                CLDBCommon.cESParams fdsParams = new CLDBCommon.cESParams();
                fdsParams.SetText(0, "name", dbName, false, false, "=");
                fdsParams.SetText(1, "TYPE$", "SCH", false, false, "=");
                IESRecordset rdset = m_oDba.SelectTable("SYSOBJECTS", "NAME", fdsParams, "", "", "");
                if (m_oDba.errNumber != 0)
                {
                    SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                    return false;
                }
                if (rdset.rowCount == 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in IDBMDM.CheckDbExists:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// Drops schema db, then runs dimp with REMAP_SCHEMA, which maps the schema name taken from
        /// the file name onto db. The file name is checked and the tool folder resolved before
        /// DropDB, so a bad file name or a missing tool leaves the existing schema in place. Any
        /// failure after the drop leaves db removed.
        /// </summary>
        public override bool RestoreDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool, bool withLog = true)
        {
            // For bkFileName "x.dmp" the log is "restore_x.log"; a name without ".dmp" only gets
            // the prefix.
            string logFileName = "restore_" + bkFileName.Replace(".dmp", ".log");
            try
            {
                string ordb = st.pwd;
                // When pwdPlain is 0, st.pwd is decrypted before it is placed on the command line.
                if (st.pwdPlain == 0)
                    ordb = DBHelper.DecryptDbPwd_(st.pwd, false);

                // Each double quote in the password becomes four, to fit inside the tripled quotes
                // that wrap the password in commandText.
                ordb = ordb.Replace("\"", "\"\"\"\"");

                string remp = "";
                //正则表达式，匹配数据在源数据库的实际存储名称
                Regex r = new Regex(@"ESDBBak_\d+_(.*?)_\d+\.\d+\.\d+");
                // The lazy group stops at the first "_n.n.n" run it can reach. For
                // "ESDBBak_12_A_B_1.2.3.dmp" the group is "A_B", because "_B" is not followed by
                // digits and dots. remp then becomes "A_B":"db", each name in double quotes.
                if (r.IsMatch(bkFileName))
                {
                    remp = r.Matches(bkFileName)[0].Groups[1].Value;
                    remp = string.Format("\"{0}\":\"{1}\"", remp, db);
                }
                else
                {
                    SetErr(ResourceExternal.LoadResString("40816", "您选择的还原文件不正确，请检查。"), CESEnum_ErrType.Customed);
                    return false;
                }

                // A non-empty manageTool is used directly as the folder containing the tools; only
                // the discovered server home gets "bin" appended.
                string vsDmHome = manageTool;
                if (string.IsNullOrEmpty(vsDmHome))
                {

                    vsDmHome = GetEnvironmentVariable();
                    if (string.IsNullOrEmpty(vsDmHome))
                    {
                        SetErr("Not Found $DM_HOME", CESEnum_ErrType.Customed);
                        return false;
                    }
                    vsDmHome = Path.Combine(vsDmHome, "bin");
                }
                // DropDB also rejects names that fail IsValidSchemaName, which ends the restore
                // before dimp runs.
                if (!DropDB(db)) { return false; }

                string stdOut = "";
                // NOLOGFILE is N when withLog is true and Y otherwise; LOG names the file in
                // bkPath that the failure message points to.
                string commandText = string.Format("\"\"\"{0}\"\"\"/\"\"\"{1}\"\"\"@{2}:{3} DIRECTORY=\"{4}\" FILE=\"{5}\" REMAP_SCHEMA=\"{6}\" IGNORE=N COMPILE=Y INDEXFIRST=N TABLE_FIRST=Y COMMIT_ROWS=5000 FAST_LOAD=N TABLE_EXISTS_ACTION=REPLACE LOG=\"{7}\" LOG_WRITE=N DUMMY=Y NOLOGFILE={8}",
                                                     st.uid, ordb, st.dbServer, st.dbPort, bkPath, bkFileName, remp, logFileName, withLog ? "N" : "Y");

                // The success check below reads only the text returned in stdOut, not an exit
                // code.
                Pubfunc.runCmd(Path.Combine(vsDmHome, "dimp"), commandText, ref stdOut, true);
                //可导入中存在错误，0，或者导入成功，都可以认为没有异常
                if (DmResultChecker.IsImportSuccess(stdOut) ||
                    stdOut.Contains("成功终止导入, 没有出现警告"))
                {

                    return true;
                }
                else
                {
                    SetErr(ResourceExternal.LoadResString("40817", "还原失败，详细请查看备份目录下的日志。" + Pubfunc.FileSpec(bkPath, logFileName)), CESEnum_ErrType.Customed);
                    return false;
                }
            }
            catch (Exception ex)
            {
                SetErr("Error in IDBM.RestoreDB:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
            }
        }

        public override void ShrinkDataBase(string dbName)
        {
            throw new Exception("未实现");
        }

        public override bool EmptystrIsNull()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs "select case_sensitive()" and returns whether its first column is 0. An empty
        /// result returns true. Any exception returns false with the error set.
        /// </summary>
        public override bool CheckCaseSensitive()
        {
            ClearErr();
            bool isBegin = false;
            try
            {
                // BeginTrans sets isBegin through ref; finally passes that flag to EndTrans, so
                // the early return inside try still closes what was opened here.
                BeginTrans(ref isBegin);
                cESParams fdsNullObj = new cESParams();
                string sql = "select case_sensitive()";
                IESRecordset rdest = m_oDba.ExecQuery(sql, fdsNullObj);
                if (!rdest.eof)
                {
                    return rdest.get_fieldsInt(0) == 0;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in IDBM.CheckCaseSensitive:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(isBegin);
            }
        }

        /// <summary>
        /// Removes schema dbName together with its objects; "if exists" lets a missing schema count
        /// as success. On an ExecSql failure, the database error text and number are copied into
        /// this object's error state and nothing is committed.
        /// </summary>
        public override bool DropDB(string dbName)
        {
            ClearErr();
            bool isBegin = false;
            try
            {
                if (!IsValidSchemaName(dbName))
                {
                    SetErr("Error in IDBM.DropDB:invalid schema name", CESEnum_ErrType.Customed);
                    return false;
                }
                BeginTrans(ref isBegin);
                cESParams fdsNullObj = new cESParams();
                // dbName is concatenated into the statement, so the IsValidSchemaName check above
                // must stay before this line.
                string sql = "drop schema if exists " + dbName + " cascade ";
                bool nSucc = m_oDba.ExecSql(ref sql, fdsNullObj, "", false);
                if (!nSucc)
                {
                    SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                    return false;
                }
                // The result is CommitTrans's. It takes isBegin by ref, so EndTrans in finally
                // sees the updated flag.
                return CommitTrans(ref isBegin);
            }
            catch (Exception ex)
            {
                SetErr("Error in IDBM.DropDB:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(isBegin);
            }
        }

        /// <summary>
        /// Follows the same validate, execute, commit order as DropDB; the name is concatenated
        /// into "create schema", which is why the check comes first.
        /// </summary>
        public override bool CreateDB(string db, string dbPath)
        {
            ClearErr();
            bool isBegin = false;
            try
            {
                if (!IsValidSchemaName(db))
                {
                    SetErr("Error in IDBM.CreateDB:invalid schema name", CESEnum_ErrType.Customed);
                    return false;
                }
                BeginTrans(ref isBegin);
                cESParams fdsNullObj = new cESParams();
                string sql = "create schema " + db;
                bool nSucc = m_oDba.ExecSql(ref sql, fdsNullObj, "", false);
                if (!nSucc)
                {
                    SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                    return false;
                }
                return CommitTrans(ref isBegin);
            }
            catch (Exception ex)
            {
                SetErr("Error in IDBM.CreateDB:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(isBegin);
            }
        }

        /// <summary>
        /// Accepts one or more word characters, $ or #, so spaces, quotes, dots and semicolons are
        /// rejected, and null or "" returns false. For example, "SALES_01" passes while "a b" and
        /// "x;y" fail. In .NET, \w also matches non-ASCII letters and digits.
        /// </summary>
        private static bool IsValidSchemaName(string name)
        {
            return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, @"^[\w$#]+$");
        }

        /// <summary>
        /// Exports schema db with dexp into bkPath/bkFileName, resolving the password and tool
        /// folder the same way as RestoreDB but without changing the database first. Success is
        /// either the tool's no-warning completion text or DmResultChecker.IsExportSuccess on the
        /// same output.
        /// </summary>
        public override bool BackupDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool, bool withLog = true)
        {
            // "x.dmp" gives the log name "backup_x.log".
            string logFileName = "backup_" + bkFileName.Replace(".dmp", ".log");
            try
            {
                string ordb = st.pwd;
                if (st.pwdPlain == 0)
                    ordb = DBHelper.DecryptDbPwd_(st.pwd, false);

                ordb = ordb.Replace("\"", "\"\"\"\"");
                string vsDmHome = manageTool;
                if (string.IsNullOrEmpty(vsDmHome))
                {
                    vsDmHome = GetEnvironmentVariable();
                    if (string.IsNullOrEmpty(vsDmHome))
                    {
                        SetErr("Not Found $DM_HOME", CESEnum_ErrType.Customed);
                        return false;
                    }
                    vsDmHome = Path.Combine(vsDmHome, "bin");
                }

                String stdOut = "";
                string commandText = string.Format("\"\"\"{0}\"\"\"/\"\"\"{1}\"\"\"@{2}:{3} DIRECTORY=\"{4}\" FILE=\"{5}\" SCHEMAS=\"{6}\" TABLESPACE=N DROP=N LOG=\"{7}\" LOG_WRITE=N DUMMY=Y NOLOGFILE={8}",
                                                     st.uid, ordb, st.dbServer, st.dbPort, bkPath, bkFileName, db, logFileName, withLog ? "N" : "Y");

                Pubfunc.runCmd(Path.Combine(vsDmHome, "dexp"), commandText, ref stdOut, true);
                if (stdOut.Contains("成功终止导出, 没有出现警告") ||
                    DmResultChecker.IsExportSuccess(stdOut))
                {
                    return true;
                }
                else
                {
                    // The log's full path is appended after the loaded message so the user can
                    // find dexp's log.
                    SetErr(ResourceExternal.LoadResString("40818", "备份失败，详细请查看备份目录下的日志。") + Pubfunc.FileSpec(bkPath, logFileName), CESEnum_ErrType.Customed);
                    return false;
                }
            }
            catch (Exception ex)
            {
                SetErr("Error in IDBM.BackupDB:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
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
        /// <summary>
        /// Returns a fixed 90 whatever dbName is.
        /// </summary>
        public override int GetDbCompatibilityLevel(string dbName)
        {
            return 90;
        }

        public override bool GetVersion(ref string vers, ref long ver)
        {
            throw new Exception("未实现");
        }
        /// <summary>
        /// Forwards to the five-argument overload, passing ";" as the extra argument.
        /// </summary>
        public override void ExecScriptFile(string dbName, string scriptFile, string uid, string pwd)
        {
            ExecScriptFile(dbName, scriptFile, uid, pwd, ";");
        }

        /// <summary>
        /// Collects schema names from sysobjects with type$ = SCH. When exceptSysDB is true it
        /// leaves out the four listed system schemas, and it also leaves out each name in the
        /// comma-separated exceptDBs. dbInfos is cleared first, so a query error returns false with
        /// it empty.
        /// </summary>
        public override bool GetDBList(ref string dbInfos, string exceptDBs = "", bool exceptSysDB = true)
        {
            ClearErr();
            dbInfos = "";
            try
            {
                // i numbers the filter slots in order, and the type$ filter takes the last index.
                // With exceptSysDB and exceptDBs "A,B", slots 0-3 are the system names, 4-5 are A
                // and B, and 6 is type$.
                int i = 0;
                cESParams fdsParams = new CLDBCommon.cESParams();
                if (exceptSysDB)
                {
                    fdsParams.SetText(i++, "name", "SYS", false, false, "<>");
                    fdsParams.SetText(i++, "name", "SYSAUDITOR", false, false, "<>");
                    fdsParams.SetText(i++, "name", "SYSDBA", false, false, "<>");
                    fdsParams.SetText(i++, "name", "SYSSSO", false, false, "<>");
                }
                if (!string.IsNullOrEmpty(exceptDBs))
                {
                    // The pieces are not trimmed, so "A, B" excludes " B" with its leading space.
                    string[] dbNameArray = exceptDBs.Split(',');
                    foreach (string exceptDB in dbNameArray)
                    {
                        fdsParams.SetText(i++, "name", exceptDB, false, false, "<>");
                    }
                }
                fdsParams.SetText(i, "type$", "SCH", false, false, "="); i++;
                IESRecordset dbList = m_oDba.SelectTable("sysobjects", "name", fdsParams, "", "", "");
                if (m_oDba.errNumber != 0)
                {
                    SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                    return false;
                }
                while (!dbList.eof)
                {
                    // Each name is passed to f_appItemToList with a trailing "|" and "," as the
                    // separator.
                    Pubfunc.f_appItemToList(dbList.get_fieldsText(0) + "|", ref dbInfos, ",", false);
                    dbList.MoveNext();
                }

                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in IDBM.GetDBList:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        public override bool DBOnWindows(bool checkIsOdbc = false)
        {
            throw new Exception("未实现");
        }

        /// <summary>
        /// Finds a server home by scanning running processes whose lower-cased name contains
        /// "dmservice" or "dmserver"; no environment variable is read. The first match whose
        /// executable folder has a sibling "bin" wins, and its parent folder's full path is
        /// returned. If nothing matches, it returns "".
        /// </summary>
        private string GetEnvironmentVariable()
        {
            Process[] processlist = Process.GetProcesses();
            foreach (Process theprocess in processlist)
            {
                // Reading ProcessName or MainModule can throw for processes this one cannot
                // inspect; the empty catch skips such a process and moves to the next.
                try
                {
                    if (theprocess.ProcessName.ToLower().Contains("dmservice") || theprocess.ProcessName.ToLower().Contains("dmserver"))
                    {
                        var processFileName = theprocess.MainModule?.FileName;
                        if (!string.IsNullOrEmpty(processFileName))
                        {
                            var serviceRoot = Path.GetDirectoryName(processFileName);
                            if (Directory.Exists(serviceRoot) && Directory.Exists(Path.Combine(serviceRoot, "..", "bin")))
                            {
                                // An executable in "/opt/x/bin" gives serviceRoot "/opt/x/bin",
                                // passes the "/opt/x/bin/../bin" check, and returns "/opt/x".
                                return Path.GetFullPath(Path.Combine(serviceRoot, ".."));
                            }
                        }
                    }
                }
                catch { }
            }
            return "";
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
}
