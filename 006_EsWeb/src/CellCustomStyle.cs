/*
 * Formats a cell value with a spreadsheet-style custom number format. AnalysisFormat splits the
 * format on ';' into up to four sections, and AnalysisFormatValue rewrites each section into a
 * .NET format string. Both fill one Hashtable whose keys end in the section index: format,
 * culture, expression (the condition), color and num (the [DBnum] tag). TransForm chooses a
 * section, tests numbers and dates against the section 0 and 1 conditions and otherwise uses
 * section 2, and gives any other text section 3. It records that index under "used" and passes the
 * value to TransFormDouble, TransFormDate or TransFormText, with an optional rewrite into Chinese
 * numerals. Formats that fail to parse raise an Exception whose message is "1".
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.Globalization;

namespace EsWeb
{
    /// <summary>
    /// Holds no fields, so each call works only on its arguments and the table it builds.
    /// </summary>
    public class CellCustomStyle
    {
        /// <summary>
        /// Returns the formatted text. Through style it also returns the parsed sections plus
        /// "used", which holds the applied section index from 0 to 3.
        /// </summary>
        public string TransForm(string value, string formatValue, ref Hashtable style, ref string msg)
        {
            try
            {
                // A new table is needed because Hashtable.Add throws on a duplicate key, and both
                // the section parsing and the "used" entry go through Add.
                style = new Hashtable();
                AnalysisFormat(formatValue, ref style, ref msg);
                // AnalysisFormat reports a bad format by throwing, not through msg, so this early
                // return happens only when msg already holds text on entry.
                if (!string.IsNullOrEmpty(msg))
                {
                    return "";
                }
                string format = "";
                string expression = "";
                string result = "";
                // The numeric test comes before the date test, so text that parses both ways is
                // formatted as a number.
                if (IsNumeric(value))
                {
                    // The first section of 0 and 1 whose condition holds wins. Under the default
                    // conditions [>0] and [<0], a value of 0 matches neither and falls to section
                    // 2. Example: -5 with "0.00" fails [>0] and passes [<0], and as a lone section
                    // it keeps its sign, giving "-5.00".
                    for (int i = 0; i < 2; i++)
                    {
                        format = style["format" + i].ToString();
                        expression = style["expression" + i].ToString();
                        if (AnalysisExpression(value, expression))
                        {
                            style.Add("used", i);
                            result = TransFormDouble(value, format, !formatValue.Contains(";"));
                            // The matched section's own [DBnum] tag, if any, writes Chinese numerals.
                            if (style.ContainsKey("num" + i))
                            {
                                return TransFormChinese(result, style["num" + i].ToString());
                            }
                            return result;
                        }
                    }
                    // No condition matched, so section 2 formats the absolute value, because
                    // signed is left false.
                    style.Add("used", 2);
                    format = style["format2"].ToString();
                    return TransFormDouble(value, format);
                }
                else if (isDate(value))
                {
                    DateTime data_time;
                    // The result is not checked because isDate has just parsed the same text
                    // successfully.
                    DateTime.TryParse(value, out data_time);
                    // Date conditions are tested against a serial day count measured from the day
                    // before the base date, so the base date itself is day 1, and a time of day
                    // adds a fraction.
                    TimeSpan ts = data_time - new DateTime(1900, 1, 1).AddDays(-1);
                    for (int i = 0; i < 2; i++)
                    {
                        format = style["format" + i].ToString();
                        expression = style["expression" + i].ToString();
                        // TotalDays is turned back into text because AnalysisExpression reads its
                        // input with double.Parse.
                        if (AnalysisExpression(ts.TotalDays.ToString(), expression))
                        {
                            style.Add("used", i);
                            // The stored culture flag tells TransFormDate whether to use the
                            // invariant culture for AM/PM sections.
                            return TransFormDate(value, format, style["culture" + i].ToString());
                        }
                    }
                    format = style["format2"].ToString();
                    style.Add("used", 2);
                    return TransFormDate(value, format, style["culture2"].ToString());
                }
                else
                {
                    // Text that is neither numeric nor a date uses section 3, the text section.
                    style.Add("used", 3);
                    return TransFormText(value, style["format3"].ToString());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Fills style with exactly one set of entries for each section index from 0 to 3 in every
        /// accepted branch, so the format, culture, expression0 and expression1 lookups in
        /// TransForm always find their keys.
        /// </summary>
        public void AnalysisFormat(string formatValue, ref Hashtable style, ref string msg)
        {
            try
            {
                // Rejects two opening or two closing brackets with only word characters between
                // them, as in "[red[". It also rejects more than one single-letter elapsed token
                // such as [h] or [m].
                if (Regex.IsMatch(formatValue, @"\[\w*\[") ||
                    Regex.IsMatch(formatValue, @"\]\w*\]") ||
                    Regex.Matches(formatValue, @"(\[[hms]\])").Count > 1)
                {
                    throw new Exception("1");
                }
                // Split always gives at least one part. With no ';' the single section is reused
                // for all four indexes, the text section included.
                string[] str = formatValue.Split(';');
                if (str.Length > 4)
                {
                    throw new Exception("1");
                }
                else if (str.Length == 1)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        AnalysisFormatValue(i, str[0], style);
                    }
                }
                else if (str.Length == 2)
                {
                    AnalysisFormatValue(0, str[0], style);
                    // Section 0 is parsed first so that its condition is known. If the first part
                    // states its own condition, values that fail both conditions reuse section 1's
                    // format. Otherwise zero uses the first part, as the positive section does. A
                    // literal "[>0]" written in the first part also takes the first branch.
                    if (str[0].Contains(style["expression0"].ToString()))
                    {
                        AnalysisFormatValue(1, str[1], style);
                        // This reparses format1, which has already been converted and no longer
                        // holds a condition, so the rule against a section 2 condition is not
                        // triggered.
                        AnalysisFormatValue(2, style["format1"].ToString(), style);
                        AnalysisFormatValue(3, "", style);
                    }
                    else
                    {
                        AnalysisFormatValue(1, str[1], style);
                        AnalysisFormatValue(2, str[0], style);
                        AnalysisFormatValue(3, "", style);
                    }
                }
                else if (str.Length == 3)
                {
                    // Three parts give positive, negative and zero sections. The text section is
                    // left empty, which makes TransFormText return an empty string.
                    AnalysisFormatValue(0, str[0], style);
                    AnalysisFormatValue(1, str[1], style);
                    AnalysisFormatValue(2, str[2], style);
                    AnalysisFormatValue(3, "", style);
                }
                else if (str.Length == 4)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        AnalysisFormatValue(i, str[i], style);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Converts one section into a .NET custom format and stores its condition, culture, color
        /// and [DBnum] tag under keys ending in i. Every Add throws if it repeats a key, so each
        /// index may be parsed only once per table.
        /// </summary>
        private void AnalysisFormatValue(int i, string formatValue, Hashtable style)
        {
            // A section may contain at most one percent sign.
            if (Regex.Matches(formatValue, "%").Count > 1)
                throw new Exception("1");
            // Maps spreadsheet tokens to .NET ones. The general token becomes "G" and '!' becomes
            // the backslash escape. The padding codes "_)" and "_%" are dropped. Weekday codes
            // aaaa and aaa become dddd and ddd, and K is escaped so .NET does not read it as the
            // time-zone specifier.
            formatValue = formatValue.Replace("G/通用格式", "G");
            formatValue = formatValue.Replace("!", @"\");
            formatValue = formatValue.Replace("_)", "");
            formatValue = formatValue.Replace("_%", "");
            formatValue = formatValue.Replace("aaaa", "dddd");
            formatValue = formatValue.Replace("aaa", "ddd");
            formatValue = formatValue.Replace("'", "'");
            formatValue = formatValue.Replace("K", @"\K");
            // The English markers set the en_US flag, which makes TransFormDate use the invariant
            // culture. "上午/下午" becomes tt below without the flag, so it takes the current
            // culture's designators.
            if (formatValue.IndexOf("AM/PM") > -1)
            {
                style.Add("culture" + i, "en_US");
                formatValue = formatValue.Replace("AM/PM", "tt");
            }
            else if (formatValue.IndexOf("a/p") > -1)
            {
                style.Add("culture" + i, "en_US");
                formatValue = formatValue.Replace("a/p", "t");
            }
            else
            {
                style.Add("culture" + i, "");
            }
            formatValue = formatValue.Replace("上午/下午", "tt");
            // A condition matches only a comparison with a non-negative integer, such as [<=100].
            // A decimal or negative bound does not match and stays in the format text.
            MatchCollection my_expression = Regex.Matches(formatValue, @"\[(<=[0-9]+|>=[0-9]+|>[0-9]+|<[0-9]+|=[0-9]+)\]");
            if (my_expression.Count > 1)
            {
                throw new Exception("1");
            }
            else if (my_expression.Count == 1)
            {
                // Section 2 takes the values that no condition caught, so it may not carry a
                // condition of its own.
                if (i == 2)
                {
                    throw new Exception("1");
                }
                else
                {
                    style.Add("expression" + i, my_expression[0].Value);
                    formatValue = formatValue.Replace(my_expression[0].Value, "");
                }
            }
            else if (my_expression.Count == 0)
            {
                // Without an explicit condition, section 0 takes positives and section 1 takes
                // negatives. Sections 2 and 3 get no expression key.
                if (i == 0)
                {
                    style.Add("expression" + i, "[>0]");
                }
                else if (i == 1)
                {
                    style.Add("expression" + i, "[<0]");
                }
            }
            // Each named color found is stored and removed from the text. A second color in the
            // same section, in either language, throws. The color entries stay in style for the
            // caller.
            string[] my_color_str = new string[] { "[黑色]", "[白色]", "[红色]", "[青色]", "[蓝色]", "[黄色]", "[洋红]", "[绿色]", "[black]", "[white]", "[red]", "[cyan]", "[blue]", "[yellow]", "[fuchsia]", "[green]" };
            for (int j = 0; j < my_color_str.Length; j++)
            {
                if (formatValue.IndexOf(my_color_str[j]) > -1)
                {
                    if (style.ContainsKey("color" + i))
                    {
                        throw new Exception("1");
                    }
                    style.Add("color" + i, my_color_str[j]);
                    formatValue = formatValue.Replace(my_color_str[j], "");
                }
            }
            MatchCollection my_color = Regex.Matches(formatValue, @"(\[颜色[0-9]{1,2}\])");
            if (my_color.Count > 1)
            {
                throw new Exception("1");
            }
            else if (my_color.Count == 1)
            {
                Match my_match = my_color[0];
                int num = 0;
                // The number lies between the three-character prefix "[颜色" and the closing
                // bracket. "[颜色12]" has length 6, so Substring(3, 2) gives "12".
                if (!int.TryParse((my_match.Value).Substring(3, my_match.Value.Length - 4), out num))
                {
                    throw new Exception("1");
                }
                // Palette indexes must be between 1 and 56, and a section that already holds a
                // named color is rejected.
                if (style.ContainsKey("color" + i) || num < 1 || num > 56)
                {
                    throw new Exception("1");
                }
                style.Add("color" + i, my_match.Value);
                formatValue = formatValue.Replace(my_match.Value, "");
            }
            // The [DBnum1] or [DBnum2] tag is stored and removed here. TransForm applies it only
            // when section 0 or 1 is used.
            MatchCollection my_num = Regex.Matches(formatValue, @"(\[DBnum[12]\])");
            if (my_num.Count > 1)
            {
                throw new Exception("1");
            }
            else if (my_num.Count == 1)
            {
                style.Add("num" + i, my_num[0].Value);
                formatValue = formatValue.Replace(my_num[0].Value, "");
            }
            // Without a tt marker, hours switch to the 24-hour specifier, so "hh:mm" becomes
            // "HH:mm". When an AM/PM marker is present, h stays as the 12-hour specifier.
            if (formatValue.IndexOf("tt") == -1)
            {
                formatValue = formatValue.Replace("h", "H");
            }
            style.Add("format" + i, formatValue);
        }
        /// <summary>
        /// Tests a numeric text against a condition such as "[&gt;=100]". The operator pattern
        /// lists the two-character forms first, so "[&lt;=5]" gives "&lt;=" and not "&lt;". The
        /// bound is the first run of digits. Example: "100" against "[&gt;=100]" gives true, and
        /// against "[&gt;100]" gives false.
        /// </summary>
        private bool AnalysisExpression(string value, string expression)
        {
            double value_double = double.Parse(value);
            string my_expression = Regex.Match(expression, @"(<=|>=|>|<|=)").Value;
            double expression_double = double.Parse(Regex.Match(expression, @"[0-9]+").Value);
            switch (my_expression)
            {
                case ">":
                    if (value_double > expression_double)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case "<":
                    if (value_double < expression_double)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case "=":
                    if (value_double == expression_double) return true; else return false;
                case ">=":
                    if (value_double >= expression_double) return true; else return false;
                case "<=":
                    if (value_double <= expression_double) return true; else return false;
                default:
                    return false;
            }
        }
        /// <summary>
        /// value must parse as a double. Builds a .NET format from the section and formats the
        /// absolute value, or the signed value when signed (a lone section).
        /// </summary>
        private string TransFormDouble(string value, string formatValue, bool signed = false)
        {

            double my_value = double.Parse(value);
            string my_format = "";
            // Finds the first period not escaped by a backslash, which marks the decimal point,
            // and skips escaped periods. point_num ends at -1 when there is none. A period at
            // index 0 is taken as the decimal point without further checks.
            int point_num = formatValue.IndexOf(".");

            while (point_num > 0)
            {
                if (point_num > 0 && formatValue[point_num - 1] != '\\')
                    break;
                point_num = formatValue.IndexOf(".", point_num + 1);
            }

            for (int i = 0; i < formatValue.Length; i++)
            {
                // A comma after the decimal point divides the value by 1000 and is not copied, so
                // "0.0," on 12345 gives 12.345, shown as "12.3". Commas before the point, or in a
                // format with no decimal point, are copied for .NET to handle.
                if (formatValue[i] == ',')
                {
                    if (point_num > -1 && point_num < i)
                    {
                        my_value /= (double)1000;
                        continue;
                    }
                }
                else if (formatValue[i] == '.')
                {
                    // When there is no unescaped decimal point, any period reached here is an
                    // escaped one and is copied.
                    if (point_num == -1)
                    {
                        my_format += formatValue[i];
                        continue;
                    }
                    else
                    {
                        if (i < (formatValue.Length - 1) && formatValue[i + 1] != '0' && formatValue[i + 1] != '#' && i == formatValue.Length - 1)
                        {
                            my_format += @"\.";
                            continue;
                        }
                        else if (i > point_num)
                        {
                            my_format += "\"\"";
                            my_format = my_format + my_format.Substring(i) + "\"\"";
                            break;
                        }
                    }
                }
                // AnalysisFormatValue has already turned '!' into '\'. Any '!' that remains gets a
                // backslash added before it, so it prints literally.
                if (formatValue[i] == '!')
                {
                    my_format += @"\";
                }
                else if (formatValue[i] == '"')
                {
                    // Quoted text is copied whole, quotes included. i then jumps to the closing
                    // quote, so commas and periods inside the quotes are not read as scaling or
                    // the decimal point.
                    int end = formatValue.IndexOf('"', i + 1);
                    my_format += formatValue.Substring(i, end - i + 1);
                    i = end;
                    continue;
                }
                my_format += formatValue[i];
            }
            // An empty section, such as an empty zero section, gives empty output.
            if (string.IsNullOrEmpty(my_format))
                return "";
            // A lone section shows the value's own sign, as in Excel; otherwise only a literal '-'
            // in the section shows it, as with "-0" in section 1.
            return string.Format("{0:" + my_format + "}", signed ? my_value : Math.Abs(my_value));
        }

        /// <summary>
        /// Parses the text again with DateTime.Parse. The en_US flag formats with the invariant
        /// culture, whose designators are AM and PM; otherwise the current culture is used.
        /// </summary>
        private string TransFormDate(string value, string formatValue, string culture)
        {
            DateTime my_value = DateTime.Parse(value);
            if (culture == "en_US")
                return my_value.ToString(formatValue, CultureInfo.InvariantCulture);
            else
                return my_value.ToString(formatValue);
        }

        private string TransFormText(string value, string formatValue)
        {
            // A string argument does not implement IFormattable, so string.Format ignores the
            // section text and returns value unchanged. Only an empty section changes the result,
            // to an empty string.
            if (string.IsNullOrEmpty(formatValue))
                return "";
            return string.Format("{0:" + formatValue + "}", value);
        }
        /// <summary>
        /// 数字转换为中文
        /// </summary>
        /// <param name="value"></param>
        /// <param name="formatValue"></param>
        /// <returns></returns>
        private string TransFormChinese(string value, string formatValue)
        {
            // value is the formatted text, and its sign is a leading '-', from the value or put in
            // front by the section; it is written as 负 and not converted as a digit.
            if (string.IsNullOrEmpty(value))
                return "";
            string new_value = value;
            //判断是否负数
            bool my_negative;
            // The sign is removed before conversion so the digit mapping never sees '-', and 负 is
            // put back at the end.
            if (value.Substring(0, 1) == "-")
            {
                my_negative = true;
                new_value = value.Substring(1);
            }
            else
            {
                my_negative = false;
            }
            // Only [DBnum1] selects the plain numerals; the other stored tag, [DBnum2], selects
            // the financial ones.
            if (formatValue == "[DBnum1]")
            {
                new_value = TransFormChinese1(new_value);
            }
            else
            {
                new_value = TransFormChinese2(new_value);
            }
            if (my_negative)
            {
                new_value = "负" + new_value;
            }
            return new_value;
        }
        /// <summary>
        /// 数字转换为中文（一二三）
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string TransFormChinese1(string value)
        {
            // Digits are mapped first, so the unit insertion below works on numeral characters.
            // The integer and decimal parts are then split at '.'.
            value = value.Replace("0", "Ｏ");
            value = value.Replace("1", "一");
            value = value.Replace("2", "二");
            value = value.Replace("3", "三");
            value = value.Replace("4", "四");
            value = value.Replace("5", "五");
            value = value.Replace("6", "六");
            value = value.Replace("7", "七");
            value = value.Replace("8", "八");
            value = value.Replace("9", "九");
            string value2 = "";
            string[] my_value = value.Split('.');
            // Units are inserted from the right in this order: ten, hundred, thousand, 万, ten,
            // hundred, thousand, 亿, ten, hundred. Only the last eleven integer characters are
            // read. Example: "25" builds 二十五.
            if (my_value[0].Length > 0)
                value2 = my_value[0][my_value[0].Length - 1].ToString();
            if (my_value[0].Length > 1)
                value2 = my_value[0][my_value[0].Length - 2].ToString() + "十" + value2;
            if (my_value[0].Length > 2)
                value2 = my_value[0][my_value[0].Length - 3].ToString() + "百" + value2;
            if (my_value[0].Length > 3)
                value2 = my_value[0][my_value[0].Length - 4].ToString() + "千" + value2;
            if (my_value[0].Length > 4)
                value2 = my_value[0][my_value[0].Length - 5].ToString() + "万" + value2;
            if (my_value[0].Length > 5)
                value2 = my_value[0][my_value[0].Length - 6].ToString() + "十" + value2;
            if (my_value[0].Length > 6)
                value2 = my_value[0][my_value[0].Length - 7].ToString() + "百" + value2;
            if (my_value[0].Length > 7)
                value2 = my_value[0][my_value[0].Length - 8].ToString() + "千" + value2;
            if (my_value[0].Length > 8)
                value2 = my_value[0][my_value[0].Length - 9].ToString() + "亿" + value2;
            if (my_value[0].Length > 9)
                value2 = my_value[0][my_value[0].Length - 10].ToString() + "十" + value2;
            if (my_value[0].Length > 10)
                value2 = my_value[0][my_value[0].Length - 11].ToString() + "百" + value2;
            // Units after zeros are removed and runs of zeros are collapsed, so "1203" becomes
            // 一千二百Ｏ十三 and then 一千二百Ｏ三. 万 stays after a set digit of its group, so 100000 gives 一十万.
            value2 = value2.Replace("Ｏ十", "Ｏ");
            value2 = value2.Replace("Ｏ百", "Ｏ");
            // Example 10001: it builds 一万Ｏ千Ｏ百Ｏ十一, the units after each zero are dropped, the run
            // of zeros collapses, and the result is 一万Ｏ一.
            value2 = value2.Replace("ＯＯＯ", "Ｏ");
            value2 = value2.Replace("ＯＯ", "Ｏ");
            value2 = value2.Replace("Ｏ千", "Ｏ");
            // A unit followed by zeros up to 万 moves 万 in front of the zeros. 100000 builds
            // 一十万Ｏ千Ｏ百Ｏ十Ｏ, and the group reaches this line as 一十ＯＯ万Ｏ.
            value2 = Regex.Replace(value2, "([十百千])Ｏ+万", "$1万Ｏ");
            value2 = value2.Replace("Ｏ万", "Ｏ");
            value2 = value2.Replace("ＯＯＯ", "Ｏ");
            value2 = value2.Replace("ＯＯ", "Ｏ");
            // A round number leaves a trailing zero, which is dropped. 100 goes 一百Ｏ十Ｏ, then 一百ＯＯ,
            // then 一百Ｏ, and ends as 一百.
            if (value2.Substring(value2.Length - 1) == "Ｏ")
                value2 = value2.Substring(0, value2.Length - 1);
            // Decimal digits are appended one by one, already as numerals and without units, so
            // "3.14" gives 三.一四.
            if (my_value.Length > 1)
            {
                value2 += ".";
                for (int i = 0; i < my_value[1].Length; i++)
                {
                    value2 += my_value[1][i].ToString();
                }
            }
            return value2;
        }
        /// <summary>
        /// 数字转换为中文（壹贰叁）
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string TransFormChinese2(string value)
        {
            // Follows the same steps as TransFormChinese1, but with the financial numerals and the
            // units 拾, 佰 and 仟. Example: "120" builds 壹佰贰拾零, and dropping the trailing zero leaves
            // 壹佰贰拾.
            value = value.Replace("0", "零");
            value = value.Replace("1", "壹");
            value = value.Replace("2", "贰");
            value = value.Replace("3", "叁");
            value = value.Replace("4", "肆");
            value = value.Replace("5", "伍");
            value = value.Replace("6", "陆");
            value = value.Replace("7", "柒");
            value = value.Replace("8", "捌");
            value = value.Replace("9", "玖");
            string value2 = "";
            string[] my_value = value.Split('.');
            if (my_value[0].Length > 0)
                value2 = my_value[0][my_value[0].Length - 1].ToString();
            if (my_value[0].Length > 1)
                value2 = my_value[0][my_value[0].Length - 2].ToString() + "拾" + value2;
            if (my_value[0].Length > 2)
                value2 = my_value[0][my_value[0].Length - 3].ToString() + "佰" + value2;
            if (my_value[0].Length > 3)
                value2 = my_value[0][my_value[0].Length - 4].ToString() + "仟" + value2;
            if (my_value[0].Length > 4)
                value2 = my_value[0][my_value[0].Length - 5].ToString() + "万" + value2;
            if (my_value[0].Length > 5)
                value2 = my_value[0][my_value[0].Length - 6].ToString() + "拾" + value2;
            if (my_value[0].Length > 6)
                value2 = my_value[0][my_value[0].Length - 7].ToString() + "佰" + value2;
            if (my_value[0].Length > 7)
                value2 = my_value[0][my_value[0].Length - 8].ToString() + "仟" + value2;
            if (my_value[0].Length > 8)
                value2 = my_value[0][my_value[0].Length - 9].ToString() + "亿" + value2;
            if (my_value[0].Length > 9)
                value2 = my_value[0][my_value[0].Length - 10].ToString() + "拾" + value2;
            if (my_value[0].Length > 10)
                value2 = my_value[0][my_value[0].Length - 11].ToString() + "佰" + value2;
            value2 = value2.Replace("零拾", "零");
            value2 = value2.Replace("零佰", "零");
            value2 = value2.Replace("零零零", "零");
            value2 = value2.Replace("零零", "零");
            value2 = value2.Replace("零仟", "零");
            // Moves 万 ahead of zeros that follow a unit, in the same way as the plain-numeral
            // version.
            value2 = Regex.Replace(value2, "([拾佰仟])零+万", "$1万零");
            value2 = value2.Replace("零万", "零");
            value2 = value2.Replace("零零零", "零");
            value2 = value2.Replace("零零", "零");
            if (value2.Substring(value2.Length - 1) == "零")
                value2 = value2.Substring(0, value2.Length - 1);
            if (my_value.Length > 1)
            {
                value2 += ".";
                for (int i = 0; i < my_value[1].Length; i++)
                {
                    value2 += my_value[1][i].ToString();
                }
            }
            return value2;
        }
        /// <summary>
        /// Maps a one-character digit string to the financial numeral that TransFormChinese2 also
        /// uses. Any other input, including multi-character strings, returns an empty string.
        /// </summary>
        private string ChangeNum(string value)
        {
            switch (value)
            {
                case "0":
                    return "零";
                case "1":
                    return "壹";
                case "2":
                    return "贰";
                case "3":
                    return "叁";
                case "4":
                    return "肆";
                case "5":
                    return "伍";
                case "6":
                    return "陆";
                case "7":
                    return "柒";
                case "8":
                    return "捌";
                case "9":
                    return "玖";
                default:
                    return "";
            }
        }
        /// <summary>
        /// Uses current-culture date parsing, so which texts count as dates depends on the culture.
        /// </summary>
        private bool isDate(string value)
        {
            DateTime my_datatime;
            return DateTime.TryParse(value, out my_datatime);
        }
        /// <summary>
        /// Uses the default double parsing, which accepts signs, exponents and group separators in
        /// the current culture. This is the same parsing that TransFormDouble and
        /// AnalysisExpression later apply to the value.
        /// </summary>
        private bool IsNumeric(string value)
        {
            double resnum;
            bool isnum = double.TryParse(value, out resnum);
            return isnum;
        }
    }
}
