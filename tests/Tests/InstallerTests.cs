using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using CLDBCommon;
using Npgsql;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("InstallerFirst", "Tests")]

/// <summary>The database tools run as a person runs them (`dotnet CreateDB.dll ... /quiet ...`) against this
/// machine's PostgreSQL (DBMS openGauss): the program's databases are schemas of esmasterdb, so these tests
/// run one after another, and before the other tests (the BI app's tests keep their data in esmasterdb too).</summary>
[Collection("Installer")]
public class InstallerTests
{
    static string Tool(string name)
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Program.slnx"))) dir = Path.GetDirectoryName(dir);
        return Path.Combine(dir, "build", name, "bin", "Debug", "net10.0", name + ".dll");
    }

    static (int code, string output) Run(string tool, string workDir, string[] args, string home = null)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        if (home != null) psi.Environment["HOME"] = home;
        psi.ArgumentList.Add(tool.EndsWith(".dll") ? tool : Tool(tool));
        foreach (string a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(300000);
        return (p.ExitCode, output + err.Result);
    }

    static string Target()
    {
        string dir = Path.Combine(Path.GetTempPath(), "es_installer_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    static string Quiet => $"db=opengauss;server=127.0.0.1;port={TestDb.Port};user=postgres;pwd=postgres;entrydb=postgres";

    static void DropMain()
    {
        using var c = new NpgsqlConnection(TestDb.ConnString());
        c.Open();
        new NpgsqlCommand("DROP DATABASE IF EXISTS esmasterdb WITH (FORCE)", c).ExecuteNonQuery();
        NpgsqlConnection.ClearAllPools();
    }

    [Fact]
    public void AFreshQuietInstallStopsAtTheLicenceStepAndRollsBack()
    {
        DropMain();
        string dir = Target();
        var (code, output) = Run("CreateDB", dir, new[] { dir, "21.1.0", "/quiet", Quiet });

        Assert.Equal(2, code);
        Assert.Contains("licence, registration and edition checks are refused.(-1)", output);
        Assert.Equal("error|InstallDB failed", File.ReadAllText(Path.Combine(dir, "InstallDBResult.txt")).Trim());
        Assert.True(File.Exists(Path.Combine(dir, "server.ini")));
        Assert.Equal(0L, TestDb.Scalar("esmasterdb", "select count(*) from information_schema.schemata where schema_name = 'essystem'"));
    }

    [Fact]
    public void AQuietInstallWithoutTheDatabaseSettingsExitsWithOne()
    {
        string dir = Target();
        Assert.Equal(1, Run("CreateDB", dir, new[] { dir, "21.1.0", "/quiet" }).code);
    }

    /// <summary>The databases as the installer makes them (from its scripts, behind the licence step that a
    /// fresh install stops at), then CreateDB run over them, which keeps them and writes server.ini.</summary>
    static (string dir, int code, string output) Installed(string tool = "CreateDB")
    {
        DropMain();
        string main = TestDb.Fresh("esmasterdb");
        foreach (var (db, list) in new[] { ("ESSystem", "ESSystem.ini"), ("ESModel", "ESApp.ini"), ("ESApp1", "ESApp.ini"), ("ESUpg", "ESUpg.ini") })
        {
            var dba = InstallSchemaTests.Db(main, db);
            string sql = "create schema " + db;
            dba.ExecSql(ref sql);
            dba.CommitTrans();
            InstallSchemaTests.RunList(dba, list);
            new cDBAccessorCreator().RemoveAccessor("127.0.0.1", 7777, db, main);
        }
        NpgsqlConnection.ClearAllPools();
        TestDb.Scalar(main, "insert into essystem.ES_Application(AppId,AppName,Db) values (1,'App1','ESApp1'); update essystem.ES_SysInfo set Version = '21.0.0'");
        string dir = Target();
        var (code, output) = Run(tool, dir, new[] { dir, "21.1.0", "/quiet", Quiet });
        return (dir, code, output);
    }

    [Fact]
    public void ASecondQuietInstallKeepsTheDatabasesAndUpgradesThem()
    {
        var (dir, code, output) = Installed();

        Assert.True(code == 0, output);
        Assert.StartsWith("OK|", File.ReadAllText(Path.Combine(dir, "InstallDBResult.txt")));
        Assert.Equal("21.1.0", TestDb.Scalar("esmasterdb", "select Version from essystem.ES_SysInfo"));
    }

    [Fact]
    public void AnInstallStoresEveryFileThatESUpgFileListsInESUpg()
    {
        string from = Path.GetDirectoryName(Tool("CreateDB")), product = Target();
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(product, Path.GetRelativePath(from, f))));
            File.Copy(f, Path.Combine(product, Path.GetRelativePath(from, f)));
        }
        File.WriteAllText(Path.Combine(product, "a.txt"), "a");
        File.WriteAllText(Path.Combine(product, "b.txt"), "b");
        File.WriteAllText(Path.Combine(product, "ESUpgFile.txt"), "a.txt,0,0,1,a\nb.txt,0,0,1,b\n");

        var (_, code, output) = Installed(Path.Combine(product, "CreateDB.dll"));
        Directory.Delete(product, true);

        Assert.True(code == 0, output);
        Assert.Equal(2L, TestDb.Scalar("esmasterdb", "select count(*) from esupg.sysfile"));
    }

    [Fact]
    public void PackDBUpgradesTheInstalledDatabasesToTheVersionGiven()
    {
        string dir = Installed().dir, home = Target();
        Directory.CreateDirectory(Path.Combine(home, ".config", "cynoren"));
        File.WriteAllText(Path.Combine(home, ".config", "cynoren", "excelserver.ini"), "[main]\nappPath=" + dir + "\n");
        var (code, output) = Run("PackDB", dir, new[] { "21.2.0", "1", "/quiet" }, home);

        Assert.True(code == 0, output);
        Assert.Equal("21.2.0", TestDb.Scalar("esmasterdb", "select Version from essystem.ES_SysInfo"));
        Assert.Equal("21.2.0", TestDb.Scalar("esmasterdb", "select Version from esapp1.ES_HomeInfo"));
    }

    [Fact]
    public void DropDBQuietBacksUpAndDropsTheProgramsDatabases()
    {
        string dir = Installed().dir, product = Target();
        foreach (string f in Directory.GetFiles(Path.GetDirectoryName(Tool("DropDB")), "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(product, Path.GetRelativePath(Path.GetDirectoryName(Tool("DropDB")), f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        File.Copy(Path.Combine(dir, "server.ini"), Path.Combine(product, "server.ini"));

        var (code, output) = Run(Path.Combine(product, "DropDB.dll"), product, new[] { "/quiet" });

        Assert.True(code == 0, output);
        Assert.Equal(0L, TestDb.Scalar("postgres", "select count(*) from pg_database where datname = 'esmasterdb'"));
        foreach (string db in new[] { "ESApp1", "ESModel", "ESSystem" })
            Assert.True(new FileInfo(Path.Combine(product, db + ".dmp")).Length > 0, db);
    }
}

[CollectionDefinition("Installer", DisableParallelization = true)]
public class InstallerCollection { }

/// <summary>The installer's collection first: it drops esmasterdb, which other tests' connections would hold.</summary>
public class InstallerFirst : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName.Contains("Installer") ? 0 : 1);
}
