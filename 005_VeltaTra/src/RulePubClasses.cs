/*
 * Holds per-field fill settings for a rule and a keyed list of them. The list can build a text
 * description, rewrite table and field names inside its expressions, and write itself to XML. Add
 * clears the cached description, and Desc rebuilds it lazily through MakeDesc the next time it is
 * read.
 */
using System;
using System.Xml;

#region 拓展: 设置规则

/// <summary>
/// 填表方式基础信息
/// </summary>
public class CESType_URuleFillRt
{
    /// <summary>
    /// 表单字段ID
    /// </summary>
    public int RtfIdDest = 0;
    public bool IfIndex = false;
    public int RttId = 0;
    public string FldName = "";
    internal string DtName = "";
    /// <summary>
    /// 表达式
    /// </summary>
    public string Expr = "";
    /// <summary>
    /// 基础类型
    /// </summary>
    public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeNum;
    /// <summary>
    /// 输入样式
    /// </summary>
    public CESEnum_TabStyle Style = CESEnum_TabStyle.simple;

}

/// <summary>
/// 设置方法类，包括各个字段的赋值方式
/// </summary>
public class ESRuleNewC_FillManner : BOList<CESType_URuleFillRt>
{
    public string Desc
    {
        get
        {
            // The description is rebuilt only when the cache is empty and the list has entries. An
            // empty list therefore returns "" without calling MakeDesc.
            if (Count > 0 && string.IsNullOrEmpty(m_sFillMannerDesc)) { MakeDesc(); }
            return m_sFillMannerDesc;
        }
    }

    public void Add(int rtfIdDest, string fldName, string expr, bool ifIndex, CESEnum_BaseType baseType, int rttId = 0, CESEnum_TabStyle style = CESEnum_TabStyle.simple)
    {
        CESType_URuleFillRt fm = new CESType_URuleFillRt();
        fm.RtfIdDest = rtfIdDest; fm.FldName = fldName; fm.Expr = expr; fm.IfIndex = ifIndex;
        fm.BaseType = baseType;
        fm.RttId = rttId;
        fm.Style = style;
        // Entries are keyed by the destination field id as text; for example, 12 becomes the key
        // "12".
        Add(rtfIdDest.ToString(), fm, rtfIdDest);
        // Clearing the cache makes the next Desc read rebuild it so the new entry is included.
        m_sFillMannerDesc = "";
    }

    public void MakeDesc()
    {
        string s1 = "";
        string s2 = "";
        CESType_URuleFillRt xx = null;
        for (int i = 0; i < Count; i++)
        {
            xx = Item(i);
            // Each entry becomes one indented "FldName = Expr" line. Lines are joined by newlines
            // with none at the end; two entries A=1 and B=2 give "    A = 1" + NewLine + "    B =
            // 2".
            s2 = string.Format("    {0} = {1}", xx.FldName, xx.Expr);
            if (i > 0) s1 += Environment.NewLine; ;
            s1 += s2;
        }
        m_sFillMannerDesc = s1;
    }


    /// <summary>
    /// 替换字符串表达式中的表名和字段名。
    /// </summary>
    /// <param name="replaceDtNames">格式为： table1,table2:    ,前是原始表名，：后面为替代表名。没有则为空</param>
    /// <param name="replaceFldNames">格式为： table1.fld1,table1.fld2:    ,前原始表名.字段名，：后面为替代表名.字段名。没有则为空</param>
    internal void ReplaceName_(string replaceDtNames = "", string replaceFldNames = "")
    {
        // With both replacement lists empty, the expressions and the cached description stay
        // unchanged.
        if (string.IsNullOrEmpty(replaceDtNames) && string.IsNullOrEmpty(replaceFldNames)) return;
        string s = "";
        for (int i = 0; i < Count; i++)
        {
            var manner = this.Item(i);
            s = RulePubFunc.ReplaceNameInExpr(manner.Expr, replaceDtNames, replaceFldNames);
            manner.Expr = s;
        }
        // The expressions were rewritten in place, so the description is rebuilt to match them.
        MakeDesc();
    }


    internal System.Xml.XmlElement ToXml_(XmlDocument xml)
    {
        XmlElement xes = xml.CreateElement("Manners");
        //转换为xml
        XmlElement xem = null;
        foreach (CESType_URuleFillRt manner in this)
        {
            xem = xml.CreateElement("Manner");
            xes.AppendChild(xem);
            xem.SetAttribute("FldName", manner.FldName);
            xem.SetAttribute("expr", manner.Expr);
            // Only FldName, expr, ifIndex, BaseType and DTName are written. The flag is stored as
            // "1"/"0" and the enum as its integer value.
            xem.SetAttribute("ifIndex", manner.IfIndex ? "1" : "0");
            xem.SetAttribute("BaseType", ((int)manner.BaseType).ToString());
            xem.SetAttribute("DTName", manner.DtName);
        }
        return xes;
    }
    private string m_sFillMannerDesc = "";
}

#endregion
