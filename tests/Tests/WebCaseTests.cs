extern alias EsWeb;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using CLDBCommon;
using EsWeb::EsWeb.Models;
using EsWeb::EsWeb.Utility.ESWebCore;
using NPOI.XSSF.UserModel;
using Xunit;

/// <summary>
/// The export of an open case (issue 18: RepCase Export, ExportUtil): the case's records as rc xml
/// (WebBookRepo.makeRcXml) written into the template workbook (ESWebCln.ExcelOption). The case is the one
/// the session keeps once CaseOpen has passed the template permit (a book made from its SessionCaseBook).
/// </summary>
public class WebCaseTests
{
    /// <summary>A table by rows at A2:B3 (Qty number, Item text) grown to three records on the form: the
    /// exported workbook gets a row more and every record in its row.</summary>
    [Fact]
    public void TheExportWritesEveryRecordOfAGrownTableIntoTheTemplate()
    {
        string dir = Path.Combine(Path.GetTempPath(), "web-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string tmpFile = Path.Combine(dir, "orders.xlsx");
        using (var f = File.Create(tmpFile))
        {
            var wb = new XSSFWorkbook();
            wb.CreateSheet("Orders").CreateRow(0).CreateCell(0).SetCellValue("Qty");
            wb.Write(f);
        }
        var rows = new List<List<cell>>();
        foreach (var (qty, item) in new[] { ("", "Title"), ("3", "Pen"), ("5", "Ink"), ("7", "Pad") })
            rows.Add(new List<cell> { new cell { v = qty }, new cell { v = item } });
        var tab = new XlTable { TabId = 1, Style = CESEnum_TabStyle.byRow, SheetId = 1 };
        int col = 0;
        foreach (var (id, bt) in new[] { (11, CESEnum_BaseType.esBaseTypeNum), (12, CESEnum_BaseType.esBaseTypeString) })
        {
            var fld = new XlField { fldId = id, LocalName = "F" + id, BaseType = bt, sheetId = 1, Parent = tab };
            fld.Rng.SetRng(2, ++col, 4, col, 1);
            tab.AddFld(fld);
        }
        var tabs = new XlTables();
        tabs.Add(tab);
        var book = new WebBookRepo(AreaDb.St("web_export"), new SessionCaseBook
        {
            bookInfo = new CaseBookInfo { kk = "k1", RtId = "1" },
            xlBookData = new XlBookData { cells = new List<List<List<cell>>> { rows } },
            xlTables = tabs,
        });
        string tp = "<tp><WebContent><bk><sh i=\"1\" n=\"Orders\"/></bk><cs><cssh i=\"1\"/></cs><sts/></WebContent>"
            + "<ts><t i=\"1\" sh=\"1\" s=\"2\" r1=\"2\" c1=\"1\" r2=\"3\" c2=\"2\">"
            + "<f i=\"11\" sh=\"1\" bt=\"1\" hm=\"0\" r1=\"2\" c1=\"1\" r2=\"3\" c2=\"1\" isUrl=\"0\" merge=\"0\" mergeDependFld=\"0\"/>"
            + "<f i=\"12\" sh=\"1\" bt=\"2\" hm=\"0\" r1=\"2\" c1=\"2\" r2=\"3\" c2=\"2\" isUrl=\"0\" merge=\"0\" mergeDependFld=\"0\"/></t></ts></tp>";
        var doc = new XmlDocument();
        doc.LoadXml(tp);

        string rc = book.makeRcXml(doc.DocumentElement, true);
        var cln = new RenreLix.ESWebCln();
        cln.ExcelOption(tmpFile, dir, "case", tp, rc);
        Assert.True(cln.ErrNumber == 0, cln.ErrDesc);

        using var fs = File.OpenRead(Path.Combine(dir, "case.xlsx"));
        var sheet = new XSSFWorkbook(fs).GetSheetAt(0);
        Assert.Equal("Qty", sheet.GetRow(0).GetCell(0).StringCellValue);
        Assert.Equal(7, sheet.GetRow(3).GetCell(0).NumericCellValue);
        Assert.Equal("Ink", sheet.GetRow(2).GetCell(1).StringCellValue);
    }
}

/// <summary>Files of a session through api/File (issue 18): an upload kept in the session's work folder comes back
/// byte for byte as a download.</summary>
public class WebFileTests : IClassFixture<WebApp>
{
    readonly WebApp _app;
    public WebFileTests(WebApp app) { _app = app; }

    [Fact]
    public async System.Threading.Tasks.Task AFileUploadedIsDownloadedByteForByte()
    {
        var c = await _app.LoggedIn();
        var bytes = new byte[70000];
        new Random(18).NextBytes(bytes);
        var form = new System.Net.Http.MultipartFormDataContent();
        form.Add(new System.Net.Http.ByteArrayContent(bytes), "file", "data.bin");
        form.Add(new System.Net.Http.StringContent("false"), "cache");
        var up = Newtonsoft.Json.Linq.JObject.Parse(await (await c.PostAsync("/api/File/Upload", form)).Content.ReadAsStringAsync());
        Assert.True(0 == (int)up["ret"], up.ToString());
        string key = (string)up["data"]["key"];

        var down = await c.GetAsync("/api/File/Download?path=chart/es_web/" + Uri.EscapeDataString(key) + "&name=data.bin");
        Assert.True(down.IsSuccessStatusCode, down.StatusCode.ToString());
        Assert.Equal(bytes, await down.Content.ReadAsByteArrayAsync());
        Assert.Equal("data.bin", down.Content.Headers.ContentDisposition.FileName);
    }
}
