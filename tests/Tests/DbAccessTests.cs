using System;
using CLDBCommon;
using Xunit;

/// <summary>022_CLDBCommon's accessor, recordset and parameter classes against PostgreSQL (DBMS type
/// openGauss, as runs use it) and a local SQLite store.</summary>
public class DbAccessTests
{
    /// <summary>An accessor for the app server's address whose serverIniInfo names a fresh database.</summary>
    static IDBAccessor Pg(string db)
    {
        var ds = new ESDataSource("", DBMSTypes.esDsOpenGauss, "127.0.0.1", TestDb.Port, "ESTest", "postgres", "", false);
        ds.m_sMainDataBase = TestDb.Fresh(db);
        var dba = new cDBAccessorCreator().CreateAccessor("127.0.0.1", 7777, null, "ESTest", "", DBMSTypes.esDsOpenGauss,
            EnumDriverType.esODBC, true, false, db, ds.enlist());
        string sql = "create table t (id int primary key, name varchar(20), amount numeric(10,2), born timestamp)";
        dba.ExecSql(ref sql);
        dba.CommitTrans();
        return dba;
    }

    static cESParams P(Action<cESParams> fill) { var p = new cESParams(); fill(p); return p; }

    [Fact]
    public void RowsAreWrittenReadUpdatedAndDeletedWithParameters()
    {
        var dba = Pg("es_dbaccess_crud");
        dba.InsertTable("t", P(p => { p.SetInt(0, "id", 1); p.SetText(1, "name", "first"); p.SetDouble(2, "amount", 12.5); }));
        string sql = "insert into t (id, name) values (?, ?)";
        dba.ExecSql(ref sql, P(p => { p.SetInt(0, "id", 2); p.SetText(1, "name", "second"); }));
        dba.UpdateTable("t", P(p => p.SetText(0, "name", "renamed")), P(p => p.SetInt(0, "id", 2)));
        dba.CommitTrans();

        var rs = dba.SelectTable("t", "id, name, amount", P(p => p.SetText(0, "name", "%r%", false, false, "like")), "id");
        Assert.Equal(2, rs.rowCount);
        Assert.Equal("first", rs.get_fieldsText("NAME"));
        Assert.Equal(12.5, rs.get_fieldsDouble("amount"));
        rs.MoveNext();
        Assert.Equal("renamed", rs.get_fieldsText(1));

        dba.DeleteTable("t", P(p => p.SetInt(0, "id", 1)));
        dba.CommitTrans();
        Assert.Equal(1L, TestDb.Scalar("es_dbaccess_crud", "select count(*) from t"));
    }

    [Fact]
    public void SettingAnIndexAgainAddsARowAndPlainTextIsWrittenIntoTheSql()
    {
        var dba = Pg("es_dbaccess_rows");
        var rows = new cESParams();
        for (int i = 1; i <= 3; i++) { rows.SetInt(0, "id", i); rows.SetText(1, "name", "n" + i); }
        dba.InsertTable("t", rows);
        dba.CommitTrans();
        var rs = dba.ExecQuery("select name from t where id in ? and name <> ? order by id",
            P(p => { p.SetText(0, "id", "(1,3)", true); p.SetText(1, "name", "x"); }));
        Assert.Equal(2, rs.rowCount);
        rs.MoveLast();
        Assert.Equal("n3", rs.get_fieldsText(0));
    }

    [Fact]
    public void ARolledBackTransactionLeavesNoRow()
    {
        var dba = Pg("es_dbaccess_tx");
        Assert.True(dba.BeginTrans());
        dba.InsertTable("t", P(p => p.SetInt(0, "id", 7)));
        Assert.True(dba.inTrans);
        Assert.Equal(1, dba.ExecQuery("select count(*) from t").get_fieldsInt(0));
        dba.RollbackTrans();
        Assert.False(dba.inTrans);
        Assert.Equal(0L, TestDb.Scalar("es_dbaccess_tx", "select count(*) from t"));
    }

    [Fact]
    public void TypedGettersReadValuesAndNulls()
    {
        var dba = Pg("es_dbaccess_types");
        var born = new DateTime(2024, 2, 29, 13, 45, 10);
        dba.InsertTable("t", P(p => { p.SetInt(0, "id", 3); p.SetDate(1, "born", born); p.SetNull(2, "name", ESDataTypes.esTypeString); }));
        dba.CommitTrans();
        var rs = dba.ExecQuery("select id, name, amount, born from t where id = ?", P(p => p.SetInt(0, "id", 3)));
        Assert.Equal(ESDataTypes.esTypeInt, rs.get_fieldType(0));
        Assert.Equal(ESDataTypes.esTypeDate, rs.get_fieldType("born"));
        Assert.Equal(born, rs.get_fieldsDate("born"));
        Assert.Equal(born.ToOADate(), rs.get_fieldsDouble(3));
        Assert.True(rs.get_fieldIsNull("name"));
        Assert.Equal("none", rs.get_fieldsText("name", "none"));
        Assert.Equal(-1, rs.get_fieldsInt("amount", -1));
        Assert.Null(rs.get_fields("amount"));
        Assert.Equal(3, rs.get_fields(0));
        rs.MoveNext();
        Assert.True(rs.eof);
    }

    [Fact]
    public void BadSqlIsReportedThroughErrNumberAndErrDescription()
    {
        var dba = Pg("es_dbaccess_err");
        var rs = dba.ExecQuery("select nothing from missing_table", new cESParams(), "", 0, 0);
        Assert.Null(rs);
        Assert.NotEqual(0, dba.ErrNumber());
        Assert.Contains("missing_table", dba.ErrDescription());
        var e = Assert.Throws<ApplicationException>(() => dba.ExecQuery("select from where"));
        Assert.StartsWith("(" + dba.errNumber + ")", e.Message);
        Assert.Equal(1, dba.ExecQuery("select 1").get_fieldsInt(0));
        Assert.Equal(0, dba.errNumber);
    }

    [Fact]
    public void LocalStoreKeepsRowsPerKey()
    {
        var dba = new cDBAccessorCreator().CreateAccessor_Local("es_dbaccess_local");
        string sql = "create table case_pic (kk text, no integer, name text)";
        dba.ExecSql(ref sql);
        dba.InsertTable("case_pic", P(p => { p.SetText(0, "kk", "K1"); p.SetInt(1, "no", 5); p.SetText(2, "name", "a.png"); }));
        dba.CommitTrans();
        var rs = new cDBAccessorCreator().CreateAccessor_Local("es_dbaccess_local")
            .SelectTable("case_pic", "no, name", P(p => p.SetText(0, "kk", "K1")));
        Assert.Equal(DBMSTypes.esDsSqlite, dba.DBMSType);
        Assert.Equal(5, rs.get_fieldsInt("no"));
        Assert.Equal("a.png", rs.get_fieldsText("name"));
    }
}
