extern alias EsWeb;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ESCore;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using Xunit;

/// <summary>Lists of a template's cases through api/Form: a query with a filter, and its Excel export.</summary>
public class WebFormTests : IClassFixture<WebApp>
{
    readonly WebApp _app;
    public WebFormTests(WebApp app) { _app = app; }

    static (string rtId, string pen, string ink, string filter, int rttId, int qtyId, int dtId, int itemFldId) _orders;

    /// <summary>Three cases of "Orders" (Pen 3, Ink 7, Pad 9), made once for the class, and the condition Qty &gt; 5 and
    /// Item = Ink set as the user's filter (SetCondFilter); returns the client, the template, Ink's case and the filter.</summary>
    async Task<(HttpClient c, string rtId, string ink, string filter)> Orders()
    {
        var c = await _app.LoggedIn();
        if (_orders.rtId != null) return (c, _orders.rtId, _orders.ink, _orders.filter);
        var st = _app.St;
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt);
        string pen = CaseEngineTests.SaveCase(st, tmp, rtt, "lst1", "Pen", 3);
        string ink = CaseEngineTests.SaveCase(st, tmp, rtt, "lst2", "Ink", 7);
        CaseEngineTests.SaveCase(st, tmp, rtt, "lst3", "Pad", 9);
        await Grant(c, tmp.RtId, ("auths[0].AuthBy", "1"), ("auths[0].Id", "1"), ("auths[0].R", "true"), ("auths[0].C", "true"), ("auths[0].U", "true"),
            ("auths[0].D", "true"), ("auths[0].Export", "true"));

