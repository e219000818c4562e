/*
 * Spreadsheet-style worksheet functions on FSet that take their arguments as a loose object array:
 * binary to hexadecimal and octal, complex-number text, decimal to binary, formatting a value with
 * a format text, and week-of-year numbering. Each method reads args by position and uses n, the
 * array's upper bound, to decide which optional arguments are present. Most checks accept a value
 * that is numeric (or a date) or for which modGen.getNoDblmarkStr, called by ref, returns a set
 * code. BIN2HEX and BIN2OCT pass the binary text to BIN2DEC and format the number it returns.
 * Every method catches exceptions and returns a fallback: 0, or the value so far in TEXT.
 */
#pragma warning disable IDE1006 // 命名样式

namespace ESCal3
{
    using Microsoft.VisualBasic;
    using Microsoft.VisualBasic.CompilerServices;
    using System;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;

    public partial class FSet
    {
        /// <summary>
        /// Converts binary text of up to ten digits to hexadecimal, with an optional places
        /// argument in args[1] that left-pads the result with zeros.
        /// </summary>
        public object BIN2HEX(params object[] args)
        {
            object result;
            // BIN2DEC takes params, so the digits go into slot 0 of a two-slot array and slot 1
            // stays null.
            string[] strBin = new string[2];
            ProjectData.ClearProjectError();
            try
            {
                // The && short-circuits, so getNoDblmarkStr runs only for a non-numeric argument.
                // Because it gets args[0] by ref, it can replace the value that later lines read.
                if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(args[0])) && modGen.getNoDblmarkStr(ref args[0]) != 1)
                {
                    result = 0;
                    return result;
                }
                // n is the highest index, one less than the length of args. The places argument is
                // looked at only when n is at least 2.
                int n = Information.UBound((Array)args, 1);
                // More than ten characters gives 0 before any conversion is tried.
                if (Operators.ConditionalCompareObjectGreater(LEN(args[0]), 10, false))
                {
                    result = 0;
                    return result;
                }
                strBin[0] = Conversions.ToString(args[0]);
                // Conversion.Hex gives the uppercase hexadecimal text of the number BIN2DEC
                // returns.
                result = Conversion.Hex(RuntimeHelpers.GetObjectValue(BIN2DEC(strBin)));
                // A ten-digit input that starts with 1 is handled as negative. The text becomes
                // FFFFFF followed by the rightmost four characters of the Hex output.
                if (Operators.ConditionalCompareObjectEqual(LEN(args[0]), 10, false) && Conversions.ToDouble(Strings.Left(Conversions.ToString(args[0]), 1)) == 1.0)
                {
                    result = Operators.ConcatenateObject((object)"FFFFFF", RIGHT(new object[]
                    {
                    result,
                    4
                    }));
                }
                if (n < 2)
                {
                    return result;
                }
                if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(args[1])) && modGen.getNoDblmarkStr(ref args[1]) != 1)
                {
                    result = 0;
                    return result;
                }
                // A negative places value gives 0 even when the conversion itself succeeded.
                if (Operators.ConditionalCompareObjectLess(args[1], 0, false))
                {
                    result = 0;
                    return result;
                }
                // Both Not operators cancel, so this returns early for the negative ten-digit
                // case. Its text is left as it is, and places is not checked against its length.
                if (!Conversions.ToBoolean(Operators.NotObject(Operators.AndObject(Operators.CompareObjectEqual(LEN(args[0]), 10, false), Conversions.ToDouble(Strings.Left(Conversions.ToString(args[0]), 1)) == 1.0))))
                {
                    return result;
                }
                // Places is truncated with Fix before comparing. A places value shorter than the
                // text gives 0, and an equal value returns the text unchanged.
                if (Operators.ConditionalCompareObjectLess(Conversion.Fix(RuntimeHelpers.GetObjectValue(args[1])), LEN(Conversions.ToString(result)), false))
                {
                    result = 0;
                    return result;
                }
                if (!Operators.ConditionalCompareObjectGreater(Conversion.Fix(RuntimeHelpers.GetObjectValue(args[1])), LEN(Conversions.ToString(result)), false))
                {
                    return result;
                }
                // For example, if the text is 1F and places is 4.5, Fix gives 4, so two zeros are
                // prepended and the result is 001F.
                int zeroCount = Conversions.ToInteger(Operators.SubtractObject(Conversion.Fix(RuntimeHelpers.GetObjectValue(args[1])), LEN(Conversions.ToString(result))));
                for (int i = 1; i <= zeroCount; i++)
                {
                    result = "0" + Conversions.ToString(result);
                }
                return result;
            }
            catch (Exception exception1)
            {
                // Index errors, such as an empty args array, and conversion failures all end here
                // and give 0.
                ProjectData.SetProjectError(exception1);
                result = 0;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Same flow as BIN2HEX, but the number is written in octal with Conversion.Oct.
        /// </summary>
        public object BIN2OCT(params object[] args)
        {
            object result;
            string[] strBin = new string[2];
            ProjectData.ClearProjectError();
            try
            {
                if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(args[0])) && modGen.getNoDblmarkStr(ref args[0]) != 1)
                {
                    result = 0;
                    return result;
                }
                int n = Information.UBound((Array)args, 1);
                if (Operators.ConditionalCompareObjectGreater(LEN(args[0]), 10, false))
                {
                    result = 0;
                    return result;
                }
                strBin[0] = Conversions.ToString(args[0]);
                result = Conversion.Oct(RuntimeHelpers.GetObjectValue(BIN2DEC(strBin)));
                // The ten-digit negative form is 77777 followed by the rightmost five octal
                // characters.
                if (Operators.ConditionalCompareObjectEqual(LEN(args[0]), 10, false) && Conversions.ToDouble(Strings.Left(Conversions.ToString(args[0]), 1)) == 1.0)
                {
                    result = Operators.ConcatenateObject((object)"77777", RIGHT(new object[]
                    {
                    result,
                    5
                    }));
                }
                if (n < 2)
                {
                    return result;
                }
                if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(args[1])) && modGen.getNoDblmarkStr(ref args[1]) != 1)
                {
                    result = 0;
                    return result;
                }
                if (Operators.ConditionalCompareObjectLess(args[1], 0, false))
                {
                    result = 0;
                    return result;
                }
                // As in BIN2HEX, a negative input returns here and places is not applied.
                if (!Conversions.ToBoolean(Operators.NotObject(Operators.AndObject(Operators.CompareObjectEqual(LEN(args[0]), 10, false), Conversions.ToDouble(Strings.Left(Conversions.ToString(args[0]), 1)) == 1.0))))
                {
                    return result;
                }
                if (Operators.ConditionalCompareObjectLess(Conversion.Fix(RuntimeHelpers.GetObjectValue(args[1])), LEN(Conversions.ToString(result)), false))
                {
                    result = 0;
                    return result;
                }
                if (!Operators.ConditionalCompareObjectGreater(Conversion.Fix(RuntimeHelpers.GetObjectValue(args[1])), LEN(Conversions.ToString(result)), false))
                {
                    return result;
                }
                // For example, octal text 17 with places 5 gets three leading zeros and becomes
                // 00017.
                int zeroCount = Conversions.ToInteger(Operators.SubtractObject(Conversion.Fix(RuntimeHelpers.GetObjectValue(args[1])), LEN(Conversions.ToString(result))));
                for (int i = 1; i <= zeroCount; i++)
                {
                    result = "0" + Conversions.ToString(result);
                }
                return result;
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                result = 0;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Builds complex-number text from a real part in args[0] and an imaginary part in args[1].
        /// An optional suffix in args[2] can be i or j.
        /// </summary>
        public object COMPLEX(params object[] args)
        {
            object result;
            ProjectData.ClearProjectError();
            try
            {
                // A null args array fails the IsArray test and gives 0.
                if (!Information.IsArray((object)args))
                {
                    result = 0;
                    return result;
                }
                int n = Information.UBound((Array)args, 1);
                if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(args[0])) && modGen.getNoDblmarkStr(ref args[0]) != 1)
                {
                    result = 0;
                    return result;
                }
                object realPart = RuntimeHelpers.GetObjectValue(args[0]);
                if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(args[1])) && modGen.getNoDblmarkStr(ref args[1]) != 1)
                {
                    result = 0;
                    return result;
                }
                object imaginaryPart = RuntimeHelpers.GetObjectValue(args[1]);
                string suffix;
                if (Conversions.ToBoolean(Operators.OrObject(n == 2, Operators.AndObject(n > 2, Operators.CompareObjectEqual(args[2], "i", false)))))
                {
                    suffix = "i";
                }
                else
                {
                    if (!Conversions.ToBoolean(Operators.AndObject(n > 2, Operators.CompareObjectEqual(args[2], "j", false))))
                    {
                        result = 0;
                        return result;
                    }
                    suffix = "j";
                }
                // The comparisons work on object values, so numeric strings such as "0" are
                // compared as numbers.
                if (Operators.ConditionalCompareObjectEqual(realPart, 0, false))
                {
                    if (Operators.ConditionalCompareObjectEqual(imaginaryPart, 0, false))
                    {
                        // A zero complex number returns the integer 0, not text.
                        result = 0;
                    }
                    else if (Operators.ConditionalCompareObjectEqual(imaginaryPart, 1, false))
                    {
                        // A unit imaginary part is written as the bare suffix, so 0 and 1 give i.
                        // Minus one is not shortened, so 0 and -1 give -1i.
                        result = suffix;
                    }
                    else
                    {
                        result = Conversions.ToString(imaginaryPart) + suffix;
                    }
                }
                else if (Operators.ConditionalCompareObjectEqual(realPart, 1, false))
                {
                    if (Operators.ConditionalCompareObjectEqual(imaginaryPart, 0, false))
                    {
                        // The real-part-1 branch writes a literal 1. A real part given as 1.0
                        // therefore prints as 1, and with imaginary 0 the integer 1 is returned.
                        result = 1;
                    }
                    else if (Operators.ConditionalCompareObjectEqual(imaginaryPart, 1, false))
                    {
                        result = "1+" + suffix;
                    }
                    else
                    {
                        // A negative imaginary part brings its own minus sign. Real 1 with
                        // imaginary -2 gives 1-2i, and with 3 it gives 1+3i.
                        result = (Operators.ConditionalCompareObjectLess(imaginaryPart, 0, false) ? "1" : "1+") + Conversions.ToString(imaginaryPart) + suffix;
                    }
                }
                else if (Operators.ConditionalCompareObjectEqual(imaginaryPart, 0, false))
                {
                    // A purely real value returns the real part's text, with no suffix.
                    result = Conversions.ToString(realPart);
                }
                else if (Operators.ConditionalCompareObjectEqual(imaginaryPart, 1, false))
                {
                    result = Conversions.ToString(realPart) + "+" + suffix;
                }
                else
                {
                    // For example, real 3 with imaginary -4 gives 3-4i, and real 2.5 with
                    // imaginary 4 gives 2.5+4i.
                    result = Conversions.ToString(realPart) + (Operators.ConditionalCompareObjectLess(imaginaryPart, 0, false) ? "" : "+") + Conversions.ToString(imaginaryPart) + suffix;
                }
                return result;
            }
            catch (Exception exception1)
            {
                // Any failure, including a missing args[1], gives 0.
                ProjectData.SetProjectError(exception1);
                result = 0;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Converts a whole number from -512 to 511 to binary text. Negative numbers come out as
        /// ten-digit two's complement. An optional places argument pads non-negative results.
        /// </summary>
        public object DEC2BIN(params object[] args)
        {
            object result = default;
            // Ten slots hold one digit each. The range check keeps the magnitude within nine bits,
            // so the loops below never pass index 9.
            string[] strBin = new string[10];
            ProjectData.ClearProjectError();
            try
            {
                if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(args[0])) && modGen.getNoDblmarkStr(ref args[0]) != 1)
                {
                    result = 0;
                }
                else
                {
                    int n = Information.UBound((Array)args, 1);
                    // Conversion.Val parses the argument, and Fix truncates toward zero before the
                    // range test, so 5.7 is converted as 5.
                    if (Conversion.Fix(Conversion.Val(RuntimeHelpers.GetObjectValue(args[0]))) < -512.0 | Conversion.Fix(Conversion.Val(RuntimeHelpers.GetObjectValue(args[0]))) > 511.0)
                    {
                        result = 0;
                    }
                    else
                    {
                        object remaining = Conversion.Val(RuntimeHelpers.GetObjectValue(args[0]));
                        // Non-negative branch: digits are taken least significant first by
                        // repeated mod 2 and integer division.
                        if (Operators.ConditionalCompareObjectGreaterEqual(Conversion.Fix(RuntimeHelpers.GetObjectValue(remaining)), 0, false))
                        {
                            int digitCount = 0;
                            // A do-while is used so that zero still stores one digit and yields
                            // "0". For 6, the stored digits are 0, 1, 1.
                            do
                            {
                                strBin[digitCount] = Conversions.ToString(Operators.ModObject(Conversion.Fix(RuntimeHelpers.GetObjectValue(remaining)), 2));
                                remaining = Operators.IntDivideObject(Conversion.Fix(RuntimeHelpers.GetObjectValue(remaining)), 2);
                                digitCount++;
                            }
                            while (Operators.ConditionalCompareObjectNotEqual(remaining, 0, false));
                            int digitTotal = digitCount;
                            // Each digit is put in front of the text built so far, which reverses
                            // the stored order. The null starting result concatenates as empty
                            // text, so 6 becomes 110.
                            for (int i = 1; i <= digitTotal; i++)
                            {
                                result = Operators.ConcatenateObject((object)strBin[i - 1], result);
                            }
                        }
                        else if (Operators.ConditionalCompareObjectLess(Conversion.Fix(RuntimeHelpers.GetObjectValue(remaining)), 0, false))
                        {
                            int digitCount = 0;
                            // Math.Abs is reached through late binding because remaining is typed as
                            // object.
                            object magnitude = NewLateBinding.LateGet(null, typeof(Math), "Abs", new object[] { remaining }, null, null, null);
                            // Two's complement of -x is found by writing x - 1 in binary and
                            // flipping the bits. For -5, the magnitude 5 becomes 4, whose digits
                            // are 0, 0, 1.
                            remaining = RuntimeHelpers.GetObjectValue(Conversion.Fix(Operators.SubtractObject(magnitude, 1)));
                            do
                            {
                                strBin[digitCount] = Conversions.ToString(Operators.ModObject(remaining, 2));
                                remaining = Operators.IntDivideObject(remaining, 2);
                                digitCount++;
                            }
                            while (Operators.ConditionalCompareObjectNotEqual(remaining, 0, false));
                            int digitTotal = digitCount;
                            for (int i = 1; i <= digitTotal; i++)
                            {
                                // Each digit is inverted as it is placed, so for -5 the digits 0,
                                // 0, 1 become 011.
                                if (Operators.CompareString(strBin[i - 1], "0", false) == 0)
                                {
                                    strBin[i - 1] = "1";
                                }
                                else if (Operators.CompareString(strBin[i - 1], "1", false) == 0)
                                {
                                    strBin[i - 1] = "0";
                                }
                                result = Operators.ConcatenateObject((object)strBin[i - 1], result);
                            }
                            // Ones are prepended up to nine digits, then one more 1 is added as
                            // the sign bit. For -5 this gives 1111111011. For -512, nine flipped
                            // ones become 000000000, and the result is 1000000000.
                            if (Operators.ConditionalCompareObjectLessEqual(LEN(result), 9, false))
                            {
                                int fillCount = Conversions.ToInteger(Operators.SubtractObject(9, LEN(result)));
                                for (int i = 1; i <= fillCount; i++)
                                {
                                    result = Operators.ConcatenateObject((object)"1", result);
                                }
                                result = Operators.ConcatenateObject((object)"1", result);
                            }
                        }
                        // With a second argument, an invalid or negative places value gives 0 for
                        // any input. Only non-negative inputs are then padded or rejected by
                        // length.
                        if (n > 1)
                        {
                            if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(args[1])) && modGen.getNoDblmarkStr(ref args[1]) != 1)
                            {
                                result = 0;
                            }
                            else if (Conversion.Val(RuntimeHelpers.GetObjectValue(args[1])) < 0.0)
                            {
                                result = 0;
                            }
                            else if (Conversion.Fix(Conversion.Val(RuntimeHelpers.GetObjectValue(args[0]))) >= 0.0)
                            {
                                // Places is compared with its fractional part kept, so places 2.5
                                // against 110 gives 0.
                                if (Operators.ConditionalCompareObjectLess(Conversion.Val(RuntimeHelpers.GetObjectValue(args[1])), LEN(result), false))
                                {
                                    result = 0;
                                }
                                else if (Operators.ConditionalCompareObjectGreater(Conversion.Val(RuntimeHelpers.GetObjectValue(args[1])), LEN(result), false))
                                {
                                    // The difference is rounded by Conversions.ToInteger, halves
                                    // going to even. Places 4.5 against 110 gives 1.5, rounded to
                                    // 2, so the result is 00110.
                                    int padCount = Conversions.ToInteger(Operators.SubtractObject(Conversion.Val(RuntimeHelpers.GetObjectValue(args[1])), LEN(result)));
                                    for (int i = 1; i <= padCount; i++)
                                    {
                                        result = Operators.ConcatenateObject((object)"0", result);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception1)
            {
                // Any failure, including a non-numeric input that getNoDblmarkStr rejects by
                // throwing, gives 0.
                ProjectData.SetProjectError(exception1);
                result = 0;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Formats args[0] with the format text in args[1]. It tries, in order, a date-serial
        /// conversion, numeric formatting (including the [dbnum2] form through FmtDbnum), date
        /// formatting, and finally plain formatting.
        /// </summary>
        public object TEXT(params object[] args)
        {
            object result;
            object value = null;
            try
            {
                if (!Information.IsArray((object)args))
                {
                    result = "";
                    return result;
                }
                int n = Information.UBound((Array)args, 1);
                // Fewer than two array elements gives empty text, so a value with no format text
                // is never formatted.
                if (n < 1)
                {
                    result = "";
                    return result;
                }
                // Both arguments are turned to strings and passed by ref to getNoDblmarkStr. Its
                // return code is ignored, and only the text left in unquotedArg is used.
                object unquotedArg = Conversions.ToString(args[0]);
                modGen.getNoDblmarkStr(ref unquotedArg);
                value = Conversions.ToString(unquotedArg);
                if (n < 1)
                {
                    result = RuntimeHelpers.GetObjectValue(value);
                    return result;
                }
                unquotedArg = Conversions.ToString(args[1]);
                modGen.getNoDblmarkStr(ref unquotedArg);
                string formatText = Conversions.ToString(unquotedArg);
                // Any of these letters makes the value a candidate date serial. A numeric value is
                // then replaced by its date text, so it leaves the numeric branch below and goes
                // to date formatting.
                if (!Regex.IsMatch(formatText, "\\[dbnum2\\]", RegexOptions.IgnoreCase))
                {
                    if (Regex.IsMatch(formatText, "yy", RegexOptions.IgnoreCase) | Regex.IsMatch(formatText, "m", RegexOptions.IgnoreCase) | Regex.IsMatch(formatText, "d", RegexOptions.IgnoreCase) | Regex.IsMatch(formatText, "h", RegexOptions.IgnoreCase) | Regex.IsMatch(formatText, "s", RegexOptions.IgnoreCase) | Regex.IsMatch(formatText, "aaaa", RegexOptions.IgnoreCase))
                    {
                        try
                        {
                            // When the value is not a valid serial number, the exception is
                            // swallowed. value keeps its original text and falls through to the
                            // later branches.
                            value = DateTime.FromOADate(Conversions.ToDouble(value)).ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        catch (Exception exception1)
                        {
                            ProjectData.SetProjectError(exception1);
                            ProjectData.ClearProjectError();
                        }
                    }
                }
                if (Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(value)))
                {
                    // The numeric branch formats as a double. [dbnum2] formats go to FmtDbnum
                    // instead of Strings.Format.
                    if (Regex.IsMatch(formatText, "\\[dbnum2\\]", RegexOptions.IgnoreCase))
                    {
                        result = FmtDbnum(Conversions.ToDouble(value), formatText);
                    }
                    else
                    {
                        result = Strings.Format(Conversions.ToDouble(value), formatText);
                    }
                    return result;
                }
                // Date branch: spreadsheet-style codes are rewritten as .NET date pattern letters
                // before formatting.
                if (Information.IsDate(RuntimeHelpers.GetObjectValue(value)))
                {
                    // y, d and s are made lowercase, AAAA or aaaa becomes dddd, the full weekday
                    // name, and hh becomes HH, 24-hour hours.
                    formatText = formatText.Replace("Y", "y");
                    formatText = formatText.Replace("D", "d");
                    formatText = formatText.Replace("S", "s");
                    formatText = formatText.Replace("AAAA", "dddd");
                    formatText = formatText.Replace("aaaa", "dddd");
                    formatText = formatText.Replace("hh", "HH");
                    // m is ambiguous between month and minute. The text is split on colons, and
                    // each colon-delimited segment is judged by its length.
                    string[] formatSegments = formatText.Split(':');
                    checked
                    {
                        int lastSegment = formatSegments.Length - 1;
                        for (int i = 0; i <= lastSegment; i++)
                        {
                            // A segment of at most two characters that holds m is read as minutes
                            // and made lowercase. A longer one is read as month and made
                            // uppercase. For example, yyyy-mm-dd HH:mm:ss splits into yyyy-mm-dd
                            // HH, mm and ss, and becomes yyyy-MM-dd HH:mm:ss.
                            if ((formatSegments[i].Contains("m") == true) | (formatSegments[i].Contains("M") == true))
                            {
                                if (formatSegments[i].Length <= 2)
                                {
                                    formatSegments[i] = formatSegments[i].Replace("M", "m");
                                }
                                else
                                {
                                    formatSegments[i] = formatSegments[i].Replace("m", "M");
                                }
                            }
                        }
                        // The segments are rejoined with a colon in front of each, and
                        // Substring(1) drops the leading one.
                        formatText = "";
                        lastSegment = formatSegments.Length - 1;
                        for (int i = 0; i <= lastSegment; i++)
                        {
                            formatText = formatText + ":" + formatSegments[i];
                        }
                        formatText = formatText.Substring(1);
                        result = Strings.Format(Conversions.ToDate(value), formatText);
                        return result;
                    }
                }
                // A value that is neither numeric nor a date is passed to Strings.Format as text.
                result = Strings.Format(RuntimeHelpers.GetObjectValue(value), formatText);
            }
            catch (Exception exception3)
            {
                // On failure, the method returns value as it stood: the unquoted text, its
                // date-text conversion, or null if the failure came before value was set.
                ProjectData.SetProjectError(exception3);
                result = value;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Returns the week of the year for a date, with an optional return type in args[1] that
        /// sets the first day of the week. Return type 21 counts weeks with the Jan 1 adjustment
        /// below.
        /// </summary>
        public object WEEKNUM(params object[] args)
        {
            int WeekNum = default;
            ProjectData.ClearProjectError();
            object result;
            checked
            {
                try {
                    if (!Information.IsArray((object)args))
                    {
                        result = 0;
                        return result;
                    }
                    int n = Information.UBound((Array)args, 1);
                    object dateValue = RuntimeHelpers.GetObjectValue(args[0]);
                    // A non-date value is kept only when getNoDblmarkStr returns 2. It gets
                    // dateValue by ref, so the call can replace it before the conversion.
                    if (!Information.IsDate(RuntimeHelpers.GetObjectValue(dateValue)) && modGen.getNoDblmarkStr(ref dateValue) != 2)
                    {
                        result = 0;
                        return result;
                    }
                    dateValue = Conversions.ToDate(dateValue);
                    // weekSystem is 2 only for return type 21. It enables the Thursday-rule adjustment
                    // further down.
                    long weekSystem = 1L;
                    int weekStartOffset = 0;
                    if (n > 1)
                    {
                        // A return type that cannot be converted to an integer throws, and the
                        // catch returns 0.
                        int returnType = Conversions.ToInteger(args[1]);
                        // weekStartOffset is the week-start offset. Types 2 and 11 give 1, types 12 to 16
                        // give 2 to 6, and types 1 and 17 give 0. Any type not listed leaves weekStartOffset
                        // at 0.
                        if ((returnType == 2) | (returnType == 11))
                        {
                            weekStartOffset = 1;
                        }
                        else if ((returnType > 11) & (returnType < 18))
                        {
                            switch (returnType)
                            {
                                case 12:
                                    weekStartOffset = 2;
                                    break;
                                case 13:
                                    weekStartOffset = 3;
                                    break;
                                case 14:
                                    weekStartOffset = 4;
                                    break;
                                case 15:
                                    weekStartOffset = 5;
                                    break;
                                case 16:
                                    weekStartOffset = 6;
                                    break;
                                case 17:
                                    weekStartOffset = 0;
                                    break;
                                default:
                                    weekStartOffset = 0;
                                    break;
                            }
                        }
                        else if (returnType == 21)
                        {
                            weekStartOffset = 1;
                            weekSystem = 2L;
                        }
                    }
                    else
                    {
                        weekStartOffset = 0;
                    }

                    // In the count below, the leading-days term is (WEEKDAY(Jan 1) - 1 + 7 -
                    // weekStartOffset) mod 7. The added 7 keeps the dividend non-negative. For
                    // example, a weekday value of 1 with offset 6 gives (0 + 7 - 6) mod 7 = 1.
                    WeekNum = 0;
                    // dayCount is the 1-based day of the year plus the number of leading days that Jan
                    // 1's week has before it, taken mod 7. ToShortDateString removes the time of
                    // day, so DateDiff counts whole days. Dividing dayCount by 7 and rounding up gives
                    // the week. For example, day 10 with an offset of 3 gives ceil(13 / 7) = 2.
                    int dayCount = Conversions.ToInteger(Operators.AddObject((Microsoft.VisualBasic.DateAndTime.DateDiff(DateInterval.Day, Microsoft.VisualBasic.DateAndTime.DateSerial(DateAndTime.Year(Conversions.ToDate(dateValue)), 1, 1), Conversions.ToDate(NewLateBinding.LateGet(dateValue, null, "ToShortDateString", new object[0], null, null, null)), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1) + 1L), Operators.ModObject(Operators.SubtractObject(Operators.AddObject(Operators.SubtractObject(WEEKDAY(Microsoft.VisualBasic.DateAndTime.DateSerial(DateAndTime.Year(Conversions.ToDate(dateValue)), 1, 1)), 1), 7), weekStartOffset), 7)));
                    if (weekSystem == 2)
                    {
                        // DayOfWeek numbers Sunday as 0 and Thursday as 4. The test is therefore
                        // true when Jan 1 is a Friday, Saturday or Sunday, and that partial week
                        // is not counted as week 1, so seven days are removed.
                        if ((int)Microsoft.VisualBasic.DateAndTime.DateSerial(DateAndTime.Year(Conversions.ToDate(dateValue)), 1, 1).DayOfWeek > 4 | (int)Microsoft.VisualBasic.DateAndTime.DateSerial(DateAndTime.Year(Conversions.ToDate(dateValue)), 1, 1).DayOfWeek == 0)
                        {
                            dayCount -= 7;
                        }
                        // A count of zero or less means the date belongs to the last week of the previous
                        // year. The count is recomputed from the previous Jan 1, with the same
                        // rule applied to that year.
                        if (dayCount <= 0)
                        {
                            // The count starts from the previous Jan 1. It is larger by the number
                            // of days in that year, so a date in the carried-over week gets a week
                            // number late in the previous year.
                            dayCount = Conversions.ToInteger(Operators.AddObject(Microsoft.VisualBasic.DateAndTime.DateDiff(DateInterval.Day, Microsoft.VisualBasic.DateAndTime.DateSerial(DateAndTime.Year(Conversions.ToDate(dateValue)) - 1, 1, 1), Conversions.ToDate(NewLateBinding.LateGet(dateValue, null, "ToShortDateString", new object[0], null, null, null)), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1) + 1L, Operators.ModObject(Operators.SubtractObject(Operators.AddObject(Operators.SubtractObject(WEEKDAY(Microsoft.VisualBasic.DateAndTime.DateSerial(DateAndTime.Year(Conversions.ToDate(dateValue)) - 1, 1, 1)), 1), 7), weekStartOffset), 7)));
                            // The same Friday, Saturday or Sunday test is applied to the previous
                            // year's Jan 1.
                            if ((int)Microsoft.VisualBasic.DateAndTime.DateSerial(DateAndTime.Year(Conversions.ToDate(dateValue)) - 1, 1, 1).DayOfWeek > 4 | (int)Microsoft.VisualBasic.DateAndTime.DateSerial(DateAndTime.Year(Conversions.ToDate(dateValue)) - 1, 1, 1).DayOfWeek == 0)
                            {
                                dayCount -= 7;
                            }
                        }
                    }
                    // The count is divided by 7 and rounded up. A count of 14 gives week 2, and 15
                    // gives week 3.
                    WeekNum = (int)Math.Ceiling((double)dayCount / 7.0);
                    result = WeekNum;
                }
                catch (Exception ex)
                {
                    // Any failure, such as an invalid date or an overflow in the checked
                    // conversions, gives 0.
                    ProjectData.SetProjectError(ex);
                    result = 0;
                    ProjectData.ClearProjectError();
                }
                return result;
            }
        }
    }
}
