using Xunit;

/// <summary>The rules the web's change-password and register jobs rest on (the user repositories call them).</summary>
public class WebUserTests
{
    [Fact]
    public void APasswordMustKeepTheLoginRule()
    {
        var rule = new CESType_LoginRule { PwdMinLen = 8, PwdNumCharMixed = true };
        Assert.False(rule.CheckLoginPwd("abc1"));
        Assert.Equal(3001, rule.ErrInfo.ErrNumber);
        Assert.False(rule.CheckLoginPwd("abcdefgh"));
        Assert.True(rule.CheckLoginPwd("abcdefg1"));
    }
}
