extern alias EsWeb;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CLDBCommon;
using EsWeb::ESSmsvr3;
using Npgsql;
using Xunit;

/// <summary>003's SMS centre (RenteRelSvr, built with EsWeb): Init reads the SMS settings from
/// ESSystem through server.ini beside the program, SendSms drains the queue through the HTTP
/// gateway.</summary>
[Collection("server.ini")]
public class SmsCentreTests
{
    [Fact]
    public void SendSmsDrainsAQueuedMessageToTheGatewayAndArchivesItAsSent()
    {
        string db = TestDb.Fresh("es_sms_centre"), dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Program.slnx"))) dir = Path.GetDirectoryName(dir);
        dir = Path.Combine(dir, "011_DorreRen", "src", "DBScripts", "openGauss");
        using (var c = new NpgsqlConnection(TestDb.ConnString(db) + ";Search Path=essystem"))
        {
            c.Open();
            new NpgsqlCommand("create schema essystem", c).ExecuteNonQuery();
            foreach (string f in new[] { "ES_SysTables", "ES_SysDepts", "ES_v_SysViews", "ES_p_GetNewId", "data_Sys" })
                foreach (string s in File.ReadAllText(Path.Combine(dir, f + ".sql")).Split("\n;\n"))
                    if (s.Split('\n').Any(l => l.Trim() != "" && !l.TrimStart().StartsWith("--")))
                        new NpgsqlCommand(s, c).ExecuteNonQuery();
        }
        string ini = Path.Combine(AppContext.BaseDirectory, "server.ini");
        File.WriteAllText(ini, "");
        new ServerIni { server = "127.0.0.1", port = 7777, dbServer = "127.0.0.1", dbPort = TestDb.Port, dbUid = "postgres", dbPwd = "p", dbPwd2 = "p",
            dbPwdType = "1", dbmsType = DBMSTypes.esDsOpenGauss, driverType = EnumDriverType.esODBC, encoding = "UTF8", mainDatabase = db, entryDb = "postgres" }.Write(ini);
        new cDBAccessorCreator().clearSqlServerConns();
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        string got = "";
        Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            got = ctx.Request.QueryString["mobile"] + ":" + ctx.Request.QueryString["content"];
            byte[] b = System.Text.Encoding.UTF8.GetBytes("stat=100");
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        });
        TestDb.Scalar(db, "insert into essystem.ES_SMSModem(ModemName,IfUse,SmsSenderType,SendSmsToUrl,SuccessFlag,EncodeUrl,TimeSpace,MaxNum)"
            + $" values ('1',1,1,'http://127.0.0.1:{port}/mt/?mobile={{mobile}}&content={{content}}','stat=100',1,0,0)");
        TestDb.Scalar(db, "insert into essystem.ES_SmQSend(SmId,MobilePhone,SmText,State,ErrCount,Pri,AppId,UserId) values (5,'13800000000','会议 3点',1,0,0,1,1)");

        var svr = new RenteRelSvr();
        Assert.True(svr.Init(), svr.ErrDesc);
        Assert.True(svr.SendSms());

        Assert.Equal("13800000000:会议 3点", got);
        Assert.Equal(0L, TestDb.Scalar(db, "select count(*) from essystem.ES_SmQSend"));
        Assert.Equal((int)CESEnum_SmState.smSucc, TestDb.Scalar(db, "select State from essystem.ES_SmQSend_bak where SmId=5"));
    }
}
