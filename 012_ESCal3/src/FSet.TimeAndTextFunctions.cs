/*
 * Implements spreadsheet-style worksheet functions on FSet. Most of them take their arguments as a
 * params object array and return a boxed result. Arguments are converted with the Visual Basic
 * runtime conversions, and input outside a function's range is reported as error text such as
 * "#NUM!". Any exception is caught, recorded and cleared through ProjectData and replaced by a
 * fallback that differs per method: an error string, an empty string or 0. HOUR, MINUTE, SECOND
 * and WEEKDAY first pass their argument through getTimeVal, which turns number or date text into
 * an OLE Automation date serial, and then read the part they need from DateTime.FromOADate.
 */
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
            // args[0] is required; an empty array makes the index throw, and the catch returns
            // "#VALUE!", as it does for a value that cannot convert to a long.
            long number = Microsoft.VisualBasic.CompilerServices.Conversions.ToLong(args[0]);
            int width = 0;
            bool hasWidth = false;
            // A width is only applied when a second argument is given and is not Nothing; hasWidth
            // records that so a width of zero can be told apart from no width.
            if (args.Length > 1 && !Microsoft.VisualBasic.Information.IsNothing(args[1]))
            {
                hasWidth = true;
                width = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[1]);
            }

            // A negative width is rejected before the number is looked at, even though a negative
            // number would otherwise ignore the width.
            if (width < 0)
            {
                return "#NUM!";
            }

            // The accepted range is the signed 40-bit span, -2^39 to 2^39-1, and a negative value
            // is given as its ten-digit two's-complement form.
            if (number < -549755813888L || number > 549755813887L)
            {
                return "#NUM!";
            }

            // A negative number is shifted by 2^40 to its two's-complement bit pattern, so -1
            // becomes 1099511627775 and prints as FFFFFFFFFF, while a non-negative number prints
            // as it is, e.g. 26 gives 1A.
            string hexText = Microsoft.VisualBasic.Conversion.Hex(number < 0L ? number + 1099511627776L : number);
            // Only positive numbers are checked against the width: 255 with width 1 gives FF, two
            // digits, so "#NUM!". An explicit width of 0 therefore fails every positive number,
            // while 0 itself still gives "0".
            if (number > 0L && hasWidth && hexText.Length > width)
            {
                return "#NUM!";
            }

            // Negative numbers ignore the width and keep all ten digits; without a width, or when
            // the digits already fill it, the text is returned unpadded.
            if (number < 0L || !hasWidth || hexText.Length >= width)
            {
                return hexText;
            }

            // Left-pads with zeros up to the width, e.g. 26 with width 4 gives 001A.
            hexText = hexText.PadLeft(width, '0');
            return hexText;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "#VALUE!";
        }
    }

    /// <summary>
    /// Follows the same steps and width rules as DEC2HEX but in base 8 over a signed 30-bit range.
    /// </summary>
    public object DEC2OCT(params object[] args)
    {
        try
        {
            long number = Microsoft.VisualBasic.CompilerServices.Conversions.ToLong(args[0]);
            int width = 0;
            bool hasWidth = false;
            if (args.Length > 1 && !Microsoft.VisualBasic.Information.IsNothing(args[1]))
            {
                hasWidth = true;
                width = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[1]);
            }

            if (width < 0)
            {
                return "#NUM!";
            }

            // Accepts -2^29 through 2^29-1; anything outside returns "#NUM!".
            if (number < -536870912L || number > 536870911L)
            {
                return "#NUM!";
            }

            // A negative number is shifted by 2^30, so -1 becomes 1073741823 and prints as
            // 7777777777, ten octal digits; 8 prints as 10.
            string octText = Microsoft.VisualBasic.Conversion.Oct(number < 0L ? number + 1073741824L : number);
            // As in DEC2HEX, only a positive number can overflow the width: 64, octal 100, with
            // width 2 returns "#NUM!".
            if (number > 0L && hasWidth && octText.Length > width)
            {
                return "#NUM!";
            }

            if (number < 0L || !hasWidth || octText.Length >= width)
            {
                return octText;
            }

            // With room to spare the text is zero-padded, so 64 with width 5 gives 00100.
            octText = octText.PadLeft(width, '0');
            return octText;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "#VALUE!";
        }
    }

    /// <summary>
    /// Rounds to a count of decimals, default 2, and returns text; a true third argument switches
    /// to the "N" format with group separators.
    /// </summary>
    public object FIXED(params object[] args)
    {
        try
        {
            double X = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(args[0]);
            int decimals = 2;
            bool useGrouping = false;
            if (args.Length > 1 && !Microsoft.VisualBasic.Information.IsNothing(args[1]))
            {
                decimals = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[1]);
            }

            if (args.Length > 2 && !Microsoft.VisualBasic.Information.IsNothing(args[2]))
            {
                useGrouping = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean(args[2]);
            }

            // Math.Round rounds halves to even by default, so 2.5 with 0 decimals gives 2; a
            // decimals count below 0 or above 15 throws and the catch returns an empty string.
            double rounded = Math.Round(X, decimals);
            // With the empty pattern the general format is used and trailing zeros vanish: 3.1
            // with 2 decimals gives "3.1". With grouping on, "N2" keeps both decimals and adds
            // separators per the current culture, e.g. 1234.5 gives 1,234.50 under en-US.
            string formatPattern = "";
            if (useGrouping)
            {
                formatPattern = "N" + decimals;
            }

            return rounded.ToString(formatPattern);
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "";
        }
    }

    /// <summary>
    /// Lower-cases with the current culture's rules; on any failure an empty string is returned.
    /// </summary>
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
            // Compares as decimal, so a value beyond decimal's range throws on conversion and the
            // catch returns 0, the same result as a real zero.
            decimal value = Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(args[0]);
            if (decimal.Compare(value, 0m) == 0)
            {
                return 0;
            }

            if (decimal.Compare(value, 0m) > 0)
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
            decimal value = Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(args[0]);
            // Negative input gives "#NUM!", but input that cannot convert returns 0 from the
            // catch; the root is a double, e.g. 2.25 gives 1.5.
            if (decimal.Compare(value, 0m) < 0)
            {
                return "#NUM!";
            }

            return Math.Sqrt(Convert.ToDouble(value));
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return 0;
        }
    }

    /// <summary>
    /// Upper-cases with the current culture's rules; on any failure an empty string is returned.
    /// </summary>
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
            // Exactly three arguments are read; fewer make the index throw and the catch returns
            // an empty string.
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

            // TimeSerial yields a time with no day part, which ToOADate turns into just the
            // fraction of a day: 12, 0, 0 gives 0.5 and 6, 0, 0 gives 0.25.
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
            // The argument goes through getTimeVal as text: number text such as "0.75" is taken as
            // a serial, date or time text is parsed, and unparseable text becomes 0, which reads
            // as hour 0.
            decimal serial = Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(getTimeVal(Microsoft.VisualBasic.CompilerServices.Conversions
                .ToString(args[0])));
            // Only serials from 0 through 2958466 are read, anything else returns "#NUM!"; MINUTE,
            // SECOND and WEEKDAY use the same bounds.
            if (decimal.Compare(serial, 0m) < 0 || decimal.Compare(serial, 2958466m) > 0)
            {
                return "#NUM!";
            }

            // Reads the hour from the fraction of the day: serial 0.75 is 18:00, so 18.
            return DateTime.FromOADate(Convert.ToDouble(serial)).Hour;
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
            // Same conversion and bounds as HOUR; time text such as "6:15" gives 15.
            decimal serial = Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(getTimeVal(Microsoft.VisualBasic.CompilerServices.Conversions
                .ToString(args[0])));
            if (decimal.Compare(serial, 0m) < 0 || decimal.Compare(serial, 2958466m) > 0)
            {
                return "#NUM!";
            }

            return DateTime.FromOADate(Convert.ToDouble(serial)).Minute;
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
            // FromOADate rounds the serial to whole milliseconds, so a fraction within half a
            // millisecond below a second boundary reads as the next second.
            decimal serial = Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(getTimeVal(Microsoft.VisualBasic.CompilerServices.Conversions
                .ToString(args[0])));
            if (decimal.Compare(serial, 0m) < 0 || decimal.Compare(serial, 2958466m) > 0)
            {
                return "#NUM!";
            }

            return DateTime.FromOADate(Convert.ToDouble(serial)).Second;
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
            decimal serial = Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(getTimeVal(Microsoft.VisualBasic.CompilerServices.Conversions
                .ToString(args[0])));
            if (decimal.Compare(serial, 0m) < 0 || decimal.Compare(serial, 2958466m) > 0)
            {
                return "#NUM!";
            }

            // The type defaults to 1, also when the second argument is Nothing.
            int returnType = 1;
            if (args.Length > 1 && !Microsoft.VisualBasic.Information.IsNothing(args[1]))
            {
                returnType = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[1]);
            }

            // Valid types are 1, 2, 3 and 11 through 17; all others, such as 4 or 10, give
            // "#NUM!".
            if (returnType < 1 || returnType > 17 || (returnType > 3 && returnType < 11))
            {
                return "#NUM!";
            }

            // DayOfWeek counts Sunday as 0 through Saturday as 6.
            int dayNumber = (int)DateTime.FromOADate(Convert.ToDouble(serial)).DayOfWeek;
            switch (returnType)
            {
                // Type 1 numbers Sunday 1 to Saturday 7.
                case 1:
                    {
                        return checked(dayNumber + 1);
                    }
                // Type 2 turns Sunday's 0 into 7, giving Monday 1 to Sunday 7.
                case 2:
                    {
                        return Microsoft.VisualBasic.Interaction.IIf(dayNumber == 0, (object)checked(dayNumber + 7), dayNumber);
                    }
                // Type 3 is the type 2 number minus one, Monday 0 to Sunday 6.
                case 3:
                    {
                        return Microsoft.VisualBasic.CompilerServices.Operators.SubtractObject(Microsoft.VisualBasic.Interaction.IIf(dayNumber == 0, (object)
                            checked(dayNumber + 7), dayNumber), 1);
                    }
                // Types 11 to 17 make DayOfWeek (type - 10) mod 7 the first day. For type 12 a
                // Tuesday (2) gives (2 - 1 + 7) mod 7 = 1, and a Monday gives 0, which becomes 7;
                // type 17 makes Sunday 1 and Saturday 7.
                default:
                    dayNumber = checked(dayNumber - (returnType - 11) + 7) % 7;
                    if (dayNumber == 0)
                    {
                        dayNumber = 7;
                    }

                    return dayNumber;
            }
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return "";
        }
    }

    /// <summary>
    /// Turns text into an OLE Automation date serial for HOUR, MINUTE, SECOND and WEEKDAY. The
    /// result is a double when parsing succeeds, the integer 0 when nothing parses, and an empty
    /// string if an exception occurs.
    /// </summary>
    public object getTimeVal(string txt)
    {
        try
        {
            double DateValue;
            // Number text is tried first and is taken as a serial as it stands, so "1.5" is never
            // read as a date; parsing follows the current culture.
            if (double.TryParse(txt, out DateValue))
            {
                return DateValue;
            }

            // Strips # from both ends so a literal written as #...# reaches DateTime.TryParse;
            // text holding only a time parses onto the current date, whose day part HOUR, MINUTE
            // and SECOND ignore.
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
            string inputText = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]);
            StringBuilder stringBuilder = new StringBuilder();
            char[] chars = inputText.ToCharArray();
            foreach (char c in chars)
            {
                checked
                {
                    // Only printable ASCII, space (32) through tilde (126), is widened; every
                    // other character, full-width ones included, is copied unchanged.
                    if (c >= ' ' && c <= '~')
                    {
                        // Space maps to the ideographic space U+3000, because the fixed offset
                        // would land it on U+FF00.
                        if (c == ' ')
                        {
                            stringBuilder.Append('\u3000');
                        }
                        else
                        {
                            // Other characters move up by 65248 into the full-width block: 'A'
                            // (65) becomes U+FF21 and '!' (33) becomes U+FF01.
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
            string inputText = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]);
            StringBuilder stringBuilder = new StringBuilder();
            char[] chars = inputText.ToCharArray();
            foreach (char c in chars)
            {
                checked
                {
                    // Accepts U+FF00 through U+FF5E plus the ideographic space; any other
                    // character, ASCII included, passes through.
                    if ((c >= 65280 && c <= 65374) || c == '\u3000')
                    {
                        // Both U+FF00 and U+3000 become a plain space.
                        if (c == 65280 || c == '\u3000')
                        {
                            stringBuilder.Append(' ');
                        }
                        else
                        {
                            // Reverses WIDECHAR's offset: U+FF21 (65313) minus 65248 gives 65,
                            // 'A', so WIDECHAR followed by ASC1 restores printable ASCII.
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
            // Local current date and time as a serial: whole days in the integer part, time of day
            // in the fraction.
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
            // The argument is in radians and passes through decimal first, so a value beyond
            // decimal's range throws and returns 0.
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
            string inputText = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]);
            // The count defaults to 1 only when there is no second argument; a Nothing second
            // argument converts to 0 and returns "#VALUE!".
            int count = 1;
            if (args.Length > 1)
            {
                count = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[1]);
            }

            if (count <= 0)
            {
                return "#VALUE!";
            }

            // A count at or beyond the length returns the whole text, so "abc" with 5 gives "abc".
            if (inputText.Length <= count)
            {
                return inputText;
            }

            // Takes the last count characters: "abcdef" with 2 starts at index 4 and gives "ef".
            return inputText.Substring(checked(inputText.Length - count), count);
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
            // Counts UTF-16 code units, so a character outside the Basic Multilingual Plane counts
            // as 2.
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
            // String.Trim removes leading and trailing white space, U+3000 included, and keeps
            // inner spaces; the failure path returns the integer 0, not an empty string.
            return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]).Trim();
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return 0;
        }
    }
}
