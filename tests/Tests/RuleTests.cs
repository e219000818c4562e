using ClESRule;
using CLDBCommon;
using Xunit;

public class RuleTests
{
    [Fact]
    public void ConditionIsVerifiedAndComposedToWhereAndHaving()
    {
        using var e = new CESExpresstion();
        string parsed = "", final = "", where = "", having = "";
        Assert.True(e.Verify(ESRuleDataType.esBool, "T1.F1 > 10 and T1.F2 = \"a'b\" and sum(T1.F3) >= 5", ref parsed));
        Assert.True(e.GetSpec(parsed, DBMSTypes.esDsPostgreSQL, ref final, ref where, ref having, true));
        Assert.Equal("T1.F1>10 AND T1.F2='a''b'", where);
        Assert.Equal("SUM(T1.F3)>=5", having);
        Assert.Contains("ifgrpby=\"1\"", final);
    }

    /// <summary>The words the desktop expression editor writes (ExpViewModel: 不满足, 形如, 或者, 属于, 并且, 介于) are read as NOT,
    /// LIKE, OR, IN, AND and BETWEEN.</summary>
    [Fact]
    public void TheExpressionEditorsWordsAreReadAsSql()
    {
        using var e = new CESExpresstion();
        string parsed = "", final = "", where = "", having = "";
        Assert.True(e.Verify(ESRuleDataType.esBool, "不满足 T1.F1 形如 \"a%\" 或者 T1.F2 属于 (1, 2) 并且 T1.F3 介于 1 并且 5", ref parsed), e.ErrDescription);
        Assert.True(e.GetSpec(parsed, DBMSTypes.esDsPostgreSQL, ref final, ref where, ref having, false));
        Assert.Equal("NOT T1.F1 LIKE 'a%' OR T1.F2 IN (1,2) AND T1.F3 BETWEEN 1 AND 5", where);
    }

    [Fact]
    public void WrongExpressionsAreRefused()
    {
        using var e = new CESExpresstion();
        string parsed = "";
        Assert.False(e.Verify(ESRuleDataType.esBool, "T1.F1 + 1", ref parsed));
        Assert.False(e.Verify(ESRuleDataType.esBool, "(T1.F1 > 1", ref parsed));
        Assert.NotEqual(0, e.ErrNumber);
        Assert.False(string.IsNullOrEmpty(e.ErrDescription));
    }

    [Fact]
    public void TablesAndFieldsAreRenamed()
    {
        using var e = new CESExpresstion();
        Assert.Equal("B.G > 1 and B.H = user_name", e.ChangeExpWithNewDtDfNames("A:B", "A.F:G", "A.F > 1 and A.H = user_name"));
    }
}
