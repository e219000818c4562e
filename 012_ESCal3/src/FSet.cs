/*
 * Implements formula functions that each take a loose params object array and return a string, a
 * number or one of the arguments: amounts written in Chinese capital numerals, delimiter joining,
 * pinyin initials, Base64 text, IFS/IF selection, and sum, average and count. Several functions
 * first pass a value through modGen.getNoDblmarkStr, which rewrites it by reference, and then
 * branch on whether it returned 1, so the same text can be handled differently depending on that
 * result. SUM, AVERAGE, AVERAGEA, COUNT, ESF_Combine and IF1 never read the element at
 * UBound(args): their loops and position checks stop one short of it. Many functions catch
 * exceptions, set and clear ProjectData's error state, and return an empty string or 0 instead of
 * throwing.
 */
using System;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.International.Converters.PinYinConverter;

namespace ESCal3
{
	public partial class FSet
	{

        #region ----------------------md插入相关函数------------------------

        public FSet()
        {
        }

        /// <summary>
        /// Turns an amount in args[0] into Chinese capital money text. It has three stages: the
        /// integer part, built digit by digit from a position table, then a jiao/fen tail, then an
        /// optional 负 prefix. Any early exit or exception returns an empty string.
        /// </summary>
        public string ESF_mnyToCap(params object[] args)
        {
            string functionReturnValue = null;
            string strDst = "";

            strDst = Conversions.ToString(args[0]);

            // Numeric text goes straight to the conversion. Other text is only accepted when
            // modGen.getNoDblmarkStr returns 1, and the rewritten text is then used. Any other
            // return value ends the call with an empty string.
            if (!Versioned.IsNumeric(strDst))
            {
                object objDst = strDst;
                int nMark = modGen.getNoDblmarkStr(ref objDst);
                strDst = Conversions.ToString(objDst);
                if (nMark != 1)
                {
                    functionReturnValue = "";
                    goto ESF_mnyToCap_EXIT;
                }
            }

            // Text that passed the check but still cannot be read as a double throws here, before
            // the try block, so the exception reaches the caller and is not turned into an empty
            // string.
            double dblmny = Conversions.ToDouble(strDst);

            string[] cNumData = new string[11];

            cNumData[0] = "零";
            cNumData[1] = "壹";
            cNumData[2] = "贰";
            cNumData[3] = "叁";
            cNumData[4] = "肆";
            cNumData[5] = "伍";
            cNumData[6] = "陆";
            cNumData[7] = "柒";
            cNumData[8] = "捌";
            cNumData[9] = "玖";

            // The index is the digit position counted from the right: 0 is the units place 元, and
            // 4 and 8 are the group units 万 and 亿. Thirteen entries cover thirteen integer digits,
            // which is why longer integer parts are rejected below.
            string[] cUnitData = new string[13];

            cUnitData[0] = "元";
            cUnitData[1] = "拾";
            cUnitData[2] = "佰";
            cUnitData[3] = "仟";
            cUnitData[4] = "万";
            cUnitData[5] = "拾";
            cUnitData[6] = "佰";
            cUnitData[7] = "仟";
            cUnitData[8] = "亿";
            cUnitData[9] = "拾";
            cUnitData[10] = "佰";
            cUnitData[11] = "仟";
            cUnitData[12] = "万";

            try
            {
                // Zero gets a fixed full form, 零元零角零分, and skips the table logic below.
                if (dblmny == 0)
                {
                    functionReturnValue = cNumData[0] + cUnitData[0] + cNumData[0] + "角" + cNumData[0] + "分";
                    goto ESF_mnyToCap_EXIT;
                }

                bool IsNegative = dblmny < 0;

                // Rounding to two decimals happens before the integer and cent parts are split.
                // This keeps the cent value at no more than 99. The sign is kept only in
                // IsNegative.
                dblmny = Math.Abs(Math.Round(dblmny,2));

                double dblInt = Conversions.ToDouble(INT(dblmny));

                // The cent count is 0 to 99. For 3.05, dblInt is 3 and iPart is 5.
                int iPart = (int)Math.Round((dblmny - dblInt) * 100);

                strDst = "";

                if (dblInt != 0)
                {
                    strDst = Conversions.ToString(dblInt);

                    int nLength = Conversions.ToInteger(LEN(strDst));

                    // More than 13 digits would index past cUnitData, so the call returns an empty
                    // string instead.
                    if (nLength > 13)
                    {
                        functionReturnValue = "";
                        goto ESF_mnyToCap_EXIT;
                    }

                    string[,] digitTable = new string[4, 21];

                    int nLine = -1;

                    // Fills the table from the rightmost character, so column n holds the digit at
                    // position n from the right. For "120", column 0 is 0, column 1 is 2 and
                    // column 2 is 1.
                    for (int i = nLength - 1; i >= 0; i += -1)
                    {
                        string strChar = strDst.Substring(i, 1);

                        // A "." is skipped without taking a column, so positions are counted over
                        // digits only.
                        if (Operators.CompareString(strChar, ".", false) != 0)
                        {

                            nLine += 1;

                            digitTable[0, nLine] = strChar;//相应数位的数值
                            digitTable[1, nLine] = cNumData[Conversions.ToInteger(strChar)];//相应数位的壹贰叁
                            digitTable[2, nLine] = cUnitData[nLine];//相应数位的十百仟

                        }
                    }

                    int nMaxLine = nLine;

                    strDst = "";

                    nLine = -1;

                    // IsZero is true while one or more zero digits have been seen since the last
                    // nonzero digit was written. nLine holds the position of the last thing
                    // appended, or -1 if nothing has been appended yet.
                    bool IsZero = false;

                    //从高位到低位处理
                    for (int i = nMaxLine; i >= 0; i += -1)
                    {
                        int nNum = Conversions.ToInteger(digitTable[0, i]);

                        if (nNum == 0)
                        {
                            //遇到0
                            IsZero = true;

                            // A zero at a group position (0 元, 4 万, 8 亿) still writes that group's
                            // unit, unless the last thing written was itself a group unit. For
                            // 100000, position 5 writes 壹拾. The zero at position 4 then writes 万
                            // and sets nLine to 4, so the zero at position 0 writes nothing. The
                            // check after the loop then adds 元, giving 壹拾万元.
                            if (!(nLine == 0 | nLine == 4 | nLine == 8) && ((i == 0 | i == 4 | i == 8)))
                            {

                                strDst = strDst + cUnitData[i];

                                nLine = i;
                            }
                        }
                        else
                        {
                            // A run of zeros becomes a single 零 before the next nonzero digit. For
                            // 10005, position 4 writes 壹万, positions 3 to 1 only set IsZero, and
                            // position 0 writes 零伍元. The result is 壹万零伍元.
                            if (IsZero)
                            {
                                strDst = strDst + cNumData[0] + digitTable[1, i] + digitTable[2, i];
                                IsZero = false;
                            }
                            else
                            {
                                strDst = strDst + digitTable[1, i] + digitTable[2, i];
                            }

                            nLine = i;

                        }
                    }

                    // When the amount ends in zeros and 元 has not yet been written, 元 is added
                    // here. For 120, the final zero is at position 0, so the loop itself appends 元
                    // and sets nLine to 0, and this step adds nothing.
                    if (IsZero & nLine != 0)
                    {
                        strDst = strDst + cUnitData[0];
                    }

                }

                string strCentRumble = "";

                // With no cents, 整 is added only when there is an integer part. An amount that
                // rounds to 0.00 therefore leaves both parts empty.
                if ((iPart == 0))
                {
                    //整
                    if (Operators.CompareString(strDst, "", false) != 0)
                    {
                        strCentRumble = "整";
                    }
                }
                else
                {
                    strCentRumble = "";

                    // fenDigit is the fen digit and iPart becomes the jiao digit. For 30 cents, fenDigit = 0
                    // and iPart = 3, giving 叁角整.
                    int fenDigit = iPart % 10;
                    iPart = iPart / 10;

                    if (fenDigit == 0)
                    {
                        strCentRumble = "整";
                    }
                    else
                    {
                        strCentRumble = cNumData[fenDigit] + "分";
                    }

                    // When there is no jiao digit, 零 is placed between a non-empty integer part
                    // and the fen digit. For 3.05 this gives 叁元零伍分. For 0.05 the integer part is
                    // empty, so the result is just 伍分.
                    if (iPart == 0)
                    {
                        if (Operators.CompareString(strDst, "", false) != 0)
                        {
                            strCentRumble = "零" + strCentRumble;
                        }
                    }
                    else
                    {
                        strCentRumble = cNumData[iPart] + "角" + strCentRumble;
                    }
                }

                // For an amount such as 0.001, which is nonzero but rounds to 0.00, both parts are
                // empty, so the result is an empty string. The 负 prefix below is then skipped as
                // well.
                if (Operators.CompareString(strDst, "", false) == 0)
                {
                    strDst = strCentRumble;
                }
                else
                {
                    strDst = strDst + strCentRumble;
                }

                //负
                if (IsNegative & Operators.CompareString(strDst, "", false) != 0)
                {

                    strDst = "负" + strDst;

                }


                functionReturnValue = strDst;
            }
            catch (Exception ex)
            {
                // Any exception in the formatting steps turns the result into an empty string. The
                // project error state is set and cleared here.
                ProjectData.SetProjectError(ex);

                functionReturnValue = "";
                ProjectData.ClearProjectError();

            }

        ESF_mnyToCap_EXIT:
            ;
            return functionReturnValue;

        }


