using CLDBCommon;
using ClVeltaTra;
using System;
using System.IO;
using Xunit;

/// <summary>The rules the web's change-password and register jobs rest on (the user repositories call them).</summary>
public class WebUserTests
{
    [Fact]
    public void APasswordMustKeepTheLoginRule()
    {
        var rule = new CESType_LoginRule { PwdMinLen = 8, PwdNumCharMixed = true };
        Assert.False(rule.CheckLoginPwd("abc1"));
        Assert.Equal(3001, rule.ErrInfo.ErrNumber);
        Assert.False(rule.CheckLoginPwd("abcdefgh"));
        Assert.True(rule.CheckLoginPwd("abcdefg1"));
    }

    /// <summary>The server side of a web login (ESUserConnSvr1Repo, which the app server runs for the web's
    /// GetInitConn) stops at the licence check: the stand-in refuses and the login fails with its text.</summary>
    [Fact]
    public void AWebLoginIsRefusedByTheLicenceCheck()
    {
        AreaDb.St("es_web_login");
        TestDb.Scalar("es_web_login", "insert into essystem.ES_Application (Db, appId, appName) values ('ESApp1', 1, 'App1')");
        // The server reaches its databases through server.ini beside the program.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "server.ini"), "[SERVER]\nSERVER=127.0.0.1\nPORT=7777\n[DB]\nDBType=15\n" +
            $"DBServer=127.0.0.1\nDBPort={TestDb.Port}\nUID=postgres\nPWD=\nPWDType=1\nDB=ESSystem\nDriverType=0\nMainDatabase=es_web_login\n");
        var ds = new ESDataSource("", DBMSTypes.esDsOpenGauss, "127.0.0.1", TestDb.Port, "ESSystem", "postgres", "", false);
        ds.m_sMainDataBase = "es_web_login";
        string ini = ds.enlist();
        var apply = new CESTypeConnApplyInfo { db = "ESApp1", loginName = "Admin", pwd = "", AppNo = CESEnum_AppNo.Web,
            loginType = CESEnum_LoginType.logESWeb, clnVersion = "", ipAddr = "", hostname = "", newPwd = "", verCode = "", loginAddtional = "" };
        var repo = new ESUserConnSvr1Repo();
        Assert.False(repo.LoginOnServer(ESUserConnHelper.LoginInfoSeria(apply), "", "", ini, out _, out _, out _));
        Assert.Contains("ESDBWrapper", repo.ErrDescription);
    }
}
