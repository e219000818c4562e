using Xunit;

public class SmsTests
{
    [Fact]
    public void PduIsEncodedAndDecodedBack()
    {
        string[] parts = null;
        Assert.Equal(0, modSms.StrToUnicode("你好, SMS", 70, ref parts));
        string id = "", pdu = "";
        int len = modSms.EncodePdu("", "8613800000000", parts[0], 1, 1, ref id, ref pdu, "AA");
        Assert.Equal("0011000D91683108000000F00008AA0E", pdu.Substring(0, 32));
        Assert.Equal(pdu.Length - 2, len);
        Assert.Equal("你好, SMS", modSms.UCS2GBChr(pdu.Substring(32), 4));
        Assert.Equal("hello", modSms.Decode7bit("E8329BFD06"));
    }
}
