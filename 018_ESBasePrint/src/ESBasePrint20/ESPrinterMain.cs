/*
 * Gathers static helpers that turn stored print settings into System.Drawing values, along with
 * lookups for each sheet. Sheet settings live in ghSheets as one string dictionary per sheet id,
 * keyed by names from gaPropName. GetPageSize and GetPaperLandscape read that array by fixed
 * positions, so its order matters. The mapping helpers convert numeric line style codes, border
 * weights, comma-separated alignment strings and header or footer expression types, and the last
 * of these uses ResourceExternal for localized wording. The unit and colour helpers convert
 * centimetres, inches and tenths of a millimetre to points, and pack or unpack integer colours.
 */
using ESBasePrint20.ESUtils;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;

namespace ESBasePrint20
{
    /// <summary>
    /// 打印控制类
    /// </summary>
    internal class ESPrinterMain
    {
        #region 常量
        /// <summary>
        /// Default horizontal and vertical text alignment; AlignmentMapping returns the same pair
        /// when the alignment string is blank.
        /// </summary>
        private const StringAlignment cstAlign = StringAlignment.Near;
        private const StringAlignment cstValign = StringAlignment.Center;
        /// <summary>
        /// Points per centimetre and per inch, used by the conversion helpers below; 2 cm gives
        /// 56.7 pt.
        /// </summary>
        private const double cstCmToPt = 28.35;
        private const double cstInToPt = 72;
        internal const int cstFontSize = 10;
        internal const string cstLineColor = "black";
        internal const string cstFontColor = "black";

        /// <summary>
        /// cstPatternNone
        /// </summary>
        internal const int cstPatternNone = 0;

        internal const int cstFontWeight = 7;

        /// <summary>
        /// cstAutoWrap
        /// </summary>
        internal const int cstAutoWrap = 0;


        /// <summary>
        /// Token names for placeholders; ExpTrans emits the first three in square brackets, such as
        /// [PageNumber] and [TotalPage].
        /// </summary>
        internal const string cst_prt_PageNumber = "PageNumber";
        internal const string cst_prt_TotalPage = "TotalPage";
        internal const string cst_prt_PrintTime = "PrintTime";
        internal const string cst_prt_SumInPage = "SumInPage";
        #endregion

        internal PrintDocument Printer { get; set; }

        /// <summary>
        /// 排版行样式映射
        /// </summary>
        /// <param name="lineStyle"></param>   
        /// <param name="style"></param>
        /// <param name="compoundarray"></param>
        internal static void LineStyleMapping(string lineStyle, ref int style, ref string compoundarray)
        {

            // Non-numeric text, including an empty string or null, yields style 0 and returns at
            // once.
            if (!IsNumeric(lineStyle))
            {
                style = 0;
                return;
            }

            // A number that matches no listed member reaches the default branch and also yields 0.
            XlLineStyle ils = (XlLineStyle)int.Parse(lineStyle);
            switch (ils)
            {
                case XlLineStyle.xlContinuous:
                    style = 0;
                    break;

                case XlLineStyle.xlDash:
                    style = 1;
                    break;

                case XlLineStyle.xlDot:
                    style = 2;
                    break;

                case XlLineStyle.xlDouble:
                    style = 0;
                    // A double line is expressed as a solid style plus a compound pattern of two
                    // bands, one from 0 to 0.3 and one from 0.7 to 1.
                    compoundarray = "0 0.3 0.7 1";
                    break;

                case XlLineStyle.xlLineStyleNone:
                    style = 5;
                    break;

                case XlLineStyle.xlDashDot:
                case XlLineStyle.xlSlantDashDot:
                    style = 3;
                    break;

                case XlLineStyle.xlDashDotDot:
                    style = 4;
                    break;

                default:
                    style = 0;
                    break;
            }
        }

        /// <summary>
        /// int.TryParse accepts a leading sign and surrounding whitespace, so " 3 " counts as
        /// numeric, while text beyond the int range does not.
        /// </summary>
        private static bool IsNumeric(string lineStyle)
        {
            int value;
            return int.TryParse(lineStyle, out value);
        }

