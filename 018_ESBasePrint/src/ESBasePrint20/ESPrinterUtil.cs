/*
 * Defines plain data holders for print layout, such as line and border settings, print job
 * counters and cell styles. It also defines WaterMarking, which renders a text or image watermark
 * onto a Graphics surface. Create picks text or image drawing by Type; both paths check their
 * input and compute an anchor with CalPosition from Position, Angle and the mark's size. They then
 * translate and rotate the surface before drawing, or tile the mark across the rotated area when
 * Position is 7. CreatePic sizes a bitmap from the text or image, draws the mark through Create on
 * a white background and saves it as PNG or JPEG.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace ESBasePrint20
{
    internal class LineInfo
    {
        public float Width;
        public DashStyle Style;

        public float[] compoundarray; //自定义数组，Style为Compound 时
        public Color Color;
    }
    /// <summary>
    /// Holds one LineInfo per cell edge, each created up front, so a new instance has no null edge.
    /// </summary>
    internal class BorderInfo
    {
        public LineInfo Left = new LineInfo();
        public LineInfo Right = new LineInfo();
        public LineInfo Top = new LineInfo();
        public LineInfo Bottom = new LineInfo();
    }
    internal class tBook
    {
        public int PagesNum; //一共多少页
        public int PageStart; //打印起始页
        public int PageEnd; //打印结束页
        public int Copies; //打印份数
        public int ZoomIndex; //打印缩放比例
        public int CurPage; //当前正在打印的页      
        public bool Finished;
    };
    /// <summary>
    /// Alignment is a fresh StringFormat for each instance, so changing it on one style leaves the
    /// other styles alone.
    /// </summary>
    internal class Style
    {
        /// <summary>
        ///     样式id
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        ///     背景色
        /// </summary>
        public Color Bg_Color { get; set; }

        /// <summary>
        ///     前景色
        /// </summary>
        public Color Text_Color { get; set; }

        /// <summary>
        ///     边框
        /// </summary>
        public string Border_IDs { get; set; }

        /// <summary>
        ///     字体
        /// </summary>
        public int Font_ID { get; set; }

        /// <summary>
        ///     自动换行
        /// </summary>
        public int Auto_Wrap { get; set; }

        /// <summary>
        ///     方向
        /// </summary>
        public int Orientation { get; set; }

        /// <summary>
        ///     缩进量
        /// </summary>
        public int Indent { get; set; }

        /// <summary>
        ///     是否缩小字体
        /// </summary>
        public bool ShrinkToFit { get; set; }

        /// <summary>
        ///     格式
        /// </summary>
        public StringFormat Alignment = new StringFormat();

    }

    /// <summary>
    /// The units are fixed: a FontSize of 0 means 12, Opacity is an alpha from 0 to 255, and Angle
    /// is in degrees. Position 1 to 6 picks an anchor, 7 tiles the mark, and any other value
    /// centres it.
    /// </summary>
    public class WaterMarking
    {
        /// <summary>
        /// Default watermark text; an empty Word makes the text watermark throw.
        /// </summary>
        public string Word = "水印";
        public string WordDesc = "";
        /// <summary>
        /// 水印类型：0-文字水印，1-图片水印
        /// </summary>
        public int Type = 0;
        /// <summary>
        /// 字体
        /// </summary>
        public string FontName = "宋体";
        /// <summary>
        /// 字体大小
        /// </summary>
        public float FontSize = 0f;
        /// <summary>
        /// 字体颜色
        /// </summary>
        public Color FontColor = Color.Black;
        /// <summary>
        /// 水印图片
        /// </summary>
        public Bitmap Image { get; set; }

        /// <summary>
        /// 旋转角度(0-360)
        /// </summary>
        public int Angle = 0;

        /// <summary>
        /// 透明度(0-255)
        /// </summary>
        public int Opacity = 255;

        /// <summary>
        /// 水印位置
        /// </summary>
        public int Position = 0;

        /// <summary>
        /// 图片格式：.jpg,.png
        /// </summary>
        public string ImageFormat { get; set; }
        /// <summary>
        /// 图片地址
        /// </summary>
        public string ImagePath { get; set; }

        /// <summary>
        /// 图片宽度(原号)
        /// </summary>
        public int ImgWidth = 0;
        /// <summary>
        /// 图片高度(原号)
        /// </summary>
        public int ImgHeight = 0;
        /// <summary>
        /// 水印块区宽度(原号*1.5倍)
        /// </summary>
        public int Width { get; set; }
        /// <summary>
        /// 水印块区高度(原号*1.5倍)
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// Builds a #RRGGBB string without alpha. Color.Red has ARGB 0xFFFF0000, which Convert
        /// prints as "ffff0000", and characters 2 to 7 give "#ff0000". PadLeft restores the leading
        /// zeros when alpha is below 0x10.
        /// </summary>
        public string FontColor16()
        {
            return "#" + Convert.ToString(FontColor.ToArgb(), 16).PadLeft(8, '0').Substring(2, 6);
        }

        public double TransOpacity()
        {
            // Alpha as a fraction: 255 gives 1.0 and 128 gives about 0.502.
            return Opacity / 255.0;
        }

        public void Create(System.Drawing.Graphics g)
        {
            // The text path rejects a zero or negative Width or Height, so these must be set
            // before calling.
            if (Type == 0)
            {
                CreateWordWaterMarking(g);
            }
            else if (Type == 1)
            {
                CreateImageWaterMarking(g);
            }
            else
            {
                throw new ArgumentException("watermarking type not defined");
            }
        }

        /// <summary>
        /// When useExternalSize is true, the Width and Height already on the object size the bitmap
        /// and the measured size is discarded.
        /// </summary>
        public void CreatePic(ref string picPath, bool useExternalSize = false)
        {
            try
            {
                // 计算需要的宽度和高度
                System.Drawing.Graphics g;
                int _width = 0;
                int _height = 0;
                if (Type == 0)
                {
                    // This is a throwaway surface used only to measure the text. Its bitmap is
                    // disposed after measuring.
                    Bitmap _measureBitmap = new Bitmap(9999, 9999);
                    g = System.Drawing.Graphics.FromImage(_measureBitmap);
                    // A FontSize of 0 is measured at 12, the same as in CreateWordWaterMarking, so
                    // the bitmap fits the text that will later be drawn.
                    Font _font = new Font(FontName, FontSize == 0 ? 12 : FontSize, FontStyle.Bold);
                    SizeF wordSize = g.MeasureString(Word, _font);
                    g.Dispose();
                    _font.Dispose();
                    _measureBitmap.Dispose();
                    _width = (int)wordSize.Width;
                    // The height is the rise of the text rotated by Angle plus the text's own
                    // height, and both sides then get a 1.5 margin factor. Text of 100 by 20 at 30
                    // degrees gives a height of ceil((50 + 20) * 1.5) = 105 and a width of 150.
                    _height = int.Parse(Math.Ceiling((Math.Abs(_width * Math.Sin(Angle * Math.PI / 180)) + wordSize.Height) * 1.5).ToString());
                    _width = int.Parse(Math.Ceiling(_width * 1.5).ToString());
                }
                else if (Type == 1)
                {
                    if (Image != null)
                    {
                        _width = Image.Width;
                        _height = Image.Height;
                    }
                    // ImgWidth and ImgHeight override the image's own size only when both are
                    // positive; the same 1.5 rule then applies.
                    if (ImgWidth > 0 && ImgHeight > 0)
                    {
                        _width = ImgWidth;
                        _height = ImgHeight;
                    }
                    _height = int.Parse(Math.Ceiling((Math.Abs(_width * Math.Sin(Angle * Math.PI / 180)) + _height) * 1.5).ToString());
                    _width = int.Parse(Math.Ceiling(_width * 1.5).ToString());
                }
                else
                {
                    throw new ArgumentException("watermarking type not defined");
                }

                if (!useExternalSize)
                {
                    Width = _width;
                    Height = _height;
                }
                // With useExternalSize, the caller's Width and Height must be positive, because
                // Bitmap rejects a zero or negative size.
                Bitmap myBitmap = new Bitmap(Width, Height);
                g = System.Drawing.Graphics.FromImage(myBitmap);
                // The opaque white fill is saved under the mark in both output formats.
                g.Clear(System.Drawing.Color.White);
                Create(g);
                // Any ImageFormat other than exactly ".png", including null, saves as JPEG.
                myBitmap.Save(picPath, ImageFormat == ".png" ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
                g.Dispose();
                myBitmap.Dispose();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void CreateWordWaterMarking(System.Drawing.Graphics g)
        {
            // All checks run before any drawing, so a rejected call leaves g untouched.
            if (string.IsNullOrEmpty(Word))
            {
                throw new ArgumentException("水印文字不能为空");
            }
            if (Width <= 0)
            {
                throw new ArgumentException("水印宽度应大于零");
            }
            if (Height <= 0)
            {
                throw new ArgumentException("水印高度应大于零");
            }
            if (string.IsNullOrEmpty(FontName))
            {
                throw new ArgumentException("水印字体不能为空");
            }

            Font _font = new Font(FontName, FontSize == 0 ? 12 : FontSize, FontStyle.Bold);
            // Opacity becomes the brush's alpha, and Color.FromArgb throws if it lies outside 0 to
            // 255.
            SolidBrush brush = new SolidBrush(System.Drawing.Color.FromArgb(Opacity, FontColor));

            // 计算文字内容size
            SizeF wordSize = g.MeasureString(Word, _font);

            // 计算水印文字的绘制位置
            float x = 0;
            float y = 0;
            // The anchor is computed from the unscaled Width, Height and text size, and is scaled
            // by PageScale only in the single-mark branch.
            PointF position = this.CalPosition(wordSize);
            x = position.X;
            y = position.Y;

            System.Drawing.StringFormat format = new System.Drawing.StringFormat();
            format.Alignment = StringAlignment.Center;
            format.LineAlignment = StringAlignment.Center;

            // When tiling, the grid is laid over the whole diagonal so that the rotated rows still
            // reach every corner of the Width by Height area.
            if (this.Position == 7) //平铺
            {
                // 图片的的宽高对角线
                float W = this.Width;
                float H = this.Height;
                float _hypotenuse = (float)Math.Sqrt(W * W + H * H);
                W *= g.PageScale;
                H *= g.PageScale;
                _hypotenuse *= g.PageScale;

                // 图片的对角线需要被几张图片平铺覆盖
                int n = (int)Math.Ceiling(_hypotenuse / (wordSize.Width + wordSize.Width / 2));
                // Columns are 1.5 text widths apart and rows are 3 text heights apart. With Width
                // 300, Height 400, PageScale 1 and text of 100 by 20, the diagonal is 500, which
                // gives 4 columns and 9 rows.
                int m = (int)Math.Ceiling(_hypotenuse / (wordSize.Height * 3));
                // The rotation turns about the area's centre, and each cell is shifted back by
                // half the diagonal so the grid is centred there.
                g.TranslateTransform(W / 2, H / 2);
                g.RotateTransform(this.Angle);
                for (int i = 0; i < m; i++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        x = (wordSize.Width + (wordSize.Width / 2)) * j;
                        y = (wordSize.Height * 3) * i;
                        g.DrawString(Word, _font, brush, new PointF(x - (_hypotenuse / 2), y - (_hypotenuse / 2)), format);
                    }
                }
            }
            else
            {
                x *= g.PageScale;
                y *= g.PageScale;
                g.TranslateTransform(x, y);
                // The translation and rotation stay on g after drawing, so any later drawing on
                // the same surface inherits them.
                g.RotateTransform(this.Angle);
                // Centre alignment in format puts the middle of the text on the anchor, and
                // CalPosition's insets rely on that.
                g.DrawString(Word, _font, brush, new PointF(0, 0), format);
            }
        }

        private void CreateImageWaterMarking(System.Drawing.Graphics g)
        {
            if (Image == null)
            {
                throw new ArgumentException("水印图片不能为空");
            }

            // 设定图片属性
            ImageAttributes imgAttr = new ImageAttributes();

            ColorMap colorMap = new ColorMap();
            colorMap.OldColor = System.Drawing.Color.FromArgb(255, 0, 255, 0);
            // Pure opaque green, ARGB 255, 0, 255, 0, is remapped to fully transparent, so those
            // pixels drop out of the mark.
            colorMap.NewColor = System.Drawing.Color.FromArgb(0, 0, 0, 0);
            ColorMap[] remapTable = { colorMap };

            imgAttr.SetRemapTable(remapTable, ColorAdjustType.Bitmap);

            // 设置透明度
            float[][] colorMatrixElements = {
                new float[]{1.0f,  0.0f,  0.0f,  0.0f, 0.0f},//red
                new float[]{0.0f,  1.0f,  0.0f,  0.0f, 0.0f},//green
                new float[]{0.0f,  0.0f,  1.0f,  0.0f, 0.0f},//blue
                new float[]{0.0f,  0.0f,  0.0f,  (float)(Opacity/256f), 0.0f},//透明度
                new float[]{0.0f,  0.0f,  0.0f,  0.0f, 1.0f}};

            // The fourth row scales alpha by Opacity / 256, so 255 keeps about 0.996 of each
            // pixel's alpha and 128 keeps half; the other rows leave colour unchanged.
            ColorMatrix wmColorMatrix = new ColorMatrix(colorMatrixElements);
            imgAttr.SetColorMatrix(wmColorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

            /////计算图片高宽
            float _width = Image.Width;
            float _height = Image.Height;
            // Here too, the override applies only when both ImgWidth and ImgHeight are positive.
            if (ImgWidth > 0 && ImgHeight > 0)
            {
                _width = ImgWidth;
                _height = ImgHeight;
            }
            // Unlike the text path, the size is scaled by PageScale before CalPosition uses it,
            // while Width and Height stay unscaled.
            _width *= g.PageScale;
            _height *= g.PageScale;
            SizeF wordSize = new SizeF(_width, _height);

            // 计算水印的绘制位置
            float x = 0;
            float y = 0;
            PointF position = this.CalPosition(wordSize);
            x = position.X;
            y = position.Y;

            if (this.Position == 7) //平铺
            {
                // 图片的的宽高对角线
                float W = this.Width;
                float H = this.Height;
                float _hypotenuse = (float)Math.Sqrt(W * W + H * H);
                W *= g.PageScale;
                H *= g.PageScale;
                _hypotenuse *= g.PageScale;

                // 图片的对角线需要被几张图片平铺覆盖
                int n = (int)Math.Ceiling(_hypotenuse / (_width + _width / 2));
                // Rows here are 2 image heights apart rather than 3 heights as for text; columns
                // keep the spacing of 1.5 widths.
                int m = (int)Math.Ceiling(_hypotenuse / (_height * 2));
                g.TranslateTransform(W / 2, H / 2);
                g.RotateTransform(this.Angle);
                for (int i = 0; i < m; i++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        x = (_width + _width / 2) * j;
                        y = _height * 2 * i;
                        // The whole source image, measured in pixels, is stretched into each cell,
                        // so a size override resizes the image rather than cropping it.
                        g.DrawImage(Image, new Rectangle((int)(x - _hypotenuse / 2), (int)(y - _hypotenuse / 2), (int)_width, (int)_height), 0, 0, Image.Width, Image.Height, GraphicsUnit.Pixel, imgAttr);
                    }
                }
            }
            else
            {
                x *= g.PageScale;
                y *= g.PageScale;
                g.TranslateTransform(x, y);
                g.RotateTransform(this.Angle);
                // Shifting back by half the size puts the image's centre on the rotated anchor,
                // matching the centred text path.
                g.TranslateTransform(-_width / 2, -_height / 2);
                g.DrawImage(Image, new Rectangle(0, 0, (int)_width, (int)_height), 0, 0, Image.Width, Image.Height, GraphicsUnit.Pixel, imgAttr);
            }
        }

        private PointF CalPosition(SizeF size)
        {
            // Positions 1 to 6 pick an anchor; 0, 7 and any other value use the centre.
            PointF position = new PointF();
            if (this.Position == 1)
            {
                position = CalPosition1(size);
            }
            else if (this.Position == 2)
            {
                position = CalPosition2(size);
            }
            else if (this.Position == 3)
            {
                position = CalPosition3(size);
            }
            else if (this.Position == 0)
            {
                position = CalPosition0(size);
            }
            else if (this.Position == 4)
            {
                position = CalPosition4(size);
            }
            else if (this.Position == 5)
            {
                position = CalPosition5(size);
            }
            else if (this.Position == 6)
            {
                position = CalPosition6(size);
            }
            else
            {
                position = CalPosition0(size);
            }
            return position;
        }

        /// <summary>
        /// Centre of the Width by Height area; the size argument is not used.
        /// </summary>
        private PointF CalPosition0(SizeF wordSize)
        {
            return new PointF()
            {
                X = this.Width / 2,
                Y = this.Height / 2
            };
        }

        private PointF CalPosition1(SizeF wordSize)
        {
            float A = 0;
            float B = 0;
            float Angle = 0f;
            PointF _position = new PointF();

            // The angle is folded into 0 to 89 degrees, and the roles of width and height swap
            // every quarter turn, so the rotated box's half extents come from plain sine and
            // cosine. The same folding is used by each anchor below. An Angle below 0, or of 360
            // or more, matches no branch, which leaves both sides at 0 and the result at the bare
            // anchor point.
            if (this.Angle >= 0 && this.Angle < 90)
            {
                A = wordSize.Height;
                B = wordSize.Width;
                Angle = this.Angle;
            }
            else if (this.Angle >= 90 && this.Angle < 180)
            {
                A = wordSize.Width;
                B = wordSize.Height;
                Angle = this.Angle - 90;
            }
            else if (this.Angle >= 180 && this.Angle < 270)
            {
                A = wordSize.Height;
                B = wordSize.Width;
                Angle = this.Angle - 180;
            }
            else if (this.Angle >= 270 && this.Angle < 360)
            {
                A = wordSize.Width;
                B = wordSize.Height;
                Angle = this.Angle - 270;
            }
            Angle = (float)((Angle) / 180.0 * Math.PI);
            // Top-left anchor, inset by half the rotated extents. Text of 100 by 20 at 0 degrees
            // gives (50, 10), and at 45 degrees both coordinates are about 42.43.
            _position.X = (float)Math.Abs(Math.Sin(Angle) * (A / 2) + Math.Cos(Angle) * (B / 2));
            _position.Y = (float)Math.Abs(Math.Cos(Angle) * (A / 2) + Math.Sin(Angle) * (B / 2));

            return _position;
        }

        private PointF CalPosition2(SizeF wordSize)
        {
            float A = 0;
            float B = 0;
            float Angle = 0f;
            PointF _position = new PointF();
            _position.X = this.Width / 2;

            if (this.Angle >= 0 && this.Angle < 90)
            {
                A = wordSize.Width;
                B = wordSize.Height;
                Angle = this.Angle;
            }
            else if (this.Angle >= 90 && this.Angle < 180)
            {
                A = wordSize.Height;
                B = wordSize.Width;
                Angle = this.Angle - 90;
            }
            else if (this.Angle >= 180 && this.Angle < 270)
            {
                A = wordSize.Width;
                B = wordSize.Height;
                Angle = this.Angle - 180;
            }
            else if (this.Angle >= 270 && this.Angle < 360)
            {
                A = wordSize.Height;
                B = wordSize.Width;
                Angle = this.Angle - 270;
            }

            Angle = (float)((Angle) / 180.0 * Math.PI);
            _position.X = this.Width / 2;
            // Top centre. For text of 100 by 20 at 0 degrees, Y is 10, which is half the height.
            _position.Y = (float)Math.Abs(Math.Sin(Angle) * (A / 2 - B / 2 * Math.Tan(Angle)) + (B / 2) / Math.Cos(Angle));

            return _position;
        }

        private PointF CalPosition3(SizeF wordSize)
        {
            float A = 0;
            float B = 0;
            float Angle = 0f;
            PointF _position = new PointF();
            if (this.Angle >= 0 && this.Angle < 90)
            {
                A = wordSize.Width;
                B = wordSize.Height;
                Angle = this.Angle;
            }
            else if (this.Angle >= 90 && this.Angle < 180)
            {
                A = wordSize.Height;
                B = wordSize.Width;
                Angle = this.Angle - 90;
            }
            else if (this.Angle >= 180 && this.Angle < 270)
            {
                A = wordSize.Width;
                B = wordSize.Height;
                Angle = this.Angle - 180;
            }
            else if (this.Angle >= 270 && this.Angle < 360)
            {
                A = wordSize.Height;
                B = wordSize.Width;
                Angle = this.Angle - 270;
            }

            Angle = (float)((Angle) / 180.0f * Math.PI);
            // Top right. Text of 100 by 20 at 0 degrees gives X = Width - 50 and Y = 10.
            _position.X = (float)(Width - A / 2 * Math.Abs(Math.Cos(Angle)) - B / 2 * Math.Abs(Math.Sin(Angle)));
            _position.Y = (float)(A / 2 * Math.Abs(Math.Sin(Angle)) + B / 2 * Math.Abs(Math.Cos(Angle)));
            return _position;
        }

        private PointF CalPosition4(SizeF wordSize)
        {
            float A = 0;
            float B = 0;
            float Angle = 0f;
            PointF _position = new PointF();
            if (this.Angle >= 0 && this.Angle < 90)
            {
                A = wordSize.Width;
                B = wordSize.Height;
                Angle = this.Angle;
            }
            else if (this.Angle >= 90 && this.Angle < 180)
            {
                A = wordSize.Height;
                B = wordSize.Width;
                Angle = this.Angle - 90;
            }
            else if (this.Angle >= 180 && this.Angle < 270)
            {
                A = wordSize.Width;
                B = wordSize.Height;
                Angle = this.Angle - 180;
            }
            else if (this.Angle >= 270 && this.Angle < 360)
            {
                A = wordSize.Height;
                B = wordSize.Width;
                Angle = this.Angle - 270;
            }

            Angle = (float)((Angle) / 180.0f * Math.PI);
            // Bottom-left corner, inset by half the rotated box on both axes.
            _position.X = (float)(A / 2 * Math.Abs(Math.Cos(Angle)) + B / 2 * Math.Abs(Math.Sin(Angle)));
            // Text of 100 by 20 at 0 degrees gives (50, Height - 10).
            _position.Y = (float)(Height - A / 2 * Math.Abs(Math.Sin(Angle)) - B / 2 * Math.Abs(Math.Cos(Angle)));
            return _position;
        }

        private PointF CalPosition5(SizeF wordSize)
        {
            float A = 0;
            float B = 0;
            float Angle = 0f;
            PointF _position = new PointF();
            if (this.Angle >= 0 && this.Angle < 90)
            {
                A = wordSize.Width;
                B = wordSize.Height;
                Angle = this.Angle;
            }
            else if (this.Angle >= 90 && this.Angle < 180)
            {
                A = wordSize.Height;
                B = wordSize.Width;
                Angle = this.Angle - 90;
            }
            else if (this.Angle >= 180 && this.Angle < 270)
            {
                A = wordSize.Width;
                B = wordSize.Height;
                Angle = this.Angle - 180;
            }
            else if (this.Angle >= 270 && this.Angle < 360)
            {
                A = wordSize.Height;
                B = wordSize.Width;
                Angle = this.Angle - 270;
            }

            Angle = (float)((Angle) / 180.0 * Math.PI);
            _position.X = (float)(Width / 2);
            // Bottom centre. Text of 100 by 20 at 0 degrees gives Y = Height - 20, which is a full
            // text height above the bottom edge.
            _position.Y = (float)(Height - B / Math.Cos(Angle) - (A / 2 - B * Math.Tan(Angle)) * Math.Sin(Angle));

            return _position;
        }

        private PointF CalPosition6(SizeF wordSize)
        {
            float A = 0;
            float B = 0;
            float Angle = 0f;
            PointF _position = new PointF();
            if (this.Angle >= 0 && this.Angle < 90)
            {
                A = wordSize.Height;
                B = wordSize.Width;
                Angle = this.Angle;
            }
            else if (this.Angle >= 90 && this.Angle < 180)
            {
                A = wordSize.Width;
                B = wordSize.Height;
                Angle = this.Angle - 90;
            }
            else if (this.Angle >= 180 && this.Angle < 270)
            {
                A = wordSize.Height;
                B = wordSize.Width;
                Angle = this.Angle - 180;
            }
            else if (this.Angle >= 270 && this.Angle < 360)
            {
                A = wordSize.Width;
                B = wordSize.Height;
                Angle = this.Angle - 270;
            }

            Angle = (float)((Angle) / 180.0f * Math.PI);
            // Bottom right, with the width and height roles swapped compared with CalPosition3.
            // Text of 100 by 20 at 0 degrees gives (Width - 50, Height - 10).
            _position.X = (float)(Width - A / 2 * Math.Sin(Angle) - B / 2 * Math.Cos(Angle));
            _position.Y = (float)(Height - A / 2 * Math.Cos(Angle) - B / 2 * Math.Sin(Angle));

            return _position;
        }

    }

}
