using CLDBCommon;
using ESCore.DB;
using Xunit;

/// <summary>BOSet rows against PostgreSQL: a row saved, loaded, updated and deleted; a save inside a
/// caller's transaction; a log row with its id (ESLogRepo).</summary>
public partial class FoundationTests
{
    /// <summary>A BOSet over ES_Log's key and two of its columns, with its protected save and load
    /// calls opened up.</summary>
    class LogRows : BOSet
    {
        public LogRows() { Init_(); }
        protected override void Init_()
        {
            SetMainTable("ES_Log", "ES_v_Log");
            AddFldInMain("LogId", ESDataTypes.esString, "", "", 0, true);
            AddFldInMain("OpDesc", ESDataTypes.esString, "", "", 500);
        }
        public bool Save(string id, string desc, bool isNew)
        {
            ClearValuesAndFilter();
            MainTable.SetFldValue("LogId", id, id, 0);
            MainTable.SetFldValue("OpDesc", desc);
            return isNew ? Add() : Update();
        }
        public string Load(string id)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("LogId", id);
            return GetOne() && MainTable.RecordNum == 1 ? MainTable.GetFldText("OpDesc", 0) : null;
        }
        public bool Remove(string id)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("LogId", id);
            return Delete(true);
        }
    }

    [Fact]
    public void ARowSavedThroughABOSetIsLoadedUpdatedAndDeleted()
    {
        var rows = new LogRows();
        rows.Connect(App("es_found_boset"));
        Assert.True(rows.Save("L1", "saved", true), rows.ErrDescription);
        Assert.Equal("saved", rows.Load("L1"));
        Assert.True(rows.Save("L1", "changed", false), rows.ErrDescription);
        Assert.Equal("changed", rows.Load("L1"));
        Assert.True(rows.Remove("L1"), rows.ErrDescription);
        Assert.Null(rows.Load("L1"));
    }

    [Fact]
    public void ARowSavedInACallersTransactionGoesWithItsRollback()
    {
        var dba = App("es_found_join");
        dba.BeginTrans();
        var rows = new LogRows();
        rows.JoinTrans(dba);
        Assert.True(rows.Save("L1", "undone", true), rows.ErrDescription);
        Assert.True(dba.inTrans);
        dba.RollbackTrans();
        Assert.Equal(0L, TestDb.Scalar("es_found_join", "select count(*) from esapp1.ES_Log"));
    }

    [Fact]
    public void ALogRowIsSavedWithAnIdFromTheCounter()
    {
        var log = new ESLogRepo();
        log.Connect(App("es_found_log"));
        Assert.True(log.Add(new ESLogItem("Save", "saved a case") { RcId = "rc1" }), log.ErrDescription);
        Assert.Equal("saved a case", TestDb.Scalar("es_found_log", "select OpDesc from esapp1.ES_Log where RcId = 'rc1' and LogId <> ''"));
    }
}