        string tid = rtt.Id.ToString(), item = rtt.Fields[0].Id.ToString(), qty = rtt.Fields[1].Id.ToString();
        var set = await WebApp.Post(c, "/api/Form/SetCondFilter", ("rtId", tmp.RtId), ("isQry", "false"), ("filter", ""),
            ("data[0][tid]", tid), ("data[0][fid]", qty), ("data[0][op]", ">"), ("data[0][val]", "5"), ("data[0][val2]", ""),
            ("data[0][leftBracket]", ""), ("data[0][rightBracket]", ""), ("data[0][logic]", "and"),
            ("data[1][tid]", tid), ("data[1][fid]", item), ("data[1][op]", "="), ("data[1][val]", "Ink"), ("data[1][val2]", ""),
            ("data[1][leftBracket]", ""), ("data[1][rightBracket]", ""), ("data[1][logic]", "and"));
        Assert.True(0 == (int)set["ret"], set.ToString());
        _orders = (tmp.RtId, pen, ink, (string)set["data"]["filter"], rtt.Id, rtt.Fields[1].Id, rtt.DtId, rtt.Fields[0].BaseFldId);
        return (c, _orders.rtId, _orders.ink, _orders.filter);
    }

    /// <summary>The template's rights as the designer saves them (api/Module/SaveTmpAuth), "auths[i].X" pairs.</summary>
    internal static async Task Grant(HttpClient c, string rtId, params (string, string)[] auths)
    {
        var saved = await WebApp.Post(c, "/api/Module/SaveTmpAuth", auths.Prepend(("rtId", rtId)).ToArray());
        Assert.True(0 == (int)saved["ret"], saved.ToString());
    }

    [Fact]
    public async Task AListQueriedWithAFilterKeepsOnlyTheMatchingCases()
    {
        var (c, rtId, ink, filter) = await Orders();
        var list = await WebApp.Post(c, "/api/Form/GetData", ("rtId", rtId), ("filter", filter));
        Assert.True(0 == (int)list["ret"], list.ToString());
        var rows = list["data"]["data"];
        Assert.True(rows != null && new[] { ink }.SequenceEqual(rows.Select(r => (string)((JObject)r).GetValue("_rcId", System.StringComparison.OrdinalIgnoreCase))), list.ToString());
    }

    /// <summary>The list export (ExportAsync, type 1) runs in the background; its workbook is fetched through api/File
    /// (ExportResult, DownloadFile) and holds the heads and the one case the filter keeps.</summary>
    [Fact]
    public async Task AFilteredListIsExportedToAWorkbook()
    {
        var (c, rtId, _, filter) = await Orders();
        var started = await WebApp.Post(c, "/api/Form/ExportAsync", ("rtId", rtId), ("type", "1"), ("isAll", "true"), ("filter", filter));
        Assert.True(0 == (int)started["ret"], started.ToString());
        var sheet = new XSSFWorkbook(await Exported(c, (string)started["data"]["token"])).GetSheetAt(0);
        var cells = Enumerable.Range(0, sheet.LastRowNum + 1).Select(r => sheet.GetRow(r)).Where(r => r != null)
            .Select(r => string.Join("|", r.Cells.Select(x => x.ToString())).ToLowerInvariant()).ToArray();
        Assert.Equal(new[] { "item|qty", "ink|7" }, cells); // PostgreSQL gives the column names in lower case
    }

    /// <summary>A batch update (BatchUpdCaseData) sets the field it names to the value given in the case it names.</summary>
    [Fact]
    public async Task ABatchUpdateSetsTheFieldOfTheCasesNamed()
    {
        var (c, rtId, _, _) = await Orders();
        var upd = await WebApp.Post(c, "/api/Form/BatchUpdCaseData", ("data.RtId", rtId), ("data.RcIds", _orders.pen),
            ("data.Flds[0].Id", _orders.qtyId.ToString()), ("data.Flds[0].Val", "4"));
        Assert.True(0 == (int)upd["ret"], upd.ToString());
        Assert.Equal(4, System.Convert.ToInt32(TestDb.Scalar("es_web", $"select qty from esapp1.orders where excelserverrcid = '{_orders.pen}'")));
    }

    /// <summary>A filter saved under a name (SetCondFilter with name) is listed under its template in the user's menu
    /// (GetTempMenus).</summary>
    [Fact]
    public async Task AFilterSavedByNameIsListedUnderItsTemplateInTheMenu()
    {
        var (c, rtId, _, _) = await Orders();
        var saved = await WebApp.Post(c, "/api/Form/SetCondFilter", ("rtId", rtId), ("isQry", "false"), ("filter", ""), ("name", "Big"),
            ("data[0][tid]", _orders.rttId.ToString()), ("data[0][fid]", _orders.qtyId.ToString()), ("data[0][op]", ">"), ("data[0][val]", "5"), ("data[0][val2]", ""),
            ("data[0][leftBracket]", ""), ("data[0][rightBracket]", ""), ("data[0][logic]", "and"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var menu = await WebApp.Post(c, "/api/Form/GetTempMenus");
        Assert.True(0 == (int)menu["ret"], menu.ToString());
        var tmp = menu["data"]["tree"].SelectMany(m => m["children"]).Single(m => (string)m["id"] == rtId);
        var filter = tmp["children"].Single();
        Assert.Equal(("Big", "filter", (string)saved["data"]["filter"]), ((string)filter["name"], (string)filter["type"], "filter:" + (string)filter["id"]));
    }

    /// <summary>A filter saved under a name by another user with the key of Admin's filter is saved as a filter of
    /// that user's own, and that user's delete of it (DelUserDataFilter) leaves it; Admin's filter keeps its name and owner.</summary>
    [Fact]
    public async Task AFilterSavedWithTheKeyOfAnotherUsersFilterLeavesThatFilterAlone()
    {
        var (c, rtId, _, _) = await Orders();
        (string, string)[] cond = { ("data[0][tid]", _orders.rttId.ToString()), ("data[0][fid]", _orders.qtyId.ToString()), ("data[0][op]", ">"),
            ("data[0][val]", "5"), ("data[0][val2]", ""), ("data[0][leftBracket]", ""), ("data[0][rightBracket]", ""), ("data[0][logic]", "and") };
        var saved = await WebApp.Post(c, "/api/Form/SetCondFilter", cond.Concat(new[] { ("rtId", rtId), ("isQry", "false"), ("filter", ""), ("name", "Kept") }).ToArray());
        string key = (string)saved["data"]["filter"];
        int fay = WebWorkTests.NewUser(_app.St, "fay");
        var other = await WebApp.Post(await _app.LoggedIn(fay, "fay"), "/api/Form/SetCondFilter", cond.Concat(new[] { ("rtId", rtId), ("isQry", "false"), ("filter", key), ("name", "Fays") }).ToArray());
        Assert.True(0 == (int)other["ret"], other.ToString());
        var repo = new CLESBLL.cDataFilterRepo();
        repo.Connect(_app.St);
        var flt = repo.GetDataFilter(int.Parse(key.Substring(7)));
        Assert.Equal(("Kept", 1), (flt.FilterName, flt.UserId));
        await WebApp.Post(await _app.LoggedIn(fay, "fay"), "/api/Form/DelUserDataFilter", ("ids", key.Substring(7)));
        Assert.NotNull(repo.GetDataFilter(int.Parse(key.Substring(7))));
    }

    /// <summary>A template and a query granted to two roles of eve's (Module/SaveTmpAuth, SaveQryAuth) are in eve's menus
    /// (ES_v_UserMenu), each once: the web menu (Form/GetTempMenus) and, for the template with a web page and its mobile function
    /// (MbForm/GetInventoryStyle), the mobile desk (Mb/GetDesk).</summary>
    [Fact]
    public async Task ATemplateAndAQueryGrantedToARoleAreInItsUsersMenus()
    {
        var (c, id) = await OrdersQry("RoleQry", "RQ1");
        var st = _app.St;
        st.loginInfo.userName = "Admin";
        int eve = WebWorkTests.NewUser(st, "eve");
        var roles = new VELTATRA.ESRoleRepo();
        roles.Connect(st);
        var menus = new GARNEDOR.VeltaTra.ESRole { Name = "Menus" };
        var desks = new GARNEDOR.VeltaTra.ESRole { Name = "Desks" };
        menus.Users.Add(new GARNEDOR.VeltaTra.ESRoleUser { UserId = eve });
        desks.Users.Add(new GARNEDOR.VeltaTra.ESRoleUser { UserId = eve });
        Assert.True(roles.Save(menus) && roles.Save(desks), roles.ErrDescription);
        var tmp = CaseEngineTests.NewTmp(st, out _, null, "Roles");
        (string, string)[] both = { ("auths[0].AuthBy", "0"), ("auths[0].Id", menus.Id.ToString()), ("auths[0].R", "true"), ("auths[1].AuthBy", "0"), ("auths[1].Id", desks.Id.ToString()), ("auths[1].R", "true") };
        await Grant(c, tmp.RtId, both);
        var right = await WebApp.Post(c, "/api/Module/SaveQryAuth", both.Prepend(("id", id)).ToArray());
        Assert.True(0 == (int)right["ret"], right.ToString());
        var tmps = new cTmpRepo();
        tmps.Connect(st);
        Assert.True(tmps.UpdatePropMakeWeb(tmp.RtId, true), tmps.ErrDescription); // as the designer's save of its web page
        var style = await WebApp.Post(c, "/api/MbForm/GetInventoryStyle", ("rtId", tmp.RtId));
        Assert.True(0 == (int)style["ret"], style.ToString());
        var asEve = await _app.LoggedIn(eve, "eve");
        var menu = await WebApp.Post(asEve, "/api/Form/GetTempMenus");
        var ids = menu["data"]?["tree"]?.SelectMany(m => m["children"]).Select(m => (string)m["id"]).ToArray();
        Assert.True(ids != null && ids.Count(x => x == tmp.RtId) == 1 && ids.Count(x => x == id) == 1, menu.ToString());
        var desk = await WebApp.Post(asEve, "/api/Mb/GetDesk");
        Assert.True(0 == (int)desk["ret"] && desk["data"]["desk"]["sub"].SelectMany(b => b["sub"]).Any(f => (string)f["rtId"] == tmp.RtId), desk.ToString());
    }

    /// <summary>A case's records (GetDetail) are its own.</summary>
    [Fact]
    public async Task TheDetailOfACaseIsItsRecord()
    {
        var (c, rtId, ink, _) = await Orders();
        var detail = await WebApp.Post(c, "/api/Form/GetDetail", ("rtId", rtId), ("rcId", ink), ("wiId", ""));
        Assert.True(0 == (int)detail["ret"], detail.ToString());
        Assert.Equal(("Ink", 7), ((string)detail["data"]["data"][0]["item"], (int)detail["data"]["data"][0]["qty"]));
    }

    /// <summary>The rows as a workbook's sheet uploaded (File/Upload), read for the table (GetExcelData) and imported
    /// (SaveInitData from the workbook, dataSource 1, with the options given); its answer.</summary>
    internal static async Task<JObject> Import(HttpClient c, string rtId, ESRtTable rtt, string sheet, string[][] rows, params (string, string)[] options)
    {
        var wb = new XSSFWorkbook();
        var sh = wb.CreateSheet(sheet);
        for (int r = 0; r < rows.Length; r++)
        {
            var row = sh.CreateRow(r);
            for (int k = 0; k < rows[r].Length; k++) row.CreateCell(k).SetCellValue(rows[r][k]);
        }
        var ms = new System.IO.MemoryStream();
        wb.Write(ms);
        var form = new MultipartFormDataContent();
        form.Add(new ByteArrayContent(ms.ToArray()), "file", sheet + ".xlsx");
        form.Add(new StringContent("false"), "cache");
        var up = JObject.Parse(await (await c.PostAsync("/api/File/Upload", form)).Content.ReadAsStringAsync());
        Assert.True(0 == (int)up["ret"], up.ToString());
        string tid = rtt.Id.ToString();
        var read = await WebApp.Post(c, "/api/Form/GetExcelData", ("rtId", rtId), ("key", (string)up["data"]["key"]), ("tblId", tid), ("mainId", tid), ("fillerFld", ""));
        Assert.True(0 == (int)read["ret"], read.ToString());
        var saved = await WebApp.Post(c, "/api/Form/SaveInitData", new[] { ("rtId", rtId), ("dataSource", "1") }.Concat(options).ToArray());
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        return saved;
    }

    /// <summary>A workbook uploaded (File/Upload), read for the template's table (GetExcelData) and imported
    /// (SaveInitData from the workbook, dataSource 1) gives the table its rows, each a case of its own in the list (GetData).</summary>
    [Fact]
    public async Task AWorkbookImportedGivesTheTemplateItsCases()
    {
        var (c, _, _, _) = await Orders();
        var st = _app.St;
        st.loginInfo.userName = "Admin";
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt, null, "Stock", // the key and the columns read, typed as by their data domains
            new ESRtField { Name = "Code", RealName = "Code", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)", IsPk = true },
            new ESRtField { Name = "Title", RealName = "Title", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50, InnerType = "nvarchar(50)" });
        await Import(c, tmp.RtId, rtt, "Stock", new[] { new[] { "Code", "Title" }, new[] { "A1", "Pen" }, new[] { "A2", "Ink" } });
        await Grant(c, tmp.RtId, ("auths[0].AuthBy", "1"), ("auths[0].Id", "1"), ("auths[0].R", "true"));
        var list = await WebApp.Post(c, "/api/Form/GetData", ("rtId", tmp.RtId));
        Assert.True(0 == (int)list["ret"], list.ToString());
        Assert.Equal("A1 Pen,A2 Ink", string.Join(",", list["data"]["data"].Select(r => r["code"] + " " + r["title"]).OrderBy(r => r)));
    }

    /// <summary>Attached fields of Purchase (TmpDesign/SaveAttchJoinFields, SaveAttchComputeField): VPhone, Vendors' Phone of
    /// the same VCode, VName, Vendors' Name of the same VCode and Region, Amount (Count * Price) and Label (Part-VCode) are columns
    /// of the case list (Form/GetData) and of an opened case's table (GetDetail), from the cases imported into both.</summary>
    [Fact]
    public async Task TheAttachedFieldsOfATemplateAreListedAndShownInItsCases()
    {
        var (c, _, _, _) = await Orders();
        var st = _app.St;
        st.loginInfo.userName = "Admin";
        ESRtField Fld(string name, bool key = false, string type = "nvarchar(20)") => new ESRtField { Name = name, RealName = name, L = 20, InnerType = type, IsPk = key,
            BaseType = type == "int" ? CESEnum_BaseType.esBaseTypeNum : CESEnum_BaseType.esBaseTypeString };
        var vendors = CaseEngineTests.NewTmp(st, out ESRtTable vt, null, "Vendors", Fld("VCode", true), Fld("Name"), Fld("Region"), Fld("Phone"));
        await Import(c, vendors.RtId, vt, "Vendors", new[] { new[] { "VCode", "Name", "Region", "Phone" }, new[] { "V1", "Acme", "North", "555-0101" },
            new[] { "V2", "Bolt Co", "South", "555-0202" }, new[] { "V3", "Crane", "West", "555-0303" } });
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable pt, null, "Purchase", Fld("Part"), Fld("Count", type: "int"), Fld("Price", type: "int"), Fld("VCode", true), Fld("Region"));
        await Grant(c, tmp.RtId, ("auths[0].AuthBy", "1"), ("auths[0].Id", "1"), ("auths[0].R", "true"));
        string tid = pt.Id.ToString();
        foreach (var (name, expr, conds) in new[] { ("VPhone", "Vendors.Phone", new[] { "VCode" }), ("VName", "Vendors.Name", new[] { "VCode", "Region" }) })
        {
            var join = await WebApp.Post(c, "/api/TmpDesign/SaveAttchJoinFields", conds.SelectMany((f, i) => new[] { ($"conds[{i}].Left", "Vendors." + f), ($"conds[{i}].Op", "="),
                ($"conds[{i}].Right", "Purchase." + f) }).Concat(new[] { ("id", "0"), ("rttId", tid), ("dt", "Vendors"), ("flds[0].Name", name), ("flds[0].Expr", expr) }).ToArray());
            Assert.True(0 == (int)join["ret"], join.ToString());
        }
        foreach (var (name, expr) in new[] { ("Amount", "Purchase.Count * Purchase.Price"), ("Label", "Purchase.Part & \"-\" & Purchase.VCode") })
        {
            var computed = await WebApp.Post(c, "/api/TmpDesign/SaveAttchComputeField", ("id", "0"), ("rttId", tid), ("name", name), ("expr", expr));
            Assert.True(0 == (int)computed["ret"], computed.ToString());
        }
        await Import(c, tmp.RtId, pt, "Purchase", new[] { new[] { "Part", "Count", "Price", "VCode", "Region" }, new[] { "Gear", "4", "3", "V1", "North" },
            new[] { "Belt", "10", "2", "V2", "South" }, new[] { "Chain", "7", "5", "V3", "East" } });
        string Row(JToken r) => string.Join("|", new[] { "part", "vphone", "vname", "amount", "label" }.Select(f => (string)r[f]));
        var list = await WebApp.Post(c, "/api/Form/GetData", ("rtId", tmp.RtId));
        Assert.True(0 == (int)list["ret"], list.ToString());
        Assert.Equal(new[] { "Belt|555-0202|Bolt Co|20|Belt-V2", "Chain|555-0303||35|Chain-V3", "Gear|555-0101|Acme|12|Gear-V1" }, list["data"]["data"].Select(Row).OrderBy(r => r));
        string gear = (string)((JObject)list["data"]["data"].Single(r => (string)r["part"] == "Gear")).GetValue("_rcId", System.StringComparison.OrdinalIgnoreCase);
        foreach (var tab in new[] { "0", tid })
        {
            var detail = await WebApp.Post(c, "/api/Form/GetDetail", ("rtId", tmp.RtId), ("rcId", gear), ("wiId", ""), ("tabId", tab));
            Assert.True(0 == (int)detail["ret"], detail.ToString());
            Assert.Equal("Gear|555-0101|Acme|12|Gear-V1", Row(detail["data"]["data"].Single()));
        }
    }

    /// <summary>A workbook imported into a template with a flow (SaveInitData, wftType 1 and its start task) starts the
    /// flow for each row: each case has its work item.</summary>
    [Fact]
    public async Task AWorkbookImportedIntoAFlowStartsAWorkItemForEachCase()
    {
        var (c, _, _, _) = await Orders();
        var st = _app.St;
        st.loginInfo.userName = "Admin";
        var fill = new cWfTask { TName = "Fill", ShapeName = "t1", TType = CESEnum_wfTaskType.startTask };
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt, t =>
        {
            var wf = new cWorkflow { RtId = t.RtId, PName = "Stock flow" };
            wf.AddTask(fill);
            var wfRepo = new cWorkflowRepo();
            wfRepo.Connect(st);
            Assert.True(wfRepo.Save(ref wf), wfRepo.ErrDescription);
        }, "Parts", new ESRtField { Name = "Code", RealName = "Code", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)", IsPk = true });
        await Import(c, tmp.RtId, rtt, "Parts", new[] { new[] { "Code" }, new[] { "B1" }, new[] { "B2" } }, ("wftType", "1"), ("wftId", fill.TId.ToString()));
        Assert.Equal("B1,B2", (string)TestDb.Scalar("es_web", "select string_agg(s.code, ',' order by s.code) from esapp1.parts s join esapp1.ES_WorkItem w on w.rcId = s.excelserverrcid"));
    }

    /// <summary>A case's log (GetRcLog) lists its new and its save, each with its time (DBHelper.LogAction names no OpTime);
    /// the user's own log (api/User/GetLog) found by the template's name names it on each row (ES_v_Log, by RtId).</summary>
    [Fact]
    public async Task TheLogOfACaseListsWhatWasDoneWithItsTime()
    {
        var (c, _, ink, _) = await Orders();
        var log = await WebApp.Post(c, "/api/Form/GetRcLog", ("rcId", ink));
        Assert.True(0 == (int)log["ret"], log.ToString());
        Assert.True(2 == log["data"]["data"].Count() && log["data"]["data"].All(r => r["optime"] != null), log.ToString());
        var mine = await WebApp.Post(c, "/api/User/GetLog", ("logType", "5"), ("rtName", "Orders"));
        Assert.True(mine["data"]["data"].Any() && mine["data"]["data"].All(r => (string)r["rtname"] == "Orders"), mine.ToString());
    }
    /// <summary>A query over Orders (api/Module/SaveQry) exported in the background (ExportQryAsync) to a workbook fetched
    /// through api/File, by a user the designer gave the export right (SaveQryAuth): its head and the three cases' items.</summary>
    [Fact]
    public async Task AQueryIsExportedToAWorkbook()
    {
        var (c, id) = await OrdersQry("OrdersQry", "OQ1");
        var started = await WebApp.Post(c, "/api/Form/ExportQryAsync", ("id", id), ("isAll", "true"));
        Assert.True(0 == (int)started["ret"], started.ToString());
        var sheet = new XSSFWorkbook(await Exported(c, (string)started["data"]["token"])).GetSheetAt(0);
        var cells = Enumerable.Range(0, sheet.LastRowNum + 1).Select(r => sheet.GetRow(r)).Where(r => r != null)
            .Select(r => string.Join("|", r.Cells.Select(x => x.ToString())).ToLowerInvariant()).OrderBy(x => x).ToArray();
        Assert.Equal(new[] { "ink", "item", "pad", "pen" }, cells.Select(r => r.Split('|')[0])); // the query's own _rcid column beside
    }

    /// <summary>A query of Orders' items saved by the designer (api/Module/SaveQry), which the Admin may run and export
    /// (SaveQryAuth); returns the client and its id.</summary>
    async Task<(HttpClient c, string id)> OrdersQry(string name, string no, bool grp = false)
    {
        var (c, _, _, _) = await Orders();
        var qry = await WebApp.Post(c, "/api/Module/SaveQry", OrdersQryDs(grp).Concat(new[] { ("name", name), ("no", no), ("parent", "0") }).ToArray());
        Assert.True(0 == (int)qry["ret"], qry.ToString());
        string id = (string)qry["data"]["id"];
        var right = await WebApp.Post(c, "/api/Module/SaveQryAuth", ("id", id), ("auths[0].AuthBy", "1"), ("auths[0].Id", "1"), ("auths[0].Export", "true"));
        Assert.True(0 == (int)right["ret"], right.ToString());
        return (c, id);
    }

    /// <summary>The data source and field of the queries of Orders' items (Module/SaveQry, PreviewQry), the item a group field or not.</summary>
    static (string, string)[] OrdersQryDs(bool grp)
    {
        string t = "tbls[t" + _orders.dtId + "].Flds[0].";
        return new[] { ("ds.DtId", _orders.dtId.ToString()), ("ds.DtName", "Orders"), (t + "FldId", _orders.itemFldId.ToString()), (t + "FldName", "Item"),
            (t + "BaseType", ((int)CESEnum_BaseType.esBaseTypeString).ToString()), (t + "IsGrp", grp.ToString()) };
    }

    /// <summary>A query grouped by its item (Module/SaveQry) gives the items' group tree (Form/QryGrp), as the designer's preview
    /// of it does (Module/PreviewQry, isGrp): the database gives the columns' names in lower case.</summary>
    [Fact]
    public async Task AQueryGroupedByItemGivesItsGroupTree()
    {
        var (c, id) = await OrdersQry("GrpOrdersQry", "GQ1", true);
        foreach (var tree in new[] { await WebApp.Post(c, "/api/Form/QryGrp", ("id", id)), await WebApp.Post(c, "/api/Module/PreviewQry", OrdersQryDs(true).Append(("isGrp", "true")).ToArray()) })
            Assert.True("Ink,Pad,Pen" == string.Join(",", tree["data"].Select(n => (string)n["name"]).OrderBy(n => n)), tree.ToString());
    }

    /// <summary>A query opened on the mobile (MbQry/GetQryInventoryStyle makes its mobile function and list) lists its cases
    /// (GetQryInventory) by the list's fields.</summary>
    [Fact]
    public async Task AQueryOpenedOnTheMobileListsItsCases()
    {
        var (c, id) = await OrdersQry("MbOrdersQry", "MQ1");
        var style = await WebApp.Post(c, "/api/MbQry/GetQryInventoryStyle", ("qryId", id));
        Assert.True(0 == (int)style["ret"], style.ToString());
        var listed = await WebApp.Post(c, "/api/MbQry/GetQryInventory", ("id", id), ("pageId", "1"), ("pageSize", "10"));
        Assert.True(0 == (int)listed["ret"], listed.ToString());
        Assert.Equal(new[] { "Ink", "Pad", "Pen" }, listed["data"]["data"].Select(r => (string)r["F" + _orders.itemFldId]).OrderBy(v => v));
    }

    /// <summary>The file an export left under its token (ExportResult until done, then DownloadFile).</summary>
    internal static async Task<System.IO.Stream> Exported(HttpClient c, string tk)
    {
        JObject res = null;
        for (int i = 0; i < 100; i++)
        {
            res = JObject.Parse(await c.GetStringAsync("/api/File/ExportResult?tk=" + tk));
            if ((int)res["data"]["process"] != 0) break;
            await Task.Delay(200);
        }
        Assert.True(100 == (int)res["data"]["process"], res.ToString());
        var down = await c.GetAsync("/api/File/DownloadFile?tk=" + tk);
        Assert.True(down.IsSuccessStatusCode, down.StatusCode.ToString());
        return await down.Content.ReadAsStreamAsync();
    }

    /// <summary>A print of a case logged (api/RepPrint/PrtLog, as RepPrint's "log" option does) is listed in the case's print
    /// log with its user (api/Form/GetPrintLog), and gone once deleted (DelPrintLog).</summary>
    [Fact]
    public async Task APrintLoggedIsListedForItsCaseAndDeleted()
    {
        var (c, _, ink, _) = await Orders();
        var logged = await WebApp.Post(c, "/api/RepPrint/PrtLog", ("rcId", ink), ("tId", "0"), ("wiId", ""));
        Assert.True(0 == (int)logged["ret"], logged.ToString());
        var log = await WebApp.Post(c, "/api/Form/GetPrintLog", ("rcId", ink));
        Assert.True(0 == (int)log["ret"], log.ToString());
        var row = Assert.Single(log["data"]);
        Assert.Equal("Admin", (string)row["userName"]);
        var del = await WebApp.Post(c, "/api/Form/DelPrintLog", ("prtIds", (string)row["prtId"]));
        Assert.True(0 == (int)del["ret"], del.ToString());
        Assert.Empty((await WebApp.Post(c, "/api/Form/GetPrintLog", ("rcId", ink)))["data"]);
    }

    /// <summary>A user's list options (api/Form/SetDataOption: a hidden field, a sort) are given back with the template's
    /// tables (GetDataOption), and the list (GetData) leaves the hidden field out; the options are cleared again after.</summary>
    [Fact]
    public async Task AFieldHiddenInTheListOptionsIsLeftOutOfTheList()
    {
        var (c, rtId, _, _) = await Orders();
        string tid = _orders.rttId.ToString(), qty = _orders.qtyId.ToString();
        Task<JObject> Set(string hidden) => WebApp.Post(c, "/api/Form/SetDataOption", ("rtId", rtId), ("opts[0].Id", tid), ("opts[0].HiddenFlds", hidden),
            ("opts[0].FldsOrd", ""), ("opts[0].Ords[0].Id", qty), ("opts[0].Ords[0].OrdType", "2"));
        var set = await Set(qty);
        try
        {
            Assert.True(0 == (int)set["ret"], set.ToString());
            var got = await WebApp.Post(await _app.LoggedIn(), "/api/Form/GetDataOption", ("rtId", rtId));
            var opt = got["data"]["tabs"].Single(t => (string)t["id"] == tid)["opt"];
            Assert.Equal((qty, qty, 2), ((string)opt["hiddenFlds"], (string)opt["ords"][0]["id"], (int)opt["ords"][0]["ordType"]));
            var row = (JObject)(await WebApp.Post(await _app.LoggedIn(), "/api/Form/GetData", ("rtId", rtId)))["data"]["data"][0];
            Assert.True(row.ContainsKey("item") && !row.ContainsKey("qty"), row.ToString());
        }
        finally { await Set(""); }
    }

    /// <summary>The templates the user lately made cases of (Form/GetRecentNewCase) are those kept as new cases
    /// (ESUserRepo.SaveURecent) and fillable on the web, each once with its name (ES_v_RecentNewCase), not those opened.</summary>
    [Fact]
    public async Task TheTemplatesLatelyMadeCasesOfAreListedWithTheirNames()
    {
        var (c, rtId, _, _) = await Orders();
        TestDb.Scalar("es_web", $"update esapp1.ES_TmpProp set WebFillable = 1 where RtId = '{rtId}'");
        var users = new ESUserRepo();
        users.Connect(_app.St);
        users.SaveURecent(1, Enum_URecType.eRecTmpNewCase, rtId);
        users.SaveURecent(1, Enum_URecType.eRecTmpOpen, rtId);
        var recent = await WebApp.Post(c, "/api/Form/GetRecentNewCase");
        Assert.True(rtId + " Orders" == string.Join(",", recent["data"].Select(t => t["id"] + " " + t["name"])), recent.ToString());
    }

    /// <summary>Read scopes of the list: a case saved by ann of department A1 has A1 as its filler's department (the
    /// session's user's, ES_v_SessionUser); bob of organisation OA above A1 and reading his organisation's cases lists it
    /// (ES_v_DeptOrg_1), cat of OB does not, dan of OB lists it as his role serves A1 (ES_v_UserRole_0).</summary>
    [Fact]
    public async Task ACaseIsListedForItsFillersOrganisationAndForTheUsersServingItsDepartment()
    {
        var st = _app.St;
        st.loginInfo.userName = "Admin";
        TestDb.Scalar("es_web", "insert into esapp1.ES_Dept (DeptId, DeptNo, DeptName, SuperId, Path, IsOrg) values (530, 'OA', 'OA', 0, '.530.', 1), " +
            "(531, 'A1', 'A1', 530, '.530.531.', 0), (532, 'OB', 'OB', 0, '.532.', 1); insert into esapp1.ES_User (UserId, UserLogin, UserName, DeptId, AccState) " +
            "values (53, 'ann', 'ann', 531, 0), (54, 'bob', 'bob', 530, 0), (55, 'cat', 'cat', 532, 0), (56, 'dan', 'dan', 532, 0); insert into esapp1.ES_Role " +
            "(RoleId, roleName) values (53, 'A1 clerks'); insert into esapp1.ES_UserRole (RoleId, UserId, DeptScope, DeptIds) values (53, 56, 1, '531'); " +
            "insert into esapp1.ES_UserRole_Dept (RoleId, UserId, DeptScope, DeptId) values (53, 56, 1, 531)");
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt, null, "Visits");
        await Grant(await _app.LoggedIn(), tmp.RtId, new[] { (53, 1, "true"), (54, 3, "false"), (55, 3, "false"), (56, 5, "false") }.SelectMany((g, i) => new[] {
            ($"auths[{i}].AuthBy", "1"), ($"auths[{i}].Id", g.Item1.ToString()), ($"auths[{i}].R", "true"), ($"auths[{i}].C", g.Item3), ($"auths[{i}].ReadScope", g.Item2.ToString()) }).ToArray());
        await _app.LoggedIn(53, "ann");
        string rcId = CaseEngineTests.SaveCase(st, tmp, rtt, "visit1", "Pen", 3);
        Assert.Equal("531 A1", TestDb.Scalar("es_web", $"select FillDept || ' ' || FillDeptName from esapp1.ES_RepCase where RcId = '{rcId}'"));
        foreach (var (uid, login, listed) in new[] { (54, "bob", true), (55, "cat", false), (56, "dan", true) })
        {
            var list = await WebApp.Post(await _app.LoggedIn(uid, login), "/api/Form/GetData", ("rtId", tmp.RtId));
            Assert.True(0 == (int)list["ret"] && listed == list["data"]["data"].Any(r => (string)((JObject)r).GetValue("_rcId", System.StringComparison.OrdinalIgnoreCase) == rcId), login + ": " + list);
        }
    }

    /// <summary>A query reminder of Depot10 (Module/SaveQry with "Depot10.Qty > 100", SaveQryAuth, SaveQryRmd) and a template
    /// reminder (TmpDesign/SaveTmpRmd: "Qty < 50"), both granted to anna and ben (noticed by mail, SMS and IM: User/SaveOpt), are found by
    /// the task server's own selection (ESTaskScheRepo, behind the licence feature check) and run, queuing their mail, SMS and IM to both;
    /// their next runs are pending and found again.</summary>
    [Fact]
    public async Task RemindersSavedAreRunByTheTaskServer()
    {
        var st = _app.St;
        (st.loginInfo.userId, st.loginInfo.userName) = (1, "Admin");
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt, name: "Depot10");
        foreach (var (item, qty) in new[] { ("Bolt", 120), ("Gear", 300), ("Nut", 40) })
            CaseEngineTests.SaveCase(st, tmp, rtt, "depot" + qty, item, qty);
        var users = new ESUserRepo();
        users.Connect(st);
        var acl = new System.Collections.Generic.List<(string, string)>();
        foreach (var login in new[] { "anna", "ben" })
        {
            var u = new ES.ESUser { Login = login, Name = login, DispName = login, Email = login + "@depot.test", MobilePhone = "555-" + login };
            Assert.True(users.Save(ref u), users.ErrDescription);
            WebWorkTests.Ok(await WebApp.Post(await _app.LoggedIn(u.Id, login), "/api/User/SaveOpt", ("noticeByMail", "true"), ("noticeBySm", "true"), ("noticeByIm", "true")));
            acl.AddRange(new[] { ($"auths[{acl.Count / 3}].AuthBy", "1"), ($"auths[{acl.Count / 3}].Id", u.Id.ToString()), ($"auths[{acl.Count / 3}].R", "true") });
        }
        var c = await _app.LoggedIn();
        string f = "tbls[t" + rtt.DtId + "].Flds[";
        string qry = (string)WebWorkTests.Ok(await WebApp.Post(c, "/api/Module/SaveQry", ("name", "BigStock"), ("no", "BS10"), ("parent", "0"), ("ds.DtId", rtt.DtId.ToString()),
            ("ds.DtName", "Depot10"), ("ds.DtFilter", "Depot10.Qty > 100"), (f + "0].FldId", rtt.Fields[0].BaseFldId.ToString()), (f + "0].FldName", "Item"),
            (f + "0].BaseType", ((int)CESEnum_BaseType.esBaseTypeString).ToString()), (f + "1].FldId", rtt.Fields[1].BaseFldId.ToString()), (f + "1].FldName", "Qty"),
            (f + "1].BaseType", ((int)CESEnum_BaseType.esBaseTypeNum).ToString())))["data"]["id"];
        WebWorkTests.Ok(await WebApp.Post(c, "/api/Module/SaveQryAuth", acl.Append(("id", qry)).ToArray()));
        WebWorkTests.Ok(await WebApp.Post(c, "/api/Module/SaveTmpAuth", acl.Append(("rtId", tmp.RtId)).ToArray()));
        string big = "Big stock <Depot10.Item> <Depot10.Qty>";
        WebWorkTests.Ok(await WebApp.Post(c, "/api/Module/SaveQryRmd", ("id", qry), ("autoRmd", "true"), ("rmdByMail", "true"), ("rmdByIm", "true"), ("rmdBySm", "true"),
            ("smSpec", big), ("imSpec", big), ("emailTitle", "Big stock"), ("emailBody", big), ("schedule.Cycle", "4"), ("schedule.CycleNum", "1"), ("schedule.TimesOneDay", "1")));
        var rmd = new JObject { ["RmdName"] = "LowStock", ["TriggerType"] = 1, ["TriggerCond"] = "Depot10.Qty < 50", ["Title"] = "Low stock", ["Body"] = "Low stock <Depot10.Item>=<Depot10.Qty>",
            ["Task"] = new JObject { ["Schedule"] = new JObject { ["Cycle"] = 4, ["CycleNum"] = 1, ["TimesOneDay"] = 1 } } };
        WebWorkTests.Ok(await WebApp.Post(c, "/api/TmpDesign/SaveTmpRmd", ("RtId", tmp.RtId), ("postJson", rmd.ToString())));
        (st.db, st.loginInfo.feature) = ("ESSystem", 7); // the server's state once the licence check passed
        var sche = new EsWeb::ESTaskScheRepo();
        sche.Connect(st);
        for (int i = 0, has = 0; i < 2; i++) // each reminder found and run as the server runs it
        {
            string wiMsg = "";
            Assert.True(sche.getFstSch(i == 0) > 0 && sche.Exec(ref has, ref wiMsg), sche.ErrDescription);
        }
        Assert.Equal(2, sche.getFstSch(true)); // both next runs, pending
        string queued = "anna Big stock Bolt,Gear 120,300|anna Low stock Nut=40|ben Big stock Bolt,Gear 120,300|ben Low stock Nut=40";
        foreach (var (to, text, q) in new[] { ("split_part(MailTo, '@', 1)", "EmBody", "ES_MailQ"), ("substr(MobilePhone, 5)", "SmText", "ES_SmQSend"), ("UserLogin", "ImBody", "ES_ImQ") })
            Assert.Equal(queued, TestDb.Scalar("es_web", $"select string_agg({to} || ' ' || {text}, '|' order by {to}, {text}) from essystem.{q}"));
        // The template reminder deleted (DelTmpRmd) takes its task, so its name saves anew; saved again it is taken, and the task's refusal answers
        WebWorkTests.Ok(await WebApp.Post(c, "/api/TmpDesign/DelTmpRmd", ("rmdIds", TestDb.Scalar("es_web", "select RmdId from esapp1.ES_TmpRmd").ToString())));
        WebWorkTests.Ok(await WebApp.Post(c, "/api/TmpDesign/SaveTmpRmd", ("RtId", tmp.RtId), ("postJson", rmd.ToString())));
        var taken = await WebApp.Post(c, "/api/TmpDesign/SaveTmpRmd", ("RtId", tmp.RtId), ("postJson", rmd.ToString()));
        Assert.True(((string)taken["msg"]).StartsWith("(10104)"), taken.ToString());
    }
}

