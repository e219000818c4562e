/*
 * Keeps one synchronisation setting per database and moves sync data between machines. The setting
 * lives in ES_SyncSetting, with distribution-server, sub-server, subscribe-scope and schedule rows
 * around it, all handled through the BOSet table framework. Save writes the setting and a fresh
 * pending schedule in one transaction. CreateSyncInfo uploads an XML of each sub-server's scopes
 * to a distribution server, and RefreshSyncInfo later applies that XML on the subscribing side.
 * ExportSysTab writes changed es_ rows, with blob files, under SysData for each sub-server, and
 * ImportSysTab applies those files and then alters physical tables to match. These paths share one
 * XmlDocument and its root element, and each one rebuilds or reloads them, so a document does not
 * outlive the next such call.
 */
using GaldeNix;
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

/// <summary>
/// Repository for the sync setting business object. GetBO_ and SetBO_ are disabled, so every
/// mapping between rows and objects goes through the private _GetBO* and _SetBO* helpers below.
/// </summary>
public class ESSyncSettingRepo : BOSet
{
    /// <summary>
    /// Refreshed from the shared NFSCmd.g_oNFSCmd by _GetNFSCmd. Each method that lists, downloads
    /// or uploads files calls _GetNFSCmd first, directly or through GetSyncInfo.
    /// </summary>
    private NFS_Cmd m_oNFSCmd;
    /// <summary>
    /// Working document shared by ChangeServerName, RefreshSyncInfo_, _CreateSyncInfo,
    /// ExportSysTab, CreateNode and ImportSysTab. The directory listings returned by ListFile are
    /// parsed into it as well.
    /// </summary>
    private XmlDocument m_oXml = new XmlDocument();
    /// <summary>
    /// The constructor creates this element without attaching it. It is attached only by InitXml,
    /// or replaced by the "Root" element of a loaded file.
    /// </summary>
    private XmlElement m_oRoot;//m_oXml的根节点
    /// <summary>
    /// System log repository. Connect connects it to the same state, and Save adds a user-operation
    /// entry through it after a successful commit.
    /// </summary>
    private ESSysLogRepo m_oESSysLogRepo = new ESSysLogRepo();

    /// <summary>
    /// Init_ must run before anything else so that MainTable and every SubTable lookup find their
    /// definitions.
    /// </summary>
    public ESSyncSettingRepo()
    {
        Init_();
        m_oRoot = m_oXml.CreateElement("Root");
    }

    /// <summary>
    /// Gets a usable command object. A cached global that reports a nonzero ErrNumber is discarded
    /// first, then NFSCmd.GetNFSCmd is asked for one using this repository's connection state, and
    /// the global is copied into m_oNFSCmd.
    /// </summary>
    private void _GetNFSCmd()
    {                
        // Dropping a command left in an error state keeps its error number from being read as the
        // result of the next transfer.
        if (NFSCmd.g_oNFSCmd != null && NFSCmd.g_oNFSCmd.ErrNumber != 0)
        {
            NFSCmd.g_oNFSCmd = null;
        }
        NFSCmd.GetNFSCmd(m_oConnState);
        m_oNFSCmd = NFSCmd.g_oNFSCmd;
    }

