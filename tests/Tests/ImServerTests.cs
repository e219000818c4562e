extern alias ImServer;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;
using Xunit;

/// <summary>The IM server started as its host starts it (ImService.Start), on a fresh ESSystem/ESApp1 with
/// its listen port and the to-do portal's address (a local listener) in ES_SysInfo. One for the whole run: its
/// queue (modMQ) is static and its threads outlive Dispose, so a second server would take the first one's work.</summary>
public sealed class ImServerRun
{
    public static readonly Lazy<ImServerRun> Shared = new(() => new ImServerRun());

    public readonly int Port = SyncServerTests.FreePort();
    public readonly BlockingCollection<string> PortalPosts = new BlockingCollection<string>();
    readonly HttpListener portal = new HttpListener();
    readonly ImServer::ImService service = new ImServer::ImService();
    public readonly CLDBCommon.CESTypeConnState St;

    public ImServerRun()
    {
        St = AreaDb.St("es_im");
        SyncServerTests.PointServerIni("es_im");
        int portalPort = SyncServerTests.FreePort();
        ImServerTests.Sql("update essystem.ES_SysInfo set UseIm = 1, ImListenPort = " + Port + ", FWSyscode = 'ES', FWUrl = 'http://127.0.0.1:" + portalPort + "/' where Id = 1;" +
            "insert into essystem.ES_Application (Db, appId, appName) values ('ESApp1', 1, 'App1');" +
            "insert into essystem.ES_WxApp (Id, AppId, Db) values (1, 1, 'ESApp1')");
        // The web API's open interface, where WeChat/DingTalk/Feishu messages go: the same local listener.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "ServerConfigWS.xml"), "<Root enable=\"1\"><interfaces><interface>" +
            "<ws url=\"http://127.0.0.1:" + portalPort + "/api/mbopeninterface\"><method name=\"submitwi\" /></ws></interface></interfaces></Root>");
        portal.Prefixes.Add("http://127.0.0.1:" + portalPort + "/");
        portal.Start();
        new Thread(() =>
        {
            while (portal.IsListening)
            {
                try
                {
                    var ctx = portal.GetContext();
                    PortalPosts.Add(ctx.Request.Url.AbsolutePath + " " + new StreamReader(ctx.Request.InputStream).ReadToEnd());
                    ctx.Response.Close();
                }
                catch (Exception) { }
            }
        }) { IsBackground = true }.Start();
        // Started on a thread of its own that lives on, as the host's: the server's ESSystem connection belongs to the thread that
        // made it (CLDBCommon's accessors are per thread), which a later test on a thread of the same id would share or remove.
        bool started = false;
        var up = new ManualResetEventSlim();
        new Thread(() => { started = service.Start(); up.Set(); Thread.Sleep(Timeout.Infinite); }) { IsBackground = true }.Start();
        up.Wait();
        Assert.True(started);
        // The start queues one delivery round: let it pass before the tests queue their messages.
        while (ImServer::modMQ.Count() > 0) Thread.Sleep(100);
        Thread.Sleep(1000);
    }
}

// The IM server in this process reads server.ini, which the console's tests point at their own databases.
[Collection("server.ini")]
public class ImServerTests
{
    readonly ImServerRun run = ImServerRun.Shared.Value;
    public ImServerTests() { SyncServerTests.PointServerIni("es_im"); }

    public static void Sql(string sql)
    {
        using var c = new NpgsqlConnection(TestDb.ConnString("es_im"));
        c.Open();
        new NpgsqlCommand(sql, c).ExecuteNonQuery();
    }

    /// <summary>A client of user uid logged in as the client logs in (session ses), once the server holds its session.</summary>
    TcpClient LoggedIn(string ses, int uid, int isIm = 0)
    {
        var client = new TcpClient("127.0.0.1", run.Port);
        byte[] login = Encoding.UTF8.GetBytes($"<Message><UserInfo SessionId=\"{ses}\" Uid=\"{uid}\" Server=\"127.0.0.1\" Db=\"ESApp1\" UserLogin=\"u{uid}\" IsIm=\"{isIm}\" /><MsgInfo ESop=\"1\" /></Message>");
        client.GetStream().Write(login, 0, login.Length);
        for (int i = 0; i < 100 && ImServer::Global.g_DBAgent.GetOne(ses) == null; i++) Thread.Sleep(200);
        return client;
    }

