/*
 * Implements spreadsheet-style worksheet functions as methods of FSet. Each takes a params object
 * array and returns either a value or an error text such as "#VALUE!", "#REF!", "#NUM!" or "#N/A"
 * instead of throwing. Each method wraps its work in try/catch, records and clears any exception
 * through ProjectData, and returns a fallback value (0, "", null or an error text) that differs
 * from method to method. AVERAGEIF evaluates non-equality criteria by building an expression
 * string and passing it to a fresh Calculator, and strips quotes with modGen.getNoDblmarkStr.
 * VLOOKUP turns a brace-delimited array string into a dictionary keyed by the lowercased first
 * column and uses the private Compare helper for approximate matches. CHOOSE, MID1 and QUOTIENT
 * parse numbers through late-bound double.TryParse calls with copy-back arrays.
 */
using Microsoft.VisualBasic.CompilerServices;
using System;

using System.Collections.Generic;

using System.Linq;

using System.Text;




using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

using System.Web;
using System.Runtime.CompilerServices;
namespace ESCal3
{
    #pragma warning disable
    public partial class FSet
    {
        /// <summary>
        /// Averages the values whose paired range entry meets a criterion. The arguments hold
        /// iCount range entries, then the criterion at args[iCount], then the values to average
        /// starting at args[iCount+1]. The result is the sum of matched numeric values divided by
        /// their count. It returns 0 for bad argument counts or when nothing matches, and null if
        /// an exception escapes the per-item handling.
        /// </summary>
        public object AVERAGEIF(params object[] args)
        {
            object AVERAGEIF = default;
            int fromstr= default, cnt= default;
            object j;
            int iLoop, iCount;
            double dTmp;
            string cmp;
            string op = "";
            string o = "";
            string fStr = "";
            bool standAlone;

            Calculator cc = new Calculator();


