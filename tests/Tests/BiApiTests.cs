using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MiviBex.Common;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using Xunit;

/// <summary>The BI web app's JSON API (Api/Prepare, Analysis, Manage, Home) for a session made behind the
/// login check, on the dataset that InitBI makes of the application table "orders".</summary>
[Collection("BI")]
public class BiApiTests
{
    readonly BiApp _app;
    public BiApiTests(BiApp app) { _app = app; }

    async Task<(HttpClient, int)> Orders()
    {
        await BiApp.Post(_app.Browser(), "/api/Setup/InitBI");
        var c = await _app.LoggedIn();
        return (c, (int)TestDb.Scalar("esmasterdb", "select tableid from esapp1.es_bitable where dtid = 4"));
    }

    static int FieldId(int tableId, string name) => (int)TestDb.Scalar("esmasterdb",
        $"select f.tablefldid from esapp1.es_bitablefield f join esapp1.es_datafield d on d.fldid = f.fldid where f.tableid = {tableId} and d.fldname = '{name}'");

    [Fact]
    public async Task ADatasetCopiedFromAnApplicationTableShowsItsRows()
    {
        var (c, orders) = await Orders();
        var r = await BiApp.Post(c, "/api/PrePare/CopyBITable", ("tableId", orders.ToString()));
        Assert.True(r["data"] != null, r.ToString());
        int copy = (int)r["data"]["tableid"];
        Assert.True(copy > orders, r.ToString());
        string page = await c.GetStringAsync($"/Prepare/LoadTableData?tableId={copy}");
        Assert.Contains("<td>south</td>", page);
        Assert.Equal(3, page.Split("<tr>").Length - 2);
    }

    [Fact]
    public async Task ABoardsBarChartGivesTheSumsAsSeries()
    {
        var (c, orders) = await Orders();
        string fields = new JArray(new JObject { ["fld"] = FieldId(orders, "region"), ["fldname"] = "region", ["fldtype"] = 1, ["sum"] = 0 },
            new JObject { ["fld"] = FieldId(orders, "amount"), ["fldname"] = "amount", ["fldtype"] = 1, ["sum"] = 1 }).ToString();
        var r = await BiApp.Post(c, "/api/Analysis/AutoCreateBoard", ("tableId", orders.ToString()), ("BoardName", "sales"), ("selFld", fields));
        int board = (int)r["data"]["objId"];
        int bar = (int)TestDb.Scalar("esmasterdb", $"select cid from esapp1.es_bicomponent where objid = {board} and charttype = 4");
        string chart = await c.GetStringAsync($"/Analysis/LoadCEChart?cid={bar}");
        Assert.Contains("north", chart);
        Assert.Contains("15", chart);
        Assert.Contains("20", chart);
    }

    [Fact]
    public async Task ABoardsDesignListsEachComponentWithItsOwnFields()
    {
        var (c, orders) = await Orders();
        var b = await BiApp.Post(c, "/api/Analysis/AutoCreateBoard", ("tableId", orders.ToString()), ("BoardName", "own fields"),
            ("selFld", $"[{{\"fld\":{FieldId(orders, "region")},\"fldname\":\"region\",\"fldtype\":1,\"sum\":0}}]"));
        string page = await c.GetStringAsync("/Analysis/Design?objId=" + (int)b["data"]["objId"]);
        var list = JArray.Parse(Regex.Match(page, "data-key=\"ComponentList\">(.*?)</script>", RegexOptions.Singleline).Groups[1].Value);
        Assert.Equal(2, list.Count(o => o["AnalyseFldList"]?.HasValues == true));
        Assert.All(list, o => Assert.All(o["AnalyseFldList"] ?? new JArray(), f => Assert.Equal((int)o["CId"], (int)f["CId"])));
    }

