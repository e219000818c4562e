/*
 * Plain data holders for print page settings, with no methods of their own. PrintPageModel gathers
 * the page options, one PostWaterMark and a list of FillGridMode expressions, while Triggers holds
 * three string lists. Each value is either what a caller assigns or the field's default.
 */
using System.Collections.Generic;
namespace EsWeb.Utility
{
    /// <summary>
    /// Fields with no initializer start at zero, so Type 0 (text), Position 0 (TopLeft) and Angle 0
    /// apply unless set; Opacity starts at 255.
    /// </summary>
    public class PostWaterMark
    {
        //水印类型：0-文本、1-图片
        public int Type;

        //图片大小为0时
        public string Image { get; set; }
        public string ImageFormat { get; set; }
        public string ImagePath { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        //水印文本
        public string Word = "水印";

        //备注
        public string WordDesc = "";

        //字体
        public string FontName = "宋体";

        //字颜色色
        public string FontColor = "";

        //字号
        public float FontSize;

        //透明
        public int Opacity = 255;

        //旋转角度
        public int Angle;

        //位置:0-TopLeft、1-TopCenter、2-TopRight
        // 3-CenterLeft、4-Center、5-CenterRight 
        // 6-BottomLeft、7-BottomCenter、8-BottomRight
        public int Position;
        public int ImgWidth;
        public int ImgHeight;
    }
    /// <summary>
    /// ExpType is a string, so the kinds are the texts "0", "1" and "2", not numbers.
    /// </summary>
    public class FillGridMode
    {
        /// <summary>
        /// 类型：0=填报时表达式；1=保存时表达式；2=加载时表达式
        /// </summary>
        public string ExpType;
        /// <summary>
        /// 地址
        /// </summary>
        public string Address;
        /// <summary>
        /// 表达式
        /// </summary>
        public string Exp;
        public string Display;
    }
    /// <summary>
    /// Margins, paper sizes and fit-to-page values are held as strings; PaperSizeUnit starts as
    /// "3", so millimetres apply unless set.
    /// </summary>
    public class PrintPageModel
    {
        //方向：1横向 2竖向
        public int Orientation;

        //上下左右边距 
        public string MarginL;

        public string MarginT;
        public string MarginR;
        public string MarginB;

        //纸张名称
        public string PaperName = "";

        //纸张尺寸名称
        public string PaperSize = "";

        //单位：1-英寸，2-厘米，3-毫米
        public string PaperSizeUnit = "3";
        public string PaperWidth = "";
        public string PaperHeight = "";

        //是否忽略颜色
        public bool IgnoreColor;

        //页眉
        public string Header;

        //页脚
        public string Footer;

        //固定页脚（页脚如果大于高度）
        public bool FooterFixed;

        //报表固定页脚
        public bool RptFooterFixed;

        //web页眉
        public string WebHeader;

        //web页脚
        public string WebFooter;

        //是否叠加
        public bool Overprint;

        //是否根据浏览器刷新高度
        public bool RefreshHeight;

        //缩放类型0：无，1：整页：2：自定义
        public bool ZoomType;
        public bool SelPaper;
        //打印纸张类型
        public int PaperNo;

        public string m_sFldIds = "";
        //打印区域
        public int optWaterMarking;

        /// <summary>
        /// WaterMark has no initializer, so it stays null until assigned and needs a check before
        /// its fields are read.
        /// </summary>
        public PostWaterMark WaterMark;
        public string PrintFlds = "";

        public string NotPrintArea = "2";
        public string m_sFldsNotPrint = "";
        public string FldsNotPrint = "";

        public bool optUnit_0;
        public string FitToPagesWide = "";
        public string FitToPagesTall = "";
        public string Zoom = "";

        /// <summary>
        /// FillGrid is also null until assigned, unlike the lists in Triggers.
        /// </summary>
        public List<FillGridMode> FillGrid;
    }

    /// <summary>
    /// All three lists start empty, not null, so entries can be added at once; nothing in the class
    /// links an entry in one list to an entry in another.
    /// </summary>
    public class Triggers
    {
        public List<string> Rules = new List<string>();
        public List<string> Brcodes = new List<string>();
        public List<string> AutoIds = new List<string>();
    }
}
