/*
 * Writes document-management log entries and reads them back as a paged list. A log is one
 * ES_DMLOG header row plus numbered ES_DMLOG_DETAIL rows. Save opens a transaction and inserts the
 * header, then the details, then one general log entry per detail through ESLogRepo. ESLogRepo
 * joins this set's transaction in Connect, so all three commit together. Connect must run before
 * Save, because InsertDmLog reads the login info from the connection state. GetAll builds a SQL
 * query filtered by repository, folder subtree or document and hands paging to SqlHelper.
 */
using System;
using System.Linq;
using CLDBCommon;

public class ESDmLogRepo : BOSet
{


    /// <summary>
    /// Used to look up the caller's session so its login name, computer and IP can be copied onto
    /// each new log header.
    /// </summary>
    private ESSessionRepo m_oESSessionRepo = new ESSessionRepo();
    /// <summary>
    /// Receives the general operation log entries. JoinTrans in Connect makes its inserts part of
    /// this set's transaction.
    /// </summary>
    private ESLogRepo m_oESLogRepo = new ESLogRepo();

    // 实例化后需要调用Connect方法
    // 自动设置operator为正在connect的operator
    public void Connect(CESTypeConnState st)
    {
        base.Connect(st, "", "");

        // login
        this.m_oESSessionRepo.Connect(st);
        // Joining here, and not per Save, means the log repo shares whatever transaction Save
        // begins later.
        this.m_oESLogRepo.JoinTrans(this);
    }


    /// <summary>
    /// Registers the table layout for the given DBMS but does not connect, so Connect must be
    /// called before saving.
    /// </summary>
    public ESDmLogRepo(CLDBCommon.DBMSTypes dbmsType) : base()
    {
        this.Init_(dbmsType);
    }
    public ESDmLogRepo(CESTypeConnState st) : base()
    {
        this.Init_(st.dbmsType);
        Connect(st);
    }


    protected override void Init_()
    {
        // not used
    }
    /// <summary>
    /// The DBMS type is needed at setup because PATH_ID is declared differently on SQL Server than
    /// elsewhere.
    /// </summary>
    private void Init_(CLDBCommon.DBMSTypes dbmsType)
    {
        // 和Init_每个都要做的事情(两个Init_的差别), 生成主从表的实例
        base.SetMainTable("ES_DMLOG", "", "", "", "", "");
        base.AddFldInMain("LOG_ID", ESDataTypes.String, "", "", 20, isPk: true);
        base.AddFldInMain("SES_ID", ESDataTypes.String, "", "", 20);
        base.AddFldInMain("LOG_DESC", ESDataTypes.String, "", "", 500);
        base.AddFldInMain("USER_ID", ESDataTypes.Int, "", "", 0);
        base.AddFldInMain("USER_NAME", ESDataTypes.String, "", "", 50);
        base.AddFldInMain("USER_LOGIN", ESDataTypes.String, "", "", 50);
        base.AddFldInMain("OP_TIME", ESDataTypes.DateTime, "", "", 0);
        base.AddFldInMain("COMPUTER", ESDataTypes.String, "", "", 50);
        base.AddFldInMain("IP", ESDataTypes.String, "", "", 100);
        base.AddFldInMain("APP_NO", ESDataTypes.Int, "", "", 0);
        base.AddFldInMain("FUNC_NAME", ESDataTypes.String, "", "", 50);

        // The detail rows are an aggregate of the header and are joined to it by LOG_ID. LOG_ID
        // and LOG_NO together form the detail key.
        base.AddSubTable("ES_DMLOG_DETAIL", "", "", "", false, Enum_SaveAction.SaveExistsOnly,
                         Enum_RelaType.Aggregate,
                         "", "");
        base.AddFldInSub("ES_DMLOG_DETAIL", "LOG_ID", ESDataTypes.String, "", "", 20, isPk: true);
        base.AddFldInSub("ES_DMLOG_DETAIL", "LOG_NO", ESDataTypes.Int, "", "", 0, isPk: true);
        base.AddFldInSub("ES_DMLOG_DETAIL", "OBJECT_ID", ESDataTypes.Int, "", "", 0);
        base.AddFldInSub("ES_DMLOG_DETAIL", "OBJECT_TYPE", ESDataTypes.Int, "", "", 0);
        base.AddFldInSub("ES_DMLOG_DETAIL", "OP_TYPE", ESDataTypes.Int, "", "", 0);
        base.AddFldInSub("ES_DMLOG_DETAIL", "OP_SPEC", ESDataTypes.String, "", "", 256);
        base.AddFldInSub("ES_DMLOG_DETAIL", "REPOSITORY_ID", ESDataTypes.Int, "", "", 0);
        // On SQL Server, PATH_ID is registered as a hierarchyid column read back through
        // PATH_ID.ToString(). Other DBMSs store it as a plain 500-character string, which GetAll's
        // folder filter then matches by prefix.
        if (dbmsType == DBMSTypes.SQLServer)
            base.AddFldInSub("ES_DMLOG_DETAIL", "PATH_ID", ESDataTypes.String, "", "PATH_ID", 500, false, default(CESEnum_SysId), false, "PATH_ID.ToString()", isHierarchyid: true);
        else
            base.AddFldInSub("ES_DMLOG_DETAIL", "PATH_ID", ESDataTypes.String, "", "", 500);
        base.AddFldInSub("ES_DMLOG_DETAIL", "CONTENT", ESDataTypes.String, "", "", 3000);
        base.AddFldInSub("ES_DMLOG_DETAIL", "DOC_REVISION", ESDataTypes.Int, "", "", 0);
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }


