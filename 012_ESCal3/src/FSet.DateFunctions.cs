/*
 * Turns date input into a number, counts days between two dates on a 360-day year, and shifts a
 * date by whole months, as three members of the partial class FSet. Each method takes its values
 * from params object[] args and checks them with IsDate or IsNumeric, with modGen.getNoDblmarkStr
 * as a second chance. Each returns 0 for rejected input, and its catch block returns 0 for any
 * exception after setting and clearing the Visual Basic Err state. DATEVALUE1 and DAYS360 share
 * the same step for text of the form day-month-two digits: they swap the leading and trailing
 * parts through this.RIGHT before parsing. The methods share no fields and can be called in any
 * order.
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
        /// Reads only args[0], turns it into a date and returns the number modGen.f_DateToNum gives
        /// for that date's string form. Extra arguments are ignored, and an empty args makes
        /// args[0] throw, which the catch turns into 0.
        /// </summary>
        public object DATEVALUE1(params object[] args)
        {
            object result;
            string[] dateParts;
            // Resets the Visual Basic Err state before any work starts; the catch sets it and then
            // clears it again, so no error is left set when the method returns.
            ProjectData.ClearProjectError();
            try
            {
                object dateText = RuntimeHelpers.GetObjectValue(args[0]);
                // Input that IsDate rejects is only kept when getNoDblmarkStr returns 2. That call
                // takes dateText by ref, so dateText may be rewritten before the checks below.
                if (!Information.IsDate(RuntimeHelpers.GetObjectValue(dateText)) && (modGen.getNoDblmarkStr(ref dateText) != 2))
                {
                    return 0;
                }
                // Matches a two-digit day, a dash, an English three-letter month, a dash and two
                // digits. The compare is binary, so the month's case must match exactly:
                // "05-mar-24" does not match.
                if (Conversions.ToBoolean(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(LikeOperator.LikeObject(dateText, "##-Jan-##", CompareMethod.Binary), LikeOperator.LikeObject(dateText, "##-Feb-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "##-Mar-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "##-Apr-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "##-May-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "##-Jun-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "##-Jul-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "##-Aug-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "##-Sep-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "##-Oct-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "##-Nov-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "##-Dec-##", CompareMethod.Binary))))
                {
                    dateParts = new string[3];
                    dateParts[0] = Strings.Left(Conversions.ToString(dateText), 2);
                    dateParts[1] = Strings.Mid(Conversions.ToString(dateText), 3, 5);
                    dateParts[2] = Conversions.ToString(this.RIGHT(new object[] { dateText, 2 }));
                    // With dateParts[2] holding "24", "05-Mar-24" becomes "24" + "-Mar-" + "05" =
                    // "24-Mar-05": the trailing part moves to the front and the day moves to the
                    // end before ToDate parses the text.
                    dateText = string.Concat(dateParts[2], dateParts[1], dateParts[0]);
                }
                // Same reordering for a one-digit day, such as "5-Mar-24", using Left with length
                // 1 and Mid from position 2.
                if (Conversions.ToBoolean(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(LikeOperator.LikeObject(dateText, "#-Jan-##", CompareMethod.Binary), LikeOperator.LikeObject(dateText, "#-Feb-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "#-Mar-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "#-Apr-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "#-May-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "#-Jun-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "#-Jul-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "#-Aug-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "#-Sep-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "#-Oct-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "#-Nov-##", CompareMethod.Binary)), LikeOperator.LikeObject(dateText, "#-Dec-##", CompareMethod.Binary))))
                {
                    dateParts = new string[3];
                    dateParts[0] = Strings.Left(Conversions.ToString(dateText), 1);
                    dateParts[1] = Strings.Mid(Conversions.ToString(dateText), 2, 5);
                    dateParts[2] = Conversions.ToString(this.RIGHT(new object[] { dateText, 2 }));
                    dateText = string.Concat(dateParts[2], dateParts[1], dateParts[0]);
                }
                // A text that ToDate cannot parse throws here and ends in the catch with 0. The
                // parsed date goes back to a string because f_DateToNum takes text.
                return modGen.f_DateToNum(Conversions.ToString(Conversions.ToDate(dateText)));
            }
            catch (Exception objEx)
            {
                ProjectData.SetProjectError(objEx);
                // An exception yields the same 0 as rejected input, so a caller cannot tell the
                // two apart from the result.
                result = 0;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Counts the days from args[0] to args[1] as if every month had 30 days. The optional
        /// args[2] picks the rules: absent or false uses the US end-of-month rules with February
        /// handling; true only turns day 31 into 30. The result is an object holding the sum, or 0
        /// on failure.
        /// </summary>
        public object DAYS360(params object[] args)
        {
            object result;
            ProjectData.ClearProjectError();
            try
            {
                object[] startParts = new object[3];
                object[] endParts = new object[3];
                DateTime endDate;
                string[] dateParts;
                // A null args fails IsArray and returns 0. With fewer than two arguments, args[1]
                // throws later and the catch returns 0.
                if (!Information.IsArray(RuntimeHelpers.GetObjectValue(args)))
                {
                    return 0;
                }
                // argUpperBound is the upper bound of args, so argUpperBound is 1 for two arguments and 2 for three.
                int argUpperBound = Information.UBound((Array)args, 1);
                // ToDate runs before the IsDate check, so an args[0] that cannot be parsed throws
                // here and the method returns 0 through the catch.
                DateTime startDate = Conversions.ToDate(args[0]);
                if (!Information.IsDate(RuntimeHelpers.GetObjectValue(startDate)))
                {
                    object startValue = RuntimeHelpers.GetObjectValue(startDate);
                    int startQuoteKind = modGen.getNoDblmarkStr(ref startValue);
                    startDate = Conversions.ToDate(startValue);
                    if (startQuoteKind != 2)
                    {
                        return 0;
                    }
                }
                // Applies the same day and trailing-digits swap as DATEVALUE1 to the date's string
                // form, then parses the swapped text again.
                if ((((LikeOperator.LikeString(Conversions.ToString(startDate), "##-Jan-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(startDate), "##-Feb-##", CompareMethod.Binary)) | (LikeOperator.LikeString(Conversions.ToString(startDate), "##-Mar-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(startDate), "##-Apr-##", CompareMethod.Binary))) | ((LikeOperator.LikeString(Conversions.ToString(startDate), "##-May-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(startDate), "##-Jun-##", CompareMethod.Binary)) | (LikeOperator.LikeString(Conversions.ToString(startDate), "##-Jul-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(startDate), "##-Aug-##", CompareMethod.Binary)))) | ((LikeOperator.LikeString(Conversions.ToString(startDate), "##-Sep-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(startDate), "##-Oct-##", CompareMethod.Binary)) | (LikeOperator.LikeString(Conversions.ToString(startDate), "##-Nov-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(startDate), "##-Dec-##", CompareMethod.Binary))))
                {
                    dateParts = new string[3];
                    dateParts[0] = Strings.Left(Conversions.ToString(startDate), 2);
                    dateParts[1] = Strings.Mid(Conversions.ToString(startDate), 3, 5);
                    dateParts[2] = Conversions.ToString(this.RIGHT(new object[] { RuntimeHelpers.GetObjectValue(startDate), 2 }));
                    startDate = Conversions.ToDate(string.Concat(dateParts[2], dateParts[1], dateParts[0]));
                }
                // Year, month and day are stored boxed in object arrays, so every rule below uses
                // the late-bound Operators helpers for comparisons and arithmetic.
                startParts[0] = DateAndTime.Year(startDate);
                startParts[1] = DateAndTime.Month(startDate);
                startParts[2] = DateAndTime.Day(startDate);
                endDate = Conversions.ToDate(args[1]);
                if (!Information.IsDate(RuntimeHelpers.GetObjectValue(endDate)))
                {
                    object endValue = RuntimeHelpers.GetObjectValue(endDate);
                    int endQuoteKind = modGen.getNoDblmarkStr(ref endValue);
                    endDate = Conversions.ToDate(endValue);
                    if (endQuoteKind != 2)
                    {
                        return 0;
                    }
                }
                if ((((LikeOperator.LikeString(Conversions.ToString(endDate), "##-Jan-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(endDate), "##-Feb-##", CompareMethod.Binary)) | (LikeOperator.LikeString(Conversions.ToString(endDate), "##-Mar-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(endDate), "##-Apr-##", CompareMethod.Binary))) | ((LikeOperator.LikeString(Conversions.ToString(endDate), "##-May-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(endDate), "##-Jun-##", CompareMethod.Binary)) | (LikeOperator.LikeString(Conversions.ToString(endDate), "##-Jul-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(endDate), "##-Aug-##", CompareMethod.Binary)))) | ((LikeOperator.LikeString(Conversions.ToString(endDate), "##-Sep-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(endDate), "##-Oct-##", CompareMethod.Binary)) | (LikeOperator.LikeString(Conversions.ToString(endDate), "##-Nov-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(endDate), "##-Dec-##", CompareMethod.Binary))))
                {
                    dateParts = new string[3];
                    dateParts[0] = Strings.Left(Conversions.ToString(endDate), 2);
                    dateParts[1] = Strings.Mid(Conversions.ToString(endDate), 3, 5);
                    dateParts[2] = Conversions.ToString(this.RIGHT(new object[] { RuntimeHelpers.GetObjectValue(endDate), 2 }));
                    endDate = Conversions.ToDate(string.Concat(dateParts[2], dateParts[1], dateParts[0]));
                }
                endParts[0] = DateAndTime.Year(endDate);
                endParts[1] = DateAndTime.Month(endDate);
                endParts[2] = DateAndTime.Day(endDate);
                // Keeps the end day from before the day-31 rules rewrite endParts[2]. The February
                // step below still sees 31 even after the end day has become 1 or 30.
                object originalEndDay = RuntimeHelpers.GetObjectValue(endParts[2]);
                // The US day-of-month adjustments apply here. This branch runs with two
                // arguments, or when args[2] is false.
                if ((argUpperBound == 1) || ((argUpperBound >= 2) && !Conversions.ToBoolean(args[2])))
                {
                    // 0x1f is 31. A start day of 31 becomes 30 here only when the end day is not
                    // also 31; the else-if below handles both days being 31.
                    if (Conversions.ToBoolean(Operators.AndObject(Operators.CompareObjectEqual(startParts[2], 0x1f, false), Operators.CompareObjectNotEqual(endParts[2], 0x1f, false))))
                    {
                        startParts[2] = 30;
                    }
                    // Example: start 15 Jan and end 31 Mar in the same year. The end moves to
                    // month 4, day 1, so the result is (4-1)*30 + (1-15) = 76. When start is later
                    // than end, the end day becomes 30 instead.
                    if (Conversions.ToBoolean(Operators.AndObject(Operators.CompareObjectEqual(endParts[2], 0x1f, false), Operators.CompareObjectLess(startParts[2], 30, false))))
                    {
                        if (DateTime.Compare(startDate, endDate) > 0)
                        {
                            endParts[2] = 30;
                        }
                        else
                        {
                            // The month can reach 13 here. The final formula only takes
                            // differences, so 13 still counts as one month past December.
                            endParts[1] = Operators.AddObject(endParts[1], 1);
                            endParts[2] = 1;
                        }
                    }
                    else if (Conversions.ToBoolean(Operators.AndObject(Operators.CompareObjectEqual(endParts[2], 0x1f, false), Operators.CompareObjectGreaterEqual(startParts[2], 30, false))))
                    {
                        // A start day of 30 or 31 with an end day of 31 makes both days 30, so
                        // they add nothing to the difference.
                        endParts[2] = 30;
                        startParts[2] = 30;
                    }
                    // A start in February has its last day counted as day 30. The leap test uses
                    // the start year: divisible by 4 but not by 100, or divisible by 400.
                    if (Operators.ConditionalCompareObjectEqual(startParts[1], 2, false))
                    {
                        if (Conversions.ToBoolean(Operators.OrObject(Operators.AndObject(Operators.CompareObjectEqual(Operators.ModObject(startParts[0], 4), 0, false), Operators.CompareObjectNotEqual(Operators.ModObject(startParts[0], 100), 0, false)), Operators.CompareObjectEqual(Operators.ModObject(startParts[0], 400), 0, false))))
                        {
                            if (Operators.ConditionalCompareObjectEqual(startParts[2], 0x1d, false))
                            {
                                startParts[2] = 30;
                            }
                            // Example: start 29 Feb 2024 and end 31 Mar 2024. The rules above move
                            // the end to April 1. Here the start day becomes 30, the end day 30
                            // and the end month back to 3, giving 30.
                            if (Operators.ConditionalCompareObjectEqual(originalEndDay, 0x1f, false))
                            {
                                endParts[2] = 30;
                                if (DateTime.Compare(startDate, endDate) < 0)
                                {
                                    endParts[1] = Operators.SubtractObject(endParts[1], 1);
                                }
                            }
                        }
                        else
                        {
                            if (Operators.ConditionalCompareObjectEqual(startParts[2], 0x1c, false))
                            {
                                startParts[2] = 30;
                            }
                            // Example: start 28 Feb 2023 and end 31 Mar 2023. The start day
                            // becomes 30, and the end goes from April 1 back to 30 Mar, so the
                            // result is (3-2)*30 + (30-30) = 30.
                            if (Operators.ConditionalCompareObjectEqual(originalEndDay, 0x1f, false))
                            {
                                endParts[2] = 30;
                                if (DateTime.Compare(startDate, endDate) < 0)
                                {
                                    endParts[1] = Operators.SubtractObject(endParts[1], 1);
                                }
                            }
                        }
                    }
                }
                else if ((argUpperBound >= 2) && Conversions.ToBoolean(args[2]))
                {
                    // Only turns 31 into 30 and has no February rule. Example: 31 Jan to 28 Feb
                    // gives (2-1)*30 + (28-30) = 28.
                    if (Operators.ConditionalCompareObjectEqual(startParts[2], 0x1f, false))
                    {
                        startParts[2] = 30;
                    }
                    if (Operators.ConditionalCompareObjectEqual(endParts[2], 0x1f, false))
                    {
                        endParts[2] = 30;
                    }
                }
                // Computes (end year − start year)*360 + (end month − start month)*30 + (end day −
                // start day). The result is negative when the end date comes before the start
                // date.
                return Operators.AddObject(Operators.AddObject(Operators.MultiplyObject(Operators.SubtractObject(endParts[0], startParts[0]), 360), Operators.MultiplyObject(Operators.SubtractObject(endParts[1], startParts[1]), 30)), Operators.SubtractObject(endParts[2], startParts[2]));
            }
            catch (Exception objEx)
            {
                ProjectData.SetProjectError(objEx);
                result = 0;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Returns the Date that lies args[1] whole months after args[0]. The day of the month is
        /// kept when the target month has it and cut back when it does not. The result is a Date,
        /// not the number DATEVALUE1 returns, and 0 on failure.
        /// </summary>
        public object EDATE(params object[] args)
        {
            object result;
            ProjectData.ClearProjectError();
            try
            {
                object[] startParts = new object[3];
                object[] targetParts = new object[3];
                if (!Information.IsArray(RuntimeHelpers.GetObjectValue(args)))
                {
                    return 0;
                }
                object argValue = RuntimeHelpers.GetObjectValue(args[0]);
                // The start date must pass IsDate, or getNoDblmarkStr must return 2. That call may
                // rewrite argValue.
                if (!(Information.IsDate(RuntimeHelpers.GetObjectValue(argValue)) || (modGen.getNoDblmarkStr(ref argValue) == 2)))
                {
                    return 0;
                }
                // argValue goes through ToDate once for each part; a value that IsDate rejected
                // but getNoDblmarkStr accepted must still parse here, or the catch returns 0.
                startParts[0] = DateAndTime.Year(Conversions.ToDate(argValue));
                startParts[1] = DateAndTime.Month(Conversions.ToDate(argValue));
                startParts[2] = DateAndTime.Day(Conversions.ToDate(argValue));
                argValue = RuntimeHelpers.GetObjectValue(args[1]);
                // The month count must be numeric, or getNoDblmarkStr must return 1, where the
                // date check above wants 2.
                if (!(Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(argValue)) || (modGen.getNoDblmarkStr(ref argValue) == 1)))
                {
                    return 0;
                }
                // Fix cuts toward zero, so 2.9 becomes 2 and -2.9 becomes -2 before the conversion
                // to Integer.
                int monthCount = Conversions.ToInteger(Conversion.Fix(RuntimeHelpers.GetObjectValue(argValue)));
                // totalMonths is the month as a count from the start year. Integer division and Mod both
                // truncate toward zero, so negative totals need the correction below.
                object totalMonths = Operators.AddObject(startParts[1], monthCount);
                int yearCarry = Conversions.ToInteger(Operators.IntDivideObject(totalMonths, 12));
                int monthRemainder = Conversions.ToInteger(Operators.ModObject(totalMonths, 12));
                // Example: March with a count of -5 gives a total of -2, a year carry of 0 and a
                // remainder of -2. The year becomes start − 1 and the month 12 + (-2) = 10, which
                // is October of the year before.
                if (Operators.ConditionalCompareObjectLess(totalMonths, 0, false))
                {
                    targetParts[0] = Operators.SubtractObject(Operators.AddObject(startParts[0], yearCarry), 1);
                    targetParts[1] = 12 + monthRemainder;
                }
                else
                {
                    targetParts[0] = Operators.AddObject(startParts[0], yearCarry);
                    targetParts[1] = monthRemainder;
                }
                targetParts[2] = RuntimeHelpers.GetObjectValue(startParts[2]);
                // A remainder of 0 means December of the year before. March + 9 gives a total of
                // 12 and a carry of 1; the year is then stepped back and the month set to 12. A
                // total of 0 also reaches this step and gives December of the previous year.
                if (Operators.ConditionalCompareObjectEqual(targetParts[1], 0, false))
                {
                    targetParts[0] = Operators.SubtractObject(targetParts[0], 1);
                    targetParts[1] = 12;
                }
                bool isLeapYear = false;
                // Tests the target year, because a clamped February day depends on where the date
                // lands, not where it started.
                if (Conversions.ToBoolean(Operators.OrObject(Operators.AndObject(Operators.CompareObjectEqual(Operators.ModObject(targetParts[0], 4), 0, false), Operators.CompareObjectNotEqual(Operators.ModObject(targetParts[0], 100), 0, false)), Operators.CompareObjectEqual(Operators.ModObject(targetParts[0], 400), 0, false))))
                {
                    isLeapYear = true;
                }
                // A start on 29 February whose target is February of a non-leap year becomes day
                // 28.
                if (Conversions.ToBoolean(Operators.AndObject(Operators.CompareObjectEqual(startParts[1], 2, false), Operators.CompareObjectEqual(startParts[2], 0x1d, false))) && Conversions.ToBoolean(Operators.AndObject(!isLeapYear, Operators.CompareObjectEqual(targetParts[1], 2, false))))
                {
                    targetParts[2] = 0x1c;
                }
                // Lists the 30-day months; the check below matches a target month against this
                // list.
                string thirtyDayMonths = "4,6,9,11";
                // A start day past 28 is clamped here to the last day of the target month.
                if (Operators.ConditionalCompareObjectGreater(startParts[2], 0x1c, false))
                {
                    // Commas on both sides keep month 1 from matching inside 11. Example: 31 Jan +
                    // 2 months lands in April, which is found in ",4,6,9,11,", so the day becomes
                    // 30. A start day of 29 or 30 keeps its value outside February.
                    if (Operators.ConditionalCompareObjectEqual(startParts[2], 0x1f, false) && (Strings.InStr("," + thirtyDayMonths + ",", "," + Conversions.ToString(targetParts[1]) + ",", CompareMethod.Binary) != 0))
                    {
                        targetParts[2] = 30;
                    }
                    else if (Operators.ConditionalCompareObjectEqual(targetParts[1], 2, false))
                    {
                        if (isLeapYear)
                        {
                            targetParts[2] = 0x1d;
                        }
                        else
                        {
                            targetParts[2] = 0x1c;
                        }
                    }
                }
                // Builds text such as "2023-4-30" and parses it. A year that ToDate cannot handle
                // throws, and the catch returns 0.
                return Conversions.ToDate(Conversions.ToString(targetParts[0]) + "-" + Conversions.ToString(targetParts[1]) + "-" + Conversions.ToString(targetParts[2]));
            }
            catch (Exception objEx)
            {
                ProjectData.SetProjectError(objEx);
                // Any exception, including a failed parse of the built date, gives 0 here.
                result = 0;
                ProjectData.ClearProjectError();
            }
            return result;
        }
    }
}
