// A stand-in for ZXing.Net's System.Drawing bindings (the Bitmap BarcodeReader, BarcodeWriter,
// BitmapLuminanceSource and BitmapRenderer that ZXing.Net ships only for .NET Framework; the
// binding package for .NET Core is not served). Written from its caller, 001 BarcodeHelper: it
// hands pixels between ZXing (served) and System.Drawing.
using System.Drawing;
using System.Drawing.Imaging;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing
{
    /// <summary>Reads barcodes from a Bitmap.</summary>
    public class BarcodeReader : BarcodeReader<Bitmap>
    {
        public BarcodeReader() : base(null, b => new BitmapLuminanceSource(b), null) { }
    }

    /// <summary>Writes barcodes into a Bitmap.</summary>
    public class BarcodeWriter : BarcodeWriter<Bitmap>
    {
        public BarcodeWriter() { Renderer = new BitmapRenderer(); }
    }

    /// <summary>The luminance of each pixel of a Bitmap (0.299 R + 0.587 G + 0.114 B; transparent reads as white).</summary>
    public class BitmapLuminanceSource : BaseLuminanceSource
    {
        protected BitmapLuminanceSource(int width, int height) : base(width, height) { }

        public BitmapLuminanceSource(Bitmap bitmap) : base(bitmap.Width, bitmap.Height)
        {
            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[bitmap.Width * 4];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        int b = row[x * 4], g = row[x * 4 + 1], r = row[x * 4 + 2], a = row[x * 4 + 3];
                        int l = (r * 299 + g * 587 + b * 114) / 1000;
                        luminances[y * bitmap.Width + x] = (byte)((l * a + 255 * (255 - a)) / 255);
                    }
                }
            }
            finally { bitmap.UnlockBits(data); }
        }

        protected override LuminanceSource CreateLuminanceSource(byte[] newLuminances, int width, int height)
            => new BitmapLuminanceSource(width, height) { luminances = newLuminances };
    }
}

namespace ZXing.Rendering
{
    /// <summary>Draws a bit matrix as black modules on white, with the content as text below linear codes.</summary>
    public class BitmapRenderer : IBarcodeRenderer<Bitmap>
    {
        public Color Foreground { get; set; } = Color.Black;
        public Color Background { get; set; } = Color.White;
        public Font TextFont { get; set; } = new Font("Arial", 10, FontStyle.Regular);

        public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content) => Render(matrix, format, content, new EncodingOptions());

        public virtual Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
        {
            bool text = options != null && !options.PureBarcode && !string.IsNullOrEmpty(content) && IsLinear(format);
            int textHeight = text ? TextFont.Height : 0;
            int width = matrix.Width, height = matrix.Height;
            var bmp = new Bitmap(width, height + textHeight, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Background);
                using var fore = new SolidBrush(Foreground);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        if (matrix[x, y]) g.FillRectangle(fore, x, y, 1, 1);
                if (text) DrawText(g, fore, content, format, width, height);
            }
            return bmp;
        }

        protected virtual void DrawText(Graphics g, Brush brush, string content, BarcodeFormat format, int width, int top)
        {
            using var sf = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString(content, TextFont, brush, new RectangleF(0, top, width, TextFont.Height), sf);
        }

        static bool IsLinear(BarcodeFormat f) => f is BarcodeFormat.CODE_128 or BarcodeFormat.CODE_39 or BarcodeFormat.CODE_93
            or BarcodeFormat.ITF or BarcodeFormat.EAN_13 or BarcodeFormat.EAN_8 or BarcodeFormat.UPC_A or BarcodeFormat.UPC_E or BarcodeFormat.CODABAR or BarcodeFormat.MSI;
    }

    /// <summary>
    /// Draws EAN-13 in its printed layout: the first digit in the left quiet zone, six digits under
    /// each half, with the guard bars left free.
    /// </summary>
    public class AlternateBitmapRenderer : BitmapRenderer
    {
        protected override void DrawText(Graphics g, Brush brush, string content, BarcodeFormat format, int width, int top)
        {
            if (format != BarcodeFormat.EAN_13 || content.Length < 12)
            {
                base.DrawText(g, brush, content, format, width, top);
                return;
            }
            if (content.Length == 12) content += EanCheckDigit(content);
            // 95 modules between the quiet zones; the halves sit at modules 3..45 and 50..92.
            float module = width / 113f, left = (width - 95 * module) / 2;
            using var sf = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString(content.Substring(0, 1), TextFont, brush, new RectangleF(0, top, left, TextFont.Height), sf);
            g.DrawString(content.Substring(1, 6), TextFont, brush, new RectangleF(left + 3 * module, top, 42 * module, TextFont.Height), sf);
            g.DrawString(content.Substring(7, 6), TextFont, brush, new RectangleF(left + 50 * module, top, 42 * module, TextFont.Height), sf);
        }

        static char EanCheckDigit(string digits)
        {
            int sum = 0;
            for (int i = 0; i < 12; i++) sum += (digits[i] - '0') * (i % 2 == 0 ? 1 : 3);
            return (char)('0' + (10 - sum % 10) % 10);
        }
    }
}
