using System.Collections.Generic;

public class CESType_DataFilterCond
{
    private CESType_DataFilterCondItemList m_oList = new CESType_DataFilterCondItemList();
    /// <summary>
    /// 检索条件
    /// </summary>
    public CESType_DataFilterCondItemList CondList
    {
        get { return m_oList; }
    }

    /// <summary>
    /// 列出所有非统计项
    /// </summary>
    public List<CESType_DataFilterCondItem> CondList_NotWithCount
    {
        get
        {
            // Every item whose op is not "count" is a filter condition; the count items are
            // returned separately by CondList_OnlyCount.
            return m_oList.FindAll(o => o.op != "count");
        }
    }

    /// <summary>
    /// 列出所有统计项
    /// </summary>
    public List<CESType_DataFilterCondItem> CondList_OnlyCount
    {
        get
        {
            return m_oList.FindAll(o=>o.op=="count");
        }
    }
}

/// <summary>
/// List of condition items; FindAll is inherited from BOList.
/// </summary>
public class CESType_DataFilterCondItemList : BOList<CESType_DataFilterCondItem>
{
}

/// <summary>
/// 数据过滤条件项
/// </summary>
public class CESType_DataFilterCondItem
{
    /// <summary>
    /// 数据表名称
    /// </summary>
    public string TName = "";
    /// <summary>
    /// 字段名称
    /// </summary>
    public string FName = "";
    /// <summary>
    /// 字段类型
    /// </summary>
    public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeNum;
    /// <summary>
    /// Comparison operator; the value "count" marks a statistics item rather than a filter.
    /// </summary>
    public string op = "=";
    /// <summary>
    /// 值
    /// </summary>
    public string v = "";

    /// <summary>
    /// Second value, held alongside v.
    /// </summary>
    public string v1 = "";
    /// <summary>
    /// 日期值类型（1:系统暂时定义类型,2:自定义类型）为日期类型时有效
    /// </summary>
    public CesEnum_FilterDateType DateValueType = CesEnum_FilterDateType.CesUserDefined;
    /// <summary>
    /// 数据查询类型（在部分应用中需要指定，一般情况不需要）
    /// </summary>
    public int type = 0;
    /// <summary>
    /// 变量真实名称（在部分应用中需要指定，一般情况不需要）
    /// </summary>
    public string TRealName = "";

    /// <summary>
    /// 左括号
    /// </summary>
    public string LeftBracket = "";
    /// <summary>
    /// 右括号
    /// </summary>
    public string RightBracket = "";

    /// <summary>
    /// Joining logic for this item in the condition expression; empty by default.
    /// </summary>
    public string Logic = "";
}
