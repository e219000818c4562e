// The names of the columns that every data table and local
// case table carries besides the template's own fields.

/// <summary>
/// 系统常量
/// </summary>
public static class ESConstDef
{
    /// <summary>Prefix of the system columns.</summary>
    public const string ExcelServer = "ExcelServer";
    public const string ExcelServerRcId = "ExcelServerRcId";
    /// <summary>Prefix of a field's column in a local case table ("F" + field id).</summary>
    public const string FLD_F = "F";
    /// <summary>Row number column of a local case table.</summary>
    public const string FLD_RN = "rn";
}

public static class TableRepo
{
    /// <summary>
    /// 数据表的系统字段
    /// </summary>
    public static class ES_SystemTableFields
    {
        public const string ExcelServerRcId = "ExcelServerRcId";
        public const string ExcelServerRtId = "ExcelServerRtId";
        public const string ExcelServerWiId = "ExcelServerWiId";
        public const string ExcelServerRn = "ExcelServerRn";
        public const string ExcelServerCn = "ExcelServerCn";
        public const string ExcelServerRC = "ExcelServerRC";
        public const string ExcelServerRC1 = "ExcelServerRC1";
        public const string ExcelServerCHG = "ExcelServerCHG";
    }
}