            try
            {
                if (Information.IsArray(args) == false)
                {
                    AVERAGEIF = 0;
                    return AVERAGEIF;
                }

                // UBound is args.Length - 1, so the method continues only when the length is even
                // and at least 4. For example, 4 arguments give iLoop 3, and 5 arguments give
                // iLoop 4, which is rejected as even.
                iLoop = Information.UBound(args, 1);
                if (iLoop < 3)
                {
                    AVERAGEIF = 0;
                    return AVERAGEIF;
                }
                if (iLoop % 2 != 1)
                {
                    AVERAGEIF = 0;
                    return AVERAGEIF;
                }
                dTmp = 0;
                // Worked layout: 6 arguments give iLoop 5 and iCount 2, so args[0..1] are range
                // entries, args[2] is the criterion and args[3..4] are the values to average.
                iCount = iLoop / 2;
                cmp = Conversions.ToString(args[iCount]);

                standAlone = false;
                // A criterion with no '>', '<' or '=' anywhere is matched by plain string equality
                // instead of being evaluated as an expression.
                if (((Strings.InStr(cmp, ">", CompareMethod.Binary) > 0) | (Strings.InStr(cmp, "<", CompareMethod.Binary) > 0) | (Strings.InStr(cmp, "=", CompareMethod.Binary) > 0)) == false)
                {
                    standAlone = true;
                }
                else
                {
                    // A leading '=' is removed and the rest is treated as a literal to match
                    // exactly. For example, "=abc" matches range entries equal to "abc".
                    if (Operators.CompareString(Strings.Left(cmp, 1), "=", false) == 0)
                    {
                        cmp = Conversions.ToString(Strings.Mid(cmp, 2));
                        standAlone = true;
                    }
                }

                // create formula
                if (standAlone == false)
                {
                    // Doubled quote pairs in the criterion collapse to single quotes before the
                    // operator is split off.
                    if (Strings.InStr(cmp, "\"\"", CompareMethod.Binary) > 0)
                    {
                        cmp = Conversions.ToString(Strings.Replace(cmp, "\"\"", "\"", 1, -1, CompareMethod.Binary));
                    }
                    // Criteria longer than two characters take a two-character operator only when
                    // it is "<>", ">=" or "<=", and otherwise a one-character operator. For
                    // example, ">=10" gives op ">=" and fStr "10", while ">5x" gives op ">" and
                    // fStr "5x". A criterion of length one or less leaves op and fStr empty.
                    if (Conversions.ToBoolean(Operators.ConditionalCompareObjectGreater(LEN(new[] { cmp }), 2, false)))
                    {
                        op = Conversions.ToString(Strings.Left(cmp, 2));
                        if ((Operators.CompareString(op, "<>", false) == 0) | (Operators.CompareString(op, ">=", false) == 0) | (Operators.CompareString(op, "<=", false) == 0))
                        {
                            fStr = Conversions.ToString(Strings.Mid(cmp, 3));
                        }
                        else
                        {
                            op = Conversions.ToString(Strings.Left(cmp, 1));
                            fStr = Conversions.ToString(Strings.Mid(cmp, 2));
                        }
                    }
                    else
                    {
                        if (Conversions.ToBoolean(Operators.ConditionalCompareObjectEqual(LEN(new[] { cmp }), 2, false)))
                        {
                            op = Conversions.ToString(Strings.Left(cmp, 1));
                            fStr = Conversions.ToString(Strings.Mid(cmp, 2));
                        }
                    }
                    // A non-numeric, non-empty operand that is not already quoted is wrapped in
                    // quotes when the Calculator's first token covers the whole operand. For
                    // example, ">abc" can become ">\"abc\"", so Calculate compares strings rather
                    // than reading abc as a name. fromstr is only a scratch position for getToken
                    // here.
                    if (Conversions.ToBoolean(Operators.AndObject(Operators.AndObject(Operators.NotObject(Versioned.IsNumeric(fStr)), Operators.CompareString(fStr, "", false) != 0), Operators.CompareString(Strings.Left(fStr, 1), "\"", false) != 0)) && Operators.CompareString(fStr, cc.getToken(fStr, 1, ref fromstr), false) == 0)
                    {
                        fStr = "\"" + fStr + "\"";
                        cmp = op + fStr;
                    }
                }
                int loopTo = iCount - 1;
                // fromstr is reset here because from this point on it counts matched values, and
                // it becomes the divisor of the average.
                fromstr = 0;
                for (cnt = 0; cnt <= loopTo; cnt++)
                {
                    string fs = "";
                    o = Conversions.ToString(0);

                    // Avoid unintentional cast error
                    // When comparing numeric to string
                    fs = Conversions.ToString(args[cnt]);

                    o = Conversions.ToString(args[iCount + cnt + 1]);
                    try
                    {
                        // Values that read TRUE or FALSE (case-insensitive, trimmed) are skipped
                        // before matching, so booleans never count toward the sum or the divisor.
                        if (Conversions.ToBoolean(Operators.NotObject(Versioned.IsNumeric(o))))
                        {
                            if (Conversions.ToBoolean(Operators.ConditionalCompareObjectEqual(TRIM(new[] { Strings.UCase(o) }), "TRUE", false)) || Conversions.ToBoolean(Operators.ConditionalCompareObjectEqual(TRIM(new[] { Strings.UCase(o) }), "FALSE", false)))
                            {
                                continue;
                            }
                        }
                        if (standAlone == true)
                        {
                            // The stand-alone match is an exact, case-sensitive string comparison
                            // between the range entry and the criterion.
                            if (Operators.CompareString(fs, cmp, false) == 0)
                            {
                                if (Conversions.ToBoolean(Operators.NotObject(Versioned.IsNumeric(o))))
                                {
                                    j = o;
                                    // For a non-numeric value, getNoDblmarkStr rewrites j in
                                    // place, and the item is dropped unless it returns 1. The
                                    // result is then added only if it now reads as numeric.
                                    int ret = modGen.getNoDblmarkStr(ref j);
                                    o = Conversions.ToString(j);
                                    if (ret != 1)
                                    {
                                        // Not string
                                        continue;
                                    }
                                }
                                if (Versioned.IsNumeric(o))
                                {
                                    dTmp = dTmp + Conversions.ToDouble(o);
                                    fromstr = fromstr + 1;
                                }
                            }
                        }
                        else
                        {
                            // Non-numeric range entries are quoted so the built expression
                            // compares text. For example, entry abc with criterion ">\"b\""
                            // becomes "\"abc\">\"b\"", and entry 5 with ">=3" becomes "5>=3".
                            if (Conversions.ToBoolean(Operators.AndObject(Operators.NotObject(Versioned.IsNumeric(fs)), Operators.CompareString(fs, "", false) != 0)))
                            {
                                fs = "\"" + fs + "\"";
                            }
                            // The expression is evaluated by the Calculator, and the entry matches
                            // only when the result text uppercases to "TRUE".
                            if (Operators.CompareString(Strings.UCase(Conversions.ToString(cc.Calculate(fs + cmp, 4, false))), "TRUE", false) == 0)
                            {
                                if (Conversions.ToBoolean(Operators.NotObject(Versioned.IsNumeric(o))))
                                {
                                    j = o;
                                    int ret = modGen.getNoDblmarkStr(ref j);
                                    o = Conversions.ToString(j);
                                    if (ret != 1)
                                    {
                                        // Not string
                                        continue;
                                    }
                                }
                                if (Versioned.IsNumeric(o))
                                {
                                    dTmp = dTmp + Conversions.ToDouble(o);
                                    fromstr = fromstr + 1;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure on one item is swallowed, so that pair simply does not
                        // contribute to the sum or the count.
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                }

                if (Versioned.IsNumeric(dTmp) == false)
                {
                    dTmp = 0;
                }

                // Worked result: matched values 4 and 8 give dTmp 12 and fromstr 2, so the method
                // returns 6.
                if (fromstr > 0)
                {
                    AVERAGEIF = dTmp / fromstr;
                    return AVERAGEIF;
                }

                AVERAGEIF = 0;
                return AVERAGEIF;
            }
            catch (Exception exc)
            {
                // An exception outside the per-item handling makes the method return null rather
                // than 0.
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                AVERAGEIF = null;
                ProjectData.ClearProjectError();
            }

            return AVERAGEIF;
        }


        // if error then
        // It returns arg(1) instead
        public object IFERROR(params object[] args)
        {
            object IFERROR;
            // Information.IsArray is false when args is null, which yields 0.
            if (Information.IsArray(args) == false)
            {
                IFERROR = 0;
            }
            else
            {

                // The fallback args[1] is read only when ISERROR reports the first argument as an
                // error. Otherwise the first argument is returned unchanged.
                if (Conversions.ToBoolean(ISERROR(new[] { args[0] })))
                {
                    IFERROR = args[1];
                }
                else
                {
                    IFERROR = args[0];
                }
            }
            return IFERROR;
        }


        // returns concatened string
        public object PHONETIC(params object[] args)
        {
            // Clears the Visual Basic Err object so an earlier error state does not carry into
            // this call.
            Information.Err().Clear();

            object PHONETIC;
            try
            {
                // With an empty array, UBound returns -1, the loop body never runs, and the result
                // is "".
                int argc= Information.UBound(args, 1);
                int iLoop;
                string o = "";
                string Norm;
                int loopTo = argc - 1;
                for (iLoop = 0; iLoop <= loopTo; iLoop++)
                {
                    Norm = Conversions.ToString(args[iLoop]);
                    // Only entries that are non-blank after trimming and non-numeric are
                    // considered, so numbers are never concatenated.
                    if (Conversions.ToBoolean(Operators.AndObject(Operators.NotObject(Operators.ConditionalCompareObjectEqual(TRIM(new[] { Norm }), "", false)), Operators.NotObject(Versioned.IsNumeric(Norm)))))
                    {
                        object v = Norm;
                        // getNoDblmarkStr rewrites the entry in place. The text is appended only
                        // when it returns something other than 1 and the rewritten text is still
                        // non-blank.
                        int ret = modGen.getNoDblmarkStr(ref v);
                        Norm = Conversions.ToString(v);
                        if ((ret != 1) && (Conversions.ToBoolean(Operators.ConditionalCompareObjectNotEqual(TRIM(new[] { Norm }), "", false))))
                        {
                            // ok string
                            o =o+Norm;
                        }
                    }
                }

                PHONETIC = o;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PHONETIC = "";
                ProjectData.ClearProjectError();
            }

            return PHONETIC;
        }


        /// <summary>
        /// Ignores its arguments and always returns Math.PI.
        /// </summary>
        public double PI(params object[] args) => Math.PI;



        /// <summary>
        /// Returns the longest prefix of args[0] whose byte width fits within args[1], counting
        /// characters above code 255 as two bytes and the rest as one. It returns the whole string
        /// when everything fits, and an empty string on a conversion failure.
        /// </summary>
        public string LEFTB(params object[] args)
        {
            string LEFTB;
            try
            {
                string s = Conversions.ToString(args[0]);
                int n = Conversions.ToInteger(args[1]);
                int cnt = 0;

                int loopTo = s.Length - 1;
                for (int i = 0; i <= loopTo; i++)
                {
                    if ((int)s[i] > 255 || (int)s[i] < 0)
                    {
                        cnt = cnt + 2;
                    }
                    else
                    {
                        cnt = cnt + 1;
                    }

                    // The cut happens at the first character that pushes the count past n, and
                    // that character is excluded. For example, "a" followed by a wide character
                    // with n 2 counts 1 then 3, so the result is "a". An n of 0 or less returns
                    // "".
                    if (cnt > n)
                    {
                        LEFTB = s.Substring(0, i);
                        return LEFTB;
                    }
                }
                LEFTB = s;
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                LEFTB = string.Empty;
                ProjectData.ClearProjectError();
            }

            return LEFTB;
        }


        /// <summary>
        /// Mirrors LEFTB from the end of the string. It returns the longest suffix of args[0] whose
        /// byte width, with characters above 255 counted as two, is at most args[1].
        /// </summary>
        public string RIGHTB(params object[] args)
        {
            string RIGHTB;
            try
            {
                string s = Conversions.ToString(args[0]);
                int n = Conversions.ToInteger(args[1]);
                int cnt = 0;

                int loopTo = s.Length - 1;
                for (int i = loopTo; i >= 0; i = i + -1)
                {
                    if ((int)s[i] > 255 || (int)s[i] < 0)
                    {
                        cnt = cnt + 2;
                    }
                    else
                    {
                        cnt = cnt + 1;
                    }

                    if (cnt > n)
                    {
                        // Worked example: "xyz" with n 2 counts z 1, y 2, x 3, and stops at i 0,
                        // so Substring(1) gives "yz".
                        RIGHTB = s.Substring(i + 1);
                        return RIGHTB;
                    }
                }
                RIGHTB = s;
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                RIGHTB = string.Empty;
                ProjectData.ClearProjectError();
            }

            return RIGHTB;
        }



        /// <summary>
        /// Returns the argument chosen by the number in args[0], or "#VALUE!" when that number is
        /// missing or out of range. An overflow while rounding lands in the catch and returns "".
        /// </summary>
        public object CHOOSE(params object[] args)
        {
            object CHOOSE;
            double maxcnt=0;
            try
            {
                int iFrom= 0;

                System.Type objectType = typeof(double);
                string objectName = "TryParse";
                object[] parseArgs = new object[] { args[0], maxcnt };
                bool[] copyBack = new bool[] { true, true };
                // Calls double.TryParse late-bound so args[0] of any runtime type is passed to the
                // binder. The copyBack flags tell which by-reference slots were written back into
                // parseArgs, and the parsed double is read from slot 1.
                object parsed = NewLateBinding.LateGet(null, objectType, objectName, parseArgs, null, null, copyBack);
                if (copyBack[0])
                {
                    args[0] = RuntimeHelpers.GetObjectValue(parseArgs[0]);
                }
                if (copyBack[1])
                {
                    maxcnt = (double)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(parseArgs[1]), typeof(double));
                }
                if (Conversions.ToBoolean(parsed))
                {
                    // Math.Round uses banker's rounding, so 2.5 selects argument 2 and 3.5 selects
                    // argument 4. An unparsable index leaves iFrom at 0.
                    iFrom = checked((int)Math.Round(maxcnt));
                }

                // Accepted indexes run from 1 to args.Length - 2. For example, with 4 arguments
                // only 1 and 2 return a value, and 0 or 3 give "#VALUE!".
                if (iFrom < 1 || iFrom > args.Length - 2)
                {
                    CHOOSE = "#VALUE!";
                }
                else
                {
                    CHOOSE = args[iFrom];
                }
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                CHOOSE = string.Empty;
                ProjectData.ClearProjectError();
            }

            return CHOOSE;
        }


        /// <summary>
        /// Returns y characters of args[0] starting at the 1-based position n. It needs at least
        /// three arguments, and a start or length that cannot be parsed is taken as 0.
        /// </summary>
        public object MID1(params object[] args)
        {
            double Start=0, cnt= 0;
            object MID1;
            try
            {
                if (args.Length < 3)
                {
                    MID1 = "";
                    return MID1;
                }

                string s = Conversions.ToString(args[0]);

                int n = 0;
                System.Type objectType = typeof(double);
                string objectName = "TryParse";
                object[] startArgs = new object[] { args[1], Start };
                object[] startResults = startArgs;
                bool[] startCopyBack = new bool[] { true, true };
                bool[] startCopied = startCopyBack;
                // Same late-bound TryParse pattern as in CHOOSE. startResults and startCopied
                // alias the same arrays passed to the binder, so they observe its write-backs.
                object startParsed = NewLateBinding.LateGet(null, objectType, objectName, startArgs, null, null, startCopyBack);
                if (startCopied[0])
                {
                    args[1] = RuntimeHelpers.GetObjectValue(startResults[0]);
                }
                if (startCopied[1])
                {
                    Start = (double)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(startResults[1]), typeof(double));
                }
                if (Conversions.ToBoolean(startParsed))
                {
                    n = checked((int)Math.Round(Start));
                }

                int y = 0;
                System.Type objectType2 = typeof(double);
                string objectName2 = "TryParse";
                object[] countArgs = new object[] { args[2], cnt };
                object[] countResults = countArgs;
                bool[] countCopyBack = new bool[] { true, true };
                bool[] countCopied = countCopyBack;
                object countParsed = NewLateBinding.LateGet(null, objectType2, objectName2, countArgs, null, null, countCopyBack);
                if (countCopied[0])
                {
                    args[2] = RuntimeHelpers.GetObjectValue(countResults[0]);
                }
                if (countCopied[1])
                {
                    cnt = (double)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(countResults[1]), typeof(double));
                }
                if (Conversions.ToBoolean(countParsed))
                {
                    y = checked((int)Math.Round(cnt));
                }

                // A start below 1 is an error. A start past the end returns an empty string rather
                // than an error.
                if (n < 1)
                {
                    MID1 = "#VALUE!";
                    return MID1;
                }
                if (n > s.Length)
                {
                    MID1 = "";
                    return MID1;
                }

                // The length is clamped to what remains. For example, "hello" with n 2 and y 10
                // takes min(10, 4) and returns "ello". A negative y makes Substring throw, and the
                // catch returns "".
                MID1 = s.Substring(n - 1, Math.Min(y, s.Length - n + 1));
                return MID1;
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                string s = string.Empty;
                MID1 = s;
                ProjectData.ClearProjectError();
            }

            return MID1;
        }

