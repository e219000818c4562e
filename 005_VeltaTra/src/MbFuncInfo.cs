/*
 * Plain data holders with no behaviour: MbFuncInfo carries the settings of one function entry,
 * including link, watermark, print and search-icon options, and MbFuncClass carries one entry of a
 * class view linking a function item to its class.
 */
using System;

/// <summary>
/// Every member but ESWaterMarking is an auto-property, so a new instance starts with null strings,
/// zero numbers and false flags.
/// </summary>
public class MbFuncInfo
{
    public int ObjType { get; set; }
    public int Id { get; set; }
    public string Name { get; set; }
    public int ClassId { get; set; }
    public string ClassName { get; set; }
    public string OrdNum { get; set; }
    public int UserId { get; set; }
    public string RtId { get; set; }
    public bool RtQryOnly { get; set; }
    public int QryId { get; set; }
    public string FuncNo { get; set; }
    public string FuncName { get; set; }
    public string Icon { get; set; }
    public string FullName { get; set; }
    public int FuncId { get; set; }
    public int LinkType { get; set; }
    public string LinkId { get; set; }
    public string LinkName { get; set; }
    public int OpType { get; set; }
    public int Version { get; set; }
    public int FormList { get; set; }
    public string Path { get; set; }
    public int MpId { get; set; }
    public bool Enable { get; set; }
    public bool DirectFill { get; set; }
    public string DirectFillName { get; set; }
    public bool W { get; set; }
    public bool IsOuterLink { get; set; }
    public int LinkUserId { get; set; }
    public string LinkUserName { get; set; }
    public bool Visitor { get; set; }
    /// <summary>
    /// 权限水印对象
    /// </summary>
    public ESWaterMarking ESWaterMarking = new ESWaterMarking();
    /// <summary>
    /// Until set, this holds the enum value whose underlying number is 0.
    /// </summary>
    public CESEnum_WaterMarkingUseType WaterMarkingUseType { get; set; }
    public string WaterMarkingUseRange { get; set; }
    /// <summary>
    /// 预览打印配置
    /// </summary>
    public string PrtCfg { get; set; }
    /// <summary>
    /// 搜索时的图标配置
    /// </summary>
    public string IconProp { get; set; }
    /// <summary>
    /// 分组名称
    /// </summary>
    public string Grp { get; set; }
    /// <summary>
    /// 应用编辑条件
    /// </summary>
    public bool ApplyConditionFormat { get; set; }
}

// <summary>
// 分类视图类
// </summary>
public class MbFuncClass
{
    /// <summary>
    /// 功能项目id
    /// </summary>
    public int FuncId { get; set; }
    /// <summary>
    /// 功能项目名称
    /// </summary>
    public string FuncName { get; set; }
    /// <summary>
    /// 链接类型0表界面，-1功能项目，1功能类别
    /// </summary>
    public int LinkType { get; set; }
    /// <summary>
    /// 链接ID
    /// </summary>
    public string LinkId { get; set; }
    /// <summary>
    /// 功能类别Id
    /// </summary>
    public int ClassId { get; set; }
}
