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
}
