using CLDBCommon;
using ClVeltaTra;
using ESCore;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

/// <summary>The rules the web's change-password and register jobs rest on (the user repositories call them).</summary>
public class WebUserTests : IClassFixture<WebApp>
{
    readonly WebApp _app;
    public WebUserTests(WebApp app) { _app = app; }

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

    /// <summary>Behind the licence check (the server's LoginAuth and the login's ChgPwd, as LoginOnServer calls them) the login
    /// applies the rules the system admin saves in ESSystem (SaveLoginRule: 7 characters, numbers and letters, 30 days, unlock
    /// after 5 minutes): lena, made by the user list, logs in with her password and is refused with a wrong one; "ab1" is
    /// refused at the login's change; locked by her errors she stays locked, and 6 minutes after the lock she is let in;
    /// her password of 40 days is expired (10 days ago); the login page's hint gives the rule.</summary>
    [Fact]
    public async Task TheLoginAppliesTheRulesTheAdministratorSaves()
    {
        var sa = _app.CreateClient();
        sa.DefaultRequestHeaders.Add("estoken", await sa.GetStringAsync("/test/login?db=ESSystem"));
        WebWorkTests.Ok(await WebApp.Post(sa, "/api/SysAdmin/SaveLoginRule", ("pwdMinLen", "7"), ("pwdNumCharMixed", "true"), ("pwdMaxDay", "30"),
            ("pwdExpNotLogin", "true"), ("errTimesAllowed", "3"), ("awakeAutomatically", "true"), ("sleepMinutes", "5")));
        var users = new ESUserRepo();
        users.Connect(_app.St);
        var u = new ES.ESUser { Login = "lena", Name = "lena", DispName = "lena", Pwd = "lena-2026" };
        Assert.True(users.Save(ref u), users.ErrDescription);

        var server = new ESUserConnSvr1Repo();
        server.Connect(_app.St, "ESSystem");
        var logins = new ES.ESUser1Repo();
        logins.Connect(_app.St);
        bool Login(string pwd) => (bool)typeof(ESUserConnSvr1Repo).GetMethod("LoginAuth", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(server,
            new object[] { logins, null, "lena", pwd, 0, false, CESEnum_LoginErrResult.kLoginPwdError, "", 0, Type.Missing, 0, "", CESEnum_LoginType.logESWeb, "ESApp1", "" });
        Assert.True(Login("lena-2026"), server.ErrDescription);
        Assert.False(Login("lena-2027"));
        Assert.False(logins.ChgPwd("lena-2026", "ab1", "lena"));

        typeof(ES.ESUser1Repo).GetMethod("LockUser", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(logins, new object[] { "lena" });
        Assert.False(Login("lena-2026"));
        Assert.Equal(1132, server.ErrNumber);
        u = users.GetOne(u.Id);
        u.LockDate = DateTime.Now.AddMinutes(-6);
        typeof(ES.ESUser).GetField("PwdDate", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(u, DateTime.Today.AddDays(-40)); // the password's age
        Assert.True(users.Save(ref u), users.ErrDescription);
        Assert.True(Login("lena-2026"), server.ErrDescription);
        Assert.True(users.VerifyPwdExpried(users.GetOne(u.Id)));
        Assert.Equal(-10, users.GetPwExpireDay(u.Id));

        var page = WebWorkTests.Ok(await WebApp.Post(_app.CreateClient(), "/api/User/LoginPage", ("app", "ESApp1")))["data"];
        Assert.Equal(new CESType_LoginRule { PwdMinLen = 7, PwdNumCharMixed = true }.GetPwdRuleTip(), (string)page["pwdTip"]);
    }

    /// <summary>Two accounts' passwords compared (ESUser.VerifyPwd, as User/ChangeApp compares the account in the other
    /// database): the same password matches, another does not.</summary>
    [Fact]
    public void TwoAccountsWithTheSamePasswordMatch()
    {
        var users = new ESUserRepo();
        users.Connect(_app.St);
        var ids = new System.Collections.Generic.List<int>();
        foreach (var (login, pwd) in new[] { ("mia", "same-2026"), ("noah", "same-2026"), ("olga", "other-2026") })
        {
            var u = new ES.ESUser { Login = login, Name = login, DispName = login, Pwd = pwd };
            Assert.True(users.Save(ref u), users.ErrDescription);
            ids.Add(u.Id);
        }
        var mia = users.GetOne(ids[0]);
        Assert.True(mia.VerifyPwd(users.GetOne(ids[1])));
        Assert.False(mia.VerifyPwd(users.GetOne(ids[2])));
    }

    /// <summary>A user's scheduled tasks (User/SaveTask, auto-fill plans): GetTaskList lists his own, with all=1 every user's,
    /// and a saved name is found taken (CheckUnique).</summary>
    [Fact]
    public async Task AUsersSavedTasksAreListed()
    {
        var admin = await _app.LoggedIn();
        var anna = await _app.LoggedIn(2, "anna");
        foreach (var (c, name) in new[] { (admin, "stock daily"), (anna, "anna daily") })
        {
            var saved = await WebApp.Post(c, "/api/User/SaveTask", ("name", name), ("schedule.Cycle", "4"), ("schedule.CycleNum", "1"), ("schedule.TimesOneDay", "1"),
                ("schedule.StartTime", "2026-01-01 08:00:00"));
            Assert.True("Undefined Resource R39300" == (string)saved["msg"], saved.ToString()); // the notice to the application server after the save, refused here
        }
        async Task<string> Names(params (string, string)[] form) => string.Join(",",
            WebWorkTests.Ok(await WebApp.Post(anna, "/api/User/GetTaskList", form))["data"].Select(t => (string)t["name"]).OrderBy(n => n));
        Assert.Equal("anna daily", await Names());
        Assert.Equal("anna daily,stock daily", await Names(("all", "1")));
        var plans = new ESAFPlanRepo();
        plans.Connect(_app.St);
        Assert.False(plans.CheckUnique("stock daily"));
    }
}