    /// <summary>
    /// Defines the schema: the main table ES_SyncSetting in ESSystem and four sub tables, each with
    /// its fields and a foreign key back to the main row. Every field here uses the same
    /// display-name resource.
    /// </summary>
    protected override void Init_()
    {
        //init MainTable
        SetMainTable("ES_SyncSetting", "", "", "", "", "ESSystem");
        // SyncId identifies a setting. ES_SubscribeScope and ES_SyncSche link to it by SyncId,
        // ES_SyncSubServer links to it by DB, and ES_DistServer links by DistServerId.
        AddFldInMain("SyncId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInMain("UseSync", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("DB", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("SyncRole", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("ListenPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("DistServerId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("MainServerIp", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("MainServerPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("SubServerName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("SubServerNo", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("Cycle", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("CycleNum", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("Wk", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 7);
        AddFldInMain("Md", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("Tod", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("StartTime", ESDataTypes.Datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("EndTime", ESDataTypes.Datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("InterValUnit", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("Hinterval", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        // SchDesc is written from Schedule.Description() by _SetBO but is never read back by
        // _GetBO.
        AddFldInMain("SchDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("Months", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);

        //distribution server table
        AddSubTable("ES_DistServer", "", "", "", true, Enum_SaveAction.none, Enum_RelaType.One2One);
        AddFldInSub("ES_DistServer", "DistServerId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_DistServer", "DistServerName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_DistServer", "DistServerIp", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_DistServer", "DistServerPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_DistServer", "WinLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_DistServer", "WinPwd", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_DistServer", "RootPath", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        // Joins the main row's DistServerId to ES_DistServer.DistServerId.
        AddFk("ES_DistServer", "DistServerId", "DistServerId");

        //sub server table
        AddSubTable("ES_SyncSubServer", "", "", "", true, Enum_SaveAction.update, Enum_RelaType.One2Many);
        AddFldInSub("ES_SyncSubServer", "SubServerId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_SyncSubServer", "SubServerName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_SyncSubServer", "SubServerNo", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_SyncSubServer", "DB", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFk("ES_SyncSubServer", "DB", "DB", Enum_DelAction.cascade);

        //2017.04.12 ES_SubscribeScope is configed on sub-server, not on dist-server
        AddSubTable("ES_SubscribeScope", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many);
        AddFldInSub("ES_SubscribeScope", "SsId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_SubscribeScope", "SubServerId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_SubscribeScope", "SyncId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_SubscribeScope", "RtId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_SubscribeScope", "FilterSpec", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_SubscribeScope", "FilterDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_SubscribeScope", "Direction", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        // Scope rows are deleted together with their setting. SubServerId groups them per
        // sub-server, and subscriber-side rows written by RefreshSyncInfo_ always use 0.
        AddFk("ES_SubscribeScope", "SyncId", "SyncId", Enum_DelAction.cascade);

        // Schedule rows. Rows with State 0 are the pending ones: GetNeedExecSche returns them and
        // DeleteUnFinishedSche_ removes them. Rows in other states remain as history.
        AddSubTable("ES_SyncSche", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem");
        AddFldInSub("ES_SyncSche", "SyncId", ESDataTypes.Int, "", "", 0);
        AddFldInSub("ES_SyncSche", "SchNo", ESDataTypes.Int, "", "", 0,  true);
        AddFldInSub("ES_SyncSche", "PTime", ESDataTypes.Datetime, "", "", 0);
        AddFldInSub("ES_SyncSche", "ETime", ESDataTypes.Datetime, "", "", 0);
        AddFldInSub("ES_SyncSche", "State", ESDataTypes.Int, "", "", 0);
        AddFldInSub("ES_SyncSche", "Msg", ESDataTypes.String, "", "", 1000);
        AddFk("ES_SyncSche", "SyncId", "SyncId", Enum_DelAction.cascade);

    }

    /// <summary>
    /// Throwing here means any base-class path that relies on this hook fails. This class maps rows
    /// through _GetBO instead.
    /// </summary>
    protected override void GetBO_()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Same as GetBO_: writes go through _SetBO, never through this hook.
    /// </summary>
    protected override void SetBO_()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Declared with new, not override, so a call made through a BOSet reference reaches only the
    /// base Connect and leaves the log repository unconnected.
    /// </summary>
    public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
        m_oESSysLogRepo.Connect(st, otherDB, localDbKey);
    }

    /// <summary>
    /// Builds a setting from main row index and marks it ExistsInDB, so a later Save takes the
    /// Update_ path. The distribution server, sub servers and scopes are then filled from rows
    /// already loaded in the sub tables.
    /// </summary>
    private ESSyncSetting _GetBO(int index = 0)
    {
        ESSyncSetting x = new ESSyncSetting();

        x.ExistsInDB = true;

        x.SyncId = MainTable.GetFldValue<int>("SyncId", index);
        // UseSync is stored as an int; any nonzero value reads as true.
        x.UseSync = MainTable.GetFldValue<int>("UseSync", index) != 0;
        x.DB = MainTable.GetFldValue<string>("DB", index);
        x.SyncRole = (CESEnum_SyncRole)MainTable.GetFldValue<int>("SyncRole", index);
        x.ListenPort = MainTable.GetFldValue<int>("ListenPort", index);
        x.DistServerId = MainTable.GetFldValue<int>("DistServerId", index);
        x.MainServerIp = MainTable.GetFldValue<string>("MainServerIp", index);
        x.MainServerPort = MainTable.GetFldValue<int>("MainServerPort", index);
        x.SubServerName = MainTable.GetFldValue<string>("SubServerName", index);
        x.SubServerNo = MainTable.GetFldValue<string>("SubServerNo", index);
        x.Schedule.Cycle = (CESEnum_TimeUnit)MainTable.GetFldValue<int>("Cycle", index);
        x.Schedule.CycleNum = MainTable.GetFldValue<int>("CycleNum", index);
        x.Schedule.Wks = MainTable.GetFldValue<string>("Wk", index);
        x.Schedule.MonthDay = MainTable.GetFldValue<int>("Md", index);
        x.Schedule.TimesOneDay = MainTable.GetFldValue<int>("Tod", index);
        x.Schedule.StartTime = MainTable.GetFldValue<DateTime>("StartTime", index);
        x.Schedule.EndTime = MainTable.GetFldValue<DateTime>("EndTime", index);
        x.Schedule.ValUnit = MainTable.GetFldValue<int>("IntervalUnit", index);
        x.Schedule.Interval = MainTable.GetFldValue<int>("HInterval", index);
        x.Schedule.Months = MainTable.GetFldValue<string>("Months", index);

        // The order matters: _GetBO_SubscribeScope creates one dictionary key per sub-server, so
        // _GetBO_SubServer must have filled SubServers first.
        _GetBO_DistServer(ref x);
        _GetBO_SubServer(ref x);
        _GetBO_SubscribeScope(ref x);

        return x;
    }

    /// <summary>
    /// Scans every loaded ES_DistServer row for the setting's DistServerId. If several rows match,
    /// the last one wins. If none match, DistServer keeps whatever the new setting was constructed
    /// with.
    /// </summary>
    private void _GetBO_DistServer(ref ESSyncSetting x)
    {
        BOTable tblDistServer = SubTable("ES_DistServer");
        for (int i = 0; i < tblDistServer.RecordNum; i++)
        {
            if (x.DistServerId == tblDistServer.GetFldValue<int>("DistServerId", i))
            {
                x.DistServer.DistServerId = tblDistServer.GetFldValue<int>("DistServerId", i);
                // Keeps the key as loaded, in the same way SsId_0 and SubServerNo_0 do for their
                // rows.
                x.DistServer.DistServerId_0 = x.DistServer.DistServerId;
                x.DistServer.DistServerName = tblDistServer.GetFldValue<string>("DistServerName", i);
                x.DistServer.DistServerIp = tblDistServer.GetFldValue<string>("DistServerIp", i);
                x.DistServer.DistServerPort = tblDistServer.GetFldValue<int>("DistServerPort", i);
                x.DistServer.WinLogin = tblDistServer.GetFldValue<string>("WinLogin", i);
                x.DistServer.WinPwd = tblDistServer.GetFldValue<string>("WinPwd", i);
                x.DistServer.RootPath = tblDistServer.GetFldValue<string>("RootPath", i);
                x.DistServer.ExistsInDB = true;
            }
        }
    }

    /// <summary>
    /// Copies row i with no matching check. DistServerExists relies on this after a filtered
    /// GetOne, where the row it needs is row 0.
    /// </summary>
    private void _GetBO_DistServer(ref ESDistServer x, int i = 0)
    {
        BOTable tblDistServer = SubTable("ES_DistServer");
        x.DistServerId = tblDistServer.GetFldValue<int>("DistServerId",i);
        x.DistServerId_0 = x.DistServerId;
        x.DistServerName = tblDistServer.GetFldValue<string>("DistServerName",i);
        x.DistServerIp = tblDistServer.GetFldValue<string>("DistServerIp",i);
        x.DistServerPort = tblDistServer.GetFldValue<int>("DistServerPort",i);
        x.WinLogin = tblDistServer.GetFldValue<string>("WinLogin",i);
        x.WinPwd = tblDistServer.GetFldValue<string>("WinPwd",i);
        x.RootPath = tblDistServer.GetFldValue<string>("RootPath",i);
        x.ExistsInDB = true;
    }

    /// <summary>
    /// Adds every loaded sub-server row whose DB equals the setting's DB, keyed by SubServerName
    /// together with SubServerId. An empty table leaves SubServers untouched.
    /// </summary>
    private void _GetBO_SubServer(ref ESSyncSetting x)
    {
        BOTable tblSub = SubTable("ES_SyncSubServer");
        if (tblSub.RecordNum == 0)
        {
            return;
        }

        ESSyncSubServer item;
        //按照DB获取相应的子机
        for (int i = 0; i < tblSub.RecordNum; i++)
        {
            // The comparison ignores case: a setting DB of "Sales" matches a row DB of "SALES".
            if (x.DB.ToLower() == tblSub.GetFldValue<string>("DB",i).ToLower())
            {
                item = new ESSyncSubServer();
                item.SubServerId = tblSub.GetFldValue<int>("SubServerId",i);
                item.SubServerName = tblSub.GetFldValue<string>("SubServerName", i);
                item.SubServerNo = tblSub.GetFldValue<string>("SubServerNo",i);
                item.SubServerNo_0 = item.SubServerNo;
                item.DB = tblSub.GetFldValue<string>("DB",i);
                x.SubServers.Add(item.SubServerName, item, item.SubServerId);
            }
        }
    }

    /// <summary>
    /// Builds Scopes as a map from sub-server id to that sub-server's scope collection. Keys are
    /// seeded with null, rows with this SyncId are added under their SubServerId, and a collection
    /// is created only when its first row arrives. All RtIds are then resolved to display names
    /// with one query against the setting's database.
    /// </summary>
    private void _GetBO_SubscribeScope(ref ESSyncSetting x)
    {

        Dictionary<int, ESSubscribeScopes> dataScopes = new Dictionary<int, ESSubscribeScopes>();
        // On a Subscriber, all scope rows carry SubServerId 0, so a single key 0 is seeded.
        if (x.SyncRole == CESEnum_SyncRole.Subscriber)
        {
            dataScopes.Add(0, null);
        }
        else
        {
            // With no sub servers the method returns before Scopes is assigned, so x.Scopes keeps
            // its initial value.
            if(x.SubServers.Count == 0)
            {
                return;
            }
            // One null entry per sub-server, so _CreateSyncInfo can index Scopes by every
            // SubServerId even when a sub-server has no scopes.
            for (int i = 0; i < x.SubServers.Count; i++)
            {
                dataScopes.Add(x.SubServers.Item(i).SubServerId, null);
            }
        }

        string w = "";

        ESSubscribeScope item;

        BOTable tblScope = SubTable("ES_SubscribeScope");
        for (int i = 0; i < tblScope.RecordNum; i++)
        {
            if (tblScope.GetFldValue<int>("SyncId",i) == x.SyncId)
            {
                item = new ESSubscribeScope();
                item.SsId = tblScope.GetFldValue<int>("SsId",i);
                item.SsId_0 = item.SsId;
                item.SubServerId = tblScope.GetFldValue<int>("SubServerId",i);
                item.SyncId = tblScope.GetFldValue<int>("SyncId",i);
                item.RtId = tblScope.GetFldValue<string>("RtId",i);
                item.FilterSpec = tblScope.GetFldValue<string>("FilterSpec",i);
                item.FilterDesc = tblScope.GetFldValue<string>("FilterDesc",i);
                item.Direction = (CESEnum_SyncDirection)(tblScope.GetFldValue<int>("Direction",i));
                // A row whose SubServerId was not seeded makes the indexer throw. GetOne and
                // GetList catch the exception and report it through SetErr.
                if (dataScopes[item.SubServerId] == null)
                {
                    dataScopes[item.SubServerId] = new ESSubscribeScopes();
                }
                dataScopes[item.SubServerId].Add(item.RtId, item, item.SsId);

                // Appends each RtId to w with a comma separator, building a list such as "R1,R2"
                // for the single name lookup.
                Pubfunc.f_appItemToList(item.RtId, ref w, ",", false);
            }
        }
        // Scopes is assigned before the name lookup, so an early return below still leaves the
        // loaded scopes on the setting.
        x.Scopes = dataScopes;

        if (!string.IsNullOrEmpty(w))
        {
            // A temporary repository connected to the setting's own database, because the RtIds
            // belong to that database.
            cTmpRepo tmpRepo = new cTmpRepo();
            tmpRepo.Connect(st, x.DB);

            Dictionary<string, string> names = tmpRepo.GetRtNames(w);

            // A null result leaves every RtName unset, but no error is recorded.
            if (names == null)
            {
                return;
            }

            // Null entries are sub servers with no scopes and are skipped. RtName is set only for
            // RtIds that the lookup returned.
            foreach (int subSid in x.Scopes.Keys)
            {
                if (x.Scopes[subSid] != null)
                {
                    foreach (ESSubscribeScope oScope in x.Scopes[subSid])
                    {
                        if (names.ContainsKey(oScope.RtId))
                        {
                            oScope.RtName = names[oScope.RtId];
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fills x from schedule row index. An empty table leaves x unchanged.
    /// </summary>
    private void _GetBO_SyncSche(ref ESSyncSche x, int index = 0)
    {
        BOTable tblSche = SubTable("ES_SyncSche");
        if(tblSche.RecordNum == 0)
        {
            return;
        }
        x.SyncId = tblSche.GetFldValue<int>("SyncId",index);
        x.SchNo = tblSche.GetFldValue<int>("SchNo",index);
        x.Ptime = tblSche.GetFldValue<DateTime>("Ptime",index);
        x.ETime = tblSche.GetFldValue<DateTime>("ETime",index);
        // State is stored as an int and cast to CESEnum_SyncScheState.
        x.State = (CESEnum_SyncScheState)tblSche.GetFldValue<int>("State",index);
        x.Msg = tblSche.GetFldValue<string>("Msg",index);
    }

    /// <summary>
    /// Writes the setting into main row index, then stages sub servers, scopes and distribution row
    /// 0. Save reaches it through Add_ and Update_.
    /// </summary>
    private void _SetBO(ESSyncSetting x, int index = 0)
    {
        MainTable.SetFldValue("SyncId", x.SyncId, x.SyncId, index);
        // UseSync is stored as 1 or 0.
        MainTable.SetFldValue("UseSync", x.UseSync == true ? 1 : 0, index);
        MainTable.SetFldValue("DB", x.DB, index);
        MainTable.SetFldValue("SyncRole", (int)x.SyncRole, index);
        MainTable.SetFldValue("ListenPort", x.ListenPort, index);
        MainTable.SetFldValue("DistServerId", x.DistServerId, index);
        MainTable.SetFldValue("MainServerIp", x.MainServerIp, index);
        MainTable.SetFldValue("MainServerPort", x.MainServerPort, index);
        MainTable.SetFldValue("SubServerName", x.SubServerName, index);
        MainTable.SetFldValue("SubServerNo", x.SubServerNo, index);
        MainTable.SetFldValue("Cycle", (int)x.Schedule.Cycle, index);
        MainTable.SetFldValue("CycleNum", (int)x.Schedule.CycleNum, index);
        MainTable.SetFldValue("Wk", x.Schedule.Wks, index);
        MainTable.SetFldValue("Md", x.Schedule.MonthDay, index);
        MainTable.SetFldValue("Tod", x.Schedule.TimesOneDay, index);
        MainTable.SetFldValue("StartTime", x.Schedule.StartTime, index);
        MainTable.SetFldValue("EndTime", x.Schedule.EndTime, index);
        MainTable.SetFldValue("IntervalUnit", x.Schedule.ValUnit, index);
        MainTable.SetFldValue("HInterval", x.Schedule.Interval, index);
        // The description is computed from the schedule at save time; no such field exists on the
        // object.
        MainTable.SetFldValue("SchDesc", x.Schedule.Description(), index);
        MainTable.SetFldValue("Months", x.Schedule.Months, index);

        // Sub servers are written first, then scopes (which need x.SyncId already set), then the
        // one distribution-server row.
        _SetBO_SubServer(x.SubServers);

        _SetBO_SubscribeScope(x);
        _SetBO_DistServer(x.DistServer, 0);
    }

    /// <summary>
    /// The distribution table is one-to-one, so callers use row 0.
    /// </summary>
    private void _SetBO_DistServer(ESDistServer x, int i = 0)
    {
        BOTable tblDistServer = SubTable("ES_DistServer");
        
        tblDistServer.SetFldValue("DistServerId", x.DistServerId, i);
        tblDistServer.SetFldValue("DistServerName", x.DistServerName, i);
        tblDistServer.SetFldValue("DistServerIp", x.DistServerIp, i);
        tblDistServer.SetFldValue("DistServerPort", x.DistServerPort, i);
        tblDistServer.SetFldValue("WinLogin", x.WinLogin, i);
        tblDistServer.SetFldValue("WinPwd", x.WinPwd, i);
        tblDistServer.SetFldValue("RootPath", x.RootPath, i);
    }

    /// <summary>
    /// Flattens the scopes of every sub-server into consecutive rows starting at 0. For example,
    /// two sub servers with 2 and 1 scopes produce rows 0, 1 and 2, all stamped with x.SyncId.
    /// </summary>
    private void _SetBO_SubscribeScope(ESSyncSetting x)
    {
        // An empty map stages no scope rows at all.
        if (x.Scopes.Count == 0)
        {
            return;
        }

        // Sets the database on the connection state used for id requests to MainTable's database,
        // so new SsIds come from the settings database.
        CESTypeConnState dba = this.m_oConnState;
        if(dba.db != MainTable.Db)
        {
            dba.db = MainTable.Db;
        }

        // Row index i runs across all sub servers rather than restarting for each one.
        BOTable tblScope = SubTable("ES_SubscribeScope");
        int i = 0;
        //按照DB获取相应的数据\规则关系，来进行保存
        foreach (int subSid in x.Scopes.Keys)
        {
            if (x.Scopes[subSid] != null)
            {
                foreach (ESSubscribeScope oScope in x.Scopes[subSid])
                {
                    // SsId 0 marks a scope that has not been saved. The new id is written back
                    // onto oScope, so the caller's object carries it after Save.
                    if (oScope.SsId == 0)
                    {
                        oScope.SsId = DBHelper.GetSysId(dba, CESEnum_SysId.SysIdSsId,1);
                    }

                    // Passes the loaded SsId_0 together with the current SsId, matching how the
                    // loader fills both.
                    tblScope.SetFldValue("SsId", oScope.SsId, oScope.SsId_0, i);
                    tblScope.SetFldValue("SubServerId", oScope.SubServerId, i);
                    tblScope.SetFldValue("SyncId", x.SyncId, i);
                    tblScope.SetFldValue("RtId", oScope.RtId, i);
                    tblScope.SetFldValue("FilterSpec", oScope.FilterSpec, i);
                    tblScope.SetFldValue("FilterDesc", oScope.FilterDesc, i);
                    tblScope.SetFldValue("Direction", (int)oScope.Direction, i);
                    i++;
                }
            }
        }
    }

    /// <summary>
    /// Writes each sub-server to consecutive rows starting at 0, in enumeration order.
    /// </summary>
    private void _SetBO_SubServer(ESSyncSubServers servers)
    {
        BOTable tblSub = SubTable("ES_SyncSubServer");
        //需要把子机的下的DB 也要保存
        int i = 0;
        foreach (ESSyncSubServer item in servers)
        {
            tblSub.SetFldValue("SubServerId", item.SubServerId, i);
            tblSub.SetFldValue("SubServerName", item.SubServerName, i);
            tblSub.SetFldValue("SubServerNo", item.SubServerNo, i);
            tblSub.SetFldValue("DB", item.DB, i);
            i++;
        }
    }

    /// <summary>
    /// Stages row i of the schedule table. CompleteSche uses it to write a finished run back before
    /// Update2DB.
    /// </summary>
    private void _SetBO_SyncSche(ESSyncSche x, int i = 0)
    {
        BOTable tblSche = SubTable("ES_SyncSche");

        tblSche.SetFldValue("SyncId", x.SyncId, x.SyncId, i);
        tblSche.SetFldValue("SchNo", x.SchNo, x.SchNo, i);
        tblSche.SetFldValue("Ptime", x.Ptime, i);
        tblSche.SetFldValue("ETime", x.ETime, i);
        tblSche.SetFldValue("State", x.State, i);
        tblSche.SetFldValue("Msg", x.Msg, i);
    }

    /// <summary>
    /// Loads the setting for a database. It returns null both when no row matches and on failure.
    /// ClearErr runs first, so after a null result an empty error state means "not found".
    /// </summary>
    public ESSyncSetting GetOne(string db)
    {
        try
        {
            ClearErr();
            ClearValuesAndFilter();
            // Filters the main table by DB after clearing previous values and filters, so no
            // filter left by an earlier call can leak in.
            MainTable.SetFilter("DB", db);
            if (!GetOne(false))
            {
                ThrowError(MainTable.ErrInfo);
            }
            // No matching setting gives null without setting an error.
            if (MainTable.RecordNum == 0)
            {
                return null;
            }
            // Only the first row is mapped, even if more than one setting shares this DB.
            return _GetBO(0);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncSettingRepo.GetOne:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Same flow as GetOne(string), filtered by SyncId instead of DB.
    /// </summary>
    public ESSyncSetting GetOne(int syncId)
    {
        try
        {
            ClearErr();

            ClearValuesAndFilter();
            MainTable.SetFilter("SyncId", syncId);
            if (!GetOne(false))
            {
                ThrowError(MainTable.ErrInfo);
            }
            if (MainTable.RecordNum == 0)
            {
                return null;
            }
            return _GetBO(0);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncSettingRepo.GetOne:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Lists settings, optionally by role. CESEnum_SyncRole.All applies no role filter. Each row
    /// goes through _GetBO, so sub-server and scope data are mapped for every setting.
    /// </summary>
    public ESSyncSettings GetList(CESEnum_SyncRole role = CESEnum_SyncRole.All)
    {
        try
        {
            ClearValuesAndFilter();

            if (role != CESEnum_SyncRole.All)
            {
                MainTable.SetFilter("SyncRole", (int)role);
            }

            if (!GetList(true, false))
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }


            // The collection is keyed by DB together with SyncId.
            ESSyncSettings list = new ESSyncSettings();
            ESSyncSetting x;

            for (int i = 0; i < MainTable.RecordNum; i++)
            {

                x = new ESSyncSetting();
                x = _GetBO(i);
                list.Add(x.DB, x, x.SyncId);
            }
            return list;

        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncSettingRepo.GetList:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// 获取Distrubution服务器列表
    /// </summary>
    /// <returns></returns>
    public ESDistServers GetDistServers()
    {
        // Reads every ES_DistServer row, unfiltered and independent of any setting. It returns
        // null and records the table error if the query fails.
        BOTable tblDistServer = SubTable("ES_DistServer");
        tblDistServer.ClearValuesAndFilter();

        if (!tblDistServer.GetList())
        {
            SetErr(tblDistServer.ErrInfo);
            return null;
        }

        ESDistServers dists = new ESDistServers();
        ESDistServer item;
        for (int i = 0; i < tblDistServer.RecordNum; i++)
        {
            // These items are not marked ExistsInDB and do not get DistServerId_0, unlike the
            // items built by the _GetBO_DistServer overloads.
            item = new ESDistServer();
            item.DistServerId = tblDistServer.GetFldValue<int>("DistServerId",i);
            item.DistServerName = tblDistServer.GetFldValue<string>("DistServerName", i);
            item.DistServerIp = tblDistServer.GetFldValue<string>("DistServerIp", i);
            item.DistServerPort = tblDistServer.GetFldValue<int>("DistServerPort", i);
            item.WinLogin = tblDistServer.GetFldValue<string>("WinLogin", i);
            item.WinPwd = tblDistServer.GetFldValue<string>("WinPwd", i);
            item.RootPath = tblDistServer.GetFldValue<string>("RootPath", i);

            // Keyed by DistServerName together with DistServerId.
            dists.Add(item.DistServerName, item, item.DistServerId);
        }
        return dists;
    }

    /// <summary>
    /// 根据Distribution服务器的名称判断其是否存在
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public bool DistServerExists(string name, ref ESDistServer dist)
    {
        // Looks up a distribution server by name. When found, its row 0 is copied into dist. When
        // not found, dist is left as passed in, which RefreshSyncInfo_ relies on to tell a new
        // server from an existing one.
        BOTable tblDistServer = SubTable("ES_DistServer");
        tblDistServer.ClearValuesAndFilter();
        tblDistServer.SetFilter("DistServerName", name);
        if (!tblDistServer.GetOne())
        {
            ThrowError(tblDistServer.ErrInfo);
        }

        if (tblDistServer.RecordNum > 0)
        {
            _GetBO_DistServer(ref dist);
        }

        // True when at least one row matches the name.
        return tblDistServer.RecordNum > 0;
    }

    /// <summary>
    /// 保存同步配置信息，包括定时计划
    /// </summary>
    /// <param name="syncSetting"></param>
    /// <returns></returns>
    public bool Save(ESSyncSetting syncSetting)
    {
        // Saves inside one transaction: the setting rows, pending schedules replaced by one for
        // the next run, and the listen port for a Publisher. AfterSave_ and the log entry run only
        // after a successful commit. The finally block passes inTrans to EndTrans on every path,
        // including exceptions.
        bool inTrans = false;
        try
        {
            ClearValuesAndFilter();
            // BeginTrans receives the flag by ref, so the finally block can tell whether a
            // transaction was opened.
            BeginTrans(ref inTrans);

            // ExistsInDB is set by _GetBO, so settings that were loaded are updated and new ones
            // are added.
            if (syncSetting.ExistsInDB)
            {
                Update_(syncSetting);
            }
            else
            {
                Add_(syncSetting);
            }

            // This must come after Add_, because for a new setting Add_ has only just assigned
            // SyncId.
            RefreshSche_(syncSetting.SyncId, syncSetting.Schedule);

            // The listen port is copied to the rows chosen by RefreshListenPort only when this
            // setting is a Publisher.
            if(syncSetting.SyncRole == CESEnum_SyncRole.Publisher)
            {
                RefreshListenPort(syncSetting.ListenPort);
            }

            // A failed commit returns false without calling AfterSave_ and without writing a log
            // entry.
            if (!CommitTrans(ref inTrans))
            {
                return false;
            }
            syncSetting.AfterSave_();
            syncSetting.DistServer.AfterSave_();

            // The same resource text is used as both message arguments of the log entry.
            ESLogItem item = new ESLogItem(ResourceExternal.Name(36620), ResourceExternal.Name(36620), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            m_oESSysLogRepo.Add(item);
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncSettingRepo.Save:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(inTrans);
        }
    }

    /// <summary>
    /// Gets a new SyncId, gives the setting a distribution-server id if it has none, stages
    /// everything through _SetBO and adds the main row. The distribution row is then inserted or
    /// updated separately. Example: DistServerId 0 and a new id of 7 set both setting.DistServerId
    /// and DistServer.DistServerId to 7, and the row is inserted.
    /// </summary>
    private void Add_(ESSyncSetting syncSetting)
    {
        // The new SyncId is assigned before _SetBO, so the main row and every staged scope row
        // carry it.
        int sid = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdSyncId);
        syncSetting.SyncId = sid;

        bool needAdd = false;
        // DistServerId 0 means the distribution server is not saved yet, so its row is inserted
        // rather than updated.
        if (syncSetting.DistServerId == 0)
        {
            syncSetting.DistServerId = DBHelper.GetSysId(st, CESEnum_SysId.SysIdDistServerId);
            syncSetting.DistServer.DistServerId = syncSetting.DistServerId;
            needAdd = true;
        }

        // Stages the main row and all sub-table rows before Add writes the main record.
        _SetBO(syncSetting);
        if (!Add())
        {
            ThrowError(MainTable.ErrInfo);
        }

        // The distribution table is written here because its save action was declared as none in
        // Init_.
        BOTable tbl = SubTable("ES_DistServer");

        if (needAdd)
        {
            if (!tbl.Add2DB())
            {
                ThrowError(MainTable.ErrInfo);
            }
        }
        else if (!tbl.Update2DB())
        {
            ThrowError(MainTable.ErrInfo);
        }
    }

    /// <summary>
    /// Same distribution-server handling as Add_. Before staging, every scope's FilterSpec is
    /// regenerated from its FilterDesc. tableNamePair and fldNamePairs are passed down to the
    /// filter rule as its replacement arguments.
    /// </summary>
    private void Update_(ESSyncSetting syncSetting, string tableNamePair = "", string fldNamePairs = "")
    {
        bool needAdd = false;
        // A setting saved before it had a distribution server gets one here, with the same id rule
        // as Add_.
        if (syncSetting.DistServerId == 0)
        {
            syncSetting.DistServerId = DBHelper.GetSysId(st, CESEnum_SysId.SysIdDistServerId);
            syncSetting.DistServer.DistServerId = syncSetting.DistServerId;
            needAdd = true;
        }

        // Must run before _SetBO so that the regenerated specs are the ones staged into
        // ES_SubscribeScope.
        _GenerateSpec(ref syncSetting, tableNamePair, fldNamePairs);

        _SetBO(syncSetting);
        if (!Update())
        {
            ThrowError(MainTable.ErrInfo);
        }
        //update DistServer table which is not mastertable
        BOTable distTbl = SubTable("ES_DistServer");
        if (needAdd)
        {
            if (!distTbl.Add2DB())
            {
                ThrowError(MainTable.ErrInfo);
            }
        }
        else if (!distTbl.Update2DB())
        {
            ThrowError(MainTable.ErrInfo);
        }
    }

    /// <summary>
    /// For every scope of every sub-server, builds a cRuleSyncFilter from the RtId and FilterDesc
    /// and stores the resulting spec into FilterSpec. A null or empty Scopes map leaves the setting
    /// unchanged.
    /// </summary>
    private void _GenerateSpec(ref ESSyncSetting s, string tableNamePair = "", string fldNamePairs = "")
    {
        if (s.Scopes == null || s.Scopes.Count == 0)
        {
            return;
        }

        CESTypeConnState dba;
        cRuleSyncFilter rule;
        string spec = "";
        foreach (int subSid in s.Scopes.Keys)
        {
            if (s.Scopes[subSid] != null)
            {
                foreach (ESSubscribeScope p in s.Scopes[subSid])
                {
                    // The rule is evaluated against the setting's own database, so the connection
                    // state gets s.DB.
                    dba = m_oConnState;
                    dba.db = s.DB;
                    // A new rule object per scope keeps one scope's condition from carrying over
                    // to the next.
                    rule = new cRuleSyncFilter();
                    rule.RtId = p.RtId;
                    rule.FilterCond = p.FilterDesc;
                    spec = _GenerateSpec(dba, rule, p.RtId, tableNamePair, fldNamePairs);
                    p.FilterSpec = spec;
                }
            }
        }
    }

    /// <summary>
    /// Asks the rule for its spec using the given connection state and replacement names.
    /// </summary>
    private string _GenerateSpec(CESTypeConnState st, cRuleSyncFilter rule, string rtId, string replaceDtName = "", string replaceFldNames= "")
    {
        string spec = rule.GetSpec_(st, replaceDtName, replaceFldNames);
        // An empty spec counts as a failure and is reported with the rule's ErrInfo.
        if (string.IsNullOrEmpty(spec))
        {
            ThrowError(rule.ErrInfo);
        }

        return spec;
    }

    /// <summary>
    /// Reloads the setting for db inside a transaction and saves it again through Update_, so every
    /// FilterSpec is rebuilt with the given table and field replacement pairs. Errors are reported
    /// only through SetErr.
    /// </summary>
    public void RefreshSpec(string db, string tableNamePair, string fldNamePairs)
    {
        bool inTrans = false;
        try
        {
            BeginTrans(ref inTrans);

            // GetOne catches its own failures and returns null, so a load error also ends at the
            // early return below, with the error already recorded.
            ESSyncSetting s = GetOne(db);
            if(s == null)
            {
                return;
            }

            // ExistsInDB is true after GetOne, so Update_ is the right path here.
            Update_(s, tableNamePair, fldNamePairs);

            CommitTrans(ref inTrans);
            return;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncSettingRepo.RefreshSpec:" + ex.Message, CESEnum_ErrType.Customed);
            return;
        }
        finally
        {
            EndTrans(inTrans);
        }
    }

    /// <summary>
    /// 停止Distribution服务器
    /// </summary>
    /// <param name="syncId"></param>
    /// <returns></returns>
    public bool StopUseSync(int syncId)
    {
        // Turns synchronisation off for a setting and removes its pending schedules in one
        // transaction.
        bool inTrans = false;
        try
        {
            ClearFilter();
            MainTable.SetFilter("SyncId", syncId);
            // The value is staged in row 0 before the transaction starts; the filter selects which
            // stored row is updated.
            MainTable.SetFldValue("UseSync", 0, 0);

            BeginTrans(ref inTrans);
            // UseSync is named as the only column to write, so the other staged fields are not
            // touched.
            if (!MainTable.Update2DB(-1, "", "UseSync"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            // Removing State 0 rows stops GetNeedExecSche from returning runs for a stopped
            // setting.
            DeleteUnFinishedSche_(syncId);

            if (!CommitTrans(ref inTrans))
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncSettingRepo.StopUseSync:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(inTrans);
        }
    }

    /// <summary>
    /// 删除Distribution服务器
    /// </summary>
    /// <param name="syncId"></param>
    /// <returns></returns>
    public bool Delete(int syncId)
    {
        // Deletes the setting by SyncId inside a transaction. The cascade keys declared in Init_
        // cover sub servers, scopes and schedules.
        bool inTrans = false;
        try
        {
            ClearFilter();           
            MainTable.SetFilter("SyncId", syncId);

            BeginTrans(ref inTrans);           
            if (!Delete(true, true, true))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            BOTable tbl = SubTable("ES_DistServer");
            tbl.SetFilter("DistServerName", string.Empty);
            if(!tbl.Delete())
            {
                SetErr(tbl.ErrInfo);
                return false;
            }

            if (!CommitTrans(ref inTrans))
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncSettingRepo.Delete:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(inTrans);
        }
    }

    /// <summary>
    /// 解除与Distribution服务器的连接关系
    /// </summary>
    /// <param name="subServerIds"></param>
    /// <returns></returns>
    public bool DeleteSubServer(string subServerIds)
    {
        // subServerIds is a comma list such as "3,5". Those sub-server rows and every scope that
        // references them are deleted in one transaction.
        bool inTrans = false;
        try
        {
            string[] ids = subServerIds.Split(',');
            ClearFilter();
            BeginTrans(ref inTrans);

            BOTable tblSubServer = SubTable("ES_SyncSubServer");
            // SetFilterIn receives the raw comma list as the IN set.
            tblSubServer.SetFilterIn("SubServerId", subServerIds);
            if(!tblSubServer.Delete())
            {
                SetErr(tblSubServer.ErrInfo);
                return false;
            }

            // Scopes are matched on SubServerId, the same ids used for the sub-server rows.
            tblSubServer = SubTable("ES_SubscribeScope");
            tblSubServer.SetFilterIn("SubServerId", subServerIds);
            if(!tblSubServer.Delete())
            {
                SetErr(tblSubServer.ErrInfo);
                return false;
            }

            if (!CommitTrans(ref inTrans))
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncSettingRepo.DeleteSubServer:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(inTrans);
        }
    }

    /// <summary>
    /// 注册子机信息
    /// </summary>
    /// <param name="subServerName"></param>
    /// <param name="db"></param>
    /// <returns></returns>
    public bool RegistSubServer(string subServerName, string db)
    {
        // Registers a sub-server name for a database in one transaction. Three conditions apply: a
        // setting row with SyncRole 0 must exist for db (error 36621 otherwise), the name must be
        // unused (error 36622), and the new row gets an id from DBHelper.GetSysId. SubServerNo is
        // left unset.
        bool inTrans = false;
        try
        {
            BeginTrans(ref inTrans);
            MainTable.ClearValuesAndFilter();

            // Both filters apply, so only a setting row for this DB with SyncRole 0 qualifies.
            MainTable.SetFilter("DB", db);
            MainTable.SetFilter("SyncRole", 0);
            if (!MainTable.GetOne())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            if (MainTable.RecordNum == 0)
            {
                SetErr(ResourceExternal.ErrMsg(36621, db), CESEnum_ErrType.Customed);
                return false;
            }

            // Clears the sub table before the name check so no filter from an earlier call is
            // combined with it.
            BOTable subSrvTbl = SubTable("ES_SyncSubServer");
            subSrvTbl.ClearValuesAndFilter();
            subSrvTbl.SetFilter("SubServerName", subServerName);
            if (!subSrvTbl.GetOne())
            {
                SetErr(subSrvTbl.ErrInfo);
                return false;
            }

            // The name check uses no DB filter, so a name must be unique across all databases.
            if (subSrvTbl.RecordNum > 0)
            {
                SetErr(ResourceExternal.ErrMsg(36622, subServerName), CESEnum_ErrType.Customed);
                return false;
            }

            // Clears the lookup filter and values, so row 0 holds only the new registration.
            subSrvTbl.ClearValuesAndFilter();
            subSrvTbl.SetFldValue("SubServerId", DBHelper.GetSysId(st, CESEnum_SysId.SysIdDistServerId, 1, ""), 0);
            subSrvTbl.SetFldValue("SubServerName", subServerName, 0);
            subSrvTbl.SetFldValue("DB", db, 0);

            if (!subSrvTbl.Add2DB())
            {
                SetErr(subSrvTbl.ErrInfo);
                return false;
            }

            if (!CommitTrans(ref inTrans))
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncSettingRepo.RegistSubServer:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(inTrans);
        }



    }

    /// <summary>
    /// 修改子机名称信息
    /// </summary>
    /// <param name="subServerName"></param>
    /// <param name="subServerNo"></param>
    /// <returns></returns>
    public bool ChangeServerName(string subServerName, string subServerNo)
    {
        // Renames a sub-server in two phases. First, in a transaction, it checks that the new name
        // is unused, finds the old name by SubServerNo and updates those rows. After the commit it
        // edits the SyncInfo files on every distribution server. Any exception in that second
        // phase is discarded by its empty catch, and the method still returns true.
        bool inTrans = false;
        try
        {
            BeginTrans(ref inTrans);

            BOTable subSrvTbl = SubTable("ES_SyncSubServer");
            subSrvTbl.ClearValuesAndFilter();
            subSrvTbl.SetFilter("SubServerName", subServerName);
            // Looks up the new name, to refuse a rename onto an existing name.
            if (!subSrvTbl.GetOne())
            {
                SetErr(subSrvTbl.ErrInfo);
                return false;
            }

            // The new name exists somewhere, so the rename is refused with error 36622.
            if (subSrvTbl.RecordNum > 0)
            {
                SetErr(ResourceExternal.ErrMsg(36622, subServerName), CESEnum_ErrType.Customed);
                return false;
            }

            subSrvTbl.ClearValuesAndFilter();
            subSrvTbl.SetFilter("SubServerNo", subServerNo);
            // Fetches only SubServerName; the old name is needed to find the matching element in
            // the SyncInfo XML files.
            if (!subSrvTbl.GetOne("SubServerName"))
            {
                SetErr(subSrvTbl.ErrInfo);
                return false;
            }
            string oldName = subSrvTbl.GetFldValue<string>("SubServerName",0);

            // The update is driven by filter: every row with this SubServerNo gets the new name.
            subSrvTbl.ClearValuesAndFilter();
            subSrvTbl.SetFilter("SubServerNo", subServerNo);
            subSrvTbl.SetFldValue("SubServerName", subServerName, 0);
            if (!subSrvTbl.UpdateByFilter("SubServerName"))
            {
                SetErr(subSrvTbl.ErrInfo);
                return false;
            }

            // The database rename is committed before any remote file is touched, so failures in
            // the file phase do not undo it.
            if (!CommitTrans(ref inTrans))
            {
                return false;
            }
            // This inner try wraps the whole file phase, so any exception it raises is dropped
            // instead of reaching the outer catch.
            try
            {
                //修改备机的Distribution节点信息
                ESDistServers servers = GetDistServers();
                int wTimeout = 0;
                string localPath = "";
                string spec;
                string fileList;
                XmlNode rootNode;
                XmlNodeList xnl;
                XmlElement node;
                string tempFlie = "";
                // Gets a command object once before the loop over distribution servers.
                _GetNFSCmd();
                foreach (ESDistServer dist in servers)
                {
                    // Lists the SyncInfo folder under the server's RootPath.
                    spec = Pubfunc.FileSpec(dist.RootPath, "SyncInfo");


                    // The listing comes back as XML with a directory_list root and one file
                    // element per file, parsed below.
                    fileList = m_oNFSCmd.ListFile(dist.DistServerIp, dist.DistServerPort, dist.WinLogin, dist.WinPwd, spec);

                    if (string.IsNullOrEmpty(fileList))
                    {
                        if (m_oNFSCmd.ErrNumber != 0)
                        {
                            SetErr("Error in ChangeServerName:" + m_oNFSCmd.ErrDesc, CESEnum_ErrType.Customed);
                            return false;
                        }
                        return true;
                    }
                    m_oXml.LoadXml(fileList);

                    rootNode = m_oXml.SelectSingleNode("directory_list");
                    if (rootNode != null)
                    {
                        xnl = rootNode.SelectNodes("file");
                        if (xnl != null && xnl.Count != 0)
                        {                            
                            foreach (XmlNode file in xnl)
                            {
                                try
                                {
                                    // Remote files are named <DB>.xml, so dropping ".xml" gives
                                    // the DB for GetSyncInfo. GetSyncInfo downloads to a random
                                    // local name and returns that path, and it writes the remote
                                    // path into the variable named localPath, which the Upload
                                    // below uses as its destination.
                                    string fileName = ((XmlElement)file).GetAttribute("name");
                                    tempFlie = GetSyncInfo(fileName.Replace(".xml", ""), dist, ref localPath);
                                    if (string.IsNullOrEmpty(tempFlie))
                                    {
                                        continue;
                                    }
                                    m_oXml.Load(tempFlie);
                                    m_oRoot = (XmlElement)m_oXml.SelectSingleNode("Root");

                                    node = (XmlElement)m_oRoot.SelectSingleNode(string.Format("SubServers/SubServer[@name='{0}']", oldName));
                                    // A file that has no element for the old name is left alone
                                    // and is not uploaded.
                                    if (node == null)
                                    {
                                        continue;
                                    }
                                    // Only the name attribute changes; the no attribute and the
                                    // element's children stay as they were.
                                    node.SetAttribute("name", subServerName);
                                    m_oXml.Save(tempFlie);

                                    // Sends the edited local copy back to the remote path it was
                                    // downloaded from.
                                    m_oNFSCmd.Upload(dist.DistServerIp, dist.DistServerPort, dist.WinLogin, dist.WinPwd, tempFlie, localPath, false, ref wTimeout);
                                }
                                finally
                                {
                                    // The temporary download is removed whether or not the file
                                    // was edited.
                                    if (File.Exists(tempFlie))
                                    {
                                        File.Delete(tempFlie);
                                    }
                                }
                            }
                        }
                    }

                }
            }
            catch
            {

            }
            

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncSettingRepo.ChangeServerName:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(inTrans);
        }

    }

    /// <summary>
    /// 从所有的Distribution服务器中读取SyncInfo到本服务器
    /// 如果Distribution中的信息与本机中的信息不通，则自动更新本机的配置
    /// </summary>
    /// <returns></returns>
    public bool RefreshSyncInfo()
    {
        // Applies pending SyncInfo for every Subscriber setting and stops at the first failure.
        ClearErr();

        try
        {
            // A null list means GetList has already recorded the error.
            ESSyncSettings ss = GetList(CESEnum_SyncRole.Subscriber);
            if (ss == null)
            {
                return false;
            }
            // No subscriber settings is a success with nothing to do.
            if(ss.Count == 0)
            {
                return true;
            }

            // Each setting is refreshed in its own transaction inside RefreshSyncInfo_.
            foreach (ESSyncSetting tmp in ss)
            {
                if (!RefreshSyncInfo_(tmp))
                {
                    return false;
                }
            }

            return true;

        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncSettingRepo.RefreshSyncInfo:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Applies the SyncInfo entry for one subscriber from its distribution server. It updates the
    /// local SubServerNo, scope rows and distribution server from the file, commits, then removes
    /// the entry from the file and uploads the file back so the entry is not applied twice. If the
    /// distribution server's address details changed, it repeats against the new server. The local
    /// copy is deleted in finally.
    /// </summary>
    public bool RefreshSyncInfo_(ESSyncSetting s)
    {
        bool inTrans = false;

        // Starts true so that paths finding nothing to apply (no SubServers element, or no entry
        // for this sub-server) return success without a commit.
        bool trans = true; 
        string localPath = "";
        try
        {
            BeginTrans(ref inTrans);


            bool distServerChged = false;
            int wTimeout = 0;
            string remotePath = "";
            // GetSyncInfo raises an exception for any download error except a missing remote file.
            // In that case no local file exists, which the next check turns into success.
            localPath = GetSyncInfo(s.DB, s.DistServer, ref remotePath);

            // No SyncInfo file for this DB means there is nothing to apply.
            if (!File.Exists(localPath))
            {
                return true;
            }
            
            int count = 0;
            // Connection state used below for new SsId and DistServerId values.
            CESTypeConnState dba = this.m_oConnState;

            // Loading replaces the shared document, so m_oRoot is re-read from the loaded file.
            m_oXml.Load(localPath);
            m_oRoot = (XmlElement)m_oXml.SelectSingleNode("Root");

            // The file layout is Root/SubServers/SubServer, as built by _CreateSyncInfo.
            XmlNode subs = m_oRoot.SelectSingleNode("SubServers");
            if (subs != null)
            {

                // Matches the entry by this subscriber's SubServerName.
                XmlNode sub = subs.SelectSingleNode(string.Format("SubServer[@name='{0}']", s.SubServerName));
                if (sub != null)
                {
                    // Reads the no attribute written by _CreateSyncInfo from SubServerNo.
                    string no = Pubfunc.getNodeAttr(sub, "no");
                    //本身有名称，但是名称代码一样的情况下，说明是从主机上注册到子机上的
                    //需要保存
                    if (!string.IsNullOrEmpty(no))
                    {
                        // Writes SubServerNo to every main row with this SubServerName and leaves
                        // the other columns as they are.
                        MainTable.ClearValuesAndFilter();
                        MainTable.SetFilter("SubServerName", s.SubServerName);
                        MainTable.SetFldValue("SubServerNo", no, 0);
                        // Only SubServerNo is written.
                        if (!MainTable.UpdateByFilter("SubServerNo"))
                        {
                            SetErr(MainTable.ErrInfo);
                            return false;
                        }
                        // Keeps the in-memory setting consistent with the row just written.
                        s.SubServerNo = no;
                    }


                    // A Scopes element replaces all scope rows of this SyncId, even when it has no
                    // children. For example, two Scope children become rows 0 and 1, each with a
                    // fresh SsId and SubServerId 0, inserted by one Add2DB.
                    XmlNode scps = sub.SelectSingleNode("Scopes");
                    if (scps != null)
                    {

                        BOTable tblScope = SubTable("ES_SubscribeScope");
                        tblScope.ClearValuesAndFilter();
                        tblScope.SetFilter("SyncId", s.SyncId);
                        // The old rows are deleted first, so the file's scopes fully replace them
                        // instead of merging.
                        if (!tblScope.Delete())
                        {
                            SetErr(tblScope.ErrInfo);
                            return false;
                        }
                        else
                        {
                            // An empty Scopes element leaves the setting with no scope rows.
                            if (scps.HasChildNodes)
                            {
                                count = 0;
                                foreach (XmlNode scp in scps.ChildNodes)
                                {

                                    // Each scope requests its own id from DBHelper.GetSysId.
                                    tblScope.SetFldValue("SsId", DBHelper.GetSysId(dba, CESEnum_SysId.SysIdSsId,1), count);
                                    // Subscriber-side scopes use sub-server id 0, which is the key
                                    // _GetBO_SubscribeScope seeds for a Subscriber.
                                    tblScope.SetFldValue("SubServerId", 0, count);
                                    tblScope.SetFldValue("SyncId", s.SyncId, count);
                                    tblScope.SetFldValue("RtId", Pubfunc.getNodeAttr(scp, "RtId"), count);
                                    tblScope.SetFldValue("FilterSpec", Pubfunc.getNodeAttr(scp, "FilterSpec"), count);
                                    tblScope.SetFldValue("FilterDesc", Pubfunc.getNodeAttr(scp, "FilterDesc"), count);
                                    // Direction is read as an int with default 0, matching the
                                    // integer string _CreateSyncInfo writes.
                                    tblScope.SetFldValue("Direction", Pubfunc.getNodeAttr(scp, "Direction", 0), count);
                                    count++;
                                }
                                // One Add2DB writes all rows staged above.
                                if (!tblScope.Add2DB())
                                {
                                    SetErr(tblScope.ErrInfo);
                                    return false;
                                }
                            }


                        }
                    }


                    // Only entries uploaded with saveDistInfo true carry a Dist element.
                    XmlNode dist = sub.SelectSingleNode("Dist");
                    if (dist != null)
                    {
                        // If the name is not found, dServer stays as constructed, and the id check
                        // below chooses between inserting and updating.
                        ESDistServer dServer = new ESDistServer();

                        // Looks up the file's distribution server by name among local rows.
                        if (DistServerExists(Pubfunc.getNodeAttr(dist, "DistServerName"), ref dServer))
                        {                            
                            // The server already exists locally but the setting points at a
                            // different one, so the setting is re-pointed.
                            if (s.DistServerId != dServer.DistServerId)
                            {
                                MainTable.ClearValuesAndFilter();
                                MainTable.SetFilter("SyncId", s.SyncId);
                                MainTable.SetFldValue("DistServerId", dServer.DistServerId, 0);
                                if (!MainTable.UpdateByFilter("DistServerId"))
                                {
                                    SetErr(MainTable.ErrInfo);
                                    return false;
                                }
                            }
                        }
                        // Stages the file's distribution-server values into row 0 for either the
                        // insert or the update below.
                        BOTable tbl = SubTable("ES_DistServer");
                        tbl.ClearValuesAndFilter();
                        tbl.SetFldValue("DistServerName", Pubfunc.getNodeAttr(dist, "DistServerName"), 0);
                        tbl.SetFldValue("DistServerIp", Pubfunc.getNodeAttr(dist, "DistServerIp"), 0);
                        tbl.SetFldValue("DistServerPort", Pubfunc.getNodeAttr(dist, "DistServerPort", 0), 0);
                        tbl.SetFldValue("WinLogin", Pubfunc.getNodeAttr(dist, "WinLogin"), 0);
                        tbl.SetFldValue("WinPwd", Pubfunc.getNodeAttr(dist, "WinPwd"), 0);
                        tbl.SetFldValue("RootPath", Pubfunc.getNodeAttr(dist, "RootPath"), 0);


                        // A new server gets an id, its row is inserted, and the setting is pointed
                        // at it.
                        if (dServer.DistServerId == 0)
                        {
                            dServer.DistServerId = DBHelper.GetSysId(dba, CESEnum_SysId.SysIdDistServerId);
                            tbl.SetFldValue("DistServerId", dServer.DistServerId, 0);
                            if (!tbl.Add2DB())
                            {
                                SetErr(tbl.ErrInfo);
                                return false;
                            }

                            MainTable.ClearValuesAndFilter();
                            MainTable.SetFilter("SyncId", s.SyncId);
                            MainTable.SetFldValue("DistServerId", dServer.DistServerId, 0);
                            if (!MainTable.UpdateByFilter("DistServerId"))
                            {
                                SetErr(MainTable.ErrInfo);
                                return false;
                            }
                        }
                        else
                        {
                            // An existing server is updated in place by id, with only the listed
                            // columns written.
                            tbl.SetFilter("DistServerId", dServer.DistServerId);
                            if (!tbl.UpdateByFilter("DistServerName,DistServerIp,DistServerPort,WinLogin,WinPwd,RootPath"))
                            {
                                SetErr(tbl.ErrInfo);
                                return false;
                            }
                        }

                        // The changed flag compares only IP, login and root path. A change in
                        // port, name or password alone does not set it.
                        distServerChged = (s.DistServer.DistServerIp != Pubfunc.getNodeAttr(dist, "DistServerIp")) ||
                                (s.DistServer.WinLogin != Pubfunc.getNodeAttr(dist, "WinLogin")) ||
                                (s.DistServer.RootPath != Pubfunc.getNodeAttr(dist, "RootPath"));

                    }

                    // The remote file is edited only after the database changes have committed.
                    trans = CommitTrans(ref inTrans);
                    if (trans)
                    {

                        // Removing this sub-server's entry and uploading the file back consumes
                        // it, so the next refresh does not apply it again.
                        subs.RemoveChild(sub);
                        m_oXml.Save(localPath);
                        // m_oNFSCmd was set by GetSyncInfo. The upload goes to the server the file
                        // came from, not to the new one.
                        if (!m_oNFSCmd.Upload(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, localPath, remotePath, false, ref wTimeout))
                        {
                            SetErr(GetErrMsg(43700) + ": " + m_oNFSCmd.ErrDesc, CESEnum_ErrType.Customed);
                            return false;
                        }
                        else
                        {                            
                            // The setting's distribution details are overwritten with the file's
                            // values, and the refresh is repeated against the new server.
                            if (distServerChged)
                            {
                                s.DistServer.DistServerName = Pubfunc.getNodeAttr(dist, "DistServerName");
                                s.DistServer.DistServerIp = Pubfunc.getNodeAttr(dist, "DistServerIp");
                                s.DistServer.DistServerPort = Pubfunc.getNodeAttr(dist, "DistServerPort", 0);
                                s.DistServer.WinLogin = Pubfunc.getNodeAttr(dist, "WinLogin");
                                s.DistServer.WinPwd = Pubfunc.getNodeAttr(dist, "WinPwd");
                                s.DistServer.RootPath = Pubfunc.getNodeAttr(dist, "RootPath");
                                // The nested call reads the same DB's SyncInfo from the new
                                // server.
                                RefreshSyncInfo_(s);
                            }
                        }
                    }
                }
            }
            // trans is the commit result when an entry was applied, and true otherwise.
            return trans;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncSettingRepo.RefreshSyncInfo_:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {

            // localPath is assigned before the first return, so the downloaded copy is always
            // cleaned up here.
            if (File.Exists(localPath))
                File.Delete(localPath);
            EndTrans(inTrans);
        }
    }

    /// <summary>
    /// Downloads &lt;RootPath&gt;/SyncInfo/&lt;db&gt;.xml from the distribution server into the
    /// application's base directory under a random name, and returns that local path. The remote
    /// path is returned through remotePath. Example: db "Sales" gives a remote file ending in
    /// SyncInfo/Sales.xml and a local file Sales&lt;random&gt;.xml.
    /// </summary>
    private string GetSyncInfo(string db, ESDistServer dist, ref string remotePath)
    {
        _GetNFSCmd();

        // Built with this machine's directory separator.
        remotePath = string.Join(Path.DirectorySeparatorChar.ToString(), dist.RootPath, "SyncInfo", db + ".xml");
        int wTimeout = 0;
        // Downloads land in the application base directory.
        string localPath = AppDomain.CurrentDomain.BaseDirectory;
        string xmlFileName = db + Pubfunc.RandomNo() + ".xml";
        bool b = m_oNFSCmd.Download(dist.DistServerIp, dist.DistServerPort, dist.WinLogin, dist.WinPwd,remotePath, localPath, xmlFileName,false, ref wTimeout);
        // A missing remote file is not an error: the method still returns the local path, and
        // callers test it with File.Exists. Any other failure raises ESProgException 43702 with
        // the command's error number and text.
        if (!b && m_oNFSCmd.ErrDesc.IndexOf("No such file") == -1)
        {
            throw new ESProgException(43702, "(" + m_oNFSCmd.ErrNumber.ToString() + ")" + m_oNFSCmd.ErrDesc);
        }

        return Pubfunc.FileSpec(localPath, xmlFileName);
    }

    /// <summary>
    /// Publishes SyncInfo for a setting's sub servers. Nothing happens when there are none. The
    /// first upload goes to oldDist when it is given with a name, and otherwise to the current
    /// DistServer, and it always includes the Dist element. A second upload without Dist goes to
    /// the current server when oldDist has a name and CheckSame(s.DistServer) is true.
    /// </summary>
    public void CreateSyncInfo(ESSyncSetting s, ESDistServer oldDist = null)
    {
        // With no sub servers there is nothing to describe.
        if (s.SubServers.Count == 0)
        {
            return;
        }

        ESDistServer dist;

        // Without an old server, the file goes to the current one.
        if (oldDist == null)
        {
            dist = s.DistServer;
        }
        else
        {
            // An old server with an empty name counts as no old server.
            dist = (string.IsNullOrEmpty(oldDist.DistServerName)) ? s.DistServer : oldDist;
        }

        // With saveDistInfo true, each entry carries the current DistServer details even when the
        // file goes to oldDist, so a subscriber reading the old server learns where to go next.
        _CreateSyncInfo(s, dist, true);
        // The second upload happens only for a named oldDist that passes CheckSame against the
        // current server.
        if(oldDist != null && !string.IsNullOrEmpty(oldDist.DistServerName) && oldDist.CheckSame(s.DistServer))
        {
            _CreateSyncInfo(s, s.DistServer, false);
        }
    }

    /// <summary>
    /// Rebuilds the shared document as Root/SubServers, with one SubServer per sub-server (name,
    /// no), its Scopes and, optionally, a Dist element. It saves the document to a temporary file,
    /// uploads it to &lt;dist RootPath&gt;/SyncInfo/&lt;DB&gt;.xml and deletes the temporary file
    /// on both success and failure.
    /// </summary>
    private void _CreateSyncInfo(ESSyncSetting s, ESDistServer dist, bool saveDistInfo)
    {
        // GetSubServersNode resets the whole document first, so nothing from an earlier operation
        // leaks into this file.
        XmlNode scopes = GetSubServersNode();

        XmlNode subNode, scopesNode;
        XmlElement scopNode;
        XmlElement distElement;
        foreach (ESSyncSubServer sub in s.SubServers)
        {
            // Each sub-server becomes one element, which RefreshSyncInfo_ finds by the name
            // attribute.
            subNode = m_oXml.CreateElement("SubServer");
            scopes.AppendChild(subNode);
            ((XmlElement)subNode).SetAttribute("name", sub.SubServerName);
            ((XmlElement)subNode).SetAttribute("no", sub.SubServerNo);

            scopesNode = m_oXml.CreateElement("Scopes");
            subNode.AppendChild(scopesNode);
            // The key must exist in Scopes. _GetBO_SubscribeScope seeds one key per sub-server,
            // and a missing key makes the indexer throw.
            ESSubscribeScopes tmpScope = s.Scopes[sub.SubServerId];
            // A null entry yields an empty Scopes element, which on the subscriber side clears all
            // scope rows.
            if (tmpScope != null)
            {
                foreach (ESSubscribeScope p in tmpScope)
                {
                    scopNode = m_oXml.CreateElement("Scope");
                    scopesNode.AppendChild(scopNode);
                    scopNode.SetAttribute("RtId", p.RtId);
                    scopNode.SetAttribute("FilterSpec", p.FilterSpec);
                    scopNode.SetAttribute("FilterDesc", p.FilterDesc);
                    // Direction is written as its integer value.
                    scopNode.SetAttribute("Direction", ((int)p.Direction).ToString());
                }
            }
            // The Dist element always describes s.DistServer, whichever server receives the file.
            if (saveDistInfo)
            {

                distElement = m_oXml.CreateElement("Dist");
                subNode.AppendChild(distElement);
                distElement.SetAttribute("DistServerName", s.DistServer.DistServerName);
                distElement.SetAttribute("DistServerIp", s.DistServer.DistServerIp);
                distElement.SetAttribute("DistServerPort", s.DistServer.DistServerPort.ToString());
                distElement.SetAttribute("WinLogin", s.DistServer.WinLogin);
                distElement.SetAttribute("WinPwd", s.DistServer.WinPwd);
                distElement.SetAttribute("RootPath", s.DistServer.RootPath);
            }
        }

        // The temporary file goes in the application base directory under a random name.
        string sLocalAppdir = AppDomain.CurrentDomain.BaseDirectory;
        string sFile = s.DB + Pubfunc.RandomNo() + ".xml";
        sFile = Pubfunc.FileSpec(sLocalAppdir, sFile);
        m_oXml.Save(sFile);
        int wTimeout = 0;
        //此处的RootPath是当前ESSystem的RootPath，而不是Distribution Server的RootPath
        //该文件是放到Distribution Server的，所以这边需要把文件的根目录改为distServer.RootPath
        string remoteFile = string.Join(Path.DirectorySeparatorChar.ToString(), dist.RootPath, "SyncInfo", s.DB + ".xml");
        // The command object is refreshed right before the upload.
        _GetNFSCmd();
        if (!m_oNFSCmd.Upload(dist.DistServerIp, dist.DistServerPort, dist.WinLogin, dist.WinPwd, sFile, remoteFile, false, ref wTimeout))
        {
            // On failure the temporary file is removed before the error is reported with text
            // 43700 and the command's description.
            if (File.Exists(sFile))
            {
                File.Delete(sFile);
            }
            ThrowError(GetErrMsg(43700) + ": " + m_oNFSCmd.ErrDesc);
            return;
        }

        // Success path: remove the temporary file.
        if (File.Exists(sFile))
        {
            File.Delete(sFile);
        }
    }

    /// <summary>
    /// Empties the shared document and attaches a new Root, replacing m_oRoot. Everything built
    /// afterwards hangs off this root.
    /// </summary>
    private void InitXml()
    {
        m_oXml.RemoveAll();
        m_oRoot = m_oXml.CreateElement("Root");
        m_oXml.AppendChild(m_oRoot);
    }

    /// <summary>
    /// Resets the document and returns an empty SubServers element under Root for _CreateSyncInfo
    /// to fill.
    /// </summary>
    private XmlNode GetSubServersNode()
    {
        InitXml();

        XmlNode subServers = m_oXml.CreateElement("SubServers");
        m_oRoot.AppendChild(subServers);

        return subServers;
    }

    /// <summary>
    /// 保存Distribution的监听程序的端口到数据库
    /// </summary>
    /// <returns></returns>
    private void RefreshListenPort(int listenPort)
    {
        // Writes ListenPort to every main row with SyncRole 0, whatever the setting being saved.
        // Save calls it inside its transaction.
        MainTable.ClearValuesAndFilter();
        MainTable.SetFilter("SyncRole", 0);
        MainTable.SetFldValue("ListenPort", listenPort, 0);

        MainTable.UpdateByFilter("ListenPort");
    }

    /// <summary>
    /// Reads ListenPort from the first main row with SyncRole 0, or returns 0 when the query fails.
    /// </summary>
    public int GetListenPort()
    {
        MainTable.ClearValuesAndFilter();
        MainTable.SetFilter("SyncRole", 0);
        // Fetches only the ListenPort column.
        if (!MainTable.GetOne("ListenPort"))
        {
            return 0;
        }

        return MainTable.GetFldValue<int>("ListenPort", 0);
    }

    /// <summary>
    /// True when any setting row has UseSync 1. A query failure also returns false.
    /// </summary>
    public bool UseSync()
    {
        MainTable.ClearValuesAndFilter();
        MainTable.SetFilter("UseSync", 1);
        if (!MainTable.GetOne())
        {
            return false;
        }
        return MainTable.RecordNum > 0;
    }

    /// <summary>
    /// 保存任务到计划表
    /// </summary>
    /// <param name="syncId"></param>
    /// <param name="sche"></param>
    /// <returns></returns>
    private void RefreshSche_(int syncId, ESSchedule sche)
    {
        // Replaces the pending runs of a setting with a single new one at the next time its
        // schedule gives after now.
        DeleteUnFinishedSche_(syncId);
        // Save runs this after every save, so changing a schedule moves the next run at once.
        DateTime pTime = sche.GetNextTime(DateTime.Now);
        if (!NewSche(syncId, pTime))
        {
            ThrowError(ErrInfo);
        }
    }

    /// <summary>
    /// 删除尚未执行的计划任务
    /// </summary>
    /// <param name="syncId"></param>
    private void DeleteUnFinishedSche_(int syncId)
    {
        // Deletes only the State 0 rows of this SyncId. Finished rows remain, which
        // GetLstSuccScheETime depends on.
        BOTable tblSche = SubTable("ES_SyncSche");
        tblSche.ClearFilter();
        tblSche.SetFilter("SyncId", syncId);
        // Both filters apply together: this setting and State 0.
        tblSche.SetFilter("State", 0);

        if (!tblSche.Delete())
        {
            ThrowError(tblSche.ErrInfo);
        }

    }

    /// <summary>
    /// 根据下次的执行任务，生成ES_SyncSche
    /// </summary>
    /// <param name="syncId"></param>
    /// <param name="ptime"></param>
    /// <returns></returns>
    private bool NewSche(int syncId, DateTime pTime)
    {
        // Inserts one pending schedule row with a new SchNo, the SyncId and the planned time.
        // Exceptions become SetErr and false, so callers can report ErrInfo.
        try
        {

            ClearValuesAndFilter();

            // SchNo comes from the system id sequence.
            int schNo = DBHelper.GetSysId(dba, CESEnum_SysId.SysIdSchNo, 1);

            BOTable tblSche = SubTable("ES_SyncSche");
            // The other schedule columns are not staged here.
            tblSche.SetFldValue("SchNo", schNo, schNo, 0);
            tblSche.SetFldValue("SyncId", syncId, 0);
            // PTime is the planned run time that GetNeedExecSche compares with the current time.
            tblSche.SetFldValue("PTime", pTime, 0);

            if (!tblSche.Add2DB())
            {
                ThrowError(tblSche.ErrInfo);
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
    /// 完成当前计划，并创建下一次计划
    /// </summary>
    /// <param name="s"></param>
    /// <param name="pTime"></param>
    /// <returns></returns>
    public bool CompleteSche(ESSyncSche s, DateTime pTime)
    {
        // Marks a run finished and queues the next run at pTime, both in one transaction. The
        // caller supplies pTime.
        bool inTrans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref inTrans);

            BOTable tblSche = SubTable("ES_SyncSche");
            // Stages the finished run into row 0 before Update2DB writes it back.
            _SetBO_SyncSche(s, 0);
            if (!tblSche.Update2DB())
            {
                ThrowError(tblSche.ErrInfo);
            }

            //根据日程安排，创建下一条任务

            if (!NewSche(s.SyncId, pTime))
            {
                ThrowError(ErrInfo);
            }

            // The result is the commit outcome; false means neither change was committed.
            return CommitTrans(ref inTrans);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(inTrans);
        }
    }

    /// <summary>
    /// Returns the runs that are due: State 0 with PTime at or before now. It returns null and
    /// records the table error on failure.
    /// </summary>
    public ESSyncSches GetNeedExecSche()
    {
        try
        {
            BOTable tbl = SubTable("ES_SyncSche");

            tbl.ClearValuesAndFilter();
            // Only pending rows are returned.
            tbl.SetFilter("State", 0);
            // Only rows whose planned time has been reached are returned.
            tbl.SetFilter("PTime", DateTime.Now, "<=");

            if (!tbl.GetList(false))
            {
                SetErr(tbl.ErrInfo);
                return null;
            }

            ESSyncSches oRows = new ESSyncSches();
            ESSyncSche tmp;
            for (int i = 0; i < tbl.RecordNum; i++)
            {
                tmp = new ESSyncSche();
                _GetBO_SyncSche(ref tmp, i);
                // Keyed by the SchNo text.
                oRows.Add(tmp.SchNo.ToString(), tmp, 0);
            }
            return oRows;

        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncSettingRepo.GetNeedExecSche: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    // Get the most recently synced time
    public DateTime GetLstSuccScheETime(int syncId)
    {
        // Reads the ETime of the newest successful run for a setting, ordered by "ETime desc". It
        // returns DateTime.MinValue when there is none or on error, and ExportSysTab treats
        // MinValue as "export every row".
        try
        {
            ClearErr();
            BOTable tbl = SubTable("ES_SyncSche");
            tbl.ClearValuesAndFilter();
            tbl.SetFilter("SyncId", syncId);
            tbl.SetFilter("State", (int)CESEnum_SyncScheState.Succ);
            // Fetches only ETime, newest first.
            if (!tbl.GetList(false, "ETime", "ETime desc", false, 1))
            {
                SetErr(tbl.ErrInfo);
                return DateTime.MinValue;
            }
            // No successful run yet gives MinValue.
            if (tbl.RecordNum == 0)
            {
                return DateTime.MinValue;
            }
            return tbl.GetFldValue<DateTime>("ETime");
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSyncSettingRepo.GetLstSuccScheETime: " + ex.Message, CESEnum_ErrType.Customed);
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// 把addTime>eTime的记录都导入XML中
    /// </summary>
    /// <param name="eTime"></param>
    /// <returns>如果只有Id之前的配置信息也要一起插入XML返回值是true</returns>
    public bool ExportSysTab(ESSyncSetting setting, DateTime eTime)
    {
        // Writes every es_ table that has an UpdTime column, in the setting's DB and in ESSystem,
        // into the shared document, with blob values saved as files in a local folder. When rows
        // exist, each sub-server gets its own copy of the XML and of the blob folder under
        // SysData/<DB> on the distribution server. Local _d_ tables are then emptied and SyncInfo
        // is published again. Both connections are closed in finally.
        IDBAccessor dba = null;
        IDBAccessor dbaBak = null;

        try
        {
            // Starts from an empty Root, so only this export's tables end up in the file.
            InitXml();

            string addSql = @"select * from {0}";
            string sql;
            string timeCond = "";
            IESRecordset rs;

            cESParams parms = new cESParams();

            CESTypeConnState st = this.st;
            // MinValue exports every row that has an UpdTime. Otherwise only rows updated after
            // eTime are exported; for example, eTime 10:00 keeps rows updated at 10:01.
            if (eTime == DateTime.MinValue)
            {
                timeCond = " where UpdTime is not null";
            }
            else
            {
                // A single date parameter carries eTime into each query.
                timeCond = " where UpdTime > ?";
                parms.SetDate(0, "UpdTime", eTime);
            }

            // Local folder named after the DB, where CreateNode writes blob files.
            string localPath = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, setting.DB);
            if (!Directory.Exists(localPath))
            {
                Directory.CreateDirectory(localPath);
            }

            //open 业务库

            st.db = setting.DB;
            // Opens the setting's own database.
            dba = DBHelper.CreateDba(st);
            // Gets a comma list of tables that have an UpdTime column.
            string[] tabs = DBHelper.GetTabsContainsFlds(dba, "UpdTime").Split(',');


            for (int i = 0; i < tabs.Length; i++)
            {
                // Only tables whose names start with es_ (in any case) are exported.
                if (!tabs[i].ToLower().StartsWith("es_"))
                {
                    continue;
                }
                sql = string.Format(addSql, tabs[i]);
                // _d_ tables are exported in full, with no time condition. On the receiving side
                // ImportSysTab deletes the listed rows from the matching base table.
                if (!tabs[i].EndsWith("_d_"))
                {
                    sql += timeCond;
                }
                // The same parameter set is passed for every query.
                rs = dba.ExecQuery(sql, parms);
                // Tables with no rows add nothing to the document.
                CreateNode(setting.DB, tabs[i], rs, localPath);
            }

            //opendbaBak库
            st.db = "ESSystem";
            // Repeats the export for the ESSystem database.
            dbaBak = DBHelper.CreateDba(st);
            string[] tabsBak = DBHelper.GetTabsContainsFlds(dbaBak, "UpdTime").Split(',');

            for (int i = 0; i < tabsBak.Length; i++)
            {
                if (!tabsBak[i].ToLower().StartsWith("es_"))
                {
                    continue;
                }
                sql = string.Format(addSql, tabsBak[i]);
                if (!tabsBak[i].EndsWith("_d_"))
                {
                    sql += timeCond;
                }
                rs = dbaBak.ExecQuery(sql, parms);
                CreateNode("ESSystem", tabsBak[i], rs, localPath);
            }


            // No Database element means no table returned rows. The empty blob folder is removed
            // and success is returned without uploading.
            if (m_oRoot.SelectSingleNode("Database") == null)
            {
                if (Directory.Exists(localPath))
                {
                    Directory.Delete(localPath, true);
                }
                return true;
            }

            string copyToPaht;
            string xmlFileName;
            string xmlFullName;

            // One copy of the export per sub-server.
            foreach (ESSyncSubServer sub in setting.SubServers)
            {
                // The file stem is <SubServerNo>_<timestamp>. ImportSysTab selects files by the
                // SubServerNo_ prefix, and the stem also names the blob folder.
                copyToPaht = sub.SubServerNo + "_" + Pubfunc.GetTimestamp(0);
                xmlFileName = copyToPaht + ".xml";
                xmlFullName = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, xmlFileName);

                // The same document is saved once for each sub-server.
                m_oXml.Save(xmlFullName);
                // Remote file: <RootPath>/SysData/<DB>/<stem>.xml.
                string path = string.Join(Path.DirectorySeparatorChar.ToString(), setting.DistServer.RootPath, "SysData", setting.DB, xmlFileName);
                int wTimeout = 0;
                _GetNFSCmd();
                if (!m_oNFSCmd.Upload(setting.DistServer.DistServerIp, setting.DistServer.DistServerPort, setting.DistServer.WinLogin, setting.DistServer.WinPwd,
                                        xmlFullName, path, false, ref wTimeout))
                {
                    if (File.Exists(xmlFullName))
                    {
                        File.Delete(xmlFullName);
                    }

                    ThrowError(GetErrMsg(43700) + ": " + m_oNFSCmd.ErrDesc);
                }


                if (File.Exists(xmlFullName))
                {
                    File.Delete(xmlFullName);
                }

                // After the first sub-server the blob folder has already been moved, so localPath
                // follows it, and each later sub-server moves it again to its own stem.
                if (Directory.Exists(localPath))
                {

                    // The folder is renamed to the stem because ImportSysTab downloads the folder
                    // named after the XML file without ".xml".
                    Directory.Move(localPath, Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, copyToPaht));
                    localPath = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, copyToPaht);


                    //上传文件夹
                    string remotePath = string.Join(Path.DirectorySeparatorChar.ToString(), setting.DistServer.RootPath, "SysData", setting.DB, copyToPaht);

                    // Uploads the blob folder next to its XML file.
                    if (!m_oNFSCmd.UploadFolder(setting.DistServer.DistServerIp, setting.DistServer.DistServerPort, setting.DistServer.WinLogin, setting.DistServer.WinPwd, localPath, remotePath, false, 0, ref wTimeout))
                    {
                        if (Directory.Exists(localPath))
                        {
                            Directory.Delete(localPath, true);
                        }

                        ThrowError(GetErrMsg(43700) + ": " + m_oNFSCmd.ErrDesc);
                    }
                }

            }

            // Removes whatever blob folder remains after the last upload.
            if (Directory.Exists(localPath))
            {
                Directory.Delete(localPath, true);
            }

            // The _d_ rows have been exported, so they are emptied locally and are not sent again
            // on the next export.
            Delete_d_(setting.DB);
            Delete_d_ESSystem(setting.DB);
            // Republishes SyncInfo. This rebuilds the shared document, which the export no longer
            // needs because every copy is already saved.
            CreateSyncInfo(setting, null);
            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            // Each connection is closed if it was opened, whether the export succeeded or not.
            if (dba != null)
            {
                dba.CloseConn();
            }

            if (dbaBak != null)
            {
                dbaBak.CloseConn();
            }
        }
    }

    /// <summary>
    /// 删除失效记录
    /// </summary>
    /// <param name="db"></param>
    /// <returns></returns>
    public bool Delete_d_(string db)
    {
        // Empties every table in db whose name starts with es_ and ends with _d_, then commits on
        // the accessor.
        IDBAccessor dba = null;
        try
        {

            string sql = "";

            CESTypeConnState st = this.st;
            st.db = db;
            dba = DBHelper.CreateDba(st);

            // Only tables that have an UpdTime column are considered, the same set ExportSysTab
            // reads.
            string[] tabs = DBHelper.GetTabsContainsFlds(dba, "UpdTime").Split(',');


            for (int i = 0; i < tabs.Length; i++)
            {
                // Both the prefix and the suffix are compared in lower case.
                if (tabs[i].ToLower().StartsWith("es_") && tabs[i].ToLower().EndsWith("_d_"))
                {
                    sql = string.Format("delete from {0}", tabs[i]);
                    dba.ExecSql(ref sql);
                }
            }

            // The deletes run on this accessor, and this commit makes them permanent.
            dba.CommitTrans();
            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            if (dba != null) { dba.CloseConn(); }
        }
    }

    /// <summary>
    /// Empties the _d_ tables of ESSystem, limited for some tables to the application registered
    /// for db.
    /// </summary>
    private bool Delete_d_ESSystem(string db)
    {
        IDBAccessor dba = null;
        try
        {

            string sql = "";

            CESTypeConnState st = this.st;
            st.db = "ESSystem";
            dba = DBHelper.CreateDba(st);

            // The application repository is used on the ESSystem connection to find the AppId of
            // db.
            ESApplicationRepo app = new ESApplicationRepo();
            app.Connect(dba);
            string strWhere;
            // The AppId is read from this application for the per-table conditions below.
            cESApplication oApp = app.GetOne(db);

            string[] tabs = DBHelper.GetTabsContainsFlds(dba, "UpdTime").Split(',');


            for (int i = 0; i < tabs.Length; i++)
            {
                if (tabs[i].ToLower().StartsWith("es_") && tabs[i].ToLower().EndsWith("_d_"))
                {
                    // Starts from an always-true condition, so each case only appends " and ...".
                    strWhere = "1=1";
                    // es_imuser_d_ and es_wxapp_d_ are limited by AppId, es_wxmp_d_ by EsAppId,
                    // and es_webstyle_d_ gets a false condition so none of its rows are deleted.
                    // All other _d_ tables are emptied. Example: AppId 12 gives "delete from
                    // es_wxapp_d_ where 1=1 and AppId=12".
                    switch (tabs[i].ToLower())
                    {
                        case "es_imuser_d_":
                        case "es_wxapp_d_":
                            strWhere += " and AppId=" + oApp.AppId.ToString();
                            break;
                        case "es_webstyle_d_":
                            strWhere += " and 1=2";//不需要同步
                            break;
                        case "es_wxmp_d_":
                            strWhere += " and EsAppId=" + oApp.AppId.ToString();
                            break;
                    }
                    // Builds the final delete statement for this table.
                    sql = string.Format("delete from {0} where {1}", tabs[i], strWhere);
                    dba.ExecSql(ref sql);
                }
            }

            dba.CommitTrans();
            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            if (dba != null) { dba.CloseConn(); }
        }
    }

    private void CreateNode(string db, string tableName, IESRecordset rs, string filePath)
    {
        // An empty recordset adds nothing, not even a Database element. ExportSysTab relies on
        // this to decide whether anything was exported.
        if (rs.eof)
        {
            return;
        }

        // Both databases share the document, each under its own Database element created on first
        // use.
        XmlElement dbNode = (XmlElement)m_oRoot.SelectSingleNode(string.Format("Database[@DB='{0}']", db));
        if (dbNode == null)
        {
            dbNode = m_oXml.CreateElement("Database");
            m_oRoot.AppendChild(dbNode);
            dbNode.SetAttribute("DB", db);
        }

        // Each call adds a new Table element under its database.
        XmlElement tabNode = m_oXml.CreateElement("Table");
        dbNode.AppendChild(tabNode);
        tabNode.SetAttribute("Name", tableName);

        XmlElement recNode;
        XmlElement fldNode;

        int i = 0;
        string fldName;
        ESDataTypes fldType;
        object val = null;
        bool isLimited = false;
        string str = "";
        string key = "";
        string newFilePath = "";
        string randomFileName = "";
        while (!rs.eof)
        {
            // One Rec per row, with one Fld per column, in recordset column order.
            recNode = m_oXml.CreateElement("Rec");
            tabNode.AppendChild(recNode);
            for (i = 0; i < rs.fieldCount; i++)
            {
                fldName = rs.get_fieldName(i);
                // The lowercase key "table-field", for example "es_tmpadd-css", also starts the
                // blob file name.
                key = (tableName + "-" + fldName).ToLower();
                fldType = rs.get_fieldType(i);
                fldNode = m_oXml.CreateElement("Fld");
                recNode.AppendChild(fldNode);
                fldNode.SetAttribute("Name", fldName);
                fldNode.SetAttribute("Type", ((int)fldType).ToString());
                // Blob columns of _d_ tables get a Fld without Val.
                if (fldType == ESDataTypes.Blob)
                {
                    //ES_DataTable_d_已经支持文件导入了
                    if (!tableName.ToLower().EndsWith("_d_"))
                    {
                        // Every blob except es_tmpadd-css is written to its own randomly named
                        // file.
                        if (key != "es_tmpadd-css")
                        {
                            randomFileName = key + Pubfunc.RandomNo();
                            newFilePath = Pubfunc.FileSpec(filePath, randomFileName);

                            rs.ReadBlobToFile(i, newFilePath, ref isLimited);

                            fldNode.SetAttribute("BlobIsFile", "1");
                            // BlobIsFile 1 with the bare file name. The importer resolves the name
                            // inside the downloaded folder. When isLimited is set, Val is empty.
                            fldNode.SetAttribute("Val", (isLimited) ? "" : randomFileName);
                        }
                        else
                        {
                            // es_tmpadd-css is stored inline as text with BlobIsFile 0.
                            rs.ReadBlobToStr(i, ref str, ref isLimited);
                            fldNode.SetAttribute("BlobIsFile", "0");
                            fldNode.SetAttribute("Val", (isLimited) ? "" : str);
                        }
                    }
                }
                else
                {
                    val = rs.get_fields(i);
                    // Other columns are written as text, and null becomes an empty string.
                    fldNode.SetAttribute("Val", (val == null) ? "" : val.ToString());
                }
            }
            // Moves to the next row; the loop ends at eof.
            rs.MoveNext();
        }
    }


    /// <summary>
    /// Receiving side: downloads each SysData XML file of this sub-server and its blob folder, then upserts every
    /// record by primary key, applies deletions from _d_ tables, and updates physical tables. Each
    /// file is deleted remotely only after it has been fully applied.
    /// </summary>
    public bool ImportSysTab(ESSyncSetting s)
    {
        // Opened once per Database element and closed in finally if an exception leaves it open.
        IDBAccessor dba = null;
  
        try
        {
            int wTimeout = 0;
            string remotePath = "";
            string xmlFileName = s.DB + Pubfunc.RandomNo() + ".xml";
            string localPath = AppDomain.CurrentDomain.BaseDirectory;
            string localFile = Pubfunc.FileSpec(localPath, xmlFileName);

            _GetNFSCmd();
            // Lists SysData/<DB> on the distribution server.
            string spec = string.Join(Path.DirectorySeparatorChar.ToString(), s.DistServer.RootPath, "SysData", s.DB);
            string fileList = m_oNFSCmd.ListFile(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, spec);

            if (string.IsNullOrEmpty(fileList))
            {
                // An empty listing whose error text contains "No such" means there is no folder
                // yet, which counts as nothing to import.
                if (m_oNFSCmd.ErrNumber != 0 && m_oNFSCmd.ErrDesc.IndexOf("No such") == -1)
                {
                    SetErr("Error in ReadSyncDataFile:" + m_oNFSCmd.ErrDesc, CESEnum_ErrType.Customed);
                    return false;
                }
                return true;
            }


            // The listing is parsed into the shared document. Each data file loaded later replaces
            // it.
            m_oXml.LoadXml(fileList);

            XmlNode rootNode = m_oXml.SelectSingleNode("directory_list");
            if (rootNode == null) { return true; }
            XmlNodeList xnl = rootNode.SelectNodes("file");
            if (xnl == null) { return true; }
            if (xnl.Count == 0) { return true; }

            string dbName = "";
            string xmlFile = "";
            string localFolder = "";

            string sql;
            string schemaSql = @"select column_name from information_schema.KEY_COLUMN_USAGE where TABLE_NAME='{0}'";
            string updSql = @"select 1 from {0} where {1}";
            string tabName, fldName, fldVal;
            ESDataTypes fldDType;
            bool isLimited;

            string idFlds;

            // Key values, row values and blob values for one record. They are recreated for each
            // record below.
            cESParams knl = new cESParams();
            cESParams rec = new cESParams();
            cESParams blob = new cESParams();
            string strWhere = "";

            // Connection state whose database is switched per Database element.
            CESTypeConnState dbaSt = this.st;

            foreach (object file in xnl)
            {
             

                xmlFile = ((XmlElement)file).GetAttribute("name");
                // ExportSysTab names each sub-server's file <SubServerNo>_<timestamp>.xml; the others' are left for them.
                if (!xmlFile.StartsWith(s.SubServerNo + "_")) { continue; }
                // Downloads go to the application base directory.
                localPath = AppDomain.CurrentDomain.BaseDirectory;
                // Local blob folder: the file stem, for example <SubServerNo>_<timestamp>.
                localFolder = Pubfunc.FileSpec(localPath, xmlFile.Replace(".xml", ""));
                // Remote XML path. Stripping ".xml" from it gives the remote blob folder.
                remotePath = string.Join(Path.DirectorySeparatorChar.ToString(), s.DistServer.RootPath, "SysData", s.DB, xmlFile);

                // If the XML file has disappeared ("No such file"), the import stops with success.
                // Other failures raise ESProgException 43702.
                if (!m_oNFSCmd.Download(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd,
                                        remotePath, localPath, xmlFile, false, ref wTimeout))
                {
                    if (m_oNFSCmd.ErrDesc.IndexOf("No such file") > -1)
                    {
                        return true;
                    }
                    throw new ESProgException(43702, "(" + m_oNFSCmd.ErrNumber + ")" + m_oNFSCmd.ErrDesc);
                }
                // The blob folder is optional. A missing folder is accepted, and other failures
                // raise an exception.
                if (!m_oNFSCmd.DownloadFolder(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, 
                                                remotePath.Replace(".xml", ""), localFolder, false, 0, ref wTimeout))
                {
                    if (m_oNFSCmd.ErrNumber != 0 && m_oNFSCmd.ErrDesc.IndexOf("No such") == -1)
                    {
                        throw new ESProgException(43702, "(" + m_oNFSCmd.ErrNumber + ")" + m_oNFSCmd.ErrDesc);
                    }
                }

                // Loads the data file, replacing the listing in the shared document.
                m_oXml.Load(Pubfunc.FileSpec(localPath, xmlFile));
                m_oRoot = (XmlElement)m_oXml.SelectSingleNode("Root");
                // Tables and fields are named as the publisher's DBMS gives them (lower case on openGauss); they are matched in lower case.
                foreach (XmlAttribute name in m_oRoot.SelectNodes("Database/Table/@Name|Database/Table/Rec/Fld/@Name")) name.Value = name.Value.ToLower();
                try
                {

                    // Each Database element is applied to the database named in its DB attribute.
                    XmlNodeList dbNodes = m_oRoot.SelectNodes("Database");
                    if (dbNodes == null) { continue; }
                    if (dbNodes.Count == 0) { continue; }


                    foreach (XmlNode dbNode in dbNodes)
                    {
                        // Elements without a DB attribute are skipped.
                        dbName = Pubfunc.getNodeAttr(dbNode, "DB", "");
                        if (string.IsNullOrEmpty(dbName)) { continue; }

                        XmlNodeList tabNodes = dbNode.SelectNodes("Table");
                        if (tabNodes == null) { continue; }
                        if (tabNodes.Count == 0) { continue; }

                        // Connects to the target database of this element.
                        dbaSt.db = dbName;
                        dba = DBHelper.CreateDba(dbaSt);

                        // Empty snapshots are used for ESSystem.
                        ESDBFields beforeChFlds = new ESDBFields();
                        ESDBTables beforeChTabs = new ESDBTables();

                        if (dbName.ToLower() != "essystem")
                        {
                            // Field definitions and table names are read before they are
                            // overwritten, so UpdatePhysicalTable can compare old and new.
                            // ESSystem has no such physical tables.
                            beforeChFlds = GetBeforeChgFlds(dbNode, dba);
                            ESDBTableRepo tabRepo = new ESDBTableRepo();
                            tabRepo.Connect(dba);
                            beforeChTabs = tabRepo.GetAll(new CESType_FilterTable { simpleInfo = true }, false);
                            if (beforeChTabs == null)
                            {
                                ThrowError(tabRepo.ErrInfo);
                            }
                        }

                        

                        //数据表，明细表里面的数据先操作完
                        foreach (XmlNode tabNode in tabNodes)
                        {
                            // Tables without a Name are skipped.
                            tabName = Pubfunc.getNodeAttr(tabNode, "Name", "");
                            if (string.IsNullOrEmpty(tabName)) { continue; }



                            // For es_workflow rows, the special tables of kind 1 are created
                            // before the rows are applied.
                            if (tabName.ToLower() == "es_workflow")
                            {
                                CreateWiTab(tabNode, dba);
                            }
                            // For es_ruledeldetail rows, the special tables of kind 2 are created
                            // using rtiddest.
                            if (tabName.ToLower() == "es_ruledeldetail")
                            {
                                CreateBakTab(tabNode, dba);
                            }

                            idFlds = "";
                            // Key columns come from information_schema.KEY_COLUMN_USAGE for the
                            // base table name, with single quotes doubled. Example:
                            // es_datafield_d_ is looked up as es_datafield, so deletion rows use
                            // the live table's keys.
                            sql = string.Format(schemaSql, tabName.Replace("_d_", "").Replace("'", "''"));
                            using (IESRecordset fieldNames = dba.ExecQuery(sql))
                            {
                                // A table with no key columns is skipped entirely, because rows
                                // could not be matched.
                                if (fieldNames.eof)
                                {
                                    continue;
                                }
                                while (!fieldNames.eof)
                                {
                                    // Builds a comma list of key column names, for example
                                    // "dtid,fldid".
                                    Pubfunc.f_appItemToList(fieldNames.get_fields(0).ToString(), ref idFlds, ",");
                                    fieldNames.MoveNext();
                                }
                            }
                            // A table element with no records adds nothing.
                            XmlNodeList recordsNodes = tabNode.SelectNodes("Rec");
                            if (recordsNodes == null) { continue; }
                            if (recordsNodes.Count == 0) { continue; }

                            foreach (XmlNode recsNode in recordsNodes)
                            {
                                XmlNodeList fldNodes = recsNode.SelectNodes("Fld");
                                if (fldNodes == null) { continue; }
                                if (fldNodes.Count == 0) { continue; }

                                // Fresh collections and condition per record, so values from one
                                // row never reach the next.
                                knl = new cESParams();
                                rec = new cESParams();
                                blob = new cESParams();
                                strWhere = "";

                                foreach (XmlNode fldNode in fldNodes)
                                {
                                    fldName = Pubfunc.getNodeAttr(fldNode, "Name", "");
                                    fldVal = Pubfunc.getNodeAttr(fldNode, "Val", "");
                                    // A missing Type is read as String.
                                    fldDType = (ESDataTypes)Pubfunc.getNodeAttr(fldNode, "Type", (int)ESDataTypes.String);

                                    // BlobIsFile 1 means Val holds a file name inside the blob
                                    // folder.
                                    isLimited = Pubfunc.getNodeAttr(fldNode, "BlobIsFile", 0) == 1;


                                    if (fldDType == ESDataTypes.Blob)
                                    {
                                        if (isLimited)
                                        {
                                            // GetBlobFilePath returns null for a name that
                                            // resolves outside the folder, and such a field is
                                            // skipped like a missing file.
                                            string blobFile = GetBlobFilePath(localFolder, fldVal);
                                            if (blobFile != null && File.Exists(blobFile))
                                            {
                                                blob.SetBlob(blob.count, fldName, blobFile);
                                            }
                                        }
                                        else if (!string.IsNullOrEmpty(fldVal))
                                        {
                                            // Inline blob text is written directly, and an empty
                                            // value is skipped.
                                            blob.SetBlobStr(blob.count, fldName, fldVal);
                                        }
                                    }
                                    else
                                    {
                                        // Non-blob columns go into the row set, with the name
                                        // bracketed for the DBMS type.
                                        DBHelper.SetCol(ref rec, SqlHelper.AddSquareBrackets(fldName, st.dbmsType), fldVal, fldDType);
                                    }

                                    // Key columns also build the WHERE clause and the key set, for
                                    // example "[dtid]=? and [fldid]=?" with their values.
                                    if (Pubfunc.f_itemExists(fldName.ToLower(), idFlds.ToLower()))
                                    {
                                        Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(fldName, st.dbmsType) + "=?", ref strWhere, " and ");
                                        DBHelper.SetCol(ref knl, fldName, fldVal, fldDType);
                                    }


                                }



                                // A _d_ record deletes the matching row from the base table by
                                // key.
                                if (tabName.IndexOf("_d_") > -1)
                                {
                                    dba.DeleteTable(tabName.Replace("_d_", ""), knl, "", "");
                                }
                                else
                                {
                                    // Probes for an existing row with the record's key.
                                    sql = string.Format(updSql, SqlHelper.AddSquareBrackets(tabName, st.dbmsType), strWhere);
                                    using (IESRecordset updRs = dba.CommitQuery(sql, knl))
                                    {
                                        // A found row is updated and a missing one is inserted, so
                                        // re-applying a file gives the same result.
                                        if (!updRs.eof)
                                        {
                                            dba.UpdateTable(tabName, rec, knl, "", "");
                                        }
                                        else
                                        {
                                            dba.InsertTable(tabName, rec);
                                        }
                                    }
                                    //二进制
                                    if (blob.count > 0)
                                    {
                                        // Blobs are written after the row exists, located by key,
                                        // and committed at once.
                                        dba.SetBlob(tabName, blob, knl);

                                        if (!dba.CommitTrans()) { SetErr("(" + dba.errNumber + ")" + dba.errDescription, CESEnum_ErrType.Customed); return false; }
                                    }

                                }
                            }


                        }

                        // The row data of this database is committed before any physical-table
                        // change.
                        if (!dba.CommitTrans()) { SetErr("(" + dba.errNumber + ")" + dba.errDescription, CESEnum_ErrType.Customed); return false; }

                        // Compares the imported definitions with the snapshots taken before the
                        // import and alters physical tables to match.
                        UpdatePhysicalTable(dbNode, dba, beforeChFlds, beforeChTabs);

                        // Commits the structural changes made through the shared accessor.
                        if (!dba.CommitTrans()) { SetErr("(" + dba.errNumber + ")" + dba.errDescription, CESEnum_ErrType.Customed); return false; }

                        // Closes this database's connection before the next Database element opens
                        // another.
                        if (dba != null)
                        {
                            dba.CloseConn();
                        }
                    }
                    // The remote file is deleted only after every database in it has been applied
                    // and committed.
                    if (!m_oNFSCmd.DelFile(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, remotePath))
                    {
                        throw new Exception("(" + m_oNFSCmd.ErrNumber + ")" + m_oNFSCmd.ErrDesc);
                    }

                    // The remote blob folder is removed too. A folder that never existed is
                    // accepted.
                    if (!m_oNFSCmd.Rm(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, 
                                        remotePath.Replace(".xml", "")) && m_oNFSCmd.ErrDesc.IndexOf("No such") == -1)
                    {
                        throw new Exception("(" + m_oNFSCmd.ErrNumber + ")" + m_oNFSCmd.ErrDesc);
                    }
                }
                finally
                {
                    // Local copies of the file and folder are removed on success and failure
                    // alike.
                    if (File.Exists(Pubfunc.FileSpec(localPath, xmlFile)))
                    {
                        File.Delete(Pubfunc.FileSpec(localPath, xmlFile));
                    }

                    // The downloaded blob folder is removed with its contents.
                    if (Directory.Exists(localFolder))
                    {
                        Directory.Delete(localFolder, true);
                    }
                }
            }





            return true;


        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            // Closes the accessor if an exception left it open.
            if (dba != null)
            {
                dba.CloseConn();
            }


        }
    }



    /// <summary>
    /// Resolves fileName inside folder and returns the full path only when it stays under that
    /// folder; otherwise it returns null. Example: "es_x-y123" resolves inside, while "..\other"
    /// resolves above the folder and gives null. A null name is treated as an empty string.
    /// </summary>
    private static string GetBlobFilePath(string folder, string fileName)
    {
        // A trailing separator is added so that a folder "A" does not match a sibling "AB".
        string baseDir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName ?? ""));
        // Ordinal comparison, so case must match exactly.
        return fullPath.StartsWith(baseDir, StringComparison.Ordinal) ? fullPath : null;
    }

    /// <summary>
    /// Collects the fldid values of the es_datafield records in this Database element, such as
    /// "5,9", and loads the current definitions of those fields before the import overwrites them.
    /// With no such records it returns an empty collection.
    /// </summary>
    private ESDBFields GetBeforeChgFlds(XmlNode node, IDBAccessor dba)
    {
 
        string ids = "";

        ESDBFields ret = new ESDBFields();

        // Table and field names are lower case here because ImportSysTab lowers them after
        // loading.
        XmlNodeList xnl = node.SelectNodes(string.Format("Table[@Name='{0}']/Rec/Fld[@Name='{1}']", "es_datafield", "fldid"));
        if(xnl.Count == 0)
        {
            return ret;
        }

        // Builds a comma list of ids.
        foreach(object tmp in xnl)
        {
            Pubfunc.f_appItemToList(Pubfunc.getNodeAttr((XmlNode)tmp, "Val"), ref ids, ",");
        }

        if(string.IsNullOrEmpty(ids))
        {
            return ret;
        }

        // Uses the import's accessor, so the definitions are read from the target database.
        ESDBFieldRepo repo = new ESDBFieldRepo();
        repo.Connect(dba);

        ret = repo.GetList(ids);

        return ret;
    }

    /// <summary>
    /// For each es_workflow record, finds the created tables of its rtid and creates their kind 1
    /// special table.
    /// </summary>
    private void CreateWiTab(XmlNode node, IDBAccessor dba)
    {
 
        CESType_FilterTable filter = new CESType_FilterTable();
        filter.createdOnly = true;
        ESDBTables tabs;
        ESDBTableRepo tabRepo = new ESDBTableRepo();
        tabRepo.Connect(dba);
        string rtId = "";
        // The children of the table element are its Rec elements.
        foreach (object x in node.ChildNodes)
        {
            // Reads the rtid value of the record.
            rtId = Pubfunc.getNodeAttr(((XmlNode)x).SelectSingleNode(string.Format("Fld[@Name='{0}']", "rtid")),"Val");
            filter.rtId = rtId;
            tabs = tabRepo.GetAll(filter);
            // An rtid with no created tables is skipped.
            if (tabs.Count == 0)
            {
                continue;
            }
            foreach (ESDBTable tab in tabs)
            {
                // Kind 1 is the same kind UpdatePhysicalTable creates only when a workflow exists.
                tabRepo.CreateSpecialTable_(tab, 1, dba);
            }
        }
    }

    /// <summary>
    /// Same as CreateWiTab, but it uses rtiddest and creates kind 2 special tables.
    /// </summary>
    private void CreateBakTab(XmlNode node, IDBAccessor dba)
    {

        CESType_FilterTable filter = new CESType_FilterTable();
        filter.createdOnly = true;
        ESDBTables tabs;
        ESDBTableRepo tabRepo = new ESDBTableRepo();
        tabRepo.Connect(dba);
        string rtId = "";
        foreach (object x in node.ChildNodes)
        {
            // The destination rtid selects the tables.
            rtId = Pubfunc.getNodeAttr(((XmlNode)x).SelectSingleNode(string.Format("Fld[@Name='{0}']", "rtiddest")),"Val");
            filter.rtId = rtId;
            tabs = tabRepo.GetAll(filter);
            if(tabs.Count == 0)
            {
                continue;
            }
            foreach (ESDBTable tab in tabs)
            {
                // Kind 2 is the same kind UpdatePhysicalTable always creates with a new table.
                tabRepo.CreateSpecialTable_(tab, 2, dba);
            }
        }
    }

    /// <summary>
    /// 更新物理表
    /// </summary>
    /// <param name="databaseNode"></param>
    private void UpdatePhysicalTable(XmlNode databaseNode, IDBAccessor dba, ESDBFields flds, ESDBTables tabs)
    {

        // All repositories join the import's transaction. Four passes follow in order: drop tables
        // deleted on the other side, drop deleted columns, create or rename tables, then add or
        // change columns and primary keys.
        ESRtTableRepo rRepo = new ESRtTableRepo();
        rRepo.JoinTrans(dba);

        ESDBTableRepo tRepo = new ESDBTableRepo();
        tRepo.JoinTrans(dba);

        cWorkflowRepo wRepo = new cWorkflowRepo();
        wRepo.JoinTrans(dba);

        int dsId, fldId, dtId;
        string dtName, fldName, oldName;
        // Holds the ids of tables created in the third pass. Their columns already exist, so the
        // column pass skips them.
        string newCreateTabIds = "";
        bool state;
        ESDBTable dt;



        // Cache of table definitions by id, so each table is read once per pass.
        Dictionary<int, ESDBTable> oDts = new Dictionary<int, ESDBTable>();

        //处理失效的表
        XmlNodeList tabNodes = databaseNode.SelectNodes(string.Format("Table[@Name='{0}']/Rec", "es_datatable_d_"));
        // First pass: rows of es_datatable_d_.
        if (tabNodes != null && tabNodes.Count > 0)
        {
            foreach (XmlNode tabNode in tabNodes)
            {

                // Table name of the deleted record; records without one are skipped.
                dtName = Pubfunc.getNodeAttr(tabNode.SelectSingleNode("Fld[@Name='dtname']"), "Val", "");
                if (string.IsNullOrEmpty(dtName))
                {
                    continue;
                }

                // Only tables with dsid 0 have physical tables, so only those are dropped.
                dsId = Pubfunc.getNodeAttr(tabNode.SelectSingleNode("Fld[@Name='dsid']"), "Val", 0);
                if (dsId == 0)
                {
                    // The base table and its _wi and _bak companions are dropped together.
                    DBHelper.DropTable(dba, dtName);
                    DBHelper.DropTable(dba, dtName + "_wi");
                    DBHelper.DropTable(dba, dtName + "_bak");
                }
            }
        }

        //删除字段
        tabNodes = databaseNode.SelectNodes(string.Format("Table[@Name='{0}']/Rec", "es_datafield_d_"));
        // Second pass: rows of es_datafield_d_.
        if (tabNodes != null && tabNodes.Count > 0)
        {
            foreach (XmlNode tabNode in tabNodes)
            {
                // realname is the physical column name to drop.
                dtId = Pubfunc.getNodeAttr(tabNode.SelectSingleNode("Fld[@Name='dtid']"), "Val", 0);
                fldName = Pubfunc.getNodeAttr(tabNode.SelectSingleNode("Fld[@Name='realname']"), "Val", "");
                if (dtId == 0 || string.IsNullOrEmpty(fldName))
                {
                    continue;
                }

                // The table name comes from the cache or from tRepo. When the snapshot has this
                // table, its name replaces the one found.
                if (oDts.ContainsKey(dtId))
                {
                    dtName = oDts[dtId].Name;
                }
                else
                {
                    dt = tRepo.GetOne(dtId);
                    if (dt == null)
                    {
                        continue;
                    }

                    dtName = dt.Name;
                    oDts.Add(dtId, dt);
                }
                // The physical table is renamed only in the pass below, so it still has the stored name.
                if (tabs.ContainsId(dtId))
                {
                    dtName = tabs.ItemById(dtId).Name;
                }

                // The column is removed from the base table and both companions.
                DBHelper.DeleteFlds(dba, dtName, fldName);
                DBHelper.DeleteFlds(dba, dtName + "_bak", fldName);
                DBHelper.DeleteFlds(dba, dtName + "_wi", fldName);
            }
        }

        // Third pass: es_datatable rows, creating or renaming tables.
        tabNodes = databaseNode.SelectNodes(string.Format("Table[@Name='{0}']/Rec", "es_datatable"));
        if (tabNodes != null && tabNodes.Count > 0)
        {
            foreach (XmlNode tabNode in tabNodes)
            {


                // Records without an id or a name are skipped.
                dtId = Pubfunc.getNodeAttr(tabNode.SelectSingleNode("Fld[@Name='dtid']"), "Val", 0);
                dtName = Pubfunc.getNodeAttr(tabNode.SelectSingleNode("Fld[@Name='dtname']"), "Val");
                // Only tables with state 1 and dsid 0 are handled.
                state = Pubfunc.getNodeAttr(tabNode.SelectSingleNode("Fld[@Name='state']"), "Val", 0) == 1;
                dsId = Pubfunc.getNodeAttr(tabNode.SelectSingleNode("Fld[@Name='dsid']"), "Val", 0);

                if (dtId == 0 || string.IsNullOrEmpty(dtName))
                {
                    continue;
                }

                // Other states or a nonzero dsid leave physical tables untouched.
                if (state && dsId == 0)
                {
                    // Uses the cached definition when the table was already loaded in the second
                    // pass.
                    if (oDts.ContainsKey(dtId))
                    {
                        dt = oDts[dtId];
                    }
                    else
                    {
                        dt = tRepo.GetOne(dtId);
                        if (dt == null)
                        {
                            continue;
                        }
                        oDts.Add(dtId, dt);
                    }

                    // The imported rows are committed by now, so dt holds the imported name; the name
                    // stored before the import comes from tabs.
                    oldName = tabs.ContainsId(dtId) ? tabs.ItemById(dtId).Name : dt.Name;
                    // No table under the old name means it is new: the base table and kind 2 are
                    // created, and kind 1 is added below when a workflow exists.
                    if(!DBHelper.TableExists(dba, oldName))
                    {
                        // Records the id so the column pass skips this table.
                        Pubfunc.f_appItemToList(dtId.ToString(), ref newCreateTabIds);
                        tRepo.CreateSpecialTable_(dt, 0, dba);
                        tRepo.CreateSpecialTable_(dt, 2, dba);

                        // Finds the rt tables named like this data table, to check them for
                        // workflows.
                        ESRtTables rts = rRepo.GetAllByName(dtName);
                        if(rts == null)
                        {
                            ThrowError(rRepo.ErrInfo);
                        }
                        // One rt table with a workflow is enough to create the kind 1 table.
                        foreach(ESRtTable tmp in rts)
                        {
                            if(wRepo.HasWorkflow(tmp.RtId, false))
                            {
                                tRepo.CreateSpecialTable_(dt, 1, dba);
                                break;
                            }
                        }
                    }

                    // oldName is the name stored before the import, and dtName is the imported one. A
                    // difference means a rename, applied to all three tables.
                    if (oldName != dtName)
                    {
                        // Renames the base table and both companions from the old name to the new
                        // one.
                        DBHelper.RenameTable(dba, oldName, dtName);
                        DBHelper.RenameTable(dba, oldName + "_bak", dtName + "_bak");
                        DBHelper.RenameTable(dba, oldName + "_wi", dtName + "_wi");
                    }
                }
            }
        }

        // Cleared so the column pass loads its own definitions. The tables cached there are the
        // set UpdatePK walks.
        oDts.Clear();
        // Fourth pass: es_datafield rows.
        tabNodes = databaseNode.SelectNodes(string.Format("Table[@Name='{0}']/Rec", "es_datafield"));
        if (tabNodes != null && tabNodes.Count > 0)
        {
            foreach (XmlNode tabNode in tabNodes)
            {
                // Records missing either id are skipped.
                dtId = Pubfunc.getNodeAttr(tabNode.SelectSingleNode("Fld[@Name='dtid']"), "Val", 0);
                fldId = Pubfunc.getNodeAttr(tabNode.SelectSingleNode("Fld[@Name='fldid']"), "Val", 0);

                if (dtId == 0 || fldId == 0)
                {
                    continue;
                }

                // Tables created in the third pass are skipped.
                if (!Pubfunc.f_itemExists(dtId.ToString(), newCreateTabIds))
                {
                    // A field not in the pre-import snapshot is new.
                    bool isNew = !flds.ContainsId(fldId);
                    if (oDts.ContainsKey(dtId))
                    {
                        dt = oDts[dtId];
                    }
                    else
                    {
                        dt = tRepo.GetOne(dtId, false);
                        if (dt == null)
                        {
                            continue;
                        }
                        oDts.Add(dtId, dt);
                    }
                    // Only created tables with dsid 0 have physical columns to change.
                    if (dt.Created && dt.DsId == 0)
                    {
                        // fld is the definition after the import and dFld the one from before it.
                        ESDBField fld = dt.Fields.ItemById(fldId);
                        // dFld is null for a new field, which the isNew branch never reads.
                        ESDBField dFld = flds.ItemById(fld.Id);

                        // A new field gets a physical column unless it is virtual.
                        if (isNew)
                        {
                            // Virtual fields have no physical column.
                            if (!fld.IsVirtual)
                            {
                                DBHelper.AddFld(dba, dt.Name, fld.Name, fld.InnerType);
                                // In the _bak and _wi tables an identity field becomes a plain
                                // int.
                                DBHelper.AddFld(dba, dt.Name + "_bak", fld.Name, (fld.IsIdentity ? "int" : fld.InnerType));
                                DBHelper.AddFld(dba, dt.Name + "_wi", fld.Name, (fld.IsIdentity ? "int" : fld.InnerType));
                            }
                        }
                        else
                        {
                            if (!dFld.IsVirtual && fld.IsVirtual)//2016.10.28需要删除数据库中物理字段
                            {
                                DBHelper.DeleteFlds(dba, dt.Name, dFld.Name);
                                DBHelper.DeleteFlds(dba, dt.Name + "_bak", dFld.Name);
                                DBHelper.DeleteFlds(dba, dt.Name + "_wi", dFld.Name);
                            }
                            else
                            {
                                // A field that was virtual and is now physical gets a column in
                                // all three tables.
                                if (dFld.IsVirtual && !fld.IsVirtual)//2016.10.28创建物理字段
                                {
                                    DBHelper.AddFld(dba, dt.Name, fld.Name, fld.InnerType);
                                    DBHelper.AddFld(dba, dt.Name + "_bak", fld.Name, (fld.IsIdentity ? "int" : fld.InnerType));
                                    DBHelper.AddFld(dba, dt.Name + "_wi", fld.Name, (fld.IsIdentity ? "int" : fld.InnerType));
                                }
                                // A change of name, type or primary-key flag on a physical field
                                // alters the existing column.
                                if ((fld.Name != dFld.Name || fld.InnerType != dFld.InnerType || fld.IsPk != dFld.IsPk) && !fld.IsVirtual)
                                {
                                    // A non-identity column is changed in type and name. The base
                                    // table is NOT NULL when the field is NotNull or a key; the
                                    // companions follow NotNull only.
                                    if (!fld.IsIdentity)
                                    {
                                        DBHelper.ModifyFldType(dba, fld.DtName, dFld.Name, fld.Name, fld.InnerType, fld.NotNull || fld.IsPk);
                                        DBHelper.ModifyFldType(dba, fld.DtName + "_wi", dFld.Name, fld.Name, fld.InnerType, fld.NotNull);
                                        DBHelper.ModifyFldType(dba, fld.DtName + "_bak", dFld.Name, fld.Name, fld.InnerType, fld.NotNull);
                                    }

                                    // An identity column whose type is unchanged is only renamed.
                                    // An identity column with a changed type is not altered here.
                                    if (fld.IsIdentity && fld.InnerType == dFld.InnerType)
                                    {
                                        DBHelper.ModifyFldName(dba, fld.DtName, dFld.Name, fld.Name);
                                        DBHelper.ModifyFldName(dba, fld.DtName + "_wi", dFld.Name, fld.Name);
                                        DBHelper.ModifyFldName(dba, fld.DtName + "_bak", dFld.Name, fld.Name);
                                    }
                                }
                            }

                       
                        }

                    }

                }
            }


            // Rebuilds primary keys for the tables loaded in this pass.
            UpdatePK(dba, oDts, flds);

        }

    }

    /// <summary>
    /// For each created table, collects its current non-virtual key columns and decides whether the
    /// key must be rebuilt. A rebuild is needed when a key field is new, a field gained or lost key
    /// status, or a key field changed type. The key is then dropped and, if any key column remains,
    /// recreated as pk_&lt;table id&gt;.
    /// </summary>
    private void UpdatePK(IDBAccessor dba, Dictionary<int, ESDBTable> tabs, ESDBFields flds)
    {
        string pkNames = "";
        bool needDrop;
        foreach (int tabId in tabs.Keys)
        {
            ESDBTable tab = tabs[tabId];
            // Tables without a physical table are skipped.
            if (tab.Created)
            {
                needDrop = false;
                pkNames = "";
                // Key names are collected in field order, which is the column order of the new
                // key.
                foreach (ESDBField item in tab.Fields)
                {
                    if (!item.IsVirtual)
                    {
                        if (item.IsPk)
                        {
                            Pubfunc.f_appItemToList(item.Name, ref pkNames, ",");
                        }

                        // A key field that is missing from the snapshot is new, so the existing
                        // key no longer matches.
                        if (!flds.ContainsId(item.Id))
                        {
                            if (item.IsPk)
                            {
                                needDrop = true;
                            }
                        }
                        else
                        {
                            // Compares fields that are keys before or after the import.
                            if (flds.ItemById(item.Id).IsPk || item.IsPk)
                            {
                                // Losing or gaining key status, or a type change on a key field,
                                // forces a rebuild.
                                if (!flds.ItemById(item.Id).IsPk || !item.IsPk
                                         || flds.ItemById(item.Id).InnerType != item.InnerType)
                                {
                                    needDrop = true;
                                }
                            }
                        }
                    }
                }

                // The old key is dropped first.
                if (needDrop)
                {
                    DBHelper.DropPk(dba, tab.Name);
                }

                // The key is recreated only if key columns remain. Example: table id 14 with key
                // "id" gives "pk_14" on "id".
                if (needDrop && !string.IsNullOrEmpty(pkNames))
                {
                    DBHelper.CreatePk(dba, tab.Name, "pk_" + tab.Id.ToString(), pkNames);
                }
            }
        }
    }
}
