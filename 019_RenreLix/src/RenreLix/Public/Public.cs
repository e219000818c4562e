namespace RenreLix.Public
{
    /// <summary>
    /// These values are what the "bt" attributes carry for each field.
    /// </summary>
    public enum CESEnum_BaseType
    {
        //值:变量类型
        esBaseTypeNum = 1, // `1` 数字
        esBaseTypeString = 2, // `2` 字符串
        esBaseTypeDate = 3, // `3` 日期
        esBaseTypePic = 6, // `6` 图片 ：客户端中，我们无法动态下载服务器资源
        esBaseTypeLink = 7, // `7` 链接 
        esBaseTypeNText = 8, // `8` 多行文本
        esBaseTypeFpTmp = 11, // `11` 浮动文本
    } // 软件对指标及其他字段数据基本类型


    /// <summary>
    /// The numbers match the tables' "s" attribute. GetData_n and RefreshFldRng also compare
    /// against 2 and 3 directly, so these values must not change.
    /// </summary>
    public enum CESEnum_TabStyle
    {
        unknown = 0, // 未知
        simple = 1, // 单行
        byRow = 2, // 按行列表
        byCol = 3, // 按列列表
        cross = 4 // 交叉表
    } // '制表样式
}
