/*
 * Base class for per-DBMS database management. Derived types implement create, drop, backup,
 * restore, linked-server and metadata operations, while this class supplies shared script
 * execution and a check-and-repair workflow. ExecScriptFile parses a SQL script into batches and
 * runs each one on a new accessor built from m_oConnState, with the target database swapped in.
 * DBCheck builds a DataTable of check results covering system indexes, field-name delimiters, the
 * system view and custom views. DBRepair reads that same table back, sends each abnormal row to a
 * private _DBRepair_ routine and writes the outcome into the last column, so both methods depend
 * on the column layout 0 type, 1 state, 2 object name, 5 repair result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Threading;

using CLDBCommon;

public abstract partial class IDBM20 : BOSet
{
	
	
	/// <summary>
	/// Init_ is virtual, so this call runs the most-derived override before any derived constructor
	/// body executes; the override here does nothing.
	/// </summary>
	public IDBM20() : base()
	{
		Init_();
	}
	
	#region Inherited methods

	protected override void Init_()
	{
		
	}

	protected override void GetBO_()
	{
	}

	protected override void SetBO_()
	{
	}
	#endregion

	#region Abstract methods
	
	/// <summary>
	/// The subclasses that IDBMFactory returns supply these per DBMS, and callers reach them only
	/// through IDBM20.
	/// </summary>
	public abstract bool CheckDbExists(string dbName);
	
	public abstract bool RestoreDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool, bool withLog=true);
	
	public abstract void ShrinkDataBase(string dbName);

	public abstract bool DropDB(string dbName);
	
	public abstract bool CreateDB(string db, string dbPath);
	/// <summary>
	/// Delegates to DBHelper with the m_oDba accessor rather than with a connection built for db.
	/// </summary>
	public bool ExistsNullDB(string db)
    {
        return DBHelper.ExistsNullDB(m_oDba, db);
    }

    public abstract bool BackupDB(string db, string bkPath, string bkFileName, CESTypeConnState st, string manageTool , bool withLog=true);

    public abstract bool CheckLinkSvrExists(string name, ref DBMSTypes dbmsType, ref string dataSrc, ref int port, ref string catalog);
	
	public abstract bool RemoveLinkSvr(string name);
	public abstract bool AddLinkSrv(string name, DBMSTypes dbmsType, string dataSrc, int port=0, string db="", string uid="", string pwd="");

	public abstract int GetDbCompatibilityLevel(string dbName);
	public abstract bool GetVersion(ref string vers, ref long ver);

	/// <summary>
	/// This is the public per-DBMS entry point; the protected overload below holds the shared
	/// parser and takes the batch separator explicitly.
	/// </summary>
	public abstract void ExecScriptFile(string dbName, string scriptFile,
		string uid, string pwd);
	protected void ExecScriptFile(string dbName, string scriptFile,
        string uid, string pwd, string splitToken)
    {
        ClearErr();
        
        FileStream fs = null;
        StreamReader freader = null;
        string err = "";

        try
        {
            // A missing file goes through the outer catch, so it ends up in the same accumulated
            // exception.
            if (!File.Exists(scriptFile))
            {
                throw new Exception(ResourceExternal.ErrMsg(40813, scriptFile));
            }
            
            // Takes the instance connection settings but points them at dbName with the given
            // credentials, so scripts can run against a database other than the one this object
            // targets.
            CESTypeConnState st = m_oConnState;
            st.db = dbName;
            st.uid = uid;
            st.pwd = pwd;
            st.pwdPlain = (int) CESEnum_TrueFalse.esTrue;
            IDBAccessor dba = DBHelper.CreateDba(st);

            bool isg = false;   // /* */中包含的内容
            string strline;
            string strsql = "";
            fs = new FileStream(scriptFile, FileMode.Open);
            freader = new StreamReader(fs, Encoding.Default);
            while (!freader.EndOfStream)
            {
                strline = freader.ReadLine().Trim();
                if (string.IsNullOrEmpty(strline) || (strline.StartsWith("--")))
                {
                    continue;
                }

                if (strline.StartsWith("/*") && strline.EndsWith("*/"))
                {
                    continue;
                }

                if (strline.StartsWith("/*"))
                {
                    isg = true;
                    continue;
                }

                if (isg && strline.EndsWith("*/"))
                {
                    isg = false;
                    continue;
                }

                if (isg)
                {
                    continue;
                }

                // Only a line holding nothing but the token ends a batch. With ";" as the token, a
                // line "select 1;" stays in the current batch, and the batch runs only at a later
                // line that is just ";".
                if (strline.ToLower().Trim() == splitToken)
                {
                   // Consecutive separators with nothing between them execute nothing.
                   if (!string.IsNullOrEmpty(strsql.Trim()))
                   {

                        // Retries only when the message contains ",timeout expired". Attempt n
                        // that times out waits n seconds, for up to 20 retries: 21 attempts and
                        // 210 seconds of waiting in total. Any other error, or a 21st timeout,
                        // records the message and moves on to the next batch.
                        int execTimes = 0;
                        do
                        {
                            try
                            {
                                execTimes++;
                                dba.ExecSql(ref strsql);
                                dba.CommitTrans();
                                break;
                            }
                            catch (Exception e)
                            {
                                // timeout expired. The timeout period elapsed prior to completion of the operation or the server is not responding.
                                if (e.Message.Contains(",timeout expired") && execTimes <= 20)
                                {
                                    Thread.Sleep(1000 * execTimes);
                                    continue;
                                }

                                if (!string.IsNullOrEmpty(err))
                                {
                                    err += Environment.NewLine;
                                }
                                err += (ResourceExternal.ErrMsg(40812, scriptFile, e.Message) + " -- " + strsql);
                                break;
                            }
                        } while(true);
                        
                       // The reset happens after both success and recorded failure, so a failed
                       // batch is never retried with later lines appended.
                       strsql = "";
                   }
                }
                else
                {
                    if (string.IsNullOrEmpty(strline))
                    {
                        strsql = strsql +  Environment.NewLine + strline;
                    }
                    else
                    {
                        strsql = strsql + Environment.NewLine + strline;
                    }
                }
            }

            // Text after the last separator still runs, under the same retry rule as above.
            if (!string.IsNullOrEmpty(strsql.Trim()))
            {
                int execTimes = 0;
                do
                {
                    try
                    {
                        execTimes++;
                        dba.ExecSql(ref strsql);
                        dba.CommitTrans();
                        break;
                    }
                    catch (Exception e)
                    {
                        // timeout expired. The timeout period elapsed prior to completion of the operation or the server is not responding.
                        if (e.Message.Contains(",timeout expired") && execTimes <= 20)
                        {
                            Thread.Sleep(1000 * execTimes);
                            continue;
                        }

                        if (!string.IsNullOrEmpty(err))
                        {
                            err += Environment.NewLine;
                        }
                        err = err + ResourceExternal.ErrMsg(40812, scriptFile, e.Message) + " -- " + strsql;
                        break;
                    }
                } while (true);

               strsql = "";
            }
        }
        catch (Exception ex)
        {
            // Errors outside batch execution, such as the missing file or a failure creating the
            // accessor, are appended after any batch errors already collected.
            if (!string.IsNullOrEmpty(err))
            {
                err += Environment.NewLine;
            }
            err += ResourceExternal.ErrMsg(40812, scriptFile, ex.Message);
        }
        finally
        {
              if (freader != null)
              {
                  freader.Close();
                  freader = null;
              }

              if (fs != null)
              {
                  fs.Close();
                  fs = null;
              }
        }

        // Thrown only after the streams are closed, so the caller sees every failure of the file
        // in one message.
        if (!string.IsNullOrEmpty(err))
        {
            throw new Exception(err);
        }
    }

	public abstract bool GetDBList(ref string dbInfos, string exceptDBs="",
        bool exceptSysDB=true);

	public abstract bool CheckMainDBExists(string db);
	public abstract bool CreateMainDB(string db);
	public abstract bool DropMainDB(string db);
	
	public abstract bool EmptystrIsNull();
	public abstract bool CheckCaseSensitive();
	public abstract bool DBOnWindows(bool checkIsOdbc = false);

	/// <summary>
	/// True for the generic ODBC and OLE types and for the ODBC-wrapped SQL Server and Oracle
	/// types; every other DBMS type gives false.
	/// </summary>
	public bool FdsIsODBC(DBMSTypes dbmsType)
    {
        if (dbmsType == DBMSTypes.dbmsOdbc  || dbmsType == DBMSTypes.dbmsOle || dbmsType == DBMSTypes.dbmsOdbcMSSQL 
            || dbmsType == DBMSTypes.dbmsOdbcOracle)
        {
            return true;
        }

        return false;
    }
	
	#endregion

	#region 数据库工具

	public abstract CesEnum_DBCompatibilityMode GetDBCompMode();

	public abstract bool ModifySchemaName(string oldName, string newName);

	/// <summary>
	/// Returns null after SetErr on any exception. The three fixed checks always produce one row
	/// each, Normal or Abnormal, and each failing custom view adds one Abnormal row. Column 5 stays
	/// empty until DBRepair fills it.
	/// </summary>
	public DataTable DBCheck(string db, ref string hiddenCol)
    {
        try
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("type", typeof(int));
            dt.Columns.Add("state", typeof(int));
            dt.Columns.Add("objName");
            dt.Columns.Add(ResourceExternal.LoadResString("40820", "检测项目"));
            dt.Columns.Add(ResourceExternal.LoadResString("40821", "检测结果"));
            dt.Columns.Add(ResourceExternal.LoadResString("40822", "修复结果"));
            // The caller receives the fixed list "1,2,3" through hiddenCol; the first three
            // columns hold the machine-readable type, state and object name that DBRepair reads
            // back.
            hiddenCol = "1,2,3";
            DataRow dr;

            // Checks run against db through a new accessor, not through the object's own
            // connection.
            CESTypeConnState st = m_oConnState;
            st.db = db;
            IDBAccessor dba = DBHelper.CreateDba(st);

            //索引检测
            dr = dt.NewRow();
            // Each row starts as Normal with a success text and is downgraded only when its check
            // fails.
            dr[0] = (int)CesEnum_DBCheckType.SysIdx;
            dr[1] = (int)CesEnum_DBCheckState.Normal;
            dr[3] = ResourceExternal.LoadResString("40823", "数据表索引");
            dr[4] = ResourceExternal.LoadResString("40824", "检测成功");
            if (!CheckDBTableIdx(dba))
            {
                dr[1] = (int)CesEnum_DBCheckState.Abnormal;
                dr[4] = ResourceExternal.LoadResString("40825", "模板数据表缺少系统索引。");
            }
            dt.Rows.Add(dr);
            
            // 定界符检测
            dr = dt.NewRow();
            dr[0] = (int)CesEnum_DBCheckType.SquareBrackets;
            dr[1] = (int)CesEnum_DBCheckState.Normal;
            dr[3] = ResourceExternal.LoadResString("40826", "定界符");
            dr[4] = ResourceExternal.LoadResString("40824", "检测成功");
            if (!CheckSquareBrackets(dba))
            {
                dr[1] = (int) CesEnum_DBCheckState.Abnormal;
                dr[4] = ResourceExternal.LoadResString("40827", "定界符与当前数据库不符。");
            }
            dt.Rows.Add(dr);
           
            //系统视图检测
            dr = dt.NewRow();
            dr[0] = (int)CesEnum_DBCheckType.SysView;
            dr[1] = (int)CesEnum_DBCheckState.Normal;
            dr[3] = ResourceExternal.LoadResString("40828", "系统视图");
            dr[4] = ResourceExternal.LoadResString("40824", "检测成功");
            // Only ES_v_HomeInfo is probed. If it is absent, the whole set of system views is
            // marked for recreation, which _DBRepair_SysView does by rerunning the scripts.
            if (!DBHelper.ViewExists(dba, "ES_v_HomeInfo"))
            {
                dr[1] = (int)CesEnum_DBCheckState.Abnormal;
                dr[4] = ResourceExternal.LoadResString("40829", "系统视图需要重新创建。");
            }
            dt.Rows.Add(dr);

            // Only failing views come back, keyed by view name, and that name goes into column 2
            // so that _DBRepair_CustomView can reload the view later.
            Dictionary<string, string> customViews = CheckCustomViewSql(dba);
            string viewName;
            foreach (string sqlKey in customViews.Keys)
            {
                dr = dt.NewRow();
                dr[0] = (int)CesEnum_DBCheckType.CustomView;
                dr[1] = (int) CesEnum_DBCheckState.Abnormal;
                viewName = sqlKey;
                dr[2] = viewName;
                dr[3] = ResourceExternal.LoadResString("40830", "自定义视图");
                dr[4] = customViews[sqlKey];
                dt.Rows.Add(dr);
            }
            return dt;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return null;
        }
    }

    /// <summary>
    /// Looks only at the first created, non-view table of type 1 and checks for an index named
    /// after it; for example, table Orders needs Orders_idx1, the name _DBRepair_SysIdx creates.
    /// Having no such tables counts as passing.
    /// </summary>
    private bool CheckDBTableIdx(IDBAccessor dba)
    {
        ESDBTableRepo dtRep = new ESDBTableRepo();
        dtRep.Connect(dba);
        CESType_FilterTable filter = new CESType_FilterTable();
        filter.createdOnly = true;
        filter.noView = true;
        filter.simpleInfo = true;
        filter.tableType = 1;
        ESDBTables dts = dtRep.GetAll(filter);
        if (dts == null)
        {
            ThrowError(dtRep.ErrInfo);
        }

        if (dts.Count == 0)
        {
            return true;
        }

        string tableName = dts.Item(0).Name;
        return DBHelper.CheckIndexExists(dba, tableName, $"{tableName}_idx1");
    }
    /// <summary>
    /// Maps each failing custom view's name to a localized message. A view fails if its object is
    /// missing in the database, or if a one-row select from it fails by errNumber or by exception.
    /// Rows returned are not inspected; only whether the query runs matters.
    /// </summary>
    private Dictionary<string, string> CheckCustomViewSql(IDBAccessor dba)
    {
        Dictionary<string, string> error = new Dictionary<string, string>();
        
        ESDBViewRepo fectoryRep = new ESDBViewRepo();
        fectoryRep.Connect(dba);
        ESDBViews fectorys = fectoryRep.GetAll();
        if (fectorys == null)
        {
            ThrowError(fectoryRep.ErrInfo);
        }

        if (fectorys.Count == 0)
        {
            return error;
        }
        IESRecordset recordset = null;
        // 只测试Sql语句是否能执行，不判断结果是否正确
        string sqlstr = "";
        foreach (ESDBView fc in fectorys)
        {
            if (DBHelper.ViewExists(dba, fc.Name) == false)
            {
                error.Add(fc.Name, ResourceExternal.ErrMsg(ResourceExternal.LoadResString("40831", "自定义视图 @ 不存在。"), fc.Name));
                continue;
            }

            sqlstr = $"select top 1 * from {fc.Name} as a";
            if (dba.DBMSType == DBMSTypes.dbmsOpenGauss)
            {
                // OpenGauss 不支持select top
                sqlstr = $"select * from {fc.Name} as a limit 1";
            }
            try
            {
                recordset = dba.ExecQuery(sqlstr);
                if (dba.errNumber != 0)
                {
                    error.Add(fc.Name, ResourceExternal.ErrMsg(ResourceExternal.LoadResString("40832", "测试执行视图 @ 失败：@"), fc.Name, dba.errDescription));
                    continue;
                }
            }
            catch (Exception e)
            {
                error.Add(fc.Name,
                    ResourceExternal.ErrMsg(ResourceExternal.LoadResString("40832", "测试执行视图 @ 失败：@"), fc.Name,
                        e.Message));
                continue;
            }
            finally
            {
                recordset?.Dispose();
            }
        }

        return error;
    }

    /// <summary>
    /// Takes the RealName of the first field of the first type-2 table and compares it with what
    /// SqlHelper.AddSquareBrackets makes of it for the current DBMS. Any change means stored names
    /// use another delimiter form, and the check fails.
    /// </summary>
    private bool CheckSquareBrackets(IDBAccessor dba)
    {
        ESDBTableRepo dtRep = new ESDBTableRepo();
        dtRep.Connect(dba);
        CESType_FilterTable filter = new CESType_FilterTable();
        filter.simpleInfo = true;
        filter.tableType = 2;
        ESDBTables dts = dtRep.GetAll(filter, true);
        if (dts == null)
        {
            ThrowError(dtRep.ErrInfo);
        }

        string disPlayName = dts.Item(0).Fields.Item(0).RealName;
        string disPlayName1 = SqlHelper.AddSquareBrackets(disPlayName, dba.DBMSType);

        return disPlayName == disPlayName1;
    }

    /// <summary>
    /// Works in place on the table DBCheck produced. First every Abnormal row gets the pending
    /// text, then rows are repaired in order. An empty message from a repair routine means success
    /// and flips the row to Normal. Returns false only when an exception escapes, after SetErr.
    /// </summary>
    public bool DBRepair(string db, ref DataTable dt, bool resaveSpec)
    {
        try
        {
            if (dt.Rows.Count == 0)
            {
                return true;
            }

            DataRow dr;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                dr = dt.Rows[i];
                // Because every row is marked first, rows that the second pass never reaches still
                // show as pending.
                if ((int)dr[1] == (int)CesEnum_DBCheckState.Abnormal)
                {
                    dr[5] = ResourceExternal.LoadResString("40833", "待修复");
                }
            }

            CESTypeConnState st = m_oConnState;
            st.db = db;
            IDBAccessor dba = DBHelper.CreateDba(st);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                dr = dt.Rows[i];
                if ((int)dr[1] == (int)CesEnum_DBCheckState.Normal)
                {
                    continue;
                }

                // The type in column 0 picks the routine. A type not listed here leaves msg empty,
                // so that row is reported as repaired.
                CesEnum_DBCheckType dbCheckType = (CesEnum_DBCheckType)((int)dr[0]);
                string msg = "";
                switch (dbCheckType)
                {
                    case CesEnum_DBCheckType.SysIdx:
                        msg = _DBRepair_SysIdx(dba);
                        break;
                    case CesEnum_DBCheckType.SquareBrackets:
                        msg = _DBRepair_SquareBrackets(dba);
                        break;
                    case CesEnum_DBCheckType.SysView:
                        msg = _DBRepair_SysView(db, dba);
                        break;
                    case CesEnum_DBCheckType.CustomView:
                        // Custom views are reloaded by the name stored in column 2 and use the
                        // connection settings rather than dba.
                        msg = _DBRepair_CustomView(st, dr[2].ToString());
                        break;
                }
                
                if ( msg == "")
                {
                    msg = ResourceExternal.LoadResString("40834", "修复完成");
                    dr[1] = (int)CesEnum_DBCheckState.Normal;
                }
                dr[5] = msg;


                // After each row, processing continues only if its type value is 0 or the row is
                // now Normal. Otherwise the method returns true at once, leaving later rows
                // pending and skipping the spec resave.
                if ((int) dbCheckType == 0)
                {
                    continue;
                }
                
                if ((int) dr[1] == (int) CesEnum_DBCheckState.Normal)
                {
                    continue;
                }

                return true;
            }

            // The spec resave is reached only when no row stopped the loop above.
            if (resaveSpec)
            {
                _DBRepair_Spec(st);
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }

    /// <summary>
    /// Rebuilds system indexes for every created runtime table in one transaction, returning "" on
    /// success or the exception message after rolling back. For a table Orders, it drops the old
    /// idx_rcwi_, idx1 and idx2 indexes. It then creates Orders_idx1 on sysRcId and sysWiId,
    /// Orders_idx2 on sysWiId, and Orders_idxrn on sysRn unless the style is simple. Orders_wi,
    /// when that table exists, gets the same two indexes.
    /// </summary>
    private string _DBRepair_SysIdx(IDBAccessor dba)
    {
        try
        {
            dba.BeginTrans();
            ESRtTableRepo dtRep = new ESRtTableRepo();
            dtRep.Connect(dba);
            CESType_FilterRtTable filter = new CESType_FilterRtTable();
            filter.CreatedOnly = true;
            ESRtTables dts = dtRep.GetAll(filter, false, false, false, true);
            if (dts == null)
            {
                ThrowError(dtRep.ErrInfo);
            }

            if (dts.Count == 0)
            {
                return "";
            }
            string rcwi = SqlHelper.SysFldName(CESEnum_SysFld.sysRcId) + "," + SqlHelper.SysFldName(CESEnum_SysFld.sysWiId);
            string tables = "";
            string tableName;
            foreach (ESRtTable dt in dts)
            {
                tableName = dt.Name;
                // tables is a comma-separated list of names already handled, so a table listed
                // twice is indexed once; names absent from the database are skipped.
                if (Pubfunc.f_itemExists(tableName, tables, ",") || !DBHelper.TableExists(dba, tableName))
                {
                    continue;
                }
                Pubfunc.f_appItemToList(tableName, ref tables, ",", false);

                DBHelper.DropIndex(dba, tableName, "idx_rcwi_", true);
                DBHelper.DropIndex(dba, tableName, "idx1", true);
                DBHelper.DropIndex(dba, tableName, "idx2", true);
                DBHelper.CreateIndex(dba, tableName, $"{tableName}_idx1", rcwi, false, false, true);
                DBHelper.CreateIndex(dba, tableName, $"{tableName}_idx2", SqlHelper.SysFldName(CESEnum_SysFld.sysWiId), false, false, true);
                if (dt.Style != CESEnum_TabStyle.simple)
                {
                    DBHelper.CreateIndex(dba, tableName, $"{tableName}_idxrn", SqlHelper.SysFldName(CESEnum_SysFld.sysRn), false, false, true);
                }

                string wiTable = tableName + "_wi";
                if (!DBHelper.TableExists(dba, wiTable))
                {
                    continue;
                }
                DBHelper.CreateIndex(dba, wiTable, $"{wiTable}_idx1", rcwi, false, false, true);
                DBHelper.CreateIndex(dba, wiTable, $"{wiTable}_idx2", SqlHelper.SysFldName(CESEnum_SysFld.sysWiId), false, false, true);
            }

            // A failed commit becomes an exception, so the catch below rolls back and returns the
            // accessor's error text.
            if (!dba.CommitTrans())
            {
                ThrowError(dba.errDescription);
            }
            return "";
        }
        catch (Exception ex)
        {
            dba.RollbackTrans();
            return ex.Message;
        }
    }
    /// <summary>
    /// Rewrites stored field names to the current DBMS's delimiter only when CheckSquareBrackets
    /// fails, then resaves text data domains. Returns "" on success, a fixed message for an
    /// unlisted DBMS, or the exception message.
    /// </summary>
    private string _DBRepair_SquareBrackets(IDBAccessor dba)
    {
        bool inTrans = false;
        try
        {
            if (CheckSquareBrackets(dba) == false)
            {
                string sql = "";
                cESParams ps = new cESParams();
                dba.BeginTrans();
                inTrans = true;
                // Each branch runs two updates on fields of tables whose DsId is null or 0. The
                // first strips one outer character pair from names wrapped in brackets or double
                // quotes; the second wraps every such name in the target delimiter. For example,
                // [Qty] becomes Qty, then "Qty" on DM, KingbaseES or openGauss, or [Qty] again on
                // SQL Server.
                if (dba.DBMSType == DBMSTypes.dbmsSqlServer)
                {
                    sql = "update ES_DataField set ES_DataField.RealName = substring(ES_DataField.RealName,2,Len(ES_DataField.RealName)-2)";
                    sql += " from ES_DataTable t";
                    // In SQL Server LIKE, [[] matches a literal opening bracket, because a bare [
                    // starts a character class.
                    sql += " where ES_DataField.DtId=t.DtId and isnull(t.DsId,0)=0 and (ES_DataField.RealName like '[[]%]' or ES_DataField.RealName like '\"%\"')";
                    dba.ExecSql(ref sql, ps);
                    sql = "update ES_DataField set ES_DataField.RealName = '[' + ES_DataField.RealName + ']'";
                    sql += " from ES_DataTable t";
                    sql += " where ES_DataField.DtId=t.DtId and isnull(t.DsId,0)=0";
                    dba.ExecSql(ref sql, ps);
                }
                else if (dba.DBMSType == DBMSTypes.dbmsDm)
                {
                    sql = "update ES_DataField set ES_DataField.RealName = substring(ES_DataField.RealName,2,Len(ES_DataField.RealName)-2)";
                    sql += " from ES_DataTable t";
                    sql += " where ES_DataField.DtId=t.DtId and isnull(t.DsId,0)=0 and (ES_DataField.RealName like '[%]' or ES_DataField.RealName like '\"%\"')";
                    dba.ExecSql(ref sql, ps);
                    sql = "update ES_DataField set ES_DataField.RealName = '\"' || ES_DataField.RealName || '\"'";
                    sql += " from ES_DataTable t";
                    sql += " where ES_DataField.DtId=t.DtId and isnull(t.DsId,0)=0";
                    dba.ExecSql(ref sql, ps);
                }
                else if (dba.DBMSType == DBMSTypes.dbmsKingbaseES)
                {
                    sql = "update ES_DataField set ES_DataField.RealName = substring(ES_DataField.RealName,2,Length(ES_DataField.RealName)-2)";
                    sql += " from ES_DataTable t";
                    sql += " where ES_DataField.DtId=t.DtId and COALESCE(t.DsId,0)=0 and (ES_DataField.RealName like '[%]' or ES_DataField.RealName like '\"%\"')";
                    dba.ExecSql(ref sql, ps);
                    sql = "update ES_DataField set ES_DataField.RealName = fCONCAT('\"', ES_DataField.RealName, '\"')";
                    sql += " from ES_DataTable t";
                    sql += " where ES_DataField.DtId=t.DtId and COALESCE(t.DsId,0)=0";
                    dba.ExecSql(ref sql, ps);
                }
                else if (dba.DBMSType == DBMSTypes.dbmsOpenGauss)
                {
                    sql = "update ES_DataField set ES_DataField.RealName = substring(ES_DataField.RealName,2,Length(ES_DataField.RealName)-2)";
                    sql += " from ES_DataTable t";
                    sql += " where ES_DataField.DtId=t.DtId and COALESCE(t.DsId,0)=0 and (ES_DataField.RealName like '[%]' or ES_DataField.RealName like '\"%\"')";
                    dba.ExecSql(ref sql, ps);
                    sql = "update ES_DataField set ES_DataField.RealName = CONCAT('\"', ES_DataField.RealName, '\"')";
                    sql += " from ES_DataTable t";
                    sql += " where ES_DataField.DtId=t.DtId and COALESCE(t.DsId,0)=0";
                    dba.ExecSql(ref sql, ps);
                }
                else
                {
                    return "未知的数据库";
                }
                dba.CommitTrans();                
            }
            
            // Cleared after the commit, and also when no update was needed, so a failure in the
            // domain pass below does not roll back.
            inTrans = false;
            ESDataDomainRepo ddRep = new ESDataDomainRepo();
            ddRep.Connect(dba);
            ESDataDomains dds = ddRep.GetAll();
            if (dds == null)
            {
                ThrowError(ddRep.ErrInfo);
            }

            ESDataDomain dd;
            // NText domains whose InnerType differs from what DBHelper.TypeSpec gives for NText
            // are saved again. This pass runs even when the delimiters were already correct.
            for (int i = 0; i < dds.Count; i++)
            {
                dd = dds.Item(i);
                if (dd.BaseType == CESEnum_BaseType.esBaseTypeNText &&
                    DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeNText) != dd.InnerType)
                {
                    if (!ddRep.Save(ref dd))
                        ThrowError(ddRep.ErrInfo);
                }
            }
            return "";
        }
        catch (Exception ex)
        {
            if (inTrans)
            {
                dba.RollbackTrans();
            }
            return ex.Message;
        }
    }
    /// <summary>
    /// Reruns the scripts listed in ESSystem.ini against the ESSystem database and those in
    /// ESApp.ini against db. It then adjusts built-in table names to the ESSystem qualifier form of
    /// the current DBMS. msg names the step in progress, so a failure message says which step
    /// broke.
    /// </summary>
    private string _DBRepair_SysView(string db, IDBAccessor dba)
    {
        string msg = "";
        try
        {
            ServerIni server = new ServerIni();
            // Credentials come from server.ini in the application base directory, while the two
            // script lists are looked up in the current working directory, and the two directories
            // can differ.
            server.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.ini"));

            string iniFile = Path.Combine(Directory.GetCurrentDirectory(), "ESSystem.ini");
            if (!File.Exists(iniFile))
            {
                throw new Exception("Cannot find ini file " + iniFile);
            }
            msg = string.Format("Create {0} SysView:", "ESSystem");
            ReadScriptFile("ESSystem", iniFile, server.dbUid, server.dbPwd);

            iniFile = Path.Combine(Directory.GetCurrentDirectory(), "ESApp.ini");
            if (!File.Exists(iniFile))
            {
                throw new Exception("Cannot find ini file " + iniFile);
            }
            msg = string.Format("Create {0} SysView:", db);
            ReadScriptFile(db, iniFile, server.dbUid, server.dbPwd);

            string sql = "";
            // SQL Server gets the double-dot form, so ESSystem.ES_Table becomes
            // ESSystem..ES_Table; other DBMSs get the reverse. The SUBSTRING lengths 9 and 10 are
            // the lengths of the two prefixes.
            if (dba.DBMSType == DBMSTypes.dbmsSqlServer)
            {
                sql = "update ES_DataTable set RealName = REPLACE(RealName, 'ESSystem.','ESSystem..') where BuiltIn= 1 and SUBSTRING(RealName, 1, 9)='ESSystem.'";
            }
            else
            {
                sql = "update ES_DataTable set RealName = REPLACE(RealName, 'ESSystem..','ESSystem.') where BuiltIn= 1 and SUBSTRING(RealName, 1, 10)='ESSystem..'";
            }
            dba.ExecSql(ref sql);
            dba.CommitTrans();
            return "";
        }
        catch (Exception ex)
        {
            return msg + ex.Message;
        }
    }

    /// <summary>
    /// Turns an ini list of script names into .sql files and runs each one through ExecScriptFile
    /// against db. Blank lines are ignored, and so are names starting with ES_ unless they start
    /// with ES_v_ or ES_p_. Names starting with data_ or Mb_Tables are also skipped, as are the
    /// exact names DM_Tables, CaxForm and ESBI, all compared case-insensitively.
    /// </summary>
    private void ReadScriptFile(string db, string iniFile, string dbUid, string dbPwd)
    {
        string file;
        string lstr;
        string tstr;
        string scripts = "";

        StreamReader freader = File.OpenText(iniFile);
        while (!freader.EndOfStream)
        {
            lstr = freader.ReadLine().Trim();
            if (string.IsNullOrEmpty(lstr))
            {
                continue;
            }
            tstr = lstr.ToLower();
            if (tstr.StartsWith("ES_".ToLower()) && !tstr.StartsWith("ES_v_".ToLower()) && !tstr.StartsWith("ES_p_".ToLower()))
            {
                continue;
            }
            if (tstr.StartsWith("data_".ToLower()) || tstr.StartsWith("Mb_Tables".ToLower()) || tstr == "DM_Tables".ToLower() || tstr == "CaxForm".ToLower()
                || tstr == "ESBI".ToLower())
            {
                continue;
            }
            Pubfunc.f_appItemToList(lstr, ref scripts, ",", true);
        }
        freader.Close();

        if (string.IsNullOrEmpty(scripts))
        {
            return;
        }

        // Scripts live next to the ini file in a DBMS-specific subfolder, and a DBMS not listed
        // here uses the ini folder itself. Here dba is a member of the class, not a parameter.
        // Example on openGauss: ES_v_HomeInfo resolves to the ini folder's
        // openGauss/ES_v_HomeInfo.sql.
        file = Path.GetDirectoryName(Path.GetFullPath(iniFile));
        if (dba.DBMSType == DBMSTypes.dbmsKingbaseES)
        {
            file = Path.Combine(file, "KingbaseES");
        }
        else if (dba.DBMSType == DBMSTypes.dbmsDm)
        {
            file = Path.Combine(file, "DM");
        }
        else if (dba.DBMSType == DBMSTypes.dbmsSqlServer)
        {
            file = Path.Combine(file, "MsSql");
        }
        else if (dba.DBMSType == DBMSTypes.dbmsOpenGauss)
        {
            file = Path.Combine(file, "openGauss");
        }

        string[] names = scripts.Split(',');
        string jbFile;
        // SQL Server scripts split batches on a line reading go; the others split on a line
        // holding only a semicolon.
        string splitflag = dba.DBMSType == DBMSTypes.dbmsSqlServer ? "go" : ";";
        for (int i = 0; i < names.Length; i++)
        {
            lstr = names[i];
            jbFile = Path.Combine(file, lstr + ".sql");
            // ExecScriptFile throws after a failing file, so the remaining scripts in the list are
            // not run.
            ExecScriptFile(db, jbFile, dbUid, dbPwd, splitflag);
        }
    }

    /// <summary>
    /// Reloads the view by name and saves it again through the repository, returning "" on success.
    /// isHandWriten is set before Save, so a failed save of a DirectSql view returns the localized
    /// advice to rewrite the view, with the original error in parentheses.
    /// </summary>
    private string _DBRepair_CustomView(CESTypeConnState st, string viewName)
    {
        bool isHandWriten = false;
        try
        {
            ESDBViewRepo vrep = new ESDBViewRepo();
            vrep.Connect(st);
            ESDBView var = vrep.GetOne(viewName);
            if (var == null)
            {
                ThrowError(vrep.ErrInfo);
            }

            isHandWriten = var.DefineType == CESEnum_ViewDefineType.DirectSql;
            if (!vrep.Save(ref var))
            {
                ThrowError(vrep.ErrInfo);
            }
            return "";
        }
        catch (Exception ex)
        {
            string err = ex.Message;
            if (isHandWriten)
            {
                err = string.Format("{0}({1})", ResourceExternal.LoadResString("40835", "手写视图重建失败，请到客户端重新编写并保存视图。"), err);
            }
            return err;
        }
    }

    /// <summary>
    /// Connects a cESM with the repair connection settings and calls ResaveSpec. A failure goes to
    /// ThrowError, and inside DBRepair any resulting exception turns into a false return.
    /// </summary>
    private void _DBRepair_Spec(CESTypeConnState st)
    {
        cESM m = new cESM();
        m.Connect(st);
        if (!m.ResaveSpec())
        {
            ThrowError(m.ErrInfo);
        }
    }
    #endregion
}
