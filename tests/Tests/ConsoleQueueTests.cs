using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using DorreRen.Public;
using DorreRen.ViewModels;
using DorreRen.Views;
using Xunit;

/// <summary>The console's logs and queues (009): filter dialogs and the main window's grid commands,
/// through their view models as the main window opens them, on an ESSystem installed as in ConsoleTests.</summary>
[Collection("server.ini")]
public class ConsoleQueueTests
{
    /// <summary>The main window's view model with the controls its Loaded handler hands over, after login.</summary>
    internal static MainViewModel Main()
    {
        var w = new frm_Main();
        var vm = (MainViewModel)w.DataContext;
        Attach(vm, w);
        vm.AfterLogin(true);
        return vm;
    }

    /// <summary>Hands the view model the main window's controls, as the window's Loaded handler does.</summary>
    internal static void Attach(MainViewModel vm, frm_Main w)
    {
        vm.tv = w.FindControl<UC_TreeView>("tv");
        vm.cm = w.FindControl<ContextMenu>("cm");
        vm.mnuTreeAction = w.FindControl<MenuItem>("mnuTreeAction");
        vm.grd = w.FindControl<UC_DataGrid>("grd");
        vm.pgGrid = w.FindControl<UC_Page>("pgGrid");
        vm.uoSearch = w.FindControl<UC_SearchBox>("uoSearch");
        vm.uoLoginStats = w.FindControl<UC_LoginStats>("uoLoginStats");
        vm.uoLoginLog = w.FindControl<UC_LoginLog>("uoLoginLog");
    }

