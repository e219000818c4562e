/*
 * Maps the ES_DMFOLDER table and its ES_V_DMFOLDER view to ESDmFolder objects, and carries folder
 * reads, saves, permission lookups and deletes. Init_ registers the columns once per instance.
 * _SetBO and _GetBO then copy between an ESDmFolder and one row index of MainTable, and each
 * public method starts by clearing the error and the previous values and filter. The auth repo is
 * joined to this object's transaction, so permission writes in SaveAuth commit or roll back with
 * the folder row. Inserts and updates call UpdateChildren afterwards, and Delete removes a folder
 * with its descendants, their documents and, after commit, their files.
 */
using System;
using System.Text;
using CLDBCommon;
using DataModel;
using BradeTix.Public;

/// <summary>
/// 文件夹存储库
/// </summary>
public class ESDmFolderRepo : BOSet
{
    /// <summary>
    /// Log writer used by Delete. It is rebuilt and connected in Connect and JoinTrans, and is not
    /// joined through JoinTrans like the auth repo.
    /// </summary>
    private ESDmLogRepo m_oESDmLogRepo;

    /// <summary>
    /// Calling Connect again replaces the log repo with a new instance, while the same auth repo
    /// instance is joined again.
    /// </summary>
    public void Connect(CESTypeConnState st)
    {
        Connect(st, "", "");
        m_oESDmAuthRepo.JoinTrans(this);

        m_oESDmLogRepo = new ESDmLogRepo(st.dbmsType);
        m_oESDmLogRepo.Connect(st);
    }

    /// <summary>
    /// The auth repo is joined to this object, not to x directly, and the log repo is built from
    /// this object's own st field rather than from x.
    /// </summary>
    internal void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        m_oESDmAuthRepo.JoinTrans(this);

