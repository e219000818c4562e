/*
 * Writes one DataTable, or every table of a DataSet, to an Excel file through NPOI. Each Export
 * call first puts a fresh workbook, chosen by the file extension, into the shared WorkBook field,
 * then fills one sheet per table, and Save then writes the workbook to disk. ExportDataTable and
 * Save need that field set first. Errors are rethrown to the caller.
 */
using System;
using System.Data;
using NPOI.SS.UserModel;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;

public class ExcelOperator
{
    private IWorkbook WorkBook;

    public ExcelOperator()
    { }

    public void Export(DataSet ds, string filePath)
    {
        try
        {
            // A new workbook per call means each Export replaces the file's content.
            CreateWorkBook(Path.GetExtension(filePath));
            for (int i = 0; i < ds.Tables.Count; i++)
            {
                ExportDataTable(ds.Tables[i]);
            }
            this.Save(filePath);
        }
        catch (Exception e)
        {
            throw e;
        }
    }

    public void Export(DataTable dt, string filePath)
    {
        try
        {
            CreateWorkBook(Path.GetExtension(filePath));
            ExportDataTable(dt);
            this.Save(filePath);
        }
        catch (Exception e)
        {
            throw e;
        }
    }
    private void ExportDataTable(DataTable dt)
    {
        // Sheets are named by TableName, and a table whose name already has a sheet is skipped, so
        // only the first of two same-named tables is written.
        ISheet sheet = WorkBook.GetSheet(dt.TableName);
        if (sheet != null) return;
        sheet = CreateWorkSheet(dt.TableName);
        IRow row;
        ICell cell;

        int colCount = dt.Columns.Count;
        int rowCount = dt.Rows.Count;

        // Row 0 holds the column names, and data row i goes to sheet row i+1.
        row = sheet.CreateRow(0);
        for (int j = 0; j < colCount; j++)
        {
            cell = row.CreateCell(j);
            cell.SetCellValue(dt.Columns[j].ColumnName);
        }
        for (int i = 0; i < rowCount; i++)
        {
            row = sheet.CreateRow(i + 1);

            for (int j = 0; j < colCount; j++)
            {
                cell = row.CreateCell(j);

                // A DBNull value leaves the created cell empty.
                if (dt.Rows[i][j] != DBNull.Value)
                {
                    switch (dt.Columns[j].DataType.ToString())
                    {
                        case "System.String":
                            cell.SetCellValue(dt.Rows[i][j].ToString());
                            break;
                        case "System.DateTime":
                            // Dates are stored as real dates with a yyyy/mm/dd display style;
                            // every other type, numbers included, is stored as its ToString text.
                            ICellStyle dateStyle = WorkBook.CreateCellStyle();
                            IDataFormat format = WorkBook.CreateDataFormat();
                            dateStyle.DataFormat = format.GetFormat("yyyy/mm/dd");
                            cell.SetCellValue(Convert.ToDateTime(dt.Rows[i][j]));
                            cell.CellStyle = dateStyle;
                            break;
                        default:
                            cell.SetCellValue(dt.Rows[i][j].ToString());
                            break;
                    }
                }
            }
        }

        for (int j = 0; j < colCount; j++)
        {
            sheet.AutoSizeColumn(j);
        }
    }
    private ISheet CreateWorkSheet(string sheetName)
    {
        return WorkBook.CreateSheet(sheetName);
    }

    private void CreateWorkBook(string fileExtension)
    {
        // Only the exact lower-case .xlsx extension gives an XSSF workbook; any other extension,
        // including .XLSX, gives the older HSSF .xls format.
        if (fileExtension == ".xlsx")
        {
            WorkBook = new XSSFWorkbook();
        }
        else
        {
            WorkBook = new HSSFWorkbook();
        }
    }
    private bool Save(string fileName)
    {
        try
        {
            // The workbook is written to memory first and then copied into the file, which
            // FileMode.Create replaces if it exists.
            using (MemoryStream ms = new MemoryStream())//开启NPOI的内存流
            {
                WorkBook.Write(ms, false);//把excel数据写入内存流
                byte[] data = ms.ToArray();//把内存流转换成字节数组

                using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.Write(data, 0, data.Length);//把内存流里的数据写入文件流
                    fs.Flush();//把缓冲区数据写入文件
                }
            }
            return true;
        }
        catch (Exception e)
        {
            throw e;
        }
    }
}