    /// <summary>
    /// Copies the header fields into main-table row index. This must run before MainTable.Add2DB.
    /// </summary>
    private void _SetBO(ESDmLog x, int index = 0)
    {
        base.MainTable.SetFldValue("LOG_ID", x.LogId, index);
        base.MainTable.SetFldValue("SES_ID", x.SesId, index);
        base.MainTable.SetFldValue("LOG_DESC", x.Desc, index);
        base.MainTable.SetFldValue("USER_ID", x.UserId, index);
        base.MainTable.SetFldValue("USER_NAME", x.UserName, index);
        base.MainTable.SetFldValue("USER_LOGIN", x.UserLogin, index);
        base.MainTable.SetFldValue("OP_TIME", x.OpTime, index);
        base.MainTable.SetFldValue("COMPUTER", x.Computer, index);
        base.MainTable.SetFldValue("IP", x.Ip, index);
        base.MainTable.SetFldValue("APP_NO", x.AppNo, index);
        base.MainTable.SetFldValue("FUNC_NAME", x.FuncName, index);
    }

    /// <summary>
    /// Builds a header object from main-table row index and marks it as existing in the database.
    /// Its detail list is not filled here.
    /// </summary>
    private ESDmLog _GetBO(int index = 0)
    {
        ESDmLog x = new ESDmLog();
        x.ExistsInDB = true;

        x.LogId = base.MainTable.GetFldValue<string>("LOG_ID", index);
        x.SesId = base.MainTable.GetFldValue<string>("SES_ID", index);
        x.Desc = base.MainTable.GetFldValue<string>("LOG_DESC", index);
        x.UserId = base.MainTable.GetFldValue<int>("USER_ID", index);
        x.UserName = base.MainTable.GetFldValue<string>("USER_NAME", index);
        x.UserLogin = base.MainTable.GetFldValue<string>("USER_LOGIN", index);
        x.OpTime = base.MainTable.GetFldValue<DateTime>("OP_TIME", index);
        x.Computer = base.MainTable.GetFldValue<string>("COMPUTER", index);
        x.Ip = base.MainTable.GetFldValue<string>("IP", index);
        x.AppNo = base.MainTable.GetFldValue<int>("APP_NO", index);
        x.FuncName = base.MainTable.GetFldValue<string>("FUNC_NAME", index);

        return x;
    }

