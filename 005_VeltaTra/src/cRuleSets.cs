// The rule collections that the rule repositories return, keyed by
// rule id as BOList does.

/// <summary>
/// 查询规则集合类
/// </summary>
public class cRuleQrys : BOList<cRuleQry> { }

/// <summary>
/// 存储过程规则集合类
/// </summary>
public class cRuleProcedures : BOList<cRuleProcedure> { }

/// <summary>
/// 读取外部接口规则集合类
/// </summary>
public class cRuleWebApiReaders : BOList<cRuleWebApiReader> { }
