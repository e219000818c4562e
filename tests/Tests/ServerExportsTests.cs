extern alias ESSm20;
using System;
using System.IO;
using System.Runtime.InteropServices;
using CLDBCommon;
using Xunit;

/// <summary>The libraries that the native server loads (007 ESSm20, 017 ESSvr): their exports are called
/// as the host calls them, through unmanaged function pointers, and the UTF-8 strings they hand back are
/// read and released through their FreeString. The server's databases (ESSystem and ESApp1) are named by
/// the server.ini beside the program, as on the server.</summary>
[Collection("server.ini")]
public unsafe partial class ServerExportsTests
{
    const string Main = "es_server_exports";
    static readonly Lazy<bool> Made = new(() =>
    {
        AreaDb.St(Main);
        TestDb.Scalar(Main, "insert into essystem.ES_Application(AppId,AppName,Db) values (1,'App1','ESApp1')");
        return true;
    });

    /// <summary>The databases, and server.ini beside the program pointing at them; the server's own connections
    /// (no session) are made anew from it.</summary>
    static void Server()
    {
        _ = Made.Value;
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "server.ini"), $"[SERVER]\nSERVER=127.0.0.1\nPORT=7777\n[DB]\nDBType=15\n"
            + $"DBServer=127.0.0.1\nDBPort={TestDb.Port}\nUID=postgres\nPWD=\nPWDType=1\nDB=ESSystem\nDriverType=0\nMainDatabase={Main}\n");
        foreach (string db in new[] { "ESSystem", "ESApp1" }) new cDBAccessorCreator().RemoveAccessor("127.0.0.1", 7777, db, "");
        new cDBAccessorCreator().clearSqlServerConns();
    }

    static string Utf8(nint p, delegate* unmanaged<nint, void> free)
    {
        string s = Marshal.PtrToStringUTF8(p);
        free(p);
        return s;
    }

    [Fact]
    public void LoginOnServerAnswersWithTheLicenceRefusal()
    {
        Server();
        var ds = new ESDataSource("", DBMSTypes.esDsOpenGauss, "127.0.0.1", TestDb.Port, "ESSystem", "postgres", "", false);
        ds.m_sMainDataBase = Main;
        var apply = new CESTypeConnApplyInfo { db = "ESApp1", loginName = "Admin", pwd = "", AppNo = CESEnum_AppNo.Web, clnVersion = "21.1.0" };
        nint login = Marshal.StringToCoTaskMemUTF8(ClVeltaTra.ESUserConnHelper.LoginInfoSeria(apply)), ip = Marshal.StringToCoTaskMemUTF8("127.0.0.1"),
            host = Marshal.StringToCoTaskMemUTF8("host"), ini = Marshal.StringToCoTaskMemUTF8(ds.enlist());
        nint sesId, sesInfo, del, err;

        delegate* unmanaged<nint, nint, nint, nint, nint*, nint*, nint*, nint*, int> loginOnServer = &ESSm20::Exports.LoginOnServer;
        int errNo = loginOnServer(login, ip, host, ini, &sesId, &sesInfo, &del, &err);
        // The system database's connection now holds the host's settings; the other tests' come from server.ini.
        new cDBAccessorCreator().RemoveAccessor("127.0.0.1", 7777, "ESSystem", "");

        delegate* unmanaged<nint, void> free = &ESSm20::Exports.FreeString;
        Assert.Equal("", Utf8(sesId, free));
        Utf8(sesInfo, free);
        Assert.Equal("", Utf8(del, free));
        Assert.Equal(-1, errNo);
        Assert.Contains("licence, registration and edition checks are refused.(-1)", Utf8(err, free));
    }
}