    [Fact]
    public async Task SystemLogIsFilteredByDateAndUser()
    {
        ConsoleTests.Install("es_console_log");
        var logs = new ESSysLogRepo();
        logs.Connect(Global.g_connState);
        Assert.True(logs.Add(new ESLogItem("Login", "alice logged in")), logs.ErrDescription);
        Assert.True(logs.Add(new ESLogItem("Login", "bob logged in")), logs.ErrDescription);

        var lf = new LogFilterViewModel();
        lf.Init(new CESType_FilterSysLog { StartDate = DateTime.Today, EndDate = DateTime.Today });
        lf.Desc = "alice";
        var sent = await ConsoleTests.Messages(lf, () => lf.OkCommand.Execute(null));
        Assert.Contains(sent, m => m.Command == DorreRen.Messenger.CESEnum_WinMessageCommand.OK);

        List<string> shown = null, yesterday = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            var vm = Main();
            vm.LogFilter = lf.Filter;
            vm.TvSelectionChanged(TvNodeKey.NodeKey(8, 27));
            shown = Enumerable.Range(0, vm.grd.RowCount).Select(i => string.Join("|", Enumerable.Range(0, 4).Select(c => vm.grd.GetValText(i, c)))).ToList();
            vm.LogFilter = new CESType_FilterSysLog { StartDate = DateTime.Today.AddDays(-1), EndDate = DateTime.Today.AddDays(-1), Desc = "alice" };
            vm.TvSelectionChanged(TvNodeKey.NodeKey(8, 27));
            yesterday = Enumerable.Range(0, vm.grd.RowCount).Select(i => vm.grd.GetValText(i, 1)).ToList();
        }, CancellationToken.None);
        Assert.Contains(shown, r => r.Contains("alice logged in"));
        Assert.DoesNotContain(shown, r => r.Contains("bob"));
        Assert.Empty(yesterday);
    }

    /// <summary>The system log's today node over 120 entries (three pages of 50): the first page lists the newest
    /// 50, and the pager's last page the oldest 20.</summary>
    [Fact]
    public async Task ASystemLogOfSeveralPagesIsListedPageByPage()
    {
        ConsoleTests.Install("es_console_logpages");
        SyncServerTests.Sql("es_console_logpages", "insert into essystem.ES_SysLog (LogId, OpTime, FuncName, OpDesc) " +
            "select n, date_trunc('day', now()) + n * interval '1 second', 'Login', 'entry ' || n from generate_series(1, 120) n");
        List<string> first = null, last = null, shown = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            var vm = Main();
            List<string> Listed() => Enumerable.Range(0, vm.grd.RowCount).Select(i => Enumerable.Range(0, vm.grd.ColumnCount)
                .Select(c => vm.grd.GetValText(i, c)).First(v => v.StartsWith("entry "))).ToList();
            vm.TvSelectionChanged(TvNodeKey.NodeKey(8, (int)NodeType.nodlog_today));
            first = Listed();
            shown = vm.grd.FindControl<DataGrid>("grd").Columns.Where(c => c.IsVisible).Select(c => c.Header?.ToString()).ToList();
            ((PageViewModel)vm.pgGrid.DataContext).PageData(PageOpt.PageLast);
            vm.PageIndexChanged();
            last = Listed();
        }, CancellationToken.None);
        Assert.Equal(Enumerable.Range(71, 50).Reverse().Select(n => "entry " + n), first);
        Assert.Equal(Enumerable.Range(1, 20).Reverse().Select(n => "entry " + n), last);
        Assert.DoesNotContain(shown, h => string.Equals(h, "_rowNum", StringComparison.OrdinalIgnoreCase)); // the paging's row number stays hidden
    }

    [Fact]
    public async Task MailQueueEntryIsDeletedByFilter()
    {
        ConsoleTests.Install("es_console_mailq");
        var q = new ESMailQ();
        q.Connect(Global.g_connState, "", "");
        Assert.True(q.Push(new CESType_mail { MailTo = "a@test.local", Subject = "first", Body = "1" }), q.ErrDescription);
        Assert.True(q.Push(new CESType_mail { MailTo = "b@test.local", Subject = "second", Body = "2" }), q.ErrDescription);

        var ef = new EmailFilterViewModel();
        ef.Init(new CESType_mailFilter { startDate = DateTime.MinValue, endDate = DateTime.Today, state = CESEnum_mailState.send_wait });
        ef.MailTo = "a@test.local";
        var sent = await ConsoleTests.Messages(ef, () => ef.OkCommand.Execute(null));
        Assert.Contains(sent, m => m.Command == DorreRen.Messenger.CESEnum_WinMessageCommand.OK);

        await ConsoleTests.Messages(ef, () =>
        {
            var vm = Main();
            vm.MailFilter = ef.Filter;
            vm.DelMailByFilter();
        });
        for (int i = 0; i < 50 && Count(q) > 1; i++) await Task.Delay(100);
        var rs = q.GetAllMail();
        Assert.Equal(1, rs.rowCount);
        Assert.Equal("b@test.local", rs.get_fieldsText("MailTo"));
    }

    static int Count(ESMailQ q) => q.GetAllMail().rowCount;

    /// <summary>The session node's end-session command on a checked row: the session is gone from the
    /// list; the other stays.</summary>
    [Fact]
    public async Task ASessionEndedIsGoneFromTheSessionList()
    {
        ConsoleTests.Install("es_console_sess", true);
        SyncServerTests.Sql("es_console_sess", "insert into essystem.ES_SesLog (SesId, AppId, UserId, UserName, LoginType, Db, BeginTime, LastActTime) values " +
            "('S1', 1, 7, 'u7', 1, 'ESApp1', now(), now()), ('S2', 1, 8, 'u8', 1, 'ESApp1', now(), now())");
        SyncServerTests.Sql("es_console_sess", "insert into essystem.ES_Application (Db, appId, appName) values ('ESApp1', 1, 'App1')");
        // The console's own connection has no session of its own (Global.InitGlobal leaves it empty).
        Global.g_connState.loginInfo.sesId = "";
        List<string> before = null, after = null;
        string app = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            var vm = Main();
            // The notice sender that the window's Loaded handler makes (InitSendMsg, from its handle).
            typeof(MainViewModel).GetField("m_oSendMsg", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(vm, new SendMsg(0));
            List<string> Listed() => Enumerable.Range(0, vm.grd.RowCount).Select(i => vm.grd.GetValText(i, 1)).ToList();
            vm.TvSelectionChanged(TvNodeKey.NodeKey(1, (int)NodeType.nodSess));
            before = Listed();
            app = vm.grd.GetValText(0, 3);
            vm.grd.SetRowChecked(before.IndexOf("S1"), true);
            vm.Terminated();
            vm.TvSelectionChanged(TvNodeKey.NodeKey(1, (int)NodeType.nodSess));
            after = Listed();
        }, CancellationToken.None);
        Assert.Equal(new[] { "S1", "S2" }, before.OrderBy(x => x));
        Assert.Equal(new[] { "S2" }, after);
        Assert.Equal("App1", app); // the application's name, by the session's AppId (ES_v_SesLog)
    }

    /// <summary>The SMS failed node's resend: a message the queue took (Push) and its sender gave up on (Remove with
    /// an error) is in the SMS node's export of every message (WriteAllSmQ, as its Export to text writes it); checked in
    /// the failed list and sent again, it is back in the send queue, waiting.</summary>
    [Fact]
    public async Task AFailedSmsIsSentAgainFromTheFailedNode()
    {
        ConsoleTests.Install("es_console_sms");
        var q = new CLDB20.RenteRelQ();
        q.Connect(Global.g_connState, "", "");
        Assert.True(q.Push(new CESType_SmSend { MobilePhone = "13800000000", SmText = "hello", CreTime = DateTime.Now, State = CESEnum_SmState.smwait }), q.ErrDescription);
        Assert.True(q.Remove((CESType_SmSend)q.GetAll(CESEnum_SmState.smwait)[0], true, "modem down"), q.ErrDescription);
        string all = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "es_console_sms.txt");
        q.WriteAllSmQ(all);
        Assert.Contains("hello", System.IO.File.ReadAllText(all));
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            var vm = Main();
            vm.TvSelectionChanged(TvNodeKey.NodeKey(1, (int)NodeType.nodSms_fail));
            vm.grd.SetRowChecked(0, true);
            vm.SendAgain();
        }, CancellationToken.None);
        Assert.Equal("hello|" + (int)CESEnum_SmState.smwait, TestDb.Scalar("es_console_sms", "select string_agg(smText || '|' || state, ',') from essystem.ES_SmQSend"));
        Assert.Equal(0L, TestDb.Scalar("es_console_sms", "select count(*) from essystem.ES_SmQSend_bak"));
    }

    /// <summary>With IM on, the tree built after login holds the IM node; the IM queue's waiting node lists the queue newest first,
    /// each row with its application's name; frm_ImFilter's search by text shows one
    /// message under the results node, clearing the results of a one-day search two days back keeps today's messages, and clearing the waiting node (its menu, the confirmation agreed to) empties the queue.</summary>
    [Fact]
    public async Task TheImQueueIsListedFilteredAndCleared()
    {
        ConsoleTests.Install("es_console_imq");
        SyncServerTests.Sql("es_console_imq", "update essystem.ES_SysInfo set UseIm = 1 where Id = 1; insert into essystem.ES_Application (AppId, AppName, Db) values (1, 'App1', 'ESApp1');" +
            "insert into essystem.ES_ImQ (ImId, CreTime, SendTime, UserName, ImBody, State, Target, SourceType, AppId) values " +
            "(1, now(), now() - interval '1 minute', 'alice', 'hello alice', 0, 0, 0, 1), (2, now(), now(), 'bob', 'hello bob', 0, 0, 0, 1)");
        var f = new ImFilterViewModel();
        f.Init(new ESBase.CESType_ImFilter());
        f.Content = "alice";
        f.NotSendChecked = true;
        Assert.Contains(await ConsoleTests.Messages(f, () => f.OkCommand.Execute(null)), m => m.Command == DorreRen.Messenger.CESEnum_WinMessageCommand.OK);
        List<string> waiting = null, found = null, tree = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            var vm = Main();
            tree = vm.tv.Nodes.SelectMany(n => n.Children.Prepend(n)).Select(n => n.Key).ToList();
            List<string> Listed() => Enumerable.Range(0, vm.grd.RowCount).Select(i => string.Join("|", Enumerable.Range(0, vm.grd.ColumnCount).Select(c => vm.grd.GetValText(i, c)))).ToList();
            vm.TvSelectionChanged(TvNodeKey.NodeKey(36, (int)NodeType.nodImWaitNormal));
            waiting = Listed();
            vm.ImFilter = f.Filter;
            vm.TvSelectionChanged(TvNodeKey.NodeKey(35, (int)NodeType.nodImResult));
            found = Listed();
        }, CancellationToken.None);
        Assert.Contains(TvNodeKey.NodeKey(1, 35), tree);
        Assert.Equal(2, waiting.Count);
        Assert.Contains("hello bob", waiting[0]);
        Assert.All(waiting, r => Assert.Contains("|App1|", r));
        Assert.Contains("hello alice", Assert.Single(found));
        // Clearing the results of a search on one day (two days back) leaves today's messages.
        var day = new ImFilterViewModel();
        day.Init(new ESBase.CESType_ImFilter());
        day.StartDate = day.EndDate = DateTime.Today.AddDays(-2);
        day.NotSendChecked = true;
        await ConsoleTests.Messages(day, () => day.OkCommand.Execute(null));
        await AvaloniaTestApp.Session.Dispatch(async () =>
        {
            var vm = Main();
            vm.ImFilter = day.Filter;
            vm.TvSelectionChanged(TvNodeKey.NodeKey(35, (int)NodeType.nodImResult));
            await vm.ClearIm();
            return 0;
        }, CancellationToken.None);
        Assert.Equal(2L, TestDb.Scalar("es_console_imq", "select count(*) from essystem.ES_ImQ"));
        await AvaloniaTestApp.Session.Dispatch(async () =>
        {
            var w = await ConsoleTests.Shown();
            ((MainViewModel)w.DataContext).TvSelectionChanged(TvNodeKey.NodeKey(36, (int)NodeType.nodImWaitNormal));
            await ConsoleTests.Agree(w, "mnClearIm");
            w.Close();
            return 0;
        }, CancellationToken.None);
        Assert.Equal(0L, TestDb.Scalar("es_console_imq", "select count(*) from essystem.ES_ImQ"));
    }

    /// <summary>The service node lists the services; its start command on the first row asks systemctl (here, without
    /// systemd or sudo, the service stays stopped) and the list is shown again as before.</summary>
    [Fact]
    public async Task TheServiceListIsShownAgainAfterAStart()
    {
        ConsoleTests.Install("es_console_srv");
        List<string> before = null, after = null;
        await AvaloniaTestApp.Session.Dispatch(async () =>
        {
            var vm = Main();
            List<string> Listed() => Enumerable.Range(0, vm.grd.RowCount).Select(i => vm.grd.GetValText(i, 2) + "|" + vm.grd.GetValText(i, 3)).ToList();
            vm.TvSelectionChanged(TvNodeKey.NodeKey(1, (int)NodeType.nodSrv));
            await Task.Delay(1000);
            before = Listed();
            vm.grd.CurrentRowIndex = 0;
            vm.Start();
            await Task.Delay(2000);
            after = Listed();
            return 0;
        }, CancellationToken.None);
        Assert.NotEmpty(before);
        Assert.Equal(before, after);
    }

    /// <summary>The service node at a commercial feature level (behind the licence check): each row's menu offers
    /// 设置, which opens the row's settings window; a stopped service's row also offers 启动, a row that runs no
    /// service neither 启动 nor 停止.</summary>
    [Fact]
    public async Task EachServiceRowOpensItsSettingsFromTheNodeMenu()
    {
        ConsoleTests.Install("es_console_srvset");
        int feature = Global.g_connState.loginInfo.feature;
        Global.g_connState.loginInfo.feature = 7;
        var rows = new Dictionary<int, string>();
        try
        {
            MainViewModel vm = null;
            int count = await AvaloniaTestApp.Session.Dispatch(async () =>
            {
                vm = Main();
                vm.TvSelectionChanged(TvNodeKey.NodeKey(1, (int)NodeType.nodSrv));
                for (int i = 0; i < 500 && vm.grd.RowCount == 0; i++) await Task.Delay(10);
                return vm.grd.RowCount;
            }, CancellationToken.None);
            for (int r = 0; r < count; r++)
            {
                string menu = null;
                int no = 0;
                var sent = await ConsoleTests.Messages(vm, () =>
                {
                    vm.grd.CurrentRowIndex = r;
                    vm.GrdSelectionChanged();
                    menu = string.Join(",", vm.cm.Items.Cast<MenuItem>().Where(m => m.IsVisible && m.Name is "mnSet" or "mnStart" or "mnStop").Select(m => m.Name));
                    no = vm.grd.GetValInt(r, 1);
                    vm.SetCommand.Execute(null);
                });
                var form = sent.Where(m => m.Command == DorreRen.Messenger.CESEnum_WinMessageCommand.OpenForm).Select(m => ((Type)PubHelper.GetPropertyValue(m.Data, "frmTyp")).Name);
                rows[no] = menu + "|" + form.SingleOrDefault();
            }
        }
        finally { Global.g_connState.loginInfo.feature = feature; }
        Assert.Equal("mnSet,mnStart|frm_Ini", rows[(int)ServiceNo.sysService]);
        Assert.Equal("mnSet|frm_SysOption", rows[(int)ServiceNo.sysOption]);
        Assert.Equal("mnSet|frm_OpInterval", rows[(int)ServiceNo.OpInterval]);
        Assert.Equal("mnSet,mnStart|frm_Sms", rows[(int)ServiceNo.smsService]);
        Assert.Equal("mnSet|frm_Mail", rows[(int)ServiceNo.smtpService]);
        foreach (var (no, form) in new[] { (ServiceNo.ESWebService, "frm_ESWeb"), (ServiceNo.ESBIService, "frm_ESBI") })
            if (rows.ContainsKey((int)no)) Assert.Equal("mnSet,mnStart|" + form, rows[(int)no]);
    }

    /// <summary>UC_LoginStats' chart: the online count that ending a session writes (ESSessionRepo.Terminate)
    /// is a point of the selected application's day.</summary>
    [Fact]
    public async Task LoginStatsShowTheCountWrittenWhenASessionEnds()
    {
        ConsoleTests.Install("es_console_stats", true);
        SyncServerTests.Sql("es_console_stats", "insert into essystem.ES_Application (AppId, AppName, Db) values (1, 'App1', 'ESApp1');" +
            "insert into essystem.ES_SesLog (SesId, AppId, UserId, UserName, LoginType, Db, BeginTime, LastActTime) values " +
            "('S1', 1, 7, 'u7', 1, 'ESApp1', now(), now()), ('S2', 1, 8, 'u8', 1, 'ESApp1', now(), now())");
        var st = Global.g_connState;
        st.db = "ESApp1";
        // The console's own connection, as the session node's end-session command makes it.
        st.loginInfo.sesId = "";
        var esm = new cESM();
        esm.Connect(st, "", "");
        Assert.True(esm.TerminateSession("S1"), esm.ErrDescription);
        List<OxyPlot.DataPoint> points = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            var vm = new LoginStatsViewModel();
            vm.VisibleChanged(true);
            vm.VisibleChanged(false);
            points = ((OxyPlot.Series.LineSeries)vm.Plot.Series[0]).ItemsSource.Cast<OxyPlot.DataPoint>().ToList();
        }, CancellationToken.None);
        Assert.Equal(1, Assert.Single(points).Y);
    }

    /// <summary>Ending a session sets the numbers it released after a save (state 3, as renumbering a case's
    /// field frees the old number) idle again (state 2).</summary>
    [Fact]
    public void EndingASessionSetsTheNumbersItReleasedIdle()
    {
        ConsoleTests.Install("es_console_ids", true);
        var st = Global.g_connState;
        st.db = "ESApp1";
        st.loginInfo.sesId = "S1";
        var ids = new ESStdAutoIdRepo();
        ids.Connect(st);
        var x = new ES.ESStdAutoId { Name = "No" };
        x.AddPart(new ES.CESType_IdPart { PartType = CESEnum_IdPartType.Num, NumLen = 3 });
        Assert.True(ids.Add(ref x), ids.ErrDescription);
        string no = ids.NewId("No", "S1", "R1", "", 1, 1);
        Assert.True(ids.MarkUsed("R1", ""), ids.ErrDescription);
        Assert.True((bool)typeof(ESStdAutoIdRepo).GetMethod("FreeIds_", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(ids, new object[] { x.Id, no }), ids.ErrDescription);
        st.loginInfo.sesId = "";
        var esm = new cESM();
        esm.Connect(st, "", "");
        Assert.True(esm.TerminateSession("S1"), esm.ErrDescription);
        Assert.Equal("001 2", TestDb.Scalar("es_console_ids", "select TheId || ' ' || State from esapp1.ES_IdUsed"));
    }

    /// <summary>The login log node lists the selected application's logins, each with its user's name.</summary>
    [Fact]
    public async Task TheLoginLogShowsEachRowsUserName()
    {
        ConsoleTests.Install("es_console_loginlog", true);
        SyncServerTests.Sql("es_console_loginlog", "insert into essystem.ES_Application (AppId, AppName, Db) values (1, 'App1', 'ESApp1');" +
            "insert into esapp1.ES_User (UserId, UserLogin, UserName) values (7, 'u7', 'Alice Seven');" +
            "insert into esapp1.ES_LoginLog (LogId, OpTime, UserId, UserLogin, LoginType, State) values ('1', now(), 7, 'u7', 1, 0)");
        List<string> shown = null;
        await AvaloniaTestApp.Session.Dispatch(async () =>
        {
            var w = await ConsoleTests.Shown();
            ((MainViewModel)w.DataContext).TvSelectionChanged(TvNodeKey.NodeKey(1, (int)NodeType.nodLoginLog));
            await Task.Delay(200);
            var grd = w.FindControl<UC_LoginLog>("uoLoginLog").FindControl<UC_DataGrid>("grd");
            shown = Enumerable.Range(0, grd.RowCount).Select(i => string.Join("|", Enumerable.Range(0, grd.ColumnCount).Select(c => grd.GetValText(i, c)))).ToList();
            w.Close();
            return 0;
        }, CancellationToken.None);
        Assert.Contains("|Alice Seven|u7|", Assert.Single(shown));
    }

    /// <summary>A publisher's scope for one subscriber: a template picked in frm_SyncScope (as frm_SelTmp's
    /// pick adds its row), saved through frm_Sync's Ok and read back.</summary>
    [Fact]
    public async Task ASyncScopeIsSavedAndReadBack()
    {
        ConsoleTests.Install("es_console_sync", true);
        SyncServerTests.Sql("es_console_sync", "insert into essystem.ES_SyncSetting (SyncId, UseSync, DB, SyncRole, ListenPort, DistServerId, Cycle, CycleNum) values (1, 1, 'ESApp1', 0, 5223, 5, 0, 1);" +
            "insert into essystem.ES_DistServer values (5, 'dist1', '127.0.0.1', 9000, 'u', 'p', '/sync');" +
            "insert into essystem.ES_SyncSubServer values (11, 'branch1', 'B1', 'ESApp1')");
        var sync = new SyncViewModel();
        var scope = new SyncScopeViewModel();
        await ConsoleTests.Messages(scope, () =>
        {
            sync.grd = new UC_DataGrid();
            sync.grdScope = new UC_DataGrid();
            sync.Init("ESApp1", "App1");
            // Its schedule, as frm_Sync takes it from frm_Schedule.
            var sche = new ScheduleViewModel();
            sche.Init(sync.Schedule);
            sche.OkCommand.Execute(null);
            sync.SyncModel.Sche = sche.ScheDesc;
            scope.grd = new UC_DataGrid();
            scope.Init(11, sync.ESSyncSetting);
            scope.SyncScopeModel.AllChecked = false;
            scope.grd.SetRow(scope.grd.RowCount, new object[] { "Orders", "", (int)CESEnum_SyncDirection.Upload, 0, 11, 1, "R1" });
            scope.OkCommand.Execute(null);
        });
        var sent = await ConsoleTests.Messages(sync, () => sync.OkCommand.Execute(null));
        Assert.True(sent.Any(m => m.Command == DorreRen.Messenger.CESEnum_WinMessageCommand.OK), string.Join("; ", sent.Select(m => (m.Data as MessageInfo)?.Text)));

        var repo = new ESSyncSettingRepo();
        repo.Connect(Global.g_connState, "", "");
        var saved = Assert.Single(repo.GetOne("ESApp1").Scopes[11].Cast<ESSubscribeScope>());
        Assert.Equal(("R1", CESEnum_SyncDirection.Upload), (saved.RtId, saved.Direction));
    }

    /// <summary>frm_SyncScope switched from a subscriber with a scope row to one with none: the grid shows the
    /// second's (none), so restricting the second saves no row of the first under it.</summary>
    [Fact]
    public async Task ASyncScopeStaysWithItsSubscriberWhenAnotherIsChosen()
    {
        var setting = new VeltaTra.ESSyncSetting { SyncId = 1 };
        foreach (int id in new[] { 11, 12 })
        {
            setting.SubServers.Add("branch" + id, new ESSyncSubServer { SubServerId = id, SubServerName = "branch" + id }, id);
            setting.Scopes[id] = null;
        }
        var scope = new SyncScopeViewModel();
        await ConsoleTests.Messages(scope, () =>
        {
            scope.grd = new UC_DataGrid();
            scope.Init(11, setting);
            scope.SyncScopeModel.AllChecked = false;
            scope.grd.SetRow(scope.grd.RowCount, new object[] { "Orders", "", (int)CESEnum_SyncDirection.Upload, 0, 11, 1, "R1" });
            scope.SyncScopeModel.SubServerListSelected = scope.SyncScopeModel.SubServerList[1];
            scope.SubServerSelectionChanged();
            scope.SyncScopeModel.AllChecked = false;
            scope.OkCommand.Execute(null);
        });
        Assert.Equal("R1", Assert.Single(setting.Scopes[11].Cast<ESSubscribeScope>()).RtId);
        Assert.Null(setting.Scopes[12]);
    }
}

