using System.Linq;
using System.Threading.Tasks;
using ESBaseComm;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The mobile web routes (issue 51): the work items of a flow, the desk's functions and the apps of an application.</summary>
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
        Assert.Equal(tmp.RtId, (string)Ok(await WebApp.Post(c, "/api/Mb/GetRecent")).Single()["rtId"]);
        Assert.Equal(tmp.RtId, (string)Ok(await WebApp.Post(c, "/api/Mb/GetDesk"))["recent"].Single()["rtId"]);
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
}
