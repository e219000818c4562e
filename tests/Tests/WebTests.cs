using System.Threading.Tasks;
using Xunit;

/// <summary>The web API's user and portal jobs (issue 16) through its routes.</summary>
[Collection("Web")]
public class WebTests
{
    readonly WebApp _app;
    public WebTests(WebApp app) { _app = app; }

    /// <summary>A web login goes to the application server and its licence check; the stand-ins refuse, and the
    /// route answers with the refusal (ret -1 and the login error).</summary>
    [Fact]
    public async Task ALoginIsRefused()
    {
        var r = await WebApp.Post(_app.CreateClient(), "/api/User/Login", ("uid", "Admin"), ("pw", ""), ("db", "ESApp1"));
        Assert.Equal(-1, (int)r["ret"]);
        Assert.False(string.IsNullOrEmpty((string)r["msg"]), r.ToString());
    }

    [Fact]
    public async Task APasswordChangedNeedsTheOldOneNext()
    {
        var c = await _app.LoggedIn();
        var first = await WebApp.Post(c, "/api/User/ChangePw", ("oldpw", ""), ("newpw", "abcdefg1"));
        Assert.True(0 == (int)first["ret"], first.ToString());
        Assert.NotEqual(0, (int)(await WebApp.Post(c, "/api/User/ChangePw", ("oldpw", "wrong"), ("newpw", "abcdefg2")))["ret"]);
    }

    [Fact]
    public async Task UserOptionsSavedAreReadBack()
    {
        var c = await _app.LoggedIn();
        var saved = await WebApp.Post(c, "/api/User/SaveOpt", ("pageSize", "35"), ("multiPage", "true"), ("showTodo", "true"), ("hidBanners", ""));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var opt = await WebApp.Post(c, "/api/User/GetOpt");
        Assert.Equal(35, (int)opt["data"]["recordsPerPage"]);
    }

    /// <summary>The portal home is the Home part of the application's web setting (ES_HomeInfo.WebSetting).</summary>
    [Fact]
    public async Task ThePortalHomeOfTheSession()
    {
        TestDb.Scalar("es_web", "update esapp1.ES_HomeInfo set WebSetting = '{\"Home\":{\"cols\":3}}'");
        var c = await _app.LoggedIn();
        var r = await WebApp.Post(c, "/api/Frame/GetHome");
        Assert.True(r["data"] != null, r.ToString());
        Assert.Equal(3, (int)r["data"]["cols"]);
    }

    /// <summary>The login page's setting (Frame/SaveLoginSetting) and the home layout (SaveHome, its JSON in the form field
    /// "layout") saved into ES_HomeInfo.WebSetting are read back (GetLoginSetting, GetHome).</summary>
    [Fact]
    public async Task ALoginSettingAndAHomeLayoutSavedAreReadBack()
    {
        var c = await _app.LoggedIn();
        var saved = await WebApp.Post(c, "/api/Frame/SaveLoginSetting", ("Title", "Welcome"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        saved = await WebApp.Post(c, "/api/Frame/SaveHome", ("layout", "{\"cols\":2}"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var login = await WebApp.Post(c, "/api/Frame/GetLoginSetting");
        Assert.True("Welcome" == (string)login["data"]["loginSetting"]?["title"], login.ToString());
        Assert.Equal(2, (int)(await WebApp.Post(c, "/api/Frame/GetHome"))["data"]["cols"]);
    }
}
