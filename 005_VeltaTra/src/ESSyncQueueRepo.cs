/*
 * Keeps a queue table of pending sync operations and moves them between servers as XML files. On
 * export, GetList loads the WaitExport rows ordered by SubServerId and QueueId, and ExportDataTab
 * groups them by sub-server. It builds one XML document per group through the MakeXml_* helpers,
 * uploads it and its picture/link folder through m_oNFSCmd, and then ToBak moves the rows into
 * ES_SyncQueue_bak. On import, ReadSyncDataFile downloads the matching files and passes each Rec
 * element to Rec2DB, which writes table rows and queues a WaitImport row. ImportDataTab later
 * replays those rows through cESM and backs up the ids it handled. Both paths overwrite the shared
 * m_oXml and m_oRoot fields, and the helper repos are attached to this object by JoinTrans.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

/// <summary>
/// Maps the ES_SyncQueue table as the main table and ES_SyncQueue_bak as a sub table of the base
/// BOSet, and reaches the database both through BOSet members and through dba.
/// </summary>
public class ESSyncQueueRepo : BOSet
{
    /// <summary>
    /// Set only by _GetNFSCmd, so it stays null until ExportDataTab or ReadSyncDataFile has called
    /// that method.
    /// </summary>
    private GaldeNix.NFS_Cmd m_oNFSCmd;
    /// <summary>
    /// Root element of the document currently being built or read: the constructor creates it
    /// detached, InitXml attaches a fresh one, and ReadSyncDataFile repoints it at the Root of a
    /// loaded file.
    /// </summary>
    private XmlElement m_oRoot;
    /// <summary>
    /// Single document shared by the export builder, the directory listing and the loaded import
    /// file, so each of those steps replaces what the previous one left in it.
    /// </summary>
    private XmlDocument m_oXml = new XmlDocument();
    private ESRtTableRepo m_oRtTableRepo = new ESRtTableRepo();
    /// <summary>
    /// Cache of table definitions keyed by RtId, filled by _GetRtts; entries are only added, so
    /// definitions read once are reused for the whole life of this object.
    /// </summary>
    private Dictionary<string, ESRtTables> m_hRtts = new Dictionary<string, ESRtTables>();
    /// <summary>
    /// Fetches picture and link files into the local PicLink folder during export, and stores
    /// downloaded files through UpdateFile during import.
    /// </summary>
    private ESCasePic m_oCasePic = new ESCasePic();
    private cRepCaseRepo m_oRepCaseRepo = new cRepCaseRepo();
    /// <summary>
    /// Init_ must run first so the field layout exists before any row is read or written; the root
    /// created here is not attached, and export calls InitXml before it builds anything.
    /// </summary>
    public ESSyncQueueRepo()
    {
        Init_();
        m_oRoot = m_oXml.CreateElement("Root");
    }
    /// <summary>
    /// After the base connection is made, each helper repo is joined to this object so their work
    /// goes through the same JoinTrans link that this class relies on.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
        m_oRtTableRepo.JoinTrans(this);
        m_oCasePic.JoinTrans(this);
        m_oRepCaseRepo.JoinTrans(this);
    }
    /// <summary>
    /// Declared with new, so it hides the base member instead of overriding it: a call made through
    /// a BaseDBOperator-typed reference runs only the base version and does not re-join the helper
    /// repos.
    /// </summary>
    public new void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        m_oRtTableRepo.JoinTrans(this);
        m_oCasePic.JoinTrans(this);
        m_oRepCaseRepo.JoinTrans(this);
    }
    /// <summary>
    /// Asks NFSCmd to prepare its command object for the current connection state, then caches the
    /// static g_oNFSCmd it exposes; callers must run this before touching m_oNFSCmd.
    /// </summary>
    private void _GetNFSCmd()
    {
        NFSCmd.GetNFSCmd(m_oConnState);
        m_oNFSCmd = NFSCmd.g_oNFSCmd;
    }
    #region Init of BO
    /// <summary>
    /// Declares the 13 queue columns on the main table, and the same 13 names and types, in the
    /// same order, on the backup sub table; the insert…select statements in ToBak depend on that
    /// column list matching.
    /// </summary>
    protected override void Init_()
    {
        this.SetMainTable("ES_SyncQueue", "", "", "", "", "");
        this.AddFldInMain("QueueId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        this.AddFldInMain("SubServerId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        this.AddFldInMain("Type", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        this.AddFldInMain("Op", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        this.AddFldInMain("DB", ESDataTypes.esNVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        this.AddFldInMain("RtId", ESDataTypes.esNVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        this.AddFldInMain("RcId", ESDataTypes.esNVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        this.AddFldInMain("WiId", ESDataTypes.esNVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        this.AddFldInMain("WftId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        this.AddFldInMain("BackData", ESDataTypes.esNVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        this.AddFldInMain("NextWfts", ESDataTypes.esNVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        this.AddFldInMain("UndoNext", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        this.AddFldInMain("CreateBySubServerNo", ESDataTypes.esNVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        #region ES_SyncQueue_bak
        // Registers the backup table as a one-to-many sub table so that its fields can be declared
        // below with AddFldInSub.
        AddSubTable("ES_SyncQueue_bak", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_SyncQueue_bak", "QueueId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        this.AddFldInSub("ES_SyncQueue_bak", "SubServerId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        this.AddFldInSub("ES_SyncQueue_bak", "Type", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        this.AddFldInSub("ES_SyncQueue_bak", "Op", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        this.AddFldInSub("ES_SyncQueue_bak", "DB", ESDataTypes.esNVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        this.AddFldInSub("ES_SyncQueue_bak", "RtId", ESDataTypes.esNVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        this.AddFldInSub("ES_SyncQueue_bak", "RcId", ESDataTypes.esNVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        this.AddFldInSub("ES_SyncQueue_bak", "WiId", ESDataTypes.esNVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        this.AddFldInSub("ES_SyncQueue_bak", "WftId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        this.AddFldInSub("ES_SyncQueue_bak", "BackData", ESDataTypes.esNVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        this.AddFldInSub("ES_SyncQueue_bak", "NextWfts", ESDataTypes.esNVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        this.AddFldInSub("ES_SyncQueue_bak", "UndoNext", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        this.AddFldInSub("ES_SyncQueue_bak", "CreateBySubServerNo", ESDataTypes.esNVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        #endregion
    }
    /// <summary>
    /// Left empty: rows are mapped explicitly by _GetBO and _SetBO, which take a row index.
    /// </summary>
    protected override void GetBO_()
    {
    }
    protected override void SetBO_()
    {
    }
    /// <summary>
    /// Copies row index of MainTable into x; Type and Op are cast to their enums, and UndoNext is
    /// true only when the stored int is exactly 1, so any other value, 2 included, reads as false.
    /// </summary>
    private void _GetBO(ref ESSyncQueue x, int index = 0)
    {
        x.QueueId = MainTable.GetFldValue<int>("QueueId", index, false);
        x.SubServerId = MainTable.GetFldValue<int>("SubServerId", index, false);
        x.Type = MainTable.GetFldValue<CESEnum_SyncQueueType>("Type", index, false);
        x.Op = MainTable.GetFldValue<CESEnum_SyncQueueOp>("Op", index, false);
        x.DB = MainTable.GetFldValue<string>("DB", index, false);
        x.RtId = MainTable.GetFldValue<string>("RtId", index, false);
        x.RcId = MainTable.GetFldValue<string>("RcId", index, false);
        x.WiId = MainTable.GetFldValue<string>("WiId", index, false);
        x.WftId = MainTable.GetFldValue<int>("WftId", index, false);
        x.BackData = MainTable.GetFldValue<string>("BackData", index, false);
        x.NextWfts = MainTable.GetFldValue<string>("NextWfts", index, false);
        x.UndoNext = MainTable.GetFldValue<int>("UndoNext", index, false) == 1;
        x.CreateBySubServerNo = MainTable.GetFldValue<string>("CreateBySubServerNo", index, false);
    }
    /// <summary>
    /// Writes x into row index of MainTable, the reverse of _GetBO; enums go in as ints and
    /// UndoNext as 1 or 0, and QueueId uses a different SetFldValue overload that is passed the id
    /// twice.
    /// </summary>
    private void _SetBO(ESSyncQueue x, int index = 0)
    {
        this.MainTable.SetFldValue("QueueId", x.QueueId, x.QueueId, index, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("SubServerId", x.SubServerId, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("Type", (int)x.Type, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("Op", (int)x.Op, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("DB", x.DB, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("RtId", x.RtId, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("RcId", x.RcId, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("WiId", x.WiId, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("WftId", x.WftId, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("BackData", x.BackData, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("NextWfts", x.NextWfts, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("UndoNext", x.UndoNext ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("CreateBySubServerNo", x.CreateBySubServerNo, index, false, null, Enum_FldValueState.normal, true, false, true);
    }
    /// <summary>
    /// Copies every queue row for one DB and Type into the backup table, deletes those rows, then
    /// commits dba. The first failing step sets the error and returns false, and the commit is
    /// reached only after both statements succeed.
    /// </summary>
    public bool ToBak(string db, CESEnum_SyncQueueType type)
    {
        try
        {
            string sql = "insert into ES_SyncQueue_bak";
            sql += "(QueueId,SubServerId,Type,Op,DB,RtId,RcId,WiId,WftId,BackData,NextWfts,UndoNext,CreateBySubServerNo)";
            sql += " select";
            sql += " QueueId,SubServerId,Type,Op,DB,RtId,RcId,WiId,WftId,BackData,NextWfts,UndoNext,CreateBySubServerNo";
            sql += " From ES_SyncQueue";
            // Positional parameters: index 0 binds DB and index 1 binds Type, and the delete below
            // reuses this same set so it matches the rows just copied.
            sql += " where DB=? and Type=?";
            cESParams prams = new cESParams();
            prams.SetText(0, "DB", db);
            prams.SetInt(1, "Type", (int)type);
            if (!dba.ExecSql(ref sql, prams))
            {
                SetErr(dba.errDescription, dba.errNumber);
                return false;
            }
            sql = "delete from ES_SyncQueue where DB=? and Type=?";
            if (!dba.ExecSql(ref sql, prams))
            {
                SetErr(dba.errDescription, dba.errNumber);
                return false;
            }
            // Nothing in this method begins a transaction; the commit closes whatever dba
            // currently has open, including work done before ToBak was called.
            bool ok = dba.CommitTrans();
            if (!ok)
            {
                SetErr(dba.errDescription, dba.errNumber);
            }
            return ok;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
    }
    /// <summary>
    /// Moves the queue rows named in a comma-separated id list to the backup table, then deletes
    /// them and commits. An empty or null list returns true without touching the database.
    /// </summary>
    private bool ToBak(string ids)
    {
        if (string.IsNullOrEmpty(ids))
        {
            return true;
        }
        try
        {
            string sql = "insert into ES_SyncQueue_bak";
            sql += "(QueueId,SubServerId,Type,Op,DB,RtId,RcId,WiId,WftId,BackData,NextWfts,UndoNext,CreateBySubServerNo)";
            sql += " select";
            sql += " QueueId,SubServerId,Type,Op,DB,RtId,RcId,WiId,WftId,BackData,NextWfts,UndoNext,CreateBySubServerNo";
            sql += " From ES_SyncQueue";
            sql += " where {0}";
            string where = "";
            // The ids are put into the SQL text as they stand. For example, "5,9" builds
            // "QueueId=5 or QueueId=9", and the same condition is then used by both the insert and
            // the delete.
            string[] artIds = ids.Split(',');
            for (int i = 0; i < artIds.Length; i++)
            {
                Pubfunc.f_appItemToList("QueueId=" + artIds[i], ref where, " or ");
            }
            sql = string.Format(sql, where);
            if (!dba.ExecSql(ref sql))
            {
                SetErr(dba.errDescription, dba.errNumber);
                return false;
            }
            sql = "delete from ES_SyncQueue where {0}";
            sql = string.Format(sql, where);
            if (!dba.ExecSql(ref sql))
            {
                SetErr(dba.errDescription, dba.errNumber);
                return false;
            }
            bool ok = dba.CommitTrans();
            if (!ok)
            {
                SetErr(dba.errDescription, dba.errNumber);
            }
            return ok;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
    }
    #endregion
    /// <summary>
    /// Deletes every queue row of one Type through the base Delete, inside a transaction. bDefTrans
    /// is passed by reference to BeginTrans and then to CommitTrans and EndTrans, so all three see
    /// the same flag.
    /// </summary>
    public bool Delete(CESEnum_SyncQueueType type)
    {
        bool bDefTrans = false;
        try
        {
            ClearFilter();
            MainTable.SetFilter("Type", (int)type, "=", null, false);
            BeginTrans(ref bDefTrans);
            if (!Delete(true, true, true))
            {
                // The base Delete failed, so its error is copied from MainTable before returning;
                // the finally block still runs EndTrans.
                SetErr(MainTable.ErrInfo);
                return false;
            }
            if (!CommitTrans(ref bDefTrans))
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions are not rethrown: they become a customised error and a false result.
            SetErr("Error in ESSyncQueueRepo.Delete:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            // Runs on success, on failure and on exception alike, with the flag that BeginTrans
            // set.
            EndTrans(bDefTrans);
        }
    }
    /// <summary>
    /// Loads all queue rows of one Type into a new list keyed by the QueueId string. It returns
    /// null on failure and an empty list when no rows match.
    /// </summary>
    public ESSyncQueues GetList(CESEnum_SyncQueueType type)
    {
        try
        {
            // Clears the values as well as the filter, so rows loaded by an earlier call cannot
            // mix into RecordNum.
            ClearValuesAndFilter();
            MainTable.SetFilter("Type", (int)type, "=", null, false);
            // Sorting by SubServerId and then QueueId keeps each sub-server's rows together and in
            // queue order, which is what the grouping in ExportDataTab and the replay order in
            // ImportDataTab rely on.
            if (!MainTable.GetList(true, "", "SubServerId,QueueId", false, 0, false))
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            ESSyncQueues l = new ESSyncQueues();
            ESSyncQueue q;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                q = new ESSyncQueue();
                _GetBO(ref q, i);
                l.Add(q.QueueId.ToString(), q, q.QueueId);
            }
            return l;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncQueueRepo.GetList:" + ex.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }
    /// <summary>
    /// Reserves one block of consecutive ids and assigns them in list order, overwriting any
    /// QueueId the items already had. For example, three items with GetSysId returning 100 get ids
    /// 100, 101 and 102 in rows 0, 1 and 2. An empty list reserves nothing, but the base Add still
    /// runs.
    /// </summary>
    public void Add(ESSyncQueues l)
    {
        int index = 0;
        int lnum = l.Count;
        int bid = 0;
        if (lnum > 0)
        {
            bid = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdQueueId, lnum);
            foreach (ESSyncQueue q in l)
            {
                q.QueueId = bid;
                _SetBO(q, index);
                bid++;
                index++;
            }
        }
        if (!Add(true, "", true))
        {
            // Failures here are raised through ThrowError rather than returned, unlike most public
            // methods in this class.
            ThrowError(MainTable.ErrInfo);
        }
    }
    /// <summary>
    /// Keeps a QueueId that is already set and reserves a new one only when it is 0; Rec2DB always
    /// passes 0. The object is written into row 0 before the base Add.
    /// </summary>
    private void Add(ESSyncQueue q)
    {
        if (q.QueueId == 0)
        {
            q.QueueId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdQueueId);
        }
        _SetBO(q);
        if (!Add(true, "", true))
        {
            ThrowError(MainTable.ErrInfo);
        }
    }
    /// <summary>
    /// Empties the shared document and attaches a new Root. ExportDataTab calls this once per
    /// sub-server group, so each uploaded file holds only its own group's records.
    /// </summary>
    private void InitXml()
    {
        m_oXml.RemoveAll();
        m_oRoot = m_oXml.CreateElement("Root");
        m_oXml.AppendChild(m_oRoot);
    }
    /// <summary>
    /// Exports the waiting queue for the DB in s. It returns false when loading fails or anything
    /// throws, and true at once when nothing is waiting; after every group has been handled, ToBak
    /// archives all WaitExport rows of s.DB.
    /// </summary>
    public bool ExportDataTab(ESSyncSetting s)
    {
        try
        {
            ESSyncQueues l = GetList(CESEnum_SyncQueueType.WaitExport);
            if (l == null)
            {
                return false;
            }
            if (l.Count == 0)
            {
                return true;
            }
            // Groups entries by SubServerId while keeping GetList order inside each group; both
            // branches check ContainsKey, so every id gets exactly one list. For example,
            // SubServerIds 0, 0, 2 produce {0: [a, b], 2: [c]}.
            int idx = 0;
            Dictionary<int, ESSyncQueues> haNewQueueSet = new Dictionary<int, ESSyncQueues>();
            string fileName, fileNameWithoutExt, destFile, sourceFile, destDir;
            int nfsErr;
            string publisherNo = "";
            XmlElement recNode;
            foreach (ESSyncQueue q in l)
            {
                if (idx == q.SubServerId)
                {
                    if (!haNewQueueSet.ContainsKey(idx))
                    {
                        haNewQueueSet.Add(idx, new ESSyncQueues());
                    }
                }
                else if (!haNewQueueSet.ContainsKey(q.SubServerId))
                {
                    haNewQueueSet.Add(q.SubServerId, new ESSyncQueues());
                }
                haNewQueueSet[q.SubServerId].Add(q.QueueId.ToString(), q, q.QueueId);
                idx = q.SubServerId;
            }
            // The NFS command object is fetched once and shared by every upload in the loop below.
            _GetNFSCmd();
            foreach (int subServerId in haNewQueueSet.Keys)
            {
                InitXml();
                // BaseDirectory/PicLink is where MakeXml_Data has files copied, so it is removed
                // before each group to keep one group's files out of the next group's upload.
                sourceFile = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, "PicLink");
                if (Directory.Exists(sourceFile))
                {
                    Directory.Delete(sourceFile, true);
                }
                l = haNewQueueSet[subServerId];
                foreach (ESSyncQueue q in l)
                {
                    // Every entry gets a Rec with the common attributes, and the switch adds what
                    // its Op needs; an Op not listed keeps only those common attributes.
                    recNode = MakeXml_NewRecode(q.QueueId, q.SubServerId, q.Op, q.DB, q.CreateBySubServerNo);
                    switch (q.Op)
                    {
                        case CESEnum_SyncQueueOp.Add:
                        case CESEnum_SyncQueueOp.Upd:
                        case CESEnum_SyncQueueOp.FstDo:
                        case CESEnum_SyncQueueOp.Do:
                        case CESEnum_SyncQueueOp.Bak:
                            MakeXml_Data(recNode, q);
                            break;
                        case CESEnum_SyncQueueOp.Del:
                            MakeXml_Del(recNode, q.RtId, q.RcId);
                            break;
                        case CESEnum_SyncQueueOp.Undo:
                        case CESEnum_SyncQueueOp.Repear:
                            MakeXml_Undo(recNode, q.WiId, q.UndoNext);
                            break;
                        case CESEnum_SyncQueueOp.DelProc:
                        case CESEnum_SyncQueueOp.StopProc:
                            MakeXml_DelProc(recNode, q.RcId);
                            break;
                    }
                }
                // As publisher, the file is named after the target sub-server's number, and a
                // group whose id is missing from s.SubServers is skipped without being saved or
                // uploaded. As subscriber, the server's own SubServerNo is used instead.
                if (s.SyncRole == CESEnum_SyncRole.Publisher)
                {
                    if (!s.SubServers.ContainsId(subServerId))
                    {
                        continue;
                    }
                    publisherNo = s.SubServers.ItemById(subServerId).SubServerNo;
                }
                else
                {
                    publisherNo = s.SubServerNo;
                }
                // The role prefix and the number decide which side will later read the file. For
                // example, a publisher sending to sub-server "S01" produces
                // "publisher_S01_<timestamp>.xml", which ReadSyncDataFile accepts only on a
                // subscriber whose SubServerNo is "S01".
                fileNameWithoutExt = (s.SyncRole == CESEnum_SyncRole.Publisher ? "publisher" : "subscriber") + "_" + publisherNo + "_" + Pubfunc.GetTimeStamp();
                fileName = fileNameWithoutExt + ".xml";
                sourceFile = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, fileName);
                // An older local file with the same name is removed before Save writes the new
                // one.
                if (File.Exists(sourceFile))
                {
                    File.Delete(sourceFile);
                }
                m_oXml.Save(sourceFile);
                // The remote path is RootPath/AppData/DB/fileName, joined with the local
                // platform's directory separator.
                destFile = String.Join(Path.DirectorySeparatorChar.ToString(), new string[] { s.DistServer.RootPath, "AppData", s.DB, fileName });
                nfsErr = 0;
                // On a failed upload, the local XML is removed before the error is raised through
                // ThrowError with message 43700 and the NFS description.
                if (!m_oNFSCmd.Upload(s.DistServer.DistServerIp, s.DistServer.DistServerPort,
                    s.DistServer.WinLogin, s.DistServer.WinPwd, sourceFile, destFile, false, ref nfsErr))
                {
                    if (File.Exists(sourceFile))
                    {
                        File.Delete(sourceFile);
                    }
                    ThrowError(GetErrMsg(43700) + ": " + m_oNFSCmd.ErrDesc);
                }
                // The local XML is removed after a successful upload as well, so BaseDirectory
                // keeps no export files.
                if (File.Exists(sourceFile))
                {
                    File.Delete(sourceFile);
                }
                //上传相关图像文件
                sourceFile = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, "PicLink");
                if (Directory.Exists(sourceFile))
                {
                    // Renaming PicLink to the XML file's stem pairs the folder with the file on
                    // the server: ReadSyncDataFile later downloads the folder found at the remote
                    // file path with ".xml" removed.
                    Directory.Move(sourceFile, Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, fileNameWithoutExt));
                    sourceFile = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, fileNameWithoutExt);
                    destDir = String.Join(Path.DirectorySeparatorChar.ToString(), new string[] { s.DistServer.RootPath, "AppData", s.DB, fileNameWithoutExt });
                    if (!m_oNFSCmd.UploadFolder(s.DistServer.DistServerIp, s.DistServer.DistServerPort,
                       s.DistServer.WinLogin, s.DistServer.WinPwd, sourceFile, destDir, false, 0, ref nfsErr))
                    {
                        // As with the XML upload, the local folder is removed before the error is
                        // raised, and again after a successful upload.
                        if (Directory.Exists(sourceFile))
                        {
                            Directory.Delete(sourceFile, true);
                        }
                        ThrowError(GetErrMsg(43700) + ": " + m_oNFSCmd.ErrDesc);
                    }
                    if (Directory.Exists(sourceFile))
                    {
                        Directory.Delete(sourceFile, true);
                    }
                }
            }
            //复制到备份表并清空队列表
            if (!ToBak(s.DB, CESEnum_SyncQueueType.WaitExport))
            {
                // ToBak has already recorded its database error through SetErr.
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
    }
    /// <summary>
    /// Returns the table definitions for rtId, reading them from m_oRtTableRepo only on the first
    /// request. A null result is raised through ThrowError instead of being returned.
    /// </summary>
    private ESRtTables _GetRtts(string rtId)
    {
        ESRtTables rtts;
        if (!m_hRtts.ContainsKey(rtId))
        {
            rtts = m_oRtTableRepo.GetRtTablesOnRt(rtId, false);
            if (rtts == null)
            {
                ThrowError(m_oRtTableRepo.ErrInfo);
            }
            m_hRtts.Add(rtId, rtts);
        }
        else
        {
            rtts = m_hRtts[rtId];
        }
        return rtts;
    }
    /// <summary>
    /// Appends a new Rec under the current root with the attributes every Op shares, writing Op as
    /// its integer value. Callers add the Op-specific content to the element it returns.
    /// </summary>
    private XmlElement MakeXml_NewRecode(int queueId, int subServerId, CESEnum_SyncQueueOp op, string db, string createBySubServerNo)
    {
        XmlElement recNode = AppendChild(m_oRoot, "Rec");
        recNode.SetAttribute("QueueId", queueId.ToString());
        recNode.SetAttribute("SubServerId", subServerId.ToString());
        recNode.SetAttribute("Op", ((int)op).ToString());
        recNode.SetAttribute("DB", db);
        recNode.SetAttribute("CreateBySubServerNo", createBySubServerNo);
        return recNode;
    }
    /// <summary>
    /// Fills one Rec for data-carrying ops. It writes the workflow attributes and, except for Bak,
    /// a DataTables section holding the case's rows from every table of the template plus the ES_
    /// system tables. It then copies any referenced pictures and links into PicLink and lists them
    /// under Files. _GetRtts runs before the Bak check, so an unknown RtId fails even for Bak.
    /// </summary>
    private void MakeXml_Data(XmlElement recNode, ESSyncQueue q)
    {
        ESRtTables rtts = _GetRtts(q.RtId);
        recNode.SetAttribute("RtId", q.RtId);
        recNode.SetAttribute("RcId", q.RcId);
        recNode.SetAttribute("WiId", q.WiId);
        recNode.SetAttribute("WftId", q.WftId.ToString());
        recNode.SetAttribute("BackData", q.BackData);
        recNode.SetAttribute("NextWfts", q.NextWfts);
        recNode.SetAttribute("UndoNext", q.UndoNext ? "1" : "0");
        if (q.Op == CESEnum_SyncQueueOp.Bak)
        {
            return;
        }
        XmlElement dataTabs = AppendChild(recNode, "DataTables");
        // When a work item is present, the template's "_wi" tables are read and the rows are also
        // filtered by ExcelServerWiId; ES_WorkItem and ES_WiTodo_Done are exported only in this
        // case.
        bool haveWi = !String.IsNullOrEmpty(q.WiId);
        XmlElement tabNode, recordNode;
        string sql, tabName;
        cESParams dbParams;
        string colName;
        ESDataTypes colDataTypes;
        IESRecordset rs;
        object colValue;
        string picList = "", linkList = "";
        foreach (ESRtTable rt in rtts)
        {
            tabName = rt.Name;
            if (haveWi)
            {
                tabName += "_wi";
            }
            // Each table element carries the template table's Style as an integer in the style
            // attribute.
            tabNode = AppendChild(dataTabs, tabName, new Dictionary<string, string>() { { "style", ((int)rt.Style).ToString() } });
            dbParams = new cESParams();
            // The table name is concatenated into the SQL, while the RcId and WiId values are
            // bound as parameters at positions 0 and 1.
            sql = "select * from " + tabName + " where ExcelServerRcId=?";
            dbParams.SetText(0, "ExcelServerRcId", q.RcId);
            if (haveWi)
            {
                sql += " and ExcelServerWiId=?";
                dbParams.SetText(1, "ExcelServerWiId", q.WiId);
            }
            rs = dba.ExecQuery(sql, dbParams);
            // The using block disposes the recordset when the loop ends or throws; the later
            // blocks repeat the same pattern.
            using (rs)
            {
                while (!rs.eof)
                {
                    recordNode = AppendChild(tabNode, "Data");
                    for (int i = 0; i < rs.fieldCount; i++)
                    {
                        colName = rs.get_fieldName(i);
                        colDataTypes = rs.get_fieldType(i);
                        colValue = rs.get_fields(i);
                        // A null column becomes an empty string, so a null and an empty value
                        // produce the same val attribute.
                        if (colValue == null)
                        {
                            colValue = "";
                        }
                        CESEnum_BaseType baseType;
                        // Columns the template defines take their base type from the template,
                        // while other columns, such as the ExcelServer* keys, fall back to a base
                        // type derived from the database type.
                        if (rt.Fields.ContainsKey(colName))
                        {
                            baseType = rt.Fields.Item(colName).BaseType;
                            // Only non-empty picture and link values are collected; each one is
                            // appended to picList or linkList for the file fetch after all tables
                            // have been read.
                            if (rt.Fields.ContainsKey(colName) && !string.IsNullOrEmpty(colValue.ToString()))
                            {
                                if (rt.Fields.Item(colName).BaseType == CESEnum_BaseType.esBaseTypePic)
                                {//图像文件
                                    Pubfunc.f_appItemToList(colValue.ToString(), ref picList);
                                }
                                else if (rt.Fields.Item(colName).BaseType == CESEnum_BaseType.esBaseTypeLink)
                                {//关联文件
                                    Pubfunc.f_appItemToList(colValue.ToString(), ref linkList);
                                }
                            }
                        }
                        else
                        {
                            baseType = DBHelper.DataType2BaseType(colDataTypes);
                        }
                        // Each column becomes a child element named after the column. The name
                        // must therefore be a valid XML name, otherwise CreateElement throws, and
                        // the element carries the value, base type and database type as integer
                        // attributes.
                        AppendChild(recordNode, colName, new Dictionary<string, string>() {
                            { "val", colValue.ToString()},
                            { "baseType", ((int)baseType).ToString()},
                            { "dataTypes", ((int)colDataTypes).ToString()}
                        });
                    }
                    rs.MoveNext();
                }
            }
        }
        // The case header rows are exported by RcId. Here and in the blocks below, the base type
        // always comes from DataType2BaseType, because no template fields apply.
        tabNode = AppendChild(dataTabs, "ES_RepCase");
        dbParams = new cESParams();
        sql = "select * from ES_RepCase where RcId=?";
        dbParams.SetText(0, "RcId", q.RcId);
        rs = dba.ExecQuery(sql, dbParams);
        using (rs)
        {
            while (!rs.eof)
            {
                recordNode = AppendChild(tabNode, "Data");
                for (int i = 0; i < rs.fieldCount; i++)
                {
                    colValue = rs.get_fields(i);
                    if (colValue == null)
                    {
                        colValue = "";
                    }
                    colName = rs.get_fieldName(i);
                    colDataTypes = rs.get_fieldType(i);
                    CESEnum_BaseType baseType = DBHelper.DataType2BaseType(colDataTypes);
                    AppendChild(recordNode, colName, new Dictionary<string, string>() {
                            { "val", colValue.ToString()},
                            { "baseType", ((int)baseType).ToString()},
                            { "dataTypes", ((int)colDataTypes).ToString()}
                        });
                }
                rs.MoveNext();
            }
        }
        if (haveWi)
        {
            tabNode = AppendChild(dataTabs, "ES_WorkItem");
            dbParams = new cESParams();
            sql = "select * from ES_WorkItem where WiId=?";
            dbParams.SetText(0, "WiId", q.WiId);
            rs = dba.ExecQuery(sql, dbParams);
            using (rs)
            {
                while (!rs.eof)
                {
                    recordNode = AppendChild(tabNode, "Data");
                    for (int i = 0; i < rs.fieldCount; i++)
                    {
                        colValue = rs.get_fields(i);
                        if (colValue == null)
                        {
                            colValue = "";
                        }
                        colName = rs.get_fieldName(i);
                        colDataTypes = rs.get_fieldType(i);
                        CESEnum_BaseType baseType = DBHelper.DataType2BaseType(colDataTypes);
                        AppendChild(recordNode, colName, new Dictionary<string, string>() {
                            { "val", colValue.ToString()},
                            { "baseType", ((int)baseType).ToString()},
                            { "dataTypes", ((int)colDataTypes).ToString()}
                        });
                    }
                    rs.MoveNext();
                }
            }
            // Exported only together with ES_WorkItem; on import, this table's rows are inserted
            // without the usual delete beforehand.
            tabNode = AppendChild(dataTabs, "ES_WiTodo_Done");
            dbParams = new cESParams();
            sql = "select * from ES_WiTodo_Done where WiId=?";
            dbParams.SetText(0, "WiId", q.WiId);
            rs = dba.ExecQuery(sql, dbParams);
            using (rs)
            {
                while (!rs.eof)
                {
                    recordNode = AppendChild(tabNode, "Data");
                    for (int i = 0; i < rs.fieldCount; i++)
                    {
                        colValue = rs.get_fields(i);
                        if (colValue == null)
                        {
                            colValue = "";
                        }
                        colName = rs.get_fieldName(i);
                        colDataTypes = rs.get_fieldType(i);
                        CESEnum_BaseType baseType = DBHelper.DataType2BaseType(colDataTypes);
                        AppendChild(recordNode, colName, new Dictionary<string, string>() {
                            { "val", colValue.ToString()},
                            { "baseType", ((int)baseType).ToString()},
                            { "dataTypes", ((int)colDataTypes).ToString()}
                        });
                    }
                    rs.MoveNext();
                }
            }
        }
        // Picture and link index rows are exported so that Rec2DB can match each of them to a
        // downloaded file by PicNo or LinkNo.
        tabNode = AppendChild(dataTabs, "ES_CasePic");
        dbParams = new cESParams();
        sql = "select * from ES_CasePic where RcId=?";
        dbParams.SetText(0, "RcId", q.RcId);
        rs = dba.ExecQuery(sql, dbParams);
        using (rs)
        {
            while (!rs.eof)
            {
                recordNode = AppendChild(tabNode, "Data");
                for (int i = 0; i < rs.fieldCount; i++)
                {
                    colValue = rs.get_fields(i);
                    if (colValue == null)
                    {
                        colValue = "";
                    }
                    colName = rs.get_fieldName(i);
                    colDataTypes = rs.get_fieldType(i);
                    CESEnum_BaseType baseType = DBHelper.DataType2BaseType(colDataTypes);
                    AppendChild(recordNode, colName, new Dictionary<string, string>() {
                            { "val", colValue.ToString()},
                            { "baseType", ((int)baseType).ToString()},
                            { "dataTypes", ((int)colDataTypes).ToString()}
                        });
                }
                rs.MoveNext();
            }
        }
        tabNode = AppendChild(dataTabs, "ES_CaseLink");
        dbParams = new cESParams();
        sql = "select * from ES_CaseLink where RcId=?";
        dbParams.SetText(0, "RcId", q.RcId);
        rs = dba.ExecQuery(sql, dbParams);
        using (rs)
        {
            while (!rs.eof)
            {
                recordNode = AppendChild(tabNode, "Data");
                for (int i = 0; i < rs.fieldCount; i++)
                {
                    colValue = rs.get_fields(i);
                    if (colValue == null)
                    {
                        colValue = "";
                    }
                    colName = rs.get_fieldName(i);
                    colDataTypes = rs.get_fieldType(i);
                    CESEnum_BaseType baseType = DBHelper.DataType2BaseType(colDataTypes);
                    AppendChild(recordNode, colName, new Dictionary<string, string>() {
                            { "val", colValue.ToString()},
                            { "baseType", ((int)baseType).ToString()},
                            { "dataTypes", ((int)colDataTypes).ToString()}
                        });
                }
                rs.MoveNext();
            }
        }
        // The same PicLink folder that ExportDataTab clears before each group and renames after
        // saving the group's file.
        string localDir = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, "PicLink") + Path.DirectorySeparatorChar.ToString();
        // Starting from empty dictionaries keeps the Count check below valid when no picture or
        // link was collected.
        Dictionary<string, string> DicPics = new Dictionary<string, string>();
        Dictionary<string, string> DicLinks = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(picList))
        {
            DicPics = m_oCasePic.GetPicsToLocal(picList, localDir);
        }
        if (!string.IsNullOrEmpty(linkList))
        {
            DicLinks = m_oCasePic.GetLinksToLocal(linkList, localDir);
        }
        // A Files element is written only when at least one picture or link was fetched, so Rec2DB
        // sees no File entries otherwise.
        if ((DicPics.Count > 0) || (DicLinks.Count > 0))
        {
            string trimedDir = "";
            XmlElement dataFiles = AppendChild(recNode, "Files");
            // picOrLink is 1 for pictures and 2 for links, and fileName keeps only the name part
            // given by GetPureFileName; Rec2DB finds each entry through its no attribute.
            foreach (string no in DicPics.Keys)
            {
                AppendChild(dataFiles, "File", new Dictionary<string, string>() {
                    { "no", no},
                    { "picOrLink", ((int)(1)).ToString()},
                    { "fileName", Pubfunc.GetPureFileName(DicPics[no],ref trimedDir)}
                });
            }
            foreach (string no in DicLinks.Keys)
            {
                AppendChild(dataFiles, "File", new Dictionary<string, string>() {
                    { "no", no},
                    { "picOrLink", ((int)(2)).ToString()},
                    { "fileName", Pubfunc.GetPureFileName(DicLinks[no],ref trimedDir)}
                });
            }
        }
    }
    /// <summary>
    /// Delete records carry only the template and case ids, with no table data.
    /// </summary>
    private void MakeXml_Del(XmlElement recNode, string rtId, string rcId)
    {
        recNode.SetAttribute("RtId", rtId);
        recNode.SetAttribute("RcId", rcId);
    }
    /// <summary>
    /// Undo and Repear records carry the work item id, and UndoNext as 1 or 0.
    /// </summary>
    private void MakeXml_Undo(XmlElement recNode, string wiId, bool undoNext)
    {
        recNode.SetAttribute("WiId", wiId);
        recNode.SetAttribute("UndoNext", (undoNext ? 1 : 0).ToString());
    }
    /// <summary>
    /// DelProc and StopProc records carry only the case id.
    /// </summary>
    private void MakeXml_DelProc(XmlElement recNode, string rcId)
    {
        recNode.SetAttribute("RcId", rcId);
    }

    /// <summary>
    /// Creates the element in m_oXml and appends it to node. Because of this, node must belong to
    /// m_oXml, or XmlNode.AppendChild throws an ArgumentException for a node from another document.
    /// </summary>
    private XmlElement AppendChild(XmlElement node, string name, Dictionary<string, string> attrs = null)
    {
        XmlElement rtv = m_oXml.CreateElement(name);
        node.AppendChild(rtv);
        if (attrs != null)
        {
            AppendAttrs(rtv, attrs);
        }
        return rtv;
    }
    /// <summary>
    /// Sets each pair as an attribute; SetAttribute replaces the value when the attribute already
    /// exists on the node.
    /// </summary>
    private XmlElement AppendAttrs(XmlElement node, Dictionary<string, string> attrs)
    {
        foreach (string k in attrs.Keys)
        {
            node.SetAttribute(k, attrs[k]);
        }
        return node;
    }

    /// <summary>
    /// Lists the remote AppData/DB folder and keeps the files meant for this role. For each one, it
    /// downloads the XML and its companion folder, applies every Rec inside one transaction,
    /// commits, and then deletes the remote file and folder. The first failing file stops the loop
    /// with false, while files handled before it stay committed and removed.
    /// </summary>
    public bool ReadSyncDataFile(ESSyncSetting s)
    {
        try
        {
            // Declared outside the loop, so every file reuses the same flag through BeginTrans,
            // CommitTrans and EndTrans.
            bool bDefTrans = false;
            int nfsErr = 0;
            string destFile = "";
            string fileName = "";
            string sourceFile, localFileName, localDir;
            sourceFile = System.AppDomain.CurrentDomain.BaseDirectory;
            // Every downloaded file is saved under this one random name in BaseDirectory. Despite
            // its name, localDir holds the full path of that local XML file, while sourceFile
            // holds BaseDirectory itself.
            localFileName = s.DB + Pubfunc.RandomNo() + ".xml";
            localDir = Pubfunc.FileSpec(sourceFile, localFileName);

            _GetNFSCmd();

            destFile = String.Join(Path.DirectorySeparatorChar.ToString(), new string[] { s.DistServer.RootPath, "AppData", s.DB });
            var dirXml = m_oNFSCmd.ListFile(s.DistServer.DistServerIp, s.DistServer.DistServerPort,
                s.DistServer.WinLogin, s.DistServer.WinPwd, destFile);
            // An empty listing is an error only when the NFS error number is non-zero and the
            // description lacks "No such", so a missing remote folder just means there is nothing
            // to import.
            if (String.IsNullOrEmpty(dirXml))
            {
                if (m_oNFSCmd.ErrNumber != 0 && m_oNFSCmd.ErrDesc.IndexOf("No such") == -1)
                {
                    SetErr("Error in ReadSyncDataFile:" + m_oNFSCmd.ErrDesc, CESEnum_ErrType.Customed);
                    return false;
                }
                return true;
            }
            // The listing replaces the shared document and is expected to have a directory_list
            // root with file children carrying a name attribute; otherwise the method returns
            // true.
            m_oXml.LoadXml(dirXml);
            XmlNode rootNode = m_oXml.SelectSingleNode("directory_list");
            if (rootNode == null)
            {
                return true;
            }
            XmlNodeList fileList = rootNode.SelectNodes("file");
            if (fileList == null)
            {
                return true;
            }
            if (fileList.Count == 0)
            {
                return true;
            }
            string localFdr = "";
            foreach (XmlNode fileNode in fileList)
            {
                try
                {
                    fileName = ((XmlElement)fileNode).GetAttribute("name");
                    // A publisher skips every name containing "publisher" and so reads the rest. A
                    // subscriber reads only names starting with "publisher_<its SubServerNo>_":
                    // with SubServerNo "S01", "publisher_S01_x.xml" is read, while
                    // "publisher_S02_x.xml" and "subscriber_S01_x.xml" are skipped. The trailing
                    // underscore stops "S0" from matching "S01".
                    if (fileName.IndexOf("publisher") > -1 && s.SyncRole == CESEnum_SyncRole.Publisher)
                    {
                        continue;
                    }
                    else if (s.SyncRole == CESEnum_SyncRole.Subscriber)
                    {
                        if (fileName.IndexOf("publisher") == -1)
                        {
                            continue;
                        }
                        else if (!fileName.StartsWith("publisher_" + s.SubServerNo + "_"))
                        {
                            continue;
                        }
                    }
                    // Local folder for this file's pictures and links: BaseDirectory plus the file
                    // name with ".xml" removed, the same stem the export gave its folder.
                    localFdr = Pubfunc.FileSpec(sourceFile, fileName.Replace(".xml", ""));
                    _GetNFSCmd();
                    destFile = String.Join(Path.DirectorySeparatorChar.ToString(), new string[] { s.DistServer.RootPath, "AppData", s.DB, fileName });
                    // Downloads the remote file into BaseDirectory under localFileName, which
                    // places it exactly at localDir, the path loaded below.
                    if (!m_oNFSCmd.Download(s.DistServer.DistServerIp, s.DistServer.DistServerPort,
                        s.DistServer.WinLogin, s.DistServer.WinPwd, destFile, sourceFile, localFileName, false, ref nfsErr))
                    {
                        throw new ESProgException(43702, new string[] { "(" + m_oNFSCmd.ErrNumber + ")" + m_oNFSCmd.ErrDesc });
                    }
                    //取相关图像文件，没有不算错
                    if (!m_oNFSCmd.DownloadFolder(s.DistServer.DistServerIp, s.DistServer.DistServerPort,
                        s.DistServer.WinLogin, s.DistServer.WinPwd, destFile.Replace(".xml", ""), localFdr, false, 0, ref nfsErr))
                    {
                        // A missing companion folder, reported with "No such", is tolerated, since
                        // records without pictures or links have no folder to upload.
                        if (m_oNFSCmd.ErrNumber != 0 && m_oNFSCmd.ErrDesc.IndexOf("No such") == -1)
                        {
                            throw new ESProgException(43702, new string[] { "(" + m_oNFSCmd.ErrNumber + ")" + m_oNFSCmd.ErrDesc });
                        }
                    }
                    // The transaction opens only after both downloads have succeeded, and every
                    // Rec2DB write for this file shares it.
                    BeginTrans(ref bDefTrans);
                    m_oXml.Load(localDir);
                    m_oRoot = (XmlElement)m_oXml.SelectSingleNode("Root");
                    // Rec elements are applied in document order, which follows the export's queue
                    // order.
                    foreach (XmlElement recNode in m_oRoot.SelectNodes("Rec"))
                    {
                        Rec2DB(recNode, localFdr, s);
                    }
                    // The remote file and its folder are removed only after a successful commit,
                    // and a missing folder reported with "No such" is not treated as an error.
                    if (CommitTrans(ref bDefTrans))
                    {
                        if (!m_oNFSCmd.DelFile(s.DistServer.DistServerIp, s.DistServer.DistServerPort,
                            s.DistServer.WinLogin, s.DistServer.WinPwd, destFile))
                        {
                            throw new Exception("(" + m_oNFSCmd.ErrNumber + ")" + m_oNFSCmd.ErrDesc);
                        }
                        if (!m_oNFSCmd.Rm(s.DistServer.DistServerIp, s.DistServer.DistServerPort,
                            s.DistServer.WinLogin, s.DistServer.WinPwd, destFile.Replace(".xml", "")))
                        {
                            if (m_oNFSCmd.ErrDesc.IndexOf("No such") == -1)
                            {
                                throw new Exception("(" + m_oNFSCmd.ErrNumber + ")" + m_oNFSCmd.ErrDesc);
                            }
                        }
                    }
                    else
                    {
                        // A failed commit returns false with dba's error, and the finally block
                        // still cleans up and ends the transaction.
                        SetErr(dba.errDescription, CESEnum_ErrType.Customed);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // Any exception for one file, whether from NFS, XML or Rec2DB, ends the whole
                    // loop with false after the finally block has run.
                    SetErr(e);
                    return false;
                }
                finally
                {
                    // localDir is the same path for every file, so removing it here keeps the next
                    // download from finding a stale copy; the extracted folder is removed as well.
                    if (File.Exists(localDir))
                    {
                        File.Delete(localDir);
                    }
                    if (Directory.Exists(localFdr))
                    {
                        Directory.Delete(localFdr, true);
                    }
                    EndTrans(bDefTrans);
                }
            }
            return true;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
    }
    /// <summary>
    /// Applies one Rec to the local database. On a subscriber, records whose CreateBySubServerNo
    /// equals its own SubServerNo are ignored. Add, Upd, FstDo and Do replace the case's rows from
    /// DataTables, store its files, and reset the case and work item state. Every record that is
    /// not ignored is also queued as WaitImport for ImportDataTab to replay.
    /// </summary>
    private void Rec2DB(XmlElement recNode, string localFilePath, ESSyncSetting s)
    {
        string rtId = Pubfunc.getNodeAttr(recNode, "RtId");
        string rcId = Pubfunc.getNodeAttr(recNode, "RcId");
        string wiId = Pubfunc.getNodeAttr(recNode, "WiId");
        // Missing numeric attributes read as 0, which makes wftId 0 skip the work-item lookup and
        // turns UndoNext false.
        int wftId = Pubfunc.getNodeAttr(recNode, "WftId", 0);
        string db = Pubfunc.getNodeAttr(recNode, "DB");
        CESEnum_SyncQueueOp op = (CESEnum_SyncQueueOp)Pubfunc.getNodeAttr(recNode, "Op", 0);
        string backData = Pubfunc.getNodeAttr(recNode, "BackData");
        string nextWfts = Pubfunc.getNodeAttr(recNode, "NextWfts");
        bool undoNext = Pubfunc.getNodeAttr(recNode, "UndoNext", 0) == 1;
        string createBySubServerNo = Pubfunc.getNodeAttr(recNode, "CreateBySubServerNo");
        if (s.SyncRole == CESEnum_SyncRole.Subscriber && s.SubServerNo == createBySubServerNo)
        {
            return;
        }
        string tabName;
        XmlElement fileNode;
        ESDataTypes dataTypes;
        // There are four delete filters: RcId for the ES_ tables, WiId for es_workitem,
        // ExcelServerRcId for template tables without a work item, and ExcelServerWiId for the
        // "_wi" tables.
        cESParams whereForRc = new cESParams();
        whereForRc.SetText(0, "RcId", rcId);
        cESParams whereForWi = new cESParams();
        whereForWi.SetText(0, "ExcelServerRcId", rcId);
        bool hadWi = false;
        // For tasks other than a first submission, hadWi records whether a waiting work item
        // already exists locally for this case and task; when one does, the exported ES_WorkItem
        // rows are not inserted.
        if (wftId > 0 && op != CESEnum_SyncQueueOp.FstDo)
        {
            cWorkItemRepo oWiRepo = new cWorkItemRepo();
            oWiRepo.Connect(st);
            hadWi = !String.IsNullOrEmpty(GetRealWiId(oWiRepo, wftId, rcId, CESEnum_wiState.wiState_Wait));
        }
        cESParams whereForEsWi = new cESParams();
        whereForEsWi.SetText(0, "WiId", wiId);
        cESParams whereForWoWi = new cESParams();
        whereForWoWi.SetText(0, "ExcelServerWiId", wiId);
        switch (op)
        {
            case CESEnum_SyncQueueOp.Add:
            case CESEnum_SyncQueueOp.Upd:
            case CESEnum_SyncQueueOp.FstDo:
            case CESEnum_SyncQueueOp.Do:
                // Each of these ops comes with a DataTables element written by MakeXml_Data; a Rec
                // lacking it would make the cast yield null and throw on ChildNodes.
                foreach (XmlElement eleTab in ((XmlElement)recNode.SelectSingleNode("DataTables")).ChildNodes)
                {
                    tabName = eleTab.Name;
                    if (tabName.ToLower() != "es_witodo_done")//"es_witodo_done"不用每提交都删除
                    {
                        // The comparison ignores case and uses the "es_" prefix to tell system
                        // tables, keyed by RcId or WiId, apart from template tables keyed by the
                        // ExcelServer* columns.
                        if (tabName.ToLower().StartsWith("es_"))
                        {
                            if (tabName.ToLower() == "es_workitem")
                            {
                                dba.DeleteTable(tabName, whereForEsWi);
                            }
                            else
                            {
                                dba.DeleteTable(tabName, whereForRc);
                            }
                        }
                        else
                        {
                            // Without a work item the rows come from the plain template tables and
                            // are cleared by case id; with one, they come from the "_wi" tables
                            // and are cleared by work item id.
                            if (String.IsNullOrEmpty(wiId))
                            {
                                dba.DeleteTable(tabName, whereForWi);
                            }
                            else
                            {
                                dba.DeleteTable(tabName, whereForWoWi);
                            }
                        }
                    }
                    foreach (XmlElement eleRec in eleTab.ChildNodes)
                    {
                        // Each Data element becomes one insert, whose column values are rebuilt
                        // from the val and dataTypes attributes.
                        cESParams colValues = new cESParams();
                        foreach (XmlElement eleCol in eleRec.ChildNodes)
                        {
                            Pubfunc.getNodeAttr(eleCol, "baseType", 0);
                            dataTypes = (ESDataTypes)Pubfunc.getNodeAttr(eleCol, "dataTypes", 0);
                            if (dataTypes != ESDataTypes.esImage)//不配置ES_Para，图像信息传送时没有多大意义
                            {
                                DBHelper.SetCol(ref colValues, eleCol.Name, Pubfunc.getNodeAttr(eleCol, "val"), dataTypes);
                            }
                        }
                        if (!(tabName.ToLower() == "es_workitem" && hadWi))
                        {
                            // Any non-zero result from InsertTable raises an exception, which
                            // ReadSyncDataFile catches and which ends that file's transaction.
                            if (dba.InsertTable(tabName, colValues) != 0)
                            {
                                throw new Exception("(" + dba.errNumber + ")" + dba.errDescription);
                            }
                        }
                        // After a picture or link row is inserted, its file is looked up among the
                        // Rec's Files entries by number and stored with the path
                        // localFilePath/fileName.
                        if (tabName.ToLower() == "es_casepic" || tabName.ToLower() == "es_caselink")
                        {
                            bool isPic = tabName.ToLower() == "es_casepic";
                            // Columns are named as the publisher's DBMS gives them (lower case on openGauss).
                            int saveInto = Pubfunc.getNodeAttr(eleRec.SelectSingleNode("SaveInto|saveinto"), "val", 0);
                            string picNo;
                            if (isPic)
                            {
                                picNo = Pubfunc.getNodeAttr(eleRec.SelectSingleNode("PicNo|picno"), "val");
                            }
                            else
                            {
                                picNo = Pubfunc.getNodeAttr(eleRec.SelectSingleNode("LinkNo|linkno"), "val");
                            }
                            if (!String.IsNullOrEmpty(picNo))
                            {
                                // Matches the File element whose no attribute equals picNo, as
                                // written by MakeXml_Data; when no file was sent, nothing is
                                // stored.
                                fileNode = (XmlElement)recNode.SelectSingleNode("Files/File[@no='" + picNo + "']");
                                if (fileNode != null)
                                {
                                    string fileName = Pubfunc.getNodeAttr(fileNode, "fileName");
                                    m_oCasePic.UpdateFile(rcId,picNo, saveInto, isPic, localFilePath + Path.DirectorySeparatorChar.ToString() + fileName);
                                }

                            }
                        }
                    }
                }
                // After the rows are replaced, the case row and, if present, the work item row are
                // set to fixed state values using the same RcId and WiId parameter sets.
                string sql = "update es_repCase set state=-2,openState=1,openBy=1,openByName='Admin',openBySesId='' where RcId=?";
                dba.ExecSql(ref sql, whereForRc);
                if (!String.IsNullOrEmpty(wiId))
                {
                    sql = "update es_workItem set state=0,comBy='0',comByName='',ComBy_A='0',ComByName_A='',ComDate=null where wiId=?";
                    dba.ExecSql(ref sql, whereForEsWi);
                }
                break;
        }
        // Queued with SubServerId 0 and QueueId 0, so Add reserves a new id; the other fields are
        // copied from the Rec as they were read.
        ESSyncQueue queue = new ESSyncQueue();
        queue.SubServerId = 0;
        queue.Type = CESEnum_SyncQueueType.WaitImport;
        queue.Op = op;
        queue.DB = db;
        queue.RtId = rtId;
        queue.RcId = rcId;
        queue.WiId = wiId;
        queue.WftId = wftId;
        queue.BackData = backData;
        queue.NextWfts = nextWfts;
        queue.UndoNext = undoNext;
        queue.CreateBySubServerNo = createBySubServerNo;
        Add(queue);
    }
    /// <summary>
    /// Replays the WaitImport rows in queue order through cESM, choosing the action by Op. Entries
    /// skipped with continue, because no matching local work item was found, are not added to
    /// queueIds and stay queued for a later run. Every id that was added is archived in the finally
    /// block, even after an exception.
    /// </summary>
    public bool ImportDataTab(ESSyncSetting s)
    {
        string queueIds = "";
        try
        {
            ESSyncQueues l = GetList(CESEnum_SyncQueueType.WaitImport);

            if (l == null)
            {
                return false;
            }
            if (l.Count == 0)
            {
                return true;
            }
            cESM m = new cESM();
            m.Connect(this.st, "", "");
            cWorkItemRepo oWi = new cWorkItemRepo();
            oWi.Connect(this.st);
            // The cESM instance is told to add its own queue rows only when this server is the
            // publisher, and SyncQueueImport is set for every replay.
            m.NeedInsertSyncQueue = s.SyncRole == CESEnum_SyncRole.Publisher;
            m.SyncQueueImport = true;
            cSaveResult rs = new cSaveResult();
            string wfName;
            // Caches each task name by WftId, so GetOneTask runs once per distinct task; entries
            // with WftId 0 pass an empty name.
            Dictionary<int, string> wfHa = new Dictionary<int, string>();
            cWorkflowRepo oWfRepo = new cWorkflowRepo();
            oWfRepo.Connect(this.st);
            string wiId_new = "", rcId_new = "", wfId_new = "";
            foreach (ESSyncQueue q in l)
            {
                m.CreateBySubServerNo = q.CreateBySubServerNo;
                wfName = "";
                if (q.WftId != 0)
                {
                    if (wfHa.ContainsKey(q.WftId))
                    {
                        wfName = wfHa[q.WftId];
                    }
                    else
                    {
                        wfName = oWfRepo.GetOneTask(q.WftId).TName;
                        wfHa.Add(q.WftId, wfName);
                    }
                }
                // Reset for every entry, so an id found for one entry cannot carry over to the
                // next.
                wiId_new = ""; 
                switch (q.Op)
                {
                    case CESEnum_SyncQueueOp.Add:
                    case CESEnum_SyncQueueOp.Upd:
                    case CESEnum_SyncQueueOp.FstDo:
                    case CESEnum_SyncQueueOp.Do:
                        // The exported work item id may differ from the local one. The local
                        // waiting item for this case and task is looked up instead; when none
                        // exists the entry is skipped, and when the ids differ the "_wi" tables
                        // are rewritten to the local id first.
                        if (!String.IsNullOrEmpty(q.WiId))
                        {
                            wiId_new = GetRealWiId(oWi, q.WftId, q.RcId, CESEnum_wiState.wiState_Wait);
                            if (String.IsNullOrEmpty(wiId_new))
                            {
                                continue;
                            }
                            if (q.WiId != wiId_new)
                            {
                                this.UpdateDataTableWiId(q.RtId, q.WiId, wiId_new);
                            }
                        }
                        // The fourth argument is true only for Add and FstDo, and wiId_new stays
                        // empty when the entry has no work item.
                        m.SaveQueueData(q.RtId, q.RcId, wiId_new, q.Op == CESEnum_SyncQueueOp.Add || q.Op == CESEnum_SyncQueueOp.FstDo, q.BackData, q.NextWfts, q.WftId, wfName);
                        break;
                    case CESEnum_SyncQueueOp.Del:
                        m.CaseDelete(q.RcId, q.RtId, ref rs, false, "", false, true);
                        break;
                    case CESEnum_SyncQueueOp.Undo:
                        // Undo looks for a completed work item rather than a waiting one, and
                        // skips the entry when none exists.
                        wiId_new = GetRealWiId(oWi, q.WftId, q.RcId, CESEnum_wiState.wiState_Com);
                        if (String.IsNullOrEmpty(wiId_new))
                        {
                            continue;
                        }
                        m.Undo(wiId_new, ref rcId_new, ref wfId_new, ref rs, q.UndoNext);
                        break;
                    case CESEnum_SyncQueueOp.Repear:
                        // Repear passes the exported WiId directly, with no local lookup.
                        m.RepearWorkItem(q.WiId, ref rcId_new, ref rs, true);
                        break;
                    case CESEnum_SyncQueueOp.DelProc:
                        m.DeleteProc(q.RcId, ref rcId_new, ref rs);
                        break;
                    case CESEnum_SyncQueueOp.StopProc:
                        m.StopProc(q.RcId);
                        break;
                    case CESEnum_SyncQueueOp.Bak:
                        // Bak uses the same waiting work item lookup as the data ops before
                        // BatchBackWorkItem runs.
                        wiId_new = GetRealWiId(oWi, q.WftId, q.RcId, CESEnum_wiState.wiState_Wait);
                        if (String.IsNullOrEmpty(wiId_new))
                        {
                            continue;
                        }
                        m.BatchBackWorkItem(q.RtId, wiId_new, q.BackData, q.RcId, ref rcId_new, ref rs, 1);
                        break;
                }
                // Reached only by entries that were not skipped, so queueIds lists exactly the
                // entries handed to cESM.
                Pubfunc.f_appItemToList(q.QueueId.ToString(), ref queueIds);
            }
            return true;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            // Runs even after an exception, archiving whatever ids were gathered up to that point;
            // an empty list makes ToBak return at once.
            ToBak(queueIds);
        }
    }
    /// <summary>
    /// Returns whatever GetWiId wrote into wiId, and callers treat an empty string as meaning no
    /// matching item. A false result is raised through ThrowError with the repo's error.
    /// </summary>
    private string GetRealWiId(cWorkItemRepo repo, int wftId, string rcId, CESEnum_wiState state)
    {
        string wiId = "";
        if (!repo.GetWiId(rcId, wftId, state, ref wiId))
        {
            ThrowError(repo.ErrInfo);
        }
        return wiId;
    }
    /// <summary>
    /// Moves a case's "_wi" template rows from oldWiId to newWiId, then removes the old ES_WorkItem
    /// row. This runs on a separate accessor that it commits itself, apart from this object's dba.
    /// </summary>
    private void UpdateDataTableWiId(string rtId, string oldWiId, string newWiId)
    {
        IDBAccessor xdba = DBHelper.CreateDba(st);
        string sql;
        cESParams prams;
        foreach (var rt in _GetRtts(rtId))
        {
            // Only tables marked Created are updated, and the table name goes through
            // AddSquareBrackets for the accessor's DBMS type.
            if (rt.Created)
            {
                sql = "update {0} set ExcelServerWiId = ? where ExcelServerWiId = ?";
                sql = String.Format(sql, SqlHelper.AddSquareBrackets(rt.Name + "_wi", xdba.DBMSType));
                prams = new cESParams();
                prams.SetText(0, "ExcelServerWiId", newWiId);
                prams.SetText(1, "ExcelServerWiId1", oldWiId);
                xdba.ExecSql(ref sql, prams);
            }
        }
        // Deletes the ES_WorkItem row of the old id once its data rows point at the new one, then
        // commits both steps through xdba.
        sql = "delete ES_WorkItem where wiId = ?";
        prams = new cESParams();
        prams.SetText(0, "WiId", oldWiId);
        xdba.ExecSql(ref sql, prams);
        xdba.CommitTrans();
    }
}