/// <summary>A Word template designed through the web (api/Component/SaveDataType, api/File/Upload,
/// api/Module/FindWordTbls and SaveWordTmp) and exported from the form page (api/Form/ExportWord).</summary>
public class WebWordTests : IClassFixture<WebApp>
{
    readonly WebApp _app;
    public WebWordTests(WebApp app) { _app = app; }

    /// <summary>The values given for the template's tags come back in the text of the docx, and again when the case they
    /// were kept as is exported by record.</summary>
    [Fact]
    public async Task AWordTemplateIsFilledWithTheValuesGiven()
    {
        var c = await _app.LoggedIn();
        string rtId = await Designed(c, "Text50", "W1", "Letter", "Customer {Name}");
        string rttId = TestDb.Scalar("es_web", $"select RttId from esapp1.ES_Rtts where RtId = '{rtId}'").ToString();
        var made = await WebApp.Post(c, "/api/TmpDesign/CreateTable", ("RttId", rttId)); // the table the filled values are kept in
        Assert.True(0 == (int)made["ret"], made.ToString());
        var word = await WebApp.Post(c, "/api/Form/ExportWord", ("rtId", rtId), ("stds[0].Name", "Name"), ("stds[0].Value", "Acme"));
        Assert.True(0 == (int)word["ret"], word.ToString());
        Assert.Contains("Customer Acme", await Text(c, (string)word["data"]["pms"][0]["token"]));
        // The values are kept as a case of the template, which the list exports again by record (ExportWordByRcAsync).
        string rcId = TestDb.Scalar("es_web", $"select RcId from esapp1.ES_RepCase where RtId = '{rtId}'").ToString();
        var byRc = await WebApp.Post(c, "/api/Form/ExportWordByRcAsync", ("rtId", rtId), ("rcIds[0]", rcId));
        Assert.True(0 == (int)byRc["ret"], byRc.ToString());
        Assert.Contains("Customer Acme", await Text(c, (string)byRc["data"]["token"]));
    }

