using System;
using System.IO;
using System.Linq;
using CLDBCommon;
using Npgsql;
using Xunit;

/// <summary>The foundation classes: server.ini, the installer's password rule and system ids
/// against PostgreSQL (DBMS openGauss).</summary>
public partial class FoundationTests
{
    /// <summary>A fresh database holding ESSystem and an application database ESApp1 (schemas, as on
    /// openGauss) made from the installer's scripts of their tables, views, id procedures and rows,
    /// each statement ending at a line holding only ";"; returns an accessor to ESApp1.</summary>
    static IDBAccessor App(string database)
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
        var ds = new ESDataSource("", DBMSTypes.esDsOpenGauss, "127.0.0.1", TestDb.Port, "ESApp1", "postgres", "", false);
        ds.m_sMainDataBase = database;
        return new cDBAccessorCreator().CreateAccessor("127.0.0.1", 7777, null, "ESApp1", "", DBMSTypes.esDsOpenGauss,
            EnumDriverType.esODBC, true, false, database, ds.enlist());
    }

    [Fact]
    public void ServerIniWrittenIsReadBackWithItsDbSettings()
    {
        string f = Path.Combine(Path.GetTempPath(), "es_found_server.ini");
        File.WriteAllText(f, "");
        new ServerIni { server = "127.0.0.1", dbServer = "127.0.0.1", dbPort = 5432, dbUid = "postgres", dbPwd = "p", dbPwd2 = "p",
            dbPwdType = "1", dbmsType = DBMSTypes.esDsOpenGauss, driverType = EnumDriverType.esODBC, driverName = "PostgreSQL Unicode",
            encoding = "UTF8", mainDatabase = "esmasterdb", entryDb = "postgres", db = "ESApp1" }.Write(f);

        var r = new ServerIni();
        r.Read(f);
        Assert.Equal(7777, r.port);
        Assert.Equal(("127.0.0.1", 5432, "postgres", "p"), (r.dbServer, r.dbPort, r.dbUid, r.dbPwd));
        Assert.Equal(DBMSTypes.esDsOpenGauss, r.dbmsType);
        Assert.Equal(("PostgreSQL Unicode", "UTF8", "esmasterdb"), (r.driverName, r.encoding, r.mainDatabase));
        Assert.Equal("ESApp1", r.db);
    }

    /// <summary>A server.ini written where none is yet is made there.</summary>
    [Fact]
    public void ServerIniWrittenWhereNoneIsYetIsMade()
    {
        string f = Path.Combine(Path.GetTempPath(), "es_found_" + Guid.NewGuid().ToString("N") + ".ini");
        new ServerIni { server = "127.0.0.1", dbServer = "127.0.0.1", dbPort = 5432, dbUid = "postgres", dbPwd = "p", dbPwd2 = "p", dbPwdType = "1" }.Write(f);
        var r = new ServerIni();
        r.Read(f);
        Assert.Equal(("127.0.0.1", 5432), (r.dbServer, r.dbPort));
        File.Delete(f);
    }

    [Fact]
    public void InstallerPasswordNeedsEveryCharacterClassAndNoBar()
    {
        string err = "";
        Assert.True(modInstallPub.VerifyComplexPwd("Abc123!x", 8, ref err));
        Assert.False(modInstallPub.VerifyComplexPwd("Abc12345", 8, ref err));
        Assert.False(modInstallPub.VerifyComplexPwd("Ab1!x", 8, ref err));
        Assert.False(modInstallPub.VerifyComplexPwd("Abc123!|", 8, ref err));
        Assert.Contains("[|]", err);
    }

    [Fact]
    public void SetMinusRemovesItemsBetweenTheGivenSeparator()
    {
        string set = "a|b|c";
        Aldetra.EasyShare.PublicFunctions.Pubfunc.f_setMinus(ref set, "b|c", '|');
        Assert.Equal("a", set);
    }

    [Fact]
    public void SysIdsComeFromTheCounterWithoutRepeats()
    {
        var dba = App("es_found_ids");
        int first = DBHelper.GetSysId(dba, CESEnum_SysId.SysIdLogId, 3);
        Assert.Equal(first + 3, DBHelper.GetSysId(dba, CESEnum_SysId.SysIdLogId));
        Assert.ThrowsAny<Exception>(() => DBHelper.GetSysId(dba, (CESEnum_SysId)9999));
    }
}
