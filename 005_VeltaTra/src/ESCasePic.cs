/*
 * Keeps pictures and file links for record rows (RcId) in the server tables ES_CasePic and
 * ES_CaseLink. Each file's bytes are held either as a blob (SaveInto 0) or on a remote file store
 * reached through a shared NFS command object (SaveInto 1). Fill methods read server rows, write
 * the files into a working folder and add kk-keyed rows to the local case_pic and case_link
 * tables; SaveIntoDB_ reads those local rows back, inserts or updates server rows, uploads files
 * and renumbers references in the local data tables. Remote deletions are staged: BeginTransOfDel
 * starts collecting "ip|port|user|pwd|path" entries, CommitTransOfDel_ deletes them, and
 * RollbackTransOfDel_ drops them and removes uploads whose rows are gone. Saves and copies record
 * each touched record through SetTransSaveRcId, so TransSave, run after the outer commit, can move
 * that record's files to the store or to the database as its template requires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Security.Cryptography;
using CLDBCommon;
using GaldeNix;
using DorveLor;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

/// <summary>
/// Summary description for ES_CasePic
/// </summary>
public class ESCasePic : BOSet1
{
    public enum CESEnum_PicLinkState : int
    {
        eNotSaved = 0, //刚插入，从未保存过

        /// <summary>
        ///  has been saved before, has not been viewd in cur excel
        /// </summary>
        eNotInExcel = 1,

        /// <summary>
        /// has been saved before, and has been viewd in cur excel
        /// </summary>
        eSaved = 2
    }

    /// <summary>
    /// Holds the default store folder that GetNFSInfo reads from the first row of
    /// ES_v_DftNFSFolder. ip, port, winUser and winUserPwd are the connection values passed to
    /// every upload, copy and queued delete that targets this folder. Path is the root that
    /// _CreateNfsFilePath puts in front of the relative folder. serverName and FolderName are
    /// joined into the NFSFolder text stored on each row.
    /// </summary>
    private class CESType_NFSFolder
    {
        public int FolderId;
        public int serverId;
        public int port;
        public string FolderName = "";
        public string Path = "";
        public string serverName = "";
        public string ip = "";
        public string winUser = "";
        public string winUserPwd = "";
        public int useFor;
        public bool DftAttSpace;
        /// <summary>
        /// Caches CheckSaveFileInNFS answers by template id (rtId). GetNFSInfo creates it empty, so
        /// it exists whenever m_oDftFolder is not null.
        /// </summary>
        public Dictionary<string, bool> SaveFileInNFS;//Document save format | saveFileInNFS
    }

    /// <summary>
    /// Points at the shared static NFSCmd.g_oNFSCmd after _GetNFSCmd runs, so every instance shares
    /// one object and one ErrDesc. Most transfer paths call _GetNFSCmd just before they use it.
    /// </summary>
    private NFS_Cmd m_oNFSCmd;
    /// <summary>
    /// Stays null until GetNFSInfo finds a folder row. It also stays null when the view has no
    /// rows, and CheckSaveFileInNFS then answers false, so files go into blobs. JoinTrans resets it
    /// so the next GetNFSInfo reads it again on the joined connection.
    /// </summary>
    private CESType_NFSFolder m_oDftFolder;
    /// <summary>
    /// True between BeginTransOfDel and CommitTransOfDel_ or RollbackTransOfDel_.
    /// GetFilesWaitingDel_(string...) and _InsFileRollback record nothing while it is false.
    /// </summary>
    private bool m_bInTransOfDel;
    private LocalDB m_oSqliteDB = new LocalDB();
    /// <summary>
    /// Each entry is five '|'-separated parts: ip, port, user, password and remote path, for
    /// example "host|21|u|p|root\rel\P_R1_P5.png". CommitTransOfDel_ splits on '|' and passes the
    /// five parts to DelFile, so none of the parts may contain '|'. Entries are added only when not
    /// already present.
    /// </summary>
    private List<string> m_hFilesWaitingDel = new List<string>();
    /// <summary>
    /// Comma list of record ids gathered by GetFilesWaitingDel_ (outside case saves) and by
    /// PushDelRcId. It is emptied when a delete transaction begins, commits or rolls back.
    /// </summary>
    private string m_sDelRcIdLst = "";
    /// <summary>
    /// Local temporary files written by SavePicOrLinkToDb_. CommitTransOfDel_ deletes those that
    /// still exist; RollbackTransOfDel_ only empties the list, and BeginTransOfDel empties it
    /// again.
    /// </summary>
    private List<string> m_hLocalFilesWaitingDel = new List<string>();
    /// <summary>
    /// Maps a template id to a comma list of record ids whose files were saved or copied. TransSave
    /// walks it and clears it only after every record has been converted.
    /// </summary>
    private Dictionary<string, string> m_hTransSaveRcId = new Dictionary<string, string>();
    /// <summary>
    /// Key is the same five-part remote file spec used by m_hFilesWaitingDel, for a file uploaded
    /// during the delete transaction. The value is the pic or link number the upload belongs to,
    /// which lets RollbackTransOfDel_ delete the file once its row no longer exists.
    /// </summary>
    private Dictionary<string, string> m_hFilesWaitingRollback = new Dictionary<string, string>();

    public ESCasePic()
    {
        // Declares the table schema. Every later method addresses MainTable or SubTable by name,
        // so this must run before any access.
        Init_();
    }

    #region interface

    public void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);

        // Dropping the cached folder makes the next GetNFSInfo read it again on the newly joined
        // connection.
        m_oDftFolder = null;
        // The local store is connected with the base connection state and key so that local-table
        // methods work inside the joined transaction.
        m_oSqliteDB.Connect(st, m_sLocalDbKey);
    }

    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
        // The local store is connected only when a key is given. Without one, Db2Local_ and
        // SrcPic2Local_ later create m_oDba2Local lazily from m_sLocalDbKey.
        if (!string.IsNullOrEmpty(m_sLocalDbKey))
        {
            m_oSqliteDB.Connect(st, m_sLocalDbKey);
        }
    }

    #endregion
    /// <summary>
    /// The main table is ES_CasePic, read through the view ES_v_CasePic. The flag positions in each
    /// AddFldInMain and AddFldInSub call are interpreted by the base class. The connection columns
    /// (FolderPath, Ip, Port, WinUser, WinUserPwd) are declared on every file-bearing table because
    /// the download code reads them straight from recordsets.
    /// </summary>
    protected override void Init_()
    {
        //主表
        this.SetMainTable("ES_CasePic", "ES_v_CasePic");
        // PicNo is the picture's number and the key that inserts write. Its length of 50 is wider
        // than RcId's 20.
        this.AddFldInMain("PicNo", ESDataTypes.String, "", "", 50, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", true);
        this.AddFldInMain("RcId", ESDataTypes.String, "", "", 20, true);
        this.AddFldInMain("Img", ESDataTypes.Blob);
        this.AddFldInMain("FileType", ESDataTypes.String, "", "", 20);
        this.AddFldInMain("RtfId", ESDataTypes.Int);
        this.AddFldInMain("Sh", ESDataTypes.Int);
        this.AddFldInMain("R", ESDataTypes.Int);
        this.AddFldInMain("C", ESDataTypes.Int);
        this.AddFldInMain("IsNew", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", true);

        // Rng, Style and HeadMark are declared with the same later flag set as the view-only
        // connection columns. Only Rng is copied by CopyPic_ and ChangePic2Link.
        this.AddFldInMain("Rng", ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, true);
        this.AddFldInMain("Style", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("HeadMark", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);

        // SaveInto picks where the bytes live: 0 means the Img or Data blob, 1 means the file at
        // FolderPath\RelaFolder\PhyFileName on the store at Ip and Port. Every read and write path
        // branches on it.
        this.AddFldInMain("SaveInto", ESDataTypes.Int);
        this.AddFldInMain("NfsFolderId", ESDataTypes.Int);
        this.AddFldInMain("NfsFolder", ESDataTypes.String, "", "", 256);
        this.AddFldInMain("RelaFolder", ESDataTypes.String, "", "", 100);
        this.AddFldInMain("PhyFilename", ESDataTypes.String, "", "", 256);
        this.AddFldInMain("HaveThumbnail", ESDataTypes.Int);
        this.AddFldInMain("ThumbnailName", ESDataTypes.String, "", "", 100);
        this.AddFldInMain("Thumbnail", ESDataTypes.Blob);
        this.AddFldInMain("FolderPath", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("Ip", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("Port", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("WinUser", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("WinUserPwd", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        // No is the column that lookups filter on and read from recordsets, while inserts write
        // PicNo, so the view must expose both. The Img1 field declared next is an expression that
        // yields null when HaveThumbnail is 1; _SelectFlds picks it instead of Img so reads skip
        // original bytes for pictures that have a thumbnail.
        this.AddFldInMain("No", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);

        //扩展字段
        this.AddFldInMain("Img1", ESDataTypes.Blob, "Img", "Img", 0, false, CESEnum_SysId.none, true, "case HaveThumbnail when 1 then null else Img end");

        //在public form中会用到，对于不同用途的图从列表取出来做处理会很麻烦，所以可以在新建的时候为对象加上用途，用于区分是为了显示在案件页面的
        this.AddFldInMain("UseFor", ESDataTypes.Int);

        //子表
        this.AddSubTable("ES_CaseLink", "ES_v_CaseLink", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        // ES_CaseLink mirrors the picture table: the key is LinkNo, the bytes are in Data, and
        // Display and FileName are added. Its Img entry is an expression field, which _SelectFlds
        // requests only when link files must be written.
        this.AddFldInSub("ES_CaseLink", "LinkNo", ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, true);
        this.AddFldInSub("ES_CaseLink", "RcId", ESDataTypes.String, "", "", 20, true);
        this.AddFldInSub("ES_CaseLink", "Data", ESDataTypes.Blob, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, true);
        this.AddFldInSub("ES_CaseLink", "FileType", ESDataTypes.String, "", "", 20);
        this.AddFldInSub("ES_CaseLink", "RtfId", ESDataTypes.Int);
        this.AddFldInSub("ES_CaseLink", "Sh", ESDataTypes.Int);
        this.AddFldInSub("ES_CaseLink", "R", ESDataTypes.Int);
        this.AddFldInSub("ES_CaseLink", "C", ESDataTypes.Int);
        this.AddFldInSub("ES_CaseLink", "IsNew", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, true);
        this.AddFldInSub("ES_CaseLink", "Display", ESDataTypes.String, "", "", 256);
        this.AddFldInSub("ES_CaseLink", "FileName", ESDataTypes.String, "", "", 256);
        this.AddFldInSub("ES_CaseLink", "SaveInto", ESDataTypes.Int);
        this.AddFldInSub("ES_CaseLink", "NfsFolderId", ESDataTypes.Int);
        this.AddFldInSub("ES_CaseLink", "NfsFolder", ESDataTypes.String, "", "", 256);
        this.AddFldInSub("ES_CaseLink", "RelaFolder", ESDataTypes.String, "", "", 100);
        this.AddFldInSub("ES_CaseLink", "PhyFileName", ESDataTypes.String, "", "", 256);
        this.AddFldInSub("ES_CaseLink", "Img", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_CaseLink", "Rng", ESDataTypes.Int, "", "", 20);
        this.AddFldInSub("ES_CaseLink", "Style", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_CaseLink", "HeadMark", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_CaseLink", "FolderPath", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_CaseLink", "Ip", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_CaseLink", "Port", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_CaseLink", "WinUser", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_CaseLink", "WinUserPwd", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_CaseLink", "No", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);

        // Only GetSysPwd_ reads this table, taking SysPwd from the row whose Id is 1.
        AddSubTable("ES_SysInfo", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem");
        AddFldInSub("ES_SysInfo", "Id", ESDataTypes.Int);
        AddFldInSub("ES_SysInfo", "SysPwd", ESDataTypes.String);

        // GetNFSInfo reads this view and uses only its first row. SaveFileInNFS, IsHostDir,
        // HostDirId, UseFor and DftAttSpace are declared but not copied into the folder object.
        AddSubTable("ES_v_DftNFSFolder", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        AddFldInSub("ES_v_DftNFSFolder", "SaveFileInNFS", ESDataTypes.Int);
        AddFldInSub("ES_v_DftNFSFolder", "FolderId", ESDataTypes.Int);
        AddFldInSub("ES_v_DftNFSFolder", "IsHostDir", ESDataTypes.Int);
        AddFldInSub("ES_v_DftNFSFolder", "ServerId", ESDataTypes.Int);
        AddFldInSub("ES_v_DftNFSFolder", "FolderName", ESDataTypes.String);
        AddFldInSub("ES_v_DftNFSFolder", "Path", ESDataTypes.String);
        AddFldInSub("ES_v_DftNFSFolder", "UseFor", ESDataTypes.Int);
        AddFldInSub("ES_v_DftNFSFolder", "DftAttSpace", ESDataTypes.Int);
        AddFldInSub("ES_v_DftNFSFolder", "HostDirId", ESDataTypes.Int);
        AddFldInSub("ES_v_DftNFSFolder", "ServerName", ESDataTypes.String);
        AddFldInSub("ES_v_DftNFSFolder", "WinUser", ESDataTypes.String);
        AddFldInSub("ES_v_DftNFSFolder", "WinUserPwd", ESDataTypes.String);
        AddFldInSub("ES_v_DftNFSFolder", "Ip", ESDataTypes.String);
        AddFldInSub("ES_v_DftNFSFolder", "Port", ESDataTypes.Int);

        // Holds one whole-record file per RcId, with its bytes in XlsFile or on the store.
        // GetRcFileToLocal_ reads it and SaveRcFile_ replaces it.
        this.AddSubTable("ES_RcAdd", "ES_v_RcAdd", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        this.AddFldInSub("ES_RcAdd", "RcId", ESDataTypes.String, "", "", 20, true);
        this.AddFldInSub("ES_RcAdd", "XlsFile", ESDataTypes.Blob);
        this.AddFldInSub("ES_RcAdd", "FileType", ESDataTypes.String, "", "", 20);
        this.AddFldInSub("ES_RcAdd", "SaveInto", ESDataTypes.Int);
        this.AddFldInSub("ES_RcAdd", "NfsFolderId", ESDataTypes.Int);
        this.AddFldInSub("ES_RcAdd", "NfsFolder", ESDataTypes.String, "", "", 256);
        this.AddFldInSub("ES_RcAdd", "RelaFolder", ESDataTypes.String, "", "", 100);
        this.AddFldInSub("ES_RcAdd", "PhyFileName", ESDataTypes.String, "", "", 100);
        this.AddFldInSub("ES_RcAdd", "FolderPath", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_RcAdd", "Ip", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_RcAdd", "Port", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_RcAdd", "WinUser", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_RcAdd", "WinUserPwd", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Returns the RcId of every row carrying the given number, in recordset order with duplicates
    /// kept. It throws when the query fails. The table's previous values and filters are cleared
    /// first because the table objects are shared by every method here.
    /// </summary>
    public List<string> GetRcIdsByNo(CESEnum_PicOrLink picOrLink, string no)
    {
        BOTable t = picOrLink == CESEnum_PicOrLink.ePic ? this.MainTable : this.SubTable("ES_CaseLink");
        t.ClearValuesAndFilter();
        t.SetFilter("No", no, "=");
        IESRecordset rs = t.GetRs(true, "RcId");
        if (rs == null)
        {
            throw new ESProgException(t.ErrDescription);
        }

        List<string> rcids = new List<string>();
        using (rs)
        {
            while (!rs.eof)
            {
                rcids.Add(rs.get_fieldsText("RcId"));
                rs.MoveNext();
            }
        }        

        return rcids;
    }

    #region 应用看到的Pic和Link，无删除，不填充文件，不需要事务
    /// <summary>
    /// 用于统一文档记录级填充。
    /// </summary>
    internal bool ApplyFill_PicOrLink(IDBAccessor localDba, string kk, string Nos, bool isPic = false, bool getLinkFile = false)
    {
        // An empty list returns success before the local table is touched, so no earlier local
        // rows for kk are cleaned up either.
        if (string.IsNullOrEmpty(Nos))
        {
            return true;
        }

        try
        {
            // The same app-number test as _ExecOnWeb. When it holds, pictures are always read as
            // full images and the thumbnail columns are blanked.
            bool h5 = m_oConnState.loginInfo.appNo == 2 || m_oConnState.loginInfo.appNo == 3;
            // Pictures always fetch their files. Links fetch theirs only when getLinkFile is set,
            // or when the login type is cesToolLoginSSO or higher (checked next).
            bool getFile = isPic | getLinkFile;

            var t = isPic ? this.MainTable : this.SubTable("ES_CaseLink");

            string sFlds = t.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);
            if (st.loginInfo.loginType >= CESEnum_LoginType.cesToolLoginSSO)
            {
                getFile = true;
            }

            // Removing Img from the select list keeps link blobs out of the result when files will
            // not be written anyway.
            if (!getFile)
            {
                Pubfunc.f_removeItemFromList("Img", ref sFlds);
            }
            if (isPic)
            {
                if (h5)
                {
                    // These expressions are set on the shared MainTable and stay in force for
                    // later calls. Here they force the thumbnail columns to constants, so every
                    // picture row takes the full-image path below.
                    this.MainTable.Flds["HaveThumbnail".ToLower()].FldExpr = "0";
                    this.MainTable.Flds["ThumbnailName".ToLower()].FldExpr = "''";
                    this.MainTable.Flds["Thumbnail".ToLower()].FldExpr = "''";
                    Pubfunc.f_removeItemFromList("Img1", ref sFlds);
                }
                else
                {
                    // Off the web, Img itself reads as null for rows that have a thumbnail. The
                    // loop then writes only the thumbnail for those rows.
                    this.MainTable.Flds["Img".ToLower()].FldExpr = "case HaveThumbnail when 1 then null else Img end";
                }
            }
            // The edited list goes in as the sixth argument, and the returned text is the select
            // list used in the SQL.
            sFlds = t.FldNames(EnumFldPrefix.none, true, true, false, false, sFlds, true, false, false, true, false, true);

            //确定某一文档记录下某一字段中已有的图片对象
            string sql = "select " + sFlds;
            sql += " from " + t.ViewName;

            var sNos = "";
            // Builds an OR list with quotes doubled. For example, "P1,P2" becomes No = 'P1' or No
            // = 'P2'. A list of many numbers makes a long WHERE clause.
            var aryNos = Nos.Split(',');
            for (int i = 0; i < aryNos.Length; i++)
            {
                Pubfunc.f_appItemToList("No = '" + aryNos[i].Replace("'", "''") + "'", ref sNos, " or ");
            }

            sql += " where " + sNos;

            var rs = m_oDba.ExecQuery(sql);
            if (rs == null)
            {
                throw new ESProgException(m_oDba.errDescription);
            }

            // Rows go into the local case_pic or case_link table inside the caller's local
            // transaction. ClearValues lets the row index below start from zero.
            BOTable localT = m_oSqliteDB.GetLocalTable(isPic ? "case_pic" : "case_link");
            localT.JoinTrans(localDba);
            localT.ClearValues();

            // Files go into the working folder for kk, which the two write helpers receive as a
            // folder and hand back as a full file path.
            var kkDir = DBHelper.GetKKWkDir(m_oConnState, kk);
            bool useThumb = false;
            bool bIsNull = false;
            string LocalFileName = "", localPath = "", thumbnailpath = "", fileType = "", fileName = "", dispName = "";
            // Counts the rows added to the local table and stays at -1 when none were added. In
            // that case the Update2DB call is skipped and the cleanup filter below changes.
            int index = -1;

            // Extra columns passed to Update2DB after the key-like list kk,name,state,path.
            // Pictures add the thumbnail columns, and links add Display and FileName.
            var extraFlds = "path,type,SaveInto,NFSFolderId,NFSFolder,RelaFolder,PhyFileName,FolderPath,Ip,Port,FromNo,WinUser,WinUserPwd";
            if (isPic)
            {
                extraFlds += ",HaveThumbnail,ThumbnailName,ThumbnailPath";
            }
            else
            {
                extraFlds += ",Display,FileName";
            }

            while (!rs.eof)
            {
                // The helpers take these by ref and overwrite only some of them, so each row
                // starts from empty values to avoid carrying over the previous row's path or
                // names.
                LocalFileName = "";
                bIsNull = false;
                thumbnailpath = "";
                fileType = "";
                fileName = "";
                localPath = "";
                dispName = "";

                if (isPic)
                {
                    // With a thumbnail, only the thumbnail file is written and localPath stays
                    // empty. The local row then gets a null path and its original is fetched later
                    // on demand.
                    useThumb = !h5 && rs.get_fieldsInt("HaveThumbnail", 0) == 1; //有缩略图的话，就不读原图
                }

                if (useThumb)
                {
                    thumbnailpath = kkDir;
                    // thumbnailpath goes in as the folder and comes back as the thumbnail's full
                    // path, for example C:\wk plus P100_1.jpg when ThumbnailName is empty and No
                    // is P100.
                    _WriteThumbnailToLocal(rs, ref bIsNull, ref LocalFileName, ref thumbnailpath);
                    fileType = rs.get_fieldsText("FileType", "");
                }
                else
                {
                    localPath = kkDir;
                    // The final true lets a web picture also get a 100x100 "_1" thumbnail beside
                    // the written file.
                    _WriteFileToLocal(rs, ref bIsNull, ref fileType, ref fileName, ref localPath, ref dispName, getFile, isPic, true);
                }

                // Only a blob read can set bIsNull. Rows whose blob was null are skipped without
                // using an index, and store downloads never set it.
                if (!bIsNull)
                {
                    var no = rs.get_fieldsText("No");
                    index += 1;
                    localT.SetFldValue("kk", kk, kk, index);
                    localT.SetFldValue("state", 1, 1, index);
                    localT.SetFldValue("name", no, no, index);
                    // An empty path is stored in the null state. SaveIntoDB_ later filters on
                    // "path is not null", so these rows count as having no local file.
                    localT.SetFldValue("path", localPath, "", index, null, string.IsNullOrEmpty(localPath) ? Enum_FldValueState.isNull : Enum_FldValueState.normal);
                    localT.SetFldValue("type", fileType, index);
                    localT.SetFldValue("SaveInto", rs.get_fieldsInt("SaveInto", 0), index);
                    localT.SetFldValue("NFSFolderId", rs.get_fieldsInt("NFSFolderId", 0), index);
                    localT.SetFldValue("NFSFolder", rs.get_fieldsText("NFSFolder", ""), index);
                    localT.SetFldValue("RelaFolder", rs.get_fieldsText("RelaFolder", ""), index);
                    localT.SetFldValue("PhyFileName", rs.get_fieldsText("PhyFileName", ""), index);
                    localT.SetFldValue("FolderPath", rs.get_fieldsText("FolderPath", ""), index);
                    localT.SetFldValue("Ip", rs.get_fieldsText("Ip", ""), index);
                    localT.SetFldValue("Port", rs.get_fieldsInt("Port", 0), index);
                    // FromNo is set to the row's own number for every row written here, which the
                    // cleanup filter below can tell apart.
                    localT.SetFldValue("FromNo", no, index);
                    localT.SetFldValue("WinUser", rs.get_fieldsText("WinUser", ""), index);
                    localT.SetFldValue("WinUserPwd", rs.get_fieldsText("WinUserPwd", ""), index);
                    if (isPic)
                    {
                        localT.SetFldValue("HaveThumbnail", rs.get_fieldsInt("HaveThumbnail", 0), index);
                        localT.SetFldValue("ThumbnailName", LocalFileName, index);
                        localT.SetFldValue("ThumbnailPath", thumbnailpath, index);
                    }
                    else
                    {
                        localT.SetFldValue("Display", dispName, index);
                        localT.SetFldValue("FileName", fileName, index);
                    }
                }
                rs.MoveNext();
            }

            // Nothing is written back when no row qualified.
            if (index >= 0)
            {
                if (!localT.Update2DB(-1, "kk,name,state,path", extraFlds))
                {
                    throw new ESProgException(localT.ErrDescription);
                }
            }

            //清理之前的状态
            localT.ClearFilter();
            // Cleanup after the fill removes kk rows in state 1 that match the path filter. When
            // rows were written above, the FromNo condition is added as well.
            localT.SetFilter("kk", kk);
            localT.SetFilter("state", 1);
            localT.SetFilter("path", "");
            if (index >= 0)
            {
                localT.SetFilter("FromNo", "");
            }

            if (!localT.Delete(true, 0))
            {
                throw new ESProgException(localT.ErrDescription);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including a store download error, is turned into a false result with
            // the message kept through SetErr. The caller owns localDba's transaction and decides
            // what happens to the rows already added.
            this.SetErr("Error in ApplyFill_PicOrLink: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// The file name defaults to No + "_1.jpg" when ThumbnailName is empty. The folder is created
    /// if missing, and localPath returns as folder + separator + name. A database-stored row writes
    /// the Thumbnail blob there; a store-held row downloads FolderPath\RelaFolder\ThumbnailName
    /// into the same folder under the same name and throws ESProgException on failure.
    /// </summary>
    private void _WriteThumbnailToLocal(IESRecordset rs, ref bool bIsNull, ref string localFileName, ref string localPath)
    {
        var no = rs.get_fieldsText("No", "");
        localFileName = rs.get_fieldsText("ThumbnailName", "");
        if (string.IsNullOrEmpty(localFileName))
        {
            localFileName = no + "_1.jpg";
        }
        var localFolder = localPath;
        localPath = localPath + Path.DirectorySeparatorChar + localFileName;
        if (!Directory.Exists(localFolder))
        {
            Directory.CreateDirectory(localFolder);
        }

        if ((int)rs.get_fieldsInt("SaveInto", 0) == 0)
        {
            rs.ReadBlobToFile("Thumbnail", localPath, ref bIsNull);
        }
        else
        {
            //获取服务器上的图片缓存文件到本地
            _GetNFSCmd();
            var remotePath = PathCombine(rs, "FolderPath", "RelaFolder", "ThumbnailName");
            var nfsIP = rs.get_fieldsText("Ip");
            var nfsPort = rs.get_fieldsInt("Port", 0);
            int prog = 0;

            if (!m_oNFSCmd.Download(rs.get_fieldsText("Ip", ""), rs.get_fieldsInt("Port", 0),
                    rs.get_fieldsText("WinUser", ""), rs.get_fieldsText("WinUserPwd", ""), remotePath,
                    localFolder, localFileName, false, ref prog))
            {
                throw new ESProgException(43702, m_oNFSCmd.ErrDesc);
            }
        }
    }

    /// <summary>
    /// path goes in as the folder and comes back as the local file path. For a URL link it comes
    /// back as the display text, and for a link whose file is not wanted it comes back empty.
    /// fileName and fileType come from _GetLocalFileInfo, dispName is read only for links, and
    /// nothing is written unless getFile is set.
    /// </summary>
    private void _WriteFileToLocal(IESRecordset rs, ref bool bIsNull, ref string fileType, ref string fileName, ref string path, ref string dispName, bool getFile = false, bool isPic = false, bool getThumb = true)
    {
        var no = rs.get_fieldsText("No", "");
        fileType = rs.get_fieldsText("FileType", "");
        if (!isPic)
            dispName = rs.get_fieldsText("Display", "");
        var localFolder = path;
        // The folder is created even when nothing will be written, so later writers and callers
        // can rely on it existing.
        if (!Directory.Exists(localFolder))
        {
            Directory.CreateDirectory(localFolder);
        }

        bool isUrl = false;
        // For example, picture P7 with FileType ".png" gives P7.png, and link L3 with Display
        // "report.xlsx" and FileType ".xlsx" gives L3_report.xlsx. A URL link gets its display
        // text as the path and "@URL" as its type.
        this._GetLocalFileInfo(ref fileName, ref path, ref isUrl, localFolder, no, ref fileType, dispName, isPic: isPic);

        //链接不需要读文件出来时，把下面导致会读文件的变量置为空
        if (!isPic && !getFile)
        {
            // Links whose files are not fetched get an empty path, which callers store as null so
            // the file can be loaded later.
            path = "";
        }

        // URL links are never read, because their "path" is the address text rather than a file.
        if (getFile && (isPic || !isUrl))
        {
            if ((int)rs.get_fieldsInt("SaveInto", 0) == 0)
            {
                rs.ReadBlobToFile("Img", path, ref bIsNull);
            }
            else
            {
                //获取服务器上的图片缓存文件到本地
                _GetNFSCmd();
                // The store path is FolderPath\RelaFolder\PhyFileName, but the download is saved
                // locally under fileName, so the local name differs from the physical name, for
                // example P_R1_P7.png becomes P7.png.
                var remotePath = PathCombine(rs, "FolderPath", "RelaFolder", "PhyFileName");
                var nfsIP = rs.get_fieldsText("Ip");
                var nfsPort = rs.get_fieldsInt("Port", 0);
                int prog = 0;

                if (!m_oNFSCmd.Download(rs.get_fieldsText("Ip", ""), rs.get_fieldsInt("Port", 0),
                        rs.get_fieldsText("WinUser", ""), rs.get_fieldsText("WinUserPwd", ""), remotePath,
                        localFolder, fileName, false, ref prog))
                {
                    throw new ESProgException(43702, m_oNFSCmd.ErrDesc);
                }
            }
            // Only web sessions build the thumbnail here, and only for pictures. Off the web,
            // thumbnails come from the stored Thumbnail column instead.
            if ((isPic && _ExecOnWeb() && getThumb))
            {
                _MakeThumbnailToWeb(path, 100, 100);
            }
        }
    }

    private void _MakeThumbnailToWeb(string sourcePath, int width, int heigth)
    {
        // The thumbnail path inserts "_1" before the last dot, for example C:\wk\P7.png becomes
        // C:\wk\P7_1.png. With no dot, "_1" is appended.
        var index = sourcePath.LastIndexOf(".");
        var thumbnailPath = "";
        if (index >= 0)
        {
            thumbnailPath = sourcePath.Substring(0, index) + "_1" + sourcePath.Substring(index);
        }
        else
        {
            thumbnailPath = sourcePath + "_1";
        }
        ESThumbnail.MakeThnumbnail(sourcePath, thumbnailPath, width, heigth);
    }

    private void _MakeThumbnail(string no, string kk, string sourcePath, ref string thumbnailpath, int w, int h)
    {
        // The thumbnail always goes to the kk working folder as No_1.jpg, whatever the source
        // type, at the given width and height. The full path comes back through thumbnailpath.
        string tempPath = DBHelper.GetKKWkDir(this.m_oConnState, kk) + Path.DirectorySeparatorChar + no + "_1.jpg";
        ESThumbnail.MakeThnumbnail(sourcePath, tempPath, w, h);
        thumbnailpath = tempPath;
    }

    /// <summary>
    /// It only get's path, and name
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="path"></param>
    /// <param name="fileType"></param>
    /// <param name="dispName"></param>
    /// <param name="isPic"></param>
    private void _GetLocalFileInfo(ref string fileName, ref string path, ref bool isUrl, string localFolder, string no, ref string fileType, string dispName = "", bool isPic = true)
    {
        // isUrl is only ever set to true here, so callers pass false each time. Pictures ignore
        // dispName and are named No + FileType.
        if (isPic)
        {
            fileName = no + fileType;
            path = Pubfunc.FileSpec(localFolder, fileName);
        }
        else
        {
            var disp = dispName.ToLower();
            // A link counts as an address when its type is already "@URL" or its display text
            // contains http:, https:, ftp: or mailto: anywhere, ignoring case. Its type is then
            // forced to "@URL", which later inserts and copies skip.
            if (fileType == "@URL" || disp.IndexOf("http:") >= 0 || disp.IndexOf("https:") >= 0 || disp.IndexOf("ftp:") >= 0 || disp.IndexOf("mailto:") >= 0)
            {
                path = dispName;
                isUrl = true;
                fileType = "@URL";
            }
            else
            {
                // Every occurrence of the type text is removed from the display name before the
                // type is added back once. For example, L3 with "plan.docx" and ".docx" gives
                // L3_plan.docx, and an empty type keeps the display as is: L3_plan.
                fileName = no + "_" + (string.IsNullOrEmpty(fileType) ? dispName : dispName.Replace(fileType, "")) + fileType;
                path = Pubfunc.FileSpec(localFolder, fileName);
            }
        }
    }

    private bool _ExecOnWeb()
    {
        // True for login app numbers 2 and 3. This picks the web behaviour: full images, 100x100
        // thumbnails and Img selection in _SelectFlds.
        return (this.m_oConnState.loginInfo.appNo == 2 || this.m_oConnState.loginInfo.appNo == 3);
    }

    private void _GetNFSCmd()
    {
        // GetNFSCmd prepares the shared static command object for this connection, and this
        // instance then keeps a reference to it.
        NFSCmd.GetNFSCmd(this.m_oConnState);
        this.m_oNFSCmd = NFSCmd.g_oNFSCmd;
    }

    /// <summary>
    /// 精确导出图片到：制定的文件夹
    /// </summary>
    /// <param name="nos">图片编号，多个以 , 分割</param>
    /// <param name="picPath">此图片文件夹</param>
    /// <returns>返回：key是图片编号;value是存储在本地电脑上的图片Path</returns>
    public Dictionary<string, string> GetPicsToLocal(string nos, string picPath, bool getThumb =true)
    {
        // Writes each listed picture into picPath and returns number to full local path. The query
        // filters PicNo with an OR list, and only the first row per number is written, since later
        // duplicates are skipped by the dictionary check.
        var dics = new Dictionary<string, string>();
        
        var t = this.MainTable;
        // With bGetFile true, the web side selects Img, while off the web Img1 is selected, which
        // reads as null for pictures that have a thumbnail.
        var selFlds = _SelectFlds(CESEnum_PicOrLink.ePic, true);
        selFlds = t.FldNames(EnumFldPrefix.none, true, true, false, false, selFlds, true, false, false, true, false, true);

        //确定某一文档记录下某一字段中已有的图片对象
        string sql = "select " + selFlds;
        sql += " from " + this.MainTable.ViewName; 

        var sNos = "";
        var aryNos = nos.Split(',');
        for (int i = 0; i < aryNos.Length; i++)
        {
            Pubfunc.f_appItemToList("PicNo = '" + aryNos[i].Replace("'", "''") + "'", ref sNos, " or ");
        }

        sql += " where " + sNos;

        var rs = m_oDba.ExecQuery(sql);
        var bIsNull = false;
        string fileType = "", LocalFileName = "", kkDir = picPath, dispName = "";

        for (int i = 0; i < rs.rowCount; i++)
        {
            if (dics.ContainsKey(rs.get_fieldsText("No", "")))
            {
                rs.MoveNext();
                continue;
            }
            // kkDir goes in as the folder and comes back as the file path. That is why it is reset
            // to picPath after each row.
            _WriteFileToLocal(rs, ref bIsNull, ref fileType, ref LocalFileName, ref kkDir, ref dispName, true, true, getThumb);
            dics.Add(rs.get_fieldsText("No", ""), kkDir);

            kkDir = picPath; // 需要这样，是为了之前被路径被赋值了

            rs.MoveNext();
        }

        return dics;
    }

    /// <summary>
    /// 精确导出图片到：制定的文件夹
    /// </summary>
    /// <param name="nos">图片编号，多个以 , 分割</param>
    /// <param name="picPath">此图片文件夹</param>
    /// <returns>返回：key是图片编号;value是缩略图Path和原图Path</returns>
    public Dictionary<string, Tuple<string, string>> GetThumbAndOriToLocal(string nos, string picPath, bool getOri)
    {
        // Returns number to (thumbnail path, original path) for each listed picture under picPath.
        // The thumbnail path is the original path with "_1" before the extension, for example
        // C:\out\P5.jpg and C:\out\P5_1.jpg. When a stored thumbnail exists and getOri is false,
        // the original is not written, but its intended path is still returned.
        var dics = new Dictionary<string, Tuple<string, string>>();

        var t = this.MainTable;
        var selFlds = t.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);
        // All main columns except the Img1 expression are selected, so Img is the plain original.
        Pubfunc.f_removeItemFromList("Img1", ref selFlds);

        //确定某一文档记录下某一字段中已有的图片对象
        string sql = "select " + selFlds;
        sql += " from " + this.MainTable.ViewName;

        var sNos = "";
        var aryNos = nos.Split(',');
        for (int i = 0; i < aryNos.Length; i++)
        {
            Pubfunc.f_appItemToList("PicNo = '" + aryNos[i].Replace("'", "''") + "'", ref sNos, " or ");
        }

        sql += " where " + sNos;

        var rs = m_oDba.ExecQuery(sql);

        bool bIsNull = false;

        string localFileName = "", fileType = "";
        var kkDir = picPath;
        if (!Directory.Exists(kkDir))
        {
            Directory.CreateDirectory(kkDir);
        }

        string no = "", oriPath = "";
        bool haveThumb = false;
        var thunmbnailFileSpec = "";
        bool bUrlOrOffice = false;
        int index = -1;
        var remotePath = "";
        int prog = 0;
        var ext = "";

        // The command object is prepared once before the loop, even if every row turns out to be
        // database-stored.
        _GetNFSCmd();
        for (int i = 0; i < rs.rowCount; i++)
        {
            no = rs.get_fieldsText("No", "");
            if (dics.ContainsKey(no))
            {
                rs.MoveNext();
                continue;
            }

            fileType = rs.get_fieldsText("FileType", "");
            haveThumb = (int)rs.get_fieldsInt("HaveThumbnail", 0) == 1;

            oriPath = kkDir;
            // kkDir comes back as the original's full path, while oriPath keeps the folder for
            // downloads.
            this._GetLocalFileInfo(ref localFileName, ref kkDir, ref bUrlOrOffice, oriPath, no, ref fileType);
            index = kkDir.LastIndexOf(".");
            if (index >= 0)
            {
                thunmbnailFileSpec = kkDir.Substring(0, index) + "_1" + kkDir.Substring(index);
            }
            else
            {
                thunmbnailFileSpec = kkDir + "_1";
            }

            // Database-stored rows read the original when there is no thumbnail or the original is
            // wanted. Without a stored thumbnail, a 100x100 one is built from that original;
            // otherwise the Thumbnail blob is written to the "_1" path.
            if ((int)rs.get_fieldsInt("SaveInto", 0) == 0)
            {
                if (!haveThumb || getOri)
                {
                    rs.ReadBlobToFile("Img", kkDir, ref bIsNull);
                }
                if (!haveThumb)
                {
                    this._MakeThumbnailToWeb(kkDir, 100, 100);
                }
                else
                {
                    rs.ReadBlobToFile("Thumbnail", thunmbnailFileSpec, ref bIsNull);
                }
            }
            else
            {
                // Store-held rows follow the same rules by download. The original lands in the
                // folder under its local name, and the thumbnail lands under the file-name part of
                // the "_1" path so both sit side by side.
                if (!haveThumb || getOri)
                {
                    remotePath = PathCombine(rs, "FolderPath", "RelaFolder", "PhyFileName");
                    if (!m_oNFSCmd.Download(rs.get_fieldsText("Ip", ""), rs.get_fieldsInt("Port", 0),
                            rs.get_fieldsText("WinUser", ""), rs.get_fieldsText("WinUserPwd", ""), remotePath,
                            oriPath, localFileName, false, ref prog))
                    {
                        throw new ESProgException(43702, m_oNFSCmd.ErrDesc);
                    }
                }
                if (!haveThumb)
                {
                    this._MakeThumbnailToWeb(kkDir, 100, 100);
                }
                else
                {
                    remotePath = PathCombine(rs, "FolderPath", "RelaFolder", "ThumbnailName");
                    if (!m_oNFSCmd.Download(rs.get_fieldsText("Ip", ""), rs.get_fieldsInt("Port", 0),
                            rs.get_fieldsText("WinUser", ""), rs.get_fieldsText("WinUserPwd", ""), remotePath,
                            oriPath, Pubfunc.GetPureFileName(thunmbnailFileSpec, ref ext), false, ref prog))
                    {
                        throw new ESProgException(43702, m_oNFSCmd.ErrDesc);
                    }
                }
            }

            dics.Add(no, new Tuple<string, string>(thunmbnailFileSpec, kkDir));

            // Restores the folder because the path helper replaced kkDir with the row's file path.
            kkDir = picPath; // 需要这样，是为了之前被路径被赋值了
            rs.MoveNext();
        }

        return dics;
    }

    /// <summary>
    /// 精确导出Links到：制定的文件夹
    /// </summary>
    /// <param name="nos">链接编号，多个以 , 分割</param>
    /// <param name="linkPath">此图片文件夹</param>
    /// <returns>返回：key是链接编号;value是存储在本地电脑上的链接Path</returns>
    public Dictionary<string, string> GetLinksToLocal(string nos, string linkPath, Dictionary<string, string> names = null)
    {
        // Writes each listed link's file into linkPath and returns number to local path; for URL
        // links the value is the address text. When names is given, it receives number to the
        // local file name, keeping the first one seen. The "in" filter starts with the first
        // number and adds the rest, and duplicate rows are written to disk again but keep the
        // first dictionary entry.
        var dics = new Dictionary<string, string>();

        var t = this.SubTable("ES_CaseLink");

        var selFlds = t.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);

        t.ClearFilter();

        var aryNos = nos.Split(',');
        t.SetFilter("No", aryNos[0], "in");

        for (int i = 1; i < aryNos.Length; i++)
        {
            t.AddValue2Filter("No", aryNos[i]);
        }

        IESRecordset rs = t.GetRs(false, selFlds, "", 0, true, true);
        if (rs == null)
        {
            throw new ESProgException(t.ErrDescription);
        }

        bool bIsNull = false;
        string LocalFileName = "", kkDir = linkPath, fileType = "", dispName = "";
        for (int i = 0; i < rs.rowCount; i++)
        {
            _WriteFileToLocal(rs, ref bIsNull, ref fileType, ref LocalFileName, ref kkDir, ref dispName, true, false, true);
            string no = rs.get_fieldsText("No");
            if (names != null && !names.ContainsKey(no))
            {
                names.Add(no, LocalFileName);
            }

            if (!dics.ContainsKey(no))
            {
                dics.Add(no, kkDir);
            }

            kkDir = linkPath;
            rs.MoveNext();
        }

        return dics;
    }

    /// <summary>
    /// 得到附件的重命名之后的全名称，如link 790101_明细.xlsx
    /// </summary>
    /// <param name="nos">编号，多个以 , 分割</param>
    /// <returns>返回重命名的列表， key是编号,value是重命名后的文件名称</returns>
    public Dictionary<string, string> GetPicLinkFileName(CESEnum_PicOrLink picOrLink, string nos)
    {
        // Returns number to the name a user would see. A picture gets No + FileType, for example
        // P9 + .png gives P9.png. A link gets its Display text unchanged, for example plan.docx.
        // The first row per number wins.
        var rst = new Dictionary<string, string>();

        var t = picOrLink == CESEnum_PicOrLink.ePic ? this.MainTable : this.SubTable("ES_CaseLink");
        var flds = "No";
        flds += picOrLink == CESEnum_PicOrLink.ePic ? ",FileType" : ",Display";
        t.ClearValuesAndFilter();
        var aryNos = nos.Split(',');
        t.SetFilter("No", aryNos[0], "in");
        for (int i = 1; i < aryNos.Length; i++)
        {
            t.AddValue2Filter("No", aryNos[i]);
        }

        var rs = t.GetRs(true, flds);
        if (rs == null)
        {
            throw new ESProgException(t.ErrDescription);
        }

        string newName = "";
        for (int i = 0; i < rs.rowCount; i++)
        {
            var no = rs.get_fieldsText("No");
            if (picOrLink == CESEnum_PicOrLink.ePic)
            {
                newName = no + rs.get_fieldsText("FileType");
            }
            else
            {
                newName = rs.get_fieldsText("Display");
            }

            if (!rst.ContainsKey(no))
            {
                rst.Add(no, newName);
            }

            rs.MoveNext();
        }

        return rst;
    }
    #endregion

    #region 文档从服务器发来的
    
    /// <summary>
    /// 记录删除记录时需要删除的服务器文件
    /// </summary>
    /// <param name="delRcIds"></param>
    internal void  GetFilesWaitingDel_(string delRcIds, bool onCaseSave = false, string excludeNos = "", CESEnum_PicOrLink picOrLink = CESEnum_PicOrLink.none)
    {
        // Collects nothing outside a delete transaction or for an empty id list. A plain delete
        // also merges the ids into m_sDelRcIdLst, while a save during a case save does not. The
        // none kind looks at both pictures and links, and excludeNos names numbers whose files
        // must be kept.
        if (!m_bInTransOfDel)
        {
            return;
        }

        if (string.IsNullOrEmpty(delRcIds))
        {
            return;
        }

        if (!onCaseSave)
            Pubfunc.f_mergeSet(delRcIds, ref m_sDelRcIdLst);

        if (picOrLink == CESEnum_PicOrLink.ePic || picOrLink == CESEnum_PicOrLink.none)
        {
            _GetNFSFileSpec_Pic(delRcIds, excludeNos);
        }
        if (picOrLink == CESEnum_PicOrLink.eLink || picOrLink == CESEnum_PicOrLink.none)
        {
            this._GetNFSFileSpec_Link(delRcIds, excludeNos);
        }
    }

    private void _GetNFSFileSpec_Pic(string rcIds, string excludeNos = "")
    {
        // flds1 is the connection part whose abstract forms the first four '|'-separated parts of
        // each entry, matching the five parts CommitTransOfDel_ splits.
        var flds = "ip,port,WinUser,WinUserPwd,folderPath,RelaFolder,PhyFileName,thumbnailName";
        var flds1 = "ip,port,WinUser,WinUserPwd";
        IESRecordset rs = null;
        string sql = "select " + flds;
        sql += " from " + this.MainTable.ViewName;

        // Only store-held rows have remote files, so only SaveInto=1 rows are listed. Each
        // excluded number adds a "PicNo <> 'n'" condition joined by and.
        string sqlWhere = "SaveInto=1";
        var aryPicNos = excludeNos.Split(',');
        for (int i = 0; i < aryPicNos.Length; i++)
        {
            Pubfunc.f_appItemToList("PicNo <> '" + aryPicNos[i].Replace("'", "''") + "'", ref sqlWhere, " and ");
        }

        var sCond = "";
        var aryRcId = rcIds.Split(',');
        for (int i = 0; i < aryRcId.Length; i++)
        {
            Pubfunc.f_appItemToList("RcId = '" + aryRcId[i].Replace("'", "''") + "'", ref sCond, " or ");
        }

        // For example, ids "R1,R2" with exclude "P3" give: where SaveInto=1 and PicNo <> 'P3' and
        // (RcId = 'R1' or RcId = 'R2').
        sql += " where " + sqlWhere + (sCond == "" ? "" : (" and (" + sCond + ")"));

        rs = this.m_oDba.ExecQuery(sql);

        if(rs == null)
        {
            this.ThrowError(m_oDba.errDescription);
        }

        string sNFSFilePath = "", sNFSAddr = "";

        while (!rs.eof)
        {
            sNFSAddr = DBHelper.RecAbstract(rs, flds1, m_oDba.DBMSType);
            // The entry is the connection abstract, '|', then FolderPath\RelaFolder\PhyFileName.
            // The same file listed twice is queued only once.
            sNFSFilePath = sNFSAddr +"|";
            //处理文件夹
            sNFSFilePath += PathCombine(rs, "folderPath", "RelaFolder", "PhyFileName");
            if (!this.m_hFilesWaitingDel.Contains(sNFSFilePath))
            {
                this.m_hFilesWaitingDel.Add(sNFSFilePath);
            } 

            //处理缩略图
            if (rs.get_fieldsText("thumbnailName", "") != "")
            {
                sNFSFilePath = sNFSAddr + "|";
                sNFSFilePath += PathCombine(rs, "folderPath", "RelaFolder", "thumbnailName");
                if (!this.m_hFilesWaitingDel.Contains(sNFSFilePath))
                {
                    this.m_hFilesWaitingDel.Add(sNFSFilePath);
                }      
            }

            rs.MoveNext();
        }
    }

    private void _GetNFSFileSpec_Link(string rcIds, string excludeNos = "")
    {
        // Same scheme as the picture variant, read from ES_v_CaseLink by LinkNo, with no thumbnail
        // column.
        var flds = "ip,port,WinUser,WinUserPwd,folderPath,RelaFolder,PhyFileName";
        var flds1 = "ip,port,WinUser,WinUserPwd";
        IESRecordset rs = null;
        string sql = "select " + flds;
        sql += " from ES_v_CaseLink ";

        string sqlWhere = "SaveInto=1";
        var aryPicNos = excludeNos.Split(',');
        for (int i = 0; i < aryPicNos.Length; i++)
        {
            Pubfunc.f_appItemToList("LinkNo <> '" + aryPicNos[i].Replace("'", "''") + "'", ref sqlWhere, " and ");
        }

        var sCond = "";
        var aryRcId = rcIds.Split(',');
        for (int i = 0; i < aryRcId.Length; i++)
        {
            Pubfunc.f_appItemToList("RcId = '" + aryRcId[i].Replace("'", "''") + "'", ref sCond, " or ");
        }

        sql += " where " + sqlWhere + (sCond == "" ? "" : (" and (" + sCond + ")"));

        rs = this.m_oDba.ExecQuery(sql);
        if (rs == null)
        {
            this.ThrowError(m_oDba.errDescription);
        }
        string sNFSFilePath = "";

        while (!rs.eof)
        {
            sNFSFilePath = DBHelper.RecAbstract(rs, flds1, m_oDba.DBMSType);

            sNFSFilePath += "|";
            sNFSFilePath += PathCombine(rs, "folderPath", "RelaFolder", "PhyFileName");
            if (!this.m_hFilesWaitingDel.Contains(sNFSFilePath))
            {
                this.m_hFilesWaitingDel.Add(sNFSFilePath);
            }

            rs.MoveNext();
        }
    }

    internal void  CommitTransOfDel_()
    {
        // The command object is refreshed because entries may come from several earlier calls.
        this._GetNFSCmd();

        #region 处理服务器文件夹
        string[] t = null;
        foreach (var item in this.m_hFilesWaitingDel)
        {
            // The entry splits into ip, port, user, password and path; the port text must parse as
            // an int. DelFile's result is not checked, so one failing file does not stop the
            // others.
            t = item.Split('|');
            //正常情况下，这个调用不会失败
           this.m_oNFSCmd.DelFile(t[0],int.Parse(t[1]),t[2],t[3],t[4]);
        }
        // Clearing the queue and the flag ends the delete transaction, so later
        // GetFilesWaitingDel_ calls record nothing until BeginTransOfDel runs again.
        m_hFilesWaitingDel.Clear();
        m_sDelRcIdLst = "";
        m_bInTransOfDel = false;
        #endregion

        #region 处理客户端文件夹
        // Local temporary downloads are deleted only if they still exist. The list itself is
        // emptied by the next BeginTransOfDel or RollbackTransOfDel_.
        foreach (var item in this.m_hLocalFilesWaitingDel)
        {
            if (System.IO.File.Exists(item))
                System.IO.File.Delete(item);
        }
        #endregion

        // Committed uploads must stay, so their rollback records are dropped.
        this.m_hFilesWaitingRollback.Clear();
    }

    internal void RollbackTransOfDel_()
    {
        // Does nothing outside a delete transaction, so a repeat call is harmless.
        if (!m_bInTransOfDel)
        {
            return;
        }
        this.m_bInTransOfDel = false;//不真正删除，只是把标记置为假
        this.m_hFilesWaitingDel.Clear();
        this.m_sDelRcIdLst = "";
        this.m_hLocalFilesWaitingDel.Clear();

        // Uploads made during the transaction are removed only for numbers that GetRollBackNos
        // reports as no longer existing in the database. A number still present keeps its file.
        if (this.m_hFilesWaitingRollback.Count > 0)
        {
            // 删除之前插入但数据库中已不存在的图片，文件
            var nos = string.Join(",", this.m_hFilesWaitingRollback.Values);
            // The values are the pic and link numbers, so this asks the database which of them
            // were rolled back.
            var rList = this.GetRollBackNos(nos);

            string[] t = null;
            string nfsAddr = "";
            foreach (var item in this.m_hFilesWaitingRollback.Keys)
            {
                nfsAddr = this.m_hFilesWaitingRollback[item];
                if (!rList.Contains(nfsAddr))
                {
                    continue;
                }

                t = item.Split('|');
                // This uses the command object from the uploads that added these records; the
                // entry format is the same five parts as the delete queue.
                this.m_oNFSCmd.DelFile(t[0], int.Parse(t[1]), t[2], t[3], t[4]);
            }

            this.m_hFilesWaitingRollback.Clear();
        }
    }

    internal bool BeginTransOfDel()
    {
        // A second begin while one is open is refused with false and leaves the running
        // transaction's lists untouched.
        if (m_bInTransOfDel)
        {
            return false;
        }

        // Loading the default folder first makes it available to the uploads and queued deletes
        // made during the transaction.
        this.GetNFSInfo();
        this.m_sDelRcIdLst = "";
        this.m_hFilesWaitingDel.Clear();
        this.m_bInTransOfDel = true;
        this.m_hLocalFilesWaitingDel.Clear();
        this.m_hFilesWaitingRollback.Clear();

        return true;
    }

    internal void PushDelRcId(string rcId)
    {
        // Appends to the same id list that GetFilesWaitingDel_ merges into.
        Pubfunc.f_appItemToList(rcId, ref this.m_sDelRcIdLst);
    }

    internal bool GetNFSInfo()
    {
        // The folder is read once and cached until JoinTrans resets it.
        if (this.m_oDftFolder != null)
        {
            return true;
        }
        var t = SubTable("ES_v_DftNFSFolder");
        if (!t.GetOne())
        {
            ThrowError(t.ErrInfo);
        }
        // With no folder row, the cache stays null and true is still returned. Callers then see
        // CheckSaveFileInNFS answer false and keep files in blobs.
        if (t.RecordNum == 0)
        {
            return true;
        }
        //fetch the first folder
        this.m_oDftFolder = new CESType_NFSFolder();
        m_oDftFolder.FolderId = t.GetFldValue<int>("FolderId");
        m_oDftFolder.FolderName = t.GetFldText("FolderName");
        m_oDftFolder.serverId = t.GetFldValue<int>("ServerId");
        m_oDftFolder.serverName = t.GetFldText("ServerName");
        m_oDftFolder.winUser = t.GetFldText("WinUser");
        m_oDftFolder.winUserPwd = t.GetFldText("WinUserPwd");
        m_oDftFolder.ip = t.GetFldText("Ip");
        m_oDftFolder.Path = t.GetFldText("Path");
        m_oDftFolder.port = t.GetFldValue<int>("Port");
        // The per-template cache starts empty with each fresh folder load.
        m_oDftFolder.SaveFileInNFS = new Dictionary<string, bool>();
        return true;
    }

    private bool CheckSaveFileInNFS(string rtId)
    {
        // An empty template id (as SaveAddPropPics passes) means "use the store whenever a default
        // folder exists".
        if (string.IsNullOrEmpty(rtId))
        {
            return m_oDftFolder != null;
        }
        if (m_oDftFolder == null)
        {
            return false;
        }

        // Answers from the cache when the template was already checked, which matters because
        // _InsPic2DB asks up to three times per file.
        if (this.m_oDftFolder.SaveFileInNFS.ContainsKey(rtId))
        {
            return this.m_oDftFolder.SaveFileInNFS[rtId];
        }

        // Loads the template through a repository on this connection. A missing template answers
        // false and is not cached, so it is looked up again next time.
        var repo = new cTmpRepo();
        repo.Connect(this.st);
        var tmp = repo.GetOne(rtId);
        bool isSaveFileInNfs = false;
        if (tmp == null)
        {
            isSaveFileInNfs = false;
        }
        else
        {
            // For example, a template with InheritNFS answers true regardless of its own
            // SaveFileInNFS flag, and that answer is cached under its id.
            if (tmp.Prop.InheritNFS)//继承NFS，也就是按照这个用户组默认配置的来的
            {
                isSaveFileInNfs = true;
            }
            else
            {
                isSaveFileInNfs = tmp.Prop.SaveFileInNFS;
            }
            

            this.m_oDftFolder.SaveFileInNFS.Add(rtId, isSaveFileInNfs);
        }

        return isSaveFileInNfs;
    }

    /// <summary>
    /// 把本地sqlite中记录的图片或链接保存到服务器
    /// </summary>
    /// <param name="picOrLink"></param>
    /// <param name="kk"></param>
    /// <param name="rtId"></param>
    /// <param name="rcId"></param>
    /// <param name="fldsHasAuth"></param>
    /// <param name="rtts"></param>
    /// <param name="isNewCase">是否是新记录，不是新记录时才执行删除</param>
    /// <param name="requireThumbnail"></param>
    /// <param name="updLocal"></param>
    /// <returns></returns>
    internal bool SaveIntoDB_(CESEnum_PicOrLink picOrLink, string kk, string rtId, string rcId, string fldsHasAuth, ESRtTables rtts, 
        ref Dictionary<string, string> noNameRela, bool isNewCase = false, bool requireThumbnail = false, bool updLocal = true)
    {
        // Reads the local rows for kk, writes them to the server for record rcId, and returns true
        // or throws. The first query only tests whether any local row exists.
        var localT = this.m_oSqliteDB.GetLocalTable(picOrLink == CESEnum_PicOrLink.ePic ? "case_pic" : "case_link");
        localT.Connect(m_oDba2Local);
        localT.ClearValuesAndFilter();
        localT.SetFilter("kk", kk);
        if (!localT.GetOne("kk"))
        {
            this.ThrowError(localT.ErrInfo);
        }
        if(localT.RecordNum == 0)
        {
            // With no local rows, an existing record loses all its server rows of this kind, and
            // their store files are queued for deletion. A new record has nothing to remove.
            if (!isNewCase)
            {
                this._DelPicOnRc(picOrLink, rcId);
                GetFilesWaitingDel_(rcId, true, picOrLink: picOrLink);
            }
            return true;
        }
        if(!isNewCase)
        {
            // 如果是服务器端保存，是要删除数据库中未出现的数据的，此时，如果用户保存某一个组，应避免数据被删除掉       
            localT.ClearValuesAndFilter();
            // For an existing record, this first deletes the server rows whose numbers belong to
            // local rows that have a local file, limited to the authorized fields unless
            // fldsHasAuth is "*". Those rows are then inserted again from the local files.
            localT.SetFilter("kk", kk);
            if (fldsHasAuth != "*")
            {
                localT.SetFilterIn("rtfId", fldsHasAuth);
            }
            localT.SetFilter("path", "", "is not null");
            if (!localT.GetList(true, "no"))
            {
                this.ThrowError(localT.ErrInfo);
            }
            if (localT.RecordNum > 0)
            {
                string sLocalNos = localT.LinkFldValue("no");
                if (!string.IsNullOrEmpty(sLocalNos))
                {
                    this._DelPicOnRc(picOrLink, rcId, sLocalNos);
                }
            }

            // With limited rights, upd is set to 1 on kk rows selected by SetFilterIn with its
            // extra flag set. This method does not read upd afterwards.
            if (fldsHasAuth != "*")
            {
                localT.ClearValuesAndFilter();
                localT.SetFilter("kk", kk);
                localT.SetFilterIn("rtfId", fldsHasAuth, true);
                localT.SetFldValue("upd", 1);
                if (!localT.UpdateByFilter("upd"))
                {
                    this.ThrowError(localT.ErrInfo);
                }
            }
        }

        // Loads every local row for kk. The loop below works on these in index order and writes
        // changes back at the end.
        localT.ClearValuesAndFilter();
        localT.SetFilter("kk", kk);
        if (!localT.GetList(false, ""))
        {
            this.ThrowError(localT.ErrInfo);
        }

        int rtfId = 0, sysId = 0;
        ESRtField fld = null;
        ESRtTable rt = null;
        bool isSub = false, isNew = false, doDelete = false;
        string no = "", name = "", path = "", fromNo = "", TNEXT = "", noFldName = "", updBakSql = "",sNos = "";
        int r = 0, c = 0, w = 0, h = 0;
        var thumbnailpath = "";

        var dicNoKeys = new Dictionary<string, string>();
        var ckPicLink = new List<string>();
        var dicMd5 = new Dictionary<string, string>();
        // Deduplicates pictures by content. Each distinct local path is hashed once, and
        // "rtfId|md5" maps to the first non-empty number seen. For example, if two cells of field
        // 12 show the same file and one is P50, key "12|<hash>" gives P50 to the blank one, so one
        // server row and one upload serve both.
        if (picOrLink == CESEnum_PicOrLink.ePic)
        {
            for (int i = 0; i < localT.RecordNum; i++)
            {
                path = localT.GetFldText("path", i);
                if (!string.IsNullOrEmpty(path))
                {
                    if (!dicMd5.ContainsKey(path))
                    {
                        dicMd5.Add(path, Pubfunc.MD5_File(path, true));
                    }
                    rtfId = localT.GetFldValue<int>("rtfId", i);
                    no = localT.GetFldText("no", i);
                    if (!string.IsNullOrEmpty(no) && !dicNoKeys.ContainsKey(rtfId.ToString() + "|" + dicMd5[path]))
                    {
                        dicNoKeys.Add(rtfId.ToString() + "|" + dicMd5[path], no);
                    }
                }
            }
        }


        // Caches per table id whether the session table S{sesId}_T{sysId} exists on the server.
        // Simple-style tables are never checked and count as not existing.
        var rtIds = new Dictionary<int, bool>();
        bool existsTmpTB = false;
        string tTableName = "";
        var cpar = new cESParams();
        for (int i = 0; i < localT.RecordNum; i++)
        {
            rtfId = localT.GetFldValue<int>("rtfId", i);
            fld = rtts.FindFld(rtfId);
            if (fld == null)
            {
                this.ThrowError(string.Format("Error in ESCasePic.SavePicIntoDB: Field(rtfId={0}) is not defined.", rtfId));
            }
            sysId = fld.RttId;
            existsTmpTB = false;
            tTableName = "S" + m_oConnState.loginInfo.sesId + "_T" + sysId;
            if (rtIds.ContainsKey(sysId))
            {
                existsTmpTB = rtIds[sysId];
            }
            else
            {
                if (rtts.ItemById(sysId).Style != CESEnum_TabStyle.simple)
                {
                    existsTmpTB = DBHelper.TableExists(m_oDba, tTableName);
                }
                rtIds.Add(sysId, existsTmpTB);
            }
            rt = rtts.ItemById(fld.RttId);
            // Rows of tables not created in this document are skipped entirely, with no insert and
            // no renaming.
            if (rt.Created)
            {
                no = localT.GetFldText("no", i);
                name = localT.GetFldText("name", i);
                r = localT.GetFldValue<int>("r", i);
                c = localT.GetFldValue<int>("c", i);
                path = localT.GetFldText("path", i);
                fromNo = localT.GetFldText("fromNo", i);
                // isSub means the local row has no file; isNew means it came from another row
                // through FromNo.
                isSub = string.IsNullOrEmpty(path);
                isNew = !string.IsNullOrEmpty(fromNo); //来自于excel宿主的复制得到的文件。不是替换

                // A copied row without its own file gets a fresh number, so it cannot reuse the
                // source's number.
                if (isNew && isSub)
                {
                    no = "";//清空，保证拿到的是新的，否则的话，基于之前附件的记忆，可能会导致出错
                }

                // Files whose extension is asp, in any case, are skipped and never saved.
                if(!isSub)
                {
                    TNEXT = Pubfunc.GetFileExtend(path, false);
                    if (!string.IsNullOrEmpty(TNEXT) && TNEXT.ToLower() == "asp")
                    {
                        continue;
                    }
                }

                //在完整字段列表显示的用户，才能保存文件
                doDelete = true;
                // doDelete ends up true only when the row's field is outside fldsHasAuth, that is,
                // not in the fields the user may save.
                if (fldsHasAuth == "*")
                {
                    doDelete = false;
                }
                else
                {
                    if (Pubfunc.f_itemExists(rtfId.ToString(), fldsHasAuth))
                    {
                        doDelete = false;
                    }
                }

                // Update-in-place path: the row is not copied, and either its field is
                // unauthorized or it has no local file, and it is not a numberless unauthorized
                // row. For example, an authorized field with a local file and a number goes to the
                // insert branch; an unauthorized field with number P8 only refreshes P8's position
                // and IsNew mark.
                if (!(string.IsNullOrEmpty(no) && doDelete) && !isNew && (doDelete || isSub))
                {
                    // If no server row matches, the local row is skipped completely, including the
                    // reference renaming below.
                    if (!this._UpdatedPicInfo(rcId, r, c, no, ref sNos, rtfId, picOrLink))
                    {
                        continue;
                    }
                }
                else
                {
                    //是否插入新记录
                    if (string.IsNullOrEmpty(no))
                    {
                        // Links and file-less rows always get a new system number. Pictures with a
                        // file first reuse the number of an identical file in the same field, and
                        // register a new number for the next duplicate.
                        if(string.IsNullOrEmpty(path) || picOrLink != CESEnum_PicOrLink.ePic )//是链接就插入
                        {
                            no = DBHelper.GetSysId_s(m_oDba, picOrLink == CESEnum_PicOrLink.ePic ? CESEnum_SysId.SysIdPicNo : CESEnum_SysId.SysIdLinkNo);
                        }
                        else
                        {
                            if (dicNoKeys.ContainsKey(rtfId + "|" + dicMd5[path]))
                            {
                                no = dicNoKeys[rtfId + "|" + dicMd5[path]];
                            } 
                            if (string.IsNullOrEmpty(no))
                            {
                                no = DBHelper.GetSysId_s(m_oDba, picOrLink == CESEnum_PicOrLink.ePic ? CESEnum_SysId.SysIdPicNo : CESEnum_SysId.SysIdLinkNo);
                                dicNoKeys.Add(rtfId + "|" + dicMd5[path], no);
                            }
                        }
                        // sNos collects the numbers that stay on the server. It later becomes the
                        // exclude list when store files are queued for deletion.
                        Pubfunc.f_appItemToList(no, ref sNos);
                        localT.SetFldValue("no", no, i);
                    }

                    Pubfunc.f_appItemToList(no, ref sNos);

                    //缩略图生成：主机环境下制作缩略图
                    if (picOrLink == CESEnum_PicOrLink.ePic && requireThumbnail && !isSub && !DBHelper.ExecOnWeb(m_oConnState))
                    {
                        // Off the web, a thumbnail is built at the local row's w and h unless the
                        // row already has one. The row is then flagged so the insert uploads or
                        // stores it.
                        var haveThumb = localT.GetFldValue<int>("haveThumbnail", i) == 1;
                        w = localT.GetFldValue<int>("w", i);
                        h = localT.GetFldValue<int>("h", i);
                        if (!haveThumb)
                        {
                            this._MakeThumbnail(no, kk, path, ref thumbnailpath, w, h);
                            localT.SetFldValue("haveThumbnail", 1, i);
                            localT.SetFldValue("thumbnailPath", thumbnailpath, i);
                        }
                    }
                    //Web 版
                    if (picOrLink == CESEnum_PicOrLink.ePic && requireThumbnail && !isSub && DBHelper.ExecOnWeb(m_oConnState))
                    {
                        // On the web, a 100x100 thumbnail is built only when the row has no
                        // thumbnail path yet.
                        thumbnailpath = localT.GetFldValue<string>("thumbnailPath", i);
                        if (string.IsNullOrEmpty(thumbnailpath))
                        {
                            this._MakeThumbnail(no, kk, path, ref thumbnailpath, 100, 100);
                            localT.SetFldValue("haveThumbnail", 1, i);
                            localT.SetFldValue("thumbnailPath", thumbnailpath, i);
                        }
                    }
                    //存储原图文件
                    if (!ckPicLink.Contains(no))
                    {
                        if (isSub && isNew)
                        {
                            // A copied row without its own file clones the source row's bytes or
                            // store file. The last argument comes out 1 for an existing record and
                            // 0 for a new one.
                            this._SaveFileByCopy(picOrLink, localT, i, rcId, rtId, no, fromNo, isNew ? (!isNewCase ? 1 : 0) : 0);
                        }
                        else
                        {
                            // Rows with a local file are inserted from it. IsNew is 1 for an
                            // existing record, so the later _DelPic sweep keeps them.
                            this._InsPic2DB(picOrLink, localT, i, rcId, rtId, no, !isNewCase ? 1 : 0);
                        }

                        ckPicLink.Add(no);
                    }
                    else
                    {//设置区域，怕丢失了
                        // A number already inserted in this save is not inserted again. Its server
                        // row instead gets R and C set to -1.
                        noFldName = "";
                        var tbPicLink = this._DbTable(picOrLink, ref noFldName);
                        tbPicLink.ClearValuesAndFilter();
                        tbPicLink.SetFilter("RcId", rcId);
                        tbPicLink.SetFilter(noFldName, no);
                        tbPicLink.SetFldValue("R", -1);
                        tbPicLink.SetFldValue("C", -1);
                        tbPicLink.UpdateByFilter("R,C");
                    }
                }

                //路径替换
                if (no != name && updLocal)
                {
                    // Local data cells still hold the old number (name). When the number changed,
                    // the cell text is replaced; cross-style tables use the T{sysId}_0 table.
                    var toTabName = sysId.ToString();
                    if (rt.Style == CESEnum_TabStyle.cross)
                    {
                        toTabName += "_0";
                    }
                    cpar.Clear();
                    DBHelper.SetCol(ref cpar, "no", no, ESDataTypes.String);
                    DBHelper.SetCol(ref cpar, "kk", kk, ESDataTypes.String);
                    if (picOrLink == CESEnum_PicOrLink.ePic || _ExecOnWeb())
                    {
                        // For example, sysId 5, rtfId 12 and cross style give "update T5_0 set
                        // F12=? where kk=? and F12=?". The parameters are added as no, kk, name,
                        // matching the order of the question marks. noNameRela records new number
                        // to old name.
                        updBakSql = "update T{0} set F{1}=? where kk=? and F{1}=?";
                        updBakSql = string.Format(updBakSql, toTabName, rtfId);
                        DBHelper.SetCol(ref cpar, "name", name, ESDataTypes.String);
                        if (!noNameRela.ContainsKey(no))
                        {
                            noNameRela.Add(no, name);
                        }
                    }
                    else
                    {
                        // Links off the web are matched by row and column numbers instead of the
                        // old text. Cells whose rn or cn is null or 0 also match, and the display
                        // text is recorded as the old name.
                        r = localT.GetFldValue<int>("rn", i);
                        c = localT.GetFldValue<int>("cn", i);
                        updBakSql = "update T{0} set F{1}=? where kk=? and (rn is null or rn=0 or rn={2}) and (cn is null or cn=0 or cn={3})";
                        updBakSql = string.Format(updBakSql, toTabName, rtfId, r, c);
                        if (!noNameRela.ContainsKey(no))
                        {
                            noNameRela.Add(no, localT.GetFldValue<string>("display", i));
                        }
                    }

                    this.m_oDba2Local.ExecSql(ref updBakSql, cpar, "", false, 1);

                    // When a session copy of the table exists on the server, the same number swap
                    // is applied there.
                    if (existsTmpTB)
                    {
                        updBakSql = "update {0} set F{1}=? where kk=? and F{1}=?";
                        updBakSql = string.Format(updBakSql, tTableName, rtfId);
                        cpar.Clear();
                        DBHelper.SetCol(ref cpar, "no", no, ESDataTypes.String);
                        DBHelper.SetCol(ref cpar, "kk", kk, ESDataTypes.String);
                        DBHelper.SetCol(ref cpar, "name", name, ESDataTypes.String);
                        this.m_oDba.ExecSql(ref updBakSql, cpar, "", false, 1);
                    }
                }
            }
        }

        //至此本地插入已经完成,开始同步数据库
        var localFlds = "kk,rtfId,sh,r,c";
        // Update2DB writes these server-side values (numbers and storage details) back into the
        // local rows, found by kk,rtfId,sh,r,c.
        var serverFlds = "no,saveInto,nfsfolderId,nfsfolder,folderPath,relaFolder,phyFileName,ip,port";
        if (picOrLink == CESEnum_PicOrLink.ePic)
        {
            serverFlds += ",haveThumbnail,thumbnailName,thumbnailPath";
        }

        if (!localT.Update2DB(-1, localFlds, serverFlds))
        {
            this.ThrowError(localT.ErrInfo);
        }

        if (!isNewCase)
        {
            // Sweeps server rows of an existing record that were not marked IsNew=1 during this
            // save, then resets the marks.
            this._DelPic(picOrLink, rcId);

            // Queues store files of the record's rows whose numbers are not in sNos. This records
            // anything only inside a delete transaction.
            GetFilesWaitingDel_(rcId, true, sNos, picOrLink);
        }
        //不能在这里直接提交，应该在外面事务提交之后统一提交
        this.SetTransSaveRcId(rtId, rcId);
        return true;
    }

    /// <summary>
    /// 删除rcid下的pic或者link，删文件的操作在外面做
    /// </summary>
    /// <param name="rcId"></param>
    internal void _DelPicOnRc(CESEnum_PicOrLink picOrLink, string rcId, string picNos = "")
    {
        // Removes the record's server rows of one kind, or only the listed numbers. Store files
        // are left for the caller to queue.
        string noFldName = "";
        var t = this._DbTable(picOrLink, ref noFldName);
        t.ClearValuesAndFilter();
        t.SetFilter("RcId", rcId);
        if (!string.IsNullOrEmpty(picNos))
        {
            t.SetFilterIn(noFldName, picNos);
        }
        if (!t.Delete(true, 0))
        {
            this.ThrowError(t.ErrInfo);
        }
    }

    /// <summary>
    /// 如果没有给出编号，则用rtfid,r,c三个字段来取，保证同一点是一个图片；找到已有记录时把它标记为新
    /// </summary>
    /// <param name="rcId"></param>
    /// <param name="r"></param>
    /// <param name="c"></param>
    /// <param name="no_local"></param>
    /// <param name="nos_server"></param>
    /// <returns>记录存在时返回true</returns>
    private bool _UpdatedPicInfo(string rcId, int r, int c, string no_local, ref string nos_server, int rtfId = 0, CESEnum_PicOrLink picOrLink = CESEnum_PicOrLink.ePic)
    {
        // Looks up one server row of the record and marks it IsNew=1 so the _DelPic sweep keeps
        // it. It returns false when no row matches, and the caller then skips that local row.
        var fldNoName = "";
        var t = this._DbTable(picOrLink, ref fldNoName);
        t.ClearValuesAndFilter();
        t.SetFilter("RcId", rcId);
        if (string.IsNullOrEmpty(no_local))
        {
            // Without a number, the row is found by field and cell position. UpdateByFilter marks
            // every row at that rtfId, R and C.
            t.SetFilter("RtfId", rtfId);
            t.SetFilter("R", r);
            t.SetFilter("C", c);
            if (!t.GetOne(fldNoName))
            {
                ThrowError(t.ErrInfo);
            }

            if (t.RecordNum == 0)
            {
                return false;
            }

            // The found number is added to the caller's kept list.
            Pubfunc.f_appItemToList(t.GetFldText(fldNoName, 0), ref nos_server);
            t.SetFldValue("IsNew", 1);
            if (!t.UpdateByFilter("IsNew"))
            {
                ThrowError(t.ErrInfo);
            }
        }
        else
        {
            // With a number, its existence is checked, then the row is marked and moved to the
            // local row's R and C.
            t.SetFilter(fldNoName, no_local);
            if (!t.GetOne("R"))
            {
                ThrowError(t.ErrInfo);
            }
            if (t.RecordNum == 0)
            {
                return false;
            }
            Pubfunc.f_appItemToList(no_local, ref nos_server);
            t.SetFldValue("IsNew", 1);
            t.SetFldValue("R", r);
            t.SetFldValue("C", c);
            if (!t.UpdateByFilter("R,C,IsNew"))
            {
                this.ThrowError(t.ErrInfo);
            }
        }

        return true;
    }

    private void _SaveFileByCopy(CESEnum_PicOrLink picOrLink,BOTable localT, int index, string rcId, string rtId,string newNo, string fromNo, int isNew)
    {
        // Clones the source row's file under newNo for record rcId and inserts the new server row.
        // URL links carry no file and are skipped.
        var fileType = localT.GetFldText("type", index);
        var propUrl = picOrLink == CESEnum_PicOrLink.eLink && fileType == "@URL";
        if (propUrl)
        {
            return;
        }

        int saveInto = localT.GetFldValue<int>("saveInto", index);
        int NFSFolderId = 0;
        string ip = "", folderPath = "", winUser = "", winUserPwd = "", RelaFolder = "", PhyFileName = "";
        int port = 0;
        var cpySrc = "";
        var cpyTo = "";
        var thumbnailPath = "";
        var ThumbnailName = "";
        var thumbnailTo = "";
        // For store-held files, the source path is built from the local row's folder fields. The
        // target name comes from _CreateNfsFilePath under the default folder's root.
        if (saveInto == 1 && !propUrl)
        {
            ip = localT.GetFldValue<string>("ip", index);
            port = localT.GetFldValue<int>("port", index);
            NFSFolderId = localT.GetFldValue<int>("NFSFolderId", index);
            folderPath = localT.GetFldValue<string>("folderPath", index);
            winUser = localT.GetFldText("WinUser", index);
            winUserPwd = localT.GetFldText("WinUserPwd", index);

            string t1 = localT.GetFldValue<string>("RelaFolder", index);
            string t2 = localT.GetFldValue<string>("PhyFileName", index);
            cpySrc = Extensions.PathCombine(folderPath, t1, t2);

            var display = picOrLink == CESEnum_PicOrLink.ePic ? fileType : localT.GetFldText("display", index);
            // The first call fills RelaFolder; the thumbnail call reuses it, so both files share
            // one folder. For example, P_R1_P5.png and P_R1_P5_1.jpg.
            this._CreateNfsFilePath(ref RelaFolder, ref PhyFileName, ref cpyTo, rtId, rcId, newNo, display, picOrLink, false, folderPath);
            if (picOrLink == CESEnum_PicOrLink.ePic)
            {
                this._CreateNfsFilePath(ref RelaFolder, ref ThumbnailName, ref thumbnailTo, rtId, rcId, newNo, "_1.jpg", CESEnum_PicOrLink.ePic, false, folderPath);
            }
        }

        var noFldName = "";
        var t = this._DbTable(picOrLink, ref noFldName);
        t.ClearValues();
        t.SetFldValue("RcId", rcId);
        t.SetFldValue(noFldName, newNo);
        t.SetFldValue("RtfId", localT.GetFldValue<int>("rtfId", index));
        t.SetFldValue("Sh", localT.GetFldValue<int>("sh", index));
        t.SetFldValue("R", localT.GetFldValue<int>("r", index));
        t.SetFldValue("C", localT.GetFldValue<int>("c", index));
        t.SetFldValue("IsNew", isNew);
        t.SetFldValue("SaveInto", saveInto);
        t.SetFldValue("NFSFolderId", NFSFolderId);
        // NFSFolder takes the local row's folder path here, unlike _InsPic2DB, which stores server
        // and folder names.
        t.SetFldValue("NFSFolder", folderPath);
        t.SetFldValue("RelaFolder", RelaFolder);
        t.SetFldValue("PhyFileName", PhyFileName);
        t.SetFldValue("FileType", fileType);
        if (picOrLink == CESEnum_PicOrLink.ePic)
        {
            thumbnailPath = localT.GetFldValue<string>("thumbnailPath", index);
            // HaveThumbnail follows whether the local row has a thumbnail path.
            t.SetFldValue("haveThumbnail", string.IsNullOrEmpty(thumbnailPath) ? 0 : 1);
            t.SetFldValue("ThumbnailName", ThumbnailName);
        } 
        else
        {
            t.SetFldValue("display", localT.GetFldText("display", index));
            t.SetFldValue("FileName", localT.GetFldText("fileName", index));
        }

        bool b = t.Add2DB(-1, "", true);
        if (!b)
        {
            this.ThrowError(t.ErrInfo);
        }

        // Database-stored bytes are copied on the server by an UPDATE from the fromNo row. Access
        // and other systems need different UPDATE...FROM forms. The parameters are added as newNo
        // then fromNo, matching a.No=? and b.No=?.
        if ((int)saveInto == 0)
        {
            string sql = "";
            if (picOrLink == CESEnum_PicOrLink.ePic)
            {
                sql = "update a set img=b.img,thumbnail=b.thumbnail from ES_CasePic a,ES_CasePic b where a.picNo=? and b.picNo=?";
                if (this.m_oDba2Server.DBMSType != DBMSTypes.Access)
                {
                    sql = "update ES_CasePic a set img=b.img,thumbnail=b.thumbnail from ES_CasePic b where a.picNo=? and b.picNo=?";
                }
            }
            else
            {
                sql = "update a set data=b.data from ES_CaseLink a,ES_CaseLink b where a.linkNo=? and b.linkNo=?";
                if (this.m_oDba2Server.DBMSType != DBMSTypes.Access)
                {
                    sql = "update ES_CaseLink a set data=b.data from ES_CaseLink b where a.linkNo=? and b.linkNo=?";
                }
            }
            cESParams cpar = new cESParams();
            DBHelper.SetCol(ref cpar, "no", newNo, ESDataTypes.String);
            DBHelper.SetCol(ref cpar, "fromNo", fromNo, ESDataTypes.String);
            this.m_oDba2Server.ExecSql(ref sql, cpar);
        }
        else
        {
            this._GetNFSCmd();
            // The store copies the original on the server side, while the thumbnail is uploaded
            // from the local thumbnail file. Either failure throws.
            if (!this.m_oNFSCmd.Copy(ip, port, winUser, winUserPwd, cpySrc, cpyTo))
            {
                this.ThrowError(this.GetErrMsg(43700) + ": " + m_oNFSCmd.ErrDesc);
            }

            //处理缩略图
            if (picOrLink == CESEnum_PicOrLink.ePic && !string.IsNullOrEmpty(thumbnailPath))
            {
                int prog = 0;
                if (!this.m_oNFSCmd.Upload(ip, port, winUser, winUserPwd, thumbnailPath, thumbnailTo, false, ref prog))
                {
                    this.ThrowError(this.GetErrMsg(43700) + ": " + m_oNFSCmd.ErrDesc);
                }
            }
        }
    }

    private BOTable _DbTable(CESEnum_PicOrLink picOrLink, ref string noFldName)
    {
        // Maps ePic to the main table and PicNo. Every other kind, including none, maps to
        // ES_CaseLink and LinkNo.
        BOTable t = null;
        if (picOrLink == CESEnum_PicOrLink.ePic)
        {
            t = this.MainTable;
            noFldName = "PicNo";
        }
        else
        {
            t = this.SubTable("ES_CaseLink");
            noFldName = "LinkNo";
        }
        return t;
    }

    private void _InsPic2DB(CESEnum_PicOrLink picOrLink, BOTable localT, int index, string rcId, string rtId, string newNo, int isNew)
    {
        // Reads one local row, inserts it through the core overload, and writes the resulting
        // storage details back into the local row.
        var fileType = localT.GetFldText("type", index);
        var propUrl = picOrLink == CESEnum_PicOrLink.eLink && fileType == "@URL";
        if (propUrl)
        {
            return;
        }
        string path = localT.GetFldText("path", index);//源文件在客户端上的路径

        string thumbnailPath = "";
        bool haveThumbnail = false;
        if(picOrLink == CESEnum_PicOrLink.ePic)
        {
            thumbnailPath = localT.GetFldText("thumbnailPath", index);
            haveThumbnail = localT.GetFldValue<int>("haveThumbnail", index) == 1;
        }
        var rtfId = localT.GetFldValue<int>("rtfId", index);
        var sh = (int)localT.GetFldValue<int>("sh", index);
        var r = (int)localT.GetFldValue<int>("r", index);
        var c = (int)localT.GetFldValue<int>("c", index);

        string display = "", fileName = "";
        if (picOrLink == CESEnum_PicOrLink.eLink)
        {
            display = localT.GetFldText("display", index);
            fileName = localT.GetFldText("fileName", index);
        }
        int saveInto = 0;
        int NFSFolderId = 0;
        string nfsFolder = "", relaFolder = "", phyFilename = "";
        _InsPic2DB(picOrLink, rcId, newNo, rtId, isNew, fileType, path, rtfId, sh, r, c,
            ref saveInto, ref relaFolder, ref phyFilename, display, fileName,haveThumbnail,thumbnailPath);

        // NFSFolderId and NFSFolder are written as the 0 and empty values they hold here. ip,
        // port, user and folder root come from the cached default folder.
        if (this.CheckSaveFileInNFS(rtId) && !propUrl)
        {
            saveInto = 1;
            localT.SetFldValue("NFSFolderId", NFSFolderId, index);
            localT.SetFldValue("NFSFolder", nfsFolder, index);
            localT.SetFldValue("relaFolder", relaFolder, index);
            localT.SetFldValue("ip", this.m_oDftFolder.ip, index);
            localT.SetFldValue("port", this.m_oDftFolder.port, index);
            localT.SetFldValue("winUser", this.m_oDftFolder.winUser, index);
            localT.SetFldValue("winUserPwd", this.m_oDftFolder.winUserPwd, index);
            localT.SetFldValue("folderPath", this.m_oDftFolder.Path, index);
            localT.SetFldValue("PhyFileName", phyFilename, index);
            localT.SetFldValue("saveInto", saveInto, index);
        }
    }

    private void _InsFileRollback(string ip, int port, string WinUser, string WinUserPwd, string folderPath, string RelaFolder, string PhyFileName, string no)
    {
        // Records an upload only inside a delete transaction, so RollbackTransOfDel_ can remove
        // it. The key uses the same five-part format DelFile expects.
        if (!m_bInTransOfDel)
        {
            return;
        }

        string sNFSFilePath = string.Join("|", new object[] { ip, port, WinUser, WinUserPwd, Extensions.PathCombine(folderPath, RelaFolder, PhyFileName) });
        if (!this.m_hFilesWaitingRollback.ContainsKey(sNFSFilePath))
        {
            this.m_hFilesWaitingRollback.Add(sNFSFilePath, no);
        }
    }

    /// <summary>
    /// 返回数据库中已不存在的编号
    /// </summary>
    internal List<string> GetRollBackNos(string nos)
    {
        // Returns the subset of numbers that no longer exist. Numbers starting with "P" are
        // checked in ES_CasePic and those starting with "L" in ES_CaseLink. For example,
        // "P1,P2,L3" with P1 and L3 present returns P2. A number starting with neither letter is
        // never checked and always stays in the result.
        var rst = new List<string>(nos.Split(','));

        var picNos = string.Join(",", rst.Where(t => t.StartsWith("P")).Select(t => "'" + t.Replace("'", "''") + "'").ToList());
        if (!string.IsNullOrEmpty(picNos))
        {
            string sql = "select PicNo from ES_CasePic where PicNo in(" + picNos + ")";
            IESRecordset rs = dba.ExecQuery(sql);
            while (!rs.eof)
            {
                string no = rs.get_fieldsText("PicNo");
                rst.RemoveAll(x => x == no);
                rs.MoveNext();
            }
            rs.Close();
        }

        var linkNos = string.Join(",", rst.Where(t => t.StartsWith("L")).Select(t => "'" + t.Replace("'", "''") + "'").ToList());
        if (!string.IsNullOrEmpty(linkNos))
        {
            string sql = "select LinkNo from ES_CaseLink where LinkNo in(" + linkNos + ")";
            IESRecordset rs = dba.ExecQuery(sql);
            while (!rs.eof)
            {
                string no = rs.get_fieldsText("LinkNo");
                rst.RemoveAll(x => x == no);
                rs.MoveNext();
            }
            rs.Close();
        }

        return rst;
    }

    private void _InsPic2DB(CESEnum_PicOrLink picOrLink, string rcId, string newNo, string rtId, int isNew,
        string fileType, string sourcePath, int rtfId, int sh, int r, int c,
        ref int saveInto, ref string relaFolder, ref string phyFileName, string display = "", string fileName = "", bool haveThumbnail = false, string thumbnailpath = "",
        CESEnum_CasePicUseFor useFor = CESEnum_CasePicUseFor.caseForm)
    {
        // Inserts one server row for newNo and, when the template uses the store, uploads the file
        // first. URL links carry no file and are skipped without a row.
        var propUrl = picOrLink == CESEnum_PicOrLink.eLink && fileType == "@URL";
        if (propUrl)
        {
            return;
        }

        int t_saveInto = 0;
        int NFSFolderId = 0;
        string NFSFolder = "", RelaFolder = "", PhyFilename = "", PhyFilepath = "", TNEXT = "", ThumbnailName = "";

        // With the store: folder id, "server\folder" name and physical path are set, and the
        // original is uploaded before the row is inserted. A failed upload throws before any row
        // exists.
        if (this.CheckSaveFileInNFS(rtId) && !propUrl)
        {
            t_saveInto = 1;
            NFSFolderId = this.m_oDftFolder.FolderId;
            NFSFolder = this.m_oDftFolder.serverName + Path.DirectorySeparatorChar + this.m_oDftFolder.FolderName;
            // This value becomes the tail of the physical name: the type for pictures
            // (P_R1_P5.png), the display text for links (L_R1_L3_plan.docx).
            var folderName = picOrLink == CESEnum_PicOrLink.ePic ? fileType : display;
            this._CreateNfsFilePath(ref RelaFolder, ref PhyFilename, ref PhyFilepath, rtId, rcId, newNo, folderName,picOrLink);
            if (picOrLink == CESEnum_PicOrLink.ePic && haveThumbnail)
            {
                this._CreateNfsFilePath(ref RelaFolder, ref ThumbnailName, ref TNEXT, rtId, rcId, newNo, "_1.jpg", CESEnum_PicOrLink.ePic);
            }

            //用NFS文件默认名的话，生成的文件如果被打开了，那么Link会覆盖
            this._GetNFSCmd();
            // For links, an older physical file under the same number is queued for deletion,
            // since the new name may differ.
            if(picOrLink == CESEnum_PicOrLink.eLink)
                DeleteNfsOldFile(newNo, PhyFilename, PhyFilepath);
            int prog = 0;

            if (!this.m_oNFSCmd.Upload(this.m_oDftFolder.ip, this.m_oDftFolder.port, this.m_oDftFolder.winUser, this.m_oDftFolder.winUserPwd,
                    sourcePath, PhyFilepath, false, ref prog))
            {
                ThrowError(this.GetErrMsg(43700) + ": " + m_oNFSCmd.ErrDesc);
            }
            // Each uploaded file is registered for removal if the delete transaction rolls back.
            _InsFileRollback(this.m_oDftFolder.ip, this.m_oDftFolder.port, this.m_oDftFolder.winUser, this.m_oDftFolder.winUserPwd,
                this.m_oDftFolder.Path, RelaFolder, PhyFilename, newNo);
            if (picOrLink == CESEnum_PicOrLink.ePic && haveThumbnail)//处理缩略图
            {
                if (!this.m_oNFSCmd.Upload(this.m_oDftFolder.ip, this.m_oDftFolder.port, this.m_oDftFolder.winUser, this.m_oDftFolder.winUserPwd,
                    thumbnailpath, TNEXT, false, ref prog))
                {
                    ThrowError(this.GetErrMsg(43700) + ": " + m_oNFSCmd.ErrDesc);
                }

                _InsFileRollback(this.m_oDftFolder.ip, this.m_oDftFolder.port, this.m_oDftFolder.winUser, this.m_oDftFolder.winUserPwd,
                    this.m_oDftFolder.Path, RelaFolder, ThumbnailName, newNo);
            }
        }

        string noFldName = "";
        var t = this._DbTable(picOrLink, ref noFldName);
        t.ClearValues();
        t.SetFldValue("RcId", rcId);
        t.SetFldValue(noFldName, newNo);
        t.SetFldValue("RtfId", rtfId);
        t.SetFldValue("Sh", sh);
        t.SetFldValue("R", r);
        t.SetFldValue("C", c);
        t.SetFldValue("IsNew", isNew);
        t.SetFldValue("SaveInto", t_saveInto);
        t.SetFldValue("NFSFolderId", NFSFolderId);
        t.SetFldValue("NFSFolder", NFSFolder);
        t.SetFldValue("RelaFolder", RelaFolder);
        t.SetFldValue("PhyFileName", PhyFilename);
        t.SetFldValue("FileType", fileType);
        if (picOrLink == CESEnum_PicOrLink.ePic)
        {
            // Blobs are loaded only when the store is not used, so a row holds either bytes or a
            // store path.
            t.SetFldValue("HaveThumbnail", haveThumbnail ? 1 : 0);
            t.SetFldValue("ThumbnailName", ThumbnailName);

            //保存到服务器时，不写入图片二进制
            if (!this.CheckSaveFileInNFS(rtId))
            {
                //自动将文件读入数据库,不可以用dll中的基础方法
                t.SetFldBlob("Img", sourcePath);
                if (haveThumbnail)
                {
                    t.SetFldBlob("Thumbnail", thumbnailpath);
                }
            }

            // UseFor defaults to caseForm and is set only on pictures.
            t.SetFldValue("UseFor", useFor);
        }
        else
        {
            t.SetFldValue("Display", display);
            t.SetFldValue("FileName", fileName);
            if (!this.CheckSaveFileInNFS(rtId))
            {
                t.SetFldBlob("Data", sourcePath);
            }
        }

        bool b = t.Add2DB(-1, "", false);
        if (!b)
        {
            this.ThrowError(t.ErrInfo);
        }

        // The caller receives the storage mode and names actually used. saveInto stays 0 for blob
        // rows.
        saveInto = t_saveInto;
        relaFolder = RelaFolder;
        phyFileName = PhyFilename;

    }

    /// <summary>
    /// when the flie save in nfs ,the new LinkNo has the default nfs file name, if the file is openning ,
    /// the default file will be overwrited
    /// </summary>
    /// <param name="linkNo"></param>
    /// <param name="phyFileName"></param>
    /// <param name="remotePath"></param>
    private void DeleteNfsOldFile(string linkNo, string phyFileName, string remotePath)
    {
        // Finds the link row with this number whose physical name differs from the new one. If
        // there is one, its name is put into the new remote path and that path is queued for
        // deletion. For example, L_R1_L3_new.docx queues L_R1_L3_old.docx. Queuing happens even
        // outside a delete transaction; only CommitTransOfDel_ deletes.
        var t = this.SubTable("ES_CaseLink");
        t.ClearValuesAndFilter();
        t.SetFilter("LinkNo", linkNo);
        t.SetFilter("PhyFileName", phyFileName, "<>");

        if (!t.GetOne("PhyFileName"))
        {
            ThrowError(t.ErrInfo);
        }

        if (t.RecordNum == 0)
        {
            return;
        }

        // Every occurrence of the new name inside the path is replaced with the old name.
        remotePath = remotePath.Replace(phyFileName, t.GetFldText("PhyFileName"));

        string sNFSFilePath = this.m_oDftFolder.ip + "|" + this.m_oDftFolder.port.ToString() + "|" + this.m_oDftFolder.winUser + "|" 
            + this.m_oDftFolder.winUserPwd+"|" + remotePath;

        if (!this.m_hFilesWaitingDel.Contains(sNFSFilePath))
        {
            this.m_hFilesWaitingDel.Add(sNFSFilePath);
        }
    }

    private void _DelPic(CESEnum_PicOrLink picOrLink, string rcId)
    {
        // Mark-and-sweep over one record. Callers must first set IsNew=1 on every row that should
        // survive.
        string noFldName = "";
        var t = this._DbTable(picOrLink, ref noFldName);
        t.ClearFilter();
        //1 删除本次未被标记为新的旧记录
        t.SetFilter("RcId", rcId);
        // Rows not marked during this save are deleted.
        t.SetFilter("IsNew", 0);
        if (!t.Delete(true, 0))
        {
            ThrowError(t.ErrInfo);
        }
        //2 重置标记
        t.ClearFilter();
        // Survivors are reset to IsNew 0, so the next save starts with no marks.
        t.SetFilter("RcId", rcId);
        t.SetFldValue("IsNew", 0);
        if (!t.UpdateByFilter("IsNew"))
        {
            ThrowError(t.ErrInfo);
        }
    }
    
    #endregion

    #region 文件级接口

    internal bool GetRcFileToLocal_(string rcId,ref string fileName, string filePath)
    {
        // Fetches the record's whole-record file into filePath. It returns false when the record
        // has none or its blob is empty.
        var t = this.SubTable("ES_RcAdd");
        t.ClearValuesAndFilter();
        t.SetFilter("RcId", rcId);

        if (!t.GetOne())
        {
            this.ThrowError(t.ErrInfo);
        }
        if (t.RecordNum == 0)
        {
            return false;
        }

        var fileExtend = t.GetFldText("FileType");
        var ex = Path.GetExtension(fileName);
        // When the stored extension differs, fileName keeps only the text before its first dot.
        // For example, "book.v2.xls" with ".xlsx" becomes "book.xlsx".
        if (!string.IsNullOrEmpty(fileExtend) && string.CompareOrdinal(fileExtend,ex) != 0)
        {
            fileName = fileName.Split('.')[0] + fileExtend;
        }

        // For a blob, the file the table reports as the XlsFile source is moved into place,
        // replacing any existing target. The source is therefore consumed.
        if (t.GetFldValue<int>("SaveInto") == 0)
        {
            var sDirFile = filePath + Path.DirectorySeparatorChar + fileName;
            var sSourceFile = t.GetFldSource("XlsFile");
            if (string.IsNullOrEmpty(sSourceFile))
            {
                return false;
            }
            if(sSourceFile != sDirFile)
            {
                File.Delete(sDirFile);
                File.Move(sSourceFile, sDirFile);
            }
        }
        else
        {
            this._GetNFSCmd();
            // The store path is built with the platform separator, and a failed download throws.
            var remotePath = t.GetFldText("FolderPath") + Path.DirectorySeparatorChar + t.GetFldText("RelaFolder") + Path.DirectorySeparatorChar + t.GetFldText("PhyFileName");
            int prog = 0;

            if (!this.m_oNFSCmd.Download(t.GetFldText("Ip"), t.GetFldValue<int>("Port"), t.GetFldText("WinUser"), t.GetFldText("WinUserPwd"),
                    remotePath, filePath, fileName, false, ref prog))
            {
                this.ThrowError(this.m_oNFSCmd.ErrDesc);
            }
        }

        return true;
    }
    #endregion

    #region 保存是图片和超链操作

    public void Db2Local_(CESEnum_PicOrLink picOrLink, string kk, string rcId, string localPath = "", string linkNo = "", bool getFile = false, bool withFile = false, bool forShareDoc = false, bool forExport = false)
    {
        // Loads the record's server rows, or one number, into the local table for kk and writes
        // their files into localPath or the kk working folder. When getFile is false,
        // _GetFileOrNot decides whether files are fetched.
        var getRealFileSpec = getFile;
        if (!getRealFileSpec)
        {
            getRealFileSpec = this._GetFileOrNot(picOrLink, linkNo);
        }

        var t = picOrLink == CESEnum_PicOrLink.ePic ? this.MainTable : this.SubTable("ES_CaseLink");

        t.ClearValuesAndFilter();
        t.SetFilter("RcId", rcId);
        if (picOrLink == CESEnum_PicOrLink.eLink && !string.IsNullOrEmpty(linkNo))
        {
            t.SetFilter("No", linkNo);
        }
        if (picOrLink == CESEnum_PicOrLink.ePic && !string.IsNullOrEmpty(linkNo))
        {
            t.SetFilter("PicNo", linkNo);
        }
        var selFlds = this._SelectFlds(picOrLink, getRealFileSpec);
        var sLinks = "";
        IESRecordset rs = null;
        try
        {
            // Rows are read ordered by Sh, RtfId, R, C, so local rows follow sheet and field
            // order.
            rs = t.GetRs(false, selFlds, "Sh,RtfId,R,C", 0, true, true);
            if (rs.eof)
            {
                return;
            }
            var local = localPath;
            if (string.IsNullOrEmpty(local))
            {
                local = DBHelper.GetKKWkDir(m_oConnState, kk);
            }
            var imgPath = local;
            var thumbnailPath = local;
            bool bIsNull = false;
            string LocalFileName = "", fileType = "", no = "", dispName = "";

            var t_local = this.m_oSqliteDB.GetLocalTable(picOrLink == CESEnum_PicOrLink.ePic ? "case_pic" : "case_link");
            // Creates the local accessor on first use. A missing key is an error.
            if (this.m_oDba2Local == null)
            {
                if (string.IsNullOrEmpty(this.m_sLocalDbKey))
                {
                    this.ThrowError("Error in ESCasePic.DbLocal_: local db key is null");
                }
                this.m_oDba2Local = DBHelper.CreateDba2Local(this.m_sLocalDbKey);
            }
            t_local.JoinTrans(this.m_oDba2Local);
            t_local.ClearValues();
            while (!rs.eof)
            {
                LocalFileName = "";
                imgPath = local;
                thumbnailPath = local;
                dispName = "";
                no = rs.get_fieldsText("No");
                //pic
                if (picOrLink == CESEnum_PicOrLink.ePic)
                {

                    // Off the web, a picture with a thumbnail gets only its thumbnail written and
                    // an empty image path. For export, its number is queued so the second pass
                    // writes the original.
                    if (!this._ExecOnWeb() && (int)rs.get_fieldsInt("HaveThumbnail", 0) == 1)
                    {
                        if(getFile && forExport)//如果是导出，还需要读出原图
                        {
                            Pubfunc.f_appItemToList(no, ref sLinks);
                        }
                        this._WriteThumbnailToLocal(rs, ref bIsNull, ref LocalFileName, ref thumbnailPath);
                        fileType = rs.get_fieldsText("FileType");

                        imgPath = "";
                    }
                    else
                    {
                        this._WriteFileToLocal(rs, ref bIsNull, ref fileType, ref LocalFileName, ref imgPath, ref dispName, getRealFileSpec,true);
                        thumbnailPath = "";
                    }
                }
                else
                {
                    this._WriteFileToLocal(rs, ref bIsNull, ref fileType, ref LocalFileName, ref imgPath, ref dispName, getRealFileSpec,false);
                }

                // Each row is appended to the local table in memory; a single Add2DB inserts them
                // all after the loop.
                this._rs2Local(picOrLink == CESEnum_PicOrLink.ePic, rs, ref t_local, kk, imgPath, thumbnailPath, dispName, LocalFileName, false, withFile, forShareDoc);
                rs.MoveNext();
            }

            if (!t_local.Add2DB(-1, "", true))
            {
                this.ThrowError(t_local.ErrInfo);
            }
        }
        finally
        {
            // using on a null recordset is allowed and simply skips Dispose.
            using (rs) { }
        }

        try
        {
            // Second pass for export: it reads the queued originals with Img instead of Img1 and
            // writes them into the same folder. It does not build thumbnails or add local rows.
            if (!string.IsNullOrEmpty(sLinks))
            {
                var t1 = this.MainTable;
                t1.ClearValuesAndFilter();
                t1.SetFilter("RcId", rcId);
                selFlds = this._SelectFlds(picOrLink, getRealFileSpec);
                selFlds = selFlds.Replace("Img1", "Img");
                var sql = "select " + selFlds;
                sql += " from " + this.MainTable.ViewName;

                var sNos = "";
                var aryNos = sLinks.Split(',');
                for (int i = 0; i < aryNos.Length; i++)
                {
                    Pubfunc.f_appItemToList("PicNo = '" + aryNos[i].Replace("'", "''") + "'", ref sNos, " or ");
                }

                sql += " where " + sNos;

                rs = this.m_oDba.ExecQuery(sql);
                bool bIsNull = false;
                string LocalFileName = "", fileType = "", dispName = "";
                var outDir = string.IsNullOrEmpty(localPath) ? DBHelper.GetKKWkDir(m_oConnState, kk) : localPath;

                for (int i = 0; i < rs.rowCount; i++)
                {
                    var filePath = outDir;
                    this._WriteFileToLocal(rs, ref bIsNull, ref fileType, ref LocalFileName, ref filePath, ref dispName, true, true, false);
                    rs.MoveNext();
                }

            }
        }
        finally
        {
            using (rs) { }
        }
    }


    private string _SelectFlds(CESEnum_PicOrLink picOrLink, bool bGetFile = false)
    {
        // Common columns for both kinds: position, storage mode and store connection.
        var sFlds = "RcId,No,FileType,RtfId,Sh,R,C,Rng,Style,HeadMark";
        sFlds += ",SaveInto,NFSFolderId,NFSFolder,RelaFolder,PhyFileName,FolderPath,Ip,Port";
        sFlds += ",WinUser,WinUserPwd";
        if (picOrLink == CESEnum_PicOrLink.ePic)
        {
            sFlds += ",HaveThumbnail,ThumbnailName,Thumbnail";
            // Pictures select Img only when files are wanted on the web, otherwise Img1, which is
            // null for rows with a thumbnail. For example, a link with bGetFile ends with
            // ",Display,FileName,Img".
            sFlds += (bGetFile  && _ExecOnWeb()) ? ",Img" : ",Img1";
        }
        else
        {
            sFlds += ",Display,FileName";
            if (bGetFile)
            {
                sFlds += ",Img";
            }
        }

        return sFlds;
    }

    private bool _GetFileOrNot(CESEnum_PicOrLink picOrLink, string no)
    {
        // Files are fetched for SSO-or-higher logins, for every picture, and for a link when a
        // specific number is asked for.
        return
        st.loginInfo.loginType >= CESEnum_LoginType.cesToolLoginSSO
       || picOrLink == CESEnum_PicOrLink.ePic
        || (picOrLink == CESEnum_PicOrLink.eLink && !string.IsNullOrEmpty(no))
       ;
    }

    private void _rs2Local(bool isPic, IESRecordset rs, ref BOTable t_local, string kk, string path = "",string thumbnailPath = "", string dispName = "", string fileName = "", bool fromRcId = false, bool withFile = false, bool forShareDoc = false)
    {
        // Appends one local row at index RecordNum, the next free slot.
        var no = rs.get_fieldsText("No");
        int i = t_local.RecordNum;
        int r = rs.get_fieldsInt("R", 0);
        int c = rs.get_fieldsInt("C", 0);
        int rtfId = rs.get_fieldsInt("RtfId", 0);
        // Cells bound to a field (rtfId above 0) store R and C as 0 unless for a shared document.
        // For example, rtfId 12 at R 5, C 3 is stored as 0, 0.
        if (rtfId > 0 && !forShareDoc)
        {
            r = 0;
            c = 0;
        }

        t_local.SetFldValue("kk", kk, i);
        // When copying from another record, no is left empty and FromNo carries the source number;
        // otherwise the number goes into no.
        t_local.SetFldValue("no", fromRcId ? "" : no, i);
        t_local.SetFldValue("state", 1, 1, i);
        t_local.SetFldValue("name", no, no, i);//因为name是key的一部分，不希望在值变了后发生改变，
        t_local.SetFldValue("type", rs.get_fieldsText("FileType", ""), i);
        // An empty path is stored as null, the marker for "file not loaded yet".
        t_local.SetFldValue("path", path, "", i, null, string.IsNullOrEmpty(path) ? Enum_FldValueState.isNull : Enum_FldValueState.normal);
        t_local.SetFldValue("rtfId", rtfId, i);
        t_local.SetFldValue("sh", rs.get_fieldsInt("Sh", 0), i);
        t_local.SetFldValue("r", r, i);
        t_local.SetFldValue("c", c, i);
        if (!isPic)
        {
            // Links start with rn and cn null. The link renaming in SaveIntoDB_ matches null rn
            // and cn as any row.
            t_local.SetFldValue("rn", null, i, false, null, Enum_FldValueState.isNull);
            t_local.SetFldValue("cn", null, i, false, null, Enum_FldValueState.isNull);
        }
        t_local.SetFldValue("SaveInto", rs.get_fieldsInt("SaveInto", 0), i);
        t_local.SetFldValue("NFSFolderId", rs.get_fieldsInt("NFSFolderId", 0), i);
        t_local.SetFldValue("NFSFolder", rs.get_fieldsText("NFSFolder", ""), i);
        t_local.SetFldValue("RelaFolder", rs.get_fieldsText("RelaFolder", ""), i);
        t_local.SetFldValue("PhyFileName", rs.get_fieldsText("PhyFileName", ""), i);
        t_local.SetFldValue("FolderPath", rs.get_fieldsText("FolderPath", ""), i);
        t_local.SetFldValue("Ip", rs.get_fieldsText("Ip", ""), i);
        t_local.SetFldValue("Port", rs.get_fieldsInt("Port", 0), i);
        t_local.SetFldValue("FromNo", fromRcId ? no : "", i);
        t_local.SetFldValue("WinUser", rs.get_fieldsText("WinUser", ""), i);
        t_local.SetFldValue("WinUserPwd", rs.get_fieldsText("WinUserPwd", ""), i);
        if (isPic)
        {
            t_local.SetFldValue("HaveThumbnail", rs.get_fieldsInt("HaveThumbnail", 0), i);
            t_local.SetFldValue("ThumbnailName", rs.get_fieldsText("ThumbnailName", ""), i);
            t_local.SetFldValue("ThumbnailPath", thumbnailPath, i);
        }
        else
        {
            t_local.SetFldValue("Display", dispName, i);
            t_local.SetFldValue("FileName", fileName, i);
        }
    }

    internal void Db2Local_(string kk, string rcId, string linkNo, ref string path, bool fromNo = false)
    {
        // Fetches one link by number into the kk working folder and returns its local path. The
        // loop stops at the first row whose blob read was not null, and path takes the last lkPath
        // either way.
        bool getRealFileSpec = true;

        var t = this.SubTable("ES_CaseLink");
        t.ClearValuesAndFilter();
        t.SetFilter("No", linkNo);
        var selFlds = this._SelectFlds(CESEnum_PicOrLink.eLink, getRealFileSpec);
        IESRecordset rs = null;
        try
        {
            rs = t.GetRs(false, selFlds, "Sh,RtfId,R,C", 0, true, true);
            if (rs.eof)
            {
                return;
            }
           
            var local = DBHelper.GetKKWkDir(m_oConnState, kk);
            var lkPath = local;
            bool bIsNull = false;
            string LocalFileName = "", fileType = "", dispName = "";

            while (!rs.eof)
            {
                LocalFileName = "";
                lkPath = local;
                dispName = "";

                this._WriteFileToLocal(rs, ref bIsNull, ref fileType, ref LocalFileName, ref lkPath, ref dispName, getRealFileSpec,false);

                if (!bIsNull)
                {
                    break;
                }

                rs.MoveNext();
            }
            path = lkPath;

            // A written file's path is recorded on the local row, found by number or, with fromNo,
            // by FromNo.
            if (!bIsNull)
            {
                //因为保存了文件，必须去更新所在链接路径
                var cpar = new cESParams();
                var sUpdate = "";
                sUpdate = "update case_link set path=? where kk=? and {0}=?";
                sUpdate = string.Format(sUpdate, fromNo ? "fromNo" : "no");
              
                DBHelper.SetCol(ref cpar, "path", lkPath, ESDataTypes.String, bIsNull);
                DBHelper.SetCol(ref cpar, "kk", kk, ESDataTypes.String);
                DBHelper.SetCol(ref cpar, "no", linkNo, ESDataTypes.String);
                this.m_oDba2Local.ExecSql(ref sUpdate, cpar);
            }
        }
        finally
        {
            using (rs) { }
        }
    }

    #endregion

    /// <summary>
    /// 把一条记录的图片或附件复制到另一条记录
    /// </summary>
    /// <param name="fromRcId"></param>
    /// <param name="toRcId"></param>
    /// <param name="toRtId"></param>
    /// <param name="kk"></param>
    /// <param name="picOrLink"></param>
    /// <param name="no"></param>
    /// <param name="toRtfId"></param>
    internal void CopyPic_(string fromRcId, string toRcId, string toRtId, string kk, CESEnum_PicOrLink picOrLink, string no = "",int toRtfId =0)
    {
        // Copies a record's pictures or links to another record. A number and a target field must
        // be given together or not at all; either alone returns without copying.
        if(no == "" && toRtfId > 0)//指定了toRtfId，必须同时指定no，否则会替换所有的图片
        {
            return;
        }

        if (no != "" && toRtfId ==0)
        {
            return;
        }

        // kk values starting with "wi" in any case are cleared, so the source rows are looked up
        // on the server rather than in the local store.
        if (kk.StartsWith("wi", StringComparison.OrdinalIgnoreCase))
        {
            kk = "";
        }

        string sql = "";
        // INSERT...SELECT template: {0} becomes Pic or Link and {1} the bytes and extra columns.
        // The copy keeps the source's number, and only RcId, RtfId and store names are supplied.
        sql = "insert into ES_Case{0}(RcId,{0}No,FileType,RtfId,Sh,R,C,IsNew,Rng,SaveInto,NFSFolderId,NFSFolder,"
            + "RelaFolder,PhyFileName,{1})"
            + "select ?,{0}No,FileType,?,Sh,R,C,IsNew,Rng,SaveInto,NFSFolderId,NFSFolder,"
            + "?,?,{1} "
            + "from ES_Case{0} where RcId=?";
        if (picOrLink == CESEnum_PicOrLink.ePic)
        {
            sql = string.Format(sql, "Pic", "Img,HaveThumbnail,ThumbnailName,Thumbnail");
        }
        else
        {
            sql = string.Format(sql, "Link", "Data,Display,FileName");
        }
        var cpar = new cESParams();
        // Source rows without store files are copied in one statement with the store names
        // emptied.
        if (!this.CheckRcSaveFileInNFS(kk,fromRcId, picOrLink == CESEnum_PicOrLink.ePic, no))
        {
            //语句中的所有?都是列
            DBHelper.SetCol(ref cpar, "toRcId", toRcId, ESDataTypes.String);
            // With no target field, "RtfId" is passed as a column expression, so each copied row
            // keeps its own field.
            if (toRtfId == 0)
                DBHelper.SetCol(ref cpar, "toRtfId", "RtfId", ESDataTypes.Int, false, null, true);
            else
                DBHelper.SetCol(ref cpar, "toRtfId", toRtfId, ESDataTypes.Int);
            DBHelper.SetCol(ref cpar, "RelaFolder", "", ESDataTypes.String);
            DBHelper.SetCol(ref cpar, "PhyFileName", "", ESDataTypes.String);
            DBHelper.SetCol(ref cpar, "fromRcId", fromRcId, ESDataTypes.String);
            if (!string.IsNullOrEmpty(no))
            {
                sql += string.Format(" and {0}No=?", picOrLink == CESEnum_PicOrLink.ePic ? "Pic" : "Link");
                DBHelper.SetCol(ref cpar, "?", no, ESDataTypes.String);
            }
            this.m_oDba.ExecSql(ref sql, cpar, "", toRtfId == 0, 1);
        }
        else
        {
            IESRecordset rs = null;
            try
            {
                string sPicSql = "";
                cESParams cpar1 = new cESParams();
                IDBAccessor dba = null;
                // Store-held sources come from the server view (store rows only) or the local case
                // table (non-URL rows). Only these rows are copied in this branch.
                if (string.IsNullOrEmpty(kk))
                {
                    sPicSql = "select No,FolderPath,RelaFolder,PhyFileName,Ip,port,WinUser,WinUserPwd,FileType" + (picOrLink == CESEnum_PicOrLink.eLink ? (",Display,FileName") : "")
                        + " from ES_v_Case" + (picOrLink == CESEnum_PicOrLink.eLink ? "Link" : "Pic") + " where RcId=? and SaveInto=1";
                    DBHelper.SetCol(ref cpar1, "rcId", fromRcId, ESDataTypes.String);
                    dba = m_oDba2Server;
                }
                else
                {
                    sPicSql = "select No,FolderPath,RelaFolder,PhyFileName,Ip,port,WinUser,WinUserPwd,Type as FileType" + (picOrLink == CESEnum_PicOrLink.eLink ? (",Display,FileName") : "")
                        + " from case_" + (picOrLink == CESEnum_PicOrLink.eLink ? "link" : "pic") + " where kk=? and type<>'@URL'";
                    DBHelper.SetCol(ref cpar1, "kk", kk, ESDataTypes.String);
                    dba = m_oDba2Local;
                }

                if (!string.IsNullOrEmpty(no))
                {
                    sPicSql += " and no=?";
                    DBHelper.SetCol(ref cpar1, "no", no, ESDataTypes.String);
                }
                rs = dba.ExecQuery(sPicSql, cpar1);
                if (rs.eof)
                {
                    return;
                }
                this._GetNFSCmd();
                // The template was already formatted, so this second Format only fills the number
                // condition appended here.
                sql += " and {0}No=?";
                sql = string.Format(sql, picOrLink == CESEnum_PicOrLink.ePic ? "Pic" : "Link");
                var fType = "";
                var cpySrc = "";
                var cpyTo = "";
                var RelaFolder = "";
                var PhyFileName = "";
                while (!rs.eof)
                {
                    fType = rs.get_fieldsText(picOrLink == CESEnum_PicOrLink.ePic ? "fileType" : "display");
                    cpySrc = Extensions.PathCombine(rs.get_fieldsText("folderPath"), rs.get_fieldsText("RelaFolder"), rs.get_fieldsText("PhyFileName"));
                    // Each file is copied on the store to a new name for the target record, and
                    // its row is inserted with the new relative folder and physical name.
                    this._CreateNfsFilePath(ref RelaFolder, ref PhyFileName,ref cpyTo, toRtId, toRcId, rs.get_fieldsText("no"), fType,picOrLink, false, rs.get_fieldsText("folderPath"));
                    if (!this.m_oNFSCmd.Copy(this.m_oDftFolder.ip, this.m_oDftFolder.port, this.m_oDftFolder.winUser, this.m_oDftFolder.winUserPwd, cpySrc, cpyTo))
                    {
                        this.ThrowError(this.m_oNFSCmd.ErrDesc);
                    }
                    cpar.Clear();
                    DBHelper.SetCol(ref cpar, "toRcId", toRcId, ESDataTypes.String);
                    if (toRtfId == 0)
                        DBHelper.SetCol(ref cpar, "toRtfId", "RtfId", ESDataTypes.Int, false, null, true);
                    else
                        DBHelper.SetCol(ref cpar, "toRtfId", toRtfId, ESDataTypes.Int);
                    DBHelper.SetCol(ref cpar, "RelaFolder", RelaFolder, ESDataTypes.String);
                    DBHelper.SetCol(ref cpar, "PhyFileName", PhyFileName, ESDataTypes.String);
                    DBHelper.SetCol(ref cpar, "fromRcId", fromRcId, ESDataTypes.String);
                    DBHelper.SetCol(ref cpar, "No", rs.get_fieldsText("No"), ESDataTypes.String);
                    string sSql = sql;
                    this.m_oDba.ExecSql(ref sSql, cpar, "", toRtfId == 0, 1);

                    rs.MoveNext();
                }
            }
            catch (Exception e)
            {
                // Any failure is rethrown through ThrowError with its message only.
                this.ThrowError(e.Message);
            }
            finally
            {
                using (rs) { }
            }
        }

        this.SetTransSaveRcId(toRtId, toRcId);
    }

    private void _CreateNfsFilePath(ref string relaFolder, ref string phyFileName, ref string fullPath, 
        string rtId, string rcId, string no, string fileType, CESEnum_PicOrLink picOrLink,bool isFromNo = false, 
        string fromNoPath ="")
    {
        // A relative folder passed in is kept, which lets callers put a thumbnail next to its
        // original. A new one is DB_RTID + separator + year and month, for example SALES_7\
        // followed by the current yyyyMM.
        if (string.IsNullOrEmpty(relaFolder))
            relaFolder = string.Format("{0}_{1}{3}{2}", this.m_oConnState.db.ToUpper(), rtId, DateTime.Now.ToString("yyyyMM") , Path.DirectorySeparatorChar);
        if (picOrLink == CESEnum_PicOrLink.ePic)
        {
            // Pictures are named P_{rcId}_{no}{type}, for example P_R1_P5.png. Links are named
            // L_{rcId}_{no}_{display}, for example L_R1_L3_plan.docx.
            phyFileName = string.Format("P_{0}_{1}{2}", rcId, no, fileType);
        }
        else
        {
            phyFileName = string.Format("L_{0}_{1}_{2}", rcId, no, fileType);
        }

        // With isFromNo the given path is returned unchanged; otherwise the default folder root is
        // combined with the relative folder and name.
        fullPath = isFromNo ? fromNoPath : Extensions.PathCombine(m_oDftFolder.Path, relaFolder, phyFileName);
    }

    /*
     *   beforeSaveData  文件从文档页面拷贝到文档页面，或不同文档页面之间
     *   !beforeSaveData 上传(InsertFile)图片、文件，或者从kkfolder拷贝到文档页面
     */

    internal void CopyFileTo_(CESEnum_PicOrLink picOrLink, 
        ref string toNo, string fromNo, string toRtId, string fromRcId,
        string kk, bool beforeSaveData, string toRcId, int sh = 0, int rtfId = 0, int r = 0,
        int c = 0,int userTrans = 1)
    {
        // Copies one picture or link from a source into record toRcId and returns the number used
        // through toNo. The source is the server row (beforeSaveData) or the local kk row.
        this.GetNFSInfo();

        var t_local = this.m_oSqliteDB.GetLocalTable(picOrLink == CESEnum_PicOrLink.ePic ? "case_pic" : "case_link");
        string noFldName = "";
        var t_remote = this._DbTable(picOrLink, ref noFldName);
        t_remote.ClearValuesAndFilter();
        bool isPic = picOrLink == CESEnum_PicOrLink.ePic, isLink = picOrLink == CESEnum_PicOrLink.eLink;
        //如果目标记录已经存在了该对象则不重新赋值
        var orignalNo = toNo;
        // A target number that does not exist on the target record is discarded, so a new number
        // is issued.
        if (!string.IsNullOrEmpty(toNo))
        {
            t_remote.ClearValuesAndFilter();
            t_remote.SetFilter("RcId", toRcId);
            t_remote.SetFilter(noFldName, orignalNo);
            t_remote.GetOne(noFldName);
            if (t_remote.RecordNum == 0)
            {
                toNo = "";
            }
        }

        bool OringinalNoIsEmpty = string.IsNullOrEmpty(toNo);
        if (OringinalNoIsEmpty)
        {
            toNo = DBHelper.GetSysId_s(m_oDba, isPic ? CESEnum_SysId.SysIdPicNo : CESEnum_SysId.SysIdLinkNo);
        }


        var fldNoName = "";
        var selFlds = "SaveInto,FolderPath,RelaFolder,PhyFileName";

        if (isLink)
        {
            selFlds += ",Display";
        }

        var picOrLinkObj = beforeSaveData ? t_remote : t_local;
        if (beforeSaveData)
        {
            fldNoName = "FileType";
            selFlds += "," + fldNoName;

            picOrLinkObj.SetFilter("RcId", fromRcId);
            picOrLinkObj.SetFilter(noFldName, fromNo);
            if (!picOrLinkObj.GetOne(selFlds))
            {
                this.ThrowError(picOrLinkObj.ErrInfo);
            }
        }
        else
        {
            fldNoName = "type";
            selFlds += "," + fldNoName;

            picOrLinkObj.SetFilter("kk", kk);
            picOrLinkObj.SetFilter("no", fromNo);
            if (!picOrLinkObj.GetOne(selFlds + ",no"))
            {
                this.ThrowError(picOrLinkObj.ErrInfo);
            }

            //保存之后不知道link的编号，那么link插入时就会查不到，所以按照Link的名称来查
            if (picOrLinkObj.RecordNum == 0 && isLink)
            {
                picOrLinkObj.ClearFilter();
                picOrLinkObj.SetFilter("kk", kk);
                picOrLinkObj.SetFilter("FileName", fromNo, "like");
                if (!picOrLinkObj.GetOne(selFlds + ",no"))
                {
                    this.ThrowError(picOrLinkObj.ErrInfo);
                }
            }
            if (picOrLinkObj.RecordNum == 0 && !isLink)
            {
                picOrLinkObj.ClearFilter();
                picOrLinkObj.SetFilter("kk", kk);
                picOrLinkObj.SetFilter("name", fromNo);
                if (!picOrLinkObj.GetOne(selFlds + ",no"))
                {
                    this.ThrowError(picOrLinkObj.ErrInfo);
                }
            }
        }

        // With no source row found, the source number is simply handed back as the target and
        // nothing is copied.
        if (picOrLinkObj.RecordNum == 0)
        {
            toNo = fromNo;
        }
        else
        {
            if (!beforeSaveData)
            {
                fromNo = picOrLinkObj.GetFldText("no");
            }
            int saveInto = (int)picOrLinkObj.GetFldValue<int>("SaveInto");
            var fType = picOrLinkObj.GetFldText(fldNoName);
            var display = "";
            if (isLink)
            {
                display = picOrLinkObj.GetFldText("Display");
            }

            bool b = false;

            // A store-held file is copied on the store to the new name. Identical paths skip the
            // copy. The row is then inserted for a new number or updated for an existing one.
            if (saveInto == 1)
            {
                var cpySrc = Extensions.PathCombine(picOrLinkObj.GetFldText("FolderPath"), picOrLinkObj.GetFldText("RelaFolder"), picOrLinkObj.GetFldText("PhyFileName"));
                var fldNfsFolderId = m_oDftFolder.FolderId;
                var fldNfsFolder = string.Join(Path.DirectorySeparatorChar.ToString(), new string[] { m_oDftFolder.serverName, m_oDftFolder.FolderName });

                var fType_1 = "";
                if (isPic)
                {
                    fType_1 = picOrLinkObj.GetFldText(fldNoName);
                }
                else
                {
                    fType_1 = picOrLinkObj.GetFldText("Display");
                }

                var cpyTo = "";
                var fldRelaFolder = "";
                var fldPhyFileName = "";

                this._CreateNfsFilePath(ref fldRelaFolder, ref fldPhyFileName, ref cpyTo,toRtId, toRcId, toNo, fType_1,picOrLink);

                this._GetNFSCmd();

                if (cpySrc != cpyTo && !this.m_oNFSCmd.Copy(this.m_oDftFolder.ip, this.m_oDftFolder.port, this.m_oDftFolder.winUser, this.m_oDftFolder.winUserPwd,
                    cpySrc, cpyTo))
                {
                    this.ThrowError("Error in ESCasePic.CopyFileTo_: " + this.m_oNFSCmd.ErrDesc);
                }

                t_remote.ClearValues();
                t_remote.SetFldValue("RcId", toRcId, toRcId);
                t_remote.SetFldValue(noFldName, toNo, toNo);
                t_remote.SetFldValue("RtfId", rtfId);
                t_remote.SetFldValue("Sh", sh);
                t_remote.SetFldValue("R", r);
                t_remote.SetFldValue("C", c);
                t_remote.SetFldValue("IsNew", 0);
                t_remote.SetFldValue("FileType", fType);
                if (isLink)
                {
                    t_remote.SetFldValue("Display", display);
                    t_remote.SetFldValue("FileName", display);
                }
                t_remote.SetFldValue("SaveInto", saveInto);
                t_remote.SetFldValue("NFSFolderId", fldNfsFolderId);
                t_remote.SetFldValue("NFSFolder", fldNfsFolder);
                t_remote.SetFldValue("RelaFolder", fldRelaFolder);
                t_remote.SetFldValue("PhyFileName", fldPhyFileName);
                if (OringinalNoIsEmpty)
                {
                    b = t_remote.Add2DB(-1, "", true);
                }
                else
                {
                    b = t_remote.Update2DB(-1, "", "");
                }
                if (!b)
                {
                    this.ThrowError(t_remote.ErrInfo);
                }
             }
            else
            {
                string sql = "";
                cESParams cpar = new cESParams();
                // A blob is copied on the server by INSERT...SELECT from the source row. The
                // parameters are added in the order of the question marks: toRcId, toNo, rtfId,
                // sh, r, c, fromRcId, fromNo.
                if (OringinalNoIsEmpty)
                {
                    sql = "insert into {0} (rcId,{1},rtfId,sh,r,c,isNew,{2},fileType,saveInto,nfsFolderId,nfsFolder,relaFolder,phyFileName"
                        + "{3}) select ?,?,?,?,?,?,0,{2},fileType,saveInto,nfsFolderId,nfsFolder,relaFolder,phyFileName{3} from {0} where RcId=? and {1}=?";
                    sql = string.Format(sql, t_remote.TableName, noFldName, isPic ? "Img" : "Data", isPic ? "" : ",display,fileName");
                    DBHelper.SetCol(ref cpar, "toRcId", toRcId, ESDataTypes.String);
                    DBHelper.SetCol(ref cpar, "toNo", toNo, ESDataTypes.String);
                    DBHelper.SetCol(ref cpar, "rtfId", rtfId, ESDataTypes.Int);
                    DBHelper.SetCol(ref cpar, "sh", sh, ESDataTypes.Int);
                    DBHelper.SetCol(ref cpar, "r", r, ESDataTypes.Int);
                    DBHelper.SetCol(ref cpar, "c", c, ESDataTypes.Int);
                    DBHelper.SetCol(ref cpar, "fromRcId", fromRcId, ESDataTypes.String);
                    DBHelper.SetCol(ref cpar, "fromNo", fromNo, ESDataTypes.String);
                }
                else
                {
                    // An existing target is refreshed by UPDATE...FROM, with Access using its own
                    // form. For pictures this copies Img plus storage columns; for links it also
                    // copies display and fileName.
                    if (this.m_oDba.DBMSType != DBMSTypes.Access)
                    {
                        sql = "update {2} a set a.{0}=b.{0}";
                    }
                    else
                    {
                        sql = "update a set a.{0}=b.{0}";
                    }

                    sql += ",a.fileType=b.fileType,a.saveInto=b.saveInto,a.NFSFolderId=b.NFSFolderId,a.NFSFolder=b.NFSFolder,"
                        + "a.RelaFolder=b.RelaFolder,a.PhyFileName=b.PhyFileName{1}";

                    if (this.m_oDba.DBMSType != DBMSTypes.Access)
                    {
                        sql += " from {2} b";
                    }
                    else
                    {
                        sql += " from {2} a,{2} b";
                    }

                    sql += " where a.RcId=? and a.{3}=? and b.RcId=? and b.{3}=?";
                    sql = string.Format(sql,
                        isPic ? "Img" : "Data", isPic ? "" : ",a.display = b.display,a.fileName = b.fileName",
                        t_remote.TableName, noFldName);
                    DBHelper.SetCol(ref cpar, "toRcId", toRcId, ESDataTypes.String);
                    DBHelper.SetCol(ref cpar, "toNo", toNo, ESDataTypes.String);
                    DBHelper.SetCol(ref cpar, "fromRcId", fromRcId, ESDataTypes.String);
                    DBHelper.SetCol(ref cpar, "fromNo", fromNo, ESDataTypes.String);
                }
                // userTrans is passed through to ExecSql for this statement.
                this.m_oDba.ExecSql(ref sql, cpar, "", false, userTrans);
            }
        }
        this.SetTransSaveRcId(toRtId, toRcId);
    }

    public void SaveRcFile_(string rtId, string rcId, string fileName)
    {
        var b = false;
        //删除原有关联文件
        if (string.IsNullOrEmpty(fileName))
        {
            return;
        }
        // Replaces the record's whole-record file inside its own transaction. An empty file name
        // returns before the transaction starts.
        this.BeginTrans(ref b);
        try
        {

        var t = this.SubTable("ES_RcAdd");
        t.SetFilter("RcId", rcId);
        if (!t.Delete(true, 0))
        {
            this.ThrowError(t.ErrInfo);
        }

        //创建新的文件关联
        this.GetNFSInfo();

        // The stored type is the file's extension. On the store, the physical name is rcId +
        // extension, for example R1.xlsx.
        var fileExtend = Path.GetExtension(fileName);
        int saveInto = 0, NFSFolderId = 0;
        string NFSFolder ="", RelaFolder = "", PhyFilename = "", PhyFilepath = "";
        if (this.CheckSaveFileInNFS(rtId))
        {
            NFSFolderId = this.m_oDftFolder.FolderId;
            NFSFolder = string.Join(Path.DirectorySeparatorChar.ToString(), new string[] { m_oDftFolder.serverName, m_oDftFolder.FolderName });
            saveInto = 1;
            RelaFolder = string.Format("{0}_{1}{3}{2}", this.m_oConnState.db.ToUpper(), rtId, DateTime.Now.ToString("yyyyMM"), Path.DirectorySeparatorChar);
            PhyFilename = string.Concat(rcId, fileExtend);
            PhyFilepath = Extensions.PathCombine(m_oDftFolder.Path, RelaFolder, PhyFilename);
        }

        t.ClearValues();
        t.SetFldValue("RcId", rcId);
        t.SetFldValue("FileType", fileExtend);
        t.SetFldValue("SaveInto", saveInto);
        t.SetFldValue("NFSFolderId", NFSFolderId);
        t.SetFldValue("NFSFolder", NFSFolder);
        t.SetFldValue("RelaFolder", RelaFolder);
        t.SetFldValue("PhyFileName", PhyFilename);
        if (!this.CheckSaveFileInNFS(rtId))
        {
            //自动将文件读入数据库,不可以用dll中的基础方法
            t.SetFldBlob("XlsFile", fileName);
        }
        // The row is inserted before the upload, so a failed upload rolls back the row too.
        if (!t.Add2DB(-1, "", false))
        {
            this.ThrowError(t.ErrInfo);
        }

        if (this.CheckSaveFileInNFS(rtId))
        {
            var prog = 0;
            this._GetNFSCmd();
            if (!this.m_oNFSCmd.Upload(this.m_oDftFolder.ip, this.m_oDftFolder.port, this.m_oDftFolder.winUser, this.m_oDftFolder.winUserPwd,
                    fileName, PhyFilepath, false, ref prog))
            {
                this.ThrowError("Error in ESCasePic.SaveRcFile_: " + m_oNFSCmd.ErrDesc);

            }
        }

        this.CommitTrans(ref b);
        }
        catch
        {
            this.RollbackTrans(ref b);
            throw;
        }
        finally
        {
            this.EndTrans(b);
        }
    }

    #region 提交前检查是否合法

    ///<summary>
    ///文档中图片或链接保存在数据库中的所有rcId
    ///</summary>
    internal string GetRcIdsWithLinkOrPicSavedInDB_(string rtId)
    {
        // Returns, comma-joined, the record ids under template rtId whose pictures or links hold
        // blob bytes. The union removes duplicates between the two kinds. The template id is bound
        // twice because each half has its own question mark.
        IESRecordset rs = null; ;
        try
        {
            var sql = "";
            sql = "select distinct p.rcId from es_rtfs f,es_casepic p where f.rtid=? and f.rtfid=p.rtfid and p.saveInto = 0 and p.img is not null";
            sql += " union select distinct l.rcId from es_rtfs f,es_caselink l where f.rtid=? and f.rtfid=l.rtfid and l.saveInto = 0 and l.data is not null";
            var cpar = new cESParams();
            DBHelper.SetCol(ref cpar, "rtId", rtId, ESDataTypes.String);
            DBHelper.SetCol(ref cpar, "rtId1", rtId, ESDataTypes.String);
            rs = this.m_oDba.ExecQuery(sql, cpar);
            string sRet = "";
            while (!rs.eof)
            {
                if (!string.IsNullOrEmpty(sRet))
                {
                    sRet += ",";
                }
                sRet += rs.get_fieldsText(0, "");
                rs.MoveNext();
            }
            return sRet;
        }
        catch (Exception e)
        {
            throw e;
        }
        finally
        {
            using (rs) {}
        }
    }


    /// <summary>
    /// 文档中图片或链接保存在NFS中的所有rcId
    /// </summary>
    /// <param name="rtId"></param>
    /// <returns></returns>
    internal string GetRcIdsWithLinkOrPicSavedInNFS_(string rtId)
    {
        // Same as the blob variant, but lists records with any store-held picture or link.
        IESRecordset rs = null; ;
        try
        {
            var sql = "";
            sql = "select distinct p.rcId from es_rtfs f,es_casepic p where f.rtid=? and f.rtfid=p.rtfid and p.saveInto = 1";
            sql += " union select distinct l.rcId from es_rtfs f,es_caselink l where f.rtid=? and f.rtfid=l.rtfid and l.saveInto = 1";
            cESParams cpar = new cESParams();
            DBHelper.SetCol(ref cpar, "rtId", rtId, ESDataTypes.String);
            DBHelper.SetCol(ref cpar, "rtId1", rtId, ESDataTypes.String);
            rs = this.m_oDba.ExecQuery(sql, cpar);
            string sRet = "";
            while (!rs.eof)
            {
                if (!string.IsNullOrEmpty(sRet))
                {
                    sRet += ",";
                }
                sRet += rs.get_fieldsText(0, "");
                rs.MoveNext();
            }
            return sRet;
        }
        catch (Exception e)
        {
            throw e;
        }
        finally
        {
            using (rs) {}
        }
    }

    #endregion

    #region sdk专用

    internal bool DBPic2Local_(CESEnum_PicOrLink picOrLink, string no, ref string path)
    {
        // Writes the rows with this number into the shared working folder and returns the last
        // written path. Failures come back as false with the error stored, and a missing row
        // returns true with an empty path.
        this.ClearErr();
        path = "";
        BOTable t = null;
        t = picOrLink == CESEnum_PicOrLink.ePic ? this.MainTable : this.SubTable("ES_CaseLink");
        t.ClearFilter();
        t.SetFilter("No", no);

        IESRecordset rs = null;
        try
        {
            var selFlds = t.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);
            Pubfunc.f_removeItemFromList("Img1", ref selFlds);
            rs = t.GetRs(false, selFlds, "sh,rtfId,r,c", 0, true, true);
            if (rs == null)
            {
                this.ThrowError(t.ErrInfo);
            }
            if (rs.eof)
            {
                return true;
            }

            var LocalFileName = "";
            var localPath = "";
            var fileType = "";
            var dispName = "";
            var bIsNull = false;
            var hasFile = picOrLink == CESEnum_PicOrLink.ePic;//如果是pic，那么fileType就是文件名后缀
            while (!rs.eof)
            {
                localPath = DBHelper.GetKKWkDir(this.m_oConnState, "");
                
                // Files are fetched on the web, for pictures, and for links when a number was
                // given.
                var getFile = this._ExecOnWeb() || hasFile || (!hasFile && !string.IsNullOrEmpty(no));
                this._WriteFileToLocal(rs, ref bIsNull, ref fileType, ref LocalFileName, ref localPath, ref dispName, getFile, hasFile, true);
                path = localPath;
                rs.MoveNext();
            }
            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESCasePic: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            using (rs) { }
        }
    }

    private bool _IsUrl(string txt)
    {
        txt = txt.ToLower();
        string[] as0 = { "http:", "https:", "ftp:", "mailto:" };
        bool b = false;
        for (int i = 0; i < as0.Length; i++)
        {
            if (txt.IndexOf(as0[i]) >= 0)
            {
                b = true;
                break;
            }
        }

        return b;
    }
    /// <summary>
    /// 
    /// </summary>
    /// <returns>sysPwd</returns>
    internal string GetSysPwd_()
    {
        // Returns SysPwd from row Id 1, or "" when the read fails or the row is missing.
        var t = this.SubTable("ES_SysInfo");
        t.SetFilter("Id", 1);
        if (!t.GetOne("SysPwd"))
        {
            return "";
        }
        if (t.RecordNum == 0)
        {
            return "";
        }
        return t.GetFldText("SysPwd");
    }

    #endregion

    /// <summary>
    /// 将服务器作为保存位置
    /// </summary>
    /// <returns></returns>
    internal bool SavePicOrLinkToNFS_(string rtId, string rcId, bool isPic = true)
    {
        // Moves a record's blob-held pictures or links to the default store folder. Returns true
        // when there are none, and false when none could be moved or the update failed.
        this.GetNFSInfo();
        var sFolderName = this.m_oDftFolder.serverName + Path.DirectorySeparatorChar + this.m_oDftFolder.FolderName;

        var noFldName = isPic ? "PicNo" : "LinkNo";
        var imageFldName = isPic ? "Img" : "Data";
        var t = isPic ? this.MainTable : this.SubTable("ES_CaseLink");
        t.ClearValuesAndFilter();
        t.SetFilter("RcId", rcId);
        t.SetFilter("SaveInto", 0);
        // Only rows still in the database with non-null bytes are converted.
        t.SetFilter(imageFldName, null, "is not null");
        var selFlds = string.Format("RcId,FileType,{0},{1}", noFldName, imageFldName);
        if (isPic)
        {
            selFlds += ",haveThumbnail,thumbnail";
        }
        if (!t.GetList(false, selFlds))
        {
            this.ThrowError(t.ErrInfo);
        }
        if (t.RecordNum == 0)
        {
            return true;
        }

        string fileSpec = "", no = "", fType = "", delInxs = "", thumbnailFileSpec = "", PhyFilepath = "", RelaFolder = "", PhyFilename = "", ThumbnailName = "", TNEXT = "";
        //从本地中取出图片，保存在nfs中
        var locallists = new List<string>();
        this._GetNFSCmd();

        for (int i = 0; i < t.RecordNum; i++)
        {
            no = t.GetFldText(noFldName, i);
            fType = t.GetFldText("FileType", i);
            // GetFldSource gives the local file holding the row's blob. Rows without one are
            // dropped from the update.
            fileSpec = t.GetFldSource(imageFldName, i);
            if (string.IsNullOrEmpty(fileSpec))
            {
                Pubfunc.f_appItemToList(i.ToString(), ref delInxs);
                continue;
            }
            locallists.Add(fileSpec);
            // All rows of one call share the relative folder made on the first row, because a
            // filled relaFolder is kept.
            this._CreateNfsFilePath(ref RelaFolder, ref PhyFilename, ref PhyFilepath, rtId, rcId, no, fType,
            isPic ? CESEnum_PicOrLink.ePic : CESEnum_PicOrLink.eLink);

            int prog = 0;
            // A failed upload records the error, drops that row and goes on with the rest.
            if (!this.m_oNFSCmd.Upload(this.m_oDftFolder.ip, this.m_oDftFolder.port, this.m_oDftFolder.winUser, this.m_oDftFolder.winUserPwd,
                    fileSpec, PhyFilepath, false, ref prog))
            {
                this.PushErr(this.m_oNFSCmd.ErrDesc);
                Pubfunc.f_appItemToList(i.ToString(), ref delInxs);
                continue;  //图片保存不了就不保存，继续保存其它东西
            }

            //处理缩略图
            if (isPic && (int)t.GetFldValue<int>("haveThumbnail", i) != 0)
            {
                thumbnailFileSpec = t.GetFldSource("thumbnail", i);
                if (!string.IsNullOrEmpty(thumbnailFileSpec))
                {
                    locallists.Add(thumbnailFileSpec);
                    this._CreateNfsFilePath(ref RelaFolder, ref ThumbnailName, ref TNEXT, rtId, rcId, no, "_1.jpg", CESEnum_PicOrLink.ePic);

                    if (!this.m_oNFSCmd.Upload(this.m_oDftFolder.ip, this.m_oDftFolder.port, this.m_oDftFolder.winUser, this.m_oDftFolder.winUserPwd,
                        thumbnailFileSpec, TNEXT, false, ref prog))
                    {
                        this.PushErr(this.m_oNFSCmd.ErrDesc);
                        Pubfunc.f_appItemToList(i.ToString(), ref delInxs);
                        continue;  //图片保存不了就不保存，继续保存其它东西
                    }
                }
            }

            //改变之后存储的方式和必要字段
            t.SetFldValue("SaveInto", 1, i);
            // Converted rows switch to SaveInto 1, take the store names, and get their blobs set
            // to null.
            t.SetFldValue("NFSFolder", sFolderName, i);
            t.SetFldValue("RelaFolder", RelaFolder, i);
            t.SetFldValue("PhyFileName", PhyFilename, i);
            t.SetFldValue("NFSFolderId", this.m_oDftFolder.FolderId, i);
            t.SetFldValue(imageFldName, null, i, false, null, Enum_FldValueState.isNull);
            if (isPic)
            {
                t.SetFldValue("thumbnailName", ThumbnailName, i);
                t.SetFldValue("thumbnail", null, i, false, null, Enum_FldValueState.isNull);
            }
        }

        if (!string.IsNullOrEmpty(delInxs))
        {
            var ss = delInxs.Split(',');
            // Removing from the highest index first keeps the remaining indexes valid. For
            // example, "1,3" removes 3, then 1.
            for (int i = ss.Length - 1; i >= 0; i--)//从尾部开始删才不容易乱
            {
                t.RemoveRecord(int.Parse(ss[i]), 1);
            }
        }

        if (t.RecordNum == 0)
        {
            return false;
        }

        var serverFlds = "SaveInto,NFSFolder,RelaFolder,PhyFileName,NFSFolderId," + imageFldName;
        if (isPic)
        {
            serverFlds += ",thumbnailName,thumbnail";
        }
        try
        {
            if (!t.Update2DB(-1, "", serverFlds))
            {
                this.ThrowError(t.ErrInfo);
            }

            // Commits m_oDba's transaction directly, so this runs after the caller's own save. A
            // failure rolls it back.
            return this.m_oDba.CommitTrans();
        }
        catch (Exception e)
        {
            this.SetErr("Error in ESCasePic: " + e.Message, CESEnum_ErrType.Customed);
            this.m_oDba.RollbackTrans();
            return false;
        }
        finally
        {
            //不成功，也会继续删除
            foreach (var item in locallists)
            {
                // Local blob copies are removed whether or not the update succeeded.
                if (File.Exists(item))
                {
                    File.Delete(item);
                }
            }
        }
    }

    internal void GetFilesWaitingDel_(ESRtField fld, bool _del = true)
    {
        // Template: the view's store-held rows whose number appears in the field's column of its
        // data table. For example, DtName T5 and Name F12 for pictures give "...where SaveInto=1
        // and exists(select 1 from T5 where F12=ES_v_CasePic.PicNo)".
        var sql = "select {0} from {1} where SaveInto=1 and exists(select 1 from {2} where {3}={1}.{4})";
        var flds = "ip,port,WinUser,WinUserPwd,folderPath,RelaFolder,PhyFileName,thumbnailName";
        var flds1 = "ip,port,WinUser,WinUserPwd";
        var flds2 = "ip,port,WinUser,WinUserPwd,folderPath,RelaFolder,PhyFileName";
        // Only picture and link fields have files; other types return without action.
        if (fld.BaseType == CESEnum_BaseType.esBaseTypePic)
        {
            sql = string.Format(sql, flds, "ES_v_CasePic", fld.DtName, fld.Name, "PicNo");
        }
        else if (fld.BaseType == CESEnum_BaseType.esBaseTypeLink)
        {
            sql = string.Format(sql, flds2, "ES_v_CaseLink", fld.DtName, fld.Name, "LinkNo");
        }
        else
        {
            return;
        }
        IESRecordset rs = this.m_oDba.ExecQuery(sql);
        if (rs == null)
        {
            this.ThrowError(m_oDba.errDescription);
        }

        string sNFSFilePath = "", nfsIP = "";

        while (!rs.eof)
        {
            // Entries use the same five '|'-separated parts as the delete queue. Unlike the string
            // overload, this one queues whether or not a delete transaction is open.
            nfsIP = DBHelper.RecAbstract(rs, flds1, m_oDba.DBMSType);
            sNFSFilePath = nfsIP + "|";
            sNFSFilePath += PathCombine(rs, "folderPath", "RelaFolder", "PhyFileName");
            if (!this.m_hFilesWaitingDel.Contains(sNFSFilePath))
            {
                this.m_hFilesWaitingDel.Add(sNFSFilePath);
            }
            if (fld.BaseType == CESEnum_BaseType.esBaseTypePic && rs.get_fieldsText("thumbnailName", "") != "")
            {
                sNFSFilePath = nfsIP + "|";
                sNFSFilePath += PathCombine(rs, "folderPath", "RelaFolder", "thumbnailName");
                if (!this.m_hFilesWaitingDel.Contains(sNFSFilePath))
                {
                    this.m_hFilesWaitingDel.Add(sNFSFilePath);
                }
            }
            rs.MoveNext();
        }
        // With _del, the referenced server rows are deleted too. Their files stay queued until
        // CommitTransOfDel_.
        if (_del)
        {
            sql = "delete from {0} where exists(select 1 from {1} where {2}={0}.{3})";
            if (fld.BaseType == CESEnum_BaseType.esBaseTypePic)
            {
                sql = string.Format(sql, "ES_CasePic", fld.DtName, fld.Name, "PicNo");
            }
            else if (fld.BaseType == CESEnum_BaseType.esBaseTypeLink)
            {
                sql = string.Format(sql, "ES_CaseLink", fld.DtName, fld.Name, "LinkNo");
            }
            this.m_oDba.ExecSql(ref sql);
        }
    }

    /// <summary>
    /// 把存储在服务器上的图片或者文件下载到本地保存，然后写入到数据库中
    /// </summary>
    internal bool SavePicOrLinkToDb_(string rtId, string rcId, bool isPic = true)
    {
        // Moves a record's store-held pictures or links into database blobs. Returns true when
        // there are none, and false when none qualified or the update failed.
        this.GetNFSInfo();

        var t = isPic ? this.MainTable : this.SubTable("ES_CaseLink");
        t.ClearValuesAndFilter();
        t.SetFilter("RcId", rcId);
        t.SetFilter("SaveInto", 1);
        var noFldName = isPic ? "PicNo" : "LinkNo";
        var flds = "NFSFolderId,NFSFolder,RelaFolder,PhyFileName,FolderPath,Ip,Port,WinUser,WinUserPwd";
        var serverFlds = string.Format("RcId,FileType,{0},{1}", noFldName, flds);
        if (isPic)
        {
            serverFlds += ",haveThumbnail,thumbnailName";
        }
        if (!t.GetList(false, serverFlds))
        {
            this.ThrowError(t.ErrInfo);
        }
        if (t.RecordNum == 0)
        {
            return true;
        }

        string tempPath, no, fileType, delInxs = "";
        int tempNFSId, nfsPort = 0;
        string tempNFSFolder, relaFolder, fileName, tempFolderPath, nfsFtpIp, winUser, winUserPwd;
        string nfsAddr = "";
        // The working folder is forced to end in exactly one separator before names are appended.
        var localDir = DBHelper.GetKKWkDir(m_oConnState, "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string thumbFileName = "", thumbnailurl = "";
        var sNfsAddrs = new List<string>();
        string prefix = "";

        for (int i = 0; i < t.RecordNum; i++)
        {
            no = t.GetFldText(noFldName, i);
            fileType = t.GetFldText("FileType", i);
            tempNFSId = t.GetFldValue<int>("NFSFolderId", i);
            tempNFSFolder = t.GetFldText("NFSFolder", i);
            relaFolder = t.GetFldText("RelaFolder", i);
            fileName = t.GetFldText("PhyFileName", i);
            tempFolderPath = t.GetFldText("FolderPath", i);
            nfsFtpIp = t.GetFldText("Ip", i);
            nfsPort = t.GetFldValue<int>("Port", i);
            winUser = t.GetFldText("WinUser", i);
            winUserPwd = t.GetFldText("WinUserPwd", i);

            // URL entries and rows missing the folder id, folder name, relative folder or physical
            // name are dropped from the conversion.
            if (fileType == "@URL" || this._IsUrl(fileType) || tempNFSId == 0 || string.IsNullOrEmpty(tempNFSFolder)
                || string.IsNullOrEmpty(relaFolder) || string.IsNullOrEmpty(fileName))
            {
                Pubfunc.f_appItemToList(i.ToString(), ref delInxs);
                continue;
            }

            this._GetNFSCmd();

            //根据配置文件得到NFS的存储路径
            tempPath = Extensions.PathCombine(tempFolderPath, relaFolder, fileName);

            //本地的存储路径
            prefix = "NFS2DB_";
            // Downloads are saved with the NFS2DB_ prefix, for example NFS2DB_P_R1_P5.png. Each is
            // registered for deletion at CommitTransOfDel_. A failed download throws out of this
            // method before the update.
            var localFileName = prefix + fileName;
            this.m_hLocalFilesWaitingDel.Add(localDir + localFileName);

            int prog = 0;
            if (!this.m_oNFSCmd.Download(nfsFtpIp, nfsPort, winUser, winUserPwd, tempPath, localDir,
                    localFileName, false, ref prog))
            {
                throw new ESProgException(43702, m_oNFSCmd.ErrDesc);
            }

            //存储NFS服务器上的文件信息，提交后删除
            nfsAddr = nfsFtpIp + "|" + nfsPort.ToString() + "|" + winUser + "|" + winUserPwd;
            // The remote source is remembered and queued for deletion only after the commit
            // succeeds.
            nfsAddr += "|" + tempPath;
            if (!sNfsAddrs.Contains(nfsAddr))
            {
                sNfsAddrs.Add(nfsAddr);
            }

            if (isPic)
            {
                thumbnailurl = "";
                if ((int)t.GetFldValue<int>("haveThumbnail", i) != 0)
                {
                    thumbFileName = t.GetFldText("thumbnailName", i);
                    if (!string.IsNullOrEmpty(thumbFileName))
                    {

                        tempPath = Extensions.PathCombine(tempFolderPath, relaFolder, thumbFileName);

                        //本地的存储路径
                        prefix = "NFS2DB_";
                        thumbnailurl = prefix + thumbFileName;

                        this.m_hLocalFilesWaitingDel.Add(localDir + thumbnailurl);

                        if (!this.m_oNFSCmd.Download(nfsFtpIp, nfsPort, winUser, winUserPwd, tempPath, localDir,
                                thumbnailurl, false, ref prog))
                        {
                            throw new ESProgException(43702, m_oNFSCmd.ErrDesc);
                        }

                        //存储NFS服务器上的文件信息，提交后删除
                        nfsAddr = nfsFtpIp + "|" + nfsPort.ToString() + "|" + winUser + "|" + winUserPwd;
                        nfsAddr += "|" + tempPath;
                        if (!sNfsAddrs.Contains(nfsAddr))
                        {
                            sNfsAddrs.Add(nfsAddr);
                        }
                    }
                }
            }

            //改变之后存储的方式和必要字段
            t.SetFldValue("SaveInto", 0, i);
            // Converted rows switch to SaveInto 0, clear the store names, and load the downloaded
            // files as blobs.
            t.SetFldValue("NFSFolderId", 0, i);
            t.SetFldValue("NFSFolder", "", i);
            t.SetFldValue("RelaFolder", "", i);
            t.SetFldValue("PhyFileName", "", i);
            if (isPic)
            {
                t.SetFldBlob("Img", localDir + localFileName, i);
                t.SetFldValue("thumbnailName", "", i);
                if (!string.IsNullOrEmpty(thumbnailurl))
                {
                    t.SetFldBlob("Thumbnail", localDir + thumbnailurl, i);
                }
            }
            else
            {
                t.SetFldBlob("Data", localDir + localFileName, i);
            }

        }

        if (!string.IsNullOrEmpty(delInxs))
        {
            var ss = delInxs.Split(',');
            // Removing from the highest index first keeps the remaining indexes valid.
            for (int i = ss.Length - 1; i >= 0; i--)//从尾部开始删才不容易乱
            {
                t.RemoveRecord(int.Parse(ss[i]), 1);
            }
        }

        if (t.RecordNum == 0)
        {
            return false;
        }

        var tablefldName = "SaveInto,NFSFolderId,NFSFolder,RelaFolder,PhyFileName," + (isPic ? "Img" : "Data");
        if (isPic)
        {
            tablefldName += ",thumbnailName,thumbnail";
        }


        try
        {
            if (!t.Update2DB(-1, "", tablefldName))
            {
                this.ThrowError(t.ErrInfo);
            }
            // Commits m_oDba's transaction directly. Only then are the old store files queued for
            // deletion.
            bool bRet = this.m_oDba.CommitTrans();
            if (bRet)
            {
                foreach (var item in sNfsAddrs)
                {
                    if (!this.m_hFilesWaitingDel.Contains(item))
                    {
                        this.m_hFilesWaitingDel.Add(item);
                    }
                }
            }

            return bRet;
        }
        catch (Exception e)
        {
            this.SetErr("Error in ESCasePic.SavePicOrLinkToDb_: " + e.Message, CESEnum_ErrType.Customed);
            this.m_oDba.RollbackTrans();
            return false;
        }
    }

    private void SetTransSaveRcId(string rtId, string rcId)
    {
        // Appends the record to its template's list. For example, (T1,R1) then (T1,R2) gives
        // "R1,R2" under T1.
        if (this.m_hTransSaveRcId.ContainsKey(rtId))
        {
            var rcIds = this.m_hTransSaveRcId[rtId];
            Pubfunc.f_appItemToList(rcId, ref rcIds);
            this.m_hTransSaveRcId[rtId] = rcIds;
            return;
        }

        this.m_hTransSaveRcId.Add(rtId, rcId);
    }

    /// <summary>
    /// 按文档的存储设置，把记录的图片和链接转存到NFS或数据库
    /// </summary>
    internal bool TransSave()
    {
        // Converts each recorded record's pictures, then its links, to the storage its template
        // now wants. Each conversion commits on its own, so records done before a failure stay
        // converted, and the map is kept for those after.
        if (this.m_hTransSaveRcId.Count == 0)
        {
            return true;
        }

        foreach (var rtId in this.m_hTransSaveRcId.Keys)
        {
            foreach (var rcId in this.m_hTransSaveRcId[rtId].Split(','))
            {
                if (this.CheckSaveFileInNFS(rtId))
                {
                    if (!this.SavePicOrLinkToNFS_(rtId, rcId, true))
                    {
                        return false;
                    }
                    if (!this.SavePicOrLinkToNFS_(rtId, rcId, false))
                    {
                        return false;
                    }
                }
                else
                {
                    if (!this.SavePicOrLinkToDb_(rtId, rcId, true))
                    {
                        return false;
                    }
                    if (!this.SavePicOrLinkToDb_(rtId, rcId, false))
                    {
                        return false;
                    }
                }
            }
        }

        this.m_hTransSaveRcId.Clear();
        return true;
    }

    private bool CheckRcSaveFileInNFS(string kk, string rcId, bool isPic, string no)
    {
        // With kk, the local case table is asked whether a non-URL store-held row exists,
        // optionally with a given number. Without kk, the server table is checked by record.
        if (!string.IsNullOrEmpty(kk))
        {
            var cpar = new cESParams();
            var sql = "select 1 from case_" + (isPic ? "pic" : "link") + " where kk=? and type<>'@URL' and SaveInto=1";
            DBHelper.SetCol(ref cpar, "kk", kk, ESDataTypes.String);
            if (!string.IsNullOrEmpty(no))
            {
                sql += " and no=?";
                DBHelper.SetCol(ref cpar, "no", no, ESDataTypes.String);
            }
            IESRecordset rs = this.m_oDba2Local.ExecQuery(sql, cpar);
            using (rs)
            {
                if (rs.eof)
                {
                    return false;
                }
                // rowCount is read only after eof is false, so an empty result answers false
                // first.
                return rs.rowCount > 0;
            }
        }

        var t = isPic ? this.MainTable : this.SubTable("ES_CaseLink");
        t.ClearValuesAndFilter();
        t.SetFilter("RcId", rcId);
        t.SetFilter("SaveInto", 1);
        if (!t.GetOne("RcId"))
        {
            this.ThrowError(t.ErrInfo);
        }
        return t.RecordNum > 0;
    }

    internal void SrcPic2Local_(string kk, string no, ref string path, int isFromNo = 0, bool withoutKK = false)
    {
        IESRecordset rs = null;
        try
        {
            // Writes the first picture row with this number, with a web thumbnail. With withoutKK,
            // it goes into the folder passed in path and returns without touching path or local
            // rows.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("no", no);
            rs = this.MainTable.GetRs(false, "", "sh,rtfId,r,c", 0, false, true);
            if (rs == null && this.MainTable.ErrNumber != 0)
            {
                this.ThrowError(this.MainTable.ErrInfo);
            }
            if (rs.eof)
            {
                return;
            }

            string localPath = "";
            if (withoutKK)
            {
                localPath = path;
            }
            else
            {
                localPath = DBHelper.GetKKWkDir(m_oConnState, kk);
            }

            bool bIsNull = false;
            string fileType = "", dispName = "", fileName = "";
            this._WriteFileToLocal(rs, ref bIsNull, ref fileType, ref fileName, ref localPath, ref dispName, true, true, true);
            if (withoutKK)
            {
                return;
            }

            // A null blob yields an empty path. Otherwise the local row found by no (isFromNo 0)
            // or by FromNo gets the new path.
            if (bIsNull)
            {
                path = "";
            }
            else
            {
                var t_local = this.m_oSqliteDB.GetLocalTable("case_pic");
                if (this.m_oDba2Local == null)
                {
                    if (string.IsNullOrEmpty(this.m_sLocalDbKey))
                    {
                        this.ThrowError("Error in ESCasePic.DbLocal_: local db key is null");
                    }
                    this.m_oDba2Local = DBHelper.CreateDba2Local(this.m_sLocalDbKey);
                }
                t_local.Connect(this.m_oDba2Local);
                t_local.SetFilter("kk", kk);
                string noFldName = isFromNo == 0 ? "no" : "fromNo";
                t_local.SetFilter(noFldName, no);
                t_local.SetFldValue("path", localPath);
                t_local.UpdateByFilter("path");
                path = localPath;
            }
        }
        catch (Exception ex)
        {
            this.ThrowError("Error in ESCasePic.SrcPic2Local_: " + ex.Message);
        }
        finally
        {
            using (rs) { }
        }
    }

    internal bool BatchInsPicOrLink_(CESType_PicOrLinkInfo[,] arrPl, int picCount, int linkCount)
    {
        // Inserts many pictures and links into the caller's transaction and puts their new numbers
        // into a data table. Any failure is caught and returns false with the error stored.
        try
        {
            string[] picNos = null;
            string[] linkNos = null;
            if (picCount > 0)
            {
                // Numbers are issued in one batch per kind as a comma list, then used in row-major
                // order over the non-empty type-1 or type-2 cells. The counts must cover those
                // cells, or indexing past the end fails.
                picNos = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdPicNo, picCount).Split(',');
            }
            if (linkCount > 0)
            {
                linkNos = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdLinkNo, linkCount).Split(',');
            }
            this.GetNFSInfo();

            int rowCount = arrPl.GetLength(0);
            int colCount = arrPl.GetLength(1);
            ESRtField fld, bindFld;
            MD5 md5 = new MD5CryptoServiceProvider();
            StringBuilder sb;
            MemoryStream ms;
            ZipFile zipFile;
            // The first cell gives the data table name for all rows. Every column's field, plus
            // its bound property fields, becomes a column of a dynamic table with two key columns.
            var info = arrPl[0, 0];
            var tb = new BOTable();
            tb.JoinTrans(this);
            tb.SetTableName(info.tbName);
            for (int j = 0; j < colCount; j++)
            {
                info = arrPl[0, j];
                tb.AddField(info.name, ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
                if (info.rtfs != null && info.rtfs.Count > 0)
                {
                    fld = info.rtfs.ItemById(info.rtfId);
                    if (fld.PropBinds != null && fld.PropBinds.Count > 0)
                    {
                        foreach (ESRtFldPropBind bind in fld.PropBinds)
                        {
                            if (!tb.Flds.ContainsKey(bind.BindRtfName))
                            {
                                bindFld = info.rtfs.ItemById(bind.BindRtfId);
                                tb.AddField(bind.BindRtfName, DBHelper.BaseType2DataType(bindFld.BaseType, bindFld.L, bindFld.D), "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
                            }
                        }
                    }
                }
            }
            tb.AddField("ExcelServerRcId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            tb.AddField("ExcelServerRn", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);

            int picIndex = 0, linkIndex = 0;
            string newNo = "", updFlds = "", oldPicNos = "", oldLinkNos = "";
            int saveInto = 0;
            string sTmp = "", selFlds = "";
            var tbPic = this._DbTable(CESEnum_PicOrLink.ePic, ref sTmp);
            var tbLink = this._DbTable(CESEnum_PicOrLink.eLink, ref sTmp);
            for (int i = 0; i < rowCount; i++)
            {
                info = arrPl[i, 0];
                tb.ClearValuesAndFilter();
                // Each array row is found in the data table by its record id and row number; its
                // current cell numbers are read to be replaced.
                tb.SetFilter("ExcelServerRcId", info.rcId);
                tb.SetFilter("ExcelServerRn", info.r);
                updFlds = "";
                oldPicNos = "";
                oldLinkNos = "";
                tbPic.ClearFilter();
                tbPic.SetFilter("RcId", info.rcId);
                tbLink.ClearFilter();
                tbLink.SetFilter("RcId", info.rcId);
                selFlds = tb.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, true, false, true);
                tb.GetOne(selFlds);
                for (int j = 0; j < colCount; j++)
                {
                    info = arrPl[i, j];
                    if (string.IsNullOrEmpty(info.sourcePath))
                    {
                        continue;
                    }

                    if (info.iType == 1)
                    {
                        newNo = picNos[picIndex];
                        picIndex++;
                        this._InsPic2DB(CESEnum_PicOrLink.ePic, info.rcId, newNo, info.rtId, info.isNew, info.fileType, info.sourcePath, info.rtfId, info.sh, info.r, info.c,
                            ref saveInto, ref sTmp, ref sTmp);
                        // The old number in the cell is collected so its server row can be deleted
                        // after the cell points at the new one.
                        Pubfunc.f_appItemToList(tb.GetFldText(info.name), ref oldPicNos);
                        tb.SetFldValue(info.name, newNo);
                        Pubfunc.f_appItemToList(info.name, ref updFlds);
                    }
                    if (info.iType == 2)
                    {
                        newNo = linkNos[linkIndex];
                        linkIndex++;
                        this._InsPic2DB(CESEnum_PicOrLink.eLink, info.rcId, newNo, info.rtId, info.isNew, info.fileType, info.sourcePath, info.rtfId, info.sh, info.r, info.c,
                            ref saveInto, ref sTmp, ref sTmp, info.display, info.display);
                        Pubfunc.f_appItemToList(tb.GetFldText(info.name), ref oldLinkNos);
                        tb.SetFldValue(info.name, newNo);
                        Pubfunc.f_appItemToList(info.name, ref updFlds);
                    }

                    if (info.rtfs != null && info.rtfs.Count > 0)
                    {
                        fld = info.rtfs.ItemById(info.rtfId);
                        if (fld.PropBinds != null && fld.PropBinds.Count > 0)
                        {
                            foreach (ESRtFldPropBind bind in fld.PropBinds)
                            {
                                Pubfunc.f_appItemToList(bind.BindRtfName, ref updFlds);
                                switch (bind.Type)
                                {
                                    case FldPropType.Base64:
                                        // Bound property fields receive values derived from the
                                        // source file: Base64 text, extension, byte length, base
                                        // name, MD5 or last write time.
                                        tb.SetFldValue(bind.BindRtfName, Pubfunc.File2Base64(info.sourcePath));
                                        break;
                                    case FldPropType.FileExt:
                                        tb.SetFldValue(bind.BindRtfName, Pubfunc.GetFileExtend(info.sourcePath, true));
                                        break;
                                    case FldPropType.FileLength:
                                        tb.SetFldValue(bind.BindRtfName, new FileInfo(info.sourcePath).Length);
                                        break;
                                    case FldPropType.FileName:
                                        if (fld.BaseType == CESEnum_BaseType.esBaseTypeLink)
                                        {
                                            tb.SetFldValue(bind.BindRtfName, Path.GetFileNameWithoutExtension(info.fileName));
                                        }
                                        else
                                        {
                                            tb.SetFldValue(bind.BindRtfName, Path.GetFileNameWithoutExtension(info.sourcePath));
                                        }
                                        break;
                                    case FldPropType.MD5:
                                        // For a multi-file link, the MD5 is taken over all file
                                        // entries' uncompressed bytes, concatenated in zip order.
                                        // It is written as 32 lowercase hex digits.
                                        if (fld.BaseType == CESEnum_BaseType.esBaseTypeLink && fld.SpecialBaseType == CESEnum_SpecialBaseType.files)
                                        {
                                            zipFile = new ZipFile(info.sourcePath);
                                            ms = new MemoryStream();
                                            sb = new StringBuilder();
                                            foreach (ZipEntry ze in zipFile)
                                            {
                                                if (ze.IsFile)
                                                {
                                                    GetEntry(ref ms, zipFile, ze);
                                                }
                                            }
                                            zipFile.Close();
                                            ms.Position = 0;
                                            byte[] hash = md5.ComputeHash(ms);
                                            ms.Close();
                                            foreach (byte bt in hash)
                                            {
                                                sb.Append(bt.ToString("x2"));
                                            }
                                            tb.SetFldValue(bind.BindRtfName, sb.ToString());
                                        }
                                        else
                                        {
                                            tb.SetFldValue(bind.BindRtfName, Pubfunc.MD5_File(info.sourcePath, false));
                                        }
                                        break;
                                    case FldPropType.UpdateTime:
                                        tb.SetFldValue(bind.BindRtfName, new FileInfo(info.sourcePath).LastWriteTime);
                                        break;
                                }
                            }
                        }
                    }
                }

                // Only the columns collected in updFlds are written for this row.
                if (!tb.UpdateByFilter(updFlds))
                {
                    this.ThrowError(tb.ErrInfo);
                }
                // Server rows of replaced numbers are deleted so the record keeps only the new
                // files.
                if (!string.IsNullOrEmpty(oldPicNos))
                {
                    tbPic.SetFilterIn("PicNo", oldPicNos);
                    if (!tbPic.Delete(true, 0))
                    {
                        this.ThrowError(tbPic.ErrInfo);
                    }
                }
                if (!string.IsNullOrEmpty(oldLinkNos))
                {
                    tbLink.SetFilterIn("LinkNo", oldLinkNos);
                    if (!tbLink.Delete(true, 0))
                    {
                        this.ThrowError(tbLink.ErrInfo);
                    }
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESCasePic.BatchInsPicOrLink: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    public bool BatchInsPicOrLink(Dictionary<string, List<CESType_PicOrLinkInfoByBase64>> plInfo, string rtId, ESRtTables rtts)
    {
        bool b = false;
        // A random subfolder of the working folder holds the decoded files. It is deleted in full
        // when the method ends.
        string tmpDir = DBHelper.GetKKWkDir(st, "") + Path.DirectorySeparatorChar + Pubfunc.RandomNumberStr(10);
        try
        {
            // Runs in its own transaction: it commits on success, and rolls back and returns false
            // on any error.
            this.BeginTrans(ref b);
            this.ClearErr();
            this.ClearValuesAndFilter();
            this.GetNFSInfo();

            ESRtTable rtt;
            ESRtField fld, bindFld;
            MD5 md5 = new MD5CryptoServiceProvider();
            StringBuilder sb;
            MemoryStream ms;
            ZipFile zipFile;
            BOTable tb;
            List<CESType_PicOrLinkInfoByBase64> infos;
            string sTmp = "";
            int saveInto = 0;
            string updFlds = "";
            var tbPic = this._DbTable(CESEnum_PicOrLink.ePic, ref sTmp);
            var tbLink = this._DbTable(CESEnum_PicOrLink.eLink, ref sTmp);
            string selFlds = "";
            string filePath, fileName, fileExt, zipName, rcId;
            int r, c, rn, cn, fileCount;
            foreach (var tbName in plInfo.Keys)
            {
                tb = new BOTable();
                tb.JoinTrans(this);
                tb.SetTableName(tbName);
                infos = plInfo[tbName];
                rtt = rtts.Item(tbName);
                foreach (var info in infos)
                {
                    // One dynamic table per data table, with a string column for every listed
                    // field, bound property columns, and key columns for record id, row and
                    // column.
                    tb.AddField(info.rtfName, ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
                    fld = rtt.Fields.ItemById(info.rtfId);
                    if (fld.PropBinds != null && fld.PropBinds.Count > 0)
                    {
                        foreach (ESRtFldPropBind bind in fld.PropBinds)
                        {
                            if (!tb.Flds.ContainsKey(bind.BindRtfName))
                            {
                                bindFld = rtt.Fields.ItemById(bind.BindRtfId);
                                tb.AddField(bind.BindRtfName, DBHelper.BaseType2DataType(bindFld.BaseType, bindFld.L, bindFld.D), "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
                            }
                        }
                    }
                }
                tb.AddField("ExcelServerRcId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
                tb.AddField("ExcelServerRn", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
                tb.AddField("ExcelServerCn", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);

                foreach (var info in infos)
                {
                    fileName = info.fileName;
                    filePath = tmpDir + Path.DirectorySeparatorChar + fileName;
                    // Payloads that fail to decode are skipped.
                    if (!Pubfunc.Base642File(info.base64, filePath))
                    {
                        continue;
                    }

                    fileExt = Pubfunc.GetFileExtend(filePath, true);
                    // A multi-file zip is renamed to its entry names and count. For example,
                    // entries a.txt and b.txt give "a.txt,b.txt(2).zip". If that name already
                    // exists, the move is skipped and the existing file is used.
                    if (info.isMulti && fileExt.ToLower() == ".zip")
                    {
                        var zip = new ZipFile(filePath);
                        zipName = "";
                        fileCount = 0;
                        foreach (ZipEntry ze in zip)
                        {
                            if (ze.IsFile)
                            {
                                Pubfunc.f_appItemToList(ze.Name, ref zipName);
                                fileCount++;
                            }
                        }
                        zip.Close();
                        if (fileCount > 0)
                        {
                            fileName = string.Format("{0}({1}).zip", zipName, fileCount);
                            zipName = string.Format("{0}{3}{1}({2}).zip", Path.GetDirectoryName(filePath), zipName, fileCount, Path.DirectorySeparatorChar);
                            if (zipName != filePath)
                            {
                                if (!File.Exists(zipName))
                                {
                                    File.Move(filePath, zipName);
                                }
                                filePath = zipName;
                            }
                        }
                    }

                    tb.ClearValuesAndFilter();
                    // The data row is found by the cell already holding this number; the number
                    // here is given, not issued.
                    tb.SetFilter(info.rtfName, info.no);
                    tbPic.ClearFilter();
                    tbPic.SetFilter("PicNo", info.no);
                    tbLink.ClearFilter();
                    tbLink.SetFilter("LinkNo", info.no);
                    updFlds = "";
                    selFlds = tb.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, true, false, true);
                    tb.GetOne(selFlds);
                    fld = rtt.Fields.ItemById(info.rtfId);
                    rcId = tb.GetFldValue<string>("ExcelServerRcId");
                    rn = tb.GetFldValue<int>("ExcelServerRn");
                    cn = tb.GetFldValue<int>("ExcelServerCn");
                    // Cell position derives from the field's first row and column. For example, Rf
                    // 10 with rn 3 gives row 12, and rn 0 gives row 10.
                    if (rn == 0)
                    {
                        r = fld.Rf;
                    }
                    else
                    {
                        r = fld.Rf + rn - 1;
                    }
                    if (cn == 0)
                    {
                        c = fld.Cf;
                    }
                    else
                    {
                        c = fld.Cf + cn - 1;
                    }

                    if (info.iType == 1)
                    {
                        // Inserted with IsNew 0 under the located record.
                        this._InsPic2DB(CESEnum_PicOrLink.ePic, rcId, info.no, rtId, 0, fileExt, filePath, info.rtfId, info.sh, r, c,
                            ref saveInto, ref sTmp, ref sTmp);
                    }
                    else if (info.iType == 2)
                    {
                        this._InsPic2DB(CESEnum_PicOrLink.eLink, rcId, info.no, rtId, 0, fileExt, filePath, info.rtfId, info.sh, r, c,
                            ref saveInto, ref sTmp, ref sTmp, fileName, fileName);
                    }

                    if (fld.PropBinds != null && fld.PropBinds.Count > 0)
                    {
                        foreach (ESRtFldPropBind bind in fld.PropBinds)
                        {
                            Pubfunc.f_appItemToList(bind.BindRtfName, ref updFlds);
                            switch (bind.Type)
                            {
                                case FldPropType.Base64:
                                    tb.SetFldValue(bind.BindRtfName, info.base64);
                                    break;
                                case FldPropType.FileExt:
                                    tb.SetFldValue(bind.BindRtfName, fileExt);
                                    break;
                                case FldPropType.FileLength:
                                    tb.SetFldValue(bind.BindRtfName, new FileInfo(filePath).Length);
                                    break;
                                case FldPropType.FileName:
                                    if (fld.BaseType == CESEnum_BaseType.esBaseTypeLink)
                                    {
                                        tb.SetFldValue(bind.BindRtfName, Path.GetFileNameWithoutExtension(fileName));
                                    }
                                    else
                                    {
                                        // For pictures the FileName property stores the number,
                                        // not a file name.
                                        tb.SetFldValue(bind.BindRtfName, info.no);
                                    }
                                    break;
                                case FldPropType.MD5:
                                    if (fld.BaseType == CESEnum_BaseType.esBaseTypeLink && fld.SpecialBaseType == CESEnum_SpecialBaseType.files)
                                    {
                                        zipFile = new ZipFile(filePath);
                                        ms = new MemoryStream();
                                        sb = new StringBuilder();
                                        foreach (ZipEntry ze in zipFile)
                                        {
                                            if (ze.IsFile)
                                            {
                                                GetEntry(ref ms, zipFile, ze);
                                            }
                                        }
                                        zipFile.Close();
                                        ms.Position = 0;
                                        byte[] hash = md5.ComputeHash(ms);
                                        ms.Close();
                                        foreach (byte bt in hash)
                                        {
                                            sb.Append(bt.ToString("x2"));
                                        }
                                        tb.SetFldValue(bind.BindRtfName, sb.ToString());
                                    }
                                    else
                                    {
                                        tb.SetFldValue(bind.BindRtfName, Pubfunc.MD5_File(filePath, false));
                                    }
                                    break;
                                case FldPropType.UpdateTime:
                                    tb.SetFldValue(bind.BindRtfName, new FileInfo(filePath).LastWriteTime);
                                    break;
                            }
                        }
                    }

                    // A row is updated only when some bound property was set.
                    if (!string.IsNullOrEmpty(updFlds) && !tb.UpdateByFilter(updFlds))
                    {
                        this.ThrowError(tb.ErrInfo);
                    }
                }
            }

            return this.CommitTrans(ref b);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESCasePic.BatchInsPicOrLink: " + ex.Message, CESEnum_ErrType.Customed);
            this.RollbackTrans(ref b);
            return false;
        }
        finally
        {
            this.EndTrans(b);
            if (Directory.Exists(tmpDir))
            {
                Directory.Delete(tmpDir, true);
            }
        }
    }

    public static void GetEntry(ref MemoryStream ms, ZipFile zipFile, ZipEntry ze)
    {
        // Appends one zip entry's uncompressed bytes to ms in chunks. The caller resets Position
        // before hashing.
        byte[] buffer = new byte[12040];
        Stream stream = zipFile.GetInputStream(ze);
        int len = 0;
        while ((len = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            ms.Write(buffer, 0, len);
        }
        stream.Close();
    }

    internal bool SaveAddPropPics(List<CESType_PicOrLinkInfo> infos)
    {
        // Adds pictures for property fields. Each record is swept once by _DelPic before its first
        // insert, so rows added here survive the sweep.
        if (infos.Count == 0)
        {
            return true;
        }

        int saveInto = 0;
        string relaFolder = "", phyFileName = "";
        var delRcIds = new List<string>();
        foreach (var info in infos)
        {
            if (!delRcIds.Contains(info.rcId))
            {
                delRcIds.Add(info.rcId);
                this._DelPic(CESEnum_PicOrLink.ePic, info.rcId);
            }
            if (File.Exists(info.sourcePath))
            {
                // Missing source files are skipped. The empty template id makes the store used
                // exactly when a default folder is already loaded.
                this._InsPic2DB(CESEnum_PicOrLink.ePic, info.rcId, info.no, "", info.isNew, info.fileType, info.sourcePath, info.rtfId, info.sh, info.r, info.c,
                    ref saveInto, ref relaFolder, ref phyFileName, "", info.fileName, false, "", info.useFor);
            }
        }

        return true;
    }

    public string GetPicFile(string picNo)
    {
        // Writes the picture's original into the main table's source folder as No + FileType and
        // returns that path, or "" when no row exists.
        string fileSpec = "";
        string fileName;
        string sql = "select Img,FileType,SaveInto,FolderPath,RelaFolder,PhyFileName,Ip,Port,WinUser,WinUserPwd";
        sql += " from " + this.MainTable.ViewName;
        sql += " where PicNo=?";
        var cpar = new cESParams();
        DBHelper.SetCol(ref cpar, "PicNo", picNo, ESDataTypes.String);
        IESRecordset rs = this.m_oDba.ExecQuery(sql, cpar);
        using (rs)
        {
            if (rs.eof)
            {
                return "";
            }

            fileName = picNo + rs.get_fieldsText("FileType", "");
            fileSpec = Pubfunc.FileSpec(this.MainTable.SourceFilePath, fileName);
            // A blob is written directly; a store-held file is downloaded into the same folder
            // under the same name.
            if (rs.get_fieldsInt("SaveInto", 0) == 0)
            {
                bool bIsNull = false;
                rs.ReadBlobToFile("Img", fileSpec, ref bIsNull);
            }
            else
            {
                _GetNFSCmd();
                var remotePath = PathCombine(rs, "FolderPath", "RelaFolder", "PhyFileName");
                int prog = 0;
                if (!m_oNFSCmd.Download(rs.get_fieldsText("Ip", ""), rs.get_fieldsInt("Port", 0),
                        rs.get_fieldsText("WinUser", ""), rs.get_fieldsText("WinUserPwd", ""), remotePath,
                        this.MainTable.SourceFilePath, fileName, false, ref prog))
                {
                    throw new ESProgException(43702, m_oNFSCmd.ErrDesc);
                }
            }
        }

        return fileSpec;
    }

    public void UpdateFile(string rcId, string no, int iSaveInto, bool isPic, string filePath)
    {
        try
        {
            // A missing or empty file path returns without change.
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            if (!File.Exists(filePath))
            {
                return;
            }

            var t = isPic ? this.MainTable : this.SubTable("ES_CaseLink");
            t.ClearValuesAndFilter();
            if (iSaveInto == 1)
            {
                // RcId is set as a value, not a filter, so the lookup is by number only. The new
                // file is uploaded over the row's existing store path.
                t.SetFldValue("RcId", rcId, rcId);
                if (isPic)
                {
                    t.SetFilter("PicNo", no);
                }
                else
                {
                    t.SetFilter("LinkNo", no);
                }
                if (!t.GetOne())
                {
                    this.ThrowError(t.ErrInfo);
                }
                if (t.RecordNum == 0)
                {
                    return;
                }
                this.GetNFSInfo();
                this._GetNFSCmd();

                var relaFolder = t.GetFldText("RelaFolder");
                var fileName = t.GetFldText("PhyFileName");
                var tempFolderPath = t.GetFldText("FolderPath");
                var tempPath = Extensions.PathCombine(tempFolderPath, relaFolder, fileName);

                int prog = 0;

                if (!this.m_oNFSCmd.Upload(t.GetFldText("Ip"), t.GetFldValue<int>("Port"), t.GetFldText("WinUser"), t.GetFldText("WinUserPwd"),
                        filePath, tempPath, false, ref prog))
                {
                    this.ThrowError("(" + this.m_oNFSCmd.ErrNumber.ToString() + ")" + this.m_oNFSCmd.ErrDesc);
                }
            }
            else
            {
                // For a blob, key values are set and only the blob column is updated.
                t.SetFldValue("RcId", rcId, rcId);
                if(isPic)
                {
                    t.SetFldValue("PicNo", no, no);
                }
                else
                {
                    t.SetFldValue("LinkNo", no, no);
                }
                string fldName = isPic ? "Img" : "Data";
                t.SetFldBlob(fldName, filePath);
                if (!t.Update2DB(-1, "", fldName))
                {
                    this.ThrowError(t.ErrInfo);
                }
            }
        }
        catch (Exception e)
        {
            throw e;
        }
    }
    /// <summary>
    /// 把图片记录转为链接记录，返回新的链接编号
    /// </summary>
    /// <param name="no"></param>
    /// <returns></returns>
    internal string ChangePic2Link(string no)
    {
        // Turns one picture into a link under a new link number in a single two-statement batch:
        // insert the link copied from the picture, then delete the picture. Display and fileName
        // become the number joined with the type (|| or + depending on the database), for example
        // P5 and .png give "P5.png".
        var linkNo = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdLinkNo);
        string sql = string.Format(
                   "insert into ES_CaseLink(RcId ,LinkNo ,data ,fileType ,RtfId ,sh ,r ,c ,isNew ,display ,fileName ,"
                 + "rng ,SaveInto ,NFSFolderId ,NFSFolder ,RelaFolder ,PhyFileName) "
                 + " SELECT RcId ,'{1}' ,img ,fileType ,RtfId ,sh ,r ,c ,isNew ,'{0}' {2} fileType ,'{0}' {2} fileType ,rng ,SaveInto ,NFSFolderId ,NFSFolder ,RelaFolder "
                 + ",PhyFileName" + "     FROM ES_CasePic where PicNo = '{0}';" + "delete from ES_CasePic where PicNo = '{0}';",
                 (no ?? "").Replace("'", "''"), linkNo, m_oDba.DBMSType != DBMSTypes.Access ? "||" : "+");
        dba.ExecSql(ref sql, null);

        return linkNo;
    }

    /// <summary>
    /// 根据kk和rtfId取本地的图片和链接路径，没有路径的先下载到本地
    /// </summary>
    /// <param name="kk"></param>
    /// <param name="rtfId"></param>
    /// <returns>key是"sh-r-c"，value是本地路径</returns>
    public Dictionary<string, string> GetLocalFileInfo(string kk, int rtfId)
    {
        // Returns "sh-r-c" to local path for a field's pictures, then links, in one dictionary.
        // For example, sheet 1, row 4, column 2 gives "1-4-2". Two rows with the same key,
        // including a picture and a link, make Dictionary.Add throw.
        Dictionary<string, string> rsts = new Dictionary<string, string>();
        BOTable t_local = this.m_oSqliteDB.GetLocalTable("case_pic");
        t_local.Connect(this.m_oDba2Local);
        t_local.ClearValuesAndFilter();
        t_local.SetFilter("kk", kk);
        t_local.SetFilter("rtfId", rtfId);
        if (!t_local.GetList(true, "path,no,sh,r,c"))
        {
            this.ThrowError(t_local.ErrInfo);
        }

        string path = "", localNos = "";
        if (t_local.RecordNum > 0)
        {
            string key = "";
            for (int i = 0; i < t_local.RecordNum; i++)
            {
                key = string.Format("{0}-{1}-{2}", t_local.GetFldText("sh", i),
                    t_local.GetFldText("r", i), t_local.GetFldText("c", i));

                path = t_local.GetFldText("path", i);
                // A row without a path temporarily holds its number as the value. After the
                // download below, the first entry with that value is replaced by the downloaded
                // path.
                if (string.IsNullOrEmpty(path))//没有路径就去加载，加载后修改相应的键值
                {
                    Pubfunc.f_appItemToList(t_local.GetFldText("no", i), ref localNos);
                    rsts.Add(key, t_local.GetFldText("no", i));
                }
                else
                {
                    rsts.Add(key, path);
                }
            }

            if (!string.IsNullOrEmpty(localNos))
            {
                // Pictures are downloaded without thumbnails into the kk working folder.
                var vDicPath = this.GetPicsToLocal(localNos, DBHelper.GetKKWkDir(m_oConnState, kk), false);

                //替换no
                var vs = vDicPath.Keys.GetEnumerator();
                while (vs.MoveNext())
                {
                    var vKey = vs.Current;
                    if (rsts.ContainsValue(vKey))
                    {
                        rsts[rsts.FirstOrDefault(o => o.Value == vKey).Key] = vDicPath[vKey];
                    }
                }
            }
        }

        t_local = this.m_oSqliteDB.GetLocalTable("case_link");
        t_local.Connect(this.m_oDba2Local);
        t_local.ClearValuesAndFilter();
        t_local.SetFilter("kk", kk);
        t_local.SetFilter("rtfId", rtfId);
        if (!t_local.GetList(true, "path,no,sh,r,c"))
        {
            this.ThrowError(t_local.ErrInfo);
        }
        localNos = "";
        if (t_local.RecordNum > 0)
        {
            string key = "";
            for (int i = 0; i < t_local.RecordNum; i++)
            {
                key = string.Format("{0}-{1}-{2}", t_local.GetFldText("sh", i),
                    t_local.GetFldText("r", i), t_local.GetFldText("c", i));

                path = t_local.GetFldText("path", i);
                if (string.IsNullOrEmpty(path))//没有路径就去加载，加载后修改相应的键值
                {
                    Pubfunc.f_appItemToList(t_local.GetFldText("no", i), ref localNos);
                    rsts.Add(key, t_local.GetFldText("no", i));
                }
                else
                {
                    rsts.Add(key, path);
                }
            }

            if (!string.IsNullOrEmpty(localNos))
            {
                // Links are downloaded the same way. URL links return their address text as the
                // path.
                var vDicPath = this.GetLinksToLocal(localNos, DBHelper.GetKKWkDir(m_oConnState, kk));

                //替换no
                var vs = vDicPath.Keys.GetEnumerator();
                while (vs.MoveNext())
                {
                    var vKey = vs.Current;
                    if (rsts.ContainsValue(vKey))
                    {
                        rsts[rsts.FirstOrDefault(o => o.Value == vKey).Key] = vDicPath[vKey];
                    }
                }
            }
        }

        return rsts;
    }
    private string PathCombine(IESRecordset rs, string rootField, params string[] fields)
    {
        // Joins the root field's text with the listed fields' texts, treating missing values as
        // "". For example, FolderPath D:\nfs, RelaFolder SALES_7\..., and PhyFileName P_R1_P5.png
        // combine into one store path.
        return Extensions.PathCombine(rs.get_fieldsText(rootField, ""),
                        fields.Select(t => rs.get_fieldsText(t, "")).ToArray());
    }
}
