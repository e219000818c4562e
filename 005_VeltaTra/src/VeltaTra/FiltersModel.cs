/*
 * Plain containers for query conditions; each FilterModel holds a field id and name, an operator,
 * a value, brackets and an and/or link.
 */
namespace VeltaTra;

using System.Xml.Serialization;
using CLDBCommon;

/// <summary>
/// 查询可以使用的条件
/// </summary>
public class FilterModel { public string fid = ""; public string fname = ""; public string op = "";
    public string v = "";public string leftBracket="";public string rightBracket="";

    /// <summary>
    /// and,or
    /// </summary>
    public string logic = "";
}

public class FiltersModel { public List<FilterModel> list; }
