extern alias EsWeb;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VeltaTra;
using Xunit;

/// <summary>The web API's system administration, mobile and master-data routes.</summary>
public class WebAdminTests : IClassFixture<WebApp>
{
    readonly WebApp _app;
    public WebAdminTests(WebApp app) { _app = app; }

    /// <summary>The system admin (a session on ESSystem) creates an application: in the background its row is added and
    /// its schema made as a copy of ESModel (pg_dump/pg_restore from PATH on the main database, here es_web, with the
    /// database server the session's login state names), and the run ends without error; DelApp deletes it with its schema.</summary>
    [Fact]
    public async Task AnApplicationIsCreatedAndDeletedThroughSysAdmin()
    {
        InstallSchemaTests.AppDb("es_web", "ESModel");
        var c = _app.CreateClient();
        c.DefaultRequestHeaders.Add("estoken", await c.GetStringAsync("/test/login?db=ESSystem"));
        var made = await WebApp.Post(c, "/api/SysAdmin/CreateAppAsync", ("appName", "Sales"), ("dbName", "ESApp2"), ("dbPath", ""));
        Assert.True(0 == (int)made["ret"], made.ToString());
        await WebDesignTests.Finished(c, (string)made["data"]["token"]);
        object appId = TestDb.Scalar("es_web", "select appId from essystem.ES_Application where Db = 'ESApp2'");
        Assert.Equal(2, System.Convert.ToInt32(appId));
        Assert.NotNull(TestDb.Scalar("es_web", "select 1 from information_schema.tables where table_schema = 'esapp2' and table_name = 'es_user'"));

        var del = await WebApp.Post(c, "/api/SysAdmin/DelApp", ("appId", appId.ToString()));
        Assert.True(0 == (int)del["ret"], del.ToString());
        Assert.Null(TestDb.Scalar("es_web", "select appId from essystem.ES_Application where Db = 'ESApp2'"));
        Assert.Null(TestDb.Scalar("es_web", "select 1 from information_schema.schemata where schema_name = 'esapp2'"));
    }

