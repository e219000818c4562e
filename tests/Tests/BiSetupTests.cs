using System.Threading.Tasks;
using MiviBex.Common;
using Xunit;

/// <summary>The BI web app's setup and login routes (Api/SetupController, Api/AccountController).</summary>
[Collection("BI")]
public class BiSetupTests
{
    readonly BiApp _app;
    public BiSetupTests(BiApp app) { _app = app; }

    [Fact]
    public async Task SetupSavesAWorkingConnectionAndRefusesOneTheServerRejects()
    {
        var c = _app.Browser();
        var bad = await BiApp.Post(c, "/api/Setup/Index", ("DBServer", "127.0.0.1:" + TestDb.Port), ("DBUser", "nobody"),
            ("DBUserPwd", "wrong"), ("DBProduct", "12"), ("SetDB", "1"));
        Assert.Equal((int)ErrCode.ERR_CONNECTDB, (int)bad["status"]);
        Assert.Contains("nobody", (string)bad["msg"]);
        Assert.Equal("postgres", ConfigHelper.GetValue("DBUser"));

        var ok = await BiApp.Post(c, "/api/Setup/Index", ("DBServer", "127.0.0.1:" + TestDb.Port), ("DBUser", "postgres"),
            ("DBUserPwd", "postgres"), ("DBProduct", "12"), ("DBPort", TestDb.Port.ToString()), ("Server", "127.0.0.1"),
            ("Port", "7777"), ("ESWEBUrl", "127.0.0.1:5000"));
        Assert.Equal((int)ErrCode.Normal, (int)ok["status"]);
        Assert.Equal("http://127.0.0.1:5000", ConfigHelper.GetValue("ESWEBUrl"));
        Assert.Equal("postgres", EncryptHelper.DecryptMessage(ConfigHelper.GetValue("DBUserPwd")));
    }

    [Fact]
    public async Task InitBIMakesTheBITablesOfEachApplication()
    {
        var r = await BiApp.Post(_app.Browser(), "/api/Setup/InitBI");
        Assert.Equal((int)ErrCode.Normal, (int)r["status"]);
        Assert.Equal("SELECT \"orders\".\"id\",\"orders\".\"region\",\"orders\".\"amount\" FROM \"orders\"",
            TestDb.Scalar("esmasterdb", "select dataview from esapp1.es_bitable where dtid = 4"));
        Assert.Equal(3L, TestDb.Scalar("esmasterdb", "select count(*) from esapp1.es_bitablefield f join esapp1.es_bitable t on t.tableid = f.tableid where t.dtid = 4"));
    }

    [Fact]
    public async Task AnExpiredLoginIsEndedOnTheServerOnce()
    {
        var c = await _app.LoggedIn(-1);
        string ends = "select count(*) from essystem.ES_LoginStats where AppId = 0";
        long before = (long)TestDb.Scalar("esmasterdb", ends);
        for (int i = 0; i < 2; i++)
            Assert.Contains("Help/Msg?code=", await (await c.GetAsync("/Manage/Index?view=about")).Content.ReadAsStringAsync());
        Assert.Equal(before + 1, (long)TestDb.Scalar("esmasterdb", ends));
    }

    [Fact]
    public async Task LoginIsRefusedBehindTheApplicationServerAndLicenceChecks()
    {
        var r = await BiApp.Post(_app.Browser(), "/api/Account/Login", ("db", "ESApp1"), ("loginName", "Admin"), ("pwd", "x"));
        Assert.True((int)r["status"] == (int)ErrCode.errNeedUpgrade, r.ToString());
        Assert.Contains("127.0.0.1:7777", (string)r["msg"]);
    }
}
