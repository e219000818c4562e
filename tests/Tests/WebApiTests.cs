extern alias EsWeb;
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>The web API's interfaces for other systems (006): the SOAP user service and the WebSocket push.</summary>
public class WebApiTests : IClassFixture<WebApp>
{
    readonly WebApp _app;

    public WebApiTests(WebApp app) { _app = app; }

    /// <summary>/UserManage.asmx AddUser with the header user of WebServiceConfig.config adds the user to the application's database.</summary>
    [Fact]
    public async Task ASoapCallAddsAUser()
    {
        string json = "{\"esbInfo\":{\"instId\":\"i1\"},\"requestInfo\":{\"UserLogin\":\"soapuser\",\"UserName\":\"Soap User\"}}";
        string soap = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Header><header xmlns=\"http://www.dormero.com/\">" +
            "<User>wsuser</User><Password>wspass</Password></header></s:Header><s:Body><AddUser xmlns=\"http://www.dormero.com/\"><json>" +
            System.Security.SecurityElement.Escape(json) + "</json></AddUser></s:Body></s:Envelope>";
        var c = _app.CreateClient();
        var req = new HttpRequestMessage(HttpMethod.Post, "/UserManage.asmx") { Content = new StringContent(soap, Encoding.UTF8, "text/xml") };
        req.Headers.Add("SOAPAction", "http://www.dormero.com/AddUser");
        var r = await c.SendAsync(req);
        string body = await r.Content.ReadAsStringAsync();
        Assert.Contains("&quot;returnStatus&quot;:&quot;S&quot;", body.Replace("\"", "&quot;"));
        Assert.Equal("Soap User", TestDb.Scalar("es_web", "select UserName from esapp1.ES_User where UserLogin = 'soapuser'"));
    }

    /// <summary>A page that listens on the push server ("0|session id") hears of its session's logout.</summary>
    [Fact]
    public async Task AWebSocketClientReceivesThePushedMessage()
    {
        var c = await _app.LoggedIn();
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri("ws://127.0.0.1:" + System.Xml.Linq.XDocument.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "appsettings.cfg")).Root.Element("AppSettings").Element("WebSocketPort").Value), CancellationToken.None);
        await ws.SendAsync(Encoding.UTF8.GetBytes("0|es_web"), WebSocketMessageType.Text, true, CancellationToken.None);
        await Task.Delay(300);
        await c.GetAsync("/api/User/Logout");
        var buf = new byte[1024];
        var got = await ws.ReceiveAsync(buf, new CancellationTokenSource(5000).Token);
        Assert.Equal("{\"eSop\":" + (int)EsWeb::MesopType.msgInMes + "}", Encoding.UTF8.GetString(buf, 0, got.Count));
    }
}
