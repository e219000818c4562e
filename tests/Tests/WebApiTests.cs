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
[Collection("Web")]
public class WebApiTests
{
    readonly WebApp _app;

    public WebApiTests(WebApp app) { _app = app; }

    static string Md5(string s) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>The open REST API: a token for the app key, then with signed requests a new case (refused by the template permit), a saved case updated, read back through
    /// a query the designer saved (api/Module/SaveQry) and deleted; a user added and deleted; a bad signature is refused.
    /// The case's data is also read through /DataQuery.asmx.</summary>
    [Fact]
    public async Task GetTokenThenNewCaseWithASignedRequest()
    {
        var st = _app.St;
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt);
        // The fields sit in the form's cells A2 and B2, as the designer places them.
        TestDb.Scalar("es_web", $"update esapp1.ES_Rtts set SheetId = 1 where RtId = '{tmp.RtId}'; update esapp1.ES_Rtfs f set SheetId = 1, Rf = 2, Rt = 2, Cf = n.k, Ct = n.k " +
            $"from (select RtfId, row_number() over (order by RtfId) k from esapp1.ES_Rtfs where RtId = '{tmp.RtId}') n where f.RtfId = n.RtfId");
        var tmpRepo = new cTmpRepo();
        tmpRepo.Connect(st);
        Assert.True(tmpRepo.SaveCss(tmp.RtId, "<WebContent ver=\"1.1\"><bk><sh i=\"1\" n=\"Orders\" rn=\"2\" cn=\"2\"><att><standard height=\"15\" width=\"80\"/></att></sh></bk><cs><cssh i=\"1\"/></cs><css/><sts/></WebContent>"), tmpRepo.ErrDescription);
        TestDb.Scalar("es_web", $"insert into esapp1.ES_Acl (ObjId, UserId, R, C, U, D) values ({tmp.ObjId}, 1, 1, 1, 1, 1)");
        string t = "tbls[t" + rtt.DtId + "].Flds[0].";
        var qry = await WebApp.Post(await _app.LoggedIn(), "/api/Module/SaveQry", ("name", "OrderList"), ("no", "Q1"), ("parent", "0"), ("ds.DtId", rtt.DtId.ToString()),
            ("ds.DtName", "Orders"), (t + "FldId", rtt.Fields[0].BaseFldId.ToString()), (t + "FldName", "Item"), (t + "BaseType", ((int)CESEnum_BaseType.esBaseTypeString).ToString()));
        Assert.True(0 == (int)qry["ret"], qry.ToString());
        var qryObjId = TestDb.Scalar("es_web", "select ObjId from esapp1.ES_StdQry where StdId = " + qry["data"]["id"]);
        TestDb.Scalar("es_web", $"insert into esapp1.ES_WebApiSetting (Id, KeyName, Enable, AppKey, AppSecret, AllowObjIds, Names) values (1, 'k', 1, 'ak1', 'sec1', '{tmp.ObjId},{qryObjId}', 'NewCase,UpdateCase,GetQryData,GetReportData,DeleteCase,AddUser,DeleteUser')");
        var c = _app.CreateClient();
        string ts = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
        var tok = JObject.Parse(await c.GetStringAsync($"/api/GetToken?AppKey=ak1&Timestamp={ts}&Sign={Md5("ak1" + ts + "sec1")}"));
        string token = (string)tok["access_token"];
        Assert.True(!string.IsNullOrEmpty(token), tok.ToString());

