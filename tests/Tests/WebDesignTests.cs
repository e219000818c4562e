extern alias EsWeb;
using System;
using System.Linq;
using ESCore;
using ESDCore;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The web API's template management, template design and components through its routes,
/// for the session WebApp makes behind the login check (an edition with design, feature 7).</summary>
public class WebDesignTests : IClassFixture<WebApp>
{
    readonly WebApp _app;
    public WebDesignTests(WebApp app) { _app = app; }

    /// <summary>A new template (api/Module/SaveTmp, from the blank workbook) with a table "Orders" of two fields,
    /// as the spreadsheet designer adds it (the web API has no route that adds a table); the web designer
    /// sets the table's alias (SaveTable) and reads the table back (GetDataFlds). The fields given stand for Item and Qty.
    /// Returns the template id and the table.</summary>
    async Task<(string rtId, JObject table)> NewTmp(System.Net.Http.HttpClient c, string name, string parent = "0", params ESRtField[] fields)
    {
        var saved = await WebApp.Post(c, "/api/Module/SaveTmp", ("name", name), ("no", name), ("parent", parent));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        string rtId = (string)saved["data"]["rtId"];
        var rtt = new ESRtTable { RtId = rtId, Name = name + "_Orders", Style = CESEnum_TabStyle.simple };
        foreach (var fld in fields.Length > 0 ? fields : new[] { new ESRtField { Name = "Item", RealName = "Item", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50 },
            new ESRtField { Name = "Qty", RealName = "Qty", BaseType = CESEnum_BaseType.esBaseTypeNum } })
            rtt.Fields.Add(fld);
        var rtRepo = new ESRtTableRepo();
        rtRepo.Connect(_app.St);
        Assert.True(rtRepo.Add(ref rtt, true), rtRepo.ErrDescription);
        var set = await WebApp.Post(c, "/api/TmpDesign/SaveTable", ("RttId", rtt.Id.ToString()), ("Name", rtt.Name), ("Alias", "Order lines"));
        Assert.True(0 == (int)set["ret"], set.ToString());
        var read = await WebApp.Post(c, "/api/TmpDesign/GetDataFlds", ("RtId", rtId));
        return (rtId, (JObject)((JArray)read["data"]).Single());
    }

