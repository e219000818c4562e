/*
 * Implements spreadsheet-style worksheet functions on FSet for ranking, summing products,
 * truncation, random integers, error tests, Boolean coercion and text formatting, including
 * spelled-out numerals. Almost every function takes a params object[] of late-bound values and
 * converts them with the VB runtime helpers. On a bad argument layout or any exception it returns
 * "" instead of throwing; the catch blocks record the exception with ProjectData and then clear
 * it, leaving the VB Err state empty. ISERROR and ISERR return Booleans and have no try block,
 * GetBoolVal falls back to false, and RANDBETWEEN falls back to 0. The methods keep no shared
 * state, call the helpers INT, RAND, LEN and modGen routines, and several expect positional
 * layouts in which the final argument is skipped or read as a flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic;
using System.Text.RegularExpressions;

namespace ESCal3
{
    public partial class FSet
    {
        /// <summary>
        /// 引数から指定された順位に大きな数値を取得
        /// </summary>
        /// <param name="args">指定する多数の引数</param>
        /// <returns>指定順位オブジェクト、エラーなら空白</returns>
        public object LARGE(params object[] args)
        {
            // ans starts as null and becomes "" once UBound has run, so any failure after that
            // point returns "", while a failure in UBound itself leaves null.
            object ans = default;
            // The VB Err state is cleared on entry; the catch records the exception and clears it
            // again, so nothing reaches the caller and Err ends empty.
            Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();

            try
            {
                // The layout read below puts the values in args[0] through args[upper - 2] and the
                // rank in args[upper - 1], and the final element args[upper] is not read. Example:
                // args = {3, 9, 5, 2, x} gives upper = 4, rank = 2 and values 3, 9, 5.
                long i, upper, rank;
                // upper is the highest index (Length - 1), so args[upper - 1] is the second-to-last
                // element.
                upper = Information.UBound(args, 1);
                ans = "";
                //頭から順番に格納する
                if (Microsoft.VisualBasic.CompilerServices.Versioned.IsNumeric(args[(int)(upper - 1)]) == true)
                {
                    // IsNumeric has already passed, so numeric strings convert too, and a
                    // fractional rank such as 2.6 is rounded by the VB conversion to 3.
                    rank = Microsoft.VisualBasic.CompilerServices.Conversions.ToLong(args[(int)(upper - 1)]);
                    // rank must lie between 1 and upper - 1. Zero, or more than the number of value
                    // slots, leaves the result blank. A negative rank still passes this test.
                    if (!((rank == 0) | rank > upper - 1))
                    {
                        // With upper == 1 there are no value slots before the rank, so args[0] is
                        // returned as it stands, numeric or not.
                        if (upper == 1)
                        {
                            ans = args[0];
                        }
                        else
                        {
                            // Only numeric arguments are collected, so rank is checked against
                            // numbers.Count below, not against the argument count.
                            Collection numbers = new Collection();
                            i = 0;
                            // The bound upper - 2 stops just before the rank slot.
                            while (i <= upper - 2)
                            {
                                //数値のみを格納する
                                if (Microsoft.VisualBasic.CompilerServices.Versioned.IsNumeric(args[(int)i]) == true)
                                {
                                    // Each numeric argument is converted to double before
                                    // modGen.appendCo receives it, so numbers and numeric strings
                                    // are treated alike; non-numeric arguments are dropped without
                                    // error.
                                    modGen.appendCo(ref numbers, Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(args[(int)i]));
                                }
                                i++;
                            }
                            // Non-numeric arguments can leave fewer values than rank, in which case
                            // the result stays "".
                            if (rank <= numbers.Count)
                            {
                                // Collection is 1-based, and the rank-th largest is taken counting
                                // back from the end of numbers. For example, with 5 values and rank = 2
                                // this reads numbers[4].
                                ans = numbers[(object)(numbers.Count - rank + 1)];
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // A lookup outside the collection, such as the one a negative rank produces, is
                // swallowed here, and the result stays "".
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(exc);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }

            return ans;
        }

        /// <summary>
        /// 引数から指定された順位に小さな数値を取得
        /// </summary>
        /// <param name="args">指定する多数の引数</param>
        /// <returns>指定順位オブジェクト、エラーなら空白</returns>
        public object SMALL(params object[] args)
        {
            // Entry and error handling match LARGE: null until UBound has run, then "" for every
            // failure or out-of-range rank.
            object ans = default;
            Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();

            try
            {
                long i, upper, rank;
                upper = Information.UBound(args, 1);
                ans = "";
                // As in LARGE, the rank comes from args[upper - 1] and the values from args[0] through
                // args[upper - 2].
                if (Microsoft.VisualBasic.CompilerServices.Versioned.IsNumeric(args[(int)(upper - 1)]) == true)
                {
                    rank = Microsoft.VisualBasic.CompilerServices.Conversions.ToLong(args[(int)(upper - 1)]);
                    // This is the same range test as in LARGE. Example: args = {4, 1, 7, 2, x}
                    // gives upper = 4, rank 2 and three value slots, so the test passes.
                    if (!((rank == 0) | rank > upper - 1))
                    {

                        if (upper == 1)
                        {
                            ans = args[0];
                        }
                        else
                        {
                            // LARGE and SMALL build numbers the same way and differ only in the
                            // index they read from it.
                            Collection numbers = new Collection();
                            i = 0;
                            while (i <= upper - 2)
                            {
                                if (Microsoft.VisualBasic.CompilerServices.Versioned.IsNumeric(args[(int)i]) == true)
                                {
                                    modGen.appendCo(ref numbers, Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(args[(int)i]));
                                }
                                i++;
                            }
                            // Example: three numeric values with rank 4 fail this test and return
                            // "". A negative rank passes it, and the lookup below then throws into
                            // the catch, so the result is still "".
                            if (rank <= numbers.Count)
                            {
                                // The rank-th smallest is read from the front of the 1-based
                                // collection, so rank = 1 reads numbers[1].
                                ans = numbers[(object)rank];
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(exc);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }

            return ans;
        }

        /// <summary>
        /// 配列や引数のかけ算の合計を算出
        /// </summary>
        /// <param name="args">指定する多数の引数</param>
        /// <returns>算出結果、エラーなら空白</returns>
        public object SUMPRODUCT(params object[] args)
        {
            // Every path assigns ans: "" for a bad layout or any exception, otherwise the double
            // total.
            object ans;
            double total = 0;
            Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();

            try
            {
                int i, n;
                object e, f;
                // [11-A]配列でない場合
                if (Information.IsArray(args[0]) == false)
                {
                    // n = Length - 1 must be even and non-zero, so Length must be odd and at least
                    // 3, and the final element args[n] takes no part in the pairs.
                    n = Information.UBound(args, 1);
                    if (n == 0 | (n % 2) != 0)
                    {
                        ans = "";
                        return ans;
                    }
                    total = 0;
                    // After halving, the first n arguments are multiplied pairwise with the next
                    // n. Example: args = {2, 3, 4, 5, x} gives n = 2 and total = 2*4 + 3*5 = 23,
                    // provided GetNumeric yields those numbers.
                    n = n / 2;
                    for (i = 1; i <= n; i++)
                    {
                        e = modGen.GetNumeric(args[(int)(i - 1)]);
                        f = modGen.GetNumeric(args[(int)(i - 1 + n)]);
                        total = total + Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(e) * Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(f);
                    }
                    ans = total;
                    return ans;
                }
                // [11-B]配列指定の場合
                int maximum_count = 0;
                var sub_parameters = new List<List<string>>();
                foreach (object parameter in args)
                {
                    // In this mode each argument must be a string array. A non-array or another
                    // element type fails a cast, and the whole call returns "". Null arguments
                    // pass the cast and are skipped.
                    Array original = (Array)parameter;
                    if (original != null)
                    {
                        var new_values = new List<string>();
                        new_values.AddRange((string[])original);
                        // maximum_count tracks the longest list and is the length that
                        // single-element lists are stretched to.
                        maximum_count = Math.Max(maximum_count, new_values.Count);
                        sub_parameters.Add(new_values);
                    }
                }
                if (maximum_count > 1)
                {
                    foreach (var m in sub_parameters)
                    {
                        // A list with exactly one value is broadcast by repeating that value until
                        // it has maximum_count entries. Example: {"2","3"} and {"4"} become
                        // {"2","3"} and {"4","4"}, giving 2*4 + 3*4 = 20.
                        if (m.Count == 1)
                        {
                            for (i = 0; i <= maximum_count - 2; i++)
                            {
                                m.Add(m[0]);
                            }
                        }
                    }
                }
                // The row count comes from the first list. If any other list is shorter and does
                // not have length one, reading past its end throws and the result is "". If every
                // argument was null, sub_parameters is empty and this line throws too.
                int lastRow = sub_parameters[0].Count - 1;
                for (i = 0; i <= lastRow; i++)
                {
                    // e starts as the integer 1 and is multiplied late-bound by each list's value
                    // in row i, so it ends as the product across all arrays for that row.
                    e = 1;
                    int lastArray = sub_parameters.Count - 1;
                    for (int j = 0; j <= lastArray; j++)
                    {
                        e = Microsoft.VisualBasic.CompilerServices.Operators.MultiplyObject(e, modGen.GetNumeric(sub_parameters[j][i]));
                    }
                    total = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(Microsoft.VisualBasic.CompilerServices.Operators.AddObject(total, e));
                }
                ans = total;
            }
            catch (Exception exc)
            {
                // Unlike LARGE and SMALL, this catch sets ans to "" itself, because ans has no
                // earlier value here.
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(exc);
                ans = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }

            return ans;
        }

        /// <summary>
        /// SEARCH(検索文字列,検索対象,[開始位置])　検索対象から指定した文字列を指定位置から検索し位置を求める
        /// </summary>
        /// <param name="args">指定する多数の引数</param>
        /// <returns>算出結果、エラーなら空白</returns>
        public object SEARCH(params object[] args)
        {
            object ans = "";
            return ans;
        }


        /// <summary>
        /// ISERROR 値がエラーかどうか
        /// </summary>
        /// <param name="args">指定する多数の引数</param>
        /// <returns>Booleanオブジェクト</returns>
        public object ISERROR(params object[] args)
        {
            object ans;
            // A null argument array counts as an error. No try block surrounds this method, so an
            // empty args array lets the index exception reach the caller.
            if (args == null)
            {
                ans = true;
                return ans;
            }
            // Only args[0] is tested. Its text form must equal one of these seven strings exactly;
            // List.Contains uses ordinal, case-sensitive equality, so "#n/a" gives false.
            var errorValues = new List<string>
            {
                "#N/A",
                "#VALUE!",
                "#REF!",
                "#DIV/0!",
                "#NUM!",
                "#NAME?",
                "#NULL!"
            };
            if (errorValues.Contains(Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0])) == true)
            {
                ans = true;
            }
            else
            {
                ans = false;
            }
            return ans;
        }


        /// <summary>
        /// ISERR　引数の値が#VALUE!のエラー値かどうかを判断し、その結果を論理値で返す関数
        /// </summary>
        /// <param name="args">指定する多数の引数</param>
        /// <returns>Booleanオブジェクト</returns>
        public object ISERR(params object[] args)
        {
            object ans;
            // As in ISERROR, null args gives true and an empty args array throws to the caller.
            if (args == null)
            {
                ans = true;
                return ans;
            }
            // Only the text "#VALUE!" counts, compared as binary text, so the other error strings
            // ISERROR accepts give false here.
            if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(args[0], "#VALUE!", false))
            {
                ans = true;
            }
            else
            {
                ans = false;
            }
            return ans;
        }


        /// <summary>
        /// objをブール型にして返す
        /// </summary>
        /// <param name="val">ブール型かそれ以外の型</param>
        /// <returns>Bool型</returns>
        /// <remarks>文字列のTrue、数値のゼロ以外のTrueも変換する</remarks>
        public bool GetBoolVal(object val)
        {
            bool result;
            // The cases are tried in order: a bool as it stands, null as false, numeric values as
            // non-zero, then text. Example: 2 or "2" gives true and 0 or "0" gives false, because
            // IsNumeric catches numeric strings first.
            if (val is bool)
            {
                result = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean(val);
            }
            else if (val == null)
            {
                result = false;
            }
            else
            {
                try
                {
                    if (Microsoft.VisualBasic.CompilerServices.Versioned.IsNumeric(val))
                    {
                        result = Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectNotEqual(val, 0, false);
                        return result;
                    }
                    // Any other type is judged by its ToString text.
                    if (val is string == false)
                    {
                        val = val.ToString();
                    }
                    // UCase makes the TRUE and FALSE match case-insensitive, so "false" gives
                    // false. The empty string also gives false, and any other text, such as "yes",
                    // gives true.
                    if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(null, typeof(Microsoft.VisualBasic.Strings), "UCase", new object[]{val}, null, null, null), "FALSE", false))
                    {
                        val = false;
                    }
                    else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(null, typeof(Microsoft.VisualBasic.Strings), "UCase", new object[]{val}, null, null, null), "TRUE", false))
                    {
                        val = true;
                    }
                    else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(val, "0", false))
                    {
                        val = false;
                    }
                    else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(val, "", false))
                    {
                        val = false;
                    }
                    else
                    {
                        val = true;
                    }
                    return Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean(val);
                }
                catch (Exception ex)
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    Exception base_Exception_ = ex;
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    // A failure during conversion gives false rather than an error value.
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Trunc(数 , [位数])：数値を指定した位置で丸める。位数は切り捨てる位置を数値で指定し、省略した場合は 0となる
        /// </summary>
        /// <param name="args">指定する多数の引数</param>
        /// <returns>指定位置で丸めたオブジェクト、エラーなら空白</returns>
        public object Trunc(params object[] args)
        {
            object result;
            int sign;
            object obj;
            int dotIndex;
            try
            {
                // IsArray is false here only when args itself is null.
                if (Information.IsArray(args) == false)
                {
                    result = "";
                    return result;
                }
                int upper = Information.UBound(args, 1);
                // At least two elements are required. With exactly two, the second is never read
                // and the result is the truncated first value; args[1] is read as the digit count
                // only when three or more elements are passed.
                if (upper < 1)
                {
                    result = "";
                    return result;
                }
                object value = args[0];
                // modGen.getNumber may rewrite value through ref and reports whether it is usable;
                // a false result returns "".
                if (modGen.getNumber(ref value) == false)
                {
                    result = "";
                    return result;
                }
                // The sign is saved before the magnitude is worked on and is multiplied back in at
                // the end.
                sign = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(modGen.Sgn(value));
                value = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(value);
                // Conversion.Fix truncates toward zero, so 3.7 gives 3 and -3.7 gives -3. This is
                // the result whenever there is no usable non-zero digit count.
                object fixedValue = Conversion.Fix(Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(value));
                if (upper == 1)
                {
                    result = fixedValue;
                    return result;
                }
                obj = args[1];
                // The digit count must be numeric or make modGen.getNoDblmarkStr return 1;
                // otherwise it is ignored and the truncated whole number is returned.
                if (!(Microsoft.VisualBasic.CompilerServices.Versioned.IsNumeric(obj) || modGen.getNoDblmarkStr(ref obj) == 1))
                {
                    result = fixedValue;
                    return result;
                }
                // ToInteger rounds a fractional count, and a count of 0 means whole-number
                // truncation.
                obj = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(obj);
                if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(obj, 0, false))
                {
                    result = fixedValue;
                    return result;
                }
                // From here on the code works on the absolute value, so once the sign is reapplied
                // the truncation is toward zero.
                value = Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(null, typeof(Math), "Abs", new object[]{value}, null, null, null);
                // A negative count clears digits to the left of the point: the value goes through
                // INT, and then its remainder modulo 10^(-count) is subtracted. Example: 1234.5
                // with count -2 gives 1234 if INT returns 1234, then 1234 - 34 = 1200.
                if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectLess(obj, 0, false))
                {
                    value = INT(new object[]
                    {
                        Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(value)
                    });
                    value = Microsoft.VisualBasic.CompilerServices.Operators.SubtractObject(value, Microsoft.VisualBasic.CompilerServices.Operators.ModObject(value, Microsoft.VisualBasic.CompilerServices.Operators.ExponentObject(10, Microsoft.VisualBasic.CompilerServices.Operators.MultiplyObject(-1, obj))));
                }
                else
                {
                    // A positive count cuts the decimal text instead of doing arithmetic. Example:
                    // "3.14159" with count 2 finds the point at index 1, keeps 1 + 1 + 2 = 4
                    // characters and yields 3.14. Text with no point, or with no more decimals
                    // than count, is left as it stands.
                    string valueText = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(value);
                    dotIndex = valueText.IndexOf(".");
                    if (dotIndex >= 0 && !Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectLessEqual(valueText.Length - (dotIndex + 1), obj, false))
                    {
                        valueText = valueText.Substring(0, Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(Microsoft.VisualBasic.CompilerServices.Operators.AddObject(dotIndex + 1, obj)));
                        value = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(valueText);
                    }
                }
                // sign is -1, 0 or 1, so a zero input gives 0 and a negative input regains its
                // sign.
                obj = Microsoft.VisualBasic.CompilerServices.Operators.MultiplyObject(sign, value);
                result = obj;
                return result;
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Exception base_Exception_ = ex;
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            // Any exception, including a failed conversion of the count, ends here with "".
            result = "";
            return result;
        }

        /// <summary>
        /// RANDBETWEEN 指定した範囲にある整数の乱数を返す
        /// </summary>
        /// <param name="args">指定する多数の引数</param>
        /// <returns>Integerオブジェクト</returns>
        public int RANDBETWEEN(params object[] args)
        {
            int result;
            try
            {
                // Both bounds are converted with VB rounding. A missing or non-numeric bound
                // throws, and the method returns 0 rather than "", since its return type is int.
                int low = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[0]);
                int high = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[1]);
                // The width high - low + 1 is multiplied by RAND, passed through INT and offset by
                // low. Example: low 1, high 6 and a RAND value of 0.5 give INT(3.0) + 1 = 4, and
                // RAND values from 0 up to below 1 give results from 1 to 6.
                result = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(Microsoft.VisualBasic.CompilerServices.Operators.AddObject(INT(new object[]
                {
                    Microsoft.VisualBasic.CompilerServices.Operators.MultiplyObject(high - low + 1, RAND(new object[0]))
                }), low));
                return result;
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Exception base_Exception_ = ex;
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            result = 0;
            return result;
        }


        /// <summary>
        /// RANK:指定された数値の順位を指定された配列の中で返す
        /// </summary>
        /// <param name="args">指定する多数の引数</param>
        /// <returns>Integerオブジェクト</returns>
        public object RANK(params object[] args)
        {
            object result;
            double target;
            bool ascending = false;
            bool hasOrder = false;
            try
            {
                // A trailing null is removed by copying into an array one element shorter, and
                // only one such null is dropped. An empty args throws here and returns "".
                if (args[args.Length - 1] == null)
                {
                    args = (object[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(args, new object[args.Length - 2 + 1]);
                }
                // At least the target and one more argument must remain.
                if (args.Length < 2)
                {
                    result = "";
                    return result;
                }
                // The last argument is an order flag only when it equals 0 or 1 as a number, or is
                // the text TRUE or FALSE in exact upper case, and 1 or TRUE means ascending. Any
                // other last argument, such as 5, stays among the values.
                if (Microsoft.VisualBasic.CompilerServices.Versioned.IsNumeric(args[args.Length - 1]))
                {
                    if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(args[args.Length - 1], 0, false) || Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(args[args.Length - 1], 1, false))
                    {
                        hasOrder = true;
                        ascending = Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(args[args.Length - 1], 1, false);
                    }
                }
                if (hasOrder == false && args[args.Length - 1] != null && (Microsoft.VisualBasic.CompilerServices.Operators.CompareString(args[args.Length - 1].ToString(), "TRUE", false) == 0 || Microsoft.VisualBasic.CompilerServices.Operators.CompareString(args[args.Length - 1].ToString(), "FALSE", false) == 0))
                {
                    hasOrder = true;
                    ascending = (Microsoft.VisualBasic.CompilerServices.Operators.CompareString(args[args.Length - 1].ToString(), "TRUE", false) == 0);
                }
                // args[0] is the number to rank and joins the list only if it also appears among
                // the values.
                target = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(args[0]);
                var list = new List<double>();
                // The values run from args[1] to the last argument, or to the one before it when
                // an order flag was found, and non-numeric values are skipped.
                for (int i = 1; i <= Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(Microsoft.VisualBasic.CompilerServices.Operators.SubtractObject(args.Length, Interaction.IIf(hasOrder, 2, 1))); i++)
                {
                    if (Microsoft.VisualBasic.CompilerServices.Versioned.IsNumeric(args[i]))
                    {
                        list.Add(Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(args[i]));
                    }
                }
                // Sorting ascending and then reversing gives the default descending order.
                list.Sort();
                if (!ascending)
                {
                    list.Reverse();
                }
                // IndexOf finds the first exact match, so tied values share the better rank.
                // Example: target 5 with values 3, 5, 5, 8 sorted descending as 8, 5, 5, 3 gives
                // rank 2. A target absent from the values returns "".
                if (list.Contains(target))
                {
                    result = list.IndexOf(target) + 1;
                    return result;
                }
                result = "";
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Exception base_Exception_ = ex;
                result = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return result;
        }


        /// <summary>
        /// Writes mny using the numerals in nm. If fmt is exactly "[dbnum2]" in any letter case,
        /// the number is spelled out digit by digit with place names from unit. Any other fmt has
        /// the tag removed and goes through Strings.Format, and then its ASCII digits are swapped
        /// for nm. Any exception returns "".
        /// </summary>
        public object FmtDbnum(double mny, string fmt)
        {

            // kurai records that zero digits have been passed and not yet written, so a run of
            // zeros collapses into a single nm[0] before the next non-zero digit.
            bool kurai = default;
            object result;
            // nm[d] is the numeral written for digit d.
            string[] nm = new string[]
            {
                "零",
                "壹",
                "贰",
                "叁",
                "肆",
                "伍",
                "陆",
                "柒",
                "捌",
                "玖"
            };
            // unit[p] is the place name for the digit p places left of the ones digit. Index 0 is
            // empty, and indices 4 and 8 are the group boundaries the emitting loop treats
            // specially. Its thirteen entries limit the whole part to 13 digits.
            string[] unit = new string[]
            {
                "",
                "拾",
                "佰",
                "仟",
                "万",
                "拾",
                "佰",
                "仟",
                "亿",
                "拾",
                "佰",
                "仟",
                "万"
            };
            string output = "";
            string fractionDigit = "";
            try
            {
                // ToLower makes the match case-insensitive, but the whole string must be the tag,
                // so "[DBNUM2]0.00" goes to the else branch. A null fmt throws and returns "".
                if (Microsoft.VisualBasic.CompilerServices.Operators.CompareString(fmt.ToLower(), "[dbnum2]", false) == 0)
                {
                    if (mny == 0.0)
                    {
                        result = nm[0];
                        return result;
                    }
                    bool isNegative = mny < 0.0;
                    mny = Math.Abs(mny);
                    // dInt holds the whole part. dFraction keeps the text from the "." onward, dot
                    // included, taken from the string form of the absolute value.
                    var dInt = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(INT(new object[]
    {
        mny
    }));
                    string dFraction = mny.ToString();

                    // 小数点以下
                    if (dFraction.IndexOf(".") > -1)
                    {
                        dFraction = dFraction.Substring(dFraction.IndexOf("."));   // "."以降の文字列
                    }
                    else
                    {
                        dFraction = "";
                    }

                    // 小数点以上
                    if (dInt != 0.0)
                    {
                        output = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(dInt);
                        int length = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(LEN(new object[]
                        {
                            output
                        }));
                        // A whole part with more digits than unit has entries returns "".
                        if (length > 13)
                        {
                            result = "";
                            return result;
                        }
                        // Row 0 holds the digit character, row 1 its numeral and row 2 its place
                        // name, and column p is the digit p places left of the ones digit.
                        string[,] digitTable = new string[4, 21];
                        int position = -1;
                        string digit;
                        for (int j = length - 1; j >= 0; j += -1)
                        {
                            digit = output.Substring(j, 1);
                            if (Microsoft.VisualBasic.CompilerServices.Operators.CompareString(digit, ".", false) != 0)
                            {
                                position++;
                                digitTable[0, position] = digit;
                                digitTable[1, position] = nm[Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(digit)];
                                digitTable[2, position] = unit[position];
                            }
                        }
                        int topPosition = position;
                        output = "";
                        position = -1;
                        // Digits are emitted from the highest place down. A non-zero digit writes
                        // its numeral and place name. A zero only sets kurai, except at places 0,
                        // 4 and 8, where the group name is written if the last place written was
                        // not itself a group boundary.
                        for (int j = topPosition; j >= 0; j += -1)
                        {
                            if (Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(digitTable[0, j]) == 0)
                            {
                                kurai = true;

                                // Example: 100000 has a 1 at place 5 and zeros below it. Place 5
                                // writes nm[1] + unit[5]. The zero at place 4 writes unit[4]
                                // because position is 5. The zero at place 0 writes nothing,
                                // because position is then 4.
                                if (!(position == 0 | position == 4 | position == 8) && (j == 0 | j == 4 | j == 8))
                                {
                                    output += unit[j];
                                    position = j;
                                }
                            }
                            else
                            {
                                // Example: 10203 first writes nm[1] + unit[4]. After the zero at
                                // place 3 it writes nm[0] + nm[2] + unit[2], and after the zero at
                                // place 1 it writes nm[0] + nm[3] + unit[0].
                                if (kurai)
                                {
                                    output = output + nm[0] + digitTable[1, j] + digitTable[2, j];
                                    kurai = false;
                                }
                                else
                                {
                                    output = output + digitTable[1, j] + digitTable[2, j];
                                }
                                position = j;
                            }
                        }
                        if (kurai & position != 0)
                        {
                            output += unit[0];
                        }
                    }
                    else
                    {
                        // A value below 1, such as 0.5, writes nm[0] for the whole part.
                        output = nm[0];
                    }
                    if (isNegative)
                    {
                        // The minus sign goes in front of the whole part, and the fractional
                        // digits follow after it.
                        output = "-" + output;
                    }

                    // 小数点以下
                    if (Microsoft.VisualBasic.CompilerServices.Operators.CompareString(dFraction, "", false) == 0)
                    {
                        result = output;
                        return result;
                    }

                    // Each fractional character is written either as "." or as the nm of its
                    // digit, with no place names. Example: 12.05 ends with "." + nm[0] + nm[5].
                    foreach (var c in dFraction.ToCharArray())
                    {
                        fractionDigit = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(c);
                        if (Microsoft.VisualBasic.CompilerServices.Operators.CompareString(fractionDigit, ".", false) == 0)
                        {
                            output += ".";
                        }
                        else
                        {
                            output += nm[Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(fractionDigit)];
                        }
                    }
                    result = output;
                    return result;
                }
                else
                {
                    // Regex removes the tag in any letter case, and Strings.Format then renders
                    // mny with the remaining VB format.
                    fmt = Regex.Replace(fmt, @"\[dbnum2\]", "", RegexOptions.IgnoreCase);
                    fmt = Microsoft.VisualBasic.Strings.Format(mny, fmt);
                    int i = 0;
                    // Each ASCII digit from 0 to 9 is replaced by its nm numeral. The numerals
                    // contain no ASCII digits, so later passes never alter earlier replacements.
                    // Example: when Format gives "3.50", the result is nm[3] + "." + nm[5] +
                    // nm[0].
                    do
                    {
                        fmt = fmt.Replace(i.ToString(), nm[i]);
                        i++;
                    } while (i <= 9);
                    result = fmt;
                    return result;
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Exception base_Exception_ = ex;
                result = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return result;
        }


        /// <summary>
        /// SUBSTITUTE 文字列中の検索文字列を置換文字列に置き換える。置換対象を指定した場合はその番目のみ置き換える
        /// </summary>
        /// <param name="args">指定する多数の引数</param>
        /// <returns>SUBSTITUTEオブジェクト</returns>
        public object SUBSTITUTE(params object[] args)
        {
            int position=0;
            object result;
            int occurrenceLimit;
            string source = "";
            try
            {
                // With fewer than three arguments the indexing throws and the result is "".
                source = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]);
                string oldValue = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[1]);
                string newValue = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[2]);
                int occurrence = 0;
                // The occurrence number is optional, and a missing or null fourth argument leaves
                // 0, which means every match.
                if (args.Length > 3 && args[3] != null)
                {
                    occurrence = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[3]);
                }
                // An empty search text returns the source unchanged.
                if (string.IsNullOrEmpty(oldValue))
                {
                    result = source;
                    return result;
                }
                else if (occurrence == 0)
                {
                    result = source.Replace(oldValue, newValue);
                    return result;
                }
                else
                {
                    occurrenceLimit = occurrence;
                    // The loop finds the occurrence-th match, starting each search just past the
                    // previous match, so matches never overlap. Example: "aaaa" with "aa" replaced
                    // by "b" and occurrence 2 finds 0 and then 2, and returns "aa" + "b" + "" =
                    // "aab".
                    checked
                    {
                        int lastOccurrence = occurrenceLimit;
                        // A negative occurrence skips the loop, and too few matches also end it;
                        // both return the source unchanged.
                        for (int i = 1; i <= lastOccurrence; i++)
                        {
                            position = source.IndexOf(oldValue, position);
                            if (position < 0)
                            {
                                result = source;
                                return result;
                            }
                            if (i == occurrence)
                            {
                                result = source.Substring(0, position) + newValue + source.Substring(position + oldValue.Length);
                                return result;
                            }
                            position += oldValue.Length;
                        }
                    }
                    result = source;
                    return result;
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Exception base_Exception_ = ex;
                result = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return result;
        }


        /// <summary>
        /// DOLLAR 数値を金額形式の文字列にします
        /// </summary>
        /// <param name="args">指定する多数の引数</param>
        /// <returns>DOLLARオブジェクト</returns>
        public object DOLLAR(params object[] args)
        {
            object result;
            long step;
            double amount;
            int places;
            string pattern = "#,##0";
            try
            {
                // args[0] must convert to double, and places defaults to 2 when args[1] is missing
                // or null.
                amount= Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(args[0]);
                places = 2;
                if (args.Length > 1 && args[1] != null)
                {
                    places = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[1]);
                }
                if (places > 0)
                {
                    // Math.Round with a digit count rounds halves to the even digit, so 0.125 to
                    // two places gives 0.12. A count above 15 throws and returns "".
                    amount = Math.Round(amount, places);
                }
                else
                {
                    // For places of 0 or below, the value is rounded to the nearest 10^(-places)
                    // by scaling with step = 10^|places - 1| and rounding to one decimal. Example:
                    // places 0 gives step 10, so 1234.56 becomes 123.456, then 123.5, then 1235.
                    // Places -1 gives step 100 and 1230.
                    step = Convert.ToInt64(Math.Round(Math.Pow(10, Math.Abs(places - 1))));

                    amount = Math.Round(amount / step, 1) * step;
                }
                if (places > 0)
                {
                    // Positive places add that many fixed decimals, so places 2 gives "#,##0.00";
                    // for 0 or below the pattern stays "#,##0".
                    pattern = pattern + "." + "".PadRight(places, '0');
                }
                // The currency sign goes in front of the grouped text. Example: with places 2,
                // 1234.5 formats as "1,234.50" in a culture that groups with commas and uses a
                // dot.
                result = "¥" + Microsoft.VisualBasic.Strings.Format(amount, pattern);
                return result;
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Exception base_Exception_ = ex;
                result = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return result;
        }
        /// <summary>
        /// 複数の文字列を結合する。 空の文字列は無視する。
        /// </summary>
        /// <param name="args">指定する多数の引数,指定された区切り記号, TRUE の場合は空の文字列を無視する, 結合するテキスト項目</param>
        /// <returns>文字列結合オブジェクト、エラーなら空白</returns>
        public object TEXTJOIN(params object[] args)
        {
            object result;
            try
            {
                // args[0] is the separator and args[1] the ignore-empty flag, converted by VB
                // rules so the strings "TRUE" and "FALSE" are accepted. The items are args[2]
                // through args[Length - 2], so the final element is not joined.
                string separator = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]);
                bool ignoreEmpty = true;
                ignoreEmpty = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean(args[1]);
                string joined = "";
                bool started = false;
                unchecked
                {
                    int lastItem = args.Length - 2;
                    for (int i = 2; i <= lastItem; i++)
                    {
                        // Example: args = {",", true, "a", "", "b", x} joins "a,b"; with the flag
                        // false the empty item is kept and the result is "a,,b".
                        if (ignoreEmpty == false || string.IsNullOrEmpty(Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[i])) == false)
                        {
                            // The separator goes before every included item except the first one.
                            if (started)
                            {
                                joined += separator;
                            }
                            started = true;
                            // ConcatenateObject appends the item's text form. With fewer than two
                            // arguments, the reads above throw and the result is "".
                            joined =  Microsoft.VisualBasic.CompilerServices.Conversions.ToString(Microsoft.VisualBasic.CompilerServices.Operators.ConcatenateObject(joined,args[i]));
                        }
                    }
                }
                result = joined;
                return result;
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Exception base_Exception_ = ex;
                result = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// 文字列中の文字数をバイト数で返す
        /// </summary>
        /// <param name="args">文字列の範囲</param>
        /// <returns>文字の範囲オブジェクト、エラーなら空白</returns>
        public object LENB(params object[] args)
        {
            object result;
            string source;
            int byteCount = 0;
            try
            {
                source = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]);
                checked
                {
                    int lastIndex = source.Length - 1;
                    // Each UTF-16 code unit above 255 counts 2 and every other counts 1. Example:
                    // "a" followed by one hiragana character gives 1 + 2 = 3, and a character
                    // outside the Basic Multilingual Plane is two surrogate units and counts 4.
                    for (int i = 0; i <= lastIndex; i++)
                    {
                        byteCount = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(Microsoft.VisualBasic.CompilerServices.Operators.AddObject(byteCount, Interaction.IIf(System.Convert.ToInt32(source[i]) > 255, 2, 1)));
                    }
                }
                result = byteCount;
                return result;
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Exception base_Exception_ = ex;
                result = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return result;
        }
        /// <summary>
        /// 文字列の指定範囲の文字列を返す
        /// </summary>
        /// <param name="args">文字列と文字数</param>
        /// <returns>文字の範囲オブジェクト、エラーなら空白</returns>
        public object LEFT1(params object[] args)
        {
            object result;
            string source;
            // count defaults to 1 when args[1] is missing or null.
            int count = 1;
            try
            {
                source = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(args[0]);
                if (args.Length > 1 && args[1] != null)
                {
                    count = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(args[1]);
                }
                // Math.Min makes a count past the end return the whole text, so "abc" with 5 gives
                // "abc"; a negative count makes Substring throw and the result is "".
                result = source.Substring(0, Math.Min(source.Length, count));
                return result;
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Exception base_Exception_ = ex;
                result = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return result;
        }

    }
}
