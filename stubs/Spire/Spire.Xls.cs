// Stand-in for Spire.Xls (a commercial spreadsheet library, not served here), written from its
// callers in 006 (TmpDesignController.RemindersAndWps's template pictures; other files name the namespaces
// only): a workbook loaded from a file or stream, its sheets and their pictures. The work is
// done over NPOI: pictures are read from each sheet's drawing with their anchors, saved as the
// image bytes they hold, renamed in the drawing, and the workbook is written back to its file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Spire.Xls.Collections;

namespace Spire.Xls
{
    public enum ExcelShapeType
    {
        PictureFrame = 8,
        PICTURE = PictureFrame,
    }

    public class Workbook : IDisposable
    {
        private string _file;
        internal IWorkbook Book;
        private List<Worksheet> _sheets = new List<Worksheet>();

        public IList<Worksheet> Worksheets => _sheets;

        public void LoadFromFile(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                LoadFromStream(fs);
            _file = fileName;
        }

        public void LoadFromStream(Stream stream)
        {
            Book = WorkbookFactory.Create(stream);
            _sheets = new List<Worksheet>();
            for (int i = 0; i < Book.NumberOfSheets; i++)
                _sheets.Add(new Worksheet(Book.GetSheetAt(i), i));
        }

        /// <summary>Writes the workbook back over the file it was loaded from.</summary>
        public void Save()
        {
            if (_file == null)
                throw new InvalidOperationException("The workbook was not loaded from a file.");
            using (MemoryStream ms = new MemoryStream())
            {
                Book.Write(ms, true);
                File.WriteAllBytes(_file, ms.ToArray());
            }
        }

        public void Dispose()
        {
            Book?.Close();
            Book = null;
        }
    }

    public class Worksheet
    {
        internal ISheet Sheet;
        private PicturesCollection _pictures;

        internal Worksheet(ISheet sheet, int index)
        {
            Sheet = sheet;
            Index = index;
        }

        /// <summary>0-based position of the sheet in the workbook.</summary>
        public int Index { get; }

        public PicturesCollection Pictures => _pictures ??= new PicturesCollection(this);
    }

    public class ExcelPicture
    {
        private readonly Worksheet _sheet;
        private readonly IPicture _pic;

        internal ExcelPicture(Worksheet sheet, IPicture pic)
        {
            _sheet = sheet;
            _pic = pic;
            IClientAnchor a = pic.ClientAnchor;
            bool x = pic is XSSFPicture;
            // XSSF offsets are in EMU; HSSF offsets are 1/1024 of the column and 1/256 of the row.
            double left = ColLeft(a.Col1) + (x ? a.Dx1 / 9525.0 : a.Dx1 / 1024.0 * ColWidth(a.Col1));
            double top = RowTop(a.Row1) + (x ? a.Dy1 / 9525.0 : a.Dy1 / 256.0 * RowHeight(a.Row1));
            double right = ColLeft(a.Col2) + (x ? a.Dx2 / 9525.0 : a.Dx2 / 1024.0 * ColWidth(a.Col2));
            double bottom = RowTop(a.Row2) + (x ? a.Dy2 / 9525.0 : a.Dy2 / 256.0 * RowHeight(a.Row2));
            Left = (int)Math.Round(left);
            Top = (int)Math.Round(top);
            Width = (int)Math.Round(right - left);
            Height = (int)Math.Round(bottom - top);
            TopRow = a.Row1 + 1;
            LeftColumn = a.Col1 + 1;
        }

        public ExcelShapeType ShapeType => ExcelShapeType.PictureFrame;

        public string Name
        {
            get => _pic is XSSFPicture x ? x.GetCTPicture().nvPicPr.cNvPr.name : ((HSSFPicture)_pic).FileName;
            set
            {
                if (_pic is XSSFPicture x)
                    x.GetCTPicture().nvPicPr.cNvPr.name = value;
                else
                    ((HSSFPicture)_pic).FileName = value;
            }
        }

        /// <summary>Pixels from the sheet's left and top edges, and the picture's size in pixels.</summary>
        public int Left { get; }
        public int Top { get; }
        public int Width { get; }
        public int Height { get; }

        /// <summary>1-based row and column of the picture's top-left cell.</summary>
        public int TopRow { get; }
        public int LeftColumn { get; }

        public void SaveToImage(string fileName)
        {
            File.WriteAllBytes(fileName, _pic.PictureData.Data);
        }

        private double ColWidth(int c) => _sheet.Sheet.GetColumnWidthInPixels(c);

        private double ColLeft(int c)
        {
            double w = 0;
            for (int i = 0; i < c; i++)
                w += ColWidth(i);
            return w;
        }

        private double RowHeight(int r)
        {
            IRow row = _sheet.Sheet.GetRow(r);
            return (row != null ? row.HeightInPoints : _sheet.Sheet.DefaultRowHeightInPoints) * 96.0 / 72.0;
        }

        private double RowTop(int r)
        {
            double h = 0;
            for (int i = 0; i < r; i++)
                h += RowHeight(i);
            return h;
        }
    }
}

namespace Spire.Xls.Collections
{
    public class PicturesCollection : IEnumerable<ExcelPicture>
    {
        private readonly List<ExcelPicture> _list = new List<ExcelPicture>();

        internal PicturesCollection(Worksheet sheet)
        {
            IEnumerable shapes = sheet.Sheet switch
            {
                XSSFSheet xs => (IEnumerable)xs.GetDrawingPatriarch()?.GetShapes(),
                HSSFSheet hs => (IEnumerable)((HSSFPatriarch)hs.DrawingPatriarch)?.Children,
                _ => null,
            };
            if (shapes == null)
                return;
            foreach (object s in shapes)
                if (s is IPicture p)
                    _list.Add(new ExcelPicture(sheet, p));
        }

        public int Count => _list.Count;

        public IEnumerator<ExcelPicture> GetEnumerator() => _list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }
}

// Namespaces the callers name in their usings.
namespace Spire.Xls.Core
{
}
