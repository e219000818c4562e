using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ESCore;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using Xunit;

/// <summary>Lists of a template's cases through api/Form (issue 18): a query with a filter, and its Excel export.</summary>
public class WebFormTests : IClassFixture<WebApp>
{
    readonly WebApp _app;
    public WebFormTests(WebApp app) { _app = app; }

    static (string rtId, string pen, string ink, string filter, int rttId, int qtyId) _orders;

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
        TestDb.Scalar("es_web", $"insert into esapp1.ES_Acl (ObjId, RtId, UserId, R, C, U, D, Oper, Export) values ({tmp.ObjId}, '{tmp.RtId}', 1, 1, 1, 1, 1, 1, 1)");

        string tid = rtt.Id.ToString(), item = rtt.Fields[0].Id.ToString(), qty = rtt.Fields[1].Id.ToString();
        var set = await WebApp.Post(c, "/api/Form/SetCondFilter", ("rtId", tmp.RtId), ("isQry", "false"), ("filter", ""),
            ("data[0][tid]", tid), ("data[0][fid]", qty), ("data[0][op]", ">"), ("data[0][val]", "5"), ("data[0][val2]", ""),
            ("data[0][leftBracket]", ""), ("data[0][rightBracket]", ""), ("data[0][logic]", "and"),
            ("data[1][tid]", tid), ("data[1][fid]", item), ("data[1][op]", "="), ("data[1][val]", "Ink"), ("data[1][val2]", ""),
            ("data[1][leftBracket]", ""), ("data[1][rightBracket]", ""), ("data[1][logic]", "and"));
        Assert.True(0 == (int)set["ret"], set.ToString());
        _orders = (tmp.RtId, pen, ink, (string)set["data"]["filter"], rtt.Id, rtt.Fields[1].Id);
        return (c, _orders.rtId, _orders.ink, _orders.filter);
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
        string tk = (string)started["data"]["token"];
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
        var sheet = new XSSFWorkbook(await down.Content.ReadAsStreamAsync()).GetSheetAt(0);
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

    /// <summary>A case's records (GetDetail) are its own.</summary>
    [Fact]
    public async Task TheDetailOfACaseIsItsRecord()
    {
        var (c, rtId, ink, _) = await Orders();
        var detail = await WebApp.Post(c, "/api/Form/GetDetail", ("rtId", rtId), ("rcId", ink), ("wiId", ""));
        Assert.True(0 == (int)detail["ret"], detail.ToString());
        Assert.Equal(("Ink", 7), ((string)detail["data"]["data"][0]["item"], (int)detail["data"]["data"][0]["qty"]));
    }

    /// <summary>A workbook uploaded (File/Upload), read for the template's table (GetExcelData) and imported
    /// (SaveInitData from the workbook, dataSource 1) gives the table its rows, each a case of its own.</summary>
    [Fact]
    public async Task AWorkbookImportedGivesTheTemplateItsCases()
    {
        var (c, _, _, _) = await Orders();
        var st = _app.St;
        st.loginInfo.userName = "Admin";
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt, null, "Stock", // the key and the columns read, typed as by their data domains
            new ESRtField { Name = "Code", RealName = "Code", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)", IsPk = true },
            new ESRtField { Name = "Title", RealName = "Title", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50, InnerType = "nvarchar(50)" });
        var wb = new XSSFWorkbook();
        var sh = wb.CreateSheet("Stock");
        string[][] rows = { new[] { "Code", "Title" }, new[] { "A1", "Pen" }, new[] { "A2", "Ink" } };
        for (int r = 0; r < rows.Length; r++)
        {
            var row = sh.CreateRow(r);
            for (int k = 0; k < 2; k++) row.CreateCell(k).SetCellValue(rows[r][k]);
        }
        var ms = new System.IO.MemoryStream();
        wb.Write(ms);
        var form = new MultipartFormDataContent();
        form.Add(new ByteArrayContent(ms.ToArray()), "file", "stock.xlsx");
        form.Add(new StringContent("false"), "cache");
        var up = JObject.Parse(await (await c.PostAsync("/api/File/Upload", form)).Content.ReadAsStringAsync());
        Assert.True(0 == (int)up["ret"], up.ToString());
        string tid = rtt.Id.ToString();
        var read = await WebApp.Post(c, "/api/Form/GetExcelData", ("rtId", tmp.RtId), ("key", (string)up["data"]["key"]), ("tblId", tid), ("mainId", tid), ("fillerFld", ""));
        Assert.True(0 == (int)read["ret"], read.ToString());
        var saved = await WebApp.Post(c, "/api/Form/SaveInitData", ("rtId", tmp.RtId), ("dataSource", "1"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        Assert.Equal("Pen,Ink", (string)TestDb.Scalar("es_web", "select string_agg(s.title, ',' order by s.code) from esapp1.stock s join esapp1.ES_RepCase r on r.rcId = s.excelserverrcid and r.rtId = s.excelserverrtid"));
    }

    /// <summary>A case's log (GetRcLog) lists its new and its save, each with its time (DBHelper.LogAction names no OpTime).</summary>
    [Fact]
    public async Task TheLogOfACaseListsWhatWasDoneWithItsTime()
    {
        var (c, _, ink, _) = await Orders();
        var log = await WebApp.Post(c, "/api/Form/GetRcLog", ("rcId", ink));
        Assert.True(0 == (int)log["ret"], log.ToString());
        Assert.True(2 == log["data"]["data"].Count() && log["data"]["data"].All(r => r["optime"] != null), log.ToString());
    }
}
