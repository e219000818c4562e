extern alias EsWeb;
using System;
using System.IO;
using System.Linq;
using CLDBCommon;
using System.Net.Http;
using System.Threading.Tasks;
using EsWeb::EsWeb;
using EsWeb::EsWeb.Models;
using EsWeb::EsWeb.Utility;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

/// <summary>The web API (build/EsWeb) in process, on a fresh database holding ESSystem and ESApp1 (AreaDb) with
/// application 1 = ESApp1; server.ini beside the program names it for the database layer.</summary>
public class WebApp : WebApplicationFactory<EsWeb::EsWeb.Controllers.UserController>
{
    readonly CESTypeConnState _st;
    /// <summary>The database's state as the web session's is made from it (for what the designer adds outside the web).</summary>
    public CESTypeConnState St => _st;

    public WebApp()
    {
        // A web fixture made before this one holds connections to the database made anew here.
        new cDBAccessorCreator().clearSqlServerConns();
        // Every fixture's session is "es_web": its local store (templates kept by RtId and version) would outlive
        // the database made anew here, whose templates come again as 1.1, 1.2... at version 1.
        new cDBAccessorCreator().RemoveAccessor("es_web ESApp1");
        _st = AreaDb.St("es_web");
        TestDb.Scalar("es_web", "insert into essystem.ES_Application (Db, appId, appName) values ('ESApp1', 1, 'App1')");
        TestDb.Scalar("es_web", "update essystem.ES_SysId set MaxId = 1 where IdName = 1");
        // The session's row that the application server's login writes (cESM and the design checks find the operator by it).
        TestDb.Scalar("es_web", "insert into esapp1.ES_SesLog (SesId, UserId, UserLogin, UserName) values ('es_web', 1, 'Admin', 'Admin')");
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "server.ini"), "[SERVER]\nSERVER=127.0.0.1\nPORT=7777\n[DB]\nDBType=15\n" +
            $"DBServer=127.0.0.1\nDBPort={TestDb.Port}\nUID=postgres\nPWD=\nPWDType=1\nDB=ESSystem\nDriverType=0\nMainDatabase=es_web\n");
        // The database server of that server.ini, as a login's state carries it (DBHelper.GetConnBeforeLogin).
        (_st.dbServer, _st.dbPort, _st.uid, _st.pwd) = ("127.0.0.1", TestDb.Port, "postgres", "");
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)); // no trailing separator, as the program's own start gives it
        builder.ConfigureTestServices(s => s.AddTransient<IStartupFilter>(p => new BehindTheCheck(_st)));
    }

    /// <summary>"/test/login", past the app's own routes (so inside its session): the session as the web login
    /// leaves it once the app server and the licence check have passed (EsWebCore.AfterLogin: the user uid (login) of
    /// ESApp1, Admin by default, from this machine, its session log rows with its token (ESSystem's, as the session's procedure writes it, and ESApp1's), an edition that has the web, the work folder, the local key, the user's options), and the
    /// estoken for it; ?db= puts the session on another database (ESSystem for the system administration).</summary>
    class BehindTheCheck : IStartupFilter
    {
        readonly CESTypeConnState _st;
        public BehindTheCheck(CESTypeConnState st) { _st = st; }
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((ctx, n) => { ctx.Connection.RemoteIpAddress ??= System.Net.IPAddress.Loopback; return n(); }); // the in-process server has no network connection: requests come from this machine
            next(app);
            app.Map("/test/login", a => a.Run(async ctx =>
            {
                var st = _st;
                string login = ctx.Request.Query["login"].FirstOrDefault() ?? "Admin";
                st.isWeb = true;
                st.loginInfo.userId = int.Parse(ctx.Request.Query["uid"].FirstOrDefault() ?? "1");
                st.loginInfo.userLogin = login;
                st.loginInfo.userName = login;
                st.loginInfo.isAdmin = st.loginInfo.userId == 1;
                st.loginInfo.isAuthAdmin = st.loginInfo.isAdmin;
                st.clientInfo.computerName = "localhost";
                st.clientInfo.ip = "127.0.0.1";
                st.loginInfo.authToken = Guid.NewGuid().ToString();
                foreach (string sdb in new[] { "esapp1", "essystem" })
                    TestDb.Scalar("es_web", $"delete from {sdb}.ES_SesLog where SesId = '{st.loginInfo.sesId}'; insert into {sdb}.ES_SesLog " +
                        $"(SesId, AppId, Db, UserId, UserLogin, UserName, Computer, Ip, AuthToken) values ('{st.loginInfo.sesId}', 1, 'ESApp1', {st.loginInfo.userId}, '{login}', '{login}', 'localhost', '127.0.0.1', '{st.loginInfo.authToken}')");
                st.loginInfo.feature = 7;
                st.loginInfo.loginType = CESEnum_LoginType.logESWeb;
                st.loginInfo.appNo = (int)CESEnum_AppNo.Web; // the client the web login applies as (ESUserConnRepo.GetInitConn)
                string db = ctx.Request.Query["db"];
                if (!string.IsNullOrEmpty(db)) st.db = db;
                st.loginInfo.workDir = Path.Combine(AppContext.BaseDirectory, "chart", st.loginInfo.sesId);
                Directory.CreateDirectory(st.loginInfo.workDir);
                var conn = new ConnInfo { UserLoginName = login, connCount = 1, HasWorkFlow = true, feature = 7 };
                st.webLocalDBKey = st.loginInfo.sesId + " " + st.db;
                conn.m_stateForBradeTix = st;
                var users = new ESUserRepo();
                users.Connect(st);
                conn.m_oUserOption = users.GetOption(st.loginInfo.userId);
                conn.localDBKey = st.webLocalDBKey;
                ctx.Session.SetConnInfo(conn);
                await ctx.Response.WriteAsync(JwtHelper.CreateToken(new JwtUser { jti = 1, ses = st.loginInfo.sesId }));
            }));
        };
    }

    /// <summary>A client in the session of user uid of ESApp1 (the Admin by default).</summary>
    public async Task<HttpClient> LoggedIn(int uid = 1, string login = "Admin")
    {
        var c = CreateClient();
        c.DefaultRequestHeaders.Add("estoken", await c.GetStringAsync($"/test/login?uid={uid}&login={login}"));
        return c;
    }

    public static async Task<JObject> Post(HttpClient c, string url, params (string, string)[] form)
    {
        var r = await c.PostAsync(url, new FormUrlEncodedContent(System.Linq.Enumerable.Select(form, f => new System.Collections.Generic.KeyValuePair<string, string>(f.Item1, f.Item2))));
        return JObject.Parse(await r.Content.ReadAsStringAsync());
    }
}

/// <summary>The web test classes share one WebApp: the program's statics (its database connections, the push
/// server's port) outlive a second one.</summary>
[Xunit.CollectionDefinition("Web")]
public class WebCollection : Xunit.ICollectionFixture<WebApp> { }