        /// <summary>
        /// Returns the absolute value of args[0] as a double. Missing or non-numeric input returns
        /// 0.
        /// </summary>
        public object ABS(params object[] args)
        {
            object ABS;
            try
            {
                if (args.Length == 0)
                {
                    ABS = 0;
                    return ABS;
                }

                object objectValue = RuntimeHelpers.GetObjectValue(args[0]);
                if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(objectValue)))
                {
                    ABS = 0;
                    return ABS;
                }
                ABS = Math.Abs(Conversions.ToDouble(objectValue));
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                ABS = 0;
                ProjectData.ClearProjectError();
            }

            return ABS;
        }


        /// <summary>
        /// Integer part of args[0] divided by args[1]. Fewer than three arguments or an unparsable
        /// operand return "", and a zero divisor returns "#VALUE!".
        /// </summary>
        public object QUOTIENT(params object[] args)
        {
            double Start=0,cnt= 0;
            object s;
            try
            {
                if (args.Length < 3)
                {
                    s = "";
                    return s;
                }

                System.Type objectType = typeof(double);
                string objectName = "TryParse";
                double tmp;
                object[] numeratorArgs = new object[] { args[0], Start };
                object[] numeratorResults = numeratorArgs;
                bool[] numeratorCopyBack = new bool[] { true, true };
                bool[] numeratorCopied = numeratorCopyBack;
                object numeratorParsed = NewLateBinding.LateGet(null, objectType, objectName, numeratorArgs, null, null, numeratorCopyBack);
                if (numeratorCopied[0])
                {
                    args[0] = RuntimeHelpers.GetObjectValue(numeratorResults[0]);
                }
                if (numeratorCopied[1])
                {
                    Start = (double)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(numeratorResults[1]), typeof(double));
                }
                if (Conversions.ToBoolean(Operators.NotObject(numeratorParsed)))
                {
                    s = "";
                    return s;
                }

