using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Runtime.CompilerServices;

namespace ESCal3
{
    public partial class FSet
    {
        /// <summary>
        /// Converts date text to a serial day number through modGen.f_DateToNum. Any failure,
        /// including a conversion that throws, yields 0 rather than an error.
        /// </summary>
        public object DATEVALUE1(params object[] args)
        {
            object obj2;
            string[] textArray2;
            ProjectData.ClearProjectError();
            try
            {
                object obj4 = RuntimeHelpers.GetObjectValue(args[0]);
                // Input that IsDate rejects is only kept when getNoDblmarkStr returns 2. That call
                // takes obj4 by ref, so obj4 may be rewritten before the checks below.
                if (!Information.IsDate(RuntimeHelpers.GetObjectValue(obj4)) && (modGen.getNoDblmarkStr(ref obj4) != 2))
                {
                    return 0;
                }
                // For a nine-character "dd-Mon-yy" text, the day and year pairs are swapped so
                // ToDate reads it as year-month-day. For example, "05-Mar-21" becomes "21-Mar-05".
                if (Conversions.ToBoolean(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(LikeOperator.LikeObject(obj4, "##-Jan-##", CompareMethod.Binary), LikeOperator.LikeObject(obj4, "##-Feb-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "##-Mar-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "##-Apr-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "##-May-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "##-Jun-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "##-Jul-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "##-Aug-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "##-Sep-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "##-Oct-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "##-Nov-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "##-Dec-##", CompareMethod.Binary))))
                {
                    textArray2 = new string[3];
                    textArray2[0] = Strings.Left(Conversions.ToString(obj4), 2);
                    // Mid from position 3 for 5 characters keeps the "-Mon-" part with both
                    // dashes.
                    textArray2[1] = Strings.Mid(Conversions.ToString(obj4), 3, 5);
                    textArray2[2] = Conversions.ToString(this.RIGHT(new object[] { obj4, 2 }));
                    obj4 = string.Concat(textArray2[2], textArray2[1], textArray2[0]);
                }
                // This handles the single-digit day form, so "5-Mar-21" becomes "21-Mar-5". Text
                // already swapped above is nine characters long and cannot match these
                // eight-character patterns, so the two blocks never both fire.
                if (Conversions.ToBoolean(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.OrObject(LikeOperator.LikeObject(obj4, "#-Jan-##", CompareMethod.Binary), LikeOperator.LikeObject(obj4, "#-Feb-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "#-Mar-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "#-Apr-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "#-May-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "#-Jun-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "#-Jul-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "#-Aug-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "#-Sep-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "#-Oct-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "#-Nov-##", CompareMethod.Binary)), LikeOperator.LikeObject(obj4, "#-Dec-##", CompareMethod.Binary))))
                {
                    textArray2 = new string[3];
                    textArray2[0] = Strings.Left(Conversions.ToString(obj4), 1);
                    textArray2[1] = Strings.Mid(Conversions.ToString(obj4), 2, 5);
                    textArray2[2] = Conversions.ToString(this.RIGHT(new object[] { obj4, 2 }));
                    obj4 = string.Concat(textArray2[2], textArray2[1], textArray2[0]);
                }
                return modGen.f_DateToNum(Conversions.ToString(Conversions.ToDate(obj4)));
            }
            catch (Exception objEx)
            {
                ProjectData.SetProjectError(objEx);
                obj2 = 0;
                ProjectData.ClearProjectError();
            }
            return obj2;
        }

        /// <summary>
        /// Returns the number of days between two dates on a 360-day year, where every month counts
        /// as 30 days. The result is (y2-y1)*360 + (m2-m1)*30 + (d2-d1). For example, 15 Jan 2021
        /// to 10 Mar 2021 gives 0 + 60 - 5 = 55. Any conversion failure returns 0.
        /// </summary>
        public object DAYS360(params object[] args)
        {
            object obj2;
            ProjectData.ClearProjectError();
            try
            {
                object[] arrayValue = new object[3];
                object[] objArray2 = new object[3];
                DateTime time;
                string[] textArray3;
                if (!Information.IsArray(RuntimeHelpers.GetObjectValue(args)))
                {
                    return 0;
                }
                // num is the upper bound of args, so num is 1 for two arguments and 2 for three.
                int num = Information.UBound((Array)args, 1);
                // ToDate throws on text it cannot read, and the catch turns that into 0.
                DateTime time2 = Conversions.ToDate(args[0]);
                if (!Information.IsDate(RuntimeHelpers.GetObjectValue(time2)))
                {
                    object obj4 = RuntimeHelpers.GetObjectValue(time2);
                    int num3 = modGen.getNoDblmarkStr(ref obj4);
                    time2 = Conversions.ToDate(obj4);
                    if (num3 != 2)
                    {
                        return 0;
                    }
                }
                // The same day/year swap for "dd-Mon-yy" text is used as in DATEVALUE1.
                if ((((LikeOperator.LikeString(Conversions.ToString(time2), "##-Jan-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(time2), "##-Feb-##", CompareMethod.Binary)) | (LikeOperator.LikeString(Conversions.ToString(time2), "##-Mar-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(time2), "##-Apr-##", CompareMethod.Binary))) | ((LikeOperator.LikeString(Conversions.ToString(time2), "##-May-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(time2), "##-Jun-##", CompareMethod.Binary)) | (LikeOperator.LikeString(Conversions.ToString(time2), "##-Jul-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(time2), "##-Aug-##", CompareMethod.Binary)))) | ((LikeOperator.LikeString(Conversions.ToString(time2), "##-Sep-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(time2), "##-Oct-##", CompareMethod.Binary)) | (LikeOperator.LikeString(Conversions.ToString(time2), "##-Nov-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(time2), "##-Dec-##", CompareMethod.Binary))))
                {
                    textArray3 = new string[3];
                    textArray3[0] = Strings.Left(Conversions.ToString(time2), 2);
                    textArray3[1] = Strings.Mid(Conversions.ToString(time2), 3, 5);
                    textArray3[2] = Conversions.ToString(this.RIGHT(new object[] { RuntimeHelpers.GetObjectValue(time2), 2 }));
                    time2 = Conversions.ToDate(string.Concat(textArray3[2], textArray3[1], textArray3[0]));
                }
                arrayValue[0] = DateAndTime.Year(time2);
                arrayValue[1] = DateAndTime.Month(time2);
                arrayValue[2] = DateAndTime.Day(time2);
                // The end date goes through the same steps as the start date.
                time = Conversions.ToDate(args[1]);
                if (!Information.IsDate(RuntimeHelpers.GetObjectValue(time)))
                {
                    object obj5 = RuntimeHelpers.GetObjectValue(time);
                    int num4 = modGen.getNoDblmarkStr(ref obj5);
                    time = Conversions.ToDate(obj5);
                    if (num4 != 2)
                    {
                        return 0;
                    }
                }
                if ((((LikeOperator.LikeString(Conversions.ToString(time), "##-Jan-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(time), "##-Feb-##", CompareMethod.Binary)) | (LikeOperator.LikeString(Conversions.ToString(time), "##-Mar-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(time), "##-Apr-##", CompareMethod.Binary))) | ((LikeOperator.LikeString(Conversions.ToString(time), "##-May-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(time), "##-Jun-##", CompareMethod.Binary)) | (LikeOperator.LikeString(Conversions.ToString(time), "##-Jul-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(time), "##-Aug-##", CompareMethod.Binary)))) | ((LikeOperator.LikeString(Conversions.ToString(time), "##-Sep-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(time), "##-Oct-##", CompareMethod.Binary)) | (LikeOperator.LikeString(Conversions.ToString(time), "##-Nov-##", CompareMethod.Binary) | LikeOperator.LikeString(Conversions.ToString(time), "##-Dec-##", CompareMethod.Binary))))
                {
                    textArray3 = new string[3];
                    textArray3[0] = Strings.Left(Conversions.ToString(time), 2);
                    textArray3[1] = Strings.Mid(Conversions.ToString(time), 3, 5);
                    textArray3[2] = Conversions.ToString(this.RIGHT(new object[] { RuntimeHelpers.GetObjectValue(time), 2 }));
                    time = Conversions.ToDate(string.Concat(textArray3[2], textArray3[1], textArray3[0]));
                }
                objArray2[0] = DateAndTime.Year(time);
                objArray2[1] = DateAndTime.Month(time);
                objArray2[2] = DateAndTime.Day(time);
                // This keeps the end day as it was before any adjustment below, because the
                // February rules test the original value.
                object objectValue = RuntimeHelpers.GetObjectValue(objArray2[2]);
                // The US day-of-month adjustments apply here. This branch runs with two
                // arguments, or when args[2] is false.
                if ((num == 1) || ((num >= 2) && !Conversions.ToBoolean(args[2])))
                {
                    // A start day of 31 counts as 30 unless the end day is also 31, which the
                    // else-if below handles.
                    if (Conversions.ToBoolean(Operators.AndObject(Operators.CompareObjectEqual(arrayValue[2], 0x1f, false), Operators.CompareObjectNotEqual(objArray2[2], 0x1f, false))))
                    {
                        arrayValue[2] = 30;
                    }
                    // An end day of 31 with a start day before 30 is handled by order. If the
                    // start is later, the end is capped at 30. Otherwise the end rolls to day 1 of
                    // the next month. The month may then reach 13, which is harmless because only
                    // differences are used.
                    if (Conversions.ToBoolean(Operators.AndObject(Operators.CompareObjectEqual(objArray2[2], 0x1f, false), Operators.CompareObjectLess(arrayValue[2], 30, false))))
                    {
                        if (DateTime.Compare(time2, time) > 0)
                        {
                            objArray2[2] = 30;
                        }
                        else
                        {
                            objArray2[1] = Operators.AddObject(objArray2[1], 1);
                            objArray2[2] = 1;
                        }
                    }
                    else if (Conversions.ToBoolean(Operators.AndObject(Operators.CompareObjectEqual(objArray2[2], 0x1f, false), Operators.CompareObjectGreaterEqual(arrayValue[2], 30, false))))
                    {
                        objArray2[2] = 30;
                        arrayValue[2] = 30;
                    }
                    if (Operators.ConditionalCompareObjectEqual(arrayValue[1], 2, false))
                    {
                        // The leap-year rule is: divisible by 4 and not by 100, or divisible by
                        // 400.
                        if (Conversions.ToBoolean(Operators.OrObject(Operators.AndObject(Operators.CompareObjectEqual(Operators.ModObject(arrayValue[0], 4), 0, false), Operators.CompareObjectNotEqual(Operators.ModObject(arrayValue[0], 100), 0, false)), Operators.CompareObjectEqual(Operators.ModObject(arrayValue[0], 400), 0, false))))
                        {
                            // The last day of February in a start date counts as day 30.
                            if (Operators.ConditionalCompareObjectEqual(arrayValue[2], 0x1d, false))
                            {
                                arrayValue[2] = 30;
                            }
                            // An end day that was originally 31 is counted as 30. When the start
                            // is earlier, one month is also taken off, which offsets the month
                            // added by the roll-forward above.
                            if (Operators.ConditionalCompareObjectEqual(objectValue, 0x1f, false))
                            {
                                objArray2[2] = 30;
                                if (DateTime.Compare(time2, time) < 0)
                                {
                                    objArray2[1] = Operators.SubtractObject(objArray2[1], 1);
                                }
                            }
                        }
                        else
                        {
                            if (Operators.ConditionalCompareObjectEqual(arrayValue[2], 0x1c, false))
                            {
                                arrayValue[2] = 30;
                            }
                            if (Operators.ConditionalCompareObjectEqual(objectValue, 0x1f, false))
                            {
                                objArray2[2] = 30;
                                if (DateTime.Compare(time2, time) < 0)
                                {
                                    objArray2[1] = Operators.SubtractObject(objArray2[1], 1);
                                }
                            }
                        }
                    }
                }
                else if ((num >= 2) && Conversions.ToBoolean(args[2]))
                {
                    if (Operators.ConditionalCompareObjectEqual(arrayValue[2], 0x1f, false))
                    {
                        arrayValue[2] = 30;
                    }
                    if (Operators.ConditionalCompareObjectEqual(objArray2[2], 0x1f, false))
                    {
                        objArray2[2] = 30;
                    }
                }
                return Operators.AddObject(Operators.AddObject(Operators.MultiplyObject(Operators.SubtractObject(objArray2[0], arrayValue[0]), 360), Operators.MultiplyObject(Operators.SubtractObject(objArray2[1], arrayValue[1]), 30)), Operators.SubtractObject(objArray2[2], arrayValue[2]));
            }
            catch (Exception objEx)
            {
                ProjectData.SetProjectError(objEx);
                obj2 = 0;
                ProjectData.ClearProjectError();
            }
            return obj2;
        }

        /// <summary>
        /// Returns the date a whole number of months away from the start date, keeping the day
        /// where the target month allows it. Bad input returns 0.
        /// </summary>
        public object EDATE(params object[] args)
        {
            object obj2;
            ProjectData.ClearProjectError();
            try
            {
                object[] arrayValue = new object[3];
                object[] objArray2 = new object[3];
                if (!Information.IsArray(RuntimeHelpers.GetObjectValue(args)))
                {
                    return 0;
                }
                object obj4 = RuntimeHelpers.GetObjectValue(args[0]);
                // The start date must pass IsDate, or getNoDblmarkStr must return 2. That call may
                // rewrite obj4.
                if (!(Information.IsDate(RuntimeHelpers.GetObjectValue(obj4)) || (modGen.getNoDblmarkStr(ref obj4) == 2)))
                {
                    return 0;
                }
                arrayValue[0] = DateAndTime.Year(Conversions.ToDate(obj4));
                arrayValue[1] = DateAndTime.Month(Conversions.ToDate(obj4));
                arrayValue[2] = DateAndTime.Day(Conversions.ToDate(obj4));
                obj4 = RuntimeHelpers.GetObjectValue(args[1]);
                // The month count must be numeric, or getNoDblmarkStr must return 1.
                if (!(Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(obj4)) || (modGen.getNoDblmarkStr(ref obj4) == 1)))
                {
                    return 0;
                }
                // Fix truncates toward zero, so 2.7 becomes 2 and -2.7 becomes -2.
                int num = Conversions.ToInteger(Conversion.Fix(RuntimeHelpers.GetObjectValue(obj4)));
                // obj3 is the month as a count from the start year. Integer division and Mod both
                // truncate toward zero, so negative totals need the correction below.
                object obj3 = Operators.AddObject(arrayValue[1], num);
                int num2 = Conversions.ToInteger(Operators.IntDivideObject(obj3, 12));
                int num3 = Conversions.ToInteger(Operators.ModObject(obj3, 12));
                // For a negative total, one year is borrowed and 12 is added to the remainder. For
                // example, Jan 2021 minus 3 months gives a total of -2, a quotient of 0 and a
                // remainder of -2, so the result is year 2020, month 10.
                if (Operators.ConditionalCompareObjectLess(obj3, 0, false))
                {
                    objArray2[0] = Operators.SubtractObject(Operators.AddObject(arrayValue[0], num2), 1);
                    objArray2[1] = 12 + num3;
                }
                else
                {
                    // For a positive total, Nov 2021 plus 3 months gives 14, so the year becomes
                    // 2022 and the month 2.
                    objArray2[0] = Operators.AddObject(arrayValue[0], num2);
                    objArray2[1] = num3;
                }
                objArray2[2] = RuntimeHelpers.GetObjectValue(arrayValue[2]);
                // A remainder of 0 means December of the previous year. For example, a total of 12
                // first gives year+1 and month 0, which this turns into December of the original
                // year. A total of -12 from Jan 2021 becomes Dec 2019.
                if (Operators.ConditionalCompareObjectEqual(objArray2[1], 0, false))
                {
                    objArray2[0] = Operators.SubtractObject(objArray2[0], 1);
                    objArray2[1] = 12;
                }
                bool flag = false;
                if (Conversions.ToBoolean(Operators.OrObject(Operators.AndObject(Operators.CompareObjectEqual(Operators.ModObject(objArray2[0], 4), 0, false), Operators.CompareObjectNotEqual(Operators.ModObject(objArray2[0], 100), 0, false)), Operators.CompareObjectEqual(Operators.ModObject(objArray2[0], 400), 0, false))))
                {
                    flag = true;
                }
                // 29 February moved into a non-leap February becomes the 28th.
                if (Conversions.ToBoolean(Operators.AndObject(Operators.CompareObjectEqual(arrayValue[1], 2, false), Operators.CompareObjectEqual(arrayValue[2], 0x1d, false))) && Conversions.ToBoolean(Operators.AndObject(!flag, Operators.CompareObjectEqual(objArray2[1], 2, false))))
                {
                    objArray2[2] = 0x1c;
                }
                // These are the 30-day months.
                string text = "4,6,9,11";
                // A start day past 28 is clamped here to the last day of the target month.
                if (Operators.ConditionalCompareObjectGreater(arrayValue[2], 0x1c, false))
                {
                    // Wrapping both sides in commas stops "1" from matching inside "11".
                    if (Operators.ConditionalCompareObjectEqual(arrayValue[2], 0x1f, false) && (Strings.InStr("," + text + ",", "," + Conversions.ToString(objArray2[1]) + ",", CompareMethod.Binary) != 0))
                    {
                        objArray2[2] = 30;
                    }
                    else if (Operators.ConditionalCompareObjectEqual(objArray2[1], 2, false))
                    {
                        if (flag)
                        {
                            objArray2[2] = 0x1d;
                        }
                        else
                        {
                            objArray2[2] = 0x1c;
                        }
                    }
                }
                // The result is built as "y-m-d" text and parsed back to a Date. An out-of-range
                // year or day therefore ends in the catch and returns 0.
                return Conversions.ToDate(Conversions.ToString(objArray2[0]) + "-" + Conversions.ToString(objArray2[1]) + "-" + Conversions.ToString(objArray2[2]));
            }
            catch (Exception objEx)
            {
                ProjectData.SetProjectError(objEx);
                obj2 = 0;
                ProjectData.ClearProjectError();
            }
            return obj2;
        }
    }
}
