using System.Collections.Generic;

public class ESSmCmd_Fill : BOItem
{
    /// <summary>
    /// CmdId_0 and CmdName_0 hold the values from the last save, as set in AfterSave_.
    /// </summary>
    internal int CmdId_0;

    /// <summary>
    /// 本cmd对应的智能流程ID
    /// </summary>
    public int AppId;

    /// <summary>
    /// 关联的模式流程
    /// </summary> 
    public string CmdName = "";
    public string CmdName_0 = "";

    internal string Db = "";

    public string CmdDesc = "";
    /// <summary>
    /// 关联的RtId,支持多ID
    /// </summary>
    public string RtId = "";

    /// <summary>
    /// 取数配置聚合类型 0-单表 1-父子 2-聚合 3-会议 -1自定义 ESEnum_FillSmCmd_CmdType
    /// </summary>
    public int CmdType;

    public string Spec = "";
    /// <summary>
    /// 字段分隔符 T-字段内部；R，五中的；F，六大类
    /// </summary>
    public string SepaSigT = "";
    public string SepaSigR = "";
    public string SepaSigF = "";

    public int CmdId
    {
        get;
        internal set;
    }

    internal string TableNames = "";
    /// <summary>
    /// 六个文件的字段基本类型
    /// 00_table_field_map.xml
    /// </summary>
    internal Dictionary<string, string> hBaseTypeOfFld = new Dictionary<string, string>();
    /// <summary>
    /// 六个文件的字段友好名
    /// </summary>
    internal Dictionary<string, string> hDtName = new Dictionary<string, string>();
    /// <summary>
    /// 六个文件
    /// </summary>
    internal Dictionary<string, string> hFldName = new Dictionary<string, string>();

    internal override void AfterSave_()
    {
        ExistsInDB = true;
        // Snapshots taken after a save so later edits to the id or name can be compared with what
        // is stored.
        CmdId_0 = CmdId;
        CmdName_0 = CmdName;
    }
}
