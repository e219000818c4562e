using System;
using System.Globalization;

// Used by ESCustomFormat.GetCustumFormat: the text of one part of a date as an
// Excel number format names it. "MM"/"M" is the month and "mm"/"m" the minute, as the caller has
// told them apart; the hour is given on the 24-hour clock, which the caller turns into 12 hours
// when the format has an AM/PM part.
public partial class ESCustomFormat
{
    private static string GetDateTimePart(DateTime dt, string tag, IFormatProvider provider)
    {
        CultureInfo ci = provider as CultureInfo ?? CultureInfo.CurrentCulture;
        string[] cnWeek = { "日", "一", "二", "三", "四", "五", "六" };
        bool pm = dt.Hour >= 12;
        switch (tag)
        {
            case "yyyy": return dt.Year.ToString("0000");
            case "yy": return (dt.Year % 100).ToString("00");
            case "mmmmm": return ci.DateTimeFormat.GetMonthName(dt.Month).Substring(0, 1);
            case "mmmm": return ci.DateTimeFormat.GetMonthName(dt.Month);
            case "mmm": return ci.DateTimeFormat.GetAbbreviatedMonthName(dt.Month);
            case "MM": return dt.Month.ToString("00");
            case "M": return dt.Month.ToString();
            case "dddd": return ci.DateTimeFormat.GetDayName(dt.DayOfWeek);
            case "ddd": return ci.DateTimeFormat.GetAbbreviatedDayName(dt.DayOfWeek);
            case "dd": return dt.Day.ToString("00");
            case "d": return dt.Day.ToString();
            case "hh": return dt.Hour.ToString("00");
            case "h": return dt.Hour.ToString();
            case "mm": return dt.Minute.ToString("00");
            case "m": return dt.Minute.ToString();
            case "ss": return dt.Second.ToString("00");
            case "s": return dt.Second.ToString();
            case ".000": return "." + dt.Millisecond.ToString("000");
            case ".00": return "." + (dt.Millisecond / 10).ToString("00");
            case ".0": return "." + (dt.Millisecond / 100).ToString();
            case "aaaa": return "星期" + cnWeek[(int)dt.DayOfWeek];
            case "aaa": return cnWeek[(int)dt.DayOfWeek];
            case "上午/下午": return pm ? "下午" : "上午";
            case "AM/PM": return pm ? "PM" : "AM";
            case "am/pm": return pm ? "pm" : "am";
            case "A/P": return pm ? "P" : "A";
            case "a/p": return pm ? "p" : "a";
            default: return tag;
        }
    }
}
