extern alias EsWeb;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using CLDBCommon;
using EsWeb::EsWeb.Models;
using EsWeb::EsWeb.Utility.ESWebCore;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using Xunit;

/// <summary>
/// The export of an open case (RepCase Export, ExportUtil): the case's records as rc xml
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

/// <summary>Files of a session through api/File: an upload kept in the session's work folder comes back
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

    /// <summary>A path that climbs out of the chart folder (to the program's settings beside it) is neither downloaded
    /// (File/Download) nor copied to the session (File/GetMultiFiles).</summary>
    [Fact]
    public async System.Threading.Tasks.Task AFileOutsideTheChartFolderIsNotServed()
    {
        var c = await _app.LoggedIn();
        var down = await c.GetAsync("/api/File/Download?path=chart/../appsettings.cfg");
        Assert.DoesNotContain("<AppSettings>", await down.Content.ReadAsStringAsync());
        var copied = await WebApp.Post(c, "/api/File/GetMultiFiles", ("src", "chart/../appsettings.cfg"));
        Assert.True(0 != (int)copied["ret"], copied.ToString());
    }
}

/// <summary>A case of a template through api/RepCase, from the book the session keeps once CaseNew has
/// passed the template permit (the new case of cESM.CaseNew, its layout and tables loaded into the session's local store
/// as MakeTpRoot_ loads them, the book under its kk): filled, calculated, verified, saved and read back.</summary>
public class WebCaseFillTests : IClassFixture<WebApp>
{
    readonly WebApp _app;
    public WebCaseFillTests(WebApp app) { _app = app; }

    /// <summary>A new case of "Lines" (Item A2, Qty B2, Total C2 = B2*2; with the workflow that flow saves, if any) in the session
    /// as CaseNew leaves it: the client, the book's kk and the case's id.</summary>
    internal static async System.Threading.Tasks.Task<(System.Net.Http.HttpClient c, string kk, string rcId)> NewCase(WebApp _app, string name = "Lines", Action<VeltaTra.cTmp> flow = null)
    {
        var st = _app.St;
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt, flow, name, new ESCore.ESRtField { Name = "Total", RealName = "Total", BaseType = CESEnum_BaseType.esBaseTypeNum });
        for (int i = 0; i < 3; i++)
            TestDb.Scalar("es_web", $"update esapp1.ES_Rtts set SheetId = 1 where RtId = '{tmp.RtId}'; update esapp1.ES_Rtfs set SheetId = 1, Rf = 2, Rt = 2, Cf = {i + 1}, Ct = {i + 1} where RtfId = {rtt.Fields[i].Id}");
        string css = "<WebContent ver=\"1.1\"><bk><sh i=\"1\" n=\"Lines\" rn=\"2\" cn=\"3\"><att><standard height=\"15\" width=\"80\"/></att></sh></bk><cs><cssh i=\"1\"/></cs><css/><sts/>"
            + "<fs><fm t=\"0\"><rcs><rc sh=\"1\" r1=\"2\" c1=\"3\"><pc sh=\"1\" r1=\"2\" c1=\"2\" r2=\"2\" c2=\"2\" i=\"1\"/></rc></rcs><txt>=B2*2</txt><txt1/><pas><pa i=\"1\">B2</pa></pas></fm></fs></WebContent>";
        var tmpRepo = new cTmpRepo();
        tmpRepo.Connect(st);
        Assert.True(tmpRepo.SaveCss(tmp.RtId, css), tmpRepo.ErrDescription);
        var props = new CLBOER.ESSheetPropRepo(); // the sheet's print settings as the designer saves them, and as CaseOpen reads them into the book
        props.Connect(st);
        props.Init(tmp.RtId);
        Assert.True(props.Save("<RTSheetProp><RT><Sheet sh=\"1\"><Prop PropType=\"0\" PropName=\"Zoom\" PropValue1=\"100\"/><Prop PropType=\"0\" PropName=\"Margin\" PropValue1=\"10|10|10|10\"/>"
            + "<Prop PropType=\"0\" PropName=\"PaperWidth\" PropValue1=\"2100\"/><Prop PropType=\"0\" PropName=\"PaperHeight\" PropValue1=\"2970\"/></Sheet></RT></RTSheetProp>"), props.ErrDescription);
        props.Load(false);
        TestDb.Scalar("es_web", $"insert into esapp1.ES_Acl (ObjId, RtId, AuthBy, UserId, R, C, U, W) values ({tmp.ObjId}, '{tmp.RtId}', 1, 1, 1, 1, 1, 1)");
        var c = await _app.LoggedIn();

