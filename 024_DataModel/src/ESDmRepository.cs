/*
 * Keeps document-repository records in the ES_DMREPOSITORY table and mirrors each repository on a
 * remote share through NfsWrapper. Creating a repository checks the path, builds the share
 * directories, adds a root folder, the main row and a manager entry inside one transaction.
 * Renames are pushed to the root folder, and deletes remove the folder tree and row before
 * renaming the physical folder. Backup and copy operations first compare the stored document sizes
 * with the target disk's free space. Connect must run before the folder and log repositories
 * exist, and every public call resets the shared table values and filters before use.
 */
using CLDBCommon;
using ESCore;
using ESNfsWrapper;
using System;
using System.Collections.Generic;
using System.Xml;

public class ESDmRepository : BOSet
{
    /// <summary>
    /// Null until Connect builds it with the connection's DBMS type; it is joined to this object's
    /// transaction so folder writes follow the same commit or rollback.
    /// </summary>
    private ESDmFolderRepo m_oESDmFolderRepo;
    /// <summary>
    /// Null until Connect. Unlike the folder and auth repositories it is connected on its own, and
    /// Delete saves its log only after the commit.
    /// </summary>
    private ESDmLogRepo m_oESDmLogRepo;
    private NfsWrapper m_oNfsWrapper = new();
    /// <summary>
    /// Built at construction but joined to this object's transaction only in Connect; manager rows
    /// are written through it.
    /// </summary>
    private ESDmAuthRepo m_oESDmAuthRepo = new();

    /// <summary>
    /// Passes through the data port reported by the NFS wrapper, which is set up when Connect runs.
    /// </summary>
    public int dataPort()
    {
        return m_oNfsWrapper.dataPort;
    }

    /// <summary>
    /// Only defines the table layout; Connect must be called before any database or share
    /// operation, because the folder and log repositories are created there.
    /// </summary>
    public ESDmRepository()
    {
        Init_();
    }

    public ESDmRepository(CESTypeConnState st)
    {
        Init_();
        Connect(st);
    }

    /// <summary>
    /// The base connection comes first so that JoinTrans can attach the folder and auth
    /// repositories to a live transaction owner. The log repository gets its own Connect instead.
    /// </summary>
    public void Connect(CESTypeConnState st)
    {
        base.Connect(st, "", "");
        
        m_oNfsWrapper.Connect(st);
        m_oESDmFolderRepo = new(st.dbmsType);
        m_oESDmLogRepo = new (st.dbmsType);

        m_oESDmFolderRepo.JoinTrans(this);
        m_oESDmAuthRepo.JoinTrans(this);
        m_oESDmLogRepo.Connect(st);
    }

    /// <summary>
    /// Declares the ES_DMREPOSITORY columns with their types and text lengths, two AddAk entries,
    /// and the ES_DMMANAGE child table that links repositories to user ids one-to-many.
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_DMREPOSITORY", "", "", "", "", "");

