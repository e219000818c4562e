using System;
using System.Data;
using System.IO;
using NPOI.XSSF.UserModel;
using Xunit;

/// <summary>005's document jobs: exporting data to a spreadsheet (ExcelOperator).</summary>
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
}
