/*
 * Data holders for baselines and their folders and documents, each an ESDmBase whose AfterSave_
 * marks it stored, with a BOList collection per type that adds no members. ESDmBaseLine also keeps
 * BaseLineId_0 in step when saved.
 */
using System;

using CLDBCommon;

using static Aldetra.EasyShare.PublicFunctions.Pubfunc;
using System.Resources;

/// <summary>
/// 文档管理的基线文件夹对象：继承ESDmBase
/// </summary>
public class ESDmBaseLineFolder : ESDmBase
{
    public int BaseLineId;
    public int FolderId;
    public string FolderName;
    public int ParentFolderId;
    public string PathId;
    public string PathName;
    public int FolderLevel;

    internal override void AfterSave_()
    {
        this.ExistsInDB = true;
    }
}
public class ESDmBaseLineFolders : BOList<ESDmBaseLineFolder>
{

}
/// <summary>
/// 文档管理的基线文档对象：继承ESDmBase
/// </summary>
public class ESDmBaseLineDoc : ESDmBase
{
    public int BaseLineId; // 基线ID
    public int DocId;      // 文档ID
    public int Revision;   // 版本
    internal override void AfterSave_()
    {
        this.ExistsInDB = true;
    }
}
public class ESDmBaseLineDocs : BOList<ESDmBaseLineDoc>
{

}

/// <summary>
/// 文档管理的基线对象：继承ESDmBase
/// </summary>
public class ESDmBaseLine : ESDmBase
{
    public int BaseLineId;
    public int BaseLineId_0;       // 原主键Id
    public int RepositoryId;   // 所属资料库
    public string BaseLineName;
    public DateTime CreateTime;
    public string Description;

    internal override void AfterSave_()
    {
        this.ExistsInDB = true;
        // After saving with BaseLineId 9, both fields hold 9 until BaseLineId is changed again.
        BaseLineId_0 = BaseLineId;
    }
}
public class ESDmBaseLines : BOList<ESDmBaseLine>
{

}
