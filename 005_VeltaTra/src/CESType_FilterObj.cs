// The filter of a template
// object list.

/// <summary>
/// 模板对象的查询条件
/// </summary>
public class CESType_FilterObj
{
    /// <summary>OpType of the objects; below 0 takes every one.</summary>
    public int OpType = -1;
    /// <summary>Object types, comma-separated; empty takes every type.</summary>
    public string ObjTypes = "";
    public string ObjNames = "";
    /// <summary>Template category whose path the objects lie under; 0 takes all.</summary>
    public int rtClassId = 0;
    /// <summary>Only the objects this user may see; 0 takes all.</summary>
    public int UserId = 0;
}

/// <summary>
/// 查询条件项：字段（数据集.字段）、操作符和值
/// </summary>
public class CESType_ESQryCond
{
    public string Field = "";
    public string Op = "=";
    public string Value = "";
    public string Value1 = "";
}
