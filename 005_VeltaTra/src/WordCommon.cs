/// <summary>
/// Excel数据结构
/// </summary>
public class WordData
{
	/// <summary>
	/// 数据类型
	/// </summary>
	public CESEnum_BaseType BaseType
	{
		get;
		set;
	}

	/// <summary>
	/// 时间格式
	/// </summary>
	public CESEnum_TimeFmt TimeFmt
	{
		get;
		set;
	} 

	/// <summary>
	/// 值
	/// </summary>
	public object Val
	{
		get;
		set;
	} 
	/// <summary>
	/// 格式化
	/// </summary>
	public string DataFormat
	{
		get;
		set;
	} 

	public WordData()
	{
	}

	public WordData( CESEnum_BaseType type , CESEnum_TimeFmt timeFmt, object val )
	{
		this.BaseType = type;
		this.TimeFmt = timeFmt;
		this.Val = val;
	}

	public override string ToString()
	{
		// A null value gives "Type|" with nothing after the bar.
		return this.BaseType.ToString() + "|" + this.Val?.ToString();
	}
}
/// <summary>
/// Excel合并单元格的类
/// </summary>
public class MergeRowCol
{
	public MergeRowCol(int row, int col)
	{
		this.Row = row;
		this.Col = col;
	}
	
	/// <summary>
	/// 行
	/// </summary>
	public int Row{ get; set; }
	/// <summary>
	/// 列
	/// </summary>
	public int Col{ get; set; }
}
