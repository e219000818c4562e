// The option flags that decide
// which variables the expression editor offers, and the entries of its operator and function
// tables.
namespace ClESRule
{
    /// <summary>
    /// 表达式中可用的变量种类
    /// </summary>
    public class CESType_ExpOptionExists
    {
        public bool hasInputVar;
        public bool hasSysVar_User;
        public bool hasSysVar_CurrentForm;
        public bool hasSysVar_Rep;
        public bool hasDT_SysVar_Rep;
        public bool hasSysVar_WebApi;
    }
}

namespace ES_Base
{
    using ClESRule;

    /// <summary>
    /// 运算符定义
    /// </summary>
    internal struct tyOperatorDef
    {
        public string content;
        public ESRuleSymbolType symbol;
        public string opType;
    }

    /// <summary>
    /// 函数定义
    /// </summary>
    internal struct tyFuncDef
    {
        public string FuncType;
        public string Syntax;
        public string Remark;
    }
}
