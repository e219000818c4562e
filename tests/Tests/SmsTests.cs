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

    // A status report for the national number 13800000000 and a message from the short number 10086.
    [Fact]
    public void ShortNationalNumbersAreReadFromPdus()
    {
        Assert.Equal("13800000000", modSms.GetDAcode("0891683108200105F00601" + "0B81" + "3108000000F0" + "5210102100002352101021000023" + "00"));
        Assert.Equal("10086", modSms.GetDAcode("0891683108200105F004" + "05A1" + "0180F6" + "0008" + "52101021000023" + "04" + "4F60597D"));
    }
}
