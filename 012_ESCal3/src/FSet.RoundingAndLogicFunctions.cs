/*
 * Spreadsheet-style worksheet functions for rounding, remainder, date difference, AND/OR,
 * text-to-number and text-to-time conversion, today's date and loan payment. Each function takes a
 * loose object array, checks the element count with Information.UBound, and strips or tests
 * quoting through modGen.getNoDblmarkStr before it converts any value. Bad input or any exception
 * gives a fallback value instead of an error: "" for most functions, false for And1 and oR1, "0"
 * for TimeValue and 0 for PMT1. The functions share no state; they only call the class's INT, TRIM
 * and GetBoolVal and helpers on modGen.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace ESCal3
{
    public partial class FSet
    {

        /// <summary>
        /// Rounds args[0] to args[1] digits, with halves going away from zero. The magnitude is
        /// rounded and the sign from modGen.Sgn is multiplied back afterwards. Returns "" on any
        /// rejected argument or exception.
        /// </summary>
        public object ROUND1(params object[] args)
        {
            object ROUND1 = default;
            double number;
            object varDec;
            int intSgn;
            try
            {

                if (!Information.IsArray(args))
                {
                    ROUND1 = "";
                    return ROUND1;

                }


                // UBound is the last index, so exactly three elements are required, yet only the
                // first two are read.
                if (Information.UBound(args, 1) != 2)
                {
                    ROUND1 = "";
                    return ROUND1;

                }

                var numberArg = args[0];
                // modGen.getNumber may rewrite numberArg by reference, so the converted value
                // below is the one it left there.
                if (!modGen.getNumber(ref numberArg))
                {
                    ROUND1 = "";
                    return ROUND1;

                }

                number = Conversions.ToDouble(numberArg);
                var decimalsArg = args[1];
                // A decimals argument that is not numeric is still accepted if getNoDblmarkStr
                // returns 1, and then the value it left in decimalsArg is used.
                if (!Versioned.IsNumeric(decimalsArg) && (modGen.getNoDblmarkStr(ref decimalsArg) != 1))
                {
                    ROUND1 = "";
                    return ROUND1;
                }

                // Conversions.ToInteger rounds a fractional digit count to the nearest integer
                // rather than truncating it.
                varDec = Conversions.ToInteger(decimalsArg);
                {
                    intSgn = Conversions.ToInteger(modGen.Sgn(number));
                    number = Math.Abs(number);

                    if (Operators.ConditionalCompareObjectGreaterEqual(varDec, 0, false))
                    {
                        // Half a unit in the last kept digit is added before INT, then the result
                        // is scaled back. For example, 1.25 with 1 digit gives 12.5 + 0.5 = 13,
                        // which is 1.3 if INT drops the fraction; -1.25 gives -1.3.
                        number = Conversions.ToDouble(Operators.AddObject(Operators.MultiplyObject(number, Operators.ExponentObject(10, varDec)), 0.5d));
                        ROUND1 = Operators.DivideObject(Operators.MultiplyObject(intSgn, INT(new object[] { Conversions.ToDecimal(number) })), Operators.ExponentObject(10, varDec));
                    }
                    else
                    {
                        // For a negative digit count, half of 10^-d is added first. For example,
                        // 1250 with d = -2 gives 1250 + 50 = 1300.
                        number = Conversions.ToDouble(INT(new object[] { Conversions.ToDecimal(number + 0.5d * Math.Pow(10, -Conversions.ToInteger(varDec))) }));
                        // Subtracting the remainder modulo 10^-d clears the low digits. For
                        // example, 1284 with d = -2 gives 1284 - 84 = 1200.
                        number = Conversions.ToDouble(Operators.SubtractObject(number, Operators.ModObject(number, Operators.ExponentObject(10, Operators.MultiplyObject(-1, varDec)))));
                        number = Conversions.ToDouble(Operators.MultiplyObject(intSgn, number));
                        ROUND1 = number;
                    }

                }
            }

            catch (Exception ex)
            {

                ROUND1 = "";
            }
            return ROUND1;
        }

        /// <summary>
        /// Rounds the magnitude of args[0] down to args[1] digits and then restores the sign, so
        /// negative numbers move toward zero. Argument checks and the "" fallback match ROUND1.
        /// </summary>
        public object ROUNDDOWN(params object[] args)
        {
            object ROUNDDOWN = default;
            double number;
            double candidate;
            object varDec;
            int intSgn;
            try
            {

                if (!Information.IsArray(args))
                {
                    ROUNDDOWN = "";
                    return ROUNDDOWN;

                }


                if (Information.UBound(args, 1) != 2)
                {
                    ROUNDDOWN = "";
                    return ROUNDDOWN;

                }

                var numberArg = args[0];
                if (!modGen.getNumber(ref numberArg))
                {
                    ROUNDDOWN = "";
                    return ROUNDDOWN;

                }

                number = Conversions.ToDouble(numberArg);
                var decimalsArg = args[1];
                if (!Versioned.IsNumeric(decimalsArg) && (modGen.getNoDblmarkStr(ref decimalsArg) != 1))
                {
                    ROUNDDOWN = "";
                    return ROUNDDOWN;
                }

                varDec = Conversions.ToInteger(decimalsArg);
                {
                    intSgn = Conversions.ToInteger(modGen.Sgn(number));
                    number = Math.Abs(number);

                    if (Operators.ConditionalCompareObjectLess(varDec, 0, false))
                    {
                        // The value is floored before the low digits are cleared. For example,
                        // 1299.7 with d = -2 becomes 1299, then 1299 - 99 = 1200. The candidate
                        // never exceeds the floored number here.
                        number = Math.Floor(number);
                        candidate = Conversions.ToDouble(Operators.SubtractObject(number, Operators.ModObject(number, Operators.ExponentObject(10, Operators.MultiplyObject(-1, varDec)))));
                    }
                    else
                    {
                        // The candidate from modGen.Round may land above the number; the
                        // comparison below catches that case.
                        candidate = Conversions.ToDouble(modGen.Round(Conversions.ToDouble(number), Conversions.ToInteger(varDec)));
                    }

                    // If rounding went upward, one unit of 10^-d is taken off. For example, if
                    // modGen.Round gave 2.8 for 2.78 with 1 digit, the candidate becomes 2.7.
                    if (Operators.ConditionalCompareObjectLess(number, candidate, false))
                    {
                        candidate = Conversions.ToDouble(Operators.SubtractObject(candidate, Operators.ExponentObject(10, Operators.MultiplyObject(-1, varDec))));
                    }

                    number = Conversions.ToDouble(Operators.MultiplyObject(intSgn, candidate));
                    ROUNDDOWN = number;
                }
            }

            catch (Exception ex)
            {

                ROUNDDOWN = "";
            }
            return ROUNDDOWN;
        }

        /// <summary>
        /// Rounds the magnitude of args[0] up to args[1] digits and then restores the sign, so
        /// negative numbers move away from zero. It uses the same argument checks and the same ""
        /// fallback as ROUND1.
        /// </summary>
        public object ROUNDUP(params object[] args)
        {
            object ROUNDUP = default;
            double number;
            double candidate;
            object varDec;
            int intSgn;

            try
            {

                if (!Information.IsArray(args))
                {
                    ROUNDUP = "";
                    return ROUNDUP;

                }


                if (Information.UBound(args, 1) != 2)
                {
                    ROUNDUP = "";
                    return ROUNDUP;

                }

                var numberArg = args[0];
                if (!modGen.getNumber(ref numberArg))
                {
                    ROUNDUP = "";
                    return ROUNDUP;

                }

                number = Conversions.ToDouble(numberArg);
                var decimalsArg = args[1];
                if (!Versioned.IsNumeric(decimalsArg) && (modGen.getNoDblmarkStr(ref decimalsArg) != 1))
                {
                    ROUNDUP = "";
                    return ROUNDUP;
                }

                varDec = Conversions.ToInteger(decimalsArg);
                {
                    intSgn = Conversions.ToInteger(modGen.Sgn(number));
                    number = Math.Abs(number);

                    if (Operators.ConditionalCompareObjectLess(varDec, 0, false))
                    {
                        number = Math.Ceiling(number);
                        // Clearing the low digits of the ceiling rounds down at first. For
                        // example, 1201 with d = -2 gives 1200, and the check below lifts it to
                        // 1300. An exact 1200 stays at 1200.
                        candidate = Conversions.ToDouble(Operators.SubtractObject(number, Operators.ModObject(number, Operators.ExponentObject(10, Operators.MultiplyObject(-1, varDec)))));
                    }
                    else
                    {
                        // System.Math.Round rounds halves to even and throws for more than 15
                        // digits. That exception is caught and gives "".
                        candidate = System.Math.Round(Conversions.ToDouble(number), Conversions.ToInteger(varDec));
                    }

                    // When the candidate fell short of the number, one unit of 10^-d is added. For
                    // example, 2.71 with 1 digit rounds to 2.7 and becomes 2.8.
                    if (Operators.ConditionalCompareObjectGreater(number, candidate, false))
                    {
                        candidate = Conversions.ToDouble(Operators.AddObject(candidate, Operators.ExponentObject(10, Operators.MultiplyObject(-1, varDec))));
                    }

                    number = Conversions.ToDouble(Operators.MultiplyObject(intSgn, candidate));
                    ROUNDUP = number;
                }
            }

            catch (Exception ex)
            {

                ROUNDUP = "";
            }
            return ROUNDUP;
        }

        /// <summary>
        /// Returns the remainder of args[0] divided by args[1] as a string, built as dividend -
        /// divisor * INT(dividend / divisor). It returns "" for a zero divisor, a rejected argument
        /// or an exception.
        /// </summary>
        public object MOD1(params object[] args)
        {
            object MOD1 = default;
            string dividend, divisor, remainder;
            try
            {

                if (!Information.IsArray(args))
                {
                    MOD1 = "";
                    return MOD1;

                }

                if (Information.UBound(args, 1) != 2)
                {
                    MOD1 = "";
                    return MOD1;
                }

                dividend = Conversions.ToString(args[0]);
                // Text that is not numeric is replaced by its getNoDblmarkStr result and accepted
                // only when that call returns 1.
                if (!Versioned.IsNumeric(dividend))
                {
                    object unquoted = dividend;
                    int quoteKind = modGen.getNoDblmarkStr(ref unquoted);
                    dividend = Conversions.ToString(unquoted);
                    if (quoteKind != 1)
                    {
                        MOD1 = "";
                        return MOD1;
                    }
                }

                divisor = Conversions.ToString(args[1]);
                if (!Versioned.IsNumeric(divisor))
                {
                    object unquoted = divisor;
                    int quoteKind = modGen.getNoDblmarkStr(ref unquoted);
                    divisor = Conversions.ToString(unquoted);
                    if (quoteKind != 1)
                    {
                        MOD1 = "";
                        return MOD1;
                    }
                }

                // A zero divisor is rejected here, before the division inside INT can run.
                if (Conversions.ToDouble(divisor) == 0)
                {
                    MOD1 = "";
                    return MOD1;
                }

                // The late-bound Operators convert the string operands to numbers. For example, 7
                // and 3 give 7 - 3 * INT(2.33…), which is 1 if INT yields 2. The sign of a
                // negative result therefore depends on how INT treats negative quotients.
                remainder = Conversions.ToString(Operators.SubtractObject(dividend, Operators.MultiplyObject(divisor, INT(new object[] { Conversions.ToDouble(dividend) / Conversions.ToDouble(divisor) }))));
                // A remainder whose text starts with "." gets a leading "0".
                if (Operators.CompareString(remainder, "", false) != 0)
                {
                    if (Operators.CompareString(Strings.Left(remainder, 1), ".", false) == 0)
                    {
                        remainder = "0" + remainder;
                    }
                }

                MOD1 = remainder;
            }

            catch (Exception ex)
            {

                MOD1 = "";
            }
            return MOD1;
        }

        /// <summary>
        /// Measures from args[0] to args[1] in the unit named by args[2]. "Y" is handled separately
        /// as completed years; any other interval goes to DateAndTime.DateDiff.
        /// </summary>
        public object DateDIF(params object[] args)
        {
            object DateDIF = default;
            string startDate, endDate, interval;
            try
            {

                if (!Information.IsArray(args))
                {
                    DateDIF = "";
                    return DateDIF;

                }

                // At least four elements are required, although only the first three are read.
                if (Information.UBound(args, 1) < 3)
                {
                    DateDIF = "";
                    return DateDIF;
                }

                startDate = Conversions.ToString(args[0]);
                // A value that is not a date is accepted only when getNoDblmarkStr returns 2. The
                // text it leaves behind is used, and is converted later by ToDate or DateDiff.
                if (!Information.IsDate(startDate))
                {
                    object unquoted = startDate;
                    int quoteKind = modGen.getNoDblmarkStr(ref unquoted);
                    startDate = Conversions.ToString(unquoted);
                    if (quoteKind != 2)
                    {
                        DateDIF = "";
                        return DateDIF;
                    }
                }

                endDate = Conversions.ToString(args[1]);
                if (!Information.IsDate(endDate))
                {
                    object unquoted = endDate;
                    int quoteKind = modGen.getNoDblmarkStr(ref unquoted);
                    endDate = Conversions.ToString(unquoted);
                    if (quoteKind != 2)
                    {
                        DateDIF = "";
                        return DateDIF;
                    }
                }

                interval = Conversions.ToString(args[2]);
                // In DateAndTime.DateDiff, "y" counts days. Intercepting "Y" in either case here
                // gives whole years instead.
                if (Operators.CompareString(Strings.UCase(interval), "Y", false) == 0)
                {
                    DateDIF = (int)dhAge(Conversions.ToDate(startDate), Conversions.ToDate(endDate));
                }

                else
                {
                    // DateDiff throws on an unknown interval or unparsable dates, and the catch
                    // turns that into "".
                    DateDIF = DateAndTime.DateDiff(interval, startDate, endDate);
                }
            }

            catch (Exception ex)
            {

                DateDIF = "";
            }
            return DateDIF;
        }

        /// <summary>
        /// Counts completed years from dtmBD to dtmDate, in the way an age is counted.
        /// </summary>
        private int dhAge(DateTime dtmBD, DateTime dtmDate)
        {
            // DateDiff("yyyy") counts year boundaries crossed, so one is taken off when dtmDate
            // falls before the anniversary in its own year. For example, measuring to the day
            // before the tenth anniversary gives 10 - 1 = 9. DateSerial rolls a February 29
            // anniversary in a non-leap year over to March 1.
            int Age = (int)(DateAndTime.DateDiff("yyyy", dtmBD, dtmDate) - (System.DateTime.Compare(dtmDate, DateAndTime.DateSerial(DateAndTime.Year(dtmDate), DateAndTime.Month(dtmBD), DateAndTime.Day(dtmBD))) < 0 ? 1 : 0));
            return Age;
        }

        /// <summary>
        /// Same age calculation as the overload above, measured up to DateTime.Today.
        /// </summary>
        private int dhAge(DateTime dtmBD)
        {
            int dhAge = default;
            DateTime dtmDate = DateTime.Today;
            dhAge = (int)(DateAndTime.DateDiff("yyyy", dtmBD, dtmDate) - (System.DateTime.Compare(dtmDate, DateAndTime.DateSerial(DateAndTime.Year(dtmDate), DateAndTime.Month(dtmBD), DateAndTime.Day(dtmBD))) < 0 ? 1 : 0));
            return dhAge;
        }

        /// <summary>
        /// Logical AND over every element except the last. An element that GetBoolVal turns into
        /// something whose Not is true makes the result false and stops the loop. With one element
        /// or none, the result is true; an exception gives false.
        /// </summary>
        public object And1(params object[] args)
        {
            object And1 = default;
            object varTemp;
            object varRtn;
            int B;
            int intEnd;
            try
            {

                intEnd = Information.UBound(args, 1);
                varRtn = true;
                {
                    var forLoopEnd = (int)(intEnd - 1);
                    // The loop ends at UBound - 1, so the final element is never tested.
                    for (B = 0; B <= forLoopEnd; B++)
                    {
                        varTemp = args[B];
                        // The return value of getNoDblmarkStr is ignored; only the text it leaves
                        // in varTemp is used.
                        modGen.getNoDblmarkStr(ref varTemp);
                        varTemp = GetBoolVal(varTemp);
                        if (Conversions.ToBoolean(Operators.NotObject((varTemp))))
                        {
                            varRtn = false;
                            break;
                        }
                    }
                }

                And1 = varRtn;
            }

            catch (Exception ex)
            {

                And1 = false;
            }
            return And1;
        }

        /// <summary>
        /// Logical OR over every element except the last. The first element that GetBoolVal turns
        /// into a value equal to true makes the result true. With one element or none, the result
        /// is false; an exception gives false.
        /// </summary>
        public object oR1(params object[] args)
        {
            object oR1 = default;
            object varTemp;
            object varRtn;
            int B;
            int intEnd;
            try
            {

                intEnd = Information.UBound(args, 1);
                varRtn = false;
                {
                    var forLoopEnd = (int)(intEnd - 1);
                    for (B = 0; B <= forLoopEnd; B++)
                    {
                        varTemp = args[B];
                        modGen.getNoDblmarkStr(ref varTemp);
                        varTemp = GetBoolVal(varTemp);
                        // Only an element whose converted value compares equal to true ends the
                        // loop; all others are passed over.
                        if (Operators.ConditionalCompareObjectEqual(varTemp, true, false))
                        {
                            varRtn = true;
                            break;
                        }
                    }
                }

                oR1 = varRtn;
            }

            catch (Exception ex)
            {

                oR1 = false;
            }
            return oR1;
        }

        /// <summary>
        /// Turns args[0] into a number: numeric text as it stands, a date through
        /// modGen.f_DateToNum, or text that becomes numeric once "$", \xFFE5 and commas are
        /// removed. Empty or unconvertible input gives "".
        /// </summary>
        public object Value(params object[] args)
        {
            object Value = default;
            object varTemp;
            try
            {

                // An array with fewer than two elements is treated as empty input, so a single
                // element yields "".
                if (!Information.IsArray(args))
                    varTemp = args;
                else if (Information.UBound(args, 1) > 0)
                    varTemp = args[0];
                else
                    varTemp = "";
                modGen.getNoDblmarkStr(ref varTemp);

                if (Operators.ConditionalCompareObjectEqual(varTemp, "", false))
                {
                    Value = "";
                    return Value;

                }


                // Numeric input is returned as given, without conversion, so a string stays a
                // string.
                if (Versioned.IsNumeric(varTemp))
                {
                    Value = varTemp;
                    return Value;

                }

                if (Information.IsDate(varTemp))
                {
                    Value = modGen.f_DateToNum(Conversions.ToString(varTemp));
                    return Value;

                }

                // The strip happens only after the numeric and date tests fail. For example,
                // "$1,234" becomes "1234", which is returned as text.
                varTemp = varTemp.ToString().Replace("$", "");
                varTemp = varTemp.ToString().Replace("\xFFE5", "");
                varTemp = varTemp.ToString().Replace(",", "");
                if (Versioned.IsNumeric(varTemp))
                {
                    Value = varTemp;
                    return Value;
                }

                else
                Value = "";
            }

            catch (Exception ex)
            {

                Value = "";
            }
            return Value;
        }

        /// <summary>
        /// Turns a date or time text into a number through modGen.f_DateToNum, using only the time
        /// part. Empty input gives "", non-date input or an exception gives "0".
        /// </summary>
        public object TimeValue(params object[] args)
        {
            object TimeValue = default;
            object varTemp;
            try
            {

                if (!Information.IsArray(args))
                    varTemp = args;
                else if (Information.UBound(args, 1) > 0)
                    varTemp = args[0];
                else
                    varTemp = "";
                modGen.getNoDblmarkStr(ref varTemp);

                if (Operators.ConditionalCompareObjectEqual(varTemp, "", false))
                {
                    TimeValue = "";
                    return TimeValue;

                }

                if (Information.IsDate(varTemp))
                {
                    // A date with no colon has no time part, so midnight "00:00:00" is converted
                    // instead.
                    if (Strings.InStr(Conversions.ToString(varTemp), ":") <= 0)
                        varTemp = "00:00:00";
                    else
                    {
                        varTemp = TRIM(new object[] { varTemp });
                        // InStr is 1-based and returns 0 when the character is missing.
                        int spacePos = Strings.InStr(Conversions.ToString(varTemp), " "), colonPos = Strings.InStr(Conversions.ToString(varTemp), ":");
                        // A space before the first colon marks a leading date, which is cut off.
                        // For example, a date, a space and "13:30" leaves "13:30". With no space,
                        // spacePos is 0 and Mid from 1 keeps the whole text.
                        if (spacePos < colonPos)
                            varTemp = Strings.Mid(Conversions.ToString(varTemp), spacePos + 1);
                    }

                    TimeValue = modGen.f_DateToNum(Conversions.ToString(varTemp));
                    return TimeValue;
                }

                else
                TimeValue = "0";
            }

            catch (Exception ex)
            {

                TimeValue = "0";
            }
            return TimeValue;
        }

        /// <summary>
        /// Returns today's date as text wrapped in "#" marks and ignores args.
        /// </summary>
        public object TODAY(params object[] args)
        {
            object TODAY = default;
            try
            {
                TODAY = "#" + Strings.Format(DateTime.Today, "MM/dd/yyyy") + "#";
            }

            catch (Exception ex)
            {
                // If formatting fails, the default ToString of today is returned wrapped in double
                // quotes instead.
                TODAY = "\"" + Conversions.ToString(DateTime.Today) + "\"";
            }

            return TODAY;
        }

        /// <summary>
        /// Loan payment from rate, periods, present value, optional future value and optional
        /// due-type, passed to Financial.Pmt. Too few elements or any exception gives 0.
        /// </summary>
        public object PMT1(params object[] args)
        {
            object PMT1 = default;
            double dblRATE, dblNPER, dblPV;
            object varFV, varDue;
            int intArr;
            try
            {
                if (!Information.IsArray(args))
                {
                    PMT1 = 0;
                    return PMT1;

                }

                intArr = Information.UBound(args, 1);
                // Three elements are the minimum. A fourth (future value) and fifth (due-type) are
                // read only when present and otherwise default to 0.
                if (intArr < 2)
                {
                    PMT1 = 0;
                    return PMT1;

                }

                // varFV is reused as scratch space for rate, periods and present value before it
                // holds the future value. A non-numeric entry whose getNoDblmarkStr result is not
                // 1 becomes 0.
                varFV = args[0];
                if (!Versioned.IsNumeric(varFV))
                {
                    if (modGen.getNoDblmarkStr(ref varFV) != 1)
                        varFV = 0;
                }

                dblRATE = Conversions.ToDouble(varFV);
                varFV = args[1];
                if (!Versioned.IsNumeric(varFV))
                {
                    if (modGen.getNoDblmarkStr(ref varFV) != 1)
                        varFV = 0;
                }

                dblNPER = Conversions.ToDouble(varFV);
                varFV = args[2];
                if (!Versioned.IsNumeric(varFV))
                {
                    if (modGen.getNoDblmarkStr(ref varFV) != 1)
                        varFV = 0;
                }

                dblPV = Conversions.ToDouble(varFV);
                if (intArr < 3)
                    varFV = 0;
                else
                {
                    varFV = args[3];
                    if (!Versioned.IsNumeric(varFV))
                    {
                        if (modGen.getNoDblmarkStr(ref varFV) != 1)
                            varFV = 0;
                    }
                }

                if (intArr < 4)
                    varDue = 0;
                else
                {
                    varDue = args[4];
                    if (!Versioned.IsNumeric(varDue))
                    {
                        if (modGen.getNoDblmarkStr(ref varDue) != 1)
                            varDue = 0;
                    }
                }

                // Financial.Pmt returns a negative payment for a positive present value. For
                // example, rate 0, 10 periods and 1000 give -100. Zero periods make it throw, and
                // the catch returns 0.
                PMT1 = Financial.Pmt(dblRATE, dblNPER, dblPV, Conversions.ToDouble(varFV), (DueDate)Conversions.ToInteger(varDue));
            }
            catch (Exception ex)
            {

                PMT1 = 0;
            }
            return PMT1;
        }
    }
}
