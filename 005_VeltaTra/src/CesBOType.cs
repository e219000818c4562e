/// <summary>
/// SQL查询条件集合
/// </summary>
public class CESType_DataFilterCond
{
	private CESType_DataFilterCondItemList m_oList = new CESType_DataFilterCondItemList();
	/// <summary>
	/// 查询条件集合
	/// </summary>
	public CESType_DataFilterCondItemList CondList
	{
		get { return this.m_oList; }
	}
	/// <summary>
	/// The conditions whose operator is not "count"; the comparison is exact and case-sensitive.
	/// </summary>
	public System.Collections.Generic.List<CESType_DataFilterCondItem> CondList_NotWithCount
	{
		get { return m_oList.FindAll(o => o.op != "count"); }
	}
	/// <summary>
	/// Only the conditions whose operator is exactly "count". This list and the one above together
	/// hold every condition.
	/// </summary>
	public System.Collections.Generic.List<CESType_DataFilterCondItem> CondList_OnlyCount
	{
		get { return m_oList.FindAll(o => o.op == "count"); }
	}
}
/// <summary>
/// SQL查询条件集合（List类型）
/// </summary>
public class CESType_DataFilterCondItemList : BOList<CESType_DataFilterCondItem>
{
}
/// <summary>
/// SQL查询条件类
/// </summary>
public class CESType_DataFilterCondItem
{
	/// <summary>
	/// 表名
	/// </summary>
	public string TName = "";
	/// <summary>
	/// 字段名
	/// </summary>
	public string FName = "";
	/// <summary>
	/// 字段类型
	/// </summary>
	public int type;
	/// <summary>
	/// 字段类型
	/// </summary>
	public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeNum;
	/// <summary>
	/// 操作符
	/// </summary>
	public string op = "=";
	/// <summary>
	/// 值1
	/// </summary>
	public string v = "";
	/// <summary>
	/// 值2
	/// </summary>
	public string v1 = "";
	/// <summary>
	/// 逻辑选项
	/// </summary>
	public string Logic = "";
	/// <summary>
	/// No initializer, so it takes the enum's zero value.
	/// </summary>
	public CesEnum_FilterDateType DateValueType;
	/// <summary>
	/// 左括号
	/// </summary>
	public string LeftBracket = "";
	/// <summary>
	/// 右括号
	/// </summary>
	public string RightBracket = "";
	/// <summary>
	/// 表的真实名称（有可能是表格形式，需要去掉）
	/// </summary>
	public string TRealName = "";
}

/// <summary>
/// 定义列结构
/// </summary>
public class CESType_DDColumn
{
	/// <summary>
	/// 列名
	/// </summary>
	public string columnName = "";
	/// <summary>
	/// 原始格式类型
	/// </summary>
	public int typeNumber;
	/// <summary>
	/// 原始格式类型
	/// </summary>
	public string typeName = "";
	/// <summary>
	/// 转换格式类型
	/// </summary>
	public string mapType = "";
	/// <summary>
	/// 原始格式类型
	/// </summary>
	public CESEnum_BaseType baseType = CESEnum_BaseType.esBaseTypeNum;
	/// <summary>
	/// 列长度
	/// </summary>
	public int Length;
	/// <summary>
	/// 小数位
	/// </summary>
	public int scale;
	/// <summary>
	/// 是否允许Null值
	/// </summary>
	public bool nullable;
}

/// <summary>
/// System variables of a user session: user, department, organisation and the database date
/// (filled by DBHelper.GetSysVar).
/// </summary>
public struct CESType_SysVar
{
	public int UserId;
	public string UserLogin, UserName, UserDispName;
	public string DeptNo, DeptName, DeptDispName, DeptFullName;
	public string OrgNo, OrgName, OrgDispName, OrgFullName;
	public DateTime CurrentDate, CurrentTime;
}