    [Fact]
    public async Task ABoardsRightsAreRemovedOnlyThroughThatBoard()
    {
        var (c, orders) = await Orders();
        string fld = $"[{{\"fld\":{FieldId(orders, "region")},\"fldname\":\"region\",\"fldtype\":1,\"sum\":0}}]";
        int a = (int)(await BiApp.Post(c, "/api/Analysis/AutoCreateBoard", ("tableId", orders.ToString()), ("BoardName", "acl a"), ("selFld", fld)))["data"]["objId"];
        int b = (int)(await BiApp.Post(c, "/api/Analysis/AutoCreateBoard", ("tableId", orders.ToString()), ("BoardName", "acl b"), ("selFld", fld)))["data"]["objId"];
        await BiApp.Post(c, "/api/Analysis/BoardAddRole", ("objId", b.ToString()), ("selectRole", "[{\"RoleId\":2}]"));
        int auth = (int)TestDb.Scalar("esmasterdb", $"select authid from esapp1.es_acl where objid = {b}");
        await BiApp.Post(c, "/api/Analysis/BoardDelAcl", ("objId", a.ToString()), ("authId", auth.ToString()));
        Assert.Equal(1L, TestDb.Scalar("esmasterdb", $"select count(*) from esapp1.es_acl where authid = {auth}"));
    }

    /// <summary>A user who neither made a board nor is an administrator cannot change the number format of its fields.</summary>
    [Fact]
    public async Task ABoardsFieldFormatIsKeptFromAUserWhoDoesNotOwnIt()
    {
        var (c, orders) = await Orders();
        var b = await BiApp.Post(c, "/api/Analysis/AutoCreateBoard", ("tableId", orders.ToString()), ("BoardName", "not theirs"),
            ("selFld", $"[{{\"fld\":{FieldId(orders, "region")},\"fldname\":\"region\",\"fldtype\":1,\"sum\":0}}]"));
        int afId = (int)TestDb.Scalar("esmasterdb", $"select min(f.afid) from esapp1.es_bianalysefld f join esapp1.es_bicomponent c on c.cid = f.cid where c.objid = {b["data"]["objId"]}");
        var other = await _app.LoggedIn(2, 9, "fay");
        await BiApp.Post(other, "/api/Analysis/SaveComponentNumFMT", ("afld", $"{{\"AFId\":{afId},\"FormatPrefix\":\"$\"}}"));
        Assert.NotEqual("$", TestDb.Scalar("esmasterdb", $"select formatprefix from esapp1.es_bianalysefld where afid = {afId}") as string);
    }

    [Fact]
    public async Task AManualLinkageWithoutFieldsListsNone()
    {
        var (c, orders) = await Orders();
        var b = await BiApp.Post(c, "/api/Analysis/AutoCreateBoard", ("tableId", orders.ToString()), ("BoardName", "manual"),
            ("selFld", $"[{{\"fld\":{FieldId(orders, "region")},\"fldname\":\"region\",\"fldtype\":1,\"sum\":0}}]"));
        string board = b["data"]["objId"].ToString();
        string src = TestDb.Scalar("esmasterdb", $"select min(cid) from esapp1.es_bicomponent where objid = {board}").ToString();
        string des = TestDb.Scalar("esmasterdb", $"select max(cid) from esapp1.es_bicomponent where objid = {board}").ToString();
        await BiApp.Post(c, "/api/Analysis/LinkageAuto", ("objId", board), ("srcCId", src), ("desCId", des), ("auto", "false"));
        var r = await BiApp.Post(c, "/api/Analysis/LinkAgeManualSave", ("objId", board), ("srcCId", src), ("desCId", des),
            ("linkAgeManualList", $"[{{\"ManualName\":\"m\",\"CId\":{src},\"DesCId\":{des}}}]"));
        Assert.Empty(r["data"]["link"][0]["manualList"][0]["fldList"]);
    }