    /// <summary>An init-data task: the workbook's rows set as the task of Stores, whose key Sku is a number (Form/SaveInitData
    /// by a task), saved (TmpDesign/SaveInitDataTask, daily) under the template's name, read back (GetInitDataTask), saved again as the
    /// same task with one pending run, and run as the task server runs it (ESTaskScheRepo's own selection, behind the licence
    /// feature check) make a case of each row; its next run is pending and found again. So too for more rows than one batch of the load.</summary>
    [Theory]
    [InlineData("Stores", 2)]
    [InlineData("Depots", 5001)]
    public async Task AnInitDataTaskIsSavedReadBackSavedAgainAndRun(string tmp, int n)
    {
        var c = await _app.LoggedIn();
        var st = _app.St;
        var (rtId, table) = await NewTmp(c, tmp, "0", new ESRtField { Name = "Sku", RealName = "Sku", BaseType = CESEnum_BaseType.esBaseTypeNum, InnerType = "int", IsPk = true },
            new ESRtField { Name = "Site", RealName = "Site", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)" });
        var rtRepo = new ESRtTableRepo();
        rtRepo.Connect(st);
        var rows = Enumerable.Range(101, n).Select(i => new[] { i.ToString(), i % 2 == 1 ? "North" : "South" }).ToArray();
        var set = await WebFormTests.Import(c, rtId, rtRepo.GetOne((int)table["id"]), tmp, rows.Prepend(new[] { "Sku", "Site" }).ToArray(), ("callByTask", "true"));
        var json = new JObject { ["XmlData"] = System.Uri.EscapeDataString((string)set["data"]["taskId"]), ["Schedule"] = new JObject { ["Cycle"] = 4 } };
        string name = $"tmp_dgn_initdatatask_{rtId}({tmp})";
        for (int i = 0; i < 2; i++) // saved, and saved again as the same task
        {
            var saved = await WebApp.Post(c, "/api/TmpDesign/SaveInitDataTask", ("RtId", rtId), ("Cycle", "4"), ("CycleNum", "1"), ("TimesOneDay", "1"), ("postJson", System.Uri.EscapeDataString(json.ToString())));
            Assert.True("Undefined Resource R39300" == (string)saved["msg"], saved.ToString()); // the notice to the application server after the save, refused here
            Assert.Equal(1L, TestDb.Scalar("es_web", $"select count(*) from esapp1.ES_AutoTask where TaskName = '{name}'"));
        }
        string pending = $"select count(*) from essystem.ES_TaskSche where State = 0 and TaskId = (select TaskId from esapp1.ES_AutoTask where TaskName = '{name}')";
        Assert.Equal(1L, TestDb.Scalar("es_web", pending));
        var read = await WebApp.Post(c, "/api/TmpDesign/GetInitDataTask", ("RtId", rtId));
        Assert.True(name == (string)read["data"]["name"], read.ToString());
        (st.db, st.loginInfo.feature) = ("ESSystem", 7); // the server's state once the licence check passed
        var sche = new EsWeb::ESTaskScheRepo();
        sche.Connect(st);
        Assert.True(sche.getFstSch(true) > 0 && sche.DB == "ESApp1", sche.ErrDescription);
        double first = sche.pTime;
        int rmd = 0;
        string wiMsg = "";
        Assert.True(sche.Exec(ref rmd, ref wiMsg), sche.ErrDescription);
        Assert.True(sche.getFstSch(true) > 0 && sche.pTime > first, sche.ErrDescription);
        Assert.Equal(1L, TestDb.Scalar("es_web", pending));
        Assert.Equal(string.Join(",", rows.Select(r => r[0] + " " + r[1])), TestDb.Scalar("es_web", $"select string_agg(sku || ' ' || site, ',' order by sku) from esapp1.{tmp.ToLower()}_orders where excelserverrcid is not null"));
    }

    [Fact]
    public async Task ATemplateWithATableOfTwoFieldsIsReadBack()
    {
        var c = await _app.LoggedIn();
        var (rtId, table) = await NewTmp(c, "Tpl1");
        Assert.Equal("Order lines", (string)table["alias"]);
        Assert.Equal(new[] { "Item", "Qty" }, table["fields"].Select(f => (string)f["name"]).ToArray());
        var tmp = await WebApp.Post(c, "/api/Module/GetTmp", ("rtId", rtId));
        Assert.True(0 == (int)tmp["ret"], tmp.ToString());
        Assert.Equal("Tpl1", (string)tmp["data"]["rtName"]);
    }

    /// <summary>A new template in a class (api/Module/SaveClass, SaveTmp) is its creator's to design: the report designer's
    /// lists (GetAllTmpTbs) give its table (ES_v_TmpDesigner) and, in the menu, the template in its class's folder (ES_v_DesignerMenu).</summary>
    [Fact]
    public async Task ANewTemplateIsInItsDesignersListsUnderItsClass()
    {
        var c = await _app.LoggedIn();
        string cls = (string)(await WebApp.Post(c, "/api/Module/SaveClass", ("name", "DgnCls"), ("parent", "0")))["data"]["id"];
        var (rtId, table) = await NewTmp(c, "Tpl11", cls);
        var all = (await WebApp.Post(c, "/api/Module/GetAllTmpTbs"))["data"];
        Assert.Contains((string)table["name"], all["tmpTbs"].Select(t => (string)t["name"]));
        Assert.Equal(rtId, (string)all["menus"][0]["children"].Single(m => (string)m["name"] == "DgnCls")["children"].Single()["id"]);
    }

    /// <summary>A class's name (api/Module/SaveClass) is refused for a second class at the top level as under a parent, a class
    /// renamed keeps its creation time, and a class deleted (DeleteClass) is gone (GetClass).</summary>
    [Fact]
    public async Task AClassNameIsUniqueAtTheTopAndAClassDeletedIsGone()
    {
        var c = await _app.LoggedIn();
        Task<JObject> Save(string name, string parent) => WebApp.Post(c, "/api/Module/SaveClass", ("name", name), ("parent", parent));
        string top = (string)(await Save("Regions", "0"))["data"]["id"], north = (string)(await Save("North", top))["data"]["id"];
        Assert.Equal((-1, -1), ((int)(await Save("Regions", "0"))["ret"], (int)(await Save("North", top))["ret"]));
        // The program reads the time to the millisecond, and writes it back so.
        string creTime = $"select to_char(CreTime, 'YYYY-MM-DD HH24:MI:SS.MS') from esapp1.ES_TmpClass where ClassId = {north}";
        var cre = TestDb.Scalar("es_web", creTime);
        Assert.Equal(0, (int)(await WebApp.Post(c, "/api/Module/SaveClass", ("name", "North1"), ("parent", top), ("id", north)))["ret"]);
        Assert.Equal(cre, TestDb.Scalar("es_web", creTime));
        foreach (string id in new[] { north, top })
        {
            var deleted = await WebApp.Post(c, "/api/Module/DeleteClass", ("id", id));
            Assert.True(0 == (int)deleted["ret"], deleted.ToString());
            Assert.Equal("", (string)(await WebApp.Post(c, "/api/Module/GetClass", ("id", id)))["data"]["name"]);
        }
    }

    /// <summary>A subject (Frame/SaveSubject) whose item, a template, is filtered by one of its fields shows the field by
    /// its name (GetSubject).</summary>
    [Fact]
    public async Task ASubjectsItemShowsTheFieldItIsFilteredBy()
    {
        var c = await _app.LoggedIn();
        var (rtId, table) = await NewTmp(c, "Subjects");
        var objId = TestDb.Scalar("es_web", $"select ObjId from esapp1.ES_Tmp where RtId = '{rtId}'");
        var saved = await WebApp.Post(c, "/api/Frame/SaveSubject", ("id", "0"), ("name", "Sales"), ("auths[0].AuthBy", "1"), ("auths[0].Id", "1"),
            ("designers[0].Id", "1"), ("designers[0].Name", "Admin"), ("designers[0].Dgn", "true"), ("items[0].Id", objId.ToString()), ("items[0].Name", "Subjects"),
            ("items[0].FilterFldId", (string)table["fields"].Single(f => (string)f["name"] == "Item")["id"]));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var id = TestDb.Scalar("es_web", "select BannerId from esapp1.ES_Banner where BannerName = 'Sales'");
        var subject = await WebApp.Post(c, "/api/Frame/GetSubject", ("id", id.ToString()));
        Assert.True("Subjects_Orders.Item" == (string)subject["data"]?["subs"]?[0]?["filterFldName"], subject.ToString());
    }

    /// <summary>The rule's condition is verified against the template's table (api/Module/SetExp); a wrong one
    /// is refused; the rule is added (SaveWBFormula) and listed with the template's rules (GetRuleList).</summary>
    [Fact]
    public async Task ARuleAddedToATemplateIsVerifiedAndListed()
    {
        var c = await _app.LoggedIn();
        var (rtId, table) = await NewTmp(c, "Tpl2");
        string dt = (string)table["name"];
        var ok = await WebApp.Post(c, "/api/Module/SetExp", ("exp", dt + ".Qty > 0"), ("useFor", "7"), ("rtId", rtId), ("tabs", ""));
        Assert.True(0 == (int)ok["ret"], ok.ToString());
        var bad = await WebApp.Post(c, "/api/Module/SetExp", ("exp", "(" + dt + ".Qty > 0"), ("useFor", "7"), ("rtId", rtId), ("tabs", ""));
        Assert.NotEqual(0, (int)bad["ret"]);
        string rule = new JObject { ["RuleName"] = "QtyPositive", ["Op"] = "0", ["DtIdDest"] = table["dtId"], ["DtNameDest"] = dt, ["FilterCond"] = dt + ".Qty > 0", ["SetManner"] = new JArray() }.ToString();
        var added = await WebApp.Post(c, "/api/TmpDesign/SaveWBFormula", ("ruleType", ((int)Enum_RuleType.CELL_JS).ToString()), ("rtId", rtId), ("ruleId", ""),
            ("rule", System.Web.HttpUtility.UrlEncode(rule)), ("tabs", "[{\"Id\":" + (int)table["dtId"] + "}]"));
        Assert.True(0 == (int)added["ret"], added.ToString());
        var list = await WebApp.Post(c, "/api/TmpDesign/GetRuleList", ("rtid", rtId));
        Assert.Contains("QtyPositive", list["data"]["esRules"].Select(r => (string)r["ruleName"]));
        var rules = new BRARIMEX.Core.RuleBase.cRuleBaseRepo(); // the template's update rules as a form of it reads them (WebBookRepo.GetTmpDesignInfo)
        rules.Connect(_app.St);
        var upd = rules.GetAll(new ESMetaDLL.Core20.CESType_FilterRule { rtIds = rtId, RuleType = "", SuperRuleType = 2 }).Cast<cRuleBase>().Single();
        Assert.Equal(("QtyPositive", dt), (upd.RuleName, upd.DtNameDest));
    }

    /// <summary>A procedure rule (TmpDesign/SaveRuleProcedure) whose output parameter fills Qty is read back (GetRuleProcedure)
    /// with its name, its destination table and its parameter's field.</summary>
    [Fact]
    public async Task AProcedureRuleSavedIsReadBackWithItsTableAndParameter()
    {
        var c = await _app.LoggedIn();
        var (rtId, table) = await NewTmp(c, "ProcTpl");
        int qty = (int)table["fields"].Single(f => (string)f["name"] == "Qty")["id"];
        string rule = new JObject { ["RuleName"] = "QtyByProc", ["RttIdDest"] = table["id"], ["SqlObjectInfo"] = new JObject { ["Name"] = "es_p_qty" },
            ["ParamSet"] = new JArray(new JObject { ["Name"] = "q", ["DataType"] = "int", ["IsOutput"] = true, ["FillItem"] = new JObject { ["RtfIdDest"] = qty } }) }.ToString();
        var saved = await WebApp.Post(c, "/api/TmpDesign/SaveRuleProcedure", ("rtId", rtId), ("ruleId", ""), ("ruleType", ((int)Enum_RuleType.eRuleProcedureQry).ToString()),
            ("rule", System.Web.HttpUtility.UrlEncode(rule)), ("conds", "[]"), ("tabs", "[]"), ("fillMannerInfo", "{}"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        string ruleId = (string)TestDb.Scalar("es_web", $"select RuleId from esapp1.ES_Rules where RtId = '{rtId}' and RuleName = 'QtyByProc'");
        var read = await WebApp.Post(c, "/api/TmpDesign/GetRuleProcedure", ("ruleId", ruleId), ("rtId", rtId), ("ruleType", ((int)Enum_RuleType.eRuleProcedureQry).ToString()));
        Assert.True(0 == (int)read["ret"], read.ToString());
        var got = read["data"]["rule"];
        Assert.Equal(("QtyByProc", (string)table["name"], "Qty"), ((string)got["ruleName"], (string)got["dtNameDest"], (string)got["paramSet"].Single()["fillItem"]["fldName"]));
    }

    /// <summary>A text-message fill command saved on a template's table (Module/SaveSmFill) is read back with the template
    /// (GetSmFill) under its name.</summary>
    [Fact]
    public async Task ATextMessageFillCommandSavedIsReadBackByName()
    {
        var c = await _app.LoggedIn();
        var (rtId, table) = await NewTmp(c, "SmsTpl");
        string spec = table["id"] + "," + string.Join(",", table["fields"].Select(f => (string)f["id"]));
        var saved = await WebApp.Post(c, "/api/Module/SaveSmFill", ("cmdId", "0"), ("rtId", rtId), ("cmd", "ORDER"), ("spec", spec), ("t", ";"), ("r", "/"), ("f", ","));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var read = await WebApp.Post(c, "/api/Module/GetSmFill", ("rtId", rtId));
        Assert.Equal("ORDER", (string)read["data"]["fill"]["name"]);
    }

    /// <summary>A workflow drawn in the designer, "Fill" then "Check" with a blue line between them, saved (api/TmpDesign/SaveWorkFlow);
    /// checkAuth, checkDl, checkNotices and checkTrans are the rights, deadline, notices and data updates (of a transfer step) of "Check" as the designer sends them.</summary>
    internal static async Task SaveFlow(System.Net.Http.HttpClient c, string rtId, string checkAuth = "{\"Scopes\":[]}", string checkDl = "{}", string checkNotices = "[]", string checkTrans = "[]")
    {
        string Task(string name, string shape, CESEnum_wfTaskType type, string auth, string dl, string notices, string trans = "[]") => $"{{\"TName\":\"{name}\",\"ShapeName\":\"{shape}\",\"TType\":{(int)type}," +
            $"\"Auth\":{auth},\"Rules\":[],\"DataTrans\":{trans},\"Flds\":[],\"Notices\":{notices},\"DLType\":{dl}}}";
        string Shape(string key, int x) => $"{{\"key\":\"{key}\",\"x\":{x},\"y\":10,\"w\":80,\"h\":40,\"lines\":\"r1\"}}";
        var saved = await WebApp.Post(c, "/api/TmpDesign/SaveWorkFlow", ("rtId", rtId), ("pId", "0"),
            ("wfJson", $"{{\"RtId\":\"{rtId}\",\"PName\":\"Orders flow\",\"Links\":[{{\"ShapeName\":\"r1\",\"FromTaskName\":\"Fill\",\"ToTaskName\":\"Check\"}}]}}"),
            ("wtJson", $"[{Task("Fill", "t1", CESEnum_wfTaskType.startTask, "{\"Scopes\":[]}", "{}", "[]")},{Task("Check", "t2", checkTrans == "[]" ? CESEnum_wfTaskType.normalTask : CESEnum_wfTaskType.transTask, checkAuth, checkDl, checkNotices, checkTrans)}]"),
            ("graphic", $"{{\"w\":800,\"h\":600,\"shapes\":[{Shape("t1", 10)},{Shape("t2", 200)}],\"lines\":[{{\"key\":\"r1\",\"startKey\":\"t1\",\"endKey\":\"t2\",\"movePoint\":[90,30,200,30],\"lColor\":\"#0000ff\"}}]}}"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
    }

    /// <summary>A workflow saved with an IM notice on "Check" (SaveFlow) is read back (GetWorkFlow) with its tasks, its line and its
    /// drawing, and the task's notice with the title and text saved, and its data update with its source table and field apart.</summary>
    [Fact]
    public async Task AWorkflowSavedIsReadBackWithItsDrawing()
    {
        var c = await _app.LoggedIn();
        var (rtId, table) = await NewTmp(c, "FlowTpl");
        string tName = (string)table["name"];
        await SaveFlow(c, rtId, checkNotices: $"[{{\"NoticeType\":{(int)CESEnum_wftNoticeType.news},\"NoticeTitle\":\"Order to check\",\"NoticeSpec\":\"Please check the order\"}}]",
            checkTrans: $"[{{\"DtNameFrom\":\"{tName}\",\"RtfNameFrom\":\"Item\",\"DtName\":\"{tName}\",\"RtfNameTo\":\"Qty\"}}]");
        var read = await WebApp.Post(c, "/api/TmpDesign/GetWorkFlow", ("rtId", rtId));
        var wf = read["data"];
        Assert.True(wf?["oGraphic"]?.HasValues == true, read.ToString());
        Assert.Equal(new[] { "t1", "t2" }, wf["oGraphic"]["shapes"].Select(s => (string)s["key"]));
        Assert.Equal("#0000ff", (string)wf["oGraphic"]["lines"].Single()["lColor"]);
        Assert.Equal(new[] { "Fill", "Check" }, wf["wfInDb"]["tasks"].Select(t => (string)t["tName"]));
        Assert.Equal("Fill Check", (string)wf["wfInDb"]["links"].Single()["fromTaskName"] + " " + wf["wfInDb"]["links"].Single()["toTaskName"]);
        var news = wf["wfInDb"]["tasks"].Single(t => (string)t["tName"] == "Check")["notices"].Single();
        Assert.Equal(("Order to check", "Please check the order"), ((string)news["noticeTitle"], (string)news["noticeSpec"]));
        var tran = wf["wfInDb"]["tasks"].Single(t => (string)t["tName"] == "Check")["dataTrans"].Single();
        Assert.Equal((tName, "Item"), ((string)tran["dtNameFrom"], (string)tran["rtfNameFrom"]));
        var (to, _) = await NewTmp(c, "FlowTo");
        var copy = await WebApp.Post(c, "/api/TmpDesign/CopyWorkFlow", ("rtId", to), ("cpyRtId", rtId));
        tran = copy["data"]["wfCpy"]["tasks"].Single(t => (string)t["tName"] == "Check")["dataTrans"].Single();
        Assert.Equal((tName, "Item"), ((string)tran["dtNameFrom"], (string)tran["rtfNameFrom"]));
    }

    /// <summary>A workflow copied (api/TmpDesign/CopyWorkFlow) into a template that has none yet gives the copy, of the source's name,
    /// with the tasks' rights (a user scope's users), deadline and notices saved on the source's.</summary>
    [Fact]
    public async Task AWorkflowCopiedIntoATemplateWithoutOneKeepsItsTasksDetail()
    {
        var c = await _app.LoggedIn();
        var (from, _) = await NewTmp(c, "CopyFrom");
        var (to, _) = await NewTmp(c, "CopyTo");
        await SaveFlow(c, from, $"{{\"AuthType\":{(int)CESEnum_wfAuthType.AssignInAuthScopes},\"ExceptCom\":true,\"Scopes\":[{{\"ScopeType\":{(int)CESEnum_wfScopeType.User},\"UserIds\":\"2,3\"}}]}}",
            $"{{\"IfDeadLine\":{(int)CESEnum_wfdlType.Dl_Td},\"TdNum\":2}}", $"[{{\"NoticeType\":{(int)CESEnum_wftNoticeType.news}}}]");
        var copy = await WebApp.Post(c, "/api/TmpDesign/CopyWorkFlow", ("rtId", to), ("cpyRtId", from));
        Assert.True(0 == (int)copy["ret"], copy.ToString());
        var check = copy["data"]["wfCpy"]["tasks"].Single(t => (string)t["tName"] == "Check");
        Assert.Equal(((int)CESEnum_wfAuthType.AssignInAuthScopes, true, "2,3"), ((int)check["auth"]["authType"], (bool)check["auth"]["exceptCom"], (string)check["auth"]["scopes"].Single()["userIds"]));
        Assert.Equal("Orders flow", (string)copy["data"]["wfCpy"]["pName"]);
        Assert.Equal(((int)CESEnum_wfdlType.Dl_Td, 2), ((int)check["dlType"]["ifDeadLine"], (int)check["dlType"]["tdNum"]));
        Assert.Equal((int)CESEnum_wftNoticeType.news, (int)check["notices"].Single()["noticeType"]);
    }

    /// <summary>The designer's test of a step's users (api/TmpDesign/TestTaskUser) for the role Approvers of the starter's department
    /// and the role Checkers of the sender's, with Starter of Sales and Sender of Stores: Approver (an approver of Sales) and
    /// Checker (a checker of Stores), not Approver2 of Stores nor Checker2 of Sales.</summary>
    [Fact]
    public async Task AStepsUsersByRoleAreThoseOfTheStartersAndTheSendersDepartments()
    {
        var c = await _app.LoggedIn();
        var depts = new ESDeptRepo();
        depts.Connect(_app.St);
        int Dept(string no) { Assert.True(depts.Save(new ESDept { No = no, Name = no }), depts.ErrDescription); return depts.MyObj.Id; }
        int sales = Dept("Sales"), stores = Dept("Stores");
        int User(string login, int dept) => WebWorkTests.NewUser(_app.St, login, dept);
        int starter = User("Starter", sales), sender = User("Sender", stores);
        TestDb.Scalar("es_web", "insert into esapp1.ES_Role (RoleId, RoleName) values (5301, 'Approvers'), (5302, 'Checkers');" +
            $" insert into esapp1.ES_UserRole (RoleId, UserId) values (5301, {User("Approver", sales)}), (5301, {User("Approver2", stores)})," +
            $" (5302, {User("Checker", stores)}), (5302, {User("Checker2", sales)})");
        string auth = $"{{\"AuthType\":{(int)CESEnum_wfAuthType.InAuthScopes},\"Scopes\":[{{\"ScopeType\":{(int)CESEnum_wfScopeType.job}}}]," +
            $"\"Roles\":[{{\"RoleId\":5301,\"DeptScope\":{(int)CESEnum_wfDeptScope.sameDeptAsCreator}}},{{\"RoleId\":5302,\"DeptScope\":{(int)CESEnum_wfDeptScope.sameDept}}}]}}";
        var found = await WebApp.Post(c, "/api/TmpDesign/TestTaskUser", ("wfAuth", auth), ("starterId", starter.ToString()), ("senderId", sender.ToString()));
        Assert.True(0 == (int)found["ret"], found.ToString());
        Assert.Equal(new[] { "Approver", "Checker" }, ((string)found["data"]["jsonStr"]).Split(',').Order());
    }

    /// <summary>A smart query saved (api/Module/SaveSmQry) is found again by its object id (GetSmQry) with its fills.</summary>
    [Fact]
    public async Task ASmartQuerySavedIsReadBack()
    {
        var c = await _app.LoggedIn();
        var (_, table) = await NewTmp(c, "Tpl4");
        string dt = (string)table["name"];
        var saved = await WebApp.Post(c, "/api/Module/SaveSmQry", ("id", "0"), ("cmd", "Sq1"), ("result", "{v1}"), ("ds", dt),
            ("filter", dt + ".Item = 'a'"), ("fills.Items[v1]", dt + ".Item"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var read = await WebApp.Post(c, "/api/Module/GetSmQry", ("objId", (string)saved["data"]["id"]));
        Assert.Equal(dt + ".Item", (string)read["data"]["qry"]["fills"]["items"]["v1"]);
    }

    /// <summary>The special query TIDE (SaveSmQry, "Level ${v1}" from the Qty of the row its typed item and minimum pick, tried
    /// first by ExecSmQry) granted (SaveSmQryAuth) to anna
    /// and to the role Pilots for Harbour, texted to the SMS centre (RenteRelSvr, with SaveSmsSetting's centre on, run as the README's host runs it) as it takes a received
    /// message: anna and rolf (Pilots, Harbour) get the answer queued to their numbers; siv (Pilots, Dock), ivar and an unknown number the
    /// refusal (R29203).</summary>
    [Fact]
    public async Task ASpecialQueryAnswersBySmsTheUsersItIsGrantedTo()
    {
        var c = await _app.LoggedIn();
        var (rtId, table) = await NewTmp(c, "Tide", "0", new ESRtField { Name = "Item", RealName = "Item", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)", IsPk = true },
            new ESRtField { Name = "Qty", RealName = "Qty", BaseType = CESEnum_BaseType.esBaseTypeNum, InnerType = "int" });
        string dt = (string)table["name"];
        var rtRepo = new ESRtTableRepo();
        rtRepo.Connect(_app.St);
        await WebFormTests.Import(c, rtId, rtRepo.GetOne((int)table["id"]), "Tide", new[] { new[] { "Item", "Qty" }, new[] { "Neap", "3" }, new[] { "Spring", "8" } });
        (string, string)[] tide = { ("cmd", "TIDE"), ("inputs.Items[item]", "2"), ("inputs.Items[min]", "1"), ("result", "Level ${v1}"), ("ds", dt),
            ("filter", dt + ".Item = @@input.item[S] and " + dt + ".Qty > @@input.min[N]"), ("fills.Items[v1]", dt + ".Qty") };
        Assert.Equal("Level 8", (string)WebWorkTests.Ok(await WebApp.Post(c, "/api/Module/ExecSmQry", tide.Append(("input", "TIDE#Spring#5")).ToArray()))["data"]["output"]);
        var saved = WebWorkTests.Ok(await WebApp.Post(c, "/api/Module/SaveSmQry", tide.Append(("id", "0")).ToArray()));
        string cmdId = (string)WebWorkTests.Ok(await WebApp.Post(c, "/api/Module/GetSmQry", ("objId", (string)saved["data"]["id"])))["data"]["qry"]["id"];
        var depts = new ESDeptRepo();
        depts.Connect(_app.St);
        int Dept(string name) { Assert.True(depts.Save(new ESDept { No = name, Name = name }), depts.ErrDescription); return depts.MyObj.Id; }
        int harbour = Dept("Harbour"), dock = Dept("Dock");
        var users = new ESUserRepo();
        users.Connect(_app.St);
        int User(string login, int dept, string phone)
        {
            var u = new ES.ESUser { Login = login, Name = login, DispName = login, DeptId = dept, MobilePhone = phone };
            Assert.True(users.Save(ref u), users.ErrDescription);
            return u.Id;
        }
        int anna = User("anna", harbour, "5550821");
        var role = new GARNEDOR.VeltaTra.ESRole { Name = "Pilots" };
        role.Users.Add(new GARNEDOR.VeltaTra.ESRoleUser { UserId = User("rolf", harbour, "5550822") });
        role.Users.Add(new GARNEDOR.VeltaTra.ESRoleUser { UserId = User("siv", dock, "5550823") });
        User("ivar", harbour, "5550824");
        var roles = new VELTATRA.ESRoleRepo();
        roles.Connect(_app.St);
        Assert.True(roles.Save(role), roles.ErrDescription);
        WebWorkTests.Ok(await WebApp.Post(c, "/api/Module/SaveSmQryAuth", ("id", cmdId), ("onlyAuth", "true"), ("auths[0].AuthBy", "1"), ("auths[0].Id", anna.ToString()),
            ("auths[0].Name", "anna"), ("auths[1].AuthBy", "0"), ("auths[1].Id", role.Id.ToString()), ("auths[1].Name", "Pilots"), ("auths[1].DeptIds", harbour.ToString())));
        var sa = _app.CreateClient();
        sa.DefaultRequestHeaders.Add("estoken", await sa.GetStringAsync("/test/login?db=ESSystem"));
        WebWorkTests.Ok(await WebApp.Post(sa, "/api/SysAdmin/SaveSmsSetting", ("ifUse", "true")));
        string[] phones = { "5550821", "5550822", "5550823", "5550824", "5550829" };
        // The messages as the centre receives them (no route writes ES_SmQRecv); anna's typed inputs pick the row, a wrong number is refused.
        foreach (var (p, text) in phones.Select(p => (p, "TIDE#Neap#1")).Concat(new[] { ("5550821", "TIDE#Spring#5"), ("5550821", "TIDE#Spring#x") }))
            TestDb.Scalar("es_web", $"insert into essystem.ES_SmQRecv (MobilePhone, SmText, CmdId, AppId, State) values ('{p}', '{text}', {cmdId}, 1, 1)");
        var svr = new EsWeb::ESSmsvr3.RenteRelSvr();
        Assert.True(svr.Init(), svr.ErrDesc);
        // The centre as the README's SMS host runs it: each SendSms call of its program, in order.
        string dir = AppContext.BaseDirectory;
        while (!System.IO.File.Exists(System.IO.Path.Combine(dir, "Program.slnx"))) dir = System.IO.Path.GetDirectoryName(dir);
        string host = System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "README.md")).Split("new ESSmsvr3.RenteRelSvr();")[1].Split("EOF")[0];
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(host, @"svr\.SendSms\((true)?\)"))
            Assert.True(svr.SendSms(m.Groups[1].Success));
        Assert.Equal(new[] { "Level 3|Level 8|Undefined Resource R29204", "Level 3", "Undefined Resource R29203", "Undefined Resource R29203", "Undefined Resource R29203" },
            phones.Select(p => TestDb.Scalar("es_web", $"select string_agg(SmText, '|' order by SmText) from essystem.ES_SmQSend where MobilePhone = '{p}'") as string).ToArray());
    }

    /// <summary>A standard dropdown list of fixed values (api/Component/SaveStdDropdown) is found among the
    /// standards (GetStdAll) and lists its items (ExecStdDropDown).</summary>
    [Fact]
    public async Task AStandardListCreatedListsItsItems()
    {
        var c = await _app.LoggedIn();
        var saved = await WebApp.Post(c, "/api/Component/SaveStdDropdown", ("id", "0"), ("name", "Colours"), ("parent", "0"), ("otherCanUpd", "true"),
            ("ds.DsType", "0"), ("valSet[0].Val", "red"), ("valSet[1].Val", "green"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var all = await WebApp.Post(c, "/api/Component/GetStdAll", ("type", ((int)CESEnum_StdType.StdDropDown).ToString()), ("parent", "0"));
        var std = all["data"].First(s => (string)s["name"] == "Colours");
        var items = await WebApp.Post(c, "/api/Component/ExecStdDropDown", ("stdId", (string)std["id"]));
        Assert.True(0 == (int)items["ret"], items.ToString());
        Assert.Equal(new[] { "red", "green" }, items["data"]["dt"].Select(r => (string)r.First.First).ToArray());
    }
    /// <summary>Polls an export or import run (api/File/ExportResult) until it ends; fails on its error.</summary>
    internal static async Task<JObject> Finished(System.Net.Http.HttpClient c, string tk)
    {
        for (int i = 0; ; i++)
        {
            var r = (JObject)(await WebApp.Post(c, "/api/File/ExportResult", ("tk", tk)))["data"];
            Assert.True(string.IsNullOrEmpty((string)r["err"]), r.ToString());
            if ((int)r["process"] == 100 || i == 60) return r;
            await Task.Delay(500);
        }
    }

    /// <summary>A template whose own watermark is an image (WaterMarkingUseType custom) is saved (cTmpRepo.UpdateProp) twice,
    /// as a designer saves again after a change: the second save keeps the image as the first did.</summary>
    [Fact]
    public async Task ATemplateWithAnImageWatermarkIsSavedAgain()
    {
        var (rtId, _) = await NewTmp(await _app.LoggedIn(), "Tpl12");
        var tmps = new cTmpRepo();
        tmps.Connect(_app.St);
        var tmp = tmps.GetOne(rtId);
        tmp.Prop.WaterMarkingUseType = CESEnum_WaterMarkingUseType.custom;
        tmp.Prop.ESWaterMarking.WaterMarking.Type = 1;
        tmp.Prop.ESWaterMarking.WaterMarking.ImageFormat = ".png";
        tmp.Prop.ESWaterMarking.WaterMarking.Image = new System.Drawing.Bitmap(4, 4);
        Assert.True(tmps.UpdateProp(ref tmp), tmps.ErrDescription);
        Assert.True(tmps.UpdateProp(ref tmp), tmps.ErrDescription);
        Assert.Equal(1L, TestDb.Scalar("es_web", $"select count(*) from esapp1.ES_TmpWaterMarking where RtId = '{rtId}' and WaterMarkingImage is not null"));
    }

    /// <summary>A template exported (api/Module/ExportTmpAsync, the package downloaded), deleted (DeleteTmp) and
    /// imported under a new number (the package uploaded, ImportTmpAsync) comes back with its table and fields. The template is one
    /// without a web page (IfMakeWeb off, as the desktop designer saves it): a web page's style is read behind
    /// the template permit (cTmpRepo.GetCss, modFile), whose stand-in refuses.</summary>
    [Fact]
    public async Task ATemplateExportedIsImportedBack()
    {
        var c = await _app.LoggedIn();
        var (rtId, table) = await NewTmp(c, "Tpl3");
        var tmps = new cTmpRepo();
        tmps.Connect(_app.St);
        Assert.True(tmps.UpdatePropMakeWeb(rtId, false), tmps.ErrDescription);
        // An action on Item that jumps to the field Qty and triggers the linked actions goes with the template.
        var rtRepo = new ESRtTableRepo();
        rtRepo.Connect(_app.St);
        var flds = rtRepo.GetRtTablesOnRt(rtId).SelectMany(tt => tt.Fields.ToList()).ToList();
        var acts = new VeltaTra.cTmpActionRepo();
        acts.Connect(_app.St);
        Assert.True(acts.Save(rtId, new System.Collections.Generic.List<TmpAction> { new TmpAction { ObjType = CESEnum_TmpActObjType.Fld, ObjId = flds.Single(f => f.Name == "Item").Id,
            Type = CESEnum_TmpActType.Page, JumpType = CESEnum_TmpActJumpType.ToField, Target = flds.Single(f => f.Name == "Qty").Id.ToString(), TriggerLink = true, Enable = true } }), acts.ErrDescription);
        var exp = await WebApp.Post(c, "/api/Module/ExportTmpAsync", ("rtId", rtId));
        string tk = (string)(await Finished(c, (string)exp["data"]["token"]))["token"];
        var zip = await c.GetByteArrayAsync("/api/File/DownloadFile?tk=" + tk);
        var del = await WebApp.Post(c, "/api/Module/DeleteTmp", ("rtId", rtId), ("rtName", "Tpl3"), ("pwd", ""));
        Assert.True(0 == (int)del["ret"], del.ToString());
        var form = new System.Net.Http.MultipartFormDataContent { { new System.Net.Http.ByteArrayContent(zip), "file", "Tpl3.zip" } };
        var up = JObject.Parse(await (await c.PostAsync("/api/File/Upload?unzip=true", form)).Content.ReadAsStringAsync());
        string key = (string)up["data"]["key"];
        await WebApp.Post(c, "/api/Module/ImportTmpAsync", ("tks", key), ("tmps[0].Name", "Tpl3"), ("tmps[0].Value", "Tpl3b"));
        string newId = (string)(await Finished(c, key))["name"];
        Assert.NotEqual(rtId, newId);
        var read = await WebApp.Post(c, "/api/TmpDesign/GetDataFlds", ("RtId", newId));
        // The fields come in the rows' order in ES_Rtfs, which the repository leaves to the database (no order by).
        Assert.Equal(new[] { "Item", "Qty" }, read["data"].Single()["fields"].Select(f => (string)f["name"]).Order().ToArray());
        Assert.True(Assert.Single(acts.GetList(newId)).TriggerLink);
    }

    /// <summary>A template deleted (DeleteTmp) takes its steps out of the console's resave tasks: a task whose one step is on it goes,
    /// a task with a step on another template too keeps that step, and a one-step task on the other template stays as it was.</summary>
    [Fact]
    public async Task ADeletedTemplateLeavesTheResaveStepsOfOtherTemplates()
    {
        var c = await _app.LoggedIn();
        var (rtA, _) = await NewTmp(c, "Resave1");
        var (rtB, _) = await NewTmp(c, "Resave2");
        var tasks = new VeltaTra.ESResaveTaskRepo();
        tasks.Connect(_app.St);
        foreach (var (name, rtIds) in new[] { ("ResaveA", new[] { rtA }), ("ResaveAB", new[] { rtA, rtB }), ("ResaveB", new[] { rtB }) })
        {
            var t = new VeltaTra.ESResaveTask { Name = name, TaskType = CESEnum_AutoTaskType.Resave,
                Schedule = new ZENMEFEN.ESCore.ESSchedule { Cycle = CESEnum_TimeUnit.tuDay, TimesOneDay = 1, StartTime = new DateTime(2000, 1, 1, 8, 0, 0) } };
            t.Steps.AddRange(rtIds.Select(r => new VeltaTra.CESType_ResaveStep { RtId = r }));
            Assert.True(tasks.Save(ref t), tasks.ErrDescription);
        }
        var del = await WebApp.Post(c, "/api/Module/DeleteTmp", ("rtId", rtA), ("rtName", "Resave1"), ("pwd", ""));
        Assert.True(0 == (int)del["ret"], del.ToString());
        Assert.Equal($"ResaveAB {rtB},ResaveB {rtB}", TestDb.Scalar("es_web", "select string_agg(a.TaskName || ' ' || coalesce(s.RtId, '-'), ',' order by a.TaskName) " +
            "from esapp1.ES_AutoTask a left join esapp1.ES_ResaveStep s on s.TaskId = a.TaskId where a.TaskName like 'Resave%'"));
    }

    /// <summary>A right on a query saved by the designer (api/Module/SaveQryAuth) is read back with the user's name
    /// (GetQry) and, for that user running the query, as its print right (api/Form/QryData). The query filtered on the
    /// running user's name or department gives mara (North10), tomas (South10) and the Admin each his own of Ledger10's imported cases.</summary>
    [Fact]
    public async Task AQueryRightSavedIsReadBackForItsUser()
    {
        var c = await _app.LoggedIn();
        var (rtId, table) = await NewTmp(c, "Ledger10", "0", new[] { "Item", "Clerk", "Unit" }.Select(n => new ESRtField { Name = n, RealName = n, BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)", IsPk = n == "Item" }).ToArray());
        var rtRepo = new ESRtTableRepo();
        rtRepo.Connect(_app.St);
        var rtt = rtRepo.GetOne((int)table["id"]);
        await WebFormTests.Import(c, rtId, rtt, "Ledger10", new[] { new[] { "Item", "Clerk", "Unit" }, new[] { "Bolt", "mara", "North10" }, new[] { "Cog", "tomas", "North10" },
            new[] { "Gear", "tomas", "South10" }, new[] { "Pin", "Admin", "South10" } });
        var depts = new ESDeptRepo();
        depts.Connect(_app.St);
        int Dept(string name) { Assert.True(depts.Save(new ESDept { No = name, Name = name }), depts.ErrDescription); return depts.MyObj.Id; }
        var users = new (int id, string login)[] { (1, "Admin"), (WebWorkTests.NewUser(_app.St, "mara", Dept("North10")), "mara"), (WebWorkTests.NewUser(_app.St, "tomas", Dept("South10")), "tomas") };
        string t = "tbls[t" + rtt.DtId + "].Flds[0].";
        var qry = await WebApp.Post(c, "/api/Module/SaveQry", ("name", "QryAuth1"), ("no", "QA1"), ("parent", "0"), ("ds.DtId", rtt.DtId.ToString()), ("ds.DtName", rtt.Name),
            ("ds.DtFilter", $"{rtt.Name}.Clerk = user_name or {rtt.Name}.Unit = depart_name"), (t + "FldId", rtt.Fields[0].BaseFldId.ToString()), (t + "FldName", "Item"), (t + "BaseType", ((int)CESEnum_BaseType.esBaseTypeString).ToString()));
        Assert.True(0 == (int)qry["ret"], qry.ToString());
        string id = (string)qry["data"]["id"];
        var saved = await WebApp.Post(c, "/api/Module/SaveQryAuth", users.SelectMany((u, i) => new[] { ($"auths[{i}].AuthBy", "1"), ($"auths[{i}].Id", u.id.ToString()), ($"auths[{i}].Prt", "true") })
            .Append(("id", id)).ToArray());
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        Assert.Equal(users.Select(u => u.login), (await WebApp.Post(c, "/api/Module/GetQry", ("id", id)))["data"]["acl"].Select(a => (string)a["name"]).Order());
        var rows = new System.Collections.Generic.List<string>();
        foreach (var u in users)
        {
            var data = await WebApp.Post(await _app.LoggedIn(u.id, u.login), "/api/Form/QryData", ("id", id));
            Assert.True(data["data"]?["print"]?.Value<bool>() == true, data.ToString());
            rows.Add(string.Join(",", data["data"]["data"].Select(r => (string)r.First.First).Order()));
        }
        Assert.Equal(new[] { "Pin", "Bolt,Cog", "Cog,Gear,Pin" }, rows);
    }

    /// <summary>A data type of 100 characters (api/Component/SaveDataType) is listed (GetDataTypeAll); an outbound web API
    /// with a path parameter and two response fields of that type (api/Module/SaveWebApi), in a folder (SaveWebApiClass), is
    /// listed under the folder with its name (GetWebApiList) and read back with its fields (GetWebApi), and the web API log setting is saved and read back;
    /// a web API run from its designer (ExecWebApi) answers the server's reply.</summary>
    [Fact]
    public async Task AWebApiDefinedIsReadBackWithItsFields()
    {
        var c = await _app.LoggedIn();
        var dt = await WebApp.Post(c, "/api/Component/SaveDataType", ("id", "0"), ("name", "Api_Str"), ("baseType", ((int)CESEnum_BaseType.FLD_CHAR).ToString()),
            ("dataLen", "100"), ("ignoreChar", ""), ("dataDec", "0"), ("matchPattern", ""), ("fileSizeLimit", ""), ("fileExt", ""), ("timeFmt", "0"),
            ("description", ""), ("otherCanDesign", "true"), ("autoCompress", "false"));
        Assert.True(0 == (int)dt["ret"], dt.ToString());
        Assert.Contains("Api_Str", (await WebApp.Post(c, "/api/Component/GetDataTypeAll"))["data"].Select(t => (string)t["name"]));
        string cls = (string)(await WebApp.Post(c, "/api/Module/SaveWebApiClass", ("name", "ApiCls"), ("parent", "0")))["data"].Single(t => (string)t["name"] == "ApiCls")["id"];
        var f = new System.Collections.Generic.List<(string, string)> { ("id", "0"), ("name", "Api1"), ("classId", cls), ("apiUrl", "http://localhost/orders/{id}"),
            ("method", "GET"), ("otherCanDesign", "true"), ("isDataSource", "false") };
        foreach (var (i, n) in new[] { (0, "a"), (1, "b") })
            f.AddRange(new[] { ($"resFlds[{i}].TabPath", "sample"), ($"resFlds[{i}].TabName", "_resp_t1"), ($"resFlds[{i}].FldPath", n), ($"resFlds[{i}].FldName", n), ($"resFlds[{i}].DataType", "Api_Str") });
        var saved = await WebApp.Post(c, "/api/Module/SaveWebApi", f.ToArray());
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        string id = (string)(await WebApp.Post(c, "/api/Module/GetWebApiList", ("parent", "0")))["data"].Single(a => (string)a["name"] == "Api1")["id"];
        Assert.Equal("ApiCls", (string)(await WebApp.Post(c, "/api/Module/GetWebApiList", ("parent", cls)))["data"].Single(a => (string)a["id"] == id)["classFullName"]);
        var read = await WebApp.Post(c, "/api/Module/GetWebApi", ("id", id));
        Assert.Equal(new[] { "a:Api_Str", "b:Api_Str" }, read["data"]["result"]["responseTabs"].Select(t => (string)t["fldName"] + ":" + (string)t["dataType"]).ToArray());
        Assert.True(0 == (int)(await WebApp.Post(c, "/api/Module/SaveWebApiLogSetting", ("keepTimeDays", "9"), ("saveResponse", "true")))["ret"]);
        Assert.Equal(9, (int)(await WebApp.Post(c, "/api/Module/GetWebApiLogSetting"))["data"]["keepTimeDays"]);
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        using var http = new System.Net.HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(async () => { var ctx = await http.GetContextAsync(); ctx.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes("{\"shelves\":3}")); ctx.Response.Close(); });
        Assert.True(0 == (int)(await WebApp.Post(c, "/api/Module/SaveWebApi", ("id", "0"), ("name", "Api2"), ("classId", cls), ("apiUrl", $"http://127.0.0.1:{port}/shelves"),
            ("method", "GET"), ("otherCanDesign", "true"), ("isDataSource", "false")))["ret"]);
        string id2 = (string)(await WebApp.Post(c, "/api/Module/GetWebApiList", ("parent", "0")))["data"].Single(a => (string)a["name"] == "Api2")["id"];
        var run = await WebApp.Post(c, "/api/Module/ExecWebApi", ("id", id2));
        Assert.True("{\"shelves\":3}" == (string)run["data"]?["result"], run.ToString());
    }

    /// <summary>An OpenApi key saved (api/Module/SaveOpenApi) is listed with GetToken put before its APIs (GetAllOpenApi).</summary>
    [Fact]
    public async Task AnOpenApiKeySavedIsListed()
    {
        var c = await _app.LoggedIn();
        var saved = await WebApp.Post(c, "/api/Module/SaveOpenApi", ("id", "0"), ("name", "K1"), ("enable", "true"), ("key", "k1"), ("secret", "s1"), ("apis[0]", "NewCase"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var key = (await WebApp.Post(c, "/api/Module/GetAllOpenApi"))["data"]["result"].Single(k => (string)k["keyName"] == "K1");
        Assert.Equal("GetToken,NewCase", (string)key["giveApis"]);
    }

    /// <summary>An automatic number (api/Component/SaveStdAutoId) and a standard tree (SaveStdTree) are each listed under
    /// their own kind only (GetStdAll); the number's parts give its sample (with the user's login too) and the tree reads back its items.</summary>
    [Fact]
    public async Task AnAutoIdAndATreeAreListedUnderTheirKind()
    {
        var c = await _app.LoggedIn();
        var parts = new[] { ("parts[0].PartType", "1"), ("parts[0].FixText", "PO-"), ("parts[1].PartType", "4"), ("parts[1].NumLen", "4") };
        var id = await WebApp.Post(c, "/api/Component/SaveStdAutoId", new[] { ("id", "0"), ("name", "OrderNo"), ("parent", "0"), ("pattern", ""), ("reuse", "0"), ("otherCanUpd", "true") }.Concat(parts).ToArray());
        Assert.True(0 == (int)id["ret"], id.ToString());
        Assert.Equal("PO-0001", (string)(await WebApp.Post(c, "/api/Component/GetStdAutoIdSample", parts.Prepend(("id", "0")).ToArray()))["data"]["value"]);
        var login = new[] { parts[0], parts[1], ("parts[1].PartType", "2"), ("parts[1].SysVar", "10"), ("parts[2].PartType", "4"), ("parts[2].NumLen", "4") }; // with the user's login, a system variable (DBHelper.GetSysVar)
        Assert.Equal("PO-Admin0001", (string)(await WebApp.Post(c, "/api/Component/GetStdAutoIdSample", login.Prepend(("id", "0")).ToArray()))["data"]["value"]);
        var tree = await WebApp.Post(c, "/api/Component/SaveStdTree", ("id", "0"), ("name", "Regions"), ("parent", "0"), ("ds.DsType", "0"), ("style", "0"),
            ("items[0].Id", "1"), ("items[0].Name", "North"), ("items[0].Children[0].Id", "11"), ("items[0].Children[0].Name", "Hills"));
        Assert.True(0 == (int)tree["ret"], tree.ToString());
        async Task<JToken> All(CESEnum_StdType k) => (await WebApp.Post(c, "/api/Component/GetStdAll", ("type", ((int)k).ToString()), ("parent", "0")))["data"];
        Assert.Contains("OrderNo", (await All(CESEnum_StdType.StdAutoId)).Select(x => (string)x["name"]));
        var t = (await All(CESEnum_StdType.StdTree)).Single();
        Assert.Equal("Regions", (string)t["name"]);
        var items = (await WebApp.Post(c, "/api/Component/GetStdTree", ("id", (string)t["id"])))["data"]["stTreeList"]["valSet"];
        Assert.Equal(new[] { "North", "Hills" }, items.Select(v => (string)v["val"]).ToArray());
    }

    /// <summary>A DB view by SQL (api/Component/SaveView) is listed (GetViewAll), read back with its fields (GetView) and
    /// deleted (DeleteView); a view over a template's table with no filter nor join runs (ExecView).</summary>
    [Fact]
    public async Task ADBViewSavedIsReadBackAndDeleted()
    {
        var c = await _app.LoggedIn();
        var (_, table) = await NewTmp(c, "Tpl5");
        string dt = (string)table["name"];
        var run = await WebApp.Post(c, "/api/Component/ExecView", ("defineType", "0"), ("baseTables", dt), ("filter", ""), ("flds[0].Name", "Item"), ("flds[0].Expr", dt + ".Item"), ("flds[0].BaseType", "2"));
        Assert.True(0 == (int)run["ret"], run.ToString());
        var saved = await WebApp.Post(c, "/api/Component/SaveView", ("id", "0"), ("name", "V_Users"), ("parent", "0"), ("defineType", ((int)CESEnum_ViewDefineType.DirectSql).ToString()),
            ("sql", "select UserId, UserName from ES_User"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        string id = (string)(await WebApp.Post(c, "/api/Component/GetViewAll"))["data"].Single(v => (string)v["name"] == "V_Users")["id"];
        var view = await WebApp.Post(c, "/api/Component/GetView", ("id", id));
        Assert.Equal(new[] { "UserId", "UserName" }, view["data"]["sysVal"]["flds"].Select(x => (string)x["name"]).ToArray(), System.StringComparer.OrdinalIgnoreCase);
        var del = await WebApp.Post(c, "/api/Component/DeleteView", ("ids[0]", id));
        Assert.True(0 == (int)del["ret"], del.ToString());
        Assert.DoesNotContain("V_Users", (await WebApp.Post(c, "/api/Component/GetViewAll"))["data"].Select(v => (string)v["name"]));
    }

    /// <summary>An index on a template's table (api/Component/SaveDtIndex) is read back with its field (GetDtIndex).</summary>
    [Fact]
    public async Task AnIndexSavedOnATableIsReadBackWithItsField()
    {
        var c = await _app.LoggedIn();
        var (_, table) = await NewTmp(c, "Tpl6");
        string dtId = (string)table["dtId"];
        var flds = (await WebApp.Post(c, "/api/Component/GetDtIndex", ("id", dtId)))["data"]["fldItems"];
        string item = (string)flds.Single(x => (string)x["name"] == "Item")["id"];
        var saved = await WebApp.Post(c, "/api/Component/SaveDtIndex", ("id", dtId), ("list[0].Id", "0"), ("list[0].Name", "IX_Tpl6_Item"), ("list[0].IsUnique", "true"),
            ("list[0].IdxFlds[0].FldId", item), ("list[0].IdxFlds[0].OrderBy", ((int)CESEnum_OrdType.eOrderByAsc).ToString()));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var idx = (await WebApp.Post(c, "/api/Component/GetDtIndex", ("id", dtId)))["data"]["indexItems"].Single();
        Assert.True((bool)idx["isUnique"]);
        Assert.Equal(item, (string)idx["flds"].Single()["fldId"]);
    }

    /// <summary>A barcode standard (api/Component/SaveStdBarCode) and a list standard over a template's table (SaveStdList)
    /// are read back with the settings their own tables keep (GetStdBarCode, GetStdList).</summary>
    [Fact]
    public async Task ABarcodeAndAListStandardAreReadBackWithTheirSettings()
    {
        var c = await _app.LoggedIn();
        var bc = await WebApp.Post(c, "/api/Component/SaveStdBarCode", ("id", "0"), ("name", "Tag"), ("parent", "0"), ("splitChars", ";"), ("codeType", "1"), ("hasLogo", "false"),
            ("logoPath", ""), ("otherCanUpd", "true"), ("splitChar", ""), ("parts[0].Val", "Item"), ("fontName", ""), ("webUrl", ""));
        Assert.True(0 == (int)bc["ret"], bc.ToString());
        string bcId = (string)(await WebApp.Post(c, "/api/Component/GetStdAll", ("type", ((int)CESEnum_StdType.Std2dBarcode).ToString()), ("parent", "0")))["data"].Single()["id"];
        var code = (await WebApp.Post(c, "/api/Component/GetStdBarCode", ("id", bcId)))["data"]["std2dBarCode"];
        Assert.Equal((1, ";", "Item"), ((int)code["codeType"], (string)code["splitChars"], (string)code["parts"].Single()["val"]));
        var (_, table) = await NewTmp(c, "Tpl7");
        var list = await WebApp.Post(c, "/api/Component/SaveStdList", ("id", "0"), ("name", "Items"), ("parent", "0"), ("ds.DsType", "1"), ("ds.DtId", (string)table["dtId"]),
            ("ds.DtName", (string)table["name"]), ("otherCanUpd", "true"), ("showByFilter", "false"), ("distinct", "false"), ("byPage", "true"), ("grpType", "0"),
            ("flds[0].FldId", (string)table["fields"][0]["baseFldId"]), ("flds[0].FldName", "Item"), ("flds[0].DispName", "Item"), ("repeatSel", "false"), ("pageSize", "25"),
            ("qryType", "0"), ("thumbShowInGrid", "false"), ("mouseEnterShowPic", "false"));
        Assert.True(0 == (int)list["ret"], list.ToString());
        string lId = (string)(await WebApp.Post(c, "/api/Component/GetStdAll", ("type", ((int)CESEnum_StdType.StdList).ToString()), ("parent", "0")))["data"].Single(l => (string)l["name"] == "Items")["id"];
        var read = (await WebApp.Post(c, "/api/Component/GetStdList", ("id", lId)))["data"]["stList"];
        Assert.Equal((25, (string)table["name"]), ((int)read["pageSize"], (string)read["ds"]["dtName"]));
    }

    /// <summary>A list standard's second page (api/MbForm/ViewPopList) gives its fields' values and ids (the columns' names are the
    /// database's lower-case ones), not the paging SQL's row-number column, and no error; the hidden field is left out of the entry's text.</summary>
    [Fact]
    public async Task AListStandardsSecondPageGivesItsFieldsOnly()
    {
        var c = await _app.LoggedIn();
        var (_, table) = await NewTmp(c, "Tpl47");
        var sv = await WebApp.Post(c, "/api/Component/SaveStdList", new[] { ("name", "Crates"), ("ds.DsType", "1"), ("ds.DtId", (string)table["dtId"]), ("ds.DtName", (string)table["name"]), ("byPage", "true"),
            ("pageSize", "20"), ("flds[1].Hidden", "true") }.Concat(table["fields"].SelectMany((f, i) => new[] { ($"flds[{i}].FldId", (string)f["baseFldId"]), ($"flds[{i}].FldName", (string)f["name"]), ($"flds[{i}].DispName", (string)f["name"]) })).ToArray());
        Assert.True(0 == (int)sv["ret"], sv.ToString());
        string lId = (string)(await WebApp.Post(c, "/api/Component/GetStdAll", ("type", ((int)CESEnum_StdType.StdList).ToString()), ("parent", "0")))["data"].Single(l => (string)l["name"] == "Crates")["id"];
        TestDb.Scalar("es_web", $"insert into esapp1.{table["name"]} (Item, Qty) select 'Crate-' || n, n from generate_series(1, 21) n");
        var page = (await WebApp.Post(c, "/api/MbForm/ViewPopList", ("stdId", lId), ("page", "2")))["data"];
        Assert.True("[\"Crate-21\",21]" == page["list"][0]["a"].ToString(Newtonsoft.Json.Formatting.None) && "Crate-21" == (string)page["list"][0]["v"] && page["err"] == null
            && page["fids"].Select(i => (string)i).SequenceEqual(table["fields"].Select(f => (string)f["baseFldId"])), page.ToString());
    }

    /// <summary>A standards class deleted (api/Component/DeleteStdClass) is gone and the standard filed under it is
    /// listed at the top (GetStdAll).</summary>
    [Fact]
    public async Task AStandardsClassDeletedLeavesItsStandardAtTheTop()
    {
        var c = await _app.LoggedIn();
        string type = ((int)CESEnum_StdType.StdAutoId).ToString();
        Assert.True(0 == (int)(await WebApp.Post(c, "/api/Component/SaveStdClass", ("name", "Numbers"), ("parent", "0"), ("type", type)))["ret"]);
        string cls = (string)(await WebApp.Post(c, "/api/Component/GetStdClassTree", ("stdType", type)))["data"]["treeItems"].Single(t => (string)t["name"] == "Numbers")["id"];
        var saved = await WebApp.Post(c, "/api/Component/SaveStdAutoId", ("id", "0"), ("name", "InvNo"), ("parent", cls), ("pattern", ""), ("reuse", "0"), ("otherCanUpd", "true"),
            ("parts[0].PartType", "4"), ("parts[0].NumLen", "5"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var del = await WebApp.Post(c, "/api/Component/DeleteStdClass", ("id", cls));
        Assert.True(0 == (int)del["ret"], del.ToString());
        Assert.DoesNotContain("Numbers", (await WebApp.Post(c, "/api/Component/GetStdClassTree", ("stdType", type)))["data"]["treeItems"].Select(t => (string)t["name"]));
        Assert.Equal(0, (int)(await WebApp.Post(c, "/api/Component/GetStdAll", ("type", type), ("parent", "0")))["data"].Single(s => (string)s["name"] == "InvNo")["classId"]);
    }

    /// <summary>A standard set on a template's field (api/TmpDesign/SaveStd) lists the template and the field among its
    /// uses (Component/StdRef).</summary>
    [Fact]
    public async Task AStandardSetOnAFieldListsItsTemplateAmongItsUses()
    {
        var c = await _app.LoggedIn();
        var (_, table) = await NewTmp(c, "StdTpl");
        var saved = await WebApp.Post(c, "/api/Component/SaveStdDropdown", ("id", "0"), ("name", "Sizes"), ("parent", "0"), ("otherCanUpd", "true"),
            ("ds.DsType", "0"), ("valSet[0].Val", "S"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        string std = (string)(await WebApp.Post(c, "/api/Component/GetStdAll", ("type", ((int)CESEnum_StdType.StdDropDown).ToString()), ("parent", "0")))["data"]
            .Single(s => (string)s["name"] == "Sizes")["id"];
        string item = (string)table["fields"].Single(f => (string)f["name"] == "Item")["id"];
        var set = await WebApp.Post(c, "/api/TmpDesign/SaveStd", ("no", "-1"), ("RttId", (string)table["id"]), ("RtfId", item), ("postJson", "{\"StdId\":" + std + "}"));
        Assert.True(0 == (int)set["ret"], set.ToString());
        var use = (await WebApp.Post(c, "/api/Component/StdRef", ("id", std), ("noref", "false")))["data"].Single();
        Assert.Equal(("StdTpl", "StdTpl_Orders.Item"), ((string)use["rtname"], (string)use["objname"]));
    }

    /// <summary>A field deleted from a template's table (api/TmpDesign/DelFlds) is no longer read back (GetDataFlds).</summary>
    [Fact]
    public async Task AFieldDeletedFromATableIsGone()
    {
        var c = await _app.LoggedIn();
        var (rtId, table) = await NewTmp(c, "Tpl8");
        string qty = (string)table["fields"].Single(f => (string)f["name"] == "Qty")["id"];
        var del = await WebApp.Post(c, "/api/TmpDesign/DelFlds", ("RtId", rtId), ("RttId", (string)table["id"]), ("fldIds", qty));
        Assert.True(0 == (int)del["ret"], del.ToString());
        var read = await WebApp.Post(c, "/api/TmpDesign/GetDataFlds", ("RtId", rtId));
        Assert.Equal(new[] { "Item" }, read["data"].Single()["fields"].Select(f => (string)f["name"]).ToArray());
    }

    /// <summary>A table's sort fields (api/TmpDesign/SaveOrderList) and group fields (SaveGrpList) are read back
    /// (GetOrderList, GetGrpList).</summary>
    [Fact]
    public async Task ATablesSortAndGroupFieldsAreReadBack()
    {
        var c = await _app.LoggedIn();
        var (_, table) = await NewTmp(c, "Tpl9");
        string rttId = (string)table["id"], item = (string)table["fields"].Single(f => (string)f["name"] == "Item")["id"];
        Assert.True(0 == (int)(await WebApp.Post(c, "/api/TmpDesign/SaveOrderList", ("RttId", rttId), ("postOrd", item + ":")))["ret"]);
        var grp = await WebApp.Post(c, "/api/TmpDesign/SaveGrpList", ("RttId", rttId), ("postGrp", "[{\"Id\":" + item + ",\"GrpSortFlds\":[]}]"));
        Assert.True(0 == (int)grp["ret"], grp.ToString());
        var ord = (await WebApp.Post(c, "/api/TmpDesign/GetOrderList", ("RttId", rttId)))["data"]["qOrders"].Single();
        Assert.Equal(("Item", (int)CESEnum_OrdType.eOrderByDesc), ((string)ord["name"], (int)ord["ordType"]));
        Assert.Equal("Item", (string)(await WebApp.Post(c, "/api/TmpDesign/GetGrpList", ("RttId", rttId)))["data"]["grps"].Single()["name"]);
    }

    /// <summary>A field's properties saved by the designer (api/TmpDesign/SaveRTFieldProp, which alters its column) are
    /// read back (GetRTField).</summary>
    [Fact]
    public async Task AFieldsPropertiesSavedAreReadBack()
    {
        var c = await _app.LoggedIn();
        var (rtId, table) = await NewTmp(c, "Tpl10");
        string rttId = (string)table["id"], item = (string)table["fields"].Single(f => (string)f["name"] == "Item")["id"];
        var saved = await WebApp.Post(c, "/api/TmpDesign/SaveRTFieldProp", ("RtId", rtId), ("RttId", rttId), ("RtfId", item), ("Name", "Item"), ("Alias", "Article"),
            ("DataType", ""), ("Locked", "true"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var read = (await WebApp.Post(c, "/api/TmpDesign/GetRTField", ("RtId", rtId), ("RttId", rttId), ("RtfId", item)))["data"];
        Assert.Equal(("Article", true), ((string)read["alias"], (bool)read["locked"]));
    }

    /// <summary>A template's table is found from what reads the tables: its fields are offered to an expression on it
    /// (api/Module/GetExpOpt), it is listed among the application's tables with its template (Component/GetDbTable, type 1)
    /// and its templates have no flow (TmpDesign/AllTmpsNotHasWf); a data source holding a registered table is not
    /// unregistered (Component/UnregDs).</summary>
    [Fact]
    public async Task ATemplatesTableIsFoundWithItsFieldsAndTemplates()
    {
        var c = await _app.LoggedIn();
        var (_, table) = await NewTmp(c, "DtTpl");
        string dt = (string)table["name"];
        Assert.Contains(dt + ".Qty", (await WebApp.Post(c, "/api/Module/GetExpOpt", ("useFor", "7"), ("rtId", ""), ("tabs", dt))).ToString());
        var tables = (await WebApp.Post(c, "/api/Component/GetDbTable", ("type", "1")))["data"]["adts"];
        Assert.Equal("DtTpl", (string)tables.Single(t => (string)t["tblName"] == dt)["referenceTbs"]);
        Assert.False((bool)(await WebApp.Post(c, "/api/TmpDesign/AllTmpsNotHasWf", ("dtName", dt)))["data"]);
        TestDb.Scalar("es_web", "insert into esapp1.ES_DataSource (DsId, DsName, DsType, DbmsType) values (90, 'Parts', 0, 15);" +
            " insert into esapp1.ES_DataTable (DtId, DtName, RealName, State, DsId) values (900, 'Ext_Parts', 'parts', 1, 90)");
        Assert.NotEqual(0, (int)(await WebApp.Post(c, "/api/Component/UnregDs", ("dsId", "90")))["ret"]);
    }

    /// <summary>A notice on a field of the template's own table (api/TmpDesign/SaveTmpNotice) is read back
    /// (GetTmpNotice) and marks the template's saved cases that meet it, and only those.</summary>
    [Fact]
    public async Task ANoticeSavedIsReadBackAndMarksTheCasesItMeets()
    {
        var st = _app.St;
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt, name: "NoticeTpl");
        string pen = CaseEngineTests.SaveCase(st, tmp, rtt, "notice1", "Pen", 3), ink = CaseEngineTests.SaveCase(st, tmp, rtt, "notice2", "Ink", 1);
        var c = await _app.LoggedIn();
        var saved = await WebApp.Post(c, "/api/TmpDesign/SaveTmpNotice", ("RtId", tmp.RtId), ("Expr", "NoticeTpl.Item = \"Pen\""), ("HasEndTime", "false"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        Assert.Equal("NoticeTpl.Item = \"Pen\"", (string)(await WebApp.Post(c, "/api/TmpDesign/GetTmpNotice", ("RtId", tmp.RtId)))["data"]["expr"]);
        Assert.NotEqual(0, Convert.ToInt32(TestDb.Scalar("es_web", $"select coalesce(NoticeState, 0) from esapp1.ES_RepCase where RcId = '{pen}'")));
        Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("es_web", $"select coalesce(NoticeState, 0) from esapp1.ES_RepCase where RcId = '{ink}'")));
        // Saved again with its condition unchanged (only an end time), the notice keeps the data it refers to.
        string refs = $"select count(*) from esapp1.ES_DataRef where RefId = '{tmp.RtId}'";
        long before = Convert.ToInt64(TestDb.Scalar("es_web", refs));
        Assert.True(before > 0);
        saved = await WebApp.Post(c, "/api/TmpDesign/SaveTmpNotice", ("RtId", tmp.RtId), ("Expr", "NoticeTpl.Item = \"Pen\""), ("HasEndTime", "true"), ("validDays", "3"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        Assert.Equal(before, Convert.ToInt64(TestDb.Scalar("es_web", refs)));
    }

    /// <summary>A notice whose condition uses the system date (current_date) is read back (GetTmpNotice) as depending on it.</summary>
    [Fact]
    public async Task ANoticeOnTheSystemDateIsReadBackAsDependingOnIt()
    {
        var st = _app.St;
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        var tmp = CaseEngineTests.NewTmp(st, out _, name: "DueTpl");
        var c = await _app.LoggedIn();
        var saved = await WebApp.Post(c, "/api/TmpDesign/SaveTmpNotice", ("RtId", tmp.RtId), ("Expr", "DueTpl.Item = \"Pen\" and current_date > \"2000-01-01\""), ("HasEndTime", "false"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        Assert.True((bool)(await WebApp.Post(c, "/api/TmpDesign/GetTmpNotice", ("RtId", tmp.RtId)))["data"]["expHasSysDate"]);
    }

    /// <summary>A lock condition on a field of the template's own table (api/TmpDesign/SaveTmpLockExp) is read
    /// back (GetLockInfo) and locks the template's saved cases that meet it, and only those.</summary>
    [Fact]
    public async Task ALockConditionSavedLocksTheCasesItMeets()
    {
        var st = _app.St;
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt, name: "LockTpl");
        string pen = CaseEngineTests.SaveCase(st, tmp, rtt, "lock1", "Pen", 3), ink = CaseEngineTests.SaveCase(st, tmp, rtt, "lock2", "Ink", 1);
        var c = await _app.LoggedIn();
        var saved = await WebApp.Post(c, "/api/TmpDesign/SaveTmpLockExp", ("RtId", tmp.RtId), ("IfLockByExp", "true"), ("LockExpText", "LockTpl.Qty > 2"),
            ("IfLockDeleteByExp", "false"), ("LockDeleteExpText", ""), ("conds", "[]"), ("dts", "[]"), ("conds_del", "[]"), ("dts_del", "[]"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        Assert.Equal("LockTpl.Qty > 2", (string)(await WebApp.Post(c, "/api/TmpDesign/GetLockInfo", ("rtId", tmp.RtId)))["data"]["lockExpText"]);
        Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("es_web", $"select coalesce(LockState, 0) from esapp1.ES_RepCase where RcId = '{pen}'")));
        Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("es_web", $"select coalesce(LockState, 0) from esapp1.ES_RepCase where RcId = '{ink}'")));
    }

    /// <summary>Conditions the program writes in the rule language's own words: an attached field joined on two
    /// conditions (api/TmpDesign/SaveAttchJoinFields joins them with "并且") is saved with its SQL for this database
    /// (GetAttchField), and an init-data task whose key filter says "有值" and "并且" (SaveInitDataTask) is saved; the
    /// route then tells the application server, whose stand-in refuses (39300, a missing resource string).</summary>
    [Fact]
    public async Task ConditionsInTheRuleLanguagesWordsAreSaved()
    {
        var st = _app.St;
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        CaseEngineTests.NewTmp(st, out _, name: "JVendors");
        var pur = CaseEngineTests.NewTmp(st, out ESRtTable pt, name: "JPurchase");
        var c = await _app.LoggedIn();
        var saved = await WebApp.Post(c, "/api/TmpDesign/SaveAttchJoinFields", ("id", "0"), ("rttId", pt.Id.ToString()), ("dt", "JVendors"),
            ("conds[0].Left", "JVendors.Item"), ("conds[0].Op", "="), ("conds[0].Right", "JPurchase.Item"),
            ("conds[1].Left", "JVendors.Qty"), ("conds[1].Op", "="), ("conds[1].Right", "JPurchase.Qty"),
            ("flds[0].Name", "VLabel"), ("flds[0].Expr", "JVendors.Item & \"-\" & JVendors.Qty"), ("flds[0].BindRtfId", "0"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var repo = new ESAttchFieldRepo();
        repo.Connect(st);
        repo.GetAll(pt);
        var read = await WebApp.Post(c, "/api/TmpDesign/GetAttchField", ("id", pt.AttchFields.Single().Id.ToString()), ("rttId", pt.Id.ToString()));
        Assert.Equal("\"JVendors\".Item||'-'||\"JVendors\".Qty", (string)read["data"]["field"]["attchExprSpec"]);
        var task = await WebApp.Post(c, "/api/TmpDesign/SaveInitDataTask", ("RtId", pur.RtId), ("Cycle", "0"),
            ("postJson", "{\"Schedule\":{},\"XmlData\":\"<task><para mt='JPurchase' pk='Qty,Item' tp='1,2'/></task>\"}"));
        Assert.True(((string)task["msg"]).Contains("39300"), task.ToString());
        Assert.Equal(1L, TestDb.Scalar("es_web", $"select count(*) from esapp1.ES_InitDataTask where RtId = '{pur.RtId}'"));
    }
}
