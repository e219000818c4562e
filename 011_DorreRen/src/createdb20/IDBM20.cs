/*
 * Defines the abstract database-management contract that each DBMS-specific manager fills in,
 * along with a few shared helpers and a factory. IDBMFactory.CreateIDBM picks an implementation
 * from the DBMS type and connects it with the given connection state before handing it back. The
 * shared ExecScriptFile overload reads a SQL script line by line and drops comment lines. It
 * gathers statement text until it reaches a line equal to the split token, then runs and commits
 * each batch on a separate accessor opened for the target database. Failed batches do not stop the
 * script; their messages are collected and thrown together once the whole file has been processed.
 */
using System.Reflection.Metadata;
using System;
using System.IO;
using System.Linq;
using System.Text;
using static CLDBCommon.dba;
using CLDBCommon;
using static CLDBCommon.CLDBCommon;
using System.Security.Policy;

namespace createdb20
{
    /// <summary>
    /// Base for the per-DBMS managers. The derived class shown here reports most failures of its
    /// bool-returning operations through ClearErr/SetErr and a false result, while several
    /// unsupported members throw instead.
    /// </summary>
    public abstract class IDBM20 : BOSet
    {
        /// <summary>
        /// Init_ is virtual, so this call runs the most-derived override before the derived
        /// constructor's own body executes.
        /// </summary>
        public IDBM20() { Init_(); }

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

        /// <summary>
        /// 检查数据库是否存在
        /// </summary>
        /// <param name="dbName">数据库名</param>
        /// <returns>存在：true；不存在：false</returns>
        public abstract bool CheckDbExists(string dbName);

