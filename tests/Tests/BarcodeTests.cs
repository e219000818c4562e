using DorveLor;
using Xunit;

public class BarcodeTests
{
    [Fact]
    public void QrCodeIsEncodedAndDecodedBack()
    {
        var helper = new BarcodeHelper();
        using var bmp = helper.Encode("ES-001 测试", BarcodeHelper.CESEnum_CodeType.kQRCode, 200, 200);
        Assert.Equal("ES-001 测试", new BarcodeHelper().Decode(bmp));
    }
}
