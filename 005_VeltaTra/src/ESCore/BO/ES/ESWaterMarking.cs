/*
 * Stores watermark settings for a sheet and one kind of print, and converts them to and from a
 * single WaterMarking XML element. ToXml writes each setting as an attribute and embeds the image
 * as base64 text through ImageToBase64. FromXml reads those attributes back and decodes the image
 * through Base64ToImage. AfterSave_ marks the record as stored and copies RtId and SheetId into
 * their _0 fields.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using CLDBCommon;
using ESBasePrint20;
using Convert = System.Convert;
using static DBHelper;
using static SqlHelper;
using static Aldetra.EasyShare.PublicFunctions.Pubfunc;

namespace ESCore.BO.ES
{
    public class ESWaterMarking : BOItem
    {
        /// <summary>
        /// 应用代码
        /// </summary>
        public int SheetId = 0;
        internal int SheetId_0;
        /// <summary>
        /// 那种类型的打印用水印
        /// </summary>
        public CESEnum_WaterMarkingUseFor UseFor;
        public string RtId = "";
        internal string RtId_0 = "";
        public WaterMarking WaterMarking = new WaterMarking();

        internal override void AfterSave_()
        {
            ExistsInDB = true;
            RtId_0 = RtId;
            SheetId_0 = SheetId;
        }

        public void FromXml(XmlElement x, bool withImagePath = false)
        {
            // Only "0" gives type 0; any other value, including a missing attribute, gives 1.
            this.WaterMarking.Type = x.GetAttribute("type") == "0" ? 0 : 1;
            this.WaterMarking.Word = x.GetAttribute("word");
            this.WaterMarking.WordDesc = getNodeAttr(x, "wordDesc");
            this.WaterMarking.FontName = x.GetAttribute("fontName");
            // GetAttribute returns an empty string for a missing attribute, so int.Parse throws
            // when fontSize, fontColor, angle, opacity or position is absent. imgWidth and
            // imgHeight go through getNodeAttr with a default of 0.
            this.WaterMarking.FontSize = int.Parse(x.GetAttribute("fontSize"));
            // The colour is the signed ARGB integer that ToXml writes; opaque red, for example, is
            // stored as -65536.
            this.WaterMarking.FontColor = Color.FromArgb(int.Parse(x.GetAttribute("fontColor")));
            this.WaterMarking.Angle = int.Parse(x.GetAttribute("angle"));
            this.WaterMarking.Image = Base64ToImage(x.GetAttribute("image"));
            this.WaterMarking.ImageFormat = x.GetAttribute("imageFormat");
            this.WaterMarking.Opacity = int.Parse(x.GetAttribute("opacity"));
            this.WaterMarking.Position = int.Parse(x.GetAttribute("position"));
            this.WaterMarking.ImgWidth = getNodeAttr(x, "imgWidth", 0);
            this.WaterMarking.ImgHeight = getNodeAttr(x, "imgHeight", 0);
            if (withImagePath)
            {
                this.WaterMarking.ImagePath = getNodeAttr(x, "imagePath");
            }
        }

        public string ToXml(bool withImagePath = false)
        {
            XmlDocument x = new XmlDocument();
            var r = x.CreateElement("WaterMarking");
            r.SetAttribute("type", this.WaterMarking.Type.ToString());
            r.SetAttribute("word", this.WaterMarking.Word);
            r.SetAttribute("wordDesc", this.WaterMarking.WordDesc);
            r.SetAttribute("fontName", this.WaterMarking.FontName);
            r.SetAttribute("fontSize", this.WaterMarking.FontSize.ToString());
            r.SetAttribute("fontColor", this.WaterMarking.FontColor.ToArgb().ToString());
            r.SetAttribute("angle", this.WaterMarking.Angle.ToString());
            r.SetAttribute("position", this.WaterMarking.Position.ToString());
            // With no image the attribute is left out, which FromXml reads as an empty string and
            // turns back into a null image.
            if (this.WaterMarking.Image != null)
            {
                using (var bmp = new Bitmap(this.WaterMarking.Image))
                {
                    r.SetAttribute("image", ImageToBase64(bmp, this.WaterMarking.ImageFormat));
                }
            }

            r.SetAttribute("imageFormat", this.WaterMarking.ImageFormat);
            r.SetAttribute("opacity", this.WaterMarking.Opacity.ToString());
            r.SetAttribute("imgWidth", this.WaterMarking.ImgWidth.ToString());
            r.SetAttribute("imgHeight", this.WaterMarking.ImgHeight.ToString());
            if (withImagePath)
            {
                r.SetAttribute("imagePath", this.WaterMarking.ImagePath);
            }
            // The element is never appended to the document; only its markup is returned.
            return r.OuterXml;
        }

        /// <summary>
        /// Returns null for a null bitmap; otherwise it encodes a copy of the bitmap.
        /// </summary>
        public static string ImageToBase64(Bitmap bitmap, string format)
        {
            if (bitmap == null)
            {
                return null;
            }
            using (MemoryStream stream = new MemoryStream())
            {
                using(Bitmap bmp = new Bitmap(bitmap))
                {
                    // The match is exact: ".png" gives PNG, while ".PNG", null or any other value
                    // gives JPEG.
                    if (format == ".png")
                        bmp.Save(stream, ImageFormat.Png);
                    else
                        bmp.Save(stream, ImageFormat.Jpeg);
                    bmp.Dispose();
                }

                byte[] arr = new byte[stream.Length];
                // Saving leaves the position at the end of the stream, so it is reset before the
                // bytes are read into arr.
                stream.Seek(0, SeekOrigin.Begin);
                stream.Read(arr, 0, (int)stream.Length);
                return Convert.ToBase64String(arr);
            }
        }

        public static Bitmap Base64ToImage(string s)
        {
            try
            {
                // Empty input and any decoding failure both give null.
                if (string.IsNullOrEmpty(s))
                {
                    return null;
                }

                // The using statements dispose the stream as soon as the method returns, so the
                // returned Bitmap is a copy that does not depend on it.
                using var ms = new MemoryStream(Convert.FromBase64String(s));
                using var tmp = new Bitmap(ms);
                return new Bitmap(tmp);
            }
            catch { }
            return null;
        }

        internal static void Base64ToImageFile(string s, string fileName)
        {
            try
            {
                if (string.IsNullOrEmpty(s))
                {
                    return;
                }
                using var ms = new MemoryStream(Convert.FromBase64String(s));
                using var bmp = new Bitmap(ms);
                if (bmp != null)
                {
                    // Here the extension is lowercased, so ".png" and ".PNG" both save as PNG and
                    // any other extension saves as JPEG. Empty input writes no file, and any
                    // failure is swallowed.
                    var ext = GetFileExtend(fileName);
                    bmp.Save(fileName, ext.ToLower() == ".png" ? ImageFormat.Png : ImageFormat.Jpeg);
                }
            }
            catch { }
        }

    }
}
