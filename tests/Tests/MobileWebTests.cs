extern alias EsWeb;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ESBaseComm;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The mobile web routes: the work items of a flow, the desk's functions and the apps of an application.</summary>
[Collection("Web")]
public class MobileWebTests
{
    readonly WebApp _app;
    public MobileWebTests(WebApp app) { _app = app; }

    static JToken Ok(JObject r)
    {
        Assert.True(0 == (int)r["ret"], r.ToString());
        return r["data"];
    }

    CLDBCommon.CESTypeConnState AsAdmin() { var st = _app.St; st.loginInfo.userId = 1; st.loginInfo.userName = "Admin"; return st; }

    /// <summary>A case saved at its first step by the Admin and at "Check" on him: "Fill" is his done (DoneSummary, DoneList titled
    /// by the template), "Check" his to-do (TodoList, with the step's batch flag), its form to fill at the step (DoWis) the field the
    /// step lets him edit, and once checked out it is in his hand (DoingSummary).</summary>
    [Fact]
    public async Task ACaseAtItsSecondStepIsTheUsersDoneToDoAndInHand()
    {
        var c = await _app.LoggedIn();
        var st = AsAdmin();
        string rcId = CaseEngineTests.SaveFirstStep(st, out cWfTask check, out string fillWi, name: "MbWork", more: wf =>
        {
            wf.Tasks.Item("Check").CanBatchDealWi = true;
            wf.Tasks.Item("Check").Flds.Add(new CESType_wftFld { DtName = "MbWork", RtfName = "Item", Editable = true });
        });
        var done = Ok(await WebApp.Post(c, "/api/Mb/DoneSummary")).Single(d => (string)d["rtName"] == "MbWork");
        Assert.Equal(("Fill", 1), ((string)done["taskName"], (int)done["num"]));
        var doneList = Ok(await WebApp.Post(c, "/api/Mb/DoneList", ("taskId", (string)done["taskId"])));
        Assert.Equal(("MbWork-Fill", fillWi), ((string)doneList["title"], (string)doneList["wis"].Single()["wiId"]));

        var todo = Ok(await WebApp.Post(c, "/api/Mb/TodoList", ("taskId", check.TId.ToString())));
        Assert.Equal(("MbWork-Check", true), ((string)todo["title"], (bool)todo["batch"]));
        string wiId = (string)todo["wis"].Single()["wiId"];
        var form = Ok(await WebApp.Post(c, "/api/Mb/DoWis", ("rtId", check.RtId), ("taskId", check.TId.ToString()), ("wiIds", wiId), ("rcIds", rcId)));
        Assert.Equal("Item", (string)form["tabJsn"].Single()["fldAlias"]);

        Ok(await WebApp.Post(c, "/api/Wi/CheckOut", ("wis[0].RcId", rcId), ("wis[0].WiId", wiId)));
        var doing = Ok(await WebApp.Post(c, "/api/Mb/DoingSummary")).Single(d => (string)d["rtName"] == "MbWork");
        Assert.Equal("Check", (string)doing["taskName"]);
    }

    /// <summary>A template the Admin has rights on, with its mobile function (MbForm/GetInventoryStyle makes it): a new case of it on
    /// the mobile (recorded as MbForm/NewForm records it; the form itself stays behind the licence check) makes it his recent function
    /// (GetRecent, GetDesk's recent part), and a case of it that does not open leaves him the function (ShowForm: not print only).</summary>
    [Fact]
    public async Task ATemplateFilledOnTheMobileIsTheUsersRecentFunction()
    {
        var c = await _app.LoggedIn();
        var st = AsAdmin();
        var tmp = CaseEngineTests.NewTmp(st, out _, name: "MbRecent");
        TestDb.Scalar("es_web", $"insert into esapp1.ES_Acl (ObjId, UserId, R, C, U, D) values ({tmp.ObjId}, 1, 1, 1, 1, 1)");
        Ok(await WebApp.Post(c, "/api/MbForm/GetInventoryStyle", ("rtId", tmp.RtId)));
        var esm = new cESM();
        esm.Connect(st);
        Assert.True(esm.SaveURecent(1, Enum_URecType.Case, tmp.RtId), esm.ErrDescription); // as MbForm/NewForm's new case (EsFuncBook.MakeFuncBook) does
        Assert.Equal(tmp.RtId, (string)Ok(await WebApp.Post(c, "/api/Mb/GetRecent")).First()["rtId"]);
        Assert.Equal(tmp.RtId, (string)Ok(await WebApp.Post(c, "/api/Mb/GetDesk"))["recent"].First()["rtId"]);
        var shown = await WebApp.Post(c, "/api/MbForm/ShowForm", ("rtId", tmp.RtId), ("rcId", "none"));
        Assert.False((bool)shown["data"]["prtOnly"], shown.ToString());
    }