    /// <summary>Two cases of a template exported by record at once (ExportWordByRcAsync) give a file each, each with its own
    /// values.</summary>
    [Fact]
    public async Task TwoCasesExportedByRecordGiveAFileEachWithItsValues()
    {
        var c = await _app.LoggedIn();
        string rtId = await Designed(c, "Text51", "W2", "Letters", "Customer {Name}", "Letters");
        string rttId = TestDb.Scalar("es_web", $"select RttId from esapp1.ES_Rtts where RtId = '{rtId}'").ToString();
        var made = await WebApp.Post(c, "/api/TmpDesign/CreateTable", ("RttId", rttId));
        Assert.True(0 == (int)made["ret"], made.ToString());
        foreach (string name in new[] { "Acme", "Bolt" })
        {
            var word = await WebApp.Post(c, "/api/Form/ExportWord", ("rtId", rtId), ("stds[0].Name", "Name"), ("stds[0].Value", name));
            Assert.True(0 == (int)word["ret"], word.ToString());
        }
        string[] rcIds = TestDb.Scalar("es_web", $"select string_agg(RcId, ',' order by RcId) from esapp1.ES_RepCase where RtId = '{rtId}'").ToString().Split(',');
        var byRc = await WebApp.Post(c, "/api/Form/ExportWordByRcAsync", ("rtId", rtId), ("rcIds[0]", rcIds[0]), ("rcIds[1]", rcIds[1]));
        Assert.True(0 == (int)byRc["ret"], byRc.ToString());
        using var zip = new System.IO.Compression.ZipArchive(await WebFormTests.Exported(c, (string)byRc["data"]["token"]));
        string[] texts = zip.Entries.Select(e =>
        {
            var ms = new System.IO.MemoryStream();
            using (var s = e.Open()) s.CopyTo(ms);
            ms.Position = 0;
            return string.Join("\n", new NPOI.XWPF.UserModel.XWPFDocument(ms).Paragraphs.Select(p => p.Text));
        }).OrderBy(t => t).ToArray();
        Assert.Equal(2, texts.Length);
        Assert.Contains("Customer Acme", texts[0]);
        Assert.Contains("Customer Bolt", texts[1]);
    }

