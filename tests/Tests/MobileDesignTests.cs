using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ESCore;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The mobile designer (api/MbFunc, from the designer's page) and the mobile routes that read what it saves.</summary>
[Collection("Web")]
public class MobileDesignTests
{
    readonly WebApp _app;
    public MobileDesignTests(WebApp app) { _app = app; }

    static (string rtId, ESRtTable rtt) _orders;

    /// <summary>The Admin's client on the designer's page (the design right takes the page from the referrer).</summary>
    async Task<HttpClient> Designer()
    {
        var c = await _app.LoggedIn();
        c.DefaultRequestHeaders.Referrer = new Uri("http://localhost/mdesign/index.html");
        return c;
    }

    static JObject Item(ESRtTable rtt, int i, string sty) => new JObject { ["typ"] = 0, ["id"] = rtt.Id + "." + rtt.Fields[i].Id,
        ["label"] = rtt.Fields[i].Name, ["fldAliasOrName"] = rtt.Fields[i].Name, ["sty"] = sty };

    /// <summary>"MbOrders" (Item, Qty), the Admin's to read and fill, on the mobile, made once for the class: enabled
    /// (BatchFuncEnable), its properties saved with the Admin as fill-in user (SaveTmpProp), and its layouts saved
    /// (SaveFormLayout): the fill-in layout with Item as a telephone field and Qty, and task 91's with Qty only.</summary>
    async Task<(HttpClient c, string rtId, ESRtTable rtt)> MbOrders()
    {
        var c = await Designer();
        if (_orders.rtId != null) return (c, _orders.rtId, _orders.rtt);
        var st = _app.St;
        (st.loginInfo.userId, st.loginInfo.userName) = (1, "Admin");
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt, name: "MbOrders");
        TestDb.Scalar("es_web", $"insert into esapp1.ES_Acl (ObjId, RtId, UserId, R, C) values ({tmp.ObjId}, '{tmp.RtId}', 1, 1, 1)");
        Assert.Equal(0, (int)(await WebApp.Post(c, "/api/MbFunc/BatchFuncEnable", ("linkIds", tmp.RtId), ("enable", "true")))["ret"]);
        var prop = await WebApp.Post(c, "/api/MbFunc/SaveTmpProp", ("PostStr", new JObject { ["id"] = tmp.RtId, ["title"] = "MbOrders",
            ["LinkUserId"] = 1, ["enable"] = true, ["icon"] = "Box" }.ToString()));
        Assert.True(0 == (int)prop["ret"], prop.ToString());
        var layouts = new JArray(
            new JObject { ["wftid"] = "_fill", ["chg"] = true, ["ShowType"] = 2, ["parts"] = new JArray(new JObject { ["items"] = new JArray(Item(rtt, 0, "tel"), Item(rtt, 1, "")) }) },
            new JObject { ["wftid"] = "91", ["chg"] = true, ["ShowType"] = 2, ["parts"] = new JArray(new JObject { ["items"] = new JArray(Item(rtt, 1, "")) }) });
        var saved = await WebApp.Post(c, "/api/MbFunc/SaveFormLayout", ("rtId", tmp.RtId),
            ("PostStr", new JObject { ["layouts"] = layouts, ["actionBars"] = new JArray(), ["triggers"] = new JArray() }.ToString()));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        _orders = (tmp.RtId, rtt);
        return (c, tmp.RtId, rtt);
    }

    /// <summary>The designer's client and a template name (Item, Qty and the date field day) with a case of each of cases (saved
    /// through cESM).</summary>
    async Task<(HttpClient c, VeltaTra.cTmp tmp, ESRtTable rtt)> Dated(string name, string day, params (string item, int qty, DateTime day)[] cases)
    {
        var c = await Designer();
        var st = _app.St;
        (st.loginInfo.userId, st.loginInfo.userName) = (1, "Admin");
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt, name: name, more: new ESRtField { Name = day, RealName = day, BaseType = CESEnum_BaseType.esBaseTypeDate });
        foreach (var (item, qty, d) in cases)
            CaseEngineTests.SaveCase(st, tmp, rtt, name + qty, item, qty, d);
        return (c, tmp, rtt);
    }

    /// <summary>The layouts saved are previewed (PreviewForm) with their items as stored (ES_MbRangeItem, its UpdTime a
    /// timestamp) and each item's base type, label and style from its template field (ES_v_MbRangeItem), under the
    /// template's name and the fill-in user's (ES_v_MbFunc); task 91's preview is its own layout (ES_v_MbScenario's TId).
    /// (GetFormLayout ends reading the template's web page behind the template permit, cTmpRepo.GetCss, whose stand-in
    /// refuses.)</summary>
    [Fact]
    public async Task AFormLayoutSavedIsPreviewedWithItsFieldsForTheFormAndForTheTask()
    {
        var (c, rtId, rtt) = await MbOrders();
        var fill = (await WebApp.Post(c, $"/api/MbFunc/PreviewForm?rtId={rtId}&db=ESApp1"))["data"];
        Assert.True("MbOrders" == (string)fill["mbFuncName"], fill.ToString());
        Assert.Equal("Admin", (string)fill["linkUserName"]);
        var items = fill["layouts"][0]["parts"].SelectMany(p => p["items"]).ToArray();
        Assert.Equal(new[] { "Item", "Qty" }, items.Select(i => (string)i["label"]));
        Assert.Equal(new[] { "tel", "number" }, items.Select(i => (string)i["sty"]));
        Assert.Equal(new[] { 2, 1 }, items.Select(i => (int)i["bt"]));
        var task = (await WebApp.Post(c, $"/api/MbFunc/PreviewForm?rtId={rtId}&db=ESApp1&wftid=91"))["data"];
        Assert.Equal(new[] { "Qty" }, task["layouts"][0]["parts"].SelectMany(p => p["items"]).Select(i => (string)i["label"]));
    }

    /// <summary>The preview (PreviewForm) is the designer's: neither a client without a login nor a user who is no designer,
    /// even from the mobile designer's page, gets the form.</summary>
    [Fact]
    public async Task TheFormPreviewIsTheDesigners()
    {
        var (_, rtId, _) = await MbOrders();
        foreach (var c in new[] { _app.CreateClient(), await _app.LoggedIn(2, "anna") })
        {
            c.DefaultRequestHeaders.Referrer = new Uri("http://localhost/m/");
            var preview = await WebApp.Post(c, $"/api/MbFunc/PreviewForm?rtId={rtId}&db=ESApp1");
            Assert.True(0 != (int)preview["ret"], preview.ToString());
        }
    }

    /// <summary>The template's mobile list (MbForm/GetInventory) names its telephone field (an item of input style tel,
    /// GetTelRtfIds over ES_MbRangeItem), and the designer's function tree (GetFuncsTree) has the enabled function.</summary>
    [Fact]
    public async Task TheMobileListNamesItsTelephoneFieldAndTheTreeHasTheFunction()
    {
        var (c, rtId, rtt) = await MbOrders();
        var list = await WebApp.Post(c, "/api/MbForm/GetInventory", ("rtId", rtId), ("pageId", "1"), ("pageSize", "10"));
        Assert.True(list["data"]?["telRtfIds"]?.Select(i => (int)i).SequenceEqual(new[] { rtt.Fields[0].Id }) == true, list.ToString());
        var tree = await WebApp.Post(c, "/api/MbFunc/GetFuncsTree");
        Assert.True(tree["data"]?["funcClasses"]?.Any(f => (string)f["linkId"] == rtId) == true, tree.ToString());
    }

    /// <summary>A KPI saved on the template (SaveKpi: Qty summed by Item) is listed (GetAllKpi) and read again (ReloadKpi)
    /// with its items' full names, base types and fields (ES_v_MbKpiItem) and its template's name and icon (ES_v_MbKpi).</summary>
    [Fact]
    public async Task AKpiSavedIsListedWithItsFields()
    {
        var (c, rtId, rtt) = await MbOrders();
        string dt = (string)TestDb.Scalar("es_web", $"select DtName from esapp1.ES_DataTable where DtId = {rtt.DtId}");
        string F(int i) => rtt.DtId + "." + rtt.Fields[i].BaseFldId;
        var kpi = new JObject { ["chart"] = "bar", ["rtId"] = rtId, ["name"] = "Qty by item", ["dts"] = dt,
            ["targets"] = new JArray(new JObject { ["dtName"] = dt, ["fldLongId"] = F(1), ["fullName"] = dt + ".Qty", ["op"] = "sum" }),
            ["grpFlds"] = new JArray(new JObject { ["dtName"] = dt, ["fldLongId"] = F(0), ["fullName"] = dt + ".Item" }) };
        var saved = await WebApp.Post(c, "/api/MbFunc/SaveKpi", ("saveToDb", "1"), ("PostStr", kpi.ToString()));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var listed = (await WebApp.Post(c, "/api/MbFunc/GetAllKpi", ("rtId", rtId)))["data"].Single();
        var read = (await WebApp.Post(c, "/api/MbFunc/ReloadKpi", ("kPId", (string)saved["data"]["id"])))["data"];
        foreach (var k in new[] { listed, read })
        {
            Assert.True("MbOrders" == (string)k["rtName"], k.ToString());
            Assert.Equal("Qty by item", (string)k["title"]);
            Assert.Equal("Box", (string)k["chartIcon"]);
            var grp = k["targets"].Single();
            Assert.Equal((dt + ".Item", F(0), 2), ((string)grp["fullName"], (string)grp["fldId"], (int)grp["baseType"]));
            var sum = k["analysisItems"].Single();
            Assert.Equal((dt + ".Qty", F(1), 1), ((string)sum["fullName"], (string)sum["fldId"], (int)sum["baseType"]));
        }
    }

    /// <summary>A query of MbOrders' Item and Qty (Module/SaveQry) has its layout saved (MbFunc/SaveQryLayout: Item as a telephone
    /// field, Qty, each by its data field's id) and read back (GetQryLayout) and previewed (PreviewQry) with each item's base type
    /// and name from its data field (ES_v_MbRangeItem), as before the save, and its style.</summary>
    [Fact]
    public async Task AQueryLayoutSavedIsReadBackAndPreviewedWithItsFields()
    {
        var (c, _, rtt) = await MbOrders();
        string t = "tbls[t" + rtt.DtId + "].Flds[";
        var qry = await WebApp.Post(c, "/api/Module/SaveQry", ("name", "MbOrdersQry"), ("no", "MQ2"), ("parent", "0"), ("ds.DtId", rtt.DtId.ToString()), ("ds.DtName", "MbOrders"),
            (t + "0].FldId", rtt.Fields[0].BaseFldId.ToString()), (t + "0].FldName", "Item"), (t + "0].BaseType", ((int)CESEnum_BaseType.esBaseTypeString).ToString()),
            (t + "1].FldId", rtt.Fields[1].BaseFldId.ToString()), (t + "1].FldName", "Qty"), (t + "1].BaseType", ((int)CESEnum_BaseType.esBaseTypeNum).ToString()));
        Assert.True(0 == (int)qry["ret"], qry.ToString());
        string id = (string)qry["data"]["id"];
        c.DefaultRequestHeaders.Referrer = new Uri("http://localhost/m/"); // the mobile designer's page (the design right's list of objects is kept from before the query)
        JObject Fld(int i, string sty) => new JObject { ["typ"] = 0, ["id"] = rtt.DtId + "." + rtt.Fields[i].BaseFldId, ["label"] = "", ["sty"] = sty };
        var layout = new JObject { ["layouts"] = new JArray(new JObject { ["ShowType"] = 2, ["parts"] = new JArray(new JObject { ["items"] = new JArray(Fld(0, "tel"), Fld(1, "")) }) }) };
        async Task Read(string[] expected, params string[] urls)
        {
            foreach (string url in urls)
            {
                var read = await WebApp.Post(c, url);
                var items = read["data"]?["layouts"]?[0]["parts"].SelectMany(p => p["items"]).Select(i => $"{i["label"]} {i["bt"]} {i["sty"]}");
                Assert.True(items?.SequenceEqual(expected) == true, read.ToString());
            }
        }
        await Read(new[] { "Item 2 ", "Qty 1 " }, $"/api/MbFunc/GetQryLayout?qryId={id}"); // the designer's page opened: the query's function and its fields
        var saved = await WebApp.Post(c, "/api/MbFunc/SaveQryLayout", ("qryId", id), ("PostStr", layout.ToString()));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        await Read(new[] { "Item 2 tel", "Qty 1 number" }, $"/api/MbFunc/GetQryLayout?qryId={id}", $"/api/MbFunc/PreviewQry?qryId={id}&db=ESApp1");
    }

    /// <summary>KPIs of a template's cases (Taproom: Ale 3 today, Lager 5 today, Lager 7 a year ago, Mead 10 two years ago)
    /// made through SaveKpi give their values (GetKpi) in the designer's preview (saveToDb 0, then kPId 0 with dgn 1), saved,
    /// and saved again: sums and counts by Item, all rows ("*"), the greatest Qty, sums and averages by the day, month,
    /// quarter (of any year) and year of Day; and Qty by Item of this year, quarter, month, week and day (Ale 3, Lager 5).</summary>
    [Fact]
    public async Task AKpiGivesItsValuesPreviewedAndSaved()
    {
        DateTime now = DateTime.Today, ago = now.AddYears(-1), ago2 = now.AddYears(-2);
        var (c, tmp, rtt) = await Dated("Taproom", "Day", ("Ale", 3, now), ("Lager", 5, now), ("Lager", 7, ago), ("Mead", 10, ago2));
        JObject Fld(int i, string key, string value) => new JObject { ["dtName"] = "Taproom", ["fldLongId"] = rtt.DtId + "." + rtt.Fields[i].BaseFldId,
            ["fullName"] = "Taproom." + rtt.Fields[i].Name, [key] = value };
        async Task<string> Kpi(JObject stat, JObject grp = null, string scope = "all")
        {
            var kpi = new JObject { ["chart"] = "bar", ["rtId"] = tmp.RtId, ["name"] = "K", ["dts"] = "Taproom", ["dataScope"] = scope, ["filterSpec"] = "Taproom.Day",
                ["targets"] = new JArray(stat), ["grpFlds"] = grp == null ? new JArray() : new JArray(grp) };
            string Values(JToken r) => string.Join(";", r["data"]["data"].Skip(1).Select(v => string.Join(" ", v.Select(x => (string)x))).Order());
            var preview = await WebApp.Post(c, "/api/MbFunc/SaveKpi", ("saveToDb", "0"), ("PostStr", kpi.ToString()));
            Assert.True(0 == (int)preview["ret"], preview.ToString());
            string seen = Values(await WebApp.Post(c, "/api/MbFunc/GetKpi", ("kPId", "0"), ("dgn", "1")));
            foreach (int save in new[] { 1, 2 })
            {
                var saved = await WebApp.Post(c, "/api/MbFunc/SaveKpi", ("saveToDb", "1"), ("PostStr", kpi.ToString()));
                Assert.True(0 == (int)saved["ret"], saved.ToString());
                kpi["id"] = saved["data"]["id"];
                Assert.Equal(seen, Values(await WebApp.Post(c, "/api/MbFunc/GetKpi", ("kPId", (string)kpi["id"]))));
            }
            return seen;
        }
        Assert.Equal("Ale 3;Lager 12;Mead 10", await Kpi(Fld(1, "op", "sum"), Fld(0, "tmCycle", "")));
        Assert.Equal("Ale 1;Lager 2;Mead 1", await Kpi(Fld(0, "op", "count"), Fld(0, "tmCycle", "")));
        Assert.Equal(" 4", await Kpi(new JObject { ["fullName"] = "*" }));
        Assert.Equal(" 10", await Kpi(Fld(1, "op", "max")));
        Assert.Equal($"{ago2:yyyy-MM-dd} 10;{ago:yyyy-MM-dd} 7;{now:yyyy-MM-dd} 8", await Kpi(Fld(1, "op", "sum"), Fld(2, "tmCycle", "d")));
        Assert.Equal($"{ago2:yyyyMM} 10;{ago:yyyyMM} 7;{now:yyyyMM} 4", await Kpi(Fld(1, "op", "avg"), Fld(2, "tmCycle", "m")));
        Assert.Equal($"{(now.Month + 2) / 3} 25", await Kpi(Fld(1, "op", "sum"), Fld(2, "tmCycle", "q")));
        Assert.Equal($"{ago2.Year} 10;{ago.Year} 7;{now.Year} 8", await Kpi(Fld(1, "op", "sum"), Fld(2, "tmCycle", "y")));
        foreach (string scope in new[] { "y", "q", "m", "w", "d" })
            Assert.Equal("Ale 3;Lager 5", await Kpi(Fld(1, "op", "sum"), Fld(0, "tmCycle", ""), scope));
    }

    /// <summary>A KPI on the query VineQry70 of Vineyard70 (Merlot 4 and 12 picked in 2026, Gamay 5 and 20 and
    /// Syrah 6 in 2020), whose own filter keeps Qty 3 to 10, with a KPI filter holding 或者 (picked in 2026 or Gamay): Qty
    /// summed by Item (GetKpi of the KPI saved) takes the rows both filters keep, Gamay 5 and Merlot 4.</summary>
    [Fact]
    public async Task AKpiOnAFilteredQueryKeepsBothFilters()
    {
        DateTime y2026 = new DateTime(2026, 9, 1), y2020 = new DateTime(2020, 9, 1);
        var (c, _, rtt) = await Dated("Vineyard70", "Picked", ("Merlot", 4, y2026), ("Merlot", 12, y2026), ("Gamay", 5, y2020), ("Gamay", 20, y2020), ("Syrah", 6, y2020));
        string t = "tbls[t" + rtt.DtId + "].Flds[";
        var qry = await WebApp.Post(c, "/api/Module/SaveQry", ("name", "VineQry70"), ("no", "VQ70"), ("parent", "0"), ("ds.DtId", rtt.DtId.ToString()), ("ds.DtName", "Vineyard70"),
            ("ds.DtFilter", "Vineyard70.Qty 介于 3 并且 10"), (t + "0].FldId", rtt.Fields[0].BaseFldId.ToString()), (t + "0].FldName", "Item"), (t + "0].BaseType", ((int)CESEnum_BaseType.esBaseTypeString).ToString()),
            (t + "1].FldId", rtt.Fields[1].BaseFldId.ToString()), (t + "1].FldName", "Qty"), (t + "1].BaseType", ((int)CESEnum_BaseType.esBaseTypeNum).ToString()));
        Assert.True(0 == (int)qry["ret"], qry.ToString());
        JObject Fld(int i, string key, string value) => new JObject { ["dtName"] = "Vineyard70", ["fldLongId"] = rtt.DtId + "." + rtt.Fields[i].BaseFldId,
            ["fullName"] = "Vineyard70." + rtt.Fields[i].Name, [key] = value };
        var kpi = new JObject { ["chart"] = "bar", ["rtId"] = (string)qry["data"]["id"], ["name"] = "K70", ["dts"] = "Vineyard70", ["dataScope"] = "cond",
            ["filterSpec"] = "年份值(Vineyard70.Picked) = 2026 或者 Vineyard70.Item = 'Gamay'", ["targets"] = new JArray(Fld(1, "op", "sum")), ["grpFlds"] = new JArray(Fld(0, "tmCycle", "")) };
        var saved = await WebApp.Post(c, "/api/MbFunc/SaveKpi", ("saveToDb", "1"), ("PostStr", kpi.ToString()));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var values = await WebApp.Post(c, "/api/MbFunc/GetKpi", ("kPId", (string)saved["data"]["id"]));
        Assert.True("Gamay 5;Merlot 4" == string.Join(";", values["data"]["data"].Skip(1).Select(v => string.Join(" ", v.Select(x => (string)x))).Order()), values.ToString());
    }

    /// <summary>A list read from XML (MbListRepository.FromXml) with an item of MbOrders.Qty and one of a field MbOrders lacks
    /// saves the Qty item only.</summary>
    [Fact]
    public async Task AListFromXmlSavesOnlyTheItemsOfKnownFields()
    {
        var (_, _, rtt) = await MbOrders();
        string Item(string f) => $"<MbListItem FullName='MbOrders.{f}' FldIndex='0' Mode='0' X='0' Y='0' W='1' H='1' FontSize='9' ItemType='0' ShowTitle='1'/>";
        var doc = new System.Xml.XmlDocument();
        doc.LoadXml($"<MbList ApplyTo='0' ListItemMaxHeight='1' ShowType='0' State='0'><MbListItems>{Item("Qty")}{Item("Nope")}</MbListItems></MbList>");
        var repo = new MbListRepository(_app.St);
        int listId = 0;
        Assert.True(repo.FromXml(doc.DocumentElement, new ESRtTables { rtt }, ref listId), repo.ErrDescription);
        Assert.Equal(rtt.Fields[1].Id, new MbListItemRepository(_app.St).GetAll(listId).Single().FldId);
    }

    /// <summary>The Admin acting for a user who made him his agent (Mb/AgentLogin with the user's id) and back (id 0) has
    /// his administrator's rights again (ES_v_UserSysRole: his administrators role), so MbSys/GetGlobalConfig answers.</summary>
    [Fact]
    public async Task BackFromActingForAUserTheAdministratorKeepsHisRights()
    {
        foreach (string sql in new[] {
            "insert into esapp1.ES_User (userId, userLogin, userPwd, UserName, DispName, BuiltIn, AccState, UType) values (71, 'boss71', '', 'Boss', 'Boss', 0, 0, 0)",
            "insert into esapp1.ES_AgentSet (UserId, BeginTime, State) values (71, now() - interval '1 day', 0)",
            "insert into esapp1.ES_AgentUser (AgentUserId, UserId) values (1, 71)" })
            TestDb.Scalar("es_web", sql);
        var c = await _app.LoggedIn();
        Assert.Equal(200, (int)(await c.GetAsync("/api/MbSys/GetGlobalConfig")).StatusCode);
        await c.PostAsync("/api/Mb/AgentLogin?id=71", null);
        Assert.Equal(403, (int)(await c.GetAsync("/api/MbSys/GetGlobalConfig")).StatusCode);
        await c.PostAsync("/api/Mb/AgentLogin?id=0", null);
        Assert.Equal(200, (int)(await c.GetAsync("/api/MbSys/GetGlobalConfig")).StatusCode);
    }
}
