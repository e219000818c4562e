/*
 * Stores baselines, which are snapshots of one repository's folder tree and document revisions, in
 * ES_DMBASELINE with folder and document child tables. Init_ describes the tables to the BOSet
 * base, and _SetBO and _GetBO move values between ESDmBaseLine objects and table rows. GetOne
 * reads a baseline by id and GetAll reads by repository. CreateBaseLine works in one transaction:
 * it allocates an id, copies every folder and every document revision of the repository into child
 * rows, saves them, then copies link and dependency rows with raw SQL. Create and Delete each
 * write a log entry only after commit. Connect or JoinTrans must run before CreateBaseLine,
 * because they create the folder and log repositories.
 */
using CLDBCommon;
using DataModel;
using System;
using System.Linq;

public class ESDmBaseLineRepo : BOSet
{
    /// <summary>
    /// Connects this set, then builds the folder and log repositories for the same DBMS. The folder
    /// and document repositories join this object's transaction, so their reads in CreateBaseLine
    /// run inside it. The log repository connects separately from the same state.
    /// </summary>
    public void Connect(CESTypeConnState st)
    {
        base.Connect(st, "", "");
        m_oESDmFolderRepo = new ESDmFolderRepo(st.dbmsType);
        m_oESDmLogRepo = new ESDmLogRepo(st.dbmsType);
        m_oESDmFolderRepo.JoinTrans(this);
        m_oESDmDocRepo.JoinTrans(this);
        m_oESDmLogRepo.Connect(st);
    }