    /// <summary>A Word template whose table cannot be saved (its name is another template's table) is not kept either.</summary>
    [Fact]
    public async Task AWordTemplateWhoseTableFailsIsNotKept()
    {
        var c = await _app.LoggedIn();
        await Designed(c, "Text53", "W4", "Memo", "Customer {Name}", "Memo");
        await Assert.ThrowsAnyAsync<System.Exception>(() => Designed(c, "Text54", "W5", "Memo2", "Customer {Name}", "Memo"));
        Assert.Equal(0L, TestDb.Scalar("es_web", "select count(*) from esapp1.ES_TmpWord where RtNo = 'W5'"));
    }

    /// <summary>A field added to the table of a saved Word template (api/Module/SaveWordTmpTables) keeps its place in the
    /// table as the column's number (RtfNo).</summary>
    [Fact]
    public async Task AFieldAddedToAWordTableKeepsItsNumber()
    {
        var c = await _app.LoggedIn();
        string rtId = await Designed(c, "Text52", "W3", "Notes", "Customer {Name}", "Notes");
        string dtId = TestDb.Scalar("es_web", $"select DtId from esapp1.ES_Rtts where RtId = '{rtId}'").ToString();
        string style = TestDb.Scalar("es_web", $"select Style from esapp1.ES_Rtts where RtId = '{rtId}'").ToString();
        string type = TestDb.Scalar("es_web", "select DomainId from esapp1.ES_DataDomain where DomainName = 'Text52'").ToString();
        var saved = await WebApp.Post(c, "/api/Module/SaveWordTmpTables", ("rtId", rtId), ("tbls[0].Id", dtId), ("tbls[0].Name", "Notes"), ("tbls[0].Style", style),
            ("tbls[0].Flds[0].Name", "Name"), ("tbls[0].Flds[0].Type", type), ("tbls[0].Flds[1].Name", "City"), ("tbls[0].Flds[1].Type", type));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        Assert.Equal("1", TestDb.Scalar("es_web", $"select f.RtfNo from esapp1.ES_Rtfs f join esapp1.ES_DataField d on d.FldId = f.FldId where f.RtId = '{rtId}' and d.FldName = 'City'").ToString());
    }

