/*
 * Holds the settings of one data source as a business object: identity, server, port, user ID,
 * password, database, provider, year range and several enum choices. Id and Name each have an
 * internal twin that keeps the value as of the last save. The owning base class calls AfterSave_
 * to refresh those twins.
 */
using CLDBCommon;
using System.Data.Common;
using Newtonsoft.Json;

public class cESDataSource : BOItem
{
    public bool InDoubt;

    public int Id { get; set; }
    /// <summary>
    /// Starts at 0 and changes only in AfterSave_, where it takes the current Id.
    /// </summary>
    internal int Id_0 { get; set; }
    public string Name { get; set; }
    internal string Name_0 { get; set; }

    public CESEnum_DsType DsType { get; set; }
    public DBMSTypes DbmsType { get; set; }
    public string DataSrc { get; set; }
    public int Port { get; set; }
    public string UId { get; set; }
    public string Pwd { get; set; }
    public string Db { get; set; }
    public string LnkServerName { get; set; }
    public int SubType { get; set; }
    public CESEnum_DBTransType TransType { get; set; }
    public int State { get; set; }
    public CESEnum_JoinType JoinType { get; set; }
    public int BaseAppId { get; set; }
    public int FromYear { get; set; }
    public int ToYear { get; set; }
    public string Provider { get; set; }
    /// <summary>
    /// Every string starts empty rather than null, and every number starts at 0.
    /// </summary>
    public cESDataSource()
    {
        Id = 0;
        Id_0 = 0;
        Name = "";
        Name_0 = "";
        DsType = CESEnum_DsType.AppDb; 
        DbmsType = DBMSTypes.Unknown;
        DataSrc = ""; 
        Port = 0; 
        UId = ""; 
        Pwd = ""; 
        Db = ""; 
        LnkServerName = ""; 
        SubType = 0; 
        TransType = CESEnum_DBTransType.NotUseTrans; 
        State = 0; 
        JoinType = CESEnum_JoinType.autoJoin;
        BaseAppId = 0;
        FromYear = 0;
        ToYear = 0;
        Provider = "";
    }
    /// <summary>
    /// Only SubType 1 reads as true, so a SubType of 2 reads false. Setting false always writes 0.
    /// </summary>
    public bool SqlHomeInst
    {
        get { return SubType == 1; }
        set
        {
            if (value)
            {
                SubType = 1;
            }
            else
            {
                SubType = 0;
            }
        }

    }
        
    /// <summary>
    /// Runs after a save. It copies Id and Name into their twins and flags the item as stored.
    /// </summary>
    internal override void AfterSave_()
    {
        Id_0 = Id;
        Name_0 = Name;
        this.ExistsInDB = true;
    }
}

/// <summary>
/// Adds nothing to BOList; it names the list type for cESDataSource items.
/// </summary>
public class cESDataSources : BOList<cESDataSource>
{
    public cESDataSources()
    {
    }
}