        /// <summary>
        /// Maps a border weight to a width: thin gives 1, medium 2, thick 3, and any other value 1.
        /// </summary>
        internal static double Trans_BorderWeight(XlBorderWeight weight)
        {
            switch (weight)
            {
                case XlBorderWeight.xlMedium:
                    return 2;
                case XlBorderWeight.xlThick:
                    return 3;
                case XlBorderWeight.xlThin:
                    return 1;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Reorders a space-separated border id list to fields 2, 0, 3, 1. For example "a b c d"
        /// becomes "c a d b". A null borderId throws on
        /// Trim.
        /// </summary>
        internal string BorderIDTans(string borderId)
        {
            borderId = borderId.Trim();
            if (string.IsNullOrEmpty(borderId))
            {
                return "";
            }
            else
            {
                // Splitting on single spaces keeps empty fields, so doubled spaces shift the
                // fields; any fields after the fourth are dropped.
                string[] arrBaorder = borderId.Split(' ');
                if (arrBaorder.Length < 4)
                {
                    return "";
                }

                return arrBaorder[2] + " " + arrBaorder[0] + " " + arrBaorder[3] + " " + arrBaorder[1];
            }
        }

        /// <summary>
        /// 单元格位置转换
        /// </summary>
        /// <param name="alignmentstr"></param>
        /// <param name="alignment"></param>
        /// <param name="lineAlignment"></param>
        /// <param name="orientation"></param>
        internal static void AlignmentMapping(string alignmentstr, ref StringAlignment alignment, ref StringAlignment lineAlignment, ref int orientation)
        {
            // A null string throws on Trim. A blank one sets the default pair and leaves
            // orientation unchanged.
            if (string.IsNullOrEmpty(alignmentstr.Trim()))
            {
                alignment = StringAlignment.Near;
                lineAlignment = StringAlignment.Center;
                return;
            }
            // The string needs at least two comma-separated fields, horizontal first and vertical
            // second. The third field is never read, and the fourth becomes orientation when it is
            // numeric. For "center,bottom,,90" the result is Center, Far and 90.
            string[] arrAlign = alignmentstr.Split(',');
            switch (arrAlign[0])
            {
                case "left":
                    alignment = StringAlignment.Near;
                    break;
                case "center":
                    alignment = StringAlignment.Center;
                    break;
                case "right":
                    alignment = StringAlignment.Far;
                    break;
                default:
                    alignment = StringAlignment.Near;
                    break;
            }

            switch (arrAlign[1])
            {
                case "top":
                    lineAlignment = StringAlignment.Near;
                    break;
                case "center":
                    lineAlignment = StringAlignment.Center;
                    break;
                case "bottom":
                    lineAlignment = StringAlignment.Far;
                    break;
                default:
                    lineAlignment = StringAlignment.Center;
                    break;
            }

            // Without a numeric fourth field, orientation keeps whatever the caller passed in.
            if (arrAlign.Length >= 4 && IsNumeric(arrAlign[3]))
            {
                orientation = int.Parse(arrAlign[3]);
            }
        }

        /// <summary>
        /// 转换特殊字符
        /// </summary>
        /// <param name="exp_type"></param>
        /// <param name="exp"></param>
        /// <returns></returns>
        internal static string ExpTrans(int exp_type, string exp)
        {
            // Type 0 and any unknown type return exp unchanged; the other types return fixed text
            // whose bracketed tokens are placeholder names.
            switch (exp_type)
            {
                case 0: //&=可放这里...(自定义文本)
                    return exp;
                case 1: // 页码
                    return "[PageNumber]";
                case 2: // 第[PageNumber]页
                    // The localized words come from resources R22617 and R22618 and wrap the page
                    // number token. A missing resource puts its Undefined Resource text in place
                    // of the word.
                    return ResourceExternal.Name(22617) + " [PageNumber] " + ResourceExternal.Name(22618);
                case 3: // 页码/页数
                    return "[PageNumber] / [TotalPage]";
                case 4: // 共[PageNumber]页/第&[TotalPage]页
                    return ResourceExternal.Name(22619) + " [PageNumber] " + ResourceExternal.Name(22620) + " [TotalPage] " + ResourceExternal.Name(22621);
                case 5: // 自动时间打印格式
                    return "[PrintTime]";
                default:
                    return exp;
            }
        }

        /// <summary>
        /// 获取打印纸张大小
        /// </summary>
        /// <param name="sheetId"></param>
        /// <returns></returns>
        internal PaperSize GetPageSize(int sheetId)
        {
            PaperSize rtn_value = new PaperSize();
            // ghSheets must contain sheetId, or the indexer throws KeyNotFoundException.
            var curSheet = ghSheets[sheetId];

            if (curSheet.ContainsKey(gaPropName[16]))
            {
                // gaPropName[16] is PaperHeight and gaPropName[15] is PaperWidth. The stored text
                // is parsed with the current culture, divided by 2.54 and truncated, so "2970"
                // gives 1169.
                rtn_value.Height = (int)(double.Parse(curSheet[gaPropName[16]]) / 2.54);
            }
            else
            {
                rtn_value.Height = 1169;
            }

            if (curSheet.ContainsKey(gaPropName[15]))
            {
                rtn_value.Width = (int)(double.Parse(curSheet[gaPropName[15]]) / 2.54);
            }
            else
            {
                rtn_value.Width = 827;
            }

            return rtn_value;
        }
        #region 度量转换函数
        /// <summary>
        /// 厘米转点
        /// </summary>
        /// <param name="v">厘米数</param>
        /// <returns>点数</returns>
        private double CentimetersToPoint(double v)
        {
            return v * cstCmToPt;
        }

        /// <summary>
        /// 英寸转点
        /// </summary>
        /// <param name="v">英寸数</param>
        /// <returns>点数</returns>
        internal static double InchesToPoint(double v)
        {
            return v * cstInToPt;
        }

        /// <summary>
        /// 1/10毫米转点
        /// </summary>
        /// <param name="v">1/10 MM数</param>
        /// <returns>点数</returns>
        private double TenthsOfMMToPoint(double v)
        {
            // Multiplying by 0.01 turns tenths of a millimetre into centimetres: 100 becomes 1 cm,
            // which becomes 28.35 pt.
            return CentimetersToPoint(v * 0.01);
        }
        #endregion

        #region Utility
        internal static Color RGB(int color)
        {
            // Reads red from the lowest byte, green from the next byte and blue from the third;
            // the top byte is ignored and alpha is always 255. For 0x00FF8040, red is 0x40, green
            // is 0x80 and blue is 0xFF.
            int R = 255 & color;
            int G = 65280 & color;
            G >>= 8;
            int B = 16711680 & color;
            B >>= 16;
            return Color.FromArgb(R, G, B);
        }

        internal static int ParseRGB(Color color)
        {
            // Packs red into the highest of three bytes, then green, then blue, so (1, 2, 3) gives
            // 65536 + 512 + 3 = 66051; alpha is dropped.
            return (color.R * 256 * 256) + (color.G * 256) + color.B;
        }
        #endregion

        /// <summary>
        /// 获取横纵向打印
        /// </summary>
        /// <param name="sheetId"></param>
        /// <returns></returns>
        internal bool GetPaperLandscape(int sheetId)
        {
            var curSheet = ghSheets[sheetId];
            // gaPropName[3] is Orientation. Only the exact stored text "2" returns true, and a
            // missing key returns false.
            if (!curSheet.ContainsKey(gaPropName[3]))
            {
                return false;
            }

            return (curSheet[gaPropName[3]] == "2");
        }

        #region 变量定义
        /// <summary>
        /// 存储Sheet页的属性信息
        /// </summary>
        internal Dictionary<int, Dictionary<string, string>> ghSheets = new Dictionary<int, Dictionary<string, string>>();

        /// <summary>
        /// 默认字体
        /// </summary>
        internal string FontName = "宋体";

        /// <summary>
        /// 纸张属性名称列表
        /// </summary>
        internal Dictionary<string, int> ghPaperName = new Dictionary<string, int>();

        internal Dictionary<int, PaperSize> ghPaperSize = new Dictionary<int, PaperSize>();

        /// <summary>
        /// 排版区域属性
        /// </summary>
        internal static string[] gaPropName = {"PageHeader", "PageFooter", "Margin",
                                                "Orientation", "Zoom", "WebPageHeader",
                                                "WebPageFooter", "IgnoreColor", "IgnoreLine",
                                                "PrintArea", "MarginL", "MarginT", 
                                                "MarginR", "MarginB", "PaperSize", 
                                                "PaperWidth", "PaperHeight", "PaperSizeUnit", 
                                                "Overprint", "PrintFlds", "NotPrint_rngType",
                                                "FldsNotPrint", "ComputerName", "PaperName", 
                                                "FooterFixed", "RptFooterFixed", "RefreshHeight",
                                                "FitToPagesWide", "FitToPagesTall"
                                                };

        /// <summary>
        /// 当前打印机名称
        /// </summary>
        internal string gsPrintName = "";

        #endregion
    }

}