    /// <summary>A .docx Word template of one paragraph designed through the web: a string data type dom (api/Component/SaveDataType)
    /// for the tags of its text, the file uploaded (api/File/Upload), its tags found (api/Module/FindWordTbls) and saved (SaveWordTmp) as
    /// the one table of the template (named tbl if given); its rtId.</summary>
    internal static async Task<string> Designed(HttpClient c, string dom, string no, string name, string text, string tbl = null)
    {
        var made = await WebApp.Post(c, "/api/Component/SaveDataType", ("id", "0"), ("name", dom), ("baseType", ((int)CESEnum_BaseType.esBaseTypeString).ToString()),
            ("dataLen", "50"), ("ignoreChar", ""), ("dataDec", "0"), ("matchPattern", ""), ("fileSizeLimit", ""), ("fileExt", ""), ("timeFmt", "0"), ("description", ""), ("otherCanDesign", "true"), ("autoCompress", "false"));
        Assert.True(0 == (int)made["ret"], made.ToString());
        var doc = new NPOI.XWPF.UserModel.XWPFDocument();
        doc.CreateParagraph().CreateRun().SetText(text);
        var ms = new System.IO.MemoryStream();
        doc.Write(ms);
        var form = new MultipartFormDataContent { { new ByteArrayContent(ms.ToArray()), "file", no + ".docx" } };
        var up = JObject.Parse(await (await c.PostAsync("/api/File/Upload", form)).Content.ReadAsStringAsync());
        Assert.True(0 == (int)up["ret"], up.ToString());
        string key = (string)up["data"]["key"];
        var tbls = await WebApp.Post(c, "/api/Module/FindWordTbls", ("filekey", key), ("start", "{"), ("end", "}"));
        Assert.True(0 == (int)tbls["ret"], tbls.ToString());
        var t = tbls["data"]["tbls"][0];
        string type = (string)tbls["data"]["doms"].Single(d => (string)d["name"] == dom)["id"];
        var saved = await WebApp.Post(c, "/api/Module/SaveWordTmp", new[] { ("rtId", ""), ("no", no), ("name", name), ("parent", "0"), ("filekey", key), ("mm", "false"), ("r", "0"),
            ("c", "0"), ("fileFormat", "0"), ("tbls[0].Name", tbl ?? (string)t["name"]), ("tbls[0].Style", (string)t["style"]) }
            .Concat(t["flds"].SelectMany((f, i) => new[] { ($"tbls[0].Flds[{i}].Name", (string)f["name"]), ($"tbls[0].Flds[{i}].Type", type) })).ToArray());
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        return (string)saved["data"]["rtId"];
    }

    /// <summary>The paragraphs of the docx an export left under its token.</summary>
    static async Task<string> Text(HttpClient c, string tk) =>
        string.Join("\n", new NPOI.XWPF.UserModel.XWPFDocument(await WebFormTests.Exported(c, tk)).Paragraphs.Select(p => p.Text));
}
