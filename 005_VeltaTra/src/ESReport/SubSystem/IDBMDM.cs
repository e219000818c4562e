/*
 * Manages business databases as schemas on one server. Existence checks and listing read
 * SYSOBJECTS rows whose TYPE$ is SCH. Create and drop run schema DDL inside a transaction that
 * BeginTrans opens and EndTrans closes on every path. Backup and restore run the external dexp and
 * dimp tools. They find the tools through the manageTool argument or through the install directory
 * of a running server process. RestoreDB needs the backup file name to match a fixed pattern so it
 * can map the old schema onto the target, and it calls DropDB before importing. Several overrides
 * only throw or return fixed values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using NPOI.HPSF;
using System.Linq;
using ESBasic.Loggers;
using ESBasic.ObjectManagement;
using System.Diagnostics.Metrics;
using ESCrypto;
using static NPOI.HSSF.Util.HSSFColor;
using System.Net.NetworkInformation;
using System.Linq.Expressions;

using CLDBCommon;
using static CLBarCodeAndScan.EosResultStructures.EosGrabImageResult;
using ESBasic;
using HBPLogon20;

namespace ESReport.SubSystem
{
    /// <summary>
    /// Overrides of the base database-management class for this server. Errors are reported through
    /// ClearErr/SetErr, so callers read the error state when a method returns false.
    /// </summary>
    public class IDBMDM : IDBM20
    {
        public IDBMDM() : base()
        {
            Init_();
        }
        /// <summary>
        /// Empty override, so the constructor's call to Init_ adds nothing to base construction.
        /// </summary>
        protected override void Init_()
        {
        }

        #region =============== 系统数据库 ================

        #region M2 函数

        /// <summary>
        /// 检查master数据库是否存在。
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public override bool CheckMainDBExists(string db)
        {
            // Returns true for any name without querying the server.
            return true;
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
            // The error state is cleared first, so a false return with no error set means the
            // schema was not found, and a false return with an error set means the lookup failed.
            ClearErr();

            try
            {
                var ps = new cESParams();
                // The name to look up goes in condition 0 and the object type SCH in condition 1,
                // so only schema objects are matched.
                ps.SetText(0, "name", dbName, false, false, "=");
                ps.SetText(1, "TYPE$", "SCH", false, false, "=");
                var rs = m_oDba.SelectTable("SYSOBJECTS", "NAME", ps, "", "", "", false);
                // SelectTable reports failure through errNumber rather than by throwing, so this
                // check must come before rs is used.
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
                SetErr("Error in IDBMDM.CheckDbExists:" + er.Message, CESEnum_ErrType.Customed, "");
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
            //先删除目标库，再导入
            string logFileName = "restore_" + bkFileName.Replace(".dmp", ".log");

            // The log name is built from the backup name, e.g. "a.dmp" gives "restore_a.log".
            try
            {

                var pwd_ = st.pwd;
                // A pwdPlain of 0 marks the stored password as encrypted, so it is decrypted
                // before use. Any other value means it is used as stored.
                if (st.pwdPlain == 0)
                {
                    pwd_ = DBHelper.DecryptDbPwd_(st.pwd);
                }
                // Each double quote in the password becomes four, to fit the quoted user/password
                // field of the command line built below, e.g. a"b becomes a""""b.
                pwd_ = pwd_.Replace("\"", "\"\"\"\"");

                string oldSchemaString = "";
                // Extracts the schema name embedded in the backup file name. For
                // "ESDBBak_1_SALES_2.0.1.dmp" the group is "SALES". The lazy group still grows
                // past underscores when needed, e.g. "ESDBBak_1_A_B_2.0.1" yields "A_B".
                System.Text.RegularExpressions.Regex rx1 = new System.Text.RegularExpressions.Regex(@"ESDBBak_\d+_(.*?)_\d+\.\d+\.\d+");
                if (rx1.IsMatch(bkFileName))
                {
                    oldSchemaString = rx1.Matches(bkFileName)[0].Groups[1].Value;
                    // Builds the REMAP_SCHEMA value "OLD":"target", so objects exported from the
                    // old schema land in db.
                    oldSchemaString = string.Format(@"""{0}"":""{1}""", oldSchemaString, db
                        );
                }
                else
                {
                    // A name that does not match stops the restore before anything is dropped.
                    SetErr(ResourceExternal.LoadResString("40816", @"您选择的还原文件不正确，请检查。"), CESEnum_ErrType.Customed, "");
                    return false;
                }

                //查找dimp程序位置
                string sql_exe_string = manageTool;
                // A non-empty manageTool is used as the tool directory itself. Otherwise "bin" is
                // appended to the install root that GetEnvironmentVariable finds.
                if (string.IsNullOrEmpty(sql_exe_string))
                {
                    sql_exe_string = GetEnvironmentVariable();
                    if (string.IsNullOrEmpty(sql_exe_string))
                    {
                        SetErr("Not Found $DM_HOME", CESEnum_ErrType.Customed, "");
                        return false;
                    }
                    sql_exe_string = Path.Combine(sql_exe_string, "bin");
                }

                // The drop comes after the file name and tool path are validated, so failures in
                // those checks leave the existing schema in place.
                if (!DropDB(db))
                {
                    return false;
                }

                string output = "";
                // NOLOGFILE is N when withLog is true and Y otherwise. TABLE_EXISTS_ACTION=REPLACE
                // and the remap value come from the steps above.
                var argv = string.Format(@"""""""{0}""""""/""""""{1}""""""@{2}:{3} DIRECTORY=""{4}"" FILE=""{5}"" REMAP_SCHEMA=""{6}"" IGNORE=N COMPILE=Y INDEXFIRST=N TABLE_FIRST=Y COMMIT_ROWS=5000 FAST_LOAD=N TABLE_EXISTS_ACTION=REPLACE LOG=""{7}"" LOG_WRITE=N DUMMY=Y NOLOGFILE={8}",
                     st.uid, pwd_, st.dbServer, st.dbPort, bkPath, bkFileName, oldSchemaString, logFileName, withLog ? "N" : "Y");

                //执行导入程序
                Pubfunc.runCmd(Path.Combine( sql_exe_string, "dimp"), argv, ref output, true);
                // Success is judged only from the captured tool output: either DmResultChecker
                // accepts it or it contains the tool's fixed success message.
                if (DmResultChecker.IsImportSuccess(output) || output.Contains("成功终止导入, 没有出现警告"))
                {
                    return true;
                }
                else
                {
                    // The failure message appends the expected log path, combined from bkPath and
                    // logFileName.
                    SetErr(ResourceExternal.LoadResString("40817", @"还原失败，详细请查看备份目录下的日志。") + Pubfunc.FileSpec(bkPath, logFileName), CESEnum_ErrType.Customed, "");
                    return false;
                }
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
        /// Returns true when case_sensitive() yields 0 or when no row comes back. It returns false
        /// on an exception.
        /// </summary>
        public override bool CheckCaseSensitive()
        {
            ClearErr();
            bool blnOpened = false;

            try
            {
                // BeginTrans reports through blnOpened whether it opened a transaction, and the
                // finally block passes that flag to EndTrans, so the early returns inside try
                // still close it.
                BeginTrans(ref blnOpened);

                cESParams ps = new cESParams();
                var sSql_ = "select case_sensitive()";
                var rs = m_oDba.ExecQuery(sSql_, ps, "", 0, 0, 0);

                if (!rs.eof)
                    return rs.get_fieldsInt(0) == 0;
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
            // "if exists" makes dropping a missing schema succeed, and "cascade" removes the
            // objects inside the schema along with it.
            ClearErr();
            bool blnOpened = false;
            try
            {
                BeginTrans(ref blnOpened);
                cESParams ps = new cESParams();
                var sql = string.Format($"drop schema if exists {dbName} cascade ");
                // On failure the server's error text and number are copied into this object's
                // error state, and EndTrans in finally closes the transaction without a commit.
                if (!m_oDba.ExecSql(ref sql, ps, "", false, 1))
                {
                    SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                    return false;
                }

                // The result is whatever CommitTrans reports, so a failed commit also returns
                // false.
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
            // Without "if not exists", creating a schema that already exists fails and returns
            // false. dbPath is not used.
            ClearErr();
            bool blnOpened = false;

            try
            {
                BeginTrans(ref blnOpened);

                cESParams ps = new cESParams();
                var sql = string.Format("create schema {0}", db);
                if (!m_oDba.ExecSql(ref sql, ps, "", false, 1))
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
            // The log name follows the same rule as RestoreDB, e.g. "a.dmp" gives "backup_a.log".
            string logFileName = "backup_" + bkFileName.Replace(".dmp", ".log");

            try
            {
                var pwd_ = st.pwd;
                if (st.pwdPlain == 0)
                {
                    pwd_ = DBHelper.DecryptDbPwd_(st.pwd);
                }
                pwd_ = pwd_.Replace("\"", "\"\"\"\"");

                //查找dexp程序位置
                string backup_exe_string = manageTool;
                // The tool lookup matches RestoreDB: an explicit manageTool directory, or the
                // found install root plus "bin".
                if (string.IsNullOrEmpty(backup_exe_string))
                {
                    backup_exe_string = GetEnvironmentVariable();
                    if (string.IsNullOrEmpty(backup_exe_string))
                    {
                        SetErr("Not Found $DM_HOME", CESEnum_ErrType.Customed, "");
                        return false;
                    }
                    backup_exe_string = Path.Combine(backup_exe_string, "bin");
                }
                string strOutput = "";
                // SCHEMAS limits the export to db. The password goes through the same quote
                // expansion as in RestoreDB.
                var argv = string.Format(@"""""""{0}""""""/""""""{1}""""""@{2}:{3} DIRECTORY=""{4}"" FILE=""{5}"" SCHEMAS=""{6}"" TABLESPACE=N DROP=N LOG=""{7}"" LOG_WRITE=N DUMMY=Y NOLOGFILE={8}",
                    st.uid, pwd_, st.dbServer, st.dbPort, bkPath, bkFileName, db, logFileName, withLog ? "N" : "Y");
                //执行导出程序
                Pubfunc.runCmd(Path.Combine(backup_exe_string, "dexp"), argv, ref strOutput, true);

                // As in RestoreDB, success depends only on the text that runCmd places in
                // strOutput.
                if (strOutput.Contains("成功终止导出, 没有出现警告") || DmResultChecker.IsExportSuccess(strOutput))
                {
                    return true;
                }
                else
                {
                    SetErr(ResourceExternal.LoadResString("40818", @"备份失败，详细请查看备份目录下的日志。") + Pubfunc.FileSpec(bkPath, logFileName), CESEnum_ErrType.Customed, "");
                    return false;
                }
            }
            catch (Exception er)
            {
                SetErr("Error in IDBM.BackupDB:" + er.Message, CESEnum_ErrType.Customed, "");
            }
            return false;

        }

        #endregion

        #region 服务器链接。


        /// <summary>
        /// Linked servers are not supported here; this method and the two below throw.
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
            // dbInfos is reset first, so earlier contents are not kept even when the query fails.
            dbInfos = "";

            try
            {
                // iCond keeps the condition indexes consecutive. With exceptSysDB and exceptDBs
                // "A,B", indexes 0–3 exclude the four system schemas, 4 and 5 exclude A and B, and
                // 6 restricts to type SCH.
                int iCond = 0;

                cESParams ps = new cESParams();
                if (exceptSysDB)
                {
                    ps.SetText(iCond, "name", "SYS", false, false, "<>");
                    iCond++;
                    ps.SetText(iCond, "name", "SYSAUDITOR", false, false, "<>");
                    iCond++;
                    ps.SetText(iCond, "name", "SYSDBA", false, false, "<>");
                    iCond++;
                    ps.SetText(iCond, "name", "SYSSSO", false, false, "<>");
                    iCond++;
                }
                if (!string.IsNullOrEmpty(exceptDBs))
                {
                    // Entries are split on commas without trimming, so " B" is compared with its
                    // leading space.
                    foreach (string _name in exceptDBs.Split(','))
                    {
                        ps.SetText(iCond, "name", _name, false, false, "<>");
                        iCond++;
                    }
                }
                ps.SetText(iCond, "type$", "SCH", false, false, "=");
                iCond++;

                var rs = m_oDba.SelectTable("sysobjects", "name", ps, "", "", "", false);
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
        /// 判断是否为Windows上DM。
        /// </summary>
        /// <returns></returns>
        public override bool DBOnWindows(bool checkIsOdbc = false)
        {
            throw new Exception("未实现");
        }


        /// <summary>
        /// 获取系统变量路径
        /// </summary>
        /// <returns></returns>
        private string GetEnvironmentVariable()
        {
            // Reads no environment variable. It scans running processes whose lowercased name
            // contains "dmservice" or "dmserver" and returns the first install root found.
            // Example: an executable at C:\x\bin\dmserver.exe gives installDir C:\x\bin, the check
            // on C:\x\bin\..\bin passes, and C:\x is returned.
            foreach (var p in Process.GetProcesses())
            {
                // Reading MainModule can throw for processes that cannot be accessed or have
                // exited. The catch skips only that process and the scan continues.
                try
                {
                    // 检查通过名称过滤进程
                    if((p.ProcessName.ToLower().Contains("dmservice") || p.ProcessName.ToLower().Contains("dmserver")))
                    {
                        // 获取进程的可执行文件路径
                        string execPath = p.MainModule?.FileName;
                        if (!string.IsNullOrEmpty(execPath))
                        {
                            // 解析安装目录
                            string installDir = Path.GetDirectoryName(execPath);
                            if(Directory.Exists(installDir) && Directory.Exists(Path.Combine(installDir, "..", "bin")))
                            {
                                return Path.GetFullPath(Path.Combine(installDir, ".."));
                            }
                        }
                    }
                }
                catch { 
                    // 忽略无权限或已退出的进程
                }
            }

            // An empty string tells the callers that no install root was found.
            return "";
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
            throw new Exception("未实现");
        }

        #endregion

        #endregion

    }
}
