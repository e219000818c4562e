using System;
using System.IO;
using System.Linq;
using CLDBCommon;
using Xunit;

/// <summary>The installer's scripts as shipped beside the tools (ESSystem.ini, ESApp.ini, ESUpg.ini, the
/// openGauss folder) against PostgreSQL with DBMS type openGauss: each database is a schema of one main
/// database, and a script runs batch by batch, a batch ending at a line holding only ";" (as the
/// installer's IDBM20.ExecScriptFile runs it).</summary>
public class InstallSchemaTests
{
    static string Dir => AppContext.BaseDirectory;

    internal static IDBAccessor Db(string main, string db)
    {
        var ds = new ESDataSource("", DBMSTypes.esDsOpenGauss, "127.0.0.1", TestDb.Port, db, "postgres", "", false);
        ds.m_sMainDataBase = main;
        return new cDBAccessorCreator().CreateAccessor("127.0.0.1", 7777, null, db, "", DBMSTypes.esDsOpenGauss,
            EnumDriverType.esODBC, true, false, main, ds.enlist());
    }

    /// <summary>Runs the scripts that a list names (an ini of the exe folder, or PackAppDB.ini's items under
    /// their version section); a failing batch throws with the server's message.</summary>
    internal static void RunList(IDBAccessor dba, string list)
    {
        foreach (string name in File.ReadAllLines(Path.Combine(Dir, list)).Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("[")))
        {
            string batch = "";
            foreach (string line in File.ReadAllLines(Path.Combine(Dir, "openGauss", name + ".sql")).Select(l => l.Trim()))
            {
                if (line == "" || line.StartsWith("--")) continue;
                if (line != ";") { batch += Environment.NewLine + line; continue; }
                dba.ExecSql(ref batch);
                dba.CommitTrans();
                batch = "";
            }
        }
    }

    /// <summary>Application database db (ESModel, ESApp1...) made on the main database from ESApp.ini's scripts.</summary>
    internal static void AppDb(string main, string db)
    {
        var dba = Db(main, db);
        string sql = "create schema " + db;
        dba.ExecSql(ref sql);
        dba.CommitTrans();
        RunList(dba, "ESApp.ini");
        new cDBAccessorCreator().RemoveAccessor("127.0.0.1", 7777, db, main);
    }

    [Fact]
    public void TheScriptsBuildTheDatabasesWithTheRowsTheProgramsExpectAndRunAgainAsAnUpgrade()
    {
        string main = TestDb.Fresh("es_schema");
        foreach (var (db, list) in new[] { ("ESSystem", "ESSystem.ini"), ("ESApp1", "ESApp.ini"), ("ESUpg", "ESUpg.ini") })
        {
            var dba = Db(main, db);
            string sql = "create schema if not exists " + db;
            dba.ExecSql(ref sql);
            dba.CommitTrans();
            RunList(dba, list);
        }
        // A database made before: ES_IdDel.RcId without its default, and a free number whose RcId the writer left null; ES_TaskSche.State
        // without its default, and a pending run whose State the writer left null.
        TestDb.Scalar(main, "alter table esapp1.es_iddel alter column rcid drop default; insert into esapp1.es_iddel (stdid, theid) values (1, 'A1')");
        foreach (string s in new[] { "essystem", "esapp1" })
            TestDb.Scalar(main, $"alter table {s}.es_tasksche alter column state drop default; insert into {s}.es_tasksche (schno, taskid) values (1, 1)");
        RunList(Db(main, "ESSystem"), "openGauss/PackSysDB.ini");
        RunList(Db(main, "ESApp1"), "openGauss/PackAppDB.ini");
        TestDb.Scalar(main, "insert into esapp1.es_iddel (stdid, theid) values (1, 'A2')");
        Assert.Equal(2L, TestDb.Scalar(main, "select count(*) from esapp1.es_iddel where rcid = ''"));
        foreach (string s in new[] { "essystem", "esapp1" })
            Assert.Equal(2L, TestDb.Scalar(main, $"insert into {s}.es_tasksche (schno, taskid) values (2, 1); select count(*) from {s}.es_tasksche where state = 0"));

        var app = Db(main, "ESApp1");
        var rs = app.SelectTable("ES_User", "userId,userLogin,userPwd", new cESParams(), "", "ESApp1");
        Assert.Equal("Admin", rs.get_fieldsText("userLogin"));
        var ids = new cESParams();
        ids.SetInt(0, "idName", 4, false, "=");
        ids.SetInt(1, "n", 2, false, "=");
        Assert.Equal(2, app.ExecQuery("call GetNewId (?,?)", ids).get_fieldsInt(0));
        Assert.Equal(4, app.ExecQuery("call GetNewId (?,?)", ids).get_fieldsInt(0));
        Assert.Equal(1L, TestDb.Scalar(main, "select count(*) from essystem.es_sysinfo where id = 1 and syspwd = ''"));
        Assert.Equal(1L, TestDb.Scalar(main, "select count(*) from esupg.updateinfo"));
        Assert.Equal(97L, TestDb.Scalar(main, "select count(*) from esapp1.es_sysid"));
    }
}
