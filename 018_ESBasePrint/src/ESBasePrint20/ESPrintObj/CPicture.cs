/*
 * Draws one picture onto a GDI+ surface: Draw decodes the base64 text in src into a bitmap and
 * stretches it over the rectangle given by Left, Top, Width and Height, after scaling that
 * rectangle by the surface's PageScale.
 */
using System.Drawing;
using System.IO;

namespace ESBasePrint20.ESPrintObj
{
    internal class CPicture
    {
        internal float Top { get; set; }

        internal float Left { get; set; }

        internal float Width { get; set; }

        internal float Height { get; set; }

        internal string src { get; set; }

        internal void Draw(Graphics g)
        {
            RectangleF rect = new RectangleF(new PointF(Left, Top), new SizeF(Width, Height));
            // Each edge is multiplied by g.PageScale, so with PageScale 2 a Left of 10 and a Width
            // of 50 become 20 and 100.
            rect = new RectangleF(new PointF(Left * g.PageScale, Top * g.PageScale), new SizeF(Width * g.PageScale, Height * g.PageScale));
            using (var stream = new MemoryStream())
            {
                // src must hold valid base64 image bytes, or Convert throws FormatException and
                // Bitmap throws ArgumentException.
                byte[] arrPhoto = System.Convert.FromBase64String(src);
                stream.Write(arrPhoto, 0, arrPhoto.Length);
                // Rewinds the stream so the Bitmap reads the image from its first byte, not from
                // the end position that Write left behind.
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                // The bitmap is disposed before the stream because GDI+ reads from the stream for
                // the whole life of the bitmap.
                using (var bitmap = new Bitmap(stream))
                {
                    g.DrawImage(bitmap, rect);
                }
            }
        }
    }
}