    /// <summary>An application's WeChat official account (MbSys/SaveMpApp, read back by GetMpApp) and work app (SaveWxApp) go to the
    /// application's database: the account's Db, the work app's login page (Mb/Login from its agent).</summary>
    [Fact]
    public async Task AnApplicationsWeChatAppsGoToItsDatabase()
    {
        var c = await _app.LoggedIn();
        var mp = Ok(await WebApp.Post(c, "/api/MbSys/SaveMpApp", ("id", "0"), ("mpType", "1"), ("name", "Orders"), ("wxAccount", "gh_mb1"), ("wxAppId", "wx_mb1"),
            ("wxAppSecret", "s"), ("token", "t"), ("encodingAESKey", "k"), ("url", "http://127.0.0.1/MpWxlink/gh_mb1")));
        Assert.Equal("ESApp1", (string)Ok(await WebApp.Post(c, "/api/MbSys/GetMpApp", ("id", (string)mp["id"])))["db"]);
        var shown = Ok(await WebApp.Post(c, "/api/MbSys/GetWxApp")); // the page's web address settings, saved back as shown
        Ok(await WebApp.Post(c, "/api/MbSys/SaveWxApp", ("corpId", "corp1"), ("agentId", "1000002"), ("secret", "s"), ("domain", (string)shown["webUrl"]),
            ("ip", (string)shown["ip"]), ("url", "http://127.0.0.1/WxLink/"), ("scanLogin", "false")));
        var login = await c.GetAsync("/api/Mb/Login?agentId=1000002&fromOtherApp=1");
        Assert.Contains("db=ESApp1&", login.RequestMessage.RequestUri.Query);
    }

    /// <summary>Another application's official account (MbSys/GetMpApp, SaveMpApp by its id) is neither shown nor changed.</summary>
    [Fact]
    public async Task AnotherApplicationsWeChatAccountIsNeitherShownNorChanged()
    {
        string id = (string)Ok(await WebApp.Post(await _app.LoggedIn(), "/api/MbSys/SaveMpApp", ("id", "0"), ("mpType", "1"), ("name", "Depot"), ("wxAccount", "gh_mb2"),
            ("wxAppId", "wx_mb2"), ("wxAppSecret", "sec-2"), ("token", "t"), ("encodingAESKey", "k"), ("url", "http://127.0.0.1/MpWxlink/gh_mb2")))["id"];
        var c = await _app.LoggedIn();
        var online = EsWeb::EsWeb.Utility.CacheHelper.WebCache.Get<Dictionary<string, string>>("_online_");
        var ses = (Dictionary<string, object>)Microsoft.Extensions.Caching.Memory.CacheExtensions.Get(EsWeb::EsWeb.Utility.CacheHelper.WebCache.InnerMemoryCache, online.Last(o => o.Value == _app.St.loginInfo.sesId).Key);
        ((EsWeb::EsWeb.Models.ConnInfo)ses["thisConn"]).m_stateForBradeTix.loginInfo.appId = 2; // c: a session of application 2
        Assert.DoesNotContain("sec-2", (await WebApp.Post(c, "/api/MbSys/GetMpApp", ("id", id))).ToString());
        Ok(await WebApp.Post(c, "/api/MbSys/SaveMpApp", ("id", id), ("mpType", "1"), ("name", "Depot"), ("wxAccount", "gh_mb2"), ("wxAppId", "wx_mb2"),
            ("wxAppSecret", "x"), ("token", "t"), ("encodingAESKey", "k"), ("url", "http://127.0.0.1/MpWxlink/gh_mb2")));
        Assert.Equal("sec-2", TestDb.Scalar("es_web", $"select WxAppSecret from essystem.ES_WxMp where Id = {id}"));
    }

