/// <summary>
/// Describes one database column: name, type id and name, length, scale, nullability and base type.
/// </summary>
public class CESType_DDColumn
{
    /// <summary>
    /// 列名
    /// </summary>
    public string columnName = "";
    /// <summary>
    /// 数据类型ID
    /// </summary>
    public int typeNumber = 0;
    /// <summary>
    /// 数据类型名
    /// </summary>
    public string typeName = "";
    /// <summary>
    /// 列长度
    /// </summary>
    public int Length = 0;
    /// <summary>
    /// 小数位数
    /// </summary>
    public int scale = 0;
    /// <summary>
    /// 是否允许空值
    /// </summary>
    public bool nullable = false;
    /// <summary>
    /// 指定字段类型的标计
    /// </summary>
    public string mapType = "";
    /// <summary>
    /// 列的基本数据类型
    /// </summary>
    public CESEnum_BaseType baseType = CESEnum_BaseType.esBaseTypeNum;
}
