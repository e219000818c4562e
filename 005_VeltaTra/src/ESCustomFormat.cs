/*
 * Formats a text value with a spreadsheet-style format string. GetCustumFormat is the entry point:
 * a format starting with '@' embeds the text, date-like text goes through the date branch, and
 * numeric text goes to numberFormat. numberFormat picks a section by the value's sign and hands it
 * to createTerminalFormat, which builds the digits with toScientific, addSeparators and
 * injectIntoFormat. When a date format starts with [DBNum1], getDbnum1ForDateTime and getDbnum1
 * rewrite its numeric parts with resource-loaded digit characters. Any exception returns txt as it
 * stood at that moment.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;


public partial class ESCustomFormat
{
	/// <summary>
	/// Pieces of a scientific result from toScientific: l is the mantissa's integer part with any
	/// minus sign, r its fraction digits, s the exponent's sign and zero-padded digits.
	/// </summary>
	struct sci
	{
		public string l;
		public string r;
		public string s;
	}

	/// <summary>
	/// Returns txt unchanged when fmt is null or empty, when txt is neither date-like nor numeric,
	/// or when a step throws before txt is reassigned.
	/// </summary>
	internal static string GetCustumFormat(string txt, string fmt)
	{
		try
		{
			if (string.IsNullOrEmpty(fmt))
			{
				return txt;
			}

            // Every '@' is replaced by the whole text, so the text ab with the format <@> gives
            // <ab>.
            if (fmt.StartsWith("@"))
			{
				txt = fmt.Replace("@", txt);
			}
			else if (Pubfunc.IsDate(txt))
			{
				// 支持日期格式
				int DBNum = 0;
				// Only a [DBNumN] tag at the very start is read; DBNum stays 0 otherwise, and only
				// the value 1 changes the output below.
				Match m = Regex.Match(fmt, @"^\[DBNum(\d+)\]");
                if (m.Success)
                {
                    DBNum = int.Parse(m.Result("$1"));
                }
                // sf keeps the original format for the final string.Format, while fm becomes a
                // same-length copy with escapes, bracketed spans and quoted spans blanked, so a
                // tag position found in fm is also valid in sf.
                string sf = fmt;
				// Each '!' and the character after it become two spaces, which keeps the length
				// unchanged.
				fmt = Regex.Replace(fmt, @"\!.", "  ");
				char[] ch = fmt.ToCharArray();
				foreach (Match m1 in Regex.Matches(fmt, @"\[.*?\]"))
				{
					for (int x = m1.Index; x <= m1.Index + m1.Length - 1; x++)
					{
						ch[x] = ' ';
					}
				}
				foreach (Match ms in Regex.Matches(fmt, @"\"".*?\"""))
				{
					for (int x = ms.Index; x <= ms.Index + ms.Length - 1; x++)
					{
						ch[x] = ' ';
					}
				}
				string fm = string.Join("", ch);
				DateTime dtValue = DateTime.Parse(txt);
				// Longer tags come before their prefixes (mmmmm before mm before m, am/pm before
				// m), so each search claims the longest run first; the repeated ss and s entries
				// find nothing, because earlier matches are already blanked.
				string[] aTags = { "am/pm", "mmmmm", "mmmm", "mmm", "mm", "m", "ss", "s", "dddd", "ddd", "dd", "d", "yyyy", "yy", "hh", "h", "ss", "s", ".000", ".00", ".0", "aaaa", "aaa", "上午/下午", "AM/PM", "A/P", "a/p", "MM", "M" };
                string fd = fm;
                SortedList<int, string> marks = new SortedList<int, string>();
                // Records each tag's start position while blanking the run in a scratch copy, so a
                // shorter tag cannot match inside it; marks is kept sorted by position.
                foreach (string v in aTags)
				{
					if (fd.Contains(v))
					{
						// 去掉查找关键字（替换为空格） ，但同时记录当前位置
						while (fd.Contains(v))
						{
							int iMarkIndex = fd.IndexOf(v);
							int iFmtIndex = iMarkIndex + v.Length;
							fd = fd.Substring(0, iMarkIndex) + "".PadLeft(v.Length, ' ') + fd.Substring(iFmtIndex);
							marks.Add(iMarkIndex, v);
						}
					}
				}
                // keys lists tag positions from left to right, so keys[i-1] and keys[i+1] are the
                // neighbouring tags.
                int[] keys = new int[marks.Keys.Count];
                marks.Keys.CopyTo(keys, 0);
                // 区分分钟与月份
                for (int i = 0; i <= keys.Length - 1; i++)
				{
					// An m or mm tag is rewritten in fm as an upper-case month unless the
					// neighbour checks below keep it as minutes. For yyyy-mm-dd hh:mm, the first
					// becomes MM and the second stays mm. Only fm changes, and fm is what later
					// decides the key in d.
					if (marks[keys[i]] == "mm" || marks[keys[i]] == "m")
					{
						string fv = marks[keys[i]].ToUpper();
						if (i > 0)
						{
							// 如果前面有 'hh' ,需要用小写字母
							if (marks[keys[i - 1]] == "hh" || marks[keys[i - 1]] == "h")
							{
								fv = fv.ToLower();
							}
						}
						if (i < keys.Length - 1)
						{
							// 如果后面有 'ss',需要用小写字母
							if (marks[keys[i + 1]] == "ss" || marks[keys[i + 1]] == "s" || marks[keys[i + 1]] == ".0" || marks[keys[i + 1]] == ".00" || marks[keys[i + 1]] == ".000")
							{
								fv = fv.ToLower();
							}
						}
						fm = fm.Substring(0, keys[i]) + fv + fm.Substring(keys[i] + marks[keys[i]].Length);
					}
				}

                var d = new Dictionary<string, string>(); // dd at {0}
                int iX = 0;
				// Every occurrence of a tag gets the same {iX} placeholder in fm and sf at the
				// same index, so the two strings stay aligned while their lengths change. iX rises
				// once per distinct tag, in the order the tags enter d.
				foreach (string v in aTags)
				{
					if (fm.Contains(v))
					{
						d.Add(v, "");
						while (fm.Contains(v))
						{
							int iMarkIndex = fm.IndexOf(v);
							int iFmtIndex = iMarkIndex + v.Length;

							fm = fm.Substring(0, iMarkIndex) + "{" + iX.ToString() + "}" + fm.Substring(iFmtIndex);
							sf = sf.Substring(0, iMarkIndex) + "{" + iX.ToString() + "}" + sf.Substring(iFmtIndex);
						}
						iX += 1;
					}
				}
                // keysD is a copy of the keys because d's values are assigned inside the loop.
                string[] keysD = new string[d.Keys.Count];
                d.Keys.CopyTo(keysD, 0);
                foreach (string v in keysD)
				{
					d[v] = GetDateTimePart(dtValue, v, null);
				}
                // 12小时制 处理
                if (d.ContainsKey("上午/下午") || d.ContainsKey("AM/PM") || d.ContainsKey("am/pm") || d.ContainsKey("A/P") || d.ContainsKey("a/p"))
                {
                    // When an AM/PM-style tag is present, hour parts are read back as numbers and
                    // mapped to 1–12: 0 gives 12, 13 gives 1, and hh is padded as 01.
                    if (d.ContainsKey("hh"))
                    {
                        int hv = int.Parse(d["hh"]) % 12;
                        d["hh"] = (hv == 0 ? 12 : hv).ToString("00");
                    }
                    if (d.ContainsKey("h"))
                    {
                        int hv = int.Parse(d["h"]) % 12;
                        d["h"] = (hv == 0 ? 12 : hv).ToString();
                    }
                }

                // Under [DBNum1], every numeric part is rewritten; only the yyyy part is written
                // without unit characters.
                if (DBNum == 1)
                {
                    //年月日：
                    foreach (string v in keysD)
                    {
                        if (Pubfunc.IsNumeric(d[v]))
                        {
                            d[v] = getDbnum1ForDateTime(int.Parse(d[v]), (v == "yyyy"));
                        }
                    }
                }
                string[] o = new string[d.Values.Count];
                d.Values.CopyTo(o, 0);
                // o follows d's value order, which matches the {iX} numbers; the brackets, quotes
                // and escapes still in sf pass through here and are stripped next.
                txt = string.Format(sf, o);
                // Escape positions are read before the escapes are blanked to two spaces, so the
                // indices still match chx.
                MatchCollection mx = Regex.Matches(txt, @"\!.");
                txt = Regex.Replace(txt, @"\!.", "  ");
                char[] chx = txt.ToCharArray();
                // '\0' marks a character to drop: every quote and every bracketed span such as
                // [DBNum1] goes. Each escape becomes its second character followed by a dropped
                // slot, so !x prints x.
                for (int i = 0; i <= chx.Length - 1; i++)
                {
                    if ((chx[i] == '\"'))
                    {
                        chx[i] = Convert.ToChar(0);
                    }
                }
                foreach (Match m1 in Regex.Matches(txt, @"\[.*?\]"))
				{
					for (int x = m1.Index; x <= m1.Index + m1.Length - 1; x++)
					{
						chx[x] = Convert.ToChar(0);
					}
				}
				foreach (Match mv in mx)
				{
					chx[mv.Index] = mv.Value[1];
					chx[mv.Index + 1] = Convert.ToChar(0);
				}
                txt = "";
                for (int i = 0; i <= chx.Length - 1; i++)
                {
                    if (chx[i] != '\0')
                    {
                        txt += chx[i];
                    }

                }
                return txt;
            }
			else if (Pubfunc.IsNumeric(txt))
			{
				// 数字
				txt = numberFormat(txt, fmt);
			}
			return txt;
		}
		catch (Exception)
		{
			return txt;
		}
	}
    /// <summary>
    /// Writes each decimal digit of |value| as a resource-loaded digit character, adding place-unit
    /// characters from the right when hasUnit is set. Zero gives the zero digit, and values of more
    /// than four digits come back as plain digits.
    /// </summary>
    private static string getDbnum1(int value, bool hasUnit)
    {
        var digit = new string[10];
        for (int i = 0; i <= 9; i++) digit[i] = ResourceExternal.LoadResString("R86" + (201 + i).ToString(), "");
        var unit = new string[4];
        unit[0] = ""; unit[1] = ResourceExternal.LoadResString("R86211","十"); unit[2] = ResourceExternal.LoadResString("R86212","百"); unit[3] = ResourceExternal.LoadResString("R86213","千");
        value = Math.Abs(value);
        if (value == 0) return digit[0];
        string str = value.ToString();
        int len = str.Length;
        if (len > 4) return str; 
        string retVal = "";
        for (int i = 0; i < str.Length; i++)
        {
            retVal += digit[int.Parse(str[i].ToString())];
            if (hasUnit) retVal += unit[len - i - 1];
        }
        // When the text starts with digit 1 followed by the tens unit, its first character is
        // dropped, so 12 becomes the tens unit followed by digit 2.
        if (retVal.StartsWith(digit[1] + unit[1])) retVal = retVal.Substring(1);
        return retVal;
    }
    /// <summary>
    /// Years are spelled digit by digit. Other parts use units and lose trailing zero-digit
    /// characters, so 10 goes from digit1+tens+digit0 to tens+digit0 and ends as the tens unit
    /// alone.
    /// </summary>
    private static string getDbnum1ForDateTime(int value, bool year)
    {
        if (year) return getDbnum1(value, false);
        if (value == 0) return getDbnum1(value, false);
        return getDbnum1(value, true).TrimEnd((getDbnum1(0, false))[0]);
	}

	/// <summary>
	/// Picks a ';'-separated section: one section serves all values, two split non-negative from
	/// negative, and three add a section for zero. Text that does not parse as a double is returned
	/// as it is.
	/// </summary>
	private static string numberFormat(string m_V, string sNfl)
	{
		string result = "";
		double value;
		if (!double.TryParse(m_V, out value))
		{
			return m_V;
		}
		// Only the first three sections are kept here; any further section is dropped before the
		// section split further down.
		Match match = Regex.Match(sNfl, @"^([^;]*;[^;]*;[^;]*);");
		if (match.Success)
		{
			sNfl = match.Groups[1].ToString();
		}
		// Drops each '_' with the character after it and every '*', then trims outer white space.
		sNfl = Regex.Replace(sNfl, @"(_.?)|(\**)", "");
		sNfl = Regex.Replace(sNfl, @"^\s+|\s+$", "");
		string[] sections = sNfl.Split(new char[]
		{
			';'
		});
		// A section holds no ';', so each recursive call below lands in this one-section branch.
		if (sections.Length == 1)
		{
			result = createTerminalFormat(value, sNfl);
		}
		else if (sections.Length == 2)
		{
			// Negative values are passed on as their absolute text, so a minus sign can only come
			// from the section's own literal text.
			if (value < 0.0)
			{
				result = numberFormat(m_V.Trim().TrimStart('-'), sections[1]);
			}
			else
			{
				result = numberFormat(m_V, sections[0]);
			}
		}
		else if (sections.Length == 3)
		{
			if (value < 0.0)
			{
				result = numberFormat(m_V.Trim().TrimStart('-'), sections[1]);
			}
			else if (value == 0.0)
			{
				result = numberFormat(m_V, sections[2]);
			}
			else
			{
				result = numberFormat(m_V, sections[0]);
			}
		}
		else
		{
			result = m_V;
		}
		return result;
	}
	/// <summary>
	/// Builds the text for one section. A section without any 0, # or ? placeholder yields an empty
	/// string, while an empty section goes on and prints the rounded integer bare.
	/// </summary>
	private static string createTerminalFormat(double val, string format)
	{
		string result = "";
		if (format.Length > 0 && !Regex.IsMatch(format, "[0#?]"))
		{
			return string.Empty;
		}
		bool useSeparators = false;
		string intFormat = format;
		string decFormat = "";
		int minIntDigits = 0;
		int decDigits = 0;
		int expDigits = 0;
		bool expShowSign = false;
		string expChar = "";
		// decimalShift counts the placeholder and point characters to the right of an escaped
		// point !., ignoring quoted text. For 0!.00 the kept reversed text is 00.!0, giving 2, so
		// 1234 is later shown as 12.34. The value is -1 when there is no escaped point.
		int decimalShift = Regex.Replace(string.Join("", Regex.Replace(format, "\"(.*?)\"", "").Trim().Reverse<char>()), "[^0#!.]", "").IndexOf(".!");
		format = format.Replace("!.", "");
		intFormat = intFormat.Replace("!.", "");
		// Exponent notation is only recognised after a decimal point. The code keeps the E or e
		// character, whether + forces a sign, and the count of exponent zeros, then removes the
		// exponent so it is not read as placeholders.
		Match match = Regex.Match(format, "\\..*(e|E)([+-]?)(0+)");
		if (match.Success)
		{
			expChar = match.Groups[1].Value;
			expShowSign = (match.Groups[2].Value == "+");
			expDigits = match.Groups[3].Length;
			format = Regex.Replace(format, "(e|E)([+-]?)(0+)", "");
		}
		// Splits at the first '.' into integer and fraction patterns and drops any further points.
		match = Regex.Match(format, "^([^.]*)\\.(.*)$");
		if (match.Success)
		{
			intFormat = Regex.Replace(match.Groups[1].Value, "\\.", "");
			decFormat = Regex.Replace(match.Groups[2].Value, "\\.", "");
		}
		// A '%' anywhere scales the value by 100. Each comma that ends the integer pattern divides
		// by 1000, so the format 0, shows 12345 as 12.
		if (format.IndexOf("%") >= 0)
		{
			val *= 100.0;
		}
		match = Regex.Match(intFormat, "(,+)(?:$|[^0#?,])");
		if (match.Success)
		{
			val /= Math.Pow(1000.0, (double)match.Groups[1].Value.Length);
		}
		// A comma between two placeholders turns on grouping; in either comma case the commas
		// leave the pattern, because grouping is added later by addSeparators.
		if (Regex.IsMatch(intFormat, "[0#?],[0#?]"))
		{
			useSeparators = true;
		}
		if ((match.Success | useSeparators))
		{
			intFormat = Regex.Replace(intFormat, ",", "");
		}
		// minIntDigits is the length of the first run that starts with '0', so #00 pads to 2
		// digits; decDigits counts the placeholders at the start of the fraction pattern.
		match = Regex.Match(intFormat, "0[0#?]*");
		if (match.Success)
		{
			minIntDigits = match.Groups[0].Value.Length;
		}
		match = Regex.Match(decFormat, "[0#?]*");
		if (match.Success)
		{
			decDigits = match.Groups[0].Value.Length;
		}
		string intText = "";
		string decText = "";
		ESCustomFormat.sci sci = default(ESCustomFormat.sci);
		if (expDigits > 0)
		{
			sci = toScientific(val, minIntDigits, decDigits, expDigits, expShowSign);
			intText = sci.l;
			decText = sci.r;
		}
		else
		{
			// Fixed-point path: rounds to decDigits, splits at the point, and left-pads the
			// integer digits with zeros to minIntDigits, keeping any minus in front.
			intText = Math.Round(val, decDigits).ToString("F" + decDigits.ToString());
			decText = ((intText.IndexOf(".") != -1) ? intText.Substring(intText.IndexOf(".") + 1) : "");
			intText = ((intText.IndexOf(".") != -1) ? intText.Substring(0, intText.IndexOf(".")) : intText);
			intText = ((val < 0.0) ? "-" : "") + ((val < 0.0) ? intText.Substring(1) : intText).PadLeft(minIntDigits, '0');
		}
		if (useSeparators)
		{
			intText = addSeparators(intText);
		}
		if (decimalShift != -1)
		{
			if (intText.Length <= decimalShift)
			{
				intText = intText.PadLeft(decimalShift + 1, '0');
			}
			intText = intText.Substring(0, intText.Length - decimalShift) + "." + intText.Substring(intText.Length - decimalShift);
		}
		// Both strings are reversed so the digits fill the pattern from the right. With #,##0, the
		// grouped text 1,234,567 is fed in whole, commas included, and stuffExtras keeps the part
		// beyond the placeholders, so it comes out unchanged.
		intText = string.Join("", injectIntoFormat(string.Join("", intText.Reverse<char>()), string.Join("", intFormat.Reverse<char>()), true)
			.Reverse<char>());
		if (decDigits > 0)
		{
			decText = injectIntoFormat(decText, decFormat, false);
		}
		if (expDigits > 0)
		{
			// The exponent text goes right after the first run of decDigits digits, so 23 becomes
			// 23E+04.
			decText = Regex.Replace(decText, "(\\d{" + decDigits.ToString() + "})", "$1" + expChar + sci.s);
		}
		result = intText + ((string.IsNullOrEmpty(decText) ? "" : "." + decText));
		return result;
	}
	/// <summary>
	/// Walks format and val together while a placeholder remains ahead and val is not used up: each
	/// 0, # or ? takes the next val character, and other format characters are copied. A trailing
	/// '-' on val, which is a leading minus before reversal, is held back and re-added after the
	/// digits.
	/// </summary>
	private static string injectIntoFormat(string val, string format, bool stuffExtras)
	{
		int fmtPos = 0;
		int valPos = 0;
		string result = "";
		bool negative = val[val.Length - 1] == '-';
		if (negative)
		{
			val = val.Substring(0, val.Length - 1);
		}
		while (fmtPos < format.Length && valPos < val.Length && Regex.IsMatch(format.Substring(fmtPos), "[0#?]"))
		{
			if (Regex.IsMatch(format[fmtPos].ToString(), "[0#?]"))
			{
				if (val[valPos] != '-')
				{
					result += val[valPos].ToString();
				}
				else
				{
					result += "0";
				}
				valPos++;
			}
			else
			{
				result += format[fmtPos].ToString();
			}
			fmtPos++;
		}
		if (negative && valPos == val.Length)
		{
			result += "-";
		}
		if (valPos < val.Length)
		{
			if (stuffExtras)
			{
				result += val.Substring(valPos);
			}
			if (negative)
			{
				result += "-";
			}
		}
		if (fmtPos < format.Length)
		{
			result += format.Substring(fmtPos);
		}
		// Unfilled format text is appended; then '#' and quotes are removed and '?' becomes a
		// space, so leftover 0 placeholders print as zeros and ? as padding.
		return Regex.Replace(Regex.Replace(Regex.Replace(result, "#", ""), "\"", ""), "\\?", " ");
	}
	private static string addSeparators(string val)
	{
		// Regrouping goes through double and the N0 format, so the separators follow the current
		// culture.
		return double.Parse(val).ToString("N0");
	}
	/// <summary>
	/// fixedText holds |val| with extra decimals and its outer zeros trimmed. The first
	/// ldigits+rdigits digits are rounded to an integer mantissa, and the exponent comes from the
	/// point's position. For 12345 with 1 and 2 digits: 12345. gives 123.45, rounded to 123,
	/// mantissa 1.23, exponent 5-0-1 = 4, so l=1, r=23 and s=+04 when showsign is set.
	/// </summary>
	private static ESCustomFormat.sci toScientific(double val, int ldigits, int rdigits, int scidigits, bool showsign)
	{
		ESCustomFormat.sci result = default(ESCustomFormat.sci);
		result.l = "";
		result.r = "";
		result.s = "";
		double absVal = Math.Abs(val);
		string fixedText = absVal.ToString("F" + (ldigits + rdigits + 1).ToString()).Trim(new char[]
		{
			'0'
		});
		absVal = Math.Round(double.Parse(Regex.Replace(fixedText.Replace(".", ""), "(\\d{" + (ldigits + rdigits).ToString() + "})(.*)", "$1.$2")));
		string mantissa = absVal.ToString("F0");
		if (mantissa.Length >= ldigits)
		{
			mantissa = mantissa.Substring(0, ldigits) + "." + mantissa.Substring(ldigits);
		}
		else
		{
			// A mantissa shorter than ldigits gets a point at its end, so r is empty and l is
			// zero-padded.
			mantissa += ".";
		}
		int exponent = 0;
		string expSign = "";
		exponent = fixedText.IndexOf(".") - fixedText.IndexOfAny("123456789".ToCharArray()) - mantissa.IndexOf(".");
		if (exponent < 0)
		{
			exponent++;
		}
		result.l = ((val < 0.0) ? "-" : "") + mantissa.Substring(0, mantissa.IndexOf(".")).PadLeft(ldigits, '0');
		result.r = mantissa.Substring(mantissa.IndexOf(".") + 1);
		if (exponent < 0)
		{
			expSign = "-";
		}
		else if (showsign)
		{
			expSign = "+";
		}
		result.s = expSign + Math.Abs((double)exponent).ToString("F0").PadLeft(scidigits, '0');
		return result;
	}
}
