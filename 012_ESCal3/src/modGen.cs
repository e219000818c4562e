/*
 * Holds shared constants and conversion helpers: pipe-delimited lists of function names and
 * operator tokens, type and direction codes, and routines that unwrap quoted or #-delimited
 * literals, coerce values to numbers, turn a date into a day serial, round halves away from zero
 * and keep a Collection of doubles sorted. getNoDblmarkStr is the common first step: getNumber and
 * GetNumeric call it to strip the quotes from a literal and learn whether its content is a number,
 * and getNumber then passes dates on to f_DateToNum.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace ESCal3;

[StandardModule]
internal sealed class modGen
{
    /// <summary>
    /// Each list starts and ends with "|" and separates its entries with "|", so a token wrapped as
    /// |token| matches a whole entry and never part of a longer name.
    /// </summary>
    public const string cstFs =
        "|ESF_NewId|ESF_GETFLDVALUE|ESF_mnyToCap|ESF_mnyToUSCap|ESF_Combine|ESF_pinyin|ESF_Base64|TimeValue|Value|Or1|And1|DateDif|Mod1|Floor1|ReplaceB|Replace1|REPT|CONCATENATE|EXACT|FIND|FINDB|SUM|COUNT|COUNTA|IF1|AVERAGE|AVERAGEA|MAX|MAXA|MIN|MINA|CEILING|SUMIF|TODAY|COUNTIF|PMT1|SQRT|DATEVALUE1|DAYS360|EDATE|EOMONTH|YEARFRAC|BIN2DEC|BIN2HEX|BIN2OCT|COMPLEX|DEC2BIN|ROUNDUP|ROUND1|ROUNDDOWN|TEXT|WEEKNUM|LARGE|SMALL|SUMPRODUCT|ISBLANK|NETWORKDAYS|RAND|YEAR1|MONTH1|DAY1|TRUNC|RANDBETWEEN|ISERROR|RANK|SUMIFS|SUBSTITUTE|DOLLAR|IFS|TEXTJOIN|LEFT1|LENB|AVERAGEIF|IFERROR|PHONETIC|RIGHTB|LEFTB|CHOOSE|MID1|ABS|ISERR|QUOTIENT|VLOOKUP|PI|ISNUMBER|ACOS|POWER|SIN|COS|ENCODEURL|DATE1|CHAR1|CODE|DEC2HEX|DEC2OCT|FIXED|LOWER|SIGN|SQRT|UPPER|TIME|WEEKDAY|SECOND|ASC1|WIDECHAR|NOW1|INT|TAN|RIGHT|LEN|TRIM|";

    /// <summary>
    /// Mise holds every separator token, including parentheses, comma and space; mathMise drops
    /// those and keeps arithmetic, comparison, &amp; and %; mathMise1 keeps only the arithmetic
    /// operators.
    /// </summary>
    public const string Mise =
        "|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |";

    public const string mathMise = "|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>|";

    public const string mathMise1 = "|+|-|/|\\|*|%|^|";

    public const int esTypeNum = 1;

    public const int esTypeString = 2;

    public const int esTypeDate = 3;

    public const int esTypeLogic = 4;

    public const int esTypeVar = 5;

    public const int esTypeNone = 0;

    public const int esByRow = 1;

    public const int esByCol = 2;

    /// <summary>
    /// Returns 0 and leaves val alone for text shorter than two characters or without matching
    /// delimiters. In double quotes it puts the inner text in val and returns 1 for a number, 2 for
    /// a date and 3 otherwise; between # it returns 2 and stores a DateTime only when the inner
    /// text is a date.
    /// </summary>
    public static int getNoDblmarkStr(ref object val)
    {
        int result;
        int kind = 0;
        if (Conversions.ToBoolean(Operators.OrObject(Operators.CompareObjectEqual(val, "", false),
                Strings.Len(RuntimeHelpers.GetObjectValue(val)) < 2)))
        {
            result = 0;
        }
        else
        {
            string inner;
            if (Operators.CompareString(Strings.Left(Conversions.ToString(val), 1), "\"", false) == 0 &
                Operators.CompareString(Strings.Right(Conversions.ToString(val), 1), "\"", false) == 0)
            {
                inner = Strings.Mid(Conversions.ToString(val), 2, checked(Strings.Len(RuntimeHelpers.GetObjectValue(val)) - 2));
                if (Versioned.IsNumeric(inner))
                {
                    kind = 1;
                }
                else if (Information.IsDate(inner))
                {
                    kind = 2;
                }
                else
                {
                    kind = 3;
                    // Only plain text has doubled quotes collapsed, so the quoted literal say
                    // ""hi"" becomes say "hi".
                    inner = Strings.Replace(inner, "\"\"", "\"", 1, -1, CompareMethod.Binary);
                }

                val = inner;
            }
            else if (Operators.CompareString(Strings.Left(Conversions.ToString(val), 1), "#", false) == 0 &
                     Operators.CompareString(Strings.Right(Conversions.ToString(val), 1), "#", false) == 0)
            {
                inner = Strings.Mid(Conversions.ToString(val), 2, checked(Strings.Len(RuntimeHelpers.GetObjectValue(val)) - 2));
                if (Information.IsDate(inner))
                {
                    kind = 2;
                    // A #-delimited date is stored as a DateTime, unlike the quoted case; non-date
                    // content leaves val unchanged and the result 0.
                    val = Conversions.ToDate(inner);
                }
            }

            result = kind;
        }

        return result;
    }
    
    internal static object Round(double v, int x)
    {
        bool negative = false;
        if (v < 0.0)
        {
            negative = true;
            v = -1.0 * v;
        }

        int scale = 1;
        int digits = x;
        checked
        {
            // Builds scale = 10^x; an x of zero or below leaves it at 1, so the value rounds to a
            // whole number.
            for (int i = 1; i <= digits; i++)
            {
                scale *= 10;
            }

            // The value is scaled by 10^x, 0.5 is added, and then Math.Floor is applied, so halves
            // round up. For example, 1.2 with x=0 gives Floor(1.7), which
            // is 1. The sign is removed first and restored afterwards, so rounding is symmetric
            // about zero. If x is large, the int scale overflows inside checked.
            v = Math.Floor(v * (double)scale + 0.5) / (double)scale;
            if (negative)
            {
                v = -1.0 * v;
            }
        }

        return v;
    }
    
    
    /// <summary>
    /// Returns true when val is numeric or a quoted number, leaving the inner number text in val; a
    /// date, quoted or between #, is replaced by its serial from f_DateToNum. Since getNoDblmarkStr
    /// runs first, quoted text is already unwrapped in val even when the result is false.
    /// </summary>
    public static bool getNumber(ref object val)
    {
        bool result = true;
        if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(val)) && getNoDblmarkStr(ref val) != 1)
        {
            if (Information.IsDate(RuntimeHelpers.GetObjectValue(val)))
            {
                val = f_DateToNum(Conversions.ToString(val));
            }
            else
            {
                result = false;
            }
        }

        return result;
    }
    
    public static double f_DateToNum(string s)
    {
        const long lngMsInMs = 1000L;
        checked
        {
            long lngMsInMinute = 60L * lngMsInMs;
            long lngMsInHour = 60L * lngMsInMinute;
            long lngMsInDay = 24L * lngMsInHour;
            double result;
            if (!Information.IsDate(s))
            {
                result = 0.0;
            }
            else
            {
                DateTime thedate;
                double days;
                double timeFraction;
                thedate = Conversions.ToDate(s);
                // Counts whole calendar days from the fixed base DateTime and adds 2, so any time
                // on the base day gives 2 here.
                days = DateAndTime.DateDiff("d", new DateTime(599266080000000000L), thedate, FirstDayOfWeek.Sunday,
                    FirstWeekOfYear.Jan1) + 2L;
                int hour = DateAndTime.Hour(thedate);
                int minute = DateAndTime.Minute(thedate);
                int second = DateAndTime.Second(thedate);
                // The base day at midnight gives 0; the base day with a time drops the day count
                // and keeps only the time fraction.
                if (days == 2.0 & hour == 0 & minute == 0 & second == 0)
                {
                    result = 0.0;
                }
                else
                {
                    if (days == 2.0)
                    {
                        days = 0.0;
                    }

                    // The time of day as a fraction of a day, rounded to ten decimals through a
                    // formatted string: 06:00:00 is 21,600,000 / 86,400,000 = 0.25, so a date
                    // three days after the base at 06:00 returns 5.25.
                    timeFraction = Conversions.ToDouble(Strings.Format(
                        (double)(hour * lngMsInHour + minute * lngMsInMinute + second * lngMsInMs) / (double)lngMsInDay, "0.0000000000"));
                    result = days + timeFraction;
                }
            }

            return result;
        }
    }
    
    /// <summary>
    /// Returns a boxed 1, -1 or 0; there is no catch, so a value that cannot convert to double
    /// throws to the caller.
    /// </summary>
    public static object Sgn(object x)
    {
        int result = 0;
        if (Conversions.ToDouble(RuntimeHelpers.GetObjectValue(x)) > 0.0)
        {
            result = 1;
        }
        else if (Conversions.ToDouble(RuntimeHelpers.GetObjectValue(x)) < 0.0)
        {
            result = -1;
        }

        return result;
    }
    
    /// <summary>
    /// Inserts v so that co, a 1-based Visual Basic Collection, stays in ascending order; each key
    /// is "a" plus the count before insertion.
    /// </summary>
    public static void appendCo(ref Collection co, double v)
    {
        int count = co.Count;
        int insertAt;
        if (count == 0)
        {
            insertAt = 0;
        }
        else if (Conversions.ToBoolean(Operators.ConditionalCompareObjectLess(v, co[1], false)))
        {
            insertAt = 1;
        }
        else if (Conversions.ToBoolean(Operators.ConditionalCompareObjectGreaterEqual(v, co[count], false)))
        {
            insertAt = 0;
        }
        else
        {
            // Binary search where co[i] is not above v and co[count] is not below it, ending with
            // the two bounds adjacent and inserting before count. For [1, 3, 5, 7] and v = 4: mid
            // 2 holds 3 < 4, so i = 2; mid 3 holds 5, not below 4, so count = 3, and 4 goes before
            // 5.
            int i = 1;
            while (count > checked(i + 1))
            {
                int mid = checked(count + i) / 2;
                if (Conversions.ToBoolean(Operators.ConditionalCompareObjectGreater(v, co[mid], false)))
                {
                    i = mid;
                }
                else
                {
                    count = mid;
                }
            }

            insertAt = count;
        }

        // 0 means append at the end; otherwise Add's third argument places v before that position.
        if (insertAt == 0)
        {
            co.Add(v, "a" + Conversions.ToString(co.Count));
        }
        else
        {
            co.Add(v, "a" + Conversions.ToString(co.Count), insertAt);
        }
    }
    
    /// <summary>
    /// Returns val as a double when numeric, 1 for TRUE and 0 for FALSE in any case with
    /// surrounding spaces ignored, the number inside a quoted numeric literal, and 0 for anything
    /// else.
    /// </summary>
    public static double GetNumeric(object val)
    {
        double number = 0.0;
        if (Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(val)))
        {
            number = Conversions.ToDouble(val);
        }
        else
        {
            Type typeFromHandle = typeof(Strings);
            string memberName = "UCase";
            object[] array = new object[1]
            {
                val
            };
            object[] array2 = array;
            bool[] array3 = new bool[1]
            {
                true
            };
            bool[] array4 = array3;
            // Strings.UCase is called by late binding with copy-back enabled, so val may take the
            // argument's value after the call; the upper-cased result is used only in the
            // comparison.
            object value = NewLateBinding.LateGet(null, typeFromHandle, memberName, array, null, null, array3);
            if (array4[0])
            {
                val = RuntimeHelpers.GetObjectValue(array2[0]);
            }

            if (Operators.CompareString(Strings.Trim(Conversions.ToString(value)), "TRUE", false) == 0)
            {
                number = 1.0;
            }
            else
            {
                Type typeFromHandle2 = typeof(Strings);
                string memberName2 = "UCase";
                array = new object[1]
                {
                    val
                };
                array2 = array;
                array3 = new bool[1]
                {
                    true
                };
                array4 = array3;
                object value2 = NewLateBinding.LateGet(null, typeFromHandle2, memberName2, array, null, null, array3);
                if (array4[0])
                {
                    val = RuntimeHelpers.GetObjectValue(array2[0]);
                }

                if (Operators.CompareString(Strings.Trim(Conversions.ToString(value2)), "FALSE", false) == 0)
                {
                    number = 0.0;
                }
                else
                {
                    // Last case: a quoted "2.5" is unwrapped and gives 2.5, while unquoted text
                    // and quoted non-numbers leave the result at 0.
                    if (getNoDblmarkStr(ref val) == 1)
                    {
                        number = Conversions.ToDouble(val);
                    }
                }
            }
        }

        return number;
    }
}