    /// <summary>What the client reads up to the end of a message (20 s at most).</summary>
    static string Received(TcpClient client)
    {
        var s = client.GetStream();
        s.ReadTimeout = 20000;
        string got = "";
        var buf = new byte[4096];
        while (!got.Contains("</Message>")) got += Encoding.UTF8.GetString(buf, 0, s.Read(buf, 0, buf.Length));
        return got;
    }

    /// <summary>A message queued as the program queues it (its ImId the queue's own) for a logged-in user, and announced as a
    /// submit announces it, is delivered to its user's client once and moves to the backup queue.</summary>
    [Fact]
    public void AConnectedClientReceivesItsQueuedMessageWhichMovesToTheBackupQueue()
    {
        // Queued once the login is in: the server's minute check would mark a to-do for a user not yet online as failed.
        using var client = LoggedIn("ses7", 7);
        Sql("insert into essystem.ES_ImQ (CreTime, UserId, TaskId, AppId, ImBody, SourceType, Target, State) values (now(), 7, 41, 1, 'Please approve', 3, 0, 0)");
        byte[] submit = Encoding.UTF8.GetBytes("<Message><UserInfo SessionId=\"ses8\" Uid=\"8\" Db=\"ESApp1\" /><MsgInfo ESop=\"3\" /></Message>");
        using (var announcer = new TcpClient("127.0.0.1", run.Port)) announcer.GetStream().Write(submit, 0, submit.Length);
        string got = Received(client);

        Assert.Contains("<Body>Please approve</Body>", got);
        Assert.Contains("SourceType=\"3\"", got);
        object state = null;
        for (int i = 0; i < 50 && state == null; i++, Thread.Sleep(200))
            state = TestDb.Scalar("es_im", "select State from essystem.ES_ImQ_bak where TaskId = 41");
        Assert.Equal(1, state);
        Assert.Equal(0L, TestDb.Scalar("es_im", "select count(*) from essystem.ES_ImQ where TaskId = 41"));
    }

    /// <summary>A queued message for a user whose session is recorded but whose connection is gone moves to the
    /// backup queue as failed, not as sent.</summary>
    [Fact]
    public void AMessageForALostConnectionIsBackedUpAsFailed()
    {
        ImServer::Global.g_DBAgent.SaveUserInfo(new ImServer::UserInfo("ses31", "31", "127.0.0.1", "ESApp1", "127.0.0.1", 1, "u31", "", false));
        Sql("insert into essystem.ES_ImQ (CreTime, UserId, TaskId, AppId, ImBody, SourceType, Target, State) values (now(), 31, 43, 1, 'Lost', 3, 0, 0)");
        byte[] submit = Encoding.UTF8.GetBytes("<Message><UserInfo SessionId=\"ses8\" Uid=\"8\" Db=\"ESApp1\" /><MsgInfo ESop=\"3\" /></Message>");
        using (var announcer = new TcpClient("127.0.0.1", run.Port)) announcer.GetStream().Write(submit, 0, submit.Length);
        object state = null;
        for (int i = 0; i < 50 && state == null; i++, Thread.Sleep(200))
            state = TestDb.Scalar("es_im", "select State from essystem.ES_ImQ_bak where TaskId = 43");
        Assert.Equal(2, state);
    }

    /// <summary>A case sent on to a step with an IM notice (the designer's news notice) while the step's user is logged in:
    /// the message the flow queues reaches the user's client once.</summary>
    [Fact]
    public void AStepsImNoticeReachesItsUsersClientOnce()
    {
        using var client = LoggedIn("ses1", 1);
        // The save tells no to-do portal: the portal tests wait for their own posts.
        Sql("update essystem.ES_SysInfo set FWSyscode = '' where Id = 1");
        CaseEngineTests.SaveFirstStep(CaseEngineTests.St("es_im", run.St), out _, out _, new ESBaseComm.CESType_wftNotice { NoticeType = CESEnum_wftNoticeType.news });
        string got = Received(client);
        Thread.Sleep(2000);

        Assert.Contains("SourceType=\"3\"", got);
        Assert.Single(got.Split("</Message>"), m => m != "");
        Assert.Equal(0, client.Available);
    }