        /// <summary>
        /// Returns the English words for 1 to 99 by indexing the table. Both 0 and values outside
        /// that range give an empty string, so words[0] is never returned.
        /// </summary>
        private string From1To99(int i)
        {
            string[] words = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
                                "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen", "twenty",
                                "twenty one", "twenty two", "twenty three", "twenty four", "twenty five", "twenty six", "twenty seven", "twenty eight", "twenty nine", "thirty",
                                "thirty one", "thirty two", "thirty three", "thirty four", "thirty five", "thirty six", "thirty seven", "thirty eight", "thirty nine","forty",
                                "forty one", "forty two", "forty three", "forty four", "forty five", "forty six", "forty seven", "forty eight", "forty nine","fifty",
                                "fifty one", "fifty two", "fifty three", "fifty four", "fifty five", "fifty six", "fifty seven", "fifty eight", "fifty nine","sixty",
                                "sixty one", "sixty two", "sixty three", "sixty four", "sixty five", "sixty six", "sixty seven", "sixty eight", "sixty nine","seventy",
                                "seventy one", "seventy two", "seventy three", "seventy four", "seventy five", "seventy six", "seventy seven", "seventy eight", "seventy nine","eighty",
                                "eighty one", "eighty two", "eighty three", "eighty four", "eighty five", "eighty six", "eighty seven", "eighty eight", "eighty nine","ninety",
                                "ninety one", "ninety two", "ninety three", "ninety four", "ninety five", "ninety six","ninety seven", "ninety eight","ninety nine"};
            string word = "";
            if (i > 0 && i < 100)
            {
                word = words[i];
            }
            return word;
        }




