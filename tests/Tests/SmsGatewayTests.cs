using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

public class SmsGatewayTests
{
    // A local gateway that answers "stat=100" for the number 13800000000 and "stat=101" otherwise.
    [Fact]
    public void MessageIsSentThroughTheGatewayUrl()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        string got = "";
        Task.Run(async () =>
        {
            for (int i = 0; i < 2; i++)
            {
                var c = await http.GetContextAsync();
                got = c.Request.QueryString["content"];
                byte[] b = System.Text.Encoding.UTF8.GetBytes(c.Request.QueryString["mobile"] == "13800000000" ? "stat=100" : "stat=101");
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        });
        var s = new RenteRelHttpSender { SendSmsToUrl = $"http://127.0.0.1:{port}/mt/?mobile={{mobile}}&content={{content}}", SuccessFlag = "stat=100", EncodeUrl = true };
        Assert.True(s.SendOneMsg("13800000000", "审批 a&b"));
        Assert.Equal("审批 a&b", got);
        Assert.False(s.SendOneMsg("13900000000", "x"));
        Assert.Equal(1, s.ErrNumber);
    }
}
