/*
 * Describes stored-procedure parameters and collects them into a list keyed by name. The list
 * derives each parameter's type enums, builds placeholder SQL fragments from per-type default
 * literals, and produces descriptions and XML for export. Each parameter carries an input
 * expression and a FillItem whose RtfIdDest, when nonzero, marks where an output value is written.
 * All the default-literal helpers read the same static table, so a data type missing from it
 * yields empty text in every fragment.
 */
#region 引用命名空间
using System;
using System.Xml;
using System.Collections.Generic;
using CLDBCommon;
#endregion

/// <summary>
/// Plain data holder. The collection's Add methods overwrite _ESDataType and BaseType from
/// DataType, so DataType is the value to set.
/// </summary>
public class ESRuleProcedure_Param
{
    
    #region 属性
    public int L = 0;
    /// <summary>
    /// 小数位数
    /// </summary>
    public int D = 0;
    /// <summary>
    /// 是否输出参数
    /// </summary>
    public bool IsOutput = false;
    /// <summary>
    /// 参数名称
    /// </summary>
    public string Name = "";
    /// <summary>
    /// ES中的数据类型
    /// </summary>
    public string DataType = "";
    /// <summary>
    /// 数据类型的枚举形式
    /// </summary>
    internal ESDataTypes _ESDataType = ESDataTypes.esString;
    /// <summary>
    /// 基本类型
    /// </summary>
    public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeString;
    /// <summary>
    /// 输入设置，表达式
    /// </summary>
    public string InputExpr = "";
    internal string FinalSql = "";
    /// <summary>
    /// 输出设置，它的宿主，为了简单，直接用填充项
    /// </summary>
    public ESRuleQry_FillItem FillItem = new ESRuleQry_FillItem();
    /// <summary>
    /// 参数序号
    /// </summary>
    public int Num = 0;

    #endregion

    #region 构造函数
    /// <summary>
    /// 构造函数
    /// </summary>
    public ESRuleProcedure_Param() { }
    #endregion

}

/// <summary>
/// 存储过程参数集合类（继承BOList）
/// </summary>
public class ESRuleProcedure_ParamSet : BOList<ESRuleProcedure_Param>
{
    //是否使用了聚合函数；还有是否汇总了字符类型的参数，当本参数集是输出参数集时；否则计划无法优化
    internal bool HasGrpFunc = false;
    /// <summary>
    /// Default literals per data type: a quoted empty string, 0, the text of decimal zero, and
    /// 2000-01-01 quoted as text. The date text comes from DateTime.ToString, so its format follows
    /// the current culture when the type is initialized.
    /// </summary>
    private readonly static Dictionary<CLDBCommon.ESDataTypes, string> dict = new Dictionary<ESDataTypes, string>()
        {
            {ESDataTypes.esString,"''"},
            {ESDataTypes.esInteger,0.ToString()},
            {ESDataTypes.esDouble,0m.ToString()},
            {ESDataTypes.esTime,"'"+ new DateTime(2000,1,1).ToString()+"'"},
    };

    public void Add(ESRuleProcedure_Param item)
    {
        // Derives both enums from DataType, then stores the item under its Name key.
        item._ESDataType = DBHelper.DataTypeString2Enum(item.DataType);
        item.BaseType = DBHelper.DataType2BaseType(item._ESDataType);
        this.Add(item.Name, item);
    }

    /// <summary>
    /// 添加参数
    /// </summary>
    /// <param name="name">参数名</param>
    /// <param name="dataType">数据类型（ES）</param>
    /// <param name="l">最小</param>
    /// <param name="d">最大</param>
    /// <param name="isOutput">是否输出</param>
    /// <param name="inputExpr">输入表达式（如果不是输出）</param>
    /// <param name="num">参数序号</param>
    /// <param name="fillItem">填充项</param>
    public void Add(string name, string dataType, int l, int d, bool isOutput, string inputExpr, int num, ESRuleQry_FillItem fillItem)
    {
        // Performs the same type derivation as the single-item Add; l and d are stored exactly as
        // given.
        ESRuleProcedure_Param x = new ESRuleProcedure_Param();
        x.Name = name;
        x.DataType = dataType;
        x._ESDataType = DBHelper.DataTypeString2Enum(x.DataType);
        x.BaseType = DBHelper.DataType2BaseType(x._ESDataType);
        x.L = l;
        x.D = d;
        x.IsOutput = isOutput;
        x.InputExpr = inputExpr;
        x.Num = num;
        x.FillItem = fillItem;
        this.Add(name, x);
    }

    /// <summary>
    /// 是否拥有输出参数
    /// </summary>
    internal bool HasOutputParam()
    {
        foreach (ESRuleProcedure_Param item in this)
        {
            if (item.IsOutput)
            { return true; }
        }
        return false;
    }
    /// <summary>
    /// 是否拥有输出填充
    /// </summary>
    internal bool HasOutputFill()
    {
        // A parameter counts as filling output when its FillItem has a nonzero RtfIdDest, whether
        // or not IsOutput is set.
        if (this.Count == 0)
        { return false; }
        foreach (ESRuleProcedure_Param item in this)
        {
            if (item.FillItem.RtfIdDest != 0)
            { return true; }
        }
        return false;
    }

    /// <summary>
    /// 默认输出的字段列表
    /// </summary>
    internal string MakeDftOutputSelect()
    {
        // Each output parameter adds "<default> as <name>"; for example, an integer parameter Qty
        // adds "0 as Qty". Input parameters are skipped, and a type missing from the table leaves
        // the default part empty.
        string outputList = "";
        string defVal = "";
        foreach (ESRuleProcedure_Param item in this)
        {
            if (!item.IsOutput)
            { continue; }
            defVal = "";
            // TryGetValue sets defVal to null on a miss, so it is reset to empty text.
            if (!dict.TryGetValue(item._ESDataType, out defVal))
            {
                defVal = "";
            }
            Pubfunc.f_appItemToList(string.Format("{0} as {1}", defVal, item.Name), ref outputList, ",", true);
        }
        return outputList;
    }

