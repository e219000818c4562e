/*
 * Defines one control field of a standard form together with where its options come from: a data
 * table with a filter, a value field, an optional order field and an inline value set. GetSpec_
 * turns these settings into a simple distinct query rule, keeps the rule's spec text in ExpSpec
 * and its table relations in Rela, then applies any table and field renames to the control itself.
 * ToXml_ writes the settings as an "std" element and includes the value set only when Ds.DsType is
 * 0.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace ESBasic.Loggers.ClDbTypes
{

    public enum CESEnum_StdFormControlType//标准表单的控件类型
    {
        eKeyboardInput=0, //手工输入
        eListOneSelect=1, //列表单选
        eCheckboxList=2, //多选
        eCascadeCombobox=3, // 级联下拉
        eListMultiSelect=4, //列表多选
        /// <summary>
        /// Alias with the same value as eCheckboxList, so both names are written to XML as 2.
        /// </summary>
        checkbox = eCheckboxList,
    }

    /// <summary>
    /// 标准表单中的控件字段定义
    /// </summary>
    public class ESStdFormControl:StdBase
    {
        #region 属性

        /// <summary>
        /// Created once per control and exposed without a setter, so the reference never changes;
        /// DtName reads and writes through it.
        /// </summary>
        private CESType_StdDt m_oDs=new CESType_StdDt();

        /// <summary>
        /// 目标数据表和过滤条件
        /// </summary>
        public CESType_StdDt Ds
        {
            get { return m_oDs; }
        }

         
        /// <summary>
        /// 值所在字段名
        /// </summary>
        public string VFldName="";

        /// <summary>
        /// 排序字段名。如果数据来自值集，该属性无效
        /// </summary>
        public string OrderFldName="";

        /// <summary>
        /// 排序类型。如果数据来自值集，该属性无效
        /// </summary>
        public CESEnum_OrdType OrderType;

        /// <summary>
        /// 每行最多显示几个选项，目前对复选框有效，默认3
        /// </summary>
        public int MaxOfRow=3;

        /// <summary>
        /// 多选时，各个选项之间用什么字符分隔，默认“,”
        /// </summary>
        public string SplitChar = ",";

        /// <summary>
        /// Written to XML only when Ds.DsType is 0.
        /// </summary>
        private ESStdValSet m_lValSet = new ESStdValSet();
        /// <summary>
        /// 等于空代表使用数据库的字段值
        /// </summary>
        public ESStdValSet ValSet
        {
            get { return m_lValSet; }
        }

        /// <summary>
        /// 控件类型
        /// </summary>
        public CESEnum_StdFormControlType ControlType;

        /// <summary>
        /// 表达式配置信息
        /// </summary>
        public string ExpSpec
        {
            get;
            set;
        }

        /// <summary>
        /// Replaced by the rule's Rela on each successful GetSpec_ call.
        /// </summary>
        private ESType_RuleRelation m_tRela = new ESType_RuleRelation();
        /// <summary>
        /// 数据表的关联关系
        /// </summary>
        internal ESType_RuleRelation Rela
        {
            get { return m_tRela; }
        }
         

        /// <summary>
        /// 所在表达式字段中间值的顺序
        /// </summary>
        public int VFldId=0;

        /// <summary>
        /// 所在表达式排序字段中间值的顺序
        /// </summary>
        public int OrderFldId = 0;

        public string DtName
        {
            get { return Ds.DtName; }
            set { Ds.DtName = value; }
        }

        #endregion //属性

        #region Override
         

        /// <summary>
        /// After a save, records that the row exists and copies Id and Name into the _0 fields as
        /// the saved values.
        /// </summary>
        internal override void AfterSave_()
        {
            ExistsInDB = true;
            this.Id_0 = this.Id;
            this.Name_0 = this.Name;
        }

        /// <summary>
        /// replaceFldNames is a comma-separated list whose entries ParseChangdFldName splits into
        /// table, old field and new field; an entry changes VFldName or OrderFldName only when its
        /// table matches Ds.DtName.
        /// </summary>
        private void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {

            if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
            {
                return;
            }

            if (!string.IsNullOrEmpty(replaceDtName))
            {
                this.Ds.ReplaceName_(replaceDtName, replaceFldNames);
            }
             

            if (!string.IsNullOrEmpty(replaceFldNames))
            {
                // An empty OrderFldName counts as already handled, so the loop can stop as soon as
                // the value field is renamed.
                bool bFind = false, bFindOrderFld = string.IsNullOrEmpty(OrderFldName);

                string dtName = "", fldName = "", newFldName = "";

                string[] ss = replaceFldNames.Split(',');
                for (int i = 0; i < ss.Length; i++)
                {
                    if (bFind && bFindOrderFld)
                    {
                        break;
                    }

                    RulePubFunc.ParseChangdFldName(ss[i], ref dtName, ref fldName, ref newFldName);

                    // Ds has already been renamed above, so entries are matched against the new
                    // table name.
                    if (dtName != this.Ds.DtName)
                    {
                        continue;
                    }

                    if (this.VFldName == fldName)
                    {
                        this.VFldName = newFldName;
                        bFind = true;
                    }

                    if (this.OrderFldName == fldName)
                    {
                        this.OrderFldName = newFldName;
                        bFindOrderFld = true;
                    }
                }
            }
          
        }

        /// <summary>
        /// The value field is query column 0 and is sorted only when it is also the order field.
        /// For example, VFldName "Code" with OrderFldName "Seq" gives an unsorted Code column 0 and
        /// a Seq column 1 sorted by OrderType.
        /// </summary>
        internal void GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            cRuleQry rule = new cRuleQry();
            rule.RuleName = this.Name;
            rule.RuleType = Enum_RuleType.eRuleQrySimple; //简单查询

            rule.Dts = this.Ds.DtName;
            rule.FilterCond = this.Ds.DtFilter;
            // Distinct rows keep each option value to a single entry.
            rule.IsDistinct = true;
            rule.UseIsNull = this.Ds.UseIsNull;

            CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone;

            if (this.VFldName == this.OrderFldName)
            {
                ordType = this.OrderType;
            }
            rule.FillManner.Add(0, 
                this.VFldName, this.Ds.DtName + "." + this.VFldName, Enum_RuleFillOp.esFillOpSetVal, ordType, 1,  false, CESEnum_BaseType.esBaseTypeString, 0);

            if (!String.IsNullOrEmpty(this.OrderFldName) && this.OrderFldName != this.VFldName)
            {
                rule.FillManner.Add(1,
                    this.OrderFldName, this.Ds.DtName + "." + this.OrderFldName, Enum_RuleFillOp.esFillOpSetVal, this.OrderType, 1, false, CESEnum_BaseType.esBaseTypeString, 0);
            }

            string spec = rule.GetSpec_(st, replaceDtName, replaceFldNames, false);

            // An empty spec means the rule failed; the exception leaves ExpSpec and Rela
            // unchanged.
            if (string.IsNullOrEmpty(spec))
            {
                throw new ESProgException(rule.ErrDescription);
            }

            m_tRela = rule.Rela; //缓存RULE的结果
  

            this.ExpSpec = spec;
            // The rule receives the same rename arguments, and this call then brings this
            // control's own names in line with them.
            this._ReplaceNameInContent(replaceDtName, replaceFldNames);
        }
         

        #endregion //Override

        #region Internal
        /// <summary>
        /// Booleans are written as "1" or "0" and enums as their integer values.
        /// </summary>
        internal XmlElement ToXml_(XmlDocument xml)
        {
            XmlElement child = xml.CreateElement("std");

            child.SetAttribute("StdType", ((int)CESEnum_FairRuleType.esControlIsQueryResult).ToString());
            child.SetAttribute("Name", this.Name);
            child.SetAttribute("otherCanDesign", this.OtherCanDesign ? "1" : "0");
            child.SetAttribute("DTName", this.Ds.DtName);
            child.SetAttribute("dsType", this.Ds.DsType.ToString());
            child.SetAttribute("dtFilter", this.Ds.DtFilter);
            child.SetAttribute("vfldName", this.VFldName);
            child.SetAttribute("ordFldName", this.OrderFldName);
            child.SetAttribute("OrdType", ((int)this.OrderType).ToString());
            child.SetAttribute("useIsNull", this.Ds.UseIsNull?"1":"0");
            child.SetAttribute("classFullName", this.ClassFullName);
            child.SetAttribute("ControlType", ((int)this.ControlType).ToString());
            child.SetAttribute("MaxOfRow", this.MaxOfRow.ToString());
            child.SetAttribute("SplitChar", this.SplitChar);

            // Inline options are stored only for data source type 0; for other types the options
            // come from the table and query settings.
            if (this.Ds.DsType == 0)
            {
                child.AppendChild(this.ValSet.ToXml_(xml));//List<Item> {<Item>}
            }

            return child;
        }

        internal string ToXml_()
        {
            XmlDocument xml = new XmlDocument();
            // The document only creates the element, which is never added to it, so just the
            // element's own markup is returned.
            return this.ToXml_(xml).OuterXml;
        }
        #endregion //Internal
    }
     
    public class ESStdFormControls:BOList<ESStdFormControl>
    {
    }
}
