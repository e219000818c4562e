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

/// <summary>The sync server (issue 25): sub-servers registering over TCP, and a schedule run behind the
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
        foreach (string name in new[] { "ESSystem", "ESApp1" })
        {
            var ds = new ESDataSource("", DBMSTypes.esDsOpenGauss, "127.0.0.1", TestDb.Port, name, "postgres", "", false);
            ds.m_sMainDataBase = db;
            new cDBAccessorCreator().CreateAccessor("127.0.0.1", 7777, null, name, "", DBMSTypes.esDsOpenGauss, EnumDriverType.esODBC, true, false, "", ds.enlist());
        }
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
        int port = FreePort();
        Sql("es_sync_reg", "insert into essystem.ES_SyncSetting (SyncId, UseSync, DB, SyncRole, ListenPort, DistServerId) values (1, 1, 'ESApp1', 0, " + port + ", 5);" +
            "insert into essystem.ES_DistServer values (5, 'dist1', '127.0.0.1', 9000, 'u', 'p', '/sync')");

        var agent = new SyncServer::cMsgAgent();
        try
        {
            sync.SyncModel.SyncChecked = true;
            sync.SyncModel.RoleListSelected = sync.SyncModel.RoleList[1];
            sync.SyncModel.MainIp = "127.0.0.1";
            sync.SyncModel.MainPort = port.ToString();
            sync.SyncModel.SubscriberName = "branch1";
            var sent = await ConsoleTests.Messages(sync, () => sync.OkCommand.Execute(null));
            Assert.True(sent.Any(m => m.Command == DorreRen.Messenger.CESEnum_WinMessageCommand.OK), string.Join("; ", sent.Select(m => (m.Data as DorreRen.Public.MessageInfo)?.Text)));
        }
        finally
        {
            agent.Dispose();
        }
        Assert.Equal("ESApp1", TestDb.Scalar("es_sync_reg", "select DB from essystem.ES_SyncSubServer where SubServerName = 'branch1'"));
        Assert.Equal(5, TestDb.Scalar("es_sync_reg", "select DistServerId from essystem.ES_SyncSetting where SyncRole = 1 and SubServerName = 'branch1'"));
    }
}

public class SyncScheduleTests
{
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

        // The state a passed edition check leaves: the edition tier (7 and up may sync).
        var f = typeof(ESSync.ESSync).GetField("m_stateSystem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        object st = f.GetValue(sync), login = st.GetType().GetField("loginInfo").GetValue(st);
        login.GetType().GetField("feature").SetValue(login, 7);
        st.GetType().GetField("loginInfo").SetValue(st, login);
        f.SetValue(sync, st);

        Assert.True(sync.ExecSche(), sync.ErrDesc);
        Assert.True(1.Equals(TestDb.Scalar("es_sync_sche", "select State from essystem.ES_SyncSche where SchNo = 1")), (string)TestDb.Scalar("es_sync_sche", "select Msg from essystem.ES_SyncSche where SchNo = 1"));
        Assert.Equal(0L, TestDb.Scalar("es_sync_sche", "select count(*) from esapp1.ES_SyncQueue"));
        Assert.Equal("RC1", TestDb.Scalar("es_sync_sche", "select RcId from esapp1.ES_SyncQueue_bak where QueueId = 21"));
        Assert.Contains("RcId=\"RC1\"", File.ReadAllText(Assert.Single(Directory.GetFiles(dist, "publisher_B1_*.xml"))));
    }
}
