using System;
using System.IO;
using System.Text;
using SkiaSharp;

namespace EsWeb.Models
{
    /// <summary>
    /// The picture code of the login page (setting verifyCodeAtLogin "1,num,mode,case"): CharNum
    /// characters, CharMode 0 digits, 1 letters, 2 digits and letters; CreateImg draws them as PNG.
    /// </summary>
    public class ESImgCode
    {
        public int CharNum { get; set; } = 4;
        public int CharMode { get; set; } = 0;
        public string Code { get; private set; } = "";

        public string GetRandomCode()
        {
            const string digits = "23456789", letters = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz";
            string chars = CharMode == 0 ? digits : CharMode == 1 ? letters : digits + letters;
            var sb = new StringBuilder();
            for (int i = 0; i < CharNum; i++)
            {
                sb.Append(chars[Random.Shared.Next(chars.Length)]);
            }
            Code = sb.ToString();
            return Code;
        }

        public MemoryStream CreateImg()
        {
            if (string.IsNullOrEmpty(Code))
            {
                GetRandomCode();
            }
            int w = 22 * Code.Length + 10, h = 36;
            using (var bmp = new SKBitmap(w, h))
            using (var canvas = new SKCanvas(bmp))
            using (var paint = new SKPaint { IsAntialias = true, TextSize = 26 })
            {
                canvas.Clear(SKColors.White);
                for (int i = 0; i < 6; i++)
                {
                    paint.Color = new SKColor((byte)Random.Shared.Next(256), (byte)Random.Shared.Next(256), (byte)Random.Shared.Next(256));
                    canvas.DrawLine(Random.Shared.Next(w), Random.Shared.Next(h), Random.Shared.Next(w), Random.Shared.Next(h), paint);
                }
                for (int i = 0; i < Code.Length; i++)
                {
                    paint.Color = new SKColor((byte)Random.Shared.Next(150), (byte)Random.Shared.Next(150), (byte)Random.Shared.Next(150));
                    canvas.DrawText(Code[i].ToString(), 6 + i * 22, 28 - Random.Shared.Next(4), paint);
                }
                var ms = new MemoryStream();
                using (var img = SKImage.FromBitmap(bmp))
                using (var data = img.Encode(SKEncodedImageFormat.Png, 100))
                {
                    data.SaveTo(ms);
                }
                ms.Position = 0;
                return ms;
            }
        }
    }
}