        /// <summary>
        /// Joins arguments with a delimiter. The delimiter is args[nmax - 1], and the pieces are
        /// args[0] to args[nmax - 2]. args[nmax] itself is not read. Every value is passed through
        /// modGen.getNoDblmarkStr before use.
        /// </summary>
        public object ESF_Combine(params object[] args)
        {
            ProjectData.ClearProjectError();

            object functionReturnValue = null;

            try
            {
                string ret = "";
                string piece = "";

                //页面的函数参数写法，则是将多个参数放入数组，判断是否为数组
                if (!Information.IsArray(args))
                {
                    //不是的话，直接返回空字符串
                    functionReturnValue = "";
                    goto ESF_Combine_EXIT;
                }

                int nmax = Information.UBound(args, 1);

                // A single element, or none, gives an empty string. With exactly two elements, the
                // first one is returned after getNoDblmarkStr, and no delimiter is involved.
                if (nmax < 1)
                {
                    //判断数组长度
                    functionReturnValue = "";
                    goto ESF_Combine_EXIT;
                }
                else if (nmax < 2)
                {
                    //如果数组长度是1，返回第一个参数
                    object firstStripped = Conversions.ToString(args[0]);
                    modGen.getNoDblmarkStr(ref firstStripped);
                    ret = Conversions.ToString(firstStripped);
                    functionReturnValue = ret;
                    goto ESF_Combine_EXIT;
                }

                //获取最后一个数组参数
                string last = Conversions.ToString(args[nmax - 1]);
                object lastStripped = last;
                modGen.getNoDblmarkStr(ref lastStripped);
                last = Conversions.ToString(lastStripped);

                //数组参数长度减2
                int lastPiece = nmax - 2;

                for (int i = 0; i <= lastPiece; i++)
                {
                    object pieceStripped = Conversions.ToString(args[i]);
                    modGen.getNoDblmarkStr(ref pieceStripped);
                    piece = Conversions.ToString(pieceStripped);
                    // Empty pieces are skipped completely, so no double delimiter appears and none
                    // leads the result. With pieces {"a", "", "b"} and delimiter ",", the result
                    // is "a,b".
                    if (Operators.CompareString(piece, "", false) != 0)
                    {
                        if (Operators.CompareString(ret, "", false) == 0)
                        {
                            ret = piece;
                        }
                        else
                        {
                            //将array[0]+最后一个参数+array[1]+最后一个参数+array[2]+···拼接返回
                            ret = ret + last + piece;
                        }
                    }
                }

                functionReturnValue = ret;
            }
            catch (Exception projectError)
            {
                // Any exception gives an empty string instead of a partial join.
                ProjectData.SetProjectError(projectError);
                functionReturnValue = "";
                ProjectData.ClearProjectError();
            }

