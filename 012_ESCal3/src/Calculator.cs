/*
 * Preprocesses and evaluates formula text. getToken splits a string into operator, word and
 * quoted-string tokens, and getArgToken and getFunc build on it to read call arguments and whole
 * calls. replaceName rewrites function names through the maFunc table that init fills, so the
 * table must be filled first, and the constructor does that. calFunc evaluates each argument with
 * Calculate and then calls the FSet method of the same upper-cased name by late binding. When a
 * guarded method fails, it copies the Err number and description into the shared error fields and
 * returns an empty string; ins instead returns its input unchanged.
 */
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
	/// <summary>
	/// Description of the last failure. The catch blocks and calFunc's null-result branch overwrite
	/// it, and nothing here resets it on success.
	/// </summary>
	private string msErrDesc;

	/// <summary>
	/// Err().Number from the last caught exception, kept as long and narrowed by ErrNumber.
	/// </summary>
	private long mlErrNumber;

	private string msLang;

	/// <summary>
	/// Rows of [name, replacement] pairs, 25 in all; init fills rows 0 to 17 and leaves the rest
	/// null.
	/// </summary>
	private string[,] maFunc;

	/// <summary>
	/// Target object of the late-bound method calls made in calFunc.
	/// </summary>
	private FSet myF;

	public int ErrNumber
	{
		get
		{
			// The checked cast throws OverflowException if the stored number lies outside the int
			// range.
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
		// The table must be allocated before init runs, because init writes into it by index.
		maFunc = new string[25, 2];
		myF = new FSet();
		init();
	}

	/// <summary>
	/// Reads one token starting at the 1-based position startP and sets newP to the position just
	/// after it. The token comes back trimmed. It uses a state machine: 0 means nothing read yet, 1
	/// a word or number, 2 an operator, 3 inside a quoted string, and 4 just after a closing quote.
	/// </summary>
	internal string getToken(string s, int startP, ref int newP)
	{
		ProjectData.ClearProjectError();
		string result;
		try
		{
			// An empty input returns "" and leaves newP as the caller passed it.
			if (Operators.CompareString(s, "", TextCompare: false) == 0)
			{
				result = "";
			}
			else
			{
				checked
				{
					string token = default(string);
					int length = default(int);
					int pos = startP;
					length = Strings.Len(s);
					bool done = false;
					int state = 0;
					string ch = default(string);
					while (!done && pos <= length)
					{
						ch = Strings.Mid(s, pos, 1);
						pos++;
						// ch is a single character, so the two-character entries >=, <= and <>
						// never match here. They are matched in state 2 against the text gathered
						// so far.
						if (Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + ch + "|") > 0 || Operators.CompareString(ch, "", TextCompare: false) == 0)
						{
							switch (state)
							{
							case 0:
								if (Operators.CompareString(ch, " ", TextCompare: false) == 0)
								{
									// Leading spaces are skipped, but startP stays where it is, so
									// they end up inside the Mid result and the final Trim removes
									// them.
									continue;
								}
								state = 2;
								continue;
							case 1:
								// Stepping back leaves the separator unread, so the next call
								// returns it as its own token.
								pos--;
								done = true;
								continue;
							case 2:
								// Operators are joined only while the trimmed text is still a
								// listed operator. For ">=5", "<" style input such as ">=" stays
								// in state 2; for "((" the text is not listed, so only the first
								// "(" is returned.
								token = Strings.Mid(s, startP, Conversions.ToInteger(Interaction.IIf(pos - startP < 0, 1, pos - startP)));
								if (Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + Strings.Trim(token) + "|") > 0 || Operators.CompareString(Strings.Trim(token), "", TextCompare: false) == 0)
								{
									state = 2;
									continue;
								}
								pos--;
								done = true;
								continue;
							case 3:
								// Inside quotes, separators count as part of the string.
								continue;
							case 4:
								pos--;
								done = true;
								continue;
							default:
								continue;
							}
						}
						else
						{
							switch (state)
							{
							case 0:
								// A double quote opens a string (state 3); any other character
								// starts a word (state 1).
								state = ((Operators.CompareString(ch, "\"", TextCompare: false) != 0) ? 1 : 3);
								continue;
							case 1:
								state = 1;
								continue;
							case 2:
								pos--;
								token = Strings.Mid(s, startP, Conversions.ToInteger(Interaction.IIf(pos - startP < 0, 1, pos - startP)));
								if (Operators.CompareString(Strings.Trim(token), "", TextCompare: false) == 0)
								{
									pos++;
									state = 2;
								}
								else
								{
									done = true;
								}
								continue;
							case 3:
								// A closing quote moves to state 4. A second quote straight after
								// it (a doubled quote) goes back to state 3 and is kept as text.
								if (Operators.CompareString(ch, "\"", TextCompare: false) == 0)
								{
									state = 4;
								}
								continue;
							case 4:
								if (Operators.CompareString(ch, "\"", TextCompare: false) == 0)
								{
									state = 3;
								}
								else
								{
									pos--;
									done = true;
								}
								continue;
							default:
								continue;
							}
						}
					}
					// Example: s = "12+3", startP = 1. The "+" at position 3 ends state 1 with pos
					// stepped back to 3, so the token is Mid(s, 1, 2) = "12" and newP = 3.
					token = Strings.Mid(s, startP, Conversions.ToInteger(Interaction.IIf(pos - startP < 0, 1, pos - startP)));
					newP = pos;
					result = Strings.Trim(token);
				}
			}
		}
		catch (Exception projectError)
		{
			ProjectData.SetProjectError(projectError);
			// On failure the error is copied into the shared fields and "" is returned; newP stays
			// unchanged.
			mlErrNumber = Information.Err().Number;
			msErrDesc = Information.Err().Description;
			result = "";
			ProjectData.ClearProjectError();
		}
		return result;
	}

	/// <summary>
	/// Case-insensitively looks up the trimmed token in the maFunc names and replaces only the
	/// first match. The token is assumed to occupy positions iOldP through p-1 of sSpec.
	/// </summary>
	public void replaceName(ref string sToken, ref string sSpec, int iOldP, ref int p)
	{
		int lastRow = Information.UBound(maFunc, 1);
		checked
		{
			for (int i = 0; i <= lastRow; i++)
			{
				if (Operators.CompareString(Strings.LCase(Strings.Trim(sToken)), Strings.LCase(maFunc[i, 0]), TextCompare: false) == 0)
				{
					string newName = maFunc[i, 1];
					// Example: sSpec = "IF(a,b,c)", iOldP = 1, p = 3, token "IF" gives
					// "IF1(a,b,c)". p becomes 3 + (3 - 2) = 4, so it still points just past the
					// name.
					sSpec = Strings.Left(sSpec, iOldP - 1) + newName + Strings.Mid(sSpec, p);
					p = p + (Strings.Len(newName) - Strings.Len(sToken));
					sToken = newName;
					break;
				}
			}
		}
	}

	public void init()
	{
		checked
		{
			// row starts at -1 and is incremented before each pair, which fills rows 0 to 17 in
			// order.
			int row = -1;
			row++;
			maFunc[row, 0] = "AND";
			maFunc[row, 1] = "and1";
			row++;
			maFunc[row, 0] = "FLOOR";
			maFunc[row, 1] = "Floor1";
			row++;
			maFunc[row, 0] = "IF";
			maFunc[row, 1] = "IF1";
			row++;
			maFunc[row, 0] = "MOD";
			maFunc[row, 1] = "mod1";
			row++;
			maFunc[row, 0] = "OR";
			maFunc[row, 1] = "Or1";
			row++;
			maFunc[row, 0] = "PMT";
			maFunc[row, 1] = "PMT1";
			row++;
			maFunc[row, 0] = "Replace";
			maFunc[row, 1] = "Replace1";
			row++;
			maFunc[row, 0] = "CHAR";
			maFunc[row, 1] = "CHAR1";
			row++;
			maFunc[row, 0] = "Date";
			maFunc[row, 1] = "DATE1";
			row++;
			maFunc[row, 0] = "NOW";
			maFunc[row, 1] = "NOW1";
			row++;
			maFunc[row, 0] = "ASC";
			maFunc[row, 1] = "ASC1";
			row++;
			maFunc[row, 0] = "DATEVALUE";
			maFunc[row, 1] = "DATEVALUE1";
			row++;
			maFunc[row, 0] = "Round";
			maFunc[row, 1] = "Round1";
			row++;
			maFunc[row, 0] = "YEAR";
			maFunc[row, 1] = "Year1";
			row++;
			maFunc[row, 0] = "MONTH";
			maFunc[row, 1] = "Month1";
			row++;
			maFunc[row, 0] = "DAY";
			maFunc[row, 1] = "Day1";
			row++;
			maFunc[row, 0] = "LEFT";
			maFunc[row, 1] = "LEFT1";
			row++;
			maFunc[row, 0] = "MID";
			maFunc[row, 1] = "MID1";
		}
	}

	/// <summary>
	/// Returns the text from startP through the matching ")" of a call whose "(" must be the first
	/// token at lpP, and sets newP past that ")". If the token at lpP is not "(", it returns "" and
	/// newP is left unchanged.
	/// </summary>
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
					int pos = startP;
					int length = Strings.Len(s);
					string token = getToken(s, lpP, ref pos);
					if (Operators.CompareString(token, "(", TextCompare: false) != 0)
					{
						result = "";
					}
					else
					{
						// Depth counts the "(" tokens that are still open; the scan stops as soon
						// as it drops to 0.
						int depth = 1;
						bool closed = false;
						while (!closed && pos <= length)
						{
							token = getToken(s, pos, ref pos);
							if (Operators.CompareString(token, "(", TextCompare: false) == 0)
							{
								depth++;
							}
							else if (Operators.CompareString(token, ")", TextCompare: false) == 0)
							{
								depth--;
							}
							if (depth == 0)
							{
								closed = true;
							}
						}
						// Example: s = "SUM(1,(2)", startP = 1, lpP = 4. The scan ends with depth
						// 1, so the result is "SUM(1,(2)" with one ")" appended.
						result = Strings.Mid(s, startP, Conversions.ToInteger(Interaction.IIf(pos - startP < 0, 1, pos - startP)));
						newP = pos;
						if (depth != 0)
						{
							int openLevels = depth;
							for (int i = 1; i <= openLevels; i++)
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

	/// <summary>
	/// Splits a list of parameters at one comparison or arithmetic operator and applies that
	/// operator element by element, returning the computed strings. With no operator, it returns
	/// the comma-separated items.
	/// </summary>
	private object[] EvalArrParams(string ps)
	{
		string op = "";
		string masked = ps;
		checked
		{
			// Quoted strings and #date# literals are blanked to spaces of the same length. An
			// operator inside them then can't be found, but the positions in masked still match ps,
			// so the index can be used to split the original.
			foreach (Match item in Regex.Matches(masked, "(\"[^\"]+\")"))
			{
				string value = item.Value;
				masked = masked.Replace(value, "\"" + Strings.Space(value.Length - 2) + "\"");
			}
			foreach (Match item2 in Regex.Matches(masked, "(#[0-9/: ]+#)"))
			{
				string value2 = item2.Value;
				masked = masked.Replace(value2, "\"" + Strings.Space(value2.Length - 2) + "\"");
			}
			// The list is checked in this order and the first operator found anywhere is used, not
			// the leftmost one. Two-character operators come first so that ">=" is not taken as
			// ">".
			List<string> operators = new List<string> { ">=", "<=", "<>", "=", ">", "<", "+", "-", "*", "/", "^" };
			string rightSide = "";
			foreach (string candidate in operators)
			{
				if (masked.Contains(candidate))
				{
					op = candidate;
					// The split index comes from the masked text, which has the same length as ps,
					// so it cuts the original correctly.
					rightSide = ps.Substring(masked.IndexOf(candidate) + candidate.Length);
					ps = ps.Substring(0, masked.IndexOf(candidate));
					break;
				}
			}
			object[] result;
			if (string.IsNullOrEmpty(op))
			{
				result = ps.Split(",");
			}
			else
			{
				string[] leftParts = ps.Split(",");
				string[] rightParts = rightSide.Split(",");
				List<string> results = new List<string>();
				// A side with a single item is paired with every item of the other side. Example:
				// "1,2,3>2" evaluates "1>2", "2>2" and "3>2". If both sides have several items and
				// the counts differ, the result is an empty array.
				if (leftParts.Length == 1 || rightParts.Length == 1 || leftParts.Length == rightParts.Length)
				{
					string leftItem = Conversions.ToString(leftParts[0]);
					string rightItem = Conversions.ToString(rightParts[0]);
					int lastIndex = Math.Max(leftParts.Length, rightParts.Length) - 1;
					for (int i = 0; i <= lastIndex; i++)
					{
						if (leftParts.Length > 1)
						{
							leftItem = Conversions.ToString(leftParts[i]);
						}
						if (rightParts.Length > 1)
						{
							rightItem = Conversions.ToString(rightParts[i]);
						}
						// For "*", an empty operand yields "0" and Calculate is not called.
						if (Operators.CompareString(op, "*", TextCompare: false) == 0 && (string.IsNullOrEmpty(leftItem) || string.IsNullOrEmpty(rightItem)))
						{
							results.Add(Conversions.ToString(0));
						}
						else
						{
							results.Add(Conversions.ToString(Calculate(leftItem + op + rightItem, 0, false)));
						}
					}
				}
				result = results.ToArray();
			}
			return result;
		}
	}

	/// <summary>
	/// Evaluates a call written as "NAME(args)". It reads the arguments one by one with
	/// getArgToken, evaluates them, and then invokes the FSet method named NAME in upper case with
	/// them. If the second token is not "(", it returns the fixed string below.
	/// </summary>
	private object calFunc(string s)
	{
		object[] Args = null;
		ProjectData.ClearProjectError();
		object result;
		try
		{
			checked
			{
				int argCount = 0;
				int startP = 1;
				string funcName = getToken(s, 1, ref startP);
				string token = getToken(s, startP, ref startP);
				if (Operators.CompareString(token, "(", TextCompare: false) != 0)
				{
					result = "111111111";
				}
				else
				{
					do
					{
						token = getArgToken(s, startP, ref startP);
						// For SUMPRODUCT, an argument containing "*" is split into factors. Each
						// factor has its parentheses stripped and is expanded by EvalArrParams
						// into its own array argument.
						if (Operators.CompareString(funcName, "SUMPRODUCT", TextCompare: false) == 0 && token.IndexOf("*") > -1)
						{
							string[] factors = token.Split("*");
							int lastFactor = factors.Length - 1;
							for (int i = 0; i <= lastFactor; i++)
							{
								factors[i] = factors[i].Trim().Trim('(', ')');
								object[] factorValues = EvalArrParams(factors[i]);
								argCount++;
								// Args is grown by copying into a larger array each time an
								// argument is added.
								Args = (object[])Utils.CopyArray(Args, new object[argCount + 1]);
								Args[argCount - 1] = factorValues;
							}
							continue;
						}
						// Branches of IF1 are evaluated lazily. When the "then" argument (argCount
						// 1) comes next and the condition is false, or the "else" argument
						// (argCount 2) comes next and it is true, "" is stored and Calculate is
						// skipped. The condition counts as true for "true", a quoted "true", True
						// or "1".
						if (Operators.CompareString(funcName, "IF1", TextCompare: false) == 0 && (argCount == 1 || argCount == 2))
						{
							bool condition = Operators.CompareString(Strings.LCase(Conversions.ToString(Args[0])), "\"true\"", TextCompare: false) == 0
								|| Operators.CompareString(Strings.LCase(Conversions.ToString(Args[0])), "true", TextCompare: false) == 0
								|| Operators.ConditionalCompareObjectEqual(Args[0], true, TextCompare: false)
								|| Operators.ConditionalCompareObjectEqual(Args[0], "1", TextCompare: false);
							if ((argCount == 1) ? !condition : condition)
							{
								argCount++;
								Args = (object[])Utils.CopyArray(Args, new object[argCount + 1]);
								Args[argCount - 1] = "";
								continue;
							}
						}
						// Every other argument is evaluated by Calculate and then passed through
						// modGen.getNoDblmarkStr before being stored.
						object value = RuntimeHelpers.GetObjectValue(Calculate(token, 0, true));
						argCount++;
						Args = (object[])Utils.CopyArray(Args, new object[argCount + 1]);
						modGen.getNoDblmarkStr(ref value);
						Args[argCount - 1] = RuntimeHelpers.GetObjectValue(value);
					}
					while (startP <= Strings.Len(s));
					// Dispatch is by name at run time, so the method name and argument count have
					// to match an FSet method.
					object funcResult = RuntimeHelpers.GetObjectValue(Versioned.CallByName(myF, Strings.UCase(funcName), CallType.Method, Args));
					if (funcResult == null)
					{
						msErrDesc = "计算函数" + s + "时出现错误。";
						result = "";
					}
					else
					{
						result = RuntimeHelpers.GetObjectValue(funcResult);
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
				string token = default(string);
				int length = default(int);
				int tokenStart = default(int);
				int pos = startP;
				tokenStart = pos;
				length = Strings.Len(s);
				bool done = false;
				int depth = 1;
				// The depth starts at 1 because the opening parenthesis of the call has already
				// been read. A "," or ")" at depth 1 ends the argument. tokenStart keeps the start of
				// that closing token, so the argument text leaves it out, while newP moves past
				// it.
				while (!done && pos <= length)
				{
					tokenStart = pos;
					token = getToken(s, pos, ref pos);
					if (Operators.CompareString(token, "(", TextCompare: false) == 0)
					{
						depth++;
					}
					else if (Operators.CompareString(token, ",", TextCompare: false) == 0)
					{
						if (depth == 1)
						{
							done = true;
						}
					}
					else if (Operators.CompareString(token, ")", TextCompare: false) == 0)
					{
						if (depth == 1)
						{
							done = true;
						}
						else
						{
							depth--;
						}
					}
				}
				// Example: s = "SUM(1,(2+3))", startP = 7. The inner ")" lowers depth to 1, and
				// the ")" at 12 ends the argument, giving "(2+3)" with newP = 13.
				token = Strings.Mid(s, startP, Conversions.ToInteger(Interaction.IIf(tokenStart - startP < 0, 1, tokenStart - startP)));
				newP = pos;
				result = token;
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
	/// Quotes a non-numeric result so it can be fed back as a string literal. Numbers are left
	/// unchanged, and an empty result becomes a pair of quote characters.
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
		bool needsQuotes = false;
		// Quoting is needed only when neither end is "#", neither end is a double quote, and the
		// text is not "true" or "false" in any case. Example: abc becomes "abc", while #x# stays
		// as it is.
		if (checked(Operators.CompareString(Strings.Left(sResult, 1), "#", TextCompare: false) != 0 & Operators.CompareString(Strings.Right(sResult, 1), "#", TextCompare: false) != 0 && Operators.CompareString(Strings.Left(sResult, 1), "\"", TextCompare: false) != 0 & Operators.CompareString(Strings.Right(sResult, 1), "\"", TextCompare: false) != 0 && Operators.CompareString(Strings.LCase(sResult), "true", TextCompare: false) != 0 & Operators.CompareString(Strings.LCase(sResult), "false", TextCompare: false) != 0))
		{
			needsQuotes = true;
		}
		// A negative number written in parentheses, such as "(-5)", is left unquoted; the inner
		// text comes from dropping the first and last characters.
		if (checked(needsQuotes && Operators.CompareString(Strings.Left(sResult, 1), "(", TextCompare: false) == 0 & Operators.CompareString(Strings.Right(sResult, 1), ")", TextCompare: false) == 0 && Versioned.IsNumeric(Strings.Left(Strings.Right(sResult, checked(Strings.Len(sResult) - 1)), checked(Strings.Len(sResult) - 2))) && Conversions.ToDouble(Strings.Left(Strings.Right(sResult, checked(Strings.Len(sResult) - 1)), checked(Strings.Len(sResult) - 2))) < 0.0))
		{
			needsQuotes = false;
		}
		if (needsQuotes)
		{
			sResult = "\"" + sResult + "\"";
		}
	}

	/// <summary>
	/// Rewrites an expression before evaluation. It fills in missing operands with "0" or with an
	/// empty quoted string, quotes plain operands of "&amp;", and turns "%" into "/100". It walks
	/// the tokens with pos (the current token's start), nextPos and prevPos, and shifts nextPos by
	/// however many characters it inserts.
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
					string expr = str;
					int pos = 1;
					int nextPos = 1;
					int prevPos = 0;
					string curToken = "";
					string prevToken = "";
					bool numeric = false;
					do
					{
						prevPos = pos;
						pos = nextPos;
						prevToken = curToken;
						curToken = getToken(expr, pos, ref nextPos);
						// An expression that starts with an operator, "," or ")" gets an operand
						// prepended. Example: "-5" becomes "0-5", and "=abc" gets an empty quoted
						// string in front.
						if (pos == 1 & Operators.CompareString(curToken, "", TextCompare: false) != 0 & Operators.CompareString(curToken, "(", TextCompare: false) != 0 & Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + curToken + "|") > 0)
						{
							if (Strings.InStr("|+|-|/|\\|*|%|^|", "|" + curToken + "|") > 0)
							{
								numeric = true;
							}
							else if (Strings.InStr("|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>|", "|" + curToken + "|") > 0 && nextPos < Strings.Len(expr))
							{
								prevPos = nextPos;
								string nextToken = getToken(expr, prevPos, ref nextPos);
								nextPos = prevPos;
								numeric = Versioned.IsNumeric(nextToken);
							}
							else
							{
								numeric = false;
							}
							if (numeric)
							{
								expr = "0" + expr;
								nextPos += Strings.Len("0");
								prevToken = "0";
							}
							else
							{
								expr = "\"\"" + expr;
								nextPos += Strings.Len("\"\"");
								prevToken = "\"\"";
							}
						}
						else if (Operators.CompareString(prevToken, "", TextCompare: false) != 0 & Operators.CompareString(curToken, "", TextCompare: false) != 0 && Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + prevToken + "|") > 0 & Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + curToken + "|") > 0 && Operators.CompareString(prevToken + curToken, "()", TextCompare: false) != 0 & !(Operators.CompareString(prevToken, ")", TextCompare: false) == 0 | Operators.CompareString(curToken, "(", TextCompare: false) == 0))
						{
							// Two adjacent separators, other than "()", ")x" or "x(", get an
							// operand between them. numeric still holds whether the token before
							// the first separator was a number. Example: "F(5>,1)" becomes
							// "F(5>0,1)".
							if (Strings.InStr("|+|-|/|\\|*|%|^|", "|" + prevToken + "|") > 0 | Strings.InStr("|+|-|/|\\|*|%|^|", "|" + curToken + "|", CompareMethod.Binary) > 0)
							{
								numeric = true;
							}
							else if (numeric && (Strings.InStr("|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>|", "|" + prevToken + "|") > 0 | Strings.InStr("|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>|", "|" + curToken + "|") > 0))
							{
								numeric = true;
							}
							else
							{
								numeric = false;
							}
							if (numeric)
							{
								expr = Strings.Left(expr, pos - 1) + "0" + Strings.Mid(expr, pos);
								nextPos += Strings.Len("0");
								prevToken = "0";
								prevPos = pos;
								pos += Strings.Len("0");
							}
							else
							{
								expr = Strings.Left(expr, pos - 1) + "\"\"" + Strings.Mid(expr, pos);
								nextPos += Strings.Len("\"\"");
								prevToken = "\"\"";
								prevPos = pos;
								pos += Strings.Len("\"\"");
							}
						}
						// Example: "a&b". At "&", "a" is rewritten to "\"a\"" and nextPos moves 2
						// to the right. On the next pass "b" is quoted as well, unless it is
						// followed by "(" and is therefore a function name.
						if (Operators.CompareString(curToken, "&", TextCompare: false) == 0)
						{
							if (Operators.CompareString(prevToken, "", TextCompare: false) != 0 && Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + prevToken + "|") <= 0 && Operators.CompareString(Strings.Left(prevToken, 1), "\"", TextCompare: false) != 0)
							{
								prevToken = "\"" + prevToken + "\"";
								expr = Strings.Left(expr, prevPos - 1) + prevToken + Strings.Mid(expr, pos);
								nextPos += 2;
							}
						}
						else if (Operators.CompareString(prevToken, "&", TextCompare: false) == 0 && Operators.CompareString(curToken, "", TextCompare: false) != 0 && Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + curToken + "|") <= 0 && Operators.CompareString(Strings.Left(curToken, 1), "\"", TextCompare: false) != 0)
						{
							prevPos = nextPos;
							// This peek only reads the next token; nextPos is restored so that the
							// scan does not skip it.
							string nextToken = getToken(expr, prevPos, ref nextPos);
							nextPos = prevPos;
							if (Operators.CompareString(nextToken, "(", TextCompare: false) != 0)
							{
								curToken = "\"" + curToken + "\"";
								expr = Strings.Left(expr, pos - 1) + curToken + Strings.Mid(expr, nextPos);
								nextPos += 2;
							}
						}
						if (Operators.CompareString(curToken, "%", TextCompare: false) == 0)
						{
							// "%" is replaced in place by "/100". Example: "50%" becomes "50/100",
							// and nextPos grows by 3 for the extra characters.
							curToken = "/100";
							expr = Strings.Left(expr, pos - 1) + curToken + Strings.Mid(expr, nextPos);
							nextPos += 3;
						}
						// A trailing operator, "," or "(" gets a closing operand. Example: "5*"
						// becomes "5*0"; "5=" becomes "5=0" because the operand before it is
						// numeric; "a=" gets an empty string appended.
						if (nextPos > Strings.Len(expr) & Operators.CompareString(curToken, "", TextCompare: false) != 0 & Operators.CompareString(curToken, ")", TextCompare: false) != 0 & Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |", "|" + curToken + "|") > 0)
						{
							if (Strings.InStr("|+|-|/|\\|*|%|^|", "|" + curToken + "|") > 0 | Strings.InStr("|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>|", "|" + curToken + "|") > 0 & Versioned.IsNumeric(prevToken))
							{
								numeric = true;
							}
							else
							{
								numeric = false;
							}
							if (numeric)
							{
								expr += "0";
								nextPos += Strings.Len("0");
							}
							else
							{
								expr += "\"\"";
								nextPos += Strings.Len("\"\"");
							}
						}
						// Carried into the next pass as the numeric test of the token two places
						// back from the next current token.
						numeric = Versioned.IsNumeric(prevToken);
					}
					while (nextPos <= Strings.Len(expr));
					result = expr;
				}
			}
		}
		catch (Exception projectError)
		{
			ProjectData.SetProjectError(projectError);
			mlErrNumber = Information.Err().Number;
			msErrDesc = Information.Err().Description;
			// On failure the original text is returned unchanged rather than "".
			result = str;
			ProjectData.ClearProjectError();
		}
		return result;
	}
}
