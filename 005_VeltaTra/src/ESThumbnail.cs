using System.Drawing.Drawing2D;
using System.Drawing;
using System;
using System.IO;

/// <summary>
/// 生成缩略图
/// </summary>
public static class ESThumbnail
{
    /// <summary>
    /// 按比例缩小图片
    /// </summary>
    /// <param name="localImagePath">本地需要缩略的图片</param>
    /// <param name="thumbnailImagePath">缩略图绝对路径（包括后缀）</param>
    /// <param name="width">缩略图的宽度</param>
    /// <param name="height">缩略图的高度</param>
    public static void MakeThnumbnail(string localImagePath, string thumbnailImagePath, int width, int height)
    {
        if (!File.Exists(localImagePath)) return;

        //从文件创建Image
        Image image = Image.FromFile(localImagePath);

        //先计算生成的缩略图的大小
        int newWidth = width;
        int newHeight = height;

        //获取原始文件宽高（图像大小）
        int _width = image.Width;
        int _height = image.Height;

        // The side that limits the fit is scaled to the box, and the other is set to keep the aspect ratio.
        // For 800x400 fitted into 100x100, the drawn size is 100x50.
        if ((long)_width * height > (long)_height * width) //如果原始文件的宽高比比缩略图的大，说明高的需要缩小，则用宽的比例等比缩小来作为缩略图的高
        {
            newHeight = image.Height * width / image.Width;
        }
        else//否则相反
        {
            newWidth = image.Width * height / image.Height;
        }

        //从Bitmap创建一个System.Drawing.Graphics
        Image bitmap = new Bitmap(width, height);
        Graphics graphics = Graphics.FromImage(bitmap);

        //设置高质量插值法
        graphics.InterpolationMode = InterpolationMode.High;

        //设置高质量,低速度呈现平滑程度
        graphics.SmoothingMode = SmoothingMode.HighQuality;

        //清空画布并以白色背景填充
        graphics.Clear(Color.White);
        graphics.DrawImage(image, new Rectangle((width - newWidth) / 2, (height - newHeight) / 2, newWidth, newHeight), 0, 0, _width, _height, GraphicsUnit.Pixel);

        //保存缩略图
        try
        {
            // Saved as JPEG whatever extension the target path has.
            bitmap.Save(thumbnailImagePath, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            // The source image, canvas and graphics are released even when saving fails.
            image.Dispose();
            bitmap.Dispose();
            graphics.Dispose();
        }
    }
}
