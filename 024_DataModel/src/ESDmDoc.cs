/*
 * Carries one document's data: identity, revision, location, size, state, checkout, creator and
 * local-copy details, server and port fields, and dependency text. A list type is included for a
 * full set.
 */
using CLDBCommon;
using System;

public class ESDmDoc : ESDmBase
{
    public int DocId;
    /// <summary>
    /// The DocId as of the last load or save; AfterSave_ brings it back in line with DocId.
    /// </summary>
    public int DocId_0;
    public int Revision;
    public int RepositoryId;
    public int FolderId;
    public string DocName;
    public string FilenameUser;
    public string RelativePhyPath;
    public string Version;
    public int CaxDocType;
    public int OperatorId;
    public string OperatorName;
    public DateTime OperateTime;
    public int SizeG;
    public int SizeM;
    public int SizeKB;
    /// <summary>
    /// Computed on each read from the three size parts by Pubfunc.GetFileSizeSpec.
    /// </summary>
    public string FileSizeSpec
    {
        get
        {
            return Pubfunc.GetFileSizeSpec(SizeG, SizeM, SizeKB);
        }
    }
    public string CRC;
    public int State;
    public string Ext;
    public int CheckoutById;
    public string CheckoutByName;
    public DateTime CheckoutTime;
    public int CreatorId;
    public string CreatorName;
    public DateTime CreateTime;

    public string PathId;
    public string PathName;
    public string FolderName;
    public string RepositoryName;
    public int FileId;
    public string CheckOutComputerName;
    public string CheckOutComputerIp;
    public string CheckOut_kk;
    public string LocalCRC;
    public string LocalCheckOut_kk;
    public int LocalRevision;
    public string LocalPath;
    public string Server;
    public int Port;
    public string RepositoryPhypath;

    public int CommitById;
    public string CommitByName;
    public string DependOnDocs;

    /// <summary>
    /// After a save, the current DocId becomes the remembered original and the object counts as
    /// stored.
    /// </summary>
    internal override void AfterSave_()
    {
        DocId_0 = DocId;
        ExistsInDB = true;
    }
}

public class ESDmDocs : BOList<ESDmDoc>
{
    public ESDmDocs() { }
}