    /// <summary>An instant message from an IM client to two sessions (ToJid "a,b") reaches both sessions' clients.</summary>
    [Fact]
    public void AnInstantMessageToTwoSessionsReachesBoth()
    {
        using var a = LoggedIn("ses21", 21, 1);
        using var b = LoggedIn("ses22", 22, 1);
        byte[] im = Encoding.UTF8.GetBytes("<Message><UserInfo SessionId=\"ses23\" Uid=\"23\" Db=\"ESApp1\" ToJid=\"ses21,ses22\" /><MsgInfo ESop=\"12\"><Body>Lunch at 12</Body></MsgInfo></Message>");
        using (var sender = new TcpClient("127.0.0.1", run.Port)) sender.GetStream().Write(im, 0, im.Length);

        foreach (var client in new[] { a, b })
        {
            string got = "";
            for (int i = 0; i < 5 && !got.Contains("Lunch at 12"); i++) got += Received(client);
            Assert.Contains("<Body>Lunch at 12</Body>", got);
        }
    }

    [Fact]
    public void AToDoNoticeIsPushedToThePortal()
    {
        Sql("insert into esapp1.ES_User (userId, userLogin) values (7, 'u7');" +
            "insert into esapp1.ES_Tmp (RtId, RtName) values ('R1', 'Leave');" +
            "insert into esapp1.ES_WfTask (rtId, tId, tName, TType) values ('R1', 3, 'Approve', 0);" +
            "insert into esapp1.ES_WorkItem (WiId, TId, CreBy, CreDate, WiDesc) values ('WI9', 3, 7, now(), 'Leave of u7');" +
            "insert into esapp1.ES_WiTodo (WiId, UserId, HaveRead) values ('WI9', 7, 0);" +
            "insert into essystem.ES_FWNotify (NotifyId, DB, TodoWis, SendState) values (51, 'ESApp1', 'WI9', 0)");

        Assert.True(run.PortalPosts.TryTake(out string post, 20000));
        Assert.StartsWith("/rest/ofs/batchReceiveRequestInfoByJson ", post);
        Assert.Contains("\"flowid\":\"WI9\"", post);
        Assert.Contains("\"receiver\":\"u7\"", post);
        object bak = null;
        for (int i = 0; i < 50 && bak == null; i++, Thread.Sleep(200))
            bak = TestDb.Scalar("es_im", "select NotifyId from essystem.ES_FWNotify_bak where NotifyId = 51");
        Assert.Equal(51, bak);
    }

    [Fact]
    public void AnAppMessageIsPostedToTheWebApiWhenAWorkItemIsSubmitted()
    {
        Sql("insert into essystem.ES_ImQ (ImId, CreTime, UserId, AppId, ImBody, SourceType, UserLogin, Target, State) values (32, now(), 7, 1, 'To do: leave', 3, 'u7', 1, 0)");

        using var client = new TcpClient("127.0.0.1", run.Port);
        byte[] submit = Encoding.UTF8.GetBytes("<Message><UserInfo SessionId=\"ses8\" Uid=\"8\" Db=\"ESApp1\" /><MsgInfo ESop=\"3\" /></Message>");
        client.GetStream().Write(submit, 0, submit.Length);

        Assert.True(run.PortalPosts.TryTake(out string post, 20000));
        Assert.StartsWith("/api/mbopeninterface/submitwi ", post);
        Assert.Contains("\"ImBody\":\"To do: leave\"", post);
        object state = null;
        for (int i = 0; i < 50 && state == null; i++, Thread.Sleep(200))
            state = TestDb.Scalar("es_im", "select State from essystem.ES_ImQ_bak where ImId = 32");
        Assert.Equal(1, state);
    }
}