    /// <summary>
    /// Copies one detail into sub-table row index. InsertDmLogDetail calls it with 0-based
    /// positions.
    /// </summary>
    private void _SetBO_Detail(ESDmLogDetail x, int index = 0)
    {
        BOTable table = base.SubTable("ES_DMLOG_DETAIL");
        table.SetFldValue("LOG_ID", x.LogId, index);
        table.SetFldValue("LOG_NO", x.LogNo, index);
        table.SetFldValue("OBJECT_ID", x.ObjectId, index);
        table.SetFldValue("OBJECT_TYPE", x.ObjectType, index);
        table.SetFldValue("OP_TYPE", x.OpType, index);
        table.SetFldValue("OP_SPEC", x.OpSpec, index);
        table.SetFldValue("REPOSITORY_ID", x.RepositoryId, index);
        table.SetFldValue("PATH_ID", x.PathId, index);
        table.SetFldValue("CONTENT", x.Content, index);
        table.SetFldValue("DOC_REVISION", x.DocRevision, index);
    }

    private ESDmLogDetail _GetBO_Detail(int index = 0)
    {
        BOTable table = base.SubTable("ES_DMLOG_DETAIL");
        ESDmLogDetail x = new ESDmLogDetail();
        x.ExistsInDB = true;

        x.LogId = table.GetFldValue<string>("LOG_ID", index);
        x.LogNo = table.GetFldValue<int>("LOG_NO", index);
        x.ObjectId = table.GetFldValue<int>("OBJECT_ID", index);
        // OBJECT_TYPE and OP_TYPE are stored as ints and cast back to their enums, so values with
        // no enum member pass through unchecked.
        x.ObjectType = (CESENUM_DMLOG_OBJTYPE)table.GetFldValue<int>("OBJECT_TYPE", index);
        x.OpType = (CESENUM_DMLOG_OPTYPE)table.GetFldValue<int>("OP_TYPE", index);
        x.OpSpec = table.GetFldValue<string>("OP_SPEC", index);
        x.RepositoryId = table.GetFldValue<int>("REPOSITORY_ID", index);
        x.PathId = table.GetFldValue<string>("PATH_ID", index);
        x.Content = table.GetFldValue<string>("CONTENT", index);
        x.DocRevision = table.GetFldValue<int>("DOC_REVISION", index);

        return x;
    }


    //简易设置日志，不支持回退，只做记录
    internal bool SaveNewLog(string func_name, string desc, int object_id, CESENUM_DMLOG_OBJTYPE object_type,
        CESENUM_DMLOG_OPTYPE op_type, string op_spec, int repository_id, string path_id, string content, int doc_revision)
    {
        // Builds a log from the arguments and returns Save's result, so on false the error text
        // comes from Save.
        base.ClearErr();
        base.ClearValuesAndFilter();

        ESDmLog x = new ESDmLog(func_name, desc, object_id, object_type,
            op_type, op_spec, repository_id, path_id, content, doc_revision);

        if (!this.Save(x))
            return false;
        return true;
    }

    public bool Save(ESDmLog x)
    {
        // BeginTrans sets transOwner when this call opened the transaction. The same flag goes to
        // CommitTrans, RollbackTrans and EndTrans, so a transaction opened by a caller is left to
        // that caller.
        bool transOwner = false;
        try
        {
            base.ClearErr();
            base.ClearValuesAndFilter();

            base.BeginTrans(ref transOwner);

            //插入Main主表
            if (!this.InsertDmLog(x))
                return false;

            //插入Detail细表  
            if (!this.InsertDmLogDetail(x.LogId, x.DetailList))
                return false;


            //保存到日志
            if (!this.InsertOpLog(x))
                return false;

            if (!base.CommitTrans(ref transOwner))
                return false;

            // AfterSave_ runs only after a successful commit.
            x.AfterSave_();
            return true;
        }
        catch (Exception ex)
        {
            base.SetErr("Error in ESDmLogRepo.Save: " + ex.Message);
            base.RollbackTrans(ref transOwner);
            return false;
        }
        finally
        {
            base.EndTrans(transOwner);
        }
    }



