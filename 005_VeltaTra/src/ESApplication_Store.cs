/*
 * Holds one application record whose AppId, AppName and Alias each have an internal _0 copy of the
 * last saved value. AfterSave_ refreshes those copies and sets ExistsInDB, so a later save sees
 * the record as already stored.
 */
using VeltaTra;
using Newtonsoft.Json;
using CLDBCommon;

#region 保留资料表

public class cESApplication : BOItem
{
    public int AppId;
    internal int AppId_0;
    public string AppName= "";
    internal string AppName_0 = "";
    public string Alias = "";
    internal string Alias_0 = "";
    public string Db = "";
    public string DbPath = "";
    public string Icon = "";
    public CESEnum_SyncRole SyncRole = CESEnum_SyncRole.All;
    public bool MultiPwd = false;
    public int MaxUn = 0;

    internal override void AfterSave_()
    {
        AppId_0 = AppId;
        ExistsInDB = true;
        AppName_0 = AppName;
        Alias_0 = Alias;
    }
}
public class cESApplications : BOList<cESApplication>
{
}
#endregion
