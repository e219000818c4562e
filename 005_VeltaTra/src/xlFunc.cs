using System;
using NPOI.HSSF.Util;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;

/// <summary>
/// Turns cell addresses into 1-based row and column numbers and back again. errMsg holds the last
/// error and is shared by all callers.
/// </summary>
public static class xlFunc
{
	/// <summary>
	/// 检查传入的字符串是否符合Excel的行列表达式的规范，并转为其数值.
	/// </summary>
	/// <param name="rng">Excel区域的字符串</param>
	/// <param name="r1">区域的首行数</param>
	/// <param name="c1">区域的首列数</param>
	/// <param name="r2">区域的末行数</param>
	/// <param name="c2">区域的末列数</param>
	/// <returns>True/False - 是/否 符合规范</returns>
	public static bool rngBound(string rng, ref int r1, ref int c1, ref int r2 , ref int c2 )
	{	
		errMsg = "";

		string rA = "";		//传入的Excel区域的起始地址（欲计算的完整字符串）
		string rB = "";		//传入的Excel区域的末尾地址
		
		int p = rng.IndexOf(':');		//找出‘：’在传入的字符串中的位置，如果没有找到就返回-1
		// Without ':', one cell is taken as a range that starts and ends on that cell.
		if ( p >= 0 )
		{
			rA = rng.Substring(0 , p );	//如果是区域则从第0位到p，转换为起始地址
			rB = rng.Substring(p + 1);	//如果找到了“：”则将其后的部分设置为末尾地址
		}
		else
		{
			rA = rng;
			rB = rA;					//给末尾地址赋起始地址的值
		}
		
		if ( !CellInterpreter(rA , ref r1 , ref c1 ) ) return false;	//将起始字符串转为行列数字，无效则返回false
		
		if ( !CellInterpreter(rB , ref r2 , ref c2 ) ) return false;	//将末尾字符串转为行列数字，无效则返回false

		int temp = 0;		//做计算中交换数值用的的辅助量
		// The two corners are swapped into order, so "C5:A1" gives rows 1..5 and columns 1..3.
		if ( r1 > r2 )			//如果起始行大于末尾行，则交换
		{
			temp = r1;
			r1 = r2;
			r2 = temp;
		}
		
		if ( c1 > c2 )			//如果起始列大于末尾列，则交换
		{
			temp = c1;
			c1 = c2;
			c2 = temp;
		}
		
		return true;
	}

	private static bool CellInterpreter(string cellAddr,ref int rn , ref int cn )
	{
		errMsg = "";
		string str = cellAddr.Replace("$" , "" );		//去掉$符号

		if (str.Length == 0) 
		{
			errMsg = ResourceExternal.ErrMsg( 31101 , cellAddr );
			return false;
		}

		string rA = ""; 
		string rB = "";

		int len = str.Length;
		for ( int i = 0 ; i < len; i ++ )
		{
			char s = str[i];
			// The letters end at the first digit. Everything after it must parse as the row
			// number; a sign or a space makes the parse fail.
			if ( s >= '0' && s <= '9' )
			{
				rB = str.Substring( i );
				break;
			}
			else
				rA += s.ToString();
		}

		if (!int.TryParse(rB, out rn))
		{
			errMsg = ResourceExternal.LoadResString( 31103 );
			return false;
		}

		// Only the upper bound is checked, so row 0 passes.
		if ( rn > MaxRow )
		{
			errMsg = ResourceExternal.ErrMsg( 31104 , "1~" + MaxRow.ToString() );
			return false;
		}

		// The letters are not checked. An address with no letters gives column 0.
		cn = ColInterpreter(rA);

		return true;
	}

	/// <summary>
	/// 将ABBCC转化成数值
	/// </summary>
	/// <param name="colA"></param>
	/// <returns></returns>
	private static int ColInterpreter( string colA  )
	{
		string s = colA.Replace("$","");
		int n = s.Length;
		if (n == 0) { return 0; }

		char c;
	


		int col = 0;
		int A=65;
		for (int i=0; i<s.Length; i++)
		{
			c = char.ToUpperInvariant(s[i]);
			// Column letters are read as base 26 with A=1: "AB" is 1*26+2 = 28.
			col= col*26 + (int)(c-A+1);
		}
		return col;
	}
	public static int MaxRow = 1048576; 		//Excel最大支持的行数
	public static int MaxCol = 65535;			//Excel最大支持的列数
	public static string XlVersion = "";
	/// <summary>
	/// 由行号和列号生成单元格地址
	/// </summary>
	/// <param name="rn">行号</param>
	/// <param name="cn">列号</param>
	/// <returns></returns>
	public static string CellCombiner( int rn  , int  cn )
	{
		string s="";
		s += ColCombiner(cn );
		s += rn.ToString();
		return s;
	}
	private static string ColCombiner(int col )
	{
		string s="";
		int NN=0;
		int a = 0;
		int b=0;
		int A=65;
		NN = 0;
		a = col;
		// Works from the last letter back, where a remainder of 0 stands for 'Z': 28 becomes "AB",
		// 52 becomes "AZ". Column 0 or less gives no valid letter.
		while ( a > 26 )
		{
			NN = a % 26;
			if ( NN == 0)  NN = 26;
			a = ( a - NN) / 26;
			s= ((char)(A + NN -1)).ToString() + s;
		}
		s=((char)(A + a-1)).ToString()+s;
		return s;
	}

	/// <summary>
	/// 由范围的两个坐标创建Excel范围表达式
	/// </summary>
	/// <param name="r1">第一行行号</param>
	/// <param name="c1">第一列列号</param>
	/// <param name="r2">第二行行号</param>
	/// <param name="c2">第二列列号</param>
	/// <returns>Excel范围表达式</returns>
	public static string RngAddress(int r1 , int c1 , int r2  = 0 , int c2 = 0 )
	{
		// When r2 or c2 is 0, or both corners are the same cell, a single cell address is
		// returned.
		if ((r1 == r2 && c1 == c2) || r2 == 0 || c2 == 0 )
			return CellCombiner(r1 , c1 );
		else
			return CellCombiner(r1 , c1 ) + ":" + CellCombiner(r2 , c2 );
	}
	/// <summary>
	/// 类的错误信息
	/// </summary>
	public static string errMsg = "";
}