    [Fact]
    public async Task ADataSourceKeepsTheTypeItIsChangedTo()
    {
        var c = await _app.LoggedIn();
        string ds(int id, int type) => $"{{\"DsId\":{id},\"DsName\":\"sales db\",\"DbmsType\":{type},\"SubType\":1,\"DataSrc\":\"127.0.0.1\",\"Db\":\"sales\",\"UId\":\"u\",\"State\":1}}";
        int id = (int)(await BiApp.Post(c, "/api/Manage/DSource", ("dsId", "0"), ("dataSource", ds(0, 1))))["data"]["dsId"];
        await BiApp.Post(c, "/api/Manage/DSource", ("dsId", id.ToString()), ("dataSource", ds(id, 2)));
        Assert.Equal(2, TestDb.Scalar("esmasterdb", $"select dbmstype from esapp1.es_datasource where dsid = {id}"));
    }

    [Fact]
    public async Task ARelationWithoutFieldPairsGoesWhenItsNodeLeavesTheGroup()
    {
        var (c, orders) = await Orders();
        string t = orders.ToString();
        async Task<int> Node() => (int)(await BiApp.Post(c, "/api/PrePare/AddReNode", ("tableId", t), ("addTableId", t)))["data"]["renode"]["nodeId"];
        int l = await Node(), r = await Node();
        await BiApp.Post(c, "/api/PrePare/UpdateRelation", ("tableId", t), ("reId", "0"), ("reType", "1"), ("tableReFldList", "[]"), ("srcId", $"nodeId_{l}"), ("desId", $"nodeId_{r}"));
        Assert.Equal(1L, TestDb.Scalar("esmasterdb", $"select count(*) from esapp1.es_bitablerelation where lnodeid = {l}"));
        await BiApp.Post(c, "/api/PrePare/RemoveFromReGroup", ("tableId", t), ("groupId", "groupId_0"), ("srcNodeId", $"nodeId_{l}"), ("srcNodeMargin", ""));
        Assert.Equal(0L, TestDb.Scalar("esmasterdb", $"select count(*) from esapp1.es_bitablerelation where lnodeid = {l}"));
    }

    [Fact]
    public async Task AFolderAndAThemeAreMadeAndListed()
    {
        var c = await _app.LoggedIn();
        var f = await BiApp.Post(c, "/api/Manage/Folder", ("ClassName", "Sales reports"), ("PId", "0"));
        Assert.True(f["data"] != null && (int)f["data"]["classId"] > 0, f.ToString());
        var t = await BiApp.Post(c, "/api/Manage/SaveTheme", ("ThemeName", "Dark blue"), ("TopStyle", "background:#003"));
        Assert.True(t["status"] != null && (int)t["status"] == (int)ErrCode.Normal, t.ToString());
        Assert.Contains("Sales reports", await c.GetStringAsync("/Manage/Index?view=_Folder"));
        Assert.Contains("Dark blue", await c.GetStringAsync("/Manage/Index?view=_Style"));
    }

    [Fact]
    public async Task ABoardIsExportedToAnXlsWorkbook()
    {
        var (c, orders) = await Orders();
        var b = await BiApp.Post(c, "/api/Analysis/AutoCreateBoard", ("tableId", orders.ToString()), ("BoardName", "export"),
            ("selFld", $"[{{\"fld\":{FieldId(orders, "region")},\"fldname\":\"region\",\"fldtype\":1,\"sum\":0}}]"));
        var r = await c.PostAsync($"/api/Home/ExportBoard?objId={(int)b["data"]["objId"]}&type=xls", new StringContent(""));
        var book = new HSSFWorkbook(new MemoryStream(await r.Content.ReadAsByteArrayAsync()));
        Assert.True(book.NumberOfSheets >= 1);
        var cells = Enumerable.Range(0, book.NumberOfSheets).SelectMany(i => book.GetSheetAt(i).Cast<NPOI.SS.UserModel.IRow>())
            .SelectMany(row => row.Cells).Select(cell => cell.ToString()).ToList();
        Assert.Contains("south", cells);
    }
}
