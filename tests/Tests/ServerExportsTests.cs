extern alias ESSm20;
using System;
using System.Runtime.InteropServices;
using CLDBCommon;
using Xunit;

/// <summary>The libraries that the native server loads (007 ESSm20, 017 ESSvr): their exports are called
/// as the host calls them, through unmanaged function pointers, and the UTF-8 strings they hand back are
/// read and released through their FreeString.</summary>
public unsafe class ServerExportsTests
{
    static string Utf8(nint p, delegate* unmanaged<nint, void> free)
    {
        string s = Marshal.PtrToStringUTF8(p);
        free(p);
        return s;
    }

    [Fact]
    public void LoginOnServerAnswersWithTheLicenceRefusal()
    {
        AreaDb.St("es_login_export");
        TestDb.Scalar("es_login_export", "insert into essystem.ES_Application(AppId,AppName,Db) values (1,'App1','ESApp1')");
        // The host hands over its server.ini as serverIniInfo; the application database's connection is the server's own.
        string Ini(string db)
        {
            var ds = new ESDataSource("", DBMSTypes.esDsOpenGauss, "127.0.0.1", TestDb.Port, db, "postgres", "", false);
            ds.m_sMainDataBase = "es_login_export";
            return ds.enlist();
        }
        var creator = new cDBAccessorCreator();
        creator.CreateAccessor("127.0.0.1", 7777, null, "ESApp1", "", DBMSTypes.esDsOpenGauss, EnumDriverType.esODBC, true, false, "", Ini("ESApp1"));
        var apply = new CESTypeConnApplyInfo { db = "ESApp1", loginName = "Admin", pwd = "", AppNo = CESEnum_AppNo.Web, clnVersion = "21.1.0" };
        nint login = Marshal.StringToCoTaskMemUTF8(ClVeltaTra.ESUserConnHelper.LoginInfoSeria(apply)), ip = Marshal.StringToCoTaskMemUTF8("127.0.0.1"),
            host = Marshal.StringToCoTaskMemUTF8("host"), ini = Marshal.StringToCoTaskMemUTF8(Ini("ESSystem"));
        nint sesId, sesInfo, del, err;

        delegate* unmanaged<nint, nint, nint, nint, nint*, nint*, nint*, nint*, int> loginOnServer = &ESSm20::Exports.LoginOnServer;
        int errNo = loginOnServer(login, ip, host, ini, &sesId, &sesInfo, &del, &err);
        foreach (string db in new[] { "ESSystem", "ESApp1" }) creator.RemoveAccessor("127.0.0.1", 7777, db, "");

        delegate* unmanaged<nint, void> free = &ESSm20::Exports.FreeString;
        Assert.Equal("", Utf8(sesId, free));
        Utf8(sesInfo, free);
        Assert.Equal("", Utf8(del, free));
        Assert.Equal(-1, errNo);
        Assert.Contains("licence, registration and edition checks are refused.(-1)", Utf8(err, free));
    }
}