    /// <summary>A form route posted by c, the session last logged in, behind the template permit, which the permit's stand-in grants
    /// no one: the session applies as the one client GetCss exempts for this request only.</summary>
    async Task<JToken> Permitted(System.Net.Http.HttpClient c, string url, params (string, string)[] form)
    {
        var online = EsWeb::EsWeb.Utility.CacheHelper.WebCache.Get<Dictionary<string, string>>("_online_");
        var ses = (Dictionary<string, object>)Microsoft.Extensions.Caching.Memory.CacheExtensions.Get(EsWeb::EsWeb.Utility.CacheHelper.WebCache.InnerMemoryCache, online.Last(o => o.Value == _app.St.loginInfo.sesId).Key);
        var conn = (EsWeb::EsWeb.Models.ConnInfo)ses["thisConn"];
        conn.m_stateForBradeTix.loginInfo.appNo = (int)CESEnum_AppNo.SylkBrowser;
        try { return Ok(await WebApp.Post(c, url, form)); }
        finally { conn.m_stateForBradeTix.loginInfo.appNo = (int)CESEnum_AppNo.Web; }
    }

    /// <summary>Two cases filled on the mobile (MbForm; a template with a main table and a table by rows, its mobile function from
    /// GetInventoryStyle) behind the template permit, which the permit's stand-in grants no one: the session applies as the one
    /// client GetCss exempts for the opens (NewForm, ShowForm) only. Each new case gets its main fields (FldChanged, and the others
    /// posted with SaveForm) and two rows (AcceptDetEntry, the second after AddEmptyRow), is saved as entered and listed
    /// (GetInventory); ShowForm gives its values and rows, a field changed, a row added and a row removed there (RemoveRow) are saved,
    /// a read-only open shows them and does not save, and a case deleted (DeleteForm) leaves the list.</summary>
    [Fact]
    public async Task CasesFilledOnTheMobileAreSavedListedAndOpened()
    {
        var c = await _app.LoggedIn();
        var st = AsAdmin();
        var more = new WebCaseMoreTests(_app);
        var tmp = more.Tmp("MbCrops", out ESRtTable rtt, out string css, new ESCore.ESRtField { Name = "Grower", RealName = "Grower", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50, NotNull = true },
            new ESCore.ESRtField { Name = "Picked", RealName = "Picked", BaseType = CESEnum_BaseType.esBaseTypeDate });
        var det = more.Rows(tmp);
        var tmpRepo = new cTmpRepo();
        tmpRepo.Connect(st);
        Assert.True(tmpRepo.SaveCss(tmp.RtId, css.Replace("rn=\"2\"", "rn=\"6\"").Replace("<sts/>", "<sts/><charts/>")), tmpRepo.ErrDescription); // the sheet down to the rows, as the designer saves it
        Ok(await WebApp.Post(c, "/api/MbForm/GetInventoryStyle", ("rtId", tmp.RtId)));
        string F(int i) => rtt.Fields[i].Id.ToString();
        string D(int i) => det.Fields[i].Id.ToString();
        async Task<string> Filled(string item, string qty, string grower, params (string goods, string crates, string weight)[] rows)
        {
            var form = await Permitted(c, "/api/MbForm/NewForm", ("rtId", tmp.RtId));
            string kk = (string)form["pages"][0]["formKey"];
            Ok(await WebApp.Post(c, "/api/MbForm/FldChanged", ("kk", kk), ("rtfId", F(0)), ("rowIndex", "0"), ("v", item)));
            for (int i = 0; i < rows.Length; i++)
            {
                if (i > 0) Ok(await WebApp.Post(c, "/api/MbForm/AddEmptyRow", ("kk", kk), ("rttId", det.Id.ToString())));
                var row = Ok(await WebApp.Post(c, "/api/MbForm/AcceptDetEntry", ("kk", kk), ("rttId", det.Id.ToString()), ("rowIndex", i.ToString()),
                    ("F" + D(0), rows[i].goods), ("F" + D(1), rows[i].crates), ("F" + D(2), rows[i].weight)));
                Assert.Equal($"{rows[i].goods},{rows[i].crates},{rows[i].weight}", (string)row["desc"]);
            }
            var saved = Ok(await WebApp.Post(c, "/api/MbForm/SaveForm", ("kk", kk), ("F" + F(1), qty), ("F" + F(2), grower), ("F" + F(3), "2024-09-14")));
            Assert.Equal("保存成功！", (string)saved["okDesc"]);
            Ok(await WebApp.Post(c, "/api/MbForm/CloseForm", ("lastKK", kk)));
            return (string)form["rcId"];
        }
        string pear = await Filled("Pear", "12", "Ina Berg", ("Kordia", "3", "11"), ("Conference", "2", "9"));
        string plum = await Filled("Plum", "7", "Ola Dahl", ("Opal", "1", "4"), ("Victoria", "5", "20"));
        Assert.Equal("Pear 12 Ina Berg 2024-09-14,Plum 7 Ola Dahl 2024-09-14", TestDb.Scalar("es_web",
            "select string_agg(item || ' ' || qty::float || ' ' || grower || ' ' || to_char(picked, 'YYYY-MM-DD'), ',' order by item) from esapp1.mbcrops"));
        Assert.Equal(("Kordia|3|11,Conference|2|9", "Opal|1|4,Victoria|5|20"), (await WebCaseMoreTests.Detail(c, tmp, pear, det), await WebCaseMoreTests.Detail(c, tmp, plum, det)));
        async Task<string> Listed() => string.Join(",", Ok(await WebApp.Post(c, "/api/MbForm/GetInventory", ("rtId", tmp.RtId), ("pageId", "1"), ("pageSize", "10")))["table"]
            .Select(r => (string)r["rc"] + " " + r["f" + F(0)]).OrderBy(r => r));
        Assert.Equal($"{pear} Pear,{plum} Plum", await Listed());

        async Task<(string kk, string values)> Shown(string op)
        {
            var form = await Permitted(c, "/api/MbForm/ShowForm", ("rtId", tmp.RtId), ("rcId", pear), ("op", op), ("u", "1"));
            var ranges = form["pages"][0]["ranges"]; // the main fields, then the rows
            return ((string)form["pages"][0]["formKey"], string.Join(",", ranges[1]["items"].Prepend(ranges[0]["items"]).Select(r => string.Join("|", r.Select(i => (string)i["v"])))));
        }
        var (opened, values) = await Shown("1");
        Assert.Equal("Pear|12|Ina Berg|2024-09-14 00:00:00,Kordia|3|11,Conference|2|9", values);
        Ok(await WebApp.Post(c, "/api/MbForm/FldChanged", ("kk", opened), ("rtfId", F(1)), ("rowIndex", "0"), ("v", "15")));
        Ok(await WebApp.Post(c, "/api/MbForm/AddEmptyRow", ("kk", opened), ("rttId", det.Id.ToString())));
        Ok(await WebApp.Post(c, "/api/MbForm/AcceptDetEntry", ("kk", opened), ("rttId", det.Id.ToString()), ("rowIndex", "2"), ("F" + D(0), "Bosc"), ("F" + D(1), "4"), ("F" + D(2), "13")));
        Ok(await WebApp.Post(c, "/api/MbForm/RemoveRow", ("kk", opened), ("rttId", det.Id.ToString()), ("i", "0")));
        Ok(await WebApp.Post(c, "/api/MbForm/SaveForm", ("kk", opened)));
        Ok(await WebApp.Post(c, "/api/MbForm/CloseForm", ("lastKK", opened)));
        var (looked, shown) = await Shown("0");
        Assert.Equal("Pear|15|Ina Berg|2024-09-14 00:00:00,Conference|2|9,Bosc|4|13", shown);
        Assert.Equal("Conference|2|9,Bosc|4|13", await WebCaseMoreTests.Detail(c, tmp, pear, det));
        var refused = await WebApp.Post(c, "/api/MbForm/SaveForm", ("kk", looked), ("F" + F(1), "99"));
        Assert.True(0 != (int)refused["ret"], refused.ToString());
        Assert.Equal("15", "" + TestDb.Scalar("es_web", $"select qty::float from esapp1.mbcrops where ExcelServerRcId = '{pear}'"));
        Ok(await WebApp.Post(c, "/api/MbForm/DeleteForm", ("rtId", tmp.RtId), ("rcId", plum)));
        Assert.Equal($"{pear} Pear", await Listed());
    }

