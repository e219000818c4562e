using System;
using System.Data;
using System.IO;
using System.Linq;
using NPOI.XSSF.UserModel;
using Xunit;

/// <summary>005's document jobs: exporting data to a spreadsheet (ExcelOperator), finding a Word template's fields (XmlWord).</summary>
public class DocumentTests
{
    [Fact]
    public void ATableIsExportedWithItsHeaderRowAndTypedCells()
    {
        var dt = new DataTable("Cases");
        dt.Columns.Add("Name", typeof(string));
        dt.Columns.Add("Filed", typeof(DateTime));
        dt.Rows.Add("first", new DateTime(2024, 3, 1));
        dt.Rows.Add(DBNull.Value, new DateTime(2024, 3, 2));
        string file = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N") + ".xlsx");

        new ExcelOperator().Export(dt, file);

        using var fs = File.OpenRead(file);
        var sheet = new XSSFWorkbook(fs).GetSheet("Cases");
        Assert.Equal("Name", sheet.GetRow(0).GetCell(0).StringCellValue);
        Assert.Equal("first", sheet.GetRow(1).GetCell(0).StringCellValue);
        Assert.Equal(NPOI.SS.UserModel.CellType.Blank, sheet.GetRow(2).GetCell(0).CellType);
        Assert.Equal(new DateTime(2024, 3, 2), sheet.GetRow(2).GetCell(1).DateCellValue);
        File.Delete(file);
    }

    /// <summary>The Word template designer (ModuleController.FindWordTbls): tags in the text make the simple
    /// table, tags in a table's row a row table; a tag used twice gives no tables and names the repeat.</summary>
    [Fact]
    public void AWordTemplatesTagsMakeItsTables()
    {
        static byte[] Docx(params string[] texts)
        {
            var doc = new NPOI.XWPF.UserModel.XWPFDocument();
            doc.CreateParagraph().CreateRun().SetText(texts[0]);
            var row = doc.CreateTable(1, 2).GetRow(0);
            row.GetCell(0).Paragraphs[0].CreateRun().SetText(texts[1]);
            row.GetCell(1).Paragraphs[0].CreateRun().SetText(texts[2]);
            using var ms = new MemoryStream();
            doc.Write(ms);
            return ms.ToArray();
        }
        string repeat = "";
        var tables = new ESCore.ESLibs.XmlWord(new MemoryStream(Docx("Customer {Name}", "{Item}", "{Qty}"))).MakeDataDefine("{", "}", false, ref repeat);
        Assert.Equal("", repeat);
        Assert.Equal(new[] { "simple:Name", "R1:Item,Qty" }, tables.Select(t => t.Name + ":" + string.Join(",", t.Fields.Select(f => f.Name))));
        tables = new ESCore.ESLibs.XmlWord(new MemoryStream(Docx("Customer {Name}", "{Name}", "{Qty}"))).MakeDataDefine("{", "}", false, ref repeat);
        Assert.Empty(tables);
        Assert.Equal("Name", repeat);
    }
}
