using System;
using ESCal3;
using Microsoft.VisualBasic.CompilerServices;
using Xunit;

public class FormulaTests
{
    [Fact]
    public void YearFracWithoutBasisUsesThirty360()
    {
        var c = new Calculator();
        Assert.Equal("0.5", c.Calculate("YEARFRAC(\"2024-01-01\",\"2024-07-01\")", 0, false));
        Assert.Equal("0.5", c.Calculate("YEARFRAC(\"2024-01-01\",\"2024-07-01\",0)", 0, false));
    }

    [Fact]
    public void ArithmeticFollowsPrecedenceAndParentheses()
    {
        var f = new FormulaExp();
        Assert.Equal("14", f.Execute("2+3*4"));
        Assert.Equal("20", f.Execute("(2+3)*4"));
        Assert.Equal("#DIV/0!", f.Execute("1/0"));
    }

    [Fact]
    public void FunctionsAreEvaluatedThroughFSet()
    {
        var c = new Calculator();
        Assert.Equal("big", c.Calculate("IF(SUM(1,2,3)>5,\"big\",\"small\")", 0, false));
        Assert.Equal("small", c.Calculate("IF(SUM(1,2)>5,\"big\",\"small\")", 0, false));
        Assert.Equal("12", c.Calculate("SUM(1,2,3)*2", 0, false));
    }

    [Fact]
    public void NegativeConversionsAndComplexTextFollowSpreadsheetRules()
    {
        var c = new Calculator();
        Assert.Equal("FFFFFFFFFF", c.Calculate("BIN2HEX(\"1111111111\")", 0, false));
        Assert.Equal("1011010100", c.Calculate("DEC2BIN(-300)", 0, false));
        Assert.Equal("3-4i", c.Calculate("COMPLEX(3,-4)", 0, false));
        Assert.Equal("53", c.Calculate("WEEKNUM(\"2021-01-03\",21)", 0, false));
    }

    [Fact]
    public void RoundWithNegativeDecimalsRoundsHalfAwayFromZero()
    {
        var c = new Calculator();
        Assert.Equal("200", c.Calculate("ROUND(150,-2)", 0, false));
        Assert.Equal("100", c.Calculate("ROUND(149,-2)", 0, false));
    }

    [Fact]
    public void TextJoinSkipsLeadingEmptyItemWithoutSeparator()
    {
        var c = new Calculator();
        Assert.Equal("a,b", c.Calculate("TEXTJOIN(\",\",1,\"\",\"a\",\"b\")", 0, false));
    }

    [Fact]
    public void HexTimeIntAndFixedFollowTheSpreadsheetDefinitions()
    {
        var c = new Calculator();
        Assert.Equal("FFFFFFFFFF", c.Calculate("DEC2HEX(-1)", 0, false));
        Assert.Equal("7777777777", c.Calculate("DEC2OCT(-1)", 0, false));
        Assert.Equal("12.346", c.Calculate("FIXED(12.3456,3,1)", 0, false));
        Assert.Equal("0.6041666666666666", c.Calculate("TIME(14,30,0)", 0, false));
        Assert.Equal("2", c.Calculate("INT(2.7)", 0, false));
    }

    [Fact]
    public void MoneyInWordsUnderOneYuanHasNoDigits()
    {
        Assert.Equal("叁角整", new Calculator().Calculate("ESF_MNYTOCAP(0.3)", 0, false));
    }

    [Fact]
    public void LeadingMinusAndLeadingPointAreRead()
    {
        var f = new FormulaExp();
        Assert.Equal("-2", f.Execute("-5+3"));
        Assert.Equal("1.5", f.Execute("1+.5"));
    }

    [Fact]
    public void Days360EuropeanAndEdateIntoShortFebruary()
    {
        var c = new Calculator();
        Assert.Equal("75", c.Calculate("DAYS360(\"2021-01-15\",\"2021-03-31\",1)", 0, false));
        Assert.Equal(Conversions.ToString(new DateTime(2021, 2, 28)), c.Calculate("EDATE(\"2021-01-30\",1)", 0, false));
    }

    [Fact]
    public void RoundDownGivesTheExactLowerValue()
    {
        Assert.Equal("0.2", new Calculator().Calculate("ROUNDDOWN(0.21,1)", 0, false));
    }
}
