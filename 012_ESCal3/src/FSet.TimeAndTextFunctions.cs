using System;
using System.Text;
using Microsoft.VisualBasic.CompilerServices;
using ESCal3;

namespace ESCal3;

public partial class FSet
{
    /*
	 ''' <summary>
	 ''' 转化十进制为16进制
	 ''' </summary>
	 ''' <param name="args"> 0-十进制数值串;1-字符长度 可以在转换结果的开始补足数量的0</param>
	 */
    public object DEC2HEX(params object[] args)
    {
        try
        {
            // Hex and octal conversion treat args[0] as a whole number; a value that cannot
            // convert throws and falls to the "#VALUE!" branch below.
            long num = Microsoft.VisualBasic.CompilerServices.Conversions.ToLong(args[0]);
            int num2 = 0;
            bool flag = false;
            // A width is only applied when a second argument is given and is not Nothing; flag
            // records that so a width of zero can be told apart from no width.
            if (args.Length > 1 && !Microsoft.VisualBasic.Information.IsNothing(args[1]))
            {
                flag = true;
                num2 = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[1]);
            }

            if (num2 < 0)
            {
                return "#NUM!";
            }

            // The accepted range is the signed 40-bit span, -2^39 to 2^39-1, and a negative value
            // is given as its ten-digit two's-complement form.
            if (num < -549755813888L || num > 549755813887L)
            {
                return "#NUM!";
            }

            string Strings = Microsoft.VisualBasic.Conversion.Hex(num < 0L ? num + 1099511627776L : num);
            // A positive result wider than the requested width is an error, not a truncation. For
            // example, 255 gives "FF", so a width of 1 returns "#NUM!".
            if (num > 0L && flag && Strings.Length > num2)
            {
                return "#NUM!";
            }

            // Negative numbers are returned as they are and ignore the width. A result already at
            // or above the width needs no padding.
            if (num < 0L || !flag || Strings.Length >= num2)
            {
                return Strings;
            }

