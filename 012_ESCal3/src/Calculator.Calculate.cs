using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;
using System;

namespace ESCal3;

public partial class Calculator
{
	/// <summary>
	/// Evaluates an expression. Missing operands are filled in (ins), each function call is
	/// calculated through FSet (calFunc) and put back as a literal, and the operators left are
	/// folded by FormulaExp. With bQuote a text result comes back quoted (GetStrResult), so it
	/// can be put into an expression again. iLevel is the caller's nesting level.
	/// </summary>
	public object Calculate(string sSpec, int iLevel, bool bQuote)
	{
		ProjectData.ClearProjectError();
		try
		{
			string s = ins(sSpec);
			int p = 1;
			checked
			{
				while (p <= Strings.Len(s))
				{
					int iOldP = p;
					string sToken = getToken(s, p, ref p);
					if (Operators.CompareString(sToken, "", TextCompare: false) == 0)
					{
						break;
					}
					int q = p;
					if (Strings.InStr("|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>|", "|" + sToken + "|") > 0 || Strings.Left(sToken, 1) == "\""
						|| Operators.CompareString(getToken(s, p, ref q), "(", TextCompare: false) != 0)
					{
						continue;
					}
					replaceName(ref sToken, ref s, iOldP, ref p);
					string sFunc = getFunc(s, iOldP, p, ref q);
					string sVal = Conversions.ToString(calFunc(sFunc));
					GetStrResult(ref sVal);
					if (!Versioned.IsNumeric(sVal) && Strings.Left(sVal, 1) != "\"" && Strings.Left(sVal, 1) != "#")
					{
						sVal = "\"" + sVal + "\"";
					}
					s = Strings.Left(s, iOldP - 1) + sVal + Strings.Mid(s, q);
					p = iOldP + Strings.Len(sVal);
				}
			}
			string result = Conversions.ToString(new FormulaExp().Execute(s));
			if (bQuote)
			{
				GetStrResult(ref result);
			}
			return result;
		}
		catch (Exception projectError)
		{
			ProjectData.SetProjectError(projectError);
			mlErrNumber = Information.Err().Number;
			msErrDesc = Information.Err().Description;
			ProjectData.ClearProjectError();
			return "";
		}
	}
}
