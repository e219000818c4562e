extern alias EsWeb;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CLDBCommon;
using ESBaseComm;
using ESCore;
using ESDCore;
using VeltaTra;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The web API's work items, documents and messages through its routes.</summary>
[Collection("NFS")]
public class WebWorkTests : IClassFixture<WebApp>
{
    readonly WebApp _app;
    public WebWorkTests(WebApp app) { _app = app; }

    internal static JObject Ok(JObject r)
    {
        Assert.True(0 == (int)r["ret"], r.ToString());
        return r;
    }

    static async Task<JObject> PostFile(HttpClient c, string url, string text, params (string, string)[] form)
    {
        var body = new MultipartFormDataContent();
        foreach (var (k, v) in form) body.Add(new StringContent(v), k);
        body.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "file", "spec.txt");
        return JObject.Parse(await (await c.PostAsync(url, body)).Content.ReadAsStringAsync());
    }

    static JToken[] Rows(JObject r)
    {
        Assert.True(r["data"]?["data"] is JArray, r.ToString());
        return r["data"]["data"].ToArray();
    }

    /// <summary>A case of a flow "Fill" -> "Check" (user B), sent on by the Admin as the form's submit does, is in the Admin's
    /// done list (GetDone) and in B's to-do list (GetTodo); B sends it back (BackWi) and it is the Admin's to do again; sent on
    /// in a batch (DoWis, the next user worked out from the flow), it is B's again; the process state (ProcessState) shows both
    /// steps, "Check" on B; checked out by B, it is in B's open list (GetDoing).</summary>
    [Fact]
    public async Task ACaseSentOnIsInTheNextUsersTodoAndIsSentBack()
    {
        await _app.LoggedIn();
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
        cTmp tmp = CaseEngineTests.NewTmp(st, out _, t => SaveFlow(st, t.RtId, check));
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
        Assert.Contains(Rows(Ok(await WebApp.Post(admin, "/api/Wi/GetDone"))), r => (string)r["_rcId"] == rcId && (string)r["tname"] == "Fill");
        var todo = await WebApp.Post(b, "/api/Wi/GetTodo");
        var item = Rows(todo).SingleOrDefault(r => (string)r["_rcId"] == rcId);
        Assert.True(item != null, todo.ToString());
        var back = await WebApp.Post(b, "/api/Wi/BackWi", ("rtId", tmp.RtId), ("rcId", rcId), ("wiId", (string)item["_wiId"]));
        Assert.True(0 == (int)back["ret"], back.ToString());
        Assert.DoesNotContain(Rows(await WebApp.Post(b, "/api/Wi/GetTodo")), r => (string)r["_rcId"] == rcId);

        var again = Rows(await WebApp.Post(admin, "/api/Wi/GetTodo")).Single(r => (string)r["_rcId"] == rcId);
        Ok(await WebApp.Post(admin, "/api/Wi/DoWis", ("dowi.RtId", tmp.RtId), ("dowi.Items[0].RcId", rcId), ("dowi.Items[0].WiId", (string)again["_wiId"])));
        Assert.Contains(Rows(await WebApp.Post(b, "/api/Wi/GetTodo")), r => (string)r["_rcId"] == rcId);
        // all of B's to-dos marked read (SetRead): none is unread
        Assert.NotEqual(0, (int)Ok(await WebApp.Post(b, "/api/Wi/GetTodoNum", ("unread", "true")))["data"]["todoCount"]);
        Ok(await WebApp.Post(b, "/api/Wi/SetRead"));
        Assert.Equal(0, (int)Ok(await WebApp.Post(b, "/api/Wi/GetTodoNum", ("unread", "true")))["data"]["todoCount"]);
        var steps = Ok(await WebApp.Post(admin, "/api/Wi/ProcessState", ("wiId", (string)again["_wiId"])))["data"]["xml"].ToString();
        Assert.Contains("Fill", steps);
        Assert.Contains("Check", steps);
        Assert.Contains("\"@touser\": \"B\"", steps);
        // B's check-out (CheckOut) stands for other connections at once
        string bWi = (string)Rows(await WebApp.Post(b, "/api/Wi/GetTodo")).Single(r => (string)r["_rcId"] == rcId)["_wiId"];
        Ok(await WebApp.Post(b, "/api/Wi/CheckOut", ("wis[0].RcId", rcId), ("wis[0].WiId", bWi)));
        Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("es_web", $"select State from esapp1.ES_WorkItem where WiId = '{bWi}'")));
        Assert.Equal(bWi, (string)Rows(Ok(await WebApp.Post(b, "/api/Wi/GetDoing"))).Single(r => (string)r["_rcId"] == rcId)["_wiId"]);
    }

    /// <summary>A case of a flow "Fill" -> "Check" (Sender) -> "Recheck" (Sender again, going on by itself when its user sent
    /// it) -> "Approve" (the case's starter), started by Starter and sent on by Sender (DoWis): Recheck is committed at once and
    /// the case is in Starter's to-do list at Approve, not in Sender's; Approve's description (the template's index
    /// "&lt;{vStarter}&gt;", worked out at each save) names Starter; the process state (ProcessState) gives the line from Check
    /// its route's description.</summary>
    [Fact]
    public async Task ACaseSentOnToItsSenderGoesOnByItselfToItsStarter()
    {
        await _app.LoggedIn();
        var st = AsAdmin();
        int starter = NewUser(st, "Starter"), sender = NewUser(st, "Sender");
        // The session's row (ES_SesLog, as the login writes it) names Starter, the operator cESM takes.
        await _app.LoggedIn(starter, "Starter");
        string rtId = "";
        string rcId = CaseEngineTests.SaveFirstStep(st, out _, out _, name: "Approvals", to: sender.ToString(), more: wf =>
        {
            rtId = wf.RtId;
            TestDb.Scalar("es_web", $"update esapp1.ES_Tmp set IndexSpec = '<{{vStarter}}>' where RtId = '{rtId}'");
            var recheck = new cWfTask { TName = "Recheck", ShapeName = "t3", TType = CESEnum_wfTaskType.normalTask, Flag = CESEnum_wftaskCoManner.Exclusive,
                SenderIsSelfAutoCommit = true };
            recheck.Auth.AuthType = CESEnum_wfAuthType.InAuthScopes;
            recheck.Auth.Scopes.Add(new CESType_wftAuthScope { ScopeType = CESEnum_wfScopeType.User, UserIds = sender.ToString() });
            var approve = new cWfTask { TName = "Approve", ShapeName = "t4", TType = CESEnum_wfTaskType.normalTask, Flag = CESEnum_wftaskCoManner.Exclusive };
            approve.Auth.AuthType = CESEnum_wfAuthType.InAuthScopes;
            approve.Auth.Scopes.Add(new CESType_wftAuthScope { ScopeType = CESEnum_wfScopeType.Actor, ActorType = CESEnum_wftActorType.initiator });
            wf.AddTask(recheck);
            wf.AddTask(approve);
            wf.AddRoute(new cWfLink { ShapeName = "r2", FromTaskName = "Check", ToTaskName = "Recheck", LinkDesc = "Checked" });
            wf.AddRoute(new cWfLink { ShapeName = "r3", FromTaskName = "Recheck", ToTaskName = "Approve" });
        });

        var c = await _app.LoggedIn(sender, "Sender");
        string checkWi = (string)Rows(await WebApp.Post(c, "/api/Wi/GetTodo")).Single(r => (string)r["_rcId"] == rcId)["_wiId"];
        Ok(await WebApp.Post(c, "/api/Wi/DoWis", ("dowi.RtId", rtId), ("dowi.Items[0].RcId", rcId), ("dowi.Items[0].WiId", checkWi)));
        Assert.DoesNotContain(Rows(await WebApp.Post(c, "/api/Wi/GetTodo")), r => (string)r["_rcId"] == rcId);
        var todo = (JObject)Rows(await WebApp.Post(await _app.LoggedIn(starter, "Starter"), "/api/Wi/GetTodo")).SingleOrDefault(r => (string)r["_rcId"] == rcId);
        Assert.Equal("Approve", (string)todo?["tname"]);
        Assert.Contains("Approve: Starter", todo.Properties().Select(p => p.Value.ToString()));
        var att = Ok(await WebApp.Post(c, "/api/Wi/ProcessState", ("wiId", checkWi)))["data"]["att"];
        Assert.Contains(att.Children<JProperty>(), p => p.Name.StartsWith(checkWi + ":") && (string)p.Value == "Checked");
    }

    /// <summary>A case of a flow whose step "Check" goes to the users of the role Reviewers (a job scope, saved in the task's TSpec by
    /// role name), started (cESM.CaseNew reads the workflow in the session's local store) and sent on with no user named: the
    /// case is in the to-do list of Reviewer, the role's user.</summary>
    [Fact]
    public async Task ACaseIsStartedAndSentOnToTheUserOfAStepsRole()
    {
        await _app.LoggedIn();
        var st = AsAdmin();
        int reviewer = NewUser(st, "Reviewer");
        var roles = new VELTATRA.ESRoleRepo();
        roles.Connect(st);
        var role = new GARNEDOR.VeltaTra.ESRole { Name = "Reviewers" };
        Assert.True(roles.Save(role), roles.ErrDescription);
        TestDb.Scalar("es_web", $"insert into esapp1.ES_UserRole (RoleId, UserId) values ({role.Id}, {reviewer})");
        string rcId = CaseEngineTests.SaveFirstStep(st, out _, out _, name: "Reviews", to: "", more: wf =>
        {
            var auth = wf.Tasks.Item("Check").Auth;
            auth.AuthType = CESEnum_wfAuthType.InAuthScopes;
            auth.Roles.Add(new CESType_wftRole { RoleId = role.Id, RoleName = role.Name });
            auth.Scopes.Add(new CESType_wftAuthScope { ScopeType = CESEnum_wfScopeType.job });
        });
        var todo = await WebApp.Post(await _app.LoggedIn(reviewer, "Reviewer"), "/api/Wi/GetTodo");
        Assert.Contains(Rows(todo), r => (string)r["_rcId"] == rcId);
    }

    /// <summary>A case at its step "Check" on the Admin: the work item menu (GetWiMenus, to-do and done as the user's
    /// options show them) lists the task under its template.</summary>
    [Fact]
    public async Task TheWorkItemMenuListsACasesTaskUnderItsTemplate()
    {
        var c = await _app.LoggedIn();
        CaseEngineTests.SaveFirstStep(AsAdmin(), out cWfTask check, out _, name: "Menus");
        var menus = Ok(await WebApp.Post(c, "/api/Wi/GetWiMenus"))["data"];
        Assert.Contains(menus.SelectTokens("$..children[*]"), t => (string)t["id"] == check.TId.ToString() && (string)t["name"] == "Check");
    }

    /// <summary>The to-do list of one template's task (GetTodo with rtId and tId: the template's own table) shows the case.</summary>
    [Fact]
    public async Task TheTodoListOfATemplatesTaskShowsTheCase()
    {
        var c = await _app.LoggedIn();
        string rcId = CaseEngineTests.SaveFirstStep(AsAdmin(), out cWfTask check, out _, name: "Todos");
        var todo = await WebApp.Post(c, "/api/Wi/GetTodo", ("rtId", check.RtId), ("tId", check.TId.ToString()));
        Assert.Contains(Rows(Ok(todo)), r => (string)r["_rcId"] == rcId);
    }

    /// <summary>A case's step "Check" finished (DoWis) and undone (Undo): the case points at its last finished step again, "Fill";
    /// so too on a template whose workflow was saved after its table, in the web designer's order (SaveFlow).</summary>
    [Fact]
    public async Task AStepFinishedAndUndoneLeavesTheCaseAtItsLastFinishedStep()
    {
        var c = await _app.LoggedIn();
        string rcId = CaseEngineTests.SaveFirstStep(AsAdmin(), out cWfTask check, out string fill, name: "Undos");
        cTmp tmp = CaseEngineTests.NewTmp(AsAdmin(), out _, name: "Redos");
        var wf = new cWorkflow { RtId = tmp.RtId, PName = "Redos flow" };
        wf.AddTask(new cWfTask { TName = "Fill", ShapeName = "t1", TType = CESEnum_wfTaskType.startTask });
        wf.AddTask(new cWfTask { TName = "Check", ShapeName = "t2", TType = CESEnum_wfTaskType.normalTask, Flag = CESEnum_wftaskCoManner.Exclusive });
        wf.Tasks.Item("Check").Auth.AuthType = CESEnum_wfAuthType.Assign;
        wf.AddRoute(new cWfLink { ShapeName = "r1", FromTaskName = "Fill", ToTaskName = "Check" });
        string rcId2 = CaseEngineTests.StartCase(AsAdmin(), tmp.RtId, $"{(await SaveFlow(c, wf, "Check"))[0]}-1", out string fill2);
        foreach (var (rtId, rc, first) in new[] { (check.RtId, rcId, fill), (tmp.RtId, rcId2, fill2) })
        {
            string wiId = (string)Rows(await WebApp.Post(c, "/api/Wi/GetTodo")).Single(r => (string)r["_rcId"] == rc)["_wiId"];
            Ok(await WebApp.Post(c, "/api/Wi/DoWis", ("dowi.RtId", rtId), ("dowi.Items[0].RcId", rc), ("dowi.Items[0].WiId", wiId)));
            Ok(await WebApp.Post(c, "/api/Wi/Undo", ("rcId", rc), ("wiId", wiId)));
            Assert.Equal(first, TestDb.Scalar("es_web", $"select WiId from esapp1.ES_RepCase where RcId = '{rc}'"));
        }
    }

    /// <summary>A read-only step's work item opens (MakeOpen) while another user has its case open to edit.</summary>
    [Fact]
    public async Task AReadOnlyStepOpensWhileItsCaseIsOpenToAnother()
    {
        var c = await _app.LoggedIn();
        string rcId = CaseEngineTests.SaveFirstStep(AsAdmin(), out _, out _, name: "Reads", readOnly: true);
        string wiId = (string)Rows(await WebApp.Post(c, "/api/Wi/GetTodo")).Single(r => (string)r["_rcId"] == rcId)["_wiId"];
        TestDb.Scalar("es_web", $"update esapp1.ES_RepCase set OpenState = 1, OpenBy = 99, OpenByName = 'X', OpenBySesId = 'es_web' where RcId = '{rcId}'");
        Ok(await WebApp.Post(c, "/api/Wi/MakeOpen", ("rcId", rcId), ("wiId", wiId)));
    }

    /// <summary>A case sent to a parallel step of two users, the second on its own copy of the case, stopped (StopProc):
    /// neither user has the step to do.</summary>
    [Fact]
    public async Task ACaseStoppedStopsItsParallelCopy()
    {
        var c = await _app.LoggedIn();
        var users = new ESUserRepo();
        users.Connect(AsAdmin());
        var p2 = new ES.ESUser { Login = "P2", Name = "P2", DispName = "P2" };
        Assert.True(users.Save(ref p2), users.ErrDescription);
        string rcId = CaseEngineTests.SaveFirstStep(AsAdmin(), out _, out _, name: "Stops", flag: CESEnum_wftaskCoManner.parallel, to: $"1,{p2.Id}");
        string steps = $"from esapp1.ES_WorkItem w join esapp1.ES_WiTodo d on d.WiId = w.WiId where w.PiId = (select PiId from esapp1.ES_WorkItem where RcId = '{rcId}' limit 1)";
        Assert.Equal(2L, TestDb.Scalar("es_web", "select count(distinct w.RcId) " + steps));
        Ok(await WebApp.Post(c, "/api/Wi/StopProc", ("rcIds[0]", rcId)));
        Assert.Equal(0L, TestDb.Scalar("es_web", "select count(*) " + steps));
    }

    /// <summary>The mobile process view (Mb/WiProc) of a case shows its steps: "Fill" done, "Check" on the Admin.</summary>
    [Fact]
    public async Task TheMobileProcessViewShowsTheCasesSteps()
    {
        var c = await _app.LoggedIn();
        CaseEngineTests.SaveFirstStep(AsAdmin(), out _, out string wiId, name: "Steps");
        var nodes = Ok(await WebApp.Post(c, "/api/Mb/WiProc", ("wiId", wiId)))["data"]["nodes"];
        Assert.Equal(new[] { "Fill:", "Check:Admin" }, nodes.Select(n => $"{n["taskName"]}:{n["toDoUser"]}"));
    }

    /// <summary>A case sent to a countersign step "Check" (MultiFill) of two signers, then "Approve" (the Admin): sent on by
    /// the first signer (DoWis) it waits, and goes on to Approve only after the second; a second case sent back (BackWi) by
    /// a signer is the Admin's to do again at its first step.</summary>
    [Fact]
    public async Task ACountersignStepGoesOnOnlyAfterItsLastSigner()
    {
        await _app.LoggedIn();
        var st = AsAdmin();
        int s1 = NewUser(st, "Signer1"), s2 = NewUser(st, "Signer2");
        string Case(string name) => CaseEngineTests.SaveFirstStep(AsAdmin(), out _, out _, name: name, flag: CESEnum_wftaskCoManner.MultiFill, to: $"{s1},{s2}", more: wf =>
        {
            var approve = new cWfTask { TName = "Approve", ShapeName = "t3", TType = CESEnum_wfTaskType.normalTask, Flag = CESEnum_wftaskCoManner.Exclusive };
            approve.Auth.AuthType = CESEnum_wfAuthType.InAuthScopes;
            approve.Auth.Scopes.Add(new CESType_wftAuthScope { ScopeType = CESEnum_wfScopeType.User, UserIds = "1" });
            wf.AddTask(approve);
            wf.AddRoute(new cWfLink { ShapeName = "r2", FromTaskName = "Check", ToTaskName = "Approve" });
            wf.Tasks.Item("Check").ReturnType = CESEnum_wfTaskReturnType.backToSender;
        });
        async Task<JObject> Act(int uid, string login, string rcId, string url)
        {
            var c = await _app.LoggedIn(uid, login);
            string wiId = (string)Rows(await WebApp.Post(c, "/api/Wi/GetTodo")).Single(r => (string)r["_rcId"] == rcId)["_wiId"];
            string rtId = (string)TestDb.Scalar("es_web", $"select RtId from esapp1.ES_RepCase where RcId = '{rcId}'");
            return await WebApp.Post(c, url, ("rtId", rtId), ("rcId", rcId), ("wiId", wiId), ("dowi.RtId", rtId), ("dowi.Items[0].RcId", rcId), ("dowi.Items[0].WiId", wiId));
        }
        async Task<string> AdminsStep(string rcId) => (string)Rows(await WebApp.Post(await _app.LoggedIn(), "/api/Wi/GetTodo")).SingleOrDefault(r => (string)r["_rcId"] == rcId)?["tname"];

        string signed = Case("Signs");
        Ok(await Act(s1, "Signer1", signed, "/api/Wi/DoWis"));
        Assert.Null(await AdminsStep(signed));
        Ok(await Act(s2, "Signer2", signed, "/api/Wi/DoWis"));
        Assert.Equal("Approve", await AdminsStep(signed));

        string back = Case("Returns");
        Ok(await Act(s2, "Signer2", back, "/api/Wi/BackWi"));
        Assert.Equal("Fill", await AdminsStep(back));
        Assert.DoesNotContain(Rows(await WebApp.Post(await _app.LoggedIn(s1, "Signer1"), "/api/Wi/GetTodo")), r => (string)r["_rcId"] == back);
    }

    /// <summary>A case of a flow "Fill" -> "Check1" (Branch1) and "Check2" (Branch2), parallel steps, -> a joint -> "Release" (the
    /// Admin), saved as the web designer saves it (SaveFlow): with Branch1's step sent on (DoWis) the case waits at the joint,
    /// and it goes on to Release only after Branch2's. Branches of more than one step: "Start" -> "PathX" (ravi) ->
    /// "PathX2" (xena) and "PathY" (sana) -> a joint -> "Wrap" (gus): in each order of the three steps, gus has the case's Wrap
    /// only after the last of them.</summary>
    [Fact]
    public async Task ParallelBranchesJoinBeforeTheNextStep()
    {
        var c = await _app.LoggedIn();
        var st = AsAdmin();
        int b1 = NewUser(st, "Branch1"), b2 = NewUser(st, "Branch2");
        cTmp tmp = CaseEngineTests.NewTmp(st, out _, name: "Joins");
        cWfTask Step(string name, string shape, int uid)
        {
            var step = new cWfTask { TName = name, ShapeName = shape, TType = CESEnum_wfTaskType.normalTask, Flag = CESEnum_wftaskCoManner.Exclusive };
            step.Auth.AuthType = CESEnum_wfAuthType.InAuthScopes;
            step.Auth.Scopes.Add(new CESType_wftAuthScope { ScopeType = CESEnum_wfScopeType.User, UserIds = uid.ToString() });
            return step;
        }
        // A flow of t saved as the designer saves it: start -> the parallel steps branches (their users given at the start), the steps
        // more, the joint join -> next, linked also by routes; returns the branches' ids.
        async Task<int[]> Flow(cTmp t, string start, string[] branches, string join, cWfTask next, (string, string)[] routes, params cWfTask[] more)
        {
            var wf = new cWorkflow { RtId = t.RtId, PName = t.RtName + " flow" };
            wf.AddTask(new cWfTask { TName = start, ShapeName = "t1", TType = CESEnum_wfTaskType.startTask });
            foreach (string name in branches)
            {
                var check = new cWfTask { TName = name, ShapeName = name, TType = CESEnum_wfTaskType.normalTask, Flag = CESEnum_wftaskCoManner.parallel };
                check.Auth.AuthType = CESEnum_wfAuthType.Assign;
                wf.AddTask(check);
                wf.AddRoute(new cWfLink { ShapeName = "l" + name, FromTaskName = start, ToTaskName = name });
            }
            wf.AddTask(new cWfTask { TName = join, ShapeName = "t3", TType = CESEnum_wfTaskType.JointTask });
            foreach (cWfTask task in more.Append(next))
                wf.AddTask(task);
            foreach (var (from, to) in routes.Append((join, next.TName)))
                wf.AddRoute(new cWfLink { ShapeName = from + to, FromTaskName = from, ToTaskName = to });
            return await SaveFlow(c, wf, branches);
        }
        int[] tIds = await Flow(tmp, "Fill", new[] { "Check1", "Check2" }, "Join", Step("Release", "t4", 1), new[] { ("Check1", "Join"), ("Check2", "Join") });
        CaseEngineTests.StartCase(AsAdmin(), tmp.RtId, $"{tIds[0]}-{b1}|{tIds[1]}-{b2}", out _);

        async Task Branch(int uid, string login, string rtId)
        {
            var u = await _app.LoggedIn(uid, login);
            var item = Rows(await WebApp.Post(u, "/api/Wi/GetTodo")).Single();
            Ok(await WebApp.Post(u, "/api/Wi/DoWis", ("dowi.RtId", rtId), ("dowi.Items[0].RcId", (string)item["_rcId"]), ("dowi.Items[0].WiId", (string)item["_wiId"])));
        }
        async Task<int> Todos(int uid, string login, string tName) => Rows(await WebApp.Post(await _app.LoggedIn(uid, login), "/api/Wi/GetTodo")).Count(r => (string)r["tname"] == tName);
        await Branch(b1, "Branch1", tmp.RtId);
        Assert.Equal(0, await Todos(1, "Admin", "Release"));
        await Branch(b2, "Branch2", tmp.RtId);
        Assert.Equal(1, await Todos(1, "Admin", "Release"));

        var ids = new[] { "ravi", "xena", "sana", "gus" }.ToDictionary(n => n, n => NewUser(st, n));
        cTmp paths = CaseEngineTests.NewTmp(st, out _, name: "Paths");
        tIds = await Flow(paths, "Start", new[] { "PathX", "PathY" }, "Merge", Step("Wrap", "t4", ids["gus"]),
            new[] { ("PathX", "PathX2"), ("PathX2", "Merge"), ("PathY", "Merge") }, Step("PathX2", "t2", ids["xena"]));
        int wraps = 0;
        foreach (string[] order in new[] { new[] { "ravi", "sana", "xena" }, new[] { "sana", "ravi", "xena" }, new[] { "ravi", "xena", "sana" } })
        {
            CaseEngineTests.StartCase(AsAdmin(), paths.RtId, $"{tIds[0]}-{ids["ravi"]}|{tIds[1]}-{ids["sana"]}", out _);
            foreach (string login in order)
            {
                Assert.Equal(wraps, await Todos(ids["gus"], "gus", "Wrap"));
                await Branch(ids[login], login, paths.RtId);
            }
            Assert.Equal(++wraps, await Todos(ids["gus"], "gus", "Wrap"));
        }
    }

    /// <summary>A case at its step "Check" on Client, who made Agent his agent (User/SaveAgent: until revoked, all templates): working
    /// for Client (AgentLogin), Agent has the step in his to-do list and sends it on (DoWis); it is recorded as done by Client
    /// (ComBy) through Agent (ComBy_A); back to himself, Agent is the session's user again.</summary>
    [Fact]
    public async Task AnAgentFinishesHisClientsStepForHim()
    {
        await _app.LoggedIn();
        var st = AsAdmin();
        int client = NewUser(st, "Client"), agent = NewUser(st, "Agent");
        string rcId = CaseEngineTests.SaveFirstStep(st, out cWfTask check, out _, name: "Agents", to: client.ToString());
        Ok(await WebApp.Post(await _app.LoggedIn(client, "Client"), "/api/User/SaveAgent", ("agent.Type", "1"),
            ("agent.BeginTime", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")), ("agent.AgentUsers[0].AgentUserID", agent.ToString())));
        var a = await _app.LoggedIn(agent, "Agent");
        Ok(await WebApp.Post(a, "/api/User/AgentLogin", ("id", client.ToString())));
        var todo = await WebApp.Post(a, "/api/Wi/GetTodo");
        string wiId = (string)Rows(todo).SingleOrDefault(r => (string)r["_rcId"] == rcId)?["_wiId"];
        Assert.True(wiId != null, todo.ToString());
        Ok(await WebApp.Post(a, "/api/Wi/DoWis", ("dowi.RtId", check.RtId), ("dowi.Items[0].RcId", rcId), ("dowi.Items[0].WiId", wiId)));
        Assert.Equal($"{client},{agent}", TestDb.Scalar("es_web", $"select ComBy || ',' || ComBy_A from esapp1.ES_WorkItem where WiId = '{wiId}'"));
        // Back to himself (AgentLogin), Agent is the session's user again.
        Ok(await WebApp.Post(a, "/api/User/AgentLogin"));
        Assert.Equal(agent, TestDb.Scalar("es_web", $"select UserId from esapp1.ES_v_SessionUser where SesId = '{_app.St.loginInfo.sesId}'"));
    }

    /// <summary>wf saved as the web designer saves a new workflow on its template (TmpDesign/SaveWorkFlow); returns the saved ids of its tasks tNames.</summary>
    static async Task<int[]> SaveFlow(HttpClient c, cWorkflow wf, params string[] tNames)
    {
        Ok(await WebApp.Post(c, "/api/TmpDesign/SaveWorkFlow", ("rtId", wf.RtId), ("pId", "0"), ("wfJson", JsonConvert.SerializeObject(new { wf.RtId, wf.PName, Links = wf.Links.ToList() })),
            ("wtJson", JsonConvert.SerializeObject(wf.Tasks.ToList())), ("graphic", "{\"shapes\":[],\"lines\":[]}")));
        return tNames.Select(t => Convert.ToInt32(TestDb.Scalar("es_web", $"select TId from esapp1.ES_WfTask where RtId = '{wf.RtId}' and TName = '{t}'"))).ToArray();
    }

    /// <summary>A flow "Fill" -> check ("Check") of the template rtId, as the designer saves it.</summary>
    internal static void SaveFlow(CESTypeConnState st, string rtId, cWfTask check)
    {
        var wf = new cWorkflow { RtId = rtId, PName = "Orders flow" };
        wf.AddTask(new cWfTask { TName = "Fill", ShapeName = "t1", TType = CESEnum_wfTaskType.startTask });
        wf.AddTask(check);
        wf.AddRoute(new cWfLink { ShapeName = "r1", FromTaskName = "Fill", ToTaskName = "Check" });
        var wfRepo = new cWorkflowRepo();
        wfRepo.Connect(st);
        Assert.True(wfRepo.Save(ref wf), wfRepo.ErrDescription);
    }

    /// <summary>A user login (named so too) of the department deptId (0: none), saved as the user list saves one; returns its id.</summary>
    internal static int NewUser(CESTypeConnState st, string login, int deptId = 0)
    {
        var users = new ESUserRepo();
        users.Connect(st);
        var u = new ES.ESUser { Login = login, Name = login, DispName = login, DeptId = deptId };
        Assert.True(users.Save(ref u), users.ErrDescription);
        return u.Id;
    }

    /// <summary>A template's to-dos marked read (cGetData.SetRead_todo, as SetRead with rtId marks them, after one such mark)
    /// with no columns to show given: the mark fails and leaves no transaction open on the session's connection.</summary>
    [Fact]
    public async Task AFailedReadMarkLeavesNoTransactionOpen()
    {
        var c = await _app.LoggedIn();
        cTmp tmp = CaseEngineTests.NewTmp(AsAdmin(), out ESRtTable rtt, name: "Marks");
        Ok(await WebApp.Post(c, "/api/Wi/SetRead", ("rtId", tmp.RtId)));
        var st = AsAdmin();
        var data = new cGetData();
        data.Connect(st, "", st.loginInfo.sesId + " " + st.db);
        Assert.ThrowsAny<System.Xml.XmlException>(() => data.SetRead_todo(tmp.RtId, new ESRtTables { rtt }, rtt.Name, 0, null, 1));
        Assert.False(data.dba.inTrans);
    }

    CESTypeConnState AsAdmin()
    {
        var st = _app.St;
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        return st;
    }

    /// <summary>A file uploaded into a folder of a repository the Admin manages (file server: the stand-in on a local
    /// folder) is added as a document, checked out, its new content uploaded and checked in: revision 2 on the server,
    /// and revision 1 still opens (Open with ver) with its first content; the repository is then deleted (DeleteFolder on its root).</summary>
    [Fact]
    public async Task ADocumentAddedToAFolderIsCheckedOutAndCheckedInAsItsNextRevision()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "web-dm-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", Path.Combine(tmp, "nfs"));
        TestDb.Scalar("es_web", "insert into esapp1.ES_DMREPOSITORY(REPOSITORY_ID,NAME,SERVER,PORT,PHYPATH,FOLDER_ID,SetFileReadOnly) values (1,'Specs','127.0.0.1',8888,'/dm/specs',1,0)");
        TestDb.Scalar("es_web", "insert into esapp1.ES_DMFOLDER(FOLDER_ID,FOLDER_NAME,PARENT_FOLDER_ID,PATH_ID,PATH_NAME,FOLDER_LEVEL,INHERIT_SUPER,REPOSITORY_ID) values (1,'Specs',0,'.1.','Specs',1,0,1)");
        var c = await _app.LoggedIn();
        Ok(await WebApp.Post(c, "/api/DM/SetRepoAdmin", ("repoId", "1"), ("userIds", "1")));

        Ok(await PostFile(c, "/api/DM/UploadNew", "first", ("fid", "1")));
        var added = Ok(await WebApp.Post(c, "/api/DM/AddFile", ("fid", "1"), ("fn", "spec.txt"), ("type", "0"), ("name", "Spec"), ("chkout", "false")));
        string docId = (string)added["data"]["docId"];
        Ok(await WebApp.Post(c, "/api/DM/CheckOut", ("docId", docId)));
        Ok(await PostFile(c, "/api/DM/Upload", "second", ("docId", docId)));
        Ok(await WebApp.Post(c, "/api/DM/CheckIn", ("docId", docId), ("mark", "edited"), ("kc", "false")));

        Assert.Equal(2, Convert.ToInt32(TestDb.Scalar("es_web", $"select REVISION from esapp1.ES_DMDOC where DOC_ID = {docId}")));
        string onServer = Directory.GetFiles(Path.Combine(tmp, "nfs", "dm", "specs", "trunk"), "*", SearchOption.AllDirectories).Single();
        Assert.Equal("second", File.ReadAllText(onServer));
        Assert.Equal("first", await (await c.PostAsync($"/api/DM/Open?docId={docId}&ver=1", null)).Content.ReadAsStringAsync());
        // The repository, its only document checked in, is deleted (DeleteFolder on its root) with its folder and document.
        Ok(await WebApp.Post(c, "/api/DM/DeleteFolder", ("fid", "1")));
        Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("es_web", "select (select count(*) from esapp1.ES_DMREPOSITORY where REPOSITORY_ID = 1)" +
            " + (select count(*) from esapp1.ES_DMFOLDER where REPOSITORY_ID = 1) + (select count(*) from esapp1.ES_DMDOC where REPOSITORY_ID = 1)")));
        Directory.Delete(tmp, true);
    }

    /// <summary>A folder created under a repository's root (CreateFolder) stands in the user's folder tree (GetFolders)
    /// under its path.</summary>
    [Fact]
    public async Task AFolderCreatedStandsInTheFolderTree()
    {
        TestDb.Scalar("es_web", "insert into esapp1.ES_DMREPOSITORY(REPOSITORY_ID,NAME,SERVER,PORT,PHYPATH,FOLDER_ID,SetFileReadOnly) values (3,'Notes','127.0.0.1',8888,'/dm/notes',3,0)");
        TestDb.Scalar("es_web", "insert into esapp1.ES_DMFOLDER(FOLDER_ID,FOLDER_NAME,PARENT_FOLDER_ID,PATH_ID,PATH_NAME,FOLDER_LEVEL,INHERIT_SUPER,REPOSITORY_ID) values (3,'Notes',0,'.3.','Notes',1,0,3)");
        TestDb.Scalar("es_web", "update esapp1.ES_SysId set MaxId = 10 where IdName = 48");
        var c = await _app.LoggedIn();
        Ok(await WebApp.Post(c, "/api/DM/SetRepoAdmin", ("repoId", "3"), ("userIds", "1")));
        string id = (string)Ok(await WebApp.Post(c, "/api/DM/CreateFolder", ("fid", "3"), ("folderName", "Minutes")))["data"]["id"];

        var tree = Ok(await WebApp.Post(c, "/api/DM/GetFolders"))["data"]["treeData"];
        Assert.Contains(tree, f => (string)f["id"] == id && (string)f["pid"] == $".3.{id}." && (string)f["pname"] == "Notes\\Minutes");
    }

    /// <summary>A folder deleted (DeleteFolder) is gone from the folder tree.</summary>
    [Fact]
    public async Task AFolderDeletedIsGoneFromTheTree()
    {
        TestDb.Scalar("es_web", "insert into esapp1.ES_DMREPOSITORY(REPOSITORY_ID,NAME,SERVER,PORT,PHYPATH,FOLDER_ID,SetFileReadOnly) values (4,'Old','127.0.0.1',8888,'/dm/old',4,0)");
        TestDb.Scalar("es_web", "insert into esapp1.ES_DMFOLDER(FOLDER_ID,FOLDER_NAME,PARENT_FOLDER_ID,PATH_ID,PATH_NAME,FOLDER_LEVEL,INHERIT_SUPER,REPOSITORY_ID) values (4,'Old',0,'.4.','Old',1,0,4)");
        TestDb.Scalar("es_web", "update esapp1.ES_SysId set MaxId = 20 where IdName = 48");
        var c = await _app.LoggedIn();
        Ok(await WebApp.Post(c, "/api/DM/SetRepoAdmin", ("repoId", "4"), ("userIds", "1")));
        string id = (string)Ok(await WebApp.Post(c, "/api/DM/CreateFolder", ("fid", "4"), ("folderName", "Drafts")))["data"]["id"];

        Ok(await WebApp.Post(c, "/api/DM/DeleteFolder", ("fid", id)));
        Assert.DoesNotContain(Ok(await WebApp.Post(c, "/api/DM/GetFolders"))["data"]["treeData"], f => (string)f["id"] == id);
    }

    /// <summary>A repository refused for a name another has (SaveRepo) leaves nothing held: the next repository saves.</summary>
    [Fact]
    public async Task ARepositoryRefusedForItsNameLeavesTheNextOneToSave()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "web-repo-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", tmp);
        TestDb.Scalar("es_web", "update esapp1.ES_SysId set MaxId = 100 where IdName in (44, 48)");
        var c = await _app.LoggedIn();
        Task<JObject> Save(string name, string path) => WebApp.Post(c, "/api/DM/SaveRepo", ("repoId", "0"), ("server", "127.0.0.1"), ("port", "8888"),
            ("name", name), ("phypath", path), ("HistoryAll", "true"));
        Ok(await Save("Drawings", "/dm/drawings"));
        Assert.NotEqual(0, (int)(await Save("Drawings", "/dm/drawings2"))["ret"]);
        Ok(await Save("Manuals", "/dm/manuals"));
        Directory.Delete(tmp, true);
    }

    /// <summary>A folder holding a checked-out document is not deleted (DeleteFolder refuses), nor is its repository's root;
    /// the refused deletes are rolled back, not left open for the next save (CreateFolder) to commit: the repository and
    /// the folder are in place.</summary>
    [Fact]
    public async Task AFolderHoldingACheckedOutDocumentIsNotDeletedNorLaterCommitted()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "web-co-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", tmp);
        TestDb.Scalar("es_web", "insert into esapp1.ES_DMREPOSITORY(REPOSITORY_ID,NAME,SERVER,PORT,PHYPATH,FOLDER_ID,SetFileReadOnly) values (7,'Tools','127.0.0.1',8888,'/dm/tools',7,0)");
        TestDb.Scalar("es_web", "insert into esapp1.ES_DMFOLDER(FOLDER_ID,FOLDER_NAME,PARENT_FOLDER_ID,PATH_ID,PATH_NAME,FOLDER_LEVEL,INHERIT_SUPER,REPOSITORY_ID) values (7,'Tools',0,'.7.','Tools',1,0,7)");
        TestDb.Scalar("es_web", "update esapp1.ES_SysId set MaxId = 30 where IdName = 48");
        var c = await _app.LoggedIn();
        Ok(await WebApp.Post(c, "/api/DM/SetRepoAdmin", ("repoId", "7"), ("userIds", "1")));
        string id = (string)Ok(await WebApp.Post(c, "/api/DM/CreateFolder", ("fid", "7"), ("folderName", "Jigs")))["data"]["id"];
        Ok(await PostFile(c, "/api/DM/UploadNew", "jig", ("fid", id)));
        Ok(await WebApp.Post(c, "/api/DM/AddFile", ("fid", id), ("fn", "spec.txt"), ("type", "0"), ("name", "Jig"), ("chkout", "true")));

        Assert.NotEqual(0, (int)(await WebApp.Post(c, "/api/DM/DeleteFolder", ("fid", id)))["ret"]);
        Assert.NotEqual(0, (int)(await WebApp.Post(c, "/api/DM/DeleteFolder", ("fid", "7")))["ret"]);
        Ok(await WebApp.Post(c, "/api/DM/CreateFolder", ("fid", "7"), ("folderName", "Fixtures")));
        // The repository's row is there and held by no open transaction (a delete left open would lock it).
        Assert.Equal(7, Convert.ToInt32(TestDb.Scalar("es_web", "select REPOSITORY_ID from esapp1.ES_DMREPOSITORY where REPOSITORY_ID = 7 for update nowait")));
        Assert.Contains(Ok(await WebApp.Post(c, "/api/DM/GetFolders"))["data"]["treeData"], f => (string)f["id"] == id);
        Directory.Delete(tmp, true);
    }

    /// <summary>A document's check-out list (GetCheckOutList) takes the documents it depends on with it (ES_p_GetDocDependOn),
    /// and the document's log (GetDMLog) shows its adding, written under the session's log row.</summary>
    [Fact]
    public async Task ADocumentsCheckOutListTakesItsDependenciesAndItsLogShowsItsAdding()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "web-dep-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", tmp);
        var c = await _app.LoggedIn();
        var ids = new string[2];
        foreach (int i in new[] { 5, 6 })
        {
            TestDb.Scalar("es_web", $"insert into esapp1.ES_DMREPOSITORY(REPOSITORY_ID,NAME,SERVER,PORT,PHYPATH,FOLDER_ID,SetFileReadOnly) values ({i},'Parts{i}','127.0.0.1',8888,'/dm/parts{i}',{i},0)");
            TestDb.Scalar("es_web", $"insert into esapp1.ES_DMFOLDER(FOLDER_ID,FOLDER_NAME,PARENT_FOLDER_ID,PATH_ID,PATH_NAME,FOLDER_LEVEL,INHERIT_SUPER,REPOSITORY_ID) values ({i},'Parts{i}',0,'.{i}.','Parts{i}',1,0,{i})");
            Ok(await WebApp.Post(c, "/api/DM/SetRepoAdmin", ("repoId", i.ToString()), ("userIds", "1")));
            Ok(await PostFile(c, "/api/DM/UploadNew", "part", ("fid", i.ToString())));
            ids[i - 5] = (string)Ok(await WebApp.Post(c, "/api/DM/AddFile", ("fid", i.ToString()), ("fn", "spec.txt"), ("type", "0"), ("name", "Part"), ("chkout", "false")))["data"]["docId"];
        }
        TestDb.Scalar("es_web", $"insert into esapp1.ES_DMDOC_LINK(DOC_ID,LINKTO_DOC_ID,DEPENDON) values ({ids[0]},{ids[1]},1)");

        var listed = Ok(await WebApp.Post(c, "/api/DM/GetCheckOutList", ("docId", ids[0])))["data"]["datas"];
        Assert.Equal(ids, listed.Select(d => (string)d["id"]).ToArray());
        Assert.NotEmpty(Ok(await WebApp.Post(c, "/api/DM/GetDMLog", ("docid", ids[0]), ("pageId", "1"), ("pageSize", "10")))["data"]["dt"]);
        Directory.Delete(tmp, true);
    }

    /// <summary>A baseline made of a repository (CreateBaseline) lists the repository's documents (GetBaselineDocs).</summary>
    [Fact]
    public async Task ABaselineOfARepositoryListsItsDocuments()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "web-bl-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", tmp);
        TestDb.Scalar("es_web", "insert into esapp1.ES_DMREPOSITORY(REPOSITORY_ID,NAME,SERVER,PORT,PHYPATH,FOLDER_ID,SetFileReadOnly) values (2,'Plans','127.0.0.1',8888,'/dm/plans',2,0)");
        TestDb.Scalar("es_web", "insert into esapp1.ES_DMFOLDER(FOLDER_ID,FOLDER_NAME,PARENT_FOLDER_ID,PATH_ID,PATH_NAME,FOLDER_LEVEL,INHERIT_SUPER,REPOSITORY_ID) values (2,'Plans',0,'.2.','Plans',1,0,2)");
        var c = await _app.LoggedIn();
        Ok(await WebApp.Post(c, "/api/DM/SetRepoAdmin", ("repoId", "2"), ("userIds", "1")));
        Ok(await PostFile(c, "/api/DM/UploadNew", "plan", ("fid", "2")));
        Ok(await WebApp.Post(c, "/api/DM/AddFile", ("fid", "2"), ("fn", "spec.txt"), ("type", "0"), ("name", "Plan"), ("chkout", "false")));

        Ok(await WebApp.Post(c, "/api/DM/CreateBaseline", ("repId", "2"), ("name", "v1"), ("desc", "first")));
        string id = (string)Ok(await WebApp.Post(c, "/api/DM/GetBaselines", ("repId", "2")))["data"]["rows"].Single()["id"];
        Assert.Equal("Plan", (string)Ok(await WebApp.Post(c, "/api/DM/GetBaselineDocs", ("id", id)))["data"]["rows"].Single()["name"]);
        Directory.Delete(tmp, true);
    }

    /// <summary>A folder's rights (GetDMFolder) list the repository's manager (SetRepoAdmin), its own grant once, and, as the
    /// folder inherits, the grant its parent holds (rows the web's SaveDMFolderAcl does not make together: it keeps none while a
    /// folder inherits).</summary>
    [Fact]
    public async Task AFoldersRightsListItsManagerAndTheGrantItInherits()
    {
        TestDb.Scalar("es_web", "insert into esapp1.ES_DMREPOSITORY(REPOSITORY_ID,NAME,SERVER,PORT,PHYPATH,FOLDER_ID,SetFileReadOnly) values (50,'Sites','127.0.0.1',8888,'/dm/sites',50,0)");
        TestDb.Scalar("es_web", "insert into esapp1.ES_DMFOLDER(FOLDER_ID,FOLDER_NAME,PARENT_FOLDER_ID,PATH_ID,PATH_NAME,FOLDER_LEVEL,INHERIT_SUPER,REPOSITORY_ID) values" +
            " (50,'Sites',0,'.50.','Sites',1,0,50), (51,'North',50,'.50.51.','Sites\\North',2,1,50)");
        TestDb.Scalar("es_web", "insert into esapp1.ES_DMAUTH(AUTH_ID,FOLDER_ID,USER_OR_ROLE,USER_ID,ROLE_ID,DEPT_SCOPE,R,C,U,D,SaveAs,OnlineR) values" +
            " (50,50,1,2,0,0,1,0,0,0,0,0), (51,51,1,1,0,0,1,1,0,0,0,0)");
        var c = await _app.LoggedIn();
        Ok(await WebApp.Post(c, "/api/DM/SetRepoAdmin", ("repoId", "50"), ("userIds", "1")));

        var auth = Ok(await WebApp.Post(c, "/api/DM/GetDMFolder", ("fid", "51")))["data"]["f"]["auth"];
        Assert.Equal(new[] { "2:1:True", "1:1:True", "1:2:False" }, auth.Select(a => $"{a["userOrRole"]}:{a["userId"]}:{a["c"]}").ToArray());
    }

    /// <summary>Repository Harbourworks, the Admin its manager: a user grant saved on Drawings (SaveDMFolderAcl) is stored
    /// and listed; Reports, inheriting the root's grant to rolf, is in rolf's tree and its document opens for him; nils, with
    /// no right, sees no document of it listed or found; the Admin's listing with sub-folders gives it; a check-out
    /// undone and a rename leave Open giving the file server's document under its new name.</summary>
    [Fact]
    public async Task AFoldersGrantIsSavedAndInheritedAndADocumentIsHiddenFromAUserWithNoRight()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "web-dmacl-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", tmp);
        int rolf = NewUser(_app.St, "rolf"), nils = NewUser(_app.St, "nils");
        var c = await _app.LoggedIn();
        string root = await NewRepo(c, "Harbourworks", 70);
        string drawings = (string)Ok(await WebApp.Post(c, "/api/DM/CreateFolder", ("fid", root), ("folderName", "Drawings")))["data"]["id"];
        string reports = (string)Ok(await WebApp.Post(c, "/api/DM/CreateFolder", ("fid", root), ("folderName", "Reports")))["data"]["id"];
        string grant = $"[{{\"UserOrRole\":1,\"UserId\":{rolf},\"R\":true,\"DeptIds\":\"\"}}]";
        foreach (string fid in new[] { root, drawings })
            Ok(await WebApp.Post(c, "/api/DM/SaveDMFolderAcl", ("fid", fid), ("isInheritance", "false"), ("auth", grant)));
        Assert.Contains(Ok(await WebApp.Post(c, "/api/DM/GetDMFolder", ("fid", drawings)))["data"]["f"]["auth"], a => (int)a["userId"] == rolf);
        Ok(await PostFile(c, "/api/DM/UploadNew", "the harbour report", ("fid", reports)));
        string docId = (string)Ok(await WebApp.Post(c, "/api/DM/AddFile", ("fid", reports), ("fn", "spec.txt"), ("type", "0"), ("name", "Report"), ("chkout", "false")))["data"]["docId"];
        Assert.Contains(Ok(await WebApp.Post(c, "/api/DM/GetDocs", ("fid", root), ("subDir", "1"), ("pageId", "1"), ("pageSize", "10")))["data"]["docs"], d => (string)d["id"] == docId);
        Ok(await WebApp.Post(c, "/api/DM/CheckOut", ("docId", docId)));
        Ok(await PostFile(c, "/api/DM/Upload", "discarded", ("docId", docId)));
        Ok(await WebApp.Post(c, "/api/DM/CancelCheckOut", ("docId", docId)));
        Ok(await WebApp.Post(c, "/api/DM/RenameDoc", ("list[0].DocId", docId), ("list[0].DocName", "Report"), ("list[0].FilenameUser", "report.txt")));
        var opened = await c.PostAsync($"/api/DM/Open?docId={docId}", null);
        Assert.Equal(("the harbour report", "report.txt"), (await opened.Content.ReadAsStringAsync(), opened.Content.Headers.ContentDisposition.FileName));

        c = await _app.LoggedIn(rolf, "rolf");
        Assert.Contains(Ok(await WebApp.Post(c, "/api/DM/GetFolders"))["data"]["treeData"], f => (string)f["id"] == reports);
        Assert.Equal("the harbour report", await (await c.PostAsync($"/api/DM/Open?docId={docId}", null)).Content.ReadAsStringAsync());
        c = await _app.LoggedIn(nils, "nils");
        Assert.Empty(Ok(await WebApp.Post(c, "/api/DM/GetDocs", ("fid", reports), ("subDir", "0"), ("pageId", "1"), ("pageSize", "10")))["data"]["docs"]);
        Assert.Empty(Ok(await WebApp.Post(c, "/api/DM/GetDocs", ("query", "1"), ("dn", "%Report%"), ("pageId", "1"), ("pageSize", "10")))["data"]["docs"]);
        Directory.Delete(tmp, true);
    }

    /// <summary>A repository saved (SaveRepo, ids past 70, 80, 90 or 110, which no other test here takes), the Admin its manager; returns its root folder's id.</summary>
    async Task<string> NewRepo(HttpClient c, string name, int fromId)
    {
        TestDb.Scalar("es_web", $"update esapp1.ES_SysId set MaxId = {fromId} where IdName in (44, 48)");
        var repo = Ok(await WebApp.Post(c, "/api/DM/SaveRepo", ("repoId", "0"), ("server", "127.0.0.1"), ("port", "8888"), ("name", name),
            ("phypath", "/dm/" + name), ("HistoryAll", "true")))["data"];
        Ok(await WebApp.Post(c, "/api/DM/SetRepoAdmin", ("repoId", (string)repo["id"]), ("userIds", "1")));
        return (string)repo["fid"];
    }

    /// <summary>Repository Quarry, its root folder granted R and C to the role Blasters (SaveDMFolderAcl), the sub-folders Blasting and
    /// Fuses inheriting: vik, saved in the role (ESRoleRepo), has the three in his tree (GetFolders), lists Blasting's document
    /// (GetDocs) and adds one to Fuses (UploadNew, AddFile).</summary>
    [Fact]
    public async Task AFolderGrantedToARoleIsTheRightOfTheRolesUsers()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "web-dmrole-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", tmp);
        var c = await _app.LoggedIn();
        string quarry = await NewRepo(c, "Quarry", 80);
        string blasting = (string)Ok(await WebApp.Post(c, "/api/DM/CreateFolder", ("fid", quarry), ("folderName", "Blasting")))["data"]["id"];
        string fuses = (string)Ok(await WebApp.Post(c, "/api/DM/CreateFolder", ("fid", quarry), ("folderName", "Fuses")))["data"]["id"];
        var st = AsAdmin();
        int vik = NewUser(st, "vik");
        var roles = new VELTATRA.ESRoleRepo();
        roles.Connect(st);
        var role = new GARNEDOR.VeltaTra.ESRole { Name = "Blasters" };
        role.Users.Add(new GARNEDOR.VeltaTra.ESRoleUser { UserId = vik });
        Assert.True(roles.Save(role), roles.ErrDescription);
        string grant = $"[{{\"UserOrRole\":0,\"RoleId\":{role.Id},\"R\":true,\"C\":true,\"DeptIds\":\"\"}}]";
        Ok(await WebApp.Post(c, "/api/DM/SaveDMFolderAcl", ("fid", quarry), ("isInheritance", "false"), ("auth", grant)));
        Ok(await PostFile(c, "/api/DM/UploadNew", "charges", ("fid", blasting)));
        string docId = (string)Ok(await WebApp.Post(c, "/api/DM/AddFile", ("fid", blasting), ("fn", "spec.txt"), ("type", "0"), ("name", "Charges"), ("chkout", "false")))["data"]["docId"];

        c = await _app.LoggedIn(vik, "vik");
        var tree = Ok(await WebApp.Post(c, "/api/DM/GetFolders"))["data"]["treeData"];
        Assert.All(new[] { quarry, blasting, fuses }, id => Assert.Contains(tree, f => (string)f["id"] == id));
        Assert.Contains(Ok(await WebApp.Post(c, "/api/DM/GetDocs", ("fid", blasting), ("subDir", "0"), ("pageId", "1"), ("pageSize", "10")))["data"]["docs"], d => (string)d["id"] == docId);
        Ok(await PostFile(c, "/api/DM/UploadNew", "fuse list", ("fid", fuses)));
        Ok(await WebApp.Post(c, "/api/DM/AddFile", ("fid", fuses), ("fn", "spec.txt"), ("type", "0"), ("name", "Fuse list"), ("chkout", "false")));
        Directory.Delete(tmp, true);
    }

    /// <summary>Departments Casting, Core shop (under Casting) and Finishing (ESDeptRepo), the role Smiths (ESRoleRepo) with tove of Casting,
    /// yan of Core shop, ulf of Finishing and ivo of Finishing holding the role for Core shop, repository Vault's root folder granted to
    /// Smiths (SaveDMFolderAcl): R and C for Casting are tove's, yan's and ivo's (perm in GetFolders) and not ulf's; R for Casting and R
    /// and C for Finishing give each department its own; a grant with no departments reaches every user of the role.</summary>
    [Fact]
    public async Task AFolderGrantedToARoleForDepartmentsIsTheRightOfTheRolesUsersThere()
    {
        var c = await _app.LoggedIn();
        string vault = await NewRepo(c, "Vault", 110);
        var (depts, users, role) = RoleInDepts("Smiths", new[] { "Casting", "Core shop", "Finishing" }, new[] { "tove", "yan", "ulf", "ivo" }, 1);
        int casting = depts[0], finishing = depts[2];
        async Task<string[]> Rights(params (string deptIds, bool c)[] grants)
        {
            string auth = "[" + string.Join(",", grants.Select(g => $"{{\"UserOrRole\":0,\"RoleId\":{role},\"R\":true,\"C\":{(g.c ? "true" : "false")},\"DeptIds\":\"{g.deptIds}\"}}")) + "]";
            Ok(await WebApp.Post(c, "/api/DM/SaveDMFolderAcl", ("fid", vault), ("isInheritance", "false"), ("auth", auth)));
            var seen = new System.Collections.Generic.List<string>();
            foreach (var u in users)
            {
                var f = Ok(await WebApp.Post(await _app.LoggedIn(u.id, u.login), "/api/DM/GetFolders"))["data"]["treeData"].FirstOrDefault(f => (string)f["id"] == vault);
                seen.Add(f == null ? "" : ((bool)f["perm"]["r"] ? "R" : "") + ((bool)f["perm"]["c"] ? "C" : ""));
            }
            return seen.ToArray();
        }
        Assert.Equal(new[] { "RC", "RC", "", "RC" }, await Rights(($"{casting}", true)));
        Assert.Equal(new[] { "R", "R", "RC", "R" }, await Rights(($"{casting}", false), ($"{finishing}", true)));
        Assert.Equal(new[] { "R", "R", "R", "R" }, await Rights(("", false)));
    }

    /// <summary>Departments top, sub (under top) and other (ESDeptRepo; names given in that order) and a role (ESRoleRepo) of four users
    /// (logins given): of top, of sub, of other, and of other holding the role for the department served (0 top, 1 sub); returns the
    /// departments' ids, the users and the role's id.</summary>
    (int[] depts, (int id, string login)[] users, int role) RoleInDepts(string name, string[] deptNames, string[] logins, int served)
    {
        var st = AsAdmin();
        var repo = new ESDeptRepo();
        repo.Connect(st);
        int Dept(string n, int super = 0) { Assert.True(repo.Save(new ESDept { No = n, Name = n, SuperId = super }), repo.ErrDescription); return repo.MyObj.Id; }
        int top = Dept(deptNames[0]);
        int[] depts = { top, Dept(deptNames[1], top), Dept(deptNames[2]) };
        var users = logins.Select((l, i) => (id: NewUser(st, l, depts[Math.Min(i, 2)]), login: l)).ToArray();
        var roles = new VELTATRA.ESRoleRepo();
        roles.Connect(st);
        var role = new GARNEDOR.VeltaTra.ESRole { Name = name };
        foreach (var u in users) role.Users.Add(new GARNEDOR.VeltaTra.ESRoleUser { UserId = u.id, DeptScope = u == users[3] ? 1 : 0, DeptIds = $"{depts[served]}" });
        Assert.True(roles.Save(role), roles.ErrDescription);
        return (depts, users, role.Id);
    }

    /// <summary>The role Skippers (RoleInDepts: anna of Quay, pia of Pilotage under Quay, bo of Customs, carl of Customs holding
    /// the role for Quay; dora of Quay outside it), template Manifest (a flow; a case started by each user) granted R, C and
    /// CanWatchWfProc by Module/SaveTmpAuth, subject Deck (Frame/SaveSubject), mobile menu Berths (MbMenu/SaveMenuAcl) and query Ladings
    /// (Module/SaveQryAuth, read back with its departments by GetQry) granted to Skippers for Quay: anna, pia and carl list the
    /// template's cases (L, Form/GetData), have it and the query in the menu (M, Q: GetTempMenus), may fill it (F, User/GetTmps), open a
    /// case up to the template permit (O, RepCase/CaseOpen's R84217, not the right's R53112), see the flow of their done item (W,
    /// Mb/DoneList), have the subject (S, User/GetOpt), the menu (V, Mb/Valid) and the query's print (P, Form/QryData); bo none of these.
    /// Granted for Customs they are bo's alone, with no departments the four's.</summary>
    [Fact]
    public async Task GrantsToARoleForDepartmentsAreTheRightsOfTheRolesUsersThere()
    {
        await _app.LoggedIn(); // the designer's session
        var st = AsAdmin();
        var (depts, users, role) = RoleInDepts("Skippers", new[] { "Quay", "Pilotage", "Customs" }, new[] { "anna", "pia", "bo", "carl" }, 0);
        users = users.Append((NewUser(st, "dora", depts[0]), "dora")).ToArray();
        var check = new cWfTask { TName = "Check", ShapeName = "t2", TType = CESEnum_wfTaskType.normalTask };
        check.Auth.AuthType = CESEnum_wfAuthType.Assign;
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt, t => SaveFlow(st, t.RtId, check), "Manifest");
        var cases = new System.Collections.Generic.List<string>();
        foreach (var u in users)
        {
            await _app.LoggedIn(u.id, u.login); // the operator cESM finds by the session
            cases.Add(CaseEngineTests.StartCase(st, tmp.RtId, $"{check.TId}-1", out _));
        }
        string fill = (string)Ok(await WebApp.Post(await _app.LoggedIn(users[0].id, users[0].login), "/api/Mb/DoneSummary"))["data"].Single(d => (string)d["rtName"] == "Manifest")["taskId"];
        var c = await _app.LoggedIn();
        c.DefaultRequestHeaders.Referrer = new Uri("http://localhost/m/"); // the mobile designer's page
        Ok(await WebApp.Post(c, "/api/MbMenu/SaveMenu", ("menuStr", "{\"MenuName\":\"Berths\",\"Valid\":true}")));
        string menu = (string)Ok(await WebApp.Post(c, "/api/MbMenu/GetMenus"))["data"].Single(m => (string)m["menuName"] == "Berths")["menuId"];
        (string, string)[] deck = { ("name", "Deck"), ("designers[0].Id", "1"), ("designers[0].Name", "Admin"), ("designers[0].Dgn", "true") };
        Ok(await WebApp.Post(c, "/api/Frame/SaveSubject", deck.Append(("id", "0")).ToArray()));
        string subject = (string)Ok(await WebApp.Post(c, "/api/Frame/GetSubjects"))["data"].Single(s => (string)s["name"] == "Deck")["id"];
        string f = "tbls[t" + rtt.DtId + "].Flds[0].";
        string qry = (string)Ok(await WebApp.Post(c, "/api/Module/SaveQry", ("name", "Ladings"), ("no", "LD1"), ("parent", "0"), ("ds.DtId", rtt.DtId.ToString()), ("ds.DtName", rtt.Name),
            (f + "FldId", rtt.Fields[0].BaseFldId.ToString()), (f + "FldName", "Item"), (f + "BaseType", ((int)CESEnum_BaseType.esBaseTypeString).ToString())))["data"]["id"];
        async Task<string[]> Rights(string deptIds)
        {
            (string, string)[] auth = { ("auths[0].AuthBy", "0"), ("auths[0].Id", $"{role}"), ("auths[0].DeptScope", deptIds == "" ? "0" : "1"), ("auths[0].DeptIds", deptIds),
                ("auths[0].R", "true"), ("auths[0].C", "true"), ("auths[0].CanWatchWfProc", "true"), ("auths[0].Prt", "true") };
            Ok(await WebApp.Post(c, "/api/Module/SaveTmpAuth", auth.Append(("rtId", tmp.RtId)).ToArray()));
            Ok(await WebApp.Post(c, "/api/Frame/SaveSubject", auth.Concat(deck).Append(("id", subject)).ToArray()));
            Ok(await WebApp.Post(c, "/api/MbMenu/SaveMenuAcl", auth.Append(("menuId", menu)).Append(("useAuth", "true")).ToArray()));
            Ok(await WebApp.Post(c, "/api/Module/SaveQryAuth", auth.Append(("id", qry)).ToArray()));
            Assert.Equal(deptIds, (string)Assert.Single(Ok(await WebApp.Post(c, "/api/Module/GetQry", ("id", qry)))["data"]["acl"])["deptIds"]);
            var seen = new System.Collections.Generic.List<string>();
            foreach (var u in users)
            {
                var uc = await _app.LoggedIn(u.id, u.login);
                var menus = (await WebApp.Post(uc, "/api/Form/GetTempMenus"))["data"]?["tree"]?.SelectMany(m => m["children"]).Select(m => (string)m["id"]).ToArray() ?? new string[0];
                var open = await WebApp.Post(uc, "/api/RepCase/CaseOpen", ("rcId", cases[0]), ("read", "1"));
                Assert.True((string)open["msg"] is "Undefined Resource R84217" or "Undefined Resource R53112", open.ToString());
                bool[] has = {
                    (await WebApp.Post(uc, "/api/Form/GetData", ("rtId", tmp.RtId)))["data"]?["data"]?.Any(r => (string)((JObject)r).GetValue("_rcId", StringComparison.OrdinalIgnoreCase) == cases[0]) == true,
                    menus.Contains(tmp.RtId),
                    Ok(await WebApp.Post(uc, "/api/User/GetTmps"))["data"]["tmps"].Any(t => (string)t["rtId"] == tmp.RtId),
                    (string)open["msg"] == "Undefined Resource R84217",
                    ((string)Ok(await WebApp.Post(uc, "/api/Mb/DoneList", ("taskId", fill)))["data"]["wis"].Single()["url"]).Contains("canWatchWfProc=1"),
                    Ok(await WebApp.Post(uc, "/api/User/GetOpt"))["data"]["banners"].Any(b => (string)b["bannerName"] == "Deck"),
                    Ok(await WebApp.Post(uc, "/api/Mb/Valid"))["data"]["menus"].Any(m => (string)m["menuName"] == "Berths"),
                    menus.Contains(qry),
                    (await WebApp.Post(uc, "/api/Form/QryData", ("id", qry)))["data"]?["print"]?.Value<bool>() == true }; // no row of his rights: no query (R37201)
                seen.Add(string.Concat(has.Select((h, i) => h ? "LMFOWSVQP"[i].ToString() : "")));
            }
            return seen.ToArray();
        }
        Assert.Equal(new[] { "LMFOWSVQP", "LMFOWSVQP", "", "LMFOWSVQP", "" }, await Rights($"{depts[0]}"));
        Assert.Equal(new[] { "", "", "LMFOWSVQP", "", "" }, await Rights($"{depts[2]}"));
        Assert.Equal(new[] { "LMFOWSVQP", "LMFOWSVQP", "LMFOWSVQP", "LMFOWSVQP", "" }, await Rights(""));
    }

    /// <summary>Repository Kilns: glazes (spec.txt) checked in twice, then renamed glaze-book.csv (RenameDoc): from another session,
    /// Open of version 1 and of 2 gives each version's content under its own name, and SaveAs of version 1 its content.</summary>
    [Fact]
    public async Task AVersionFromBeforeARenameOpensAndIsSavedAs()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "web-dmver-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", tmp);
        var c = await _app.LoggedIn();
        string kilns = await NewRepo(c, "Kilns", 90);
        Ok(await PostFile(c, "/api/DM/UploadNew", "celadon", ("fid", kilns)));
        string docId = (string)Ok(await WebApp.Post(c, "/api/DM/AddFile", ("fid", kilns), ("fn", "spec.txt"), ("type", "0"), ("name", "Glazes"), ("chkout", "false")))["data"]["docId"];
        Ok(await WebApp.Post(c, "/api/DM/CheckOut", ("docId", docId)));
        Ok(await PostFile(c, "/api/DM/Upload", "celadon, tenmoku", ("docId", docId)));
        Ok(await WebApp.Post(c, "/api/DM/CheckIn", ("docId", docId), ("mark", "tenmoku"), ("kc", "false")));
        Ok(await WebApp.Post(c, "/api/DM/RenameDoc", ("list[0].DocId", docId), ("list[0].DocName", "Glazes"), ("list[0].FilenameUser", "glaze-book.csv")));

        c = await _app.LoggedIn();
        foreach (var (ver, text) in new[] { (1, "celadon"), (2, "celadon, tenmoku") })
        {
            var opened = await c.PostAsync($"/api/DM/Open?docId={docId}&ver={ver}", null);
            Assert.Equal((text, "spec.txt"), (await opened.Content.ReadAsStringAsync(), opened.Content.Headers.ContentDisposition?.FileName));
        }
        var saved = Ok(await WebApp.Post(c, "/api/DM/SaveAs", ("ids[0]", docId), ("ver", "1")));
        Assert.Equal("celadon", new StreamReader(await WebFormTests.Exported(c, (string)saved["data"]["token"])).ReadToEnd());
        Directory.Delete(tmp, true);
    }

    [Fact]
    public async Task ASharedFolderGrantedToTheUserIsListedAndBrowsed()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "web-nfs-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", tmp);
        Directory.CreateDirectory(Path.Combine(tmp, "share", "team", "share", "team"));
        File.WriteAllText(Path.Combine(tmp, "share", "team", "plan.txt"), "plan");
        var c = await _app.LoggedIn();
        var servers = new NFSServerRepo();
        servers.Connect(_app.St);
        var server = new cNFSServer { ServerName = "Files", Ip = "127.0.0.1", Port = 8888 };
        Assert.True(servers.Save(server), servers.ErrDescription);
        var folders = new NFSFolderRepo();
        folders.Connect(_app.St);
        var folder = new cNFSFolder { FolderName = "Team", Path = "/share/team", ServerId = server.ServerId };
        folder.Acl.Add(new cNFSFolderAci { UserId = 1, ListSub = true, DownLoadFile = true });
        Assert.True(folders.SetAcl(folder), folders.ErrDescription);

        Assert.Contains(Ok(await WebApp.Post(c, "/api/Nfs/GetServers"))["data"], f => (string)f["name"] == "Team");
        Assert.Contains(Ok(await WebApp.Post(c, "/api/Nfs/List", ("path", "Team")))["data"]["list"], f => (string)f["name"] == "plan.txt");
        Assert.Equal("plan", await c.GetStringAsync("/api/Nfs/Open?type=link&path=Team/plan.txt")); // a link to it opens it
        // A folder in it named as the share's own path keeps its path under the share.
        Assert.Contains(Ok(await WebApp.Post(c, "/api/Nfs/List", ("path", "Team|/share")))["data"]["list"], f => (string)f["path"] == "Team|/share/team");
        Directory.Delete(tmp, true);
    }

    /// <summary>A second file server under a name already taken is not stored, and Save says so.</summary>
    [Fact]
    public void ASecondFileServerOfTheSameNameIsRefused()
    {
        var servers = new NFSServerRepo();
        servers.Connect(_app.St);
        Assert.True(servers.Save(new cNFSServer { ServerName = "Archive", Ip = "127.0.0.1", Port = 8888 }), servers.ErrDescription);
        Assert.False(servers.Save(new cNFSServer { ServerName = "Archive", Ip = "127.0.0.2", Port = 8888 }));
    }

    /// <summary>A file server read by an id that no server has is an empty server, not one taken for stored.</summary>
    [Fact]
    public void AFileServerReadByAnIdNoServerHasIsEmpty()
    {
        var servers = new NFSServerRepo();
        servers.Connect(_app.St);
        var server = servers.GetOne(987654);
        Assert.True(server != null && !server.ExistsInDB && server.ServerId == 0, servers.ErrDescription);
    }

    /// <summary>The file servers of the applications ESApp1 and ESApp2 listed (GetAllAppsServers) leave the repository on its own
    /// application: a server saved next is in ESApp1, not in ESApp2.</summary>
    [Fact]
    public void AFileServerSavedAfterAllApplicationsServersAreListedIsInItsOwnApplication()
    {
        var st = AreaDb.St("es_nfs_apps");
        InstallSchemaTests.AppDb("es_nfs_apps", "ESApp2");
        InstallSchemaTests.Db("es_nfs_apps", "ESApp2");
        SyncServerTests.Sql("es_nfs_apps", "insert into essystem.ES_Application (AppId, AppName, Db) values (1, 'App1', 'ESApp1'), (2, 'App2', 'ESApp2')");
        var servers = new NFSServerRepo();
        servers.Connect(st);
        Assert.NotNull(servers.GetAllAppsServers());
        Assert.True(servers.Save(new cNFSServer { ServerName = "Depot", Ip = "127.0.0.1", Port = 8888 }), servers.ErrDescription);
        Assert.Equal(1L, TestDb.Scalar("es_nfs_apps", "select count(*) from esapp1.ES_NFSServer where ServerName = 'Depot'"));
    }

    /// <summary>A template's saved cases are listed to relate a document to (GetTmpRelFormList: the template's list query).</summary>
    [Fact]
    public async Task ATemplatesCasesAreListedToRelateADocumentTo()
    {
        var st = _app.St;
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        cTmp tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt, name: "Parts");
        TestDb.Scalar("es_web", $"insert into esapp1.ES_Acl (ObjId, RtId, UserId, R) values ({tmp.ObjId}, '{tmp.RtId}', 1, 1)");
        string rcId = CaseEngineTests.SaveCase(st, tmp, rtt, "rel1", "Bolt", 3);

        var c = await _app.LoggedIn();
        var listed = Ok(await WebApp.Post(c, "/api/DM/GetTmpRelFormList", ("rtId", tmp.RtId), ("pageId", "1"), ("pageSize", "10")));
        Assert.Equal(rcId, (string)listed["data"]["dt"].Single()["_rcId"]);
    }

    /// <summary>A to-do message queued for the user (ESImQ) is delivered by the IM server (004's, started as its host does, ImServerRun)
    /// once the web session joins it (GetIm, ImClient over TCP), and listed by GetImMsg (the setting WebSocketType 2: the
    /// browser polls instead of a push socket).</summary>
    [Fact]
    public async Task AMessageSentToTheUserIsListedInItsWebSession()
    {
        int port = ImServerRun.Shared.Value.Port;
        SyncServerTests.PointServerIni("es_web");
        var c = await _app.LoggedIn();
        TestDb.Scalar("es_web", $"update essystem.ES_SysInfo set UseIm = 1, ImListenPort = {port} where Id = 1");
        EsWeb::App.Config["AppSettings:WebSocketType"] = "2";
        EsWeb::App._appSettings = null;
        try
        {
            var q = new ESImQ();
            q.Connect(_app.St);
            q.Push(new ESBase.CESType_Im { UserId = 1, AppId = 1, ImBody = "Please approve", CreTime = DateTime.Now, SendTime = DateTime.Now,
                SourceType = CESEnum_ImQSourceType.wfTodo, FromDisp = "B", UserLogin = "Admin", UserName = "Admin" }, false, true);
            Assert.True((bool)Ok(await WebApp.Post(c, "/api/Im/GetIm"))["data"]["exist"]);
            var listed = Ok(await WebApp.Post(c, "/api/Im/GetImMsg", ("wt", "20")));
            Assert.Contains("Please approve", listed["data"].ToString());
        }
        finally
        {
            EsWeb::App.Config["AppSettings:WebSocketType"] = "1";
            EsWeb::App._appSettings = null;
        }
    }
}
