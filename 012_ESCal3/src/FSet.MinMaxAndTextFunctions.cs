/*
 * Implements spreadsheet-style worksheet functions as members of FSet: counting, maximum and
 * minimum, rounding to a multiple, text search and comparison, repetition, joining, replacement
 * and a random number. Each takes a params object array and returns a boxed result. Every method
 * clears the Visual Basic error state and works inside a try. On any exception it records and then
 * clears that state and returns a fixed fallback (0, "", false or null) instead of throwing.
 * Arguments are read through their string form, many first passed by reference to
 * modGen.getNoDblmarkStr, and several methods read only up to UBound minus one.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace ESCal3;

public partial class FSet
{
    /// <summary>
    /// Counts the arguments whose string form is not empty. Operators.CompareString treats a null
    /// string as "", so null arguments are not counted. An argument that cannot be turned into a
    /// string throws, and the whole call then returns 0.
    /// </summary>
    public object COUNTA(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            // UBound is the length minus one, and the loop stops at upper - 1. So with args {"a",
            // "", "b"} the upper bound is 2, indices 0 and 1 are examined, and the count is 1; the
            // element at UBound is never read.
            int upper = Information.UBound((Array)args);
            int first = 0;
            int count = 0;
            int last = upper - 1;
            for (int index = first; index <= last; ++index)
            {
                if (Operators.CompareString(Conversions.ToString(args[index]), "",
                        false) != 0)
                    count = checked(count + 1);
            }

            return count;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            // The fallback is the integer 0, while the normal path also returns a boxed int, so
            // callers see the same type either way.
            object fallback = 0;
            ProjectData.ClearProjectError();
            return fallback;
        }
    }

    /// <summary>
    /// Returns the largest argument that reads as a number after stripping and date conversion, as
    /// a boxed double. Arguments that stay non-numeric are ignored, and when none qualify the
    /// result is 0.0.
    /// </summary>
    public object MAX(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            // found makes the first numeric argument seed result, so an all-negative list such as
            // {-5, -2} yields -2 rather than the initial 0.0.
            bool found = false;
            double result = 0.0;
            // The checked subtraction matches COUNTA's bound: indices 0 through UBound - 1 are
            // scanned and the last slot is skipped.
            int last = checked(Information.UBound((Array)args) - 1);
            for (int index = 0; index <= last; ++index)
            {
                string value = Conversions.ToString(args[index]);
                object stripped = value;
                // getNoDblmarkStr rewrites its by-ref argument, and that rewritten text is used
                // only when it returns 1. Otherwise the plain string form of the argument is used
                // again.
                if (modGen.getNoDblmarkStr(ref stripped) == 1)
                    value = Conversions.ToString(stripped);
                else
                    value = Conversions.ToString(args[index]);
                // The non-short-circuit & evaluates IsDate even for numeric text, but only text
                // that is not numeric and does parse as a date is replaced. The replacement is its
                // OLE Automation serial (days as a double), so dates compete with plain numbers on
                // one scale.
                if (!Versioned.IsNumeric((object)value) &
                    Information.IsDate(value))
                    value = Conversions.ToString(DateAndTime.DateValue(value).ToOADate());
                if (Versioned.IsNumeric((object)value))
                {
                    if (!found)
                    {
                        result = Conversions.ToDouble(value);
                        found = true;
                    }
                    else if (result < Conversions.ToDouble(value))
                    {
                        result = Conversions.ToDouble(value);
                    }
                }
            }

            if (!Versioned.IsNumeric((object)result))
                result = 0.0;
            return result;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            object fallback = 0;
            ProjectData.ClearProjectError();
            return fallback;
        }
    }

    /// <summary>
    /// Works like MAX, but text that is not numeric is interpreted in a fixed order: a date becomes
    /// its serial, TRUE becomes 1, FALSE becomes 0, and only otherwise is getNoDblmarkStr tried.
    /// For example, {"true", "0.5", trailing} gives 1.
    /// </summary>
    public object MAXA(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            bool found = false;
            double result = 0.0;
            int last = checked(Information.UBound((Array)args) - 1);
            for (int index = 0; index <= last; ++index)
            {
                string value = Conversions.ToString(args[index]);
                // Numeric text skips all conversions. Stripped text is not rechecked as a date
                // here, unlike in MAX, where the date test follows the strip.
                if (!Versioned.IsNumeric((object)value))
                {
                    // The boolean tests upper-case the text and pass it through this class's TRIM,
                    // so " false " also maps to 0; a value that is both a date and a boolean word
                    // is never reached.
                    if (Information.IsDate((object)value))
                        value = Conversions.ToString(DateAndTime.DateValue(value)
                            .ToOADate());
                    else if (Operators.ConditionalCompareObjectEqual(
                                 TRIM(new object[] { Strings.UCase(value) }), (object)"TRUE", false))
                        value = Conversions.ToString(1);
                    else if (Operators.ConditionalCompareObjectEqual(
                                 TRIM(new object[] { Strings.UCase(value) }), (object)"FALSE", false))
                        value = Conversions.ToString(0);
                    else
                    {
                        // When getNoDblmarkStr does not return 1, the else branch reassigns the
                        // same string form, leaving the value unchanged and non-numeric unless
                        // stripping helped.
                        object stripped = value;
                        if (modGen.getNoDblmarkStr(ref stripped) == 1)
                            value = Conversions.ToString(stripped);
                        else
                            value = Conversions.ToString(args[index]);
                    }
                }

                // The selection step is shared with MAX: the first numeric value seeds result, and
                // later values replace it only when strictly greater.
                if (Versioned.IsNumeric((object)value))
                {
                    if (!found)
                    {
                        result = Conversions.ToDouble(value);
                        found = true;
                    }
                    else if (result < Conversions.ToDouble(value))
                    {
                        result = Conversions.ToDouble(value);
                    }
                }
            }

            if (!Versioned.IsNumeric((object)result))
                result = 0.0;
            return result;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            object fallback = 0;
            ProjectData.ClearProjectError();
            return fallback;
        }
    }

    /// <summary>
    /// Mirror of MAX that keeps the smallest qualifying value. Stripping, date-to-serial
    /// conversion, the skipped last slot and the 0.0 result when nothing is numeric all behave as
    /// in MAX.
    /// </summary>
    public object MIN(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            // found lets the first numeric argument seed result; without it, an all-positive list
            // such as {4, 9} would report the initial 0.0 instead of 4.
            bool found = false;
            double result = 0.0;
            int last = checked(Information.UBound((Array)args) - 1);
            for (int index = 0; index <= last; ++index)
            {
                string value = Conversions.ToString(args[index]);
                object stripped = value;
                if (modGen.getNoDblmarkStr(ref stripped) == 1)
                    value = Conversions.ToString(stripped);
                else
                    value = Conversions.ToString(args[index]);
                if (!Versioned.IsNumeric((object)value) &
                    Information.IsDate(value))
                    value = Conversions.ToString(DateAndTime.DateValue(value).ToOADate());
                if (Versioned.IsNumeric((object)value))
                {
                    if (!found)
                    {
                        result = Conversions.ToDouble(value);
                        found = true;
                    }
                    else if (result > Conversions.ToDouble(value))
                    {
                        result = Conversions.ToDouble(value);
                    }
                }
            }

            if (!Versioned.IsNumeric((object)result))
                result = 0.0;
            return result;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            object fallback = 0;
            ProjectData.ClearProjectError();
            return fallback;
        }
    }

    /// <summary>
    /// Mirror of MAXA that keeps the smallest value, with the same conversion order: dates to
    /// serials, TRUE to 1, FALSE to 0, then getNoDblmarkStr. So {"FALSE", "3", trailing} yields 0.
    /// </summary>
    public object MINA(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            bool found = false;
            double result = 0.0;
            int last = checked(Information.UBound((Array)args) - 1);
            for (int index = 0; index <= last; ++index)
            {
                string value = Conversions.ToString(args[index]);
                // Only text that fails IsNumeric enters the conversion chain, so "1" and "TRUE"
                // both end up as 1 but by different paths.
                if (!Versioned.IsNumeric((object)value))
                {
                    if (Information.IsDate((object)value))
                        value = Conversions.ToString(DateAndTime.DateValue(value)
                            .ToOADate());
                    else if (Operators.ConditionalCompareObjectEqual(
                                 TRIM(new object[] { Strings.UCase(value) }), (object)"TRUE", false))
                        value = Conversions.ToString(1);
                    else if (Operators.ConditionalCompareObjectEqual(
                                 TRIM(new object[] { Strings.UCase(value) }), (object)"FALSE", false))
                        value = Conversions.ToString(0);
                    else
                    {
                        object stripped = value;
                        if (modGen.getNoDblmarkStr(ref stripped) == 1)
                            value = Conversions.ToString(stripped);
                        else
                            value = Conversions.ToString(args[index]);
                    }
                }

                // Values still non-numeric after conversion are dropped silently and do not affect
                // found.
                if (Versioned.IsNumeric((object)value))
                {
                    if (!found)
                    {
                        result = Conversions.ToDouble(value);
                        found = true;
                    }
                    else if (result > Conversions.ToDouble(value))
                    {
                        result = Conversions.ToDouble(value);
                    }
                }
            }

            if (!Versioned.IsNumeric((object)result))
                result = 0.0;
            return result;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            object fallback = 0;
            ProjectData.ClearProjectError();
            return fallback;
        }
    }

    /// <summary>
    /// Rounds the number in args[0] away from zero to a multiple of the significance in args[1],
    /// returning the result as text. "" is returned for a wrong argument count, unreadable inputs,
    /// a zero significance or number, or opposite signs.
    /// </summary>
    public object CEILING(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            if (!Information.IsArray((object)args))
                return (object)"";
            // The array must have exactly three slots (UBound 2), though only the first two are
            // read; any other count returns "".
            if (Information.UBound((Array)args) != 2)
                return (object)"";
            string number = Conversions.ToString(args[0]);
            // Numeric text is used as given; otherwise the stripped text is used, and a
            // getNoDblmarkStr result other than 1 rejects the call.
            if (!Versioned.IsNumeric((object)number))
            {
                object stripped = number;
                if (modGen.getNoDblmarkStr(ref stripped) != 1)
                    return (object)"";
                number = Conversions.ToString(stripped);
            }

            string significance = Conversions.ToString(args[1]);
            if (!Versioned.IsNumeric((object)significance))
            {
                object stripped = significance;
                if (modGen.getNoDblmarkStr(ref stripped) != 1)
                    return (object)"";
                significance = Conversions.ToString(stripped);
            }

            // A product of zero or less covers a zero number, a zero significance and mixed signs,
            // all of which return "". So (-7, 2) gives "", while (-7, -2) proceeds like (7, 2).
            if (Conversions.ToDouble(number) * Conversions.ToDouble(significance) <= 0.0)
                return (object)"";
            // The quotient is computed with this class's INT and stored as a long. For (6, 2), 6/2
            // is 3, and 3*2 equals 6, so one step is not added and the result is "6".
            long quotient =
                Conversions.ToLong(INT(new object[] { (object)(Conversions.ToDouble(number) /
                                                               Conversions.ToDouble(significance)) }));
            // One step is added when the number is not an exact multiple. For (7, 2), if INT
            // yields 3 for 3.5, then 3*2 = 6 differs from 7, so the multiple becomes 4 and the
            // result is "8".
            long multiple = Conversions.ToLong(Operators.AddObject((object)quotient, (object)Interaction.IIf(
                (Conversions.ToDouble(number) == (double)(quotient *
                                                          Conversions.ToDouble(
                                                              significance))),
                (object)0, (object)1)));
            string result = Conversions.ToString((double)multiple *
                                                 Conversions.ToDouble(significance));
            // A result text that begins with a decimal point gets a leading zero, so ".5" would be
            // returned as "0.5".
            if (Operators.CompareString(result, "", false) != 0 &&
                Operators.CompareString(Strings.Left(result, 1), ".", false) == 0)
                result = "0" + result;
            return (object)result;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            object fallback = (object)"";
            ProjectData.ClearProjectError();
            return fallback;
        }
    }

    /// <summary>
    /// Rounds the number in args[0] toward zero to a multiple of args[1] and returns it as text. It
    /// has the same argument rules and "" failures as CEILING, but it also accepts a date as the
    /// number.
    /// </summary>
    public object FLOOR1(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            if (!Information.IsArray((object)args))
                return (object)"";
            if (Information.UBound((Array)args) != 2)
                return (object)"";
            string number = Conversions.ToString(args[0]);
            // A date number is converted to its OLE Automation serial before the numeric checks,
            // so a date can be floored to a multiple of days.
            if (Information.IsDate((object)number))
            {
                DateTime dateTime = Conversions.ToDate(number);
                number = Conversions.ToString(dateTime.ToOADate());
            }

            if (!Versioned.IsNumeric((object)number))
            {
                object stripped = (object)number;
                if (modGen.getNoDblmarkStr(ref stripped) != 1)
                    return (object)"";
                number = Conversions.ToString(stripped);
            }

            string significance = Conversions.ToString(args[1]);
            if (!Versioned.IsNumeric((object)significance))
            {
                object stripped = significance;
                if (modGen.getNoDblmarkStr(ref stripped) != 1)
                    return (object)"";
                significance = Conversions.ToString(stripped);
            }

            // As in CEILING, a zero or mixed-sign pair returns "" before any division, which also
            // keeps a zero significance from reaching the division.
            if (Conversions.ToDouble(number) * Conversions.ToDouble(significance) <= 0.0)
                return (object)"";
            // No exactness correction is applied: the INT quotient times the significance is the
            // result. For (7, 2), if INT yields 3 for 3.5, the result is "6".
            string result =
                Conversions.ToString(
                    (double)Conversions.ToLong(INT(new object[] { (object)(Conversions.ToDouble(number) /
                                                                           Conversions.ToDouble(
                                                                               significance)) })) *
                    Conversions.ToDouble(significance));
            if (Operators.CompareString(result, "", false) != 0 &&
                Operators.CompareString(Strings.Left(result, 1), ".", false) == 0)
                result = "0" + result;
            return (object)result;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            object fallback = (object)"";
            ProjectData.ClearProjectError();
            return fallback;
        }
    }

    /// <summary>
    /// Returns the 1-based position of args[0] within args[1], searching case-sensitively from an
    /// optional start in args[2]. A failed search returns the text "#VALUE!", and a short argument
    /// list or an exception returns 0.
    /// </summary>
    public object Find(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            int start = 1;
            if (!Information.IsArray((object)args))
                return (object)0;
            int upper = Information.UBound((Array)args);
            // At least three slots (UBound 2) are needed for the two texts, matching the
            // trailing-slot convention used above.
            if (upper < 2)
                return (object)0;
            // The start argument is read only when UBound is at least 3, that is, four slots.
            // Unreadable start text falls back to "1".
            if (upper >= 3)
            {
                string startText = Conversions.ToString(args[2]);
                if (!Versioned.IsNumeric((object)startText))
                {
                    object stripped = startText;
                    if (modGen.getNoDblmarkStr(ref stripped) != 1)
                        startText = Conversions.ToString(1);
                    else
                        startText = Conversions.ToString(stripped);
                }
                // Only starts above 1 are adopted, so 0, negatives and 1 all keep the default of
                // 1. Conversions.ToInteger rounds, so 2.5 becomes 2 and 2.7 becomes 3.
                if (Conversions.ToDouble(startText) > 1.0)
                    start = Conversions.ToInteger(startText);
            }

            object findStripped = Conversions.ToString(args[0]);
            // The return value of getNoDblmarkStr is ignored here; whatever it left in
            // findStripped is used as the search text.
            modGen.getNoDblmarkStr(ref findStripped);
            string findText = Conversions.ToString(findStripped);
            object withinStripped = Conversions.ToString(args[1]);
            modGen.getNoDblmarkStr(ref withinStripped);
            string withinText = Conversions.ToString(withinStripped);
            // With binary comparison the search is case-sensitive. An empty search text makes
            // InStr return the start position, and a start past the end of the text gives 0, which
            // becomes "#VALUE!".
            int position = Strings.InStr(start, withinText, findText, CompareMethod.Binary);
            return position == 0
                ? (object)"#VALUE!"
                : (object)position;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            object fallback = (object)0;
            ProjectData.ClearProjectError();
            return fallback;
        }
    }

    /// <summary>
    /// Same argument handling and search as Find, but it returns InStr's raw result, so a missing
    /// match yields 0 rather than "#VALUE!".
    /// </summary>
    public object FindB(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            int start = 1;
            if (!Information.IsArray((object)args))
                return (object)0;
            int upper = Information.UBound((Array)args);
            if (upper < 2)
                return (object)0;
            if (upper >= 3)
            {
                string startText = Conversions.ToString(args[2]);
                if (!Versioned.IsNumeric((object)startText))
                {
                    object stripped = startText;
                    if (modGen.getNoDblmarkStr(ref stripped) != 1)
                        startText = Conversions.ToString(1);
                    else
                        startText = Conversions.ToString(stripped);
                }
                if (Conversions.ToDouble(startText) > 1.0)
                    start = Conversions.ToInteger(startText);
            }

            object findStripped = Conversions.ToString(args[0]);
            modGen.getNoDblmarkStr(ref findStripped);
            string findText = Conversions.ToString(findStripped);
            object withinStripped = Conversions.ToString(args[1]);
            modGen.getNoDblmarkStr(ref withinStripped);
            string withinText = Conversions.ToString(withinStripped);
            // A successful match returns the same 1-based position as Find, using the same
            // character-based binary comparison.
            return (object)Strings.InStr(start, withinText, findText, CompareMethod.Binary);
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            object fallback = (object)0;
            ProjectData.ClearProjectError();
            return fallback;
        }
    }

    /// <summary>
    /// Returns true only when the first two arguments, after getNoDblmarkStr, are identical
    /// character for character. Case differences make it false, as do fewer than three slots or any
    /// exception.
    /// </summary>
    public object EXACT(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            if (!Information.IsArray((object)args))
                return (object)false;
            if (Information.UBound((Array)args) < 2)
                return (object)false;
            object firstStripped = Conversions.ToString(args[0]);
            modGen.getNoDblmarkStr(ref firstStripped);
            string firstText = Conversions.ToString(firstStripped);
            object secondStripped = Conversions.ToString(args[1]);
            modGen.getNoDblmarkStr(ref secondStripped);
            string secondText = Conversions.ToString(secondStripped);
            // StrComp with CompareMethod.Binary returns 0 only for equal strings, so "Abc" and
            // "abc" give false.
            return (object)(Strings.StrComp(firstText, secondText, CompareMethod.Binary) == 0);
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            object fallback = (object)false;
            ProjectData.ClearProjectError();
            return fallback;
        }
    }

    /// <summary>
    /// Returns true when the string form of args[0] is empty or null. An empty argument array
    /// throws on args[0] and, unlike the other functions, yields null.
    /// </summary>
    public object ISBLANK(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            return Operators.CompareString(Conversions.ToString(args[0]), "", false) == 0
                ? (object)true
                : (object)false;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return null;
        }
    }

    /// <summary>
    /// Returns a boxed Single from VBMath.Rnd in the range [0, 1), after reseeding the generator
    /// from the system timer on every call. Null is returned only if an exception occurs.
    /// </summary>
    public object RAND(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            VBMath.Randomize();
            return (object)VBMath.Rnd();
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
            return null;
        }
    }

    /// <summary>
    /// Joins the string forms of every element with no separator, including the final slot that the
    /// counting and min/max loops skip. An element that cannot be converted makes the call return
    /// "".
    /// </summary>
    public object CONCATENATE(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            string joined = "";
            if (!Information.IsArray((object)args))
                return (object)joined;
            joined = Strings.Join(args, "");
            return (object)joined;
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            object fallback = (object)"";
            ProjectData.ClearProjectError();
            return fallback;
        }
    }

    /// <summary>
    /// Repeats the text in args[0] the number of times given by args[1], after passing both through
    /// getNoDblmarkStr. Fewer than three slots returns "".
    /// </summary>
    public object REPT(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            if (!Information.IsArray((object)args))
                return (object)"";
            int upper = Information.UBound((Array)args);
            if (upper < 2)
                return (object)"";
            object textStripped = Conversions.ToString(args[0]);
            modGen.getNoDblmarkStr(ref textStripped);
            string repeated = Conversions.ToString(textStripped);
            object timesStripped = Conversions.ToString(args[1]);
            modGen.getNoDblmarkStr(ref timesStripped);
            string timesText = Conversions.ToString(timesStripped);
            // A non-numeric count becomes 0. A numeric one is cut by INT and then converted to
            // int, so a count of 2.9 repeats as many times as INT(2.9) allows.
            int times = Versioned.IsNumeric((object)timesText)
                ? Conversions.ToInteger(INT(new object[] { timesText }))
                : 0;
            string output = "";
            // Inside checked, times - 1 overflows only for int.MinValue; the exception is caught
            // and "" is returned. Zero or negative counts simply skip the loop and return "", and
            // "ab" with 3 gives "ababab".
            checked
            {
                int last = times - 1;
                for (int index = 0; index <= last; ++index)
                    output += repeated;
                return (object)output;
            }
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            object fallback = (object)"";
            ProjectData.ClearProjectError();
            return fallback;
        }
    }

    /// <summary>
    /// Replaces part of the text in args[0], starting at the 1-based position in args[1] for the
    /// length in args[2], with the text in args[3]. At least five slots are required, and any
    /// failure returns "".
    /// </summary>
    public object Replace1(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            if (!Information.IsArray((object)args))
                return (object)"";
            if (Information.UBound((Array)args) < 4)
                return (object)"";
            object sourceStripped = Conversions.ToString(args[0]);
            modGen.getNoDblmarkStr(ref sourceStripped);
            string source = Conversions.ToString(sourceStripped);
            object startStripped = Conversions.ToString(args[1]);
            modGen.getNoDblmarkStr(ref startStripped);
            string startText = Conversions.ToString(startStripped);
            // Non-numeric start text defaults to 1; numeric text is cut with INT and kept as text
            // until the final expression.
            string start = !Versioned.IsNumeric((object)startText)
                ? Conversions.ToString(1)
                : Conversions.ToString(INT(new object[] { startText }));
            object lengthStripped = Conversions.ToString(args[2]);
            modGen.getNoDblmarkStr(ref lengthStripped);
            string lengthText = Conversions.ToString(lengthStripped);
            // Non-numeric length text defaults to 0, which makes the replaced span empty.
            string length = !Versioned.IsNumeric((object)lengthText)
                ? Conversions.ToString(0)
                : Conversions.ToString(INT(new object[] { lengthText }));
            object newStripped = Conversions.ToString(args[3]);
            modGen.getNoDblmarkStr(ref newStripped);
            string newText = Conversions.ToString(newStripped);
            // The result is built from the text before start plus the text from start onward,
            // because Strings.Replace with a start returns only the part beginning there. For
            // ("abcdef", 3, 2, "XY"), Left gives "ab", Mid gives "cd", Replace on "cdef" gives
            // "XYef", and the result is "abXYef". A start below 1 makes Left or Mid throw, so ""
            // is returned.
            return (object)(Strings.Left(source,
                                checked((int)Math.Round(Conversions.ToDouble(start) - 1.0))) +
                            Strings.Replace(source,
                                Strings.Mid(source, Conversions.ToInteger(start),
                                    Conversions.ToInteger(length)), newText,
                                Conversions.ToInteger(start), 1, CompareMethod.Binary));
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            object fallback = (object)"";
            ProjectData.ClearProjectError();
            return fallback;
        }
    }

    /// <summary>
    /// Same computation as Replace1, with the same five-slot requirement, defaults of 1 for start
    /// and 0 for length, and "" on any failure.
    /// </summary>
    public object ReplaceB(params object[] args)
    {
        ProjectData.ClearProjectError();
        try
        {
            if (!Information.IsArray((object)args))
                return (object)"";
            if (Information.UBound((Array)args) < 4)
                return (object)"";
            object sourceStripped = Conversions.ToString(args[0]);
            modGen.getNoDblmarkStr(ref sourceStripped);
            string source = Conversions.ToString(sourceStripped);
            object startStripped = Conversions.ToString(args[1]);
            modGen.getNoDblmarkStr(ref startStripped);
            string startText = Conversions.ToString(startStripped);
            string start = !Versioned.IsNumeric((object)startText)
                ? Conversions.ToString(1)
                : Conversions.ToString(INT(new object[] { startText }));
            object lengthStripped = Conversions.ToString(args[2]);
            modGen.getNoDblmarkStr(ref lengthStripped);
            string lengthText = Conversions.ToString(lengthStripped);
            string length = !Versioned.IsNumeric((object)lengthText)
                ? Conversions.ToString(0)
                : Conversions.ToString(INT(new object[] { lengthText }));
            object newStripped = Conversions.ToString(args[3]);
            modGen.getNoDblmarkStr(ref newStripped);
            string newText = Conversions.ToString(newStripped);
            // Positions here count characters exactly as in Replace1: Left, Mid and Replace all
            // work on characters, so ("abcdef", 3, 2, "XY") also gives "abXYef".
            return (object)(Strings.Left(source,
                                checked((int)Math.Round(Conversions.ToDouble(start) - 1.0))) +
                            Strings.Replace(source,
                                Strings.Mid(source, Conversions.ToInteger(start),
                                    Conversions.ToInteger(length)), newText,
                                Conversions.ToInteger(start), 1, CompareMethod.Binary));
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            object fallback = (object)"";
            ProjectData.ClearProjectError();
            return fallback;
        }
    }
}