        m_oESDmLogRepo = new ESDmLogRepo(st.dbmsType);
        m_oESDmLogRepo.Connect(st);
    }

    /// <summary>
    /// Created by the field initializer, which runs before either constructor body, so it already
    /// exists when the second constructor calls Connect.
    /// </summary>
    private ESDmAuthRepo m_oESDmAuthRepo = new ESDmAuthRepo();

    /// <summary>
    /// Only registers the columns; the instance has no connection until Connect or JoinTrans is
    /// called.
    /// </summary>
    public ESDmFolderRepo(CLDBCommon.DBMSTypes dbmsType)
    {
        Init_(dbmsType);
    }

    public ESDmFolderRepo(CESTypeConnState st)
    {
        Init_(st.dbmsType);
        Connect(st);
    }

    /// <summary>
    /// Left empty because the column setup needs the database type, which only the private overload
    /// receives.
    /// </summary>
    protected override void Init_()
    {
    }

    private void Init_(CLDBCommon.DBMSTypes dbmsType)
    {
        SetMainTable("ES_DMFOLDER", "ES_V_DMFOLDER");
        AddFldInMain("FOLDER_ID", ESDataTypes.ESInt, "", "", 0, true, CESEnum_SysId.esIdNull, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("FOLDER_NAME", ESDataTypes.ESString, "", "", 256, false, CESEnum_SysId.esIdNull, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("PARENT_FOLDER_ID", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.esIdNull, false, "", "", 0, false, true, "", false, false, false);

        // On SQL Server PATH_ID is a hierarchyid (Delete and CheckHasCheckOut call IsDescendantOf
        // on it), so it gets the extra "PATH_ID.ToString()" expression to be read as text; other
        // databases keep it as a plain string.
        if (dbmsType == DBMSTypes.SQLServer)
        {
            AddFldInMain("PATH_ID", ESDataTypes.ESString, "", "PATH_ID", 500, false, CESEnum_SysId.esIdNull, false, "PATH_ID.ToString()", "", 0, false, true, "", false, false, true);
        }
        else
        {
            AddFldInMain("PATH_ID", ESDataTypes.ESString, "", "", 500, false, CESEnum_SysId.esIdNull, false, "", "", 0, false, true, "", false, false, false);
        }
        AddFldInMain("PATH_NAME", ESDataTypes.ESString, "", "", 1000, false, CESEnum_SysId.esIdNull, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("FOLDER_LEVEL", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.esIdNull, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("INHERIT_SUPER", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.esIdNull, false, "", "", 0, false, true, "", false, false, false);

        // PARENT_FOLDER_NAME, PARENT_PATH_ID, PARENT_PATH_NAME and REPOSITORY_NAME pass true as
        // the eighth argument; _SetBO never writes them and _GetBO only reads them.
        AddFldInMain("PARENT_FOLDER_NAME", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.esIdNull, true, "", "", 0, false, true, "", false, false, false);
        if (dbmsType == DBMSTypes.SQLServer)
        {
            AddFldInMain("PARENT_PATH_ID", ESDataTypes.ESString, "", "PARENT_PATH_ID", 0, false, CESEnum_SysId.esIdNull, true, "PARENT_PATH_ID.ToString()", "", 0, false, true, "", false, false, false);
        }
        else
        {
            AddFldInMain("PARENT_PATH_ID", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.esIdNull, true, "", "", 0, false, true, "", false, false, false);
        }
        AddFldInMain("PARENT_PATH_NAME", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.esIdNull, true, "", "", 0, false, true, "", false, false, false);

        AddFldInMain("REPOSITORY_ID", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.esIdNull, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("REPOSITORY_NAME", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.esIdNull, true, "", "", 0, false, true, "", false, false, false);

        // Alternate key: a folder name may repeat only under different parents. CheckNameIsUnique
        // runs the same test in SQL before a save.
        MainTable.AddAk("FOLDER_NAME,PARENT_FOLDER_ID");
    }

    /// <summary>
    /// Empty override; the mapping is done by the typed _SetBO and _GetBO helpers instead.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Writes only the stored columns into the given row. The parent and repository name columns
    /// are left out, and callers add a filter or key afterwards to pick insert or update.
    /// </summary>
    private void _SetBO(ESDmFolder x, int index = 0)
    {
        MainTable.SetFldValue("FOLDER_ID", x.FolderId, index);
        MainTable.SetFldValue("FOLDER_NAME", x.FolderName, index);
        MainTable.SetFldValue("PARENT_FOLDER_ID", x.ParentFolderId, index);
        // An empty PathId is stored as null, so a new folder is inserted without a path.
        MainTable.SetFldValue("PATH_ID", x.PathId == null || string.IsNullOrEmpty(x.PathId) ? null : x.PathId, index);
        MainTable.SetFldValue("PATH_NAME", x.PathName, index);
        MainTable.SetFldValue("FOLDER_LEVEL", x.FolderLevel, index);
        MainTable.SetFldValue("INHERIT_SUPER", x.Inherit_Super, index);
        MainTable.SetFldValue("REPOSITORY_ID", x.RepositoryId, index);
    }

    /// <summary>
    /// ExistsInDB is set so that passing the result back to Save routes it to _Update rather than
    /// _Add.
    /// </summary>
    private ESDmFolder _GetBO(int index = 0)
    {
        ESDmFolder x = new ESDmFolder();
        x.ExistsInDB = true;

        x.FolderId = MainTable.GetFldValue<int>("FOLDER_ID", index);
        x.FolderName = MainTable.GetFldValue<string>("FOLDER_NAME", index);
        x.ParentFolderId = MainTable.GetFldValue<int>("PARENT_FOLDER_ID", index);
        x.PathId = MainTable.GetFldValue<string>("PATH_ID", index);
        x.PathName = MainTable.GetFldValue<string>("PATH_NAME", index);
        x.FolderLevel = MainTable.GetFldValue<int>("FOLDER_LEVEL", index);
        x.Inherit_Super = MainTable.GetFldValue<int>("INHERIT_SUPER", index);

        x.ParentFolderName = MainTable.GetFldValue<string>("PARENT_FOLDER_NAME", index);
        x.ParentPathId = MainTable.GetFldValue<string>("PARENT_PATH_ID", index);
        x.ParentPathName = MainTable.GetFldValue<string>("PARENT_PATH_NAME", index);

        x.RepositoryId = MainTable.GetFldValue<int>("REPOSITORY_ID", index);
        x.RepositoryName = MainTable.GetFldValue<string>("REPOSITORY_NAME", index);
        return x;
    }

    /// <summary>
    /// Returns null both when the query fails and when no row matches. Unlike the path-name
    /// overload, no error is set here for a miss.
    /// </summary>
    public ESDmFolder GetOne(int folderId)
    {
        ClearErr();
        ClearValuesAndFilter();

        MainTable.SetFilter("FOLDER_ID", folderId);
        // Asks for every registered column by name.
        string fldNames = MainTable.FldNames();
        if (!GetOne(false, "", fldNames))
        {
            return null;
        }

        if (MainTable.RecordNum == 0)
        {
            return null;
        }
        var x = _GetBO();
        x.AfterSave_();
        return x;
    }

    /// <summary>
    /// Looks a folder up by its full PATH_NAME. A miss sets error 20011, with the R1034 message
    /// filled with the path.
    /// </summary>
    public ESDmFolder GetOne(string pathName)
    {
        ClearErr();
        ClearValuesAndFilter();

        MainTable.SetFilter("PATH_NAME", pathName);
        if (!GetOne())
        {
            return null;
        }

        if (MainTable.RecordNum == 0)
        {
            SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1034", ""), new string[] { pathName }), 20011, CESEnum_ErrType.ES);
            return null;
        }
        var x = _GetBO();
        x.AfterSave_();
        return x;
    }

    /// <summary>
    /// A repositoryId of 0 or below lists the folders of all repositories. Returns null on query
    /// failure and an empty collection when nothing matches.
    /// </summary>
    public ESDmFolders GetAll(int repositoryId = 0)
    {
        ClearErr();
        ClearValuesAndFilter();

        CesDebug.UnitTest_TimeStart();

        if (repositoryId > 0)
        {
            MainTable.SetFilter("REPOSITORY_ID", repositoryId);
        }

        // Ordered by FOLDER_LEVEL then FOLDER_ID, so level 1 folders come before deeper levels.
        if (!MainTable.GetList(false, "", "FOLDER_LEVEL,FOLDER_ID"))
        {
            return null;
        }

        ESDmFolders x = new ESDmFolders();
        if (MainTable.RecordNum == 0)
        {
            return x;
        }

        ESDmFolder folder;
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            folder = _GetBO(i);
            x.Add(folder);
        }

        CesDebug.UnitTest_TimeEnd("after GetAll()");
        return x;
    }

    /// <summary>
    /// Counts folders by loading the FOLDER_ID column of every row. A failed query also yields 0,
    /// so only the error state separates failure from no folders.
    /// </summary>
    public int GetFolderCnt()
    {
        ClearErr();
        ClearValuesAndFilter();

        if (!MainTable.GetList(false, "FOLDER_ID"))
        {
            return 0;
        }

        return MainTable.RecordNum;
    }

    /// <summary>
    /// Builds the design-time permission list: manager auths first, then the folder's own entries,
    /// then, if INHERIT_SUPER is 1, the inherited entries appended to the same collection through
    /// the ref argument. Returns null if the folder does not exist or any step fails.
    /// </summary>
    public ESDmAuths GetAuthOnDesign(int folderId)
    {
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            ESDmFolder folder = GetOne(folderId);
            if (folder == null)
            {
                return null;
            }

            var auths = m_oESDmAuthRepo.GetManagerAuth(folderId);
            if (auths == null)
            {
                SetErr(m_oESDmAuthRepo.ErrInfo);
                return null;
            }
            // isInheritance comes from the stored flag, not from the auth rows, and decides
            // whether the second GetAllOnDesign pass runs.
            auths.isInheritance = folder.Inherit_Super == 1;

            //当前文件夹权限
            if (!m_oESDmAuthRepo.GetAllOnDesign(folderId, false, ref auths))
            {
                SetErr(m_oESDmAuthRepo.ErrInfo);
                return null;
            }

            if (auths.isInheritance)
            {
                //继承上级权限
                if (!m_oESDmAuthRepo.GetAllOnDesign(folderId, true, ref auths))
                {
                    SetErr(m_oESDmAuthRepo.ErrInfo);
                    return null;
                }
            }

            return auths;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return null;
        }
    }

    /// <summary>
    /// Fills useAuth with the permission flags of folderId through the auth repo, copying its error
    /// on failure.
    /// </summary>
    public bool GetUseAuth(ref ESDmFolderUseAuth useAuth, int userId, int folderId)
    {
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            if (!m_oESDmAuthRepo.GetFolderUseAuth(ref useAuth, folderId))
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
    /// Fills permissions for the folders collection, scoped by pathId, through the auth repo; its
    /// error is copied on failure.
    /// </summary>
    public bool GetUseAuth(ref ESDmFolders folders, string pathId)
    {
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            if (!m_oESDmAuthRepo.GetFolderUseAuth(ref folders, pathId))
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
    /// Runs ES_p_GetDmFolderWithUserAuth and builds each folder together with its permission flags.
    /// The four parameters are positional, so their order must match the ? placeholders.
    /// </summary>
    public ESDmFolders GetAllWithAuth(int userId, ref string parentPathAll, bool onlyGetCanCreate = false, bool onlyGetOneLevel = false, string parentPath = "")
    {
        try
        {
            ClearErr();
            ClearValuesAndFilter();
            CesDebug.UnitTest_TimeStart();

            ESDmFolders x = new ESDmFolders();

            cESParams p = new cESParams();
            p.SetInt(0, "userId", userId);
            p.SetInt(1, "onlyGetCanCreate", onlyGetCanCreate ? 1 : 0);
            p.SetInt(2, "onlyGetOneLevel", onlyGetOneLevel ? 1 : 0);
            p.SetText(3, "parentPath", parentPath ?? "");

            // SQL Server style is the default. Oracle12 uses the ODBC call escape in braces, and
            // MySQL uses a plain call.
            string strSql = "exec ES_p_GetDmFolderWithUserAuth ?,?,?,?";
            if (dba.DBMSType == DBMSTypes.Oracle12)
            {
                strSql = "{call ES_p_GetDmFolderWithUserAuth (?,?,?,?)}";
            }
            else if (dba.DBMSType == DBMSTypes.MySQL)
            {
                strSql = "call ES_p_GetDmFolderWithUserAuth (?,?,?,?)";
            }

            IESRecordset r = dba.ExecQuery(strSql, p);
            CesDebug.UnitTest_TimeEnd("GetAllWithAuth(), get rs");
            using (r)
            {
                // An empty result returns before parentPathAll is assigned, so the caller's value
                // is left as it was.
                if (r.eof)
                {
                    return x;
                }

                // Column positions are looked up once, so the loop reads each row by index.
                int FOLDER_IDIndex = r.get_fieldIndex("FOLDER_ID");
                int FOLDER_NAMEIndex = r.get_fieldIndex("FOLDER_NAME");
                int PARENT_FOLDER_IDIndex = r.get_fieldIndex("PARENT_FOLDER_ID");
                int PATH_IDIndex = r.get_fieldIndex("PATH_ID");
                int PATH_NAMEIndex = r.get_fieldIndex("PATH_NAME");
                int FOLDER_LEVELIndex = r.get_fieldIndex("FOLDER_LEVEL");
                int INHERIT_SUPERIndex = r.get_fieldIndex("INHERIT_SUPER");
                int PARENT_FOLDER_NAMEIndex = r.get_fieldIndex("PARENT_FOLDER_NAME");
                int PARENT_PATH_IDIndex = r.get_fieldIndex("PARENT_PATH_ID");
                int PARENT_PATH_NAMEIndex = r.get_fieldIndex("PARENT_PATH_NAME");
                int REPOSITORY_IDIndex = r.get_fieldIndex("REPOSITORY_ID");
                int REPOSITORY_NAMEIndex = r.get_fieldIndex("REPOSITORY_NAME");
                int rIndex = r.get_fieldIndex("r");
                int cIndex = r.get_fieldIndex("c");
                int uIndex = r.get_fieldIndex("u");
                int dIndex = r.get_fieldIndex("d");
                int mIndex = r.get_fieldIndex("m");
                int saveAsIndex = r.get_fieldIndex("SaveAs");
                int onlineRIndex = r.get_fieldIndex("OnlineR");

                StringBuilder sbPathId = new StringBuilder();
                ESDmFolder folder = null;
                while (!r.eof)
                {
                    folder = new ESDmFolder();
                    folder.FolderId = r.get_fieldsInt(FOLDER_IDIndex);
                    folder.FolderName = r.get_fieldsText(FOLDER_NAMEIndex);
                    folder.ParentFolderId = r.get_fieldsInt(PARENT_FOLDER_IDIndex);
                    folder.PathId = r.get_fieldsText(PATH_IDIndex);
                    folder.PathName = r.get_fieldsText(PATH_NAMEIndex);
                    folder.FolderLevel = r.get_fieldsInt(FOLDER_LEVELIndex);
                    folder.Inherit_Super = r.get_fieldsInt(INHERIT_SUPERIndex);
                    // Null text in these optional columns becomes "" for the caller.
                    folder.ParentFolderName = r.get_fieldsText(PARENT_FOLDER_NAMEIndex) ?? "";
                    folder.ParentPathId = r.get_fieldsText(PARENT_PATH_IDIndex) ?? "";
                    folder.ParentPathName = r.get_fieldsText(PARENT_PATH_NAMEIndex) ?? "";
                    folder.RepositoryId = r.get_fieldsInt(REPOSITORY_IDIndex);
                    folder.RepositoryName = r.get_fieldsText(REPOSITORY_NAMEIndex) ?? "";
                    // Each permission column counts as true only when it is 1; 0, null or any
                    // other value gives false.
                    folder.UseAuth.r = r.get_fieldsInt(rIndex) == 1;
                    folder.UseAuth.c = r.get_fieldsInt(cIndex) == 1;
                    folder.UseAuth.u = r.get_fieldsInt(uIndex) == 1;
                    folder.UseAuth.d = r.get_fieldsInt(dIndex) == 1;
                    folder.UseAuth.m = r.get_fieldsInt(mIndex) == 1;
                    folder.UseAuth.saveAs = r.get_fieldsInt(saveAsIndex) == 1;
                    folder.UseAuth.onlineR = r.get_fieldsInt(onlineRIndex) == 1;

                    // Keyed by the folder id as text.
                    x.Add(folder.FolderId.ToString(), folder, folder.FolderId);
                    // Parent paths are joined with no separator. Rows with parent paths "A" and
                    // "B" give "AB", and a null parent path adds nothing because it was turned
                    // into "".
                    sbPathId.Append(folder.ParentPathId);

                    r.MoveNext();
                }

                parentPathAll = sbPathId.ToString();
            }

            CesDebug.UnitTest_TimeEnd("after while");

            return x;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return null;
        }
    }

    /// <summary>
    /// Inserts when ExistsInDB is false and updates otherwise, in one transaction with the
    /// UpdateChildren call. AfterSave_ runs only after a successful commit, and the finally block
    /// passes the flag to EndTrans on every exit, including early false returns.
    /// </summary>
    public bool Save(ESDmFolder x)
    {
        bool beginTrans = false;
        try
        {
            ClearErr();
            ClearValuesAndFilter();
            BeginTrans(ref beginTrans);

            if (!x.ExistsInDB)
            {
                if (!_Add(x))
                {
                    return false;
                }
            }
            else
            {
                if (!_Update(x))
                {
                    return false;
                }
            }

            if (!CommitTrans(ref beginTrans))
            {
                return false;
            }

            x.AfterSave_();
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESDmFolderRepo.Save: " + ex.Message);
            RollbackTrans(ref beginTrans);
            return false;
        }
        finally
        {
            EndTrans(beginTrans);
        }
    }

    /// <summary>
    /// 新建存储库根目录（提供给创建存储库时使用）
    /// </summary>
    internal bool NewRoot(string name, int repositoryId, ref int folderId)
    {
        try
        {
            // Starts no transaction of its own, so it runs inside whatever transaction the caller
            // holds.
            ClearErr();
            ClearValuesAndFilter();

            // Level 1 marks a top folder. _Add assigns the id, and it is handed back through
            // folderId even when the insert fails.
            ESDmFolder x = new ESDmFolder();
            x.FolderName = name;
            x.FolderLevel = 1;
            x.RepositoryId = repositoryId;

            var ret = _Add(x);
            folderId = x.FolderId;
            return ret;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }

    /// <summary>
    /// A zero FolderId gets a new system id before the row is built, so the caller sees the id in x
    /// afterwards.
    /// </summary>
    private bool _Add(ESDmFolder x)
    {
        if (x.FolderId == 0)
        {
            x.FolderId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.esIdESDmFOLDER);
        }
        _SetBO(x);
        if (!MainTable.Add2DB(-1, "", true))
        {
            SetErr(MainTable.ErrInfo);
            return false;
        }

        // Called only after the row is written. A failure here returns false and leaves the open
        // transaction to the caller.
        if (!UpdateChildren(x.FolderId))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Updates the row matched by FOLDER_ID with all stored columns from x, then runs
    /// UpdateChildren for the same id.
    /// </summary>
    private bool _Update(ESDmFolder x)
    {
        _SetBO(x);
        MainTable.SetFilter("FOLDER_ID", x.FolderId);
        if (!MainTable.UpdateByFilter())
        {
            SetErr(MainTable.ErrInfo);
            return false;
        }

        if (!UpdateChildren(x.FolderId))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Calls ES_p_AdjustDmFolderPath with the folder id and a separator. Only SQL Server uses exec;
    /// every other database type, Oracle12 included, uses call without braces, unlike
    /// GetAllWithAuth.
    /// </summary>
    private bool UpdateChildren(int parentFolderId)
    {
        cESParams p = new cESParams();
        p.SetInt(0, "FOLDER_ID", parentFolderId);
        // The C# literal "\\" is a single backslash character.
        p.SetText(1, "splitChar", "\\");

        string sp = "exec ES_p_AdjustDmFolderPath ?,?";
        if (dba.DBMSType != DBMSTypes.SQLServer)
        {
            sp = "call ES_p_AdjustDmFolderPath (?,?)";
        }

        if (!dba.ExecSql(ref sp, p))
        {
            SetErr(dba.errDescription, dba.errNumber);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Stores the inheritance flag and the permission entries in one transaction. Because the auth
    /// repo has joined this object, its Save is part of that transaction.
    /// </summary>
    public bool SaveAuth(int folderId, ESDmAuths auths)
    {
        bool beginTrans = false;
        try
        {
            ClearErr();
            ClearValuesAndFilter();
            BeginTrans(ref beginTrans);

            MainTable.SetFldValue("FOLDER_ID", folderId, (object)folderId, 0);
            // INHERIT_SUPER becomes 1 only when there are no explicit entries and inheritance is
            // on. For example, isInheritance true with 2 entries stores 0, and an empty list with
            // isInheritance false also stores 0.
            MainTable.SetFldValue("INHERIT_SUPER", auths.Count == 0 && auths.isInheritance ? 1 : 0);
            // Only the INHERIT_SUPER column is named for the update.
            if (!MainTable.Update2DB(-1, "", "INHERIT_SUPER"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            if (!m_oESDmAuthRepo.Save(folderId, auths))
            {
                SetErr(m_oESDmAuthRepo.ErrInfo);
                return false;
            }

            if (!CommitTrans(ref beginTrans))
            {
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESDmFolderRepo.SaveAuth: " + ex.Message);
            RollbackTrans(ref beginTrans);
            return false;
        }
        finally
        {
            EndTrans(beginTrans);
        }
    }

    /// <summary>
    /// Returns true when no other folder with the same name exists under the same parent, mirroring
    /// the FOLDER_NAME,PARENT_FOLDER_ID key. Returns false with the R1006 message on a clash, and
    /// also on any exception.
    /// </summary>
    public bool CheckNameIsUnique(ESDmFolder x)
    {
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            // i counts the parameters already set, so each new one takes the position of the next
            // ? appended to sql.
            int i = 0;
            cESParams p = new cESParams();
            p.SetText(i, "FOLDER_NAME", x.FolderName);
            ++i;

            string sql = "select 1 from ES_DMFOLDER where FOLDER_NAME=?";
            // A ParentFolderId of 0 or less is treated as a repository root, whose parent column
            // is NULL.
            if (x.ParentFolderId > 0)           //子文件夹
            {
                sql += " and PARENT_FOLDER_ID=?";
                p.SetInt(i, "PARENT_FOLDER_ID", x.ParentFolderId);
                ++i;
            }
            else                    //存储库根目录
            {
                sql += " and PARENT_FOLDER_ID IS NULL";
            }

            IESRecordset r;
            if (!x.ExistsInDB)
            {
                r = m_oDba.ExecQuery(sql, p);
            }
            else
            {
                // For an existing folder its own row is excluded, so saving it without a rename
                // does not clash with itself.
                sql += " and FOLDER_ID<>?";
                p.SetInt(i, "FOLDER_ID", x.FolderId);
                ++i;
                r = m_oDba.ExecQuery(sql, p);
            }

            using (r)
            {
                if (!r.eof)
                {
                    SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1006", ""), new string[] { x.FolderName }));
                    return false;
                }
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
    /// Deletes a folder, its descendant folders and all their documents in one transaction. It
    /// refuses when the d permission flag is missing or when any document below is checked out.
    /// Documents are copied to history first, and files on disk are removed only after commit, so a
    /// rolled-back delete leaves them in place.
    /// </summary>
    public bool Delete(int folderId, ESDmLog log = null)
    {
        // A caller-supplied log is filled with the document details but left to the caller to
        // save; only a log built here is saved here.
        bool logExist = log != null;

        bool beginTrans = false;
        try
        {
            ClearErr();
            ClearValuesAndFilter();
            BeginTrans(ref beginTrans);

            ESDmFolder x = GetOne(folderId);
            if (!CheckWriteAuth(x.FolderId, x.FolderName))
            {
                return false;
            }

            // ret starts true, but HasCheckedOutDoc overwrites it; a true value afterwards means a
            // checked-out document was found.
            bool ret = true;
            if (!HasCheckedOutDoc(x.PathId, ref ret))
            {
                return false;
            }
            if (ret)
            {
                SetErr(ResourceExternal.LoadResString("R1032", ""));
                return false;
            }

            //删除该文件夹及所有子孙文件夹
            ESDmDocRepo docRepo = new ESDmDocRepo();
            docRepo.JoinTrans(this);
            // The list is kept for history, the log details and file removal, which all happen
            // after the rows are deleted.
            ESDmDocs docs = docRepo.GetAllInFolderIncludeSubDir(folderId);
            if (docs == null)
            {
                SetErr(docRepo.ErrInfo);
                return false;
            }

            foreach (ESDmDoc doc in docs)
            {
                if (!docRepo.AddHistory(doc))
                {
                    SetErr(docRepo.ErrInfo);
                    return false;
                }
            }

            cESParams cp = new cESParams();
            string strSql = "";
            if (st.dbmsType == DBMSTypes.SQLServer)
            {
                // hierarchyid IsDescendantOf counts a node as its own descendant, so the folder
                // itself is deleted along with its subtree.
                strSql = "delete from ES_DMFOLDER where PATH_ID.IsDescendantOf(hierarchyid::Parse(?)) = 1";
                cp.SetText(0, "PATH_ID", x.PathId ?? "");
                if (!dba.ExecSql(ref strSql, cp))
                {
                    SetErr(dba.errDescription, dba.errNumber);
                    return false;
                }
            }
            else
            {
                // Other databases match by path prefix: the folder's PATH_ID followed by % covers
                // the folder and every path that begins with it.
                cp.SetText(0, "PATH_ID", x.PathId + "%", false, false, " like ");
                dba.DeleteTable("ES_DMFOLDER", cp);
            }

            //删除文件夹时同时删除mysql主键为非文件夹下的文件数据
            strSql = "delete a from ES_DMDOC a where not exists (select * from ES_DMFOLDER b where a.FOLDER_ID=b.FOLDER_ID)";
            // Removes document rows whose folder no longer exists. SQL Server takes the "delete a
            // from" alias form, while other databases put the alias directly after the table name.
            if (dba.DBMSType != DBMSTypes.SQLServer)
            {
                strSql = "delete from ES_DMDOC a where not exists (select * from ES_DMFOLDER b where a.FOLDER_ID=b.FOLDER_ID)";
            }

            if (!dba.ExecSql(ref strSql))
            {
                SetErr(dba.errDescription, dba.errNumber);
                return false;
            }

            // Committed before logging and file removal, so neither step runs for a delete that
            // failed.
            if (!CommitTrans(ref beginTrans))
            {
                return false;
            }

            //===log
            if (!logExist)
            {
                // The default log describes the folder operation, with R1041 as the function name
                // and R1042 filled with the folder name and path name.
                log = new ESDmLog(
                    ResourceExternal.LoadResString("R1041", ""), 
                    "", x.FolderId, CESENUM_DMLOG_OBJTYPE.FOLDER, CESENUM_DMLOG_OPTYPE.UPD, 
                    ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1042", ""), new string[] { x.FolderName, x.PathName }), 
                    x.RepositoryId, x.PathId, "", 0);
            }

            // Each document gets a detail entry built from R1031 with its name, user file name,
            // version and path; its file is removed in the same pass.
            foreach (ESDmDoc doc in docs)
            {
                log.DetailList.Push(doc.DocId, CESENUM_DMLOG_OBJTYPE.DOC, CESENUM_DMLOG_OPTYPE.UPD, 
                    ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1031", ""), 
                        new string[] { doc.DocName, doc.FilenameUser, doc.Version, doc.PathName }), 
                    doc.RepositoryId, doc.PathId, "", doc.Revision);

                //删除文件放到最后
                docRepo.DeleteFile(doc.RepositoryId, doc.RelativePhyPath);
            }
            if (!logExist)
            {
                // Saved through the separately connected log repo after the commit.
                m_oESDmLogRepo.Save(log);
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESDmFolderRepo.Delete: " + ex.Message);
            RollbackTrans(ref beginTrans);
            return false;
        }
        finally
        {
            EndTrans(beginTrans);
        }
    }

    /// <summary>
    /// Passes only when the folder's use permissions have the d flag set; otherwise it sets the
    /// R1035 message with the folder name.
    /// </summary>
    private bool CheckWriteAuth(int folderId, string folderName)
    {
        ESDmFolderUseAuth auth = new ESDmFolderUseAuth();
        if (!m_oESDmAuthRepo.GetFolderUseAuth(ref auth, folderId))
        {
            SetErr(m_oESDmAuthRepo.ErrInfo);
            return false;
        }

        if (!auth.d)
        {
            SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1035", ""), new string[] { folderName }));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Always returns true; the answer is in ret, which is true when ES_V_DMDOC has a row with
    /// STATE 1 whose PATH_ID starts with pathId. A null pathId gives the pattern "%", which matches
    /// every path.
    /// </summary>
    private bool HasCheckedOutDoc(string pathId, ref bool ret)
    {
        ret = true;

        cESParams p = new cESParams();
        p.SetInt(0, "STATE", 1);
        p.SetText(1, "PATH_ID", pathId + "%", false, false, "like");

        using (IESRecordset r = dba.SelectTable("ES_V_DMDOC", "1", p))
        {
            ret = !r.eof;
        }
        return true;
    }

    /// <summary>
    /// 检测文件夹及子文件夹是否有被签出文档
    /// </summary>
    public bool CheckHasCheckOut(int folderId)
    {
        // Returns true when at least one document with STATE 1 is in the folder or a folder below
        // it. An empty result or a count of 0 gives false.
        string sql = "";

        if (st.dbmsType == DBMSTypes.SQLServer)
        {
            // Joins the folder table to itself and keeps folders whose hierarchyid descends from
            // that of folderId, the folder itself included.
            sql = string.Format(
                "select count(*) from ES_DMDOC where STATE=1 " +
                "and FOLDER_ID in (select f.FOLDER_ID from ES_DMFOLDER f, ES_DMFOLDER p where p.FOLDER_ID={0} and f.PATH_ID.IsDescendantOf(p.PATH_ID) = 1)",
                folderId.ToString());
        }
        else
        {
            // Matches PATH_ID against the id wrapped in dots. For example, folderId 12 gives
            // '%.12.%', which matches any path that holds the segment .12. anywhere.
            sql = string.Format(
                "select count(*) from ES_DMDOC where STATE=1 " +
                "and FOLDER_ID in (select FOLDER_ID from ES_DMFOLDER where PATH_ID like '%.{0}.%')",
                folderId.ToString());
        }

        using (IESRecordset r = m_oDba.ExecQuery(sql))
        {
            if (r.eof)
            {
                return false;
            }
            else
            {
                if (r.get_fieldsInt(0) == 0)
                {
                    return false;
                }
            }
        }
        return true;
    }
}