        ESF_Combine_EXIT:;

            //返回拼接后的字符串
            //例如array={"anb","cnd","xny"},dlm="NO."，返回值：anbNO.cndNO.xny
            return functionReturnValue;
        }

        /// <summary>
        /// 转拼音
        ///  Plus TASK-1912 2022-02-15
        /// </summary>
        /// <param name="args">字符串, 位数</param>
        /// <returns>转拼音后字符</returns>
        public object ESF_pinyin(params object[] args)
        {
            // Builds pinyin initials for the first nPinside characters of args[0]. Each character
            // is taken from ExceptWord if it is listed there. Otherwise it is the first letter of
            // the first reading that ChineseChar reports. If that fails, the character itself is
            // kept.
            object functionReturnValue = null;

            if (!Information.IsArray(args))
            {
                functionReturnValue = "";
            }
            else
            {
                string argText = Conversions.ToString(args[0]);
                object objStr = argText;
                modGen.getNoDblmarkStr(ref objStr);
                argText = Conversions.ToString(objStr);
                string source = argText;

                // 是否有第二个参数
                int nPinside;
                // A second argument is only read when the array has three or more elements,
                // matching the pattern where the final element is not part of the data.
                if (Information.UBound(args, 1) < 2)
                {
                    nPinside = 0; // 没有参数二
                }
                else
                {
                    // 有参数二
                    argText = Conversions.ToString(args[1]);
                    objStr = argText;
                    modGen.getNoDblmarkStr(ref objStr);
                    argText = Conversions.ToString(objStr);
                    if (!Versioned.IsNumeric(argText))
                    {
                        nPinside = 0; // 参数二非数字
                    }
                    else
                    {
                        // A numeric second argument is truncated through INT. Non-numeric,
                        // missing, zero or negative values all fall back to the full length, as
                        // handled below.
                        nPinside = Conversions.ToInteger(INT(argText));
                    }
                }

                if (nPinside <= 0)
                {
                    nPinside = Conversions.ToInteger(LEN(source)); // 如果没有，默认全都转换
                }

                // A count larger than the text is clamped to the text length. This keeps
                // Strings.Mid inside the string, because the loop below runs from 1 to nPinside.
                if (Operators.ConditionalCompareObjectGreater(nPinside, LEN(source), false))
                {
                    nPinside = Conversions.ToInteger(LEN(source)); // 修正
                }

                string character = "", szPinyin = "", szResult = "";

                for (int i = 1; i <= nPinside; ++i)
                {
                    try
                    {
                        // Strings.Mid is 1-based, so i starts at 1.
                        character = Strings.Mid(source, i, 1);
                        // 字典排查
                        szPinyin = ExceptWord(character);
                        // 如果字典没有
                        if (Operators.CompareString(szPinyin, "", false) == 0)
                        {
                            // Only characters missing from ExceptWord reach the converter. A
                            // character it cannot handle throws, and the catch keeps that
                            // character unchanged. The remaining characters are still processed.
                            ChineseChar chineseChar = new ChineseChar(Conversions.ToChar(character));

                            // 取第一个读音的首字母
                            string reading = chineseChar.Pinyins[0].ToString();
                            if (!string.IsNullOrEmpty(reading))
                            {
                                szPinyin = reading.Substring(0, 1);
                            }
                            else
                            {
                                szPinyin = character;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        szPinyin = character;
                        // 如果输入非字符
                        ProjectData.ClearProjectError();
                    }

                    // Each character adds exactly one entry, either an initial or the character
                    // itself, so the result has the same length as the converted prefix.
                    szResult += szPinyin;
                }

                functionReturnValue = szResult;
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Fixed lookup from single characters to uppercase initials. These entries take priority
        /// over the converter in ESF_pinyin. Each character matches at most one test. An empty
        /// result tells the caller to use ChineseChar instead.
        /// </summary>
        private static string ExceptWord(string word)
        {
            string initial = "";

            if (Operators.CompareString(word, "合", false) == 0)
                initial = "H";
            if (Operators.CompareString(word, "期", false) == 0)
                initial = "Q";
            if (Operators.CompareString(word, "广", false) == 0)
                initial = "G";
            if (Operators.CompareString(word, "无", false) == 0)
                initial = "W";
            if (Operators.CompareString(word, "石", false) == 0)
                initial = "S";
            if (Operators.CompareString(word, "其", false) == 0)
                initial = "Q";
            if (Operators.CompareString(word, "区", false) == 0)
                initial = "Q";
            if (Operators.CompareString(word, "单", false) == 0)
                initial = "D";
            if (Operators.CompareString(word, "家", false) == 0)
                initial = "J";
            if (Operators.CompareString(word, "红", false) == 0)
                initial = "H";
            if (Operators.CompareString(word, "邢", false) == 0)
                initial = "X";
            if (Operators.CompareString(word, "强", false) == 0)
                initial = "Q";
            if (Operators.CompareString(word, "厂", false) == 0)
                initial = "C";
            if (Operators.CompareString(word, "招", false) == 0)
                initial = "Z";
            if (Operators.CompareString(word, "贾", false) == 0)
                initial = "J";
            if (Operators.CompareString(word, "许", false) == 0)
                initial = "X";
            if (Operators.CompareString(word, "奇", false) == 0)
                initial = "Q";
            if (Operators.CompareString(word, "系", false) == 0)
                initial = "X";
            if (Operators.CompareString(word, "齐", false) == 0)
                initial = "Q";
            if (Operators.CompareString(word, "种", false) == 0)
                initial = "Z";
            if (Operators.CompareString(word, "耙", false) == 0)
                initial = "P";
            if (Operators.CompareString(word, "万", false) == 0)
                initial = "W";
            if (Operators.CompareString(word, "殖", false) == 0)
                initial = "Z";
            if (Operators.CompareString(word, "选", false) == 0)
                initial = "X";
            if (Operators.CompareString(word, "骑", false) == 0)
                initial = "Q";
            if (Operators.CompareString(word, "适", false) == 0)
                initial = "S";
            if (Operators.CompareString(word, "弄", false) == 0)
                initial = "N";
            if (Operators.CompareString(word, "鸟", false) == 0)
                initial = "N";
            if (Operators.CompareString(word, "炔", false) == 0)
                initial = "Q";
            if (Operators.CompareString(word, "蜗", false) == 0)
                initial = "W";
            if (Operators.CompareString(word, "虾", false) == 0)
                initial = "X";

            return initial;
        }

        /// <summary>
        /// Base64转换方法
        ///  Plus TASK-2943 2022-02-18
        /// </summary>
        /// <param name="args">字符串</param>
        /// <returns></returns>
        public object ESF_Base64(params object[] args)
        {
            // Encodes args[0], after getNoDblmarkStr, as UTF-8 bytes in Base64. For "ab" the
            // result is "YWI=". Empty or null text gives an empty string. There is no try block,
            // so conversion errors reach the caller.
            object functionReturnValue = null;

            if (!Information.IsArray(args))
            {
                functionReturnValue = "";
            }
            else
            {
                string argText = Conversions.ToString(args[0]);
                object objStr = argText;
                modGen.getNoDblmarkStr(ref objStr);
                argText = Conversions.ToString(objStr);
                string source = argText;
                if (string.IsNullOrEmpty(source))
                {
                    functionReturnValue = "";
                }
                else
                {
                    functionReturnValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(source));
                }
            }

            return functionReturnValue;
        }

        /// <summary>
        /// IFS函数
        /// </summary>
        public object IFS(params object[] args)
        {
            // Reads the arguments as (condition, value) pairs and returns the value of the first
            // pair whose condition is true. For an odd count, the last unpaired element is never
            // read.
            object functionReturnValue = "";
            if (Information.IsArray(args))
            {
                try
                {
                    int lastCondition = args.Length - 2;
                    for (int i = 0; i <= lastCondition; i += 2)
                    {
                        object condition = args[i];
                        // The lowercase form is fetched through late binding so that any argument
                        // type can be compared as text. Both the lowercased form and the raw
                        // condition are tested below.
                        object lowered = NewLateBinding.LateGet(null, typeof(Strings), "LCase", new object[] { condition }, null, null, null);

                        //判断表达式
                        if (Operators.ConditionalCompareObjectEqual(lowered, "\"true\"", false) ||
                            Operators.ConditionalCompareObjectEqual(lowered, "true", false) ||
                            Operators.ConditionalCompareObjectEqual(condition, true, false) ||
                            Operators.ConditionalCompareObjectEqual(condition, "1", false))
                        {
                            functionReturnValue = args[i + 1];
                            goto IADD_EXIT;
                        }
                    }
                    // No matching pair gives an empty string, not null.
                    functionReturnValue = "";
                }
                catch (Exception ex)
                {
                    // An exception while evaluating any pair gives an empty string for the whole
                    // call, rather than skipping just that pair.
                    ProjectData.SetProjectError(ex);
                    functionReturnValue = "";
                    ProjectData.ClearProjectError();
                }
            }
        IADD_EXIT:;
            return functionReturnValue;
        }


        /// <summary>
        /// IF1处理，多个参数散开传值的写法
        /// </summary>
        public object IF1(params object[] args)
        {
            // IF with its arguments passed separately. args[0] is the condition, args[1] is the
            // value when it is true, and args[2] is the value when it is false. The element at
            // UBound is not used as a value.
            ProjectData.ClearProjectError();
            object functionReturnValue = "";
            try
            {
                if (!Information.IsArray((object)args))
                {
                    functionReturnValue = (object)"";
                    goto IADD_EXIT;
                }

                int nPos = Information.UBound(args, 1);

                //长度不大于1，返回""
                if (nPos <= 1)
                {
                    functionReturnValue = (object)"";
                    goto IADD_EXIT;
                }

                //判断表达式
                if (Operators.ConditionalCompareObjectEqual(NewLateBinding.LateGet(null, typeof(Strings), "LCase", new object[1] { args[0] }, null, null, null), (object)"\"true\"", TextCompare: false))
                {
                    goto IADD_L2;
                }

                //判断表达式
                if (Operators.ConditionalCompareObjectEqual(NewLateBinding.LateGet(null, typeof(Strings), "LCase", new object[1] { args[0] }, null, null, null), (object)"true", TextCompare: false))
                {
                    goto IADD_L2;
                }

                //判断表达式
                if (Operators.ConditionalCompareObjectEqual(args[0], (object)true, false))
                {
                    goto IADD_L2;
                }

                //判断表达式
                if (Operators.ConditionalCompareObjectEqual(args[0], (object)"1", false))
                {
                    goto IADD_L2;
                }

                // With exactly three elements there is no false branch, because the last element
                // is the one that is not read. A false condition then returns Boolean false, not a
                // string. IF1("0", "a", x) gives false, and IF1("0", "a", "b", x) gives "b".
                if (nPos == 2)
                {
                    //返回false
                    functionReturnValue = (object)false;
                    goto IADD_EXIT;
                }

                //返回第三个参数
                functionReturnValue = args[2];
                goto IADD_EXIT;

            IADD_L2:
                //返回第二个参数
                functionReturnValue = args[1];
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                functionReturnValue = (object)"";
                ProjectData.ClearProjectError();
            }
        IADD_EXIT:;
            return functionReturnValue;
        }


        /// <summary>
        /// 表达式中添加双引号
        /// </summary>
        /// <param name="c"></param>
        /// <param name="cal"></param>
        /// <returns></returns>
        private string ExpAddDblmark(string c, Calculator cal)
        {
            string functionReturnValue = null;
            string ops = "", seg = "";

            //2个及以上字符
            if (Strings.InStr(c, "\"\"", CompareMethod.Binary) > 0)
            {
                // Doubled quotes are collapsed to single quotes before the operator is split off,
                // so later checks see the collapsed text.
                c = Strings.Replace(c, "\"\"", "\"", 1, -1, CompareMethod.Binary);
            }

            //2个及以上字符
            if (Operators.ConditionalCompareObjectGreater((object)LEN((object)c), (object)2, false))
            {
                ops = Strings.Left(c, 2);

                // The two-character operators <>, >= and <= are only checked when the text is
                // longer than two characters. Otherwise the first character is taken as the
                // operator. Text shorter than two characters leaves ops and seg empty, so c is
                // returned unchanged.
                if ((Operators.CompareString(ops, "<>", false) == 0) | (Operators.CompareString(ops, ">=", false) == 0) | (Operators.CompareString(ops, "<=", false) == 0))
                {
                    seg = Strings.Mid(c, 3);
                }
                else
                {
                    ops = Strings.Left(c, 1);
                    seg = Strings.Mid(c, 2);
                }
            }
            else if (Operators.ConditionalCompareObjectEqual((object)LEN((object)c), (object)2, false))
            {
                ops = Strings.Left(c, 1);
                seg = Strings.Mid(c, 2);
            }

            //非数值,且参数2不为空
            if ((!(Versioned.IsNumeric(seg)) & (Operators.CompareString(seg, "", false) != 0)) && (Operators.CompareString(Strings.Left(seg, 1), "\"", false) != 0))
            {
                string segmentText = seg;
                Calculator calculator = cal;
                string scanText = seg;
                int nPos = 1;

                int preNPos = 0;

                // The operand is quoted only when the first token that getToken reads from
                // position 1 is the whole operand. An operand made of several tokens stays as it
                // is.
                if (Operators.CompareString(segmentText, calculator.getToken(scanText, nPos, ref preNPos), false) == 0)
                {
                    seg = "\"" + seg + "\"";
                    c = ops + seg;
                }
            }

            functionReturnValue = c;
            return functionReturnValue;
        }

        /// <summary>
        /// 将参数求和，可以散开参数传递
        /// </summary>
        public object SUM(params object[] args)
        {
            // Adds args[0] to args[nMax - 1]. Numbers are used as they are, "TRUE" and "FALSE"
            // (ignoring case and surrounding spaces) count as 1 and 0, and other text is first
            // passed through getNoDblmarkStr. Anything still not numeric is ignored. SUM("1",
            // "true", "abc", x) gives 2.
            object functionReturnValue = null;
            ProjectData.ClearProjectError();

            try
            {
                int nMax = Information.UBound(args, 1);
                string so;
                double dblRes = 0;

                int lastIndex = nMax - 1;

                for (int i = 0; i <= lastIndex; i++)
                {

                    so = Conversions.ToString(args[i]);
                    //非纯数值字符
                    if (!Versioned.IsNumeric(so))
                    {
                        //不问大小写去去空格等于TRUE
                        if (Operators.ConditionalCompareObjectEqual(TRIM(new object[] { Strings.UCase(so) }), "TRUE", false))
                        {
                            so = Conversions.ToString(1);
                        }
                        //不问大小写去去空格等于FALSE
                        else if (Operators.ConditionalCompareObjectEqual(TRIM(new object[] { Strings.UCase(so) }), "FALSE", false))
                        {
                            so = Conversions.ToString(0);
                        }
                        else
                        {
                            object objSo = so;
                            // If getNoDblmarkStr returns 1, its rewritten text is tested as a
                            // number. Otherwise the raw argument text is used again, which is
                            // usually still non-numeric and is therefore skipped.
                            int dblmark = modGen.getNoDblmarkStr(ref objSo);
                            so = Conversions.ToString(objSo); //获取传值所在的值
                            //无双引号
                            if (dblmark != 1)
                            {
                                so = Conversions.ToString(args[i]);   //表达式值
                            }
                        }
                    }

                    if (Versioned.IsNumeric(so))
                    {
                        dblRes += Conversions.ToDouble(so);
                    }
                }

                if (!Versioned.IsNumeric(dblRes))
                {
                    dblRes = 0;
                }


                functionReturnValue = dblRes;

            }
            catch (Exception ex)
            {
                // Any exception makes the whole sum 0.
                ProjectData.SetProjectError(ex);
                functionReturnValue = 0;
                ProjectData.ClearProjectError();

            }

            return functionReturnValue;

        }

        /// <summary>
        /// 将参数求平均值
        /// </summary>
        public object AVERAGE(params object[] args)
        {
            // Averages args[0] to args[nMax - 1], counting only values that add to the total.
            // Unlike AVERAGEA, TRUE and FALSE get no special handling here. No counted values
            // gives 0 instead of dividing by zero.
            object functionReturnValue = null;
            ProjectData.ClearProjectError();


            try
            {
                int nMax = Information.UBound(args, 1);
                string so;
                double dblRes = 0;
                int nCount = 0;

                int lastIndex = nMax - 1;

                for (int i = 0; i <= lastIndex; i++)
                {
                    so = Conversions.ToString(args[i]);
                    if (Versioned.IsNumeric(so))
                    {
                        dblRes += Conversions.ToDouble(so);
                        nCount += 1;
                    }
                    else
                    {
                        // Non-numeric text counts only when getNoDblmarkStr returns 1. Its
                        // rewritten text is then converted to a double. If that text is not
                        // numeric, the conversion throws, and the catch makes the whole result 0.
                        object objSo = so;
                        int dblmark = modGen.getNoDblmarkStr(ref objSo);
                        so = Conversions.ToString(objSo); //获取传值所在的值
                        if (dblmark == 1) //如果数值从单元格获取
                        {
                            dblRes += Conversions.ToDouble(so);  //先保存值
                            nCount += 1;  //参与计算的值的数量
                        }
                    }
                }

                if (nCount > 0)
                {
                    // For ("2", "4", x), the total is 6 and the count is 2, so the result is 3.
                    functionReturnValue = dblRes / nCount;
                    goto AVERAGE_EXIT;
                }

                functionReturnValue = 0;

            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                functionReturnValue = 0;
                ProjectData.ClearProjectError();

            }

        AVERAGE_EXIT:;
            //返回平均值
            return functionReturnValue;
        }

        /// <summary>
        /// 将参数求平均值 
        ///  Plus TASK-2922 2022/02/18
        /// </summary>
        public object AVERAGEA(params object[] args)
        {
            // Averages in the same way as SUM reads its values, so "TRUE" and "FALSE" count as 1
            // and 0 and increase the count. Values still non-numeric after conversion are left out
            // of both the total and the count. ("2", "true", x) gives (2 + 1) / 2 = 1.5.
            object functionReturnValue = null;
            ProjectData.ClearProjectError();

            try
            {
                int nMax = Information.UBound(args, 1);
                string so;
                double dblRes = 0;
                int nCount = 0;

                int lastIndex = nMax - 1;

                for (int i = 0; i <= lastIndex; i++)
                {
                    so = Conversions.ToString(args[i]);
                    if (!Versioned.IsNumeric(so))
                    {
                        //不问大小写去去空格等于TRUE
                        if (Operators.ConditionalCompareObjectEqual(TRIM(new object[] { Strings.UCase(so) }), "TRUE", false))
                        {
                            so = Conversions.ToString(1);
                        }
                        //不问大小写去去空格等于FALSE
                        else if (Operators.ConditionalCompareObjectEqual(TRIM(new object[] { Strings.UCase(so) }), "FALSE", false))
                        {
                            so = Conversions.ToString(0);
                        }
                        else
                        {
                            object objSo = so;
                            int dblmark = modGen.getNoDblmarkStr(ref objSo);
                            so = Conversions.ToString(objSo); //获取传值所在的值
                            //无双引号
                            if (dblmark != 1)
                            {
                                so = Conversions.ToString(args[i]);   //表达式值
                            }
                        }
                    }
                    if (Versioned.IsNumeric(so))
                    {
                        dblRes += Conversions.ToDouble(so);
                        nCount += 1;
                    }
                }

                // If nothing counted, the result is 0 rather than a division by zero.
                if (nCount > 0)
                {
                    functionReturnValue = dblRes / nCount;
                    goto AVERAGE_EXIT;
                }

                functionReturnValue = 0;

            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                functionReturnValue = 0;
                ProjectData.ClearProjectError();

            }

        AVERAGE_EXIT:;
            //返回平均值
            return functionReturnValue;
        }

        /// <summary>
        /// 统计参数中数值的个数
        ///  Plus TASK-2561 1/17/2022
        /// </summary>
        public object COUNT(params object[] args)
        {
            // Counts args[0] to args[nMax - 1]. An argument is counted when its text is numeric,
            // or when getNoDblmarkStr returns 1 for it, even if the rewritten text is not a
            // number. The rewritten text itself is not used further.
            object functionReturnValue = null;
            ProjectData.ClearProjectError();

            try
            {
                int nMax = Information.UBound(args, 1);
                string so;
                int nCount = 0;

                int lastIndex = nMax - 1;

                for (int i = 0; i <= lastIndex; i++)
                {

                    so = Conversions.ToString(args[i]);
                    if (Versioned.IsNumeric(so))
                    {
                        nCount += 1;
                    }
                    else
                    {
                        object objSo = so;
                        int dblmark = modGen.getNoDblmarkStr(ref objSo);
                        so = Conversions.ToString(objSo); //获取传值所在的值
                        if (dblmark == 1) //如果数值从单元格获取
                        {
                            nCount += 1;  //参与计算的值的数量
                        }
                    }
                }

                functionReturnValue = nCount;

            }
            catch (Exception ex)
            {
                // An exception during counting gives 0 instead of a partial count.
                ProjectData.SetProjectError(ex);
                functionReturnValue = 0;
                ProjectData.ClearProjectError();

            }

            return functionReturnValue;
        }
        #endregion
    }
}