    /// <summary>The system admin enters an application (SysAdmin/AdminEnterApp): ES_p_newSession gives the session a new id
    /// and its row in ESSystem's ES_SesLog (the application, the user's login and name, the token), the answer carries the
    /// token of that session, and the next route of the session, on the application, answers.</summary>
    [Fact]
    public async Task TheSystemAdminEntersAnApplication()
    {
        var c = _app.CreateClient();
        c.DefaultRequestHeaders.Add("estoken", await c.GetStringAsync("/test/login?db=ESSystem"));
        var r = await c.PostAsync("/api/SysAdmin/AdminEnterApp", new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("AppId", "1") }));
        var entered = JObject.Parse(await r.Content.ReadAsStringAsync());
        Assert.True(0 == (int)entered["ret"], entered.ToString());
        string token = r.Headers.TryGetValues("estoken", out var t) ? t.Single() : null;
        Assert.NotNull(token);
        string ses = EsWeb::EsWeb.JwtHelper.VefifyToken<EsWeb::EsWeb.Models.JwtUser>(token).ses;
        Assert.Equal("1 ESApp1 Admin Admin", TestDb.Scalar("es_web", $"select AppId || ' ' || Db || ' ' || UserLogin || ' ' || UserName from essystem.ES_SesLog where SesId = '{ses}' and AuthToken <> ''"));
        c.DefaultRequestHeaders.Remove("estoken");
        c.DefaultRequestHeaders.Add("estoken", token);
        var next = await WebApp.Post(c, "/api/Mb/TodoSummary");
        Assert.True(0 == (int)next["ret"], next.ToString());
    }

    /// <summary>An application's option "direct SQL" set by the system admin (SaveSysOpt, kept in the application's
    /// ES_GlobalSafe) is read back with the system options (GetSysOpt).</summary>
    [Fact]
    public async Task AnApplicationsDirectSqlOptionIsSavedAndReadBack()
    {
        var c = _app.CreateClient();
        c.DefaultRequestHeaders.Add("estoken", await c.GetStringAsync("/test/login?db=ESSystem"));
        var saved = await WebApp.Post(c, "/api/SysAdmin/SaveSysOpt", ("timeOut", "0"), ("directSql[ESApp1]", "true"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var opt = await WebApp.Post(c, "/api/SysAdmin/GetSysOpt");
        Assert.True(true == (bool?)opt["data"]?["directSqlOpt"]?["ESApp1"], opt.ToString());
    }

    /// <summary>A log backup plan saved by the system admin with its scope (1 the operation log + 2 the login log) is listed
    /// (ESSystem's ES_v_LogBkPlan) and read back with that scope, and run with the form's values (ExecLogBakPlan) writes ESApp1's operation log (an operation
    /// logged by Module/AddActLog) and login log; the save's notice to the application server after it is refused here, so its answer
    /// is that error. A failing log backup and backup run by the task server queue the error reminders set (SaveTaskErrRemind).</summary>
    [Fact]
    public async Task ALogBackupPlanIsSavedAndListed()
    {
        var c = _app.CreateClient();
        c.DefaultRequestHeaders.Add("estoken", await c.GetStringAsync("/test/login?db=ESSystem"));
        string dir = System.IO.Path.Combine(AppContext.BaseDirectory, "logbk");
        if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
        await WebApp.Post(await _app.LoggedIn(), "/api/Module/AddActLog", ("act", "deltmp"), ("type", "click"), ("name", "Nut")); // an operation logged
        var plan = new[] { ("taskId", "0"), ("taskName", "logs1"), ("appIds", "1"), ("path", dir), ("scope", "3") };
        await WebApp.Post(c, "/api/SysAdmin/SaveLogBakPlan", plan);
        var list = await WebApp.Post(c, "/api/SysAdmin/GetLogBakPlanList");
        Assert.True(0 == (int)list["ret"], list.ToString());
        Assert.Equal("logs1", (string)list["data"]?[0]?["taskName"]);
        var read = await WebApp.Post(c, "/api/SysAdmin/GetLogBakPlan", ("taskId", (string)list["data"][0]["taskId"]));
        Assert.True("3" == (string)read["data"]?["data"]?["scope"], read.ToString());
        var run = await WebApp.Post(c, "/api/SysAdmin/ExecLogBakPlan", plan); // run at once with the form's values
        Assert.True(0 == (int)run["ret"], run.ToString());
        Assert.Equal(new[] { "ESLoginLogBackup_ESApp1", "ESOptLogBackup_ESApp1" },
            System.IO.Directory.GetFiles(dir, "*.txt", System.IO.SearchOption.AllDirectories).Select(f => System.IO.Path.GetFileName(f)[..^19]).OrderBy(f => f));
        // Log backups (14) and backups (2) set to remind Admin by IM on error; both, into a file's path, fail as the server runs them
        var sys = new ESSysSettingRepo();
        sys.Connect(_app.St, "ESSystem");
        Assert.True(sys.SetIm(new ESImSetting { UseIm = true }), sys.ErrDescription);
        WebWorkTests.Ok(await WebApp.Post(c, "/api/SysAdmin/SaveTaskErrRemind", ("list", "[{TaskType:14,News:true,SendToAdmin:true},{TaskType:2,News:true,SendToAdmin:true}]")));
        string bad = System.IO.Path.Combine(dir, "file");
        System.IO.File.WriteAllText(bad, "");
        var daily = new[] { ("taskId", "0"), ("appIds", "1"), ("path", bad), ("scope", "3"), ("schedule.Cycle", "4"), ("schedule.CycleNum", "1"), ("schedule.TimesOneDay", "1") };
        await WebApp.Post(c, "/api/SysAdmin/SaveLogBakPlan", daily.Append(("taskName", "logs2")).ToArray());
        await WebApp.Post(c, "/api/SysAdmin/SaveBakPlan", daily.Append(("taskName", "bk2")).ToArray());
        var st = _app.St;
        (st.db, st.loginInfo.feature) = ("ESSystem", 7); // the server's state once the licence check passed
        var sche = new EsWeb::ESTaskScheRepo();
        sche.Connect(st);
        for (int i = 0, has = 0; i < 2; i++) // both found and run as the server runs them, and failing
        {
            string wiMsg = "";
            Assert.True(sche.getFstSch(i == 0) > 0 && !sche.Exec(ref has, ref wiMsg), sche.ErrDescription);
        }
        Assert.Equal("Admin bk2|Admin logs2", TestDb.Scalar("es_web", "select string_agg(UserLogin || ' ' || split_part(ImBody, ':', 1), '|' order by ImBody) from essystem.ES_ImQ"));
    }

    /// <summary>The mobile login's verification code (before the login, found by the mobile phone): the user gets a code
    /// valid for some minutes and an SMS to the phone is queued.</summary>
    [Fact]
    public async Task AMobileLoginCodeIsSetAndQueuedAsSms()
    {
        TestDb.Scalar("es_web", "update esapp1.ES_User set MobilePhone = '13900000001' where UserId = 1");
        var r = JObject.Parse(await _app.CreateClient().GetStringAsync("/api/MbLogin/GetIESWebVerifyCode?mobilePhone=13900000001&db=ESApp1"));
        Assert.True("Admin" == (string)r["data"], r.ToString());
        Assert.NotNull(TestDb.Scalar("es_web", "select 1 from esapp1.ES_User where UserId = 1 and SmsVCode <> '' and SmsVCodeTime > now()"));
        Assert.NotNull(TestDb.Scalar("es_web", "select 1 from essystem.ES_SmQSend where MobilePhone = '13900000001'"));
    }

    /// <summary>The server's web address and proxy (MbLogin/SaveGlobalConfig) are not saved without a login.</summary>
    [Fact]
    public async Task TheGlobalConfigIsNotSavedWithoutALogin()
    {
        var r = await WebApp.Post(_app.CreateClient(), "/api/MbLogin/SaveGlobalConfig", ("WebUrl", "127.0.0.1:5000"));
        Assert.True(-2403 == (int)r["ret"], r.ToString());
    }

    /// <summary>The mobile to-do summary: per task the work items on the user, as a flow leaves them (a case of the
    /// template at its task "Check", on the Admin, unread).</summary>
    [Fact]
    public async Task TheMobileTodoSummaryCountsTheUsersWorkItemsPerTask()
    {
        foreach (string sql in new[] {
            "insert into esapp1.ES_Tmp (RtId, RtName) values ('rt9', 'Orders')",
            "insert into esapp1.ES_WfTask (rtId, tId, tName) values ('rt9', 91, 'Check')",
            "insert into esapp1.ES_RepCase (RcId, RtId) values ('rc9', 'rt9')",
            "insert into esapp1.ES_WorkItem (WiId, RcId, TId, State, WiType, State1, IsFirst) values ('wi9', 'rc9', 91, 0, 0, 0, 0)",
            "insert into esapp1.ES_WiTodo (WiId, UserId, HaveRead) values ('wi9', 1, 0)" })
            TestDb.Scalar("es_web", sql);
        var r = await WebApp.Post(await _app.LoggedIn(), "/api/Mb/TodoSummary");
        var task = r["data"]?[0];
        Assert.True(task != null, r.ToString());
        Assert.True("Check" == (string)task["taskName"], r.ToString());
        Assert.Equal(1, (int)task["num"]);
        Assert.Equal(0, (int)task["readCount"]);
    }

    /// <summary>A department push (POST /MDMDept) adds the department to each application; a user push (POST /MDMUser)
    /// moves a user it names into it and closes the account (LOFF).</summary>
    [Fact]
    public async Task MdmPushesAddADepartmentAndMoveAUserIntoIt()
    {
        var c = _app.CreateClient();
        var dept = await Push(c, "/MDMDept", "{\"esbInfo\":{\"instId\":\"i1\"},\"requestInfo\":{\"ESB\":{\"DATA\":{\"DATAINFOS\":{\"PUUID\":\"p1\",\"NOTDELNOGIVE\":1," +
            "\"DATAINFO\":[{\"CODE\":\"D10\",\"UUID\":\"u1\",\"DESC1\":\"D10\",\"DESC3\":\"Sales\",\"DESC12\":\"false\"}]}}}}}");
        Assert.True("S" == (string)dept["resultInfo"]["ESB"]["RESULT"], dept.ToString());
        object deptId = TestDb.Scalar("es_web", "select DeptId from esapp1.ES_Dept where DeptNo = 'D10' and DeptName = 'Sales'");
        Assert.NotNull(deptId);

        WebWorkTests.NewUser(_app.St, "mdm1");
        var user = await Push(c, "/MDMUser", "{\"esbInfo\":{\"instId\":\"i2\"},\"requestInfo\":{\"ESB\":{\"DATA\":{\"DATAINFOS\":{\"PUUID\":\"p2\"," +
            "\"DATAINFO\":[{\"CODE\":\"U1\",\"UUID\":\"u2\",\"DESC6\":\"mdm1\",\"DESC8\":\"D10\",\"DESC9\":\"LOFF\"}]}}}}}");
        Assert.True("S" == (string)user["resultInfo"]["ESB"]["RESULT"], user.ToString());
        Assert.Equal(deptId.ToString(), TestDb.Scalar("es_web", "select DeptId from esapp1.ES_User where userLogin = 'mdm1'").ToString());
        Assert.Equal("2", TestDb.Scalar("es_web", "select AccState from esapp1.ES_User where userLogin = 'mdm1'").ToString());
    }

    /// <summary>The users offered to a user (Module/GetUsers) keep to his organisation where the safety settings say so
    /// (AssRWDeptSet 2): ann of A1 below the organisation OA, whose built-in role 8 gives her department
    /// (ES_v_UserRole), is offered the users of OA (ES_v_DeptOrg), herself and bob, not cat of OB.</summary>
    [Fact]
    public async Task TheUsersOfferedKeepToTheUsersOrganisation()
    {
        TestDb.Scalar("es_web", "insert into esapp1.ES_Dept (DeptId, DeptNo, DeptName, SuperId, Path, IsOrg) values (530, 'OA', 'OA', 0, '.530.', 1), " +
            "(531, 'A1', 'A1', 530, '.530.531.', 0), (532, 'OB', 'OB', 0, '.532.', 1); insert into esapp1.ES_User (UserId, UserLogin, UserName, DeptId, AccState) " +
            "values (53, 'ann', 'ann', 531, 0), (54, 'bob', 'bob', 530, 0), (55, 'cat', 'cat', 532, 0); insert into esapp1.ES_Role (RoleId, roleName, BuiltIn, " +
            "BuiltInId) values (58, 'Staff', 1, 8); insert into esapp1.ES_UserRole (RoleId, UserId) values (58, 53); update esapp1.ES_GlobalSafe set AssRWDeptSet = 2");
        try
        {
            var users = await WebApp.Post(await _app.LoggedIn(53, "ann"), "/api/Module/GetUsers");
            Assert.True("ann,bob" == string.Join(",", users["data"]["data"].Select(u => (string)u["userlogin"]).OrderBy(u => u)), users.ToString());
        }
        finally { TestDb.Scalar("es_web", "update esapp1.ES_GlobalSafe set AssRWDeptSet = null"); }
    }

    internal static async Task<JObject> Push(HttpClient c, string url, string json)
    {
        var r = await c.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
        return JObject.Parse(await r.Content.ReadAsStringAsync());
    }

    /// <summary>Switches the system admin saves in ESSystem hold in the application: "users may register" (SaveSysOpt, the
    /// console's global address book on) and SMS login (SaveSmsSetting) show on ESApp1's login page, and a user registers
    /// there (Reg); over the console's mail settings (on, limit 9), SaveMailSetting keeps the mail on with its limit 3, and a
    /// user with an address gets a code by mail (GetVerifyCode 2); the login log's "today" and "yesterday" give their day's rows.</summary>
    [Fact]
    public async Task SwitchesSavedInESSystemHoldInTheApplication()
    {
        TestDb.Scalar("es_web", "update essystem.ES_SysInfo set MaintainUser = 1"); // the global address book: no program here writes it
        var sys = new ESSysSettingRepo();
        sys.Connect(_app.St, "ESSystem");
        Assert.True(sys.SetSmtp(new ESSmtpSetting { UseSmtp = true, SmtpMaxNum = 9, SmtpServer = "127.0.0.1", SmtpPort = 25 }), sys.ErrDescription);
        var smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        _ = Task.Run(() => ConsoleSettingsTests.Smtp(smtp));
        var c = _app.CreateClient();
        c.DefaultRequestHeaders.Add("estoken", await c.GetStringAsync("/test/login?db=ESSystem"));
        WebWorkTests.Ok(await WebApp.Post(c, "/api/SysAdmin/SaveSysOpt", ("timeOut", "0"), ("regUserEnabled", "true")));
        WebWorkTests.Ok(await WebApp.Post(c, "/api/SysAdmin/SaveSmsSetting", ("ifUse", "true"), ("smsLogin", "true")));
        WebWorkTests.Ok(await WebApp.Post(c, "/api/SysAdmin/SaveMailSetting", ("smtpServer", "127.0.0.1"), ("smtpPort", ((IPEndPoint)smtp.LocalEndpoint).Port.ToString()),
            ("emailAddress", "admin@test.local"), ("smtpAuth", "0"), ("useSSL", "false"), ("smtpMaxNum", "3")));
        var mail = WebWorkTests.Ok(await WebApp.Post(c, "/api/SysAdmin/GetMailSetting"))["data"]["smtpSetting"];
        Assert.Equal((true, 3), ((bool)mail["useSmtp"], (int)mail["smtpMaxNum"]));
        TestDb.Scalar("es_web", "insert into esapp1.ES_LoginLog (LogId, OpTime, UserId, UserLogin, UserName) values ('t', now(), 1, 'Admin', 'today')," +
            " ('y', now() - interval '1 day', 1, 'Admin', 'yesterday'), ('o', now() - interval '40 days', 1, 'Admin', 'older')"); // the app server's logins
        foreach (var (day, date) in new[] { ("today", DateTime.Now), ("yesterday", DateTime.Now.AddDays(-1)) })
            Assert.StartsWith(date.ToString("yyyy-MM-dd"), (string)WebWorkTests.Ok(await WebApp.Post(c, "/api/SysAdmin/GetLoginLog", ("dateType", day), ("db", "ESApp1"), ("pageId", "1"), ("pageSize", "10")))["data"]["data"].Single()["optime"]);

        var anyone = _app.CreateClient();
        var page = WebWorkTests.Ok(await WebApp.Post(anyone, "/api/User/LoginPage", ("app", "ESApp1")))["data"];
        Assert.True((bool)page["regUserEnabled"], page.ToString());
        Assert.Contains("sms", page["loginQrs"]["types"].Values<string>());
        WebWorkTests.Ok(await WebApp.Post(anyone, "/api/User/Reg", ("app", "ESApp1"), ("fst", "Ruth"), ("lst", "Berg"), ("name", "Ruth Berg"), ("un", "ruth"), ("pw", "Ruth-2026")));
        Assert.NotNull(TestDb.Scalar("es_web", "select 1 from esapp1.ES_User where UserLogin = 'ruth'"));
        var users = new ESUserRepo();
        users.Connect(_app.St);
        var u = new ES.ESUser { Login = "mailed", Name = "mailed", DispName = "mailed", Email = "mailed@test.local" };
        Assert.True(users.Save(ref u), users.ErrDescription);
        WebWorkTests.Ok(await WebApp.Post(anyone, "/api/User/GetVerifyCode", ("uid", "mailed"), ("db", "ESApp1"), ("type", "2")));
        smtp.Stop();
    }

    /// <summary>A user's own settings: two templates saved as favourites (User/SaveOpt) are listed (GetOpt, GetUserInfo); the
    /// password is changed twice with the right old one (ChangePw), and "abc" is refused under the rule the system admin
    /// saves in ESSystem (SaveLoginRule); the profile's mobile and email are saved (SaveInfo, no added property posted); her first
    /// display columns of a report are saved and read (SetDisplayCols, GetDisplayCols); a
    /// signature "Ilka sign" uploaded and saved with the options is served at its address.</summary>
    [Fact]
    public async Task AUsersOwnSettingsAreSavedAndRead()
    {
        var st = _app.St;
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        string[] rtIds = { CaseEngineTests.NewTmp(st, out _, name: "Bolts").RtId, CaseEngineTests.NewTmp(st, out _, name: "Nuts").RtId };
        int id = WebWorkTests.NewUser(st, "ilka");
        var sa = _app.CreateClient();
        sa.DefaultRequestHeaders.Add("estoken", await sa.GetStringAsync("/test/login?db=ESSystem"));
        WebWorkTests.Ok(await WebApp.Post(sa, "/api/SysAdmin/SaveLoginRule", ("pwdMinLen", "6")));
        var c = await _app.LoggedIn(id, "ilka");

        WebWorkTests.Ok(await WebApp.Post(c, "/api/User/ChangePw", ("oldpw", ""), ("newpw", "first-1")));
        WebWorkTests.Ok(await WebApp.Post(c, "/api/User/ChangePw", ("oldpw", "first-1"), ("newpw", "second-2")));
        Assert.NotEqual(0, (int)(await WebApp.Post(c, "/api/User/ChangePw", ("oldpw", "second-2"), ("newpw", "abc")))["ret"]);
        WebWorkTests.Ok(await WebApp.Post(c, "/api/User/SaveInfo", ("mobile", "5550101"), ("email", "ilka@test.local")));
        Assert.Equal("5550101 ilka@test.local", TestDb.Scalar("es_web", $"select MobilePhone || ' ' || Email from esapp1.ES_User where UserId = {id}"));
        WebWorkTests.Ok(await WebApp.Post(c, "/api/User/SetDisplayCols", ("rtId", rtIds[0]), ("cols[0].Name", "report"), ("cols[0].Value[0].Name", "Item"), ("cols[0].Value[0].Value", "true")));
        Assert.Equal("Item", (string)WebWorkTests.Ok(await WebApp.Post(c, "/api/User/GetDisplayCols", ("rtId", rtIds[0])))["data"]["cols"]["report"].Single()["name"]);

        var pic = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 137, 80, 78, 71 }), "file", "sign.png" } };
        string path = (string)WebWorkTests.Ok(JObject.Parse(await (await c.PostAsync("/api/User/UploadFile", pic)).Content.ReadAsStringAsync()))["data"]["path"];
        WebWorkTests.Ok(await WebApp.Post(c, "/api/User/SaveOpt", ("shortCuts[0]", rtIds[0]), ("shortCuts[1]", rtIds[1]),
            ("signs[0].id", "0"), ("signs[0].name", "Ilka sign"), ("signs[0].path", path)));
        var saved = WebWorkTests.Ok(await WebApp.Post(c, "/api/User/GetOpt"))["data"];
        Assert.Equal(rtIds, saved["shortCuts"].Select(s => (string)s["rtId"]));
        Assert.Equal(rtIds, WebWorkTests.Ok(await WebApp.Post(c, "/api/User/GetUserInfo"))["data"]["shortCuts"].Select(s => (string)s["rtId"]));
        var sign = saved["signs"].Single();
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/" + ((string)sign["path"]).TrimStart('/').Replace(" ", "%20"))).StatusCode);
    }

    /// <summary>Behind the licence check, with the SMS centre and SMS login on (SaveSmsSetting): tarn's mobile number
    /// and his e-mail address get him a code (User/GetVerifyCodeSMS), an unknown number none; LoginBySMS with his number and
    /// the code goes on to the login (refused by the application server's stand-in), with a wrong code it is refused (-16).
    /// With the password reset on (ES_SysInfo.ResetPwd, which no route sets), ResetPwInfo's smsBind and SetVerCode follow
    /// the reset by SMS that the administrator saves (SaveLoginRule).</summary>
    [Fact]
    public async Task TheSmsLoginFindsTheUserByHisNumber()
    {
        var sa = _app.CreateClient();
        sa.DefaultRequestHeaders.Add("estoken", await sa.GetStringAsync("/test/login?db=ESSystem"));
        WebWorkTests.Ok(await WebApp.Post(sa, "/api/SysAdmin/SaveSmsSetting", ("ifUse", "true"), ("smsLogin", "true")));
        var users = new ESUserRepo();
        users.Connect(_app.St);
        var u = new ES.ESUser { Login = "tarn", Name = "tarn", DispName = "tarn", MobilePhone = "5550801", Email = "tarn@test.local" };
        Assert.True(users.Save(ref u), users.ErrDescription);
        string Code() => TestDb.Scalar("es_web", "select SmsVCode from esapp1.ES_User where UserLogin = 'tarn'") as string;
        var anyone = _app.CreateClient();
        foreach (string to in new[] { "tarn@test.local", "5550801" })
        {
            string before = Code();
            WebWorkTests.Ok(await WebApp.Post(anyone, "/api/User/GetVerifyCodeSMS", ("app", "ESApp1"), ("phone", to)));
            Assert.NotEqual(before, Code()); // a new code
        }
        Assert.Equal(1L, TestDb.Scalar("es_web", "select count(*) from essystem.ES_SmQSend where MobilePhone = '5550801'"));
        WebWorkTests.Ok(await WebApp.Post(anyone, "/api/User/GetVerifyCodeSMS", ("app", "ESApp1"), ("phone", "5550809")));
        Assert.Equal(0L, TestDb.Scalar("es_web", "select count(*) from essystem.ES_SmQSend where MobilePhone = '5550809'"));
        Assert.Equal(-16, (int)(await WebApp.Post(anyone, "/api/User/LoginBySMS", ("app", "ESApp1"), ("phone", "5550801"), ("code", "x" + Code())))["ret"]);
        var login = await WebApp.Post(anyone, "/api/User/LoginBySMS", ("app", "ESApp1"), ("phone", "5550801"), ("code", Code()));
        Assert.Contains("application server", (string)login["msg"]); // the login goes on; its server, a stand-in here, refuses

        TestDb.Scalar("es_web", "update essystem.ES_SysInfo set ResetPwd = 1");
        foreach (bool on in new[] { true, false })
        {
            WebWorkTests.Ok(await WebApp.Post(sa, "/api/SysAdmin/SaveLoginRule", ("resetPwdBySMS", on.ToString())));
            var info = WebWorkTests.Ok(await WebApp.Post(anyone, "/api/User/ResetPwInfo", ("app", "ESApp1"), ("un", "tarn")))["data"];
            Assert.Equal(on, (bool)info["smsBind"]);
            string vc = "";
            bool bySms = !on;
            Assert.True(users.SetVerCode("tarn", 5, ref vc, ref bySms), users.ErrDescription);
            Assert.Equal(on, bySms);
        }
    }
}
