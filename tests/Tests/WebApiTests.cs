extern alias EsWeb;
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The web API's interfaces for other systems (006): the SOAP user service and the WebSocket push.</summary>
public class WebApiTests : IClassFixture<WebApp>
{
    readonly WebApp _app;

    public WebApiTests(WebApp app) { _app = app; }

    /// <summary>MCP sign-in (authorization code with PKCE) from a logged-in web session, then the template list with the token.</summary>
    [Fact]
    public async Task TheMcpTokenFlowThenTheTemplateList()
    {
        var c = _app.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        c.DefaultRequestHeaders.Add("estoken", await c.GetStringAsync("/test/login"));
        string verifier = "v" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        string challenge = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var r = await c.GetAsync("/authorize?response_type=code&client_id=c1&redirect_uri=http://127.0.0.1/cb&code_challenge_method=S256&code_challenge=" + challenge);
        string code = System.Web.HttpUtility.ParseQueryString(r.Headers.Location.Query)["code"];
        Assert.False(string.IsNullOrEmpty(code), r.Headers.Location.ToString());
        var t = await c.PostAsync("/token", new FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string>
            { ["grant_type"] = "authorization_code", ["code"] = code, ["code_verifier"] = verifier, ["client_id"] = "c1" }));
        string token = (string)JObject.Parse(await t.Content.ReadAsStringAsync())["access_token"];

        TestDb.Scalar("es_web", "insert into esapp1.ES_Tmp (RtId, RtName, ObjId, RtNo) values ('rtMcp', 'McpOrders', 901, 'M1')");
        TestDb.Scalar("es_web", "insert into esapp1.ES_Acl (ObjId, UserId, C, R) values (901, 1, 1, 1)");
        var mcp = _app.CreateClient();
        mcp.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
        var list = JObject.Parse(await (await mcp.PostAsync("/api/mcp/GetTmpList", new StringContent("{}", Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync());
        Assert.True(0 == (int)list["errcode"], list.ToString());
        Assert.Equal("McpOrders", (string)list["data"][0]["name"]);
    }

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
