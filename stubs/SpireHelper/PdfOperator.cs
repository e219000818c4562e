// Stand-in for PdfOperator of the product's Spire-based helper library (Spire is not served here),
// written from its callers: a workbook turned into a PDF. The cells of each sheet are read with
// NPOI and written as text lines with PdfSharpCore, one page after another; cell styles, merged
// cells and pictures are not drawn.
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.SS.UserModel;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

public static class PdfOperator
{
    private const double Margin = 36, LineHeight = 14;

    public static bool Excel2PDF(string excelFile, string pdfFile)
    {
        try
        {
            IWorkbook book;
            using (FileStream fs = File.OpenRead(excelFile))
                book = WorkbookFactory.Create(fs);
            DataFormatter fmt = new DataFormatter();
            IFormulaEvaluator eval = book.GetCreationHelper().CreateFormulaEvaluator();
            XFont font = new XFont("DejaVu Sans", 9);
            using PdfDocument doc = new PdfDocument();
            for (int s = 0; s < book.NumberOfSheets; s++)
            {
                ISheet sheet = book.GetSheetAt(s);
                PdfPage page = null;
                XGraphics g = null;
                double y = 0;
                for (int r = sheet.FirstRowNum; r <= sheet.LastRowNum; r++)
                {
                    if (page == null || y > page.Height.Point - Margin)
                    {
                        g?.Dispose();
                        page = doc.AddPage();
                        g = XGraphics.FromPdfPage(page);
                        y = Margin;
                    }
                    IRow row = sheet.GetRow(r);
                    double x = Margin;
                    for (int c = 0; row != null && c < row.LastCellNum; c++)
                    {
                        // Column widths are kept in 1/256 of a character; a character is taken as 6 points.
                        double w = sheet.GetColumnWidth(c) / 256.0 * 6;
                        ICell cell = row.GetCell(c);
                        if (cell != null)
                            g.DrawString(fmt.FormatCellValue(cell, eval), font, XBrushes.Black, new XRect(x, y, w, LineHeight), XStringFormats.TopLeft);
                        x += w;
                    }
                    y += LineHeight;
                }
                g?.Dispose();
            }
            if (doc.PageCount == 0)
                doc.AddPage();
            doc.Save(pdfFile);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Converts each workbook (key) to its PDF (value); progress gets the number done.</summary>
    public static void Excel2PDF(Dictionary<string, string> files, Action<int> progress)
    {
        int n = 0;
        foreach (KeyValuePair<string, string> f in files)
        {
            Excel2PDF(f.Key, f.Value);
            progress?.Invoke(++n);
        }
    }
}
