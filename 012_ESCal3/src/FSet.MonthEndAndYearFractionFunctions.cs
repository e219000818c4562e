/*
 * Implements three worksheet-style functions on the shared FSet class. Each takes loosely typed
 * arguments through a params object array and returns a boxed object. EOMONTH shifts a date by
 * whole months and builds the last day of the resulting month from a leap-year rule and a
 * month-length lookup. YEARFRAC turns two dates into a fraction of a year under a basis from 0 to
 * 4, handing the 30/360 cases to the DAYS360 member. BIN2DEC reads a binary digit string of up to
 * ten characters and treats a ten-character value that starts with 1 as two's complement. An
 * argument that IsDate or IsNumeric rejects is passed by reference to modGen.getNoDblmarkStr, and
 * later reads see whatever that call leaves; each function records and clears an exception through
 * ProjectData and returns 0.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Runtime.CompilerServices;

namespace ESCal3
{
	public partial class FSet
	{
        /// <summary>
        /// Expects a date in args[0] and a month offset in args[1]. Returns a Date for the last day
        /// of the target month, or the integer 0 when either argument fails its check or anything
        /// throws, so callers receive mixed result types.
        /// </summary>
        public object EOMONTH(params object[] args)
        {
            object EOMONTH = default;
            //---------------
            // 傳回值 data = EOMONTH(日期,月份)
            //---------------
            object[] ymd = new object[3];    // yyyy,m,d
            // nymd collects the target year, month and last day before they are joined into a
            // year-month-day string.
            object[] nymd = new object[3];   // yyyy,nm,d
            try
            {
                // With a params array this test is false only when the caller passes a null array
                // explicitly.
                if (!(args is Array))
                {
                    EOMONTH = 0;
                }
                else
                {
                    // 1.日期 check
                    object dateArg = RuntimeHelpers.GetObjectValue(args[0]);
                    // A first argument that converts to an empty string stands for 1 January 1900,
                    // so an empty date is measured from that day instead of being rejected.
                    if (string.IsNullOrEmpty(Conversions.ToString(dateArg)))
                    {
                        dateArg = new DateTime(1900, 1, 1);
                    }
                    // Because || short-circuits, getNoDblmarkStr runs only when IsDate fails. It
                    // receives dateArg by reference, so the value split into year, month and day
                    // below is whatever it leaves there; any result other than 2 rejects the date.
                    if (Information.IsDate(RuntimeHelpers.GetObjectValue(dateArg)) || modGen.getNoDblmarkStr(ref dateArg) == 2)
                    {
                        ymd[0] = DateAndTime.Year(Conversions.ToDate(dateArg));
                        ymd[1] = DateAndTime.Month(Conversions.ToDate(dateArg));
                        ymd[2] = DateAndTime.Day(Conversions.ToDate(dateArg));
                    }
                    else
                    {
                        EOMONTH = 0;
                        return EOMONTH;
                    }
                    // 2.月份 check
                    dateArg = RuntimeHelpers.GetObjectValue(args[1]);
                    if (Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(dateArg)) || modGen.getNoDblmarkStr(ref dateArg) == 1)
                    {
                        // Truncation goes toward zero, so an offset of 2.9 moves forward two
                        // months and -2.9 moves back two.
                        int additional = Conversions.ToInteger(Conversion.Fix(RuntimeHelpers.GetObjectValue(dateArg)));
                        object sum = Operators.AddObject(ymd[1], additional);
                        // VB integer division and Mod both truncate toward zero, so for a negative
                        // sum the carry is rounded up and the remainder is zero or negative; the
                        // branch below shifts such results back by one year.
                        int yearCarry = Conversions.ToInteger(Operators.IntDivideObject(sum, 12));
                        int remain = Conversions.ToInteger(Operators.ModObject(sum, 12));
                        // 如果和小於0
                        if (Operators.ConditionalCompareObjectLess(sum, 0, false))
                        {
                            // Example: March with offset -5 gives sum -2, carry 0 and remain -2,
                            // so the year drops by one and the month becomes 12 + -2 = 10, October
                            // of the previous year. A sum of -12 gives carry -1, remain 0, so the
                            // year drops by two and the month becomes 12.
                            nymd[0] = Operators.SubtractObject(Operators.AddObject(ymd[0], yearCarry), 1);
                            nymd[1] = checked(12 + remain);
                        }
                        else   // 不用往前一年
                        {
                            // Example: November plus 3 gives sum 14, carry 1 and remain 2, which
                            // is February of the next year.
                            nymd[0] = Operators.AddObject(ymd[0], yearCarry);
                            nymd[1] = remain;
                        }
                        // 月份如果是第0個月，表示是1月的前一個月，所以第0個月也要往前推一年
                        if (Operators.ConditionalCompareObjectEqual(nymd[1], 0, false))
                        {
                            // A sum of 0 (January minus one month) arrives as month 0 of the same
                            // year and becomes December of the year before. A sum of 12 arrives as
                            // month 0 of the next year and so becomes December of the current one.
                            nymd[0] = Operators.SubtractObject(nymd[0], 1);
                            nymd[1] = 12;
                        }
                        ////-----月尾日用表格的型式
                        //// 閏年二月 29	平年二月	28	大月(1,3,5,7,8,10,12)	31	小月(4,6,9,11)
                        bool isLeapYear;
                        // Gregorian rule applied to the target year: divisible by 4 but not by
                        // 100, or divisible by 400, so 2000 is leap and 1900 is not.
                        if (Conversions.ToBoolean(Operators.OrObject(Operators.AndObject(Operators.CompareObjectEqual(Operators.ModObject(nymd[0], 4), 0, false), Operators.CompareObjectNotEqual(Operators.ModObject(nymd[0], 100), 0, false)), Operators.CompareObjectEqual(Operators.ModObject(nymd[0], 400), 0, false))))
                        {
                            isLeapYear = true;
                        }
                        else
                        {
                            isLeapYear = false;
                        }
                        string small_month = "4,6,9,11";
                        // InStr matches substrings, not list items. Month 2 is found inside "12"
                        // here and briefly gets 31, which the February check below overwrites. No
                        // other month from 1 to 12 lands in the wrong list, because month 1 is
                        // tested against the long list first.
                        if (Strings.InStr("1,3,5,7,8,10,12", Conversions.ToString(nymd[1]), CompareMethod.Binary) != 0)
                        {
                            nymd[2] = 31;
                        }
                        else if (Strings.InStr(small_month, Conversions.ToString(nymd[1]), CompareMethod.Binary) != 0)
                        {
                            nymd[2] = 30;
                        }
                        // This check must stay after the two lookups so that February's 28 or 29
                        // replaces the 31 set above. For example, January 2024 with offset 1 ends
                        // on 29 February 2024.
                        if (Operators.ConditionalCompareObjectEqual(nymd[1], 2, false))
                        {
                            if (!isLeapYear)
                            {
                                nymd[2] = 28;
                            }
                            else
                            {
                                nymd[2] = 29;
                            }
                        }
                        // The date is rebuilt as text and parsed by ToDate. A year outside the
                        // range DateTime accepts, for example from a very large offset, throws
                        // here and the catch turns it into 0.
                        EOMONTH = Conversions.ToDate(Conversions.ToString(nymd[0]) + "-" + Conversions.ToString(nymd[1]) + "-" + Conversions.ToString(nymd[2]));
                    }
                    else
                    {
                        // A month argument that is neither numeric nor given result 1 by
                        // getNoDblmarkStr gives 0.
                        EOMONTH = 0;
                        return EOMONTH;
                    }
                }
            }
            catch (Exception exception)
            {
                // Every failure ends here with result 0, including a missing second argument that
                // makes args[1] throw.
                ProjectData.SetProjectError(exception);
                EOMONTH = 0;
                ProjectData.ClearProjectError();
            }
            return EOMONTH;
        }



        /// <summary>
        /// Expects a start date, an end date and an optional basis. Returns a Double year fraction,
        /// or 0 for a rejected argument or any exception.
        /// </summary>
        public object YEARFRAC(params object[] args)
        {
            object YEARFRAC = default;
            //--------------
            // 傳回值 data = YEARFRAC(起始日,結束日,[基準])
            //--------------
            string[] exMonth = new string[3];    // 格式 "##-Jan-##" 的日期，交換前後兩段
            // DAYS360_ary carries the start date text, the end date text and a method flag, all as
            // strings, which is the form DAYS360 is called with below.
            string[] DAYS360_ary = new string[3];

            object startDate;
            object endDate;
            // yearFraction stays null unless a basis branch assigns it. When args has an upper
            // bound of exactly 1, both dates pass but no branch runs, and that null is returned.
            object yearFraction = null;
            try
            {

                // 參數不正確
                if (!(args is Array))
                {
                    YEARFRAC = 0;
                    return YEARFRAC;
                }
                else
                {
                    // n is the upper bound of args. The calculator passes one empty slot after the
                    // arguments, so n is the argument count: 2 for two dates, 3 with a basis.
                    int n = Information.UBound(args, 1);
                    // (-)日期a check
                    startDate = RuntimeHelpers.GetObjectValue(args[0]);
                    // getNoDblmarkStr is reached only when IsDate fails, and it may rewrite
                    // startDate through the reference before the pattern tests read it.
                    if (Information.IsDate(RuntimeHelpers.GetObjectValue(startDate)) || modGen.getNoDblmarkStr(ref startDate) == 2)
                    {
                        // Like with CompareMethod.Binary is case-sensitive, so only two digits, a
                        // hyphen, a month abbreviation in exactly this capitalisation, a hyphen
                        // and two digits qualify. On a match, the leading two characters move to
                        // the end, the part returned by RIGHT moves to the front, and the -Mon-
                        // segment stays between them.
                        if (Conversions.ToBoolean(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(LikeOperator.LikeObject(startDate, "##-Jan-##", CompareMethod.Binary), LikeOperator.LikeObject(startDate, "##-Feb-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "##-Mar-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "##-Apr-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "##-May-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "##-Jun-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "##-Jul-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "##-Aug-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "##-Sep-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "##-Oct-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "##-Nov-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "##-Dec-##", CompareMethod.Binary))))
                        {
                            exMonth[0] = Strings.Left(Conversions.ToString(startDate), 2);
                            exMonth[1] = Strings.Mid(Conversions.ToString(startDate), 3, 5);
                            exMonth[2] = Conversions.ToString(RIGHT(startDate, 2));
                            startDate = Conversions.ToString(RuntimeHelpers.GetObjectValue(exMonth[2])) + Conversions.ToString(RuntimeHelpers.GetObjectValue(exMonth[1])) + Conversions.ToString(RuntimeHelpers.GetObjectValue(exMonth[0]));
                        }
                        // The same swap for a one-character leading part, taking one character
                        // from the front and the month segment from position 2.
                        if (Conversions.ToBoolean(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(LikeOperator.LikeObject(startDate, "#-Jan-##", CompareMethod.Binary), LikeOperator.LikeObject(startDate, "#-Feb-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "#-Mar-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "#-Apr-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "#-May-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "#-Jun-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "#-Jul-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "#-Aug-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "#-Sep-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "#-Oct-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "#-Nov-##", CompareMethod.Binary)), LikeOperator.LikeObject(startDate, "#-Dec-##", CompareMethod.Binary))))
                        {
                            exMonth[0] = Strings.Left(Conversions.ToString(startDate), 1);
                            exMonth[1] = Strings.Mid(Conversions.ToString(startDate), 2, 5);
                            exMonth[2] = Conversions.ToString(RIGHT(startDate, 2));
                            startDate = Conversions.ToString(RuntimeHelpers.GetObjectValue(exMonth[2])) + Conversions.ToString(RuntimeHelpers.GetObjectValue(exMonth[1])) + Conversions.ToString(RuntimeHelpers.GetObjectValue(exMonth[0]));
                        }
                        // From here on, startDate holds a Date rather than the original argument.
                        startDate = Conversions.ToDate(RuntimeHelpers.GetObjectValue(startDate));
                    }
                    else
                    {
                        // A start date that fails both checks ends the call with 0 before the end
                        // date is examined.
                        YEARFRAC = 0;
                        return YEARFRAC;
                    }
                    // (+)日期b check
                    endDate = RuntimeHelpers.GetObjectValue(args[1]);
                    // The end date goes through the same acceptance test, pattern swaps and
                    // conversion to Date as the start date.
                    if (Information.IsDate(RuntimeHelpers.GetObjectValue(endDate)) || modGen.getNoDblmarkStr(ref endDate) == 2)
                    {
                        if (Conversions.ToBoolean(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(LikeOperator.LikeObject(endDate, "##-Jan-##", CompareMethod.Binary), LikeOperator.LikeObject(endDate, "##-Feb-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "##-Mar-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "##-Apr-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "##-May-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "##-Jun-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "##-Jul-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "##-Aug-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "##-Sep-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "##-Oct-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "##-Nov-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "##-Dec-##", CompareMethod.Binary))))
                        {
                            exMonth[0] = Strings.Left(Conversions.ToString(endDate), 2);
                            exMonth[1] = Strings.Mid(Conversions.ToString(endDate), 3, 5);
                            exMonth[2] = Conversions.ToString(RIGHT(endDate, 2));
                            endDate = Conversions.ToString(RuntimeHelpers.GetObjectValue(exMonth[2])) + Conversions.ToString(RuntimeHelpers.GetObjectValue(exMonth[1])) + Conversions.ToString(RuntimeHelpers.GetObjectValue(exMonth[0]));
                        }
                        if (Conversions.ToBoolean(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(LikeOperator.LikeObject(endDate, "#-Jan-##", CompareMethod.Binary), LikeOperator.LikeObject(endDate, "#-Feb-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "#-Mar-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "#-Apr-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "#-May-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "#-Jun-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "#-Jul-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "#-Aug-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "#-Sep-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "#-Oct-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "#-Nov-##", CompareMethod.Binary)), LikeOperator.LikeObject(endDate, "#-Dec-##", CompareMethod.Binary))))
                        {
                            exMonth[0] = Strings.Left(Conversions.ToString(endDate), 1);
                            exMonth[1] = Strings.Mid(Conversions.ToString(endDate), 2, 5);
                            exMonth[2] = Conversions.ToString(RIGHT(endDate, 2));
                            endDate = Conversions.ToString(RuntimeHelpers.GetObjectValue(exMonth[2])) + Conversions.ToString(RuntimeHelpers.GetObjectValue(exMonth[1])) + Conversions.ToString(RuntimeHelpers.GetObjectValue(exMonth[0]));
                        }
                        endDate = Conversions.ToDate(RuntimeHelpers.GetObjectValue(endDate));
                    }
                    else
                    {
                        YEARFRAC = 0;
                        return YEARFRAC;
                    }
                    // 基準 check
                    if (n > 2)
                    {
                        // When args[2] is not numeric it also goes to getNoDblmarkStr by
                        // reference, so the truncations below read whatever that call leaves.
                        if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(args[2])) && modGen.getNoDblmarkStr(ref args[2]) != 1)
                        {
                            YEARFRAC = 0;
                            return YEARFRAC;
                        }
                        else
                        {
                            // The basis is truncated toward zero before the range test, so 4.9
                            // counts as 4 and -0.5 as 0. Only a truncated value below 0 or above 4
                            // is rejected.
                            if (Conversions.ToBoolean(Operators.OrObject(Operators.CompareObjectLess(Conversion.Fix(RuntimeHelpers.GetObjectValue(args[2])), 0, false), Operators.CompareObjectGreater(Conversion.Fix(RuntimeHelpers.GetObjectValue(args[2])), 4, false))))
                            {
                                YEARFRAC = 0;
                                return YEARFRAC;
                            }
                        }
                    }
                    // 有基準值,或基準值是0或沒給
                    if ((n == 2) || (n > 2 && !Conversions.ToBoolean(Conversion.Fix(RuntimeHelpers.GetObjectValue(args[2])))))
                    {
                        // This is the DAYS360 path with method flag 0, divided by 360. It runs
                        // when no basis is given (upper bound 2), or when the truncated basis is
                        // zero.
                        DAYS360_ary[0] = Conversions.ToString(RuntimeHelpers.GetObjectValue(startDate));
                        DAYS360_ary[1] = Conversions.ToString(RuntimeHelpers.GetObjectValue(endDate));
                        DAYS360_ary[2] = Conversions.ToString(0);
                        // The DAYS360 result is converted to Integer and divided by 360.0 so that
                        // the division is floating-point; a count of 180 days gives 0.5.
                        yearFraction = Conversions.ToInteger(DAYS360((DAYS360_ary))) / 360.0;
                    }
                    // When the basis is 0 the block above has already set the result, and none of
                    // the branches here matches, so that result stands.
                    if (n > 2)
                    {
                        object basis = Conversion.Fix(RuntimeHelpers.GetObjectValue(args[2]));
                        // Basis 1 counts actual days. It divides by 366 only when both dates fall
                        // in the same leap year, and by 365 in every other case, even when the
                        // span crosses a leap day.
                        if (Operators.ConditionalCompareObjectEqual(basis, 1.0, false))
                        {
                            if (DateAndTime.Year(Conversions.ToDate(startDate)) == DateAndTime.Year(Conversions.ToDate(endDate)))
                            {
                                // In C#, & binds tighter than |, so this reads as (divisible by 4
                                // and not by 100) or divisible by 400; both operators evaluate all
                                // of their operands.
                                if (DateAndTime.Year(Conversions.ToDate(startDate)) % 4 == 0 & DateAndTime.Year(Conversions.ToDate(startDate)) % 100 != 0 | DateAndTime.Year(Conversions.ToDate(startDate)) % 400 == 0)
                                {
                                    // Example: 2024-01-01 to 2024-07-01 is 182 days, giving 182 /
                                    // 366 ≈ 0.4973.
                                    yearFraction = Conversions.ToInteger(DateAndTime.DateDiff("d", RuntimeHelpers.GetObjectValue(startDate), RuntimeHelpers.GetObjectValue(endDate))) / 366.0;
                                }
                                else
                                {
                                    yearFraction = Conversions.ToInteger(DateAndTime.DateDiff("d", RuntimeHelpers.GetObjectValue(startDate), RuntimeHelpers.GetObjectValue(endDate))) / 365.0;
                                }
                            }
                            else
                            {
                                // DateDiff with "d" is the end minus the start, so an end date
                                // before the start gives a negative fraction here and in the other
                                // actual-day branches.
                                yearFraction = Conversions.ToInteger(DateAndTime.DateDiff("d", RuntimeHelpers.GetObjectValue(startDate), RuntimeHelpers.GetObjectValue(endDate))) / 365.0;
                            }
                        }
                        else if (Operators.ConditionalCompareObjectEqual(basis, 2.0, false))
                        {
                            // Basis 2 is actual days over 360, so 90 days gives 0.25.
                            yearFraction = Conversions.ToInteger(DateAndTime.DateDiff("d", RuntimeHelpers.GetObjectValue(startDate), RuntimeHelpers.GetObjectValue(endDate))) / 360.0;
                        }
                        else if (Operators.ConditionalCompareObjectEqual(basis, 3.0, false))
                        {
                            // Basis 3 is actual days over 365 whatever the years, so 73 days gives
                            // 0.2.
                            yearFraction = Conversions.ToInteger(DateAndTime.DateDiff("d", RuntimeHelpers.GetObjectValue(startDate), RuntimeHelpers.GetObjectValue(endDate))) / 365.0;
                        }
                        else if (Operators.ConditionalCompareObjectEqual(basis, 4.0, false))
                        {
                            DAYS360_ary[0] = Conversions.ToString(RuntimeHelpers.GetObjectValue(startDate));
                            DAYS360_ary[1] = Conversions.ToString(RuntimeHelpers.GetObjectValue(endDate));
                            // Basis 4 makes the same DAYS360 call as basis 0 but with method flag
                            // 1.
                            DAYS360_ary[2] = Conversions.ToString(1);
                            yearFraction = Conversions.ToInteger(DAYS360((DAYS360_ary))) / 360.0;
                        }
                    }
                }
                YEARFRAC = RuntimeHelpers.GetObjectValue(yearFraction);
            }
            catch (Exception exception)
            {
                ProjectData.SetProjectError(exception);
                YEARFRAC = 0;
                // 有錯就傳 0
                ProjectData.ClearProjectError();
            }
            return YEARFRAC;
        }

        /// <summary>
        /// Converts a binary digit string of up to ten characters to an Integer. Ten characters
        /// starting with 1 are read as a ten-bit two's-complement negative, so results range from
        /// -512 to 511. Returns 0 for rejected input, for more than ten characters, or for any
        /// exception.
        /// </summary>
        public object BIN2DEC(params object[] args)
        {
            object bin = 0;
            try
            {
                bool isNegative = default;
                // 參數
                if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(args[0])) && modGen.getNoDblmarkStr(ref args[0]) != 1)
                {
                    // Input must be numeric or get result 1 from getNoDblmarkStr, which also
                    // receives args[0] by reference.
                    bin = 0;
                }
                else
                {
                    // 1.字串長度超過10位不處理
                    int len = Conversions.ToInteger(LEN((args[0])));
                    // The length comes from the LEN member, and anything longer than ten
                    // characters returns 0 at once.
                    if (len > 10)
                    {
                        return 0;
                    }
                    // bitAry has one slot per character. Index 0 is never filled, because the
                    // leading sign character is handled apart from the nine value bits.
                    int[] bitAry = new int[checked(len - 1 + 1)];    // 0~len-1 會用來
                    // 2.開頭1的位數和二進位長度比較
                    if (len < 10)
                    {
                        isNegative = false;
                    }
                    else if (len == 10)
                    {
                        // 2.是第10位，則判斷開頭1的位數
                        isNegative = Conversions.ToBoolean(Strings.Left(Conversions.ToString(args[0]), 1));
                    }
                    //---三種情形的轉換
                    // （a)是<10位，依照十進位算法
                    // （b)是==10位，且開頭=1，是負10進位，依照補碼算法
                    // （c)是10位，開頭==0，依照十進位算法
                    int y = 0;
                    // For ten characters the first character decides the sign. ToBoolean reads "1"
                    // as true and "0" as false; any other character throws, and the catch yields
                    // 0.
                    if (isNegative == false)
                    {
                        if (len < 10)  // (i)
                        {
                            // Mid is 1-based, hence i + 1. Example: "1011" accumulates 0*2+1=1,
                            // then 1*2+0=2, 2*2+1=5 and 5*2+1=11.
                            for (int i = 0, loopTo = checked(len - 1); i <= loopTo; i++)
                                // 按字串逐項運算
                                // y = 目前累乘 * 2 + 目前欄位的數字 
                                y = checked((int)Math.Round((y * 2 + Conversion.Val(Strings.Mid(Conversions.ToString(args[0]), i + 1, 1)))));
                            bin = y;
                        }
                        else if (len == 10) // (ii)
                        {
                            // Starting at i = 1 skips the leading 0, so "0111111111" reads its
                            // nine remaining ones as 511.
                            for (int i = 1, loopTo1 = checked(len - 1); i <= loopTo1; i++)
                                // 按字串逐項運算
                                // y = 目前累乘 * 2 + 目前欄位的數字 
                                y = checked((int)Math.Round((y * 2 + Conversion.Val(Strings.Mid(Conversions.ToString(args[0]), i + 1, 1)))));
                            bin = y;
                        }
                    }
                    else if (isNegative == true)
                    {
                        // 先把最前面的1改0
                        for (int i = 1, loopTo2 = checked(len - 1); i <= loopTo2; i++)
                        {
                            // 反轉
                            bitAry[i] = checked((int)Math.Round(Conversion.Val(Strings.Mid(Conversions.ToString(args[0]), i + 1, 1))));
                            // Each of the nine value bits is inverted before it is accumulated,
                            // which is the first step of undoing two's complement.
                            if (bitAry[i] == 1)
                            {
                                bitAry[i] = 0;
                            }
                            else if (bitAry[i] == 0)
                            {
                                bitAry[i] = 1;
                            }

                            y = checked(y * 2 + bitAry[i]);
                        }
                        // 最後+1才是原數值再加負號
                        y = checked(y + 1);
                        // Adding 1 to the inverted value and then negating gives the result.
                        // "1000000000" inverts to 511, becomes 512 and returns -512; "1111111111"
                        // inverts to 0, becomes 1 and returns -1.
                        bin = Conversions.ToInteger("-" + Conversions.ToString(y));
                        return bin;
                    }
                }
            }
            catch (Exception exception)
            {
                // Failures end here and return 0, such as ToBoolean throwing on a non-digit sign
                // character or a null args array making args[0] throw.
                ProjectData.SetProjectError(exception);
                bin = 0;
                ProjectData.ClearProjectError();
            }
            return bin;
        }


    }
}