    /// <summary>A picture and a file put into the fields of a new mobile case (MbForm/UploadFile of gate.png into Gate,
    /// route.txt into Route, behind the template permit as the others) are saved with it: each field holds the number of its
    /// stored file (ES_CasePic, ES_CaseLink, the file's bytes kept under its name), and the case opened (ShowForm) shows them,
    /// the picture served byte for byte (File/GetPic), the file too (MbForm/DownloadLinkFile).</summary>
    [Fact]
    public async Task APictureAndAFileOfAMobileCaseAreSavedAndOpened()
    {
        var c = await _app.LoggedIn();
        var st = AsAdmin();
        var tmp = new WebCaseMoreTests(_app).Tmp("VineGate70", out ESRtTable rtt, out _, new ESCore.ESRtField { Name = "Gate", RealName = "Gate", BaseType = CESEnum_BaseType.esBaseTypePic, L = 100 },
            new ESCore.ESRtField { Name = "Route", RealName = "Route", BaseType = CESEnum_BaseType.esBaseTypeLink, L = 100 });
        Ok(await WebApp.Post(c, "/api/MbForm/GetInventoryStyle", ("rtId", tmp.RtId)));
        var form = await Permitted(c, "/api/MbForm/NewForm", ("rtId", tmp.RtId));
        string kk = (string)form["pages"][0]["formKey"], rcId = (string)form["rcId"];
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 7, 0, 7 };
        var txt = System.Text.Encoding.ASCII.GetBytes("north gate, then the east row");
        foreach (var (bytes, name, fld) in new[] { (png, "gate.png", 2), (txt, "route.txt", 3) })
        {
            var up = new System.Net.Http.MultipartFormDataContent { { new System.Net.Http.ByteArrayContent(bytes), "file", name } };
            foreach (var (k, v) in new[] { ("kk", kk), ("rtfId", rtt.Fields[fld].Id.ToString()), ("rowIndex", "0") })
                up.Add(new System.Net.Http.StringContent(v), k);
            Ok(JObject.Parse(await (await c.PostAsync("/api/MbForm/UploadFile", up)).Content.ReadAsStringAsync()));
        }
        Ok(await WebApp.Post(c, "/api/MbForm/SaveForm", ("kk", kk), ("F" + rtt.Fields[0].Id, "Row 7"), ("F" + rtt.Fields[1].Id, "3")));
        Ok(await WebApp.Post(c, "/api/MbForm/CloseForm", ("lastKK", kk)));
        string pic = (string)TestDb.Scalar("es_web", $"select PicNo from esapp1.ES_CasePic where RcId = '{rcId}'");
        string link = (string)TestDb.Scalar("es_web", $"select LinkNo from esapp1.ES_CaseLink where RcId = '{rcId}'");
        Assert.Equal($"{pic} {link}", "" + TestDb.Scalar("es_web", $"select gate || ' ' || route from esapp1.vinegate70 where ExcelServerRcId = '{rcId}'"));

