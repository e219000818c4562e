// MiviBex.Common: the xls, pdf and watermark files of the export routes
// (xls through NPOI, pdf through PDFsharp, images through System.Drawing).
using System.Data;
using System.Drawing;
using System.Text.RegularExpressions;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace MiviBex.Common
{
    public enum FontFamilys { 宋体 = 0, 黑体 = 1, 微软雅黑 = 2, Arial = 3 }
    public enum ImagePosition { LeftTop = 0, LeftBottom = 1, RightTop = 2, RigthBottom = 3, TopMiddle = 4, BottomMiddle = 5, Center = 6 }

    public static class ExcelHelper
    {
        /// <summary>One sheet per table, header row first; a picture (the watermarked chart) goes on a sheet of its own.</summary>
        public static bool WriteExcel(DataSet ds, string fileName, byte[] picture = null)
        {
            var wb = new HSSFWorkbook();
            foreach (DataTable t in ds.Tables)
            {
                ISheet sh = wb.CreateSheet(WorkbookSafeName(wb, t.TableName));
                IRow head = sh.CreateRow(0);
                for (int c = 0; c < t.Columns.Count; c++) head.CreateCell(c).SetCellValue(t.Columns[c].ColumnName);
                for (int r = 0; r < t.Rows.Count; r++)
                {
                    IRow row = sh.CreateRow(r + 1);
                    for (int c = 0; c < t.Columns.Count; c++)
                    {
                        object v = t.Rows[r][c];
                        if (v is IConvertible && !(v is string) && !(v is DateTime) && !(v is DBNull) && !(v is bool)) row.CreateCell(c).SetCellValue(Convert.ToDouble(v));
                        else row.CreateCell(c).SetCellValue(ConvertHelper.ToString(v));
                    }
                }
            }
            if (picture != null)
            {
                ISheet sh = wb.CreateSheet(WorkbookSafeName(wb, "Picture"));
                int idx = wb.AddPicture(picture, PictureType.JPEG);
                sh.CreateDrawingPatriarch().CreatePicture(new HSSFClientAnchor(0, 0, 0, 0, 0, 0, 10, 20), idx);
            }
            if (wb.NumberOfSheets == 0) wb.CreateSheet("Sheet1");
            using var fs = new FileStream(fileName, FileMode.Create);
            wb.Write(fs);
            return true;
        }

        private static string WorkbookSafeName(HSSFWorkbook wb, string name)
        {
            string n = Regex.Replace(string.IsNullOrWhiteSpace(name) ? "Sheet" : name, @"[\\/?*\[\]:]", "");
            n = n.Length > 28 ? n.Substring(0, 28) : n;
            string s = n;
            for (int i = 1; wb.GetSheet(s) != null; i++) s = n + i;
            return s;
        }
    }

    public static class PDFHelper
    {
        /// <summary>Reads a TrueType font of this machine for PDFsharp (it has none of its own on Linux; it
        /// reads no .ttc collection): a CJK one where there is one.</summary>
        private class Fonts : IFontResolver
        {
            private static readonly string File_ = new[] { "/usr/share/fonts/truetype/droid/DroidSansFallbackFull.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf" }
                .Concat(Directory.Exists("/usr/share/fonts") ? Directory.GetFiles("/usr/share/fonts", "*.ttf", SearchOption.AllDirectories) : new string[0])
                .Concat(Directory.Exists(@"C:\Windows\Fonts") ? new[] { @"C:\Windows\Fonts\arial.ttf" } : new string[0])
                .FirstOrDefault(File.Exists);
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new FontResolverInfo("f");
            public byte[] GetFont(string faceName) => File_ == null ? null : File.ReadAllBytes(File_);
        }

        /// <summary>Each table as lines of tab-separated cells, a picture (the watermarked chart) first.</summary>
        public static bool WritePDF(DataSet ds, string fileName, byte[] picture = null, int width = 0, int height = 0)
        {
            if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new Fonts();
            using var doc = new PdfDocument();
            var font = new XFont("f", 9);
            PdfPage page = doc.AddPage();
            XGraphics g = XGraphics.FromPdfPage(page);
            double y = 40;
            void Line(string text)
            {
                if (y > page.Height.Point - 40) { g.Dispose(); page = doc.AddPage(); g = XGraphics.FromPdfPage(page); y = 40; }
                g.DrawString(text, font, XBrushes.Black, 40, y);
                y += 14;
            }
            if (picture != null)
            {
                using var img = XImage.FromStream(new MemoryStream(picture));
                double w = Math.Min(page.Width.Point - 80, width > 0 ? width : img.PointWidth), h = w * (height > 0 ? (double)height / Math.Max(1, width) : img.PointHeight / img.PointWidth);
                g.DrawImage(img, 40, y, w, h);
                y += h + 14;
            }
            foreach (DataTable t in ds.Tables)
            {
                Line(t.TableName);
                Line(string.Join("\t", t.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                foreach (DataRow r in t.Rows) Line(string.Join("\t", r.ItemArray.Select(ConvertHelper.ToString)));
                y += 14;
            }
            g.Dispose();
            doc.Save(fileName);
            return true;
        }
    }

    public static class ImageHelper
    {
        public static bool SaveFile(byte[] data, string path)
        {
            if (data == null || data.Length == 0) return false;
            File.WriteAllBytes(path, data);
            return true;
        }
    }

    public static class WaterImageHelper
    {
        /// <summary>Draws the words on the picture at the position; returns the new picture's file and its size.</summary>
        public static string DrawWords(string picPath, Color color, ref int width, ref int height, string words, FontFamilys family, FontStyle style, ImagePosition pos, int size)
        {
            using var img = Image.FromFile(picPath);
            using var bmp = new Bitmap(img.Width, img.Height);
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(family.ToString(), size > 0 ? size : 12, style))
            {
                g.DrawImage(img, 0, 0, img.Width, img.Height);
                SizeF s = g.MeasureString(words ?? "", font);
                float x = pos switch { ImagePosition.RightTop or ImagePosition.RigthBottom => img.Width - s.Width, ImagePosition.TopMiddle or ImagePosition.BottomMiddle or ImagePosition.Center => (img.Width - s.Width) / 2, _ => 0 };
                float yy = pos switch { ImagePosition.LeftBottom or ImagePosition.RigthBottom or ImagePosition.BottomMiddle => img.Height - s.Height, ImagePosition.Center => (img.Height - s.Height) / 2, _ => 0 };
                using var brush = new SolidBrush(color);
                g.DrawString(words ?? "", font, brush, x, yy);
            }
            width = bmp.Width; height = bmp.Height;
            string file = Path.ChangeExtension(picPath, null) + "_w.jpg";
            bmp.Save(file, System.Drawing.Imaging.ImageFormat.Jpeg);
            return file;
        }
    }

    public static class HtmlTableExtensions
    {
        /// <summary>The cell texts of the rows of an HTML table.</summary>
        public static List<List<string>> String2HtmlTable(this string html) =>
            Regex.Matches(html ?? "", @"<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                .Select(tr => Regex.Matches(tr.Groups[1].Value, @"<t[dh][^>]*>(.*?)</t[dh]>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                    .Select(td => System.Web.HttpUtility.HtmlDecode(td.Groups[1].Value.RemoveHtmlTag()).Trim()).ToList()).ToList();

        /// <summary>The first row as column names, the others as rows.</summary>
        public static DataTable HtmlTable2DataTable(this List<List<string>> rows)
        {
            var dt = new DataTable();
            if (rows.Count == 0) return dt;
            for (int c = 0; c < rows.Max(r => r.Count); c++) dt.Columns.Add(c < rows[0].Count && !dt.Columns.Contains(rows[0][c]) ? rows[0][c] : "C" + c);
            foreach (var r in rows.Skip(1)) dt.Rows.Add(r.Cast<object>().Take(dt.Columns.Count).ToArray());
            return dt;
        }
    }
}
