/*
 * Defines persisted synchronisation records for schedule runs, sub-servers, subscription scopes
 * and distribution servers, each a BOItem paired with a BOList collection. Each record's
 * AfterSave_ sets ExistsInDB once it is saved. ESDistServer also copies its saved id into
 * DistServerId_0.
 */
using System;
using CLDBCommon;
using System.Net.Sockets;
using Newtonsoft.Json;

public class ESSyncSche : BOItem
{
    /// <summary>
    /// A new schedule entry starts as Unexec, with both times set to the moment it was created.
    /// </summary>
    public ESSyncSche()
    {
        SyncId = 0;
        SchNo = 0;
        Ptime = DateTime.Now;
        ETime = DateTime.Now;
        State = CESEnum_SyncScheState.Unexec;
        Msg = "";
    }
    public int SyncId { get; set; }
    public int SchNo { get; set; }
    public DateTime Ptime { get; set; }
    public DateTime ETime { get; set; }
    public CESEnum_SyncScheState State { get; set; }
    public string Msg { get; set; }
    internal override void AfterSave_()
    {
        this.ExistsInDB = true;
    }
}

public class ESSyncSches : BOList<ESSyncSche>
{
}

public class ESSyncSubServer : BOItem
{
    public ESSyncSubServer()
    {
        SubServerId = 0;
        SubServerName = "";
        SubServerNo = "";
        SubServerNo_0 = "";
        DB = "";
    }
    public int SubServerId { get; set; }
    public string SubServerName { get; set; }
    public string SubServerNo { get; set; }
    public string SubServerNo_0 { get; set; }
    public string DB { get; set; }
    internal override void AfterSave_()
    {
        this.ExistsInDB = true;
    }
}

public class ESSyncSubServers : BOList<ESSyncSubServer>
{
}

public class ESSubscribeScope : BOItem
{
    internal int SsId_0;
    public ESSubscribeScope()
    {
        SsId = 0;
        SubServerId = 0;
        SyncId = 0;
        RtId = "";
        FilterSpec = "";
        FilterDesc = "";
        Direction = CESEnum_SyncDirection.All;
    }
    public int SsId { get; set; }
    public int SubServerId { get; set; }
    public int SyncId { get; set; }
    public string RtId { get; set; }
    public string FilterSpec { get; set; }
    public string FilterDesc { get; set; }
    public CESEnum_SyncDirection Direction { get; set; }
    public string RtName { get; set; }
    internal override void AfterSave_()
    {
        this.ExistsInDB = true;
    }
}

public class ESSubscribeScopes : BOList<ESSubscribeScope>
{
    /// <summary>
    /// Collects each scope's RtName into one string through Pubfunc.f_appItemToList with a comma
    /// separator; an empty collection yields an empty string.
    /// </summary>
    public String RtNames()
    {
        string t = "";
        
        foreach(ESSubscribeScope s in this)
        {            
            Pubfunc.f_appItemToList(s.RtName, ref t, ",", false);
        }
        return t;
    }
}

public class ESDistServer : BOItem
{
    internal int DistServerId_0;
    public ESDistServer()
    {
        DistServerId = 0;
        DistServerName = "";
        DistServerIp = "";
        DistServerPort = 0;
        WinLogin = "";
        WinPwd = "";
        RootPath = "";
    }
    public int DistServerId { get; set; }
    public string DistServerName { get; set; }
    public string DistServerIp { get; set; }
    public int DistServerPort { get; set; }
    public string WinLogin { get; set; }
    public string WinPwd { get; set; }
    public string RootPath { get; set; }
    internal override void AfterSave_()
    {
        // Keeps the id as it was at the last save, separate from DistServerId, which callers may
        // change afterwards.
        DistServerId_0 = this.DistServerId;
        this.ExistsInDB = true;
    }
    /// <summary>
    /// Copies the seven public settings only; DistServerId_0 is not copied and stays at zero in the
    /// clone.
    /// </summary>
    public ESDistServer Clone()
    {
        return new ESDistServer() {
            DistServerId = this.DistServerId, DistServerName = this.DistServerName, DistServerIp=this.DistServerIp,
             DistServerPort = this.DistServerPort,WinLogin = this.WinLogin, WinPwd = this.WinPwd, RootPath = this.RootPath
        };
    }
    /// <summary>
    /// Returns true when DistServerIp, WinLogin or RootPath differs from d, and false only when all
    /// three match. Name, port and password are not compared.
    /// </summary>
    public bool CheckSame(ESDistServer d)
    {
        return d.DistServerIp != this.DistServerIp || d.WinLogin != this.WinLogin || d.RootPath != this.RootPath;
    }
}

public class ESDistServers : BOList<ESDistServer> { 

}
