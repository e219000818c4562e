using System.Linq;
using System.Threading.Tasks;
using CLDBCommon;
using ESBaseComm;
using ESCore;
using ESDCore;
using VeltaTra;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The web API's work items, documents and messages (issue 19) through its routes.</summary>
public class WebWorkTests : IClassFixture<WebApp>
{
    readonly WebApp _app;
    public WebWorkTests(WebApp app) { _app = app; }

    static JToken[] Rows(JObject r)
    {
        Assert.True(r["data"]?["data"] is JArray, r.ToString());
        return r["data"]["data"].ToArray();
    }

    /// <summary>A case of a flow "Fill" -> "Check" (user B), sent on by the Admin as the form's submit does, is in B's
    /// to-do list (GetTodo); B sends it back (BackWi) and it is the Admin's to do again.</summary>
    [Fact]
    public async Task ACaseSentOnIsInTheNextUsersTodoAndIsSentBack()
    {
        // The session's log row, as the login writes it (the case engine finds its user there).
        TestDb.Scalar("es_web", "insert into esapp1.ES_SesLog (SesId, UserId, UserLogin, UserName) values ('es_web', 1, 'Admin', 'Admin')");
        var st = _app.St;
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        var users = new ESUserRepo();
        users.Connect(st);
        var userB = new ES.ESUser { Login = "B", Name = "B", DispName = "B" };
        Assert.True(users.Save(ref userB), users.ErrDescription);
        var check = new cWfTask { TName = "Check", ShapeName = "t2", TType = CESEnum_wfTaskType.normalTask, Flag = CESEnum_wftaskCoManner.Exclusive,
            ReturnType = CESEnum_wfTaskReturnType.backToSender };
        check.Auth.AuthType = CESEnum_wfAuthType.InAuthScopes;
        check.Auth.Scopes.Add(new CESType_wftAuthScope { ScopeType = CESEnum_wfScopeType.User, UserIds = userB.Id.ToString() });
        cTmp tmp = CaseEngineTests.NewTmp(st, out _, t =>
        {
            var wf = new cWorkflow { RtId = t.RtId, PName = "Orders flow" };
            wf.AddTask(new cWfTask { TName = "Fill", ShapeName = "t1", TType = CESEnum_wfTaskType.startTask });
            wf.AddTask(check);
            wf.AddRoute(new cWfLink { ShapeName = "r1", FromTaskName = "Fill", ToTaskName = "Check" });
            var wfRepo = new cWorkflowRepo();
            wfRepo.Connect(st);
            Assert.True(wfRepo.Save(ref wf), wfRepo.ErrDescription);
        });
        var esm = new cESM();
        esm.Connect(st, "", "wf1");
        string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
        int wftId = 0;
        bool logout = false;
        Assert.True(esm.CaseNew(tmp.RtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), esm.ErrDescription);

        string s1 = "", s2 = "", s3 = "", s4 = "", s5 = "";
        Assert.True(esm.CaseSave(kk, tmp.RtId, rcId, ref s1, ref s2, ref s3, ref s4, ref s5, true, wiId, wftId, wftName, nextWfts: $"{check.TId}-{userB.Id}"), esm.ErrDescription);

        var admin = await _app.LoggedIn();
        var b = await _app.LoggedIn(userB.Id, "B");
        var todo = await WebApp.Post(b, "/api/Wi/GetTodo");
        var item = Rows(todo).SingleOrDefault(r => (string)r["_rcId"] == rcId);
        Assert.True(item != null, todo.ToString());
        var back = await WebApp.Post(b, "/api/Wi/BackWi", ("rtId", tmp.RtId), ("rcId", rcId), ("wiId", (string)item["_wiId"]));
        Assert.True(0 == (int)back["ret"], back.ToString());
        Assert.DoesNotContain(Rows(await WebApp.Post(b, "/api/Wi/GetTodo")), r => (string)r["_rcId"] == rcId);

        Assert.Contains(Rows(await WebApp.Post(admin, "/api/Wi/GetTodo")), r => (string)r["_rcId"] == rcId);
    }
}
