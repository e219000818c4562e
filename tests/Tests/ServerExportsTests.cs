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
public unsafe partial class ServerExportsTests
{
    const string Main = "es_server_exports";
    static readonly Lazy<bool> Made = new(() =>
    {
        AreaDb.St(Main);
        TestDb.Scalar(Main, "insert into essystem.ES_Application(AppId,AppName,Db) values (1,'App1','ESApp1')");
        string ini = Path.Combine(AppContext.BaseDirectory, "server.ini");
        File.WriteAllText(ini, "");
        new ServerIni { server = "127.0.0.1", port = 7777, dbServer = "127.0.0.1", dbPort = TestDb.Port, dbUid = "postgres", dbPwd = "p", dbPwd2 = "p",
            dbPwdType = "1", dbmsType = DBMSTypes.esDsOpenGauss, driverType = EnumDriverType.esODBC, encoding = "UTF8", mainDatabase = Main, entryDb = "postgres" }.Write(ini);
        return true;
    });

    static string Utf8(nint p, delegate* unmanaged<nint, void> free)
    {
        string s = Marshal.PtrToStringUTF8(p);
        free(p);
        return s;
    }

    [Fact]
    public void LoginOnServerAnswersWithTheLicenceRefusal()
    {
        _ = Made.Value;
        var ds = new ESDataSource("", DBMSTypes.esDsOpenGauss, "127.0.0.1", TestDb.Port, "ESSystem", "postgres", "", false);
        ds.m_sMainDataBase = Main;
        var apply = new CESTypeConnApplyInfo { db = "ESApp1", loginName = "Admin", pwd = "", AppNo = CESEnum_AppNo.Web, clnVersion = "21.1.0" };
        nint login = Marshal.StringToCoTaskMemUTF8(ClVeltaTra.ESUserConnHelper.LoginInfoSeria(apply)), ip = Marshal.StringToCoTaskMemUTF8("127.0.0.1"),
            host = Marshal.StringToCoTaskMemUTF8("host"), ini = Marshal.StringToCoTaskMemUTF8(ds.enlist());
        nint sesId, sesInfo, del, err;

        delegate* unmanaged<nint, nint, nint, nint, nint*, nint*, nint*, nint*, int> loginOnServer = &ESSm20::Exports.LoginOnServer;
        int errNo = loginOnServer(login, ip, host, ini, &sesId, &sesInfo, &del, &err);

        delegate* unmanaged<nint, void> free = &ESSm20::Exports.FreeString;
        Assert.Equal("", Utf8(sesId, free));
        Utf8(sesInfo, free);
        Assert.Equal("", Utf8(del, free));
        Assert.Equal(-1, errNo);
        Assert.Contains("licence, registration and edition checks are refused.(-1)", Utf8(err, free));
    }
}