        var opened = await Permitted(c, "/api/MbForm/ShowForm", ("rtId", tmp.RtId), ("rcId", rcId), ("op", "0"), ("u", "1"));
        Assert.Equal($"Row 7|3|{pic}|{link}", string.Join("|", opened["pages"][0]["ranges"][0]["items"].Select(i => (string)i["v"])));
        var shown = Ok(await WebApp.Post(c, "/api/File/GetPic", ("no", pic), ("tk", EsWeb::EsWeb.Util.Md5(pic + st.loginInfo.sesId))));
        Assert.Equal(png, await c.GetByteArrayAsync("/" + (string)shown["path"]));
        Assert.Equal(txt, (byte[])TestDb.Scalar("es_web", $"select Data from esapp1.ES_CaseLink where LinkNo = '{link}' and FileName = 'route.txt'"));
        Assert.Equal(txt, await c.GetByteArrayAsync((string)Ok(await WebApp.Post(c, "/api/MbForm/DownloadLinkFile", ("linkno", link)))["localPath"]));
    }

    /// <summary>A case of a template with a flow "Fill" -> "Check" (user MbB) filled on the mobile (behind the template permit) and
    /// sent on: SaveForm names the next step, and with its user chosen sends the case on; it is in MbB's mobile to-do (TodoSummary,
    /// TodoList) and opens there from the list's address (ShowForm with the work item) with its values.</summary>
    [Fact]
    public async Task ACaseSentOnFromTheMobileOpensInTheNextUsersMobileToDo()
    {
        var c = await _app.LoggedIn();
        var st = AsAdmin();
        int b = WebWorkTests.NewUser(st, "MbB");
        var tmp = new WebCaseMoreTests(_app).Tmp("MbFlow", out ESRtTable rtt, out _);
        var check = new cWfTask { TName = "Check", ShapeName = "t2", TType = CESEnum_wfTaskType.normalTask, Flag = CESEnum_wftaskCoManner.Exclusive };
        check.Auth.AuthType = CESEnum_wfAuthType.InAuthScopes;
        check.Auth.Scopes.Add(new CESType_wftAuthScope { ScopeType = CESEnum_wfScopeType.User, UserIds = b.ToString() });
        WebWorkTests.SaveFlow(st, tmp.RtId, check);
        Ok(await WebApp.Post(c, "/api/MbForm/GetInventoryStyle", ("rtId", tmp.RtId)));

        var form = await Permitted(c, "/api/MbForm/NewForm", ("rtId", tmp.RtId));
        string kk = (string)form["pages"][0]["formKey"], rcId = (string)form["rcId"];
        Ok(await WebApp.Post(c, "/api/MbForm/FldChanged", ("kk", kk), ("rtfId", rtt.Fields[0].Id.ToString()), ("rowIndex", "0"), ("v", "Quince")));
        var next = Ok(await WebApp.Post(c, "/api/MbForm/SaveForm", ("kk", kk), ("F" + rtt.Fields[1].Id, "4")))["tasks"].Single();
        Assert.Equal(("Check", check.TId.ToString()), ((string)next["name"], (string)next["id"]));
        var user = Ok(await WebApp.Post(c, "/api/MbForm/GetUserList", ("kk", kk), ("type", "Role"), ("cls", ""), ("position", "1"))).Single();
        Assert.Equal((b.ToString(), "MbB"), ((string)user["k"], (string)user["v"]));
        var sent = await WebApp.Post(c, "/api/MbForm/SaveForm", ("kk", kk), ("selectedUsers", $"{check.TId}-{b}"));
        Assert.True(-1 == (int)sent["ret"] && ((string)sent["msg"]).Contains("39300"), sent.ToString()); // sent on, the application server's stand-in refuses its notice
        Ok(await WebApp.Post(c, "/api/MbForm/CloseForm", ("lastKK", kk)));

        var mbB = await _app.LoggedIn(b, "MbB");
        var task = Ok(await WebApp.Post(mbB, "/api/Mb/TodoSummary")).Single(t => (string)t["rtId"] == tmp.RtId);
        Assert.Equal(("Check", 1), ((string)task["taskName"], (int)task["num"]));
        var wi = Ok(await WebApp.Post(mbB, "/api/Mb/TodoList", ("taskId", (string)task["taskId"])))["wis"].Single();
        Assert.Equal(rcId, (string)wi["rcId"]);
        var opened = await Permitted(mbB, "/api/MbForm/ShowForm", ((string)wi["url"]).Split('&').Select(p => (p.Split('=')[0], p.Split('=')[1])).ToArray());
        Assert.Equal("Quince|4", string.Join("|", opened["pages"][0]["ranges"][0]["items"].Select(i => (string)i["v"])));
    }
}
