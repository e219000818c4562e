extern alias EsWeb;
using System;
using System.Linq;
using ESCore;
using ESDCore;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The web API's template management, template design and components (issue 17) through its routes,
/// for the session WebApp makes behind the login check (an edition with design, feature 7).</summary>
public class WebDesignTests : IClassFixture<WebApp>
{
    readonly WebApp _app;
    public WebDesignTests(WebApp app) { _app = app; }

    /// <summary>A new template (api/Module/SaveTmp, from the blank workbook) with a table "Orders" of two fields,
    /// as the spreadsheet designer adds it (the web API has no route that adds a table); the web designer
    /// sets the table's alias (SaveTable) and reads the table back (GetDataFlds). Returns the template id
    /// and the table.</summary>
    async Task<(string rtId, JObject table)> NewTmp(System.Net.Http.HttpClient c, string name)
    {
        var saved = await WebApp.Post(c, "/api/Module/SaveTmp", ("name", name), ("no", name), ("parent", "0"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        string rtId = (string)saved["data"]["rtId"];
        var rtt = new ESRtTable { RtId = rtId, Name = name + "_Orders", Style = CESEnum_TabStyle.simple };
        rtt.Fields.Add(new ESRtField { Name = "Item", RealName = "Item", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50 });
        rtt.Fields.Add(new ESRtField { Name = "Qty", RealName = "Qty", BaseType = CESEnum_BaseType.esBaseTypeNum });
        var rtRepo = new ESRtTableRepo();
        rtRepo.Connect(_app.St);
        Assert.True(rtRepo.Add(ref rtt, true), rtRepo.ErrDescription);
        var set = await WebApp.Post(c, "/api/TmpDesign/SaveTable", ("RttId", rtt.Id.ToString()), ("Name", rtt.Name), ("Alias", "Order lines"));
        Assert.True(0 == (int)set["ret"], set.ToString());
        var read = await WebApp.Post(c, "/api/TmpDesign/GetDataFlds", ("RtId", rtId));
        return (rtId, (JObject)((JArray)read["data"]).Single());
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
    static async Task<JObject> Finished(System.Net.Http.HttpClient c, string tk)
    {
        for (int i = 0; ; i++)
        {
            var r = (JObject)(await WebApp.Post(c, "/api/File/ExportResult", ("tk", tk)))["data"];
            Assert.True(string.IsNullOrEmpty((string)r["err"]), r.ToString());
            if ((int)r["process"] == 100 || i == 60) return r;
            await Task.Delay(500);
        }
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
        Assert.Equal(new[] { "Item", "Qty" }, read["data"].Single()["fields"].Select(f => (string)f["name"]).ToArray());
    }

    /// <summary>A right on a query saved by the designer (api/Module/SaveQryAuth) is read back with the user's name
    /// (GetQry) and, for that user running the query, as its print right (api/Form/QryData).</summary>
    [Fact]
    public async Task AQueryRightSavedIsReadBackForItsUser()
    {
        var st = _app.St;
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        CaseEngineTests.NewTmp(st, out ESRtTable rtt, name: "QryAuthTpl");
        var c = await _app.LoggedIn();
        string t = "tbls[t" + rtt.DtId + "].Flds[0].";
        var qry = await WebApp.Post(c, "/api/Module/SaveQry", ("name", "QryAuth1"), ("no", "QA1"), ("parent", "0"), ("ds.DtId", rtt.DtId.ToString()),
            ("ds.DtName", rtt.Name), (t + "FldId", rtt.Fields[0].BaseFldId.ToString()), (t + "FldName", "Item"), (t + "BaseType", ((int)CESEnum_BaseType.esBaseTypeString).ToString()));
        Assert.True(0 == (int)qry["ret"], qry.ToString());
        string id = (string)qry["data"]["id"];
        var saved = await WebApp.Post(c, "/api/Module/SaveQryAuth", ("id", id), ("auths[0].AuthBy", "1"), ("auths[0].Id", "1"), ("auths[0].Prt", "true"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        Assert.Equal("Admin", (string)Assert.Single((await WebApp.Post(c, "/api/Module/GetQry", ("id", id)))["data"]["acl"])["name"]);
        var data = await WebApp.Post(c, "/api/Form/QryData", ("id", id));
        Assert.True((bool)data["data"]["print"], data.ToString());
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
}