        public bool ExistsNullDB(string db)
        {

            return DBHelper.ExistsNullDB(m_oDba, db);

        }
        /// <summary>
        /// Runs a whole SQL script against dbName with the given credentials. It returns normally
        /// only if every batch succeeded and the file could be read; otherwise it throws one
        /// exception whose message lists every failure, each on its own line.
        /// </summary>
        protected void ExecScriptFile(string dbName, string scriptFile, string uid, string pwd, string splitToken)
        {
            ClearErr();
            FileStream fileStream = null;
            StreamReader streamReader = null;
            // Collects every failure message, separated by newlines; if it is non-empty at the
            // end, the method throws.
            String errMsg = "";
            try
            {

                // A missing file goes to the outer catch, which records it; the final check then
                // throws it.
                if (!File.Exists(scriptFile))
                {
                    throw new Exception(ResourceExternal.ErrMsg(40813, scriptFile));
                }

                // The connection state is retargeted to the script's database and credentials.
                // pwdPlain = 1 marks pwd as plain text, whereas IDBMDM decrypts the password when
                // this flag is 0.
                CESTypeConnState state = m_oConnState;
                state.db = dbName;
                state.uid = uid;
                state.pwd = pwd;
                state.pwdPlain = 1;
                // Statements run through this accessor rather than m_oDba, so they execute in
                // dbName under uid/pwd.
                IDBAccessor dba = DBHelper.CreateDba(state);
                bool bIncomment = false;
                string lineStr;
                string vsSql = "";
                fileStream = new FileStream(scriptFile, FileMode.Open);
                // The file is decoded with Encoding.Default, so the script's encoding must match
                // that runtime default.
                streamReader = new StreamReader(fileStream, Encoding.Default);
                while (!streamReader.EndOfStream)
                {
                    // Trimming makes indentation irrelevant and lets a separator line with
                    // surrounding spaces still match splitToken.
                    lineStr = streamReader.ReadLine().Trim();//按行读sql脚本
                    if (string.IsNullOrEmpty(lineStr))
                    {
                        continue;
                    }
                    // Only whole lines starting with -- are dropped; a -- comment after SQL on the
                    // same line stays in the statement text.
                    if (lineStr.StartsWith("--"))
                    {
                        continue;
                    }
                    else if (lineStr.StartsWith("/*") && lineStr.EndsWith("*/"))
                    {
                        // A comment opened and closed on the same line is dropped.
                        continue;
                    }
                    else if (lineStr.StartsWith("/*"))
                    {
                        // The opening line of a block comment falls through to the bIncomment
                        // check below, which skips it.
                        bIncomment = true;
                    }
                    else if (bIncomment && lineStr.EndsWith("*/"))
                    {
                        // The closing line of a block comment is skipped as well, and normal
                        // reading resumes on the next line.
                        bIncomment = false;
                        continue;
                    }
                    if (bIncomment)
                    {
                        continue;
                    }

                    // The line is lowercased before the comparison, so splitToken must be
                    // lowercase to ever match. With ";", only a line holding ";" alone ends a
                    // batch; "select 1;" is simply added to the current batch.
                    if (lineStr.ToLower().Trim() == splitToken)
                    {//若当前行为分割标识
                        // Consecutive separators give an empty batch, which is not sent.
                        if (!string.IsNullOrEmpty(vsSql.Trim()))
                        {
                            // Counts attempts for this batch and drives the timeout back-off
                            // below.
                            int iExecSqlfailAdd = 0;
                            while (true)
                            {
                                try { //执行之前的sql语句
                                    iExecSqlfailAdd++;
                                    dba.ExecSql(ref vsSql);
                                    dba.CommitTrans();
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    // Only messages containing ",timeout expired" are retried,
                                    // with a wait of 1 s, 2 s, … 20 s after attempts 1 to 20 (210
                                    // s in total). A 21st timeout, or any other error, is recorded
                                    // at once.
                                    if (ex.Message.Contains(",timeout expired"))
                                    {
                                        if (iExecSqlfailAdd <= 20)
                                        {
                                            System.Threading.Thread.Sleep(1000 * iExecSqlfailAdd);
                                            continue;
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(errMsg))
                                    {
                                        errMsg += Environment.NewLine;
                                    }
                                    // The failing SQL is appended to the message and the loop
                                    // leaves this batch, so later batches in the script still run.
                                    errMsg += ResourceExternal.ErrMsg(40812, scriptFile, ex.Message) + " -- " + vsSql;
                                    break;
                                }
                            }
                            // Resets the buffer so the next batch starts empty, whether this one
                            // succeeded or failed.
                            vsSql = "";
                        }

                    }
                    else
                    {
                        if (string.IsNullOrEmpty(lineStr))
                        {
                            vsSql += Environment.NewLine + lineStr;
                        }
                        else
                        {
                            vsSql += Environment.NewLine + lineStr;
                        }

                    }
                }
                // Sends the text after the last separator, or the whole script if it has no
                // separator, using the same retry and error rules.
                if (!string.IsNullOrEmpty(vsSql.Trim()))
                {//执行掉之前的sql语句
                    int iExecSqlfailAdd = 0;
                    while (true)
                    {
                        try
                        {
                            iExecSqlfailAdd++;
                            dba.ExecSql(ref vsSql);
                            dba.CommitTrans();
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message.Contains(",timeout expired"))
                            {
                                if (iExecSqlfailAdd <= 20)
                                {
                                    System.Threading.Thread.Sleep(1000 * iExecSqlfailAdd);
                                    continue;
                                }
                            }
                            if (!string.IsNullOrEmpty(errMsg))
                            {
                                errMsg += Environment.NewLine;
                            }
                            errMsg += ResourceExternal.ErrMsg(40812, scriptFile, ex.Message) + " -- " + vsSql;
                            break;
                        }
                    }

                    vsSql = "";
                }
            }
            catch (Exception ex)
            {
                // Reached for a missing file, open or read failures and accessor errors. Batches
                // already committed stay committed, and this message carries no SQL text.
                if (!string.IsNullOrEmpty(errMsg))
                {
                    errMsg += Environment.NewLine;
                }
                errMsg += ResourceExternal.ErrMsg(40812, scriptFile, ex.Message);
            }
            finally
            {
                // Closes the reader and then the stream on every exit path, so the file is
                // released before any error is thrown.
                if (streamReader != null)
                {
                    streamReader.Close();
                    streamReader = null;
                }
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream = null;
                }
            }
            // Thrown only after the finally block, so the script file is never left open.
            if (!String.IsNullOrEmpty(errMsg))
            {
                throw new Exception(errMsg);
            }
        }