                System.Type objectType2 = typeof(double);
                string objectName2 = "TryParse";
                object[] denominatorArgs = new object[] { args[1], cnt };
                object[] denominatorResults = denominatorArgs;
                bool[] denominatorCopyBack = new bool[] { true, true };
                bool[] denominatorCopied = denominatorCopyBack;
                object denominatorParsed = NewLateBinding.LateGet(null, objectType2, objectName2, denominatorArgs, null, null, denominatorCopyBack);
                if (denominatorCopied[0])
                {
                    args[1] = RuntimeHelpers.GetObjectValue(denominatorResults[0]);
                }
                if (denominatorCopied[1])
                {
                    cnt = (double)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(denominatorResults[1]), typeof(double));
                }
                if (Conversions.ToBoolean(Operators.NotObject(denominatorParsed)))
                {
                    s = "";
                    return s;
                }

                // Only an exact zero divisor is rejected. Any non-zero divisor, however small, is
                // divided normally.
                if (cnt == 0)
                {
                    s = "#VALUE!";
                    return s;
                }

                tmp = Start / cnt;
                // Truncates toward zero: -7 / 2 = -3.5 gives Ceiling -3, and 7 / 2 = 3.5 gives
                // Floor 3. IIf evaluates both branches and returns the chosen double boxed.
                s = Interaction.IIf(tmp < 0, Math.Ceiling(tmp), Math.Floor(tmp));
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                s = "";
                ProjectData.ClearProjectError();
            }

            return s;
        }

        /// <summary>
        /// Orders two strings numerically when both read as numbers, so "10" sorts after "9".
        /// Otherwise it uses the culture-sensitive String.Compare. It returns negative, zero or
        /// positive in the usual way.
        /// </summary>
        private int Compare(string v1, string v2)
        {

            if (Versioned.IsNumeric(v1) && Versioned.IsNumeric(v2))
            {
                return decimal.Compare(decimal.Parse(v1), decimal.Parse(v2));
            }
            return String.Compare(v1, v2);
        }

        /// <summary>
        /// Looks up args[0] in a brace-delimited table string and returns the cell in the requested
        /// column. It returns "#N/A" when nothing matches or the lookup value is "#N/A" itself,
        /// "#VALUE!" or "#REF!" for a bad column, and "" when no table is found or an exception
        /// occurs.
        /// </summary>
        public object VLOOKUP(params object[] args)
        {
            object VLOOKUP;
            try
            {
                string s = "";
                string Norm = "";
                int num = 1;
                bool isApproximateMatch = true;
                s = Conversions.ToString(args[0]);

                int max;
                Dictionary<string, string[]> dict;

                // The first non-null argument after args[0] whose text starts with '{' is taken as
                // the table. The next argument is the column number, and the one after that, when
                // present and non-null, selects approximate matching. The defaults are column 1
                // and approximate mode.
                for (int i = 1, loopTo = args.Length - 1; i <= loopTo; i++)
                {
                    if (Operators.ConditionalCompareObjectNotEqual(args[i], null, false))
                    {
                        if (args[i].ToString().StartsWith("{"))
                        {
                            // Array set as column area
                            Norm = Conversions.ToString(args[i]);
                            System.Type objectType = typeof(int);
                            string objectName = "Parse";
                            int j = i + 1;
                            object[] columnArgs = new object[] { args[j] };
                            object[] columnResults = columnArgs;
                            bool[] columnCopyBack = new bool[] { true };
                            bool[] columnCopied = columnCopyBack;
                            // int.Parse is invoked late-bound on the argument after the table. A
                            // missing or non-integer column throws, which the outer catch turns
                            // into "".
                            object columnParsed = NewLateBinding.LateGet(null, objectType, objectName, columnArgs, null, null, columnCopyBack);
                            if (columnCopied[0])
                            {
                                args[j] = RuntimeHelpers.GetObjectValue(columnResults[0]);
                            }

                            num = Conversions.ToInteger(columnParsed);
                            if (args.Length > i + 2 && args[i + 2] != null)
                            {
                                isApproximateMatch = GetBoolVal(RuntimeHelpers.GetObjectValue(args[i + 2]));

                            }
                            break;
                        }
                    }
                }

                if (Operators.CompareString(s, "#N/A", false) == 0)
                {
                    VLOOKUP = "#N/A";
                    return VLOOKUP;
                }

                if (string.IsNullOrEmpty(Norm))
                {
                    // No range found
                    VLOOKUP = "";
                    return VLOOKUP;
                }
                if (true)
                {
                    max = 1;

                    dict = new Dictionary<string, string[]>();

                    // All leading '{' and trailing '}' are trimmed, and rows are split on "},{".
                    // For example, "{{1,a},{5,b}}" yields rows "1,a" and "5,b", and each row is
                    // then split on commas.
                    var querystrings = Norm.Trim(new[] { '{', '}' }).Split(new[] { "},{" }, StringSplitOptions.RemoveEmptyEntries);

                    for (int i = 0, loopTo = querystrings.Length - 1; i <= loopTo; i++)
                    {
                        string[] r = querystrings[i].Split(",");
                        r[0] = r[0].ToLower();
                        if (!string.IsNullOrEmpty(r[0]))
                        {
                            // Keys are lowercased first cells, and rows with an empty first cell
                            // are ignored. For duplicate keys, exact mode keeps the first row and
                            // approximate mode replaces it with the last. Replacement keeps the
                            // key's original position in the dictionary.
                            if (!dict.ContainsKey(r[0]))
                            {
                                dict.Add(r[0], r);
                            }
                            else if (isApproximateMatch)
                            {
                                dict[r[0]] = r;
                            }

                            // max records the widest row, and it is the upper bound checked
                            // against the column number below.
                            max = Math.Max(max, r.Length);

                        }
                    }


                    // Column checks: below 1 gives "#VALUE!", and above the widest row gives
                    // "#REF!". A row narrower than the column still throws on indexing, which
                    // yields "".
                    if (num < 1)
                    {
                        // #VALUE!
                        VLOOKUP = "#VALUE!";
                        return VLOOKUP;
                    }

                    if (num > max)
                    {
                        // #REF!
                        VLOOKUP = "#REF!";
                        return VLOOKUP;
                    }

                    s = s.ToLower();
                    if (!isApproximateMatch)
                    {

                        // Exact mode is a case-insensitive dictionary hit, because both the key
                        // and the lookup value were lowercased.
                        if (dict.ContainsKey(s))
                        {
                            VLOOKUP = dict[s][num - 1];
                        }
                        else
                        {
                            VLOOKUP = "#N/A";
                        }
                    }
                    else
                    {

                        // Walks the keys from last to first and returns the first key that is less
                        // than or equal to the lookup value under Compare. For ascending rows 1,
                        // 5, 9 and lookup "6", key 9 fails and key 5 matches, so the 5 row is
                        // used. A value below every key returns "#N/A".
                        foreach (var key in dict.Keys.Reverse())
                        {

                            if (Compare(s, key) >= 0)
                            {
                                VLOOKUP = dict[key][num - 1];
                                return VLOOKUP;
                            }
                        }
                        VLOOKUP = "#N/A";
                    }
                    return VLOOKUP;
                }
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                VLOOKUP = "";
                ProjectData.ClearProjectError();
            }

            return VLOOKUP;
        }


        /// <summary>
        /// Reports whether args[0] reads as numeric to Versioned.IsNumeric, so numeric strings such
        /// as "12" give true.
        /// </summary>
        public object ISNUMBER(params object[] args)
        {
            object ISNUMBER;
            try
            {
                if (args.Length == 0)
                {
                    // An empty argument list returns the integer 0, not false.
                    ISNUMBER = 0;
                    return ISNUMBER;
                }

                if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(RuntimeHelpers.GetObjectValue(args[0]))))
                {
                    ISNUMBER = false;
                    return ISNUMBER;
                }
                ISNUMBER = true;
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                ISNUMBER = false;
                ProjectData.ClearProjectError();
            }

            return ISNUMBER;
        }

        /// <summary>
        /// Arc cosine in radians of args[0]. Missing or non-numeric input returns 0, and values
        /// outside -1 to 1 give NaN from Math.Acos rather than an error.
        /// </summary>
        public object ACOS(params object[] args)
        {
            object ACOS;
            try
            {
                if (args.Length == 0)
                {
                    ACOS = 0;
                    return ACOS;
                }

                object objectValue = RuntimeHelpers.GetObjectValue(args[0]);
                if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(objectValue)))
                {
                    ACOS = 0;
                    return ACOS;
                }
                ACOS = Math.Acos(Conversions.ToDouble(objectValue));
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                ACOS = 0;
                ProjectData.ClearProjectError();
            }

            return ACOS;
        }

        /// <summary>
        /// Raises args[0] to the power args[1]. An empty list or a non-numeric operand returns 0.
        /// </summary>
        public object POWER(params object[] args)
        {
            object POWER;
            try
            {
                if (args.Length == 0)
                {
                    POWER = 0;
                    return POWER;
                }

                object objectValue = RuntimeHelpers.GetObjectValue(args[0]);
                // With exactly one argument, reading args[1] throws, and the catch returns 0.
                object objectValue2 = RuntimeHelpers.GetObjectValue(args[1]);
                if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(objectValue)) || !Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(objectValue2)))
                {
                    POWER = 0;
                    return POWER;
                }
                POWER = Math.Pow(Conversions.ToDouble(objectValue), Conversions.ToDouble(objectValue2));
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                POWER = 0;
                ProjectData.ClearProjectError();
            }

            return POWER;
        }

        /// <summary>
        /// Sine of args[0] taken as radians. Missing or non-numeric input returns 0.
        /// </summary>
        public object SIN(params object[] args)
        {
            object SIN;
            try
            {
                if (args.Length == 0)
                {
                    SIN = 0;
                    return SIN;
                }
                object objectValue = RuntimeHelpers.GetObjectValue(args[0]);
                if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(objectValue)))
                {
                    SIN = 0;
                    return SIN;
                }
                SIN = Math.Sin(Conversions.ToDouble(objectValue));
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                SIN = 0;
                ProjectData.ClearProjectError();
            }

            return SIN;
        }

        /// <summary>
        /// Cosine of args[0] taken as radians. Missing or non-numeric input returns 0.
        /// </summary>
        public object COS(params object[] args)
        {
            object COS;
            try
            {
                if (args.Length == 0)
                {
                    COS = 0;
                    return COS;
                }

                object objectValue = RuntimeHelpers.GetObjectValue(args[0]);
                if (!Versioned.IsNumeric(RuntimeHelpers.GetObjectValue(objectValue)))
                {
                    COS = 0;
                    return COS;
                }
                COS = Math.Cos(Conversions.ToDouble(objectValue));
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                COS = 0;
                ProjectData.ClearProjectError();
            }

            return COS;
        }

        /// <summary>
        /// Percent-encodes args[0] one character at a time with HttpUtility.UrlEncode, then adjusts
        /// the result to uppercase hex escapes with spaces as "%20". A failure returns "".
        /// </summary>
        public string ENCODEURL(params object[] args)
        {
            string ENCODEURL;
            try
            {
                string val = Conversions.ToString(args[0]);

                StringBuilder sb= new StringBuilder();
                string s;
                var arrIN = val;


                foreach (var l in arrIN)
                {
                    // Each character is encoded on its own. Any escape longer than one character
                    // is uppercased, so "/" gives "%2f" and then "%2F", and a non-ASCII
                    // character's multi-byte escape is uppercased as well.
                    s = HttpUtility.UrlEncode(Conversions.ToString(l));
                    if (s.Length > 1)
                    {
                        // %2f
                        s = s.ToUpper();
                    }
                    // UrlEncode turns a space into "+", which is mapped to "%20". A literal '+' in
                    // the input already encodes to "%2B", so it is not affected.
                    if (Operators.CompareString(s, "+", false) == 0)
                    {
                        s = "%20";
                    }
                    // UrlEncode leaves '(', ')', '!' and '*' unescaped, so these four are mapped
                    // to their escapes by hand.
                    if (Operators.CompareString(s, "(", false) == 0)
                    {
                        s = "%28";
                    }
                    if (Operators.CompareString(s, ")", false) == 0)
                    {
                        s = "%29";
                    }
                    if (Operators.CompareString(s, "!", false) == 0)
                    {
                        s = "%21";
                    }
                    if (Operators.CompareString(s, "*", false) == 0)
                    {
                        s = "%2A";
                    }
                    sb.Append(s);
                }


                ENCODEURL = sb.ToString();



            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ENCODEURL = "";
                ProjectData.ClearProjectError();
            }
            return ENCODEURL;
        }


        /// <summary>
        /// Builds a date from year, month and day and returns it as text wrapped in '#'. It returns
        /// "#NUM!" for a year outside 0 to 10000 and "" when conversion or DateSerial fails.
        /// </summary>
        public object DATE1(params object[] args)
        {
            object DATE1;
            try
            {
                int yr = Conversions.ToInteger(args[0]);
                int mon = Conversions.ToInteger(args[1]);
                int day = Conversions.ToInteger(args[2]);
                if (yr < 0 || yr > 10000)
                {
                    DATE1 = "#NUM!";
                    return DATE1;
                }

                // Years 0 to 1899 are offset by 1900. For example, 99 becomes 1999 and 1899
                // becomes 3799. Year 10000 passes the range check but DateSerial throws, which
                // yields "".
                if (yr <= 1899)
                {
                    yr = yr + 1900;
                }

                // DateSerial rolls an overflowing month or day forward, so month 13 of 2020 gives
                // January 2021. The '/' in the format is replaced by the current culture's date
                // separator.
                DATE1 = "#" + DateAndTime.DateSerial(yr, mon, day).ToString("yyyy/MM/dd") + "#";


            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;

                DATE1 = "";
                ProjectData.ClearProjectError();
            }

            return DATE1;
        }



        /// <summary>
        /// Returns the character for a code from 0 to 255, and "#VALUE!" for other or unconvertible
        /// input.
        /// </summary>
        public object CHAR1(params object[] args)
        {
            object CHAR1;
            try
            {
                int c=Conversions.ToInteger(args[0]);
                if (c < 0 || c > 255)
                {
                    CHAR1 = "#VALUE!";
                    return CHAR1;
                }

                // Strings.Chr maps codes 128 to 255 through the current ANSI code page, so the
                // character returned for those codes depends on the system culture.
                CHAR1= Strings.Chr(c);

            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                CHAR1 = "#VALUE!";
                ProjectData.ClearProjectError();
            }
            return CHAR1;
        }

        /// <summary>
        /// Returns the UTF-16 code of the first character of args[0] via AscW. An empty string
        /// makes AscW throw, and the catch returns "#VALUE!".
        /// </summary>
        public object CODE(params object[] args)
        {
            object CODE;
            try
            {
                CODE =Strings.AscW(Conversions.ToString(args[0]));

            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Exception ex = exc;
                CODE = "#VALUE!";
                ProjectData.ClearProjectError();
            }
            return CODE;
        }

    }
}
