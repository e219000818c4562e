using System;
using System.Diagnostics;
using System.IO;
using Npgsql;
using Xunit;

/// <summary>The database tools run as a person runs them (`dotnet CreateDB.dll ... /quiet ...`) against this
/// machine's PostgreSQL (DBMS openGauss): the program's databases are schemas of esmasterdb, so these tests
/// run one after another.</summary>
public class InstallerTests
{
    static string Tool(string name)
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Program.slnx"))) dir = Path.GetDirectoryName(dir);
        return Path.Combine(dir, "build", name, "bin", "Debug", "net10.0", name + ".dll");
    }

    static (int code, string output) Run(string tool, string workDir, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Tool(tool));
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
    }

    [Fact]
    public void AFreshQuietInstallStopsAtTheLicenceStepAndRollsBack()
    {
        DropMain();
        string dir = Target();
        var (code, output) = Run("CreateDB", dir, dir, "21.1.0", "/quiet", Quiet);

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
        Assert.Equal(1, Run("CreateDB", dir, dir, "21.1.0", "/quiet").code);
    }

    [Fact]
    public void ASecondQuietInstallKeepsTheDatabasesAndUpgradesThem()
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
        }
        TestDb.Scalar(main, "insert into essystem.ES_Application(AppId,AppName,Db) values (1,'App1','ESApp1'); update essystem.ES_SysInfo set Version = '21.0.0'");
        string dir = Target();
        var (code, output) = Run("CreateDB", dir, dir, "21.1.0", "/quiet", Quiet);

        Assert.True(code == 0, output);
        Assert.StartsWith("OK|", File.ReadAllText(Path.Combine(dir, "InstallDBResult.txt")));
        Assert.Equal("21.1.0", TestDb.Scalar(main, "select Version from essystem.ES_SysInfo"));
    }
}