        public abstract bool RestoreDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool, bool withLog = true);

        public abstract void ShrinkDataBase(string dbName);

        public abstract bool DropDB(string dbName);
        public abstract bool CreateDB(string db, string dbPath);

        /// <summary>
        /// Returns true for the ODBC, Excel, Access and Text source types and false for any other
        /// value.
        /// </summary>
        public bool FdsIsODBC(CLDBCommon.DBMSTypes dbmsType)
        {
            if (dbmsType == CLDBCommon.DBMSTypes.ODBC || dbmsType == CLDBCommon.DBMSTypes.Excel || dbmsType == CLDBCommon.DBMSTypes.Access || dbmsType == CLDBCommon.DBMSTypes.Text)
            {
                return true;
            }

            return false;
        }
        public abstract bool BackupDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool, bool withLog = true);
        public abstract bool CheckLinkSvrExists(string name, ref CLDBCommon.DBMSTypes dbmsType, ref string dataSrc, ref int port, ref string catalog);

        public abstract bool RemoveLinkSvr(string name);
        public abstract bool AddLinkSrv(string name, CLDBCommon.DBMSTypes dbmsType, string dataSrc, int port = 0, string db = "", string uid = "", string pwd = "");


        public abstract int GetDbCompatibilityLevel(string dbName);
        public abstract bool GetVersion(ref string vers, ref long ver);

        /// <summary>
        /// Derived classes supply the split token; IDBMDM passes ";".
        /// </summary>
        public abstract void ExecScriptFile(string dbName, string scriptFile, string uid, string pwd);

        public abstract bool GetDBList(ref String dbInfos, string exceptDBs = "", bool exceptSysDB = true);

        #region 常规用户数据库操作方法

        /// <summary>
        /// 检查常规用户主数据库是否存在
        /// </summary>
        /// <param name="db">常规用户数据库名</param>
        /// <returns>存在：ture；不存在：false</returns>
        public abstract bool CheckMainDBExists(string db);

        /// <summary>
        /// 创建常规用户主数据库
        /// </summary>
        /// <param name="db">常规用户主数据库名</param>
        public abstract bool CreateMainDB(string db);

        /// <summary>
        /// 删除常规用户主数据库（检查数据库存在，断开所有已建立的连接，删除数据库）
        /// </summary>
        /// <param name="db">常规用户主数据库名</param>
        public abstract bool DropMainDB(string db);
        #endregion

        #region 数据库创建工具中新增接口
        /// <summary>
        /// 数据库兼容模式是否支持""等于null 若不支持数据源里传过来的为null的值就需要特殊处理
        /// </summary>
        /// <returns>是否支持的标记</returns>
        public abstract bool EmptystrIsNull();

        /// <summary>
        /// 判断数据库是否支持大小写敏感
        /// </summary>
        /// <returns>是否敏感标记</returns>
        public abstract bool CheckCaseSensitive();

        public abstract bool DBOnWindows(bool checkIsOdbc = false);

        /// <summary>
        /// 获取当前数据库兼容类型
        /// </summary>
        /// <returns>兼容类型</returns>
        public abstract CesEnum_DBCompatibilityMode GetDBCompMode();
        #endregion

        public abstract bool ModifySchemaName(string oldName, string newName);
    }

    public class IDBMFactory
    {
        /// <summary>
        /// Builds the manager for SQLServer, KINGBASE, DM or OG and calls Connect(st) on it before
        /// returning.
        /// </summary>
        public static IDBM20 CreateIDBM(CLDBCommon.DBMSTypes dBMSTypes, CESTypeConnState st)
        {
            if (dBMSTypes == CLDBCommon.DBMSTypes.SQLServer)
            {
                IDBMSqlServer iDBM = new IDBMSqlServer();
                iDBM.Connect(st);
                return iDBM;
            }
            if (dBMSTypes == CLDBCommon.DBMSTypes.KINGBASE)
            {
                IDBMKingbaseES iDBMKingbaseES = new IDBMKingbaseES();
                iDBMKingbaseES.Connect(st);
                return iDBMKingbaseES;
            }
            if (dBMSTypes == CLDBCommon.DBMSTypes.DM)
            {
                IDBMDM iDBMDM = new IDBMDM();
                iDBMDM.Connect(st);
                return iDBMDM;
            }
            if (dBMSTypes == CLDBCommon.DBMSTypes.OG)
            {
                IDBMOpenGauss iDBMOpenGauss = new IDBMOpenGauss();
                iDBMOpenGauss.Connect(st);
                return iDBMOpenGauss;
            }
            // Any other type gets a new IDBMSqlServer on which Connect has not been called.
            return new IDBMSqlServer();
        }
    }

}
