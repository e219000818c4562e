using System.Drawing;
using System.Drawing.Drawing2D;

namespace ESBasePrint20.ESPrintObj
{
    /// <summary>
    /// One cell of a printed page: its box, background, text and four borders, drawn scaled by the
    /// graphics page scale as CPicture is.
    /// </summary>
    internal class CCell
    {
        internal RectangleF Rect { get; set; }
        internal string Text { get; set; } = "";
        internal Font CellFont { get; set; }
        internal StringFormat CellFormat { get; set; } = new StringFormat();
        internal BorderInfo Border { get; set; } = new BorderInfo();
        internal Color BgColor { get; set; } = Color.Empty;
        internal Color TextColor { get; set; } = Color.Black;
        internal bool AutoWrap { get; set; }
        internal bool ShrinkToFit { get; set; }
        /// <summary>Indent level; one level is the width of one character of the cell font.</summary>
        internal int Indent { get; set; }
        /// <summary>Text angle in degrees, counter-clockwise.</summary>
        internal int Orientation { get; set; }
        /// <summary>A copy cell keeps its raw size; HeightAll is the height of all its copies.</summary>
        internal bool IsCopy { get; set; }
        internal float Width { get; set; }
        internal float Height { get; set; }
        internal float HeightAll { get; set; }

        internal void Draw(Graphics g)
        {
            float s = g.PageScale;
            var rect = new RectangleF(Rect.Left * s, Rect.Top * s, Rect.Width * s, Rect.Height * s);
            if (!BgColor.IsEmpty && BgColor.A > 0)
            {
                using (var b = new SolidBrush(BgColor))
                {
                    g.FillRectangle(b, rect);
                }
            }
            DrawText(g, rect);
            DrawLine(g, Border.Top, rect.Left, rect.Top, rect.Right, rect.Top);
            DrawLine(g, Border.Bottom, rect.Left, rect.Bottom, rect.Right, rect.Bottom);
            DrawLine(g, Border.Left, rect.Left, rect.Top, rect.Left, rect.Bottom);
            DrawLine(g, Border.Right, rect.Right, rect.Top, rect.Right, rect.Bottom);
        }

        private void DrawText(Graphics g, RectangleF rect)
        {
            if (string.IsNullOrEmpty(Text) || CellFont == null)
            {
                return;
            }
            var format = (StringFormat)CellFormat.Clone();
            if (!AutoWrap)
            {
                format.FormatFlags |= StringFormatFlags.NoWrap;
            }
            Font font = CellFont;
            if (ShrinkToFit)
            {
                SizeF need = g.MeasureString(Text, font, new SizeF(float.MaxValue, float.MaxValue), format);
                if (need.Width > rect.Width && need.Width > 0)
                {
                    font = new Font(CellFont.FontFamily, CellFont.Size * rect.Width / need.Width, CellFont.Style, CellFont.Unit);
                }
            }
            float indent = Indent * g.MeasureString("0", font).Width;
            var textRect = new RectangleF(rect.Left + indent, rect.Top, rect.Width - indent, rect.Height);
            var state = g.Save();
            g.SetClip(rect);
            using (var brush = new SolidBrush(TextColor))
            {
                if (Orientation != 0)
                {
                    g.TranslateTransform(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
                    g.RotateTransform(-Orientation);
                    g.DrawString(Text, font, brush, new RectangleF(-rect.Height / 2, -rect.Width / 2, rect.Height, rect.Width), format);
                }
                else
                {
                    g.DrawString(Text, font, brush, textRect, format);
                }
            }
            g.Restore(state);
            if (font != CellFont)
            {
                font.Dispose();
            }
        }

        private static void DrawLine(Graphics g, LineInfo line, float x1, float y1, float x2, float y2)
        {
            if (line == null || line.Width <= 0 || line.Color.IsEmpty)
            {
                return;
            }
            using (var pen = new Pen(line.Color, line.Width))
            {
                if (line.Style != DashStyle.Custom)
                {
                    pen.DashStyle = line.Style;
                }
                if (line.compoundarray != null)
                {
                    pen.CompoundArray = line.compoundarray;
                }
                g.DrawLine(pen, x1, y1, x2, y2);
            }
        }
    }
}