    /// <summary>
    /// Wires the same nested repositories as Connect, but first attaches to another operator's
    /// transaction. The DBMS type is read from base.st, so base.JoinTrans must run first.
    /// </summary>
    internal void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        m_oESDmFolderRepo = new ESDmFolderRepo(base.st.dbmsType);
        m_oESDmLogRepo = new ESDmLogRepo(base.st.dbmsType);
        m_oESDmFolderRepo.JoinTrans(this);
        m_oESDmDocRepo.JoinTrans(this);
        m_oESDmLogRepo.Connect(base.st);
    }

    private ESDmFolderRepo m_oESDmFolderRepo;
    /// <summary>
    /// Built at construction, while the folder and log repositories stay null until Connect or
    /// JoinTrans runs.
    /// </summary>
    private ESDmDocRepo m_oESDmDocRepo = new ESDmDocRepo();
    private ESDmLogRepo m_oESDmLogRepo;

    /// <summary>
    /// Only describes the tables; no database call works until Connect or JoinTrans has run.
    /// </summary>
    public ESDmBaseLineRepo(DBMSTypes dbmsType)
    {
        Init_(dbmsType);
    }
    public ESDmBaseLineRepo(CESTypeConnState st)
    {
        Init_(st.dbmsType);
        Connect(st);
    }
    /// <summary>
    /// The schema is built by the overload that takes the DBMS type, because the PATH_ID definition
    /// depends on it.
    /// </summary>
    protected override void Init_()
    {
        // not used
    }
    private void Init_(DBMSTypes dbmsType)
    {
        SetMainTable("ES_DMBASELINE", "", "", "", "", "");
        AddFldInMain("BASELINE_ID", ESDataTypes.DT_Int, "", "", 0, true, CESEnum_SysId.Wssid, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("REPOSITORY_ID", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.Wssid, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("BASELINE_NAME", ESDataTypes.DT_String, "", "", 50, false, CESEnum_SysId.Wssid, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("CREATE_TIME", ESDataTypes.DT_DateTime, "", "", 0, false, CESEnum_SysId.Wssid, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("DESCRIPTION", ESDataTypes.DT_String, "", "", 500, false, CESEnum_SysId.Wssid, false, "", "", 0, false, true, "", false, false);
        // Declares BASELINE_NAME together with REPOSITORY_ID as an alternate key of the main
        // table.
        MainTable.AddAk("BASELINE_NAME,REPOSITORY_ID");

        // Folder snapshot rows, keyed by the two fields flagged true in that position: BASELINE_ID
        // and FOLDER_ID.
        AddSubTable("ES_DMBASELINE_FOLDER", "", "", "", false, Enum_SaveAction.Add2DB_Replace, Enum_RelaType.OneToMany_Comp, "", "");
        AddFldInSub("ES_DMBASELINE_FOLDER", "BASELINE_ID", ESDataTypes.DT_Int, "", "", 0, true, CESEnum_SysId.Wssid, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_DMBASELINE_FOLDER", "FOLDER_ID", ESDataTypes.DT_Int, "", "", 0, true, CESEnum_SysId.Wssid, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_DMBASELINE_FOLDER", "FOLDER_NAME", ESDataTypes.DT_String, "", "", 256, false, CESEnum_SysId.Wssid, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_DMBASELINE_FOLDER", "PARENT_FOLDER_ID", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.Wssid, false, "", true, "", false, false, false, false);
        // On SQL Server, PATH_ID gets an extra column argument, the expression PATH_ID.ToString()
        // and a final flag set. On other DBMSs it is a plain string field of the same length.
        if (dbmsType == DBMSTypes.DBMS_SQLSERVER)
        {
            AddFldInSub("ES_DMBASELINE_FOLDER", "PATH_ID", ESDataTypes.DT_String, "", "PATH_ID", 500, false, CESEnum_SysId.Wssid, false, "PATH_ID.ToString()", true, "", false, false, false, true);
        }
        else
        {
            AddFldInSub("ES_DMBASELINE_FOLDER", "PATH_ID", ESDataTypes.DT_String, "", "", 500, false, CESEnum_SysId.Wssid, false, "", true, "", false, false, false, false);
        }
        AddFldInSub("ES_DMBASELINE_FOLDER", "PATH_NAME", ESDataTypes.DT_String, "", "", 1000, false, CESEnum_SysId.Wssid, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_DMBASELINE_FOLDER", "FOLDER_LEVEL", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.Wssid, false, "", true, "", false, false, false, false);
        AddFk("ES_DMBASELINE_FOLDER", "BASELINE_ID", "BASELINE_ID", Enum_DelAction.Cascade, Enum_DelAction.NoCheck);

        // One row for each captured document, holding the revision it had when the baseline was
        // taken.
        AddSubTable("ES_DMBASELINE_DOCS", "", "", "", false, Enum_SaveAction.Add2DB_Replace, Enum_RelaType.OneToMany_Comp, "", "");
        AddFldInSub("ES_DMBASELINE_DOCS", "BASELINE_ID", ESDataTypes.DT_Int, "", "", 0, true, CESEnum_SysId.Wssid, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_DMBASELINE_DOCS", "DOC_ID", ESDataTypes.DT_Int, "", "", 0, true, CESEnum_SysId.Wssid, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_DMBASELINE_DOCS", "REVISION", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.Wssid, false, "", true, "", false, false, false, false);
        AddFk("ES_DMBASELINE_DOCS", "BASELINE_ID", "BASELINE_ID", Enum_DelAction.Cascade, Enum_DelAction.NoCheck);

        // These two tables get no field definitions here. CreateBaseLine fills them with raw SQL,
        // and here they are only registered with cascade delete on BASELINE_ID.
        AddFk("ES_DMBASELINE_DOC_LINK", "BASELINE_ID", "BASELINE_ID", Enum_DelAction.Cascade, Enum_DelAction.NoCheck);
        AddFk("ES_DMBASELINE_DOC_DEPEND", "BASELINE_ID", "BASELINE_ID", Enum_DelAction.Cascade, Enum_DelAction.NoCheck);
    }

    /// <summary>
    /// The key field receives both the current id and BaseLineId_0, the id as loaded. CREATE_TIME
    /// is stamped with the current time on every call and never taken from x.
    /// </summary>
    private void _SetBO(ESDmBaseLine x, int index = 0)
    {
        MainTable.SetFldValue("BASELINE_ID", x.BaseLineId, x.BaseLineId_0, index);
        MainTable.SetFldValue("REPOSITORY_ID", x.RepositoryId, index);
        MainTable.SetFldValue("BASELINE_NAME", x.BaseLineName, index);
        MainTable.SetFldValueCurrentTime("CREATE_TIME", index);
        MainTable.SetFldValue("DESCRIPTION", x.Description, index);
    }
    private void _SetBO_Folder(ESDmBaseLineFolder x, int index = 0)
    {
        BOTable oBOTable = SubTable("ES_DMBASELINE_FOLDER");
        oBOTable.SetFldValue("BASELINE_ID", x.BaseLineId, index);
        oBOTable.SetFldValue("FOLDER_ID", x.FolderId, index);
        oBOTable.SetFldValue("FOLDER_NAME", x.FolderName, index);
        oBOTable.SetFldValue("PARENT_FOLDER_ID", x.ParentFolderId, index);
        oBOTable.SetFldValue("PATH_ID", x.PathId, index);
        oBOTable.SetFldValue("PATH_NAME", x.PathName, index);
        oBOTable.SetFldValue("FOLDER_LEVEL", x.FolderLevel, index);
    }
    private void _SetBO_Doc(ESDmBaseLineDoc x, int index = 0)
    {
        BOTable oBOTable = SubTable("ES_DMBASELINE_DOCS");
        oBOTable.SetFldValue("BASELINE_ID", x.BaseLineId, index);
        oBOTable.SetFldValue("DOC_ID", x.DocId, index);
        oBOTable.SetFldValue("REVISION", x.Revision, index);
    }

    /// <summary>
    /// Builds a baseline from row index of the main table and marks it as stored. BaseLineId_0
    /// starts equal to BaseLineId, the same pair that _SetBO writes back.
    /// </summary>
    private ESDmBaseLine _GetBO(int index = 0)
    {
        ESDmBaseLine x = new ESDmBaseLine();
        x.ExistsInDB = true;
        x.BaseLineId = MainTable.GetFldValue<int>("BASELINE_ID", index);
        x.BaseLineId_0 = x.BaseLineId;
        x.RepositoryId = MainTable.GetFldValue<int>("REPOSITORY_ID", index);
        x.BaseLineName = MainTable.GetFldValue<string>("BASELINE_NAME", index);
        x.CreateTime = MainTable.GetFldValue<DateTime>("CREATE_TIME", index);
        x.Description = MainTable.GetFldValue<string>("DESCRIPTION", index);
        return x;
    }

    /// <summary>
    /// Returns null both when the query fails and when no row matches. The base error state is the
    /// only way to tell the two apart.
    /// </summary>
    public ESDmBaseLine GetOne(int baseLineId)
    {
        ClearErr();
        ClearValuesAndFilter();

        MainTable.SetFilter("BASELINE_ID", baseLineId);

        if (!GetOne(false, "", "", true))
        {
            return null;
        }

        if (MainTable.RecordNum == 0)
        {
            return null;
        }

        ESDmBaseLine x = _GetBO();
        // Unlike the items built in GetAll, the single result is also passed through AfterSave_.
        x.AfterSave_();

        return x;
    }
    /// <summary>
    /// Returns null on query failure, but an empty list when the repository has no baselines.
    /// </summary>
    public ESDmBaseLines GetAll(int repositoryId)
    {
        ClearErr();
        ClearValuesAndFilter();

        MainTable.SetFilter("REPOSITORY_ID", repositoryId);

        if (!GetList(true, false, "", false, "", "", false))
        {
            return null;
        }

        ESDmBaseLines list = new ESDmBaseLines();

        if (MainTable.RecordNum == 0)
        {
            return list;
        }

        ESDmBaseLine item;
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            item = _GetBO(i);
            list.Add(item);

        }

        return list;
    }

    public bool CreateBaseLine(ESDmBaseLine x)
    {
        bool bTrans = false;
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            // bTrans records whether this call opened the transaction; the finally block hands it
            // to EndTrans.
            BeginTrans(ref bTrans);

            // The new id is drawn from the baseline system id sequence before any rows are staged,
            // so every child row can carry it.
            x.BaseLineId = DBHelper.GetSysId(dba, CESEnum_SysId.DmBaseLine, 1);

            _SetBO(x);

            // m_oESDmFolderRepo is null unless Connect or JoinTrans ran, so this read depends on
            // that setup.
            ESDmFolders folderColl = m_oESDmFolderRepo.GetAll(x.RepositoryId);
            ESDmBaseLineFolder subFolder;
            int index = 0;
            // Each folder fills the next row of the folder sub-table; for example, three folders
            // fill rows 0, 1 and 2.
            foreach (ESDmFolder folder in folderColl)
            {
                subFolder = new ESDmBaseLineFolder();
                subFolder.BaseLineId = x.BaseLineId;
                subFolder.FolderId = folder.FolderId;
                subFolder.FolderName = folder.FolderName;
                subFolder.ParentFolderId = folder.ParentFolderId;
                subFolder.PathId = folder.PathId;
                subFolder.PathName = folder.PathName;
                subFolder.FolderLevel = folder.FolderLevel;

                _SetBO_Folder(subFolder, index);
                index++;
            }

            // Documents are read for the same repository. index restarts at 0 because they go into
            // a separate sub-table.
            ESDmDocs docColl = m_oESDmDocRepo.GetAll(CESENUM_DMDOCS_FILTER.DOC_REPOSITORYID, x.RepositoryId, false, "");
            index = 0;
            ESDmBaseLineDoc subDoc;
            foreach (ESDmDoc doc in docColl)
            {
                subDoc = new ESDmBaseLineDoc();
                subDoc.BaseLineId = x.BaseLineId;
                subDoc.DocId = doc.DocId;
                subDoc.Revision = doc.Revision;

                _SetBO_Doc(subDoc, index);
                index++;
            }


            // Saves the staged main row together with the folder and document sub-table rows.
            if (!Add(true, "", true))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            // The placeholders are filled by position. BASELINE_ID feeds the select-list ? and
            // REPOSITORY_ID feeds the where-clause ?. Both statements below use the same object.
            CLDBCommon.cESParams oParams = new CLDBCommon.cESParams();
            oParams.SetInt(0, "BASELINE_ID", x.BaseLineId);
            oParams.SetInt(1, "REPOSITORY_ID", x.RepositoryId);
            // Copies every link from a document in the repository. Each row pairs the link target
            // with that target's current revision, read from ES_DMDOC c.
            string strSql = "insert into ES_DMBASELINE_DOC_LINK";
            strSql += "(BASELINE_ID,DOC_ID,LINKTO_DOC_ID,LINKTO_REVISION)";
            strSql += " select ?,b.DOC_ID,b.LINKTO_DOC_ID,c.REVISION";
            strSql += " from ES_DMDOC a,ES_DMDOC_LINK b,ES_DMDOC c";
            strSql += " where a.REPOSITORY_ID=? and b.DOC_ID=a.DOC_ID";
            strSql += " and c.DOC_ID=b.LINKTO_DOC_ID";
            if (!dba.ExecSql(ref strSql, oParams))
            {
                SetErr(dba.errDescription, dba.errNumber);
                return false;
            }

            // Runs the same join, restricted to links with DEPENDON=1, and stores the target as
            // DEPENDON_DOC_ID. Every dependency row therefore also appears as a link row.
            strSql = "insert into ES_DMBASELINE_DOC_DEPEND";
            strSql += "(BASELINE_ID,DOC_ID,DEPENDON_DOC_ID,DEPENDON_REVISION)";
            strSql += " select ?,b.DOC_ID,b.LINKTO_DOC_ID,c.REVISION";
            strSql += " from ES_DMDOC a,ES_DMDOC_LINK b,ES_DMDOC c";
            strSql += " where a.REPOSITORY_ID=? and b.DOC_ID=a.DOC_ID";
            strSql += " and c.DOC_ID=b.LINKTO_DOC_ID and b.DEPENDON=1";
            if (!dba.ExecSql(ref strSql, oParams))
            {
                SetErr(dba.errDescription, dba.errNumber);
                return false;
            }

            // The log is written only after a successful commit, so a failed commit leaves no log
            // entry.
            if (!CommitTrans(ref bTrans))
            {
                return false;
            }

            // save log
            NewLogSaveOrDelete(x, CESENUM_DMLOG_OPTYPE.Add);

            return true;
        }
        catch (System.Exception ex)
        {
            SetErr(ex);
            RollbackTrans(ref bTrans);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    /// <summary>
    /// Loads the baseline before the transaction starts, so its id, name and repository are still
    /// available for the log once the row is gone.
    /// </summary>
    public bool Delete(int baseLineId)
    {
        bool bTrans = false;
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            ESDmBaseLine x = GetOne(baseLineId);

            BeginTrans(ref bTrans);

            MainTable.SetFilter("BASELINE_ID", x.BaseLineId);
            // Deletes the filtered main row through the base class; the child tables are
            // registered in Init_ with cascade delete actions.
            if (!base.Delete(true))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            if (!CommitTrans(ref bTrans))
            {
                return false;
            }

            // save log
            NewLogSaveOrDelete(x, CESENUM_DMLOG_OPTYPE.Del);

            return true;
        }
        catch (System.Exception ex)
        {
            SetErr(ex);
            RollbackTrans(ref bTrans);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Any opType other than Add is logged with the delete texts. The description combines a
    /// resource text with the baseline name, and the entry is saved through the shared connection
    /// state st, tagged with the baseline id and repository.
    /// </summary>
    private void NewLogSaveOrDelete(ESDmBaseLine x, CESENUM_DMLOG_OPTYPE opType)
    {
        string LogOperate;
        string LogDesc;
        if (opType == CESENUM_DMLOG_OPTYPE.Add)
        {
            LogOperate = ResourceExternal.LoadResString("R1002");
            LogDesc = ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1003"), x.BaseLineName);
        }
        else
        {
            LogOperate = ResourceExternal.LoadResString("R1004");
            LogDesc = ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1005"), x.BaseLineName);
        }

        DmLogHelper.SaveNewLog(st, LogOperate, "", x.BaseLineId,
            CESENUM_DMLOG_OBJTYPE.BaseLine, opType,
            LogDesc, x.RepositoryId);
    }

    public bool DownLoad(string localFolder, int baseLineId)
    {
        ClearErr();

        // Uses the document repository's GetAll overload that takes only the baseline id.
        ESDmDocs docColl = m_oESDmDocRepo.GetAll(baseLineId);
        if (docColl == null)
        {
            SetErr(m_oESDmDocRepo.ErrInfo);
            return false;
        }

        // An empty document list counts as success with nothing to download.
        if (docColl.Count == 0)
        {
            return true;
        }

        foreach (ESDmDoc doc in docColl)
        {
            // Each result is discarded, so true means the list was read and every call returned.
            m_oESDmDocRepo.DownLoad(doc, localFolder, true, false);
        }

        return true;
    }

}
