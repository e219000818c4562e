/*
 * Holds one folder of a repository: its id, name, parent, path values, level and two authorization
 * objects. isRoot treats a ParentFolderId of 0 as the root, Key exposes FolderId, and AfterSave_
 * marks the object as stored. ESDmFolders is a plain list of these folders.
 */
using CLDBCommon;
using Newtonsoft.Json;

public class ESDmFolder : ESDmBase
{
    #region properties
    public int FolderId;
    public string FolderName;
    public int ParentFolderId;
    public string PathId;
    public string PathName;
    public int FolderLevel;
    public int Inherit_Super = 1;

    public ESDmAuths Auth = new ESDmAuths();
    public ESDmFolderUseAuth UseAuth = new ESDmFolderUseAuth();  

    public string ParentFolderName;
    public string ParentPathId;
    public string ParentPathName;
    public int RepositoryId;
    public string RepositoryName;
    /// <summary>
    /// 如果 ParentFolderId =0 true,表示是根目录
    /// </summary>
    /// <returns></returns>
    [JsonIgnore]
    public bool isRoot
    {
        // A new folder keeps the default ParentFolderId of 0, so it reports itself as a root until
        // a parent id is assigned.
        get { return ParentFolderId == 0; }
    }

    public object Key
    {
        get
        {
            return FolderId;
        }
    }
    #endregion
    /// <summary>
    /// 保存之后进行的操作
    /// </summary>
    internal override void AfterSave_()
    {
        ExistsInDB = true;
    }
}
public class ESDmFolders : BOList<ESDmFolder>
{
}
