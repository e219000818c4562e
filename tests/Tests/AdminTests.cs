using System;
using System.IO;
using System.Linq;
using CLDBCommon;
using Npgsql;
using Xunit;

/// <summary>A fresh database holding ESSystem and ESApp1 (schemas, as on openGauss) made from the
/// installer's scripts, and a connection state whose accessors for both go to it (the accessors are
/// made once with the database's settings; the repositories' Connect(st) then finds them).</summary>
public static class AreaDb
{
    public static CESTypeConnState St(string database)
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Program.slnx"))) dir = Path.GetDirectoryName(dir);
        dir = Path.Combine(dir, "011_DorreRen", "src", "DBScripts", "openGauss");
        TestDb.Fresh(database);
        foreach (var (schema, part) in new[] { ("essystem", "Sys"), ("esapp1", "App") })
        {
            using var c = new NpgsqlConnection(TestDb.ConnString(database) + ";Search Path=" + schema);
            c.Open();
            new NpgsqlCommand("create schema " + schema, c).ExecuteNonQuery();
            foreach (string f in new[] { $"ES_{part}Tables", part == "Sys" ? "ES_SysDepts" : null, $"ES_v_{part}Views", "ES_p_GetNewId", $"data_{part}" }.Where(f => f != null))
                foreach (string s in File.ReadAllText(Path.Combine(dir, f + ".sql")).Split("\n;\n"))
                    if (s.Split('\n').Any(l => l.Trim() != "" && !l.TrimStart().StartsWith("--")))
                        new NpgsqlCommand(s, c).ExecuteNonQuery();
        }
        foreach (string db in new[] { "ESSystem", "ESApp1" })
        {
            var ds = new ESDataSource("", DBMSTypes.esDsOpenGauss, "127.0.0.1", TestDb.Port, db, "postgres", "", false);
            ds.m_sMainDataBase = database;
            new cDBAccessorCreator().CreateAccessor("127.0.0.1", 7777, null, db, "", DBMSTypes.esDsOpenGauss,
                EnumDriverType.esODBC, true, false, database, ds.enlist());
        }
        var st = new CESTypeConnState { db = "ESApp1", server = "127.0.0.1", port = 7777, isLocal = 1, assigned = 1,
            dbmsType = DBMSTypes.esDsOpenGauss, dbDriverType = EnumDriverType.esODBC, proxy = new ProxyInfo() };
        st.loginInfo.sesId = database;
        st.loginInfo.appId = 1;
        return st;
    }
}

/// <summary>Administration: the system password that guards the console (ESSysSettingRepo).</summary>
public class AdminTests
{
    [Fact]
    public void TheSystemPasswordIsChangedOnlyWithTheOldOneAndThenChecksTheNewOne()
    {
        var repo = new ESSysSettingRepo();
        repo.Connect(AreaDb.St("es_admin_pwd"));
        Assert.True(repo.SetPwd("", "N3w!pwd"), repo.ErrDescription);
        Assert.True(repo.CheckPwd("N3w!pwd"), repo.ErrDescription);
        Assert.False(repo.CheckPwd(""));
        Assert.False(repo.SetPwd("wrong", "other"));
        Assert.True(repo.CheckPwd("N3w!pwd"));
    }
}
