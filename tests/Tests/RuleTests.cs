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
