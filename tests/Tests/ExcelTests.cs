using System;
using System.IO;
using NPOI.XSSF.UserModel;
using RenreLix;
using Xunit;

public class ExcelTests
{
    [Fact]
    public void TemplateIsFilledFromLayoutAndDataAndReadBack()
    {
        string dir = Path.Combine(Path.GetTempPath(), "xl-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string tmp = Path.Combine(dir, "tmp.xlsx");
        using (var book = new XSSFWorkbook())
        {
            book.CreateSheet("S1").CreateRow(0).CreateCell(0).SetCellValue("Name");
            using var fs = File.Create(tmp);
            book.Write(fs);
        }
        string ts = "<ts><t i=\"1\" s=\"1\" sh=\"1\" r1=\"1\" c1=\"2\" r2=\"2\" c2=\"2\">"
            + "<f i=\"11\" n=\"name\" r1=\"1\" c1=\"2\" r2=\"1\" c2=\"2\" bt=\"2\" isUrl=\"0\" nn=\"0\"/>"
            + "<f i=\"12\" n=\"qty\" r1=\"2\" c1=\"2\" r2=\"2\" c2=\"2\" bt=\"1\" isUrl=\"0\" nn=\"1\"/></t></ts>";
        var cln = new ESWebCln();
        cln.ExcelOption(tmp, dir, "out", "<tp>" + ts + "</tp>", "<rc><d><t i=\"1\" rn=\"1\"><r n=\"1\"><f i=\"11\" v=\"Widget\"/><f i=\"12\" v=\"42\"/></r></t></d></rc>");
        Assert.Equal(0, cln.ErrNumber);
        string back = new SaveByXl().GetXmls(ts, Path.Combine(dir, "out.xlsx"));
        Assert.Contains("<f i=\"11\" v=\"Widget\"", back);
        Assert.Contains("<f i=\"12\" v=\"42\"", back);
        Directory.Delete(dir, true);
    }
    // A row table from row 2 grows to three rows: the running sum in C2 moves with each row, and
    // the URL field becomes a web link without restyling the header cell A1 (same default style).
    [Fact]
    public void InsertedRowsShiftFormulasAndUrlFieldsGetTheirOwnLinkStyle()
    {
        string dir = Path.Combine(Path.GetTempPath(), "xl-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string tmp = Path.Combine(dir, "tmp.xlsx");
        using (var book = new XSSFWorkbook())
        {
            var sh = book.CreateSheet("S1");
            sh.CreateRow(0).CreateCell(0).SetCellValue("Site");
            sh.CreateRow(1).CreateCell(2).SetCellFormula("SUM(B1:B2)");
            sh.CreateRow(2).CreateCell(0).SetCellValue("End");
            using var fs = File.Create(tmp);
            book.Write(fs);
        }
        string ts = "<ts><t i=\"1\" s=\"2\" sh=\"1\" r1=\"2\" c1=\"1\" r2=\"2\" c2=\"2\">"
            + "<f i=\"11\" n=\"url\" r1=\"2\" c1=\"1\" r2=\"2\" c2=\"1\" bt=\"2\" isUrl=\"1\" merge=\"0\" hm=\"0\"/>"
            + "<f i=\"12\" n=\"qty\" r1=\"2\" c1=\"2\" r2=\"2\" c2=\"2\" bt=\"1\" isUrl=\"0\" merge=\"0\" hm=\"0\"/></t></ts>";
        var rc = new System.Text.StringBuilder("<rc><d><t i=\"1\" rn=\"3\">");
        for (int n = 1; n <= 3; n++) rc.Append($"<r n=\"{n}\"><f i=\"11\" v=\"http://example.com/{n}\"/><f i=\"12\" v=\"{n}\"/></r>");
        var cln = new ESWebCln();
        cln.ExcelOption(tmp, dir, "out", "<tp>" + ts + "</tp>", rc.Append("</t></d></rc>").ToString());
        Assert.Equal("", cln.ErrDesc);
        using (var fs = File.OpenRead(Path.Combine(dir, "out.xlsx")))
        {
            var sh = new XSSFWorkbook(fs).GetSheetAt(0);
            Assert.Equal("SUM(B2:B3)", sh.GetRow(2).GetCell(2).CellFormula);
            Assert.Equal(NPOI.SS.UserModel.HyperlinkType.Url, sh.GetRow(1).GetCell(0).Hyperlink.Type);
            Assert.Equal(NPOI.SS.UserModel.FontUnderlineType.None, sh.GetRow(0).GetCell(0).CellStyle.GetFont(sh.Workbook).Underline);
        }
        Directory.Delete(dir, true);
    }
}
