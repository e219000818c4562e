/*
 * Plain data classes with no logic. MbTable describes a table, its settings and its MbField
 * entries in Fields, while MbField describes one field. Both carry RttId and their own R and W
 * values.
 */
using System.Collections.Generic;
using CLDBCommon;

public class MbTable // 关联类型定义表结点
{
    /// <summary>
    /// 字段定义集合
    /// </summary>
    public List<MbField> Fields = new List<MbField>();

    /// <summary>
    /// Empty constructor; Fields is already set by its initialiser.
    /// </summary>
    public MbTable()
    {

    }


    /// <summary>
    /// 关联类型结点标识
    /// </summary>
    public string RtId { get; set; }

    /// <summary>
    /// 关联类型定义标识
    /// </summary>
    public int RttId { get; set; }

    /// <summary>
    /// 标题
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// 显示样式
    /// </summary>
    public int ShowStyle { get; set; }

    /// <summary>
    /// 索引规格
    /// </summary>
    public string IndexSpec { get; set; }

    /// <summary>
    /// 索引描述
    /// </summary>
    public string IndexDesc { get; set; }

    /// <summary>
    /// 排序号
    /// </summary>
    public int SortNo { get; set; }

    /// <summary>
    /// 高亮标记
    /// </summary>
    public int Style { get; set; }



    /// <summary>
    /// 读记录权
    /// </summary>
    public int R { get; set; }

    /// <summary>
    /// 写记录权
    /// </summary>
    public int W { get; set; }



}

/// <summary>
/// One field entry as kept in MbTable.Fields. Its R and W are separate from the table's own R and
/// W.
/// </summary>
public class MbField // 关联类型定义字段表结点
{
    public MbField()
    {

    }

    /// <summary>
    /// 关联类型定义标识
    /// </summary>
    public int RttId { get; set; }

    /// <summary>
    /// 字段定义标识
    /// </summary>
    public int RtfId { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// 标题
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// 排序号
    /// </summary>
    public int SortNo { get; set; }

    /// <summary>
    /// 高级Excel功能
    /// </summary>
    public int IfHasExcelFunc { get; set; }

    /// <summary>
    /// 读记录权
    /// </summary>
    public int R { get; set; }

    /// <summary>
    /// 写记录权
    /// </summary>
    public int W { get; set; }

    public bool hidden { get; set; }



}
