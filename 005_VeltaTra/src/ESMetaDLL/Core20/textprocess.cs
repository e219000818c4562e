/*
 * Holds plain data types for join conditions, rule relations, rule filters and single field fills,
 * plus cURule_SetManner, a list of fills that describes how one rule assigns values. Fills enter
 * the list through either Add overload, which both register an item under its field name and
 * destination id. The Desc text is cached in a private field and rebuilt by MakeDesc after bulk
 * changes. FromXml_ and ToXml_ read and write a Manners element with Manner children, and loading
 * always clears the list first.
 */
using System;
using System.Xml;

using ESBasic;

namespace ESMetaDLL.Core20
{
    /// <summary>
    /// 连接条件，主表tabJoin.FldName = 从表.FldName
    /// </summary>
    public class JoinCond
    {
        /// <summary>
        /// 主表名
        /// </summary>
        public string MasterTable;

        /// <summary>
        /// 从表名
        /// </summary>
        public string SlaveTable;

        public string OP;

        /// <summary>
        /// 字段
        /// </summary>
        public string Cond;
    }

    /// <summary>
    /// 业务规则和领域的关系
    /// </summary>
    public class ESType_RuleRelation
    {
        /// <summary>
        /// 业务规则ID，用半角逗号分隔
        /// </summary>
        public string RelaRtts = "";

        /// <summary>
        /// 字典ID，用半角逗号分隔
        /// </summary>
        public string RelaRtfs = "";


        /// <summary>
        /// 实体ID，用半角逗号分隔
        /// </summary>
        public string RelaDataTables = "";

        /// <summary>
        /// 数据项ID，用半角逗号分隔
        /// </summary>
        public string RelaDataFields = "";

        /// <summary>
        /// 在过滤业务规则的时候用
        /// </summary>
        public void Clear()
        {
            // Every list goes back to the empty string, the same value it starts with, not to
            // null.
            RelaRtts = "";
            RelaRtfs = "";
            RelaDataTables = "";
            RelaDataFields = "";
        }
    }

    /// <summary>
    /// 过滤业务规则
    /// </summary>
    public class CESType_FilterRule
    {
        /// <summary>
        /// 流程ID
        /// </summary>
        public int wftId = 0;

        /// <summary>
        /// 超级业务规则类型
        /// </summary>
        public int SuperRuleType;

        /// <summary>
        /// 是否包含禁用的业务规则
        /// </summary>
        public bool ContainDisabled;

        /// <summary>
        /// 业务规则Ids，格式为 101,102,103，不含单引号
        /// </summary>
        public string rtIds = "";

        /// <summary>
        /// 涉及的节点或数据项Ids，半角逗号分隔
        /// </summary>
        public string Ids = "";

        /// <summary>
        /// 涉及的节点或数据项Names，半角逗号分隔
        /// </summary>
        public string Names = "";

        /// <summary>
        /// ',ID1=101,ID2=102,'
        /// </summary>
        public string Op = "";


        /// <summary>
        /// ',101=BindDivPolicy,102=ChkJustNoBlank,'
        /// </summary>
        public string RuleType = "";
    }

    /// <summary>
    /// 增补赋值类中的赋值类。变量、数据项，
    /// </summary>
    public class CESType_URuleFill
    {
        /// <summary>
        /// 即目的表字段名
        /// </summary>
        public string FldName = "";

        /// <summary>
        /// 赋值表达式，基本类型的规则
        /// </summary>
        public string Expr = "";

        /// <summary>
        /// 赋值表达式的数据基类型
        /// </summary>
        public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeString;

        /// <summary>
        /// 即目的数据项ID
        /// </summary>
        public int FldIdDest;

        /// <summary>
        /// 是否唯一
        /// </summary>
        public bool IsUnique = false;

        /// <summary>
        /// 排序方式
        /// </summary>
        public CESEnum_OrdType Ord = CESEnum_OrdType.eOrderByNone;

        internal string _FinalSql = "";
        internal XmlElement _FinalNode;
        internal string _FldRealName = "";
        internal bool _HasGrpFunc;
    }

    /// <summary>
    /// 一个规则的赋值方式
    /// </summary>
    public class cURule_SetManner : BOList<CESType_URuleFill>
    {
        private string m_sSetMannerDesc = "";

        /// <summary>
        /// 赋值方式的描述
        /// </summary>
        public string Desc
        {
            get
            {
                // The text is built only on demand: with items present and no cached text, the
                // first read runs MakeDesc, and later reads return the cached text until MakeDesc
                // runs again.
                if (Count > 0 && string.IsNullOrEmpty(m_sSetMannerDesc))
                {
                    MakeDesc();
                }

                return m_sSetMannerDesc;
            }
        }