        async Task<JObject> Call(string action, string json, string sign)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/api/" + action) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            req.Headers.Add("AppKey", "ak1");
            req.Headers.Add("ESServer_access_token", token);
            req.Headers.Add("Timestamp", ts);
            req.Headers.Add("Sign", sign);
            return JObject.Parse(await (await c.SendAsync(req)).Content.ReadAsStringAsync());
        }
        string sign = Md5("ak1" + "sec1" + token + ts); // values ordered by name: AppKey, AppSecret, ESServer_access_token, Timestamp
        // NewCase opens the template's page, which the template permit guards for every client but one; its stand-in grants
        // no permit, so the new case is refused, and the test goes on behind the check with a case the engine saved.
        var made = await Call("NewCase", "{\"rtName\":\"Orders\",\"filler\":\"Admin\",\"records\":[{\"dts\":[{\"dtName\":\"Orders\",\"datas\":[{\"flds\":[{\"fldName\":\"Item\",\"value\":\"Pen\"},{\"fldName\":\"Qty\",\"value\":\"3\"}]}]}]}]}", sign);
        Assert.True(((string)made["errmsg"]).Contains("CaseNew"), made.ToString());
        var rcId = CaseEngineTests.SaveCase(st, tmp, rtt, "rest1", "Pen", 3);
        var esm = new cESM(); // the form closed: the case checked in, as the client does
        esm.Connect(st, "", "rest1");
        Assert.True(esm.CheckIn(rcId, ""), esm.ErrDescription);
        var upd = await Call("UpdateCase", "{\"rtName\":\"Orders\",\"records\":[{\"rcId\":\"" + rcId + "\",\"dts\":[{\"dtName\":\"Orders\",\"datas\":[{\"flds\":[{\"fldName\":\"Item\",\"value\":\"Ink\"}]}]}]}]}", sign);
        Assert.True(0 == (int)upd["errcode"], upd.ToString());
        // The row marker rn is no field of the table, but the update takes it.
        upd = await Call("UpdateCase", "{\"rtName\":\"Orders\",\"records\":[{\"rcId\":\"" + rcId + "\",\"dts\":[{\"dtName\":\"Orders\",\"datas\":[{\"flds\":[{\"fldName\":\"rn\",\"value\":\"1\"},{\"fldName\":\"Item\",\"value\":\"Ink\"}]}]}]}]}", sign);
        Assert.True(0 == (int)upd["errcode"], upd.ToString());
        var rows = await Call("GetQryData", "{\"qryName\":\"OrderList\",\"pageNo\":1}", sign);
        Assert.True(0 == (int)rows["errcode"], rows.ToString());
        Assert.Equal("Ink", (string)Assert.Single(rows["records"])["dts"][0]["datas"][0]["flds"][0]["value"]);
        // With a second case a page of one row comes with the paging SQL's row-number column, which no record shows, here or through MCP.
        CaseEngineTests.SaveCase(st, tmp, rtt, "rest2", "Cap", 1);
        TestDb.Scalar("es_web", $"insert into esapp1.ES_Acl (ObjId, UserId, R) values ({qryObjId}, 1, 1)");
        var mcp = _app.CreateClient();
        mcp.DefaultRequestHeaders.Add("Authorization", "Bearer " + (string)JObject.Parse(await (await mcp.PostAsync("/api/mcp/LoginBySes", new StringContent("{\"ses\":\"ESApp1:es_web:" +
            DBHelper.SM3((string)TestDb.Scalar("es_web", "select AuthToken from essystem.ES_SesLog where SesId = 'es_web'")) + "\"}", Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync())["access_token"]);
        foreach (var (action, json) in new[] { ("GetQryData", "{\"qryName\":\"OrderList\",\"pageNo\":2,\"pageSize\":1}"), ("GetReportData", "{\"rtName\":\"Orders\",\"pageNo\":1,\"pageSize\":1}") })
            foreach (var paged in new[] { await Call(action, json, sign), JObject.Parse(await (await mcp.PostAsync("/api/mcp/" + action, new StringContent(json, Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync()) })
                Assert.True(string.Equals("Item", (string)paged.SelectToken("records[0].dts[0].datas[0].flds[0].fldName"), StringComparison.OrdinalIgnoreCase), paged.ToString());
        var soap = new HttpRequestMessage(HttpMethod.Post, "/DataQuery.asmx") { Content = new StringContent("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Header><header xmlns=\"http://www.dormero.com/\">" +
            $"<User>wsuser</User><Password>wspass</Password></header></s:Header><s:Body><GetReportData xmlns=\"http://www.dormero.com/\"><db>ESApp1</db><rcId>{rcId}</rcId></GetReportData></s:Body></s:Envelope>", Encoding.UTF8, "text/xml") };
        soap.Headers.Add("SOAPAction", "http://www.dormero.com/GetReportData");
        string soapData = await (await c.SendAsync(soap)).Content.ReadAsStringAsync();
        Assert.True(soapData.Contains("<item>Ink</item>"), soapData);
        var gone = await Call("DeleteCase", "{\"rtName\":\"Orders\",\"cond\":[{\"dtName\":\"Orders\",\"fldName\":\"Item\",\"value\":\"Ink\"}]}", sign);
        Assert.True(0 == (int)gone["errcode"], gone.ToString());
        Assert.Equal(0L, TestDb.Scalar("es_web", $"select count(*) from esapp1.ES_RepCase where RcId = '{rcId}'"));
        Assert.Equal(0, (int)(await Call("AddUser", "{\"userLogin\":\"apiu\",\"userName\":\"Api User\"}", sign))["errcode"]);
        var del = await Call("DeleteUser", "{\"userLogin\":\"apiu\"}", sign);
        Assert.True(0 == (int)del["errcode"], del.ToString());

        Assert.Equal(103, (int)(await Call("NewCase", "{}", Md5("x")))["errcode"]);
    }

    /// <summary>MCP sign-in (authorization code with PKCE): a user not signed in is sent to the login page with the request to
    /// come back to, and after the web login that request gives the code; then the template list and a template's data with the token.</summary>
    [Fact]
    public async Task TheMcpTokenFlowThenTheTemplateList()
    {
        var c = _app.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        string verifier = "v" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        string challenge = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        string login = (await c.GetAsync("/authorize?response_type=code&client_id=c1&redirect_uri=http://127.0.0.1/cb&code_challenge_method=S256&code_challenge=" + challenge)).Headers.Location.OriginalString;
        string back = System.Web.HttpUtility.ParseQueryString(login.Substring(login.IndexOf('?')))["redirect"];
        c.DefaultRequestHeaders.Add("estoken", await c.GetStringAsync("/test/login"));
        var r = await c.GetAsync(back);
        string code = System.Web.HttpUtility.ParseQueryString(r.Headers.Location.Query)["code"];
        Assert.False(string.IsNullOrEmpty(code), r.Headers.Location.ToString());
        var t = await c.PostAsync("/token", new FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string>
            { ["grant_type"] = "authorization_code", ["code"] = code, ["code_verifier"] = verifier, ["client_id"] = "c1" }));
        string token = (string)JObject.Parse(await t.Content.ReadAsStringAsync())["access_token"];

        TestDb.Scalar("es_web", "insert into esapp1.ES_Tmp (RtId, RtName, ObjId, RtNo) values ('rtMcp', 'McpOrders', 901, 'M1')");
        TestDb.Scalar("es_web", "insert into esapp1.ES_BO (ObjId, ObjName, ObjType) values (901, 'McpOrders', 1)");
        TestDb.Scalar("es_web", "insert into esapp1.ES_Acl (ObjId, UserId, C, R) values (901, 1, 1, 1)");
        var mcp = _app.CreateClient();
        mcp.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
        var list = JObject.Parse(await (await mcp.PostAsync("/api/mcp/GetTmpList", new StringContent("{\"keyword\":\"Mcp\"}", Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync());
        Assert.True(0 == (int)list["errcode"], list.ToString());
        Assert.Equal("McpOrders", (string)list["data"][0]["name"]);
        // The user's right on the template passes (202 otherwise); the template has no tables (206).
        var data = JObject.Parse(await (await mcp.PostAsync("/api/mcp/GetReportData", new StringContent("{\"rtName\":\"McpOrders\"}", Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync());
        Assert.True(206 == (int)data["errcode"], data.ToString());
    }

    /// <summary>MCP sign-in by a web session (api/mcp/LoginBySes, "db:session id:SM3 of the session's token"): the token it
    /// gives is for the session's database and user, and lists the templates.</summary>
    [Fact]
    public async Task AnMcpTokenFromAWebSessionListsTheTemplates()
    {
        await _app.LoggedIn();
        string token = (string)TestDb.Scalar("es_web", "select AuthToken from essystem.ES_SesLog where SesId = 'es_web'");
        var signed = JObject.Parse(await (await _app.CreateClient().PostAsync("/api/mcp/LoginBySes",
            new StringContent("{\"ses\":\"ESApp1:es_web:" + DBHelper.SM3(token) + "\"}", Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync());
        Assert.True(0 == (int)signed["errcode"], signed.ToString());
        var mcp = _app.CreateClient();
        mcp.DefaultRequestHeaders.Add("Authorization", "Bearer " + (string)signed["access_token"]);
        var list = JObject.Parse(await (await mcp.PostAsync("/api/mcp/GetTmpList", new StringContent("{}", Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync());
        Assert.True(0 == (int)list["errcode"], list.ToString());
    }

    /// <summary>The mobile apps' interface answers with an HttpResponseMessage (Web API style): the client reads its text.</summary>
    [Fact]
    public async Task AMobileInterfaceReplyIsItsText()
    {
        var r = await _app.CreateClient().GetAsync("/api/MbOpenInterface/ValidUrl");
        Assert.Equal("ok", await r.Content.ReadAsStringAsync());
    }

    /// <summary>/UserManage.asmx AddUser with the header user of WebServiceConfig.config adds the user to the application's database; DisableUser finds them by login and stops them.</summary>
    [Fact]
    public async Task ASoapCallAddsAUser()
    {
        var c = _app.CreateClient();
        await Soap(c, "AddUser", "soapuser", "Soap User");
        Assert.Equal("Soap User", TestDb.Scalar("es_web", "select UserName from esapp1.ES_User where UserLogin = 'soapuser'"));
        await Soap(c, "DisableUser", "soapuser", "Soap User");
        Assert.Equal(1, TestDb.Scalar("es_web", "select AccState from esapp1.ES_User where UserLogin = 'soapuser'"));
    }

    /// <summary>A /DataQuery.asmx call without a SOAP header reaches the service, which answers it with the credentials error.</summary>
    [Fact]
    public async Task ASoapCallWithoutAHeaderIsAnswered()
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "/DataQuery.asmx") { Content = new StringContent("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
            "<GetReportData xmlns=\"http://www.dormero.com/\"><db>ESApp1</db><rcId>none</rcId></GetReportData></s:Body></s:Envelope>", Encoding.UTF8, "text/xml") };
        req.Headers.Add("SOAPAction", "http://www.dormero.com/GetReportData");
        var r = await _app.CreateClient().SendAsync(req);
        string body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode && body.Contains("errMsg"), r.StatusCode + " " + body);
    }

    /// <summary>A /UserManage.asmx call op for user login with the header user of WebServiceConfig.config, which must answer S.</summary>
    internal static async Task Soap(HttpClient c, string op, string login, string name)
    {
        string json = "{\"esbInfo\":{\"instId\":\"i1\"},\"requestInfo\":{\"UserLogin\":\"" + login + "\",\"UserName\":\"" + name + "\"}}";
        string soap = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Header><header xmlns=\"http://www.dormero.com/\">" +
            "<User>wsuser</User><Password>wspass</Password></header></s:Header><s:Body><" + op + " xmlns=\"http://www.dormero.com/\"><json>" +
            System.Security.SecurityElement.Escape(json) + "</json></" + op + "></s:Body></s:Envelope>";
        var req = new HttpRequestMessage(HttpMethod.Post, "/UserManage.asmx") { Content = new StringContent(soap, Encoding.UTF8, "text/xml") };
        req.Headers.Add("SOAPAction", "http://www.dormero.com/" + op);
        string body = await (await c.SendAsync(req)).Content.ReadAsStringAsync();
        Assert.True(body.Replace("\"", "&quot;").Contains("&quot;returnStatus&quot;:&quot;S&quot;"), body);
    }

    /// <summary>A page that listens on the push server ("0|session id") hears of its session's logout.</summary>
    [Fact]
    public async Task AWebSocketClientReceivesThePushedMessage()
    {
        var c = await _app.LoggedIn();
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri("ws://127.0.0.1:" + (System.Xml.Linq.XDocument.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "appsettings.cfg")).Root.Element("AppSettings").Element("WebSocketPort")?.Value ?? "5224")), CancellationToken.None);
        await ws.SendAsync(Encoding.UTF8.GetBytes("0|es_web"), WebSocketMessageType.Text, true, CancellationToken.None);
        await Task.Delay(300);
        await c.GetAsync("/api/User/Logout");
        var buf = new byte[1024];
        var got = await ws.ReceiveAsync(buf, new CancellationTokenSource(5000).Token);
        Assert.Equal("{\"eSop\":" + (int)EsWeb::MesopType.msgInMes + "}", Encoding.UTF8.GetString(buf, 0, got.Count));
    }
}
