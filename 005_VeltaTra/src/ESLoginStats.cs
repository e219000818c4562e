/*
 * Defines a login-statistics record, a keyed list of such records, and a repository that maps them
 * to the ES_LoginStats table in the ESSystem database. The repository constructor calls Init_ to
 * register the table and its four fields. GetList clears earlier values and filters, filters by
 * app id and log date, loads rows ordered by LogTime, and turns each loaded row into a record
 * through _GetList and _GetBO. GetLoginNumber skips the mapped table and runs a Count(*) query on
 * ES_SesLog.
 */
using System;
using CLDBCommon;

public class ESLoginStats : BOItem
{
    public int AppId { get; set; }
    public DateTime LogTime { get; set; }
    public DateTime LogDate { get; set; }
    public int SesNumber { get; set; }

    public ESLoginStats()
    {
        AppId = 0;
        LogTime = DateTime.Now;
        LogDate = DateTime.Now;
        SesNumber = 0;
    }
    internal override void AfterSave_()
    {
    }
}

public class ESLoginStatses : BOList<ESLoginStats>
{    
    public ESLoginStatses()
    {
    }
}

public class ESLoginStatsRepo : BOSet
{
    public ESLoginStatsRepo()
    {
        Init_();
    }

    // 取BO标准方法
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    protected override void Init_()
    {
        // 构建主表
        SetMainTable("ES_LoginStats", "ES_LoginStats", GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", "", "ESSystem");

        // 主表fld
        AddFldInMain("AppId",ESDataTypes.ftInt);
        AddFldInMain("LogTime", ESDataTypes.ftDateTime);
        AddFldInMain("LogDate", ESDataTypes.ftDateTime);
        AddFldInMain("SesNumber", ESDataTypes.ftInt);
    }

    public ESLoginStatses GetList(int appId, DateTime logDate)
    {
        // Clearing first stops filters from an earlier call from narrowing this query.
        ClearValuesAndFilter();
        MainTable.SetFilter("AppId", appId, "=");
        MainTable.SetFilter("LogDate", logDate, "=");
        GetList(true, false, "LogTime");
        return _GetList();
    }

    public int GetLoginNumber(int appId)
    {
        cESParams prm = new cESParams();
        // An appId of zero or less adds no filter, so the count covers all rows in ES_SesLog.
        if (appId > 0)
            prm.SetInt(0, "AppId", appId, false, "=");
        using (IESRecordset dr = dba.SelectTable("ES_SesLog", "Count(*)", prm, "", "ESSystem"))
        {
            // A null recordset gives 0 instead of an exception.
            if (dr == null)
                return 0;
            return dr.get_fieldsInt(0);
        }
    }
    /// <summary>
    /// Keys are row indexes as strings ("0", "1", ...). If reading any row throws, the error goes
    /// to SetErr and null is returned, not a partial list.
    /// </summary>
    private ESLoginStatses _GetList()
    {
        ESLoginStatses list = new ESLoginStatses();
        try
        {
            ESLoginStats item;

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                item = _GetBO(i);
                list.Add(i.ToString() + "", item);

            }

            return list;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return null;
        }
    }

    private ESLoginStats _GetBO(int index = 0)
    {
        // Items are flagged ExistsInDB because they were read from stored rows.
        ESLoginStats item = new ESLoginStats
        {
            ExistsInDB = true,
            AppId = MainTable.GetFldValue<int>("AppId", index, false),
            LogTime = MainTable.GetFldValue<DateTime>("LogTime", index, false),
            LogDate = MainTable.GetFldValue<DateTime>("LogDate", index, false),
            SesNumber = MainTable.GetFldValue<int>("SesNumber", index, false)

        };
        return item;
    }

}