    private bool InsertDmLog(ESDmLog x)
    {
        // Session, user and app number come from the connected login, and OpTime is the local
        // clock at insert. Values the caller set on these fields are overwritten.
        x.SesId = st.loginInfo.sesId;
        x.UserId = st.loginInfo.userId;
        x.UserName = st.loginInfo.userName;
        x.AppNo = st.loginInfo.appNo;
        x.OpTime = DateTime.Now;
        CESType_Session sesLog = GetSesLog(x.SesId);
        // With no matching session, the insert stops and the session repo's error is kept.
        if (sesLog == null)
            return false;
        x.UserLogin = sesLog.UserLogin;
        x.Computer = sesLog.Computer;
        x.Ip = sesLog.Ip;
        // A new id is drawn from the ESDmLog sequence when the object is not marked as stored or
        // has an empty LogId. Otherwise the existing id is reused.
        if (!x.ExistsInDB || x.LogId == "")
            x.LogId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.ESDmLog);

        _SetBO(x);
        if (!base.MainTable.Add2DB(index: -1))
        {
            base.SetErr(base.MainTable.ErrInfo);
            return false;
        }

        return true;
    }

    private bool InsertDmLogDetail(string logId, ESDmLogDetails list)
    {
        // An empty detail list succeeds without touching the sub table.
        if (list.Count == 0)
            return true;

        int logNo = 0;
        foreach (ESDmLogDetail x in list)
        {
            x.LogId = logId;
            // Row positions are 0-based and LOG_NO is 1-based: three details fill rows 0, 1 and 2
            // with LOG_NO 1, 2 and 3. Each detail also takes the header's LogId.
            x.LogNo = logNo + 1;
            this._SetBO_Detail(x, logNo);
            logNo += 1;
        }

        // All detail rows are written in one Add2DB call after they are staged.
        BOTable table = base.SubTable("ES_DMLOG_DETAIL");
        if (!table.Add2DB(index: -1))
        {
            base.SetErr(table.ErrInfo);
            return false;
        }

        return true;
    }

    private bool InsertOpLog(ESDmLog x)
    {
        // Writes one general Information entry per detail, using the header's FuncName and the
        // detail's OpSpec. The first failure stops the loop and keeps the log repo's error.
        if (x.DetailList.Count == 0)
            return true;

        foreach (ESDmLogDetail eh in x.DetailList)
        {
            if (!m_oESLogRepo.Add(new ESLogItem(x.FuncName, eh.OpSpec, CESEnum_AppNo.ESDms, CESEnum_LogType.Information, "")))
            {
                base.SetErr(m_oESLogRepo.ErrInfo);
                return false;
            }
        }

        return true;
    }

    private CESType_Session GetSesLog(string sesId)
    {
        // Returns null and copies the session repo's error when the session is not found.
        CESType_Session ses = m_oESSessionRepo.GetOne(sesId);
        if (ses == null)
        {
            base.SetErr(m_oESSessionRepo.ErrInfo);
            return null;
        }

        return ses;
    }

    public IESRecordset GetAll(int objectId, CESENUM_DMLOG_OBJTYPE objectType, ref int rowCount,
                            int pageSize = 0, int pageIndex = 1, string orderBy = "", int sortMode = 0)
    {
        try
        {
            base.ClearErr();

            string sql = "select OBJECT_ID,OBJECT_TYPE,FUNC_NAME,OP_TYPE,LOG_DESC,OP_SPEC,DOC_REVISION,OP_TIME,USER_NAME";
            // VER_EXISTS is the logged revision if it is found in document history, else if it is
            // the current document revision, else 0. FOLDER_ID is resolved the same way. The left
            // joins match only detail rows whose OBJECT_TYPE is the document type, so other rows
            // get 0 for both.
            sql += " ,ISNULL(c.REVISION,ISNULL(d.REVISION,0)) as VER_EXISTS,ISNULL(c.FOLDER_ID,ISNULL(d.FOLDER_ID,0)) as FOLDER_ID";
            sql += " from ES_DMLOG a,ES_DMLOG_DETAIL b";
            sql += " left join ES_DMDOC_HISTORY c on c.DOC_ID = b.OBJECT_ID and c.REVISION=DOC_REVISION and b.OBJECT_TYPE=" + ((int)CESENUM_DMLOG_OBJTYPE.ObjectDoc).ToString();
            sql += " left join ES_DMDOC d on d.DOC_ID = b.OBJECT_ID and d.REVISION=DOC_REVISION and b.OBJECT_TYPE=" + ((int)CESENUM_DMLOG_OBJTYPE.ObjectDoc).ToString();
            sql += " where b.LOG_ID = a.LOG_ID";
            // Oracle and Dameng use COALESCE in place of ISNULL. Both take the first non-null
            // argument, so results match.
            if (m_oDba.DBMSType == DBMSTypes.Oracle || m_oDba.DBMSType == DBMSTypes.Dameng)
                sql = sql.Replace("ISNULL", "COALESCE");

            // Parameter indexes follow the order of the ? placeholders in the appended clauses.
            cESParams filter = new cESParams();
            // Any object type not handled below adds no filter, so every log detail row is
            // returned.
            if (objectType == CESENUM_DMLOG_OBJTYPE.ObjectRepository)
            {
                filter.SetInt(0, "REPOSITORY_ID", objectId);

                sql += " and b.REPOSITORY_ID = ?";
            }
            else if (objectType == CESENUM_DMLOG_OBJTYPE.ObjectFolder)
            {
                filter.SetInt(0, "FOLDER_ID", objectId);

                // A folder matches its own rows and those of everything beneath it. SQL Server
                // tests the hierarchyid with IsDescendantOf. Other DBMSs test whether the detail
                // path starts with the folder's path string.
                if (m_oDba.DBMSType == DBMSTypes.SQLServer)
                    sql += " and exists (select 1 from ES_DMFOLDER c where c.FOLDER_ID = ? and b.PATH_ID.IsDescendantOf(c.PATH_ID) = 1)";
                else
                    sql += " and exists (select 1 from ES_DMFOLDER c where c.FOLDER_ID = ? and b.PATH_ID like CONCAT(c.PATH_ID,'%'))";
            }
            else if (objectType == CESENUM_DMLOG_OBJTYPE.ObjectDoc)
            {
                filter.SetInt(0, "OBJECT_ID", objectId);
                filter.SetInt(1, "OBJECT_TYPE", (int)objectType);

                sql += " and b.OBJECT_ID = ? and b.OBJECT_TYPE = ?";
            }


            // order by
            string orderField = "";
            // orderBy is used only when it looks like a column name, optionally dotted, such as
            // USER_NAME or b.LOG_ID. With sortMode 1 it sorts ascending, otherwise descending:
            // USER_NAME with sortMode 0 gives "USER_NAME Desc". Anything else falls back to newest
            // first.
            if (!string.IsNullOrEmpty(orderBy) && System.Text.RegularExpressions.Regex.IsMatch(orderBy, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                orderField = sortMode == 1 ? orderBy + " Asc" : orderBy + " Desc";
            else
                orderField = "OP_TIME Desc";
            if (!string.IsNullOrEmpty(orderField))
                sql += " order by " + orderField;


            // Paging and the total row count, returned through rowCount, are left to SqlHelper. On
            // an exception the method returns null with the error set.
            return SqlHelper.getPageData(this.dba, sql, pageSize, pageIndex, ref rowCount, this.st.dbMajorVersion, false, false, filter);

        }
        catch (Exception ex)
        {
            base.SetErr(ex);
            return null;
        }
    }


}
