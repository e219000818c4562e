using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace ESCal3;

public partial class Calculator
{
	private string msErrDesc;

	private long mlErrNumber;

	private string msLang;

	private string[,] maFunc;

	private FSet myF;

	public int ErrNumber
	{
		get
		{
			return checked((int)mlErrNumber);
		}
		set
		{
			mlErrNumber = value;
		}
	}

	public string ErrDescription
	{
		get
		{
			return msErrDesc;
		}
		set
		{
			msErrDesc = value;
		}
	}

	public string Lang
	{
		get
		{
			return msLang;
		}
		set
		{
			msLang = value;
		}
	}

	public Calculator()
	{
		maFunc = new string[25, 2];
		myF = new FSet();
		init();
	}

	internal string getToken(string s, int startP, ref int newP)
	{
		ProjectData.ClearProjectError();
		string result;
		try
		{
			if (Operators.CompareString(s, "", TextCompare: false) == 0)
			{
				result = "";
			}
			else
			{
				checked
				{
					string strA = default(string);
					int num3 = default(int);
					int num = startP;
					num3 = Strings.Len(s);
					bool flag = false;
					int num4 = 0;
					string text = default(string);
					// Tokenizer state: 0 = nothing read yet, 1 = inside a name or number, 2 =
					// inside an operator, 3 = inside a quoted string, 4 = just read a quote that
					// may close the string or start a doubled quote. The loop reads one character
					// past the token and steps back before it stops.
					while (!flag && num <= num3)
					{
						text = Strings.Mid(s, num, 1);
						num++;
						// An empty character from Mid means the end of the string was passed. It
						// counts as a delimiter, so an open name or operator still ends cleanly.
						if (Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + text + "|") > 0 || Operators.CompareString(text, "", TextCompare: false) == 0)
						{
							switch (num4)
							{
							case 0:
								if (Operators.CompareString(text, " ", TextCompare: false) == 0)
								{
									continue;
								}
								num4 = 2;
								continue;
							case 1:
								num--;
								flag = true;
								continue;
							case 2:
								// The state 2 token is widened while the text so far is still a
								// listed operator after trimming. This lets ">=", "<=" and "<>"
								// come out as one token, while "+-" splits after "+".
								strA = Strings.Mid(s, startP, Conversions.ToInteger(Interaction.IIf(num - startP < 0, 1, num - startP)));
								if (Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + Strings.Trim(strA) + "|") > 0 || Operators.CompareString(Strings.Trim(strA), "", TextCompare: false) == 0)
								{
									num4 = 2;
									continue;
								}
								num--;
								flag = true;
								continue;
							case 3:
								continue;
							case 4:
								num--;
								flag = true;
								continue;
							default:
								continue;
							}
						}
						else
						{
							switch (num4)
							{
							case 0:
								// A leading double quote starts a string literal, and any other
								// character starts a name or number.
								num4 = ((Operators.CompareString(text, "\"", TextCompare: false) != 0) ? 1 : 3);
								continue;
							case 1:
								num4 = 1;
								continue;
							case 2:
								// The current character is given back before the check. If only
								// blanks were read so far, it is taken again and the token stays
								// open.
								num--;
								strA = Strings.Mid(s, startP, Conversions.ToInteger(Interaction.IIf(num - startP < 0, 1, num - startP)));
								if (Operators.CompareString(Strings.Trim(strA), "", TextCompare: false) == 0)
								{
									num++;
									num4 = 2;
								}
								else
								{
									flag = true;
								}
								continue;
							case 3:
								if (Operators.CompareString(text, "\"", TextCompare: false) == 0)
								{
									num4 = 4;
								}
								continue;
							case 4:
								if (Operators.CompareString(text, "\"", TextCompare: false) == 0)
								{
									num4 = 3;
								}
								else
								{
									num--;
									flag = true;
								}
								continue;
							default:
								continue;
							}
						}
					}
					// newP is the position just after the token, using 1-based positions as Mid
					// does. With s = "a+b" and startP = 1, the result is "a" and newP = 2.
					strA = Strings.Mid(s, startP, Conversions.ToInteger(Interaction.IIf(num - startP < 0, 1, num - startP)));
					newP = num;
					result = Strings.Trim(strA);
				}
			}
		}
		catch (Exception projectError)
		{
			ProjectData.SetProjectError(projectError);
			mlErrNumber = Information.Err().Number;
			msErrDesc = Information.Err().Description;
			result = "";
			ProjectData.ClearProjectError();
		}
		return result;
	}

	public void replaceName(ref string sToken, ref string sSpec, int iOldP, ref int p)
	{
		int num = Information.UBound(maFunc, 1);
		checked
		{
			for (int i = 0; i <= num; i++)
			{
				if (Operators.CompareString(Strings.LCase(Strings.Trim(sToken)), Strings.LCase(maFunc[i, 0]), TextCompare: false) == 0)
				{
					string text = maFunc[i, 1];
					// The token is replaced in place inside sSpec, and p is shifted by the change
					// in length. For example, "IF" to "IF1" moves p by +1, so later scanning still
					// lines up. Names are matched without regard to case.
					sSpec = Strings.Left(sSpec, iOldP - 1) + text + Strings.Mid(sSpec, p);
					p = p + (Strings.Len(text) - Strings.Len(sToken));
					sToken = text;
					break;
				}
			}
		}
	}

	public void init()
	{
		checked
		{
			int num = -1;
			// Only 18 of the 25 rows are filled. The rows left over are null, and replaceName
			// compares them as empty, so an empty token could match them.
			num++;
			maFunc[num, 0] = "AND";
			maFunc[num, 1] = "and1";
			num++;
			maFunc[num, 0] = "FLOOR";
			maFunc[num, 1] = "Floor1";
			num++;
			maFunc[num, 0] = "IF";
			maFunc[num, 1] = "IF1";
			num++;
			maFunc[num, 0] = "MOD";
			maFunc[num, 1] = "mod1";
			num++;
			maFunc[num, 0] = "OR";
			maFunc[num, 1] = "Or1";
			num++;
			maFunc[num, 0] = "PMT";
			maFunc[num, 1] = "PMT1";
			num++;
			maFunc[num, 0] = "Replace";
			maFunc[num, 1] = "Replace1";
			num++;
			maFunc[num, 0] = "CHAR";
			maFunc[num, 1] = "CHAR1";
			num++;
			maFunc[num, 0] = "Date";
			maFunc[num, 1] = "DATE1";
			num++;
			maFunc[num, 0] = "NOW";
			maFunc[num, 1] = "NOW1";
			num++;
			maFunc[num, 0] = "ASC";
			maFunc[num, 1] = "ASC1";
			num++;
			maFunc[num, 0] = "DATEVALUE";
			maFunc[num, 1] = "DATEVALUE1";
			num++;
			maFunc[num, 0] = "Round";
			maFunc[num, 1] = "Round1";
			num++;
			maFunc[num, 0] = "YEAR";
			maFunc[num, 1] = "Year1";
			num++;
			maFunc[num, 0] = "MONTH";
			maFunc[num, 1] = "Month1";
			num++;
			maFunc[num, 0] = "DAY";
			maFunc[num, 1] = "Day1";
			num++;
			maFunc[num, 0] = "LEFT";
			maFunc[num, 1] = "LEFT1";
			num++;
			maFunc[num, 0] = "MID";
			maFunc[num, 1] = "MID1";
		}
	}

	private string getFunc(string s, int startP, int lpP, ref int newP)
	{
		ProjectData.ClearProjectError();
		string result;
		try
		{
			if (Operators.CompareString(s, "", TextCompare: false) == 0)
			{
				result = "";
			}
			else
			{
				checked
				{
					int num = startP;
					int num2 = Strings.Len(s);
					// lpP should point at the opening parenthesis. If the next token there is not
					// "(", the call returns "" and newP is left unchanged.
					string text = getToken(s, lpP, ref num);
					if (Operators.CompareString(text, "(", TextCompare: false) != 0)
					{
						result = "";
					}
					else
					{
						int num3 = 1;
						bool flag = false;
						while (!flag && num <= num2)
						{
							text = getToken(s, num, ref num);
							if (Operators.CompareString(text, "(", TextCompare: false) == 0)
							{
								num3++;
							}
							else if (Operators.CompareString(text, ")", TextCompare: false) == 0)
							{
								num3--;
							}
							if (num3 == 0)
							{
								flag = true;
							}
						}
						result = Strings.Mid(s, startP, Conversions.ToInteger(Interaction.IIf(num - startP < 0, 1, num - startP)));
						newP = num;
						// Parentheses left unclosed at the end of the text are closed by appending
						// ")" once for each open level. For example, "f(a,(b" gets "))" added.
						if (num3 != 0)
						{
							int num4 = num3;
							for (int i = 1; i <= num4; i++)
							{
								result += ")";
							}
						}
					}
				}
			}
		}
		catch (Exception projectError)
		{
			ProjectData.SetProjectError(projectError);
			mlErrNumber = Information.Err().Number;
			msErrDesc = Information.Err().Description;
			result = "";
			ProjectData.ClearProjectError();
		}
		return result;
	}

	private object[] EvalArrParams(string ps)
	{
		string text = "";
		string text2 = ps;
		checked
		{
			// Quoted strings and #date# literals are blanked to spaces of the same length. An
			// operator inside them then can't be found, but the positions in text2 still match ps,
			// so the index can be used to split the original.
			foreach (Match item in Regex.Matches(text2, "(\"[^\"]+\")"))
			{
				string value = item.Value;
				text2 = text2.Replace(value, "\"" + Strings.Space(value.Length - 2) + "\"");
			}
			foreach (Match item2 in Regex.Matches(text2, "(#[0-9/: ]+#)"))
			{
				string value2 = item2.Value;
				text2 = text2.Replace(value2, "\"" + Strings.Space(value2.Length - 2) + "\"");
			}
			List<string> list = new List<string> { ">=", "<=", "<>", "=", ">", "<", "+", "-", "*", "/", "^" };
			string text3 = "";
			// Only the first operator in this list that appears is used, and it splits the text
			// into a left side and a right side. Because the two-character comparisons come first,
			// ">=" is not mistaken for ">".
			foreach (string item3 in list)
			{
				if (text2.Contains(item3))
				{
					text = item3;
					text3 = ps.Substring(text2.IndexOf(item3) + item3.Length);
					ps = ps.Substring(0, text2.IndexOf(item3));
					break;
				}
			}
			object[] result;
			if (string.IsNullOrEmpty(text))
			{
				result = ps.Split(",");
			}
			else
			{
				string[] array = ps.Split(",");
				string[] array2 = text3.Split(",");
				List<string> list2 = new List<string>();
				// The two sides are paired element by element. A side with one element is repeated
				// against every element of the other. If both sides have more than one element and
				// their lengths differ, the result is an empty array.
				if (array.Length == 1 || array2.Length == 1 || array.Length == array2.Length)
				{
					string text4 = Conversions.ToString(array[0]);
					string text5 = Conversions.ToString(array2[0]);
					int num = Math.Max(array.Length, array2.Length) - 1;
					for (int i = 0; i <= num; i++)
					{
						if (array.Length > 1)
						{
							text4 = Conversions.ToString(array[i]);
						}
						if (array2.Length > 1)
						{
							text5 = Conversions.ToString(array2[i]);
						}
						// For "*", a missing element counts as a product of 0 and is not
						// evaluated.
						if (Operators.CompareString(text, "*", TextCompare: false) == 0 && (string.IsNullOrEmpty(text4) || string.IsNullOrEmpty(text5)))
						{
							list2.Add(Conversions.ToString(0));
						}
						else
						{
							list2.Add(Conversions.ToString(Calculate(text4 + text + text5, 0, false)));
						}
					}
				}
				result = list2.ToArray();
			}
			return result;
		}
	}

	private object calFunc(string s)
	{
		object[] Args = null;
		ProjectData.ClearProjectError();
		object result;
		try
		{
			checked
			{
				int num = 0;
				int startP = 1;
				string argName = getToken(s, 1, ref startP);
				string text = getToken(s, startP, ref startP);
				if (Operators.CompareString(text, "(", TextCompare: false) != 0)
				{
					result = "111111111";
				}
				else
				{
					do
					{
						text = getArgToken(s, startP, ref startP);
						// For SUMPRODUCT, each factor around "*" becomes one array argument. For
						// example, "(a,b)*(c,d)" gives two arrays. A "*" inside a factor's own
						// expression would also split here.
						if (Operators.CompareString(argName, "SUMPRODUCT", TextCompare: false) == 0 && text.IndexOf("*") > -1)
						{
							string[] array = text.Split("*");
							int num2 = array.Length - 1;
							for (int i = 0; i <= num2; i++)
							{
								array[i] = array[i].Trim().Trim('(', ')');
								object[] array2 = EvalArrParams(array[i]);
								num++;
								Args = (object[])Utils.CopyArray(Args, new object[num + 1]);
								Args[num - 1] = array2;
							}
							continue;
						}
						// IF1 evaluates lazily. The branch that is not chosen, the second argument
						// when the condition is false or the third when it is true, is stored as
						// "" and never calculated. The condition counts as true for true, "true",
						// "\"true\"" or "1", ignoring case on the strings.
						if (Operators.CompareString(argName, "IF1", TextCompare: false) == 0 && (num == 1 || num == 2))
						{
							bool flag = Operators.CompareString(Strings.LCase(Conversions.ToString(Args[0])), "\"true\"", TextCompare: false) == 0
								|| Operators.CompareString(Strings.LCase(Conversions.ToString(Args[0])), "true", TextCompare: false) == 0
								|| Operators.ConditionalCompareObjectEqual(Args[0], true, TextCompare: false)
								|| Operators.ConditionalCompareObjectEqual(Args[0], "1", TextCompare: false);
							if ((num == 1) ? !flag : flag)
							{
								num++;
								Args = (object[])Utils.CopyArray(Args, new object[num + 1]);
								Args[num - 1] = "";
								continue;
							}
						}
						object value = RuntimeHelpers.GetObjectValue(Calculate(text, 0, true));
						num++;
						Args = (object[])Utils.CopyArray(Args, new object[num + 1]);
						modGen.getNoDblmarkStr(ref value);
						Args[num - 1] = RuntimeHelpers.GetObjectValue(value);
					}
					while (startP <= Strings.Len(s));
					// The handler is called by its upper-cased name through late binding on FSet.
					// Every argument is passed positionally in the order it was parsed.
					object obj2 = RuntimeHelpers.GetObjectValue(Versioned.CallByName(myF, Strings.UCase(argName), CallType.Method, Args));
					if (obj2 == null)
					{
						// A null result is stored as an error description, but the error number is
						// not changed.
						msErrDesc = "计算函数" + s + "时出现错误。";
						result = "";
					}
					else
					{
						result = RuntimeHelpers.GetObjectValue(obj2);
					}
				}
			}
		}
		catch (Exception projectError)
		{
			ProjectData.SetProjectError(projectError);
			mlErrNumber = Information.Err().Number;
			msErrDesc = Information.Err().Description;
			result = "";
			ProjectData.ClearProjectError();
		}
		return result;
	}

	private string getArgToken(string s, int startP, ref int newP)
	{
		ProjectData.ClearProjectError();
		string result;
		try
		{
			checked
			{
				string text = default(string);
				int num2 = default(int);
				int num3 = default(int);
				int num = startP;
				num3 = num;
				num2 = Strings.Len(s);
				bool flag = false;
				int num4 = 1;
				// The depth starts at 1 because the opening parenthesis of the call has already
				// been read. A "," or ")" at depth 1 ends the argument. num3 keeps the start of
				// that closing token, so the argument text leaves it out, while newP moves past
				// it.
				while (!flag && num <= num2)
				{
					num3 = num;
					text = getToken(s, num, ref num);
					if (Operators.CompareString(text, "(", TextCompare: false) == 0)
					{
						num4++;
					}
					else if (Operators.CompareString(text, ",", TextCompare: false) == 0)
					{
						if (num4 == 1)
						{
							flag = true;
						}
					}
					else if (Operators.CompareString(text, ")", TextCompare: false) == 0)
					{
						if (num4 == 1)
						{
							flag = true;
						}
						else
						{
							num4--;
						}
					}
				}
				text = Strings.Mid(s, startP, Conversions.ToInteger(Interaction.IIf(num3 - startP < 0, 1, num3 - startP)));
				newP = num;
				result = text;
			}
		}
		catch (Exception projectError)
		{
			ProjectData.SetProjectError(projectError);
			mlErrNumber = Information.Err().Number;
			msErrDesc = Information.Err().Description;
			result = "";
			ProjectData.ClearProjectError();
		}
		return result;
	}

	/// <summary>
	/// Non-numeric results are wrapped in quotes so they can be put back into an expression as
	/// string literals. Empty text becomes "\"\"". Text already quoted, dates written as #...#,
	/// true and false are left as they are.
	/// </summary>
	private void GetStrResult(ref string sResult)
	{
		if (Versioned.IsNumeric(sResult))
		{
			return;
		}
		if (Operators.CompareString(sResult, "", TextCompare: false) == 0)
		{
			sResult = "\"\"";
			return;
		}
		bool flag = false;
		if (checked(Operators.CompareString(Strings.Left(sResult, 1), "#", TextCompare: false) != 0 & Operators.CompareString(Strings.Right(sResult, 1), "#", TextCompare: false) != 0 && Operators.CompareString(Strings.Left(sResult, 1), "\"", TextCompare: false) != 0 & Operators.CompareString(Strings.Right(sResult, 1), "\"", TextCompare: false) != 0 && Operators.CompareString(Strings.LCase(sResult), "true", TextCompare: false) != 0 & Operators.CompareString(Strings.LCase(sResult), "false", TextCompare: false) != 0))
		{
			flag = true;
		}
		// A negative number written in accounting style, such as "(5)", is not quoted.
		if (checked(flag && Operators.CompareString(Strings.Left(sResult, 1), "(", TextCompare: false) == 0 & Operators.CompareString(Strings.Right(sResult, 1), ")", TextCompare: false) == 0 && Versioned.IsNumeric(Strings.Left(Strings.Right(sResult, checked(Strings.Len(sResult) - 1)), checked(Strings.Len(sResult) - 2))) && Conversions.ToDouble(Strings.Left(Strings.Right(sResult, checked(Strings.Len(sResult) - 1)), checked(Strings.Len(sResult) - 2))) < 0.0))
		{
			flag = false;
		}
		if (flag)
		{
			sResult = "\"" + sResult + "\"";
		}
	}

	/// <summary>
	/// Fills in missing operands so the expression can be parsed. "0" is used where the nearby
	/// operator is arithmetic or the neighbour is numeric, and "\"\"" is used otherwise. For
	/// example, "-5" becomes "0-5" and "a+" becomes "a+0". Operands next to "&amp;" are quoted as
	/// strings, and "%" becomes "/100".
	/// </summary>
	private string ins(string str)
	{
		ProjectData.ClearProjectError();
		string result;
		try
		{
			if (Operators.CompareString(str, "", TextCompare: false) == 0)
			{
				result = "";
			}
			else
			{
				checked
				{
					string text = str;
					int num = 1;
					int num2 = 1;
					int num3 = 0;
					string text2 = "";
					string strB = "";
					bool flag = false;
					do
					{
						num3 = num;
						num = num2;
						strB = text2;
						text2 = getToken(text, num, ref num2);
						// An operator at the very start has no left operand, so one is added in
						// front. An opening parenthesis is allowed there.
						if (num == 1 & Operators.CompareString(text2, "", TextCompare: false) != 0 & Operators.CompareString(text2, "(", TextCompare: false) != 0 & Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + text2 + "|") > 0)
						{
							if (Strings.InStr("|+|-|/|\\|*|%|^|", "|" + text2 + "|") > 0)
							{
								flag = true;
							}
							else if (Strings.InStr("|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>|", "|" + text2 + "|") > 0 && num2 < Strings.Len(text))
							{
								num3 = num2;
								string token = getToken(text, num3, ref num2);
								num2 = num3;
								flag = Versioned.IsNumeric(token);
							}
							else
							{
								flag = false;
							}
							if (flag)
							{
								text = "0" + text;
								num2 += Strings.Len("0");
								strB = "0";
							}
							else
							{
								text = "\"\"" + text;
								num2 += Strings.Len("\"\"");
								strB = "\"\"";
							}
						}
						else if (Operators.CompareString(strB, "", TextCompare: false) != 0 & Operators.CompareString(text2, "", TextCompare: false) != 0 && Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + strB + "|") > 0 & Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + text2 + "|") > 0 && Operators.CompareString(strB + text2, "()", TextCompare: false) != 0 & !(Operators.CompareString(strB, ")", TextCompare: false) == 0 | Operators.CompareString(text2, "(", TextCompare: false) == 0))
						{
							if (Strings.InStr("|+|-|/|\\|*|%|^|", "|" + strB + "|") > 0 | Strings.InStr("|+|-|/|\\|*|%|^|", "|" + text2 + "|", CompareMethod.Binary) > 0)
							{
								flag = true;
							}
							else if (flag && (Strings.InStr("|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>|", "|" + strB + "|") > 0 | Strings.InStr("|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>|", "|" + text2 + "|") > 0))
							{
								flag = true;
							}
							else
							{
								flag = false;
							}
							if (flag)
							{
								text = Strings.Left(text, num - 1) + "0" + Strings.Mid(text, num);
								num2 += Strings.Len("0");
								strB = "0";
								num3 = num;
								num += Strings.Len("0");
							}
							else
							{
								text = Strings.Left(text, num - 1) + "\"\"" + Strings.Mid(text, num);
								num2 += Strings.Len("\"\"");
								strB = "\"\"";
								num3 = num;
								num += Strings.Len("\"\"");
							}
						}
						if (Operators.CompareString(text2, "&", TextCompare: false) == 0)
						{
							if (Operators.CompareString(strB, "", TextCompare: false) != 0 && Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + strB + "|") <= 0 && Operators.CompareString(Strings.Left(strB, 1), "\"", TextCompare: false) != 0)
							{
								strB = "\"" + strB + "\"";
								text = Strings.Left(text, num3 - 1) + strB + Strings.Mid(text, num);
								num2 += 2;
							}
						}
						else if (Operators.CompareString(strB, "&", TextCompare: false) == 0 && Operators.CompareString(text2, "", TextCompare: false) != 0 && Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + text2 + "|") <= 0 && Operators.CompareString(Strings.Left(text2, 1), "\"", TextCompare: false) != 0)
						{
							num3 = num2;
							string token2 = getToken(text, num3, ref num2);
							num2 = num3;
							if (Operators.CompareString(token2, "(", TextCompare: false) != 0)
							{
								text2 = "\"" + text2 + "\"";
								text = Strings.Left(text, num - 1) + text2 + Strings.Mid(text, num2);
								num2 += 2;
							}
						}
						if (Operators.CompareString(text2, "%", TextCompare: false) == 0)
						{
							text2 = "/100";
							text = Strings.Left(text, num - 1) + text2 + Strings.Mid(text, num2);
							num2 += 3;
						}
						if (num2 > Strings.Len(text) & Operators.CompareString(text2, "", TextCompare: false) != 0 & Operators.CompareString(text2, ")", TextCompare: false) != 0 & Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + text2 + "|") > 0)
						{
							if (Strings.InStr("|+|-|/|\\|*|%|^|", "|" + text2 + "|") > 0 | Strings.InStr("|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>|", "|" + text2 + "|") > 0 & Versioned.IsNumeric(strB))
							{
								flag = true;
							}
							else
							{
								flag = false;
							}
							if (flag)
							{
								text += "0";
								num2 += Strings.Len("0");
							}
							else
							{
								text += "\"\"";
								num2 += Strings.Len("\"\"");
							}
						}
						// Whether the last token was numeric is carried into the next pass. It
						// decides whether a comparison operator gets "0" or "\"\"".
						flag = Versioned.IsNumeric(strB);
					}
					while (num2 <= Strings.Len(text));
					result = text;
				}
			}
		}
		catch (Exception projectError)
		{
			ProjectData.SetProjectError(projectError);
			mlErrNumber = Information.Err().Number;
			msErrDesc = Information.Err().Description;
			// If the operands cannot be filled in, the original text is returned unchanged instead
			// of "".
			result = str;
			ProjectData.ClearProjectError();
		}
		return result;
	}
}
