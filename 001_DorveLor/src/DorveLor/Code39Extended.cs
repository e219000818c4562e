using System;
using System.Drawing;
using System.Text;
using ZXing;
using ZXing.Common;
using ZXing.OneD;

namespace DorveLor
{
    /// <summary>
    /// Code 39 Extended (full ASCII): each character outside the Code 39 set is written as a pair
    /// of a shift character ($ % / +) and a letter, and the pairs are drawn as plain Code 39.
    /// </summary>
    public class Code39Extended
    {
        private const string kBase = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";
        private readonly string m_sContent;
        private readonly int m_iWidth;
        private readonly int m_iHeight;

        public bool HumanReadable = true;
        public string HumanReadableFont = "Arial";
        public float HumanReadableSize = 9;

        public Code39Extended()
        {
        }

        public Code39Extended(string content, int width, int height)
        {
            m_sContent = content ?? "";
            m_iWidth = width;
            m_iHeight = height;
        }

        /// <summary>The Code 39 pair (or single character) of one ASCII character.</summary>
        private static string Pair(char c)
        {
            if (c == ' ' || c == '-' || c == '.' || (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z')) return c.ToString();
            if (c == 0) return "%U";
            if (c >= 1 && c <= 26) return "$" + (char)('A' + c - 1);
            if (c >= 27 && c <= 31) return "%" + (char)('A' + c - 27);
            if (c >= '!' && c <= ',' || c == '/') return "/" + (char)('A' + c - '!');
            if (c == ':') return "/Z";
            if (c >= ';' && c <= '?') return "%" + (char)('F' + c - ';');
            if (c == '@') return "%V";
            if (c >= '[' && c <= '_') return "%" + (char)('K' + c - '[');
            if (c == '`') return "%W";
            if (c >= 'a' && c <= 'z') return "+" + (char)('A' + c - 'a');
            if (c >= '{' && c <= 127) return "%" + (char)('P' + c - '{');
            throw new ArgumentException("Code 39 Extended takes ASCII only: " + c);
        }

        private static string Encode(string content)
        {
            var sb = new StringBuilder();
            foreach (char c in content) sb.Append(Pair(c));
            return sb.ToString();
        }

        /// <summary>
        /// True when the text read as plain Code 39 holds shift pairs, i.e. it is the Code 39 form
        /// of a full-ASCII text.
        /// </summary>
        public bool IsCode39Extended(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            bool hasPair = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (kBase.IndexOf(s[i]) < 0) return false;
                if ("$%/+".IndexOf(s[i]) < 0) continue;
                if (i + 1 >= s.Length || s[i + 1] < 'A' || s[i + 1] > 'Z') return false;
                hasPair = true;
                i++;
            }
            return hasPair;
        }

        /// <summary>The code drawn to the given size, with the text below when HumanReadable.</summary>
        public Bitmap getBitmapImage(float dpi)
        {
            BitMatrix matrix = new Code39Writer().encode(Encode(m_sContent), BarcodeFormat.CODE_39, m_iWidth, m_iHeight);
            var bmp = new Bitmap(matrix.Width, matrix.Height);
            bmp.SetResolution(dpi, dpi);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                int barHeight = matrix.Height;
                Font font = null;
                if (HumanReadable)
                {
                    font = new Font(HumanReadableFont, HumanReadableSize, FontStyle.Regular);
                    barHeight = Math.Max(1, matrix.Height - (int)Math.Ceiling(font.GetHeight(g)));
                }
                for (int x = 0; x < matrix.Width; x++)
                    if (matrix[x, matrix.Height / 2]) g.FillRectangle(Brushes.Black, x, 0, 1, barHeight);
                if (font != null)
                {
                    using var sf = new StringFormat { Alignment = StringAlignment.Center };
                    g.DrawString(m_sContent, font, Brushes.Black, new RectangleF(0, barHeight, matrix.Width, matrix.Height - barHeight), sf);
                    font.Dispose();
                }
            }
            return bmp;
        }
    }
}