        var (kk, rcId, _, book) = WebCaseMoreTests.New(ref st, tmp, css, rtt.Fields.Count);
        book.bookInfo.PrintProp = props.Prop();
        return (c, kk, rcId);
    }

    /// <summary>A sheet that prints one field over the form and leaves another out reads both field lists back.</summary>
    [Fact]
    public void ASheetsOverprintAndNotPrintFieldsAreReadBack()
    {
        var st = _app.St;
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        var tmp = CaseEngineTests.NewTmp(st, out ESRtTable rtt, null, "Marks",
            new ESCore.ESRtField { Name = "Stamp", RealName = "Stamp", BaseType = CESEnum_BaseType.esBaseTypeString, L = 9, SheetId = 1 },
            new ESCore.ESRtField { Name = "Note", RealName = "Note", BaseType = CESEnum_BaseType.esBaseTypeString, L = 9, SheetId = 1 });
        string stamp = rtt.Fields[2].Id.ToString(), note = rtt.Fields[3].Id.ToString();
        var props = new CLBOER.ESSheetPropRepo();
        props.Connect(st);
        props.Init(tmp.RtId);
        Assert.True(props.Save($"<RTSheetProp><RT><Sheet sh=\"1\"><Prop PropType=\"0\" PropName=\"Overprint\" PropValue1=\"1\" PropValue2=\"{stamp}\"/>"
            + $"<Prop PropType=\"0\" PropName=\"NotPrint_rngType\" PropValue1=\"0\" PropValue2=\"{note}\"/></Sheet></RT></RTSheetProp>"), props.ErrDescription);
        Assert.True(props.Load(), props.ErrDescription);
        Assert.Equal((stamp, note), (props.Map()["1/Overprint"].PropValue2, props.Map()["1/NotPrint_rngType"].PropValue2));
    }

    /// <summary>Item (A2), read by no formula, gives no cells; Qty (B2) filled, Total (C2 = B2*2) worked out by the form's formula, and the case saved with both.</summary>
    [Fact]
    public async System.Threading.Tasks.Task ACaseFilledAndCalculatedIsSavedAndReadBack()
    {
        var (c, kk, rcId) = await NewCase(_app);
        var none = await WebApp.Post(c, "/api/RepCase/RequestCal", ("kk", kk), ("useBy", "first"), ("t", "0"), ("r", "1"), ("c", "0"), ("auto", "1"), ("data", "[{\"t\":0,\"r\":1,\"c\":0,\"v\":\"Pen\"}]"));
        Assert.True(0 == (int)none["ret"] && !none["data"]["cells"].Any(), none.ToString()); // no formula reads A2: no cells
        var cal = await WebApp.Post(c, "/api/RepCase/RequestCal", ("kk", kk), ("useBy", "first"), ("t", "0"), ("r", "1"), ("c", "1"), ("auto", "1"),
            ("data", "[{\"t\":0,\"r\":1,\"c\":0,\"v\":\"Pen\"},{\"t\":0,\"r\":1,\"c\":1,\"v\":\"3\"}]"));
        Assert.True(0 == (int)cal["ret"], cal.ToString());
        Assert.True("6" == (string)cal["data"]["cells"][0]["v"], cal.ToString());
        var verified = await WebApp.Post(c, "/api/RepCase/Verify", ("kk", kk));
        Assert.True(0 == (int)verified["ret"], verified.ToString());
        var saved = await WebApp.Post(c, "/api/RepCase/CaseSave", ("kk", kk), ("submit", "btnSave"), ("sNextWfts", ""), ("hidMbHasNextTask", "0"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        Assert.Equal("Pen 3 6", TestDb.Scalar("es_web", $"select item || ' ' || qty::float || ' ' || total::float from esapp1.lines where ExcelServerRcId = '{rcId}'"));
    }

    /// <summary>A case of a template with a flow, filled (RepCase/Verify) and saved with its values, tells the application server
    /// of its changed work items, its own among them (cSendMessage, as a submit does); that server's stand-in refuses, so the
    /// save answers with the send's error (39300, a missing resource string).</summary>
    [Fact]
    public async System.Threading.Tasks.Task ASavedCaseTellsTheApplicationServerOfItsWorkItem()
    {
        var (c, kk, rcId) = await NewCase(_app, "Flowed", t =>
        {
            var wf = new cWorkflow { RtId = t.RtId, PName = "Flowed flow" };
            wf.AddTask(new cWfTask { TName = "Fill", ShapeName = "t1", TType = CESEnum_wfTaskType.startTask });
            var wfRepo = new cWorkflowRepo();
            wfRepo.Connect(_app.St);
            Assert.True(wfRepo.Save(ref wf), wfRepo.ErrDescription);
        });
        var verified = await WebApp.Post(c, "/api/RepCase/Verify", ("kk", kk), ("data", "[{\"t\":0,\"r\":1,\"c\":0,\"v\":\"Pen\"},{\"t\":0,\"r\":1,\"c\":1,\"v\":\"3\"}]"));
        Assert.True(0 == (int)verified["ret"], verified.ToString());
        var saved = await WebApp.Post(c, "/api/RepCase/CaseSave", ("kk", kk), ("submit", "btnSave"), ("sNextWfts", ""), ("hidMbHasNextTask", "0"));
        Assert.True(-1 == (int)saved["ret"] && ((string)saved["msg"]).Contains("39300"), saved.ToString());
        Assert.Equal("Pen 3", TestDb.Scalar("es_web", $"select item || ' ' || qty::float from esapp1.flowed where ExcelServerRcId = '{rcId}'"));
    }

    /// <summary>A case printed to pictures (api/RepPrint/RepPrint, option "print", over the printing of part 018): one PNG
    /// page, with ink where the filled row is drawn and none far below it.</summary>
    [Fact]
    public async System.Threading.Tasks.Task ACasePrintedGivesItsPageAsAPicture()
    {
        var (c, kk, _) = await NewCase(_app, "Slips");
        var printed = await WebApp.Post(c, "/api/RepPrint/RepPrint", ("kk", kk), ("option", "print"),
            ("data", "[{\"t\":0,\"r\":1,\"c\":0,\"v\":\"Pen\"},{\"t\":0,\"r\":1,\"c\":1,\"v\":\"3\"}]"));
        Assert.True(0 == (int)printed["ret"], printed.ToString());
        var page = Assert.Single(printed["data"]);
        using var png = new System.Drawing.Bitmap(new MemoryStream(Convert.FromBase64String((string)page["src"])));
        int Dark(int y1, int y2) => Enumerable.Range(0, png.Width / 2).Sum(x => Enumerable.Range(y1, y2 - y1).Count(y => png.GetPixel(x, y).GetBrightness() < 0.5f));
        Assert.True(Dark(0, png.Height / 8) > 0, $"{png.Width}x{png.Height}");
        Assert.Equal(0, Dark(png.Height / 2, png.Height));
    }

    /// <summary>The book the session keeps once CaseNew (isNew) or CaseOpen has passed the template permit: the layout and
    /// tables loaded into the session's local store as MakeTpRoot_ loads them, the book under its kk.</summary>
    internal static SessionCaseBook Keep(CESTypeConnState st, string rtId, string css, string kk, string rcId, string file, bool isNew, IDBAccessor local, int flds, params string[] vals)
    {
        var tabRepo = new ESDCore.ESRtTableRepo();
        tabRepo.ConnectLocal(st.webLocalDBKey, "");
        var doc = new XmlDocument();
        doc.LoadXml("<tp>" + css + tabRepo.GenerateXML(tabRepo.GetAll_Local(rtId, local), true, 0, "", rtId, "") + "</tp>");
        var tp = doc.DocumentElement;
        bool changed = false;
        new WebContentHelper(local).LoadWebContent2DB(ref tp, kk, ref changed);
        var rows = new List<List<cell>>(); // each of the first flds fields in the cells of its range, vals in its first
        var tabs = doc.SelectNodes("//ts/t/f");
        for (int i = 0; i < flds; i++)
        {
            var f = (XmlElement)tabs[i];
            int r1 = int.Parse(f.GetAttribute("r1"));
            for (int r = r1; r <= int.Parse(f.GetAttribute("r2")); r++)
            {
                while (rows.Count < r) rows.Add(Enumerable.Range(0, flds).Select(_ => new cell()).ToList());
                rows[r - 1][int.Parse(f.GetAttribute("c1")) - 1] = new cell { fid = f.GetAttribute("i"), s = "0", v = r == r1 && i < vals.Length ? vals[i] : null };
            }
        }
        var book = new SessionCaseBook
        {
            bookInfo = new CaseBookInfo { kk = kk, RtId = rtId, RcId = rcId, XlsFilePath = file, Visible = true, IsNew = isNew, TpXml = tp.OuterXml, TpXml_old = tp.OuterXml, RulesAll = new List<CaseBookRule>() },
            xlBookData = new XlBookData { kk = kk, cells = new List<List<List<cell>>> { rows } },
        };
        var online = EsWeb::EsWeb.Utility.CacheHelper.WebCache.Get<Dictionary<string, string>>("_online_");
        string sesKey = System.Linq.Enumerable.Last(online, o => o.Value == st.loginInfo.sesId).Key;
        var ses = (Dictionary<string, object>)Microsoft.Extensions.Caching.Memory.CacheExtensions.Get(EsWeb::EsWeb.Utility.CacheHelper.WebCache.InnerMemoryCache, sesKey);
        ses["ESRepcases"] = new Dictionary<string, SessionCaseBook> { [kk] = book };
        return book;
    }
}

/// <summary>Saved cases of a template through the web routes: deleted, reopened, filled offline; images.</summary>
public class WebCaseMoreTests : IClassFixture<WebApp>
{
    readonly WebApp _app;
    public WebCaseMoreTests(WebApp app) { _app = app; }

    /// <summary>A saved case, its form closed, deleted from its list (Form/Delete): its row is gone.</summary>
    [Fact]
    public async System.Threading.Tasks.Task ACaseDeletedFromTheListIsGone()
    {
        var st = _app.St;
        var tmp = Tmp("Dels", out ESRtTable rtt, out _);
        string rcId = CaseEngineTests.SaveCase(st, tmp, rtt, "web_del", "Pen", 3);
        Assert.Equal("1", "" + TestDb.Scalar("es_web", $"select count(*) from esapp1.dels where ExcelServerRcId = '{rcId}'"));
        var c = await _app.LoggedIn();
        var esm = new cESM();
        esm.Connect(st);
        Assert.True(esm.CheckIn(rcId, ""), esm.ErrDescription); // the form closed after its save
        var del = await WebApp.Post(c, "/api/Form/Delete", ("rcIds", rcId), ("rtId", tmp.RtId));
        Assert.True(0 == (int)del["ret"], del.ToString());
        Assert.Equal("0", "" + TestDb.Scalar("es_web", $"select count(*) from esapp1.dels where ExcelServerRcId = '{rcId}'"));
    }

    /// <summary>An image uploaded (File/UploadImg) comes back byte for byte from the path it answers.</summary>
    [Fact]
    public async System.Threading.Tasks.Task AnImageUploadedComesBack()
    {
        var c = await _app.LoggedIn();
        var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4, 5 };
        var form = new System.Net.Http.MultipartFormDataContent();
        form.Add(new System.Net.Http.ByteArrayContent(bytes), "file", "dot.PNG");
        var up = Newtonsoft.Json.Linq.JObject.Parse(await (await c.PostAsync("/api/File/UploadImg", form)).Content.ReadAsStringAsync());
        Assert.True(0 == (int)up["ret"], up.ToString());
        var back = await c.GetAsync("/" + (string)up["data"]["path"]);
        Assert.True(back.IsSuccessStatusCode, back.StatusCode.ToString() + up);
        Assert.Equal(bytes, await back.Content.ReadAsByteArrayAsync());
    }

    /// <summary>A template name (a table Item/Qty at A2:B2, its layout and the user's rights) as the designer leaves it.</summary>
    internal VeltaTra.cTmp Tmp(string name, out ESRtTable rtt, out string css, params ESCore.ESRtField[] more)
    {
        var st = _app.St;
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        var tmp = CaseEngineTests.NewTmp(st, out rtt, null, name, more);
        for (int i = 0; i < rtt.Fields.Count; i++)
            TestDb.Scalar("es_web", $"update esapp1.ES_Rtts set SheetId = 1 where RtId = '{tmp.RtId}'; update esapp1.ES_Rtfs set SheetId = 1, Rf = 2, Rt = 2, Cf = {i + 1}, Ct = {i + 1} where RtfId = {rtt.Fields[i].Id}");
        css = $"<WebContent ver=\"1.1\"><bk><sh i=\"1\" n=\"{name}\" rn=\"2\" cn=\"{rtt.Fields.Count}\"><att><standard height=\"15\" width=\"80\"/></att></sh></bk><cs><cssh i=\"1\"/></cs><css/><sts/></WebContent>";
        var tmpRepo = new cTmpRepo();
        tmpRepo.Connect(st);
        Assert.True(tmpRepo.SaveCss(tmp.RtId, css), tmpRepo.ErrDescription);
        TestDb.Scalar("es_web", $"insert into esapp1.ES_Acl (ObjId, RtId, AuthBy, UserId, R, C, U, W) values ({tmp.ObjId}, '{tmp.RtId}', 1, 1, 1, 1, 1, 1)");
        return tmp;
    }

    /// <summary>A table by rows (Goods, Crates, Weight) of three rows at A4:C6 added to tmp, as the designer leaves it.</summary>
    internal ESRtTable Rows(VeltaTra.cTmp tmp)
    {
        var det = new ESRtTable { RtId = tmp.RtId, Name = tmp.RtName + "Rows", Style = CESEnum_TabStyle.byRow };
        det.Fields.Add(new ESCore.ESRtField { Name = "Goods", RealName = "Goods", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50 });
        det.Fields.Add(new ESCore.ESRtField { Name = "Crates", RealName = "Crates", BaseType = CESEnum_BaseType.esBaseTypeNum });
        det.Fields.Add(new ESCore.ESRtField { Name = "Weight", RealName = "Weight", BaseType = CESEnum_BaseType.esBaseTypeNum });
        var repo = new ESDCore.ESRtTableRepo();
        repo.Connect(_app.St);
        Assert.True(repo.Add(ref det, true), repo.ErrDescription);
        for (int i = 0; i < det.Fields.Count; i++)
            TestDb.Scalar("es_web", $"update esapp1.ES_Rtts set SheetId = 1 where RttId = {det.Id}; update esapp1.ES_Rtfs set SheetId = 1, Rf = 4, Rt = 6, Cf = {i + 1}, Ct = {i + 1} where RtfId = {det.Fields[i].Id}");
        return det;
    }

    /// <summary>The records of a case's table by rows as its detail lists them (Form/GetDetail): goods|crates|weight, comma-joined.</summary>
    internal static async System.Threading.Tasks.Task<string> Detail(System.Net.Http.HttpClient c, VeltaTra.cTmp tmp, string rcId, ESRtTable det)
    {
        var detail = await WebApp.Post(c, "/api/Form/GetDetail", ("rtId", tmp.RtId), ("rcId", rcId), ("wiId", ""), ("tabId", det.Id.ToString()));
        Assert.True(0 == (int)detail["ret"], detail.ToString());
        return string.Join(",", detail["data"]["data"].Select(r => $"{r["goods"]}|{r["crates"]}|{r["weight"]}"));
    }

    /// <summary>A new case of tmp as CaseNew leaves it in the session's local store once the template permit has passed,
    /// its book kept: its kk, its id and the store.</summary>
    internal static (string kk, string rcId, IDBAccessor local, SessionCaseBook book) New(ref CESTypeConnState st, VeltaTra.cTmp tmp, string css, int flds)
    {
        st.webLocalDBKey = st.loginInfo.sesId + " " + st.db; // the session's local store, as the login leaves it
        var local = localDB.NewDB(st);
        var esm = new cESM();
        esm.Connect(st, "", st.webLocalDBKey);
        string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", locks = "", hides = "", vals = "";
        int wftId = 0;
        bool logout = false;
        Assert.True(esm.CaseNew(tmp.RtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref locks, ref hides, ref vals, ref logout), esm.ErrDescription);
        var book = WebCaseFillTests.Keep(st, tmp.RtId, css, kk, rcId, file, true, local, flds);
        book.bookInfo.WiId = wiId; // the new case's work item and task, as CaseNew keeps them
        book.bookInfo.wftId = wftId;
        return (kk, rcId, local, book);
    }

    /// <summary>A saved case of tmp, its form closed, opened as RepCase/CaseOpen opens it behind the template permit (cESM.MarkOpen and
    /// CaseOpen in the session's local store), its book kept with vals as the open shows them: its kk.</summary>
    internal static string Opened(ref CESTypeConnState st, VeltaTra.cTmp tmp, string css, string rcId, int flds, params string[] vals)
    {
        st.webLocalDBKey = st.loginInfo.sesId + " " + st.db; // the session's local store, as the login leaves it
        var local = localDB.NewDB(st);
        var esm = new cESM();
        esm.Connect(st, "", st.webLocalDBKey);
        bool readOnly = false;
        Assert.True(esm.MarkOpen(rcId, "", false, ref readOnly), esm.ErrDescription);
        var opened = new cOpenResult();
        Assert.True(esm.CaseOpen(ref opened, rcId, false), esm.ErrDescription);
        WebCaseFillTests.Keep(st, tmp.RtId, css, opened.kk, rcId, opened.fileName, false, local, flds, vals);
        return opened.kk;
    }

    /// <summary>RepCase/CaseOpen stops at the template permit; behind it (the case of cESM.CaseOpen in the session's
    /// local store, its book kept) the quantity changed and saved again updates the case's row.</summary>
    [Fact]
    public async System.Threading.Tasks.Task AReopenedCaseChangedAndSavedUpdatesItsRow()
    {
        var st = _app.St;
        var tmp = Tmp("Again", out ESRtTable rtt, out string css);
        string rcId = CaseEngineTests.SaveCase(st, tmp, rtt, "web_again", "Pen", 3);
        var esm = new cESM();
        esm.Connect(st);
        Assert.True(esm.CheckIn(rcId, ""), esm.ErrDescription);
        var c = await _app.LoggedIn();
        var refused = await WebApp.Post(c, "/api/RepCase/CaseOpen", ("rcId", rcId));
        Assert.True(0 != (int)refused["ret"], refused.ToString());

        string kk = Opened(ref st, tmp, css, rcId, 2, "Pen", "3");
        var verified = await WebApp.Post(c, "/api/RepCase/Verify", ("kk", kk), ("data", "[{\"t\":0,\"r\":1,\"c\":1,\"v\":\"5\"}]"));
        Assert.True(0 == (int)verified["ret"], verified.ToString());
        var saved = await WebApp.Post(c, "/api/RepCase/CaseSave", ("kk", kk), ("submit", "btnSave"), ("sNextWfts", ""), ("hidMbHasNextTask", "0"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        Assert.Equal("Pen 5", TestDb.Scalar("es_web", "select string_agg(item || ' ' || qty::float, ',') from esapp1.again"));
    }

    /// <summary>A new case verified (RepCase/Verify) with its required fields empty is refused naming each: Note by its prompt
    /// as the designer gives it (FldPrompt), Size, with none, by its name and cell under its sheet's line (R84034; the texts
    /// of missing resources as the Core's reader gives them).</summary>
    [Fact]
    public async System.Threading.Tasks.Task EmptyRequiredFieldsAreNamedInTheRefusal()
    {
        var st = _app.St;
        var tmp = Tmp("Needs", out _, out string css, new ESCore.ESRtField { Name = "Note", RealName = "Note", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50, NotNull = true, Prompt = "Write a note" },
            new ESCore.ESRtField { Name = "Size", RealName = "Size", BaseType = CESEnum_BaseType.esBaseTypeNum, NotNull = true });
        var c = await _app.LoggedIn();
        var (kk, _, _, _) = New(ref st, tmp, css, 4);
        var refused = await WebApp.Post(c, "/api/RepCase/Verify", ("kk", kk), ("data", "[{\"t\":0,\"r\":1,\"c\":0,\"v\":\"Pen\"}]"));
        Assert.True(-1 == (int)refused["ret"], refused.ToString());
        Assert.Equal("Write a note||  Undefined Resource R84034|      Size[D2] Undefined Resource R84035|",
            System.Net.WebUtility.HtmlDecode((string)refused["msg"]).Replace("<br>", "|").Replace('\u00a0', ' '));
    }

    /// <summary>A case imported with the template's init data (Form/SaveInitData) is free to open: RepCase/CaseOpen takes it
    /// for the user and reads it, and stops only at the template permit, as for a case saved on the form.</summary>
    [Fact]
    public async System.Threading.Tasks.Task AnImportedCaseOpens()
    {
        var tmp = Tmp("Imports", out ESRtTable rtt, out _, // the key and the column read, typed as by their data domains
            new ESCore.ESRtField { Name = "Code", RealName = "Code", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)", IsPk = true },
            new ESCore.ESRtField { Name = "Title", RealName = "Title", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50, InnerType = "nvarchar(50)" });
        var c = await _app.LoggedIn();
        await WebFormTests.Import(c, tmp.RtId, rtt, "Imports", new[] { new[] { "Code", "Title" }, new[] { "A1", "Pen" } });
        string rcId = (string)TestDb.Scalar("es_web", "select ExcelServerRcId from esapp1.imports");
        var opened = await WebApp.Post(c, "/api/RepCase/CaseOpen", ("rcId", rcId));
        Assert.True(-1 == (int)opened["ret"] && "Undefined Resource R84217" == (string)opened["msg"], opened.ToString()); // its layout refused at the permit, not 53108 (opened by someone else)
    }

    /// <summary>A new case of tmp, the cells given (row, column, value of its sheet) filled on the form (RepCase/Verify) and
    /// saved (CaseSave): its id.</summary>
    async System.Threading.Tasks.Task<string> Saved(System.Net.Http.HttpClient c, VeltaTra.cTmp tmp, string css, int flds, params (int r, int c, string v)[] cells)
    {
        var st = _app.St;
        var (kk, rcId, _, _) = New(ref st, tmp, css, flds);
        var verified = await WebApp.Post(c, "/api/RepCase/Verify", ("kk", kk), ("data", "[" + string.Join(",", cells.Select(x => $"{{\"t\":0,\"r\":{x.r},\"c\":{x.c},\"v\":\"{x.v}\"}}")) + "]"));
        Assert.True(0 == (int)verified["ret"], verified.ToString());
        var saved = await WebApp.Post(c, "/api/RepCase/CaseSave", ("kk", kk), ("submit", "btnSave"), ("sNextWfts", ""), ("hidMbHasNextTask", "0"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        return rcId;
    }

    /// <summary>Automatic numbers of new cases: "InvoiceNo" (INV and 5 digits, api/Component/SaveStdAutoId) bound to a field of
    /// a template (TmpDesign/SaveStd) gives each new case (CaseNew behind the template permit) the next number in that field,
    /// which the form shows (the book's cell, as MakeArrv fills a new case's changed fields) and the save keeps (CaseSave):
    /// INV00001, INV00002, its counter in ES_IdRec and each number in ES_IdUsed; "LotNo" (LOT- and 4 digits) bound to a
    /// field of a second template gives its first case LOT-0001; it is renewed yearly, and LOT-0001 and LOT-0003 of cases deleted
    /// (Form/Delete, each form closed after its save) are its free numbers (Component/GetStdAutoId) and given again, the least first.</summary>
    [Fact]
    public async System.Threading.Tasks.Task NewCasesGetTheNextAutomaticNumberInTheirField()
    {
        var c = await _app.LoggedIn();
        async System.Threading.Tasks.Task<(VeltaTra.cTmp, ESRtTable, string, string)> Numbered(string name, string std, string fix, int len, CESEnum_IdReuse reuse)
        {
            var saved = await WebApp.Post(c, "/api/Component/SaveStdAutoId", ("id", "0"), ("name", std), ("parent", "0"), ("pattern", ""), ("reuse", ((int)reuse).ToString()), ("otherCanUpd", "true"),
                ("parts[0].PartType", "1"), ("parts[0].FixText", fix), ("parts[1].PartType", "4"), ("parts[1].NumLen", len.ToString()));
            Assert.True(0 == (int)saved["ret"], saved.ToString());
            string stdId = (string)(await WebApp.Post(c, "/api/Component/GetStdAll", ("type", ((int)CESEnum_StdType.StdAutoId).ToString()), ("parent", "0")))["data"].Single(s => (string)s["name"] == std)["id"];
            var tmp = Tmp(name, out ESRtTable rtt, out string css, new ESCore.ESRtField { Name = "Ref", RealName = "Ref", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20 });
            var bound = await WebApp.Post(c, "/api/TmpDesign/SaveStd", ("no", "-1"), ("RttId", rtt.Id.ToString()), ("RtfId", rtt.Fields[2].Id.ToString()),
                ("postJson", "{\"StdId\":" + stdId + ",\"StdType\":" + (int)CESEnum_StdType.StdAutoId + "}"));
            Assert.True(0 == (int)bound["ret"], bound.ToString());
            return (tmp, rtt, css, stdId);
        }
        async System.Threading.Tasks.Task<string> SavedRef(VeltaTra.cTmp tmp, ESRtTable rtt, string css, string item)
        {
            var st = _app.St;
            var (kk, rcId, local, book) = New(ref st, tmp, css, 3);
            book.xlBookData.cells[0][1][2].v = local.ExecQuery($"select F{rtt.Fields[2].Id} from T{rtt.Id} where kk = '{kk}'").get_fieldsText(0);
            var verified = await WebApp.Post(c, "/api/RepCase/Verify", ("kk", kk), ("data", $"[{{\"t\":0,\"r\":1,\"c\":0,\"v\":\"{item}\"}}]"));
            Assert.True(0 == (int)verified["ret"], verified.ToString());
            var saved = await WebApp.Post(c, "/api/RepCase/CaseSave", ("kk", kk), ("submit", "btnSave"), ("sNextWfts", ""), ("hidMbHasNextTask", "0"));
            Assert.True(0 == (int)saved["ret"], saved.ToString());
            Assert.True(0 == (int)(await WebApp.Post(c, "/api/RepCase/CheckInAtLeave", ("kk", kk)))["ret"]); // the form closed
            return "" + TestDb.Scalar("es_web", $"select ref from esapp1.{tmp.RtName.ToLower()} where ExcelServerRcId = '{rcId}'");
        }
        var (inv, invRtt, invCss, invStd) = await Numbered("Invoices", "InvoiceNo", "INV", 5, CESEnum_IdReuse.none);
        Assert.Equal("INV00001", await SavedRef(inv, invRtt, invCss, "Pen"));
        Assert.Equal("INV00002", await SavedRef(inv, invRtt, invCss, "Ink"));
        Assert.Equal("INV 2", TestDb.Scalar("es_web", $"select Prefix || ' ' || MaxNum from esapp1.ES_IdRec where StdId = {invStd}"));
        Assert.Equal("INV00001,INV00002", TestDb.Scalar("es_web", $"select string_agg(TheId, ',' order by TheId) from esapp1.ES_IdUsed where StdId = {invStd}"));
        var (lots, lotRtt, lotCss, lotStd) = await Numbered("Lots", "LotNo", "LOT-", 4, CESEnum_IdReuse.yearly);
        Assert.Equal("LOT-0001", await SavedRef(lots, lotRtt, lotCss, "Tea"));
        Assert.Equal("LOT-0002 LOT-0003", await SavedRef(lots, lotRtt, lotCss, "Rice") + " " + await SavedRef(lots, lotRtt, lotCss, "Salt"));
        var deleted = await WebApp.Post(c, "/api/Form/Delete", ("rtId", lots.RtId), ("rcIds[0]", (string)TestDb.Scalar("es_web", "select ExcelServerRcId from esapp1.lots where ref = 'LOT-0001'")),
            ("rcIds[1]", (string)TestDb.Scalar("es_web", "select ExcelServerRcId from esapp1.lots where ref = 'LOT-0003'")));
        Assert.True(0 == (int)deleted["ret"], deleted.ToString());
        var free = await WebApp.Post(c, "/api/Component/GetStdAutoId", ("id", lotStd));
        Assert.Equal("LOT-0001,LOT-0003", string.Join(",", free["data"]["freeIds"].Select(f => (string)f["id"]).OrderBy(f => f)));
        Assert.Equal("LOT-0001", await SavedRef(lots, lotRtt, lotCss, "Oil"));
    }

    /// <summary>An automatic number "ShelfNo" (SH-, a part taken from a field, -, 3 digits) bound to ShelfRef with its part from
    /// Aisle (TmpDesign/SaveStd with its BindList) is read back (GetAutoIdPart); new cases (each numbered SH-?-, the aisle
    /// empty) saved with aisle A, B, A typed (RepCase/RequestCal, its auto id flag) count on the aisle's own counter: SH-A-001, SH-B-001, SH-A-002.</summary>
    [Fact]
    public async System.Threading.Tasks.Task AnAutomaticNumbersPartTakenFromAFieldCountsPerValue()
    {
        var c = await _app.LoggedIn();
        var saved = await WebApp.Post(c, "/api/Component/SaveStdAutoId", ("id", "0"), ("name", "ShelfNo"), ("parent", "0"), ("pattern", ""), ("reuse", "0"), ("otherCanUpd", "true"),
            ("parts[0].PartType", "1"), ("parts[0].FixText", "SH-"), ("parts[1].PartType", "5"), ("parts[2].PartType", "1"), ("parts[2].FixText", "-"), ("parts[3].PartType", "4"), ("parts[3].NumLen", "3"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        string stdId = (string)(await WebApp.Post(c, "/api/Component/GetStdAll", ("type", ((int)CESEnum_StdType.StdAutoId).ToString()), ("parent", "0")))["data"].Single(s => (string)s["name"] == "ShelfNo")["id"];
        var tmp = Tmp("Shelves", out ESRtTable rtt, out string css, new ESCore.ESRtField { Name = "Aisle", RealName = "Aisle", BaseType = CESEnum_BaseType.esBaseTypeString, L = 5 },
            new ESCore.ESRtField { Name = "ShelfRef", RealName = "ShelfRef", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20 });
        var bound = await WebApp.Post(c, "/api/TmpDesign/SaveStd", ("no", "-1"), ("RttId", rtt.Id.ToString()), ("RtfId", rtt.Fields[3].Id.ToString()), ("postJson", "{\"StdId\":" + stdId +
            ",\"StdType\":" + (int)CESEnum_StdType.StdAutoId + $",\"BindList\":[{{\"PartId\":2,\"Type\":5,\"BindRtfId\":{rtt.Fields[2].Id},\"BindRttId\":{rtt.Id}}}]}}"));
        Assert.True(0 == (int)bound["ret"], bound.ToString());
        var part = Assert.Single((await WebApp.Post(c, "/api/TmpDesign/GetAutoIdPart", ("StdId", stdId)))["data"]);
        Assert.Equal((2, rtt.Fields[2].Id), ((int)part["partId"], (int)part["bindRtfId"]));
        var refs = new List<string>();
        foreach (var aisle in new[] { "A", "B", "A" })
        {
            var st = _app.St;
            var (kk, rcId, local, book) = New(ref st, tmp, css, 4);
            book.xlBookData.cells[0][1][3].v = local.ExecQuery($"select F{rtt.Fields[3].Id} from T{rtt.Id} where kk = '{kk}'").get_fieldsText(0); // as the form shows it
            book.xlBookData.sheets = new List<sheet> { new sheet() }; // its sheet, where the form shows what changed
            var typed = await WebApp.Post(c, "/api/RepCase/RequestCal", ("kk", kk), ("useBy", "first"), ("t", "0"), ("r", "1"), ("c", "2"), ("auto", "32"), // the aisle typed: its number made again
                ("data", $"[{{\"t\":0,\"r\":1,\"c\":0,\"v\":\"Pen\"}},{{\"t\":0,\"r\":1,\"c\":2,\"v\":\"{aisle}\"}}]"));
            Assert.True(0 == (int)typed["ret"], typed.ToString());
            var verified = await WebApp.Post(c, "/api/RepCase/Verify", ("kk", kk));
            Assert.True(0 == (int)verified["ret"], verified.ToString());
            var done = await WebApp.Post(c, "/api/RepCase/CaseSave", ("kk", kk), ("submit", "btnSave"), ("sNextWfts", ""), ("hidMbHasNextTask", "0"));
            Assert.True(0 == (int)done["ret"], done.ToString());
            refs.Add("" + TestDb.Scalar("es_web", $"select shelfref from esapp1.shelves where ExcelServerRcId = '{rcId}'"));
        }
        Assert.Equal(new[] { "SH-A-001", "SH-B-001", "SH-A-002" }, refs);
        Assert.Equal("SH-?- 3,SH-A- 2,SH-B- 1", TestDb.Scalar("es_web", $"select string_agg(Prefix || ' ' || MaxNum, ',' order by Prefix) from esapp1.ES_IdRec where StdId = {stdId}")); // one number a new case
        // A case of a flow saved at its first step with no aisle, its number bound to be made again when the aisle changes (AutoIdGen 2),
        // the aisle set in a batch at the next step (Wi/DoWis): SH-C-001 (cESM.NeedRefreshNewAutoId).
        var fst = _app.St;
        fst.loginInfo.userName = "Admin";
        string rcId2 = CaseEngineTests.SaveFirstStep(fst, out cWfTask check, out _, name: "Racks", flds: new[] {
            new ESCore.ESRtField { Name = "Aisle", RealName = "Aisle", BaseType = CESEnum_BaseType.esBaseTypeString, L = 5 },
            new ESCore.ESRtField { Name = "RackRef", RealName = "RackRef", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20 } });
        string Of(string sql) => "" + TestDb.Scalar("es_web", sql.Replace("@rt", $"'{check.RtId}'"));
        string aisle2 = Of("select RtfId from esapp1.ES_v_Rtfs where RtId = @rt and FldName = 'Aisle'"), rtt2 = Of("select RttId from esapp1.ES_Rtts where RtId = @rt");
        var bound2 = await WebApp.Post(c, "/api/TmpDesign/SaveStd", ("no", "-1"), ("RttId", rtt2), ("RtfId", Of("select RtfId from esapp1.ES_v_Rtfs where RtId = @rt and FldName = 'RackRef'")),
            ("postJson", "{\"StdId\":" + stdId + ",\"StdType\":" + (int)CESEnum_StdType.StdAutoId + $",\"AutoIdGen\":2,\"BindList\":[{{\"PartId\":2,\"Type\":5,\"BindRtfId\":{aisle2},\"BindRttId\":{rtt2}}}]}}"));
        Assert.True(0 == (int)bound2["ret"], bound2.ToString());
        string wi = (string)(await WebApp.Post(c, "/api/Wi/GetTodo"))["data"]["data"].Single(r => (string)r["_rcId"] == rcId2)["_wiId"];
        var dealt = await WebApp.Post(c, "/api/Wi/DoWis", ("dowi.RtId", check.RtId), ("dowi.Items[0].RcId", rcId2), ("dowi.Items[0].WiId", wi), ("dowi.Flds[0].Id", aisle2), ("dowi.Flds[0].Val", "C"));
        Assert.True(0 == (int)dealt["ret"], dealt.ToString());
        Assert.Equal("C SH-C-001", Of($"select aisle || ' ' || rackref from esapp1.racks where ExcelServerRcId = '{rcId2}'"));
    }

    /// <summary>Rules of Returns made in the web designer (TmpDesign/SaveWBFormula) run at its cases' saves as the engine's kinds: the
    /// update (CELL_JS) takes Bins.Qty - Returns.Qty into the Bins case of the same item, the insert-detail (CELL_INS) adds a row
    /// to that case's table by rows (Goods, Crates), Goods the saving user's name; two Returns saves. The designer reads each back as its kind (GetRuleList, GetWBFormula).</summary>
    [Fact]
    public async System.Threading.Tasks.Task RulesMadeInTheWebDesignerRunAtTheSaveAsTheirKind()
    {
        var bins = Tmp("Bins", out ESRtTable bt, out string binCss);
        var rows = Rows(bins);
        var returns = Tmp("Returns", out _, out string css);
        var c = await _app.LoggedIn();
        await Saved(c, bins, binCss, 5, (1, 0, "Bolt"), (1, 1, "100"));
        await Saved(c, bins, binCss, 5, (1, 0, "Nut"), (1, 1, "50"));
        Newtonsoft.Json.Linq.JObject Set(ESCore.ESRtField f, string expr) => new Newtonsoft.Json.Linq.JObject { ["FldIdDest"] = f.BaseFldId, ["FldName"] = f.Name, ["Expr"] = expr, ["BaseType"] = (int)f.BaseType };
        foreach (var (kind, rule) in new[] {
            (Enum_RuleType.CELL_JS, new Newtonsoft.Json.Linq.JObject { ["RuleName"] = "Back", ["Op"] = "1", ["DtIdDest"] = bt.DtId, ["DtNameDest"] = "Bins", ["FilterCond"] = "Bins.Item = Returns.Item",
                ["SetManner"] = new Newtonsoft.Json.Linq.JArray(Set(bt.Fields[1], "Bins.Qty - Returns.Qty")) }),
            (Enum_RuleType.CELL_INS, new Newtonsoft.Json.Linq.JObject { ["RuleName"] = "Log", ["Op"] = "1", ["RtIdDest"] = bins.RtId, ["DtIdDest"] = rows.DtId, ["DtNameDest"] = rows.Name,
                ["Matcher"] = "Bins.Item = Returns.Item", ["SetManner"] = new Newtonsoft.Json.Linq.JArray(Set(rows.Fields[0], "user_name"), Set(rows.Fields[1], "Returns.Qty")) }) })
        {
            var saved = await WebApp.Post(c, "/api/TmpDesign/SaveWBFormula", ("ruleType", ((int)kind).ToString()), ("rtId", returns.RtId), ("ruleId", ""),
                ("rule", System.Web.HttpUtility.UrlEncode(rule.ToString())), ("tabs", "[]"));
            Assert.True(0 == (int)saved["ret"], saved.ToString());
        }
        var listed = (await WebApp.Post(c, "/api/TmpDesign/GetRuleList", ("rtid", returns.RtId)))["data"]["esRules"]; // each read back by the designer as its kind
        foreach (var (name, key) in new[] { ("Back", "ruleUpd"), ("Log", "ruleInsDetail") })
        {
            var r = listed.Single(x => (string)x["ruleName"] == name);
            var read = await WebApp.Post(c, "/api/TmpDesign/GetWBFormula", ("ruleId", (string)r["ruleId"]), ("rtId", returns.RtId), ("ruleType", (string)r["ruleType"]));
            Assert.True(name == (string)read["data"]?[key]?["ruleName"], read.ToString());
        }
        foreach (var (item, qty) in new[] { ("Bolt", "30"), ("Nut", "20") })
            await Saved(c, returns, css, 2, (1, 0, item), (1, 1, qty));
        Assert.Equal("Bolt 70,Nut 30", TestDb.Scalar("es_web", "select string_agg(item || ' ' || qty::float, ',' order by item) from esapp1.bins"));
        Assert.Equal("Bolt Admin 30,Nut Admin 20", TestDb.Scalar("es_web", "select string_agg(s.item || ' ' || r.goods || ' ' || r.crates::float, ',' order by s.item) " +
            "from esapp1.binsrows r join esapp1.bins s on s.ExcelServerRcId = r.ExcelServerRcId"));
    }

    /// <summary>A table by rows of a new case filled on the form and saved keeps every field of its rows.</summary>
    [Fact]
    public async System.Threading.Tasks.Task EveryFieldOfATableByRowsIsSaved()
    {
        var tmp = Tmp("Loads", out _, out string css);
        var det = Rows(tmp);
        var c = await _app.LoggedIn();
        string rcId = await Saved(c, tmp, css, 5, (3, 0, "Tea"), (3, 1, "5"), (3, 2, "12"), (4, 0, "Rice"), (4, 1, "2"), (4, 2, "40"));
        Assert.Equal("Tea|5|12,Rice|2|40", await Detail(c, tmp, rcId, det));
    }

    /// <summary>Two saved cases exported from the list by their ids (Form/ExportAsync, type 1): the template's sheet holds each
    /// with its date as a date, the sheet of the table by rows the rows of both.</summary>
    [Fact]
    public async System.Threading.Tasks.Task SeveralCasesAreExportedWithTheirRows()
    {
        var tmp = Tmp("Ships", out _, out string css, new ESCore.ESRtField { Name = "Sent", RealName = "Sent", BaseType = CESEnum_BaseType.esBaseTypeDate });
        Rows(tmp);
        var c = await _app.LoggedIn();
        string pen = await Saved(c, tmp, css, 6, (1, 0, "Pen"), (1, 1, "3"), (1, 2, "2024-05-01"), (3, 0, "Tea"), (3, 1, "5"), (3, 2, "12"));
        string ink = await Saved(c, tmp, css, 6, (1, 0, "Ink"), (1, 1, "7"), (1, 2, "2024-06-02"), (3, 0, "Rice"), (3, 1, "2"), (3, 2, "40"));
        var started = await WebApp.Post(c, "/api/Form/ExportAsync", ("rtId", tmp.RtId), ("type", "1"), ("ids", pen), ("ids", ink));
        Assert.True(0 == (int)started["ret"], started.ToString());
        var book = new XSSFWorkbook(await WebFormTests.Exported(c, (string)started["data"]["token"]));
        var cases = book.GetSheet("Ships");
        Assert.Equal(new[] { ("Ink", new DateTime(2024, 6, 2)), ("Pen", new DateTime(2024, 5, 1)) },
            new[] { 1, 2 }.Select(r => (cases.GetRow(r).GetCell(0).StringCellValue, (DateTime)cases.GetRow(r).GetCell(2).DateCellValue)));
        var rows = book.GetSheet("ShipsRows");
        Assert.Equal("Rice|2|40,Tea|5|12", string.Join(",", new[] { 1, 2 }.Select(r => string.Join("|", rows.GetRow(r).Cells.Take(3)))));
    }

    /// <summary>The template's workbook downloaded (RepOffLine/GetDownUrl), filled with NPOI and uploaded (UploadExcel);
    /// NewCaseByXl stops at the template permit, and behind it (the new case's book kept) the workbook's values read
    /// into the case (019 SaveByXl) are saved, the rows of its table by rows with them.</summary>
    [Fact]
    public async System.Threading.Tasks.Task AnOfflineWorkbookFilledAndUploadedIsSaved()
    {
        var st = _app.St;
        var tmp = Tmp("Offline", out ESRtTable rtt, out string css);
        var det = Rows(tmp);
        var c = await _app.LoggedIn();
        var url = await WebApp.Post(c, "/api/RepOffLine/GetDownUrl", ("tmpId", tmp.RtId), ("tmpName", "Offline"));
        Assert.True(0 == (int)url["ret"], url.ToString());
        var down = await c.GetAsync("/api/File/Download?path=" + Uri.EscapeDataString((string)url["data"]));
        Assert.True(down.IsSuccessStatusCode, down.StatusCode + " " + url);
        var wb = new XSSFWorkbook(await down.Content.ReadAsStreamAsync());
        var row = wb.GetSheetAt(0).CreateRow(1);
        row.CreateCell(0).SetCellValue("Ink");
        row.CreateCell(1).SetCellValue(7);
        foreach (var (r, goods, crates, weight) in new[] { (3, "Tea", 5, 12), (4, "Rice", 2, 40) })
        {
            row = wb.GetSheetAt(0).CreateRow(r);
            row.CreateCell(0).SetCellValue(goods);
            row.CreateCell(1).SetCellValue(crates);
            row.CreateCell(2).SetCellValue(weight);
        }
        var ms = new MemoryStream();
        wb.Write(ms, true);
        var form = new System.Net.Http.MultipartFormDataContent();
        form.Add(new System.Net.Http.ByteArrayContent(ms.ToArray()), "file", "Offline.xlsx");
        var up = Newtonsoft.Json.Linq.JObject.Parse(await (await c.PostAsync("/api/RepOffLine/UploadExcel", form)).Content.ReadAsStringAsync());
        Assert.True(0 == (int)up["ret"], up.ToString());
        var refused = await WebApp.Post(c, "/api/RepOffLine/NewCaseByXl", ("TmpID", tmp.RtId), ("FileName", (string)up["data"]));
        Assert.True(0 != (int)refused["ret"], refused.ToString());

        var (kk, rcId, local, _) = New(ref st, tmp, css, 2);
        var tabRepo = new ESDCore.ESRtTableRepo();
        tabRepo.ConnectLocal(st.webLocalDBKey, "");
        var xl = new RenreLix.SaveByXl();
        string rc = xl.GetXmls(tabRepo.GenerateXML(tabRepo.GetAll_Local(tmp.RtId, local), true, 0, "", tmp.RtId, ""), Path.Combine(AppContext.BaseDirectory, "chart", st.loginInfo.sesId + "_u", (string)up["data"]), new List<string>());
        Assert.True(xl.ErrNumber == 0, xl.ErrDesc);
        var doc = new XmlDocument();
        doc.LoadXml(rc);
        localDB.RcXml2LocalDB(doc.DocumentElement, tmp.RtId, kk, local, st.webLocalDBKey, true, true);
        var saved = await WebApp.Post(c, "/api/RepCase/CaseSave", ("kk", kk), ("submit", "btnSave"), ("sNextWfts", ""), ("hidMbHasNextTask", "0"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        Assert.Equal("Ink 7", TestDb.Scalar("es_web", $"select item || ' ' || qty::float from esapp1.offline where ExcelServerRcId = '{rcId}'"));
        Assert.Equal("Tea|5|12,Rice|2|40", await Detail(c, tmp, rcId, det));
    }
    /// <summary>An update rule of Intake run at its cases' save (Op after save, cRuleUpdRepo): Depot.Qty = Depot.Qty + Intake.Qty
    /// where Depot.Item = Intake.Item, on the Depot case with rows and on the one without.</summary>
    [Fact]
    public async System.Threading.Tasks.Task AnUpdateRuleAddsEachIntakeToItsDepotCase()
    {
        var depot = Tmp("Depot", out ESRtTable dep, out string depCss);
        Rows(depot);
        var intake = Tmp("Intake", out _, out string css);
        var c = await _app.LoggedIn();
        await Saved(c, depot, depCss, 5, (1, 0, "Bolt"), (1, 1, "100"), (3, 0, "Tea"), (3, 1, "5"), (3, 2, "12"));
        await Saved(c, depot, depCss, 5, (1, 0, "Nut"), (1, 1, "50"));
        var rule = new ES.cRuleUpd { RtId = intake.RtId, RuleName = "Stock", Op = "1", DtIdDest = dep.DtId, DtNameDest = "Depot", FilterCond = "Depot.Item = Intake.Item" };
        rule.SetManner.Add(dep.Fields[1].BaseFldId, "Qty", "Depot.Qty + Intake.Qty", CESEnum_BaseType.esBaseTypeNum);
        var repo = new ESBasic.Repositories.BusinessObjs.cRuleUpdRepo();
        repo.Connect(_app.St);
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        foreach (var (item, qty) in new[] { ("Bolt", "30"), ("Nut", "20"), ("Bolt", "5") })
            await Saved(c, intake, css, 2, (1, 0, item), (1, 1, qty));
        Assert.Equal("Bolt 135,Nut 70", TestDb.Scalar("es_web", "select string_agg(item || ' ' || qty::float, ',' order by item) from esapp1.depot"));
    }

    /// <summary>A new-case rule of Orders6 run at its cases' save (cRuleNewCaseRepo): a Shipments case for each, Item = Orders6.Item,
    /// Qty = Orders6.Qty * 2; the rule deleted is gone.</summary>
    [Fact]
    public async System.Threading.Tasks.Task ANewCaseRuleMakesACaseOfItsTemplateForEachSave()
    {
        var ships = Tmp("Shipments", out ESRtTable dest, out _);
        var orders = Tmp("Orders6", out _, out string css);
        var rule = new ES.cRuleNewCase { RtId = orders.RtId, RuleName = "Ship", Op = "1", RtIdDest = ships.RtId };
        rule.FillManner.Add(dest.Fields[0].Id, "Item", "Orders6.Item", false, CESEnum_BaseType.esBaseTypeString, dest.Id);
        rule.FillManner.Add(dest.Fields[1].Id, "Qty", "Orders6.Qty * 2", false, CESEnum_BaseType.esBaseTypeNum, dest.Id);
        var repo = new cRuleNewCaseRepo();
        repo.Connect(_app.St);
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        var c = await _app.LoggedIn();
        foreach (var (item, qty) in new[] { ("Pen", "3"), ("Ink", "7") })
            await Saved(c, orders, css, 2, (1, 0, item), (1, 1, qty));
        Assert.Equal("Ink 14,Pen 6", TestDb.Scalar("es_web", "select string_agg(item || ' ' || qty::float, ',' order by item) from esapp1.shipments"));
        Assert.True(repo.Delete(rule.RuleId), repo.ErrDescription);
        Assert.Equal(0L, TestDb.Scalar("es_web", $"select count(*) from esapp1.ES_Rules where RuleId = '{rule.RuleId}'"));
    }

    /// <summary>A web server of the test's own on 127.0.0.1 (its url): each request ("METHOD /path?query body") is put into got
    /// and answered by reply (HTTP status, JSON).</summary>
    static System.Net.HttpListener Serve(List<string> got, Func<System.Net.HttpListenerRequest, (int, string)> reply, out string url)
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        url = $"http://127.0.0.1:{((System.Net.IPEndPoint)l.LocalEndpoint).Port}/";
        l.Stop();
        var http = new System.Net.HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                lock (got) got.Add((ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " " + new StreamReader(ctx.Request.InputStream).ReadToEnd()).Trim());
                var (status, json) = reply(ctx.Request);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(json));
                ctx.Response.Close();
            }
        });
        return http;
    }

    /// <summary>A web API saved as its designer saves it (Module/SaveWebApi, with a text and a number data type of its own), each field
    /// (list: queryParams, reqFlds or resFlds; its table, JSON path (rows at "[0]"), number or text, success code):
    /// its id and its request fields' ids by name (TmpDesign/GetWebApiTabs).</summary>
    async System.Threading.Tasks.Task<(int, Dictionary<string, int>)> WebApi(System.Net.Http.HttpClient c, string name, string url, string method, bool source,
        params (string list, string tab, string path, bool num, string succ)[] flds)
    {
        foreach (var (t, bt) in new[] { ("s", CESEnum_BaseType.FLD_CHAR), ("n", CESEnum_BaseType.esBaseTypeNum) })
            Assert.True(0 == (int)(await WebApp.Post(c, "/api/Component/SaveDataType", ("id", "0"), ("name", name + t), ("baseType", ((int)bt).ToString()), ("dataLen", "100"), ("ignoreChar", ""),
                ("dataDec", "0"), ("matchPattern", ""), ("fileSizeLimit", ""), ("fileExt", ""), ("timeFmt", "0"), ("description", ""), ("otherCanDesign", "true"), ("autoCompress", "false")))["ret"]);
        var f = new List<(string, string)> { ("id", "0"), ("name", name), ("classId", "0"), ("apiUrl", url), ("method", method), ("otherCanDesign", "true"), ("isDataSource", source.ToString()) };
        var n = new Dictionary<string, int>();
        foreach (var x in flds)
        {
            string k = $"{x.list}[{n[x.list] = n.GetValueOrDefault(x.list, -1) + 1}].";
            int rows = x.path.LastIndexOf("[0]");
            f.AddRange(new[] { (k + "TabPath", rows < 0 ? "sample" : x.path.Substring(0, rows)), (k + "TabName", x.tab), (k + "TabType", rows < 0 ? "0" : "1"), (k + "FldPath", x.path), (k + "FldName", x.path.Split('.').Last()),
                (k + "DataType", name + (x.num ? "n" : "s")), (k + "SuccCode", x.succ) });
        }
        var saved = await WebApp.Post(c, "/api/Module/SaveWebApi", f.ToArray());
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        int id = (int)(await WebApp.Post(c, "/api/Module/GetWebApiList", ("parent", "0")))["data"].Single(a => (string)a["name"] == name)["id"];
        var tabs = await WebApp.Post(c, "/api/TmpDesign/GetWebApiTabs", ("id", id.ToString()));
        return (id, tabs["data"]["webApiTabs"].Where(t => (bool)t["isRequest"]).SelectMany(t => t["flds"]).ToDictionary(x => (string)x["fldName"], x => (int)x["apiFId"]));
    }

    /// <summary>Web API reader rules of Quotes10 (TmpDesign/SaveWebApiReader) on Pricer10, a data source (GET /price?sku=, its answer in
    /// prc_head and prc_lots, success code 0): PriceIt sends sku = Quotes10.Item and fills Echo and Price from prc_head, LotsIt the
    /// rows from prc_lots. The Item's change to Bolt (RepCase/RequestCal) fills the case saved with Bolt's answer; a second case with Washer
    /// (RepCase/ApplyRules) gets only its own rows; an answer with code 9 or HTTP 500 is refused with the call's text.</summary>
    [Fact]
    public async System.Threading.Tasks.Task AWebApiReaderRuleFillsACaseWithItsOwnAnswer()
    {
        var got = new List<string>();
        using var http = Serve(got, q => q.QueryString["sku"] is var s && s == "Bad" ? (500, "down") : (200, $"{{\"code\":{(s == "Nail" ? 9 : 0)},\"sku\":\"{s}\",\"price\":{s.Length * 10}," +
            $"\"lots\":[{{\"lot\":\"{s}-A\",\"qty\":{s.Length}}},{{\"lot\":\"{s}-B\",\"qty\":{s.Length * 2}}}]}}"), out string url);
        var c = await _app.LoggedIn();
        var (api, fids) = await WebApi(c, "Pricer10", url + "price", "GET", true, ("queryParams", "urlParam", "sku", false, ""),
            ("resFlds", "prc_head", "code", true, "{\"op\":\"=\",\"v\":\"0\"}"), ("resFlds", "prc_head", "sku", false, ""), ("resFlds", "prc_head", "price", true, ""),
            ("resFlds", "prc_lots", "lots[0].lot", false, ""), ("resFlds", "prc_lots", "lots[0].qty", true, ""));
        var tmp = Tmp("Quotes10", out ESRtTable rtt, out string css, new ESCore.ESRtField { Name = "Echo", RealName = "Echo", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50 },
            new ESCore.ESRtField { Name = "Price", RealName = "Price", BaseType = CESEnum_BaseType.esBaseTypeNum });
        var rows = Rows(tmp);
        Newtonsoft.Json.Linq.JObject Fill(ESCore.ESRtField f, string expr) => new Newtonsoft.Json.Linq.JObject { ["FldName"] = f.Name, ["Expr"] = expr, ["RtfIdDest"] = f.Id, ["BaseType"] = (int)f.BaseType };
        foreach (var (name, dest, fill) in new[] { ("PriceIt", rtt, new[] { Fill(rtt.Fields[2], "prc_head.sku"), Fill(rtt.Fields[3], "prc_head.price") }),
            ("LotsIt", rows, new[] { Fill(rows.Fields[0], "prc_lots.lot"), Fill(rows.Fields[1], "prc_lots.qty") }) })
        {
            var rule = new Newtonsoft.Json.Linq.JObject { ["RuleName"] = name, ["WebApiIdDest"] = api, ["Op"] = "1", ["StartCondText"] = "Quotes10.Item <> \"\"", ["FillManner"] = new Newtonsoft.Json.Linq.JArray(fill),
                ["FillMannerReq"] = new Newtonsoft.Json.Linq.JArray(new Newtonsoft.Json.Linq.JObject { ["WebApiApiFIdDest"] = fids["sku"], ["WebApiFldName"] = "sku", ["Expr"] = "Quotes10.Item" }) };
            var saved = await WebApp.Post(c, "/api/TmpDesign/SaveWebApiReader", ("ruleId", ""), ("rtId", tmp.RtId), ("rule", System.Web.HttpUtility.UrlEncode(rule.ToString())),
                ("fillMannerInfo", System.Web.HttpUtility.UrlEncode(new Newtonsoft.Json.Linq.JObject { ["DtNameDest"] = dest.Name }.ToString())), ("tabs", "[]"), ("conds", "[]"));
            Assert.True(0 == (int)saved["ret"], saved.ToString());
        }
        var ids = (await WebApp.Post(c, "/api/TmpDesign/GetRuleList", ("rtid", tmp.RtId)))["data"]["esRules"].Select(r => (string)r["ruleId"]).ToArray();
        async System.Threading.Tasks.Task<(Newtonsoft.Json.Linq.JObject, string)> Run(string item)
        {
            var st = _app.St;
            var (kk, rcId, _, book) = New(ref st, tmp, css, 7);
            book.xlBookData.sheets = new List<sheet> { new sheet() }; // its sheet, where the form shows what the rules fill
            string cell = $"[{{\"t\":0,\"r\":1,\"c\":0,\"v\":\"{item}\"}}]";
            var run = item == "Bolt" ? await WebApp.Post(c, "/api/RepCase/RequestCal", ("kk", kk), ("useBy", "first"), ("t", "0"), ("r", "1"), ("c", "0"), ("auto", "2"), ("data", cell))
                : await Applied(c, kk, cell, ids);
            if (0 == (int)run["ret"])
                Assert.True(0 == (int)(await WebApp.Post(c, "/api/RepCase/CaseSave", ("kk", kk), ("submit", "btnSave"), ("sNextWfts", ""), ("hidMbHasNextTask", "0")))["ret"]);
            return (run, rcId);
        }
        foreach (var (item, price, lots) in new[] { ("Bolt", "40", "Bolt-A|4|,Bolt-B|8|"), ("Washer", "60", "Washer-A|6|,Washer-B|12|") })
        {
            var (run, rcId) = await Run(item);
            Assert.True(0 == (int)run["ret"], run.ToString());
            Assert.Equal($"{item} {price}", TestDb.Scalar("es_web", $"select echo || ' ' || price::float from esapp1.quotes10 where ExcelServerRcId = '{rcId}'"));
            Assert.Equal(lots, await Detail(c, tmp, rcId, rows));
            Assert.Contains("GET /price?sku=" + item, got);
        }
        foreach (var (item, text) in new[] { ("Nail", "\"code\":9"), ("Bad", "500") })
        {
            var (run, _) = await Run(item);
            Assert.True(-1 == (int)run["ret"] && ((string)run["msg"]).Contains(text), run.ToString());
        }
    }

    /// <summary>A web API writer rule of Orders10 (TmpDesign/SaveWebApiWriter, Op 1: at the save) on Shipper10 (POST /ship?wh=, body
    /// item/qty/note): each case saved (RepCase/CaseSave) is stored and sends its values, qty = Orders10.Qty * 2; each call is logged
    /// with its time (Module/GetWebApiLog), and with 9 days kept (SaveWebApiLogSetting) a call of 10 days ago is cleared at the next.</summary>
    [Fact]
    public async System.Threading.Tasks.Task AWebApiWriterRuleSendsEachSavedCase()
    {
        var got = new List<string>();
        using var http = Serve(got, q => (200, "{}"), out string url);
        var c = await _app.LoggedIn();
        var (api, fids) = await WebApi(c, "Shipper10", url + "ship", "POST", false, ("queryParams", "urlParam", "wh", false, ""),
            ("reqFlds", "ship_req", "item", false, ""), ("reqFlds", "ship_req", "qty", true, ""), ("reqFlds", "ship_req", "note", false, ""));
        var tmp = Tmp("Orders10", out _, out string css, new ESCore.ESRtField { Name = "Note", RealName = "Note", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50 },
            new ESCore.ESRtField { Name = "Wh", RealName = "Wh", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50 });
        var fill = new Newtonsoft.Json.Linq.JArray(new[] { ("item", "Orders10.Item"), ("qty", "Orders10.Qty * 2"), ("note", "Orders10.Note"), ("wh", "Orders10.Wh") }
            .Select(x => new Newtonsoft.Json.Linq.JObject { ["WebApiApiFIdDest"] = fids[x.Item1], ["WebApiFldName"] = x.Item1, ["Expr"] = x.Item2 }));
        var rule = new Newtonsoft.Json.Linq.JObject { ["RuleName"] = "SendIt", ["WebApiIdDest"] = api, ["Op"] = "1", ["FillManner"] = fill };
        var saved = await WebApp.Post(c, "/api/TmpDesign/SaveWebApiWriter", ("ruleId", ""), ("rtId", tmp.RtId), ("rule", System.Web.HttpUtility.UrlEncode(rule.ToString())), ("tabs", "[]"), ("conds", "[]"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        Assert.True(0 == (int)(await WebApp.Post(c, "/api/Module/SaveWebApiLogSetting", ("keepTimeDays", "9"), ("saveResponse", "false")))["ret"]);
        foreach (var (item, qty, note, wh) in new[] { ("Pen", "3", "red ink", "north"), ("Lamp", "7", "desk", "south") })
        {
            TestDb.Scalar("es_web", $"update esapp1.ES_WebApiLog set OpTime = OpTime - interval '10 days' where WebApiId = {api}"); // no route dates a call
            await Saved(c, tmp, css, 4, (1, 0, item), (1, 1, qty), (1, 2, note), (1, 3, wh));
        }
        Assert.Equal("Lamp 7 desk south,Pen 3 red ink north", TestDb.Scalar("es_web", "select string_agg(item || ' ' || qty::float || ' ' || note || ' ' || wh, ',' order by item) from esapp1.orders10"));
        Assert.Equal(new[] { "POST /ship?wh=north {\"item\":\"Pen\",\"qty\":6.0,\"note\":\"red ink\"}", "POST /ship?wh=south {\"item\":\"Lamp\",\"qty\":14.0,\"note\":\"desk\"}" }, got);
        var log = (await WebApp.Post(c, "/api/Module/GetWebApiLog"))["data"]["data"].Where(r => (string)r["webapiname"] == "Shipper10").ToArray();
        Assert.True(log.Length == 1 && DateTime.TryParse((string)log[0]["optime"], out _), string.Join(",", log.Select(r => r.ToString())));
    }

    /// <summary>A web API writer rule's query value with "&", "=" and spaces (Orders11.Wh) is sent as one value.</summary>
    [Fact]
    public async System.Threading.Tasks.Task AWebApiWriterRuleSendsAQueryValueAsOneValue()
    {
        var got = new List<string>();
        using var http = Serve(got, q => (200, "{}"), out string url);
        var c = await _app.LoggedIn();
        var (api, fids) = await WebApi(c, "Shipper11", url + "ship", "POST", false, ("queryParams", "urlParam", "wh", false, ""));
        var tmp = Tmp("Orders11", out _, out string css, new ESCore.ESRtField { Name = "Wh", RealName = "Wh", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50 });
        var rule = new JObject { ["RuleName"] = "SendIt", ["WebApiIdDest"] = api, ["Op"] = "1",
            ["FillManner"] = new JArray(new JObject { ["WebApiApiFIdDest"] = fids["wh"], ["WebApiFldName"] = "wh", ["Expr"] = "Orders11.Wh" }) };
        var saved = await WebApp.Post(c, "/api/TmpDesign/SaveWebApiWriter", ("ruleId", ""), ("rtId", tmp.RtId), ("rule", System.Web.HttpUtility.UrlEncode(rule.ToString())), ("tabs", "[]"), ("conds", "[]"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        await Saved(c, tmp, css, 3, (1, 0, "Pen"), (1, 2, "a&b=c d"));
        Assert.Equal(new[] { "POST /ship?wh=a%26b%3Dc%20d" }, got);
    }

    /// <summary>A web API renamed in the save that also adds a request field (Module/SaveWebApi again, which re-creates its definition):
    /// its writer rule's description takes the new name.</summary>
    [Fact]
    public async System.Threading.Tasks.Task AWebApiRenamedWithANewFieldRenamesItInItsRules()
    {
        var c = await _app.LoggedIn();
        var (api, fids) = await WebApi(c, "Packer10", "http://127.0.0.1:9/pack", "POST", false, ("reqFlds", "pack_req", "item", false, ""));
        var tmp = Tmp("Packs10", out _, out _);
        var rule = new JObject { ["RuleName"] = "PackIt", ["WebApiIdDest"] = api, ["Op"] = "1",
            ["FillManner"] = new JArray(new JObject { ["WebApiApiFIdDest"] = fids["item"], ["WebApiFldName"] = "item", ["Expr"] = "Packs10.Item" }) };
        var saved = await WebApp.Post(c, "/api/TmpDesign/SaveWebApiWriter", ("ruleId", ""), ("rtId", tmp.RtId), ("rule", System.Web.HttpUtility.UrlEncode(rule.ToString())), ("tabs", "[]"), ("conds", "[]"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var f = new List<(string, string)> { ("id", api.ToString()), ("name", "Packer11"), ("classId", "0"), ("apiUrl", "http://127.0.0.1:9/pack"), ("method", "POST"), ("otherCanDesign", "true"), ("isDataSource", "false") };
        foreach (var (i, fld) in new[] { (0, "item"), (1, "note") })
            f.AddRange(new[] { ($"reqFlds[{i}].TabPath", "sample"), ($"reqFlds[{i}].TabName", "pack_req"), ($"reqFlds[{i}].TabType", "0"), ($"reqFlds[{i}].FldPath", fld), ($"reqFlds[{i}].FldName", fld),
                ($"reqFlds[{i}].DataType", "Packer10s"), ($"reqFlds[{i}].SuccCode", "") });
        saved = await WebApp.Post(c, "/api/Module/SaveWebApi", f.ToArray());
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        Assert.Contains("Packer11", (string)TestDb.Scalar("es_web", $"select r.RuleDesc from esapp1.ES_Rules r join esapp1.ES_RuleWebApiWriter w using (RuleId) where w.WebApiIdDest = {api}"));
    }

    /// <summary>A delete-detail rule of Issues run at its cases' save (cRuleDelDetailRepo on DepotRows, DepotRows.Goods = Issues.Item):
    /// each save deletes its row of the Depot cases, the third row is kept.</summary>
    [Fact]
    public async System.Threading.Tasks.Task ADeleteDetailRuleDeletesTheRowsItsFilterMeets()
    {
        var depot = Tmp("Stores", out _, out string depCss);
        var rows = Rows(depot);
        var issues = Tmp("Issues", out _, out string css);
        var c = await _app.LoggedIn();
        string tea = await Saved(c, depot, depCss, 5, (1, 0, "Tea"), (3, 0, "Tea"), (3, 1, "5"), (3, 2, "12"), (4, 0, "Rice"), (4, 1, "2"), (4, 2, "40"));
        string salt = await Saved(c, depot, depCss, 5, (1, 0, "Salt"), (3, 0, "Salt"), (3, 1, "1"), (3, 2, "9"));
        var rule = new ES.cRuleDelDetail { RtId = issues.RtId, RuleName = "Issue", Op = "1", RtIdDest = depot.RtId, DtIdDest = rows.DtId, DtNameDest = rows.Name, FilterCond = "StoresRows.Goods = Issues.Item" };
        var repo = new cRuleDelDetailRepo();
        repo.Connect(_app.St);
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        foreach (var item in new[] { "Tea", "Salt" })
            await Saved(c, issues, css, 2, (1, 0, item), (1, 1, "1"));
        Assert.Equal("Rice|2|40", await Detail(c, depot, tea, rows));
        Assert.Equal("", await Detail(c, depot, salt, rows));
    }

    /// <summary>A delete-case rule of Closer run at its cases' save (cRuleDelCaseRepo, Tickets.Item = Closer.Item): each save deletes
    /// its Tickets case, the third is kept; the rule deleted is gone.</summary>
    [Fact]
    public async System.Threading.Tasks.Task ADeleteCaseRuleDeletesTheCasesItsFilterMeets()
    {
        var tickets = Tmp("Tickets", out _, out string tCss);
        var closer = Tmp("Closer", out _, out string css);
        var rule = new ESCore.cRuleDelCase { RtId = closer.RtId, RuleName = "Close", Op = "1", RtIdDest = tickets.RtId, FilterCond = "Tickets.Item = Closer.Item" };
        var repo = new ES.cRuleDelCaseRepo();
        repo.Connect(_app.St);
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        var c = await _app.LoggedIn();
        var esm = new cESM();
        esm.Connect(_app.St);
        foreach (var item in new[] { "Bolt", "Nut", "Gear" })
            Assert.True(esm.CheckIn(await Saved(c, tickets, tCss, 2, (1, 0, item), (1, 1, "1")), ""), esm.ErrDescription); // each form closed after its save
        foreach (var item in new[] { "Bolt", "Nut" })
            await Saved(c, closer, css, 2, (1, 0, item), (1, 1, "1"));
        Assert.Equal("Gear", TestDb.Scalar("es_web", "select string_agg(item, ',') from esapp1.tickets"));
        Assert.True(repo.Delete(rule.RuleId), repo.ErrDescription);
        Assert.Equal(0L, TestDb.Scalar("es_web", $"select count(*) from esapp1.ES_Rules where RuleId = '{rule.RuleId}'"));
    }

    /// <summary>A user rule and a mail rule of Staff run at its cases' save (cRuleInsDTRepo): each save makes the user its form names
    /// (UserName and UserLogin Staff.Item, Email Staff.Mail) and queues a mail to him (MailTo, EmSubject, EmBody, named by the
    /// fields of the Mails table, the rule read back with them); a second save of a user the rule does not update (UpdWhenExists) changes nothing.</summary>
    [Fact]
    public async System.Threading.Tasks.Task UserAndMailRulesMakeTheUsersAndQueueTheMails()
    {
        var staff = Tmp("Staff", out _, out string css, new ESCore.ESRtField { Name = "Mail", RealName = "Mail", BaseType = CESEnum_BaseType.esBaseTypeString, L = 100 });
        Tmp("Mails", out ESRtTable mails, out _, new[] { "MailTo", "EmSubject", "EmBody" }.Select(n => new ESCore.ESRtField { Name = n, RealName = n, BaseType = CESEnum_BaseType.esBaseTypeString, L = 200 }).ToArray());
        var user = new cRuleInsDT { RtId = staff.RtId, RuleName = "Users", Op = "1", RuleType = Enum_RuleType.eRuleUser };
        var fields = user.MakeRuleUserTable().Fields;
        foreach (var (id, expr) in new[] { (1, "Staff.Item"), (4, "Staff.Item"), (7, "Staff.Mail") })
            user.SetManner.Add(id, fields.ItemById(id).Name, expr, CESEnum_BaseType.esBaseTypeString);
        var mail = new cRuleInsDT { RtId = staff.RtId, RuleName = "Welcome", Op = "1", RuleType = Enum_RuleType.eRuleMail, DtIdDest = mails.DtId, DtNameDest = "Mails" };
        foreach (var (i, expr) in new[] { (2, "Staff.Mail"), (3, "\"Welcome\""), (4, "Staff.Item") })
            mail.SetManner.Add(mails.Fields[i].BaseFldId, mails.Fields[i].Name, expr, CESEnum_BaseType.esBaseTypeString);
        var repo = new cRuleInsDTRepo();
        repo.Connect(_app.St);
        Assert.True(repo.Add(ref user), repo.ErrDescription);
        Assert.True(repo.Add(ref mail), repo.ErrDescription);
        Assert.Equal(("Mails", 3), (repo.GetOne(mail.RuleId).DtNameDest, repo.GetOne(mail.RuleId).SetManner.Count)); // read back as the designer does
        var c = await _app.LoggedIn();
        foreach (var (name, to) in new[] { ("ann", "ann@x.org"), ("bob", "bob@x.org"), ("ann", "ann@y.org") })
            await Saved(c, staff, css, 3, (1, 0, name), (1, 1, "1"), (1, 2, to));
        Assert.Equal("ann ann@x.org,bob bob@x.org", TestDb.Scalar("es_web", "select string_agg(UserLogin || ' ' || Email, ',' order by UserLogin) from esapp1.ES_User where UserName in ('ann', 'bob')"));
        Assert.Equal("ann@x.org Welcome ann 2 1,ann@y.org Welcome ann 2 1,bob@x.org Welcome bob 2 1",
            TestDb.Scalar("es_web", "select string_agg(MailTo || ' ' || EmSubject || ' ' || EmBody || ' ' || EmType || ' ' || AppId, ',' order by MailTo) from essystem.ES_MailQ"));
    }

    /// <summary>A message rule and a new-Word rule of Notes run at its cases' save: each save queues a message to the user its form names
    /// (the IM queue as the install registers it, UserName = Notes.Item, ImBody = Notes.Memo) with its text, from a rule (source type 1) to
    /// the client (target 0), and fills the tags of a .docx Word template (designed through the web) with the case's values, the document
    /// the user then takes (RepCase/GetRuleWordFile).</summary>
    [Fact]
    public async System.Threading.Tasks.Task MessageAndWordRulesQueueTheMessagesAndFillTheDocuments()
    {
        var users = new ESUserRepo();
        users.Connect(_app.St);
        var cy = new ES.ESUser { Login = "cy", Name = "cy" };
        Assert.True(users.Save(ref cy), users.ErrDescription);
        var notes = Tmp("Notes", out _, out string css, new ESCore.ESRtField { Name = "Memo", RealName = "Memo", BaseType = CESEnum_BaseType.esBaseTypeString, L = 200 });
        var tables = new ESTABL.CTTF.ESDBTableRepo();
        tables.Connect(_app.St);
        var imq = tables.GetOne("ES_ImQ");
        Assert.True(imq != null, tables.ErrDescription);
        var msg = new cRuleInsDT { RtId = notes.RtId, RuleName = "Notify", Op = "1", RuleType = Enum_RuleType.eRuleMessage, DtIdDest = imq.Id, DtNameDest = imq.Name };
        foreach (var (fld, expr) in new[] { ("UserName", "Notes.Item"), ("ImBody", "Notes.Memo") })
            msg.SetManner.Add(imq.Fields.Item(fld).Id, fld, expr, CESEnum_BaseType.esBaseTypeString);
        var repo = new cRuleInsDTRepo();
        repo.Connect(_app.St);
        Assert.True(repo.Add(ref msg), repo.ErrDescription);
        var c = await _app.LoggedIn();
        string note = await WebWordTests.Designed(c, "Line50", "W2", "Note", "Dear {Name}: {Text}");
        var rtRepo = new ESDCore.ESRtTableRepo();
        rtRepo.Connect(_app.St);
        var wt = rtRepo.GetAll(note, true, false, false, false)[0];
        var word = new cRuleNewWord { RtId = notes.RtId, RuleName = "Letter", Op = "1", RtIdDest = note };
        foreach (var (i, expr) in new[] { (0, "Notes.Item"), (1, "Notes.Memo") })
            word.FillManner.Add(wt.Fields[i].Id, wt.Fields[i].Name, expr, false, CESEnum_BaseType.esBaseTypeString, wt.Id);
        var wRepo = new cRuleNewWordRepo();
        wRepo.Connect(_app.St);
        Assert.True(wRepo.Add(ref word), wRepo.ErrDescription);
        foreach (var (name, memo) in new[] { ("Admin", "Stock is low"), ("cy", "Order shipped") })
        {
            await Saved(c, notes, css, 3, (1, 0, name), (1, 1, "1"), (1, 2, memo));
            var got = await c.GetAsync("/api/RepCase/GetRuleWordFile");
            Assert.True(got.IsSuccessStatusCode, got.StatusCode.ToString());
            Assert.Equal($"Dear {name}: {memo}", new NPOI.XWPF.UserModel.XWPFDocument(await got.Content.ReadAsStreamAsync()).Paragraphs[0].Text);
        }
        Assert.Equal($"{cy.Id} cy Order shipped 1 0,1 Admin Stock is low 1 0",
            TestDb.Scalar("es_web", "select string_agg(UserId || ' ' || UserLogin || ' ' || ImBody || ' ' || SourceType || ' ' || Target, ',' order by ImBody) from essystem.ES_ImQ where FromDisp = 'system'"));
    }

    /// <summary>A picture cell whose data type takes only jpg files (api/Component/SaveDataType): RepFile/FileUpload refuses
    /// a png for it and takes a jpg (the field reads its type's limits through ES_v_Rtfs).</summary>
    [Fact]
    public async System.Threading.Tasks.Task AFileOfAnotherTypeThanItsFieldTakesIsRefused()
    {
        var st = _app.St;
        var c = await _app.LoggedIn();
        var dom = await WebApp.Post(c, "/api/Component/SaveDataType", ("id", "0"), ("name", "JpgOnly"), ("baseType", ((int)CESEnum_BaseType.esBaseTypePic).ToString()),
            ("dataLen", "100"), ("ignoreChar", ""), ("dataDec", "0"), ("matchPattern", ""), ("fileSizeLimit", ""), ("fileExt", "jpg"), ("timeFmt", "0"), ("description", ""), ("otherCanDesign", "true"), ("autoCompress", "false"));
        Assert.True(0 == (int)dom["ret"], dom.ToString());
        var tmp = Tmp("Snaps", out ESRtTable rtt, out string css, new ESCore.ESRtField { Name = "Photo", RealName = "Photo", BaseType = CESEnum_BaseType.esBaseTypePic, L = 100, DataType = "JpgOnly" });
        var (kk, _, _, _) = New(ref st, tmp, css, 3);
        async System.Threading.Tasks.Task<int> Upload(string name)
        {
            var form = new System.Net.Http.MultipartFormDataContent { { new System.Net.Http.ByteArrayContent(new byte[] { 0xFF, 0xD8, 0xFF, 1 }), "file", name } };
            foreach (var (k, v) in new[] { ("OpType", "InsertImage"), ("ExtraParas", "r1|0-1-2-6"), ("fldId", rtt.Fields[2].Id.ToString()), ("kk", kk) })
                form.Add(new System.Net.Http.StringContent(v), k);
            return (int)Newtonsoft.Json.Linq.JObject.Parse(await (await c.PostAsync("/api/RepFile/FileUpload", form)).Content.ReadAsStringAsync())["ret"];
        }
        Assert.NotEqual(0, await Upload("photo.png"));
        Assert.Equal(0, await Upload("photo.jpg"));
    }

    /// <summary>An image for a new case's picture cell (behind the template permit, as the others): uploaded (RepFile/FileUpload),
    /// shown from the path it answers, put into the cell (RepCase/UpdateFile) and saved; the case's picture comes back
    /// byte for byte through File/GetPic by the number the row keeps. A file server folder that is not the default
    /// attachment space does not take it: it is kept in the database.</summary>
    [Fact]
    public async System.Threading.Tasks.Task AnImageOfACaseCellIsSavedAndComesBack()
    {
        var st = _app.St;
        TestDb.Scalar("es_web", "insert into esapp1.ES_NFSServer (ServerId, ServerName, Ip, Port) values (1, 'Files', '127.0.0.1', 8888);" +
            " insert into esapp1.ES_NFSFolder (FolderId, ServerId, FolderName, Path, UseFor, DftAttSpace) values (1, 1, 'Shared', '/shared', 0, 0)");
        var tmp = Tmp("Pics", out ESRtTable rtt, out string css, new ESCore.ESRtField { Name = "Photo", RealName = "Photo", BaseType = CESEnum_BaseType.esBaseTypePic, L = 100 });
        var c = await _app.LoggedIn();
        var (kk, rcId, _, _) = New(ref st, tmp, css, 3);
        var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 9, 8, 7 };
        var form = new System.Net.Http.MultipartFormDataContent();
        form.Add(new System.Net.Http.ByteArrayContent(bytes), "file", "photo.png");
        foreach (var (k, v) in new[] { ("OpType", "InsertImage"), ("ExtraParas", "r1|0-1-2-6"), ("fldId", rtt.Fields[2].Id.ToString()), ("kk", kk) })
            form.Add(new System.Net.Http.StringContent(v), k);
        var up = Newtonsoft.Json.Linq.JObject.Parse(await (await c.PostAsync("/api/RepFile/FileUpload", form)).Content.ReadAsStringAsync());
        Assert.True(0 == (int)up["ret"], up.ToString());
        var back = await c.GetAsync("/" + (string)up["data"]["pth"]);
        Assert.True(back.IsSuccessStatusCode, back.StatusCode.ToString() + up);
        Assert.Equal(bytes, await back.Content.ReadAsByteArrayAsync());
        var upd = await WebApp.Post(c, "/api/RepCase/UpdateFile", ("kk", kk), ("type", "pic"), ("sh", "0"), ("r", "1"), ("c", "2"), ("vpath", (string)up["data"]["pth"]), ("disp", ""));
        Assert.True(0 == (int)upd["ret"], upd.ToString());
        var verified = await WebApp.Post(c, "/api/RepCase/Verify", ("kk", kk), ("data", "[{\"t\":0,\"r\":1,\"c\":0,\"v\":\"Cam\"},{\"t\":0,\"r\":1,\"c\":2,\"v\":\"" + upd["data"]["val"] + "\"}]"));
        Assert.True(0 == (int)verified["ret"], verified.ToString());
        var saved = await WebApp.Post(c, "/api/RepCase/CaseSave", ("kk", kk), ("submit", "btnSave"), ("sNextWfts", ""), ("hidMbHasNextTask", "0"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        string no = "" + TestDb.Scalar("es_web", $"select photo from esapp1.pics where ExcelServerRcId = '{rcId}'");
        Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("es_web", $"select coalesce(SaveInto, 0) from esapp1.ES_CasePic where RcId = '{rcId}'")));
        var pic = await WebApp.Post(c, "/api/File/GetPic", ("no", no), ("tk", EsWeb::EsWeb.Util.Md5(no + st.loginInfo.sesId)));
        Assert.True(0 == (int)pic["ret"], pic.ToString());
        var again = await c.GetAsync("/" + (string)pic["data"]["path"]);
        Assert.Equal(bytes, await again.Content.ReadAsByteArrayAsync());
    }

    /// <summary>Pictures and a file put into a new case's cells as the web client does (RepFile/FileUpload, RepCase/UpdateFile,
    /// saved): the fields hold pictures' numbers (P...) and a link's (L...), and each comes back byte for byte, a picture through
    /// File/GetPic, the file through Form/GetPicLink, and each picture, fetched twice, through Form/GetPicLink, RepCase/WpsGetPicLink,
    /// RepCase/FillFileOrPic and File/GetMultiFiles, not its thumbnail (P..._1.png) that the first fetch leaves beside it.</summary>
    [Fact]
    public async System.Threading.Tasks.Task APictureAndAFileOfACaseComeBackEachItsOwn()
    {
        var st = _app.St;
        string[] more = { "Map", "Deck", "Hull", "Mast", "Keel", "Sail", "Helm" }; // more pictures, as each is listed before or after its thumbnail by chance
        var tmp = Tmp("Berth76", out ESRtTable rtt, out string css, new[] { new ESCore.ESRtField { Name = "Chart", RealName = "Chart", BaseType = CESEnum_BaseType.esBaseTypePic, L = 100 },
            new ESCore.ESRtField { Name = "Log", RealName = "Log", BaseType = CESEnum_BaseType.esBaseTypeLink, L = 100 } }
            .Concat(more.Select(n => new ESCore.ESRtField { Name = n, RealName = n, BaseType = CESEnum_BaseType.esBaseTypePic, L = 100 })).ToArray());
        var c = await _app.LoggedIn();
        var (kk, rcId, _, _) = New(ref st, tmp, css, 4 + more.Length);
        var pngs = Enumerable.Range(1, 1 + more.Length).Select(w => { using var bmp = new System.Drawing.Bitmap(w, 1); var ms = new MemoryStream(); bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); return ms.ToArray(); }).ToArray();
        byte[] png = pngs[0], txt = System.Text.Encoding.ASCII.GetBytes("high tide at six");
        var cells = "{\"t\":0,\"r\":1,\"c\":0,\"v\":\"Pier\"}";
        foreach (var (bytes, name, col, op, type) in new[] { (png, "crate.png", 2, "InsertImage", "pic"), (txt, "tide.txt", 3, "InsertFile", "link") }
            .Concat(pngs.Skip(1).Select((p, i) => (p, "crate.png", i + 4, "InsertImage", "pic"))))
        {
            var form = new System.Net.Http.MultipartFormDataContent { { new System.Net.Http.ByteArrayContent(bytes), "file", name } };
            foreach (var (k, v) in new[] { ("OpType", op), ("ExtraParas", $"r{col}|0-1-{col}-{col + 4}"), ("fldId", rtt.Fields[col].Id.ToString()), ("kk", kk) })
                form.Add(new System.Net.Http.StringContent(v), k);
            var up = Newtonsoft.Json.Linq.JObject.Parse(await (await c.PostAsync("/api/RepFile/FileUpload", form)).Content.ReadAsStringAsync());
            var upd = await WebApp.Post(c, "/api/RepCase/UpdateFile", ("kk", kk), ("type", type), ("sh", "0"), ("r", "1"), ("c", col.ToString()), ("vpath", (string)up["data"]["pth"]), ("disp", ""));
            Assert.True(0 == (int)upd["ret"], upd.ToString());
            cells += ",{\"t\":0,\"r\":1,\"c\":" + col + ",\"v\":\"" + upd["data"]["val"] + "\"}";
        }
        Assert.True(0 == (int)(await WebApp.Post(c, "/api/RepCase/Verify", ("kk", kk), ("data", "[" + cells + "]")))["ret"]);
        var saved = await WebApp.Post(c, "/api/RepCase/CaseSave", ("kk", kk), ("submit", "btnSave"), ("sNextWfts", ""), ("hidMbHasNextTask", "0"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        string held = "" + TestDb.Scalar("es_web", $"select concat_ws(' ', chart, log, {string.Join(", ", more)}) from esapp1.berth76 where ExcelServerRcId = '{rcId}'");
        Assert.Matches("^P[0-9]+ L[0-9]+( P[0-9]+){" + more.Length + "}$", held);
        var nos = held.Split(' ');
        var pic = await WebApp.Post(c, "/api/File/GetPic", ("no", nos[0]), ("tk", EsWeb::EsWeb.Util.Md5(nos[0] + st.loginInfo.sesId)));
        Assert.Equal(png, await c.GetByteArrayAsync("/" + (string)pic["data"]["path"]));
        Assert.Equal(txt, await c.GetByteArrayAsync($"/api/Form/GetPicLink?type=2&no={nos[1]}&tk=" + EsWeb::EsWeb.Util.Md5(nos[1] + st.loginInfo.sesId)));
        var picNos = nos.Skip(2).Prepend(nos[0]).ToArray();
        for (int round = 0; round < 2; round++)
            for (int i = 0; i < pngs.Length; i++)
            {
                string no = picNos[i], tk = EsWeb::EsWeb.Util.Md5(no + st.loginInfo.sesId);
                Assert.Equal(pngs[i], await c.GetByteArrayAsync($"/api/Form/GetPicLink?type=1&no={no}&tk={tk}"));
                var wps = await WebApp.Post(c, "/api/RepCase/WpsGetPicLink", ("no", no), ("tk", tk), ("type", "1"));
                var fill = await WebApp.Post(c, "/api/RepCase/FillFileOrPic", ("kk", kk), ("sh", "0"), ("r", "1"), ("c", (i == 0 ? 2 : i + 3).ToString()), ("tk", tk), ("no", no));
                foreach (var path in new[] { wps["data"]["path"], fill["data"]["vpath"] })
                    Assert.Equal(pngs[i], await c.GetByteArrayAsync("/" + path));
                Assert.Equal(pngs[i].Length, (int)(await WebApp.Post(c, "/api/File/GetMultiFiles", ("no", no), ("tk", tk)))["data"]["list"][0]["size"]);
            }
    }

    /// <summary>A form's dropdowns: "Hues" (red, green, blue) and "OsloSup" (the SCode of the Suppliers whose City is Oslo),
    /// saved as standards (Component/SaveStdDropdown) and bound to Colour and Picked (TmpDesign/SaveStd), give a new case's form
    /// their values (case_dd_v, which the form's dropdowns are read from, GetCboDatas).</summary>
    [Fact]
    public async System.Threading.Tasks.Task ANewCasesDropdownsGiveTheirValues()
    {
        var st = _app.St;
        var c = await _app.LoggedIn();
        var sup = Tmp("Suppliers", out ESRtTable supRtt, out _, new ESCore.ESRtField { Name = "SCode", RealName = "SCode", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)", IsPk = true },
            new ESCore.ESRtField { Name = "City", RealName = "City", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)" });
        await WebFormTests.Import(c, sup.RtId, supRtt, "Suppliers", new[] { new[] { "SCode", "City" }, new[] { "Nut", "Oslo" }, new[] { "Bolt", "Bergen" }, new[] { "Pin", "Oslo" } });
        var tmp = Tmp("Orders", out ESRtTable rtt, out string css, new ESCore.ESRtField { Name = "Colour", RealName = "Colour", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20 },
            new ESCore.ESRtField { Name = "Picked", RealName = "Picked", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50 });
        var stds = new List<string>();
        foreach (var (name, fld, ds) in new[] { ("Hues", 2, new[] { ("ds.DsType", "0"), ("valSet[0].Val", "red"), ("valSet[1].Val", "green"), ("valSet[2].Val", "blue") }),
            ("OsloSup", 3, new[] { ("ds.DsType", "1"), ("ds.DtId", supRtt.DtId.ToString()), ("ds.DtName", "Suppliers"), ("vFldId", supRtt.Fields[2].BaseFldId.ToString()), ("vFldName", "SCode"), ("ds.DtFilter", "Suppliers.City = 'Oslo'") }) })
        {
            var saved = await WebApp.Post(c, "/api/Component/SaveStdDropdown", new[] { ("id", "0"), ("name", name), ("parent", "0"), ("otherCanUpd", "true") }.Concat(ds).ToArray());
            Assert.True(0 == (int)saved["ret"], saved.ToString());
            string std = (string)(await WebApp.Post(c, "/api/Component/GetStdAll", ("type", ((int)CESEnum_StdType.StdDropDown).ToString()), ("parent", "0")))["data"].Single(s => (string)s["name"] == name)["id"];
            var bound = await WebApp.Post(c, "/api/TmpDesign/SaveStd", ("no", "-1"), ("RttId", rtt.Id.ToString()), ("RtfId", rtt.Fields[fld].Id.ToString()),
                ("postJson", "{\"StdId\":" + std + ",\"StdType\":" + (int)CESEnum_StdType.StdDropDown + "}"));
            Assert.True(0 == (int)bound["ret"], bound.ToString());
            stds.Add(std);
        }
        var (kk, _, local, _) = New(ref st, tmp, css, 4);
        var rs = local.ExecQuery($"select cboName, v from case_dd_v where kk = '{kk}'");
        var vals = new List<string>();
        for (; !rs.eof; rs.MoveNext()) vals.Add(rs.get_fieldsText(0) + " " + rs.get_fieldsText(1));
        Assert.Equal(new[] { stds[0] + "_0 red", stds[0] + "_0 green", stds[0] + "_0 blue", stds[1] + "_0 Nut", stds[1] + "_0 Pin" }, vals);
    }

    /// <summary>A save the database refuses: a Crew case whose Code another case has (a unique index, Component/SaveDtIndex),
    /// one whose Note is longer than its 10 characters and one whose two rows (of a table by rows, written together) have the same Goods
    /// (a unique index) are refused by RepCase/CaseSave with the database's error, and leave no saved case.</summary>
    [Fact]
    public async System.Threading.Tasks.Task ACaseTheDatabaseRefusesIsNotSaved()
    {
        var st = _app.St;
        var tmp = Tmp("Crew", out ESRtTable rtt, out string css, new ESCore.ESRtField { Name = "Code", RealName = "Code", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20 },
            new ESCore.ESRtField { Name = "Note", RealName = "Note", BaseType = CESEnum_BaseType.esBaseTypeString, L = 10 });
        var det = Rows(tmp);
        var c = await _app.LoggedIn();
        foreach (var (t, f) in new[] { (rtt, 2), (det, 0) })
        {
            var idx = await WebApp.Post(c, "/api/Component/SaveDtIndex", ("id", t.DtId.ToString()), ("list[0].Id", "0"), ("list[0].Name", "IX_" + t.Name), ("list[0].IsUnique", "true"),
                ("list[0].IdxFlds[0].FldId", t.Fields[f].BaseFldId.ToString()), ("list[0].IdxFlds[0].OrderBy", ((int)CESEnum_OrdType.eOrderByAsc).ToString()));
            Assert.True(0 == (int)idx["ret"], idx.ToString());
        }
        await Saved(c, tmp, css, 7, (1, 0, "Ann"), (1, 2, "S1"), (1, 3, "ok"));
        foreach (var (code, note, goods, err) in new[] { ("S1", "ok", "Tea", "duplicate key"), ("S2", "nineteen characters", "Tea", "too long"), ("S3", "ok", "Rice", "duplicate key") })
        {
            var (kk, rcId, _, _) = New(ref st, tmp, css, 7);
            var verified = await WebApp.Post(c, "/api/RepCase/Verify", ("kk", kk), ("data", $"[{{\"t\":0,\"r\":1,\"c\":0,\"v\":\"Bob\"}},{{\"t\":0,\"r\":1,\"c\":2,\"v\":\"{code}\"}},{{\"t\":0,\"r\":1,\"c\":3,\"v\":\"{note}\"}},"
                + $"{{\"t\":0,\"r\":3,\"c\":0,\"v\":\"Rice\"}},{{\"t\":0,\"r\":4,\"c\":0,\"v\":\"{goods}\"}}]"));
            Assert.True(0 == (int)verified["ret"], verified.ToString());
            var saved = await WebApp.Post(c, "/api/RepCase/CaseSave", ("kk", kk), ("submit", "btnSave"), ("sNextWfts", ""), ("hidMbHasNextTask", "0"));
            Assert.True(0 != (int)saved["ret"] && ((string)saved["msg"]).Contains(err), saved.ToString());
            Assert.Equal("-1", "" + TestDb.Scalar("es_web", $"select State from esapp1.ES_RepCase where RcId = '{rcId}'")); // unsaved, as CaseNew left it
        }
        Assert.Equal("Ann S1", TestDb.Scalar("es_web", "select string_agg(item || ' ' || code, ',') from esapp1.crew"));
    }

    /// <summary>A field added to a template that has cases, as the designer's save adds it (ESRtTableRepo.UpdateFlds: its column
    /// added to the case tables by DBHelper.AddFld's block): a new case saves it, and the old case opens (cESM.CaseOpen behind the
    /// template permit) and is listed with the new one (Form/GetData).</summary>
    [Fact]
    public async System.Threading.Tasks.Task AFieldAddedToATemplateWithCasesIsSavedAndTheOldCasesOpen()
    {
        var st = _app.St;
        var tmp = Tmp("Adds", out ESRtTable rtt, out _);
        var c = await _app.LoggedIn();
        string old = CaseEngineTests.SaveCase(st, tmp, rtt, "web_adds", "Pen", 3);
        rtt.Fields.Add(new ESCore.ESRtField { Name = "Phone", RealName = "Phone", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)", DtName = rtt.Name,
            SheetId = 1, Rf = 2, Rt = 2, Cf = 3, Ct = 3 }); // as the designer's save makes it (FromXml), in its cell
        var repo = new ESDCore.ESRtTableRepo();
        repo.Connect(st);
        Assert.True(repo.UpdateFlds(ref rtt, true), repo.ErrDescription);
        string css = "<WebContent ver=\"1.1\"><bk><sh i=\"1\" n=\"Adds\" rn=\"2\" cn=\"3\"><att><standard height=\"15\" width=\"80\"/></att></sh></bk><cs><cssh i=\"1\"/></cs><css/><sts/></WebContent>";
        string rcId = await Saved(c, tmp, css, 3, (1, 0, "Ink"), (1, 2, "555"));
        Assert.Equal("Ink 555", TestDb.Scalar("es_web", $"select item || ' ' || phone from esapp1.adds where ExcelServerRcId = '{rcId}'"));
        var esm = new cESM();
        esm.Connect(st);
        Assert.True(esm.CheckIn(old, ""), esm.ErrDescription);
        st.webLocalDBKey = st.loginInfo.sesId + " " + st.db;
        esm.Connect(st, "", st.webLocalDBKey);
        bool readOnly = false;
        Assert.True(esm.MarkOpen(old, "", false, ref readOnly), esm.ErrDescription);
        var opened = new cOpenResult();
        Assert.True(esm.CaseOpen(ref opened, old, false), esm.ErrDescription);
        var list = await WebApp.Post(c, "/api/Form/GetData", ("rtId", tmp.RtId));
        Assert.True(0 == (int)list["ret"], list.ToString());
        Assert.Equal("Ink 555,Pen ", string.Join(",", list["data"]["data"].Select(r => r["item"] + " " + r["phone"]).OrderBy(r => r)));
    }

    /// <summary>Field rights in the opened form: with the rights saved by Module/SaveTmpAuth (Secret hidden from eve, only Item,
    /// Qty and Note fillable by fay), a new case's form (cESM.CaseNew behind the template permit) and an opened one's (CaseOpen) hide
    /// Secret from eve and lock it for fay.</summary>
    [Fact]
    public async System.Threading.Tasks.Task TheFormHidesAndLocksTheFieldsOfTheUsersRights()
    {
        var st = _app.St;
        var tmp = Tmp("Rights", out ESRtTable rtt, out _, new ESCore.ESRtField { Name = "Note", RealName = "Note", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20 },
            new ESCore.ESRtField { Name = "Secret", RealName = "Secret", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20 });
        int eve = WebWorkTests.NewUser(st, "eve"), fay = WebWorkTests.NewUser(st, "fay");
        var c = await _app.LoggedIn();
        string secret = $"{rtt.Id}:{rtt.Fields[3].Id}";
        var auths = new List<(string, string)> { ("rtId", tmp.RtId) };
        foreach (var (k, uid, name, fld, val) in new[] { (0, 1, "Admin", "", ""), (1, eve, "eve", "HiddenFlds", rtt.Fields[3].Id.ToString()), (2, fay, "fay", "FillFlds", string.Join(",", rtt.Fields.Take(3).Select(f => f.Id))) })
            auths.AddRange(new[] { ($"auths[{k}].AuthBy", "1"), ($"auths[{k}].Id", uid.ToString()), ($"auths[{k}].Name", name), ($"auths[{k}].R", "true"), ($"auths[{k}].C", "true"),
                ($"auths[{k}].U", "true"), ($"auths[{k}].{fld}", val) }.Where(a => a.Item1 != $"auths[{k}]."));
        var saved = await WebApp.Post(c, "/api/Module/SaveTmpAuth", auths.ToArray());
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        string rcId = CaseEngineTests.SaveCase(st, tmp, rtt, "web_rights", "Pen", 3);
        var closer = new cESM();
        closer.Connect(st);
        Assert.True(closer.CheckIn(rcId, ""), closer.ErrDescription); // its form closed after its save
        foreach (var (uid, login, hides, locks) in new[] { (eve, "eve", secret, ""), (fay, "fay", "", rtt.Fields[3].Id.ToString()) })
        {
            await _app.LoggedIn(uid, login);
            st.loginInfo.userId = uid;
            st.webLocalDBKey = st.loginInfo.sesId + " " + st.db;
            var esm = new cESM();
            esm.Connect(st, "", st.webLocalDBKey);
            string file = "", newId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
            int wftId = 0;
            bool logout = false, readOnly = false;
            Assert.True(esm.CaseNew(tmp.RtId, ref file, ref newId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), esm.ErrDescription);
            Assert.Equal((hides, locks), (hidden, lockFlds));
            Assert.True(esm.MarkOpen(rcId, "", false, ref readOnly), esm.ErrDescription);
            var opened = new cOpenResult();
            Assert.True(esm.CaseOpen(ref opened, rcId, false), esm.ErrDescription);
            Assert.Equal((hides, locks), (opened.hideFlds, opened.lockFlds));
            Assert.True(esm.CheckIn(rcId, ""), esm.ErrDescription);
        }
    }

    /// <summary>Hidden fields of three rights of gus's (Module/SaveTmpAuth: his own hides Item, his roles' hide Note and Secret): no field is
    /// hidden by all three, so his rights on the template (cTmpRepo.GetUserAuthData_) hide none.</summary>
    [Fact]
    public async System.Threading.Tasks.Task AFieldIsHiddenOnlyWhereEveryRightHidesIt()
    {
        var st = _app.St;
        var tmp = Tmp("Rights3", out ESRtTable rtt, out _, new ESCore.ESRtField { Name = "Note", RealName = "Note", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20 },
            new ESCore.ESRtField { Name = "Secret", RealName = "Secret", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20 });
        int gus = WebWorkTests.NewUser(st, "gus");
        var roles = new VELTATRA.ESRoleRepo();
        roles.Connect(st);
        var r = new[] { "Notes", "Secrets" }.Select(name => new GARNEDOR.VeltaTra.ESRole { Name = name }).ToArray();
        foreach (var role in r)
        {
            role.Users.Add(new GARNEDOR.VeltaTra.ESRoleUser { UserId = gus });
            Assert.True(roles.Save(role), roles.ErrDescription);
        }
        var auths = new List<(string, string)> { ("rtId", tmp.RtId) };
        foreach (var (k, by, id, fld) in new[] { (0, 1, gus, 0), (1, 0, r[0].Id, 2), (2, 0, r[1].Id, 3) })
            auths.AddRange(new[] { ($"auths[{k}].AuthBy", by.ToString()), ($"auths[{k}].Id", id.ToString()), ($"auths[{k}].R", "true"),
                ($"auths[{k}].HiddenFlds", rtt.Fields[fld].Id.ToString()) });
        var saved = await WebApp.Post(await _app.LoggedIn(), "/api/Module/SaveTmpAuth", auths.ToArray());
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var repo = new cTmpRepo();
        repo.Connect(st);
        string hidden = "";
        var acl = new cUserTmpAcl();
        repo.GetUserAuthData_(tmp.RtId, gus, 0, ref hidden, ref acl);
        Assert.Equal("", hidden);
    }

    /// <summary>RepCase/CaseNew's write right, as Module/SaveTmpAuth saves the rights: wcal, granted C, passes it and stops at
    /// the template permit (R84217); wrod, granted R only, and wnob, granted nothing, are refused (R80716).</summary>
    [Fact]
    public async System.Threading.Tasks.Task ANewCaseIsOpenedOnlyForTheUsersWhoMayWriteIt()
    {
        var st = _app.St;
        var tmp = Tmp("Writes", out _, out _);
        int cal = WebWorkTests.NewUser(st, "wcal"), rod = WebWorkTests.NewUser(st, "wrod"), nob = WebWorkTests.NewUser(st, "wnob");
        await WebFormTests.Grant(await _app.LoggedIn(), tmp.RtId, ("auths[0].AuthBy", "1"), ("auths[0].Id", cal.ToString()), ("auths[0].C", "true"),
            ("auths[1].AuthBy", "1"), ("auths[1].Id", rod.ToString()), ("auths[1].R", "true"));
        foreach (var (uid, login, msg) in new[] { (cal, "wcal", "Undefined Resource R84217"), (rod, "wrod", "当前用户没有权限"), (nob, "wnob", "当前用户没有权限") })
        {
            var made = await WebApp.Post(await _app.LoggedIn(uid, login), "/api/RepCase/CaseNew", ("rtId", tmp.RtId));
            Assert.True(-1 == (int)made["ret"] && msg == (string)made["msg"], login + made);
        }
    }

    /// <summary>A change the database refuses: the opened Roster70 case of B-702 (MarkOpen, CaseOpen behind the template permit),
    /// its Badge (a unique index, Component/SaveDtIndex) changed to B-701, which another case holds, is refused by RepCase/CaseSave with the
    /// database's error and keeps B-702 (BOTable.UpdateByFilter); a computed field of Roster70 renamed (TmpDesign/SaveAttchComputeField) past
    /// its column's 100 characters is refused with the database's error and keeps its name (BOTable.Update2DB).</summary>
    [Fact]
    public async System.Threading.Tasks.Task AChangeTheDatabaseRefusesIsNotAnsweredAsSaved()
    {
        var st = _app.St;
        var tmp = Tmp("Roster70", out ESRtTable rtt, out string css, new ESCore.ESRtField { Name = "Badge", RealName = "Badge", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20 });
        var c = await _app.LoggedIn();
        var idx = await WebApp.Post(c, "/api/Component/SaveDtIndex", ("id", rtt.DtId.ToString()), ("list[0].Id", "0"), ("list[0].Name", "IX_Roster70"), ("list[0].IsUnique", "true"),
            ("list[0].IdxFlds[0].FldId", rtt.Fields[2].BaseFldId.ToString()), ("list[0].IdxFlds[0].OrderBy", ((int)CESEnum_OrdType.eOrderByAsc).ToString()));
        Assert.True(0 == (int)idx["ret"], idx.ToString());
        await Saved(c, tmp, css, 3, (1, 0, "Even"), (1, 2, "B-701"));
        string rcId = await Saved(c, tmp, css, 3, (1, 0, "Odd"), (1, 2, "B-702"));
        var esm = new cESM();
        esm.Connect(st);
        Assert.True(esm.CheckIn(rcId, ""), esm.ErrDescription); // the form closed after its save
        string kk = Opened(ref st, tmp, css, rcId, 3, "Odd", "", "B-702");
        var verified = await WebApp.Post(c, "/api/RepCase/Verify", ("kk", kk), ("data", "[{\"t\":0,\"r\":1,\"c\":2,\"v\":\"B-701\"}]"));
        Assert.True(0 == (int)verified["ret"], verified.ToString());
        var saved = await WebApp.Post(c, "/api/RepCase/CaseSave", ("kk", kk), ("submit", "btnSave"), ("sNextWfts", ""), ("hidMbHasNextTask", "0"));
        Assert.True(0 != (int)saved["ret"] && ((string)saved["msg"]).Contains("duplicate key"), saved.ToString());
        Assert.Equal("B-702", TestDb.Scalar("es_web", $"select badge from esapp1.roster70 where ExcelServerRcId = '{rcId}'"));
        var twice = await WebApp.Post(c, "/api/TmpDesign/SaveAttchComputeField", ("id", "0"), ("rttId", rtt.Id.ToString()), ("name", "Twice"), ("expr", "Roster70.Qty * 2"));
        Assert.True(0 == (int)twice["ret"], twice.ToString());
        var renamed = await WebApp.Post(c, "/api/TmpDesign/SaveAttchComputeField", ("id", (string)twice["data"]["id"]), ("rttId", rtt.Id.ToString()), ("name", new string('T', 101)), ("expr", "Roster70.Qty * 2"));
        Assert.True(0 != (int)renamed["ret"] && ((string)renamed["msg"]).Contains("too long"), renamed.ToString());
        Assert.Equal("Twice", TestDb.Scalar("es_web", $"select name from esapp1.ES_AttchFld where Id = {(string)twice["data"]["id"]}"));
    }

    /// <summary>Attached fields right after their save: Attach70's case list (Form/GetData) read first, then STel (Sup70's Tel of the
    /// same SCode, TmpDesign/SaveAttchJoinFields) saved: the list gives it; Total (Qty * Cost, SaveAttchComputeField) saved: the list and the
    /// case's detail (GetDetail) give both; Total put before STel (SaveAttchFieldOrds): the list gives it before STel.</summary>
    [Fact]
    public async System.Threading.Tasks.Task AttachedFieldsReachTheListAndTheCaseRightAfterTheirSave()
    {
        var c = await _app.LoggedIn();
        var sup = Tmp("Sup70", out ESRtTable supRtt, out _, new ESCore.ESRtField { Name = "SCode", RealName = "SCode", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)", IsPk = true },
            new ESCore.ESRtField { Name = "Tel", RealName = "Tel", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)" });
        await WebFormTests.Import(c, sup.RtId, supRtt, "Sup70", new[] { new[] { "SCode", "Tel" }, new[] { "V1", "555-0101" } });
        var tmp = Tmp("Attach70", out ESRtTable rtt, out string css, new ESCore.ESRtField { Name = "SCode", RealName = "SCode", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20 },
            new ESCore.ESRtField { Name = "Cost", RealName = "Cost", BaseType = CESEnum_BaseType.esBaseTypeNum });
        string rcId = await Saved(c, tmp, css, 4, (1, 0, "Gear"), (1, 1, "4"), (1, 2, "V1"), (1, 3, "3"));
        async System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JObject> Listed()
        {
            var list = await WebApp.Post(c, "/api/Form/GetData", ("rtId", tmp.RtId));
            Assert.True(0 == (int)list["ret"], list.ToString());
            return (Newtonsoft.Json.Linq.JObject)list["data"]["data"].Single();
        }
        var cleared = await WebApp.Post(c, "/api/TmpDesign/ClearStd", ("RtfId", rtt.Fields[3].Id.ToString())); // a design save: the template's version 1, as a designed one's
        Assert.True(0 == (int)cleared["ret"], cleared.ToString());
        await Listed();
        string tid = rtt.Id.ToString();
        var join = await WebApp.Post(c, "/api/TmpDesign/SaveAttchJoinFields", ("id", "0"), ("rttId", tid), ("dt", "Sup70"), ("conds[0].Left", "Sup70.SCode"), ("conds[0].Op", "="),
            ("conds[0].Right", "Attach70.SCode"), ("flds[0].Name", "STel"), ("flds[0].Expr", "Sup70.Tel"));
        Assert.True(0 == (int)join["ret"], join.ToString());
        Assert.Equal("555-0101", (string)(await Listed())["stel"]);
        var total = await WebApp.Post(c, "/api/TmpDesign/SaveAttchComputeField", ("id", "0"), ("rttId", tid), ("name", "Total"), ("expr", "Attach70.Qty * Attach70.Cost"));
        Assert.True(0 == (int)total["ret"], total.ToString());
        var row = await Listed();
        Assert.Equal("Gear 555-0101 12", $"{row["item"]} {row["stel"]} {row["total"]}");
        var detail = await WebApp.Post(c, "/api/Form/GetDetail", ("rtId", tmp.RtId), ("rcId", rcId), ("wiId", ""), ("tabId", "0"));
        Assert.True(0 == (int)detail["ret"], detail.ToString());
        var shown = detail["data"]["data"].Single();
        Assert.Equal("Gear 555-0101 12", $"{shown["item"]} {shown["stel"]} {shown["total"]}");
        string stel = "" + TestDb.Scalar("es_web", $"select Id from esapp1.ES_AttchFld where RttId = {tid} and Name = 'STel'");
        var ords = await WebApp.Post(c, "/api/TmpDesign/SaveAttchFieldOrds", ("rttId", tid), ("ords[0].Id", (string)total["data"]["id"]), ("ords[0].No", "5"), ("ords[1].Id", stel), ("ords[1].No", "6"));
        Assert.True(0 == (int)ords["ret"], ords.ToString());
        Assert.Equal("total,stel", string.Join(",", (await Listed()).Properties().Select(p => p.Name).Where(n => n == "total" || n == "stel")));
    }

    /// <summary>A rule of tmp that its start condition sets off (Op 1), saved by the designer's route (TmpDesign/SaveQry or SaveRuleProcedure)
    /// with rule's fills into dest, reading the tables from: its id.</summary>
    async System.Threading.Tasks.Task<string> Rule(System.Net.Http.HttpClient c, string route, VeltaTra.cTmp tmp, Enum_RuleType type, JObject rule, ESRtTable dest, params ESRtTable[] from)
    {
        rule["Op"] = "1";
        var saved = await WebApp.Post(c, "/api/TmpDesign/" + route, ("rtId", tmp.RtId), ("ruleId", ""), ("ruleType", ((int)type).ToString()), ("rule", System.Web.HttpUtility.UrlEncode(rule.ToString())),
            ("conds", "[]"), ("tabs", new JArray(from.Select(t => new JObject { ["Id"] = t.DtId, ["Name"] = t.Name })).ToString()),
            ("fillMannerInfo", new JObject { ["RttIdDest"] = dest.Id, ["DtNameDest"] = dest.Name, ["DestTabStyle"] = (int)dest.Style }.ToString()));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        return (string)TestDb.Scalar("es_web", $"select RuleId from esapp1.ES_Rules where RtId = '{tmp.RtId}' and RuleName = '{rule["RuleName"]}'");
    }

    /// <summary>The rules (ids) applied (RepCase/ApplyRules) to the case kk once the form has the cells (RepCase/Verify).</summary>
    static async System.Threading.Tasks.Task<JObject> Applied(System.Net.Http.HttpClient c, string kk, string cells, params string[] rules)
    {
        Assert.True(0 == (int)(await WebApp.Post(c, "/api/RepCase/Verify", ("kk", kk), ("data", cells)))["ret"]);
        return await WebApp.Post(c, "/api/RepCase/ApplyRules", rules.Select((r, i) => ($"rules[{i}]", r)).Prepend(("kk", kk)).Prepend(("useBy", "first")).ToArray());
    }

    /// <summary>The case kk saved (RepCase/CaseSave) once the form's cells are in the local store (RepCase/Verify), as the form saves it.</summary>
    static async System.Threading.Tasks.Task VerifiedAndSaved(System.Net.Http.HttpClient c, string kk)
    {
        Assert.True(0 == (int)(await WebApp.Post(c, "/api/RepCase/Verify", ("kk", kk)))["ret"]);
        var saved = await WebApp.Post(c, "/api/RepCase/CaseSave", ("kk", kk), ("submit", "btnSave"), ("sNextWfts", ""), ("hidMbHasNextTask", "0"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
    }

    /// <summary>Fills of a rule: each the destination field (of dest) and the expression, the order for a query's rows.</summary>
    static JArray Fills(ESRtTable dest, params (int fld, string expr, CESEnum_OrdType ord)[] fills) =>
        new JArray(fills.Select(f => new JObject { ["RtfIdDest"] = dest.Fields[f.fld].Id, ["FldName"] = dest.Fields[f.fld].Name, ["Expr"] = f.expr,
            ["Ord"] = (int)f.ord, ["BaseType"] = (int)dest.Fields[f.fld].BaseType }));

    /// <summary>Query rules of Order10 (TmpDesign/SaveQry), where Stock10.Item = Order10.Item: HeadFill (Qty, Price) and RowsFill (Goods, Crates,
    /// Weight of Stock10Rows, the top 2 by Crates descending, into Order10's rows). The Item's change to Bolt (RepCase/RequestCal) and
    /// RepCase/ApplyRules for Nut on a second form that Bolt filled fill the head and the rows on the form, saved with each case as the rules left it.</summary>
    [Fact]
    public async System.Threading.Tasks.Task QueryRulesFillTheHeadAndTheRowsOfAForm()
    {
        var st = _app.St;
        ESCore.ESRtField Price() => new ESCore.ESRtField { Name = "Price", RealName = "Price", BaseType = CESEnum_BaseType.esBaseTypeNum };
        var stock = Tmp("Stock10", out ESRtTable sh, out string stockCss, Price());
        var sr = Rows(stock);
        var order = Tmp("Order10", out ESRtTable oh, out string css, Price());
        var or = Rows(order);
        var c = await _app.LoggedIn();
        await Saved(c, stock, stockCss, 6, (1, 0, "Bolt"), (1, 1, "100"), (1, 2, "25"), (3, 0, "Tape"), (3, 1, "4"), (3, 2, "1"), (4, 0, "Glue"), (4, 1, "6"), (4, 2, "2"), (5, 0, "Rope"), (5, 1, "8"), (5, 2, "3"));
        await Saved(c, stock, stockCss, 6, (1, 0, "Nut"), (1, 1, "50"), (1, 2, "8"), (3, 0, "Pin"), (3, 1, "3"), (3, 2, "1"));
        JObject Qry(string name) => new JObject { ["RuleName"] = name, ["FilterCond"] = "Stock10.Item = Order10.Item", ["StartCondText"] = "Order10.Item <> \"\"" };
        string head = await Rule(c, "SaveQry", order, Enum_RuleType.eRuleQry, new JObject(Qry("HeadFill")) { ["FillManner"] = Fills(oh, (1, "Stock10.Qty", 0), (2, "Stock10.Price", 0)) }, oh, sh);
        string rows = await Rule(c, "SaveQry", order, Enum_RuleType.eRuleQry, new JObject(Qry("RowsFill")) { ["TopN"] = 2,
            ["FillManner"] = Fills(or, (0, "Stock10Rows.Goods", 0), (1, "Stock10Rows.Crates", CESEnum_OrdType.eOrderByDesc), (2, "Stock10Rows.Weight", 0)) }, or, sh, sr);
        foreach (var item in new[] { "Bolt", "Nut" })
        {
            var (kk, rcId, _, book) = New(ref st, order, css, 6);
            book.xlBookData.sheets = new List<sheet> { new sheet() }; // its sheet, where the form shows what the rules filled
            string Cell(string v) => "[{\"t\":0,\"r\":1,\"c\":0,\"v\":\"" + v + "\"}]";
            var filled = await WebApp.Post(c, "/api/RepCase/RequestCal", ("kk", kk), ("useBy", "first"), ("t", "0"), ("r", "1"), ("c", "0"), ("auto", "2"), ("data", Cell("Bolt")));
            if (item == "Nut") filled = await Applied(c, kk, Cell(item), head, rows); // Bolt's two rows filled again with Nut's one
            Assert.True(0 == (int)filled["ret"], filled.ToString());
            await VerifiedAndSaved(c, kk);
            Assert.Equal(item == "Bolt" ? "100 25 Rope|8|3,Glue|6|2" : "50 8 Pin|3|1",
                TestDb.Scalar("es_web", $"select qty::float || ' ' || price::float from esapp1.order10 where ExcelServerRcId = '{rcId}'") + " " + await Detail(c, order, rcId, or));
        }
    }

    /// <summary>Procedure rules of Furnace10 on functions of the user's own in the application database: heat10 and lots10 read by the
    /// designer (TmpDesign/GetSqlObjectInfo) with their parameters and columns and saved (SaveRuleProcedure) as HeatByProc (Heat from
    /// heat10(Furnace10.Charge)) and LotsByProc (the rows from lots10), log10 as LogByProc (run at the save, it = Item, h = Charge * 10 + 5).
    /// The Charge's change to 3 (RepCase/RequestCal) fills Heat 35 and the rows L1|3, L2|6, and the save logs Ore 35 in heatlog10;
    /// on a second form that Charge 3 filled, RepCase/ApplyRules for Charge 4 saves Heat 45 and the one row L1|4.</summary>
    [Fact]
    public async System.Threading.Tasks.Task ProcedureRulesRunTheUsersFunctions()
    {
        TestDb.Scalar("es_web", "create or replace function esapp1.heat10(ch numeric) returns numeric language sql as 'select ch * 10 + 5';"
            + "create or replace function esapp1.lots10(ch numeric) returns table(lot varchar, n numeric) language sql as $$ select 'L1'::varchar, ch union all select 'L2', 2 * ch where ch < 4 $$;"
            + "create table if not exists esapp1.heatlog10 (it varchar(50), h numeric);"
            + "create or replace function esapp1.log10(it varchar, h numeric) returns void language sql as 'insert into esapp1.heatlog10 values (it, h)'");
        var st = _app.St;
        ESCore.ESRtField Num(string n) => new ESCore.ESRtField { Name = n, RealName = n, BaseType = CESEnum_BaseType.esBaseTypeNum };
        var furnace = Tmp("Furnace10", out ESRtTable fh, out string css, Num("Charge"), Num("Heat"));
        var fr = Rows(furnace);
        var c = await _app.LoggedIn();
        async System.Threading.Tasks.Task<string> Proc(string name, string proc, Enum_RuleType type, string pars, string cols, ESRtTable dest, JArray fills, params string[] inputs)
        {
            var read = await WebApp.Post(c, "/api/TmpDesign/GetSqlObjectInfo", ("ruleId", ""), ("ruleType", ((int)type).ToString()), ("procName", proc));
            Assert.True(0 == (int)read["ret"], read.ToString());
            var rule = read["data"]["rule"];
            Assert.Equal((pars, cols), (string.Join(",", rule["paramSet"].Select(p => (string)p["name"])), (string)rule["sqlObjectInfo"]["recordsetCols"]));
            for (int i = 0; i < inputs.Length; i++) rule["paramSet"][i]["inputExpr"] = inputs[i];
            return await Rule(c, "SaveRuleProcedure", furnace, type, new JObject { ["RuleName"] = name, ["SqlObjectInfo"] = rule["sqlObjectInfo"], ["ParamSet"] = rule["paramSet"],
                ["FillManner"] = fills, ["RttIdDest"] = dest.Id, ["StartCondText"] = "Furnace10.Charge > 0" }, dest);
        }
        string heat = await Proc("HeatByProc", "heat10", Enum_RuleType.eRuleProcedureQry, "ch", "col", fh, Fills(fh, (3, "col", 0)), "Furnace10.Charge");
        string lots = await Proc("LotsByProc", "lots10", Enum_RuleType.eRuleProcedureQry, "ch", "lot,n", fr, Fills(fr, (0, "lot", 0), (1, "n", 0)), "Furnace10.Charge");
        await Proc("LogByProc", "log10", Enum_RuleType.eRuleProcedureExec, "it,h", "", fh, Fills(fh), "Furnace10.Item", "Furnace10.Charge * 10 + 5");
        var (kk, rcId, _, book) = New(ref st, furnace, css, 7);
        book.xlBookData.sheets = new List<sheet> { new sheet() }; // its sheet, where the form shows what the rules filled
        var cal = await WebApp.Post(c, "/api/RepCase/RequestCal", ("kk", kk), ("useBy", "first"), ("t", "0"), ("r", "1"), ("c", "2"), ("auto", "2"), ("data", "[{\"t\":0,\"r\":1,\"c\":0,\"v\":\"Ore\"},{\"t\":0,\"r\":1,\"c\":2,\"v\":\"3\"}]"));
        Assert.True(0 == (int)cal["ret"], cal.ToString());
        await VerifiedAndSaved(c, kk);
        async System.Threading.Tasks.Task<string> Kept(string id) => TestDb.Scalar("es_web", $"select heat::float from esapp1.furnace10 where ExcelServerRcId = '{id}'") + " " + await Detail(c, furnace, id, fr);
        Assert.Equal("35 L1|3|,L2|6|", await Kept(rcId));
        Assert.Equal("Ore 35", TestDb.Scalar("es_web", "select string_agg(it || ' ' || h::float, ',') from esapp1.heatlog10"));
        (kk, rcId, _, book) = New(ref st, furnace, css, 7);
        book.xlBookData.sheets = new List<sheet> { new sheet() };
        Assert.True(0 == (int)(await WebApp.Post(c, "/api/RepCase/RequestCal", ("kk", kk), ("useBy", "first"), ("t", "0"), ("r", "1"), ("c", "2"), ("auto", "2"), ("data", "[{\"t\":0,\"r\":1,\"c\":2,\"v\":\"3\"}]")))["ret"]);
        var applied = await Applied(c, kk, "[{\"t\":0,\"r\":1,\"c\":2,\"v\":\"4\"}]", heat, lots);
        Assert.True(0 == (int)applied["ret"], applied.ToString());
        await VerifiedAndSaved(c, kk);
        Assert.Equal("45 L1|4|", await Kept(rcId));
    }
}