/// <summary>The console's backups (009): the backup plan window with its schedule window, through their
/// view models as frm_Bkplan opens frm_Schedule. Not in the BI app's collection: these remake esmasterdb.</summary>
[Collection("Console")]
public class ConsoleBackupTests
{
    [Fact]
    public async Task BackupPlanIsSavedWithItsScheduleAndReadBack()
    {
        ConsoleTests.Install("es_console_bkplan");
        string dir = System.IO.Directory.CreateTempSubdirectory("bkplan").FullName;
        BkplanViewModel vm = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            vm = new BkplanViewModel();
            vm.Init(0);
            var sche = new ScheduleViewModel();
            sche.Init(vm.Schedule);
            sche.ScheduleModel.WeekChecked = true;
            sche.ScheduleModel.DayChecked = false;
            sche.ScheduleModel.MondayChecked = true;
            sche.OkCommand.Execute(null);
            vm.BkplanModel.Sche = sche.ScheDesc;
            vm.AppIds = "1";
            vm.AppNames = "App1";
            vm.BkplanModel.BKName = "nightly";
            vm.BkplanModel.BKPath = dir;
        }, CancellationToken.None);
        var sent = await ConsoleTests.Messages(vm, () => vm.OkCommand.Execute(null));
        Assert.Contains(sent, m => m.Command == DorreRen.Messenger.CESEnum_WinMessageCommand.OK);

        var repo = new VeltaTra.ESBKPlanRepo();
        repo.Connect(Global.g_connState, "", "");
        var plans = repo.GetAll();
        Assert.NotNull(plans);
        var plan = repo.GetOne(Assert.Single(plans).TaskId);
        Assert.Equal("nightly", plan.TaskName);
        Assert.Equal(dir, plan.Path);
        Assert.Equal("1", plan.AppIds);
        Assert.Equal(CESEnum_TimeUnit.eUWeek, plan.Schedule.Cycle);
        Assert.Equal(vm.Schedule.Description(), plan.Schedule.Description());
    }

    /// <summary>frm_Schedule opened with no schedule (a new one): its OK closes the window with the schedule set.</summary>
    [Fact]
    public async Task ANewScheduleIsTakenOnOk()
    {
        var sche = new ScheduleViewModel();
        var sent = await ConsoleTests.Messages(sche, () =>
        {
            sche.Init(null);
            sche.OkCommand.Execute(null);
        });
        Assert.Contains(sent, m => m.Command == DorreRen.Messenger.CESEnum_WinMessageCommand.OK);
        Assert.False(string.IsNullOrEmpty(sche.ScheDesc));
    }

    /// <summary>A log backup plan saved through frm_LogBkplan's view model (applications picked in frm_SelApp, the
    /// schedule set in frm_Schedule) opens again from its row under the main window's log-backup node.</summary>
    [Fact]
    public async Task LogBackupPlanIsSavedAndOpensAgainFromItsNode()
    {
        ConsoleTests.Install("es_console_logbk");
        TestDb.Scalar("es_console_logbk", "insert into essystem.ES_Application(AppId,AppName,Db) values (1,'App1','ESApp1')");
        LogBkplanViewModel vm = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            vm = new LogBkplanViewModel();
            vm.Init(0);
            var f = new frm_SelApp();
            var sel = (SelAppViewModel)f.DataContext;
            sel.grd = f.FindControl<UC_DataGrid>("grd");
            sel.Init(vm.AppIds, vm.AppNames);
            sel.grd.SetRowChecked(0, true);
            sel.OkCommand.Execute(null);
            (vm.AppIds, vm.AppNames) = (sel.AppIds, sel.AppNames);
            var sche = new ScheduleViewModel();
            sche.Init(vm.Schedule);
            sche.OkCommand.Execute(null);
            vm.BkplanModel.Sche = sche.ScheDesc;
            vm.BkplanModel.BKName = "logs";
            vm.BkplanModel.OptLogChecked = true;
        }, CancellationToken.None);
        var sent = await ConsoleTests.Messages(vm, () => vm.OkCommand.Execute(null));
        Assert.Contains(sent, m => m.Command == DorreRen.Messenger.CESEnum_WinMessageCommand.OK);

        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            var main = ConsoleQueueTests.Main();
            main.TvSelectionChanged(TvNodeKey.NodeKey((int)NodeType.nodBackupLog));
            Assert.Equal("logs", main.grd.GetValText(0, 1));
            var again = new LogBkplanViewModel();
            Assert.True(again.Init(main.grd.GetValInt(0, main.State.Col_Id)));
            Assert.Equal(("logs", "App1"), (again.BkplanModel.BKName, again.AppNames));
        }, CancellationToken.None);
    }

    /// <summary>ESSystem on esmasterdb (the main database the dump tools connect to) at version 21.1.0, with
    /// the template ESModel and ESApp1, both of the installer's application scripts.</summary>
    internal static void Install()
    {
        ConsoleTests.Install("esmasterdb");
        foreach (string db in new[] { "ESModel", "ESApp1" })
            InstallSchemaTests.AppDb("esmasterdb", db);
        TestDb.Scalar("esmasterdb", "update essystem.ES_SysInfo set Version = '21.1.0'");
    }

    static void App1() => TestDb.Scalar("esmasterdb", "insert into essystem.ES_Application(AppId,AppName,Db) values (1,'App1','ESApp1')");

    internal static bool Done(DorreRen.Messenger.WinMessage m) =>
        m.Command is DorreRen.Messenger.CESEnum_WinMessageCommand.OK or DorreRen.Messenger.CESEnum_WinMessageCommand.ShowMessage;

    /// <summary>App1 backed up through frm_BackUp's view model (pg_dump), then restored through frm_Restore's
    /// wizard (password, no backup of the current data, the file) into a freshly installed database.</summary>
    [Fact]
    public async Task AnAppBackupIsRestoredIntoAFreshDatabase()
    {
        Install();
        App1();
        TestDb.Scalar("esmasterdb", "create table esapp1.es_mark (v int); insert into esapp1.es_mark values (7)");
        string dir = System.IO.Directory.CreateTempSubdirectory("backup").FullName;
        var bk = new BackUpViewModel();
        var sent = await ConsoleTests.Messages(bk, () => { bk.Init(1); bk.BackUpModel.DBPath = dir; bk.OkCommand.Execute(null); }, Done);
        Assert.Contains(sent, m => m.Command == DorreRen.Messenger.CESEnum_WinMessageCommand.OK);
        string file = Assert.Single(System.IO.Directory.GetFiles(dir, "ESDBBak_*_ESApp1_*.dmp"));

        Install();
        App1();
        var sys = new ESSysSettingRepo();
        sys.Connect(Global.g_connState);
        Assert.True(sys.SetPwd("", "Adm-1"), sys.ErrDescription);
        var rs = new RestoreViewModel();
        sent = await ConsoleTests.Messages(rs, () =>
        {
            rs.Init(1, "App1");
            rs.RestoreModel.Password = "Adm-1";
            rs.NextCommand.Execute(null);
            rs.RestoreModel.BackupDBChecked = false;
            rs.NextCommand.Execute(null);
            rs.RestoreModel.RestoreDBPath = file;
            rs.NextCommand.Execute(null);
        }, Done);
        Assert.Contains(sent, m => m.Command == DorreRen.Messenger.CESEnum_WinMessageCommand.OK);
        Assert.Equal(7, TestDb.Scalar("esmasterdb", "select v from esapp1.es_mark"));
    }

    /// <summary>A KingbaseES restore whose sys_restore fails (a stand-in that exits with an error) reports the failure.</summary>
    [Fact]
    public void AKingbaseRestoreWhoseToolFailsIsReportedAsFailed()
    {
        Install();
        string dir = System.IO.Directory.CreateTempSubdirectory("kb").FullName, tool = System.IO.Path.Combine(dir, "sys_restore");
        System.IO.File.WriteAllText(tool, "#!/bin/sh\necho 'sys_restore: error: password authentication failed' >&2\nexit 1\n");
        System.IO.File.SetUnixFileMode(tool, (System.IO.UnixFileMode)0b111_101_101);
        var dbm = IDBMFactory.CreateIDBM(CLDBCommon.DBMSTypes.dbmsKingbaseES, Global.g_connState);
        Assert.False(dbm.RestoreDB("esapp9", dir, "ESDBBak_1_ESApp1_21.1.0.dmp", Global.g_connState, dir));
    }

    /// <summary>frm_DBCheck's check of App1 (as the main window opens it) with a system view dropped reports
    /// the views to make again (no re-save offered); its repair makes them, and then every row passes.</summary>
    [Fact]
    public async Task AnAppDatabaseCheckFindsAMissingSystemViewAndTheRepairMakesItAgain()
    {
        Install();
        App1();
        TestDb.Scalar("esmasterdb", "drop view esapp1.es_v_homeinfo");
        DBCheckViewModel vm = null;
        await AvaloniaTestApp.Session.Dispatch(() => { var f = new frm_DBCheck(); vm = (DBCheckViewModel)f.DataContext; vm.grd = f.FindControl<UC_DataGrid>("grd"); }, CancellationToken.None);
        await ConsoleTests.Messages(vm, () => vm.Init(1), m => m.Command == DorreRen.Messenger.CESEnum_WinMessageCommand.CloseWaitingFrm);
        Assert.True(vm.CanRepair);
        Assert.False(vm.ResaveSpecEnable);
        await ConsoleTests.Messages(vm, () => vm.AfterConfirm(MsBox.Avalonia.Enums.ButtonResult.Yes), Done);
        Assert.True(vm.ResaveSpecEnable);
        Assert.Equal(1L, TestDb.Scalar("esmasterdb", "select count(*) from information_schema.views where table_schema = 'esapp1' and table_name = 'es_v_homeinfo'"));
    }

    /// <summary>A new application made through frm_AppNew's window and view model (its database a copy of ESModel) is
    /// listed under the main window's applications node.</summary>
    [Fact]
    public async Task AnApplicationIsCreatedAndListed()
    {
        Install();
        AppNewViewModel vm = null;
        await AvaloniaTestApp.Session.Dispatch(() => vm = (AppNewViewModel)new frm_AppNew().DataContext, CancellationToken.None);
        var sent = await ConsoleTests.Messages(vm, () =>
        {
            vm.AppNewModel.AppName = "Sales";
            vm.AppNewModel.DBName = "ESApp2";
            vm.OkCommand.Execute(null);
        }, Done);
        Assert.Contains(sent, m => m.Command == DorreRen.Messenger.CESEnum_WinMessageCommand.OK);

        List<string> listed = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            var main = ConsoleQueueTests.Main();
            main.TvSelectionChanged(TvNodeKey.NodeKey(1, 2));
            listed = Enumerable.Range(0, main.grd.RowCount).Select(i => main.grd.GetValText(i, 2) + "|" + main.grd.GetValText(i, 3)).ToList();
        }, CancellationToken.None);
        Assert.Contains("Sales|ESApp2", listed);
        Assert.True((long)TestDb.Scalar("esmasterdb", "select count(*) from information_schema.tables where table_schema = 'esapp2'") > 0);
    }
}
