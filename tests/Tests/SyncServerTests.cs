extern alias SyncServer;
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using CLDBCommon;
using Npgsql;
using Xunit;

/// <summary>The sync server: sub-servers registering over TCP, and a schedule run behind the
/// edition check. Its classes are global in the SyncServer exe, as 004's same-named ones are in ImServer.</summary>
public class SyncServerTests
{
    /// <summary>server.ini beside the program, where the services read it, pointing at database db; this
    /// thread's accessors of the services (made before by other tests with their own settings) go there too.</summary>
    public static void PointServerIni(string db)
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "server.ini"),
            $"[SERVER]\nSERVER=127.0.0.1\nPORT=7777\n[DB]\nDBType={(int)DBMSTypes.esDsOpenGauss}\nDBServer=127.0.0.1\n" +
            $"DBPort={TestDb.Port}\nUID=postgres\nPWD=\nPWDType=1\nDB=ESSystem\nDriverType=0\nMainDatabase={db}\n[FW]\nInterval=1\n");
        new cDBAccessorCreator().clearSqlServerConns();
        Pin(db);
    }

    static void Pin(string db)
    {
        foreach (string name in new[] { "ESSystem", "ESApp1" })
        {
            var ds = new ESDataSource("", DBMSTypes.esDsOpenGauss, "127.0.0.1", TestDb.Port, name, "postgres", "", false);
            ds.m_sMainDataBase = db;
            new cDBAccessorCreator().CreateAccessor("127.0.0.1", 7777, null, name, "", DBMSTypes.esDsOpenGauss, EnumDriverType.esODBC, true, false, "", ds.enlist());
        }
    }

    /// <summary>The port of the sync server's listener (cMsgAgent) of the tests: one for all, as the program's agents share
    /// one message queue (modMQ), where a second one's thread would take the first's messages.</summary>
    public static readonly int Port = FreePort();
    static readonly System.Collections.Concurrent.BlockingCollection<Action> s_listener = new();
    static SyncServer::cMsgAgent s_agent;

    /// <summary>The listener, made (on the first call, from the publisher setting on Port that database db holds) on a
    /// thread of its own, whose accessors go to db until server.ini is pointed elsewhere.</summary>
    internal static void Listen(string db)
    {
        if (s_agent == null) new System.Threading.Thread(() => { foreach (var a in s_listener.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();
        var done = new System.Threading.ManualResetEventSlim();
        s_listener.Add(() => { Pin(db); s_agent ??= new SyncServer::cMsgAgent(); done.Set(); });
        done.Wait();
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    internal static void Sql(string db, string sql)
    {
        using var c = new NpgsqlConnection(TestDb.ConnString(db));
        c.Open();
        new NpgsqlCommand(sql, c).ExecuteNonQuery();
    }

    /// <summary>frm_Sync on a subscriber: its first Ok registers over TCP with the main server (the sync server's
    /// worker), which records the sub-server; the subscriber saves the distribution server that the reply names.</summary>
    [Fact]
    public async System.Threading.Tasks.Task ASubServerRegistersOverTcpAndGetsTheDistributionServer()
    {
        ConsoleTests.Install("es_sync_reg", true);
        var sync = new DorreRen.ViewModels.SyncViewModel();
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            sync.grd = new DorreRen.Views.UC_DataGrid();
            sync.grdScope = new DorreRen.Views.UC_DataGrid();
            sync.Init("ESApp1", "App1");
            // Its schedule, as frm_Sync takes it from frm_Schedule.
            var sche = new DorreRen.ViewModels.ScheduleViewModel();
            sche.Init(sync.Schedule);
            sche.OkCommand.Execute(null);
            sync.SyncModel.Sche = sche.ScheDesc;
        }, System.Threading.CancellationToken.None);
        Sql("es_sync_reg", "insert into essystem.ES_SyncSetting (SyncId, UseSync, DB, SyncRole, ListenPort, DistServerId) values (1, 1, 'ESApp1', 0, " + Port + ", 5);" +
            "insert into essystem.ES_DistServer values (5, 'dist1', '127.0.0.1', 9000, 'u', 'p', '/sync')");

        Listen("es_sync_reg");
        sync.SyncModel.SyncChecked = true;
        sync.SyncModel.RoleListSelected = sync.SyncModel.RoleList[1];
        sync.SyncModel.MainIp = "127.0.0.1";
        sync.SyncModel.MainPort = Port.ToString();
        sync.SyncModel.SubscriberName = "branch1";
        var sent = await ConsoleTests.Messages(sync, () => sync.OkCommand.Execute(null));
        Assert.True(sent.Any(m => m.Command == DorreRen.Messenger.CESEnum_WinMessageCommand.OK), string.Join("; ", sent.Select(m => (m.Data as DorreRen.Public.MessageInfo)?.Text)));
        Assert.Equal("ESApp1", TestDb.Scalar("es_sync_reg", "select DB from essystem.ES_SyncSubServer where SubServerName = 'branch1'"));
        Assert.Equal(5, TestDb.Scalar("es_sync_reg", "select DistServerId from essystem.ES_SyncSetting where SyncRole = 1 and SubServerName = 'branch1'"));
    }
}

public class SyncScheduleTests : Xunit.IClassFixture<WebApp>
{
    readonly WebApp _app;
    public SyncScheduleTests(WebApp app) { _app = app; }

    /// <summary>A schedule run of database db's sync server as cScheAgent runs it, in the state a passed edition check leaves.</summary>
    static void Run(string db)
    {
        SyncServerTests.PointServerIni(db);
        new cDBAccessorCreator().RemoveAccessor("ESApp1"); // the local store of ESApp1 (templates by RtId), as db's own sync server starts it
        SyncServerTests.Sql(db, "update essystem.ES_SyncSche set PTime = now() - interval '1 minute' where State = 0"); // the next run is due
        var sync = Passed(new ESSync.ESSync());
        Assert.True(sync.ExecSche(), sync.ErrDesc);
        Assert.Equal("", TestDb.Scalar(db, "select coalesce(string_agg(Msg, ';'), '') from essystem.ES_SyncSche where State = 2"));
    }

    static ESSync.ESSync Passed(ESSync.ESSync sync)
    {
        // The state a passed edition check leaves: the edition tier (7 and up may sync).
        var f = typeof(ESSync.ESSync).GetField("m_stateSystem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        object st = f.GetValue(sync), login = st.GetType().GetField("loginInfo").GetValue(st);
        login.GetType().GetField("feature").SetValue(login, 7);
        st.GetType().GetField("loginInfo").SetValue(st, login);
        f.SetValue(sync, st);
        return sync;
    }

    /// <summary>A SysAdmin route's answer, which must succeed.</summary>
    static async System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JObject> SysAdmin(System.Net.Http.HttpClient sys, string route, params (string, string)[] form)
    {
        var r = await WebApp.Post(sys, "/api/SysAdmin/" + route, form);
        Assert.True(0 == (int)r["ret"], r.ToString());
        return r;
    }

    /// <summary>SysAdmin logged in on the web of database pub, and pub's ESApp1 set as a publisher through it, its files in the
    /// distribution server's folder root (emptied first).</summary>
    async System.Threading.Tasks.Task<System.Net.Http.HttpClient> Publisher(string pub, string root)
    {
        string dir = Path.Combine(AppContext.BaseDirectory, "nfs", root);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", Path.GetDirectoryName(dir));
        SyncServerTests.PointServerIni(pub);
        var sys = _app.CreateClient();
        sys.DefaultRequestHeaders.Add("estoken", await sys.GetStringAsync("/test/login?db=ESSystem"));
        await SysAdmin(sys, "SaveDistServer", ("Cycle", "4"), ("CycleNum", "1"), ("TimesOneDay", "1"), ("postJson", "{\"UseSync\":true,\"SyncRole\":0,\"DB\":\"ESApp1\",\"ListenPort\":" + SyncServerTests.Port +
            ",\"DistServer\":{\"DistServerName\":\"dist1\",\"DistServerIp\":\"127.0.0.1\",\"DistServerPort\":9000,\"WinLogin\":\"u\",\"WinPwd\":\"p\",\"RootPath\":\"" + root + "\"}}"));
        return sys;
    }

    /// <summary>A publisher (ESApp1 of the web's database) and a subscriber on a second main database, set through
    /// SysAdmin's routes (the subscriber registered with the sync server's listener), template Harbor10 in the scope of
    /// sub-server QS7, its cases saved through the form: the subscriber's runs receive the template, the cases and a change;
    /// runs with nothing uploaded yet succeed.</summary>
    [Fact]
    public async System.Threading.Tasks.Task ASubscriberReceivesThePublishersTemplateAndCases()
    {
        string pub = "es_web", sub = "es_sync_sub";
        AreaDb.St(sub); // its ESSystem and ESApp1, application 1 as the web's
        SyncServerTests.Sql(sub, "insert into essystem.ES_Application (Db, AppId, AppName) values ('ESApp1', 1, 'App1'); update essystem.ES_SysId set MaxId = 1 where IdName = 1");
        var sys = await Publisher(pub, "harbour");
        System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JObject> Post(string route, params (string, string)[] form) => SysAdmin(sys, route, form);
        SyncServerTests.PointServerIni(sub); // the web on the subscriber's database, the listener on the publisher's
        SyncServerTests.Listen(pub);
        await Post("RegSubServer", ("AppId", "1"), ("SyncRole", "1"), ("UseSync", "true"), ("mainServerIp", "127.0.0.1"), ("mainServerPort", SyncServerTests.Port.ToString()),
            ("subServerName", "branch1"), ("postJson", "{\"Schedule\":{\"Cycle\":4,\"CycleNum\":1,\"TimesOneDay\":1}}"));
        Run(sub);
        Run(pub);

        var tmp = new WebCaseMoreTests(_app).Tmp("Harbor10", out ESRtTable rtt, out string css);
        var set = (await Post("GetSyncSetting", ("AppId", "1")))["data"];
        string syncId = (string)set["syncSetting"]["SyncId"], subId = (string)set["subServers"][0]["subServerId"];
        await Post("SaveTmpToScope", ("AppId", "1"), ("SyncId", syncId), ("subServerId", subId), ("postJson", "[{\"RtId\":\"" + tmp.RtId + "\"}]"));
        var scope = (await Post("GetSyncScope", ("AppId", "1"), ("SubServerId", subId)))["data"]["subScope"];
        await Post("SaveTmpScope", ("AppId", "1"), ("SubServerId", subId), ("SubAll", "false"), ("SubServerNo", "QS7"), ("postJson", scope.ToString()));

        // As in a program started after sync was set: earlier tests' cases found ESApp1 of their databases without it (DBHelper's cache).
        ((System.Collections.IDictionary)typeof(DBHelper).GetField("m_hNeedSync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        var c = await _app.LoggedIn();
        var st = _app.St;
        async System.Threading.Tasks.Task Save(string kk, string item, string qty, string more = "")
        {
            var verified = await WebApp.Post(c, "/api/RepCase/Verify", ("kk", kk), ("data", $"[{{\"t\":0,\"r\":1,\"c\":0,\"v\":\"{item}\"}},{{\"t\":0,\"r\":1,\"c\":1,\"v\":\"{qty}\"}}{more}]"));
            var saved = await WebApp.Post(c, "/api/RepCase/CaseSave", ("kk", kk), ("submit", "btnSave"), ("sNextWfts", ""), ("hidMbHasNextTask", "0"));
            Assert.True(0 == (int)verified["ret"] && 0 == (int)saved["ret"], verified.ToString() + saved);
            await WebApp.Post(c, "/api/RepCase/CheckInAtLeave", ("kk", kk)); // the form closed
        }
        await Save(WebCaseMoreTests.New(ref st, tmp, css, 2).kk, "Anchor chain", "4");
        await Save(WebCaseMoreTests.New(ref st, tmp, css, 2).kk, "Buoy light", "11");
        string buoy = (string)TestDb.Scalar(pub, "select ExcelServerRcId from esapp1.harbor10 where item = 'Buoy light'");
        Run(pub);
        Run(sub);
        string got = "select (select count(*) from esapp1.ES_Tmp where RtName = 'Harbor10') || ' ' || (select count(*) from esapp1.ES_Rtts) || ' ' || " +
            "(select count(*) from esapp1.ES_Rtfs) || ' ' || (select string_agg(item || '/' || qty::float, ',' order by item) from esapp1.harbor10)";
        Assert.Equal("1 1 2 Anchor chain/4,Buoy light/11", TestDb.Scalar(sub, got));
        SyncServerTests.PointServerIni(pub);
        await Save(WebCaseMoreTests.Opened(ref st, tmp, css, buoy, 2, "Buoy light", "11"), "Buoy light", "17");
        Run(pub);
        Run(sub);
        Assert.Equal("1 1 2 Anchor chain/4,Buoy light/17", TestDb.Scalar(sub, got));

        // Crane11's cases Hook/2 (hook.png, manifest.txt) and Jib/5 (jib.png), their picture and file uploaded as the form
        // uploads them, in QS7's scope: the pictures and the file arrive byte-equal with their case, and later runs succeed on both sides.
        SyncServerTests.PointServerIni(pub);
        var crane = new WebCaseMoreTests(_app).Tmp("Crane11", out var crt, out string ccss, new ESCore.ESRtField { Name = "Photo", RealName = "Photo", BaseType = CESEnum_BaseType.esBaseTypePic, L = 100 },
            new ESCore.ESRtField { Name = "Manifest", RealName = "Manifest", BaseType = CESEnum_BaseType.esBaseTypeLink, L = 100 });
        await Post("SaveTmpToScope", ("AppId", "1"), ("SyncId", syncId), ("subServerId", subId), ("postJson", $"[{{\"RtId\":\"{tmp.RtId}\"}},{{\"RtId\":\"{crane.RtId}\"}}]"));
        await Post("SaveTmpScope", ("AppId", "1"), ("SubServerId", subId), ("SubAll", "false"), ("SubServerNo", "QS7"), ("postJson", (await Post("GetSyncScope", ("AppId", "1"), ("SubServerId", subId)))["data"]["subScope"].ToString()));
        byte[] Png(int w) { using var bmp = new System.Drawing.Bitmap(w, 1); var ms = new MemoryStream(); bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); return ms.ToArray(); }
        var files = new[] { ("Hook", "2", 2, "hook.png", Png(2)), ("Hook", "2", 3, "manifest.txt", Encoding.ASCII.GetBytes("hook block 2 t")), ("Jib", "5", 2, "jib.png", Png(5)) };
        foreach (var one in files.GroupBy(f => (f.Item1, f.Item2)))
        {
            string kk = WebCaseMoreTests.New(ref st, crane, ccss, 4).kk, cells = "";
            foreach (var (_, _, col, name, bytes) in one)
            {
                var form = new System.Net.Http.MultipartFormDataContent { { new System.Net.Http.ByteArrayContent(bytes), "file", name } };
                foreach (var (k, v) in new[] { ("OpType", col == 2 ? "InsertImage" : "InsertFile"), ("ExtraParas", $"r{col}|0-1-{col}-{col + 4}"), ("fldId", crt.Fields[col].Id.ToString()), ("kk", kk) })
                    form.Add(new System.Net.Http.StringContent(v), k);
                var up = Newtonsoft.Json.Linq.JObject.Parse(await (await c.PostAsync("/api/RepFile/FileUpload", form)).Content.ReadAsStringAsync());
                var upd = await WebApp.Post(c, "/api/RepCase/UpdateFile", ("kk", kk), ("type", col == 2 ? "pic" : "link"), ("sh", "0"), ("r", "1"), ("c", col.ToString()), ("vpath", (string)up["data"]["pth"]), ("disp", ""));
                cells += ",{\"t\":0,\"r\":1,\"c\":" + col + ",\"v\":\"" + upd["data"]["val"] + "\"}";
            }
            await Save(kk, one.Key.Item1, one.Key.Item2, cells);
        }
        Run(pub);
        Run(sub);
        foreach (var (item, _, col, _, bytes) in files)
            Assert.Equal(bytes, TestDb.Scalar(sub, col == 2 ? $"select p.Img from esapp1.ES_CasePic p join esapp1.crane11 c on c.ExcelServerRcId = p.RcId and c.photo = p.PicNo where c.item = '{item}'"
                : $"select l.Data from esapp1.ES_CaseLink l join esapp1.crane11 c on c.ExcelServerRcId = l.RcId and c.manifest = l.LinkNo where c.item = '{item}'"));
        // In runs after the pictures' (which go on succeeding): a department (POST /MDMDept), a user with his option, manager and role rows (ESUserRepo.Save), a query (Module/SaveQry),
        // a workflow (TmpDesign/SaveWorkFlow) and a field added to Harbor10 (ESRtTableRepo.UpdateFlds, as the designer's save) arrive.
        SyncServerTests.PointServerIni(pub);
        var dept = await WebAdminTests.Push(_app.CreateClient(), "/MDMDept", "{\"esbInfo\":{\"instId\":\"i93\"},\"requestInfo\":{\"ESB\":{\"DATA\":{\"DATAINFOS\":{\"PUUID\":\"p93\"," +
            "\"NOTDELNOGIVE\":1,\"DATAINFO\":[{\"CODE\":\"D93\",\"UUID\":\"u93\",\"DESC1\":\"D93\",\"DESC3\":\"Quay\",\"DESC12\":\"false\"}," +
            "{\"CODE\":\"D98\",\"UUID\":\"u98\",\"DESC1\":\"D98\",\"DESC3\":\"Slip\",\"DESC12\":\"false\"}]}}}}}");
        Assert.True("S" == (string)dept["resultInfo"]["ESB"]["RESULT"], dept.ToString());
        var users = new ESUserRepo();
        users.Connect(st);
        var user = new ES.ESUser { Login = "docker93", Name = "docker93", DispName = "docker93", DeptId = (int)TestDb.Scalar(pub, "select DeptId from esapp1.ES_Dept where DeptNo = 'D93'") };
        user.Roles.Add("1", new ESCore.ESUserRole { RoleId = 1 });
        Assert.True(users.Save(ref user, false, false, true), users.ErrDescription);
        string t = "tbls[t" + rtt.DtId + "].Flds[0].";
        var qry = await WebApp.Post(c, "/api/Module/SaveQry", ("name", "HarborQry"), ("no", "HQ93"), ("parent", "0"), ("ds.DtId", rtt.DtId.ToString()), ("ds.DtName", "Harbor10"),
            (t + "FldId", rtt.Fields[0].BaseFldId.ToString()), (t + "FldName", "Item"), (t + "BaseType", ((int)CESEnum_BaseType.esBaseTypeString).ToString()));
        Assert.True(0 == (int)qry["ret"], qry.ToString());
        await WebDesignTests.SaveFlow(c, tmp.RtId);
        var design = new ESDCore.ESRtTableRepo();
        design.Connect(st);
        void Berth(ref ESRtTable t)
        {
            t.Fields.Add(new ESCore.ESRtField { Name = "Berth", RealName = "Berth", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)", DtName = t.Name,
                SheetId = 1, Rf = 2, Rt = 2, Cf = 3, Ct = 3 });
            Assert.True(design.UpdateFlds(ref t, true), design.ErrDescription);
        }
        Berth(ref rtt);
        Run(pub);
        Run(sub);
        string rows = "select (select DeptName from esapp1.ES_Dept where DeptNo = 'D93') || ' ' || (select u.DeptId = d.DeptId from esapp1.ES_User u, esapp1.ES_Dept d where u.UserLogin = 'docker93' and d.DeptNo = 'D93') || ' ' || " +
            "(select count(*) from esapp1.ES_UserOption join esapp1.ES_UserMgr using (UserId) join esapp1.ES_UserRole using (UserId) join esapp1.ES_User u using (UserId) where u.UserLogin = 'docker93') || ' ' || " +
            "(select count(*) from essystem.ES_ImUser where ImId = 'docker93@ESApp1') || ' ' || (select s.StdName || '/' || (select count(*) from esapp1.ES_StdFld f where f.StdId = s.StdId) || '/' || " +
            "(select count(*) from esapp1.ES_DataRef r where r.RefId = s.StdId::text) from esapp1.ES_FillStd s join esapp1.ES_StdQry q using (StdId) where q.QryNo = 'HQ93') || ' ' || " +
            "(select PName || '/' || (select string_agg(TName, ',' order by TName) from esapp1.ES_WfTask k where k.PId = w.PId) || '/' || (select count(*) from esapp1.ES_WfLink l where l.PId = w.PId) " +
            "from esapp1.ES_WorkFlow w where RtId = '" + tmp.RtId + "') || ' ' || (select count(*) from information_schema.columns where table_schema = 'esapp1' and table_name = 'harbor10' and column_name = 'berth')";
        Assert.Equal("Quay true 1 1 HarborQry/1/1 Orders flow/Check,Fill/1 1", TestDb.Scalar(sub, rows));

        // Deletions arrive. Harbor10's workflow saved again as the designer saves it, Check renamed Survey and a task Log added
        // after it, then Log removed with its route; Berth removed (TmpDesign/DelFlds); department D98 revoked (POST /MDMDept).
        // D93 revoked with its user docker93 (whose IM row keeps its application); user purser101 added and deleted through /UserManage.asmx, then added again
        // after a run; Berth added again after the runs that removed it.
        SyncServerTests.PointServerIni(pub);
        object pId = TestDb.Scalar(pub, "select PId from esapp1.ES_WorkFlow where RtId = '" + tmp.RtId + "'");
        string TId(string name) => TestDb.Scalar(pub, $"select coalesce(max(TId), 0) from esapp1.ES_WfTask where PId = {pId} and TName = '{name}'").ToString();
        async System.Threading.Tasks.Task Flow(bool log)
        {
            string Task(string name, string id, int type, bool del = false) => $"{{\"TId\":{id},\"PId\":{pId},\"TName\":\"{name}\",\"ShapeName\":\"{name}\",\"TType\":{type},\"IfDel\":{(del ? "true" : "false")}," +
                "\"Auth\":{\"Scopes\":[]},\"Rules\":[],\"DataTrans\":[],\"Flds\":[],\"Notices\":[],\"DLType\":{}}";
            string Link(string from, string to) => $",{{\"ShapeName\":\"{to}\",\"FromTaskName\":\"{from}\",\"ToTaskName\":\"{to}\"}}";
            var saved = await WebApp.Post(c, "/api/TmpDesign/SaveWorkFlow", ("rtId", tmp.RtId), ("pId", pId.ToString()), ("graphic", "{\"w\":800,\"h\":600,\"shapes\":[],\"lines\":[]}"),
                ("wfJson", $"{{\"RtId\":\"{tmp.RtId}\",\"PName\":\"Orders flow\",\"Links\":[{Link("Fill", "Survey")[1..]}{(log ? Link("Survey", "Log") : "")}]}}"),
                ("wtJson", $"[{Task("Fill", TId("Fill"), (int)CESEnum_wfTaskType.startTask)},{Task("Survey", TId(TId("Survey") == "0" ? "Check" : "Survey"), (int)CESEnum_wfTaskType.normalTask)}" +
                    $",{Task("Log", TId("Log"), (int)CESEnum_wfTaskType.normalTask, !log)}]"));
            Assert.True(0 == (int)saved["ret"], saved.ToString());
        }
        string flow = $"select (select string_agg(TId || TName || DelFlag, ',' order by TId) from esapp1.ES_WfTask where PId = {pId}) || ' ' || " +
            $"(select string_agg(RouteId || ':' || TId || '>' || TTId, ',' order by RouteId) from esapp1.ES_WfLink where PId = {pId})";
        await Flow(true);
        var ws = _app.CreateClient();
        await WebApiTests.Soap(ws, "AddUser", "purser101", "Purser");
        await WebApiTests.Soap(ws, "DeleteUser", "purser101", "Purser");
        Run(pub);
        Run(sub);
        SyncServerTests.PointServerIni(pub);
        await Flow(false);
        var del = await WebApp.Post(c, "/api/TmpDesign/DelFlds", ("RtId", tmp.RtId), ("RttId", rtt.Id.ToString()), ("fldIds", rtt.Fields[2].Id.ToString()));
        Assert.True(0 == (int)del["ret"], del.ToString());
        await WebApiTests.Soap(ws, "AddUser", "purser101", "Purser");
        dept = await WebAdminTests.Push(_app.CreateClient(), "/MDMDept", "{\"esbInfo\":{\"instId\":\"i98\"},\"requestInfo\":{\"ESB\":{\"DATA\":{\"DATAINFOS\":{\"PUUID\":\"p98\"," +
            "\"NOTDELNOGIVE\":1,\"DATAINFO\":[{\"CODE\":\"D98\",\"UUID\":\"u98\",\"DESC1\":\"D98\",\"DESC3\":\"Slip\",\"DESC12\":\"true\"}," +
            "{\"CODE\":\"D93\",\"UUID\":\"u93\",\"DESC1\":\"D93\",\"DESC3\":\"Quay\",\"DESC12\":\"true\"}]}}}}}");
        Assert.True("S" == (string)dept["resultInfo"]["ESB"]["RESULT"], dept.ToString());
        Run(pub);
        Run(sub);
        Assert.Matches("^[0-9]+Fill0,[0-9]+Survey0,[0-9]+Log1 [0-9]+:[0-9]+>[0-9]+$", (string)TestDb.Scalar(pub, flow));
        Assert.Equal(TestDb.Scalar(pub, flow), TestDb.Scalar(sub, flow));
        string berth = $"(select count(*) from esapp1.ES_DataField where DtId = {rtt.DtId} and FldName = 'Berth') || ' ' || " +
            "(select count(*) from information_schema.columns where table_schema = 'esapp1' and table_name = 'harbor10' and column_name = 'berth')";
        foreach (string db in new[] { pub, sub })
            Assert.Equal("2 0 _root 1 0 0 1", TestDb.Scalar(db, $"select (select count(*) from esapp1.ES_Rtfs where RttId = {rtt.Id}) || ' ' || " +
                "(select count(*) from esapp1.ES_Dept where DeptNo in ('D93', 'D98')) || ' ' || (select d.DeptNo from esapp1.ES_User u join esapp1.ES_Dept d using (DeptId) where u.UserLogin = 'docker93') || ' ' || " +
                "(select string_agg(AppId::text, ',') from essystem.ES_ImUser where ImId = 'docker93@ESApp1') || ' ' || " +
                berth + " || ' ' || (select count(*) from essystem.ES_ImUser where ImId = 'purser101@ESApp1')"));
        Assert.Equal(0L, TestDb.Scalar(pub, "select count(*) from essystem.es_imuser_d_"));
        SyncServerTests.PointServerIni(pub);
        var again = design.GetAll(tmp.RtId).First(o => o.Id == rtt.Id);
        Berth(ref again);
        Run(pub);
        Run(sub);
        Assert.Equal("1 1 1", TestDb.Scalar(sub, "select " + berth + " || ' ' || (select count(*) from essystem.ES_ImUser where ImId = 'purser101@ESApp1')"));
    }

    /// <summary>A publisher on a main database of its own and two subscribers, numbered QS8 and QS9 (as their databases)
    /// through SysAdmin's routes: each subscriber imports the SysData file written for it, so both receive template Pier11.</summary>
    [Fact]
    public async System.Threading.Tasks.Task TwoSubscribersEachReceiveThePublishersTemplate()
    {
        string pub = "es_sync_pub2";
        string[] subs = { "es_sync_qs8", "es_sync_qs9" };
        var st = CaseEngineTests.St(pub);
        SyncServerTests.Sql(pub, "insert into essystem.ES_Application (Db, AppId, AppName) values ('ESApp1', 1, 'App1')");
        var sys = await Publisher(pub, "wharf");
        System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JObject> Post(string route, params (string, string)[] form) => SysAdmin(sys, route, form);
        foreach (string sub in subs)
        {
            AreaDb.St(sub);
            // The listener, in this one process, draws the sub-server's id (SysIdDistServerId, 69) from the database the web is on: set apart.
            SyncServerTests.Sql(sub, "insert into essystem.ES_Application (Db, AppId, AppName) values ('ESApp1', 1, 'App1'); update essystem.ES_SysId set MaxId = 1 where IdName = 1;" +
                "update essystem.ES_SysId set MaxId = " + sub[^1] + "0 where IdName = 69");
            SyncServerTests.PointServerIni(sub);
            SyncServerTests.Listen(pub);
            await Post("RegSubServer", ("AppId", "1"), ("SyncRole", "1"), ("UseSync", "true"), ("mainServerIp", "127.0.0.1"), ("mainServerPort", SyncServerTests.Port.ToString()),
                ("subServerName", sub), ("postJson", "{\"Schedule\":{\"Cycle\":4,\"CycleNum\":1,\"TimesOneDay\":1}}"));
        }
        SyncServerTests.PointServerIni(pub);
        foreach (var s in (await Post("GetSyncSetting", ("AppId", "1")))["data"]["subServers"])
            await Post("SaveTmpScope", ("AppId", "1"), ("SubServerId", (string)s["subServerId"]), ("SubAll", "true"), ("SubServerNo", ((string)s["subServerName"])[8..].ToUpper()), ("postJson", "[]"));
        CaseEngineTests.NewTmp(st, out _, null, "Pier11");
        Run(pub);
        foreach (string sub in subs) Run(sub);
        Assert.Equal("1 1", string.Join(" ", subs.Select(sub => TestDb.Scalar(sub, "select count(*) from esapp1.ES_Tmp where RtName = 'Pier11'"))));
    }

    [Fact]
    public void AScheduleRunBehindTheEditionCheckExportsAQueuedChangeToTheDistributionServer()
    {
        AreaDb.St("es_sync_sche");
        SyncServerTests.PointServerIni("es_sync_sche");
        SyncServerTests.Sql("es_sync_sche", "insert into essystem.ES_SyncSetting (SyncId, UseSync, DB, SyncRole, DistServerId, Cycle, CycleNum) values (1, 1, 'ESApp1', 0, 5, 0, 1);" +
            "insert into essystem.ES_DistServer values (5, 'dist1', '127.0.0.1', 9000, 'u', 'p', 'syncroot');" +
            "insert into essystem.ES_SyncSubServer values (11, 'branch1', 'B1', 'ESApp1');" +
            "insert into essystem.ES_SyncSche (SyncId, SchNo, PTime, State) values (1, 1, now() - interval '1 minute', 0);" +
            "insert into esapp1.ES_SyncQueue (QueueId, SubServerId, Type, Op, DB, RtId, RcId) values (21, 11, 1, 2, 'ESApp1', 'R1', 'RC1')");

        // The distribution server's folder of ESApp1, under the file-server stand-in's root.
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", Path.Combine(AppContext.BaseDirectory, "nfs"));
        string dist = Path.Combine(AppContext.BaseDirectory, "nfs", "syncroot", "AppData", "ESApp1");
        if (Directory.Exists(dist)) Directory.Delete(dist, true);
        Directory.CreateDirectory(dist);
        var sync = new ESSync.ESSync();
        Assert.False(sync.ExecSche());
        Assert.Equal("Can't use sync server.", sync.ErrDesc);

        Assert.True(Passed(sync).ExecSche(), sync.ErrDesc);
        Assert.True(1.Equals(TestDb.Scalar("es_sync_sche", "select State from essystem.ES_SyncSche where SchNo = 1")), (string)TestDb.Scalar("es_sync_sche", "select Msg from essystem.ES_SyncSche where SchNo = 1"));
        Assert.Equal(0L, TestDb.Scalar("es_sync_sche", "select count(*) from esapp1.ES_SyncQueue"));
        Assert.Equal("RC1", TestDb.Scalar("es_sync_sche", "select RcId from esapp1.ES_SyncQueue_bak where QueueId = 21"));
        Assert.Contains("RcId=\"RC1\"", File.ReadAllText(Assert.Single(Directory.GetFiles(dist, "publisher_B1_*.xml"))));
    }

    /// <summary>A subscriber numbered B reads the distribution server's folder of ESApp1: the file written for
    /// sub-server B1 (publisher_B1_*.xml) is not its own and stays there.</summary>
    [Fact]
    public void ASubscriberLeavesTheFileOfAnotherSubServerWhoseNumberHoldsItsOwn()
    {
        var st = AreaDb.St("es_sync_other");
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", Path.Combine(AppContext.BaseDirectory, "nfs"));
        string dist = Path.Combine(AppContext.BaseDirectory, "nfs", "otherroot", "AppData", "ESApp1");
        if (Directory.Exists(dist)) Directory.Delete(dist, true);
        Directory.CreateDirectory(dist);
        File.WriteAllText(Path.Combine(dist, "publisher_B1_1.xml"), "<Root/>");
        var q = new ESSyncQueueRepo();
        q.Connect(st);
        var s = new VeltaTra.ESSyncSetting { DB = "ESApp1", SyncRole = CESEnum_SyncRole.Subscriber, SubServerNo = "B" };
        s.DistServer.RootPath = "otherroot";
        Assert.True(q.ReadSyncDataFile(s), q.ErrDescription);
        Assert.True(File.Exists(Path.Combine(dist, "publisher_B1_1.xml")));
    }

    /// <summary>A subscriber's file holding a case row its ES_RepCase cannot take (a column Berth it lacks): the read fails,
    /// and the file stays on the distribution server to be read again.</summary>
    [Fact]
    public void ASubscriberKeepsTheFileOfARowItCouldNotInsert()
    {
        var st = AreaDb.St("es_sync_bad");
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", Path.Combine(AppContext.BaseDirectory, "nfs"));
        string dist = Path.Combine(AppContext.BaseDirectory, "nfs", "badroot", "AppData", "ESApp1"), file = Path.Combine(dist, "publisher_B_1.xml");
        if (Directory.Exists(dist)) Directory.Delete(dist, true);
        Directory.CreateDirectory(dist);
        File.WriteAllText(file, "<Root><Rec RtId=\"R1\" RcId=\"RC9\" Op=\"0\" DB=\"ESApp1\"><DataTables><ES_RepCase><Data><RcId val=\"RC9\" dataTypes=\"1\"/>" +
            "<Berth val=\"B2\" dataTypes=\"1\"/></Data></ES_RepCase></DataTables></Rec></Root>");
        var q = new ESSyncQueueRepo();
        q.Connect(st);
        var s = new VeltaTra.ESSyncSetting { DB = "ESApp1", SyncRole = CESEnum_SyncRole.Subscriber, SubServerNo = "B" };
        s.DistServer.RootPath = "badroot";
        Assert.False(q.ReadSyncDataFile(s));
        Assert.True(File.Exists(file));
    }

    /// <summary>An imported undo of a case's finished step Fill, which names the publisher's work item (not this
    /// database's), undoes this database's Fill: the step is to do again.</summary>
    [Fact]
    public void AnImportedUndoUndoesTheLocalWorkItemOfItsStep()
    {
        var st = CaseEngineTests.St("es_sync_undo");
        string rcId = CaseEngineTests.SaveFirstStep(st, out _, out string fill);
        var q = new ESSyncQueueRepo();
        q.Connect(st);
        var undo = new VeltaTra.ESSyncQueue { Type = CESEnum_SyncQueueType.WaitImport, Op = CESEnum_SyncQueueOp.Undo, DB = "ESApp1", RcId = rcId, WiId = "P" + fill,
            WftId = Convert.ToInt32(TestDb.Scalar("es_sync_undo", $"select TId from esapp1.ES_WorkItem where WiId = '{fill}'")) };
        var l = new VeltaTra.ESSyncQueues();
        l.Add("1", undo, 1);
        q.Add(l);
        Assert.True(q.ImportDataTab(new VeltaTra.ESSyncSetting { SyncRole = CESEnum_SyncRole.Subscriber }), q.ErrDescription);
        Assert.Equal("0", TestDb.Scalar("es_sync_undo", $"select State::text from esapp1.ES_WorkItem where WiId = '{fill}'"));
    }
}
