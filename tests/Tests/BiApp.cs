using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Session;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MiviBex.Common;
using MiviBex.Model;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

/// <summary>The BI web app (build/MiviBex) in process, on a fresh main database "esmasterdb" (the name the
/// app connects to) holding ESSystem and the application database ESApp1 from the shipped scripts, with
/// an application table "orders" registered in the data design.</summary>
public class BiApp : WebApplicationFactory<MiviBex.Web.Controllers.Api.SetupController>
{
    /// <summary>The sessions the app makes, so a test can put in one what a passed login leaves there.</summary>
    public List<ISession> Sessions { get; } = new();

    public BiApp()
    {
        TestDb.Fresh("esmasterdb");
        Run("ESSystem", "ESSystem.ini");
        Run("ESApp1", "ESApp.ini");
        Sql("insert into essystem.ES_Application (Db, appId, appName) values ('ESApp1', 1, 'App1');" +
            // The Admin is also in role 2, the role the BI checks for designers.
            "insert into esapp1.ES_Role (RoleId, RoleName) values (2, 'BI'); insert into esapp1.ES_UserRole (RoleId, UserId) values (2, 1);" +
            "set search_path = esapp1; create table orders (id int primary key, region varchar(20), amount numeric(10,2));" +
            "insert into orders values (1, 'north', 10), (2, 'south', 20), (3, 'north', 5);" +
            "insert into ES_BO (ObjId, ObjName, ObjType, ClassId) values (1, 'Orders', 1, 0);" +
            "insert into ES_Tmp (objId, RtId) values (1, 'R1'); insert into ES_RTTS (RttId, RtId, DtId) values (1, 'R1', 4);" +
            "insert into ES_DataTable (DtId, DsId, DtName, RealName, State, BuiltIn, IsView) values (4, 0, 'orders', 'orders', 1, 0, 0);" +
            "insert into ES_DataField (FldId, DtId, FldName, FldNo, BaseType, RealName, IsVirtual) values" +
            " (11, 4, 'id', 1, 1, 'id', 0), (12, 4, 'region', 2, 0, 'region', 0), (13, 4, 'amount', 3, 2, 'amount', 0)");
        // The settings beside the program: this machine's PostgreSQL, the app server on 7777 (EsWeb's own are put back on Dispose).
        _webCfg = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.cfg"));
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.cfg"), $@"<configuration><AppSettings>
  <AppName></AppName><SessionTimeout>20</SessionTimeout><Server>127.0.0.1</Server><Port>7777</Port>
  <DBServer>127.0.0.1:{TestDb.Port}</DBServer><DBPort>{TestDb.Port}</DBPort><DBUser>postgres</DBUser><DBUserPwd></DBUserPwd>
  <DBProduct>12</DBProduct><DBDriver></DBDriver><ESWEBUrl></ESWEBUrl><PageSize>10</PageSize><Upload></Upload>
  <DefaultCulture>zh-cn</DefaultCulture><Cultures>|zh-cn|en-us|zh-tw|</Cultures><AllCrossSitePost>false</AllCrossSitePost>
</AppSettings></configuration>");
    }

    readonly string _webCfg;

    protected override void Dispose(bool disposing)
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.cfg"), _webCfg);
        base.Dispose(disposing);
    }

    static void Sql(string sql)
    {
        using var c = new NpgsqlConnection(TestDb.ConnString("esmasterdb"));
        c.Open();
        using var q = new NpgsqlCommand(sql, c);
        q.ExecuteNonQuery();
    }

    /// <summary>The scripts of a list in the schema of db, batch by batch (a batch ends at a line holding only ";").</summary>
    static void Run(string db, string list)
    {
        Sql($"create schema {db}");
        foreach (string name in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, list)).Where(l => l.Trim() != ""))
        {
            string batch = "";
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "openGauss", name.Trim() + ".sql")))
            {
                if (line.Trim() != ";") { batch += line + "\n"; continue; }
                Sql($"set search_path = {db};" + batch);
                batch = "";
            }
        }
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(AppContext.BaseDirectory);
        builder.ConfigureTestServices(s =>
        {
            s.AddTransient<ISessionStore>(p => new Recording(new DistributedSessionStore(p.GetRequiredService<IDistributedCache>(),
                p.GetRequiredService<ILoggerFactory>()), Sessions));
            s.AddTransient<IStartupFilter, LocalClient>();
        });
    }

    /// <summary>The in-process server has no network connection: requests come from this machine.</summary>
    class LocalClient : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((ctx, n) => { ctx.Connection.RemoteIpAddress ??= System.Net.IPAddress.Loopback; return n(); });
            next(app);
        };
    }

    class Recording : ISessionStore
    {
        readonly ISessionStore _inner; readonly List<ISession> _seen;
        public Recording(ISessionStore inner, List<ISession> seen) { _inner = inner; _seen = seen; }
        public ISession Create(string key, TimeSpan idle, TimeSpan io, Func<bool> establish, bool isNew)
        {
            var s = _inner.Create(key, idle, io, establish, isNew);
            lock (_seen) _seen.Add(s);
            return s;
        }
    }

    /// <summary>A client of the app; the database layer reaches the app server's databases through server.ini
    /// beside the program, which the other tests of the collection point elsewhere.</summary>
    public HttpClient Browser()
    {
        SyncServerTests.PointServerIni("esmasterdb");
        return CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    public static async Task<JObject> Post(HttpClient c, string url, params (string, string)[] form)
    {
        var r = await c.PostAsync(url, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));
        return JObject.Parse(await r.Content.ReadAsStringAsync());
    }

    /// <summary>A browser whose session holds what a passed login leaves for it (the Admin of ESApp1 or the user given, kept
    /// encrypted in UpFiles/Temp/user_[session id]): the login itself stops at the licence stand-in, so the
    /// test writes it behind the check.</summary>
    public async Task<HttpClient> LoggedIn(int hours = 2, int uid = 1, string login = "Admin")
    {
        var c = Browser();
        await c.GetAsync("/Account/Login");
        string id;
        lock (Sessions) id = Sessions.Last().Id;
        var user = new ES_SesLogModel
        {
            SesId = "S1", AppId = 1, AppName = "ESApp1", UserId = uid, UserLogin = login, UserName = login,
            AuthToken = "t1", AuthTokenExpire = DateTime.Now.AddHours(hours),
            Conn = new CLDBCommon.CESTypeConnState { server = "127.0.0.1", port = 7777, db = "ESApp1", dbmsType = CLDBCommon.DBMSTypes.OpenGauss,
                assigned = 1, isWeb = true, loginInfo = { sesId = "S1", appId = 1, userId = uid, userLogin = login, userName = login, loginOk = true } },
        };
        string dir = Path.Combine(AppContext.BaseDirectory, "UpFiles", "Temp");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "user_" + id), EncryptHelper.EncryptMessage(ConvertHelper.ToJson(user)));
        return c;
    }
}

/// <summary>The BI tests, together and apart from the others: their esmasterdb is made once for all of them.</summary>
[CollectionDefinition("BI")]
public class BiCollection : ICollectionFixture<BiApp> { }
