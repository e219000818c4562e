using ESCal3;
using Xunit;

public class FormulaTests
{
    [Fact]
    public void ArithmeticFollowsPrecedenceAndParentheses()
    {
        var f = new FormulaExp();
        Assert.Equal("14", f.Execute("2+3*4"));
        Assert.Equal("20", f.Execute("(2+3)*4"));
        Assert.Equal("#DIV/0!", f.Execute("1/0"));
    }
}