    /// <summary>
    /// 默认输入的参数列表
    /// </summary>
    internal string MakeDftParamList()
    {
        // Every parameter, input or output, adds its type's default literal in collection order,
        // which gives a placeholder argument list.
        string inputList = "";
        string defVal = "";
        foreach (ESRuleProcedure_Param item in this)
        {
            defVal = "";
            if (!dict.TryGetValue(item._ESDataType, out defVal))
            {
                defVal = "";
            }
            Pubfunc.f_appItemToList(defVal, ref inputList, ",", true);
        }
        return inputList;
    }

    /// <summary>
    /// 获取参数定义的默认值
    /// </summary>
    internal string GetParamDftVal(string paramName)
    {
        // Looks the parameter up by key, so paramName must match the Name used when it was added.
        ESRuleProcedure_Param x = this.Item(paramName);
        string inputList = "";
        if (!dict.TryGetValue(x._ESDataType, out inputList))
        {
            inputList = "";
        }
        return inputList;
    }

    /// <summary>
    /// 使用名称获取参数
    /// </summary>
    /// <param name="name">名称</param>
    internal ESRuleProcedure_Param GetParamByName(string name)
    {
        // A linear, case-sensitive scan by Name that returns the first match or null.
        if (this.Count == 0)
        { return null; }
        for (int i = 0; i < this.Count; i++)
        {
            if (this[i].Name == name)
            { return this[i]; }
        }
        return null;
    }

    /// <summary>
    /// （某参数可以多次输出到哪些列）
    /// 返回参数到列的转储行为，可能多个参数到一个列
    /// </summary>
    internal ESRuleQry_FillSet GetOutputParamFillSet()
    {
        // Collects fill items with a nonzero RtfIdDest regardless of IsOutput, so several
        // parameters may point at the same column.
        ESRuleQry_FillSet x = new ESRuleQry_FillSet();
        foreach (ESRuleProcedure_Param item in this)
        {
            if (item.FillItem.RtfIdDest != 0)
            { x.Add(item.FillItem); }
        }
        return x;
    }

    //替换公式中的空间名称
    internal void ReplaceName_(string replaceDtNames = "", string replaceFldNames = "")
    {
        // Nothing is renamed when both lists are empty; otherwise every InputExpr is rewritten in
        // place.
        if (string.IsNullOrEmpty(replaceDtNames) && string.IsNullOrEmpty(replaceFldNames))
        { return; }

        string InputExprRep = "";
        for (int i = 0; i < this.Count; i++)
        {
            ESRuleProcedure_Param item = this.Item(i);
            InputExprRep = RulePubFunc.ReplaceNameInExpr(item.InputExpr, replaceDtNames, replaceFldNames);
            item.InputExpr = InputExprRep;
        }
    }
    public string Desc = "";

    /// <summary>
    /// 生成描述
    /// </summary>
    public void MakeDesc()
    {
        // Builds an input block from parameters that have an InputExpr and an output block from
        // output parameters whose FillItem has a FldName, each headed by a resource label. When
        // both blocks exist they are joined by a newline, and a nonempty result ends with one. For
        // example, a lone parameter A with InputExpr 1 gives the input label, a newline, "
        // A=1", then a final newline.
        this.Desc = "";
        if (this.Count == 0) { return; }

        ESRuleProcedure_Param item = null;
        string inStr = "", outStr = "", desc = "";
        for (int i = 0; i < this.Count; i++)
        {
            item = this.Item(i);
            if (!string.IsNullOrEmpty(item.InputExpr))
            {
                Pubfunc.f_appItemToList(string.Format("    {0}={1}", item.Name, item.InputExpr), ref inStr, "\n");
            }
            if (item.IsOutput&&!string.IsNullOrEmpty(item.FillItem.FldName))
            {
                Pubfunc.f_appItemToList(string.Format("    {0}={1}", item.FillItem.FldName, item.Name), ref outStr, "\n");
            }
        }
        if (inStr != "")
        {
            inStr = ResourceExternal.LoadResString("R87012", "输入参数：") + "\n" + inStr;
        }
        if (outStr != "")
        {
            outStr = ResourceExternal.LoadResString("R87013", "返回参数：") + "\n" + outStr;
        }
        if (inStr == "")
        {
            desc = outStr;
        }
        else if (outStr == "")
        {
            desc = inStr;
        }
        else
        { desc = inStr + "\n" + outStr; }
        if (desc != "")
        { desc += "\n"; }
        this.Desc = desc;
    }

    /// <summary>
    /// 生成xml节点，用于导出公式
    /// </summary>
    internal XmlElement ToXml_(XmlDocument xml)
    {
        // Writes one Param element per parameter under Params. IsOutput is written as 1 or 0, and
        // only FldName is kept from the fill item.
        XmlElement node = xml.CreateElement("Params");
        XmlElement item = null;
        foreach (ESRuleProcedure_Param x in this)
        {
            item = xml.CreateElement("Param");
            node.AppendChild(item);
            item.SetAttribute("Name", x.Name);
            item.SetAttribute("DataType", x.DataType);
            item.SetAttribute("L", x.L.ToString());
            item.SetAttribute("D", x.D.ToString());
            item.SetAttribute("IsOutput", x.IsOutput ? "1" : "0");
            item.SetAttribute("InputExpr", x.InputExpr);
            item.SetAttribute("Num", x.Num.ToString());
            item.SetAttribute("FldName", x.FillItem.FldName);
        }
        return node;
    }
}