        /// <summary>
        /// 重新构建赋值方式的描述
        /// </summary>
        public void MakeDesc()
        {
            // The resource call receives a key and fallback text, and its result is appended to
            // the line of each unique item.
            string sUnique = ResourceExternal.LoadResString("R35631", "（目的表唯一）");
            string sRst = "";
            string sIt = "";
            CESType_URuleFill item = null;
            for (int i = 0; i < Count; i++)
            {
                item = Item(i);
                // Each line is indented four spaces, for example FldName "A" and Expr "B+1" give "
                // A = B+1", plus the unique suffix when IsUnique is set.
                sIt = string.Format("    {0} = {1}{2}", item.FldName, item.Expr, item.IsUnique ? sUnique : "");
                if (item.Ord is not CESEnum_OrdType.eOrderByNone)
                {
                    // Ascending order takes message 35605, and any other order that is not none
                    // takes 35606.
                    sIt = sIt + " (" + GetErrMsg(item.Ord == CESEnum_OrdType.eOrderByAsc ? 35605 : 35606, new string[] { }) + ")";
                }

                // A newline is added only before the second and later lines, so two fills give
                // line1, newline, line2 with no trailing newline.
                if (i > 0)
                {
                    sRst += Environment.NewLine;
                }

                sRst += sIt;
            }

            m_sSetMannerDesc = sRst;
        }


        /// <summary>
        /// 添加
        /// </summary>
        public void Add(int fldIdDest, string fldName, string expr, CESEnum_BaseType baseType, bool isUnique = false, CESEnum_OrdType ord = CESEnum_OrdType.eOrderByNone)
        {
            CESType_URuleFill fill_1 = new CESType_URuleFill();
            fill_1.FldIdDest = fldIdDest;
            fill_1.FldName = fldName;
            fill_1.Expr = expr;
            fill_1.BaseType = baseType;
            fill_1.IsUnique = isUnique;
            fill_1.Ord = ord;
            // The field name and destination id go with the item to the three-argument Add, so
            // both overloads register items the same way.
            Add(fldName, fill_1, fldIdDest);
        }

        public void Add(CESType_URuleFill item)
        {
            // Uses the item's own FldName and FldIdDest, matching the keys set by the other
            // overload.
            Add(item.FldName, item, item.FldIdDest);
        }


        /// <summary>
        /// 用其他数据项或实体替换faker中的数据项或实体，（应用于继承阶段）
        /// </summary>
        internal void ReplaceName_(string replaceDtName = "", string replaceFldNames = "")
        {
            // With neither a table nor field names to replace, no expression changes and the
            // cached description stays as it was.
            if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
            {
                return;
            }

            string sRst = "";
            for (int i = 0; i < Count; i++)
            {
                CESType_URuleFill item = Item(i);
                // Only Expr is rewritten, and FldName keeps its value.
                sRst = RulePubFunc.ReplaceNameInExpr(item.Expr, replaceDtName, replaceFldNames);
                item.Expr = sRst;
            }

            // The description embeds each Expr, so it must be rebuilt after the rewrite.
            MakeDesc();
        }

        /// <summary>
        /// 从Xml加载
        /// </summary>
        internal void FromXml_(XmlElement mannersNode, ESDBFields fields)
        {
            ESDBField field = null;
            // Clearing first makes a load replace the current fills instead of adding to them.
            Clear();
            foreach (XmlElement node in mannersNode.ChildNodes)
            {
                // Name, id and base type come from the matched field, while the XML supplies only
                // the name lookup, expr, isUnique and ord.
                field = fields.Item(Pubfunc.getNodeAttr(node, "FldName", ""));
                // Children whose field cannot be found, or whose field id is 0, are skipped
                // without an error.
                if (field is not null && 0 != field.Id)
                {
                    // Any nonzero isUnique counts as true, and ord is cast straight to the enum
                    // without a range check.
                    Add(field.Id, field.Name, Pubfunc.getNodeAttr(node, "expr", ""), field.BaseType, Pubfunc.getNodeAttr(node, "isUnique", 0) != 0, (CESEnum_OrdType)Pubfunc.getNodeAttr(node, "ord", 0));
                }
            }

            MakeDesc();
        }

        /// <summary>
        /// 导出Xml
        /// </summary>
        internal XmlElement ToXml_(XmlDocument xml)
        {
            // The attributes written here match the ones FromXml_ reads, and FldIdDest and
            // BaseType are left out because loading takes them from the fields collection.
            XmlElement rNode = xml.CreateElement("Manners");
            XmlElement aNode = null;
            foreach (CESType_URuleFill manner in this)
            {
                aNode = xml.CreateElement("Manner");
                rNode.AppendChild(aNode);
                aNode.SetAttribute("FldName", manner.FldName);
                aNode.SetAttribute("expr", manner.Expr);
                // Unique is stored as "1" or "0", which FromXml_ turns back into a bool by testing
                // for nonzero.
                aNode.SetAttribute("isUnique", manner.IsUnique ? "1" : "0");
                aNode.SetAttribute("ord", ((int)manner.Ord).ToString());
            }

            // CreateElement does not attach the element, so the caller must place the returned
            // Manners node in the document.
            return rNode;
        }
    }
}
