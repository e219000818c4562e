extern alias SyncServer;
using System;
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
[Collection("server.ini")]
public class SyncServerTests
{
    /// <summary>server.ini beside the program, where the services read it, pointing at database db.</summary>
    public static void PointServerIni(string db)
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "server.ini"),
            $"[SERVER]\nSERVER=127.0.0.1\nPORT=7777\n[DB]\nDBType={(int)DBMSTypes.esDsOpenGauss}\nDBServer=127.0.0.1\n" +
            $"DBPort={TestDb.Port}\nUID=postgres\nPWD=\nPWDType=1\nDB=ESSystem\nDriverType=0\nMainDatabase={db}\n[FW]\nInterval=1\n");
        new cDBAccessorCreator().clearSqlServerConns();
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    static void Sql(string db, string sql)
    {
        using var c = new NpgsqlConnection(TestDb.ConnString(db));
        c.Open();
        new NpgsqlCommand(sql, c).ExecuteNonQuery();
    }

    [Fact]
    public void ASubServerRegistersOverTcpAndGetsTheDistributionServer()
    {
        AreaDb.St("es_sync_reg");
        PointServerIni("es_sync_reg");
        int port = FreePort();
        Sql("es_sync_reg", "insert into essystem.ES_SyncSetting (SyncId, UseSync, DB, SyncRole, ListenPort, DistServerId) values (1, 1, 'ESApp1', 0, " + port + ", 5);" +
            "insert into essystem.ES_DistServer values (5, 'dist1', '127.0.0.1', 9000, 'u', 'p', '/sync')");

        var agent = new SyncServer::cMsgAgent();
        try
        {
            using var client = new TcpClient("127.0.0.1", port);
            var s = client.GetStream();
            byte[] m = Encoding.UTF8.GetBytes("<Message Op=\"0\" Db=\"ESApp1\" SubServerName=\"branch1\" SubServerNo=\"\"><DistServer /></Message>");
            s.Write(m, 0, m.Length);
            s.ReadTimeout = 15000;
            var buf = new byte[4096];
            string reply = Encoding.UTF8.GetString(buf, 0, s.Read(buf, 0, buf.Length));

            var x = new XmlDocument();
            x.LoadXml(reply);
            Assert.Equal("", x.DocumentElement.GetAttribute("Err"));
            var dist = (XmlElement)x.DocumentElement.SelectSingleNode("DistServer");
            Assert.Equal("dist1", dist.GetAttribute("DistServerName"));
            Assert.Equal("9000", dist.GetAttribute("DistServerPort"));
            Assert.Equal("/sync", dist.GetAttribute("RootPath"));
            Assert.Equal("ESApp1", TestDb.Scalar("es_sync_reg", "select DB from essystem.ES_SyncSubServer where SubServerName = 'branch1'"));
        }
        finally
        {
            agent.Dispose();
        }
    }
}
