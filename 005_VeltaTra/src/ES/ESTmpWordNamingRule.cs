/*
 * Holds the file-naming patterns for creating and for re-creating a template's document, each in
 * two forms. Desc uses <table.field> names, and Spec uses <T{id}.F{id}> ids that
 * ESTmpWord.MakeFileName_ resolves. Desc2Spec derives Spec from Desc, and GetSpec_ falls back to
 * DefaultNotice when Spec is empty.
 */
using System;

namespace ES
{
    public class ESTmpWordNamingRule
    {
        public string CreateNamingRuleSpec = "";  //文档创建命名规则
        public string ReCreateNamingRuleSpec = "";  //文档重建命名规则

        public string CreateNamingRuleDesc = ""; //文档创建命名规则
        public string ReCreateNamingRuleDesc = ""; //文档重建命名规则

        /// <summary>
        /// 默认命名规则
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public string DefaultNotice(CESEnum_TmpWordNamingRule type)
        {
            string res = "";
            switch (type)
            {
                case CESEnum_TmpWordNamingRule.create:
                    // The create default is the template name, then the current date-time. The
                    // re-create default adds the record id. Any other enum value yields an empty
                    // string.
                    res = String.Format("<{0}>-<{1}>", RulePubFunc.cst_SysVar_tmpName, RulePubFunc.cst_SysVar_currentDateTime);
                    break;
                case CESEnum_TmpWordNamingRule.reCreate:
                    res = String.Format("<{0}>-<{1}>-<{2}>", RulePubFunc.cst_SysVar_tmpName, RulePubFunc.cst_SysVar_currentDateTime, RulePubFunc.cst_SysVar_RcId);
                    break;
            }

            return res;
        }
        public string GetSpec_(CESEnum_TmpWordNamingRule type)
        {
            string res = "";
            switch (type)
            {
                case CESEnum_TmpWordNamingRule.create:
                    // An empty or null Spec means no custom rule, so the default is used. A Desc
                    // alone has no effect until Desc2Spec has run.
                    if (String.IsNullOrEmpty(CreateNamingRuleSpec))
                    {
                        res = DefaultNotice(type);
                    }
                    else
                    {
                        res = CreateNamingRuleSpec;
                    }

                    break;
                case CESEnum_TmpWordNamingRule.reCreate:
                    if (String.IsNullOrEmpty(ReCreateNamingRuleSpec))
                    {
                        res = DefaultNotice(type);
                    }
                    else
                    {
                        res = ReCreateNamingRuleSpec;
                    }
                    break;
            }
            return res;
        }
        /// <summary>
        /// 将命名规则说明转换为命名规则内容
        /// </summary>
        /// <param name="rtts"></param>
        internal void Desc2Spec(ESRtTables rtts)
        {
            // Works on copies so both Spec fields are set together at the end. Only simple-style
            // tables are searched: with table Order (id 3) and field Code (id 7), <Order.Code>
            // becomes <T3.F7>. Names from other table styles stay as written and are later removed
            // as unfilled tokens.
            string spec_ = CreateNamingRuleDesc;

            string spec__ = ReCreateNamingRuleDesc;

            foreach (ESRtTable rt in rtts)
            {
                if (rt.Style == CESEnum_TabStyle.simple)
                {
                    foreach (ESRtField fld in rt.Fields)
                    {
                        spec_ = spec_.Replace(String.Format("<{0}.{1}>", rt.Name, fld.Name), String.Format("<T{0}.F{1}>", rt.Id, fld.Id));

                        spec__ = spec__.Replace(String.Format("<{0}.{1}>", rt.Name, fld.Name), String.Format("<T{0}.F{1}>", rt.Id, fld.Id));
                    }
                }
            }

            CreateNamingRuleSpec = spec_;
            ReCreateNamingRuleSpec = spec__;

        }
    }
}