        #region REPOSITORY_ID
        // REPOSITORY_ID is the only main-table field declared with the sixth argument true; new
        // ids come from DBHelper.GetSysId in _Add when the caller leaves it at 0.
        AddFldInMain("REPOSITORY_ID", ESDataTypes.ESDT_Int, "", "", 0, true, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region FOLDER_ID
        AddFldInMain("FOLDER_ID", ESDataTypes.ESDT_Int, "", "", 0, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region NAME
        AddFldInMain("NAME", ESDataTypes.ESDT_Text, "", "", 256, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region SERVER
        AddFldInMain("SERVER", ESDataTypes.ESDT_Text, "", "", 256, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region PORT
        AddFldInMain("PORT", ESDataTypes.ESDT_Int, "", "", 0, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region WinUser
        AddFldInMain("WinUser", ESDataTypes.ESDT_Text, "", "", 50, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region WinUserPwd
        AddFldInMain("WinUserPwd", ESDataTypes.ESDT_Text, "", "", 50, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region PHYPATH
        AddFldInMain("PHYPATH", ESDataTypes.ESDT_Text, "", "", 256, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region REPOSITORY_DESC
        AddFldInMain("REPOSITORY_DESC", ESDataTypes.ESDT_Text, "", "", 500, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region CREATOR_ID
        AddFldInMain("CREATOR_ID", ESDataTypes.ESDT_Int, "", "", 0, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region CREATOR_NAME
        AddFldInMain("CREATOR_NAME", ESDataTypes.ESDT_Text, "", "", 50, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region CREATE_TIME
        AddFldInMain("CREATE_TIME", ESDataTypes.ESDT_Date, "", "", 0, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region HistoryPart
        AddFldInMain("HistoryPart", ESDataTypes.ESDT_Int, "", "", 0, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region HistoryRecords
        AddFldInMain("HistoryRecords", ESDataTypes.ESDT_Int, "", "", 0, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region ClearTempFile
        // ClearTempFile and SetFileReadOnly are booleans on ESDm but are stored as ints: _SetBO
        // writes 1 or 0, and _GetBO treats only 1 as true.
        AddFldInMain("ClearTempFile", ESDataTypes.ESDT_Int, "", "", 0, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion

        #region SetFileReadOnly
        AddFldInMain("SetFileReadOnly", ESDataTypes.ESDT_Int, "", "", 0, false, CESEnum_SysId.ESDT_SM_NONE, false, "", "", 0, false, true, "", false, false, false);
        #endregion


        // FOLDER_ID and NAME are registered through AddAk; _Update keeps the root folder's name
        // equal to NAME when a repository is renamed.
        base.MainTable.AddAk("FOLDER_ID", 0);
        base.MainTable.AddAk("NAME", 0);

        AddSubTable("ES_DMMANAGE", "", "", "", false, Enum_SaveAction.SA_BSINGLE, Enum_RelaType.BOS_1MANY, "", "");
        #region REPOSITORY_ID
        AddFldInSub("ES_DMMANAGE", "REPOSITORY_ID"
            , ESDataTypes.ESDT_Int, "", "", 0, true
            , CESEnum_SysId.ESDT_SM_NONE, false, "", true
            , "", false, false, false, false);
        #endregion

        #region USER_ID
        AddFldInSub("ES_DMMANAGE", "USER_ID"
            , ESDataTypes.ESDT_Int, "", "", 0, true
            , CESEnum_SysId.ESDT_SM_NONE, false, "", true
            , "", false, false, false, false);
        #endregion

        // Links ES_DMMANAGE.REPOSITORY_ID to the main key, with DA_Refused as the first delete
        // action and DA_None as the second.
        AddFk("ES_DMMANAGE", "REPOSITORY_ID", "REPOSITORY_ID"
            , Enum_DelAction.DA_Refused, Enum_DelAction.DA_None);
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Copies an ESDm into row index of the main table. REPOSITORY_ID is given both the current and
    /// the original id (RepositoryId_0), so an update can carry both values.
    /// </summary>
    private void _SetBO(ESDm x, int index = 0)
    {
        #region SetFld

        base.MainTable.SetFldValue("REPOSITORY_ID", x.RepositoryId, x.RepositoryId_0, index, null, 0, true, false);
        base.MainTable.SetFldValue("FOLDER_ID", x.FolderId, index, false, null, 0, true, false, true);
        base.MainTable.SetFldValue("NAME", x.Name, index, false, null, 0, true, false, true);
        base.MainTable.SetFldValue("SERVER", x.Server, index, false, null, 0, true, false, true);
        base.MainTable.SetFldValue("PORT", x.Port, index, false, null, 0, true, false, true);
        base.MainTable.SetFldValue("WinUser", x.WinUser, index, false, null, 0, true, false, true);
        base.MainTable.SetFldValue("WinUserPwd", x.WinUserPwd, index, false, null, 0, true, false, true);
        base.MainTable.SetFldValue("PHYPATH", x.Phypath, index, false, null, 0, true, false, true);
        base.MainTable.SetFldValue("REPOSITORY_DESC", x.RepositoryDesc, index, false, null, 0, true, false, true);

        // A record not yet in the database is stamped with the current time. An existing one
        // writes back its loaded CreateTime, so updates keep the original creation date.
        if (!x.ExistsInDB)
            base.MainTable.SetFldValueCurrentTime("CREATE_TIME", index);
        else
            base.MainTable.SetFldValue("CREATE_TIME", x.CreateTime, index, false, null, 0, true, false, true);

        base.MainTable.SetFldValue("CREATOR_ID", x.CreatorId, index, false, null, 0, true, false, true);
        base.MainTable.SetFldValue("CREATOR_NAME", x.CreatorName, index, false, null, 0, true, false, true);
        
        base.MainTable.SetFldValue("HistoryPart", x.HistoryPart, index, false, null, 0, true, false, true);
        base.MainTable.SetFldValue("HistoryRecords", x.HistoryRecords, index, false, null, 0, true, false, true);
        base.MainTable.SetFldValue("ClearTempFile", x.ClearTempFile? 1: 0, index, false, null, 0, true, false, true);
        base.MainTable.SetFldValue("SetFileReadOnly", x.SetFileReadonly? 1: 0, index, false, null, 0, true, false, true);

        #endregion

    }
    /// <summary>
    /// Builds an ESDm from row index and marks it as existing, which makes the next Save call take
    /// the update branch instead of _Add.
    /// </summary>
    private ESDm _GetBO(int index = 0)
    {
        ESDm x = new()
        {
            ExistsInDB = true,
            RepositoryId = base.MainTable.GetFldValue<int>("REPOSITORY_ID", index, false),
            FolderId = base.MainTable.GetFldValue<int>("FOLDER_ID", index, false),
            Name = base.MainTable.GetFldValue<string>("NAME", index, false),
            Server = base.MainTable.GetFldValue<string>("SERVER", index, false),
            Port = base.MainTable.GetFldValue<int>("PORT", index, false),
            WinUser = base.MainTable.GetFldValue<string>("WinUser", index, false),
            WinUserPwd = base.MainTable.GetFldValue<string>("WinUserPwd", index, false),
            Phypath = base.MainTable.GetFldValue<string>("PHYPATH", index, false),
            RepositoryDesc = base.MainTable.GetFldValue<string>("REPOSITORY_DESC", index, false),
            CreateTime = base.MainTable.GetFldValue<DateTime>("CREATE_TIME", index, false),
            CreatorId = base.MainTable.GetFldValue<int>("CREATOR_ID", index, false),
            CreatorName = base.MainTable.GetFldValue<string>("CREATOR_NAME", index, false),
            HistoryPart = base.MainTable.GetFldValue<int>("HistoryPart", index, false),
            HistoryRecords = base.MainTable.GetFldValue<int>("HistoryRecords", index, false),
            ClearTempFile = base.MainTable.GetFldValue<int>("ClearTempFile", index, false) == 1,
            SetFileReadonly = base.MainTable.GetFldValue<int>("SetFileReadOnly", index, false) == 1,
        };

        // These snapshots of the loaded id and name let _Update, SaveTransfer and SaveLog detect a
        // rename by comparing Name with Name_0.
        x.RepositoryId_0 = x.RepositoryId;
        x.Name_0 = x.Name;
        return x;
    }

    /// <summary>
    /// Returns null both when the query fails and when no row matches, so callers cannot tell the
    /// two apart without checking the error state. With getFilesInfo, a failed size query also
    /// turns the whole result into null.
    /// </summary>
    public ESDm GetOne(int repositoryId, bool getFilesInfo = false)
    {
        ClearErr();
        ClearValuesAndFilter();

        base.MainTable.SetFilter("REPOSITORY_ID", repositoryId, "=");

        if (! base.MainTable.GetOne(""))
            return null;

        if (base.MainTable.RecordNum == 0)
            return null;
        
        ESDm x = _GetBO();
        // Called on a freshly loaded object, as Save does after a successful write.
        x.AfterSave_();

        if (getFilesInfo)
        {
            long totalSize = 0;
            Int32 fileNum = 0;
            string fileSize = "";
            if (!GetFilesInfo(repositoryId, ref totalSize, ref fileNum, ref fileSize))
                return null;

            x.TotalSize = totalSize;
            x.FileNum= fileNum;
            x.FileSize = fileSize;
        }

        return x;
    }

    /// <summary>
    /// Filters on the ES_DMMANAGE child table, so the list holds only repositories that have a
    /// manager row for userId. It returns an empty list when nothing matches, and null on query
    /// failure or exception.
    /// </summary>
    public ESDms GetAllCanManage(int userId)
    {
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            SubTable("ES_DMMANAGE").SetFilter("USER_ID", userId, "=");

            if (!GetList(false, false, "REPOSITORY_ID"))
                return null;

            ESDms xs = new();

            if (MainTable.RecordNum == 0)
                return xs;

            for (var i = 0; i < MainTable.RecordNum; i++)
            {
                ESDm x = _GetBO(i);
                xs.Add(x);
            }

            return xs;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return null;
        }
        
    }

    /// <summary>
    /// Dispatches on ExistsInDB: new objects go through _Add; existing ones are first checked
    /// against the remote share with their stored credentials, then updated. The log is written
    /// only after a successful commit. EndTrans in finally runs on every exit, including the early
    /// false returns.
    /// </summary>
    public bool Save(ESDm x)
    {
        bool bTransInit = false;

        try
        {
            ClearErr();
            ClearValuesAndFilter();

            BeginTrans(ref bTransInit);

            bool bNew = ! x.ExistsInDB;

            if (bNew)
            {
                if(!_Add(x))
                    return false;
            }
            else
            {
                // Only an update checks the remote share here; _Add reaches the share instead
                // through CreateNfsSubDir.
                if (!CheckRemoteValid(x))
                    return false;

                if (!_Update(x))
                    return false;

            }

            if (!CommitTrans(ref bTransInit))
                return false;

            SaveLog(x, bNew);

            // Runs after the commit and the log, so the saved object is stamped only once the
            // database write has succeeded.
            x.AfterSave_();
            return true;

        }
        catch (Exception ex)
        {
            SetErr("Error in ESDmRepository.Save: " + ex.Message);
            RollbackTrans(ref bTransInit);
            return false;
        }
        finally
        {
            EndTrans(bTransInit);
        }
    }

    /// <summary>
    /// The order matters. Path overlap is checked before any directory is created, and the root
    /// folder is created before the main row because its id fills FOLDER_ID. The creator becomes
    /// the first manager. Each failure copies the failing component's error and stops.
    /// </summary>
    private bool _Add(ESDm x)
    {
        //检查Phypath是否存在
        if (!CheckPhypathIsValid(x))
            return false;

        //在Nfs共享中创建子目录
        if (!CreateNfsSubDir(x))
            return false;

        //创建资料库主记录
        if (x.RepositoryId == 0)
            x.RepositoryId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.ESDT_SY_DMREPOSITORY, 1);
        // NewRoot returns the new root folder id through folderId. It is stored on x before _SetBO
        // copies the object into the table.
        int folderId = 0;
        if(!m_oESDmFolderRepo.NewRoot(x.Name, x.RepositoryId, ref folderId))
        {
            SetErr(m_oESDmFolderRepo.ErrInfo);
            return false;
        }
        x.FolderId = folderId;

        // The creator fields always come from the current login, overwriting anything the caller
        // set on x.
        x.CreatorId = st.loginInfo.userId;
        x.CreatorName = st.loginInfo.userName;
        _SetBO(x);
        if (!MainTable.Add2DB())
        {
            SetErr(MainTable.ErrInfo);
            return false;
        }

        //保存资料库管理员
        if (!m_oESDmAuthRepo.SaveManager(x.RepositoryId, st.loginInfo.userId.ToString()))
        {
            SetErr(m_oESDmAuthRepo.ErrInfo);
            return false;
        }

        return true;
    }
    /// <summary>
    /// Writes the row, then renames the root folder when Name differs from the loaded Name_0. For
    /// example, renaming "Specs" to "Specs2" loads folder FolderId, sets its FolderName to "Specs2"
    /// and saves it, all in the caller's transaction.
    /// </summary>
    private bool _Update(ESDm x)
    {
        _SetBO(x);
        if (!MainTable.Update2DB())
        {
            SetErr(MainTable.ErrInfo);
            return false;
        }

        //如过修改了Name，同时修改ES_DMFOLDER的AK_DMFOLDERNAME
        if (x.Name != x.Name_0)
        {
            var folder = m_oESDmFolderRepo.GetOne(x.FolderId);
            if (folder == null)
            {
                SetErr(m_oESDmFolderRepo.ErrInfo);
                return false;
            }
            folder.FolderName = x.Name;
            if (!m_oESDmFolderRepo.Save(folder))
            {
                SetErr(m_oESDmFolderRepo.ErrInfo);
                return false;
            }
        }

        return true;
    }
    /// <summary>
    /// Loads the repository first, because its name, folder id and path are needed for the log and
    /// the rename. The folder tree is deleted through the folder repository, then the main row,
    /// then the first commit; the log is saved after that commit.
    /// </summary>
    public bool Delete(int repositoryId)
    {
        bool bTransInit = false;

        try
        {
            ClearErr();
            ClearValuesAndFilter();

            BeginTrans(ref bTransInit);

            // The result is used without a null check; an unknown id makes the next statement
            // throw, which the catch turns into a false return with a rollback.
            ESDm x = GetOne(repositoryId);

            //删除对应目录
            ESDmLog log = new(ResourceExternal.LoadResString(StringId.R1050), "",
                            repositoryId,
                            CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_OBJTYPE_Repo,
                            CESENUM_DMLOG_OPTYPE.ESENUM_DMLOG_OPTYPE_DeleteRepo,
                            ResourceExternal.ErrMsg(ResourceExternal.LoadResString(StringId.R1051), x.Name),
                            repositoryId, "." + x.FolderId.ToString() + ".", "", 0);
            if (!m_oESDmFolderRepo.Delete(x.FolderId, log))
            {
                SetErr(m_oESDmFolderRepo.ErrInfo);
                return false;
            }
            //删除记录
            MainTable.SetFilter("REPOSITORY_ID", repositoryId, "=");
            if (!MainTable.Delete(true, 0))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            if (!CommitTrans(ref bTransInit))
                return false;

            // Runs after the first commit, through the separately connected log repository.
            m_oESDmLogRepo.Save(log);


            //修改资料库的路径 x.Phypath => x.Phypath_history_13336123123_0 并修改历史表文件的路径

            var newPath = x.Phypath + "_history_" + DateTime.Now.Ticks.ToString() + "_" + Pubfunc.RandomNumber(2);
            //如果文件夹被正在上传或被其他进程占用,则无法从nfs中更改文件夹名称,因此只能让该文件夹保持不动.
            if (!m_oNfsWrapper.RenameFolder(repositoryId, "", newPath))
                return true;

            // After a successful rename, every ES_DMDOC_HISTORY row for this repository gets
            // REPOSITORY_PHYPATH set to the new folder path, and a second CommitTrans follows.
            x.Phypath = newPath;
            var paramst = new cESParams();
            paramst.SetText(0, "REPOSITORY_PHYPATH", newPath);
            var paramsw = new cESParams();
            paramsw.SetInt(0, "REPOSITORY_ID", repositoryId);

            if (!m_oDba.UpdateTable("ES_DMDOC_HISTORY", paramst, paramsw,""))
            {
                SetErr(m_oDba.errDescription, m_oDba.errNumber);
                return false;
            }
            if (!CommitTrans(ref bTransInit))
                return false;

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESDmRepository.Delete: " + ex.Message);
            RollbackTrans(ref bTransInit);
            return false;
        }
        finally
        {
            EndTrans(bTransInit);
        }
    }

    /// <summary>
    /// Calls getSpace with the stored server, port and credentials and ignores the returned text; a
    /// successful call is what counts as a reachable share.
    /// </summary>
    private bool CheckRemoteValid(ESDm x)
    {
        string result = "";
        if(!m_oNfsWrapper.getSpace(x.Server, x.Port, x.WinUser,x.WinUserPwd, ref result))
        {
            SetErr(m_oNfsWrapper.ErrInfo);
            return false;
        }
        return true;
    }
    /// <summary>
    /// Rejects a path that nests with another repository's path on the same server, in either
    /// direction; the repository's own row is excluded by id. For example, with an existing
    /// D:\docs, a new D:\docs\a fails because "D:\docs\a\" is LIKE "D:\docs\%". A new D:\docs2
    /// passes, because the appended backslash keeps it from matching "D:\docs\%".
    /// </summary>
    public bool CheckPhypathIsValid(ESDm x)
    {
        cESParams paramsa = new cESParams();
        paramsa.SetText(0, "SERVER", x.Server);
        // The parameters are bound in placeholder order: server, this path plus "\%" as a pattern
        // against stored paths, this path plus "\" matched against stored patterns, then the id to
        // exclude.
        paramsa.SetText(1, "PHYPATH", x.Phypath + "\\%");
        paramsa.SetText(2, "PHYPATH", x.Phypath + "\\");
        paramsa.SetInt(3, "REPOSITORY_ID", x.RepositoryId);

        string strsql = "select 1 from ES_DMREPOSITORY";
        strsql += " where (SERVER=? and (PHYPATH +'\\' like ? ESCAPE '''' or ? like PHYPATH +'\\%' ESCAPE ''''))";
        strsql += " and REPOSITORY_ID<>?";
        // Access joins strings with +, while the other database types use CONCAT; the condition is
        // otherwise the same.
        if (base.dba.DBMSType != DBMSTypes.Access)
        {
            strsql = "select 1 from ES_DMREPOSITORY";
            strsql += " where (SERVER=? and (CONCAT(PHYPATH,'\\') like ? ESCAPE '''' or ? like CONCAT(PHYPATH,'\\%') ESCAPE ''''))";
            strsql += " and REPOSITORY_ID<>?";
        }
        var rs = m_oDba.ExecQuery(strsql, paramsa);
        using (rs)
        {
            // An empty result means no overlapping repository exists, so the path is accepted.
            if (rs.eof)
                return true;

            SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString(StringId.R1044), x.Phypath));
            return false;
        }
    }
    /// <summary>
    /// Creates the repository root on the share, then its trunk, history and baseline
    /// subdirectories in that order. It stops at the first failure, so earlier directories may
    /// already exist when false is returned.
    /// </summary>
    private bool CreateNfsSubDir(ESDm x)
    {
        if (!m_oNfsWrapper.Mk(x.Server, x.Port, x.WinUser, x.WinUserPwd, x.Phypath, ""))
        {
            SetErr(m_oNfsWrapper.ErrInfo);
            return false;
        }

        if (!m_oNfsWrapper.Mk(x.Server, x.Port, x.WinUser, x.WinUserPwd, x.Phypath, "trunk"))
        {
            SetErr(m_oNfsWrapper.ErrInfo);
            return false;
        }

        if (!m_oNfsWrapper.Mk(x.Server, x.Port, x.WinUser, x.WinUserPwd, x.Phypath, "history"))
        {
            SetErr(m_oNfsWrapper.ErrInfo);
            return false;
        }

        if (!m_oNfsWrapper.Mk(x.Server, x.Port, x.WinUser, x.WinUserPwd, x.Phypath, "baseline"))
        {
            SetErr(m_oNfsWrapper.ErrInfo);
            return false;
        }

        return true;
    }

    /// <summary>
    /// A new repository logs its name. An update starts from one message and appends a second part
    /// only when the name changed, then formats it with the old and new names.
    /// </summary>
    private void SaveLog(ESDm x, bool bNew)
    {
        if (bNew)
        {
            DmLogHelper.SaveNewLog(st, ResourceExternal.LoadResString(StringId.R1045), "",
                x.RepositoryId,
                CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_OBJTYPE_Repo,
                CESENUM_DMLOG_OPTYPE.ESENUM_DMLOG_OPTYPE_NewRepo,
                ResourceExternal.ErrMsg(ResourceExternal.LoadResString(StringId.R1046), x.Name),
                x.RepositoryId, "." + x.FolderId.ToString() + ".", "", 0);

        }
        else
        {
            string s = ResourceExternal.LoadResString(StringId.R1047);
            if (x.Name != x.Name_0)
                s += ResourceExternal.LoadResString(StringId.R1048);
            s = ResourceExternal.ErrMsg(s, x.Name_0, x.Name);

            DmLogHelper.SaveNewLog(st, ResourceExternal.LoadResString(StringId.R1049), "",
                x.RepositoryId,
                CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_OBJTYPE_Repo,
                CESENUM_DMLOG_OPTYPE.ESENUM_DMLOG_OPTYPE_UpdateRepo,
                s,
                x.RepositoryId, "." + x.FolderId.ToString() + ".", "", 0);
        }
    }

    /// <summary>
    /// Reads the document count and sums SIZE_G, SIZE_M and SIZE_B for the repository, then
    /// combines them as G*1024*1024 + M*1024 + B. For example, G=2, M=3, B=100 gives
    /// 2097152+3072+100 = 2100324. An empty result set leaves the ref values unchanged and still
    /// returns true.
    /// </summary>
    public bool GetFilesInfo(int repositoryId, ref long totalSize, ref Int32 fileNum, ref string fileSize)
    {
        try
        {
            var strSql = "select count(*),sum(SIZE_G) as SIZE_G,sum(SIZE_M) as SIZE_M,sum(SIZE_B) as SIZE_B from ES_DMDOC where REPOSITORY_ID=?";
            var paramst=new cESParams();
            paramst.SetInt(0,"REPOSITORY_ID",repositoryId);

            var rs = m_oDba.ExecQuery(strSql, paramst);

            using (rs)
            {
                if (rs.eof)
                    return true;

                fileNum = rs.get_fieldsInt(0);
                fileSize = Pubfunc.GetFileSizeSpec(rs.get_fieldsInt(1), rs.get_fieldsInt(2), rs.get_fieldsInt(3));
                // Each part is widened to long before multiplying, so large SIZE_G sums do not
                // overflow int arithmetic.
                totalSize = ((long)rs.get_fieldsInt(1)) * 1024 * 1024 + ((long)rs.get_fieldsInt(2)) * 1024 + ((long)rs.get_fieldsInt(3));
                return true;
            }
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }

    /// <summary>
    /// Uses the same G/M/B formula as GetFilesInfo, but on ES_DMDOC_HISTORY and without a count
    /// column, so the indexes start at 0.
    /// </summary>
    private bool GetHistorySpace(int repositoryId, ref long totalSize)
    {
        try
        {
            var strSql = "select sum(SIZE_G) as SIZE_G,sum(SIZE_M) as SIZE_M,sum(SIZE_B) as SIZE_B from ES_DMDOC_HISTORY where REPOSITORY_ID=?";
            var paramst = new cESParams();
            paramst.SetInt(0, "REPOSITORY_ID", repositoryId);

            var rs = m_oDba.ExecQuery(strSql, paramst);

            using (rs)
            {
                if (rs.eof)
                    return true;

                totalSize = ((long)rs.get_fieldsInt(0)) * 1024 * 1024 + ((long)rs.get_fieldsInt(1)) * 1024 + ((long)rs.get_fieldsInt(2));
                return true;
            }
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }

    /// <summary>
    /// Encrypts the given text with SM4 through DBHelper, using the key written in the call.
    /// </summary>
    public string EncrpytWinUserPwd(string s)
    {
        return DBHelper.EncryptSM4(s, "<SM4_KEY_PLACEHOLDER>");
    }

    /// <summary>
    /// Checks free space on the target before backing up. The log reloads the repository through
    /// GetOne to get its name and folder id, which also resets the table filters.
    /// </summary>
    public bool BackUp(int repositoryId, string server, int port, string winUser, string winUserPwd, string dir, bool withHis = false)
    {
        
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            if (!_CheckNfsSpace(repositoryId, server, port, winUser, winUserPwd, dir, withHis))
                return false;

            if(!m_oNfsWrapper.backRepository(repositoryId,dir, withHis))
            {
                SetErr(m_oNfsWrapper.ErrInfo);
                return false;
            }

            //保存日志
            ESDm x = GetOne(repositoryId);
            DmLogHelper.SaveNewLog(st, ResourceExternal.LoadResString(StringId.R1061), "",
                repositoryId, CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_OBJTYPE_Repo,
                CESENUM_DMLOG_OPTYPE.ESENUM_DMLOG_OPTYPE_RepoBackup,
                ResourceExternal.ErrMsg(ResourceExternal.LoadResString(StringId.R1062), x.Name,dir),
                repositoryId, "." + x.FolderId.ToString() + ".", "", 0);

            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }

    /// <summary>
    /// Adds up the current documents, plus history documents when withHis is set, and compares the
    /// total with the target disk's free space from the XML that getSpace returns. That XML is
    /// expected to hold disk elements with name and freeSpace attributes.
    /// </summary>
    private bool _CheckNfsSpace(int repositoryId, string server, int port, string winUser, string winUserPwd, string dir, bool withHis = false)
    {
        long totalSize = 0;
        Int32 fileNum = 0;
        string fileSize = "";
        
        //获取具体文件数
        if (!GetFilesInfo(repositoryId, ref totalSize, ref fileNum, ref fileSize))
            return false;
        
        //加上历史文档大小
        if (withHis)
        {
            long totalSize_his = 0;
            if (!GetHistorySpace(repositoryId, ref totalSize_his))
                return false;
            totalSize = totalSize + totalSize_his;
        }

        //获取对方空间
        string out_spaces = "";
        if (!m_oNfsWrapper.getSpace(server, port, winUser, winUserPwd, ref out_spaces))
        {
            SetErr(m_oNfsWrapper.ErrInfo);
            return false;
        }

        //比较大小
        XmlDocument xmldoc = new XmlDocument();
        xmldoc.LoadXml(out_spaces);
        long freeSpace = 0;
        // A dir starting with "/" is treated as a Linux path and matched against mount names; any
        // other dir is looked up by its first two characters as a drive name, such as "E:" for
        // "E:\backup".
        if (dir.StartsWith("/"))
        {
            //linux服务器磁盘，存在多个 “/”开头的挂载目录。
            //可用剩余空间 = 包含参数dir且长度最长的XML节点的值
            Dictionary<string, long> oDiskDict = new();
            // When a disk name repeats, only its first freeSpace value is kept.
            foreach (XmlElement xeDisk in xmldoc.SelectNodes("//disk"))
            {
                if (oDiskDict.ContainsKey(xeDisk.GetAttribute("name")))
                    continue;
                oDiskDict.Add(xeDisk.GetAttribute("name"), long.Parse(xeDisk.GetAttribute("freeSpace")));
            }
            string path = dir;
            // Tries the full dir first, then each parent, so the deepest matching mount wins. For
            // example, with mounts "/" and "/data", dir "/data/bk" misses and then matches
            // "/data". If no mount matches, freeSpace stays 0, and the check fails unless the
            // total size is 0.
            while (path.Contains("/"))
            {
                if (oDiskDict.ContainsKey(path))
                {
                    freeSpace = oDiskDict[path];
                    break;
                }
                //逐级向上去父级目录
                path = path.ParentPath();
                System.Console.WriteLine(path);
            }
        }
        else
        {
            // If no disk carries that drive name, SelectSingleNode returns null and the cast call
            // throws; the public callers catch this and return false.
            freeSpace = long.Parse(((XmlElement)xmldoc.SelectSingleNode("//disk[@name = '" + dir.Substring(0, 2) + "']")).GetAttribute("freeSpace"));
        }
        
        //单位是 K
        if (freeSpace / 1024 < totalSize)
        {
            SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString(StringId.R1060), dir));
            return false;
        }

        return true;
    }
    /// <summary>
    /// Runs the same space check as BackUp, then copyOnRepository. No log entry is written here.
    /// </summary>
    public bool CopyOnRemote(int repositoryId, string server, int port, string winUser, string winUserPwd, string dir, bool withHis = false)
    {
        
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            if (!_CheckNfsSpace(repositoryId, server, port, winUser, winUserPwd, dir, withHis))
                return false;

            if (!m_oNfsWrapper.copyOnRepository(repositoryId, dir, withHis))
            {
                SetErr(m_oNfsWrapper.ErrInfo);
                return false;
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
    /// Runs the space check, then copyToRepository. No log entry is written here.
    /// </summary>
    public bool CopyLocal(int repositoryId, string server, int port, string dir, bool withHis = false)
    {
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            if (!_CheckNfsSpace(repositoryId, "LocalHost", 7778, "_TODO", "_TODO", dir, withHis))
                return false;

            if (!m_oNfsWrapper.copyToRepository(repositoryId, dir, withHis))
            {
                SetErr(m_oNfsWrapper.ErrInfo);
                return false;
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
    /// Runs the space check with the given share credentials, then uploads the repository through
    /// UploadRepository with those same credentials.
    /// </summary>
    public bool UploadFromLocal(int repositoryId, string server, int port, string winUser, string winUserPwd, string dir, bool withHis = false)
    {
        
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            if (!_CheckNfsSpace(repositoryId, server, port, winUser, winUserPwd, dir, withHis))
                return false;

            if (!m_oNfsWrapper.UploadRepository(repositoryId, server, port, winUser, winUserPwd, dir, withHis))
            {
                SetErr(m_oNfsWrapper.ErrInfo);
                return false;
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
    /// Like an update through Save, but without the remote-share check, and the transfer log is
    /// written before the commit, so it is part of the same transaction.
    /// </summary>
    public bool SaveTransfer(ESDm x)
    {
        bool bTransInit = false;

        try
        {
            ClearErr();
            ClearValuesAndFilter();

            BeginTrans(ref bTransInit);

            _SetBO(x);
            if (!MainTable.Update2DB())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            //如过修改了Name，同时修改ES_DMFOLDER的AK_DMFOLDERNAME
            if (x.Name != x.Name_0)
            {
                var folder = m_oESDmFolderRepo.GetOne(x.FolderId);
                if (folder == null)
                {
                    SetErr(m_oESDmFolderRepo.ErrInfo);
                    return false;
                }
                folder.FolderName = x.Name;
                if (!m_oESDmFolderRepo.Save(folder))
                {
                    SetErr(m_oESDmFolderRepo.ErrInfo);
                    return false;
                }
            }

            //保存日志
            DmLogHelper.SaveNewLog(st, ResourceExternal.LoadResString(StringId.R1069, "文档库-转移"), "",
                x.RepositoryId,
                CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_OBJTYPE_Repo,
                CESENUM_DMLOG_OPTYPE.ESENUM_DMLOG_OPTYPE_RepoTransfer,
                ResourceExternal.ErrMsg(ResourceExternal.LoadResString(StringId.R1070), x.Name, x.Server, x.Phypath),
                x.RepositoryId, "." + x.FolderId.ToString() + ".", "", 0);

            return CommitTrans(ref bTransInit);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            RollbackTrans(ref bTransInit);
            return false;
        }
        finally
        {
            EndTrans(bTransInit);
        }
    }

    /// <summary>
    /// Delegates to the auth repository and passes its error text on failure.
    /// </summary>
    public bool GetManager(int repositoryId, ref string userIds, ref string userNames)
    {
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            if(!m_oESDmAuthRepo.GetManager(repositoryId,ref userIds, ref userNames))
            {
                SetErr(m_oESDmAuthRepo.ErrInfo);
                return false;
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
    /// The manager list is written inside this object's transaction; the auth repository was joined
    /// to it in Connect.
    /// </summary>
    public bool SaveManager(int repositoryId, string userIds)
    {
        bool bTransInit = false;
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            BeginTrans(ref bTransInit);
            
            if (!m_oESDmAuthRepo.SaveManager(repositoryId, userIds))
            {
                SetErr(m_oESDmAuthRepo.ErrInfo);
                return false;
            }

            return CommitTrans(ref bTransInit);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            RollbackTrans(ref bTransInit);
            return false;
        }
        finally
        {
            EndTrans(bTransInit);
        }
    }

    /// <summary>
    /// Applies one password value to every repository row, because the filter REPOSITORY_ID &gt; 0
    /// matches all allocated ids.
    /// </summary>
    public bool UpdatePwd(string winUserPwd)
    {
        bool bTransInit = false;
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            BeginTrans(ref bTransInit);
        
            MainTable.SetFilter("REPOSITORY_ID", 0, ">");
            MainTable.SetFldValue("WinUserPWd", winUserPwd, 0, false, null, 0, true, false, true);

            if (!MainTable.UpdateByFilter("WinUserPWd"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            return CommitTrans(ref bTransInit);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            RollbackTrans(ref bTransInit);
            return false;
        }
        finally
        {
            EndTrans(bTransInit);
        }
    }
    /// <summary>
    /// Returns true when at least one row with REPOSITORY_ID &gt; 0 exists. False means either no
    /// rows or a failed query, and only the error state tells them apart.
    /// </summary>
    public bool HasRepository()
    {
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            MainTable.SetFilter("REPOSITORY_ID", 0, ">");

            if (!MainTable.GetOne(""))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            return MainTable.RecordNum > 0;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }
}