            // For example, 10 with width 4 gives "A", which is padded to "000A".
            Strings = Strings.PadLeft(num2, '0');
            return Strings;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "#VALUE!";
        }
    }

    public object DEC2OCT(params object[] args)
    {
        try
        {
            long num = Microsoft.VisualBasic.CompilerServices.Conversions.ToLong(args[0]);
            int num2 = 0;
            bool flag = false;
            if (args.Length > 1 && !Microsoft.VisualBasic.Information.IsNothing(args[1]))
            {
                flag = true;
                num2 = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[1]);
            }

            if (num2 < 0)
            {
                return "#NUM!";
            }

            // The accepted range is the signed 30-bit span, -2^29 to 2^29-1. Values outside it
            // return "#NUM!" before Oct is called.
            if (num < -536870912L || num > 536870911L)
            {
                return "#NUM!";
            }

            string Strings = Microsoft.VisualBasic.Conversion.Oct(num < 0L ? num + 1073741824L : num);
            // Here the width check and the padding follow the same rules as DEC2HEX. For example,
            // 8 with width 3 gives "10", which is padded to "010".
            if (num > 0L && flag && Strings.Length > num2)
            {
                return "#NUM!";
            }

            if (num < 0L || !flag || Strings.Length >= num2)
            {
                return Strings;
            }

            Strings = Strings.PadLeft(num2, '0');
            return Strings;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "#VALUE!";
        }
    }

    public object FIXED(params object[] args)
    {
        try
        {
            double X = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(args[0]);
            // The number of decimals defaults to 2. A negative value makes Math.Round throw, and
            // the catch then returns an empty string.
            int num = 2;
            bool flag = false;
            if (args.Length > 1 && !Microsoft.VisualBasic.Information.IsNothing(args[1]))
            {
                num = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[1]);
            }

            if (args.Length > 2 && !Microsoft.VisualBasic.Information.IsNothing(args[2]))
            {
                flag = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean(args[2]);
            }

            // Math.Round uses banker's rounding here, so 2.125 rounded to 2 places gives 2.12. A
            // true third argument formats with the "N" pattern, which uses group separators; with
            // no pattern the rounded value is printed by default ToString.
            double X2 = Math.Round(X, num);
            string text = "";
            if (flag)
            {
                text = "N" + num;
            }

            return X2.ToString(text);
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "";
        }
    }

    public object LOWER(params object[] args)
    {
        try
        {
            return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]).ToLower();
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "";
        }
    }

    public object SIGN(params object[] args)
    {
        try
        {
            // The value is compared as a decimal. Input that cannot convert gives 0 from the catch
            // rather than an error code.
            decimal d = Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(args[0]);
            if (decimal.Compare(d, 0m) == 0)
            {
                return 0;
            }

            if (decimal.Compare(d, 0m) > 0)
            {
                return 1;
            }

            return -1;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return 0;
        }
    }

    public object SQRT(params object[] args)
    {
        try
        {
            decimal d = Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(args[0]);
            // A negative input returns "#NUM!". Input that cannot convert returns 0.
            if (decimal.Compare(d, 0m) < 0)
            {
                return "#NUM!";
            }

            return Math.Sqrt(Convert.ToDouble(d));
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return 0;
        }
    }

    public object UPPER(params object[] args)
    {
        try
        {
            return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]).ToUpper();
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "";
        }
    }

    public object TIME(params object[] args)
    {
        try
        {
            int Hour = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[0]);
            int Minute = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[1]);
            int Second = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[2]);
            // Each of these checks rejects a value outside its clock range, so an hour above 23 or
            // a minute or second above 59 returns "#NUM!".
            if (Hour < 0 || Hour > 23)
            {
                return "#NUM!";
            }

            if (Minute < 0 || Minute > 59)
            {
                return "#NUM!";
            }

            if (Second < 0 || Second > 59)
            {
                return "#NUM!";
            }

            // The serial is a fraction of a day, so 0:00:00 gives 0.
            return Microsoft.VisualBasic.DateAndTime.TimeSerial(Hour, Minute, Second).ToOADate();
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "";
        }
    }

    /*
	 ''' <summary>
	 ''' 取时,时间
	 ''' </summary>
	 ''' <param name="args">0-时间值</param>
	 */
    public object HOUR(params object[] args)
    {
        try
        {
            // The time value may be a number or date text and is first turned into an OLE
            // Automation serial. Text that cannot be read becomes 0, which is midnight.
            decimal d = Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(getTimeVal(Microsoft.VisualBasic.CompilerServices.Conversions
                .ToString(args[0])));
            // The bounds 0 to 2958466 keep the serial within the range that DateTime.FromOADate
            // accepts. A larger value gives "#NUM!".
            if (decimal.Compare(d, 0m) < 0 || decimal.Compare(d, 2958466m) > 0)
            {
                return "#NUM!";
            }

            return DateTime.FromOADate(Convert.ToDouble(d)).Hour;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "";
        }
    }

    /*
	 ''' <summary>
	 ''' 取分,时间
	 ''' </summary>
	 ''' <param name="args">0-时间值</param>
	 */

    public object MINUTE(params object[] args)
    {
        try
        {
            decimal d = Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(getTimeVal(Microsoft.VisualBasic.CompilerServices.Conversions
                .ToString(args[0])));
            if (decimal.Compare(d, 0m) < 0 || decimal.Compare(d, 2958466m) > 0)
            {
                return "#NUM!";
            }

            return DateTime.FromOADate(Convert.ToDouble(d)).Minute;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "";
        }
    }

    /*
	 ''' <summary>
	 ''' 取秒,时间
	 ''' </summary>
	 ''' <param name="args">0-时间值</param>
	 */
    public object SECOND(params object[] args)
    {
        try
        {
            decimal d = Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(getTimeVal(Microsoft.VisualBasic.CompilerServices.Conversions
                .ToString(args[0])));
            if (decimal.Compare(d, 0m) < 0 || decimal.Compare(d, 2958466m) > 0)
            {
                return "#NUM!";
            }

            return DateTime.FromOADate(Convert.ToDouble(d)).Second;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "";
        }
    }

    /*
	 ''' <summary>
	 ''' 取周几
	 ''' </summary>
	 ''' <param name="args">0-时间值 1-返回值类型 为1时,周日是每周的第一天,序列号 1 (星期日) 到 7 (星期六) </param>
	 */
    public object WEEKDAY(params object[] args)
    {
        try
        {
            decimal d = Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(getTimeVal(Microsoft.VisualBasic.CompilerServices.Conversions
                .ToString(args[0])));
            if (decimal.Compare(d, 0m) < 0 || decimal.Compare(d, 2958466m) > 0)
            {
                return "#NUM!";
            }

            // The return type defaults to 1. Only 1 to 3 and 11 to 17 are accepted.
            int num = 1;
            if (args.Length > 1 && !Microsoft.VisualBasic.Information.IsNothing(args[1]))
            {
                num = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[1]);
            }

            // Types 4 to 10 fall inside the rejected gap and return "#NUM!".
            if (num < 1 || num > 17 || (num > 3 && num < 11))
            {
                return "#NUM!";
            }

            // DayOfWeek counts Sunday as 0 and Saturday as 6.
            int num2 = (int)DateTime.FromOADate(Convert.ToDouble(d)).DayOfWeek;
            switch (num)
            {
                case 1:
                    {
                        return checked(num2 + 1);
                    }
                case 2:
                    {
                        // With type 2, Monday is 1 and Sunday is 7.
                        return Microsoft.VisualBasic.Interaction.IIf(num2 == 0, (object)checked(num2 + 7), num2);
                    }
                case 3:
                    {
                        // With type 3, Monday is 0 and Sunday is 6.
                        return Microsoft.VisualBasic.CompilerServices.Operators.SubtractObject(Microsoft.VisualBasic.Interaction.IIf(num2 == 0, (object)
                            checked(num2 + 7), num2), 1);
                    }
                default:
                    // Types 11 to 17 make the week begin on Monday through Sunday. For example,
                    // with type 11 (Monday first), Tuesday is (2-0+7)%7, which is 2. Sunday gives
                    // (0-0+7)%7, which is 0 and is mapped to 7.
                    num2 = checked(num2 - (num - 11) + 7) % 7;
                    if (num2 == 0)
                    {
                        num2 = 7;
                    }

                    return num2;
            }
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "";
        }
    }

    public object getTimeVal(string txt)
    {
        try
        {
            double DateValue;
            // Plain numbers are taken as serials first. The '#' delimiters are then trimmed so
            // literals like #2020-1-1# can be parsed as dates. Text that is neither a number nor a
            // date gives 0.
            if (double.TryParse(txt, out DateValue))
            {
                return DateValue;
            }

            txt = txt.Trim('#');
            DateTime TheTime;
            if (DateTime.TryParse(txt, out TheTime))
            {
                return TheTime.ToOADate();
            }

            return 0;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "";
        }
    }

    /*
	 ''' <summary>
	 ''' 将半角字符转换为全角字符
	 ''' </summary>
	 ''' <param name="args">0-文本串</param>
	 */
    public object WIDECHAR(params object[] args)
    {
        try
        {
            string Strings = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]);
            StringBuilder stringBuilder = new StringBuilder();
            char[] array = Strings.ToCharArray();
            foreach (char c in array)
            {
                checked
                {
                    // Printable ASCII from 0x21 to 0x7E maps to the full-width block at an offset
                    // of 0xFEE0. For example, 'A' (0x41) becomes U+FF21. A space maps to the
                    // ideographic space U+3000.
                    if (c >= ' ' && c <= '~')
                    {
                        if (c == ' ')
                        {
                            stringBuilder.Append('\u3000');
                        }
                        else
                        {
                            stringBuilder.Append(Microsoft.VisualBasic.Strings.ChrW(c + 65280 - 32));
                        }
                    }
                    else
                    {
                        stringBuilder.Append(c);
                    }
                }
            }

            return stringBuilder.ToString();
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "";
        }
    }

    /*
	 ''' <summary>
	 ''' 将全角字符转换为半角字符
	 ''' </summary>
	 ''' <param name="args">0-文本串</param>
	 */
    public object ASC1(params object[] args)
    {
        try
        {
            string Strings = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]);
            StringBuilder stringBuilder = new StringBuilder();
            char[] array = Strings.ToCharArray();
            foreach (char c in array)
            {
                checked
                {
                    // This is the reverse of WIDECHAR. U+FF01 to U+FF5E maps back by subtracting
                    // 0xFEE0. U+FF00 and U+3000 both become an ASCII space.
                    if ((c >= 65280 && c <= 65374) || c == '\u3000')
                    {
                        if (c == 65280 || c == '\u3000')
                        {
                            stringBuilder.Append(' ');
                        }
                        else
                        {
                            stringBuilder.Append(Microsoft.VisualBasic.Strings.ChrW(c - 65280 + 32));
                        }
                    }
                    else
                    {
                        stringBuilder.Append(c);
                    }
                }
            }

            return stringBuilder.ToString();
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "";
        }
    }

    /*
	 ''' <summary>
	 ''' 取日期和时间
	 ''' </summary>
	 */
    public object NOW1(params object[] args)
    {
        try
        {
            return DateTime.Now.ToOADate();
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return 0;
        }
    }

    /*
	 ''' <summary>
	 ''' 取整数
	 ''' </summary>
	 ''' <param name="args">0-值</param>
	 */
    public object INT(params object[] args)
    {
        try
        {
            // The value is floored before Convert.ToInt32, so 2.7 gives 2 and -1.5
            // gives -2. Values outside the int range throw, and the catch returns 0.
            return Convert.ToInt32(Math.Floor(Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(args[0])));
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return 0;
        }
    }

    /*
	 ''' <summary>
	 ''' 取正切值
	 ''' </summary>
	 ''' <param name="args">0-值</param>
	 */
    public object TAN(params object[] args)
    {
        try
        {
            return Math.Tan(Convert.ToDouble(Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(args[0])));
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return 0;
        }
    }

    /*
	 ''' <summary>
	 ''' 取右边字符
	 ''' </summary>
	 ''' <param name="args">0-字符 1-长度</param>
	 */
    public object RIGHT(params object[] args)
    {
        try
        {
            string Strings = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]);
            int num = 1;
            // Unlike the other functions, this one converts args[1] even when it is Nothing. A
            // count of zero or less returns "#VALUE!", and a count longer than the text returns
            // the whole text.
            if (args.Length > 1)
            {
                num = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[1]);
            }

            if (num <= 0)
            {
                return "#VALUE!";
            }

            if (Strings.Length <= num)
            {
                return Strings;
            }

            return Strings.Substring(checked(Strings.Length - num), num);
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return string.Empty;
        }
    }

    /*
	 ''' <summary>
	 ''' 取字符串长度
	 ''' </summary>
	 ''' <param name="args">0-文本</param>
	 */
    public object LEN(params object[] args)
    {
        try
        {
            return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]).Length;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return 0;
        }
    }

    /*
	 ''' <summary>
	 ''' 去空格
	 ''' </summary>
	 ''' <param name="args">0-文本</param>
	 */
    public object TRIM(params object[] args)
    {
        try
        {
            return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]).Trim();
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            // If args[0] fails to convert, this returns the number 0 rather than an empty string.
            return 0;
        }
    }
}
